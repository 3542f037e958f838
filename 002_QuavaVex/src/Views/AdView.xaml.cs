/*
 * Passes this window's focus and close events on to its DataContext, if the DataContext implements
 * IAdViewEventHandler; otherwise the events are only logged. Activation, deactivation and the two
 * IActivateMdiChild callbacks all turn into one OnAdViewFocusChange(bool) call, and closing turns
 * into OnAdViewClosed. The window's own event handlers are attached in OnInitialized and detached
 * again when the window closes.
 */
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Util;
using NLog;
using System;
using System.Windows;

namespace QuavaVex.Views
{
    public class AdView : Window, IActivateMdiChild
    {
        /// <summary>
        /// Static, so every AdView instance writes to this one logger.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("AdView");

        public virtual void OnActiveChildChanged(bool isActive)
        {
            _logger.Debug("AdView::OnActiveChildChanged isActive={0}", isActive);
            (DataContext as ViewModels.IAdViewEventHandler)?.OnAdViewFocusChange(isActive);
        }

        /// <summary>
        /// The handler sees focus only when both the app and this child are active. For example,
        /// isAppActive true with isChildActive false gives false.
        /// </summary>
        public virtual void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            _logger.Debug("AdView::OnAppActiveChanged isActive={0}", (isAppActive && isChildActive));
            (DataContext as ViewModels.IAdViewEventHandler)?.OnAdViewFocusChange(isAppActive && isChildActive);
        }


        protected override void OnInitialized(EventArgs e)
        {
            _logger.Debug("AdView::OnInitialized");
            base.OnInitialized(e);
            // These are attached after base.OnInitialized. Because each handler uses a
            // null-conditional cast, a DataContext of another type gets no calls and causes no
            // error.
            Closed += AdView_Closed;
            Activated += AdView_Activated;
            Deactivated += AdView_Deactivated;
        }

        private void AdView_Deactivated(object sender, EventArgs e)
        {
            _logger.Debug("AdView::AdView_Deactivated");
            (DataContext as ViewModels.IAdViewEventHandler)?.OnAdViewFocusChange(false);
        }

        private void AdView_Activated(object sender, EventArgs e)
        {
            _logger.Debug("AdView::AdView_activated");
            (DataContext as ViewModels.IAdViewEventHandler)?.OnAdViewFocusChange(true);
        }

        private void AdView_Closed(object sender, EventArgs e)
        {
            _logger.Debug("AdView::AdView_Closed");
            (DataContext as ViewModels.IAdViewEventHandler)?.OnAdViewClosed();
            // Detaches all three handlers attached in OnInitialized, including this one.
            Activated -= AdView_Activated;
            Deactivated -= AdView_Deactivated;
            Closed -= AdView_Closed;
        }
    }
}
