/*
 * Runs background page loads and tracking pings through hidden CEF browsers kept in a UI panel. A
 * 1x1 hidden host browser is given an HTML page once CEF has initialized and the active user is
 * web-ready and signed on; its first main-frame load at the URL context marks it ready and replays
 * queued calls. Browse loads a URL in a named iframe of that page and passes the frame's text to a
 * delegate keyed by name, while BrowseInMainFrame uses a separate hidden browser per request and
 * closes it after reporting. Shared state is guarded by _objectLock, and CEF events are marshalled
 * onto the WPF dispatcher.
 */
using QuavaVex.Controls;
using QuavaVex.Models;

namespace QuavaVex.Util
{
    using CefSharp;
    using CefSharp.WinForms;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Action = System.Action;

    /// <summary>
    /// Provider class for internal browsing using CEF.
    /// </summary>
    public class InternalBrowseProvider : IBrowseProvider
    {
        #region Member Variables

        /// <summary>
        /// Prefix for iframe names; GetSourceAsync removes only those iframes whose names start
        /// with it.
        /// </summary>
        private const string _baseFrameName = "__internal__";
        /// <summary>
        /// browser_FrameLoadEnd compares the main frame's URL with this value, ignoring case, to
        /// detect that the host page has finished loading.
        /// </summary>
        public const string _urlContext = "https://cdn.desktop.example/";

        private BrowserControl _browserControl;
        private object _objectLock = new object();
        /// <summary>
        /// While false, Browse and Ping only queue their request. It is set in browser_FrameLoadEnd
        /// and cleared by Shutdown.
        /// </summary>
        private bool _initializationComplete;
        /// <summary>
        /// Appended to the prefix and incremented on each dispatched Browse, so frame names stay
        /// unique for the life of the instance.
        /// </summary>
        private int _nextFrameId;
        /// <summary>
        /// Maps an iframe name to the delegate waiting for its text; GetSourceAsync removes the
        /// entry once the text is delivered.
        /// </summary>
        private Dictionary<string, BrowseResponseDelegate> _responseDelegateByFrame;
        /// <summary>
        /// One entry per hidden browser from BrowseInMainFrame. The entry is removed after text or
        /// a load error is reported, and all entries are removed by Shutdown.
        /// </summary>
        private Dictionary<BrowserControl, BrowseResponseDelegate> _inMainFrameResponseDelegateByBrowser;

        /// <summary>
        /// Replayed in insertion order by FireQueuedActions, then emptied.
        /// </summary>
        private List<QueuedAction> _queuedActions;

        private Panel _uiContainer;

        private class QueuedBrowse : QueuedAction
        {
            public string Url { get; set; }
            public BrowseResponseDelegate ResponseDelegate { get; set; }
        }

        private class QueuedPing : QueuedAction
        {
            public string Url { get; set; }
        }

        /// <summary>
        /// FireQueuedActions treats any QueuedAction that is not a QueuedBrowse as a ping.
        /// </summary>
        private interface QueuedAction
        {
            string Url { get; set; }
        }

        #endregion Member Variables

        /// <summary>
        /// Private.
        /// </summary>
        /// <param name="uiContainer"></param>
        private InternalBrowseProvider(Panel uiContainer)
        {
            // The subscription lets a later sign-in or web-ready change trigger the page load if
            // the browser initialized first.
            UserAccount.ActiveUserChanged += OnUserStateChange;

            lock (_objectLock)
            {
                _initializationComplete = false;
                _responseDelegateByFrame = new Dictionary<string, BrowseResponseDelegate>();
                _inMainFrameResponseDelegateByBrowser = new Dictionary<BrowserControl, BrowseResponseDelegate>();
                _queuedActions = new List<QueuedAction>();
                _nextFrameId = 0;

                _browserControl = new BrowserControl();
                _browserControl.ChromiumBrowser.FrameLoadEnd += browser_FrameLoadEnd;
                _browserControl.ChromiumBrowser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
                _browserControl.UrlContext = _urlContext;
                // Kept at 1x1 and hidden so the page loads inside the panel without showing.
                _browserControl.Width = 1;
                _browserControl.Height = 1;

                _uiContainer = uiContainer;
                _uiContainer.Children.Add(_browserControl);
                _browserControl.Visibility = Visibility.Hidden;
            }
        }

