/*
 * Popup window that hosts a single BrowserControl. Its URL and request headers are set through the
 * LanravexPopupViewModel expected in DataContext. When IsModal is true by the time the native
 * handle is created, the frame is restyled as a dialog without a system menu, resize border or
 * min/max boxes, and Alt+F4 is swallowed. The window closes itself when the active user signs out
 * and drops that subscription while closing.
 */
using QuavaVex.Controls;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace QuavaVex.Views
{
    public partial class LanravexPopup : Window, IBrowserControlContainer, IDevTools, ICloseHandler, IView, IModalPresenter, IObjectContextContainer
    {
        private const int GWL_EXSTYLE = -20;
        private const int GWL_STYLE = -16;
        private const uint WS_EX_DLGMODALFRAME = 0x00000001;
        private const uint WS_MAXIMIZEBOX = 0x00010000;
        private const uint WS_MINIMIZEBOX = 0x00020000;
        private const uint WS_THICKFRAME = 0x00040000;
        private const uint WS_SYSMENU = 0x00080000;

        public LanravexPopup()
        {
            InitializeComponent();
            Closed += (sender, e) => (DataContext as LanravexPopupViewModel)?.WindowClosing.Execute(null);
            this.browserControl.Focus();
            // A caller must set IsModal to true after construction and before the handle is
            // created for the frame change to apply.
            IsModal = false;
            // This is a static event; the subscription is removed in OnClosing.
            UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
        }

        /// <summary>
        /// DataContext must be a LanravexPopupViewModel; no headers are passed on this path.
        /// </summary>
        public void SetUrl(string url)
        {
            (this.DataContext as LanravexPopupViewModel).SetUrl(url, null);
        }
        public bool OnContentRequestsClose(string targetName)
        {
            Close();
            return true;
        }
        /// <summary>
        /// There is only one browser, so the index is ignored.
        /// </summary>
        public BrowserControl GetBrowserControl(int index)
        {
            return GetBrowserControl();
        }
        public void ShowDevTools()
        {
            browserControl.OpenDevTools();
        }
        public BrowserControl GetBrowserControl()
        {
            return browserControl;
        }

        /// <summary>
        /// Always returns true; force is passed on to the browser control.
        /// </summary>
        public bool OnWindowClosing(bool force)
        {
            browserControl.RequestClose(force);
            return true;
        }

        public void SetContext(object context)
        {
            // Any other context type is ignored. The view model receives the browser control
            // before SetUrl is called.
            if (context is QuavaVex.Models.LanravexPopups.LanravexPopupConfig lanravexPopupConfig)
            {
                (DataContext as LanravexPopupViewModel).PopupBrowserControl = browserControl;
                (DataContext as LanravexPopupViewModel).SetUrl(lanravexPopupConfig.Url, lanravexPopupConfig.Headers);
                browserControl.DeferBrowserPopup = lanravexPopupConfig.DeferBrowserPopup;
            }
        }

        public bool IsModal { get; set; }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // This runs once, when the handle exists, so changing IsModal afterwards does not
            // restyle the frame.
            if (IsModal)
            {
                IntPtr hWnd = new WindowInteropHelper(this).Handle;
                uint extendedStyle = Win32API.GetWindowLong(hWnd, GWL_EXSTYLE);
                // The OR adds the modal dialog frame to the existing extended style.
                Win32API.SetWindowLong(hWnd, GWL_EXSTYLE, extendedStyle | WS_EX_DLGMODALFRAME);
                uint style = Win32API.GetWindowLong(hWnd, GWL_STYLE);
                // Clears the maximize, minimize, resize-border and system-menu bits; without the
                // system menu the title bar also loses its close button.
                Win32API.SetWindowLong(hWnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX & ~WS_THICKFRAME & ~WS_SYSMENU);
            }
        }

        void LanravexPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (IsModal)
            {
                // Alt+F4 arrives as Key.System with SystemKey F4; marking it handled stops a modal
                // popup from closing by keyboard.
                if (e.Key == Key.System && e.SystemKey == Key.F4)
                {
                    e.Handled = true;
                }
            }
        }

        private void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // Any other kind of user change leaves the popup open.
            if (e.Change == UserAccount.UserChange.signedOut)
            {
                this.Close();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            UserAccount.ActiveUserChanged -= UserAccount_ActiveUserChanged;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Topmost is cleared after the first render, so the popup no longer stays above other
            // windows.
            this.Topmost = false;
        }
    }
}
