/*
 * Connects to OPC UA servers and copies their monitored node values into gateway
 * DataValueDescriptions. Each configured device's Identifier serves as a server URL. StartRead
 * connects to each server not yet connected, creates one subscription per device, creates
 * monitored items from three-part data value identifiers, and then listens for value changes.
 * Incoming values are matched to descriptions in _dataValueLookup by the last identifier part.
 * Descriptions enter that set only through CreateDataValues. DoFinalize deletes the monitored
 * items, detaches the handler and finalizes the client.
 */
using SolreZo.OPCLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// The WindowsGateway OPC UA Client protocol.
    /// </summary>
    public partial class WindowsGatewayOPCUAClient : WindowsGatewayProtocol
    {
        private UAClient _uaClient;
        public ProtocolConfiguration CorrespondingConfiguration { get { return _actualConfiguration; } }
        /// <summary>
        /// Filled only by CreateDataValues; nothing in this class removes entries.
        /// </summary>
        private HashSet<DataValueDescription> _dataValueLookup = new HashSet<DataValueDescription>();

        /// <summary>
        /// Creates a new instance of a <see cref="WindowsGatewayOPCUAClient" /> object using the specified configuration.
        /// </summary>
        /// <param Name="configuration">The initial configuration for this protocol.</param>
        public WindowsGatewayOPCUAClient(ProtocolConfiguration configuration, WindowsGatewayChannel channel)
            : base(channel)
        {
            // Runs before _uaClient exists, which is fine because UpdateConfiguration does not use
            // it. A null configuration throws at its Guid read.
            UpdateConfiguration(configuration);
            _uaClient = new UAClient();
        }

        public bool IsConnected(string serverUrl)
        {
            return _uaClient != null && _uaClient.IsConnected(serverUrl);
        }

        /// <summary>
        /// A new description is added for every config. The result holds every entry whose
        /// identifier matches any given config, including entries added by earlier calls.
        /// </summary>
        public List<DataValueDescription> CreateDataValues(List<DataValueConfiguration> dvConfigs)
        {
            foreach (var config in dvConfigs)
                _dataValueLookup.Add(new DataValueDescription(config));

            return _dataValueLookup.Where(d => dvConfigs.Any(c => c.Identifier.Equals(d.Identifier))).ToList();
        }

        /// <summary>
        /// Returns one list of EndpointUrl, SecurityMode and SecurityPolicy pairs per endpoint
        /// found. If discovery throws, the result is whatever was collected before the exception,
        /// and the message is placed in errors.
        /// </summary>
        public List<List<KeyValuePair<string, string>>> DiscoverServers(bool local, out string errors)
        {
            List<List<KeyValuePair<string, string>>> servers = new List<List<KeyValuePair<string, string>>>();
            errors = string.Empty;
            try
            {
                List<EndpointInformation> serverInfos = local ? _uaClient.DiscoverServersLocal() : _uaClient.DiscoverServersOnNetwork();
                foreach (var serverInfo in serverInfos)
                {
                    List<KeyValuePair<string, string>> serverProps = new List<KeyValuePair<string, string>>();
                    serverProps.Add(new KeyValuePair<string, string>("EndpointUrl", serverInfo.EndpointUrl));
                    serverProps.Add(new KeyValuePair<string, string>("SecurityMode", serverInfo.SecurityMode));
                    serverProps.Add(new KeyValuePair<string, string>("SecurityPolicy", serverInfo.SecurityPolicy));
                    servers.Add(serverProps);
                }
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
                errors = ex.Message;
            }
            return servers;
        }

        /// <summary>
        /// An existing connection returns true at once and ignores deviceSettings. This IsConnected
        /// call is outside the try, so its exceptions propagate.
        /// </summary>
        public bool Connect(string serverUrl, string sessionName, List<DeviceSetting> deviceSettings, out string errors)
        {
            errors = string.Empty;
            if (_uaClient.IsConnected(serverUrl))
                return true;

            try
            {
                //init with default values
                string securityMode = deviceSettings?.FirstOrDefault(s => s.Key.ToString().ToLower().Contains("securitymode"))?.Value.ToString();
                string securityPolicy = deviceSettings?.FirstOrDefault(s => s.Key.ToString().ToLower().Contains("securitypolicy"))?.Value.ToString();
                string messageEncoding = deviceSettings?.FirstOrDefault(s => s.Key.ToString().ToLower().Contains("messageencoding"))?.Value.ToString();
                string username = deviceSettings?.FirstOrDefault(s => s.Key.ToString().ToLower().Contains("username"))?.Value?.ToString();
                string password = deviceSettings?.FirstOrDefault(s => s.Key.ToString().ToLower().Contains("password"))?.Value?.ToString();

                // Missing or blank values default to None, None and Binary. Username and password
                // may stay null.
                if (string.IsNullOrWhiteSpace(securityMode))
                    securityMode = "None";
                if (string.IsNullOrWhiteSpace(securityPolicy))
                    securityPolicy = "None";
                if (string.IsNullOrWhiteSpace(messageEncoding))
                    messageEncoding = "Binary";

                _uaClient.Connect(sessionName, serverUrl, securityMode, securityPolicy, messageEncoding, username, password);

                return true;
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Returns true only if Disconnect did not throw.
        /// </summary>
        public bool Disconnect(string serverUrl)
        {
            try
            {
                _uaClient.Disconnect(serverUrl);
                return true;
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Returns null when browsing throws.
        /// </summary>
        public List<KeyValuePair<string, string>> Browse(string serverUrl, string nodeId)
        {
            try
            {
                return _uaClient.Browse(serverUrl, nodeId);
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Here the key must contain the server URL and the lower-case text "publishinginterval",
        /// matched case-sensitively, unlike in Connect. Without a match the interval is 1000.
        /// Convert.ToInt32 throws on a non-numeric value.
        /// </summary>
        private void CreateSubscriptions()
        {
            var deviceIds = _actualConfiguration.Devices.Select(d => d.Identifier).ToList();
            foreach (var serverUrl in deviceIds)
            {
                var setting = _actualConfiguration.ProtocolSettings.FirstOrDefault(s => s.Key.ToString().Contains(serverUrl) && s.Key.ToString().Contains("publishinginterval"));
                int publishingInterval = setting != null ? Convert.ToInt32(setting.Value) : 1000;
                _uaClient.CreateSubscription(serverUrl, publishingInterval);
            }
        }

        private void CreateMonitoredItems()
        {
            foreach (var deviceConfig in _actualConfiguration.Devices)
            {
                string serverUrl = deviceConfig.Identifier;
                // Only the first object of each device supplies monitored items. Devices with no
                // objects are skipped.
                var dataValues = deviceConfig.Objects.FirstOrDefault()?.DataValues;
                if (dataValues == null)
                    continue;
                foreach (var dataValueConfig in dataValues)
                {
                    var identifiers = dataValueConfig.Identifier.Split(';');
                    // The third part is the node id. For example, "Srv;Obj;N1" monitors "N1" on
                    // server Srv.
                    if (identifiers.Length == 3)
                        _uaClient.CreateMonitoredItem(serverUrl, identifiers[2], null);
                }
            }
        }

        /// <summary>
        /// Each reported NodeId is matched to the first description whose last identifier part
        /// equals it. A StatusCode of exactly "Good" gives Valid, and anything else gives NotValid.
        /// Unmatched node ids are ignored.
        /// </summary>
        private void DataValueChangedEvent(object sender, EventArgs e)
        {
            ValueChangedEventArgs args = (ValueChangedEventArgs)e;
            foreach (var dvDesc in args.ValueDescriptions)
            {
                var dv = GetDataValues().FirstOrDefault(d => d.Identifier.Split(';').Last().Equals(dvDesc.NodeId));
                dv?.SetPresentValue(dvDesc.Value, "Good".Equals(dvDesc.StatusCode) ? EDataValueState.Valid : EDataValueState.NotValid);
            }
        }

        private void DeleteMonitoredItems()
        {
            foreach (var deviceConfig in _actualConfiguration.Devices)
            {
                var dataValues = deviceConfig.Objects.FirstOrDefault()?.DataValues;
                if (dataValues == null)
                    continue;
                foreach (var dataValueConfig in dataValues)
                {
                    // Items are deleted by the last identifier part alone, without the server URL.
                    _uaClient.DeleteMonitoredItem(dataValueConfig.Identifier.Split(';').Last());
                }
            }
            _uaClient.DataValueChangedEvent -= DataValueChangedEvent;
        }

        /// <summary>
        /// Intentionally empty; descriptions are created through CreateDataValues.
        /// </summary>
        public override void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues)
        {
        }

        /// <summary>
        /// Performs final steps before unloading the protocol instance. 
        /// </summary>
        public override void DoFinalize()
        {
            // Monitored items are deleted and the change handler detached before the client is
            // finalized.
            DeleteMonitoredItems();
            _uaClient.DoFinalize();
        }

        /// <summary>
        /// Gets a list of all data values monitored by this protocol.
        /// </summary>
        /// <returns>A list of objects monitored by this protocol.</returns>
        public override IEnumerable<DataValueDescription> GetDataValues()
        {
            return _dataValueLookup.ToList();
        }

        /// <summary>
        /// Copies a gateway-side value to every destination value, with state Undefined.
        /// </summary>
        public override void OnDataValueChanged(object sender, System.EventArgs e)
        {
            var args = (DataValueDescriptionChangedEventArgs)e;
            foreach (var dv in args.DataValueDescription.DestinationValues)
            {
                dv.SetPresentValue(args.DataValueDescription.PresentValue, EDataValueState.Undefined);
            }
        }

        /// <summary>
        /// Finally starts the reading process for this protocol. 
        /// </summary>
        public override void StartRead()
        {
                // Each session is named with the default prefix and this protocol's Guid.
                // Connection errors are only logged, and subscriptions and monitored items are
                // still created for every device afterwards.
                foreach (var device in _actualConfiguration.Devices)
                {
                    string warning = string.Empty;
                    string serverUrl = device.Identifier;
                    if (!_uaClient.IsConnected(serverUrl))
                    {
                        string sessionName = string.Format("{0} ({1})", GlobalIdentifiers.DefaultUAClientSessionPrefix, Guid);
                        Connect(serverUrl, sessionName, device.DeviceSettings, out warning);
                    }
                    if (!string.IsNullOrWhiteSpace(warning))
                        Logger.Log("OPC UA Client connection error: " + warning, LogLevel.Error);
                }
                CreateSubscriptions();
                CreateMonitoredItems();

            //listen to changes
            _uaClient.DataValueChangedEvent += new EventHandler(DataValueChangedEvent);
        }

        /// <summary>
        /// Updates the configuration of this protocol with the given actual configuration.
        /// The caller is responsible for calling this protocol's <see cref="StopRead" /> method before updating any configurations. After the update, the caller has to call the <see cref="StartRead" /> method again.
        /// </summary>
        /// <param Name="protocolConfig">The protocol configuration to initialize this protocol with.</param>
        public override void UpdateConfiguration(ProtocolConfiguration protocolConfig)
        {
            // No null check is made, so a null protocolConfig throws at the Guid read.
            _actualConfiguration = protocolConfig;
            Guid = _actualConfiguration.Guid;
        }
    }
}
