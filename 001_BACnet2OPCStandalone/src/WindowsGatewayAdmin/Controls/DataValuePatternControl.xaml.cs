/*
 * Edits the DataValueConfigurationPatterns section of a settings XmlDocument in place through a
 * WPF list and detail grid. Initialize turns each pattern node into a left-list item that wraps
 * exactly one pattern view model tied to that XML node. The selection handler loads the checkbox
 * and grid. The checkbox handlers and the property-change handler write edits back into the node's
 * child elements. Initialize must run before any selection or edit.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace WindowsGatewayAdmin.Controls
{
    /// <summary>
    /// Interaction logic for DataValuePatternControl.xaml
    /// </summary>
    public partial class DataValuePatternControl : UserControl
    {
        /// <summary>
        /// Holds the document given to Initialize; the XML nodes edited here belong to it and are
        /// changed directly.
        /// </summary>
        private XmlDocument _xmlDoc = null;
        public DataValuePatternControl()
        {
            InitializeComponent();
        }

        public void Initialize(XmlDocument settings)
        {
            _xmlDoc = settings;

            //find node <DataValueConfigurationPatterns>
            XmlNode node = null;
            // Searches the children of the document's second top-level node; if several are named
            // DataValueConfigurationPatterns, the last one wins.
            foreach (XmlNode n1 in settings.ChildNodes[1].ChildNodes)
            {
                if (n1.Name.Equals("DataValueConfigurationPatterns"))
                {
                    node = n1;
                }
            }

            ObservableCollection<DataValueLeftListViewModel> r = new ObservableCollection<DataValueLeftListViewModel>();

            foreach (XmlNode n1 in node.ChildNodes)
            {
                DataValueLeftListViewModel dm1 = new DataValueLeftListViewModel();
                // Each item gets exactly one pattern view model, so other handlers can rely on
                // SubElements[0] and First().
                DataValuePatternViewModel dv = new DataValuePatternViewModel();
                dv.XmlNode = n1;

                // Subscribing before the properties are filled from XML means the later
                // assignments can also reach the handler.
                dv.PropertyChanged += DvModel_PropertyChanged;

                dm1.SubElements.Add(dv);

                foreach (XmlNode n2 in n1.ChildNodes)
                {
                    if (n2.Name.Equals("DataValueType"))
                    {
                        dm1.DisplayString = n2.InnerText;
                    }
                    else if (n2.Name.Equals("IsWritableFromDestination"))
                    {
                        bool b = false;
                        // If parsing fails, b stays false, so the model keeps its default and the
                        // item is shown in normal weight.
                        if (bool.TryParse(n2.InnerText, out b))
                        {
                            dv.IsWritableFromDestination = b;
                        }
                        if(b == true)
                        {
                            dm1.FontWeight = FontWeights.Bold;
                        }
                    }
                    else if (n2.Name.Equals("WritePriority"))
                    {
                        int i = 0;
                        // Only 1 to 16 is accepted; for example "0" or "17" is ignored and the
                        // model keeps its default priority.
                        if ((int.TryParse(n2.InnerText, out i)) && (0<i) && (i <=16))
                        {
                            dv.WritePriority = i;
                        }
                    }
                }
                r.Add(dm1);
            }

            // Sorting builds a new collection, so the list shows items alphabetically by data
            // value type.
            r = new ObservableCollection<DataValueLeftListViewModel>(r.OrderBy(x => x.DisplayString));
            lvLeft.ItemsSource = r;
            // Selecting the first item raises SelectionChanged, which fills the checkbox and
            // detail grid.
            lvLeft.SelectedItem = lvLeft.Items[0];
        }

        private void DvModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            List<DataValuePatternViewModel> l = new List<DataValuePatternViewModel>();
            // With one selection only the sender is written; with several, the first pattern of
            // every selected item is written.
            if (lvLeft.SelectedItems.Count == 1)
            {
                l.Add((DataValuePatternViewModel)sender);
            }
            else if (lvLeft.SelectedItems.Count > 1)
            {
                foreach (DataValueLeftListViewModel dv in lvLeft.SelectedItems)
                {
                    l.Add(dv.SubElements[0]);
                }
            }

            foreach (DataValuePatternViewModel dm in l)
            {
                switch (e.PropertyName)
                {
                    case "IsWritableFromDestination":
                        foreach (XmlNode n2 in dm.XmlNode?.ChildNodes)
                        {
                            if (n2.Name.Equals("IsWritableFromDestination"))
                            {
                                // For several selected items the checkbox state is written, not
                                // the sender's value; ToLower gives "true"/"false", which
                                // bool.TryParse reads back.
                                n2.InnerText = l.Count == 1 ? dm.IsWritableFromDestination.ToString().ToLower() : cbWriteFromDestination.IsChecked.ToString().ToLower();
                            }
                        }
                        foreach (DataValueLeftListViewModel dv in lvLeft.SelectedItems)
                        {
                            // Bold weight mirrors the writable flag of the pattern just written,
                            // for every selected item.
                            dv.FontWeight = dm.IsWritableFromDestination == true ? FontWeights.Bold : FontWeights.Normal;
                        }
                        break;

                    case "WritePriority":
                        foreach (XmlNode n2 in dm.XmlNode?.ChildNodes)
                        {
                            if (n2.Name.Equals("WritePriority"))
                            {
                                // For several selected items the shared textbox text is used.
                                // Values that parse but fall outside 1 to 16, such as "20", leave
                                // the XML unchanged.
                                string sVal = l.Count == 1 ? dm.WritePriority.ToString() : tbWritePriority.Text;

                                uint i = uint.Parse(sVal);
                                if (1 <= i && i <= 16)
                                {
                                    n2.InnerText = sVal;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Rejects typed text that is not an unsigned integer, so for example "-" or "a" never
        /// reaches the priority textbox.
        /// </summary>
        private void Grid_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            uint r = 0;
            e.Handled = !uint.TryParse(e.Text, out r);
        }

        private void lvLeft_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var col = lvLeft.SelectedItems;
            
            if (col.Count == 1)
            {
                DataValueLeftListViewModel cast = (DataValueLeftListViewModel)col[0];
                List<DataValuePatternViewModel> list = cast.SubElements;
                // Assigning IsChecked raises Checked or Unchecked when the value changes, so the
                // handlers below push it into the selected models.
                cbWriteFromDestination.IsChecked = list.First().IsWritableFromDestination;
                grdDataValuePattern.DataContext = list;
            }
            else if (col.Count > 1)
            {
                List<DataValueLeftListViewModel> casted = new List<DataValueLeftListViewModel>();

                foreach (object o1 in col)
                {
                    casted.Add(o1 as DataValueLeftListViewModel);
                }

                List<DataValuePatternViewModel> subElementsCombined = new List<DataValuePatternViewModel>();

                List<List<DataValuePatternViewModel>> subElementsLists = casted.Select(i => i.SubElements).ToList();
                foreach (List<DataValuePatternViewModel> l in subElementsLists)
                {
                    subElementsCombined.AddRange(l);
                }

                bool any = subElementsCombined.Where(m => m.IsWritableFromDestination).Any();
                bool notany = subElementsCombined.Where(m => !m.IsWritableFromDestination).Any();

                // Tri-state result: all writable gives checked, none writable gives unchecked, and
                // a mix gives null (indeterminate), which has no handler here.
                if (any == true && notany == false)
                {
                    cbWriteFromDestination.IsChecked = true;
                }
                else if (any == false && notany == true)
                {
                    cbWriteFromDestination.IsChecked = false;
                }
                else
                {
                    cbWriteFromDestination.IsChecked = null;
                }
            }
        }

        /// <summary>
        /// Sets the flag on every selected item's pattern; the property-change handler then copies
        /// it into each item's XML node.
        /// </summary>
        private void CbWriteFromDestination_Checked(object sender, RoutedEventArgs e)
        {
            foreach (DataValueLeftListViewModel dv in lvLeft.SelectedItems)
            {
                dv.SubElements.First().IsWritableFromDestination = true;
            }
        }

        /// <summary>
        /// Mirrors the Checked handler, clearing the flag on every selected item's pattern.
        /// </summary>
        private void CbWriteFromDestination_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (DataValueLeftListViewModel dv in lvLeft.SelectedItems)
            {
                dv.SubElements.First().IsWritableFromDestination = false;
            }
        }
    }
}
