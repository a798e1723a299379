// Stand-in for the native BACnet stack (BACstack C API) and the BACnet/IP network behind it:
// the tagBACNET_* structs and enums of its C headers, as the wrapper (004) uses them.

public enum tagBACNET_STATUS
{
    BACNET_STATUS_OK = 0,
    BACNET_STATUS_BACNET_ERROR = 1,
    BACNET_STATUS_TRANSACTION_ABORTED = 2,
    BACNET_STATUS_BACNET_ABORT = 3,
    BACNET_STATUS_BACNET_REJECT = 4,
    BACNET_STATUS_TIMEOUT = 5,
    BACNET_STATUS_DRV_CANT_SEND = 6,
    BACNET_STATUS_INVALID_PARAM = 7,
    BACNET_STATUS_NOT_INITIALIZED = 8,
    BACNET_STATUS_NOT_FOUND = 9
}

public enum tagBACNET_CB_STATUS { BACNET_CB_SEND_SRVC_RESP = 0, BACNET_CB_NO_SRVC_RESP = 1, BACNET_CB_ERROR = 2 }

public enum tagBACNET_ERROR_TYPE { BACNET_ERR_NONE = 0, BACNET_ERR_BACNET_TYPE = 1, BACNET_ERR_REJECT_TYPE = 2, BACNET_ERR_ABORT_TYPE = 3 }

/// <summary>
/// Only some BACnet object types are named here, though the BACnet standard defines more (for
/// example calendar and schedule). Their numbers follow the standard's object-type codes, so a type
/// code without a named member can still pass through as a plain int cast.
/// </summary>
public enum tagBACNET_OBJECT_TYPE
{
    OBJECT_ANALOG_INPUT = 0, OBJECT_ANALOG_OUTPUT = 1, OBJECT_ANALOG_VALUE = 2, OBJECT_BINARY_INPUT = 3,
    OBJECT_BINARY_OUTPUT = 4, OBJECT_BINARY_VALUE = 5, OBJECT_DEVICE = 8, OBJECT_FILE = 10,
    OBJECT_MULTI_STATE_INPUT = 13, OBJECT_MULTI_STATE_OUTPUT = 14, OBJECT_NOTIFICATION_CLASS = 15,
    OBJECT_MULTI_STATE_VALUE = 19, OBJECT_TREND_LOG = 20
}

/// <summary>
/// Only some BACnet property identifiers are named here, though the standard defines many more. The
/// listed values match the standard's property numbers, so other property codes can still be used
/// as int casts.
/// </summary>
public enum tagBACNET_PROPERTY_ID
{
    PROP_ALL = 8, PROP_DESCRIPTION = 28, PROP_EVENT_STATE = 36, PROP_NUMBER_OF_STATES = 74, PROP_OBJECT_IDENTIFIER = 75,
    PROP_OBJECT_LIST = 76, PROP_OBJECT_NAME = 77, PROP_OBJECT_TYPE = 79, PROP_OUT_OF_SERVICE = 81,
    PROP_PRESENT_VALUE = 85, PROP_PRIORITY_ARRAY = 87, PROP_RELINQUISH_DEFAULT = 104, PROP_STATUS_FLAGS = 111,
    PROP_UNITS = 117, PROP_LOG_BUFFER = 131
}

