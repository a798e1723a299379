using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class DeviceViewModel : ViewModel
    {
        private ObservableCollection<ObjectViewModel> _objects = new ObservableCollection<ObjectViewModel>();
        private string _stateIcon;
        private string _stateText;

        public string Identifier { get; private set; }

        public int InstanceNumber => GetInstanceNumber(Identifier);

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

        public DeviceViewModel(XmlNode node, ConfigurationViewModel parent)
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
                if (child.Name.Equals("DeviceSettings"))
                {
                    foreach (XmlNode setting in child.ChildNodes)
                        DeviceSettings.Add(new SettingModel { Key = GetChildText(setting, "Key"), Value = GetChildText(setting, "Value") });
                }
                else if (child.Name.Equals("Objects"))
                {
                    foreach (XmlNode objectNode in child.ChildNodes)
                        AddChild(new ObjectViewModel(objectNode, this));
                    if (child.ChildNodes.Count == 0)
                        AddChild(new ObjectViewModel(null, this));
                }
            }
        }

        public void ChangeDeviceSetting(string key, string value)
        {
            ChangedDeviceSettings.RemoveAll(s => s.Key.Equals(key));
            ChangedDeviceSettings.Add(new KeyValuePair<string, string>(key, value));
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
            var doc = XMLNode.OwnerDocument;
            var objectNode = doc.CreateElement("ObjectConfiguration");
            objectNode.AppendChild(doc.CreateElement("Identifier")).InnerText = identifier;
            objectNode.AppendChild(doc.CreateElement("Name")).InnerText = name;
            objectNode.AppendChild(doc.CreateElement("DataValues"));
            GetOrCreateChild(XMLNode, "Objects").AppendChild(objectNode);

            var objectViewModel = new ObjectViewModel(objectNode, this);
            AddChild(objectViewModel);
            return objectViewModel;
        }

        public void DeleteChild(ObjectViewModel objectViewModel)
        {
            objectViewModel.XMLNode?.ParentNode?.RemoveChild(objectViewModel.XMLNode);
            Objects.Remove(objectViewModel);
            SubItems.Remove(objectViewModel);
        }

        private void AddChild(ObjectViewModel objectViewModel)
        {
            Objects.Add(objectViewModel);
            SubItems.Add(objectViewModel);
        }
    }
}
