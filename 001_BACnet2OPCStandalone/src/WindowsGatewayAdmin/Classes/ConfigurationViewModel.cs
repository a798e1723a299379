/*
 * Wraps one gateway configuration XML element for the admin UI. The constructor reads the channel
 * GUID, the source protocol settings and the devices into bindable properties, then builds the
 * display name. Setting edits arrive through the change handler, which records them in
 * ChangedProtocolSettings and replaces the entry in the settings list. ChangeXML, AddDevice and
 * the delete methods write edits back into the same XML tree. Several methods take the second
 * child of XMLNode as the channel configuration, so that element order must hold.
 */
namespace WindowsGatewayAdmin
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Xml;

    public class ConfigurationViewModel : ViewModel
    {
        /// <summary>
        /// Filled from the Guid child of ChannelConfiguration in the constructor; it stays null
        /// when that element is absent or the node passed in is null.
        /// </summary>
        public string GUIDStr { get; private set; }

        private string _filePath;

        /// <summary>
        /// Setting FilePath does not update FileName or the display name; SetDisplayName has to run
        /// afterwards for either to reflect the new path.
        /// </summary>
        public string FilePath
        {
            get
            {
                return this._filePath;
            }

            set
            {
                this._filePath = value;
                this.OnPropertyChanged("FilePath");
            }
        }

        /// <summary>
        /// Assigned only by SetDisplayName, from the last path segment of FilePath, so it stays
        /// null until SetDisplayName runs with a non-blank FilePath.
        /// </summary>
        public string FileName { get; private set; }

        private bool _isActiveConfiguration;

        /// <summary>
        /// Changing this flag does not rebuild ConfigurationDisplayName; SetDisplayName must be
        /// called again for the label to switch between the active and working texts.
        /// </summary>
        public bool IsActiveConfiguration
        {
            get
            {
                return this._isActiveConfiguration;
            }

            set
            {
                this._isActiveConfiguration = value;
                this.OnPropertyChanged("IsActiveConfiguration");
            }
        }

        /// <summary>
        /// Built by SetDisplayName from the destination protocol types, the active flag and
        /// FileName.
        /// </summary>
        public string ConfigurationDisplayName { get; set; }

        /// <summary>
        /// Pairs read from every ProtocolSettings element under SourceProtocols. The constructor
        /// and the change handler edit the backing list directly, so only assigning a whole new
        /// list raises the ProtocolSettings notification.
        /// </summary>
        public List<KeyValuePair<string, string>> ProtocolSettings
        {
            get
            {
                return this._protocolSettings;
            }

            set
            {
                this._protocolSettings = value;
                this.OnPropertyChanged("ProtocolSettings");
            }
        }

        /// <summary>
        /// Pending setting edits, holding at most one pair per key because the change handler
        /// removes an earlier pair before adding. The property is get-only and initialized, so it
        /// is never null.
        /// </summary>
        public List<KeyValuePair<string, string>> ChangedProtocolSettings { get; } = new List<KeyValuePair<string, string>>();

        private List<KeyValuePair<string, string>> _protocolSettings = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// AddDevice and DeleteChild change the existing collection instance, so this setter's
        /// notification fires only when a whole new collection is assigned.
        /// </summary>
        public ObservableCollection<DeviceViewModel> Devices
        {
            get
            {
                return this._devices;
            }

            set
            {
                this._devices = value;
                this.OnPropertyChanged("Devices");
            }
        }

        private ObservableCollection<DeviceViewModel> _devices = new ObservableCollection<DeviceViewModel>();

        public ProtocolSettingsViewModel ProtocolSettingsViewModel;

        public ConfigurationViewModel(XmlNode xmlNode)
        {
            // A null node leaves every collection empty and returns before SetDisplayName runs, so
            // ConfigurationDisplayName stays null.
            if (xmlNode == null)
            {
                return;
            }

            // The node is kept because the later methods edit this same tree in place rather than
            // a copy.
            this.XMLNode = xmlNode;

            string protocolType = string.Empty;
            string destGUID = string.Empty;

            // Only ChannelConfiguration children are read; any other child of the node is ignored.
            foreach (XmlNode xmlChildNode in xmlNode.ChildNodes)
            {
                if (xmlChildNode.Name.Equals("ChannelConfiguration"))
                {
                    foreach (XmlNode channelConfigChild in xmlChildNode.ChildNodes)
                    {
                        if (channelConfigChild.Name.Equals("Guid"))
                        {
                            this.GUIDStr = channelConfigChild.InnerText;
                        }
                        else if (channelConfigChild.Name.Equals("SourceProtocols"))
                        {
                            if (channelConfigChild.ChildNodes != null && channelConfigChild.ChildNodes.Count > 0)
                            {
                                foreach (XmlNode sourceProtocolsChild in channelConfigChild.ChildNodes)
                                {
                                    // Each child of SourceProtocols is one protocol configuration,
                                    // and its Guid, ProtocolSettings and Devices children are
                                    // handled in document order. Settings from several source
                                    // protocols all end up in the one ProtocolSettings list.
                                    foreach (XmlNode protocolConfigChild in sourceProtocolsChild.ChildNodes)
                                    {
                                        if (protocolConfigChild.Name.Equals("Guid"))
                                        {
                                            destGUID = protocolConfigChild.InnerText;
                                        }
                                        else if (protocolConfigChild.Name.Equals("ProtocolSettings"))
                                        {
                                            foreach (XmlNode protocolSetting in protocolConfigChild.ChildNodes)
                                            {
                                                // A setting that lacks a Key or a Value child keeps
                                                // an empty string for it; for example, a setting
                                                // holding only a Key of Port becomes the pair
                                                // ("Port", "").
                                                var key = string.Empty;
                                                var valuestr = string.Empty;

                                                foreach (XmlNode protocolKeyValue in protocolSetting.ChildNodes)
                                                {
                                                    if (protocolKeyValue.Name.Equals("Key"))
                                                    {
                                                        key = protocolKeyValue.InnerText;
                                                    }
                                                    else if (protocolKeyValue.Name.Equals("Value"))
                                                    {
                                                        valuestr = protocolKeyValue.InnerText;
                                                    }
                                                }

                                                var keyValuePair = new KeyValuePair<string, string>(key, valuestr);

                                                // The pair is added through the getter to the
                                                // backing list, so no ProtocolSettings notification
                                                // fires during construction.
                                                this.ProtocolSettings.Add(keyValuePair);
                                            }
                                        }
                                        else if (protocolConfigChild.Name.Equals("Devices"))
                                        {
                                            foreach (XmlNode devicesChild in protocolConfigChild.ChildNodes)
                                            {
                                                // Each device is added to both Devices and SubItems,
                                                // keeping the two lists in the same order.
                                                DeviceViewModel dvm = new DeviceViewModel(devicesChild, this);
                                                this.Devices.Add(dvm);
                                                this.SubItems.Add(dvm);
                                            }

                                            // An empty Devices element still yields one
                                            // DeviceViewModel built from a null node, so a source
                                            // protocol that has a Devices element always
                                            // contributes at least one device.
                                            if (protocolConfigChild.ChildNodes.Count == 0)
                                            {
                                                DeviceViewModel dvm = new DeviceViewModel(null, this);
                                                this.Devices.Add(dvm);
                                                this.SubItems.Add(dvm);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (channelConfigChild.Name.Equals("DestinationProtocols"))
                        {
                            if (channelConfigChild.ChildNodes != null && channelConfigChild.ChildNodes.Count > 0)
                            {
                                foreach (XmlNode destinationProtocolsChild in channelConfigChild.ChildNodes)
                                {
                                    foreach (XmlNode protocolConfigChild in destinationProtocolsChild.ChildNodes)
                                    {
                                        if (protocolConfigChild.Name.Equals("Guid"))
                                        {
                                            destGUID = protocolConfigChild.InnerText;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // This runs last so the name sees the parsed XML; FilePath is still unset at this
            // point, so FileName is not filled yet.
            this.SetDisplayName();
        }

        public void SetDisplayName()
        {
            // FileName is refreshed only when FilePath has text; otherwise the previous value,
            // null at first, is kept.
            if (!string.IsNullOrWhiteSpace(this.FilePath))
            {
                this.FileName = new FileInfo(this.FilePath).Name;
            }

            // For example, destinations of types A and B, an active configuration and a FileName
            // of gw.xml give "BACnetClient->A->B (active text) - gw.xml". With no destinations the
            // result is "BACnetClient (...) - gw.xml". The label texts come from the Strings
            // resources.
            var displayName = "BACnetClient";

            var destinationProtocolTypesAndGuids = this.GetProtocolTypesAndGuids("DestinationProtocols");

            foreach (var type in destinationProtocolTypesAndGuids.Select(x => x.Value))
            {
                displayName += "->" + type;
            }

            displayName += string.Format(" ({0}) - {1}", this.IsActiveConfiguration ? Strings.StrActiveConfiguration : Strings.StrWorkingConfiguration, this.FileName);

            this.ConfigurationDisplayName = displayName;
        }

        public void ProtocolSettingsViewModel_ProtocolSettingChangedEvent(object sender, System.EventArgs e)
        {
            // e is expected to be a ProtocolSettingChangedEventArgs; any other argument type makes
            // this cast throw InvalidCastException.
            ProtocolSettingChangedEventArgs args = (ProtocolSettingChangedEventArgs)e;

            // check for existing change...
            var existingSetting = this.ChangedProtocolSettings.FirstOrDefault(s => s.Key.Equals(args.ChangedProtocolSetting.Key));

            // FirstOrDefault over KeyValuePair items returns a default pair with a null key when
            // nothing matches, so this blank-key test separates "not found" from a real earlier
            // change.
            if (!string.IsNullOrWhiteSpace(existingSetting.Key))
            {
                this.ChangedProtocolSettings.Remove(existingSetting);
            }

            this.ChangedProtocolSettings.Add(args.ChangedProtocolSetting);

            // check for key in original settings
            var oldSetting = this._protocolSettings.FirstOrDefault(s => s.Key.Equals(args.ChangedProtocolSetting.Key));

            // For example, settings [A=1, B=2] and a change A=5 give [B=2, A=5], because the
            // changed key moves to the end. Parsed keys are never null, so the default pair
            // matches nothing; for an unknown key Remove does nothing and the new pair is simply
            // appended.
            this._protocolSettings.Remove(oldSetting);
            this._protocolSettings.Add(args.ChangedProtocolSetting);

            // The whole configuration is marked changed. The XML is not touched here; ChangeXML is
            // the method that writes values into it.
            this.State = EItemState.Changed;
        }

        /// <summary>
        /// Appends a skeleton device element, an Identifier plus an empty Objects element, under
        /// every Devices element of each source and destination protocol, but wraps only the source
        /// copy in a DeviceViewModel. It returns null when no source protocol has a Devices
        /// element. With several, each gets a view model inserted at the front, and the last one is
        /// returned.
        /// </summary>
        public DeviceViewModel AddDevice(XmlDocument rootDocument, string identifier)
        {
            DeviceViewModel retDVM = null;

            // Takes the second child of XMLNode as the channel configuration by position, whereas
            // the constructor matches ChannelConfiguration by name.
            foreach (XmlNode xmlChildNode in this.XMLNode.ChildNodes[1].ChildNodes)
            {
                if (xmlChildNode.Name.Equals("SourceProtocols"))
                {
                    foreach (XmlNode sourceProtocolsChild in xmlChildNode.ChildNodes)
                    {
                        foreach (XmlNode protocolConfigChild in sourceProtocolsChild.ChildNodes)
                        {
                            if (protocolConfigChild.Name.Equals("Devices"))
                            {
                                var deviceConfigNode = rootDocument.CreateElement("DeviceConfiguration");
                                var identiferNode = rootDocument.CreateElement("Identifier");
                                identiferNode.InnerText = identifier;
                                deviceConfigNode.AppendChild(identiferNode);

                                var objectsNode = rootDocument.CreateElement("Objects");
                                deviceConfigNode.AppendChild(objectsNode);
                                // The element is built in rootDocument and imported into the
                                // document that owns the Devices element, so it can be appended
                                // even when the two documents differ. The view model wraps the
                                // imported copy, not deviceConfigNode.
                                var deviceConfigNodeImported = protocolConfigChild.OwnerDocument.ImportNode(deviceConfigNode, true);
                                protocolConfigChild.AppendChild(deviceConfigNodeImported);

                                retDVM = new DeviceViewModel(deviceConfigNodeImported, this);
                                retDVM.DisplayName = identifier;

                                // Index 0 puts the new device first, and inserting into both lists
                                // keeps Devices and SubItems aligned.
                                this._devices.Insert(0, retDVM);
                                this.SubItems.Insert(0, retDVM);
                            }
                        }
                    }
                }
                else if (xmlChildNode.Name.Equals("DestinationProtocols"))
                {
                    foreach (XmlNode destinationProtocolsChild in xmlChildNode.ChildNodes)
                    {
                        foreach (XmlNode protocolConfigChild in destinationProtocolsChild.ChildNodes)
                        {
                            if (protocolConfigChild.Name.Equals("Devices"))
                            {
                                var deviceConfigNode = rootDocument.CreateElement("DeviceConfiguration");
                                var identiferNode = rootDocument.CreateElement("Identifier");
                                identiferNode.InnerText = identifier;
                                deviceConfigNode.AppendChild(identiferNode);

                                var objectsNode = rootDocument.CreateElement("Objects");
                                deviceConfigNode.AppendChild(objectsNode);
                                // Destination devices get the same Identifier and Objects
                                // skeleton; DeleteDestinationDevice later finds them by that
                                // Identifier text.
                                var deviceConfigNodeImported = protocolConfigChild.OwnerDocument.ImportNode(deviceConfigNode, true);
                                protocolConfigChild.AppendChild(deviceConfigNodeImported);
                            }
                        }
                    }
                }
            }

            return retDVM;
        }

        /// <summary>
        /// Removes, under each DestinationProtocols configuration, any device element whose
        /// Identifier text equals identifier by exact, case-sensitive comparison. DeleteChild calls
        /// it so that the destination copy is removed together with the source device.
        /// </summary>
        private void DeleteDestinationDevice(string identifier)
        {
            foreach (XmlNode xmlChildNode in this.XMLNode.ChildNodes)
            {
                if (xmlChildNode.Name.Equals("ChannelConfiguration"))
                {
                    foreach (XmlNode channelChild in xmlChildNode.ChildNodes)
                    {
                        if (channelChild.Name.Equals("DestinationProtocols"))
                        {
                            foreach (XmlNode ProtocolConfig in channelChild.ChildNodes)
                            {
                                foreach (XmlNode protocolConfigChild in ProtocolConfig.ChildNodes)
                                {
                                    if (protocolConfigChild.Name.Equals("Devices"))
                                    {
                                        foreach (XmlNode deviceConfig in protocolConfigChild.ChildNodes)
                                        {
                                            foreach (XmlNode deviceConfigChild in deviceConfig.ChildNodes)
                                            {
                                                if (deviceConfigChild.Name.Equals("Identifier") && deviceConfigChild.InnerText.Equals(identifier))
                                                {
                                                    protocolConfigChild.RemoveChild(deviceConfig);
                                                    // break only ends the scan of this device's
                                                    // children; the loop over the remaining devices
                                                    // carries on.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans parent rather than XMLNode and returns the source settings only when the recorded
        /// ProtocolType equals protocolType, compared after ToLower; otherwise it returns null.
        /// Settings from every source protocol are gathered, while the type and
        /// protocolSettingsNode keep the last ones seen, and protocolSettingsNode is set even when
        /// null is returned. With a null or childless parent the type stays empty, so an empty
        /// protocolType gets an empty list and any other value gets null.
        /// </summary>
        public List<KeyValuePair<string, string>> GetSourceProtocolSettings(XmlNode parent, string protocolType, out XmlNode protocolSettingsNode)
        {
            var xmlProtocolType = string.Empty;
            var retProtocolSettings = new List<KeyValuePair<string, string>>();
            protocolSettingsNode = null;

            if (parent != null)
            {
                if (parent.HasChildNodes)
                {
                    foreach (XmlNode xmlChildNode in parent?.ChildNodes)
                    {
                        if (xmlChildNode.Name.Equals("ChannelConfiguration"))
                        {
                            foreach (XmlNode protocolConfigChild in xmlChildNode.ChildNodes)
                            {
                                if (protocolConfigChild.Name.Equals("SourceProtocols"))
                                {
                                    if (protocolConfigChild.ChildNodes != null && protocolConfigChild.ChildNodes.Count > 0)
                                    {
                                        foreach (XmlNode sourceProtocolsChild in protocolConfigChild.ChildNodes)
                                        {
                                            foreach (XmlNode protocolConfigChild2 in sourceProtocolsChild.ChildNodes)
                                            {
                                                if (protocolConfigChild2.Name.Equals("ProtocolType"))
                                                {
                                                    xmlProtocolType = protocolConfigChild2.InnerText;
                                                }
                                                else if (protocolConfigChild2.Name.Equals("ProtocolSettings"))
                                                {
                                                    protocolSettingsNode = protocolConfigChild2;

                                                    foreach (XmlNode protocolSetting in protocolConfigChild2.ChildNodes)
                                                    {
                                                        var key = string.Empty;
                                                        var valuestr = string.Empty;

                                                        foreach (XmlNode protocolKeyValue in protocolSetting.ChildNodes)
                                                        {
                                                            if (protocolKeyValue.Name.Equals("Key"))
                                                            {
                                                                key = protocolKeyValue.InnerText;
                                                            }
                                                            else if (protocolKeyValue.Name.Equals("Value"))
                                                            {
                                                                valuestr = protocolKeyValue.InnerText;
                                                            }
                                                        }

                                                        var keyValuePair = new KeyValuePair<string, string>(key, valuestr);

                                                        retProtocolSettings.Add(keyValuePair);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // For example, "Abc" in the XML and "ABC" as the argument both become "abc" and match.
            if (xmlProtocolType.ToLower().Equals(protocolType.ToLower()))
            {
                return retProtocolSettings;
            }

            return null;
        }

        /// <summary>
        /// Removes the source device element whose Identifier matches the view model, then its
        /// destination counterpart, then the view model from Devices; that last Remove does nothing
        /// if the view model is not in Devices.
        /// </summary>
        public void DeleteChild(DeviceViewModel deviceViewModel)
        {
            foreach (XmlNode xmlChildNode in this.XMLNode.ChildNodes)
            {
                if (xmlChildNode.Name.Equals("ChannelConfiguration"))
                {
                    foreach (XmlNode channelChild in xmlChildNode.ChildNodes)
                    {
                        if (channelChild.Name.Equals("SourceProtocols"))
                        {
                            foreach (XmlNode ProtocolConfig in channelChild.ChildNodes)
                            {
                                foreach (XmlNode protocolConfigChild in ProtocolConfig.ChildNodes)
                                {
                                    if (protocolConfigChild.Name.Equals("Devices"))
                                    {
                                        foreach (XmlNode deviceConfig in protocolConfigChild.ChildNodes)
                                        {
                                            foreach (XmlNode deviceConfigChild in deviceConfig.ChildNodes)
                                            {
                                                // The Identifier is matched by exact, case-sensitive
                                                // string equality.
                                                if (deviceConfigChild.Name.Equals("Identifier") && deviceConfigChild.InnerText.Equals(deviceViewModel.Identifier))
                                                {
                                                    protocolConfigChild.RemoveChild(deviceConfig);
                                                    this.DeleteDestinationDevice(deviceViewModel.Identifier);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            this.Devices.Remove(deviceViewModel);
        }

        /// <summary>
        /// Sets the value of the first source protocol setting whose Key text equals xmlNodeName
        /// and then stops. Destination settings and later duplicate keys are left unchanged, and
        /// nothing happens if no key matches.
        /// </summary>
        public void ChangeXML(string xmlNodeName, string xmlNodeValue)
        {
            foreach (XmlNode xmlChildNode in this.XMLNode.ChildNodes)
            {
                if (xmlChildNode.Name.Equals("ChannelConfiguration"))
                {
                    foreach (XmlNode channelChild in xmlChildNode.ChildNodes)
                    {
                        if (channelChild.Name.Equals("SourceProtocols"))
                        {
                            if (channelChild.ChildNodes != null && channelChild.ChildNodes.Count > 0)
                            {
                                foreach (XmlNode sourceProtocolsChild in channelChild.ChildNodes)
                                {
                                    foreach (XmlNode ProtocolConfig in sourceProtocolsChild.ChildNodes)
                                    {
                                        if (ProtocolConfig.Name.Equals("ProtocolSettings"))
                                        {
                                            foreach (XmlNode protocolSettingsChild in ProtocolConfig.ChildNodes)
                                            {
                                                foreach (XmlNode protocolSettingChild in protocolSettingsChild.ChildNodes)
                                                {
                                                    if (protocolSettingChild.Name.Equals("Key"))
                                                    {
                                                        if (protocolSettingChild.InnerText.Equals(xmlNodeName))
                                                        {
                                                            // This relies on Value being the element directly
                                                            // after Key within a setting. The new value goes
                                                            // only into the XML, not into ProtocolSettings.
                                                            protocolSettingChild.NextSibling.InnerText = xmlNodeValue;
                                                            return;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public void ClearChangedProtocolSettings()
        {
            // Only the pending change list is emptied; values already placed in the settings list
            // stay.
            this.ChangedProtocolSettings.Clear();
        }

        /// <summary>
        /// Maps each ProtocolConfiguration's Guid to its ProtocolType, found under the child named
        /// xmlNodeName (for example "DestinationProtocols") of the second child of XMLNode. A
        /// missing Guid or type becomes an empty string. An XMLNode that is null or has no children
        /// gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetProtocolTypesAndGuids(string xmlNodeName)
        {
            var retDictionary = new Dictionary<string, string>();

            if (this.XMLNode != null)
            {
                if (this.XMLNode.HasChildNodes)
                {
                    if (this.XMLNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode xmlChildNode in this.XMLNode?.ChildNodes[1]?.ChildNodes)
                        {
                            if (xmlChildNode.Name.Equals(xmlNodeName))
                            {
                                foreach (XmlNode protocolConfigChild in xmlChildNode.ChildNodes)
                                {
                                    if (protocolConfigChild.Name.Equals("ProtocolConfiguration"))
                                    {
                                        string guid = string.Empty;
                                        string type = string.Empty;

                                        foreach (XmlNode protocolGuidAndType in protocolConfigChild.ChildNodes)
                                        {
                                            if (protocolGuidAndType.Name.Equals("Guid"))
                                            {
                                                guid = protocolGuidAndType.InnerText;
                                            }
                                            else if (protocolGuidAndType.Name.Equals("ProtocolType"))
                                            {
                                                type = protocolGuidAndType.InnerText;
                                            }
                                        }

                                        // Two configurations with the same Guid, including two
                                        // with no Guid at all, make Dictionary.Add throw
                                        // ArgumentException.
                                        retDictionary.Add(guid, type);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retDictionary;
        }

        /// <summary>
        /// Concatenates every device's ChangedDeviceSettings in Devices order; the same key coming
        /// from different devices appears once for each device.
        /// </summary>
        public List<KeyValuePair<string, string>> GetChangedDeviceSettings()
        {
            var devSettings = new List<KeyValuePair<string, string>>();

            foreach (var item in this.Devices)
            {
                devSettings.AddRange(item.ChangedDeviceSettings);
            }

            return devSettings;
        }
    }
}
