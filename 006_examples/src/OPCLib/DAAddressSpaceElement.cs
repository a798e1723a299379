using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Address space element of the DA server: a device, object or variable node.
    /// Clients starting or stopping to monitor it are handed on to the active DA server.
    /// </summary>
    public class DAAddressSpaceElement : DaAddressSpaceElement
    {
        /// <summary>
        /// Set by DAServer.AddNode from the model type. An element created any other way keeps Type
        /// 0.
        /// </summary>
        public const byte TYPE_DEVICE = 1;
        public const byte TYPE_OBJECT = 2;
        public const byte TYPE_VARIABLE = 3;

        public DAAddressSpaceElement(string anItemId, string aName, uint anUserData, uint anObjectHandle, uint aParentHandle)
            : base(anItemId, aName, anUserData, anObjectHandle, aParentHandle)
        {
        }

        /// <summary>
        /// Used by DAServerCreator.CreateMyDaAddressSpaceElement; AddNode sets the ItemId and Name
        /// afterwards.
        /// </summary>
        public DAAddressSpaceElement()
        {
        }

        public byte Type { get; set; }

        public override void MonitoringChanged(bool monitored)
        {
            DAServer server = GlobalDA.ActiveDAServer;
            // Without an active DA server the change is dropped, and the monitored list is not
            // updated.
            if (server == null)
            {
                return;
            }

            if (monitored)
            {
                server.Fire_MonitoredItemCreatedEvent(ItemId);
            }
            else
            {
                server.Fire_MonitoredItemDeletedEvent(ItemId);
            }
        }
    }
}
