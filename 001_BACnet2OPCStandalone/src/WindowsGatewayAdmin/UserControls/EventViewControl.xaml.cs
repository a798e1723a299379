/*
 * A WPF user control that polls an HTTP service every five seconds for cached BACnet events of the
 * selected channel and lists them in a data grid. Initialize must be called first: it supplies the
 * HttpClient, base address and command prefix that every request URL is built from, and it starts
 * the timer. ConfigurationChanged then asks the service to cache events for a channel guid. Timer
 * callbacks run off the UI thread, so list changes and grid rebinding go through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Interaction logic for EventViewControl.xaml
    /// </summary>
    public partial class EventViewControl : UserControl
    {
        private List<EventViewModel> _modelList = new List<EventViewModel>();
        private HttpClient _client;
        private string _address;
        private string _cmd;
        private string _channelGuid;
        /// <summary>
        /// The interval is in milliseconds, and the timer does not run until Initialize starts it.
        /// </summary>
        private Timer _timer = new Timer(5000);

        public EventViewControl()
        {
            InitializeComponent();
        }

        public void Initialize(HttpClient httpClient, string address, string cmd)
        {
            this._client = httpClient;
            this._address = address;
            this._cmd = cmd;

            _timer.Elapsed += Timer_Elapsed;
            _timer.Start();
        }

        public void ConfigurationChanged(string newConfigurationGuid)
        {
            // The previous channel is disabled only when one was set, it differs from the new
            // guid, and it is not the empty guid. Switching from A to B disables A and enables B;
            // choosing A again skips the disable but still sends the enable.
            if (_channelGuid != null && _channelGuid != newConfigurationGuid && _channelGuid != Guid.Empty.ToString())
            {
                _client.GetAsync(_address + _cmd + "DisableBACnetEventCache/" + _channelGuid);
            }

            _channelGuid = newConfigurationGuid;
            _client.GetAsync(_address + _cmd + "EnableBACnetEventCache/" + _channelGuid);
        }

        #region Timer

        private void Timer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // This blocks the timer thread until the reply arrives. A null guid makes the URL end
            // right after the command name.
            HttpResponseMessage responseMsg = _client.GetAsync(_address + _cmd + "GetBACnetEventCache/" + _channelGuid).Result;
            // Each event arrives as a list of key/value pairs. A failed status gives an empty
            // list, so the grid is only rebound.
            List<List<KeyValuePair<string, string>>> responseModelList =
                responseMsg.IsSuccessStatusCode ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<List<KeyValuePair<string, string>>>>(responseMsg.Content.ReadAsStringAsync().Result) :
                new List<List<KeyValuePair<string, string>>>();

            foreach (var item in responseModelList)
            {
                EventViewModel newModel = new EventViewModel();

                // Keys are matched case-sensitively, and unknown keys are skipped. A missing key
                // leaves that property at its default.
                foreach (KeyValuePair<string, string> keyValue in item)
                {
                    if (keyValue.Key.Equals("DataValueIdentifier"))
                    {
                        newModel.Id = keyValue.Value;
                    }
                    else if (keyValue.Key.Equals("Message"))
                    {
                        newModel.Message = keyValue.Value;
                    }
                    else if (keyValue.Key.Equals("Priority"))
                    {
                        newModel.Priority = keyValue.Value;
                    }
                    else if (keyValue.Key.Equals("Timestamp"))
                    {
                        newModel.Timestamp = keyValue.Value;
                    }
                }

                // Invoke is synchronous, so the list changes only on the UI thread. Events build
                // up over polls until Remove clears them.
                this.Dispatcher.Invoke(new Action(() => _modelList.Add(newModel)));
            }

            // make sure the changes are from the right UI thread
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // refresh datagrid (since automatical refresh does not work)
                grdEventView.ItemsSource = null;
                grdEventView.ItemsSource = _modelList;
            }));
        }

        #endregion

        #region Click

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            _modelList.Clear();

            // refresh datagrid (since automatical refresh does not work)
            grdEventView.ItemsSource = null;
            grdEventView.ItemsSource = _modelList;
        }

        #endregion

        #region Closing

        /// <summary>
        /// The method is public so a host window can hook it to its Closing event. The request is
        /// sent without waiting for the reply.
        /// </summary>
        public void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _client.GetAsync(_address + _cmd + "DisableBACnetEventCache/" + _channelGuid);
        }

        #endregion
    }
}
