/*
 * Holds one BACnet object with its property models and works out which property identifiers count
 * as standard for that object's type. GetStandardProperties reads the type from Object and builds
 * a fresh list: four identifiers shared by all types, then a block picked by a switch. Each
 * per-type method first calls one of the layered default helpers, then appends its own
 * identifiers. Because every helper makes its base call before its own AddRange, the more general
 * entries come first in the result. Separately, UpdateStatusFlags searches the already filled
 * Properties list for the status-flags property and caches its bit string as text in StatusFlags.
 */
namespace SolreZo.WindowsGateway
{
    using SolreZo.BACnet.BACnetBaseLibrary;
    using SolreZo.BACnet.BACnetObjectLibrary;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Pairs a BACnetObject with the BACnetPropertyModel entries kept for it and a text form of its
    /// status flags. Nothing in the class assigns Object or fills Properties, so callers must set
    /// both first. GetStandardProperties dereferences Object, and UpdateStatusFlags only searches
    /// what Properties already holds.
    /// </summary>
    public class BACnetObjectModel
    {
        /// <summary>
        /// Text form of the status-flags bit string; only UpdateStatusFlags writes it. It starts as
        /// null. It keeps its last value when a later update finds no status-flags property, or
        /// finds one whose contents are not a bit string, so an earlier value can outlive the
        /// property it came from.
        /// </summary>
        public string StatusFlags;
        /// <summary>
        /// The BACnet object this model describes. GetStandardProperties reads
        /// Object.ObjectType.EnumValue with no null check, so calling it before Object is assigned
        /// throws a NullReferenceException.
        /// </summary>
        public BACnetObject Object;
        /// <summary>
        /// Refreshes StatusFlags from the property list. It takes the first entry whose property id
        /// is PROP_STATUS_FLAGS and asks that entry's contents for a bit string. Only on success
        /// does it store what BitDump returns when passed ';'. If Properties is empty, holds no
        /// such entry, or TryGetBitString returns false, the method returns without touching
        /// StatusFlags. It works only from what Properties holds, so call it after property values
        /// have been loaded there.
        /// </summary>
        public void UpdateStatusFlags()
        {
            // Update status flags.
            var sf = Properties.FirstOrDefault(p => p.Object.PropertyId.EnumValue == eBACnetPropertyId.PROP_STATUS_FLAGS);
            if (sf != null)
            {
                BACnetBitString bs = null;
                // TryGetBitString reports through its return value whether the contents hold a bit
                // string, and only then is bs filled and formatted. A status-flags property
                // holding any other kind of value therefore leaves StatusFlags as it was.
                if (sf.Object.PropertyContents.TryGetBitString(out bs))
                    StatusFlags = bs.BitDump(';');
            }
        }

        /// <summary>
        /// Property models for Object, filled by callers. It starts as an empty list rather than
        /// null, so UpdateStatusFlags can run before anything is added and simply finds no match.
        /// Order matters only for lookups by id, where the first match wins.
        /// </summary>
        public List<BACnetPropertyModel> Properties = new List<BACnetPropertyModel>();

        /// <summary>
        /// Builds a new list of property identifiers for Object's type. Each call allocates a fresh
        /// list, so callers may change the result without affecting later calls. The list starts
        /// with the four shared identifiers, followed by whatever the matching helper appends.
        /// Object types without a case get just those four. Example: an analog input gives 4 shared
        /// ids, 29 from AddDefaultAnalogObjectProperties and 2 of its own, 35 entries in all.
        /// </summary>
        public List<eBACnetPropertyId> GetStandardProperties()
        {
            // These four head the list for every object type, including types the switch does not
            // handle. None of the helpers below adds any of them again.
            var ids = new List<eBACnetPropertyId>()
                            {
                                eBACnetPropertyId.PROP_OBJECT_IDENTIFIER,
                                eBACnetPropertyId.PROP_OBJECT_TYPE,
                                eBACnetPropertyId.PROP_OBJECT_NAME,
                                eBACnetPropertyId.PROP_PROPERTY_LIST
                            };

            // Dispatches on the object-type enum to one helper per type. There is no default
            // branch, so any other enum value leaves the list with only the four shared ids. Each
            // helper appends to the same ids list in place and returns nothing, so the final order
            // is fixed by that helper's own call chain.
            switch (this.Object.ObjectType.EnumValue)
            {
                // The access-control types start here. The credential, rights and user helpers
                // build on the reliability set. The door and zone helpers use the full
                // intrinsic-reporting set. The access point uses intrinsic reporting plus
                // reliability.
                case eBACnetObjectType.OBJECT_ACCESS_CREDENTIAL:
                    this.AddAccessCredentialProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ACCESS_DOOR:
                    this.AddAccessDoorProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ACCESS_POINT:
                    this.AddAccessPointProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ACCESS_RIGHTS:
                    this.AddAccessRightsProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ACCESS_USER:
                    this.AddAccessUserProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ACCESS_ZONE:
                    this.AddAccessZoneProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ACCUMULATOR:
                    this.AddAccumulatorProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ALERT_ENROLLMENT:
                    this.AddAlertEnrollmentProperties(ids);
                    break;
                // Analog input, output and value share AddDefaultAnalogObjectProperties and differ
                // only in their tails. Input adds the device type and update interval. Output and
                // value both add the device type, priority array and relinquish default.
                case eBACnetObjectType.OBJECT_ANALOG_INPUT:
                    this.AddAnalogInputProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ANALOG_OUTPUT:
                    this.AddAnalogOutputProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_ANALOG_VALUE:
                    this.AddAnalogValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_AVERAGING:
                    this.AddAveragingProperties(ids);
                    break;
                // Binary input, output and value share AddDefaultBinaryObjectProperties, which
                // supplies 27 ids. Input adds 3 more, output 7 and value 5, so with the four
                // shared ids they return 34, 38 and 36 entries.
                case eBACnetObjectType.OBJECT_BINARY_INPUT:
                    this.AddBinaryInputProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_BINARY_OUTPUT:
                    this.AddBinaryOutputProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_BINARY_VALUE:
                    this.AddBinaryValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_BITSTRING_VALUE:
                    this.AddBitstringValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_CALENDAR:
                    this.AddCalendarProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_CHANNEL:
                    this.AddChannelProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_CHARACTERSTRING_VALUE:
                    this.AddCharacterstringValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_COMMAND:
                    this.AddCommandProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_CREDENTIAL_DATA_INPUT:
                    this.AddCredentialDataInputProperties(ids);
                    break;
                // The date, date-time and pattern value types all start from
                // AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties, as do the
                // octet-string, time-pattern and time value types further down. Only the two
                // date-time variants add PROP_IS_UTC.
                case eBACnetObjectType.OBJECT_DATEPATTERN_VALUE:
                    this.AddDatePatternValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_DATETIMEPATTERN_VALUE:
                    this.AddDateTimePatternValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_DATETIME_VALUE:
                    this.AddDateTimeValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_DATE_VALUE:
                    this.AddDateValueProperties(ids);
                    break;
                // Device gets the largest list: 2 default ids, then 24 and 26 more in two batches,
                // 56 entries with the shared four.
                case eBACnetObjectType.OBJECT_DEVICE:
                    this.AddDeviceProperties(ids);
                    break;
                // OBJECT_EVENT_LOG and OBJECT_EVENT_ENROLLMENT go to unrelated helpers. The log
                // helper builds on the logging set, while the enrollment helper builds on
                // intrinsic reporting plus reliability.
                case eBACnetObjectType.OBJECT_EVENT_LOG:
                    this.AddEventlogProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_EVENT_ENROLLMENT:
                    this.AddEvent_EnrollmentProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_FILE:
                    this.AddFileProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_GLOBAL_GROUP:
                    this.AddGlobalGroupProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_GROUP:
                    this.AddGroupProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_INTEGER_VALUE:
                    this.AddIntegerValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_LARGE_ANALOG_VALUE:
                    this.AddLargeAnalogValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT:
                    this.AddLifeSafetyPointProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE:
                    this.AddLifeSafetyZoneProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_LIGHTING_OUTPUT:
                    this.AddLightingOutputProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_LOAD_CONTROL:
                    this.AddLoadControlProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_LOOP:
                    this.AddLoopProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_MULTISTATE_INPUT:
                    this.AddMultistateInputProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_MULTISTATE_OUTPUT:
                    this.AddMultistateOutputProperties(ids);
                    break;
                // Multistate value dispatches to AddNMultistateValueProperties. All three
                // multistate helpers share AddDefaultMultistateObjectProperties and differ only in
                // their tails.
                case eBACnetObjectType.OBJECT_MULTISTATE_VALUE:
                    this.AddNMultistateValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_NETWORK_SECURITY:
                    this.AddNetworkSecurityProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_NOTIFICATION_CLASS:
                    this.AddNotificationClassProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_NOTIFICATION_FORWARDER:
                    this.AddNotificationForwarderProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_OCTETSTRING_VALUE:
                    this.AddOctetstringValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_POSITIVE_INTEGER_VALUE:
                    this.AddPositiveIntegerValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_PROGRAM:
                    this.AddProgramProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_PULSE_CONVERTER:
                    this.AddPulseConverterProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_SCHEDULE:
                    this.AddScheduleProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_STRUCTURED_VIEW:
                    this.AddStructuredViewProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_TIMEPATTERN_VALUE:
                    this.AddTimePatternValueProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_TIME_VALUE:
                    this.AddTimeValueProperties(ids);
                    break;
                // Both trend-log variants build on the logging set. The single-object one adds
                // PROP_COV_RESUBSCRIPTION_INTERVAL and PROP_CLIENT_COV_INCREMENT, which the
                // multiple variant leaves out.
                case eBACnetObjectType.OBJECT_TRENDLOG:
                    this.AddTrendlogProperties(ids);
                    break;
                case eBACnetObjectType.OBJECT_TRENDLOG_MULTIPLE:
                    this.AddTrendlogMultipleProperties(ids);
                    break;
            }

            // Nothing here filters or sorts the ids. AddRange appends every entry as given, so the
            // list holds exactly what the four shared ids and the chosen helper chain added, in
            // that order.
            return ids;
        }

