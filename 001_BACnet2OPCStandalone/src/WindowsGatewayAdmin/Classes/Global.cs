/*
 * Holds app-wide values: the gateway API route prefix, the window title, the user and shared data
 * folders, and a CovHelper slot that QuickViewControl reads.
 */
using System;
using System.IO;

namespace WindowsGatewayAdmin
{
    public static class Global
    {
        public const string GatewayCommand = "api/gateway/";

        public static string DefaultTitle => Strings.StrMainWindowTitle;

        public static string UserDocumentsPath => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public static string ApplicationDataPath
        {
            get
            {
                // Reading this property creates the folder under the common application data
                // folder if it is missing, so callers can write into the returned path at once.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELLARIO", "WindowsGateway");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static class MainWindowStateInformation
        {
            public static CovHelper CovHelper { get; set; }
        }
    }
}
