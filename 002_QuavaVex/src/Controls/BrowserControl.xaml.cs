/*
 * Hosts a CefSharp WinForms browser inside a WPF user control and implements CefSharp's keyboard,
 * life-span and other handler interfaces for it. Key events from CEF pass through OnPreKeyEvent,
 * which handles the close shortcut, Ctrl+Tab, paste, zoom and Alt itself, and otherwise replays
 * the key through WinForms pre-processing or raises it on the WPF host so application accelerators
 * still fire. Popup requests arrive in OnBeforePopup, which re-checks the user gesture against
 * stored input timestamps and applies the signed-in user's popup policy by domain. It then blocks,
 * defers or directly opens the popup. Blocked and deferred popups sit in static lists shared by
 * all instances and guarded by locks; OfflineSetDeferral turns deferral on, and OpenDeferredPopups
 * drains the queue and turns it off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Controls.BrowserControlSupport;
using QuavaVex.Views;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for BrowserControl.xaml
    /// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public partial class BrowserControl : System.Windows.Controls.UserControl, CefSharp.IKeyboardHandler, INotifyPropertyChanged, CefSharp.ILifeSpanHandler, CefSharp.IContextMenuHandler, CefSharp.IRequestHandler, CefSharp.IDisplayHandler, CefSharp.IDragHandler, CefSharp.IJsDialogHandler, CefSharp.ILoadHandler, CefSharp.IResourceRequestHandler, IDisposable, CefSharp.IMediaAccessHandler
    {
        /// <summary>
        /// Win32 keyboard message identifiers; OnPreKeyEvent picks one of these for each CEF key
        /// type to rebuild a WinForms Message for the host's pre-processing.
        /// </summary>
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYUP = 0x105;
        private const int WM_CHAR = 0x0102;
        private const int WM_SYSCHAR = 0x0106;

        /// <summary>
        /// With Ctrl held, Tab switches child windows; without Ctrl it is one of the keys
        /// OnPreKeyEvent returns early for, so the page moves focus itself.
        /// </summary>
        private const int VK_TAB = 0x09;

        /// <summary>
        /// Virtual-key codes compared against CEF's windowsKeyCode. The arrows join Tab in the
        /// early pass-through, and F4 with Alt is the close shortcut that can be blocked.
        /// </summary>
        private const int VK_RETURN = 0x0D;
        private const int VK_SPACE = 0x20;
        private const int VK_LEFT = 0x25;
        private const int VK_UP = 0x26;
        private const int VK_RIGHT = 0x27;
        private const int VK_DOWN = 0x28;
        private const int VK_INSERT = 0x2D;
        private const int VK_F4 = 0x73;
        private const int VK_ESCAPE = 0x1b;
        private const int VK_MENU = 0x12;

        private const string FakeWebPage = "about:blank";

        private const string renderProcessCrashedBody = // <--@ format and do not change@
@"<html><body><h1>Render Process Crashed</h1><p>Your seeing this message as the render process has crashed</p></body></html>";

        /// <summary>
        /// Built once per instance at construction, from the theme manager's incoming-file folder
        /// and a configured file name.
        /// </summary>
        private readonly string DefaultFavIconPath = Path.Combine(QuavaVex.Util.ThemeManager.GetIncomingFilePath(), QuavaVex.Util.Constants.FAV_ICON_DEFAULTPATH);

        /// <summary>
        /// Overwritten by BrowserNotificationPrepForReopening on every call.
        /// </summary>
        private string _mimLastUsername = null;
        private string _mimLastPassword = null;

		/// <summary>
		/// When true, OnPreKeyEvent swallows Alt+F4 before any other check, so the hosting window
		/// is not closed from inside the page.
		/// </summary>
		public bool BlockKeyboardCloseShortcut { get; set; }

        /// <summary>
        /// DirectOpenPopup reaches into another instance's field to register this browser, mark it
        /// as a popup and create its native control.
        /// </summary>
        private ChromiumWebBrowser _browser;

        public const double AIMRightAdjustment = 481d;
        private SubscriptionToken _allowPopupsChangedToken;
        private SubscriptionToken _popupBlockedToken;
        private QuavaVex.Util.DownloadHandler downloadHandler;
        private int _uniqueId;
        public const string ActionProtocol = "action";
        private Regex _findScheme;
        private static string _adWrapperUrl;
        private Guid _pageFavIconID;
        private CefWindow apiWindow;
        private AuthenticationAPI authAPI;
        private CyvinixObjectClass cyvinixObject;
        private BrowserNotificationControl.BrowserNotificationInfo _browserNotificationInfo;
        private int _closeAttempts;
        private object _phishingDataLock = new object();
        private string _lastStartedBrowseForPhishingCheck;
        private string _displayingPhishingWarningForUrl;
        private Guid _certPageGuid;
        private object _certErrorDataLock = new object();
        private CertAPIObject _certApi;
        private System.Windows.Forms.Control fullScreenParent;
        /// <summary>
        /// OnKeyEvent treats a non-null value as meaning the page is in full screen, and turns
        /// Escape into an exit-fullscreen script.
        /// </summary>
        private System.Windows.Forms.Form fullScreenForm;
        private System.Windows.Forms.DockStyle oldDockStyle;
        private BeforeNavigationData _navData;
        private bool _apiNeeded;
        private bool _supportIdpRedirect;
        private bool _authAPINeeded;
        private string _injectScript;
        private bool _allowTabNavigationToExit;
        private bool _canNavigate;
        /// <summary>
        /// When true, OnBeforePopup never blocks popups, whatever the gesture or the settings.
        /// </summary>
        private bool _alwaysAllowPopups;
        private bool _showNotifications;
        private bool _checkForPhishing;
        private object _headersLock = new object();
        private Dictionary<string, string> _headers;
        private string _loggerId;
        private object _loggerIdLock = new object();
        private ChromeWidgetMessageInterceptor messageLegacyInterceptor;
        private ChromeWidgetMessageInterceptor messageWidgetInterceptor;
        private bool _BrowserInitComplete;
        private object _BrowserInitLock = new object();
        private Action _afterBrowserInit;
        private IntPtr browserHandle;
        private bool _attachingMessageInterceptor;
        private object _attachingMessageInterceptorLock = new object();
        private bool _AttachChromeWidgetMessageInterceptorCalled;
        private string _lastTitle;
        private string _lastUrl;
        private string _lastRedirectUrl;
        private long _lastTimestamp;
        private bool _isMouseOverBrowser;
        private object _addressLock = new object();
        private string _address;
        private string _CurrentSupportedProtocols;
        private string _currentAddress;
        private string _previousAddress;
        private object _currentAddressLock = new object();
        private string _urlContext;
        private bool _setBearerToken;
        private object _setBearerTokenLock = new object();
        private bool _internalAllowZooming;
        private object _allowZoomingLock = new object();
        private bool _internalShowZoom;
        private object _showZoomLock = new object();
        private bool _internalAllowJsDialogs;
        private object _allowJsDialogsLock = new object();
        private bool _internalAllowDownloads;
        private object _allowDownloadsLock = new object();
        private bool _allowSetFocus;
        private object _allowSetFocusLock = new object();
        private bool _allowBrowserDrop;
        private object _allowBrowserDropLock = new object();
        private bool _blockCloseShortcut;
        private string _loadedUrl;
        private string _devToolsId;
        private const double epsilon = 0.001;
        private Window _lastParentWindow;
        private DateTime _lastWheelTime;

        /// <summary>
        /// Set on the UI thread when Alt alone is pressed, and cleared at the start of every raw
        /// key-down, so it stays true only if Alt is released with no other key in between. The Alt
        /// key-up branch of OnPreKeyEvent depends on it.
        /// </summary>
        public bool previousKeyDownAlt { get; set; }

        /// <summary>
        /// Maps the secondary plus and minus codes onto the primary ones, then treats Ctrl without
        /// Alt plus either key as zoom in or out and returns true so the caller stops. Example:
        /// Ctrl with 0x6B becomes 0xBB and calls ZoomIn, while Ctrl+Alt with the same key returns
        /// false. retCode is set before the zoom call, so if ZoomIn or ZoomOut throws, the
        /// exception is logged and true is still returned.
        /// </summary>
        private bool ForwardZoomIfNeeded(KeyType type, int windowsKeyCode, CefEventFlags modifiers)
        {
            var retCode = false;
            try
            {
                if (type == KeyType.RawKeyDown)
                {
                    if (0x2B == windowsKeyCode || 0x6B == windowsKeyCode)
                    {
                        //secondary Ctrl+Plus
                        windowsKeyCode = 0xBB;
                    }
                    if (0x6D == windowsKeyCode)
                    {
                        //secondary Ctrl+Minus
                        windowsKeyCode = 0xBD;
                    }

                    if ((modifiers & CefEventFlags.ControlDown) != 0 && (modifiers & CefEventFlags.AltDown) == 0)
                    {
                        if (0xBB == windowsKeyCode || 0xBD == windowsKeyCode)
                        {
                            //Zoom In/Out
                            retCode = true;
                            if (0xBB == windowsKeyCode)
                            {
                                ZoomIn();
                            }
                            else
                            {
                                ZoomOut();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Ignoring exception in OnPreKeyEvent -> ForwardZoomIfNeeded");
            }

            return retCode;
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, letters are forwarded only with Ctrl or Alt
        /// held, while digits and function keys are forwarded on any raw key-down whatever the
        /// modifiers. The work is posted to the application dispatcher, so it runs after CEF's
        /// callback has returned.
        /// </summary>
        private void ForwardKeyIfNeeded(KeyType type, int windowsKeyCode, CefEventFlags modifiers)
        {

            if (type == KeyType.RawKeyDown)
            {
                if (((modifiers & (CefEventFlags.ControlDown | CefEventFlags.AltDown)) != 0 &&
                     (windowsKeyCode >= 0x41 && windowsKeyCode <= 0x5A)) || // A - Z
                    (windowsKeyCode >= 0x30 && windowsKeyCode <= 0x39) ||   // 0 - 9
                    (windowsKeyCode >= 0x70 && windowsKeyCode <= 0x87))     // F1 - f24
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            var keyDownEvent = System.Windows.Input.Keyboard.KeyDownEvent;
                            var key = KeyInterop.KeyFromVirtualKey(windowsKeyCode);
                            // Raises a synthetic WPF KeyDown on the WinForms host so input
                            // bindings above it see the key. This is skipped while the host is not
                            // connected to a presentation source.
                            var pSource = PresentationSource.FromVisual(winFormsHost);
                            if (pSource != null)
                            {
                                var args = new KeyEventArgs(Keyboard.PrimaryDevice, pSource, 0, key)
                                {
                                    RoutedEvent = keyDownEvent,
                                    Handled = false
                                };
                                winFormsHost.RaiseEvent(args);
                            }
                            // Packs the key and the Shift, Ctrl and Alt flags into one int and
                            // publishes it, whether or not the KeyDown above was raised or
                            // handled.
                            int intKey = AcceleratorForceKeyEvent.KeyAndFlagsToInt(key, (modifiers & CefEventFlags.ShiftDown) != 0, (modifiers & CefEventFlags.ControlDown) != 0, (modifiers & CefEventFlags.AltDown) != 0);
                            GlobalEventHandler.Instance.GetEvent<AcceleratorForceKeyEvent>().Publish(intKey);
                        }));
                }
            }
        }

        /// <summary>
        /// From IDisplayHandler
        /// </summary>
        public bool OnAutoResize(IWebBrowser browserControl, IBrowser inputBrowser, CefSharp.Structs.Size newSize)
        {
            // Returning false leaves auto-resize to CEF's default behavior.
            return false;
        }

        /// <summary>
        /// Returning true tells CEF the event is consumed, and setting isKeyboardShortcut flags it
        /// to CEF as a shortcut. The order of checks matters: the close block comes first, then
        /// Ctrl+Tab, paste, zoom, and Alt handling plus forwarding for raw key-downs. After that
        /// come the Alt key-up special case, the navigation-key pass-through, and finally WinForms
        /// pre-processing.
        /// </summary>
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser inputBrowser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Reset first, so every early return reports the event as not a shortcut.
            isKeyboardShortcut = false;

            if (BlockKeyboardCloseShortcut && windowsKeyCode == VK_F4 && (modifiers & CefEventFlags.AltDown) != 0)
			{
                // block "window close" keyboard action
				return true;
			}

            if (type == KeyType.RawKeyDown)
            {
                previousKeyDownAlt = false;
                // The Shift state is read now on CEF's thread, so the direction reflects the key
                // press even though the switch runs later on the dispatcher.
                if (windowsKeyCode == VK_TAB && (modifiers & CefEventFlags.ControlDown) != 0)
                {
                    //ctrl+tab
                    var forward = !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift);
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WindowManager.Instance.SwitchChildWindow(forward);
                    }));
                    return true;
                }
                // Both paste shortcuts are consumed here and routed to Paste on this control's
                // dispatcher, instead of letting the page paste natively.
                if ((windowsKeyCode == 0x56 && (modifiers & CefEventFlags.ControlDown) != 0) ||
                    (windowsKeyCode == VK_INSERT && (modifiers & CefEventFlags.ShiftDown) != 0))
                {
                    //shift+insert || ctrl+v
                    //call Paste() with expectation that there is text data
					Dispatcher.BeginInvoke(new Action(() =>
                    {
						Paste();
                    }));
                    return true;
                }
                if (ForwardZoomIfNeeded(type, windowsKeyCode, modifiers))
                {
                    return true;
                }
                // An exact comparison, so only Alt with no Ctrl or Shift enters this branch. It
                // does not return, so the key still goes on to ForwardKeyIfNeeded and the
                // pre-processing below.
                if (modifiers == CefEventFlags.AltDown)
                {
                    this.StartOnUiThread(() => 
                    {
                        if (windowsKeyCode == VK_MENU)
                        {
                            previousKeyDownAlt = true;
                        }
                        else if (IsAlphaNumericKey(windowsKeyCode))
                        {
                            // workaround: switch focus to mainIE so not to be trapped in the browser control
                            System.Windows.Application.Current?.MainWindow?.Focus();
                            // After focus has moved to the main window, replays the key as a
                            // system-level key press so the main window's Alt accelerators receive
                            // it.
                            Win32API.keybd_event((byte)windowsKeyCode, 0xB8 /*MapVirtualKey(VK_MENU, 0)*/, 0, UIntPtr.Zero);
                        }
                    }, false);
                }
                ForwardKeyIfNeeded(type, windowsKeyCode, modifiers);
            }
            else if (type == KeyType.KeyUp)
            {
                // once the Alt key has been unpressed, send special message to prevent accelerator keys of Menus in parent frame from working while (1) in the browser control (1) alt keydown event was already passed through
                // https://stackoverflow.com/questions/12155857/wpf-menu-eats-alt-key-down-event
                if (type == CefSharp.KeyType.KeyUp && windowsKeyCode == VK_MENU && previousKeyDownAlt)
                {
                    this.StartOnUiThread(() =>
                    {
                        // workaround: switch focus to mainIE so not to be trapped in the browser control
                        System.Windows.Application.Current?.MainWindow?.Focus();
                        // Sends an Alt press and release to the now-focused main window, then
                        // consumes the original key-up so the browser does not see it.
                        Win32API.keybd_event(VK_MENU, 0xB8 /*MapVirtualKey(VK_MENU, 0)*/, 0, UIntPtr.Zero);
                        Win32API.keybd_event(VK_MENU, 0xB8 /*MapVirtualKey(VK_MENU, 0)*/, 0x0002 /*key up*/, UIntPtr.Zero);
                    }, false);
                    return true;
                }
            }

            // Tab and the arrow keys skip WinForms pre-processing and go to the page for every key
            // type, including key-downs already forwarded above.
            if (windowsKeyCode == VK_TAB ||
                windowsKeyCode == VK_LEFT ||
                windowsKeyCode == VK_UP ||
                windowsKeyCode == VK_DOWN ||
                windowsKeyCode == VK_RIGHT)
            {
                return false;
            }

            bool preProcessed = false;

            try
            {
                // If the browser is not a WinForms control, no message is built and processState
                // stays MessageNotNeeded, so the method returns false.
                var control = browserControl as System.Windows.Forms.Control;
                // A key type other than the three below leaves msgType at 0.
                int msgType = 0;
                switch (type)
                {
                    case KeyType.RawKeyDown:
                        msgType = isSystemKey ? WM_SYSKEYDOWN : WM_KEYDOWN;
                        break;
                    case KeyType.KeyUp:
                        msgType = isSystemKey ? WM_SYSKEYUP : WM_KEYUP;
                        break;
                    case KeyType.Char:
                        msgType = isSystemKey ? WM_SYSCHAR : WM_CHAR;
                        break;
                }

                var processState = System.Windows.Forms.PreProcessControlState.MessageNotNeeded;
                if (control != null)
                {
                    // Invoke blocks CEF's thread until the control's UI thread has run the
                    // filtering, so processState is final when this returns.
                    control.Invoke(new Action(() =>
                    {
                        var msg = new System.Windows.Forms.Message
                        {
                            HWnd = control.Handle,
                            Msg = msgType,
                            WParam = new IntPtr(windowsKeyCode),
                            LParam = new IntPtr(nativeKeyCode)
                        };

                        // An application-level message filter that claims the message counts as
                        // processed, and the control's own pre-processing is skipped.
                        if (System.Windows.Forms.Application.FilterMessage(ref msg))
                        {
                            processState = System.Windows.Forms.PreProcessControlState.MessageProcessed;
                            return;
                        }

                        processState = control.PreProcessControlMessage(ref msg);
                    }));
                }

                // MessageNeeded marks the event as a shortcut without consuming it,
                // MessageProcessed consumes it, and MessageNotNeeded leaves both false.
                if (processState == System.Windows.Forms.PreProcessControlState.MessageNeeded)
                {
                    isKeyboardShortcut = true;
                }
                else if (processState == System.Windows.Forms.PreProcessControlState.MessageProcessed)
                {
                    preProcessed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Ignoring exception in OnPreKeyEvent");
                // On failure, the key is reported as consumed rather than passed on to the page.
                preProcessed = true;
            }
            return preProcessed;
        }
        /// <summary>
        /// Escape while a full-screen form exists is turned into a script call that exits full
        /// screen and counts as handled. Otherwise the method runs synchronously on this control's
        /// dispatcher. When ForwardKeyDownEvent is set, it raises KeyDown on the WinForms host and
        /// returns whether a WPF handler marked it handled; if not set, it returns false.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser inputBrowser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            var retVal = false;
            if (type == KeyType.RawKeyDown && windowsKeyCode == VK_ESCAPE && fullScreenForm != null)
            {
                EvaluateScriptAsync("document.webkitExitFullscreen()");
                retVal = true;
            }
            if(!retVal)
            {
                retVal = this.Dispatcher.Invoke(() =>
                {
                    if (this.ForwardKeyDownEvent)
                    {
                        var keyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromDependencyObject(winFormsHost), 0, KeyInterop.KeyFromVirtualKey(windowsKeyCode))
                        {
                            RoutedEvent = UIElement.KeyDownEvent,
                        };

                        winFormsHost.RaiseEvent(keyEvent);
                        return keyEvent.Handled;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
            return retVal;
        }

        /// <summary>
        /// True for the digit and letter ranges that ForwardKeyIfNeeded also uses, plus a third
        /// range 0x60–0x69. For example, 0x41 gives true and VK_SPACE (0x20) gives false.
        /// </summary>
        public static bool IsAlphaNumericKey(int keyValue)
        {
            return (keyValue >= 0x30 && keyValue <= 0x39) ||
                (keyValue >= 0x41 && keyValue <= 0x5A) || (keyValue >= 0x60 && keyValue <= 0x69);
        }

        #region ILifeSpanHandler
        /// <summary>
        /// Empties the blocked-popup list shared by all instances, then publishes PopUpEvent with a
        /// null payload outside the lock.
        /// </summary>
        public static void ClearBrowserPopups()
        {
			lock (_blockedPopups)
            {
                _blockedPopups.Clear();
            }

			GlobalEventHandler.Instance.GetEvent<PopUpEvent>().Publish(null);
		}

        /// <summary>
        /// Chooses the host by disposition: a popup window, a standalone browser window, or, for
        /// every other disposition, an existing browser container obtained from CommandHandler with
        /// the URL. If no container comes back, it falls back to a new BrowserWindow whose command
        /// data carries the URL. It creates windows, and its callers here reach it through the
        /// dispatcher.
        /// </summary>
        private static Window InternalOpenPopup(BrowserPopUpInfo info, string loggerId)
        {
            Window retWindow = null;

            ShowWindowCommand temp = null;
            switch (info.Disposition)
            {
                case WindowOpenDisposition.NewPopup:
                    retWindow = new Views.BrowserPopup();
                    break;

                case WindowOpenDisposition.NewWindow:
                    retWindow = new Views.BrowserWindow();
                    break;

                default:
                    temp = CreateInfoToCommandData(null, info.FrameName, info.Disposition, info.WindowInfo, null);
					int tabIndex;
					var ctrlTemp = CommandHandler.Instance.ShowInBrowser(temp.GetOpenType(), info.Url, temp, out tabIndex) as ILanravexBrowser;
                    if (ctrlTemp != null)
                    {
                        retWindow = temp.ToShowOnly = ctrlTemp as System.Windows.Window;
                    }
                    else
                    {
                        temp.url = info.Url;
                        retWindow = temp.ToShowOnly = new BrowserWindow();
                    }

                    break;
            }
            // For the popup and new-window cases temp is null, so fresh command data is built here
            // from the new window and the URL.
            WindowManager.Instance.DisplayWindow(retWindow, temp ?? CreateInfoToCommandData(retWindow, info.FrameName, info.Disposition, info.WindowInfo, info.Url));
            return retWindow;
        }

        /// <summary>
        /// Task.Yield lets the dispatcher finish its current work before the window is created. The
        /// allowed-popup event is published only after InternalOpenPopup returns.
        /// </summary>
        private static void OpenDeferedPopup(BrowserPopUpInfo info, string loggerId)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(new Func<Task>(async () =>
            {
                await Task.Yield();
                InternalOpenPopup(info, loggerId);
                GlobalEventHandler.Instance.GetEvent<PopUpAllowedEvent>().Publish(new BrowserPopUpAllowedInfo(info.Url, loggerId));
            }));
        }

        /// <summary>
        /// Creates the hosting window and its BrowserControl synchronously on the UI thread, so
        /// OnBeforePopup can hand CEF a ready browser. The out flag becomes OnBeforePopup's allow
        /// result.
        /// </summary>
        private static BrowserControl DirectOpenPopup(BrowserPopUpInfo info, out bool shouldOpenWindow)
        {
            BrowserControl ctrl = null;
			bool okToOpenWindow = true; // keeping track so we know whether to activate the ctrl or the window in case the browserpopup window gets closed within the strea

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Window retWindow = null;
                ShowWindowCommand temp = null;
                switch (info.Disposition)
                {
                    case WindowOpenDisposition.NewPopup:
                        retWindow = new Views.BrowserPopup();
                        ctrl = (retWindow as Views.BrowserPopup).GetBrowserControl();
                        break;

                    case WindowOpenDisposition.NewWindow:
                        retWindow = new Views.BrowserWindow();
                        (retWindow as Views.BrowserWindow).NavigateTo(true, "", info.FrameName);
                        ctrl = (retWindow as Views.BrowserWindow).GetBrowserControl();
                        break;

                    default:
                        temp = CreateInfoToCommandData(null, info.FrameName, info.Disposition, info.WindowInfo, null);
						int tabIndex;
						var ctrlTemp = CommandHandler.Instance.ShowInBrowser(temp.GetOpenType(), "", temp, out tabIndex) as ILanravexBrowser;
                        if (ctrlTemp != null)
                        {
                            ctrl = ((IBrowserControlContainer)ctrlTemp).GetBrowserControl(tabIndex);
                            retWindow = temp.ToShowOnly = ctrlTemp as System.Windows.Window;
                        }
                        else
                        {
                            retWindow = temp.ToShowOnly = new BrowserWindow();
                            (retWindow as Views.BrowserWindow).NavigateTo(true, "", info.FrameName);
                            ctrl = (retWindow as Views.BrowserWindow).GetBrowserControl();
                        }
                        break;
                }
                if (ctrl != null)
                {
                    lock (_windowCreationLookupLock)
                    {
                        // The command data is recorded against the new browser, under the shared
                        // lookup lock, before CEF creates the popup in it.
                        _windowCreationLookup[ctrl._browser] = temp ?? CreateInfoToCommandData(retWindow, info.FrameName, info.Disposition, info.WindowInfo, null);
                    }
                    // Turns the new browser into a popup target. Its settings are disposed and
                    // cleared, its WinForms control is created, and CEF's window info is made a
                    // child of that control's handle, at the origin with a 50×50 size.
                    ctrl._browser.SetAsPopup();
                    ctrl._browser.BrowserSettings.Dispose();
                    ctrl._browser.BrowserSettings = null;
                    ctrl._browser.CreateControl();

                    info.WindowInfo.SetAsChild(ctrl._browser.Handle, 0, 0, 50, 50);
                }
				else if (retWindow != null)
				{
					// A window was created but yielded no browser control, so the caller is told
					// not to open it.
					okToOpenWindow = false;
				}

                // need to do this last one since it will trigger other events inside MainIe
                if (ctrl != null)
                {
					// For popups marked for delayed opening, ShowBrowserFor puts the browser into
					// its container now, following the activate-new-tab setting.
					if (!okToOpenWindow || info.DelayedPopupOpen)
					{
						// this is a speical work around to the blocker.  It is caused by the popup needing to be in a tab at create time
						// but needs a cleanup if the window doesn't actually show
						ShowBrowserFor(ctrl._browser, LANRAVEXBrowserSettings.Instance.ActivateNewTab);
					}
                }
            }));

			shouldOpenWindow = okToOpenWindow;
			return ctrl;
        }

        /// <summary>
        /// Prefixing a dot makes each comparison a whole-label suffix match. "a.shop.test" becomes
        /// ".a.shop.test", which ends with a listed "shop.test" normalized to ".shop.test", while
        /// "badshop.test" gives ".badshop.test" and does not match. Two built-in suffixes are
        /// always allowed, and signed-out users are always allowed. Signed-in users follow
        /// AllowPopups, where any value other than all or onlyListed allows nothing. A null domain
        /// throws from ToLower.
        /// </summary>
        public bool IsDomainPopupAllowed(string inDomain)
        {
            bool ret = false;
            var realDomain = "." + inDomain.ToLower();
            if(realDomain.EndsWith(".lanravex.com") ||
               realDomain.EndsWith(".yahoo.com"))
            {
                ret = true;
            }
            else
            {

                if (UserAccount.Active.IsSignedIn == true)
                {
                    switch ((LANRAVEXBrowserSettings.BrowserAllowPopups)LANRAVEXBrowserSettings.Instance.AllowPopups)
                    {
                        case LANRAVEXBrowserSettings.BrowserAllowPopups.all:
                            ret = true;
                            break;

                        case LANRAVEXBrowserSettings.BrowserAllowPopups.onlyListed:
                            try
                            {
                                // The loop stops at the first matching entry. With a null or empty
                                // list, or if reading it throws, the result stays false.
                                var settings = LANRAVEXBrowserSettings.GetCachedAllowedPopupDomains();
                                if (settings != null)
                                {
                                    foreach (var j in settings)
                                    {
                                        var theDomain = j.Domain.ToLower();
                                        if (theDomain.StartsWith(".") == false)
                                        {
                                            theDomain = "." + theDomain;
                                        }
                                        ret = realDomain.EndsWith(theDomain);
                                        if (ret == true)
                                            break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Warn(ex, "Failure trying to find the Url's doamin in LANRAVEXBrowserSettings.Instance.AllowedDomainsForPopups.");
                            }
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Only the text before the first '?' is parsed, as an absolute URI, and its DnsSafeHost
        /// goes to IsDomainPopupAllowed; for example, "a.shop.test" with any query is checked as
        /// that host. Signed-out users are allowed without parsing. A URL that fails to parse,
        /// including a relative one, is logged and treated as not allowed.
        /// </summary>
        public bool IsUrlPopupAllowed(string url)
        {
            bool ret = false;
            try
            {
                if (UserAccount.Active.IsSignedIn == true)
                {
                    var urlUri = new Uri(url.Split('?')[0]);
                    var realDomain = "." + urlUri.DnsSafeHost.ToLower();

                    ret = IsDomainPopupAllowed(urlUri.DnsSafeHost);
                }
                else
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failure trying to find the Url's doamin in LANRAVEXBrowserSettings.Instance.AllowedDomainsForPopups.");
            }
            return ret;
        }

		/// <summary>
		/// Guards the two input timestamps and the _userActionUsed flag that CheckUserGesture
		/// reads.
		/// </summary>
		private object _timeStampLock = new object();
		/// <summary>
		/// Read as DateTime ticks, in 100 ns units, against DateTime.Now.Ticks.
		/// </summary>
		private long _mouseUpTime = 0;
		private long _enterUpTime = 0;
        private bool _userActionUsed = false;

        /// <summary>
        /// A gesture reported by CEF is kept only if _mouseUpTime or _enterUpTime falls within the
        /// grace period, or if Enter or Space is held now; a false input is returned unchanged. The
        /// period is 2500 ms while _userActionUsed is true and 250 ms otherwise, and a confirmed
        /// gesture clears the flag. Example: flag true and a mouse-up 300 ms ago gives 300 &lt;
        /// 2500, so true. A second popup 400 ms after that click gives 400 &lt; 250, so false.
        /// </summary>
        private bool CheckUserGesture(bool userGesture)
        {
			if (userGesture)
			{
                // check the grace period
				long delta;
				var now = DateTime.Now.Ticks;
                long keyDelta;
                long correctionDelay = 2500;
				lock (_timeStampLock)
				{
					delta = now - _mouseUpTime;
					keyDelta = now - _enterUpTime;

					if(_userActionUsed == false)
					{
						// shorter grace period until a user action has been used
						correctionDelay = 250;
					}
				}

				// Dividing ticks by 10000 gives milliseconds; for example, 3,000,000 ticks is 300
				// ms.
				delta /= 10000; // make it ms not ticks
				keyDelta /= 10000; // make it ms not ticks
                userGesture = (delta < correctionDelay) || (keyDelta < correctionDelay) || Keyboard.IsKeyDown(Key.Enter) || Keyboard.IsKeyDown(Key.Space);

                if (userGesture)
                {
                    lock (_timeStampLock)
                    {
                        _userActionUsed = false;
                    }
                }

				_logger.Info("UserGesture - CheckUserGesture  mouseDelta: {0}ms  keyDelta: {1}ms  userGesture: {2}  first popup on this event: {3}", delta, keyDelta, userGesture, correctionDelay == 2500);
            }
			return userGesture;
		}

        /// <summary>
        /// The local retVal means "allow", and the method returns its inverse because CEF treats
        /// true as cancelling the popup. newBrowser is the browser created by DirectOpenPopup, or
        /// null when the popup is ignored, blocked, deferred or consumed as a custom scheme.
        /// </summary>
        public bool OnBeforePopup(IWebBrowser browserControl, 
                                  IBrowser browser, 
                                  IFrame frame, 
                                  string targetUrl, 
                                  string targetFrameName, 
                                  WindowOpenDisposition targetDisposition, 
                                  bool userGesture, 
                                  IPopupFeatures popupFeatures,
                                  IWindowInfo windowInfo, 
                                  IBrowserSettings browserSettings, 
                                  ref bool noJavascriptAccess, 
                                  out IWebBrowser newBrowser)
        {
			var adjustedUserGesture = CheckUserGesture(userGesture);
			_logger.Info("UserGesture - OnBeforePopup targetUrl: {0}  userGesture {1}  adjustedUserGesture {2}\n", targetUrl, userGesture, adjustedUserGesture);

			bool retVal = true;
            var ctrl = null as BrowserControl;

            var disposition = targetDisposition;

            // Background and singleton tab requests all collapse into a foreground tab.
            switch (disposition)
            {
                case WindowOpenDisposition.NewBackgroundTab:
                case WindowOpenDisposition.NewForegroundTab:
                case WindowOpenDisposition.SingletonTab:
                    disposition = WindowOpenDisposition.NewForegroundTab;
                    break;
                default:
                    break;
            }

            // A custom scheme consumed by its handler cancels the popup, with no browser and no
            // allowed-popup event.
            if (SchemeHandler.IsHandledCustomScheme(targetUrl))
            {
                if (SchemeHandler.HandleCustomSchemes(targetUrl))
                {
                    newBrowser = null;
                    return true;
                }
            }

            retVal = (WindowOpenDisposition.IgnoreAction != disposition);

            // A foreground tab with no frame name is given "_blank".
            if (WindowOpenDisposition.NewForegroundTab == disposition && string.IsNullOrEmpty(targetFrameName))
            {
                targetFrameName = "_blank";
            }

            if (retVal)
            {
				bool isPopupBlocked = false;
                _logger.Info("UserGesture -  LANRAVEXBrowserSettings.Instance.PopupBlockingEnabled: {0}  adjustedUserGesture: {1}", LANRAVEXBrowserSettings.Instance.PopupBlockingEnabled, adjustedUserGesture);
                // Blocking applies only when this instance does not always allow popups, the
                // gesture failed re-validation, and blocking is enabled. In that case the URL's
                // domain decides.
                if(_alwaysAllowPopups == false)
                { 
					if (adjustedUserGesture == false && LANRAVEXBrowserSettings.Instance.PopupBlockingEnabled == true)
					{
						isPopupBlocked = !IsUrlPopupAllowed(targetUrl);
					}
				}

                var openInfo = new BrowserPopUpInfo(windowInfo) 
                {
                    ParentBrowser = browserControl,
                    Disposition = disposition,
                    FrameName = targetFrameName,
                    Url = targetUrl,
                    WindowInfo = windowInfo,
                    BrowserSettings = browserSettings // for a popup this is just a command and if we do not defer popups, it has already been used by the BrowserControl's browser but set DeferRenderingDelay.IS_POPUP, for deffered popup open, browserSettings will still have a referrence to the old browser and DeferRenderingDelay.IS_DEFERRED ...
                };

                if(isPopupBlocked)
                {
                    if (LANRAVEXBrowserSettings.Instance.PlaySoundOnBlockedPopup)
                    {
						AudioHandler.PlayWavFile(AudioHandler.WavFileEnum.PopupBlock);
					}
                    // A blocked popup is marked for delayed opening, kept in the shared list and
                    // announced through PopUpEvent, and CEF cancels it now.
                    openInfo.SetDelayedPopupOpen(windowInfo); // need input handle - for the browser popup I need a way to hide it .. and open it for visibility, "move offscreen"
                    lock (_blockedPopups)
                    {
                        _blockedPopups.Add(openInfo);
                    }
                    GlobalEventHandler.Instance.GetEvent<PopUpEvent>().Publish(openInfo);
                    retVal = false;
                }
                else 
                {
                    var open = false;
                    // Safe mode never queues popups. Otherwise a popup is queued only while the
                    // shared deferral flag and this instance's DeferBrowserPopup are both set;
                    // queued popups are cancelled now and reopened later by OpenDeferredPopups.
                    if(!UserAccount.SafeMode)// do not defer in safe mode
					{
						lock(_deferredPopups)
						{
							if (_deferralIsOn && this.DeferBrowserPopup)
							{
								// do not do specials for deferred popups
								_deferredPopups.Add(openInfo);
								retVal = false;
								open = true;
							}
						}
					}

                    if (!open)
                    {
                        // Otherwise the browser is created now, and its out flag decides whether
                        // CEF proceeds.
                        ctrl = DirectOpenPopup(openInfo, out retVal);
                    }
                }
            }
            newBrowser = ctrl?._browser;

            // notify listeners that the popup was allowed
            if (retVal)
            {
                // Only popups that CEF will open now are announced; blocked and deferred ones are
                // not.
                GlobalEventHandler.Instance.GetEvent<PopUpAllowedEvent>().Publish(new BrowserPopUpAllowedInfo(targetUrl, GetLoggerId()));
            }

            return !retVal;
        }


        /// <summary>
        /// Called when a deferred popup should be opened and a list of blocked popups should be sent out. 
        /// If a popup window is closed either before or after this method is called, 
        /// source-created new windows should open in their parent window, if still open, or not at all if not open.
        /// Returns true if it opened any popups
        /// </summary>
        public static bool OpenDeferredPopups()
        {
            // Safe mode returns false and leaves the queue untouched.
            bool opened = false;
            if (UserAccount.SafeMode) { return opened; }
            // these will be done on another Thread so break the referrence chain so anything later can be added to the list
            List<BrowserPopUpInfo> toLoad = null;
            // The queue is copied and cleared under its lock, and deferral is switched off, so
            // popups requested from now on open directly instead of joining this batch.
            lock (_deferredPopups)
            {
                toLoad = new List<BrowserPopUpInfo>(_deferredPopups);
                _deferredPopups.Clear();
                _deferralIsOn = false;

            }


            int index = 0;

            // Opening runs on the UI thread, with a one-second wait before each popup. Three
            // queued popups open at about 1, 2 and 3 seconds, with logger ids Defered_0 to
            // Defered_2. The method returns true as soon as the list is non-empty, before any of
            // them has opened.
            if (toLoad?.Any() == true)
            {
                opened = true;
                new Action(async () =>
                {
                    foreach (var openInfo in toLoad)
                    {
                        await Task.Delay(1000);

                        InternalOpenPopup(openInfo, $"Defered_{index++}");
                        opened = true;

                    }

                }).StartOnUiThread(false);


            }
            return opened;

        }

        /// <summary>
        /// Turns deferral on under the queue's lock. From then until OpenDeferredPopups runs,
        /// OnBeforePopup queues the popups of instances whose DeferBrowserPopup is set.
        /// </summary>
        public static void OfflineSetDeferral()
        {
            lock (_deferredPopups)
            {
                _deferralIsOn = true;
            }
        }

        #endregion // ILifeSpanHandler

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion // IDisposable Members

        #region overrides
        /// <summary>
        /// True for any object implementing CefSharp's WinForms browser interface; null gives
        /// false.
        /// </summary>
        public static bool CheckIsWebBrowser(object toTest)
        {
            return toTest is CefSharp.WinForms.IWinFormsWebBrowser;
        }

        /// <summary>
        /// The frame id, domain and random id identify this control's browser notification; only
        /// this class can set them.
        /// </summary>
        public long BrowserNotificationOwningFrameId { get; private set; }
        public string BrowserNotificationOwningDomain { get; private set; }
        public IEnumerable<WebIdAndPassword> MimMatches { get; private set; }
        public string BrowserNotificationRndId { get; private set; }

        public bool BrowserNotificationIsSameFrame(long frameId)
        {
            return BrowserNotificationOwningFrameId == frameId;
        }

        public bool BrowserNotificationIsSameDomain(string domain)
        {
            // Uses ordinal, case-sensitive string equality, so two nulls compare equal.
            return BrowserNotificationOwningDomain == domain;
        }

        /// <summary>
        /// The random id is created only once, from 16 random bytes encoded as a 24-character
        /// Base64 string, and kept across later calls. The stored username and password are
        /// overwritten on every call.
        /// </summary>
        public void BrowserNotificationPrepForReopening(string inUsername, string inPassword)
        {
            if (string.IsNullOrWhiteSpace(BrowserNotificationRndId))
            {
                var data = new byte[16];
                MimrngCsp.GetBytes(data);

                BrowserNotificationRndId = Convert.ToBase64String(data);
            }

            _mimLastUsername = inUsername;
            _mimLastPassword = inPassword;
        }

        #endregion // overrides
    }
}