        private void OnUserStateChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // Only these two changes trigger a load attempt; LoadContainerContent rechecks every
            // condition itself.
            if (e.Change == UserAccount.UserChange.signedInComplete
                || e.Change == UserAccount.UserChange.webReady)
            {
                LoadContainerContent();
            }
        }

        public void Shutdown()
        {
            // Unsubscribing first stops a late user-state change from reloading the page during
            // teardown.
            UserAccount.ActiveUserChanged -= OnUserStateChange;

            lock (_objectLock)
            {
                // Passing false detaches the host browser's handlers rather than the per-request
                // ones.
                ShutdownBrowserControl(_browserControl, false);

                foreach(var pair in _inMainFrameResponseDelegateByBrowser)
                {
                    ShutdownBrowserControl(pair.Key, true);
                }
                // Delegates still waiting on these browsers are dropped without being called.
                _inMainFrameResponseDelegateByBrowser.Clear();

                _uiContainer = null;
                _initializationComplete = false;
            }
        }

        /// <summary>
        /// The flag chooses which handler pair to detach. The control is then removed from the
        /// panel, with any exception from Remove swallowed, and asked to close.
        /// </summary>
        private void ShutdownBrowserControl(BrowserControl browserControl, bool inMainFrameBrowser)
        {
            if (browserControl != null && browserControl.ChromiumBrowser != null)
            {
                if (!inMainFrameBrowser)
                {
                    browserControl.ChromiumBrowser.FrameLoadEnd -= browser_FrameLoadEnd;
                    browserControl.ChromiumBrowser.IsBrowserInitializedChanged -= browser_IsBrowserInitializedChanged;
                }
                else
                {
                    browserControl.ChromiumBrowser.FrameLoadEnd -= inMainFrameBrowser_FrameLoadEnd;
                    browserControl.ChromiumBrowser.LoadError -= inMainFrameBrowser_LoadError;
                }

                // C# locks are reentrant, so callers such as Shutdown, which already hold
                // _objectLock, pass straight through.
                lock (_objectLock)
                {
                    try
                    {
                        _uiContainer?.Children?.Remove(browserControl);
                    }
                    catch (Exception) { }
                }

                browserControl.RequestClose();
            }
        }

