/*
 * Tracks file downloads and imported mail attachments as CombinedDownload rows in the user
 * database. A single shared instance, created on first use, holds the download folder and two
 * query-string patterns. A file download gets a new file in that folder and a saved row. An
 * attachment import creates a row either through a DataContext or through a SQL helper and
 * transaction wrapper, and the local-file and zip-entry helpers then stream content into that row
 * and add a RemoteAttachment to the mail. SaveDownloadHistory also keeps DownloadModel's displayed
 * list in step with the table, and DeleteByUrl finds rows again from the name and hash in a
 * download URL.
 */
using QuavaVex.MailInterfaces;
using QuavaVex.Util;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace QuavaVex.Models.FileDownloads
{
    public class DownloadManager
    {
        static DownloadManager()
        {
        }
        
        private DownloadManager()
        {
        }

        /// <summary>
        /// Filled on the first read of Instance, and the same object is returned after that.
        /// </summary>
        private static DownloadManager _instance = null;
        public static DownloadManager Instance {
            get {
                if (_instance == null)
                    _instance = new DownloadManager();

                return _instance;
            }
        }

        private string _downloadFolder = null;
        /// <summary>
        /// On the first read with no folder set, the getter asks Win32API for the default downloads
        /// path and caches it.
        /// </summary>
        public string DownloadFolder {
            get {
                if(_downloadFolder == null)
                {
                    _downloadFolder = QuavaVex.Util.Win32API.GetDefaultDownloadsPath();
                }
                return _downloadFolder;
            }
            set {
                // Null, empty or nonexistent directories are ignored, and the earlier folder stays
                // in use.
                if (value != null && 0 < value.Length && System.IO.Directory.Exists(value))
                    _downloadFolder = value;
            }
        }

        /// <summary>
        /// Each pattern captures one query parameter's value up to the next '&amp;': for
        /// "?name=a%20b&amp;hash=x1" the name group is "a%20b" and the hash group is "x1".
        /// </summary>
        private Regex _findName = new Regex(@"[\?&]name=([^&]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private Regex _findHash = new Regex(@"[\?&]hash=([^&]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Builds a download row, opens its target file and saves the row, then returns the model
        /// with SaveStream still open for the caller to write.
        /// </summary>
        public CombinedDownload StartFileDownload(DataContext userDbContext, string sourceUrl, string originalName, string targetName, long totalSize = 0, bool noProgressSubmit = false)
        {
            CombinedDownload model = new CombinedDownload(sourceUrl, totalSize, targetName)
            {
                NoProgressSubmit = noProgressSubmit,
                OriginalFileName = originalName,
            };
            model.DbContext = userDbContext;

            // Path.Combine returns NameOrPath unchanged when it is already rooted, so only a
            // relative name is placed inside DownloadFolder.
            model.NameOrPath = System.IO.Path.Combine(DownloadFolder, model.NameOrPath);
            // FileMode.CreateNew throws IOException if the file already exists, and then the row
            // is not saved.
            model.SaveStream = new FileStream(
                                        model.MakeFileName(Guid.NewGuid().ToString()),
                                        FileMode.CreateNew, FileAccess.ReadWrite);

            model.Save();
            return model;
        }
        /// <summary>
        /// Writes or updates one history row in its own user context and mirrors the change into
        /// DownloadModel.SelectedDownloads. A matching row is looked up only when id is not blank.
        /// When the target path changed, the row is matched by oldTargetPath, queued for deletion
        /// and taken off the displayed list, then re-saved under the new path.
        /// </summary>
        public CombinedDownload SaveDownloadHistory(string id, string sourceUrl, string originalFileName, string targetPath, long sizeDownloaded, long totalSize, long downloadTimestamp, bool isAttachment = false, bool targetPathChanged = false, string oldTargetPath = "")
        {
            CombinedDownload model = null;
            using (Database.UserDbContext dbContext = Database.Instance.OpenUserContext(null, true))
            {
                System.Data.Linq.Table<CombinedDownload> downloadTable = Database.Instance.GetTable<CombinedDownload>(dbContext);
                if (!string.IsNullOrWhiteSpace(id))
                {
                    if (targetPathChanged)
                    {
                        // SingleOrDefault throws if more than one row matches these fields.
                        model = downloadTable.SingleOrDefault(d => d.Id == id && d.SourceUrl == sourceUrl && d.NameOrPath == oldTargetPath && d.DownloadTime == downloadTimestamp && d.TotalSize == totalSize);
                        if (model != null) {
                            downloadTable.DeleteOnSubmit(model);
                            CombinedDownload removedItem = FindDisplayedItem(model, oldTargetPath);
                            DownloadModel.Instance.SelectedDownloads.Remove(removedItem);
                        }
                    }
                    else
                        model = downloadTable.SingleOrDefault(d => d.Id == id && d.SourceUrl == sourceUrl && d.NameOrPath == targetPath && d.IsAttachment == isAttachment && d.OriginalFileName == originalFileName && d.DownloadTime == downloadTimestamp && d.TotalSize == totalSize);
                }
                // No match, or a blank id, leads to a new row with DownloadTime set to the
                // timestamp given.
                if (model == null)
                {
                    model = new CombinedDownload(sourceUrl, totalSize, targetPath)
                    {
                        OriginalFileName = originalFileName,
                        IsAttachment = isAttachment,
                        NoProgressSubmit = false,
                        DownloadTime = downloadTimestamp
                    };
                    // Attachment rows keep the caller's id even when it is blank, and other rows
                    // get a fresh GUID only if the constructor left Id blank.
                    if (isAttachment)
                        model.Id = id;
                    else if (string.IsNullOrWhiteSpace(model.Id))
                        model.Id = Guid.NewGuid().ToString();
                }
                else
                {
                    // Progress submits stay off only while the path is unchanged and the download
                    // is incomplete: for example, 400 of 1000 bytes gives true, and 1000 of 1000
                    // gives false.
                    model.NoProgressSubmit = !targetPathChanged && sizeDownloaded != totalSize;
                    if (targetPathChanged)
                    {
                        model.NameOrPath = targetPath;
                    }
                }
                model.DbContext = dbContext;
                model.SizeDownloaded = sizeDownloaded;
                model.InsertOrReplace();
                // After a path change the displayed copy is still under the old path, so the
                // search uses oldTargetPath and then renames the match.
                string pathToFind = targetPathChanged ? oldTargetPath : model.NameOrPath;
                var displayedItem = FindDisplayedItem(model, pathToFind);
                if (displayedItem != null)
                {
                    displayedItem.SizeDownloaded = sizeDownloaded;
                    if(targetPathChanged)
                        displayedItem.NameOrPath = targetPath;
                }
                else
                    DownloadModel.Instance.SelectedDownloads.Append(model);
            }
            return model;
        }

        /// <summary>
        /// Returns the first displayed download for which IsEquivalent(data, targetPath) holds, or
        /// null when there is none.
        /// </summary>
        private static CombinedDownload FindDisplayedItem(CombinedDownload data, string targetPath) {
            return DownloadModel.Instance.SelectedDownloads.FirstOrDefault(d => d.IsEquivalent(data, targetPath));
        }

        /// <summary>
        /// Creates an attachment row with an empty source URL through a DataContext and returns
        /// what InsertOrReplace gives back.
        /// </summary>
        public CombinedDownload StartAttachmentImport(DataContext userDbContext, string id, string name, long totalSize, string baseType, string subType, bool noProgressSubmit = false)
        {
            CombinedDownload result = new CombinedDownload(string.Empty, totalSize, name)
            {
                Id = id,
                NoProgressSubmit = noProgressSubmit,
                DbContext = userDbContext,
                BaseType = baseType,
                SubType = subType,
            };

            return result.InsertOrReplace();
        }
        /// <summary>
        /// Same as the DataContext overload, but the row is written through the SQL helper and the
        /// caller's transaction wrapper.
        /// </summary>
        public CombinedDownload StartAttachmentImport(SqlExecuteSupport execSupport, SqlTransactionWrapper wrapper, string id, string name, long totalSize, string baseType, string subType, bool noProgressSubmit = false)
        {
            CombinedDownload result = new CombinedDownload(string.Empty, totalSize, name)
            {
                Id = id,
                NoProgressSubmit = noProgressSubmit,
                SqlExecute = execSupport,
                ConnectionWrapper = wrapper,
                BaseType = baseType,
                SubType = subType,
            };

            return result.InsertOrReplace();
        }
        /// <summary>
        /// Splits a MIME string at '/': "image/png" gives "image" and "png", "text" gives "text"
        /// and "*", and "a/b/c" gives "a" and "b". A null or blank input leaves both parts null.
        /// </summary>
        private void SplitMimeType(string mimeType, out string baseType, out string subType)
        {
            baseType = null;
            subType = null;
            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                string[] pair = mimeType.Split(new char[] { '/' });
                subType = "*";
                if (1 < pair.Length)
                    subType = pair[1];
                baseType = pair[0];
            }
        }
        /// <summary>
        /// Splits a MIME string into its base and sub types and hands them to the DataContext
        /// overload.
        /// </summary>
        public CombinedDownload StartAttachmentImport(DataContext userDbContext, string id, string name, long totalSize = 0, string mimeType = null, bool noProgressSubmit = false)
        {
            string baseType;
            string subType;
            SplitMimeType(mimeType, out baseType, out subType);
            return StartAttachmentImport(userDbContext, id, name, totalSize, baseType, subType, noProgressSubmit);
        }

        /// <summary>
        /// Splits a MIME string into its base and sub types and hands them to the SQL-helper
        /// overload.
        /// </summary>
        public CombinedDownload StartAttachmentImport(SqlExecuteSupport execSupport, SqlTransactionWrapper wrapper, string id, string name, long totalSize = 0, string mimeType = null, bool noProgressSubmit = false)
        {
            string baseType;
            string subType;
            SplitMimeType(mimeType, out baseType, out subType);
            return StartAttachmentImport(execSupport, wrapper, id, name, totalSize, baseType, subType, noProgressSubmit);
        }

        /// <summary>
        /// Imports a file from disk as an attachment of emailData and does nothing if the file does
        /// not exist. The MIME type comes from the file extension through MimeMapping. The row uses
        /// the mail's uid as its id and has progress submits off, and the file is streamed into it
        /// before a RemoteAttachment pointing at the row's URL is added to the mail's list.
        /// </summary>
        public async Task AttachLocalFile(DataContext userDbContext, Table<EmailData> emailTable, EmailData emailData, string fileName)
        {
            var info = new FileInfo(fileName);
            if (info.Exists) {
                string mimeType = MimeMapping.GetMimeMapping(fileName);
                CombinedDownload downloadItem = Instance.StartAttachmentImport(userDbContext, emailData.uid, info.Name, info.Length, mimeType, true);
                using (var fileReadStream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                    await downloadItem.DownloadComplete(fileReadStream, fileReadStream.Length);
                }
                emailData.HasAttachments = true;
                RemoteAttachment newAttachment = new RemoteAttachment {
                    ContentId = emailData.uid,
                    Id = emailData.uid,
                    BaseType = downloadItem.BaseType,
                    SubType = downloadItem.SubType,
                    Name = info.Name,
                    Url = downloadItem.MakeUrl(),
                    Size = downloadItem.TotalSize,
                };
                // The attachment list is created on first use, so a mail with a null list still
                // gets the new entry.
                if (emailData.Attachments == null)
                    emailData.Attachments = new System.Collections.Generic.List<RemoteAttachment>();
                emailData.Attachments.Add(newAttachment);
            }
        }

        /// <summary>
        /// Imports one zip entry as an attachment in the same way as AttachLocalFile and does
        /// nothing when the entry is null. FullName keeps the folder path inside the archive, and
        /// it is used as both the stored name and the attachment name.
        /// </summary>
        public async Task AttachLocalZipArchiveEntry(DataContext userDbContext, Table<EmailData> emailTable, EmailData emailData, ZipArchiveEntry entry)
        {
            if (entry != null) {
                string mimeType = MimeMapping.GetMimeMapping(entry.FullName);
                CombinedDownload downloadItem;
                using (var fileReadStream = entry.Open()) {
                    // entry.Length is the uncompressed size, which matches what the opened stream
                    // yields.
                    downloadItem = Instance.StartAttachmentImport(userDbContext, emailData.uid, entry.FullName, entry.Length, mimeType, true);
                    await downloadItem.DownloadComplete(fileReadStream, entry.Length);
                }
                emailData.HasAttachments = true;
                RemoteAttachment newAttachment = new RemoteAttachment {
                    ContentId = emailData.uid,
                    Id = emailData.uid,
                    BaseType = downloadItem.BaseType,
                    SubType = downloadItem.SubType,
                    Name = entry.FullName,
                    Url = downloadItem.MakeUrl(),
                    Size = downloadItem.TotalSize,
                };
                if (emailData.Attachments == null)
                    emailData.Attachments = new System.Collections.Generic.List<RemoteAttachment>();
                emailData.Attachments.Add(newAttachment);
            }
        }

        /// <summary>
        /// Returns the URL-decoded name parameter and outputs the raw hash parameter. If either one
        /// is missing, both results are null: "?name=a%20b&amp;hash=x1" gives "a b" and "x1", while
        /// "?name=a" gives null and null.
        /// </summary>
        public string ExtractFromUrl(string url, out string hash)
        {
            string name = null;
            hash = null;
            var nameRe = _findName.Match(url);
            var hashRe = _findHash.Match(url);
            if(nameRe.Success && hashRe.Success)
            {
                hash = hashRe.Groups[1].ToString();
                name = HttpUtility.UrlDecode(nameRe.Groups[1].ToString());
            }
            return name;
        }
        /// <summary>
        /// Deletes every download row whose NameOrPath and Hash equal the name and hash taken from
        /// the URL. It returns true when at least one row matched. URLs without both parameters
        /// return false without any query.
        /// </summary>
        public bool DeleteByUrl(string url, DataContext userDbContext)
        {
            string hash;
            bool fileFound = false;
            string name = ExtractFromUrl(url, out hash);
            if (name != null)
            {
                Table<CombinedDownload> download = Database.Instance.GetTable<CombinedDownload>(userDbContext);
                if (null != download)
                {
                    var result = download.Where<CombinedDownload>(row => row.NameOrPath == name && row.Hash == hash);
                    // Count() runs the query once to test for matches, and the foreach runs it
                    // again to remove each row.
                    if (result != null && 0 < result.Count())
                    {
                        fileFound = true;

                        foreach (CombinedDownload matchingBlob in result)
                        {
                            matchingBlob.Remove(null);
                        }
                    }
                }
            }
            return fileFound;
        }
    }
}
