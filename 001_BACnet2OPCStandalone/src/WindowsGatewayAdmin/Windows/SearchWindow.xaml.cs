/*
 * Searches the view-model tree of the configurations for nodes whose display name or tooltip
 * contains the typed text, ignoring case, and lists the matches. The tree is walked through
 * Children, from a configuration to its devices, their objects and then their data values. The
 * search covers only the configuration that holds the current tree selection, or every
 * configuration when nothing is selected. The search button can first have the owner load branches
 * that still show a placeholder, by raising ReloadRequiredEvent, and then searches. Picking a
 * result expands its ancestors and selects it in the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WindowsGatewayAdmin
{
    public partial class SearchWindow : Window
    {
        /// <summary>
        /// Shared with the owner window; this window only reads its configurations and changes the
        /// nodes in them.
        /// </summary>
        private readonly BaseViewModelContainer _container;

        /// <summary>
        /// Declared as a plain EventHandler, so handlers must cast the arguments to
        /// ReloadRequiredEventArgs to read ParentIdentifier.
        /// </summary>
        public event EventHandler ReloadRequiredEvent;

        public class ReloadRequiredEventArgs : EventArgs
        {
            public string ParentIdentifier { get; set; }
        }

        public SearchWindow(Window owner, ImageSource icon, BaseViewModelContainer container)
        {
            InitializeComponent();
            Owner = owner;
            Icon = icon;
            _container = container;
        }

        /// <summary>
        /// Matching uses ToLower on both sides, so "AHU" finds "ahu_1". An empty search text yields
        /// no results, because Collect adds nothing when the text is empty. Choosing the first
        /// result raises SelectionChanged, which also selects that node in the tree.
        /// </summary>
        public void UpdateSelection(bool selectFirst)
        {
            var text = txtSearch.Text.ToLower();
            var results = new List<ViewModel>();
            // SelectedConfiguration is evaluated again for each configuration; when it is null,
            // every configuration passes the filter.
            foreach (var config in _container.ConfigViewModels.Where(c => c == SelectedConfiguration || SelectedConfiguration == null))
                Collect(config, text, results);
            lbResults.ItemsSource = results;
            if (selectFirst && results.Count > 0)
                lbResults.SelectedIndex = 0;
        }

        private static void Collect(ViewModel model, string text, List<ViewModel> results)
        {
            foreach (var item in Children(model))
            {
                // Null names and tooltips count as empty text. Because a node is added before its
                // children are searched, results come parent first, in depth-first order.
                if (!string.IsNullOrEmpty(text) && ((item.DisplayName ?? string.Empty).ToLower().Contains(text) || (item.ToolTip ?? string.Empty).ToLower().Contains(text)))
                    results.Add(item);
                Collect(item, text, results);
            }
        }

        /// <summary>
        /// The first configuration whose subtree holds a selected node, or null when no node is
        /// selected.
        /// </summary>
        private ConfigurationViewModel SelectedConfiguration => _container.ConfigViewModels.FirstOrDefault(IsSelectedWithin);

        /// <summary>
        /// Only these three levels have children; data values and any other model are leaves.
        /// </summary>
        private static IEnumerable<ViewModel> Children(ViewModel model)
        {
            if (model is ConfigurationViewModel config)
                return config.Devices;
            if (model is DeviceViewModel device)
                return device.Objects;
            if (model is ObjectViewModel obj)
                return obj.DataValues;
            return Enumerable.Empty<ViewModel>();
        }

        private static bool IsSelectedWithin(ViewModel model)
        {
            return model.IsSelected || Children(model).Any(IsSelectedWithin);
        }

        /// <summary>
        /// A node counts as not loaded when its only child is named "loading...". The search goes
        /// depth first and returns the first such node, or null when there is none.
        /// </summary>
        private static ViewModel FindNotLoadedParent(ViewModel model)
        {
            var children = Children(model).ToList();
            if (children.Count == 1 && children[0].DisplayName == "loading...")
                return model;
            return children.Select(FindNotLoadedParent).FirstOrDefault(m => m != null);
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Unloaded parts of the selected configuration are loaded by the main window
            var config = SelectedConfiguration;
            ViewModel parent;
            // The condition is checked again after each pass. Clearing the placeholder means the
            // same parent is not found twice, while new children that the handler adds with their
            // own placeholders are found on later passes. The loop ends when no placeholder is
            // left.
            while (chkLoadAll.IsChecked == true && config != null && (parent = FindNotLoadedParent(config)) != null)
            {
                // SubItems and the typed child collection are cleared separately; both must be
                // empty before the handler refills the parent.
                parent.SubItems.Clear();
                if (parent is ConfigurationViewModel configVM)
                    configVM.Devices.Clear();
                else if (parent is DeviceViewModel deviceVM)
                    deviceVM.Objects.Clear();
                else if (parent is ObjectViewModel objectVM)
                    objectVM.DataValues.Clear();

                // A parent that is not an ItemViewModel is reported as "BACnetClient".
                var identifier = parent is ItemViewModel item ? item.Identifier : "BACnetClient";
                ReloadRequiredEvent?.Invoke(this, new ReloadRequiredEventArgs { ParentIdentifier = identifier });
            }
            // False keeps the tree selection where it is after the reload.
            UpdateSelection(false);
        }

        private void lbResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a null selection, for example after ItemsSource is replaced.
            if (!(lbResults.SelectedItem is ViewModel model))
                return;
            // Expands every ancestor up to the root so that the node is visible before it is
            // selected.
            for (var parent = model.Parent; parent != null; parent = parent.Parent)
                parent.IsExpanded = true;
            model.IsSelected = true;
        }
    }
}
