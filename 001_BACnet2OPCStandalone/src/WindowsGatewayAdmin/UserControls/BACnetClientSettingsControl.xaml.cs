/*
 * Code-behind for a WPF control that edits BACnet client settings. Initialize creates a view
 * model, sets it as the DataContext and listens to its property changes. It also passes in the
 * active Ethernet and Wi-Fi interfaces and binds the broadcast distribution grid to the selected
 * data link layer. The click and selection handlers edit the view model's data link list and
 * selection, then call UpdateControlStates so the remove buttons match the list sizes.
 * SaveSettings writes the view model's data link settings and the global write priority.
 * Initialize must run first, because several handlers cast DataContext directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WindowsGatewayAdmin;
using WindowsGatewayAdmin.Properties;

namespace WindowsGatewayAdmin
{
    public partial class BACnetClientSettingsControl : UserControl
    {
        /// <summary>
        /// Read from DataContext on every access, so it is null until Initialize runs; callers
        /// mostly use null-conditional access for that reason.
        /// </summary>
        private BACnetClientSettingsViewModel _viewModel => DataContext as BACnetClientSettingsViewModel;

        public BACnetClientSettingsControl()
        {
            InitializeComponent();
            // Both mode panels start hidden, which matches the "Normal" IP mode.
            grdBBMDBottom.Visibility = Visibility.Collapsed;
            grdFDBottom.Visibility = Visibility.Collapsed;

            // Set only after InitializeComponent so that cbIPMode_SelectionChanged ignores
            // selection events raised while the XAML loads.
            _componentInitialized = true;
        }

        public void Initialize(XmlNode xmlNode, List<KeyValuePair<string, string>> networkSettings)
        {
            var viewModel = new BACnetClientSettingsViewModel();
            DataContext = viewModel;
            viewModel.PropertyChanged += Model_PropertyChanged;
            
            // SaveSettings unboxes SelectedItem to uint, so the combo box items must be uint
            // values for this selection and the later save to line up.
            cbGlobalWritePrio.SelectedItem = Settings.Default.BACnetWritePrio;

            // Only interfaces that are up and of Ethernet or Wireless80211 type are offered;
            // loopback, tunnel and down interfaces are left out.
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up
                                                                           && (i.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                                                               || i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                                                                  .ToList();
            viewModel.Initialize(xmlNode, networkSettings, networkInterfaces);
            // Null when there is no selected layer or it has no BBMD settings, which leaves the
            // grid empty.
            dgBDTable.ItemsSource = viewModel.SelectedDataLinkLayer?.BBMDSettings?.BroadcastDistributionTable;

            UpdateControlStates();
        }

        public bool ExistsDataLinkConflicts(out string errorMessages)
        {
            errorMessages = string.Empty;
            var grouped = _viewModel.DataLinkLayers.GroupBy(d => d.IPAddress).ToList();

            foreach (var ipGroups in grouped)
            {
                foreach (var ports in ipGroups.GroupBy(d => d.UDPPort).ToList())
                {
                    if (ports.Count() > 1)
                    {
                        errorMessages = Strings.StrDataLinksHaveSamePort;
                        return true;
                    }
                }
            }

            return false;
        }

        public void SaveSettings()
        {
            (DataContext as BACnetClientSettingsViewModel)?.SaveDataLinkLayerSettings();
            Settings.Default.BACnetWritePrio = (uint)cbGlobalWritePrio.SelectedItem;
        }

        private void UpdateControlStates()
        {
            // The lifted comparison on a null count yields false, so the button is disabled
            // whenever any link in the chain is null.
            btnRemoveBBMDAddress.IsEnabled = _viewModel?.SelectedDataLinkLayer?.BBMDSettings?.BroadcastDistributionTable.Count > 0;
            // At least one data link layer must remain, so removal needs two or more.
            btnRemoveDataLink.IsEnabled = _viewModel?.DataLinkLayers.Count > 1;
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var model = sender as BACnetClientSettingsViewModel;
            if (model is null)
                return;

            switch (e.PropertyName)
            {
                // Turning device search off disables the permanent flag and the timing fields.
                // Turning it on re-enables the timing fields even if permanent search is already
                // set.
                case "EnableDeviceSearch":
                    chkEnablePermanentDeviceSearch.IsEnabled = model.EnableDeviceSearch;
                    txtSearchInterval.IsEnabled = model.EnableDeviceSearch;
                    txtSearchLength.IsEnabled = model.EnableDeviceSearch;
                    break;
                case "EnablePermanentDeviceSearch":
                    txtSearchInterval.IsEnabled = !model.EnablePermanentDeviceSearch;
                    txtSearchLength.IsEnabled = !model.EnablePermanentDeviceSearch;
                    break;
                // Listed only so these notifications fall through without effect.
                case "DeviceSearchIntervalInMinutes":
                case "DeviceSearchLengthInSeconds":
                    break;
                // Raised only when the property itself is reassigned. Adding to or removing from
                // the collection is handled by UpdateControlStates in the click handlers.
                case "DataLinkLayers":
                    btnRemoveDataLink.IsEnabled = model.DataLinkLayers.Count > 1;
                    break;
            }
        }

        private void btnAddBBMDAddress_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.AddBroadcastDistributionEntry(txtBBMDIPAddress.Text, txtBBMDPort.Text, txtBBMDSNMask.Text);
            UpdateControlStates();
        }

        private void btnRemoveBBMDAddress_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgBDTable.SelectedItem as BroadcastDistributionEntry;
            _viewModel.RemoveBroadcastDistributionEntry(selected);
            UpdateControlStates();
        }

        private void btnAddDataLink_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (BACnetClientSettingsViewModel)DataContext;
            // Number is the 1-based position in the list. The new link defaults to the standard
            // BACnet/IP port 47808 and network number 0. Selecting it raises
            // cbDataLink_SelectionChanged, which makes it the view model's selected layer.
            var newDataLink = new DataLinkLayerDescription { Number = viewModel.DataLinkLayers.Count + 1, UDPPort = "47808", NetNumber = "0" };
            viewModel.DataLinkLayers.Add(newDataLink);
            cbDataLink.SelectedItem = newDataLink;
            UpdateControlStates();
        }

        private void btnRemoveDataLink_Click(object sender, RoutedEventArgs e)
        {
            var index = cbDataLink.SelectedIndex;
            var viewModel = (BACnetClientSettingsViewModel)DataContext;
            viewModel.DataLinkLayers.RemoveAt(index);

            // Renumbers the links so Number stays contiguous from 1. With three links, removing
            // the second turns the old third into number 2.
            foreach (var link in viewModel.DataLinkLayers)
            {
                link.Number = viewModel.DataLinkLayers.IndexOf(link) + 1;
            }

            // If the removed item was last, the index now equals Count, so the new last item is
            // selected. Otherwise the item that moved into the freed index is selected. For
            // example, with three links, removing index 2 selects index 1, and removing index 0
            // selects the new index 0.
            if (index == viewModel.DataLinkLayers.Count)
            {
                cbDataLink.SelectedItem = viewModel.DataLinkLayers.Last();
            }
            else
            {
                cbDataLink.SelectedItem = viewModel.DataLinkLayers[index];
            }

            UpdateControlStates();
        }

        private void cbDataLink_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = (BACnetClientSettingsViewModel)DataContext;
            if (cbDataLink.SelectedItem != null) {
                model.SelectedDataLinkLayer = cbDataLink.SelectedItem as DataLinkLayerDescription;
                // The interface is matched by either IP address or MAC address; the result is null
                // if neither matches.
                model.SelectedNetworkInterface = model.NetworkInterfaceDescriptions.FirstOrDefault(n => n.IPAddress.Equals(model.SelectedDataLinkLayer.IPAddress) || n.MACAddress.Equals(model.SelectedDataLinkLayer.MACAddress));
                // Clearing the source first makes the grid rebuild its rows even when the new
                // source is the same collection instance.
                dgBDTable.ItemsSource = null;
                dgBDTable.ItemsSource = model.SelectedDataLinkLayer?.BBMDSettings?.BroadcastDistributionTable;
                UpdateControlStates();
            }
        }

        private bool _componentInitialized = false;
        private void cbIPMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_componentInitialized)
                return;

            // Only items that are these exact strings match; anything else falls to the default
            // case and changes nothing.
            switch (cbIPMode.SelectedItem)
            {
                case "Normal":
                    grdBBMDBottom.Visibility = Visibility.Collapsed;
                    grdFDBottom.Visibility = Visibility.Collapsed;
                    break;
                case "BBMD":
                    grdBBMDBottom.Visibility = Visibility.Visible;
                    grdFDBottom.Visibility = Visibility.Collapsed;
                    dgBDTable.ItemsSource = null;
                    dgBDTable.ItemsSource = _viewModel.SelectedDataLinkLayer.BBMDSettings.BroadcastDistributionTable;
                    break;
                case "Foreign Device":
                    grdBBMDBottom.Visibility = Visibility.Collapsed;
                    grdFDBottom.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        private void cbDataLinkType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This event can fire during InitializeComponent before cbIPMode is assigned.
            if (cbIPMode is null)
                return;

            // IP mode applies only to the "IP" data link type. A missing view model or selection
            // compares as false and disables the mode selector.
            bool isIP = _viewModel?.SelectedDataLinkLayer?.DataLinkType == "IP";
            cbIPMode.IsEnabled = isIP;
        }
    }
}
