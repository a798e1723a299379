/*
 * Holds one property value together with its data type tag and element count, and reads it back
 * either typed or as text. Writers set all three through SetContent; readers use GetListOf for
 * every element of a type, the TryGet methods for the first value, or ContentToString. The readers
 * match on the runtime type of each stored object, not on Tag, so a value stored as another
 * numeric type is not found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    /// <summary>
    /// The data of a property: Tag is the data type, Buffer one value or, for arrays and lists, a List&lt;object&gt;
    /// with Elements values
    /// </summary>
    public class BACnetPropertyContents
    {
        public BACnetPropertyContents()
        {
            // Without this, Tag would be 0, which is BACNET_NULL; Undefined (-1) tells an empty
            // object apart from a NULL value.
            Tag = BACnetDataType.Undefined;
        }

        public BACnetDataType Tag { get; set; }

        public uint Elements { get; set; }

        public object Buffer { get; set; }

        public BACnetPropertyContents SetContent(object content, BACnetDataType tag, uint elements)
        {
            Buffer = content;
            Tag = tag;
            Elements = elements;
            // Returns the same object so that calls can be chained. Elements is stored as given
            // and is not checked against the list length.
            return this;
        }

        public BACnetPropertyContents SetCharString(BACnetString value)
        {
            return SetContent(value, eBACnetDataType.BACNET_CHARACTER_STRING, 1);
        }

        /// <summary>
        /// The values of the buffer that are of type T
        /// </summary>
        public List<T> GetListOf<T>()
        {
            var list = Buffer as List<object>;
            if (list != null)
            {
                // OfType skips nulls and elements of other types, so a boxed uint is not returned
                // when T is int.
                return list.OfType<T>().ToList();
            }
            // A single value not of type T, or a null buffer, gives an empty list.
            return Buffer is T ? new List<T> { (T)Buffer } : new List<T>();
        }

        private bool TryGet<T>(out T value)
        {
            var list = Buffer as List<object>;
            // Only the first list element is checked; an empty list or a null buffer gives null,
            // which fails the test.
            var first = list != null ? list.FirstOrDefault() : Buffer;
            if (first is T)
            {
                value = (T)first;
                return true;
            }
            // On failure the value is the type's default, such as 0 or null.
            value = default(T);
            return false;
        }

        public bool TryGetBoolean(out bool value) { return TryGet(out value); }

        public bool TryGetUnsigned(out uint value) { return TryGet(out value); }

        public bool TryGetSigned(out int value) { return TryGet(out value); }

        public bool TryGetReal(out float value) { return TryGet(out value); }

        public bool TryGetDouble(out double value) { return TryGet(out value); }

        public bool TryGetBitString(out BACnetBitString value) { return TryGet(out value); }

        public bool TryGetTime(out BACnetTime value) { return TryGet(out value); }

        public bool TryGetDate(out BACnetDate value) { return TryGet(out value); }

        public bool TryGetDateRange(out BACnetDateRange value) { return TryGet(out value); }

        /// <summary>
        /// An enumerated value may be stored as an int or a uint; a uint is cast, so a stored 3u
        /// gives 3. When neither is found, value is 0 and the result is false.
        /// </summary>
        public bool TryGetEnumerated(out int value)
        {
            if (TryGet(out value))
            {
                return true;
            }
            uint unsigned;
            var found = TryGet(out unsigned);
            value = (int)unsigned;
            return found;
        }

        /// <summary>
        /// The values as text, array and list elements separated by ','
        /// </summary>
        public string ContentToString()
        {
            var list = Buffer as List<object>;
            if (list != null)
            {
                // Null elements become empty text, so [1, null, 2] gives "1,,2".
                return string.Join(",", list.Select(ValueToString));
            }
            return ValueToString(Buffer);
        }

        private static string ValueToString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            var formattable = value as IFormattable;
            // The invariant culture keeps the decimal point a '.', so 1.5f gives "1.5" even where
            // the culture writes "1,5", and it cannot be confused with the ',' separator.
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        public override string ToString()
        {
            return ContentToString();
        }
    }
}
