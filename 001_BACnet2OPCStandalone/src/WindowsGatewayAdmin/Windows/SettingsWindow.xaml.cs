/*
 * Code-behind for a settings dialog that edits two things: local application settings and an XML
 * settings document passed in by the caller. The constructor fills the combo boxes and text fields
 * from the application settings. It then builds a SettingsTreeViewModel from the document as the
 * data context and hands the BACnet client section to its own control. Selecting a tree node shows
 * one of four panels and reloads that panel's controls through SetDetails. On OK, values go back
 * to the application settings and into the top-level nodes of the passed-in document, which is
 * changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using WindowsGatewayAdmin.Controls;

namespace WindowsGatewayAdmin
{
    public partial class SettingsWindow : Window
    {
        #region Private Fields

        /// <summary>
        /// Stays false until the constructor has finished loading values, so that setting the
        /// culture selection during construction does not show the restart notice.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Null when the caller supplied no document; the OK handler then skips all XML updates and
        /// the BACnet client save.
        /// </summary>
        private XmlDocument _settingsDoc;

        /// <summary>
        /// Held so that SetDetails can initialize the object pattern list whenever that tree node
        /// is selected.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> _standardProperties;

        #endregion Private Fields

        #region Public Constructors

        public SettingsWindow(XmlDocument settingsDoc,
            List<KeyValuePair<string, List<string>>> standardProperties,
            List<KeyValuePair<string, string>> networkSettings,
            bool gatewayIsInitialized,
            int preselectIndex = 0)
        {
            InitializeComponent();

            // Hidden at start and shown only by a culture change after initialization.
            tbRestartRequired.Visibility = Visibility.Hidden;

            // Add items to combobox
            cbSortOrder.Items.Add(Strings.StrSortByName);
            cbSortOrder.Items.Add(Strings.StrSortByInstNr);

            cbCSVSeparator.Items.Add(Strings.StrSemicolon);
            cbCSVSeparator.Items.Add(Strings.StrComma);
            cbCSVSeparator.Items.Add(Strings.StrTab);

            // Any failure while loading is reported through HandleException, and _isInitialized
            // then stays false.
            try
            {
                txtIPAddress.Text = Properties.Settings.Default.HTTTPServerAddress;
                txtPort.Text = Properties.Settings.Default.HTTTPServerPort;
                // This runs before _isInitialized is set, so the SelectionChanged it may raise
                // does not show the restart notice.
                cbCulture.SelectedItem = Properties.Settings.Default.Culture;
                tbUpdateCOVInterval.Text = Properties.Settings.Default.COVViewUpdateInterval.ToString();

                if (settingsDoc != null)
                {
                    _settingsDoc = settingsDoc;

                    var vm = new SettingsTreeViewModel();
                    vm.Init(_settingsDoc);

                    DataContext = vm;

                    InitBACnetClientSettings(_settingsDoc, networkSettings);

                    // The general sub-item carries the document root as its node, so it matches
                    // only when the root element is named WindowsGatewaySettings.
                    var selectedItem = vm.SubItems.FirstOrDefault(s => s.XMLNode.Name.Equals("WindowsGatewaySettings"));

                    SetDetails(selectedItem);

                    // The bounds check lets an out-of-range preselectIndex leave nothing selected
                    // instead of throwing.
                    if (vm.SubItems.Count > preselectIndex)
                    {
                        vm.SubItems[preselectIndex].IsSelected = true;
                    }
                }
                else
                {
                    // no settings available
                    grpGatewayService.Visibility = Visibility.Hidden;
                }

                _standardProperties = standardProperties;

                grdObjectPatterns.Visibility = Visibility.Hidden;
                grdDataValuePatterns.Visibility = Visibility.Hidden;

                // The BACnet client settings can only be edited while the gateway is not yet
                // initialized.
                grdBACnetClientSettings.IsEnabled = !gatewayIsInitialized;
                grdBACnetClientSettings.Visibility = Visibility.Hidden;

                _isInitialized = true;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Finds the BACnetClientSettings node among the root's children, taking the root as the
        /// document's second child node. It initializes the client control from the first such
        /// node, and stops there.
        /// </summary>
        public void InitBACnetClientSettings(XmlNode settings, List<KeyValuePair<string, string>> networkSettings)
        {
            foreach (XmlNode node in _settingsDoc.ChildNodes[1].ChildNodes)
            {
                if (node.Name.Equals("BACnetClientSettings"))
                {
                    this.bacNetClientControl.Initialize(node, networkSettings);
                    break;
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void SetDetails(SettingsTreeViewSubItemModel model)
        {
            // The list position of each name is the log level combo index, so the order must match
            // the combo's items.
            var comboBoxItemsLogLevel = new List<string> { "Error", "Normal", "Debug" };

            switch (model.XMLNode.Name)
            {
                case "WindowsGatewaySettings":

                    // The key is looked up in translated form because Init stores Loglevel under
                    // Strings.XMLTextToString. If no entry exists, IndexOf(null) returns -1 and
                    // the combo shows no selection; an unknown name such as "Verbose" gives the
                    // same result.
                    this.cboLogLevel.SelectedIndex = comboBoxItemsLogLevel.IndexOf(model.Settings.FirstOrDefault(s => s.Key.Equals(Strings.XMLTextToString("Loglevel")))?.Value);

                    var autostart = model.Settings.FirstOrDefault(s => s.Key.Equals("AutostartCommunication"));
                    if (autostart != null)
                    {
                        bool boolValue = false;

                        // Only "true" or "false" (any case) change the check box; other text
                        // leaves it as it was.
                        if (bool.TryParse(autostart.Value, out boolValue))
                        {
                            chkAutostartCommunication.IsChecked = boolValue;
                        }
                    }

                    var sortOrder = model.Settings.FirstOrDefault(s => s.Key.Equals("SortOrder"));
                    if (sortOrder != null)
                    {
                        // Any value other than "Name", such as "Instance", selects the instance
                        // number order.
                        this.cbSortOrder.SelectedItem = sortOrder.Value.Equals("Name") ? Strings.StrSortByName : Strings.StrSortByInstNr;
                    }

                    var csvSeparator = model.Settings.FirstOrDefault(s => s.Key.Equals("CSVSeparator"));
                    if (csvSeparator != null)
                    {
                        // Unrecognized separator names leave the current combo selection
                        // unchanged.
                        if (csvSeparator.Value.Equals("Semicolon"))
                        {
                            this.cbCSVSeparator.SelectedItem = Strings.StrSemicolon;
                        }
                        else if (csvSeparator.Value.Equals("Comma"))
                        {
                            this.cbCSVSeparator.SelectedItem = Strings.StrComma;
                        }
                        else if (csvSeparator.Value.Equals("Tab"))
                        {
                            this.cbCSVSeparator.SelectedItem = Strings.StrTab;
                        }
                    }

                    break;

                case "ObjectConfigurationPatterns":
                    // Without standard properties, the pattern list is not initialized and keeps
                    // whatever it showed before.
                    if (_standardProperties != null)
                    {
                        doubleListView.Initialize(_settingsDoc, _standardProperties);
                    }
                    break;

                case "DataValueConfigurationPatterns":
                    dataValuePatternControl.Initialize(_settingsDoc);
                    break;
            }
        }

        /// <summary>
        /// Queues the message box on the window's dispatcher rather than showing it inline, so a
        /// constructor failure is reported once the dispatcher processes the queue. The text joins
        /// the message, the inner exception's message if any, and the stack trace.
        /// </summary>
        private void HandleException(Exception ex)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                string exceptionMessage = ex.Message;
                if (ex.InnerException != null)
                {
                    exceptionMessage = exceptionMessage + Environment.NewLine + ex.InnerException.Message;
                }
                if (ex.StackTrace != null)
                {
                    exceptionMessage = exceptionMessage + Environment.NewLine + string.Format("Stack Trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }

                MessageBox.Show(exceptionMessage, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }

        #endregion Private Methods

        #region Private EventHandlers

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Application settings are written and saved first, so they persist even if the BACnet
            // client conflict check below keeps the dialog open.
            Properties.Settings.Default.HTTTPServerAddress = txtIPAddress.Text;

            // Port is validated already
            if (Properties.Settings.Default.HTTTPServerPort != txtPort.Text)
            {
                Properties.Settings.Default.HTTTPServerPort = this.txtPort.Text;
            }

            Properties.Settings.Default.SortOrder = cbSortOrder.SelectedIndex == 0 ? "Name" : "Instance";
            Properties.Settings.Default.Culture = cbCulture.SelectedItem as String;
            int convertResult;
            // On a failed parse convertResult is 0, so an empty field, "0" or an out-of-range
            // number all store the default of 5000.
            Int32.TryParse(tbUpdateCOVInterval.Text, out convertResult);
            Properties.Settings.Default.COVViewUpdateInterval = convertResult > 0 ? convertResult : 5000;
            Properties.Settings.Default.Save();

            if (_settingsDoc != null)
            {
                // Only direct children of the root element are updated; tags without a match here
                // are left as they are.
                foreach (XmlNode node in _settingsDoc.ChildNodes[1].ChildNodes)
                {
                    if (node.Name.Equals("HTTPPort"))
                    {
                        node.InnerText = txtPort.Text;
                    }
                    else if (node.Name.Equals("Loglevel"))
                    {
                        // The combo text is stored as is, and SetDetails can map it back only if
                        // it is Error, Normal or Debug.
                        node.InnerText = cboLogLevel.Text;
                    }
                    else if (node.Name.Equals("AutostartCommunication"))
                    {
                        // IsChecked is a nullable bool: true or false becomes "true" or "false",
                        // which SetDetails can parse again, while null becomes an empty string.
                        node.InnerText = chkAutostartCommunication.IsChecked.ToString().ToLower();
                    }
                    else if (node.Name.Equals("SortOrder"))
                    {
                        node.InnerText = cbSortOrder.SelectedItem.ToString().Equals(Strings.StrSortByName) ? "Name" : "Instance";
                    }
                    else if (node.Name.Equals("CSVSeparator"))
                    {
                        if (cbCSVSeparator.SelectedItem.ToString().Equals(Strings.StrSemicolon))
                        {
                            node.InnerText = "Semicolon";
                        }
                        else if (cbCSVSeparator.SelectedItem.ToString().Equals(Strings.StrComma))
                        {
                            node.InnerText = "Comma";
                        }
                        else if (cbCSVSeparator.SelectedItem.ToString().Equals(Strings.StrTab))
                        {
                            node.InnerText = "Tab";
                        }
                    }
                }

                string conflicts = string.Empty;
                // When conflicts exist, the dialog stays open. The XML node changes above have
                // already been applied to the document at that point.
                if (this.bacNetClientControl.ExistsDataLinkConflicts(out conflicts))
                {
                    MessageBox.Show(conflicts, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

                    return;
                }

                bacNetClientControl.SaveSettings();
            }

            // Setting DialogResult closes the modal dialog and reports success to the caller.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Any tree item can be cast to the shared base class; only sub-items change the
            // panels, and other items are ignored.
            var selectedItem = (SettingsBaseModel)e.NewValue;

            if (selectedItem is SettingsTreeViewSubItemModel)
            {
                var subItem = ((SettingsTreeViewSubItemModel)selectedItem);
                switch (subItem.XMLNode.Name)
                {
                    case "WindowsGatewaySettings":

                        grdGeneral.Visibility = Visibility.Visible;
                        grdBACnetClientSettings.Visibility = Visibility.Hidden;
                        grdObjectPatterns.Visibility = Visibility.Hidden;
                        grdDataValuePatterns.Visibility = Visibility.Hidden;

                        break;

                    case "BACnetClientSettings":

                        grdGeneral.Visibility = Visibility.Hidden;
                        grdBACnetClientSettings.Visibility = Visibility.Visible;
                        grdObjectPatterns.Visibility = Visibility.Hidden;
                        grdDataValuePatterns.Visibility = Visibility.Hidden;

                        break;

                    case "ObjectConfigurationPatterns":

                        grdGeneral.Visibility = Visibility.Hidden;
                        grdBACnetClientSettings.Visibility = Visibility.Hidden;
                        grdObjectPatterns.Visibility = Visibility.Visible;
                        grdDataValuePatterns.Visibility = Visibility.Hidden;

                        break;

                    case "DataValueConfigurationPatterns":

                        grdGeneral.Visibility = Visibility.Hidden;
                        grdBACnetClientSettings.Visibility = Visibility.Hidden;
                        grdObjectPatterns.Visibility = Visibility.Hidden;
                        grdDataValuePatterns.Visibility = Visibility.Visible;

                        break;
                }

                // Called on every selection, so the panel's controls are re-initialized from the
                // model each time its node is chosen.
                SetDetails(subItem);
            }
        }

        private void cbCulture_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before construction completes, selection changes come from loading the stored value,
            // not from the user.
            if (_isInitialized)
            {
                tbRestartRequired.Visibility = Visibility.Visible;
            }
        }

        private void TbUpdateCOVInterval_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marks as handled any input that contains a character other than a digit, so typing
            // "7" passes while "a" or "-" is rejected.
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
        }

        #endregion Private EventHandlers
    }
}
