/*
 * Shows an antispam banner for one mail message and sets up the two buttons that act on that
 * status. Both routes into MailMessage end in SetMailMessage: the CLR setter, and the callback
 * that runs when the dependency property changes through a binding. SetMailMessage hides the
 * control first, then chooses the banner text, button visibility and command parameters from the
 * message's folder and antispam flags. NoitifyOfAChange takes change notices from elsewhere and
 * reassigns MailMessage. Button2Description raises PropertyChanged only when its value actually
 * changes.
 */
#region Using Directives

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;

#endregion

namespace QuavaVex.Controls
{
    public partial class SpamStatusDisplay : INotifyPropertyChanged, INotifyMailChanged
    {
        public static readonly DependencyProperty MailMessageProperty = DependencyProperty.Register(
            "MailMessage", typeof (JwsMessageData), typeof (SpamStatusDisplay), new UIPropertyMetadata(null, MailMessageChanged));


        private string _button2Description;

        public string Button2Description
        {
            get { return _button2Description; }

            set
            {
                if (_button2Description != value)
                {
                    _button2Description = value;
                    NotifyPropertyChanged("Button2Description");
                }
            }
        }

        public SpamStatusDisplay()
        {
            InitializeComponent();
        }

        private void SetMailMessage(JwsMessageData message)
        {
            // Hiding first means a null message, or one that matches neither status branch, leaves
            // the banner hidden.
            Visibility = Visibility.Collapsed;

            // Needs a message outside the default spam folder that has the
            // "SenderInUserAddressBook" status.
            if (message != null && (JwsSupport.DEFAULT_SPAM_FOLDER != message.folderId) && message.HasAntispamStatus("SenderInUserAddressBook"))
            {
                SpamDescriptionBlock.Text = Properties.Resources.SpamContactAllowedMsg;


                btnRemoveMark.Visibility = Visibility.Visible;//set for allowed by contacts (at this time no other/) 
                // Passing the control itself lets the command handler read which message the
                // banner belongs to.
                btnRemoveMark.CommandParameter = this;

                btnRemoveSender.Visibility = Visibility.Visible;//set for allowed by contacts (at this time no other/) 
                btnRemoveSender.CommandParameter = this;

                Visibility = Visibility.Visible;
            }
            else if (message != null && message.HasAntispamStatus("SpamMarkedByUser"))
            {
                SpamDescriptionBlock.Text = Properties.Resources.SpamUserMarkedMsg;
                btnRemoveMark.Visibility = Visibility.Collapsed; //user can't remove their own mark
                btnRemoveMark.CommandParameter = null;

                btnRemoveSender.Visibility = Visibility.Collapsed; //user can't remove their own sender
                btnRemoveSender.CommandParameter = null;



                Visibility = Visibility.Visible;


            }
            else if (message != null)
            {
                // This branch only clears the command parameters, so the buttons no longer point
                // at this control. It leaves the text and button visibility as they were, while
                // the control stays collapsed.
                btnRemoveMark.CommandParameter = null;
                btnRemoveSender.CommandParameter = null;
            }      

        }

        private static void MailMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var img = d as SpamStatusDisplay;
            if (img != null)
            {
                // Calling the CLR setter routes binding-driven changes into SetMailMessage. Its
                // SetCurrentValue stores a value that is already held, so the callback does not
                // fire a second time.
                img.MailMessage = e.NewValue as JwsMessageData;
            }
        }

        public JwsMessageData MailMessage
        {
            get { return GetValue(MailMessageProperty) as JwsMessageData; }
            set
            {
                // SetCurrentValue changes the value without replacing any binding on the property
                // with a local value.
                SetCurrentValue(MailMessageProperty, value);
                SetMailMessage(value);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Change notices for any IMailInfo that is not a JwsMessageData are ignored. The
        /// assignment is passed to StartOnUiThread because a dependency property can only be set on
        /// the thread that owns the control.
        /// </summary>
        public void NoitifyOfAChange(IMailInfo changedMail)
        {
            var message = changedMail as JwsMessageData;
            if (message != null)
            {
                this.StartOnUiThread(() => MailMessage = message);
            }

        }
    }
}
