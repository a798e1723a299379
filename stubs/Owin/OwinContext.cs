// Stands in for Microsoft.Owin's OwinContext: the request's remote and local addresses as Web API sees them in "MS_OwinContext".
namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinRequest Request { get; } = new OwinRequest();
    }

    public class OwinRequest
    {
        public string RemoteIpAddress { get; set; }
        public string LocalIpAddress { get; set; }
    }
}
