/*
 * Runs the periodic mail refresh and wraps JAS requests for the email model. A System.Timers.Timer
 * ticks every _refreshMs, and OnTimedMailboxRefresh acts only on every _timerEventsPerUpdate-th
 * tick. SlowRefreshRate raises that divisor and sets a cooldown, GetTimerScale picks the target
 * divisor from idle, activation and mailbox-window state, and AdjustTimerRestriction halves it
 * back once the cooldown passes; the timer and the divisor are guarded by _refreshTimerLock. On a
 * due tick the JWS message cache is refreshed, or JasRefresh runs, gated by the lockout timestamps
 * that record when a GetMessageList last started. ProcessJasResponse and BulkProcessJasResponses
 * deserialize JAS response arrays, take success and error text from the first element, report
 * failures to metrics and then call the caller's handlers, while the retry and error helpers
 * reschedule failed requests and reload list rows from the local database.
 */
namespace QuavaVex.Models
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data.Linq;
    using System.Data.Linq.SqlClient;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;

    using Microsoft.Practices.Prism.Mvvm;

    using QuavaVex.Enums;
    using QuavaVex.ExtensionMethods;
    using QuavaVex.Jas.Enums;
    using QuavaVex.Jas.Parameters;
    using QuavaVex.Jws;
    using QuavaVex.MailInterfaces;
    using QuavaVex.Properties;
    using QuavaVex.Util;
    using QuavaVex.ViewModels;
    using QuavaVex.Views;

    using CommandData = QuavaVex.Util.CommandData;

    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        /// <summary>
        /// Gets or sets a value indicating whether we are switching to the new Mail Folder panel or the old one
        /// </summary>
        public bool ShowNewOldFolderStyle { get; set; }

        /// <summary>
        /// Set while JasRefresh falls back to refreshing the current folder.
        /// </summary>
        private bool _currentFolderFallbackActive;


        /// <summary>
        /// Requests the folder list only on the JAS path, so with the JWS API enabled this method
        /// does nothing, and it only logs when nobody is signed in. chainedAction runs inside the
        /// response handler after the folders are loaded, so it sees the updated folder state.
        /// </summary>
        public void RequestRemoteMailFolders(bool automatic = false, Action chainedAction = null)
        {
            if (UserAccount.Active.IsSignedIn)
            {
                //uses gateway from JAS
                if (!JwsSupport.UseJwsApi())
                {
                    _logger.Warn("MailList - RequestRemoteMailFolders for JAS - sending the request.");
                    // Manual requests send the literal "automatic=false" rather than an empty
                    // flag. The handler returns true to report the response as handled.
                    JasRequest("[{\"action\":\"ListFolders\",\"tg\":\"\",\"refreshFldrList\":true}]", automatic ? AutomaticFlag : "automatic=false", (msg, state) =>
                    {
                        // Clearing this lets JasRefresh build a GetMessagesRequest even while the
                        // mailbox window is closed.
                        _needsFullFolderList = false;
                            // The response text is parsed into folder objects before loading, and
                            // the log below reports NewEmailCount after that load.
                            LoadRemoteMailFolders(folderConvert.ParseMailFolders(msg.GetString()));

                        _logger.Warn("MailList - RequestRemoteMailFolders for JAS - folders received and handled - the mail count should have updated to: {0}", this.NewEmailCount);

                        if (chainedAction != null)
                        {
                            chainedAction();
                        }
                        return true;
                    }, null);
                }
            }
            else
            {
                _logger.Warn("MailList - RequestRemoteMailFolders called, but the user is not signed in.");
            }
        }
		
        private void ValidateMailInfoAgainstActiveUser()
        {
            // comparisonPerformed stays false when every address is empty, so an account with no
            // populated addresses never raises the mixed-tokens error.
            var comparisonPerformed = false;
            var matchesExpectedUsername = false;

            {
                Identities.ForEach(i =>
                {
                    if (!string.IsNullOrEmpty(i.EmailAddress))
                    {
                        comparisonPerformed = true;
                        if (string.Compare(i.EmailAddress, UserAccount.Active.Screenname,
                                StringComparison.OrdinalIgnoreCase) == 0 ||
                            string.Compare(i.EmailAddress.Split('@')[0], UserAccount.Active.Screenname.Split('@')[0],
                                StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            matchesExpectedUsername = true;
                        }
                    }
                });
            }


            // Send addresses are checked only when no identity matched.
            if (!matchesExpectedUsername)
            {
                {
                    SendAddresses.ForEach(i =>
                    {
                        if (!string.IsNullOrEmpty(i.EmailAddress))
                        {
                            comparisonPerformed = true;
                            if (string.Compare(i.EmailAddress, UserAccount.Active.Screenname,
                                    StringComparison.OrdinalIgnoreCase) == 0 ||
                                string.Compare(i.EmailAddress.Split('@')[0], UserAccount.Active.Screenname.Split('@')[0],
                                    StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                matchesExpectedUsername = true;
                            }
                        }
                    });
                }
            }

            // Reported only when at least one non-empty address was compared and none matched; the
            // result is logged and tracked as a "MixedTokens" event, and processing is not
            // stopped.
            if (!matchesExpectedUsername && comparisonPerformed)
            {
                _logger.Error("Mixed tokens - mail data may not be for the expected username");
                Metrics.Instance.TrackEvent("MixedTokens");
            }
        }

        /// <summary>
        /// Both collections are cleared together so the id collection and the visible results stay
        /// in step.
        /// </summary>
        private void ClearSearchResults()
        {
            this._searchResultsIds.Clear();
            this.SearchResults.Clear();
        }

        /// <summary>
        /// Sends a JAS request whose reply is a JSON array of T and hands the whole deserialized
        /// sequence to postDeserializationHandler, while the success flag and error text come only
        /// from the first element. useMainThread is written to the state object returned by
        /// JasRequest.
        /// </summary>
        public void BulkProcessJasResponses<T>(string requestJson, bool isAutomatic, Action<bool, string, IEnumerable<T>> postDeserializationHandler = null, AddresBookCallbackHandler callback = null, bool useMainThread = true) where T : IJasResponse
        {
            T payload;

            payload = default(T);

            JasRequest(requestJson, isAutomatic ? AutomaticFlag : string.Empty, (stream, webrequest) =>
            {
                // Responses meant for another user are dropped without calling either handler;
                // returning true still marks them handled.
                if (!webrequest.IsIntendedForCurrentUser)
                {
                    return true;
                }

                var json = stream.GetString();
                var isSuccess = false;
                var errCode = "UNKNOWN";
                var errAsString = "";
                var error = "";

                // JavaScriptSerializer rejects input longer than MaxJsonLength, so the limit is
                // raised to this response's length; because the serializer is a field, the larger
                // limit stays for later calls and never shrinks.
                if (this._serializer.MaxJsonLength < json.Length)
                {
                    this._serializer.MaxJsonLength = json.Length;
                }
                IEnumerable<T> info = null;
                try
                {
                    // A parse failure is logged and treated as no data, which leads to the failure
                    // path with errCode "UNKNOWN".
                    info = this._serializer.Deserialize(json, typeof(IEnumerable<T>)) as IEnumerable<T>;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error parsing BulkProcessJasResponses response.");
                    info = null;
                }

                // An empty or missing array leaves isSuccess false and errAsString empty, so
                // callers get a failure with no message text.
                if (info != null && info.Any())
                {

                    payload = info.ElementAtOrDefault(0);
                    if (payload != null)
                    {
                        var responseBase = payload as IJasResponse;
                        if (responseBase != null)
                        {
                            isSuccess = responseBase.IsSuccess;
                            errCode = responseBase.ErrCode;
                            error = responseBase.Error ?? "";
                        }

                        // Builds the user-facing text: error "Bad folder" with code "E12" gives
                        // "Bad folder (E12)", code alone gives UnknownError + ": E12", and neither
                        // gives UnknownError alone.
                        if (!string.IsNullOrEmpty(errCode) && !string.IsNullOrEmpty(error))
                        {
                            errAsString = error + " (" + errCode + ")";
                        }
                        else if (!string.IsNullOrEmpty(errCode))
                        {
                            errAsString = Resources.UnknownError + ": " + errCode;
                        }
                        else
                        {
                            errAsString = Resources.UnknownError;
                        }

                        // Normalized after errAsString is built, so a missing code shows plain
                        // UnknownError to the user while logs and metrics get "UNKNOWN".
                        if (string.IsNullOrWhiteSpace(errCode))
                        {
                            errCode = "UNKNOWN";
                        }
                    }
                }

                // Failures, including unparseable or empty replies, are logged and tracked with
                // the retry URL stripped of its parameters as the path, or an empty path when
                // there is no retry URL.
                if (isSuccess == false)
                {
                    _logger.Error("JAS operation failed due to ERROR {0}.", errCode);
                    this.TryToTrackWebRequestError("WebRequestJASErrorResponse", webrequest != null && !string.IsNullOrEmpty(webrequest.RetryUrl) ? webrequest.RetryUrl.StripUrlParameters() : "", errCode);
                }

                // The handler receives info even on failure, and info is null when parsing failed.
                if (postDeserializationHandler != null)
                {
                    postDeserializationHandler.Invoke(isSuccess, errAsString, info);
                }

                if (callback != null)
                {
                    callback.Invoke(isSuccess, errAsString);
                }
                return true;
            }, null).NeadsMainThread = useMainThread;
        }

        /// <summary>
        /// Shortcut that always marks the request as automatic and asks for the main thread.
        /// </summary>
        public void ProcessJasResponse<T>(string requestJson, Action<bool, string, T> postDeserializationHandler = null, AddresBookCallbackHandler callback = null) where T : IJasResponse
        {
            ProcessJasResponse(requestJson, true, postDeserializationHandler, callback, true);
        }

        /// <summary>
        /// Send a JAS request and deserialize the first response.
        /// </summary>
        /// <param name="requestJson">
        /// The request json.
        /// </param>
        /// <param name="postDeserializationHandler">
        /// The post deserialization handler.
        /// </param>
        public void ProcessJasResponse<T>(string requestJson, bool isAutomatic, Action<bool, string, T> postDeserializationHandler = null,
            AddresBookCallbackHandler callback = null, bool useMainThread = true, bool needsSyncMessages = false, bool immediatelyDumpPasLog = false) where T : IJasResponse
        {
            // Same flow as BulkProcessJasResponses, but only the first element reaches the
            // handler. It also tolerates a null request state, stream or serializer, can flush the
            // log, and guards the returned state.
            T payload;

            payload = default(T);

            var webRequestState = JasRequest(requestJson, isAutomatic ? AutomaticFlag : string.Empty, (stream, webRequest) =>
            {
                // A null request state is not checked for user ownership and is processed
                // normally.
                if (webRequest != null && !webRequest.IsIntendedForCurrentUser)
                {
                    _logger.Warn("ProcessJasResponse - Current User: {0}, but data received for User: {1}.  Discarding data.", UserAccount.ActiveScreenname, webRequest.UserName);
                    return true;
                }

                var json = string.Empty;
                // A null stream becomes an empty string, so the length comparison below always has
                // a string to measure.
                if (stream != null)
                {
                    json = stream.GetString();
                }

                var isSuccess = false;
                var errCode = "UNKNOWN";
                var errAsString = "";
                var error = "";

                if (this._serializer != null && this._serializer.MaxJsonLength < json.Length)
                {
                    this._serializer.MaxJsonLength = json.Length;
                }

                IEnumerable<T> info = null;
                try
                {
                    // With no serializer, info stays null and the call reports a failure.
                    if (this._serializer != null)
                        info = this._serializer.Deserialize(json, typeof(IEnumerable<T>)) as IEnumerable<T>;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error parsing ProcessJasResponse response.");
                    info = null;
                }

                if (info != null)
                {
                    // Materialized once so that Any and ElementAtOrDefault do not enumerate the
                    // sequence twice.
                    var infoList = info.ToList();
                    if (infoList.Any())
                    {
                        payload = infoList.ElementAtOrDefault(0);
                        if (payload != null)
                        {
                            var responseBase = payload;
                            if (responseBase != null)
                            {
                                isSuccess = responseBase.IsSuccess;
                                errCode = responseBase.ErrCode;
                                error = responseBase.Error ?? "";

                                if (!string.IsNullOrEmpty(errCode) && !string.IsNullOrEmpty(error))
                                {
                                    errAsString = error + " (" + errCode + ")";
                                }
                                else if (!string.IsNullOrEmpty(errCode))
                                {
                                    errAsString = Resources.UnknownError + ": " + errCode;
                                }
                                else
                                {
                                    errAsString = Resources.UnknownError;
                                }

                                // As in the bulk variant, the blank code is replaced only after
                                // the message text is built.
                                if (string.IsNullOrWhiteSpace(errCode))
                                {
                                    errCode = "UNKNOWN";
                                }
                            }

                        }
                    }
                }

                if (isSuccess == false)
                {
                    _logger.Error("JAS operation failed due to ERROR {0}.", errCode);
                    this.TryToTrackWebRequestError("WebRequestJASErrorResponse", webRequest != null && !string.IsNullOrEmpty(webRequest.RetryUrl) ? webRequest.RetryUrl.StripUrlParameters() : "", errCode);
                }
                // Flushes NLog so the failure entries above reach their targets before the
                // handlers run.
                if (immediatelyDumpPasLog)
                {
                    NLog.LogManager.Flush();
                }

                if (postDeserializationHandler != null)
                {
                    // payload is still default(T) when nothing was parsed, which is null for
                    // reference types.
                    postDeserializationHandler.Invoke(isSuccess, errAsString, payload);
                }

                if (callback != null)
                {
                    callback.Invoke(isSuccess, errAsString);
                }
	            return true;
	        }, needsSyncMessages: needsSyncMessages);

	        // JasRequest may return no state, so the main-thread flag is set only when a state
	        // exists; it is written after the request has been issued.
	        if (webRequestState != null)
	        {
	            webRequestState.NeadsMainThread = useMainThread;
	        }
	    }

        /// <summary>
        /// The number of spam emails in the inbox.
        /// </summary>
        public int SpamCount 
        {
            get
            {
                // With JWS the count is the spam folder's total, and 0 when that folder is not
                // found; otherwise the value is the stored spamCount field.
                if (JwsSupport.UseJwsApi())
                {
                    return JwsSupport.Instance.GetFolder(JwsSupport.Instance.SPAM_FOLDER)?.total ?? 0;
                }
                else
                {
                    return this.spamCount;
                }
            }
        }

        public void SpamCountChanged()
        {
            // SpamCount is computed, so code that changes the underlying count must call this to
            // notify bindings.
            OnPropertyChanged(() => this.SpamCount);
        }

        public void KillRefreshTimer()
        {
            // The timer is stopped and disposed under the lock and the field set to null, so the
            // next RestartRefreshTimer builds a new timer and subscribes its handler again.
            lock (this._refreshTimerLock)
            {
                if (this._refreshTimer != null)
                {
                    this._refreshTimer.Stop();
                    this._refreshTimer.Dispose();
                }

                this._refreshTimer = null;
            }
        }

        /// <summary>
        /// Unrestricted manipulation of the refresh rate. Needed to unrestrict on certain sequences after mail operations.
        /// </summary>
        /// <param name="refreshRate"></param>
        private void ChangeRefreshTimer(int refreshRate, bool decreaseAllowed = true)
        {
            // Raising the divisor, which slows refreshes, is always applied. Lowering it is
            // applied only when the throttle cooldown has passed and decreaseAllowed is true; for
            // example, divisor 8 with a future cooldown and a request for 1 is denied and logged.
            // With decreaseAllowed false, a call can only raise the divisor or keep it.
            lock(this._refreshTimerLock)
            { 
                if (this._timerEventsPerUpdate > refreshRate)
                {
                    var currentThrottleTest = this._refreshThrottleCooldown < DateTime.Now;

                    if (currentThrottleTest && decreaseAllowed)
                    {
                        this._timerEventsPerUpdate = refreshRate;
                    }
                    else
                    {
                        _logger.Info("TimerEventsPerUpdate ChangeRefreshTimer - the decrease to: {0} is denied!,  decreaseAllowed: {1},  throttlingTimedOut: {2}",
                            refreshRate, decreaseAllowed, currentThrottleTest);
                    }
                }
                else
                {
                    this._timerEventsPerUpdate = refreshRate;
                }
            }
        }

        public void MailboxOpenedRefreshRate()
        {
            // Divisor 1 refreshes on every tick, but the cooldown rule in ChangeRefreshTimer can
            // still deny the decrease.
            this.ChangeRefreshTimer(1);
        }

        /// <summary>
        /// Doubles the divisor up to SLOWEST_IDLE_EVENTS_PER_UPDATE and resets the cooldown every
        /// time, even when the divisor is already at the cap; it returns true only when the divisor
        /// actually grew.
        /// </summary>
        public bool SlowRefreshRate()
        {
            var rateWasChanged = false;
            lock (this._refreshTimerLock)
            {
                var prevTimerEventsPerUpdate = this._timerEventsPerUpdate;

                this._timerEventsPerUpdate = this._timerEventsPerUpdate << 1;
                if (SLOWEST_IDLE_EVENTS_PER_UPDATE < this._timerEventsPerUpdate)
                {
                    this._timerEventsPerUpdate = SLOWEST_IDLE_EVENTS_PER_UPDATE;
                }

                // The cooldown below is 4.5 update periods: with _refreshMs 60000 and a divisor of
                // 4 it is (60000*4*9)>>1 = 1,080,000 ms, or 18 minutes.
                _logger.Info("TimerEventsPerUpdate SlowRefreshRate - _timerEventsPerUpdate set to:{0}", this._timerEventsPerUpdate);
                // Throttle for 4.5 times the current update period.
                this._refreshThrottleCooldown = DateTime.Now.AddMilliseconds((this._refreshMs * this._timerEventsPerUpdate * 9) >> 1);

                if (prevTimerEventsPerUpdate < this._timerEventsPerUpdate)
                {
                    rateWasChanged = true;

                    // GetRefreshInterval also calls AdjustTimerRestriction, which takes the same
                    // lock again; that works because C# locks are reentrant on one thread. Since
                    // the cooldown was just moved into the future, that call only logs that the
                    // restriction stays on.
                    var currentIntervalMS = GetRefreshInterval();

                    // Reports the effective period in seconds: divisor 2 at 60000 ms is "From: 120
                    // sec", and after doubling it is "To: 240 sec".
                    Metrics.Instance.TrackDiagnostic("Mail_Jws_RateLimitThrottling", new Dictionary<string, string>
                    {
                        {"c_str1", string.Format("From: {0} sec", (prevTimerEventsPerUpdate*currentIntervalMS)/1000)},
                        {"c_str2", string.Format("To: {0} sec", (this._timerEventsPerUpdate*currentIntervalMS)/1000)}
                    });
                }
            }

            return rateWasChanged;
        }

        public long GetRefreshMs()
        {
            return this._refreshMs;
        }

        /// <summary>
        /// Finds out how long the mail refresh interval is.
        /// </summary>
        /// <returns>The mail refresh interval in ms.</returns>
        public long GetRefreshInterval()
        {
            // The timer interval is always _refreshMs, and slowing is done through the divisor.
            // The AdjustTimerRestriction call is a side effect that may lower the divisor once the
            // cooldown has expired, so each timer restart reconsiders throttling.
            var waitMs = this._refreshMs;

            this.AdjustTimerRestriction(DateTime.Now);
            return waitMs;
        }

        /// <summary>
        /// Set the refresh interval back to normal and restart refresh so we don't miss our current refresh cycle.
        /// </summary>
        private void ReturnToNormalRefreshInterval()
        {
            // The divisor is recomputed first so the restart works from the current idle and
            // mailbox state; a lower divisor can still be denied while a cooldown is active.
            this.ChangeRefreshTimer(this.GetTimerScale());
            this.RestartRefreshTimer();
        }

        /// <summary>
        /// Restart the refresh timer if it is not running.
        /// </summary>
        public void RestartRefreshTimerIfNeeded()
        {
            lock (this._refreshTimerLock)
            {
                // A timer that exists but is disabled counts as not running.
                if (this._refreshTimer == null || !this._refreshTimer.Enabled)
                {
                    _logger.Warn("MailList - RestartRefreshTimerIfNeeded - calling RestartRefreshTimer.");
                    this.RestartRefreshTimer();
                }
                else
                {
                    _logger.Warn("MailList - RestartRefreshTimerIfNeeded - the mail refresh timer is already running.");
                }
            }
        }

        /// <summary>
        /// Restart the timer for the periodic refresh of the mail list.
        /// </summary>
        public void RestartRefreshTimer()
        {
            lock (this._refreshTimerLock)
            {
                // Reading the interval also runs AdjustTimerRestriction before the timer is reset.
                var intervalMs = this.GetRefreshInterval();

                if (this._refreshTimer != null) 
                {
                    // Stopping and restarting an existing timer restarts its countdown from the
                    // new interval. The Elapsed handler is attached only when the timer is
                    // created, so reuse never adds a second subscription.
                    this._refreshTimer.Stop();
                    this._refreshTimer.Interval = intervalMs;
                    _logger.Info(string.Format("MailList - Mail Refresh Interval adjusted to {0} ms.", intervalMs));
                }
                else
                {
                    this._refreshTimer = new System.Timers.Timer(intervalMs);
                    this._refreshTimer.Elapsed += this.OnTimedMailboxRefresh;
                    _logger.Warn(string.Format("MailList - Mail Refresh Interval started for {0} ms.", intervalMs));
                }

                // AutoReset keeps the timer firing every interval until it is stopped or killed.
                this._refreshTimer.AutoReset = true;
                this._refreshTimer.Start();
            }
        }

        /// <summary>
        /// The arguments are ignored; the (message, request) to bool signature matches JasRefresh.
        /// It always returns true.
        /// </summary>
        public bool RestartTimers(StreamOrString message = null, WebRequestState request = null)
        {
            this.ReturnToNormalRefreshInterval();
            return true;
        }

        #region lockout

        /// <summary>
        /// Records the start of a GetMessageList for the current folder, or for an unspecified
        /// folder, and ignores requests for any other folder. adjustmentInMs shifts the stamp, so
        /// +5000 moves the lockout window 5 seconds later. An empty folder is stored as given, and
        /// FolderChangeSinceGetMessageList treats that as no folder recorded.
        /// </summary>
        public void SetLastGetMessageListStart(string folder = null, long adjustmentInMs = 0)
        {
            if (string.IsNullOrEmpty(folder) || folder == GetFolderWithDefault())
            {
                this._lastGetMessageListFolder = folder;
                this._lastGetMessageListReturn = DateTime.Now;

                if (adjustmentInMs != 0)
                {
                    this._lastGetMessageListReturn += TimeSpan.FromMilliseconds(adjustmentInMs);
                }

                if (!string.IsNullOrEmpty(folder))
                {
                    // Marks the folder in the pref cache under a per-folder key whenever a named
                    // folder is recorded.
                    PrefCache.Instance.SetPref("Jws.Folder.Cached." + folder, 3L);
                }
            }
        }

        public void ResetLastGetMessageTime()
        {
            // With DateTime.MinValue as the stamp, any wait check in
            // CheckWaitTimeForGetMessageList passes, which lifts the lockout.
            this._lastGetMessageListFolder = "";
            this._lastGetMessageListReturn = DateTime.MinValue;
        }

        public void SetLastGetMessageListComplete(string folder)
        {
            // The lockout is cleared only when the completed folder is the one that set it, so a
            // late completion for an earlier folder leaves a newer lockout in place.
            if (this._lastGetMessageListFolder == folder)
            {
                this.ResetLastGetMessageTime();
            }
        }

        /// <summary>
        /// Let syncMessages co-exist with a boss folder change
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public bool FolderChangeSinceGetMessageList(string folder = null)
        {
            if (folder == null)
            {
                folder = this.GetFolderWithDefault();
            }
            // Returns false whenever no lockout folder is recorded, even if a folder is passed in.
            return !String.IsNullOrEmpty(this._lastGetMessageListFolder) && folder != this._lastGetMessageListFolder;
        }

        /// <summary>
        /// Whether the current folder has been loaded.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private bool IsFolderLoaded(string folder = null)
        {
            if (folder == null)
            {
                folder = this.GetFolderWithDefault();
            }
            // A non-empty pref under FolderIsLoaded plus the folder path from GetFolderWithDefault
            // counts as loaded.
            return !String.IsNullOrEmpty(PrefCache.Instance.GetPref(FolderIsLoaded + this.GetFolderWithDefault(), ""));
        }

        private bool CheckWaitTimeForGetMessageList(string folder, long waitDelta = -1)
        {
            // A waitDelta of zero or less means no wait. When the folder is not loaded, the check
            // instead waits _maxGetMessageListWait. For example, with waitDelta 60000 and a start
            // stamp at 10:00:00, the check passes from 10:01:00.
            bool timedOut = (waitDelta <= 0);

            if (!this.IsFolderLoaded())
            {
                timedOut = false;
                waitDelta = this._maxGetMessageListWait;
            }

            return timedOut || (this._lastGetMessageListReturn.AddMilliseconds(waitDelta) <= DateTime.Now);
        }

        public bool CheckSyncMessageTimeSinceLastGetMessageList(string folder = null)
        {
            // A sync is allowed when the folder has changed since the last GetMessageList, or when
            // one refresh period (_refreshMs) has passed since it started.
            return (this.FolderChangeSinceGetMessageList(folder) ||
                this.CheckWaitTimeForGetMessageList(this.GetFolderWithDefault(), this._refreshMs));
        }
        #endregion lockout


        /// <summary>
        /// The CYVINIX sends out a message when no user input is received for 30 seconds
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CyvinixIsIdle(object sender, EventArgs e)
        {
            // A static handler that works through Instance. decreaseAllowed is false, so going
            // idle can only raise the divisor and never speeds up refreshes.
            Instance._cyvinixIdle = true;
            Instance.ChangeRefreshTimer(IDLE_EVENTS_PER_UPDATE, false);

        }

        public void SetActive(bool isActive)
        {
            // Deactivation applies the idle divisor right away. Reactivation changes nothing here;
            // GetTimerScale picks up the new state on the next restart or AdjustTimerRestriction.
            _cyvinixIsActivated = isActive;

            if (!isActive)
            {
                Instance.ChangeRefreshTimer(IDLE_EVENTS_PER_UPDATE, false);
            }
        }

        /// <summary>
        /// Confirm the idle state using Windows API
        /// </summary>
        /// <returns></returns>
        private bool RecheckIdle()
        {
            // If the user has been idle for 30 seconds, reduce refresh rate for mailbox updates.
            if (_cyvinixIdle)
            {
                // The flag is rechecked only while it is set. Once IsIdle(30000) returns false,
                // the flag stays cleared until CyvinixIsIdle sets it again.
                _cyvinixIdle = Win32API.IsIdle(30000);
            }

            return _cyvinixIdle;
        }

        /// <summary>
        /// Find out how many events to wait before the next mailbox event
        /// </summary>
        /// <returns>The number of events to wait before the next mailbox event.</returns>
        private int GetTimerScale(bool logMessages = true)
        {
            // The first matching state wins, in this order: idle, deactivated, mailbox window
            // closed, and mailbox open with divisor 1.
            int eventsPerUpdate;

            if (RecheckIdle())
            {
                eventsPerUpdate = IDLE_EVENTS_PER_UPDATE;

                if (logMessages)
                {
                    _logger.Info("TimerEventsPerUpdate GetTimerScale - CYVINIX is idle, timer scale requested: {0}, IDLE_EVENTS_PER_UPDATE", eventsPerUpdate);
                }
            }
            else if (!this._cyvinixIsActivated)
            {
                eventsPerUpdate = DEACTIVATED_EVENTS_PER_UPDATE;
                if (logMessages)
                {
                    _logger.Info("TimerEventsPerUpdate GetTimerScale - CYVINIX is deactivated, timer scale requested: {0}, DEACTIVATED_EVENTS_PER_UPDATE", eventsPerUpdate);
                }
            }
            else if (!this.HasMailboxWindow())
            {
                eventsPerUpdate = MAILBOX_CLOSED_EVENTS_PER_UPDATE;
                if (logMessages)
                {
                    _logger.Info("TimerEventsPerUpdate GetTimerScale - MailBox is closed, timer scale requested: {0} - MAILBOX_CLOSED_EVENTS_PER_UPDATE", eventsPerUpdate);
                }
            }
            else
            {
                eventsPerUpdate = 1;
                if (logMessages)
                {
                    _logger.Info("TimerEventsPerUpdate GetTimerScale - MailBox is open, timer scale requested: {0}", eventsPerUpdate);
                }
            }

            return eventsPerUpdate;
        }

        private void AdjustTimerRestriction(DateTime current)
        {
            // MinValue means no throttle is active, so the divisor goes straight to the current
            // scale. ChangeRefreshTimer allows the decrease because MinValue is earlier than now.
            if (DateTime.MinValue == this._refreshThrottleCooldown)
            {
                this.ChangeRefreshTimer(this.GetTimerScale());
                return;
            }

            lock (this._refreshTimerLock)
            {
                // First, see if we need to lift our restriction
                if (this._refreshThrottleCooldown <= current)
                {
                    // false suppresses GetTimerScale's logging, since this runs on every timer
                    // tick.
                    var restriction = this.GetTimerScale(false);
                    
                    // Check to see if we need to change our refreshRate
                    if (this._timerEventsPerUpdate > restriction)
                    {
                        // Lowers the divisor by one halving per expired cooldown instead of
                        // jumping to the target: divisor 16 with target 1 becomes 8 with a new
                        // cooldown of 36 periods, and so on until it reaches 1, when the cooldown
                        // is cleared. A target above the divisor is not applied here.
                        this._timerEventsPerUpdate = Math.Max(this._timerEventsPerUpdate >> 1, restriction);
                        _logger.Info("TimerEventsPerUpdate AdjustTimerRestriction - restriction timeout - _timerEventsPerUpdate set to:{0}", this._timerEventsPerUpdate);
                        // We need this only if we didn't unrestrict to minimum
                        if (this._timerEventsPerUpdate > restriction)
                        {
                            this._refreshThrottleCooldown = current.AddMilliseconds((this._refreshMs * this._timerEventsPerUpdate * 9) >> 1);
                        }
                        else
                        {
                            this._refreshThrottleCooldown = DateTime.MinValue;
                        }
                    }
                }
                else
                {
                    _logger.Info("TimerEventsPerUpdate AdjustTimerRestriction - restriction on - _timerEventsPerUpdate remains at:{0}", this._timerEventsPerUpdate);
                }
            }
        }

        private int ResetEventsPerUpdate()
        {
            // -1 makes the next tick's pre-increment give 0, and 0 modulo any divisor is 0, so
            // that tick refreshes. Clearing the cooldown then lets the divisor drop straight to
            // the current scale.
            this._refreshCount = -1;
            lock (this._refreshTimerLock)
            {
                this._refreshThrottleCooldown = DateTime.MinValue;
                this.AdjustTimerRestriction(DateTime.Now);
            }
            return this._timerEventsPerUpdate;
        }

        /// <summary>
        /// Refresh the latest folder
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedMailboxRefresh(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                var current = DateTime.Now;
                // Figure out if its time for a refresh
                if ((++this._refreshCount % this._timerEventsPerUpdate) == 0)
                {
                    _logger.Info("Timed Mail Refresh At: {0}:{1}", current.Minute, current.Second);
                    if (JwsSupport.UseJwsApi())
                    {
                        // The JWS cache receives the counter and divisor along with the refresh
                        // call.
                        JwsSupport.Instance.MessageCache.Refresh(this._refreshCount, this._timerEventsPerUpdate);                    
                    }
                    else
                    {
                        // JAS refreshes are skipped while the request queue reports its special
                        // request state.
                        if (!this._requestQueue.CheckQueSepecialRequestState())
                        {
                            // Lockout gate: a recent GetMessageList for the same folder suppresses
                            // this sync.
                            if (this.CheckSyncMessageTimeSinceLastGetMessageList())
                            {
                                this.JasRefresh(null, null);
                            }
                            else
                            {
                                _logger.Warn("OnTimedMailboxRefresh SyncMessage skipped because GetMessageList returned {0} ms ago.", (DateTime.Now - this._lastGetMessageListReturn).TotalMilliseconds);
                            }
                        }
                    }
                }
                // Runs on every tick, due or not, so an expired cooldown is lifted promptly.
                this.AdjustTimerRestriction(current);
            }
            catch (Exception ex)
            {
                // Errors are logged here and the timer keeps firing, because AutoReset is set.
                _logger.Error(ex, "Exception while running mailbox refresh timer.");
            }

            return;
        }


        /// <summary>
        /// Whether there is a shared or a folder specific atag.
        /// </summary>
        /// <returns>True if an atag is stored.</returns>
        private bool HasAtagOrOldStyleAtag(string folder)
        {
            // True when either the shared atag pref or the folder-specific pref is non-empty.
            return !String.IsNullOrEmpty(PrefCache.Instance.GetPref(SHARED_ATAG, "")) ||
                !String.IsNullOrEmpty(PrefCache.Instance.GetPref(AtagPrefix + folder, ""));
        }


        /// <summary>
        /// General jas mail refresh
        /// </summary>
        /// <param name="message"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public bool JasRefresh(StreamOrString message, WebRequestState request)
        {
            // Resets the divisor and restarts the timer first, which also restarts the countdown.
            // Local and blank folders are replaced by the inbox JAS type below, because only
            // server folders can be synced.
            _logger.Info("Mail Refresh on JAS - called.");
            this.ReturnToNormalRefreshInterval();
            GetMessagesRequest getMessagesRequest = null;
            var mailboxOpen = this.HasMailboxWindow();
            var currentFolder = this.CurrentFolder;

            if (FolderIsLocal(currentFolder))
            {
                currentFolder = MailFolderType.Inbox.GetJasType();
            }

            if (string.IsNullOrWhiteSpace(currentFolder))
            {
                currentFolder = MailFolderType.Inbox.GetJasType();
            }

            // A request is built only when the mailbox is open or the folder list is already
            // loaded, and it is sent only when the mailbox is open or an atag is stored. For
            // example, with the mailbox closed, the list loaded and no atag, nothing is sent and
            // the fallback runs.
            if (mailboxOpen || !this._needsFullFolderList)
            {
                getMessagesRequest = new GetMessagesRequest(currentFolder, GetMessagesRequest.SortType.Received, SortDirection.Descending);
            }

            if (getMessagesRequest != null && (mailboxOpen || this.HasAtagOrOldStyleAtag(currentFolder)))
            {
                _logger.Info("Mail Refresh on JAS - syncMessages to the inbox.");
                // The reply goes through UpdateEmailHandler with ReadEmailListStreamToOld as its
                // reader. Setting _inboxRefreshStarted switches later fallbacks to a plain
                // folder-list request.
                getMessagesRequest.JasRequest(EmailModel.AutomaticFlag, this.UpdateEmailHandler((dataStream, returnState) => this.ReadEmailListStreamToOld(dataStream, returnState)));
                this._inboxRefreshStarted = true;
            }
            else
            {
                _logger.Info("Mail Refresh on JAS - cannot run syncMessages on inbox. Mail List is: {0}.", mailboxOpen ? "open" : "closed");

                // Until a sync has been started, the fallback tries CurrentFolderRefresh and
                // requests the folder list only when it returns false; after that, the folder list
                // is requested directly.
                if (!_inboxRefreshStarted)
                {
                    // On the JAS path CurrentFolderRefresh calls JasRefresh again, which can come
                    // back here. The flag stops that from looping, and finally clears it even when
                    // an exception is thrown.
                    if (!this._currentFolderFallbackActive)
                    {
                        this._currentFolderFallbackActive = true;
                        try
                        {
                            if (!CurrentFolderRefresh())
                            {
                                this.RequestRemoteMailFolders(true);
                            }
                        }
                        finally
                        {
                            this._currentFolderFallbackActive = false;
                        }
                    }
                }
                else
                {
                    RequestRemoteMailFolders(true);
                }
            }
            return true;
        }


        //refresh the current folder; return true if the mailbox is open on a folder.
        public bool CurrentFolderRefresh()
        {
            // Searches the folder tree, including nested SubFolders, for a non-local folder whose
            // Path equals CurrentFolder. With JWS, the cache is reloaded only when the folder has
            // an id; with JAS, the loaded pref is removed and JasRefresh runs. It returns true
            // only when the mailbox window is open and CurrentFolder is non-empty, whether or not
            // a server refresh ran.
            bool needsRefresh = false;
            MailFolderBase currentFolder = null;

            if (!string.IsNullOrWhiteSpace(CurrentFolder))
            {
                currentFolder = AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.IsLocal == false && f.Path == CurrentFolder);
            }

            if (currentFolder != null)
            {
                if (JwsSupport.UseJwsApi())
                {
                    needsRefresh = !string.IsNullOrEmpty(currentFolder.Id);

                    if (needsRefresh)
                    {
                        JwsSupport.Instance.MessageCache.ReloadCache(currentFolder.Id);
                    }
                }
                else
                {
                    needsRefresh = true;
                    // reset FolderIsLoaded to force new items to display in mailbox
                    PrefCache.Instance.DeletePref(FolderIsLoaded + CurrentFolder);
                    _logger.Info(string.Format("GetMessageList - CurrentFolderRefresh - host folder selected, pref EMAIL.Loaded.[folder path] removed, and JasRefresh(null, null); started."));
                    JasRefresh(null, null);
                }
            }

            if (HasMailboxWindow() && !string.IsNullOrEmpty(CurrentFolder))
            {
                // Local folders, unmatched paths and JWS folders without an id are refreshed
                // through _selectAndUpdateLocalFolder instead.
                if(!needsRefresh)
                {
                    _logger.Info(string.Format("CurrentFolderRefresh - local folder selected, so the starting _selectAndUpdateLocalFolder."));
                    this._selectAndUpdateLocalFolder(CurrentFolder);
                }
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Show a generic network error to user.
        /// </summary>
        /// <param name="baseError">ResourceString</param>
        public void ShowNetworkError(string baseError)
        {
            // Resource names are built by suffixing, so baseError "X" looks up "XTitle" and
            // "XMessage".
            DialogHandler.ShowMessage(Resources.ResourceManager.GetString(baseError + "Title"), Resources.ResourceManager.GetString(baseError + "Message"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Uses the JAS error code when there is one. Otherwise it reports the HTTP status when the
        /// exception status is 0 (Success) or UnknownError, and the exception status name in any
        /// other case; a timeout, for example, gives "WebExceptionStatus_Timeout".
        /// </summary>
        private string GetErrorReason(WebRequestState request, JasError err = null)
        {
            if (err == null || string.IsNullOrWhiteSpace(err.errCode))
            {
                if (request.ExceptionStatus == 0 || request.ExceptionStatus == WebExceptionStatus.UnknownError)
                {
                    return "HTTPStatus_" + request.StatusCode;
                }
                return "WebExceptionStatus_" + request.ExceptionStatus;
            }

            return err.errCode;
        }

        /// <summary>
        /// Sends the path in c_str1 and the reason in c_str2, then raises BeaconFired with the
        /// event name. Exceptions are caught so tracking failures do not reach the response
        /// handler.
        /// </summary>
        private void TryToTrackWebRequestError(string eventName, string path, string reason)
        {
            try
            {
                Metrics.Instance.TrackEvent(eventName, new Dictionary<string, string> { { "c_str1", path }, { "c_str2", reason } });

                if (this.BeaconFired != null)
                {
                    this.BeaconFired.Invoke(eventName);
                }
            }
            catch (Exception)
            {
                //no-op
            }
        }

        /// <summary>
        /// Same as the overload above, with the path taken from the request's retry URL and the
        /// reason from GetErrorReason.
        /// </summary>
        private void TryToTrackWebRequestError(string eventName, WebRequestState request, JasError err = null)
        {
            try
            {
                Metrics.Instance.TrackEvent(eventName, new Dictionary<string, string> { { "c_str1", request.RetryUrl.StripUrlParameters() }, { "c_str2", this.GetErrorReason(request, err) } });

                if (this.BeaconFired != null)
                {
                    this.BeaconFired.Invoke(eventName);
                }
            }
            catch (Exception)
            {
                //no-op
            }
        }

        

        /// <summary>
        /// The Retrying flag is set before scheduling, so a second call on the same state returns
        /// false, and this method retries a request at most once. DELETE retries after 1000 ms and
        /// others after jasRetryDelayMs. A testing pref turns off token renewal. The one-shot timer
        /// disposes itself when it fires, and test requests are rerun through a WebRequestChain.
        /// </summary>
        public bool RetryRequestIfPossible(WebRequestState request, bool renewToken = true)
        {
            var retryMade = false;
            if (!request.Retrying)
            {
                request.Retrying = true;

                if (renewToken && PrefCache.Instance.GetPref("testing.jasonyahoo", false, true))
                {
                    renewToken = false;
                }

                var operationTimer = new System.Timers.Timer(request.Method == "DELETE" ? 1000 : this.jasRetryDelayMs);
                operationTimer.Elapsed += delegate
                {
                    operationTimer.Dispose();
                    if (!request.IsTest)
                    {
                        if (renewToken)
                        {
                            // With renewal on, the request state is passed to re-sign-on, and the
                            // retry is not issued directly here.
                            UserAccount.Active.ResignonAccount(startMailRequestState: request, resignOnReason: UserAccount.ResignOnReason.Token_Renewal);
                        }
                        else
                        {
                            WebRequestor.Instance.RequestAsynchronous(request.RetryUrl, request);
                        }
                    }
                    else
                    {
                        WebRequestChain chain = new WebRequestChain(request);
                        chain.run();
                    }
                };
                operationTimer.AutoReset = false;
                operationTimer.Start();
                retryMade = true;
            }

            return retryMade;
        }

        private void ReUpdateFromDatabaseAfterError()
        {
            // Runs only on the JAS path, for a non-local, non-blank folder while a user is signed
            // in.
            if(JwsSupport.UseJwsApi())
            {
                return;
            }

            var folderToUpdate = this.GetFolderWithDefault();

            // Try to avoid weird database exceptions after http errors with very basic error logging
            if (!this._CurrentFolderIsLocal && !String.IsNullOrWhiteSpace(folderToUpdate) && UserAccount.Active.IsSignedIn)
            {
                Database.Instance.WithUserContext(userContext =>
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var table = userContext.GetTable<QuavaVex.Models.EmailRow>();

                    // Rows are selected by folder id when the path resolves to one, and otherwise
                    // by stored folder name; AppendUniqueOnly adds only rows not already in the
                    // list.
                    var folderId = this.EmailFolderPathToId(folderToUpdate);

                    if (!String.IsNullOrEmpty(folderId))
                    {
                        var data = table.Where(row => (row.FolderId == folderId));
                        this.CurrentFolderDataList.AppendUniqueOnly(data);
                    }
                    else
                    {
                        // search
                        var data = table.Where(row => (row.StoredFolderName == folderToUpdate));
                        this.CurrentFolderDataList.AppendUniqueOnly(data);
                    }
                });
            }
        }

        private void OnJasErrorCleanupMailboxAndShowErrorIfAppropriate(string networkErrorBaseString, WebRequestState request, bool forceUserLogout = false)
        {
            // The list is always repopulated from the database first. Automatic and test requests
            // get nothing more, so background failures stay silent.
            this.ReUpdateFromDatabaseAfterError();

            // Cannot be an automatic request, and if its logging out or refreshing you from a DB error we both have local data and are refreshing the mailbox - don't show
            // the user anything since they can technically still work with their mailbox until they restart.  Just log whats happening.
            if (!request.IsAutomaticRequest && !request.IsTest)
            {
                if (forceUserLogout)
                {
                    // Logout and the dialog run in the same UI-thread action, with the logout
                    // command first; the dialog is skipped when the request suppresses the generic
                    // mail error.
                    this.StartOnUiThread(() =>
                    {
                        var args = new CommandData("logout", Resources.AuthNoConnection);
                        CommandHandler.Instance.HandleCommand(args, UserAccount.SignOutReason.ForceOff);

                        if (!request.SuppressGenericMailErrorMessage)
                        {
                            this.ShowNetworkError(networkErrorBaseString);
                        }
                    });
                }
                else
                {
                    if (!request.SuppressGenericMailErrorMessage)
                    {
                        this.ShowNetworkError(networkErrorBaseString);
                    }
                }
            }
        }
    }
}
