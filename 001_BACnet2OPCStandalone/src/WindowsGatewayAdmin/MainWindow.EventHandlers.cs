/*
 * Handles the main window's user events for a gateway administration tool that edits
 * configurations as a tree of configurations, devices, objects and data values. Context-menu
 * commands do not remove tree items: they set each item's EItemState to New or Deleted and mark
 * its ancestors Changed, so pending edits stay visible until they are transferred. Requests to the
 * service are sent over the shared HttpClient to URLs built as _address + _cmd + a command name,
 * and they block on .Result. Timers poll progress, service state, errors and optional status
 * displays, governed by the shared flags _applicationIsLocked, _showStatusFlags and _showOPCState.
 * Handlers that may run off the UI thread marshal their UI work through Dispatcher.BeginInvoke.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses the command by comparing the clicked MenuItem's Header text with the localized
        /// Strings values. The first chain needs a selected tree item; the block after it works on
        /// the multi-selection _selectedItems and is checked on every click. Any exception from
        /// either part goes to HandleException.
        /// </summary>
        private void TreeViewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // e.Source is used, not sender, so the MenuItem that raised the routed event decides
            // the command even when the handler is attached higher in the tree.
            MenuItem menuitem = e.Source as MenuItem;

            if (menuitem != null && menuitem.Header != null)
            {
                try
                {
                    // With no selected item the whole single-item chain is skipped, but the plural
                    // delete commands below still run.
                    object selectedItem = GetSelectedTreeView().SelectedItem;

                    if (selectedItem != null)
                    {
                        // The match is exact text equality, so a menu label that differs from its
                        // Strings value makes that menu item do nothing.
                        if (menuitem.Header.ToString().Equals(Strings.StrSetOPCServerType))
                        {
                            SelectOPCServerType();
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrActivateConfiguration))
                        {
                            ActivateSelectedConfiguration();
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrCloseWorkingConfiguration))
                        {
                            CloseWorkingConfiguration();
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrTakeOverValuesToActiveConfiguration))
                        {
                            CreateWorkingToActiveConfigurationDiff();
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrCreateWorkingCopyFromActiveConfiguration))
                        {
                            CreateWorkingCopyFromActiveConfiguration();
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrNewDevice))
                        {
                            StartNetworkScan();
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrNewObject))
                        {
                            // The new-object command accepts either a device or an object whose
                            // parent is a device, so it works from both tree levels.
                            DeviceViewModel deviceVM = null;

                            if (selectedItem is DeviceViewModel)
                            {
                                deviceVM = (DeviceViewModel)selectedItem;
                            }
                            else if (selectedItem is ObjectViewModel && ((ObjectViewModel)selectedItem).Parent is DeviceViewModel)
                            {
                                deviceVM = ((ObjectViewModel)selectedItem).Parent as DeviceViewModel;
                            }

                            if (deviceVM == null)
                            {
                                // This return leaves the whole handler, so the multi-selection
                                // block is skipped as well.
                                return;
                            }

                            // The cursor is saved so it can be restored once the modal dialog has
                            // closed.
                            var currentCursor = Cursor;
                            Cursor = Cursors.Wait;
                            var objectSelectionWindow = new ObjectSelectionWindow(this, Icon, Strings.StrNewObject);
                            // Only this one device is offered, and the dialog gets the HTTP
                            // client, address and command prefix so it can query the service
                            // itself.
                            objectSelectionWindow.Initialize(new List<DeviceViewModel> { deviceVM }, GetObjectConfigurationPattern(), true, _client, _address, _cmd);
                            bool? dialogResult = objectSelectionWindow.ShowDialog();
                            if (dialogResult == true)
                            {
                                // Only the keys (the identifiers) of the pairs chosen for this
                                // device are passed on; the names are dropped.
                                List<string> selectedObjects = objectSelectionWindow.GetSelectedIdentifierNamePairs(deviceVM.Identifier).Select(s => s.Key).ToList();
                                ExtendDevice(selectedObjects, deviceVM.Identifier);
                                deviceVM.IsExpanded = true;
                            }
                            Cursor = currentCursor;
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrNewDataValue))
                        {
                            // Like the object command, this accepts an object or a data value
                            // under an object, so the target object is found from either level.
                            ObjectViewModel objectVM = null;

                            if (selectedItem is ObjectViewModel)
                            {
                                objectVM = (ObjectViewModel)selectedItem;
                            }
                            else if (selectedItem is DataValueViewModel && ((DataValueViewModel)selectedItem).Parent is ObjectViewModel)
                            {
                                objectVM = ((DataValueViewModel)selectedItem).Parent as ObjectViewModel;
                            }

                            if (objectVM == null)
                            {
                                return;
                            }

                            // Blocks the UI thread until the service answers. A non-success status
                            // gives a null list, and then no dialog is shown and nothing changes.
                            var response = _client.GetAsync(_address + _cmd + "GetBACnetPropertiesForObject/" + objectVM.Identifier).Result;
                            List<string> Propertyselection = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<List<string>>(response.Content.ReadAsStringAsync().Result) : null;

                            List<string> dataValuesSelection = null;
                            if (Propertyselection != null)
                            {
                                // Data values already marked Deleted in the selected configuration
                                // are looked up so their properties can be offered again.
                                var deletedDataValues = GetDataValuesPerState(EItemState.Deleted, GetSelectedConfiguration());

                                // Sorting first adds the entries to the dictionary in alphabetical
                                // order.
                                Propertyselection.Sort();
                                var selectionDictionary = new Dictionary<string, bool>();
                                foreach (var prop in Propertyselection)
                                {
                                    // The lookup followed by Contains checks whether the object
                                    // already has a data value with identifier object identifier +
                                    // ";" + property; for object "X" and property
                                    // PROP_PRESENT_VALUE that is "X;PROP_PRESENT_VALUE".
                                    // Properties without one are offered unchecked.
                                    if (!objectVM.DataValues.Contains(objectVM.DataValues.FirstOrDefault(d => d.Identifier != null && d.Identifier.Equals(objectVM.Identifier + ";" + prop))))
                                    {
                                        selectionDictionary.Add(prop, false);
                                    }
                                    else
                                    {
                                        // A property that already exists is offered only when its
                                        // data value is marked Deleted, so it can be restored;
                                        // existing, undeleted ones are left out of the list.
                                        if (deletedDataValues.Select(d => d.Identifier).Contains(objectVM.Identifier + ";" + prop))
                                        {
                                            selectionDictionary.Add(prop, false);
                                        }
                                    }
                                }

                                var selectionListWindow = new SelectionListWindow(this, Icon, Strings.StrSelectProperties, selectionDictionary);
                                bool? dialogResult = selectionListWindow.ShowDialog();
                                if (dialogResult == true)
                                {
                                    // Selection holds the properties the user checked. On cancel
                                    // dataValuesSelection stays null and the tree is left
                                    // untouched.
                                    dataValuesSelection = selectionListWindow.Selection;
                                }
                            }

                            if (dataValuesSelection != null)
                            {
                                foreach (string dataValue in dataValuesSelection)
                                {
                                    // The configuration's XML node is cast to XmlDocument so
                                    // AddDataValue can create the new node in that configuration's
                                    // document.
                                    var configent = GetSelectedConfiguration();
                                    var newid = objectVM.Identifier + ";" + dataValue;
                                    // An existing view model, such as one marked Deleted, is
                                    // reused and set to New, so a restored property does not
                                    // become a second entry.
                                    var dataValueVM = objectVM.DataValues.FirstOrDefault(d => d.Identifier.Equals(newid));
                                    if (dataValueVM != null)
                                    {
                                        dataValueVM.State = EItemState.New;
                                    }
                                    else
                                    {
                                        dataValueVM = objectVM.AddDataValue((XmlDocument)configent.XMLNode, newid);
                                    }

                                    if (dataValueVM != null)
                                    {
                                        dataValueVM.State = EItemState.New;
                                    }
                                    // Marks every ancestor Changed, so the object, device and
                                    // configuration show that they hold pending edits.
                                    SetStateForAllParents(dataValueVM, EItemState.Changed);
                                }
                                objectVM.IsExpanded = true;

                                // The collection is replaced by a copy ordered by DisplayName, so
                                // new entries appear in sorted position rather than at the end.
                                objectVM.DataValues = new ObservableCollection<DataValueViewModel>(objectVM.DataValues.OrderBy<DataValueViewModel, string>(d => d.DisplayName));
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrDeleteDevice))
                        {
                            // Deleting a device only sets states: the device, its objects and
                            // their data values are marked Deleted, and the parent configuration
                            // is marked Changed.
                            if (selectedItem is DeviceViewModel)
                            {
                                DeviceViewModel deviceVM = (DeviceViewModel)selectedItem;
                                // Nothing changes unless the user confirms deletion of this
                                // identifier.
                                if (AskForDeleteConfirmed(deviceVM.Identifier))
                                {
                                    deviceVM.State = EItemState.Deleted;

                                    foreach (var objectVM in deviceVM.Objects)
                                    {
                                        objectVM.State = EItemState.Deleted;
                                        foreach (var dataValueVM in objectVM.DataValues)
                                        {
                                            dataValueVM.State = EItemState.Deleted;
                                        }
                                    }
                                    deviceVM.Parent.State = EItemState.Changed;
                                }
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrEdeExport))
                        {
                            // Works on a copy of the current multi-selection, and each entry is
                            // converted to DeviceViewModel for the export.
                            List<ViewModel> items = new List<ViewModel>(_selectedItems);
                            List<DeviceViewModel> deviceVMs = new List<DeviceViewModel>();

                            foreach (var view in items)
                            {
                                deviceVMs.Add(view as DeviceViewModel);
                            }

                            {
                                try
                                {
                                    // The exporter gets the HTTP settings, the selected
                                    // configuration GUID and the selected source protocol GUID.
                                    // Its errors are reported here and do not reach the outer
                                    // catch.
                                    EDEHelper ede = new EDEHelper(_client, _address, _cmd);
                                    ede.EDEExport(deviceVMs, GetSelectedConfigurationGuidStr(), GetSelectedSourceProtocolGuid().ToString());
                                }
                                catch (Exception exp)
                                {
                                    HandleException(exp);
                                }
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrDeleteObject))
                        {
                            if (selectedItem is ObjectViewModel)
                            {
                                ObjectViewModel objectVM = (ObjectViewModel)selectedItem;
                                if (AskForDeleteConfirmed(objectVM.Identifier))
                                {
                                    // The object and its data values are marked Deleted. Its
                                    // device (parent) and its configuration (grandparent) are
                                    // marked Changed.
                                    objectVM.State = EItemState.Deleted;
                                    foreach (var dataValueVM in objectVM.DataValues)
                                    {
                                        dataValueVM.State = EItemState.Deleted;
                                    }
                                    objectVM.Parent.State = EItemState.Changed;
                                    objectVM.Parent.Parent.State = EItemState.Changed;
                                }
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrAddToQuickView))
                        {
                            if (selectedItem is ObjectViewModel)
                            {
                                ObjectViewModel objectVM = (ObjectViewModel)selectedItem;
                                // The quick view takes a list of key/value lists, one per data
                                // value. Here one entry is built for the object's present-value
                                // property, named with the object's display name.
                                var dataValuesToAdd = new List<List<KeyValuePair<string, string>>>();
                                var kvpList = new List<KeyValuePair<string, string>>();
                                kvpList.Add(new KeyValuePair<string, string>("Identifier", objectVM.Identifier + ";PROP_PRESENT_VALUE"));
                                kvpList.Add(new KeyValuePair<string, string>("DisplayName", objectVM.DisplayName));
                                dataValuesToAdd.Add(kvpList);
                                // Uses the active configuration's GUID, not the selected one, and
                                // then brings the quick-view tab to the front.
                                quickViewControl.AddDataValues(dataValuesToAdd, GetActiveConfigurationGuidString(), GetSelectedSourceProtocolGuid().ToString());
                                tcBottom.SelectedItem = tiQuickview;
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrDeleteDataValue))
                        {
                            if (selectedItem is DataValueViewModel)
                            {
                                DataValueViewModel dataValueVM = (DataValueViewModel)selectedItem;
                                if (AskForDeleteConfirmed(dataValueVM.Identifier))
                                {
                                    // A data value has three ancestors: object, device and
                                    // configuration. All three are marked Changed.
                                    dataValueVM.State = EItemState.Deleted;
                                    dataValueVM.Parent.State = EItemState.Changed;
                                    dataValueVM.Parent.Parent.State = EItemState.Changed;
                                    dataValueVM.Parent.Parent.Parent.State = EItemState.Changed;
                                }
                            }
                        }
                    }

                    // The null-conditional check makes a null or empty selection skip the plural
                    // commands.
                    if (_selectedItems?.Count > 0)
                    {
                        if (menuitem.Header.ToString().Equals(Strings.StrDeleteDevices))
                        {
                            // One confirmation covers the whole selection, and the count is shown
                            // to the user.
                            if (AskForDeleteElementsConfirmed(_selectedItems.Count))
                            {
                                // The cast in the foreach expects every selected item to be a
                                // DeviceViewModel. Any other item throws InvalidCastException,
                                // which the outer catch reports, and items already processed keep
                                // their new state.
                                foreach (DeviceViewModel deviceVM in new List<ViewModel>(_selectedItems))
                                {
                                    deviceVM.State = EItemState.Deleted;

                                    foreach (var objectVM in deviceVM.Objects)
                                    {
                                        objectVM.State = EItemState.Deleted;
                                        foreach (var dataValueVM in objectVM.DataValues)
                                        {
                                            dataValueVM.State = EItemState.Deleted;
                                        }
                                    }
                                    deviceVM.Parent.State = EItemState.Changed;
                                }
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrDeleteObjects))
                        {
                            if (AskForDeleteElementsConfirmed(_selectedItems.Count))
                            {
                                // Same cascade as deleting a single object, applied to each
                                // selected item, which must be an ObjectViewModel.
                                foreach (ObjectViewModel objectVM in new List<ViewModel>(_selectedItems))
                                {
                                    objectVM.State = EItemState.Deleted;
                                    foreach (var dataValueVM in objectVM.DataValues)
                                    {
                                        dataValueVM.State = EItemState.Deleted;
                                    }
                                    objectVM.Parent.State = EItemState.Changed;
                                    objectVM.Parent.Parent.State = EItemState.Changed;
                                }
                            }
                        }
                        else if (menuitem.Header.ToString().Equals(Strings.StrDeleteDataValues))
                        {
                            if (AskForDeleteElementsConfirmed(_selectedItems.Count))
                            {
                                // The copy is walked from the end. Only states are set, so the
                                // order does not change the result.
                                List<ViewModel> listToRemove = new List<ViewModel>(_selectedItems);

                                for (int i = listToRemove.Count - 1; i >= 0; i--)
                                {
                                    DataValueViewModel dataValueVM = (DataValueViewModel)listToRemove[i];
                                    dataValueVM.State = EItemState.Deleted;
                                    dataValueVM.Parent.State = EItemState.Changed;
                                    dataValueVM.Parent.Parent.State = EItemState.Changed;
                                    dataValueVM.Parent.Parent.Parent.State = EItemState.Changed;
                                }
                            }

                        }
                    }


                }
                catch (Exception exp)
                {
                    HandleException(exp);
                }
            }
        }

        private void btnUpdateState_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the service state on request, with the same arguments the ten-second timer
            // uses.
            CheckServiceState(false, null);
        }

        private void ThirtySecondsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Errors are checked on every tick. Status flags and OPC state are refreshed only
            // while their toggle buttons are on.
            CheckErrors();
            if (_showStatusFlags)
            {
                CheckStatusFlags();
            }
            if (_showOPCState)
            {
                CheckOPCState();
            }
        }

        private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // COV registrations are dropped first, even when closing is then cancelled.
            UnregisterAllCovRegistrations();

            bool cancel = false;
            foreach (var config in _viewModel.ConfigViewModels)
            {
                // The |= operator does not short-circuit, so every configuration gets its
                // CheckChangesToBeTransferred call even after one has returned true. Any true
                // result cancels closing.
                cancel |= CheckChangesToBeTransferred(config);
            }

            if (cancel)
            {
                e.Cancel = true;
            }
            else
            {
                // The window state is saved only when the window really closes.
                SaveWindowState();
            }
        }

        private void tvConfiguration_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            // With at most one item selected, the right-clicked item becomes the selection, so the
            // context menu acts on it.
            if (_selectedItems.Count <= 1)
            {
                (sender as TreeViewItem).IsSelected = true;
            }
            else
            {
                object originalSource = e.OriginalSource;
                // With several items selected, only a right-click on a device outside the
                // selection replaces the selection. A right-click inside it keeps the
                // multi-selection for the plural commands.
                if (originalSource != null && originalSource is TextBlock && ((TextBlock)originalSource).DataContext is DeviceViewModel)
                {
                    DeviceViewModel deviceVM = ((TextBlock)originalSource).DataContext as DeviceViewModel;
                    if (!_selectedItems.Contains(deviceVM))
                        (sender as TreeViewItem).IsSelected = true;
                }
            }
        }

        private void EditConversionRulesButtonClick(object sender, RoutedEventArgs e)
        {
        }

        private void UpdateDataValueButtonClick(object sender, RoutedEventArgs e)
        {
            DataValueViewModel dataValueVM = GetSelectedTreeView().SelectedItem as DataValueViewModel;

            if (dataValueVM != null)
            {
                // ReadSingleDataValue returns null when there is nothing to show, and then the
                // grid is left as it is.
                string value = ReadSingleDataValue(dataValueVM.Identifier);

                if (value != null)
                {
                    var gridItemsSource = grdDetails.ItemsSource as List<GridModelItem>;
                    // Only the row whose Key equals the localized value label is updated.
                    var model = gridItemsSource.FirstOrDefault(i => i.Key.Equals(Strings.StrValue));
                    if (model != null)
                    {
                        model.Value = value;
                    }
                    // Setting ItemsSource to null and back makes the grid rebuild its rows, so the
                    // changed Value is displayed.
                    grdDetails.ItemsSource = null;
                    grdDetails.ItemsSource = gridItemsSource;
                }
            }
        }

        private void OneSecondTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The body runs on the UI thread through the dispatcher, so the status bar and text
            // box can be updated. The HTTP call inside it blocks that thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The global progress text is returned as a JSON-encoded string, so it is
                    // deserialized rather than used raw.
                    var json = _client.GetAsync(_address + _cmd + "getglobalgatewayprogress/").Result.Content.ReadAsStringAsync().Result;
                    string globalWaitingInfo = JsonConvert.DeserializeObject<string>(json);
                    UpdateStatusBar(null, null, null, globalWaitingInfo, false);
                    txtGlobalWaitingInfo.Text = globalWaitingInfo;
                }
                catch (Exception)
                {
                    UpdateStatusBar(null, null, null, Strings.StrServiceConnectionError, true);
                    // Any failure reaching the service locks the application and refreshes the
                    // control states. This handler only sets the lock; it never clears it.
                    _applicationIsLocked = true;
                    UpdateControlStates();
                }

            }), null);

        }

        private void TenSecondsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Service-state checks are skipped while the application is locked after a
                // connection error.
                if (!_applicationIsLocked)
                {
                    CheckServiceState(false, null);
                }
            }), null);
        }

        private void btnTextSearch_Click(object sender, RoutedEventArgs e)
        {
            StartTextSearch();
        }

        private void tcBottom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the statistics tab is shown and its timer is not running, the statistics are
            // fetched at once and the timer is started. Selecting the tab again while the timer
            // runs does nothing.
            if (tcBottom.SelectedItem == tiCommunicationStatistics)
            {
                if (!_commStatisticsTimer.Enabled)
                {
                    GetCommunicationStatistics();
                    _commStatisticsTimer.Elapsed += new System.Timers.ElapsedEventHandler(CommStatisticsTimer_Elapsed);
                    _commStatisticsTimer.Start();
                }
            }
        }

        private void CommStatisticsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Refreshes the communication statistics on each tick of the statistics timer.
            GetCommunicationStatistics();
        }

        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            Cursor currentCursor = Cursor;
            Cursor = Cursors.Wait;

            // Expanded is a routed event that bubbles up from nested items, so OriginalSource
            // gives the item that was actually expanded.
            TreeViewItem tvi = e.OriginalSource as TreeViewItem;
            if (tvi.DataContext is ConfigurationViewModel)
            {
                ConfigurationViewModel configVM = (ConfigurationViewModel)tvi.DataContext;
                // A single child named "loading..." is a placeholder. On the first expansion it is
                // cleared and the real children are loaded; later expansions find real children
                // and load nothing.
                if (configVM.Devices.Count == 1 && configVM.Devices[0].DisplayName == "loading...")
                {
                    configVM.Devices.Clear();
                    configVM.SubItems.Clear();
                    // At configuration level the fixed identifier "BACnetClient" is passed instead
                    // of an item identifier, together with the configuration's GUID.
                    LoadSubItems("BACnetClient", configVM.GUIDStr);
                }
            }
            else if (tvi.DataContext is DeviceViewModel)
            {
                DeviceViewModel deviceVM = (DeviceViewModel)tvi.DataContext;
                if (deviceVM.Objects.Count == 1 && deviceVM.Objects[0].DisplayName == "loading...")
                {
                    deviceVM.Objects.Clear();
                    deviceVM.SubItems.Clear();
                    var parent = deviceVM.Parent as ConfigurationViewModel;
                    LoadSubItems(deviceVM.Identifier, parent.GUIDStr);
                }
            }
            else if (tvi.DataContext is ObjectViewModel)
            {
                ObjectViewModel objectVM = (ObjectViewModel)tvi.DataContext;
                if (objectVM.DataValues.Count == 1 && objectVM.DataValues[0].DisplayName == "loading...")
                {
                    objectVM.DataValues.Clear();
                    objectVM.SubItems.Clear();
                    // The configuration GUID is reached through the object's device and then that
                    // device's configuration.
                    var configvm = (((ObjectViewModel)objectVM).Parent as DeviceViewModel).Parent as ConfigurationViewModel;
                    LoadSubItems((objectVM).Identifier, configvm.GUIDStr);
                }
            }

            // The cursor is restored only after the loading has finished.
            Cursor = currentCursor;
        }


        private void amiQuitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void amiAboutClick(object sender, RoutedEventArgs e)
        {
            // The about dialog is shown with the product key and expiry date held by the window.
            AboutDialog aboutDialog = new AboutDialog(this, string.Empty, _productKey, _expiryDate);
            aboutDialog.ShowDialog();
        }





        /// <summary>
        /// Searches depth-first: first the direct containers of ic, then each child container
        /// recursively. ContainerFromItem returns only containers that have been generated, so
        /// branches that are collapsed or virtualized are not searched and the result can be null.
        /// </summary>
        public static TreeViewItem FindTviFromObjectRecursive(ItemsControl ic, object o)
        {
            //Search for the object model in first level children (recursively)
            TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
            if (tvi != null) return tvi;
            //Loop through user object models
            foreach (object i in ic.Items)
            {
                //Get the TreeViewItem associated with the iterated object model
                TreeViewItem tvi2 = ic.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                if (tvi2 == null) continue;
                tvi = FindTviFromObjectRecursive(tvi2, o);
                if (tvi != null) return tvi;
            }
            return null;
        }

        private void btnRevertChanges_Click(object sender, RoutedEventArgs e)
        {
            // Discards edits by reloading from the source. The active configuration is reloaded
            // with LoadActiveConfiguration; a working configuration is reloaded from the file path
            // saved in the LastWorkingConfiguration setting.
            if (GetSelectedConfiguration().IsActiveConfiguration)
            {
                LoadActiveConfiguration();
            }
            else
            {
                LoadConfigurationFile(Properties.Settings.Default.LastWorkingConfiguration);
            }
        }

        // COV view event handling
        private void btnCovView_Checked(object sender, RoutedEventArgs e)
        {
            // Subscribes to value changes before registering, then collects the present-value
            // identifier of every object in the active configuration. With no active configuration
            // the list stays empty.
            Global.MainWindowStateInformation.CovHelper.CovValuesChangedEvent += CovHelper_CovValuesChangedEvent;

            // The GUIDs are read on the UI thread before the worker thread starts, and the lambda
            // captures them.
            string channelGuid = GetActiveConfigurationGuidString();
            string protGuid = GetActiveSourceProtocolGuidStr("BACnetClient");
            List<string> ids = new List<string>();

            foreach (DeviceViewModel device in _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration)?.Devices ?? Enumerable.Empty<DeviceViewModel>())
            {
                foreach (ObjectViewModel obj in device.Objects)
                {
                    if (!string.IsNullOrWhiteSpace(obj.Identifier))
                    {
                        ids.Add(obj.Identifier + ";PROP_PRESENT_VALUE");
                    }
                }
            }

            StartWait(Strings.StrRegisterCovWait);

            // Registration runs on its own thread so the UI stays responsive while the wait
            // display is shown.
            var t = new Thread(() =>
            {
                try
                {
                    Global.MainWindowStateInformation.CovHelper.RegisterCov(ids, channelGuid, protGuid, GetType().Name);
                }
                catch (Exception exception)
                {
                    // Errors are sent back to the UI thread, because HandleException shows UI.
                    Dispatcher.BeginInvoke(new Action(() => HandleException(exception)));
                }
                finally
                {
                    // StopWait is in finally, so the wait display ends on both success and
                    // failure.
                    StopWait();
                }
            });
            t.Start();
        }

        private void CovHelper_CovValuesChangedEvent(object sender, EventArgs e)
        {
            // The event can be raised off the UI thread, so the tree update is dispatched.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                List<List<KeyValuePair<string, string>>> results = ((CovValuesChangedEventArgs)e).Results;
                ConfigurationViewModel configVM = _viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration);

                foreach (List<KeyValuePair<string, string>> res in results)
                {
                    // A key that is missing gives a default pair, so its Value is null.
                    var identifier = res.FirstOrDefault(x => x.Key.Equals("Identifier")).Value;
                    var newValue = res.FirstOrDefault(x => x.Key.Equals("ActualValue")).Value;

                    foreach (DeviceViewModel device in configVM.Devices)
                    {
                        // Objects are matched by the prefix object identifier + ";".
                        // "X;PROP_PRESENT_VALUE" updates object "X", and the trailing separator
                        // stops "X1;..." from matching "X". Every device in the active
                        // configuration is searched.
                        var objectVM = device.Objects.FirstOrDefault(o => o.Identifier != null && identifier != null && identifier.StartsWith(o.Identifier + ";"));

                        if (objectVM != null)
                        {
                            objectVM.PresentValue = newValue;
                        }
                    }
                }
            }), null);
        }

        private void btnCovView_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking the COV view removes every COV registration.
            UnregisterAllCovRegistrations();
        }

        private void BtnStatusFlags_Checked(object sender, RoutedEventArgs e)
        {
            // The flags are fetched once right away; the flag set next makes the thirty-second
            // timer keep them current.
            CheckStatusFlags();
            _showStatusFlags = true;
        }

        private void BtnStatusFlags_Unchecked(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before the display, so timer ticks after this point no longer
            // refresh the status flags.
            _showStatusFlags = false;
            ClearStatusFlags();
        }

        private void btnOPCStatus_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the OPC state at once; the flag set next lets the thirty-second timer keep
            // refreshing it.
            CheckOPCState();
            _showOPCState = true;
        }

        private void btnOPCStatus_Unchecked(object sender, RoutedEventArgs e)
        {
            // The flag is cleared first, then the displayed OPC state is removed.
            _showOPCState = false;
            ClearOPCState();
        }

        /// <summary>
        /// Reads the current value to refresh the grid and to prefill the input dialog. It then
        /// sends the new value and, on success, reads the value back so the grid shows what the
        /// device now reports.
        /// </summary>
        private void WriteDataValueButtonClick(object sender, RoutedEventArgs e)
        {
            DataValueViewModel dataValueVM = GetSelectedTreeView().SelectedItem as DataValueViewModel;

            if (dataValueVM != null)
            {
                try
                {
                    string value = ReadSingleDataValue(dataValueVM.Identifier);
                    if (value != null)
                    {
                        var gridItemsSource = grdDetails.ItemsSource as List<GridModelItem>;
                        var model = gridItemsSource.FirstOrDefault(i => i.Key.Equals(Strings.StrValue));
                        if (model != null)
                        {
                            model.Value = value;
                        }
                        grdDetails.ItemsSource = null;
                        grdDetails.ItemsSource = gridItemsSource;
                    }

                    InputWindow inputWindow = new InputWindow(this, Global.DefaultTitle, Strings.StrNewValue, value, false);
                    bool? inputDialogResult = inputWindow.ShowDialog();
                    if (inputDialogResult == true)
                    {
                        // The BACnet write priority comes from the application settings.
                        uint writePrio = Properties.Settings.Default.BACnetWritePrio;
                        Guid channelGuid = GetActiveConfigurationGuid();
                        Guid protocolGuid = GetSelectedSourceProtocolGuid();

                        // The request body is a JSON list of key/value pairs: active configuration
                        // GUID, selected source protocol GUID, write priority, identifier and the
                        // text the user entered.
                        var c = new StringContent(JsonConvert.SerializeObject(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("ChannelGuid", channelGuid.ToString()), new KeyValuePair<string, string>("ProtocolGuid", protocolGuid.ToString()), new KeyValuePair<string, string>("WritePriority", writePrio.ToString()), new KeyValuePair<string, string>("Identifier", dataValueVM.Identifier), new KeyValuePair<string, string>("NewValue", inputWindow.Result) }), Encoding.UTF8, "application/json");
                        var response = _client.PutAsync(_address + _cmd + "WriteDataValue/", c).Result;

                        if (!response.IsSuccessStatusCode)
                        {
                            string error = string.Empty;
                            // The failure is told apart by the ReasonPhrase text. For "Bad
                            // Request" the service is asked for its last write error after a 500
                            // ms pause; any other failure reports the reason phrase itself.
                            if (response.ReasonPhrase == "Bad Request")
                            {
                                Thread.Sleep(500);
                                response = _client.GetAsync(_address + _cmd + "GetLastWriteError/").Result;
                                error = JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result);
                            }
                            else
                            {
                                error = response.ReasonPhrase;
                            }
                            HandleException(new ApplicationException(error));
                        }
                        else
                        {
                            // A successful write is followed by a fresh read, so the grid shows
                            // the value read back from the service.
                            value = ReadSingleDataValue(dataValueVM.Identifier);

                            if (value != null)
                            {
                                var gridItemsSource = grdDetails.ItemsSource as List<GridModelItem>;
                                var model = gridItemsSource.FirstOrDefault(i => i.Key.Equals(Strings.StrValue));
                                if (model != null)
                                {
                                    model.Value = value;
                                }
                                grdDetails.ItemsSource = null;
                                grdDetails.ItemsSource = gridItemsSource;
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    HandleException(exp);
                }
            }
        }

        private void BtnNewConfiguration_Click(object sender, RoutedEventArgs e)
        {
            CreateNewConfiguration();
        }

        private void FrmMain_ContentRendered(object sender, EventArgs e)
        {
            // After the first render the first configuration is selected, if there is one. The
            // DataContext is expected to be a BaseViewModelContainer.
            BaseViewModelContainer container = this.DataContext as BaseViewModelContainer;

            if (container.ConfigViewModels != null && container.ConfigViewModels.Count > 0)
            {
                container.ConfigViewModels[0].IsSelected = true;
            }

        }

        private void CommStatisticsControl_ResetCOVCounter(object sender, EventArgs e)
        {
            // The identifier whose COV counter should be reset comes from the event arguments.
            string id = ((COVCounterResetEventArgs)e).Identifier;
            var channelGuid = GetActiveConfigurationGuid();
            var protocolGuid = GetSelectedSourceProtocolGuid();
            // The request body holds the active configuration GUID, the selected source protocol
            // GUID and the identifier, sent as JSON key/value pairs.
            var c = new StringContent(JsonConvert.SerializeObject(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("ChannelGuid", channelGuid.ToString()), new KeyValuePair<string, string>("ProtocolGuid", protocolGuid.ToString()), new KeyValuePair<string, string>("Identifier", id) }), Encoding.UTF8, "application/json");
            try
            {
                var response = _client.PutAsync(_address + _cmd + "resetcovcounter/", c).Result;

                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is reported with its reason phrase; exceptions go to
                    // HandleException.
                    HandleResponseError(Strings.StrErrorResetCOVCounter, response.ReasonPhrase);
                }
            }
            catch (Exception exp)
            {
                HandleException(exp);
            }
        }

        private void btnImportConfiguration_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.InitialDirectory = GetLastConfigurationPath();
            openFileDlg.Filter = "XML Files(*.xml)|*.xml";
            openFileDlg.Title = Strings.StrOpenFileDialogTitle;

            bool? result = openFileDlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                // The active configuration's own file cannot be imported. The paths are compared
                // as exact strings.
                if (openFileDlg.FileName.Equals(_viewModel.ConfigViewModels.FirstOrDefault(m => m.IsActiveConfiguration)?.FilePath))
                {
                    MessageBox.Show(Strings.StrErrorCannotOpenActiveConfiguration, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Imported files are kept in the application data folder under their original file
                // name.
                string copyTarget = Path.Combine(Global.ApplicationDataPath, Path.GetFileName(openFileDlg.FileName));

                // When the chosen file is already that target, nothing is copied. Otherwise an
                // existing file is overwritten only after the user confirms.
                if (!copyTarget.Equals(openFileDlg.FileName))
                {
                    if (File.Exists(copyTarget))
                    {
                        if (!AskForOverwriteExistingConfigurationConfirmed(copyTarget))
                            return;
                    }

                    File.Copy(openFileDlg.FileName, copyTarget, true);
                }

                // The configuration is loaded from the copy in the application data folder, not
                // from the chosen file.
                LoadConfigurationFile(copyTarget);
            }
        }
    }
}
