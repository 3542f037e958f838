/*
 * Answers CefSharp's callbacks for one embedded Chromium browser: context menus, HTTP
 * authentication, main-frame navigation, per-resource request rewriting, certificate errors,
 * external protocol launches, quota requests and renderer crashes. These callbacks arrive on CEF
 * threads, so work that touches WPF state (the BrowserInfoModel DataContext, dialogs, command
 * dispatch) is queued or invoked on the UI thread, and navigation, header, phishing and
 * certificate state is guarded by locks. For a main-frame navigation, OnBeforeBrowse runs first
 * and updates password-notification, navigation and phishing state and marks the model busy.
 * OnBeforeResourceLoad then rewrites headers and records the main-frame URL as CurrentAddress, and
 * OnResourceResponse may restore the previous address and captures the content type.
 */
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using BugSplatDotNet;
using CefSharp;
using CefSharp.WinForms;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Markup;
using IContextMenuHandler = CefSharp.IContextMenuHandler;
using IRequest = CefSharp.IRequest;
using ConsoleMessageEventArgs = CefSharp.ConsoleMessageEventArgs;
using ILifeSpanHandler = CefSharp.ILifeSpanHandler;
using QuavaVex.Util;
using NLog;
using System.Net.Http.Headers;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuavaVex.ExtensionMethods;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using System.Collections.Concurrent;
using QuavaVex.Properties;

namespace QuavaVex.Controls
{
    public partial class BrowserControl : UserControl, IKeyboardHandler, INotifyPropertyChanged, IContextMenuHandler, IRequestHandler, IResourceRequestHandler
    {
        #region IContextMenuHandler

        /// <summary>
        /// Returning false leaves any command to CEF's default handling. RunContextMenu never shows
        /// the native menu, so this is a passive default.
        /// </summary>
        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Queries the native-menu preference, then suppresses the native menu whatever it returns.
        /// </summary>
        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            PrefCache.Instance.GetPref("feature.NativeCEFMenu", false, true);

            //supress native menu, for now.
            if (callback != null && !callback.IsDisposed)
                callback.Dispose();
            // Disposing the callback first means CEF is not left waiting on it. Returning true
            // tells CefSharp the menu was handled here, so nothing native appears.
            return true;
        }

        #endregion

