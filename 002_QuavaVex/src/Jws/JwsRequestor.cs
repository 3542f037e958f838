/*
 * Builds requests to the JWS service, sends them, and interprets their JSON responses. The public
 * MailRequest overloads go through MailRequestUntypedResponse to BuildStringAndUrl, which fills
 * placeholders with ReplaceJwsSubstitutionParameters and forms the URL with MakeRequestUrl.
 * InternalMailRequest then creates a WebRequestState, records it as active, attaches
 * MailErrorInterceptor, and either hands it to WebRequestor or queues it. MailErrorInterceptor
 * parses the body and reads any "prefix-number" error code. It sorts the result into soft,
 * retryable or terminal, slows refresh on throttling, shows a dialog for terminal errors, and
 * removes the request from the active set. InlineSyncMailRequest follows the same path
 * synchronously and re-sends at most once when the interceptor asks for a retry. The
 * active-request set and the lazily built error-message table are shared state, and each is
 * guarded by its own lock.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace QuavaVex.Jws
{
    /// <summary>
    /// One shared instance, reached only through Instance, because the constructor is private.
    /// </summary>
    public class JwsRequestor
    {
        #region STATICS - Instance & Logger - Singleton

        private static JwsRequestor _instance;
        /// <summary>
        /// The instance is created on the first read of Instance, and later reads return that same
        /// object.
        /// </summary>
        public static JwsRequestor Instance => _instance ?? (_instance = new JwsRequestor());
        /// <summary>
        /// Every log line from this class goes to the logger named "JwsRequests".
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("JwsRequests");

        #endregion

        #region Active Request Tracking

        /// <summary>
        /// Holds the requests in flight. Every read and write locks on the set itself. Entries are
        /// added by AddActiveRequest when InternalMailRequest creates a request, and removed by
        /// CleanupActiveRequest.
        /// </summary>
        private readonly HashSet<WebRequestState> _activeRequests = new HashSet<WebRequestState>();

        /// <summary>
        /// Its signature matches the response-handler shape, so AddActiveRequest can wrap it in a
        /// WebRequestDataReader. MailErrorInterceptor and InlineSyncMailRequest also call it
        /// directly. Removing a request that is already gone does nothing, so repeated calls for
        /// the same request are harmless. It always returns true.
        /// </summary>
        private bool CleanupActiveRequest(StreamOrString response,
            WebRequestState request)
        {
            lock (_activeRequests)
            {
                _activeRequests.Remove(request);
            }
            return true;
        }
        private WebRequestState AddActiveRequest(WebRequestState request)
        {
            // The cleanup handler is attached before the request enters the set, so a handled
            // response takes it back out.
            request.AddResponseHandler(new WebRequestDataReader(CleanupActiveRequest));

            lock (_activeRequests)
            {
                _activeRequests.Add(request);
            }
            // Returns the same request, so the call can be chained.
            return request;
        }

        private int CountActiveRequests()
        {
            lock (_activeRequests)
            {
                // The count is read under the same lock used for adds and removes.
                return _activeRequests.Count;
            }
        }

        /// <summary>
        /// Tells each tracked request to ignore its response, skipping null entries, then empties
        /// the set in one locked step.
        /// </summary>
        private void DropPendingMailRequests()
        {
            lock (_activeRequests)
            {
                foreach (var request in _activeRequests)
                {
                    request?.IgnoreResponse();
                }
                _activeRequests.Clear();
            }
        }

        #endregion

        #region Private Data Members

        /// <summary>
        /// HTTP statuses that MailErrorInterceptor retries when the response carries no JWS error
        /// code: 408, 409, 502 and 504. Any other errored status is reported as a network error
        /// instead.
        /// </summary>
        private HashSet<int> _retryableHttpErrors = new HashSet<int>
        {
            (int)HttpStatusCode.RequestTimeout,
            (int)HttpStatusCode.Conflict,
            (int)HttpStatusCode.BadGateway,
            (int)HttpStatusCode.GatewayTimeout
        };
        /// <summary>
        /// Maps error numbers to message text. It is filled on the first LookupErrorMessage call
        /// from a resource string and is only read or filled under _errorLookupLock.
        /// </summary>
        private Dictionary<int, string> _errorLookup = new Dictionary<int, string>();
        private readonly object _errorLookupLock = new object();

        #endregion

        #region Constructor & Test String

        private JwsRequestor() { }

        public string ForceErrorOnJwsApi { get; set; }

        #endregion

        #region Error Message Handling

        /// <summary>
        /// Returns the user-facing text for an error number: the looked-up message, then the
        /// resource error-code label, then errorString. For example, code 5001 with errorString
        /// "CL-5001" gives the message mapped to 5001, followed by the label and "CL-5001".
        /// </summary>
        public string LookupErrorMessage(int errorCode, string errorString)
        {
            if (string.IsNullOrWhiteSpace(errorString))
            {
                // A blank errorString becomes the number's decimal text, so the suffix is never
                // empty.
                errorString = errorCode.ToString();
            }

            string result = string.Empty;
            lock (_errorLookupLock)
            {
                // The table is built only while it is empty, and inside the lock, so concurrent
                // first callers cannot fill it twice.
                if (0 == _errorLookup?.Count)
                {
                    // The resource is a '|'-separated list. A non-numeric entry becomes the
                    // current message, and each numeric entry after it maps that number to the
                    // current message. For example, "A|5001|5002|B|6001" maps 5001 and 5002 to A
                    // and 6001 to B. Numbers that come before any text map to an empty string.
                    var parsedMessages = Resources.JwsNumberedErrorMessages.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    var curScan = string.Empty;

                    foreach (var messageOrNum in parsedMessages)
                    {
                        // Leading whitespace is trimmed so that entries such as " 5001" still
                        // parse as numbers.
                        var curMessage = messageOrNum.TrimStart();
                        var curError = 0;

                        if (int.TryParse(curMessage, out curError))
                        {
                            _errorLookup.Add(curError, curScan);
                        }
                        else
                        {
                            curScan = curMessage;
                        }
                    }
                }

                // Numbers that are not in the table fall back to the default message resource.
                if (_errorLookup?.TryGetValue(errorCode, out result) != true)
                    result = Resources.JwsDefaultErrorMessage;
            }

            result += Resources.JwsErrorCodes + errorString;
            return result;
        }

        /// <summary>
        /// Decides whether to show a dialog. Zero means no error. Numbers 2000 through 3999 are
        /// soft warnings and show nothing. Any other number shows an error dialog with the given
        /// text or the looked-up text. For example, 2500 is silent, while 4018 or 1502 shows a
        /// dialog.
        /// </summary>
        private void LookupAndShowMessage(int errorCode, string errorString, WebRequestState request, string errorMessage = null)
        {
            if (errorCode != 0) // no error
            {
                if (2000 > errorCode || errorCode > 3999)   // error code 2000-3999 known "warning" (soft error) so do not present dialog
                {
                    // error message

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = LookupErrorMessage(errorCode, errorString);
                    }

                    DialogHandler.ShowLanravexMessage(Resources.Error, errorMessage, null);
                }
            }
        }

        /// <summary>
        /// Uses the number already stored on the request and passes no errorString, so the
        /// looked-up text ends with the number itself.
        /// </summary>
        public void ShowErrorMessage(WebRequestState request, string errorMessage = null)
        {
            LookupAndShowMessage(request.JwsErrorNum, null, request, errorMessage);
        }

        /// <summary>
        /// Finds the first "error.code" value anywhere in the JSON (through the recursive "$.."
        /// path) and returns the integer after its first dash. "LC-1000" gives 1000 and "A-12-3"
        /// gives 12. A code with no dash, or with a non-numeric part such as "X-abc", gives 0 while
        /// errorCodeString keeps the raw text. Codes 2000 through 3999 are only logged as warnings.
        /// Any exception sets errorCodeString to null and returns 0.
        /// </summary>
        public int GetErrorCode(JObject parsedJson, out string errorCodeString)
        {
            // Get the error message and parse the errorcode from it.
            var errorCode = 0;
            try
            {
                errorCodeString = (string)parsedJson?.SelectToken("$..error.code");
                if (!string.IsNullOrEmpty(errorCodeString))
                {
                    var codeParts = errorCodeString.Split('-');
                    if (2 <= codeParts.Length)
                    {
                        if (int.TryParse(codeParts[1], out errorCode))
                        {
                            if (2000 <= errorCode && errorCode <= 3999)
                            {
                                //  an [2000-3999] error that is NOT terminal for the AJAX call and should not be displayed, but can trigger other business logic
                                logger.Warn("Soft JWS error code: {0}", errorCodeString);
                            }
                        }
                        else
                        {
                            errorCode = 0;
                        }
                    }
                }
            }
            catch (Exception)
            {
                errorCodeString = null;
            }
            return errorCode;
        }

        /// <summary>
        /// Drops everything from the first '?' to the end, which removes the whole query string.
        /// </summary>
        Regex _removeQuery = new Regex(@"\?[\s\S]*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches "id==" and all the characters up to the next '/' or the end of the string.
        /// </summary>
        Regex _removeIds = new Regex(@"id==[^/]*", RegexOptions.Compiled);
        public string RedactedRequestString(string JwsUrl)
        {
            string result = _removeQuery.Replace(JwsUrl, "");
            result = _removeIds.Replace(result, "id==[redacted]");
            return result;
        }

        /// <summary>
        /// True for 401 and 403. The result is passed to RetryRequestIfPossible.
        /// </summary>
        private static bool IsAuthError(HttpStatusCode code)
        {
            return code == HttpStatusCode.Unauthorized ||
                code == HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// The error handler for queued requests, also called directly by InlineSyncMailRequest
        /// with isInline true. It parses the body into request.ParsedJsonObject and sets
        /// JwsErrorNum. It may start or flag a retry, slow the refresh rate, show a dialog and
        /// remove the request from the active set. It returns true only when no retry was started
        /// and a parsed object exists.
        /// </summary>
        public bool MailErrorInterceptor(StreamOrString message, WebRequestState request, bool isInline)
        {
            // Later steps test this field for null to detect a failed parse and to apply the 204
            // and 200 fallbacks, so any older value must be cleared first.
            request.ParsedJsonObject = null;

            bool forceFail = false;

            // Test hook, active only when the force-fail string is set and the debug-menu
            // preference is on. If the request's ApiName appears in the string, the body is
            // replaced with a synthetic CL-6999 error, and that one occurrence is cut out so only
            // the next call fails. For example, "getA,getB" with ApiName "getA" leaves ",getB".
            if (!string.IsNullOrEmpty(EmailModel.Instance.ForceErrorOnMailApi) &&
                PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, true))
            {
                forceFail = EmailModel.Instance.ForceErrorOnMailApi.Contains(request?.ApiName ?? "--fakeApiCall--");

                if (forceFail)
                {
                    var indexOfApi = EmailModel.Instance.ForceErrorOnMailApi.IndexOf(request?.ApiName);
                    if (-1 != indexOfApi)
                    {
                        EmailModel.Instance.ForceErrorOnMailApi = EmailModel.Instance.ForceErrorOnMailApi.Substring(0, indexOfApi) +
                                EmailModel.Instance.ForceErrorOnMailApi.Substring(indexOfApi + (request?.ApiName?.Length ?? 0));
                    }
                }
            }

            var terminalError = false;
            var retryingRequest = false;

            // Reset so that a code from an earlier attempt on the same request is not carried
            // over.
            request.JwsErrorNum = 0;

            string errorCodeString;

            try
            {
                // A null message is treated as an LC-1000 error body.
                string result = message?.GetString() ??
                    "{\"result\": null,\"error\": {\"code\": \"LC-1000\", \"requestId\": \"--unknown--\"}}";

                request.RequestFinished = DateTime.Now.Ticks;

                if (forceFail)
                {
                    result = "{\"result\": null,\"error\": {\"code\": \"CL-6999\", \"requestId\": \"--unknown--\"}}";
                }

                // An empty body becomes "{}". That parses to an empty object with no error code,
                // so the HTTP status decides the outcome further down.
                if (string.IsNullOrEmpty(result))
                {
                    result = "{}";
                }

                // If the text parses to an array or a scalar, the "as JObject" cast below yields
                // null, which is reported as CL-6001. If the text is not valid JSON,
                // deserialization throws and the outer catch reports CL-6002.
                object jObject = JsonConvert.DeserializeObject(result, ExtensionMethods.ExtensionMethods.CurrentJsonSettings());

                request.ParsedJsonObject = jObject as JObject;
                if (null == request.ParsedJsonObject)
                {
                    logger.Error("JWS - Unable to parse what should be the JSON response from the method: {0} call: {1}", request?.Method, request?.RetryUrl);

                    try
                    {
                        logger.Error("JWS - Reporting as CL-6001 - Returned Data: {0}", result);
                    }
                    catch (Exception)
                    {
                        logger.Error("JWS - Reporting as CL-6001 - Unable to read the returned data.");
                    }

                    Metrics.Instance.TrackDiagnostic("Mail_Jws_ReturnParsingFailure", new Dictionary<string, string>
                    {
                        ["c_str1"] = RedactedRequestString(request.RetryUrl),
                        ["c_str2"] = request.StatusCode.ToString()
                    });

                    // A body that cannot be parsed is recorded as status 406 and number 6001. This
                    // number lies in the retryable 5000–6999 range below, so it is retried once if
                    // the request is not already retrying.
                    request.StatusCode = HttpStatusCode.NotAcceptable;
                    request.JwsErrorNum = 6001;
                    errorCodeString = "CL-6001";

                    terminalError = true;
                }
                else
                {
                    // Get the error message and parse the errorcode from it.
                    try
                    {
                        // Parses the code the same way GetErrorCode does. Any "prefix-number" code
                        // is terminal unless its number is 2000 through 3999. A code with a
                        // non-numeric part stays terminal with JwsErrorNum 0, which later shows no
                        // dialog. A code with no dash sets nothing terminal but keeps its string.
                        errorCodeString = (string)request.ParsedJsonObject?.SelectToken("$..error.code");
                        if (!string.IsNullOrEmpty(errorCodeString))
                        {
                            var codeParts = errorCodeString.Split('-');
                            if (2 <= codeParts.Length)
                            {
                                terminalError = true;
                                int parsedErrorNum = 0;
                                if (int.TryParse(codeParts[1], out parsedErrorNum))
                                {
                                    request.JwsErrorNum = parsedErrorNum;
                                    if (2000 <= request.JwsErrorNum && request.JwsErrorNum <= 3999)
                                    {
                                        //  an [2000-3999] error that is NOT terminal for the AJAX call and should not be displayed, but can trigger other business logic
                                        logger.Warn("Soft JWS error code: {0}", errorCodeString);
                                        terminalError = false;
                                    }
                                }
                                else
                                {
                                    request.JwsErrorNum = 0;
                                }
                            }
                        }
                        else
                        {
                            errorCodeString = null;
                        }
                    }
                    catch (Exception)
                    {
                        errorCodeString = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when deserialization throws. The request is recorded as status 406 and
                // number 6002, which also falls in the retryable range.
                logger.Error(e, "JWS - Unable to parse what should be the JSON response from the method: {0} call: {1}", request?.Method, request?.RetryUrl);

                try
                {
                    logger.Error("JWS - Reporting as CL-6002 - Returned Data: {0}", message?.GetString() ?? "[null]");
                }
                catch (Exception)
                {
                    logger.Error("JWS - Reporting as CL-6002 - Unable to read the returned data.");
                }

                Metrics.Instance.TrackDiagnostic("Mail_Jws_ReturnParsingFailure", new Dictionary<string, string>
                {
                    ["c_str1"] = RedactedRequestString(request.RetryUrl),
                    ["c_str2"] = request.StatusCode.ToString()
                });

                request.StatusCode = HttpStatusCode.NotAcceptable;
                request.JwsErrorNum = 6002;
                errorCodeString = "CL-6002";

                terminalError = true;
            }

            // When the batch reports rate-limit warnings, subscribers are told and the error is
            // cleared so no retry or dialog follows. terminalError may still be true from the code
            // parse, so cleanup can still run below.
            if (0 < JwsReadData.JwsGetBatchRateLimitWarningCount(request?.ParsedJsonObject))
            {
                // Max rate limit warnings encountered, inform all subscribers
                JwsSupport.Instance.RateLimitWarned();

                // treat batch rate not as error
                request.JwsErrorNum = 0;
                errorCodeString = null;
                request.SkipErrorMessage = true;
            }

            // A 429 status notifies subscribers, sets DelayDelayOnThrottle to 1 and slows the
            // refresh rate. It does not by itself make the error terminal.
            if (((HttpStatusCode)429/*Too Many Requests*/) == request.StatusCode)
            {
                // Max rate limit warnings encountered, inform all subscribers
                JwsSupport.Instance.RateLimitWarned();

                // delay refresh work, and specifically allows 429 requests to be retried, when that's the code path
                request.DelayDelayOnThrottle = 1;

                EmailModel.Instance.SlowRefreshRate();
            }

            // Codes 4017 through 4019 also set the delay and slow refresh. The same range is
            // retried below.
            if (4017 /*Appuser Request is throttled*/ <= request.JwsErrorNum &&
                request.JwsErrorNum <= 4019 /*Appuser Request is throttled*/)
            {
                // delay refresh work, and specifically allows 429 requests to be retried, when that's the code path
                request.DelayDelayOnThrottle = 1;

                EmailModel.Instance.SlowRefreshRate();
            }

            var handledSeverity = false;

            // Only a severe error with no internet connection takes this branch. Because
            // handledSeverity is set, none of the other reporting branches run. terminalError
            // makes the final block call CleanupActiveRequest again, which does nothing, and may
            // show a dialog unless SkipErrorMessage is set.
            if (true == request?.HasSevereError() && !WebRequestor.HasInternetConnection())
            {
                // interenet is likely not working.  delay for a while, then try again.
                // Set up an alarm to retry every couple of minutes on the failed requests

                logger.Error("JWS - Severe network error: ({0:D}) - {0}  Jws error if returned: {1}\r\nOnRequest:  {2}",
                    request.StatusCode,
                    errorCodeString ?? string.Empty,
                    request?.RetryUrl);

                Metrics.Instance.TrackDiagnostic("Mail_Jws_SevereNetworkError", new Dictionary<string, string>
                {
                    ["c_str1"] = RedactedRequestString(request.RetryUrl),
                    ["c_str2"] = request.StatusCode.ToString(),
                    ["c_str3"] = errorCodeString ?? string.Empty
                });

                handledSeverity = true;

                EmailModel.Instance.HandleSevereError(message, request);

                terminalError = true;

                // prevents Metrics SendSevereNetWorkError from updating kpis.
                // CleanupActiveRequest must run after HandleSevereError sets request.Retrying flag
                CleanupActiveRequest(message, request);
            }
            else if (!string.IsNullOrEmpty(errorCodeString))
            {
                // A request already marked Retrying is never retried again, which limits the
                // inline path to one re-send. The retry set is 5000 through 6999 except 5003 and
                // 5005, plus 4017 through 4019. For example, 5001, 6001, 6002 and 6999 retry,
                // while 5003 and 4016 do not.
                if (!request.Retrying)
                {
                    if ((5003 != request.JwsErrorNum &&
                         5005 != request.JwsErrorNum &&     /*Token doesn't allow the request to be processed.*/
                         5000 <= request.JwsErrorNum &&     //  plat errors [5000-6999]
                         request.JwsErrorNum <= 6999) ||
                        (4017 /*Appuser Request is throttled*/ <= request.JwsErrorNum &&
                         request.JwsErrorNum <= 4019 /*Appuser Request is throttled*/))
                    {
                        // retryable system error or user error (rate limit exceeded)
                        logger.Warn("JWS - Auto-retrying request for error code: {0}", errorCodeString);

                        // Inline callers only get the flag, and InlineSyncMailRequest does the
                        // re-send itself. Queued requests are handed to EmailModel, along with
                        // whether the status was 401 or 403.
                        if (isInline)
                        {
                            request.Retrying = true;
                        }
                        else
                        {
                            EmailModel.Instance.RetryRequestIfPossible(request, IsAuthError(request.StatusCode));
                        }

                        Metrics.Instance.TrackDiagnostic("Mail_Jws_RetryingOnError", new Dictionary<string, string>
                        {
                            ["c_str1"] = RedactedRequestString(request.RetryUrl),
                            ["c_str2"] = request.StatusCode.ToString(),
                            ["c_str3"] = errorCodeString
                        });
                        handledSeverity = true;
                        // retryingRequest skips the terminal dialog and cleanup below and makes
                        // the method return false.
                        retryingRequest = true;
                    }
                }

                // An error code that is not retried is logged and counted here. A dialog depends
                // on terminalError in the final block.
                if (!handledSeverity)
                {
                    logger.Error("JWS - error code: {0}\r\nOnRequest:  {1}",
                        errorCodeString,
                        request?.RetryUrl);

                    Metrics.Instance.TrackDiagnostic("Mail_Jws_Error", new Dictionary<string, string>
                    {
                        ["c_str1"] = RedactedRequestString(request.RetryUrl),
                        ["c_str2"] = request.StatusCode.ToString(),
                        ["c_str3"] = errorCodeString
                    });
                    handledSeverity = true;
                }
            }
            else
            {
                // With no JWS code, the request's own error state decides the outcome, and an
                // errored request is always terminal.
                if (request?.IsErrored() == true)
                {
                    // JWS returning 200 code with no content might be flight threw error

                    terminalError = true;

                    // Only the first attempt with status 408, 409, 502 or 504 is retried. Other
                    // errored statuses are logged as network errors.
                    if (!request.Retrying && _retryableHttpErrors.Contains((int)request.StatusCode))
                    {
                        // Might be failure in flight, so retry when no error number or message returned

                        logger.Warn("JWS - Retrying request due to TCP error: ({0:D}) - {0}  Jws error code - not found.",
                            request.StatusCode);

                        Metrics.Instance.TrackDiagnostic("Mail_Jws_RetryingOnNetworkError", new Dictionary<string, string>
                        {
                            ["c_str1"] = RedactedRequestString(request.RetryUrl),
                            ["c_str2"] = request.StatusCode.ToString(),
                            ["c_str3"] = "[not found]"
                        });

                        handledSeverity = true;

                        if (isInline)
                        {
                            request.Retrying = true;
                        }
                        else
                        {
                            EmailModel.Instance.RetryRequestIfPossible(request, IsAuthError(request.StatusCode));
                        }


                        retryingRequest = true;
                    }
                    else
                    {
                        logger.Error("JWS - HTTP or TCP error: ({0:D}) - {0}\nOn JWS request: {1}", request.StatusCode, request?.RetryUrl);

                        Metrics.Instance.TrackDiagnostic("Mail_Jws_NetworkError", new Dictionary<string, string>
                        {
                            ["c_str1"] = RedactedRequestString(request.RetryUrl),
                            ["c_str2"] = request.StatusCode.ToString(),
                            ["c_str3"] = "[not found]"
                        });
                        handledSeverity = true;
                    }

                    // The status name becomes the error string and the number becomes the status
                    // plus 1000. For example, 502 gives "BadGateway" and 1502, which is outside
                    // the soft range, so a dialog follows when no retry started.
                    errorCodeString = request.StatusCode.ToString();
                    request.JwsErrorNum = (int)request.StatusCode + 1000;
                }
            }

            // Terminal errors that are not being retried show the dialog, unless suppressed, and
            // leave the active set. Soft or non-terminal outcomes are not removed here.
            if (terminalError && !retryingRequest)
            {
                if (!request.SkipErrorMessage)
                {
                    LookupAndShowMessage(request.JwsErrorNum, errorCodeString, request);
                }

                CleanupActiveRequest(message, request);
            }

            // A 204 with no parsed object gets an empty object, so the method returns true unless
            // a retry started.
            if ((null == request.ParsedJsonObject) && HttpStatusCode.NoContent == request.StatusCode)
            {
                // This is a success case
                request.ParsedJsonObject = new JObject();
            }

            // A 200 whose non-empty body did not parse as an object is wrapped as {"message":
            // body}.
            if ((null == request.ParsedJsonObject) && request.StatusCode == HttpStatusCode.OK  && message.GetString().Length > 0)
            {
                // This deals with a redirected URL case
                request.ParsedJsonObject = new JObject();
                request.ParsedJsonObject.Add("message", message.GetString());
            }

            if (!handledSeverity && !string.IsNullOrEmpty(errorCodeString))
            {
                logger.Error("Jws request failure: {0}", request.RetryUrl);

                // this means we (client) are in error
                Metrics.Instance.TrackDiagnostic("Jws_requestFailure", new Dictionary<string, string>
                {
                    ["c_str1"] = request.RetryUrl
                });
            }

            // For example, a parsed success returns true, a retried 5001 returns false, and a
            // terminal CL-6001 without a 200 or 204 status returns false.
            return (!retryingRequest && null != request.ParsedJsonObject);
        }

        /// <summary>
        /// The two-argument form with isInline false, matching the handler signature that
        /// InternalMailRequest wraps in a WebRequestDataReader.
        /// </summary>
        public bool MailErrorInterceptor(StreamOrString message, WebRequestState request)
        {
            return MailErrorInterceptor(message, request, false);
        }

        #endregion

        #region Mail Request - Queue - Output

        /// <summary>
        /// Creates and configures the WebRequestState, records it as active, attaches the error
        /// interceptor unless told not to, and passes URL, content and attachments to WebRequestor.
        /// NeadsMainThread is true exactly when the request is not started asynchronously.
        /// </summary>
        private WebRequestState InternalMailRequest(string apiUrl,
            string content,
            string apiName,
            Object responseHandler,
            JwsRequestMethods method = JwsRequestMethods.POST,
            bool skipErrorMessage = false,
            bool startAsyncRequest = true,
            bool isBatch = false,
            List<LocalAttachment> inAttachments = null,
            bool skipErrorInterceptor = false,
            bool doNotQueue = false,
            int delayOnRateLimit = 0)
        {
            var request = new WebRequestState(responseHandler)
            {
                Method = method.ToString(),
                ApiName = apiName,
                NeadsMainThread = !startAsyncRequest
            };

            request.DelayDelayOnThrottle = delayOnRateLimit;
            request.SkipErrorMessage = skipErrorMessage;

            AddActiveRequest(request);

            if (!skipErrorInterceptor)
            {
                // Callers through the WebRequestDataReader overload of MailRequest always pass
                // skipErrorInterceptor true, so they get no interception.
                request.AddResponseErrorHandler(new WebRequestDataReader(MailErrorInterceptor));
            }

            if (null != content)
            {
                // A JSON content type is set only when a body is present.
                request.ContentType = "application/json";
            }

            // Batch payloads go in the "batchJson" form field with their own part content type.
            // Every other payload uses "jsonString" with none.
            if (isBatch)
            {
                request.FormFieldName = "batchJson";
                request.FormContentType = "Content-Type: application/json";
            }
            else
            {
                // this allows multi-part form to handle all requests, which are simple key-value, json posts, now
                request.FormFieldName = "jsonString";
                request.FormContentType = null;
            }

            // A URL that contains the marker text, compared in lower case, gets an extra namespace
            // header.
            if (apiUrl.ToLower().Contains("alvavik"))
            {
                request.RequestHeaders.Add("x_oath_ns", "lanravex");
            }

            // The last argument starts the request immediately only when it is asynchronous and
            // unqueued. Asynchronous queued requests go to RequestQueue instead. Synchronous
            // requests are neither started nor queued here, and their caller drives them.
            var webRequest = WebRequestor.Instance.RequestAsynchronous(apiUrl,
                content,
                request,
                inAttachments,
                startAsyncRequest && doNotQueue);

            if (startAsyncRequest && !doNotQueue)
            {
                JwsSupport.Instance.RequestQueue.Enqueue(webRequest);
            }

            return request;
        }

        #endregion

        #region Mail Request - Queue - Input
        public string MakeRequestUrl(string apiPath, string server = null, bool constantSequenceNumberForCaching = false)
        {
            StringBuilder requestUrl = new StringBuilder("");

            if (!string.IsNullOrWhiteSpace(apiPath))
            {
                // Any text before the first ':' that contains no '/' counts as a scheme, as in
                // "https:", so such paths are used as given.
                if (!hasProtocol.IsMatch(apiPath))
                {
                    string baseUrl = server ?? WebRequestor.Instance.JwsMailHost;
                    requestUrl.Append(baseUrl);
                    if (!apiPath.StartsWith("/") && !baseUrl.EndsWith("/"))
                    {
                        requestUrl.Append("/");
                    }
                    else if (apiPath.StartsWith("/") && baseUrl.EndsWith("/"))
                    {
                        // Both sides supply a slash, so the base URL's trailing '/' is dropped
                        // before the path is appended.
                        requestUrl.Length = requestUrl.Length - 1;
                    }
                }

                requestUrl.Append(apiPath);

                if (!apiPath.Contains("appid=aolloki"))
                {
                    requestUrl.Append(apiPath.Contains("?") ? "&" : "?");
                    requestUrl.Append("appid=aolloki");
                }

                if (!apiPath.Contains("ymreqid="))
                {
                    // constantSequenceNumberForCaching is passed through to the request-id
                    // parameter builder.
                    requestUrl.Append(WebRequestor.GetYmreqidParameter(false, constantSequenceNumberForCaching));
                }
            }

            return requestUrl.ToString();
        }

        /// <summary>
        /// Matches a bracketed word with an optional leading '~' and an optional trailing '+', such
        /// as "[folderId]", "[~opt]" or "[count+]".
        /// </summary>
        public static Regex JediApiPlaceholders { get; private set; } = new Regex(@"(\[(?:\~)?\w+(?:\+)?\])", RegexOptions.Compiled);
        /// <summary>
        /// Captures the name inside "$(...)". BuildStringAndUrl uses the capture to rewrite these
        /// as "[name]".
        /// </summary>
        public static Regex JediSubQueryPlaceholders { get; private set; } = new Regex(@"\$\((\w+)\)", RegexOptions.Compiled);   // $(mailboxId)

        private static Regex hasProtocol = new Regex(@"^[^/:]*:", RegexOptions.Compiled);

        /// <summary>
        /// Gates the collecting and logging of bracket placeholders that nothing could replace.
        /// </summary>
        static private bool _MustValidate = true;

        /// <summary>
        /// Request-parameter keys substituted in the last pass, after all other keys.
        /// </summary>
        static readonly string[] _lastProcessedParameters = new string[]
        {
            "[saveMessage]",
            "[content]"
        };

        // customizable list of functions to scan parameter array, pulling out sub-list in a caller specified order
        static readonly Func<Dictionary<string,string>, IEnumerable<KeyValuePair<string,string>>>[] _parameterOrdering = new Func<Dictionary<string, string>, IEnumerable<KeyValuePair<string, string>>>[]
        {
            (parameters) => { return parameters.Where((keyValue) => { return JwsSupport.Instance.ConfigValues.ContainsKey(keyValue.Key); }); },   // config parameters
            (parameters) => { return parameters.Where((keyValue) => { return !JwsSupport.Instance.ConfigValues.ContainsKey(keyValue.Key) &&   // not config
                                                                            !_lastProcessedParameters.Contains(keyValue.Key); }); },           // not last
            (parameters) => { return parameters.Where((keyValue) => { return _lastProcessedParameters.Contains(keyValue.Key) &&               // last
                                                                            !JwsSupport.Instance.ConfigValues.ContainsKey(keyValue.Key); }); } // not config
        };
        /// <summary>
        /// Labels for the three ordering passes, matched by index and used only in the
        /// replacementResults trace. The passes take keys that are config values first, then keys
        /// that are neither config values nor last keys, then last keys that are not config values.
        /// </summary>
        static readonly string[] _parameterOrderingDescriptions = new[]
        {
            " config. override: ",
            " non-override: ",
            " ending parameter: "
        };

        /// <param name="urlComponentEncode">pass true when replacments occur in url component, false when in JSON proper</param>
        public static string ReplaceJwsSubstitutionParameters(string reqString,
            Dictionary<string, string> requestParams = null,
            string requestExtension = null,
            string mailboxId = null,
            bool urlComponentEncode = true,
            StringBuilder replacementResults = null)
        {
            // Null or whitespace input is returned unchanged.
            if (!string.IsNullOrWhiteSpace(reqString))
            {
                // The extension placeholder is always replaced, with an empty string when
                // requestExtension is null.
                reqString = reqString.Replace("[-EXTENSION-]", requestExtension ?? "");

                if (null != replacementResults)
                {
                    replacementResults.Append("Section 1: ");
                    replacementResults.Append("[-EXTENSION-]");
                    replacementResults.Append(" -> ");
                    replacementResults.AppendLine(requestExtension ?? "");
                }

                if (!string.IsNullOrEmpty(mailboxId))
                {
                    // In URL mode the mailbox id fills "$(mailboxId)", and in JSON mode it fills
                    // "[mailboxId]". Nothing changes when mailboxId is empty.
                    if (urlComponentEncode)
                    {
                        reqString = reqString.Replace("$(mailboxId)", mailboxId);
                        replacementResults?.Append("$(mailboxId)");
                    }
                    else
                    {
                        reqString = reqString.Replace("[mailboxId]", mailboxId);
                        replacementResults?.Append("[mailboxId]");
                    }

                    if (null != replacementResults)
                    {
                        replacementResults.Append("Section 2: ");
                        replacementResults.Append(urlComponentEncode ? "$(mailboxId)" : "[mailboxId]");
                        replacementResults.Append(" -> ");
                        replacementResults.AppendLine(mailboxId);
                    }
                }

                StringBuilder unreplaced = new StringBuilder();

                // configured
                reqString = JediApiPlaceholders.Replace(reqString, (toReplace) =>
                {
                    string configReplacement = toReplace?.Value ?? string.Empty;

                    if (toReplace?.Value != null && requestParams?.ContainsKey(toReplace.Value) != true)
                    {
                        if (!JwsSupport.Instance.ConfigValues.TryGetValue(toReplace.Value, out configReplacement))
                        {
                            if (toReplace.Value.StartsWith("[~"))
                            {
                                configReplacement = "";
                            }
                            else
                            {
                                configReplacement = toReplace.Value;     // orginal value

                                if (_MustValidate)
                                {
                                    if (0 < unreplaced.Length)
                                    {
                                        unreplaced.Append(", ");
                                    }
                                    unreplaced.Append(toReplace);
                                }
                            }
                        }

                        // Values are URL-encoded only when something was substituted. For example,
                        // a config value "5 6" becomes "5+6".
                        if (urlComponentEncode && configReplacement != toReplace.Value)
                        {
                            configReplacement = System.Web.HttpUtility.UrlEncode(configReplacement);
                        }
                    }

                    if (null != replacementResults)
                    {
                        if (configReplacement != toReplace?.Value)
                        {
                            replacementResults.Append("Section 3 JwsSupport.Instance.ConfigValues: ");
                            replacementResults.Append(toReplace?.Value ?? string.Empty);
                            replacementResults.Append(" -> ");
                            replacementResults.AppendLine(configReplacement);
                        }
                    }

                    return configReplacement;
                });

                // configured, named, and unnamed
                if (requestParams != null)
                {
                    // Keys are replaced as plain text in three passes. Keys from earlier passes
                    // are never looked for inside text inserted for "[saveMessage]" or
                    // "[content]".
                    for (var ordering = 0; ordering < _parameterOrdering.Length; ordering++)
                    {
                        foreach (KeyValuePair<string, string> requestParam in _parameterOrdering[ordering].Invoke(requestParams))
                        {
                            string replacement = requestParam.Value;
                            if (urlComponentEncode)
                            {
                                replacement = HttpUtility.UrlEncode(replacement);
                            }

                            // A value starting with '{' replaces the quoted key first, so a JSON
                            // object takes the place of the string literal. For example,
                            // {"a":"[obj]"} with {"x":1} gives {"a":{"x":1}}. URL encoding turns
                            // '{' into "%7b", so this applies only in JSON mode.
                            if (!string.IsNullOrEmpty(replacement) && replacement[0] == '{')
                            {
                                reqString = reqString.Replace('"' + requestParam.Key + '"', replacement);
                            }

                            // Any remaining occurrences, quoted or not, then receive the value.
                            reqString = reqString.Replace(requestParam.Key, replacement);
                            reqString = reqString.Replace(requestParam.Key, replacement);

                            if (null != replacementResults)
                            {
                                replacementResults.Append("Section 4 requestParams");
                                replacementResults.Append(_parameterOrderingDescriptions[ordering]);
                                replacementResults.Append(requestParam.Key);
                                replacementResults.Append(" -> ");
                                replacementResults.AppendLine(replacement);
                            }
                        }
                    }
                }

                // All unreplaced placeholders are logged together in one error line.
                if (_MustValidate && 0 < unreplaced.Length)
                {
                    logger.Error("ReplaceJwsSubstitutionParameters - unreplaced parameters: {0}", unreplaced.ToString());
                }
            }
            return reqString;
        }

        /// <summary>
        /// Produces the final URL, the JSON body and the request object actually sent. The
        /// mailbox's modseq, when nonzero, is stored as a data item first, and the request is
        /// optimized unless the caller says it already is.
        /// </summary>
        private Tuple<string, string, IJwsRequest> BuildStringAndUrl(IJwsRequest request,
            Dictionary<string, string> requestParams = null,
            string mailboxId = null,
            string server = null,
            bool requestIsOptimized = false,
            List<LocalAttachment> mailAttachments = null)
        {
            var currentModSeqNumber = JwsSupport.Instance.GetMessageModSeq(mailboxId);
            if (currentModSeqNumber != 0)
            {
                logger.Info("JwsSupport JwsRequestor.BuildStringAndUrl  modseq number found: {0}", currentModSeqNumber);
                JwsSupport.Instance.SetJwsDataItem("[messagesModSeq]", currentModSeqNumber.ToString());
            }

            // Whether a mailbox id was given is passed to the optimizer.
            var sendRequest = requestIsOptimized ? request : request.GetOptomizedRequest(requestParams, !string.IsNullOrEmpty(mailboxId));

            // The base URL is substituted in URL mode with the mailbox id and no extension, then
            // completed by MakeRequestUrl.
            var requestBase = ReplaceJwsSubstitutionParameters(sendRequest.GetBaseUrl(), requestParams, null, mailboxId, true);

            var apiUrl = MakeRequestUrl(requestBase, server);
            var content = sendRequest.GetSerializedJsonPayload(mailAttachments);
            if (!string.IsNullOrEmpty(content) && request != sendRequest)
            {
                // Only an optimized request's payload has "$(name)" rewritten to "[name]", so that
                // the JSON-mode pass below can fill it.
                content = JediSubQueryPlaceholders.Replace(content, "[$1]");
            }

            if (!string.IsNullOrEmpty(content))
            {
                // In JSON mode the mailbox id fills only "[-EXTENSION-]". The mailboxId argument
                // is not passed, so "[mailboxId]" resolves only through config values or
                // requestParams.
                content = ReplaceJwsSubstitutionParameters(content, urlComponentEncode:false, requestParams:requestParams, requestExtension:mailboxId);
            }

            if (currentModSeqNumber == 0)
            {
                logger.Info("JwsSupport JwsRequestor.BuildStringAndUrl  modseq number not found.  Request: {0}  Content {1}", requestBase, content);
            }

            // An optional display callback, when set, receives the URL.
            JwsSupport.Instance.TestStringDisplay?.Invoke(apiUrl, "Url: ");

            // Callers read the request id, the HTTP method and whether it is a batch from Item3,
            // the possibly optimized request.
            return new Tuple<string, string, IJwsRequest>(apiUrl, content, sendRequest);
        }

        /// <summary>
        /// The response handler is typed as object so that both MailRequest overloads can share
        /// this path.
        /// </summary>
        private WebRequestState MailRequestUntypedResponse(IJwsRequest request,
            Object responseHandler,
            bool skipErrorMessage = false,
            bool startAsyncRequest = true,
            Dictionary<string, string> requestParams = null,
            string extension = null,
            string mailboxId = null,
            string server = null,
            bool requestIsOptomized = false,
            List<LocalAttachment> mailAttachments = null,
            bool skipErrorInterceptor = false,
            bool doNotQueue = false,
            int delayOnRateLimit = 0)
        {
            var urlAndContent = BuildStringAndUrl(request, requestParams, mailboxId, server, requestIsOptomized, mailAttachments);

            return InternalMailRequest(urlAndContent.Item1,
                urlAndContent.Item2,
                urlAndContent.Item3.GetId(),
                responseHandler,
                urlAndContent.Item3.HttpMethod(),
                skipErrorMessage,
                startAsyncRequest,
                urlAndContent.Item3 is JwsBatchRequest,
                mailAttachments,
                skipErrorInterceptor,
                doNotQueue,
                delayOnRateLimit);
        }

        /// <summary>
        /// For JSON-reader callers. The error interceptor is attached unless skipErrorInterceptor
        /// is true.
        /// </summary>
        public WebRequestState MailRequest(IJwsRequest request,
            WebRequestJsonReader responseHandler,
            bool skipErrorMessage = false,
            bool startAsyncRequest = true,
            Dictionary<string, string> extraOpthings = null,
            string extension = null,
            string mailboxId = null,
            string server = null,
            bool requestIsOptomized = false,
            List<LocalAttachment> mailAttachments = null,
            bool doNotQueue = false,
            bool skipErrorInterceptor = false,
            int delayOnRateLimit = 0)
        {
            return MailRequestUntypedResponse(request, responseHandler, skipErrorMessage, startAsyncRequest, extraOpthings,
                extension, mailboxId, server, requestIsOptomized, mailAttachments, skipErrorInterceptor, doNotQueue, delayOnRateLimit);
        }

        /// <summary>
        /// For raw-data callers. This overload always passes true for skipErrorInterceptor, so
        /// MailErrorInterceptor never runs on these responses.
        /// </summary>
        public WebRequestState MailRequest(IJwsRequest request,
            WebRequestDataReader responseHandler,
            bool skipErrorMessage = false,
            bool startAsyncRequest = true,
            Dictionary<string, string> extraOpthings = null,
            string extension = null,
            string mailboxId = null,
            string server = null,
            bool requestIsOptomized = false,
            List<LocalAttachment> mailAttachments = null,
            bool doNotQueue = false,
            int delayOnRateLimit = 0)
        {
            return MailRequestUntypedResponse(request, responseHandler, skipErrorMessage, startAsyncRequest, extraOpthings,
                extension, mailboxId, server, requestIsOptomized, mailAttachments, true, doNotQueue, delayOnRateLimit);
        }

        #endregion

        #region Inline Mail Request - Output

        /// <summary>
        /// Sends the request and waits for the response, with a 61-second read and write timeout. A
        /// response that is not an HttpWebResponse records status OK. An HTTP error status surfaces
        /// as a WebException, which InlineSyncMailRequest handles.
        /// </summary>
        private StreamOrString GetStreamOrStringFormInlineRequest(WebRequestState state)
        {
            // Extended timeout- Jws batch calls now return as one output, so can be slower.  Error will occur on timeout
            state.Request.ReadWriteTimeout = 61000;
            state.StreamRequestSynchronous();
            WebResponse response = null;
            response = state.Request.GetResponse();
            state.StatusCode = (response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.OK;
            return new StreamOrString(response.GetResponseStream());
        }

        /// <summary>
        /// Sends a request synchronously and returns the parsed response object, or null on any
        /// failure. Passing false for startAsyncRequest keeps the state unqueued so that this
        /// method sends it itself.
        /// </summary>
        public JObject InlineSyncMailRequest(IJwsRequest request,
            bool skipErrorMessage = false,
            Dictionary<string, string> requestParams = null,
            string extension = null,
            string mailboxId = null,
            string server = null,
            bool requestIsOptimized = false,
            List<LocalAttachment> mailAttachments = null)
        {
            var urlAndContent = BuildStringAndUrl(request, requestParams, mailboxId, server, requestIsOptimized, mailAttachments);
            WebRequestState state = InternalMailRequest(urlAndContent.Item1, urlAndContent.Item2, urlAndContent.Item3.GetId(), null,
                urlAndContent.Item3.HttpMethod(), skipErrorMessage, false, urlAndContent.Item3 is JwsBatchRequest);

            try
            {
                StreamOrString response = GetStreamOrStringFormInlineRequest(state);

                state.ParsedJsonObject = null;
                // With skipErrorMessage set, the interceptor does not run and the result counts as
                // good.
                bool good = skipErrorMessage || MailErrorInterceptor(response, state, true);
                // The interceptor flagged an inline retry, so the first state leaves the active
                // set and a fresh state is built from the same URL and content.
                if(state.Retrying)
                {
                    // get a new web request created ('state') since reusing the old one doesn't work.  When reused it fills the old one instead of throwing 
                    CleanupActiveRequest(response, state);
                    state = InternalMailRequest(urlAndContent.Item1, urlAndContent.Item2, urlAndContent.Item3.GetId(), null,
                        urlAndContent.Item3.HttpMethod(), skipErrorMessage, false, urlAndContent.Item3 is JwsBatchRequest);
                    response = GetStreamOrStringFormInlineRequest(state);
                    state.ParsedJsonObject = null;
                    // Setting Retrying before the second interception stops it from asking for a
                    // third attempt.
                    state.Retrying = true;
                    good = skipErrorMessage || MailErrorInterceptor(response, state, true);
                }

                if (good)
                {
                    if (null != state.ParsedJsonObject)
                    {
                        return state.ParsedJsonObject;
                    }

                    // Reached when interception was skipped. A body that is not a JSON object
                    // makes this cast throw, and the general handler below catches it.
                    return (JObject)JsonConvert.DeserializeObject(response.GetString(), ExtensionMethods.ExtensionMethods.CurrentJsonSettings());
                }
            }
            catch (WebException e)
            {
                logger.Info(e);
                // The status is kept on the state, and Success is remapped to UnknownError so an
                // exception is never recorded as a success.
                state.ExceptionStatus = e.Status;
                if (e.Status == WebExceptionStatus.Success) state.ExceptionStatus = WebExceptionStatus.UnknownError;

                StreamOrString response;

                try
                {
                    response = new StreamOrString(e.Response.GetResponseStream());
                }
                catch (Exception)
                {
                    // With no readable error response, an empty string is intercepted instead. It
                    // becomes "{}", and the state's error status then decides what is reported.
                    response = new StreamOrString("");
                }

                // Any retry flag set here is not acted on, and the method returns null.
                if (!skipErrorMessage) MailErrorInterceptor(response, state, true);
            }
            catch (Exception e)
            {
                logger.Error(e, "Hard failure return from InlineSyncMailRequest.");

                // Any other exception shows a dialog built from the exception message, its HResult
                // and the number 6010.
                DialogHandler.ShowLanravexMessage(Resources.Error,
                    string.Format(Resources.JwsWindowsException, e.Message, e.HResult, 6010), null);
            }
            finally
            {
                // Runs on every exit, including successful returns, so the state used last always
                // leaves the active set.
                CleanupActiveRequest(null, state);
            }

            // Reached when interception reported failure or an exception was handled.
            return null;
        }
        #endregion
    }
}
