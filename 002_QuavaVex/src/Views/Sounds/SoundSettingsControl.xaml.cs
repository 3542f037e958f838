/*
 * Hosts sound settings with its own view model and ties that view model's clean-up to the closing
 * of whichever window contains the control. The hook is made on Loaded, because Window.GetWindow
 * finds a parent only once the control sits in a window's tree.
 */
using QuavaVex.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuavaVex.Views.Sounds
{
    /// <summary>
    /// Interaction logic for SoundSettingsControl.xaml
    /// </summary>
    public partial class SoundSettingsControl : UserControl
    {
        bool initialized = false;

        public SoundSettingsControl()
        {
            InitializeComponent();
            DataContext = new SoundSettingsControlViewModel();
            Loaded += SoundSettingsControl_Loaded;
        }

        private void SoundSettingsControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitParentClosedListener();
        }

        /// <summary>
        /// Runs once per control. The flag is set even when no parent window was found, so a later
        /// Loaded event neither retries nor adds a second Closed handler.
        /// </summary>
        private void InitParentClosedListener()
        {
            if (!initialized)
            {
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                {
                    parentWindow.Closed += ParentWindow_Closed;
                }
                initialized = true;
            }
        }

        /// <summary>
        /// Unsubscribes before cleaning up, so the closed window no longer holds a handler pointing
        /// at this control.
        /// </summary>
        private void ParentWindow_Closed(object sender, EventArgs e)
        {
            Window parentWindow = sender as Window;
            if (parentWindow != null)
            {
                parentWindow.Closed -= ParentWindow_Closed;
                ViewModel?.CleanUp();
            }
        }

        private SoundSettingsControlViewModel ViewModel =>
            DataContext as SoundSettingsControlViewModel;
    }
}
