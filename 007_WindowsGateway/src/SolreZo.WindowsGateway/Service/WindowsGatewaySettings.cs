/*
 * Holds the gateway's global settings and persists them as XML in SettingsFile. Deserialize
 * creates and saves a default file if none exists, and otherwise loads the file through
 * XmlSerializer. Every save goes through SerializeToXML, which clears Changed. CreatePattern and
 * AddActiveConfiguration change the in-memory lists, but only AddActiveConfiguration writes to
 * disk right away. The companion classes at the end are the serializable pieces of these settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace SolreZo.WindowsGateway
{
  [Serializable]
  public class WindowsGatewaySettings
  {
    /// <summary>
    /// Configuration paths; AddActiveConfiguration keeps them unique with case-sensitive string
    /// comparison.
    /// </summary>
    public List<String> ActiveConfigurations = new List<string>();

    /// <summary>
    /// A changed flag that is not serialized
    /// </summary>
    [XmlIgnore]
    public bool Changed;

    public string Loglevel;

    /// <summary>
    /// global Port for Http communication
    /// </summary>
    public int HTTPPort;

    public BACnetClientSettings BACnetClientSettings = new BACnetClientSettings();

    public bool AutostartCommunication;

    /// <summary>
    /// Defined pattern for configuration of opc servers
    /// </summary>
    public List<ObjectConfigurationPattern> ObjectConfigurationPatterns = new List<ObjectConfigurationPattern>();
    public List<DataValueConfigurationPattern> DataValueConfigurationPatterns = new List<DataValueConfigurationPattern>();

    /// <summary>
    /// Pattern for Conversion from opc nodes to BACnet objects.
    /// </summary>
    public List<OPC2BACnetPatternCondition> OPC2BACnetPatterns = new List<OPC2BACnetPatternCondition>();

    public ESortOrder SortOrder;

    public ECSVSeparator CSVSeparator;

    /// <summary>
    /// A static initializer builds this path once, from WindowsGateway.ApplicationDataPath, when
    /// the class is first used.
    /// </summary>
    public static string SettingsFile = Path.Combine(WindowsGateway.ApplicationDataPath, "WindowsGatewaySettings.xml");

    #region Serialization

    /// <summary>
    /// Deserializes the Settings from a saved file
    /// </summary>
    public static WindowsGatewaySettings Deserialize()
    {
      // On the first run there is no file, so the default object is written out and a later call
      // finds the file and loads it instead.
      if (!File.Exists(SettingsFile))
      {
        WindowsGatewaySettings settings = new WindowsGatewaySettings();

        //Defaults before first save
        settings.HTTPPort = 9000;
        // These are the only explicit defaults; the other fields keep their initializers or type
        // defaults.
        settings.Loglevel = "Normal";
        
        Serialize(settings, SettingsFile);
        return settings;
      }

      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(SettingsFile);
        return Deserialize(doc);
      }
      catch (Exception e)
      {
        // Errors from Deserialize(doc) are already ApplicationExceptions, so they arrive here
        // wrapped a second time.
        throw new ApplicationException("Deserialization Error", e);
      }
    }
    /// <summary>
    /// Deserializes the object from a xmlstring
    /// </summary>
    public static WindowsGatewaySettings Deserialize(System.Xml.XmlDocument xmlDocument)
    {
      if (xmlDocument == null)
        throw new ArgumentNullException();

      try
      {
        // The document is turned back into a string so XmlSerializer can read it through a text
        // reader.
        string outer = xmlDocument.OuterXml;
        using (StringReader sr = new StringReader(outer))
        {
          XmlSerializer xmlSerializer = new XmlSerializer(typeof(WindowsGatewaySettings));

          using (XmlReader xml = new XmlTextReader(sr))
          {
            WindowsGatewaySettings settings = (WindowsGatewaySettings)xmlSerializer.Deserialize(xml);
            xml.Close();

            sr.Close();

            return settings;
          }
        }
      }
      catch (Exception e)
      {
        throw new ApplicationException("Deserialization Error", e);
      }
    }

    public static void Serialize(WindowsGatewaySettings settings, string filepath)
    {
      XmlDocument doc = SerializeToXML(settings);
      // If settings is null, SerializeToXML returns null and this Save throws a
      // NullReferenceException.
      doc.Save(filepath);
    }

    public static void Serialize(XmlDocument xmlDocument)
    {
      // A null document is ignored, whereas Deserialize(XmlDocument) throws for null.
      if (xmlDocument == null)
        return;

      try
      {
        xmlDocument.Save(SettingsFile);
      }
      catch (Exception e)
      {
        throw new ApplicationException("Serialization Error", e);
      }
    }

    public static XmlDocument SerializeToXML(WindowsGatewaySettings settings)
    {
      if (settings == null)
        return null;

      // Changed is cleared before the serializer runs, so it stays false even if serialization
      // then fails; it is never part of the XML because of XmlIgnore.
      settings.Changed = false;

      try
      {
        XmlDocument doc = new XmlDocument();

        XmlSerializer xmlSerializer = new XmlSerializer(settings.GetType());

        using (MemoryStream memoryStream = new MemoryStream())
        {
          xmlSerializer.Serialize(memoryStream, settings);
          // The stream must be rewound, or Load would start reading at the end of the written
          // data.
          memoryStream.Position = 0;

          doc.Load(memoryStream);
          memoryStream.Close();

          return doc;
        }
      }
      catch (Exception e)
      {
        throw new ApplicationException("Serialization Error", e);
      }
    }

    #endregion

    /// <summary>
    /// Each call adds a new object pattern, even when an equal one already exists. Only writable
    /// properties that have no pattern yet, matched by exact string, get a data value pattern. For
    /// example, with writable ["PROP_PRESENT_VALUE"] on an empty list, one pattern is added with
    /// priority 16 and the default rule.
    /// </summary>
    public void CreatePattern(string objectType, List<string> properties, List<string> writableProperties, string protocolType)
    {
      ObjectConfigurationPattern pattern = new ObjectConfigurationPattern
      {
        ObjectType = objectType
      };
      pattern.DataValueTypes.AddRange(properties);
      pattern.ProtocolType = protocolType;
      ObjectConfigurationPatterns.Add(pattern);

      //add other properties
      foreach(string property in writableProperties)
      {
        if (DataValueConfigurationPatterns.FirstOrDefault(d => d.DataValueType.Equals(property)) == null)
        {
          DataValueConfigurationPattern dataValuePattern = new DataValueConfigurationPattern();
          dataValuePattern.DataValueType = property;
          dataValuePattern.IsWritableFromDestination = false;
          // New data value patterns start as not writable from the destination, with write
          // priority 16.
          dataValuePattern.WritePriority = 16;

          // The default rule has one condition (equals 1.0) and the Set operator with argument
          // 1.0.
          if(property.Equals("PROP_PRESENT_VALUE"))
          { //add deafault conversion rule configuration
            ConversionConditionConfiguration c = new ConversionConditionConfiguration();
            c.Condition = EConversionRuleCondition.Equals;
            c.ConversionRuleConditionArgument = 1.0;

            ConversionRuleConfiguration r = new ConversionRuleConfiguration();
            r.Operator = EConversionRuleOperator.Set;
            r.ConversionArgument = 1.0;
            r.Conditions.Add(c);

            dataValuePattern.ConversionRuleConfigurations.Add(r);
          }
          DataValueConfigurationPatterns.Add(dataValuePattern);
        }
      }
    }

    /// <summary>
    /// A duplicate path returns false without saving. A new path is added and the whole settings
    /// object is written to SettingsFile at once.
    /// </summary>
    public bool AddActiveConfiguration(string configurationPath)
    {
      if(!ActiveConfigurations.Contains(configurationPath))
      {
        ActiveConfigurations.Add(configurationPath);
        Serialize(this, SettingsFile);
        return true;
      }
      return false;
    }
    
  }

  [Serializable]
  public class BACnetClientSettings
  {
    /// <summary>
    /// Device search defaults: enabled, not permanent, a 2-minute interval, a 10-second length, and
    /// a global broadcast WhoIs.
    /// </summary>
    public bool EnableDeviceSearch = true;
    public bool EnablePermanentDeviceSearch = false;

    public int DeviceSearchIntervalInMinutes = 2;
    public int DeviceSearchLengthInSeconds = 10;

    public bool OPCNodeNamesFromObjectNames = false;

    public bool OPCNodeIDsNumeric = false;

    public bool UseGlobalBcastWhoIs = true;
  }

  [Serializable]
  public class ObjectConfigurationPattern
  {
    public string ProtocolType;
    public string ObjectType;
    public List<string> DataValueTypes = new List<string>();
  }

  [Serializable]
  public class DataValueConfigurationPattern
  {
    public string DataValueType;
    public bool IsWritableFromDestination;
    public int WritePriority;
    public List<ConversionRuleConfiguration> ConversionRuleConfigurations = new List<ConversionRuleConfiguration>();
  }

  /// <summary>
  /// XmlInclude lets XmlSerializer read and write the two subclasses inside OPC2BACnetPatterns,
  /// tagging each element with its concrete type.
  /// </summary>
  [Serializable]
  [XmlInclude(typeof(GeneratedObjectIdRangeCondition)), XmlInclude(typeof(NodeNameCondition))]
  public class OPC2BACnetPatternCondition
  {
    public string Name;
  }

  [Serializable]
  public class GeneratedObjectIdRangeCondition : OPC2BACnetPatternCondition
  {
    public int From;
    public int To;
  }

  [Serializable]
  public class NodeNameCondition : OPC2BACnetPatternCondition
  {
    public string OPCName;
    public bool CreateObject;
    public string ObjectType;
    public string PropertyAssignment;
  }  
}
