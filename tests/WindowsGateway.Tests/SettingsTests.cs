using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    /// <summary>
    /// The collection makes these tests share one GatewayFixture and run one after another, so the
    /// static WindowsGateway.Settings they change is never changed by two tests at once.
    /// </summary>
    [Collection("Gateway")]
    public class SettingsTests
    {
        private readonly GatewayFixture _gw;

        public SettingsTests(GatewayFixture gateway)
        {
            _gw = gateway;
        }

        [Fact]
        public void GetSettings_ReturnsTheSettingsAsXml()
        {
            var response = _gw.Get("getsettings");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var xml = GatewayFixture.Xml(GatewayFixture.Body(response));
            Assert.Equal(SolreZo.WindowsGateway.WindowsGateway.Settings.HTTPPort.ToString(), xml.SelectSingleNode("/WindowsGatewaySettings/HTTPPort").InnerText);
        }

        [Fact]
        public void ChangedSettings_UpdatesTheGatewayAndTheSettingsFile()
        {
            var xml = GatewayFixture.Xml(GatewayFixture.Body(_gw.Get("getsettings")));
            xml.SelectSingleNode("/WindowsGatewaySettings/Loglevel").InnerText = "Debug";
            xml.SelectSingleNode("/WindowsGatewaySettings/SortOrder").InnerText = "Instance";

            var response = _gw.Client.PutAsync("changedsettings", new StringContent(GatewayFixture.Json(xml), Encoding.UTF8, "application/json")).Result;

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal(ESortOrder.Instance, SolreZo.WindowsGateway.WindowsGateway.Settings.SortOrder);
            Assert.Contains("<Loglevel>Debug</Loglevel>", File.ReadAllText(WindowsGatewaySettings.SettingsFile));
            // Settings is static and the gateway is shared, so Name and Normal are put back for
            // the later tests in the collection.
            SolreZo.WindowsGateway.WindowsGateway.Settings.SortOrder = ESortOrder.Name;
            SolreZo.WindowsGateway.WindowsGateway.Settings.Loglevel = "Normal";
        }

        [Fact]
        public void ChangedSettings_WithSettingsThatDoNotDeserialize_AnswersTheErrorAndKeepsTheSettings()
        {
            var before = SolreZo.WindowsGateway.WindowsGateway.Settings;

            // "no number" cannot be read as the numeric HTTPPort, so the request fails while it is
            // being deserialized.
            var response = _gw.Client.PutAsync("changedsettings", new StringContent("{\"WindowsGatewaySettings\":{\"HTTPPort\":\"no number\"}}", Encoding.UTF8, "application/json")).Result;

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Deserialization Error", response.ReasonPhrase);
            // Assert.Same checks that the settings object itself was not replaced, which equal
            // values alone would not prove.
            Assert.Same(before, SolreZo.WindowsGateway.WindowsGateway.Settings);
        }

        [Fact]
        public void SetNetworkSettings_WritesTheIniFileThatGetNetworkSettingsReads()
        {
            string ini = SolreZo.WindowsGateway.WindowsGateway.DefaultBACnetIniFile;
            // Null marks that no ini file existed, so the finally block deletes the file instead
            // of restoring it.
            string saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
            try
            {
                var response = _gw.Put("setnetworksettings", "cnt_data_link", "1", "routing_switched_off", "true",
                    "data_link", "1", "type", "BIP", "lan_name", "eth0", "net_number", "5", "udp_port", "47809");
                Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);

                var settings = GatewayFixture.Pairs(_gw.Get("getnetworksettings"));
                Assert.Contains(settings, s => s.Key == "udp_port" && s.Value == "47809");
                Assert.Contains(settings, s => s.Key == "net_number" && s.Value == "5");
                // The flag is sent as "true" but read back as "True", so the check must use the
                // capitalised form.
                Assert.Contains(settings, s => s.Key == "routing_switched_off" && s.Value == "True");
            }
            finally
            {
                if (saved != null)
                    File.WriteAllText(ini, saved);
                else
                    File.Delete(ini);
            }
        }

        [Fact]
        public void ActionsThatCheckTheClient_RefuseOtherMachines()
        {
            // Any address other than loopback counts as another machine. Getsettings must then
            // answer NotAcceptable, while getglobalgatewayprogress is still served.
            _gw.RemoteAddress = "192.0.2.10";
            try
            {
                Assert.Equal(HttpStatusCode.NotAcceptable, _gw.Get("getsettings").StatusCode);
                Assert.Equal(HttpStatusCode.OK, _gw.Get("getglobalgatewayprogress").StatusCode);
            }
            finally
            {
                // Loopback is restored because later tests expect a local client, for example
                // ClientIsLocal being True in the system state.
                _gw.RemoteAddress = "127.0.0.1";
            }
        }
    }
}
