/*
 * Keeps a grid of watched data values updated from COV notifications. AddDataValues adds rows for
 * identifiers not yet shown and registers them with the CovHelper held in Global. It subscribes to
 * the helper's change event on the first call only. The handler copies ActualValue and
 * LastValueChange into the matching rows on the UI thread.
 * Global.MainWindowStateInformation.CovHelper must be set before the first call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WindowsGatewayAdmin
{
    public partial class QuickViewControl : UserControl
    {
        private class QuickViewItem
        {
            public string Identifier { get; set; }
            public string DisplayName { get; set; }
            public string Value { get; set; }
            public string Timestamp { get; set; }
        }

        private readonly List<QuickViewItem> _items = new List<QuickViewItem>();
        private bool _listening;

        public QuickViewControl()
        {
            InitializeComponent();
            // The grid is bound to a plain list once. Because a List raises no change notices,
            // every update ends with Items.Refresh.
            grdQuickView.ItemsSource = _items;
        }

        public void AddDataValues(List<List<KeyValuePair<string, string>>> dataValues, string channelGuid, string protocolGuid)
        {
            var covHelper = Global.MainWindowStateInformation.CovHelper;
            // _listening keeps the handler from being attached more than once, which would
            // otherwise apply each update repeatedly.
            if (!_listening)
            {
                covHelper.CovValuesChangedEvent += CovHelper_CovValuesChangedEvent;
                _listening = true;
            }

            var identifiers = new List<string>();
            foreach (var dataValue in dataValues)
            {
                var identifier = dataValue.FirstOrDefault(k => k.Key.Equals("Identifier")).Value;
                // Entries with no Identifier, or with one already in the grid, are skipped, so
                // only new identifiers are registered.
                if (identifier == null || _items.Any(i => i.Identifier == identifier))
                    continue;
                _items.Add(new QuickViewItem { Identifier = identifier, DisplayName = dataValue.FirstOrDefault(k => k.Key.Equals("DisplayName")).Value });
                identifiers.Add(identifier);
            }
            grdQuickView.Items.Refresh();

            try
            {
                // If registration fails, a warning is shown, but the rows already added stay in
                // the grid.
                covHelper.RegisterCov(identifiers, channelGuid, protocolGuid, GetType().Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CovHelper_CovValuesChangedEvent(object sender, EventArgs e)
        {
            var results = ((CovValuesChangedEventArgs)e).Results;
            // BeginInvoke queues the row updates on the control's UI thread, which owns the grid.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var result in results)
                {
                    // Results whose identifier has no row in the grid are ignored.
                    var item = _items.FirstOrDefault(i => i.Identifier == result.FirstOrDefault(k => k.Key.Equals("Identifier")).Value);
                    if (item != null)
                    {
                        item.Value = result.FirstOrDefault(k => k.Key.Equals("ActualValue")).Value;
                        item.Timestamp = result.FirstOrDefault(k => k.Key.Equals("LastValueChange")).Value;
                    }
                }
                grdQuickView.Items.Refresh();
            }));
        }
    }
}
