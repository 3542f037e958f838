/*
 * Keeps track of which locally saved folders hold which messages: each row links a message uid to
 * one folder path, whose segments are joined by "\n". Query methods join these link rows to the
 * EmailRow, EmailData or JwsMessageData tables to list a folder's messages. RenameFolder,
 * MoveFolder, PurgeFolder and DeleteMessages rewrite or remove link rows. After removing links,
 * PurgeFolder and DeleteMessages pass the uids that no folder still holds to
 * RemoveJwsUnreferencedEmails, which drops the locally stored message and body rows. Copy and move
 * code uses raw SQL through a transaction wrapper when JwsSupport.UseJwsApi() is true, and LINQ to
 * SQL tables otherwise. Methods that open their own user context dispose it only when the caller
 * did not pass one in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using System.Text.RegularExpressions;
using QuavaVex.Enums;
using QuavaVex.Jas;
using QuavaVex.MailInterfaces;
using QuavaVex.Events;
using QuavaVex.Jws;
using QuavaVex.Properties;

namespace QuavaVex.Models.Email
{
    /// <summary>
    /// The mapping puts both uid and folder in the primary key, so one message can be listed in
    /// several folders but only once in each. Because of this, a folder change is written as a
    /// delete plus an insert rather than an update.
    /// </summary>
    [Table(Name = "emailLocalFolders")]
    public class EmailLocalFolders
    {
        /// <summary>
        /// Logs failed deletes, a cancelled bulk copy, and copies rejected for a failed fetch or a
        /// blank destination.
        /// </summary>
        static NLog.Logger _logger = NLog.LogManager.GetLogger("EmailLocalFolders");

        #region Properties

        /// <summary>
        /// Every stored path uses this separator between segments, e.g. root + "\n" + "three" +
        /// "\n" + "sub one". Subfolder matching elsewhere tests for the prefix path + "\n", so any
        /// other separator would break those lookups.
        /// </summary>
        public const string FolderSeparator = "\n";
        /// <summary>
        /// Splits the "address\nname" strings in fromAsString and in the To entries, as used in
        /// CopyEmailToLocalFolder.
        /// </summary>
        static char[] emailSeparator = new char[] { '\n' };

        /// <summary>
        /// Filled once by GenerateLocalTestMail, so later calls reuse the same four uids instead of
        /// making new ones.
        /// </summary>
        public static string[] TestMailUids { get;private set;} = null;

        /// <summary>
        /// Message key; in JWS mode it matches JwsMessageData.id, otherwise EmailData.uid and
        /// EmailRow.uid.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "uid")]
        public string uid { get; set; }

        /// <summary>
        /// The setter turns null into "" and changes both CRLF and a lone CR into LF, so
        /// "A\r\nB\rC" is stored as "A\nB\nC". The equality tests in the queries below compare
        /// against "\n"-separated paths and depend on this.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "folder")]
        public string Folder { 
            get { return _folder; }
            set { _folder = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n'); }
        }

        private string _folder;

        /// <summary>
        /// Returns the last non-empty segment, so "Root\nthree\nsub one" gives "sub one". A null or
        /// empty folder gives "", because LastOrDefault returns null and the ?? fallback takes
        /// over.
        /// </summary>
        public string DisplayName {
            get
            {
                return _folder?.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            }
        }

        #endregion

        /// <summary>
        /// Returns null when there is no context; otherwise it returns a deferred query with one
        /// result per link row. A message saved in two folders therefore comes back twice, each
        /// copy tagged with its own folder.
        /// </summary>
        public static IQueryable<EmailRow> GetAllLocalEmailRows(DataContext context)
        {
            if (context == null) { return null; }
            Func<EmailRow, string, EmailRow> UpdateFolder = (row, folder) =>
            {
                EmailRow newRow = new EmailRow();
                // The join's row is copied before SetLocation is called, so the row the context
                // loaded is left unchanged and only the returned copy carries the local folder.
                newRow.ShallowCopyProperties<EmailRow>(row);
                newRow.SetLocation(true, folder);
                return newRow;
            };

            // The select calls a local delegate, so each result is built as the query is
            // enumerated, not inside the SQL.
            IQueryable<EmailRow> emailQuery = from local in Database.Instance.GetTable<EmailLocalFolders>(context)
                                              join emailRow in Database.Instance.GetTable<EmailRow>(context) on local.uid equals emailRow.uid
                                              select UpdateFolder(emailRow, local.Folder);

            return emailQuery;

        }

        /// <summary>
        /// Returns null when there is no context. A uid linked to several folders gives one
        /// EmailData result per link, so results can repeat.
        /// </summary>
        public static IQueryable<EmailData> GetAllLocalEmailData(DataContext context)
        {
            if (context == null) { return null; }
            IQueryable<EmailData> emailQuery = from local in Database.Instance.GetTable<EmailLocalFolders>(context)
                                               join email in Database.Instance.GetTable<EmailData>(context) on local.uid equals email.uid
                                               select email;
            return emailQuery;
        }

        /// <summary>
        /// The JWS message table keys on id rather than uid, so the join compares the link uid with
        /// email.id.
        /// </summary>
        public static IQueryable<JwsMessageData> GetAllJwsLocalEmailData(DataContext context)
        {
            if (context == null) { return null; }
            IQueryable<JwsMessageData> emailQuery = from local in Database.Instance.GetTable<EmailLocalFolders>(context)
                                                    join email in Database.Instance.GetTable<JwsMessageData>(context) on local.uid equals email.id
                                                    select email;
            return emailQuery;
        }

        /// <summary>
        /// Matches the folder exactly, so messages in subfolders are left out. inFolder must
        /// already use "\n" separators to equal the stored paths. The JWS branch returns
        /// JwsMessageData and the other branch returns EmailData, both as IReadMailInfo.
        /// </summary>
        public static IQueryable<IReadMailInfo> GetLocalEmail(string inFolder, DataContext context)
        {
            if (JwsSupport.UseJwsApi())
            {
                return GetLocalMessages(inFolder, context);
            }
            return from local in Database.Instance.GetTable<EmailLocalFolders>(context).Where(local => local.Folder == inFolder)
                   join email in Database.Instance.GetTable<EmailData>(context) on local.uid equals email.uid
                   select email;
        }

        /// <summary>
        /// The parameter is compared with the stored folder path, so it takes the same
        /// "\n"-separated form despite its name.
        /// </summary>
        public static IQueryable<JwsMessageData> GetLocalMessages(string inFolderId, DataContext context)
        {
            return from local in Database.Instance.GetTable<EmailLocalFolders>(context).Where(local => local.Folder == inFolderId)
                   join email in Database.Instance.GetTable<JwsMessageData>(context) on local.uid equals email.id
                   select email;
        }

        /// <summary>
        /// Gives only the uids linked to exactly this folder, as a deferred query.
        /// </summary>
        public static IQueryable<string> GetLocalEmailUids(string inFolder, DataContext context)
        {
            return Database.Instance.GetTable<EmailLocalFolders>(context).Where(local => inFolder == local.Folder).Select(local => local.uid);
        }

        /// <summary>
        /// Returns null when GetTable gives no table, and otherwise true if the uid is linked to
        /// any folder at all.
        /// </summary>
        public static bool? IsSavedLocal(string uid, DataContext context)
        {
            Table<EmailLocalFolders> table = Database.Instance.GetTable<EmailLocalFolders>(context);
            return table?.Any(e=> e.uid == uid);
        }

        /// <summary>
        /// The result stays null unless WithUserContext runs the callback, which then sets it from
        /// the context-taking overload.
        /// </summary>
        public static bool? IsSavedLocal(string inUid)
        {
            bool? saved = null;
            Database.Instance.WithUserContext(context =>
            {
                saved = IsSavedLocal(inUid, context);
            });
            return saved;
        }

        /// <summary>
        /// Does nothing in JWS mode. Otherwise it borrows the caller's context or opens a user
        /// context, then appends the folder's EmailRow entries sorted by uid. Exceptions from the
        /// query are swallowed, so a failure leaves the collection as it was.
        /// </summary>
        public static void LoadLocalFolder(ObservableUniqueCollection<IMailInfo> emailCollection, string inFolder, DataContext context = null)
        {
            if (!JwsSupport.UseJwsApi())
            {
                DataContext localContext = context ?? Database.Instance.OpenUserContext(null, true);
                try
                {
                    if (emailCollection == null) { return; }
                    Table<EmailLocalFolders> localTable = Database.Instance.GetTable<EmailLocalFolders>(localContext);
                    Table<EmailRow> emailTable = Database.Instance.GetTable<EmailRow>(localContext);
                    List<EmailRow> rows = (from local in localTable.Where(local => local.Folder == inFolder)
                                           join email in emailTable on local.uid equals email.uid
                                           orderby email.uid ascending
                                           select email).ToList();

                    emailCollection.Append(rows);
                }
                catch (Exception) { }
                // Disposes the context only when this method opened it; a context passed in by the
                // caller stays open.
                if(context != localContext) { localContext.Dispose(); }
            }
        }

        /// <summary>
        /// Renames the folder and every subfolder beneath it by rewriting their link rows. Example:
        /// originalPath "Root\nthree" and newName " Four " become "Four". LastIndexOf finds 4, so
        /// path = "Root\n" + "Four". A row in "Root\nthree\nsub one" then becomes "Root\nFour\nsub
        /// one". A null path or context, or no matching rows, changes nothing.
        /// </summary>
        public static void RenameFolder(string originalPath, string newName, DataContext context)
        {

            if (originalPath != null && context != null)
            {
                Table<EmailLocalFolders> table = Database.Instance.GetTable<EmailLocalFolders>(context);
                if (table != null)
                {
                    // Surrounding spaces are removed, so " Four " is stored as "Four".
                    newName = newName.Trim();
                    // Appending "\n" to the prefix keeps a sibling such as "Root\nthreefold" from
                    // matching "Root\nthree".
                    System.Collections.Generic.List<EmailLocalFolders> rows = table.Where(f => f.Folder.StartsWith(originalPath + "\n") || f.Folder == originalPath).ToList();
                    if (rows.Any())
                    {

                        // Everything up to and including the last separator is the parent path,
                        // which is kept. With no separator the folder is top-level, and the new
                        // name is the whole path.
                        int startPath = originalPath.LastIndexOf("\n");
                        var path = string.Empty;

                        if (startPath > -1)
                        {
                            path = originalPath.Substring(0, startPath + 1) + newName;
                        }
                        else
                        {
                            path = newName;
                        }

                        // Folder is part of the key, so each row is queued for deletion and
                        // re-added below with its new path.
                        table.DeleteAllOnSubmit(rows);

                        // Escaping makes the old path match literally even if it holds regex
                        // characters.
                        Regex rx = new Regex(Regex.Escape(originalPath));
                        foreach (var row in rows)
                        {
                            string newPath = rx.Replace(row.Folder, path, 1); // Just replace the first, otherwise a subfolder ending in the same name gets messed up

                            table.InsertOnSubmit(new EmailLocalFolders
                            {
                                uid = row.uid,
                                Folder = newPath
                            });

                        }
                        // One submit writes all the queued deletes and inserts together.
                        Database.Instance.Submit(context);
             

                    }
                }
            }
        }

        /// <summary>
        /// If folderName already starts with parentPath + "\n", it is taken as a full path;
        /// otherwise it is appended. So parent "Root" with "new" or with "Root\nnew" both give
        /// "Root\nnew". The folder record goes into the LocalStoreFolder table, not into this link
        /// table, and is added only when that exact path is not already there.
        /// </summary>
        public static void CreateFolder(string parentPath, string folderName, DataContext context)
        {
            var path = folderName.StartsWith(parentPath + FolderSeparator) ? folderName : parentPath + FolderSeparator + folderName;
            var folders = Database.Instance.GetTable<LocalStoreFolder>(context);
            if (folders != null && !folders.Any(f => f.Folder == path))
            {
                folders.InsertOnSubmit(new LocalStoreFolder(path));
                Database.Instance.Submit(context, false, false);
            }
        }

        /// <summary>
        /// Removes every link in the folder and its subfolders. It then finds which of those uids
        /// no folder still holds and passes them on so their stored copies are deleted.
        /// </summary>
        public static void PurgeFolder(MailFolderBase folder, DataContext context)
        {
            Table<EmailLocalFolders> table = Database.Instance.GetTable<EmailLocalFolders>(context);
            if (table != null)
            {
                // Holds the paths of the subfolders gathered through SelectManyNested, with the
                // folder's own path put first so its direct messages are included.
                var folderPaths = folder.SubFolders.SelectManyNested(s => s.SubFolders).Select(f => f.Path).ToList();
                folderPaths.Insert(0, folder.Path);
                var rows = table.Where(localMail => folderPaths.Contains(localMail.Folder)).ToList();

                table.DeleteAllOnSubmit(rows);
                // The deletes must be submitted before the loop below. Each Any() goes to the
                // database, and links that are queued but not yet submitted would still be found
                // there.
                Database.Instance.Submit(context);

                // find out what the deleted uids where so we can clean up the email tables
                var uids = new List<string>();
                // A uid that still has a link in some other folder is kept, so its message data
                // survives.
                foreach (var deleted in rows)
                {
                    // make sure it wasn't copied into a different folder...
                    if (!table.Any(l=>l.uid == deleted.uid))
                    {
                        uids.Add(deleted.uid);
                    }
                }
                RemoveJwsUnreferencedEmails(context, uids);
            }
        }

        /// <summary>
        /// Moves a folder subtree under destination by re-adding each link under the new path.
        /// Example: folder "Root\nthree" moved to "Root\none" with name "three" turns a row in
        /// "Root\nthree\nsub one" into "Root\none\nthree" + "\nsub one". A non-blank
        /// folderNameOverride replaces the moved folder's own name.
        /// </summary>
        public static void MoveFolder(MailFolderBase folder, MailFolderBase destination, DataContext context, string folderNameOverride = "")
        {
            if (folder != null && destination != null && context != null)
            {
                Table<EmailLocalFolders> table = Database.Instance.GetTable<EmailLocalFolders>(context);
                if (table != null)
                {
                    string originalPath = folder.Path;
                    // This query is not turned into a list. DeleteAllOnSubmit and the loop each
                    // run it, but both run before Submit, so they see the same database rows.
                    var rows = table.Where(m => m.Folder.StartsWith(originalPath + "\n") || m.Folder == originalPath);

                    table.DeleteAllOnSubmit(rows);

                    var folderName = string.Empty;
                    if (string.IsNullOrWhiteSpace(folderNameOverride))
                    {
                        folderName = folder.DisplayName;
                    }
                    else
                    {
                        folderName = folderNameOverride;
                    }

                    foreach (var row in rows)
                    {
                        string path = string.Empty;
                        path = destination.Path + FolderSeparator + folderName;
                        // Rows in subfolders keep the part after the old path, which starts with
                        // "\n". Rows in the folder itself get only the new path.
                        if (row.Folder != originalPath)
                        {
                            path = path + row.Folder.Substring(originalPath.Length);
                        }
                        table.InsertOnSubmit(new EmailLocalFolders
                        {
                            uid = row.uid,
                            Folder = path
                        });

                    }
                    // The deletes of old paths and inserts of new ones are written in this one
                    // submit.
                    Database.Instance.Submit(context);
                }
            }
        }

        /// <summary>
        /// Opens its own user context and removes the links between inFolder and the given uids,
        /// working in batches. It publishes a MessageDeletedEvent for each batch that matched rows,
        /// then clears stored message data for uids left in no folder, and finally reloads the
        /// collection. Any exception is logged and reported to Metrics instead of being thrown.
        /// </summary>
        public static void DeleteMessages(ObservableUniqueCollection<IMailInfo> emailCollection, string inFolder, IEnumerable<string> uids)
        {
            try
            {
                using (Database.UserDbContext uidContext = Database.Instance.OpenUserContext(null, true))
                {
                    if (uidContext != null)
                    {
                        Table<EmailLocalFolders> table = Database.Instance.GetTable<EmailLocalFolders>(uidContext);
                        bool submitted = false;

                        // Batch count is the uid count divided by MAX_VARIABLES, rounded up. If
                        // the limit were 500, 1,201 uids would give 3 batches of 500, 500 and 201.
                        // Zero uids give no batches, so nothing is deleted or submitted.
                        var ranges = Enumerable.Range(0, (int)Math.Ceiling(uids.Count() / (float)Database.MAX_VARIABLES)); // maximum sqlite allows is 1000 expressions, so staying under that with some cushion for a more reasonable package size to avert per query limits
                        foreach (var range in ranges)
                        {
                            // uids is enumerated again for each batch (and once by Count above),
                            // so a lazy sequence is re-evaluated each time.
                            var batch = uids.Skip(range * Database.MAX_VARIABLES).Take(Database.MAX_VARIABLES);

                            var toDelete = table.Where(row => row.Folder == inFolder && batch.Contains(row.uid));

                            if (toDelete != null && toDelete.Any())
                            {
                                table.DeleteAllOnSubmit(toDelete);
                                submitted = true;
                                // The event is raised before Submit. toDelete is still a query, so
                                // this Select reads the rows again from the database, where they
                                // remain until the submit below.
                                GlobalEventHandler.Instance.GetEvent<MessageDeletedEvent>().Publish(new MessageDeletedEventArgs(inFolder, toDelete.Select(f => f.uid).ToArray()));

                            }
                        }
                        // All batches are written in one submit, and only when at least one batch
                        // matched rows.
                        if (submitted) { Database.Instance.Submit(uidContext); }

                        // Doing our best to clean up the Email table. Remove any form this batch of uids that is no longer in a local folder
                        foreach (var range in ranges)
                        {
                            // This second pass runs after the submit, so the links just deleted no
                            // longer count as references.
                            var batch = uids.Skip(range * Database.MAX_VARIABLES).Take(Database.MAX_VARIABLES);
                            // which ones still exist in other folders?
                            var usedUids = table.Where(row => batch.Contains(row.uid)).Select(row => row.uid);
                            // Except also drops repeated uids, so each one is cleaned up only
                            // once.
                            var unusedUids = batch.Except(usedUids).ToList(); // turn it into an actual concrete list, not a query manifest for later exection
                            RemoveJwsUnreferencedEmails(uidContext, unusedUids);
                        }
                        // The reload uses this method's own context. Because it is passed in,
                        // LoadLocalFolder leaves it open for the using block to dispose.
                        if (emailCollection != null)
                        {
                            emailCollection.Clear();
                            LoadLocalFolder(emailCollection, inFolder, uidContext);
                        }
                    }
                }
            }
            catch (Exception e) { _logger.Error(e); Metrics.Instance.TrackDiagnostic("Db_delete_failure", new Dictionary<string, string> { ["c_str1"] = "EmailLocalFolders.DeleteMessages", ["c_str2"] = e.Message }); }
        }

        /// <summary>
        /// For each uid, deletes the mailMessages row only when its folderId is NULL, '' or '0'.
        /// CopyEmailToLocalFolder stores local copies with folderId "0", so those rows match. The
        /// body row is deleted only once no mailMessages row with that uid remains. An empty list
        /// runs no SQL apart from the final SubmitChanges.
        /// </summary>
        private static void RemoveJwsUnreferencedEmails(DataContext context, List<string> noMoreLocalReferences)
        {
            // Only delete from the email caches if there are no more references in the local folders at all
            foreach(var uid in noMoreLocalReferences)
            {
                // Parameters are named with the "p" prefix, so @p0 is bound to the current uid.
                Database.Instance.Execute(@"DELETE FROM mailMessages WHERE (uid = @p0) AND (folderId is NULL OR folderId = '' OR folderId = '0');", context, "p", uid);
                Database.Instance.Execute("DELETE FROM emailMessageBody WHERE (uid = @p0) AND NOT EXISTS(SELECT 1 FROM mailMessages WHERE mailMessages.uid == @p0);", context, "p", uid);
            }
            context.SubmitChanges();
        }

        /// <summary>
        /// Builds fixed test data. It clears both local folder tables and creates a root with
        /// "one", "two", "three\nsub one\nsub sub one", Sent with "Sub Sent One", and Read. It then
        /// links uid 0 to one, two and sub sub one, uid 1 to two and sub one, and uid 2 to sub one.
        /// Uid 3 gets message rows but no link, and the four uids are returned.
        /// </summary>
        public static string[] GenerateLocalTestMail(DataContext context)
        {
            Database database = Database.Instance;
            database.Init();

            if (TestMailUids == null)
            {
                TestMailUids = new string[] { Guid.NewGuid().ToString(),
                Guid.NewGuid().ToString(),
                Guid.NewGuid().ToString(),
                Guid.NewGuid().ToString()};
            }

            // clean it out first, since sql insert doesn't do "or set by key"
            database.Execute("DELETE FROM localStoreFolders;", context);
            // Both tables are emptied first because the inserts below would fail on keys that
            // already exist.
            database.Execute("DELETE FROM emailLocalFolders;", context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRoot), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRoot + FolderSeparator + "one"), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRoot + FolderSeparator + "two"), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRoot + FolderSeparator + "three"), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRoot + FolderSeparator + "three" + FolderSeparator + "sub one"), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRoot + FolderSeparator + "three" + FolderSeparator + "sub one" + FolderSeparator + "sub sub one"), context);
            // Sent and Read paths are converted to "\n" form so they match what GetFolderType
            // compares against.
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailSent.Replace("\r\n", "\n")), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailSent.Replace("\r\n", "\n") + FolderSeparator + "Sub Sent One"), context);
            database.InsertNew(new LocalStoreFolder(Resources.LocalEmailRead.Replace("\r\n", "\n")), context);
            // A failure while saving the folder tree is ignored, and the message setup below still
            // runs.
            try
            {
                database.Submit(context);
            }
            catch (System.Exception)
            {
            }

            // Uid 0 sits in three folders, which exercises the shared-reference checks in
            // PurgeFolder and DeleteMessages.
            database.InsertNew(new EmailLocalFolders { uid = TestMailUids[0], Folder = Resources.LocalEmailRoot + FolderSeparator + "one" }, context);
            database.InsertNew(new EmailLocalFolders { uid = TestMailUids[0], Folder = Resources.LocalEmailRoot + FolderSeparator + "two" }, context);
            database.InsertNew(new EmailLocalFolders { uid = TestMailUids[0], Folder = Resources.LocalEmailRoot + FolderSeparator + "three" + FolderSeparator + "sub one" + FolderSeparator + "sub sub one" }, context);
            database.InsertNew(new EmailLocalFolders { uid = TestMailUids[1], Folder = Resources.LocalEmailRoot + FolderSeparator + "two" }, context);
            database.InsertNew(new EmailLocalFolders { uid = TestMailUids[1], Folder = Resources.LocalEmailRoot + FolderSeparator + "three" + FolderSeparator + "sub one" }, context);
            database.InsertNew(new EmailLocalFolders { uid = TestMailUids[2], Folder = Resources.LocalEmailRoot + FolderSeparator + "three" + FolderSeparator + "sub one" }, context);
            database.Submit(context);

            EmailData dataA = new EmailData();
            dataA.uid = TestMailUids[0];
            dataA.body = "Email A";
            dataA.IsPlain = true;
            dataA.subject = "A";
            // Ticks divided by 10000 gives milliseconds since DateTime's year-one origin, not
            // since the Unix epoch.
            dataA.timeReceivedMs = System.DateTime.Now.Ticks / 10000L;
            // Stored in the "address\nname" form that CopyEmailToLocalFolder splits into
            // senderEmail and senderName.
            dataA.fromAsString = "someone@somewhere.com\nSome One";
            dataA.replyToAddrs = "someone@somewhere.com";
            dataA.toAsString = "me@here.com\nMe Here";
            dataA.ccAsString = "CC1@here.com\nCC1 Here";
            database.InsertNew(dataA, context);

            EmailData dataB = new EmailData();
            dataB.uid = TestMailUids[1];
            dataB.body = "Email B";
            dataB.IsPlain = true;
            dataB.subject = "B";
            dataB.timeReceivedMs = System.DateTime.Now.Ticks / 10000L;
            dataB.fromAsString = "someone@somewhere.com\nSome One";
            dataB.replyToAddrs = "someone@somewhere.com";
            dataB.toAsString = "me@here.com\nMe Here";
            dataB.ccAsString = "CC2@example.com\nCC2 Example";
            database.InsertNew(dataB, context);

            EmailData dataC = new EmailData();
            dataC.uid = TestMailUids[2];
            dataC.body = "Email C";
            dataC.IsPlain = true;
            dataC.subject = "C";
            dataC.timeReceivedMs = System.DateTime.Now.Ticks / 10000L;
            dataC.fromAsString = "someone@somewhere.com\nSome One";
            dataC.replyToAddrs = "someone@somewhere.com";
            dataC.toAsString = "me@here.com\nMe Here";
            dataC.ccAsString = "CC3@example.com\nCC3 Example";
            database.InsertNew(dataC, context);
            database.Submit(context);

            EmailRow rowA = new EmailRow();
            rowA.uid = TestMailUids[0];
            rowA.subject = "A";
            // Only message A is marked as seen; B and C stay unseen.
            rowA.MarkAsSeen();
            rowA.emailTimestampMs = dataA.timeReceivedMs;
            rowA.senderEmail = "someone@somewhere.com";
            rowA.senderName = "someone";
            rowA.To = "me@here.com";
            database.InsertNew(rowA, context);

            EmailRow rowB = new EmailRow();
            rowB.uid = TestMailUids[1];
            rowB.subject = "B";
            rowB.emailTimestampMs = dataB.timeReceivedMs;
            rowB.senderEmail = "someone@somewhere.com";
            rowB.senderName = "someone";
            rowB.To = "me@here.com";
            database.InsertNew(rowB, context);

            EmailRow rowC = new EmailRow();
            rowC.uid = TestMailUids[2];
            rowC.subject = "C";
            rowC.emailTimestampMs = dataC.timeReceivedMs;
            rowC.senderEmail = "someone@somewhere.com";
            rowC.senderName = "someone";
            rowC.To = "me@here.com";
            database.InsertNew(rowC, context);
            database.Submit(context);


            // Message D has an EmailRow but no emailLocalFolders row, so IsSavedLocal reports
            // false for it and the local-folder queries leave it out.
            EmailRow rowD = new EmailRow();
            rowD.uid = TestMailUids[3];
            rowD.subject = "Not Saved Locally";
            rowD.emailTimestampMs = dataC.timeReceivedMs;
            rowD.senderEmail = "someone@somewhere.com";
            rowD.senderName = "someone";
            rowD.To = "me@here.com";
            database.InsertNew(rowD, context);

            var jwdata = new JwsMessageData()
            {
                fromEmail = "someone@somewhere.com",
                fromName = "Some One",
                toEmail = "me@here.com",
                toName = "Me Here",
                subject = "A",
                id = TestMailUids[0],
                bodyData = new JwsMessageBody { id = TestMailUids[0], emailBody = "Email A" }
            };
            // The cc list may be null on a new message, so it is created before the first address
            // is added.
            if (jwdata.headers.cc == null) { jwdata.headers.cc = new System.Collections.Generic.List<JwsEmailAddress>(); }
            jwdata.headers.cc.Add(new JwsEmailAddress { email = "CC1@here.com", name = "CC1 Here" });
            database.InsertNew(jwdata, context);

            var jwdata2 = new JwsMessageData()
            {
                fromEmail = "someone@somewhere.com",
                fromName = "Some One",
                toEmail = "me@here.com",
                toName = "Me Here",
                subject = "B",
                id = TestMailUids[1],
                bodyData = new JwsMessageBody { id = TestMailUids[1], emailBody = "Email B" }
            };
            if (jwdata2.headers.cc == null) { jwdata2.headers.cc = new System.Collections.Generic.List<JwsEmailAddress>(); }
            jwdata2.headers.cc.Add(new JwsEmailAddress { email = "CC2@here.com", name = "CC2 Here" });
            database.InsertNew(jwdata2, context);

            var jwdata3 = new JwsMessageData()
            {
                fromEmail = "someone@somewhere.com",
                fromName = "Some One",
                toEmail = "me@here.com",
                toName = "Me Here",
                subject = "C",
                id = TestMailUids[2],
                bodyData = new JwsMessageBody { id = TestMailUids[2], emailBody = "Email C" }
            };
            if (jwdata3.headers.cc == null) { jwdata3.headers.cc = new System.Collections.Generic.List<JwsEmailAddress>(); }
            jwdata3.headers.cc.Add(new JwsEmailAddress { email = "CC3@here.com", name = "CC3 Here" });
            database.InsertNew(jwdata3, context);

            // This fourth message has no bodyData, so no body row is written for it.
            var jwdata4 = new JwsMessageData()
            {
                fromEmail = "someone@somewhere.com",
                fromName = "Some One",
                toEmail = "me@here.com",
                toName = "Me Here",
                subject = "Not Saved Locally",
                id = TestMailUids[3],
            };
            if (jwdata4.headers.cc == null) { jwdata4.headers.cc = new System.Collections.Generic.List<JwsEmailAddress>(); }
            jwdata4.headers.cc.Add(new JwsEmailAddress { email = "CC4@here.com", name = "CC4 Here" });
            database.InsertNew(jwdata4, context);

            database.Submit(context);

            return TestMailUids;
        }

        /// <summary>
        /// True only for a non-blank path that starts with the LocalEmailRoot resource string.
        /// </summary>
        public static bool IsLocalFolder(string folder)
        {
            return !string.IsNullOrWhiteSpace(folder) && folder.StartsWith(Resources.LocalEmailRoot);
        }

        /// <summary>
        /// Chooses the Sent path for outgoing mail and the Read path otherwise. It copies the
        /// message there and then adds it to the open local folder in the JWS message cache.
        /// forceUpdate does not affect anything here.
        /// </summary>
        public static void CopyEmailToAutoLocalFolder(MailFolderBase source, bool outgoing, string inUid, IReadMailInfo emailItem, bool success = true, bool emailIsNew = false, DataContext context = null, bool forceUpdate = false)
        {
            string folder = outgoing ? Resources.LocalEmailSent : Resources.LocalEmailRead;
            CopyEmailToLocalFolder(source, outgoing, inUid, emailItem, folder, success, emailIsNew, context);
            JwsSupport.Instance.MessageCache.AddToOpenLocalFolder(folder, inUid, emailItem as IMailInfo);
        }

        public static void AliasMailToSentOrRead(bool outgoing, string inUid, IReadMailInfo emailItem)
        {
            // This hacky little accompanying bit of code is just a quick way to dump the reference to an email into either sent or read on the local store
            var finalDestination = ((outgoing) ? Resources.LocalEmailSent : Resources.LocalEmailRead).Replace("\r\n", "\n");
            // Copy mode (move = false) ignores the empty source folder and only inserts a link,
            // ignoring it when one already exists.
            MoveOrCopy(new string[] { inUid }, "", finalDestination, false);

            // and update the cache, since the normal saves are not happening this way
            if (emailItem is IMailInfo mailItem)
            {
                JwsSupport.Instance.MessageCache.AddToOpenLocalFolder(finalDestination, inUid, mailItem);
            }
        }

        /// <summary>
        /// When success is false or the destination is blank, it only logs an error. In JWS mode it
        /// stores the message, its body and a link row in one wrapper, and only when the item is a
        /// JwsMessageData. In the other mode it adds the link through LINQ to SQL and creates an
        /// EmailRow if none exists yet.
        /// </summary>
        public static void CopyEmailToLocalFolder(MailFolderBase source, bool outgoing, string inUid, IReadMailInfo emailItem, string destinationFolder, bool success = true, bool emailIsNew = false, DataContext context = null)
        {
            if (success && !string.IsNullOrWhiteSpace(destinationFolder))
            {
                if (JwsSupport.UseJwsApi())
                {
                    JwsMessageData jasMessage = emailItem as JwsMessageData;
                    var jwsBody = (emailItem as JwsMessageData)?.bodyData;
                    if (jasMessage != null)
                    {
                        Database.Instance.WithUserWrapper(wrapper =>
                        {
                            // folderId is set to "0" only while the stored copy is written,
                            // marking it as a local copy that RemoveJwsUnreferencedEmails may
                            // later delete. The caller's object gets its original value back
                            // afterwards.
                            var oldfolderId = jasMessage.folderId;
                            jasMessage.folderId = "0";
                            _sqlStoreNewMessage.InsertExecCommand(wrapper, jasMessage);
                            jasMessage.folderId = oldfolderId;
                            if (jwsBody != null)
                            {
                                _sqlStoreNewMessageBody.InsertExecCommand(wrapper, jwsBody);
                            }
                            // INSERT OR IGNORE makes copying to a folder that already holds the
                            // message do nothing. This link uses emailItem.uid rather than inUid.
                            Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                                "INSERT OR IGNORE INTO emailLocalFolders (uid, isOathUid, folder) VALUES ({0}, 1, {1})",
                                emailItem.uid, destinationFolder.Replace("\r\n", "\n"));
                        });
                    }
                    // The JWS branch returns here, so it never calls MakeLocalAutoFolder.
                    return;
                }
                DataContext localContext = context ?? Database.Instance.OpenUserContext(null, true);
                if (localContext != null)
                {
                    // The finally block disposes a context opened here, including on the early
                    // return when the link already exists. That return also skips
                    // MakeLocalAutoFolder.
                    try
                    {
                    Table<EmailLocalFolders> localTable = Database.Instance.GetTable<EmailLocalFolders>(localContext);
                    // A table that is missing skips the duplicate check; an existing link for this
                    // uid and destination ends the method.
                    if (localTable != null)
                    {
                        // If alrady exists, just return
                        if (localTable.SingleOrDefault(e => e.uid == inUid && e.Folder == destinationFolder) != null) { return; }
                    }

                    Table<EmailRow> emailTable = Database.Instance.GetTable<EmailRow>(localContext);
                    if (emailItem.HasAttachments()) { ((emailItem as EmailData)).adjustmentCode = 4; }

                    (emailItem as EmailData).IsSavedLocal = true;
                    if (outgoing)
                    {
                        emailItem.HostKnownSender = true;
                    }
                    // When the message is new, it is queued for insert in the same context, so it
                    // is written together with the link.
                    if (emailIsNew)
                    {
                       emailItem.InsertOnSubmit(localContext);
                    }

                    // An existing EmailRow is reused as it is, and only the link is added. The
                    // fields below are set only on a newly created row.
                    var emailData = emailTable.Where(row => row.uid == emailItem.uid).SingleOrDefault();
                    if (emailData == null)
                    {
                        emailData = new EmailRow
                        {
                            AttachmentType = AttachmentType.None,
                            emailTimestampMs = emailItem.timeReceivedMs,
                            EmailCategory = EmailChromeCategory.None,
                            Folder = emailItem.Folder,
                            IsDeleted = false,
                            HostKnownFlag = emailItem.HostKnownFlag,
                            IsFromMe = emailItem.IsFromMe,
                            IsDraft = emailItem.IsDraft,
                            senderName = UserAccount.ActiveScreenname,
                            subject = emailItem.subject,
                            uid = inUid
                        };
                        emailData.MarkAsSeen();
                        // The row gets false and the item's own folder, whereas
                        // GetAllLocalEmailRows passes true and the local folder to its copies.
                        emailData.SetLocation(false, emailItem.Folder);
                        emailData.Save();
                        // Images in the body with attachments give "I" and EmbeddedImagesAndFiles.
                        // Images alone give "I" and EmbeddedImages, attachments alone give "A" and
                        // Files, and neither leaves AttachmentType None.
                        if (emailItem.HasLinksAndImages && emailItem.HasImagesInBody())
                        {
                            emailData.type = "I";
                            if (emailItem.HasAttachments())
                            {
                                emailData.AttachmentType = AttachmentType.EmbeddedImagesAndFiles;
                            }
                            else
                            {
                                emailData.AttachmentType = AttachmentType.EmbeddedImages;
                            }

                        }
                        else if (emailItem.HasAttachments())
                        {
                            emailData.type = "A";
                            emailData.AttachmentType = AttachmentType.Files;
                        }
                        string[] sep = emailItem.fromAsString.Split(emailSeparator, System.StringSplitOptions.RemoveEmptyEntries);
                        if (sep != null && sep.Length > 0)
                        {
                            emailData.senderEmail = sep[0];
                            if (1 < sep.Length)
                            {
                                emailData.senderName = sep[1];
                            }
                        }
                        sep = null;
                        // Only the first recipient is used, and only the part before its first
                        // newline.
                        if (emailItem.to != null && emailItem.to.Any())
                        {
                            sep = emailItem.to[0].ToString().Split(emailSeparator, System.StringSplitOptions.RemoveEmptyEntries);
                        }
                        if (sep != null && sep.Length > 0)
                        {
                            emailData.To = sep[0];
                        }

                        emailTable.InsertOnSubmit(emailData);
                    }

                    // The link is added whether or not the EmailRow already existed.
                    Database.Instance.InsertNew(new EmailLocalFolders { uid = inUid, Folder = destinationFolder }, localContext);

                    Database.Instance.Submit(localContext);
                    // Attachments are queued only under all these conditions. A null source makes
                    // source?.IsLocal null, which is not equal to false, so nothing is queued.
                    if (UpdateHandler.ReleaseChannel == "alpha" && PrefsHandler.TestConfig.AutoAttachmentsDownloadEnabled && source?.IsLocal == false && emailData.AttachmentType != AttachmentType.None)
                    {
                        EmailModel.Instance.AddAttachmentsToDownloadQueue(new[] { inUid });
                    }

                    }
                    finally
                    {
                        if (context != localContext)
                        {
                            localContext.Dispose();
                        }
                    }
                }
                // Gets the caller's context, which may be null, rather than the one opened above.
                LocalStoreFolder.MakeLocalAutoFolder(outgoing, context);
                return;
            }
            // Reached only when success is false or the destination folder is blank.
            _logger.Error("CopyEmailToSent - Failure from JAS request GetMEssage for ID {0}", inUid);
        }

        /// <summary>
        /// Does nothing without a user context. A message already stored as EmailData is copied
        /// straight away. Otherwise it is fetched from the Sent folder, and the copy runs later in
        /// the callback with emailIsNew set, so the fetched message is inserted too.
        /// </summary>
        public static void CopyEmailToSent(MailFolderBase source, string uid)
        {
            if (Database.Instance.UserContext != null)
            {
                // Verify it isn't already local
                var data = Database.Instance.GetTable<EmailData>(Database.Instance.UserContext)
                    .Where(row => row.uid == uid)
                    .SingleOrDefault();

                if (data == null)
                {
                    EmailModel.Instance.GetMessageAsync(uid, MailFolderType.Sent.GetJasType(), false, (success, newMail) =>
                    {
                        CopyEmailToAutoLocalFolder(source, true, uid, newMail, success, true);
                    }, keepInCache: true);
                }
                else
                {
                    CopyEmailToAutoLocalFolder(source, true, uid, data);
                }
            }
        }

        /// <summary>
        /// Does nothing in JWS mode. It copies only rows whose EmailData is already stored locally,
        /// and tells the callback for each row whether it was copied. Cancellation is checked
        /// before each row, and copies already made are kept.
        /// </summary>
        public static void CopyEmailsToFolderIfCached(MailFolder source, string destinationPath, IEnumerable<IMailInfo> rows, System.Threading.CancellationToken token, Action<bool, IMailInfo> callback = null)
        {
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            DataContext context = null;
            using (var uidContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
            {
                context = uidContext;
                if (context != null)
                {
                    Table<EmailData> table = Database.Instance.GetTable<EmailData>(context);
                    if (table != null)
                    {
                        foreach(var row in rows)
                        {
                            if(token.IsCancellationRequested)
                            {
                                _logger.Warn("CopyEmailsToFolderIfCached - Abort due to cancellation");
                                return;
                            }
                            EmailData email = table.SingleOrDefault(m => m.uid == row.uid);
                            if (email != null)
                            {
                                // A message counts as outgoing when it came from the remote Sent
                                // folder or from anywhere under the local Sent path.
                                var outgoing = row.Folder == MailFolderType.Sent.GetJasType() || row.Folder.StartsWith(MailFolderBase.LocalSentPath);
                                CopyEmailToLocalFolder(source, outgoing, email.uid, email, destinationPath, true, false, context);
                            }

                            callback?.Invoke(email != null, row);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Runs every uid inside one wrapper. In move mode, if the destination already has the uid,
        /// the key conflict makes UPDATE OR IGNORE skip the row, and the DELETE then removes the
        /// source link, leaving one link at the destination. If the update succeeded, the DELETE
        /// finds nothing. In copy mode isOathUid is set from UidIsOldLanravex on the uid.
        /// </summary>
        public static void MoveOrCopy(IEnumerable<string> ids, string sourceFolder, string destinationPath, bool move)
        {
            Database.Instance.WithUserWrapper(wrapper =>
            {
                foreach (var uid in ids)
                {
                    // update or ignore does not do the move but also doesn't replace a local duplicate
                    // delete then adds duplicate uid
                    if (move)
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(
                                wrapper,
                                "UPDATE OR IGNORE emailLocalFolders SET folder = {2} WHERE uid = {0} AND folder = {1};",
                                uid, sourceFolder, destinationPath);
                        Database.Instance.ExecuteWithTransactionWrapper(
                                wrapper,
                                "DELETE FROM emailLocalFolders WHERE uid = {0} AND folder = {1};",
                                uid, sourceFolder);
                    }
                    else
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(
                                wrapper,
                                "INSERT OR IGNORE INTO emailLocalFolders (uid, isOathUid, folder) VALUES ({0}, {1}, {2});",
                                uid, !uid.UidIsOldLanravex(), destinationPath);
                    }
                }
            });
        }

        /// <summary>
        /// Works the same way as the uid overload, but in copy mode isOathUid is taken from each
        /// row instead of being worked out from the uid.
        /// </summary>
        public static void MoveOrCopy(IEnumerable<EmailRow> rows, string sourceFolder, string destinationPath, bool move)
        {

            Database.Instance.WithUserWrapper(wrapper =>
            {
                foreach (var row in rows)
                {
                    // upper or ignore does not do the move but also doesn't replace a local duplicate
                    // delete then adds duplicate uid
                    if (move)
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(
                                wrapper,
                                "UPDATE OR IGNORE emailLocalFolders SET folder = {2} WHERE uid = {0} AND folder = {1};",
                                row.uid, sourceFolder, destinationPath);
                        Database.Instance.ExecuteWithTransactionWrapper(
                                wrapper,
                                "DELETE FROM emailLocalFolders WHERE uid = {0} AND folder = {1};",
                                row.uid, sourceFolder);
                    }
                    else
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(
                                wrapper,
                                "INSERT OR IGNORE INTO emailLocalFolders (uid, isOathUid, folder) VALUES ({0}, {1}, {2});",
                                row.uid, row.isOathUid, destinationPath);
                    }
                }
            });
        }

        /// <summary>
        /// A non-blank jasFolder is simply converted. Otherwise it reads the first link row for the
        /// uid: the Sent path gives LocalSent, the Read path LocalRead, and any other non-blank
        /// path LocalPersonal. With no context or no link the result is RemotePersonal. When a uid
        /// is in several folders, which row comes first is not fixed by any ordering.
        /// </summary>
        public static MailFolderType GetFolderType(string inUid, string jasFolder = null)
        {
            MailFolderType folderType = MailFolderType.RemotePersonal;
            if (!string.IsNullOrWhiteSpace(jasFolder))
            {
                return JasMailFolderConverter.ConvertStringToEnum(jasFolder);
            }

            if (Database.Instance.UserContext != null)
            {
                EmailLocalFolders row = Database.Instance.GetTable<EmailLocalFolders>(Database.Instance.UserContext).Where(row1 => row1.uid == inUid)
                    .FirstOrDefault();
                if (row != null)
                {
                    if (Resources.LocalEmailSent.Replace("\r\n", "\n") == row.Folder) { folderType = MailFolderType.LocalSent; }
                    else if (Resources.LocalEmailRead.Replace("\r\n", "\n") == row.Folder) { folderType = MailFolderType.LocalRead; }
                    else if (!string.IsNullOrWhiteSpace(row.Folder)) { folderType = MailFolderType.LocalPersonal; }
                }
            }
            return folderType;
        }

        /// <summary>
        /// Writes a JwsMessageData into mailMessages; CopyEmailToLocalFolder uses it to store local
        /// copies.
        /// </summary>
        private static SqlExecuteSupport _sqlStoreNewMessage = new SqlExecuteSupport(
            "mailMessages",
            typeof(JwsMessageData),
            false);

        /// <summary>
        /// Writes a JwsMessageBody into emailMessageBody, the table RemoveJwsUnreferencedEmails
        /// cleans up.
        /// </summary>
        private static SqlExecuteSupport _sqlStoreNewMessageBody = new SqlExecuteSupport(
            "emailMessageBody",
            typeof(JwsMessageBody),
            false);
    }
}