/// <summary>Property contents tags: application tags times 16, constructed types from 256.</summary>
public enum tagBACNET_DATA_TYPE
{
    BACNET_APPLICATION_TAG_NULL = 0, BACNET_APPLICATION_TAG_BOOLEAN = 16, BACNET_APPLICATION_TAG_UNSIGNED_INT = 32,
    BACNET_APPLICATION_TAG_SIGNED_INT = 48, BACNET_APPLICATION_TAG_REAL = 64, BACNET_APPLICATION_TAG_DOUBLE = 80,
    BACNET_APPLICATION_TAG_OCTET_STRING = 96, BACNET_APPLICATION_TAG_CHARACTER_STRING = 112,
    BACNET_APPLICATION_TAG_BIT_STRING = 128, BACNET_APPLICATION_TAG_ENUMERATED = 144, BACNET_APPLICATION_TAG_DATE = 160,
    BACNET_APPLICATION_TAG_TIME = 176, BACNET_APPLICATION_TAG_OBJECTIDENTIFIER = 192,
    BACNET_APPLICATION_TAG_PRIORITY_ARRAY = 256, BACNET_APPLICATION_TAG_DATETIME = 258,
    BACNET_APPLICATION_TAG_DATERANGE = 262, BACNET_APPLICATION_TAG_CALENDAR_ENTRY = 264,
    BACNET_APPLICATION_TAG_SPECIAL_EVENT = 266, BACNET_APPLICATION_TAG_RECIPIENT = 268,
    BACNET_APPLICATION_TAG_DESTINATION = 270, BACNET_APPLICATION_TAG_WEEKLY_SCHEDULE = 271,
    BACNET_APPLICATION_TAG_TIMESTAMP = 272, BACNET_APPLICATION_TAG_ADDRESS_BINDING = 274,
    BACNET_APPLICATION_TAG_DEV_OBJ_PROP_REFERENCE = 275, BACNET_APPLICATION_TAG_ACTION_LIST = 278,
    BACNET_APPLICATION_TAG_DEV_OBJ_REFERENCE = 282, BACNET_APPLICATION_TAG_RECIPIENT_PROCESS = 296,
    BACNET_APPLICATION_TAG_VT_SESSION = 298, BACNET_APPLICATION_TAG_PROPRIETARY = 513, BACNET_APPLICATION_TAG_EXTENDED = 514
}

public static class BACnetCalendarEntryTag { public const int DATE = 0, DATERANGE = 1, WEEKNDAY = 2; }

public static class BACnetPeriodTag { public const int CALENDARENTRY = 0, CALENDARREFERENCE = 1; }

public static class BACnetVirtualLinkControlMessageType
{
    public const int VLCMT_RESULT = 0, VLCMT_WRITE_BDT = 1, VLCMT_READ_BDT = 2, VLCMT_READ_BDT_ACK = 3,
        VLCMT_READ_FDT = 6, VLCMT_READ_FDT_ACK = 7, VLCMT_DELETE_FDT_ENTRY = 8;
}

public unsafe struct tagBACNET_ADDRESS { public ushort net; public byte len; public fixed byte adr[9]; }

public struct tagBACNET_OBJECT_ID { public int type; public int instance; }

public struct tagBACNET_ERROR { public tagBACNET_ERROR_TYPE type; public int errClass; public int errCode; }

public unsafe struct tagBACNET_PROPERTY_CONTENTS
{
    public int tag;
    public int lValues;
    public int length;
    public void* value;
    public void* unknown;
    public int completeSize;
}

public unsafe struct tagBACNET_STRING { public byte* value; public int length; public int encoding; public short codePage; }

public unsafe struct tagBACNET_OCTET_STRING { public byte* value; public uint length; public int value_length; }

public unsafe struct tagBACNET_BIT_STRING { public int bits_used; public fixed byte value[20]; }

public struct tagBACNET_DATE { public short year; public sbyte month; public sbyte day; public sbyte wday; }

public struct tagBACNET_TIME { public sbyte hour; public sbyte min; public sbyte sec; public sbyte hundredths; }

public struct tagBACNET_DATE_TIME { public tagBACNET_DATE date; public tagBACNET_TIME time; }

public struct tagBACNET_DATE_RANGE { public tagBACNET_DATE startdate; public tagBACNET_DATE enddate; }

public struct tagBACNET_WEEK_AND_DAY { public int month; public int week_of_month; public int weekday; }

public struct tagBACNET_CALENDAR_VALUE { public tagBACNET_DATE date; public tagBACNET_DATE_RANGE dateRange; public tagBACNET_WEEK_AND_DAY weekNDay; }

public struct tagBACNET_CALENDAR_ENTRY { public int tag; public tagBACNET_CALENDAR_VALUE value; }

public struct tagBACNET_TIME_VALUE { public tagBACNET_TIME Time; public tagBACNET_PROPERTY_CONTENTS Value; }

public unsafe struct tagBACNET_DAILY_SCHEDULE { public int entries_length; public tagBACNET_TIME_VALUE* entries; }

