/*
 * Wraps a UAServer and mirrors device, object and data value configuration as OPC UA device,
 * object and variable nodes. Each variable node is linked in both directions to a
 * DataValueDescription: a change on the description is pushed to the node, and a value written on
 * the node is passed back to the description as a destination value change. Identifiers are split
 * on semicolons: an object has two segments, and a data value has three, whose first two name its
 * parent object node. The server's monitored-item and simple-read events are forwarded as
 * identifiers to callbacks given at construction. Node operations catch and log exceptions instead
 * of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolreZo.OPCLib;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayOPCUAServer : WindowsGatewayProtocol
    {
        private UAServer _uaServer = null;
        public int InstanceId { get; private set; }
        /// <summary>
        /// Keyed by the node model the server returns, so one entry exists per variable node
        /// created through AddVariableNode. Entries are removed again in RemoveVariableNode.
        /// </summary>
        private Dictionary<NodeInformationModel, DataValueDescription> _dataValueLookup = new Dictionary<NodeInformationModel, DataValueDescription>();

        /// <summary>
        /// Set once by the constructor. Each callback receives the identifier carried by a server
        /// event, and the bool it returns is ignored.
        /// </summary>
        private Func<string,bool> MonitoredItemsAdded;
        private Func<string, bool> MonitoredItemsRemoved;
        private Func<string, bool> ReadSingleValue;

        /// <summary>
        /// Sets the configuration and Guid directly rather than through UpdateConfiguration. It
        /// builds the server and subscribes its three events; the server itself is started
        /// separately through Start.
        /// </summary>
        public WindowsGatewayOPCUAServer(ProtocolConfiguration configuration, WindowsGatewayChannel channel, Func<string, bool> monitoredItemsAdded, Func<string,bool> monitoredItemsDeleted, Func<string, bool> readSingleValue) : base(channel)
        {
            _actualConfiguration = configuration;
            MonitoredItemsAdded = monitoredItemsAdded;
            MonitoredItemsRemoved = monitoredItemsDeleted;
            ReadSingleValue = readSingleValue;
            Guid = _actualConfiguration.Guid;
            // The numeric-node-ID setting is read once here, so changing it later does not affect
            // an already created server.
            _uaServer = new UAServer(WindowsGateway.Settings.BACnetClientSettings.OPCNodeIDsNumeric);
            _uaServer.MonitoredItemCreatedEvent += MonitoredItemCreatedEvent;
            _uaServer.MonitoredItemDeletedEvent += MonitoredItemDeletedEvent;
            _uaServer.ClientSimpleReadEvent += ClientSimpleReadEvent;

        }

        /// <summary>
        /// InstanceId is assigned before the server starts, so it keeps the new value even when
        /// Start throws; that exception is logged and not rethrown.
        /// </summary>
        public void Start(int instanceID)
        {
            try
            {
                InstanceId = instanceID;
                _uaServer.Start(instanceID);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.Start: " + ex.ToString(), LogLevel.Error);
            }
        }

        public List<string> GetEndpoints()
        {
            return _uaServer.GetEndpoints().ToList();
        }

        #region device nodes
        /// <summary>
        /// The returned node model is not kept, so device nodes get no lookup entry and no
        /// value-change subscription.
        /// </summary>
        public void AddDeviceNode( string nodeName, string identifier)
        {
            try
            {
                NodeInformationModel nim = _uaServer.AddDeviceNode(nodeName, identifier);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCUAServer.AddDeviceNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        public void EditDeviceNode(string nodeName)
        {
            try
            {
                _uaServer.EditDeviceNode(nodeName);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.EditDeviceNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        public void RemoveDeviceNode(string nodeName)
        {
            try
            {
                _uaServer.RemoveDeviceNode(nodeName);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.RemoveDeviceNode: " + ex.ToString(), LogLevel.Error);
            }
        }
        #endregion

        #region object nodes
        /// <summary>
        /// When called from AddObjectsFromConfiguration, the parent is the device identifier, which
        /// is the first segment of the object identifier.
        /// </summary>
        public void AddObjectNode(string parentNodeId, string nodeName, string identifier)
        {
            try
            {
                NodeInformationModel nim = _uaServer.AddObjectNode(parentNodeId, nodeName, identifier);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.AddObjectNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        public void EditObjectNode(string parentNodeName, string nodeName)
        {
            try
            {
                _uaServer.EditObjectNode(parentNodeName, nodeName);
            }
            catch (Exception ex)
            {


                Logger?.Log("Error in WindowsGatewayOPCUAServer.EditObjectNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        public void RemoveObjectNode(string parentNodeName, string nodeName)
        {
            try
            {
                _uaServer.RemoveObjectNode(parentNodeName, nodeName);
            }
            catch (Exception ex)
            {


                Logger?.Log("Error in WindowsGatewayOPCUAServer.RemoveObjectNode: " + ex.ToString(), LogLevel.Error);
            }
        }
        #endregion

        #region variables
        /// <summary>
        /// Names the node after the third identifier segment when the object-name setting is on and
        /// the identifier has exactly three segments. In every other case the whole identifier is
        /// used as the name. The full identifier is always passed as the node identifier. Example:
        /// for "D;O;P" with the setting on, the name is "P" and the identifier is "D;O;P". Returns
        /// null when the server gives back no node or when any step throws.
        /// </summary>
        public DataValueDescription AddVariableNode(string parentNodeIdentifier, ConfigurationItem configItem)
        {
            try
            {

                DataValueDescription dvd = new DataValueDescription(configItem);
                var identifierSegments = dvd.Identifier.Split(';');
                var nodeName = WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames && identifierSegments.Length == 3 ? identifierSegments[2] : dvd.Identifier;

                NodeInformationModel nim = _uaServer.AddVariableNode(parentNodeIdentifier, nodeName, dvd.Identifier);

                // Only a node that was actually created is registered. Both subscriptions are made
                // here, which links the description and the node in both directions.
                if (nim != null)
                {
                    _dataValueLookup.Add(nim, dvd);
                    dvd.DataValueChangedEvent += OnDataValueChanged;
                    nim.NodeValueChangedEvent += OnNodeValueChanged;
                    return dvd;
                }
                return null;

            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.AddVariableNode: " + ex.ToString(), LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Passes a null parent to the server.
        /// </summary>
        public void AddStateNode(string nodeName, string identifier)
        {
            try
            {
                _uaServer.AddStateNode(null, nodeName, identifier);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.AddStateNode: " + ex.ToString(), LogLevel.Error);
            }
        }
        public void UpdateStateNode(string identifier, object value)
        {
            try
            {
                _uaServer.UpdateStateNode(identifier, value);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.UpdateStateNode: " + ex.ToString(), LogLevel.Error);
            }
        }


        /// <summary>
        /// Matches the description by comparing its Identifier with the event's NodeName. This is a
        /// linear scan over the lookup values and does not use the sender as a key. Values from
        /// nodes without a matching description are dropped. The cast requires
        /// NodeValueChangedEventArgs.
        /// </summary>
        protected void OnNodeValueChanged(object sender, EventArgs e)
        { NodeValueChangedEventArgs args = (NodeValueChangedEventArgs)e;
            DataValueDescription dvd = _dataValueLookup.Values.FirstOrDefault(v => v.Identifier.Equals(args.NodeName));

            if (dvd != null)
            {
                // The client-written value reaches the description as a destination change, not
                // through DataValueChangedEvent, so it is not pushed straight back to the node by
                // OnDataValueChanged.
                DataValueDestinationValueChangedEventArgs newArgs = new DataValueDestinationValueChangedEventArgs(args.Value);
                dvd.OnDestinationValueChangedEvent(newArgs);
            }
               
        }

        public void EditVariableNode(string parentNodeName, string nodeName)
        {
            try
            {
                _uaServer.EditVariableNode(parentNodeName, nodeName);
            }
            catch (Exception ex)
            {
                Logger?.Log("Error in WindowsGatewayOPCUAServer.EditVariableNode: " + ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Undoes everything AddVariableNode set up for the node the server returns. If that node
        /// is null or has no lookup entry, the resulting exception is caught and logged, and the
        /// remaining steps are skipped.
        /// </summary>
        public void RemoveVariableNode(string parentNodeName, string nodeName)
        {
            try
            {
                
                NodeInformationModel nim = _uaServer.RemoveVariableNode(parentNodeName, nodeName);
                nim.NodeValueChangedEvent -= OnNodeValueChanged;
                DataValueDescription dvd = _dataValueLookup[nim];
                dvd.DataValueChangedEvent -= OnDataValueChanged;
                _dataValueLookup.Remove(nim);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.RemoveVariableNode: " + ex.ToString(), LogLevel.Error);
            }
        }
        #endregion

        #region data flow

        /// <summary>
        /// Returns the server's identifier and status-code pairs for the given identifiers.
        /// </summary>
        public List<KeyValuePair<string, string>> GetOPCState(List<string> identifiers)
        {
            return _uaServer?.GetStatusCodes(identifiers);
        }

        /// <summary>
        /// Returns a snapshot, so later additions or removals do not change a list that was already
        /// handed out.
        /// </summary>
        public override IEnumerable<DataValueDescription> GetDataValues() => _dataValueLookup.Values.ToList();

        /// <summary>
        /// Handles DataValueChangedEvent from every registered description. It writes the present
        /// value and the state, cast to uint, to the node that has the description's identifier.
        /// </summary>
        public override void OnDataValueChanged(object sender, EventArgs e)
        {
            DataValueDescriptionChangedEventArgs dvArgs = (DataValueDescriptionChangedEventArgs)e;
            DataValueDescription dvd = dvArgs.DataValueDescription;
            try
            {
                
                _uaServer?.UpdateNodeValue(dvd.Identifier, dvd.PresentValue, (uint)dvd.State);
            }
            catch (Exception ex)
            {

                Logger?.Log("Error in WindowsGatewayOPCUAServer.UpdateNodeValue: " + ex.ToString(), LogLevel.Error);
            }
        }
        public override void StartRead()
        {
        }
        #endregion

        #region public methods inherited from protocol
        /// <summary>
        /// The events are unsubscribed before the server is finalized, so this wrapper no longer
        /// receives events from it.
        /// </summary>
        public override void DoFinalize()
        {
            _uaServer.MonitoredItemDeletedEvent -= MonitoredItemDeletedEvent;
            _uaServer.MonitoredItemCreatedEvent -= MonitoredItemCreatedEvent;
            _uaServer.ClientSimpleReadEvent -= ClientSimpleReadEvent;
            _uaServer?.DoFinalize();
        }

        /// <summary>
        /// Rejects null. The stored configuration is where RemoveDevicesFromConfiguration and
        /// RemoveObjectsFromConfiguration look up the objects and data values to remove. It should
        /// therefore still describe the current nodes when removals are requested.
        /// </summary>
        public override void UpdateConfiguration(ProtocolConfiguration protocolConfig)
        {
            _actualConfiguration = protocolConfig ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Forwards the notification to the server as an event for its data value identifier.
        /// Failures are logged.
        /// </summary>
        public override void HandleNotification(WindowsGatewayNotification notification)
        {
            try
            {
                _uaServer?.AddEvent(notification.DataValueIdentifier, notification.Message, notification.Timestamp, notification.Priority);
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
        }

        public override void CreateStandardPattern(WindowsGatewaySettings settings)
        { return; //This method is not required for this gateway service
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public override object ReadSingleDataValue(string identifier)
        {
            return null;
        }

        /// <summary>
        /// Returns one group, "CommunicationStatistic", holding the connected-client and
        /// monitored-node counts as strings.
        /// </summary>
        public override Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic()
        {
            Dictionary<string, string> unitsDictionary = new Dictionary<string, string>();
            unitsDictionary.Add("ConnectedClients", _uaServer.GetNumberOfConnectedClients().ToString());
            unitsDictionary.Add("MonitoredNodes", _uaServer.GetNumberOfMonitoredNodes().ToString());
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            result.Add("CommunicationStatistic", unitsDictionary);
            return result;
        }

        public List<string> GetMonitoredItemIDs()
        {
            return _uaServer.GetMonitoredNodeIDs();
        }

        /// <summary>
        /// Each device node is created before its objects are added, so object nodes have an
        /// existing parent. Progress shows a one-based position, e.g. "(2/5)" for the second of
        /// five devices. The node name is the device name when the object-name setting is on,
        /// otherwise its identifier.
        /// </summary>
        public override void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices)
        {
            int counter = 1;

            foreach (DeviceConfiguration device in newDevices)
            {
                WindowsGateway.GlobalProgressInformation = "Adding UA Device node for " + device.Identifier + String.Format(" ({0}/{1})", counter, newDevices.Count);
                AddDeviceNode( WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames ? device.Name : device.Identifier, device.Identifier);
                AddObjectsFromConfiguration(device.Objects);
                counter++;
            }
            return;
        }

        /// <summary>
        /// Looks the device up in the stored configuration by identifier and removes its objects
        /// and their data values first, then the device node itself. The device node removal is
        /// attempted even when no stored device matches.
        /// </summary>
        public override void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices)
        {
            int counter = 1;
            foreach (DeviceConfiguration deletedDevice in deletedDevices)
            {
                WindowsGateway.GlobalProgressInformation = String.Format("Removing device {0} from {1} ({2}/{3})", deletedDevice.Identifier, ProtocolType, counter, deletedDevices.Count);
                //delete object deep down first - recursive
                DeviceConfiguration device = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(deletedDevice.Identifier));
                if (device != null)
                {
                    RemoveObjectsFromConfiguration(device.Objects);
                }
               
                RemoveDeviceNode(deletedDevice.Identifier);
                counter++;
            }
        }

        /// <summary>
        /// Only identifiers with exactly two segments get an object node, whose parent is the first
        /// segment. For example, "D;O" is placed under device "D". The object's data values are
        /// added in every case. Each of them finds its parent through the first two segments of its
        /// own identifier.
        /// </summary>
        public override void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects)
        {
            int counter = 1;
            foreach (ObjectConfiguration obj in newObjects)
            {
                var identifierSegments = obj.Identifier?.Split(';');
                // A null identifier gives a null segment array, so the comparison is false and no
                // object node is created.
                if (identifierSegments?.Length == 2)
                { //UA loves rigid structures, therefore the additional object node in case of an array object
                    WindowsGateway.GlobalProgressInformation = "Adding UA Object node for " + obj.Identifier + String.Format(" ({0}/{1})", counter, newObjects.Count);
                    AddObjectNode(identifierSegments[0], WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames ? obj.Name : obj.Identifier, obj.Identifier);
                }
                AddDataValuesFromConfiguration(obj.DataValues);
                counter++;
            }
            return;
        }
       
        /// <summary>
        /// Only objects with two-segment identifiers are removed. Data values are taken from the
        /// stored configuration's copy of the object and removed before the object node itself.
        /// Objects with other identifiers only advance the counter.
        /// </summary>
        public override void RemoveObjectsFromConfiguration(List<ObjectConfiguration> deletedObjects)
        {
            int counter = 1;
            foreach (ObjectConfiguration deletedObject in deletedObjects)
            {
                WindowsGateway.GlobalProgressInformation = String.Format("Removing object {0} from {1} ({2}/{3})", deletedObject.Identifier, ProtocolType, counter, deletedObjects.Count);
                var identifierSegments = deletedObject.Identifier.Split(';');
                if (identifierSegments.Length == 2)
                {
                    DeviceConfiguration device = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(identifierSegments[0]));
                    if (device != null)
                    {
                        ObjectConfiguration obj = device.Objects.FirstOrDefault(o => o.Identifier.Equals(deletedObject.Identifier));
                        if (obj != null)
                        {
                            RemoveDataValuesFromConfiguration(obj.DataValues);
                        }
                    }
                    RemoveObjectNode(identifierSegments[0], deletedObject.Identifier);
                }
              
                counter++;
            }
            return;
        }
       
        /// <summary>
        /// Identifiers that do not have exactly three segments, including null ones, are skipped
        /// but still counted in the progress. The parent is rebuilt from the first two segments,
        /// e.g. "D;O;P" becomes parent "D;O". The lookup entry from AddVariableNode is what later
        /// links the node to its description.
        /// </summary>
        public override void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues)
        {
            int counter = 1;
            foreach (DataValueConfiguration dv in newDataValues)
            {
                WindowsGateway.GlobalProgressInformation = "Adding UA data value node for " + dv.Identifier + String.Format(" ({0}/{1})", counter, newDataValues.Count);
                var deviceObjectIdSegments = dv.Identifier?.Split(';');
                if (deviceObjectIdSegments?.Length == 3)
                {
                    AddVariableNode(deviceObjectIdSegments[0] + ";" + deviceObjectIdSegments[1], dv);
                }
                counter++;
            }
        }

        /// <summary>
        /// Reports no progress information. Only three-segment identifiers are passed on, with
        /// their parent object identifier rebuilt from the first two segments.
        /// </summary>
        public override void ChangeDataValuesFromConfiguration(List<DataValueConfiguration> changedDataValues)
        {
            foreach(DataValueConfiguration dv in changedDataValues)
            {
                var identifierSegments = dv.Identifier.Split(';');
                if (identifierSegments.Length == 3)
                {
                    EditVariableNode(identifierSegments[0] + ";" + identifierSegments[1], dv.Identifier);
                }
            }
        }

        /// <summary>
        /// Uses the same parent derivation as AddDataValuesFromConfiguration, so the parent passed
        /// to the server matches the one used when the node was added.
        /// </summary>
        public override void RemoveDataValuesFromConfiguration(List<DataValueConfiguration> deletedDataValues)
        {
            int counter = 1;
            foreach (DataValueConfiguration deletedDataValue in deletedDataValues)
            {
                WindowsGateway.GlobalProgressInformation = String.Format("Removing data value {0} from {1} ({2}/{3})", deletedDataValue.Identifier, ProtocolType, counter, deletedDataValues.Count);
                var identifierSegments = deletedDataValue.Identifier.Split(';');
                if (identifierSegments.Length == 3)
                {
                    RemoveVariableNode(identifierSegments[0] + ";" + identifierSegments[1], deletedDataValue.Identifier);
                }
                counter++;
            }
        }

        /// <summary>
        /// Each handler passes the Identifier from MonitoredItemsEventArgs to the matching
        /// constructor callback. The call is skipped when that callback is null.
        /// </summary>
        private void MonitoredItemDeletedEvent(object sender, EventArgs e)
        {
            MonitoredItemsRemoved?.Invoke((e as MonitoredItemsEventArgs).Identifier);
        }
        private void MonitoredItemCreatedEvent(object sender, EventArgs e)
        {
            MonitoredItemsAdded?.Invoke((e as MonitoredItemsEventArgs).Identifier);
        }

        private void ClientSimpleReadEvent(object sender, EventArgs e)
        {
            ReadSingleValue?.Invoke((e as MonitoredItemsEventArgs).Identifier);
        }
        #endregion
    }
}
