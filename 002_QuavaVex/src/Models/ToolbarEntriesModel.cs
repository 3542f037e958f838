/*
 * Reads and writes the toolbarEntries table, which places toolbar items at positions. Each method
 * runs inside Database.Instance.WithContext, passing an optional existing context and the
 * defaultToolbar flag, and works on the table through GetTable and Submit. Errors raised inside
 * each try block are logged to the Toolbar logger and swallowed, so callers get the default result
 * (0, null or an empty list) instead of an exception. Writers can queue inserts without
 * submitting, so a batch is committed by a single Submit.
 */
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;

namespace QuavaVex.Models
{
    public class ToolbarEntriesModel
    {
        static Logger _logger = LogManager.GetLogger("Toolbar");
        /// <summary>
        /// Positions written by StoreEntriesList and AppendToCarouselDB start here. Three entries
        /// stored by StoreEntriesList occupy positions 10, 11 and 12.
        /// </summary>
        public const int CAROUSEL_POSITION_OFFSET = 10;

        /// <summary>
        /// Counts every row in the table of the chosen context, or returns 0 if the count fails.
        /// </summary>
        public static int GetEntryCount(Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            int retVal = 0;
            Database.Instance.WithContext(tartgetDBContext =>
            {
                try
                {
                    var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                    retVal = tbl.Count();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("While getting count of toolbar entries."));
                }
            }, dbContext, defaultToolbar);
            return retVal;
        }