public struct tagBACNET_PERIOD { public tagBACNET_CALENDAR_ENTRY calendarEntry; public tagBACNET_OBJECT_ID calendarReference; }

public unsafe struct tagBACNET_SPECIAL_EVENT
{
    public int tag;
    public tagBACNET_PERIOD period;
    public uint ListOfTimeValuesCount;
    public tagBACNET_TIME_VALUE* ListOfTimeValues;
    public uint EventPriority;
}

public struct tagBACNET_TIMESTAMP_VALUE { public tagBACNET_TIME Time; public uint Sequenece; public tagBACNET_DATE_TIME DateTime; }

public struct tagBACNET_TIME_STAMP { public int tag; public tagBACNET_TIMESTAMP_VALUE timestamp; }

public struct tagBACNET_RECIPIENT { public int tag; public tagBACNET_OBJECT_ID device; public tagBACNET_ADDRESS address; }

public struct tagBACNET_DESTINATION
{
    public tagBACNET_RECIPIENT recipient;
    public tagBACNET_BIT_STRING validDays;
    public tagBACNET_BIT_STRING transitions;
    public bool issueConfNotifications;
    public int subscriberProcessIdentifier;
    public tagBACNET_TIME fromTime;
    public tagBACNET_TIME toTime;
}

public struct tagBACNET_ADDRESS_BINDING { public tagBACNET_OBJECT_ID deviceObjectIdentifier; public tagBACNET_ADDRESS deviceAddress; }

public struct tagBACNET_VT_SESSION { public sbyte localVtSession; public sbyte remoteVtSession; public tagBACNET_ADDRESS vt_addr; }

public struct tagBACNET_DEV_OBJ_REFERENCE { public tagBACNET_OBJECT_ID objectIdentifier; public bool deviceIdentifierFlag; public tagBACNET_OBJECT_ID deviceIdentifier; }

public struct tagBACNET_DEV_OBJ_PROP_REFERENCE
{
    public tagBACNET_OBJECT_ID objectIdentifier;
    public int propertyIdentifier;
    public int arrayIndex;
    public bool deviceIdentifierFlag;
    public tagBACNET_OBJECT_ID deviceIdentifier;
}

public struct tagBACNET_ACTION_COMMAND
{
    public tagBACNET_OBJECT_ID deviceIdentifier;
    public bool deviceIdentifierFlag;
    public tagBACNET_OBJECT_ID objectIdentifier;
    public int propertyIdentifier;
    public int propertyArrayIndex;
    public tagBACNET_PROPERTY_CONTENTS propertyValue;
    public uint priority;
    public uint postDelay;
    public bool quitOnFailure;
    public bool writeSuccessful;
}

public unsafe struct tagBACNET_ACTION_LIST { public int commands_length; public tagBACNET_ACTION_COMMAND* commands; }

public struct tagBACNET_PRIORITY_VALUE
{
    public uint unsignedValue;
    public int signedValue;
    public float realValue;
    public double doubleValue;
    public tagBACNET_OCTET_STRING octetValue;
    public tagBACNET_STRING charValue;
    public tagBACNET_BIT_STRING bitValue;
    public uint enumValue;
    public tagBACNET_DATE dateValue;
    public tagBACNET_TIME timeValue;
    public tagBACNET_DATE_TIME dateTime;
    public tagBACNET_PROPERTY_CONTENTS extendValue;
}

public struct tagBACNET_PRIORITY_ARRAY_ITEM { public int tag; public tagBACNET_PRIORITY_VALUE arrayItem; }

public struct tagBACNET_LOG_RECORD { public int sequenceNumber; public tagBACNET_DATE_TIME timestamp; public tagBACNET_PROPERTY_CONTENTS logDatum; public tagBACNET_BIT_STRING statusFlags; }

public unsafe struct tagBACNET_PROPERTY_DESCRIPTION
{
    public uint property;
    public int tag;
    public uint flags;
    public int bit_string_length;
    public int nObjProps;
    public int max_apdu_length;
}

public unsafe struct tagBACNET_PROPERTY_DESCRIPTION_LIST { public uint length; public tagBACNET_PROPERTY_DESCRIPTION* Descriptions; }

