/*
 * Per-user application settings with defaults, read and written through the
 * ApplicationSettingsBase indexer by property name. The single Default instance is wrapped by
 * Synchronized for use across threads. The settings cover the gateway HTTP address and port, the
 * last configuration paths, the device search range, the BACnet write priority, window size and
 * state, culture, and the COV view update interval.
 */
using System.Configuration;

namespace WindowsGatewayAdmin.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("localhost")]
        public string HTTTPServerAddress { get { return (string)this["HTTTPServerAddress"]; } set { this["HTTTPServerAddress"] = value; } }

        [UserScopedSetting, DefaultSettingValue("9000")]
        public string HTTTPServerPort { get { return (string)this["HTTTPServerPort"]; } set { this["HTTTPServerPort"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastConfigurationPath { get { return (string)this["LastConfigurationPath"]; } set { this["LastConfigurationPath"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastWorkingConfiguration { get { return (string)this["LastWorkingConfiguration"]; } set { this["LastWorkingConfiguration"] = value; } }

        [UserScopedSetting, DefaultSettingValue("Name")]
        public string SortOrder { get { return (string)this["SortOrder"]; } set { this["SortOrder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public uint SearchFrom { get { return (uint)this["SearchFrom"]; } set { this["SearchFrom"] = value; } }

        /// <summary>
        /// Together with SearchFrom, this gives a default range of 0 to 4194302, the same upper
        /// bound DeviceSearchWindow sends for a full search.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("4194302")]
        public uint SearchTo { get { return (uint)this["SearchTo"]; } set { this["SearchTo"] = value; } }

        /// <summary>
        /// When handed to DeviceSearchWindow, True makes it send the full range and ignore
        /// SearchFrom and SearchTo.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SearchAll { get { return (bool)this["SearchAll"]; } set { this["SearchAll"] = value; } }

        [UserScopedSetting, DefaultSettingValue("16")]
        public uint BACnetWritePrio { get { return (uint)this["BACnetWritePrio"]; } set { this["BACnetWritePrio"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string WindowState { get { return (string)this["WindowState"]; } set { this["WindowState"] = value; } }

        /// <summary>
        /// Height defaults to 800 and Width to 1200, and both are stored as ints.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("800")]
        public int Height { get { return (int)this["Height"]; } set { this["Height"] = value; } }

        [UserScopedSetting, DefaultSettingValue("1200")]
        public int Width { get { return (int)this["Width"]; } set { this["Width"] = value; } }

        [UserScopedSetting, DefaultSettingValue("en-US")]
        public string Culture { get { return (string)this["Culture"]; } set { this["Culture"] = value; } }

        [UserScopedSetting, DefaultSettingValue("5000")]
        public int COVViewUpdateInterval { get { return (int)this["COVViewUpdateInterval"]; } set { this["COVViewUpdateInterval"] = value; } }
    }
}
