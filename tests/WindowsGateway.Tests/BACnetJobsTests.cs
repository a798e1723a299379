using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using BACstack.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    /// <summary>
    /// The BACnet jobs of a running channel BACnet client -> OPC UA server over the simulated network (devices 1001, 1002), called as the admin GUI calls them.
    /// </summary>
    [Collection("Gateway")]
    public class BACnetJobsTests
    {
        private const string Device = "{Device,1001}";
        private const string RoomTemperature = "{Device,1001};{OBJECT_ANALOG_INPUT,1};PROP_PRESENT_VALUE";
        private const string Setpoint = "{Device,1001};{OBJECT_ANALOG_VALUE,1};PROP_PRESENT_VALUE";
        private static ChannelConfiguration _running;
        private static long _logLengthBeforeStart;
        private readonly GatewayFixture _gw;

        public BACnetJobsTests(GatewayFixture gateway)
        {
            _gw = gateway;
        }

        private string ChannelGuid => Running().Guid.ToString();

        private string ClientGuid => Running().SourceProtocols[0].Guid.ToString();

        private WindowsGatewayChannel Channel => _gw.Gateway.Channels.Single(c => c.Guid == Running().Guid);

        /// <summary>The GUI's way to a running channel: a new configuration activated on the channel of the gateway's BACnet client (as setnewactiveconfiguration does), the device scanned and added with two objects, started.</summary>
        private ChannelConfiguration Running()
        {
            lock (typeof(BACnetJobsTests))
            {
                if (_running != null)
                    return _running;
                var config = _gw.CreateConfiguration("BACnetClient", "OPCUAServer");
                string id = config.Guid.ToString(), source = config.SourceProtocols[0].Guid.ToString(), destination = config.DestinationProtocols[0].Guid.ToString();
                _gw.Gateway.Channels.First(c => c.SourceProtocols.OfType<WindowsGatewayBACNetClient>().Any()).SetNewConfiguration(config, _gw.PathOf("bacnet.xml"));
                Assert.Equal(HttpStatusCode.Accepted, _gw.Put("completedevicescan", "deviceidentifier", Device).StatusCode);
                var elements = GatewayFixture.Pairs(_gw.Post("extendconfiguration", "configurationguid", id, "sourceprotocol", "BACnetClient", "destinationprotocol", "OPCUAServer", "deviceid", Device))
                    .Concat(GatewayFixture.Pairs(_gw.Post("extenddevice", "configurationguid", id, "sourceprotocol", "BACnetClient", "parentdeviceid", Device,
                        "objectid", "{OBJECT_ANALOG_INPUT,1}", "objectid", "{OBJECT_ANALOG_VALUE,1}")));
                foreach (var element in elements)
                {
                    var json = JObject.Parse(element.Value);
                    json.Remove("?xml");
                    Assert.Equal(HttpStatusCode.Accepted, _gw.Post("addconfigurationelement", "channelguid", id, "sourceprotocolguid", source, "destinationprotocolguid", destination,
                        "xmldocument", json.ToString(Formatting.None)).StatusCode);
                }
                _logLengthBeforeStart = GatewayFixture.LogLength();
                Assert.Equal(HttpStatusCode.Accepted, _gw.Get("startcommunication/" + id).StatusCode);
                _running = config;
                Assert.True(Read(RoomTemperature, "21.5"));
                return config;
            }
        }

        private static bool Until(Func<bool> condition, int tries = 400)
        {
            for (int i = 0; i < tries && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>As the GUI reads a value: readsingledatavalue, then presentsourcedatavalues (the gateway ignores reads closer than the APDU wait).</summary>
        private bool Read(string identifier, string expected) =>
            Until(() => _gw.Put("readsingledatavalue", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "identifier", identifier).StatusCode == HttpStatusCode.Accepted && Until(() => Value(identifier) == expected, 10));

        private string Value(string identifier) =>
            JsonConvert.DeserializeObject<KeyValuePair<string, string>>(GatewayFixture.Body(_gw.Get("presentsourcedatavalues/" + Uri.EscapeDataString(identifier)))).Value;

        private Dictionary<string, string> Results(string identifier) =>
            JsonConvert.DeserializeObject<List<List<KeyValuePair<string, string>>>>(GatewayFixture.Body(_gw.Post("getdatavalueresults", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "identifier", identifier)))
                .Single().ToDictionary(p => p.Key, p => p.Value);

        private static float Priority(int priority) =>
            (float)SimulatedNetworkValue(2, 1, 87, priority);

        private static object SimulatedNetworkValue(int type, uint instance, int property, int index)
        {
            Assert.Null(SimulatedNetwork.Default.ReadProperty(1001, type, instance, property, index, out PropertyValue value));
            return value.Values[0].Value;
        }

        [Fact]
        public void DeviceSearch_AnswersTheDevicesOfTheNetworkInTheRange()
        {
            Running();
            var found = GatewayFixture.Pairs(_gw.Post("devicesearch", "searchfrom", "1000", "searchto", "1001", "waitingtime", "100"));

            Assert.Equal(new[] { new KeyValuePair<string, string>(Device, "1001 (SimDevice 1001)") }, found);
        }

        [Fact]
        public void StartAndStopBacNetDeviceSearch_CollectTheFoundDevices()
        {
            Running();
            Assert.Equal("true", GatewayFixture.Body(_gw.Get("startbacnetdevicesearch/1002_1002")));
            Assert.True(Until(() => GatewayFixture.Pairs(_gw.Get("getbacnetdevicesearchresults")).Any(d => d.Key == "{Device,1002}")));
            Assert.Equal("true", GatewayFixture.Body(_gw.Get("stopbacnetdevicesearch")));
        }

        [Fact]
        public void CompleteDeviceScan_FillsTheOfflineStoreThatAnswersObjectsAndProperties_UntilTheDeviceIsRemoved()
        {
            Running();
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("completedevicescan", "deviceidentifier", "{Device,1002}").StatusCode);

            Assert.Contains(GatewayFixture.Pairs(_gw.Get("getbacnetofflinedevices")), d => d.Key == "{Device,1002}");
            Assert.Matches("^7 Objects / [0-9]{2,} Properties$", GatewayFixture.Pairs(_gw.Get("getbacnetofflinedevicecontents")).Single(d => d.Key == "{Device,1002}").Value);
            Assert.Contains(new KeyValuePair<string, string>("{OBJECT_ANALOG_INPUT,1}", "Flow Temperature"), GatewayFixture.Pairs(_gw.Get("getbacnetobjectsfordevice/" + Uri.EscapeDataString("{Device,1002}"))));
            var properties = JsonConvert.DeserializeObject<List<string>>(GatewayFixture.Body(_gw.Get("getbacnetpropertiesforobject/" + Uri.EscapeDataString("{Device,1002};{OBJECT_ANALOG_INPUT,1}"))));
            Assert.Contains("PROP_PRESENT_VALUE", properties);
            Assert.Contains("PROP_HIGH_LIMIT", properties);

            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("removeofflinedevices", "deviceidentifier", "{Device,1002}").StatusCode);
            Assert.DoesNotContain(GatewayFixture.Pairs(_gw.Get("getbacnetofflinedevices")), d => d.Key == "{Device,1002}");
        }

        [Fact]
        public void CancelOperation_StopsARunningDeviceScan()
        {
            Running();
            Func<string> contents = () => GatewayFixture.Pairs(_gw.Get("getbacnetofflinedevicecontents")).Single(d => d.Key == Device).Value;
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("completedevicescan", "deviceidentifier", Device).StatusCode);
            string complete = contents();
            var scan = new Thread(() => _gw.Put("completedevicescan", "deviceidentifier", Device));
            scan.Start();
            Assert.True(SpinWait.SpinUntil(() => !string.IsNullOrEmpty(JsonConvert.DeserializeObject<KeyValuePair<string, string>>(GatewayFixture.Body(_gw.Get("getbacnetdevicescanprogress"))).Key), 5000));
            Assert.Equal(HttpStatusCode.Accepted, _gw.Post("canceloperation", "method", "completedevicescan").StatusCode);
            scan.Join();

            Assert.NotEqual(complete, contents());
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("completedevicescan", "deviceidentifier", Device).StatusCode);
        }

        [Fact]
        public void GetAllStandardProperties_ListsThePropertiesOfEachObjectType_AndPatternsThePresentValueWithItsDefaultRule()
        {
            Running();
            var all = JsonConvert.DeserializeObject<List<KeyValuePair<string, List<string>>>>(GatewayFixture.Body(_gw.Get("getallstandardproperties")));

            Assert.Contains("PROP_PRESENT_VALUE", all.Single(t => t.Key == "OBJECT_ANALOG_INPUT").Value);
            Assert.Contains("PROP_PROTOCOL_SERVICES_SUPPORTED", all.Single(t => t.Key == "OBJECT_DEVICE").Value);
            var presentValue = GatewayFixture.Xml(GatewayFixture.Body(_gw.Get("getsettings"))).SelectSingleNode("//DataValueConfigurationPattern[DataValueType='PROP_PRESENT_VALUE']");
            Assert.Equal("Set", presentValue.SelectSingleNode("ConversionRuleConfigurations/ConversionRuleConfiguration/Operator").InnerText);
        }

        [Fact]
        public void StartCommunication_ReadsTheDeviceAndReportsTheChannelState_WhileTheUAServerStopsAtItsLicence()
        {
            Assert.Single(Running().SourceProtocols[0].Devices.Single().Objects, o => o.Identifier == Device + ";{OBJECT_ANALOG_VALUE,1}");
            Assert.Equal("21.5", Value(RoomTemperature));
            Assert.True(DateTime.TryParseExact(JsonConvert.DeserializeObject<string>(GatewayFixture.Body(_gw.Get("getcommunicationstarttime/" + ChannelGuid))), "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _));
            var flags = GatewayFixture.Pairs(_gw.Post("getstatusflags", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "identifier", "{Device,1001};{OBJECT_ANALOG_INPUT,1}"));
            Assert.Equal("F;F;F;F", flags.Single().Value);
            Assert.Empty(GatewayFixture.Pairs(_gw.Get("getdeviceerrors/" + _gw.Gateway.Channels.IndexOf(Channel))));
            var statistic = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(GatewayFixture.Body(_gw.Get("getcommunicationstatistic/" + ClientGuid)));
            Assert.Empty(statistic["DeviceErrors"]);
            Assert.Contains(statistic["TopCov"].Keys, k => k.StartsWith(Device));
            var opcState = _gw.Post("getopcstate", "channelguid", ChannelGuid, "protocolguid", Running().DestinationProtocols[0].Guid.ToString(), "identifier", "{Device,1001};{OBJECT_ANALOG_INPUT,1}");
            Assert.True(opcState.IsSuccessStatusCode);
            Assert.Contains("License Error in UA Server", GatewayFixture.LogSince(_logLengthBeforeStart));
        }

        [Fact]
        public void StopCommunication_StopsTheChannelsThatStartCommunicationStartsAgain()
        {
            Running();
            Assert.Equal(HttpStatusCode.Accepted, _gw.Get("stopcommunication").StatusCode);
            Assert.Empty(Channel.SourceProtocols.OfType<WindowsGatewayBACNetClient>().SelectMany(c => c.GetDataValues()));

            Assert.Equal(HttpStatusCode.Accepted, _gw.Get("startcommunication/" + ChannelGuid).StatusCode);
            Assert.True(Read(RoomTemperature, "21.5"));
        }

        [Fact]
        public void ReadSingleDataValue_ReadsTheDeviceAgain()
        {
            Running();
            SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(20.5f));
            try
            {
                Assert.True(Read(RoomTemperature, "20.5"));
            }
            finally
            {
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(21.5f));
            }
        }

        [Fact]
        public void WriteDataValue_WritesWithTheRequestedPriority()
        {
            Running();
            var response = _gw.Put("writedatavalue", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "writepriority", "9", "identifier", Setpoint, "newvalue", "23.5");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal(23.5f, Priority(9));
            Assert.Equal(23.5f, (float)SimulatedNetworkValue(2, 1, 85, -1));
        }

        [Fact]
        public void WriteDataValue_RefusedByTheDevice_AnswersBadRequestWithTheErrorThatGetLastWriteErrorKeeps()
        {
            Running();
            var response = _gw.Put("writedatavalue", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "writepriority", "9", "identifier", Setpoint, "newvalue", "99");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("VALUE_OUT_OF_RANGE", response.ReasonPhrase);
            Assert.Contains("VALUE_OUT_OF_RANGE", JsonConvert.DeserializeObject<string>(GatewayFixture.Body(_gw.Get("getlastwriteerror"))));
        }

        [Fact]
        public void WriteDataValue_OfAnUnknownDataValue_IsAnError()
        {
            Running();
            var response = _gw.Put("writedatavalue", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "writepriority", "9", "identifier", Device + ";{OBJECT_ANALOG_VALUE,7};PROP_PRESENT_VALUE", "newvalue", "1");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.StartsWith("Data value not found", JsonConvert.DeserializeObject<string>(GatewayFixture.Body(_gw.Get("getlastwriteerror"))));

            var unknownProtocol = _gw.Put("writedatavalue", "channelguid", ChannelGuid, "protocolguid", Guid.NewGuid().ToString(), "writepriority", "9", "identifier", Setpoint, "newvalue", "23");
            Assert.Equal(HttpStatusCode.BadRequest, unknownProtocol.StatusCode);
            Assert.StartsWith("Protocol not found", unknownProtocol.ReasonPhrase);
        }

        [Fact]
        public void RegisteredCOV_BringsConvertedChangesToTheDataValueAndItsDestination_UntilDeregistered()
        {
            Running();
            string[] ids = { "channelguid", ChannelGuid, "protocolguid", ClientGuid, "identifier", RoomTemperature };
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("registerpropertiesforcov", ids).StatusCode);
            var added = _gw.Post("addconversionrule", ids.Concat(new[] { "operator", "Multiply", "conversionargument", "2" }).ToArray());
            Assert.True(added.StatusCode == HttpStatusCode.Accepted, added.ReasonPhrase);
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("resetcovcounter", ids).StatusCode);
            Assert.Equal("0", Results(RoomTemperature)["NumberOfValueChanges"]);
            try
            {
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(22.5f));

                Assert.True(Until(() => Results(RoomTemperature)["ActualValue"] == "45"));
                Assert.NotEqual("0", Results(RoomTemperature)["NumberOfValueChanges"]);
                var source = Channel.SourceProtocols.Single(p => p is WindowsGatewayBACNetClient).GetDataValues().Single(d => d.Identifier == RoomTemperature);
                Assert.Equal(45.0, Convert.ToDouble(source.DestinationValues.Single().PresentValue));

                Assert.Equal(HttpStatusCode.Accepted, _gw.Put("deregisterpropertiesfromcov", ids).StatusCode);
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(23.5f));
                Thread.Sleep(300);
                Assert.Equal("45", Results(RoomTemperature)["ActualValue"]);
            }
            finally
            {
                _gw.Put("deregisterpropertiesfromcov", ids);
                _gw.Post("removeconversionrule", ids.Concat(new[] { "operator", "Multiply", "conversionargument", "2" }).ToArray());
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(21.5f));
            }
        }

        [Fact]
        public void BACnetEventCache_CollectsTheDevicesAlarmsWhileEnabled()
        {
            Running();
            Assert.Equal("true", GatewayFixture.Body(_gw.Get("enablebacneteventcache/" + ChannelGuid)));
            try
            {
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(35f));
                var cache = new List<Dictionary<string, string>>();
                Assert.True(Until(() =>
                {
                    cache.AddRange(JsonConvert.DeserializeObject<List<List<KeyValuePair<string, string>>>>(GatewayFixture.Body(_gw.Get("getbacneteventcache/" + ChannelGuid))).Select(e => e.ToDictionary(p => p.Key, p => p.Value)));
                    return cache.Any(e => e["DataValueIdentifier"] == "{Device,1001};{OBJECT_ANALOG_INPUT,1}" && e["Message"].Contains("ToState = HIGH_LIMIT"));
                }));
            }
            finally
            {
                Assert.Equal("true", GatewayFixture.Body(_gw.Get("disablebacneteventcache/" + ChannelGuid)));
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(21.5f));
            }
            Thread.Sleep(300);
            Assert.Equal("[]", GatewayFixture.Body(_gw.Get("getbacneteventcache/" + ChannelGuid)));
        }

        [Fact]
        public void EDEExportFile_IsReadBackIntoTheOfflineStoreWithTheLiveIdentifiers()
        {
            Running();
            string file = _gw.PathOf("export_EDE.csv");
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("removeofflinedevices", "deviceidentifier", Device).StatusCode);
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("writeedeexportfile", "channelguid", ChannelGuid, "protocolguid", ClientGuid, "exportfile", file, "device", Device).StatusCode);
            Assert.Contains(File.ReadAllLines(file), l => l.StartsWith("\"OBJECT_ANALOG_INPUT(1)\";1001;\"Room Temperature\";0;1"));
            File.AppendAllText(file, Environment.NewLine + Environment.NewLine);

            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("readedeimportfile", "importfile", file).StatusCode);

            var objects = GatewayFixture.Pairs(_gw.Get("getbacnetobjectsfordevice/" + Uri.EscapeDataString(Device)));
            Assert.Single(objects, o => o.Key == Device);
            Assert.Contains(new KeyValuePair<string, string>("{OBJECT_ANALOG_INPUT,1}", "Room Temperature"), objects);
            Assert.Contains("PROP_PRESENT_VALUE", JsonConvert.DeserializeObject<List<string>>(GatewayFixture.Body(_gw.Get("getbacnetpropertiesforobject/" + Uri.EscapeDataString(Device + ";{OBJECT_ANALOG_INPUT,1}")))));
            Assert.Equal(HttpStatusCode.Accepted, _gw.Put("completedevicescan", "deviceidentifier", Device).StatusCode);
        }

        [Fact]
        public void SortConfiguration_ByInstance_KeepsTheDeviceObject()
        {
            var settings = SolreZo.WindowsGateway.WindowsGateway.Settings;
            var device = new DeviceConfiguration() { Identifier = Device };
            device.Objects.Add(new ObjectConfiguration() { Identifier = Device + ";{OBJECT_ANALOG_INPUT,1}", Number = 1 });
            device.Objects.Add(new ObjectConfiguration() { Identifier = Device + ";" + Device, Number = 1001 });
            device.Objects.Add(new ObjectConfiguration() { Identifier = Device + ";Notes", Number = 2 });
            var config = new ChannelConfiguration();
            config.SourceProtocols.Add(new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.BACnetClient, Devices = { device } });
            var order = settings.SortOrder;
            settings.SortOrder = ESortOrder.Instance;
            try
            {
                Assert.True(_gw.Gateway.SortConfiguration(config, out _));
            }
            finally
            {
                settings.SortOrder = order;
            }

            Assert.Equal(new[] { "{OBJECT_ANALOG_INPUT,1}", Device, "Notes" }, config.SourceProtocols[0].Devices[0].Objects.Select(o => o.Identifier.Split(';')[1]));
        }
    }
}
