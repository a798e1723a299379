// Stands in for Microsoft.Owin's AppBuilder: holds the HTTP message handler that the startup class registers.
using System;
using System.Net.Http;
using Owin;

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : IAppBuilder
    {
        public HttpMessageHandler Handler { get; private set; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var handler = middleware as HttpMessageHandler;
            if (handler == null)
                throw new NotSupportedException("Only HTTP message handlers can be used: " + middleware);
            Handler = handler;
            return this;
        }
    }
}
