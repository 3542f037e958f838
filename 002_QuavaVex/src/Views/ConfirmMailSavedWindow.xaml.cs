// Confirms that a mail sent with "Send Later" was saved to the Drafts folder.
using System.Windows;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    public partial class ConfirmMailSavedWindow
    {
        public ConfirmMailSavedWindow()
        {
            InitializeComponent();
            message.Text = string.Format(Properties.Resources.SendLaterMessageStringFormat, UserAccount.ActiveScreenname);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
