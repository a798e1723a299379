using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.CliBACnetWrapper;
using Xunit;

namespace CliWrapper.Tests
{
    /// <summary>
    /// Unsafe because the native structs are passed by pointer to the converters.
    /// </summary>
    public unsafe class ConverterTests
    {
        /// <summary>
        /// Converts to a native struct and back. The free comes last because the conversion back
        /// still reads the native struct's contents.
        /// </summary>
        private static BACnetPropertyContents RoundTrip(BACnetPropertyContents contents, bool isArray)
        {
            tagBACNET_PROPERTY_CONTENTS native;
            BACnetConverter.ConvertBACnetPropertyContents(contents, &native);
            var back = BACnetConvertToClr.ConvertBACnetPropertyContents(&native, isArray);
            BACnetConverter.FreePropertyContents(&native);
            return back;
        }

        /// <summary>
        /// One value is stored as itself and several as a List&lt;object&gt;, with Elements set to
        /// the count. For example, Of(BACNET_UNSIGNED_INTEGER, 1u, 2u, 3u) gives a three-item list
        /// with Elements = 3.
        /// </summary>
        private static BACnetPropertyContents Of(eBACnetDataType tag, params object[] values)
        {
            return new BACnetPropertyContents().SetContent(values.Length == 1 ? values[0] : values.ToList(), tag, (uint)values.Length);
        }

        /// <summary>
        /// Builds a value-shaped string so that a rebuilt object with the same values compares
        /// equal. The depth limit of 6 stops recursion through cyclic graphs, and anything deeper
        /// prints as "null".
        /// </summary>
        private static string Dump(object value, int depth = 0)
        {
            if (value == null || depth > 6)
                return "null";
            // Strings are caught here before the IEnumerable branch, so they print as text rather
            // than as characters. The invariant culture keeps 21.5 as "21.5" on any machine
            // locale.
            if (value is string || value.GetType().IsPrimitive || value is Enum)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Walking every public property of an IPAddress by reflection would throw, for example
            // ScopeId on an IPv4 address.
            if (value is IPAddress)
                return value.ToString();
            if (value is IEnumerable)
                return "[" + string.Join(",", ((IEnumerable)value).Cast<object>().Select(v => Dump(v, depth + 1))) + "]";
            // Indexers are skipped because GetValue would need index arguments.
            return value.GetType().Name + "{" + string.Join(";", value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + "=" + Dump(p.GetValue(value), depth + 1))) + "}";
        }

