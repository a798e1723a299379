using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Calrito.OPCToolbox;
using Calrito.OPCToolbox.Server;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using SolreZo.OPCLib;
using SolreZo.WindowsGateway;
using Xunit;
using ServerRegistry = Calrito.OPCToolbox.ServerRegistry;

namespace WindowsGateway.Tests
{
    /// <summary>
    /// The OPC jobs of the started gateway against remote hosts in the stand-ins' registries: a plain UA stack server and a DA server of another vendor.
    /// </summary>
    [Collection("Gateway")]
    public class OPCJobsTests : IDisposable
    {
        private const string UaUrl = "opc.tcp://localhost:4855/RemoteForGateway";
        private const string DaUrl = "opcda:///Remote.Gateway.1/{6A1D3E20-8C8B-4F0E-A1B2-7C9D0E1F2A31}";
        /// <summary>
        /// The UA node path starts with the root name that browsing shows (see the assertion on the
        /// root node).
        /// </summary>
        private const string Temperature = "SELLARIO OPC UA Server.Plant.Temperature";
        private readonly GatewayFixture _gw;
        private readonly RemoteServer _ua = new RemoteServer();
        private const string DaUrl2 = "opcda:///Remote.Gateway.2/{6A1D3E20-8C8B-4F0E-A1B2-7C9D0E1F2A32}";
        private readonly DaAddressSpaceElement _daTemp = new DaAddressSpaceElement { Name = "Temp" };
        private readonly DaAddressSpaceElement _daHum = new DaAddressSpaceElement { Name = "Hum" };
        private readonly DaAddressSpaceRoot _daRoot = new DaAddressSpaceRoot();
        /// <summary>
        /// These are the configurations this test made. Dispose takes them out of the shared
        /// gateway.
        /// </summary>
        private readonly List<ChannelConfiguration> _configs = new List<ChannelConfiguration>();

        private class RemoteServer : StandardServer
        {
            public DataAccessNodeManager NodeManager;

            protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
            {
                // "Temperature2" shares a prefix with "Temperature". The UA source test checks
                // that a value for one never lands on the other.
                var plant = new FolderInformationModel { Identifier = "P", NodeName = "Plant" };
                plant.Nodes.Add(new VariableInformationModel { Identifier = "T2", NodeName = "Temperature2", ParentNodeIdentifier = "P" });
                plant.Nodes.Add(new VariableInformationModel { Identifier = "T", NodeName = "Temperature", ParentNodeIdentifier = "P" });
                NodeManager = new DataAccessNodeManager(server, configuration, new List<FolderInformationModel> { plant }, null, false);
                return new MasterNodeManager(server, configuration, null, NodeManager);
            }
        }

        // The UA client reads its configuration file beside the entry assembly: let that be the gateway's program (a shadow copy here), as when it runs by itself.
        static OPCJobsTests()
        {
            // A test runner may leave the domain without an entry assembly. Running the gateway's
            // program gives it one.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location, new[] { "--usage" });
            string beside = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // Overwrite so that a file from an earlier run is replaced.
            System.IO.File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UAClient.Config.xml"), System.IO.Path.Combine(beside, "UAClient.Config.xml"), true);
        }

        public OPCJobsTests(GatewayFixture gateway)
        {
            _gw = gateway;
            // The remote server offers only security mode None, so a SignAndEncrypt connection
            // test is refused.
            var configuration = new ApplicationConfiguration
            {
                ApplicationName = "RemoteForGateway",
                ApplicationType = ApplicationType.Server,
                ServerConfiguration = new ServerConfiguration
                {
                    BaseAddresses = new StringCollection { UaUrl },
                    SecurityPolicies = new ServerSecurityPolicyCollection { new ServerSecurityPolicy { SecurityMode = Opc.Ua.MessageSecurityMode.None, SecurityPolicyUri = SecurityPolicies.None } }
                }
            };
            configuration.Validate(ApplicationType.Server).Wait();
            new ApplicationInstance { ApplicationConfiguration = configuration }.Start(_ua).Wait();

            var plant = new DaAddressSpaceElement { Name = "Plant", HasChildren = true };
            _daRoot.AddChild(plant);
            plant.AddChild(_daTemp);
            plant.AddChild(_daHum);
            // Only Temp starts with a value. Hum gets one only in the DA test.
            _daTemp.ValueChanged(new ValueQT(20.5, EnumQuality.GOOD, DateTime.Now));
            // xUnit makes a new instance per test, so this registration and the unregistration in
            // Dispose happen around every test.
            ServerRegistry.Register(DaUrl, "Remote test server", new Creator(), _daRoot);
        }

