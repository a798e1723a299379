using System;
using System.Collections.Generic;
using System.Linq;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// A property of a BACnet object with the conversions of its data
    /// </summary>
    public class BACnetProperty : BACnetPropertyBase
    {
        public BACnetProperty(BACnetPropertyBase origin)
            : base(origin)
        {
        }

        /// <summary>
        /// The data as text (character strings as their value)
        /// </summary>
        public string DataToString
        {
            get
            {
                var data = FirstData;
                return data is BACnetString str ? (string)str : data?.ToString();
            }
        }

        /// <summary>
        /// The data as unsigned number
        /// </summary>
        public uint DataToUInt
        {
            get { return Convert.ToUInt32(FirstData); }
        }

        /// <summary>
        /// The array size read with array index 0
        /// </summary>
        public int DataToArraySize
        {
            get { return (int)DataToUInt; }
        }

        /// <summary>
        /// The object identifiers of an object id (array) property
        /// </summary>
        public IEnumerable<BACnetObjectId> DataToObjectIdList
        {
            get { return PropertyContents.GetListOf<BACnetObjectId>(); }
        }

        /// <summary>
        /// The data as bit string
        /// </summary>
        public BACnetBitString DataToBitString
        {
            get { return FirstData as BACnetBitString; }
        }

        private object FirstData
        {
            get
            {
                var data = PropertyContents.Buffer;
                return data is List<object> list ? list.FirstOrDefault() : data;
            }
        }
    }
}
