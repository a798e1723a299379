using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calrito.OPCToolbox;
using Calrito.OPCToolbox.Server;
using SolreZo.OPCLib;
using Xunit;

namespace OPCLib.Tests
{
    [Collection("DA toolkit")]
    public class DAClientTests : IDisposable
    {
        private const string Url = "opcda:///Remote.Test.1/{5E0C2A6B-3F5B-4C2E-9C61-2D2B7F0A1E01}";
        private readonly DAClient _client = new DAClient();
        private readonly DaAddressSpaceElement _temp = new DaAddressSpaceElement { Name = "Temp" };

        /// <summary>The remote host: a server of another vendor, registered on this machine.</summary>
        public DAClientTests()
        {
            var root = new DaAddressSpaceRoot();
            var plant = new DaAddressSpaceElement { Name = "Plant", HasChildren = true };
            root.AddChild(plant);
            plant.AddChild(_temp);
            _temp.ValueChanged(new ValueQT(20.5, EnumQuality.GOOD, DateTime.Now));
            ServerRegistry.Register(Url, "Remote test server", new Creator(), root);
        }

        [Fact]
        public void Client_FindsConnectsBrowsesReadsAndSubscribesAServer()
        {
            Assert.Contains(Url, _client.DiscoverServers("localhost", 16));
            _client.ConnectSession(Url, true);
            _client.ActivateSession(Url, true);
            Assert.True(_client.IsConnected(Url));
            Assert.Equal(new[] { "Plant" }, _client.Browse(Url, ""));
            Assert.Equal(new[] { "Plant.Temp" }, _client.Browse(Url, "Plant"));

            var changes = new List<DataValueDescription>();
            _client.DataValueChangedEvent += (s, e) => changes.AddRange(((ValueChangedEventArgs)e).ValueDescriptions);
            _client.CreateSubscription(Url, 500);
            _client.CreateMonitoredItem(Url, "Plant.Temp");
            Assert.True(SpinWait.SpinUntil(() => changes.Count == 1, 5000));
            _temp.ValueChanged(new ValueQT(21.0, EnumQuality.GOOD, DateTime.Now));
            Assert.Equal(new object[] { 20.5, 21.0 }, changes.Select(c => c.Value));
            Assert.Equal("Plant.Temp", changes.Last().NodeId);
            Assert.Contains("Plant.Temp - 21 (GOOD", _client.ReadItems(Url));

            _client.DeleteMonitoredItem(Url, "Plant.Temp");
            _temp.ValueChanged(new ValueQT(22.0, EnumQuality.GOOD, DateTime.Now));
            Assert.Equal(2, changes.Count);

            _client.DisconnectSession(Url, true);
            _client.ConnectSession(Url, true);
            Assert.True(_client.IsConnected(Url));
        }

        [Fact]
        public void Client_FailsOnUnknownServers_AndLosesAServerThatShutsDown()
        {
            var ex = Assert.Throws<ApplicationException>(() => _client.ConnectSession("opcda:///No.Such.Server/{}", true));
            Assert.Equal("Session connect failed!", ex.Message);

            _client.ConnectSession(Url, true);
            Assert.Throws<ApplicationException>(() => _client.CreateMonitoredItem(Url, "Plant.Temp"));
            ServerRegistry.Unregister(Url);
            Assert.False(_client.IsConnected(Url));
        }

        public void Dispose()
        {
            _client.DoFinalize();
            ServerRegistry.Unregister(Url);
        }
    }
}
