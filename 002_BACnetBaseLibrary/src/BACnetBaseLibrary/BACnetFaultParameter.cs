using System;

#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
#endif

namespace SolreZo.BACnet.BACnetBaseLibrary
{
#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
    [Serializable()]
#endif
    public abstract class BACnetFaultParameter
    {
        protected BACnetFaultParameter(eBACnetFaultType faultType)
        {
            FaultType = faultType;
        }

        public eBACnetFaultType FaultType { get; private set; }
    }
}
