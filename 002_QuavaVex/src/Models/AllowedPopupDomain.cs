/*
 * Maps one row of the allowedPopupDomain table, keyed by domain, for LINQ to SQL and the IDataRow
 * contract. FindRowToUpdate finds the stored row with the same domain in a given table. Dispose
 * drops the reference to the attached DataContext.
 */
using static QuavaVex.Models.Database;
using NLog;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;

namespace QuavaVex.Models
{
    [Table(Name = "allowedPopupDomain")]
    public class AllowedPopupDomain : IDataRow
    {
        private DataContext _dbContext;
        private static Logger _logger = LogManager.GetLogger(nameof(AllowedPopupDomain));

        [Column(IsPrimaryKey = true, Name = "domain")]
        public string Domain { get; set; }

        public DataContext DbContext
        {
            get { return _dbContext; }
            set { _dbContext = value; }
        }

        public IDataRow FindRowToUpdate(ITable lookupTable)
        {
            var table = lookupTable as Table<AllowedPopupDomain>;
            // A table of any other row type gives null, the same result as no match.
            if (table != null)
            {
                // Domain is the primary key, so at most one stored row can match; SingleOrDefault
                // gives null when none does.
                return table.Where(x => x.Domain == Domain)
                .SingleOrDefault(); 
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
    }
}