        #region Default property sets

        /// <summary>
        /// Root of every helper chain; it appends the profile name and description. Every other
        /// default helper reaches this one through its base call. So whenever a case in the switch
        /// matches, these two ids come right after the four shared ones.
        /// </summary>
        private void AddDefaultProperties(List<eBACnetPropertyId> ids)
        {
            ids.AddRange(new List<eBACnetPropertyId>() 
            { 
                eBACnetPropertyId.PROP_PROFILE_NAME, 
                eBACnetPropertyId.PROP_DESCRIPTION 
            });
        }

        /// <summary>
        /// Adds status flags, reliability and the reliability-evaluation inhibit on top of the two
        /// default ids, 5 in all, with no event-reporting ids. The access credential, rights, user
        /// and lighting output helpers use it directly. The out-of-service and event-state helper
        /// extends it.
        /// </summary>
        private void AddDefaultReliabilityProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_STATUS_FLAGS, eBACnetPropertyId.PROP_RELIABILITY, eBACnetPropertyId.PROP_RELIABILITY_EVALUATION_INHIBIT });
        }

        /// <summary>
        /// The widest shared base, with 19 ids. Traced: 2 default ids, then 9 event ids, 2
        /// event-algorithm inhibits, 1 status flags, 2 time delays, and finally the 3 added here
        /// (reliability, its inhibit and out-of-service). The analog, binary and multistate
        /// defaults and many per-type helpers start from it, so an edit here changes all of their
        /// lists at once.
        /// </summary>
        private void AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(List<eBACnetPropertyId> ids)
        {
            // The base call has to run first so that reliability and out-of-service land after the
            // time-delay pair. Callers rely only on membership, but the returned order follows
            // this sequence.
            AddDefaultIntrinsicReportingPlusTimeDelayProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_RELIABILITY, eBACnetPropertyId.PROP_RELIABILITY_EVALUATION_INHIBIT, eBACnetPropertyId.PROP_OUT_OF_SERVICE });
        }

        /// <summary>
        /// Intrinsic reporting (14 ids) plus the two time-delay ids, 16 in all. Load control builds
        /// on this directly and lists reliability and its inhibit in its own tail, after present
        /// value and state description.
        /// </summary>
        private void AddDefaultIntrinsicReportingPlusTimeDelayProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_TIME_DELAY,eBACnetPropertyId.PROP_TIME_DELAY_NORMAL });
        }

        /// <summary>
        /// Adds status flags after the chain that stops short of it, giving 14 ids. Because of that
        /// split, alert enrollment can reuse the event ids and inhibits without receiving
        /// PROP_STATUS_FLAGS.
        /// </summary>
        private void AddDefaultIntrinsicReportingProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingNoneStatusFlagsProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_STATUS_FLAGS });
        }

        /// <summary>
        /// Intrinsic reporting plus reliability and its inhibit, 16 ids, with no out-of-service and
        /// no time delays. The access point and channel helpers append PROP_OUT_OF_SERVICE
        /// themselves. The event enrollment helper and the logging set build on it without adding
        /// out-of-service.
        /// </summary>
        private void AddDefaultIntrinsicReportingPlusReliabilityProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_RELIABILITY, eBACnetPropertyId.PROP_RELIABILITY_EVALUATION_INHIBIT });
        }

        /// <summary>
        /// The event ids plus the event-algorithm inhibit reference and inhibit, 13 ids, stopping
        /// before status flags. Only the alert-enrollment helper and
        /// AddDefaultIntrinsicReportingProperties call it directly.
        /// </summary>
        private void AddDefaultIntrinsicReportingNoneStatusFlagsProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingNoneEventAlgorithmProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_EVENT_ALGORITHM_INHIBIT_REF, eBACnetPropertyId.PROP_EVENT_ALGORITHM_INHIBIT });
        }

        /// <summary>
        /// Defaults plus nine event-reporting ids, 11 in all, without the event-algorithm inhibit
        /// pair. The nine are event state, detection enable, event enable, message texts and their
        /// config, time stamps, notification class, acked transitions and notify type. Two branches
        /// grow from here: the intrinsic-reporting chain, and the reliability and out-of-service
        /// variant used by credential data input, program and schedule.
        /// </summary>
        private void AddDefaultIntrinsicReportingNoneEventAlgorithmProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_EVENT_STATE, eBACnetPropertyId.PROP_EVENT_DETECTION_ENABLE, eBACnetPropertyId.PROP_EVENT_ENABLE, eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS, eBACnetPropertyId.PROP_EVENT_MESSAGE_TEXTS_CONFIG, eBACnetPropertyId.PROP_EVENT_TIME_STAMPS, eBACnetPropertyId.PROP_NOTIFICATION_CLASS, eBACnetPropertyId.PROP_ACKED_TRANSITIONS, eBACnetPropertyId.PROP_NOTIFY_TYPE });
        }

        /// <summary>
        /// The full base set (19) plus ten value and limit ids, 29 in all. The integer, large
        /// analog and positive integer value helpers write the same ten ids inline after the full
        /// base instead of calling this helper, so an edit here does not reach them.
        /// </summary>
        private void AddDefaultAnalogObjectProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_PRESENT_VALUE, eBACnetPropertyId.PROP_UNITS, eBACnetPropertyId.PROP_MIN_PRES_VALUE, eBACnetPropertyId.PROP_MAX_PRES_VALUE, eBACnetPropertyId.PROP_RESOLUTION, eBACnetPropertyId.PROP_COV_INCREMENT, eBACnetPropertyId.PROP_HIGH_LIMIT, eBACnetPropertyId.PROP_LOW_LIMIT, eBACnetPropertyId.PROP_DEADBAND, eBACnetPropertyId.PROP_LIMIT_ENABLE });
        }

        /// <summary>
        /// The full base set plus eight ids, 27 in all: present value, change-of-state time and
        /// count, the two reset times, elapsed active time, and the active and inactive texts.
        /// </summary>
        private void AddDefaultBinaryObjectProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_PRESENT_VALUE, eBACnetPropertyId.PROP_CHANGE_OF_STATE_TIME, eBACnetPropertyId.PROP_CHANGE_OF_STATE_COUNT, eBACnetPropertyId.PROP_TIME_OF_STATE_COUNT_RESET, eBACnetPropertyId.PROP_TIME_OF_ACTIVE_TIME_RESET, eBACnetPropertyId.PROP_ELAPSED_ACTIVE_TIME, eBACnetPropertyId.PROP_ACTIVE_TEXT, eBACnetPropertyId.PROP_INACTIVE_TEXT });
        }

        /// <summary>
        /// The event ids without the algorithm inhibits, then status flags, reliability, its
        /// inhibit and out-of-service, 11 + 4 = 15 ids. Compared with the full set, it lacks
        /// PROP_EVENT_ALGORITHM_INHIBIT_REF, PROP_EVENT_ALGORITHM_INHIBIT and both time-delay ids.
        /// </summary>
        private void AddDefaultIntrinsicReportingNoneEventAlgorithmPlusReliabilityPlusOutOfServiceProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingNoneEventAlgorithmProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_STATUS_FLAGS, eBACnetPropertyId.PROP_RELIABILITY, eBACnetPropertyId.PROP_RELIABILITY_EVALUATION_INHIBIT, eBACnetPropertyId.PROP_OUT_OF_SERVICE });
        }

        /// <summary>
        /// The reliability set (5) plus out-of-service and event state, 7 ids; event state is the
        /// only event-reporting id on this path. The date, date-time, pattern, octet-string and
        /// time value helpers all start from it. Each of them then adds present value, priority
        /// array and relinquish default.
        /// </summary>
        private void AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_OUT_OF_SERVICE, eBACnetPropertyId.PROP_EVENT_STATE });
        }
       
        /// <summary>
        /// Intrinsic reporting plus reliability (16) and ten ids covering start and stop times,
        /// buffer size, enable, stop-when-full, record counts and notification tracking, 26 in all.
        /// The event log adds only PROP_LOG_BUFFER. Both trend-log helpers also add interval,
        /// trigger and logging-type ids, and all three end with PROP_LOG_BUFFER.
        /// </summary>
        private void AddDefaultLoggingProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingPlusReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_START_TIME, eBACnetPropertyId.PROP_STOP_TIME, eBACnetPropertyId.PROP_BUFFER_SIZE, eBACnetPropertyId.PROP_ENABLE, eBACnetPropertyId.PROP_STOP_WHEN_FULL, eBACnetPropertyId.PROP_RECORD_COUNT, eBACnetPropertyId.PROP_TOTAL_RECORD_COUNT, eBACnetPropertyId.PROP_RECORDS_SINCE_NOTIFICATION, eBACnetPropertyId.PROP_LAST_NOTIFY_RECORD, eBACnetPropertyId.PROP_NOTIFICATION_THRESHOLD });
        }

        /// <summary>
        /// The full base (19) plus present value, number of states and state text, 22 ids. Input
        /// adds device type, alarm values and fault values. Output adds device type, priority
        /// array, relinquish default and feedback value. Value adds priority array, relinquish
        /// default, alarm values and fault values.
        /// </summary>
        private void AddDefaultMultistateObjectProperties(List<eBACnetPropertyId> ids)
        {
            AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() { eBACnetPropertyId.PROP_PRESENT_VALUE, eBACnetPropertyId.PROP_NUMBER_OF_STATES, eBACnetPropertyId.PROP_STATE_TEXT });
        }

        #endregion
        #region Property sets for each object type

        /// <summary>
        /// The reliability set, then the global identifier, credential status and disable ids,
        /// absentee limit, activation and expiration times, the remaining-days and remaining-uses
        /// counters, last-use and last-access details, and the rights, factors and exemptions. No
        /// event-reporting or out-of-service ids appear on this path.
        /// </summary>
        private void AddAccessCredentialProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_GLOBAL_IDENTIFIER,
                                 eBACnetPropertyId.PROP_CREDENTIAL_STATUS,
                                 eBACnetPropertyId.PROP_CREDENTIAL_DISABLE,
                                 eBACnetPropertyId.PROP_ABSENTEE_LIMIT,
                                 eBACnetPropertyId.PROP_ACTIVATION_TIME,
                                 eBACnetPropertyId.PROP_EXPIRATION_TIME,
                                 eBACnetPropertyId.PROP_DAYS_REMAINING,
                                 eBACnetPropertyId.PROP_USES_REMAINING,
                                 eBACnetPropertyId.PROP_TRACE_FLAG,
                                 eBACnetPropertyId.PROP_EXTENDED_TIME_ENABLE,
                                 eBACnetPropertyId.PROP_LAST_USE_TIME,
                                 eBACnetPropertyId.PROP_CREDENTIAL_DISABLE,
                                 eBACnetPropertyId.PROP_LAST_ACCESS_POINT,
                                 eBACnetPropertyId.PROP_LAST_ACCESS_EVENT,
                                 eBACnetPropertyId.PROP_THREAT_AUTHORITY,
                                 eBACnetPropertyId.PROP_REASON_FOR_DISABLE,
                                 eBACnetPropertyId.PROP_AUTHENTICATION_FACTORS,
                                 eBACnetPropertyId.PROP_ASSIGNED_ACCESS_RIGHTS,
                                 eBACnetPropertyId.PROP_BELONGS_TO,
                                 eBACnetPropertyId.PROP_AUTHORIZATION_EXEMPTIONS
                             });
        }

        /// <summary>
        /// The full base set, then present value, priority array and relinquish default. Door
        /// status, lock and secured status, members, the four door timing ids, alarm state, masked
        /// alarm values, maintenance flag, and alarm and fault values follow. Count: 4 shared + 19
        /// base + 16 here = 39 entries.
        /// </summary>
        private void AddAccessDoorProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                                 eBACnetPropertyId.PROP_DOOR_STATUS,
                                 eBACnetPropertyId.PROP_LOCK_STATUS,
                                 eBACnetPropertyId.PROP_SECURED_STATUS,
                                 eBACnetPropertyId.PROP_DOOR_MEMBERS,
                                 eBACnetPropertyId.PROP_DOOR_PULSE_TIME,
                                 eBACnetPropertyId.PROP_DOOR_EXTENDED_PULSE_TIME,
                                 eBACnetPropertyId.PROP_DOOR_UNLOCK_DELAY_TIME,
                                 eBACnetPropertyId.PROP_DOOR_OPEN_TOO_LONG_TIME,
                                 eBACnetPropertyId.PROP_DOOR_ALARM_STATE,
                                 eBACnetPropertyId.PROP_MASKED_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_MAINTENANCE_REQUIRED,
                                 eBACnetPropertyId.PROP_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_FAULT_VALUES
                             });
        }

        /// <summary>
        /// Builds on intrinsic reporting plus reliability and supplies PROP_OUT_OF_SERVICE itself
        /// as the first appended id. It therefore sits right after the reliability pair, but no
        /// time-delay ids are present. The 32 appended ids cover authentication policies, lockout
        /// and failed attempts, occupancy enforcement, access-event details, doors and zones: 4 +
        /// 16 + 32 = 52 entries.
        /// </summary>
        private void AddAccessPointProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                eBACnetPropertyId.PROP_OUT_OF_SERVICE,
                                eBACnetPropertyId.PROP_ACTIVE_AUTHENTICATION_POLICY,
                                eBACnetPropertyId.PROP_NUMBER_OF_AUTHENTICATION_POLICIES,
                                eBACnetPropertyId.PROP_AUTHENTICATION_POLICY_NAMES,
                                eBACnetPropertyId.PROP_VERIFICATION_TIME,
                                eBACnetPropertyId.PROP_LOCKOUT,
                                eBACnetPropertyId.PROP_LOCKOUT_RELINQUISH_TIME,
                                eBACnetPropertyId.PROP_FAILED_ATTEMPTS,
                                eBACnetPropertyId.PROP_MAX_FAILED_ATTEMPTS,
                                eBACnetPropertyId.PROP_FAILED_ATTEMPTS_TIME,
                                eBACnetPropertyId.PROP_OCCUPANCY_UPPER_LIMIT_ENFORCED,
                                eBACnetPropertyId.PROP_OCCUPANCY_LOWER_LIMIT_ENFORCED,
                                eBACnetPropertyId.PROP_OCCUPANCY_COUNT_ADJUST,
                                eBACnetPropertyId.PROP_ACCOMPANIMENT_TIME,
                                eBACnetPropertyId.PROP_ACCESS_EVENT_TAG,
                                eBACnetPropertyId.PROP_ACCESS_EVENT_TIME,
                                eBACnetPropertyId.PROP_PRIORITY_FOR_WRITING,
                                eBACnetPropertyId.PROP_MUSTER_POINT,
                                eBACnetPropertyId.PROP_TRANSACTION_NOTIFICATION_CLASS,
                                eBACnetPropertyId.PROP_ACCESS_EVENT_AUTHENTICATION_FACTOR,
                                eBACnetPropertyId.PROP_AUTHENTICATION_STATUS,
                                eBACnetPropertyId.PROP_AUTHENTICATION_POLICY_LIST,
                                eBACnetPropertyId.PROP_AUTHORIZATION_MODE,
                                eBACnetPropertyId.PROP_FAILED_ATTEMPT_EVENTS,
                                eBACnetPropertyId.PROP_THREAT_LEVEL,
                                eBACnetPropertyId.PROP_ACCESS_EVENT,
                                eBACnetPropertyId.PROP_ACCESS_EVENT_CREDENTIAL,
                                eBACnetPropertyId.PROP_ACCESS_DOORS,
                                eBACnetPropertyId.PROP_ZONE_TO,
                                eBACnetPropertyId.PROP_ZONE_FROM,
                                eBACnetPropertyId.PROP_ACCESS_ALARM_EVENTS,
                                eBACnetPropertyId.PROP_ACCESS_TRANSACTION_EVENTS
                             });
        }

        /// <summary>
        /// The reliability set plus global identifier, enable, accompaniment and the negative and
        /// positive access rule lists, 4 + 5 + 5 = 14 entries. Like the credential and user
        /// helpers, it carries no event-reporting ids.
        /// </summary>
        private void AddAccessRightsProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_GLOBAL_IDENTIFIER,
                                 eBACnetPropertyId.PROP_ENABLE,
                                 eBACnetPropertyId.PROP_ACCOMPANIMENT,
                                 eBACnetPropertyId.PROP_NEGATIVE_ACCESS_RULES,
                                 eBACnetPropertyId.PROP_POSITIVE_ACCESS_RULES
                             });
        }

        /// <summary>
        /// The same reliability base as access rights, followed by 8 ids, 17 entries in total. They
        /// are the global identifier, user name, external identifier, information reference, user
        /// type, members, member-of and credentials.
        /// </summary>
        private void AddAccessUserProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                 eBACnetPropertyId.PROP_GLOBAL_IDENTIFIER, 
                                 eBACnetPropertyId.PROP_USER_NAME, 
                                 eBACnetPropertyId.PROP_USER_EXTERNAL_IDENTIFIER, 
                                 eBACnetPropertyId.PROP_USER_INFORMATION_REFERENCE,
                                 eBACnetPropertyId.PROP_USER_TYPE, 
                                 eBACnetPropertyId.PROP_MEMBERS,
                                 eBACnetPropertyId.PROP_MEMBER_OF, 
                                 eBACnetPropertyId.PROP_CREDENTIALS
                             });
        }

        /// <summary>
        /// The full base set, then occupancy counting and limits, last credential added and removed
        /// with their times, occupancy state, passback mode and timeout, credentials in zone, alarm
        /// values, and the entry and exit point lists. No present value is appended, unlike the
        /// door helper built on the same base: 4 + 19 + 17 = 40 entries.
        /// </summary>
        private void AddAccessZoneProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                eBACnetPropertyId.PROP_OCCUPANCY_COUNT_ENABLE,
                                eBACnetPropertyId.PROP_ADJUST_VALUE,
                                eBACnetPropertyId.PROP_OCCUPANCY_COUNT,
                                eBACnetPropertyId.PROP_PASSBACK_TIMEOUT,
                                eBACnetPropertyId.PROP_GLOBAL_IDENTIFIER,
                                eBACnetPropertyId.PROP_OCCUPANCY_UPPER_LIMIT,
                                eBACnetPropertyId.PROP_OCCUPANCY_LOWER_LIMIT,
                                eBACnetPropertyId.PROP_LAST_CREDENTIAL_ADDED,
                                eBACnetPropertyId.PROP_LAST_CREDENTIAL_ADDED_TIME,
                                eBACnetPropertyId.PROP_LAST_CREDENTIAL_REMOVED,
                                eBACnetPropertyId.PROP_LAST_CREDENTIAL_REMOVED_TIME,
                                eBACnetPropertyId.PROP_OCCUPANCY_STATE,
                                eBACnetPropertyId.PROP_PASSBACK_MODE,
                                eBACnetPropertyId.PROP_CREDENTIALS_IN_ZONE,
                                eBACnetPropertyId.PROP_ALARM_VALUES,
                                eBACnetPropertyId.PROP_ENTRY_POINTS,
                                eBACnetPropertyId.PROP_EXIT_POINTS
                             });
        }

        /// <summary>
        /// The full base set, then its own value ids: present value, units, high and low limit,
        /// limit enable and maximum present value. Monitoring interval, logging object and record,
        /// pulse rate, value-before-change, change time, value-set, prescale, scale and device type
        /// follow. It does not call AddDefaultAnalogObjectProperties, and its list has no deadband,
        /// minimum, resolution or COV-increment ids: 4 + 19 + 16 = 39.
        /// </summary>
        private void AddAccumulatorProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                eBACnetPropertyId.PROP_PRESENT_VALUE,
                                eBACnetPropertyId.PROP_UNITS,
                                eBACnetPropertyId.PROP_HIGH_LIMIT,
                                eBACnetPropertyId.PROP_LOW_LIMIT,
                                eBACnetPropertyId.PROP_LIMIT_ENABLE,
                                eBACnetPropertyId.PROP_MAX_PRES_VALUE,
                                eBACnetPropertyId.PROP_LIMIT_MONITORING_INTERVAL,
                                eBACnetPropertyId.PROP_LOGGING_OBJECT,
                                eBACnetPropertyId.PROP_PULSE_RATE,
                                eBACnetPropertyId.PROP_VALUE_BEFORE_CHANGE,
                                eBACnetPropertyId.PROP_VALUE_CHANGE_TIME,
                                eBACnetPropertyId.PROP_VALUE_SET,
                                eBACnetPropertyId.PROP_LOGGING_RECORD,
                                eBACnetPropertyId.PROP_PRESCALE,
                                eBACnetPropertyId.PROP_SCALE,
                                eBACnetPropertyId.PROP_DEVICE_TYPE
                             });
        }
        
        /// <summary>
        /// Uses the set that stops before status flags, so the list carries the event ids and
        /// algorithm inhibits but no PROP_STATUS_FLAGS, then only present value: 4 + 13 + 1 = 18
        /// entries. UpdateStatusFlags searches Properties, not this list, so it behaves the same
        /// for this type.
        /// </summary>
        private void AddAlertEnrollmentProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingNoneStatusFlagsProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE
                             });
        }

        /// <summary>
        /// The analog default (29) plus device type and update interval. This gives the 35-entry
        /// list traced for GetStandardProperties.
        /// </summary>
        private void AddAnalogInputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultAnalogObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                eBACnetPropertyId.PROP_DEVICE_TYPE,
                                eBACnetPropertyId.PROP_UPDATE_INTERVAL
                             });
        }

        /// <summary>
        /// The analog default plus device type, priority array and relinquish default, 4 + 29 + 3 =
        /// 36 entries.
        /// </summary>
        private void AddAnalogOutputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultAnalogObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                eBACnetPropertyId.PROP_DEVICE_TYPE,
                                eBACnetPropertyId.PROP_PRIORITY_ARRAY, 
                                eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// Appends the same three ids in the same order as the analog output helper, so both types
        /// return identical 36-entry lists. An edit to one method does not carry over to the other.
        /// </summary>
        private void AddAnalogValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultAnalogObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                eBACnetPropertyId.PROP_DEVICE_TYPE,
                                eBACnetPropertyId.PROP_PRIORITY_ARRAY, 
                                eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// Uses only the two default ids as its base, with no status, reliability or event ids. The
        /// eleven appended ids cover attempted and valid samples, the average, minimum and maximum
        /// with their timestamps, variance, the referenced property, and the window interval and
        /// sample count: 4 + 2 + 11 = 17 entries.
        /// </summary>
        private void AddAveragingProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_ATTEMPTED_SAMPLES,
                                 eBACnetPropertyId.PROP_AVERAGE_VALUE,
                                 eBACnetPropertyId.PROP_MAXIMUM_VALUE,
                                 eBACnetPropertyId.PROP_MAXIMUM_VALUE_TIMESTAMP,
                                 eBACnetPropertyId.PROP_MINIMUM_VALUE,
                                 eBACnetPropertyId.PROP_MINIMUM_VALUE_TIMESTAMP,
                                 eBACnetPropertyId.PROP_OBJECT_PROPERTY_REFERENCE,
                                 eBACnetPropertyId.PROP_VALID_SAMPLES,
                                 eBACnetPropertyId.PROP_VARIANCE_VALUE,
                                 eBACnetPropertyId.PROP_WINDOW_INTERVAL,
                                 eBACnetPropertyId.PROP_WINDOW_SAMPLES
                             });
        }

        /// <summary>
        /// The binary default (27) plus alarm value, polarity and device type, 34 entries.
        /// </summary>
        private void AddBinaryInputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultBinaryObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                eBACnetPropertyId.PROP_ALARM_VALUE,
                                eBACnetPropertyId.PROP_POLARITY,
                                eBACnetPropertyId.PROP_DEVICE_TYPE
                             });
        }

        /// <summary>
        /// Adds device type, polarity, feedback value, minimum off and on times, priority array and
        /// relinquish default, 38 entries. Unlike the input and value helpers, it adds no alarm
        /// value.
        /// </summary>
        private void AddBinaryOutputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultBinaryObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_DEVICE_TYPE,
                                 eBACnetPropertyId.PROP_POLARITY,
                                 eBACnetPropertyId.PROP_FEEDBACK_VALUE,
                                 eBACnetPropertyId.PROP_MINIMUM_OFF_TIME,
                                 eBACnetPropertyId.PROP_MINIMUM_ON_TIME,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// Adds alarm value, minimum off and on times, priority array and relinquish default, but
        /// neither polarity nor device type, 36 entries.
        /// </summary>
        private void AddBinaryValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultBinaryObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_ALARM_VALUE,
                                 eBACnetPropertyId.PROP_MINIMUM_OFF_TIME,
                                 eBACnetPropertyId.PROP_MINIMUM_ON_TIME,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// The full base plus present value, priority array, relinquish default, bit mask, alarm
        /// values and bit text, 4 + 19 + 6 = 29 entries.
        /// </summary>
        private void AddBitstringValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                             eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                             eBACnetPropertyId.PROP_BIT_MASK,
                             eBACnetPropertyId.PROP_ALARM_VALUES,
                             eBACnetPropertyId.PROP_BIT_TEXT
                         });
        }

        /// <summary>
        /// The defaults plus the date list and present value, 8 entries, with no status,
        /// reliability or event ids.
        /// </summary>
        private void AddCalendarProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_DATE_LIST,
                             eBACnetPropertyId.PROP_PRESENT_VALUE
                         });
        }

        /// <summary>
        /// Intrinsic reporting plus reliability, then present value and out-of-service. Last
        /// priority, write status, the object-property reference list, execution delay, group-delay
        /// inhibit, channel number and control groups follow: 4 + 16 + 9 = 29 entries.
        /// </summary>
        private void AddChannelProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_OUT_OF_SERVICE,
                                 eBACnetPropertyId.PROP_LAST_PRIORITY,
                                 eBACnetPropertyId.PROP_WRITE_STATUS,
                                 eBACnetPropertyId.PROP_LIST_OF_OBJECT_PROPERTY_REFERENCES,
                                 eBACnetPropertyId.PROP_EXECUTION_DELAY,
                                 eBACnetPropertyId.PROP_ALLOW_GROUP_DELAY_INHIBIT,
                                 eBACnetPropertyId.PROP_CHANNEL_NUMBER,
                                 eBACnetPropertyId.PROP_CONTROL_GROUPS
                             });
        }

        /// <summary>
        /// The full base plus present value, priority array, relinquish default, alarm values and
        /// fault values, 4 + 19 + 5 = 28 entries.
        /// </summary>
        private void AddCharacterstringValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                             eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                             eBACnetPropertyId.PROP_ALARM_VALUES,
                             eBACnetPropertyId.PROP_FAULT_VALUES
                         });
        }

        /// <summary>
        /// The defaults plus present value, the in-process and all-writes-successful flags, and the
        /// action text and action lists, 11 entries, with no status or event ids.
        /// </summary>
        private void AddCommandProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_IN_PROCESS,
                                 eBACnetPropertyId.PROP_ALL_WRITES_SUCCESSFUL,
                                 eBACnetPropertyId.PROP_ACTION_TEXT,
                                 eBACnetPropertyId.PROP_ACTION
                             });
        }

        /// <summary>
        /// The event ids without the algorithm inhibits, plus status, reliability and
        /// out-of-service (15). Present value, update time, and the supported format classes and
        /// formats follow: 4 + 15 + 4 = 23 entries.
        /// </summary>
        private void AddCredentialDataInputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingNoneEventAlgorithmPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_UPDATE_TIME,
                                 eBACnetPropertyId.PROP_SUPPORTED_FORMAT_CLASSES,
                                 eBACnetPropertyId.PROP_SUPPORTED_FORMATS
                             });
        }

        /// <summary>
        /// The 7-id base plus present value, priority array and relinquish default, 14 entries. The
        /// date, time and time-pattern helpers return the same number.
        /// </summary>
        private void AddDatePatternValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                             eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                         });
        }

        /// <summary>
        /// Same as the date-pattern helper plus PROP_IS_UTC at the end, 15 entries.
        /// </summary>
        private void AddDateTimePatternValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                                 eBACnetPropertyId.PROP_IS_UTC
                             });
        }
        
        /// <summary>
        /// Appends the same four ids in the same order as the date-time pattern helper, so both
        /// return 15 entries.
        /// </summary>
        private void AddDateTimeValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                             eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                             eBACnetPropertyId.PROP_IS_UTC
                         });
        }

        /// <summary>
        /// Same content as the date-pattern helper: the 7-id base and three appended ids, 14
        /// entries.
        /// </summary>
        private void AddDateValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// Uses only the two defaults as a base, then two AddRange batches whose result is the
        /// first batch followed by the second. Device gets no status flags, reliability or event
        /// ids, so the total is 4 + 2 + 24 + 26 = 56 entries.
        /// </summary>
        private void AddDeviceProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_VENDOR_NAME,
                             eBACnetPropertyId.PROP_VENDOR_IDENTIFIER,
                             eBACnetPropertyId.PROP_OBJECT_LIST,
                             eBACnetPropertyId.PROP_MODEL_NAME,
                             eBACnetPropertyId.PROP_FIRMWARE_REVISION,
                             eBACnetPropertyId.PROP_APPLICATION_SOFTWARE_VERSION,
                             eBACnetPropertyId.PROP_SEGMENTATION_SUPPORTED,
                             eBACnetPropertyId.PROP_MAX_SEGMENTS_ACCEPTED,
                             eBACnetPropertyId.PROP_MAX_APDU_LENGTH_ACCEPTED,
                             eBACnetPropertyId.PROP_APDU_SEGMENT_TIMEOUT,
                             eBACnetPropertyId.PROP_APDU_TIMEOUT,
                             eBACnetPropertyId.PROP_NUMBER_OF_APDU_RETRIES,
                             eBACnetPropertyId.PROP_PROTOCOL_VERSION,
                             eBACnetPropertyId.PROP_PROTOCOL_REVISION,
                             eBACnetPropertyId.PROP_ACTIVE_VT_SESSIONS,
                             eBACnetPropertyId.PROP_ACTIVE_COV_SUBSCRIPTIONS,
                             eBACnetPropertyId.PROP_UTC_TIME_SYNCHRONIZATION_RECIPIENTS,
                             eBACnetPropertyId.PROP_DEVICE_ADDRESS_BINDING,
                             eBACnetPropertyId.PROP_MANUAL_SLAVE_ADDRESS_BINDING,
                             eBACnetPropertyId.PROP_SLAVE_ADDRESS_BINDING,
                             eBACnetPropertyId.PROP_STRUCTURED_OBJECT_LIST,
                             eBACnetPropertyId.PROP_SYSTEM_STATUS,
                             eBACnetPropertyId.PROP_LOCATION,
                             eBACnetPropertyId.PROP_VT_CLASSES_SUPPORTED
                         });
            // The second batch continues the same list. Its 26 ids follow the first 24 in written
            // order and cover serial number, object types supported, local time and date, restart
            // and backup or restore state, synchronization and restart-notification recipients,
            // and services supported.
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_SERIAL_NUMBER,
                             eBACnetPropertyId.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED,
                             eBACnetPropertyId.PROP_LOCAL_TIME,
                             eBACnetPropertyId.PROP_LOCAL_DATE,
                             eBACnetPropertyId.PROP_UTC_OFFSET,
                             eBACnetPropertyId.PROP_DAYLIGHT_SAVINGS_STATUS,
                             eBACnetPropertyId.PROP_ALIGN_INTERVALS,
                             eBACnetPropertyId.PROP_INTERVAL_OFFSET,
                             eBACnetPropertyId.PROP_LAST_RESTORE_TIME,
                             eBACnetPropertyId.PROP_TIME_OF_DEVICE_RESTART,
                             eBACnetPropertyId.PROP_MAX_MASTER,
                             eBACnetPropertyId.PROP_MAX_INFO_FRAMES,
                             eBACnetPropertyId.PROP_DATABASE_REVISION,
                             eBACnetPropertyId.PROP_CONFIGURATION_FILES,
                             eBACnetPropertyId.PROP_BACKUP_FAILURE_TIMEOUT,
                             eBACnetPropertyId.PROP_SLAVE_PROXY_ENABLE,
                             eBACnetPropertyId.PROP_AUTO_SLAVE_DISCOVERY,
                             eBACnetPropertyId.PROP_LAST_RESTART_REASON,
                             eBACnetPropertyId.PROP_TIME_SYNCHRONIZATION_INTERVAL,
                             eBACnetPropertyId.PROP_RESTORE_PREPARATION_TIME,
                             eBACnetPropertyId.PROP_BACKUP_PREPARATION_TIME,
                             eBACnetPropertyId.PROP_RESTORE_COMPLETION_TIME,
                             eBACnetPropertyId.PROP_BACKUP_AND_RESTORE_STATE,
                             eBACnetPropertyId.PROP_TIME_SYNCHRONIZATION_RECIPIENTS,
                             eBACnetPropertyId.PROP_RESTART_NOTIFICATION_RECIPIENTS,
                             eBACnetPropertyId.PROP_PROTOCOL_SERVICES_SUPPORTED
                         });
        }

        /// <summary>
        /// The logging set (26) plus the log buffer, 31 entries.
        /// </summary>
        private void AddEventlogProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultLoggingProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_LOG_BUFFER
                         });
        }

        /// <summary>
        /// Intrinsic reporting plus reliability (16), then time delay normal, event type and
        /// parameters, fault type and parameters, and the object-property reference. Because this
        /// path skips the time-delay helper, PROP_TIME_DELAY_NORMAL is present but PROP_TIME_DELAY
        /// is not: 4 + 16 + 6 = 26 entries.
        /// </summary>
        private void AddEvent_EnrollmentProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_TIME_DELAY_NORMAL,
                                 eBACnetPropertyId.PROP_EVENT_TYPE,
                                 eBACnetPropertyId.PROP_EVENT_PARAMETERS,
                                 eBACnetPropertyId.PROP_FAULT_TYPE,
                                 eBACnetPropertyId.PROP_FAULT_PARAMETERS,
                                 eBACnetPropertyId.PROP_OBJECT_PROPERTY_REFERENCE
                             });
        }
        
        /// <summary>
        /// The defaults plus file size, record count, the read-only and archive flags, access
        /// method, modification date and file type, 13 entries, with no status ids.
        /// </summary>
        private void AddFileProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                 eBACnetPropertyId.PROP_FILE_SIZE,
                                 eBACnetPropertyId.PROP_RECORD_COUNT,
                                 eBACnetPropertyId.PROP_READ_ONLY,
                                 eBACnetPropertyId.PROP_ARCHIVE,
                                 eBACnetPropertyId.PROP_FILE_ACCESS_METHOD,
                                 eBACnetPropertyId.PROP_MODIFICATION_DATE,
                                 eBACnetPropertyId.PROP_FILE_TYPE
                             });
        }

        /// <summary>
        /// The full base set plus present value, member status flags, client COV increment, the
        /// COVU period and recipients, update and requested update intervals, COV resubscription
        /// interval, and group member names and members: 4 + 19 + 10 = 33 entries.
        /// </summary>
        private void AddGlobalGroupProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_MEMBER_STATUS_FLAGS,
                                 eBACnetPropertyId.PROP_CLIENT_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_COVU_PERIOD,
                                 eBACnetPropertyId.PROP_COVU_RECIPIENTS,
                                 eBACnetPropertyId.PROP_UPDATE_INTERVAL,
                                 eBACnetPropertyId.PROP_REQUESTED_UPDATE_INTERVAL,
                                 eBACnetPropertyId.PROP_COV_RESUBSCRIPTION_INTERVAL,
                                 eBACnetPropertyId.PROP_GROUP_MEMBER_NAMES,
                                 eBACnetPropertyId.PROP_GROUP_MEMBERS
                             });
        }

        /// <summary>
        /// The defaults plus the group member list and present value, 8 entries, the same size as
        /// calendar.
        /// </summary>
        private void AddGroupProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_LIST_OF_GROUP_MEMBERS,
                             eBACnetPropertyId.PROP_PRESENT_VALUE
                         });
        }

        /// <summary>
        /// The full base, then the same ten value and limit ids as AddDefaultAnalogObjectProperties
        /// written inline, then priority array and relinquish default: 4 + 19 + 12 = 35 entries.
        /// </summary>
        private void AddIntegerValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_UNITS,
                                 eBACnetPropertyId.PROP_MIN_PRES_VALUE,
                                 eBACnetPropertyId.PROP_MAX_PRES_VALUE,
                                 eBACnetPropertyId.PROP_RESOLUTION,
                                 eBACnetPropertyId.PROP_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_HIGH_LIMIT,
                                 eBACnetPropertyId.PROP_LOW_LIMIT,
                                 eBACnetPropertyId.PROP_DEADBAND,
                                 eBACnetPropertyId.PROP_LIMIT_ENABLE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// The same ids as the integer value helper plus PROP_FAULT_VALUES at the end, 36 entries.
        /// </summary>
        private void AddLargeAnalogValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_UNITS,
                                 eBACnetPropertyId.PROP_MIN_PRES_VALUE,
                                 eBACnetPropertyId.PROP_MAX_PRES_VALUE,
                                 eBACnetPropertyId.PROP_RESOLUTION,
                                 eBACnetPropertyId.PROP_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_HIGH_LIMIT,
                                 eBACnetPropertyId.PROP_LOW_LIMIT,
                                 eBACnetPropertyId.PROP_DEADBAND,
                                 eBACnetPropertyId.PROP_LIMIT_ENABLE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                                 eBACnetPropertyId.PROP_FAULT_VALUES
                             });
        }

        /// <summary>
        /// The full base plus present value, units, tracking value, device type, mode, silenced,
        /// operation expected and maintenance flag. Setting, direct reading, accepted modes,
        /// member-of, and the life-safety alarm, alarm and fault value lists follow: 4 + 19 + 15 =
        /// 38 entries.
        /// </summary>
        private void AddLifeSafetyPointProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_UNITS,
                                 eBACnetPropertyId.PROP_TRACKING_VALUE,
                                 eBACnetPropertyId.PROP_DEVICE_TYPE,
                                 eBACnetPropertyId.PROP_MODE,
                                 eBACnetPropertyId.PROP_SILENCED,
                                 eBACnetPropertyId.PROP_OPERATION_EXPECTED,
                                 eBACnetPropertyId.PROP_MAINTENANCE_REQUIRED,
                                 eBACnetPropertyId.PROP_SETTING,
                                 eBACnetPropertyId.PROP_DIRECT_READING,
                                 eBACnetPropertyId.PROP_ACCEPTED_MODES,
                                 eBACnetPropertyId.PROP_MEMBER_OF,
                                 eBACnetPropertyId.PROP_LIFE_SAFETY_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_FAULT_VALUES
                             });
        }

        /// <summary>
        /// Like the life-safety point but without units, setting or direct reading, and with
        /// PROP_ZONE_MEMBERS before member-of: 4 + 19 + 13 = 36 entries.
        /// </summary>
        private void AddLifeSafetyZoneProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_TRACKING_VALUE,
                                 eBACnetPropertyId.PROP_DEVICE_TYPE,
                                 eBACnetPropertyId.PROP_MODE,
                                 eBACnetPropertyId.PROP_SILENCED,
                                 eBACnetPropertyId.PROP_OPERATION_EXPECTED,
                                 eBACnetPropertyId.PROP_MAINTENANCE_REQUIRED,
                                 eBACnetPropertyId.PROP_ACCEPTED_MODES,
                                 eBACnetPropertyId.PROP_ZONE_MEMBERS,
                                 eBACnetPropertyId.PROP_MEMBER_OF,
                                 eBACnetPropertyId.PROP_LIFE_SAFETY_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_FAULT_VALUES
                             });
        }

        /// <summary>
        /// Uses only the reliability set, so no event-reporting ids appear. Out-of-service is
        /// appended by this helper, after present value, priority array and relinquish default. The
        /// 21 appended ids go on through lighting command and its priority, fade, ramp and step
        /// defaults, egress, transition, feedback, power and actual-value limits: 4 + 5 + 21 = 30
        /// entries.
        /// </summary>
        private void AddLightingOutputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabilityProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY, 
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                                 eBACnetPropertyId.PROP_OUT_OF_SERVICE,
                                 eBACnetPropertyId.PROP_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_TRACKING_VALUE,
                                 eBACnetPropertyId.PROP_LIGHTING_COMMAND,
                                 eBACnetPropertyId.PROP_LIGHTING_COMMAND_DEFAULT_PRIORITY,
                                 eBACnetPropertyId.PROP_IN_PROGRESS,
                                 eBACnetPropertyId.PROP_BLINK_WARN_ENABLE,
                                 eBACnetPropertyId.PROP_EGRESS_TIME,
                                 eBACnetPropertyId.PROP_EGRESS_ACTIVE,
                                 eBACnetPropertyId.PROP_DEFAULT_FADE_TIME,
                                 eBACnetPropertyId.PROP_DEFAULT_RAMP_RATE,
                                 eBACnetPropertyId.PROP_DEFAULT_STEP_INCREMENT,
                                 eBACnetPropertyId.PROP_TRANSITION,
                                 eBACnetPropertyId.PROP_FEEDBACK_VALUE,
                                 eBACnetPropertyId.PROP_POWER,
                                 eBACnetPropertyId.PROP_INSTANTANEOUS_POWER,
                                 eBACnetPropertyId.PROP_MIN_ACTUAL_VALUE,
                                 eBACnetPropertyId.PROP_MAX_ACTUAL_VALUE
                             });
        }

        /// <summary>
        /// Builds on the time-delay set, which has no reliability ids, and lists reliability and
        /// its inhibit itself after present value and state description. Shed duration, duty
        /// window, baseline and the shed-level ids follow; out-of-service never appears on this
        /// path: 4 + 16 + 14 = 34 entries.
        /// </summary>
        private void AddLoadControlProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_STATE_DESCRIPTION,
                                 eBACnetPropertyId.PROP_RELIABILITY,
                                 eBACnetPropertyId.PROP_RELIABILITY_EVALUATION_INHIBIT,
                                 eBACnetPropertyId.PROP_START_TIME,
                                 eBACnetPropertyId.PROP_SHED_DURATION,
                                 eBACnetPropertyId.PROP_ENABLE,
                                 eBACnetPropertyId.PROP_DUTY_WINDOW,
                                 eBACnetPropertyId.PROP_FULL_DUTY_BASELINE,
                                 eBACnetPropertyId.PROP_SHED_LEVELS,
                                 eBACnetPropertyId.PROP_SHED_LEVEL_DESCRIPTIONS,
                                 eBACnetPropertyId.PROP_REQUESTED_SHED_LEVEL,
                                 eBACnetPropertyId.PROP_EXPECTED_SHED_LEVEL,
                                 eBACnetPropertyId.PROP_ACTUAL_SHED_LEVEL
                             });
        }

        /// <summary>
        /// The full base set plus present value, the five unit ids, update interval, priority for
        /// writing and deadband. The controlled value, setpoint, the three constants, bias, output
        /// limits, COV increment, error limit, action and the three references follow: 4 + 19 + 23
        /// = 46 entries.
        /// </summary>
        private void AddLoopProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             { 
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_OUTPUT_UNITS,
                                 eBACnetPropertyId.PROP_CONTROLLED_VARIABLE_UNITS,
                                 eBACnetPropertyId.PROP_PROPORTIONAL_CONSTANT_UNITS,
                                 eBACnetPropertyId.PROP_INTEGRAL_CONSTANT_UNITS,
                                 eBACnetPropertyId.PROP_DERIVATIVE_CONSTANT_UNITS,
                                 eBACnetPropertyId.PROP_UPDATE_INTERVAL,
                                 eBACnetPropertyId.PROP_PRIORITY_FOR_WRITING,
                                 eBACnetPropertyId.PROP_DEADBAND,
                                 eBACnetPropertyId.PROP_CONTROLLED_VARIABLE_VALUE,
                                 eBACnetPropertyId.PROP_SETPOINT,
                                 eBACnetPropertyId.PROP_PROPORTIONAL_CONSTANT,
                                 eBACnetPropertyId.PROP_INTEGRAL_CONSTANT,
                                 eBACnetPropertyId.PROP_DERIVATIVE_CONSTANT,
                                 eBACnetPropertyId.PROP_BIAS,
                                 eBACnetPropertyId.PROP_MAXIMUM_OUTPUT,
                                 eBACnetPropertyId.PROP_MINIMUM_OUTPUT,
                                 eBACnetPropertyId.PROP_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_ERROR_LIMIT,
                                 eBACnetPropertyId.PROP_ACTION,
                                 eBACnetPropertyId.PROP_MANIPULATED_VARIABLE_REFERENCE,
                                 eBACnetPropertyId.PROP_CONTROLLED_VARIABLE_REFERENCE,
                                 eBACnetPropertyId.PROP_SETPOINT_REFERENCE
                             });
        }
        
        /// <summary>
        /// The multistate default (22) plus device type, alarm values and fault values, 29 entries.
        /// </summary>
        private void AddMultistateInputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultMultistateObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_DEVICE_TYPE,
                                 eBACnetPropertyId.PROP_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_FAULT_VALUES
                             });
        }

        /// <summary>
        /// The multistate default plus device type, priority array, relinquish default and feedback
        /// value, 30 entries.
        /// </summary>
        private void AddMultistateOutputProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultMultistateObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_DEVICE_TYPE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                                 eBACnetPropertyId.PROP_FEEDBACK_VALUE
                             });
        }

        /// <summary>
        /// The multistate default plus priority array, relinquish default, alarm values and fault
        /// values, with no device type, 30 entries.
        /// </summary>
        private void AddNMultistateValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultMultistateObjectProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT,
                                 eBACnetPropertyId.PROP_ALARM_VALUES,
                                 eBACnetPropertyId.PROP_FAULT_VALUES
                             });
        }
        
        /// <summary>
        /// The defaults plus eleven security ids, 4 + 2 + 11 = 17 entries. They cover the time
        /// window, packet reorder time, key revision and server, timeouts, do-not-hide, base
        /// policy, key sets, supported algorithms and access policies.
        /// </summary>
        private void AddNetworkSecurityProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_SECURITY_TIME_WINDOW,
                                 eBACnetPropertyId.PROP_PACKET_REORDER_TIME,
                                 eBACnetPropertyId.PROP_DISTRIBUTION_KEY_REVISION,
                                 eBACnetPropertyId.PROP_LAST_KEY_SERVER,
                                 eBACnetPropertyId.PROP_UPDATE_KEY_SET_TIMEOUT,
                                 eBACnetPropertyId.PROP_SECURITY_PDU_TIMEOUT,
                                 eBACnetPropertyId.PROP_DO_NOT_HIDE,
                                 eBACnetPropertyId.PROP_BASE_DEVICE_SECURITY_POLICY,
                                 eBACnetPropertyId.PROP_KEY_SETS,
                                 eBACnetPropertyId.PROP_SUPPORTED_SECURITY_ALGORITHMS,
                                 eBACnetPropertyId.PROP_NETWORK_ACCESS_SECURITY_POLICIES
                             });
        }

        /// <summary>
        /// The defaults plus notification class, ack required, recipient list and priority, 10
        /// entries. PROP_NOTIFICATION_CLASS enters directly here rather than through the
        /// event-reporting helpers, which this path never calls, so it appears once.
        /// </summary>
        private void AddNotificationClassProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_NOTIFICATION_CLASS,
                             eBACnetPropertyId.PROP_ACK_REQUIRED,
                             eBACnetPropertyId.PROP_RECIPIENT_LIST,
                             eBACnetPropertyId.PROP_PRIORITY
                         });
        }

        /// <summary>
        /// The defaults plus out-of-service, the recipient and subscribed recipient lists, process
        /// identifier and port filters, and the local-forwarding flag, 12 entries. No status or
        /// reliability ids go with the out-of-service id here.
        /// </summary>
        private void AddNotificationForwarderProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_OUT_OF_SERVICE,
                                 eBACnetPropertyId.PROP_RECIPIENT_LIST,
                                 eBACnetPropertyId.PROP_SUBSCRIBED_RECIPIENTS,
                                 eBACnetPropertyId.PROP_PROCESS_IDENTIFIER_FILTER,
                                 eBACnetPropertyId.PROP_PORT_FILTER,
                                 eBACnetPropertyId.PROP_LOCAL_FORWARDING_ONLY
                             });
        }
        
        /// <summary>
        /// The 7-id base plus present value, priority array and relinquish default, 14 entries.
        /// </summary>
        private void AddOctetstringValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                             eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                         });
        }

        /// <summary>
        /// The same twelve appended ids as the integer value helper, so both types return identical
        /// 35-entry lists.
        /// </summary>
        private void AddPositiveIntegerValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_UNITS,
                                 eBACnetPropertyId.PROP_MIN_PRES_VALUE,
                                 eBACnetPropertyId.PROP_MAX_PRES_VALUE,
                                 eBACnetPropertyId.PROP_RESOLUTION,
                                 eBACnetPropertyId.PROP_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_HIGH_LIMIT,
                                 eBACnetPropertyId.PROP_LOW_LIMIT,
                                 eBACnetPropertyId.PROP_DEADBAND,
                                 eBACnetPropertyId.PROP_LIMIT_ENABLE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// The event ids without the algorithm inhibits plus status, reliability and out-of-service
        /// (15), then the halt reason and description, program location, instance-of, program state
        /// and program change. No present value is added: 4 + 15 + 6 = 25 entries.
        /// </summary>
        private void AddProgramProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingNoneEventAlgorithmPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_REASON_FOR_HALT,
                             eBACnetPropertyId.PROP_DESCRIPTION_OF_HALT,
                             eBACnetPropertyId.PROP_PROGRAM_LOCATION,
                             eBACnetPropertyId.PROP_INSTANCE_OF,
                             eBACnetPropertyId.PROP_PROGRAM_STATE,
                             eBACnetPropertyId.PROP_PROGRAM_CHANGE
                         });
        }
        
        /// <summary>
        /// The full base set, then the limit and unit ids, COV increment and limit enable ahead of
        /// present value. COV period, count before change, count, adjust value, scale factor,
        /// update and count-change times and the input reference follow: 4 + 19 + 15 = 38 entries.
        /// </summary>
        private void AddPulseConverterProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingPlusTimeDelayPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                             {
                                 eBACnetPropertyId.PROP_HIGH_LIMIT,
                                 eBACnetPropertyId.PROP_LOW_LIMIT,
                                 eBACnetPropertyId.PROP_DEADBAND,
                                 eBACnetPropertyId.PROP_UNITS,
                                 eBACnetPropertyId.PROP_COV_INCREMENT,
                                 eBACnetPropertyId.PROP_LIMIT_ENABLE,
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_COV_PERIOD,
                                 eBACnetPropertyId.PROP_COUNT_BEFORE_CHANGE,
                                 eBACnetPropertyId.PROP_COUNT,
                                 eBACnetPropertyId.PROP_ADJUST_VALUE,
                                 eBACnetPropertyId.PROP_SCALE_FACTOR,
                                 eBACnetPropertyId.PROP_UPDATE_TIME,
                                 eBACnetPropertyId.PROP_COUNT_CHANGE_TIME,
                                 eBACnetPropertyId.PROP_INPUT_REFERENCE
                             });
        }

        /// <summary>
        /// The same 15-id base as program, then present value, effective period, weekly schedule,
        /// schedule default, the object-property reference list, priority for writing and exception
        /// schedule: 4 + 15 + 7 = 26 entries.
        /// </summary>
        private void AddScheduleProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultIntrinsicReportingNoneEventAlgorithmPlusReliabilityPlusOutOfServiceProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_EFFECTIVE_PERIOD,
                             eBACnetPropertyId.PROP_WEEKLY_SCHEDULE,
                             eBACnetPropertyId.PROP_SCHEDULE_DEFAULT,
                             eBACnetPropertyId.PROP_LIST_OF_OBJECT_PROPERTY_REFERENCES,
                             eBACnetPropertyId.PROP_PRIORITY_FOR_WRITING,
                             eBACnetPropertyId.PROP_EXCEPTION_SCHEDULE
                         });
        }
        
        /// <summary>
        /// The defaults plus node subtype and type and the subordinate list and annotations, 10
        /// entries.
        /// </summary>
        private void AddStructuredViewProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_NODE_SUBTYPE,
                                 eBACnetPropertyId.PROP_NODE_TYPE,
                                 eBACnetPropertyId.PROP_SUBORDINATE_LIST,
                                 eBACnetPropertyId.PROP_SUBORDINATE_ANNOTATIONS
                             });
        }

        /// <summary>
        /// The 7-id base plus present value, priority array and relinquish default, 14 entries.
        /// </summary>
        private void AddTimePatternValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_PRESENT_VALUE,
                             eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                             eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                         });
        }
        
        /// <summary>
        /// Identical content to the time-pattern helper, 14 entries.
        /// </summary>
        private void AddTimeValueProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultReliabiltyPlusOutOfServicePlusEventStateProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>()
                             {
                                 eBACnetPropertyId.PROP_PRESENT_VALUE,
                                 eBACnetPropertyId.PROP_PRIORITY_ARRAY,
                                 eBACnetPropertyId.PROP_RELINQUISH_DEFAULT
                             });
        }

        /// <summary>
        /// The logging set (26), then interval offset, align intervals, trigger, the logged
        /// property, log interval, COV resubscription interval, client COV increment, logging type
        /// and log buffer: 4 + 26 + 9 = 39 entries.
        /// </summary>
        private void AddTrendlogProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultLoggingProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_INTERVAL_OFFSET,
                             eBACnetPropertyId.PROP_ALIGN_INTERVALS,
                             eBACnetPropertyId.PROP_TRIGGER,
                             eBACnetPropertyId.PROP_LOG_DEVICE_OBJECT_PROPERTY,
                             eBACnetPropertyId.PROP_LOG_INTERVAL,
                             eBACnetPropertyId.PROP_COV_RESUBSCRIPTION_INTERVAL,
                             eBACnetPropertyId.PROP_CLIENT_COV_INCREMENT,
                             eBACnetPropertyId.PROP_LOGGING_TYPE,
                             eBACnetPropertyId.PROP_LOG_BUFFER
                         });
        }

        /// <summary>
        /// Same as the single trend-log helper without the two COV ids, keeping the rest in the
        /// same order and ending with the log buffer: 4 + 26 + 7 = 37 entries.
        /// </summary>
        private void AddTrendlogMultipleProperties(List<eBACnetPropertyId> ids)
        {
            this.AddDefaultLoggingProperties(ids);
            ids.AddRange(new List<eBACnetPropertyId>() 
                         { 
                             eBACnetPropertyId.PROP_INTERVAL_OFFSET,
                             eBACnetPropertyId.PROP_ALIGN_INTERVALS,
                             eBACnetPropertyId.PROP_TRIGGER,
                             eBACnetPropertyId.PROP_LOG_DEVICE_OBJECT_PROPERTY,
                             eBACnetPropertyId.PROP_LOG_INTERVAL,
                             eBACnetPropertyId.PROP_LOGGING_TYPE,
                             eBACnetPropertyId.PROP_LOG_BUFFER
                         });
        }
        #endregion
    }
}
