/*
 * Saves mail attachments and inline mail files either to disk, in a folder chosen by the user or
 * taken from settings, or into the user database. SelectFolderAndDownloadMailAttachments settles
 * the target folder, prompting in a loop until the folder is writable and short enough, then hands
 * the list to DownloadMailAttachments. That method finds one destination per attachment and
 * renames around existing files with CheckDuplicateFileName. It then starts a WebClient download,
 * a redirect lookup followed by a download, or a copy of a stored blob from the database. Its
 * closures share a completion counter, a running byte total and one session id, so that progress,
 * rename and completion events for the whole batch are published together. The
 * DownloadMailFileToDatabase overloads pick a stored name and defer to
 * InternalDownloadMailFileToDatabase, which fetches the bytes and records them through a download
 * record from DownloadManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using System.Windows;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.ExtensionMethods;
using System.Data.Linq;
using QuavaVex.Events;
using QuavaVex.Jws;

namespace QuavaVex.Util
{
    /// <summary>
    /// Reached through Instance; the protected constructor leaves no other way to get an object
    /// except through a subclass.
    /// </summary>
    public class FileTransferHandler
    {
        /// <summary>
        /// Resolves to a folder named Downloads inside the current user's profile directory.
        /// </summary>
        public static readonly string DefaultDownloadFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        private readonly string[] supportedImageExtensions = new string[] { "jpg", "jpeg", "bmp", "png", "gif", "ico" };
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("FileTransferHandler");
        private static FileTransferHandler instance;
        /// <summary>
        /// Built on first use by the database-download branch and reused by every later call; it
        /// pulls name and hash values out of a query string.
        /// </summary>
        private static Regex _urlParts;
        protected FileTransferHandler() { }

        public static FileTransferHandler Instance
        {
            get
            {

                // The object is created on the first read of this property, and that same object
                // is returned afterwards.
                if (instance == null)
                {
                    instance = new FileTransferHandler();
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns destination unchanged, with renamed false, when no file exists there. Otherwise
        /// it strips the extension and tries numbered names from 1 upward until one is free.
        /// Example: if a.txt and a (1).txt both exist, the result is a (2).txt, or a_2.txt when
        /// useParentheses is false. Only files are checked, not directories.
        /// </summary>
        public static string CheckDuplicateFileName(string destination, out bool renamed, bool useParentheses = true)
        {
            renamed = false;
            if (System.IO.File.Exists(destination))
            {
                var i = 1;
                FileInfo fi = new FileInfo(destination);
                var ext = fi.Extension;
                // A name with no extension, such as readme, gets the counter appended directly, as
                // readme (1).
                if (!String.IsNullOrWhiteSpace(ext))
                {
                    destination = destination.Substring(0, destination.Length - ext.Length);
                }
                string newPath;
                do
                {
                    if (useParentheses)
                    {
                        // The counter is post-incremented, so each pass of the loop tries the next
                        // number.
                        newPath = String.Format("{0} ({1}){2}", destination, i++, ext);
                    }
                    else
                    {
                        newPath = String.Format("{0}_{1}{2}", destination, i++, ext);
                    }
                }
                while (System.IO.File.Exists(newPath));
                renamed = true;
                destination = newPath;
            }
            return destination;
        }

        /// <summary>
        /// Settles the target folder before delegating to DownloadMailAttachments. With a single
        /// attachment and folderPrompt false, no folder is chosen here, and the empty string makes
        /// the per-file branch decide each destination. Exceptions from the delegated call are
        /// logged and swallowed, so callers never see an error from it.
        /// </summary>
        public void SelectFolderAndDownloadMailAttachments(string uid, IEnumerable<IAttachmentInfo> attachments, string folder = "", Action<string> downloadCompleteCallback = null, bool folderPrompt = false)
        {
            // The list is built once, so the count checks and the loops below do not enumerate the
            // source again.
            var mailAttachments = attachments.ToList();
            if (true == mailAttachments?.Any())
            {
                string selectedFolder = string.Empty;
                // A folder is needed when the caller asks for a prompt, or when two or more
                // attachments are saved together.
                if (folderPrompt || 1 < mailAttachments?.Count())
                {
                    // Tracks the longest attachment name, starting at 1, for the path-length check
                    // below.
                    var longestAttachmentCaptionLength = 1;
                    foreach (var caption in mailAttachments)
                    {
                        if (caption.Name.Length > longestAttachmentCaptionLength)
                        {
                            longestAttachmentCaptionLength = caption.Name.Length;
                        }
                    }

                    var isPathToLong = false;
                    // When this setting is off, the remembered mail folder is used without any
                    // dialog.
                    if (DownloadSettings.Instance.AskWhereToDownloadMail)
                    {
                        // Ask for new folder - and if we fail to write to it warn and ask again
                        do
                        {
                            // The dialog opens at the last remembered mail folder.
                            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                            {
                                dialog.SelectedPath = DownloadSettings.Instance.WhereToDownloadMail;
                                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    selectedFolder = dialog.SelectedPath;
                                    // A picked folder that cannot be written to is reported and
                                    // cleared. Setting isPathToLong makes the loop condition hold,
                                    // so continue shows the dialog again.
                                    if (!HasWriteAccess(selectedFolder))
                                    {
                                        isPathToLong = true;
                                        DialogHandler.ShowMessage(Properties.Resources.ApplicationTitle, String.Format(Properties.Resources.CantSaveToFolder, selectedFolder), MessageBoxButton.OK, MessageBoxImage.Warning);
                                        selectedFolder = string.Empty;
                                        continue;
                                    }
                                }
                            }
                            // If no folder is left at this point, as after cancelling the first
                            // dialog, nothing is downloaded.
                            if (String.IsNullOrWhiteSpace(selectedFolder))
                            {
                                // Cancelled
                                return;
                            }
                            // The folder is remembered before the length check, so a folder that
                            // is rejected below as too long is still stored when remembering is
                            // on.
                            if (DownloadSettings.Instance.RememberWhereToDownloadMail)
                            {
                                DownloadSettings.Instance.WhereToDownloadMail = selectedFolder;
                            }

                            // Example: a 200-character folder and a 57-character longest name give
                            // 200 + 57 + 1 + 3 = 261. That reaches the 260 limit, so a warning is
                            // shown and the user picks again.
                            if (selectedFolder.Length + longestAttachmentCaptionLength + 1 /* separator */ + 3 /* wildcards */ >= 260)
                            {
                                // path to long
                                DialogHandler.ShowLanravexMessage(Properties.Resources.PathToLongErrorCaption, Properties.Resources.PathToLongErrorDescription);
                                isPathToLong = true;
                            }
                            else
                            {
                                isPathToLong = false;
                            }

                        } while(isPathToLong);
                    }
                    else
                    {
                        selectedFolder = DownloadSettings.Instance.WhereToDownloadMail;
                    }
                }

                // Any exception escaping the download setup is logged here rather than passed to
                // the caller.
                try
                {
                    DownloadMailAttachments(uid, mailAttachments, selectedFolder, downloadCompleteCallback);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception while downloading mail attachments.");
                }
            }
        }

        /// <summary>
        /// Probes write permission by creating a randomly named file in the folder and checking
        /// that it exists. FileOptions.DeleteOnClose removes the file when the stream is disposed.
        /// A blank or nonexistent folder, or any exception from the create, gives false.
        /// </summary>
        private bool HasWriteAccess(string selectedFolder)
        {
            if (!string.IsNullOrWhiteSpace(selectedFolder) && Directory.Exists(selectedFolder))
            {
                try
                {
                    string testFileName = System.IO.Path.Combine(selectedFolder, System.IO.Path.GetRandomFileName());
                    // Nothing is written; the probe only needs the file to open.
                    using (var fs = System.IO.File.Create(testFileName, 1, FileOptions.DeleteOnClose)) { return System.IO.File.Exists(testFileName); }
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Can't save to selected folder");
                }
            }
            return false;
        }

        /// <summary>
        /// Starts one download per attachment and returns without waiting for the web downloads to
        /// finish. Their results arrive later through DownloadFileCompleted, the callback and the
        /// progress events. A folder that exists and is a valid path receives every file under its
        /// own name. Otherwise each attachment goes either to a save dialog or to the remembered
        /// mail folder. A setup failure for one attachment is logged, and the loop moves on to the
        /// next.
        /// </summary>
        public void DownloadMailAttachments(string uid, IEnumerable<IAttachmentInfo> attachments, string folder = "", Action<string> downloadCompleteCallback = null)
        {
            if (null == attachments) return;
            // Attachments are ordered longest name first; OrderByDescending keeps the original
            // order among names of equal length.
            attachments = attachments.OrderByDescending(i => i.Name.Length);
            _logger.Warn("DownloadMailAttachments - selected download folder: {0}", folder);

            // Checked once; an empty or missing folder sends every attachment through the per-file
            // branch below.
            var destinationFolderChosen = Directory.Exists(folder);
            // count the number of downloads done so that when the last one is complete we can fire the download progress complete to signal the loading spinner to go away.
            var count = 0;
            var attachmentInfos = attachments.ToList();
            // The combined declared size is the denominator for the batch percentage.
            var totalToDownload = attachmentInfos.Sum(a => a.Size);
            // One session id groups every progress, rename and completion event raised by this
            // call.
            var downloadSessionId = Guid.NewGuid().ToString();
            long totalDownloaded = 0;

            // Called when an attachment finishes or is abandoned. The atomic increment lets
            // download threads and the loop share the counter. The completion event, at 100
            // percent, is published only on the call that brings the count up to the number of
            // attachments.
            Action FireDownloadCompleteIfLastDownload = () =>
            {
                if (Interlocked.Increment(ref count) == attachmentInfos.Count() && !String.IsNullOrWhiteSpace(downloadSessionId))
                {
                    GlobalEventHandler.Instance.GetEvent<DownloadProgressUpdated>().Publish(new DownloadProgressUpdateArgs() { SessionId = downloadSessionId, PercentComplete = 100, IsComplete = true });
                }
            };

            // Publishes an in-progress update for the batch, capped at 100 percent.
            Action<int> UpdateOverallDownloadProgress = (progressPercent) =>
            {
                if (!String.IsNullOrWhiteSpace(downloadSessionId))
                    GlobalEventHandler.Instance.GetEvent<DownloadProgressUpdated>().Publish(new DownloadProgressUpdateArgs() { SessionId = downloadSessionId, PercentComplete = Math.Min(100, progressPercent), IsComplete = false });
            };

            // Holds the start time of each attachment's download. It is added once per attachment
            // before that download begins, and passed to the history record on every progress
            // event.
            var timestamps = new Dictionary<IAttachmentInfo, Int64>();


            // Cleared after the first confirmation, so that later database downloads set mustExist
            // instead of forcing a new window.
            var isFirstConfirmation = true;
            // Counts the web attachments handled in this call; when it equals the total, the
            // confirmation command is sent once with every collected path.
            var FilesToRename = 0;
            // Destination paths collected for the confirmation window, in loop order.
            List<string> filePaths = new List<string>();
            foreach (var attachment in attachmentInfos)
            {
                try
                {
                    var destination = string.Empty;
                    // Set for every attachment that did not get a valid chosen folder. It skips
                    // the second duplicate check below, so a destination from the save dialog or
                    // the remembered folder is not renamed again.
                    var cancelDownload = false;
                    // FileUtility.IsValidPath is a second condition on top of the folder existing;
                    // failing it sends this attachment down the same branch as having no folder.
                    if (destinationFolderChosen && FileUtility.IsValidPath(folder))
                    {
                        // GetFileName drops any directory part of the attachment name, so the file
                        // lands directly in the chosen folder.
                        destination = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(attachment.Name));
                    }
                    else
                    {
                        if (DownloadSettings.Instance.AskWhereToDownloadMail)
                        {
                            // An empty result, as from a cancelled dialog, falls through to the
                            // branch that reports an empty path to the callback.
                            destination = DialogHandler.ShowSaveFileDialog(attachment.Name, Properties.Resources.AllFilesExtensionFilter, true, DownloadSettings.Instance.WhereToDownloadMail);
                            if (!String.IsNullOrEmpty(destination) && DownloadSettings.Instance.RememberWhereToDownloadMail)
                            {
                                try
                                {
                                    // Only the directory of the chosen file is remembered, not the
                                    // file name.
                                    DownloadSettings.Instance.WhereToDownloadMail = System.IO.Path.GetDirectoryName(destination);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex, "Exception while saving mail download directory.");
                                }
                            }
                        }
                        else
                        {
                            var renamedFile = false;
                            // With no prompt, the file goes to the remembered folder under its own
                            // name. A clash is renamed right here, and a DownloadRenamed event
                            // reports both paths.
                            destination = System.IO.Path.Combine(DownloadSettings.Instance.WhereToDownloadMail, System.IO.Path.GetFileName(attachment.Name));
                            var originalDestination = destination;
                            destination = CheckDuplicateFileName(destination, out renamedFile);
                            if (renamedFile)
                            {
                                GlobalEventHandler.Instance.GetEvent<DownloadRenamed>().Publish(new DownloadRenamedArgs() { SessionId = downloadSessionId, OriginalPath = originalDestination, NewPath = destination });
                            }
                        }
                        cancelDownload = true;
                    }

                    if (!String.IsNullOrWhiteSpace(destination))
                    {
                        // give it a unique name here and not multithreaded - send a new event out with the names that actually got used for renaming on disk

                        var url = attachment.GetAdjustedPath();
                        var renamed = false;
                        // Downloads go ahead only while the active account has a non-empty encoded
                        // token.
                        if (!string.IsNullOrWhiteSpace(UserAccount.Active.EncodedToken))
                        {
                            if (!cancelDownload)
                            {
                                var originalDestination = destination;
                                // A destination in a chosen folder is renamed here when a file
                                // already exists, for example report.pdf becomes report (1).pdf.
                                // The rename happens on the loop thread, before any download
                                // starts.
                                destination = CheckDuplicateFileName(destination, out renamed, true);
                                if (renamed)
                                {
                                    GlobalEventHandler.Instance.GetEvent<DownloadRenamed>().Publish(new DownloadRenamedArgs() { SessionId = downloadSessionId, OriginalPath = originalDestination, NewPath = destination });
                                }
                            }

                            // Every destination is recorded, including ones that are later copied
                            // from the database.
                            filePaths.Add(destination);


                            // First see what redirect URL we get from the WebRequest we make to the web-client's URL, 
                            // before we go ahead and download using that redirect url (Location is the redirect url's header name)
                            // This allows us to supply the necessary header tags that we couldn't for the first request.
                            var uri = new Uri(url);
                            // Any scheme other than waol-db is fetched over the network; waol-db
                            // URLs are read from the local database in the else branch.
                            if ("waol-db" != uri.Scheme)
                            {
                                FilesToRename++;
                                if (FilesToRename == attachmentInfos.Count())
                                {
                                    // The confirmation receives the list object with the paths
                                    // collected so far and the session id, and it opens in a new
                                    // window.
                                    CommandHandler.Instance.HandleCommand(new CommandData("showDownloadConfirmation")
                                    {
                                        forceNewWindow = true,
                                        ContextObject = new QuavaVex.Util.Commands.DownloadConfirmationCommandParameter() { FilePaths = filePaths, SessionId = downloadSessionId }
                                    });
                                    isFirstConfirmation = false;
                                }
                                // Captured so that progress history is written only while the same
                                // user is still active.
                                var intendedUserName = UserAccount.ActiveScreenname;
                                // Starts one asynchronous file download. The bearer token is
                                // attached only for URLs that pass IsMailDomain. Both event
                                // handlers close over destination, attachment and the shared
                                // counters.
                                Action<string> DownloadUrl = (downloadUrl) =>
                                {
                                    using (var client = new WebClient())
                                    {
                                        if (downloadUrl.IsMailDomain())
                                        {
                                            client.Headers.Add(HttpRequestHeader.Authorization, String.Format("Bearer {0}", UserAccount.Active.EncodedToken));
                                        }
                                        // Runs when the download ends, whether it succeeded,
                                        // failed or was cancelled. So the batch counter advances
                                        // in every case, and the callback receives the destination
                                        // path even after an error.
                                        client.DownloadFileCompleted += (sender, e) =>
                                        {

                                            FireDownloadCompleteIfLastDownload();
                                            if (e.Cancelled)
                                            {
                                                _logger.Error("Download was canceled.");
                                            }
                                            if (e.Error != null)
                                            {
                                                _logger.Error(e.Error, "Download failed due to an error.");
                                            }

                                            if (downloadCompleteCallback != null)
                                            {
                                                downloadCompleteCallback(destination);
                                            }
                                        };
                                        // Turns per-file progress into batch progress.
                                        // totalDownloaded grows only when a file reports 100
                                        // percent, so an unfinished file adds its current
                                        // BytesReceived on top of the completed totals.
                                        DownloadProgressChangedEventHandler progresshandler = (sender, e) =>
                                        {
                                            try
                                            {
                                                long adjustedDownloadSizeTotal = 0;
                                                if (100 == e.ProgressPercentage)
                                                {
                                                    // Example: files of 300 and 700 bytes give a total
                                                    // of 1000. When the first reaches 100 percent,
                                                    // totalDownloaded becomes 300, and the second at 350
                                                    // received bytes yields 650, reported as 65 percent.
                                                    adjustedDownloadSizeTotal = Interlocked.Add(ref totalDownloaded, e.TotalBytesToReceive);
                                                }
                                                else
                                                {
                                                    adjustedDownloadSizeTotal = (Interlocked.Read(ref totalDownloaded) + e.BytesReceived);
                                                }
                                                // A batch with no declared size would divide by
                                                // zero, so 1 is used instead; the Min cap keeps the
                                                // result at 100 or less.
                                                if (totalToDownload == 0)
                                                {
                                                    totalToDownload = 1;
                                                }
                                                UpdateOverallDownloadProgress((int)Math.Min(100.0, 100.0 * (adjustedDownloadSizeTotal) / totalToDownload));
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.Warn(ex, "DownloadMailAttachments exception related to UpdateOverallDownloadProgress - continuing.");
                                            }

                                            // The history save runs on a pool thread and is called
                                            // again on every progress event, each time with the
                                            // latest byte counts.
                                            Task.Run(() =>
                                            {
                                              try
                                              {
                                                  // Dont want to save the downloads, SQLite IOExceptions happen because one thread might be saving something while another deletes while saving.
                                                  if (UserAccount.ActiveScreenname == intendedUserName && !String.IsNullOrEmpty(uid))
                                                  {
                                                      // timestamps[attachment] was added before the
                                                      // download started, so this lookup finds it.
                                                      DownloadManager.Instance.SaveDownloadHistory(uid, attachment.Path, attachment.Name, destination, e.BytesReceived, e.TotalBytesToReceive, timestamps[attachment], true);
                                                  }
                                              }
                                              catch (Exception ex)
                                              {
                                                  _logger.Error(ex, "Error while saving mail attachment download history");
                                              }
                                          });
                                            
                                        };
                                        client.DownloadProgressChanged += progresshandler;
                                        // The key is added only if it is absent, so a later call
                                        // for the same attachment keeps the first timestamp.
                                        if (true != timestamps?.ContainsKey(attachment))
                                        {
                                            timestamps?.Add(attachment, DateUtil.JavaTimeNow());
                                        }
                                        string fullUrl = !JwsSupport.UseJwsApi() ? String.Format("{0}&scope={1}", downloadUrl, "DWEB") : downloadUrl;
                                        // A string that does not parse as an absolute URI is
                                        // logged, and no download starts for it.
                                        if (Uri.TryCreate(fullUrl, UriKind.Absolute, out Uri u))
                                        {
                                            client.DownloadFileAsync(u, destination);
                                        }
                                        else
                                        {
                                            _logger.Error("DownloadMailAttachments - could not change: {0} into a Uri.", fullUrl);
                                        }
                                    }
                                };

                                // Mail-domain URLs are downloaded directly; any other URL first
                                // goes through the redirect lookup below.
                                if (url.IsMailDomain())
                                {
                                    DownloadUrl(url);
                                }
                                else
                                {
                                    /* until the web client can render without attachments (they are stripping connection info if they've directed to load in the webclient)
                                     * do the below first, then perform the download
                                     * this makes url domains we don't know about that rely on session info to render in webclient fail - this is okay for now*/
                                    var request = (HttpWebRequest)WebRequest.Create(url);
                                    // With redirects off, the redirect response comes back as it
                                    // is, and its Location header can be read.
                                    request.AllowAutoRedirect = false;
                                    try
                                    {
                                        // Request location header from the server
                                        request.GetResponseAsync().ContinueWith((response) =>
                                        {
                                            // This bracketed text stays in the log messages below
                                            // if reading the header throws before the variable is
                                            // assigned.
                                            var urlTrie = "[Failed to find HttpResponseHeader.Location]";
                                            try
                                            {
                                                // A faulted request counts as finished for the
                                                // batch. The innermost exception message is logged
                                                // when there is one.
                                                if (response.IsFaulted)
                                                {
                                                    var errorMessage = response.Exception?.InnerException?.Message ?? response.Exception?.Message;
                                                    _logger.Error(response.Exception, "DownloadMailAttachments -> Step 1 failed to download: {0}  with the message: {1}", url, errorMessage);
                                                    FireDownloadCompleteIfLastDownload();
                                                }
                                                else
                                                {
                                                    urlTrie = response?.Result?.Headers?[HttpResponseHeader.Location];
                                                    // The redirect response is disposed once its header
                                                    // is read; only the Location value is needed.
                                                    response.Result?.Dispose();
                                                    // With no Location header there is nothing to
                                                    // download, so the attachment is counted as
                                                    // finished.
                                                    if (String.IsNullOrEmpty(urlTrie) || urlTrie.StartsWith("["))
                                                    {
                                                        _logger.Warn("DownloadMailAttachments -> Step 1 we received not IsFaulted on download of: {0}  But it gave no redirect url.", url);
                                                        FireDownloadCompleteIfLastDownload();
                                                    }
                                                    else
                                                    {
                                                        DownloadUrl(urlTrie);
                                                    }
                                                }
                                            }
                                            catch (AggregateException ae)
                                            {
                                                _logger.Warn("DownloadMailAttachments -> Step 2 after the WebRequest redirect Url: {0}  AggregateException - trying to expand its components.", urlTrie);
                                                foreach (var ex in ae.InnerExceptions)
                                                {
                                                    _logger.Warn(ex, "DownloadMailAttachments -> Step 2 inner exception");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.Warn(ex, "DownloadMailAttachments -> Step 2 after the WebRequest redirect Url: {0}", urlTrie);
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Warn(ex);
                                    }
                                }
                            }
                            else
                            { // is a download from database
                                if (_urlParts == null)
                                {
                                    // Expects name before hash in the query. For example,
                                    // ?name=a%20b.png&hash=xyz gives the name "a b.png" and the
                                    // hash "xyz".
                                    _urlParts = new Regex("[\\?&]name=([^&]*)[\\?&]hash=([^&]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                                }
                                Match match = _urlParts.Match(uri.Query);
                                if (2 < match.Groups.Count)
                                {
                                    // Only the name is URL-decoded; the hash is compared exactly
                                    // as it appears in the query.
                                    string name = HttpUtility.UrlDecode(match.Groups[1].ToString());
                                    string hash = match.Groups[2].ToString();
                                    if (!String.IsNullOrEmpty(hash) && !String.IsNullOrEmpty(name))
                                    {
                                        using (Database.UserDbContext context = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                                        {
                                            // The lookup uses the database of the active screen
                                            // name. SingleOrDefault gives null when no row matches
                                            // and throws when more than one does; the outer catch
                                            // logs that exception.
                                            FileBlobData blobData = Database.Instance.GetTable<FileBlobData>(context).Where(row => ((row.OrigionalName == name) && (String.IsNullOrWhiteSpace(hash) || (row.Hash == hash)))).SingleOrDefault();
                                            if (blobData != null)
                                            {
                                                // FileMode.Create replaces any existing file at
                                                // destination with the blob content.
                                                using (var fs = System.IO.File.Open(destination, System.IO.FileMode.Create))
                                                {
                                                    fs.Write(blobData.Content.ToArray(), 0, blobData.Content.Length);
                                                }
                                                // Unlike web downloads, each database file sends its
                                                // own confirmation: the first one forces a new
                                                // window, and later ones set mustExist instead.
                                                if (GeneralSettings.Instance.ConfirmDownload == true)
                                                {
                                                    CommandHandler.Instance.HandleCommand(new CommandData("showDownloadConfirmation", destination) { forceNewWindow = isFirstConfirmation, mustExist = !isFirstConfirmation });
                                                    isFirstConfirmation = false;
                                                }
                                                if (downloadCompleteCallback != null)
                                                {
                                                    downloadCompleteCallback(destination);
                                                }
                                                FireDownloadCompleteIfLastDownload();
                                            }
                                            else
                                            {
                                                // A missing blob still counts as finished, so the
                                                // batch can complete.
                                                FireDownloadCompleteIfLastDownload();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _logger.Error("Download from DB failed to start. Uri - {0}", uri.Query);
                                }
                            }
                        }
                    }
                    else
                    {
                        // An attachment with no destination reports an empty path to the callback
                        // and counts as finished.
                        downloadCompleteCallback?.Invoke("");
                        FireDownloadCompleteIfLastDownload();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "DownloadMailAttachments -> Exception probably in the setup before the attachment download started.");
                }
            }
        }

        /// <summary>
        /// Captures the value of a saveAs query parameter, up to the next ampersand.
        /// </summary>
        private static Regex _imageSourceName = new Regex("saveAs=([^&]*)");

        /// <summary>
        /// Downloads a remote file into memory and stores it through the record created by
        /// DownloadManager.StartAttachmentImport. Does nothing when any of the four identifiers is
        /// blank. Progress events raise the record's sizes only upward, and save it whenever the
        /// received bytes grow. A failure reported by either the completed event or the awaited
        /// call removes the record. On success it sets the final size, the MIME type from
        /// Content-Type and the attachment flag, then completes the record and updates the mail
        /// through EmailData.UpdateOnImageDownload.
        /// </summary>
        private async Task InternalDownloadMailFileToDatabase(DataContext userDbContext, string uid, string url, string itemId, string origionalName, bool isAttachment = false)
        {
            if (!(String.IsNullOrWhiteSpace(uid) || String.IsNullOrWhiteSpace(url) || String.IsNullOrWhiteSpace(itemId) || String.IsNullOrWhiteSpace(origionalName)))
            {
                using (var client = new WebClient())
                {
                    _logger.Info("DownloadMailFileToDatabase - downloading {0}", url);
                    // The bearer token is sent only to domains that pass
                    // IsDomainApprovedToReceiveAuthToken.
                    if (url.IsDomainApprovedToReceiveAuthToken())
                    {
                        client.Headers.Add(HttpRequestHeader.Authorization, String.Format("Bearer {0}", UserAccount.Active.EncodedToken));
                    }
                    var data = DownloadManager.Instance.StartAttachmentImport(userDbContext, itemId, origionalName, 0, null, false);
                    DownloadProgressChangedEventHandler downloadProgressHandler = (sender, e) =>
                    {
                        if (data.TotalSize < e.TotalBytesToReceive)
                        {
                            data.TotalSize = e.TotalBytesToReceive;
                        }
                        if (data.SizeDownloaded < e.BytesReceived)
                        {
                            data.SizeDownloaded = e.BytesReceived;
                            data.Save();
                        }
                    };
                    client.DownloadProgressChanged += downloadProgressHandler;

                    // Set by the completed handler or by the catch below; either one marks the
                    // download as failed.
                    var downloadFailure = false;
                    DownloadDataCompletedEventHandler downloadCompletedHandler = (sender, e) =>
                    {
                        if (null != e.Error)
                        {
                            downloadFailure = true;
                            _logger.Error(e.Error, "Error while downloading: {0}", url);
                        }
                    };
                    client.DownloadDataCompleted += downloadCompletedHandler;
                    byte[] downloadBytes = null;

                    try
                    {
                        downloadBytes = await client.DownloadDataTaskAsync(url);
                    }
                    catch (Exception e)
                    {
                        downloadFailure = true;
                        _logger.Error(e, "Error while downloading: {0}", url);
                    }

                    if (!downloadFailure)
                    {
                        // Read from the same client after the await, so it holds the headers of
                        // this response.
                        var contentType = client.ResponseHeaders[HttpResponseHeader.ContentType];
                        if (null != downloadBytes)
                        {
                            data.TotalSize = downloadBytes.Length;
                            data.SetMimeType(contentType);
                            data.IsAttachment = isAttachment;

                            /**
                             * This is often downloaded in a background thread because it happens when saving drafts after the main reading window has gone away.
                             **/
                            if (null != Application.Current)
                            {
                                // With a WPF application running, the completion steps run on its
                                // dispatcher thread. Awaiting the operation resumes this method
                                // only after those steps have run.
                                await Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    try
                                    {
                                        _logger.Info("DownloadMailFileToDatabase - DownloadComplete Source: {0} downloaded to: {1}", url, data.MakeUrl());
                                        data.DownloadComplete(downloadBytes, downloadBytes.Length, 0).Wait();
                                        EmailData.UpdateOnImageDownload(data.DbContext, uid, url, data.MakeUrl());
                                    }
                                    catch (Exception ex)
                                    {
                                        // Failures are logged at Info level and not rethrown.
                                        _logger.Info(ex, "DownloadMailFileToDatabase - failed to download and save Source: {0} this will retry the next time the mail is opened.", url);
                                    }
                                }));
                            }
                            else
                            {
                                // Without an application object, the same completion steps run on
                                // the current thread and are awaited directly.
                                try
                                {
                                    _logger.Info("DownloadMailFileToDatabase - DownloadComplete Source: {0} downloaded to: {1}", url, data.MakeUrl());
                                    await data.DownloadComplete(downloadBytes, downloadBytes.Length, 0);
                                    EmailData.UpdateOnImageDownload(data.DbContext, uid, url, data.MakeUrl());
                                }
                                catch (Exception ex)
                                {
                                    _logger.Info(ex, "DownloadMailFileToDatabase - failed to download and save Source: {0} this will retry the next time the mail is opened.", url);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed download removes the record created by StartAttachmentImport.
                        data.Remove(null);
                    }

                    // Both handlers are detached before the client is disposed.
                    client.DownloadProgressChanged -= downloadProgressHandler;
                    client.DownloadDataCompleted -= downloadCompletedHandler;
                }
            }
        }


        /// <summary>
        /// Overload for URLs. The stored name comes from the saveAs parameter: for example,
        /// ...?saveAs=photo.png&amp;v=2 gives photo.png. The name stays "_" when the match has no
        /// capture group. A blank uid, url or itemId returns without doing anything.
        /// </summary>
        public async Task DownloadMailFileToDatabase(DataContext userDbContext, string uid, string url, string itemId, bool isAttachment = false)
        {
            if (!(String.IsNullOrWhiteSpace(uid) || String.IsNullOrWhiteSpace(url) || String.IsNullOrWhiteSpace(itemId)))
            {
                _logger.Info("DownloadMailFileToDatabase - downloading {0}", url);

                String origionalName = "_";
                var match = _imageSourceName.Match(url);
                if (null != match)
                {
                    if (1 < match.Groups.Count)
                    {
                        origionalName = match.Groups[1].ToString();
                    }
                }

                await InternalDownloadMailFileToDatabase(userDbContext, uid, url, itemId, origionalName, isAttachment);
            }
        }

        /// <summary>
        /// Overload for attachment objects. Only remote attachments are fetched, using the
        /// attachment's Path, Id and Name and marking the record as an attachment; any other
        /// attachment returns at once.
        /// </summary>
        public async Task DownloadMailFileToDatabase(DataContext userDbContext, string uid, IAttachmentInfo attachment)
        {
            if (attachment.IsRemote)
            {
                await InternalDownloadMailFileToDatabase(userDbContext, uid, attachment.Path, attachment.Id, attachment.Name, true);
            }
        }
    }
}
