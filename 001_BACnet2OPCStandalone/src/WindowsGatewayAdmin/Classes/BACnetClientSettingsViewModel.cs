using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// One row of a BBMD broadcast distribution table. Values stay strings as read or typed, and
    /// are written back as "address:port" plus a separate mask.
    /// </summary>
    public class BroadcastDistributionEntry
    {
        public string IPAddress { get; set; }
        public string Port { get; set; }
        public string SubnetMask { get; set; }
    }

    public class BBMDSettings
    {
        public bool TwoHop { get; set; }
        public ObservableCollection<BroadcastDistributionEntry> BroadcastDistributionTable { get; } = new ObservableCollection<BroadcastDistributionEntry>();
    }

    public class ForeignDeviceSettings
    {
        public string BBMDAddress { get; set; }
        public string Port { get; set; }
        public string TimeToLive { get; set; }
    }

    /// <summary>
    /// One data link as edited in the UI. It defaults to an IP link in Normal mode. Initialize also
    /// assigns UDP port 47808 and network number 0.
    /// </summary>
    public class DataLinkLayerDescription
    {
        public int Number { get; set; }
        public string UDPPort { get; set; }
        public string NetNumber { get; set; }
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
        public string DataLinkType { get; set; } = "IP";
        public string IPMode { get; set; } = "Normal";
        public bool DisableIPRouting { get; set; }
        public BBMDSettings BBMDSettings { get; } = new BBMDSettings();
        public ForeignDeviceSettings ForeignDeviceSettings { get; } = new ForeignDeviceSettings();
    }

    public class NetworkInterfaceDescription
    {
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
    }

    /// <summary>
    /// Reads the device search flags from the client settings XML node and the data links from the
    /// gateway's key/value list. SaveDataLinkLayerSettings writes both back.
    /// </summary>
    public class BACnetClientSettingsViewModel : INotifyPropertyChanged
    {
        private XmlNode _settingsNode;
        private bool _enableDeviceSearch;
        private bool _enablePermanentDeviceSearch;
        private string _deviceSearchIntervalInMinutes;
        private string _deviceSearchLengthInSeconds;
        private DataLinkLayerDescription _selectedDataLinkLayer;
        private NetworkInterfaceDescription _selectedNetworkInterface;

        public event PropertyChangedEventHandler PropertyChanged;

        public BACnetClientSettingsViewModel()
        {
            // Fires only when links are added or removed. Edits to a link's own properties do not
            // raise this.
            DataLinkLayers.CollectionChanged += (s, e) => OnPropertyChanged("DataLinkLayers");
        }

        public bool EnableDeviceSearch
        {
            get { return _enableDeviceSearch; }
            set { _enableDeviceSearch = value; OnPropertyChanged("EnableDeviceSearch"); }
        }

        public bool EnablePermanentDeviceSearch
        {
            get { return _enablePermanentDeviceSearch; }
            set { _enablePermanentDeviceSearch = value; OnPropertyChanged("EnablePermanentDeviceSearch"); }
        }

        public string DeviceSearchIntervalInMinutes
        {
            get { return _deviceSearchIntervalInMinutes; }
            set { _deviceSearchIntervalInMinutes = value; OnPropertyChanged("DeviceSearchIntervalInMinutes"); }
        }

        public string DeviceSearchLengthInSeconds
        {
            get { return _deviceSearchLengthInSeconds; }
            set { _deviceSearchLengthInSeconds = value; OnPropertyChanged("DeviceSearchLengthInSeconds"); }
        }

        public ObservableCollection<DataLinkLayerDescription> DataLinkLayers { get; } = new ObservableCollection<DataLinkLayerDescription>();

        public DataLinkLayerDescription SelectedDataLinkLayer
        {
            get { return _selectedDataLinkLayer; }
            set { _selectedDataLinkLayer = value; OnPropertyChanged("SelectedDataLinkLayer"); }
        }

        public List<NetworkInterfaceDescription> NetworkInterfaceDescriptions { get; } = new List<NetworkInterfaceDescription>();

        public NetworkInterfaceDescription SelectedNetworkInterface
        {
            get { return _selectedNetworkInterface; }
            set
            {
                // Picking an interface copies its IP and MAC onto the selected link. Null leaves
                // the link's addresses as they were.
                _selectedNetworkInterface = value;
                if (value != null && SelectedDataLinkLayer != null)
                {
                    SelectedDataLinkLayer.IPAddress = value.IPAddress;
                    SelectedDataLinkLayer.MACAddress = value.MACAddress;
                }
                OnPropertyChanged("SelectedNetworkInterface");
            }
        }

        public List<KeyValuePair<string, string>> NetworkSettings { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The interface and link lists are appended to and never cleared, so call this once per
        /// instance. For the search flags, any text other than "true" (in any case) reads as false.
        /// </summary>
        public void Initialize(XmlNode bacnetClientSettingsNode, List<KeyValuePair<string, string>> networkSettings, List<NetworkInterface> networkInterfaces)
        {
            _settingsNode = bacnetClientSettingsNode;
            foreach (XmlNode node in bacnetClientSettingsNode.ChildNodes)
            {
                if (node.Name.Equals("EnableDeviceSearch"))
                    EnableDeviceSearch = node.InnerText.ToLower().Equals("true");
                else if (node.Name.Equals("EnablePermanentDeviceSearch"))
                    EnablePermanentDeviceSearch = node.InnerText.ToLower().Equals("true");
                else if (node.Name.Equals("DeviceSearchIntervalInMinutes"))
                    DeviceSearchIntervalInMinutes = node.InnerText;
                else if (node.Name.Equals("DeviceSearchLengthInSeconds"))
                    DeviceSearchLengthInSeconds = node.InnerText;
            }

            foreach (var nic in networkInterfaces)
            {
                // For example, bytes 00 1A 2B 3C 4D 5E become "00-1A-2B-3C-4D-5E". An empty
                // physical address gives an empty string.
                var mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                // Only IPv4 addresses are listed. An adapter with two IPv4 addresses yields two
                // entries that share one MAC.
                foreach (var ip in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                    NetworkInterfaceDescriptions.Add(new NetworkInterfaceDescription { IPAddress = ip.Address.ToString(), MACAddress = mac });
            }

            // The gateway returns the "data_link" and "type" entries as whole ini lines
            var routingSwitchedOff = false;
            // Holds the most recent data_link entry. Except for routing_switched_off, any entry
            // before the first data_link is skipped.
            DataLinkLayerDescription link = null;
            foreach (var setting in networkSettings ?? new List<KeyValuePair<string, string>>())
            {
                var value = setting.Value?.Split('=').Last().Trim(' ', '[', ']');
                if (setting.Key.Equals("routing_switched_off"))
                    routingSwitchedOff = value.ToUpper().Equals("YES") || value.ToLower().Equals("true");
                else if (setting.Key.Equals("data_link"))
                {
                    // "data_link 2" gives 2. Text that does not parse gives 0, because TryParse
                    // sets the out value to 0.
                    int.TryParse(value.Replace("data_link", string.Empty).Trim(), out var number);
                    // DisableIPRouting only picks up routing_switched_off if that entry came
                    // before this data_link.
                    link = new DataLinkLayerDescription { Number = number, UDPPort = "47808", NetNumber = "0", DisableIPRouting = routingSwitchedOff };
                    DataLinkLayers.Add(link);
                }
                else if (link == null)
                    continue;
                else if (setting.Key.Equals("type"))
                    link.DataLinkType = value.ToUpper().Equals("IP") ? "IP" : "Ethernet";
                else if (setting.Key.Equals("lan_name"))
                {
                    // A value containing a dot is taken as an IP address. Anything else is taken
                    // as a MAC address.
                    if (value.Contains("."))
                        link.IPAddress = value;
                    else
                        link.MACAddress = value;
                }
                else if (setting.Key.Equals("net_number"))
                    link.NetNumber = value;
                else if (setting.Key.Equals("udp_port"))
                    link.UDPPort = value;
                else if (setting.Key.Equals("bbmd"))
                    link.IPMode = "BBMD";
                else if (setting.Key.Equals("twohop"))
                    link.BBMDSettings.TwoHop = value.ToUpper().Equals("YES") || value.ToLower().Equals("true");
                else if (setting.Key.StartsWith("addr_"))
                {
                    var parts = value.Split(':');
                    link.BBMDSettings.BroadcastDistributionTable.Add(new BroadcastDistributionEntry { IPAddress = parts[0], Port = parts.Length > 1 ? parts[1] : "47808" });
                }
                else if (setting.Key.StartsWith("mask_") && link.BBMDSettings.BroadcastDistributionTable.Count > 0)
                    link.BBMDSettings.BroadcastDistributionTable.Last().SubnetMask = value;
                else if (setting.Key.Equals("foreign_device"))
                    link.IPMode = "Foreign Device";
                else if (setting.Key.Equals("foreign_dev_addr"))
                    link.ForeignDeviceSettings.BBMDAddress = value;
                else if (setting.Key.Equals("foreign_dev_port"))
                    link.ForeignDeviceSettings.Port = value;
                else if (setting.Key.Equals("foreign_dev_reg_timeout"))
                    link.ForeignDeviceSettings.TimeToLive = value;
            }

            // The fallback link numbered 1 means DataLinkLayers[0] below always exists.
            if (DataLinkLayers.Count == 0)
                DataLinkLayers.Add(new DataLinkLayerDescription { Number = 1, UDPPort = "47808", NetNumber = "0" });

            SelectedDataLinkLayer = DataLinkLayers[0];
            // This writes the field, not the property. The setter would copy the interface's
            // addresses onto the link and raise a change. The match is by IP or MAC; if nothing
            // matches, the result is null.
            _selectedNetworkInterface = NetworkInterfaceDescriptions.FirstOrDefault(n => n.IPAddress == SelectedDataLinkLayer.IPAddress || n.MACAddress == SelectedDataLinkLayer.MACAddress);
        }

        /// <summary>
        /// Only search flag elements already present in the node are updated; none are created.
        /// NetworkSettings is rebuilt from scratch as plain key/value pairs, in a fixed order: the
        /// counts first, then each link's entries.
        /// </summary>
        public void SaveDataLinkLayerSettings()
        {
            foreach (XmlNode node in _settingsNode.ChildNodes)
            {
                if (node.Name.Equals("EnableDeviceSearch"))
                    node.InnerText = EnableDeviceSearch.ToString().ToLower();
                else if (node.Name.Equals("EnablePermanentDeviceSearch"))
                    node.InnerText = EnablePermanentDeviceSearch.ToString().ToLower();
                else if (node.Name.Equals("DeviceSearchIntervalInMinutes"))
                    node.InnerText = DeviceSearchIntervalInMinutes;
                else if (node.Name.Equals("DeviceSearchLengthInSeconds"))
                    node.InnerText = DeviceSearchLengthInSeconds;
            }

            NetworkSettings.Clear();
            Add("cnt_data_link", DataLinkLayers.Count.ToString());
            // routing_switched_off is a single global flag. It is YES if any link disables
            // routing.
            Add("routing_switched_off", DataLinkLayers.Any(d => d.DisableIPRouting) ? "YES" : "NO");
            foreach (var link in DataLinkLayers)
            {
                Add("data_link", link.Number.ToString());
                Add("type", link.DataLinkType);
                // Mirrors the read in Initialize: IP links store the IP address here, other types
                // store the MAC.
                Add("lan_name", link.DataLinkType == "IP" ? link.IPAddress : link.MACAddress);
                Add("net_number", link.NetNumber);
                Add("udp_port", link.UDPPort);
                // BBMD and foreign device settings are written only for IP links. An Ethernet link
                // keeps them in memory but does not save them.
                if (link.DataLinkType == "IP" && link.IPMode == "BBMD")
                {
                    Add("bbmd", "True");
                    // bool.ToString gives "True" or "False". Initialize accepts "true" in any
                    // case.
                    Add("twohop", link.BBMDSettings.TwoHop.ToString());
                    Add("cnt_bbmd", link.BBMDSettings.BroadcastDistributionTable.Count.ToString());
                    for (int i = 0; i < link.BBMDSettings.BroadcastDistributionTable.Count; i++)
                    {
                        var entry = link.BBMDSettings.BroadcastDistributionTable[i];
                        // Entries are numbered from 1 ("addr_1", "mask_1"). Initialize pairs them
                        // by prefix and order, not by number.
                        Add("addr_" + (i + 1), entry.IPAddress + ":" + entry.Port);
                        Add("mask_" + (i + 1), entry.SubnetMask);
                    }
                }
                else if (link.DataLinkType == "IP" && link.IPMode == "Foreign Device")
                {
                    Add("foreign_device", "True");
                    Add("foreign_dev_addr", link.ForeignDeviceSettings.BBMDAddress);
                    Add("foreign_dev_port", link.ForeignDeviceSettings.Port);
                    Add("foreign_dev_reg_timeout", link.ForeignDeviceSettings.TimeToLive);
                }
            }
        }

        public void AddBroadcastDistributionEntry(string ipAddress, string port, string subnetMask)
        {
            // Does nothing when no link is selected.
            SelectedDataLinkLayer?.BBMDSettings.BroadcastDistributionTable.Add(new BroadcastDistributionEntry { IPAddress = ipAddress, Port = port, SubnetMask = subnetMask });
        }

        public void RemoveBroadcastDistributionEntry(BroadcastDistributionEntry entry)
        {
            // Removes by reference, so the entry must be the same instance that is held in the
            // table.
            SelectedDataLinkLayer?.BBMDSettings.BroadcastDistributionTable.Remove(entry);
        }

        private void Add(string key, string value)
        {
            NetworkSettings.Add(new KeyValuePair<string, string>(key, value));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
