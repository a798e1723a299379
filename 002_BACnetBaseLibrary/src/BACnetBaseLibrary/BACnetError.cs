using System;

#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
#endif
namespace SolreZo.BACnet.BACnetBaseLibrary
{
#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
    [Serializable()]
#endif
    public class BACnetError : BACnetErrorReply
    {
        public BACnetError(string function, eBACnetStatus status, eBACnetErrorCode code,
                           eBACnetErrorClass errorClass) : base(function, status, eBACnetFailureType.Error)
        {
            ErrorCode = code;
            ErrorClass = errorClass;
        }

        public eBACnetErrorCode ErrorCode { get; private set; }
        public eBACnetErrorClass ErrorClass { get; private set; }

        public override bool IsTimeoutError
        {
            get { return (base.IsTimeoutError || (ErrorCode == eBACnetErrorCode.TIMEOUT)); }
        }

        public override String ToShortString()
        {
            var result = string.Format("{0}-{1}-{2}", base.ToShortString(), ErrorCode, ErrorClass);
            return result;
        }
    }
}
