using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using CefSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuavaVex.Models
{
    /// <summary>
    /// This class fetches IDs from cookies, so it handles cookie manager initialization, and
    /// then visiting, with the main retrieval done by the UserDataCookieVisitor that it creates.
    /// 
    /// If fetching fails for whatever reason, BX and A1 stay unknown for the rest of the session.
    /// 
    /// Sharing cookies with web pages rendered by Cef is the preferred approach, but the session
    /// must be started before Cef.Create, or it is never used.  This will require either a pre-
    /// session behavior or an inter-process cookie share.
    /// </summary>
    public class MetricsUserData
    {
        private static MetricsUserData _instance;

        private object _classLock = new object();
        private List<TaskCompletionSource<UserData>> _awaitingTasks =
            new List<TaskCompletionSource<UserData>>();
        private UserData _userData = new UserData();
        private DateTime _newDataReadyTimestamp = DateUtil.UnixEpochStart;

        private bool? _cookieStoreAvailable;
        private bool _cookieStoreInitialized;
        private ICookieManager _cookieManager;

        public static MetricsUserData Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MetricsUserData();
                }
                return _instance;
            }
        }

        static MetricsUserData()
        {
        }

        protected MetricsUserData()
        {
            // Might not have an Active UserAccount in some cases of testing, so guard against that
            if (Application.Current != null)
            {
                UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
            }

            SetIsUpdatingData(true);
            KickOffDataFetch();
        }

        /// <summary>
        /// Mark time to wait on updating user data before fetching from the cookie store.
        /// To avoid reading user data from stale cookies before the authentication has updates
        /// them.  Use with UserAccount.webReady,  SignedInHasToker, SignedOut events.
        /// </summary>
        protected void SetIsUpdatingData(bool isUpdatingData)
        {
            lock (_classLock)
            {
                if (isUpdatingData)
                {
                    _newDataReadyTimestamp = DateTime.UtcNow.AddMinutes(1.0);
                }
                else
                {
                    _newDataReadyTimestamp = DateUtil.UnixEpochStart;
                }
            }
        }

        protected bool IsUpdatingData()
        {
            lock (_classLock)
            {
                return _newDataReadyTimestamp > DateTime.UtcNow;
            }
        }

        protected void SetUserData(UserData userData)
        {
            lock (_classLock)
            {
                SetIsUpdatingData(false);

                _userData.CopyFrom(userData, true);
                // Any async tasks waiting for data can continue, as its here or we tried to get it.
                foreach (TaskCompletionSource<UserData> tcs in _awaitingTasks)
                {
                    tcs.TrySetResult(new UserData(_userData));
                }
                _awaitingTasks.Clear();
            }
        }

        protected void SetCookieManagerInitialized()
        {
            lock (_classLock)
            {
                _cookieStoreInitialized = true;
                KickOffDataFetch();
            }
        }

        private void KickOffDataFetch()
        {
            lock (_classLock)
            {
                if (_cookieStoreAvailable == true)
                {
                    this.StartOnUiThread(() =>
                    {
                        lock (_classLock)
                        {
                            // Starting a new Cef session will invalidate any initialized cookie store we
                            // have, so refetch.
                            if (_cookieManager == null || _cookieManager.IsDisposed)
                            {
                                _cookieStoreInitialized = false;
                                _cookieManager = Cef.GetGlobalCookieManager(
                                    new CookieManagerReadyCallback(SetCookieManagerInitialized));
                            }
                            else if (_cookieStoreInitialized)
                            {
                                UserDataCookieVisitor visitor =
                                    new UserDataCookieVisitor(SetUserData);
                                _cookieManager.VisitAllCookies(visitor);
                            }
                        }
                    }, false);
                }
                else if (_cookieStoreAvailable == false)
                {
                    // No cookie store is available; give null to mark complete.
                    SetUserData(null);
                }
            }
        }

        private void UserAccount_ActiveUserChanged(object sender,
                                                   UserAccount.ActiveUserChangedEventArgs e)
        {
            // User may or may not have had any ad pixels feedback cookies, but performs web auth
            // to obtain BX at this point in login.
            if (e.Change == UserAccount.UserChange.webReady)
            {
                KickOffDataFetch();
            }
            else if (e.Change == UserAccount.UserChange.signedInHasToken)
            {
                lock (_classLock)
                {
                    SetIsUpdatingData(true);
                }
            }
        }

        /// <summary>
        /// Once we know whether the cookie store is available, we can kick off a fetch for userData.
        /// </summary>
        /// <param name="available"></param>
        public void SetCookieStoreAvailable(bool available)
        {
            lock (_classLock)
            {
                bool changed = (_cookieStoreAvailable != available);
                _cookieStoreAvailable = available;

                if (changed)
                {
                    SetIsUpdatingData(true);
                    KickOffDataFetch();
                }
            }
        }

        /// <summary>
        /// Returns the user data, waiting up to ten seconds while it is being updated.
        /// </summary>
        public async Task<UserData> GetUserData()
        {
            TaskCompletionSource<UserData> tcs = new TaskCompletionSource<UserData>();
            lock (_classLock)
            {
                if (!IsUpdatingData())
                {
                    tcs.TrySetResult(new UserData(_userData));
                }
                else
                {
                    _awaitingTasks.Add(tcs);
                }
            }

            if (!tcs.Task.IsCompleted)
            {
                using (CancellationTokenSource timeoutCancellationTokenSource =
                    new CancellationTokenSource())
                {
                    try
                    {
                        Task completedTask = await Task.WhenAny(tcs.Task,
                            Task.Delay(10000, timeoutCancellationTokenSource.Token));
                        if (completedTask == tcs.Task)
                        {
                            timeoutCancellationTokenSource.Cancel();
                        }
                        else
                        {
                            // Timed out; stop waiting and hand back what we have.
                            lock (_classLock)
                            {
                                _awaitingTasks.Remove(tcs);
                                if (!tcs.Task.IsCompleted)
                                {
                                    tcs.TrySetResult(new UserData(_userData));
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return await tcs.Task;
        }

        // MARK: Helper classes

        /// <summary>
        /// Cookie store must be initialized before it will run a visitor, or else it will return
        /// nothing.
        /// </summary>
        private class CookieManagerReadyCallback : ICompletionCallback, IDisposable
        {
            private Action _handler;

            public CookieManagerReadyCallback(Action handler)
            {
                _handler = handler;
            }

            public void OnComplete()
            {
                if (_handler != null)
                {
                    _handler.Invoke();
                    _handler = null;
                }
            }

            #region IDisposable Members

            public bool IsDisposed { get; }

            public void Dispose()
            {
                _handler = null;
            }

            #endregion
        }

        private class UserDataCookieVisitor : ICookieVisitor, IDisposable
        {
            public delegate void UserDataHandler(UserData userData);

            private UserDataHandler _setUserData;
            private UserData _userData = new UserData();

            public UserDataCookieVisitor(UserDataHandler setUserData)
            {
                _setUserData = setUserData;
            }

            bool ICookieVisitor.Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
            {
                try
                {
                    // Not sure why null can be handed to us, but seems to be sometimes.  Check null
                    // to avoid an exception.
                    if (cookie != null && cookie.Domain == ".lanravex.com")
                    {
                        // BX might get several values from different domains.  We haven't verified
                        // what they look like, but it would interfere with using Count() to compare
                        // to Complete().  They should all be the same though, except for .lanravex.com,
                        // so simply continue if the second BX has the same value and update other-
                        // wise, which will continue as long as the domain is .lanravex.com.  Not sure
                        // if A1 could get repeated, but have treated it the same way to be safe.
                        _userData.SetItemValue(cookie.Name, cookie.Value);
                        if (_userData.IsComplete() && _setUserData != null)
                        {
                            _setUserData(_userData);
                            _setUserData = null;
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errMsg = ex.Message;
                }

                // If we haven't already returned out of this, its the last chance to
                // write back to the main class if the user data is incomplete.  Thus
                // the else portion of the above conditional, _setUserData is not null.
                if (count >= total - 1 && _setUserData != null)
                {
                    _setUserData(_userData);
                    _setUserData = null;
                }
                return true;
            }

            public void Dispose()
            {
                // If it would be against the rules to set it in its incomplete state,
                // skipping this could be a reason.
                if (_setUserData != null)
                {
                    _setUserData(_userData);
                    _setUserData = null;
                }
            }
        }

        // MARK: Public Classes

        public class UserData
        {
            private static List<string> _trackedItemNames;

            static UserData()
            {
                _trackedItemNames = new List<string>(2);
                _trackedItemNames.Add("BX");
                _trackedItemNames.Add("A1");
            }

            private Dictionary<string, string> _nameToValue =
                new Dictionary<string, string>(_trackedItemNames.Count);

            public UserData()
            {
            }

            public UserData(UserData toCopy)
            {
                CopyFrom(toCopy, false);
            }

            public void CopyFrom(UserData toCopy, bool onlyNonEmptyItems)
            {
                if (toCopy == null)
                {
                    return;
                }

                foreach (KeyValuePair<string, string> kv in toCopy._nameToValue)
                {
                    if (!onlyNonEmptyItems || (!string.IsNullOrEmpty(kv.Value)))
                    {
                        _nameToValue[kv.Key] = kv.Value;
                    }
                }
            }

            public void SetItemValue(string name, string value)
            {
                if (_trackedItemNames.Contains(name))
                {
                    _nameToValue[name] = value;
                }
            }

            public string GetItemValue(string name)
            {
                string fetched = "";
                if (!_nameToValue.TryGetValue(name, out fetched))
                {
                    fetched = "";
                }
                return fetched;
            }

            public bool IsComplete()
            {
                if (_nameToValue.Count == _trackedItemNames.Count)
                {
                    return _nameToValue.All(pair => !string.IsNullOrEmpty(pair.Value));
                }
                return false;
            }
        }
    }
}
