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

        protected static string GetChildText(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.Name.Equals(name))
                    return child.InnerText;
            return null;
        }

        protected static XmlNode GetOrCreateChild(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.Name.Equals(name))
                    return child;
            return node.AppendChild(node.OwnerDocument.CreateElement(name));
        }

        protected static int GetInstanceNumber(string identifier)
        {
            var parts = identifier?.Split(',');
            int number = 0;
            if (parts != null && parts.Length > 1)
                int.TryParse(parts[parts.Length - 1].Trim(' ', '}'), out number);
            return number;
        }
    }
}
