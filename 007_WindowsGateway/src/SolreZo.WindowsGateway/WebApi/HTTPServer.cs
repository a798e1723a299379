using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using System.Web.Http;
using System.Net;

namespace SolreZo.WindowsGateway
{
    public static class HTTPServer
    {
        /// <summary>
        /// Optional, and nothing is logged while it is null.
        /// </summary>
        public static Logger Logger;
        private static IDisposable _webApp;

        public static void Start(int port, out string errors)
        {
            errors = string.Empty;
            var hostName = Dns.GetHostName();
            var hostEntry = Dns.GetHostEntry(hostName);
            var options = new StartOptions();
            options.Urls.Add(String.Format("http://localhost:{0}/", port));
            options.Urls.Add(String.Format("http://127.0.0.1:{0}", port));
            // Only IPv4 addresses are added, and IPv6 entries are skipped.
            foreach (var ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    var url = string.Format("http://{0}:{1}", ip, port);
                    Logger?.Log("HTTPServer: Added URL: " + url, LogLevel.Debug);
                    options.Urls.Add(url);
                }
            }

            // Loads the HttpListener server assembly so the OWIN host can find its default server.
            AppDomain.CurrentDomain.Load(typeof(Microsoft.Owin.Host.HttpListener.OwinHttpListener).Assembly.GetName());
            // Start OWIN host 
            try
            {
                // A start failure is returned as text in errors instead of being thrown, and
                // _webApp then keeps its previous value.
                _webApp = WebApp.Start<Startup>(options);
            }
            catch (Exception ex)
            {
                errors = ex.ToString();
            }
        }

        public static void Stop()
        {
            _webApp?.Dispose();
            // Clearing the handle lets Start run again and makes a second Stop harmless.
            _webApp = null;
        }
    }
}
