/*
 * Handles the Chromium browser callbacks for this control and turns them into UI updates,
 * credential autofill and zoom changes. OnFrameLoadStart marks the main frame not ready, hides a
 * stale multi-account notification, applies the stored zoom and may focus the browser.
 * OnFrameLoadEnd does one of two things. For a 5xx error page it runs a search instead. For a
 * normal load it binds the page-side API objects, may add a script that watches login forms, and
 * fills saved credentials for the frame's domain. For a new main-frame address, it then sets
 * IsReady and publishes a PageNavigationEvent. Fullscreen moves the browser between its parent and
 * a borderless form held in shared fields, and zoom converts between percentages and Chromium
 * levels with base 1.2.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Practices.Prism.Commands;
using QuavaVex.Models;
using System.Windows;
using QuavaVex.Events;
using QuavaVex.Util;
using QuavaVex.Properties;
using NLog;
using System.Data.Linq;
using QuavaVex.ExtensionMethods;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Runtime.InteropServices;
using MenuItem = System.Windows.Controls.MenuItem;

namespace QuavaVex.Controls
{
    public partial class BrowserControl : System.Windows.Controls.UserControl, IKeyboardHandler, INotifyPropertyChanged, ILifeSpanHandler, IContextMenuHandler, IRequestHandler, IDisplayHandler, IDragHandler, IJsDialogHandler, ILoadHandler, IResourceRequestHandler, IMediaAccessHandler
    {
        #region Frame Loading Events
        /// <summary>
        /// Runs for every frame that finishes loading, not only the main frame. Because of this,
        /// each step that touches the page as a whole is gated on isMainFrame, while the credential
        /// lookup below runs for any frame.
        /// </summary>
        public void OnFrameLoadEnd(IWebBrowser sender, FrameLoadEndEventArgs e)
        {
            // Stays false when the frame is disposed or invalid, so a dead frame skips every
            // main-frame-only step below.
            bool isMainFrame = false;
            if (!e.Frame.IsDisposed && e.Frame.IsValid)
            {
                isMainFrame = e.Frame.IsMain;
            }
            

            // Only main-frame server errors 500 through 505, other than 503, with a non-blank URL
            // are turned into a search. For example, 502 searches, 503 is only logged below, and
            // 404 falls through to the normal path.
            if (isMainFrame && (500 <= e.HttpStatusCode && e.HttpStatusCode <= 505) && (503 != e.HttpStatusCode) && !string.IsNullOrWhiteSpace(e.Frame.Url))
            {
                string searchTerm = e.Frame.Url;
                if (Uri.TryCreate(e.Frame.Url, UriKind.Absolute, out Uri result))
                {
                    searchTerm = $"{result.Host}{result.PathAndQuery}{result.Fragment}";
                }
                // The search replaces the error page, but OnMainFrameLoadEnded still runs so
                // listeners see the load end. The return then skips the bindings, the credential
                // fill and the ready/navigation publishing.
                CommandHandler.SearchForTerm(searchTerm, SearchHandler.SearchInvocationType.RedirectOnMistype);
                OnMainFrameLoadEnded();

                return;
            }
            // A 503 is logged by host only; the load then continues down the normal path.
            if (503 == e.HttpStatusCode)
            {
                if (Uri.TryCreate(e.Frame.Url, UriKind.Absolute, out Uri result))
                {
                    _logger.Error("Received a 503 Http Error for {0}", result.Host);
                }
                else
                {
                    _logger.Error("Received a 503 Http Error for an unknown host");
                }
            }

            // With no browser the rest of the method is skipped, including the _loadedUrl update,
            // so the same address is treated as new on a later load end.
            var browser = GetBrowser();
            if (browser != null)
            {
                // wrap in try catch in case this frame is disposed between the condition check and executing the script
                try
                {
                    // The blank-URL diagnostic is logged only for main frames whose logger id
                    // starts with "emailView".
                    if (isMainFrame && GetLoggerId()?.StartsWith("emailView") == true)
                    {
                        _logger.Warn("Browser - OnFrameLoadEnd Url is blank: {0}. ID: {1}", e == null || e.Url.UrlIsEmptyOrBlank(), GetLoggerId());
                    }

                    if (isMainFrame)
                    {
                        OnMainFrameLoadEnded();

                        // Paired with the apiFinished() call each injected script below makes on
                        // LanravexAPIWindow once its binding completes.
                        apiWindow.apiCalled();
                        if (!_apiNeeded)
                        {
                            // Without _apiNeeded the object is bound only to signal apiFinished;
                            // none of its members are copied onto window.
                            browser.MainFrame.ExecuteJavaScriptAsync(@"(async function (){await CefSharp.BindObjectAsync(""LanravexAPIWindow"", ""LanravexAPIWindow""); if (LanravexAPIWindow) {LanravexAPIWindow.apiFinished();}})();",
                                FakeWebPage);
                        }
                        else
                        {
                            // Copies every own property of LanravexAPIWindow onto window so page
                            // code can call them as globals. When notifications and both
                            // password-saving settings are on, a second script is appended. Every
                            // 1000 ms it scans all forms. For each password input it takes the
                            // last text, email or untyped input before it as the name field. It
                            // wraps both fields' onchange so values reach fieldDataUpdate and any
                            // existing handler is still called. It records each form's path in
                            // usedFormXPaths so no form is hooked twice, and stops its timer once
                            // getShuttingDown() returns true.
                            browser.MainFrame.ExecuteJavaScriptAsync(
                                @"(async function (){ await CefSharp.BindObjectAsync(""LanravexAPIWindow"", ""LanravexAPIWindow""); if (LanravexAPIWindow) {var props = Object.getOwnPropertyNames(LanravexAPIWindow); for (var i=0; i<props.length; i++) window[props[i]] = LanravexAPIWindow[props[i]]; LanravexAPIWindow.apiFinished();}})();" +
                                ((_showNotifications && QuavaVex.Models.LANRAVEXBrowserSettings.Instance.SaveWebPasswordsEnabled && QuavaVex.Models.LANRAVEXBrowserSettings.Instance.SaveWebPasswords) ?
                                    #region find Pw and Name
@"
(async function() {
function elementXPath(element, elementTypeIndex, ancestorXPath)
{
    if (!ancestorXPath) ancestorXPath = '';

    return (element.id) ? 'id(""' + element.id + '"")' : ancestorXPath + '//' + element.tagName + '[' + elementTypeIndex + ']';
}

function attachToPwAndName(form, formPath, pwElement, pwIndex, nameElement, nameIndex)
{
    if (nameElement)
    {
        var namePath = elementXPath(nameElement, nameIndex, formPath);
        var nameCurrentOnChange = nameElement.onchange;
        if (LanravexAPIWindow)
        {            
            LanravexAPIWindow.apiCalled();
            nameElement.onchange = function(event) {LanravexAPIWindow.fieldDataUpdate(formPath, 'name', namePath, nameElement.value); if (nameCurrentOnChange) nameCurrentOnChange(event);};
            LanravexAPIWindow.fieldDataUpdate(formPath, 'name', namePath, nameElement.value);    // The field may be pre-filled.
            LanravexAPIWindow.apiFinished();
        }
    }

    var pwPath = elementXPath(pwElement, pwIndex, formPath);
    var pwCurrentOnChange = pwElement.onchange;
    if (LanravexAPIWindow)
    {            
        LanravexAPIWindow.apiCalled();
        pwElement.onchange = function(event) {LanravexAPIWindow.fieldDataUpdate(formPath, 'password', pwPath, pwElement.value); if (pwCurrentOnChange) pwCurrentOnChange(event);};
        LanravexAPIWindow.fieldDataUpdate(formPath, 'password', pwPath, pwElement.value);   // The field may be pre-filled.
        LanravexAPIWindow.apiFinished();
    }
}

var usedFormXPaths = '';
var findPwAndNameIntervalId = 0;

async function findPwAndName()
{
    if (LanravexAPIWindow)
    {
        if(LanravexAPIWindow.getShuttingDown())
        {
            clearInterval(findPwAndNameIntervalId);
            return;
        }
    
        var forms = document.getElementsByTagName('form');
        for (var formIndex=0; formIndex<forms.length; formIndex++) {
            var form = forms[formIndex];
            var nameElement = null;
            var nameIndex = null;
            var inputItems = form.getElementsByTagName('input');
            for (var inputIndex=0; inputIndex<inputItems.length; inputIndex++) {
                var inputItem = inputItems[inputIndex];
                if ('text' == inputItem.type || 'email' == inputItem.type || !inputItem.type) {
                    nameElement = inputItem;
                    nameIndex = inputIndex;
                }
                else if ('password' == inputItem.type)
                {
                    pwIndex = inputItem;

                    var formPath = elementXPath(form, formIndex);
                    
                    if (-1 == usedFormXPaths.indexOf(formPath))
                    {
                        attachToPwAndName(form, formPath, inputItem, inputIndex, nameElement, nameIndex);
                        usedFormXPaths += '\n' + formPath;
                    }
                }
            }
        }
    }
}

await CefSharp.BindObjectAsync(""LanravexAPIWindow"", ""LanravexAPIWindow"");

findPwAndName();
findPwAndNameIntervalId = setInterval(findPwAndName, 1000);
})();
"
                                    #endregion
                                    :
                                    ""), FakeWebPage);
                        }
                        // Exposes the authentication object as window.desktop.authentication,
                        // creating window.desktop first when the page has none.
                        browser.MainFrame.ExecuteJavaScriptAsync(@"(async function (){await CefSharp.BindObjectAsync(""Desktop_AuthenticationAPI"", ""Desktop_AuthenticationAPI""); if (Desktop_AuthenticationAPI) { if (!window.desktop) { window.desktop = {}; } window.desktop.authentication = Desktop_AuthenticationAPI; }})();", FakeWebPage);
                        // LanravexCertAPI and cyvinix are only bound under their own names;
                        // nothing is copied onto window for them.
                        browser.MainFrame.ExecuteJavaScriptAsync(@"(async function (){await CefSharp.BindObjectAsync(""LanravexCertAPI"", ""LanravexCertAPI""); })();", FakeWebPage);
                        browser.MainFrame.ExecuteJavaScriptAsync(@"(async function (){await CefSharp.BindObjectAsync(""cyvinix"", ""cyvinix""); })();", FakeWebPage);
                    }

                    // Empty when the frame, its URL or a domain match is missing; an empty domain
                    // skips the credential lookup.
                    string domain = e?.Frame?.Url?.FindDomainMatch() ?? "";
                    _logger.Info("Password lookup - pre-check Domain: {0}  FrameID: {1}", domain, e?.Frame?.Identifier ?? 0);
                    // Same three settings as the form-watching script, plus _apiNeeded, so
                    // autofill only happens where that script was allowed.
                    if (_showNotifications && QuavaVex.Models.LANRAVEXBrowserSettings.Instance.SaveWebPasswordsEnabled && QuavaVex.Models.LANRAVEXBrowserSettings.Instance.SaveWebPasswords && _apiNeeded)
                    {
                        string username = string.Empty;
                        string password = string.Empty;
                        if (!string.IsNullOrEmpty(domain))
                        {
                            #region Get Username and Password
                            _logger.Info("Password lookup - testing Domain: {0}  FrameID: {1}", domain, e?.Frame?.Identifier ?? 0);
                            // username and password are captured by the lambda and set inside it.
                            // The first stored entry is used unless the domain is excluded. The
                            // multi-identity preparation depends only on the count. For example,
                            // three entries for a non-excluded domain fill from entry 0 and also
                            // call MimPrepForOpening; a single entry only fills.
                            Database.Instance.WithUserContext(context =>
                            {
                                List<WebIdAndPassword> available = WebIdAndPassword.AllCurrentForDomain(domain, context);

                                if (available?.Any() == true && !ExcludedDomain.IsExcluded(domain, context))
                                {
                                    username = available[0].Id ?? "";
                                    password = available[0].WebPassword ?? "";
                                }

                                if (1 < (available?.Count ?? 0))
                                {
                                    _logger.Info("Password lookup - show MultiIdentity UI FrameID: {0}", e?.Frame?.Identifier ?? 0);

                                    MimPrepForOpening(available, e?.Frame, domain, username, password);
                                }
                            });
                            #endregion

                            // Automatically inject the first set of credentials into the page.
                            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                            {
                                // Filling needs both a name and a password; an entry with either
                                // value empty leaves the page untouched.
                                InjectUsernameAndPassword(e.Frame, username, password, false);
                            }
                        }
                    }

                    // The custom script runs after the API bindings have been queued, and only in
                    // the main frame.
                    if (isMainFrame && !string.IsNullOrWhiteSpace(_injectScript))
                    {
                        browser.MainFrame.ExecuteJavaScriptAsync(_injectScript);
                    }
                }
                catch (ObjectDisposedException) { }

                // Repeated main-frame load ends for an address already recorded in _loadedUrl
                // publish nothing.
                if (isMainFrame && _loadedUrl != _browser.Address)
                {
                    // Recorded before the callback runs, so a second load end for the same address
                    // arriving meanwhile is ignored.
                    _loadedUrl = _browser.Address;

                    // The callback sets IsReady, raises OnReadyEvent, and then builds navigation
                    // data. It publishes that data only when navigation is allowed and this
                    // window's browser is active.
                    RefreshBrowserHostAndStart(() =>
                    {
                        IsReady = true;
                        RaiseEvent(new RoutedEventArgs(OnReadyEvent));

                        PageNavigationData tmp = null;
                        // The lock serialises OnPageLoaded against other users of _navData;
                        // publishing happens outside it.
                        lock (_navData)
                        {
                            if (_navData != null && !browser.IsDisposed)
                            {
                                // A disposed browser yields no navigation data, so nothing is
                                // published for it.
                                tmp = _navData.OnPageLoaded(_browser.Address, browser.Identifier, Title, _browser.IsLoading, IsSecure(), CanNavigate);
                            }
                        }
                        if (tmp != null)
                        {
                            Window parentWindow = Window.GetWindow(this);
                            if (CanNavigate && WindowManager.Instance.BrowserIsActive(parentWindow))
                            {
                                // Determine if we are the current active browser.
                                if (parentWindow != null)
                                {
                                    // IsActive stays at whatever OnPageLoaded set when there is no
                                    // parent window.
                                    tmp.IsActive = IsActiveBrowser(parentWindow);
                                }
                                GlobalEventHandler.Instance.GetEvent<PageNavigationEvent>().Publish(tmp);
                            }
                        }
                    }, "OnFrameLoadEnd");
                }
            }
        }

        /// <summary>
        /// True when the parent window exists and is either hidden, or this control is visible and
        /// the parent is the active window. For example, a hidden parent always counts as active.
        /// </summary>
        private bool IsActiveBrowser(Window parentWindow)
        {
            return parentWindow != null && (!parentWindow.IsVisible || (IsVisible && WindowManager.Instance.IsActiveWindow(parentWindow)));
        }

        /// <summary>
        /// Attaches the widget message interceptor on the UI thread until the attach flag is set.
        /// Main-frame status, URL, domain and frame id are read here, before BeginInvoke, so the
        /// queued work uses the values from when the load started.
        /// </summary>
        public void OnFrameLoadStart(IWebBrowser sender, FrameLoadStartEventArgs e)
        {
            if (!_AttachChromeWidgetMessageInterceptorCalled)
            {
                this.StartOnUiThread(() => AttachChromeWidgetMessageInterceptor());
            }

            bool isMainFrame = false;
            if (!e.Frame.IsDisposed && e.Frame.IsValid)
            {
                isMainFrame = e.Frame.IsMain;
            }
            string targetUrl = e?.Frame?.Url ?? "";
            string domain = targetUrl.FindDomainMatch() ?? "";
            long frameId = e?.Frame?.Identifier ?? 0;
            // Queued on the WPF dispatcher; any exception in this block is only logged, so focus
            // and zoom may be left unapplied.
            Dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (isMainFrame)
                    {
                        UpdateUrlBarIfAppropriate(targetUrl);
                    }

                    // The multi-account notification is hidden only when
                    // BrowserNotificationShouldClose agrees for this frame and domain and that
                    // notification is the one showing; otherwise the log records why it stayed.
                    if (BrowserNotificationShouldClose(frameId, domain) && BrowserNotificationControl.NotificationType.MultipleAccounts == notificationBar.CurrentNotificationType)
                    {
                        _logger.Info("Password lookup - hide MultiIdentity UI FrameID: {0}", frameId);
                        BrowserNotificationReset();
                        UiThreadRunAsync(() =>
                        {
                            notificationBar.CurrentNotificationType = BrowserNotificationControl.NotificationType.None;
                        });
                    }
                    else
                    {
                        _logger.Info("Password lookup - do not hide MultiIdentity UI FrameID: {0}  Multi-Login is displayed: {1}", frameId, BrowserNotificationControl.NotificationType.MultipleAccounts == notificationBar.CurrentNotificationType);
                    }

                    // A sender that is not a ChromiumWebBrowser throws here and ends up in the
                    // catch below.
                    var ourBrowser = (ChromiumWebBrowser)sender;

                    if (ourBrowser != null && ourBrowser.IsBrowserInitialized)
                    {
                        if (isMainFrame)
                        {
                            // The main frame stays not ready until the callback started in
                            // OnFrameLoadEnd sets IsReady again.
                            IsReady = false;
                        }

                        // Signed-out users always get 100. Signed-in users get the mailbox default
                        // when UseMailZoomSetting is set, otherwise the browser zoom setting.
                        long zoomLevel = 100;
                        if (UserAccount.Active.IsSignedIn)
                        {
                            if (UseMailZoomSetting)
                            {
                                zoomLevel = MailSettings.Instance.MailboxDefaultZoom;
                            }
                            else
                            {
                                zoomLevel = LANRAVEXBrowserSettings.Instance.BrowserZoom;
                            }
                        }

                        if (isMainFrame)
                        {
                            // Zoom is applied only to the main frame and only for controls using a
                            // zoom setting. For example, 125 becomes level log1.2(1.25), about
                            // 1.224.
                            if (UseZoomSetting || UseMailZoomSetting)
                            {
                                ourBrowser.SetZoomLevel(GetZoomLevelFromPercentage(zoomLevel));
                                // The toolbar text is updated only where a zoom display is shown.
                                if (ShowZoom)
                                {
                                    // Show the initial zoom in the toolbar.
                                    currentZoomDisplay.Text = zoomLevel.ToString() + "%";
                                }
                            }
                        }

                        (DataContext as IBrowserLoadHandler)?.OnFrameLoadStart(isMainFrame, e.Url);

                        // Focus is considered only for a real main-frame URL, not FakeWebPage, and
                        // only when InternalAllowSetFocusTest allows it.
                        if (isMainFrame && e.Url != null && FakeWebPage != e.Url && InternalAllowSetFocusTest())
                        {
                            // Focus on this browser after new contents load if it is 'active'
                            if (this.IsFocused && winFormsHost.IsVisible && WindowManager.Instance.IsActiveWindow(Window.GetWindow(this)) && WindowManager.Instance.IsApplicationActive)
                            {
                                // Focus moves only if this control already has focus, its host is
                                // visible, its window is active and the application is active.
                                _logger.Info("Focusing - at the end of OnFrameLoadStart.  Browser Is Blank: {0}. ID: {1}", e == null || e.Url.UrlIsEmptyOrBlank(), GetLoggerId());
                                ourBrowser.Focus();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "OnFrameLoadStart had an exception, the focus will not move to browser ID: {0}", GetLoggerId());
                }
            }));
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Marshals to the UI thread and sets both the control's Title and, when the DataContext
        /// supports it, the IBrowserInfo title.
        /// </summary>
        private void Browser_TitleChanged(object sender, TitleChangedEventArgs e)
        {
            UiThreadRunAsync(() =>
            {
                Title = e.Title;
                var info = DataContext as IBrowserInfo;
                if (info != null)
                {
                    info.Title = e.Title;
                }
            });
        }
        #endregion

        #region Context Menu
        /// <summary>
        /// Appends the given entries at the top level of browserContextMenu.
        /// </summary>
        private void AddTabItems(BrowserContextMenuList menuInfo)
        {
            AddMenuItems(browserContextMenu.Items, menuInfo);
        }

        /// <summary>
        /// Maps entries that carry no command and a known name to a localized item bound to this
        /// control's own command. An entry with its own command, or an unknown name, gives null so
        /// the caller builds a plain item.
        /// </summary>
        private MenuItem GetBuiltInContextMenuItem(Tuple<string, ICommand, BrowserContextMenuList> item)
        {
            if (item != null && item.Item2 == null)
            {
                switch (item.Item1)
                {
                    case "Copy":
                        return new MenuItem { Header = Properties.Resources.CopyCommand, Command = CopyCommand };

                    case "Cut":
                        return new MenuItem { Header = Properties.Resources.CutCommand, Command = CutCommand };

                    case "Delete":
                        return new MenuItem { Header = Properties.Resources.DeleteCommand, Command = SendDeleteKeyCommand };

                    case "Paste":
                        return new MenuItem { Header = Properties.Resources.PasteCommand, Command = PasteCommand };

                    case "SelectAll":
                        return new MenuItem { Header = Properties.Resources.SelectAllCommand, Command = new DelegateCommand(() => 
                        {
                            // Without this delay the click doesn't fire in time to get the selection.
                            System.Threading.Thread.Sleep(1);
                            Browser.SelectAll();
                        })};

                    case "Undo":
                        return new MenuItem { Header = Properties.Resources.UndoCommand, Command = UndoCommand };

                    case "Redo":
                        return new MenuItem { Header = Properties.Resources.RedoCommand, Command = RedoCommand };
                }
            }
            return null;
        }

        /// <summary>
        /// A blank label adds nothing and returns null; otherwise the item goes to the top level of
        /// browserContextMenu.
        /// </summary>
        private MenuItem AddMenuItem(string label, ICommand command, bool enabled = true)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return null;
            }

            MenuItem mi = new MenuItem();
            mi.Header = label;
            mi.Command = command;
            mi.IsEnabled = enabled;
            browserContextMenu.Items.Add(mi);

            return mi;
        }

        /// <summary>
        /// Builds items recursively: "-" becomes a separator, and Item3 becomes a submenu under the
        /// item just added. For example, ("Edit", null, [("Copy", null, null), ("-", ...),
        /// ("Custom", cmd, null)]) gives an "Edit" item with no command holding the built-in Copy,
        /// a separator and Custom.
        /// </summary>
        private void AddMenuItems(ItemCollection parent, BrowserContextMenuList subMenu)
        {
            if (parent == null || subMenu == null) { return; }

            foreach (var info in subMenu)
            {
                if ("-" == info.Item1)
                {
                    parent.Add(new Separator());
                }
                else
                {
                    var child = GetBuiltInContextMenuItem(info) ?? new MenuItem { Header = info.Item1, Command = info.Item2 };
                    parent.Add(child);
                    if (info.Item3 != null)
                    {
                        AddMenuItems(child.Items, info.Item3);
                    }
                }
            }
        }
        #endregion Context Menu

        #region OldStuff
        /// <summary>
        /// On unload, drops this browser from the window-creation lookup under its lock and stops
        /// listening for reload requests. Errors are only logged.
        /// </summary>
        private void browser_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Remove the _browser reference from the _windowCreationLookup
                if (_browser != null)
                {
                    lock (_windowCreationLookupLock)
                    {
                        _windowCreationLookup.Remove(_browser);
                    }
                }

                // Remove event registrations
                var reloadRequestor = DataContext as IReloadRequestor;
                if (reloadRequestor != null)
                {
                    reloadRequestor.OnMustReload -= Reload;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void browser_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Don't display context menu at all. Our basic context menu replaces the chromium one.
            browserContextMenu.Items.Clear();
            // Marking the event handled stops WPF opening its own menu; the items are cleared so
            // nothing stale remains.
            browserContextMenu.IsOpen = false;
            e.Handled = true;
        }

        private void browser_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            // Clearing on close means every opening starts from an empty menu.
            browserContextMenu.Items.Clear();
        }

        #endregion OldStuff

        #region IRequestHandler

        /// <summary>
        /// A LimitAddressChange delegate that returns true blocks the URL-bar and IBrowserInfo
        /// update; a missing delegate or a false result lets it through.
        /// </summary>
        public void OnAddressChanged(IWebBrowser browserControl, AddressChangedEventArgs addressChangedArgs)
        {
            if (LimitAddressChange?.Invoke(addressChangedArgs.Address) != true)
            {
                UiThreadRunAsync(() =>
                {
                    UpdateUrlBarIfAppropriate(addressChangedArgs.Address);
                    var info = DataContext as IBrowserInfo;
                    if (info != null)
                    {
                        info.Address = addressChangedArgs.Address;
                    }
                });
            }
        }

        /// <summary>
        /// Returns false, leaving cursor changes to CefSharp's default handling.
        /// </summary>
        public bool OnCursorChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr cursor, CefSharp.Enums.CursorType type, CefSharp.Structs.CursorInfo customCursorInfo)
        {
            return false;
        }
        #endregion

        #region IDisplayHandler

        /// <summary>
        /// Does nothing; within this file Title is only set by Browser_TitleChanged.
        /// </summary>
        public void OnTitleChanged(IWebBrowser browserControl, TitleChangedEventArgs titleChangedArgs)
        {
        }

        /// <summary>
        /// Starts UpdateFavIcon on the UI thread without awaiting it; its failures are caught and
        /// logged inside UpdateFavIcon.
        /// </summary>
        public void OnFaviconUrlChange(IWebBrowser browserControl, IBrowser browser, IList<string> urls)
        {
            this.StartOnUiThread(() =>
            {
                UpdateFavIcon(browserControl, browser, urls);
            });
        }

        /// <summary>
        /// Saves every icon URL under _pageFavIconID, then asks for the icon to show. A found icon
        /// sets the tab's path and publishes the page's current URL info; an empty id falls back to
        /// DefaultFavIconPath without publishing. IsBusy is cleared in both cases, but only when
        /// the DataContext is a BrowserInfoModel.
        /// </summary>
        private async Task UpdateFavIcon(IWebBrowser browserControl, IBrowser browser, IList<string> urls)
        {
            if (!DownloadFavIcon) { return; }

            try
            {
                // Always update the favicon.
                await FavIconHandler.Instance.SaveAllIconsAsync(_pageFavIconID, urls);

                // Set the favicon for the tab.
                var info = DataContext as BrowserInfoModel;
                if (info != null)
                {
                    string fileName = String.Empty;
                    var iconID = FavIconHandler.Instance.GetTargetFavIconID(_pageFavIconID, out fileName);
                    if (iconID != Guid.Empty)
                    {
                        info.FavIconUrl = FavIconHandler.Instance.GetFavIconPath(iconID);

                        GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(new PageCurrentUrlInfo(info.Url, IsSecure(), Title, info.FavIconUrl));
                    }
                    else
                    {
                        info.FavIconUrl = DefaultFavIconPath;
                    }
                    info.IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while update fav icon.");
            }
        }
        #endregion
        #region IFullscreenHandler

        /// <summary>
        /// Skips the action when the control is disposing, disposed or has no handle. When a thread
        /// switch is needed the check is repeated inside the queued call, since the control may be
        /// disposed while it waits.
        /// </summary>
        public void InvokeOnUiThreadIfRequired(ChromiumWebBrowser control, Action action)
        {
            if (control.Disposing || control.IsDisposed || !control.IsHandleCreated)
            {
                return;
            }

            if (control.InvokeRequired)
            {
                control.BeginInvoke(new Action(() =>
                {
                    if (control.Disposing || control.IsDisposed || !control.IsHandleCreated)
                    {
                        return;
                    }

                    action();
                }));
            }
            else
            {
                action();
            }
        }
        /// <summary>
        /// Called when the fullscreen mode has changed
        /// </summary>
        /// <param name="browserControl">The ChromiumWebBrowser instance</param>
        /// <param name="browser">An instance of IBrowser, you can use this to retrieve the go forward/go back history</param>
        /// <param name="fullscreen">if set to <c>true</c> browser control is in fullscreen mode.</param>
        public void OnFullscreenModeChange(IWebBrowser browserControl, IBrowser browser, bool fullscreen)
        {
            // Entering fullscreen stores the parent and dock style, then moves the browser into a
            // borderless maximized form sized to its screen. ShowDialog holds this action until
            // that form closes. Leaving fullscreen goes through ExitFullScreen.
            var chromiumWebBrowser = (ChromiumWebBrowser)browserControl;

            if (fullscreen)
            {
                InvokeOnUiThreadIfRequired(chromiumWebBrowser, () =>
                {
                    fullScreenParent = chromiumWebBrowser.Parent;
                    fullScreenParent.Controls.Remove(chromiumWebBrowser);

                    fullScreenForm = new Form();
                    fullScreenForm.FormBorderStyle = FormBorderStyle.None;
                    fullScreenForm.WindowState = FormWindowState.Maximized;
                    fullScreenForm.Bounds = Screen.FromControl(fullScreenForm).Bounds;
                    oldDockStyle = chromiumWebBrowser.Dock;
                    chromiumWebBrowser.Dock = DockStyle.Fill;
                    fullScreenForm.Controls.Add(chromiumWebBrowser);

                    fullScreenForm.ShowDialog(fullScreenParent.FindForm());
                });
            }
            else
            {
                ExitFullScreen(browserControl);
            }
        }

        /// <summary>
        /// Reverts the full screen window.
        /// </summary>
        /// <param name="browserControl">The browser control.</param>
        private void ExitFullScreen(IWebBrowser browserControl)
        {
            // Does nothing when no fullscreen form exists. Otherwise it moves the browser back to
            // the stored parent, restores its dock style, and closes and disposes the form, which
            // ends the ShowDialog above. Setting the field to null makes repeat calls no-ops.
            if (fullScreenForm != null)
            {
                var chromiumWebBrowser = (ChromiumWebBrowser)browserControl;
                InvokeOnUiThreadIfRequired(chromiumWebBrowser, () =>
                {
                    fullScreenForm.Controls.Remove(chromiumWebBrowser);
                    chromiumWebBrowser.Dock = oldDockStyle;
                    fullScreenParent.Controls.Add(chromiumWebBrowser);
                    fullScreenForm.Close();
                    fullScreenForm.Dispose();
                    fullScreenForm = null;
                });
            }
        }

        #endregion
        #region IJsDialogHandler

        /// <summary>
        /// These handlers do no work of their own; false leaves CefSharp's default behaviour.
        /// </summary>
        public bool OnTooltipChanged(IWebBrowser browserControl, ref string text)
        {
            return false;
        }

        public void OnStatusMessage(IWebBrowser browserControl, StatusMessageEventArgs statusMessageArgs)
        {
        }

        public bool OnConsoleMessage(IWebBrowser browserControl, ConsoleMessageEventArgs consoleMessageArgs)
        {
            return false;
        }
        #endregion

        #region ILoadHandler

        /// <summary>
        /// Loading progress is ignored.
        /// </summary>
        public void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress)
        {
        }
        #endregion

        #region Zoom Handling
        /// <summary>
        /// Blocks on the zoom-level task and converts the result to a percentage, for example level
        /// 1 gives 120 and level -1 gives 83. Returns 100 when the browser is not ready.
        /// </summary>
        public Int32 GetCurrentZoomPercentage()
        {
            if (BrowserIsReady())
            {
                _browser.GetZoomLevelAsync();
                var zoomLevel = _browser.GetZoomLevelAsync();
                zoomLevel.Wait();
                return GetZoomPercentageFromLevel(zoomLevel.Result);
            }

            return 100;
        }

        /// <summary>
        /// Moves to the first preset above the current value, or to the last preset. If the current
        /// value is within 1 of that preset it steps one further, because truncation can read 110
        /// back as 109. For example, with presets 100, 110 and 125, a current value of 109 gives
        /// 125, not 110.
        /// </summary>
        private Int32 GetNextZoomLevel(Int32 currentZoom)
        {
            int idx = 0;
            while (_presetZoomValues.Count - 1 > idx && _presetZoomValues[idx] <= currentZoom)
            {
                ++idx;
            }

            if ((_presetZoomValues.Count - 1 > idx) && Math.Abs(currentZoom - _presetZoomValues[idx]) <= 1)
            {
                ++idx;
            }

            return _presetZoomValues[idx];
        }

        /// <summary>
        /// Walks down from the top preset and returns the first one below the current value. When
        /// none is below, the first preset is returned as it is.
        /// </summary>
        private Int32 GetPreviousZoomLevel(Int32 currentZoom)
        {
            int idx = _presetZoomValues.Count - 1;

            while (0 < idx && _presetZoomValues[idx] >= currentZoom)
            {
                --idx;
            }

            return _presetZoomValues[idx];
        }

        /// <summary>
        /// Zoom steps use the live zoom read back from the browser, not the value last shown in the
        /// toolbar.
        /// </summary>
        public void ZoomIn()
        {
            var nextZoom = GetNextZoomLevel(GetCurrentZoomPercentage());
            SetZoomPercentage(nextZoom);
        }

        public void ZoomOut()
        {
            var prevZoom = GetPreviousZoomLevel(GetCurrentZoomPercentage());
            SetZoomPercentage(prevZoom);
        }

        /// <summary>
        /// 100 percent maps to level 0.0 exactly.
        /// </summary>
        public void ResetZoom()
        {
            SetZoomPercentage(100);
        }

        /// <summary>
        /// Does nothing unless zooming is allowed and the browser is ready. Otherwise it sets the
        /// level on the UI thread and updates the toolbar text whether or not ShowZoom is set.
        /// </summary>
        public void SetZoomPercentage(Int32 percent)
        {
            if (InternalAllowZoomingTest() && BrowserIsReady())
            {
                UiThreadRunAsync(() =>
                {
                    _browser.SetZoomLevel(GetZoomLevelFromPercentage(percent));
                    currentZoomDisplay.Text = percent.ToString() + "%";
                });
            }
        }

        /// <summary>
        /// Level is log base 1.2 of percent/100, so 144 gives 2 and 100 skips the log to give
        /// exactly 0.
        /// </summary>
        private static double GetZoomLevelFromPercentage(long percent)
        {
            double zoomLevel = 0.0;
            if (100 != percent)
            {
                zoomLevel = Math.Log(((double)percent / 100.0), 1.2);
            }

            return zoomLevel;
        }

        /// <summary>
        /// Inverse of GetZoomLevelFromPercentage, truncated toward zero: level 2 gives 144 and
        /// level 0.5 gives 109, not 110. A level within epsilon of 0 gives exactly 100.
        /// </summary>
        private static Int32 GetZoomPercentageFromLevel(double level)
        {
            Int32 zoomPercent = 100;
            if (!ZoomValuesEqual(level, 0.0))
            {
                zoomPercent = (Int32)(Math.Pow(1.2, level) * 100.0);
            }

            return zoomPercent;
        }

        /// <summary>
        /// Treats two zoom levels as equal when they differ by at most epsilon.
        /// </summary>
        public static bool ZoomValuesEqual(double value_a, double value_b)
        {
            return Math.Abs(value_a - value_b) <= epsilon;
        }
        #endregion Zoom Handling
    }
}
