using System;
using System.Windows;
using System.Windows.Input;

using CefSharp;

using NLog;

namespace QuavaVex.Controls.BrowserControlSupport
{
    public class FocusHandler : CefSharp.WinForms.Internals.DefaultFocusHandler
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("FocusHandler");

        protected BrowserControl _ctrl;

        public bool AllowTabNavigationToExit
        {
            get;
            set;
        }

        protected object syncObject = new object();

        public FocusHandler(BrowserControl ctrl)
        {
            // default this to true, but can override it
            this.AllowTabNavigationToExit = true;

            lock (this.syncObject)
            {
                _ctrl = ctrl;
            }
        }

        public void Done()
        {
            lock (this.syncObject)
            {
                _ctrl = null;
            }
        }

        public virtual void FocusElementFromOnGotFocus()
        {
            FocusManager.SetFocusedElement(_ctrl, _ctrl.InteropWrapper);
        }

        public override void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            lock (this.syncObject)
            {
                if (_ctrl != null)
                {
                    _ctrl.UiThreadRunAsync(delegate
                    {
                        if (_ctrl != null)
                        {
                            // only set the focus if the *window* is active -- but we *do* need to change focus from one browser
                            // to another (if present) in this window. (see below for more info)
                            Window w = Window.GetWindow(_ctrl);
                            if (Util.WindowManager.Instance.IsActiveWindow(w))
                            {
                                // may properly manage internal browser state
                                base.OnGotFocus(chromiumWebBrowser, browser);

                                this.FocusElementFromOnGotFocus();
                            }
                        }
                    }, System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }
        }

        public override Boolean OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
        {
            bool setfocus = false;

            lock (this.syncObject)
            {
                setfocus = (_ctrl == null || !_ctrl.InternalAllowSetFocusTest() || base.OnSetFocus(chromiumWebBrowser, browser, source));
            }

            return setfocus;

        }

        public override void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, Boolean next)
        {
            lock (this.syncObject)
            {
                if (_ctrl != null)
                {
                    _ctrl.UiThreadRunAsync(delegate
                    {
                        if (_ctrl != null)
                        {
                            if (!this.AllowTabNavigationToExit)
                            {
                                // when we don't want to allow tab (as opposed to shift+tab) to exit
                                // this control, then we move focus to the host control.  this will
                                // have the effect of making focus cycle within the host control.
                                if (next)
                                {
                                    _ctrl.winFormsHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                                }
                                else
                                {
                                    _ctrl.winFormsHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.Last));
                                }
                            }
                            else
                            {
                                _ctrl.winFormsHost.MoveFocus(new TraversalRequest(next ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous));
                            }
                        }
                    }, System.Windows.Threading.DispatcherPriority.DataBind);
                }
            }
        }
    }
}
