/*
 * Dialog that asks for one line of text. OK stores it in Result and closes with DialogResult true.
 * When empty input is not allowed, OK does nothing while the text is blank.
 */
using System.Windows;

namespace WindowsGatewayAdmin
{
    public partial class InputWindow : Window
    {
        private readonly bool _allowEmpty;

        public string Result { get; private set; }

        public InputWindow(Window owner, string title, string prompt, string value, bool allowEmpty)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;
            txtPrompt.Text = prompt;
            txtInput.Text = value;
            _allowEmpty = allowEmpty;
            txtInput.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!_allowEmpty && string.IsNullOrWhiteSpace(txtInput.Text))
                return;
            Result = txtInput.Text;
            DialogResult = true;
        }
    }
}