        private void browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            // Initialization can finish before or after the user becomes ready; whichever event
            // comes last finds all conditions met.
            LoadContainerContent();
        }

        private void LoadContainerContent()
        {
            lock (_objectLock)
            {
                // All four conditions must hold. Because the ready flag is set only after the page
                // loads, this is where the host page is first supplied.
                if (!_initializationComplete
                    && _browserControl.ChromiumBrowser.IsBrowserInitialized
                    && UserAccount.Active.IsWebReady
                    && UserAccount.Active.IsSignonComplete)
                {
                    // firePing forwards a URL's query parameters to COMSCORE.beacon when the URL
                    // parses, its host matches the one named in the script and the beacon exists;
                    // otherwise it requests the URL as an image.
                    _browserControl.Html =
@"
<!DOCTYPE html>
<html lang='en' xmlns='http://www.w3.org/1999/xhtml'>
<head>
    <meta charset='utf-8' />
    <meta name='oath:guce:consent-host' content='guce.consent.example' />
    <title></title>
    <!-- Consent Manager -->
    <script type='text/javascript' src='https://consent.cmp.example/cmp.js'></script>
    <!-- Comscore wrapper -->
    <script type='text/javascript' src='https://static.cdn.example/cx/vzm/cs.js'></script>
</head>
<body>
    <script type='text/javascript'>
        function firePing(url) {
            let urlObj = null;
            try { urlObj = new URL(url); } catch(e){}
            if (urlObj && urlObj.hostname == 'sb.scorecardresearch.com' 
                && window.COMSCORE && window.COMSCORE.beacon) {
                let params = {};
                urlObj.searchParams.forEach((value, key) => {
               		params[key] = value;
               	});
                window.COMSCORE.beacon(params);
            }
            else {
                let i = new Image(); i.src = url;
            }
        }
    </script>
</body>
</html>
";
                }
            }
        }

        #region Static

        private static Logger _logger = LogManager.GetLogger("InternalBrowseProvider");

        private static InternalBrowseProvider _instance = null;

        /// <summary>
        /// Create an initial instance of this class using the specified parent control.
        /// </summary>
        /// <param name="uiContainer"></param>
        /// <returns></returns>
        public static InternalBrowseProvider CreateInitialInstance(Panel uiContainer)
        {
            // Only one instance may be created; a second call throws, and Instance returns null
            // until the first call.
            if (_instance != null)
            {
                throw new Exception("Internal Browse Provider already created!");
            }
            _instance = new InternalBrowseProvider(uiContainer);

            return _instance;
        }

        /// <summary>
        /// Get created instance.
        /// </summary>
        public static InternalBrowseProvider Instance { get { return _instance; } }
        #endregion Static


        #region Framework Operations

        private static string EscapeForScript(string value)
        {
            // Backslashes are escaped first so the backslashes added for quotes and newlines are
            // not doubled. For example, a'b becomes a\'b. A null value yields null, which
            // interpolates as an empty string.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Send message to eval an API request in an iframe.
        /// </summary>
        /// <param name="url">The URL that contains the JSON for the request</param>
        /// <param name="headers">A dictionary with key being header name and value being header value</param>
        public void Browse(string url, Dictionary<string, string> headers, BrowseResponseDelegate browseResponseDelegate)
        {
            lock (_objectLock)
            {
                // Queued requests keep only the URL and delegate, and are replayed later with null
                // headers.
                if (!_initializationComplete)
                {
                    _queuedActions.Add(new QueuedBrowse()
                    {
                        Url = url,
                        ResponseDelegate = browseResponseDelegate
                    });
                    return;
                }

                // The first dispatched call names its frame __internal__0, the next __internal__1.
                string frameName = _baseFrameName + _nextFrameId++;
                // The delegate is registered before the script runs so the frame's load-end
                // handler can find it by name.
                _responseDelegateByFrame[frameName] = browseResponseDelegate;
                string script =
                    $"var f = document.createElement('iframe'); f.name = '{frameName}'; f.src = '{EscapeForScript(url)}'; document.body.appendChild(f);";

                var frame = _browserControl.GetMainFrame();
                if (frame != null)
                {
                    frame.EvaluateScriptAsync(script, "about:blank");
                }
            }
        }

        /// <summary>
        /// Works whether or not the host page is ready, but needs a live panel to hold the extra
        /// browser.
        /// </summary>
        public void BrowseInMainFrame(string url, BrowseResponseDelegate browseResponseDelegate)
        {
            lock (_objectLock)
            {

#pragma warning disable AWS0004 // Reference counting protocol violation
#pragma warning disable AWS0003 // Reference counting protocol violation
                bool failed = false;
                if (_uiContainer?.Children != null)
                {
                    try
                    {
                        var browserControl = new BrowserControl();

                        // Keyed by control; the load handlers find the entry by matching its
                        // ChromiumBrowser to the event sender.
                        _inMainFrameResponseDelegateByBrowser.Add(browserControl, browseResponseDelegate);

                        browserControl.ChromiumBrowser.FrameLoadEnd += inMainFrameBrowser_FrameLoadEnd;
                        browserControl.ChromiumBrowser.LoadError += inMainFrameBrowser_LoadError;
                        browserControl.Width = 1;
                        browserControl.Height = 1;
                        browserControl.SupportIdpRedirect = true;

                        _uiContainer?.Children?.Add(browserControl);
                        browserControl.Visibility = Visibility.Hidden; 
                        // The address is set last, after the handlers are attached and the control
                        // is placed, so the load events are not missed.
                        browserControl.Address = url;

                        _logger.Warn("switch sn flow - logout api background browse initiated");
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(exception, "Exception while doing Browse In MainFrame");
                        failed = true;
                    }
                }
                else
                {
                    failed = true;
                }

                if (failed)
                {
                    // A null container or null children name the cause; otherwise the failure came
                    // from the exception path and is reported as not initialized. The delegate is
                    // not called in either case.
                    string container =
                        _uiContainer == null ? "null container" :
                        _uiContainer.Children == null ? "null container children" :
                            "not initialized";

                    Metrics.Instance.TrackEvent(
                        "InternalBrowseError",
                        new Dictionary<string, string> { { "c_str1", container } }
                    );

                    _logger.Warn("BrowseInMainFrame request skipped due to {0}", container);
                }
#pragma warning restore AWS0003 // Reference counting protocol violation
#pragma warning restore AWS0004 // Reference counting protocol violation
            }
        }

        public void Ping(string url)
        {
            lock (_objectLock)
            {
                if (!_initializationComplete)
                {
                    _queuedActions.Add(new QueuedPing()
                    {
                        Url = url
                    });
                    return;
                }

                // Runs the page's firePing function, so pings can only go out after the host page
                // has loaded.
                string script =
                    $"firePing('{EscapeForScript(url)}');";

                var frame = _browserControl.GetMainFrame();
                if (frame != null)
                {
                    frame.EvaluateScriptAsync(script, "about:blank");
                }
            }
        }

        #endregion Framework Operations


        #region Browser Event Handlers

        private void browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Invoke blocks the CEF thread until the UI thread has handled the event, and any
            // exception inside is swallowed.
            Application.Current.Dispatcher.Invoke((Action) (() =>
            {

                try
                {
#pragma warning disable AWS0003 // Reference counting protocol violation
                    if (!e.Frame.IsDisposed && e.Frame.IsValid)
                    {
                        lock (_objectLock)
                        {
                            // A ready browser's main frame means the host page itself loaded.
                            // Everything else, including iframe loads, goes to GetSourceAsync,
                            // which looks the frame's name up.
                            if(_browserControl.BrowserIsReady() && e.Frame.IsMain)
                            {
                                if (e.Url.ToLower() == _urlContext.ToLower())
                                {
                                    _logger.Warn("InternalBrowseProvider initialized");
                                    
                                    // A test preference, false by default, opens developer tools
                                    // on the host browser.
                                    if (PrefCache.Instance.GetPref(
                                            "TestConfig.InternalBrowserProviderDevTools",
                                            false,
                                            true))
                                    {
                                        _browserControl.ChromiumBrowser.ShowDevTools();
                                    }

                                    // The flag must be set before the replay so the queued Browse
                                    // and Ping calls run instead of queueing themselves again.
                                    _initializationComplete = true;
                                    FireQueuedActions();
                                }
                            }
                            else
                            {
                                // Not awaited; the text is read later, outside this lock.
                                GetSourceAsync(e);
                            }
                        }
                    }
#pragma warning restore AWS0003 // Reference counting protocol violation
                }
                catch(Exception)
                {

                }
            }));
        }

        private void inMainFrameBrowser_LoadError(object sender, LoadErrorEventArgs e)
        {
            // Event data is read on the CEF thread inside try, and only a valid main-frame error
            // is passed to the UI thread.
            bool valid = false;
            string errorText = "";
            ChromiumWebBrowser browser = null;
            try
            {
#pragma warning disable AWS0003 // Reference counting protocol violation
                valid = (!e.Frame.IsDisposed && e.Frame.IsValid) ? e.Frame.IsMain : false;
#pragma warning restore AWS0003 // Reference counting protocol violation
                errorText = e.ErrorText;
                browser = (ChromiumWebBrowser)sender;
            }
            catch (Exception)
            {

            }

            if (valid && browser != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        lock (_objectLock)
                        {
                            // First throws when no entry matches, for example after Shutdown
                            // cleared the map; the catch logs it.
                            KeyValuePair<BrowserControl, BrowseResponseDelegate> pair =
                                System.Linq.Enumerable.First(_inMainFrameResponseDelegateByBrowser,
                                    entry => { return entry.Key.ChromiumBrowser == browser; });
                            // The delegate receives the error text through the same callback used
                            // for page text, then the browser is closed.
                            pair.Value?.Invoke(errorText);
                            _inMainFrameResponseDelegateByBrowser.Remove(pair.Key);
                            if (pair.Key != null)
                            {
                                ShutdownBrowserControl(pair.Key, true);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        _logger.Debug("failed to complete internal browse in load error");
                    }
                }));
            }
        }

        private void inMainFrameBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            bool valid = false;
            ChromiumWebBrowser browser = null;
            try
            {
#pragma warning disable AWS0003 // Reference counting protocol violation
                // Only the main frame's load counts; subframe loads in the per-request browser are
                // ignored.
                valid = (!e.Frame.IsDisposed && e.Frame.IsValid) ? e.Frame.IsMain : false;
#pragma warning restore AWS0003 // Reference counting protocol violation
                browser = (ChromiumWebBrowser)sender;
            }
            catch (Exception)
            {

            }

            if (valid && browser != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        lock (_objectLock)
                        {
                            KeyValuePair<BrowserControl, BrowseResponseDelegate> pair =
                                System.Linq.Enumerable.First(_inMainFrameResponseDelegateByBrowser,
                                    entry => { return entry.Key.ChromiumBrowser == browser; });
                            if (pair.Key.BrowserIsReady())
                            {
                                // Not awaited; the text is read after this handler returns.
                                GetSourceAsyncMainFrame(browser);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.Debug(exception, "failed to complete internal browse");
                    }
                }));
            }
        }

        private async Task GetSourceAsyncMainFrame(ChromiumWebBrowser browser)
        {
            string result = null;
#pragma warning disable AWS0003 // Reference counting protocol violation
            if (browser.GetMainFrame() != null)
            {
                result = await browser.GetMainFrame().GetTextAsync();
            }
#pragma warning restore AWS0003 // Reference counting protocol violation
            // Null or empty text reports nothing and leaves the browser open until a load error or
            // Shutdown.
            if (result != null && result.Length > 0)
            {
                _logger.Info($"Got response {result}");

                // The lock is taken after the await, because C# forbids await inside a lock block.
                lock (_objectLock)
                try
                {
                    KeyValuePair<BrowserControl, BrowseResponseDelegate> pair =
                        System.Linq.Enumerable.First(_inMainFrameResponseDelegateByBrowser,
                            entry => { return entry.Key.ChromiumBrowser == browser; });
                    pair.Value?.Invoke(result);
                    _inMainFrameResponseDelegateByBrowser.Remove(pair.Key);
                    if (pair.Key != null)
                    {
                        ShutdownBrowserControl(pair.Key, true);
                    }
                }
                catch (Exception)
                {
                    _logger.Debug("Failed to complete the internal browse in get source async");
                }
            }
        }

        /// <summary>
        /// Callers must have set _initializationComplete first; otherwise Browse would add to the
        /// list during this foreach and throw.
        /// </summary>
        private void FireQueuedActions()
        {
            lock (_objectLock)
            {
                foreach (QueuedAction action in _queuedActions)
                {
                    QueuedBrowse queuedBrowse = action as QueuedBrowse;
                    if (queuedBrowse != null)
                    {
                        Browse(action.Url, null, queuedBrowse.ResponseDelegate);
                    }
                    else
                    {
                        Ping(action.Url);
                    }
                }

                _queuedActions.Clear();
            }
        }

        private async Task GetSourceAsync(FrameLoadEndEventArgs e)
        {
            // The frame name is read before the await so the lookup does not depend on the frame
            // after the text arrives.
            string frameName = e.Frame.Name;

            string result = await e.Frame.GetTextAsync();
            // Empty text leaves the delegate registered and the iframe in place.
            if (result.Length > 0)
            {
                _logger.Info($"Got response {result}");

                lock (_objectLock)
                try
                {
                    // The indexer throws KeyNotFoundException for names never registered, such as
                    // the host frame's own name, and that case is only logged.
                    _responseDelegateByFrame[frameName]?.Invoke(result);
                    _responseDelegateByFrame.Remove(frameName);
                }
                catch (KeyNotFoundException)
                {
                    _logger.Debug("Did not find request history for browse");
                }

                // Only iframes created by Browse are removed from the host page.
                if (frameName.StartsWith(_baseFrameName))
                {
                    string script = $"document.body.removeChild(document.getElementsByName('{EscapeForScript(frameName)}')[0]);";
                    var frame = _browserControl.GetMainFrame();
                    if (frame != null)
                    {
                        frame.EvaluateScriptAsync(script, "about:blank");
                    }
                }
            }
        }

        #endregion Browser Event Handlers
    }
}
