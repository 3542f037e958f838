/*
 * Supplies the OAuth endpoints, scope and client credentials for one identity provider, and runs
 * its web-session bootstrap and sign-out. One shared instance is created lazily, and its domain,
 * secret and client id are read from the pref cache with built-in defaults. GetWebSessionUrl
 * deletes old auth cookies and posts the refresh token for a bootstrap code. WebTokenHandler turns
 * the JSON reply into a web-session POST plus an "AS" cookie, which it sets through CEF's global
 * cookie manager. Only when CEF reports success does SetCookieCallback pass the saved URL and post
 * body to the caller's callback.
 */
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using Application = System.Windows.Application;

namespace QuavaVex.Models
{
    public class OathIdentityProvider : IdentityProvider
    {
        private static OathIdentityProvider _instance;
        /// <summary>
        /// Set by WebTokenHandler and read later in SetCookieCallback; it is null when the last
        /// token reply lacked a required field.
        /// </summary>
        private QuavaVex.Util.Auth.UrlDisplay _urlCallback;
        /// <summary>
        /// Kept in a field so the callback object stays referenced while CEF completes
        /// asynchronously; GC.KeepAlive in SetCookieCallback relies on this.
        /// </summary>
        private ISetCookieCallback _setCookieCallback;

        /// <summary>
        /// Created on first access and reused after that; the constructor is protected, so other
        /// code obtains the provider through this property.
        /// </summary>
        public static OathIdentityProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new OathIdentityProvider();
                }
                return _instance;
            }
        }
        private string _displayUrl = String.Empty;
        private string _query = String.Empty;
        private string _asCookie = String.Empty;
        /// <summary>
        /// Crumb from the last token reply; it is used in the web-session POST, in the cookie
        /// check, and later in the logout URL built by WebSignout.
        /// </summary>
        private string _webSessionBootstrapCrumb = "";

        protected OathIdentityProvider()
        {
            RequestAuthorizationApi = "oauth2/request_auth";
            RequestTokenApi = "oauth2/get_token";
            GetUserDataApi = "";
            WebSessionApi = "oauth2/web-session";
            Scope = "openid sdct-w mail-w sdps-r sdpp-w ycal-w";
            RedirectUri = "https://desktop.lanravex.com";
            WebSessionRedirectUri = "https://websession.desktop.lanravex.com";
            SignoutApi = "oauth2/revoke";

            // The QA feature flag picks the defaults, which are handed to the pref cache as
            // fallbacks for the three TestConfig keys.
            bool qa = QuavaVex.Util.FeatureFlags.Instance.HasFeatureFlag("-QA-");
            string defaultAuthDomain = qa ? "https://api.login.lanravex.com": "https://api.login.lanravex.com";
            AuthDomain = PrefCache.Instance.GetPref("TestConfig.Idp.Oath.AuthDomain", defaultAuthDomain, true);
            string defaultAuthSecret = qa ? "YOUR_QA_AUTH_SECRET": "YOUR_AUTH_SECRET";
            AuthSecret = PrefCache.Instance.GetPref("TestConfig.Idp.Oath.AuthSecret", defaultAuthSecret, true);
            string defaultClientId = qa ? "YOUR_QA_CLIENT_ID" :
				"YOUR_CLIENT_ID";
            ClientId = PrefCache.Instance.GetPref("TestConfig.Idp.Oath.ClientId", defaultClientId, true);
        }

        /// <summary>
        /// With a null or empty screen name, the base URL is returned unchanged; otherwise hint,
        /// display, source, nonce and region parameters are appended.
        /// </summary>
        public override string GetSignOnUrl(string screenname, bool rememberPassword)
        {
            string url = base.GetSignOnUrl(screenname, rememberPassword);
            if (screenname != null && 0 < screenname.Length)
            {
                // WebUtility.UrlEncode turns spaces into '+', so "a b" becomes "&login_hint=a+b".
                url += "&login_hint=" + WebUtility.UrlEncode(screenname);
                url += "&display=narrow"; // for olsSignIn
                url += "&src=loki";
                url += "&nonce=" + WebUtility.UrlEncode(QuavaVex.Util.Auth.StateHash.Instance.GenerateNonce());
                // The region comes from the installed UI culture, not the current one; for example
                // "en-US" gives "&intl=US".
                url += "&intl=" + new RegionInfo(CultureInfo.InstalledUICulture.Name).TwoLetterISORegionName;
            }
            return url;
        }

        /// <summary>
        /// Names of the cookies cleared before a new bootstrap; they are matched exactly and
        /// case-sensitively.
        /// </summary>
        private static string[] _oathAuthCookies = new string[] { "OTH", "OTHP", "BX", "A1", "A3", "A1S" };

        /// <summary>
        /// Signs in to account to get a "web session"
        /// </summary>
        /// <param name="urlCallback"></param>
        public override void GetWebSessionUrl(QuavaVex.Util.Auth.UrlDisplay urlCallback)
        {
            // First dump any existing cookies (olsSignIn/idpRedirect result 
            // in stale cookies from prior session upon a new bootstrap being set).

            QuavaVex.Util.CefHandler.Instance.DeleteCookies(false,
                (domain, name) =>
                {
                    bool delete = false;
                    // Only cookies on subdomains of the provider's domain are deleted, never on
                    // the bare dot-domain or the login host. So an "A1" cookie on an api subdomain
                    // goes, while the same name on the login host stays.
                    if (domain.EndsWith(".lanravex.com") && domain != ".lanravex.com" && domain != "login.lanravex.com" && _oathAuthCookies.Any(n => name == n))
                    {
                        delete = true;
                    }
                    return delete;
                });

            string url = string.Format("{0}/{1}", AuthDomain, RequestTokenApi);
            // Trades the stored refresh token for a bootstrap code. All four values are
            // form-encoded because they go into an application/x-www-form-urlencoded style body.
            string postData = string.Format("grant_type=bootstrap_code&refresh_token={0}&client_id={1}&client_secret={2}&dest_url={3}",
                System.Web.HttpUtility.UrlEncode(UserAccount.Active.OnLineRefreshToken),
                System.Web.HttpUtility.UrlEncode(ClientId),
                System.Web.HttpUtility.UrlEncode(AuthSecret),
                System.Web.HttpUtility.UrlEncode(WebSessionRedirectUri)
                );

            QuavaVex.Util.WebRequestor.Instance.PostAuthAsynchronous(url, postData,
                (tokenData, context) =>
                {
                    // The reply is handed on to WebTokenHandler with the caller's urlCallback
                    // captured by the closure; the request context is passed along unused.
                    return WebTokenHandler(tokenData, context, urlCallback);
                },
                null);
        }

        /// <summary>
        /// Identity Provider response to IDP session redirect to 'RedirectUri').
        /// </summary>
        /// <remarks>
        /// This can be overriden such as to implement any IDP sign-in related state machine elements
        /// or related debug information such as inspection of HttpResponse.
        /// </remarks>
        public override void ValidateIdpRedirect(string url, NameValueCollection headers)
        {
            // Only redirects to the web-session URI are checked; every other URL, or a null or
            // empty one, is ignored.
            if (!string.IsNullOrEmpty(url) && url.StartsWith(WebSessionRedirectUri))
            {
                bool fs = false;

                if (headers != null)
                {
                    try 
                    {
                        // Set-Cookie values arrive comma-joined, so each comma-separated piece is
                        // tested for an "FS=" prefix. A missing header makes the indexer return
                        // null, and the resulting exception is swallowed, which leaves fs false.
                        fs = headers["Set-Cookie"].Split(',')
                                                  .Any(s => s.Trim().StartsWith("FS=", StringComparison.OrdinalIgnoreCase));
                    }
                    catch(Exception)
                    { }
                }

                // A missing FS cookie is only tracked and logged; nothing is thrown and the
                // redirect is not blocked.
                if (!fs)
                {
                    string s = string.Format("api response did not set FS cookie");

                    Metrics.Instance.TrackEvent("WebSessionBootstrapError",
                        new Dictionary<string, string>
                    {
                        { "c_str1", s }
                    });

                    _logger.Error("WebSessionBootstrapError {0}", s);
                }
            }
        }

        /// <summary>
        /// Returns true once the cookie-setting step has been dispatched, not when the cookie is
        /// actually set. The outcome arrives later through SetCookieCallback, which alone decides
        /// whether urlCallback runs.
        /// </summary>
        protected bool WebTokenHandler(
            QuavaVex.Util.StreamOrString tokenData,
            object context,
            QuavaVex.Util.Auth.UrlDisplay urlCallback)
        {
            bool isSet = false;
            string json = tokenData.GetString();

            string accessToken = FindJsonString("access_token", json, "");
            _webSessionBootstrapCrumb = FindJsonString("aCrumb", json, "");
            _asCookie = FindJsonString("asCookie", json, "");
            
            // Earlier state is cleared first, so a reply missing any field leaves nothing from a
            // previous bootstrap for SetCookieCallback to show.
            _displayUrl = string.Empty;
            _query = string.Empty;
            _urlCallback = null;
            _setCookieCallback = null;

            // All three fields are required; if any is empty, no cookie is set and false is
            // returned.
            if (!string.IsNullOrEmpty(accessToken) && 
                !string.IsNullOrEmpty(_webSessionBootstrapCrumb) &&
                !string.IsNullOrEmpty(_asCookie) )
            {
                string url = string.Format("{0}/{1}", AuthDomain, WebSessionApi);
                string postData = string.Format("access_token={0}&dest_url={1}&client_id={2}&acrumb={3}",
                    System.Web.HttpUtility.UrlEncode(accessToken),
                    System.Web.HttpUtility.UrlEncode(WebSessionRedirectUri),
                    System.Web.HttpUtility.UrlEncode(this.ClientId),
                    System.Web.HttpUtility.UrlEncode(_webSessionBootstrapCrumb));

                // The web-session POST is not sent here; URL and body are saved so that
                // urlCallback can receive them after the cookie is in place.
                _displayUrl = url;
                _query = postData;
                _urlCallback = urlCallback;

                CefSharp.Cookie cookie = new CefSharp.Cookie();

                // The CEF cookie manager API expects the protocol parameter to contain a valid prefix before
                // the domain only w/o leading dot.  _protocol prefix can be reset in parsing.
                string _protocol = "http://";

                // IDS4 cookie header text can have interleaved keyword=value pairs and values with no keyword.
                // We'll just take the values only and use field posistion.

                foreach (var pair in _asCookie.Split(';'))
                {
                    // Keys are trimmed and lowercased, but values are not. For "abc=1; Domain=.d;
                    // Path=/; Secure" this gives Value "abc=1", Domain ".d", Path "/" and the
                    // https prefix. Any unrecognised segment becomes the whole value, so the last
                    // such segment wins.
                    var av = pair.Split('=');
                    if (av.Length == 0)
                        continue;

                    switch (av[0].Trim().ToLowerInvariant())
                    {
                        case "domain":
                            // A value that itself contains '=' splits into more than two parts,
                            // and the attribute is then skipped.
                            if (av.Length != 2)
                                continue;
                            cookie.Domain = av[1];
                            continue;
                        case "expires":
                            if (av.Length != 2)
                                continue;
                            // An unparsable date throws FormatException here, before any cookie
                            // reaches CEF.
                            cookie.Expires = Convert.ToDateTime(av[1], CultureInfo.InvariantCulture);
                            continue;
                        case "path":
                            if (av.Length != 2)
                                continue;
                            cookie.Path = av[1];
                            continue;
                        case "httponly":
                            cookie.HttpOnly = true;
                            continue;
                        case "secure":
                            cookie.Secure = true;
                            // A Secure cookie must be registered under an https URL, so the prefix
                            // passed to SetCookie switches with it.
                            _protocol = "https://";
                            continue;
                        default:
                            cookie.Value = pair;
                            continue;
                    }
                }

                cookie.Creation = DateTime.Now;
                cookie.LastAccess = DateTime.Now;

                // The crumb from the JSON must appear inside the cookie value. A mismatch is only
                // tracked and logged, and the cookie is still set. The log shows the crumb but
                // never the cookie value.
                if (string.IsNullOrEmpty(_webSessionBootstrapCrumb) || 
                    string.IsNullOrEmpty(cookie.Value) ||
                    cookie.Value.IndexOf(_webSessionBootstrapCrumb) == -1)
                {
                    string s = string.Format("Crumb param ({0}) and cookie value ({1}) different", _webSessionBootstrapCrumb, string.IsNullOrEmpty(cookie.Value) ? "<empty>" : "<redacted>");

                    Metrics.Instance.TrackEvent("WebSessionBootstrapError",
                        new Dictionary<string, string>
                    {
                    { "c_str1", s }
                    });

                    _logger.Error("WebSessionBootstrapError {0}", s);
                }

                // The name is forced to "AS" regardless of what the parsed header contained.
                cookie.Name = "AS";

                ICookieManager cookieManager = Cef.GetGlobalCookieManager();
                // This is set before dispatch, so true is returned even when the manager turns out
                // to be disposed and no callback ever fires.
                isSet = true;

                // Due to SOCKS cookie threadAffinity issue, synchronize the wait.
                Application.Current.Dispatcher.Invoke(()=>
                {
                    // Dispatcher.Invoke blocks until this runs on the UI thread. With a disposed
                    // manager, only an error is logged, so urlCallback is never reached.
                    if(!cookieManager.IsDisposed)
                    {
                        // A new adapter is made for each attempt and kept in the field until
                        // SetCookieCallback finishes.
                        _setCookieCallback = new CookiesReady(SetCookieCallback);
                        try
                        {
                            cookieManager.SetCookie(_protocol + cookie.Domain, cookie, _setCookieCallback);
                        }
                        catch(Exception)
                        {
                            // An exception from SetCookie is routed into the same failure path as
                            // CEF reporting false.
                            _setCookieCallback.OnComplete(false);
                        }
                    }
                    else
                    {
                        _logger.Error("Set cookie failed: Cookie manager is disposed.");
                    }
                });
            }

            return isSet;
        }

        private void SetCookieCallback(bool s)
        {
            // CEF may complete on its own thread, so the handling is posted to the UI dispatcher.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (s == false)
                {
                    string errString = string.Format("CEF failed to set cookie");

                    Metrics.Instance.TrackEvent("WebSessionBootstrapError",
                        new Dictionary<string, string>
                    {
                        { "c_str1", errString }
                    });

                    _logger.Error("WebSessionBootstrapError {0}", errString);

                    // On failure, the account is still marked web-ready, while the display
                    // callback is skipped.
                    UserAccount.Active.IsWebReady = true; //API failsafe
                }
                else
                if (_urlCallback != null)
                {
                    _urlCallback(_displayUrl, _query);
                }
                // Keeps the adapter referenced until this point, so it cannot be collected while
                // CEF still holds it.
                GC.KeepAlive(_setCookieCallback);
            }));
        }

        public override void Signout(QuavaVex.Util.WebRequestDataReader callback = null, bool preserveWebSession = false)
        {
			// The returned task is not awaited, so Signout returns before the browser cleanup;
			// completion is reported through callback.
			WebSignout(callback, preserveWebSession);
        }

        private async System.Threading.Tasks.Task WebSignout(QuavaVex.Util.WebRequestDataReader callback = null, bool preserveWebSession = false)
        {
            // With preserveWebSession set, the logout navigation is skipped, but callback is still
            // invoked below.
            if(!preserveWebSession)
            {
                using (var timeoutCancellationTokenSource = new System.Threading.CancellationTokenSource())
                {
                    try
                    {
                        _logger.Warn("switch sn flow - oath websignout begin");
                        var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
                        Application.Current.Dispatcher.BeginInvoke((Action)(() => 
                        {
                            _logger.Warn("Starting the web session browser cleanup.");
                            
                                // Logging out happens by navigating the main frame to the logout
                                // page with the saved crumb; the navigation result completes tcs.
                                QuavaVex.Util.InternalBrowseProvider.Instance.BrowseInMainFrame(          
                                    string.Format("https://login.lanravex.com/account/logout?acrumb={0}&done={1}",
                                        _webSessionBootstrapCrumb,
                                        QuavaVex.Ext.StringUtil.SafeEscapeDataString(_dummyRedirectUri)),
                                    (r) =>
                                    {
                                        tcs.TrySetResult(r);
                                        _logger.Warn("Ending the web session browser cleanup.");
                                    });
                            
                        }));

                        // The wait ends on whichever comes first, the navigation result or a 10000
                        // ms (10 s) delay.
                        var responseOrTimeout = System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(10000, timeoutCancellationTokenSource.Token));

                        
                        if (await responseOrTimeout == tcs.Task)
                        {
                            // Cancels the pending delay once the navigation result has won the
                            // race.
                            timeoutCancellationTokenSource.Cancel();
                        }

                        else
                        {
                            _logger.Warn("switch sn flow - web session cleanup timed out");
                        }

                    }
                    catch(Exception e)
                    {
                        _logger.Warn(e, "Exception while doing websignout.");
                    }
                }
            }

            // The callback gets an empty result and null context whether cleanup succeeded, timed
            // out or threw, but only while Application.Current exists.
            if (callback != null)
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        callback(new QuavaVex.Util.StreamOrString(""), null);
                    }));
                }
            }
        }

        /// <summary>
        /// Adapts CEF's ISetCookieCallback to a plain delegate that receives the success flag.
        /// </summary>
        public class CookiesReady : ISetCookieCallback, IDisposable
        {
            private OnReady _onReady;

            public delegate void OnReady(bool success);

            public CookiesReady(OnReady ready)
            {
                _onReady = ready;
            }

            public bool IsDisposed { get; set; }

            public void Dispose()
            {
                Dispose(true);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // After Dispose, the delegate is dropped, so OnComplete becomes a no-op.
                    _onReady = null;
                    IsDisposed = true;
                }
            }

            public void OnComplete(bool success)
            {
                if (_onReady != null)
                {
                    _onReady(success);
                }
            }
        }
    }
}
