/*
 * Lets the user edit the feature-flag text held by the shared FeatureFlags instance. The text box
 * is filled from it when the window opens, and its text is written back when Return is pressed or
 * the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Util;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for EditFeatureFlags.xaml
    /// </summary>
    public partial class EditFeatureFlags : Window
    {
        public EditFeatureFlags()
        {
            this.InitializeComponent();
            this.settings.Text = QuavaVex.Util.FeatureFlags.Instance.Flags;
        }

        private void settings_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // After a Return, Window_Closed runs during Close and writes the same text a
                // second time.
                FeatureFlags.Instance.Flags = this.settings.Text;
                this.Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            FeatureFlags.Instance.Flags = this.settings.Text;
        }

    }
}
