using QuavaVex.ExtensionMethods;
using QuavaVex.Ext;
using QuavaVex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuavaVex.Models
{
    public class PhishingDetector
    {
        private static PhishingDetector _instance = null;

        private object _dataLock = new object();
        private readonly List<string> _allowListedSites = new List<string>();
        private static Regex _phishingCheckResponseRegex =
            new Regex(@"^\s*(0|1)\s+([^\s]*)", RegexOptions.Compiled);
        private static string _phishingCheckApi = @"https://phishlock.sentrybay.com:443/checkurl";

        public static PhishingDetector Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PhishingDetector();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Handler should take a url and fail-safely open it in a new tab.
        /// </summary>
        /// <param name="url"></param>
        public delegate void PhishingDetectedHandler(string url);

        public void AsyncPhishingCheck(string url, PhishingDetectedHandler handler)
        {
            // Allow-listed sites are not checked again, to save some network connections.
            bool isAllowListed = false;
            lock (_dataLock)
            {
                if (_allowListedSites.Any(w => AreUrlsSameForPhishingStatus(w, url)))
                {
                    isAllowListed = true;
                }
            }

            if (!isAllowListed)
            {
                WebRequestState requestState =
                    new WebRequestState(HandleResponse, handler, true);
                requestState.Method = "POST";
                string requestBody = string.Format("url={0}", url.SafeEscapeDataString());
                requestState.ContentType = "application/x-www-form-urlencoded";
                requestState.ExcludeAuthorizationHeader = true;

                WebRequestor.Instance.RequestAsynchronous(_phishingCheckApi,
                                                          requestBody,
                                                          requestState, null, true);
            }
        }

        public void AllowList(string url)
        {
            lock (_dataLock)
            {
                if (!_allowListedSites.Any(w => AreUrlsSameForPhishingStatus(w, url)))
                {
                    _allowListedSites.Add(url);
                }
            }
        }

        /// <summary>
        /// Used for matching if urls should share the allowlist, which gets reset when the user
        /// signs in or out.
        /// Currently matches only the scheme, host, port and path with no query or fragment.
        /// Urls that cannot be parsed are compared as plain strings.
        /// </summary>
        /// <param name="url1"></param>
        /// <param name="url2"></param>
        /// <returns></returns>
        public static bool AreUrlsSameForPhishingStatus(string url1, string url2)
        {
            try
            {
                Uri urlObj1 = new Uri(url1);
                Uri urlObj2 = new Uri(url2);
                return Uri.Compare(urlObj1, urlObj2,
                                   UriComponents.Scheme |
                                   UriComponents.Host |
                                   UriComponents.Port |
                                   UriComponents.Path,
                                   UriFormat.Unescaped,
                                   StringComparison.OrdinalIgnoreCase) == 0;
            }
            catch (Exception)
            {
                // Default to an exact match for a failed Uri conversion
                return url1 == url2;
            }
        }

        protected PhishingDetector()
        {
            UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
        }

        private void UserAccount_ActiveUserChanged(object sender,
            UserAccount.ActiveUserChangedEventArgs e)
        {
            // Clear the allow-list of sites to recheck when a user logs out or in
            if (e.Change == UserAccount.UserChange.signedInComplete ||
                e.Change == UserAccount.UserChange.signedOut)
            {
                lock (_dataLock)
                {
                    _allowListedSites.Clear();
                }
            }
        }

        public bool HandleResponse(StreamOrString response, WebRequestState requestState)
        {
            PhishingDetectedHandler handler =
                requestState.Context as PhishingDetectedHandler;
            if (handler != null)
            {
                string resString = response.GetString();
                Match phishingCheckResponseMatch =
                    _phishingCheckResponseRegex.Match(resString);

                if (phishingCheckResponseMatch.Success)
                {
                    if (phishingCheckResponseMatch.Groups.Count > 2)
                    {
                        if (phishingCheckResponseMatch.Groups[1].Value == "1")
                        {
                            handler(phishingCheckResponseMatch.Groups[2].Value);
                        }
                    }
                }
                Metrics.Instance.TrackDiagnostic("PhishlockCallSucceeded", null);
            }
            return true; // Remove request from real-time tracking
        }
    }
}
