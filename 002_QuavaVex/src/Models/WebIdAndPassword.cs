/*
 * Stores saved web credentials, one row per domain and id pair, holding the password and a
 * last-used Java-style timestamp. Rows are written through Database.Instance, inside either a
 * context passed by the caller or one supplied by WithUserContext or WithContext. Lookups by
 * domain return the most recently used entries first. Each insert, update or delete raises the
 * static SavedPasswordChanged event asynchronously on the WPF application dispatcher. Setters go
 * through SetProperty, so changes also reach bindings.
 */
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Windows;

namespace QuavaVex.Models
{
    [Table(Name = "webIdAndPassword")]
    public class WebIdAndPassword : BindableBase, Database.IDataRow, IDisposable
    {
        static Logger _logger = LogManager.GetLogger("WebPassword");

        #region Properties
        private string _domain;
        /// <summary>
        /// Domain and Id together form the composite primary key, and every lookup in this class
        /// matches on both or on Domain alone.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "domain")]
        public string Domain
        {
            get { return _domain; }
            set { SetProperty(ref _domain, value); }
        }

        private string _id;
        [Column(IsPrimaryKey = true, Name = "id")]
        public string Id
        {
            get { return _id; }
            set { SetProperty(ref _id, value); }
        }

        private string _webPassword;
        [Column(Name = "webPassword")]
        public string WebPassword
        {
            get { return _webPassword; }
            set { SetProperty(ref _webPassword, value); }
        }

        private long _lastUsed;
        /// <summary>
        /// The domain lookups sort by this value in descending order, so a larger value means the
        /// entry was used more recently.
        /// </summary>
        [Column(Name = "lastUsed")]
        public long LastUsed
        {
            get { return _lastUsed; }
            set { SetProperty(ref _lastUsed, value); }
        }
        #endregion

        public WebIdAndPassword()
            : base()
        {
            // A new object is stamped with the current time, so an unsaved entry already counts as
            // just used.
            LastUsed = DateUtil.JavaTimeNow();
        }

        #region IDataRow
        private DataContext _dbContext;
        public DataContext DbContext
        {
            get { return _dbContext; }
            set { _dbContext = value; }
        }

        /// <summary>
        /// Returns the stored row with the same Domain and Id, or null when lookupTable is not a
        /// WebIdAndPassword table or holds no such row.
        /// </summary>
        public Database.IDataRow FindRowToUpdate(ITable lookupTable)
        {
            var tbl = lookupTable as Table<WebIdAndPassword>;
            if (tbl == null)
            {
                return null;
            }
            return (from x in tbl where (x.Domain == Domain && x.Id == Id) select x).SingleOrDefault();
        }
        #endregion //IDataRow

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only drops the reference to the data context; the context itself is not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dbContext = null;
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// IsDelete tells listeners whether Item was removed (true) or inserted or updated (false).
        /// </summary>
        public class SavedPasswordChangedEventArgs : EventArgs
        {
            public SavedPasswordChangedEventArgs(bool isDelete, WebIdAndPassword item)
            {
                IsDelete = isDelete;
                Item = item;
            }

            public bool IsDelete { get; private set; }
            public WebIdAndPassword Item { get; private set; }
        }

        /// <summary>
        /// The event is static, so subscribers hear about changes to any saved credential, and each
        /// handler stays referenced until it is removed.
        /// </summary>
        public static event EventHandler<SavedPasswordChangedEventArgs> SavedPasswordChanged;
        #endregion //Events


        /// <summary>
        /// Inserts or replaces this row in the user database. With useCurrentTimeStamp, LastUsed is
        /// refreshed first, so the entry becomes the newest for its domain. Submitting is skipped
        /// only when a context is passed and doSubmit is false, which leaves the submit to the
        /// caller.
        /// </summary>
        public void InsertOrUpdate(DataContext inContext = null, bool useCurrentTimeStamp = false, bool doSubmit = true)
        {
            Database.Instance.WithUserContext(userContext =>
            {
                if (useCurrentTimeStamp)
                {
                    LastUsed = DateUtil.JavaTimeNow();
                }
                Database.Instance.InsertOrReplace(this, userContext);
                if (doSubmit || inContext == null)
                {
                    Database.Instance.Submit(userContext);
                }
                // The event fires even when the submit is deferred, so listeners may see a change
                // that is not yet committed.
                NotifyChanges(new SavedPasswordChangedEventArgs(false, this));
            }, inContext);
        }

        public void Delete(DataContext inContext = null)
        {
            // Unlike InsertOrUpdate, this uses WithContext and passes
            // !UserAccount.Active.IsSignedIn as its third argument. It submits immediately, and
            // when no row matches, nothing is deleted but the delete event still fires.
            Database.Instance.WithContext(context =>
            {
                var inst = Database.Instance;
                var tbl = inst.GetTable<WebIdAndPassword>(context);
                if (tbl != null)
                {
                    var rowChange = (from p in tbl where p.Domain == Domain && p.Id == Id select p).SingleOrDefault();
                    if (rowChange != null)
                    {
                        tbl.DeleteOnSubmit(rowChange);
                        inst.Submit(context);
                    }
                }
                NotifyChanges(new SavedPasswordChangedEventArgs(true, this));
            },inContext, !UserAccount.Active.IsSignedIn);
        }

        /// <summary>
        /// Return the last saved credentials for domain
        /// </summary>
        public static WebIdAndPassword CurrentForDomain(string domain, DataContext inContext = null)
        {
            WebIdAndPassword retVal = null;
            Database.Instance.WithUserContext(userContext =>
            {
                var query = from x in Database.Instance.GetTable<WebIdAndPassword>(userContext)
                            where x.Domain == domain
                            orderby x.LastUsed descending
                            select x;

                // An empty result leaves retVal null. Otherwise the first row, the one with the
                // largest LastUsed, is returned.
                if (true == query?.Any())
                {
                    retVal = query.ToList()[0];
                }
            },inContext);
            return retVal;
        }

        /// <summary>
        /// Return the all saved credentials for domain
        /// </summary>
        public static List<WebIdAndPassword> AllCurrentForDomain(string domain, DataContext inContext = null)
        {
            List<WebIdAndPassword> retVal = null;
            Database.Instance.WithUserContext(userContext =>
            {
                var query = from x in Database.Instance.GetTable<WebIdAndPassword>(userContext)
                            where x.Domain == domain
                            orderby x.LastUsed descending
                            select x;

                // A domain with no entries yields null rather than an empty list, so callers must
                // check for null.
                if (true == query?.Any())
                {
                    retVal = query.ToList();
                }
            }, inContext);
            return retVal;
        }
        #region Private

        /// <summary>
        /// The handler runs later through InvokeAsync, after the current operation returns. Without
        /// a current application or dispatcher, the notification is dropped.
        /// </summary>
        private void NotifyChanges(SavedPasswordChangedEventArgs eventArgs)
        {
            if (null != Application.Current && null != Application.Current.Dispatcher)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        SavedPasswordChanged?.Invoke(this, eventArgs);
                    });
            }
        }
        #endregion //Private
    }
}
