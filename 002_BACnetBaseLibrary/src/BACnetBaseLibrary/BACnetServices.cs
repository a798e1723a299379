/*
 * Pairs an ObjectId with a list of write items, creating the list on first access.
 */
using System.Collections.Generic;
using System.Linq;
namespace SolreZo.BACnet.BACnetBaseLibrary
{
    public class BACnetWriteList
    {
        public BACnetObjectId ObjectId { get; set; }

        private List<BACnetWriteItem> _writeItems;

        public List<BACnetWriteItem> WriteItems
        {
            get { return _writeItems ?? (_writeItems = new List<BACnetWriteItem>()); }
        }

        /// <summary>
        /// Reading the count goes through WriteItems, so it also creates the empty list and then
        /// yields 0.
        /// </summary>
        public uint ItemCount
        {
            get
            {
                var item = WriteItems;
                return (uint) ((item != null) ? item.Count() : 0);
            }
        }
    }

}
