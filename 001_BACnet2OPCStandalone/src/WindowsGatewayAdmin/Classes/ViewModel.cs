/*
 * Base classes for the configuration tree. ViewModel holds the bindable tree state (state,
 * expansion, selection, tool tip and name), the parent, the backing XmlNode, a SubItems
 * collection, and helpers that find or create child elements by name. ItemViewModel reads
 * Identifier and Name from its node. Its generic helpers keep three things in step: a subclass's
 * typed child list, SubItems, and the XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class ViewModel : INotifyPropertyChanged
    {
        private EItemState _state;
        private bool _isExpanded;
        private bool _isSelected;
        private string _toolTip;
        private string _displayName;

        public event PropertyChangedEventHandler PropertyChanged;

        public ViewModel Parent { get; set; }

        public XmlNode XMLNode { get; set; }

        public ObservableCollection<ViewModel> SubItems { get; } = new ObservableCollection<ViewModel>();

        public EItemState State
        {
            get { return _state; }
            set { _state = value; OnPropertyChanged("State"); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        public string ToolTip
        {
            get { return _toolTip; }
            set { _toolTip = value; OnPropertyChanged("ToolTip"); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; OnPropertyChanged("DisplayName"); }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the InnerText of the first direct child whose name matches exactly, with case,
        /// or null when there is none. Deeper descendants are not searched.
        /// </summary>
        protected static string GetChildText(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.Name.Equals(name))
                    return child.InnerText;
            return null;
        }

        /// <summary>
        /// Returns the first direct child with the name, or else appends a new empty element at the
        /// end, created through the node's OwnerDocument.
        /// </summary>
        protected static XmlNode GetOrCreateChild(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.Name.Equals(name))
                    return child;
            return node.AppendChild(node.OwnerDocument.CreateElement(name));
        }

    }

    /// <summary>
    /// A device, object or data value of a configuration tree, read from its XML node; a null node stands for children not loaded yet.
    /// </summary>
    public class ItemViewModel : ViewModel
    {
        public string Identifier { get; protected set; }

        /// <summary>
        /// Parses the text after the last comma, trimmed of spaces and closing braces. For example,
        /// "{8,12}" splits into "{8" and "12}", which gives 12. A null Identifier, no comma, or a
        /// non-number gives 0.
        /// </summary>
        public int InstanceNumber
        {
            get
            {
                var parts = Identifier?.Split(',');
                int number = 0;
                if (parts != null && parts.Length > 1)
                    int.TryParse(parts[parts.Length - 1].Trim(' ', '}'), out number);
                return number;
            }
        }

        protected ItemViewModel(XmlNode node, ViewModel parent)
        {
            Parent = parent;
            XMLNode = node;
            if (node == null)
            {
                DisplayName = "loading...";
                return;
            }

            Identifier = GetChildText(node, "Identifier");
            var name = GetChildText(node, "Name");
            // A blank or missing Name falls back to the Identifier, which may itself be null.
            DisplayName = string.IsNullOrWhiteSpace(name) ? Identifier : name;
            ToolTip = Identifier;
        }

        /// <summary>
        /// An empty list element yields one placeholder built from a null node, so the list is
        /// never shown empty.
        /// </summary>
        protected void AddChildren<T>(IList<T> children, XmlNode listNode, Func<XmlNode, T> create) where T : ViewModel
        {
            foreach (XmlNode node in listNode.ChildNodes)
                AddChild(children, create(node));
            if (listNode.ChildNodes.Count == 0)
                AddChild(children, create(null));
        }

        protected T AddChild<T>(IList<T> children, T child) where T : ViewModel
        {
            // The child goes into both the typed list and SubItems, and is returned so callers can
            // use it at once.
            children.Add(child);
            SubItems.Add(child);
            return child;
        }

        protected void DeleteChild<T>(IList<T> children, T child) where T : ViewModel
        {
            // The null checks let a placeholder, or a node already detached, be removed from the
            // collections without changing the XML.
            child.XMLNode?.ParentNode?.RemoveChild(child.XMLNode);
            children.Remove(child);
            SubItems.Remove(child);
        }

        protected XmlNode AppendItemNode(string listName, string elementName, string identifier)
        {
            // Creates the list element if it is missing. For example, ("Objects",
            // "ObjectConfiguration", id) appends an ObjectConfiguration holding an Identifier of
            // id under Objects. XMLNode must not be null.
            var node = GetOrCreateChild(XMLNode, listName).AppendChild(XMLNode.OwnerDocument.CreateElement(elementName));
            node.AppendChild(XMLNode.OwnerDocument.CreateElement("Identifier")).InnerText = identifier;
            return node;
        }
    }
}
