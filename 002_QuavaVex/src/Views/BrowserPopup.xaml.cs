/*
 * Pop-out browser window with one BrowserControl and no tabs. A close requested by the page
 * removes its target and the window from BrowserInfoModel before closing, and every window close
 * publishes NotAPage as the current page. When the window becomes the active MDI child it
 * publishes its address, security state, title and favicon, and it focuses the browser on the
 * first activation only. Printing runs window.print() in the main frame; print preview is not
 * offered.
 */
using QuavaVex.Controls;
using QuavaVex.Events;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Models;
using QuavaVex.Util;
using static QuavaVex.Util.CommandData;

namespace QuavaVex.Views
{
    public partial class BrowserPopup : WindowWithPosition, ILanravexBrowser, IBrowserControlContainer, IDevTools, ICloseHandler, IBrowserNavigator, IView, ICanPrint, IActivateMdiChild
    {
        /// <summary>
        /// Cleared on the first activation, so the focus step in OnActiveChildChanged runs once per
        /// window.
        /// </summary>
        protected bool _firstActivation = true;
        public BrowserPopup()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Virtual so derived popups can change how an address is applied; GoHome goes through it
        /// as well.
        /// </summary>
        public virtual void SetUrl(string url)
        {
            this.browserControl.Address = url;
        }
        public bool OnContentRequestsClose(string targetName)
        {
            // The target is dropped before the browser entry, then the window closes.
            BrowserInfoModel.DropBrowserTarget(targetName);
            BrowserInfoModel.DropBrowser(this);
            this.Close();
            return true;
        }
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
            return this.browserControl;
        }

        public bool IsLoading()
        {
            return browserControl.ChromiumBrowser.IsLoading;
        }

        public bool SupportsTabs()
        {
            return false;
        }
        protected virtual bool OnPopupClosing(bool force)
        {
            browserControl.RequestClose(force);
            // Publishing NotAPage tells subscribers that no page is current once this popup
            // closes.
            GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(PageCurrentUrlInfo.NotAPage);
            return true;
        }
        public bool OnWindowClosing(bool force)
        {
            return OnPopupClosing(force);
        }

        /// <summary>
        /// No navigation happens here: newTab, inUrl and target are ignored, and -1 is always
        /// returned. Activate always brings this window forward, Default does so only when
        /// ActivateNewTab is on, and any other value leaves the window where it is.
        /// </summary>
        public int NavigateTo(bool newTab, string inUrl, string target = null, activateEnum activateTab = activateEnum.Default)
        {
            if (activateTab == activateEnum.Activate || (activateTab == activateEnum.Default && LANRAVEXBrowserSettings.Instance.ActivateNewTab))
            {
                WindowManager.Instance.ActivateWindow(this);
            }
            return -1;
        }
        public void GoHome()
        {
            this.SetUrl(LANRAVEXBrowserSettings.Instance.HomePage);
        }

        /// <summary>
        /// Occurs when another window is being activated.
        /// </summary>
        /// <param name="isActive">true if this window is being activated, false if this window is being deactivated</param>
        public virtual void OnActiveChildChanged(bool isActive)
        {
            if (isActive)
            {
                var dataContext = this.DataContext as BrowserInfoModel;
                // The icon stays empty when DataContext is not a BrowserInfoModel.
                var icon = "";
                if (dataContext != null)
                {
                    icon = dataContext.FavIconUrl;
                }
                GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(new PageCurrentUrlInfo(browserControl.CurrentAddress, browserControl.IsSecure(), browserControl.Title, icon));
                if (_firstActivation)
                {
                    _firstActivation = false;
                    // Focus is taken only if the browser does not already have it; later
                    // activations never move focus.
                    if(!browserControl.IsFocused)
                        browserControl.Focus();
                }
            }
        }
        public void OnAppActiveChanged(bool isAppActive, bool isActiveChild)
        {
        }

        public void PrintWindow()
        {
            // The task returned by EvaluateScriptAsync is not awaited, so script results and
            // failures are not observed.
            browserControl.ChromiumBrowser.GetBrowser().MainFrame.EvaluateScriptAsync("window.print();");
        }

        public void PrintPreview()
        {
        }

        /// <summary>
        /// Matches PrintPreview, which does nothing.
        /// </summary>
        public bool CanPreviewPrint { get { return false; } }
    }
}