        /// <summary>
        /// One case per data type. The composite cases reuse the same date, time, device and
        /// address, so nested conversions are covered as well.
        /// </summary>
        public static IEnumerable<object[]> Contents()
        {
            var date = new BACnetDate(new DateTime(2026, 12, 10));
            var time = new BACnetTime(new DateTime(2026, 12, 10, 13, 45, 30, 500));
            var dateTime = new BACnetDateTime(new DateTime(2026, 12, 10, 13, 45, 30));
            var stamp = new BACnetTimeStamp { Tag = eBACnetTimeStampType.TIME_STAMP_DATETIME, Stamp = dateTime };
            var prio = new BACnetPriorityArrayItem();
            var real = new BACnetPriorityArrayItem();
            real.SetReal(5.5f);
            var schedule = new BACnetDailySchedule();
            schedule.Entries.Add(new BACnetTimeValueObject { Time = time, Value = Of(eBACnetDataType.BACNET_REAL, 20f) });
            var special = new BACnetSpecialEvent { Tag = eBACnetPeriodType.CalendarReference, Period = new BACnetObjectId(eBACnetObjectType.OBJECT_CALENDAR, 1), EventPriority = 3 };
            special.Entries.Add(new BACnetTimeValueObject { Time = time, Value = Of(eBACnetDataType.BACNET_ENUMERATED, 1) });
            // Len matches the six octets in Adr.
            var address = new BACnetAddress { Net = 5, Len = 6, Adr = new byte[] { 127, 0, 0, 1, 0xBA, 0xC1 } };
            var device = new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1001);
            var destination = new BACnetDestination { FromTime = time, ToTime = time, Recipient = new BACnetRecipient { Tag = 1, Address = address }, ProcessId = 7, IssueConfNotification = true };
            destination.ValidDaysRaw = new BACnetBitString(7, true);
            destination.Transitions = new BACnetBitString(3, false);
            var actions = new BACnetActionList { new BACnetActionCommand { ObjectId = device, PropertyId = eBACnetPropertyId.PROP_PRESENT_VALUE, ArrayIndex = -1, Value = Of(eBACnetDataType.BACNET_UNSIGNED_INTEGER, 2u), Priority = 8, QuitOnFailure = true } };
            var bits = new BACnetBitString(4, false);
            bits[0] = true;
            bits[3] = true;
            return new List<object[]>
            {
                new object[] { Of(eBACnetDataType.BACNET_NULL, "NULL") },
                new object[] { Of(eBACnetDataType.BACNET_BOOLEAN, true) },
                new object[] { Of(eBACnetDataType.BACNET_UNSIGNED_INTEGER, 1u, 2u, 3u) },
                new object[] { Of(eBACnetDataType.BACNET_SIGNED_INTEGER, -7) },
                new object[] { Of(eBACnetDataType.BACNET_REAL, 21.5f) },
                new object[] { Of(eBACnetDataType.BACNET_DOUBLE, 1.25) },
                new object[] { Of(eBACnetDataType.BACNET_OCTET_STRING, new BACnetOctetString { OctetCount = 3, OctetValue = new byte[] { 1, 2, 3 } }) },
                new object[] { Of(eBACnetDataType.BACNET_CHARACTER_STRING, new BACnetString("Room 1"), new BACnetString("Raum 2")) },
                new object[] { Of(eBACnetDataType.BACNET_BIT_STRING, bits) },
                new object[] { Of(eBACnetDataType.BACNET_ENUMERATED, 3) },
                new object[] { Of(eBACnetDataType.BACNET_DATE, date) },
                new object[] { Of(eBACnetDataType.BACNET_TIME, time) },
                new object[] { Of(eBACnetDataType.BACNET_OBJECT_IDENTIFIER, device, new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_VALUE, 1)) },
                new object[] { Of(eBACnetDataType.BACNET_PRIORITY_ARRAY, prio, real) },
                new object[] { Of(eBACnetDataType.BACNET_DATETIME, dateTime) },
                new object[] { Of(eBACnetDataType.BACNET_DATE_RANGE, new BACnetDateRange { Start = date, End = date }) },
                new object[] { Of(eBACnetDataType.BACNET_CALENDAR_ENTRY, new BACnetCalendarEntry { Tag = 2, Entry = new BACnetWeekNDay { Month = eBACnetMonth.May, WeekOfMonth = eBACnetWeekOfMonth.Days8To14, DayOfWeek = eBACnetDayOfWeek.Friday } }) },
                new object[] { Of(eBACnetDataType.BACNET_SPECIAL_EVENT, special) },
                new object[] { Of(eBACnetDataType.BACNET_RECIPIENT, new BACnetRecipient { Tag = 0, Device = device }) },
                new object[] { Of(eBACnetDataType.BACNET_DESTINATION, destination) },
                new object[] { Of(eBACnetDataType.BACNET_WEEKLY_SCHEDULE, schedule) },
                new object[] { Of(eBACnetDataType.BACNET_TIMESTAMP, stamp) },
                new object[] { Of(eBACnetDataType.BACNET_ADDRESS_BINDING, new BACnetAddressBinding { DeviceObjectIdentifier = device, DeviceAddress = address }) },
                new object[] { Of(eBACnetDataType.BACNET_DEV_OBJ_PROP_REFERENCE, new BACnetDevObjPropReference { ObjectId = device, PropertyId = eBACnetPropertyId.PROP_OBJECT_NAME, ArrayIndex = 2, IsDeviceIdValid = true, DeviceId = device }) },
                new object[] { Of(eBACnetDataType.BACNET_ACTION_LIST, actions) },
                new object[] { Of(eBACnetDataType.BACNET_DEV_OBJ_REFERENCE, new BACnetDevObjReference { ObjectId = device }) },
                new object[] { Of(eBACnetDataType.BACNET_VT_SESSION, new BACnetVtSession { LocalVtSessionId = 1, RemoteVtSessionId = 2, VtAddress = address }) },
            };
        }

        [Theory]
        [MemberData(nameof(Contents))]
        public void PropertyContentsSurviveTheRoundTripThroughNative(BACnetPropertyContents contents)
        {
            // More than one element is read back as an array, and a single value as a scalar,
            // which mirrors how Of stores them.
            var back = RoundTrip(contents, contents.Elements > 1);
            Assert.Equal(contents.Tag, back.Tag);
            Assert.Equal(contents.Elements, back.Elements);
            Assert.Equal(Dump(contents.Buffer), Dump(back.Buffer));
        }

        [Fact]
        public void ContentsOfAnotherTypeOrAnUnknownTagConvertToNoValue()
        {
            // A REAL tag holding a string keeps its tag but comes back with zero elements and no
            // buffer.
            var wrongType = RoundTrip(Of(eBACnetDataType.BACNET_REAL, "text"), false);
            Assert.Equal((BACnetDataType)eBACnetDataType.BACNET_REAL, wrongType.Tag);
            Assert.Equal(0u, wrongType.Elements);
            Assert.Null(wrongType.Buffer);
            // A tag outside the enum comes back as -1 with no value.
            var unknown = RoundTrip(new BACnetPropertyContents().SetContent(1, (BACnetDataType)999, 1), false);
            Assert.Equal(-1, unknown.Tag.Value);
            Assert.Null(unknown.Buffer);
            // With isArray set, even a single value comes back as a List<object>.
            var single = RoundTrip(Of(eBACnetDataType.BACNET_OBJECT_IDENTIFIER, new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1)), true);
            Assert.IsType<List<object>>(single.Buffer);
        }

        [Fact]
        public void ErrorReplyFollowsTheNativeErrorType()
        {
            // The raw class and code are cast straight through to the error enums, and a BACnet
            // error status becomes SERVICE_ERROR.
            tagBACNET_ERROR err = new tagBACNET_ERROR { type = tagBACNET_ERROR_TYPE.BACNET_ERR_BACNET_TYPE, errClass = 2, errCode = 32 };
            var error = Assert.IsType<BACnetError>(BACnetClientTools.CreateBACnetErrorReply(null, tagBACNET_STATUS.BACNET_STATUS_BACNET_ERROR, &err));
            Assert.Equal(eBACnetErrorClass.PROPERTY, error.ErrorClass);
            Assert.Equal(eBACnetErrorCode.UNKNOWN_PROPERTY, error.ErrorCode);
            Assert.Equal(eBACnetStatus.SERVICE_ERROR, error.Status);
            // For abort and reject replies the reason travels in errClass.
            err = new tagBACNET_ERROR { type = tagBACNET_ERROR_TYPE.BACNET_ERR_ABORT_TYPE, errClass = 4 };
            Assert.Equal((eBACnetAbortReason)4, Assert.IsType<BACnetAbortError>(BACnetClientTools.CreateBACnetErrorReply(null, tagBACNET_STATUS.BACNET_STATUS_BACNET_ABORT, &err)).AbortReason);
            err = new tagBACNET_ERROR { type = tagBACNET_ERROR_TYPE.BACNET_ERR_REJECT_TYPE, errClass = 3 };
            Assert.Equal((eBACnetRejectReason)3, Assert.IsType<BACnetRejectError>(BACnetClientTools.CreateBACnetErrorReply(null, tagBACNET_STATUS.BACNET_STATUS_BACNET_REJECT, &err)).RejectReason);
            // A timeout has no native error, so a null pointer is passed and the status alone
            // decides the reply.
            var timeout = BACnetClientTools.CreateBACnetErrorReply(null, tagBACNET_STATUS.BACNET_STATUS_TIMEOUT, null);
            Assert.Equal(eBACnetStatus.TIMEOUT, timeout.Status);
        }
    }
}
