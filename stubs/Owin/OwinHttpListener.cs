// Stands in for Microsoft.Owin.Host.HttpListener: System.Net.HttpListener feeding the pipeline's handler through HttpMessageInvoker.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Host.HttpListener
{
    public class OwinHttpListener : IDisposable
    {
        private readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
        private readonly HttpMessageInvoker _invoker;

        public OwinHttpListener(HttpMessageHandler handler)
        {
            _invoker = new HttpMessageInvoker(handler, true);
        }

        public void Start(IEnumerable<string> urls)
        {
            foreach (var url in urls)
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (!_listener.IsListening)
                        return;
                    continue;
                }
                var _ = Task.Run(() => ProcessAsync(context));
            }
        }

        private async Task ProcessAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                using (var request = CreateRequest(context))
                using (var result = await _invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                {
                    response.StatusCode = (int)result.StatusCode;
                    if (!string.IsNullOrEmpty(result.ReasonPhrase))
                        response.StatusDescription = result.ReasonPhrase;
                    foreach (var header in result.Headers)
                        response.Headers[header.Key] = string.Join(",", header.Value);
                    if (result.Content != null)
                    {
                        var body = await result.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        if (result.Content.Headers.ContentType != null)
                            response.ContentType = result.Content.Headers.ContentType.ToString();
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                    }
                    else
                        response.ContentLength64 = 0;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    response.StatusDescription = ex.GetType().Name;
                }
                catch (InvalidOperationException)
                {
                }
            }
            finally
            {
                response.Close();
            }
        }

        private static HttpRequestMessage CreateRequest(HttpListenerContext context)
        {
            var source = context.Request;
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);
            if (source.HasEntityBody)
                request.Content = new StreamContent(source.InputStream);
            foreach (var name in source.Headers.AllKeys)
            {
                var values = source.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }

            // The OwinContext attached here carries only the remote and local IP addresses,
            // whereas under the Katana HttpListener host the OWIN environment also holds the
            // request path, headers, body stream and the other standard OWIN keys.
            var owinContext = new OwinContext();
            owinContext.Request.RemoteIpAddress = source.RemoteEndPoint?.Address.ToString();
            owinContext.Request.LocalIpAddress = source.LocalEndPoint?.Address.ToString();
            request.Properties["MS_OwinContext"] = owinContext;
            return request;
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
            _invoker.Dispose();
        }
    }
}
