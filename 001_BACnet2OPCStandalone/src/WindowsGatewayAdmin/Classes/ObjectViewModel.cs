using System.Collections.ObjectModel;
using System.Windows;
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class ObjectViewModel : ViewModel
    {
        private ObservableCollection<DataValueViewModel> _dataValues = new ObservableCollection<DataValueViewModel>();
        private string _presentValue;
        private string _opcState;
        private Visibility _statusFlagAlarmVisibility = Visibility.Hidden;
        private Visibility _statusFlagFaultVisibility = Visibility.Hidden;
        private Visibility _statusFlagOutOfServiceVisibility = Visibility.Hidden;
        private Visibility _statusFlagOverriddenVisibility = Visibility.Hidden;

        public string Identifier { get; private set; }

        public int InstanceNumber => GetInstanceNumber(Identifier);

        public ObservableCollection<DataValueViewModel> DataValues
        {
            get { return _dataValues; }
            set { _dataValues = value; OnPropertyChanged("DataValues"); }
        }

        public string PresentValue
        {
            get { return _presentValue; }
            set { _presentValue = value; OnPropertyChanged("PresentValue"); }
        }

        public string OPCState
        {
            get { return _opcState; }
            set { _opcState = value; OnPropertyChanged("OPCState"); }
        }

        public Visibility StatusFlagAlarmVisibility
        {
            get { return _statusFlagAlarmVisibility; }
            set { _statusFlagAlarmVisibility = value; OnPropertyChanged("StatusFlagAlarmVisibility"); }
        }

        public Visibility StatusFlagFaultVisibility
        {
            get { return _statusFlagFaultVisibility; }
            set { _statusFlagFaultVisibility = value; OnPropertyChanged("StatusFlagFaultVisibility"); }
        }

        public Visibility StatusFlagOutOfServiceVisibility
        {
            get { return _statusFlagOutOfServiceVisibility; }
            set { _statusFlagOutOfServiceVisibility = value; OnPropertyChanged("StatusFlagOutOfServiceVisibility"); }
        }

        public Visibility StatusFlagOverriddenVisibility
        {
            get { return _statusFlagOverriddenVisibility; }
            set { _statusFlagOverriddenVisibility = value; OnPropertyChanged("StatusFlagOverriddenVisibility"); }
        }

        public ObjectViewModel(XmlNode node, DeviceViewModel parent)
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
            DisplayName = string.IsNullOrWhiteSpace(name) ? Identifier : name;
            ToolTip = Identifier;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name.Equals("DataValues"))
                {
                    foreach (XmlNode dataValueNode in child.ChildNodes)
                        AddChild(new DataValueViewModel(dataValueNode, this));
                    if (child.ChildNodes.Count == 0)
                        AddChild(new DataValueViewModel(null, this));
                }
            }
        }

        public DataValueViewModel AddDataValue(XmlDocument rootDocument, string identifier)
        {
            var doc = XMLNode.OwnerDocument;
            var dataValueNode = doc.CreateElement("DataValueConfiguration");
            dataValueNode.AppendChild(doc.CreateElement("Identifier")).InnerText = identifier;
            GetOrCreateChild(XMLNode, "DataValues").AppendChild(dataValueNode);

            var dataValueViewModel = new DataValueViewModel(dataValueNode, this);
            AddChild(dataValueViewModel);
            return dataValueViewModel;
        }

        public void DeleteChild(DataValueViewModel dataValueViewModel)
        {
            dataValueViewModel.XMLNode?.ParentNode?.RemoveChild(dataValueViewModel.XMLNode);
            DataValues.Remove(dataValueViewModel);
            SubItems.Remove(dataValueViewModel);
        }

        private void AddChild(DataValueViewModel dataValueViewModel)
        {
            DataValues.Add(dataValueViewModel);
            SubItems.Add(dataValueViewModel);
        }
    }
}
