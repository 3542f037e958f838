/*
 * Declares the bindable settings and routed events of a WPF user control that hosts a Chromium
 * browser, along with the objects that page script calls back into. Dependency properties bring
 * caller configuration in, and many of them run a change callback when a binding updates them. The
 * script-facing objects, CefWindow and AuthenticationAPI, each hold an on/off gate. That gate can
 * only be changed by presenting the process-wide token held by ApiSecurity. Most of their work is
 * queued onto the control's UI dispatcher. CefWindow looks up its control by browser id in a
 * static map under a shared lock, so its calls do nothing once that id is no longer mapped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Util.Favorites.v2;
using CefSharp;
using Microsoft.Practices.Prism.PubSubEvents;
using Newtonsoft.Json;
using NLog;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for BrowserControl.xaml
    /// </summary>
    public partial class BrowserControl : System.Windows.Controls.UserControl, IKeyboardHandler, INotifyPropertyChanged, ILifeSpanHandler, IContextMenuHandler, IRequestHandler, IDisplayHandler, IDragHandler, IJsDialogHandler, ILoadHandler, IResourceRequestHandler, IDisposable, CefSharp.IMediaAccessHandler
    {
        #region Logger Object
        /// <summary>
        /// Static loggers, so every BrowserControl instance writes to the same two named logger
        /// channels.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("BrowserControl");
        private static NLog.Logger _adLogger = NLog.LogManager.GetLogger("adInfo");
        #endregion Logger Object

        #region Properties

        #region Title
        /// <summary>
        /// This property can be used by the caller to bring it or read it to/from the 
        /// control.  Operates just like property data binding.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(BrowserControl), new UIPropertyMetadata(""));

        #endregion Title

        #region TargetName
        /// <summary>
        /// This property can be used by the caller to bring it or read it to/from the 
        /// control.  Operates just like property data binding.
        /// </summary>
        public static readonly DependencyProperty TargetNameProperty =
            DependencyProperty.Register("TargetName", typeof(string), typeof(BrowserControl), new UIPropertyMetadata(""));
        #endregion TargetName

        #region ApiSharedString
        /// <summary>
        /// This property can be used by the caller to bring it or read it to/from the 
        /// control.  Operates just like property data binding.
        /// </summary>
        public static readonly DependencyProperty ApiSharedStringProperty =
            DependencyProperty.Register("ApiSharedString", typeof(string), typeof(BrowserControl), new UIPropertyMetadata(""));
        #endregion ApiSharedString

        #region ContectMenuExtension
        /// <summary>
        /// An Enumerable of context menu extensions to be placed in the operating system generated 
        /// context menu for the browser control.  These will be placed before the OS generated 
        /// items.
        /// </summary>
        public static readonly DependencyProperty ContextMenuExtensionProperty =
            DependencyProperty.Register("ContextMenuExtension", typeof(BrowserContextMenuList), typeof(BrowserControl), new UIPropertyMetadata());

        #endregion ContectMenuExtension

        #region OverrideContextMenuInvocationType
        /// <summary>
        /// The Search Invocation use for the OS generated context menu for the browser control. 
        /// </summary>
        public static readonly DependencyProperty OverrideContextMenuInvocationTypeProperty =
            DependencyProperty.Register(nameof(OverrideContextMenuInvocationType), typeof(SearchHandler.SearchInvocationType), typeof(BrowserControl),
                new UIPropertyMetadata(SearchHandler.SearchInvocationType.BrowserContextMenu));

        #endregion OverrideContextMenuInvocationType

        #region IsReady
        /// <summary>
        /// Readonly property so called events will know that the renderer is ready.  Since  
        /// setting the source to the web browser control is an async call you need to make sure
        /// the control is ready before attempting to interact with it.  This property is set
        /// on the proper event.
        /// </summary>
        public static readonly DependencyProperty IsReadyProperty =
            DependencyProperty.Register("IsReady", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        #endregion IsReady

       /// <summary>
       /// This is the address that you use to navigate to the url.
       /// </summary>
       public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register("Address", typeof(string), typeof(BrowserControl), new UIPropertyMetadata("", AddressChanged));
        /// <summary>
        /// The change callback runs each time the value changes, including through a binding, so
        /// the supported protocol list can be refreshed without recreating the control.
        /// </summary>
        public static readonly DependencyProperty SupportedProtocolsProperty =
            DependencyProperty.Register("SupportedProtocols", typeof(string), typeof(BrowserControl), new UIPropertyMetadata("", SupportedProtocolsChanged));

        /// <summary>
        /// No change callback is registered here, so writing this value alone does not start a
        /// navigation.
        /// </summary>
        public static readonly DependencyProperty CurrentAddressProperty =
            DependencyProperty.Register("CurrentAddress", typeof(string), typeof(BrowserControl), new UIPropertyMetadata(""));

        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.Register("Html", typeof(string), typeof(BrowserControl), new UIPropertyMetadata(""));

        /// <summary>
        /// The default applies to every instance that never sets this value, so callers relying on
        /// another context must set it explicitly.
        /// </summary>
        public static readonly DependencyProperty UrlContextProperty =
            DependencyProperty.Register("UrlContext", typeof(string), typeof(BrowserControl), new UIPropertyMetadata("http://www.homepage.example/"));

        /// <summary>
        /// Registered under the name "IncludeEditContextMenuItems", not the field's name, so
        /// bindings and any CLR wrapper must use that registered name to reach this value.
        /// </summary>
        public static readonly DependencyProperty ShowEditContextMenuItemsProperty =
            DependencyProperty.Register("IncludeEditContextMenuItems", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(true));
        /// <summary>
        /// Defaults to false, so this is off unless the caller turns it on.
        /// </summary>
        public static readonly DependencyProperty AllowQuavaVexOpenProperty =
            DependencyProperty.Register("AllowQuavaVexOpen", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));
        /// <summary>
        /// Defaults to true, unlike most flags here.
        /// </summary>
        public static readonly DependencyProperty AllowImageSizingProperty =
            DependencyProperty.Register("AllowImageSizing", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(true));
        /// <summary>
        /// Defaults to true and has a change callback, so the script API is wanted unless a caller
        /// turns it off.
        /// </summary>
        public static readonly DependencyProperty APINeededProperty =
            DependencyProperty.Register("APINeeded", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(true, APINeededChanged));
        /// <summary>
        /// Change callback lets the control react when the caller toggles this after creation.
        /// </summary>
        public static readonly DependencyProperty SupportIdpRedirectProperty =
            DependencyProperty.Register("SupportIdpRedirect", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, SupportIdpRedirectChanged));
        /// <summary>
        /// Defaults to false, so the authentication script surface stays off unless requested.
        /// </summary>
        public static readonly DependencyProperty AuthAPINeededProperty =
            DependencyProperty.Register("AuthAPINeeded", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AuthAPINeededChanged));
        /// <summary>
        /// Script text supplied by the caller; the change callback fires whenever the string
        /// changes, and an empty string is the default.
        /// </summary>
        public static readonly DependencyProperty InjectScriptProperty =
            DependencyProperty.Register("InjectScript", typeof(string), typeof(BrowserControl), new UIPropertyMetadata("", InjectScriptChanged));
        /// <summary>
        /// Set if the browser control allows navigation via tabbing with F6/Shift F6.  Because the browser control is access in several the core app page
        /// including the web portal it is allow to be turned off.  However keep in mind when working on Windows 10 that browser controls
        /// get shut down when they aren't visible and we leverage that for some features.
        /// </summary>
        public static readonly DependencyProperty AllowTabNavigationToExitProperty =
           DependencyProperty.Register("AllowTabNavigationToExit", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(true, AllowTabNavigationToExitChanged));
        /// <summary>
        /// There is number of conditions which may call for this browser control should navigation allowed.  However if one of those is backed by
        /// a bound value then changing the value by itself can cause the value to not get updated properly as it is overriden by the dependency
        /// value.  To prevent this we provide an independent flag that can be independtly set and will be used to evaluate navigation rights.
        /// </summary>
        public static readonly DependencyProperty CanNavigateProperty =
            DependencyProperty.Register("CanNavigate", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, CanNavigateChanged));
        /// <summary>
        /// Defaults to false and has a change callback, so callers can switch popup handling for
        /// this instance after creation.
        /// </summary>
        public static readonly DependencyProperty AlwaysAllowPopupsProperty =
            DependencyProperty.Register("AlwaysAllowPopups", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AlwaysAllowPopupsChanged));

        /// <summary>
        /// Currently used for browser control to implement popup blocking
        /// </summary>
        public static readonly DependencyProperty ShowPopupUiProperty =
         DependencyProperty.Register("ShowPopupUi", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Defaults to true, so reload stays available unless the caller disables it.
        /// </summary>
        public static readonly DependencyProperty CanReloadProperty =
            DependencyProperty.Register("CanReload", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Defaults to true, so the context menu shows unless turned off.
        /// </summary>
        public static readonly DependencyProperty CanShowContextMenuProperty =
            DependencyProperty.Register("CanShowContextMenu", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Registered as "SetBearerTokenSetting", which differs from the field name; bindings must
        /// use the registered name.
        /// </summary>
        public static readonly DependencyProperty SetBearerTokenProperty =
            DependencyProperty.Register("SetBearerTokenSetting", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, SetBearerTokenChanged));

        /// <summary>
        /// Plain flag with no change callback, read at the point where zoom is applied rather than
        /// pushed on change.
        /// </summary>
        public static readonly DependencyProperty UseZoomSettingProperty =
            DependencyProperty.Register("UseZoomSetting", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Same as the preceding zoom flag but for the mail zoom setting; no change callback.
        /// </summary>
        public static readonly DependencyProperty UseMailZoomSettingProperty =
            DependencyProperty.Register("UseMailZoomSetting", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Change callback lets zoom permission be switched while the page is live.
        /// </summary>
        public static readonly DependencyProperty AllowZoomingProperty =
            DependencyProperty.Register("AllowZooming", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AllowZoomingChanged));

        /// <summary>
        /// Change callback lets the zoom display be toggled at runtime.
        /// </summary>
        public static readonly DependencyProperty ShowZoomProperty =
            DependencyProperty.Register("ShowZoom", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, ShowZoomChanged));
        /// <summary>
        /// Defaults to false, so script dialogs are off unless the caller turns them on.
        /// </summary>
        public static readonly DependencyProperty AllowJsDialogsProperty =
            DependencyProperty.Register("AllowJsDialogs", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AllowJsDialogsChanged));

        /// <summary>
        /// Defaults to false with a change callback, so downloads are opt-in per control.
        /// </summary>
        public static readonly DependencyProperty AllowDownloadsProperty =
            DependencyProperty.Register("AllowDownloads", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AllowDownloadsChanged));
        /// <summary>
        /// No change callback; the value is only read when it is needed.
        /// </summary>
        public static readonly DependencyProperty DownloadFavIconProperty =
            DependencyProperty.Register("DownloadFavIcon", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Defaults to false with a change callback, so focus requests are opt-in.
        /// </summary>
        public static readonly DependencyProperty AllowSetFocusProperty =
            DependencyProperty.Register("AllowSetFocus", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AllowSetFocusChanged));

        /// <summary>
        /// Two related flags with no change callbacks; one says status text may be shown, the other
        /// whether it is shown.
        /// </summary>
        public static readonly DependencyProperty CanShowStatusTextProperty =
            DependencyProperty.Register("CanShowStatusText", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Second of the two status-text flags; also defaults to false.
        /// </summary>
        public static readonly DependencyProperty ShowStatusTextProperty =
           DependencyProperty.Register("ShowStatusText", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Change callback lets notification display be toggled at runtime.
        /// </summary>
        public static readonly DependencyProperty ShowNotificationsProperty =
            DependencyProperty.Register("ShowNotifications", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, ShowNotificationsChanged));

        /// <summary>
        /// Defaults to false with a change callback, so phishing checks are opt-in per control.
        /// </summary>
        public static readonly DependencyProperty CheckForPhishingProperty =
            DependencyProperty.Register("CheckForPhishing", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, CheckForPhishingChanged));

        /// <summary>
        /// Bubbling routed event, so handlers on any ancestor element can observe popup creation
        /// from this control.
        /// </summary>
        public static readonly RoutedEvent OnBeforePopupEvent = EventManager.RegisterRoutedEvent("OnBeforePopupEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BrowserControl));

        /// <summary>
        /// Bubbling routed event for readiness, so ancestor elements can wait for it instead of
        /// polling IsReady.
        /// </summary>
        public static readonly RoutedEvent OnReadyEvent = EventManager.RegisterRoutedEvent("OnReadyEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BrowserControl));
        /// <summary>
        /// Defaults to false with a change callback, so dropping onto the browser is opt-in.
        /// </summary>
        public static readonly DependencyProperty AllowBrowserDropProperty =
            DependencyProperty.Register("AllowBrowserDrop", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, AllowBrowserDropChanged));

        /// <summary>
        /// To be used by the caller to turn on or off preventing a CLOSE window shortcut from being processed.  When turned on
        /// it'll simply return true (success handled) in an else of this value and cause the shortcut TO do nothing, not even give a windows beep. 
        /// </summary>
        public static readonly DependencyProperty BlockCloseShortcutProperty =
            DependencyProperty.Register("BlockCloseShortcut", typeof(bool), typeof(BrowserControl), new UIPropertyMetadata(false, BlockCloseShortcutChanged));

        /// <summary>
        /// To be used by the caller to turn on or off foward key down events from the OnKeyDown event.
        /// </summary>
        public static readonly DependencyProperty ForwardKeyDownEventProperty =
             DependencyProperty.Register("ForwardKeyDownEvent", typeof(bool), typeof(BrowserControl), new PropertyMetadata(false));
        #region Resizable

        #endregion
        #region Javascript Manipulation
        #region DesktopApi as admob

        #region Shared
        /// <summary>
        /// Static lock object shared by all instances, for serializing work on the static
        /// window-creation state below.
        /// </summary>
        static object _windowCreationLookupLock = new object();

        /// <summary>
        /// Command data that also carries up to two windows as settable properties, built from the
        /// same initializer string that CommandData takes.
        /// </summary>
        private class ShowWindowCommand : CommandData
        {
            /// <summary>
            /// Passes the initializer straight to the CommandData base constructor and adds nothing
            /// else.
            /// </summary>
            public ShowWindowCommand(string commandDataInitializer) : base(commandDataInitializer)
            {
            }

            /// <summary>
            /// Both window properties start null and are only set by whoever builds the command.
            /// </summary>
            public Window ToAddToWindowManager {get;set;}
            public Window ToShowOnly { get; set; }
        }

        /// <summary>
        /// Static map from a WinForms Chromium browser to its pending window command, shared by
        /// every control in the process.
        /// </summary>
        static Dictionary<CefSharp.WinForms.ChromiumWebBrowser, ShowWindowCommand> _windowCreationLookup = new Dictionary<CefSharp.WinForms.ChromiumWebBrowser, ShowWindowCommand>();

        /// <summary>
        /// Static list of popups held back, shared across all controls.
        /// </summary>
        static List<BrowserPopUpInfo> _deferredPopups = new List<BrowserPopUpInfo>();

        /// <summary>
        /// Static list of popups that were blocked; OpenBlockedPopup locks the list object itself
        /// before removing from it.
        /// </summary>
        static List<BrowserPopUpInfo> _blockedPopups = new List<BrowserPopUpInfo>();

        /// <summary>
        /// Process-wide flag, true until something turns it off.
        /// </summary>
        static bool _deferralIsOn = true;

        /// <summary>
        /// Static random generator instance held for the whole process; GenerateToken below creates
        /// its own generator instead of using this one.
        /// </summary>
        private static RNGCryptoServiceProvider MimrngCsp = new RNGCryptoServiceProvider();

        /// <summary>
        /// Snapshot of the context menu parameters taken field by field, so the values can be read
        /// later without holding the original IContextMenuParams object.
        /// </summary>
        public class ContextParamWrapper
        {
            /// <summary>
            /// Copies every value once at construction; later changes to the source are not seen
            /// here.
            /// </summary>
            public ContextParamWrapper(CefSharp.IContextMenuParams input)
            {
                this.EditStateFlags = input.EditStateFlags;
                this.FrameUrl = input.FrameUrl;
                this.HasImageContents = input.HasImageContents;
                this.IsEditable = input.IsEditable;
                this.LinkUrl = input.LinkUrl;
                this.MediaStateFlags = input.MediaStateFlags;
                this.MediaType = input.MediaType;
                this.PageUrl = input.PageUrl;
                this.SelectionText = input.SelectionText;
                this.SourceUrl = input.SourceUrl;
                this.TypeFlags = input.TypeFlags;
                this.UnfilteredLinkUrl = input.UnfilteredLinkUrl;
                this.XCoord = input.XCoord;
                this.YCoord = input.YCoord;

            }
            public CefSharp.ContextMenuEditState EditStateFlags;
            public string FrameUrl;
            public bool HasImageContents;
            public bool IsEditable;
            public string LinkUrl;
            public CefSharp.ContextMenuMediaState MediaStateFlags;
            public CefSharp.ContextMenuMediaType MediaType;
            public string PageUrl;
            public string SelectionText;
            public string SourceUrl;
            public CefSharp.ContextMenuType TypeFlags;
            public string UnfilteredLinkUrl;
            public int XCoord;
            public int YCoord;
        }

        #endregion
        /// <summary>
        /// Holds one random token for the whole process behind a lazily created singleton; callers
        /// present that token to SetAllowApiCall to switch the script gates on or off, and
        /// ValidateToken compares it by exact string equality.
        /// </summary>
        public class ApiSecurity
        {
            /// <summary>
            /// Private constructor, so the only way to get an instance is through Instance; the
            /// token length comes from the WM_KEYDOWN constant.
            /// </summary>
            private ApiSecurity()
            {
                this.token = GenerateToken(WM_KEYDOWN);
            }
            /// <summary>
            /// Stays null until Instance is first read.
            /// </summary>
            static ApiSecurity _instance;

            private string token;

            /// <summary>
            /// Returns false for null or empty input before comparing, so an empty string can never
            /// match even if the token were empty; otherwise it is an exact, case-sensitive match.
            /// </summary>
            public bool ValidateToken(string input)
            {
                if (!string.IsNullOrEmpty(input))
                {
                    if (input == this.token)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Hands out the token so trusted code can later pass it back to SetAllowApiCall.
            /// </summary>
            public string GetToken()
            {
                return token;
            }

            /// <summary>
            /// Creates the instance on first read and returns that same instance afterwards, so the
            /// token stays fixed for the life of the process.
            /// </summary>
            public static ApiSecurity Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new ApiSecurity();
                    }
                    return _instance;
                }
            }

            public static string GenerateToken(int size)
            {
                char[] alphanumericCharacters =
                    {
                       'a', 'b', 'c', 'd',
                       'e', 'f', 'g', 'h', 'i', 'j', 'k', 'm','n', 'o', 'p',
                       'q', 'r', 's', 't', 'u', 'v', 'w', 'x', 'y', 'z', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'Q', 'R', 'S', 'T',
                       'U', 'V', 'W', 'X', 'Y', 'Z', '2', '3', '4', '5', '6', '7', '8', '9'
                    };
                // Buffer length equals the requested size, and each byte becomes one character.
                byte[] buffer = new byte[size];

                using (var crypto = new RNGCryptoServiceProvider())
                {
                    // Non-zero bytes run from 1 to 255, so index 0 ('a') comes only from bytes 57,
                    // 114, 171 and 228.
                    crypto.GetNonZeroBytes(buffer);
                }

                StringBuilder builder = new StringBuilder(size);
                foreach (byte b in buffer)
                {
                    builder.Append(alphanumericCharacters[b % alphanumericCharacters.Length]);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Script-facing object for sign-out and pending-auth commands; every method does nothing
        /// until the gate has been opened with the ApiSecurity token.
        /// </summary>
        private class AuthenticationAPI
        {
            /// <summary>
            /// An invalid token leaves the gate unchanged with no error, so a caller cannot tell
            /// from this call whether the change took effect.
            /// </summary>
            public void SetAllowApiCall(bool input, string token)
            {
                if (ApiSecurity.Instance.ValidateToken(token))
                {
                    _allowApiCall = input;
                }
            }

            public bool GetAllowApiCall()
            {
                return _allowApiCall;
            }

            /// <summary>
            /// The gate starts closed, unlike CefWindow, whose gate starts open.
            /// </summary>
            public AuthenticationAPI()
            {
                _allowApiCall = false;
            }

            private static NLog.Logger _logger = NLog.LogManager.GetLogger("AuthenticationAPI");

            bool _allowApiCall;

            /// <summary>
            /// Queues the logout command onto the application dispatcher and returns at once. If
            /// there is no current application or dispatcher, the null-conditional calls mean
            /// nothing is queued.
            /// </summary>
            public void signOut()
            {
                if (!_allowApiCall) { return; }

                // The catch only covers queuing; an exception thrown later inside the queued
                // command runs on the dispatcher and is not caught here.
                try
                {
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke((Action)(() =>
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("logout"), UserAccount.SignOutReason.ForceOff);
                }));
                }
                catch(Exception oops)
                {
                    _logger.Warn(oops);
                }
            }


            /// <summary>
            /// Same queuing pattern as signOut but sends the command that logs out with
            /// authentication browsing, also with the ForceOff reason.
            /// </summary>
            public void signOutWithAuthBrowse()
            {
                if (!_allowApiCall) { return; }

                try
                {
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke((Action)(() =>
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("logoutWithAuthBrowse"), UserAccount.SignOutReason.ForceOff);
                }));
                }
                catch (Exception oops)
                {
                    _logger.Warn(oops);
                }
            }

            /// <summary>
            /// Queues the pending-auth continuation with a null second argument, unlike the
            /// sign-out calls, which pass a sign-out reason.
            /// </summary>
            public void continuePendingAuthOperation()
            {
                if (!_allowApiCall) { return; }

                try
                {
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke((Action)(() =>
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("continuePendingAuthOperation"), null);
                }));
                }
                catch (Exception oops)
                {
                    _logger.Warn(oops);
                }
            }

        }
        #endregion DesktopApi as admob

        /// <summary>
        /// Read-only values exposed to script. Each property reads UpdateHandler at the moment of
        /// access, so a value that changes there is seen on the next read.
        /// </summary>
        public class CyvinixObjectClass
        {

            public string Version { get { return UpdateHandler.CurrentVersion; } }
            public string ReleaseChannel { get { return UpdateHandler.ReleaseChannel; } }
            public string Cobrand { get { return UpdateHandler.Cobrand; } }
        }

        /// <summary>
        /// Static counter and lock shared by all instances; _lockable guards the browser-id map
        /// read in CefWindow.GetBrowserControl.
        /// </summary>
        private static int _idGenerator = 0;
        private static object _lockable = new object();
        public partial class CefWindow
        {
            /// <summary>
            /// Bound to one browser id. The gate starts open and the call counter at zero; the
            /// control itself is looked up by id on each call rather than held here.
            /// </summary>
            public CefWindow(int browserId)
            {
                _browserId = browserId;
                this._apiCalls = 0;
                this._allowApiCall = true;
            }


            /// <summary>
            /// Declared but not assigned anywhere in this code.
            /// </summary>
            private NLog.Logger lazyLogger = null;

            /// <summary>
            /// Cached on the first coordinate conversion that has a window, together with the
            /// matrix below, and not refreshed afterwards.
            /// </summary>
            private PresentationSource source;
            private System.Windows.Media.Matrix _fromDevice;

            /// <summary>
            /// Counter moved by apiCalled and apiFinished with plain increments and decrements, so
            /// its value depends on callers pairing those calls.
            /// </summary>
            int _apiCalls;


            /// <summary>
            /// Once set by setShuttingDown it stays true; no method here clears it.
            /// </summary>
            bool _apiShuttingDown;

            System.Diagnostics.Stopwatch _apiStopwatch;


            bool _allowApiCall;

            /// <summary>
            /// Same token rule as AuthenticationAPI: only a matching token changes the gate, and a
            /// mismatch is ignored silently.
            /// </summary>
            public void SetAllowApiCall(bool input, string token)
            {
                if (ApiSecurity.Instance.ValidateToken(token))
                {
                    _allowApiCall = input;
                }
            }

            public bool GetAllowApiCall()
            {
                return _allowApiCall;
            }

            /// <summary>
            /// Forms keyed by the form XPath string reported from script, each holding its fields
            /// by name; every read and write takes trackedFormsLock.
            /// </summary>
            Dictionary<string, TrackedForm> _trackedForms = new Dictionary<string, TrackedForm>();
            object trackedFormsLock = new object();
            DateTime _hardReloadTimeout = DateTime.MinValue;

            /// <summary>
            /// Picks the form with the latest change timestamp, using a strict greater-than so a
            /// tie keeps the first one enumerated. Username comes from a field named "name" and
            /// password from a field named "password". The result is true only when the password
            /// field exists, so it can be true while username is still empty. With the gate closed
            /// it returns false and both out values stay empty.
            /// </summary>
            public bool IsPasswordFormSubmit(out string username, out string password)
            {
                bool result = false;
                username = "";
                password = "";


                if (!_allowApiCall) { return false; }

                lock (trackedFormsLock)
                {
                    if (_trackedForms.Count > 0)
                    {
                        TrackedField usernameField;
                        TrackedField passwordField;
                        TrackedForm latestForm = null;

                        //find latest formchange
                        foreach (var trackedForm in _trackedForms)
                        {
                            if (latestForm == null ||
                                trackedForm.Value.changeTimeStamp >
                                latestForm.changeTimeStamp)
                            {
                                latestForm = trackedForm.Value;
                            }
                        }
                        //check that is has username field
                        if (latestForm != null &&
                            latestForm.fields.TryGetValue("name", out usernameField))
                        {
                            username = usernameField.Value;
                        }
                        //check that is has password field
                        if (latestForm != null &&
                           latestForm.fields.TryGetValue("password", out passwordField))
                        {
                            password = passwordField.Value;
                            result = true;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Empties all tracked forms under the lock, so the next IsPasswordFormSubmit returns
            /// false until new field data arrives; does nothing while the gate is closed.
            /// </summary>
            public void ClearPasswordTracking()
            {
                if (!_allowApiCall) { return; }

                lock (trackedFormsLock)
                {
                    _trackedForms.Clear();
                }
            }

            int _browserId;

            /// <summary>
            /// Reads the static id-to-control map under the shared lock and returns null when the
            /// id is not present, which callers treat as "do nothing".
            /// </summary>
            private BrowserControl GetBrowserControl()
            {
                BrowserControl bc = null;
                lock (_lockable)
                {
                    _activeBrowserCtrlForApi.TryGetValue(_browserId, out bc);
                }
                return bc;
            }
            /// <summary>
            /// The return statement adds nothing; the method only increments the counter.
            /// </summary>
            public void apiCalled()
            {
                this._apiCalls++;
                return;
            }

            public void apiFinished()
            {
                this._apiCalls--;
            }

            public int getApiCalls()
            {
                return this._apiCalls;
            }

            public bool getShuttingDown()
            {
                return this._apiShuttingDown;
            }

            public void setShuttingDown()
            {
                this._apiShuttingDown = true;
            }


            /// <summary>
            /// Reads the shared string on the UI thread with a blocking Invoke, so the caller waits
            /// for the dispatcher. Any exception, a closed gate or a missing control all give an
            /// empty string.
            /// </summary>
            public string getApiSharedString()
            {
                var result = "";
                if (!_allowApiCall) { return result; }

                var Ctrl = GetBrowserControl();
                if (Ctrl != null)
                {
                    try
                    {
                        Ctrl?.Dispatcher?.Invoke((Action)(() =>
                        {
                            result = Ctrl.ApiSharedString;
                        }));
                    }
                    catch
                    {
                        result = "";
                    }
                }

                return result;
            }

            /// <summary>
            /// Writes are queued with BeginInvoke and not awaited, so a getApiSharedString on
            /// another thread right afterwards may still see the old value.
            /// </summary>
            public void setApiSharedString(string value)
            {
                if (!_allowApiCall) { return; }

                var Ctrl = GetBrowserControl();
                if (Ctrl != null)
                {
                    try
                    {
                        Ctrl?.Dispatcher?.BeginInvoke((Action)(() =>
                        {
                            Ctrl.ApiSharedString = value;
                        }));
                    }
                    catch
                    {
                        // this is set and forget so don't throw
                    }
                }
            }

            /// <summary>
            /// Converts device pixels to WPF device-independent units using the window's
            /// TransformFromDevice matrix. For example, at a 150% display scale, 900 device pixels
            /// become 600 units. If no source was ever found, _fromDevice keeps its default
            /// identity matrix and the values pass through unchanged.
            /// </summary>
            private Point FromDeviceCoords(System.Windows.Window win, double x, double y)
            {
                Point result = new System.Windows.Point();
                // The matrix is captured only the first time a window is supplied, so later calls
                // reuse it even for a different window.
                if (source == null && win != null)
                {
                    source = PresentationSource.FromVisual(win);
                    if (source?.CompositionTarget != null)
                    {
                        _fromDevice = source.CompositionTarget.TransformFromDevice;
                    }
                }

                result = new System.Windows.Point(x, y);
                result = _fromDevice.Transform(result);
                return result;
            }

            /// <summary>
            /// Treats the requested size as the size of the browser area and adds the window's
            /// chrome around it. For example, a window 1000 tall holding a control 900 tall has 100
            /// outside; a requested height of 600 at scale 1 sets the window height to 700.
            /// </summary>
            private void _resizeTo(double width, double height, BrowserControl Ctrl)
            {
                if (Ctrl != null)
                {
                    System.Windows.Window win = System.Windows.Window.GetWindow(Ctrl);
                    if (win != null)
                    {
                        double heightOutsideControl = (win.ActualHeight - Ctrl.ActualHeight);
                        double widthOutsideControl = (win.ActualWidth - Ctrl.ActualWidth);

                        var pt = FromDeviceCoords(win, width, height);

                        pt.X += widthOutsideControl;

                        // Width and height are only written when the result is positive, so zero
                        // or negative requests leave that dimension as it was.
                        if (pt.X > 0)
                        {
                            win.Width = pt.X;
                        }

                        pt.Y += heightOutsideControl;

                        if (pt.Y > 0)
                        {
                            win.Height = pt.Y;
                        }
                    }
                }
            }

            /// <summary>
            /// Queues the resize on the control's dispatcher and returns at once; a closed gate or
            /// an unmapped browser id makes it a no-op.
            /// </summary>
            public void resizeTo(double width, double height)
            {
                if (!_allowApiCall) { return; }

                var Ctrl = GetBrowserControl();
                if (Ctrl != null)
                {
                    try
                    {
                        Ctrl?.Dispatcher?.BeginInvoke((Action)(() =>
                        {
                            _resizeTo(width, height, Ctrl);
                        }));
                    }
                    catch (Exception oops)
                    {
                        Logger.Error(oops);
                    }
                }
            }

            /// <summary>
            /// Adds converted deltas to the current actual size with no positivity check, unlike
            /// _resizeTo.
            /// </summary>
            private void _resizeBy(double deltaWidth, double deltaHeight, BrowserControl Ctrl)
            {
                if (Ctrl != null)
                {
                    // For this one popup address, the requested width change is replaced by a
                    // fixed adjustment whose sign follows the request; a zero width delta takes
                    // the negative branch.
                    if (Ctrl.Address != null && Ctrl.Address.StartsWith("http://www.messenger.example/popup"))
                    {
                        //some legacy code tries to make AIM popups resize to cover the full screen.  This does
                        //something weird on AIM.  We need this code for AIM to work.
                        if (0 < deltaWidth)
                        {
                            deltaWidth = AIMRightAdjustment;
                        }
                        else
                        {
                            deltaWidth = -AIMRightAdjustment;
                        }
                    }
                    System.Windows.Window win = System.Windows.Window.GetWindow(Ctrl);
                    if (win != null)
                    {
                        var pt = FromDeviceCoords(win, deltaWidth, deltaHeight);


                        win.Width = win.ActualWidth + pt.X;
                        win.Height = win.ActualHeight + pt.Y;
                    }
                }
            }

            /// <summary>
            /// Same queuing and gating as resizeTo.
            /// </summary>
            public void resizeBy(double deltaWidth, double deltaHeight)
            {
                if (!_allowApiCall) { return; }

                var Ctrl = GetBrowserControl();
                if (Ctrl != null)
                {
                    try
                    {
                        Ctrl?.Dispatcher?.BeginInvoke((Action)(() =>
                        {
                            _resizeBy(deltaWidth, deltaHeight, Ctrl);
                        }));
                    }
                    catch (Exception oops)
                    {
                        Logger.Error(oops);
                    }
                }
            }

            /// <summary>
            /// Sets the window's top-left corner to the converted position in device-independent
            /// units.
            /// </summary>
            private void _moveTo(double x, double y, BrowserControl Ctrl)
            {
                if (Ctrl != null)
                {
                    System.Windows.Window win = System.Windows.Window.GetWindow(Ctrl);
                    if (win != null)
                    {
                        var pt = FromDeviceCoords(win, x, y);
                        win.Left = pt.X;
                        win.Top = pt.Y;
                    }
                }
            }

            /// <summary>
            /// Queued on the dispatcher, so the move happens after this call has returned.
            /// </summary>
            public void moveTo(double x, double y)
            {
                if (!_allowApiCall) { return; }

                var Ctrl = GetBrowserControl();
                if (Ctrl != null)
                {
                    try
                    {
                        Ctrl?.Dispatcher?.BeginInvoke((Action)(() =>
                        {
                            _moveTo(x, y, Ctrl);
                        }));
                    }
                    catch (Exception oops)
                    {
                        Logger.Error(oops);
                    }
                }
            }

            /// <summary>
            /// Shifts the window by the converted deltas relative to its current Left and Top.
            /// </summary>
            private void _moveBy(double deltaX, double deltaY, BrowserControl Ctrl)
            {
                if (Ctrl != null)
                {
                    System.Windows.Window win = System.Windows.Window.GetWindow(Ctrl);
                    if (win != null)
                    {
                        var pt = FromDeviceCoords(win, deltaX, deltaY);

                        win.Left += pt.X;
                        win.Top += pt.Y;
                    }
                }
            }

            /// <summary>
            /// Unlike the other window calls, there is no try/catch around the queuing here.
            /// </summary>
            public void moveBy(double deltaX, double deltaY)
            {
                if (!_allowApiCall) { return; }

                var Ctrl = GetBrowserControl();
                Ctrl?.Dispatcher?.BeginInvoke((Action)(() =>
                {
                    _moveBy(deltaX, deltaY, Ctrl);
                }));
            }

            /// <summary>
            /// Not gated by _allowApiCall, so events are forwarded even while the gate is closed.
            /// Exceptions from the callback are logged with the event name and not rethrown to
            /// script.
            /// </summary>
            public void cyvinixEvent(string eventName)
            {
                var Ctrl = GetBrowserControl();

                try
                {
                    Ctrl?.EventCallback?.Invoke(eventName);
                }
                catch (Exception oops)
                {
                    _logger.Warn(oops, "cyvinixEvent exception from EventCallback. Parameter: '{0}'", eventName);
                }
            }


            /// <summary>
            /// Records one field value for a form. Null or empty values are ignored, an unknown
            /// form XPath creates a new entry, and a known one gets its timestamp set to now. A
            /// repeated field name overwrites the earlier value.
            /// </summary>
            public void fieldDataUpdate(string formXPath, string name, string xPath, string value)
            {
                if (!_allowApiCall) { return; }

                if (!String.IsNullOrEmpty(value))
                {
                    lock (trackedFormsLock)
                    {
                        TrackedForm form;
                        if (!_trackedForms.TryGetValue(formXPath, out form))
                        {
                            form = new TrackedForm();
                            _trackedForms.Add(formXPath, form);
                        }
                        else
                        {
                            form.changeTimeStamp = DateTime.Now;
                        }
                        form.fields[name] = new TrackedField(xPath, value);
                    }

                }
            }

            /// <summary>
            /// Not gated by _allowApiCall; it forwards straight to the control, and if the id is
            /// unmapped nothing happens.
            /// </summary>
            public void browserNotificationOpenUi(string key, bool show = true)
            {
                var Ctrl = GetBrowserControl();

                Ctrl?.browserNotificationOpenUi(key,show);
            }

            
        }


        /// <summary>
        /// Static map from browser id to control, shared by every CefWindow; reads go through
        /// _lockable.
        /// </summary>
        static Dictionary<int, BrowserControl> _activeBrowserCtrlForApi = new Dictionary<int, BrowserControl>();

        static bool _InteropInitialized = false;

        /// <summary>
        /// Delegate that does nothing when invoked.
        /// </summary>
        static Action EmptyDelegate = delegate () { return; };

        #endregion Javascript Manipulation
        #region Misc Private Functions

        /// <summary>
        /// Adds a bookmark from the current Title and address, passing an empty string as the first
        /// argument to the favorites handler.
        /// </summary>
        private void AddCurrentPageToFavorites()
        {
            FavoritesHandlerV2.Instance.Add(
                                string.Empty,
                                FavoriteAssetType.Bookmark,
                                Title,
                                GetCurrentAddress());
        }

        #endregion Misc Private Functions
        #region Misc Protected Functions

        #endregion Misc Protected Functions
        #region ILifeSpanHandle
        #endregion

        #region ILoadHandler

        #region Phishing Warning

        /// <summary>
        /// Static warning templates shared by all instances, starting empty until something assigns
        /// them.
        /// </summary>
        static string _phishingWarningTemplate = "";

            static string _certErrorWarningTemplate = "";

            static string _networkErrorWarningTemplate = "";

        /// <summary>
        /// The new state value is ignored; the method only raises a change for PopupsAllowedMessage
        /// so bound UI reads the message again.
        /// </summary>
        private void OnPopupAllowStateChanged(long newPopupAllowState)
        {
            NotifyPropertyChanged("PopupsAllowedMessage");
        }
        private void OnPopupBlocked(BrowserPopUpInfo info)
        {
            NotifyPropertyChanged("PopupsAllowedMessage");
        }

        /// <summary>
        /// Removes the popup from the blocked list under its lock and then opens it. If the popup
        /// was not in the list, Remove does nothing and the popup is still opened.
        /// </summary>
        private void OpenBlockedPopup(BrowserPopUpInfo info)
        {
            lock (_blockedPopups)
            {
                _blockedPopups.Remove(info);
            }

            OpenDeferedPopup(info, GetLoggerId());
            NotifyPropertyChanged("PopupsAllowedMessage");
        }
        /// <summary>
        /// Raises the property change only when AllowDomain returns true, so a call that changes
        /// nothing leaves bound UI alone.
        /// </summary>
        private void AllowPopupsForCurrentDomain()
        {
            if (LANRAVEXBrowserSettings.Instance.AllowDomain(CurrentDomain))
            {
                NotifyPropertyChanged("PopupsAllowedMessage");
            }
        }

        /// <summary>
        /// Same rule as the allow path: the message is refreshed only when BlockDomain reports
        /// true.
        /// </summary>
        private void BlockPopupsForCurrentDomain()
        {
            if (LANRAVEXBrowserSettings.Instance.BlockDomain(CurrentDomain))
            {
                NotifyPropertyChanged("PopupsAllowedMessage");
            }
        }
        #endregion Phishing Warning
        #endregion ILoadHandler
        #region IDragHandler


        #endregion IDragHandler


        #region IDisplayHandler
        /// <summary>
        /// Static counter shared across instances, starting at zero.
        /// </summary>
        private static int _devToolsIdNumber = 0;

        /// <summary>
        /// Zoom levels in percent, ascending, 17 entries from 25 to 500 with 100 among them.
        /// </summary>
        static List<int> _presetZoomValues = new List<int> { 25, 33, 50, 67, 75, 80, 90, 100,110, 125, 150, 175, 200, 250, 300, 400, 500 };



        #endregion IDisplayHandler
        #endregion
        #region Misc Public Functions
        #region RTB IMedia Handling
        #endregion
        #endregion Misc Public Functions
    }
}
