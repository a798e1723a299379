using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Calrito.Opc.Ua.Server;
using Calrito.Opc.Ua.Server.Private;
using Opc.Ua;
using Opc.Ua.Server;
using SolreZo.OPCLib;
using Xunit;

namespace OPCLib.Tests
{
    [Collection("UA stack")]
    public class UAServerTests : IDisposable
    {
        private UAServer _server;
        private UaServer _instance;

        public void Dispose()
        {
            _server.DoFinalize();
        }

        // Starts the server instance behind UAServer.Start's licence activation, with the shipped configuration.
        private DataAccessNodeManager StartBehindLicence()
        {
            _instance = (UaServer)typeof(UAServer).GetField("_serverInstance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_server);
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UAServer.Config.xml");
            _instance.Start(config).Wait();
            return (DataAccessNodeManager)_instance.CurrentInstance.NodeManager.NodeManagers[0];
        }

        private NodeInformationModel AddGatewayTree(bool numeric)
        {
            _server = new UAServer(numeric);
            _server.AddStateNode(null, "Licence", "Licence");
            _server.AddDeviceNode("Device 1", "1");
            _server.AddObjectNode("1", "AI1", "1;AI1");
            _server.AddObjectNode("1", "AI10", "1;AI10");
            _server.AddVariableNode("1;AI10", "PV", "1;AI10;PV");
            return _server.AddVariableNode("1;AI1", "PV", "1;AI1;PV");
        }

        private List<ReferenceDescription> Browse(NodeId nodeId)
        {
            return _instance.CurrentInstance.NodeManager.Browse(null, nodeId);
        }

        private NodeId Child(NodeId parent, string displayName)
        {
            return (NodeId)Browse(parent).Single(r => r.DisplayName.Text == displayName).NodeId;
        }

        private DataValue Read(NodeId nodeId)
        {
            DataValueCollection values;
            DiagnosticInfoCollection diagnostics;
            _instance.CurrentInstance.NodeManager.Read(null, 0, TimestampsToReturn.Both, new ReadValueIdCollection { new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value } }, out values, out diagnostics);
            return values[0];
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Server_PublishesGatewayTreeAndCarriesValuesBothWays(bool numericNodeIds)
        {
            NodeInformationModel pv = AddGatewayTree(numericNodeIds);
            var written = new List<NodeValueChangedEventArgs>();
            pv.NodeValueChangedEvent += (s, e) => written.Add((NodeValueChangedEventArgs)e);
            StartBehindLicence();

            NodeId root = Child(ObjectIds.ObjectsFolder, "SELLARIO OPC UA Server");
            Assert.Equal(SolreZo.OPCLib.Namespaces.UAServer, _instance.CurrentInstance.NamespaceUris.GetString(root.NamespaceIndex));
            Assert.Superset(new HashSet<string> { "Licence", "Device 1", "DefaultEventNotifier" }, new HashSet<string>(Browse(root).Select(r => r.DisplayName.Text)));
            NodeId node = Child(Child(Child(root, "Device 1"), "AI1"), "PV");
            Assert.Equal(numericNodeIds, node.Identifier is uint);

            _server.UpdateNodeValue("1;AI1;PV", 21.5, 0);
            Assert.Equal(21.5, Read(node).Value);
            Assert.Empty(written);
            _server.UpdateNodeValue("1;AI1;PV", 21.5, 2);
            Assert.Equal(new[] { new KeyValuePair<string, string>("1;AI1;PV", "BadTimeout") }, _server.GetStatusCodes(new List<string> { "1;AI1;PV" }));

            StatusCodeCollection results;
            DiagnosticInfoCollection diagnostics;
            _instance.CurrentInstance.NodeManager.Write(null, new WriteValueCollection { new WriteValue { NodeId = node, AttributeId = Attributes.Value, Value = new DataValue(new Variant(7.0)) } }, out results, out diagnostics);
            Assert.Equal(StatusCodes.Good, results[0].Code);
            Assert.Equal("1;AI1;PV", written.Single().NodeName);
            Assert.Equal(7.0, written.Single().Value);

            _server.UpdateStateNode("Licence", "Demo");
            Assert.Equal("Demo", Read(Child(root, "Licence")).Value);
        }

        [Fact]
        public void Server_ReportsMonitoredItemsAndEventsOfItsNodes()
        {
            AddGatewayTree(false);
            var nodeManager = StartBehindLicence();
            var monitored = new List<string>();
            nodeManager.MonitoredItemCreatedEvent += (s, e) => monitored.Add("+" + ((MonitoredItemsEventArgs)e).Identifier);
            nodeManager.MonitoredItemDeletedEvent += (s, e) => monitored.Add("-" + ((MonitoredItemsEventArgs)e).Identifier);
            nodeManager.ClientSimpleReadEvent += (s, e) => monitored.Add("?" + ((MonitoredItemsEventArgs)e).Identifier);
            NodeId root = Child(ObjectIds.ObjectsFolder, "SELLARIO OPC UA Server");
            NodeId node = Child(Child(Child(root, "Device 1"), "AI1"), "PV");

            var session = _instance.CurrentInstance.SessionManager.CreateSession("test");
            var context = new OperationContext(null, RequestType.CreateMonitoredItems, session);
            var subscriptions = _instance.CurrentInstance.SubscriptionManager;
            Subscription subscription = subscriptions.CreateSubscription(context, 100);
            var item = subscriptions.CreateMonitoredItem(context, subscription.Id, new ReadValueId { NodeId = node, AttributeId = Attributes.Value }, 1);
            subscriptions.CreateMonitoredItem(context, subscription.Id, new ReadValueId { NodeId = root, AttributeId = Attributes.EventNotifier }, 2);
            Assert.Equal(new[] { "+1;AI1;PV" }, monitored);
            Assert.Equal(new[] { "1;AI1;PV" }, _server.GetMonitoredNodeIDs());
            Assert.Equal("Uncertain", _server.GetStatusCodes(new List<string> { "1;AI1;PV" }).Single().Value);

            subscription.Publish();
            _server.UpdateNodeValue("1;AI10;PV", 99.0, 0);
            _server.UpdateNodeValue("1;AI1;PV", 21.5, 0);
            _server.AddEvent("1;AI1;PV", "High limit", DateTime.UtcNow, 10);
            var notifications = subscription.Publish().NotificationData;
            Assert.Equal(21.5, notifications.Single(n => n.ClientHandle == 1).Value.Value);
            Assert.Equal("High limit", notifications.Single(n => n.ClientHandle == 2).Value.Value.ToString());

            Read(node);
            subscriptions.DeleteMonitoredItem(context, subscription.Id, item.Id);
            Assert.Equal(new[] { "+1;AI1;PV", "?1;AI1;PV", "-1;AI1;PV" }, monitored);
            Assert.Equal(0, _server.GetNumberOfMonitoredNodes());
            Assert.Equal(1, _server.GetNumberOfConnectedClients());
        }

        [Fact]
        public void Server_WithoutDevices_CarriesItsStateNode()
        {
            _server = new UAServer(false);
            _server.AddStateNode(null, "Licence", "Licence");
            StartBehindLicence();

            _server.UpdateStateNode("Licence", "Demo");
            _server.UpdateStateNode("Licence", "Licensed");
            Assert.Equal("Licensed", Read(Child(Child(ObjectIds.ObjectsFolder, "SELLARIO OPC UA Server"), "Licence")).Value);
        }

        [Fact]
        public void Server_PlacesStatesAndVariablesInTheirDeviceFolder_AndReportsWritesToThem()
        {
            AddGatewayTree(false);
            _server.AddStateNode("1", "Device state", "1;State");
            var direct = _server.AddVariableNode("1", "Direct", "1;Direct");
            var written = new List<string>();
            direct.NodeValueChangedEvent += (s, e) => written.Add(((NodeValueChangedEventArgs)e).NodeName);
            StartBehindLicence();
            _server.AddVariableNode("1", "Late", "1;Late");

            NodeId device = Child(Child(ObjectIds.ObjectsFolder, "SELLARIO OPC UA Server"), "Device 1");
            Assert.Superset(new HashSet<string> { "Device state", "Direct", "Late" }, new HashSet<string>(Browse(device).Select(r => r.DisplayName.Text)));
            _server.UpdateNodeValue("1;Direct", 1.0, 0);
            StatusCodeCollection results;
            DiagnosticInfoCollection diagnostics;
            _instance.CurrentInstance.NodeManager.Write(null, new WriteValueCollection { new WriteValue { NodeId = Child(device, "Direct"), AttributeId = Attributes.Value, Value = new DataValue(new Variant(7.0)) } }, out results, out diagnostics);
            Assert.Equal(new[] { "1;Direct" }, written);
        }

        [Fact]
        public void Server_RemovesDeletedNodesFromItsAddressSpace()
        {
            AddGatewayTree(false);
            StartBehindLicence();
            NodeId device = Child(Child(ObjectIds.ObjectsFolder, "SELLARIO OPC UA Server"), "Device 1");
            NodeId ai1 = Child(device, "AI1");

            Assert.Equal("1;AI1;PV", _server.RemoveVariableNode("1;AI1", "1;AI1;PV").Identifier);
            Assert.Empty(Browse(ai1));
            Assert.Empty(_server.GetStatusCodes(new List<string> { "1;AI1;PV" }));
            _server.RemoveObjectNode("1", "1;AI1");
            Assert.Equal(new[] { "AI10" }, Browse(device).Select(r => r.DisplayName.Text));
            Assert.Equal(StatusCodes.BadNodeIdUnknown, Read(ai1).StatusCode.Code);
        }

        [Fact]
        public void Start_FailsTheToolkitLicenceWithoutAKey()
        {
            _server = new UAServer(false);
            Assert.Throws<ApplicationException>(() => _server.Start(1));
            Assert.False(License.IsLicensed(LicenseFeature.Server));
            Assert.Empty(_server.GetEndpoints());
        }
    }
}
