/*
 * Fetches the privacy opt-out data once and parses it when first asked for. Creating the single
 * instance starts an asynchronous GET and keeps its task. DoNotSellData later waits on that task,
 * checks the status, reads the body and deserializes the JSON into DoNotSellInfo, caching the
 * result. Calling InitInstance early lets the request run before the data is first needed.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using NLog;
using Splat;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Models
{
    class PrivacyData
    {

        #region singleton interface

        private static PrivacyData instance = null;
        private PrivacyData()
        {
            // Starting the request here means it is sent once, when the instance is first created.
            FetchData();
        }

        public static void InitInstance()
        {
            if (instance == null)
            {
                instance = new PrivacyData();
            }
        }

        public static PrivacyData Instance
        {
            get
            {
                if (instance == null)
                {
                    InitInstance();
                }

                return instance;
            }
        }
        #endregion

        /// <summary>
        /// The address is read from a test configuration pref, with a built-in fallback, when the
        /// instance is built.
        /// </summary>
        private readonly string DoNotSellDataUrl = PrefCache.Instance.GetPref("TestConfig.Privacy.DoNotSellURL", "https://chat.desktop.example/desktop-chat/ccpa/jurisdiction/getPrivacyData", true);
        protected Task<HttpResponseMessage> _fetchTask;
        protected DoNotSellInfo _doNotSellInfo;

        public DoNotSellInfo DoNotSellData
        {
            get
            {
                // Only a successful parse fills the cache; after a failure the field stays null,
                // so the next read tries again on the same finished task instead of sending a new
                // request.
                if (_doNotSellInfo == null)
                {
                    // synchrounus - intended
                    try
                    {
                        // Result blocks the calling thread until the response arrives; a
                        // non-success status throws here and the getter returns null. If the
                        // request could not be created, _fetchTask is null and that error is
                        // likewise logged with null returned.
                        _fetchTask.Result.EnsureSuccessStatusCode();
                        var asyncJson = _fetchTask.Result.Content.ReadAsStringAsync();
                        string json = asyncJson.Result;
                        _doNotSellInfo = json.FromJson<DoNotSellInfo>();
                    }
                    catch (Exception exc)
                    {
                        logger.Error(exc, "Failed to fetch privacy data");
                    }
                }
                return _doNotSellInfo;
            }
        }

        private Logger logger = LogManager.GetLogger("PrivacyData");

        protected void FetchData()
        {
            try
            {
                // The current UTC ticks are appended so no two requests share a URL and an HTTP
                // cache cannot answer with an older reply.
                var request = new HttpRequestMessage()
                {
                    RequestUri = new System.Uri(DoNotSellDataUrl + "?timestamp=" + DateTime.UtcNow.Ticks),
                    Method = HttpMethod.Get,
                };
                // Sends the UI culture name as Accept-Language, falling back to "en-US" when it
                // cannot be read.
                string acceptLang = System.Threading.Thread.CurrentThread?.CurrentUICulture?.Name ?? "en-US";
                request.Headers.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue(acceptLang));

                // When this test pref is on, a fixed cookie is added to the request.
                if (PrefCache.Instance.GetPref("TestConfig.Privacy.DoNotSell.ForceEnable", false, true))
                {
                    request.Headers.Add("Cookie", "ATEST=optedIn");
                }
                _fetchTask = Util.HttpClientWrapper.Client.SendAsync(request);
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Failed to create fetch privacy data");
            }
        }

        public class DoNotSellInfo
        {
            public string Label { get; set; }
            public string Url { get; set; }

            public bool ShowDAAPrivacyRightsIcon { get; set; } = false;

            public bool IsValid()
            {
                // Valid only when both a label and a link are present; ShowDAAPrivacyRightsIcon
                // plays no part in it.
                return !string.IsNullOrEmpty(Label) && !string.IsNullOrEmpty(Url);
            }
        }
    }
}
