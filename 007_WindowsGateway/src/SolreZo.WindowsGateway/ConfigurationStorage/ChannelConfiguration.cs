using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace SolreZo.WindowsGateway
{
	#region Gateway Configuration Settings

	/// <summary>
	/// Represents a channel configuration.
	/// </summary>
	[Serializable]
	public class ChannelConfiguration
	{
		#region Fields

		/// <summary>
		/// The path to the configuration schema file.
		/// </summary>
		private static string cSchemaFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration.xsd");

		/// <summary>
		/// The unique identifier.
		/// </summary>
		public Guid Guid = Guid.NewGuid();

		/// <summary>
		/// The list of source protocols.
		/// </summary>
		public List<ProtocolConfiguration> SourceProtocols = new List<ProtocolConfiguration>();

		/// <summary>
		/// The list of destination protocols.
		/// </summary>
		public List<ProtocolConfiguration> DestinationProtocols = new List<ProtocolConfiguration>();

		/// <summary>
		/// The serializer.
		/// </summary>
		[XmlIgnore]
		private static XmlSerializer serializer;

		#endregion Fields

		#region Methodss

		/// <summary>
		/// Gets all data values with target.
		/// </summary>
		/// <returns>All data values with target sorted as a list.</returns>
		public List<DataValueConfiguration> GetAllDataValuesWithTarget()
		{
			// Only SourceProtocols are scanned. Order follows protocol, then device, then object,
			// then data value.
			List<DataValueConfiguration> dataValueConfigurationWithTarget = new List<DataValueConfiguration>();

			foreach (ProtocolConfiguration protocolConfiguration in this.SourceProtocols)
			{
				foreach (DeviceConfiguration deviceConfiguration in protocolConfiguration.Devices)
				{
					foreach (ObjectConfiguration objectConfiguration in deviceConfiguration.Objects)
					{
						dataValueConfigurationWithTarget.AddRange(objectConfiguration.DataValues.Where(d => d.DestinationDataValueIdentifiers.Any()));
					}
				}
			}

			return dataValueConfigurationWithTarget;
		}

		/// <summary>
		/// Serializes the specified serializable object.
		/// </summary>
		/// <param name="serializableObject">The serializable object.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <exception cref="System.Exception">Serialization Error</exception>
		/// <exception cref="System.Exception">An error occurred during the serialization of the XML configuration file.</exception>
		public static void Serialize(ChannelConfiguration serializableObject, string fileName)
		{
			try
			{
				// Files are always written with the full device tree. Any failure, including IO,
				// surfaces as Exception wrapping the cause.
				XmlDocument xmlDocument = Serialize(serializableObject, false);
				xmlDocument.Save(fileName);
			}
			catch (Exception e)
			{
				throw new Exception("Serialization Error", e);
			}
		}

		/// <summary>
		/// Serializes the specified serializable object.
		/// </summary>
		/// <param name="serializableObject">The serializable object.</param>
		/// <param name="skipSubElements">if set to <c>true</c> [skip sub elements].</param>
		/// <returns>The current instance as <see cref="System.Xml.XmlDocument"/>.</returns>
		/// <exception cref="System.ApplicationException">Serialization Error</exception>
		public static XmlDocument Serialize(ChannelConfiguration serializableObject, bool skipSubElements)
		{
			if (serializableObject == null) return null;

			try
			{
				// Without skipSubElements the passed instance itself is serialized, not a copy.
				ChannelConfiguration channelConfigurationClone = serializableObject;

				if (skipSubElements)
				{
					// Devices are cleared on the clone, not on the passed instance.
					channelConfigurationClone = serializableObject.Clone();

					foreach (ProtocolConfiguration pc in channelConfigurationClone.SourceProtocols.Concat(channelConfigurationClone.DestinationProtocols)) pc.Devices.Clear();
				}

				XmlDocument xmlDocument = new XmlDocument();

				// The serializer is built on the first call from that object's runtime type and
				// reused for every later call.
				if (serializer == null) serializer = new XmlSerializer(channelConfigurationClone.GetType());

				using (MemoryStream memoryStream = new MemoryStream())
				{
					serializer.Serialize(memoryStream, channelConfigurationClone);
					// Rewinds the stream after writing. Without this, Load would start at the end
					// and read nothing.
					memoryStream.Position = 0;
					xmlDocument.Load(memoryStream);
					memoryStream.Close();
				}

				return xmlDocument;
			}
			catch (Exception e)
			{
				throw new ApplicationException("Serialization Error", e);
			}
		}

		/// <summary>
		/// Deserializes an object from the specified file.
		/// </summary>
		/// <returns>The current instance as a <see cref="ChannelConfiguration"/> instance type.</returns>
		/// <param name="fileName">The name of the file.</param>
		/// <param name="useXMLSerializer">if set to <c>true</c> the deserialization process uses the <see cref="XmlSerializer"/>.</param>
		/// <exception cref="System.ApplicationException">Deserialization Error</exception>
		public static ChannelConfiguration DeSerializeObject(string fileName, bool useXMLSerializer = false)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				// Missing or malformed files fail here. The inner overload also wraps its errors,
				// so the inner exception may itself be an ApplicationException.
				xmlDocument.Load(fileName);

				return DeSerializeObject(xmlDocument, useXMLSerializer);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Deserialization Error", e);
			}
		}

		/// <summary>
		/// Deserializes the specified XML document.
		/// </summary>
		/// <param name="xmlDocument">The XML document.</param>
		/// <param name="useXMLSerializer">if set to <c>true</c> [use XML serializer].</param>
		/// <returns>The current instance as a <see cref="ChannelConfiguration"/> instance type.</returns>
		/// <exception cref="System.ApplicationException">Deserialization Error</exception>
		public static ChannelConfiguration DeSerializeObject(XmlDocument xmlDocument, bool useXMLSerializer = false)
		{
			try
			{
				if (useXMLSerializer)
				{
					string xmlDocAsString = xmlDocument.OuterXml;
					using (StringReader stringReader = new StringReader(xmlDocAsString))
					{
						XmlSerializer xmlSerializer = new XmlSerializer(typeof(ChannelConfiguration));
						// With XmlResolver null, the reader fetches no external DTDs or entities.
						using (XmlReader xmlReader = new XmlTextReader(stringReader) { XmlResolver = null })
						{
							ChannelConfiguration deserialized = (ChannelConfiguration)xmlSerializer.Deserialize(xmlReader);
							xmlReader.Close();
							stringReader.Close();

							//needed due an error in the XmlSerializer which does not deserialize int values >32767 correctly
							foreach (ProtocolConfiguration sourceProtocol in deserialized.SourceProtocols)
							{
								// Only BACnetClient source protocols get their numbers rebuilt
								// from identifiers. Destination protocols are returned as the
								// serializer produced them.
								if (sourceProtocol.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
								{
									foreach (DeviceConfiguration device in sourceProtocol.Devices)
									{
										device.SetNumberFromBACnetIdentifier(device.Identifier);

										foreach (ObjectConfiguration obj in device.Objects)
										{ // and again to get the object BACnet idendifier values
											obj.SetNumberFromBACnetIdentifier(obj.Identifier);
										}
									}
								}
							}

							return deserialized;
						}
					}
				}
				else
				{
					ChannelConfiguration channelConfiguration = new ChannelConfiguration();
					XPathNavigator xPathNavigator = xmlDocument.CreateNavigator();
					// The relative path matches only a root element named ChannelConfiguration.
					// Any other root yields an empty configuration with a fresh Guid.
					XPathNodeIterator xPathNodeIteratorCC = xPathNavigator.Select("ChannelConfiguration");

					while (xPathNodeIteratorCC.MoveNext())
					{
						XPathNodeIterator xPathNodeIteratorChild = xPathNodeIteratorCC.Current.SelectChildren(XPathNodeType.Element);
						while (xPathNodeIteratorChild.MoveNext())
						{
							// Unknown child elements are ignored. A Guid element overwrites the
							// Guid created by the field initializer.
							if (xPathNodeIteratorChild.Current.Name == "Guid")
							{
								channelConfiguration.Guid = Guid.Parse(xPathNodeIteratorChild.Current.Value);
							}
							else if (xPathNodeIteratorChild.Current.Name == "SourceProtocols" || xPathNodeIteratorChild.Current.Name == "DestinationProtocols")
							{
								XPathNodeIterator xPathNodeIteratorProtCfg = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
								while (xPathNodeIteratorProtCfg.MoveNext())
								{
									// Source and destination entries share one parser. The
									// enclosing element name decides which list receives the
									// result.
									ProtocolConfiguration protocolConfiguration = ProcessXMLProtocolConfig(xPathNodeIteratorProtCfg, channelConfiguration);
									if (xPathNodeIteratorChild.Current.Name == "SourceProtocols") channelConfiguration.SourceProtocols.Add(protocolConfiguration);
									else if (xPathNodeIteratorChild.Current.Name == "DestinationProtocols") channelConfiguration.DestinationProtocols.Add(protocolConfiguration);
								}
							}
						}
					}

					return channelConfiguration;
				}
			}
			catch (Exception e)
			{
				throw new ApplicationException("Deserialization Error", e);
			}
		}

		/// <summary>
		/// Validates the configuration file.
		/// </summary>
		/// <param name="fileName">The name of the file.</param>
		/// <exception cref="System.IO.FileNotFoundException">XML configuration file not found</exception>
		/// <exception cref="System.IO.FileNotFoundException">XML schema file not found</exception>
		private static void ValidateConfigFile(string fileName)
		{
			// Checks run in a fixed order: argument, configuration file, schema file. The handler
			// throws on the first schema error, so only one problem is ever reported.
			if (string.IsNullOrEmpty(fileName)) throw new System.ArgumentNullException();
			if (!File.Exists(fileName)) throw new FileNotFoundException("XML configuration file not found");
			if (!File.Exists(cSchemaFile)) throw new FileNotFoundException("XML schema file not found");

			// load the schema file content
			string schemaFileContent = File.ReadAllText(cSchemaFile);

			// load the schema file into into the schema set
			XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();
			// The schema is registered for the empty target namespace, so the configuration must
			// carry no namespace to validate.
			xmlSchemaSet.Add("", XmlReader.Create(new StringReader(schemaFileContent)));

			// load the configuration xml file
			XDocument xDocument = XDocument.Load(fileName);

			// validate the configuration file by using the schema
			xDocument.Validate(xmlSchemaSet, (o, e) =>
			{
				throw new XmlSchemaValidationException(e.Message, e.Exception);
			});
		}

		/// <summary>
		/// Processes the XML data value destination ids.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="dvConfig">The data value configuration.</param>
		/// <returns>The node iterator.</returns>
		private static XPathNodeIterator ProcessXMLDataValueDestinationIds(XPathNodeIterator xpi, DataValueConfiguration dvConfig)
		{
			// Only "string" children are taken, matching how XmlSerializer writes a List<string>.
			// The returned iterator is already exhausted.
			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			while (xPathNodeIteratorChild.MoveNext())
			{
				if (xPathNodeIteratorChild.Current.Name == "string")
				{
					dvConfig.DestinationDataValueIdentifiers.Add(xPathNodeIteratorChild.Current.Value);
				}
			}

			return xPathNodeIteratorChild;
		}

		/// <summary>
		/// Processes the XML data value configuration.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="objConfig">The object configuration.</param>
		/// <returns>The node iterator.</returns>
		private static XPathNodeIterator ProcessXMLDataValueConfig(XPathNodeIterator xpi, ObjectConfiguration objConfig)
		{
			DataValueConfiguration dvConfig = new DataValueConfiguration();

			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			while (xPathNodeIteratorChild.MoveNext())
			{
				// Enum.Parse is case-sensitive and throws on unknown names. That failure ends the
				// whole deserialization as an ApplicationException.
				if (xPathNodeIteratorChild.Current.Name == "Identifier") dvConfig.Identifier = xPathNodeIteratorChild.Current.Value;
				else if (xPathNodeIteratorChild.Current.Name == "DataType") dvConfig.DataType = (EWindowsGatewayDataType)Enum.Parse(typeof(EWindowsGatewayDataType), xPathNodeIteratorChild.Current.Value);
				else if (xPathNodeIteratorChild.Current.Name == "ConversionRules") ProcessXMLConversionRules(xPathNodeIteratorChild, dvConfig);
				else if (xPathNodeIteratorChild.Current.Name == "DestinationDataValueIdentifiers") ProcessXMLDataValueDestinationIds(xPathNodeIteratorChild, dvConfig);
			}

			objConfig.DataValues.Add(dvConfig);
			return xPathNodeIteratorChild;
		}

		/// <summary>
		/// Processes the XML conversion rules.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="dvConfig">The data value configuration.</param>
		private static void ProcessXMLConversionRules(XPathNodeIterator xpi, DataValueConfiguration dvConfig)
		{
			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			if (xPathNodeIteratorChild.Current.Name == "ConversionRules")
			{
				XPathNodeIterator xPathNodeIteratorSubChild = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
				while (xPathNodeIteratorSubChild.MoveNext())
				{
					XPathNodeIterator xPathNodeIteratorDetails = xPathNodeIteratorSubChild.Current.SelectChildren(XPathNodeType.Element);

					ConversionRuleConfiguration convRuleConfig;
					if (xPathNodeIteratorSubChild.Current.HasAttributes)
					{

						string ruleConfigType = string.Empty;
						// The first attribute's value is taken as the rule type whatever its name,
						// such as the xsi:type attribute XmlSerializer writes for derived types.
						if (xPathNodeIteratorSubChild.Current.MoveToFirstAttribute())
						{
							ruleConfigType = xPathNodeIteratorSubChild.Current.Value;
							// Moves the navigator back from the attribute to the rule element.
							xPathNodeIteratorSubChild.Current.MoveToParent();
						}

						// A missing or unrecognised type name falls back to the base
						// ConversionRuleConfiguration.
						if (ruleConfigType.Equals(typeof(ValueToStateRuleConfiguration).Name)) convRuleConfig = new ValueToStateRuleConfiguration();
						else if (ruleConfigType.Equals(typeof(StateToValueRuleConfiguration).Name)) convRuleConfig = new StateToValueRuleConfiguration();
						else convRuleConfig = new ConversionRuleConfiguration();
					}
					else convRuleConfig = new ConversionRuleConfiguration();

					while (xPathNodeIteratorDetails.MoveNext())
					{
						if (xPathNodeIteratorDetails.Current.Name == "Operator") convRuleConfig.Operator = (EConversionRuleOperator)Enum.Parse(typeof(EConversionRuleOperator), xPathNodeIteratorDetails.Current.Value);
						// Invariant culture makes "1.5" parse the same on every locale, matching
						// XmlSerializer output.
						if (xPathNodeIteratorDetails.Current.Name == "ConversionArgument") convRuleConfig.ConversionArgument = double.Parse(xPathNodeIteratorDetails.Current.Value, System.Globalization.CultureInfo.InvariantCulture);
						if (xPathNodeIteratorDetails.Current.Name == "Conditions") ProcessXMLConversionConditions(xPathNodeIteratorDetails, convRuleConfig);

						// NewState is accepted only on a ValueToStateRuleConfiguration and
						// NewValue only on a StateToValueRuleConfiguration. On any other rule type
						// the cast throws InvalidCastException and deserialization fails.
						if (xPathNodeIteratorDetails.Current.Name == "NewState") ((ValueToStateRuleConfiguration)convRuleConfig).NewState = (EDataValueState)Enum.Parse(typeof(EDataValueState), xPathNodeIteratorDetails.Current.Value);
						if (xPathNodeIteratorDetails.Current.Name == "NewValue") ((StateToValueRuleConfiguration)convRuleConfig).NewValue = xPathNodeIteratorDetails.Current.Value;
					}

					dvConfig.ConversionRules.Add(convRuleConfig);
				}
			}
		}

		/// <summary>
		/// Processes the XML conversion conditions.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="conversionRuleConfig">The conversion rule configuration.</param>
		private static void ProcessXMLConversionConditions(XPathNodeIterator xpi, ConversionRuleConfiguration conversionRuleConfig)
		{
			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			while (xPathNodeIteratorChild.MoveNext())
			{
				ConversionConditionConfiguration convCondConfig = new ConversionConditionConfiguration();
				XPathNodeIterator xPathNodeIteratorSubChild = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
				while (xPathNodeIteratorSubChild.MoveNext())
				{
					// Conditions start with default values, and any element missing from the XML
					// leaves its field at that default.
					if (xPathNodeIteratorSubChild.Current.Name == "Condition") convCondConfig.Condition = (EConversionRuleCondition)Enum.Parse(typeof(EConversionRuleCondition), xPathNodeIteratorSubChild.Current.Value);
					if (xPathNodeIteratorSubChild.Current.Name == "ConversionRuleConditionArgument") convCondConfig.ConversionRuleConditionArgument = double.Parse(xPathNodeIteratorSubChild.Current.Value, System.Globalization.CultureInfo.InvariantCulture);
				}

				conversionRuleConfig.Conditions.Add(convCondConfig);
			}
		}

		/// <summary>
		/// Processes the XML object config.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="deviceConfig">The device configuration.</param>
		private static void ProcessXMLObjectConfig(XPathNodeIterator xpi, DeviceConfiguration deviceConfig)
		{
			ObjectConfiguration objConfig = new ObjectConfiguration();

			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			while (xPathNodeIteratorChild.MoveNext())
			{
				if (xPathNodeIteratorChild.Current.Name == "Identifier") objConfig.Identifier = xPathNodeIteratorChild.Current.Value;
				else if (xPathNodeIteratorChild.Current.Name == "Name") objConfig.Name = xPathNodeIteratorChild.Current.Value;
				else if (xPathNodeIteratorChild.Current.Name == "DataValues")
				{
					XPathNodeIterator xPathNodeIteratorDataValueConf = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
					while (xPathNodeIteratorDataValueConf.MoveNext())
					{
						if (xPathNodeIteratorDataValueConf.Current.Name == "DataValueConfiguration") ProcessXMLDataValueConfig(xPathNodeIteratorDataValueConf, objConfig);
					}
				}
			}

			deviceConfig.Objects.Add(objConfig);
		}

		/// <summary>
		/// Processes the XML device config.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="protConfig">The protocol configuration.</param>
		private static void ProcessXMLDeviceConfig(XPathNodeIterator xpi, ProtocolConfiguration protConfig)
		{
			DeviceConfiguration deviceConfig = new DeviceConfiguration();

			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			while (xPathNodeIteratorChild.MoveNext())
			{
				if (xPathNodeIteratorChild.Current.Name == "Identifier") deviceConfig.Identifier = xPathNodeIteratorChild.Current.Value;
				else if (xPathNodeIteratorChild.Current.Name == "Name") deviceConfig.Name = xPathNodeIteratorChild.Current.Value;
				else if (xPathNodeIteratorChild.Current.Name == "Objects")
				{
					XPathNodeIterator xPathNodeIteratorObjConf = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
					while (xPathNodeIteratorObjConf.MoveNext())
					{
						if (xPathNodeIteratorObjConf.Current.Name == "ObjectConfiguration") ProcessXMLObjectConfig(xPathNodeIteratorObjConf, deviceConfig);
					}
				}
			}

			protConfig.Devices.Add(deviceConfig);
		}

		/// <summary>
		/// Processes the XML protocol config.
		/// </summary>
		/// <param name="xpi">The XPath node iterator.</param>
		/// <param name="channelConfig">The channel configuration.</param>
		/// <returns></returns>
		private static ProtocolConfiguration ProcessXMLProtocolConfig(XPathNodeIterator xpi, ChannelConfiguration channelConfig)
		{
			ProtocolConfiguration protConfig = new ProtocolConfiguration();

			XPathNodeIterator xPathNodeIteratorChild = xpi.Current.SelectChildren(XPathNodeType.Element);
			while (xPathNodeIteratorChild.MoveNext())
			{
				if (xPathNodeIteratorChild.Current.Name == "Guid") protConfig.Guid = Guid.Parse(xPathNodeIteratorChild.Current.Value);
				else if (xPathNodeIteratorChild.Current.Name == "ProtocolType") protConfig.ProtocolType = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), xPathNodeIteratorChild.Current.Value);
				else if (xPathNodeIteratorChild.Current.Name == "ProtocolSettings")
				{
					XPathNodeIterator xPathNodeIteratorProtSettings = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
					while (xPathNodeIteratorProtSettings.MoveNext())
					{
						if (xPathNodeIteratorProtSettings.Current.Name == "ProtocolSetting")
						{
							ProtocolSetting protSetting = new ProtocolSetting();

							XPathNodeIterator xPathNodeIteratorSetting = xPathNodeIteratorProtSettings.Current.SelectChildren(XPathNodeType.Element);
							while (xPathNodeIteratorSetting.MoveNext())
							{
								if (xPathNodeIteratorSetting.Current.Name == "Key") protSetting.Key = xPathNodeIteratorSetting.Current.Value;
								else if (xPathNodeIteratorSetting.Current.Name == "Value")
								{
									// Key must come before Value in the XML. If Key is not yet
									// set, none of the comparisons match and the value stays a
									// string. The listed keys are stored as int using int.Parse
									// with the current culture.
									if ((string)protSetting.Key == ProtocolSetting.BACnetClientDeviceId || (string)protSetting.Key == ProtocolSetting.MaxAPDULength || (string)protSetting.Key == ProtocolSetting.MaxSegmentsAccepted || (string)protSetting.Key == ProtocolSetting.APDUSegmentTimeout || (string)protSetting.Key == ProtocolSetting.APDUTimeout || (string)protSetting.Key == ProtocolSetting.NumberOfAPDURetries || (string)protSetting.Key == ProtocolSetting.WindowSize)
									{
										protSetting.Value = int.Parse(xPathNodeIteratorSetting.Current.Value);
									}
									else protSetting.Value = xPathNodeIteratorSetting.Current.Value;
								}
							}

							protConfig.ProtocolSettings.Add(protSetting);
						}
					}
				}
				else if (xPathNodeIteratorChild.Current.Name == "Devices")
				{
					XPathNodeIterator xPathNodeIteratorDevConf = xPathNodeIteratorChild.Current.SelectChildren(XPathNodeType.Element);
					while (xPathNodeIteratorDevConf.MoveNext())
					{
						if (xPathNodeIteratorDevConf.Current.Name == "DeviceConfiguration") ProcessXMLDeviceConfig(xPathNodeIteratorDevConf, protConfig);
					}
				}
			}

			return protConfig;
		}

		/// <summary>
		/// Clones the current instance of the channel configuration.
		/// </summary>
		/// <returns>A clone of teh current configuration instance.</returns>
		public ChannelConfiguration Clone()
		{
			// The clone keeps the same Guids, so it has the same identity as the original.
			// ProtocolSettings lists are shared by reference, not copied.
			ChannelConfiguration configCopy = new ChannelConfiguration();
			configCopy.Guid = this.Guid;

			foreach (ProtocolConfiguration s in this.SourceProtocols)
			{
				ProtocolConfiguration p = new ProtocolConfiguration();
				p.Guid = s.Guid;
				p.ProtocolSettings = s.ProtocolSettings;
				p.ProtocolType = s.ProtocolType;
				// Source and destination devices are cloned with different CloneDevices flags.
				p.Devices = s.CloneDevices(false, true);
				configCopy.SourceProtocols.Add(p);
			}
			foreach (ProtocolConfiguration d in this.DestinationProtocols)
			{
				ProtocolConfiguration p = new ProtocolConfiguration();
				p.Guid = d.Guid;
				p.ProtocolSettings = d.ProtocolSettings;
				p.ProtocolType = d.ProtocolType;
				p.Devices = d.CloneDevices(false, false);
				configCopy.DestinationProtocols.Add(p);
			}

			return configCopy;
		}
		#endregion Methodss
	}
	#endregion Gateway Configuration Settings
}
