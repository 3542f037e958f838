/*
 * Implements part of a WPF user control that hosts a CefSharp WinForms ChromiumWebBrowser and
 * answers CEF's handler callbacks for cookies, client certificates, JavaScript dialogs and camera
 * or microphone access. Startup is driven by IsBrowserInitializedChanged:
 * BrowserStartContentLoadAfterInitialization sets _BrowserInitComplete under _BrowserInitLock and
 * then either runs the one action left by CallAfterInit or loads the stored _address, and in both
 * cases subscribes reloads and applies zoom. Address, current address, domain and popup text are
 * kept in lock-guarded fields alongside dependency properties, and the dependency property updates
 * are posted to the UI thread. A background task polls for Chrome's widget windows and attaches
 * message interceptors that track hover, Ctrl+wheel zoom and user gestures. Load errors, phishing
 * hits and URL or title changes turn into search redirects, HTML error or warning pages, or
 * published navigation events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Controls.BrowserControlSupport;
using CefSharp;
using CefSharp.ChromeDevTools;
using CefSharp.Enums;
using CefSharp.Handler;
using CefSharp.WinForms;
using CefSharp.WinForms.Internals;
using Newtonsoft.Json;
using NLog;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for BrowserControl.xaml
    /// </summary>
    public partial class BrowserControl : UserControl, IKeyboardHandler, INotifyPropertyChanged, ILifeSpanHandler,
                                          IContextMenuHandler, IRequestHandler, IDisplayHandler, IDragHandler, IJsDialogHandler, ILoadHandler, IResourceRequestHandler,
                                          IDisposable, IMediaAccessHandler
    {
        #region IResourceRequestHandler etc
        /// <summary>
        /// Always returns true, so every request may read cookies.
        /// </summary>
        public bool CanGetCookies(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            return true;
        }
        /// <summary>
        /// Always returns true, so every cookie a response sets is accepted.
        /// </summary>
        public bool CanSetCookie(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, CefSharp.Cookie cookie)
        {
            return true;
        }
        /// <summary>
        /// Returning null means no cookie access filter is applied, so CEF's default cookie
        /// handling is used.
        /// </summary>
        ICookieAccessFilter IResourceRequestHandler.GetCookieAccessFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return null;
        }
        /// <summary>
        /// Returning null means no custom resource handler, so CEF loads the resource itself.
        /// </summary>
        IResourceHandler IResourceRequestHandler.GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return null;
        }
        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }
        /// <summary>
        /// No certificate is chosen. A callback that is still live is disposed, and the guard keeps
        /// an already-disposed callback from being disposed again. Returning false leaves the
        /// decision to CEF's default handling.
        /// </summary>
        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            if (callback != null && !callback.IsDisposed)
                callback.Dispose();

            return false;
        }
        /// <summary>
        /// When InternalAllowJsDialogsTest fails, suppressMessage is set so the dialog is never
        /// shown. Returning false in both cases lets CEF handle any dialog that is not suppressed.
        /// </summary>
        public bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            if (!InternalAllowJsDialogsTest())
            {
                suppressMessage = true;
            }

            return false;
        }
        /// <summary>
        /// Returning false leaves before-unload prompts to CEF's default dialog.
        /// </summary>
        public bool OnBeforeUnloadDialog(IWebBrowser browserControl, IBrowser browser, string message, bool isReload, IJsDialogCallback callback)
        {
            return false;
        }
        public void OnResetDialogState(IWebBrowser browserControl, IBrowser browser)
        {
        }
        public void OnDialogClosed(IWebBrowser browserControl, IBrowser browser)
        {
        }
        /// <summary>
        /// A URL that is already permitted is continued with exactly the bits it asked for. For
        /// example, 3 (audio 1 plus video 2) is passed back as 3. Any other URL is cancelled at
        /// once, and the notification bar is prepared so the user can allow it later.
        /// </summary>
        public bool OnRequestMediaAccessPermission(IWebBrowser webBrowser, IBrowser browser, IFrame frame, string requesting_url, int requested_permissions, IMediaAccessCallback callback)
        {
            // per CEF, possible values for requested_permissions:
            // 0 - No specific access requested.
            // 1 - Audio capture device access.
            // 2 - Video capture device access.
            // 4 - Desktop capture device access.
            int request = requested_permissions;
            var chromiumWebBrowser = (CefSharp.WinForms.ChromiumWebBrowser)webBrowser;
            bool bCallbackHandled = false;

            if(callback != null)
            {
                if (BrowserNotificationControl.IsWebcamAllowedFor(requesting_url))
                {
                    callback.Continue(request);
                    bCallbackHandled = true;
                }
                else
                {
                    callback.Cancel();
                    bCallbackHandled = true;
                    // The notification info is stored before the UI opens, so the bar has the
                    // requesting URL when it renders.
                    BrowserNotificationInfo = new BrowserNotificationControl.BrowserNotificationInfo(requesting_url, true/*is webcam notification*/);

                    AllowWebcamPrepForOpening(frame,  requesting_url);

                    // Opens the notification bar for the info just stored; the second argument
                    // flags this as a webcam request.
                    browserNotificationOpenUi(BrowserNotificationRndId, true);
                }
            }

            if (!bCallbackHandled && callback != null)
                callback.Dispose();

            // True tells CEF the request was answered, by either Continue or Cancel. When no
            // callback was supplied the result is false.
            return bCallbackHandled;
        }
        #endregion IResourceRequestHandler etc

        #region Browser Interaction
        /// <summary>
        /// Gets the browser.
        /// </summary>
        public IWinFormsWebBrowser Browser
        {
            // The as-cast yields null while no browser has been created.
            get
            {
                return _browser as IWinFormsWebBrowser;
            }
        }

        /// <summary>
        /// Gets the browser.
        /// </summary>
        public ChromiumWebBrowser ChromiumBrowser
        {
            get
            {
                return _browser;
            }
        }

        /// <summary>
        /// Gets or sets the property changed event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public void NotifyPropertyChanged(string propertyName)
        {
            // The handler may be null when nobody is subscribed, so it is checked before the event
            // is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Checks the browser.
        /// </summary>
        public bool BrowserIsReady()
        {
            // All four conditions must hold. After a close has been requested (_closeAttempts is
            // not zero), the control reports not ready even if the CEF browser object still
            // exists.
            return _browser != null && _browser.IsBrowserInitialized && _closeAttempts == 0 && _browser.GetBrowser() != null;
        }

        /// <summary>
        /// Returns null until CEF reports the browser initialized, so callers never reach
        /// GetBrowser on a browser that has not been created yet.
        /// </summary>
        public IBrowser GetBrowser()
        {
            IBrowser ib = null;
            if (_browser != null && _browser.IsBrowserInitialized)
            {
                ib = _browser.GetBrowser();
            }

            return ib;
        }

        /// <summary>
        /// Hands out the WinForms browser as IWebBrowser only after initialization; before that it
        /// returns null.
        /// </summary>
        public IWebBrowser GetIWebBrowser()
        {
            IWebBrowser iwb = null;
            if (_browser != null && _browser.IsBrowserInitialized)
            {
                iwb = _browser;
            }

            return iwb;
        }

        /// <summary>
        /// Returns null until initialization; afterwards it gives the main frame of the current
        /// browser.
        /// </summary>
        public IFrame GetMainFrame()
        {
            IFrame fr = null;
            if (_browser != null && _browser.IsBrowserInitialized)
            {
                fr = _browser.GetBrowser().MainFrame;
            }

            return fr;
        }

        /// <summary>
        /// True only when the running Application exists and is this program's App type. A designer
        /// host has no App instance, so this returns false there.
        /// </summary>
        private static bool NotInDesignMode()
        {
            return (null != Application.Current) && (Application.Current is App);
        }

        /// <summary>
        /// Read under the same lock SetLoggerId writes under, so a caller never sees a half-built
        /// id.
        /// </summary>
        public string GetLoggerId()
        {
            lock (_loggerIdLock)
            {
                return _loggerId;
            }
        }

        /// <summary>
        /// Adds the control's logging name in front of the existing id. For example, the name
        /// "tabA" and id "123" give "tabA_123". Blank names and the default names "UserControl" and
        /// "browserControl" leave the id unchanged, and each qualifying call adds another prefix.
        /// </summary>
        private void SetLoggerId()
        {
            lock (_loggerIdLock)
            {
                string idForLogging = this.IdForLogging();
                if (!string.IsNullOrWhiteSpace(idForLogging) && "UserControl" != idForLogging && "browserControl" != idForLogging)
                {
                    _loggerId = idForLogging + "_" + _loggerId;
                }
            }
        }
        #endregion Browser Interaction

        #region Public Vars
        public Action<String> EventCallback { get; set; }
        #endregion Public Vars

        #region Events
        public event EventHandler<bool> IsMouseOverBrowserChanged;
        /// <summary>
        /// The event fires only when the value actually changes, and it is raised on the UI thread.
        /// The handler is checked again inside the lambda because subscribers may detach before it
        /// runs. Handlers receive the field's value when the lambda runs, so quick toggles report
        /// the latest state.
        /// </summary>
        public bool IsMouseOverBrowser
        {
            get
            {
                return _isMouseOverBrowser;
            }
            set
            {
                if (_isMouseOverBrowser != value)
                {
                    _isMouseOverBrowser = value;
                    if (IsMouseOverBrowserChanged != null)
                    {
                        this.StartOnUiThread(() =>
                        {
                            if (IsMouseOverBrowserChanged != null)
                            {
                                IsMouseOverBrowserChanged(this, _isMouseOverBrowser);
                            }
                        }, true);
                    }
                }
            }
        }
        #endregion Events

        #region Dependency Properties
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        [Description("The Address or URL for the brower control")]
        [Category("Data")]
        public string Address
        {
            // Returns a copy of the backing field taken under _addressLock, or null when the field
            // is null.
            get
            {
                string address = null;
                lock (_addressLock)
                {
                    if (_address != null)
                    {
                        address = string.Copy(_address);
                    }
                }
                return address;
            }
            // The backing field is replaced only when it already holds a value. The dependency
            // property is set in every case, and as a DependencyObject call it must run on the
            // control's thread.
            set
            {
                lock (_addressLock)
                {
                    if (_address != null)
                    {
                        _address = value;
                    }
                }

                SetValue(AddressProperty, value);
            }
        }

        #region Post
        private void PostCallback(string url, string data, string contentType)
        {
            var loadUrl = url;
            if (!loadUrl.EndsWith("/"))
            {
                loadUrl += "/";
            }

            loadUrl += Guid.NewGuid().ToString();

            SetHtml("<html></html>", loadUrl);

            var mf = GetMainFrame();
            if (mf != null)
            {
                var request = mf.CreateRequest(true);
                request.Url = url;
                request.Method = "POST";

                var postData = request.PostData.CreatePostDataElement();
                // Encoding.Default is the system's default code page on .NET Framework, so
                // characters outside it may not survive. Null data is sent as an empty body.
                postData.Bytes = System.Text.Encoding.Default.GetBytes(data ?? "");
                request.PostData.AddElement(postData);

                var headers = new NameValueCollection();
                headers.Add("Content-Type", contentType);
                // Content-Type is the only header set on the request.
                request.Headers = headers;

                mf.LoadRequest(request);
            }
        }


        /// <summary>
        /// Without a body there is nothing to post, so the control navigates with a GET by changing
        /// Address, or reloads when the URL is unchanged and the browser is ready; contentType is
        /// not used on this path. With a body, the POST waits for AttemptBrowserInitialization so a
        /// main frame exists.
        /// </summary>
        public void Post(string url, string data, string contentType)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                // Address writes the dependency property, so this work is marshalled to the UI
                // thread.
                UiThreadRunAsync(() => {
                    if (Address != url)
                    {
                        Address = url;
                    }
                    else if (BrowserIsReady())
                    {
                        Reload();
                    }
                });
            }
            else
            {
                AttemptBrowserInitialization(() =>
                {
                    PostCallback(url, data, contentType);
                });
            }
        }
        #endregion Post

        #region Supported Protocols
        ///<summary>
        /// Gets or sets the SupportedProtocols
        ///</summary>
        [Description("The SupportedProtocols - may be any of 'waol-db waol-embed waol-res'")]
        [Category("Data")]
        public string SupportedProtocols
        {
            get { return GetValue(BrowserControl.SupportedProtocolsProperty) as string; }
            // The value is also kept in _CurrentSupportedProtocols, so it can be read from the
            // field without going through the dependency property.
            set
            {
                _CurrentSupportedProtocols = value;
                SetValue(BrowserControl.SupportedProtocolsProperty, value);
            }
        }
        #endregion Supported Protocols
        #region Current Address
        /// <summary>
        /// Gets or sets the current URL. To be used when setting an address and keeping the browser control from navigating.
        /// </summary>
        /// <value>
        /// The current address.
        /// </value>
        public string CurrentAddress
        {
            // Falls back to Address when no current address has been stored or it is whitespace,
            // so this getter can still return null.
            get
            {
                string ca;
                lock (_currentAddressLock)
                {
                    ca = _currentAddress;
                }

                if (string.IsNullOrWhiteSpace(ca))
                    ca = Address;

                return ca;
            }

            // _previousAddress is updated only on a real change. Null is stored as an empty
            // string, while the dependency property receives the raw value. The property update
            // and the popup text refresh are posted at DataBind priority, so the setter can be
            // called from any thread.
            set
            {
                lock (_currentAddressLock)
                {
                    if (_currentAddress != value)
                    {
                        _previousAddress = _currentAddress;
                    }
                    _currentAddress = string.IsNullOrEmpty(value) ? string.Empty : value;
                }

                UiThreadRunAsync(() =>
                {
                    SetValue(BrowserControl.CurrentAddressProperty, value);
                    NotifyPropertyChanged("PopupsAllowedMessage");
                }, System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }
        public string CurrentDomain
        {
            get
            {
                lock (_currentAddressLock)
                {
                    if (Uri.TryCreate((_currentAddress ?? string.Empty).Split('?')[0], UriKind.Absolute, out Uri url))
                    {
                        return url.DnsSafeHost.ToLower();
                    }
                    else
                    {
                        return "";
                    }
                }
            }
        }
        /// <summary>
        /// The blocked count is read under the list's lock and inserted as " (n)" when at least one
        /// popup was blocked. For example, 3 blocked popups give " (3)", and none gives "". The
        /// allowing or blocking resource string is chosen by the current domain.
        /// </summary>
        public string PopupsAllowedMessage
        {
            get
            {
                int cntBlocked = 0;
                lock (_blockedPopups)
                {
                    cntBlocked = _blockedPopups.Count;
                }
                string countBlocked = 0 < cntBlocked ? " (" + cntBlocked.ToString() + ")" : "";

                var formatString = IsDomainPopupAllowed(CurrentDomain) ? Properties.Resources.PopupButtonAllowing : Properties.Resources.PopupButtonBlocking;
                return String.Format(formatString, countBlocked);
            }
        }
        
        /// <summary>
        /// Unlike CurrentAddress, this never falls back to Address and never returns null; an unset
        /// value comes back as "".
        /// </summary>
        string GetCurrentAddress()
        {
            lock (_currentAddressLock)
            {
                return string.IsNullOrEmpty(_currentAddress) ? string.Empty : _currentAddress;
            }
        }
        #endregion Current Address

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is the same.
        /// </summary>
        public string UrlContext
        {
            get
            {
                return _urlContext;
            }
            set
            {
                _urlContext = value;
                NotifyPropertyChanged("UrlContext");
            }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        [Description("The web page title")]
        [Category("Data")]
        public string Title
        {
            get
            {
                return GetValue(TitleProperty) as string;
            }
            // An empty title passes FakeWebPage as the URL; otherwise null, so the URL bar update
            // uses the current address.
            set
            {
                SetValue(TitleProperty, value);
                if (string.IsNullOrEmpty(value))
                {
                    UpdateUrlBarOnChange(FakeWebPage, value);
                }
                else
                {
                    UpdateUrlBarOnChange(null, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the TargetName.
        /// </summary>
        [Description("The page's target name.")]
        [Category("Data")]
        public string TargetName
        {
            get
            {
                return GetValue(TargetNameProperty) as string;
            }
            // Assigning the same target name triggers a reload, because SetValue with an equal
            // value would change nothing. Reload itself does nothing until initialization is
            // complete.
            set
            {
                if (((string)GetValue(TargetNameProperty)) == value)
                {
                    Reload();
                }

                SetValue(TargetNameProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the ApiSharedString.
        /// </summary>
        [Description("A string that is exposed in the API.")]
        [Category("Data")]
        public string ApiSharedString
        {
            get
            {
                return GetValue(ApiSharedStringProperty) as string;
            }
            set
            {
                SetValue(ApiSharedStringProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the ContextMenuExtension.
        /// </summary>
        [Description("Append do the end of the Browser's context menu.")]
        [Category("Data")]
        public BrowserContextMenuList ContextMenuExtension
        {
            get
            {
                return GetValue(ContextMenuExtensionProperty) as BrowserContextMenuList;
            }

            set
            {
                SetValue(ContextMenuExtensionProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the OverrideContextMenuInvocationType.
        /// </summary>
        [Description("Override value for the invocation type for search in context menu.")]
        [Category("Data")]
        public SearchHandler.SearchInvocationType OverrideContextMenuInvocationType
        {
            get
            {
                // Returns Default when the property is unset or holds a value of another type.
                if (GetValue(OverrideContextMenuInvocationTypeProperty) is SearchHandler.SearchInvocationType)
                {
                    return (SearchHandler.SearchInvocationType)GetValue(OverrideContextMenuInvocationTypeProperty);
                }

                return SearchHandler.SearchInvocationType.Default;
            }
            set
            {
                SetValue(OverrideContextMenuInvocationTypeProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the IsReady.
        /// </summary>
        [Description("The web page has finished loading.")]
        [Category("Data")]
        public bool IsReady
        {
            get
            {
                // A null or non-bool value counts as not ready.
                bool? t = GetValue(IsReadyProperty) as bool?;
                return (t != null && t == true) ? true : false;
            }
            set
            {
                SetValue(IsReadyProperty, value);
            }
        }
        #endregion Dependency Properties

        #region Browser Handler
         private void Browser_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Handles ActiveUserChanged event of the BrowserControl
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="QuavaVex.Models.UserAccount.ActiveUserChangedEventArgs"/> instance containing the event data.</param>
        private void BrowserControl_ActiveUserChanged(object sender, QuavaVex.Models.UserAccount.ActiveUserChangedEventArgs e)
        {
            // Only a completed sign-in or a sign-out refreshes the popup button text.
            if (e.Change == QuavaVex.Models.UserAccount.UserChange.signedInComplete
               || e.Change == QuavaVex.Models.UserAccount.UserChange.signedOut)
            {
                NotifyPropertyChanged("PopupsAllowedMessage");// because the domain allowed for popups, despite being showing the closed lock icon, might change at sign-out.
            }
        }

        /// <summary>
        /// A close is requested only if none has been attempted yet, so shutdown does not start a
        /// second close.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            if (_closeAttempts == 0)
            {
                RequestClose(true);
            }
        }

        /// <summary>
        /// Browsers the control_ mouse wheel.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs" /> instance containing the event data.</param>
        private void Browser_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The wheel zooms only while either Ctrl key is held; otherwise the event is ignored
            // here.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ScrollWheel(e.Delta);
            }
        }

        /// <summary>
        /// Aborted loads return before any logging or metrics. Other errors are logged and tracked
        /// for every frame, but only a valid, undisposed main frame gets a visible response.
        /// </summary>
        public void OnLoadError(IWebBrowser sender, LoadErrorEventArgs args)
        {
           if (args.ErrorCode == CefErrorCode.Aborted)
           {
               return;
           }

           _logger.Error("OnLoadError - error message: {0}  error code: {1}  In: {2} Failed URL {3}", args.ErrorText, args.ErrorCode, GetLoggerId(), args.FailedUrl);
            Metrics.Instance.TrackDiagnostic("Browser_PageLoadError", new Dictionary<string, string> { { "c_str1", args.ErrorText }, { "c_int1", ((int)args.ErrorCode).ToString() } });
            if (!args.Frame.IsDisposed && args.Frame.IsValid && args.Frame.IsMain)
            {
                var code = (int)args.ErrorCode;
                if (args.ErrorCode == CefErrorCode.NameNotResolved)
                {
                    string searchTerm;
                    if (Uri.TryCreate(args.FailedUrl, UriKind.Absolute, out Uri uriNotResolved))
                    {
                        searchTerm = uriNotResolved.Host + uriNotResolved.PathAndQuery + uriNotResolved.Fragment;
                    }
                    else
                    {
                        searchTerm = args.FailedUrl;
                    }

                    int lastSlash = searchTerm.LastIndexOf('/');
                    searchTerm = lastSlash > -1 ? searchTerm.Substring(0, lastSlash) : searchTerm;
                    CommandHandler.SearchForTerm(searchTerm, SearchHandler.SearchInvocationType.RedirectOnMistype, false);
                    return;
                }
                else
                {
                    // CEF error codes are negative, so this makes the number shown to the user
                    // positive. For example, -102 is shown as 102.
                    var s = code * -1;

                    string ErrorDescription = string.Format(Properties.Resources.NetworkErrorDescription, s, args.ErrorText);


                    string failedUrl = args.FailedUrl;
                    // An absolute failed URL is reduced to its host for the search link. A blank
                    // URL, or one that cannot be parsed, is used as it is.
                    if (!string.IsNullOrWhiteSpace(args.FailedUrl) && Uri.TryCreate(args.FailedUrl, UriKind.RelativeOrAbsolute, out Uri uriFailedUrl))
                    {
                        failedUrl = uriFailedUrl.Host; // "www.google.com"
                    }

                    var search = SearchHandler.BuildSearchURL(failedUrl, SearchHandler.SearchInvocationType.BrowserError, SearchHandler.AdditionSearchFlags.None);
                    var networkError = NetworkErrorWarningTemplate;
                    // Both values are HTML-encoded before they go into the template. The search
                    // URL is cut to 10000 characters before encoding.
                    networkError = networkError.Replace("{ErrorPageLinkURL}", WebUtility.HtmlEncode(search.TruncateWithEllipsis(10000))).Replace("{ErrorPageDescription}", WebUtility.HtmlEncode(ErrorDescription));

                    // Loads the error page in place of the failed main-frame page.
                    _browser.LoadHtml(networkError, false);
                }
            }
        }
        #endregion Browser Handler

        #region Instance Methods and Event Handlers
        /// <summary>
        /// Handles the Disposed event of the browserChromium control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Browser_Disposed(object sender, EventArgs e)
        {
            // Both interceptors release their window hooks and are set to null, so a second
            // Disposed event does nothing.
            if (messageLegacyInterceptor != null)
            {
                messageLegacyInterceptor.ReleaseHandle();
                messageLegacyInterceptor = null;
            }
            if (messageWidgetInterceptor != null)
            {
                messageWidgetInterceptor.ReleaseHandle();
                messageWidgetInterceptor = null;
            }
        }

        /// <summary>
        /// This function must be called on the UI thread
        /// </summary>
        /// <param name="delegateToRun">You'll pass EmptyDelegate, the function, or the lambda that actually runs on the UI thread..</param>
        private void RefreshBrowserHostAndStart(Action delegateToRun = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            // The delegate is queued with BeginInvoke at Render priority on the host's dispatcher
            // and runs later. Nothing is queued when the host or its dispatcher is null. A null
            // delegate is replaced with EmptyDelegate.
            _logger.Info("Browser - RefreshBrowserHostAndStart called from: {0}  Url is blank: {1}  In: {2}", caller, GetCurrentAddress().UrlIsEmptyOrBlank(), GetLoggerId());
            if (delegateToRun == null)
            {
                delegateToRun = EmptyDelegate;
            }
            winFormsHost?.Dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, delegateToRun);
        }

        /// <summary>
        /// It would be nice to be able to avoid hacks like this.
        /// </summary>
        public bool CallAfterInit(Action toRun)
        {
            // Before initialization, toRun becomes the single deferred action, replacing any
            // earlier one, and the method returns false. Passing null then clears it, so
            // initialization falls back to loading _address. After initialization, toRun is posted
            // to the UI thread and the method returns true. The shared lock keeps an action from
            // being lost between the check and the flag being set.
            bool bIsComplete = false;
            lock(_BrowserInitLock)
            {
                bIsComplete = _BrowserInitComplete;
                if (!bIsComplete)
                    _afterBrowserInit = toRun;
            }

            if (bIsComplete && toRun != null)
            {
                UiThreadRunAsync(() => toRun());
            }

            return bIsComplete;
        }

        public bool IsBrowserInitComplete()
        {
            bool bIsComplete = false;
            lock (_BrowserInitLock)
            {
                bIsComplete = _BrowserInitComplete;
            }

            return bIsComplete;
        }
        /// <summary>
        /// The handle is stored as the root from which AttachChromeWidgetMessageInterceptor
        /// searches for Chrome's child window.
        /// </summary>
        private void OnBrowserHandleCreated(object sender, EventArgs e)
        {
            browserHandle = _browser.Handle;
        }

        /// <summary>
        /// Grants attachment to the first caller once the browser is ready. The flag is set on
        /// every ready call and is not cleared here, so later calls get false. A call made before
        /// the browser is ready returns false without setting the flag, so it can be retried.
        /// </summary>
        private bool CanAttachMessageInterceptor()
        {
            bool r = false;

            if (BrowserIsReady())
            {
                lock(_attachingMessageInterceptorLock)
                {
                    r = !_attachingMessageInterceptor;
                    _attachingMessageInterceptor = true;
                }


                _logger.Warn(r ? "BrowserControl - browserHandle is good; AttachChromeWidgetMessageInterceptor will start. ID: {0}" : "BrowserControl - browserHandle is good; AttachChromeWidgetMessageInterceptor already started. ID: {0}", GetLoggerId());
            }

            return r;
        }

        /// <summary>
        /// Mouse and keyboard gestures get separate timestamps, in DateTime ticks, written under
        /// _timeStampLock. _userActionUsed is set outside the lock. The method always returns true.
        /// </summary>
        private bool SetUserActionTime(bool isMouse)
        {
            lock (_timeStampLock)
            {
                if(isMouse)
                    _mouseUpTime = DateTime.Now.Ticks;
                else
                    _enterUpTime = DateTime.Now.Ticks;
            }

            _userActionUsed = true;
            return true;
        }

        /// <summary>
        /// This function must be called on the UI thread
        /// </summary>
        private void AttachChromeWidgetMessageInterceptor()
        {
            // Recorded even when attachment is refused or already under way.
            _AttachChromeWidgetMessageInterceptorCalled = true;
            if (CanAttachMessageInterceptor())
            {
                // Runs off the UI thread. After 150 ms it checks for the Chrome widget window
                // every 50 ms with no limit, until it is found or an exception ends the task
                // silently.
                Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(150);// give CEF a sec to load
                        while (true)
                        {
                            if (ChromeWidgetHandleFinder.TryFindHandle(browserHandle, out IntPtr chromeWindow))
                            {
                                // This code runs on a pool thread, so the refresh is posted to the
                                // UI thread through the host's dispatcher.
                                RefreshBrowserHostAndStart(null);
                                _logger.Info("BrowserControl - Cef window created and invalidated with a RefreshBrowserHost call in: {0} ", GetLoggerId());
                                // The callback runs for each message reaching the Chrome widget
                                // window and only watches messages. The WM_MOUSEACTIVATE case
                                // forwards a WM_NCLBUTTONDOWN to the window handle carried in
                                // WParam.
                                messageLegacyInterceptor = new ChromeWidgetMessageInterceptor(_browser, chromeWindow, (message) =>
                                {
                                    switch (message.Msg)
                                    {
                                        // PostMessage queues the forwarded message and does not
                                        // wait for it to be handled.
                                        case Win32API.WM_MOUSEACTIVATE: // 33 WM_MOUSEACTIVATE
                                            // posted asynchronously as WM_NCLBUTTONDOWN (161)
                                            Win32API.PostMessage(message.WParam, Win32API.WM_NCLBUTTONDOWN, IntPtr.Zero, IntPtr.Zero);
                                            break;
                                        case 0x020A: // 522
                                            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                                            {
                                                // The high word of WParam is read as a signed 16-bit
                                                // value. For example, 0x00780000 gives 120, and
                                                // 0xFF880000 gives -120.
                                                short increment = (short)(((long)message.WParam) >> 16);
                                                ScrollWheel(increment);
                                            }
                                            break;
                                        case 512:// WM_MOUSEMOVE
                                        case 0x02A5: // 673
                                            // These two messages mark the pointer as over the
                                            // browser; the setter ignores repeats.
                                            IsMouseOverBrowser = true;
                                            break;
                                        case 0x2A7: // 675
                                            // Marks the pointer as having left the browser, which
                                            // raises IsMouseOverBrowserChanged if the value
                                            // changed.
                                            IsMouseOverBrowser = false;

                                            break;
                                        case 514:
                                        case 576:
                                        case 582:
                                        case 583:
                                            // These messages are logged and recorded as a mouse
                                            // gesture time.
                                            _logger.Info("ChromeWidgetMessageInterceptor -> chromeLegacyWinHandle -> button or pointer event #{0:x}", message.Msg);
                                            SetUserActionTime(isMouse: true);
                                            break;
                                    }
                                }, false);

                                // look for a parent window to intercept messages from besides its child window
                                var parentWindow = Win32API.GetParent(chromeWindow);

                                // Only Enter and Space, on key down or key up, count as keyboard
                                // gestures. Message 0x0202 counts as a mouse gesture.
                                messageWidgetInterceptor = new ChromeWidgetMessageInterceptor(_browser, parentWindow, (message) =>
                                {
                                    switch (message.Msg)
                                    {
                                        case WM_KEYDOWN: // 256 keydown
                                            int keycode = message.WParam.ToInt32();
                                            _logger.Info("UserGesture -  keycode: 0X{0X2}", keycode);
                                            if (VK_RETURN == keycode || VK_SPACE == keycode)// hold in for 'return', hold in for 'space'    
                                            {
                                                SetUserActionTime(isMouse: false);
                                            }
                                            break;
                                        case WM_KEYUP: // 257 keyup
                                            int keyUpCode = message.WParam.ToInt32();
                                            _logger.Info("UserGesture -  keycode: 0X{0X2}", keyUpCode);
                                            if (VK_RETURN == keyUpCode || VK_SPACE == keyUpCode)// hold in for 'return', hold in for 'space'    
                                            {
                                                SetUserActionTime(isMouse: false);
                                            }
                                            break;
                                        case 0x0202:  // 514
                                            SetUserActionTime(isMouse: true);
                                            break;
                                    }
                                }, false);
                                // Ends the polling loop once both interceptors exist.
                                return;
                            }
                            else
                            {
                                _logger.Warn("BrowserControl - AttachChromeWidgetMessageInterceptor could not find the ChromeWidgetHandle this pass in: {0} ", GetLoggerId());
                            }
                            await Task.Delay(50);
                        }
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// This function must be called on the UI thread
        /// </summary>
        private void AttachReload()
        {
            // Nothing is subscribed when the DataContext does not implement IReloadRequestor. Each
            // call adds another subscription.
            IReloadRequestor reloadRequestor = this.DataContext as IReloadRequestor;
            if (reloadRequestor != null)
            {
                reloadRequestor.OnMustReload += Reload;
            }
        }

        /// <summary>
        /// Starts the browser load after the browser API has initialized itself.
        /// </summary>
        private void BrowserStartContentLoadAfterInitialization()
        {
            // Runs its body once: the flag is set under the lock only when the browser is
            // initialized and the flag is still false. A deferred action from CallAfterInit takes
            // the place of loading _address. Zoom is applied in both cases.
            bool bProceed = false;
            System.Action r = null;
            lock (_BrowserInitLock)
            {
                if (_browser != null && _browser.IsBrowserInitialized && !_BrowserInitComplete)
                {
                    r = _afterBrowserInit;
                    bProceed = _BrowserInitComplete = true;// here is where we set it true.
                    _afterBrowserInit = null;
                }
            }

            if (bProceed)
            {
                if (r != null)
                {
                    // The combined delegate runs the deferred action and then AttachReload in a
                    // single UI-thread call.
                    r += AttachReload;
                    UiThreadRunAsync(r);// trigger callback.
                }
                else
                {
                    // Only a non-blank stored address is loaded; otherwise the browser stays empty
                    // until a later navigation.
                    lock (_addressLock)
                    {
                        if (!string.IsNullOrWhiteSpace(_address))
                        {
                            Load(_address);
                        }
                    }

                    UiThreadRunAsync(AttachReload);
                }
                SetZoomLevel(_browser, "BrowserStartContentLoadAfterInitialization");
            }
        }
        /// <summary>
        /// CEF raises this when the browser finishes initializing, which starts the deferred load
        /// or action.
        /// </summary>
        private void Browser_IsBrowserInitializedChanged(object sender, EventArgs args)
        {
            BrowserStartContentLoadAfterInitialization();
        }

        private void PhishingDetector_PhishingDetectedHandler(string url)
        {
            lock (_phishingDataLock)
            {
                try
                {
                    if (string.Compare(_lastStartedBrowseForPhishingCheck, _displayingPhishingWarningForUrl, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        if (PhishingDetector.AreUrlsSameForPhishingStatus(url, _lastStartedBrowseForPhishingCheck))
                        {
                            _displayingPhishingWarningForUrl = _lastStartedBrowseForPhishingCheck;
                            _browser.Stop();

                            string safePageUrl = LANRAVEXBrowserSettings.Instance.GetNewTabUrl();
                            if (!Uri.TryCreate(safePageUrl, UriKind.Absolute, out Uri uri)
                                || string.IsNullOrEmpty(uri.Scheme))
                            {
                                safePageUrl = "http://" + safePageUrl;
                            }

                            // The continue link carries a cache buster, so following it fetches
                            // the page again instead of reusing a cached copy.
                            string continueUrl = _lastStartedBrowseForPhishingCheck.ApplyCacheBuster();// eliminate chance of a cached page from occuring

                            var html = PhishingWarningTemplate
                                                              .Replace("{PhishingWarningPageSafetyLink}", WebUtility.HtmlEncode(safePageUrl))
                                                              .Replace("{PhishingWarningPageContinueLink}", WebUtility.HtmlEncode(continueUrl));

                            _browser.LoadHtml(html, _lastStartedBrowseForPhishingCheck);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error loading phishing warning content.");
                }
            }
        }

        private void NotificationBar_HandledBrowserNotificationAction()
        {
            // Clears the notification once the bar reports it has been handled.
            BrowserNotificationInfo = null;
        }

        public bool IsSecure(string url = null)
        {
            if (String.IsNullOrEmpty(url))
            {
                url = GetCurrentAddress();
            }

            return !String.IsNullOrEmpty(url) && (url.ToLower().StartsWith("https:"));
        }


        /// <summary>
        /// Normalizes the URL and title, then publishes a PageNavigationEvent only when either one
        /// changed, navigation is allowed and the window is the active browser. The last URL,
        /// title, redirect and deadline are saved after any change, even when nothing is published.
        /// </summary>
        private void UpdateUrlBarOnChange(string url = null, string title = null, string redirectedFromUrl = null)
        {
            if (url == null)
            {
                url = string.Empty;
            }
            if (string.IsNullOrEmpty(url))
            {
                url = GetCurrentAddress();
            }

            if (string.IsNullOrEmpty(title))
            {
                title = Title;
            }

            if (string.IsNullOrEmpty(url) == false)
            {
                var browser = GetBrowser();
                var urlForCheckChanged = url != _lastUrl;
                var titleForCheckChanged = title != _lastTitle;
                var redirectCheckChanged = (redirectedFromUrl == null || _lastRedirectUrl != redirectedFromUrl);
                var pageEventCleanup = _lastUrl == url;

                if (urlForCheckChanged || titleForCheckChanged)
                {
                    var w = Window.GetWindow(this);
                    if (CanNavigate && WindowManager.Instance.BrowserIsActive(w))
                    {
                        PageNavigationData nav = null;
                        lock (_navData)
                        {
                            if (_navData != null && browser != null && !browser.IsDisposed)
                            {
                                var isLoading = browser.IsLoading;

                                // The URL changed but the title did not, so the old title belongs
                                // to the previous page and is blanked.
                                if (pageEventCleanup == false && titleForCheckChanged == false)
                                {
                                    _lastTitle = title = "";
                                }
                                if (string.IsNullOrEmpty(redirectedFromUrl) && urlForCheckChanged)
                                {
                                    // _lastTimestamp is the last update time plus two seconds. For
                                    // example, an update at t=0 followed by a URL change at t=1.5
                                    // s treats the previous URL as the redirect source, while a
                                    // change at t=3 s does not.
                                    if (_lastTimestamp >= DateTime.Now.Ticks)
                                    {
                                        redirectedFromUrl = _lastUrl;
                                    }
                                }

                                nav = _navData.OnPageUrlOrTitleChanged(browser.Identifier, url, title,
                                                                            isLoading, IsSecure(), redirectedFromUrl);
                                // The same redirect source was passed again while the URL moved
                                // on, so the previous URL is added on a new line to build a
                                // redirect chain.
                                if (redirectCheckChanged == false && urlForCheckChanged)
                                {
                                    nav.RedirectedFrom = nav.RedirectedFrom + "\n" + _lastUrl;
                                }
                            }
                        }

                        if (nav != null)
                        {
                            // add a check to ensure that the window does not appear active when it is closed.
                            nav.IsActive = w == null ? false : !w.IsVisible || (IsVisible && WindowManager.Instance.IsActiveWindow(w));

                            GlobalEventHandler.Instance.GetEvent<PageNavigationEvent>().Publish(nav);

                        }

                    }

                    _lastUrl = url;
                    _lastTitle = title;
                    _lastRedirectUrl = redirectedFromUrl;
                    // Opens the two-second window used above to infer redirects.
                    _lastTimestamp = DateTime.Now.AddSeconds(2).Ticks;
                }
            }
        }

        /// <summary>
        /// Stores the URL as CurrentAddress and raises OnReadyEvent for any non-empty URL.
        /// PageCurrentUrlEvent is published only under the same active-window rules as navigation
        /// events, with the favicon from a BrowserInfoModel DataContext, or "" if there is none.
        /// </summary>
        private void UpdateUrlBarIfAppropriate(string url = null)
        {
            if (string.IsNullOrEmpty(url))
            {
                url = GetCurrentAddress();
            }

            if (string.IsNullOrEmpty(url) == false)
            {
                CurrentAddress = url;
                RaiseEvent(new RoutedEventArgs(OnReadyEvent));

                var w = Window.GetWindow(this);
                if (w != null && CanNavigate && WindowManager.Instance.BrowserIsActive(w))
                {
                    if (!w.IsVisible || (IsVisible && WindowManager.Instance.IsActiveWindow(w)))
                    {
                        var bim = DataContext as BrowserInfoModel;

                        string favIconUrl = "";
                        if (bim != null)
                        {
                            favIconUrl = bim.FavIconUrl;
                        }
                        GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(
                            new PageCurrentUrlInfo(url, IsSecure(), Title, favIconUrl));
                    }
                }
            }
        }
        #endregion Instance Methods and Event Handlers



        #region Implement Navigation Features from LANRAVEX Toolbar Implementation
        /// <summary>
        /// Reloads this instance.
        /// </summary>
        public void Reload()
        {
            // Does nothing until initialization is complete. Focus is checked before reloading, so
            // it can be restored afterwards, but only if the control had it and every window and
            // host condition held.
            if (this._browser != null && IsBrowserInitComplete())
            {
                bool wasFocused = InternalAllowSetFocusTest() && this.IsFocused && winFormsHost.IsVisible && WindowManager.Instance.IsActiveWindow((Window)System.Windows.Window.GetWindow(this)) && System.Windows.Application.Current.MainWindow.IsActive;

                this._browser.Reload();
                // Set focus or CEF does not notice user gestures.
                if (wasFocused && !this._browser.Focused)
                {
                    _logger.Info("Focusing - on reload. ID: {0}", GetLoggerId());
                    this._browser.Focus();
                }
            }
        }

        /// <summary>
        /// Gets the interop wrapper.
        /// </summary>
        /// <value>The interop wrapper.</value>
        public UIElement InteropWrapper
        {
            get
            {
                // Exposes the WindowsFormsHost that contains the browser, as a UIElement.
                return (UIElement)winFormsHost;
            }
        }
        #endregion
    }
}
