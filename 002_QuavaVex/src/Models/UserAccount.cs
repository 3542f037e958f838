using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Windows;

namespace QuavaVex.Models
{
    [Table(Name = "users")]
    public class UserAccount : Database.IDataRow, IDisposable
    {
        #region Constructors
        public UserAccount()
        {
            Screenname = null;
            RefreshToken = "";
            AutoSignon = 0;
            IsWebReady = false;
            IsMailReady = false;
            _activeAccountSaved = false;
            PreSignonCompleteActionsDone = false;
            UserEventAudibleAlert = true;
            LogOutDelegate = null;
            _signOutReason = SignOutReason.SignOut;
        }

        /// <summary>
        ///  Intended for launching the first time with a refresh token scenario, where we want to create an account from just
        ///  the refresh token result.
        /// </summary>
        public UserAccount(string inScreenName, string inToken = "", bool inAutosignon = false)
        {
            this.Screenname = inScreenName;
            OnLineRefreshToken = this.RefreshToken = inToken;
            AutoSignon = inAutosignon ? 1 : 0;
        }
        #endregion

        #region Inner Classes and related types
        public class ActiveUserChangedEventArgs : EventArgs
        {
            private UserChange _change;
            public ActiveUserChangedEventArgs(UserChange change, bool audibleAlert = true)
            {
                _change = change;
                AudibleAlert = audibleAlert;
            }

            /// <summary>Overall type of event we are showing.Primarily Foreground/Background</summary>
            public UserChange Change
            { get { return _change; } }

            /// <summary>Flag controlling whether we should be showing UserEvent alerts for this event.  
            /// Used with silent signins like refresh token or for special cases like signouts that are just logouts.</summary>
            public bool AudibleAlert { get; private set; }
        }

        public enum PendingActionPriority
        {
            First = 0,
            Normal = 50,
            Last = 100
        }

        public enum ResignOnReason
        {
            SignOn = 0,
            Token_Renewal = 1,
            Switch_Users = 2
        }

        public enum SignOutReason
        {
            SignOut = 0,
            SwitchUser = 1,
            AppExit = 2,
            OsEvent = 3,
            ForceOff = 4,
            None = 5,
            Unknown = 6,
            UserInitiated = SignOut
        }

        public enum UserChange
        {
            name = 0,
            preSignedOut = 1,
            signedOut = 2,
            awaitingTokenChanged = 3,
            signedInHasToken = 4,
            preSignedInComplete = 4,
            signedInComplete = 5,
            webReady = 6,
            startupReady = 7,
            reassigned = 8
        }

        /// <summary>
        /// Class to attach a priority to pending sign out actions.
        /// </summary>
        class PrioritizedDelegate
        {
            public Action<SignOutReason> PendingAction { get; set; }
            public int Priority { get; set; }
        }
        #endregion

        #region Events
        public static event EventHandler<ActiveUserChangedEventArgs> ActiveUserChanged;
        #endregion

        #region Static State
        private static bool DbIsEncrypted = true;
        private static Logger _logger = LogManager.GetLogger("UserAccount");
        static string[] _IgnoreOnImport = null;

        // Placeholder salts: supply the real values.
        static byte[] LTTEncryptionSalt = new byte[16];
        static byte[] LPWEncryptionSalt = new byte[16];
        static byte[] GUncryptionSalt = new byte[18];
        static byte[] GEncryptionSalt = new byte[16];

        private static UserAccount _active;
        private static System.Timers.Timer _refreshTimer;
        #endregion

