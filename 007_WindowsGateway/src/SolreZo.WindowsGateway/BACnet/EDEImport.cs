using SolreZo.BACnet.BACnetBaseLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Builds one DeviceConfiguration per distinct device instance number in an EDE CSV file. A
    /// group is kept only if it contains a row whose object type is the device object type.
    /// </summary>
    public class EDEImport
    {
        private class ImportColumnEntry
        {
            public int DeviceObjInstNr;
            public string ObjectName;
            public int ObjType;
            public int ObjInstNr;
        }

        private Logger _logger;

        /// <summary>
        /// These are field positions within a split row. Column 0 (key name) is never read. The
        /// parser indexes 1 to 4 directly, so keep these in step with the literals below.
        /// </summary>
        private const int cColKeyname = 0;
        private const int cColDevObjInst = 1;
        private const int cColObjName = 2;
        private const int cColObjType = 3;
        private const int cColObjInst = 4;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public EDEImport(Logger logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// Reads the content of EDE file and returns a list of device configurations create from them.
        /// Devices without device object will be skipped.
        /// </summary>
        /// <param name="filePath">The filepath to the file</param>
        /// <param name="separator">The separator to use for field splitting</param>
        /// <param name="report">A report which containes ignored devices</param>
        /// <seealso cref="T:System.Collections.Generic.List`1" />
        public List<DeviceConfiguration> ReadEDEFile(string filePath, ECSVSeparator separator, out string report)
        {
            report = String.Empty;
            var deviceConfigurations = new List<DeviceConfiguration>();
            var allLinesContent = File.ReadAllLines(filePath);
            var splittedLinesContent = new string[allLinesContent.Length][];

            // Read all lines into list
            var importColEntries = new List<ImportColumnEntry>();

            for (int count = 0; count < allLinesContent.Length; count++)
            {
                var edeImportEntry = new ImportColumnEntry();
                // An unlisted ECSVSeparator value falls back to ';'.
                char delim = ';';

                switch (separator)
                {
                    case ECSVSeparator.Comma:
                        delim = ',';
                        break;
                    case ECSVSeparator.Semicolon:
                        delim = ';';
                        break;
                    case ECSVSeparator.Tab:
                        delim = '\t';
                        break;
                }
                splittedLinesContent[count] = allLinesContent[count].Split(delim);
                int deviceObjInstNr = 0;
                string objectName = string.Empty;
                int objType = 0;
                int objInstNr = 0;

                if (count >= 8 && splittedLinesContent[count].Length > cColObjInst)
                {
                    var strDevObjInstNr = splittedLinesContent[count][1].Replace("\"", String.Empty);
                    deviceObjInstNr = Convert.ToInt32(strDevObjInstNr);
                    edeImportEntry.DeviceObjInstNr = deviceObjInstNr;

                    objectName = splittedLinesContent[count][2].Replace("\"", String.Empty);
                    edeImportEntry.ObjectName = objectName;

                    var strObjType = splittedLinesContent[count][3].Replace("\"", String.Empty);
                    objType = Convert.ToInt32(strObjType);
                    edeImportEntry.ObjType = objType;

                    var strObjInstNr = splittedLinesContent[count][4].Replace("\"", String.Empty);
                    objInstNr = Convert.ToInt32(strObjInstNr);
                    edeImportEntry.ObjInstNr = objInstNr;

                    importColEntries.Add(edeImportEntry);
                }
            }

            // Rows are grouped by the device instance in column 1, so a device's objects may
            // appear anywhere in the file.
            var overallDevices = importColEntries.GroupBy(e => e.DeviceObjInstNr);

            foreach (var deviceCol in overallDevices)
            {
                var deviceConf = new DeviceConfiguration();
                WindowsGateway.AddDeviceDefaultSettings(deviceConf, EWindowsGatewayProtocol.BACnetClient);

                #region Find Device
                // Only the first device-type row in a group becomes the device. Any further device
                // rows are added as ordinary objects.
                var device = deviceCol.ToList().FirstOrDefault(x => x.ObjType == (int)eBACnetObjectType.OBJECT_DEVICE);
                if (null != device)
                {
                    deviceConf.Name = device.ObjectName;
                    // For example, instance 1234 gives "{Device,1234}", and the device object gets
                    // "{Device,1234};{Device,1234}".
                    deviceConf.Identifier = "{" + String.Format("Device,{0}", device.ObjInstNr) + "}";

                    var deviceObj = new ObjectConfiguration();
                    deviceObj.Identifier = deviceConf.Identifier + ";" + deviceConf.Identifier;
                    deviceObj.Name = device.ObjectName;
                    deviceConf.Objects.Add(deviceObj);

                    foreach (var entry in deviceCol.ToList().Where(o => o != device))
                    {
                        var objType = (eBACnetObjectType)entry.ObjType;
                        var objConfig = new ObjectConfiguration();
                        // This gives "{Device,1234};{<enum name>,5}". A type number with no named
                        // enum member prints as the number itself.
                        objConfig.Identifier = deviceConf.Identifier + ";{" + String.Format("{0},{1}", objType.ToString(), entry.ObjInstNr) + "}";
                        objConfig.Name = entry.ObjectName;
                        deviceConf.Objects.Add(objConfig);
                    }

                    deviceConfigurations.Add(deviceConf);
                }
                else
                {
                    var deviceNr = deviceCol.Count() > 0 ? deviceCol.ToList().FirstOrDefault().DeviceObjInstNr.ToString() : String.Empty;
                    report = report + String.Format("Device {0} ignored because of missing device object.", deviceNr); ;
                }
            }
            #endregion

            return deviceConfigurations;
        }
    }
}
