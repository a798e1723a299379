/*
 * Plain data holders describe each kind of event parameter: every class passes its own
 * eBACnetEventType to its base constructor, so the kind is fixed at construction and the
 * subclass's properties carry the settings for that kind. Fourteen classes derive from
 * BACnetTimeDelayEventParameter, while the extended, buffer-ready, access-event and
 * complex-event-type classes derive from BACnetEventParameter directly. Values whose type can vary
 * are held as an Object beside a tag, and the typed properties write both together. List
 * properties are auto-properties with no initializer, so they start null until a caller assigns a
 * list.
 */
using System;
using System.Collections.Generic;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    public class BACnetChangeOfBitstringEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfBitstringEventParameter() : base(eBACnetEventType.ChangeOfBitstring)
        {
        }
        public BACnetBitString BitMask { get; set; }
        public List<BACnetBitString> Values { get; set; }

    }

    public class BACnetChangeOfStateEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfStateEventParameter() : base(eBACnetEventType.ChangeOfState)
        {
        }

        public List<BACnetPropertyState> Values { get; set; }
    }

    public class BACnetChangeOfValueEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfValueEventParameter() : base(eBACnetEventType.ChangeOfValue)
        {
        }

        /// <summary>
        /// Tag records which kind of object CovCriteria holds; the BitMask and PropIncrement
        /// setters keep the two in step, but assigning CovCriteria or Tag directly changes only
        /// that one.
        /// </summary>
        public eBACnetChangeOfValueEventParameterCriteriaType Tag { get; set; }

        public Object CovCriteria { get; set; }

        /// <summary>
        /// Reading uses as, so it yields null rather than throwing when CovCriteria holds a boxed
        /// float or nothing; Tag is not consulted.
        /// </summary>
        public BACnetBitString BitMask
        {
            get { return CovCriteria as BACnetBitString; }
            set
            {
                CovCriteria = value;
                Tag = eBACnetChangeOfValueEventParameterCriteriaType.BitString;
            }
        }

        /// <summary>
        /// Reading unboxes CovCriteria, which works only for a boxed float: after BitMask was set
        /// it throws InvalidCastException, and with CovCriteria null it throws
        /// NullReferenceException. Assigning PropIncrement = 0.5f boxes 0.5f into CovCriteria and
        /// sets Tag to Increment.
        /// </summary>
        public float PropIncrement
        {
            get { return (float) CovCriteria; }
            set
            {
                CovCriteria = value;
                Tag = eBACnetChangeOfValueEventParameterCriteriaType.Increment;
            }
        }
    }

    public class BACnetCommandFailureEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetCommandFailureEventParameter() : base(eBACnetEventType.CommandFailure)
        {
        }

        public BACnetDevObjPropReference FeedbackProperty { get; set; }
    }

    public class BACnetFloatingLimitEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetFloatingLimitEventParameter() : base(eBACnetEventType.FloatingLimit)
        {
        }

        public BACnetDevObjPropReference Setpoint { get; set; }

        public float LowDiffLimit { get; set; }

        public float HighDiffLimit { get; set; }

        public float Deadband { get; set; }
    }

    public class BACnetChangeOfLifeSafetyEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfLifeSafetyEventParameter() : base(eBACnetEventType.ChangeOfLifeSafety)
        {
        }

        public List<eBACnetLifeSafetyState> LifeSafetyAlarmValues { get; set; }

        public List<eBACnetLifeSafetyState> AlarmValues { get; set; }

        public BACnetDevObjPropReference ModePropertyReference { get; set; }
    }

    public class BACnetUnsignedRangeEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetUnsignedRangeEventParameter() : base(eBACnetEventType.UnsignedRange)
        {
        }

        public uint LowLimit { get; set; }

        public uint HighLimit { get; set; }
    }

    /// <summary>
    /// Tagged value for one extended-event parameter: each typed setter stores its argument in
    /// Value and records the matching data type in Tag, and each typed getter converts Value back
    /// without looking at Tag. As a struct, an element held in a List cannot be changed through a
    /// setter in place (list[i].Real = 1f does not compile); copy it out, set it and store it back.
    /// </summary>
    public struct BACnetExtendedEventParameterParameter
    {
        /// <summary>
        /// Only the typed setters below update Tag; assigning Value directly leaves Tag as it was.
        /// </summary>
        public BACnetDataType Tag { get; set; }

        /// <summary>
        /// BACnetDataType dependent content
        /// - Null: eBACnetDataType.Null
        /// - float: eBACnetDataType.Real
        /// - int: eBACnetDataType.Signed
        /// - uint: eBACnetDataType.Unsigned
        /// - bool: eBACnetDataType.Boolean
        /// - double: eBACnetDataType.Double
        /// - BACnetOctetString: eBACnetDataType.OctetString
        /// - BACnetBitString: eBACnetDataType.BitString
        /// - BACnetString : eBACnetDataType.CharString
        /// - int: eBACnetDataType.Enumerated
        /// - BACnetDate : eBACnetDataType.Date
        /// - BACnetTime : eBACnetDataType.Time
        /// - BACnetObjectId : eBACnetDataType.ObjectIdentifier
        /// - BACnetDevObjPropReference : eBACnetDataType.DevObjPropReference
        /// </summary>
        public Object Value { get; set; }

        /// <summary>
        /// The getter unboxes, so Value must hold exactly a float: a value stored through Double or
        /// Integer makes this throw InvalidCastException, and a null Value throws
        /// NullReferenceException.
        /// </summary>
        public float Real
        {
            get { return (float) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_REAL;
            }
        }

        /// <summary>
        /// Integer and Enumerated both store a boxed int, so either getter reads the other's value;
        /// only Tag tells them apart.
        /// </summary>
        public int Integer
        {
            get { return (int) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_SIGNED_INTEGER;
            }
        }

        /// <summary>
        /// A boxed int does not unbox as uint, so a value stored through Integer throws
        /// InvalidCastException here.
        /// </summary>
        public uint Unsigned
        {
            get { return (uint) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_UNSIGNED_INTEGER;
            }
        }

        public bool Boolean
        {
            get { return (bool) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_BOOLEAN;
            }
        }

        public double Double
        {
            get { return (double) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_DOUBLE;
            }
        }

        /// <summary>
        /// The getter constructs a new BACnetOctetString from the stored one, so the caller
        /// receives a different object from the one in Value; BitString, Date and Time do the same,
        /// whereas CharString, ObjectIdentifier and Reference return the cast Value without
        /// constructing anything.
        /// </summary>
        public BACnetOctetString OctetString
        {
            get { return new BACnetOctetString((BACnetOctetString) Value); }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_OCTET_STRING;
            }
        }

        public BACnetBitString BitString
        {
            get { return new BACnetBitString((BACnetBitString) Value); }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_BIT_STRING;
            }
        }

        public BACnetString CharString
        {
            get { return (BACnetString) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_CHARACTER_STRING;
            }
        }

        public int Enumerated
        {
            get { return (int) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_ENUMERATED;
            }
        }

        public BACnetDate Date
        {
            get { return new BACnetDate((BACnetDate) Value); }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_DATE;
            }
        }

        public BACnetTime Time
        {
            get { return new BACnetTime((BACnetTime) Value); }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_TIME;
            }
        }

        public BACnetObjectId ObjectIdentifier
        {
            get { return (BACnetObjectId) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_OBJECT_IDENTIFIER;
            }
        }

        public BACnetDevObjPropReference Reference
        {
            get { return (BACnetDevObjPropReference) Value; }
            set
            {
                Value = value;
                Tag = eBACnetDataType.BACNET_DEV_OBJ_PROP_REFERENCE;
            }
        }
    }

    /// <summary>
    /// Parameters is null until assigned, and because its elements are structs, changing one means
    /// replacing it in the list.
    /// </summary>
    public class BACnetExtendedEventParameter : BACnetEventParameter
    {
        public BACnetExtendedEventParameter() : base(eBACnetEventType.Extended)
        {
        }

        public uint VendorId { get; set; }

        public uint ExtendedEventType { get; set; }

        public List<BACnetExtendedEventParameterParameter> Parameters { get; set; }
    }

    public class BACnetOutOfRangeEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetOutOfRangeEventParameter() : base(eBACnetEventType.OutOfRange)
        {
        }

        public float LowLimit { get; set; }

        public float HighLimit { get; set; }

        public float Deadband { get; set; }
    }

    public class BACnetUnsignedOutOfRangeEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetUnsignedOutOfRangeEventParameter() : base(eBACnetEventType.UnsignedOutOfRange)
        {
        }

        public uint LowLimit { get; set; }

        public uint HighLimit { get; set; }

        public uint Deadband { get; set; }
    }

    public class BACnetSignedOutOfRangeEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetSignedOutOfRangeEventParameter() : base(eBACnetEventType.SignedOutOfRange)
        {
        }

        public int LowLimit { get; set; }

        public int HighLimit { get; set; }

        /// <summary>
        /// Deadband is unsigned although both limits are signed, so it cannot hold a negative
        /// width.
        /// </summary>
        public uint Deadband { get; set; }
    }

    public class BACnetDoubleOutOfRangeEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetDoubleOutOfRangeEventParameter() : base(eBACnetEventType.DoubleOutOfRange)
        {
        }

        public double LowLimit { get; set; }

        public double HighLimit { get; set; }

        public double Deadband { get; set; }
    }

    public class BACnetBufferReadyEventParameter : BACnetEventParameter
    {
        public BACnetBufferReadyEventParameter() : base(eBACnetEventType.BufferReady)
        {
        }

        public uint NotifyThreshold { get; set; }

        public uint PrevNotifyCount { get; set; }
    }

    public class BACnetAccessEventEventParameter : BACnetEventParameter
    {
        public BACnetAccessEventEventParameter() : base(eBACnetEventType.AccessEvent)
        {
        }

        public List<eBACnetAccessEvent> ListOfAccessEvents { get; set; }

        public BACnetDevObjPropReference AccessEventTimeReference { get; set; }
    }

    public class BACnetChangeOfCharacterStringEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfCharacterStringEventParameter() : base(eBACnetEventType.ChangeOfCharacterString)
        {
        }

        public List<BACnetString> ListOfAlarmValues { get; set; }
    }

    public class BACnetChangeOfStatusFlagsEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfStatusFlagsEventParameter() : base(eBACnetEventType.ChangeOfStatusFlags)
        {
        }

        public BACnetBitString SelectedFlags { get; set; }
    }

    /// <summary>
    /// Adds no members: the event type handed to the base constructor is the only thing that sets
    /// it apart.
    /// </summary>
    public class BACnetChangeOfReliabilityEventParameter : BACnetTimeDelayEventParameter
    {
        public BACnetChangeOfReliabilityEventParameter() : base(eBACnetEventType.ChangeOfReliability)
        {
        }
    }

    /// <summary>
    /// Like the change-of-reliability class it adds no members, but its base is
    /// BACnetEventParameter rather than the time-delay variant.
    /// </summary>
    public class BACnetComplexEventTypeEventParameter : BACnetEventParameter
    {
        public BACnetComplexEventTypeEventParameter() : base(eBACnetEventType.ComplexEventType)
        {
        }
    }
}
