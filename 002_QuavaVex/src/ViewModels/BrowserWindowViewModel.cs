/*
 * Backs a tabbed browser window. It keeps an observable list of tab models and tracks the active
 * tab by a zero-based index, exposing that tab's title and URL for binding. Navigation goes
 * through NavigateTo, which may rewrite some search URLs and then reuses the tab with the same
 * target, reuses the active tab, or appends a new one; ActivateTab then makes the returned
 * position active. Tabs leave the list only through RemoveTab(int), which raises OnTabClosing,
 * closes the tab's tracker and raises OnMustClose when the last tab goes. The constructor
 * subscribes to settings, title and user events, and RemoveAllTabs unsubscribes them, so
 * RemoveAllTabs is the teardown call.
 */
using QuavaVex.Models;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using QuavaVex.ExtensionMethods;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Microsoft.ApplicationInsights;
using QuavaVex.Util;
using System.ComponentModel;
using Newtonsoft.Json;

namespace QuavaVex.ViewModels
{
    internal class BrowserWindowViewModel : BindableBase, IBrowserNavigator, ICloseRequestor, ITabs, ICanSave, IWindowListing
    {
        /// <summary>
        /// Set by the view. Returns a local favicon path and outputs the favicon's URL;
        /// OnFavoriteToCarouselCommand turns that path into a toolbar icon.
        /// </summary>
        public delegate string GetFavIcon(out string favIconUrl);

        /// <summary>
        /// -1 means no tab is active. The setter does not bound-check, so every reader checks the
        /// index against the list before using it.
        /// </summary>
        int _activeBrowserIndex = -1;
        public int ActiveBrowserIndex
        {
            get { return _activeBrowserIndex; }
            set
            {
                _activeBrowserIndex = value;
                OnPropertyChanged(() => ActiveBrowserIndex);
                // ActiveTitle is derived from the index, so it is announced together with it.
                OnPropertyChanged(() => ActiveTitle);
            }
        }

        public string ActiveTitle
        {
            get 
            {
                // Returns an empty string when the index is -1 or beyond the list, for example
                // after tabs were removed.
                if (0 <= _activeBrowserIndex && _activeBrowserIndex < _browserList.Count)
                    return _browserList[_activeBrowserIndex].Title; 
                return "";
            }
        }

        public string ActiveUrl
        {
            get
            {
                if (0 <= _activeBrowserIndex && _activeBrowserIndex < _browserList.Count)
                    return _browserList[_activeBrowserIndex].Url;
                return "";
            }
        }

        /// <summary>
        /// Static event shared by all tab models. Only a title change from the active tab's target
        /// refreshes ActiveTitle; changes in other tabs are ignored.
        /// </summary>
        private void OnTitleChanged(string title, string target)
        {
            if (0 <= _activeBrowserIndex && _activeBrowserIndex < _browserList.Count &&
                 _browserList[_activeBrowserIndex].Target == target)
            {
                OnPropertyChanged(() => ActiveTitle);
            }
        }

        ObservableCollection<BrowserInfoModel> _browserList = new ObservableCollection<BrowserInfoModel>();
        public ObservableCollection<BrowserInfoModel> Browsers => _browserList;

        public LANRAVEXBrowserSettings Settings { get; private set; }

        public bool ShowTabs
        {
            // The tab bar shows when the setting does not hide it, or whenever there are two or
            // more tabs, whatever the setting says.
            get { return !LANRAVEXBrowserSettings.Instance.HideTabBar || 1 < _browserList.Count; }
        }

        public ICommand ButtonCommand { get; private set; }

        public ICommand FavoriteCommand { get; private set; }

        public ICommand FavoriteToCarouselCommand { get; private set; }

        public ICommand FavoriteToMail { get; private set; }

        public ICommand AddTabToCarouselCommand { get; private set; }

        public ICommand InsertTabInMailCommand { get; private set; }

        public ICommand CloseTabCommand { get; private set; }

        public ICommand CloseOtherTabsCommand { get; private set; }

