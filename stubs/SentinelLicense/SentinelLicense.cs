// Stands in for the Sentinel LDK licence service (login, licence update, key registration at the EMS server, machine info, local licences).
// No licence service exists here: every call refuses.
using System.Xml;

public class SentinelLicense
{
    private const string NotAvailable = "ERROR: Sentinel licence service not available";

    public static string ServerUrl = "http://localhost:8080/ems";

    public string LastError { get; private set; } = string.Empty;

    public bool Login(int featureId)
    {
        LastError = string.Format("{0} (feature {1})", NotAvailable, featureId);
        return false;
    }

    public void Logout(int featureId)
    {
    }

    public string Update(string licenseFileContent)
    {
        LastError = NotAvailable;
        return LastError;
    }

    public string RegisterLicenseKey(string licenseKey, out string lastError)
    {
        LastError = NotAvailable;
        lastError = LastError;
        return LastError;
    }

    public string GetMachineInfo()
    {
        LastError = NotAvailable;
        return LastError;
    }

    public XmlNode GetLocalLicenses(out string errors)
    {
        LastError = NotAvailable;
        errors = LastError;
        var document = new XmlDocument();
        return document.AppendChild(document.CreateElement("licenses"));
    }
}
