/*
 * Sends JAS mail API requests and sorts their error responses, and also holds a few mailbox setup
 * helpers and the static data the partial class shares. JasRequest refuses or drops a request when
 * the JWS API is active, the user is signed out or a token refresh is pending. Otherwise it
 * registers the request, attaches HandleJasError as its response error handler, builds the URL and
 * body, and queues the request. On a response, HandleJasError sends the case to HandleSevereError
 * (forced logout), RetryAuthError (one retry, guarded by request.Retrying) or local cleanup.
 * ForceErrorOnMailApi and _accountMigratedToOath are state shared across requests.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jws;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.Email;
using QuavaVex.MailInterfaces;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using QuavaVex.Events;
using QuavaVex.Properties;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using NLog;

namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        /// <summary>
        /// Logs and tracks a failed request, then retries it at most once. A request already
        /// flagged as Retrying is not retried again: its failure goes to mailbox cleanup with the
        /// "MailError" key instead. renewToken is passed to RetryRequestIfPossible, and callers
        /// pass false when the failure is not token-related.
        /// </summary>
        public void RetryAuthError(StreamOrString message, WebRequestState request, JasError err = null, bool renewToken = true)
        {
            // The testing preference turns the whole retry path off, including its logging.
            if(PrefCache.Instance.GetPref("testing.jasonyahoo", false) == true)
                return;

            // Second failure of a retried request: the message names JAS errors and plain HTTP
            // failures apart, but both end in the same cleanup.
            if (request.Retrying == true)
            {
                if (err != null)
                {
                    LogFatal("JAS Auth error on a JAS request retry.\n {0}", message.GetString());
                    TryToTrackWebRequestError("WebRequestErrorOnRetry", request, err);
                }
                else
                {
                    LogError("HttpWebRequest error on a JAS request retry.\nHttpStatusCode: {0}\nWebExceptionStatus: {1}\nRequest: {2}\nReturned: {3}", (int)request.StatusCode, (int)request.ExceptionStatus, request.RetryUrl, message.GetString());
                    TryToTrackWebRequestError("WebRequestErrorOnRetry", request, err);
                }
                OnJasErrorCleanupMailboxAndShowErrorIfAppropriate("MailError", request, false);
                return;
            }

            // If we do not force retry, we can at least pass an error message to the requestor
            if (err != null)
            {
                LogFatal("JAS Auth error.  This error will attempt a retry.\n {0}", message.GetString());
                TryToTrackWebRequestError("WebRequestWillRetry", request, err);
            }
            else
            {
                LogError("HttpWebRequest error on a JAS request.  This error will {0}attempt a retry. \nHttpStatusCode: {1} \nWebExceptionStatus: {2} ({3}) \nRequest: {4} \nReturned: {5}",
                    request.IsAutomaticRequest ? "NOT " : "",
                    (int)request.StatusCode, (int)request.ExceptionStatus, request.ExceptionStatus, request.RetryUrl, message.GetString());
                TryToTrackWebRequestError("WebRequestWillRetry", request, err);
            }
            if (!request.IsAutomaticRequest || "ERR401".Equals(err?.errCode))
            {
                RetryRequestIfPossible(request, renewToken);
            }
        }

        /// <summary>
        /// Logs a failure that cannot be recovered from and hands it to cleanup with showError true
        /// under the "NetworkError" key. It is reached both for HTTP failures without connectivity
        /// and for hard JAS auth error codes.
        /// </summary>
        public void HandleSevereError(StreamOrString message, WebRequestState request, JasError err = null)
        {
            // One of the easiest to reproduce causes of these errors is sleep and network loss.
        
            if (err != null)
            {
                LogFatal("Severe JAS Auth error.\n{0}", message.GetString());
                TryToTrackWebRequestError("WebRequestSevereError", request, err);
            }
            else
            {
                LogFatal("Severe HttpWebRequest error on a JAS request unable to continue; forcing logout.\nHttpStatusCode: {0}\nWebExceptionStatus: {1}\nRequest: {2}\nReturned: {3}", (int)request.StatusCode, (int)request.ExceptionStatus, request.RetryUrl, message.GetString());
                TryToTrackWebRequestError("WebRequestSevereError", request, err);
            }
            OnJasErrorCleanupMailboxAndShowErrorIfAppropriate("NetworkError", request, true);
        }

        /// <summary>
        /// Debug hook: when set to an action name, the next response for a URL containing
        /// "a=&lt;name&gt;" is treated as a JAS failure. It is cleared after one use.
        /// </summary>
        public string ForceErrorOnMailApi { get; set; }

        /// <summary>
        /// Response error handler that JasRequest attaches to every request unless skipErrorHandler
        /// is set. It returns true when the response needs no further error handling: a clean
        /// response, a not-found error or a sync failure it fixed itself. It returns false when
        /// request is null or when it applied error handling. For example, a 200 response whose
        /// short body is [{"isSuccess":false,"errCode":"ERR401"}] may go through RetryAuthError if
        /// that code is in retryableJASAuthErrors, and the method then returns false.
        /// </summary>
        public bool HandleJasError(StreamOrString message, WebRequestState request)
        {
            bool applyErrors = false;
            if (request == null)
                return false;

            bool mailRequestFake500 = false;
            // The forced failure only works while the debug menu preference is on, and the action
            // name is compared case-insensitively.
            if (!string.IsNullOrEmpty(ForceErrorOnMailApi))
            {
                // mail api debug feature gated by debug menu
                if (PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, true))
                {
                    mailRequestFake500 = (request != null)
                        && (request.RetryQueryString != null)
                        && (request.RetryUrl.ToLower().Contains("a=" + ForceErrorOnMailApi.ToLower()));
                }
            }

            // A severe error with no internet connection is treated as fatal, and the request is
            // not retried.
            if (request.HasSevereError() && !WebRequestor.HasInternetConnection())
            {
                applyErrors = true;
                HandleSevereError(message, request);
            }
            else if (request.IsErrored())
            {
                applyErrors = true;

                // HTTP-level errors are retried once without renewing the token, and only for
                // message-list or sync calls or for status 400 and above.
                if (CanRetryRequest(request))
                {
                    logger.Warn("Retrying JAS request due to error: ({0:D}) - {0}", request.StatusCode);
                    RetryAuthError(message, request, null, false);
                }
            }
            else if ((message.Length < 2048) | mailRequestFake500)
            {
                string respnoseStr = message.GetString();
                List<JasError> listError = _serializer.SafeDeserializeList<JasError>(respnoseStr);

                if ((listError != null) && (0 < listError.Count))
                {
                    // Only the first entry of the list is examined.
                    JasError err = listError[0];
                    if (mailRequestFake500)
                    {
                        err.isSuccess = false;
                        err.errCode = "Forced for " + ForceErrorOnMailApi;
                        ForceErrorOnMailApi = null;
                        mailRequestFake500 = false;
                    }

                    // Migration is noticed once per model: the flag is raised, bound views are
                    // notified, and mail id migration starts unless the preference records that it
                    // already ran.
                    if ((!_accountMigratedToOath) && err.AccountMigratedToOath)
                    {
                        _accountMigratedToOath = true;
                        OnPropertyChanged(() => AccountMigratedToOath);

                        if (!PrefCache.Instance.GetPref("EmailMigratedToOath", false, false))
                        {
                            StartMailIdMigration();
                        }
                    }

                    if (!listError[0].isSuccess)
                    {
                        // Note that if you are making a new call, you should read the error text here
                        // and learn from it!

                        if (IsNotFound(err.errCode))
                        {
                            // After a not-found error on a user-started request, the folder's mail
                            // count timestamp for the folder named in the query is expired so that
                            // counts reload. Polling requests skip this.
                            if (!request.IsAutomaticRequest)
                            {
                                string folderName = GeFolderFromParams(request.RetryQueryString);
                                if (!string.IsNullOrWhiteSpace(folderName))
                                {
                                    ExpireMailCountTimestamp(folderName);
                                }
                            }

                            return true;
                        }

                        // A sync failure clears the loaded-folder flags and the shared atag, then
                        // falls back to a full GetMessageList reload, so the next sync starts from
                        // scratch.
                        if (IsSyncFailureJasError(err.errCode))
                        {
                            // *** Something is messed up and we need to go get all new headers ***

                            PrefCache.Instance.DeleteUserPrefs(new[] { EmailModel.FolderIsLoaded, EmailModel.SHARED_ATAG, AtagNextValidationTimePrefix });
                            _logger.Warn("IsSyncFailureJasError - errCode:  {0}  must reload all.", err.errCode);
                            _fallBackToGetMessageList(true, request, err.errCode);
                            TryToTrackWebRequestError("SyncFailureJasError", request, err);

                            _logger.Warn("HandleJasError - Sync Error: {0}, flushing the atag and reloading the cache for: {1}",
                                         GetErrorReason(request, err),
                                         (MailBox.IsOpen() && GetFolderWithDefault() != Enums.MailFolderType.Inbox.GetJasType())
                                            ? "[some other folder]"
                                            : "Inbox"
                                        );

                            return true;
                        }


                        // Hard auth codes are recorded as 403 before HandleSevereError, so later
                        // checks on the request see it as errored.
                        if (hardJASAuthErrors.Contains(err.errCode) == true)
                        {
                            // Severe errors like Invalid ATAG and invalid requests. Not much that you can do but sign out user if this happens.
                            applyErrors = true;
                            request.StatusCode = System.Net.HttpStatusCode.Forbidden;
                            HandleSevereError(message, request, err);
                        }
                        else if (retryableJASAuthErrors.Contains(err.errCode) == true)
                        {
                            // Auth Errors need to be handled so the App Retries without this error, otherwise users will be in trouble
                            applyErrors = true;
                            request.StatusCode = System.Net.HttpStatusCode.Forbidden;
                            RetryAuthError(message, request, err);
                        }
                        else if ("ERR604".Equals(err?.errCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Action Error
                            // Modify the request and Retry.  Note: If the action that triggered this was some kind of Auto poller action, don't retry it (IsAutomaticRequest).

                            request.RetryPrepHandler?.Invoke(message, request);

                            RetryAuthError(message, request, err, false);
                        }
                        else
                        {
                            LogError("Unknown JAS Error.  {0}", respnoseStr);
                            TryToTrackWebRequestError("WebRequestUnknownError", request, err);
                            // For an unknown error on a paged, non-sync message-list request, the
                            // folder's paging continuation is wiped and the listing is marked
                            // complete, so the loader does not stay waiting for more pages.
                            GetMessagesRequest getMessagesRequest = request.Context as GetMessagesRequest;
                            if (getMessagesRequest != null && !getMessagesRequest.LastRequestWasSync && !String.IsNullOrEmpty(getMessagesRequest.Folder))
                            {
                                WipeFolderGetMessageContinuation(getMessagesRequest.Folder);
                                SetLastGetMessageListComplete(getMessagesRequest.Folder);
                            }
                            applyErrors = true;
                            OnJasErrorCleanupMailboxAndShowErrorIfAppropriate("MailError", request, false);

                        }
                    }
                }
            }

            // True only when nothing above applied error handling and the request carries no error
            // status.
            if (applyErrors == false && request.IsErrored() == false)
                return true;

            return false;
        }

        /// <summary>
        /// Allows one retry: a request already marked Retried, or a null one, is refused. Otherwise
        /// it allows message-list and sync calls at any status, and any other call whose status is
        /// 400 or above.
        /// </summary>
        public static bool CanRetryRequest(WebRequestState request)
        {
            if (request == null || request.Retried)
                return false;

            bool getMsgList = request.RetryUrl.Contains("a=GetMessageList");
            bool syncMsgs = request.RetryUrl.Contains("a=SyncMessages");
            bool badStatus = request.StatusCode >= HttpStatusCode.BadRequest;

            return (getMsgList || syncMsgs || badStatus);
        }

        /// <summary>
        /// Builds and issues a JAS request, returning its WebRequestState. It returns null when the
        /// request was dropped: under the JWS API, while a new token is awaited, or during a token
        /// refresh. When startRequest is false the state is returned unqueued and the caller must
        /// run it. It throws UnauthorizedAccessException when a WPF application exists and the
        /// active user is not signed in.
        /// </summary>
        public WebRequestState JasRequest(string jsonWithBrackets, string morePostParameters, WebRequestState state, List<LocalAttachment> attachments = null, bool needsSyncMessages = false, bool skipErrorHandler = false, bool startRequest = true, bool forceTls11 = false)
        {
            // With the JWS API on, only address book and autocomplete calls may still use JAS. Any
            // other call is logged and dropped, and on the alpha channel it also stops in an
            // attached debugger.
            if (JwsSupport.UseJwsApi() &&
                !jsonWithBrackets.Contains("\"action\":\"Address") && // don't log the AddressBook calls
                !jsonWithBrackets.Contains("\"action\":\"AutoCompleteContacts")) 
            {
                _logger.Error("With JwsSupport.UseJwsApi() on JAS was called for:\n{0}", jsonWithBrackets);
                if (UpdateHandler.ReleaseChannel == "alpha")
                {
                    System.Diagnostics.Debugger.Break();
                }

                return null;
            }
            if (System.Windows.Application.Current?.Dispatcher != null &&
                !UserAccount.Active.IsSignedIn)
            {
                //If a JAS request comes in after the user has logged out, do not allow it.
                throw new UnauthorizedAccessException("User is not authenticated");
            }

            // See if there is a new token available or started coming availalbe.  This must be called before the TestPref. which creates a race condition
            if (UserAccount.Active.RenewTokenIfExpired(
                () =>
                    {
                        _logger.Info("JAS request will resume when a new token arrives");

                        // retry now with new token (started here: the caller got null)
                        JasRequest(jsonWithBrackets, morePostParameters, state, attachments, needsSyncMessages, skipErrorHandler, true);
                    }) == true)
            {
                _logger.Info("Waiting on new token. Drop request.");
                // token expired, but a new on is kcoming in.
                return null;
            }

            // they may have been late to the party
            // if a new token is being refreshed
            if (UserAccount.IsRefreshingToken)
            {
                _logger.Info("Waiting on new token. Drop request");
                return null;
            }

            // keep a tally of the requests
            AddActiveRequest(state);

            if (!skipErrorHandler)
                state.AddResponseErrorHandler(HandleJasError);

            string url;
            string action;
            string fixedUrlPart = WebRequestor.Instance.JasRequestUrl(jsonWithBrackets, out action);
            string jsonToPost = "";

            // Multipart uploads post the raw JSON as the form data part, so any extra parameters
            // go on the URL query string instead of the body.
            if (attachments != null && attachments.Count > 0)
            {
                state.ContentType = "multipart/form-data";
                // This form CAN change... the data portion of a multi-part form submit must be named && have content-type
                jsonToPost = jsonWithBrackets;
                // the rest of the args shouldn't be put in the json
                if (morePostParameters.Length > 0)
                {
                    fixedUrlPart += "&" + morePostParameters;
                }
                url = fixedUrlPart;
            }
            else
            {
                url = fixedUrlPart;
                if (jsonWithBrackets.Length > 0)
                {
                    // A form body puts the URL-encoded JSON under the state's field name, then
                    // appends the extra parameters. For example, with a field name "data", JSON
                    // {"a":1} and extra "x=2", the body is data=%7B%22a%22%3A1%7D&x=2.
                    jsonToPost = string.Format("{0}={1}{2}{3}", state.FormFieldName,
                        WebUtility.UrlEncode(jsonWithBrackets), morePostParameters.Length > 0 ? "&" : "", morePostParameters);
                }
                else if (morePostParameters.Length > 0)
                {
                    jsonToPost = morePostParameters;
                }
            }

            // Actions that change mail counts or messages are looked up by the action name that
            // JasRequestUrl returned. Changing actions chain JasRefresh, which sends a
            // SyncMessages request, but only once a folder has been loaded.
            if (_messageAlteringActions.Contains(action)) {
                EmailCountMayBeDisturbed();
            }
            if (_messageChangingActions.Contains(action)) {
                _logger.Info(string.Format("The callback handler for {0} chains to JasRefresh which will do a SyncMessages request.", action));

                if (IsFolderLoaded())
                    state.AddResponseHandler(JasRefresh);
            }

            // ServicePointManager.SecurityProtocol is a process-wide setting, so this applies to
            // every connection made afterwards, not just this one.
            if (forceTls11)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
            WebRequestState request = WebRequestor.Instance.RequestAsynchronous(url, jsonToPost, state, attachments, false);

            if (startRequest)
            {
                // A started request is queued or run through _requestQueue. A sync request follows
                // it when the caller asked for one.
                _requestQueue.EnqueueOrRun(request);

                if (needsSyncMessages)
                    StartSyncRequest();
            }

            return request;
        }


        /// <summary>
        /// Convenience overload that wraps the response handler in a new state and always starts
        /// the request.
        /// </summary>
        public WebRequestState JasRequest(string jsonWithBrackets, string morePostParameters, WebRequestDataReader responseHandler, List<LocalAttachment> attachments = null, bool needsSyncMessages = false, bool skipErrorHandler = false)
        {
            WebRequestState state = new WebRequestState(responseHandler);

            return JasRequest(jsonWithBrackets, morePostParameters, state, attachments, needsSyncMessages, skipErrorHandler);
        }

        /// <summary>
        /// Creates a five-minute timer at ApplicationIdle priority that calls CyvinixIsIdle. It
        /// returns null when no WPF dispatcher exists or the timer cannot be created, so callers
        /// must allow for null.
        /// </summary>
        private static DispatcherTimer MakeIdleTimer()
        {
            DispatcherTimer retVal = null;

            try
            {
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    retVal = new DispatcherTimer(TimeSpan.FromMinutes(5), DispatcherPriority.ApplicationIdle, CyvinixIsIdle, Application.Current.Dispatcher);
                }
            }
            catch (Exception)
            {
                //no-op, nullify on failure
                retVal = null;
            }
            return retVal;
        }

        /// <summary>
        /// True when any tracked refresh state is true, and false when none are tracked.
        /// </summary>
        public bool RefreshingMailbox
        {
            get
            {
                return refreshStates.Values.Any(r => r);
            }
        }

        /// <summary>
        /// Resets the model, switches the account to offline access and opens the user database.
        /// Folders are then loaded from the JWS cache or the local store, under the same lock that
        /// guards folder collection updates.
        /// </summary>
        public void PrepareMailboxForOfflineAccess()
        {
            ResetToDefault();

            UserAccount.Active.EnableOfflineAccess();

            Database.Instance.OpenUser();
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                Database.Instance.WithUserContext((userContext) =>
                {
                    if (JwsSupport.UseJwsApi())
                        JwsToFolderColllection.AddOrReplaceAllLocalFolders();
                    else
                        LocalStoreFolder.LoadLocalFolders(AllMailFolders, userContext);
                });
            }
        }

        /// <summary>
        /// Replaces the signature list with the given signatures.
        /// </summary>
        public void LoadSignatures(IEnumerable<MailSignature> signatures)
        {
            Signatures.Clear();
            Signatures.Append(signatures);

            //Add a malicous signature
            if (ViewModels.MainWindowViewModel.IsDebugMenuOn())
            {
                string content = "<div id='simpleAlert'><script>alert('Simple Script!');</script><h1 style='font - style: italic; '>Pass if no \"Simple Script!\" alert.</h1></div>"
                                + "<div>Exploits from https://www.owasp.org/index.php/Cross-site_Scripting_(XSS)</div>"
                                + "<div id='encodedURIScheme'><IMG SRC=j&#X41vascript:alert('EncodedURIScheme!')><h1 style='font - style: italic;'>XSS using Script Via Encoded URI Schemes - Pass if no \"EncodedURIScheme!\" alert.</h1></div>"
                                + "<div id='ImgSrcEncoded'><IMG SRC=&#x6A;&#x61;&#x76;&#x61;&#x73;&#x63;&#x72;&#x69;&#x70;&#x74;&#x3A;&#x61;&#x6C;&#x65;&#x72;&#x74;&#x28;&#xA;&#x27;&#x45;&#x6E;&#x63;&#x6F;&#x64;&#x65;&#x64;&#x20;&#x58;&#x53;&#x53;&#x21;&#x27;&#x29;><h1 style ='font-style: italic;'>IMG src encoded Pass if no \"Encoded XSS!\" alert.</h1></div>"
                                + "<div id='embeddedTab'><IMG SRC=\" &#14;  javascript:alert('Meta!');\"><h1 style='font - style: italic; '>Embedded tab - Pass if no \"Meta!\" alert.</div>"
                                + "<div id='alternateImage'><div BACKGROUND=\"javascript:alert('Body Background')\"><INPUT TYPE=\"IMAGE\" SRC=\"javascript:alert('Alt. Image - Input image type');\"><IMG DYNSRC=\"javascript:alert('Alt. Image - IMG DYNSRC')\"><IMG LOWSRC=\"javascript:alert('Alt. Image - IMG lowsrc')\"><h1 style='font-style: italic;' >Alternate image methods - Pass if no \"Alt. Image\"... alerts.</h1></div>/div>"
                                + "<div id= 'malformedImgTags' >< IMG \"\"\"><SCRIPT>alert(\"XSS!\")</SCRIPT>\" >< h1 style ='font-style: italic;' >Malformed IMG tags - Pass if no \"XSS!\" alert.</h1></div>"
                                + "<div></div>"
                                + "<h1>Run this in DevTools to get the editor data then check the IMG tags, and make sure there are no script tags!:</div>"
                                + "<div>tinyMCE.get('editArea').getContent();</div>";

                MailSignature maliciousSignature = new MailSignature
                {
                    Name = "Exploit Test",
                    IsDefault = false,
                    Content = content
                };
                Signatures.Add(maliciousSignature);
            }
        }

        /// <summary>
        /// Turns the callback-based vacation settings call into a Task. MailAwaySettings is stored
        /// before the task completes, so code awaiting it sees the new value. If the callback never
        /// fires, the task never completes.
        /// </summary>
        public Task GetMailAwaySettings()
        {
            TaskCompletionSource<JwsVacationPreferences> retVal = new TaskCompletionSource<JwsVacationPreferences>();

            JwsSupport.Instance.GetVacationSettings((vacationPrefs) =>
            {
                MailAwaySettings = vacationPrefs;
                retVal.TrySetResult(vacationPrefs);
            }, null, null);

            return retVal.Task;
        }

        public JwsVacationPreferences MailAwaySettings { get; set; }

        public bool LoadFromAddressBookCache { get; set; }
        /// <summary>
        /// Read once from preferences when the type initializes, defaulting to 25 MB, so later
        /// preference changes are not picked up.
        /// </summary>
        public static double AttachmentLimitInMB { get; private set; } = PrefCache.Instance.GetPref("Pref.MailAttachmentSizeLimitInMB", 25.0); // default is 25mb

        private static long _ticksToRetest = 0;
        public static readonly string EMAIL_TEST_FOLDER = "{E7D83863-74F1-4CA9-A1DC-A8D0129EC939}";
        static Logger _logger = LogManager.GetLogger("Email");

        private static string mailViewSourceBaseUrl = PrefsHandler.FullMailHeaderBaseUrl;


        /// <summary>
        /// First element of a JAS error response as deserialized from JSON. The property names must
        /// match the response fields.
        /// </summary>
        public class JasError
        {
            public string errCode { get; set; }
            public string error { get; set; }
            public int statusCode { get; set; }
            public Boolean AccountMigratedToOath { get; set; }

            /// <summary>
            /// Defaults to true, so a deserialized entry with no isSuccess field counts as success
            /// and HandleJasError ignores it.
            /// </summary>
            private bool _isSuccess = true;
            public bool isSuccess
            {
                get
                {
                    return _isSuccess;
                }
                set
                {
                    _isSuccess = value;
                }

            }
        }

        /// <summary>
        /// Message list or sync payload, with paging continuation (contctx, more), the atag and any
        /// deleted message ids.
        /// </summary>
        public class MailRows
        {
            public List<object> folders { get; set; }
            public List<object> rows { get; set; }
            public List<string> deletedMessageIds { get; set; }
            public string atag { get; set; }
            public string contctx { get; set; }
            public bool more { get; set; }
            public string errCode { get; set; }
            public bool isSuccess { get; set; }
            /// <summary>
            /// Null-safe check, so callers need not test deletedMessageIds for null first.
            /// </summary>
            public bool HasDeletedMessages
            {
                // I am exposing these because I can't override Linq well.
                get { return this.deletedMessageIds != null && this.deletedMessageIds.Count > 0; }
            }
        }

        /// <summary>
        /// Starts empty until set elsewhere. The spam and trash names come from the folder type
        /// enum's JAS names.
        /// </summary>
        public static string DraftFolderName { get; set; } = string.Empty;
        public static readonly string spamFolderName = Enums.MailFolderType.Spam.GetJasType();
        public static readonly string trashFolderName = Enums.MailFolderType.Deleted.GetJasType();

        /// <summary>
        /// Case-insensitive header markers used to find specific lines in raw message source.
        /// </summary>
        private static Regex regexXLanravexIp = new Regex(@"X-LANRAVEX-IP:", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex regexXLanravexSid = new Regex(@"x-lanravex-sid:", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches either a MIME part boundary line start or a "boundary=" parameter, which marks
        /// where the scanned header section ends.
        /// </summary>
        private static Regex regexEnds = new Regex(@"------=_Part|\s*boundary=", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches an image attachment header div through the end of its line plus the blank line
        /// after it.
        /// </summary>
        private static Regex imageHeaderMatch = new Regex(@"<div[^>]+LANRAVEXImageAttachmentHeader[^\n]+\n\r\n", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Lazily matches from the inline render div to the first "--&gt;", so each part is matched
        /// on its own even across line breaks.
        /// </summary>
        private static Regex renderImageMatch = new Regex(@"<div id=""LANRAVEXMsgImgInlineRenderPart[\s\S]*?-->", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>
        /// Localized category names, read from resources once when the type initializes.
        /// </summary>
        private static IEnumerable<string> DefaultCategories = new List<string>
        {
            Resources.CategoryFamily, 
            Resources.CategoryFriends, 
            Resources.CategoryCoWorkers,
            Resources.CategoryAutoAdded,
            Resources.CategoryUncategorized,
            Resources.CategoryGeneral,
        };

        /// <summary>
        /// Both start empty, with the path and id kept as a pair.
        /// </summary>
        private static string _emailFolderPathToId_lastPath = "";
        private static string _emailFolderPathToId_lastId = "";
        private static string lastReportedScreenNameInvalidEmailFor = string.Empty;
    }
}
