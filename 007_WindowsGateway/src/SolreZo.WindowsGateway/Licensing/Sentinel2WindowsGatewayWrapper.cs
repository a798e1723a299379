namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Turns the state of a Sentinel licence session into the gateway's <see cref="LicenseInfo" />.
    /// </summary>
    public class Sentinel2WindowsGatewayWrapper
    {
        private readonly SentinelLicense _sentinel;

        public Sentinel2WindowsGatewayWrapper(SentinelLicense sentinel)
        {
            _sentinel = sentinel;
        }

        public LicenseInfo GetLicenseInfo(int featureId, bool loggedIn)
        {
            return new LicenseInfo()
            {
                FeatureID = featureId,
                Valid = loggedIn,
                ErrorMessage = loggedIn ? string.Empty : _sentinel.LastError,
            };
        }
    }
}
