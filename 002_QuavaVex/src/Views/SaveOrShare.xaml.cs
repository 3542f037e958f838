/*
 * Popup window hosting an embedded browser for saving or sharing a page. Its view model receives
 * the browser, exposes a share object to page scripts, and gets a callback that opens the
 * add-to-favorites menu. The window listens for a global pop-up-allowed event and closes itself
 * shortly after when the event names its own browser. OnClosing removes that subscription and the
 * navigation handler. Size goes through WindowManager from a WindowPosition filled by
 * AdjustPosition, either a tall layout or a short fixed one whose height depends on how many
 * social shares are disabled.
 */
using System;
using System.Windows.Controls;
using QuavaVex.Controls;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using System.Threading.Tasks;
using System.ComponentModel;
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    public partial class SaveOrShare : WindowWithPosition
    {
        /// <summary>
        /// Kept so the same subscription can be removed when the window closes.
        /// </summary>
        SubscriptionToken _popUpEventToken;
        /// <summary>
        /// Last size mode applied; it starts false, so a first small-mode request without force
        /// moves nothing.
        /// </summary>
        bool _windowWasLarge;

        private async Task StartClose()
        {
            // Waits 100 ms, then hands Close to StartOnUiThread.
            await Task.Delay(100);
            this.StartOnUiThread(new Action(delegate ()
            {
                Close();
            }), false);
        }

        public SaveOrShare()
        {
            InitializeComponent();
            // The view model gets this window's hash code, the browser, and OpenSaveToFavorites as
            // a callback for showing the favorites menu.
            SaveOrShareViewModel vm = new SaveOrShareViewModel(this.GetHashCode(), SaveOrShareBrowser, OpenSaveToFavorites);
            SaveOrShareBrowser.LimitAddressChange += vm.DisallowNavigation;
            // Page scripts reach the view model's share API under this name.
            SaveOrShareBrowser.RegisterJsObject("LanravexShareApi", vm.shareApi);

            this.DataContext = vm;
            _popUpEventToken = GlobalEventHandler.Instance.GetEvent<PopUpAllowedEvent>().Subscribe((BrowserPopUpAllowedInfo info) =>
            {
                // Only events for this window's own browser close it; pop-up events from other
                // browsers are ignored.
                if (SaveOrShareBrowser.GetLoggerId() == info.BrowserLoggerId)
                {
                    StartClose();
                }
            });
        }

        public void OpenSaveToFavorites()
        {
            SaveOrShareViewModel vm = this.DataContext as SaveOrShareViewModel;
            if (vm != null)
            {
                // Nothing is shown when there is no view model or the browser has no context menu.
                ContextMenu cm = SaveOrShareBrowser.ContextMenu;
                if (cm != null)
                {
                    // The menu is rebuilt with the favorites commands on every call, then opened
                    // at the mouse pointer over the browser.
                    ContextMenuHandler.BuildMenuForAddFavorite(cm, vm.SaveToFavoriteFolderCommand, vm.CreateFavoriteFolderCommand, true);
                    cm.PlacementTarget = SaveOrShareBrowser;
                    cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                    cm.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Fills pos in place; a null pos is left alone.
        /// </summary>
        public static void AdjustPosition(bool large, WindowPosition pos)
        {
            if (pos != null)
            {
                if (large)
                {
                    pos.width = 645;
                    // Large mode uses a fractional height of 0.6 together with a 600 minimum
                    // opening height.
                    pos.height = 0.6; // 60%
                    pos.minOpenHeight = 600;
                }
                else
                {
                    pos.width = 645;
                    pos.height = 190;

                    // Counts space-separated names, ignoring extra spaces. "a b c" gives 3, so
                    // height is 190+38=228; exactly 5 keeps 190; 0, 1 or 6 and more give 266.
                    int disabledCount = LANRAVEXBrowserSettings.Instance.DisabledSocialShares.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    if(disabledCount >= 2 && disabledCount <= 4)
                    {
                        pos.height += 38;
                    }
                    else if (disabledCount != 5)
                    {
                        pos.height += 76;
                    }
                }
            }
        }

        public void SetWindowPosition(bool large, bool force = false, WindowPosition pos = null)
        {
            if (pos == null)
            {
                // Without an explicit position, the window moves only on a mode change or when
                // forced; an explicit pos is applied unconditionally.
                if (force || _windowWasLarge != large)
                {
                    _windowWasLarge = large;
                    pos = new WindowPosition();
                    AdjustPosition(large, pos);
                    WindowManager.Instance.MoveWindow(this, pos);
                }
            }
            else
            {
                WindowManager.Instance.MoveWindow(this, pos);
            }
        }

        public void ForceLoadUrl(string SaveOrSharePage)
        {
            SaveOrShareBrowser.Load(SaveOrSharePage);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            SaveOrShareViewModel vm = this.DataContext as SaveOrShareViewModel;
            if (vm != null)
            {
                // The handler is detached and the event unsubscribed before base.OnClosing, so
                // neither calls back into this window afterwards.
                SaveOrShareBrowser.LimitAddressChange -= vm.DisallowNavigation;
            }

            GlobalEventHandler.Instance.GetEvent<PopUpAllowedEvent>().Unsubscribe(_popUpEventToken);

            base.OnClosing(e);
        }
    }
}
