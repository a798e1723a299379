using System.Collections.Generic;
using Calrito.OPCToolbox;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Process-wide state of the DA server: the toolkit licence check, the server that handles the
    /// toolkit's requests and the last value of every item.
    /// </summary>
    public static class GlobalDA
    {
        /// <summary>
        /// Process-wide and unsynchronized; set and read by whoever starts the server.
        /// </summary>
        public static bool ToolkitLicenseChecked { get; set; }

        /// <summary>
        /// Null means no server: reads are answered from held values, and writes fail with E_FAIL.
        /// </summary>
        public static DAServer ActiveDAServer { get; set; }

        /// <summary>
        /// Keyed by item id. It is a plain Dictionary, so concurrent writers need their own lock.
        /// </summary>
        public static Dictionary<string, ValueQT> Cache { get; } = new Dictionary<string, ValueQT>();

        public static void ClearCache()
        {
            Cache.Clear();
        }
    }
}
