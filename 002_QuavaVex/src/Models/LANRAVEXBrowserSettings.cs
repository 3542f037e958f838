/*
 * Holds the browser preferences in one shared instance that is created the first time it is read.
 * Each setting is backed by a DatabasePref object built in the private constructor with a key, a
 * default and the category list it is filed under. Public properties read through those objects;
 * on a write they store the value and raise a change notification so bound views refresh, and a
 * few also publish events on GlobalEventHandler. Reset walks one category list to restore
 * defaults. Static helpers work out which social sites to disable from the user's history and
 * saved logins, and keep a per-user in-memory copy of the popup allow list that AllowDomain and
 * BlockDomain refresh after each database change.
 */
using QuavaVex.Events;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;

// This model wraps up the reading and writing of the LANRAVEX Browser settings.
// it is a singleton to avoid opening/closing the database constantly.
namespace QuavaVex.Models
{
    public class LANRAVEXBrowserSettings : BindableBase
    {
        /// <summary>
        /// Values of this and the following enums are cast to long and persisted, so renumbering a
        /// member changes the meaning of settings already saved.
        /// </summary>
        public enum BrowserAllowCookies
        {
            all = 0,
            deleteOnClose = 1,
            none = 2,
        }

        /// <summary>
        /// onlyListed (2) is the only mode in which AllowDomain and BlockDomain change the allow
        /// list.
        /// </summary>
        public enum BrowserAllowPopups
        {
            all = 0,
            none = 1,
            onlyListed = 2,
        }

        /// <summary>
        /// ShowInNewTab and PageOpenType hold these values, and GetNewTabUrl maps them to a URL.
        /// </summary>
        public enum BrowserOpenContent
        {
            lanravexCom = 0,
            homePage = 1,
            blank = 2,
            search = 3,
        }

        /// <summary>
        /// count is not a category; it sizes the _browserPrefs array. A new category goes before it
        /// and needs one more list in that array's initializer, or the array creation no longer
        /// compiles.
        /// </summary>
        public enum BrowserPrefCategory
        {
            general = 0,
            security = 1,
            passwords = 2,
            popups = 3,
            tabs = 4,
            count = 5,
        }

        /// <summary>
        /// Created on the first read of Instance and reused by every later read.
        /// </summary>
        private static LANRAVEXBrowserSettings _instance = null;
        /// <summary>
        /// One list per category, indexed by the enum value cast to int. The constructor hands each
        /// DatabasePref one of these lists, and Reset iterates the list for a category, so a pref
        /// is reset along with whichever list it was given there.
        /// </summary>
        private readonly List<ResetablePref>[] _browserPrefs =
            new List<ResetablePref>[(int)BrowserPrefCategory.count] {
                new List<ResetablePref>(),
                new List<ResetablePref>(),
                new List<ResetablePref>(),
                new List<ResetablePref>(),
                new List<ResetablePref>(),
            };

        // Backing stores for borwser prefs
        // General tab
        private DatabasePref<long> _browserZoom;
        private DatabasePref<bool> _disableGPUAcceleration;
        private DatabasePref<long> _allowPlugins;

        // Security tab
        private DatabasePref<bool> _clearBrowsingHistory;
        private DatabasePref<bool> _clearSearchHistry;
        private DatabasePref<bool> _clearCookies;
        private DatabasePref<bool> _clearBlockedPopups;
        private DatabasePref<bool> _clearDownloadHistory;
        private DatabasePref<bool> _clearBrowserCacheOnExit;
        private DatabasePref<long> _allowCookies;
        // New Clear On Options for Browser 2.1
        private DatabasePref<bool> _clearBrowsingHistoryOnExit;
        private DatabasePref<bool> _clearSearchHistryOnExit;
        private DatabasePref<bool> _clearCookiesOnExit;
        private DatabasePref<bool> _clearBlockedPopupsOnExit;
        private DatabasePref<bool> _clearDownloadHistoryOnExit;


