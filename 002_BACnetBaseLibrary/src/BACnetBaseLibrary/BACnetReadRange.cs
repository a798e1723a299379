/*
 * Holds a property description record and the range selectors used to build a ReadRange request.
 * BACnetPropertyDescription pairs a property id and data type with size figures and a bit-flag
 * set, and each of its boolean properties only tests flags in StructFlags, so they all change when
 * StructFlags is reassigned. Each range subclass passes a fixed eBACnetRangeType to the protected
 * base constructor. A caller can therefore switch on RangeType and cast to the matching subclass
 * to read its parameters. Range parameters are set once in the constructor and have private
 * setters.
 */
using System;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    #region helper types 

    public struct BACnetPropertyDescription
    {
        public BACnetPropertyId PropertyId; 
        public BACnetDataType DataType;   
        /// <summary>
        /// Bit flags tested by the Is and Has properties below; none of those properties store
        /// state of their own.
        /// </summary>
        public eBACnetPropertyStructFlags StructFlags;
        public UInt32 Size;
        public UInt32 ItemNumber;
        public UInt32 AlignedSize;

        public Boolean IsArray
        {
            get { return this.StructFlags.HasFlag( eBACnetPropertyStructFlags.IsArray); }
        }
        public Boolean IsList
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsList); }
        }
        public Boolean IsConstructed
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsConstructed); }
        }
        public Boolean HasConstArraySize
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.HasConstArraySize); }
        }
        public Boolean IsOptional
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsOptional); }
        }
        public Boolean IsRequiredReadable
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsRequiredReadable); }
        }
        public Boolean IsRequiredWritable
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsRequiredWritable); }
        }
        /// <summary>
        /// Unlike the other flag properties, this one is true if either of two intrinsic flags is
        /// set, so a description carrying only the R13 variant still counts as intrinsic.
        /// </summary>
        public Boolean IsRequiredIntrinsic
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsRequiredIntrinsic)|| this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsRequiredIntrinsicR13); }
        }
        public Boolean IsRequiredCov
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsRequiredCov); }
        }
        public Boolean IsRequiredCommandable
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.IsRequiredCommandable); }
        }
        public Boolean HasVariableSize
        {
            get { return this.StructFlags.HasFlag(eBACnetPropertyStructFlags.HasVariableSize); }
        }
        /// <summary>
        /// Builds a new value on every get; being a struct, a caller changing the returned copy
        /// never alters what later calls return.
        /// </summary>
        public static BACnetPropertyDescription Undefined
        {
            get
            {
                BACnetPropertyDescription undefDesc = new BACnetPropertyDescription
                {
                    PropertyId = BACnetPropertyId.Undefined,
                    DataType = BACnetDataType.Undefined,
                    StructFlags = eBACnetPropertyStructFlags.None,
                    Size = 0,
                    ItemNumber = 0,
                    AlignedSize = 0
                };

                return undefDesc;
            }
        }
        /// <summary>
        /// Tests only PropertyId and DataType, so both must be Undefined; a description with just
        /// one of them Undefined is not treated as undefined, and flags and sizes are ignored.
        /// </summary>
        public Boolean IsUndefined
        {
            get { return this.PropertyId == BACnetPropertyId.Undefined && this.DataType == BACnetDataType.Undefined; }
        }

    }
#endregion

#region ReadRange Request Types

    /// <summary>
    /// The protected constructor means only subclasses create selectors, and RangeType cannot
    /// change after construction.
    /// </summary>
    public abstract class BACnetReadRangeRange
    {
        protected BACnetReadRangeRange(eBACnetRangeType type)
        {
            this.RangeType = type;
        }
        public eBACnetRangeType RangeType
        {
            get; 
            private set;
        }
    }

    public class BACnetReadRangeNone : BACnetReadRangeRange
    {
        public BACnetReadRangeNone()
            : base(eBACnetRangeType.None)
        {
        }
    }

    public class BACnetReadRangeByPosition : BACnetReadRangeRange
    {

        /// <summary>
        /// Arguments are count then reference index; neither is range-checked here, and Count is a
        /// signed int.
        /// </summary>
        public BACnetReadRangeByPosition(int count, UInt32 refIndex)
            :base(eBACnetRangeType.ByPosition)
        {
            this.RefIndex = refIndex;
            this.Count = count;
        }

        public int Count { get; private set; }
        public UInt32 RefIndex { get; private set;}

    };


    public class BACnetReadRangeByTime : BACnetReadRangeRange
    {
        /// <summary>
        /// The outdated argument alone picks the range type: false, the default, gives
        /// ByTimeWithNewestTimeStamp and true gives ByTimeWithOutdatedTimeStamp, while Time and
        /// Count are stored the same way in both cases.
        /// </summary>
        public BACnetReadRangeByTime(int count, BACnetDateTime time, Boolean outdated = false)
            :base(outdated?eBACnetRangeType.ByTimeWithOutdatedTimeStamp:eBACnetRangeType.ByTimeWithNewestTimeStamp)
        {
            this.Time = time;
            this.Count = count;
        }

        public int Count { get; private set; }
        public BACnetDateTime Time { get; private set; }

    };
    
    public class BACnetReadRangeByTimeRange : BACnetReadRangeRange
    {

        /// <summary>
        /// Both times are stored as given; nothing here checks that BeginTime comes before EndTime.
        /// </summary>
        public BACnetReadRangeByTimeRange(BACnetDateTime beginTime, BACnetDateTime endTime)
            :base(eBACnetRangeType.ByTimeRange)
        {
            this.BeginTime = beginTime;
            this.EndTime = endTime;
        }

        public BACnetDateTime BeginTime { get; private set; }
        public BACnetDateTime EndTime { get; private set; }

    };
    
    public class BACnetReadRangeBySequenceNum : BACnetReadRangeRange
    {
        /// <summary>
        /// Same shape as the by-position selector, but the reference value is a sequence number
        /// instead of an index.
        /// </summary>
        public BACnetReadRangeBySequenceNum(int count, UInt32 refSequenceNum)
            :base(eBACnetRangeType.BySequenceNum)
        {
            this.RefSequenceNum = refSequenceNum;
            this.Count = count;
        }

        public int Count { get; private set; }
        public UInt32 RefSequenceNum { get; private set; }
    }
    
   
    /// <summary>
    /// Takes no parameters and differs from BACnetReadRangeNone only in the RangeType it passes to
    /// the base.
    /// </summary>
    public class BACnetReadRangeAllData : BACnetReadRangeRange
    {
        public BACnetReadRangeAllData ()
            :base(eBACnetRangeType.AllData)
        {
        }
    }
#endregion
}