        public void Dispose()
        {
            // Channels are dropped before their working configurations, matched by reference.
            _gw.Gateway.Channels.RemoveAll(c => _configs.Contains(c.ChannelConfiguration));
            _gw.Gateway.WorkingConfigurations.RemoveAll(_configs.Contains);
            // Stopped so that the next test's constructor can start a server on the same URL.
            _ua.Stop();
            ServerRegistry.Unregister(DaUrl);
            ServerRegistry.Unregister(DaUrl2);
        }

        /// <summary>A channel from an OPC client source (one server, the given node names) to a BACnet server destination, loaded as the service loads it.</summary>
        private ChannelConfiguration Channel(EWindowsGatewayProtocol client, string url, params string[] nodes)
        {
            var config = new ChannelConfiguration();
            var source = new ProtocolConfiguration() { ProtocolType = client };
            var destination = new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.BACnetServer };
            var sourceObject = new ObjectConfiguration() { Identifier = url + ";Plant", Name = "Plant" };
            var destinationObject = new ObjectConfiguration() { Identifier = "{Device,0};{AnalogValue,1}", Name = "Plant" };
            foreach (string node in nodes)
            {
                var dv = new DataValueConfiguration() { Identifier = url + ";Plant;" + node };
                dv.DestinationDataValueIdentifiers.Add("{Device,0};{AnalogValue,1};" + node);
                sourceObject.DataValues.Add(dv);
                destinationObject.DataValues.Add(new DataValueConfiguration() { Identifier = dv.DestinationDataValueIdentifiers[0] });
            }
            source.Devices.Add(new DeviceConfiguration() { Identifier = url, Name = "Remote", Objects = { sourceObject } });
            destination.Devices.Add(new DeviceConfiguration() { Identifier = "{Device,0}", Name = "Gateway", Objects = { destinationObject } });
            config.SourceProtocols.Add(source);
            config.DestinationProtocols.Add(destination);
            string file = _gw.PathOf(Guid.NewGuid().ToString("N") + ".xml");
            ChannelConfiguration.Serialize(config, file);
            _configs.Add(config);
            // The configuration is added to the working configurations and then initialized from
            // its file.
            _gw.Gateway.WorkingConfigurations.Add(config);
            _gw.Gateway.Initialize(config, file, null);
            return config;
        }

        /// <summary>
        /// Every call names the channel and the first source protocol. Extra pairs follow.
        /// </summary>
        private HttpResponseMessage Post(string action, ChannelConfiguration config, params string[] more) =>
            _gw.Post(action, new[] { "channelguid", config.Guid.ToString(), "sourceprotocolguid", config.SourceProtocols[0].Guid.ToString() }.Concat(more).ToArray());