        public bool IsSignedIn { get { return UserAccount.Active.IsSignedIn; } }
        public BrowserWindowViewModel()
        {
            // The settings object is a shared singleton, so this subscription ties the instance to
            // it until RemoveAllTabs unsubscribes.
            Settings = LANRAVEXBrowserSettings.Instance;
            Settings.PropertyChanged += Settings_PropertyChanged;

            BrowserInfoModel.OnTitleChanged += OnTitleChanged;

            ButtonCommand = new DelegateCommand<String>(OnCommand, CanExecuteCommand);
            FavoriteCommand = new DelegateCommand(OnFavoriteCommand);
            FavoriteToCarouselCommand = new DelegateCommand(OnFavoriteToCarouselCommand);
            FavoriteToMail = new DelegateCommand(OnFavoriteToMail);
            AddTabToCarouselCommand = new DelegateCommand<BrowserInfoModel>(AddTabToCarousel);
            InsertTabInMailCommand = new DelegateCommand<BrowserInfoModel>(InsertTabInMail);
            CloseTabCommand = new DelegateCommand<BrowserInfoModel>(CloseTab);
            CloseOtherTabsCommand = new DelegateCommand<BrowserInfoModel>(CloseOtherTabs);

            // Op will delay a bit, before it gets kicked off
            RunDelayedPostLoadOpsAsync(500);

            // Keeps IsSignedIn current; it reads the active account's state live each time.
            UserAccount.ActiveUserChanged += OnUserChanged;
        }

        private void OnUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            OnPropertyChanged(() => IsSignedIn);
        }