        /// <summary>
        /// This method always passes a null context, so only defaultToolbar picks the database.
        /// </summary>
        public static List<ToolbarEntriesData> GetAllToolbarEntries(bool sortByPosition = true, bool defaultToolbar = false)
        {
            List<ToolbarEntriesData> result = new List<ToolbarEntriesData>();
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                try
                {
                    // Entries are ordered by ascending position when sortByPosition is set, and
                    // left unsorted otherwise.
                    result = sortByPosition ? (from c in tbl.OrderBy(t => t.position) select c).ToList<ToolbarEntriesData>() : tbl.ToList<ToolbarEntriesData>();
                }
                catch(Exception ex)
                {
                    _logger.Error(ex, string.Format("While getting all toolbar entries."));
                }
            }, null, defaultToolbar);
            return result;
        }

        /// <summary>
        /// Returns the highest item_id at or above ToolbarHandler.INITIAL_USER_ID, so lower ids are
        /// ignored. Returns 0 when no such entry exists or the query fails.
        /// </summary>
        public static int GetLastEntryID(Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            int retVal = 0;
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                try
                {
                    // Descending order puts the highest id first, and that first element is the
                    // one read.
                    var query = (from x in tbl where x.item_id >= ToolbarHandler.INITIAL_USER_ID orderby x.item_id descending select x);
                    if (query.Count() > 0)
                    {
                        retVal = query.ToList()[0].item_id;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("While toolbar entry at postion."));
                }
            }, dbContext, defaultToolbar);
            return retVal;
        }

        /// <summary>
        /// Returns the first entry whose position equals pos, or null when none matches or the
        /// query fails.
        /// </summary>
        public static ToolbarEntriesData GetEntryAtPosition(int pos, bool defaultToolbar = false)
        {
            ToolbarEntriesData retVal = null;
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                try
                {
                    var query = from t in tbl where t.position == pos select t;
                    if (query.Count() > 0)
                    {
                        retVal = query.ToList()[0];
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("While toolbar entry at postion."));
                }
            }, null, defaultToolbar);
            return retVal;
        }

        /// <summary>
        /// Queues input for insertion. With submit false the insert stays pending in the context
        /// until a later Submit, which lets StoreEntriesList commit a whole batch at once.
        /// </summary>
        public static void StoreEntry(ToolbarEntriesData input, bool submit = true, Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                try
                {
                    tbl.InsertOnSubmit(input);
                    if (submit)
                    {
                        Database.Instance.Submit(tartgetDBContext);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Error saving entry."));
                }
            }, dbContext, defaultToolbar);
        }

        /// <summary>
        /// Writes one entry per item, in collection order. Uids come from the current Java-style
        /// timestamp, incremented per item, so items stored at time T get uids T, T+1 and T+2 with
        /// positions 10, 11 and 12.
        /// </summary>
        public static void StoreEntriesList(ICollection<ToolbarItemData> input, Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            Database.Instance.WithContext(tartgetDBContext =>
            {
                try
                { 
                    int pos = CAROUSEL_POSITION_OFFSET;
                    long dupCheckId = DateUtil.JavaTimeNow();
                    foreach (var item in input)
                    {
                        ToolbarEntriesData entry = new ToolbarEntriesData();
                        entry.uid = dupCheckId.ToString();
                        entry.item_id = item.Uid;
                        entry.position = pos;
                        dupCheckId++; pos++; //increment for next loop

                        // Entry inserts are queued unsubmitted in the working context and
                        // committed by the Submit after the loop. Each item, by contrast, is
                        // stored and submitted at once through ToolbarItemModel.StoreItem, using
                        // the caller's context and flag.
                        StoreEntry(entry, false, tartgetDBContext as Database.UserDbContext, false);
                        ToolbarItemModel.StoreItem(item, true, dbContext, defaultToolbar);
                    }
                    Database.Instance.Submit(tartgetDBContext);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Error saving entries list."));
                }
            }, dbContext, defaultToolbar);
        }

        /// <summary>
        /// Appends one entry for input after the existing ones. With three entries already stored,
        /// its position is 3 + 10 = 13. Its uid is a new GUID string rather than a timestamp.
        /// </summary>
        public static void AppendToCarouselDB(ToolbarItemData input, Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            Database.Instance.WithContext(tartgetDBContext =>
            {
                try
                { 
                    // The count is taken with the working context, so the position comes from the
                    // table the insert goes into.
                    int pos = GetEntryCount(tartgetDBContext as Database.UserDbContext) + ToolbarEntriesModel.CAROUSEL_POSITION_OFFSET;
                    Guid id = Guid.NewGuid();
                    ToolbarEntriesData entry = new ToolbarEntriesData();
                    entry.uid = id.ToString();
                    entry.item_id = input.Uid;
                    entry.position = pos;

                    var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                    tbl.InsertOnSubmit(entry);
                    Database.Instance.Submit(tartgetDBContext);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Error appending item to carousel DB."));
                }
            }, dbContext, defaultToolbar);
        }

        /// <summary>
        /// Deletes every toolbarEntries row in one submit. The toolbar items themselves stay;
        /// RemoveAllToolbarItems clears those, so clearing both tables needs both calls.
        /// </summary>
        public static void RemoveAllEntries(Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbl = Database.Instance.GetTable<ToolbarEntriesData>(tartgetDBContext);
                try
                {
                    // Nothing is deleted when GetTable yields null.
                    if (null != tbl)
                    {
                        var query = from p in tbl select p;
                        tbl.DeleteAllOnSubmit(query.ToList());
                        Database.Instance.Submit(tartgetDBContext);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Error removing all entries."));
                }
            }, dbContext, defaultToolbar);
        }

        /// <summary>
        /// Deletes every row of the ToolbarItemData table in one submit and leaves toolbarEntries
        /// untouched.
        /// </summary>
        public static void RemoveAllToolbarItems(Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbl = Database.Instance.GetTable<ToolbarItemData>(tartgetDBContext);
                try
                {
                    if (null != tbl)
                    {
                        var query = from p in tbl select p;
                        tbl.DeleteAllOnSubmit(query.ToList());
                        Database.Instance.Submit(tartgetDBContext);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Error removing all toolbar items."));
                }
            }, dbContext, defaultToolbar);
        }
    }
}
