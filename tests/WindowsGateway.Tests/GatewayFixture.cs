using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    /// <summary>
    /// One real gateway per test run, started as the service starts it; requests go through the real Startup route into an in-memory Web API server,
    /// with the OWIN context a loopback client would have.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public GatewayFixture()
        {
            // A fresh temporary folder holds this run's settings and configuration files. Dispose
            // deletes it.
            Directory = Path.Combine(Path.GetTempPath(), "wg-tests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            // This is set before the service starts, so the service reads these settings and not
            // the installed ones.
            WindowsGatewaySettings.SettingsFile = Path.Combine(Directory, "WindowsGatewaySettings.xml");
            // Port 0 lets the system pick a free port. The port is read and released so the
            // gateway can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var settings = new WindowsGatewaySettings() { HTTPPort = ((IPEndPoint)listener.LocalEndpoint).Port, Loglevel = "Normal" };
            listener.Stop();
            // This configuration is listed as active, so the gateway starts with a channel for it.
            var active = new ChannelConfiguration();
            active.SourceProtocols.Add(new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCDAClient });
            active.DestinationProtocols.Add(new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.BACnetServer });
            ChannelConfiguration.Serialize(active, PathOf("active-at-start.xml"));
            settings.ActiveConfigurations.Add(PathOf("active-at-start.xml"));
            WindowsGatewaySettings.Serialize(settings, WindowsGatewaySettings.SettingsFile);
            ActiveAtStart = active.Guid;

            Service = new WindowsGatewayService();
            Service.StartGateway();
            Gateway = Service.Gateway;
            // Snapshot taken before any test adds channels.
            ChannelsAtStart = Gateway.Channels.Select(c => c.Guid).ToList();

            var app = new AppBuilder();
            new Startup().Configuration(app);
            // The trailing "/" matters: without it, relative actions would replace "gateway" in
            // the path instead of being appended.
            Client = new HttpClient(new ClientAddressHandler(this, app.Handler)) { BaseAddress = new Uri("http://127.0.0.1/api/gateway/") };
        }

        public string Directory { get; }
        public WindowsGatewayService Service { get; }
        public SolreZo.WindowsGateway.WindowsGateway Gateway { get; }
        public Guid ActiveAtStart { get; }
        public List<Guid> ChannelsAtStart { get; }
        public HttpClient Client { get; }
        /// <summary>
        /// This is the client address put into every request's OWIN context.
        /// </summary>
        public string RemoteAddress { get; set; } = "127.0.0.1";

        public string PathOf(string file) => Path.Combine(Directory, file);

        public HttpResponseMessage Post(string action, params string[] keysAndValues) => Send(HttpMethod.Post, action, keysAndValues);

        public HttpResponseMessage Put(string action, params string[] keysAndValues) => Send(HttpMethod.Put, action, keysAndValues);

        public HttpResponseMessage Get(string action) => Client.GetAsync(action).Result;

        public HttpResponseMessage Send(HttpMethod method, string action, params string[] keysAndValues)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            // Keys and values alternate. An odd count throws on the last key.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                pairs.Add(new KeyValuePair<string, string>(keysAndValues[i], keysAndValues[i + 1]));
            // The body is a JSON array of {"Key":…,"Value":…} objects.
            var request = new HttpRequestMessage(method, action) { Content = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json") };
            return Client.SendAsync(request).Result;
        }

        /// <summary>The length of the gateway's log now: the log sits in the gateway's folder and outlives test runs.</summary>
        public static long LogLength() =>
            File.Exists(SolreZo.WindowsGateway.WindowsGateway.DefaultLogFile) ? new FileInfo(SolreZo.WindowsGateway.WindowsGateway.DefaultLogFile).Length : 0;

        /// <summary>What the gateway wrote to its log after the log had the given length.</summary>
        public static string LogSince(long length)
        {
            // FileShare.ReadWrite lets the log be read while the gateway still holds it open for
            // writing.
            using (var stream = new FileStream(SolreZo.WindowsGateway.WindowsGateway.DefaultLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(length, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Null when the response has no content.
        /// </summary>
        public static string Body(HttpResponseMessage response) => response.Content?.ReadAsStringAsync().Result;

        public static List<KeyValuePair<string, string>> Pairs(HttpResponseMessage response) =>
            JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(Body(response));

        /// <summary>The XML the gateway sends as JSON (JsonConvert.SerializeXmlNode), back as XML.</summary>
        public static XmlDocument Xml(string json) => JsonConvert.DeserializeXmlNode(json);

        /// <summary>An element as the GUI sends it: its XML node as JSON, without the declaration.</summary>
        public static string Json(XmlDocument document) => JsonConvert.SerializeXmlNode(document.DocumentElement);

        /// <summary>A working configuration made by the gateway itself, saved to a file of its own.</summary>
        public ChannelConfiguration CreateConfiguration(string source = "OPCUAClient", string destination = "BACnetServer")
        {
            string file = PathOf(Guid.NewGuid().ToString("N") + ".xml");
            var response = Post("createdefaultconfiguration", "sourceprotocol", source, "destinationprotocol", destination, "configurationfilepath", file);
            Assert.True(response.IsSuccessStatusCode, response.ReasonPhrase);
            // The gateway appends the new working configuration last. The live object is returned,
            // so later edits show in it.
            return Gateway.WorkingConfigurations.Last();
        }

        public void Dispose()
        {
            // The gateway is stopped before its files are deleted.
            Service.StopGateway();
            System.IO.Directory.Delete(Directory, true);
        }

        private sealed class ClientAddressHandler : DelegatingHandler
        {
            private readonly GatewayFixture _fixture;

            public ClientAddressHandler(GatewayFixture fixture, HttpMessageHandler inner) : base(inner)
            {
                _fixture = fixture;
            }

            /// <summary>
            /// Web API reads the OWIN context from "MS_OwinContext", so the in-memory request looks
            /// as if it came from RemoteAddress.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var context = new OwinContext();
                context.Request.RemoteIpAddress = _fixture.RemoteAddress;
                context.Request.LocalIpAddress = "127.0.0.1";
                request.Properties["MS_OwinContext"] = context;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }

    /// <summary>
    /// The collection name ties the test classes to one fixture instance.
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
