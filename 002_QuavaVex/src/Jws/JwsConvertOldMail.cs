using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Windows;
using QuavaVex.Models.Email;

namespace QuavaVex.Jws
{
    public class JwsConvertOldMail
    {
        static Logger _logger = LogManager.GetLogger("JwsConvertOldMail");

        /// <summary>
        /// Copies only old rows that have a local folder entry and no mailMessages row yet, so a
        /// rerun adds nothing twice. flags is built as JSON text by joining the 0/1 columns and
        /// turning each 0 into false and each 1 into true, so isRead 1 and isBrandNew 0 give read
        /// true and flagged false. attachmentType maps to the two flags as follows: 1 means images
        /// only, 2 means non-images only, and 3 means both. In the second expression, 1 is zeroed
        /// before 3 and 2 become 1, so a 3 is not wiped. isIncomplete is set to 1, which the
        /// attachment step uses to find rows to convert.
        /// </summary>
        private const string copyOverOldEmailHeaders = @"
INSERT OR IGNORE INTO mailMessages (uid, captcha, folderID, flags, isRead, isFlagged, isTrustedSender, snippet, subject, fromEmail, fromName, toEmail, 
    decos, hasAttachedImages, hasAttachedNonImages, headersDate, changedTime, classification, rowCacheId, isIncomplete) 
        SELECT emailList.uid, '{}', '0', 
            REPLACE(REPLACE('{""read"":' || emailList.isRead || ', ""flagged"":' || emailList.isBrandNew || ', ""addressBook"":' || emailList.isKnown, '0', 'false'), '1', 'true'),
            emailList.isRead, emailList.isBrandNew, emailList.isKnown ,emailList.summary, emailList.subject, emailList.senderEmail, emailList.senderName, emailList.toAddress,
            '[{""id"":""FTI"",""type"":""NORMAL""},{""id"":""F1"",""type"":""FOLDER""},{""id"":""EML"",""type"":""NORMAL""}]',
            REPLACE(REPLACE(emailList.attachmentType, 2, 0), 3, 1), REPLACE(REPLACE(REPLACE(emailList.attachmentType, 1, 0), 3, 1), 2, 1),  
            emailList.timestamp, emailList.timestamp,  '{""category"":""U"",""version"":""v1""}', emailList.rowCacheId, 1
        FROM emailList WHERE EXISTS (SELECT 1 FROM emailLocalFolders WHERE uid = emailList.uid) AND NOT EXISTS (SELECT 1 FROM mailMessages WHERE uid = emailList.uid);";

        /// <summary>
        /// A body is copied only when compressedBody is not NULL, since LENGTH of NULL is NULL, and
        /// only for uids with a local folder entry. Bodies that already exist are kept by INSERT OR
        /// IGNORE.
        /// </summary>
        private const string copyOverOldEmailData = @"
INSERT OR IGNORE INTO emailMessageBody (uid, compressedBody, htmlAnnotations) 
        SELECT emailData.uid, emailData.compressedBody, '{}'
        FROM emailData WHERE (LENGTH(emailData.compressedBody) IS NOT NULL) AND EXISTS (SELECT 1 FROM emailLocalFolders WHERE uid = emailData.uid);";

        private const string deleteNonExistantLanravexMessages = @"
DELETE FROM mailMessages WHERE (LENGTH(uid) < 20) AND (uid NOT LIKE '%[^0-9]%') AND NOT EXISTS (SELECT 1 FROM emailLocalFolders WHERE mailMessages.uid = emailLocalFolders.uid);";

        private const string deleteNonExistantLanravexMessageData = @"
DELETE FROM emailMessageBody WHERE (LENGTH(uid) < 20) AND (uid NOT LIKE '%[^0-9]%') AND NOT EXISTS (SELECT 1 FROM emailLocalFolders WHERE emailMessageBody.uid = emailLocalFolders.uid);";


