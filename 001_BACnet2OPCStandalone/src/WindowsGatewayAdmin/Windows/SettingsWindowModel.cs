/*
 * Builds the view model for the settings tree from the XML document. The root element becomes a
 * "General" sub-item whose simple child values are gathered into key/value settings. Each BACnet
 * client, object pattern or data value pattern section becomes its own sub-item that points at its
 * XML node. SettingsWindow binds this model and switches on each sub-item's XMLNode.Name to decide
 * which panel to show and how to fill it.
 */
using System.Collections.Generic;
using System.Xml;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Shared base class so that the tree's selection handler can cast any item and read its XML
    /// node.
    /// </summary>
    internal class SettingsBaseModel
    {
        public XmlNode XMLNode { get; set; }
    }

    internal class SettingsTreeViewModel : SettingsBaseModel
    {
        #region Private Fields

        private XmlNode _xmlNode;

        #endregion Private Fields

        #region Public Methods

        public void Init(XmlNode xmlNode)
        {
            _xmlNode = xmlNode;

            // The document's second child node is taken as the settings root.
            XmlNode rootXmlNode = _xmlNode.ChildNodes[1];

            // The general entry is always added first, so index 0 of SubItems is the root-element
            // item.
            var generalSubItem = new SettingsTreeViewSubItemModel(Strings.StrGeneral) { XMLNode = rootXmlNode };
            this.SubItems.Add(generalSubItem);

            foreach (XmlNode node in rootXmlNode.ChildNodes)
            {
                // These three keys are stored in translated form, while the other simple settings
                // keep their raw tag names; SettingsWindow looks them up in the same form.
                if (node.Name.Equals("ConfigurationPath") || node.Name.Equals("Loglevel") || node.Name.Equals("HTTPPort"))
                {
                    generalSubItem.Settings.Add(
                        new SettingModel { Key = Strings.XMLTextToString(node.Name), Value = node.InnerText }
                    );
                }
                else if (node.Name.Equals("AutostartCommunication"))
                {
                    generalSubItem.Settings.Add(
                        new SettingModel { Key = node.Name, Value = node.InnerText }
                    );
                }
                else if (node.Name.Equals("SortOrder"))
                {
                    generalSubItem.Settings.Add(
                        new SettingModel { Key = node.Name, Value = node.InnerText }
                    );
                }
                else if (node.Name.Equals("CSVSeparator"))
                {
                    generalSubItem.Settings.Add(
                        new SettingModel { Key = node.Name, Value = node.InnerText }
                    );
                }
                else if (node.Name.Equals("BACnetClientSettings"))
                {
                    // Section sub-items follow the general entry in document order; a section that
                    // appears twice gets two entries.
                    var bacnetClientSubItem = new SettingsTreeViewSubItemModel(Strings.XMLTextToString(node.Name)) { XMLNode = node };
                    this.SubItems.Add(bacnetClientSubItem);
                }
                else if (node.Name.Equals("ObjectConfigurationPatterns"))
                {
                    var objectConfigurationSubItem = new SettingsTreeViewSubItemModel(Strings.XMLTextToString(node.Name)) { XMLNode = node };
                    this.SubItems.Add(objectConfigurationSubItem);
                }
                else if (node.Name.Equals("DataValueConfigurationPatterns"))
                {
                    var objectConfigurationSubItem = new SettingsTreeViewSubItemModel(Strings.XMLTextToString(node.Name)) { XMLNode = node };
                    this.SubItems.Add(objectConfigurationSubItem);
                }
            }
        }

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// The order here defines the indices that the window's preselectIndex refers to.
        /// </summary>
        public List<SettingsTreeViewSubItemModel> SubItems { get; set; } = new List<SettingsTreeViewSubItemModel>();

        #endregion Public Properties
    }

    internal class SettingsTreeViewSubItemModel : SettingsBaseModel
    {
        #region Public Constructors

        public SettingsTreeViewSubItemModel(string displayString)
        {
            DisplayString = displayString;
        }

        #endregion Public Constructors

        #region Public Properties

        public string DisplayString { get; set; }

        /// <summary>
        /// A plain auto-property, so setting it raises no change notification.
        /// </summary>
        public bool IsSelected { get; set; }

        public List<SettingModel> Settings { get; set; } = new List<SettingModel>();

        #endregion Public Properties
    }
}
