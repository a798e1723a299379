/*
 * Builds an OPC DA address space of device, object, variable and state nodes from gateway
 * configuration, and relays values in both directions. Each variable node is paired with the
 * DataValueDescription created for it in _dataValueLookup. Gateway-side changes are pushed to the
 * node through OnDataValueChanged. Client writes to a node come back through
 * OnNodeValueChangedEvent to that description's destination-value event. Monitored-item creation
 * and deletion, and simple reads raised by the DA server, are forwarded to the three callbacks
 * given to the constructor. Configuration identifiers are split on ';': object identifiers need
 * two parts (device;object) and data value identifiers need three (device;object;value).
 */
using SolreZo.OPCLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// The WindowsGateway OPC DA Server protocol.
    /// </summary>
    public partial class WindowsGatewayOPCDAServer : WindowsGatewayProtocol
    {
        /// <summary>
        /// Created once in the constructor and also held in GlobalDA.ActiveDAServer until
        /// DoFinalize releases it.
        /// </summary>
        private DAServer _daServer;
        /// <summary>
        /// The three callbacks receive the identifier from MonitoredItemsEventArgs, and their bool
        /// results are ignored. Each may be null, because it is only called through ?.Invoke.
        /// </summary>
        private Func<string, bool> MonitoredItemsAdded;
        private Func<string, bool> MonitoredItemsRemoved;
        private Func<string, bool> ReadSingleValue;
        /// <summary>
        /// Keyed by the node model that AddVariableNode returns. RemoveVariableNode looks entries
        /// up by the node model that the DA server returns on removal, so that model must match the
        /// key added here.
        /// </summary>
        private Dictionary<NodeInformationModel, DataValueDescription> _dataValueLookup = new System.Collections.Generic.Dictionary<NodeInformationModel, DataValueDescription>();

        /// <summary>
        /// Creates a new instance of a <see cref="WindowsGatewayOPCDAServer" /> object using the specified configuration.
        /// </summary>
        /// <param Name="configuration">The initial configuration for this protocol.</param>
        public WindowsGatewayOPCDAServer(ProtocolConfiguration configuration, WindowsGatewayChannel channel, Func<string, bool> monitoredItemsAdded, Func<string, bool> monitoredItemsDeleted, Func<string, bool> readSingleValue)
            : base(channel)
        {
            // There is no null check here, unlike UpdateConfiguration, so a null configuration
            // throws a NullReferenceException at the Guid read below.
            _actualConfiguration = configuration;
            MonitoredItemsAdded = monitoredItemsAdded;
            MonitoredItemsRemoved = monitoredItemsDeleted;
            ReadSingleValue = readSingleValue;

            // the protocol's GUID
            Guid = _actualConfiguration.Guid;

            // Got problems with the DA server and its static properties. By using this wrapper the problem has been solved (at least the workaround).
            _daServer = new DAServer();
            GlobalDA.ActiveDAServer = _daServer; // to prevent that the garbage collector cleans up the object

            // event for changed monitored items
            _daServer.MonitoredItemCreatedEvent += new EventHandler(MonitoredItemCreatedEvent);
            // Subscribing in the constructor means these handlers are already attached before any
            // call to Start.
            _daServer.MonitoredItemDeletedEvent += new EventHandler(MonitoredItemDeletedEvent);

            // event for the simpleRead
            _daServer.ClientSimpleReadEvent += new EventHandler(ClientSimpleReadEvent);
        }

        /// <summary>
        /// The OPC server only can be started once while running the program. When some changes are performed(devices added / removed), it is necessary to restart Windows Gateway.
        /// </summary>
        /// <param name="instanceID"></param>
        public void Start(int instanceID)
        {
            // Any exception in this sequence is logged and swallowed, so the remaining steps are
            // skipped silently. For example, if Initialize throws, neither Start nor
            // BuildAddressSpace runs.
            try
            {
                // initialize OPC COM/DCOM
                _daServer.Initialize(instanceID);

                //make sure that server always starts with the same ProgID (if it is configured manually)
                var commandLine = Environment.CommandLine;
                // The process's own command line is passed on after Initialize and before Start.
                ProcessCommandLine(commandLine);

                // The server is started before its address space is built.
                _daServer.Start();
                _daServer.BuildAddressSpace();
            }
            catch (Exception ex)
            {
                // With no Logger set, the error is dropped entirely.
                Logger?.Log("Error in WindowsGatewayOPCDAServer.Start: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Forwards directly with no try/catch, so exceptions reach the caller, unlike the node
        /// methods below.
        /// </summary>
        public void ProcessCommandLine(string commandline)
        {
            _daServer.ProcessCommandLine(commandline);
        }

        /// <summary>
        /// Returns the ProgId of the OPC server.
        /// </summary>
        /// <returns>The ProgId of the OPC server.</returns>
        public string GetProcId()
        {
            // Forwards to GetProgId, and any exception propagates to the caller.
            return _daServer.GetProgId();
        }

        /// <summary>
        /// The returned device node model is not kept, because only variable nodes are tracked in
        /// _dataValueLookup. Failures are logged, not rethrown.
        /// </summary>
        public void AddDeviceNode(string nodeName, string identifier)
        {
            try
            {
                NodeInformationModel deviceNodeModel = _daServer.AddDeviceNode(nodeName, identifier);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.AddDeviceNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Forwards the node name to the DA server. Failures are logged, not rethrown.
        /// </summary>
        public void EditDeviceNode(string nodeName)
        {
            try
            {
                _daServer.EditDeviceNode(nodeName);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.EditDeviceNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Only the device node itself is removed here; RemoveDevicesFromConfiguration removes the
        /// child object and variable nodes first.
        /// </summary>
        public void RemoveDeviceNode(string nodeName)
        {
            try
            {
                _daServer.RemoveDeviceNode(nodeName);             
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.RemoveDeviceNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// parentId is the device part of a two-part object identifier, as
        /// AddObjectsFromConfiguration passes it.
        /// </summary>
        public void AddObjectNode(string parentId, string nodeName, string identifier)
        {
            try
            {
                NodeInformationModel objectNodeModel = _daServer.AddObjectNode(parentId, nodeName, identifier);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.AddObjectNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        public void EditObjectNode(string identifier)
        {
            try
            {
                _daServer.EditObjectNode(identifier);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.EditObjectNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        public void RemoveObjectNode(string identifier)
        {
            try
            {
                _daServer.RemoveObjectNode(identifier);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.RemoveObjectNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Creates the description, adds the DA node under the parent, records the pair and wires
        /// events both ways. Returns the description, or null if any step throws.
        /// </summary>
        public DataValueDescription AddVariableNode(string parentNodeName, ConfigurationItem configItem)
        {
            try
            {
                //configure node infos for OPC server
                DataValueDescription info = new DataValueDescription(configItem);

                var identifiers = info.Identifier.Split(';');
                // Example: for Identifier "Dev1;Obj1;Val1" with OPCNodeNamesFromObjectNames on,
                // the display name is "Val1". With the setting off, or with fewer or more than
                // three parts, the full identifier is used. The node's identifier is always the
                // full string.
                var name = WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames && identifiers.Length == 3 ? identifiers[2] : info.Identifier;

                NodeInformationModel variableNodeModel = _daServer.AddVariableNode(parentNodeName, name, info.Identifier);
                // Dictionary.Add throws ArgumentException for a key that is already present. The
                // catch then returns null after the DA node was added, and neither event
                // subscription below is made.
                _dataValueLookup.Add(variableNodeModel, info);

                //update node values when data value changes
                info.DataValueChangedEvent += new EventHandler(OnDataValueChanged);

                //get notified when value changes in node
                variableNodeModel.NodeValueChangedEvent += new EventHandler(OnNodeValueChangedEvent);
                return info;
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.AddVariableNode: " + ex.ToString(), LogLevel.Error);
                return null;
            }
        }

        public void EditVariableNode(string nodeName)
        {
            try
            {
                _daServer.EditVariableNode(nodeName);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.EditVariableNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Steps run in order: remove the DA node, detach its change handler, find the paired
        /// description, detach that handler, then drop the entry.
        /// </summary>
        public void RemoveVariableNode(string parentNodeName, string nodeName)
        {
            try
            {
                NodeInformationModel variableNodeModel = _daServer.RemoveVariableNode(nodeName);
                // Unsubscribing with a new delegate works because C# delegates compare equal when
                // target and method match.
                variableNodeModel.NodeValueChangedEvent -= new EventHandler(OnNodeValueChangedEvent);
                // Throws KeyNotFoundException if the node was never recorded. The catch logs it
                // and leaves the handler on the description attached.
                var dv = _dataValueLookup[variableNodeModel];
                dv.DataValueChangedEvent -= new EventHandler(OnDataValueChanged);

                _dataValueLookup.Remove(variableNodeModel);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.RemoveVariableNode: " + ex.ToString(), LogLevel.Error);
            }
        }        

        /// <summary>
        /// State nodes are added with a null parent id and are not tracked in _dataValueLookup.
        /// </summary>
        public void AddStateNode(string nodeName, string identifier)
        {
            try
            {
                NodeInformationModel deviceNodeModel = _daServer.AddStateNode(null, nodeName, identifier);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCUAServer.AddStateNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Sets the state node's value by identifier. Failures are logged, not rethrown.
        /// </summary>
        public void UpdateStateNode(string identifier, object value)
        {
            try
            {
                _daServer.UpdateStateNode(identifier, value);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCUAServer.UpdateStateNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns null only when _daServer is null, which the ?. guards.
        /// </summary>
        public List<System.Collections.Generic.KeyValuePair<string, string>> GetOPCState(List<string> identifiers)
        {
            return _daServer?.GetStatusCodes(identifiers);
        }

        public void SetReady()
        {
            // The error code returned by Ready is discarded.
            int errorCode = _daServer.Ready();
        }

        /// <summary>
        /// Gets a list of all data values monitored by this protocol.
        /// </summary>
        /// <returns>A list of objects monitored by this protocol.</returns>
        public override IEnumerable<DataValueDescription> GetDataValues()
        {
            // Returns a copied list, so callers can iterate it while nodes are being added or
            // removed.
            return _dataValueLookup.Values.ToList();
        }

        /// <summary>
        /// Event that is triggered when data value has been changed in Windows Gateway.
        /// </summary>
        public override void OnDataValueChanged(object sender, System.EventArgs e)
        {
            // The cast is outside the try, so event args of another type throw
            // InvalidCastException back to whoever raised the event.
            var args = (DataValueDescriptionChangedEventArgs)e;
            var dvDesc = args.DataValueDescription;

            try
            {
                // The description's State is sent to the node as a uint status.
                _daServer.UpdateNodeValue(dvDesc.Identifier, dvDesc.PresentValue, (uint)dvDesc.State);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCDAServer.UpdateNodeValue: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Finally starts the reading process for this protocol. 
        /// </summary>
        public override void StartRead()
        {

        }

        /// <summary>
        /// Performs final steps before unloading the protocol instance. 
        /// </summary>
        public override void DoFinalize()
        {
            // The global cache and reference are cleared before the server is stopped and
            // terminated.
            GlobalDA.ClearCache();
            GlobalDA.ActiveDAServer = null;
            _daServer.Stop();
            _daServer.Terminate();
        }

        /// <summary>
        /// Updates the configuration of this protocol with the given actual configuration.
        /// The caller is responsible for calling this protocol's <see cref="StopRead" /> method before updating any configurations. After the update, the caller has to call the <see cref="StartRead" /> method again.
        /// </summary>
        /// <param Name="protocolConfig">The protocol configuration to initialize this protocol with.</param>
        /// <exception cref="ArgumentNullException">The specified protocol configuration must not be null.</exception>
        public override void UpdateConfiguration(ProtocolConfiguration protocolConfig)
        {
            // Only the stored configuration is replaced; existing nodes are left as they are.
            // Later removals look up devices and objects in this stored configuration.
            _actualConfiguration = protocolConfig ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Notifies this protocol about a notification that it should retransmit to its underlying protocol.
        /// </summary>
        /// <param Name="notification"></param>
        public override void HandleNotification(WindowsGatewayNotification notification)
        {
            try
            {
                // Forwards the notification to the DA server as an event for that data value, with
                // its message and timestamp.
                _daServer.AddEvent(notification.DataValueIdentifier, notification.Message, notification.Timestamp);
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// No standard pattern is created for this protocol.
        /// </summary>
        public override void CreateStandardPattern(WindowsGatewaySettings settings)
        {
           
        }

        /// <summary>
        /// Always returns null. Client reads arrive through ClientSimpleReadEvent and the
        /// ReadSingleValue callback instead.
        /// </summary>
        public override object ReadSingleDataValue(string identifier)
        {
            return null;
        }

        /// <summary>
        /// Returns a single outer entry, "CommunicationStatistic", holding the connected-client and
        /// monitored-node counts as strings.
        /// </summary>
        public override Dictionary<System.String, Dictionary<System.String, System.String>> GetCommunicationStatistic()
        {
            Dictionary<System.String, System.String> d = new Dictionary<string, string>() {
                                                    { "ConnectedClients", _daServer.GetNumberOfConnectedClients().ToString() },
                                                    { "MonitoredNodes", _daServer.GetNumberOfMonitoredNodes().ToString() } };

            Dictionary<System.String, Dictionary<System.String, string>> send = new Dictionary<string, Dictionary<string, string>>() {
                                                { "CommunicationStatistic", d } };

            return send;
        }

        /// <summary>
        /// Forwards the monitored node ids reported by the DA server.
        /// </summary>
        public List<string> GetMonitoredItemIDs()
        {
            return _daServer.GetMonitoredNodeIDs();
        }

        #region

        /// <summary>
        /// For each device, the device node is added before its objects and their data values.
        /// Progress text counts from 1, e.g. "(2/5)" for the second of five.
        /// </summary>
        public override void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices)
        {
            int count = 1;
            foreach (var device in newDevices)
            {
                WindowsGateway.GlobalProgressInformation = "Adding DA device node for " + device.Identifier + string.Format(" ({0}/{1})", count, newDevices.Count());

                var name = WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames ? device.Name : device.Identifier;
                AddDeviceNode(name, device.Identifier);
                AddObjectsFromConfiguration(device.Objects);
                count++;
            }
        }

        /// <summary>
        /// Objects are taken from the stored configuration, not from the passed device, and are
        /// removed before the device node. Devices not found there are skipped, but the progress
        /// count still advances.
        /// </summary>
        public override void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices)
        {
            int count = 1;
            foreach (var deviceConfig in deletedDevices)
            {
                WindowsGateway.GlobalProgressInformation = string.Format("Removing device {0} from {1} ({2}/{3})", deviceConfig.Identifier, this.ProtocolType, count, deletedDevices.Count());

                var device = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfig.Identifier));
                if (device != null)
                {
                    RemoveObjectsFromConfiguration(device.Objects);
                    RemoveDeviceNode(device.Identifier);
                }
                count++;
            }
        }

        /// <summary>
        /// Objects with a null identifier, or with an identifier that does not have exactly two
        /// parts, are skipped. For example, "Dev1;Obj1" is added under parent "Dev1", followed by
        /// its data values.
        /// </summary>
        public override void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects)
        {
            int count = 1;
            foreach (var obj in newObjects)
            {
                if (obj.Identifier != null)
                {
                    WindowsGateway.GlobalProgressInformation = "Adding DA object node for " + obj.Identifier + string.Format(" ({0}/{1})", count, newObjects.Count());

                    var identifiers = obj.Identifier.Split(';');
                    if (identifiers.Length == 2)
                    {
                        AddObjectNode(identifiers[0], WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames ? obj.Name : obj.Identifier, obj.Identifier);
                        AddDataValuesFromConfiguration(obj.DataValues);
                    }
                }
                count++;
            }
        }

        /// <summary>
        /// The object is found in the stored configuration through its device part. Its data value
        /// nodes are removed before the object node.
        /// </summary>
        public override void RemoveObjectsFromConfiguration(List<ObjectConfiguration> deletedObjects)
        {
            int count = 1;
            foreach (var objectConfig in deletedObjects)
            {
                WindowsGateway.GlobalProgressInformation = string.Format("Removing object {0} from {1} ({2}/{3})", objectConfig.Identifier, this.ProtocolType, count, deletedObjects.Count());

                var identifiers = objectConfig.Identifier.Split(';');
                if (identifiers.Length == 2)
                {
                    var device = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(identifiers[0]));
                    if (device != null)
                    {
                        var obj = device.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfig.Identifier));
                        if (obj != null)
                        {
                            RemoveDataValuesFromConfiguration(obj.DataValues);
                            RemoveObjectNode(obj.Identifier);
                        }
                    }
                }
                count++;
            }
        }

        /// <summary>
        /// Only three-part identifiers are added, and the parent is the first two parts. For
        /// example, "Dev1;Obj1;Val1" goes under "Dev1;Obj1". The returned description is not used
        /// here.
        /// </summary>
        public override void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues)
        {
            int count = 1;
            foreach (var dvConfig in newDataValues)
            {
                WindowsGateway.GlobalProgressInformation = "Adding DA data value node for " + dvConfig.Identifier + string.Format(" ({0}/{1})", count, newDataValues.Count());

                var identifiers = dvConfig.Identifier.Split(';');
                if (identifiers.Length == 3)
                {
                    AddVariableNode(identifiers[0] + ";" + identifiers[1], dvConfig);
                }
                count++;
            }
        }

        /// <summary>
        /// Passes the full identifier and reports no progress.
        /// </summary>
        public override void ChangeDataValuesFromConfiguration(List<DataValueConfiguration> changedDataValues)
        {
            foreach (var dvConfig in changedDataValues)
            {
                EditVariableNode(dvConfig.Identifier);
            }
        }

        /// <summary>
        /// Only three-part identifiers are removed. The parent argument is rebuilt from the first
        /// two parts, as when adding.
        /// </summary>
        public override void RemoveDataValuesFromConfiguration(List<DataValueConfiguration> deletedDataValues)
        {
            int count = 1;
            foreach (var dvConfig in deletedDataValues)
            {
                WindowsGateway.GlobalProgressInformation = string.Format("Removing datavalue {0} from {1} ({2}/{3})", dvConfig.Identifier, this.ProtocolType, count, deletedDataValues.Count());

                var identifiers = dvConfig.Identifier.Split(';');
                if (identifiers.Length == 3)
                    RemoveVariableNode(identifiers[0] + ";" + identifiers[1], dvConfig.Identifier);
                count++;
            }
        }

        #endregion

        #region Functions for Events

        private void MonitoredItemDeletedEvent(object sender, EventArgs e)
        {
            // Throws InvalidCastException if the DA server raises this event with other event
            // args.
            MonitoredItemsRemoved?.Invoke(((MonitoredItemsEventArgs)e).Identifier);
        }

        private void MonitoredItemCreatedEvent(object sender, EventArgs e)
        {
            string id = ((MonitoredItemsEventArgs)e).Identifier;
            MonitoredItemsAdded?.Invoke(id);
        }

        /// <summary>
        /// The description is found by a linear search comparing its Identifier with the event's
        /// NodeName; the sending node model is not used. Changes for nodes with no matching
        /// description are ignored.
        /// </summary>
        private void OnNodeValueChangedEvent(object sender, EventArgs e)
        {
            var args = (NodeValueChangedEventArgs)e;
            var dvDesc = _dataValueLookup.Values.FirstOrDefault(v => v.Identifier.Equals(args.NodeName));

            if (dvDesc != null)
            {
                DataValueDestinationValueChangedEventArgs eventArgs = new DataValueDestinationValueChangedEventArgs(args.Value);
                dvDesc.OnDestinationValueChangedEvent(eventArgs);
            }
        }

        /// <summary>
        /// Forwards the identifier a client asked to read to the ReadSingleValue callback.
        /// </summary>
        private void ClientSimpleReadEvent(object sender, EventArgs e)
        {
            ReadSingleValue?.Invoke(((MonitoredItemsEventArgs)e).Identifier);
        }

        #endregion
    }
}