        /// <summary>
        /// Runs once per user unless forceImport is set. The ConvertToJwsNeeded pref defaults to
        /// true and is cleared before any copying, so a failure partway through is not retried on
        /// the next call. Both branches end by registering the active user for database
        /// optimization.
        /// </summary>
        private static void InternalImportFromOldEmailTables(DataContext context = null, string userName = null, bool forceImport = false)
        {
            // On the alpha channel with automatic attachment downloads turned off, the pending
            // attachment queue is emptied before anything else.
            if ((UpdateHandler.ReleaseChannel == "alpha") && !PrefsHandler.TestConfig.AutoAttachmentsDownloadEnabled)
            {
                ToDownload.ClearAttachmentsQueue();
            }

            if (forceImport || PrefCache.Instance.GetPref<bool>("ConvertToJwsNeeded", true))
            {
                PrefCache.Instance.SetPref("ConvertToJwsNeeded", false);

                // Convert attachments for new messages
                List<EmailData> oldMailsWithAttachments = null;
                Database.Instance.WithUserContext((DataContext userContext) =>
                {
                    Database.Instance.Execute(JwsConvertOldMail.copyOverOldEmailHeaders, userContext);
                    Database.Instance.Execute(JwsConvertOldMail.copyOverOldEmailData, userContext);

                    Table<EmailData> emailTable = Database.Instance.GetTable<EmailData>(userContext);
                    Table<JwsMessageData> newMailMessages = Database.Instance.GetTable<JwsMessageData>(userContext);

                    Database.Instance.Submit(userContext);

                    // Selects old messages with non-empty attachment JSON whose new row claims
                    // attachments, is still marked incomplete and has an attachmentCount of 0,
                    // meaning it has no attachment list yet.
                    oldMailsWithAttachments = emailTable.Where(oldData => (oldData.attachmentJson != null)
                         && !String.Empty.Equals(oldData.attachmentJson)
                        && newMailMessages.Any(newData => newData.id == oldData.uid && (newData.hasAttachedImages || newData.hasAttachedNonImages) && (newData.isIncomplete == true) && (newData.attachmentCount == 0))).ToList();

                }, context);

                // Every attachment update shares this one transaction, which is committed once
                // after the loop.
                using (SqlTransactionWrapper TranWrapper = new SqlTransactionWrapper(userName))
                {
                    foreach (EmailData mail in oldMailsWithAttachments)
                    {
                        JArray attachments = mail.attachmentJson.JsonNetDeserialize() as JArray;
                        // JSON that is not an array, or is an empty array, leaves the message
                        // untouched.
                        if (attachments?.Count > 0)
                        {
                            List<JwsAttachment> newAttachments = new List<JwsAttachment>(attachments.Count);
                            for (int i = 0; i < attachments.Count; i++)
                            {
                                // Each entry is converted on its own. An entry that throws, for
                                // example one with no size where the long cast fails, is logged
                                // and left out, and the other entries are kept.
                                try
                                {
                                    var props = attachments[i].Children<JProperty>();
                                    JwsAttachment newAttach = new JwsAttachment();
                                    newAttach.disposition = "attachment";

                                    var prop = props.FirstOrDefault(x => x.Name == "name");
                                    newAttach.filename = (string)prop?.Value;

                                    prop = props.FirstOrDefault(x => x.Name == "id");
                                    newAttach.partId = (string)prop?.Value;

                                    prop = props.FirstOrDefault(x => x.Name == "size");
                                    newAttach.size = (long)prop?.Value;

                                    prop = props.FirstOrDefault(x => x.Name == "baseType");
                                    newAttach.type = (string)prop?.Value;

                                    prop = props.FirstOrDefault(x => x.Name == "mimeType");
                                    newAttach.subtype = (string)prop?.Value;
                                    // The subtype is guessed from the file extension only for
                                    // images that have no mimeType. The extension is lowercased,
                                    // so "Photo.JPG" yields "jpeg"; other extensions leave the
                                    // subtype null.
                                    if ((newAttach.subtype == null) && (newAttach.filename != null) && "image" == newAttach.type)
                                    {
                                        switch (Path.GetExtension(newAttach.filename).ToLower())
                                        {
                                            case ".gif":
                                                newAttach.subtype = "gif";
                                                break;

                                            case ".jpg":
                                            case ".jpeg":
                                                newAttach.subtype = "jpeg";
                                                break;

                                            case ".png":
                                                newAttach.subtype = "png";
                                                break;

                                            default:
                                                break;
                                        }
                                    }
                                    // The download address joins the mailbox id from JwsSupport,
                                    // the message uid and the part id.
                                    newAttach.downloadUrl = $"https://dl-mail.mail.example/ws/download/mailboxes/@.id=={JwsSupport.Instance.GetJwsDataItem("[mailboxId]")}/messages/@.id=={mail.uid}/content/parts/@.id=={newAttach.partId}/raw";
                                    newAttachments.Add(newAttach);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex, "Failed to move attachments for uid: {0}", mail?.uid);
                                }
                            }

                            // Stores the list as JSON together with its size. If every entry
                            // failed, an empty list and a count of 0 are written.
                            Database.Instance.ExecuteWithTransactionWrapper(TranWrapper, "UPDATE OR IGNORE mailMessages SET messageAttachments = {0}, attachmentCount = {1} WHERE uid = {2}", newAttachments.JsonNetSerialize(), newAttachments.Count, mail.uid);
                        }
                    }

                    TranWrapper.Commit(false);
                }
                Database.AddUserForOptimization(UserAccount.ActiveScreenname);
            }
            else
            {
                Database.AddUserForOptimization(UserAccount.ActiveScreenname);
            }
        }

