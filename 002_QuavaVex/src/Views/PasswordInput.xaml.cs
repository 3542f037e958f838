/*
 * Asks for a password, optionally with a second box that must match before OK is enabled. The full
 * constructor wires OK to pass the password to the OK callback and then close. Any close that does
 * not go through OK reaches Window_Closing, which hands the current password to the abort callback
 * instead. On load the dialog centers itself over the application's main window, which is also its
 * owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Properties;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for PasswordInput.xaml
    /// </summary>
    public partial class PasswordInput : Window
    {
        public ICommand OKCommand;
        public delegate void PasswordInputCommand(String password);
        private PasswordInputCommand OKCallback;
        /// <summary>
        /// Cleared by the OK command before it closes, so at most one of the two callbacks runs for
        /// a given close.
        /// </summary>
        private PasswordInputCommand AbortCallback { get; set; }

        public PasswordInput()
        {
            // default constructor mainly for xaml editor
            this.Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        public PasswordInput(String propmtMessage, PasswordInputCommand callback,
            String Title = null, String OkButtonText = null, Boolean VerifyPassword = false,
            PasswordInputCommand abortCallback = null)
        {
            this.OKCallback = callback;
            this.AbortCallback = abortCallback;
            this.OKCommand = new DelegateCommand(() =>
            {
                // Clear the abort callback so if PasswordInput closes we know not to call abortCallback.
                this.AbortCallback = null;

                if (this.OKCallback != null)
                {
                    this.OKCallback.Invoke(this.PwInput.Password);
                }

                this.Close();
            });

            this.Owner = Application.Current.MainWindow;
            InitializeComponent();

            if (!String.IsNullOrWhiteSpace(Title))
                this.Title = Title;

            if (!String.IsNullOrWhiteSpace(OkButtonText))
                this.btnOK.Content = OkButtonText;

            this.ValidatePasswordSection.Visibility = VerifyPassword ?
                Visibility.Visible : Visibility.Collapsed;
            this.Prompt.Text = propmtMessage;
            this.btnOK.Command = OKCommand;

        }

        private void CheckPasswordValidation()
        {
            // The match check only runs when the verify box is shown, so without it OK stays
            // enabled whatever is typed.
            if (this.ValidatePasswordSection.Visibility == Visibility.Visible)
            {
                var isMatch = this.PwInput.Password == this.PwVerify.Password;
                // Hidden, not Collapsed, keeps the check mark's space so the label does not shift.
                this.imgCheckVerified.Visibility = isMatch ? Visibility.Visible : Visibility.Hidden;
                this.lblVerified.Content = isMatch ? Properties.Resources.PasswordBoxPasswordsMatch : Properties.Resources.PasswordBoxPasswordsDifferent;
                this.btnOK.IsEnabled = isMatch;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var owner = Application.Current.MainWindow;
            // Uses the owner's Width and Height with this dialog's measured size; an owner with
            // Left 100 and Width 800 and a 300-wide dialog give Left 350.
            this.Left = owner.Left + (owner.Width - this.ActualWidth) / 2;
            this.Top = owner.Top + (owner.Height - this.ActualHeight) / 2;
        }

        private void PwInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.CheckPasswordValidation();
        }

        private void PwVerify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.CheckPasswordValidation();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (AbortCallback != null)
                AbortCallback(PwInput.Password);
        }

    }
}
