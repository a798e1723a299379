/*
 * Code-behind for the configuration tree control, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace WindowsGatewayAdmin
{
    public partial class ConfigurationTreeControl : UserControl
    {
        public ConfigurationTreeControl()
        {
            InitializeComponent();
        }
    }
}
