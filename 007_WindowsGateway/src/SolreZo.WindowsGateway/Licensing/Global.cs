using System.Collections.Generic;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Licence state shared by the gateway, its channels and the Web API.
    /// </summary>
    public static class Global
    {
        public static List<LicenseInfo> LicenseInfos = new List<LicenseInfo>();

        public static LicenseType LicenseType = LicenseType.Sentinel;
    }

    public static class GlobalIdentifiers
    {
        public const string LicenceInformation = "LicenceInformation";

        public const string DefaultUAClientSessionPrefix = "WindowsGateway UA Client";
    }
}
