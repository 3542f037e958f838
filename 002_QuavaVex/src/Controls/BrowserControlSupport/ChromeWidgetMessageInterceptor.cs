using System;
using System.Windows.Forms;

namespace QuavaVex.Controls.BrowserControlSupport
{
    /// <summary>
    /// Subclasses a Chrome widget window and hands each message to an action; the window then
    /// handles the message unless consume is set. The subclass ends when the browser's handle goes.
    /// </summary>
    internal class ChromeWidgetMessageInterceptor : NativeWindow
    {
        private readonly Action<Message> _forwardAction;
        private readonly bool _consume;

        public ChromeWidgetMessageInterceptor(Control browser, IntPtr chromeWidgetHandle, Action<Message> forwardAction, bool consume)
        {
            _forwardAction = forwardAction;
            _consume = consume;
            AssignHandle(chromeWidgetHandle);
            browser.HandleDestroyed += (sender, e) => ReleaseHandle();
        }

        protected override void WndProc(ref Message m)
        {
            _forwardAction?.Invoke(m);
            if (!_consume)
            {
                base.WndProc(ref m);
            }
        }
    }
}
