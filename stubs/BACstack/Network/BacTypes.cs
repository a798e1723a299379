// Stand-in for the BACnet/IP network behind the native BACnet stack: values, identifiers and result shapes of the simulated network.
using System;
using System.Collections.Generic;

namespace BACstack.Network
{
    public static class BacTag
    {
        public const int Null = 0;
        public const int Boolean = 1;
        public const int Unsigned = 2;
        public const int Signed = 3;
        public const int Real = 4;
        public const int Double = 5;
        public const int OctetString = 6;
        public const int CharacterString = 7;
        public const int BitString = 8;
        public const int Enumerated = 9;
        public const int Date = 10;
        public const int Time = 11;
        public const int ObjectId = 12;
        public const int DateTime = 100;
        public const int TimeStamp = 101;
    }

    public static class ObjType
    {
        public const int AnalogInput = 0;
        public const int AnalogOutput = 1;
        public const int AnalogValue = 2;
        public const int BinaryInput = 3;
        public const int BinaryOutput = 4;
        public const int BinaryValue = 5;
        public const int Device = 8;
        public const int File = 10;
        public const int MultiStateInput = 13;
        public const int MultiStateOutput = 14;
        public const int MultiStateValue = 19;
    }

    public static class PropId
    {
        public const int AckedTransitions = 0;
        public const int ActiveText = 4;
        public const int All = 8;
        public const int ApduSegmentTimeout = 10;
        public const int ApduTimeout = 11;
        public const int ApplicationSoftwareVersion = 12;
        public const int Archive = 13;
        public const int NotificationClass = 17;
        public const int CovIncrement = 22;
        public const int DaylightSavingsStatus = 24;
        public const int Deadband = 25;
        public const int Description = 28;
        public const int DeviceAddressBinding = 30;
        public const int EventEnable = 35;
        public const int EventState = 36;
        public const int FileAccessMethod = 41;
        public const int FileSize = 42;
        public const int FileType = 43;
        public const int FirmwareRevision = 44;
        public const int HighLimit = 45;
        public const int InactiveText = 46;
        public const int LimitEnable = 52;
        public const int LocalDate = 56;
        public const int LocalTime = 57;
        public const int Location = 58;
        public const int LowLimit = 59;
        public const int MaxApduLengthAccepted = 62;
        public const int MaxPresValue = 65;
        public const int MinPresValue = 69;
        public const int ModelName = 70;
        public const int ModificationDate = 71;
        public const int NotifyType = 72;
        public const int NumberOfApduRetries = 73;
        public const int NumberOfStates = 74;
        public const int ObjectIdentifier = 75;
        public const int ObjectList = 76;
        public const int ObjectName = 77;
        public const int ObjectType = 79;
        public const int Optional = 80;
        public const int OutOfService = 81;
        public const int Polarity = 84;
        public const int PresentValue = 85;
        public const int PriorityArray = 87;
        public const int ProtocolObjectTypesSupported = 96;
        public const int ProtocolServicesSupported = 97;
        public const int ProtocolVersion = 98;
        public const int ReadOnly = 99;
        public const int Reliability = 103;
        public const int RelinquishDefault = 104;
        public const int Required = 105;
        public const int SegmentationSupported = 107;
        public const int StateText = 110;
        public const int StatusFlags = 111;
        public const int SystemStatus = 112;
        public const int TimeDelay = 113;
        public const int Units = 117;
        public const int UtcOffset = 119;
        public const int VendorIdentifier = 120;
        public const int VendorName = 121;
        public const int EventTimeStamps = 130;
        public const int ProtocolRevision = 139;
        public const int BackupFailureTimeout = 153;
        public const int ConfigurationFiles = 154;
        public const int DatabaseRevision = 155;
        public const int LastRestoreTime = 157;
        public const int MaxSegmentsAccepted = 167;
        public const int LastRestartReason = 196;
        public const int TimeOfDeviceRestart = 203;
        public const int PropertyList = 371;
    }

    public static class ErrClass
    {
        public const int Device = 0;
        public const int Object = 1;
        public const int Property = 2;
        public const int Security = 4;
        public const int Services = 5;
        public const int Communication = 7;
    }

