/*
 * Loads gateway configurations from an HTTP service, turns the XML they carry into configuration,
 * device, object and data-value view models, and keeps the main window's buttons in step with
 * three shared flags: _applicationIsLocked, _serviceHasConfiguration and _gatewayIsInitialized.
 * Requests are POSTs of a JSON-serialised list of key/value pairs, and replies are turned into
 * XmlDocument objects by JsonConvert.DeserializeXmlNode. Most calls block on .Result.
 * LoadConfigurationFile does its request on a worker thread, and UI changes are queued through
 * Dispatcher.BeginInvoke. The active configuration goes in tab 0 and a working file configuration
 * in tab 1. The load methods end with UpdateControlStates, which re-evaluates every control and
 * starts or stops the one-, ten- and thirty-second timers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Newtonsoft.Json;
using System.Windows.Documents;
using System.Net.Sockets;
using System.Net;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {                
        #region Functions

        /// <summary>
        /// Recomputes the enabled state of the ribbon and toolbar controls from the shared flags
        /// and the selected configuration. It also starts or stops the periodic timers and marks
        /// the active configuration as running or not.
        /// </summary>
        private void UpdateControlStates()
        {
            // The work is queued on the dispatcher, so callers on worker threads (for example the
            // loader in LoadConfigurationFile) can use this method. The changes run later on the
            // UI thread, not before this method returns.
            Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        // Saving is only offered when the configured server address resolves to
                        // this machine, so currentConnectionIsLocal gates Save, Save As and the
                        // gateway service group.
                        bool currentConnectionIsLocal = IsLocalClient(Properties.Settings.Default.HTTTPServerAddress);
                        ConfigurationViewModel selectedConfiguration = GetSelectedConfiguration();
                        rgConfiguration.IsEnabled = !_applicationIsLocked;
                        btnNetworkScan.IsEnabled = _serviceHasConfiguration;
                        // Save needs a selected configuration whose State is not Actual. A freshly
                        // loaded configuration in the Actual state keeps Save disabled until an
                        // edit changes its State.
                        btnSaveConfiguration.IsEnabled = !_applicationIsLocked && currentConnectionIsLocal && _serviceHasConfiguration && _viewModel != null && _viewModel.ConfigViewModels.Any() && selectedConfiguration != null && selectedConfiguration.State != EItemState.Actual;
                        // Save As drops the State test, so an unchanged configuration can still be
                        // written to a new file.
                        amiSaveConfigurationAs.IsEnabled = !_applicationIsLocked && currentConnectionIsLocal && _serviceHasConfiguration && _viewModel != null && _viewModel.ConfigViewModels.Any() && selectedConfiguration != null;
                        btnOpenConfiguration.IsEnabled = true;
                        btnNewConfiguration.IsEnabled = true;
                        // Save As shows the same tooltip as the Save button.
                        amiSaveConfigurationAs.ToolTip = btnSaveConfiguration.ToolTip;
                        btnTextSearch.IsEnabled = !_applicationIsLocked && _serviceHasConfiguration;
                        // Revert uses the same state test as Save, so both buttons switch
                        // together, except that Revert does not need a local connection.
                        btnRevertChanges.IsEnabled = !_applicationIsLocked && _serviceHasConfiguration && _viewModel != null && _viewModel.ConfigViewModels.Any() && selectedConfiguration != null && selectedConfiguration.State != EItemState.Actual;
                        // This second assignment to btnTextSearch is the one that takes effect.
                        // Search ends up depending only on a view model with at least one
                        // configuration, not on the lock or the service flags.
                        btnTextSearch.IsEnabled = _viewModel != null && _viewModel.ConfigViewModels.Any();

                        // These three monitoring views need a running gateway as well as an
                        // unlocked application that has a configuration.
                        btnCovView.IsEnabled = !_applicationIsLocked && _serviceHasConfiguration && _gatewayIsInitialized;
                        btnStatusFlags.IsEnabled = !_applicationIsLocked && _serviceHasConfiguration && _gatewayIsInitialized;
                        btnOPCStatus.IsEnabled = !_applicationIsLocked && _serviceHasConfiguration && _gatewayIsInitialized;

                        // _viewModel is used here without a null test, so a configuration
                        // container must exist by the time _serviceHasConfiguration and the lock
                        // state allow this expression to be reached.
                        rgGatewayService.IsEnabled = !_applicationIsLocked && currentConnectionIsLocal && _serviceHasConfiguration;
                        // Start needs at least one configuration flagged IsActiveConfiguration and
                        // a gateway that is not yet running. Stop depends only on the gateway
                        // running.
                        btnCommunicationStart.IsEnabled = !_applicationIsLocked && !_gatewayIsInitialized && _serviceHasConfiguration && _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration) != null;
                        btnCommunicationStop.IsEnabled = _gatewayIsInitialized;

                        // Locks or unlocks the editors for the selected configuration after the
                        // button states are set.
                        UpdateConfigurationControlsVisibility();

                        // When the gateway has just come up, CheckErrors runs once right away, so
                        // device state icons are filled in before the first thirty-second tick.
                        if (_gatewayIsInitialized && !_thirtySecondsTimer.Enabled)
                        {
                            // perform initial error check and then start timer
                            CheckErrors();
                            _thirtySecondsTimer.Start();
                        }
                        else if (!_gatewayIsInitialized && _thirtySecondsTimer.Enabled)
                        {
                            // When the gateway stops, the state icons on every device are cleared
                            // so that no stale error markers are left in the tree.
                            _thirtySecondsTimer.Stop();
                            if (DataContext is BaseViewModelContainer viewModelContainer)
                            {
                                foreach (ConfigurationViewModel configVM in viewModelContainer.ConfigViewModels)
                                {
                                    foreach (DeviceViewModel deviceVM in configVM.Devices)
                                    {
                                        deviceVM.StateIcon = null;
                                    }
                                }
                            }
                        }

                        // The running marker of the active configuration always follows
                        // _gatewayIsInitialized.
                        SetActiveConfigurationRunning(_gatewayIsInitialized);

                        // The lock flag has the last word on the timers. While unlocked, all three
                        // are started even if the gateway is stopped, which undoes the Stop just
                        // above. While locked, all three are stopped.
                        if (!_applicationIsLocked)
                        {
                            _oneSecondTimer.Start();
                            _tenSecondsTimer.Start();
                            _thirtySecondsTimer.Start();
                        }
                        else
                        {
                            _oneSecondTimer.Stop();
                            _tenSecondsTimer.Stop();
                            _thirtySecondsTimer.Stop();
                        }
                    }),
                null);
        }

        /// <summary>
        /// Despite its name, this method changes IsEnabled, not visibility, on the two BACnet
        /// client editors.
        /// </summary>
        private void UpdateConfigurationControlsVisibility()
        {
            ConfigurationViewModel selectedConfig = GetSelectedConfiguration();
            // Editing is blocked only when the selected configuration is the active one and the
            // gateway is running. For example, a working file in tab 1 stays editable while the
            // gateway runs, and the active configuration becomes editable once the gateway stops.
            bool editControlState = selectedConfig != null && (selectedConfig.IsActiveConfiguration && _gatewayIsInitialized);
            bacNetClientConfigControl.IsEnabled = !editControlState;
            bacNetClientDeviceControl.IsEnabled = !editControlState;
        }

        /// <summary>
        /// Asks the service for one level of a configuration tree. It then passes the returned XML
        /// to ShowConfigurationPart, which either rebuilds the configuration or appends devices,
        /// objects or data values to it.
        /// </summary>
        private void LoadSubItems(string parentIdentifier, string selectedConfigurationGuid)
        {
            // Without a configuration GUID there is nothing to ask for, so the method returns
            // without touching _serviceHasConfiguration or the control states.
            if (string.IsNullOrWhiteSpace(selectedConfigurationGuid))
            {
                return;
            }
            
            List<KeyValuePair<string, string>>listParameter = new List<KeyValuePair<string,string>>();
            // An empty parent identifier asks for the top level of the configuration. A child
            // request also sends the parent identifier and the source protocol GUID, which
            // GetSourceProtocolGuid resolves for the configuration.
            if (string.IsNullOrWhiteSpace(parentIdentifier))
            {
                listParameter.Add(new KeyValuePair<string, string>("configurationguid", selectedConfigurationGuid));
            }
            else
            {                
                listParameter.Add(new KeyValuePair<string, string>("parentidentifier", parentIdentifier));
                listParameter.Add(new KeyValuePair<string, string>("configurationguid", selectedConfigurationGuid));
                listParameter.Add(new KeyValuePair<string, string>("protocolguid", GetSourceProtocolGuid(selectedConfigurationGuid).ToString()));
            }

            // The pairs are serialised as a JSON array of Key/Value objects, the body format
            // shared by every request in this file.
            StringContent httpContent = new StringContent(JsonConvert.SerializeObject(listParameter), Encoding.UTF8, "application/json");
            // This waits synchronously for the reply, so the calling thread is blocked for the
            // whole round trip.
            HttpResponseMessage result = _client.PostAsync(_address + _cmd + "getconfigurationpart/", httpContent).Result;

            if (!result.IsSuccessStatusCode)
            {
                // Two known replies are not shown to the user: the "No gateway channel for
                // requested index" reason phrase, and any 406 Not Acceptable status. Every other
                // failure raises a warning dialog.
                if (!result.ReasonPhrase.Equals("No gateway channel for requested index") && result.StatusCode != System.Net.HttpStatusCode.NotAcceptable)
                {
                    HandleResponseError(Strings.StrErrorLoadConfiguration, result.ReasonPhrase);
                }
                // A failed reply clears _serviceHasConfiguration only if its reason phrase
                // contains "Configuration not found". Any other failure still counts as the
                // service having a configuration.
                if(result.ReasonPhrase.Contains("Configuration not found"))
                {
                    _serviceHasConfiguration = false;
                }               
                else
                {
                    _serviceHasConfiguration = true;
                }                              
            }
            else
            {
                // The reply body is JSON that Json.NET turns back into an XmlDocument.
                // ShowConfigurationPart decides from its root element name what to rebuild or
                // extend.
                _serviceHasConfiguration = true;
                XmlDocument doc = JsonConvert.DeserializeXmlNode(result.Content.ReadAsStringAsync().Result);
                ShowConfigurationPart(doc, selectedConfigurationGuid);
            }

            // Runs on every path past the GUID check, so the buttons reflect the updated
            // _serviceHasConfiguration.
            UpdateControlStates();
        }

        /// <summary>
        /// Fetches the configuration the gateway is currently running and shows it in tab 0 as the
        /// active configuration.
        /// </summary>
        private void LoadActiveConfiguration()
        {
            List <KeyValuePair<string, string>>listParameter = new List<KeyValuePair<string,string>>();
            // The source is fixed to the BACnet client. Two entries share the key
            // "destinationprotocol", which the list format allows, so both OPC server kinds are
            // requested in one call.
            listParameter.Add(new KeyValuePair<string, string>("sourceprotocol", "BACnetClient"));
            listParameter.Add(new KeyValuePair<string, string>("destinationprotocol", "OPCUAServer"));
            listParameter.Add(new KeyValuePair<string, string>("destinationprotocol", "OPCDAServer"));
            StringContent httpContent = new StringContent(JsonConvert.SerializeObject(listParameter), Encoding.UTF8, "application/json");
            HttpResponseMessage result = _client.PostAsync(_address + _cmd + "getactiveconfiguration/", httpContent).Result;
            if (!result.IsSuccessStatusCode)
            {
                // Unlike LoadSubItems, "Configuration not found" is also silenced here, so a
                // service with no active configuration produces no dialog and only clears
                // _serviceHasConfiguration.
                if (!result.ReasonPhrase.Equals("No gateway channel for requested index") && !result.ReasonPhrase.Contains("Configuration not found") && result.StatusCode != System.Net.HttpStatusCode.NotAcceptable)
                {
                    HandleResponseError(Strings.StrErrorLoadConfiguration, result.ReasonPhrase);
                }
                if (result.ReasonPhrase.Contains("Configuration not found"))
                {
                    _serviceHasConfiguration = false;
                }                
                else
                {
                    _serviceHasConfiguration = true;
                }                
            }
            else
            {
                _serviceHasConfiguration = true;
                // ShowActiveConfiguration parses on the calling thread and queues the view model
                // build on the dispatcher, so the tree appears after this method returns.
                ShowActiveConfiguration(result.Content);
            }

            UpdateControlStates();
        }

        /// <summary>
        /// Asks the service to load a configuration file by path. On success the result is shown as
        /// the working configuration in tab 1, and the path is remembered in the user settings.
        /// </summary>
        private void LoadConfigurationFile(string pathToFile)
        {
            // A null or blank path does nothing at all: no wait indicator, no request and no
            // settings change.
            if (!string.IsNullOrWhiteSpace(pathToFile))
            {
                List<KeyValuePair<string, string>> listParameter = new List<KeyValuePair<string, string>>();
                listParameter.Add(new KeyValuePair<string, string>("configurationfilepath", pathToFile));
                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(listParameter), Encoding.UTF8, "application/json");
                try
                {
                    // StartWait touches UI elements directly, so it is called here on the UI
                    // thread before the worker thread is created.
                    StartWait(Strings.StrLoadConfigWait);
                    
                    // The HTTP call and the settings save run on a separate thread so the blocking
                    // .Result does not freeze the window. Everything that updates the UI from this
                    // thread goes through methods that queue onto the dispatcher.
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                        HttpResponseMessage result = _client.PostAsync(_address + _cmd + "loadconfiguration", httpContent).Result;
                        // A 406 reply is not treated as an error. Its content goes to
                        // ShowWorkingConfiguration the same way a success body does.
                        if (!result.IsSuccessStatusCode && result.StatusCode != System.Net.HttpStatusCode.NotAcceptable)
                        {
                            HandleResponseError(Strings.StrErrorLoadConfiguration, result.ReasonPhrase);
                            // A 404 for the file clears the local path, so the setting saved below
                            // becomes empty instead of naming the missing file. Other failures
                            // keep the path.
                            if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                pathToFile = string.Empty;
                            }
                        }
                        else
                        {
                            // pathToFile is passed through so the new view model records it as
                            // FilePath and tooltip.
                            ShowWorkingConfiguration(result.Content, pathToFile);
                        }
                        // The last working configuration is saved on every path that reaches this
                        // line, whether the load succeeded or failed.
                        Properties.Settings.Default.LastWorkingConfiguration = pathToFile;
                        Properties.Settings.Default.Save();
                        }
                        catch (Exception ex)
                        {
                            // Exceptions on the worker thread are handed to the UI thread for
                            // HandleException, because that handler runs on the dispatcher.
                            Dispatcher.BeginInvoke(new Action(() => HandleException(ex)), null);
                        }
                        finally
                        {
                            // StopWait is in finally, so the wait indicator is cleared even after
                            // an exception. It queues itself onto the dispatcher, which makes it
                            // callable from this thread.
                            StopWait();
                        }
                    });
                    // The outer try only covers starting the wait and the thread. Errors inside
                    // the thread are handled by the inner catch.
                    t.Start();
                }
                catch (Exception e)
                {
                    HandleException(e);
                }
            }
        }

        /// <summary>
        /// Parses the reply on the caller's thread, then builds the working configuration view on
        /// the UI thread.
        /// </summary>
        private void ShowWorkingConfiguration(HttpContent httpContent, string filePath)
        {
            // Reading the body blocks on .Result. Here it runs on the loader thread, not the UI
            // thread.
            XmlDocument doc = JsonConvert.DeserializeXmlNode(httpContent.ReadAsStringAsync().Result);

            // switch to gui thread and create configuration
            Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        // false marks the configuration as not active, so ShowConfiguration places
                        // it in tab 1 and stores filePath on it.
                        ShowConfiguration(doc, false, filePath);
                        RefreshTreeView();
                    }),
                null);
        }

        /// <summary>
        /// Same flow as ShowWorkingConfiguration, but the result becomes the active configuration
        /// in tab 0 with no file path.
        /// </summary>
        private void ShowActiveConfiguration(HttpContent httpContent)
        {
            XmlDocument doc = JsonConvert.DeserializeXmlNode(httpContent.ReadAsStringAsync().Result);
            // A null document stops here, before anything is queued on the dispatcher, so the
            // current tree is left as it was.
            if (doc == null)
            {
                return;
            }

            // switch to gui thread and create configuration
            Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        ShowConfiguration(doc, true, null);
                        RefreshTreeView();
                    }),
                null);
        }

        /// <summary>
        /// Refreshes the collection view behind a configuration tree and keeps the same
        /// configuration selected across the refresh.
        /// </summary>
        private void RefreshTreeView(int configurationIndex = -1)
        {
            // The selection is captured as a GUID string before the refresh, so it can be found
            // again by value afterwards.
            string lastSelected = GetSelectedConfiguration()?.GUIDStr;

            // -1 means the tree of the currently selected tab. Any other index picks a tree by
            // position. The null-conditional skips the refresh when no collection view is found.
            CollectionViewSource.GetDefaultView(configurationIndex == -1 ? GetSelectedItemsSource() : GetItemsSourceByIndex(configurationIndex))?.Refresh();
           
            // Re-selection matches on GUIDStr. If the configuration was removed in the meantime,
            // nothing is selected again.
            if (!string.IsNullOrWhiteSpace(lastSelected))
            {
                var configurationNode = _viewModel.ConfigViewModels.FirstOrDefault(c => c.GUIDStr.Equals(lastSelected));

                if (configurationNode != null)
                {
                    configurationNode.IsSelected = true;
                }
            }
        }
        
        /// <summary>
        /// Takes a scan or add reply made of key/value pairs whose values are JSON-encoded XML. It
        /// builds new device and object view models marked New, lets the user pick objects if
        /// asked, and then attaches the result to the selected configuration.
        /// </summary>
        private void AddDevicesToViewModel(HttpContent httpContent, bool showObjectSelectionDialog)
        {
            try
            {
                if (httpContent != null)
                {
                    // The reply body is a JSON list of key/value pairs. Keys other than
                    // DeviceConfiguration and ObjectConfiguration are ignored by the loop below.
                    List<KeyValuePair<string, string>> resultObj = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(httpContent.ReadAsStringAsync().Result);
                    if (resultObj != null)
                    {
                        // switch to gui thread and create configuration
                        Dispatcher.BeginInvoke(
                            new Action(
                                () =>
                                {
                                    // The target configuration is read on the UI thread when the
                                    // queued action runs, not when the reply arrived.
                                    ConfigurationViewModel configurationViewModel = GetSelectedConfiguration();
                                    DeviceViewModel parentDevice = null;
                                    List<DeviceViewModel> newDevices = new List<DeviceViewModel>();                                    
                                    List<ObjectViewModel> newObjects = new List<ObjectViewModel>();
                                    bool discardSelection = false;

                                    // Each DeviceConfiguration entry becomes a new device. Each
                                    // ObjectConfiguration entry becomes a new object for an
                                    // existing device.
                                    foreach (KeyValuePair<string, string> kvp in resultObj)
                                    {
                                        if (kvp.Key.Equals("DeviceConfiguration"))
                                        {                                          
                                            // ChildNodes[1] takes the second child of the
                                            // converted document as the device element, skipping
                                            // the first child, such as an XML declaration.
                                            DeviceViewModel parsedDevice = new DeviceViewModel(JsonConvert.DeserializeXmlNode(kvp.Value).ChildNodes[1], configurationViewModel);
                                            parsedDevice.State =  EItemState.New;
                                            foreach (ObjectViewModel objectViewModel in parsedDevice.Objects)
                                            {
                                                objectViewModel.State = EItemState.New;
                                                foreach (DataValueViewModel dataValueViewModel in objectViewModel.DataValues)
                                                {
                                                    dataValueViewModel.State = EItemState.New;
                                                }
                                            }
                                            newDevices.Add(parsedDevice);
                                        }
                                        else if(kvp.Key.Equals("ObjectConfiguration"))
                                        {
                                            // The parent device is found from the object's
                                            // Identifier of the form "device;object". For example,
                                            // "D1;AI:3" looks up device "D1" among the
                                            // configuration's devices.
                                            XmlDocument objectConfigurationDoc = JsonConvert.DeserializeXmlNode(kvp.Value);
                                            
                                            // get parent device
                                            foreach (XmlNode node in objectConfigurationDoc.ChildNodes[1])
	                                        {
                                                if (node.Name.Equals("Identifier"))
                                                {
                                                    string[] identsplit = node.InnerText.Split(new char[] { ';' });
                                                    // parentDevice keeps the match from the last
                                                    // ObjectConfiguration entry processed. All collected
                                                    // objects are later attached to that one device, and
                                                    // none are attached if it is null.
                                                    parentDevice = configurationViewModel.Devices.FirstOrDefault(d => d.Identifier.Equals(identsplit[0]));
                                                }
	                                        }

                                            // The new object and each of its data values are
                                            // marked New, in the same way as devices and their
                                            // subtree above.
                                            ObjectViewModel parsedObjectModel = new ObjectViewModel(objectConfigurationDoc.ChildNodes[1], parentDevice);
                                            parsedObjectModel.State = EItemState.New;
                                            foreach (DataValueViewModel dataValueViewModel in parsedObjectModel.DataValues)
                                            {
                                                dataValueViewModel.State = EItemState.New;
                                            }
                                            newObjects.Add(parsedObjectModel);
                                        }
                                    }

                                    // get object pattern
                                    List<ObjectConfigurationPattern> objectPatterns = GetObjectConfigurationPattern();
                                    
                                    HttpResponseMessage result = _client.GetAsync(_address + _cmd + "getsettings").Result;
                                   
                                    // The selection dialog only opens when patterns could be read,
                                    // a dialog was requested and at least one new device exists.
                                    // Object-only replies skip it.
                                    if (objectPatterns != null && showObjectSelectionDialog && newDevices != null && newDevices.Count > 0)
                                    {
                                        ObjectSelectionWindow objectSelectionWindow = new ObjectSelectionWindow(this, Icon, Strings.StrNewObject);                                        
                                        objectSelectionWindow.Initialize(newDevices, objectPatterns, false, _client, _address, _cmd);

                                        // Cancelling the dialog sets discardSelection, and then
                                        // none of the parsed devices or objects are added to the
                                        // configuration.
                                        discardSelection = !(bool)objectSelectionWindow.ShowDialog();
                                       
                                        if (!discardSelection)
                                        {
                                            foreach(var newDevice in newDevices)
                                            {
                                                // Returns the chosen object identifiers with the
                                                // names the user gave them, per device. A null
                                                // result leaves that device's objects as parsed.
                                                List<KeyValuePair<string, string>> selectedObjectsWithAssignedNames = objectSelectionWindow.GetSelectedIdentifierNamePairs(newDevice.Identifier);
                                                if(selectedObjectsWithAssignedNames != null)
                                                {
                                                    foreach (KeyValuePair<string, string> kvp in selectedObjectsWithAssignedNames)
                                                    {
                                                        // A chosen object is created only if the device
                                                        // lacks the full identifier "device;object". This
                                                        // avoids duplicates of objects that were already in
                                                        // the scan reply.
                                                        if (newDevice.Objects.FirstOrDefault(o=> o.Identifier != null && o.Identifier.Equals(newDevice.Identifier + ";" + kvp.Key)) == null)
                                                        {
                                                            // Create BACnet object
                                                            ObjectViewModel o = newDevice.AddObject((XmlDocument)configurationViewModel.XMLNode, newDevice.Identifier + ";" + kvp.Key, kvp.Value);
                                                            // Objects created from the dialog are marked New
                                                            // like the scanned ones.
                                                            o.State = EItemState.New;
                                                        }
                                                    }

                                                    // Collects the device's objects that the user did
                                                    // not choose. For example, with objects "D1;AI:1"
                                                    // and "D1;AO:2" and only "AI:1" chosen, "D1;AO:2" is
                                                    // removed.
                                                    List<ObjectViewModel>  connectObjs = new List<ObjectViewModel>();

                                                    foreach (ObjectViewModel obj in newDevice.Objects)
                                                    {                                                        
                                                        string[] splitted = obj.Identifier?.Split(new char[] { ';' });
                                                        if (splitted != null)
                                                        { 
                                                            // FirstOrDefault on a KeyValuePair list returns a
                                                            // pair with a null Value when nothing matches, so a
                                                            // null Value means the object was not selected.
                                                            KeyValuePair<string, string> kp = selectedObjectsWithAssignedNames.FirstOrDefault(s => s.Key.Equals(splitted[1]));
                                                            if (kp.Value == null)
                                                            {
                                                                connectObjs.Add(obj);
                                                            }
                                                        }
                                                    }

                                                    // Removal runs after the loop because the Objects
                                                    // collection cannot change while it is being
                                                    // enumerated. Each object is removed from both the
                                                    // model and the tree's SubItems.
                                                    foreach (ObjectViewModel cobj in connectObjs)
                                                    {
                                                        newDevice.DeleteChild(cobj);
                                                        newDevice.SubItems.Remove(cobj);
                                                    }                                                    
                                                }
                                            }                                  
                                        }
                                    }                                    
                                    // New items go into both the model collection (Devices or
                                    // Objects) and the SubItems collection that the tree binds to,
                                    // so that data and display stay in step.
                                    if (!discardSelection)
                                    {
                                        foreach (DeviceViewModel newDevice in newDevices)
                                        {
                                            configurationViewModel.Devices.Add(newDevice);
                                            configurationViewModel.SubItems.Add(newDevice);
                                        }

                                        // If no parent device was matched, the null-conditional
                                        // calls skip the objects without raising an error.
                                        foreach (ObjectViewModel newObject in newObjects)
                                        {
                                            parentDevice?.Objects.Add(newObject);
                                            parentDevice?.SubItems.Add(newObject);
                                        }
                                        
                                        // set as changed
                                        configurationViewModel.State = EItemState.Changed;
                                        // The configuration is then marked Changed, which through
                                        // ConfigModel_PropertyChanged enables Save and Revert.
                                        // Sorting by the saved order happens before the refresh so
                                        // new items appear in place.
                                        SortTreeView(Properties.Settings.Default.SortOrder);
                                        RefreshTreeView();
                                    }
                                }),
                            null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions raised before the dispatcher call are caught here. Failures
                // inside the queued action are not routed to this handler.
                HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the service settings and extracts the object configuration patterns, each an
        /// object type with its data value properties. A failed request shows a warning and returns
        /// null.
        /// </summary>
        private List<ObjectConfigurationPattern> GetObjectConfigurationPattern()
        {
            List<ObjectConfigurationPattern> retVal = null; ;
            HttpResponseMessage resultS = null;
            // This call blocks for the reply and, when reached from AddDevicesToViewModel, runs on
            // the UI thread.
            resultS = _client.GetAsync(_address + _cmd + "getsettings").Result;
            // The warning text is built from a template filled with two line breaks and the
            // server's reason phrase.
            if (resultS != null && !resultS.IsSuccessStatusCode)
            {
                MessageBox.Show(string.Format(Strings.ErrorReadSettingsTemplate, Environment.NewLine, Environment.NewLine, resultS.ReasonPhrase), Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // The settings arrive as JSON-encoded XML. ChildNodes[1] is used as the settings
                // root, as elsewhere in this file.
                XmlDocument docSettings = JsonConvert.DeserializeXmlNode(resultS.Content.ReadAsStringAsync().Result);
                retVal = new List<ObjectConfigurationPattern>();
                foreach (XmlNode nodeSettings in docSettings.ChildNodes[1])
                {
                    // Only the ObjectConfigurationPatterns section is read. Each of its child
                    // nodes produces one pattern object.
                    if (nodeSettings.Name.Equals("ObjectConfigurationPatterns"))
                    {
                        foreach (XmlNode ocpNode in nodeSettings.ChildNodes)
                        {
                            ObjectConfigurationPattern ocp = new ObjectConfigurationPattern();
                            foreach (XmlNode objectInfo in ocpNode.ChildNodes)
                            {
                                // ObjectType takes the node text. DataValueTypes adds to the
                                // pattern's Properties list while walking each data value node's
                                // children.
                                if (objectInfo.Name.Equals("ObjectType"))
                                {
                                    ocp.ObjectType = objectInfo.InnerText;
                                }
                                else if (objectInfo.Name.Equals("DataValueTypes"))
                                {
                                    foreach (XmlNode dataValue in objectInfo.ChildNodes)
                                    {
                                        foreach (XmlNode p in dataValue.ChildNodes)
                                        {

                                            ocp.Properties.Add(dataValue.InnerText);
                                        }
                                    }
                                }
                            }
                            // Every pattern node is added even if it had no ObjectType element, so
                            // the list can contain patterns whose ObjectType was never set.
                            retVal.Add(ocp);
                        }
                    }
                }
            }
            // Null means the settings request failed, while an empty list means the settings had
            // no patterns. Callers treat null as "skip the selection dialog".
            return retVal;
        }

        /// <summary>
        /// Builds a configuration view model from a full configuration document and places it in
        /// the window's container. The active one goes at index 0 and in tab 0, and a working one
        /// goes at index 1 and in tab 1. The new model is then selected, expanded and made the
        /// DataContext.
        /// </summary>
        private ConfigurationViewModel ShowConfiguration(XmlDocument doc, bool isActiveConfiguration, string filePath)
        {            
            // A new container is created when the DataContext has none yet. It is assigned to
            // DataContext at the end of the method.
            BaseViewModelContainer bvm = this.DataContext as BaseViewModelContainer;
            if (bvm == null)
            {
                bvm = new BaseViewModelContainer();
            }

            // Handlers are attached to every new model, so any State change re-runs
            // UpdateControlStates.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel(doc);
            configurationViewModel.IsActiveConfiguration = isActiveConfiguration;
            configurationViewModel.PropertyChanged += ConfigModel_PropertyChanged;

            // _extendConfigurationItems is a one-shot list of device identifiers. Matching devices
            // in the next configuration shown are marked New, and the list is then cleared so
            // later loads are not affected.
            if (_extendConfigurationItems != null)
            {
                foreach (var device in configurationViewModel.Devices.Where(d => _extendConfigurationItems.Contains(d.Identifier)))
                {
                    device.State = EItemState.New;                
                }
                _extendConfigurationItems = null;
            }
            
            // The active configuration replaces whichever entry is flagged IsActiveConfiguration
            // and is always inserted at index 0. Remove on a null result simply does nothing.
            if (isActiveConfiguration)
            {
                if (bvm.ConfigViewModels.Count > 0)
                {
                   ConfigurationViewModel ac = bvm.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration);
                   bvm.ConfigViewModels.Remove(ac);
                }

                bvm.ConfigViewModels.Insert(0, configurationViewModel);

                ((tcConfigurations.Items[0] as TabItem).Content as ConfigurationTreeControl).tvConfiguration.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ConfigurationViewModel>() { configurationViewModel };               
                // Tab 0 gets a single-item collection containing just this configuration, and is
                // brought to the front.
                tcConfigurations.SelectedItem = tcConfigurations.Items[0];

                // The event view is told the GUID of the new active configuration.
                eventViewControl.ConfigurationChanged(configurationViewModel.GUIDStr);
            }
            else
            {
                // A working configuration is added directly when the container is empty. Otherwise
                // it replaces the second slot.
                if (bvm.ConfigViewModels.Count == 0)
                {
                    bvm.ConfigViewModels.Add(configurationViewModel);
                }
                else
                {
                    // With two entries, index 1 is removed first. For example, [active,
                    // oldWorking] becomes [active], and then the new working configuration takes
                    // the freed slot.
                    if (bvm.ConfigViewModels.Count == 2)
                    {
                        ConfigurationViewModel c = bvm.ConfigViewModels[1];
                        if (c != null)
                        {
                            bvm.ConfigViewModels.Remove(c);
                        }
                    }
                    // Find old configuration which could be deleted
                    ConfigurationViewModel oldConfiguration = _viewModel.ConfigViewModels.FirstOrDefault(m => !m.IsActiveConfiguration);
                    // If a non-active entry still exists, it is replaced and the new model is
                    // appended. Otherwise the model is inserted at index 1, which needs at least
                    // one entry in the list.
                    if (oldConfiguration != null)
                    {
                        bvm.ConfigViewModels.Remove(oldConfiguration);
                        bvm.ConfigViewModels.Add(configurationViewModel);
                    }
                    else
                    {
                        bvm.ConfigViewModels.Insert(1, configurationViewModel);
                    }
                }

                ((tcConfigurations.Items[1] as TabItem).Content as ConfigurationTreeControl).tvConfiguration.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ConfigurationViewModel>() { configurationViewModel };                
                // Tab 1 shows only the working configuration and becomes the selected tab.
                tcConfigurations.SelectedItem = tcConfigurations.Items[1];
            }

            // filePath is null for the active configuration, so the FilePath and the tooltip stay
            // empty.
            configurationViewModel.IsExpanded = true;
            configurationViewModel.FilePath = filePath;
            configurationViewModel.ToolTip = filePath;
            configurationViewModel.IsSelected = true;
            // Setting DataContext last means bindings see a fully prepared model and container.
            this.DataContext = bvm;
            CheckServiceState(false, null);
            return configurationViewModel;
        }

        /// <summary>
        /// Only changes to State matter here, since Save and Revert enabling depend on whether
        /// State is Actual.
        /// </summary>
        private void ConfigModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(ConfigurationViewModel.State):
                    UpdateControlStates();
                    break;
            }
        }

        /// <summary>
        /// Adds one level of children to a configuration that is already shown, picking what to add
        /// from the root element name of the returned document.
        /// </summary>
        private void ExtendConfigurationView(XmlDocument doc, string configurationGuid)
        {
            // The GUID match ignores case and skips configurations without a GUID.
            ConfigurationViewModel configurationViewModel = _viewModel.ConfigViewModels.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.GUIDStr) && c.GUIDStr.ToLower().Equals(configurationGuid.ToLower()));
            switch (doc.ChildNodes[1].Name)
            {
                case "ProtocolConfiguration":
                    {
                        // A ProtocolConfiguration root adds a device for each child of its Devices
                        // element. These are added only to Devices, not to SubItems.
                        foreach (XmlNode node in doc.ChildNodes[1].ChildNodes)
                        {
                            if (node.Name.Equals("Devices"))
                            {
                                foreach (XmlNode deviceNode in node.ChildNodes)
                                {
                                    DeviceViewModel deviceViewModel = new DeviceViewModel(deviceNode, configurationViewModel);
                                    configurationViewModel.Devices.Add(deviceViewModel);
                                }
                            }
                        }
                    }
                    break;
                case "DeviceConfiguration":
                    {
                        DeviceViewModel deviceViewModel = null;
                        // For a DeviceConfiguration, the Identifier element must come before
                        // Objects, because the device is looked up while the loop runs and then
                        // used for each object.
                        foreach (XmlNode subNode in doc.ChildNodes[1].ChildNodes)
                        {
                            if (subNode.Name.Equals("Identifier"))
                            {
                                deviceViewModel = configurationViewModel.Devices.FirstOrDefault(d => d.Identifier.Equals(subNode.InnerText));
                            }
                            else if (subNode.Name.Equals("Objects"))
                            {
                                List<ObjectViewModel> covList = new List<ObjectViewModel>();
                                foreach (XmlNode objectNode in subNode.ChildNodes)
                                {
                                    ObjectViewModel objectViewModel = new ObjectViewModel(objectNode, deviceViewModel);
                                    deviceViewModel.Objects.Add(objectViewModel);
                                    deviceViewModel.SubItems.Add(objectViewModel);
                                    covList.Add(objectViewModel);
                                    // New objects inherit the device's State. For example, objects
                                    // loaded under a New device are New too.
                                    objectViewModel.State = deviceViewModel.State;
                                }

                                // Extend for COV
                                if (btnCovView.IsChecked.Value)
                                {
                                    // While the COV view is on, each newly loaded object's present
                                    // value is registered for change notifications against the
                                    // active configuration and the selected source protocol.
                                    string selectedConfigGuid = GetActiveConfigurationGuidString();
                                    string selectedSourceProtocolGuidString = GetSelectedSourceProtocolGuid().ToString();
                                    List<string> objectsIdToRegister = new List<string>();
                                    foreach (ObjectViewModel obj in covList)
                                    {
                                        if (!string.IsNullOrWhiteSpace(obj.Identifier))
                                        {
                                            // Each registration key is the object identifier with
                                            // ";PROP_PRESENT_VALUE" appended, and objects without
                                            // an identifier are skipped.
                                            objectsIdToRegister.Add(obj.Identifier + ";PROP_PRESENT_VALUE");
                                        }
                                    }
                                    // The window's type name is passed along as the name the
                                    // registration is made under.
                                    Global.MainWindowStateInformation.CovHelper.RegisterCov(objectsIdToRegister, selectedConfigGuid, selectedSourceProtocolGuidString, this.GetType().Name);
                                }
                            }                           
                        }                       
                    }
                    break;
                case "ObjectConfiguration":
                    {
                        DeviceViewModel deviceViewModel = null;
                        ObjectViewModel objectViewModel = null;
                        // For an ObjectConfiguration, the Identifier must split into exactly two
                        // parts. "D1;AI:3" finds device "D1" and then its object "D1;AI:3". Any
                        // other shape leaves both lookups unset.
                        foreach (XmlNode subNode in doc.ChildNodes[1].ChildNodes)
                        {
                            if (subNode.Name.Equals("Identifier"))
                            {
                                string[] splittedIdentifierParts = subNode.InnerText.Split(new char[] { ';' });
                                if (splittedIdentifierParts != null && splittedIdentifierParts.Length == 2)
                                {
                                    deviceViewModel = configurationViewModel.Devices.FirstOrDefault(d => d.Identifier.Equals(splittedIdentifierParts[0]));
                                    objectViewModel = deviceViewModel.Objects.FirstOrDefault(o => o.Identifier != null && o.Identifier.Equals(subNode.InnerText));
                                }
                            }
                            else if (subNode.Name.Equals("DataValues"))
                            {
                                foreach (XmlNode dataValueNode in subNode.ChildNodes)
                                {
                                    // Data values inherit the State of their object, just as
                                    // objects inherit it from their device above.
                                    DataValueViewModel dataValueViewModel = new DataValueViewModel(dataValueNode, objectViewModel);
                                    objectViewModel.DataValues.Add(dataValueViewModel);
                                    objectViewModel.SubItems.Add(dataValueViewModel);
                                    dataValueViewModel.State = objectViewModel.State;
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends a fetched configuration part to the right handler: a full channel configuration is
        /// rebuilt, and lower levels extend the existing tree.
        /// </summary>
        private void ShowConfigurationPart(XmlDocument doc, string configurationGuid)
        {
            // A null document means there is nothing to show, and the tree is left unchanged.
            if (doc == null)
            {
                return;
            }

            // The selected configuration supplies the active flag and the file path when a whole
            // channel configuration replaces it.
            ConfigurationViewModel cvm = GetSelectedConfiguration();

            switch (doc.ChildNodes[1].Name)
            {
                // ChannelConfiguration rebuilds the whole configuration and keeps its active or
                // working slot and its file path.
                case "ChannelConfiguration":
                    ShowConfiguration(doc, cvm.IsActiveConfiguration, cvm.FilePath);
                    break;
                // These three roots are handled by ExtendConfigurationView, which switches on the
                // same names. Any other root is ignored.
                case "ProtocolConfiguration":
                case "DeviceConfiguration":
                case "ObjectConfiguration":
                    ExtendConfigurationView(doc, configurationGuid);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows a warning on the UI thread, so workers and blocking request methods can both call
        /// it.
        /// </summary>
        private void HandleResponseError(string message, string reasonPhrase)
        {
            Dispatcher.BeginInvoke(
              new Action(
                  () =>
                  {
                      // A blank reason phrase leaves only the message. Otherwise the message
                      // reads: message, line break, reason label, line break, reason.
                      if (!string.IsNullOrWhiteSpace(reasonPhrase))
                      {
                          message = message + Environment.NewLine + Strings.StrReason + Environment.NewLine + reasonPhrase;
                      }
                      MessageBox.Show(message, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                  }),
              null);
        }

        /// <summary>
        /// Must run on the UI thread, because it edits the text inlines and casts DataContext
        /// without marshalling.
        /// </summary>
        private void StartWait(string text)
        {
            // The old text is cleared first, so only the new waiting text is shown.
            txtWaitingInfoText.Inlines.Clear();
            txtWaitingInfoText.Inlines.Add(new Run(text));    
            ((BaseViewModelContainer)this.DataContext).StartWait();
        }

        /// <summary>
        /// Clears the progress text on the UI thread, but only while the container reports that it
        /// is waiting.
        /// </summary>
        private void ClearWaitingInfo()
        {
            Dispatcher.BeginInvoke(
                new Action(
                () =>
                {
                    if (((BaseViewModelContainer)this.DataContext).IsWaiting)
                    {
                        txtProgressInfo.Inlines.Clear();
                    }
                }),
                null);
        }

        /// <summary>
        /// Queued on the dispatcher, so it is safe to call from the worker thread's finally block.
        /// The cast assumes DataContext holds a BaseViewModelContainer by then.
        /// </summary>
        private void StopWait()
        {
            Dispatcher.BeginInvoke(
                new Action(
                () =>
                {
                    ((BaseViewModelContainer)this.DataContext).StopWait();
                }),
                null);
        }

        /// <summary>
        /// Returns true only for an explicit Yes. Closing or answering No returns false.
        /// </summary>
        private bool AskForDeleteConfirmed(string elementName)
        {
            if (MessageBox.Show(string.Format(Strings.AskForDeleteTemplate, elementName), Global.DefaultTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as AskForDeleteConfirmed, with the element count placed into the template instead
        /// of a name.
        /// </summary>
        private bool AskForDeleteElementsConfirmed(int numberOfElements)
        {
            if (MessageBox.Show(string.Format(Strings.AskForDeleteElementsTemplate, numberOfElements), Global.DefaultTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }
            return true;
        }
       
        /// <summary>
        /// Check if configured IpAddress is from local nic. =Local host
        /// </summary>
        /// <param name="configuredIpAddress">ipadderss to analyze</param>
        /// <returns></returns>
        private bool IsLocalClient(string configuredIpAddress)
        {
            // "localhost" in any letter case counts as local. A null setting would throw here,
            // because ToLower is called on it.
            if(configuredIpAddress.ToLower().Equals("localhost"))
            {
                return true;
            }

            IPHostEntry host;
            // Compares against the addresses that this machine's own host name resolves to.
            host = Dns.GetHostEntry(Dns.GetHostName());         
            foreach (IPAddress ip in host.AddressList)
            {
                // Only IPv4 entries are compared, and as exact strings. An IPv6 literal or a host
                // name other than localhost never matches.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (ip.ToString().Equals(configuredIpAddress))
                    {
                        return true;
                    }
                }
            }
            // False for any address not found in the local IPv4 list, which makes the connection
            // count as remote and disables saving and the service controls.
            return false;
        }
        #endregion
    }
}
