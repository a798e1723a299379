/*
 * Wraps one device element of the configuration XML for the tree. The constructor reads the
 * device's key/value settings and builds an ObjectViewModel for each object element. Adding or
 * deleting an object changes the XML and both view collections together. Setting edits are written
 * straight into the XML and also collected in ChangedDeviceSettings, with one entry per key, until
 * ClearChangedDeviceSettings empties the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class DeviceViewModel : ItemViewModel
    {
        private ObservableCollection<ObjectViewModel> _objects = new ObservableCollection<ObjectViewModel>();
        private string _stateIcon;
        private string _stateText;

        public ObservableCollection<ObjectViewModel> Objects
        {
            get { return _objects; }
            set { _objects = value; OnPropertyChanged("Objects"); }
        }

        public List<SettingModel> DeviceSettings { get; } = new List<SettingModel>();

        public List<KeyValuePair<string, string>> ChangedDeviceSettings { get; } = new List<KeyValuePair<string, string>>();

        public string StateIcon
        {
            get { return _stateIcon; }
            set { _stateIcon = value; OnPropertyChanged("StateIcon"); }
        }

        public string StateText
        {
            get { return _stateText; }
            set { _stateText = value; OnPropertyChanged("StateText"); }
        }

        public DeviceViewModel(XmlNode node, ConfigurationViewModel parent) : base(node, parent)
        {
            if (node == null)
                return;

            // Only DeviceSettings and Objects children are read. A setting entry that lacks a Key
            // or Value element gets null for that field.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name.Equals("DeviceSettings"))
                {
                    foreach (XmlNode setting in child.ChildNodes)
                        DeviceSettings.Add(new SettingModel { Key = GetChildText(setting, "Key"), Value = GetChildText(setting, "Value") });
                }
                else if (child.Name.Equals("Objects"))
                    AddChildren(Objects, child, n => new ObjectViewModel(n, this));
            }
        }

        public void ChangeDeviceSetting(string key, string value)
        {
            // Removing any earlier entry for the key first keeps at most one pending change per
            // key, and the latest value wins. For example, setting A to 1 and then to 2 leaves
            // only (A, 2).
            ChangedDeviceSettings.RemoveAll(s => s.Key.Equals(key));
            ChangedDeviceSettings.Add(new KeyValuePair<string, string>(key, value));
            // GetOrCreateChild adds an empty DeviceSettings element if it is missing. Only
            // existing settings with a matching Key get their Value updated, so an unknown key is
            // recorded as changed but is never added to the XML.
            foreach (XmlNode setting in GetOrCreateChild(XMLNode, "DeviceSettings").ChildNodes)
                if (key.Equals(GetChildText(setting, "Key")))
                    GetOrCreateChild(setting, "Value").InnerText = value;
        }

        public void ClearChangedDeviceSettings()
        {
            ChangedDeviceSettings.Clear();
        }

        public ObjectViewModel AddObject(XmlDocument rootDocument, string identifier, string name)
        {
            // Builds an ObjectConfiguration element holding Identifier, Name and an empty
            // DataValues element. Because DataValues is empty, the new ObjectViewModel starts with
            // one "loading..." placeholder data value.
            var objectNode = AppendItemNode("Objects", "ObjectConfiguration", identifier);
            objectNode.AppendChild(XMLNode.OwnerDocument.CreateElement("Name")).InnerText = name;
            objectNode.AppendChild(XMLNode.OwnerDocument.CreateElement("DataValues"));
            return AddChild(Objects, new ObjectViewModel(objectNode, this));
        }

        public void DeleteChild(ObjectViewModel objectViewModel)
        {
            DeleteChild(Objects, objectViewModel);
        }
    }
}
