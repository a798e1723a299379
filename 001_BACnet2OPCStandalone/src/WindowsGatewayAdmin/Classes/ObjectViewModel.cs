/*
 * Wraps one object element of the configuration tree, together with its data values and its live
 * status fields. The constructor builds a DataValueViewModel for each child of the DataValues
 * element, and adds one null-node placeholder when that element is empty. AddDataValue and
 * DeleteChild change the XML node and both the DataValues and SubItems collections together.
 * PresentValue, OPCState and the four flag visibilities are plain bindable fields that this class
 * never sets itself.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class ObjectViewModel : ItemViewModel
    {
        private ObservableCollection<DataValueViewModel> _dataValues = new ObservableCollection<DataValueViewModel>();
        private string _presentValue;
        private string _opcState;
        /// <summary>
        /// All four flags start Hidden rather than Collapsed, so their elements still take up
        /// layout space while not shown.
        /// </summary>
        private Visibility _statusFlagAlarmVisibility = Visibility.Hidden;
        private Visibility _statusFlagFaultVisibility = Visibility.Hidden;
        private Visibility _statusFlagOutOfServiceVisibility = Visibility.Hidden;
        private Visibility _statusFlagOverriddenVisibility = Visibility.Hidden;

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

        public ObjectViewModel(XmlNode node, DeviceViewModel parent) : base(node, parent)
        {
            if (node == null)
                return;

            foreach (XmlNode child in node.ChildNodes)
                if (child.Name.Equals("DataValues"))
                    AddChildren(DataValues, child, n => new DataValueViewModel(n, this));
        }

        public DataValueViewModel AddDataValue(XmlDocument rootDocument, string identifier)
        {
            // The new element is a DataValueConfiguration holding only an Identifier. Because its
            // node is not null, no placeholder is made, and the display name is the identifier
            // text after its last semicolon.
            return AddChild(DataValues, new DataValueViewModel(AppendItemNode("DataValues", "DataValueConfiguration", identifier), this));
        }

        public void DeleteChild(DataValueViewModel dataValueViewModel)
        {
            // Detaches the XML node from its parent before dropping the item from both
            // collections. A placeholder with no node is only removed from the collections.
            DeleteChild(DataValues, dataValueViewModel);
        }
    }
}
