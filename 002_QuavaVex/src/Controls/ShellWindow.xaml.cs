/*
 * Hosts a CefSharp Chromium browser in a WinForms host inside a WPF user control, which also
 * serves as its own keyboard, life-span, request, display, load and other CEF handler. Teardown
 * goes through RequestClose: it drops global event subscriptions and browser handlers, waits while
 * API calls are pending, and then disposes the host on the dispatcher. Navigation comes either
 * from Load or from the Address dependency property, whose value is either an action command or a
 * URL. The other property-changed callbacks copy bound values into private fields, and some push
 * them on to apiWindow, authAPI or the focus handler. Loading-state changes are published to a
 * global event, and InjectUsernameAndPassword installs a repeating page script that fills login
 * forms.
 */
namespace QuavaVex.Controls
{
    using QuavaVex.Controls.BrowserControlSupport;
    using QuavaVex.ExtensionMethods;
    using QuavaVex.Models;
    using QuavaVex.Properties;
    using QuavaVex.Util;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Threading;
    using CefBrowser = CefSharp.IBrowser;
    using CefEventArgs = CefSharp.LoadingStateChangedEventArgs;
    using CefTitleArgs = CefSharp.TitleChangedEventArgs;
    using FormHost = System.Windows.Forms.Integration.WindowsFormsHost;
    using System.ComponentModel.Design;
    using HtmlAgilityPack;

