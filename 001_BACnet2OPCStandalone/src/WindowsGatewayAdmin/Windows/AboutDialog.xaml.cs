/*
 * Fills an about window's labels from the running assembly's version, the current year and the
 * caller's product key and expiry date, hiding the product code and showing the key only when one
 * is given.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WindowsGatewayAdmin
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {


        public AboutDialog(Window owner, string title, string productKey, string expiryDate)
        {

            InitializeComponent();

            Owner = owner;
            Title = title;

            DateTime dt = DateTime.Now;
            lblProductName.Content = Global.DefaultTitle;
            lblVersion.Content = "Version " + typeof(MainWindow).Assembly.GetName().Version.ToString();
            lblCopyright.Content = $"© 2019-{dt.Year} SELLARIO GmbH | Musterstadt | Germany";
            lblProductCode.Visibility = Visibility.Collapsed;
            lblProductKey.Visibility = Visibility.Collapsed;
            // Appends to the label's existing text; a null, empty or whitespace date shows
            // "unlimited".
            lblExpiryDate.Content += " " + (String.IsNullOrWhiteSpace(expiryDate) ? "unlimited" : expiryDate);

            if (!String.IsNullOrWhiteSpace(productKey))
            {
                // The key label was collapsed just above, so it appears only when a key is
                // supplied.
                lblProductKey.Visibility = Visibility.Visible;
                lblProductKey.Content += " " + productKey;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Hide leaves the window instance alive but invisible, unlike Close, so it can be
            // shown again.
            Hide();
        }
    }
}
