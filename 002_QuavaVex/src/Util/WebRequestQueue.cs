/*
 * Serializes web requests by API command, using a regex to pull the command name from each request
 * URL. Supported commands go into a FIFO list in which a request starts only when it arrives
 * first; other requests run at once through WebRequestor. Next takes the finished request out and
 * starts the new head after refreshing its atag parameter from the shared pref. Each start sets
 * LastRequestTime. IsStalled flags a non-empty queue whose last start is over 1.3 timeouts old,
 * and CheckQueSepecialRequestState restarts such a queue.
 */
using QuavaVex.Jws;
using QuavaVex.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace QuavaVex.Util
{
    public class WebRequestQueue
    {
        private static Logger _logger = LogManager.GetLogger(nameof(WebRequestQueue));
        /// <summary>
        /// Group 1 of a match is taken as the command name; a URL with no match yields an empty
        /// command.
        /// </summary>
        private Regex _findApiCommand;
        private HashSet<string> _supportedCommands;
        /// <summary>
        /// The first specialParameters commands from the constructor; their requests get
        /// ManagingQueueFlags -1, and all others get 1.
        /// </summary>
        private HashSet<string> _specialCommands;


        /// <summary>
        /// Pending requests in arrival order, with the head being the one last started; the list is
        /// also the lock for the queue and for the timeout value.
        /// </summary>
        private List<WebRequestState> _queuedRequests = new List<WebRequestState>(32);
        /// <summary>
        /// Group 1 holds the URL-encoded "atag": prefix and group 2 the value up to the next
        /// encoded quote, so in %22atag%22%3A%22old%22 the value old is what gets replaced.
        /// </summary>
        private static Regex _replaceAtag = new Regex("(%22atag%22%3A%22)(.*?)(?=%22)",RegexOptions.Compiled);

        public DateTime LastRequestTime
        {
            // it seems that this is the recommended way to handle gets and sets of a shared DateTime
            get
            {
                lock (_lastRequestTimeLock)
                {
                    return _lastRequestTime;
                }
            }

            set
            {
                lock (_lastRequestTimeLock)
                {
                    _lastRequestTime = value;
                }
            }
        }
        public void SetLastRequestTime()
        {
            // This is a helper for "LastRequestTime = DateTime.Now" - avoid mistakes!
            LastRequestTime = DateTime.Now;
        }
        private object _lastRequestTimeLock = new object();
        private DateTime _lastRequestTime = DateTime.MinValue;

        public WebRequestQueue(Regex findApi, int specialParameters = 0, params string[] supportedCommands)
        {
            _findApiCommand = findApi;
            _supportedCommands = new HashSet<string>(supportedCommands);
            // Take keeps the first N names: commands ("a","b","c") with specialParameters 2 make
            // "a" and "b" special, and 0 makes none special.
            _specialCommands = new HashSet<string>(supportedCommands.Take(specialParameters)); 
        }

        public bool EnqueueOnly(WebRequestState request)
        {
            // A flag of 0 means not yet classified; EnqueueOrRun sets the flag itself, so this
            // applies only to requests enqueued directly.
            if (0 == request.ManagingQueueFlags)
            {
                var match = _findApiCommand.Match(request.RetryUrl);
                var commandName = (match.Success && 2 <= match.Groups.Count) ? match.Groups[1].Value : "";
                request.ManagingQueueFlags = _specialCommands.Contains(commandName) ? -1 : 1;
            }
            bool activateRun = false;
            lock (_queuedRequests)
            {
                request.ManagingQueue = this;
                _queuedRequests.Add(request);
                // True only for the request that made the list non-empty, telling the caller to
                // start it; later arrivals wait for Next.
                activateRun = 1 == _queuedRequests.Count;
            }
            return activateRun;
        }

        public Task Enqueue(WebRequestState request)
        {
            Task retTask = null;
            if (EnqueueOnly(request))
            {
                // Started with the rate-limit delay and timestamped, so IsStalled measures from
                // this start.
                retTask = WebRequestor.Instance.RunQueuedRequest(request, GetRateLimitDelay(request));
                SetLastRequestTime();
            }
            return retTask;
        }

        public Task EnqueueOrRun(WebRequestState request)
        {
            Task retTask = null;
            var usesQueue = false;
            if (null != request.RetryUrl)
            {
                var match = _findApiCommand.Match(request.RetryUrl);
                var commandName = (match.Success && 2 <= match.Groups.Count) ? match.Groups[1].Value : "";
                usesQueue = _supportedCommands.Contains(commandName);
                request.ManagingQueueFlags = _specialCommands.Contains(commandName) ? -1 : 1;
            }
            if (usesQueue)
            {
                retTask = Enqueue(request);
            }
            else
            {
                // Requests with no URL or with an unsupported command skip the queue and start at
                // once with no delay.
                retTask = WebRequestor.Instance.RunQueuedRequest(request);
            }
            return retTask;
        }

        public bool HasAQueuedSpecialRequest()
        {
            lock (_queuedRequests)
            {
                // With Info logging on and JwsSupport.UseJwsApi() true, the same answer as the Any
                // below is found, and the special request's API name is also logged.
                if (_logger.IsInfoEnabled && JwsSupport.UseJwsApi())
                {
                    var logDetail = _queuedRequests.FirstOrDefault(row => -1 == row.ManagingQueueFlags);
                    if(null != logDetail)
                    {
                        _logger.Info($"JwsSupport WebRequestQueue.HasAQueuedSpecialRequest special = {logDetail.ApiName}");
                    }
                    return null != logDetail;
                }
                return _queuedRequests.Any(row => -1 == row.ManagingQueueFlags);
            }
        }

        public bool HasAQueuedRequest()
        {
            lock (_queuedRequests)
            {
                return _queuedRequests.Any();
            }
        }

        /// <summary>
        /// Stall fix
        /// De-stalls the queue.  Caller should set the WebRequestState to FAILED_TO_SEND
        /// after calling this so that the retry kick-off will not be a dupliacte
        /// </summary>
        public bool CheckQueSepecialRequestState()
        {
            var hasSpecial = HasAQueuedSpecialRequest();
            // A stalled queue is restarted through Next(null), which leaves the list unchanged and
            // runs its head again.
            if(IsStalled())
            {
                Next(null);
                _logger.Warn($"Stalled WebRequestQueue restarted.  Queue length: {_queuedRequests.Count}");
            }
            return hasSpecial;
        }


        /// <summary>
        /// Called only by WebRequestQueue contained within.  Uses the WebResquestState to set HttpMethod, Url, and headers
        /// </summary>
        /// <param name="request">Request to appy any changes</param>
        private void AdjustRequestIfNecessary(WebRequestState request)
        {
            // Adjustment needs a non-empty atag pref and a query string; otherwise the request is
            // left as it is.
            var atag = PrefCache.Instance.GetPref("SHARED.atag", "");
            if (!string.IsNullOrEmpty(atag) && !string.IsNullOrEmpty(request.RetryQueryString))
            {
                // check for change
                bool changed = false;
                bool urlChanged = false;
                request.RetryQueryString = _replaceAtag.Replace(request.RetryQueryString, (match) =>
                {
                    // Each flag records whether the last atag match held a different value; when
                    // the value is the same, the rewrite leaves the text unchanged.
                    changed = match.Groups[2].ToString() != atag;
                    return match.Groups[1].ToString() + atag;
                });
                request.RetryUrl = _replaceAtag.Replace(request.RetryUrl, (match) =>
                {
                    urlChanged = match.Groups[2].ToString() != atag;
                    return match.Groups[1].ToString() + atag;
                });
                if (changed)
                {
                    var requestUrl = request.RetryUrl;

                    // For GET an empty string replaces the query string; a new HttpWebRequest is
                    // created only when the URL changed, by the atag rewrite or by this call.
                    WebRequestor.Instance.AdjustRequestStateForData(ref requestUrl, ("GET" == request.Method) ? "" : request.RetryQueryString, request);
                    if (urlChanged || (request.RetryUrl != requestUrl))
                    {
                        request.RetryUrl = requestUrl;
                        request.Request = (HttpWebRequest)WebRequest.Create(requestUrl);
                    }
                }
            }
        }

        private int GetRateLimitDelay(WebRequestState request)
        {
            int delay = 0;
            if (JwsSupport.UseJwsApi() && JwsSupport.Instance.IsRateLimited())
            {
                var currentDispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                if (null == currentDispatcher)
                {
                    // A delay applies only under JwsSupport rate limiting, on a thread without a
                    // Dispatcher: 500 ms when DelayDelayOnThrottle is below 1, otherwise 10000 ms.
                    delay = (request.DelayDelayOnThrottle < 1) ? 500 : 10000;
                }
            }
            return delay;
        }

        public Task Next(WebRequestState completedRequest)
        {
            Task retTask = null;
            WebRequestState nextUrgentState = null;
            lock (_queuedRequests)
            {
                if (_queuedRequests.Any())
                {
                    // Normal case: the finished request is the head, so it is removed and the next
                    // entry, if any, is started.
                    if (_queuedRequests.First() == completedRequest)
                    {
                        _queuedRequests.RemoveAt(0);
                        if (0 < _queuedRequests.Count)
                        {
                            nextUrgentState = _queuedRequests.First();
                        }
                    }
                    else
                    {
                        // A finished request found deeper in the list is removed and logged
                        // without starting anything; a null request removes nothing and runs the
                        // current head again.
                        if (!_queuedRequests.Remove(completedRequest))
                        {
                            if (null == completedRequest && 0 < _queuedRequests.Count)
                            {
                                nextUrgentState = _queuedRequests.First();
                            }
                        }
                        else
                        {
                            _logger.Error($"WebRequestQueue.Next the ending request: {completedRequest} was not at the top of the queue.");
                        }
                    }
                }
            }
            if (null != nextUrgentState)
            {
                AdjustRequestIfNecessary(nextUrgentState);
                retTask = WebRequestor.Instance.RunQueuedRequest(nextUrgentState, GetRateLimitDelay(nextUrgentState));
                SetLastRequestTime();
            }
            if (null != completedRequest)
            {
                // The request is detached from this queue once handled, whether or not it was
                // found in the list.
                completedRequest.ManagingQueue = null;
            }
            return retTask;
        }

        // this function will close any HttpWebRequests opened within the passed async loop to prevent memory leaks
        // as is it will close anything not recieved from the server within the designated timeout
        private static void TimeoutCallback(object state, bool timedOut)
        {
            // Runs from the thread-pool wait; only a timeout aborts the request, and a signalled
            // handle does nothing.
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// Zero means unset, so the getter loads it from the TestConfig.WebRequestTimeout pref with
        /// a default of 61000 ms; being static, the value is shared by every queue.
        /// </summary>
        private static long _queuedWebRequestTimetout = 0;

        public long QueuedWebRequestTimeout
        {
            get
            {
                lock (_queuedRequests)
                {
                    if (0 == _queuedWebRequestTimetout)
                    {
                        _queuedWebRequestTimetout = PrefCache.Instance.GetPref<long>("TestConfig.WebRequestTimeout", DefaultQueuedMessageTimeout);
                    }
                }
                return _queuedWebRequestTimetout;
            }
            set
            {
                lock (_queuedRequests)
                {
                    _queuedWebRequestTimetout = value;
                }
            }
        }

        public const long DefaultQueuedMessageTimeout = 61000;

        /// <summary>
        /// If the requests havn't been being run for a while - make it look stalled
        /// </summary>
        /// <returns>true if the queue is stalled</returns>
        public bool IsStalled()
        {
            // With the default 61000 ms, a non-empty queue counts as stalled once its last start
            // is more than 79300 ms old.
            return LastRequestTime.AddMilliseconds(QueuedWebRequestTimeout * 1.3) < DateTime.Now
                && 0 < _queuedRequests.Count;
        }

        public void SetTimeout(WaitHandle asyncWaitHandle, Object httpWebRequest)
        {
            // Calls TimeoutCallback once after QueuedWebRequestTimeout ms unless the handle is
            // signalled first; the final true makes the registration one-shot.
            ThreadPool.RegisterWaitForSingleObject(asyncWaitHandle, TimeoutCallback, httpWebRequest, QueuedWebRequestTimeout, true);
        }

        /// <summary>
        /// empty the pending DesiredTransaction queue either of a particular user, or (if name not specified) all;
        /// until the message dispatcher gets around to it clearing them, this might still not take effect; should
        /// happen in a second or so though (soon enough that the request sender can tell that the queue has been emptied)
        /// </summary>
        /// <param name="userName"></param>
        public void UserSignout(string userName = null)
        {
            lock (_queuedRequests)
            {
                // With no name every request is dropped; with a name only that user's requests are
                // removed.
                if (string.IsNullOrEmpty(userName))
                {
                    // remove all from queue
                    _queuedRequests.Clear();
                    // setting LastRequestTime to MinValue prevents IsStalled from thinking we're stalled
                    LastRequestTime = DateTime.MinValue;
                    _logger.Warn($"WebRequestQueue UserSignout with no name.  Queue length: {_queuedRequests.Count}");
                }
                else
                {
                    // remove matching from queue
                    _queuedRequests.RemoveAll(req => req.UserName == userName);
                    // The time resets only when nothing remains, so a queue still holding another
                    // user's requests can still be judged stalled.
                    if(0 == _queuedRequests.Count)
                    {
                        LastRequestTime = DateTime.MinValue;
                    }
                }
                // Clearing the timeout makes the next read load it from the pref again.
                _queuedWebRequestTimetout = 0;
            }
        }
    }
}
