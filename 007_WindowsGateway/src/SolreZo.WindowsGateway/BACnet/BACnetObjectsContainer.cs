using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Its main function is to monitor devices, objects and properties
    /// and keep track of their values
    /// </summary>
    public class BACnetObjectsContainer
    {
        /// <summary>
        /// Every lookup below returns the first match in this list, so a device registered twice
        /// under the same Identifier, InstNumber or DeviceObjectId hides the later entry. Lookups
        /// walk this list without taking a lock, so adding or removing devices while a lookup runs
        /// must be coordinated by the caller.
        /// </summary>
        public List<BACnetDeviceModel> Devices = new List<BACnetDeviceModel>();

        /// <summary>
        /// Flags for Write Only Properties
        /// </summary>
        public List<KeyValuePair<eBACnetObjectType, eBACnetPropertyId>> WriteOnlyProperties = new List<KeyValuePair<eBACnetObjectType, eBACnetPropertyId>>()
        {
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_DOOR            , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_DOOR            , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_POINT           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_ZONE            , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCUMULATOR            , eBACnetPropertyId.PROP_VALUE_CHANGE_TIME),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCUMULATOR            , eBACnetPropertyId.PROP_LOGGING_RECORD),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCUMULATOR            , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCUMULATOR            , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCUMULATOR            , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCUMULATOR            , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_INPUT           , eBACnetPropertyId.PROP_RESOLUTION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_INPUT           , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_INPUT           , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_INPUT           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_INPUT           , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_OUTPUT          , eBACnetPropertyId.PROP_RESOLUTION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_OUTPUT          , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_OUTPUT          , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_OUTPUT          , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_OUTPUT          , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_OUTPUT          , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_VALUE           , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_VALUE           , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_VALUE           , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_VALUE           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_VALUE           , eBACnetPropertyId.PROP_RESOLUTION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ANALOG_VALUE           , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_AVERAGING              , eBACnetPropertyId.PROP_VALID_SAMPLES),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_AVERAGING              , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_INPUT           , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_INPUT           , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_INPUT           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_INPUT           , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_OUTPUT          , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_OUTPUT          , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_OUTPUT          , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_OUTPUT          , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_OUTPUT          , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_VALUE           , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_VALUE           , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_VALUE           , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_VALUE           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BINARY_VALUE           , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CALENDAR               , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_COMMAND                , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DEVICE                 , eBACnetPropertyId.PROP_VENDOR_IDENTIFIER),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DEVICE                 , eBACnetPropertyId.PROP_MODEL_NAME),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DEVICE                 , eBACnetPropertyId.PROP_OBJECT_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DEVICE                 , eBACnetPropertyId.PROP_SERIAL_NUMBER),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DEVICE                 , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_ENROLLMENT       , eBACnetPropertyId.PROP_EVENT_TYPE),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_ENROLLMENT       , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_ENROLLMENT       , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_ENROLLMENT       , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_ENROLLMENT       , eBACnetPropertyId.PROP_FAULT_TYPE),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_ENROLLMENT       , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_FILE                   , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GROUP                  , eBACnetPropertyId.PROP_PRESENT_VALUE),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GROUP                  , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT      , eBACnetPropertyId.PROP_ACCEPTED_MODES),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT      , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT      , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT      , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT      , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE       , eBACnetPropertyId.PROP_ACCEPTED_MODES),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE       , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE       , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE       , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE       , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOOP                   , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOOP                   , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOOP                   , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOOP                   , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_INPUT       , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_INPUT       , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_INPUT       , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_INPUT       , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_OUTPUT      , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_OUTPUT      , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_OUTPUT      , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_OUTPUT      , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_OUTPUT      , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_VALUE       , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_VALUE       , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_VALUE       , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_VALUE       , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_MULTISTATE_VALUE       , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_NETWORK_SECURITY       , eBACnetPropertyId.PROP_DISTRIBUTION_KEY_REVISION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_NETWORK_SECURITY       , eBACnetPropertyId.PROP_KEY_SETS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_NETWORK_SECURITY       , eBACnetPropertyId.PROP_SUPPORTED_SECURITY_ALGORITHMS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_NETWORK_SECURITY       , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_NOTIFICATION_CLASS     , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PROGRAM                , eBACnetPropertyId.PROP_PROGRAM_STATE),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PROGRAM                , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PROGRAM                , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PROGRAM                , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PROGRAM                , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_COUNT),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_UPDATE_TIME),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_COUNT_CHANGE_TIME),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_PULSE_CONVERTER        , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG               , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG               , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG               , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG               , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_LOG              , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_LOG              , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_LOG              , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_EVENT_LOG              , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GLOBAL_GROUP           , eBACnetPropertyId.PROP_PRESENT_VALUE),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GLOBAL_GROUP           , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GLOBAL_GROUP           , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GLOBAL_GROUP           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_GLOBAL_GROUP           , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG_MULTIPLE      , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG_MULTIPLE      , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG_MULTIPLE      , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TRENDLOG_MULTIPLE      , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOAD_CONTROL           , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOAD_CONTROL           , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOAD_CONTROL           , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LOAD_CONTROL           , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_STRUCTURED_VIEW        , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_DOOR            , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_DOOR            , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_DOOR            , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ACCESS_DOOR            , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHARACTERSTRING_VALUE  , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHARACTERSTRING_VALUE  , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHARACTERSTRING_VALUE  , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHARACTERSTRING_VALUE  , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHARACTERSTRING_VALUE  , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATETIME_VALUE         , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATETIME_VALUE         , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE     , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE     , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE     , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE     , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE     , eBACnetPropertyId.PROP_RESOLUTION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE     , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BITSTRING_VALUE        , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BITSTRING_VALUE        , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BITSTRING_VALUE        , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BITSTRING_VALUE        , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_BITSTRING_VALUE        , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_OCTETSTRING_VALUE      , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_OCTETSTRING_VALUE      , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TIME_VALUE             , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TIME_VALUE             , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_INTEGER_VALUE          , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_INTEGER_VALUE          , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_INTEGER_VALUE          , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_INTEGER_VALUE          , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_INTEGER_VALUE          , eBACnetPropertyId.PROP_RESOLUTION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_INTEGER_VALUE          , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE , eBACnetPropertyId.PROP_RESOLUTION),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATE_VALUE             , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATE_VALUE             , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATETIMEPATTERN_VALUE  , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATETIMEPATTERN_VALUE  , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TIMEPATTERN_VALUE      , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_TIMEPATTERN_VALUE      , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATEPATTERN_VALUE      , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_DATEPATTERN_VALUE      , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_NOTIFICATION_FORWARDER , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ALERT_ENROLLMENT       , eBACnetPropertyId.PROP_PRESENT_VALUE),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ALERT_ENROLLMENT       , eBACnetPropertyId.PROP_ACKED_TRANSITIONS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ALERT_ENROLLMENT       , eBACnetPropertyId.PROP_EVENT_TIME_STAMPS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ALERT_ENROLLMENT       , eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_ALERT_ENROLLMENT       , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHANNEL                , eBACnetPropertyId.PROP_LAST_PRIORITY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_CHANNEL                , eBACnetPropertyId.PROP_PROPERTY_LIST),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIGHTING_OUTPUT        , eBACnetPropertyId.PROP_PRIORITY_ARRAY),
            new KeyValuePair<eBACnetObjectType, eBACnetPropertyId>(eBACnetObjectType.OBJECT_LIGHTING_OUTPUT        , eBACnetPropertyId.PROP_PROPERTY_LIST),
        };


        /// <summary>
        /// Returns an existing property if it's model exists,
        /// otherwise creates a model for it.
        /// Or returns null if the device/object are not known
        /// </summary>
        public BACnetPropertyModel CheckExistingProperty(BACnetProperty property, BACnetObject obj)
        {
            BACnetPropertyModel propModel = null;

            // The device is found through obj.Device.InstNumber, not through the string Identifier
            // that GetPropertyModel and GetObjectModel use.
            var deviceModel = GetDeviceModel(obj);
            if (deviceModel != null)
            {
                // ObjectId is compared with == here. GetObjectModel and GetPropertyModel compare
                // the ToString text instead, so the two kinds of lookup agree only while equal ids
                // also print the same.
                var objModel = deviceModel?.Objects.FirstOrDefault(o => o.Object.ObjectId == obj.ObjectId);
                if (objModel != null)
                {
                    // The match is on PropertyId alone. When a model already exists, the property
                    // passed in is not stored; the model keeps the Object it was created with.
                    propModel = objModel.Properties.FirstOrDefault(p => p.Object.PropertyId == property.PropertyId);
                    if (propModel == null)
                    {
                        // Only the property level is created on demand. The device and the object
                        // must already be registered, otherwise the method returns null without
                        // adding anything. As long as properties are added only here, each object
                        // holds at most one model per PropertyId.
                        propModel = new BACnetPropertyModel
                        {
                            Object = property
                        };
                        // This adds to the shared object model, so GetPropertyModel and
                        // GetProperties see the new property straight away.
                        objModel.Properties.Add(propModel);
                    }
                }
            }

            // Null only when the device or the object is unknown. Once both exist, a model is
            // always returned, whether it was found or newly created.
            return propModel;
        }

        /// <summary>
        /// Get a BACnetPropertyModel by a combined string value
        /// </summary>
        public BACnetPropertyModel GetPropertyModel(string propertyID)
        {
            // Stays null on any miss: wrong part count, unknown device, object or property. A null
            // propertyID is not guarded and throws at the Split call.
            BACnetPropertyModel result = null;

            // split the string
            var ids = propertyID.Split(';');
            // The id must split into exactly three parts: device;object;property. "a;b;c" gives
            // three parts and is searched. "a;b" gives two parts and returns null. "a;b;c;" gives
            // four, because the trailing semicolon adds an empty fourth part, so it also returns
            // null. A device identifier that itself contains a semicolon can never be found this
            // way. An empty string splits into one part and returns null.
            if (ids.Length == 3)
            {
                // get the device
                var device = GetDeviceModel(ids[0]);
                if (device != null)
                {
                    // get the object
                    var objModel = device.Objects.FirstOrDefault(o => o.Object.ObjectId.ToString().Equals(ids[1]));
                    if (objModel != null)
                    {
                        // Object and property are matched by their ToString text with an ordinal,
                        // case-sensitive comparison. The second and third parts must therefore be
                        // built with the same ToString formatting as the stored ids, or nothing
                        // matches. This lookup never creates a property model. Properties only
                        // appear here after CheckExistingProperty has added them.
                        result = objModel.Properties.FirstOrDefault(p => p.Object.PropertyId.ToString().Equals(ids[2]));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get all properties from the given object and device
        /// </summary>
        public List<BACnetProperty> GetProperties(BACnetObject obj, string deviceID)
        {
            // The device is looked up by its string Identifier, not by the device instance carried
            // in obj.
            var objModel = GetObjectModel(obj, deviceID);
            if (objModel != null)
            {
                // A new list is returned, so changing it does not add or remove property models on
                // the object.
                return objModel.Properties.Select(p => p.Object).ToList();
            }
            // Null means the device or the object is unknown. A known object with no properties
            // gives an empty list.
            return null;
        }

        /// <summary>
        /// Get a BACnetDeviceModel by a given device instance
        /// </summary>
        public BACnetDeviceModel GetDeviceModel(BACnetObject obj)
        {
            // Devices whose Object is null are skipped before obj.Device is read. If no such
            // device is registered, a null obj.Device is never touched. Otherwise obj.Device must
            // be non-null. Only InstNumber is compared, and the first match wins.
            return Devices.FirstOrDefault(d => d.Object != null && d.Object.InstNumber == obj.Device.InstNumber);
        }

        /// <summary>
        /// Get a BACnetDeviceModel by its identifier
        /// </summary>
        public BACnetDeviceModel GetDeviceModel(string deviceID)
        {
            // string.Equals is ordinal and case-sensitive. A null deviceID matches nothing and
            // gives null. Every device checked before the match must have a non-null Identifier,
            // or the lookup throws.
            return Devices.FirstOrDefault(d => d.Identifier.Equals(deviceID));
        }

        /// <summary>
        /// Get a BACnetObjectModel by a given object instance and device id
        /// </summary>
        public BACnetObjectModel GetObjectModel(BACnetObject obj, string deviceID)
        {
            var dev = GetDeviceModel(deviceID);
            // An unknown deviceID returns null without looking at obj.
            if (dev != null)
            {
                // Both ObjectIds are compared as text, so two ids that print the same count as
                // equal. obj must be non-null once the device holds any object.
                return dev.Objects.FirstOrDefault(o => o.Object.ObjectId.ToString().Equals(obj.ObjectId.ToString()));
            }
            return null;
        }

        /// <summary>
        /// Get a list of BacnetObjects from a device
        /// </summary>
        public List<BACnetObject> GetObjects(BACnetDeviceInstance device)
        {
            // The device is matched by DeviceObjectId here. That is a third way of identifying a
            // device, next to InstNumber and Identifier. device must be non-null as soon as any
            // registered device has an Object.
            var deviceModel = Devices.FirstOrDefault(d => d.Object != null && d.Object.DeviceObjectId.Equals(device.DeviceObjectId));
            if (deviceModel != null)
            {
                // ToList builds a new list, so adding to it or removing from it leaves the device
                // model's Objects untouched.
                return deviceModel.Objects.Select(d => d.Object).ToList();
            }
            // Null means the device is unknown. A known device with no objects gives an empty list
            // instead, so callers must tell the two apart.
            return null;
        }
    }
}
