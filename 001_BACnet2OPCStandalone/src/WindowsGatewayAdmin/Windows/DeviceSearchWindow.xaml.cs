/*
 * Dialog that asks the gateway to search for devices in an id range and lets the user pick from
 * the results. The search runs on a background thread that POSTs the range and waiting time as a
 * JSON key/value list. It then passes the found devices and a status message back to the UI
 * thread, which drops skipped devices and checks the rest. OK closes with DialogResult true only
 * if at least one device is checked, leaving their identifiers in SelectedDevices. The range and
 * search-all choice stay in public properties for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;

namespace WindowsGatewayAdmin
{
    public partial class DeviceSearchWindow : Window
    {
        private const uint MaxDeviceId = 4194302;
        private readonly HttpClient _client;
        /// <summary>
        /// Identifiers listed here are left out of the results, and a null list is treated as
        /// empty.
        /// </summary>
        private readonly List<string> _devicesToSkip;
        private List<SelectionItem> _items = new List<SelectionItem>();

        public uint SearchFromId { get; private set; }

        public uint SearchToId { get; private set; }

        public bool SearchAll { get; private set; }

        public List<string> SelectedDevices { get; private set; }

        public DeviceSearchWindow(HttpClient client, uint searchFrom, uint searchTo, bool searchAll, List<string> devicesToSkip)
        {
            InitializeComponent();
            _client = client;
            _devicesToSkip = devicesToSkip ?? new List<string>();
            txtFrom.Text = searchFrom.ToString();
            txtTo.Text = searchTo.ToString();
            chkSearchAll.IsChecked = searchAll;
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchAll = chkSearchAll.IsChecked == true;
            // A field that cannot be parsed becomes 0, so bad input sends 0 for that bound or for
            // the waiting time.
            uint.TryParse(txtFrom.Text, out var from);
            uint.TryParse(txtTo.Text, out var to);
            uint.TryParse(txtWaitingTime.Text, out var waitingTime);
            SearchFromId = from;
            SearchToId = to;

            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("searchfrom", (SearchAll ? 0 : from).ToString()),
                new KeyValuePair<string, string>("searchto", (SearchAll ? MaxDeviceId : to).ToString()),
                new KeyValuePair<string, string>("waitingtime", (waitingTime * 1000).ToString())
            };
            var content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");

            // The button stays disabled until the background result is applied, which prevents
            // overlapping searches.
            btnSearch.IsEnabled = false;
            txtResult.Text = Strings.StrDeviceSearchWait;
            new Thread(() =>
            {
                string message;
                var found = new List<KeyValuePair<string, string>>();
                try
                {
                    // The URL is relative, so the client's BaseAddress must be set. .Result blocks
                    // only this worker thread.
                    var response = _client.PostAsync(Global.GatewayCommand + "DeviceSearch/", content).Result;
                    if (response.IsSuccessStatusCode)
                        found = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result);
                    message = response.IsSuccessStatusCode ? (found.Count > 0 ? string.Format(Strings.DeviceSearchResultsTemplate, found.Count) : Strings.StrNoDevicesFound)
                                                            : Strings.StrErrorDeviceSearch + " " + response.ReasonPhrase;
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred because .Result wraps failures in
                    // an AggregateException.
                    message = Strings.StrErrorDeviceSearch + " " + (ex.InnerException ?? ex).Message;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On any error, found is still empty, so the device list is cleared and only
                    // the message is shown.
                    _items = found.Where(d => !_devicesToSkip.Contains(d.Key)).Select(d => new SelectionItem { Identifier = d.Key, Name = d.Value, IsSelected = true }).ToList();
                    lbDevices.ItemsSource = _items;
                    txtResult.Text = message;
                    btnSearch.IsEnabled = true;
                }));
            }).Start();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // With nothing checked, the dialog stays open and DialogResult is not set.
            SelectedDevices = _items.Where(i => i.IsSelected).Select(i => i.Identifier).ToList();
            if (SelectedDevices.Count == 0)
                return;
            DialogResult = true;
        }
    }
}
