/*
 * Pushes pending edits of a configuration tree to the gateway service over HTTP and handles
 * related admin tasks from the main window. TransferConfigurationElementsToService gathers new and
 * deleted devices, objects and data values, plus changed protocol and device settings. It sends
 * them in a fixed order through the Transfer* helpers, asks the service to save, updates COV
 * registrations, and then marks items Actual and removes deleted ones from the tree. The transfer
 * helpers post a JSON list of key/value pairs to an endpoint built from _address and _cmd, block
 * on .Result, and return error text that the caller concatenates. Other methods unregister COV for
 * the active configuration, read one value by triggering a read and then fetching it, remember the
 * last folder, and sort the tree before persisting the order on the service.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;
using System.Windows;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using Newtonsoft.Json;
using Microsoft.Win32;
using WindowsGatewayAdmin.Properties;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Net.NetworkInformation;

namespace WindowsGatewayAdmin
{
    public partial class MainWindow : Window
    {
        #region private functions
/// <summary>
/// Runs on the caller's thread and blocks on every HTTP call. The send order is: new elements,
/// protocol settings, device settings, deleted elements, then save. All error texts are combined
/// into a single dialog, and local tree cleanup runs afterwards in its own try block, so it still
/// happens after a transfer failure.
/// </summary>
private void TransferConfigurationElementsToService(ConfigurationViewModel configModel)
        {
            //Collect elements to transfer
            List<DeviceViewModel> newDevices = GetDevicesPerState(EItemState.New, configModel);
            List<ObjectViewModel> newObjects = GetObjectsPerState(EItemState.New, configModel);
            List<DataValueViewModel> newDataValues = GetDataValuesPerState(EItemState.New, configModel);

            List<DeviceViewModel> deletedDevices = GetDevicesPerState(EItemState.Deleted, configModel);
            List<ObjectViewModel> deletedObjects = GetObjectsPerState(EItemState.Deleted, configModel);
            List<DataValueViewModel> deletedDataValues = GetDataValuesPerState(EItemState.Deleted, configModel);

            // Collect changed settings

            List<KeyValuePair<string, string>> changedProtocolSettings = configModel?.ChangedProtocolSettings;
            // Each device's changed settings are copied into a new list. The transferred snapshot
            // is therefore separate from the device's own collection, which
            // ClearChangedDeviceSettings empties once the transfer is done.
            List<ChangedDeviceSettingsInfo> changedDeviceSettingsList = new List<ChangedDeviceSettingsInfo>();
            foreach (DeviceViewModel device in configModel?.Devices)
            {
                if (device.ChangedDeviceSettings != null && device.ChangedDeviceSettings.Count > 0)
                {
                    changedDeviceSettingsList.Add(new ChangedDeviceSettingsInfo()
                    {
                        Identifier = device.Identifier,
                        ChangedDeviceSettings =
                            new List<KeyValuePair<string, string>>(device.ChangedDeviceSettings)
                    });
                }
            }

            // COV registrations change only when the COV view toggle is on and the selected
            // configuration is the active one; otherwise the identifier lists built below are not
            // used.
            bool transferCov = btnCovView.IsChecked.Value && GetSelectedConfiguration().IsActiveConfiguration;
            string activeChannelGuid = GetActiveConfigurationGuidString();
            string activeProtocolGuid = GetSelectedSourceProtocolGuid().ToString();

            // Builds "<Identifier>;PROP_PRESENT_VALUE" keys for added objects and for every object
            // of added devices, so an object "X" becomes "X;PROP_PRESENT_VALUE". Only objects
            // whose parent is expanded in the tree are registered.
            List<string> updatedCovObjects = new List<string>();
            List<ObjectViewModel> objectList = new List<ObjectViewModel>();
            foreach (ObservableCollection<ObjectViewModel> objVms in
                newDevices.Select(d => d.Objects))
            {
                objectList.AddRange(objVms);
            }
            foreach (ObjectViewModel objVm in newObjects.Concat(objectList))
            {
                if (string.IsNullOrWhiteSpace(objVm.Identifier) == false && objVm.Parent.IsExpanded)
                {
                    updatedCovObjects.Add(objVm.Identifier + ";PROP_PRESENT_VALUE");
                }
            }

            // The removal list skips the expansion check: every deleted object, or object of a
            // deleted device, with a non-blank identifier is unregistered. objectList is cleared
            // and reused for this second pass.
            List<string> updatedCovObjectsDeleted = new List<string>();
            objectList.Clear();
            foreach (ObservableCollection<ObjectViewModel> objVms in
                deletedDevices.Select(d => d.Objects))
            {
                objectList.AddRange(objVms);
            }
            foreach (ObjectViewModel objVm in deletedObjects.Concat(objectList))
            {
                if (string.IsNullOrWhiteSpace(objVm.Identifier) == false)
                {
                    updatedCovObjectsDeleted.Add(objVm.Identifier + ";PROP_PRESENT_VALUE");
                }
            }

            // The wait cursor covers the blocking requests. The restore sits after the catch, so
            // it also runs when an exception was handled.
            Cursor oldCursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            try
            {
                #region Transfer all items
                string errMsg = string.Empty;
                // Keys of these dictionaries are used as protocol GUIDs and values as protocol
                // type names. guidForBacnetClient stays empty when no source protocol has the type
                // "BACnetClient", and that empty string is then sent as the protocol GUID.
                Dictionary<string, string> srcProt = configModel.GetProtocolTypesAndGuids("SourceProtocols");
                List<string> destProtGuids = configModel.GetProtocolTypesAndGuids("DestinationProtocols").Keys.ToList();
                string guidForBacnetClient = string.Empty;
                if (srcProt.Values.Contains("BACnetClient"))
                {
                    guidForBacnetClient = srcProt.FirstOrDefault(p => p.Value.Equals("BACnetClient")).Key;
                }
                // Posts the selected source and destination protocol selection before any element
                // is transferred.
                SaveOPCServerTypeSelection();

                // First transfer new elements
                errMsg += TransferNewElements(newDevices.ToList<ViewModel>().Concat(newObjects.ToList()).Concat(newDataValues).ToList(), configModel.GUIDStr, guidForBacnetClient, destProtGuids);

                // Then transfer updated protocol settings BEFORE device and address changes
                errMsg += TransferChangedProtocolSettings(changedProtocolSettings, configModel.GUIDStr, guidForBacnetClient);
                // Local protocol-setting changes are cleared right after the send, whether or not
                // the request reported an error.
                configModel.ClearChangedProtocolSettings();

                // Then transfer updated device settings
                errMsg += TransferChangedDeviceSettings(changedDeviceSettingsList, configModel.GUIDStr, guidForBacnetClient);

                // Then transfer all deleted items
                errMsg += TransferDeletedElements(deletedDevices.ToList<ViewModel>().Concat(deletedObjects).Concat(deletedDataValues).ToList(), configModel.GUIDStr, guidForBacnetClient, destProtGuids);

                // Saving is requested last, so the service writes a file that already contains all
                // the additions, setting changes and removals above.
                errMsg += RequestSaveConfiguration(configModel.GUIDStr, configModel.FilePath);

                // Added objects are registered for COV and deleted objects unregistered, using the
                // channel and protocol GUIDs captured before the transfer.
                if (transferCov)
                {
                    Global.MainWindowStateInformation.CovHelper.RegisterCov(updatedCovObjects, activeChannelGuid, activeProtocolGuid, GetType().Name);
                    Global.MainWindowStateInformation.CovHelper.UnRegisterCov(updatedCovObjectsDeleted, activeChannelGuid, activeProtocolGuid, GetType().Name);
                }
                if (string.IsNullOrWhiteSpace(errMsg) == false)
                {
                    HandleResponseError(Strings.StrErrorSaveConfig, errMsg);
                }
                #endregion //Transfer all items
            }
            catch (Exception exc)
            {
                HandleException(exc);
            }
            this.Cursor = oldCursor;

            // Local cleanup: configuration and devices become Actual, and deleted view models are
            // detached from their parents.
            if (configModel != null)
            {
                try
                {
                    configModel.State = EItemState.Actual;

                    // Data values that belong to a deleted object are dropped from the separate
                    // deletion list, so they are not passed to DeleteChild on their own in
                    // addition to their object.
                    foreach (ObservableCollection<DataValueViewModel> deletedDvs in deletedObjects.Select(o => o.DataValues))
                    {
                        deletedDvs.ToList().ForEach(d => { deletedDataValues.Remove(d); });
                    }
                    // Every device is reset, not only those with changes, and its changed-settings
                    // list is emptied.
                    foreach (DeviceViewModel device in configModel.Devices)
                    {
                        device.ClearChangedDeviceSettings();
                        device.State = EItemState.Actual;
                    }
                    // Objects of deleted devices are dropped from the object deletion list in the
                    // same way, leaving only their device to be deleted.
                    foreach (ObservableCollection<ObjectViewModel> deletedObjVms in deletedDevices.Select(d => d.Objects))
                    {
                        deletedObjVms.ToList().ForEach(o => { deletedObjects.Remove(o); });
                    }

                    // Then delete all deleted elements
                    foreach (DeviceViewModel device in deletedDevices)
                    {
                        ((ConfigurationViewModel)device.Parent).DeleteChild(device);
                    }
                    // Deletion runs top-down: devices first, then the remaining objects, then the
                    // remaining data values, each through its parent's DeleteChild.
                    foreach (ObjectViewModel o in deletedObjects)
                    {
                        ((DeviceViewModel)o.Parent).DeleteChild(o);
                    }
                    foreach (DataValueViewModel dv in deletedDataValues)
                    {
                        ((ObjectViewModel)dv.Parent).DeleteChild(dv);
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }
        /// <summary>
        /// Posts one list holding ChannelGuid, the GUID and type of the first selected source
        /// protocol, and a repeated ProtocolGuid/ProtocolType pair for each destination protocol.
        /// For example, two destinations give 3 + 4 = 7 pairs. At least one selected source
        /// protocol is required, because ElementAt(0) is used.
        /// </summary>
        private void SaveOPCServerTypeSelection()
        {
            Dictionary<string, string> destGuids = GetSelectedProtocolTypesAndGuids("DestinationProtocols");
            Dictionary<string, string> srcGuids = GetSelectedProtocolTypesAndGuids("SourceProtocols");
            string channelGuid = GetSelectedConfigurationGuidStr();
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            pairs.Add(new KeyValuePair<string, string>("ChannelGuid", channelGuid));
            pairs.Add(new KeyValuePair<string, string>("SourceProtocolGuid", srcGuids.Keys.ElementAt(0)));
            pairs.Add(new KeyValuePair<string, string>("SourceProtocolType", srcGuids[srcGuids.Keys.ElementAt(0)]));
            foreach (KeyValuePair<string, string> pair in destGuids)
            {
                pairs.Add(new KeyValuePair<string, string>("ProtocolGuid", pair.Key));
                pairs.Add(new KeyValuePair<string, string>("ProtocolType", pair.Value));
            }
            // A list of pairs is used instead of a dictionary so the repeated ProtocolGuid and
            // ProtocolType keys survive. Newtonsoft writes each pair as an object with Key and
            // Value.
            StringContent stringContent = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
            HttpResponseMessage response = _client.PostAsync(_address + _cmd + "SaveDestinationProtocolConfiguration/", stringContent).Result;
            if (response.IsSuccessStatusCode == false)
            {
                HandleResponseError(Strings.StrErrorSaveConfiguration, response.ReasonPhrase);
            }
            // Queued on the dispatcher, so the selected configuration is marked Actual after this
            // method returns, even when the request failed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                GetSelectedConfiguration().State = EItemState.Actual;
            }));
        }
        /// <summary>
        /// Pairs a device identifier with a copy of that device's changed settings for
        /// TransferChangedDeviceSettings.
        /// </summary>
        private class ChangedDeviceSettingsInfo
        {
            public string Identifier { get; set; }
            public List<KeyValuePair<string, string>> ChangedDeviceSettings { get; set; }
        }
        /// <summary>
        /// Sends one "addconfigurationelement" request per element, in list order (devices, then
        /// objects, then data values). A failure is recorded and the loop continues with the next
        /// element. The payload repeats "destinationprotocolguid" once for each destination
        /// protocol.
        /// </summary>
        private string TransferNewElements(List<ViewModel> newElements, string channelGuid, string sourceProtocolGuid, List<string> destProtGuids)
        {
            string errMsg = string.Empty;
            foreach (ViewModel vm in newElements)
            {
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                pairs.Add(new KeyValuePair<string, string>("channelguid", channelGuid));
                pairs.Add(new KeyValuePair<string, string>("sourceprotocolguid", sourceProtocolGuid));
                foreach (string destProtGuid in destProtGuids)
                {
                    pairs.Add(new KeyValuePair<string, string>("destinationprotocolguid", destProtGuid));
                }

                // Temporarily remove data values because nested objects produce json exception in c++
                if (vm is ObjectViewModel && vm.XMLNode != null)
                {
                    foreach (XmlNode objChildNode in vm.XMLNode?.ChildNodes)
                    {
                        if (objChildNode.Name.Equals("DataValues"))
                        {
                            objChildNode.RemoveAll();
                        }
                    }
                }

                // The XML node is converted to a JSON string by Newtonsoft and embedded as the
                // string value of the "xmldocument" pair.
                pairs.Add(new KeyValuePair<string, string>("xmldocument", JsonConvert.SerializeXmlNode(vm.XMLNode)));

                StringContent content = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
                HttpResponseMessage response = _client.PostAsync(_address + _cmd + "addconfigurationelement/", content).Result;
                // The error line names the element by its Identifier. For any other ViewModel type
                // the name part is empty.
                if (response.IsSuccessStatusCode == false)
                {
                    string msg = string.Empty;
                    if (vm is DeviceViewModel)
                    {
                        msg = ((DeviceViewModel)vm).Identifier;
                    }
                    else if (vm is ObjectViewModel)
                    {
                        msg = ((ObjectViewModel)vm).Identifier;
                    }
                    else if (vm is DataValueViewModel)
                    {
                        msg = ((DataValueViewModel)vm).Identifier;
                    }
                    errMsg += string.Format(Strings.ErrorTransferConfigItemTemplate, msg) + ": " + response.ReasonPhrase + Environment.NewLine;
                }
                else
                {
                    // On success, the sent element becomes Actual and its descendants are marked
                    // Actual too: two levels for a device (objects and their data values), one
                    // level for an object.
                    vm.State = EItemState.Actual;
                    if (vm is DeviceViewModel)
                    {
                        foreach (ObjectViewModel objVm in ((DeviceViewModel)vm).Objects)
                        {
                            objVm.State = EItemState.Actual;
                            foreach (DataValueViewModel dv in objVm.DataValues)
                            {
                                dv.State = EItemState.Actual;
                            }
                        }
                    }
                    else if (vm is ObjectViewModel)
                    {
                        foreach (DataValueViewModel dv in ((ObjectViewModel)vm).DataValues)
                        {
                            dv.State = EItemState.Actual;
                        }
                    }
                }
            }
            return errMsg;
        }

        /// <summary>
        /// All changed protocol settings go in a single request after the channel and protocol
        /// GUIDs. When the list is null or empty, the lifted comparison is false, nothing is sent
        /// and an empty string is returned.
        /// </summary>
        private string TransferChangedProtocolSettings(List<KeyValuePair<string, string>> changedProtocolSettings, string channelGuid, string sourceProtocolGuid)
        {
            string errMsg = string.Empty;
            if (changedProtocolSettings?.Count > 0)
            {
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("channelguid", channelGuid),
                    new KeyValuePair<string, string>("protocolguid", sourceProtocolGuid)
                };
                pairs.AddRange(changedProtocolSettings);
                StringContent content = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
                HttpResponseMessage response = _client.PostAsync(_address + _cmd + "changedprotocolsettings/", content).Result;
                if (response.IsSuccessStatusCode == false)
                {
                    errMsg = string.Format(Strings.ErrorTransferConfigItemTemplate, "Protocol settings") + ": " + response.ReasonPhrase + Environment.NewLine;
                }
            }
            return errMsg;
        }

        /// <summary>
        /// Sends one request per device, carrying "deviceid" followed by that device's changed
        /// key/value settings. Errors from several devices are appended in turn.
        /// </summary>
        private string TransferChangedDeviceSettings(List<ChangedDeviceSettingsInfo> changedDeviceSettingsList, string channelGuid, string sourceProtocolGuid)
        {
            string errMsg = string.Empty;
            foreach (ChangedDeviceSettingsInfo devInfo in changedDeviceSettingsList)
            {
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("channelguid", channelGuid),
                    new KeyValuePair<string, string>("protocolguid", sourceProtocolGuid),
                    new KeyValuePair<string, string>("deviceid", devInfo.Identifier)
                };
                pairs.AddRange(devInfo.ChangedDeviceSettings);

                StringContent content = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
                HttpResponseMessage response = _client.PostAsync(_address + _cmd + "changeddevicesettings/", content).Result;
                if (response.IsSuccessStatusCode == false)
                {
                    errMsg += string.Format(Strings.ErrorTransferConfigItemTemplate, "Device settings") + ": " + response.ReasonPhrase + Environment.NewLine;
                }
            }
            return errMsg;
        }

        /// <summary>
        /// Builds the same payload as TransferNewElements, but without stripping data values, and
        /// posts it to "removeconfigurationelement". On success the element and all its parents are
        /// set to Actual, so the tree no longer shows pending changes above it.
        /// </summary>
        private string TransferDeletedElements(List<ViewModel> deletedElements, string channelGuid, string sourceProtocolGuid, List<string> destProtGuids)
        {
            string errMsg = string.Empty;
            foreach (ViewModel vm in deletedElements)
            {
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                pairs.Add(new KeyValuePair<string, string>("channelguid", channelGuid));
                pairs.Add(new KeyValuePair<string, string>("sourceprotocolguid", sourceProtocolGuid));
                foreach (string destProtGuid in destProtGuids)
                {
                    pairs.Add(new KeyValuePair<string, string>("destinationprotocolguid", destProtGuid));
                }
                pairs.Add(new KeyValuePair<string, string>("xmldocument", JsonConvert.SerializeXmlNode(vm.XMLNode)));
                StringContent content = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
                HttpResponseMessage response = _client.PostAsync(_address + _cmd + "removeconfigurationelement/", content).Result;
                if (response.IsSuccessStatusCode == false)
                {
                    string msg = string.Empty;
                    if (vm is DeviceViewModel)
                    {
                        msg = ((DeviceViewModel)vm).Identifier;
                    }
                    else if (vm is ObjectViewModel)
                    {
                        msg = ((ObjectViewModel)vm).Identifier;
                    }
                    else if (vm is DataValueViewModel)
                    {
                        msg = ((DataValueViewModel)vm).Identifier;
                    }
                    errMsg += string.Format(Strings.ErrorTransferConfigItemTemplate, msg) + ": " + response.ReasonPhrase + Environment.NewLine;
                }
                else
                {
                    vm.State = EItemState.Actual;
                    SetStateForAllParents(vm, EItemState.Actual);
                }
            }
            return errMsg;
        }

        /// <summary>
        /// Asks the service to save the channel's configuration to filePath. The return is empty on
        /// success and one error line otherwise.
        /// </summary>
        private string RequestSaveConfiguration(string channelGuid, string filePath)
        {
            string errMsg = string.Empty;
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            pairs.Add(new KeyValuePair<string, string>("channelguid", channelGuid));
            pairs.Add(new KeyValuePair<string, string>("configurationfilepath", filePath));
            StringContent content = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
            HttpResponseMessage response = _client.PostAsync(_address + _cmd + "saveconfiguration/", content).Result;
            if (response.IsSuccessStatusCode == false)
            {
                errMsg += Strings.StrErrorSaveConfig + ": " + response.ReasonPhrase + Environment.NewLine;
            }
            return errMsg;
        }

        /// <summary>
        /// Does nothing when no COV helper exists.
        /// </summary>
        private void UnregisterAllCovRegistrations()
        {
            if (Global.MainWindowStateInformation.CovHelper != null)
            {
                // The value-change handler is detached first, so no further COV updates reach this
                // window's handler.
                Global.MainWindowStateInformation.CovHelper.CovValuesChangedEvent -= CovHelper_CovValuesChangedEvent;

                // unregister all
                List<string> identifierValueList = new List<string>();

                // Only objects of the active configuration are collected. Each one's displayed
                // PresentValue is set to null. With no active configuration the list stays empty
                // and UnRegisterCov is still called with it.
                ConfigurationViewModel activeConfigVm = _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration == true);
                if (activeConfigVm != null)
                {
                    foreach (DeviceViewModel device in activeConfigVm.Devices)
                    {
                        foreach (ObjectViewModel objVm in device.Objects)
                        {
                            identifierValueList.Add(objVm.Identifier + ";PROP_PRESENT_VALUE");

                            objVm.PresentValue = null;
                        }
                    }
                }
               

                string channelGuid = GetActiveConfigurationGuidString();
                string protocolGuid = GetSelectedSourceProtocolGuid().ToString();
                Global.MainWindowStateInformation.CovHelper.UnRegisterCov(identifierValueList, channelGuid, protocolGuid, GetType().Name);
            }
        }

        /// <summary>
        /// Uses two steps: a PUT asks the service to read the value, then after a fixed 500 ms
        /// pause a GET fetches the present value for the identifier. Returns the Value of the
        /// returned pair, or null when either request fails.
        /// </summary>
        private string ReadSingleDataValue(string identifier)
        {
            Guid activeChannelGuid = GetActiveConfigurationGuid();
            Guid activeProtocolGuid = GetSelectedSourceProtocolGuid();

            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            pairs.Add(new KeyValuePair<string, string>("ChannelGuid", activeChannelGuid.ToString()));
            pairs.Add(new KeyValuePair<string, string>("ProtocolGuid", activeProtocolGuid.ToString()));
            pairs.Add(new KeyValuePair<string, string>("Identifier", identifier));

            StringContent stringContent = new StringContent(JsonConvert.SerializeObject(pairs), Encoding.UTF8, "application/json");
            HttpResponseMessage response = _client.PutAsync(_address + _cmd + "readsingledatavalue/", stringContent).Result;
            if (response.IsSuccessStatusCode == true)
            {
                // now read it
                Thread.Sleep(500);
                // The identifier is appended to the URL path as is.
                response = _client.GetAsync(_address + _cmd + "presentsourcedatavalues/" + identifier).Result;
                if (response.IsSuccessStatusCode == true)
                {
                    KeyValuePair<string, string> pair = response.IsSuccessStatusCode
                                                            ?
                                                            JsonConvert
                                                            .DeserializeObject<KeyValuePair<string, string>>(response
                                                                .Content
                                                                .ReadAsStringAsync().Result)
                                                            : default(KeyValuePair<string, string>);
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Falls back to the user documents folder when the stored path is blank or no longer
        /// exists. If that folder is missing too, the stored value is returned unchanged, even if
        /// it is blank.
        /// </summary>
        private string GetLastConfigurationPath()
        {
            string result = Settings.Default.LastConfigurationPath;
            if (string.IsNullOrWhiteSpace(result) || !(Directory.Exists(result)))
            {
                // Navigate to application path
                if (Directory.Exists(Global.UserDocumentsPath))
                {
                    result = Global.UserDocumentsPath;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the setting to user settings immediately, so the path is kept even if the
        /// application later exits abnormally.
        /// </summary>
        private void SaveLastConfigurationPath(string path)
        {
            Settings.Default.LastConfigurationPath = path;
            Settings.Default.Save();
        }

        /// <summary>
        /// Accepts "Name" or "Instance". Any other value leaves the order unchanged but still
        /// refreshes the tree and posts sort and save requests for each configuration. Devices and
        /// their objects are replaced by new sorted collections rather than reordered in place.
        /// </summary>
        private void SortTreeView(string sortOrder)
        {
            foreach (ConfigurationViewModel configVm in _viewModel.ConfigViewModels)
            {
                if (configVm != null)
                {
                    if (sortOrder.Equals("Name"))
                    {
                        configVm.Devices = new ObservableCollection<DeviceViewModel>(configVm.Devices.OrderBy(d => d.DisplayName));
                    }
                    else if (sortOrder.Equals("Instance"))
                    {
                        configVm.Devices = new ObservableCollection<DeviceViewModel>(configVm.Devices.OrderBy(d => d.InstanceNumber));
                    }
                    foreach (DeviceViewModel device in configVm.Devices)
                    {
                        // Don't mess with Dummy device
                        if (device.Objects.Count == 1 && device.Objects[0].Identifier == null)
                            continue;

                        if (sortOrder.Equals("Name"))
                        {
                            device.Objects = new ObservableCollection<ObjectViewModel>(device.Objects.OrderBy(o => o.DisplayName));
                        }
                        else if (sortOrder.Equals("Instance"))
                        {
                            // Groups objects by type in the declaration order of
                            // EBACnetObjectType, sorting each group by InstanceNumber. This scans
                            // all objects once per enum member.
                            List<ObjectViewModel> sortedList = new List<ObjectViewModel>();
                            foreach (object gr in Enum.GetValues(typeof(EBACnetObjectType)))
                            {
                                List<ObjectViewModel> instanceObjectVms = new List<ObjectViewModel>();
                                foreach (ObjectViewModel objVm in device.Objects)
                                {
                                    // The identifier must split into two parts on ';', and the
                                    // second into two parts on ','. For "a;{OBJECT_FOO_BAR,7}" the
                                    // type part "{OBJECT_FOO_BAR" becomes "FOO_BAR" after trimming
                                    // '{' and removing "OBJECT_", then "FOOBAR". That is compared
                                    // case-insensitively with the enum name with its underscores
                                    // removed.
                                    string[] objParts = objVm.Identifier?.Split(';');
                                    if (objParts != null && objParts.Length == 2)
                                    {
                                        string[] numParts = objParts[1].Split(',');
                                        if (numParts.Length == 2 && string.Equals(numParts[0].Trim('{').Replace("OBJECT_", "").Replace("_", ""), gr.ToString().Replace("_", ""), StringComparison.OrdinalIgnoreCase))
                                        {
                                            instanceObjectVms.Add(objVm);
                                        }
                                    }
                                }
                                instanceObjectVms = instanceObjectVms.OrderBy(l => l.InstanceNumber).ToList();
                                sortedList.AddRange(instanceObjectVms);
                            }
                            // Objects that matched no enum member, or whose identifier did not
                            // parse, are appended after the sorted groups in their previous order.
                            sortedList.AddRange(device.Objects.Where(o => !sortedList.Contains(o)).ToList());
                            device.Objects = new ObservableCollection<ObjectViewModel>(sortedList);
                        }
                    }
                    // Called once per configuration, before the service is told to sort that
                    // configuration.
                    RefreshTreeView(-1);
                    // The service sorts its own copy of the channel, which is then saved only if
                    // the sort request succeeded. Inactive configurations are saved to the
                    // LastWorkingConfiguration path, while the active one sends only its channel
                    // GUID.
                    StringContent stringContent = new StringContent(JsonConvert.SerializeObject(new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string, string>("ChannelGuid", configVm.GUIDStr)
                    }), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = _client.PostAsync(_address + _cmd + "SortConfiguration/", stringContent).Result;
                    if (response.IsSuccessStatusCode == false)
                    {
                        HandleResponseError(Strings.StrErrorSortConfiguration, response.ReasonPhrase);
                    }
                    else
                    {
                        List<KeyValuePair<string, string>> saveKeyValuePairs = new List<KeyValuePair<string, string>>();
                        saveKeyValuePairs.Add(new KeyValuePair<string, string>("channelguid", configVm.GUIDStr));
                        if (configVm.IsActiveConfiguration == false)
                        {
                            saveKeyValuePairs.Add(new KeyValuePair<string, string>("configurationfilepath", Settings.Default.LastWorkingConfiguration));
                        }
                        StringContent saveStringContent = new StringContent(JsonConvert.SerializeObject(saveKeyValuePairs), Encoding.UTF8, "application/json");
                        HttpResponseMessage saveResponse = _client.PostAsync(_address + _cmd + "saveconfiguration/", saveStringContent).Result;
                        if (saveResponse.IsSuccessStatusCode == false)
                        {
                            HandleResponseError(Strings.StrErrorSaveConfig, saveResponse.ReasonPhrase);
                        }
                    }
                }
            }
        }




        #endregion
    }
}
