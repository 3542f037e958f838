/*
 * Persists the tabs open in each browser window to the signed-in user's database so they can be
 * listed later. OpenedTabTracker is the live object: assigning Url or Title writes its row at once
 * through InsertOrUpdate, Close deletes that row, and CloseFromBrowser deletes all rows of one
 * browser. OpenedTab is the row type, and its static methods read rows back: one distinct browser
 * index at a time, each row of one browser, or a single row. Reads and deletes are skipped unless
 * a user is signed in and the app is not closing.
 */
using QuavaVex.Util;
using System;
using System.Data.Linq.Mapping;
using System.Linq;
using NLog;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Models
{
    /// <summary>
    /// Mapped to the openedTabs table; BrowserIndex and TabIndex together form the primary key, so
    /// there is one row per tab of a browser.
    /// </summary>
    [Table(Name ="openedTabs")]
    public class OpenedTab
    {
        [Column(Name = "browserIndex", IsPrimaryKey = true)]
        public long BrowserIndex { get; set; }

        [Column(Name = "tabIndex", IsPrimaryKey = true)]
        public long TabIndex { get; set; }

        [Column(Name = "url")]
        public string Url { get; set; }
        [Column(Name = "title")]
        public string Title { get; set; }

        public OpenedTab() { }
        /// <summary>
        /// Copies the tracker's keys and current values into a new row, which InsertOrUpdate queues
        /// for insertion.
        /// </summary>
        public OpenedTab(OpenedTabTracker tracker)
        {
            BrowserIndex = tracker.BrowserIndex;
            TabIndex = tracker.TabIndex;
            Url = tracker.Url;
            Title = tracker.Title;
        }
        ~OpenedTab()
        {
        }

        /// <summary>
        /// Returns the row matching both indices, or null when none matches, no user is signed in,
        /// the app is closing or no context was returned. The composite key means SingleOrDefault
        /// sees at most one row.
        /// </summary>
        public static OpenedTab FindMatchingOpenedTab(long browserIndex, long tabIndex)
        {
            OpenedTab retVal = null;
            if (UserAccount.Active.IsSignedIn
                && !CommandHandler.Instance.AppIsClosing)
            {
                using (var dbContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    if (dbContext != null)
                    {
                        retVal = (from row in dbContext.GetTable<OpenedTab>()
                                  where row.BrowserIndex == browserIndex && row.TabIndex == tabIndex
                                  select row).SingleOrDefault();
                    }
                }
            }
            return retVal;
        }

        public delegate void TabCallback(OpenedTab tapInfo);
        /// <summary>
        /// Rows are read while the foreach enumerates the query, so every callback runs before the
        /// using block disposes the context.
        /// </summary>
        public static IQueryable<OpenedTab> EachSavedTabInBrowser(long browserIndex, TabCallback callback)
        {
            IQueryable<OpenedTab> retVal = null;
            if (UserAccount.Active.IsSignedIn
                && !CommandHandler.Instance.AppIsClosing)
            {
                using (var dbContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    if (dbContext != null)
                    {
                        var savedTabs = from row in dbContext.GetTable<OpenedTab>()
                                        where row.BrowserIndex == browserIndex
                                        select row;
                        if (savedTabs != null)
                        {
                            foreach (var tab in savedTabs)
                            {
                                callback(tab);
                            }
                            return retVal;
                        }
                    }
                }
            }
            return retVal;
        }

        public delegate void BrowserCallback(long browserIndex);
        /// <summary>
        /// Ordering by BrowserIndex puts rows of the same browser next to each other, so comparing
        /// with the previous index reports each browser once.
        /// </summary>
        public static void EachSavedBrowser(BrowserCallback callback)
        {
            if (UserAccount.Active.IsSignedIn
                && !CommandHandler.Instance.AppIsClosing)
            {
                using (var dbContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    if (dbContext != null)
                    {
                        var savedTabs = from row in dbContext.GetTable<OpenedTab>()
                                        where true // everything
                                        orderby row.BrowserIndex
                                        select row;

                        if (savedTabs != null)
                        {
                            // For rows ordered as 3, 3, 7, the callback runs for 3 and then 7.
                            long previous = -1;
                            foreach (var tab in savedTabs)
                            {
                                if (previous != tab.BrowserIndex)
                                {
                                    previous = tab.BrowserIndex;
                                    callback(previous);
                                }
                            }
                            return;
                        }
                    }
                }
            }
        }
    }

    public class OpenedTabTracker
    {

        /// <summary>
        /// Shared counter, seeded once from the current time via DateUtil.ToJavaTime and
        /// incremented by each new tracker, so trackers created in one run get distinct TabIndex
        /// values.
        /// </summary>
        static long _nextIndex = DateUtil.ToJavaTime(DateTime.Now);

        public long BrowserIndex { get; set; }

        public long TabIndex { get; set; }

        private string _url;
        public string Url
        {
            get { return _url; }
            set
            {
                _url = value;
                // Each assignment writes to the database immediately, so setting Url and then
                // Title costs two lookups and two submits.
                InsertOrUpdate();
            }
        }
        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                InsertOrUpdate();
            }
        }

        public OpenedTabTracker()
        {
            TabIndex = _nextIndex++;
        }

        /// <summary>
        /// The fields are set directly, so constructing a tracker writes no row. The first write
        /// comes from a later Url or Title assignment or an InsertOrUpdate call.
        /// </summary>
        public OpenedTabTracker(string inUrl, string inTitle)
        {
            TabIndex = _nextIndex++;
            _url = inUrl;
            _title = inTitle;
        }

        /// <summary>
        /// Rebuilds a tracker from a saved row, keeping its TabIndex instead of drawing a new one,
        /// and writes nothing back.
        /// </summary>
        public OpenedTabTracker(OpenedTab dbSource)
        {
            BrowserIndex = dbSource.BrowserIndex;
            TabIndex = dbSource.TabIndex;
            _url = dbSource.Url;
            _title = dbSource.Title;
        }

        ~OpenedTabTracker()
        {
            UserAccount.ActiveUserChanged -= OnUserStateChange;
        }


        void OnUserStateChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // After a sign-in completes, the tab is written into the newly active user's database.
            if (e.Change == UserAccount.UserChange.signedInComplete)
            {
                InsertOrUpdate();
            }
        }

        /// <summary>
        /// Subscribes this tracker so OnUserStateChange can save it after sign-in; Close removes
        /// the subscription.
        /// </summary>
        public void TrackUserChanges()
        {
            UserAccount.ActiveUserChanged -= OnUserStateChange; // prevent double registration
            UserAccount.ActiveUserChanged += OnUserStateChange;
        }

        /// <summary>
        /// Upserts this tab. If a row with the same browser and tab index exists, its Url and Title
        /// are changed on the tracked row. Otherwise a row copied from this tracker is queued.
        /// Either way the context is submitted. It does not check sign-in or closing state and
        /// skips only when no context is returned.
        /// </summary>
        public void InsertOrUpdate()
        {
            using (var dbContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
            {
                if (dbContext != null)
                {
                    var table = dbContext.GetTable<OpenedTab>();
                    var savedTab = (from row in table
                                    where row.BrowserIndex == BrowserIndex && row.TabIndex == TabIndex
                                    select row).SingleOrDefault();
                    if (savedTab != null)
                    {
                        savedTab.Url = Url;
                        savedTab.Title = Title;
                    }
                    else
                    {
                        table.InsertOnSubmit(new OpenedTab(this));
                    }
                    Database.Instance.Submit(dbContext);
                }
            }
        }

        /// <summary>
        /// The row is deleted except while the app or all windows are closing or the user is
        /// switching. In those cases it stays for EachSavedBrowser and EachSavedTabInBrowser to
        /// find.
        /// </summary>
        public void Close()
        {
            if (UserAccount.Active.IsSignedIn
                && !CommandHandler.Instance.AppIsClosing
                && !WindowManager.Instance.AllWindowsClosing
                && !UserAccount.Active.IsSwitching)
            {
                using (var dbContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    if (dbContext != null)
                    {
                        var table = dbContext.GetTable<OpenedTab>();
                        var match = (from row in table
                                     where row.BrowserIndex == BrowserIndex && row.TabIndex == TabIndex
                                     select row).SingleOrDefault();
                        if (match != null)
                        {
                            table.DeleteOnSubmit(match);
                            Database.Instance.Submit(dbContext);
                        }
                    }
                }
            }
            UserAccount.ActiveUserChanged -= OnUserStateChange;
        }

        /// <summary>
        /// Deletes every row of one browser under the same conditions as Close. The Count check
        /// means nothing is submitted when the browser has no rows.
        /// </summary>
        public static void CloseFromBrowser(long browserIndex)
        {
            if (UserAccount.Active.IsSignedIn
                && !CommandHandler.Instance.AppIsClosing
                && !WindowManager.Instance.AllWindowsClosing
                && !UserAccount.Active.IsSwitching)
            {
                using (var dbContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    if (dbContext != null)
                    {
                        var table = dbContext.GetTable<OpenedTab>();
                        var match = from row in table
                                    where row.BrowserIndex == browserIndex
                                    select row;
                        if (match != null && 0 < match.Count())
                        {
                            table.DeleteAllOnSubmit(match);
                            Database.Instance.Submit(dbContext);
                        }
                    }
                }
            }
        }
    }
}
