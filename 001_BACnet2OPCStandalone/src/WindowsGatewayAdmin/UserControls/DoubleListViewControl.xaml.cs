/*
 * For the object type chosen in the combo box, one list shows the properties in that type's
 * DataValueTypes element, and the other shows the type's remaining standard properties. Add and
 * Remove change the settings XML directly and then rebuild both lists from it, so the XML is the
 * only state kept. Initialize must run first, because every handler uses the patterns node and the
 * standard property list it stores.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Edits the data value types of the object configuration patterns in the settings document.
    /// </summary>
    public partial class DoubleListViewControl : UserControl
    {
        private XmlNode _patternsNode;
        private List<KeyValuePair<string, List<string>>> _standardProperties;

        public DoubleListViewControl()
        {
            InitializeComponent();
        }

        public void Initialize(XmlDocument settingsDoc, List<KeyValuePair<string, List<string>>> standardProperties)
        {
            _standardProperties = standardProperties;
            _patternsNode = settingsDoc.DocumentElement.SelectSingleNode("ObjectConfigurationPatterns");
            cbObjectType.ItemsSource = standardProperties.Select(p => p.Key).OrderBy(k => k).ToList();
            // Selecting the first type in sorted order raises SelectionChanged, which fills both
            // lists.
            cbObjectType.SelectedIndex = 0;
        }

        /// <summary>
        /// Finds the pattern whose ObjectType text matches, and adds a DataValueTypes element to it
        /// if missing. With no match, it appends a new pattern with ProtocolType BACnetClient and
        /// this ObjectType, so merely viewing a type can add a pattern to the document.
        /// </summary>
        private XmlNode GetDataValueTypesNode(string objectType)
        {
            foreach (XmlNode pattern in _patternsNode.ChildNodes)
                if (pattern.SelectSingleNode("ObjectType")?.InnerText == objectType)
                    return pattern.SelectSingleNode("DataValueTypes") ?? pattern.AppendChild(pattern.OwnerDocument.CreateElement("DataValueTypes"));

            var doc = _patternsNode.OwnerDocument;
            var newPattern = _patternsNode.AppendChild(doc.CreateElement("ObjectConfigurationPattern"));
            newPattern.AppendChild(doc.CreateElement("ProtocolType")).InnerText = "BACnetClient";
            newPattern.AppendChild(doc.CreateElement("ObjectType")).InnerText = objectType;
            return newPattern.AppendChild(doc.CreateElement("DataValueTypes"));
        }

        private void ShowLists()
        {
            var objectType = cbObjectType.SelectedItem as string;
            if (objectType == null)
                return;
            // Selected entries are the InnerText of each DataValueTypes child. Available entries
            // are the standard list minus those; for example, standard [A, B, C] with [B] selected
            // shows [A, C]. Except also drops duplicate standard entries.
            var selected = GetDataValueTypesNode(objectType).ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToList();
            lbSelected.ItemsSource = selected;
            lbAvailable.ItemsSource = _standardProperties.First(p => p.Key == objectType).Value.Except(selected).ToList();
        }

        private void cbObjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowLists();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var node = GetDataValueTypesNode((string)cbObjectType.SelectedItem);
            // Each selected available property is appended as its own "string" element.
            foreach (string property in lbAvailable.SelectedItems)
                node.AppendChild(node.OwnerDocument.CreateElement("string")).InnerText = property;
            ShowLists();
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            var node = GetDataValueTypesNode((string)cbObjectType.SelectedItem);
            // ToList takes a snapshot before removing, so the loop does not enumerate ChildNodes
            // while it changes. Every child whose text is selected is removed, including
            // duplicates.
            foreach (var child in node.ChildNodes.Cast<XmlNode>().Where(n => lbSelected.SelectedItems.Contains(n.InnerText)).ToList())
                node.RemoveChild(child);
            ShowLists();
        }
    }
}
