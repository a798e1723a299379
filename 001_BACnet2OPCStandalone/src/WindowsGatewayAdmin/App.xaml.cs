using System.Globalization;
using System.Threading;
using System.Windows;
using WindowsGatewayAdmin.Properties;

namespace WindowsGatewayAdmin
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The UI culture is set before MainWindow is built, so its localized strings resolve
            // in the configured culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.Culture);

            var splashScreen = new SplashScreen();
            splashScreen.Show();
            MainWindow = new MainWindow();
            splashScreen.Close();
            MainWindow.Show();
        }
    }
}