        #region DataRow Properties
        /// <summary>
        /// The sn of the account (e.g. user@domain)
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "screenname")]
        public string Screenname { get; set; }
        #endregion

        #region Instance State

        private object expirationLock = new object();
        private string _encodedToken;
        private bool _isWebReady;
        private bool _activeAccountSaved;
        private List<PrioritizedDelegate> _pendingSignoutActions;
        private System.Action LogOutDelegate;
        private SignOutReason _signOutReason;

        public void AddPendingSignoutAction(PendingActionPriority priority, Action<SignOutReason> pendingAction)
        {
            //If a delegate has a lower number (higher priority) insert this one before it.
            if (_pendingSignoutActions == null)
            {
                _pendingSignoutActions = new List<PrioritizedDelegate>();
            }
            int index = _pendingSignoutActions.FindIndex(d => d.Priority > (int)priority);
            if (index < 0)
            {
                index = _pendingSignoutActions.Count;
            }
            _pendingSignoutActions.Insert(index, new PrioritizedDelegate() { PendingAction = pendingAction, Priority = (int)priority });
        }

        public void RemovePendingSignoutAction()
        {
            if (IsPendingSignoutAction)
            {
                _pendingSignoutActions.Remove(_pendingSignoutActions.First());
                DoPendingSignoutActions();
            }
        }

        private void DoPendingSignoutActions()
        {
            //First see if any pending actions have been added by this service since the last pass, if so there will be an entry in the list.
            if (IsPendingSignoutAction)
            {
                Application.Current.Dispatcher.BeginInvoke(_pendingSignoutActions.First().PendingAction, _signOutReason);
            }
            //If we didn't find one then we are ready to sign off, do that now if it is pending.
            else if (LogOutDelegate != null)
            {
                LogOutDelegate?.Invoke();
            }
        }

        private void ClearPendingSignoutActions()
        {
            _pendingSignoutActions?.Clear();
        }

        public bool IsPendingSignoutAction
        {
            get
            {
                return _pendingSignoutActions != null && _pendingSignoutActions.Count() > 0;
            }
        }

        public string EncodedToken
        {
            get
            {
                return _encodedToken;
            }
            set
            {
                bool isTokenChangedFromNoToken = string.IsNullOrWhiteSpace(_encodedToken) || string.IsNullOrWhiteSpace(value) ||
                    _encodedToken == OfflineToken || value == OfflineToken;
                var newToken = value?.Replace(@"\/", "/");

                if (!string.IsNullOrWhiteSpace(newToken))
                {
                    if (newToken.Length != value.Length)
                    {
                        _logger.Warn("UserAccount:EncodedToken \\/ replaced.");
                    }

                    if (newToken.Contains("%"))
                    {
                        _logger.Error("UserAccount:EncodedToken % found, this is not valid in the base64 character set; is something escaped?");
                    }
                    else if (newToken.Contains("&"))
                    {
                        _logger.Error("UserAccount:EncodedToken & found, this is not valid in the base64 character set; is something entitized?");
                    }
                }
                if (_encodedToken != newToken)
                {
                    _encodedToken = newToken;
                    IsAwaitingToken = false;
                    if (this == Active && ActiveUserChanged != null)
                    {
                        UserChange? newChange = null;
                        if (string.IsNullOrEmpty(newToken))
                        {
                            newChange = UserChange.signedOut;
                        }
                        else if (newToken != OfflineToken)
                        {
                            newChange = UserChange.signedInHasToken;
                        }
                        if (newChange.HasValue && isTokenChangedFromNoToken)
                        { 
                            ActiveUserChanged?.Invoke(this, new ActiveUserChangedEventArgs(newChange.Value, UserEventAudibleAlert));
                        }

                        // Close and dispose of database resources for this user.
                        if (newChange == UserChange.signedOut)
                        {
                            Database.Instance.CloseUser(this.Screenname);
                        }
                    }

                    if (TokenChangedHandler != null)
                    {
                        try
                        {
                            TokenChangedHandler();
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(exc);
                        }
                        finally
                        {
                            TokenChangedHandler = null;
                        }
                    }
                }
                IsRefreshingToken = false;
            }
        }

        public bool IsSignedIn
        {
            get
            {
                return !string.IsNullOrWhiteSpace(EncodedToken) && EncodedToken != OfflineToken;
            }
        }

        public bool IsSwitching
        {
            get; set;
        }

        private void HandleStartupReady(bool webReadyChange = false, bool mailReadyChange = false)
        {
            // This is a bit awkward, but I did not want to modify every expression of these conditions through the rest of the code.
            if (webReadyChange && !GeneralSettings.Instance.OpenMailboxOnStartup)
            {
                // There was a change to web ready, but we are not open mailbox on startup, so
                // set the readied fired back to false.
                _startupReadyFired = false;
            }
            else if (mailReadyChange && GeneralSettings.Instance.OpenMailboxOnStartup)
            {
                // There was a change to mail ready, but we are open mailbox on startup.
                // set the readied fired back to false.
                _startupReadyFired = false;
            }
            if (this == Active && ActiveUserChanged != null && Active.IsSignonComplete && _isWebReady && !_startupReadyFired)
            {
                // We want to delay firing if open mailbox on startup is set until Mail is also ready.
                if (_isMailReady || !GeneralSettings.Instance.OpenMailboxOnStartup)
                {
                    ActiveUserChanged(this, new ActiveUserChangedEventArgs(UserChange.startupReady, true));
                    _startupReadyFired = true;
                }
            }
        }
        private bool _startupReadyFired;

        public bool IsWebReady
        {
            get
            {
                return _isWebReady;
            }
            set
            {
                if (_isWebReady != value)
                {
                    _isWebReady = value;
                    if (this == Active && _isWebReady && ActiveUserChanged != null)
                    {
                        ActiveUserChanged(this, new ActiveUserChangedEventArgs(UserChange.webReady, true));
                        HandleStartupReady(webReadyChange: true);
                    }
                }
            }
        }

        private bool _isMailReady;
        public bool IsMailReady
        {
            get
            {
                return _isMailReady;
            }
            set
            {
                if (_isMailReady != value)
                {
                    _isMailReady = value;
                    if (_isMailReady)
                    {
                        HandleStartupReady(mailReadyChange: true);
                    }
                }
            }
        }

        private bool _isAwaitingToken;
        public bool IsAwaitingToken
        {
            get
            {
                return _isAwaitingToken;
            }
            set
            {
                if (value != _isAwaitingToken)
                {
                    _isAwaitingToken = value;
                    if (this == Active && ActiveUserChanged != null)
                    {
                        ActiveUserChanged(this, new ActiveUserChangedEventArgs(UserChange.awaitingTokenChanged));
                    }
                }
            }
        }

        public bool IsSignonComplete { get { return IsSignedIn && (!EnablePreSignonCompleteActions || PreSignonCompleteActionsDone); } }

        private bool _preSignonCompleteActionsDone = false;
        public bool PreSignonCompleteActionsDone
        {
            get
            {
                return _preSignonCompleteActionsDone;
            }

            set
            {
                if (_preSignonCompleteActionsDone != value)
                {
                    _preSignonCompleteActionsDone = value;
                    if (_preSignonCompleteActionsDone)
                    {
                        CheckSignonComplete();
                    }
                }
            }
        }

        private DateTime? _currentSessionStartTime = null;
        public long CurrentSessionLength
        {
            get
            {
                long length = 0;
                if (_currentSessionStartTime != null)
                {
                    DateTime startTime = (DateTime) _currentSessionStartTime;
                    TimeSpan timeSpan = DateTime.UtcNow.Subtract(startTime);
                    length = (long) timeSpan.TotalSeconds;
                }
                
                return length;
            }
        }

        public bool IsAdSupported
        {
            get
            {
                return AdFreeSubscription != LanravexPopups.AdFreeSubscription.Activated;
            }
        }

        public LanravexPopups.AdFreeSubscription AdFreeSubscription
        {
            get
            {
                try
                {
                    if (PrefCache.Instance.GetPref("TestConfig.AdFree.Disabled", false, true))
                    {
                        return LanravexPopups.AdFreeSubscription.NotEligible;
                    }
                }
                catch
                {
                    return LanravexPopups.AdFreeSubscription.NotEligible;
                }
                LanravexPopups.AdFreeSubscription subscription;
                long storedValue = PrefCache.Instance.GetPref("UserData.AdFreeSub", 0L, false);
                if (!Enum.TryParse<LanravexPopups.AdFreeSubscription>(storedValue.ToString(), out subscription))
                {
                    subscription = LanravexPopups.AdFreeSubscription.NotEligible;
                }
                return subscription;
            }
        }

        public LanravexPopups.PaidDesktopSubscription PaidDesktopSubscription
        {
            get
            {
                LanravexPopups.PaidDesktopSubscription subscription;
                if (!Enum.TryParse<LanravexPopups.PaidDesktopSubscription>(PrefCache.Instance.GetPref("UserData.PaidDesktopSub", 0L, false).ToString(), out subscription))
                {
                    subscription = LanravexPopups.PaidDesktopSubscription.NotEligible;
                }
                return subscription;
            }
        }
        #endregion

        private bool UserEventAudibleAlert { get; set; }

        public static bool IsRefreshingToken
        {
            get { lock (refreshSyncObj) { return isRefreshingToken; } }
            set { lock (refreshSyncObj) { isRefreshingToken = value; } }
        }
        private static object refreshSyncObj = new object();
        private static bool isRefreshingToken = false;

        /// <summary>
        /// Resigns on the account with it's refresh token.
        /// </summary>
        /// <param name="needsFullSignin">Needs full signin does what it implies, say true when
        /// you need to make sure the cookies are sent to the domains server.</param>
        /// <returns>returns whether signin should proceed. If false is returned weblogin will also be false.</returns>
        public bool ResignonAccount(bool needsFullSignin = false, WebRequestState startMailRequestState = null, ResignOnReason resignOnReason = ResignOnReason.SignOn)
        {
            bool retValue = !string.IsNullOrEmpty(Screenname) &&
                (!string.IsNullOrEmpty(RefreshToken) || resignOnReason == ResignOnReason.Token_Renewal && !string.IsNullOrWhiteSpace(OnLineRefreshToken));
            if (retValue)
            {
                if (resignOnReason == ResignOnReason.Switch_Users)
                {
                    if (Active.IsSignedIn)
                    {
                        _logger.Warn("switch sn flow - about to logout prior sn and begin refreshtoken");
                        UserAccount.LogOut(null, false, SignOutReason.SwitchUser);
                    }
                }

                this.MakeActive();
                if (OnLineRefreshToken == null || OnLineRefreshToken == "")
                {
                    OnLineRefreshToken = RefreshToken;
                }

                var provider = IdentityProviderFactory.GetIdentityProvider();
                provider.RefreshToken(OnLineRefreshToken, needsFullSignin, startMailRequestState);
            }

            return retValue;
        }

        #region static methods

        /// <summary>
        /// Makes the account with the latest log on time active.
        /// </summary>
        public static void MakeMostRecentActive()
        {
                Database database = Database.Instance;
                Table<UserAccount> databaseTable = database.GetTable<UserAccount>(database.GlobalContext);
            // database is not initialized
            if (databaseTable != null)
            {
                UserAccount[] rows = (from x in databaseTable
                           orderby x.LastUsedTimeStamp descending
                           select x).ToArray();
                if (rows.Length > 0)
                {
                    rows[0].MakeActive();
                }
            }
        }

        /// <summary>
        /// Signon Failed.Let UserAccount know it should make another account active. 
        /// </summary>
        public static void LoginFailure(WebRequestState context)
        {
            CommandHandler.Instance.HandleCommand(new CommandData("logout", Resources.AuthUserInfoError){forceNewWindow = false, mustExist = false}, UserAccount.SignOutReason.ForceOff);
            Database database = Database.Instance;
            Table<UserAccount> databaseTable = database.GetTable<UserAccount>(database.GlobalContext);
            // database is not initialized
            if (databaseTable != null)
            {
                UserAccount[] rows = (from x in databaseTable
                                      where x.Screenname == ActiveScreenname
                           orderby x.LastUsedTimeStamp descending
                           select x).ToArray();
                if (rows == null || rows.Length == 0)
                {
                    // when there are no lasttimestamps, like if the the user hasn't saved
                    // any prefs, just get some user out there to be the active user.
                    rows = (from x in databaseTable
                            orderby x.LastUsedTimeStamp descending
                            select x).ToArray();
                }
                if (rows != null && rows.Length > 0)
                {
                    rows[0].MakeActive();
                }
            }
        }

        /// <summary>
        /// Makes the most recent account active and signs it on with its refresh token if auto signon is set.
        /// </summary>
        /// <returns>true if the signon attempt can continue.</returns>
        public static bool TryAutoSignon()
        {
            bool signonStarted = false;
            MakeMostRecentActive();
            if (!string.IsNullOrEmpty(Active.RefreshToken) && Active.AutoSignon != 0)
            {
                signonStarted = Active.ResignonAccount(true, null, ResignOnReason.SignOn);
            }
            return signonStarted;
        }
        #endregion

        public void EnableOfflineAccess()
        {
            EncodedToken = OfflineToken;
        }

        #region Static Database State

        public static IQueryable<string> Accounts
        {
            get
            {
                Database database = Database.Instance;
                Table<UserAccount> databaseTable = database.GetTable<UserAccount>(database.GlobalContext);
                // database is not initialized
                if (databaseTable != null)
                {
                    return from x in databaseTable
                           orderby x.Screenname
                           select x.Screenname;
                }
                return null;
            }
        }

        public static UserAccount GetAccount(string userName)
        {
            Database database = Database.Instance;
            Table<UserAccount> databaseTable = database.GetTable<UserAccount>(database.GlobalContext);
            // database is not initialized
            if (databaseTable != null)
            {
                var account = (from x in databaseTable
                               where x.Screenname == userName
                               select x).SingleOrDefault();

                if (account == null)
                {
                    account = new UserAccount(userName, "", false);
                }

                return account;
            }
            return new UserAccount(userName, "", false);
        }
        #endregion

        /// <summary>
        /// Saves the Instance data to the Database
        /// </summary>
        public void Save(bool sendSignonEvents = true)
        {
            // Clear password when signed in because it should have been exchanged for a token
            if (IsSignedIn)
            {
                LegacyPassword = "";
            }
            LastUsedTimeStamp = DateTime.Now.Ticks / 100;
            using (Database.IDataRow row = Database.Instance.InsertOrReplace(this, Database.Instance.GlobalContext))
            {
                Database.Instance.Submit(row.DbContext);
            }
            // if this is the active user and there is an online token set the new refresh timer.
            if (sendSignonEvents && this == Active)
            {
                if (!String.IsNullOrEmpty(Active.OnLineRefreshToken))
                {
                    KillRefreshTimer();
                    double closestTime = 1; // basic time that's used when tokenExpiration has not been retrieved from service otherwise
                    TimeSpan timeDif = Active.TokenExpiration - DateTime.UtcNow;
                    // decrease expired time by a small amount so that backend token refresh doesn't happen at the very end.
                    TimeSpan tokenRefreshPadding = TimeSpan.FromMinutes(10);
                    timeDif = timeDif - tokenRefreshPadding;

                    if (timeDif.TotalSeconds > 0 )
                    {
                        closestTime = Math.Min(Int32.MaxValue / 1000, timeDif.TotalSeconds);
                    }
                
                    _refreshTimer = new System.Timers.Timer(1000 * PrefCache.Instance.GetPref("TestConfig.TokenRefreshTime", closestTime, true));

                    // Hook up the Elapsed event for the timer. 
                    _refreshTimer.Elapsed += OnRefreshToken;

                    // Have the timer fire repeated events: this should be the default.
                    _refreshTimer.AutoReset = true;

                    // Start the timer: this should be the default.
                    _refreshTimer.Enabled = true;
                }
            }

            if ( sendSignonEvents &&
                this == Active &&
                !String.IsNullOrEmpty(Screenname) &&
                !String.IsNullOrEmpty(this.EncodedToken))
            {
                _activeAccountSaved = true;
                CheckSignonComplete();

                Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.SessionStartEvent.ToString());
                Metrics.Instance.TrackConfig();

                _currentSessionStartTime = DateTime.UtcNow;
            }
        }

        public void ClearToken()
        {
            try
            {
                TokenExpiration = DateTime.MinValue;
                OnLineRefreshToken = null;
                EncodedToken = null;
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error trying to clear the token.");
            }
        }
        
        private System.Action TokenChangedHandler { get; set; }

        public bool RenewTokenIfExpired(System.Action callback = null)
        {
            if (!PrefCache.Instance.GetPref("testing.sampleyahoo", false, true))
            {
                if (!IsRefreshingToken &&
                    UserAccount.Active.WasSignedOn &&
                    UserAccount.Active.TokenExpiration.Subtract(DateTime.UtcNow).TotalSeconds < 1)
                {
                    if (_refreshTimer != null)
                    {
                        _refreshTimer.Stop();
                    }
                    _logger.Error("Token has expired. Renewing now...");
                    TokenChangedHandler = () =>
                    {
                        try
                        {
                            if (callback != null)
                            {
                                callback();
                            }
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(exc, "Error in TokenChangedHandler");
                        }
                        finally
                        {
                            if (_refreshTimer != null)
                            {
                                _refreshTimer.Start();
                            }
                        }
                    };
                    UserAccount.OnRefreshToken(_refreshTimer, null);
                    return true;
                }
                if (IsRefreshingToken)
                {
                    //Implies there is an expiration date, no longer signedOut though.
                    _logger.Error("Token refresh underway");
                }
            }
            return false;
        }

        private void CheckSignonComplete()
        {
            if (IsSignedIn && ActiveUserChanged != null && _activeAccountSaved)
            {
                if (!EnablePreSignonCompleteActions || PreSignonCompleteActionsDone)
                {
                    EmailModel.CleanBadPrefixesAndLanravexIdsAfterMigration();
                    Database.Instance.RemovePendingActions();
                    _logger.Warn("switch sn flow - signed in complete");
                    ActiveUserChanged(this, new ActiveUserChangedEventArgs(UserChange.signedInComplete, true));
                    // HandleStartupReady wasn't getting called in the case where startup page setting is off, but open
                    // mailbox on startup is true, webReady and signonComplete both happen, but at uncertain times.
                    HandleStartupReady();
                }
            }
        }

        /// <summary>
        /// This event routine is called at every timer interval.
        /// Because the n states are tied to the account login our timer is tied to this class.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private static void OnRefreshToken(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                IsRefreshingToken = true;
                _logger.Warn("Token Refresh");
                Active.ResignonAccount(false, null, ResignOnReason.Token_Renewal);
            }
            catch (Exception oException)
            {
                _logger.Error(oException, "Token refresh timer error");
                IsRefreshingToken = false;
            }
        }

        protected static bool _LogoutEmptyHandler(Util.StreamOrString userData, object context)
        {
            _logger.Info("Logout - server results: " + userData.GetString());
            return true;
        }

        /// <summary>
        /// Log Out User.
        /// </summary>
        public static bool LogOut(WebRequestDataReader callback = null, bool signOffAudio = true, SignOutReason reason = SignOutReason.SignOut, System.Action preLogOutCallback = null, bool preserveWebSession = false)
        {
            IsRefreshingToken = false;
            Active.ClearPendingSignoutActions();
            Active._signOutReason = reason;
            if (Active.IsSignedIn)
            {
                if (ActiveUserChanged != null && reason != SignOutReason.ForceOff && reason != SignOutReason.SwitchUser)
                {
                    ActiveUserChanged(Active, new ActiveUserChangedEventArgs(UserChange.preSignedOut));
                    if (Active.IsPendingSignoutAction)
                    {
                        Active.LogOutDelegate = () => { LogOut(callback, signOffAudio, SignOutReason.ForceOff, preLogOutCallback, preserveWebSession); };
                        Active.DoPendingSignoutActions();
                        return false;
                    }
                }
            }
            
            if (LANRAVEXBrowserSettings.Instance.ClearBrowsingHistoryOnExit)
            {
                CommandHandler.Instance.HandleCommand("clearHistory", null);
            }

            if (LANRAVEXBrowserSettings.Instance.ClearCookiesOnExit)
            {
                CefHandler.Instance.DeleteCookies(true);
            }

            if (LANRAVEXBrowserSettings.Instance.ClearDownloadHistoryOnExit)
            {
                DownloadModel.Instance.ClearAll();
            }

            if (LANRAVEXBrowserSettings.Instance.ClearSearchHistryOnExit)
            {
                SearchHandler.ClearSearchHistory();
            }

            bool preLogOutPending = false;
            if (Active.IsSignedIn)
            {
                if (callback == null)
                {
                    callback = _LogoutEmptyHandler;
                }
                if (preLogOutCallback != null)
                {
                    preLogOutPending = true;
                }
                var provider = IdentityProviderFactory.GetIdentityProvider();
                provider.Signout(callback, preserveWebSession);
                _logger.Warn("switch sn flow - send metric");
                Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.SessionEndEvent.ToString());
                Active._currentSessionStartTime = null;
            }
            Active.UserEventAudibleAlert = signOffAudio && GeneralSettings.Instance.PlayGoodbye;
            _logger.Warn("switch sn flow - clearing token, triggering signout event");
            Active.ClearToken();            
            if (!signOffAudio)
            {
                Active.UserEventAudibleAlert = true;
            }
            _logger.Warn("switch sn flow - cleaning up mapi");
            UserAccount.CleanupMapi();

            Active.IsWebReady = false;
            Active.IsMailReady = false;
            Active._activeAccountSaved = false;
            Active.PreSignonCompleteActionsDone = false;
            Active.ClearPendingSignoutActions();
            Active.LogOutDelegate = null;
            Active.IsSwitching = false;
            Active = new UserAccount();

            AbTest.ClearAbTests();

            KillRefreshTimer();
            if (preLogOutPending)
            {
                preLogOutCallback();
            }
            _logger.Warn("switch sn flow - cleared prior active user");
            return true;
        }

        public static void CleanupMapi()
        {
            try
            {
                // Cleanup MAPI after signing out
                // This is to prevent instances where the mapi subfolders exist even though signed out
                // This is an important cleanup for upgrades from 11.0, etc. because we don't want users
                // signing out and the mapi temp folders hang around.
                var mapiFolder = Path.GetTempPath() + "\\LanravexMapi";
                if (Directory.Exists(mapiFolder))
                {
                    Directory.Delete(mapiFolder, true);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Caught exception while attempting to delete MAPI temp folder.");
            }

        }

        public static UserAccount Active
        {
            get
            {
                if (_active == null)
                {
                    _active = new UserAccount();
                }
                return _active;
            }
            set
            {
                if (value == null)
                {
                    _active = new UserAccount();
                    ActiveUserChanged?.Invoke(_active, new ActiveUserChangedEventArgs(UserChange.reassigned, true));
                }
                else if (_active != value)
                {
                    _active = value;
                    ActiveUserChanged?.Invoke(_active, new ActiveUserChangedEventArgs(UserChange.reassigned, true));
                }
            }
        }

        public void MakeActive()
        {
            if (this != Active)
            {
                Active = this;
            }
        }

        private static void KillRefreshTimer()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
            }
            _refreshTimer = null;
        }

        public static bool SafeMode { get; set; }

        public static string ActiveScreenname
        {
            get
            {
                return Active.Screenname;
            }
            set
            {
                // do not allow an empty value for active screen name
                if (Active.Screenname != value)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        Active = null;
                    }
                    else
                    {
                        Active = UserAccount.GetAccount(value);
                    }
                }
            }
        }

        /// <summary>
        /// needed for ws promotions only (product and feature callouts).
        /// </summary>
        /// <param name="authScreenName"></param>
        /// <returns></returns>
        public static bool UpdateActiveScreenName(string authScreenName)
        {
            try
            {
                string[] screenNameParts = Active.Screenname.Split('@');
                string[] authScreenNameParts = authScreenName.Split('@');
                if (String.Compare(screenNameParts[0], authScreenNameParts[0], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Active.Screenname = authScreenName;
                }
            }
            catch (Exception)
            {
            }

            return UserAccount.Active.Screenname == authScreenName;
        }

        /// <summary>
        /// Determines if a name should not be imported into the database as a new user.
        /// These are WebSigner cookies that are known to not be real accounts.
        /// </summary>
        /// <param name="name">A normalized screenname.</param>
        /// <returns>True if this is one of the banned names.</returns>
        public static bool IgnoreNameOnImport(string name)
        {
            if (_IgnoreOnImport == null)
            {
                _IgnoreOnImport = Resources.NotRealScreenNames.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return string.IsNullOrEmpty(name) || _IgnoreOnImport.Contains(name);
        }
        
        /// <summary>
        /// Checks the current database.  If there (by exact(case insensitive) name match)
        /// by screenname, sn alias, or webname does nothing.
        /// If not, creates a user account with the given name and queues it for insertion.
        /// </summary>
        /// <param name="name">screenname(user@domain), normalized here</param>
        /// <param name="password">plaintext password</param>
        /// <param name="context">Data context to use, the global context if null</param>
        /// <returns>True if an account was inserted.</returns>
        public static bool InsertIfNeeded(string name, string password, DataContext context = null)
        {
            bool insertedAccount = false;
            string screenname = name.NormalizeScreenname();
            if (!IgnoreNameOnImport(screenname))
            {
                if (context == null)
                {
                    context = Database.Instance.GlobalContext;
                }
                Table<UserAccount> table = Database.Instance.GetTable<UserAccount>(context);
                UserAccount account = (from row in table where row.Screenname == screenname select row).SingleOrDefault();
                if (account == null)
                {
                    account = new UserAccount(screenname, "");
                    if (!string.IsNullOrEmpty(password))
                    {
                        // We do this step A. to ensure if this is an ldap user the
                        //  password will be hooked up to the lpw (legacy password)
                        //  property and B. to encrypt in case the setter ever changes.
                        account.LegacyPassword = password;
                    }

                    table.InsertOnSubmit(account);
                    insertedAccount = true;
                }
            }
            return insertedAccount;
        }

        // When true, the client may postpone transitioning to the signed-in state until
        // one or more actions have been completed (via PrioritizedReadyAction).
        public static bool EnablePreSignonCompleteActions { get; set; }

        #region Database fields

        [Column(Name = "longtermtoken")]
        public string DbLongTermToken { get; set; }

        public string RefreshToken
        {
            get
            {
                return Database.Instance.GlobalDbClientEncryption
                    ? DbLongTermToken.DecyptFromBase64(LTTEncryptionSalt)
                    : DbLongTermToken;
            }
            set
            {
                DbLongTermToken = Database.Instance.GlobalDbClientEncryption
                    ? value.EncryptToBase64(LTTEncryptionSalt)
                    : value;
            }
        }

        public string OnLineRefreshToken
        { get; set; }

        [Column(Name = "autosignon")]
        public int AutoSignon { get; set; }

        [Column(Name = "lastused")]
        public long LastUsedTimeStamp { get; set; }

        [Column(Name = "legacyPassword")]
        public string DbLegacyPassword { get; set; }

        /// <summary>
        /// Since ws migration project all accounts must have tokens. this should be phased out.
        /// </summary>
        public string LegacyPassword
        {
            get
            {
                return Database.Instance.GlobalDbClientEncryption
                    ? DbLegacyPassword.DecyptFromBase64(LPWEncryptionSalt)
                    : DbLegacyPassword;
            }
            set
            {
                DbLegacyPassword = Database.Instance.GlobalDbClientEncryption
                    ? value.EncryptToBase64(LPWEncryptionSalt)
                    : value;
            }
        }

        [Column(Name = "guid")]
        public string DbGuid { get; set; }

        /// <summary>
        /// This is the persisted Guid we will assume this account stores unless it still has an active dual login.
        /// </summary>
        public string Guid
        {
            get
            {
                return Database.Instance.GlobalDbClientEncryption
                    ? DbGuid.DecyptFromBase64(GUncryptionSalt)
                    : DbGuid;
            }
            set
            {
                DbGuid = Database.Instance.GlobalDbClientEncryption
                    ? value.EncryptToBase64(GUncryptionSalt)
                    : value;
            }
        }

        [Column(Name = "generatedId")]
        public string DbGeneratedId { get; set; }

        /// <summary>
        /// If we generate a new guid this is its address, if this is null we have never dual logged, if it is the same as
        /// Guid this is not a dual login.
        /// </summary>
        public string GeneratedId
        {
            get
            {
                return Database.Instance.GlobalDbClientEncryption
                    ? DbGeneratedId.DecyptFromBase64(GEncryptionSalt)
                    : DbGeneratedId;
            }
            set
            {
                DbGeneratedId = Database.Instance.GlobalDbClientEncryption
                    ? value.EncryptToBase64(GEncryptionSalt)
                    : value;
            }
        }

        /// <summary>
        /// Gets the current active guid.  One reason for pretty much ALLMAIL work being in UserAccount not per service.
        /// </summary>
        /// <returns>guid currently being used for the active user as a string, this may be unique or more traditional guid.</returns>
        public string GetActiveGuid(bool createNewIfNeeded = false, DataContext inContext = null)
        {
            String activeGuid = GeneratedId;
            if (String.IsNullOrEmpty(activeGuid))
            {
                activeGuid = Guid;
                if (createNewIfNeeded && String.IsNullOrEmpty(activeGuid))
                {
                    Byte[] bytes = new Byte[32];
                    using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    {
                        rng.GetNonZeroBytes(bytes);
                    }

                    var sb = new System.Text.StringBuilder(1024);
                    foreach (byte b in bytes)
                        sb.Append(String.Format("{0:X2}", b));

                    activeGuid = sb.ToString();
                    Database.Instance.WithContext((context) =>
                    {
                        Table<UserAccount> table = context.GetTable<UserAccount>();
                        UserAccount row = table?.SingleOrDefault(x => x.Screenname == Screenname);
                        if (row != null)
                        {
                            row.GeneratedId = activeGuid;
                            Database.Instance.Submit(context);
                            // If we have a different object, make sure it is in sync
                            if (row != this)
                            {
                                GeneratedId = activeGuid;
                            }
                        }
                    }, inContext, true);   
                }
            }
            return activeGuid;
        }

        /// <summary>
        /// Checks if a guid is not the current active guid. Only really meaningful if dual login is true.  Needs context as it is called
        /// from the account switcher.
        /// </summary>
        /// <param name="inContext">Unused data context.</param>
        /// <returns>If inactive, the guid, if active, will be null</returns>
        public string NeedToChangeActiveGuid(DataContext inContext = null)
        {
            string inActiveGuid = null;
            String guid = Guid;
            String activeGuid = GeneratedId; // If dual login, use the id we gave web
            // only send if both a guid and an active guid, and they are not the same
            if (!String.IsNullOrEmpty(guid) && !String.IsNullOrEmpty(activeGuid) && guid != activeGuid)
            {
                inActiveGuid = guid;
            }
            return inActiveGuid;
        }

        /// <summary>
        /// Called after a successful renegotiation with the new active guid.
        /// </summary>
        /// <param name="newGuid"></param>
        /// <param name="inContext"></param>
        public void ChangedActiveGuid(string newGuid, DataContext inContext = null)
        {
            if (!String.IsNullOrEmpty(newGuid))
            { 
                Database.Instance.WithContext((context) =>
                {
                    Table<UserAccount> table = context.GetTable<UserAccount>();
                    UserAccount row =  table?.SingleOrDefault(x => x.Screenname == Screenname);
                    if (row != null)
                    {
                        row.GeneratedId = newGuid;
                        Database.Instance.Submit(context);
                        if (row != this)
                        {
                            GeneratedId = newGuid;
                        }
                    }
                }, inContext, true); 
            }
        }

        public void Encrypt()
        {
            DbLongTermToken = DbLongTermToken.EncryptToBase64(LTTEncryptionSalt);
            DbLegacyPassword = DbLegacyPassword.EncryptToBase64(LPWEncryptionSalt);
            DbGeneratedId = DbGeneratedId.EncryptToBase64(GEncryptionSalt);
            DbGuid = DbGuid.EncryptToBase64(GUncryptionSalt);
        }

        /// <summary>
        /// A bit of apologetic legacy code that defaults any uninitialized, or unknown, idp to the classic Lanravex Id Provider
        /// </summary>
        [Column(Name = "idp")] // To allow LINQ to map to the underlying data access layer
        protected string InternalIdp
        {
            get
            {
                return _idpType?.ToString();
            }
            set
            {

                IdentityProviderFactory.IdentityProviderType idp;
                if (string.IsNullOrEmpty(value) || !Enum.TryParse<IdentityProviderFactory.IdentityProviderType>(value, out idp))
                {
                    _idpType = null;
                }
                else
                {
                    _idpType = idp;
                }
            }
        }
        // Will be one of the IdentityProviderType enums in the IdenityProviderFactory. Only really relevant when modernAuth flag is enabled otherwise the default is a LANRAVEX
        protected IdentityProviderFactory.IdentityProviderType? _idpType = null;

        protected static IdentityProviderFactory.IdentityProviderType? _defaultIdpType = null;
        public IdentityProviderFactory.IdentityProviderType Idp
        {
            get
            {
                if (_defaultIdpType == null)
                {
                    _defaultIdpType = (IdentityProviderFactory.IdentityProviderType) PrefCache.Instance.GetPref("TestConfig.Idp.Type", 3L, true);
                }
                // Default to the testconfig.idp.type (start with lanravex but later then default based off any exception handling)
                if (_idpType == null || _idpType == IdentityProviderFactory.IdentityProviderType.Unknown ||
                    _idpType == IdentityProviderFactory.IdentityProviderType.Lanravex)
                {
                    _idpType = _defaultIdpType;
                }
                return (IdentityProviderFactory.IdentityProviderType) _idpType;
            }
            set
            {
                _idpType = value;
            }
        }

        public bool IsLanravexMail 
        {
            get
            {
                return Idp != IdentityProviderFactory.IdentityProviderType.Yahoo;
            }
        }

        public void ResetIdp()
        {
            _idpType = null;
        }

        public DateTime TokenExpiration { 
            get 
            { 
                lock(expirationLock)
                {
                    return tokenExpiration; 
                }
            } 
            set 
            {
                lock (expirationLock)
                {
                    tokenExpiration = value;
                }
            }
        }
        DateTime tokenExpiration;

        [Obsolete]
        public bool WasSignedOn
        {
            get
            {
                return TokenExpiration > DateTime.MinValue;
            }
        }

        #endregion

        #region Database.IDataRow Members
        public DataContext DbContext
        {
            get;
            set;
        }

        /// <summary>
        /// Looks in <paramref name="lookupTable"/> for the record with the same primary key value as this instance.
        /// </summary>
        /// <param name="lookupTable">Table which we use to type restrict LINQ for data access</param>
        /// <returns>The matching row, or null if there is none or the table is not a user table.</returns>
        public Database.IDataRow FindRowToUpdate(ITable lookupTable)
        {
            Table<UserAccount> table = lookupTable as Table<UserAccount>;
            return table == null ? null : (from row in table where row.Screenname == Screenname select row).SingleOrDefault();
        }

        /// <summary>
        /// All of the expected database 'work' done by this instnace is
        /// done in auto commit mode through LINQ.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Do not dispose the user or global contexts.
                DbContext = null;
            }
        }
        #endregion

        #region Constants - should this be an enum?
        private const string OfflineToken = "OfflineAccessToken";
        #endregion

        public static bool IsUpThroughSignedInComplete(UserChange change)
        {
            return change <= UserChange.signedInComplete;
        }
    }

}
