using System;
using System.Collections.Generic;
using System.Net;
using SolreZo.BACnet.BACnetBaseLibrary;
using Xunit;

namespace SolreZo.Tests
{
    public class BACnetAddressTests
    {
        [Fact]
        public void ParsesWhatItFormats()
        {
            // The last six bytes hold the IPv4 address and then the port, big-endian: 0xBAC0 is
            // 47808, as the endpoint cast below checks.
            var addr = new BACnetAddress { Net = 1112, Len = 6, Adr = new byte[] { 0xC0, 0xA8, 0x00, 0x01, 0xBA, 0xC0 } };
            Assert.Equal("(1112) C0A80001BAC0", addr.ToString());

            BACnetAddress parsed;
            // Surrounding whitespace is accepted by TryParse.
            Assert.True(BACnetAddress.TryParse(" (1112) C0A80001BAC0 ", out parsed));
            Assert.Equal(addr, parsed);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("192.168.0.1"), 47808), (IPEndPoint)parsed);
        }

        /// <summary>
        /// These cases are a missing opening parenthesis, a non-numeric network, an odd number of
        /// hex digits and non-hex digits.
        /// </summary>
        [Theory]
        [InlineData("1112) C0A8")]
        [InlineData("(x) C0A8")]
        [InlineData("(1) C0A")]
        [InlineData("(1) C0ZZ")]
        public void RejectsMalformedText(string text)
        {
            BACnetAddress parsed;
            Assert.False(BACnetAddress.TryParse(text, out parsed));
        }

        [Fact]
        public void EqualAddressesAreOneDictionaryKey()
        {
            var a = new BACnetAddress { Net = 0, Len = 6, Adr = new byte[] { 127, 0, 0, 1, 0xBA, 0xC0 } };
            var b = new BACnetAddress { Net = 0, Len = 6, Adr = new byte[] { 127, 0, 0, 1, 0xBA, 0xC0 } };
            var other = new BACnetAddress { Net = 0, Len = 6, Adr = new byte[] { 127, 0, 0, 1, 0xBA, 0xC1 } };

            Assert.True(a.Equals(b));
            Assert.False(a.Equals(other));
            // The network number is part of equality, so the same bytes on another network give a
            // different address.
            Assert.False(a.Equals(new BACnetAddress { Net = 1, Len = 6, Adr = b.Adr }));
            // The lookup with b succeeds although b has its own byte array, so the hash follows
            // the byte values and not the array instance.
            var seen = new Dictionary<BACnetAddress, string> { { a, "device" } };
            Assert.True(seen.ContainsKey(b));
        }

        [Fact]
        public void ShortAddressHasNoEndPoint()
        {
            // An address shorter than six bytes converts to null endpoints instead of throwing.
            var mstp = new BACnetAddress { Net = 5, Len = 1, Adr = new byte[] { 7 } };
            Assert.Null((IPEndPoint)mstp);
            Assert.Null((IPAddress)mstp);
        }
    }

    public class BACnetIdentifierTests
    {
        [Fact]
        public void ObjectIdsFormatAsGatewayIdentifiers()
        {
            var device = new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1234);
            var input = new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 3);
            BACnetPropertyId presentValue = eBACnetPropertyId.PROP_PRESENT_VALUE;

            // The device type prints as "Device", while other types print their enum name.
            Assert.Equal("{Device,1234}", device.ToString());
            Assert.Equal("{OBJECT_ANALOG_INPUT,3}", input.ToString());
            Assert.Equal("{Device,1234};{OBJECT_ANALOG_INPUT,3};PROP_PRESENT_VALUE",
                string.Format("{0};{1};{2}", device, input, presentValue));
            // A property number with no enum name prints as the bare number.
            Assert.Equal("4711", ((BACnetPropertyId)4711u).ToString());
        }

        [Fact]
        public void ObjectIdsAreValueKeys()
        {
            var ids = new Dictionary<BACnetObjectId, string>
            {
                { new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1), "ai1" },
                { new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_OUTPUT, 1), "ao1" },
                { new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 2), "ai2" }
            };

            // A raw type number of 1 finds the analog-output key, so ids built from numbers and
            // from enum values are the same key.
            Assert.Equal("ao1", ids[new BACnetObjectId((BACnetObjectType)1, 1)]);
            Assert.True(new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 2) != new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1));
        }
    }

    public class BACnetValueTests
    {
        [Fact]
        public void BitStringsRoundTripThroughText()
        {
            var flags = new BACnetBitString(4, false);
            flags[0] = true;
            flags[2] = true;

            // Bits print from index 0 upwards.
            Assert.Equal("T;F;T;F", flags.BitDump(';'));
            BACnetBitString parsed;
            Assert.True(BACnetBitString.TryParse(flags.ToString(), out parsed));
            Assert.Equal(flags, parsed);
            // 1 and 0 parse like T and F.
            Assert.True(BACnetBitString.TryParse("1010", out parsed));
            Assert.Equal(flags, parsed);
            Assert.False(BACnetBitString.TryParse("T,X", out parsed));
            // An index past the bit count reads false rather than throwing.
            Assert.False(flags[10]);
        }

        [Fact]
        public void OctetStringsRoundTripThroughHex()
        {
            BACnetOctetString parsed;
            // Dashes are skipped and lowercase is accepted, while output is uppercase with no
            // separators.
            Assert.True(BACnetOctetString.TryParse("01-AB-ff", out parsed));
            Assert.Equal(3u, parsed.OctetCount);
            Assert.Equal("01ABFF", parsed.ToString());
            // An odd digit count is rejected.
            Assert.False(BACnetOctetString.TryParse("ABC", out parsed));
            Assert.False(BACnetOctetString.TryParse("GG", out parsed));
        }

        [Fact]
        public void DateTextCarriesTheMonthTheGatewayParsesBack()
        {
            // 13 December 2026 is a Sunday, and the text splits into weekday, day, month name and
            // year.
            var date = new BACnetDate(new DateTime(2026, 12, 13));
            var parts = date.ToString().Split(',', '-');

            Assert.Equal(4, parts.Length);
            Assert.Equal("Sunday", parts[0]);
            Assert.Equal(12, (int)Enum.Parse(typeof(eBACnetMonth), parts[2]));
            // Sunday is day 7, which puts Monday at 1.
            Assert.Equal(7, date.DayOfWeek);
            // A default date prints "Unspecified" and "*" for every part.
            Assert.Equal("Unspecified,*-Unspecified-*", new BACnetDate().ToString());
        }

        [Fact]
        public void TimeStampsConvertToLocalTimes()
        {
            // A full date-time stamp keeps its milliseconds (120 here).
            var stamp = new BACnetTimeStamp { Tag = eBACnetTimeStampType.TIME_STAMP_DATETIME, Stamp = new BACnetDateTime(new DateTime(2026, 2, 28, 13, 45, 30, 120)) };
            Assert.Equal(new DateTime(2026, 2, 28, 13, 45, 30, 120), stamp.ToDateTime());

            // The fields set to 255 add nothing to the result, and a time-only stamp takes today's
            // date.
            var timeOnly = new BACnetTimeStamp { Tag = eBACnetTimeStampType.TIME_STAMP_TIME, Stamp = new BACnetTime { Hour = 8, Minute = 255, Second = 255, Hundredths = 255 } };
            Assert.Equal(DateTime.Today.AddHours(8), timeOnly.ToDateTime());
        }

        [Theory]
        [InlineData(eBACnetStringType.ANSI_X34)]
        [InlineData(eBACnetStringType.ISO_10646_UCS2)]
        [InlineData(eBACnetStringType.ISO_10646_UCS4)]
        [InlineData(eBACnetStringType.ISO_8859_1)]
        public void CharacterStringsDecodeWhatTheyEncode(eBACnetStringType charSet)
        {
            var text = new BACnetString { Value = "Raum 3 – Temp °C", Encoding = (int)charSet };
            var decoded = new BACnetString { Encoding = (int)charSet };
            decoded.Decode(text.Encode());

            // ISO 8859-1 has no en dash, so it comes back as '?', while the degree sign survives.
            var expected = charSet == eBACnetStringType.ISO_8859_1 ? "Raum 3 ? Temp °C" : text.Value;
            Assert.Equal(expected, decoded.Value);
        }

        [Fact]
        public void PropertyContentsHandSingleValuesAndLists()
        {
            var single = new BACnetPropertyContents().SetContent(21.5f, eBACnetDataType.BACNET_REAL, 1);
            float real;
            uint unsigned;
            Assert.True(single.TryGetReal(out real));
            Assert.Equal(21.5f, real);
            // A real is not converted to an unsigned value.
            Assert.False(single.TryGetUnsigned(out unsigned));
            Assert.Equal("21.5", single.ContentToString());

            var ids = new List<object> { new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1), new BACnetObjectId(eBACnetObjectType.OBJECT_FILE, 2) };
            var list = new BACnetPropertyContents().SetContent(ids, eBACnetDataType.BACNET_OBJECT_IDENTIFIER, 2);
            Assert.Equal(2, list.GetListOf<BACnetObjectId>().Count);
            // Asking for the wrong element type gives an empty list, not an exception.
            Assert.Empty(list.GetListOf<BACnetString>());
            Assert.Equal("{Device,1},{OBJECT_FILE,2}", list.ContentToString());
        }
    }

    public class BACnetErrorReplyTests
    {
        [Fact]
        public void RepliesNameFunctionStatusAndReason()
        {
            var error = new BACnetError("ReadProperty", eBACnetStatus.SERVICE_ERROR, eBACnetErrorCode.UNKNOWN_PROPERTY, eBACnetErrorClass.PROPERTY);
            var abort = new BACnetAbortError("WriteProperty", eBACnetStatus.ABORT, eBACnetAbortReason.SEGMENTATION_NOT_SUPPORTED);
            var reject = new BACnetRejectError(null, eBACnetStatus.REJECT, eBACnetRejectReason.UNRECOGNIZED_SERVICE);
            var plain = new BACnetErrorReply("WhoIs", eBACnetStatus.DrvCantSend);

            // Text is "function:status-kind-code-class"; a null function leaves nothing before the
            // colon.
            Assert.Equal("ReadProperty:SERVICE_ERROR-Error-UNKNOWN_PROPERTY-PROPERTY", error.ToString());
            Assert.Equal("WriteProperty:ABORT-Abort-SEGMENTATION_NOT_SUPPORTED", abort.ToString());
            Assert.Equal(":REJECT-Reject-UNRECOGNIZED_SERVICE", reject.ToString());
            Assert.Equal("WhoIs:DrvCantSend", plain.ToString());
            // A plain reply with a driver send failure is fatal; a service error from the device
            // is not.
            Assert.True(plain.IsFatalError);
            Assert.False(error.IsFatalError);
        }

        [Fact]
        public void OnlyTheTimeoutErrorCodeIsATimeout()
        {
            // IsTimeoutError follows the error code, not the status, so a TIMEOUT status alone
            // does not count.
            Assert.True(new BACnetError("f", eBACnetStatus.ERROR_RESPONSE, (eBACnetErrorCode)30, eBACnetErrorClass.COMMUNICATION).IsTimeoutError);
            Assert.False(new BACnetErrorReply("f", eBACnetStatus.TIMEOUT).IsTimeoutError);
        }
    }

    public class BACnetDeviceInstanceBaseTests
    {
        [Fact]
        public void AddingADuplicateKeepsTheObjectAndReplaceSwapsIt()
        {
            var device = new BACnetDeviceInstanceBase { InstNumber = 7 };
            var id = new BACnetObjectId(eBACnetObjectType.OBJECT_BINARY_VALUE, 1);
            var first = new BACnetObjectBase(id, "BV 1");
            var second = new BACnetObjectBase(id, "BV 1 new");

            Assert.True(device.AddObject(first));
            // A second add with the same id fails and keeps the first object, whatever the name.
            Assert.False(device.AddObject(first));
            Assert.False(device.AddObject(second));
            Assert.Same(first, device[id]);
            Assert.Same(first, device["BV 1"]);

            // Replacing swaps the object and points it back at this device.
            Assert.True(device.AddObject(second, true));
            Assert.Same(second, device[id]);
            Assert.Same(device, second.Device);

            // Assigning null through the indexer removes the object entirely.
            device[id] = null;
            Assert.Null(device[id]);
            Assert.Empty(device.Objects);
        }
    }
}