    public partial class BrowserControl : System.Windows.Controls.UserControl, CefSharp.IKeyboardHandler,
        System.ComponentModel.INotifyPropertyChanged, CefSharp.ILifeSpanHandler, CefSharp.IContextMenuHandler,
        CefSharp.IRequestHandler, CefSharp.IDisplayHandler, CefSharp.IDragHandler,
        CefSharp.IJsDialogHandler, CefSharp.ILoadHandler, CefSharp.IResourceRequestHandler,
        IDisposable, CefSharp.IMediaAccessHandler
    {
        /// <summary>
        /// Removes the UI of the browser.
        /// </summary>
        public void RequestClose(bool force = true)
        {
            ParentWindowCloseCleanup();
            // Need to unsubscribe when dispatcher is exiting since the PubSubEvent is in a different Dispatcher and will not get the unload.
            this.Dispatcher.ShutdownStarted -= new EventHandler(Dispatcher_ShutdownStarted);
            // Nulling each token after unsubscribing means a repeat call, such as the timer retry
            // below, skips the unsubscribe.
            if (_allowPopupsChangedToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<Events.AllowPopupsChangedEvent>().Unsubscribe(_allowPopupsChangedToken);
                _allowPopupsChangedToken = null;
            }
            if (_popupBlockedToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<Events.PopUpEvent>().Unsubscribe(_popupBlockedToken);
                _popupBlockedToken = null;
            }

            // If either the browser or the host is null, only the event unsubscriptions above
            // happen. ReleaseWinformsResources nulls winFormsHost, so any call made after the host
            // is released ends here.
            if (_browser != null && winFormsHost != null)
            {
                if (winFormsHost.Visibility == Visibility.Visible)
                {
                    winFormsHost.Visibility = System.Windows.Visibility.Hidden;
                    _browser.Visible = false;
                }
                this.DetachChild(winFormsHost);

                (_browser.FocusHandler as FocusHandler)?.Done();
                // Every CEF handler and event hookup is cleared so the browser no longer calls
                // back into this control.
                _browser.FocusHandler = null;
                winFormsHost.ContextMenuClosing -= browser_ContextMenuClosing;
                winFormsHost.ContextMenuOpening -= browser_ContextMenuOpening;
                winFormsHost.Unloaded -= browser_Unloaded;
                _browser.LoadHandler = null;
                _browser.TitleChanged -= Browser_TitleChanged;
                _browser.StatusMessage -= OnWebBrowserStatusMessage;
                _browser.IsBrowserInitializedChanged -= Browser_IsBrowserInitializedChanged;
                _browser.HandleCreated -= OnBrowserHandleCreated;
                UserAccount.ActiveUserChanged -= BrowserControl_ActiveUserChanged;
                _browser.AllowDrop = false;
                _browser.DragHandler = null;
                _browser.LifeSpanHandler = null;
                _browser.RequestHandler = null;
                _browser.MenuHandler = null;              
                _browser.DisplayHandler = null;
                _browser.DownloadHandler = null;
                _browser.KeyboardHandler = null;

                // CefRequestContexthandler is tied to a single browser, clear the reference to let GC
                // release what can be tied to it.
                _browser.ResourceRequestHandlerFactory = null;
                notificationBar.HandledBrowserNotificationAction -= NotificationBar_HandledBrowserNotificationAction; 
                // Counts calls across timer retries. Trace: calls 1, 2 and 3 each defer for 500 ms
                // while apiWindow reports pending calls, and call 4 tears down regardless, so
                // teardown waits at most about 1.5 s.
                _closeAttempts++;
                if (apiWindow.getApiCalls() > 0 && _closeAttempts < 4)
                {
                    apiWindow.setShuttingDown();
                    // Each retry reruns RequestClose from the start. The timer stops itself after
                    // its first tick, so each deferral fires once.
                    System.Windows.Threading.DispatcherTimer _tmr = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Send);
                    _tmr.Tick += (object s, EventArgs e) => {
                        RequestClose(force);
                        (s as DispatcherTimer)?.Stop();
                    };
                    _tmr.Interval = TimeSpan.FromMilliseconds(500);
                    _tmr.Start();
                }
                else
                {
                    // The Unloaded handler was detached above and will not fire from the event, so
                    // it is invoked directly to run its cleanup.
                    browser_Unloaded(null, null);

                    if (this.Dispatcher != null)
                    {
                        // Host disposal is queued on the dispatcher rather than run inline, so it
                        // happens after the current dispatcher work. It runs inline only when
                        // there is no dispatcher.
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            ReleaseWinformsResources();
                        }));
                    }
                    else
                    {
                        ReleaseWinformsResources();
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the WinForms host once and nulls the field, so later calls do nothing and
        /// RequestClose skips its teardown block.
        /// </summary>
        private void ReleaseWinformsResources()
        {
            if (winFormsHost != null)
            {
                winFormsHost.Dispose();
                winFormsHost = null;
            }
        }

        private static void SupportedProtocolsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var instance = d as BrowserControl;
            if (instance != null)
            {
                // A new value that is not a string becomes null here.
                instance.SupportedProtocols = e.NewValue as string;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only URLs are ignored. When the browser is not ready, the URL
        /// is not loaded but is stored in _address under _addressLock.
        /// </summary>
        public void Load(String url)
        {
            // browser might not be ready soon, such as loading a SSO URL when starting the app
            if (!String.IsNullOrWhiteSpace(url))
            {
                if (BrowserIsReady())
                {
                    // Only the result of the blank check and the logger id are logged, not the
                    // URL.
                    _logger.Warn("BrowserControl - Load(...) called and BrowserIsReady url is blank: {0}.  ID: {1}", url.UrlIsEmptyOrBlank(), GetLoggerId());
                    _browser.Load(url);
                }
                else
                {
                    _logger.Warn("BrowserControl - Load(...) called and !BrowserIsReady saving _address url is blank: {0}.  ID: {1}", url.UrlIsEmptyOrBlank(), GetLoggerId());
                    lock (_addressLock)
                    {
                        _address = url;
                    }
                }
            }
        }

        /// <summary>
        /// Handles both action commands and ordinary URLs. Any non-null value clears _loadedUrl
        /// first.
        /// </summary>
        private static void AddressChanged(BrowserControl ctrl, String url) {
            if (url != null) {
                ctrl._loadedUrl = null;
                var parts  = url.Split(':');
                if (parts.Length > 1 && parts[0]==BrowserControl.ActionProtocol) {
                    switch (parts[1]) {
                        case "back":
                            ctrl.GoBack();
                            break;
                        case "forward":
                            ctrl.GoForward();
                            break;
                        case "stop":
                            ctrl.DoStop();
                            break;
                        case "reload":
                        case "refresh":
                            ctrl.Reload();
                            break;
                        case "stopOrReload":
                            if (ctrl?._browser?.IsLoading == true) ctrl.DoStop();
                            else ctrl.Reload();
                            break;
                    }
                    // The property is reset after each action, so setting the same action again
                    // counts as a change. WPF raises the changed callback only when the value
                    // differs. Unknown action words reach this line too, without any other effect.
                    ctrl.SetValue(AddressProperty, "action:-invalid-");
                } else if (!String.IsNullOrWhiteSpace(url)) {
                    // Plain URLs are recorded in CurrentAddress before loading. Whitespace-only
                    // values reach neither branch.
                    ctrl.CurrentAddress = url;
                    var browser = ctrl.GetBrowser();
                    if (browser != null) {
                        // When a CEF browser exists, the current load is stopped at once. A
                        // thread-pool task then stops again, waits 50 ms and calls Load, so Load
                        // runs off the UI thread in this path.
                        browser.StopLoad();
                        Task.Run(() => {
                            ctrl.DoStop();
                            Task.Delay(50).Wait();
                            ctrl.Load(url);
                        });
                    } else {
                        ctrl.Load(url);
                    }
                }
            }
        }

        /// <summary>
        /// Address changes that arrive before _browser exists are only logged and are not loaded.
        /// </summary>
        private static void AddressChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl!=null && ctrl._browser!=null) {
                AddressChanged(ctrl, e.NewValue as string);
            } else {
                _logger.Error("Address changed but browser object doesn't exist");
            }
        }

