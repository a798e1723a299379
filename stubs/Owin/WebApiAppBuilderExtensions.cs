// Stands in for Microsoft.AspNet.WebApi.Owin's UseWebApi: Web API's HttpServer becomes the OWIN pipeline's handler.
using System.Web.Http;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}
