using SolreZo.BACnet.BACnetObjectLibrary;
using System;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Holds a BACnet property of an object model and its COV statistics.
    /// </summary>
    public class BACnetPropertyModel
    {
        public BACnetProperty Object;
        public int NumberOfCOVs;
        public DateTime LastCOVReceived = DateTime.MinValue;
    }
}
