/*
 * Helper members of the main admin window that read the configuration tree and its XML, and drive
 * edits through the gateway service's HTTP API. The lookups find either the active configuration,
 * by its IsActiveConfiguration flag, or the selected one, by walking up from the first selected
 * tree item. Protocol GUIDs and types are read from the second child of that configuration's XML
 * node. The edit operations build a JSON list of key/value pairs, post it on a worker thread
 * between StartWait and StopWait, and pass the result back to the UI through the Dispatcher. The
 * change checks count New and Deleted items per level and ask the user whether to transfer or save
 * them.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Helper method

        /// <summary>
        /// Guid.Parse throws a FormatException if the Guid element holds text that is not a GUID.
        /// When no configuration is active, the all-zero GUID string comes back and parses without
        /// error.
        /// </summary>
        private Guid GetActiveConfigurationGuid()
        {
            var guid = Guid.Parse(GetActiveConfigurationGuidString());
            return guid;
        }

        /// <summary>
        /// Reads the Guid element from the second child (index 1) of the active configuration's XML
        /// node and returns the first match it finds. If there is no active configuration, no XML
        /// node or no Guid element, it falls back to the string form of Guid.Empty rather than
        /// null.
        /// </summary>
        private string GetActiveConfigurationGuidString()
        {
            ConfigurationViewModel config = null;
            config = _viewModel.ConfigViewModels.FirstOrDefault(x => x.IsActiveConfiguration);

            if (config != null && config.XMLNode != null)
                foreach (XmlNode child in config.XMLNode.ChildNodes[1].ChildNodes)
                    if (child.Name.Equals("Guid"))
                        return child.InnerText;

            return Guid.Empty.ToString();
        }

        private object GetSelectedItemsSource()
        {
            return GetSelectedTreeView().ItemsSource;
        }

        /// <summary>
        /// Expects the content of each tab to be a ConfigurationTreeControl and returns its tree.
        /// Returns null only when no tab content is selected.
        /// </summary>
        private TreeView GetSelectedTreeView()
        {
            if (tcConfigurations.SelectedContent != null)
                return ((tcConfigurations.SelectedContent as ConfigurationTreeControl).tvConfiguration);

            return null;
        }

        /// <summary>
        /// Picks the tab by its position in tcConfigurations.Items, not by the current selection,
        /// so callers can reach trees that are not in view.
        /// </summary>
        private TreeView GetTreeViewByIndex(int index)
        {
            return (((TabItem)tcConfigurations.Items[index]).Content as ConfigurationTreeControl).tvConfiguration;
        }

        private object GetItemsSourceByIndex(int index)
        {
            return GetTreeViewByIndex(index).ItemsSource;
        }

        /// <summary>
        /// Only the first selected item counts. The climb is fixed by the hierarchy Configuration
        /// &gt; Device &gt; Object &gt; DataValue, so a data value walks up three Parent links and
        /// a device one. Any other view model type, or an empty selection, gives null.
        /// </summary>
        private ConfigurationViewModel GetSelectedConfiguration()
        {
            ConfigurationViewModel selectedConfiguration = null;
            if (_selectedItems != null && _selectedItems.Count > 0)
            {
                ViewModel viewModel = _selectedItems[0];
                if (viewModel is ConfigurationViewModel)
                {
                    selectedConfiguration = viewModel as ConfigurationViewModel;
                }
                else if (viewModel is DeviceViewModel)
                {
                    selectedConfiguration = (viewModel as DeviceViewModel).Parent as ConfigurationViewModel;
                }
                else if (viewModel is ObjectViewModel)
                {
                    selectedConfiguration = ((viewModel as ObjectViewModel).Parent as DeviceViewModel).Parent as ConfigurationViewModel;
                }
                else if (viewModel is DataValueViewModel)
                {
                    selectedConfiguration = (((viewModel as DataValueViewModel).Parent as ObjectViewModel).Parent as DeviceViewModel).Parent as ConfigurationViewModel;
                }
            }
            return selectedConfiguration;
        }

        /// <summary>
        /// Finds the configuration whose GUIDStr matches the given string exactly. If no
        /// configuration matches, the null-conditional makes configXmlnode null and the method
        /// returns Guid.Empty.
        /// </summary>
        private Guid GetSourceProtocolGuid(string configurationGuid)
        {
            XmlNode configXmlnode = _viewModel.ConfigViewModels.FirstOrDefault(c => !String.IsNullOrWhiteSpace(c.GUIDStr) && c.GUIDStr.ToString().Equals(configurationGuid))?
                                           .XMLNode.ChildNodes[1];
            if (configXmlnode != null)
            {
                // Find source protocol:
                foreach (XmlNode node in configXmlnode.ChildNodes)
                {
                    if (node.Name.Equals("SourceProtocols"))
                    {
                        // Only the first Guid found under the first protocol entry that has one is
                        // returned, so a configuration with several source protocols yields just
                        // one of them.
                        foreach (var protocol in node.ChildNodes)
                        {
                            foreach (XmlNode grandChildNode in ((XmlNode)protocol).ChildNodes)
                            {
                                if (grandChildNode.Name.Equals("Guid"))
                                    return Guid.Parse(grandChildNode.InnerText);
                            }
                        }
                    }
                }
            }

            return Guid.Empty;
        }

        private string GetSelectedConfigurationGuidStr()
        {
            var selectedConfig = GetSelectedConfiguration();
            return selectedConfig?.GUIDStr;
        }

        /// <summary>
        /// Guid.Empty covers both cases: nothing is selected, or the selected configuration has no
        /// GUID string.
        /// </summary>
        private Guid GetSelectedSourceProtocolGuid()
        {
            string selectedConfigGuid = GetSelectedConfigurationGuidStr();
            if (String.IsNullOrWhiteSpace(selectedConfigGuid))
                return Guid.Empty;

            return GetSourceProtocolGuid(selectedConfigGuid);
        }

        /// <summary>
        /// The dictionary is keyed by protocol GUID with the protocol type as value, so the search
        /// runs on values and returns the key. If no protocol has the requested type,
        /// FirstOrDefault returns a default pair whose Key is null, so the result is null and not
        /// string.Empty.
        /// </summary>
        private string GetActiveSourceProtocolGuidStr(string protocolType)
        {
            Dictionary<string, string> protocolTypesAndGuids = GetActiveConfigurationProtocolTypesAndGuids("SourceProtocols");
            if (protocolTypesAndGuids != null)
                return protocolTypesAndGuids.FirstOrDefault(x => x.Value == protocolType).Key;

            return string.Empty;
        }

        /// <summary>
        /// Builds a GUID-to-type map of the ProtocolConfiguration entries under the named section
        /// (for example "SourceProtocols" or "DestinationProtocols") of the active configuration.
        /// Returns an empty dictionary, never null, when there is no active configuration.
        /// </summary>
        private Dictionary<string, string> GetActiveConfigurationProtocolTypesAndGuids(string xmlNodeName)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            ConfigurationViewModel activeConfig = _viewModel.ConfigViewModels.FirstOrDefault(x => x.IsActiveConfiguration);

            if (activeConfig != null && activeConfig.XMLNode != null)
                foreach (XmlNode child in activeConfig.XMLNode.ChildNodes[1].ChildNodes)
                    if (child.Name.Equals(xmlNodeName))
                        foreach (XmlNode protocolNode in child.ChildNodes)
                        {
                            if (protocolNode.Name.Equals("ProtocolConfiguration"))
                            {
                                string protocolGuid = string.Empty;
                                string protocolType = string.Empty;
                                foreach (XmlNode node in protocolNode.ChildNodes)
                                {
                                    if (node.Name.Equals("Guid"))
                                    {
                                        protocolGuid = node.InnerText;
                                    }
                                    else if (node.Name.Equals("ProtocolType"))
                                    {
                                        protocolType = node.InnerText;
                                    }
                                }
                                // An entry without a Guid element is stored under the empty
                                // string. Dictionary.Add throws an ArgumentException if two
                                // entries share a key, for example two entries that both lack a
                                // Guid.
                                result.Add(protocolGuid, protocolType);
                            }
                        }

            return result;
        }

        /// <summary>
        /// Same scan as GetActiveConfigurationProtocolTypesAndGuids, but it starts from the
        /// configuration found through the current tree selection instead of the active flag.
        /// </summary>
        private Dictionary<string, string> GetSelectedProtocolTypesAndGuids(string xmlNodeName)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            ConfigurationViewModel selectedConfig = GetSelectedConfiguration();

            if (selectedConfig?.XMLNode != null)
                foreach (XmlNode child in selectedConfig.XMLNode.ChildNodes[1].ChildNodes)
                    if (child.Name.Equals(xmlNodeName))
                        foreach (XmlNode protocolNode in child.ChildNodes)
                        {
                            if (protocolNode.Name.Equals("ProtocolConfiguration"))
                            {
                                string protocolGuid = string.Empty;
                                string protocolType = string.Empty;
                                foreach (XmlNode node in protocolNode.ChildNodes)
                                {
                                    if (node.Name.Equals("Guid"))
                                    {
                                        protocolGuid = node.InnerText;
                                    }
                                    else if (node.Name.Equals("ProtocolType"))
                                    {
                                        protocolType = node.InnerText;
                                    }
                                }
                                result.Add(protocolGuid, protocolType);
                            }
                        }

            return result;
        }

        /// <summary>
        /// Keeps a single search window. Handlers are attached only when the window is created, so
        /// showing it again does not subscribe them twice.
        /// </summary>
        private void StartTextSearch()
        {
            if (_searchWindow == null)
            {
                _searchWindow = new SearchWindow(this, Icon, DataContext as BaseViewModelContainer);
                _searchWindow.Closed += SearchWindow_Closed;
                _searchWindow.ReloadRequiredEvent += ReloadRequiredEvent;
            }
            _searchWindow.Show();
        }

        /// <summary>
        /// The sender is ignored. The event args must be SearchWindow.ReloadRequiredEventArgs or
        /// the cast throws. Sub-items are reloaded under the given parent in the selected
        /// configuration before the search window refreshes its selection, so the selection can
        /// find the reloaded items.
        /// </summary>
        private void ReloadRequiredEvent(object sender, EventArgs e)
        {
            var requiredEventArgs = (SearchWindow.ReloadRequiredEventArgs)e;
            LoadSubItems(requiredEventArgs.ParentIdentifier, GetSelectedConfigurationGuidStr());
            _searchWindow.UpdateSelection(true);
        }

        /// <summary>
        /// Does nothing while the application is locked. Otherwise it runs three groups of blocking
        /// HTTP calls on the thread pool. The first is for the BACnetClient source protocol, the
        /// second is one call for each active destination protocol, and the last is for the start
        /// time of the active configuration. Exceptions are handed to HandleException.
        /// </summary>
        private void GetCommunicationStatistics()
        {
            if (_applicationIsLocked)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                Dictionary<string, string> activeSourceProtocols = GetActiveConfigurationProtocolTypesAndGuids("SourceProtocols");
                Dictionary<string, string> activeDestinationProtocols = GetActiveConfigurationProtocolTypesAndGuids("DestinationProtocols");
                string protocolGuid = string.Empty;
                // If no BACnetClient source protocol exists, protocolGuid stays empty and the
                // request URL ends in "getcommunicationstatistic/" with no id.
                if (activeSourceProtocols.Values.Contains("BACnetClient"))
                {
                    var protocolKvp = activeSourceProtocols.FirstOrDefault(p => p.Value.Equals("BACnetClient"));
                    protocolGuid = protocolKvp.Key;
                }

                HttpResponseMessage response = _client.GetAsync(_address + _cmd + "getcommunicationstatistic/" + protocolGuid).Result;
                Dictionary<string, Dictionary<string, string>> result = null;
                List<KeyValuePair<string, string>> clientDeviceStatistic = new List<KeyValuePair<string, string>>();
                List<KeyValuePair<string, string>> clientTopCovCounter = new List<KeyValuePair<string, string>>();
                if (response.IsSuccessStatusCode)
                {
                    // The response is read as a map of section name to name/value pairs. Only the
                    // "DeviceErrors" and "TopCov" sections are copied for the client; other
                    // sections are ignored.
                    result = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                        foreach (KeyValuePair<string, Dictionary<string, string>> dictValue in result)
                        {
                            if (dictValue.Key.Equals("DeviceErrors"))
                            {
                                foreach (KeyValuePair<string, string> item in dictValue.Value)
                                {
                                    clientDeviceStatistic.Add(new KeyValuePair<string, string>(item.Key, item.Value));
                                }
                            }
                            else if (dictValue.Key.Equals("TopCov"))
                            {
                                foreach (KeyValuePair<string, string> item in dictValue.Value)
                                {
                                    clientTopCovCounter.Add(new KeyValuePair<string, string>(item.Key, item.Value));
                                }
                            }
                        }
                }

                List<KeyValuePair<string, string>> serverStatistic = new List<KeyValuePair<string, string>>();
                // Pairs from every destination protocol's "CommunicationStatistic" section go into
                // one flat list. A failed response for one protocol just adds nothing for it.
                foreach (string destinationProtocolGuid in activeDestinationProtocols.Keys)
                {

                    response = _client.GetAsync(_address + _cmd + "getcommunicationstatistic/" + destinationProtocolGuid).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        result = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(response.Content.ReadAsStringAsync().Result);
                        if (result != null)
                            foreach (KeyValuePair<string, Dictionary<string, string>> dictValue in result)
                            {
                                if (dictValue.Key.Equals("CommunicationStatistic"))
                                {
                                    foreach (KeyValuePair<string, string> item in dictValue.Value)
                                    {
                                        serverStatistic.Add(new KeyValuePair<string, string>(item.Key, item.Value));
                                    }
                                }
                            }
                    }
                }

                // The variable is reused here to hold the active configuration's GUID, because the
                // start-time endpoint is queried by configuration, not by protocol.
                protocolGuid = GetActiveConfigurationGuidString();
                response = _client.GetAsync(_address + _cmd + "getcommunicationstarttime/" + protocolGuid).Result;

                if (response.IsSuccessStatusCode)
                {
                    string s = JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result);
                    // The controls are updated only when the start-time request succeeds. In that
                    // case both the client and server statistics are handed over together on the
                    // UI thread, even if some of the earlier requests failed and left their lists
                    // empty.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        commStatisticsControl.InitializeBACnetClientStatistics(s, clientDeviceStatistic, clientTopCovCounter);
                        commStatisticsControl.InitializeOPCServerStatistics(serverStatistic);
                    }));
                }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            });
        }

        /// <summary>
        /// Stops before showing any dialog if ValidateDeviceIDRange rejects the selected
        /// configuration. The device search range starts from the last values saved in the
        /// application settings. New range values are saved only when the user confirms the dialog.
        /// </summary>
        private void StartNetworkScan()
        {
            // Get selected device if given:
            ConfigurationViewModel selConfig = GetSelectedConfiguration();

            // Check device id range for the selected device:
            var idConflict = !ValidateDeviceIDRange(selConfig);
            if (idConflict)
                return;

            // Collect device IDs to skip:
            var deviceIdsToSkip = selConfig?.Devices.Select(d => d.Identifier).ToList();

            DeviceSearchWindow searchWindow = new DeviceSearchWindow(_client, Properties.Settings.Default.SearchFrom, Properties.Settings.Default.SearchTo, Properties.Settings.Default.SearchAll, deviceIdsToSkip);
            searchWindow.Owner = this;

            if (searchWindow.ShowDialog() == true)
            {
                Properties.Settings.Default.SearchFrom = searchWindow.SearchFromId;
                Properties.Settings.Default.SearchTo = searchWindow.SearchToId;
                Properties.Settings.Default.SearchAll = searchWindow.SearchAll;
                Properties.Settings.Default.Save();

                List<string> selectedDevices = searchWindow.SelectedDevices;
                ExtendConfiguration(selectedDevices);
            }
        }

        /// <summary>
        /// Asks the service to add the given BACnet devices to the selected configuration. The
        /// caller's list is changed in place: IDs already present are removed.
        /// _extendConfigurationItems refers to the same list, so it sees that trimming too.
        /// </summary>
        private void ExtendConfiguration(List<string> devicesIDs)
        {
            // Extend existing configuration:
            ConfigurationViewModel selectedConig = GetSelectedConfiguration();

            _extendConfigurationItems = devicesIDs;

            var deletedDevices = selectedConig?.Devices.Where(d => d.State == EItemState.Deleted);
            if (deletedDevices != null && deletedDevices.Count() > 0)
            {
                // Restore all deleted devices with same Id to prevent an error:
                foreach (var device in deletedDevices)
                {
                    // A device that was marked Deleted but is requested again is set back to New,
                    // down through its objects and data values. Example: requested IDs are 10, 11
                    // and 12, and device 11 is Deleted. Device 11 and its children become New.
                    if (devicesIDs.Contains(device.Identifier))
                    {
                        device.State = EItemState.New;
                        foreach (var obj in device.Objects)
                        {
                            obj.State = EItemState.New;
                            foreach (var dataValue in obj.DataValues)
                            {
                                dataValue.State = EItemState.New;
                            }
                        }
                    }
                }
            }

            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();

            keyValuePairs.Add(new KeyValuePair<string, string>("SourceProtocol", "BACnetClient"));
            BaseViewModelContainer container = DataContext as BaseViewModelContainer;
            if (container.ConfigViewModels != null
                && container.ConfigViewModels.Count > 0)
            {
                // The loop runs backwards so that removing an entry does not shift the next index
                // to be checked. Restored devices still exist in the configuration, so they are
                // dropped here as well. In the example above, only 10 and 12 are sent.
                for (int i = devicesIDs.Count - 1; i >= 0; i--)
                {
                    string deviceId = devicesIDs[i];
                    var deviceExists = selectedConig?.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceId));
                    if (deviceExists != null)
                    {
                        // Remove from list:
                        devicesIDs.Remove(deviceId);
                    }
                }
            }

            // A list of pairs is used instead of a dictionary because keys such as
            // DestinationProtocol and DeviceId repeat. Newtonsoft serializes each pair as an
            // object with Key and Value fields.
            keyValuePairs.Add(new KeyValuePair<string, string>("ConfigurationGuid", GetSelectedConfigurationGuidStr()));
            foreach (KeyValuePair<string, string> item in GetSelectedProtocolTypesAndGuids("DestinationProtocols"))
            {
                keyValuePairs.Add(new KeyValuePair<string, string>("DestinationProtocol", item.Value));
            }
            foreach (string id in devicesIDs)
            {
                keyValuePairs.Add(new KeyValuePair<string, string>("DeviceId", id));
            }

            var extendConfigurationParamsJSon = JsonConvert.SerializeObject(keyValuePairs);
            var extendConfigurationParams = new StringContent(extendConfigurationParamsJSon, Encoding.UTF8, "application/json");

            StartWait(Strings.StrCreateConfigWait);
            Thread createConfigurationThread = new Thread(() =>
            {
                try
                {
                    var response = _client.PostAsync(_address + _cmd + "extendConfiguration/", extendConfigurationParams).Result;
                    // A failed status is reported, but the code does not stop there: the wait
                    // indicator is cleared and the response content is still passed on to
                    // AddDevicesToViewModel.
                    if (!response.IsSuccessStatusCode)
                    {
                        HandleResponseError(Strings.StrErrorCreateConfiguration, response.ReasonPhrase);
                    }

                    StopWait();

                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AddDevicesToViewModel(response.Content, true);
                    }));
                }
                catch (Exception ex)
                {
                    // An AggregateException that wraps a TaskCanceledException, as a cancelled or
                    // timed-out HttpClient request raises through .Result, is ignored. Every other
                    // exception is reported and the wait indicator is cleared.
                    if (!(ex is AggregateException && ex.InnerException != null && ex.InnerException is TaskCanceledException))
                    {
                        HandleException(ex);
                        StopWait();
                    }
                }
            });
            createConfigurationThread.Start();
        }

        /// <summary>
        /// Asks the service to add the given object IDs under one parent device of the selected
        /// configuration. The object list is kept in _extendConfigurationItems.
        /// </summary>
        private void ExtendDevice(List<string> objectIDs, string parentDeviceID)
        {
            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();
            keyValuePairs.Add(new KeyValuePair<string, string>("SourceProtocol", "BACnetClient"));
            _extendConfigurationItems = objectIDs;
            var configGuid = GetSelectedConfigurationGuidStr();
            keyValuePairs.Add(new KeyValuePair<string, string>("ConfigurationGuid", configGuid));
            keyValuePairs.Add(new KeyValuePair<string, string>("SourceProtocol", "BACnetClient"));
            keyValuePairs.Add(new KeyValuePair<string, string>("ParentDeviceID", parentDeviceID));
            // Each requested object becomes its own "ObjectID" pair, so the payload keeps the
            // order of the list.
            foreach (string id in objectIDs)
            {
                keyValuePairs.Add(new KeyValuePair<string, string>("ObjectID", id));
            }

            var extendDeviceParamsJSon = JsonConvert.SerializeObject(keyValuePairs);
            var extendDeviceParams = new StringContent(extendDeviceParamsJSon, Encoding.UTF8, "application/json");

            StartWait(Strings.StrCreateConfigWait);
            Thread extendDeviceThread = new Thread(() =>
            {
                try
                {
                    var response = _client.PostAsync(_address + _cmd + "extendDevice/", extendDeviceParams).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        HandleResponseError(Strings.StrErrorCreateConfiguration, response.ReasonPhrase);
                    }

                    StopWait();
                    // The response content is passed with false, where ExtendConfiguration passes
                    // true for devices. This call runs on the worker thread.
                    AddDevicesToViewModel(response.Content, false);
                }
                catch (Exception ex)
                {
                    if (!(ex is AggregateException && ex.InnerException != null && ex.InnerException is TaskCanceledException))
                    {
                        HandleException(ex);
                        StopWait();
                    }
                }
            });
            extendDeviceThread.Start();
        }

        /// <summary>
        /// Returns without doing anything if the user cancels the file path prompt. Otherwise it
        /// asks which OPC server types to create. Either, both or neither destination may be added,
        /// so the payload can hold zero, one or two DestinationProtocol pairs.
        /// </summary>
        private void CreateNewConfiguration()
        {
            string configurationPath = GetNewConfigurationFilePath();
            if (configurationPath == null)
                return;

            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();
            keyValuePairs.Add(new KeyValuePair<string, string>("SourceProtocol", "BACnetClient"));

            var dlg = new SelectServerTypeWindow(this, Global.DefaultTitle, Strings.StrSelectServerTypeWindowText, true, false);
            dlg.ShowDialog();
            if (dlg.UA_Selected)
                keyValuePairs.Add(new KeyValuePair<string, string>("DestinationProtocol", "OPCUAServer"));

            if (dlg.DA_Selected)
                keyValuePairs.Add(new KeyValuePair<string, string>("DestinationProtocol", "OPCDAServer"));

            keyValuePairs.Add(new KeyValuePair<string, string>("configurationfilepath", configurationPath));

            //save config path for future use
            SaveLastConfigurationPath(Path.GetDirectoryName(configurationPath));

            //replace the inactive configuration with the active one to prevent the service from overhead while starting
            var activeConfigurationViewModel =
                _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration == false);
            // When a configuration whose IsActiveConfiguration flag is false exists, its GUID is
            // sent under "activeconfigurationtoreplaceguid".
            if (activeConfigurationViewModel != null)
                keyValuePairs.Add(new KeyValuePair<string, string>("activeconfigurationtoreplaceguid",
                    activeConfigurationViewModel.GUIDStr));
            else //if the configuration CAN NOT be replaced (e.g. because ther are no other configurations), just remove it from view
                _viewModel.ConfigViewModels.Remove(activeConfigurationViewModel);

            // The new path is saved before the request is made. The completion handler reloads the
            // file from this setting, not from the local variable.
            Properties.Settings.Default.LastWorkingConfiguration = configurationPath;
            Properties.Settings.Default.Save();

            var parametersJSon = JsonConvert.SerializeObject(keyValuePairs);
            var parameters = new StringContent(parametersJSon, Encoding.UTF8, "application/json");

            StartWait(Strings.StrCreateConfigWait);
            Thread createConfigurationThread = new Thread(() =>
            {
                try
                {
                    var response = _client.PostAsync(_address + _cmd + "createdefaultconfiguration/", parameters).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        HandleResponseError(Strings.StrErrorCreateConfiguration, response.ReasonPhrase);
                    }
                    StopWait();
                    // The reload is queued on the UI thread even after a failed response, because
                    // only exceptions skip this step.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        LoadConfigurationFile(Properties.Settings.Default.LastWorkingConfiguration);
                    }));
                }
                catch (Exception ex)
                {
                    if (!(ex is AggregateException && ex.InnerException != null && ex.InnerException is TaskCanceledException))
                    {
                        HandleException(ex);
                        StopWait();
                    }
                }
            });
            createConfigurationThread.Start();
        }

        /// <summary>
        /// Checks if there are changed and untransferred items in the configuration.
        /// </summary>
        /// <param name="configModel">The configuration model in wich shall be checked.</param>
        /// <returns>False if no changes, dismissed or transferred, but true if saving process gets aborted.</returns>
        private bool CheckChangesToBeTransferred(ConfigurationViewModel configModel)
        {
            // Each count comes from the helpers below, which leave out children whose parent
            // already has the same state. A new device therefore counts once, not once more for
            // each of its objects.
            List<DeviceViewModel> newDevices = GetDevicesPerState(EItemState.New, configModel);
            List<DeviceViewModel> deletedDevices = GetDevicesPerState(EItemState.Deleted, configModel);
            List<ObjectViewModel> newObjects = GetObjectsPerState(EItemState.New, configModel);
            List<ObjectViewModel> deletedObjects = GetObjectsPerState(EItemState.Deleted, configModel);
            List<DataValueViewModel> newDataValues = GetDataValuesPerState(EItemState.New, configModel);
            List<DataValueViewModel> deletedDataValues = GetDataValuesPerState(EItemState.Deleted, configModel);

            // Get changed device settings for transferring:
            List<KeyValuePair<string, string>> changedDeviceSettings = configModel.GetChangedDeviceSettings();

            // Each kind of change with a non-zero count adds one line. Example: two new devices
            // and one deleted object give two lines, built from NewDeviceTemplate with 2 and
            // DeletedObjectsTemplate with 1. Empty text means nothing is pending and no prompt is
            // shown.
            string changedItems = string.Empty;

            //concat changed items and create statistic message
            if (configModel.ChangedProtocolSettings.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.StrChangedProtocolSettingsTemplate,
                                    configModel.ChangedProtocolSettings.Count);
            if (changedDeviceSettings.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.StrChangedDeviceSettingsTemplate,
                                    changedDeviceSettings.Count);
            if (newDevices.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.NewDeviceTemplate,
                                    newDevices.Count);

            if (deletedDevices.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.DeletedDeviceTemplate,
                                    deletedDevices.Count);

            if (newObjects.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.NewObjectsTemplate,
                                    newObjects.Count);

            if (deletedObjects.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.DeletedObjectsTemplate,
                                    deletedObjects.Count);

            if (newDataValues.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.NewDataValueTemplate,
                                    newDataValues.Count);

            if (deletedDataValues.Count > 0)
                changedItems += Environment.NewLine
                                + string.Format(Strings.DeletedDataValueTemplate,
                                    deletedDataValues.Count);

            if (!String.IsNullOrWhiteSpace(changedItems))
            {
                // Yes transfers and returns false, so saving goes on. Cancel returns true, so
                // saving stops. No falls through to false without transferring anything.
                MessageBoxResult saveConfirm =
                    MessageBox.Show(
                        string.Format(Strings.ChangedAndUntransferredItemsTemplate,
                        configModel.FileName,
                        changedItems,
                        Environment.NewLine),
                        Global.DefaultTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                //transfer changes to service
                if (saveConfirm == MessageBoxResult.Yes)
                {
                    TransferConfigurationElementsToService(configModel);
                    return false;
                }

                //stop the saving process
                if (saveConfirm == MessageBoxResult.Cancel)
                    return true;
            }

            //no changes to transfer, continue saving
            return false;
        }

        /// <summary>
        /// Checks if the provided config has unsaved items.
        /// </summary>
        /// <param name="configModel">The view model of the config to check.</param>
        /// <param name="hasChangesReturnValue">This return value indicates if the specified configuration has unsaved changes or items.</param>
        /// <returns>Whether assume that the specific config should be saved.</returns>
        private bool AskForSaveUnsavedChangesConfirmed(ConfigurationViewModel configModel, out bool hasChangesReturnValue)
        {
            // Only item states are checked here. Changed protocol or device settings, which
            // CheckChangesToBeTransferred also reports, do not count as unsaved changes in this
            // method.
            List<DeviceViewModel> newDevices = GetDevicesPerState(EItemState.New, configModel);
            List<DeviceViewModel> deletedDevices = GetDevicesPerState(EItemState.Deleted, configModel);
            List<ObjectViewModel> newObjects = GetObjectsPerState(EItemState.New, configModel);
            List<ObjectViewModel> deletedObjects = GetObjectsPerState(EItemState.Deleted, configModel);
            List<DataValueViewModel> newDataValues = GetDataValuesPerState(EItemState.New, configModel);
            List<DataValueViewModel> deletedDataValues = GetDataValuesPerState(EItemState.Deleted, configModel);

            var hasChanges = (
                newDevices.Count > 0 ||
                deletedDevices.Count > 0 ||
                newObjects.Count > 0 ||
                deletedObjects.Count > 0 ||
                newDataValues.Count > 0 ||
                deletedDataValues.Count > 0);

            hasChangesReturnValue = hasChanges;

            // The method returns true only when the user answers Yes. No and Cancel both return
            // false. The out value tells the caller whether a prompt was needed at all.
            if (hasChanges)
            {
                //if changes can accrue show question, otherwise save without asking
                if (MessageBox.Show(Strings.StrAskForSaveBeforeContinue, Strings.StrSaveAs,
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a list of devices from a config by state.
        /// </summary>
        /// <param name="state">The state of the device.</param>
        /// <param name="configModel">The config to search in.</param>
        /// <returns></returns>
        private List<DeviceViewModel> GetDevicesPerState(EItemState state, ConfigurationViewModel configModel)
        {
            // A null configModel makes the Where argument null, and List.AddRange throws
            // ArgumentNullException for a null collection.
            var devicesPerState = new List<DeviceViewModel>();
            devicesPerState.AddRange(configModel?.Devices.Where(d => d.State == state));

            return devicesPerState;
        }

        /// <summary>
        /// Gets a list of objects from a config by state.
        /// </summary>
        /// <param name="state">The state of the objects.</param>
        /// <param name="configModel">The config to search in.</param>
        /// <returns></returns>
        private List<ObjectViewModel> GetObjectsPerState(EItemState state, ConfigurationViewModel configModel)
        {
            List<ObjectViewModel> objectsPerState = new List<ObjectViewModel>();
            // Returns an empty list unless DataContext is a BaseViewModelContainer. Example for
            // state New: a device that is itself New is skipped, because saving it covers its
            // objects. A device in any other state adds only its New objects.
            if (DataContext is BaseViewModelContainer container)
                foreach (DeviceViewModel device in configModel?.Devices)
                {
                    //don't list objects of devices with different state so they won't be saved twice
                    if (device.State != state)
                        objectsPerState.AddRange(device.Objects.Where(d => d.State == state));
                }

            return objectsPerState;
        }

        /// <summary>
        /// Gets a list of data values from a config by state.
        /// </summary>
        /// <param name="state">The state of the data values.</param>
        /// <param name="configModel">The config to search in.</param>
        /// <returns></returns>
        private List<DataValueViewModel> GetDataValuesPerState(EItemState state, ConfigurationViewModel configModel)
        {
            List<DataValueViewModel> dataValuesPerState = new List<DataValueViewModel>();
            // Same guard as GetObjectsPerState, but the filter checks the object's state, not the
            // device's. Data values are collected whenever their object's state differs from the
            // requested one, whatever the device's state is.
            if (DataContext is BaseViewModelContainer container)
                foreach (DeviceViewModel device in configModel?.Devices)
                {
                    foreach (ObjectViewModel obj in device.Objects)
                    {
                        //don't list data values of devices with different state so they won't be saved twice
                        if (obj.State != state)
                            dataValuesPerState.AddRange(obj.DataValues.Where(d => d.State == state));
                    }
                }

            return dataValuesPerState;
        }

        /// <summary>Set <see cref="ViewModel.State">.State</see> property for all parent items.</summary>
        /// <param name="model">The <see cref="ViewModel">view model</see> item which
        /// parents will be updated by changing their state too.</param>
        /// <param name="state">The new state.</param>
        private void SetStateForAllParents(ViewModel model, EItemState state)
        {
            ViewModel parent = model.Parent;
            while (parent != null)
            {
                parent.State = state;
                parent = parent.Parent;
            }
        }

        #endregion
    }
}
