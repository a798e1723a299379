// Stands in for Microsoft.Owin.Hosting (WebApp, StartOptions): builds the startup class's pipeline and serves it on the URLs given.
using System;
using System.Collections.Generic;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.HttpListener;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            var configuration = typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) });
            if (configuration == null)
                throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            configuration.Invoke(startup, new object[] { app });

            var listener = new OwinHttpListener(app.Handler);
            listener.Start(options.Urls);
            return listener;
        }
    }
}
