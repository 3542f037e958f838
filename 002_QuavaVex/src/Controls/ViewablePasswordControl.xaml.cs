/*
 * Shows a password either as plain text or as one dot per character, chosen by ShowPasswordToggle,
 * and exposes the result as DisplayText. Any change to Password or to the toggle raises
 * PropertyChanged for DisplayText so bindings read it again. The toggle's Checked and Unchecked
 * handlers are attached when the control loads and detached when it unloads.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for ViewablePasswordControl.xaml
    /// </summary>
    public partial class ViewablePasswordControl : UserControl, INotifyPropertyChanged
    {
        public ViewablePasswordControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string),
            typeof(ViewablePasswordControl), new UIPropertyMetadata("", PasswordChanged));

        public string Password
        {
            get { return GetValue(PasswordProperty) as string; }
            set
            {
                SetValue(PasswordProperty, value);
                NotifyPropertyChanged("DisplayText");
            }
        }

        /// <summary>
        /// Bindings and styles set the value through SetValue without calling the CLR setter, so
        /// this callback is what refreshes DisplayText. A direct setter call notifies twice.
        /// </summary>
        private static void PasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ViewablePasswordControl).NotifyPropertyChanged("DisplayText");
        }

        public static readonly DependencyProperty IsListModeProperty =
            DependencyProperty.Register("IsListMode", typeof(bool), typeof(ViewablePasswordControl), new UIPropertyMetadata(false));
        public bool IsListMode
        {
            get { return (bool)GetValue(IsListModeProperty); }
            set
            {
                SetValue(IsListModeProperty, value);
            }
        }

        public string DisplayText
        {
            get
            {
                // Only IsChecked == true reveals the text. False or null gives dots: "abc" becomes
                // "●●●", and a null password becomes an empty string.
                return ShowPasswordToggle.IsChecked == true ? Password : new string('●', Password?.Length ?? 0);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler notify = PropertyChanged;
            if (notify != null)
            {
                notify(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void ShowPasswordToggle_Toggled(object sender, RoutedEventArgs e)
        {
            NotifyPropertyChanged("DisplayText");
        }

        /// <summary>
        /// Removing the handlers here balances the additions in UserControl_Loaded, so a control
        /// that loads again does not get each handler twice.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ShowPasswordToggle.Checked -= ShowPasswordToggle_Toggled;
            ShowPasswordToggle.Unchecked -= ShowPasswordToggle_Toggled;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ShowPasswordToggle.Checked += ShowPasswordToggle_Toggled;
            ShowPasswordToggle.Unchecked += ShowPasswordToggle_Toggled;
        }
    }
}
