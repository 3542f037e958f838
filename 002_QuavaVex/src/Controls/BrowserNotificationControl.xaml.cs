/*
 * A WPF user control that shows one browser prompt at a time: save or update a site password,
 * choose among several accounts, or allow or block a webcam. A caller sets
 * PendingBrowserNotificationInfo, and RefreshBindings picks a NotificationType from that info, the
 * save-passwords setting, excluded domains and any saved login. CurrentNotificationType then
 * raises change notices for the flags and the visibility that the XAML binds. The button commands
 * store a password, an exclusion or a webcam choice, then HandledBrowserNotification raises
 * HandledBrowserNotificationAction and resets the type to None. Changes to settings, saved
 * passwords and excluded domains re-run RefreshBindings until the control is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using QuavaVex.Models;
using System.Windows.Threading;
using System.ComponentModel;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for BrowserNotificationControl.xaml
    /// </summary>
    public partial class BrowserNotificationControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the data for one pending prompt, read-only after construction. The first
        /// constructor builds a credential prompt; the second builds a webcam prompt with empty
        /// username and password.
        /// </summary>
        public class BrowserNotificationInfo
        {
            public BrowserNotificationInfo(string domain, string username, string password)
            {
                this.Domain = domain;
                this.Username = username;
                this.Password = password;
                this.WebcamRequest = false;
            }
            /// <summary>
            /// If webcamRequest is false, RefreshBindings treats the result as a credential prompt
            /// whose username and password are both empty strings.
            /// </summary>
            public BrowserNotificationInfo(string domain, bool webcamRequest)
            {
                this.Domain = domain;
                this.Username = "";
                this.Password = "";
                this.WebcamRequest = webcamRequest;
            }
            public string Domain { get; private set; }
            public string Username { get; private set; }
            public string Password { get; private set; }
            public bool WebcamRequest { get; private set; }
        }

        /// <summary>
        /// None collapses the control; each other value turns on exactly one of the Is/Show flags
        /// below.
        /// </summary>
        public enum NotificationType
        {
            None,
            SavePassword,
            UpdatePassword,
            MultipleAccounts,
            AllowWebcam
        }

        /// <summary>
        /// Starts as None, so the control stays collapsed until a prompt is evaluated.
        /// </summary>
        private NotificationType _currentNotificationType = NotificationType.None;
        /// <summary>
        /// Static, so one allow list and one block list are shared by every instance and live only
        /// in memory. Entries are whole domain strings matched exactly, and adding a domain twice
        /// leaves a duplicate.
        /// </summary>
        private static List<string> _allowedWebcam = new List<string>();
        private static List<string> _blockedWebcam = new List<string>();

        /// <summary>
        /// Items bound to the multiple-accounts choice; the selected item is passed to
        /// IdentityChangeCallback.
        /// </summary>
        public ObservableCollectionWithAppend<WebIdAndPassword> MultipleLogins
        {
            get;
            private set;
        } = new ObservableCollectionWithAppend<WebIdAndPassword>(null);

        public BrowserNotificationControl()
        {
            this.InitializeComponent();

            // Goes through the setter, whose RefreshBindings call returns at once on null, so the
            // type stays None.
            this.PendingBrowserNotificationInfo = null;

            this.SavePasswordMessage = "";
            this.UpdatePasswordMessage = "";
            this.AllowWebcamMessage = "";

            this.SavePasswordCommand = new DelegateCommand(this.SavePassword);
            this.NeverSavePasswordCommand = new DelegateCommand(this.NeverSavePassword);
            this.DismissSavePasswordCommand = new DelegateCommand(this.DismissSavePassword);
            this.CloseMultipleLoginsCommand = new DelegateCommand(this.CloseMultipleLogins);
            this.DismissAllowWebcamCommand = new DelegateCommand(this.CloseAllowWebcam);
            this.AllowWebcamCommand = new DelegateCommand(this.AllowWebcam);
            this.BlockWebcamCommand = new DelegateCommand(this.BlockWebcam);
            this.LearnMoreCommand = new DelegateCommand<string>(this.LearnMore);
            // Set after the commands: they raise no change notice, so the buttons read them once.
            this.DataContext = this;

            // These static and singleton events keep a reference to this control until
            // UserControl_Unloaded removes the handlers.
            LANRAVEXBrowserSettings.Instance.PropertyChanged += this.LANRAVEXBrowserSettings_PropertyChanged;
            UserAccount.ActiveUserChanged += this.UserAccount_ActiveUserChanged;
            WebIdAndPassword.SavedPasswordChanged += this.WebIdAndPassword_SavedPasswordChanged;
            ExcludedDomain.ExcludedDomainChanged += this.ExcludedDomain_ExcludedDomainChanged;

            MultipleLogins.AutoEnableCollectionSynchronization(false);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check covers the case where no binding has subscribed yet.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public BrowserControl OwningControl { get; set; }

        /// <summary>
        /// Only SaveWebPasswords matters here; when it is off, a credential prompt is re-evaluated
        /// to None and hides.
        /// </summary>
        private void LANRAVEXBrowserSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // AutoFill Setting Changed
            if (e.PropertyName == "SaveWebPasswords")
            {
                RefreshBindings();
            }
        }

        /// <summary>
        /// The action is raised before the reset, so in most paths its handlers still see the old
        /// type. The pending info is kept, so any later RefreshBindings call recomputes the prompt
        /// from it.
        /// </summary>
        private void HandledBrowserNotification()
        {
            if (this.HandledBrowserNotificationAction != null)
            {
                this.HandledBrowserNotificationAction();
            }
            this.CurrentNotificationType = NotificationType.None;
        }

        /// <summary>
        /// Only a completed sign-in or a sign-out closes the prompt; other user changes are
        /// ignored.
        /// </summary>
        private void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (e.Change == UserAccount.UserChange.signedInComplete ||
                e.Change == UserAccount.UserChange.signedOut)
            {
                this.HandledBrowserNotification();
            }
        }

        /// <summary>
        /// After SavePassword stores a login, this re-check finds a saved login equal to the
        /// pending one and resolves to None.
        /// </summary>
        private void WebIdAndPassword_SavedPasswordChanged(object sender, WebIdAndPassword.SavedPasswordChangedEventArgs eventArgs)
        {
            this.RefreshBindings();
        }

        private void ExcludedDomain_ExcludedDomainChanged(object sender, ExcludedDomain.ExcludedDomainChangedEventArgs eventArgs)
        {
            this.RefreshBindings();
        }

        public event Action HandledBrowserNotificationAction;

        /// <summary>
        /// Detaches every handler attached in the constructor, so the singletons stop holding and
        /// updating this control.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            LANRAVEXBrowserSettings.Instance.PropertyChanged -= this.LANRAVEXBrowserSettings_PropertyChanged;
            UserAccount.ActiveUserChanged -= this.UserAccount_ActiveUserChanged;
            WebIdAndPassword.SavedPasswordChanged -= this.WebIdAndPassword_SavedPasswordChanged;
            ExcludedDomain.ExcludedDomainChanged -= this.ExcludedDomain_ExcludedDomainChanged;
        }

        /// <summary> Property Bindings </summary>
        public NotificationType CurrentNotificationType
        {
            get
            {
                return this._currentNotificationType;
            }
            set
            {
                // Only a real change raises notices. All five derived properties are announced
                // because each one depends on this value.
                if (value != this._currentNotificationType)
                {
                    this._currentNotificationType = value;
                    this.NotifyPropertyChanged("IsSavePasswordNotification");
                    this.NotifyPropertyChanged("IsUpdatePasswordNotification");
                    this.NotifyPropertyChanged("ShowMultipleAccounts");
                    this.NotifyPropertyChanged("IsAllowWebcamNotification");
                    this.NotifyPropertyChanged("NotificationVisibility");
                }
            }
        }

        public Visibility NotificationVisibility
        {
            get
            {
                return this.CurrentNotificationType == NotificationType.None ?
                    Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool IsSavePasswordNotification
        {
            get
            {
                return this.CurrentNotificationType == NotificationType.SavePassword;
            }
        }

        public bool IsUpdatePasswordNotification
        {
            get
            {
                return this.CurrentNotificationType == NotificationType.UpdatePassword;
            }
        }
        public bool ShowMultipleAccounts
        {
            get
            {
                return this.CurrentNotificationType == NotificationType.MultipleAccounts;
            }
        }

        public bool IsAllowWebcamNotification
        {
            get
            {
                return this.CurrentNotificationType == NotificationType.AllowWebcam;
            }
        }

        /// <summary>
        /// Auto-properties with no notices of their own; RefreshBindings calls
        /// NotifyPropertyChanged after it sets each one.
        /// </summary>
        public string SavePasswordMessage { get; private set; }
        public string UpdatePasswordMessage { get; private set; }
        public string AllowWebcamMessage { get; private set; }
        /// <summary>
        /// Called with the account chosen in the multiple-accounts combo.
        /// </summary>
        public Action<WebIdAndPassword> IdentityChangeCallback { get; set; }
        /// <summary>
        /// This notification is being shown / has been shown
        /// </summary>
        public BrowserNotificationInfo PendingBrowserNotificationInfo
        {
            get
            {
                // Stored in a dependency property registered under the name
                // PendingLoginNotification, not under this property's name.
                return this.GetValue(BrowserTopNotificationProperty) as BrowserNotificationInfo;
            }
            set
            {
                // A changed value also fires LoginNotificationChanged, so RefreshBindings can run
                // twice; setting the same instance again skips that callback but still refreshes
                // here.
                this.SetValue(BrowserTopNotificationProperty, value);
                this.RefreshBindings();

            }
        }

        /// <summary>
        /// A change made through the dependency property, for example by a binding, bypasses the
        /// CLR setter, so the change callback is what re-evaluates the prompt.
        /// </summary>
        public static readonly DependencyProperty BrowserTopNotificationProperty =
                DependencyProperty.Register(
                "PendingLoginNotification",
                typeof(BrowserNotificationInfo), typeof(
                BrowserNotificationControl),
                new UIPropertyMetadata(null, new PropertyChangedCallback(LoginNotificationChanged)));

        /// <summary>
        /// Registered for BrowserNotificationControl as owner, so d is this control type.
        /// </summary>
        private static void LoginNotificationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BrowserNotificationControl).RefreshBindings();
        }

        /// <summary>
        /// Each command is assigned once in the constructor before DataContext is set.
        /// </summary>
        public ICommand SavePasswordCommand
        {
            get;
            private set;
        }

        public ICommand NeverSavePasswordCommand
        {
            get;
            private set;
        }

        public ICommand DismissSavePasswordCommand
        {
            get;
            private set;
        }

        public ICommand CloseMultipleLoginsCommand
        {
            get;
            private set;
        }

        public ICommand AllowWebcamCommand
        {
            get;
            private set;
        }

        public ICommand BlockWebcamCommand
        {
            get;
            private set;
        }

        public ICommand DismissAllowWebcamCommand
        {
            get;
            private set;
        }

        public ICommand LearnMoreCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds a login from the pending domain, username and password and writes it to the user
        /// database context. Without pending info it only closes the prompt.
        /// </summary>
        private void SavePassword()
        {
            if (this.PendingBrowserNotificationInfo != null)
            {
                WebIdAndPassword webIdAndPassword = new WebIdAndPassword()
                {
                    Domain = this.PendingBrowserNotificationInfo.Domain,
                    WebPassword = this.PendingBrowserNotificationInfo.Password,
                    Id = this.PendingBrowserNotificationInfo.Username
                };

                webIdAndPassword.InsertOrUpdate(Database.Instance.UserContext, false, true);
            }
            this.HandledBrowserNotification();
        }
        /// <summary>
        /// Adds the domain to the excluded domains, so later RefreshBindings calls skip password
        /// prompts for it.
        /// </summary>
        private void NeverSavePassword()
        {
            if (this.PendingBrowserNotificationInfo != null)
            {
                ExcludedDomain excludedDomain = new ExcludedDomain();
                excludedDomain.Domain = this.PendingBrowserNotificationInfo.Domain;
                excludedDomain.InsertOrUpdate(Database.Instance.UserContext, true);
            }

            this.HandledBrowserNotification();
            this.CurrentNotificationType = NotificationType.None;
        }
        /// <summary>
        /// Closes the prompt without storing anything.
        /// </summary>
        private void DismissSavePassword()
        {
            this.HandledBrowserNotification();
        }
        private void CloseMultipleLogins()
        {
            this.HandledBrowserNotification();
        }

        private void CloseAllowWebcam()
        {
            this.HandledBrowserNotification();
        }
        /// <summary>
        /// Opens the URL given as the command parameter in a new window through the shared command
        /// handler.
        /// </summary>
        private void LearnMore(string url)
        {
            CommandData commandData = new CommandData()
            {
                url = url,
                forceNewWindow = true
            };

            CommandHandler.Instance.HandleCommand(commandData, null);
        }

        /// <summary>
        /// Sets None before HandledBrowserNotification, so here the action handlers see None rather
        /// than AllowWebcam.
        /// </summary>
        private void AllowWebcam()
        {
            if (this.PendingBrowserNotificationInfo != null)
            {
                _allowedWebcam.Add(this.PendingBrowserNotificationInfo.Domain);
            }

            this.CurrentNotificationType = NotificationType.None;
            // The domain is already in the list, so an IsWebcamAllowedFor check made during the
            // reload returns true. No reload happens if OwningControl is null.
            OwningControl?.Reload();
            this.HandledBrowserNotification();
        }

        /// <summary>
        /// Exact, case-sensitive match against domains allowed in this process; a domain that was
        /// only blocked returns false.
        /// </summary>
        public static bool IsWebcamAllowedFor(string domain)
        {
            return _allowedWebcam.Contains(domain);
        }

        /// <summary>
        /// Records the domain and closes the prompt without reloading the browser.
        /// </summary>
        private void BlockWebcam()
        {
            if (this.PendingBrowserNotificationInfo != null)
            {
                _blockedWebcam.Add(this.PendingBrowserNotificationInfo.Domain);
            }

            this.HandledBrowserNotification();
        }

        /// <summary>
        /// Chooses the prompt in this order: a webcam request, then update, then save, else None.
        /// Example: with saving on, the domain not excluded, a saved login of alice/x and a pending
        /// alice/y, the result is UpdatePassword; with a pending alice/x it stays None.
        /// </summary>
        private void RefreshBindings()
        {
            NotificationType notificationType = NotificationType.None;

            // With no pending info the current type, including a shown prompt, is left as it is.
            if (this.PendingBrowserNotificationInfo == null)
            {
                return;
            }

            // A webcam request bypasses every password check.
            if (this.PendingBrowserNotificationInfo.WebcamRequest)
            {
                this.AllowWebcamMessage = Properties.Resources.AllowWebcamNotificationText;
                this.NotifyPropertyChanged("AllowWebcamMessage");
                this.CurrentNotificationType = NotificationType.AllowWebcam;
                return;
            }

            // Both conditions are required; if either fails, the type stays None.
            if (LANRAVEXBrowserSettings.Instance.SaveWebPasswords && 
                !ExcludedDomain.IsExcluded(this.PendingBrowserNotificationInfo.Domain, Database.Instance.UserContext))
            {
                // See if we have a saved password for this domain
                WebIdAndPassword webIdAndPassword =
                    WebIdAndPassword.CurrentForDomain(this.PendingBrowserNotificationInfo.Domain, Database.Instance.UserContext);

                if (webIdAndPassword != null)
                {
                    // An update is offered when either the username or the password differs from
                    // the saved login.
                    if (webIdAndPassword.Id != this.PendingBrowserNotificationInfo.Username ||
                        webIdAndPassword.WebPassword != this.PendingBrowserNotificationInfo.Password)
                    {
                        notificationType = NotificationType.UpdatePassword;
                        this.UpdatePasswordMessage =
                            string.Format(Properties.Resources.UpdatePasswordNotificationMessage,
                            this.PendingBrowserNotificationInfo.Domain);
                        this.NotifyPropertyChanged("UpdatePasswordMessage");
                    }
                }
                else
                {
                    // Prompt to ask to save password on form submit
                    notificationType = NotificationType.SavePassword;
                    this.SavePasswordMessage =
                        string.Format(Properties.Resources.SavePasswordNotificationMessage,
                        this.PendingBrowserNotificationInfo.Domain);
                    this.NotifyPropertyChanged("SavePasswordMessage");
                }
            }

            // Keeps a multiple-accounts prompt open when the result is None; any other result
            // replaces it. Example: with MultipleAccounts shown, a SavedPasswordChanged event for
            // matching credentials gives None, so the accounts prompt remains.
            if (this.CurrentNotificationType != NotificationType.MultipleAccounts || notificationType != NotificationType.None)
            {
                this.CurrentNotificationType = notificationType;
            }
        }

        /// <summary>
        /// An empty selection passes null to the callback.
        /// </summary>
        private void MultipleAccountsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.IdentityChangeCallback?.Invoke((WebIdAndPassword)this.MultipleAccountsCombo.SelectedItem);
        }
    }

    /// <summary>
    /// Routed commands with no handlers here; they do nothing until a CommandBinding in the element
    /// tree handles them.
    /// </summary>
    public static class SearchBoxCommands
    {
        public static readonly RoutedCommand Clear = new RoutedCommand();
        public static readonly RoutedCommand StartSearch = new RoutedCommand();
    }
}
