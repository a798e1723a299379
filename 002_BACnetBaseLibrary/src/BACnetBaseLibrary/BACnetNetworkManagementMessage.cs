using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
#if NETFX_CORE
using Windows.Storage.Streams;
#endif

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    public abstract class BACnetNetworkManagementMessageBase
    {
        protected BACnetNetworkManagementMessageBase(eBACnetNetworkManagementMessageType type)
        {
            BaseType = type;
        }

        public eBACnetNetworkManagementMessageType BaseType { get; private set; }
    }

    public class BACnetBroadcastDistributionTableEntry
    {
        public BACnetBroadcastDistributionTableEntry()
            : this(new byte[4], 47808, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })
        {
        }

        public BACnetBroadcastDistributionTableEntry(byte[] address, ushort udpPort, byte[] distributionMask) : this(new IPAddress(address), udpPort, new IPAddress(distributionMask))
        {
        }

        public BACnetBroadcastDistributionTableEntry(IPAddress ipAddress, ushort udpPort, IPAddress distributionMask)
        {
            IpAddress = ipAddress;
            UdpPort = udpPort;
            DistributionMask = distributionMask;
        }

        public IPAddress IpAddress { get; private set; }

        public ushort UdpPort { get; private set; }

        public IPAddress DistributionMask { get; private set; }
    }

    public class BACnetForeignDeviceTableEntry
    {
        public BACnetForeignDeviceTableEntry(byte[] address, ushort udpPort, ulong timeToLive, ulong timeRemaining) : this(new IPAddress(address), udpPort, timeToLive, timeRemaining)
        {
        }

        public BACnetForeignDeviceTableEntry(IPAddress ipAddress, ushort udpPort, ulong timeToLive, ulong timeRemaining)
        {
            IpAddress = ipAddress;
            UdpPort = udpPort;
            TimeToLive = timeToLive;
            TimeRemaining = timeRemaining;
        }

        public IPAddress IpAddress { get; private set; }

        public ushort UdpPort { get; private set; }

        public ulong TimeToLive { get; private set; }

        public ulong TimeRemaining { get; private set; }
    }

    public abstract class BACnetVirtualLinkControlMessage : BACnetNetworkManagementMessageBase
    {
        protected BACnetVirtualLinkControlMessage(eBACnetVirtualLinkLayerMessageType type) :
            base(eBACnetNetworkManagementMessageType.BVLL)
        {
            Type = type;
        }

        public eBACnetVirtualLinkLayerMessageType Type { get; private set; }
    }

    public class BACnetVirtualLinkControlMessageResult : BACnetVirtualLinkControlMessage
    {
        public BACnetVirtualLinkControlMessageResult(eBACnetVirtualLinkControlMessageResultCode resultCode) :
            base(eBACnetVirtualLinkLayerMessageType.BVLC_RESULT)
        {
            ResultCode = resultCode;
        }

        public eBACnetVirtualLinkControlMessageResultCode ResultCode { get; private set; }
    }

    public class BACnetReadBroadcastDistributenTableMessage : BACnetVirtualLinkControlMessage
    {
        public BACnetReadBroadcastDistributenTableMessage()
            : base(eBACnetVirtualLinkLayerMessageType.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE)
        {
        }
    }

    public abstract class BACnetReadWriteBroadcastDistributenTableMessage : BACnetVirtualLinkControlMessage
    {
        protected BACnetReadWriteBroadcastDistributenTableMessage(IEnumerable<BACnetBroadcastDistributionTableEntry> entries, eBACnetVirtualLinkLayerMessageType type)
            : base(type)
        {
            Entries = entries.ToList();
        }

        public IList<BACnetBroadcastDistributionTableEntry> Entries { get; private set; }
    }

    public class BACnetReadBroadcastDistributenTableAckMessage : BACnetReadWriteBroadcastDistributenTableMessage
    {
        public BACnetReadBroadcastDistributenTableAckMessage(IEnumerable<BACnetBroadcastDistributionTableEntry> entries) : base(entries, eBACnetVirtualLinkLayerMessageType.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE_ACK)
        {
        }
    }

    public class BACnetWriteBroadcastDistributenTableMessage : BACnetReadWriteBroadcastDistributenTableMessage
    {
        public BACnetWriteBroadcastDistributenTableMessage(IEnumerable<BACnetBroadcastDistributionTableEntry> entries) :
            base(entries, eBACnetVirtualLinkLayerMessageType.BVLC_WRITE_BROADCAST_DISTRIBUTION_TABLE)
        {

        }
    }

    public class BACnetReadForeignDeviceTableMessage : BACnetVirtualLinkControlMessage
    {
        public BACnetReadForeignDeviceTableMessage() : base(eBACnetVirtualLinkLayerMessageType.BVLC_READ_FOREIGN_DEVICE_TABLE)
        {
        }
    }

    public class BACnetReadForeignDeviceTableAckMessage : BACnetVirtualLinkControlMessage
    {
        public BACnetReadForeignDeviceTableAckMessage(IEnumerable<BACnetForeignDeviceTableEntry> entries) : base(eBACnetVirtualLinkLayerMessageType.BVLC_READ_FOREIGN_DEVICE_TABLE_ACK)
        {
            Entries = entries.ToList();
        }

        public IList<BACnetForeignDeviceTableEntry> Entries { get; private set; }
    }

    public class BACnetDeleteForeignDeviceTableEntryMessage : BACnetVirtualLinkControlMessage
    {
        public BACnetDeleteForeignDeviceTableEntryMessage(byte[] address, ushort udpPort) : this(new IPAddress(address), udpPort)
        {
        }

        public BACnetDeleteForeignDeviceTableEntryMessage(IPAddress ipAddress, ushort udpPort) : base(eBACnetVirtualLinkLayerMessageType.BVLC_DELETE_FOREIGN_DEVICE_TABLE_ENTRY)
        {
            IpAddress = ipAddress;
            UdpPort = udpPort;
        }

        public IPAddress IpAddress { get; private set; }

        public ushort UdpPort { get; private set; }
    }
}
