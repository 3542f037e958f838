/*
 * Asks for the user name and password a site requests through HTTP basic or digest authentication.
 */
using System.Windows;

namespace QuavaVex.Views
{
    public partial class BasicAuthDlg : Window
    {
        public BasicAuthDlg(string host, string realm)
        {
            InitializeComponent();
            Title = host;
            prompt.Text = string.IsNullOrEmpty(realm) ? host : host + ": " + realm;
            Owner = Application.Current?.MainWindow;
        }

        public string UserNameInput => userName.Text;

        public string PasswordInput => password.Password;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