        private string ValueOf(ChannelConfiguration config, ProtocolConfiguration protocol, string identifier)
        {
            var response = _gw.Post("getdatavalueresults", "channelguid", config.Guid.ToString(), "protocolguid", protocol.Guid.ToString(), "identifier", identifier);
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var results = Newtonsoft.Json.JsonConvert.DeserializeObject<List<List<KeyValuePair<string, string>>>>(GatewayFixture.Body(response));
            // Exactly one result is expected. ActualValue is null while the value has none.
            return results.Single().Single(p => p.Key == "ActualValue").Value;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // This polls at most 100 times, 50 ms apart, about 5 seconds. The final call reports
            // the state after the wait.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void FindTestAndBrowse_ReachTheRemoteUAServer()
        {
            var config = Channel(EWindowsGatewayProtocol.OPCUAClient, UaUrl);

            var found = Post("findopcservers", config, "servertype", "ua", "local", "true");
            Assert.Equal(HttpStatusCode.Accepted, found.StatusCode);
            var endpoint = GatewayFixture.Body(found);
            // Exact JSON text: the security mode pair must follow the endpoint URL pair.
            Assert.Contains("{\"Key\":\"EndpointUrl\",\"Value\":\"" + UaUrl + "\"},{\"Key\":\"SecurityMode\",\"Value\":\"None\"}", endpoint);

            // A user name and password sent over security None still connect.
            Assert.Equal(HttpStatusCode.Accepted, Post("testopcserverconnection", config, "serverurl", UaUrl, "securitymode", "None", "securitypolicy", "None", "username", "operator", "password", "plain").StatusCode);
            var refused = Post("testopcserverconnection", config, "serverurl", UaUrl, "securitymode", "SignAndEncrypt", "securitypolicy", "Basic256Sha256");
            // A refused connection answers NotFound with a non-empty reason.
            Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
            Assert.False(string.IsNullOrWhiteSpace(refused.ReasonPhrase));

            // An empty node id browses from the top. Keys are node ids and values are display
            // names.
            var top = GatewayFixture.Pairs(Post("browseserver", config, "serverurl", UaUrl, "nodeid", ""));
            var root = top.Single(p => p.Value == "SELLARIO OPC UA Server");
            var plant = GatewayFixture.Pairs(Post("browseserver", config, "serverurl", UaUrl, "nodeid", root.Key));
            Assert.Contains(plant, p => p.Value == "Plant");
            // Browsing leaves no monitored nodes on the remote server.
            Assert.Equal(0, _ua.NodeManager.GetNumberOfMonitoredNodes);
        }

        [Fact]
        public void FindTestAndBrowse_ReachTheRemoteDAServer()
        {
            var config = Channel(EWindowsGatewayProtocol.OPCDAClient, DaUrl);

            var found = Post("findopcservers", config, "servertype", "da");
            Assert.Equal(HttpStatusCode.Accepted, found.StatusCode);
            Assert.Contains(DaUrl, GatewayFixture.Body(found));
            Assert.Equal(HttpStatusCode.Accepted, Post("testopcserverconnection", config, "serverurl", DaUrl).StatusCode);
            var unknown = Post("testopcserverconnection", config, "serverurl", "opcda:///No.Such.Server/{}");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("Session connect failed!", unknown.ReasonPhrase);
            Assert.Equal(new[] { "Plant" }, GatewayFixture.Pairs(Post("browseserver", config, "serverurl", DaUrl, "nodeid", "")).Select(p => p.Value));
            // DA browse keys are item ids, in the order the children were added.
            Assert.Equal(new[] { "Plant.Temp", "Plant.Hum" }, GatewayFixture.Pairs(Post("browseserver", config, "serverurl", DaUrl, "nodeid", "Plant")).Select(p => p.Key));
        }

        [Fact]
        public void FindOPCServers_ForAConfigurationWithoutAUAClient_MakesAClientThatIsNoBACnetClient()
        {
            // The test empties the channels, and the finally block restores them for the other
            // tests.
            var saved = _gw.Gateway.Channels.ToList();
            _gw.Gateway.Channels.Clear();
            try
            {
                var config = _gw.Gateway.WorkingConfigurations.First();
                Assert.Equal(HttpStatusCode.Accepted, _gw.Post("findopcservers", "channelguid", config.Guid.ToString(), "servertype", "ua").StatusCode);
                // With no channel left, the UA request made exactly one channel, whose single
                // source is an OPC UA client.
                Assert.Equal(EWindowsGatewayProtocol.OPCUAClient, _gw.Gateway.Channels.Single().SourceProtocols.Single().ProtocolType);
                // The standard-properties call must still answer OK with only that channel
                // present.
                Assert.Equal(HttpStatusCode.OK, _gw.Get("getallstandardproperties").StatusCode);
            }
            finally
            {
                _gw.Gateway.Channels.Clear();
                _gw.Gateway.Channels.AddRange(saved);
            }
        }

        [Fact]
        public void UAClientSource_CarriesTheRemoteValuesToTheirOwnDataValuesAndDestinations()
        {
            string hot = UaUrl + ";Plant;" + Temperature, near = hot + "2";
            var config = Channel(EWindowsGatewayProtocol.OPCUAClient, UaUrl, Temperature + "2", Temperature);
            Assert.Equal(HttpStatusCode.Accepted, Post("browseserver", config, "serverurl", UaUrl, "nodeid", "").StatusCode);
            Assert.Equal(HttpStatusCode.Accepted, _gw.Get("startcommunication/" + config.Guid).StatusCode);
            try
            {
                // One monitored node for each configured data value.
                Assert.Equal(2, _ua.NodeManager.GetNumberOfMonitoredNodes);
                // "T" is the identifier of Temperature in the remote server's model.
                _ua.NodeManager.UpdateDataItemValue("T", 21.5, StatusCodes.Good);
                Assert.True(WaitFor(() => ValueOf(config, config.SourceProtocols[0], hot) == "21.5"));
                // The destination value follows through the mapping once the source value has
                // arrived.
                Assert.Equal("21.5", ValueOf(config, config.DestinationProtocols[0], "{Device,0};{AnalogValue,1};" + Temperature));
                // The update of Temperature must not reach the data value for Temperature2.
                Assert.Null(ValueOf(config, config.SourceProtocols[0], near));
            }
            finally
            {
                _gw.Gateway.Channels.Single(c => c.Guid == config.Guid).StopCommunication();
            }
        }

        [Fact]
        public void DAClientSource_CarriesTheRemoteValuesOfEachServer_WithTheirConversionRules()
        {
            var config = Channel(EWindowsGatewayProtocol.OPCDAClient, DaUrl, "Plant.Temp");
            ServerRegistry.Register(DaUrl2, "Second remote test server", new Creator(), _daRoot);
            var hum = new DataValueConfiguration() { Identifier = DaUrl2 + ";Plant;Plant.Hum" };
            // Multiply by 10: the raw 4 becomes "40".
            hum.ConversionRules.Add(new ConversionRuleConfiguration() { Operator = EConversionRuleOperator.Multiply, ConversionArgument = 10 });
            config.SourceProtocols[0].Devices.Add(new DeviceConfiguration() { Identifier = DaUrl2, Objects = { new ObjectConfiguration() { Identifier = DaUrl2 + ";Plant", DataValues = { hum } } } });
            var ua = new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCUAClient };
            ua.Devices.Add(new DeviceConfiguration() { Identifier = UaUrl, Objects = { new ObjectConfiguration() { Identifier = UaUrl + ";Plant" } } });
            // The UA protocol goes in front with an object but no data values, so the DA protocol
            // sits at index 1. The values must still reach it.
            config.SourceProtocols.Insert(0, ua);
            Assert.Equal(HttpStatusCode.Accepted, _gw.Get("startcommunication/" + config.Guid).StatusCode);
            try
            {
                _daTemp.ValueChanged(new ValueQT(22.5, EnumQuality.GOOD, DateTime.Now));
                _daHum.ValueChanged(new ValueQT(4, EnumQuality.GOOD, DateTime.Now));
                Assert.Equal("22.5", ValueOf(config, config.SourceProtocols[1], DaUrl + ";Plant;Plant.Temp"));
                Assert.Equal("40", ValueOf(config, config.SourceProtocols[1], hum.Identifier));
                Assert.Equal("22.5", ValueOf(config, config.DestinationProtocols[0], "{Device,0};{AnalogValue,1};Plant.Temp"));
            }
            finally
            {
                _gw.Gateway.Channels.Single(c => c.Guid == config.Guid).StopCommunication();
            }
        }

