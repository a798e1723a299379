/*
 * Shows a checkable list built from a dictionary that maps each name to its initial checked state.
 * On OK it returns the names that are still checked. The list is bound to the same SelectionItem
 * objects, so toggling a check box changes their IsSelected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace WindowsGatewayAdmin
{
    public class SelectionItem
    {
        public bool IsSelected { get; set; }
        public string Device { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
    }

    public partial class SelectionListWindow : Window
    {
        private readonly List<SelectionItem> _items;

        public List<string> Selection { get; private set; }

        public SelectionListWindow(Window owner, ImageSource icon, string title, Dictionary<string, bool> selection)
        {
            InitializeComponent();
            Owner = owner;
            Icon = icon;
            Title = title;
            // The items follow the dictionary's enumeration order. Device and Identifier are left
            // null here.
            _items = selection.Select(s => new SelectionItem { Name = s.Key, IsSelected = s.Value }).ToList();
            lbSelection.ItemsSource = _items;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Selection stays null unless OK is pressed.
            Selection = _items.Where(i => i.IsSelected).Select(i => i.Name).ToList();
            DialogResult = true;
        }
    }
}
