/*
 * Keeps a tree of BACnet devices, their objects and their properties, stored as XML in the
 * gateway's application data folder. Load returns an empty tree when the file is absent. Save
 * writes the whole tree while holding the same instance lock that the Update and Clear methods
 * take, so a save never runs in the middle of one of those updates. The Update methods only add or
 * rename entries and never remove any; a device they refer to but don't find is created with its
 * identifier as its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Offline store of the BACnet devices, objects and properties found in the network,
    /// kept in the gateway's application data folder.
    /// </summary>
    [Serializable]
    public class BACnetNetworkInformation
    {
        public static string NetworkInformationFile { get { return Path.Combine(WindowsGateway.ApplicationDataPath, "BACnetNetworkInformation.xml"); } }

        public List<BACNetDeviceInformation> Devices = new List<BACNetDeviceInformation>();

        public static BACnetNetworkInformation Load()
        {
            if (!File.Exists(NetworkInformationFile))
                return new BACnetNetworkInformation();
            var serializer = new XmlSerializer(typeof(BACnetNetworkInformation));
            using (var stream = File.OpenRead(NetworkInformationFile))
                return (BACnetNetworkInformation)serializer.Deserialize(stream);
        }

        public static void Save(BACnetNetworkInformation information)
        {
            var serializer = new XmlSerializer(typeof(BACnetNetworkInformation));
            lock (information)
            {
                // File.Create truncates an existing file, so the XML holds only the current tree.
                using (var stream = File.Create(NetworkInformationFile))
                    serializer.Serialize(stream, information);
            }
        }

        public void UpdateDevices(List<KeyValuePair<string, string>> identifiersAndNames)
        {
            lock (this)
            {
                // If the list holds the same key twice, the device keeps the last name given.
                foreach (var kvp in identifiersAndNames)
                    GetOrAddDevice(kvp.Key).Name = kvp.Value;
            }
        }

        public void UpdateObjects(List<KeyValuePair<string, string>> identifiersAndNames, string deviceId)
        {
            lock (this)
            {
                var device = GetOrAddDevice(deviceId);
                foreach (var kvp in identifiersAndNames)
                {
                    // Objects are matched by exact, case-sensitive identifier; a matching object
                    // only has its name replaced.
                    var obj = device.Objects.FirstOrDefault(o => o.Identifier.Equals(kvp.Key));
                    if (obj == null)
                    {
                        obj = new BACNetObjectInformation() { Identifier = kvp.Key };
                        device.Objects.Add(obj);
                    }
                    obj.Name = kvp.Value;
                }
            }
        }

        public void UpdateProperties(List<string> identifiers, string objectId)
        {
            // objectId must have the form "deviceId;objectIdentifier", e.g.
            // "dev1;{OBJECT_ANALOG_INPUT,1}" splits into two parts. Any other number of parts
            // leaves the store unchanged.
            string[] ids = objectId.Split(';');
            if (ids.Length != 2)
                return;
            lock (this)
            {
                var device = GetOrAddDevice(ids[0]);
                var obj = device.Objects.FirstOrDefault(o => o.Identifier.Equals(ids[1]));
                if (obj == null)
                {
                    // An object first seen here has no known name, so it takes its identifier as
                    // its name.
                    obj = new BACNetObjectInformation() { Identifier = ids[1], Name = ids[1] };
                    device.Objects.Add(obj);
                }
                foreach (string id in identifiers)
                {
                    // Only missing properties are added; properties not in the list are kept.
                    if (obj.Properties.FirstOrDefault(p => p.Identifier.Equals(id)) == null)
                        obj.Properties.Add(new BACNetPropertyInformation() { Identifier = id });
                }
            }
        }

        public List<BACNetObjectInformation> GetObjectsForDevice(string deviceId)
        {
            // An unknown device yields a new empty list rather than null. That list isn't stored,
            // so adding to it changes nothing.
            return Devices.FirstOrDefault(d => d.Identifier.Equals(deviceId))?.Objects ?? new List<BACNetObjectInformation>();
        }

        public List<BACNetPropertyInformation> GetPropertiesForObject(string deviceId, string objectId)
        {
            return GetObjectsForDevice(deviceId).FirstOrDefault(o => o.Identifier.Equals(objectId))?.Properties ?? new List<BACNetPropertyInformation>();
        }

        public void ClearDevice(string deviceId)
        {
            // Only the device's objects are removed; the device entry and its name stay. An
            // unknown id does nothing.
            lock (this)
                Devices.FirstOrDefault(d => d.Identifier.Equals(deviceId))?.Objects.Clear();
        }

        private BACNetDeviceInformation GetOrAddDevice(string deviceId)
        {
            var device = Devices.FirstOrDefault(d => d.Identifier.Equals(deviceId));
            if (device == null)
            {
                device = new BACNetDeviceInformation() { Identifier = deviceId, Name = deviceId };
                Devices.Add(device);
            }
            return device;
        }

        internal static int ParseInstanceNumber(string identifier)
        {
            // Takes the last run of digits that is followed only by non-digits up to the end. For
            // example, "{OBJECT_ANALOG_INPUT,1}" gives 1 and "device,1234" gives 1234; no digits
            // or a null identifier gives 0.
            var match = Regex.Match(identifier ?? string.Empty, @"(\d+)\D*$");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }
    }

    [Serializable]
    public class BACNetDeviceInformation
    {
        public string Identifier;
        public string Name;
        public List<BACNetObjectInformation> Objects = new List<BACNetObjectInformation>();

        public int GetInstanceNumber()
        {
            return BACnetNetworkInformation.ParseInstanceNumber(Identifier);
        }
    }

    [Serializable]
    public class BACNetObjectInformation
    {
        public string Identifier;
        public string Name;
        public List<BACNetPropertyInformation> Properties = new List<BACNetPropertyInformation>();

        public int GetInstanceNumber()
        {
            return BACnetNetworkInformation.ParseInstanceNumber(Identifier);
        }

        /// <summary>
        /// The object type part of an identifier such as "{OBJECT_ANALOG_INPUT,1}".
        /// </summary>
        public string GetTypeString()
        {
            // For example, "{OBJECT_ANALOG_INPUT,1}" is trimmed to "OBJECT_ANALOG_INPUT,1" and
            // split at the comma, giving "OBJECT_ANALOG_INPUT". A null Identifier gives null.
            return Identifier?.Trim('{', '}').Split(',', ':')[0].Trim();
        }
    }

    [Serializable]
    public class BACNetPropertyInformation
    {
        public string Identifier;

        public int GetPropertyNumber()
        {
            SolreZo.BACnet.BACnetBaseLibrary.eBACnetPropertyId id;
            // A name from the enum gives that enum value; otherwise the identifier's trailing
            // digits are used, so "prop:85" gives 85.
            if (Enum.TryParse(Identifier, out id))
                return (int)id;
            return BACnetNetworkInformation.ParseInstanceNumber(Identifier);
        }
    }
}
