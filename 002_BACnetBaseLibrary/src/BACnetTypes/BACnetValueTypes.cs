/*
 * Defines the value types that BACnet properties carry. These are character, bit and octet strings
 * with text parsing and printing; date, time and time-stamp types with conversion to and from
 * DateTime; calendar and schedule entries; priority array slots; and reference, recipient and
 * action structs. Several classes offer a copy constructor that also copies nested date, time or
 * array objects. The classes that override Equals build GetHashCode from fields that Equals
 * compares, or from the same printed text. Unspecified date fields use BACnetConstants, while time
 * fields treat 255 as unspecified when printed or converted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    /// <summary>
    /// CharacterString with its character set (Encoding, see eBACnetStringType) and code page
    /// </summary>
    public class BACnetString
    {
        public BACnetString()
        {
        }

        public BACnetString(string value)
        {
            Value = value;
        }

        public static BACnetString Empty
        {
            // Returns a fresh instance on every call, so changing one does not affect the next.
            get { return new BACnetString(string.Empty); }
        }

        public string Value { get; set; }

        /// <summary>
        /// Holds an eBACnetStringType value as an int. Encode, Decode, GetEncoding and Equals all
        /// read it.
        /// </summary>
        public int Encoding { get; set; }

        public int Codepage { get; set; }

        public byte[] Encode()
        {
            // For ISO 8859-1 each char becomes the byte of its own code, and any char above 255
            // becomes '?'. For example, "aé€" gives 0x61 0xE9 0x3F. Every other character set goes
            // through GetEncoding, and a null Value encodes as an empty array.
            var value = Value ?? string.Empty;
            if (Encoding == (int)eBACnetStringType.ISO_8859_1)
            {
                return value.Select(c => c < 256 ? (byte)c : (byte)'?').ToArray();
            }
            return GetEncoding().GetBytes(value);
        }

        public void Decode(byte[] raw)
        {
            // Uses the current Encoding and Codepage, so both must be set before decoding. Null
            // input gives a null Value, while an empty array gives an empty string.
            if (raw == null)
            {
                Value = null;
            }
            else if (Encoding == (int)eBACnetStringType.ISO_8859_1)
            {
                Value = new string(raw.Select(b => (char)b).ToArray());
            }
            else
            {
                Value = GetEncoding().GetString(raw);
            }
        }

        private Encoding GetEncoding()
        {
            // UCS-2 is read as big-endian UTF-16 and UCS-4 as big-endian UTF-32 without a byte
            // order mark. The two double-byte sets use Codepage. Every other value, unknown ones
            // included, falls back to UTF-8.
            switch ((eBACnetStringType)Encoding)
            {
                case eBACnetStringType.ISO_10646_UCS2:
                    return System.Text.Encoding.BigEndianUnicode;
                case eBACnetStringType.ISO_10646_UCS4:
                    return new UTF32Encoding(true, false);
                case eBACnetStringType.IBM_MS_DBCS:
                case eBACnetStringType.JIS_C_6226:
                    // Codepage is consulted only here. A code page the runtime cannot supply makes
                    // GetEncoding throw, and the catch turns that into UTF-8 instead of failing
                    // the encode or decode.
                    try
                    {
                        return System.Text.Encoding.GetEncoding(Codepage);
                    }
                    catch (Exception)
                    {
                        return System.Text.Encoding.UTF8;
                    }
                default:
                    return System.Text.Encoding.UTF8;
            }
        }

        /// <summary>
        /// Conversion to string is explicit and conversion from string is implicit. Both pass null
        /// through, so a null string never becomes a BACnetString holding a null Value.
        /// </summary>
        public static explicit operator string(BACnetString value)
        {
            return value == null ? null : value.Value;
        }

        public static implicit operator BACnetString(string value)
        {
            return value == null ? null : new BACnetString(value);
        }

        public override bool Equals(object obj)
        {
            var other = obj as BACnetString;
            // Compares Value and Encoding but not Codepage, so two strings that differ only in
            // code page are equal. GetHashCode mixes the same two fields to stay consistent.
            return other != null && other.Value == Value && other.Encoding == Encoding;
        }

        public override int GetHashCode()
        {
            return Value == null ? Encoding : Value.GetHashCode() ^ Encoding;
        }

        public override string ToString()
        {
            // Never returns null, which lets the value be concatenated or formatted without a
            // check.
            return Value ?? string.Empty;
        }
    }

    public class BACnetBitString
    {
        private BitArray _bits;

        public BACnetBitString(int length, bool value)
        {
            // All constructors copy any BitArray passed in, so later changes to the caller's array
            // do not reach this string. A null origin or array gives a string of length 0.
            _bits = new BitArray(length, value);
        }

        public BACnetBitString(BACnetBitString origin)
        {
            _bits = origin != null ? new BitArray(origin._bits) : new BitArray(0);
        }

        public BACnetBitString(BitArray bits)
        {
            _bits = bits != null ? new BitArray(bits) : new BitArray(0);
        }

        public int Length
        {
            get { return _bits.Length; }
            // Shrinking drops the high bits and growing pads with false, as BitArray.Length does.
            set { _bits.Length = value; }
        }

        /// <summary>
        /// Bits beyond Length read as false; setting one extends the string.
        /// </summary>
        public bool this[int index]
        {
            get { return index < _bits.Length && _bits[index]; }
            set
            {
                // Writing extends the string even when the value is false. With Length 3, this[5]
                // = false makes Length 6 with bits 3 to 5 false.
                if (index >= _bits.Length)
                {
                    _bits.Length = index + 1;
                }
                _bits[index] = value;
            }
        }

        /// <summary>
        /// Parses bits as written by ToString or BitDump: T/F or 1/0, optionally separated by ',', ';' or blanks
        /// </summary>
        public static bool TryParse(string text, out BACnetBitString result)
        {
            result = null;
            if (text == null)
            {
                return false;
            }
            var bits = new List<bool>();
            // Each token is read either as the whole word TRUE or FALSE in any case, or char by
            // char. For example, "{T,F;10}" gives T,F,T,F and "true false" gives T,F. Any other
            // char, such as the R of "TRUEX", makes the whole parse fail with result null.
            foreach (var token in text.Split(new[] { ',', ';', ' ', '(', ')', '{', '}' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var upper = token.Trim().ToUpperInvariant();
                if (upper == "TRUE" || upper == "FALSE")
                {
                    bits.Add(upper == "TRUE");
                    continue;
                }
                foreach (var c in upper)
                {
                    if (c == 'T' || c == '1')
                    {
                        bits.Add(true);
                    }
                    else if (c == 'F' || c == '0')
                    {
                        bits.Add(false);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            // Text with no bits, such as an empty string or "{}", still succeeds with a string of
            // length 0.
            result = new BACnetBitString(new BitArray(bits.ToArray()));
            return true;
        }

        /// <summary>
        /// The bits from index 0 on as T and F, separated by separator
        /// </summary>
        public string BitDump(char separator)
        {
            // Example: bits 1,0,1 with ';' give "T;F;T", and length 0 gives an empty string.
            var sb = new StringBuilder();
            for (var i = 0; i < Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(separator);
                }
                sb.Append(_bits[i] ? 'T' : 'F');
            }
            return sb.ToString();
        }

        public static explicit operator BitArray(BACnetBitString value)
        {
            // Returns a new BitArray, so changing the result leaves this string untouched.
            return value == null ? null : new BitArray(value._bits);
        }

        public override bool Equals(object obj)
        {
            var other = obj as BACnetBitString;
            // Lengths are compared first, so strings of different Length are unequal even when the
            // extra bits are false. GetHashCode hashes the printed bits, which match exactly when
            // Equals holds.
            if (other == null || other.Length != Length)
            {
                return false;
            }
            for (var i = 0; i < Length; i++)
            {
                if (other[i] != this[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return BitDump(',');
        }
    }

    public class BACnetOctetString
    {
        public BACnetOctetString()
        {
        }

        public BACnetOctetString(byte[] value)
        {
            // Keeps the given array itself rather than a copy, so later changes to it show in
            // OctetValue. OctetCount is taken from its length here and is not kept in step
            // afterwards.
            OctetValue = value;
            OctetCount = value != null ? (uint)value.Length : 0;
        }

        public BACnetOctetString(BACnetOctetString origin)
        {
            // Clones the byte array so the copy is independent. A null origin leaves OctetCount 0
            // and OctetValue null.
            if (origin != null)
            {
                OctetCount = origin.OctetCount;
                OctetValue = origin.OctetValue != null ? (byte[])origin.OctetValue.Clone() : null;
            }
        }

        /// <summary>
        /// Parses hex digits as written by ToString, optionally separated by '-' or blanks
        /// </summary>
        public static bool TryParse(string text, out BACnetOctetString result)
        {
            result = null;
            // Removes '-' and blanks, then requires an even number of hex digits. For example,
            // "0A-ff 10" becomes "0Aff10" and gives 0x0A, 0xFF, 0x10. "ABC" fails on its odd
            // length, "0G" fails in byte.TryParse, and empty text succeeds with a zero-length
            // array.
            var hex = text == null ? null : text.Replace("-", "").Replace(" ", "");
            if (hex == null || hex.Length % 2 != 0)
            {
                return false;
            }
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return false;
                }
            }
            result = new BACnetOctetString(bytes);
            return true;
        }

        public uint OctetCount { get; set; }

        public byte[] OctetValue { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as BACnetOctetString;
            // Compares only the bytes, treating null like an empty array and ignoring OctetCount.
            // ToString also prints null as empty, so GetHashCode agrees with Equals.
            return other != null && (OctetValue ?? new byte[0]).SequenceEqual(other.OctetValue ?? new byte[0]);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            // Example: bytes 0x0A, 0xFF print as "0AFF", the form TryParse reads back.
            return OctetValue == null ? string.Empty : BitConverter.ToString(OctetValue).Replace("-", "");
        }
    }

    /// <summary>
    /// Date; Year is the full year, Month 1..12 (13 odd, 14 even months), DayOfWeek 1 = Monday .. 7 = Sunday,
    /// unspecified fields as in BACnetConstants
    /// </summary>
    public class BACnetDate
    {
        public BACnetDate()
        {
            Year = BACnetConstants.UnspecifiedYear;
            Month = (int)eBACnetMonth.Unspecified;
            DayOfMonth = BACnetConstants.UnspecifiedDayOfMonth;
            DayOfWeek = (int)eBACnetDayOfWeek.Unspecified;
        }

        public BACnetDate(DateTime date)
        {
            Year = date.Year;
            Month = date.Month;
            DayOfMonth = date.Day;
            // .NET numbers Sunday 0 and Monday to Saturday 1 to 6, so only Sunday needs remapping
            // to 7. For example, a Wednesday gives 3 and a Sunday gives 7.
            DayOfWeek = date.DayOfWeek == System.DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
        }

        public BACnetDate(BACnetDate origin)
        {
            Year = origin.Year;
            Month = origin.Month;
            DayOfMonth = origin.DayOfMonth;
            DayOfWeek = origin.DayOfWeek;
        }

        public int Year { get; set; }

        public int Month { get; set; }

        public int DayOfMonth { get; set; }

        public int DayOfWeek { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as BACnetDate;
            return other != null && other.Year == Year && other.Month == Month && other.DayOfMonth == DayOfMonth && other.DayOfWeek == DayOfWeek;
        }

        public override int GetHashCode()
        {
            // Leaves DayOfWeek out, which still gives equal dates equal hashes. For 10 December
            // 2026 the three fields land in separate bits: (2026 << 16) ^ (12 << 8) ^ 10 =
            // 132775936 + 3072 + 10 = 132779018.
            return (Year << 16) ^ (Month << 8) ^ DayOfMonth;
        }

        /// <summary>
        /// Weekday,Day-Month-Year, e.g. Wednesday,10-December-2026 (* for unspecified numbers)
        /// </summary>
        public override string ToString()
        {
            // Day of week and month print through their enum names, and a number with no enum
            // member prints as the number itself.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}-{2}-{3}",
                (eBACnetDayOfWeek)DayOfWeek,
                DayOfMonth == BACnetConstants.UnspecifiedDayOfMonth ? "*" : DayOfMonth.ToString(CultureInfo.InvariantCulture),
                (eBACnetMonth)Month,
                Year == BACnetConstants.UnspecifiedYear ? "*" : Year.ToString(CultureInfo.InvariantCulture));
        }
    }

    public class BACnetTime
    {
        /// <summary>
        /// Leaves all four fields 0, that is midnight, not unspecified.
        /// </summary>
        public BACnetTime()
        {
        }

        public BACnetTime(DateTime time)
        {
            Hour = time.Hour;
            Minute = time.Minute;
            Second = time.Second;
            // Hundredths are truncated, not rounded: 987 ms gives 98.
            Hundredths = time.Millisecond / 10;
        }

        public BACnetTime(BACnetTime origin)
        {
            Hour = origin.Hour;
            Minute = origin.Minute;
            Second = origin.Second;
            Hundredths = origin.Hundredths;
        }

        public int Hour { get; set; }

        public int Minute { get; set; }

        public int Second { get; set; }

        public int Hundredths { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as BACnetTime;
            return other != null && other.Hour == Hour && other.Minute == Minute && other.Second == Second && other.Hundredths == Hundredths;
        }

        public override int GetHashCode()
        {
            // Each field has its own byte for values 0 to 255. For example, 07:05:00.03 gives (7
            // << 24) ^ (5 << 16) ^ 3 = 117768195.
            return (Hour << 24) ^ (Minute << 16) ^ (Second << 8) ^ Hundredths;
        }

        /// <summary>
        /// HH:MM:SS.hh (* for unspecified fields)
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}:{2}.{3}", Part(Hour), Part(Minute), Part(Second), Part(Hundredths));
        }

        private static string Part(int value)
        {
            // Example: Hour 7, Minute 5, Second 255 and Hundredths 3 print "07:05:*.03".
            return value == 255 ? "*" : value.ToString("00", CultureInfo.InvariantCulture);
        }
    }

    public class BACnetDateTime
    {
        public BACnetDateTime()
        {
            // Date starts with every field unspecified, while Time starts at 00:00:00.00.
            Date = new BACnetDate();
            Time = new BACnetTime();
        }

        public BACnetDateTime(DateTime dateTime)
        {
            Date = new BACnetDate(dateTime);
            Time = new BACnetTime(dateTime);
        }

        public BACnetDateTime(BACnetDateTime origin)
        {
            // Copies each nested part, and a null part stays null.
            Date = origin.Date != null ? new BACnetDate(origin.Date) : null;
            Time = origin.Time != null ? new BACnetTime(origin.Time) : null;
        }

        public BACnetDate Date { get; set; }

        public BACnetTime Time { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as BACnetDateTime;
            // The static object.Equals handles a null Date or Time on either side and otherwise
            // calls the BACnetDate and BACnetTime comparisons.
            return other != null && Equals(other.Date, Date) && Equals(other.Time, Time);
        }

        public override int GetHashCode()
        {
            return (Date != null ? Date.GetHashCode() : 0) ^ (Time != null ? Time.GetHashCode() : 0);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Date, Time);
        }
    }

    public class BACnetDateRange
    {
        public BACnetDate Start { get; set; }

        public BACnetDate End { get; set; }

        public override string ToString()
        {
            // A null Start or End prints as an empty string.
            return string.Format("{0} - {1}", Start, End);
        }
    }

    public class BACnetWeekNDay
    {
        public BACnetWeekNDay()
        {
            Month = eBACnetMonth.Unspecified;
            WeekOfMonth = eBACnetWeekOfMonth.Unspecified;
            DayOfWeek = eBACnetDayOfWeek.Unspecified;
        }

        public eBACnetMonth Month { get; set; }

        public eBACnetWeekOfMonth WeekOfMonth { get; set; }

        public eBACnetDayOfWeek DayOfWeek { get; set; }

        public override string ToString()
        {
            return string.Format("{0},{1},{2}", Month, WeekOfMonth, DayOfWeek);
        }
    }

    /// <summary>
    /// Time stamp; Stamp holds a BACnetTime, a sequence number (long) or a BACnetDateTime as Tag says
    /// </summary>
    public class BACnetTimeStamp
    {
        public BACnetTimeStamp()
        {
            Tag = eBACnetTimeStampType.TIME_STAMP_NONE;
        }

        public BACnetTimeStamp(BACnetTimeStamp origin)
        {
            Tag = origin.Tag;
            var time = origin.Stamp as BACnetTime;
            var dateTime = origin.Stamp as BACnetDateTime;
            // Deep-copies a time or date-time stamp. Any other Stamp, such as a sequence number,
            // is assigned as is.
            Stamp = time != null ? new BACnetTime(time) : dateTime != null ? new BACnetDateTime(dateTime) : origin.Stamp;
        }

        public eBACnetTimeStampType Tag { get; set; }

        public object Stamp { get; set; }

        /// <summary>
        /// The time of a date-time or time stamp (today for a time, now for a sequence number); unspecified fields count as 0
        /// </summary>
        public DateTime ToDateTime()
        {
            // Returns DateTime.Now when there is no time part: a sequence-number stamp, an empty
            // stamp, or a date-time whose Time is null. An unspecified year, or a month or day out
            // of range (month 13 or 14 included), is replaced by today's value. The day is then
            // cut to the month's length, and time fields of 255 count as 0. For example, 31
            // February 2027 at 10:15, second 255, hundredths 50 gives 28 February 2027
            // 10:15:00.500.
            var dateTime = Stamp as BACnetDateTime;
            var time = dateTime != null ? dateTime.Time : Stamp as BACnetTime;
            if (time == null)
            {
                return DateTime.Now;
            }
            var date = dateTime != null && dateTime.Date != null ? dateTime.Date : new BACnetDate(DateTime.Today);
            var today = DateTime.Today;
            var year = date.Year == BACnetConstants.UnspecifiedYear ? today.Year : date.Year;
            var month = date.Month >= 1 && date.Month <= 12 ? date.Month : today.Month;
            var day = date.DayOfMonth >= 1 && date.DayOfMonth <= 31 ? date.DayOfMonth : today.Day;
            // An hour above 23 does not throw, because the TimeSpan carries over into the next
            // day. A year outside 1 to 9999 that is not the unspecified constant makes the
            // DateTime constructor throw.
            return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month))).Add(new TimeSpan(0, Field(time.Hour), Field(time.Minute), Field(time.Second), Field(time.Hundredths) * 10));
        }

        private static int Field(int value)
        {
            return value == 255 ? 0 : value;
        }

        public override string ToString()
        {
            return Stamp != null ? Stamp.ToString() : string.Empty;
        }
    }

    /// <summary>
    /// Calendar entry; Tag 0 = date, 1 = date range, 2 = week and day
    /// </summary>
    public class BACnetCalendarEntry
    {
        public int Tag { get; set; }

        public object Entry { get; set; }

        public BACnetDate Date
        {
            // The three getters cast Entry and do not check Tag, so each one returns null unless
            // Entry holds that type.
            get { return Entry as BACnetDate; }
        }

        public BACnetDateRange DateRange
        {
            get { return Entry as BACnetDateRange; }
        }

        public BACnetWeekNDay WeekAndDay
        {
            get { return Entry as BACnetWeekNDay; }
        }
    }

    public class BACnetTimeValueObject
    {
        public BACnetTimeValueObject()
        {
            Time = new BACnetTime();
        }

        public BACnetTime Time { get; set; }

        public BACnetPropertyContents Value { get; set; }
    }

    public class BACnetDailySchedule
    {
        private List<BACnetTimeValueObject> _entries = new List<BACnetTimeValueObject>();

        public List<BACnetTimeValueObject> Entries
        {
            get { return _entries; }
            // A null assignment becomes a new empty list, so Entries and EntryCount never meet
            // null.
            set { _entries = value ?? new List<BACnetTimeValueObject>(); }
        }

        public int EntryCount
        {
            get { return _entries.Count; }
        }
    }

    /// <summary>
    /// Exception schedule entry; Period holds a BACnetCalendarEntry or the BACnetObjectId of a calendar as Tag says
    /// </summary>
    public class BACnetSpecialEvent
    {
        /// <summary>
        /// The list itself cannot be replaced; it can only be filled or emptied through Entries.
        /// </summary>
        private readonly List<BACnetTimeValueObject> _entries = new List<BACnetTimeValueObject>();

        public eBACnetPeriodType Tag { get; set; }

        public object Period { get; set; }

        public uint EventPriority { get; set; }

        public List<BACnetTimeValueObject> Entries
        {
            get { return _entries; }
        }
    }

    /// <summary>
    /// One slot of a priority array: NULL or a value of the type Tag says
    /// </summary>
    public class BACnetPriorityArrayItem
    {
        public BACnetPriorityArrayItem()
        {
            // A new slot starts as NULL with a null Value.
            SetNull();
        }

        public BACnetDataType Tag { get; private set; }

        public object Value { get; private set; }

        public bool IsNull
        {
            get { return Tag == eBACnetDataType.BACNET_NULL; }
        }

        /// <summary>
        /// Every setter passes through here, so Tag and Value always change together.
        /// </summary>
        private void Set(eBACnetDataType tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        public void SetNull() { Set(eBACnetDataType.BACNET_NULL, null); }

        public void SetUnsigned(uint value) { Set(eBACnetDataType.BACNET_UNSIGNED_INTEGER, value); }

        public void SetSigned(int value) { Set(eBACnetDataType.BACNET_SIGNED_INTEGER, value); }

        public void SetReal(float value) { Set(eBACnetDataType.BACNET_REAL, value); }

        public void SetDouble(double value) { Set(eBACnetDataType.BACNET_DOUBLE, value); }

        public void SetOctetString(BACnetOctetString value) { Set(eBACnetDataType.BACNET_OCTET_STRING, value); }

        public void SetCharString(BACnetString value) { Set(eBACnetDataType.BACNET_CHARACTER_STRING, value); }

        public void SetBitString(BACnetBitString value) { Set(eBACnetDataType.BACNET_BIT_STRING, value); }

        public void SetEnumerated(int value) { Set(eBACnetDataType.BACNET_ENUMERATED, value); }

        public void SetDate(BACnetDate value) { Set(eBACnetDataType.BACNET_DATE, value); }

        public void SetTime(BACnetTime value) { Set(eBACnetDataType.BACNET_TIME, value); }

        public void SetDateTime(BACnetDateTime value) { Set(eBACnetDataType.BACNET_DATETIME, value); }

        public void SetExtended(BACnetPropertyContents value) { Set(eBACnetDataType.BACNET_EXTENDED, value); }

        public override string ToString()
        {
            // Formats with the invariant culture, so SetReal(1.5f) prints "1.5" on every machine.
            // Reference values such as a BACnetString print through their own ToString.
            return IsNull ? "NULL" : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public struct BACnetDevObjReference
    {
        public BACnetObjectId ObjectId { get; set; }

        public bool IsDeviceIdValid { get; set; }

        public BACnetObjectId DeviceId { get; set; }
    }

    public struct BACnetDevObjPropReference
    {
        public BACnetObjectId ObjectId { get; set; }

        public BACnetPropertyId PropertyId { get; set; }

        public int ArrayIndex { get; set; }

        public bool IsDeviceIdValid { get; set; }

        public BACnetObjectId DeviceId { get; set; }
    }

    /// <summary>
    /// Recipient of notifications: a device (Tag 0) or an address (Tag 1)
    /// </summary>
    public struct BACnetRecipient
    {
        public int Tag { get; set; }

        public BACnetObjectId Device { get; set; }

        public BACnetAddress Address { get; set; }

        public bool IsDevice
        {
            // A default struct has Tag 0 and therefore counts as a device.
            get { return Tag == 0; }
        }

        public static bool operator ==(BACnetRecipient a, BACnetRecipient b)
        {
            // Compares only the member the Tag selects: Device for devices and Address otherwise,
            // so the unused member is ignored. GetHashCode follows the same split, using Device's
            // hash or the Net value of Address.
            return a.Tag == b.Tag && (a.IsDevice ? a.Device == b.Device : a.Address.Equals(b.Address));
        }

        public static bool operator !=(BACnetRecipient a, BACnetRecipient b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is BACnetRecipient && this == (BACnetRecipient)obj;
        }

        public override int GetHashCode()
        {
            return IsDevice ? Device.GetHashCode() : Address.Net;
        }
    }

    public struct BACnetActionCommand
    {
        public bool IsDeviceIdValid { get; set; }

        public BACnetObjectId DeviceId { get; set; }

        public BACnetObjectId ObjectId { get; set; }

        public BACnetPropertyId PropertyId { get; set; }

        public int ArrayIndex { get; set; }

        public BACnetPropertyContents Value { get; set; }

        public uint Priority { get; set; }

        public uint PostDelay { get; set; }

        public bool QuitOnFailure { get; set; }

        public bool WriteSuccessful { get; set; }
    }

    public class BACnetActionList : List<BACnetActionCommand>
    {
    }
}
