/*
 * Defines the numeric codes of the BACnet library as enums: data type tags, status, error, reject
 * and abort codes, event and alarm states, date and schedule fields, service bits and the steps of
 * a backup or restore. Every member has an explicit value, so a number maps to a member by a plain
 * cast. A number with no member can still be cast, and its ToString then prints the digits instead
 * of a name. Two enums are flag sets in which each member owns one bit, so members are combined
 * with |.
 */
using System;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    /// <summary>
    /// Data type tags of the stack: the application tag number shifted by 4, constructed types from 256 on
    /// </summary>
    public enum eBACnetDataType
    {
        /// <summary>
        /// NULL is 0, so default(eBACnetDataType) and a zeroed field read as NULL, not as unset.
        /// </summary>
        BACNET_NULL = 0,
        BACNET_BOOLEAN = 16,
        BACNET_UNSIGNED_INTEGER = 32,
        BACNET_SIGNED_INTEGER = 48,
        /// <summary>
        /// An example of the shift: REAL is tag 4, and 4 &lt;&lt; 4 = 64. OBJECT_IDENTIFIER, at
        /// 192, is tag 12.
        /// </summary>
        BACNET_REAL = 64,
        BACNET_DOUBLE = 80,
        BACNET_OCTET_STRING = 96,
        BACNET_CHARACTER_STRING = 112,
        BACNET_BIT_STRING = 128,
        BACNET_ENUMERATED = 144,
        BACNET_DATE = 160,
        BACNET_TIME = 176,
        BACNET_OBJECT_IDENTIFIER = 192,
        /// <summary>
        /// From here on the values are no longer tag &lt;&lt; 4: 256 / 16 = 16 lies past the last
        /// primitive tag, 12.
        /// </summary>
        BACNET_PRIORITY_ARRAY = 256,
        BACNET_DATETIME = 258,
        BACNET_DATE_RANGE = 262,
        BACNET_WEEK_N_DAY = 263,
        BACNET_CALENDAR_ENTRY = 264,
        BACNET_SPECIAL_EVENT = 266,
        BACNET_RECIPIENT = 268,
        BACNET_DESTINATION = 270,
        BACNET_WEEKLY_SCHEDULE = 271,
        BACNET_TIMESTAMP = 272,
        BACNET_ADDRESS_BINDING = 274,
        BACNET_DEV_OBJ_PROP_REFERENCE = 275,
        BACNET_ACTION_LIST = 278,
        BACNET_DEV_OBJ_REFERENCE = 282,
        BACNET_RECIPIENT_PROCESS = 296,
        BACNET_VT_SESSION = 298,
        /// <summary>
        /// PROPRIETARY and EXTENDED lie above all constructed values.
        /// </summary>
        BACNET_PROPRIETARY = 513,
        BACNET_EXTENDED = 514
    }

    public enum eBACnetStatus
    {
        /// <summary>
        /// SUCCESS is the only zero value; every nonzero status names a kind of failure.
        /// </summary>
        SUCCESS = 0,
        SERVICE_ERROR = 1,
        ERROR_RESPONSE = 2,
        ABORT = 3,
        REJECT = 4,
        TIMEOUT = 5,
        DrvCantSend = 6
    }

    public enum eBACnetFailureType
    {
        Error = 0,
        Abort = 1,
        Reject = 2,
        /// <summary>
        /// _maxSize equals the number of members before it (0 to 2), so it can size an array
        /// indexed by this enum.
        /// </summary>
        _maxSize = 3
    }

    public enum eBACnetErrorClass
    {
        DEVICE = 0,
        OBJECT = 1,
        PROPERTY = 2,
        RESOURCES = 3,
        SECURITY = 4,
        SERVICES = 5,
        VT = 6,
        COMMUNICATION = 7
    }

    public enum eBACnetErrorCode
    {
        /// <summary>
        /// The values run from 0 to 50, except 33, which has no member; a cast from 33 prints as
        /// "33".
        /// </summary>
        OTHER = 0,
        AUTHENTICATION_FAILED = 1,
        CONFIGURATION_IN_PROGRESS = 2,
        DEVICE_BUSY = 3,
        DYNAMIC_CREATION_NOT_SUPPORTED = 4,
        FILE_ACCESS_DENIED = 5,
        INCOMPATIBLE_SECURITY_LEVELS = 6,
        INCONSISTENT_PARAMETERS = 7,
        INCONSISTENT_SELECTION_CRITERION = 8,
        INVALID_DATA_TYPE = 9,
        INVALID_FILE_ACCESS_METHOD = 10,
        INVALID_FILE_START_POSITION = 11,
        INVALID_OPERATOR_NAME = 12,
        INVALID_PARAMETER_DATA_TYPE = 13,
        INVALID_TIME_STAMP = 14,
        KEY_GENERATION_ERROR = 15,
        MISSING_REQUIRED_PARAMETER = 16,
        NO_OBJECTS_OF_SPECIFIED_TYPE = 17,
        NO_SPACE_FOR_OBJECT = 18,
        NO_SPACE_TO_ADD_LIST_ELEMENT = 19,
        NO_SPACE_TO_WRITE_PROPERTY = 20,
        NO_VT_SESSIONS_AVAILABLE = 21,
        PROPERTY_IS_NOT_A_LIST = 22,
        OBJECT_DELETION_NOT_PERMITTED = 23,
        OBJECT_IDENTIFIER_ALREADY_EXISTS = 24,
        OPERATIONAL_PROBLEM = 25,
        PASSWORD_FAILURE = 26,
        READ_ACCESS_DENIED = 27,
        SECURITY_NOT_SUPPORTED = 28,
        SERVICE_REQUEST_DENIED = 29,
        TIMEOUT = 30,
        UNKNOWN_OBJECT = 31,
        UNKNOWN_PROPERTY = 32,
        UNKNOWN_VT_CLASS = 34,
        UNKNOWN_VT_SESSION = 35,
        UNSUPPORTED_OBJECT_TYPE = 36,
        VALUE_OUT_OF_RANGE = 37,
        VT_SESSION_ALREADY_CLOSED = 38,
        VT_SESSION_TERMINATION_FAILURE = 39,
        WRITE_ACCESS_DENIED = 40,
        CHARACTER_SET_NOT_SUPPORTED = 41,
        INVALID_ARRAY_INDEX = 42,
        COV_SUBSCRIPTION_FAILED = 43,
        NOT_COV_PROPERTY = 44,
        OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED = 45,
        INVALID_CONFIGURATION_DATA = 46,
        DATATYPE_NOT_SUPPORTED = 47,
        DUPLICATE_NAME = 48,
        DUPLICATE_OBJECT_ID = 49,
        PROPERTY_IS_NOT_AN_ARRAY = 50
    }

    public enum eBACnetRejectReason
    {
        OTHER = 0,
        BUFFER_OVERFLOW = 1,
        INCONSISTENT_PARAMETERS = 2,
        INVALID_PARAMETER_DATA_TYPE = 3,
        INVALID_TAG = 4,
        MISSING_REQUIRED_PARAMETER = 5,
        PARAMETER_OUT_OF_RANGE = 6,
        TOO_MANY_ARGUMENTS = 7,
        UNDEFINED_ENUMERATION = 8,
        UNRECOGNIZED_SERVICE = 9
    }

    public enum eBACnetAbortReason
    {
        OTHER = 0,
        BUFFER_OVERFLOW = 1,
        INVALID_APDU_IN_THIS_STATE = 2,
        PREEMPTED_BY_HIGHER_PRIORITY_TASK = 3,
        SEGMENTATION_NOT_SUPPORTED = 4,
        SECURITY_ERROR = 5,
        INSUFFICIENT_SECURITY = 6,
        WINDOW_SIZE_OUT_OF_RANGE = 7,
        APPLICATION_EXCEEDED_REPLY_TIME = 8,
        OUT_OF_RESOURCES = 9,
        TSM_TIMEOUT = 10,
        APDU_TOO_LONG = 11
    }

    public enum eBACnetEventType
    {
        /// <summary>
        /// Values 7 and 12 have no member, and None is 20, above every named type, not 0.
        /// </summary>
        ChangeOfBitstring = 0,
        ChangeOfState = 1,
        ChangeOfValue = 2,
        CommandFailure = 3,
        FloatingLimit = 4,
        OutOfRange = 5,
        ComplexEventType = 6,
        ChangeOfLifeSafety = 8,
        Extended = 9,
        BufferReady = 10,
        UnsignedRange = 11,
        AccessEvent = 13,
        DoubleOutOfRange = 14,
        SignedOutOfRange = 15,
        UnsignedOutOfRange = 16,
        ChangeOfCharacterString = 17,
        ChangeOfStatusFlags = 18,
        ChangeOfReliability = 19,
        None = 20
    }

    public enum eBACnetFaultType
    {
        /// <summary>
        /// Here None is 0, unlike in eBACnetEventType, where it is 20.
        /// </summary>
        None = 0,
        FaultCharacterString = 1,
        FaultExtended = 2,
        FaultLifeSafety = 3,
        FaultState = 4,
        FaultStatusFlags = 5
    }

    public enum eBACnetEventState
    {
        /// <summary>
        /// NORMAL is 0, so a default event state reads as NORMAL.
        /// </summary>
        NORMAL = 0,
        FAULT = 1,
        OFFNORMAL = 2,
        HIGH_LIMIT = 3,
        LOW_LIMIT = 4,
        LIFE_SAFETY_ALARM = 5
    }

    public enum eBACnetNotifyType
    {
        ALARM = 0,
        EVENT = 1,
        ACK_NOTIFICATION = 2
    }

    public enum eBACnetSegmentation
    {
        /// <summary>
        /// Both is 0 and None is 3, so a default value means Both, not None.
        /// </summary>
        Both = 0,
        Transmit = 1,
        Receive = 2,
        None = 3
    }

    /// <summary>
    /// Each member owns one bit: MaxLength | Timeout = 0x06, and (mask &amp; Timeout) != 0 tests a
    /// single field. All eight bits fit in the low byte.
    /// </summary>
    [Flags]
    public enum eValidApduProperties : uint
    {
        None = 0,
        Segmentation = 0x01,
        MaxLength = 0x02,
        Timeout = 0x04,
        SegmentTimeout = 0x08,
        RetryCount = 0x10,
        MaxSegments = 0x20,
        WindowSize = 0x40,
        MaxSegmentsToSend = 0x80
    }

    [Flags]
    public enum eBACnetPropertyStructFlags : uint
    {
        None = 0,
        IsArray = 1u << 0,
        IsList = 1u << 1,
        IsConstructed = 1u << 2,
        HasConstArraySize = 1u << 3,
        IsOptional = 1u << 4,
        IsRequiredReadable = 1u << 5,
        IsRequiredWritable = 1u << 6,
        IsRequiredIntrinsic = 1u << 7,
        IsRequiredIntrinsicR13 = 1u << 8,
        IsRequiredCov = 1u << 9,
        IsRequiredCommandable = 1u << 10,
        HasVariableSize = 1u << 11,
        Readable = 1u << 12,
        Writable = 1u << 13,
        Required = 1u << 14,
        WriteAccessGroup = 1u << 15,
        TriStateBool = 1u << 16,
        LogBuffer = 1u << 17,
        AddListElement = 1u << 18,
        RemoveListElement = 1u << 19,
        FilesRequired = 1u << 20,
        InitializedNode = 1u << 21,
        DefaultCreate = 1u << 22,
        ReadAccessReq = 1u << 23,
        IsPrivate = 1u << 24,
        IsCommandable = 1u << 25,
        IsCovProp = 1u << 26,
        IsHistoryProp = 1u << 27
    }

    public enum eBACnetRangeType
    {
        /// <summary>
        /// None is 0, so an unset range type reads as None rather than ByPosition.
        /// </summary>
        None = 0,
        ByPosition = 1,
        ByTimeWithOutdatedTimeStamp = 2,
        ByTimeWithNewestTimeStamp = 3,
        ByTimeRange = 4,
        BySequenceNum = 5,
        AllData = 6
    }

    public enum eBACnetNetworkManagementMessageType
    {
        /// <summary>
        /// BVLL is the only member.
        /// </summary>
        BVLL = 0
    }

    /// <summary>
    /// BVLC function codes (ASHRAE 135, annex J)
    /// </summary>
    public enum eBACnetVirtualLinkLayerMessageType
    {
        /// <summary>
        /// Values 4 and 5 have no member.
        /// </summary>
        BVLC_RESULT = 0,
        BVLC_WRITE_BROADCAST_DISTRIBUTION_TABLE = 1,
        BVLC_READ_BROADCAST_DISTRIBUTION_TABLE = 2,
        BVLC_READ_BROADCAST_DISTRIBUTION_TABLE_ACK = 3,
        BVLC_READ_FOREIGN_DEVICE_TABLE = 6,
        BVLC_READ_FOREIGN_DEVICE_TABLE_ACK = 7,
        BVLC_DELETE_FOREIGN_DEVICE_TABLE_ENTRY = 8
    }

    public enum eBACnetVirtualLinkControlMessageResultCode
    {
        SUCCESS = 0,
        /// <summary>
        /// The NAK codes step by 0x10, from 0x10 (16) to 0x60 (96), and SUCCESS alone is 0.
        /// </summary>
        WRITE_BDT_NAK = 0x10,
        READ_BDT_NAK = 0x20,
        REGISTER_FOREIGN_DEVICE_NAK = 0x30,
        READ_FDT_NAK = 0x40,
        DELETE_FDT_ENTRY_NAK = 0x50,
        DISTRIBUTE_BROADCAST_TO_NETWORK_NAK = 0x60
    }

    public enum eBACnetEventLogRecordType
    {
        Status = 0,
        Notification = 1,
        TimeChange = 2
    }

    public enum eBACnetChangeOfValueEventParameterCriteriaType
    {
        BitString = 0,
        Increment = 1
    }

    public enum eBACnetLifeSafetyState
    {
        /// <summary>
        /// The values run from 0 to 23 without gaps.
        /// </summary>
        QUIET = 0,
        PRE_ALARM = 1,
        ALARM = 2,
        FAULT = 3,
        FAULT_PRE_ALARM = 4,
        FAULT_ALARM = 5,
        NOT_READY = 6,
        ACTIVE = 7,
        TAMPER = 8,
        TEST_ALARM = 9,
        TEST_ACTIVE = 10,
        TEST_FAULT = 11,
        TEST_FAULT_ALARM = 12,
        HOLDUP = 13,
        DURESS = 14,
        TAMPER_ALARM = 15,
        ABNORMAL = 16,
        EMERGENCY_POWER = 17,
        DELAYED = 18,
        BLOCKED = 19,
        LOCAL_ALARM = 20,
        GENERAL_ALARM = 21,
        SUPERVISORY = 22,
        TEST_SUPERVISORY = 23
    }

    public enum eBACnetLifeSafetyOperation
    {
        NONE = 0,
        SILENCE = 1,
        SILENCE_AUDIBLE = 2,
        SILENCE_VISUAL = 3,
        RESET = 4,
        RESET_ALARM = 5,
        RESET_FAULT = 6,
        UNSILENCE = 7,
        UNSILENCE_AUDIBLE = 8,
        UNSILENCE_VISUAL = 9
    }

    /// <summary>
    /// Has no members, so any value is held only by a cast and prints as its number.
    /// </summary>
    public enum eBACnetAccessEvent
    {
    }

    /// <summary>
    /// Also has no members; its values print as numbers.
    /// </summary>
    public enum eBACnetPropertyStateType
    {
    }

    public enum eBACnetDoorValue
    {
        LOCK = 0,
        UNLOCK = 1,
        PULSE_UNLOCK = 2,
        EXTENDED_PULSE_UNLOCK = 3
    }

    public enum eBACnetShedState
    {
        SHED_INACTIVE = 0,
        SHED_REQUEST_PENDING = 1,
        SHED_COMPLIANT = 2,
        SHED_NON_COMPLIANT = 3
    }

    /// <summary>
    /// Write priorities 1..16 (ASHRAE 135, clause 19.2)
    /// </summary>
    public enum eBACnetPriorityLevel
    {
        /// <summary>
        /// 0 lies outside the range 1 to 16 and is also the enum's default value.
        /// </summary>
        NO_PRIORITY = 0,
        MANUAL_LIFE_SAFETY = 1,
        AUTOMATIC_LIFE_SAFETY = 2,
        PRIORITY_3 = 3,
        PRIORITY_4 = 4,
        CRITICAL_EQUIPMENT_CONTROL = 5,
        MINIMUM_ON_OFF = 6,
        PRIORITY_7 = 7,
        MANUAL_OPERATOR = 8,
        PRIORITY_9 = 9,
        PRIORITY_10 = 10,
        PRIORITY_11 = 11,
        PRIORITY_12 = 12,
        PRIORITY_13 = 13,
        PRIORITY_14 = 14,
        PRIORITY_15 = 15,
        PRIORITY_16 = 16
    }

    public enum eBACnetTimeStampType
    {
        TIME_STAMP_TIME = 0,
        TIME_STAMP_SEQUENCE = 1,
        TIME_STAMP_DATETIME = 2,
        /// <summary>
        /// TIME_STAMP_NONE is 3, not 0, so a default value reads as TIME_STAMP_TIME.
        /// </summary>
        TIME_STAMP_NONE = 3
    }

    public enum eBACnetPeriodType
    {
        CalendarEntry = 0,
        CalendarReference = 1
    }

    public enum eBACnetMonth
    {
        /// <summary>
        /// Months start at 1, so default(eBACnetMonth) is 0 and has no member. 13 and 14 stand for
        /// groups of months, and 255 for an unspecified one.
        /// </summary>
        January = 1,
        February = 2,
        March = 3,
        April = 4,
        May = 5,
        June = 6,
        July = 7,
        August = 8,
        September = 9,
        October = 10,
        November = 11,
        December = 12,
        OddMonths = 13,
        EvenMonths = 14,
        Unspecified = 255
    }

    public enum eBACnetWeekOfMonth
    {
        /// <summary>
        /// Like the months: 1 to 6 are named, 255 is unspecified, and 0 has no member.
        /// </summary>
        Days1To7 = 1,
        Days8To14 = 2,
        Days15To21 = 3,
        Days22To28 = 4,
        Days29To31 = 5,
        Last7Days = 6,
        Unspecified = 255
    }

    public enum eBACnetDayOfWeek
    {
        /// <summary>
        /// Monday is 1 and Sunday 7, while System.DayOfWeek has Sunday 0 and Saturday 6. A plain
        /// cast between the two is therefore wrong for every day; Monday 1 matches
        /// DayOfWeek.Monday, but Sunday 7 has no DayOfWeek member.
        /// </summary>
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Sunday = 7,
        Unspecified = 255
    }

    public enum eBACnetFileAccessMethod
    {
        /// <summary>
        /// Record access is 0 and stream access 1, so the default is record access.
        /// </summary>
        eBACnetFileAccessRecordMethod = 0,
        eBACnetFileAccessStreamMethod = 1
    }

    public enum eBACnetReinitType
    {
        /// <summary>
        /// The values run from 0 to 7 without gaps; the default is COLDSTART.
        /// </summary>
        COLDSTART = 0,
        WARMSTART = 1,
        STARTBACKUP = 2,
        ENDBACKUP = 3,
        STARTRESTORE = 4,
        ENDRESTORE = 5,
        ABORTRESTORE = 6,
        ACTIVATE_CHANGES = 7
    }

    public enum eBACnetDeviceCommControlType
    {
        /// <summary>
        /// ENABLE is 0, so a default value enables communication.
        /// </summary>
        ENABLE = 0,
        DISABLE = 1,
        DISABLE_INITIATION = 2
    }

    /// <summary>
    /// Bit positions in Protocol_Services_Supported (ASHRAE 135, clause 21)
    /// </summary>
    public enum eBACnetServiceBits
    {
        /// <summary>
        /// The positions run from 0 to 40 without gaps, so a bit string of 41 bits covers every
        /// service; READ_PROPERTY, for example, is bit 12.
        /// </summary>
        ACKNOWLEDGE_ALARM = 0,
        CONFIRMED_COV_NOTIFICATION = 1,
        CONFIRMED_EVENT_NOTIFICATION = 2,
        GET_ALARM_SUMMARY = 3,
        GET_ENROLLMENT_SUMMARY = 4,
        SUBSCRIBE_COV = 5,
        ATOMIC_READ_FILE = 6,
        ATOMIC_WRITE_FILE = 7,
        ADD_LIST_ELEMENT = 8,
        REMOVE_LIST_ELEMENT = 9,
        CREATE_OBJECT = 10,
        DELETE_OBJECT = 11,
        READ_PROPERTY = 12,
        READ_PROP_CONDITIONAL = 13,
        READ_PROP_MULTIPLE = 14,
        WRITE_PROPERTY = 15,
        WRITE_PROP_MULTIPLE = 16,
        DEVICE_COMMUNICATION_CONTROL = 17,
        CONFIRMED_PRIVATE_TRANSFER = 18,
        CONFIRMED_TEXT_MESSAGE = 19,
        REINITIALIZE_DEVICE = 20,
        VT_OPEN = 21,
        VT_CLOSE = 22,
        VT_DATA = 23,
        AUTHENTICATE = 24,
        REQUEST_KEY = 25,
        I_AM = 26,
        I_HAVE = 27,
        UNCONFIRMED_COV_NOTIFICATION = 28,
        UNCONFIRMED_EVENT_NOTIFICATION = 29,
        UNCONFIRMED_PRIVATE_TRANSFER = 30,
        UNCONFIRMED_TEXT_MESSAGE = 31,
        TIME_SYNCHRONIZATION = 32,
        WHO_HAS = 33,
        WHO_IS = 34,
        READ_RANGE = 35,
        UTC_TIME_SYNCHRONIZATION = 36,
        LIFE_SAFETY_OPERATION = 37,
        SUBSCRIBE_COV_PROPERTY = 38,
        GET_EVENT_INFORMATION = 39,
        WRITE_GROUP = 40
    }

    /// <summary>
    /// Character sets of a BACnet CharacterString (ASHRAE 135, clause 20.2.9)
    /// </summary>
    public enum eBACnetStringType
    {
        /// <summary>
        /// The values run from 0 to 5 without gaps; the default is ANSI_X34.
        /// </summary>
        ANSI_X34 = 0,
        IBM_MS_DBCS = 1,
        JIS_C_6226 = 2,
        ISO_10646_UCS4 = 3,
        ISO_10646_UCS2 = 4,
        ISO_8859_1 = 5
    }

    public enum eBACnetClientSubscribeMode
    {
        /// <summary>
        /// 0 is the unsubscribe request; the two nonzero values name the kind of event
        /// subscription.
        /// </summary>
        SendUnsubscribeReq = 0,
        SBM_INITIATED_UNCONFIRMED_EVENTS = 1,
        SBM_INITIATED_CONFIRMED_EVENTS = 2
    }

    public enum eBACnetAlarmSummaryType
    {
        /// <summary>
        /// The values run from 0 to 2; the default is GetEventInfo.
        /// </summary>
        GetEventInfo = 0,
        GetAlarmInfo = 1,
        GetEnrollmentSummary = 2
    }

    public enum eBackupRestoreSteps
    {
        /// <summary>
        /// Values 0 to 5 carry the Backup prefix and 6 to 11 the Restore prefix; each group ends
        /// with Done, Canceled and Failed.
        /// </summary>
        BackupInit = 0,
        BackupReadingFile = 1,
        BackupDeinit = 2,
        BackupDone = 3,
        BackupCanceled = 4,
        BackupFailed = 5,
        RestoreInit = 6,
        RestoreUploadFile = 7,
        RestoreEnd = 8,
        RestoreDone = 9,
        RestoreCanceled = 10,
        RestoreFailed = 11
    }
}
