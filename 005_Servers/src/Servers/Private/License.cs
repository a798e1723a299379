/*
 * Exposes license activation and per-feature license checks, delegating both to LicenseHelper and
 * raising DemoModeExpired whenever a check fails.
 */
using System;
using System.Security.AccessControl;

namespace Calrito.Opc.Ua.Server.Private
{
    public static class License
    {
        public static event EventHandler<EventArgs> DemoModeExpired;

        public static bool ActivateLicense(LicenseFeature feature, string licenseKey)
        {
            return LicenseHelper.PerformActivate(feature, licenseKey);
        }

        /// <summary>
        /// DemoModeExpired is raised with a null sender on every failed check, so repeated checks
        /// raise it repeatedly.
        /// </summary>
        public static bool IsLicensed(LicenseFeature feature)
        {
            if (!LicenseHelper.IsLicensed(feature))
            {
                if (DemoModeExpired != null)
                {
                    DemoModeExpired(null, new EventArgs());
                }
                return false;
            }
            return true;
        }
    }
}
