using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json;
using WindowsGatewayAdmin.Properties;
using Timer = System.Timers.Timer;

namespace WindowsGatewayAdmin
{
    public partial class MainWindow : Window
    {
        private void Initialize()
        {
            _address = "http://" + Settings.Default.HTTTPServerAddress + ":" + Settings.Default.HTTTPServerPort + "/";
            _cmd = Global.GatewayCommand;
            _client = new HttpClient { BaseAddress = new Uri(_address) };
            DataContext = new BaseViewModelContainer();

            // Intervals are in milliseconds (30000 = 30 s). They are only created here, not
            // started, and System.Timers.Timer raises Elapsed on a thread-pool thread rather than
            // the UI thread.
            _thirtySecondsTimer = new Timer(30000);
            _thirtySecondsTimer.Elapsed += ThirtySecondsTimer_Elapsed;
            _tenSecondsTimer = new Timer(10000);
            _tenSecondsTimer.Elapsed += TenSecondsTimer_Elapsed;
            _oneSecondTimer = new Timer(1000);
            _oneSecondTimer.Elapsed += OneSecondTimer_Elapsed;

            // Both the COV helper and the event view receive the HttpClient, so they must be set
            // up after it is created.
            Global.MainWindowStateInformation.CovHelper = new CovHelper(_client, _address, _cmd, Settings.Default.COVViewUpdateInterval);
            eventViewControl.Initialize(_client, _address, _cmd);
            Closing += eventViewControl.Window_Closing;

            CheckServiceState();
            // Configurations are loaded only while _applicationIsLocked is false. A failure during
            // loading is reported, and InitComplete is still set afterwards.
            if (!_applicationIsLocked)
            {
                try
                {
                    LoadActiveConfiguration();
                    LoadConfigurationFile(Settings.Default.LastWorkingConfiguration);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
            InitComplete = true;
        }

        /// <summary>
        /// A null flag leaves that part of the status bar unchanged. The text and its colour are
        /// replaced on every call.
        /// </summary>
        private void UpdateStatusBar(bool? licenseValid, bool? serviceConnected, bool? communicationInitialized, string text, bool isError)
        {
            if (licenseValid.HasValue)
                txtLicenseState.Text = Strings.StrLicenseState + ": " + (licenseValid.Value ? Strings.StrOK : Strings.StrNoValidLicenseFound);
            if (serviceConnected.HasValue)
                txtServiceState.Text = Strings.StrServiceState + ": " + (serviceConnected.Value ? Strings.StrOK : Strings.StrServiceConnectionError);
            if (communicationInitialized.HasValue)
                txtCommunicationState.Text = communicationInitialized.Value ? Strings.StrCommunicationActive : string.Empty;
            txtStatusText.Text = text;
            txtStatusText.Foreground = isError ? Brushes.Red : Brushes.Black;
        }

        private void WriteToServiceStateDataGrid(List<GridModelItem> gridModel)
        {
            grdServiceState.ItemsSource = gridModel;
        }

        /// <summary>
        /// Assumes tab 0 always holds the active configuration.
        /// </summary>
        private void SetActiveConfigurationRunning(bool running)
        {
            ((TabItem)tcConfigurations.Items[0]).Header = running ? Strings.StrActiveConfiguration + " (" + Strings.StrCommunicationActive + ")" : Strings.StrActiveConfiguration;
        }

        private bool ValidateDeviceIDRange(ConfigurationViewModel configuration)
        {
            // A null configuration fails without any message.
            if (configuration == null)
                return false;

            var deviceIdSetting = configuration.ProtocolSettings.FirstOrDefault(s => s.Key.Equals("BACnetClientDeviceId"));
            // When the key is absent, FirstOrDefault yields a default pair whose Key is null. A
            // configuration without this setting therefore passes.
            if (deviceIdSetting.Key == null)
                return true;

            string message = null;
            // Accepts whole numbers 0 through 4194302. Blank text gets its own message; text that
            // is negative, non-numeric or larger, e.g. 4194303, is out of range. Only one warning
            // is shown.
            if (string.IsNullOrWhiteSpace(deviceIdSetting.Value))
                message = Strings.StrNoDeviceIdSet;
            else if (!uint.TryParse(deviceIdSetting.Value, out var deviceId) || deviceId > 4194302)
                message = Strings.StrErrDeviceIDOutOfRange;

            if (message != null)
                MessageBox.Show(message, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return message == null;
        }

        private string GetNewConfigurationFilePath()
        {
            var dialog = new SaveFileDialog { Title = Strings.StrSaveFileDialogTitle, Filter = "XML Files(*.xml)|*.xml", InitialDirectory = GetLastConfigurationPath() };
            // ShowDialog returns null or false on cancel, and both map to a null path.
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        private bool AskForOverwriteExistingConfigurationConfirmed(string filePath)
        {
            return MessageBox.Show(string.Format(Strings.StrAskForOverwriteConfigTemplate, filePath), Global.DefaultTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Blocks the calling thread on .Result until the service answers. Parameters go out as a
        /// JSON array of Key/Value objects, and a transport failure surfaces as an
        /// AggregateException.
        /// </summary>
        private HttpResponseMessage Post(string action, List<KeyValuePair<string, string>> parameters)
        {
            return _client.PostAsync(_address + _cmd + action, new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json")).Result;
        }

        private void ActivateSelectedConfiguration()
        {
            var configuration = GetSelectedConfiguration();
            // The activation is abandoned when the selection is already active or
            // CheckChangesToBeTransferred returns true.
            if (configuration == null || configuration.IsActiveConfiguration || CheckChangesToBeTransferred(configuration))
                return;

            var response = Post("SetNewActiveConfiguration/", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("channelguid", configuration.GUIDStr),
                new KeyValuePair<string, string>("activeconfigurationtoreplaceguid", GetActiveConfigurationGuidString()),
                new KeyValuePair<string, string>("newconfigurationpath", configuration.FilePath)
            });
            if (!response.IsSuccessStatusCode)
                HandleResponseError(Strings.StrErrorLoadConfiguration, response.ReasonPhrase);
            else
                LoadActiveConfiguration();
        }

        private void CloseWorkingConfiguration()
        {
            var configuration = GetSelectedConfiguration();
            if (configuration == null || configuration.IsActiveConfiguration || CheckChangesToBeTransferred(configuration))
                return;

            _viewModel.ConfigViewModels.Remove(configuration);
            // Tree view 1 shows the working configuration; its items and the selection are dropped
            // along with it.
            GetTreeViewByIndex(1).ItemsSource = null;
            _selectedItems.Clear();
            // Clearing the stored path keeps the closed configuration from being reopened on the
            // next start.
            Settings.Default.LastWorkingConfiguration = string.Empty;
            Settings.Default.Save();
            UpdateControlStates();
        }

        private void CreateWorkingCopyFromActiveConfiguration()
        {
            var activeConfiguration = _viewModel.ConfigViewModels.FirstOrDefault(c => c.IsActiveConfiguration);
            // A null path covers both a missing active configuration and a cancelled dialog.
            var filePath = activeConfiguration == null ? null : GetNewConfigurationFilePath();
            if (filePath == null)
                return;

            var response = Post("CloneConfiguration/", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("originalconfigurationguid", activeConfiguration.GUIDStr),
                new KeyValuePair<string, string>("configurationfilepath", filePath),
                new KeyValuePair<string, string>("setasworkingconfiguration", "true")
            });
            if (!response.IsSuccessStatusCode)
            {
                HandleResponseError(Strings.StrErrorCreateConfiguration, response.ReasonPhrase);
                return;
            }

            // The folder and working path are persisted only after the service has created the
            // clone.
            SaveLastConfigurationPath(Path.GetDirectoryName(filePath));
            Settings.Default.LastWorkingConfiguration = filePath;
            Settings.Default.Save();
            ShowWorkingConfiguration(response.Content, filePath);
        }

        /// <summary>Marks the devices that the working configuration adds or lacks as new or deleted in the active configuration.</summary>
        private void CreateWorkingToActiveConfigurationDiff()
        {
            var workingConfiguration = GetSelectedConfiguration();
            var activeConfiguration = _viewModel.ConfigViewModels.FirstOrDefault(c => c.IsActiveConfiguration);
            if (workingConfiguration == null || workingConfiguration.IsActiveConfiguration || activeConfiguration == null)
                return;

            // Both sides must have real devices loaded before identifiers can be compared. A lone
            // placeholder has a null identifier and would match nothing.
            LoadDevices(workingConfiguration);
            LoadDevices(activeConfiguration);

            // ToList takes a snapshot because the loop adds to activeConfiguration.Devices, which
            // the All check in the filter also enumerates. Without it, the enumeration would fail
            // once the collection changes.
            foreach (var device in workingConfiguration.Devices.Where(d => d.Identifier != null && activeConfiguration.Devices.All(a => a.Identifier != d.Identifier)).ToList())
            {
                var response = Post("getconfigurationpart/", new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("configurationguid", workingConfiguration.GUIDStr),
                    new KeyValuePair<string, string>("protocolguid", GetSourceProtocolGuid(workingConfiguration.GUIDStr).ToString()),
                    new KeyValuePair<string, string>("parentidentifier", device.Identifier)
                });
                // A device whose part cannot be fetched is skipped silently and simply does not
                // appear as New.
                if (!response.IsSuccessStatusCode)
                    continue;

                // The node is imported into the active configuration's document so the new
                // device's XML belongs to that document. The cast requires XMLNode to be an
                // XmlDocument.
                var deviceNode = ((XmlDocument)activeConfiguration.XMLNode).ImportNode(JsonConvert.DeserializeXmlNode(response.Content.ReadAsStringAsync().Result).DocumentElement, true);
                var newDevice = new DeviceViewModel(deviceNode, activeConfiguration);
                SetState(newDevice, EItemState.New);
                activeConfiguration.Devices.Add(newDevice);
                activeConfiguration.SubItems.Add(newDevice);
            }

            // This runs after the additions. Devices added above carry identifiers that exist in
            // the working configuration, so they are never marked Deleted here.
            foreach (var device in activeConfiguration.Devices.Where(d => d.Identifier != null && workingConfiguration.Devices.All(w => w.Identifier != d.Identifier)))
                SetState(device, EItemState.Deleted);

            // Marks the active configuration as changed and switches to its tab so the diff is
            // visible.
            activeConfiguration.State = EItemState.Changed;
            tcConfigurations.SelectedIndex = 0;
            RefreshTreeView(0);
        }

        private void LoadDevices(ConfigurationViewModel configuration)
        {
            // A single device with a null Identifier counts as a placeholder for children not yet
            // fetched. It is replaced by the loaded items, and any other shape is left unchanged.
            if (configuration.Devices.Count == 1 && configuration.Devices[0].Identifier == null)
            {
                configuration.Devices.Clear();
                configuration.SubItems.Clear();
                LoadSubItems("BACnetClient", configuration.GUIDStr);
            }
        }

        private static void SetState(DeviceViewModel device, EItemState state)
        {
            device.State = state;
            // Objects with a null Identifier are skipped as placeholders. Every data value of a
            // real object gets the state.
            foreach (var objectVM in device.Objects.Where(o => o.Identifier != null))
            {
                objectVM.State = state;
                foreach (var dataValueVM in objectVM.DataValues)
                    dataValueVM.State = state;
            }
        }

        private void SearchWindow_Closed(object sender, EventArgs e)
        {
            _searchWindow = null;
        }

        private void tvConfiguration_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _selectedItems.Clear();
            var details = new List<GridModelItem>();
            // Both setting grids are cleared first so a previous selection's settings never stay
            // editable.
            bacNetClientConfigControl.ItemsSource = null;
            bacNetClientDeviceControl.ItemsSource = null;

            if (e.NewValue is ViewModel model)
                _selectedItems.Add(model);

            if (e.NewValue is ConfigurationViewModel configuration)
            {
                details.Add(new GridModelItem(Strings.XMLTextToString("ConfigurationPath"), configuration.FilePath));
                // The settings view model is built once per configuration, which also keeps the
                // change handler from being subscribed twice.
                if (configuration.ProtocolSettingsViewModel == null)
                {
                    configuration.ProtocolSettingsViewModel = new ProtocolSettingsViewModel(configuration.ProtocolSettings);
                    configuration.ProtocolSettingsViewModel.ProtocolSettingChangedEvent += configuration.ProtocolSettingsViewModel_ProtocolSettingChangedEvent;
                }
                bacNetClientConfigControl.ItemsSource = configuration.ProtocolSettingsViewModel.Settings;
            }
            else if (e.NewValue is DeviceViewModel device)
            {
                details.Add(new GridModelItem(Strings.StrId, device.Identifier));
                details.Add(new GridModelItem(Strings.StrName, device.DisplayName));
                details.Add(new GridModelItem(Strings.StrState, device.StateText ?? device.State.ToString()));
                bacNetClientDeviceControl.ItemsSource = device.DeviceSettings;
            }
            else if (e.NewValue is ObjectViewModel objectVM)
            {
                details.Add(new GridModelItem(Strings.StrObjectIdentifier, objectVM.Identifier));
                details.Add(new GridModelItem(Strings.StrObjectName, objectVM.DisplayName));
                details.Add(new GridModelItem(Strings.StrValue, objectVM.PresentValue));
                details.Add(new GridModelItem(Strings.StrOPCState, objectVM.OPCState));
            }
            else if (e.NewValue is DataValueViewModel dataValue)
            {
                details.Add(new GridModelItem(Strings.StrId, dataValue.Identifier));
                details.Add(new GridModelItem(Strings.StrValue, null));
            }

            grdDetails.ItemsSource = details;
            UpdateControlStates();
        }

        private void SettingsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed text edits of a SettingModel row are handled; cancels and other
            // editors are ignored.
            if (e.EditAction != DataGridEditAction.Commit || !(e.Row.Item is SettingModel setting) || !(e.EditingElement is TextBox textBox))
                return;

            if (sender == bacNetClientConfigControl && _selectedItems.FirstOrDefault() is ConfigurationViewModel configuration)
            {
                // The view model and the configuration XML are updated together so the displayed
                // and stored values match.
                configuration.ProtocolSettingsViewModel.ChangeSetting(setting.Key, textBox.Text);
                configuration.ChangeXML(setting.Key, textBox.Text);
            }
            else if (sender == bacNetClientDeviceControl && _selectedItems.FirstOrDefault() is DeviceViewModel device)
            {
                device.ChangeDeviceSetting(setting.Key, textBox.Text);
                // A device edit marks its parent configuration as Changed.
                device.Parent.State = EItemState.Changed;
            }
        }

        private void btnSaveConfiguration_Click(object sender, RoutedEventArgs e)
        {
            var configuration = GetSelectedConfiguration();
            if (configuration == null)
                return;
            TransferConfigurationElementsToService(configuration);
            RefreshTreeView();
        }

        private void amiSaveConfigurationAs_Click(object sender, RoutedEventArgs e)
        {
            var configuration = GetSelectedConfiguration();
            var filePath = configuration == null ? null : GetNewConfigurationFilePath();
            if (filePath == null)
                return;

            try
            {
                var response = Post("SaveConfigurationAs/", new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("channelguid", configuration.GUIDStr),
                    new KeyValuePair<string, string>("configurationfilepath", filePath)
                });
                if (!response.IsSuccessStatusCode)
                {
                    HandleResponseError(Strings.StrErrorSaveConfiguration, response.ReasonPhrase);
                    return;
                }
                SaveLastConfigurationPath(Path.GetDirectoryName(filePath));
                // The saved copy is then loaded from its new path.
                LoadConfigurationFile(filePath);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void amiSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                XmlDocument settingsDoc = null;
                var response = _client.GetAsync(_address + _cmd + "GetSettings").Result;
                // Each of the three reads fails independently. A failure shows a warning and hands
                // null to the settings window.
                if (response.IsSuccessStatusCode)
                    settingsDoc = JsonConvert.DeserializeXmlNode(response.Content.ReadAsStringAsync().Result);
                else
                    MessageBox.Show(string.Format(Strings.ErrorReadSettingsTemplate, Environment.NewLine, Environment.NewLine, response.ReasonPhrase), Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                response = _client.GetAsync(_address + _cmd + "GetAllStandardProperties").Result;
                var standardProperties = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<List<KeyValuePair<string, List<string>>>>(response.Content.ReadAsStringAsync().Result) : null;
                if (!response.IsSuccessStatusCode)
                    MessageBox.Show(string.Format(Strings.ErrorReadStandardPropsTemplate, Environment.NewLine, Environment.NewLine, response.ReasonPhrase), Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                response = _client.GetAsync(_address + _cmd + "GetNetworkSettings").Result;
                var networkSettings = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result) : null;
                if (!response.IsSuccessStatusCode)
                    MessageBox.Show(string.Format(Strings.ErrorReadNetworkSettingsTemplate, Environment.NewLine, Environment.NewLine, response.ReasonPhrase), Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                // The sort order is captured before the dialog so a change made inside it can be
                // detected afterwards.
                var sortOrder = Settings.Default.SortOrder;
                var settingsWindow = new SettingsWindow(settingsDoc, standardProperties, networkSettings, _gatewayIsInitialized) { Owner = this };
                if (settingsWindow.ShowDialog() != true)
                    return;

                // Nothing is written back when the settings could not be read, and this includes
                // the network settings.
                if (settingsDoc != null)
                {
                    response = _client.PutAsync(_address + _cmd + "ChangedSettings", new StringContent(JsonConvert.SerializeXmlNode(settingsDoc), Encoding.UTF8, "application/json")).Result;
                    if (!response.IsSuccessStatusCode)
                        MessageBox.Show(string.Format(Strings.ErrorWriteSettingsTemplate, Environment.NewLine, Environment.NewLine, response.ReasonPhrase), Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                    if (settingsWindow.bacNetClientControl.DataContext is BACnetClientSettingsViewModel clientSettings)
                    {
                        response = _client.PutAsync(_address + _cmd + "SetNetworkSettings", new StringContent(JsonConvert.SerializeObject(clientSettings.NetworkSettings), Encoding.UTF8, "application/json")).Result;
                        if (!response.IsSuccessStatusCode)
                            MessageBox.Show(string.Format(Strings.ErrorWriteNetworkSettingsTemplate, Environment.NewLine, Environment.NewLine, response.ReasonPhrase), Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                if (sortOrder != Settings.Default.SortOrder)
                    SortTreeView(Settings.Default.SortOrder);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void btnNetworkScan_Click(object sender, RoutedEventArgs e)
        {
            StartNetworkScan();
        }

        private void btnCommunicationStart_Click(object sender, RoutedEventArgs e)
        {
            // Start addresses the active configuration by GUID, while Stop sends no GUID.
            SendCommunicationCommand("StartCommunication/" + GetActiveConfigurationGuidString(), Strings.StrErrorStartCommunication);
        }

        private void btnCommunicationStop_Click(object sender, RoutedEventArgs e)
        {
            SendCommunicationCommand("StopCommunication/", Strings.StrErrorStopCommunication);
        }

        private void SendCommunicationCommand(string action, string errorMessage)
        {
            try
            {
                var response = _client.GetAsync(_address + _cmd + action).Result;
                if (!response.IsSuccessStatusCode)
                    HandleResponseError(errorMessage, response.ReasonPhrase);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // The service state is refreshed even after a failed or throwing request.
            CheckServiceState();
        }
    }
}