        // Passwords tab
        private DatabasePref<bool> _saveWebPasswords;

        // Popups tab
        private DatabasePref<bool> _popupBlockingEnabled;
        private DatabasePref<long> _allowPopups;
        private DatabasePref<string> _allowedPopupSites;
        private DatabasePref<bool> _playSoundOnBlockedPopup;
        private DatabasePref<bool> _allowMarketResearch;

        // Tabs tab
        private DatabasePref<long> _pageOpenType;
        private DatabasePref<bool> _activateNewTab;
        private DatabasePref<long> _showInNewTab;
        private DatabasePref<long> _closeTabsWithoutPrompt;
        private DatabasePref<bool> _tabAutosize;
        private DatabasePref<bool> _hideTabBar;
        private DatabasePref<string> _homePage;
        private DatabasePref<bool> _restoreBrowserTabs;
        private DatabasePref<string> _disabledSocialShares;

        // This class is a singleton
        public static LANRAVEXBrowserSettings Instance
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new LANRAVEXBrowserSettings();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Private, so the only instance comes from Instance. Each pref is constructed with its
        /// key, its default value and its category list; the default is what Reset restores.
        /// </summary>
        private LANRAVEXBrowserSettings()
        {
            // General tab
            _browserZoom = new DatabasePref<long>("BrowserPref.BrowserZoom",
              100, _browserPrefs[(int)BrowserPrefCategory.security]);

            _disableGPUAcceleration = new DatabasePref<bool>("BrowserPref.DisableGpuAcceleration",
              false, _browserPrefs[(int)BrowserPrefCategory.general]);

            _allowPlugins = new DatabasePref<long>("BrowserPref.AllowPlugins",
              (long)BrowserAllowPopups.none, _browserPrefs[(int)BrowserPrefCategory.security]);
            // Security tab
            _clearBrowsingHistory = new DatabasePref<bool>("BrowserPref.ClearBrowsingHistory",
              true, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearSearchHistry = new DatabasePref<bool>("BrowserPref.ClearSearchHistry",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearCookies = new DatabasePref<bool>("BrowserPref.ClearCookies",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearBlockedPopups = new DatabasePref<bool>("BrowserPref.ClearBlockedPopups",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearDownloadHistory = new DatabasePref<bool>("BrowserPref.ClearDownloadHistory",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);            
            _clearBrowserCacheOnExit = new DatabasePref<bool>("BrowserPref.ClearBrowserCacheOnExit",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _allowCookies = new DatabasePref<long>("BrowserPref.AllowCookies",
              (long)BrowserAllowCookies.all, _browserPrefs[(int)BrowserPrefCategory.security]);
            // New extended options for Browser 2.1
            _clearBrowsingHistoryOnExit = new DatabasePref<bool>("BrowserPref.ClearBrowsingHistoryOnExit",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearSearchHistryOnExit = new DatabasePref<bool>("BrowserPref.ClearSearchHistryOnExit",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearCookiesOnExit = new DatabasePref<bool>("BrowserPref.ClearCookiesOnExit",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearBlockedPopupsOnExit = new DatabasePref<bool>("BrowserPref.ClearBlockedPopupsOnExit",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            _clearDownloadHistoryOnExit = new DatabasePref<bool>("BrowserPref.ClearDownloadHistoryOnExit",
              false, _browserPrefs[(int)BrowserPrefCategory.security]);
            
            // Passwords tab
            _saveWebPasswords = new DatabasePref<bool>("BrowserPref.SaveWebPasswords",
              true, _browserPrefs[(int)BrowserPrefCategory.passwords]);

            // Popups
            _popupBlockingEnabled = new DatabasePref<bool>("BrowserPref.PopupBlockingEnabled",
              true, _browserPrefs[(int)BrowserPrefCategory.popups]);
            // The default is cast to int and widened to long, giving onlyListed (2), the mode in
            // which the allow-list methods act.
            _allowPopups = new DatabasePref<long>("BrowserPref.AllowPopups",
              (int)BrowserAllowPopups.onlyListed, _browserPrefs[(int)BrowserPrefCategory.popups]);
            _playSoundOnBlockedPopup = new DatabasePref<bool>("BrowserPref.PlaySoundOnBlockedPopup",
              true, _browserPrefs[(int)BrowserPrefCategory.popups]);
            _allowMarketResearch = new DatabasePref<bool>("BrowserPref.AllowMarketResearch",
              false, _browserPrefs[(int)BrowserPrefCategory.popups]);

            // Tabs tab
            _pageOpenType = new DatabasePref<long>("BrowserPref.PageOpenType",
              (long)BrowserOpenContent.homePage, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            _activateNewTab = new DatabasePref<bool>("BrowserPref.ActivateNewTab",
              true, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            _showInNewTab = new DatabasePref<long>("BrowserPref.ShowInNewTab",
              (long)BrowserOpenContent.search, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            // 0 means tabs are closed only after a prompt; PromptToCloseTabs reads this same
            // store.
            _closeTabsWithoutPrompt = new DatabasePref<long>("BrowserPref.CloseTabsWithoutPrompt",
              0, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            _tabAutosize = new DatabasePref<bool>("BrowserPref.TabAutosize",
              true, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            _hideTabBar = new DatabasePref<bool>("BrowserPref.HideTabBar",
              false, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            _homePage = new DatabasePref<string>("BrowserPref.HomePage",
              Resources.UrlDefaultHomePage, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            _restoreBrowserTabs = new DatabasePref<bool>("BrowserPref.RestoreBrowserTabs",
              false, _browserPrefs[(int)BrowserPrefCategory.tabs]);
            // This sentinel default marks a value never computed; the DisabledSocialShares getter
            // replaces it on first read.
            _disabledSocialShares = new DatabasePref<string>("BrowserPref.DisabledSocialShares",
              "-placeholder-", _browserPrefs[(int)BrowserPrefCategory.tabs]);
        }

        // General tab
        public long BrowserZoom
        {
            // Each property below follows the same pattern: a read goes straight to the backing
            // pref, and a write stores the value first and then raises PropertyChanged, so
            // bindings re-read the new value.
            get { return _browserZoom.Get(); }
            set {
                _browserZoom.Set(value);
                OnPropertyChanged(() => BrowserZoom);
            }
        }
        public long AllowPlugins
        {
            get { return _allowPlugins.Get(); }
            set {
                _allowPlugins.Set(value);
                OnPropertyChanged(() => AllowPlugins);
                // AllowAllPlugins is derived from the same store, so its change is announced as
                // well.
                OnPropertyChanged(() => AllowAllPlugins);
            }
        }
        public bool AllowAllPlugins { get { return ((long)BrowserAllowPopups.none == _allowPlugins.Get()); } }

        // Security tab
        public bool ClearBrowsingHistory {
            get { return _clearBrowsingHistory.Get(); }
            set {
                _clearBrowsingHistory.Set(value);
                OnPropertyChanged(() => ClearBrowsingHistory);
            }
        }
        public bool ClearBrowsingHistoryOnExit
        {
            get { return _clearBrowsingHistoryOnExit.Get(); }
            set
            {
                _clearBrowsingHistoryOnExit.Set(value);
                OnPropertyChanged(() => ClearBrowsingHistoryOnExit);
            }
        }
        public bool ClearSearchHistry
        {
            get { return _clearSearchHistry.Get(); }
            set
            {
                _clearSearchHistry.Set(value);
                OnPropertyChanged(() => ClearSearchHistry);
            }
        }
        public bool ClearSearchHistryOnExit
        {
            get { return _clearSearchHistryOnExit.Get(); }
            set
            {
                _clearSearchHistryOnExit.Set(value);
                OnPropertyChanged(() => ClearSearchHistryOnExit);
            }
        }
        public bool NotifyOnClear {
            // Has no store and always reads false; the setter discards the value and only raises
            // the notification, so a bound control re-reads false.
            get { return false; }
            set {
                OnPropertyChanged(() => NotifyOnClear);
            }
        }
        public bool ClearCookies {
            get { return _clearCookies.Get(); }
            set {
                _clearCookies.Set(value);
                OnPropertyChanged(() => ClearCookies);
            }
        }
        public bool ClearCookiesOnExit
        {
            get { return _clearCookiesOnExit.Get(); }
            set
            {
                _clearCookiesOnExit.Set(value);
                OnPropertyChanged(() => ClearCookiesOnExit);
            }
        }
        public bool ClearBrowserCacheOnExit {
            get { return _clearBrowserCacheOnExit.Get(); }
            set {
                _clearBrowserCacheOnExit.Set(value);
                OnPropertyChanged(() => ClearBrowserCacheOnExit);
            }
        }
        public bool ClearBlockedPopups {
            get { return _clearBlockedPopups.Get(); }
            set {
                _clearBlockedPopups.Set(value);
                OnPropertyChanged(() => ClearBlockedPopups);
            }
        }
        public bool ClearDownloadHistory {
            get { return _clearDownloadHistory.Get(); }
            set {
                _clearDownloadHistory.Set(value);
                OnPropertyChanged(() => ClearDownloadHistory);
            }
        }
        public bool ClearDownloadHistoryOnExit
        {
            get { return _clearDownloadHistoryOnExit.Get(); }
            set
            {
                _clearDownloadHistoryOnExit.Set(value);
                OnPropertyChanged(() => ClearDownloadHistoryOnExit);
            }
        }
        public long AllowCookies {
            get { return _allowCookies.Get(); }
            set {
                _allowCookies.Set(value);
                OnPropertyChanged(() => AllowCookies);
            }
        }

        // Passwords tab
        public bool SaveWebPasswords {
            // Reads false for any user who is not signed in, whatever is stored. The setter stores
            // regardless of sign-in, so the stored choice shows again once the user signs in.
            get { return UserAccount.Active.IsSignedIn && _saveWebPasswords.Get(); }
            set {
                _saveWebPasswords.Set(value);
                OnPropertyChanged(() => SaveWebPasswords);
            }
        }

        // Popups tab
        public bool SaveWebPasswordsEnabled { get { return PrefCache.Instance.GetPref<bool>("TestConfig.TrakPasswords", true); } }
        public bool PopupBlockingEnabled {
            get { return _popupBlockingEnabled.Get(); }
            set {
                _popupBlockingEnabled.Set(value);
                OnPropertyChanged(() => PopupBlockingEnabled);
            }
        }
        public long AllowPopups {
            get { return _allowPopups.Get(); }
            set {
                _allowPopups.Set(value);
                OnPropertyChanged(() => AllowPopups);
                // After the notification, subscribers to AllowPopupsChangedEvent receive the new
                // mode value, for example 2 for onlyListed.
                GlobalEventHandler.Instance.GetEvent<AllowPopupsChangedEvent>().Publish(value);
            }
        }
        public bool PlaySoundOnBlockedPopup {
            get { return _playSoundOnBlockedPopup.Get(); }
            set {
                _playSoundOnBlockedPopup.Set(value);
                OnPropertyChanged(() => PlaySoundOnBlockedPopup);
            }
        }
        public bool AllowMarketResearch
        {
            get { return _allowMarketResearch.Get(); }
            set
            {
                _allowMarketResearch.Set(value);
                OnPropertyChanged(() => AllowMarketResearch);
            }
        }
        // Tabs tab
        public long PageOpenType {
            get { return _pageOpenType.Get(); }
            // Stores and notifies only when the value differs, so assigning the current value
            // writes nothing and raises no event.
            set { if (_pageOpenType.Get() != value) { _pageOpenType.Set(value); OnPropertyChanged(() => PageOpenType); } }
        }
        public bool DisableGPUAcceleration
        {
            // Reads and writes go through PrefCache under this key string with a default of false,
            // not through the _disableGPUAcceleration object.
            get { return PrefCache.Instance.GetPref<bool>("BrowserPref.DisableGpuAcceleration", false); }
            set
            {
                PrefCache.Instance.SetPref<bool>("BrowserPref.DisableGpuAcceleration", value);
                OnPropertyChanged(() => DisableGPUAcceleration);
            }
        }
        /// <summary>
        /// Computed on each read. Only a stored value of 0 (lanravexCom) gives false; homePage,
        /// blank and search all give true.
        /// </summary>
        public bool OpenNewTab { get { return PageOpenType != 0; } }
        public bool ActivateNewTab {
            get { return _activateNewTab.Get(); }
            set {
                _activateNewTab.Set(value);
                OnPropertyChanged(() => ActivateNewTab);
            }
        }
        /// <summary>
        /// Holds a BrowserOpenContent value, which GetNewTabUrl turns into the URL for a new tab.
        /// </summary>
        public long ShowInNewTab {
            get { return _showInNewTab.Get(); }
            set {
                _showInNewTab.Set(value);
                OnPropertyChanged(() => ShowInNewTab);
            }
        }
        public long CloseTabsWithoutPrompt {
            get { return _closeTabsWithoutPrompt.Get(); }
            set {
                _closeTabsWithoutPrompt.Set(value);
                OnPropertyChanged(() => CloseTabsWithoutPrompt);
                OnPropertyChanged(() => PromptToCloseTabs);
            }
        }
        /// <summary>
        /// Inverse view of CloseTabsWithoutPrompt. True maps to a stored 0 and false to 1, and any
        /// stored non-zero value reads as false. Both setters announce both properties so the two
        /// bound controls stay in step.
        /// </summary>
        public bool PromptToCloseTabs {
          get { return _closeTabsWithoutPrompt.Get() == 0; }
          set {
              _closeTabsWithoutPrompt.Set(value ? 0 : 1);
              OnPropertyChanged(() => CloseTabsWithoutPrompt);
              OnPropertyChanged(() => PromptToCloseTabs);
          }
        }
        public bool TabAutosize {
            get { return _tabAutosize.Get(); }
            set {
                _tabAutosize.Set(value);
                OnPropertyChanged(() => TabAutosize);
            }
        }
        public bool HideTabBar {
            get { return _hideTabBar.Get(); }
            set {
                _hideTabBar.Set(value);
                OnPropertyChanged(() => HideTabBar);
            }
        }
        public string HomePage {
            get { return _homePage.Get(); }
            set {
                _homePage.Set(value);
                OnPropertyChanged(() => HomePage);
            }
        }
        public bool RestoreBrowserTabs {
            get { return _restoreBrowserTabs.Get(); }
            set {
                _restoreBrowserTabs.Set(value);
                OnPropertyChanged(() => RestoreBrowserTabs);
            }
        }


        // Social browser stuff
        public static readonly string[] SocialSharingValidHosts = {
          "www.facebook.com", "twitter.com", "www.twitter.com",
          "www.pinterest.com", "www.reddit.com", "www.linkedin.com" };

        // Utility function to split a domain name off a URL string
        private static string FindSocialDomainName(string url)
        {
            // Null or empty input gives null, as does a URL none of whose pieces contains a dot.
            if (string.IsNullOrEmpty(url))
                return null;

            var words = url.Split(new char[] { '/', '?' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var resource in words)
            {
                if (resource.Contains(".")) // Could be a domain names
                {
                    var names = resource.Split(new char[] { '.' });
                    var firstName = names[0].ToLower();
                    if (names.Count() > 1 && firstName.StartsWith("ww"))
                        return names[1].ToLower();
                    else
                        return firstName;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a space-separated list of the known social site names the user has neither
        /// visited nor saved a login for. With autosave true, the result is also stored through the
        /// DisabledSocialShares setter, which raises its notification.
        /// </summary>
        public static string HistoryToSocialShares(bool autosave = true)
        {
          var foundNames = new HashSet<string>();
          foreach (var u in SocialSharingValidHosts)
          {
              var name = FindSocialDomainName(u);
              if (!string.IsNullOrEmpty(name))
                  foundNames.Add(name);
          }

          // Every history URL and every saved login domain that reduces to a known name removes
          // that site from the set; what is left are sites with no sign of use.
          Database.Instance.WithUserContext(context =>
              {
                  var history = context.GetTable<HistoryData>();
                  foreach (var row in history)
                  {
                      var name = FindSocialDomainName(row?.Url);
                      if (!string.IsNullOrEmpty(name))
                          foundNames.Remove(name);
                  }

                  var logins = context.GetTable<WebIdAndPassword>();
                  foreach (var row in logins)
                  {
                      var name = FindSocialDomainName(row?.Domain);
                      if (!string.IsNullOrEmpty(name))
                          foundNames.Remove(name);
                  }
              }, null);

          // Names are joined in HashSet enumeration order with single spaces; an empty set gives
          // an empty string.
          string socialsharing = string.Join(" ", foundNames);
          if (autosave)
          {
            // Goes through the singleton, so calling this static method creates the instance if it
            // does not exist yet.
            Instance.DisabledSocialShares = socialsharing;
          }
          return socialsharing;
        }

        public string DisabledSocialShares {
            get {
                var socialsharing = _disabledSocialShares.Get();
                // On the first read, the list is computed with autosave false and written to the
                // backing store directly. Reading the property therefore stores the list once
                // without raising PropertyChanged. Later reads return the stored string, even when
                // it is empty.
                if ("-placeholder-" == socialsharing)
                {
                    // On the first reference, build a list of web sites based
                    // on read/write history of known social websites.
                    socialsharing = HistoryToSocialShares(false);
                    _disabledSocialShares.Set(socialsharing);
                }
                return socialsharing;
            }
            set {
                _disabledSocialShares.Set(value);
                OnPropertyChanged(() => DisabledSocialShares);
            }
        }

        /// <summary>
        /// Per-user cache of the popup allow list, shared by all callers. This field records whose
        /// list _allowedDomainsCached holds, and GetCachedAllowedPopupDomains reloads when it
        /// differs from the active screen name.
        /// </summary>
        private static string _allowedDomainsCachedUser = string.Empty;
        private static List<AllowedPopupDomain> _allowedDomainsCached = new List<AllowedPopupDomain>();

        public string GetNewTabUrl()
        {
            // The cases are int constants compared with the long value. Any value outside the
            // enum, for example 7, falls through to the default home page URL, as lanravexCom (0)
            // does. With the default setting of search (3), this returns Resources.SearchNewTab.
            switch (ShowInNewTab)
            {
                case (int)BrowserOpenContent.homePage: return HomePage;
                case (int)BrowserOpenContent.blank: return "about:blank";
                case (int)BrowserOpenContent.search: return Resources.SearchNewTab;
                case (int)BrowserOpenContent.lanravexCom:
                default: return Resources.UrlDefaultHomePage;
            }
        }

        public void Reset(BrowserPrefCategory category)
        {
            // Resets each pref filed under the category and raises PropertyChanged with the name
            // from GetSubKey, so a bound view refreshes only where that name matches a public
            // property.
            foreach (var pref in _browserPrefs[(int)category])
            {
                pref.Reset();
                OnPropertyChanged(pref.GetSubKey());
            }
        }

        /// <summary>
        /// Adds a domain to the popup allow list. Nothing happens, and false is returned, for a
        /// null or blank domain or when popups are not in onlyListed mode.
        /// </summary>
        public bool AllowDomain(string inDomain)
        {
            bool updated = false;
            if (!string.IsNullOrWhiteSpace(inDomain)
                && ((long)BrowserAllowPopups.onlyListed == AllowPopups))
            {
                // Stored lowercase, so "Example.COM" and "example.com" are one entry; BlockDomain
                // lowercases its input the same way before matching.
                string domain = inDomain.ToLower();

                using (var context = Database.Instance.OpenUserContext(
                    UserAccount.ActiveScreenname, true))
                {
                    var domains = Database.Instance.GetTable<AllowedPopupDomain>(context);
                    // If the table is null, the comparison is null == false, which is false, so
                    // nothing is inserted. A domain already present also gives false.
                    bool isNew = domains?.Where(row => row.Domain == domain)?.Any() == false;
                    if (isNew)
                    {
                        // Insert and update the cache
                        domains.InsertOnSubmit(new AllowedPopupDomain { Domain = domain });
                        Database.Instance.Submit(context, false, false);
                        // Re-reading the table after Submit rebuilds the cache with the new row.
                        // Stamping the current user keeps GetCachedAllowedPopupDomains from
                        // reloading it.
                        _allowedDomainsCached = domains.ToList();
                        _allowedDomainsCachedUser = UserAccount.ActiveScreenname;

                        // Update subscribers
                        GlobalEventHandler.Instance.GetEvent<AllowListChangedEvent>().Publish(domain);
                        // True only when a new row was inserted and submitted.
                        updated = true;
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Removes a domain from the allow list under the same guards as AllowDomain. Returns true
        /// only if at least one matching row was deleted.
        /// </summary>
        public bool BlockDomain(string inDomain)
        {
            bool updated = false;
            if (!string.IsNullOrWhiteSpace(inDomain)
                && ((long)BrowserAllowPopups.onlyListed == AllowPopups))
            {
                string domain = inDomain.ToLower();

                using (var context = Database.Instance.OpenUserContext(
                    UserAccount.ActiveScreenname, true))
                {
                    var domains = Database.Instance.GetTable<AllowedPopupDomain>(context);
                    var rows = domains?.Where(row => row.Domain == domain);
                    // All rows matching the lowercased domain are deleted, duplicates included. A
                    // null table makes rows null, so this check is false and nothing is deleted.
                    if (rows?.Any() == true)
                    {
                        // Delete and update the cache
                        domains.DeleteAllOnSubmit(rows);
                        Database.Instance.Submit(context, false, false);
                        // Refreshes the cache and its owner the same way AllowDomain does, so the
                        // removal is visible to cached readers without a reload.
                        _allowedDomainsCached = domains.ToList();
                        _allowedDomainsCachedUser = UserAccount.ActiveScreenname;

                        // Update subscribers
                        GlobalEventHandler.Instance.GetEvent<AllowListChangedEvent>().Publish(domain);
                        updated = true;
                    }

                }
            }
            return updated;
        }

        /// <summary>
        /// Returns the allow list for the signed-in user, loading it from the database only when
        /// the cache belongs to another screen name or is null.
        /// </summary>
        public static IEnumerable<AllowedPopupDomain> GetCachedAllowedPopupDomains()
        {
            // When no one is signed in, the cached list and its owner are dropped and an empty
            // list is returned; a later signed-in call then reloads from the database.
            if(!UserAccount.Active.IsSignedIn)
            {
                _allowedDomainsCachedUser = string.Empty;
                _allowedDomainsCached = new List<AllowedPopupDomain>();
                return _allowedDomainsCached;
            }

            if (_allowedDomainsCachedUser != UserAccount.ActiveScreenname
                || _allowedDomainsCached == null)
            {
                using (var context = Database.Instance.OpenUserContext(
                    UserAccount.ActiveScreenname, true))
                {
                    var domains = Database.Instance.GetTable<AllowedPopupDomain>(context);
                    _allowedDomainsCachedUser = UserAccount.ActiveScreenname;
                    // A null table leaves an empty list in the cache instead of null.
                    _allowedDomainsCached = domains?.ToList() ?? new List<AllowedPopupDomain>();
                }
            }
            // The returned list is the cached object itself, shared with every caller until a
            // reload or an allow-list change replaces it.
            return _allowedDomainsCached;
        }
    }
}
