/*
 * Fault-parameter data holders mirror the event-parameter set: each class passes its own
 * eBACnetFaultType to the BACnetFaultParameter base constructor and adds the properties for that
 * fault kind. The extended fault parameter carries a list of tagged values, each a struct whose
 * typed setters store an Object and record its data type together. List properties have no
 * initializer and start null until a caller assigns one.
 */
using System;
using System.Collections.Generic;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    public class BACnetCharacterStringFaultParameter : BACnetFaultParameter
    {
        public BACnetCharacterStringFaultParameter() : base(eBACnetFaultType.FaultCharacterString)
        {
        }

        public List<BACnetString> ListOfFaultValues { get; set; }
    }

    /// <summary>
    /// Same layout as the event-side extended parameter struct: setters write Value and Tag
    /// together, and getters cast Value without consulting Tag. Being a struct, an element held in
    /// a List must be copied out, changed and written back.
    /// </summary>
    public struct BACnetExtendedFaultParameterParameter
    {
        /// <summary>
        /// Tag follows Value only through the typed setters; assigning Value directly leaves Tag
        /// unchanged.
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
        /// Unboxing needs an exact float: after Double = 2.0 this getter throws
        /// InvalidCastException, and with Value null it throws NullReferenceException.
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
        /// Integer and Enumerated share the boxed-int form, so each getter reads the other's value
        /// and only Tag distinguishes them.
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
        /// A value stored through Integer is a boxed int and throws InvalidCastException when
        /// unboxed here as uint.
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
        /// Returns a BACnetOctetString newly constructed from the stored one rather than the stored
        /// object; BitString, Date and Time work the same way, while the other reference getters
        /// return the cast Value.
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
    /// Parameters starts null; its elements are structs, so replace an element rather than setting
    /// its properties through the indexer.
    /// </summary>
    public class BACnetExtendedFaultParameter : BACnetFaultParameter
    {
        public BACnetExtendedFaultParameter() : base(eBACnetFaultType.FaultExtended)
        {
        }

        public uint VendorId { get; set; }

        public uint ExtendedFaultType { get; set; }

        public List<BACnetExtendedFaultParameterParameter> Parameters { get; set; }
    }

    public class BACnetLifeSafetyFaultParameter : BACnetFaultParameter
    {
        public BACnetLifeSafetyFaultParameter() : base(eBACnetFaultType.FaultLifeSafety)
        {
        }

        public List<eBACnetLifeSafetyState> LifeSafetyFaultValues { get; set; }

        public BACnetDevObjPropReference ModePropertyReference { get; set; }
    }

    public class BACnetStateFaultParameter : BACnetFaultParameter
    {
        public BACnetStateFaultParameter() : base(eBACnetFaultType.FaultState)
        {
        }

        public List<BACnetPropertyState> FaultValues { get; set; }
    }

    public class BACnetStatusFlagsFaultParameter : BACnetFaultParameter
    {
        public BACnetStatusFlagsFaultParameter() : base(eBACnetFaultType.FaultStatusFlags)
        {
        }

        public BACnetDevObjPropReference ReferencedFlags { get; set; }
    }
}
