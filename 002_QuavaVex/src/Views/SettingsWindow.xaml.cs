/*
 * Closes the settings window when the user signs out and announces the close to other parts of the
 * app. The constructor subscribes to the static UserAccount.ActiveUserChanged event. On closing,
 * the window removes that handler and publishes SettingClosing through GlobalEventHandler.
 */
using System.ComponentModel;
using System.Windows;
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : IView
    {
        /// <summary>
        /// Constructs the view for use in the xaml and calls autowireing
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();

            ViewModelLocationProvider.AutoWireViewModelChanged(this);
            // The event is reached through the type, so it holds this window's handler until
            // Window_Closing removes it.
            UserAccount.ActiveUserChanged += OnOnlineChange;
        }

        /// <summary>
        /// Close settings if the user gets signed out while we're open
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // Other user changes are ignored, and only a sign-out closes the window.
            if (e.Change == UserAccount.UserChange.signedOut)
            {
                // This goes through the normal Closing path, so the cleanup below also runs for a
                // close caused by sign-out.
                Close();
            }
        }

        /// <summary>
        /// Clean up our event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Removing the handler stops the static event from keeping this closed window alive
            // and calling Close on it again.
            UserAccount.ActiveUserChanged -= OnOnlineChange;
            // This publishes true on the SettingClosing event so its subscribers learn that the
            // settings window is closing.
            GlobalEventHandler.Instance.GetEvent<SettingClosing>().Publish(true);
        }
    }
}
