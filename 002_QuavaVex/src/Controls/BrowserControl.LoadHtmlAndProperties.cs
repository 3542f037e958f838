using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using CefSharp;
using QuavaVex.Models;
using QuavaVex.Util;
using Newtonsoft.Json;
using NLog;

namespace QuavaVex.Controls
{
    /// <summary>
    /// This is a wrapper around both the CEF WindowForms browser and the CEF API windows that elevate the
    /// WindowForm browser to be a full wpf user control that supports things like the Xaml &lt;-&gt; C# binding
    /// engine.
    /// </summary>
    /// <seealso cref="System.Windows.Controls.UserControl" />
    /// <seealso cref="CefSharp.IKeyboardHandler" />
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="CefSharp.ILifeSpanHandler" />
    /// <seealso cref="CefSharp.IContextMenuHandler" />
    /// <seealso cref="CefSharp.IRequestHandler" />
    /// <seealso cref="CefSharp.IDisplayHandler" />
    /// <seealso cref="CefSharp.IDragHandler" />
    /// <seealso cref="CefSharp.IJsDialogHandler" />
    /// <seealso cref="CefSharp.ILoadHandler" />
    /// <seealso cref="CefSharp.IResourceRequestHandler" />
    /// <seealso cref="System.IDisposable" />
    public partial class BrowserControl :  UserControl,
                                                     IKeyboardHandler,
                                                     INotifyPropertyChanged,
                                                     ILifeSpanHandler,
                                                     IContextMenuHandler,
                                                     IRequestHandler,
                                                     IDisplayHandler,
                                                     IDragHandler,
                                                     IJsDialogHandler,
                                                     ILoadHandler,
                                                     IResourceRequestHandler,
                                                     IDisposable,
                                                     IMediaAccessHandler
    {
        #region html/LoadHtml functionality to load a web page.
        //
        // All these methods/properties/variables allow the control to be put together as a proper control
        // rather than independent members that just happen to have overlapping functionality. Normally
        // we would just load a static html file, but we're dynamically constructing HTML for the load
        // and other teams want to manipulate the data in JSON format.
        // Note that InternalLoadHtml is what to call if one wants to load the HTML directly and will work
        // in any of our scenarios. The rest of the methods/properties/variables are used in certain scenarios
        // where the order of events will not allow a public call to InternalLoadHtml in new-browser scenarios
        // where the browser has not been created as a WPF control yet even though we have added it to a Panel
        // in a WPF control.
        //
        /// <summary>
        /// The internal method that calls _browser.LoadHtml
        /// </summary>
        /// <param name="html">The html.</param>
        /// <param name="context">The context.</param>
        public void InternalLoadHtml(string html, string context)
        {
            try 
            {
                if (BrowserIsReady())
                {
                    CefSharp.WebBrowserExtensions.LoadHtml(_browser, html, context);
                    try
                    {
                        _logger.Warn("InternalLoadHtml after data load. ID: {0},  winFormsHost.ActualWidth: {1}  winFormsHost.ActualHeight: {2}  winFormsHost.Visibility {3}.", GetLoggerId(), winFormsHost.ActualWidth, winFormsHost.ActualHeight, winFormsHost.IsVisible);
                        _logger.Warn("InternalLoadHtml after data load. ID: {0}, _browser.Size.Width: {1}  _browser.Size.Height: {2}  _browser.Visibility {3}.", GetLoggerId(), _browser.Size.Width, _browser.Size.Height, _browser.Visible);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn(exc, "InternalLoadHtml after data load. ID: {0}, Exception getting winFormsHost, or _browser sizing.", GetLoggerId());
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "LoadHTML exception.  ID: {0}", GetLoggerId());
                Metrics.Instance.TrackDiagnostic("SetHtml_LoadHtml_exception", new Dictionary<string, string> { { "c_str1", e.Message }, { "c_str2", context } });
            }
        }

        /// <summary>
        /// Creates a CEF webpage (set of windows &amp; threads) for the backing _browser webpage if it has
        /// not been created.
        /// </summary>
        /// <remarks>
        /// Calling this function is save so long as you take into account the fact that you'll have to
        /// wait for an anymous delegate to do your work.
        /// </remarks>
        /// <returns>True if we have created the browser's HWND, false if we are still waiting.</returns>
        public bool AttemptBrowserInitialization( Action toCallAfterInit = null )
        {
            bool alreadyInited = CallAfterInit(toCallAfterInit);
            if (!alreadyInited)
            {
                var browserWindow = _browser as System.Windows.Forms.Control;
                if (browserWindow != null)
                {
                    browserWindow.CreateControl();
                }
            }

            return alreadyInited;
        }

        /// <summary>
        /// Sets the html string to load with logging and metrics information based.
        /// </summary>
        /// <param name="html">The html.</param>
        /// <param name="context">The context.</param>
        public void SetHtml(string html, string context)
        {
            if (html != null && context != null)
            {
                if (_browser != null)
                {
                    _logger.Warn("LoadHtml callback set.  ID: {0}", GetLoggerId());
                    AttemptBrowserInitialization(() => 
                        {
                            _logger.Warn("_browser initialized calling InternalLoadHtml. ID {0}", GetLoggerId());
                            InternalLoadHtml(html, context);
                        }
                    );
                }
                else
                {
                    _logger.Warn("SetHtml the browser member had not been created.  ID: {0}", GetLoggerId());
                    Metrics.Instance.TrackDiagnostic("SetHtml_failure", new Dictionary<string, string> { { "c_str1", "browser object not created" }, { "c_str2", context } });
                }
            }
        }

        /// <summary>
        /// Gets or Sets the html text to display and loads it when set with a null UrlContext value.
        /// </summary>
        /// <value>
        /// The html.
        /// </value>
        public string Html
        {
            get { return string.Empty; }
            set
            {
                SetHtml( value, UrlContext );
            }
        }
        #endregion html/LoadHtml functionality to load a web page.

        #region XAML Dependency properties
        public bool AllowQuavaVexOpen
        {
            get
            {
                return (GetValue(AllowQuavaVexOpenProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowQuavaVexOpenProperty, value);
            }
        }

        public bool AllowImageSizing
        {
            get
            {
                return (GetValue(AllowImageSizingProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowImageSizingProperty, value);
            }
        }
        
        public bool APINeeded
        {
            get
            {
                return (GetValue(APINeededProperty) as bool?) == true;
            }
            set
            {
                SetValue(APINeededProperty, value);
            }
        }

        public bool AuthAPINeeded
        {
            get
            {
                return (GetValue(AuthAPINeededProperty) as bool?) == true;
            }
            set
            {
                SetValue(AuthAPINeededProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the support idp redirect.  This value is used to determine if we should query
        /// for additional window creation.
        /// </summary>
        /// <value>
        /// The support idp redirect.
        /// </value>
        public bool SupportIdpRedirect
        {
            get
            {
                return (GetValue(SupportIdpRedirectProperty) as bool?) == true;
            }
            set
            {
                SetValue(SupportIdpRedirectProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the ad tech OMSDK injection script.
        /// </summary>
        /// <value>
        /// The ad tech OMSDK injection script.
        /// </value>
        public string InjectScript
        {
            get
            {
                return GetValue(InjectScriptProperty) as string;
            }
            set
            {
                SetValue(InjectScriptProperty, value);
            }
        }

        /// <summary>
        /// Property that controls whether a user can navigate to some other site and stay in this tab as
        /// opposed to being navigated to a new window or tab.
        /// </summary>
        public bool CanNavigate
        {
            get
            {
                return (GetValue(CanNavigateProperty) as bool?) == true;
            }
            set
            {
                SetValue(CanNavigateProperty, value);
            }
        }

        /// <summary>
        /// Property that allows tabbing into and out of the control.
        /// </summary>
        public bool AllowTabNavigationToExit
        {
            get
            {
                return (GetValue(AllowTabNavigationToExitProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowTabNavigationToExitProperty, value);
            }
        }

        /// <summary>
        /// Always allow popups.
        /// </summary>
        /// <value>
        /// <c>true</c> if popups are always allowed; otherwise, <c>false</c>.
        /// </value>
        public bool AlwaysAllowPopups
        {
            get
            {
                return (GetValue(AlwaysAllowPopupsProperty) as bool?) == true;
            }
            set
            {
                SetValue(AlwaysAllowPopupsProperty, value);
            }
        }

        /// <summary>
        /// When we direct the request to a new Lanravex.BrowserControl, do we give it an EXE window or
        /// not.
        /// </summary>
        public bool ShowPopupUi
        {
            get
            {
                return (GetValue(ShowPopupUiProperty) as bool?) == true;
            }
            set
            {
                SetValue(ShowPopupUiProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user is allowed to reload for unusual conditions.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance can reload; otherwise, <c>false</c>.
        /// </value>
        public bool CanReload
        {
            get
            {
                return (GetValue(CanReloadProperty) as bool?) == true;
            }
            set
            {
                SetValue(CanReloadProperty, value);
            }
        }

        public bool ShowEditContextMenuItems
        {
            get
            {
                return (bool)(GetValue(ShowEditContextMenuItemsProperty));
            }
            set
            {
                SetValue(ShowEditContextMenuItemsProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the context menu will be wired up or not.
        /// </summary>
        public bool CanShowContextMenu
        {
            get
            {
                return (GetValue(CanShowContextMenuProperty) as bool?) == true;
            }
            set
            {
                SetValue(CanShowContextMenuProperty, value);
            }
        }

        /// <summary>
        /// do we set the zoom level, or do we allow the user the ability to control their own zoom level
        /// </summary>
        public bool UseZoomSetting
        {
            get
            {
                return (GetValue(UseZoomSettingProperty) as bool?) == true;
            }
            set
            {
                SetValue(UseZoomSettingProperty, value);
            }
        }

        /// <summary>
        /// is this being used as an mail control or article control? 
        /// this affects the zoom level when set to use zoom level settings.
        /// </summary>
        public bool UseMailZoomSetting
        {
            get
            {
                return (GetValue(UseMailZoomSettingProperty) as bool?) == true;
            }
            set
            {
                SetValue(UseMailZoomSettingProperty, value);
            }
        }

        /// <summary>
        /// Finds or sets whether the control should inject shell.aolsvc with the settings for the bearer
        /// token
        /// </summary>
        public bool SetBearerToken
        {
            get
            {
                return (GetValue(SetBearerTokenProperty) as bool?) == true;
            }
            set
            {
                SetValue(SetBearerTokenProperty, value);
            }
        }

        /// <summary>
        /// Finds or sets whether we will display the favicon in the tab/window when we find it
        /// </summary>
        public bool DownloadFavIcon
        {
            get
            {
                return (GetValue(DownloadFavIconProperty) as bool?) == true;
            }
            set
            {
                SetValue(DownloadFavIconProperty, value);
            }
        }

        /// <summary>
        /// Do not allow the user to zoom the web page
        /// </summary>
        public bool AllowZooming
        {
            get
            {
                return (GetValue(AllowZoomingProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowZoomingProperty, value);
            }
        }

        /// <summary>
        /// Shows the user the zoom UI
        /// </summary>
        public bool ShowZoom
        {
            get
            {
                return (GetValue(ShowZoomProperty) as bool?) == true;
            }
            set
            {
                SetValue(ShowZoomProperty, value);
            }
        }

        /// <summary>
        /// if we should show javascript dialog boxes or not
        /// </summary>
        public bool AllowJsDialogs
        {
            get
            {
                return (GetValue(AllowJsDialogsProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowJsDialogsProperty, value);
            }
        }

        /// <summary>
        /// if we should allow downloads
        /// </summary>
        public bool AllowDownloads
        {
            get
            {
                return (GetValue(AllowDownloadsProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowDownloadsProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the output windows will allow the page to take focus or if it forces us
        /// back to AIM.
        /// </summary>
        public bool AllowSetFocus
        {
            get
            {
                return (GetValue(AllowSetFocusProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowSetFocusProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the CanShowStatusText will be wired up or not.
        /// </summary>
        public bool CanShowStatusText
        {
            get
            {
                return (GetValue(CanShowStatusTextProperty) as bool?) == true;
            }
            set
            {
                SetValue(CanShowStatusTextProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether any loaded status messages will be presented to the user or not.
        /// </summary>
        public bool ShowStatusText
        {
            get
            {
                return (GetValue(ShowStatusTextProperty) as bool?) == true;
            }
            set
            {
                SetValue(ShowStatusTextProperty, value);
            }
        }

        public bool ShowNotifications
        {
            get
            {
                return (GetValue(ShowNotificationsProperty) as bool?) == true;
            }
            set
            {
                SetValue(ShowNotificationsProperty, value);
            }
        }

        public bool DeferBrowserPopup { get; set; }

        private static void ShowNotificationsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null)
                browser._showNotifications = ((e.NewValue as bool?) != false);
        }

        public bool CheckForPhishing
        {
            get
            {
                return (GetValue(CheckForPhishingProperty) as bool?) == true;
            }
            set
            {
                SetValue(CheckForPhishingProperty, value);
            }
        }

        private static void CheckForPhishingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null)
                browser._checkForPhishing = ((e.NewValue as bool?) != false);
        }

        private static void SetBearerTokenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null)
            {
                lock (browser._setBearerTokenLock)
                {
                    browser._setBearerToken = ((e.NewValue as bool?) != false);
                }
            }
        }

        private static void AllowZoomingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null)
            {
                lock (browser._allowZoomingLock)
                {
                    browser._internalAllowZooming = ((e.NewValue as bool?) != false);
                }
            }
        }

        private static void ShowZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null)
            {
                lock (browser._showZoomLock)
                {
                    browser._internalShowZoom = ((e.NewValue as bool?) != false);
                }
            }
        }

        /// <summary>
        /// The internal boolean method for javascript dialogs
        /// </summary>
        private static void AllowJsDialogsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null)
            {
                lock (browser._allowJsDialogsLock)
                {
                    browser._internalAllowJsDialogs = ((e.NewValue as bool?) != false);
                }
            }
        }

        /// <summary>
        /// The internal boolean method for file downloads
        /// </summary>
        private static void AllowDownloadsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrowserControl browser = d as BrowserControl;

            if (browser != null && browser.downloadHandler != null)
            {
                lock (browser._allowDownloadsLock)
                {
                    browser.downloadHandler.AllowDownloads = ((e.NewValue as bool?) != false);
                }
            }
        }

        /// <summary>
        /// The internal boolean method for allowing the page to set focus to itself or not.
        /// </summary>
        private static void AllowSetFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is BrowserControl browser))
            {
                return;
            }

            lock (browser._allowSetFocusLock)
            {
                browser._allowSetFocus = ((e.NewValue as bool?) != false);
                browser.winFormsHost.Focusable = browser._allowSetFocus;
                browser.Focusable = browser._allowSetFocus;
            }
        }

        /// <inheritdoc cref="AllowZoomingProperty" />
        /// <summary>Called by the handler object to determine if the user is allowed to zoom or not
        /// </summary>
        private bool InternalAllowZoomingTest()
        {
            bool result = false;

            lock (_allowZoomingLock)
            {
                result = _internalAllowZooming;
            }

            return result;
        }

        /// <inheritdoc cref="ShowZoomProperty" />
        /// <summary>
        /// Called by the handler object to determine if the zoom UI should be shown or not
        /// </summary>
        private bool InternalShowZoomTest()
        {
            bool result = false;

            lock (_showZoomLock)
            {
                result = _internalShowZoom;
            }

            return result;
        }

        /// <inheritdoc cref="AllowJsDialogsProperty" />
        /// <summary>
        /// The internal boolean to determine if javascript dialogs should be shown or not.
        /// </summary>
        private bool InternalAllowJsDialogsTest()
        {
            bool result = false;

            lock (_allowJsDialogsLock)
            {
                result = _internalAllowJsDialogs;
            }

            return result;
        }

        /// <inheritdoc cref="AllowDownloadsProperty" />
        /// <summary>
        /// The internal boolean to determine if file downloads should be enabled or not.
        /// </summary>
        private bool InternalAllowDownloadsTest()
        {
            bool result = false;

            lock (_allowDownloadsLock)
            {
                result = _internalAllowDownloads;
            }

            return result;
        }

        /// <inheritdoc cref="AllowBrowserDropProperty" />
        public bool AllowBrowserDrop
        {
            get
            {
                return (GetValue(AllowBrowserDropProperty) as bool?) == true;
            }
            set
            {
                SetValue(AllowBrowserDropProperty, value);
            }
        }

        /// <inheritdoc cref="AllowBrowserDropProperty" />
        private static void AllowBrowserDropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = d as BrowserControl;
            if (browser != null && browser._browser != null)
            {
                lock (browser._allowBrowserDropLock)
                {
                    browser._allowBrowserDrop = ((e.NewValue as bool?) != false);
                }
            }
        }

        /// <inheritdoc cref="BlockCloseShortcutProperty" />
        public bool BlockCloseShortcut
        {
            get
            {
                return (bool)(GetValue(BlockCloseShortcutProperty) as bool? ?? false);
            }
            set
            {
                SetValue(BlockCloseShortcutProperty, value);
            }
        }

        /// <inheritdoc cref="BlockCloseShortcutProperty" />
        private static void BlockCloseShortcutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = d as BrowserControl;
            if (browser != null && browser._browser != null)
            {
                browser._blockCloseShortcut = ((e.NewValue as bool?) != false);
                browser.BlockKeyboardCloseShortcut = browser._blockCloseShortcut;
            }
        }

        /// <inheritdoc cref="ForwardKeyDownEventProperty" />
        public bool ForwardKeyDownEvent
        {
            get
            {
                return (bool)(GetValue(ForwardKeyDownEventProperty));
            }
            set
            {
                SetValue(ForwardKeyDownEventProperty, value);
            }
        }

        /// <inheritdoc cref="AllowSetFocusProperty" />
        public bool InternalAllowSetFocusTest()
        {
            bool result = false;

            lock (_allowSetFocusLock)
            {
                result = _allowSetFocus;
            }

            return result;
        }
        #endregion XAML Dependency properties

        #region Phishing, error HTML templates
        private string PhishingWarningTemplate
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_phishingWarningTemplate))
                    {
                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaVex.htmlresources.zip"))
                        {
                            if (stream != null)
                            {
                                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                                {
                                    var warning = zip.GetEntry("PhishingWarningTemplate.html");
                                    if (warning != null)
                                    {
                                        using (var reader = new StreamReader(warning.Open()))
                                        {
                                            _phishingWarningTemplate = reader.ReadToEnd()
                                                .Replace("{PhishingWarningPageTitle}", Properties.Resources.PhishingWarningPageTitle)
                                                .Replace("{PhishingWarningPageHeader}", Properties.Resources.PhishingWarningPageHeader)
                                                .Replace("{PhishingWarningPageDescription1}", Properties.Resources.PhishingWarningPageDescription1)
                                                .Replace("{PhishingWarningPageDescription2}", Properties.Resources.PhishingWarningPageDescription2)
                                                .Replace("{PhishingWarningPageSafetyLinkLabel}", Properties.Resources.PhishingWarningPageSafetyLinkLabel)
                                                .Replace("{PhishingWarningPageIgnore1}", Properties.Resources.PhishingWarningPageIgnore1)
                                                .Replace("{PhishingWarningPageIgnore2}", Properties.Resources.PhishingWarningPageIgnore2)
                                                .Replace("{PhishingWarningPageFooter}", Properties.Resources.PhishingWarningPageFooter);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "BrowserControl.PhishingWarningTemplate - Unable to readin QuavaVex.HTMLResources.zip/PhishingWarningTemplate.html");
                }

                return _phishingWarningTemplate;
            }
        }

        private string CertErrorWarningTemplate
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_certErrorWarningTemplate))
                    {
                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaVex.htmlresources.zip"))
                        {
                            if (stream != null)
                            {
                                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                                {
                                    var warning = zip.GetEntry("CertificateError.html");
                                    if (warning != null)
                                    {
                                        using (var reader = new StreamReader(warning.Open()))
                                        {
                                            _certErrorWarningTemplate = reader.ReadToEnd()
                                                .Replace("{CertErrorPageTitle}", Properties.Resources.CertErrorPageTitle)
                                                .Replace("{CertErrorPageHeader}", Properties.Resources.CertErrorPageHeader)
                                                .Replace("{CertErrorPageDescription1}", Properties.Resources.CertErrorPageDescription1)
                                                .Replace("{CertErrorPageDescription2}", Properties.Resources.CertErrorPageDescription2)
                                                .Replace("{CertErrorPageDescription3}", Properties.Resources.CertErrorPageDescription3)
                                                .Replace("{CertErrorPageClosePage}", Properties.Resources.CertErrorPageClosePage)
                                                .Replace("{CertErrorPageShowAdvanced}", Properties.Resources.CertErrorPageShowAdvanced)
                                                .Replace("{CertErrorPageHideAdvanced}", Properties.Resources.CertErrorPageHideAdvanced)
                                                .Replace("{CertErrorPageProceedTo}", Properties.Resources.CertErrorPageProceedTo)
                                                .Replace("{CertErrorPageUnsafe}", Properties.Resources.CertErrorPageUnsafe)
                                                .Replace("{CertErrorPageErrorCode}", Properties.Resources.CertErrorPageErrorCode);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unable to read in QuavaVex.HTMLResources.zip/CertificateError.html");
                }

                return _certErrorWarningTemplate;
            }
        }

        private string NetworkErrorWarningTemplate
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_networkErrorWarningTemplate))
                    {
                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaVex.htmlresources.zip"))
                        {
                            if (stream != null)
                            {
                                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                                {
                                    var warning = zip.GetEntry("NetworkError.html");
                                    if (warning != null)
                                    {
                                        using (var reader = new StreamReader(warning.Open()))
                                        {
                                            _networkErrorWarningTemplate = reader.ReadToEnd()
                                                .Replace("{ErrorPageTitle}", Properties.Resources.NetworkErrorPageTitle)
                                                .Replace("{ErrorPageHeading}", Properties.Resources.NetworkErrorPageHeading)
                                                .Replace("{ErrorPageLink}", Properties.Resources.NetworkErrorPageLinkText);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unable to read in QuavaVex.HTMLResources.zip/NetworkError.html");
                }

                return _networkErrorWarningTemplate;
            }
        }
        #endregion Phishing, error HTML templates

        #region API window
        public bool APILoggingEnabled
        {
            get { return apiWindow == null ? false : apiWindow.LoggingEnabled; }
            set
            {
                if (apiWindow != null)
                {
                    apiWindow.LoggingEnabled = value;
                }
            }
        }
        #endregion API window

        #region Download handling
        /// <summary>
        /// Sets the custom action for saving download history.
        /// </summary>
        /// <value>
        /// The custom save history action.
        /// </value>
        public DownloadHandler.SaveDownloadHistoryHandler CustomSaveHistoryAction
        {
            set
            {
                if (downloadHandler != null)
                {
                    downloadHandler.CustomSaveAction = value;
                }
            }
        }
        #endregion Download handling

        #region Menu GoBack/GoForward status
        /// <summary>
        /// Gets whether the browser can go back.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can go back; otherwise, <c>false</c>.
        /// </value>
        public bool CanGoBack { get; private set; }

        /// <summary>
        /// Gets whether the browser can go forward.
        /// </summary>
        public bool CanGoForward { get; private set; }
        #endregion Menu GoBack/GoForward status

        #region Download state, settings & navigation functions
        public bool IsLoading => _browser?.IsLoading ?? false;

        /// <summary>
        /// Opens the developer tools.
        /// </summary>
        public void OpenDevTools()
        {
            if (!BlockCloseShortcut)
            {
                var browser = GetBrowser();

                if (browser != null)
                {
                    if (_devToolsId == null)
                        _devToolsId = $"{++_devToolsIdNumber:X4}";

                    var windowInfo = new WindowInfo
                    {
                        Height = int.MinValue,
                        ParentWindowHandle = _browser.GetBrowser().GetHost().GetWindowHandle(),
                        Style = 0x16CF0000,
                        Width = int.MinValue,
                        WindowHandle = IntPtr.Zero,
                        WindowlessRenderingEnabled = false,
                        X = int.MinValue,
                        Y = int.MinValue
                    };

                    browser.GetHost().ShowDevTools(windowInfo);
                }
            }
        }

        /// <summary>
        /// Closes the developer tools.
        /// </summary>
        public void CloseDevTools()
        {
            var browser = GetBrowser();

            browser?.GetHost().CloseDevTools();
        }

        /// <summary>
        /// Evaluates javascript.
        /// </summary>
        /// <param name="script">javascript</param>
        /// <returns>
        /// Task containing the response (success or failure) and the result.
        /// </returns>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            if(_browser!= null && _browser.GetMainFrame() != null)
                return _browser.GetMainFrame().EvaluateScriptAsync(script, FakeWebPage);
            return Task.FromResult<JavascriptResponse>(null);
        }

        
        /// <summary>
        /// Evaluates javascript, returning either the result or a JavascriptException.
        /// </summary>
        /// <param name="script">Script to be evaluated</param>
        /// <exception cref="Exception">JavascriptException wrapped in a AggregateException if evaluation failed.</exception>
        /// <returns>The script result.</returns>
        public async Task<JavascriptResponse> RunScrptFromThreadpool(string script)
        {
            if (_browser != null && _browser.GetMainFrame() != null)
                return await Task.Run(() => _browser.EvaluateScriptAsync(script));
            return null;
        }
        
        public Task RunScrptFromThreadpool(string script, Action<object> callback, int retryDelay = 0)
        {
            Task t = Task.FromResult<object>(null);

            if (_browser != null && _browser.GetMainFrame() != null)
                t =  Task.Run(() => _browser.EvaluateScriptAsync(script, null)).ContinueWith(
                    t1 =>
                    {
                        if (t1.IsFaulted && retryDelay > 0)
                        {
                            // Delay and try again.
                            Thread.Sleep(retryDelay);
                            _browser.EvaluateScriptAsync(script).ContinueWith(t2 => callback?.Invoke(ScriptResult(t2)));
                        }
                        else
                        {
                            callback?.Invoke(ScriptResult(t1));
                        }
                    });

            return t;
        }

        // The callback gets the script's value (empty when the script failed), not the task.
        private static object ScriptResult(Task<JavascriptResponse> t) => t.Status == TaskStatus.RanToCompletion ? t.Result?.Result ?? string.Empty : string.Empty;
        #endregion Download state, settings & navigation functions

        #region helper functions
        /// <summary>
        /// Detaches the child.
        /// </summary>
        /// <param name="child">The child.</param>
        private void DetachChild(UIElement child)
        {
            try
            {
                if (child != null)
                {
                    var parent = VisualTreeHelper.GetParent(child) as System.Windows.Controls.Panel;
                    parent?.Children.Remove(child);
                }
            }
            catch (Exception)
            {
                // supress the exception so that when the extension windows go away we do not cause worry.
            }
        }
        #endregion helper functions
    }
}
