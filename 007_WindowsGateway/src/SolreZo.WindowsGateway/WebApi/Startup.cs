/*
 * Builds the Web API pipeline that WebApp.Start<Startup> runs when the OWIN host starts.
 */
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using System.Web.Http;

namespace SolreZo.WindowsGateway
{
    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 
            var config = new HttpConfiguration();

            // Error responses include exception details for every caller.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;

            // Routes by action name, so POST api/Gateway/GetOPCState reaches
            // GatewayController.GetOPCState, and id may be omitted.
            config.Routes.MapHttpRoute(
                    name: "DefaultApi",
                    routeTemplate: "api/{controller}/{action}/{id}",
                    defaults: new { id = RouteParameter.Optional }
                    );

            appBuilder.UseWebApi(config);
        }
    }
}