        void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the HideTabBar setting affects ShowTabs; other setting changes are ignored.
            if ("HideTabBar" == e.PropertyName)
            {
                OnPropertyChanged(() => ShowTabs);
            }
        }

        public async Task RunDelayedPostLoadOpsAsync(long delayInMilliseconds)
        {
            // The constructor does not await this, so construction returns at once and the metric
            // step runs after the delay.
            await Task.Delay((int)delayInMilliseconds);
            DelayedPostLoadOps();
        }
        private void DelayedPostLoadOps()
        {
            FireVisitedLinksSizeMetric();
        }

        public GetFavIcon FavIconFromBrowserControl;

        /// <summary>
        /// Passed to TrackTab for every new tab that NavigateTo appends.
        /// </summary>
        public long OpenedBrowserIndex;
        /// <summary>
        /// Included in the favorite dialog's arguments, between the URL and the title.
        /// </summary>
        public int WindowHashCode;

        /// <summary>
        /// Static, so it is shared across all windows. The metric is sent at most once per process,
        /// and only once the file exists; while the file is absent, each later call checks again.
        /// </summary>
        static bool _visitedLinksFired = false;
        private static void FireVisitedLinksSizeMetric()
        {
            if (_visitedLinksFired) return;
            string visitLinksPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuavaVexData" +
                @"\Cache\Visited Links");

            if (File.Exists(visitLinksPath))
            {
                var fi = new FileInfo(visitLinksPath);
                long size = fi.Length;
                // Integer division truncates. For example, 1,500 bytes reports 1, and any file
                // under 1,024 bytes reports 0.
                size = size / 1024; // kBytes

                // The size goes out as a string under the key c_int1.
                Metrics.Instance.TrackDiagnostic("VisitedLinksFileSize", new Dictionary<string, string>() { { "c_int1", size.ToString() } });
                _visitedLinksFired = true;

            }
        }

        /// <summary>
        /// Event to notify the view to close
        /// </summary>
        public event Action OnMustClose;
        /// <summary>
        /// Raised with the tab's target before the tab is removed, so listeners can still find it
        /// in the list.
        /// </summary>
        public event EventHandler<string> OnTabClosing;
        /// <summary>
        /// An out-of-range index removes nothing and returns false, but ShowTabs is announced
        /// either way. When windowClosing is true, OnMustClose is not raised, so a full teardown
        /// does not ask the window to close again.
        /// </summary>
        private bool RemoveTab(int index, bool windowClosing = false)
        {
            bool _result = false;
            if (0 <= index && index < _browserList.Count)
            {
            	if (this.OnTabClosing != null)
                {
                    this.OnTabClosing(this, _browserList[index].Target);
                }

                if (null != _browserList[index].OpenedTracker)
                {
                    _browserList[index].OpenedTracker.Close();
                }
                // ActiveBrowserIndex is left as it is; the active-tab getters bound-check it.
                _browserList.RemoveAt(index);
                _result = true;

                // For example, closing the only tab of a window raises OnMustClose, unless the
                // call is part of RemoveAllTabs.
                if (0 == _browserList.Count && OnMustClose != null && !windowClosing)
                {
                    OnMustClose();
                }
            }
            OnPropertyChanged(() => ShowTabs);
            return _result;
        }

        #region IBrowserNavigator Interface Implementation

        /// <summary>
        /// targetTab is 1-based, and -1 means the last tab. With 3 tabs, -1 becomes 3 and the index
        /// becomes 2, while 0 or 4 leave the index unchanged. With no tabs, -1 becomes 0 and
        /// nothing changes. Returns the zero-based index after any change.
        /// </summary>
        public int SetActiveTabNumber(int targetTab)
        {
            if (-1 == targetTab && 0 <= _browserList.Count)
            {
                targetTab = _browserList.Count;
            }

            if (0 < targetTab && targetTab <= _browserList.Count)
            {
                ActiveBrowserIndex = targetTab - 1;
            }
            return ActiveBrowserIndex;
        }
        /// <summary>
        /// ATTENTION: This number is 1 created, so tab 1 returns "1"
        /// </summary>
        /// <returns></returns>
        public int GetActiveTabNumber()
        {
            return ActiveBrowserIndex + 1; // This number is 1 created, so tab 1 returns "1"
        }

        /// <summary>
        /// Open a dialog box and from there save the current URL as a Favorite.
        /// </summary>
        public void FavoriteTab() { this.OnFavoriteCommand(); }
        #endregion IBrowserNavigator Interface Implementation

        public void OnFavoriteCommand()
        {
            // args joins the active URL, the window hash code and the active title with spaces.
            // The dialog is positioned first and then opened through the shared command handler.
            CommandData cd = new CommandData()
            {
                form = typeof(SaveOrShare).ToString(),
                forceNewWindow = false,
                mustExist = false,
                args = ActiveUrl + " " + WindowHashCode + " " + ActiveTitle,
            };

            SaveOrShare.AdjustPosition(false, cd);
            CommandHandler.Instance.HandleCommand(cd, null);
        }

        public void OnFavoriteToCarouselCommand()
        {
            string resultImgName = null;
            string favIconUrl = "";

            try
            {
                // Without a view delegate, null is passed on and favIconUrl stays empty. If either
                // call throws, the item is still added to the carousel, without an image.
                string favIconPath = FavIconFromBrowserControl == null ?
                    null :
                    FavIconFromBrowserControl(out favIconUrl);

                resultImgName = FavIconHandler.Instance.MakeToolbarIcon(favIconPath);
            }
            catch (System.Exception e)
            {
                _logger.Error(e, "Failure to copy the FavIcon.");
                resultImgName = null;
            }
            ToolbarHandler.Instance.AddItemToCarousel(ActiveUrl, resultImgName, ActiveTitle, true, ToolbarItemData.ItemSources.UserGenerated, null, favIconUrl);
        }

        public void OnFavoriteToMail()
        {
            this.AddUrlToMail(ActiveUrl, ActiveTitle);
        }

        private void InsertTabInMail(BrowserInfoModel browserTab)
        {
            if (browserTab != null)
            {
                this.AddUrlToMail(browserTab.Url, browserTab.Title);
            }
        }

        private void AddTabToCarousel(BrowserInfoModel browserTab)
        {
            if (browserTab != null)
            {
                string resultImgName = null;
                string favIconUrl = string.Empty;

                try
                {
                    // Resolves the favicon from the given tab's own control rather than from the
                    // view delegate, so it works for tabs that are not active. A failure inside
                    // this block is logged, and the item is then added without an image.
                    string favIconPath = FavIconHandler.Instance.GetFavIconPath(FavIconHandler.Instance.GetTargetFavIconID(browserTab.BrowserCtrl.PageIconID, out favIconUrl));

                    resultImgName = FavIconHandler.Instance.MakeToolbarIcon(favIconPath);
                }
                catch (System.Exception e)
                {
                    _logger.Error(e, "Failure to copy the FavIcon.");
                    resultImgName = null;
                }
                ToolbarHandler.Instance.AddItemToCarousel(browserTab.Url, resultImgName, browserTab.Title, true, ToolbarItemData.ItemSources.UserGenerated, null, favIconUrl);
            }
        }

        private void CloseTab(BrowserInfoModel tab)
        {
            // A null tab or a tab with a blank target is ignored.
            if (!string.IsNullOrWhiteSpace(tab?.Target))
            {
                RemoveTab(tab.Target);
            }
        }

        private void CloseOtherTabs(BrowserInfoModel tab)
        {
            if (!string.IsNullOrWhiteSpace(tab?.Target))
            {
                // Walks backwards because each removal shifts later items down; walking forwards
                // would skip the item after each removed one.
                for (int i = _browserList.Count - 1; i >= 0; i--)
                {
                    if (_browserList[i].Target != tab.Target)
                    {
                        RemoveTab(i);
                    }
                }
            }
        }

        /// <summary>
        /// closeTab is handled here because it needs this window's tab list; every other command is
        /// passed to the shared handler. JSON that does not parse to a command is ignored.
        /// </summary>
        public void OnCommand(String json)
        {
            CommandData cmd = CommandHandler.Instance.StringToCommandData(json);
            if (null != cmd)
            {
                if ("closeTab" == cmd.command)
                {
                    // With no target, the active tab is closed if one is valid. With a target,
                    // only the first tab whose target matches is closed.
                    if (String.IsNullOrEmpty(cmd.target) &&
                        0 <= ActiveBrowserIndex && ActiveBrowserIndex < _browserList.Count)
                    {
                        RemoveTab(ActiveBrowserIndex);
                    }
                    else if (!String.IsNullOrEmpty(cmd.target))
                    {
                        for (int i = 0; i < _browserList.Count; ++i)
                        {
                            if (_browserList[i].Target == cmd.target)
                            {
                                RemoveTab(i);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    CommandHandler.Instance.HandleCommand(cmd, null);
                }
            }

        }

        public bool CanExecuteCommand(String cmd)
        {
            // The button command is always enabled.
            return true;
        }

        #region Tabbed Browsing Interface

        /// <summary>
        /// Gives the first tab whose target equals info.Target the new URL and returns its
        /// position, or -1 if no tab matches.
        /// </summary>
        private int ReplaceByTarget(BrowserInfoModel info)
        {
            for (int pos = 0; pos < _browserList.Count; ++pos)
            {
                if (_browserList[pos].Target == info.Target)
                {
                    _browserList[pos].Url = info.Url;
                    return pos;
                }
            }
            return -1;
        }

        public bool RemoveCurrentTab()
        {
            // When no tab is active the index is -1, so this returns false and removes nothing.
            return RemoveTab(ActiveBrowserIndex);
        }

        /// <summary>
        /// Removes only the first matching tab. The result is true whether or not any tab matched.
        /// </summary>
        public bool RemoveTab(string target)
        {
            for (int i = 0; i < _browserList.Count; i++)
            {
                if (_browserList[i].Target == target)
                {
                    RemoveTab(i);
                    break;
                }
            }
            return true;
        }

        public bool RemoveAllTabs()
        {
            // Event handlers are removed first, so nothing updates this instance while its tabs
            // are being torn down.
            BrowserInfoModel.OnTitleChanged -= OnTitleChanged;
            UserAccount.ActiveUserChanged -= OnUserChanged;
            Settings.PropertyChanged -= Settings_PropertyChanged;

            bool keepRemoving = true;
            while (keepRemoving && _browserList.Count > 0)
            {
                // Always removes position 0 and passes windowClosing so OnMustClose is not raised.
                // Returns true when the list empties or was already empty, and stops early if a
                // removal reports failure.
                keepRemoving = RemoveTab(0, true);
            }
            return keepRemoving;
        }

        /// <summary>
        /// Returns the position where the URL was placed but does not activate it; ActivateTab is
        /// the separate step that does.
        /// </summary>
        public int NavigateTo(bool                                 newTab, 
                              string                               inUrl, 
                              string                               target = null, 
                              CommandData.activateEnum activateTab = CommandData.activateEnum.Default)
        {
            int pos = -1;
            string convertedUrl = String.Empty;
            string newUrl = String.Empty;

            if (DomainRequiresSearchInvocationType(inUrl, out newUrl))
            {
                convertedUrl = newUrl; //Fallback
            }
            else
            {
                convertedUrl = inUrl;
            }

            BrowserInfoModel newInfo = new BrowserInfoModel(target) 
                                                { 
                                                    Url = convertedUrl 
                                                };

            // A new tab is forced when no valid tab is active or an explicit target was given. A
            // tab that already has the same target is still reused by the next step. For example,
            // if target "x" is at position 2, its URL is replaced and 2 is returned.
            if (0 > ActiveBrowserIndex ||
                ActiveBrowserIndex >= _browserList.Count || newInfo.HasTarget)
            {
                newTab = true;
            }

            // First look for a tab that matches the target URL. If found change that one.
            pos = ReplaceByTarget(newInfo);

            // If tab not found, determine if new tab is needed
            if (0 > pos)
            {
                if (newTab)
                {
                    newInfo.TrackTab(OpenedBrowserIndex, null, null);
                    _browserList.Add(newInfo);
                    pos = _browserList.Count - 1;
                }
                else
                {
                    // Otherwise the active tab is reused by changing its URL.
                    _browserList[ActiveBrowserIndex].Url = newInfo.Url;
                    pos = ActiveBrowserIndex;
                }
            }

            return pos;
        }

        /// <summary>
        /// Returns true only when the URL was rewritten. For the four listed hosts, if the query
        /// lacks s_it, the parameter is appended with "?" when there is no query and with "&amp;"
        /// when there is one. A URL that fails to parse is logged and returned unchanged.
        /// </summary>
        private bool DomainRequiresSearchInvocationType(string url, out string newUrl)
        {
            newUrl = url;
            try
            {
                Uri path = new UriBuilder(url).Uri;
                if (path.Host.Equals("search.lanravex.com") ||
                    path.Host.Equals("suche.lanravex.de") ||
                    path.Host.Equals("search.lanravex.ca") ||
                    path.Host.Equals("search.lanravex.co.uk"))
                {
                    if (!path.Query.Contains("s_it"))
                    {
                        if (string.IsNullOrWhiteSpace(path.Query))
                        {
                            newUrl = $"{newUrl}?s_it=loki-url";
                        }
                        else
                        {
                            newUrl = $"{newUrl}&s_it=loki-url";
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"Exception while checking if URL needs search invocation type.");
            }

            return false;
        }

        public int ActivateTab(bool wasNewTab, int pos)
        {
            // The tab bar's visibility is refreshed for new tabs, or when no tab was active yet.
            // pos is used as given.
            if (wasNewTab || -1 == ActiveBrowserIndex)
                OnPropertyChanged(() => ShowTabs);

            ActiveBrowserIndex = pos;
            
            return pos;
        }

        #endregion Tabbed Browser Interface

        public void LoadSavedTabs(long browserIndex)
        {
            // No tab is active until a later activation. Saved tabs are appended after any tabs
            // already in the list.
            ActiveBrowserIndex = -1;

            OpenedTab.EachSavedTabInBrowser(browserIndex, tab =>
            {
                BrowserInfoModel info = new BrowserInfoModel(null);
                // Each restored tab takes its URL from its tracker, and the tracker then follows
                // the user's later changes to the tab.
                info.OpenedTracker = new OpenedTabTracker(tab);
                info.Url = info.OpenedTracker.Url;
                info.OpenedTracker.TrackUserChanges();
                _browserList.Add(info);
            });
            OnPropertyChanged(() => ShowTabs);
        }

        public void Save()
        {
            // Save and SaveAs do the same thing.
            SaveAs();
        }

        public void SaveAs()
        {
            // Does nothing unless there is a valid active tab with a browser control.
            if (this.ActiveBrowserIndex >= 0 && this.ActiveBrowserIndex < this.Browsers.Count && this.Browsers[this.ActiveBrowserIndex].BrowserCtrl != null)
            {
                try
                {
                    Browsers[this.ActiveBrowserIndex].BrowserCtrl.SaveImageAs(this.ActiveUrl);
                }
                catch (Exception ex)
                {
                    string fileExtension = "UNKNOWN";
                    try
                    {
                        fileExtension = Path.GetExtension(HttpUtility.UrlDecode(this.ActiveUrl.Replace("file://", string.Empty)));
                    }
                    catch { }
                    _logger.Error(ex, "Error while trying to save file. File Extension: {0}", fileExtension);
                }
            }
        }

        public bool CanSave
        {
            get
            {
                // Saving applies only to local file URLs.
                return !string.IsNullOrWhiteSpace(this.ActiveUrl) &&
                    this.ActiveUrl.StartsWith("file://");
            }
        }

        public string DisplayName
        {
            get
            {
                // The window's display name is the resource format filled with the active tab's
                // title.
                return string.Format(Properties.Resources.BrowserWindowNameFormat, this.ActiveTitle);
            }
        }

        static Logger _logger = LogManager.GetLogger(nameof(BrowserWindowViewModel));
    }
}