        /// <summary>
        /// Left-pads rowCacheId with zeros to 24 characters. SUBSTR of the 23-zero string, taken
        /// from position LENGTH(rowCacheId), keeps 24 minus that length zeros, so "12345" gets 19
        /// zeros. Empty values, and values of 24 or more characters, are skipped.
        /// </summary>
        public static void FixShortRowCacheIds(string userName = null)
        {
            using (SqlTransactionWrapper TranWrapper = new SqlTransactionWrapper(userName))
            {
                Database.Instance.ExecuteWithTransactionWrapper(TranWrapper, "UPDATE mailMessages set rowCacheId =  SUBSTR('00000000000000000000000', LENGTH(rowCacheId)) || rowCacheId WHERE 0 < LENGTH(rowCacheId) AND 24 > LENGTH(rowcacheId);");
                TranWrapper.Commit(false);
            }
        }

        /// <summary>
        /// Redownloads queued uids one at a time, since each download's completion callback calls
        /// this method again with the shortened list. When the list is empty or the user is signed
        /// out, control returns to FixSavedMailISent, which loads the next batch or marks the
        /// repair finished.
        /// </summary>
        static void DownloadChain(JwsMessageData data, List<string> toDownload)
        {
            // if we need to download mails and we're still signed in 
            if (true == toDownload?.Any() && UserAccount.Active.IsSignedIn)
            {
                // Get the first mailId and dump it from the list so we don't ever retry it again
                string mailId = toDownload[0];
                toDownload.RemoveAt(0);
                Database.Instance.WithUserContext(context =>
                {
                    // The uid's queue row is deleted before its download starts, so the next batch
                    // query will not return it.
                    Database.Instance.Execute("DELETE FROM toDownload WHERE mailUid = @p0 AND partName = 'redownload';", context, "p", mailId);
                    Database.Instance.Submit(context, alsoSubmitChangeSet: false);
                });

                // Now download the mail again, but make sure to also processes image downloads.
                JwsSupport.Instance.GetMessageAndBody(mailId, downloaded: (JwsMessageData downloadData) =>
                {
                    DownloadChain(downloadData, toDownload);
                },
                    convertInlineImages: true);
            }
            else
            {
                FixSavedMailISent(UserAccount.ActiveScreenname);
            }
        }

