using QuavaVex.Util;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;

namespace QuavaVex.Models
{
    public class ToDownload
    {
        #region Local (lightweight) processing
        public static void AddMailsToAttachmentQueue(params string[] uids)
        {
            // An empty call returns without touching the database.
            if (uids.Any())
            {
                Database.Instance.WithUserWrapper((userWrapper) =>
                {
                    // INSERT OR IGNORE makes SQLite skip a row that would break a table constraint
                    // instead of raising an error.
                    foreach (var uid in uids)
                        Database.Instance.ExecuteWithTransactionWrapper(userWrapper,
                            "INSERT OR IGNORE INTO toDownload (mailUid, partName) VALUES ({0}, 'attachments')",
                            uid);
                });
            }
        }

        public static IEnumerable<string> GetMailsInAttachmentQueue(System.Data.Linq.DataContext userReadContext)
        {
            // Yields each queued uid as text, taken from the first column of each row.
            return Database.Instance.Query("SELECT mailUid FROM toDownload WHERE partName = 'attachments'", userReadContext)
                                             .Select(d => d[0].ToString());
        }

        public static void RemoveMailsFromAttachmentQueue(params string[] uids)
        {
            if (uids.Any())
            {
                Database.Instance.WithUserWrapper((userWrapper) =>
                {
                    foreach (var uid in uids)
                        Database.Instance.ExecuteWithTransactionWrapper(userWrapper,
                            "DELETE FROM toDownload WHERE (mailUid = {0} AND partName = 'attachments')",
                            uid);
                });
            }
        }

        public static void ClearAttachmentsQueue(string userName = null)
        {
            // Deletes every attachment row whatever its uid, logging a warning first; a null
            // userName is passed on unchanged.
            NLog.LogManager.GetLogger("ToDownload").Warn("Clearing queued attachment download requests");
            Database.Instance.WithUserWrapper(userWrapper =>
            {
                Database.Instance.ExecuteWithTransactionWrapper(userWrapper, "DELETE FROM toDownload WHERE partName = 'attachments'");
            }, userName: userName);
        }
        #endregion
    }
}
