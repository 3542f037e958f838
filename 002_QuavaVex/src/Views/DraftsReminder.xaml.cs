// Reminds the user at sign-on that the Drafts folder holds unsent mail.
using System.Windows;

namespace QuavaVex.Views
{
    public partial class DraftsReminder
    {
        public DraftsReminder()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
