/*
 * Grants server licensing in one of two ways: through a 90-minute demo window that starts when the
 * class is first used, or through a hex license key checked by PerformActivate. The key check runs
 * CheckLicense, which chains CheckFormat, StringToByteArray, CheckProductNumber and
 * GenerateHashcode and stops at the first failed step. IsLicensed reads the shared static state:
 * the demo timer while it exists, then the m_serverLicense flag. A rejected key ends the demo
 * window at once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Opc.Ua;

namespace Calrito.Opc.Ua.Server.Private
{
    /// <summary>
    /// Available license feature flags
    /// </summary>
    public enum LicenseFeature
    {
        /// <summary>
        /// Server license
        /// </summary>
        Server = (1 << 0)
    }

    /// <summary>
    /// Helper class to check license key
    /// </summary>
    internal static class LicenseHelper
    {
        /// <summary>
        /// Bits 15..4 of the first two key bytes must equal this value; 266 is 0x10A, so byte 0
        /// must be 0x10 and the high nibble of byte 1 must be 0xA.
        /// </summary>
        private const int SPROD_UA_NET_Standard_Server_Toolkit_V200 = 266;
        /// <summary>
        /// Hex digits left after dashes are removed, giving 10 key bytes: bytes 0–5 feed the hash
        /// and bytes 6–9 must match its first four bytes.
        /// </summary>
        private const int LicenseKeyLength = 20;
        /// <summary>
        /// Both strings are appended as ASCII after the six serial bytes, install key first, before
        /// hashing.
        /// </summary>
        private const string MD5Secret = "<md5-secret>";
        private const string HwIndependentInstKey = "<hw-independent-install-key>";

        /// <summary>
        /// Set only by a successful Server activation and never cleared in this class.
        /// </summary>
        static bool m_serverLicense = false;
        /// <summary>
        /// Non-null means demo mode is active; set to null when the period elapses or a key is
        /// rejected.
        /// </summary>
        private static System.Threading.Timer m_demoTimer;

        private enum LicenseStatus
        {
            LicenseOk,
            WrongKeyFormat,
            BadProdNum,
            InvalidKey
        }

        static LicenseHelper()
        {// Set time-out to 90 minutes
            // 90 × 60 × 1000 = 5,400,000 ms.
            const int DemoModePeriod = 90 * (60 * 1000);

            // An infinite period makes the timer fire only once.
            m_demoTimer = new System.Threading.Timer(DemoTimerElapsed, null, DemoModePeriod, Timeout.Infinite);
        }

        /// <summary>
        /// Activate feature with license key
        /// </summary>
        /// <param name="feature">Feature to be activated</param>
        /// <param name="licenseKey">The license key string</param>
        /// <returns>Returns true, if the license key is valid</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool PerformActivate(LicenseFeature feature, string licenseKey)
        {
            try
            {
                int prod_num = 0;
                string feature_name = String.Empty;

                // Only Server maps to a product number; any other value is logged and rejected
                // without touching demo mode.
                if (feature == LicenseFeature.Server)
                {
                    prod_num = SPROD_UA_NET_Standard_Server_Toolkit_V200;
                    feature_name = "OPC UA .NET Standard Toolkit v2.00 - Server Binary License";
                }
                else
                {
                    Utils.Trace(Utils.TraceMasks.Error, "LicenseHelper.PerformActivate",
                        String.Format(
                        "Activate License request received for invalid license feature. Feature code= {0}.",
                        feature));
                    return false;
                }

                Utils.Trace(Utils.TraceMasks.Information, "LicenseHelper.PerformActivate",
                    String.Format("Activate License request received for the\"{0}\" feature.", feature_name));

                LicenseStatus license_sta = CheckLicense(prod_num, licenseKey);

                if (license_sta == LicenseStatus.LicenseOk)
                {
                    if (feature == LicenseFeature.Server)
                    {
                        m_serverLicense = true;
                    }
                    else
                    {
                        Utils.Trace(Utils.TraceMasks.Error, "LicenseHelper.PerformActivate",
                            String.Format(
                            "Activate License returned error. Invalid feature = {0}.",
                            feature));
                        return false;
                    }

                    Utils.Trace(Utils.TraceMasks.Information, "LicenseHelper.PerformActivate",
                        String.Format("License Key is Valid. \"{0}\" feature activated.", feature_name));
                    return true;
                }
                else
                {
                    // A failed key check ends the demo window, so IsLicensed returns false from
                    // then on unless a later call succeeds.
                    if (m_demoTimer != null)
                    {
                        m_demoTimer.Dispose();
                        m_demoTimer = null;
                    }

                    Utils.Trace(Utils.TraceMasks.Error, "LicenseHelper.PerformActivate",
                        String.Format("License Key is Not Valid! Result code = {0}.", license_sta));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as the one Regex.Replace throws for a null key, return false
                // but leave the demo timer running.
                Utils.Trace(Utils.TraceMasks.Error, "LicenseHelper.PerformActivate",
                    "Could not validate License Key.", ex);
                return false;
            }
        }

        /// <summary>
        /// Return whether service license is activated
        /// </summary>
        /// <param name="feature">Feature to be checked</param>
        /// <returns>True, if the feature is licensed</returns>
        internal static bool IsLicensed(LicenseFeature feature)
        {
            // The demo check comes first, so during the demo window every feature value is
            // reported as licensed.
            if (m_demoTimer != null)
            {// Demo mode: true for 90 minutes after each server start.
                return true;
            }
            else if (feature == LicenseFeature.Server)
            {
                return m_serverLicense;
            }

            // Reached after demo mode ends for any feature value other than Server.
            return false;
        }

        private static void DemoTimerElapsed(object state)
        {
            Utils.Trace(Utils.TraceMasks.Information, "LicenseHelper.DemoTimerElapsed: {0}", "Demo Mode period runtime elapsed.");

            // Timer callbacks run on a thread-pool thread; nulling the field switches IsLicensed
            // over to the m_serverLicense flag.
            m_demoTimer.Dispose();
            m_demoTimer = null;
        }

        private static LicenseStatus CheckLicense(int prodNum, string licKey)
        {
            string texttosearch = licKey;
            // Dashes are removed wherever they appear, so the grouping is free-form and only the
            // remaining characters are checked.
            texttosearch = Regex.Replace(texttosearch, "-", "");

            if (!CheckFormat(texttosearch))
            {
                return LicenseStatus.WrongKeyFormat;
            }

            byte[] licKeyBytes = StringToByteArray(texttosearch);

            if (!CheckProductNumber(prodNum, licKeyBytes))
            {
                return LicenseStatus.BadProdNum;
            }

            byte[] keyBytes = GenerateHashcode(licKeyBytes);

            // Only the first four of the 16 MD5 bytes are compared, against key bytes 6–9.
            if ((licKeyBytes[6] != keyBytes[0])
                || (licKeyBytes[7] != keyBytes[1])
                || (licKeyBytes[8] != keyBytes[2])
                || (licKeyBytes[9] != keyBytes[3]))
            {
                return LicenseStatus.InvalidKey;
            }

            return LicenseStatus.LicenseOk;
        }

        private static bool CheckFormat(string licKey)
        {
            // Checked before conversion, so StringToByteArray always gets an even-length,
            // 20-character hex string.
            if (licKey.Length != LicenseKeyLength)
            {
                return false;
            }

            foreach (char c in licKey)
            {
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                { continue; }

                return false;
            }
            return true;
        }

        private static byte[] StringToByteArray(string hexString)
        {
            int byteCount = hexString.Length / 2;
            byte[] hexBytes = new byte[byteCount];
            using (StringReader reader = new StringReader(hexString))
            {
                for (int i = 0; i < byteCount; i++)
                {
                    // Each pair of characters becomes one byte, for example "1A" becomes 0x1A; the
                    // earlier format check keeps Convert.ToByte from throwing here.
                    hexBytes[i] = Convert.ToByte(new string(new char[2] { (char)reader.Read(), (char)reader.Read() }), 16);
                }
            }
            return hexBytes;
        }

        private static bool CheckProductNumber(int prodNum, byte[] key)
        {
            uint bb01 = key[0];
            uint bb02 = key[1];

            // Worked example: bytes 0x10 and 0xA7 give 0x10A7, which shifts right by 4 to 0x10A =
            // 266; the low nibble of byte 1 is ignored.
            uint prod_num = (bb01 << 8) | bb02;
            prod_num >>= 4;
            prod_num &= 0x0FFF;

            return prodNum == prod_num;
        }

        private static byte[] GenerateHashcode(byte[] key)
        {
            byte[] hwIndChars = Encoding.ASCII.GetBytes(HwIndependentInstKey);
            byte[] md5Chars = Encoding.ASCII.GetBytes(MD5Secret);

            // The hash input is key bytes 0–5, then the install key, then the secret, so changing
            // any serial byte changes the required check bytes.
            byte[] serialBytes = new byte[6];
            Array.Copy(key, serialBytes, 6);
            Array.Resize(ref serialBytes, serialBytes.Length + hwIndChars.Length);
            Array.Copy(hwIndChars, 0, serialBytes, serialBytes.Length - hwIndChars.Length, hwIndChars.Length);
            Array.Resize(ref serialBytes, serialBytes.Length + md5Chars.Length);
            Array.Copy(md5Chars, 0, serialBytes, serialBytes.Length - md5Chars.Length, md5Chars.Length);

            using (var md5Hash = MD5.Create())
            {
                // MD5 yields 16 bytes; the using block disposes the hash object after the call.
                return md5Hash.ComputeHash(serialBytes);
            }
        }
    }
}