public struct tagBACNET_I_AM_INFO { public tagBACNET_OBJECT_ID deviceIdentifier; public uint maxApdu; public tagBACNET_SEGMENTATION segmentationSupported; public ushort vendorId; }

public struct tagBACNET_SEGMENTATION { public int seg; }

public struct tagBACNET_I_HAVE_INFO { public tagBACNET_OBJECT_ID deviceIdentifier; public tagBACNET_OBJECT_ID objId; public tagBACNET_STRING objName; }

public struct tagBACNET_WHO_HAS_PARAM { public bool byName; public tagBACNET_OBJECT_ID objId; public tagBACNET_STRING objName; }

public unsafe struct tagBACNET_READ_INFO { public tagBACNET_OBJECT_ID objectID; public tagBACNET_PROPERTY_ID propertyID; public uint arrayIndex; }

public struct tagBACNET_READ_RESULT_ITEM
{
    public int propertyID;
    public uint arrayIndex;
    public int opResult;
    public tagBACNET_PROPERTY_CONTENTS property;
    public tagBACNET_ERROR error;
}

public unsafe struct tagBACNET_READ_RESULT_LIST { public tagBACNET_OBJECT_ID objectID; public int itemCount; public tagBACNET_READ_RESULT_ITEM* items; }

public unsafe struct tagBACNET_READ_RAW_RESULT_LIST { public uint lstCount; public tagBACNET_READ_RESULT_LIST* lstResults; }

public struct tagBACNET_WRITE_ITEM
{
    public int propId;
    public uint arrayIndex;
    public uint priority;
    public tagBACNET_PROPERTY_CONTENTS value;
    public int errClass;
    public int errCode;
}

public unsafe struct tagBACNET_WRITE_LIST { public tagBACNET_OBJECT_ID objId; public int lItems; public tagBACNET_WRITE_ITEM* pItemList; }

public unsafe struct tagBACNET_WRITE_MUL_INFO { public int lItems; public tagBACNET_WRITE_LIST* pItemList; }

public struct tagBACNET_PROPERTY_VALUE { public int propertyID; public uint arrayIndex; public tagBACNET_PROPERTY_CONTENTS value; public uint priority; }

public unsafe struct tagBACNET_COV_NOTIF_INFO
{
    public uint subscriberProcessIdentifier;
    public tagBACNET_OBJECT_ID initiatingDeviceIdentifier;
    public tagBACNET_OBJECT_ID monitoredObjectIdentifier;
    public uint timeRemaining;
    public uint valueCount;
    public tagBACNET_PROPERTY_VALUE* values;
}

public unsafe struct tagBACNET_EVENT_NOTIF_INFO
{
    public uint processIdentifier;
    public tagBACNET_OBJECT_ID initiatingDeviceIdentifier;
    public tagBACNET_OBJECT_ID eventObjectIdentifier;
    public tagBACNET_TIME_STAMP timeStamp;
    public uint notificationClass;
    public uint priority;
    public int eventType;
    public tagBACNET_STRING messageText;
    public int notifyType;
    public bool ackRequired;
    public int fromState;
    public int toState;
    public tagBACNET_NOTIFICATION_PARAMETERS* eventValues;
}

public struct tagBACNET_NOTIFICATION_PARAMETERS { public int tag; public tagBACNET_PROPERTY_CONTENTS value; public tagBACNET_BIT_STRING statusFlags; }

public unsafe struct tagBACNET_EVENT_LOG_ELEMENT { public tagBACNET_BIT_STRING Status; public tagBACNET_EVENT_NOTIF_INFO Notification; public float TimeChange; }

public struct tagBACNET_EVENT_LOG_RECORD { public tagBACNET_DATE_TIME timestamp; public int recordType; public tagBACNET_EVENT_LOG_ELEMENT Element; public uint Sequence; }

public unsafe struct tagBACNET_READ_RANGE_RESULT
{
    public tagBACNET_OBJECT_ID objectID;
    public tagBACNET_PROPERTY_ID propertyID;
    public uint arrayIndex;
    public tagBACNET_BIT_STRING resultFlags;
    public uint ItemCount;
    public uint firstSequenceNumber;
    public tagBACNET_EVENT_LOG_RECORD* Items;
    public tagBACNET_PROPERTY_CONTENTS contents;
}

