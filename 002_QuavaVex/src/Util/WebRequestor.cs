/*
 * Builds asynchronous HTTP requests through a shared singleton and lets requests be chained, so
 * that one starts only after the previous reader accepts its response. The public Get, Post and
 * RequestAsynchronous overloads first pass the url and query string through
 * AdjustRequestStateForData, which decides between a query-string GET and a body POST.
 * RequestAsynchronous then creates the HttpWebRequest, copies headers and credentials, and hands
 * the state to InternalRequestAsynchronous on the thread pool. That method chooses a multipart,
 * JSON, form-body or GET start, and the static callbacks pass completion back to the
 * WebRequestState. Host names come from preferences in InitFromPref, and GetJasUrl combines them
 * with override settings and the per-session ymreqid parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Management;
using System.Web;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using System.Text.RegularExpressions;
using QuavaVex.Models;
using NLog;
using QuavaVex.Properties;

namespace QuavaVex.Util
{
    /// <summary>
    /// One link of a request chain: either a setup delegate with its arguments, or a ready retry
    /// state, plus an optional next link that starts once this link's reader returns true.
    /// </summary>
    public class WebRequestChain
    {
        private WebRequestSetup     _setup;
        private WebRequestDataReader _reader;
        private WebRequestState     _retry;
        private string              _url;
        private string              _queryString;
        private List<Models.LocalAttachment> _fileNames;
        private WebRequestChain     _next;

        public WebRequestChain(WebRequestSetup inSetup, WebRequestDataReader inReader, string url, string queryString = "", List<Models.LocalAttachment> attachments = null, WebRequestChain inNext = null)
        {
            _setup = inSetup;
            _reader = inReader;
            _retry = null;
            _url = url;
            _queryString = queryString;
            if (attachments != null)
            {
                // The attachments are copied into a new list, so later changes to the caller's
                // list do not reach this link; a null argument leaves _fileNames null.
                _fileNames = new List<Models.LocalAttachment>(attachments);
            }
            _next = inNext;
        }

        /// <summary>
        /// For a retry link, run sends this state again to its RetryUrl, and no setup delegate or
        /// reader is stored.
        /// </summary>
        public WebRequestChain(WebRequestState retry, WebRequestChain inNext = null)
        {
            _setup = null;
            _reader = null;
            _retry = retry;
            _next = inNext;
        }

        /// <summary>
        /// The setup delegate receives this method as its reader. The real reader's result is
        /// passed through, and only a true result starts the next link.
        /// </summary>
        public bool chainWrapper(StreamOrString message, WebRequestState request)
        {
            bool result = false;
            if (_reader != null)
            {
                result = _reader(message, request);
            }
            if (result && _next != null)
            {
                _next.run();
                // The next link is dropped after it runs, so a later call on this link cannot
                // start it a second time.
                _next = null;
            }
            return result;
        }

        public void run()
        {
            // The wrapper routes the response through chainWrapper, so the reader's verdict
            // decides whether the chain moves on.
            WebRequestDataReader reader = (message, request) => chainWrapper(message, request);

            if (_retry != null)
            {
                WebRequestor.Instance.RequestAsynchronous(_retry.RetryUrl, _retry);
            }
            else if (_setup != null)
            {
                // The argument order (reader, files, url, query) matches the GetAsynchronous and
                // PostAuthAsynchronous overloads that take the handler first, so those can serve
                // as setup delegates.
                _setup(reader, _fileNames, _url, _queryString);
            }
        }
    }

    public class WebRequestor
    {
        /// <summary>
        /// When either of these is set, a cookie header is sent instead of the bearer token; the
        /// string takes precedence over the test cookie.
        /// </summary>
        public static string YahooLoginCookieString { get; set; } = null;
        public static Cookie YahooLoginTestCookie { get; set; } = null;

        private static readonly Logger _logger = LogManager.GetLogger("WebRequestor");

        /// <summary>
        /// Every multipart content type this class sets uses this boundary, so bodies written in
        /// the request-stream callback must use it too.
        /// </summary>
        public static string PostBoundary { get; private set; } = "----WebKitFormBoundarySgKXOJBHQK2IYbhXV40bUA";
        public const string UrlEncodedBody = "application/x-www-form-urlencoded";

        static WebRequestor instance = null;
        private string _mailHost = null;
        private string _jwsMailHost = null;
        private string _alvavikHost = null;
        private string _pachinkoHost = null;
        private string _userName = null;
        /// <summary>
        /// The certificate callback is installed only when the IgnoreCertErrors preference is on.
        /// Host names are loaded here and again whenever InitFromPref is called.
        /// </summary>
        private WebRequestor()
        {
            if (PrefsHandler.IgnoreCertErrors)
            {
                ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
            }
            InitFromPref();
        }

        public static WebRequestor Instance {
            get {
                if (instance == null) {
                    // Expect100Continue is turned off process-wide before the first instance
                    // exists, so POST bodies are sent without waiting for a 100 Continue reply.
                    ServicePointManager.Expect100Continue = false;
                    instance = new WebRequestor();
                }
                return instance;
            }
        }

        private static bool ValidateCertificate(
            Object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certification,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A certificate is accepted only when it is present and no SSL policy errors were
            // reported.
            return (certification != null && sslPolicyErrors == SslPolicyErrors.None);
        }


        public string MailHost
        {
            get
            {
                return _mailHost;
            }
        }
        
        public string JwsMailHost
        {
            get
            {
                return _jwsMailHost;
            }
        }

        /// <summary>
        /// This value holds until the next InitFromPref call, which reloads it from preferences.
        /// </summary>
        public void SetJwsMailHost(string newHost)
        {
            _jwsMailHost = newHost;
        }

        public string AlvavikHost
        {
            get
            {
                // A non-blank OverrideAlvavikHost wins over the preference value; InitFromPref
                // never sets it.
                if (!string.IsNullOrWhiteSpace(OverrideAlvavikHost))
                {
                    return OverrideAlvavikHost;
                }
                return _alvavikHost;
            }
        }

        public string PachinkoHost
        {
            get
            {
                return _pachinkoHost;
            }
        }

        public string FavoritesHost { get; private set; }
        public string FavoritesAppContext { get; private set; }

        /// <summary>
        /// Whenever any user logs in or changes the test host, they should call this.
        /// </summary>
        public void InitFromPref()
        {
            const string TEST_HOST = "qa.mail.portal.example";
            const string PROD_HOST = "mail.portal.example";
            const string JWS_PROD_HOST_LANRAVEX = "https://apis.mail.portal.example";
            const string JWS_PROD_HOST_YAHOO = "https://apis.mail.partner.example";

            const string ALVAVIK_PROD_HOST = "https://contacts.mail.portal.example/";
            const string PACHINKO_PROD_HOST = "https://contacts.mail.portal.example/contacts/";

            const string FAVORITES_PROD_HOST = "favorites.portal.example";
            const string FAVORITES_APPCONTEXT = "legacyfav";

            // The QA check is a lowercase substring test, so any flag string containing "-qa-"
            // selects the test host. A TestConfig.MailHost preference then overrides either
            // choice.
            string host = FeatureFlags.Instance.HasFeatureFlag("-QA-") ? TEST_HOST : PROD_HOST;

            _mailHost = PrefCache.Instance.GetPref<string>("TestConfig.MailHost", host);

            // The partner host is chosen only when an active account exists and IsLanravexMail is
            // false; a null account or true gives the portal host.
            host = UserAccount.Active?.IsLanravexMail == false ? JWS_PROD_HOST_YAHOO : JWS_PROD_HOST_LANRAVEX;
            _jwsMailHost = PrefCache.Instance.GetPref<string>("TestConfig.JwsMailHost", host);

            _alvavikHost = PrefCache.Instance.GetPref<string>("TestConfig.AlvavikHost", ALVAVIK_PROD_HOST);

            _pachinkoHost = PrefCache.Instance.GetPref<string>("TestConfig.PachinkoHost", PACHINKO_PROD_HOST);

            FavoritesHost = PrefCache.Instance.GetPref<string>("TestConfig.FavoriteHost", FAVORITES_PROD_HOST);
            FavoritesAppContext = PrefCache.Instance.GetPref<string>("TestConfig.FavoriteAppContext", FAVORITES_APPCONTEXT);

            string mailOverride = PrefCache.Instance.GetPref<string>("TestConfig.MailHostOverride", "");
            // An empty override leaves OverrideJasUrl as it was; it is not cleared.
            if (!string.IsNullOrEmpty(mailOverride))
            {
                OverrideJasUrl = mailOverride;
            }

            // The list is lowercased because GetJasUrl searches it for the lowercased action.
            MatchJasMethodBeforeOverride = PrefCache.Instance.GetPref<string>("TestConfig.MailHostOverrideSelectedMethods", "").ToLower();

            OverrideJasBase = PrefCache.Instance.GetPref<string>("TestConfig.JASBaseOveride", "");
        }
        public string OverrideJasUrl { get; set; }
        public string OverrideJasBase { get; set; }
        public string MatchJasMethodBeforeOverride { get; set; }
        public string OverrideAlvavikHost { get; set; }
        public string EncodedLANRAVEXUrl
        {
            get
            {
                return HttpUtility.UrlEncode("https://www.portal.example");
            }
        }

        public string UserName
        {
            get
            {
                return _userName;
            }

            set
            {
                // Both null and "" are stored as null.
                if (value == null || value.Length == 0)
                {
                    _userName = null;
                }
                else
                {
                    _userName = value;
                }
            }
        }

        public void InitWaolAppProtocolHandler()
        {
        }

        private void InternalRequestAsynchronous(WebRequestState state)
        {
            try
            {
                // On the first retry, the data settings are rebuilt from RetryUrl and
                // RetryQueryString, and the Retried flag stops this from happening twice.
                if (state.Retrying && !state.Retried)
                {
                    state.Retried = true;
                    string url = state.RetryUrl;
                    AdjustRequestStateForData(ref url, state.RetryQueryString, state);
                    state.RetryUrl = url;
                }

                if (state.AttachmentItems != null && state.AttachmentItems.Count > 0)
                {
                    // Multipart bodies are streamed in chunks without buffering, so no
                    // ContentLength is set; the body is written in reqCallback.
                    state.Request.SendChunked = true;
                    state.Request.AllowWriteStreamBuffering = false;
                    state.Request.ContentType = string.Format("multipart/form-data; boundary={0}", PostBoundary);
                    state.Request.BeginGetRequestStream(new AsyncCallback(reqCallback), state);
                }
                else
                {
                    // A content type ending in "json", such as "application/json", counts as JSON;
                    // a null ContentType gives false through the nullable comparison.
                    bool isJson = state.ContentType?.EndsWith("json") == true;

                    if (isJson)
                    {
                        state.Request.ContentType = state.ContentType;
                        // This test is true whenever PostBytes is non-null, including an empty
                        // array, which gives ContentLength 0.
                        if (state.PostBytes?.Length != null)
                        {
                            state.Request.ContentLength = state.PostBytes.Length;
                        }
                        else
                        {
                            _logger.Error("Got json state with a null state.PostBytes.");
                            state.Request.ContentLength = 0;
                        }
                        state.RequestStarted = DateTime.Now.Ticks;
                        state.Request.BeginGetRequestStream(new AsyncCallback(reqCallback), state);
                    }

                    else if (state.PostBytes != null && state.PostBytes.Length != 0)
                    {
                        // Any content type containing multipart/form-data is rewritten to carry
                        // PostBoundary. A null ContentType would throw here and end in the generic
                        // catch below.
                        state.Request.ContentType = state.ContentType.Contains("multipart/form-data") ?
                            string.Format("multipart/form-data; boundary={0}", PostBoundary) :
                            state.ContentType;

                        // POST
                        state.Request.ContentLength = state.PostBytes.Length;
                        state.RequestStarted = DateTime.Now.Ticks;
                        state.Request.BeginGetRequestStream(new AsyncCallback(reqCallback), state);
                    }
                    else
                    {
                        // GET
                        state.Request.ContentLength = 0;
                        state.RequestStarted = DateTime.Now.Ticks;
                        // With no body, a GET goes straight to the response phase without opening
                        // a request stream.
                        state.BeginGetResponseWithTimeoutIfNeeded();
                    }
                }
            }
            catch (WebException e)
            {
                _logger.Info(e);
                state.ExceptionStatus = e.Status;
                // A failure reported as Success is changed to UnknownError, so the handler never
                // sees a success status for a failed request.
                if (state.ExceptionStatus == WebExceptionStatus.Success)
                    state.ExceptionStatus = WebExceptionStatus.UnknownError;
                // The handler is called with a null message to report the failure.
                state.CallHandlerAndCleanup(null);
            }
            catch (Exception ex)
            {
                _logger.Info(ex);
                state.ExceptionStatus = WebExceptionStatus.UnknownError;
                state.CallHandlerAndCleanup(null);
            }
        }

        /// <summary>
        /// Runs the request on the thread pool, optionally after a delay
        /// that is cancelled along with the current JWS task.
        /// </summary>
        /// <returns>The task started.</returns>
        public Task RunQueuedRequest(WebRequestState request, int delay = 0)
        {
            Task queued = Task.Run(() =>
            {
                // The delay applies only when the JWS API is in use; otherwise the request starts
                // at once. A cancellation during or after the wait returns without sending the
                // request or calling any handler.
                if (JwsSupport.UseJwsApi() && delay > 0)
                {
                    var cancelationToken = JwsTask.GetCurrentCancelationTokenSource().Token;
                    // Only an AggregateException raised after cancellation is caught here; any
                    // other exception leaves the task faulted.
                    try { Task.Delay(delay, cancelationToken).Wait(); } catch (AggregateException) when (cancelationToken.IsCancellationRequested) { return; }
                    if (cancelationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }
                InternalRequestAsynchronous(request);
            });
            return queued;
        }

        public WebRequestState RequestAsynchronous(string url, WebRequestState state, bool startRequest = true)
        {
            try
            {
                // RetryUrl records the final url, including any query string appended for GET.
                state.RetryUrl = url;
                state.Request = (HttpWebRequest)WebRequest.Create(url);
                state.Request.Method = state.Method;

                foreach (string key in state.RequestHeaders.AllKeys)
                {
                    // HttpWebRequest rejects User-Agent through its Headers collection, so that
                    // header is set through the UserAgent property.
                    if (key == "User-Agent")
                    {
                        state.Request.UserAgent = state.RequestHeaders[key];
                    }
                    else
                    {
                        state.Request.Headers[key] = state.RequestHeaders[key];
                    }
                }

                // This check reads UserAccount.Active without a null test; if it throws, the catch
                // below reports UnknownError to the handler.
                if (!string.IsNullOrEmpty(UserAccount.Active.EncodedToken) && !state.ExcludeAuthorizationHeader)
                {
                    // On partial test accounts we may have a test cookie
                    if (YahooLoginCookieString != null)
                    {
                        state.Request.Headers.Add(HttpRequestHeader.Cookie, YahooLoginCookieString);
                    }
                    else if (YahooLoginTestCookie != null)
                    {
                        state.Request.Headers.Add(HttpRequestHeader.Cookie, YahooLoginTestCookie.Name + "=" + YahooLoginTestCookie.Value);
                    }
                    else if (url.IsDomainApprovedToReceiveAuthToken())
                    {
                        state.Request.Headers[nameof(HttpRequestHeader.Authorization)] = string.Format("Bearer {0}", UserAccount.Active.EncodedToken);
                    }
                }

                state.UserName = UserAccount.ActiveScreenname;

                // With startRequest false, the configured state is returned unsent, so the caller
                // can start it later, for example through RunQueuedRequest.
                if (startRequest)
                {
                    Task.Run(() => InternalRequestAsynchronous(state));
                }
            }
            catch (Exception e)
            {
                _logger.Info(e);
                state.ExceptionStatus = WebExceptionStatus.UnknownError;
                state.CallHandlerAndCleanup(null);
            }
            return state;
        }

        public WebRequestState AdjustRequestStateForData(
            ref string url,
            string queryString,
            WebRequestState state,
            List<Models.LocalAttachment> attachments = null
            )
        {
            // The original query string is saved before it is changed, so a retry can rebuild the
            // request data.
            state.RetryQueryString = queryString;

            if (attachments != null && attachments.Count > 0)
            {
                // Attachments force the method to POST and are added to AttachmentItems, so
                // calling this twice with the same list adds them twice.
                state.Method = "POST";
                attachments.ForEach(state.AttachmentItems.Add);
            }

            if (state.Method == "GET" && queryString != null && queryString.Length > 0)
            {
                url = string.Format("{0}{1}{2}", url, url.Contains("?") ? "&" : "?", queryString);
                queryString = null;
            }

            if (queryString != null && queryString.Length > 0)
            {
                // For methods other than GET, the query string is sent as the UTF-8 body.
                state.PostBytes = Encoding.UTF8.GetBytes(queryString);
            }
            else
            {
                state.PostBytes = null;
            }

            // Token-request and sign-out urls are matched by a case-insensitive prefix, and they
            // never get the Authorization header.
            if (url.StartsWith($"{IdentityProviderFactory.GetIdentityProvider().AuthDomain}/{IdentityProviderFactory.GetIdentityProvider().RequestTokenApi}", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith($"{IdentityProviderFactory.GetIdentityProvider().AuthDomain}/{IdentityProviderFactory.GetIdentityProvider().SignoutApi}", StringComparison.OrdinalIgnoreCase))
                    {
                state.ExcludeAuthorizationHeader = true;
            }

            return state;
        }

        public WebRequestState AdjustRequestStateForData(
            ref string url,
            string queryString,
            WebRequestDataReader responseHandler,
            string method = "POST"
            )
        {
            // This overload starts from a new state with the given handler and method.
            var state = new WebRequestState(responseHandler)
            {
                Method = method
            };
            return AdjustRequestStateForData(ref url, queryString, state);
        }

        public WebRequestState RequestAsynchronous(string url, string queryString, WebRequestState state,
            List<Models.LocalAttachment> attachments = null, bool startRequest = true)
        {
            state = AdjustRequestStateForData(ref url, queryString, state, attachments);
            return RequestAsynchronous(url, state, startRequest);
        }

        public WebRequestState PostAsynchronous(string url, string queryString, WebRequestDataReader responseHandler,
            List<Models.LocalAttachment> attachments = null, bool startRequest = true, string contentType = null)
        {
            // ContentType is set only when supplied; otherwise the state keeps its default.
            if (contentType != null)
                return RequestAsynchronous(url, queryString, new WebRequestState(responseHandler) { ContentType = contentType }, attachments, startRequest);
            return RequestAsynchronous(url, queryString, new WebRequestState(responseHandler), attachments, startRequest);
        }

        public WebRequestState GetAsynchronous(string url, string queryString, WebRequestDataReader responseHandler = null,
            bool startRequest = true)
        {
            WebRequestState state = AdjustRequestStateForData(ref url, queryString, responseHandler, "GET");
            if (responseHandler == null)
            {
                // With no handler, the state is marked as not needing the main thread.
                state.NeadsMainThread = false;
            }
            return RequestAsynchronous(url, state, startRequest);
        }

        public WebRequestState GetAsynchronous(WebRequestDataReader responseHandler, List<Models.LocalAttachment> fileNames, string url,
            string queryString)
        {
            WebRequestState state = new WebRequestState(responseHandler)
            {
                Method = "GET"
            };
            // Although the state starts as GET, a non-empty fileNames list switches it to POST.
            state = AdjustRequestStateForData(ref url, queryString, state, fileNames);
            return RequestAsynchronous(url, state);
        }

        public WebRequestState PostAuthAsynchronous(string url, string queryString, WebRequestDataReader responseHandler, List<Models.LocalAttachment> fileNames = null)
        {
            return RequestAsynchronous(url, queryString, new WebRequestState(responseHandler), fileNames);
        }

        public WebRequestState PostAuthAsynchronous(string url, WebRequestDataReader responseHandler, List<Models.LocalAttachment> fileNames = null)
        {
            return RequestAsynchronous(url, "", new WebRequestState(responseHandler), fileNames);
        }

        // expected parameters for chaining continuation by WebRequestSetups
        public WebRequestState PostAuthAsynchronous(WebRequestDataReader responseHandler, List<Models.LocalAttachment> fileNames, string url, string queryString = "")
        {
            return PostAsynchronous(url, queryString, responseHandler, fileNames);
        }

        private static void reqCallback(IAsyncResult asynchronousResult)
        {
            WebRequestState state = null;
            try
            {
                // If the cast fails, state stays null, and the handler is not called.
                state = (WebRequestState)asynchronousResult.AsyncState;
                state.reqCallback(asynchronousResult);
            }
            catch (WebException e)
            {
                _logger.Info(e);
                if (state != null)
                {
                    try
                    {
                        state.ExceptionStatus = e.Status;
                        if (state.ExceptionStatus == WebExceptionStatus.Success)
                            state.ExceptionStatus = WebExceptionStatus.UnknownError;

                        // StatusCode Unused marks that no HTTP response was received.
                        state.StatusCode = HttpStatusCode.Unused;

                        state.CallHandlerAndCleanup(null);
                    }
                    catch (Exception ex)
                    {
                        // Errors raised while reporting the failure are logged and not rethrown on
                        // the callback thread.
                        _logger.Fatal(ex);
                    }

                }
            }
        }

        public static void respCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                WebRequestState state = (WebRequestState)asynchronousResult.AsyncState;
                state.respCallback(asynchronousResult);

                // The test hook, when set, runs after every response has been handled.
                if (WebRequestState.testingPostCallbackHook != null)
                {
                    WebRequestState.testingPostCallbackHook(state);
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex);
            }
        }

        public string GetFavoritesRequestUrl(string action, params string[] parameters)
        {
            StringBuilder url = new StringBuilder();
            foreach (string p in parameters)
            {
                url.AppendFormat("&{0}", p);
            }
            return string.Format("https://{0}/efavs/oa/rpc/{1}?appContext={2}{3}", FavoritesHost, action, FavoritesAppContext, url);
        }

        static byte[] _ymreqid        = null;  //  8 bytes of hashed email address, a separator, 2 bytes of hashed time,
        static long   _ymreqidSeqNum  = 0;     //  2 bytes of sequence and two marker bytes
        static byte   _ymreqidDebugLevel = 0;  //  1 byte of debug level
        static object _ymreqidLock    = new object();
        static string _ymreqidOverride = string.Empty;

        public static void ResetYmreqid()
        {
            // Clearing the id makes the next GetYmreqidParameter call build a new one, and the
            // sequence restarts at 0.
            _ymreqid = null;
            _ymreqidSeqNum = 0;
            _ymreqidDebugLevel = (byte)PrefCache.Instance.GetPref<long>("Debug.Level.ymreqid", 0L);
        }

        public static void SetYmreqidOverride(string input)
        {
            _ymreqidOverride = input;
        }

        public static string GetYmreqidParameter(bool isFirstParameter = false, bool constantSequenceNumberForCaching = false)
        {
            // A non-blank override is returned exactly as given, with no "?" or "&" prefix, and it
            // skips the lock.
            if (!string.IsNullOrWhiteSpace(_ymreqidOverride))
            {
                return _ymreqidOverride;
            }

            lock (_ymreqidLock)
            {
                byte[] bytes;

                // The id is built once per session. Bytes 0 to 7 are the start of the MD5 of the
                // lowercased, trimmed email, byte 8 is a comma, bytes 9 and 10 come from the MD5
                // of the current ticks, and bytes 13 and 14 are fixed markers.
                if (_ymreqid == null)
                {
                    _ymreqid = new byte[16];

                    MD5 m = MD5.Create();
                    string emailAddress = EmailModel.GetActiveUserEmailAddress().ToLower().Trim();
                    bytes = m.ComputeHash(Encoding.UTF8.GetBytes(emailAddress));

                    Array.Copy(bytes, _ymreqid, 8);

                    _ymreqid[8] = (byte)',';

                    bytes = m.ComputeHash(BitConverter.GetBytes(DateTime.Now.Ticks));

                    _ymreqid[9] = bytes[0];
                    _ymreqid[10] = bytes[1];
                    _ymreqid[13] = 0x01;
                    _ymreqid[14] = 0x00;
                }

                // Caching callers always get sequence 0, so their url stays the same; other
                // callers take the next number.
                long seqNum = constantSequenceNumberForCaching ? 0 : _ymreqidSeqNum++;
                bytes = BitConverter.GetBytes(seqNum);

                // On little-endian machines, bytes[0] is the low byte, so bytes 11 and 12 hold the
                // low 16 bits high byte first. For example, sequence 258 gives 01 02, and the
                // value wraps every 65536 calls.
                _ymreqid[11] = bytes[1];
                _ymreqid[12] = bytes[0];
                _ymreqid[15] = _ymreqidDebugLevel;

                StringBuilder hex = new StringBuilder(_ymreqid.Length * 2 + 4);

                int i = 0;
                foreach (byte b in _ymreqid)
                {
                    hex.AppendFormat("{0:x2}", b);

                    i++;
                    // A dash follows bytes 4, 6, 8 and 10, so the 32 hex digits are grouped
                    // 8-4-4-4-12.
                    if ((i & 0x01) == 0 && i > 3 && i < 11)
                    {
                        hex.Append("-");
                    }
                }

                // The extra 9 characters of capacity fit the prefix "?ymreqid=" or "&ymreqid=".
                StringBuilder stuff = new StringBuilder(hex.Length + 9);
                stuff.Append(isFirstParameter ? "?" : "&");
                stuff.Append("ymreqid=");

                // Do not move this...
                stuff.Append(hex);   //  THIS MUST BE LAST

                return stuff.ToString(); 
            }
        }

        string GetJasUrl(string action)
        {
            bool fMatch = true;
            string extraMethod = "";
            // The override list holds "|action|extra|" entries. For example, with
            // "|getfolders|mail|", action "getFolders" is found, the split gives
            // ["getfolders","mail",""], and extraMethod becomes "mail".
            if (!string.IsNullOrWhiteSpace(MatchJasMethodBeforeOverride))
            {
                // '-getDefaultExpandableFolders|mail|[non->\s]*'
                // '-getDefaultExpandableFolders|mail,'

                int index = MatchJasMethodBeforeOverride.IndexOf("|" + action.ToLower() + "|");
                if (index >= 0)
                {
                    // action is in the list
                    string[] parts = MatchJasMethodBeforeOverride.Substring(index + 1).Split('|');

                    if (parts.Length > 1)
                    {
                        extraMethod = parts[1];
                    }
                }
                else
                {
                    // An action missing from a non-empty list ignores both overrides and uses the
                    // default host. An empty list applies the overrides to every action with no
                    // extra suffix.
                    fMatch = false;
                }
            }

            if (fMatch && !string.IsNullOrEmpty(OverrideJasUrl))
            {
                // The override url is returned with only the suffix appended, without the action,
                // timestamp or ymreqid.
                return OverrideJasUrl + extraMethod;
            }
            else if (fMatch && !string.IsNullOrEmpty(OverrideJasBase))
            {
                // The base is followed directly by "webmail", so OverrideJasBase needs its own
                // trailing slash.
                return string.Format(
                    "{0}webmail/rpc/v1/en-us/?a={1}&r=0.{2}&scope={3}{4}", 
                    OverrideJasBase + extraMethod, 
                    action, 
                    msTimeString(), 
                    "DWEB", 
                    GetYmreqidParameter());
            }
            else
            {
                return string.Format(
                    "https://rpc.{0}/webmail/rpc/v1/en-us/?a={1}&r=0.{2}&scope={3}{4}", 
                    MailHost, 
                    action, 
                    msTimeString(),
                    "DWEB", 
                    GetYmreqidParameter());
            }
        }

        public string JasRequestUrl(string jsonWithBrackets, out string action)
        {
            // The pattern captures the value after the first `action"` key. For example,
            // {"action":"getFolders"} gives "getFolders", and no match leaves the action empty.
            Regex actionPattern = new Regex("action\"\\s*:\\s*\"([^\"]*)");
            Match actionMatch = actionPattern.Match(jsonWithBrackets);
            action = "";
            if (actionMatch.Success)
            {
                action = actionMatch.Groups[1].Value;
            }

            return GetJasUrl(action);
        }

        public string JasRequestUrl(string jsonWithBrackets)
        {
            string action;
            return JasRequestUrl(jsonWithBrackets, out action);
        }

        /// <summary>
        /// Ticks divided by 10 gives microseconds, so the value changes from call to call.
        /// </summary>
        public static string msTimeString() { return (DateTime.Now.Ticks / 10).ToString(); }

        public static bool HasInternetConnection()
        {
            // The result comes from a connection check against the test url stored in the
            // resources.
            return Util.Win32API.InternetCheckConnection(Resources.NetworkConnectionTestUrl, 1, 0);
        }
    }
}