        /// <summary>
        /// Only the lowercase "basic" and "digest" schemes get a prompt. The dialog runs later on
        /// the UI thread and completes the callback with Continue or Cancel. Returning true here
        /// only promises that an answer will arrive. Any other scheme, or a null callback, returns
        /// false, and CEF cancels the authentication.
        /// </summary>
        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, string originUrl, bool isProxy, string host,
            int port, string realm, string scheme, IAuthCallback callback)
        {

            bool handled = false;
            if (callback != null)
            {
                if (scheme == "basic" || scheme == "digest")
                {
                    handled = true;
                    // handled must be set before this call because the lambda runs asynchronously,
                    // after the method has already returned. The assignment inside the lambda
                    // cannot change the return value.
                    ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                    {
                        BasicAuthDlg dlg = new BasicAuthDlg(host, realm);
                        if (dlg.ShowDialog() == true)
                        {
                            callback.Continue(dlg.UserNameInput, dlg.PasswordInput);
                            handled = true;
                        }
                        else
                        {
                            //user has cancelled
                            callback.Cancel();
                        }
                    });
                }
            }

            // When no prompt will complete the callback, it is disposed here so that it is
            // released.
            if (!handled)
                callback?.Dispose();

            return handled;

        }

        /// <summary>
        /// Clears the favicon URL and sets IsBusy on the bound model, on the UI thread.
        /// OnMainFrameLoadEnded is the counterpart that clears IsBusy. If the DataContext is not a
        /// BrowserInfoModel, nothing changes.
        /// </summary>
        private void PrepareToBrowse()
        {
            ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
            {
                if (this.DataContext is BrowserInfoModel bim)
                {
                    bim.FavIconUrl = string.Empty;
                    bim.IsBusy = true;
                }
            });
        }

        /// <summary>
        /// Clears the busy flag before raising PageLoadDone in the same UI-thread callback, so
        /// subscribers already see IsBusy false.
        /// </summary>
        private void OnMainFrameLoadEnded()
        {
            ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
            {
                if (this.DataContext is BrowserInfoModel bim)
                {
                    bim.IsBusy = false;
                }

                PageLoadDone?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Returning true cancels the navigation and false lets it proceed. Sub-frame navigations
        /// only get ad logging and always proceed; all other bookkeeping is limited to the main
        /// frame.
        /// </summary>
        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            // A referrer from the ad server or from AdWrapperUrl only produces an ad-log entry; it
            // does not affect the navigation.
            if (ExtensionMethods.ExtensionMethods.Contains(request.ReferrerUrl, "ads.adserver.example", StringComparison.InvariantCultureIgnoreCase) ||
                ExtensionMethods.ExtensionMethods.Contains(request.ReferrerUrl, AdWrapperUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                _adLogger.Info("Ad Browse: " + request.Url);
            }

            if (!frame.IsDisposed && frame.IsValid && frame.IsMain)
            {
                // Identity-provider redirect URLs pass through untouched and skip all of the
                // bookkeeping below. OnBeforeResourceLoad later cancels the load and processes
                // them.
                if (_supportIdpRedirect && IdentityProviderFactory.GetIdentityProvider().IsIdpRedirect(request.Url))
                    return false;

                _logger.Info("OnBeforeBrowse - entered on mainframe.  ID: {0}", GetLoggerId());

                // A client redirect or form submit may follow a login post. The page's password
                // form is read, and only a non-empty password on a recognised domain produces a
                // BrowserNotificationInfo.
                if (apiWindow != null && (request.TransitionType == TransitionType.ClientRedirect || request.TransitionType == TransitionType.FormSubmit))
                {
                    string domain = ExtensionMethods.ExtensionMethods.FindDomainMatch(frame.Url);
                    if (!string.IsNullOrEmpty(domain) && apiWindow.IsPasswordFormSubmit(out string userName, out string password) && !string.IsNullOrEmpty(password))
                        BrowserNotificationInfo = new BrowserNotificationControl.BrowserNotificationInfo(domain, userName, password);
                }
                else if (request.TransitionType == TransitionType.Explicit)
                {
                    // An explicit navigation discards any pending password notification from the
                    // previous page.
                    BrowserNotificationInfo = null;
                }

                string url = request.Url;
                // Custom-scheme URLs never load in this browser. After being handed off, the
                // navigation is cancelled by returning true.
                if (SchemeHandler.IsHandledCustomScheme(url))
                {
                    if (SchemeHandler.IsLanravexSchemeKeywordIntro(url) && request.TransitionType == TransitionType.LinkClicked)
                    {
                        // Strips whichever keyword-intro prefix the URL starts with, testing the
                        // Lanravex1722 form first. For example, LanravexSchemeKeywordIntro
                        // followed by "weather" leaves "weather" as the keyword to browse.
                        string destination = url.Remove(0, (url.StartsWith(SchemeHandler.Lanravex1722SchemeKeywordIntro, StringComparison.OrdinalIgnoreCase) ? SchemeHandler.Lanravex1722SchemeKeywordIntro : SchemeHandler.LanravexSchemeKeywordIntro).Length);
                        // BeginInvoke queues the command on the UI thread without blocking the CEF
                        // thread. forceNewWindow sends the keyword browse to another window.
                        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            CommandData cd = new CommandData() { command = "browseToKeyword", url = destination, forceNewWindow = true };
                            CommandHandler.Instance.HandleCommand(cd, null);
                        }));
                    }
                    else
                    {
                        SchemeHandler.HandleCustomSchemes(url);
                    }
                    return true;
                }

                // When this control may not navigate and a page is already shown, non-POST
                // navigations do not stay here. The pending nav data is emptied first, so it does
                // not describe a load that will not happen.
                if (!_canNavigate && "POST" != request.Method && !string.IsNullOrWhiteSpace(GetCurrentAddress()))
                {
                    lock (_navData)
                    {
                        _navData.Empty();
                    }

                    // A link click is reopened through the command handler in a new window, and
                    // this control's navigation is cancelled.
                    if (request.TransitionType == TransitionType.LinkClicked)
                    {
                        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            CommandData cd = new CommandData(url) { forceNewWindow = true };
                            CommandHandler.Instance.HandleCommand(cd, null);
                        }));
                        return true;
                    }

                    // Back and forward are logged as an error but still return false, so CEF
                    // proceeds. Other transitions fall through and continue with the checks below.
                    if (TransitionType.ForwardBack == request.TransitionType)
                    {
                        _logger.Error("Forward or Back navigation is not valid in a browser control that has CanNavigate=False.");
                        return false;
                    }
                }
                else
                {
                    // Records the URL, browser id and redirect flag under the same lock that other
                    // readers of _navData take. Reloads and client redirects count as redirects as
                    // well as true redirects.
                    lock (_navData)
                    {
                        _navData.Url = request.Url;
                        _navData.Id = browser.Identifier;
                        _navData.IsRedirect = isRedirect ||
                            TransitionType.ClientRedirect == request.TransitionType ||
                            TransitionType.IsRedirect == request.TransitionType ||
                            TransitionType.Reload == request.TransitionType;
                    }
                }

                // The phishing check runs only when this control has it enabled, an account is
                // signed in and the premium protection setting is on. All phishing state changes
                // under one lock.
                if (_checkForPhishing && UserAccount.Active.IsSignedIn && PremiumSecuritySettings.Instance.ProtectFromPhishing)
                {
                    lock (_phishingDataLock)
                    {
                        // A link click to the URL currently showing a phishing warning allow-lists
                        // that URL and clears the marker. Because of the else-if, no new check
                        // starts for it.
                        if (!string.IsNullOrEmpty(_displayingPhishingWarningForUrl) && request.TransitionType == TransitionType.LinkClicked &&
                            PhishingDetector.AreUrlsSameForPhishingStatus(request.Url, _displayingPhishingWarningForUrl))
                        {
                            PhishingDetector.Instance.AllowList(request.Url);
                            _displayingPhishingWarningForUrl = "";
                        }
                        else if (!PhishingDetector.AreUrlsSameForPhishingStatus(request.Url, _lastStartedBrowseForPhishingCheck))
                        {
                            PhishingDetector.Instance.AsyncPhishingCheck(request.Url, PhishingDetector_PhishingDetectedHandler);
                        }

                        _lastStartedBrowseForPhishingCheck = request.Url;

                        // A non-redirect navigation to any URL other than the warned one clears
                        // the warning marker. Redirects keep it, so a warning survives the
                        // redirect chain that reaches it. The comparison is an exact string
                        // compare.
                        if (!isRedirect && (request.TransitionType & TransitionType.IsRedirect) == 0 &&
                            string.Compare(request.Url, _displayingPhishingWarningForUrl) != 0)
                        {
                            _displayingPhishingWarningForUrl = "";
                        }
                    }
                }

                // Only non-redirect navigations bring the browser into view, and ActivateNewTab
                // decides whether it becomes active.
                if (!isRedirect)
                    ShowBrowserFor(browserControl as ChromiumWebBrowser, LANRAVEXBrowserSettings.Instance.ActivateNewTab);

                // Resets per-page state before the load continues: password tracking, the busy
                // flag, and the favicons stored under the old page id.
                apiWindow?.ClearPasswordTracking();
                PrepareToBrowse();
                FavIconHandler.Instance.DeletePageFavIcons(_pageFavIconID);
                _logger.Info("OnBeforeBrowse - exited on mainframe. ID: {0}", GetLoggerId());
            }
            return false;
        }

        /// <summary>
        /// Returning false blocks no plugin.
        /// </summary>
        public bool OnBeforePluginLoad(IWebBrowser browserControl, IBrowser browser, string url, string policyUrl, WebPluginInfo info)
        {
            return false;
        }

        /// <summary>
        /// Logs the termination, counts the open tabs, sends a diagnostic event, and on
        /// out-of-memory prepares the control to reload its last address.
        /// </summary>
        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
            string logStr = $"Renderer process terminated. status: {status.ToString()}, ID: {GetLoggerId()}";
            _logger.Error(logStr);

            int numTabsOpen = 0;
            // Invoke blocks until the count finishes, so numTabsOpen is final before the metric is
            // sent.
            System.Windows.Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                try
                {
                    Window owner = null;
                    var brs = WindowManager.Instance.MdiManager.GetOpenMdiWindows(out owner);
                    foreach (Window w in brs)
                    {
                        if (w is BrowserWindow)
                        {
                            // Each BrowserWindow adds its view model's browser count. An exact
                            // BrowserPopup (not a subclass) or a Welcome window adds one. For
                            // example, windows with 3 and 2 tabs plus one popup give 6. An
                            // exception leaves the partial count reached so far.
                            numTabsOpen += ((w as BrowserWindow)?.DataContext as BrowserWindowViewModel)?.Browsers?.Count ?? 0;
                        }
                        else if ((w is BrowserPopup && !w.GetType().IsSubclassOf(typeof(BrowserPopup))) || w is Welcome)
                        {
                            numTabsOpen += 1;
                        }
                    }
                }
                catch (Exception ex)
                {

                }

            }));

            Models.Metrics.Instance.TrackDiagnostic("Browser_RenderProcessTerminated", new Dictionary<string, string>
            {
                { "c_str1", status.ToString() },
                { "c_str2", GetLoggerId() },
                { "c_int1", numTabsOpen.ToString() }
            });

            if (status == CefTerminationStatus.OutOfMemory)
            {
                // Falls back to the main frame's URL when CurrentAddress is empty, and to an empty
                // string when that is also unavailable.
                string prevUrl = CurrentAddress;
                if (string.IsNullOrEmpty(prevUrl))
                    prevUrl = browser?.MainFrame?.Url ?? "";
                ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                {
                    // Blanking both addresses first means the following assignment differs from
                    // the current value even when it is the same URL. The URL goes to the model's
                    // Url when a BrowserInfoModel is bound, otherwise to Address.
                    CurrentAddress = Address = "";
                    BrowserInfoModel bim = this.DataContext as BrowserInfoModel;
                    if (bim != null)
                        bim.Url = prevUrl;
                    else
                        Address = prevUrl;
                });
            }


        }

        /// <summary>
        /// The factory is searched by the exact request URL as the key. A match returns null so
        /// that the factory's handler serves the resource. Every other resource is handled by this
        /// control's own IResourceRequestHandler methods.
        /// </summary>
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {

            //One of 4 things to consider here:
            // 1) If we don't need any special resource handlers, return null
            // 2) Otherwise check to see if the resource belongs to us (if so remove the handler, so that 
            // the ETW extention can pick it up instead)
            // 3) Else return this object and modify settings here (i.e. useragent), or check legacy headers
            // 4) Return some other handler from here. (recommended by cef folks)
            if (_browser?.ResourceRequestHandlerFactory?.HasHandlers == true)
            {
                ResourceRequestHandlerFactory factory = _browser.ResourceRequestHandlerFactory as ResourceRequestHandlerFactory;
                if (factory != null && factory.Handlers.TryGetValue(request.Url, out var factoryItem))
                {
                    return null;
                }
            }

            return this;
        }

        /// <summary>
        /// Runs for each resource this control handles. It may cancel the load, rewrite the
        /// User-Agent and Authorization headers, and add custom headers. Any exception is logged,
        /// and the request still continues.
        /// </summary>
        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            try
            {
                Match m = _findScheme.Match(request?.Url ?? string.Empty);
                // Group 1 of _findScheme is taken as the scheme. A failed match gives an empty
                // scheme, which none of the scheme checks below accept.
                string scheme = (m.Success && 2 <= m.Groups.Count ? m.Groups[1].Value : "");

                // Identity-provider redirects are handed to the provider and never loaded.
                if (_supportIdpRedirect && IdentityProviderFactory.GetIdentityProvider().IsIdpRedirect(request.Url))
                {
                    IdentityProviderFactory.GetIdentityProvider().ProcessIdpRedirect(new Uri(request.Url));
                    return CefReturnValue.Cancel;
                }

                // Loads on any waol scheme are cancelled unless the scheme appears in
                // _CurrentSupportedProtocols, the debug test page is requested with the debug menu
                // on, or the file is allow-listed.
                if (scheme.StartsWith("waol") && !_CurrentSupportedProtocols.Contains(scheme) &&
                    !(MainWindowViewModel.IsDebugMenuOn() && request?.Url?.StartsWith("waol-embed://quavavex.htmlresources.zip/TestWindowOpen.html") == true) &&
                    !IsFileAllowListed(request.Url))
                {
                    return CefReturnValue.Cancel;
                }

                bool changed = false;
                NameValueCollection headers = request.Headers;
                // The User-Agent is rewritten only when the request already carries one.
                // OverrideUserAgentString wins, then the non-CYVINIX domain rule, then the
                // non-Chrome domain rule.
                if (!string.IsNullOrEmpty(headers["User-Agent"]))
                {
                    if (!string.IsNullOrEmpty(OverrideUserAgentString))
                    {
                        headers["User-Agent"] = OverrideUserAgentString;
                        changed = true;
                    }
                    else
                    {
                        if (ExtensionMethods.ExtensionMethods.DomainRequiresNonCyvinixUAS(request.Url))
                        {
                            // The first such request's User-Agent becomes DefaultUserAgentString.
                            // Every later rewrite derives from it, not from the incoming header.
                            if (string.IsNullOrEmpty(DefaultUserAgentString))
                                DefaultUserAgentString = headers["User-Agent"];
                            if (string.IsNullOrEmpty(CustomNonLanravexAgentString))
                            {
                                string newtok, replacetok = "";
                                try
                                {
                                    // Normally removes the " CYVINIX/<version>" token by replacing
                                    // it with an empty string. If reading the version throws, it
                                    // instead replaces "LANRAVEX" with "CYVINIX". The result is
                                    // cached, so this runs once.
                                    newtok = string.Format(" CYVINIX/{0}", Util.UpdateHandler.CurrentVersion);
                                }
                                catch (Exception)
                                {
                                    newtok = "LANRAVEX"; replacetok = "CYVINIX";
                                }
                                CustomNonLanravexAgentString = DefaultUserAgentString.Replace(newtok, replacetok);
                            }
                            headers["User-Agent"] = CustomNonLanravexAgentString;
                            changed = true;
                        }
                        else
                        {
                            if (ExtensionMethods.ExtensionMethods.DomainRequiresNonChromeUAS(request.Url))
                            {
                                if (string.IsNullOrEmpty(DefaultUserAgentString))
                                    DefaultUserAgentString = headers["User-Agent"];
                                if (string.IsNullOrEmpty(CustomNonChromeAgentString))
                                    CustomNonChromeAgentString = DefaultUserAgentString.Replace("Chrome/", "Chromium/");
                                headers["User-Agent"] = CustomNonChromeAgentString;
                                changed = true;
                            }
                        }
                    }
                }
                // The lock is entered only when custom headers exist or the URL is a mail domain.
                // Custom headers are then re-checked under the lock because the count can change
                // between the two reads.
                if (0 < _headers.Count || ExtensionMethods.ExtensionMethods.IsMailDomain(request.Url))
                {
                    lock (_headersLock)
                    {
                        if (0 < _headers.Count)
                        {
                            // allow only if request is from 'our' domain
                            string requestDomain = ExtensionMethods.ExtensionMethods.FindDomainMatch(request.Url);
                            string ourDomainId = ExtensionMethods.ExtensionMethods.FindDomainMatch(browser.MainFrame.Url);
                            // Custom headers go only to requests on the main frame's domain. A
                            // main frame without a recognised domain receives them on every
                            // request.
                            if (string.IsNullOrWhiteSpace(ourDomainId) || ourDomainId == requestDomain)
                            {
                                foreach (var kvp in _headers)
                                {
                                    headers[kvp.Key] = kvp.Value;
                                    changed = true;
                                }
                            }
                        }
                    }
                    // Mail-domain requests get the signed-in account's encoded token as a Bearer
                    // Authorization header when _setBearerToken is on.
                    if (_setBearerToken && ExtensionMethods.ExtensionMethods.IsMailDomain(request.Url))
                    {
                        headers["Authorization"] = string.Format("Bearer {0}", UserAccount.Active.EncodedToken);
                        changed = true;
                    }
                }
                // On non-mail domains, an Authorization header is removed while _setBearerToken is
                // on, unless _headers explicitly supplies one.
                if (0 < request.Headers.Count && _setBearerToken && !ExtensionMethods.ExtensionMethods.IsMailDomain(request.Url) && headers.GetValues("Authorization") != null)
                {
                    lock (_headersLock)
                    {
                        if (_headers.Count == 0 || !_headers.ContainsKey("Authorization"))
                        {
                            headers.Remove("Authorization");
                            changed = true;
                        }
                    }
                }
                // Edits are made on the Headers collection read earlier. Assigning it back is what
                // applies them to the request, and it happens only when something changed.
                if (changed)
                    request.Headers = headers;

                // Only the main frame's own document load records its URL as the current address.
                // UiThreadRunAsync queues this on the UI thread without blocking CEF.
                if (!frame.IsDisposed && frame.IsValid && frame.IsMain && request.ResourceType == ResourceType.MainFrame)
                {
                    UiThreadRunAsync(() =>
                    {
                        OnBeforeBrowseResourceRecord(request.Url);
                    }
                    // high priority before rendering
                    , System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "exception in OnBeforeResourceLoad");
            }
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// Either continues at once for a URL whose exception is already recorded, or replaces the
        /// page with a warning and cancels the request.
        /// </summary>
        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browserParam, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            _logger.Error("Certificate error in {0}", GetLoggerId());
            Models.Metrics.Instance.TrackDiagnostic("Browser_OnCertificateError", new Dictionary<string, string> { { "c_str1", GetLoggerId() } });

            lock (_certErrorDataLock)
            {
                // Guid s are guaranteed to be unique.  But it gets more complicated because of redirects.
                // In the case of a 301 and redirect, we will get multiple cert prompts since there is actually a 
                // separate round trip for each host. So to handle this situation we store the exception by guid
                // and url.  Then if we get another callback with the same guid and url, we ALWAYS continue right
                // away.  This can get us into trouble later if a user is getting a cert warning for the same guid
                // twice.  In this case, we will continue every time and never show it the second time. 
                // But I don't think people will be loading the same guid twice anyways
                try
                {
                    // An exception counts only if it is stored under the current warning page's
                    // guid and for exactly this URL. Continue(true) then accepts the certificate
                    // without prompting.
                    if (CefHandler.CertExceptions.ContainsKey(_certPageGuid.ToString()))
                    {
                        string exceptionUrl = CefHandler.CertExceptions[_certPageGuid.ToString()];
                        if (exceptionUrl == requestUrl && callback != null && !callback.IsDisposed)
                        {
                            callback.Continue(true);
                            return true;
                        }
                    }

                    // A fresh guid per warning means exceptions recorded for an earlier warning no
                    // longer match.
                    _certPageGuid = Guid.NewGuid();

                    // The URL is HTML-encoded once and used for both URL placeholders, so its text
                    // cannot become markup in the warning page. The guid placeholder ties the page
                    // to the CertExceptions lookup above.
                    string encodedRequestUrl = WebUtility.HtmlEncode(requestUrl ?? string.Empty);
                    string content = (CertErrorWarningTemplate.Replace("%placeholder_URL%", encodedRequestUrl)
                            .Replace("%placeholder_errorCode%", errorCode.ToString())
                            .Replace("%placeholder_certErrorURL%", encodedRequestUrl)
                            .Replace("%placeholder_certErrorGuid%", _certPageGuid.ToString()));
                    _browser.LoadHtml(content);

                    // The callback is disposed without being continued, and returning false
                    // cancels the original request while the warning page is shown.
                    callback?.Dispose();

                    return false;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error loading cert error warning content.");
                }
            }
            return false;
        }

        /// <summary>
        /// Only user-initiated opens into a new window or a new tab are rerouted through the
        /// command handler, and those return true to stop CEF's own handling. Everything else
        /// returns false.
        /// </summary>
        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            if (userGesture)
            {
                if (targetDisposition == WindowOpenDisposition.NewWindow)
                {
                    CommandData openWinCommandDataCommand = new CommandData(targetUrl) { args = "requireNewWindow" };
                    ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () => CommandHandler.Instance.HandleCommand(openWinCommandDataCommand, null));
                    return true;
                }
                if (targetDisposition == WindowOpenDisposition.NewForegroundTab || targetDisposition == WindowOpenDisposition.NewBackgroundTab)
                {
                    CommandData openTabCommandDataCommand = new CommandData(targetUrl) { args = "requireNewTab" };
                    // A foreground-tab disposition activates the new tab. A background-tab
                    // disposition keeps it behind the current one.
                    if (targetDisposition == WindowOpenDisposition.NewForegroundTab)
                        openTabCommandDataCommand.activate = CommandData.activateEnum.Activate;
                    else
                        openTabCommandDataCommand.activate = CommandData.activateEnum.Background;
                    ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () => CommandHandler.Instance.HandleCommand(openTabCommandDataCommand,null));
                    return true;
                }
            }
            return false;
        }

        public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        /// <summary>
        /// Logs the full plugin path but sends only its file name in the metric.
        /// </summary>
        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
            string pluginName = Path.GetFileName(pluginPath);
            _logger.Error("Crash in plugin: {0}, in {1}", pluginPath, GetLoggerId());
            Models.Metrics.Instance.TrackDiagnostic("Browser_OnPluginCrashed", new Dictionary<string, string>
            {
                { "c_str1", pluginName },
                { "c_str2", GetLoggerId() }
            });
        }

        /// <summary>
        /// The return value tells CEF whether to try an external handler for a URL it cannot load
        /// itself. It defaults to true and stays at its last value if an exception is caught.
        /// </summary>
        public bool OnProtocolExecution(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            bool retVal = true;
            try
            {
                if (request != null && request.Url?.StartsWith("mailto") == true)
                {
                    retVal = false;  // we'll handle this, don't launch dialog
                    string url = request.Url;
                    // mailto links are turned into a compose-mail command on the UI thread, and
                    // false stops the external launch.
                    Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        CommandData cd = new CommandData(url) { command = "composeMail", forceNewWindow = true }; //eventually need cross app support
                        CommandHandler.Instance.HandleCommand(cd, null);
                    }));
                }
                else if (request?.Url?.StartsWith("waol-embed://quavavex.htmlresources.zip/TestWindowOpen.html") == true && MainWindowViewModel.IsDebugMenuOn())
                {
                    //in debug mode this is allowed
                    retVal = true;
                }
                else if (request?.Url?.StartsWith("waol-") == true)
                {
                    string[] parts = request.Url.Split(':');
                    // Only the text before the first colon is tested, padded with spaces against
                    // the space-separated protocol list. For example, "waol-x:abc" checks "
                    // waol-x" within " waol-x waol-y ".
                    retVal = (" " + _CurrentSupportedProtocols + " ").Contains(" " + parts.FirstOrDefault());
                }
                //till we fully support Cid prefix
                else if (request?.Url?.StartsWith("cid") == true)
                {
                    retVal = true;
                }
                else
                {
                    // The dialog shows at most 100 characters of the URL and receives the full URL
                    // separately. Any result other than OK denies the launch.
                    string message = request.Url.TruncateWithEllipsis(100);
                    if (DialogHandler.ShowLanravexMessage(Properties.Resources.OpenInWindowsExplorerTitle, message, Properties.Resources.CancelCommand, false, true, Properties.Resources.OpenInWindowsExplorerCommand, "", "", "", false, null, null, false, request.Url) != Views.MessageBoxEx.SelectedButton.OK)
                        retVal = false; // user cancelled
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while accessing request url in OnProtocolExecution.");
            }

            return retVal;
        }

        /// <summary>
        /// Disposes the callback and returns false, so no storage quota is granted.
        /// </summary>
        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
            // Re-attaches the Chrome widget message interceptor whenever CEF reports the render
            // view ready.
            AttachChromeWidgetMessageInterceptor();
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
            // Only main-frame redirects to the identity provider are validated, and only when a
            // response with headers is available. newUrl is never changed.
            if (!frame.IsDisposed && frame.IsValid && frame.IsMain && _supportIdpRedirect &&
                IdentityProviderFactory.GetIdentityProvider().IsIdpRedirect(newUrl) && response != null)
            {
                IdentityProviderFactory.GetIdentityProvider().ValidateIdpRedirect(newUrl, response.Headers);
            }
        }

        /// <summary>
        /// Takes a main-frame load's url as the current address before the page renders;
        /// OnResourceResponse puts the previous address back when a 204 keeps the old page.
        /// </summary>
        private void OnBeforeBrowseResourceRecord(string url)
        {
            CurrentAddress = url;
        }

        /// <summary>
        /// Registers a ChatAuthenticationApi, allowed to hand out the signed-in user's token.
        /// </summary>
        public void EnableChatAuthAPI()
        {
            var chatAuthAPI = new ChatAuthenticationApi();
            chatAuthAPI.SetAllowApiCall(true, ApiSecurity.Instance.GetToken());
            RegisterJsObject("Desktop_ChatAuthenticationAPI", chatAuthAPI);
        }

        /// <summary>
        /// Logs ad traffic, restores the previous address on a cross-host 204, and records the main
        /// frame's content type. Returning false lets the response continue.
        /// </summary>
        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            if (ExtensionMethods.ExtensionMethods.Contains(request.Url, "ads.adserver.example", StringComparison.InvariantCultureIgnoreCase) ||
                ExtensionMethods.ExtensionMethods.Contains(request.ReferrerUrl, "ads.adserver.example", StringComparison.InvariantCultureIgnoreCase) ||
                ExtensionMethods.ExtensionMethods.Contains(request.ReferrerUrl, AdWrapperUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                _adLogger.Info("Ad Response: " + request.Url);
            }

            // Same-host 204s keep the new address. For example, with a previous page on host A and
            // a current address on host B, a 204 puts host A's address back. Both values must
            // parse as absolute URIs.
            if (response.StatusCode == 204 &&
                Uri.TryCreate(_previousAddress, UriKind.Absolute, out Uri previousUri) &&
                Uri.TryCreate(CurrentAddress, UriKind.Absolute, out Uri currentUri) &&
                previousUri.Host != currentUri.Host)
            {
                CurrentAddress = _previousAddress;
            }

            if (frame != null && frame.IsValid && frame.IsMain)
            {
                ContentType = response?.Headers?.Get("content-type") ?? string.Empty;
            }
            return false;
        }

        /// <summary>
        /// The raw content-type header of the latest main-frame response, including any parameters,
        /// or empty when the header is missing.
        /// </summary>
        public string ContentType { get; private set; }

        /// <summary>
        /// Returning null applies no filter to response bodies.
        /// </summary>
        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        /// <summary>
        /// Resizes the last clicked TinyMCE node, or the element at (x, y), and uses its first
        /// descendant IMG when it is not an image itself. Braces are doubled so string.Format
        /// leaves the script's own braces alone.
        /// </summary>
        private void ChangeImageSize(int x, int y, double widthScale, double heightScale)
        {
            // A size keeps its unit (px if none) and its number is scaled and floored. For
            // example, "200px" at 1.5 becomes "300px". When no size is found, a scale of 0.5
            // becomes "50%", and a scale of zero or below leaves that dimension unchanged.
            EvaluateScriptAsync(string.Format(@"(function (x, y, widthScale, heightScale) {{
    var adjustValueBySize = function (value, scaleAmount) {{
        var current = '';
        if (value) {{
            var remainder = value.replace(/^\d*/, '');
            if (!remainder) remainder = 'px';
            var currentNum = parseInt(value, 10) * scaleAmount;
            if (0.0 < currentNum) {{
                current = Math.floor(currentNum).toString(10) + remainder;
            }}
        }}
        return current;
    }}
    var selectedImg = ('undefined' != typeof gLastClickedTinyMceNode) ? gLastClickedTinyMceNode : document.elementFromPoint(x, y);
    if (selectedImg && 'IMG' != selectedImg.tagName) {{
        selectedImg = selectedImg.getElementsByTagName('IMG');
        if (selectedImg && selectedImg.length) selectedImg = selectedImg[0];
    }}
    if (selectedImg && 'IMG' == selectedImg.tagName) {{
        var compStyle = window.getComputedStyle(selectedImg);
        var wValue;
        var hValue;
        var hValue2;
        // We have an image now to manipulate it.
        // Scaling may be proportional, so get the height and width before manipulating either one.
        if (0.0 < heightScale) {{
            hValue = adjustValueBySize(compStyle.height || selectedImg.height || 
                selectedImg.style.height || selectedImg.style.maxHeight, heightScale);
            if (!hValue) {{
                hValue2 = adjustValueBySize(compStyle.width, heightScale);
            }}
        }}

        // We can now fetch and manipulate the width.
        if (0.0 < widthScale) {{
            wValue = adjustValueBySize(compStyle.width || selectedImg.width ||
                selectedImg.style.width || selectedImg.style.maxWidth, widthScale);
            if (wValue) {{
                selectedImg.style.maxWidth = wValue;
                selectedImg.style.width = wValue;
            }} else {{
                wValue = adjustValueBySize(compStyle.width, widthScale);
                if (wValue) {{
                    selectedImg.style.width = wValue;
                }} else {{
                    selectedImg.style.width = Math.floor(widthScale * 100.0).toString(10) + '%';
                }}
            }}
        }}

        // Use the pre-fetched height values
        if (0.0 < heightScale) {{
            if (hValue) {{
                selectedImg.style.maxHeight = hValue;
                selectedImg.style.height = hValue;
            }} else {{
                if (hValue2) {{
                    selectedImg.style.height = hValue2;
                }} else {{
                    selectedImg.style.height = Math.floor(heightScale * 100.0).toString(10) + '%';
                }}
            }}
        }}
    }}
}}( {0}, {1}, {2}, {3} ));", x, y, widthScale, heightScale));
        }
    }
}
