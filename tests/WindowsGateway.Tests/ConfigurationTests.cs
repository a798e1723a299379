using System;
using System.IO;
using System.Linq;
using System.Net;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    /// <summary>
    /// Configuration jobs as the admin GUI calls them; the gateway's working configurations and
    /// channels are shared by the whole collection.
    /// </summary>
    [Collection("Gateway")]
    public class ConfigurationTests
    {
        private readonly GatewayFixture _gw;

        public ConfigurationTests(GatewayFixture gateway)
        {
            _gw = gateway;
        }

        /// <summary>
        /// One device with one security-mode setting, one object and one data value; tests check
        /// that this single setting survives saving and cloning.
        /// </summary>
        private static DeviceConfiguration Device(string identifier, string name)
        {
            var device = new DeviceConfiguration() { Identifier = identifier, Name = name };
            device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientSecurityMode, Value = "None" });
            var obj = new ObjectConfiguration() { Identifier = identifier + ";Objects", Name = "Objects" };
            obj.DataValues.Add(new DataValueConfiguration() { Identifier = identifier + ";Objects;ns=2;s=Temp" });
            device.Objects.Add(obj);
            return device;
        }

        [Fact]
        public void CreateDefaultConfiguration_SavesABACnetToOPCUAConfigurationWithAClientDeviceId()
        {
            string file = _gw.PathOf("default.xml");

            var response = _gw.Post("createdefaultconfiguration", "sourceprotocol", "BACnetClient", "destinationprotocol", "OPCUAServer", "configurationfilepath", file);

            Assert.True(response.IsSuccessStatusCode, response.ReasonPhrase);
            var saved = ChannelConfiguration.DeSerializeObject(file, true);
            // The created configuration must also be added as a working configuration.
            Assert.Contains(_gw.Gateway.WorkingConfigurations, c => c.Guid == saved.Guid);
            Assert.Equal(EWindowsGatewayProtocol.OPCUAServer, saved.DestinationProtocols.Single().ProtocolType);
            var deviceId = saved.SourceProtocols.Single().ProtocolSettings.Single(s => s.Key.Equals(ProtocolSetting.BACnetClientDeviceId));
            Assert.Equal(999, Convert.ToInt32(deviceId.Value));
        }

        [Fact]
        public void CreateDefaultConfiguration_WithoutDestination_AnswersTheSerializationError()
        {
            int before = _gw.Gateway.WorkingConfigurations.Count;

            // No destination protocol: the job answers 500.
            var response = _gw.Post("createdefaultconfiguration", "sourceprotocol", "OPCUAClient", "configurationfilepath", _gw.PathOf("none.xml"));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // A failed creation must leave the working configurations unchanged.
            Assert.Equal(before, _gw.Gateway.WorkingConfigurations.Count);
        }

        [Fact]
        public void LoadConfiguration_AddsTheFileAsWorkingConfiguration()
        {
            var config = new ChannelConfiguration();
            config.SourceProtocols.Add(new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCUAClient });
            string file = _gw.PathOf("load.xml");
            ChannelConfiguration.Serialize(config, file);

            var response = _gw.Post("loadconfiguration", "configurationfilepath", file);

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Contains(config.Guid.ToString(), GatewayFixture.Body(response));
            Assert.Contains(_gw.Gateway.WorkingConfigurations, c => c.Guid == config.Guid);
        }

        [Fact]
        public void LoadConfiguration_OfAMissingFile_AnswersNotFound()
        {
            var response = _gw.Post("loadconfiguration", "configurationfilepath", _gw.PathOf("missing.xml"));

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.StartsWith("Configuration file not found", response.ReasonPhrase);
        }

        [Fact]
        public void SaveConfiguration_WritesTheWorkingConfigurationToTheGivenFile()
        {
            var config = _gw.CreateConfiguration();
            // The device is added to the object returned by CreateConfiguration after creation.
            // The saved file shows it, so the gateway saves that same instance.
            config.SourceProtocols[0].Devices.Add(Device("opc.tcp://localhost:4841", "Saved"));
            string file = _gw.PathOf("saved.xml");

            var response = _gw.Post("saveconfiguration", "channelguid", config.Guid.ToString(), "configurationfilepath", file);

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var saved = ChannelConfiguration.DeSerializeObject(file, true);
            Assert.Equal("Saved", saved.SourceProtocols[0].Devices.Single().Name);
            // The device setting must survive saving.
            Assert.Equal("None", saved.SourceProtocols[0].Devices.Single().DeviceSettings.Single().Value);

            var unknown = _gw.Post("saveconfiguration", "channelguid", Guid.NewGuid().ToString(), "configurationfilepath", _gw.PathOf("unknown.xml"));
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.StartsWith("Configuration not found", unknown.ReasonPhrase);
        }

        [Fact]
        public void SaveConfigurationAs_WritesACopyWithANewGuid()
        {
            var config = _gw.CreateConfiguration();
            string file = _gw.PathOf("copy.xml");

            var response = _gw.Post("saveconfigurationas", "channelguid", config.Guid.ToString(), "configurationfilepath", file);

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var copy = ChannelConfiguration.DeSerializeObject(file, true);
            Assert.NotEqual(config.Guid, copy.Guid);
            // Only the configuration gets a new guid; protocol guids are kept.
            Assert.Equal(config.SourceProtocols[0].Guid, copy.SourceProtocols[0].Guid);
        }

        [Fact]
        public void CloneConfiguration_AddsACloneThatKeepsTheDeviceSettings()
        {
            var config = _gw.CreateConfiguration();
            config.SourceProtocols[0].Devices.Add(Device("opc.tcp://localhost:4842", "Cloned"));

            var response = _gw.Post("cloneconfiguration", "originalconfigurationguid", config.Guid.ToString(), "setasworkingconfiguration", "true");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            // The clone is appended last.
            var clone = _gw.Gateway.WorkingConfigurations.Last();
            Assert.NotEqual(config.Guid, clone.Guid);
            Assert.Contains(clone.Guid.ToString(), GatewayFixture.Body(response));
            Assert.Equal("None", clone.SourceProtocols[0].Devices.Single().DeviceSettings.Single().Value);
        }

        [Fact]
        public void SetNewActiveConfiguration_RunsTheConfigurationInAChannelThatGetActiveConfigurationFinds()
        {
            var config = _gw.CreateConfiguration("OPCUAClient", "BACnetServer");
            string file = _gw.PathOf("active.xml");

            var response = _gw.Post("setnewactiveconfiguration", "channelguid", config.Guid.ToString(), "newconfigurationpath", file);

            Assert.True(response.IsSuccessStatusCode, response.ReasonPhrase);
            // Reference equality: the channel runs the very instance that was created.
            Assert.Contains(_gw.Gateway.Channels, c => c.ChannelConfiguration == config && c.ConfigFile == file);
            Assert.Contains(file, SolreZo.WindowsGateway.WindowsGateway.Settings.ActiveConfigurations);
            var active = _gw.Post("getactiveconfiguration", "sourceprotocol", "OPCUAClient", "destinationprotocol", "BACnetServer");
            Assert.Equal(HttpStatusCode.Accepted, active.StatusCode);
            Assert.Contains(config.Guid.ToString(), GatewayFixture.Body(active));
        }

        [Fact]
        public void SetNewActiveConfiguration_OfAnUnknownConfiguration_AnswersBadRequest()
        {
            var response = _gw.Post("setnewactiveconfiguration", "channelguid", Guid.NewGuid().ToString(), "newconfigurationpath", _gw.PathOf("x.xml"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Compared exactly, including the trailing space.
            Assert.Equal("No working configuration found. ", response.ReasonPhrase);
        }

        [Fact]
        public void GetActiveConfiguration_WithoutAMatchingChannel_AnswersConfigurationNotFound()
        {
            // Assumes no channel in the collection runs OPC DA client to OPC DA server.
            var response = _gw.Post("getactiveconfiguration", "sourceprotocol", "OPCDAClient", "destinationprotocol", "OPCDAServer");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Configuration not found", response.ReasonPhrase);
        }

        [Fact]
        public void GetConfigurationPart_ReturnsTheRequestedDevice()
        {
            var config = _gw.CreateConfiguration();
            config.SourceProtocols[0].Devices.Add(Device("opc.tcp://localhost:4843", "Part"));

            // The device is addressed by its identifier as parentidentifier.
            var response = _gw.Post("getconfigurationpart", "configurationguid", config.Guid.ToString(),
                "protocolguid", config.SourceProtocols[0].Guid.ToString(), "parentidentifier", "opc.tcp://localhost:4843");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var device = DeviceConfiguration.DeSerializeObject(GatewayFixture.Xml(GatewayFixture.Body(response)));
            Assert.Equal("Part", device.Name);
            Assert.Single(device.Objects);
        }

        [Fact]
        public void GetConfigurationPart_OfAnUnknownConfiguration_AnswersBadRequest()
        {
            var response = _gw.Post("getconfigurationpart", "configurationguid", Guid.NewGuid().ToString());

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Compared exactly, including the trailing "; ".
            Assert.Equal("Configuration not found; ", response.ReasonPhrase);
        }

        [Fact]
        public void SortConfiguration_OrdersTheDevicesByName()
        {
            var config = _gw.CreateConfiguration();
            config.SourceProtocols[0].Devices.Add(Device("opc.tcp://localhost:4845", "Zulu"));
            // Added Zulu then Alpha, so only sorting can produce the expected order.
            config.SourceProtocols[0].Devices.Add(Device("opc.tcp://localhost:4844", "Alpha"));

            var response = _gw.Post("sortconfiguration", "channelguid", config.Guid.ToString());

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            // The configuration instance held by the test is sorted in place.
            Assert.Equal(new[] { "Alpha", "Zulu" }, config.SourceProtocols[0].Devices.Select(d => d.Name));
        }
    }
}
