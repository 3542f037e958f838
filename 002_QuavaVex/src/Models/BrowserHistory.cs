/*
 * Keeps the browser's page history in one of two stores, chosen by sign-in state: an in-memory
 * list, most recent first, for signed-out use, and a per-user database table for signed-in users.
 * HistoryData is the row type for both and maps to the table's url and title columns. Adds,
 * deletes and sign-in changes go through the BrowserHistory singleton, which trims each store to
 * the configured maximum and raises a change notification for History. Reads go through
 * GetHistorySnapshot, which caches the database rows until the next add or delete marks that cache
 * dirty.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using NLog;
using QuavaVex.Events;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using QuavaVex.ExtensionMethods;
using System.Text.RegularExpressions;

namespace QuavaVex.Models
{   
    [Table(Name="history")]
    // We should have been calling this PageHistoryItem or similar to be easier to understand, but since it already exists as is and is being
    // used by the entire browser history process we have to keep it.
    public class HistoryData
    {
        /// <summary>
        /// Parsed form of Url, kept in step by the Url setter; it is null when the URL is blank or
        /// fails to parse, and only UrlWithoutProtocol reads it.
        /// </summary>
        private Uri internalUri;
        private string _url = string.Empty;
        [Column(Name = "url")]
        public string Url  //address of the page in the db
        {
            get { return _url; }
            private set
            {
                // Parsing only happens when the value changes, so assigning the same string again
                // leaves internalUri untouched.
                if (_url != value)
                {
                    _url = value;
                    Uri tempUri;
                    if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out tempUri))
                    {
                        internalUri = null;
                        return;
                    }
                    internalUri = tempUri;
                }
            }
        }
        [Column(Name= "title")]   
        public string Title { get; private set; } //title of the page in the db

        public string UrlWithoutProtocol
        {
            get
            {
                if (internalUri != null && internalUri.IsAbsoluteUri && !string.IsNullOrWhiteSpace(internalUri.Authority))
                {
                    int i = this.Url.IndexOf(internalUri.Authority);
                    if (i >= 0)
                    {
                        return this.Url.Substring(i);
                    }
                }
                Match m = protocolMatch.Match(this.Url);
                return (m != null && m.Success && m.Index == 0) ? this.Url.Substring(m.Length) : this.Url;
            }
        }

        /// <summary>
        /// Matches any run of word characters followed by a colon and two or more slashes.
        /// </summary>
        private static Regex protocolMatch = new Regex(@"\w*://+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public HistoryData()
        {
        }

        public HistoryData(string inUrl, string inTitle)
        {
            this.Url = inUrl;
            this.Title = inTitle;
        }
                
    } //end public class HistoryData

    public class BrowserHistory : BindableBase
    {
        private static Database _db;
        /// <summary>
        /// Static limit read from Pref.MaxHistoryCount (default 300) on each ReInitialize; both
        /// stores are cut to this many entries when something is added.
        /// </summary>
        private static long _historySize;
        private List<HistoryData> _localHistory = new List<HistoryData>();
        /// <summary>
        /// Maps each URL to its entry in _localHistory so a URL appears at most once; both
        /// collections are only changed together while holding the _localHistory lock.
        /// </summary>
        private Dictionary<string, HistoryData> _localHistoryLookup = new Dictionary<string, HistoryData>();

        private PageNavigationData _lastNavData;
        private static BrowserHistory _instance;

        // We could pull _userHistoryCached out and store it in Database. This will prevent this from growing unbounded per signed-in-User, and also make it generic. But it's not that big a deal.
        private bool _userHistoryDataChanged = true; // Start out dirty - We need to get the data for the first time.
        /// <summary>
        /// Holds the signed-in user's rows from the last query and is reused only while
        /// _userHistoryDataChanged is false; the two counters below only feed log messages.
        /// </summary>
        private List<HistoryData> _userHistoryCached = null;
        private long _getHistorySnapshotUncached = 0L;
        private long _getHistorySnapshotCached = 0L;

        public static BrowserHistory Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new BrowserHistory();
                return _instance;
            }
        }

        /// <summary>
        /// Reloads the size limit and empties the in-memory list; the per-user table is left as is,
        /// and a smaller limit is only applied there on the next add.
        /// </summary>
        public void ReInitialize()
        {
            _historySize = PrefCache.Instance.GetPref("Pref.MaxHistoryCount", 300L, true);
            DeleteHistory(false);
        }

        private BrowserHistory()
        {
            _db = Database.Instance;
            ReInitialize();
        }

        private void ClearUserHistoryCache()
        {
            _userHistoryDataChanged = true;
            _userHistoryCached = null;
        }

        public List<HistoryData> GetHistorySnapshot()
        {
            // Signed-in callers all receive the cached list object itself, not a copy, reflecting
            // the table as of the last query.
            if (UserAccount.Active.IsSignedIn)
            {
                if (_userHistoryDataChanged)
                {

                    using (var context = Database.Instance.OpenUserContext(null, true))
                    {
                        // Ordered by urlindex descending, the same order the pruning in
                        // AddToHistory uses to decide which rows fall past the limit.
                        IEnumerable<HistoryData> rows = _db.Query<HistoryData>("SELECT url, title FROM history ORDER BY urlindex DESC;", context);
                        _userHistoryCached = rows.ToList();
                        _userHistoryDataChanged = false;
                    }
                    _logger.Info("GetHistorySnapshot not cached {0}", ++_getHistorySnapshotUncached);
                }
                else
                {
                    _logger.Info("GetHistorySnapshot cached {0}", ++_getHistorySnapshotCached);
                }
                return _userHistoryCached;
            }
            // Signed-out callers get a copy taken under the lock, so later adds don't alter a list
            // already handed out.
            lock (_localHistory)
            {
                // We don't reallly track all changes to _localHistory, so just clear the cache each time
                ClearUserHistoryCache();
                return new List<HistoryData>(_localHistory);
            }
        }

        public List<HistoryData> History
        {
            get { return GetHistorySnapshot(); }
        }

        private static readonly Logger _logger = LogManager.GetLogger("BrowserHistory");
        
        /// <summary>
        /// Deletes all history
        /// </summary>        
        public void DeleteHistory(bool isPerUser)
        {
            // The cache is marked dirty before the early return, so even a skipped delete makes
            // the next signed-in snapshot query again.
            ClearUserHistoryCache();
            // We don't delete non-per-user histories for individual User accounts
            if (!UserAccount.Active.IsSignedIn && isPerUser)
                return;
            if (isPerUser)
            {
                // The per-user table is emptied inside a transaction for the active screen name;
                // this branch leaves the in-memory list alone.
                using (var context = new SqlTransactionWrapper(UserAccount.ActiveScreenname, true, null))
                {
                    _db.ExecuteWithTransactionWrapper(context, "DELETE FROM history;");
                    context.Commit(false);
                }
            }
            else
                lock (_localHistory)
                {
                    _localHistory.Clear();
                    _localHistoryLookup.Clear();
                }
            OnPropertyChanged(() => History);
        }

        /// <summary>
        /// Signing out clears the in-memory list; a completed sign-in only resets the last
        /// navigation and notifies History, whose snapshot now comes from the database.
        /// </summary>
        public void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (!UserAccount.Active.IsSignedIn)
            {
                DeleteHistory(false);

                _lastNavData = null;
            }
            else if (e.Change == UserAccount.UserChange.signedInComplete)
            {
                _lastNavData = null;
                OnPropertyChanged(() => History);
            }
        }

        /// <summary>
        /// Signed-out add: every entry of the newline-separated redirectedFromUrl is removed first,
        /// then any older entry for url, and url is inserted at the front, so a redirect chain
        /// leaves only its final page. With a limit of 300 and 300 entries, a new URL makes 301 and
        /// the oldest is dropped from both list and lookup.
        /// </summary>
        private void AddToHistoryCommon(string url, string title, string redirectedFromUrl)
        {
            if (string.IsNullOrEmpty(url) || _db == null)
                return;
            lock (_localHistory)
            {
                HistoryData hit = null;
                if (string.IsNullOrEmpty(title))
                    title = url;
                if (!string.IsNullOrEmpty(redirectedFromUrl))
                {
                    foreach (var redirectedFrom in redirectedFromUrl.Split('\n'))
                    {
                        if (!string.IsNullOrEmpty(redirectedFrom) && _localHistoryLookup.TryGetValue(redirectedFrom, out hit))
                        {
                            _localHistory.Remove(hit);
                            _localHistoryLookup.Remove(redirectedFrom);
                        }
                    }
                }
                if (_localHistoryLookup.TryGetValue(url, out hit))
                {
                    _localHistory.Remove(hit);
                    _localHistoryLookup.Remove(url);
                }
                var newHit = new HistoryData(url, title);
                _localHistory.Insert(0, newHit);
                _localHistoryLookup[url] = newHit;
                // Lookup keys of the overflow entries are removed before RemoveRange drops them
                // from the list, keeping the two collections in step.
                if (_localHistory.Count > _historySize)
                {
                    foreach (var toRemove in _localHistory.GetRange((int)_historySize, _localHistory.Count - (int)_historySize))
                    {
                        _localHistoryLookup.Remove(toRemove.Url);
                    }
                    _localHistory.RemoveRange((int)_historySize, _localHistory.Count - (int)_historySize);
                }
            }
            OnPropertyChanged(() => History);
        }

        /// <summary>
        /// Adds an item to the history list.  Whenever we add to this list we need to make sure any matching item for a redirect gets removed.
        /// </summary>
        /// <param name="title">Title the user typed in.</param>
        /// <param name="url">url typed in.</param>
        public void AddToHistory(string url, string title = null, string redirectedFromUrl = null)
        {
            ClearUserHistoryCache();
            // The cache is already cleared even when the URL is rejected here; about:blank is
            // compared after lowercasing, so any casing of it is skipped.
            if (string.IsNullOrEmpty(url) || _db == null || url.ToLower().CompareTo("about:blank") == 0)
                return;
            if (string.IsNullOrEmpty(title))
                title = url;
            if (!UserAccount.Active.IsSignedIn)
            {
                AddToHistoryCommon(url, title, redirectedFromUrl);
                return;
            }

            // Signed-in add mirrors the in-memory path in SQL: redirect sources and any old row
            // for url are deleted, the new row is inserted and committed, then extra rows are
            // pruned.
            using (var context = new SqlTransactionWrapper(UserAccount.ActiveScreenname, true, null))
            {
                //search for anything redirecting to this page and remove it
                if (!string.IsNullOrEmpty(redirectedFromUrl))
                {
                    foreach (var redirectedFrom in redirectedFromUrl.Split('\n'))
                    {
                        if (!string.IsNullOrEmpty(redirectedFrom))
                            _db.ExecuteWithTransactionWrapper(context, "DELETE FROM history WHERE (url={0});", redirectedFrom);
                    }
                }

                _db.ExecuteWithTransactionWrapper(context, "DELETE FROM history WHERE (url={0});", url);
                _db.ExecuteWithTransactionWrapper(context, "INSERT INTO history (url, title) VALUES ({0}, {1});", url, title);
                context.Commit(true);

                // Every urlindex is read highest first; removing the first _historySize values
                // leaves only the rows past the limit, which are deleted one by one. For example,
                // 302 rows with a limit of 300 deletes the two lowest urlindex values.
                List<int> urlindexList = _db.Query<int>("SELECT urlindex FROM history ORDER BY urlindex DESC;", context.Context).ToList();
                if (urlindexList.Count > _historySize)
                {
                    urlindexList.RemoveRange(0, (int)_historySize);
                    foreach (var kill in urlindexList)
                        _db.ExecuteWithTransactionWrapper(context, "DELETE FROM history WHERE (urlindex={0});", kill);
                    context.Commit(false);
                }
            }
            OnPropertyChanged(() => History);
        }

        /// <summary>
        /// Any exception, including one from a null navData, is logged and swallowed; _lastNavData
        /// is updated only when the add throws nothing.
        /// </summary>
        public void AddToHistory(PageNavigationData navData)
        {
            try
            {
                this.AddToHistory(navData.Url, navData.Title, navData.RedirectedFrom);
                _lastNavData = navData;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception thrown while adding URL to history.");
            }
        }
    } // end public class BrowserHistory
} // end namespace QuavaVex.Models
