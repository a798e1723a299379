using System.Reflection;
using System.Windows;

namespace WindowsGatewayAdmin
{
    public partial class SplashScreen : Window
    {
        #region Public Constructors

        public SplashScreen()
        {
            InitializeComponent();

            var now = System.DateTime.Now;

            // Shows the executing assembly's version.
            lblVersion.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            
            // The upper year comes from the local clock when the window is built.
            lblCopyright.Content = string.Format("© 2019-{0} Example Controls | Sampletown | Germany", now.Year);
        }

        #endregion Public Constructors
    }
}
