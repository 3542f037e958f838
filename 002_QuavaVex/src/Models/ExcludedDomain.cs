/*
 * Maps one row of the excludedDomain table, keyed by domain, and offers helpers that query, insert
 * or replace, and delete rows through Database.Instance. When no context is passed in, each helper
 * opens a user context itself. InsertOrUpdate and Delete raise the static ExcludedDomainChanged
 * event through NotifyChanges. The event is queued on the WPF application dispatcher, so handlers
 * run later on the UI thread. Handlers receive the instance the change was made through and
 * whether it was a removal.
 */
using QuavaVex.Util;
using static QuavaVex.Models.Database;
using NLog;
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Windows;

namespace QuavaVex.Models
{    
    [Table(Name = "excludedDomain")]
    public class ExcludedDomain : IDataRow
    {        
        /// <summary>
        /// Event data: IsDelete is true for a removal, and Item is the ExcludedDomain the change
        /// was made through.
        /// </summary>
        public class ExcludedDomainChangedEventArgs : EventArgs
        {
            public bool IsDelete { get; private set; }
            public ExcludedDomain Item { get; private set; }
            public ExcludedDomainChangedEventArgs(bool isDelete, ExcludedDomain item)
            {
                IsDelete = isDelete;
                Item = item;                
            }
        }

        /// <summary>
        /// Static, so subscribers hear changes made through any instance. It is raised only from
        /// NotifyChanges.
        /// </summary>
        public static event EventHandler<ExcludedDomainChangedEventArgs> ExcludedDomainChanged;

        private DataContext _dbContext;

        private static Logger _logger = LogManager.GetLogger(nameof(ExcludedDomain));

        [Column(IsPrimaryKey = true, Name = "domain")]
        public string Domain { get; set; }

        public DataContext DbContext
        {
            get { return _dbContext; }
            set { _dbContext = value; }
        }

        public IDataRow FindRowToUpdate(ITable lookupTable)
        {
            var table = lookupTable as Table<ExcludedDomain>;
            if (table != null)
            {
                // Domain is the primary key, so at most one stored row can match; null means the
                // domain is not stored yet.
                return table.Where(x => x.Domain == Domain)
                .SingleOrDefault(); ;
            }
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dbContext = null;
            }
        }

        /// <summary>
        /// Replaces a stored row with the same domain, or inserts a new one. With doSubmit false
        /// the change stays pending in the context until the caller submits it, yet listeners are
        /// notified at once.
        /// </summary>
        public void InsertOrUpdate(DataContext context = null, bool doSubmit = true)
        {
            if (context == null) context = Database.Instance.OpenUserContext(loadSyncRow: true);
            if (context != null)
            {
                Database.Instance.InsertOrReplace(this, context);
                if (doSubmit) Database.Instance.Submit(context);
                NotifyChanges(new ExcludedDomainChangedEventArgs(false, this));
            }
            else
            {
                _logger.Warn("ExcludedDomain.Update - unable to insert or update, unable to get a user context.");
            }
        }

        /// <summary>
        /// True only when a stored row has this domain. If no user context can be opened, the
        /// domain is reported as excluded.
        /// </summary>
        public static bool IsExcluded(string domain, DataContext context = null)
        {
            if (context == null) context = Database.Instance.OpenUserContext(loadSyncRow: true);
            if (context != null)
            {
                var domains = Database.Instance.GetTable<ExcludedDomain>(context);
                var match = domains.Where(row => row.Domain == domain).SingleOrDefault();
                return match != null;
            }
            else
            {
                _logger.Warn("ExcludedDomain.IsExcluded - unable to get a user context.");
                return true; 
            }
        }

        public void Delete(DataContext inContext = null)
        {
            // The work runs inside WithContext, which is given inContext and a flag that is true
            // when the active user is not signed in.
            Database.Instance.WithContext((context) =>
            {
                var table = Database.Instance.GetTable<ExcludedDomain>(context);
                if (table != null)
                {
                    var row = table.Where(e => e.Domain == Domain)
                        .SingleOrDefault();
                    // When no stored row matches, nothing is deleted, but listeners are still told
                    // of a delete.
                    if (row != null)
                    {
                        table.DeleteOnSubmit(row);
                        Database.Instance.Submit(context);
                    }
                    NotifyChanges(new ExcludedDomainChangedEventArgs(true, this));
                }
                else
                {
                    _logger.Warn("ExcludedDomain.Delete - unable to get table");
                }
            }, inContext, !UserAccount.Active.IsSignedIn);
        }

        private void NotifyChanges(ExcludedDomainChangedEventArgs eventArgs)
        {
            // Without a running WPF application or dispatcher the event is not raised at all.
            // InvokeAsync only queues the handlers, so a caller on the UI thread returns before
            // they run.
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ExcludedDomainChanged?.Invoke(this, eventArgs);
                });
            }
        }
    }
}
