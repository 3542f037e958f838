/*
 * Shows a dialog whose caption, message, button set, labels, default button, details text and help
 * target are all set by constructor arguments. InitializeComponent lets the XAML's Prism
 * auto-wiring assign the view model as DataContext, which the constructors then read to hook its
 * close request. The pressed button is read back afterwards from the MessageBoxExViewModel.
 */
using QuavaVex.Controls;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MessageBoxEx.xaml
    /// </summary>
    public partial class MessageBoxEx : AdView, IView, IStringContextContainer
    {
        private string _helpUrl;

        public enum SelectedButton
        {
            none = 0,
            OK = 1,
            No = 2,
            Cancel = 3
        }

        public MessageBoxEx()
        {
            this.InitializeComponent();
            // If the auto-wired view model is not an ICloseRequestor, no close hook is attached.
            var requestor = this.DataContext as ICloseRequestor;
            if (requestor != null)
            {
                requestor.OnMustClose += Close;
            }
        }
        /// <summary>
        /// Create a new MessageBoxEx
        /// </summary>
        /// <param name="caption">Set caption label for MessageBoxEx</param>
        /// <param name="message">Set message label for MessageBoxEx</param>
        /// <param name="cancelLabel">If null, cancel button is hidden.  Otherwise, set label on the cancel button.</param>
        public MessageBoxEx(string caption, string message, 
            string cancelLabel = null, 
            bool showNo = false,
            bool showIcon = true, 
            string okLabel = "",
            string noLabel = "",
            bool defaultToNo = false,
            bool defaultToCancel = false, 
            string detailText = "", 
            bool showHelp = false, 
            string helpUrl = "", 
            IEnumerable<Inline> messageInlineElements = null)
        {
            this.InitializeComponent();
            this.Title = caption;
            this.Message.Text = message;
            // Inline elements, when any are given, replace the plain message text in the
            // TextBlock.
            if (messageInlineElements != null && messageInlineElements.Any())
            {
                this.Message.Inlines.Clear();
                this.Message.Inlines.AddRange(messageInlineElements);
            }
            
            if (!string.IsNullOrWhiteSpace(detailText))
            {
                btnDetails.Visibility = Visibility.Visible;
                DetailMessage.Text = detailText;
            }
            // OK is relabeled with the DialogYes resource, but an okLabel applied further down
            // still overrides it. Example: showNo with okLabel "Save" shows the buttons Save and
            // No.
            if (showNo)
            {
                this.btnOK.Content = Properties.Resources.DialogYes;
                btnNo.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(noLabel))
                {
                    this.btnNo.Content = noLabel;
                }
            }
            // A null cancelLabel keeps Cancel hidden; blank text shows it with its XAML caption;
            // any other text becomes its label. Whenever Cancel is shown, it takes the Esc role
            // from No.
            if (!string.IsNullOrWhiteSpace(cancelLabel))
            {
                btnCancel.Visibility = Visibility.Visible;
                btnCancel.Content = cancelLabel;
                btnCancel.IsCancel = true;
                btnNo.IsCancel = false;
            }
            else if (cancelLabel != null)
            {
                btnCancel.Visibility = Visibility.Visible;
                btnCancel.IsCancel = true;
                btnNo.IsCancel = false;
            }

            if (!string.IsNullOrWhiteSpace(okLabel))
            {
                btnOK.Content = okLabel;
            }

            var requestor = this.DataContext as ICloseRequestor;
            if (requestor != null)
            {
                requestor.OnMustClose += CloseDialog;
            }

            // The default-button overrides apply only to visible buttons. The Cancel override runs
            // last, so when both apply, Cancel receives focus.
            if (showNo && defaultToNo)
            {
                btnNo.IsDefault = true;
                btnOK.IsDefault = false;
                btnNo.Focus();
            }
            if(btnCancel.Visibility == Visibility.Visible && defaultToCancel)
            {
                btnCancel.IsDefault = true;
                btnOK.IsDefault = false;
                btnCancel.Focus();
            }
            if(showHelp)
            {
                btnHelp.Visibility = Visibility.Visible;
                _helpUrl = helpUrl;
            }

            // The automation name joins the caption and the plain message, not any inline
            // elements.
            var nameString = this.Title + " " + message;

            AutomationProperties.SetName(this, nameString);
        }

        public SelectedButton GetSelecctedButton()
        {
            // Without a MessageBoxExViewModel as DataContext, the result is OK.
            var model = this.DataContext as MessageBoxExViewModel;
            if (model != null)
            {
                return model.DialogButton;
            }
            else
            {
                return SelectedButton.OK;
            }
        }

        public void SetContext(string context)
        {
            this.Message.Text = context;
        }

        #region private methods
        
        /// <summary>
        /// A one-way swap: the Details button hides itself and the detail text replaces the
        /// message.
        /// </summary>
        private void btnDetails_Click(object sender, RoutedEventArgs e)
        {
            btnDetails.Visibility = Visibility.Collapsed;
            DetailMessage.Visibility = Visibility.Visible;
            Message.Visibility = Visibility.Collapsed;
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand(_helpUrl, null);
        }

        private void CloseDialog()
        {
            this.Close();
        }

        object IView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }
        
        #endregion
    }
}
