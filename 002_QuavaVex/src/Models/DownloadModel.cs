/*
 * Loads saved download records from the user database into one shared observable collection, and
 * deletes them from both that collection and the database. The Get methods clear the collection
 * before querying, while AddEmailAttachments appends to what is already there, so the order of
 * calls decides what the collection shows. Every query goes through InternalAddDownloads, and each
 * removal opens its own user context.
 */
using System;
using System.Data.Linq;
using System.Linq;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using QuavaVex.Util;

namespace QuavaVex.Models
{
    /// <summary>
    /// Model for tracking the download results for attachments and downloads.
    /// </summary>
    public class DownloadModel
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("downloadModel");

        /// use singleton pattern
        private static DownloadModel _instance = null;

        protected DownloadModel()
        {
        }

        /// <summary>
        /// Created on first access and then reused for every later call.
        /// </summary>
        public static DownloadModel Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new DownloadModel();
                return _instance;
            }
        }

        /// <summary>
        /// Hands out the collection held by ObservableCollectionManager, so every caller and every
        /// method here read and change the same list.
        /// </summary>
        public ObservableCollectionWithAppend<CombinedDownload> SelectedDownloads
        {
            get { return ObservableCollectionManager.SelectedDownloads; }
        } 

        public ObservableCollectionWithAppend<CombinedDownload> InternalAddDownloads(DateTime? since = null, DataContext userContext = null, bool? getAttachments = null, string[] mailUids = null)
        {
            // Stays zero when since is null, so the DownloadTime >= filter below keeps every row
            // with a non-negative time.
            var sinceJavaTime = 0L;
            if (since != null)
                sinceJavaTime = DateUtil.ToJavaTime(since.Value);

            Database.Instance.WithUserContext(context =>
            {
                var combinedDownload = context.GetTable<CombinedDownload>();
                // With no attachment flag, the query filters neither by attachment nor by
                // mailUids. The uids only narrow the result when getAttachments is set, and a null
                // array skips the Id check.
                if (getAttachments == null)
                {
                    SelectedDownloads.Append(from row in combinedDownload
                                             where row.DownloadTime >= sinceJavaTime
                                             select row);            
                }
                else
                {
                    SelectedDownloads.Append(from row in combinedDownload
                                             where row.DownloadTime >= sinceJavaTime && row.IsAttachment == getAttachments.Value && (mailUids == null || mailUids.Contains(row.Id))
                                             select row);                            
                }
            });

            return SelectedDownloads;
        }

        public ObservableCollectionWithAppend<CombinedDownload> GetAllDownloads(DateTime? since = null, DataContext userContext = null)
        {
            SelectedDownloads.Clear();
            return InternalAddDownloads(since, userContext);
        }

        public ObservableCollectionWithAppend<CombinedDownload> GetWebDownloads(DateTime? since = null, DataContext userContext = null)
        {
            SelectedDownloads.Clear();
            return InternalAddDownloads(since, userContext, false);
        }

        /// <summary>
        /// Appends without clearing, so these attachments land after whatever the collection
        /// already holds. Calling with no uids passes an empty array, which matches no rows.
        /// </summary>
        public ObservableCollectionWithAppend<CombinedDownload> AddEmailAttachments(DataContext userContext = null, params string[] mailUids)
        {
            return InternalAddDownloads(null, userContext, true, mailUids);
        }

        public ObservableCollectionWithAppend<CombinedDownload> GetEmailAttachments(DataContext userContext = null)
        {
            SelectedDownloads.Clear();
            return InternalAddDownloads(null, userContext, true);
        }

        public void Remove(CombinedDownload item)
        {
            if (item == null)
                return;

            // Since item objects may or may not be the original instances from tracking, checking the collection may result in a false remove fail. 
            // So, we have to check the properties before failing and deleting from the database.
            if (!SelectedDownloads.Remove(item))
            {
                // Fallback for when the item is a look-alike copy rather than the tracked
                // instance. It matches on Id, DownloadTime, SourceUrl and NameOrPath.
                var download = SelectedDownloads.FirstOrDefault(d => d.Id == item.Id && d.DownloadTime == item.DownloadTime && d.SourceUrl == item.SourceUrl && d.NameOrPath == item.NameOrPath);
                if (download != null)
                {
                    SelectedDownloads.Remove(download);
                }
            }

            // The database delete runs even when no match was found in the collection.
            using (var ctxt = Database.Instance.OpenUserContext())
            {
                item.DbContext = ctxt;
                if (!item.Remove(ctxt))
                {
                    _logger.Error("Failed to remove download from db. Id: {0} downloadTime: {1} isAttachment: {2}",
                        item.Id, item.DownloadTime, item.IsAttachment);
                }
            }
        }

        public void ClearAll()
        {
            using (var ctxt = Database.Instance.OpenUserContext())
            {
                // GetAllDownloads clears the collection and reloads it with every stored row, so
                // this loop deletes all records through one shared context, not only those shown
                // before.
                foreach (var d in GetAllDownloads())
                {
                    d.DbContext = ctxt;
                    d.Remove(ctxt);
                }
            }
            // Empties the collection the reload filled, since the loop only calls Remove on each
            // row.
            SelectedDownloads.Clear();
        }
    }
}