    public static class ErrCode
    {
        public const int Other = 0;
        public const int ConfigurationInProgress = 2;
        public const int DynamicCreationNotSupported = 4;
        public const int FileAccessDenied = 5;
        public const int InconsistentParameters = 7;
        public const int InvalidDataType = 9;
        public const int InvalidFileAccessMethod = 10;
        public const int InvalidFileStartPosition = 11;
        public const int InvalidTimeStamp = 14;
        public const int ObjectDeletionNotPermitted = 23;
        public const int ObjectIdentifierAlreadyExists = 24;
        public const int PasswordFailure = 26;
        public const int ServiceRequestDenied = 29;
        public const int Timeout = 30;
        public const int UnknownObject = 31;
        public const int UnknownProperty = 32;
        public const int UnsupportedObjectType = 36;
        public const int ValueOutOfRange = 37;
        public const int WriteAccessDenied = 40;
        public const int InvalidArrayIndex = 42;
        public const int OptionalFunctionalityNotSupported = 45;
        public const int InvalidConfigurationData = 46;
        public const int DuplicateName = 48;
        public const int PropertyIsNotAnArray = 50;
        public const int ParameterOutOfRange = 80;
    }

    public static class EvState
    {
        public const int Normal = 0;
        public const int Fault = 1;
        public const int HighLimit = 3;
        public const int LowLimit = 4;
    }

    public static class BvlcResult
    {
        public const int NoAnswer = -1;
        public const int Successful = 0x00;
        public const int WriteBdtNak = 0x10;
        public const int ReadBdtNak = 0x20;
        public const int ReadFdtNak = 0x40;
        public const int DeleteFdtEntryNak = 0x50;
    }

    public struct BacObjectId : IEquatable<BacObjectId>, IComparable<BacObjectId>
    {
        public int Type;
        public uint Instance;

        public BacObjectId(int type, uint instance)
        {
            Type = type;
            Instance = instance;
        }

        public bool Equals(BacObjectId other) { return Type == other.Type && Instance == other.Instance; }
        public override bool Equals(object obj) { return obj is BacObjectId && Equals((BacObjectId)obj); }
        public override int GetHashCode() { return (Type << 22) ^ (int)Instance; }
        public int CompareTo(BacObjectId other) { return Type != other.Type ? Type.CompareTo(other.Type) : Instance.CompareTo(other.Instance); }
        public override string ToString() { return Type + ":" + Instance; }
    }

    public sealed class BacValue
    {
        public static readonly BacValue Null = new BacValue(BacTag.Null, null);

        public BacValue(int tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        public int Tag { get; private set; }
        public object Value { get; private set; }

        public static BacValue Boolean(bool value) { return new BacValue(BacTag.Boolean, value); }
        public static BacValue Unsigned(uint value) { return new BacValue(BacTag.Unsigned, value); }
        public static BacValue Real(float value) { return new BacValue(BacTag.Real, value); }
        public static BacValue Enumerated(uint value) { return new BacValue(BacTag.Enumerated, value); }
        public static BacValue CharString(string value) { return new BacValue(BacTag.CharacterString, value ?? string.Empty); }
        public static BacValue ObjectId(int type, uint instance) { return new BacValue(BacTag.ObjectId, new BacObjectId(type, instance)); }
        public static BacValue BitString(params bool[] bits) { return new BacValue(BacTag.BitString, bits); }
        public static BacValue TimeStamp(DateTime value) { return new BacValue(BacTag.TimeStamp, value); }

        public bool ValueEquals(BacValue other)
        {
            if (other == null || Tag != other.Tag)
                return false;
            if (Value is bool[] && other.Value is bool[])
            {
                bool[] a = (bool[])Value, b = (bool[])other.Value;
                if (a.Length != b.Length)
                    return false;
                for (int i = 0; i < a.Length; i++)
                    if (a[i] != b[i])
                        return false;
                return true;
            }
            return Equals(Value, other.Value);
        }

        public override string ToString() { return Tag + ":" + Value; }
    }