        private static void APINeededChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                // Only an explicit false disables the API. Null or true gives true, because a null
                // Nullable compared with false is not equal. The same pattern is used by the other
                // Boolean callbacks below.
                ctrl._apiNeeded = e.NewValue as Nullable<Boolean> != false;
                // Passes the flag together with the token from ApiSecurity.Instance, so apiWindow
                // decides on its own whether API calls are allowed.
                ctrl.apiWindow.SetAllowApiCall(ctrl._apiNeeded, ApiSecurity.Instance.GetToken());
                if (!ctrl._apiNeeded)
                {
                    // _activeBrowserCtrlForApi is static and shared by all instances, so it is
                    // changed only under the static _lockable lock. Disabling removes this
                    // control's _uniqueId; enabling adds nothing here.
                    lock (_lockable)
                    {
                        _activeBrowserCtrlForApi.Remove(ctrl._uniqueId);
                    }
                }
            }
        }

        private static void AuthAPINeededChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                ctrl._authAPINeeded = e.NewValue as Nullable<Boolean> != false;
                ctrl.authAPI.SetAllowApiCall(ctrl._authAPINeeded, ApiSecurity.Instance.GetToken());
            }
        }

        private static void SupportIdpRedirectChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                ctrl._supportIdpRedirect = e.NewValue as Nullable<Boolean> != false;
            }
        }

        private static void InjectScriptChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                // The script is always stored. It runs at once only if the browser is ready, has a
                // non-blank address and is not loading; otherwise it is only kept in
                // _injectScript.
                ctrl._injectScript = e.NewValue as string;
                if (!String.IsNullOrWhiteSpace(ctrl._injectScript))
                {
                    if (ctrl.BrowserIsReady())
                    {
                        var browser = ctrl._browser.GetBrowser();
                        if (browser != null && !String.IsNullOrWhiteSpace(ctrl._browser.Address) && !browser.IsLoading)
                        {
                            // Runs in the main frame only. The returned task is not awaited, so
                            // script errors do not reach this method.
                            browser.MainFrame.EvaluateScriptAsync(ctrl._injectScript, FakeWebPage);
                        }
                    }
                }
            }
        }

        private static void AllowTabNavigationToExitChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                ctrl._allowTabNavigationToExit = e.NewValue as Nullable<Boolean> != false;
                if (ctrl != null) {
                    ctrl.AllowTabNavigationToExitChanged(ctrl._allowTabNavigationToExit);
                }
            }
        }

        /// <summary>
        /// Has an effect only when the browser's FocusHandler is a FocusHandler. After RequestClose
        /// has cleared it, the value is dropped.
        /// </summary>
        public void AllowTabNavigationToExitChanged(Boolean input) {
            var focusHandler = _browser.FocusHandler as FocusHandler;
            if (focusHandler != null) {
                focusHandler.AllowTabNavigationToExit = input;
            }
        }

            private static void CanNavigateChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                ctrl._canNavigate = e.NewValue as Nullable<Boolean> != false;
            }
        }

        private static void AlwaysAllowPopupsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as BrowserControl;
            if (ctrl != null)
            {
                ctrl._alwaysAllowPopups = e.NewValue as Nullable<Boolean> != false;
            }
        }

        /// <summary>
        /// CEF calls this as the load handler. The UI-bound properties are therefore updated
        /// through StartOnUiThread, and null arguments are ignored.
        /// </summary>
        public void OnLoadingStateChange(CefSharp.IWebBrowser chromiumWebBrowser, CefEventArgs loadingStateChangedArgs)
        {


            if (loadingStateChangedArgs != null)
            {
                this.StartOnUiThread(() =>
                {
                    CanGoBack = loadingStateChangedArgs.CanGoBack;
                    CanGoForward = loadingStateChangedArgs.CanGoForward;
                    var window = Window.GetWindow(this);
                    // Navigation state is published only for a navigable control that is the
                    // active browser of an active window, so inactive browsers do not change the
                    // shared back, forward and loading state.
                    if (CanNavigate && WindowManager.Instance.BrowserIsActive(window) && IsActiveBrowser(window))
                    {
                        GlobalEventHandler.Instance.GetEvent<Events.NavigationStatesChangedEvent>().Publish(new Events.NavigationStates()
                        {
                            CanGoBack = CanGoBack,
                            CanGoForward = CanGoForward,
                            IsLoading = IsLoading
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing for a null frame or when both username and password are empty. Otherwise it
        /// queues a script that keeps running in the page.
        /// </summary>
        private void InjectUsernameAndPassword(CefSharp.IFrame browserFrame, string username, string password, bool clearout = false)
        {
            if (browserFrame != null)
            {
                if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
                {
                    // The interval handle is kept in a page-global variable so that a later
                    // injection into the same document clears the earlier loop before starting its
                    // own. The counters and last user element live in a closure shared across
                    // ticks.
                    var sb = new StringBuilder("var gLanravexScriptInterval; (function(){ var lastTextInputCount = 0; var lastPwdInputCount = 0; var lastUserElement = null; ");
                    sb.Append("var clearout = ");
                    sb.Append(clearout ? "true; " : "false; ");
                    sb.Append("if (gLanravexScriptInterval) clearInterval(gLanravexScriptInterval); gLanravexScriptInterval = setInterval(function (){ ");
                    // Both credentials are JavaScript-string-encoded, so quotes, backslashes and
                    // line breaks in them cannot end the string literal they are placed in.
                    sb.AppendFormat("var username = \"{0}\"; ", HttpUtility.JavaScriptStringEncode(username));
                    sb.AppendFormat("var password = \"{0}\"; ", HttpUtility.JavaScriptStringEncode(password));
                    // BrowserNotificationRndId is passed through unchanged to the native
                    // notification call at the end of each tick.
                    sb.AppendFormat("var multiIdKey = \"{0}\"; ", BrowserNotificationRndId);
                    // Each one-second tick rescans text inputs only when their count has changed.
                    // Candidate scores add up like this: a text input named "email" in a form with
                    // id "loginForm", holding one password field and no other inputs, scores
                    // 1+2+1+1=5. All candidates tied at the top score are filled, provided that
                    // score is at least 1. Candidate password fields are always overwritten, but a
                    // username is written only where the field's value compares loosely equal to
                    // 0, as an empty string does. The fallback password pass fills only empty
                    // password fields.
                    sb.Append(@"
            var userFieldCodeRefAttrPatt = /user|usr|login|email|uname|account/i;
            var userFieldLabelPatt = /user|login|account|email/i;
            var loginFormPatt = /login|signin|logon|signon/i;
            var signupFormPatt = /signup|create|reg/i;
            var autoFillCandidates = new Array();

            // Due to some frameworks (especially React) and sites looking for key events we can't just set the value directly.
            // This does a bit of hackery to work around these
            function setNativeValue(element, value) {
                let lastValue = element.value;
                element.value = value;
                
                // Uncertain why but the events need to be set up before the React stuff
                let event = new Event(""input"", { target: element, bubbles: true });
                let change = new Event(""change"", { target: element, bubbles: true });
                let keydown = new KeyboardEvent(""keydown"", { target: element, bubbles: true, key: """" });
                let keyup = new KeyboardEvent(""keyup"", { target: element, bubbles: true, key: """" });
                let keypress = new KeyboardEvent(""keypress"", { target: element, bubbles: true, key: """" });
                // React 15
                event.simulated = true;
                // React 16
                let tracker = element._valueTracker;
                if (tracker) {
                    tracker.setValue(lastValue);
                }

                element.dispatchEvent(event);
                element.dispatchEvent(change);
                element.dispatchEvent(keydown);
                element.dispatchEvent(keyup);
                element.dispatchEvent(keypress);
            }

            var textInputs = document.querySelectorAll(""input[type=text],input:not([type]),input[type=email]"");
            if(textInputs && textInputs.length != lastTextInputCount)
            {
                lastTextInputCount = textInputs.length;
                for (var i = 0; i < textInputs.length; ++i) 
                {
                    // Conduct tests to determine candidate likelihood
                    var textInput = textInputs[i];
                    var candidate = { score: 0, userElement: textInput, passwordElement: null };
                    if (textInput.form) 
                    {
                        // Test 1: is it in the same form as a password field?
                        var siblingPasswordInputs = textInput.form.querySelectorAll(""input[type=password]"");
                        if (siblingPasswordInputs && siblingPasswordInputs.length > 0) 
                        {
                            candidate.passwordElement = siblingPasswordInputs[0];
                            candidate.score += 1;

                            // Test 2: does the parent form only have 1 password and 1 text input?
                            // Done to distinguish this from a signup/register form.
                            var siblingInputs = textInput.form.querySelectorAll(""input[type=text],input:not([type]),input[type=email],input[type=password]"");
                            if (siblingInputs && siblingInputs.length == 2) 
                            {
                                candidate.score += 2;
                            }
                        }

                        // Test 3: In a form that looks like a login form, not a SignUp/register form.
                        if((textInput.form.id && loginFormPatt.test(textInput.form.id)) ||
                            (textInput.form.name && loginFormPatt.test(textInput.form.name)))
                        {                
                            candidate.score += 1;
                        }
                        if((textInput.form.id && signupFormPatt.test(textInput.form.id)) ||
                            (textInput.form.name && signupFormPatt.test(textInput.form.name)))
                        {
                            candidate.score -= 1;
                        }
                    }

                    // Credit for 1 of test 4 or 5.
                    // Test 4: do user field internal attributes match likely naming pattern?
                    // Test 5: does UI labeling match likely naming pattern?
                    if (textInput.name && userFieldCodeRefAttrPatt.test(textInput.name) ||
                        textInput.id && userFieldCodeRefAttrPatt.test(textInput.id)) 
                    {
                        candidate.score += 1;
                    }
                    else
                    {
                        if ((textInput.title && userFieldLabelPatt.test(textInput.title)) ||
                            (textInput.placeholder && userFieldLabelPatt.test(textInput.placeholder)) ||
                            (textInput.getAttribute(""aria-label"") && userFieldLabelPatt.test(textInput.getAttribute(""aria-label"")))
                            ) 
                        {
                            candidate.score += 1;
                        }
                        else if (textInput.id)
                        {
                            var labels = document.querySelectorAll(""label[for=""+CSS.escape(textInput.id)+""]"");
                            if (labels && labels.length > 0 && userFieldLabelPatt.test(labels[0].innerText)) 
                            {
                                candidate.score += 1;
                            }
                        }
                    }
                    autoFillCandidates.push(candidate);
                }
            }

            var usesReact = !!window.React || !!document.querySelector('[data-reactroot], [data-reactid]');

            var filledPwdField = false;
            if (autoFillCandidates.length > 0) {
                // Autofill items with the highest score
                autoFillCandidates.sort(function (a, b) { return a.score - b.score }).reverse();
                var topScore = autoFillCandidates[0].score;
                var minScore = 1;
                for (var i = 0; topScore >= minScore && i < autoFillCandidates.length && autoFillCandidates[i].score == topScore; ++i) {
                    if(autoFillCandidates[i].userElement)
                    {
                        if (clearout) autoFillCandidates[i].userElement.value = '';
                        if(autoFillCandidates[i].userElement.value == 0)
                        {
                            setNativeValue(autoFillCandidates[i].userElement, username);
                        }
                        lastUserElement = autoFillCandidates[i].userElement;
                    }
                    if(autoFillCandidates[i].passwordElement)
                    {
                        if (clearout) autoFillCandidates[i].passwordElement.value = '';
                        setNativeValue(autoFillCandidates[i].passwordElement, password);    
                        filledPwdField = true;
                    }
                }
            }

            // May need to autofill password independently. In some cases, such as 'password' step of
            // a multi-step login, we may not have already identified it.
            var passwordInputs = document.querySelectorAll(""input[type=password]"");
            if(passwordInputs && passwordInputs.length != lastPwdInputCount){
                lastPwdInputCount = passwordInputs.length;
                if(!filledPwdField){
                    for (var i = 0; i < passwordInputs.length; ++i) {
                        if(passwordInputs[i])
                        {
                            if (clearout) passwordInputs[i].value = '';
                            if(passwordInputs[i].value.length == 0)
                            {
                                setNativeValue(passwordInputs[i], password); 
                            }
                        }
                    }
                }
            }

            clearout = false;   // Only clearout on the first pass!

            if (lastUserElement && document != lastUserElement.ownerDocument) lastUserElement = null;

            // See: https://stackoverflow.com/questions/19669786/check-if-element-is-visible-in-dom
            // (lastUserElement.offsetParent !== null) fast but incomplete test for visibility.
            var userElementIsVisible = lastUserElement && (lastUserElement.offsetParent !== null);
            // Call LanravexAPIWindow.browserNotificationOpenUi if  LanravexAPIWindow.browserNotificationOpenUi is our native api call.
            if ((typeof LanravexAPIWindow !== 'undefined') && LanravexAPIWindow.browserNotificationOpenUi && 
                    LanravexAPIWindow.browserNotificationOpenUi.toString().replace(/\s+/g, ' ') == 'function browserNotificationOpenUi() { [native code] }')  LanravexAPIWindow.browserNotificationOpenUi(multiIdKey, userElementIsVisible);

            // Do not clearInterval(gLanravexScriptInterval); here in some cases the userName and password fields disappear and reappear.
            },1000); })();");

                    // Queued without waiting for a result. The script then keeps repeating in the
                    // page on its own, which this method does not stop.
                    browserFrame.ExecuteJavaScriptAsync(sb.ToString(), FakeWebPage);
                }
            }
        }
    }
}
