/*
 * Reads and saves user preferences and fetches mail signatures against one preferences service
 * base URL. Settings calls go through WebRequestor and resolve a TaskCompletionSource from its
 * callback. Signatures use HttpClient with a bearer token and a shared cancellation source. A
 * sign-out cancels that source and swaps in a new one.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json.Linq;
using NLog;

namespace QuavaVex.Util.Preferences
{
    using System.Threading.Tasks;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net;
    using ExtensionMethods;
    using Models;
    using Models.Email;
    using System.Web.Script.Serialization;
    using System.Threading;

    public class PasHandler
    {
        private readonly string getSignaturesUrl;
        private readonly string getSettingsUrl;
        private readonly string saveSettingsUrl;

        private static PasHandler instance = null;

        public const string SignatureKey = "SignatureDWEB";

        private readonly Lazy<JavaScriptSerializer> serializer = new Lazy<JavaScriptSerializer>(OnInit);

        private Logger logger = LogManager.GetLogger("preferencesHandler");

        private CancellationTokenSource _cancellation = new CancellationTokenSource();

        /// <summary>
        /// The three endpoints are built once from the base URL, so a later change to it is not
        /// picked up by this singleton.
        /// </summary>
        private PasHandler() {
            string pasUrlBase = PrefsHandler.PreferencesServiceUrl;
            getSettingsUrl = pasUrlBase + "getSettings/";
            saveSettingsUrl = pasUrlBase + "saveSettings";
            getSignaturesUrl = pasUrlBase + "getSettings/v2/";
            UserAccount.ActiveUserChanged += OnUserChanged;
        }

        private JavaScriptSerializer Serializer => serializer.Value;

        public static PasHandler Instance {
            get {
                if (instance == null) {
                    instance = new PasHandler();
                }
                return instance;
            }
        }

        /// <summary>
        /// Flags whether or not the signature have been fetched through PAS for the Active UserAccount.
        /// </summary>
        public bool SignaturesFetched { get; private set; }

        private static JavaScriptSerializer OnInit() {
            return new JavaScriptSerializer {MaxJsonLength = int.MaxValue};
        }

        #region Public

        /// <summary>
        /// Wraps the pair in a one-entry JSON object, e.g. key "a" with value 1 is sent as {"a":1}.
        /// </summary>
        public Task SaveAsync(string key, object value) {
            var dictionary = new Dictionary<string, object> {[key] = value};
            return ProcessAsync<object>(
                saveSettingsUrl, Serializer.Serialize(dictionary), "application/json");
        }

        /// <summary>
        /// The key itself is the plain-text request body posted to getSettings/.
        /// </summary>
        public async Task<T> GetAsync<T>(string key) where T : new() {
            return await ProcessAsync<T>(getSettingsUrl, key, "text/plain");
        }

        /// <summary>
        /// Fetches the signatures through the `HttpClient` rather than the `WebRequestor`.
        /// </summary>
        /// <returns>A collection of <see cref="MailSignature"/></returns>
        public async Task<IEnumerable<MailSignature>> GetSignaturesAsync() {
            IEnumerable<MailSignature> retVal = null;
            try {
                // Appending the current UTC ticks makes each request URL differ from earlier ones.
                using (var request = new HttpRequestMessage(HttpMethod.Get, getSignaturesUrl + "?unique=" + DateTime.UtcNow.Ticks) {
                    Headers = {
                        Authorization = new AuthenticationHeaderValue("Bearer", UserAccount.Active.EncodedToken),
                    },
                }) {
                    using (var response = await HttpClientWrapper.Client.SendAsync(request, _cancellation.Token))
                    if (response.StatusCode == HttpStatusCode.OK) {
                        var body = await response.Content.ReadAsStringAsync();
                        if (!string.IsNullOrWhiteSpace(body) && !_cancellation.Token.IsCancellationRequested) {
                            // The recursive-descent path takes the first SignatureDWEB property
                            // found at any depth of the response.
                            var jSignature = JObject.Parse(body).SelectToken($"$..{SignatureKey}");
                            retVal = jSignature?.ToObject<IEnumerable<MailSignature>>();
                        }
                        // Set on any 200 response, even when the body was blank or the request was
                        // cancelled and nothing was parsed.
                        SignaturesFetched = true;
                    }
                    else {
                        SignaturesFetched = false;
                    }
                }
            }
            catch (HttpRequestException e) {
                SignaturesFetched = false;
                logger.Error($"Error getting signatures. {e?.InnerException?.Message ?? e.Message}");
            }
            catch(Exception ex) {
                SignaturesFetched = false;
                logger.Error(ex);
            }
            // Callers never receive null; a failure or a missing token yields an empty list.
            return retVal ?? new List<MailSignature>();
        }

        #endregion
       
        #region private

        /// <summary>
        /// Every call is sent as POST. The returned task completes only from the request callback
        /// or the catch block below. TrySetResult and TrySetException let only the first outcome
        /// stick.
        /// </summary>
        private Task<T> ProcessAsync<T>(string endpoint, string payload = null, string contentTypeOverride = "", Dictionary<string, string> additionalHeaders = null) where T: new() 
        {
            var retVal = new TaskCompletionSource<T>();

            try {
                var state = new WebRequestState(new WebRequestDataReader(
                    (message, requestState) => {

                    if(!requestState.IsIntendedForCurrentUser) {
                        // A response meant for a different user resolves with a fresh default T,
                        // so awaiting callers are not left hanging.
                        retVal.TrySetResult(new T());
                        return true; //this request is not intended for this user but we should still mark it completed
                    }

                    string rawResponse = message.GetString();

                    var deserialized = Serializer.SafeDeserializeOrNew<T>(rawResponse);

                    retVal.TrySetResult(deserialized);
                    
                    // The result has already been set above; a blank response is only logged here.
                    if (string.IsNullOrWhiteSpace(rawResponse)) {
                        logger.Error(
                                "Failed to parse preferences data: serverResponse is not NULL but GetString returned blank.");
                    }
                    return true;
                }));

                state.NeadsMainThread = false; //dont jump to UI thread

                //optional extra fields
                state.Method = "POST";

                if (!string.IsNullOrWhiteSpace(contentTypeOverride)) {
                    state.ContentType = contentTypeOverride;
                }

                if (additionalHeaders != null) {
                    foreach (var kvp in additionalHeaders) {
                        state.RequestHeaders.Add(kvp.Key, kvp.Value);
                    }
                }

                WebRequestor.Instance.RequestAsynchronous(endpoint, payload, state);

            }
            catch (Exception e) {
                logger.Error(e, "Error processing PAS request. URL: {0}", endpoint);
                // Only setup failures before the request is queued reach this point.
                retVal.TrySetException(e);
            }
            return retVal.Task;
        }

        private void OnUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e) {
            if(e.Change == UserAccount.UserChange.signedOut) {
                try {
                    SignaturesFetched = false;
                    // Cancelling stops any in-flight signature fetch that holds the old token.
                    _cancellation.Cancel();
                }
                finally {
                    // The replacement happens in finally so later requests get a usable token even
                    // if Cancel throws.
                    _cancellation = new CancellationTokenSource();
                }
            }
        }

        #endregion
       
    }

}
