/*
 * A FocusHandler variant that, once the base OnGotFocus path has checked that the window is
 * active, focuses the browser control directly through WPF, both logically and for the keyboard.
 * It also lets the browser's first focus request through unconditionally.
 */
using System.Windows.Controls;
using System.Windows.Input;

using CefSharp;

namespace QuavaVex.Controls.BrowserControlSupport
{
    public class ExtendedBrowserFocusHandler : FocusHandler
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("ExtendedBrowserFocusHandler");
        private bool initialFocus = true;

        public ExtendedBrowserFocusHandler(BrowserControl ctrl)
            : base(ctrl)
        {
        }

        public override void FocusElementFromOnGotFocus()
        {
            _logger.Info("Focusing - ExtendedBrowserFocusHandler.OnGotFocus. ID: {0}", _ctrl.GetLoggerId());

            _ctrl.Focus();
            System.Windows.Input.Keyboard.Focus(_ctrl);

        }

        public override bool OnSetFocus(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
        {
            // CefSharp treats false as allowing focus. The first request therefore skips the base
            // checks, which return true to cancel focus when the control is gone or refuses it.
            if (this.initialFocus)
            {
                this.initialFocus = false;
                return false;
            }

            return base.OnSetFocus(chromiumWebBrowser, browser, source);
        }
    }
}
