/*
 * Drives the sign-on window. It tracks the chosen screen name, looks that account up through
 * UserAccount and the global database, and derives which buttons and checkboxes are enabled.
 * Changing the name runs OnUserChanged, which may make that account active and publish
 * UserSelected. Continue first tries a silent re-sign; if that fails, it asks the identity
 * provider for a web sign-on URL, logging the prior user out first when switching, and may stage a
 * script that fills a stored legacy password. UserAccount change events refresh the progress and
 * browser visibility and close the window once a token is held. Subscriptions made in the
 * constructor are released by the WindowClosing command.
 */
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// User Sign On
    /// </summary>
    public class SignOnViewModel : BindableBase, IStringContextContainer, IObjectContextContainer
    {
        protected static NLog.Logger _logger = LogManager.GetLogger("SignOnViewModel");
        /// <summary>
        /// Static, so it is shared by every instance. It remembers whether the last looked-up name
        /// was stored, which lets OnUserChanged reset SaveLongTermToken only once when a stored
        /// name stops matching. It is also sent as IsExisting in UserSelected events.
        /// </summary>
        private static bool wasExistingScreenName = true;
        private string _errorMessage = "";
        private string _webSignonUrl;
        /// <summary>
        /// OnUserChanged writes this field directly rather than through the setter, so it
        /// recomputes AutoSignonEnabled itself at its end.
        /// </summary>
        private bool _saveLongTermToken = true;

        /// <summary>
        /// Manage authentication
        /// </summary>
        private string _legacyPasswordScript;

        private string userName;

        public SignOnViewModel()
        {
            ErrorMessage = "";
            // The name is taken before MakeMostRecentActive runs, so it comes from whichever
            // account was active at construction. A non-null name goes through the setter and
            // triggers OnUserChanged.
            Username = UserAccount.ActiveScreenname;
            UserAccount.ActiveUserChanged += OnOnlineChange;
            if (!UserAccount.Active.IsSignedIn && !UserAccount.Active.IsAwaitingToken)
            {
                UserAccount.MakeMostRecentActive();
            }

            HelpCommand = new DelegateCommand<string>(OnStringCommand);
            ContinueCommand = new DelegateCommand<object>(OnContinue);
            WindowClosing = new DelegateCommand<object>(OnWindowClosing);

            // Imported names change the Accounts list, so its binding is refreshed and the current
            // name is looked up again. The token is kept so OnWindowClosing can unsubscribe.
            usernamesImportedToken = GlobalEventHandler.Instance.GetEvent<Events.UsernamesImportedEvent>().Subscribe(usernames =>
            {
                OnPropertyChanged(() => Accounts);
                OnUserChanged();
            });

            // Runs the lookup even when the setter did not, for example when the active name was
            // null and the stored value did not change.
            this.OnUserChanged();
        }

        private SubscriptionToken usernamesImportedToken;

        /// <summary>
        /// Detaches the static ActiveUserChanged handler and the import subscription, so neither
        /// keeps delivering changes to this instance after the window closes.
        /// </summary>
        private void OnWindowClosing(object obj)
        {
            UserAccount.ActiveUserChanged -= OnOnlineChange;

            GlobalEventHandler.Instance.GetEvent<Events.UsernamesImportedEvent>().Unsubscribe(usernamesImportedToken);
        }

        /// <summary>
        /// Checks if new user is signing in or existing user is switching user
        /// </summary>
        private bool IsSwitchingUser
        {
            get
            {
                // True when an account is already signed in as Continue runs, meaning sign-on
                // replaces that session.
                return UserAccount.Active.IsSignedIn;
            }
        }

        public bool SaveLongTermToken
        {
            get { return _saveLongTermToken; }
            set
            {
                SetProperty(ref _saveLongTermToken, value);
                // Auto sign-on can be offered only when tokens are kept and a selected account has
                // a screen name.
                AutoSignonEnabled = _saveLongTermToken && HasAccountInfo();
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;
                OnPropertyChanged(() => ErrorMessage);
                // ShowError is derived from this text, so it must be raised as well.
                OnPropertyChanged(() => ShowError);
            }
        }

        public IEnumerable<UserViewModel> Accounts
        {
            get
            {
                // A new UserViewModel sequence is built on every read; the result is null when
                // UserAccount.Accounts is null.
                return UserAccount.Accounts?.Select(name => new UserViewModel(name));
            }
        }

        public bool AutoSignon
        {
            // Maps the account's integer flag to a bool: any nonzero value reads as true, and
            // writes store 1 or 0. Both directions act on SelectedUser directly.
            get { return SelectedUser.AutoSignon != 0; }
            set
            {
                if (SelectedUser.AutoSignon != (value ? 1 : 0))
                {
                    SelectedUser.AutoSignon = value ? 1 : 0;
                    OnPropertyChanged(() => AutoSignon);
                }
            }
        }

        /// <summary>
        /// Re-resolves the typed name to an account, then derives SaveLongTermToken, the shared
        /// existing-name flag and the enabled states from it.
        /// </summary>
        public void OnUserChanged()
        {
            SelectedUser = UserAccount.GetAccount(Username);
            if (SelectedUser != null)
            {
                using (var db = Database.Instance.OpenGlobalContext())
                {
                    var usersList = Database.Instance.GetTable<UserAccount>(db);    // gets UserAccount list
                    if (usersList != null)
                    {
                        // check if this is an existing screenname
                        if (0 < usersList.Where(row => row.Screenname == Username).Count())
                        {
                            // A stored account keeps the checkbox ticked only when it already
                            // holds a refresh token or a legacy password. With both empty, the box
                            // is cleared.
                            _saveLongTermToken = !(string.IsNullOrEmpty(SelectedUser.RefreshToken) && string.IsNullOrEmpty(SelectedUser.LegacyPassword));
                            OnPropertyChanged(() => SaveLongTermToken);
                            wasExistingScreenName = true;
                        }
                        else if (wasExistingScreenName)
                        {
                            // existing screenname has been removed while we are changing screennames manually
                            wasExistingScreenName = false;
                            _saveLongTermToken = true; // force reset token when scheenname has just been deleted
                            OnPropertyChanged(() => SaveLongTermToken);
                        }
                    }
                    else
                    {
                        // Without a user table at all, token saving is switched off.
                        wasExistingScreenName = false;
                        _saveLongTermToken = false; // force reset token when screenname has not existed ever
                        OnPropertyChanged(() => SaveLongTermToken);
                    }
                }

                // Picking a name changes the active account only while nobody is signed in or
                // awaiting a token. Otherwise the running session is left alone until Continue.
                if (!(UserAccount.Active.IsSignedIn || UserAccount.Active.IsAwaitingToken))
                {
                    bool publishUserSelected = true;
                    if (wasExistingScreenName)
                    {
                        // For a stored name, the event fires only when the active name actually
                        // changes, so re-selecting the current name publishes nothing. An unstored
                        // name always reaches here with the flag false and is published with
                        // IsExisting false.
                        publishUserSelected = UserAccount.ActiveScreenname != Username;
                        UserAccount.ActiveScreenname = Username;
                    }
                    if (publishUserSelected)
                    {
                        GlobalEventHandler.Instance.GetEvent<Events.UserSelected>().Publish(new Events.UserSelectedEventArgs { UserName = Username, IsExisting = wasExistingScreenName });
                    }
                }
            }

            OnPropertyChanged(() => AutoSignon);

            // Sign-on needs a selected account with a screen name; auto sign-on also needs token
            // saving.
            var wantEnabled = HasAccountInfo();
            SignonEnabled = wantEnabled;
            AutoSignonEnabled = _saveLongTermToken && wantEnabled;
        }

        public string Username
        {
            get { return this.userName; }
            set
            {
                var username = value;
                // With a screen reader on, an empty name becomes the accessibility prompt text,
                // which is then looked up like any typed name.
                if (Win32API.IsScreenReaderOn() && string.IsNullOrEmpty(username))
                {
                    username = Properties.Resources.SignonAccessibilityEnterScreenName;
                }
                // OnUserChanged runs only when the stored value actually changes.
                if (SetProperty(ref userName, username))
                {
                    OnUserChanged();
                }
            }
        }

        public string WebSignonUrl
        {
            get { return _webSignonUrl; }
            set
            {
                if (_webSignonUrl != value)
                {
                    _webSignonUrl = value;
                    OnPropertyChanged(() => WebSignonUrl);
                    // ShowBrowser depends on this URL, so it is raised too.
                    OnPropertyChanged(() => ShowBrowser);
                }
            }
        }

        /// <summary>
        /// Grab legacy password if it exists
        /// </summary>
        public string LegacyPasswordScript
        {
            get { return _legacyPasswordScript; }
            set
            {
                if (_legacyPasswordScript != value)
                {
                    _legacyPasswordScript = value;
                    OnPropertyChanged(() => LegacyPasswordScript);
                }
            }
        }

        public bool ShowProgress
        {
            // Computed live from the active account; OnOnlineChange raises its change
            // notification.
            get { return UserAccount.Active.IsAwaitingToken; }
        }

        public Visibility ShowBrowser
        {
            get
            {
                // The browser shows only for a non-empty URL while no token is awaited.
                if (!string.IsNullOrEmpty(_webSignonUrl) && !ShowProgress)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public Visibility ShowError
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_errorMessage))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public ICommand HelpCommand { get; private set; }
        public ICommand ContinueCommand { get; private set; }
        public ICommand WindowClosing { get; private set; }

        public event EventHandler<string> ViewOperation;

        public virtual void OnViewOperation(string op)
        {
            // The delegate is copied first, so a handler removed between the check and the call
            // cannot leave it null.
            EventHandler<string> temp = ViewOperation;
            if (temp != null)
            {
                temp(this, op);
            }
        }

        #region Signon Button enabled logic

        private bool signonEnabled;

        public bool SignonEnabled
        {
            get { return this.signonEnabled; }
            private set
            {
                SetProperty(ref this.signonEnabled, value);
            }
        }

        #endregion Signon Button enabled logic

        #region Auto Signon Checkbox enabled logic 

        private bool autoSignonEnabled;

        public bool AutoSignonEnabled
        {
            get { return this.autoSignonEnabled; }
            private set
            {
                SetProperty(ref this.autoSignonEnabled, value);
            }
        }

        #endregion Auto Signon Checkbox enabled logic

        /// <summary>
        /// Reacts to three kinds of active-user change and ignores all others.
        /// </summary>
        public void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            switch (e.Change)
            {
                case UserAccount.UserChange.awaitingTokenChanged:
                    // Notifications are marshalled to the UI dispatcher when a WPF application
                    // exists; without one, they are raised on the calling thread.
                    if (System.Windows.Application.Current != null)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            OnPropertyChanged(() => ShowProgress);
                            OnPropertyChanged(() => ShowBrowser);
                        }));
                    }
                    else
                    {
                        OnPropertyChanged(() => ShowProgress);
                        OnPropertyChanged(() => ShowBrowser);
                    }
                    break;

                case UserAccount.UserChange.signedInHasToken:
                    // Once a token is held, the current name is announced again and the sign-on
                    // window is closed through WindowManager.
                    GlobalEventHandler.Instance.GetEvent<Events.UserSelected>().Publish(
                        new Events.UserSelectedEventArgs { UserName = Username, IsExisting = wasExistingScreenName });

                    WindowManager.ThreadClose("QuavaVex.Views.SignOn", null, false);

                    break;
                case UserAccount.UserChange.reassigned:
                    // A reassignment with a blank active name leaves the typed name as it is.
                    // Otherwise the setter runs OnUserChanged for the new name.
                    if (!string.IsNullOrWhiteSpace(UserAccount.ActiveScreenname))
                    {
                        Username = UserAccount.ActiveScreenname;
                    }
                    break;
            }
        }

        public bool ShouldSaveLongTermToken()
        {
            // Tokens are kept only if the user asked for it and sign-on is possible for the
            // selected account.
            return _saveLongTermToken && SignonEnabled;
        }

        public bool ShouldAutoSignon()
        {
            // Requires a selected account flagged for auto sign-on, and the checkbox must be
            // enabled.
            return (SelectedUser != null && SelectedUser.AutoSignon != 0 && AutoSignonEnabled);
        }

        private bool HasAccountInfo()
        {
            return (SelectedUser != null && !string.IsNullOrEmpty(SelectedUser.Screenname));
        }

        private void OnStringCommand(string cmdJson)
        {
            CommandHandler.Instance.HandleCommand(cmdJson, null);
        }

        private void OnContinue(object x)
        {
            ErrorMessage = "";
            // Holding Ctrl and Shift together while continuing turns on UserAccount.SafeMode;
            // otherwise it is cleared.
            if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) &&
                (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                UserAccount.SafeMode = true;
            }
            else
            {
                UserAccount.SafeMode = false;
            }

            // With no active name yet, the selected account becomes the active one before signing
            // on.
            if (string.IsNullOrWhiteSpace(UserAccount.ActiveScreenname))
            {
                UserAccount.Active = SelectedUser;
            }
            UserAccount.ResignOnReason resignReason = UserAccount.ResignOnReason.SignOn;
            // Switching is handled only when an MDI manager exists. The active account is marked
            // as switching, FindFirstMdiChild is called with -2, and the reason becomes
            // Switch_Users.
            if (IsSwitchingUser && (WindowManager.Instance.MdiManager != null))
            {
                _logger.Warn("switch sn flow - closing windows");
                UserAccount.Active.IsSwitching = true;
                WindowManager.Instance.MdiManager.FindFirstMdiChild(-2);
                resignReason = UserAccount.ResignOnReason.Switch_Users;
            }

            // The stored refresh token is discarded when tokens are not to be kept. An empty token
            // then also resets the identity provider choice below.
            if (!ShouldSaveLongTermToken())
            {
                SelectedUser.RefreshToken = "";
            }
            if (string.IsNullOrEmpty(SelectedUser.RefreshToken))
            {
                SelectedUser.ResetIdp();    // null RefreshToken means no IDP can be used
            }
            // A successful re-sign clears any pending web page and password script. On failure,
            // the web sign-on page is prepared instead.
            if (SelectedUser.ResignonAccount(SaveLongTermToken, null, resignReason))
            {
                WebSignonUrl = "";
                LegacyPasswordScript = "";
            }
            else
            {
                if (IsSwitchingUser)
                {
                    _logger.Warn("switch sn flow - about to logout prior sn");
                    // The browser is first pointed at a blank page. The prompt is prepared inside
                    // the callback given to LogOut, not directly here.
                    WebSignonUrl = "about:blank";
                    UserAccount.LogOut((d, c) => { OnContinuePrompt(); return true; }
                        , false, UserAccount.SignOutReason.SwitchUser, null, false);
                }
                else
                {
                    OnContinuePrompt();
                }
            }
        }

        /// <summary>
        /// Makes the typed account active if it is not already, then asks the configured identity
        /// provider for a sign-on URL for that name.
        /// </summary>
        private void OnContinuePrompt()
        {
            if (UserAccount.ActiveScreenname != Username)
            {
                UserAccount.Active = SelectedUser;
            }

            _logger.Warn("switch sn flow - setting web signon url");
            WebSignonUrl = IdentityProviderFactory.GetIdentityProvider().GetSignOnUrl(Username, SaveLongTermToken);

            // When tokens are kept and a legacy password is stored, a self-invoking script is
            // built that sets the first password input on the page. The password is
            // JavaScript-string-encoded so quotes and backslashes stay inside the literal, and any
            // script error is swallowed. Doubled braces are string.Format escapes.
            if (SaveLongTermToken && !string.IsNullOrEmpty(SelectedUser.LegacyPassword))
            {
                LegacyPasswordScript = string.Format("(function (){{try {{document.querySelector('input[type=password]').value = '{0}'}} catch (e) {{}}}})();", HttpUtility.JavaScriptStringEncode(SelectedUser.LegacyPassword));
                _logger.Warn("switch sn flow - legacy password staged");
            }
            else
            {
                LegacyPasswordScript = "";
                _logger.Warn("switch sn flow - no legacy password");
            }
        }

        #region IStringContextContainer Members

        /// <summary>
        /// The URL field is cleared directly and ShowBrowser raised, then any non-empty context
        /// becomes the error text. If the context equals the AuthPasswordReenter resource and an
        /// active name exists, that name is selected and a fresh sign-on URL is requested.
        /// </summary>
        public void SetContext(string context)
        {
            _webSignonUrl = "";
            OnPropertyChanged(() => ShowBrowser);
            if (!string.IsNullOrEmpty(context))
            {
                ErrorMessage = context;
                if ((Properties.Resources.AuthPasswordReenter == context) &&
                    !string.IsNullOrEmpty(UserAccount.ActiveScreenname))
                {
                    Username = UserAccount.ActiveScreenname;
                    WebSignonUrl = IdentityProviderFactory.GetIdentityProvider().GetSignOnUrl(Username, SaveLongTermToken);
                }
            }
            else
            {
                ErrorMessage = "";
            }
        }

        #endregion IStringContextContainer Members

        #region IObjectContextContainer Members

        /// <summary>
        /// For an IdpSwitch context, clears the error and loads a sign-on URL for its Username, or
        /// for the active name when that is null. Other objects are ignored.
        /// </summary>
        public virtual void SetContext(object context)
        {
            if ((context is IdpSwitch parms))
            {
                ErrorMessage = "";
                WebSignonUrl = IdentityProviderFactory.GetIdentityProvider().GetSignOnUrl(parms.Username ?? UserAccount.ActiveScreenname, SaveLongTermToken);
            }
        }

        #endregion IObjectContextContainer Members

        #region private fields

        /// <summary>
        /// Assigned only by OnUserChanged; Continue, the auto sign-on checks and HasAccountInfo all
        /// read it.
        /// </summary>
        private UserAccount SelectedUser { get; set; }
        #endregion private fields
    }
}