public unsafe struct tagBACNET_EVENT_INFO
{
    public tagBACNET_OBJECT_ID objectID;
    public int eventState;
    public tagBACNET_BIT_STRING acknowledgedTransitions;
    public tagBACNET_TIME_STAMP eventTimeStamps0;
    public tagBACNET_TIME_STAMP eventTimeStamps1;
    public tagBACNET_TIME_STAMP eventTimeStamps2;
    public int notifyType;
    public tagBACNET_BIT_STRING eventEnable;
    public uint eventPriorities0;
    public uint eventPriorities1;
    public uint eventPriorities2;
    public tagBACNET_EVENT_INFO* next;
}

public unsafe struct tagBACNET_ALARM_INFO
{
    public tagBACNET_OBJECT_ID objectID;
    public int alarmState;
    public tagBACNET_BIT_STRING acknowledgedTransitions;
    public tagBACNET_ALARM_INFO* next;
}

public unsafe struct tagBACNET_ENROLLMENT_INFO
{
    public tagBACNET_OBJECT_ID objectID;
    public int eventType;
    public int eventState;
    public uint priority;
    public uint notificationClass;
    public tagBACNET_ENROLLMENT_INFO* next;
}

public unsafe struct tagBACNET_READ_FILE_RESULT { public int endOfFile; public int fileStartPosition; public uint dataLength; public byte* data; }

public struct tagBACNET_WRITE_FILE_RESULT { public int fileStartPosition; }

public struct tagBACNET_REMOTE_DEVICE_CAPS { public uint maxApdu; public int segmentation; public ushort vendorId; }

public unsafe struct tagBACNET_BVLL_BDT_ENTRY { public fixed byte ip[4]; public ushort port; public fixed byte bip_broadcast[4]; }

public unsafe struct tagBACNET_BVLL_FDT_ENTRY { public fixed byte ip[4]; public ushort source_port; public ushort time_to_live; public ushort seconds_remaining; }

public unsafe struct tagBACNET_BVLL_WRITE_BDT { public uint count; public tagBACNET_BVLL_BDT_ENTRY* entries; }

public unsafe struct tagBACNET_NMM_BVLL
{
    public int serviceType;
    public int bvllResult;
    public uint bdt_count;
    public tagBACNET_BVLL_BDT_ENTRY* bdt;
    public uint fdt_count;
    public tagBACNET_BVLL_FDT_ENTRY* fdt;
    public tagBACNET_BVLL_WRITE_BDT writeBDT;
    public tagBACNET_BVLL_FDT_ENTRY deleteFDT;
}

public struct tagBACNET_NMM_DATA { public tagBACNET_NMM_BVLL bvllMsg; }

/// <summary>type 0 = BVLL message.</summary>
public struct tagBACNET_NETWORK_MANAGEMENT_MESSAGE { public int type; public int successfullDecode; public tagBACNET_NMM_DATA data; }

public struct tagBACNET_COMM_MANAGEMENT { public uint communicationStateReportInterval; }

/// <summary>Client start-up data and the hook functions for unrequested messages (cdecl function pointers).</summary>
public unsafe struct tagBACNET_CLI_INIT
{
    public uint deviceInstance;
    public uint vendorId;
    public sbyte* vendorName;
    public sbyte* configFile;
    public sbyte* location;
    public sbyte* description;
    public sbyte* objectName;
    public sbyte* profileName;
    public sbyte* modelName;
    public sbyte* softwareVersion;
    public sbyte* firmwareRevision;
    public uint maxApdu;
    public int segmentation;
    public uint apduTimeout;
    public uint apduSegmentTimeout;
    public uint apduRetries;
    public uint maxSegments;
    public tagBACNET_COMM_MANAGEMENT readWriteCommManagement;
    public void* pfnIAm;
    public void* pfnIHave;
    public void* pfnUnconfCov;
    public void* pfnConfCov;
    public void* pfnUnconfEvent;
    public void* pfnConfEvent;
    public void* pfnNetworkEvent;
}
