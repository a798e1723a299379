/*
 * Shows gateway communication statistics in grids: BACnet client device errors with a start time,
 * the top COV counters, and OPC server statistics. The reset button raises ResetCOVCounter with
 * the Key of the selected top-COV row, and raises nothing when no row is selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WindowsGatewayAdmin
{
    public class COVCounterResetEventArgs : EventArgs
    {
        public string Identifier { get; set; }
    }

    public partial class CommunicationStatisticsControl : UserControl
    {
        public event EventHandler ResetCOVCounter;

        public CommunicationStatisticsControl()
        {
            InitializeComponent();
        }

        public void InitializeBACnetClientStatistics(string communicationStartTime, List<KeyValuePair<string, string>> deviceErrors, List<KeyValuePair<string, string>> topCovCounter)
        {
            // The lists are bound as given. Because a List raises no change notices, later edits
            // to them are not shown until ItemsSource is set again.
            txtStartTime.Text = string.Format(Strings.StrNumberOfDeviceErrorsWithStartDateTemplate, communicationStartTime);
            grdDeviceErrors.ItemsSource = deviceErrors;
            grdTopCov.ItemsSource = topCovCounter;
        }

        public void InitializeOPCServerStatistics(List<KeyValuePair<string, string>> serverStatistic)
        {
            grdServerStatistics.ItemsSource = serverStatistic;
        }

        private void btnResetCounter_Click(object sender, RoutedEventArgs e)
        {
            if (grdTopCov.SelectedItem is KeyValuePair<string, string> selected)
                ResetCOVCounter?.Invoke(this, new COVCounterResetEventArgs { Identifier = selected.Key });
        }
    }
}
