using System;
using System.Collections.Generic;
using System.Linq;
using Calrito.OPCToolbox;
using Calrito.OPCToolbox.Server;
using SolreZo.OPCLib;
using Xunit;

namespace OPCLib.Tests
{
    /// <summary>
    /// Same collection as the client tests because both share the global toolkit state.
    /// </summary>
    [Collection("DA toolkit")]
    public class DAServerTests : IDisposable
    {
        private const string Url = "opcda:///Northwind.BACnetOPC.DA.7/{8814E385-1891-4679-B46E-DC78586F5A26}";
        private DAServer _server;
        private DAClient _client;
        private NodeInformationModel _pv;

        [Fact]
        public void Server_StopsAtTheRefusedToolkitLicence()
        {
            // With the licence flag cleared, construction throws and leaves the flag cleared.
            GlobalDA.ToolkitLicenseChecked = false;
            var ex = Assert.Throws<ApplicationException>(() => new DAServer());
            Assert.Equal("OPC DA Server: Initialization failed", ex.Message);
            Assert.False(GlobalDA.ToolkitLicenseChecked);
        }

        [Fact]
        public void Server_PublishesItsAddressSpaceAndValuesToClients()
        {
            var server = StartServer();
            var monitored = new List<string>();
            server.MonitoredItemCreatedEvent += (s, e) => monitored.Add("+" + ((MonitoredItemsEventArgs)e).Identifier);
            server.MonitoredItemDeletedEvent += (s, e) => monitored.Add("-" + ((MonitoredItemsEventArgs)e).Identifier);
            Connect();
            Assert.Equal(1, server.GetNumberOfConnectedClients());
            Assert.Equal(new[] { "Northwind OPC DA Server" }, _client.Browse(Url, ""));
            Assert.Equal(new[] { "D1", "Licence" }, _client.Browse(Url, "Northwind OPC DA Server"));
            // Children browse in the order they were added: AI10 before AI1.
            Assert.Equal(new[] { "D1;AI10", "D1;AI1" }, _client.Browse(Url, "D1"));
            Assert.Equal(new[] { "D1;AI1;PV" }, _client.Browse(Url, "D1;AI1"));

            var values = new List<DataValueDescription>();
            _client.DataValueChangedEvent += (s, e) => values.AddRange(((ValueChangedEventArgs)e).ValueDescriptions);
            _client.CreateSubscription(Url, 100);
            _client.CreateMonitoredItem(Url, "D1;AI1;PV");
            Assert.Equal(new[] { "+D1;AI1;PV" }, monitored);
            Assert.Equal(new[] { "D1;AI1;PV" }, server.GetMonitoredNodeIDs());

            server.UpdateNodeValue("D1;AI1;PV", 21.5, 0);
            // AI10 is not monitored, so its update produces no notification, and only 21.5 is
            // seen.
            server.UpdateNodeValue("D1;AI10;PV", 99.0, 0);
            Assert.Equal(new object[] { 21.5 }, values.Select(v => v.Value));
            Assert.Equal("GOOD", values.Last().StatusCode);
            Assert.Equal("D1;AI1;PV", values.Last().NodeId);
            Assert.Equal("GOOD", server.GetStatusCodes(new List<string> { "D1;AI1;PV" })[0].Value);

            _client.DeleteMonitoredItem(Url, "D1;AI1;PV");
            Assert.Equal(new[] { "+D1;AI1;PV", "-D1;AI1;PV" }, monitored);
            // Removal returns the same instance that AddVariableNode handed out.
            Assert.Same(_pv, server.RemoveVariableNode("D1;AI1;PV"));
            Assert.Empty(_client.Browse(Url, "D1;AI1"));
        }

        [Fact]
        public void ClientReadsAndWrites_AreHandedOnToTheServer()
        {
            var server = StartServer();
            var reads = new List<string>();
            server.ClientSimpleReadEvent += (s, e) =>
            {
                var id = ((MonitoredItemsEventArgs)e).Identifier;
                reads.Add(id);
                // The value is supplied while the read is handled, so ReadItems already sees 7.
                server.UpdateNodeValue(id, 7.0, 0);
            };
            Connect();
            _client.CreateSubscription(Url, 100);
            _client.CreateMonitoredItem(Url, "D1;AI10;PV");
            Assert.Contains("D1;AI10;PV - 7 (GOOD", _client.ReadItems(Url));
            Assert.Equal(new[] { "D1;AI10;PV" }, reads);

            object written = null;
            _pv.NodeValueChangedEvent += (s, e) => written = ((NodeValueChangedEventArgs)e).Value;
            // The write is driven through the toolkit creator directly. The node's
            // NodeValueChangedEvent must receive the value and the request must end with S_OK.
            var creator = Application.Instance.Creator;
            var request = creator.CreateRequest(EnumTransactionType.WRITE, 0, Find(Application.Instance.DaAddressSpaceRoot, "D1;AI1;PV"), 0, 1);
            request.Value = new ValueQT(42, EnumQuality.GOOD, DateTime.Now);
            creator.CreateTransaction(EnumTransactionType.WRITE, new[] { request }, 0).HandleWriteRequests();
            Assert.Equal(42, written);
            Assert.Equal((int)EnumResultCode.S_OK, request.Result);
        }

        /// <summary>Tests begin behind the toolkit licence: the flag says it was checked before.</summary>
        private DAServer StartServer()
        {
            // Parents are added before their children, because each child names its parent's id.
            // Nodes go in after BuildAddressSpace and before Ready.
            GlobalDA.ToolkitLicenseChecked = true;
            _server = new DAServer();
            GlobalDA.ActiveDAServer = _server;
            _server.Initialize(7);
            _server.Start();
            _server.BuildAddressSpace();
            // A null parent places the node beside the device node at the top of the tree.
            _server.AddStateNode(null, "Licence", "Licence");
            _server.AddDeviceNode("Dev1", "D1");
            _server.AddObjectNode("D1", "AI10", "D1;AI10");
            _server.AddObjectNode("D1", "AI1", "D1;AI1");
            _server.AddVariableNode("D1;AI10", "PV", "D1;AI10;PV");
            _pv = _server.AddVariableNode("D1;AI1", "PV", "D1;AI1;PV");
            _server.Ready();
            return _server;
        }

        private void Connect()
        {
            _client = new DAClient();
            Assert.Contains(Url, _client.DiscoverServers("localhost", 16));
            _client.ConnectSession(Url, true);
            _client.ActivateSession(Url, true);
        }

        /// <summary>
        /// Depth-first search that returns the first element with the item id, or null when none
        /// matches.
        /// </summary>
        private static DaAddressSpaceElement Find(AddressSpaceElement parent, string itemId)
        {
            return parent.GetChildren()
                .Select(c => (c as DaAddressSpaceElement)?.ItemId == itemId ? (DaAddressSpaceElement)c : Find(c, itemId))
                .FirstOrDefault(e => e != null);
        }

        public void Dispose()
        {
            // Clears the cache and the active server before stopping. The licence flag is reset
            // even when no server started, so every test begins from a refused licence.
            _client?.DoFinalize();
            if (_server != null)
            {
                GlobalDA.ClearCache();
                GlobalDA.ActiveDAServer = null;
                _server.Stop();
                _server.Terminate();
            }
            GlobalDA.ToolkitLicenseChecked = false;
        }
    }
}