        [Fact]
        public void OPCServerDestinations_StopAtTheirToolkitLicences_AndTheDAServerStopsTheChannelStart()
        {
            var config = Channel(EWindowsGatewayProtocol.OPCDAClient, DaUrl, "Plant.Temp");
            config.DestinationProtocols.Clear();
            // Two OPC UA server destinations and one OPC DA server.
            foreach (var type in new[] { EWindowsGatewayProtocol.OPCUAServer, EWindowsGatewayProtocol.OPCUAServer, EWindowsGatewayProtocol.OPCDAServer })
                config.DestinationProtocols.Add(new ProtocolConfiguration() { ProtocolType = type });
            var channel = _gw.Gateway.Channels.Single(c => c.Guid == config.Guid);

            long logLength = GatewayFixture.LogLength();
            var response = _gw.Get("startcommunication/" + config.Guid);
            // The DA server's failure answers 500 and stops the channel start.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("OPC DA Server: Initialization failed", response.ReasonPhrase);
            try
            {
                Assert.False(channel.IsInitialized);
                // The UA servers got instance ids 1 and 2. Their licence error is only logged.
                Assert.Equal(new[] { 1, 2 }, channel.DestinationProtocols.Cast<WindowsGatewayOPCUAServer>().Select(s => s.InstanceId));
                // No endpoint is left after the failed start.
                Assert.Empty(_gw.Gateway.GetEndpoints());
                Assert.Contains("License Error in UA Server", GatewayFixture.LogSince(logLength));
            }
            finally
            {
                // Stopped even though the start failed.
                channel.StopCommunication();
            }
        }

        [Fact]
        public void LicenceCheck_WithTheRefusingSentinel_GivesAnInvalidLicenceAndItsStateText()
        {
            // Checked twice: the features must still appear once each.
            _gw.Gateway.PerformLicenseCheck();
            _gw.Gateway.PerformLicenseCheck();
            // Only entries with a positive feature id are compared.
            Assert.Equal(new[] { 2, 3 }, Global.LicenseInfos.Where(i => i.FeatureID > 0).Select(i => i.FeatureID).OrderBy(i => i));
            // The state text combines the invalid-licence message and the service error for
            // feature 2.
            Assert.Equal("No valid licence (feature 2): ERROR: Sentinel licence service not available (feature 2)",
                Global.LicenseInfos.Single(i => i.FeatureID == 2).GetLicenceStateText());
        }
    }
}
