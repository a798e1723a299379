using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    [Collection("Gateway")]
    public class StateTests
    {
        private readonly GatewayFixture _gw;

        public StateTests(GatewayFixture gateway)
        {
            _gw = gateway;
        }

        [Fact]
        public void SystemState_ReportsTheChannelPortAndTheRefusedLicence()
        {
            var config = _gw.CreateConfiguration();
            string file = _gw.PathOf("state.xml");
            // The configuration and state file must be in place before the licence check, because
            // systemstate reports both the ConfigurationPath and the licence result.
            _gw.Gateway.Initialize(config, file, null);
            _gw.Gateway.PerformLicenseCheck();

            var response = _gw.Post("systemstate", "channelguid", config.Guid.ToString(), "featureid", "2");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var state = GatewayFixture.Pairs(response);
            Assert.Contains(state, s => s.Key == "ConfigurationPath" && s.Value == file);
            Assert.Contains(state, s => s.Key == "HTTPPort" && s.Value == SolreZo.WindowsGateway.WindowsGateway.Settings.HTTPPort.ToString());
            Assert.Contains(state, s => s.Key == "LicenseValid" && s.Value == "False");
            Assert.Contains(state, s => s.Key == "LicenseErrorMessage" && s.Value.Contains("Sentinel licence service not available"));
            Assert.Contains(state, s => s.Key == "ClientIsLocal" && s.Value == "True");
        }

        [Fact]
        public void SystemState_WithoutFeature_AnswersTheError()
        {
            var response = _gw.Post("systemstate", "channelguid", Guid.NewGuid().ToString());

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The reason phrase is compared exactly, including its leading space.
            Assert.Equal(" Feature ID not valid", response.ReasonPhrase);
        }

        [Fact]
        public void GetGlobalGatewayProgress_ReturnsTheProgressText()
        {
            SolreZo.WindowsGateway.WindowsGateway.GlobalProgressInformation = "Reading objects";
            try
            {
                // The body is a JSON string, so it is deserialized to drop the quotes before
                // comparing.
                Assert.Equal("Reading objects", JsonConvert.DeserializeObject<string>(GatewayFixture.Body(_gw.Get("getglobalgatewayprogress"))));
            }
            finally
            {
                // The progress text is static, so it is cleared for the other tests.
                SolreZo.WindowsGateway.WindowsGateway.GlobalProgressInformation = string.Empty;
            }
        }

        [Fact]
        public void TheServiceStart_RunsTheActiveConfigurationsAndServesTheWebApiOnItsPort()
        {
            // Only the configuration that was active at start may have been started as a channel.
            Assert.Equal(new[] { _gw.ActiveAtStart }, _gw.ChannelsAtStart);
            Assert.Contains(_gw.Gateway.WorkingConfigurations, c => c.Guid == _gw.ActiveAtStart);
            using (var http = new HttpClient())
            {
                string url = string.Format("http://127.0.0.1:{0}/api/gateway/assemblypath", SolreZo.WindowsGateway.WindowsGateway.Settings.HTTPPort);
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, JsonConvert.DeserializeObject<string>(http.GetStringAsync(url).Result));
            }
        }

        [Fact]
        public void CheckLicense_ReportsTheFeatureAsInvalid()
        {
            var response = _gw.Put("checklicense", "featureid", "2");

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var result = GatewayFixture.Pairs(response);
            Assert.Equal("False", result.Single(r => r.Key == "Valid").Value);
            Assert.Contains("Sentinel licence service not available", result.Single(r => r.Key == "ErrorMessage").Value);
            // The failed check must also be recorded in Global.LicenseInfos for feature 2, not
            // only returned in the response.
            Assert.False(Global.LicenseInfos.Single(i => i.FeatureID == 2).Valid);
        }

        [Fact]
        public void RegisterLicense_WithAKeyOrAFile_IsRefused()
        {
            string file = _gw.PathOf("licence.v2c");
            // The file only has to exist. Both the key and the file are expected to be refused.
            File.WriteAllText(file, "<hasp_info/>");

            var key = _gw.Put("registerlicense", "licensekey", "0123-4567");
            var licenceFile = _gw.Put("registerlicense", "licensefile", file);

            Assert.Equal(HttpStatusCode.InternalServerError, key.StatusCode);
            Assert.StartsWith("ERROR:", key.ReasonPhrase);
            Assert.Equal(HttpStatusCode.InternalServerError, licenceFile.StatusCode);
            // After both refusals, the Settings feature must still be marked invalid.
            Assert.False(Global.LicenseInfos.Single(i => i.FeatureID == (int)EAvailableFeatures.Settings).Valid);
        }
    }
}
