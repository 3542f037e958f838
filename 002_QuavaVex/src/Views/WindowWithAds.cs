/*
 * Base window that owns one AdRefresher per ad context and reloads every initialized browser in
 * AdHosts each time the refresher raises RefreshAd. Activation callbacks from the MDI host are
 * passed to the refresher's FocusTrigger. Closing asks each live ad host to close, then unhooks
 * and disposes the refresher. A derived class must supply AdHosts and must call SetAdContext,
 * directly or through the two-argument constructor, before any refresh can happen.
 */
using System;
using System.ComponentModel;
using QuavaVex.Controls;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using CefSharp;

namespace QuavaVex.Views
{
    public abstract class WindowWithAds : WindowWithPosition, IActivateMdiChild
    {
        private string adContext;
        private AdRefresher adRefresher;
        public abstract System.Collections.Generic.IEnumerable<BrowserControl> AdHosts
        {
            get;
        }
        /// <summary>
        /// Read once per instance when the window is constructed; with no active account it
        /// defaults to true, and later account changes do not update it.
        /// </summary>
        private readonly bool _showAds = UserAccount.Active?.IsAdSupported ?? true;
        protected WindowWithAds()
        {
        }
        protected WindowWithAds(string adContext, int minMsecsForAutoRefresh = 30000) : this()
        {
            if (string.IsNullOrWhiteSpace(adContext))
            {
                throw new ArgumentException("adContext cannot be NULL or whitespace");
            }
            SetAdContext(adContext, minMsecsForAutoRefresh);
        }
        /// <summary>
        /// Until SetAdContext has run, adRefresher is null and activation changes are ignored.
        /// </summary>
        public virtual void OnActiveChildChanged(bool isActive)
        {
            if (adRefresher != null)
            {
                adRefresher.FocusTrigger(isActive);
            }
        }
        public virtual void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            if (adRefresher != null)
            {
                // The window counts as focused only when both the application and this child are
                // active; if either is false, the refresher is told it is unfocused.
                adRefresher.FocusTrigger(isAppActive && isChildActive);
            }
        }
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            this.Closing += new CancelEventHandler(this.WindowWithAds_Closing);
        }
        private void WindowWithAds_Closing(object sender, CancelEventArgs e)
        {
            if (AdHosts != null)
            {
                foreach (BrowserControl host in AdHosts)
                {
                    if (host.GetBrowser() != null)
                    {
                        // Hosts whose GetBrowser() returns null are skipped; the others are asked
                        // to close with true.
                        host.RequestClose(true);
                    }
                }
            }
            if (adRefresher != null)
            {
                // The handler is removed before disposal and the field is cleared, so later
                // activation callbacks do nothing.
                adRefresher.RefreshAd -= new EventHandler<string>(adRefresher_RefreshAd);
                adRefresher.Dispose();
                adRefresher = null;
            }
        }
        public void SetAdContext(string context, int minMsecsForAutoRefresh = 30000)
        {
            if (string.IsNullOrWhiteSpace(context))
            {
                throw new ArgumentException("context cannot be NULL or whitespace");
            }
            // Setting the same context again does nothing and keeps the existing refresher; a new
            // context creates a fresh AdRefresher with the given minimum interval, 30000 ms by
            // default.
            if (adContext != context)
            {
                adContext = context;
                if (!string.IsNullOrWhiteSpace(adContext))
                {
                    if (adRefresher != null)
                    {
                        // The previous refresher's handler is removed so it can no longer reload
                        // these hosts.
                        adRefresher.RefreshAd -= new EventHandler<string>(adRefresher_RefreshAd);
                    }
                    adRefresher = new AdRefresher(adContext, minMsecsForAutoRefresh);
                    adRefresher.RefreshAd += new EventHandler<string>(adRefresher_RefreshAd);
                }
            }
        }
        private void adRefresher_RefreshAd(object sender, string e)
        {
            if (AdHosts != null)
            {
                foreach (BrowserControl host in AdHosts)
                {
                    // Hosts whose Chromium browser is not yet initialized are skipped on this
                    // tick, not queued.
                    if (host != null && host.ChromiumBrowser != null && host.ChromiumBrowser.IsBrowserInitialized)
                    {
                        // Reload(true) ignores the cache, so each tick fetches the ad content
                        // again.
                        host.ChromiumBrowser.Reload(true);
                    }
                }
            }
        }
        public bool ShowAds => _showAds;
    }

}
