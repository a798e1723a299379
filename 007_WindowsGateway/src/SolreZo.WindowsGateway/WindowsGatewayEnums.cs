/*
 * Enumerations shared across the gateway for license kinds, conversion-rule conditions and
 * operators, data value and device states, data types, CSV separators, log levels, sort orders and
 * protocol kinds.
 */
using System;

namespace SolreZo.WindowsGateway
{
    public enum LicenseType
    {
        Copyminder,
        Sentinel
    }

    public enum EConversionRuleCondition
    {
        Greater,
        Smaller,
        GreaterOrEqual,
        SmallerOrEqual,
        Equals,
        Invalid
    }

    public enum EConversionRuleOperator
    {
        Add,
        Multiply,
        Set
    }

    /// <summary>
    /// Undefined is -1, so Valid is 0 and the default value of this enum.
    /// </summary>
    public enum EDataValueState
    {
        Undefined = -1,
        Valid,
        NotValid,
        WriteDenied
    }

    public enum EDeviceState
    {
        Undefined = -1,
        Good,
        Error
    }

    public enum EAvailableFeatures
    {
        /// <summary>
        /// BACnet2OPC and Settings share the value 2, so they are equal as values and cannot be
        /// told apart once stored.
        /// </summary>
        BACnet2OPC = 2,
        Settings = 2,
        SettingsTwoChannels = 3
    }

    /// <summary>
    /// Values 0 to 29 follow the OPC UA built-in data type numbering, so a number from that range
    /// maps directly to a member.
    /// </summary>
    public enum EWindowsGatewayDataType
    {
        Null = 0,
        Boolean = 1,
        SByte = 2,
        Byte = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        UInt32 = 7,
        Int64 = 8,
        UInt64 = 9,
        Float = 10,
        Double = 11,
        String = 12,
        DateTime = 13,
        Guid = 14,
        ByteString = 15,
        XmlElement = 16,
        NodeId = 17,
        ExpandedNodeId = 18,
        StatusCode = 19,
        QualifiedName = 20,
        LocalizedText = 21,
        ExtensionObject = 22,
        DataValue = 23,
        Variant = 24,
        DiagnosticInfo = 25,
        Number = 26,
        Integer = 27,
        UInteger = 28,
        Enumeration = 29,
    }

    public enum ECSVSeparator
    {
        Semicolon,
        Comma,
        Tab
    }

    public enum LogLevel
    {
        Debug,
        Normal,
        Error
    }

    public enum ESortOrder
    {
        Name,
        Instance
    }

    /// <summary>
    /// Undefined is -1 and the protocol kinds run from 0 to 5, so the default value 0 is
    /// BACnetClient.
    /// </summary>
    public enum EWindowsGatewayProtocol
    {
        Undefined = -1,
        BACnetClient = 0,
        BACnetServer = 1,
        OPCUAClient = 2,
        OPCUAServer = 3,
        OPCDAClient = 4,
        OPCDAServer = 5
    }
}
