using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// The device object of a BACnet device
    /// </summary>
    public class BACnetDevice : BACnetObject
    {
        public BACnetDevice(BACnetObjectId id, BACnetString name)
            : base(id, name)
        {
        }
    }
}
