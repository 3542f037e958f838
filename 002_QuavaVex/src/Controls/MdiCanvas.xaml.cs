using RenroTix;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace QuavaVex.Controls {
    public partial class MdiCanvas : UserControl {
        public static readonly DependencyProperty ChildMaximizedProperty =
            DependencyProperty.Register("ChildMaximized", typeof(bool), 
            typeof(MdiCanvas), new UIPropertyMetadata(false));

        public static readonly DependencyProperty ChildHasFavoritesProperty =
            DependencyProperty.Register("ChildHasFavorites", typeof(bool),
            typeof(MdiCanvas), new UIPropertyMetadata(false));

        public static readonly DependencyProperty ChildDataContextProperty =
            DependencyProperty.Register(
                "ChildDataContext",
                typeof(object),
                typeof(MdiCanvas),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty HasMaximizedChildProperty =
            DependencyProperty.Register(
                "HasMaximizedChild",
                typeof(bool),
                typeof(MdiCanvas),
                new PropertyMetadata(false));

        private const int SW_CLOSEALL = -2;
        private const int SW_CLOSE = -1;
        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;
        private const int WM_CHILDACTIVATE_DEFERRED = 0x501;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;

        /// <summary>
        /// Does any child window have the maximized state?
        /// </summary>
        public bool HasMaximizedChild {
            get { return (bool)GetValue(HasMaximizedChildProperty); }
            set { SetValue(HasMaximizedChildProperty, value); }
        }

        /// <summary>
        /// The last known "maximized" state of the child window with current focus.
        /// </summary>
        public bool? ChildMaximized {
            get { return GetValue(ChildMaximizedProperty) as bool?; }
            set { SetValue(ChildMaximizedProperty, value); }
        }

        /// <summary>
        /// The last known hasFavorites state of the child window with current focus.
        /// </summary>
        public bool? ChildHasFavorites {
            get { return GetValue(ChildHasFavoritesProperty) as bool?; }
            set { SetValue(ChildHasFavoritesProperty, value); }
        }

        /// <summary>
        /// The selected data context for the child window with current focus.
        /// </summary>
        public object ChildDataContext {
            get { return GetValue(ChildDataContextProperty); }
            set { SetValue(ChildDataContextProperty, value); }
        }

        private readonly Dictionary<Key, FocusNavigationDirection> NavMotionKeys =
            new Dictionary<Key, FocusNavigationDirection> {
            { Key.Left, FocusNavigationDirection.Left },
            { Key.Up, FocusNavigationDirection.Up },
            { Key.Right, FocusNavigationDirection.Right },
            { Key.Down, FocusNavigationDirection.Down }
        };

        private readonly HashSet<Key> keysToOverride = new HashSet<Key>() {
            Key.Left, Key.Up, Key.Right, Key.Down, Key.Execute, Key.Escape, Key.Cancel
        };

        private class FakePresentationSource : PresentationSource {
            protected override CompositionTarget GetCompositionTargetCore() {
                return null;
            }

            public override Visual RootVisual {
                get; set;
            }

            public override bool IsDisposed {
                get { return false; }
            }
        }

        private Window _lastActiveChildWindow;
        protected MdiClientHost mdiClient;
        private bool _mayNeedForcedInvalidate;
        private Window _parent;
        protected static NLog.Logger _logger = NLog.LogManager.GetLogger("MdiCanvas");
        private static FakePresentationSource fakePresentationSource = new FakePresentationSource();

        public MdiCanvas() {
            InitializeComponent();
            mdiClient = new MdiClientHost();
            mdiCanvas.AddChild(mdiClient);
            _mayNeedForcedInvalidate = System.Environment.OSVersion.Version.Major == 6 &&
                System.Environment.OSVersion.Version.Minor < 2;
            Application.Current.MainWindow.Activated += MainWindow_Activated;
            Application.Current.MainWindow.Deactivated += MainWindow_Deactivated;
        }

        private void MainWindow_Deactivated(object sender, EventArgs e) {
            OnAppActiveChanged(false);
        }

        private void MainWindow_Activated(object sender, EventArgs e) {
            OnAppActiveChanged(true);
        }

        private void OnAppActiveChanged(bool isActive) {
            var activeWindow = GetActiveMdiChild();
            foreach (var item in mdiClient.ChildWindows) {
                if (item.Key != mdiClient.BackgroundHWnd && 
                    item.Value != null && item.Value is IActivateMdiChild) {

                    (item.Value as IActivateMdiChild).OnAppActiveChanged(isActive, item.Value == activeWindow);
                }
                WindowManager.Instance.ActivationCleanup(item.Value, item.Value == activeWindow);
            }
        }

        /// <summary>
        /// Is the specified window specified a child of this MDI canvas?
        /// </summary>
        public bool IsChild(Window win) {
            IntPtr childHwnd = new WindowInteropHelper(win).Handle;
            Window value;
            return mdiClient.ChildWindows.TryGetValue(childHwnd, out value);
        }

        /// <summary>
        /// Sets the member variable to track the activated window, 
        /// and updates properties used for command execution.
        /// </summary>
        private void SetLastActiveChildWindow(Window child) {
            _lastActiveChildWindow = child;
            ChildDataContext = child?.DataContext;
            ChildHasFavorites = child != null && child is WindowWithFavorites;
        }

        /// <summary>
        /// Get the window that the system thinks has the focus.
        /// </summary>
        /// <remarks>
        /// Use this, rather than FindFirstMdiChild(), to determine the child with focus. The OS may not 
        /// think a window has focus - but the OS is usually right about such things.
        /// </remarks>
        public Window GetWindowWithFocus() {
            return _lastActiveChildWindow;
        }

        /// <summary>
        /// Clear the Child-window-with-focus setting.
        /// </summary>
        public void ClearWindowWithFocus() {
            SetLastActiveChildWindow(null);
        }

        /// <summary>
        /// Hook handler for MDI canvas drawing surface.
        /// </summary>
        /// <param name="hwnd">the window that is posting a message.</param>
        /// <param name="msg">the type of message.</param>
        /// <param name="wParam">32 bit param.</param>
        /// <param name="lParam">32 bit param, HIWORD & LOWORD macros may be called on this value.</param>
        /// <param name="handled">should the parent window to continue calling WndProc.</param>
        private IntPtr MDIWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            IntPtr result = IntPtr.Zero;
            Window w = null;
            switch (msg) {
                /*
                 * Turn off the ability to activate the background window with the mouse.
                 */
                case Win32API.WM_MOUSEACTIVATE:
                    if (mdiClient.BackgroundHWnd == hwnd) {
                        handled = true;
                        Win32API.SetWindowPos(hwnd, Win32API.HWND_BOTTOM, 0, 0, 0, 0, Win32API.SWPFlags.NoSize | Win32API.SWPFlags.NoMove);
                        return Win32API.MA_NOACTIVATE;
                    }
                    break;
                case Win32API.WM_NCLBUTTONDOWN:
                case Win32API.WM_LBUTTONDOWN:
                    if (mdiClient.BackgroundHWnd == hwnd) {
                        if (null != Application.Current) {
                            // Bring focus back to the main App Window.
                            handled = true;
                            Application.Current.MainWindow.Activate();
                            var activeWindow = GetActiveMdiChild();
                            if (null != activeWindow) {
                                WasActivated(activeWindow);
                            }
                        }
                        /* Is the click in the little area of theme attribution? */
                        System.Drawing.Point ptClosingWindow = Win32API.GetPoint(lParam);
                        Win32API.RECT rectWin = default(Win32API.RECT);
                        Win32API.GetClientRect(hwnd, ref rectWin);
                        if (rectWin.bottom - ptClosingWindow.Y < 50) {
                            if (DesktopBackgroundHandler.Instance.CurrentBackgroundNeedAttribution()) {
                                string link = DesktopBackgroundHandler.Instance.CurrentBackgroundAttributionURL;
                                CommandHandler.Instance.HandleCommand(link);
                            }
                        }
                    }
                    break;
                case Win32API.WM_NCMBUTTONDOWN:
                case Win32API.WM_NCRBUTTONDOWN:
                case Win32API.WM_MBUTTONDOWN:
                case Win32API.WM_RBUTTONDOWN:
                    if (mdiClient.BackgroundHWnd == hwnd && null != Application.Current) {
                        // Bring focus back to the main App Window.
                        handled = true;
                        Application.Current.MainWindow.Activate();
                        var activeWindow = GetActiveMdiChild();
                        if (null != activeWindow) {
                            WasActivated(activeWindow);
                        }
                    }
                    break;
                case Win32API.WM_MOVE:
                    handled = true;
                    result = Win32API.DefMDIChildProc(hwnd, (uint)msg, wParam, lParam);
                    if (_mayNeedForcedInvalidate) {
                        bool compositionEnabled = true;
                        Win32API.DwmIsCompositionEnabled(out compositionEnabled);
                        if (compositionEnabled) {
                            Win32API.RedrawWindow(hwnd, IntPtr.Zero, IntPtr.Zero,
                                Win32API.RedrawWindowFlags.Invalidate | Win32API.RedrawWindowFlags.Erase | Win32API.RedrawWindowFlags.Frame);
                        }
                    }
                    mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                    if (w is IAdjustOnMoveOrSize) {
                        (w as IAdjustOnMoveOrSize).Adjust();
                    }
                    break;
                case Win32API.WM_CHILDACTIVATE:
                    w = null;
                    if (mdiClient.BackgroundHWnd != hwnd) {
                        mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                        WasActivated(hwnd);
                        ChildHasFavorites = w is WindowWithFavorites;
                        SetLastActiveChildWindow(w);
                        Win32API.PostMessage(hwnd, WM_CHILDACTIVATE_DEFERRED, wParam, lParam);
                    } else {
                        handled = true;
                    }
                    break;
                case WM_CHILDACTIVATE_DEFERRED:
                    result = Win32API.DefMDIChildProc(hwnd, Win32API.WM_CHILDACTIVATE, wParam, lParam);
                    break;
                case Win32API.WM_SETFOCUS:
                    w = null;
                    if (mdiClient.BackgroundHWnd != hwnd) {
                        mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                        SetLastActiveChildWindow(w);
                    }
                    handled = true;
                    result = Win32API.DefMDIChildProc(hwnd, (uint)msg, wParam, lParam);
                    break;
                case Win32API.WM_SYSCOMMAND:
                case Win32API.WM_MENUCHAR:
                    handled = true;
                    result = Win32API.DefMDIChildProc(hwnd, (uint)msg, wParam, lParam);
                    break;
                case Win32API.WM_SIZE:
                    IntPtr mdiChild = FindFirstMdiChild(Win32API.SW_SHOW_ANYWAY);
                    handled = false;
                    if (mdiChild == hwnd) {
                        if (Win32API.SIZE_MAXIMIZED == wParam) {
                            ChildMaximized = true;
                            mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                            ChildHasFavorites = w is WindowWithFavorites;
                        } else if (Win32API.SIZE_RESTORED == wParam) {
                            ChildMaximized = false;
                        }
                    }
                    // Don't let MDI child windows get restored and really huge...
                    if (!(true == ChildMaximized && Win32API.IsZoomed(hwnd))) {
                        Win32API.DefMDIChildProc(hwnd, (uint)msg, wParam, lParam);
                    }
                    mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                    if (w is IAdjustOnMoveOrSize) {
                        (w as IAdjustOnMoveOrSize).Adjust();
                    }
                    break;
                case Win32API.WM_MOVING:
                case Win32API.WM_SIZING:
                    mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                    if (w is IAdjustOnMoveOrSize) {
                        Win32API.RECT sizeRect = (Win32API.RECT)Marshal.PtrToStructure(lParam, typeof(Win32API.RECT));
                        if (w is IAdjustOnMoveOrSize) {
                            (w as IAdjustOnMoveOrSize).Adjust(sizeRect);
                        }
                    }
                    handled = true;
                    result = Win32API.DefMDIChildProc(hwnd, (uint)msg, wParam, lParam);
                    break;
                case Win32API.WM_GETMINMAXINFO:
                    mdiClient.ChildWindows.TryGetValue(hwnd, out w);
                    if (w != null) {
                        Win32API.MINMAXINFO mmi = (Win32API.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(Win32API.MINMAXINFO));
                        Matrix matrix = PresentationSource.FromVisual(w).CompositionTarget.TransformToDevice;
                        Vector minSize = new Vector(w.MinWidth, w.MinHeight);
                        Vector minResult = matrix.Transform(minSize);
                        mmi.ptMinTrackSize.X = (int)Math.Ceiling(minResult.X);
                        mmi.ptMinTrackSize.Y = (int)Math.Ceiling(minResult.Y);
                        Marshal.StructureToPtr(mmi, lParam, true);
                    }
                    handled = true;
                    result = Win32API.DefMDIChildProc(hwnd, (uint)msg, wParam, lParam);
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Determines if a given window is one of this canvas's children.
        /// </summary>
        /// <param name="mayBeAChild">Window to check for membership.</param>
        private bool IsChildWindow(Window mayBeAChild) {
            bool bIsTheChild = false;
            foreach (var item in mdiClient.ChildWindows) {
                bIsTheChild = (item.Value == mayBeAChild);
                if (bIsTheChild) {
                    break; // from foreach
                }
            }
            return bIsTheChild;
        }

        private void HookMDIWndProc(object sender, DependencyPropertyChangedEventArgs e) {
            Window win;

            win = sender as Window;
            if (null != win) {
                win.IsVisibleChanged -= HookMDIWndProc;
                var source = PresentationSource.FromVisual(win) as HwndSource;
                if (null != source) {
                    source.AddHook(MDIWndProc);
                }
                mdiClient.AdjustForClientArea();
            }
        }

        /// <summary>
        /// Adds a child window as a "child" of this MDI canvas, and returns the window handle.
        /// </summary>
        /// <param name="windowToAdopt">Window to add as a child.</param>
        /// <param name="makeBorderlessBackground">True when the window is a background wallpaper.</param>
        public IntPtr AddChild(Window windowToAdopt, bool makeBorderlessBackground = false) {
            IntPtr hwnd = IntPtr.Zero;

            if (IsChildWindow(windowToAdopt)) {
                return hwnd;
            }

            WindowStyle savedStyle = windowToAdopt.WindowStyle;
            windowToAdopt.WindowStyle = WindowStyle.None;
            windowToAdopt.ShowActivated = false; // set before window actually gets created.
            hwnd = new WindowInteropHelper(windowToAdopt).EnsureHandle();
            if (IntPtr.Zero != hwnd) {
                windowToAdopt.WindowStyle = savedStyle;
                //
                // Need to do a little windows style hacking to get the child window
                // to show up correctly inside the container.
                //
                uint dwStyle = Win32API.GetWindowLong(hwnd, Win32API.GWL_STYLE);
                dwStyle &= ~Win32API.WS_POPUP;
                dwStyle |= Win32API.WS_CHILD;
                Win32API.SetWindowLong(hwnd, Win32API.GWL_STYLE, dwStyle);
                Win32API.SetParent(hwnd, mdiClient.Handle);
                //
                // Hook the window procedure once the window becomes visible.
                //
                windowToAdopt.IsVisibleChanged += HookMDIWndProc;

                if (makeBorderlessBackground) {
                    mdiClient.BackgroundWindow = windowToAdopt;
                    mdiClient.BackgroundHWnd = hwnd;
                    /* Remove the window borders and caption. */
                    dwStyle = Win32API.GetWindowLong(hwnd, Win32API.GWL_STYLE);
                    dwStyle &= ~(Win32API.WS_CAPTION | Win32API.WS_SYSMENU | Win32API.WS_THICKFRAME 
                                | Win32API.WS_MINIMIZE | Win32API.WS_MAXIMIZE);
                    Win32API.SetWindowLong(hwnd, Win32API.GWL_STYLE, dwStyle);
                    dwStyle = Win32API.GetWindowLong(hwnd, Win32API.GWL_EXSTYLE);
                    dwStyle &= ~(Win32API.WS_EX_STATICEDGE | Win32API.WS_EX_CLIENTEDGE | Win32API.WS_EX_DLGMODALFRAME);
                    Win32API.SetWindowLong(hwnd, Win32API.GWL_EXSTYLE, dwStyle);
                    /* Move the window to the BOTTOM of the Z order and set its positioning... */
                    Win32API.RECT rectParent = default(Win32API.RECT);
                    Win32API.GetClientRect(mdiClient.Handle, ref rectParent);
                    Win32API.SetWindowPos(mdiClient.BackgroundHWnd, Win32API.HWND_BOTTOM,
                        rectParent.left, rectParent.top,
                        rectParent.right - rectParent.left, rectParent.bottom - rectParent.top,
                        Win32API.SWPFlags.NoActivate);
                    windowToAdopt.Show();
                } else {
                    /* Make sure this canvas knows that the window specified is going away... */
                    windowToAdopt.Closed += ChildClosed;
                }
                /* Now track it on the canvas AFTER we have done all of the other stuff.
                 * This is to make sure that it doesn't get adjusted until AFTER all positioning is done.
                 */
                mdiClient.ChildAdded(hwnd, windowToAdopt, makeBorderlessBackground);
            }
            return hwnd;
        }

        public void MoveByHandle(IntPtr childHandle, WindowPosition pos,
                bool resize, bool restrictToViewableSize = false) {
            Win32API.RECT rectParent = default(Win32API.RECT);
            Win32API.GetClientRect(mdiClient.Handle, ref rectParent);
            if (!PrefCache.Instance.GetPref("feature.restrictToViewableSize", false)) {
                restrictToViewableSize = false;
            }
            pos.ApplyScaling(Application.Current.MainWindow);
            Win32API.RECT rectCurrent = default(Win32API.RECT);
            Win32API.GetWindowRect(childHandle, ref rectCurrent);
            Rect newpos = pos.DimensionsToRect(rectParent.right - rectParent.left, rectParent.bottom - rectParent.top,
                rectCurrent.right - rectCurrent.left, rectCurrent.bottom - rectCurrent.top);
            if (0d < newpos.Width && 0d < newpos.Height) {
                if (resize) {
                    if (pos.shouldCascade) {
                        // New windows should cascade but without resizing...
                        Win32API.SetWindowPos(childHandle, IntPtr.Zero, 0, 0, (int)newpos.Width, (int)newpos.Height,
                            Win32API.SWPFlags.NoActivate | Win32API.SWPFlags.NoMove);
                    } else {
                        if (restrictToViewableSize) {
                            /* Moving it would push it out of view, we need to 
                             * restrict the change, or don't move at all... */
                            if (newpos.Bottom > rectParent.bottom) {
                                if ((int)newpos.Height >= rectParent.bottom - rectParent.top) {
                                    /* Reduce the height to fit. */
                                    newpos.Height = rectParent.bottom - rectParent.top - 5;
                                } else {
                                    /* Just move it up to the maximum spot we are allowed. */
                                    newpos.Y = 5;
                                }
                            }
                            if (newpos.Right > rectParent.right) {
                                if ((int)newpos.Width >= rectParent.right - rectParent.left) {
                                    /* Reduce the width to fit. */
                                    newpos.Width = rectParent.right - rectParent.left - 5;
                                } else {
                                    /* Just move it left to the maximum spot we are allowed. */
                                    newpos.X = 5;
                                }
                            }
                        }
                        // remembered ie windows get sized also
                        Win32API.SetWindowPos(childHandle, IntPtr.Zero, (int)newpos.Left, (int)newpos.Top,
                            (int)newpos.Width, (int)newpos.Height,
                            Win32API.SWPFlags.NoActivate);
                    }
                } else {
                    if (!pos.shouldCascade) { // blank ie windows should cascade...
                        // remembered ie windows get moved but not sized
                        Win32API.SetWindowPos(childHandle, IntPtr.Zero, (int)newpos.Left, (int)newpos.Top, 0, 0,
                             Win32API.SWPFlags.NoActivate | Win32API.SWPFlags.NoSize);
                    }
                }
            } else {
                if (0d < newpos.Left && 0d < newpos.Top) {
                    Win32API.SetWindowPos(childHandle, IntPtr.Zero, (int)newpos.Left, (int)newpos.Top, 0, 0,
                         Win32API.SWPFlags.NoActivate | Win32API.SWPFlags.NoSize);
                }
            }
        }

        public void Move(Window childWindow, WindowPosition pos, bool forceResize = false, bool restrictToViewableSize = false) {
            IntPtr childHandle = new WindowInteropHelper(childWindow).Handle;

            // Do Desired resize BEFORE attributing remembered resized to the window id...
            forceResize = forceResize || childWindow.ResizeMode == ResizeMode.CanResize ||
                childWindow.ResizeMode == ResizeMode.CanResizeWithGrip;
            MoveByHandle(childHandle, pos, forceResize, restrictToViewableSize);
        }

        private async Task NonBlockingActivatePositioning(Window childWindow, IntPtr handle) {
            /* Yielding here, with a window that is _hidden_ and empty, gives it an opportunity
             * to get some content FIRST, which allows for some more _accurate_ start pos calculation...
             */
            await Task.Yield();
            if (Visibility.Visible != childWindow.Visibility || 0d >= childWindow.ActualHeight
                || 0d >= childWindow.ActualWidth) {
                childWindow.Visibility = Visibility.Visible;
                // MDI child windows need to be created on the UI thread ...
                ExtensionMethods.ExtensionMethods.StartOnUiThread(() => {
                    try {
                        if (childWindow.ShowActivated || childWindow.WindowState != WindowState.Maximized) {
                            childWindow.Show();
                        }
                    } catch (System.InvalidOperationException ex) {
                        _logger.Warn(ex, "Invalid operation exception while calling show on ChildWindow.");
                    } catch (Exception ex) {
                        _logger.Warn(ex, "Exception while calling show on ChildWindow.");
                    }
                }, false);
            }
            if (childWindow.WindowState == WindowState.Minimized) {
                childWindow.WindowState = WindowState.Normal;
            }
            try {
                if (IntPtr.Zero == handle) {
                    handle = new WindowInteropHelper(childWindow).Handle;
                }
                /* And show this child window to the top, but do not adjust its size... */
                Win32API.SetWindowPos(handle, Win32API.HWND_TOP, 0, 0, 0, 0, Win32API.SWPFlags.NoSize | Win32API.SWPFlags.NoMove);
                if (childWindow.IsVisible) {
                    childWindow.Activate();
                }
            } catch (Exception) {
                // do nothing - the Window is probably null...
            }
            // window has been positioned, not do initial manipulation...
            await WasActivated(childWindow);
        }

        /// <summary>
        /// Activate a child window on the Canvas.
        /// </summary>
        public void Activate(Window childWindow) {
            NonBlockingActivatePositioning(childWindow, IntPtr.Zero);
        }

        /// <summary>
        /// Activate a child window on the Canvas.
        /// </summary>
        public void Activate(Window childWindow, IntPtr handle) {
            NonBlockingActivatePositioning(childWindow, handle);
        }

        private async Task WasActivated(Window mdiChild) {
            // Let the window process activiations to completion, then handle state management.
            await Task.Yield();
            try {
                if (null != mdiChild) {
                    SetLastActiveChildWindow(mdiChild);
                    try {
                        var focused = FocusManager.GetFocusedElement(mdiChild);
                        if (null == focused || this == focused) {
                            /* Force some focus on the window */
                            mdiChild.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        } else {
                            /* Restore the last focused element to the window */
                            focused.Focus();
                        }
                    } catch (Exception ex) {
                        _logger.Warn(ex, "Exception while restoring focus on child window activation.");
                    }
                }
                /* make sure each child window knows it isn't active anymore. */
                foreach (var item in mdiClient.ChildWindows) {
                    try {
                        if (item.Key != mdiClient.BackgroundHWnd &&
                            item.Value != null && item.Value is IActivateMdiChild) {
                            (item.Value as IActivateMdiChild).OnActiveChildChanged(item.Value == mdiChild);
                        }
                        WindowManager.Instance.ActivationCleanup(item.Value, item.Value == mdiChild);
                    } catch (Exception ex) {
                        _logger.Warn(ex, "Exception while notifying a child window of activation.");
                    }
                }
                GlobalEventHandler.Instance.GetEvent<MdiEvent>().Publish(new MdiEventData(MdiEventData.MdiCommand.Activated, mdiChild));
            } catch (Exception ex) {
                _logger.Warn(ex, "Exception while processing child window activation.");
            }
        }

        private void WasActivated(IntPtr hwnd) {
            Window mdiChild = null;
            mdiClient.ChildWindows.TryGetValue(hwnd, out mdiChild);
            if (null != mdiChild) {
                _logger.Info("WasActivated Child Window Class: {0}", mdiChild.GetType().FullName);
                if (_logger.IsInfoEnabled) {
                    _logger.Info("WasActivated Getting the stack trace.\n" + Environment.StackTrace);
                }
                WasActivated(mdiChild);
            }
        }

        protected IntPtr internalDetachChild(IntPtr handle, Window windowToRemove, bool close = false) {
            if (IntPtr.Zero != handle) {
                if (mdiClient.BackgroundHWnd == handle) {
                    mdiClient.BackgroundHWnd = IntPtr.Zero;
                }
                if (mdiClient.Handle == Win32API.GetParent(handle)) {
                    Win32API.SetParent(handle, IntPtr.Zero);
                }
                mdiClient.DetachListeners(windowToRemove, close);
            }
            return handle;
        }

        protected IntPtr internalDetachChild(Window windowToRemove, bool close = false) {
            IntPtr handle = new WindowInteropHelper(windowToRemove).Handle;
            return internalDetachChild(handle, windowToRemove, close);
        }

        /// <summary>
        /// Removing the given window from the canvas, but do not (necessarily) close it.
        /// </summary>
        public void RemoveChild(Window windowToRemove, bool close = false) {
            var source = PresentationSource.FromVisual(windowToRemove) as HwndSource;
            source.RemoveHook(MDIWndProc);
            IntPtr handle = internalDetachChild(windowToRemove, close);
            if (IntPtr.Zero != handle) {
                mdiClient.ChildWindows.Remove(handle);
                /* NOTE: It is the responsibility of the code creating the window we have just removed
                 * to clean up the native window! Normally the client code wouldn't care, but when a 
                 * Full application shutdown is in progress then the cleanup may cause a crash... 
                 * If you are running into such a crash then you can call DestroyWindow() in order to 
                 * avoid the resulting exception.  But that would assume that the client code isn't 
                 * doing something very strange with the handle...
                 */
            }
        }

        private void mdiCanvas_Loaded(object sender, RoutedEventArgs e) {
            /* Find our close button owner and please close this canvas properly if
            * the host window is being closed. */
            if (null == _parent) {
                _parent = Window.GetWindow(this);
                if (null != _parent) {
                    _parent.Closed += ParentOnClosed;
                }
            }
        }

        private void ParentOnClosed(object sender, EventArgs e) {
            if (null != mdiClient.BackgroundWindow) {
                mdiClient.BackgroundWindow.Close();
            }
            mdiClient.ChildWindows.Clear();
            if (null != Application.Current && null != Application.Current.MainWindow) {
                Application.Current.MainWindow.Activated -= MainWindow_Activated;
                Application.Current.MainWindow.Deactivated -= MainWindow_Deactivated;
            }
        }

        /// <summary>
        /// Helper function that determines if a window can really be activated - or not...
        /// </summary>
        private bool NoActivate(IntPtr hwnd) {
            bool bAllowActivate = false;
            Window w = null;
            mdiClient.ChildWindows.TryGetValue(hwnd, out w);
            bAllowActivate = (hwnd == mdiClient.BackgroundHWnd || null == w);
            return bAllowActivate;
        }

        /// <summary>
        /// Set the maximized thing... 
        /// </summary>
        /// <remarks>
        /// This is a problematic ...
        /// Children of this mess become maximized as the operator selects 'Maximize' from the window menu or
        /// deliberately maximize a window. In such cases, all of the children become maximized - so the focused
        /// window (with tabs) is what is 'tracked' (and basically renders all of the tabs as maximized in the UI).
        /// </remarks>
        public void SetMaximizedMdiChildWindowState(int command) {
            Window firstMaximizedWindow =
                this.mdiClient.ChildWindows.Values.FirstOrDefault(w => w.WindowState == WindowState.Maximized);
            if (firstMaximizedWindow != null) {
                switch (command) {
                    case SW_RESTORE:
                        firstMaximizedWindow.WindowState = WindowState.Normal;
                        break;
                    case SW_MINIMIZE:
                        firstMaximizedWindow.WindowState = WindowState.Minimized;
                        break;
                    case SW_CLOSE:
                        firstMaximizedWindow.Close();
                        break;
                }
                this.HasMaximizedChild = false;
            }
        }

        /// <summary>
        /// Show the minimized/Maximized/restored child
        /// </summary>
        public IntPtr FindFirstMdiChild(int showCommand = Win32API.SW_SHOW_ANYWAY) {
            IntPtr hwndFirstChild = Win32API.GetWindow(mdiClient.Handle, Win32API.GW_CHILD);
            /* Find the actual next sibling that can be activated... */
            while (IntPtr.Zero != hwndFirstChild && NoActivate(hwndFirstChild)) {
                hwndFirstChild = Win32API.GetWindow(hwndFirstChild, Win32API.GW_HWNDNEXT);
            }
            /* FOR NOW:  Do the commands here... We probably have to migrate
             * this to some other location later because not all commands may
             * be implemented in the MDI (for example, MDITILE). */
            if (Win32API.SW_SHOW_ANYWAY < showCommand
                && IntPtr.Zero != hwndFirstChild) {
                ChildMaximized = (showCommand == (int)Win32API.ShowWindowCommands.Maximize);
                Window win = null;
                switch (showCommand) {
                    case SW_MINIMIZE:
                        Win32API.PostMessage(hwndFirstChild, Win32API.WM_SIZE, 
                            Win32API.SIZE_MINIMIZED, IntPtr.Zero);
                        break;
                    case Win32API.SW_SHOW_NORMALLY:
                    case SW_RESTORE:
                        Win32API.PostMessage(hwndFirstChild, Win32API.WM_SIZE, 
                            Win32API.SIZE_RESTORED, IntPtr.Zero);
                        break;
                    case SW_CLOSE:
                        mdiClient.ChildWindows.TryGetValue(hwndFirstChild, out win);
                        if (null != win && hwndFirstChild != mdiClient.BackgroundHWnd) {
                            win.Close();
                        }
                        break;
                    case SW_CLOSEALL:
                        if (IntPtr.Zero != hwndFirstChild) {
                            List<Window> windows = new List<Window>();
                            foreach (var kvp in mdiClient.ChildWindows) {
                                if (kvp.Key != hwndFirstChild && kvp.Key != mdiClient.BackgroundHWnd && kvp.Value != null) {
                                    windows.Add(kvp.Value);
                                }
                            }
                            foreach (var w in windows) {
                                w.Close();
                            }
                            windows.Clear();
                            windows = null;
                        }
                        break;
                }
            }
            /* Clean up the has maximized child member...(again, we should do this better) */
            HasMaximizedChild = mdiClient.ChildWindows.Values.Any(w => w.WindowState == WindowState.Maximized);
            return hwndFirstChild;
        }

        public IEnumerable<Window> GetWindows(Type windowType) {
            if (null != mdiClient && null != mdiClient.ChildWindows) {
                foreach (var w in mdiClient.ChildWindows.Values) {
                    if (w.GetType() == windowType) {
                        yield return w;
                    }
                }
            }
            yield break;
        }

        public IEnumerable<Window> GetOpenMdiWindows(out Window activeWindow) {
            IntPtr hWndChild = FindFirstMdiChild(Win32API.SW_SHOW_ANYWAY);
            List<Window> windows = new List<Window>();
            activeWindow = null;
            while (IntPtr.Zero != hWndChild) {
                Window w = null;
                if (mdiClient.ChildWindows.TryGetValue(hWndChild, out w) && null != w && w != mdiClient.BackgroundWindow) {
                    windows.Add(w);
                    if (null == activeWindow) {
                        activeWindow = w;
                    }
                }
                hWndChild = Win32API.GetWindow(hWndChild, Win32API.GW_HWNDNEXT);
            }
            return windows;
        }

        /// <summary>
        /// Gets the (presumed) Top window - Use it to Activate commands... 
        /// </summary>
        public Window WindowGetTopWindow(string desiredWindowTypeName = null, bool restoreWindow = true) {
            IntPtr hWndChild = FindFirstMdiChild(restoreWindow ? Win32API.SW_SHOW_NORMALLY : Win32API.SW_SHOW_ANYWAY);
            while (IntPtr.Zero != hWndChild) {
                Window w = null;
                if (mdiClient.ChildWindows.TryGetValue(hWndChild, out w)) {
                    if (null == desiredWindowTypeName || w.GetType().FullName == desiredWindowTypeName) {
                        return w;
                    }
                }
                hWndChild = Win32API.GetWindow(hWndChild, Win32API.GW_HWNDNEXT);
            }
            return null;
        }


        /// <summary>
        /// Switch MDI window on Tab or Cntrl-Tab.
        /// </summary>
        /// <param name="next">Move backward/foward (TRUE = next) in control ordering.</param>
        public Window SwitchMDIWindow(bool next) {
            Window wActive = null;
            IntPtr hwndFirst = FindFirstMdiChild(Win32API.SW_SHOW_NORMALLY);
            IntPtr hWndNext = Win32API.GetWindow(hwndFirst, (uint)(next ? Win32API.GW_HWNDLAST : Win32API.GW_HWNDNEXT));
            while (IntPtr.Zero != hWndNext && NoActivate(hWndNext)) {
                hWndNext = Win32API.GetWindow(hWndNext, (uint)(next ? Win32API.GW_HWNDPREV : Win32API.GW_HWNDNEXT));
            }
            if (IntPtr.Zero != hWndNext) {
                if (!next) {
                    Win32API.SetWindowPos(hwndFirst, Win32API.HWND_BOTTOM, 0, 0, 0, 0,
                        Win32API.SWPFlags.NoMove | Win32API.SWPFlags.NoSize | Win32API.SWPFlags.NoActivate | SWP_ASYNCWINDOWPOS);
                    /* make sure we keep moving the _background_ window to the bottom of the list. */
                    if (IntPtr.Zero != mdiClient.BackgroundHWnd) {
                        Win32API.SetWindowPos(mdiClient.BackgroundHWnd, Win32API.HWND_BOTTOM, 0, 0, 0, 0,
                            Win32API.SWPFlags.NoMove | Win32API.SWPFlags.NoSize | Win32API.SWPFlags.NoActivate | SWP_ASYNCWINDOWPOS);
                    }
                }
                Win32API.SetWindowPos(hWndNext, Win32API.HWND_TOP, 0, 0, 0, 0,
                    Win32API.SWPFlags.NoMove | Win32API.SWPFlags.NoSize | SWP_ASYNCWINDOWPOS);
                mdiClient.ChildWindows.TryGetValue(hWndNext, out wActive);
                if (null != wActive) {
                    wActive.Focus();
                }
            }
            return wActive;
        }

        private void ChildClosed(object sender, EventArgs e) {
            var wActive = GetActiveMdiChild();

            if (sender as Window == wActive) {
                // Last active window is being closed...try to get a new active window...
                wActive = SwitchMDIWindow(false);
                if (null == wActive) {
                    Application.Current.MainWindow.Focus();
                }
            }
            GlobalEventHandler.Instance.GetEvent<MdiEvent>().Publish(new MdiEventData(MdiEventData.MdiCommand.Closed, wActive));
        }

        private bool ShouldForwardKey(UIElement focused, KeyEventArgs e) {
            return keysToOverride.Contains(e.Key) || e.Key == Key.Tab && BrowserControl.CheckIsWebBrowser(focused);
        }

        private void mdiCanvas_PreviewKeyDown(object sender, KeyEventArgs e) {
            var focused = Keyboard.FocusedElement as UIElement;
            var focusedContent = Keyboard.FocusedElement as FrameworkContentElement;
            var handled = focused == null && focusedContent == null;
            var typeName = focused?.GetType()?.Name ?? string.Empty;
            if (string.IsNullOrEmpty(typeName) && focusedContent != null) {
                typeName = focusedContent?.GetType()?.Name ?? string.Empty;
            }
            if (!handled && NavMotionKeys.ContainsKey(e.Key) && focused != null && !typeName.Contains("Item") &&
                !typeName.Contains("Cell") && !typeName.Contains("Tree") && !typeName.Contains("List") &&
                !typeName.Contains("ComboBox") && !typeName.Contains("TextBox") && !typeName.Contains("Chromium")) {
                // only handle traversal if we're not in a datagrid cell
                var request = new TraversalRequest(NavMotionKeys[e.Key]);
                e.Handled = focused.MoveFocus(request);
                handled = true;
            }
            if (e.Key == Key.Tab) {
                if ((typeName.Contains("DataGridCell") || typeName.Contains("DataGridRow")) && focused != null) {
                    focused.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, fakePresentationSource, 0, e.Key) {
                        RoutedEvent = Keyboard.PreviewKeyDownEvent,
                    });
                    handled = true;
                    e.Handled = true;
                }
                var handleSearchBox = (Keyboard.FocusedElement as TextBox);
                if (focused != null && handleSearchBox != null && handleSearchBox.Name == "_searchTextBox" &&
                    !Win32API.IsScreenReaderOn() && !string.IsNullOrWhiteSpace(handleSearchBox.Text)) {
                    /* In an edit on a search page, we don't want tab to cause traversal, allow it to be passed
                     * along to the WebBrowser code, with some scenarios allowing non-ctrl-modified traversal to
                     * happen anyway. >> CTRL-tab? no exception, always allow window switching!
                     */
                    focused.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, fakePresentationSource, 0, e.Key) {
                        RoutedEvent = Keyboard.PreviewKeyDownEvent,
                    });
                    handled = true;
                    e.Handled = true;
                }
                if (!handled) {
                    if (0 != (Keyboard.Modifiers & ModifierKeys.Control)) {
                        /* Use CTRL-TAB to switch windows in the MDI... */
                        var unused = SwitchMDIWindow(0 == (Keyboard.Modifiers & ModifierKeys.Shift));
                        e.Handled = true;
                    } else if ((focused != null && !BrowserControl.CheckIsWebBrowser(focused)) || focusedContent != null) {
                        /* Tab key traverses within request UI controls on non-web-browser UI */
                        TraversalRequest request = new TraversalRequest(
                            ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) ?
                            FocusNavigationDirection.Previous : FocusNavigationDirection.Next);
                        if (focused != null) {
                            e.Handled = focused.MoveFocus(request);
                        } else if (focusedContent != null) {
                            e.Handled = focusedContent.MoveFocus(request);
                        }
                        handled = true;
                    }
                }
            }
            if (focused != null && !handled && ShouldForwardKey(focused, e)) {
                focused.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, fakePresentationSource, 0, e.Key) {
                    RoutedEvent = Keyboard.PreviewKeyDownEvent,
                });
                handled = true;
            }
        }

        private void mdiCanvas_KeyDown(object sender, KeyEventArgs e) {
            UIElement focused = (Keyboard.FocusedElement as UIElement);

            if (focused != null && ShouldForwardKey(focused, e)) {
                var textBox = (focused as TextBox);
                if (textBox == null || ((e.Key != Key.Up && e.Key != Key.Down) || textBox.AcceptsReturn)) {
                    focused.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, fakePresentationSource, 0, e.Key) {
                        RoutedEvent = Keyboard.KeyDownEvent,
                    });
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// This function validates and displays the given window in this MDI canvas.
        /// </summary>
        /// <param name="win">Window to display in this MDI "canvas".</param>
        /// <param name="pos">(Optional) Desired absolute/relative position for the window in canvas client area.</param>
        /// <param name="forceResize">Should the new window be resized - even if its persisted size exists?</param>
        /// <returns>True when the window is successfully displayed; otherwise returns false.</returns>
        public bool DisplayInMdi(Window win, WindowPosition pos = null, bool forceResize = false) {
            bool bAdded = false;

            IntPtr childHwnd = mdiCanvas.AddChild(win);
            if (IntPtr.Zero != childHwnd) {
                // Do Desired resize BEFORE attributing remembered resized to the window id...
                forceResize = forceResize || win.ResizeMode == ResizeMode.CanResize ||
                    win.ResizeMode == ResizeMode.CanResizeWithGrip;
                if (null != pos) {
                    mdiCanvas.MoveByHandle(childHandle: childHwnd, pos: pos, resize: forceResize, restrictToViewableSize: true);
                }
                // Display this window on the mdi canvas control...
                mdiCanvas.Activate(win, childHwnd);
                bAdded = true;
                if (null != pos) {
                    win.Dispatcher.BeginInvoke(new Action(() => {
                        mdiCanvas.MoveByHandle(childHandle: childHwnd, pos: pos, resize: forceResize, restrictToViewableSize: true);
                    }));
                }
            }
            return bAdded;
        }

        public WindowPosition GetWindowPosition(Window childWindow) {
            WindowPosition winPos = null;
            IntPtr hwnd = new WindowInteropHelper(childWindow).Handle;
            Window childWin = null;

            if (mdiClient.ChildWindows.TryGetValue(hwnd, out childWin)) {
                Win32API.WINDOWPLACEMENT wp = default(Win32API.WINDOWPLACEMENT);
                wp.length = System.Runtime.InteropServices.Marshal.SizeOf(wp);
                Win32API.GetWindowPlacement(hwnd, ref wp);
                Win32API.RECT rectParent = default(Win32API.RECT);
                Win32API.POINT topLeft = default(Win32API.POINT);
                topLeft.X = wp.rcNormalPosition.X;
                topLeft.Y = wp.rcNormalPosition.Y;
                Win32API.GetClientRect(mdiClient.Handle, ref rectParent);
                var width = wp.rcNormalPosition.Right - (2d * wp.rcNormalPosition.X);
                var height = wp.rcNormalPosition.Bottom - (2d * wp.rcNormalPosition.Y);
                var scaleRect = new Rect(rectParent.left, rectParent.top,
                        rectParent.right - rectParent.left, rectParent.bottom - rectParent.top);
                winPos = new WindowPosition(wp.rcNormalPosition.X, wp.rcNormalPosition.Y, width, height, scaleRect);
                /* Noe some windows need to report their Opening RestrictiveDimensions as 
                 * the whole deal.  NOTE: This facility probably won't work longer term
                 * as we want the initial positioning request to be restricted always in 
                 * this case... 
                 */
                var wwp = childWindow as WindowWithPosition;
                if (null != wwp) {
                    // Clone the window position and just use the left/top dimensions from what has
                    // actually been calculated...
                    winPos = wwp.OpeningPosition.CopyPosition(winPos, true);
                }
            }
            return winPos;
        }

        public Window GetActiveMdiChild() {
            Window active = null;
            if (null != Application.Current) {
                foreach (var win in Application.Current.Windows) {
                    IModalPresenter mp = (win as IModalPresenter);
                    if (null != mp && mp.IsModal) {
                        /* The app is currently modal, give the modals a chance to respond. */
                        active = win as Window;
                    }
                }
            }
            if (null == active) {
                // s/b last window with focus, obviously an MDI.
                IntPtr hwndActiveWin = FindFirstMdiChild(Win32API.SW_SHOW_ANYWAY);
                mdiClient.ChildWindows.TryGetValue(hwndActiveWin, out active);
            }
            return active;
        }

        public void MDIPostCommand(uint Message, IntPtr wParam) {
            Win32API.PostMessage(mdiClient.Handle, Message, wParam, IntPtr.Zero);
        }

        #region MdiClientHost class
        public class MdiClientHost : HwndHost {
            public IntPtr BackgroundHWnd { get; set; }
            public Window BackgroundWindow { get; set; }
            private Dictionary<IntPtr, Window> _childWindows;
            public Dictionary<IntPtr, Window> ChildWindows { get { return _childWindows; } }

            public MdiClientHost() {
                BackgroundHWnd = IntPtr.Zero;
                BackgroundWindow = null;
                _childWindows = new Dictionary<IntPtr, Window>();
            }

            public void AdjustForClientArea(int width = 0, int height = 0, bool forceScrollerResize = true) {
                int xLeft = 0, yTop = 0;
                int newWidth = width, newHeight = height;
                Win32API.RECT clientRect = default(Win32API.RECT);
                int offsetX = 0, offsetY = 0;
                if (IntPtr.Zero != Handle) {
                    Win32API.GetClientRect(Handle, ref clientRect);
                    offsetX = clientRect.left;
                    offsetY = clientRect.top;
                    Win32API.GetWindowRect(Handle, ref clientRect);
                    newWidth = clientRect.right - clientRect.left;
                    newHeight = clientRect.bottom - clientRect.top;
                    if (width < newWidth) {
                        width = newWidth;
                    }
                    if (height < newHeight) {
                        height = newHeight;
                    }
                }
                foreach (var kvp in _childWindows) {
                    if (kvp.Key != BackgroundHWnd) {
                        Win32API.GetWindowRect(kvp.Key, ref clientRect);
                        Win32API.POINT childBottomRight = default(Win32API.POINT);
                        childBottomRight.X = clientRect.right;
                        childBottomRight.Y = clientRect.bottom;
                        Win32API.ScreenToClient(Handle, ref childBottomRight);
                        if (kvp.Value.WindowState == WindowState.Maximized) {
                            if (width < newWidth) {
                                width = newWidth;
                            }
                            if (height < newHeight) {
                                height = newHeight;
                            }
                        } else {
                            if (width < (childBottomRight.X - offsetX)) {
                                width = childBottomRight.X - offsetX;
                            }
                            if (height < (childBottomRight.Y - offsetY)) {
                                height = childBottomRight.Y - offsetY;
                            }
                        }
                    }
                }
                if (IntPtr.Zero != BackgroundHWnd) {
                    width = newWidth;
                    height = newHeight;
                    Win32API.SetWindowPos(BackgroundHWnd, Win32API.HWND_BOTTOM,
                        xLeft, yTop, width, height, Win32API.SWPFlags.NoActivate);
                }
                if (forceScrollerResize) {
                    Win32API.PostMessage(Handle, Win32API.WM_RESETSCROLLBARS, (IntPtr)newWidth, (IntPtr)newHeight);
                }
            }

            protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
                switch (msg) {
                    case Win32API.WM_SIZE:
                        if (Win32API.SIZE_MAXIMIZED == wParam || Win32API.SIZE_RESTORED == wParam) {
                            ulong l = (ulong)((long)lParam);
                            int height = (int)((l >> 16) & 0xFFFF);
                            int width = (int)(l & 0x0000FFFF);
                            AdjustForClientArea(width, height, false);
                            if (IntPtr.Zero != BackgroundHWnd) {
                                AdjustForClientArea(width, height, false);
                            }
                        }
                        break;
                    case Win32API.WM_RESETSCROLLBARS:
                        Win32API.SetWindowPos(Handle, IntPtr.Zero, 0, 0,
                            (int)wParam, (int)lParam,
                            Win32API.SWPFlags.FrameChanged | Win32API.SWPFlags.NoMove |
                            Win32API.SWPFlags.NoZOrder);
                        handled = true;
                        break;
                    default:
                        break;
                }
                return IntPtr.Zero;
            }

            private void MakeColorTransparent(IntPtr hwnd, System.Drawing.Color key) {
                Win32API.SetWindowLong(hwnd, Win32API.GWL_EXSTYLE,
                    Win32API.GetWindowLong(hwnd, Win32API.GWL_EXSTYLE)
                    | Win32API.WS_EX_LAYERED);
                Marshal.GetLastWin32Error();
                int refColor = ColorTranslator.ToWin32(key);
                Win32API.SetLayeredWindowAttributes(hwnd, refColor, 0, Win32API.LWA_COLORKEY);
                Marshal.GetLastWin32Error();
            }

            //
            // Create the MDI client window as a child of a standard WPF window...
            //
            protected override HandleRef BuildWindowCore(HandleRef hwndParent) {
                IntPtr _hwndMDIClient = IntPtr.Zero;
                /* Need mediClientCreateStruct memory */
                Win32API.CLIENTCREATESTRUCT ccs = new Win32API.CLIENTCREATESTRUCT();
                ccs.hWindowMenu = IntPtr.Zero;
                ccs.idFirstChild = 0;
                IntPtr ccsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(ccs));
                Marshal.StructureToPtr(ccs, ccsPtr, false);
                /* Create our child window that is only left tho own services and _has_ to be
                 * fed into our OwnWindow...
                 */
                _hwndMDIClient = Win32API.CreateWindowEx(0, "MDICLIENT", null,
                    Win32API.WS_CHILD | Win32API.WS_CLIPCHILDREN | Win32API.WS_VSCROLL | Win32API.WS_HSCROLL,
                    0, 0, 100, 100, hwndParent.Handle,
                    IntPtr.Zero, System.Diagnostics.Process.GetCurrentProcess().Handle,
                    ccsPtr);
                Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(ccsPtr); // Make sure we cleanup globals...
                return new HandleRef(this, _hwndMDIClient);
            }

            protected override void DestroyWindowCore(HandleRef hwnd) {
                Win32API.DestroyWindow(hwnd.Handle);
            }

            public void ChildAdded(IntPtr childHwnd, Window childWindow, bool isBackground = false) {
                _childWindows[childHwnd] = childWindow;
                AdjustForClientArea(forceScrollerResize: true);
                childWindow.Closed += childWindow_Closed;
                childWindow.StateChanged += childWindow_StateChanged;
                if (!isBackground) {
                    childWindow.SizeChanged += childWindow_SizeChanged;
                    childWindow.LocationChanged += childWindow_LocationChanged;
                }
            }

            private void childWindow_StateChanged(object sender, EventArgs e) {
                var maximized = sender as Window;
                if (null != maximized && maximized.WindowState == WindowState.Maximized) {
                    var restoreWinList = from w in _childWindows where maximized != w.Value && w.Value != BackgroundWindow
                                     && w.Value.WindowState == WindowState.Maximized select w.Value;
                    foreach (var win in restoreWinList) {
                        win.WindowState = WindowState.Normal;
                    }
                    maximized.Activate();
                    Win32API.SetWindowPos(new WindowInteropHelper(maximized).EnsureHandle(), Win32API.HWND_TOP, 0, 0, 0, 0,
                        Win32API.SWPFlags.NoMove | Win32API.SWPFlags.NoSize | SWP_ASYNCWINDOWPOS);
                }
            }

            private void childWindow_Closed(object sender, EventArgs e) {
                Window w = (Window)sender;
                if (null != w) {
                    foreach (var kv in _childWindows) {
                        if (kv.Value == w) {
                            _childWindows.Remove(kv.Key);
                            break;
                        }
                    }
                    DetachListeners(w);
                }
            }

            private void childWindow_SizeChanged(object sender, SizeChangedEventArgs e) {
                AdjustForClientArea(forceScrollerResize: true);
            }

            private void childWindow_LocationChanged(object sender, EventArgs e) {
                AdjustForClientArea(forceScrollerResize: true);
            }

            public void DetachListeners(Window child, bool close = false) {
                child.Closed -= childWindow_Closed;
                child.SizeChanged -= childWindow_SizeChanged;
                child.LocationChanged -= childWindow_LocationChanged;
                child.StateChanged -= childWindow_StateChanged;
                if (close) {
                    child.Close();
                }
            }

        }

        #endregion

    }
}
