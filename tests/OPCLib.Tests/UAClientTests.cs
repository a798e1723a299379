using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Calrito.Opc.Ua.Client;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using SolreZo.OPCLib;
using Xunit;

namespace OPCLib.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, so the fixed port below and the stack's global
    /// state are never shared concurrently.
    /// </summary>
    [Collection("UA stack")]
    public class UAClientTests : IDisposable
    {
        private const string Url = "opc.tcp://localhost:4850/RemoteUAServer";
        private const string Temperature = "SELLARIO OPC UA Server.Plant.Temperature";
        private readonly RemoteServer _remote = new RemoteServer();
        private readonly UAClient _client;

        // The remote OPC UA server the client reaches: a plain stack server holding one folder and one variable.
        private class RemoteServer : StandardServer
        {
            public DataAccessNodeManager NodeManager;

            /// <summary>
            /// Builds folder P "Plant" holding variable T "Temperature"; T is the identifier the
            /// tests update by.
            /// </summary>
            protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
            {
                var plant = new FolderInformationModel { Identifier = "P", NodeName = "Plant" };
                plant.Nodes.Add(new VariableInformationModel { Identifier = "T", NodeName = "Temperature", ParentNodeIdentifier = "P" });
                NodeManager = new DataAccessNodeManager(server, configuration, new List<FolderInformationModel> { plant }, null, false);
                return new MasterNodeManager(server, configuration, null, NodeManager);
            }
        }

        public UAClientTests()
        {
            var configuration = new ApplicationConfiguration
            {
                ApplicationName = "RemoteUAServer",
                ApplicationType = ApplicationType.Server,
                ServerConfiguration = new ServerConfiguration
                {
                    BaseAddresses = new StringCollection { Url },
                    SecurityPolicies = new ServerSecurityPolicyCollection { new ServerSecurityPolicy { SecurityMode = Opc.Ua.MessageSecurityMode.None, SecurityPolicyUri = SecurityPolicies.None } }
                }
            };
            // The configuration is validated before the server is started with it.
            configuration.Validate(ApplicationType.Server).Wait();
            new ApplicationInstance { ApplicationConfiguration = configuration }.Start(_remote).Wait();
            _client = NewClient();
        }

        // The test host has no entry assembly beside which the constructor finds UAClient.Config.xml: set the client up as it does, from the shipped file.
        private static UAClient NewClient()
        {
            // GetUninitializedObject skips the constructor. Every generic-typed private field is
            // then filled with a new empty instance, and the single UaApplication field is set
            // from the file beside the test assembly; Single throws if there is not exactly one
            // such field.
            var client = (UAClient)FormatterServices.GetUninitializedObject(typeof(UAClient));
            var fields = typeof(UAClient).GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var field in fields.Where(f => f.FieldType.IsGenericType))
                field.SetValue(client, Activator.CreateInstance(field.FieldType));
            var application = UaApplication.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UAClient.Config.xml")).Result;
            fields.Single(f => f.FieldType == typeof(UaApplication)).SetValue(client, application);
            return client;
        }

        public void Dispose()
        {
            _client.DoFinalize();
            _remote.Stop();
        }

        [Fact]
        public void Client_DiscoversConnectsBrowsesAndReceivesChanges()
        {
            // The local discovery result is reused below, so Connect receives the exact security
            // strings the server reported.
            var endpoint = _client.DiscoverServersLocal().Single(e => e.EndpointUrl == Url);
            Assert.Equal(new[] { "None", "None" }, new[] { endpoint.SecurityMode, endpoint.SecurityPolicy });
            Assert.Contains(_client.DiscoverServersOnNetwork(), e => e.EndpointUrl == Url);

            _client.Connect("Gateway", Url, endpoint.SecurityMode, endpoint.SecurityPolicy, "Binary", null, null);
            Assert.True(_client.IsConnected(Url));
            // Browsing with null lists the top level; the root's key is then used to browse its
            // children.
            var root = _client.Browse(Url, null).Single(r => r.Value == "SELLARIO OPC UA Server");
            Assert.Contains(_client.Browse(Url, root.Key), r => r.Value == "Plant");

            var values = new List<DataValueDescription>();
            var received = new ManualResetEventSlim();
            _client.DataValueChangedEvent += (s, e) =>
            {
                // Notifications may arrive on another thread, so the list is only touched under
                // the lock.
                lock (values) values.AddRange(((ValueChangedEventArgs)e).ValueDescriptions);
                if (values.Any(v => Equals(v.Value, 21.5)))
                    received.Set();
            };
            // A short publishing interval keeps the 5 s wait well clear of timing out.
            _client.CreateSubscription(Url, 20);
            _client.CreateMonitoredItem(Url, Temperature, null);
            _remote.NodeManager.UpdateDataItemValue("T", 21.5, StatusCodes.Good);
            Assert.True(received.Wait(5000));
            lock (values)
                Assert.Equal(new[] { Temperature, "Good" }, new[] { values.Last().NodeId, values.Last().StatusCode });

            _client.Disconnect(Url);
            Assert.False(_client.IsConnected(Url));
            // Disconnecting must remove the client's monitored items on the remote server.
            Assert.Equal(0, _remote.NodeManager.GetNumberOfMonitoredNodes);
        }

        [Fact]
        public void MonitoredItem_IsCreatedOnceAndDeletedByTheNameItWasCreatedWith()
        {
            _client.Connect("Gateway", Url, "None", "None", "Binary", null, null);
            _client.CreateSubscription(Url, 1000);
            _client.CreateMonitoredItem(Url, Temperature, null);
            // Creating the same item twice must not add a second monitored node.
            _client.CreateMonitoredItem(Url, Temperature, null);
            Assert.Equal(1, _remote.NodeManager.GetNumberOfMonitoredNodes);

            // Deletion goes by the name the item was created with; no URL is given.
            _client.DeleteMonitoredItem(Temperature);
            Assert.Equal(0, _remote.NodeManager.GetNumberOfMonitoredNodes);
        }

        [Fact]
        public void Connect_FailsForASecurityModeTheServerDoesNotOffer()
        {
            // The server offers only None, so this fails and no session is left connected.
            Assert.Throws<ApplicationException>(() => _client.Connect("Gateway", Url, "SignAndEncrypt", "Basic256Sha256", "Binary", null, null));
            Assert.False(_client.IsConnected(Url));
        }
    }
}
