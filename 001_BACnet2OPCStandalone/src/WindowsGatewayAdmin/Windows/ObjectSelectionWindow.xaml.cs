/*
 * Lists the BACnet objects the gateway reports for each given device, so the user can choose which
 * to configure. Initialize fetches each device's objects with a blocking GET, skips devices whose
 * request fails, and sets the initial check marks. After the dialog closes,
 * GetSelectedIdentifierNamePairs returns the checked objects of one device.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace WindowsGatewayAdmin
{
    public partial class ObjectSelectionWindow : Window
    {
        private readonly List<SelectionItem> _items = new List<SelectionItem>();
        private readonly List<string> _loadedDevices = new List<string>();

        public ObjectSelectionWindow(Window owner, ImageSource icon, string title)
        {
            InitializeComponent();
            Owner = owner;
            Icon = icon;
            Title = title;
        }

        public void Initialize(List<DeviceViewModel> devices, List<ObjectConfigurationPattern> objectPatterns, bool addToExistingDevice, HttpClient client, string address, string cmd)
        {
            foreach (var device in devices)
            {
                var response = client.GetAsync(address + cmd + "GetBACnetObjectsForDevice/" + device.Identifier).Result;
                if (!response.IsSuccessStatusCode)
                    continue;

                _loadedDevices.Add(device.Identifier);
                foreach (var obj in JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response.Content.ReadAsStringAsync().Result))
                {
                    // Configured objects use the device identifier, a semicolon and the object key
                    // as their identifier, so this joined form tells whether the object is already
                    // in the device.
                    var inDevice = device.Objects.Any(o => o.Identifier == device.Identifier + ";" + obj.Key);
                    // When adding to an existing device, objects already there are not listed and
                    // nothing starts checked. Otherwise, an object starts checked if it is already
                    // configured or its type matches a pattern.
                    if (addToExistingDevice && inDevice)
                        continue;

                    // Trim removes braces at either end, and the type is the text before the first
                    // comma; for example, "{8,12}" becomes "8,12}" and then "8".
                    var objectType = obj.Key.Trim('{').Split(',')[0];
                    _items.Add(new SelectionItem
                    {
                        Device = device.Identifier,
                        Identifier = obj.Key,
                        Name = obj.Value,
                        IsSelected = !addToExistingDevice && (inDevice || objectPatterns.Any(p => p.ObjectType == objectType))
                    });
                }
            }
            grdObjects.ItemsSource = _items;
        }

        public List<KeyValuePair<string, string>> GetSelectedIdentifierNamePairs(string deviceIdentifier)
        {
            // Null means the device's objects could not be loaded. This differs from an empty
            // list, which means the device has nothing checked.
            if (!_loadedDevices.Contains(deviceIdentifier))
                return null;
            return _items.Where(i => i.Device == deviceIdentifier && i.IsSelected).Select(i => new KeyValuePair<string, string>(i.Identifier, i.Name)).ToList();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // CommitEdit pushes a pending check box edit into its item before DialogResult closes
            // the dialog and the selection is read.
            grdObjects.CommitEdit();
            DialogResult = true;
        }
    }
}