        /// <summary>
        /// Works in two stages driven by the SavedSentMailRepair pref: at 10 or below it queues
        /// uids, and at 11 or below it downloads them. Both checks use the value read on entry, so
        /// a first call at 0 queues the uids and then starts downloading in the same call. The pref
        /// reaches 12 only when no redownload rows remain.
        /// </summary>
        public static void FixSavedMailISent(string userName)
        {
            long LatestPassToDo = PrefCache.Instance.GetPref<long>("SavedSentMailRepair", 0);
            if (LatestPassToDo <= 10)
            {
                Database.Instance.WithUserContext((DataContext context) =>
                {
                    // The resource text is changed from CRLF to LF line breaks before it is
                    // compared with emailLocalFolders.folder.
                    string SavedEmails = Properties.Resources.LocalEmailSent.Replace("\r\n", "\n");
                    // Queues messages in that folder whose headersDate is '0' or lies inside the
                    // fixed window.
                    Database.Instance.Execute("INSERT OR IGNORE INTO toDownload(mailUid, partName ) SELECT uid, 'redownload' from mailMessages WHERE (headersDate = '0' OR (headersDate > '1585008000000' AND headersDate < '1594598400000' ))  AND EXISTS (SELECT uid FROM emailLocalFolders WHERE folder = @p0 AND mailMessages.uid = emailLocalFolders.uid);", context, "p", SavedEmails);
                    PrefCache.Instance.SetPref("SavedSentMailRepair", 11L);

                    Database.Instance.Submit(context, false);
                });
            }
            if (LatestPassToDo <= 11)
            {
                List<string> toDownload = null;
                Database.Instance.WithUserContext((DataContext context) =>
                {
                    toDownload = Database.Instance.Query<string>("SELECT mailUid FROM toDownload WHERE partName = 'redownload' LIMIT 100;", context).ToList();
                });
                if (true == toDownload?.Any())
                {
                    DownloadChain(null, toDownload);
                }
                else
                {
                    PrefCache.Instance.SetPref("SavedSentMailRepair", 12L);
                }
            }
        }

        /// <summary>
        /// Clears the stored message mod sequences once per user. Setting the ModSeqMailRepair pref
        /// to 1 makes later calls do nothing.
        /// </summary>
        public static void CorrectIncompleteMailFolders(string userName)
        {
            // Test every user on load
            long LatestPassToDo = PrefCache.Instance.GetPref<long>("ModSeqMailRepair", 0);
            if(LatestPassToDo < 1)
            {
                JwsSupport.Instance.ClearMessageModSeq();
                PrefCache.Instance.SetPref("ModSeqMailRepair", 1L);
            }

        }

        /// <summary>
        /// Padding runs after the import, so copied rowCacheIds are padded as well. Local folders
        /// are rebuilt only when userName matches the active screen name, ignoring case.
        /// </summary>
        public static void ImportFromOldEmailTables(DataContext context, string userName, bool forceImport = false)
        {
            InternalImportFromOldEmailTables(context, userName, forceImport);
            FixShortRowCacheIds(userName);
            CorrectIncompleteMailFolders(userName);

            if (string.Equals(userName, UserAccount.ActiveScreenname, StringComparison.OrdinalIgnoreCase))
            {
                JwsToFolderColllection.AddOrReplaceAllLocalFolders();
            }
        }

        /// <summary>
        /// Runs only the import step, with no context, user or force flag. The padding and
        /// mod-sequence steps are not run.
        /// </summary>
        public static void ImportFromOldEmailTables()
        {
            InternalImportFromOldEmailTables();
        }

        /// <summary>
        /// Finds folder values in emailLocalFolders that have no localStoreFolders row and contain
        /// a newline, and adds each one as a non-outgoing store folder. Returns true if at least
        /// one was found. The metric is sent only when a WPF dispatcher exists.
        /// </summary>
        public static bool RecoverLocalMail()
        {
            bool mailsRecovered = false;
            Database.Instance.WithUserContext((userContext) =>
            {
                Table<EmailLocalFolders> localEmailFolders = userContext.GetTable<EmailLocalFolders>();
                Table<LocalStoreFolder> localStoreFolders = userContext.GetTable<LocalStoreFolder>();

                // Find listed folders we haven't downloaded yet.
                List<string> mailsToRecover = localEmailFolders.Where(localEmail => !localStoreFolders.Any(f => f.Folder == localEmail.Folder)).Select(localEmail => localEmail.Folder).Distinct()?.Where(id => id.Contains("\n"))?.ToList();

                if (true == mailsToRecover?.Any())
                {
                    foreach(var id in mailsToRecover)
                    {
                        Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder, isOutgoing) VALUES (@p0, 0);", userContext, "p", id);
                        mailsRecovered = true;
                    }
                    Database.Instance.Submit(userContext, alsoSubmitChangeSet: false);
                }

                if (mailsRecovered)
                {
                    if (Application.Current?.Dispatcher != null)
                    {
                        Metrics.Instance.TrackEvent("RecoverLocalMail", new Dictionary<string, string> { ["c_str1"] = $"Folders: {mailsToRecover.Count()}" });
                    }
                }
            });
            return mailsRecovered;
        }
    }
}
