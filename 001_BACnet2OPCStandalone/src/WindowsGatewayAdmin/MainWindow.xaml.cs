/*
 * Main window of an admin tool for a gateway service. It calls the service over HTTP, and each
 * call sends or receives a JSON list of string key/value pairs. The check methods build each URL
 * from _address, _cmd and an endpoint name, block on .Result, and turn the reply into icons,
 * status flags, OPC states and grid rows on the device and object view models of the active
 * configuration. UI changes go through Dispatcher.BeginInvoke. CheckServiceState sets shared flags
 * such as _gatewayIsInitialized, which CheckErrors checks before it polls. Editing the OPC server
 * type rewrites the DestinationProtocols section of the selected configuration's XML and marks
 * that configuration Changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using WindowsGatewayAdmin.Properties;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace WindowsGatewayAdmin
{
    public partial class MainWindow : Window
    {
        #region Members

        /// <summary>
        /// Shared by every service call in this class; each request URL is _address + _cmd + an
        /// endpoint such as "systemstate/".
        /// </summary>
        private HttpClient _client;
        private string _address;
        private string _cmd;
        private string _productKey;
        private string _expiryDate;
        private Timer _thirtySecondsTimer;
        private Timer _tenSecondsTimer;
        private Timer _oneSecondTimer;
        /// <summary>
        /// Fixed interval of 60000 ms (one minute); unlike the other timers it is created where it
        /// is declared.
        /// </summary>
        private readonly Timer _commStatisticsTimer = new Timer(60000);
        private bool _serviceHasConfiguration;
        /// <summary>
        /// Stays true while CheckServiceState's modal connection-error box is open, so repeated
        /// failures during that time do not open more boxes.
        /// </summary>
        private bool _serviceNotAvailableMessageActive;
        /// <summary>
        /// Set to true when CheckServiceState cannot reach the service or fails while handling its
        /// reply.
        /// </summary>
        private bool _applicationIsLocked;
        /// <summary>
        /// Copied from the "IsInitialized" pair in CheckServiceState; CheckErrors does nothing
        /// while it is false.
        /// </summary>
        private bool _gatewayIsInitialized;
        private bool _communicationIsActive;
        private bool _showStatusFlags;
        private bool _showOPCState;
        /// <summary>
        /// Copied from the "LicenseValid" pair and passed to UpdateStatusBar when "IsInitialized"
        /// is handled.
        /// </summary>
        private bool _licenseValid;
        private bool _waitingForInitialize;
        private List<string> _extendConfigurationItems;

        /// <summary>
        /// Null unless DataContext is a BaseViewModelContainer; members that dereference it assume
        /// the view model has already been assigned.
        /// </summary>
        private BaseViewModelContainer _viewModel => DataContext as BaseViewModelContainer;

        private List<ViewModel> _selectedItems = new List<ViewModel>();

        private SearchWindow _searchWindow;

        public bool InitComplete;
        #endregion


        /// <summary>
        /// InitializeComponent must run first so the window's properties exist; RestoreWindowState
        /// then applies the saved size before Initialize runs.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            RestoreWindowState();
            Initialize();
        }

        private bool CheckIfNetworkAdapterIsAvailable(List<KeyValuePair<string, string>> networkSettings)
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && (i.NetworkInterfaceType == NetworkInterfaceType.Ethernet || i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)).ToList();

            var lanName = networkSettings.FirstOrDefault(s => s.Key.Equals("lan_name")).Value;

            if (lanName != null)
                foreach (var adapter in nics)
                {
                    var properties = adapter.GetIPProperties();
                    var macBytes = adapter.GetPhysicalAddress().GetAddressBytes().ToList();
                    var macAddress = string.Empty;
                    foreach (var b in macBytes)
                    {
                        macAddress += b.ToString("X2");
                        if (macBytes.IndexOf(b) < macBytes.Count - 1)
                            macAddress += "-";
                    }

                    // Only InterNetwork (IPv4) addresses are compared, so an IPv6 value in
                    // lan_name never matches.
                    foreach (var ip in properties.UnicastAddresses)
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString() == lanName)
                            return true;
                }

            return false;
        }

        #region methods

        /// <summary>
        /// Convert.ToInt32 rounds the double size to the nearest integer, with halves going to the
        /// even value, before it is stored and saved.
        /// </summary>
        private void SaveWindowState()
        {
            Settings.Default.WindowState = WindowState.ToString();
            Settings.Default.Height = Convert.ToInt32(Height);
            Settings.Default.Width = Convert.ToInt32(Width);
            Settings.Default.Save();
        }

        private void RestoreWindowState()
        {
            // An empty saved state falls back to Normal; text that is not a WindowState name makes
            // Enum.Parse throw. Sizes are clamped to at least 800 by 1200, so a saved height of
            // 600 restores as 800.
            WindowState = !string.IsNullOrWhiteSpace(Settings.Default.WindowState) ? (WindowState)Enum.Parse(typeof(WindowState), Settings.Default.WindowState) : WindowState.Normal;
            Height = Settings.Default.Height >= 800 ? Settings.Default.Height : 800;
            Width = Settings.Default.Width >= 1200 ? Settings.Default.Width : 1200;
        }

        /// <summary>
        /// Posts to the dispatcher, so code on timer or worker threads can call it. The message
        /// joins the exception text, the inner exception's text and the stack trace, each on its
        /// own line.
        /// </summary>
        private void HandleException(Exception ex)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var message = ex.Message;
                if (ex.InnerException != null)
                    message += Environment.NewLine + ex.InnerException.Message;
                if (ex.StackTrace != null)
                    message += Environment.NewLine + $@"Stack Trace:{Environment.NewLine}{ex.StackTrace}";
                MessageBox.Show(message, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }

        /// <summary>
        /// Pre-checks the dialog with the OPC server protocols the configuration already has, then
        /// applies only the differences. A protocol that is unticked is deleted and one newly
        /// ticked is added, and adding DA shows an install notice first. The display name is then
        /// refreshed, the configuration is marked Changed and the tree is redrawn.
        /// </summary>
        private void SelectOPCServerType()
        {
            var destProts = GetSelectedProtocolTypesAndGuids("DestinationProtocols");
            var sourceProts = GetSelectedProtocolTypesAndGuids("SourceProtocols");
            var configurationGuid = GetSelectedConfigurationGuidStr();

            var uaSelectedValue = destProts.Values.Contains("OPCUAServer");
            var daSelectedValue = destProts.Values.Contains("OPCDAServer");

            var objDialog = new SelectServerTypeWindow(this, Global.DefaultTitle, Strings.StrSetOPCServerType, uaSelectedValue, daSelectedValue);
            var result = objDialog.ShowDialog();
            if (result != null && result.Value)
            {
                var config = GetSelectedConfiguration();
                if (uaSelectedValue && !objDialog.UA_Selected) DeleteDestinationProtocolFromXML("OPCUAServer");
                if (daSelectedValue && !objDialog.DA_Selected) DeleteDestinationProtocolFromXML("OPCDAServer");
                if (!uaSelectedValue && objDialog.UA_Selected) AddDestinationProtocolToXML("OPCUAServer");
                if (!daSelectedValue && objDialog.DA_Selected)
                {
                    MessageBox.Show(Strings.StrServiceMustBeInstalledAsAdmin, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    AddDestinationProtocolToXML("OPCDAServer");
                }

                config.SetDisplayName();

                config.State = EItemState.Changed;
                RefreshTreeView();
            }
        }

        /// <summary>
        /// XMLNode is cast to XmlDocument, so it must be the document node. ChildNodes[1] takes the
        /// second child as the root element, e.g. the element after an XML declaration. Each
        /// DestinationProtocols element under it gets a new ProtocolConfiguration with a fresh Guid
        /// and the given ProtocolType.
        /// </summary>
        private void AddDestinationProtocolToXML(string protocolType)
        {
            var xml = GetSelectedConfiguration().XMLNode;
            if (xml != null)
            {
                var xmlDoc = (XmlDocument)xml;
                foreach (XmlNode node in xml.ChildNodes[1].ChildNodes)
                    if (node.Name.Equals("DestinationProtocols"))
                    {
                        var prot = xmlDoc.CreateNode(XmlNodeType.Element, "ProtocolConfiguration", null);
                        node.AppendChild(prot);

                        var guid = xmlDoc.CreateNode(XmlNodeType.Element, "Guid", null);
                        guid.InnerText = Guid.NewGuid().ToString();
                        prot.AppendChild(guid);

                        var type = xmlDoc.CreateNode(XmlNodeType.Element, "ProtocolType", null);
                        type.InnerText = protocolType;
                        prot.AppendChild(type);
                    }
            }
        }

        /// <summary>
        /// Removes the last ProtocolConfiguration whose ProtocolType text equals protocolType.
        /// SelectOPCServerType calls this only for a protocol the configuration already listed.
        /// </summary>
        private void DeleteDestinationProtocolFromXML(string protocolType)
        {
            var xml = GetSelectedConfiguration().XMLNode;
            if (xml != null)
            {
                XmlNode deleteNode = null;
                foreach (XmlNode node in xml.ChildNodes[1].ChildNodes)
                    if (node.Name.Equals("DestinationProtocols"))
                    {
                        foreach (XmlNode prot in node.ChildNodes)
                            if (prot.Name.Equals("ProtocolConfiguration"))
                                foreach (XmlNode child in prot.ChildNodes)
                                    if (child.Name.Equals("ProtocolType") && child.InnerText.Equals(protocolType)) deleteNode = prot;
                        node.RemoveChild(deleteNode);
                    }
            }
        }

        /// <summary>
        /// A failed status code yields an empty error list, which turns every eligible device
        /// green. Any exception, including a network failure surfaced through .Result, is
        /// swallowed, so a failed poll leaves the icons unchanged.
        /// </summary>
        private void CheckErrors()
        {
            try
            {
                if (!_gatewayIsInitialized) return;

                var response = _client.GetAsync(_address + _cmd + "getdeviceerrors/0").Result;
                var deviceErrorsContent = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result) : new List<KeyValuePair<string, string>>();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only devices in Actual state within the active configuration get an icon;
                    // all others have it cleared. A device starts green with no text and turns red
                    // with the service's text when its identifier appears as a key in the error
                    // list.
                    if (DataContext is BaseViewModelContainer viewModel)
                    {
                        foreach (var config in viewModel.ConfigViewModels)
                            foreach (var d in config.Devices)
                                if (d.State.Equals(EItemState.Actual) && config.IsActiveConfiguration)
                                {
                                    d.StateIcon = "Resources/GreenBall.png";
                                    d.StateText = null;
                                    foreach (var kvp in deviceErrorsContent)
                                        if (d.Identifier.Equals(kvp.Key))
                                        {
                                            d.StateIcon = "Resources/RedBall.png";
                                            d.StateText = kvp.Value;
                                        }
                                }
                                else d.StateIcon = null;
                    }
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The request and its blocking wait run inside the dispatcher callback. Parameters are
        /// ChannelGuid, the BACnetClient source protocol GUID, and one "identifier" pair per object
        /// across all configurations. Replies are applied only to the active configuration.
        /// </summary>
        private void CheckStatusFlags()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var activeConfigurationGuid = GetActiveConfigurationGuid();
                var activeSourceGuid = GetActiveSourceProtocolGuidStr("BACnetClient");
                var parameters = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("ChannelGuid", activeConfigurationGuid.ToString()),
                    new KeyValuePair<string, string>("ProtocolGuid", activeSourceGuid.ToString())
                };
                try
                {
                    if (DataContext is BaseViewModelContainer viewModel)
                        foreach (var config in viewModel.ConfigViewModels)
                            foreach (var d in config.Devices)
                                foreach (var o in d.Objects)
                                    if (o.Identifier != null && !string.IsNullOrWhiteSpace(o.Identifier))
                                        parameters.Add(new KeyValuePair<string, string>("identifier", o.Identifier));

                    var content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");

                    var response = _client.PostAsync(_address + _cmd + "getstatusflags/", content).Result;
                    var statusFlagsContent = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result) : new List<KeyValuePair<string, string>>();
                    foreach (var kvp in statusFlagsContent)
                        foreach (var d in _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration)?.Devices)
                        {
                            var obj = d.Objects.FirstOrDefault(o => o.Identifier != null && o.Identifier.Equals(kvp.Key));
                            if (obj != null)
                            {
                                // The expected value has four ';'-separated tokens in the order
                                // alarm, fault, out-of-service, overridden. For example "T;F;F;T"
                                // shows alarm and overridden and hides the other two. Any token
                                // other than "T" hides its flag, and a value without exactly four
                                // tokens changes nothing.
                                var statusFlags = kvp.Value?.Split(';');
                                if (statusFlags != null && statusFlags.Length == 4)
                                {
                                    obj.StatusFlagAlarmVisibility = statusFlags[0] == "T" ? Visibility.Visible : Visibility.Hidden;
                                    obj.StatusFlagFaultVisibility = statusFlags[1] == "T" ? Visibility.Visible : Visibility.Hidden;
                                    obj.StatusFlagOutOfServiceVisibility = statusFlags[2] == "T" ? Visibility.Visible : Visibility.Hidden;
                                    obj.StatusFlagOverriddenVisibility = statusFlags[3] == "T" ? Visibility.Visible : Visibility.Hidden;
                                }
                            }
                        }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }));
        }

        /// <summary>
        /// Hides all four status-flag markers on every object of the active configuration; it does
        /// nothing when no configuration is active.
        /// </summary>
        private void ClearStatusFlags()
        {
            var activeConfig = _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration);
            if (activeConfig == null) return;
            foreach (var d in activeConfig.Devices)
                foreach (var o in d.Objects)
                {
                    o.StatusFlagAlarmVisibility = Visibility.Hidden;
                    o.StatusFlagFaultVisibility = Visibility.Hidden;
                    o.StatusFlagOutOfServiceVisibility = Visibility.Hidden;
                    o.StatusFlagOverriddenVisibility = Visibility.Hidden;
                }
        }

        /// <summary>
        /// The target protocol is the first destination protocol whose type contains both "OPC" and
        /// "Server", e.g. "OPCUAServer". Unlike CheckStatusFlags, only identifiers of the active
        /// configuration's objects are sent.
        /// </summary>
        private void CheckOPCState()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var activeConfigurationGuid = GetActiveConfigurationGuid();
                var activeTargetGuid = GetActiveConfigurationProtocolTypesAndGuids("DestinationProtocols").FirstOrDefault(p => p.Value.Contains("OPC") && p.Value.Contains("Server")).Key;
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("ChannelGuid", activeConfigurationGuid.ToString()));
                parameters.Add(new KeyValuePair<string, string>("ProtocolGuid", activeTargetGuid.ToString()));
                try
                {
                    var activeConfig = _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration);
                    if (activeConfig != null)
                    {
                        foreach (var d in activeConfig.Devices)
                            foreach (var o in d.Objects)
                                if (o.Identifier != null && !string.IsNullOrWhiteSpace(o.Identifier))
                                    parameters.Add(new KeyValuePair<string, string>("identifier", o.Identifier));
                    }
                    var content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");

                    var response = _client.PostAsync(_address + _cmd + "getopcstate/", content).Result;
                    var opcStateContent = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result) : new List<KeyValuePair<string, string>>();
                    foreach (var d in activeConfig?.Devices ?? Enumerable.Empty<DeviceViewModel>())
                        foreach (var kvp in opcStateContent)
                        {
                            // Matching is by substring: a reply key containing an object's
                            // identifier updates the first such object in each device. A null
                            // value is shown as "GOOD".
                            var obj = d.Objects.FirstOrDefault(o => o.Identifier != null && kvp.Key.Contains(o.Identifier));
                            if (obj != null)
                            {
                                obj.OPCState = kvp.Value == null ? "GOOD" : kvp.Value;
                            }
                        }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }));
        }

        /// <summary>
        /// Resets the OPC state text of each object in the active configuration to null; it does
        /// nothing when no configuration is active.
        /// </summary>
        private void ClearOPCState()
        {
            var activeConfig = _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration);
            if (activeConfig == null) return;
            foreach (var d in activeConfig.Devices)
                foreach (var o in d.Objects)
                {
                    o.OPCState = null;
                }
        }

        /// <summary>
        /// Posts ChannelGuid, either the one passed in or the active configuration's, together with
        /// FeatureId "2" to systemstate. It then reads the reply pairs into gateway flags, licence
        /// details and the service-state grid.
        /// </summary>
        private void CheckServiceState(bool reloadConfigurations = false, string activeConfigGuidStr = null)
        {
            try
            {
                var configIdStr = activeConfigGuidStr == null ? GetActiveConfigurationGuidString() : activeConfigGuidStr;

                var content = new StringContent(JsonConvert.SerializeObject(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("ChannelGuid", configIdStr),
                    new KeyValuePair<string, string>("FeatureId", "2")
                }), Encoding.UTF8, "application/json");

                var response = _client.PostAsync(_address + _cmd + "systemstate/", content).Result;
                if (response.IsSuccessStatusCode)
                {
                    var gridItems = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result);
                    bool statusBarLicenseValid = false;
                    if (gridItems != null && gridItems.Count > 0)
                    {
                        ClearWaitingInfo();

                        var gridModel = new List<GridModelItem>();
                        var clientIsLocal = false;
                        foreach (var pair in gridItems)
                        {
                            try
                            {
                                // Contains also matches "LicenseValid", so licence, locality,
                                // product key and expiry pairs never reach the grid, even though
                                // they are read below.
                                if (!pair.Key.Contains("License") && !pair.Key.Contains("ClientIsLocal") && !pair.Key.Contains("ProductKey") && !pair.Key.Contains("ExpiryDate"))
                                {
                                    var item = new GridModelItem(Strings.XMLTextToString(pair.Key), pair.Value);
                                    gridModel.Add(item);
                                }
                            }
                            catch (KeyNotFoundException) { }

                            if (pair.Key.Equals("ConfigurationPath"))
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {

                                }));

                            }
                            else if (pair.Key.Equals("IsInitialized"))
                            {
                                // The queued status-bar update reads _licenseValid when the
                                // dispatcher runs it, not when it is queued.
                                if (bool.TryParse(pair.Value, out var boolvalue)) _gatewayIsInitialized = boolvalue;
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    UpdateStatusBar(_licenseValid, true, _gatewayIsInitialized, "", false);
                                }));
                            }
                            else if (pair.Key.Equals("CommunicationActive"))
                            {
                                if (bool.TryParse(pair.Value, out bool boolvalue)) _communicationIsActive = boolvalue;
                            }
                            else if (pair.Key.Equals("ClientIsLocal"))
                            {
                                if (bool.TryParse(pair.Value, out bool boolvalue)) clientIsLocal = boolvalue;
                            }
                            else if (pair.Key.Equals("LicenseValid"))
                            {
                                if (bool.TryParse(pair.Value, out bool boolvalue))
                                {
                                    statusBarLicenseValid = boolvalue;
                                    _licenseValid = boolvalue;
                                }
                            }
                            else if (pair.Key.Equals("ProductKey"))
                            {
                                _productKey = pair.Value;
                            }
                            else if (pair.Key.Equals("ExpiryDate"))
                            {
                                _expiryDate = pair.Value;
                            }
                        }
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            WriteToServiceStateDataGrid(gridModel);
                        }));
                    }
                }
            }
            catch (Exception exp)
            {
                // Blocking on .Result wraps failures in an AggregateException, so the inner
                // exception usually carries the real cause.
                var innerExceptionMesssage = exp.InnerException != null ? exp.InnerException.Message : exp.Message;

                // MessageBox.Show blocks, so the flag is true for exactly as long as the box is
                // open.
                if (!_serviceNotAvailableMessageActive)
                {
                    var message = string.Format(Strings.ErrorServiceConnectionTemplate, Environment.NewLine, innerExceptionMesssage, Environment.NewLine);
                    _serviceNotAvailableMessageActive = true;
                    MessageBox.Show(message, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    _serviceNotAvailableMessageActive = false;
                }

                UpdateStatusBar(null, null, null, Strings.StrServiceConnectionError, true);
                _applicationIsLocked = true;
            }
            finally
            {
                // Runs after both success and failure, so control states reflect any new lock or
                // connection state.
                UpdateControlStates();
            }
        }

        #endregion
    }
}
