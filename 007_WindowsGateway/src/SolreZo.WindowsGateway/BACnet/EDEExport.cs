/*
 * Exports gateway device and object configurations into four delimited text files of the EDE
 * layout: a main data file, an object-type code list, a state-text file and a unit list.
 * WriteExportFile derives the four paths from one file name, and WriteEdeFiles walks every device,
 * writing one main-file row per object through WriteToFileEde. WriteToFileEde writes the header on
 * its first call and appends afterwards, tracked by the shared _bHeaderFileEde flag, which
 * WriteEdeFiles resets before each export. After all rows are written, the state-text file is
 * padded to equal column counts and the object-type and unit files are rewritten from the BACnet
 * enum and unit table. Failures are wrapped in ApplicationException and turned into a false result
 * with a message by WriteExportFile.
 */
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolreZo.WindowsGateway
{
    public class EDEExport
    {
        private Logger _logger;
        /// <summary>
        /// False until the first main-file write of an export; WriteToFileEde then sets it so later
        /// rows are appended after the header instead of overwriting the file.
        /// </summary>
        private bool _bHeaderFileEde;
        /// <summary>
        /// Written quoted into the PROJECT_NAME header line of the main file.
        /// </summary>
        private string _projectName;

        /// <summary>
        /// Enum for encoding types
        /// </summary>
        public enum eEncodingType { UTF8, UTF16LE, ANSI }

        /// <summary>
        /// Enum for EDE File Types
        /// </summary>
        public enum eEdeFileTypes { None = 0, Ede, ObjectTypes, StateTexts, Units }

        /// <summary>
        /// Enum for KeynamePrefixFormats
        /// </summary>
        public enum eKeynamePrefixFormat { None = 0, DeviceInstance, DeviceName }

        /// <summary>
        /// Enum for keyname formats
        /// </summary>
        public enum eKeynameFormat { ObjecttypePlusInstance = 0, Objectname, Description, Custom }

        /// <summary>
        /// Eine Datenzeile der EDE-Datei nach EN1808
        /// </summary>
        public class EdeFileEntry
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public EdeFileEntry()
            {
                // Every column starts as an empty string, so columns a writer never fills produce
                // empty fields between delimiters.
                Keyname = "";
                DevObjInst = "";
                ObjName = "";
                ObjType = "";
                ObjInstance = "";
                Descr = "";
                PresValue = "";
                MinValue = "";
                MaxValue = "";
                Commandable = "";
                SuppCOV = "";
                HiLimit = "";
                LowLimit = "";
                StateTextRef = "";
                UnitCode = "";
                VendSpecAdd = "";
            }
            /// <summary>
            /// Keyname
            /// </summary>
            public string Keyname { get; set; }
            /// <summary>
            /// DevObjInst
            /// </summary>
            public string DevObjInst { get; set; }
            /// <summary>
            /// ObjName
            /// </summary>
            public string ObjName { get; set; }
            /// <summary>
            /// ObjType
            /// </summary>
            public string ObjType { get; set; }
            /// <summary>
            /// ObjInstance
            /// </summary>
            public string ObjInstance { get; set; }
            /// <summary>
            /// Descr
            /// </summary>
            public string Descr { get; set; }
            /// <summary>
            /// PresValue
            /// </summary>
            public string PresValue { get; set; }
            /// <summary>
            /// MinValue
            /// </summary>
            public string MinValue { get; set; }
            /// <summary>
            /// MaxValue
            /// </summary>
            public string MaxValue { get; set; }
            /// <summary>
            /// Commandable
            /// </summary>
            public string Commandable { get; set; }
            /// <summary>
            /// SuppCOV
            /// </summary>
            public string SuppCOV { get; set; }
            /// <summary>
            /// HiLimit
            /// </summary>
            public string HiLimit { get; set; }
            /// <summary>
            /// LowLimit
            /// </summary>
            public string LowLimit { get; set; }
            /// <summary>
            /// StateTextRef
            /// </summary>
            public string StateTextRef { get; set; }
            /// <summary>
            /// UnitCode
            /// </summary>
            public string UnitCode { get; set; }
            /// <summary>
            /// VendSpecAdd
            /// </summary>
            public string VendSpecAdd { get; set; }
        }

        /// <summary>
        /// The delimiter
        /// </summary>
        public ECSVSeparator DelimiterType { get; set; }

        /// <summary>
        /// Get the delimiter as string expresssion
        /// </summary>
        public string Delimiter
        {
            get
            {
                // Stays empty for any separator not matched below, which leaves the written
                // columns without separators.
                string ret = string.Empty;

                switch (DelimiterType)
                {
                    case ECSVSeparator.Tab:
                        ret = "\t";
                        break;
                    case ECSVSeparator.Semicolon:
                        ret = ";";
                        break;
                    case ECSVSeparator.Comma:
                        ret = ",";
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        /// The encoding format
        /// </summary>
        public eEncodingType EncodingType { get; set; }


        /// <summary>
        /// Get the encoding as string expression
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                // Encoding.Unicode is UTF-16 little-endian; Encoding.Default is the process's
                // default encoding. Any other value yields null.
                Encoding ret = null;

                switch (EncodingType)
                {
                    case eEncodingType.UTF8:
                        ret = System.Text.Encoding.UTF8;
                        break;

                    case eEncodingType.UTF16LE:
                        ret = System.Text.Encoding.Unicode;
                        break;

                    case eEncodingType.ANSI:
                        ret = System.Text.Encoding.Default;
                        break;
                }

                return ret;
            }
        }

        /// <summary>
        /// Token list in the form produced by KeynameBuilder.SplitKeynameCustomFormat, e.g.
        /// "%devname", "_", "%objinst"; read only when KeynameFormat is Custom.
        /// </summary>
        protected string[] KeynameCustomFormatSplitted;
        /// <summary>
        /// Used only by KeynameBuilder.BuildKeyname; the Custom keyname path ignores it.
        /// </summary>
        public eKeynamePrefixFormat KeynamePrefixFormat;
        /// <summary>
        /// Selects between BuildKeyname and BuildCustomKeyname for every object row in the main
        /// file.
        /// </summary>
        public eKeynameFormat KeynameFormat { get; set; }

        /// <summary>
        /// New
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="projectName">old parameter: systemAdministrator </param>
        public EDEExport(Logger logger, string projectName, ECSVSeparator separator)
        {
            // Delimiter and encoding are read at write time, so DelimiterType, EncodingType and
            // the keyname settings may still be changed after construction and before
            // WriteExportFile.
            _logger = logger;
            this._projectName = projectName;
            this.DelimiterType = separator;
        }

        /// <summary>
        /// Export all existing BACnet objects as csv-file regarding Engineering Reference File Format (EN 1808)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="deviceConfigs"></param>
        public bool WriteExportFile(string fileName, IEnumerable<DeviceConfiguration> deviceConfigs, out string errorMessage)
        {
            // Checked before the try block, so a null name throws to the caller instead of
            // producing a false result.
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            try
            {
                // Path.GetExtension returns an empty string, not null, for a name without an
                // extension, so such names produce output files without an extension.
                string extension = Path.GetExtension(fileName) ?? ".csv";
                string file = Path.GetFileNameWithoutExtension(fileName);
                // Provide backward compatibility: remove trailing "_EDE", "_ObjTypes", "_StateTexts" or "_Units" from the file name if it exists.
                if (!String.IsNullOrEmpty(file) && (file.EndsWith("_EDE", true, CultureInfo.InvariantCulture) || file.EndsWith("_ObjTypes", true, CultureInfo.InvariantCulture) || file.EndsWith("_StateTexts", true, CultureInfo.InvariantCulture) || file.EndsWith("_Units", true, CultureInfo.InvariantCulture)))
                {
                    // Example: "Plant_EDE.csv" gives file "Plant", so the outputs become
                    // Plant_EDE.csv, Plant_ObjTypes.csv, Plant_StateTexts.csv and Plant_Units.csv
                    // rather than Plant_EDE_EDE.csv. The suffix match ignores case.
                    file = file.Substring(0, file.LastIndexOf('_'));
                }
                // For a bare file name this is empty, and Path.Combine then leaves the name
                // relative to the working directory.
                string directory = Path.GetDirectoryName(fileName);
                // Separate files are required for EDE, ObjectTypes, StateTexts and Units.
                var edeFiles = new Dictionary<eEdeFileTypes, string>
                {
                    {eEdeFileTypes.Ede, Path.Combine(directory, file + "_EDE") + extension},
                    {eEdeFileTypes.ObjectTypes, Path.Combine(directory, file + "_ObjTypes") + extension},
                    {eEdeFileTypes.StateTexts, Path.Combine(directory, file + "_StateTexts") + extension},
                    {eEdeFileTypes.Units, Path.Combine(directory, file + "_Units") + extension}
                };
                // Any exception thrown here, including a failed enum parse of an object type,
                // lands in the catch below and makes the method return false.
                WriteEdeFiles(edeFiles, deviceConfigs, out errorMessage);
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                _logger?.Log(e.ToString(), LogLevel.Error);
                return false;
            }

            // WriteEdeFiles only ever sets errorMessage to an empty string, so a run that reaches
            // this line returns true.
            return String.IsNullOrWhiteSpace(errorMessage);
        }

        /// <summary>
        /// Exports all existing BACnet objects from windows gateway to an ede-file regarding Engineering Reference File Format (EN 1808), an ObjectTypes file, a StateTexts file and a Units file.
        /// </summary>
        /// <param name="edeFiles">Dictionary with filePath as value and eEdeFileTypes as key.</param>
        /// <param name="deviceConfigs">Device configurations of windows gateway</param>
        /// <param name="errors">Error messages</param>
        private void WriteEdeFiles(Dictionary<eEdeFileTypes, string> edeFiles, IEnumerable<DeviceConfiguration> deviceConfigs, out string errors)
        {
            // Reset so that the first row of this export writes a fresh header and overwrites any
            // file left by an earlier export.
            _bHeaderFileEde = false;
            errors = string.Empty;

            try
            {
                // Export BACnet objects for each existing device configuration
                foreach (var deviceConfig in deviceConfigs)
                {
                    // Devices are written in enumeration order, and each device's rows follow
                    // immediately after it in the main file.
                    WriteBACnetDevice(edeFiles, deviceConfig);
                }
            }
            catch (Exception e)
            {
                // The original exception text is kept as the message, so WriteExportFile reports
                // the full trace string.
                throw new ApplicationException(e.ToString(), e);
            }
            try
            {
                // Parse StateText File to fulfill standard regarding data alignment
                ParseStateText(edeFiles[eEdeFileTypes.StateTexts], Encoding, Delimiter);
                // Runs only after every device has been written; ParseStateText pads the
                // state-text file, while these two calls overwrite their files completely on each
                // export.
                WriteToFileObjectTypes(edeFiles[eEdeFileTypes.ObjectTypes], Encoding, Delimiter);
                WriteToFileUnits(edeFiles[eEdeFileTypes.Units], Encoding, Delimiter);
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.ToString(), e);
            }
        }
        private void WriteDeviceObjectFromDevice(Dictionary<eEdeFileTypes, string> edeFiles, DeviceConfiguration deviceConfig)
        {
            // Both parts stay empty if the device identifier does not split into exactly two
            // comma-separated parts, giving a keyname of "()".
            string strObjTypeECDevice = string.Empty;
            string strObjInstance = string.Empty;
            string[] splittedIdentifier = deviceConfig.Identifier.Split(',');

            if (splittedIdentifier.Length == 2)
            {
                // Example: identifier "{Device,1234}" splits into "{Device" and "1234}", trimmed
                // to "Device" and "1234".
                strObjTypeECDevice = splittedIdentifier[0].Trim('{', '}');
                strObjInstance = splittedIdentifier[1].Trim('{', '}');
            }
            // With the example above this yields the keyname "Device(1234)"; it does not depend on
            // KeynameFormat or KeynamePrefixFormat.
            string strDevObjInst = string.Format("{0}({1})", strObjTypeECDevice, strObjInstance);

            // The device instance fills both the device-instance and object-instance columns, and
            // 8 is written as the object-type code.
            EdeFileEntry ede = new EdeFileEntry
            {
                Keyname = ToCsvValue(strDevObjInst),
                DevObjInst = strObjInstance,
                ObjName = ToCsvValue(deviceConfig.Name),
                ObjType = "8",	//Device
                ObjInstance = strObjInstance
            };

            StringBuilder sb = new StringBuilder();

            sb.Append(ede.Keyname).Append(Delimiter);
            sb.Append(ede.DevObjInst).Append(Delimiter);
            sb.Append(ede.ObjName).Append(Delimiter);
            sb.Append(ede.ObjType).Append(Delimiter);
            sb.Append(ede.ObjInstance).Append(Delimiter);
            sb.Append(ede.Descr).Append(Delimiter);

            // empty strings to fulfill standard
            for (int count = 0; count < 10; count++)
            {
                // The six values above are each followed by a delimiter; these ten extra
                // delimiters leave the remaining columns of the row empty.
                sb.Append(Delimiter);
            }
            sb.Append(EDEExport.NewLine);
            // If this is the first main-file row of the export, WriteToFileEde puts the header in
            // front of it.
            WriteToFileEde(edeFiles[eEdeFileTypes.Ede], sb.ToString(), Encoding, Delimiter);
        }

        /// <summary>
        /// Export all existing BACnet objects of a device configuration regarding EDE-File Format (see IEC 1808). 
        /// </summary>
        /// <param name="edeFiles">Dictionary with filePath as value and eEdeFileTypes as key.</param>
        /// <param name="deviceConfig">Device configuration</param>
        private void WriteBACnetDevice(Dictionary<eEdeFileTypes, string> edeFiles, DeviceConfiguration deviceConfig)
        {
            string[] splittedIdentifier;
            // A device counts as having its own device object when any object identifier's second
            // ';'-separated part contains "{Device," (case-sensitive).
            bool deviceExists = false;

            // Look if there exist a BACnet device object among the objects of the device
            foreach (var objConfig in deviceConfig.Objects)
            {
                splittedIdentifier = objConfig.Identifier.Split(';');
                deviceExists = splittedIdentifier.Length == 2 && splittedIdentifier[1].Contains("{Device,");
                if (deviceExists)
                {
                    break;
                }
            }
            // Without a device object, a device row is synthesized from the device configuration
            // so the main file still lists the device before its objects.
            if (!deviceExists)
                WriteDeviceObjectFromDevice(edeFiles, deviceConfig);

            // Write the remaining objects into the EDE-File
            foreach (var objConfig in deviceConfig.Objects)
            {
                // Every object is written, including the device object found above, which goes
                // through the short device-row path in WriteBACnetObjects.
                WriteBACnetObjects(edeFiles, objConfig, deviceConfig);
            }
        }

        private string ToCsvValue(string value)
        {
            // Null or empty becomes an empty, unquoted field; any other value is quoted with inner
            // quotes doubled, e.g. He said "hi" becomes "He said ""hi""".
            return String.IsNullOrEmpty(value)
              ? string.Empty
              : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        /// <param name="edeFiles">Dictionary with filePath as value and eEdeFileTypes as key.</param>
        private void WriteBACnetObjects(Dictionary<eEdeFileTypes, string> edeFiles, ObjectConfiguration objConfig, DeviceConfiguration deviceConfig)
        {
            string[] splittedIdentifier = objConfig.Identifier.Split(';');
            // Same device-object test as in WriteBACnetDevice, so exactly the objects that
            // suppressed the synthesized device row are written here as device rows.
            var exists = splittedIdentifier.Length == 2 && splittedIdentifier[1].Contains("{Device,");

            if (exists)
            {
                string[] splittedObjType = splittedIdentifier[1].Split(',');
                // Example: "{Device, 1234}" splits into "{Device" and " 1234}", trimmed to "1234";
                // spaces are trimmed here but not on the general object path.
                string objInst = splittedObjType[1].Trim('{', '}', ' ');
                var keynameFormat = this.KeynameFormat;
                // Unlike the synthesized device row, this keyname follows the configured keyname
                // format and prefix.
                string keyname = keynameFormat == eKeynameFormat.Custom
                    ? KeynameBuilder.BuildCustomKeyname(deviceConfig, objConfig, KeynameCustomFormatSplitted)
                    : KeynameBuilder.BuildKeyname(deviceConfig, objConfig, KeynamePrefixFormat, keynameFormat);


                EdeFileEntry ede = new EdeFileEntry
                {
                    Keyname = ToCsvValue(keyname),
                    DevObjInst = objInst,
                    ObjName = ToCsvValue(objConfig.Name),
                    ObjType = "8",	//Device
                    ObjInstance = objInst
                };

                StringBuilder sb = new StringBuilder();

                sb.Append(ede.Keyname).Append(Delimiter);
                sb.Append(ede.DevObjInst).Append(Delimiter);
                sb.Append(ede.ObjName).Append(Delimiter);
                sb.Append(ede.ObjType).Append(Delimiter);
                sb.Append(ede.ObjInstance).Append(Delimiter);
                sb.Append(ede.Descr).Append(Delimiter);

                // empty strings to fulfill standard
                for (int count = 0; count < 10; count++)
                {
                    // Produces the same row shape as WriteDeviceObjectFromDevice: six values then
                    // ten extra delimiters.
                    sb.Append(Delimiter);
                }
                sb.Append(EDEExport.NewLine);
                WriteToFileEde(edeFiles[eEdeFileTypes.Ede], sb.ToString(), Encoding, Delimiter);
            }
            else
            {
                // Non-device objects get a full row with all thirteen header columns.
                WriteEdeInformationToFile(edeFiles, objConfig, deviceConfig);
            }

        }

        // Constant for newlines

        protected const string NewLine = "\r\n";
        /// <summary>
        /// method, creating one EDE file, by members of  the filepath, and the list of strings
        /// with the EDE data and the coding settings
        /// </summary>
        /// <param name="fileEde"></param>
        /// <param name="zeile"></param>
        /// <param name="encoding"></param>
        private void WriteToFileEde(string fileEde, string zeile, Encoding encoding, string delim)
        {
            // The row text passed in must already end with NewLine; this method adds no line break
            // of its own.
            string singleLine;

            // Once the flag is set the row is written as given; before that the header block is
            // built and placed in front of it.
            if (_bHeaderFileEde)
            {
                singleLine = zeile;
            }
            else
            {
                // Create header line
                string sDate = DateTime.Now.ToShortDateString();
                // The title line gets twelve delimiters, and each name/value line gets one
                // delimiter plus eleven, so every header line spans thirteen columns like the
                // column-name line.
                StringBuilder sbDelimiters1 = new StringBuilder();
                for (var i = 0; i < 12; i++)
                {
                    sbDelimiters1.Append(delim);
                }
                StringBuilder sbDelimiters2 = new StringBuilder();
                for (var i = 0; i < 11; i++)
                {
                    sbDelimiters2.Append(delim);
                }
                StringBuilder sbHeaderLine = new StringBuilder();
                // Lines starting with '#' are comment lines of the EDE layout: the title here and
                // the mandatory/optional and column-name lines below.
                sbHeaderLine.AppendFormat("#Engineering-Data-Exchange{0}{1}", sbDelimiters1, EDEExport.NewLine);
                // An empty project name yields an empty, unquoted field.
                sbHeaderLine.AppendFormat("PROJECT_NAME{0}{1}{2}{3}", delim, ToCsvValue(_projectName), sbDelimiters2, EDEExport.NewLine);
                sbHeaderLine.AppendFormat("VERSION_OF_REFERENCEFILE{0}1{1}{2}", delim, sbDelimiters2, EDEExport.NewLine);
                // Formatted with the current culture's short date pattern, so its text depends on
                // the machine's regional settings.
                sbHeaderLine.AppendFormat("TIMESTAMP_OF_LAST_CHANGE{0}{1}{2}{3}", delim, sDate, sbDelimiters2, EDEExport.NewLine);
                // ToCsvValue(null) is empty, so the author field is always blank.
                sbHeaderLine.AppendFormat("AUTHOR_OF_LAST_CHANGE{0}{1}{2}{3}", delim, ToCsvValue(null), sbDelimiters2, EDEExport.NewLine);
                sbHeaderLine.AppendFormat("VERSION_OF_LAYOUT{0}2{1}{2}", delim, sbDelimiters2, EDEExport.NewLine);
                // One marker per column, five mandatory and eight optional, matching the thirteen
                // column names below.
                sbHeaderLine.AppendFormat("#mandatory{0}", delim);
                sbHeaderLine.AppendFormat("mandatory{0}", delim);
                sbHeaderLine.AppendFormat("mandatory{0}", delim);
                sbHeaderLine.AppendFormat("mandatory{0}", delim);
                sbHeaderLine.AppendFormat("mandatory{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.AppendFormat("optional{0}", delim);
                sbHeaderLine.Append("optional");
                sbHeaderLine.Append(EDEExport.NewLine);
                // Column order here must match the append order in WriteEdeInformationToFile;
                // present-value and supports-COV columns of EdeFileEntry are not part of this
                // layout.
                sbHeaderLine.AppendFormat("# keyname{0}", delim);
                sbHeaderLine.AppendFormat("device obj.-instance{0}", delim);
                sbHeaderLine.AppendFormat("object-name{0}", delim);
                sbHeaderLine.AppendFormat("object-type{0}", delim);
                sbHeaderLine.AppendFormat("object-instance{0}", delim);
                sbHeaderLine.AppendFormat("description{0}", delim);
                sbHeaderLine.AppendFormat("min-present-value{0}", delim);
                sbHeaderLine.AppendFormat("max-present-value{0}", delim);
                sbHeaderLine.AppendFormat("commandable{0}", delim);
                sbHeaderLine.AppendFormat("hi-limit{0}", delim);
                sbHeaderLine.AppendFormat("low-limit{0}", delim);
                sbHeaderLine.AppendFormat("state-text-reference{0}", delim);
                sbHeaderLine.Append("unit-code");
                sbHeaderLine.Append(EDEExport.NewLine);

                // Header and first data row are written together in one overwrite.
                singleLine = sbHeaderLine.Append(zeile).ToString();
            }

            try
            {
                // The flag doubles as the append argument: false on the first call truncates or
                // creates the file, true afterwards appends. The file is opened and closed once
                // per row.
                StreamWriter streamWriterEde = new StreamWriter(fileEde, _bHeaderFileEde, encoding);

                // Set before writing, so after a failed write later rows still append instead of
                // rewriting the header.
                _bHeaderFileEde = true;

                streamWriterEde.Write(singleLine);
                streamWriterEde.Close();
            }
            catch (Exception e)
            {
                // Wrapped errors propagate through WriteBACnetDevice to WriteEdeFiles, which wraps
                // them again.
                throw new ApplicationException("WriteToFileEde", e);
            }
        }

        /// <summary>
        /// Create EDE file data line for on BACnet object
        /// </summary>
        /// <param name="edeFiles">Dictionary with filePath as value and eEdeFileTypes as key.</param>
        /// <param name="objConfig">BACNetobject configuration</param>
        /// <param name="deviceConfig">BACnet device configuration</param>
        private void WriteEdeInformationToFile(Dictionary<eEdeFileTypes, string> edeFiles, ObjectConfiguration objConfig, DeviceConfiguration deviceConfig)
        {
            EdeFileEntry ede = new EdeFileEntry();
            string readObjType = string.Empty;
            string readObjInstance = string.Empty;
            // Object identifiers are expected as two ';'-separated parts whose second part is
            // "{Type,Instance}"; otherwise type and instance columns stay empty.
            string[] splittedIdentifier = objConfig.Identifier.Split(';');

            if (splittedIdentifier.Length == 2)
            {
                // Example: "x;{AnalogInput,3}" gives "AnalogInput,3", then type name "AnalogInput"
                // and instance "3".
                string strComputerObj = splittedIdentifier[1].Trim('{', '}');
                string[] splittedObjType = strComputerObj.Split(',');
                if (splittedObjType.Length == 2)
                {
                    // The type name is converted to its numeric eBACnetObjectType code; Enum.Parse
                    // throws for an unknown name, which aborts the whole export. The match is
                    // case-sensitive.
                    readObjType = Convert.ToString((int)Enum.Parse(typeof(eBACnetObjectType), splittedObjType[0]));
                    // Unlike the device path, the instance is not trimmed, so a space after the
                    // comma stays in the written field.
                    readObjInstance = splittedObjType[1];
                }
            }

            string readDevObjInst = string.Empty;
            // The device-instance column comes from the owning device's comma-separated
            // identifier, e.g. "{Device,1234}" gives "1234".
            string[] splittedIdentifierDevice = deviceConfig.Identifier.Split(',');

            if (splittedIdentifierDevice.Length == 2)
            {
                readDevObjInst = splittedIdentifierDevice[1].Trim('{', '}');
            }

            var keynameFormat = this.KeynameFormat;
            // Same keyname selection as for device rows in WriteBACnetObjects.
            string keyname = keynameFormat == eKeynameFormat.Custom
                    ? KeynameBuilder.BuildCustomKeyname(deviceConfig, objConfig, KeynameCustomFormatSplitted)
                    : KeynameBuilder.BuildKeyname(deviceConfig, objConfig, KeynamePrefixFormat, keynameFormat);

            ede.Keyname = ToCsvValue(keyname);
            ede.DevObjInst = readDevObjInst;
            ede.ObjName = ToCsvValue(objConfig.Name);
            ede.ObjType = readObjType;
            ede.ObjInstance = readObjInstance;

            StringBuilder sb = new StringBuilder();

            // Thirteen fields separated by twelve delimiters, in header column order; the row ends
            // without a trailing delimiter.
            sb.Append(ede.Keyname);
            sb.Append(Delimiter);
            sb.Append(ede.DevObjInst);
            sb.Append(Delimiter);
            sb.Append(ede.ObjName);
            sb.Append(Delimiter);
            sb.Append(ede.ObjType);
            sb.Append(Delimiter);
            sb.Append(ede.ObjInstance);
            sb.Append(Delimiter);
            sb.Append(ede.Descr);
            sb.Append(Delimiter);
            // These and the description stay empty because only the first five columns are filled
            // above.
            sb.Append(ede.MinValue);
            sb.Append(Delimiter);
            sb.Append(ede.MaxValue);
            sb.Append(Delimiter);
            sb.Append(ede.Commandable);
            sb.Append(Delimiter);
            sb.Append(ede.HiLimit);
            sb.Append(Delimiter);
            sb.Append(ede.LowLimit);
            sb.Append(Delimiter);
            sb.Append(ede.StateTextRef);
            sb.Append(Delimiter);
            sb.Append(ede.UnitCode);
            sb.Append(EDEExport.NewLine);
            WriteToFileEde(edeFiles[eEdeFileTypes.Ede], sb.ToString(), Encoding, Delimiter);
        }


        /// <summary>
        ///  Method used for parsing the StateText File in order to overcome the problem in differing number of entries in each line of the file
        /// </summary>
        /// <param name="fileStateTexts"></param>
        /// <param name="encoding"></param>
        private void ParseStateText(string fileStateTexts, Encoding encoding, string delim)
        {
            // Stays zero for an empty file, so no line is padded.
            int max = 0;
            ArrayList stringComposition = new ArrayList();

            try
            {
                // When no state-text file exists, nothing is padded and no file is created.
                if (File.Exists(fileStateTexts))
                {
                    StreamReader sr = new StreamReader(fileStateTexts, encoding);

                    // First pass: count the fields of every line by splitting on the delimiter
                    // characters.
                    while (!sr.EndOfStream)
                    {
                        string singleLine = sr.ReadLine();
                        if (singleLine != null)
                        {
                            // Each character of the delimiter string is a separate split
                            // character, so quoted text containing the delimiter adds to the
                            // count.
                            string[] firstLineString = singleLine.Split(delim.ToCharArray());
                            int num = firstLineString.GetLength(0);
                            stringComposition.Add(num);
                        }
                    }
                    sr.Close();

                    // Concatenating the initial zero keeps Max from throwing on an empty list.
                    max = stringComposition.Cast<object>().Select(t => Convert.ToInt32(t)).Concat(new[] { max }).Max();

                    // read the text file again and let's parse it.
                    StreamReader srReparse = new StreamReader(fileStateTexts, encoding);
                    // Accumulates the whole padded file in memory, since the same file is
                    // rewritten afterwards.
                    string singleLineToParse = "";

                    string parsedString = "";
                    while (!srReparse.EndOfStream)
                    {
                        string singleLine = srReparse.ReadLine();

                        if (singleLine != null)
                        {
                            string delimiter = "";
                            string[] singleLineString = singleLine.Split(delim.ToCharArray());
                            int iLength = singleLineString.GetLength(0);
                            string oldString = singleLine;

                            // Lines already at the maximum width are copied unchanged; shorter
                            // lines are padded to max fields.
                            if (iLength < max)
                            {
                                for (int count = 0; count < max - iLength; count++)
                                {
                                    // Example with max 5: the header line "#Reference Number;Text
                                    // 1;Text 2" has 3 fields and gets ";Text 3;Text 4", while a
                                    // data line with 2 fields gets three bare delimiters.
                                    if (oldString.Contains("#Reference Number"))
                                        delimiter = delimiter + delim + "Text " + (iLength + count).ToString(CultureInfo.InvariantCulture);
                                    else
                                        delimiter += delim;
                                }
                                // Each line is rewritten with NewLine, so the rewritten file uses
                                // CRLF endings whatever it had before.
                                singleLineToParse = singleLineToParse + oldString + delimiter + EDEExport.NewLine;
                            }
                            else
                            {
                                singleLineToParse = singleLineToParse + oldString + EDEExport.NewLine;
                            }
                        }

                        // Updated after each line so it holds the full text once the loop ends;
                        // for an empty file it stays empty.
                        parsedString = singleLineToParse;
                    }
                    srReparse.Close();

                    //now write the parsed string back to file
                    StreamWriter sw = new StreamWriter(fileStateTexts, false, encoding);
                    // The reader is closed before this write, so opening the same file for
                    // overwrite does not conflict with it.
                    sw.Write(parsedString);
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                // Rethrown as ApplicationException, which WriteEdeFiles wraps once more.
                throw new ApplicationException("Failed to parse state texts!", e);
            }
        }

        /// <summary>
        /// method for writing BACnet Object Types file
        /// </summary>
        /// <param name="fileObjectTypes"></param>
        /// <param name="encoding"></param>
        /// <param name="delim"></param>
        private void WriteToFileObjectTypes(string fileObjectTypes, Encoding encoding, string delim)
        {
            try
            {
                // Overwrites the file on each export; the content depends only on
                // eBACnetObjectType, not on the devices written.
                StreamWriter streamWriterObjTypes = new StreamWriter(fileObjectTypes, false, encoding);
                // Two comment lines, each four columns wide, matching the code, name and empty
                // column of each data line.
                string objTypesTop = "#Encoding of BACnet Object Types" + delim + delim + delim + "\r\n#Code" + delim + "Object Type" + delim + delim + EDEExport.NewLine;
                streamWriterObjTypes.Write(objTypesTop);

                // Enum.GetValues returns the values sorted by their numeric value, so the list is
                // in ascending code order.
                Array enumValues = Enum.GetValues(typeof(eBACnetObjectType));

                foreach (eBACnetObjectType value in enumValues)
                {
                    // The values int.MaxValue and 55 are left out of the list.
                    if ((int)value != int.MaxValue && (int)value != 55)
                    {
                        // Example: a member with code 0 named AnalogInput gives "0";"AnalogInput";
                        // with a semicolon delimiter.
                        var lineObjectTypes = ToCsvValue(Convert.ToString((int)value)) + delim + ToCsvValue(value.ToString()) + delim + delim + EDEExport.NewLine;
                        streamWriterObjTypes.Write(lineObjectTypes);
                    }
                }
                streamWriterObjTypes.Close();
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to write object types!", e);
            }
        }


        /// <summary>
        /// method for writing BACnet Unit file
        /// </summary>
        /// <param name="fileUnits"></param>
        /// <param name="encoding"></param>
        /// <param name="delim"></param>
        private void WriteToFileUnits(string fileUnits, Encoding encoding, string delim)
        {
            try
            {
                // Overwrites the file on each export; lines follow the enumeration order of the
                // dictionary returned by the factory.
                StreamWriter streamWriterObjTypes = new StreamWriter(fileUnits, false, encoding);
                // One comment line followed by one line per unit.
                string unitsTop = "# Unit Texts Reference" + delim + EDEExport.NewLine; 
                streamWriterObjTypes.Write(unitsTop);

                Dictionary<string, int> units = BACnetObjectFactory.GetBACnetEngineeringUnits();

                foreach (var unit in units)
                {
                    // Each line holds the quoted dictionary key then the quoted numeric value;
                    // ToString with a culture on a string returns the string itself.
                    var lineBACnetUnit = ToCsvValue(unit.Key.ToString(CultureInfo.InvariantCulture)) + delim + ToCsvValue(unit.Value.ToString()) + EDEExport.NewLine;
                    streamWriterObjTypes.Write(lineBACnetUnit);
                }
                streamWriterObjTypes.Close();
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to write units!", e);
            }
        }

        /// <summary>
        /// Builds the keyname column text from the device and object identifiers, either from a
        /// fixed format choice or from a tokenized custom pattern.
        /// </summary>
        protected static class KeynameBuilder
        {
            /// <summary>
            /// A '%' starts an eight-character placeholder token; "%%" stands for a single literal
            /// percent sign.
            /// </summary>
            private const char PlaceholderPrefix = '%';
            /// <summary>
            /// Every placeholder constant below is exactly this long, so a token is always cut as
            /// eight characters from the '%'.
            /// </summary>
            private const int PlaceholderLength = 8;
            const string PlaceholderDeviceName = "%devname";
            const string PlaceholderDeviceInstance = "%devinst";
            const string PlaceholderDeviceDescription = "%devdesc";
            const string PlaceholderObjectName = "%objname";
            const string PlaceholderObjectType = "%objtype";
            const string PlaceholderObjectInstance = "%objinst";
            const string PlaceholderObjectDescription = "%objdesc";

            /// <summary>
            /// Example with identifiers "{Device,1234}" and "x;{AnalogInput,3}": DeviceInstance
            /// prefix plus ObjecttypePlusInstance gives "1234,AnalogInput(3)"; no prefix plus
            /// Objectname gives just the object name.
            /// </summary>
            public static string BuildKeyname(DeviceConfiguration deviceConfig, ObjectConfiguration objConfig, eKeynamePrefixFormat prefixFormat, eKeynameFormat keynameFormat)
            {
                var sb = new StringBuilder();

                string objType = string.Empty;
                string objInstance = string.Empty;
                // Same identifier parsing as WriteEdeInformationToFile, but the type stays a name
                // instead of a numeric code.
                string[] splittedIdentifier = objConfig.Identifier.Split(';');

                if (splittedIdentifier.Length == 2)
                {
                    string strComputerObj = splittedIdentifier[1].Trim('{', '}');
                    string[] splittedObjType = strComputerObj.Split(',');
                    if (splittedObjType.Length == 2)
                    {
                        objType = splittedObjType[0];
                        objInstance = splittedObjType[1];
                    }
                }

                string strDevInstance = string.Empty;
                // The instance is the brace-trimmed part after the comma of the device identifier;
                // it stays empty when there are not exactly two parts.
                string[] splittedIdentifierDevice = deviceConfig.Identifier.Split(',');

                if (splittedIdentifierDevice.Length == 2)
                {
                    strDevInstance = splittedIdentifierDevice[1].Trim('{', '}');
                }

                // None adds no prefix; the other two end the prefix with a comma before the object
                // part.
                switch (prefixFormat)
                {
                    case eKeynamePrefixFormat.DeviceInstance:
                        sb.Append(strDevInstance).Append(',');
                        break;

                    case eKeynamePrefixFormat.DeviceName:
                        sb.Append(deviceConfig.Name).Append(',');
                        break;
                }

                // Custom matches no case here and adds nothing; callers route Custom to
                // BuildCustomKeyname instead.
                switch (keynameFormat)
                {
                    case eKeynameFormat.ObjecttypePlusInstance:
                        sb.AppendFormat(CultureInfo.InvariantCulture,"{0}({1})", objType, objInstance);
                        break;

                    case eKeynameFormat.Objectname:
                        sb.Append(objConfig.Name);
                        break;

                    // Adds nothing, so the keyname is only the prefix, e.g. "1234," or an empty
                    // string.
                    case eKeynameFormat.Description:
                        break;
                }

                return sb.ToString();
            }

            /// <summary>
            /// Splits a custom pattern into literal text pieces and placeholder tokens. Example:
            /// "%devname_%objinst%%x" gives "%devname", "_", "%objinst", "%", "x". Null or empty
            /// input gives an empty array.
            /// </summary>
            public static string[] SplitKeynameCustomFormat(string keynameCustomFormat)
            {
                var result = new List<string>();

                if (!string.IsNullOrEmpty(keynameCustomFormat))
                {
                    int iPrefix;
                    // iStart marks the first character not yet copied into the result; each pass
                    // finds the next '%' at or after it.
                    var iStart = 0;
                    for (;
                        iStart < keynameCustomFormat.Length && -1 != (iPrefix = keynameCustomFormat.IndexOf(PlaceholderPrefix, iStart));
                        )
                    {
                        // ignore escaped percent signs: "%%"
                        if (iPrefix + 1 < keynameCustomFormat.Length && keynameCustomFormat[iPrefix + 1] == PlaceholderPrefix)
                        {
                            // Copies the text before the pair plus one '%', then skips both
                            // characters, so "a%%b" gives "a%" and "b".
                            result.Add(keynameCustomFormat.Substring(iStart, iPrefix - iStart + 1));
                            // Skipping both characters keeps the second '%' from being read as the
                            // start of a placeholder.
                            iStart = iPrefix + 2;
                        }
                        // only accept valid placeholders, i.e. there must be enough characters left
                        else if (keynameCustomFormat.Length - iPrefix >= PlaceholderLength)
                        {
                            // Pending literal text before the '%' is emitted first so token order
                            // matches the pattern.
                            if (iPrefix != iStart)
                            {
                                result.Add(keynameCustomFormat.Substring(iStart, iPrefix - iStart));
                            }

                            // The length check above guarantees eight characters remain, so this
                            // Substring cannot run past the end.
                            var txtkeynameFormat = keynameCustomFormat.Substring(iPrefix, PlaceholderLength);

                            // The comparison ignores case, but the token is stored as written in
                            // the pattern.
                            switch (txtkeynameFormat.ToLowerInvariant())
                            {
                                case PlaceholderDeviceName:
                                case PlaceholderDeviceInstance:
                                case PlaceholderDeviceDescription:
                                case PlaceholderObjectName:
                                case PlaceholderObjectType:
                                case PlaceholderObjectInstance:
                                case PlaceholderObjectDescription:
                                    result.Add(txtkeynameFormat);
                                    // Scanning continues right after the recognized placeholder.
                                    iStart = iPrefix + PlaceholderLength;
                                    break;

                                default:
                                    // An unrecognized sequence is not a token; scanning resumes
                                    // one character after the '%', so the text after it is kept as
                                    // ordinary text.
                                    iStart = iPrefix + 1;
                                    break;
                            }
                        }
                        else
                        {
                            // not enough characters left for a placeholder: keep the rest as text
                            break;
                        }
                    }
                    // Adds the trailing literal text, including the text left when fewer than
                    // eight characters followed the last '%'.
                    if (iStart < keynameCustomFormat.Length)
                    {
                        result.Add(keynameCustomFormat.Substring(iStart));
                    }
                }

                return result.ToArray();
            }

            /// <summary>
            /// Concatenates the tokens: placeholders are replaced by identifier parts or names, and
            /// anything else is copied as literal text. Example: tokens "%devinst", "-",
            /// "%objtype", "%objinst" with "{Device,1234}" and "x;{AnalogInput,3}" give
            /// "1234-AnalogInput3".
            /// </summary>
            public static string BuildCustomKeyname(DeviceConfiguration devConf, ObjectConfiguration objConf, string[] keynameCustomFormat)
            {
                var sb = new StringBuilder();

                string objType = string.Empty;
                string objInstance = string.Empty;
                string[] splittedIdentifier = objConf.Identifier.Split(';');

                if (splittedIdentifier.Length == 2)
                {
                    string strComputerObj = splittedIdentifier[1].Trim('{', '}');
                    string[] splittedObjType = strComputerObj.Split(',');
                    if (splittedObjType.Length == 2)
                    {
                        objType = splittedObjType[0];
                        objInstance = splittedObjType[1];
                    }
                }

                string strDevInstance = string.Empty;
                string[] splittedIdentifierDevice = devConf.Identifier.Split(',');

                if (splittedIdentifierDevice.Length == 2)
                {
                    strDevInstance = splittedIdentifierDevice[1].Trim('{', '}');
                }

                // Tokens are matched exactly and case-sensitively against the lowercase
                // placeholder constants.
                foreach (var format in keynameCustomFormat)
                {
                    switch (format)
                    {
                        case PlaceholderDeviceName:
                            sb.Append(devConf.Name);
                            break;

                        case PlaceholderDeviceInstance:
                            sb.Append(strDevInstance);
                            break;

                        // Both description placeholders are accepted but add no text.
                        case PlaceholderDeviceDescription:
                            break;

                        case PlaceholderObjectName:
                            sb.Append(objConf.Name);
                            break;

                        case PlaceholderObjectType:
                            sb.Append(objType);
                            break;

                        case PlaceholderObjectInstance:
                            sb.Append(objInstance);
                            break;

                        case PlaceholderObjectDescription:
                            break;

                        // Literal pieces, including the single '%' from an escaped "%%", are
                        // copied unchanged.
                        default:
                            sb.Append(format);
                            break;
                    }
                }

                return sb.ToString();
            }
        }
    }
}
