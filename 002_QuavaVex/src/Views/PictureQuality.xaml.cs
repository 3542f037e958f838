/*
 * Asks how inserted pictures should be sent, and can remember the answer. Each button's command
 * stores its choice and closes the window. The caller then reads the choice through
 * GetSelectedOption, which also writes it to MailSettings when "Don't ask me again" is checked and
 * enabled.
 */
using System.Windows;
using System.Windows.Input;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    public partial class PictureQuality : Window
    {
   
        /// <summary>
        /// Starts as full, so closing the window without pressing a button still returns full size.
        /// </summary>
        MailSettings.MailImageOptions _mailOption = MailSettings.MailImageOptions.full;

        public PictureQuality()
        {
            InitializeComponent();
        }

        #region Commands

        private void Always_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Optomized_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _mailOption = MailSettings.MailImageOptions.forMail;
            Close();
        }

        private void Full_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _mailOption = MailSettings.MailImageOptions.full;
            Close();
        }
        #endregion

        /// <summary>
        /// Call this after the window has closed. The choice is saved as the enum's int value only
        /// if the checkbox is checked and enabled.
        /// </summary>
        public MailSettings.MailImageOptions GetSelectedOption()
        {
            if (CbDontShow.IsChecked == true && CbDontShow.IsEnabled)
                MailSettings.Instance.ImageInsertOption = (int)_mailOption;
            return _mailOption;
        }

        
        void WinPictureQuality_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null)
            {
                // ActualWidth is known by Loaded, so the dialog can be centered on its owner. For
                // example, an owner at Left 100 and 800 wide with a 300-wide dialog gives Left 100
                // + 250 = 350.
                this.Left = Owner.Left + (Owner.Width - this.ActualWidth) / 2;
                this.Top = Owner.Top + (Owner.Height - this.ActualHeight) / 2;
            }
            // Only signed-in users can opt out, so anyone else is asked every time.
            CbDontShow.IsEnabled = Models.UserAccount.Active.IsSignedIn;
        }
    }
}
