using System;
using System.Linq;
using System.Net;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    /// <summary>
    /// The collection shares one gateway with every class in it, so these tests run one at a time
    /// against the same instance. Each test builds its own configuration so that no test sees
    /// another's edits.
    /// </summary>
    [Collection("Gateway")]
    public class EditingTests
    {
        private const string Server = "opc.tcp://localhost:4850";
        private readonly GatewayFixture _gw;

        public EditingTests(GatewayFixture gateway)
        {
            _gw = gateway;
        }

        private ChannelConfiguration ConfigurationWithDevice()
        {
            var config = _gw.CreateConfiguration();
            var device = new DeviceConfiguration() { Identifier = Server, Name = "Server" };
            device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientSecurityMode, Value = "None" });
            var obj = new ObjectConfiguration() { Identifier = Server + ";Objects", Name = "Objects" };
            obj.DataValues.Add(new DataValueConfiguration() { Identifier = Server + ";Objects;Temp" });
            device.Objects.Add(obj);
            config.SourceProtocols[0].Devices.Add(device);
            return config;
        }

        [Fact]
        public void ExtendConfiguration_ReturnsNewDevicesWithTheirDefaultSettings()
        {
            var config = _gw.CreateConfiguration();

            // The arguments after the action alternate between key and value.
            var response = _gw.Post("extendconfiguration", "configurationguid", config.Guid.ToString(),
                "sourceprotocol", "OPCUAClient", "destinationprotocol", "BACnetServer", "deviceid", Server);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The answer is exactly one pair, and its value is the device's XML sent as JSON.
            var result = GatewayFixture.Pairs(response).Single();
            var device = DeviceConfiguration.DeSerializeObject(GatewayFixture.Xml(result.Value));
            Assert.Equal(Server, device.Identifier);
            Assert.Contains(device.DeviceSettings, s => s.Key.Equals(DeviceSetting.OPCClientSecurityMode) && s.Value.Equals("None"));
        }

        [Fact]
        public void ExtendConfiguration_WithoutSourceProtocol_AnswersTheValidationText()
        {
            var config = _gw.CreateConfiguration();

            var response = _gw.Post("extendconfiguration", "configurationguid", config.Guid.ToString(), "destinationprotocol", "BACnetServer", "deviceid", Server);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The reason phrase carries the validation text exactly, including the trailing "; ".
            Assert.Equal("Source Protocol not defined; ", response.ReasonPhrase);
        }

        [Fact]
        public void ExtendDevice_ReturnsTheNewObjectsOfTheDevice()
        {
            var config = ConfigurationWithDevice();

            var response = _gw.Post("extenddevice", "configurationguid", config.Guid.ToString(), "sourceprotocol", "OPCUAClient",
                "parentdeviceid", Server, "objectid", "Boiler");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var obj = ObjectConfiguration.DeSerializeObject(GatewayFixture.Xml(GatewayFixture.Pairs(response).Single().Value));
            // The new object's identifier is the parent device identifier and the object id joined
            // by ";".
            Assert.Equal(Server + ";Boiler", obj.Identifier);
        }

        [Fact]
        public void ExtendDevice_WithoutParentDevice_AnswersTheValidationText()
        {
            var config = ConfigurationWithDevice();

            var response = _gw.Post("extenddevice", "configurationguid", config.Guid.ToString(), "sourceprotocol", "OPCUAClient", "objectid", "Boiler");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Parent device not defined; ", response.ReasonPhrase);
        }

        [Fact]
        public void AddChangeAndRemoveConfigurationElement_EditTheWorkingConfiguration()
        {
            var config = _gw.CreateConfiguration();
            string source = config.SourceProtocols[0].Guid.ToString(), destination = config.DestinationProtocols[0].Guid.ToString();
            var device = new DeviceConfiguration() { Identifier = Server, Name = "Added" };
            device.Objects.Add(new ObjectConfiguration() { Identifier = Server + ";Objects", Name = "Objects" });

            var added = _gw.Post("addconfigurationelement", "channelguid", config.Guid.ToString(), "sourceprotocolguid", source,
                "destinationprotocolguid", destination, "xmldocument", GatewayFixture.Json(DeviceConfiguration.Serialize(device, false)));
            // Edits answer Accepted rather than OK. They land in the same ChannelConfiguration
            // instance the test holds, so the test can assert on that instance directly.
            Assert.Equal(HttpStatusCode.Accepted, added.StatusCode);
            Assert.Equal("Added", config.SourceProtocols[0].Devices.Single().Name);

            // The element is found by its identifier. Only the name differs from what is already
            // stored.
            var renamed = new ObjectConfiguration() { Identifier = Server + ";Objects", Name = "Renamed" };
            var changed = _gw.Post("changeconfigurationelement", "channelguid", config.Guid.ToString(), "protocolguid", source,
                "sourcexmldocument", GatewayFixture.Json(ObjectConfiguration.Serialize(renamed)));
            Assert.Equal(HttpStatusCode.Accepted, changed.StatusCode);
            Assert.Equal("Renamed", config.SourceProtocols[0].Devices.Single().Objects.Single().Name);

            // The device is removed with the same XML that added it.
            var removed = _gw.Post("removeconfigurationelement", "channelguid", config.Guid.ToString(), "sourceprotocolguid", source,
                "destinationprotocolguid", destination, "xmldocument", GatewayFixture.Json(DeviceConfiguration.Serialize(device, false)));
            Assert.Equal(HttpStatusCode.Accepted, removed.StatusCode);
            Assert.Empty(config.SourceProtocols[0].Devices);
        }

        [Fact]
        public void RemoveConfigurationElement_OfAnUnknownConfiguration_AnswersTheGatewaysError()
        {
            var device = new DeviceConfiguration() { Identifier = Server, Name = "Gone" };

            var response = _gw.Post("removeconfigurationelement", "channelguid", Guid.NewGuid().ToString(), "sourceprotocolguid", Guid.NewGuid().ToString(),
                "destinationprotocolguid", Guid.NewGuid().ToString(), "xmldocument", GatewayFixture.Json(DeviceConfiguration.Serialize(device, false)));

            // An unknown channel answers 500 rather than 400, with the gateway's own message at
            // the start.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.StartsWith("No configuration found for Guid", response.ReasonPhrase);
        }

        [Fact]
        public void AddAndRemoveProtocols_ChangeTheProtocolsOfTheConfiguration()
        {
            var config = _gw.CreateConfiguration();
            string channel = config.Guid.ToString(), source = config.SourceProtocols[0].Guid.ToString(), destination = config.DestinationProtocols[0].Guid.ToString();
            // The new source protocol takes the GUID the request names, and the later removal uses
            // that GUID.
            string newSource = Guid.NewGuid().ToString();

            Assert.True(_gw.Post("addsourceprotocol", "channelguid", channel, "sourceprotocol", "OPCDAClient", "destinationprotocol", "BACnetServer",
                "sourceprotocolguid", newSource, "destinationprotocolguid", destination).IsSuccessStatusCode);
            Assert.True(_gw.Post("adddestinationprotocol", "channelguid", channel, "sourceprotocol", "OPCUAClient", "destinationprotocol", "OPCUAServer",
                "sourceprotocolguid", source).IsSuccessStatusCode);
            // Added protocols are appended after the existing ones, in request order.
            Assert.Equal(new[] { EWindowsGatewayProtocol.OPCUAClient, EWindowsGatewayProtocol.OPCDAClient }, config.SourceProtocols.Select(p => p.ProtocolType).ToArray());
            Assert.Equal(new[] { EWindowsGatewayProtocol.BACnetServer, EWindowsGatewayProtocol.OPCUAServer }, config.DestinationProtocols.Select(p => p.ProtocolType).ToArray());

            Assert.True(_gw.Post("removesourceprotocol", "channelguid", channel, "protocolguid", newSource).IsSuccessStatusCode);
            Assert.True(_gw.Post("removedestinationprotocol", "channelguid", channel, "protocolguid", destination).IsSuccessStatusCode);
            // What remains is the original source and the destination added above.
            Assert.Equal(EWindowsGatewayProtocol.OPCUAClient, config.SourceProtocols.Single().ProtocolType);
            Assert.Equal(EWindowsGatewayProtocol.OPCUAServer, config.DestinationProtocols.Single().ProtocolType);
        }

        [Fact]
        public void AddSourceProtocol_WithoutTypes_AnswersTheValidationText()
        {
            // Only a random channel GUID is sent, and the missing type is what gets reported.
            var response = _gw.Post("addsourceprotocol", "channelguid", Guid.NewGuid().ToString());

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Only the start of the text is fixed.
            Assert.StartsWith("Source protocol type not defined.", response.ReasonPhrase);
        }

        [Fact]
        public void SaveDestinationProtocolConfiguration_ReplacesTheDestinations()
        {
            var config = _gw.CreateConfiguration();
            string newDestination = Guid.NewGuid().ToString();

            var response = _gw.Post("savedestinationprotocolconfiguration", "channelguid", config.Guid.ToString(),
                "sourceprotocolguid", config.SourceProtocols[0].Guid.ToString(), "sourceprotocoltype", "OPCUAClient",
                "protocolguid", newDestination, "protocoltype", "OPCUAServer");

            // Saving replaces the destinations: the new OPC UA server gets the given GUID and the
            // BACnet server is gone.
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal(newDestination, config.DestinationProtocols.Single(p => p.ProtocolType == EWindowsGatewayProtocol.OPCUAServer).Guid.ToString());
            Assert.DoesNotContain(config.DestinationProtocols, p => p.ProtocolType == EWindowsGatewayProtocol.BACnetServer);
        }

        [Fact]
        public void ChangedProtocolSettings_StoresTheSettingsWithTheirTypes()
        {
            var config = _gw.CreateConfiguration();
            var server = config.DestinationProtocols[0];

            var response = _gw.Post("changedprotocolsettings", "channelguid", config.Guid.ToString(), "protocolguid", server.Guid.ToString(),
                "ObjectName", "Gateway 7", "MaxAPDULength", "480");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal("Gateway 7", server.ProtocolSettings.Single(s => s.Key.Equals("ObjectName")).Value);
            // The setting is compared as the number 480, not the string "480" that was sent, so
            // the value is stored with its type.
            Assert.Equal(480, server.ProtocolSettings.Single(s => s.Key.Equals("MaxAPDULength")).Value);
        }

        [Fact]
        public void ChangedDeviceSettings_ChangesTheDeviceSettings()
        {
            var config = ConfigurationWithDevice();

            // Keys other than the routing ones ("SecurityMode", "UserName") become settings of the
            // named device.
            var response = _gw.Post("changeddevicesettings", "channelguid", config.Guid.ToString(), "protocolguid", config.SourceProtocols[0].Guid.ToString(),
                "deviceid", Server, "SecurityMode", "SignAndEncrypt", "UserName", "operator");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var settings = config.SourceProtocols[0].Devices.Single().DeviceSettings;
            Assert.Equal("SignAndEncrypt", settings.Single(s => s.Key.Equals("SecurityMode")).Value);
            Assert.Equal("operator", settings.Single(s => s.Key.Equals("UserName")).Value);
        }

        [Fact]
        public void ChangeBACnetServerDeviceID_RenamesTheServersDeviceObjectsAndDataValues()
        {
            var config = _gw.CreateConfiguration();
            var obj = config.DestinationProtocols[0].Devices.Single().Objects.Single();
            obj.DataValues.Add(new DataValueConfiguration() { Identifier = "{Device,0};{Device,0};PROP_PRESENT_VALUE" });
            var value = new ObjectConfiguration() { Identifier = "{Device,0};{ANALOG_VALUE,1}" };
            config.DestinationProtocols[0].Devices.Single().Objects.Add(value);

            var response = _gw.Post("changebacnetserverdeviceid", "channelguid", config.Guid.ToString(),
                "protocolguid", config.DestinationProtocols[0].Guid.ToString(), "newdeviceid", "{Device,1234}");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal("{Device,1234}", config.DestinationProtocols[0].Devices.Single().Identifier);
            // Both parts of the device object's identifier take the new id. Data value identifiers
            // change only in their first part, as the next assertion pins.
            Assert.Equal("{Device,1234};{Device,1234}", obj.Identifier);
            Assert.Equal("{Device,1234};{Device,0};PROP_PRESENT_VALUE", obj.DataValues.Single().Identifier);
            Assert.Equal("{Device,1234};{ANALOG_VALUE,1}", value.Identifier);
        }

        [Fact]
        public void AddDestinationDataValueIdentifier_AddsTheTargetOnce()
        {
            var config = ConfigurationWithDevice();
            var dataValue = config.SourceProtocols[0].Devices.Single().Objects.Single().DataValues.Single();

            // The same target is posted twice, and both posts must be accepted.
            for (int i = 0; i < 2; i++)
            {
                var response = _gw.Post("adddestinationdatavalueidentifier", "channelguid", config.Guid.ToString(),
                    "protocolguid", config.SourceProtocols[0].Guid.ToString(), "sourcedatavalueid", dataValue.Identifier, "newdestinationid", "{Device,0};{ANALOG_VALUE,1};PROP_PRESENT_VALUE");
                Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            }

            // The second post must not add a duplicate.
            Assert.Equal(new[] { "{Device,0};{ANALOG_VALUE,1};PROP_PRESENT_VALUE" }, dataValue.DestinationDataValueIdentifiers);
        }
    }
}
