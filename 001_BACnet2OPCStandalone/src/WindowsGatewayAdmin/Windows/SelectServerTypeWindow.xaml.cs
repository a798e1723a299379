/*
 * A dialog that lets the user check the UA and/or DA server type, starting from the given check
 * states. OK is refused with a message while neither box is checked, and the dialog stays open.
 * Otherwise the states are copied into UA_Selected and DA_Selected and the dialog closes with
 * DialogResult true. These properties stay false until then.
 */
using System.Windows;

namespace WindowsGatewayAdmin
{
    public partial class SelectServerTypeWindow : Window
    {
        public bool UA_Selected { get; private set; }

        public bool DA_Selected { get; private set; }

        public SelectServerTypeWindow(Window owner, string title, string text, bool uaSelected, bool daSelected)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;
            txtText.Text = text;
            chkUA.IsChecked = uaSelected;
            chkDA.IsChecked = daSelected;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so an indeterminate (null) box counts as unchecked.
            if (chkUA.IsChecked != true && chkDA.IsChecked != true)
            {
                MessageBox.Show(Strings.StrCheckAtLeastOneServerType, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UA_Selected = chkUA.IsChecked == true;
            DA_Selected = chkDA.IsChecked == true;
            DialogResult = true;
        }
    }
}
