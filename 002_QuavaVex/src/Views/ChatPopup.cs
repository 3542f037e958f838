/*
 * Browser popup for the chat page. The constructor turns off favicon download, zoom, drop and
 * status text, turns on API logging and the chat auth bridge, and subscribes to active-user
 * changes. SetUrl loads the address with bearer-token and locale headers, and the popup closes
 * itself when the user signs out. Both the sign-out path and OnPopupClosing unsubscribe the
 * handler, so the static event stops holding a reference to this window.
 */
using System;
using QuavaVex.Models;
using System.Windows;
using QuavaVex.Properties;
using QuavaVex.Util;
using NLog;
using System.Threading;

namespace QuavaVex.Views
{
    class ChatPopup : BrowserPopup, IWindowListing
    {
        public ChatPopup()
            : base()
        {
            UserAccount.ActiveUserChanged += OnOnlineChange;
            this.browserControl.DownloadFavIcon = false;
            this.browserControl.AllowQuavaVexOpen = true;
            this.browserControl.CanShowStatusText = false;
            this.browserControl.AllowZooming = false;
            this.browserControl.ShowZoom = false;
            this.browserControl.UseZoomSetting = false;
            this.browserControl.AllowBrowserDrop = false;
            this.browserControl.CanShowStatusText = false;
            this.browserControl.ShowStatusText = false;
            this.browserControl.APILoggingEnabled = true;  // Enables API call logging
            this.browserControl.EnableChatAuthAPI();
        }

        public override void SetUrl(string url)
        {
            if (!String.IsNullOrWhiteSpace(UserAccount.Active.EncodedToken))
            {
                // Headers are added before Address is assigned; with a blank token neither headers
                // nor the address are set, so the current address is left unchanged.
                this.browserControl.AddHeader("Authorization", String.Format("Bearer {0}", UserAccount.Active.EncodedToken));
                this.browserControl.AddHeader("locale", Thread.CurrentThread.CurrentUICulture.Name);

                this.browserControl.Address = url;
            }
        }

        protected override bool OnPopupClosing(bool force)
        {
            this.browserControl.RequestClose(force);
            UserAccount.ActiveUserChanged -= OnOnlineChange;
            return true;
        }

        public void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // Only a signedOut change closes the popup; any other change kind leaves it open with
            // the token it loaded with.
            if (e.Change == UserAccount.UserChange.signedOut)
            {
                // The handler is removed before Close, and OnPopupClosing removes it again;
                // removing a handler that is already gone is a no-op for a C# event.
                UserAccount.ActiveUserChanged -= OnOnlineChange;
                this.Close();
            }
        }

        public override void OnActiveChildChanged(bool isActive)
        {
            // Focus is pushed into the browser only on the first activation; later activations
            // leave focus wherever the user put it.
            if (this._firstActivation)
            {
                this._firstActivation = false;
                if (!this.browserControl.IsFocused)
                {
                    this.browserControl.Focus();
                }
            }
        }

        /// <summary>
        /// Returns the display name (includes screenname)
        /// </summary>
        public string DisplayName
        {
            get { return string.Format(Properties.Resources.ChatWindowNameFormat, this.Title); }
        }


    }
}
