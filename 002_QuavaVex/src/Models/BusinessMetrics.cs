using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

using QuavaVex.Attributes;
using QuavaVex.Enums;
using QuavaVex.Ext;
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;

namespace QuavaVex.Models
{
    /// <summary>
    /// Class for firing metrics beacons (rapid and comscore) for each <see cref="BusinessMetricType"/>.
    /// The rapid domain can be overridden by configuration (prefname: TestConfig.RapidDomain).
    /// </summary>
    public class BusinessMetrics
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("BusinessMetrics.cs");

        private static BusinessMetrics _instance = null;

        public static BusinessMetrics Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BusinessMetrics();
                }
                return _instance;
            }
        }

        protected BusinessMetrics()
        {
            UseDefaultBrowseProvider = false;
            _rapidDomain = PrefCache.Instance.GetPref("TestConfig.RapidDomain", "geo.beacons.example", true);
            _queuedBeacons = new System.Collections.Generic.List<string>();

            this.ApplicationVersion = UpdateHandler.CurrentVersion;
        }

        /// <summary>
        /// True to use default browse provider.  Default browse provide will make requests
        /// to the comscore and rapid URLs.
        /// </summary>
        public bool UseDefaultBrowseProvider { get; set; }

        /// <summary>
        /// The provider to use for browse operations. If BrowseProvider is not set, and UseDefaultBrowseProvider
        /// is true, a default implementation provider is installed.
        /// </summary>
        public IBrowseProvider BrowseProvider {
            get
            {
                if (_browseProvider == null && UseDefaultBrowseProvider) {
                    _browseProvider = new DefaultBrowseProvider();
                }
                return _browseProvider; 
            }

            set
            {
                _browseProvider = value;
                FireQueuedBeacons();
            }
        }

        public string FormatAdUrlWithBusinessMetric(string adUrlFormat, BusinessMetricType type) {
            var urlSuffix = type.GetEnumAttribute<RelatedResourceIdSuffixAttribute>().ResourceIdSuffix;
            var rapidSpaceId = Properties.Resources.ResourceManager.GetString("Rapid_SpaceId" + urlSuffix);
            return String.Format(adUrlFormat, rapidSpaceId);
        }

        /// <summary>
        /// Fire browse beacons based on actual app experience. The view belongs to a specific application
        /// property enumerated by the BusinessMetricType, which controls constant properties (e.g.
        /// rapid spaceId, siteSection and comscore channel). Other properties are given as parameters.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="pageNameFormat"></param>
        /// <param name="viewContext"></param>
        /// <param name="mailKey"></param>
        /// <param name="query"></param>
        /// <param name="pageType"></param>
        /// <param name="previewPane"></param>
        public void TrackView(BusinessMetricType type, string pageNameFormat, string viewContext,
                    string mailKey, String query = "", PageType pageType = PageType.Utility, PreviewPane previewPane = PreviewPane.None)
        {
            try
            {
                // format the provided name with localized token
                var pageName = String.Format(pageNameFormat, Properties.Resources.ResourceManager.GetString("Rapid_PageName_Locale_Token"));

                // fire the comscore then rapid track calls
                var comscoreUrl = "";
                comscoreUrl = FireComscorePanel(pageName);
                FireComscoreTag(type, pageName, comscoreUrl);

                FireRapid(type, pageName, viewContext, mailKey, query, pageType, previewPane)
                    .ContinueWith(t => _logger.Error(t.Exception, "Exception in TrackView."), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in TrackView.");
            }
        }

        /// <summary>
        /// Builds the rapid beacon URL for a view and pings it through the browse provider,
        /// or queues it when no browse provider is available yet.
        /// </summary>
        protected async Task FireRapid(BusinessMetricType type, string pageName, string viewContext, string mailKey, string query, PageType pageType, PreviewPane previewPane)
        {
            Task<MetricsUserData.UserData> userDataTask =
                MetricsUserData.Instance.GetUserData();
            StringBuilder rapidUrl = new StringBuilder();

            var urlSuffix = type.GetEnumAttribute<RelatedResourceIdSuffixAttribute>().ResourceIdSuffix;
            var rapidSpaceId = Properties.Resources.ResourceManager.GetString("Rapid_SpaceId" + urlSuffix);
            var rapidSiteSection = Properties.Resources.ResourceManager.GetString("Rapid_SiteSection" + urlSuffix);

            rapidUrl.AppendFormat("https://{0}/b?s={1}", _rapidDomain, rapidSpaceId);
            rapidUrl.AppendFormat("&t={0}", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            rapidUrl.AppendFormat("&pg_name={0}", pageName.SafeEscapeDataString());
            rapidUrl.AppendFormat("&st_sec={0}", rapidSiteSection.SafeEscapeDataString());
            rapidUrl.AppendFormat("&pt={0}", pageType.GetEnumAttribute<MetricParamValueAttribute>().Value.SafeEscapeDataString());
            if (previewPane != PreviewPane.None)
            {
                rapidUrl.AppendFormat("&prvwpan={0}", previewPane.GetEnumAttribute<MetricParamValueAttribute>().Value.SafeEscapeDataString());
            }
            rapidUrl.AppendFormat("&vwContext={0}", viewContext.SafeEscapeDataString());
            if (!string.IsNullOrEmpty(mailKey))
            {
                rapidUrl.AppendFormat("&mKey={0}", mailKey.SafeEscapeDataString());
            }
            rapidUrl.Append("&prdct=lanravex-clientmail");

            rapidUrl.AppendFormat("&ver={0}", ApplicationVersion.SafeEscapeDataString());
            String env = "prod";

            if (UpdateHandler.ReleaseChannel == "alpha")
            {
                env = "qa";
            }
            rapidUrl.AppendFormat("&env={0}", env);
            if (!String.IsNullOrEmpty(query))
            {
                rapidUrl.AppendFormat("&query={0}", query.SafeEscapeDataString());
            }
            rapidUrl.Append("&navtype=client");

            // signed-in state of the active user account
            rapidUrl.AppendFormat("&_li={0}", UserAccount.Active.IsSignedIn ? 1 : 0);
            if (UserAccount.Active.IsSignedIn && !String.IsNullOrEmpty(UserAccount.Active.Guid))
            {
                rapidUrl.AppendFormat("&_lGUID={0}", UserAccount.Active.Guid.SafeEscapeDataString());
            }
            rapidUrl.AppendFormat("&adFree={0}", !UserAccount.Active.IsAdSupported ? "true" : "false");

            MetricsUserData.UserData userData = null;
            if (Application.Current != null)
            {
                userData = await userDataTask;
            }
            if ((userData != null) && (userDataTask.Status == TaskStatus.RanToCompletion))
            {
                string bx = userData.GetItemValue("BX");
                string a1 = userData.GetItemValue("A1");
                if (!String.IsNullOrEmpty(bx))
                {
                    rapidUrl.AppendFormat("&bx={0}", bx.SafeEscapeDataString());
                }
                if (!String.IsNullOrEmpty(a1))
                {
                    rapidUrl.AppendFormat("&_a1s={0}", a1.SafeEscapeDataString());
                }
            }

            if (BrowseProvider == null)
            {
                _queuedBeacons.Add(rapidUrl.ToString());
            }
            else
            {
                BrowseProvider.Ping(rapidUrl.ToString());
            }
        }

        /// <summary>
        /// fire comscore panel
        /// </summary>
        /// <param name="name">
        /// Used to construct the comscore c4 Url.  Note, this is not the page name and does not include comscore
        /// RNG and other metrics params.
        /// </param>
        /// <returns>The panel url.</returns>
        protected string FireComscorePanel(string name)
        {
            StringBuilder comscoreUrl = new StringBuilder();
            string comscoreChannel = "LANRAVEX";
            string comscorePropertyId = "aolpropmail";

            comscoreUrl.AppendFormat("https://cdn.desktop.example/cdn/metrics{0}?", QuavaVex.Properties.Resources.Comscore_Url_Path);

            comscoreUrl.AppendFormat("rn={0}", randomGenerator.Next().ToString());
            comscoreUrl.AppendFormat("&pagename={0}&channel={1}&subchannel={2}",
                    name.SafeEscapeDataString(),
                    comscoreChannel,
                    comscorePropertyId);

            if (BrowseProvider == null)
            {
                _queuedBeacons.Add(comscoreUrl.ToString());
            }
            else
            {
                BrowseProvider.Ping(comscoreUrl.ToString());
            }
            return comscoreUrl.ToString();
        }

        /// <summary>
        /// fire comscore tag for the channel of the given type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name">The page name.</param>
        /// <param name="comscoreUrl">The panel url.</param>
        protected void FireComscoreTag(BusinessMetricType type, string name, string comscoreUrl)
        {
            StringBuilder requestUrl = new StringBuilder();

            requestUrl.Append("https://sb.scorecardresearch.com/b");

            // RNG number
            requestUrl.AppendFormat("?rn={0}", randomGenerator.Next().ToString());

            requestUrl.Append("&c1=2&c2=1000009");

            // comscore comscoreURL.
            requestUrl.AppendFormat("&c4={0}", comscoreUrl.SafeEscapeDataString());

            // comscoreChannel
            var urlSuffix = type.GetEnumAttribute<RelatedResourceIdSuffixAttribute>().ResourceIdSuffix;
            var channel = Properties.Resources.ResourceManager.GetString("Comscore_Channel" + urlSuffix);

            requestUrl.AppendFormat("&c5={0}", channel.SafeEscapeDataString());

            // comscoreURL again
            requestUrl.AppendFormat("&c7={0}", comscoreUrl.SafeEscapeDataString());

            // comscorePageName
            requestUrl.AppendFormat("&c8={0}", name.SafeEscapeDataString());

            if (BrowseProvider == null)
            {
                _queuedBeacons.Add(requestUrl.ToString());
            }
            else
            {
                BrowseProvider.Ping(requestUrl.ToString());
            }
        }

        /// <summary>
        /// Fires the queued beacons after the BrowseProvider gets set
        /// </summary>
        protected void FireQueuedBeacons()
        {
            if (BrowseProvider == null)
            {
                throw new Exception("BusinessMetrics FireQueuedBeacons expects non-empty browseProvider");
            }
            foreach (var url in _queuedBeacons)
            {
                BrowseProvider.Ping(url);
            }
            _queuedBeacons.Clear();
        }

        /// <summary>
        /// Browse provider that pings urls through the web requestor.
        /// </summary>
        private class DefaultBrowseProvider : IBrowseProvider
        {
            public void Browse(string url, System.Collections.Generic.Dictionary<string, string> headers, BrowseResponseDelegate browseResponseDelegate)
            {
                // Not supported.
            }

            public void Ping(string url)
            {
                WebRequestor.Instance.GetAsynchronous(url, "", (WebRequestDataReader)null, true);
            }
        }

        /// <summary>
        /// The application version to send with each view beacon. Defaults to the current
        /// application version.
        /// </summary>
        public string ApplicationVersion { get; set; }
        private Random randomGenerator = new Random();
        private string _rapidDomain;
        private static Regex versionRegexp = new Regex(@"(\d+)\.(\d+)\.(\d+)");
        private System.Collections.Generic.List<string> _queuedBeacons;
        private IBrowseProvider _browseProvider = null;
    }
}
