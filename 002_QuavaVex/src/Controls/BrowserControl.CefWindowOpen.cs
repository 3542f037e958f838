/*
 * Opens pages requested by script either in a new pop-up window or in an existing control,
 * applying the left, top, width, height and resizable values parsed from the comma-separated spec
 * string. Windows opened under a name are kept in a static dictionary keyed by that name, so a
 * later request with the same name loads into the same window, and each entry is removed when its
 * window starts closing. quavaVexOpen reads the browser control on the calling thread and queues
 * InternalQuavaVexOpen on that control's dispatcher. hardReload reloads while ignoring the cache,
 * then refuses further hard reloads until a lockout ends, and Log writes through NLog only while
 * LoggingEnabled is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Serialization.Json;
using QuavaVex.Models;
using NLog;
using QuavaVex.Events;
using QuavaVex.Controls;
using QuavaVex.Util;
using QuavaVex.Views;
using System.Windows.Interop;
using System.Windows.Media;
using System.Text.RegularExpressions;
using CefSharp.Internals;
using System.Windows.Threading;
using System.Data.Linq;
using CefSharp;

namespace QuavaVex.Controls
{
    public partial class BrowserControl : UserControl, IKeyboardHandler, INotifyPropertyChanged, ILifeSpanHandler, IContextMenuHandler, IRequestHandler, IDisplayHandler, IDragHandler, IJsDialogHandler, ILoadHandler, IResourceRequestHandler, IDisposable, IMediaAccessHandler
    {
        public partial class CefWindow
        {
            /// <summary>
            /// RegEx matching for target windows properties we look for
            /// </summary>
            private static Regex findLeft = new Regex("left=([^,]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            /// <summary>
            /// Each capture stops at the next comma, so for "left=100,top=50" findLeft captures
            /// "100" and findTop captures "50"; a value that fails Double.TryParse is ignored and
            /// the window keeps its default.
            /// </summary>
            private static Regex findTop = new Regex("top=([^,]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            private static Regex findWidth = new Regex("width=([^,]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            private static Regex findHeight = new Regex("height=([^,]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            /// <summary>
            /// Resizable counts only when the spec says "yes" or "1"; a missing entry or any other
            /// value makes the window non-resizable.
            /// </summary>
            private static Regex findResizable = new Regex("resizable=(?:yes|1)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            /// <summary>
            /// Static and shared by every instance, mapping a target name to the window opened for
            /// it; entries are added only for named targets whose window implements IDevTools.
            /// </summary>
            private static Dictionary<string, IDevTools> _windowsByTarget = new Dictionary<string, IDevTools>();
            
            private class TrackedField
            {
                public string XPath { get; set; }
                public string Value { get; set; }

                public TrackedField(string inXPath = "", string inValue = "")
                {
                    this.XPath = inXPath;
                    this.Value = inValue;
                }
            }
            private class TrackedForm
            {
                public Dictionary<string, TrackedField> fields { get; private set; }
                public DateTime changeTimeStamp { get; set; }

                public TrackedForm()
                {
                    // The timestamp starts at construction time.
                    changeTimeStamp = DateTime.Now;
                    fields = new Dictionary<string, TrackedField>();
                }
            }

            /// <summary>
            /// Slightly adjusted width and height values of a window based on our CEF's current status.  
            /// This is necessary to accommodate mouse events and CEF screenshot transitions that happen 
            /// when a window is opening, closing, maximizing, or restoring.  It helps to keep the Cef screen's 
            /// width and height in sync with the parent window
            /// </summary>
            /// <param name="win">The browser's parent</param>
            /// <param name="width">If there is a width remainder on the window size it will be returned; otherwise width == 0</param>
            /// <param name="height">If there is a height remainder on the window size it will be returned; otherwise height == 0</param>
            private static void GetNonClientSizes(Window win, out double width, out double height)
            {
                // Let's find the width and height of the non-client area

                height = 0;
                width = 0;
                // The window rectangle includes the borders and the client rectangle does not, so
                // their difference is the non-client size in device pixels.
                IntPtr handle = new WindowInteropHelper(win).Handle;
                Win32API.RECT rect = new Win32API.RECT();
                Win32API.GetWindowRect(handle, ref rect); //Includes borders
                Win32API.RECT rectClient = new Win32API.RECT();
                Win32API.GetClientRect(handle, ref rectClient); //Doesn't include border
                // When the window has no presentation source yet, both outputs stay 0.
                if(PresentationSource.FromVisual(win)?.CompositionTarget?.TransformToDevice != null)
                { 
                    Matrix m = PresentationSource.FromVisual(win).CompositionTarget.TransformToDevice;

                    // Dividing by the device transform turns device pixels into WPF units; for
                    // example, at 150% scaling a 46-pixel difference gives about 30.67.
                    height = ((rect.bottom - rect.top) - (rectClient.bottom - rectClient.top)) / m.M22; //May not be a whole number since we scaled up content
                    width = ((rect.right - rect.left) - (rectClient.right - rectClient.left)) / m.M11; //May not be a whole number since we scaled up content

                    // Negative differences are clamped to 0 so that callers never shrink a
                    // requested size.
                    if (height < 0)
                    {
                        height = 0;
                    }
                    if (width < 0)
                    {
                        width = 0;
                    }
                }
            }
            /// <summary>
            /// Does nothing unless the control allows the call or a window class name is supplied.
            /// Relative URLs are resolved, the target name is turned into a new window or an
            /// existing control, and then either a window is created or a URL is loaded.
            /// </summary>
            public static void InternalQuavaVexOpen(string inUrl, string name, string specs, BrowserControl Ctrl, string windowClassName=null)
            {
                if ((Ctrl?.AllowQuavaVexOpen).GetValueOrDefault() || !String.IsNullOrEmpty(windowClassName))
                {
                    //Fix Exception caused by an '/' prefix to our URL param
                    if (Ctrl != null && !String.IsNullOrEmpty(inUrl) && '/' == inUrl[0])
                    {
                        var orig = new Uri(Ctrl.GetCurrentAddress().Split('?')[0]);
                        var path = inUrl.Split('?');
                        var combined = new Uri(orig, path[0]);
                        path[0] = combined.ToString();
                        inUrl = String.Join("?", path);
                    }

                    string nameToStore = null;
                    IDevTools targetWindow = null;
                    // Defaults to the calling control, so "_self" loads into the current page.
                    var resultPage = Ctrl;

                    // An empty name or "_blank" (any case) always opens a new window, "_self"
                    // reuses the caller, and any other name reuses its tracked window or opens a
                    // new window that is stored under that name.
                    var createNewWindow = String.IsNullOrEmpty(name) || (name.ToLower().CompareTo("_blank") == 0);
                    if (!createNewWindow && name.ToLower().CompareTo("_self") != 0)
                    {
                        // Check for existing window first by url
                        if (_windowsByTarget.TryGetValue(name, out targetWindow))
                        {
                            // Found existing window
                            resultPage = targetWindow.GetBrowserControl();
                        }
                        else
                        {
                            nameToStore = name;
                            createNewWindow = true;
                        }
                    }

                    if (createNewWindow)
                    {
                        double width = 0;
                        double height = 0;

                        // Without a control, the supplied class name is used and no border sizes
                        // are added.
                        if(Ctrl != null)
                        {
                            var wnd = Window.GetWindow(Ctrl);
                            GetNonClientSizes(wnd, out width, out height);
                            // The new window gets the same class as the window hosting the caller.
                            windowClassName = wnd?.GetType().FullName;
                        }

                        // open new window
                        var commandData = new CommandData()
                        {
                            form = windowClassName,
                            target = (!String.IsNullOrEmpty(name) && name.ToLower().CompareTo("_blank") != 0) ? name : ("#" + BrowserControl.NextId().ToString()),  // creates a unique target for anonymous windows
                            url = inUrl,
                            forceNewWindow = true,
                            scaled = true,
                            canSavePosition = false
                        };

                        // When no window can be created for the class name, nothing is shown or
                        // stored.
                        var newWin = (Window)WindowManager.CreateByClassName(windowClassName);

                        if (newWin != null)
                        {
                            if (newWin is WindowWithPosition)
                            {
                                var w = (WindowWithPosition)newWin;
                                // Width and height get the border sizes added so that the page's
                                // requested size applies to the client area; for example,
                                // width=800 with 16 units of border gives 816, which also becomes
                                // the minimum width.
                                Match m = findLeft.Match(specs);
                                double newValue;
                                if (m.Success && m.Groups.Count >= 2 && Double.TryParse(m.Groups[1].Value, out newValue))
                                {
                                    w.OpeningPosition.left = newValue;
                                }
                                m = findTop.Match(specs);
                                if (m.Success && m.Groups.Count >= 2 && Double.TryParse(m.Groups[1].Value, out newValue))
                                {
                                    w.OpeningPosition.top = newValue;
                                }
                                m = findWidth.Match(specs);
                                if (m.Success && m.Groups.Count >= 2 && Double.TryParse(m.Groups[1].Value, out newValue))
                                {
                                    w.OpeningPosition.minOpenWidth = w.OpeningPosition.width = (newValue + width);
                                    newWin.MinWidth = w.OpeningPosition.minOpenWidth;
                                }
                                m = findHeight.Match(specs);
                                if (m.Success && m.Groups.Count >= 2 && Double.TryParse(m.Groups[1].Value, out newValue))
                                {
                                    w.OpeningPosition.minOpenHeight = w.OpeningPosition.height = (newValue + height);
                                    newWin.MinHeight = w.OpeningPosition.minOpenHeight;
                                }
                                m = findResizable.Match(specs);
                                w.OpeningPosition.canResize = m.Success;
                                // Without resizable, the window can only be minimized.
                                if(!m.Success)
                                {
                                    newWin.ResizeMode = ResizeMode.CanMinimize;
                                }

                            }

                            WindowManager.Instance.DisplayWindow(newWin, commandData);
                        }

                        // add to target 
                        if (newWin != null && !string.IsNullOrWhiteSpace(nameToStore))
                        {
                            // Only windows implementing IDevTools can be tracked for reuse.
                            targetWindow = newWin as IDevTools;
                            if (targetWindow != null)
                            {
                                _windowsByTarget[nameToStore] = targetWindow;

                                // register for closing event and remove it from our dictionary
                                newWin.Closing += (object sender, CancelEventArgs eventArgs) =>
                                {
                                    _windowsByTarget.Remove(nameToStore);
                                    return;
                                };
                            }
                        }
                    }
                    else if (resultPage != null && !string.IsNullOrWhiteSpace(inUrl))
                    {
                        //Navigate to url in specified target
                        resultPage.Load(inUrl);

                        // if window we need to active it
                        if (targetWindow is Window)
                        {
                            // Only a tracked target window is activated; for "_self", targetWindow
                            // stays null, so focus does not change.
                            WindowManager.Instance.ActivateWindow((Window)targetWindow);
                        }
                    }
                }
            }

            /// <summary>
            /// Reloads only once the current time is past _hardReloadTimeout, and the lockout
            /// starts only after a reload actually happened; for example, with lockoutMs 5000, a
            /// reload at time t blocks calls until t plus 5 seconds, while 0 allows the next call
            /// at once.
            /// </summary>
            public void hardReload(double lockoutMs = 0.0d)
            {
                bool reload = false;
                DateTime now = DateTime.Now;

                if (this._hardReloadTimeout < now)
                {
                    var browser = GetBrowserControl()?.GetBrowser();
                    if (browser != null)
                    {
                        browser.Reload(true);
                        reload = true;
                    }
                }

                if (reload)
                {
                    TimeSpan lockout = TimeSpan.FromMilliseconds(lockoutMs);
                    this._hardReloadTimeout = now.Add(lockout);
                }
            }

            internal bool LoggingEnabled { get; set; } = false;

            /// <summary>
            /// The logger is created on first use and kept in lazyLogger.
            /// </summary>
            private Logger Logger
            {
                get
                {
                    if (lazyLogger == null)
                    {
                        lazyLogger = LogManager.GetLogger("LanravexAPIWindow");
                    }
                    return lazyLogger;
                }
            }

            /// <summary>
            /// When the level name cannot be parsed, the message is logged at Error.
            /// </summary>
            public void Log(string message, string level = "error")
            {
                if(LoggingEnabled)
                {
                    LogLevel logLevel = LogLevel.Error;
                    try
                    {
                        logLevel = LogLevel.FromString(level);
                    }
                    catch { } //do nothing

                     Logger.Log(logLevel, message);
                }
            }

            /// <summary>
            /// Returns at once when _allowApiCall is false. Otherwise the browser control is read
            /// on the calling thread and the open is queued on its dispatcher, and it passes no
            /// class name, so the open proceeds only if AllowQuavaVexOpen is set.
            /// </summary>
            public void quavaVexOpen(string inUrl, string name, string specs)
            {
                // Screen out async callbacks after frame destruct if we can
                if(_allowApiCall == false)
                {
                    return;
                }

                var browser = GetBrowserControl(); //Must invoke here before moving to another thread
                // When the control is null, nothing is queued.
                browser?.Dispatcher?.BeginInvoke(new Action(() => { InternalQuavaVexOpen(inUrl, name, specs, browser, null); }));
            }
        }

        public delegate bool AddressChangingHandler(string url);

        /// <summary>Handlers return true to keep an address change out of the URL bar and the data context.</summary>
        public event AddressChangingHandler LimitAddressChange;
    }
}
