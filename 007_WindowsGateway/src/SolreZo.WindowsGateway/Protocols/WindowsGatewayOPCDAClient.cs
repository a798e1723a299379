/*
 * Lets a gateway channel connect to OPC DA servers through a DAClient, subscribe to their items
 * and pass the values received into data value descriptions. Each configured device's Identifier
 * is used as a server URL. StartRead connects every device, creates one subscription per server
 * and then one monitored item per three-part identifier, and only after that hooks the change
 * event. Incoming changes are matched to the shared lookup set by the last identifier part.
 * DoFinalize undoes this by deleting items on connected servers, unhooking the event and
 * finalizing the client.
 */
using SolreZo.OPCLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayOPCDAClient : WindowsGatewayProtocol
    {
        private DAClient _daClient;

        public ProtocolConfiguration CorrespondingConfiguration => _actualConfiguration;

        /// <summary>
        /// Holds descriptions from every configuration passed in so far; whether a repeated
        /// configuration adds a second entry depends on DataValueDescription's equality, which this
        /// set relies on.
        /// </summary>
        private HashSet<DataValueDescription> _dataValueLookup = new HashSet<DataValueDescription>();

        public WindowsGatewayOPCDAClient(ProtocolConfiguration configuration, WindowsGatewayChannel channel) : base(channel)
        {
            // Sets the configuration and Guid before the client exists, so nothing here may touch
            // _daClient.
            UpdateConfiguration(configuration);

            _daClient = new DAClient();
        }

        public bool IsConnected(string serverUrl)
        {
            if (_daClient == null) return false;

            return _daClient.IsConnected(serverUrl);
        }

        public List<DataValueDescription> CreateDataValues(List<DataValueConfiguration> dvConfigs)
        {
            foreach (var dvConfig in dvConfigs)
                _dataValueLookup.Add(new DataValueDescription(dvConfig));

            // Also returns matching descriptions added by earlier calls: after adding "a" and then
            // calling with "a" and "b", the result holds every stored description whose identifier
            // equals "a" or "b".
            return _dataValueLookup.Where(d => dvConfigs.Any(c => c.Identifier.Equals(d.Identifier))).ToList();
        }

        public List<string> DiscoverServers(out string errors)
        {
            errors = string.Empty;

            try
            {
                // On any exception the error is logged, its message goes to errors, and null is
                // returned instead of a list.
                return _daClient.DiscoverServers("localhost", 16);
            }
            catch (Exception e)
            {
                Logger?.Log(e.ToString(), LogLevel.Error);

                errors = e.Message;
            }

            return null;
        }

        public bool Connect(string serverUrl, out string errors)
        {
            errors = string.Empty;

            // An existing connection is reused, so no session is opened again.
            if (_daClient.IsConnected(serverUrl))
            {
                return true;
            }

            try
            {
                // The session must be connected before it is activated; an exception in either
                // step gives false with the message in errors.
                _daClient.ConnectSession(serverUrl, true);
                _daClient.ActivateSession(serverUrl, true);

                return true;
            }
            catch (Exception e)
            {
                errors = e.Message;

                Logger?.Log(e.ToString(), LogLevel.Error);
            }

            return false;
        }

        public bool Disconnect(string serverUrl)
        {
            try
            {
                _daClient.DisconnectSession(serverUrl, true);

                return true;
            }
            catch (Exception e)
            {
                Logger?.Log(e.ToString(), LogLevel.Error);
            }

            return false;
        }

        public List<string> Browse(string serverUrl, string nodeId)
        {
            try
            {
                return _daClient.Browse(serverUrl, nodeId);
            }
            catch (Exception e)
            {
                Logger?.Log(e.ToString(), LogLevel.Error);
            }

            return null;
        }

        private void CreateSubscriptions()
        {
            var serverUrls = _actualConfiguration.Devices.Select(d => d.Identifier).ToList();

            foreach (var serverUrl in serverUrls)
            {
                // The first setting whose key text contains both the URL and "publishinginterval"
                // (case-sensitive) wins; with no match the interval is 1000. Example: key
                // "srv1.publishinginterval" with value "500" gives 500 for "srv1".
                var publishingIntervalSetting = _actualConfiguration.ProtocolSettings.FirstOrDefault(s => s.Key.ToString().Contains(serverUrl) && s.Key.ToString().Contains("publishinginterval"));
                var publishingInterval = publishingIntervalSetting != null ? Convert.ToInt32(publishingIntervalSetting.Value) : 1000;

                _daClient.CreateSubscription(serverUrl, publishingInterval);
            }
        }

        private void CreateMonitoredItems()
        {
            foreach (var device in _actualConfiguration.Devices)
            {
                var serverUrl = device.Identifier;

                // Only a device's first object is read; devices with no objects or no data values
                // are skipped.
                var oldObj = device.Objects.FirstOrDefault();
                var dataValues = oldObj?.DataValues;
                if (dataValues == null) continue;

                foreach (var dv in dataValues)
                {
                    // "a;b;item" splits into three parts and monitors "item"; identifiers with any
                    // other part count get no monitored item.
                    string[] itemIdFromString = dv.Identifier.Split(';');

                    if (itemIdFromString.Length == 3)
                        _daClient.CreateMonitoredItem(serverUrl, itemIdFromString[2]);
                }
            }
        }

        private void DataValueChangedEvent(object sender, EventArgs e)
        {
            var valueChangedEventArgs = (ValueChangedEventArgs)e;

            foreach (var dvDesc in valueChangedEventArgs.ValueDescriptions)
            {
                // A change is matched on the last identifier part equal to NodeId; status text
                // exactly "GOOD" gives Valid and anything else NotValid, and unmatched nodes are
                // ignored.
                var found = GetDataValues().FirstOrDefault(d => d.Identifier.Split(';').Last().Equals(dvDesc.NodeId));
                found?.SetPresentValue(dvDesc.Value, "GOOD".Equals(dvDesc.StatusCode) ? EDataValueState.Valid : EDataValueState.NotValid);
            }
        }

        private void DeleteMonitoredItems()
        {
            foreach (var device in _actualConfiguration.Devices)
            {
                var serverUrl = device.Identifier;

                // Items are removed only on servers that are still connected.
                if (IsConnected(serverUrl))
                { 
                    var dataValues = device.Objects.FirstOrDefault()?.DataValues;
                    if (dataValues == null) continue;

                    foreach (var dv in dataValues)
                    {
                        _daClient.DeleteMonitoredItem(serverUrl, dv.Identifier.Split(';').Last());
                    }
                }
            }

            // The handler is unhooked even when no server was connected.
            _daClient.DataValueChangedEvent -= DataValueChangedEvent;
        }

        public override void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues)
        {
            foreach (var dvConfig in newDataValues)
                _dataValueLookup.Add(new DataValueDescription(dvConfig));
        }

        public override void DoFinalize()
        {
            DeleteMonitoredItems();

            _daClient.DoFinalize();
        }

        public override IEnumerable<DataValueDescription> GetDataValues()
        {
            // Returns a copy, so callers can enumerate while the set changes.
            return _dataValueLookup.ToList();
        }

        public override void OnDataValueChanged(object sender, EventArgs e)
        {
            DataValueDescriptionChangedEventArgs dvChangedEventArgs = (DataValueDescriptionChangedEventArgs)e;

            foreach (var dataValue in dvChangedEventArgs.DataValueDescription.DestinationValues)
            {
                // The source value is copied to every destination with an Undefined state rather
                // than a quality.
                dataValue.SetPresentValue(dvChangedEventArgs.DataValueDescription.PresentValue, EDataValueState.Undefined);                 
            }
        }

        public override void StartRead()
        {
            foreach (var device in _actualConfiguration.Devices)
            {
                string error = string.Empty;
                var serverUrl = device.Identifier;

                if (!_daClient.IsConnected(serverUrl))
                {
                    Connect(serverUrl, out error);
                }

                // A failed connection is only logged, and subscriptions and items are still
                // created for that server.
                if (!string.IsNullOrWhiteSpace(error))
                    Logger.Log("OPC UA Client connection error: " + error, LogLevel.Error);
            }

            CreateSubscriptions();
            CreateMonitoredItems();

            // Hooked last, after subscriptions and items exist; DeleteMonitoredItems removes this
            // same handler.
            _daClient.DataValueChangedEvent += DataValueChangedEvent;
        }

        public override void UpdateConfiguration(ProtocolConfiguration protocolConfig)
        {
            _actualConfiguration = protocolConfig;

            Guid = _actualConfiguration.Guid;
        }

        internal static WindowsGatewayOPCDAClient GetTemporaryClient()
        {
            // Uses an empty configuration and no channel, so StartRead would find no configured
            // devices.
            return new WindowsGatewayOPCDAClient(new ProtocolConfiguration(), null);
        }
    }
}
