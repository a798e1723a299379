// Stand-in for the common part of the vendor's OPC Toolbox (Calrito.OPCToolbox): result codes, OPC qualities,
// values with quality and time stamp, trace groups. Called members only.
using System;

namespace Calrito.OPCToolbox
{
    public enum EnumResultCode
    {
        S_OK = 0,
        S_FALSE = 1,
        E_FAIL = unchecked((int)0x80004005),
        E_UNKNOWNITEMID = unchecked((int)0xC0040007)
    }

    public static class ResultCode
    {
        public static bool SUCCEEDED(int result)
        {
            return result >= 0;
        }

        public static bool FAILED(int result)
        {
            return result < 0;
        }
    }

    public enum EnumQuality : ushort
    {
        BAD = 0x00,
        UNCERTAIN = 0x40,
        GOOD = 0xC0
    }

    public class ValueQT
    {
        public ValueQT(object data, EnumQuality quality, DateTime timeStamp)
        {
            Data = data;
            Quality = quality;
            TimeStamp = timeStamp;
        }

        public object Data { get; private set; }
        public EnumQuality Quality { get; private set; }
        public DateTime TimeStamp { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2:o})", Data, Quality, TimeStamp);
        }
    }

    [Flags]
    public enum EnumTraceGroup : uint
    {
        SERVER = 0x1,
        ALL = 0xFFFFFFFF
    }
}
