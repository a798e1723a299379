// Stand-in for the BACnet/IP network behind the native BACnet stack: reads the devices and objects of the simulated network from an EDE file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BACstack.Network
{
    internal static class EdeLoader
    {
        private const int cHeaderLines = 8;
        private const int cColDevObjInst = 1;
        private const int cColObjName = 2;
        private const int cColObjType = 3;
        private const int cColObjInst = 4;
        private const int cColDescription = 5;
        private const int cColMinValue = 6;
        private const int cColMaxValue = 7;
        private const int cColCommandable = 8;
        private const int cColHiLimit = 9;
        private const int cColLowLimit = 10;
        private const int cColStateTextRef = 11;
        private const int cColUnitCode = 12;
        private const int cColPresentValue = 13;
        private const int cColVendorAddress = 14;

        public static List<SimDevice> Load(string edePath)
        {
            var rows = File.ReadAllLines(edePath).Skip(cHeaderLines)
                .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(';').Select(c => c.Replace("\"", string.Empty).Trim()).ToArray())
                .ToList();
            var stateTexts = LoadStateTexts(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(edePath)),
                Path.GetFileNameWithoutExtension(edePath).Replace("_EDE", string.Empty) + "_StateTexts" + Path.GetExtension(edePath)));

            var devices = new List<SimDevice>();
            var registrations = new List<SimDevice>();
            foreach (var row in rows.Where(r => Int(r, cColObjType) == ObjType.Device))
            {
                string[] address = Col(row, cColVendorAddress).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string[] ipPort = address[0].Split(':');
                var device = new SimDevice((uint)Int(row, cColObjInst), Col(row, cColObjName), Col(row, cColDescription), ipPort[0], int.Parse(ipPort[1], CultureInfo.InvariantCulture));
                foreach (string flag in address.Skip(1))
                {
                    if (flag == "bbmd")
                        device.IsBbmd = true;
                    else if (flag == "fd")
                        registrations.Add(device);
                    else if (flag.StartsWith("password="))
                        device.Password = flag.Substring("password=".Length);
                }
                if (device.IsBbmd)
                    device.Bdt.Add(new BdtEntry { Ip = device.Ip, Port = device.Port, Mask = "255.255.255.255" });
                devices.Add(device);
            }

            foreach (var row in rows.Where(r => Int(r, cColObjType) != ObjType.Device))
            {
                var device = devices.FirstOrDefault(d => d.Instance == (uint)Int(row, cColDevObjInst));
                if (device == null)
                    continue;
                var id = new BacObjectId(Int(row, cColObjType), (uint)Int(row, cColObjInst));
                if (id.Type == ObjType.File)
                {
                    device.Objects.Add(SimObject.CreateFile(device, id, Col(row, cColObjName), Col(row, cColDescription)));
                    continue;
                }
                string[] texts = null;
                if (Col(row, cColStateTextRef).Length > 0)
                    stateTexts.TryGetValue(Int(row, cColStateTextRef), out texts);
                float? max = Float(row, cColMaxValue);
                device.Objects.Add(SimObject.CreatePoint(device, id, Col(row, cColObjName), Col(row, cColDescription),
                    ParseValue(id.Type, Col(row, cColPresentValue)),
                    Col(row, cColCommandable).Equals("Y", StringComparison.OrdinalIgnoreCase),
                    (uint)(Col(row, cColUnitCode).Length > 0 ? Int(row, cColUnitCode) : 95),
                    Float(row, cColMinValue), max, Float(row, cColHiLimit), Float(row, cColLowLimit), texts,
                    SimObject.IsMultiState(id.Type) && max.HasValue ? (uint?)max.Value : null));
            }

            foreach (var device in devices)
                device.Refresh();
            var bbmd = devices.FirstOrDefault(d => d.IsBbmd);
            if (bbmd != null)
            {
                // Every registration read from the file goes to the first BBMD only and never
                // expires, since its expiry is DateTime.MaxValue. ReadFdt therefore always reports
                // 65535 seconds remaining for it. On a real BBMD the count falls and the entry is
                // dropped unless the foreign device registers again.
                foreach (var fd in registrations)
                    bbmd.Fdt.Add(new FdtRegistration { Ip = fd.Ip, Port = fd.Port, TimeToLive = ushort.MaxValue, Expires = DateTime.MaxValue });
            }
            return devices;
        }

        private static Dictionary<int, string[]> LoadStateTexts(string path)
        {
            var result = new Dictionary<int, string[]>();
            if (!File.Exists(path))
                return result;
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var cols = line.Split(';').Select(c => c.Replace("\"", string.Empty).Trim()).ToArray();
                result[int.Parse(cols[0], CultureInfo.InvariantCulture)] = cols.Skip(1).Reverse().SkipWhile(c => c.Length == 0).Reverse().ToArray();
            }
            return result;
        }

        private static BacValue ParseValue(int type, string text)
        {
            if (SimObject.IsAnalog(type))
                return BacValue.Real(text.Length > 0 ? float.Parse(text, CultureInfo.InvariantCulture) : 0f);
            if (SimObject.IsBinary(type))
                return BacValue.Enumerated(text.Length > 0 ? uint.Parse(text, CultureInfo.InvariantCulture) : 0u);
            return BacValue.Unsigned(text.Length > 0 ? uint.Parse(text, CultureInfo.InvariantCulture) : 1u);
        }

        private static string Col(string[] row, int col) { return col < row.Length ? row[col] : string.Empty; }
        private static int Int(string[] row, int col) { return int.Parse(Col(row, col), CultureInfo.InvariantCulture); }

        private static float? Float(string[] row, int col)
        {
            string text = Col(row, col);
            return text.Length > 0 ? float.Parse(text, CultureInfo.InvariantCulture) : (float?)null;
        }
    }
}