    public sealed class PropertyValue
    {
        public int PropertyId { get; set; }
        public int ArrayIndex { get; set; }
        public BacValue[] Values { get; set; }
    }

    public sealed class BacError
    {
        public static readonly BacError NoResponseError = new BacError(ErrClass.Communication, ErrCode.Timeout) { NoResponse = true };

        public BacError(int errorClass, int errorCode)
        {
            ErrorClass = errorClass;
            ErrorCode = errorCode;
        }

        public int ErrorClass { get; private set; }
        public int ErrorCode { get; private set; }
        public bool NoResponse { get; private set; }

        public override string ToString() { return NoResponse ? "no response" : ErrorClass + "/" + ErrorCode; }
    }

    public sealed class DeviceInfo
    {
        public uint Instance { get; set; }
        public uint MaxApdu { get; set; }
        public int Segmentation { get; set; }
        public uint VendorId { get; set; }
        public byte[] Mac { get; set; }
    }

    public sealed class IHaveInfo
    {
        public DeviceInfo Device { get; set; }
        public BacObjectId ObjectId { get; set; }
        public string ObjectName { get; set; }
    }

    public sealed class PropertyReference
    {
        public PropertyReference(int propertyId, int arrayIndex = -1)
        {
            PropertyId = propertyId;
            ArrayIndex = arrayIndex;
        }

        public int PropertyId { get; set; }
        public int ArrayIndex { get; set; }
    }

    public sealed class ReadAccessSpec
    {
        public BacObjectId ObjectId { get; set; }
        public IList<PropertyReference> Properties { get; set; }
    }

    public sealed class ReadAccessResult
    {
        public BacObjectId ObjectId { get; set; }
        public int PropertyId { get; set; }
        public int ArrayIndex { get; set; }
        public PropertyValue Value { get; set; }
        public BacError Error { get; set; }
    }

    public sealed class WriteAccessSpec
    {
        public WriteAccessSpec() { ArrayIndex = -1; }

        public BacObjectId ObjectId { get; set; }
        public int PropertyId { get; set; }
        public int ArrayIndex { get; set; }
        public int Priority { get; set; }
        public BacValue Value { get; set; }
    }

    public sealed class CovNotification
    {
        public uint ProcessId { get; set; }
        public uint InitiatingDevice { get; set; }
        public BacObjectId MonitoredObject { get; set; }
        public uint TimeRemaining { get; set; }
        public bool Confirmed { get; set; }
        public IList<PropertyValue> Values { get; set; }
    }

    public sealed class EventNotification
    {
        public uint ProcessId { get; set; }
        public uint InitiatingDevice { get; set; }
        public BacObjectId EventObject { get; set; }
        public DateTime TimeStamp { get; set; }
        public uint NotificationClass { get; set; }
        public uint Priority { get; set; }
        public int EventType { get; set; }
        public string MessageText { get; set; }
        public int NotifyType { get; set; }
        public bool AckRequired { get; set; }
        public int FromState { get; set; }
        public int ToState { get; set; }
        public bool Confirmed { get; set; }
        public float ExceedingValue { get; set; }
        public bool[] StatusFlags { get; set; }
    }

    public sealed class EventSummary
    {
        public BacObjectId ObjectId { get; set; }
        public int EventState { get; set; }
        public bool[] AckedTransitions { get; set; }
        public DateTime[] EventTimeStamps { get; set; }
        public int NotifyType { get; set; }
        public bool[] EventEnable { get; set; }
        public uint[] EventPriorities { get; set; }
    }

    public sealed class AlarmSummary
    {
        public BacObjectId ObjectId { get; set; }
        public int AlarmState { get; set; }
        public bool[] AckedTransitions { get; set; }
    }

    public sealed class EnrollmentSummary
    {
        public BacObjectId ObjectId { get; set; }
        public int EventType { get; set; }
        public int EventState { get; set; }
        public uint Priority { get; set; }
        public uint NotificationClass { get; set; }
    }

    public sealed class BdtEntry
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Mask { get; set; }
    }

    public sealed class FdtEntry
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public ushort TimeToLive { get; set; }
        public ushort RemainingSeconds { get; set; }
    }
}
