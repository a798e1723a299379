/*
 * Holds the outcome of a licence check for one feature and renders it as one status line, which
 * shows the expiry date only when valid and not blank, and the error message only when invalid.
 */
namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Result of a licence check for one feature.
    /// </summary>
    public class LicenseInfo
    {
        public int FeatureID;
        public bool Valid;
        public string ErrorMessage;
        public string ProductKey;
        public string ExpiryDate;

        public string GetLicenceStateText()
        {
            if (Valid)
                return string.IsNullOrWhiteSpace(ExpiryDate)
                    ? string.Format("Licence valid (feature {0})", FeatureID)
                    : string.Format("Licence valid (feature {0}) until {1}", FeatureID, ExpiryDate);
            return string.Format("No valid licence (feature {0}): {1}", FeatureID, ErrorMessage);
        }
    }
}
