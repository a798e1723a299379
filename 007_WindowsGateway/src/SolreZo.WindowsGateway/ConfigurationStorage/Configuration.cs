/*
 * Holds an XML-serializable configuration tree: a ProtocolConfiguration owns devices, each device
 * owns objects, each object owns data values, and each data value owns conversion rules with their
 * conditions. CloneDevices copies the device, object and data value levels and can link each
 * original data value to its copy. CompareConfigurations matches two trees level by level on
 * Identifier and fills a CompareResults with added, removed and changed items, using the Add*
 * helpers to carry an entry down to every descendant. The Serialize and DeSerializeObject methods
 * move these types to and from XmlDocument through XmlSerializer. Because Number is excluded from
 * XML, deserialization derives it again from the Identifier text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace SolreZo.WindowsGateway
{
	[Serializable()]
	public class ProtocolConfiguration
	{
        /// <summary>
        /// Each new instance gets a fresh Guid; when XmlSerializer reads a stored Guid element,
        /// that value replaces it.
        /// </summary>
        public Guid Guid = Guid.NewGuid();
		public EWindowsGatewayProtocol ProtocolType;
        /// <summary>
        /// Key/value pairs whose known keys are the string constants on ProtocolSetting.
        /// </summary>
        public List<ProtocolSetting> ProtocolSettings = new List<ProtocolSetting>();
		public List <DeviceConfiguration> Devices = new List<DeviceConfiguration>();

        /// <summary>
        /// Returns new device, object and data value instances, but conversion rules are not
        /// copied, because DataValueConfiguration.Clone leaves them empty. With
        /// setCloneAsDestinationDataValue the source tree is changed: each original data value gets
        /// its copy's identifier appended to DestinationDataValueIdentifiers. Since Clone keeps the
        /// Identifier, that identifier is the original's own. For example, "D;O;V" with no
        /// destinations ends up listing "D;O;V".
        /// </summary>
        public List<DeviceConfiguration> CloneDevices (bool setCloneAsDestinationDataValue, bool cloneDestinationDataValues = false)
        {
            List<DeviceConfiguration> devices = new List<DeviceConfiguration>();

            foreach(DeviceConfiguration d in Devices)
            {
                // DeviceConfiguration.Clone leaves Objects empty, so the loop below fills it with
                // object copies.
                DeviceConfiguration device = d.Clone();

                foreach(ObjectConfiguration o in d.Objects)
                {
                    ObjectConfiguration obj = o.Clone();
                    device.Objects.Add(obj);

                    foreach (DataValueConfiguration v in o.DataValues)
                    {
                        DataValueConfiguration dataVal = v.Clone();
                        dataVal.DataType = v.DataType;

                        // This runs before the AddRange below. When both flags are true, the copy
                        // therefore also inherits the identifier just added to the original.
                        if (setCloneAsDestinationDataValue)
                            v.DestinationDataValueIdentifiers.Add(dataVal.Identifier);

                        if (cloneDestinationDataValues)
                            dataVal.DestinationDataValueIdentifiers.AddRange(v.DestinationDataValueIdentifiers);

                        obj.DataValues.Add(dataVal);
                    }
                }

                devices.Add(device);
            }

            return devices;
        }

        /// <summary>
        /// Treats this instance as the old side and otherConfiguration as the new one. Items found
        /// only here go to the Deleted lists, items found only in other go to the New lists, and
        /// matched data values are checked for changes. Matching uses string Equals on Identifier,
        /// so each Identifier on this side must be non-null. FirstOrDefault means that with
        /// duplicate identifiers only the first match is ever paired.
        /// </summary>
        public CompareResults CompareConfigurations(ProtocolConfiguration otherConfiguration)
		{
			CompareResults results = new CompareResults();

			foreach (var deviceConfig in this.Devices)
			{
				var otherDevice = otherConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfig.Identifier));

				// A device missing from the other side is reported with all its objects, data
				// values, rules and conditions as deleted.
				if (otherDevice == null)
				{
					AddDeletedDevice(results, deviceConfig);
				}
				else
				{
					foreach (var objectConfig in deviceConfig.Objects)
					{
						var otherObject = otherDevice.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfig.Identifier));

						if (otherObject == null)
						{
							AddDeletedObject(results, deviceConfig, objectConfig);
						}
						else
						{
							// This first pass only records removals; changes to matched data
							// values are detected in the second pass below.
							foreach (var dataValueConfig in objectConfig.DataValues)
							{
								var otherDataValue = otherObject.DataValues.FirstOrDefault(v => v.Identifier.Equals(dataValueConfig.Identifier));

								if (otherDataValue == null)
								{
									AddDeletedDataValue(results, objectConfig, dataValueConfig);
								}
							}
						}
					}
				}
			}

            // The second pass walks the new side, which finds additions and compares the data
            // values present on both sides.
            foreach (var otherDevice in otherConfiguration.Devices)
            {
                var device = Devices.FirstOrDefault(d => d.Identifier.Equals(otherDevice.Identifier));

                if (device == null)
                {
                    AddNewDevice(results, otherDevice);
                }
                else
                {
                    foreach (var otherObject in otherDevice.Objects)
                    {
                        var obj = device.Objects.FirstOrDefault(o => o.Identifier.Equals(otherObject.Identifier));

                        if (obj == null)
                        {
							AddNewObject(results, device, otherObject);
                        }
                        else
                        {
                            foreach (var otherDataValue in otherObject.DataValues)
                            {
                                var data = obj.DataValues.FirstOrDefault(v => v.Identifier.Equals(otherDataValue.Identifier));

								if (data == null)
								{
									AddNewDataValue(results, otherObject, otherDataValue);
								}
								else
								{
									// Destination identifiers are compared as sets in both
									// directions, so order and repeats do not matter. For example,
									// [A,B] against [B,A] is no change, while [A] against [A,B] is
									// a change. The recorded entry holds the new side's object and
									// data value.
									bool dataValueDiffers = false;

									foreach (var destId in otherDataValue.DestinationDataValueIdentifiers)
									{
										dataValueDiffers |= !data.DestinationDataValueIdentifiers.Contains(destId);
									}

									foreach (var destId in data.DestinationDataValueIdentifiers)
									{
										dataValueDiffers |= !otherDataValue.DestinationDataValueIdentifiers.Contains(destId);
									}

									if(dataValueDiffers)
										results.ChangedDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(otherObject, otherDataValue));

									// Rules are matched only on ConversionArgument and Operator,
									// with exact double equality. NewState and NewValue on the
									// derived rule types are never compared, so changing only
									// those is not reported.
									foreach (var otherRule in otherDataValue.ConversionRules)
									{
										var rule = data.ConversionRules.FirstOrDefault(r => r.ConversionArgument == otherRule.ConversionArgument && r.Operator == otherRule.Operator);

										if (rule == null)
										{
											results.NewConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(otherDataValue, otherRule));
										}
										else
										{
											foreach (var otherCond in otherRule.Conditions)
											{
												var cond = rule.Conditions.FirstOrDefault(c => c.Condition == otherCond.Condition && c.ConversionRuleConditionArgument == otherCond.ConversionRuleConditionArgument);

												// Each unmatched condition adds both a new-condition
												// entry and a changed-rule entry, so a rule gaining
												// two conditions appears twice in
												// ChangedConversionRules. That changed-rule tuple
												// pairs the new side's data value with the old
												// side's rule.
												if (cond == null)
												{
													results.NewConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(otherDataValue, otherCond));
													results.ChangedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(otherDataValue, rule));
												}
											}
										}
									}

									// The reverse direction finds rules and conditions present
									// only on the old side; these entries are paired with the old
									// side's data value.
									foreach (var rule in data.ConversionRules)
									{
										var otherRule = otherDataValue.ConversionRules.FirstOrDefault(r => r.ConversionArgument == rule.ConversionArgument && r.Operator == rule.Operator);

										if (otherRule == null)
										{
											results.DeletedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(data, rule));
										}
										else
										{
											foreach (var cond in rule.Conditions)
											{
												var otherCond = otherRule.Conditions.FirstOrDefault(c => c.Condition == cond.Condition && c.ConversionRuleConditionArgument == cond.ConversionRuleConditionArgument);

												if (otherCond == null)
												{
													results.DeletedConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(data, cond));
													results.ChangedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(data, rule));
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

			return results;
		}

        /// <summary>
        /// Cascades a deletion: the device is listed, then each of its objects, together with their
        /// data values, rules and conditions, through AddDeletedObject.
        /// </summary>
        private static void AddDeletedDevice(CompareResults results, DeviceConfiguration deviceConfig)
        {
            results.DeletedDevices.Add(deviceConfig);

            foreach (var objectConfig in deviceConfig.Objects)
            {
                AddDeletedObject(results, deviceConfig, objectConfig);
            }
        }

        /// <summary>
        /// Adds one entry per object, data value, rule and condition beneath the object, each
        /// paired with its direct parent. Conditions are paired with their data value, not with
        /// their rule.
        /// </summary>
        private static void AddDeletedObject(CompareResults results, DeviceConfiguration deviceConfig, ObjectConfiguration objectConfig)
        {
            results.DeletedObjects.Add(new Tuple<DeviceConfiguration, ObjectConfiguration>(deviceConfig, objectConfig));

            foreach (var dataValueConfig in objectConfig.DataValues)
            {
                results.DeletedDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(objectConfig, dataValueConfig));

                foreach (var ruleConfig in dataValueConfig.ConversionRules)
                {
                    results.DeletedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(dataValueConfig, ruleConfig));

                    foreach (var conditionConfig in ruleConfig.Conditions)
                        results.DeletedConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(dataValueConfig, conditionConfig));
                }
            }
        }

        /// <summary>
        /// Same cascade as AddDeletedObject, starting at a single data value whose object still
        /// exists on the other side.
        /// </summary>
        private static void AddDeletedDataValue(CompareResults results, ObjectConfiguration objectConfig, DataValueConfiguration dataValueConfig)
        {
            results.DeletedDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(objectConfig, dataValueConfig));

            foreach (var ruleConfig in dataValueConfig.ConversionRules)
            {
                results.DeletedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(dataValueConfig, ruleConfig));

                foreach (var conditionConfig in ruleConfig.Conditions)
                    results.DeletedConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(dataValueConfig, conditionConfig));
            }
        }

        /// <summary>
        /// Mirror of AddDeletedDevice for the New lists, holding the new side's instances.
        /// </summary>
        private static void AddNewDevice(CompareResults results, DeviceConfiguration deviceConfig)
        {
            results.NewDevices.Add(deviceConfig);

            foreach (var objectConfig in deviceConfig.Objects)
            {
                AddNewObject(results, deviceConfig, objectConfig);
            }
        }

        /// <summary>
        /// Lists the object and every data value, rule and condition under it as new, each paired
        /// with its direct parent.
        /// </summary>
        private static void AddNewObject(CompareResults results, DeviceConfiguration deviceConfig, ObjectConfiguration objectConfig)
        {
            results.NewObjects.Add(new Tuple<DeviceConfiguration, ObjectConfiguration>(deviceConfig, objectConfig));

            foreach (var dataValueConfig in objectConfig.DataValues)
            {
                results.NewDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(objectConfig, dataValueConfig));

                foreach (var ruleConfig in dataValueConfig.ConversionRules)
                {
                    results.NewConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(dataValueConfig, ruleConfig));

                    foreach (var conditionConfig in ruleConfig.Conditions)
                        results.NewConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(dataValueConfig, conditionConfig));
                }
            }
        }

        /// <summary>
        /// Adds a data value that is new inside an object existing on both sides, together with all
        /// its rules and conditions.
        /// </summary>
        private static void AddNewDataValue(CompareResults results, ObjectConfiguration objectConfig, DataValueConfiguration dataValueConfig)
        {
            results.NewDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(objectConfig, dataValueConfig));

            foreach (var ruleConfig in dataValueConfig.ConversionRules)
            {
                results.NewConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(dataValueConfig, ruleConfig));

                foreach (var conditionConfig in ruleConfig.Conditions)
                    results.NewConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(dataValueConfig, conditionConfig));
            }
        }

        /// <summary>
        /// Same cascade shape as AddNewDevice, but it fills the Changed lists, including
        /// ChangedDevices, ChangedObjects and ChangedConversionConditions.
        /// </summary>
        private static void AddChangedDevice(CompareResults results, DeviceConfiguration deviceConfig)
        {
            results.ChangedDevices.Add(deviceConfig);

            foreach (var objectConfig in deviceConfig.Objects)
            {
                AddChangedObject(results, deviceConfig, objectConfig);
            }
        }

        /// <summary>
        /// Marks the object and every data value, rule and condition under it as changed, each
        /// paired with its direct parent.
        /// </summary>
        private static void AddChangedObject(CompareResults results, DeviceConfiguration deviceConfig, ObjectConfiguration objectConfig)
        {
            results.ChangedObjects.Add(new Tuple<DeviceConfiguration, ObjectConfiguration>(deviceConfig, objectConfig));

            foreach (var dataValueConfig in objectConfig.DataValues)
            {
                results.ChangedDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(objectConfig, dataValueConfig));

                foreach (var ruleConfig in dataValueConfig.ConversionRules)
                {
                    results.ChangedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(dataValueConfig, ruleConfig));

                    foreach (var conditionConfig in ruleConfig.Conditions)
                        results.ChangedConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(dataValueConfig, conditionConfig));
                }
            }
        }

        /// <summary>
        /// Marks one data value and all its rules and conditions as changed.
        /// </summary>
        private static void AddChangedDataValue(CompareResults results, ObjectConfiguration objectConfig, DataValueConfiguration dataValueConfig)
        {
            results.ChangedDataValues.Add(new Tuple<ObjectConfiguration, DataValueConfiguration>(objectConfig, dataValueConfig));

            foreach (var ruleConfig in dataValueConfig.ConversionRules)
            {
                results.ChangedConversionRules.Add(new Tuple<DataValueConfiguration, ConversionRuleConfiguration>(dataValueConfig, ruleConfig));

                foreach (var conditionConfig in ruleConfig.Conditions)
                    results.ChangedConversionConditions.Add(new Tuple<DataValueConfiguration, ConversionConditionConfiguration>(dataValueConfig, conditionConfig));
            }
        }

        /// <summary>
        /// Returns null for a null input and wraps any failure in an ApplicationException. With
        /// skipSubElements the devices stay in the XML, but each device's Objects element is
        /// emptied, so only device-level data is kept.
        /// </summary>
        public static XmlDocument Serialize(ProtocolConfiguration serializableObject, bool skipSubElements)
		{

			if (serializableObject == null) { return null; }

			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				XmlSerializer serializer = new XmlSerializer(serializableObject.GetType());
				using (MemoryStream stream = new MemoryStream())
				{
					serializer.Serialize(stream, serializableObject);
					// Serialize leaves the stream positioned at its end, so it must be rewound
					// before Load can read from the start.
					stream.Position = 0;
					xmlDocument.Load(stream);
					stream.Close();
				}

                if (skipSubElements)
                {
                    // XmlSerializer writes an XML declaration into the stream, so ChildNodes[0] is
                    // that declaration and ChildNodes[1] is the root element.
                    foreach (XmlNode node in xmlDocument.ChildNodes[1])
                    {
                        if (node.Name.Equals("Devices"))
                            foreach (XmlNode deviceNode in node.ChildNodes)
                                foreach (XmlNode infoForDeviceNode in deviceNode.ChildNodes)
                                    if (infoForDeviceNode.Name.Equals("Objects"))
                                        while (infoForDeviceNode.FirstChild != null)
                                            infoForDeviceNode.RemoveChild(infoForDeviceNode.FirstChild);
                    }
                }

                return xmlDocument;
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Serialization Error", ex);
			}
		}
	}

    /// <summary>
    /// A single key/value setting. The static strings are the known key names, and XmlSerializer
    /// ignores static fields, so only Key and Value are written.
    /// </summary>
    [Serializable()]
    public class ProtocolSetting
    {
        public static string BACnetInitFile = "BACnetIni";
        public static string BACnetClientDeviceId = "BACnetClientDeviceId";

        public static string ObjectName = "ObjectName";
        public static string ObjectType = "ObjectType";
        public static string ObjectDescription = "ObjectDescription";
        public static string ObjectProfileName = "ObjectProfileName";
        public static string ObjectLocation = "ObjectLocation";
		public static string MaxAPDULength = "MaxAPDULength";
        public static string SegmentationSupported = "SegmentationSupported";
        public static string MaxSegmentsAccepted = "MaxSegmentsAccepted";
		public static string APDUSegmentTimeout = "APDUSegmentTimeout";
		public static string APDUTimeout = "APDUTimeout";
		public static string NumberOfAPDURetries = "NumberOfAPDURetries";
        public static string WindowSize = "WindowSize";

        /// <summary>
        /// Maps a key to the type its Value is expected to hold: the seven numeric keys listed give
        /// Int32, and every other key, including unknown or null keys, gives String. The case
        /// labels are literal strings, so changing a constant's text above also means updating this
        /// switch.
        /// </summary>
        public static Type TypeOfSetting(string key)
        {
            switch (key)
            {
                case "BACnetClientDeviceId":
                case "MaxAPDULength":
                case "MaxSegmentsAccepted":
                case "APDUSegmentTimeout":
                case "APDUTimeout":
                case "NumberOfAPDURetries":
                case "WindowSize":
                    return typeof(Int32);

                default: return typeof(String);
            }
        }

        /// <summary>
        /// Both fields are typed as object, so the serialized XML records the runtime type of each
        /// value.
        /// </summary>
        public object Key;
        public object Value;
    }

	/// <summary>
	/// A per-device key/value setting. The OPC key constants hold shorter texts than their names
	/// suggest, for example OPCClientSecurityMode stores "SecurityMode".
	/// </summary>
	[Serializable()]
	public class DeviceSetting
	{
		public static string BACnetClientPoll = "BACnetClientPoll";
		public static string BACnetClientPollInterval = "BACnetClientPollInterval";
		public static string BACnetClientCovResubscrInterval = "BACnetClientCovResubscrInterval";
		public static string BACnetClientUseFixResubscrTime = "BACnetClientUseFixResubscrTime";
		public static string BACnetClientFixResubscrTime = "BACnetClientFixResubscrTime";

		public static string OPCClientSecurityMode = "SecurityMode";
		public static string OPCClientSecurityPolicy = "SecurityPolicy";
		public static string OPCClientMessageEncoding = "MessageEncoding";
		public static string OPCClientUserName = "UserName";
		public static string OPCClientPassword = "Password";

        public object Key;
        public object Value;
    }

	/// <summary>
	/// Base type for devices, objects and data values, giving them a hierarchical Identifier.
	/// Number is marked XmlIgnore, so it is never stored; the device and object deserializers parse
	/// it back from Identifier.
	/// </summary>
	public abstract class ConfigurationItem
	{
		public string Identifier { get; set; }
        [XmlIgnore]
        public int Number { get; set; }

        /// <summary>
        /// Joins the parent's identifier and id with ';'. For example, a parent "D1" and id "O5"
        /// give "D1;O5", and a data value under that object would then get "D1;O5;V2". A null
        /// parent leaves id unchanged.
        /// </summary>
        public void SetIdentifier(ConfigurationItem parent, string id)
        {
            Identifier = parent != null ? string.Format("{0};{1}", parent.Identifier, id) : id;
        }
    }

	[Serializable()]
	public class DeviceConfiguration : ConfigurationItem
	{
        public string Name;
        public List<DeviceSetting> DeviceSettings = new List<DeviceSetting>();
        public List<ObjectConfiguration> Objects = new List<ObjectConfiguration>();
        
		/// <summary>
		/// Copies Identifier, Name and Number, and makes a new list holding the same DeviceSetting
		/// references. Objects is left empty.
		/// </summary>
		public DeviceConfiguration Clone()
		{
			var device = new DeviceConfiguration()
			{
                Identifier = Identifier,
                Name = Name,
                Number = Number,
                DeviceSettings = new List<DeviceSetting>(DeviceSettings)
			};

			return device;
		}

        /// <summary>
        /// Reads the XML through its OuterXml string with XmlResolver set to null, so external
        /// references are not resolved. Because Number is not serialized, it is then rebuilt from
        /// Identifier.
        /// </summary>
        public static DeviceConfiguration DeSerializeObject(XmlDocument xmlDocument)
        {
            var str = xmlDocument.OuterXml;
            using (StringReader strReader = new StringReader(str))
            {
                var serializer = new XmlSerializer(typeof(DeviceConfiguration));
                using (XmlReader xmlReader = new XmlTextReader(strReader) { XmlResolver = null })
                {
                    var result = (DeviceConfiguration)serializer.Deserialize(xmlReader);
                    xmlReader.Close();
                    strReader.Close();
                    result.SetNumberFromBACnetIdentifier(result.Identifier);

                    return result;
                }
            }
        }

        /// <summary>
        /// Works like ProtocolConfiguration.Serialize one level lower: with skipSubElements, each
        /// object's DataValues element is emptied, while the object elements themselves are kept.
        /// </summary>
        public static XmlDocument Serialize(DeviceConfiguration serializableObject, bool skipSubElements)
        {
            if (serializableObject == null) { return null; }

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                XmlSerializer serializer = new XmlSerializer(serializableObject.GetType());
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.Serialize(stream, serializableObject);
                    stream.Position = 0;
                    xmlDocument.Load(stream);
                    stream.Close();
                }

                if (skipSubElements)
                {
                    foreach (XmlNode node in xmlDocument.ChildNodes[1])
                    {
                        if (node.Name.Equals("Objects"))
                            foreach (XmlNode objectNode in node.ChildNodes)
                                foreach (XmlNode dataValuesNode in objectNode.ChildNodes)
                                    if (dataValuesNode.Name.Equals("DataValues"))
                                        while (dataValuesNode.FirstChild != null)
                                            dataValuesNode.RemoveChild(dataValuesNode.FirstChild);
                    }
                }

                return xmlDocument;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Serialization Error", ex);
            }
        }

        /// <summary>
        /// Expects exactly one comma: it takes the text after the comma, trims spaces and '}', and
        /// parses it. For example, "{8, 1234}" becomes " 1234}", then "1234", then Number 1234. If
        /// parsing fails, Number becomes 0. Any other comma count leaves Number unchanged, and a
        /// null identifier throws an exception that the empty catch swallows.
        /// </summary>
        public void SetNumberFromBACnetIdentifier(string identifier)
        {
            try
            {
                var idArray = identifier.Split(',');
                if (idArray.Length == 2)
                {
                    var areaMacIndexArray = idArray[1].Trim(' ', '}');

                    var number = 0;
                    Int32.TryParse(areaMacIndexArray, out number);
                    Number = number;
                }
            }
            catch { }
        }
	}

	/// <summary>
	/// A configuration item that owns data values. Its Identifier is usually built as the parent
	/// device's identifier, then ';', then its own id.
	/// </summary>
	[Serializable()]
	public class ObjectConfiguration : ConfigurationItem
	{
        public string Name;
        public List<DataValueConfiguration> DataValues = new List<DataValueConfiguration>();

        /// <summary>
        /// Copies Identifier, Name and Number only; DataValues starts empty and is filled by
        /// CloneDevices.
        /// </summary>
        public ObjectConfiguration Clone()
		{
			var obj = new ObjectConfiguration()
			{
				Identifier = Identifier,
                Name = Name,
                Number = Number
			};

			return obj;
		}

        /// <summary>
        /// Same reading path as DeviceConfiguration.DeSerializeObject, with Number parsed from the
        /// object part of the identifier.
        /// </summary>
        public static ObjectConfiguration DeSerializeObject(XmlDocument xmlDocument)
        {
            var str = xmlDocument.OuterXml;
            using (StringReader strReader = new StringReader(str))
            {
                var serializer = new XmlSerializer(typeof(ObjectConfiguration));
                using (XmlReader xmlReader = new XmlTextReader(strReader) { XmlResolver = null })
                {
                    var result = (ObjectConfiguration)serializer.Deserialize(xmlReader);
                    xmlReader.Close();
                    strReader.Close();
                    result.SetNumberFromBACnetIdentifier(result.Identifier);

                    return result;
                }
            }
        }

        /// <summary>
        /// Unlike the other two Serialize methods, this one has no skip option, so data values are
        /// always included.
        /// </summary>
        public static XmlDocument Serialize(ObjectConfiguration serializableObject)
		{
			if (serializableObject == null) { return null; }

			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				XmlSerializer serializer = new XmlSerializer(serializableObject.GetType());
				using (MemoryStream stream = new MemoryStream())
				{
					serializer.Serialize(stream, serializableObject);
					stream.Position = 0;
					xmlDocument.Load(stream);
					stream.Close();
				}
				return xmlDocument;
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Serialization Error", ex);
			}
		}

        /// <summary>
        /// Expects exactly one ';'. The part after it is parsed the same way as a device
        /// identifier. For example, "{8, 1};{3, 17}" gives "{3, 17}", then " 17}", then Number 17.
        /// Identifiers with more or fewer segments leave Number unchanged.
        /// </summary>
        public void SetNumberFromBACnetIdentifier(string identifier)
        {
            try
            {
                var dataValueIdArray = identifier.Split(';');
                if (dataValueIdArray.Length == 2)
                {
                    var idArray = dataValueIdArray[1].Split(',');
                    if (idArray.Length == 2)
                    {
                        var areaMacIndexArray = idArray[1].Trim(' ', '}');

                        var number = 0;
                        Int32.TryParse(areaMacIndexArray, out number);
                        Number = number;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Leaf item that holds conversion rules and a list of other data values' identifiers.
    /// CompareConfigurations compares that list as a set.
    /// </summary>
    [Serializable()]
    public class DataValueConfiguration : ConfigurationItem
	{
		public EWindowsGatewayDataType DataType;
		public List<ConversionRuleConfiguration> ConversionRules = new List<ConversionRuleConfiguration>();
        public List<string> DestinationDataValueIdentifiers = new List<string>();

        /// <summary>
        /// Copies only DataType and Identifier. Number, conversion rules and destination
        /// identifiers are left empty or at their defaults.
        /// </summary>
        public DataValueConfiguration Clone()
		{
			var dataValue = new DataValueConfiguration()
			{
				DataType = DataType,
                Identifier = Identifier
            };

			return dataValue;
		}

        /// <summary>
        /// Unlike the device and object versions, this does not rebuild Number, so it stays 0 after
        /// reading.
        /// </summary>
        public static DataValueConfiguration DeSerializeObject(XmlDocument xmlDocument)
        {
            var str = xmlDocument.OuterXml;
            using (StringReader strReader = new StringReader(str))
            {
                var serializer = new XmlSerializer(typeof(DataValueConfiguration));
                using (XmlReader xmlReader = new XmlTextReader(strReader) { XmlResolver = null })
                {
                    var result = (DataValueConfiguration)serializer.Deserialize(xmlReader);
                    xmlReader.Close();
                    strReader.Close();

                    return result;
                }
            }
        }
    }

	/// <summary>
	/// The XmlInclude attributes let XmlSerializer read and write both subclasses wherever a
	/// ConversionRuleConfiguration is declared, as in DataValueConfiguration.ConversionRules.
	/// </summary>
	[Serializable()]
	[XmlInclude(typeof(ValueToStateRuleConfiguration))]
	[XmlInclude(typeof(StateToValueRuleConfiguration))]
	public class ConversionRuleConfiguration
	{
		public EConversionRuleOperator Operator;
		/// <summary>
		/// Together with Operator, this is the identity CompareConfigurations uses to match rules.
		/// </summary>
		public double ConversionArgument;
		public List<ConversionConditionConfiguration> Conditions = new List<ConversionConditionConfiguration>();
	}

	[Serializable()]
	public class ValueToStateRuleConfiguration : ConversionRuleConfiguration
	{
		public EDataValueState NewState;
	}

	[Serializable()]
	public class StateToValueRuleConfiguration : ConversionRuleConfiguration
	{
		/// <summary>
		/// Typed as object, so the stored XML carries the runtime type of this value.
		/// </summary>
		public object NewValue;
	}


	/// <summary>
	/// A condition is matched in CompareConfigurations on Condition together with
	/// ConversionRuleConditionArgument.
	/// </summary>
	[Serializable()]
	public class ConversionConditionConfiguration
	{
		public EConversionRuleCondition Condition;
		public double ConversionRuleConditionArgument;
    }

    /// <summary>
    /// Output of CompareConfigurations. New entries hold the new side's instances, Deleted entries
    /// the old side's, and each tuple pairs an item with the parent it was found under. Entries are
    /// never de-duplicated. Of the Changed lists, CompareConfigurations itself fills only
    /// ChangedDataValues and ChangedConversionRules.
    /// </summary>
    public class CompareResults
    {
        public List<DeviceConfiguration> NewDevices = new List<DeviceConfiguration>();
        public List<DeviceConfiguration> ChangedDevices = new List<DeviceConfiguration>();
        public List<DeviceConfiguration> DeletedDevices = new List<DeviceConfiguration>();

        public List<Tuple<DeviceConfiguration, ObjectConfiguration>> NewObjects = new List<Tuple<DeviceConfiguration, ObjectConfiguration>>();
        public List<Tuple<DeviceConfiguration, ObjectConfiguration>> ChangedObjects = new List<Tuple<DeviceConfiguration, ObjectConfiguration>>();
        public List<Tuple<DeviceConfiguration, ObjectConfiguration>> DeletedObjects = new List<Tuple<DeviceConfiguration, ObjectConfiguration>>();

		public List<Tuple<ObjectConfiguration, DataValueConfiguration>> NewDataValues = new List<Tuple<ObjectConfiguration, DataValueConfiguration>>();
		public List<Tuple<ObjectConfiguration, DataValueConfiguration>> ChangedDataValues = new List<Tuple<ObjectConfiguration, DataValueConfiguration>>();
		public List<Tuple<ObjectConfiguration, DataValueConfiguration>> DeletedDataValues = new List<Tuple<ObjectConfiguration, DataValueConfiguration>>();

        public List<Tuple<DataValueConfiguration, ConversionRuleConfiguration>> NewConversionRules = new List<Tuple<DataValueConfiguration, ConversionRuleConfiguration>>();
        public List<Tuple<DataValueConfiguration, ConversionRuleConfiguration>> ChangedConversionRules = new List<Tuple<DataValueConfiguration, ConversionRuleConfiguration>>();
        public List<Tuple<DataValueConfiguration, ConversionRuleConfiguration>> DeletedConversionRules = new List<Tuple<DataValueConfiguration, ConversionRuleConfiguration>>();

        public List<Tuple<DataValueConfiguration, ConversionConditionConfiguration>> NewConversionConditions = new List<Tuple<DataValueConfiguration, ConversionConditionConfiguration>>();
        public List<Tuple<DataValueConfiguration, ConversionConditionConfiguration>> ChangedConversionConditions = new List<Tuple<DataValueConfiguration, ConversionConditionConfiguration>>();
        public List<Tuple<DataValueConfiguration, ConversionConditionConfiguration>> DeletedConversionConditions = new List<Tuple<DataValueConfiguration, ConversionConditionConfiguration>>();
    }
}
