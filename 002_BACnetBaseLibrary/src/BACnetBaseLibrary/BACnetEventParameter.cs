using System;

#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
#endif

namespace SolreZo.BACnet.BACnetBaseLibrary
{
#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
    [Serializable()]
#endif
    public abstract class BACnetEventParameter
    {
        protected BACnetEventParameter(eBACnetEventType eventType)
        {
            EventType = eventType;
        }

        public eBACnetEventType EventType { get; private set; }
    }

#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
    [Serializable()]
#endif
    public abstract class BACnetTimeDelayEventParameter : BACnetEventParameter
    {
        protected BACnetTimeDelayEventParameter(eBACnetEventType eventType) : base(eventType)
        {
        }

        public uint TimeDelay { get; set; }
    }
}
