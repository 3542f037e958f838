/*
 * Shows the active account's screen name and encoded token in two text fields, filled once at
 * construction. A Profiler wraps the setup and is disposed when the using block ends.
 */
using QuavaVex.Models;
using QuavaVex.Util;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for TokenDisplay.xaml
    /// </summary>
    public partial class TokenDisplay : Window
    {
        public TokenDisplay()
        {
            using (new Profiler("TokenDisplay"))
            {
                this.InitializeComponent();
                this.userId.Text = UserAccount.ActiveScreenname;
                this.token.Text = UserAccount.Active.EncodedToken;
            }
        }
    }
}
