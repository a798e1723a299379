/*
 * Wraps BACnet numbers in small structs: an object type, a property id, a data type tag, and an
 * object identifier made of a type and an instance number. Each number struct keeps the raw value,
 * so codes that the named enums do not list still round-trip, and EnumValue gives the same number
 * as the enum by a plain cast. Equality and hashing look only at the raw value. Undefined holds
 * the largest value, or -1 for the signed data type tag.
 */
using System;
using System.Globalization;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    /// <summary>
    /// BACnet object type, also for proprietary types that eBACnetObjectType does not name
    /// </summary>
    public struct BACnetObjectType : IEquatable<BACnetObjectType>
    {
        /// <summary>
        /// default(BACnetObjectType) has Value 0, a real type number, so only this field is
        /// Undefined.
        /// </summary>
        public static readonly BACnetObjectType Undefined = new BACnetObjectType { Value = uint.MaxValue };

        public uint Value { get; set; }

        public eBACnetObjectType EnumValue
        {
            // There is no range check: a number without a member still casts, and ToString then
            // prints its digits.
            get { return (eBACnetObjectType)Value; }
            set { Value = (uint)value; }
        }

        public static implicit operator BACnetObjectType(eBACnetObjectType type)
        {
            return new BACnetObjectType { EnumValue = type };
        }

        /// <summary>
        /// The int is reinterpreted, not checked, so -1 becomes uint.MaxValue and equals Undefined.
        /// </summary>
        public static explicit operator BACnetObjectType(int value)
        {
            return new BACnetObjectType { Value = (uint)value };
        }

        /// <summary>
        /// Compares only Value, so an instance built from the enum equals one built from the same
        /// int.
        /// </summary>
        public static bool operator ==(BACnetObjectType a, BACnetObjectType b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(BACnetObjectType a, BACnetObjectType b)
        {
            return a.Value != b.Value;
        }

        public bool Equals(BACnetObjectType other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            // Returns false for null and for boxed values of any other type, including a boxed
            // eBACnetObjectType.
            return obj is BACnetObjectType && Equals((BACnetObjectType)obj);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return EnumValue.ToString();
        }
    }

    /// <summary>
    /// BACnet property identifier, also for proprietary ids that eBACnetPropertyId does not name
    /// </summary>
    public struct BACnetPropertyId : IEquatable<BACnetPropertyId>
    {
        public static readonly BACnetPropertyId Undefined = new BACnetPropertyId { Value = uint.MaxValue };

        public uint Value { get; set; }

        public eBACnetPropertyId EnumValue
        {
            get { return (eBACnetPropertyId)Value; }
            set { Value = (uint)value; }
        }

        public static implicit operator BACnetPropertyId(eBACnetPropertyId id)
        {
            return new BACnetPropertyId { EnumValue = id };
        }

        /// <summary>
        /// The conversions out of the struct let callers switch on eBACnetPropertyId or pass on the
        /// raw uint.
        /// </summary>
        public static explicit operator eBACnetPropertyId(BACnetPropertyId id)
        {
            return id.EnumValue;
        }

        public static explicit operator BACnetPropertyId(uint value)
        {
            return new BACnetPropertyId { Value = value };
        }

        /// <summary>
        /// Wraps as it does for object types: -1 gives uint.MaxValue, the Undefined value.
        /// </summary>
        public static explicit operator BACnetPropertyId(int value)
        {
            return new BACnetPropertyId { Value = (uint)value };
        }

        public static explicit operator uint(BACnetPropertyId id)
        {
            return id.Value;
        }

        public static bool operator ==(BACnetPropertyId a, BACnetPropertyId b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(BACnetPropertyId a, BACnetPropertyId b)
        {
            return a.Value != b.Value;
        }

        public bool Equals(BACnetPropertyId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is BACnetPropertyId && Equals((BACnetPropertyId)obj);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// The name (PROP_...) as used in the gateway's data value identifiers
        /// </summary>
        public override string ToString()
        {
            return EnumValue.ToString();
        }
    }

    /// <summary>
    /// Data type tag of a property content, see eBACnetDataType
    /// </summary>
    public struct BACnetDataType : IEquatable<BACnetDataType>
    {
        /// <summary>
        /// -1 is used because Value is an int; default(BACnetDataType) has Value 0, which equals
        /// BACNET_NULL.
        /// </summary>
        public static readonly BACnetDataType Undefined = new BACnetDataType { Value = -1 };

        public int Value { get; set; }

        public eBACnetDataType EnumValue
        {
            get { return (eBACnetDataType)Value; }
            set { Value = (int)value; }
        }

        public static implicit operator BACnetDataType(eBACnetDataType type)
        {
            return new BACnetDataType { EnumValue = type };
        }

        public static explicit operator eBACnetDataType(BACnetDataType type)
        {
            return type.EnumValue;
        }

        public static explicit operator BACnetDataType(int value)
        {
            return new BACnetDataType { Value = value };
        }

        public static bool operator ==(BACnetDataType a, BACnetDataType b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(BACnetDataType a, BACnetDataType b)
        {
            return a.Value != b.Value;
        }

        public bool Equals(BACnetDataType other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is BACnetDataType && Equals((BACnetDataType)obj);
        }

        public override int GetHashCode()
        {
            // The int itself serves as the hash, so equal tags hash alike.
            return Value;
        }

        public override string ToString()
        {
            return EnumValue.ToString();
        }
    }

    /// <summary>
    /// Object identifier: object type and instance number
    /// </summary>
    public struct BACnetObjectId : IEquatable<BACnetObjectId>
    {
        /// <summary>
        /// Both parts are uint.MaxValue; an id equals Undefined only when both match.
        /// </summary>
        public static readonly BACnetObjectId Undefined = new BACnetObjectId(BACnetObjectType.Undefined, uint.MaxValue);

        /// <summary>
        /// Chaining to this() zeroes all fields first, so the property setters may be called in the
        /// constructor.
        /// </summary>
        public BACnetObjectId(BACnetObjectType type, uint instNumber) : this()
        {
            Type = type;
            InstNumber = instNumber;
        }

        public BACnetObjectType Type { get; set; }

        public uint InstNumber { get; set; }

        public static bool operator ==(BACnetObjectId a, BACnetObjectId b)
        {
            // Both parts must match, so the same instance number under two types gives two
            // different ids.
            return a.Type == b.Type && a.InstNumber == b.InstNumber;
        }

        public static bool operator !=(BACnetObjectId a, BACnetObjectId b)
        {
            return !(a == b);
        }

        public bool Equals(BACnetObjectId other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is BACnetObjectId && Equals((BACnetObjectId)obj);
        }

        public override int GetHashCode()
        {
            // The type is shifted up 22 bits and xored with the instance. For type 8 and instance
            // 5: 8 << 22 = 33554432, and xor 5 gives 33554437. Type bits shifted past bit 31 are
            // lost.
            return (int)((Type.Value << 22) ^ InstNumber);
        }

        /// <summary>
        /// The identifier the gateway uses: {Device,N} for a device, {OBJECT_...,N} for the other objects
        /// </summary>
        public override string ToString()
        {
            // A device with instance 1234 gives "{Device,1234}"; a type number without a member
            // prints its digits in place of a name. The invariant culture keeps the instance text
            // the same under any current culture.
            var type = Type.EnumValue == eBACnetObjectType.OBJECT_DEVICE ? "Device" : Type.ToString();
            return "{" + type + "," + InstNumber.ToString(CultureInfo.InvariantCulture) + "}";
        }
    }
}
