/*
 * Part of JwsSupport that keeps a per-mailbox modification sequence number in PrefCache, loads
 * folder lists and special folder ids from JWS responses, builds HTML preview pages for
 * attachments, and sends JWS requests through JwsMailRequestWrapper. The sequence number is stored
 * under "MessageModSeq.ForMailbox:" plus the mailbox id, and 0 means none is stored; the set, read
 * and clear methods share LockMessageModSeq. Paged message loading (InternalGetMessages) requests
 * one chunk at a time, can re-tune the chunk size from measured request time at most once an hour,
 * and asks for the next page while a full page comes back and the folder holds more. The
 * dictionary-taking overloads pull bracketed keys such as "[folderId]" out of a parameter
 * dictionary and forward them to fuller overloads. Received values and special folder ids live in
 * the shared _jwsReceivedValues and _specialFolderIds.
 */
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Properties;
using QuavaVex.Util;
using static QuavaVex.Util.CefHandler;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using QuavaVex.Views.Settings;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Jws
{
    public partial class JwsSupport
    {
        // Gets Mailbox Id, or null if it is undefined.
        public string GetMailboxId(string inMailboxId = null)
        {
            // A non-empty argument is returned as is. Null or "" falls back to the current mailbox
            // item and then the primary one, so the result can still be null when neither is set.
            string mailId = inMailboxId;
            if (String.IsNullOrEmpty(mailId))
            {
                // Only an explicit "" reaches this warning, because null is the expected way to
                // ask for the default mailbox.
                if (inMailboxId != null)
                {
                    _logger.Warn("JwsSupport.GetMailboxId  Should not be called with inMailboxId = \"\"");
                }
                mailId = GetJwsDataItem(CURRENT_MAILBOX_ID) ?? GetJwsDataItem(PRIMARY_MAILBOX_ID);
            }
            return mailId;
        } //GetMailboxId

        public static bool ModSeqChangedThisSession { get; set; } = false;

        public void SetMessageModSeq(JObject messageJsonData, string mailboxId = null, [CallerMemberName] string logName = "")
        {
            lock (LockMessageModSeq)
            {
                // The "$.." recursive-descent paths find result.query at any depth, so the same
                // code works for responses that nest the query differently. A missing or
                // non-numeric nextModSeq gives null through the long? cast, which routes the call
                // to the else branch.
                string type = (string)messageJsonData.SelectToken("$..result.query.type");
                long? modSeqNumber = (long?)messageJsonData.SelectToken("$..result.query.nextModSeq");
                // Only a type of "L" with a present nextModSeq is stored; every other response is
                // logged and ignored.
                if (type == "L" && modSeqNumber!=null)
                {
                    string mailId = GetMailboxId(mailboxId);
                    if (!string.IsNullOrEmpty(mailId))
                    {
                        // The key is per mailbox, so mailboxes keep separate sequence numbers. For
                        // mailbox "m1" and nextModSeq 4711 the pref "MessageModSeq.ForMailbox:m1"
                        // becomes 4711.
                        PrefCache.Instance.SetPref("MessageModSeq.ForMailbox:" + mailId, (long)modSeqNumber);
                        // Once set, this flag stops GetMessageModSeq from reporting its value as
                        // the session's initial one.
                        ModSeqChangedThisSession = true;
                        Instance.TestStringDisplay?.Invoke(((long)modSeqNumber).ToString(), "Setting ModSeq: ");
                    }
                    _logger.Warn("JwsSupport.SetMessageModSeq: ModSeqNumber updated to: {0}  for mailbox: {1}  Called from: {2}", modSeqNumber, mailId, logName);
                }
                else
                {
                    _logger.Warn("JwsSupport.SetMessageModSeq: ModSeqNumber can not be updated:  {0}  Called from: {1}", messageJsonData, logName);
                }
            }
        } //SetMessageModSeq

        /// <summary>
        /// Seeds the sequence number from a folder load only when the mailbox has none stored (pref
        /// absent or 0), so a value that is already stored is never replaced from here. It takes no
        /// lock itself; SetMessageModSeq locks.
        /// </summary>
        public void UpdateModSeqFromFolderLoadIfAppropriate(JObject messageJsonData, string mailboxId = null, [CallerMemberName] string memberName = "")
        {
            string mailId = GetMailboxId(mailboxId);
            if (string.IsNullOrEmpty(mailId))
            {
                return;
            }
            // 0L is the default for a missing pref, so an absent entry and an explicit 0 are
            // treated alike.
            long currentModSeq = PrefCache.Instance.GetPref("MessageModSeq.ForMailbox:" + mailId, 0L);
            if (currentModSeq == 0)
            {
                SetMessageModSeq(messageJsonData, mailId, memberName);
            }
        }

        public long GetMessageModSeq(string mailboxId = null)
        {
            lock (LockMessageModSeq)
            {
                string mailId = GetMailboxId(mailboxId);
                if (String.IsNullOrEmpty(mailId))
                {
                    // 0 doubles as "no mailbox" and "no sequence number stored", so callers cannot
                    // tell the two apart.
                    return 0;
                }

                long modSeqNumber = PrefCache.Instance.GetPref("MessageModSeq.ForMailbox:" + mailId, 0L);
                // The test display gets the stored value as the initial one only until
                // SetMessageModSeq first stores a value in this session.
                if (!ModSeqChangedThisSession)
                {
                    Instance.TestStringDisplay?.Invoke(modSeqNumber.ToString(), "Initial ModSeq this session: ");
                }
                return modSeqNumber;
            }
        } //GetMessageModSeq(o)

        public void ClearMessageModSeq(string mailboxId = null)
        {
            string mailId = string.Empty;
            lock (LockMessageModSeq)
            {
                mailId = GetMailboxId(mailboxId);
                if (string.IsNullOrEmpty(mailId))
                {
                    return;
                }
                // Removes the stored sequence number and then passes the "Jws.Folder.Cached."
                // entry to DeleteUserPrefs, so the next GetMessageModSeq returns 0 and the next
                // full first-page load seeds it again.
                PrefCache.Instance.DeletePref("MessageModSeq.ForMailbox:" + mailId);
                PrefCache.Instance.DeleteUserPrefs(new[] { "Jws.Folder.Cached." });
            }
            // Logging and cache recovery run after the lock is released, so other sequence-number
            // calls are not held up by them.
            _logger.Warn("JwsSupport.ClearMessageModSeq: ModSeqNumber removed from mailbox: {0}", mailId);
            MessageCache.RecoverNonCurrentJwsMessageCache("");
        } //ClearMessageModSeq

        public HashSet<string> SpecialFolderIds
        {
            get
            {
                // Returns the live set itself, not a copy, so callers see later resets and
                // additions and can change it.
                return _specialFolderIds;
            }
        }

        public void ResetSpecialfolder() {
            _specialFolderIds.Clear();
        }
        
        /// <summary>
        /// lookupType is the folder type searched for and saveDescriptor the _jwsReceivedValues key
        /// written. They differ for drafts ("DRAFT" saved under DRAFTS_FOLDER_DESCRIPTOR) and spam
        /// ("BULK" saved under SPAM_FOLDER_DESCRIPTOR). A folder without a usable id leaves both
        /// the received value and the set untouched.
        /// </summary>
        private void LoadSpecialFolder(IEnumerable<JToken> folders, string lookupType, string saveDescriptor)
        {
            string folderId = (string) folders.JwsGetFolderByType(lookupType)?["id"];
            if (!String.IsNullOrEmpty(folderId))
            {
                _jwsReceivedValues[saveDescriptor] = folderId;
                _specialFolderIds.Add(folderId);
            }
        }

        public void LoadIndexedFoldersJson(JObject jsonData,bool userChange = false, bool jwsPassTruth = false)
        {
            IEnumerable<JToken> folders = jsonData.JwsGetFolders("INVISIBLE", "CHATS");

            if (folders != null)
            {
                // Each folder is converted and passed to UpdateFolder while _jwsFolders is locked,
                // so other code locking the same object never sees a half-applied list.
                lock (_jwsFolders)
                {
                    foreach (JToken folderJToken in folders)
                    {
                        // Convert JToken folder object to JwsFolder object.
                        JwsFolder folder = folderJToken.ToObject<JwsFolder>();

                        UpdateFolder(folder);
                    }
                }

                // The set is cleared before the five lookups, so an id from an earlier load stays
                // out when its folder type is missing from this response. Its _jwsReceivedValues
                // entry is not removed.
                ResetSpecialfolder();
                LoadSpecialFolder(folders, INBOX_FOLDER_DESCRIPTOR, INBOX_FOLDER_DESCRIPTOR);
                LoadSpecialFolder(folders, SENT_FOLDER_DESCRIPTOR, SENT_FOLDER_DESCRIPTOR);
                LoadSpecialFolder(folders, "DRAFT", DRAFTS_FOLDER_DESCRIPTOR);
                LoadSpecialFolder(folders, TRASH_FOLDER_DESCRIPTOR, TRASH_FOLDER_DESCRIPTOR);
                LoadSpecialFolder(folders, "BULK", SPAM_FOLDER_DESCRIPTOR);

                // The folder collection is rebuilt when the caller asks for it or when the model
                // holds no folders yet, so the first load always fills it.
                if (jwsPassTruth || !EmailModel.Instance.AllMailFolders.Any())
                {
                    JwsToFolderColllection.UpdateAllFolders(userChange);
                }
            }
        }

        /// <summary>
        /// Adds one bracketed clause that matches any word in any field and joins it to an existing
        /// query with AND. For query "x", words "a b" and fields "from:", "to:", the result is "x
        /// AND (from:a OR to:a OR from:b OR to:b)". Each field prefix is written directly in front
        /// of its word, with no separator.
        /// </summary>
        private void BuildQuery(StringBuilder query, string words, params string[] fields)
        {
            // exit if there are no search keywords

            if (String.IsNullOrWhiteSpace(words))
            {
                return;
            }
            // Splitting on spaces with RemoveEmptyEntries makes runs of spaces count as one gap,
            // so "a  b" gives two words.
            string[] wordArray = words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (!wordArray.Any())
            {
                return;
            }

            // add 'and' if the query string isn't empty

            if (0 < query.Length)
            {
                query.Append(" AND ");
            }

            // build a bracketed query clause using 'or' for each search word and
            // search field name combination

            query.Append("(");
            for (int words_index = 0; words_index < wordArray.Length; ++words_index)
            {
                if (words_index > 0)
                {
                    query.Append(" OR ");
                }
                for (int fields_index = 0; fields_index < fields.Length; ++fields_index)
                {
                    if (fields_index > 0)
                    {
                        query.Append(" OR ");
                    }
                    query.Append(fields[fields_index]);
                    query.Append(wordArray[words_index]);
                }
            }
            query.Append(")");
        }

        public static int HardErrorCheck(JObject jsonObj)
        {
            var result = JwsRequestor.Instance.GetErrorCode(jsonObj, out string errorMessage);

            // Error codes from 2000 to 3999 inclusive are reported as 0 (no hard error). For
            // example 2500 gives 0, while 1999 and 4000 are returned unchanged.
            if (2000 <= result
                && result <= 3999)
            {
                result = 0;
            }
            return result;
        }

        public void ClearConfigCache()
        {
            try
            {
                // Resets this session's mailbox-retry flag along with the cached values, folders
                // and pending downloads.
                loadMailboxRetriedThisSession = false;
                UserSendingEmails = null;
                _jwsReceivedValues.Clear();
                ResetJwsFolders();
                // Clear the pending message downloads if user is logging out
                lock(messagesToDownload)
                    messagesToDownload.Clear();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to clear _jwsReceivedValues and _jwsFolders.");
                // The exception is rethrown after logging, so callers still see the failure.
                throw;
            }
        }

        /// <summary>
        /// Matches from the first '/' to the end of the string. Greedy groups make group 1
        /// everything up to the last '_' and group 2 the rest, so "/m1_p2" gives "m1" and "p2". The
        /// property has a public setter, so the pattern can be replaced at run time.
        /// </summary>
        public static Regex _findMidAndPid { get; set; }
            = new Regex(@"\/(.*)_(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private string HtmlSubstitute(string template, string source, bool useWaolAttachmentScheme, bool roundoffHeader, params object[] args)
        {
            // When the template holds "{0}", the source is put in its place. Otherwise the source
            // alone is used and the template is dropped. Placeholders inside the source are then
            // filled from args below.
            string result = (template?.Contains("{0}") == true) ? template.Replace("{0}", source) : source;
            // args[i] replaces every "{i}". Callers here pass filename as {0}, close-button class
            // as {1}, content as {2}, type as {3} and subtype as {4}.
            for (int i = 0; i < args.Length; ++i)
            {
                string argString;
                if (args[i] is JwsAttachment)
                {
                    if (useWaolAttachmentScheme)
                    {
                        // For an attachment argument the URL is built by the Waol scheme handler
                        // or taken from downloadUrl, and is then HTML-encoded.
                        argString = WaolAttachmentSchemeHandler.MakeAttachmentDownloadUrl(args[i]);
                    }
                    else
                    {
                        argString = (args[i] as JwsAttachment).downloadUrl;
                    }
                    argString = HttpUtility.HtmlEncode(argString);
                }
                else if (args[i] is string || args[i] is IHtmlString)
                {
                    // HttpUtility.HtmlEncode(object) returns an IHtmlString's markup unencoded and
                    // encodes plain strings. That is why LoadTextPreviewMarkup entitizes the text
                    // before wrapping it in HtmlString.
                    argString = HttpUtility.HtmlEncode(args[i]);
                }
                else
                {
                    // Any other argument type, including null, becomes null, and string.Replace
                    // with a null value removes the placeholder.
                    argString = null;
                }
                result = result.Replace("{" + i.ToString() + "}", argString);
            }
            if (roundoffHeader)
            {
                // Switches the header element to the "header-roundoff" class when the caller asked
                // for a rounded-off header.
                result = result.Replace("class=\"header\">", "class=\"header-roundoff\">");
            }
            return result;
        }
        private void LoadTextPreviewMarkup(JwsAttachment attachment, string closeButtonClass, string mailId, Action<string, string, string> markupCallback, bool roundoffHeader = false)
        {
            // The text extraction URL is preferred when present. The callback runs only when the
            // download delivers text, then reports the finished page with a source URL of the mail
            // host plus "/" plus mailId "_" partId, which replaces the loading page sent earlier.
            JwsSupport.Instance.DownloadUtf8Attachment(string.IsNullOrEmpty(attachment.textExtractionUrl) ? attachment.downloadUrl : attachment.textExtractionUrl, text =>
            {
                text = TextFilter.Instance.Entitize(text);
                string pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentText, false, roundoffHeader, attachment.filename, closeButtonClass, new HtmlString(text), attachment.type, attachment.subtype);
                markupCallback?.Invoke(pagecontent, "https://" + QuavaVex.Util.WebRequestor.Instance.MailHost
                     + "/" + mailId + "_" + attachment.partId, string.Empty);
            });
        }

        public void JwsMakePreviewMarkup(JwsAttachment attachment, bool showCloseButton, Action<string, string, string> markupCallback, bool roundoffHeader = false)
        {
            // An empty class shows the close button and "hide" hides it; the template uses it as
            // {1}.
            string closeButtonClass = showCloseButton ? "" : "hide";

            // The message id comes from the download URL. When the pattern does not match, mailId
            // stays empty and later URLs have an empty message segment.
            Match match = _findMidAndPid.Match(attachment.downloadUrl);
            string mailId = string.Empty;

            if (match.Success && match.Groups.Count >= 2)
            {
                mailId = match.Groups[1].Value;
            }

            bool showLoading = false;

            // The unsupported-attachment page is the default, and it remains the result for any
            // type or subtype no branch below handles.
            string pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentUnsupported, 
                                                     false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                     attachment.downloadUrl, attachment.type, attachment.subtype);
            
            string afterLoadScript = "";

            // Any attachment with a text extraction URL is shown as extracted text, whatever its
            // type. The loading page is returned at once and the text arrives through the callback
            // later.
            if (!string.IsNullOrEmpty(attachment.textExtractionUrl))
            {
                pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentLoading, 
                                                  false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                  attachment.downloadUrl, attachment.type, attachment.subtype);

                showLoading = true;

                LoadTextPreviewMarkup(attachment, closeButtonClass, mailId, markupCallback, roundoffHeader);
            }
            else
            {
                switch (attachment.type)
                {
                    case "image":
                        string size = "size=200kb";
                        // Previews images through a server thumbnail limited by "size=200kb",
                        // addressed by mailbox, message id (mailId) and part id rather than by
                        // downloading the full attachment.
                        string previewUrl = JwsRequestor.Instance.MakeRequestUrl("/ws/v3/mailboxes/@.id==" + QuavaVex.Jws.JwsSupport.Instance.GetMailboxId() +
                                                                       "/messages/@.id==" + mailId +
                                                                       "/content/parts/@.id==" + attachment.partId +
                                                                       "/thumbnail?" + size, null, true);
                        pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentImage, 
                                                          false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                          previewUrl, attachment.type, attachment.subtype);
                        break;
                    case "audio":
                        // The JwsAttachment object itself is passed as {2}, so HtmlSubstitute
                        // turns it into an encoded download URL for the audio and video templates.
                        pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentAudio, 
                                                          false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                          attachment, attachment.type, attachment.subtype);
                        break;
                    case "video":
                        pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentVideo, 
                                                          false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                          attachment, attachment.type, attachment.subtype);
                        break;
                    case "text":
                        pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentLoading, 
                                                          false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                          attachment.downloadUrl, attachment.type, attachment.subtype);
                        showLoading = true;
                        LoadTextPreviewMarkup(attachment, closeButtonClass, mailId, markupCallback);
                        break;
                    case "application":
                        switch (attachment.subtype)
                        {
                            case "pdf":
                                pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentLoading, 
                                                                  false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                                  attachment.downloadUrl, attachment.type, attachment.subtype);
                                showLoading = true;
                                // The PDF is downloaded as bytes. The loading page set above goes
                                // to the callback at the end of this method, and the object page
                                // replaces it once the file has been written.
                                Instance.DownloadAttachment(attachment.downloadUrl, bytes =>
                                {
                                    if (bytes == null)
                                    {
                                        _logger.Warn("ShowAttachmentPreview for a PDF - no data received.");
                                        return;
                                    }
 
                                    // we use a fixed name of "-----.pdf" for PDF attachments because Chromium
                                    // decides whether to look for a PDF plugin to handle an <object> tag based 
                                    // on the file name extension in the URL.  In the event the file name has
                                    // already been used, we need to delete it since IOExceptions ("file in use")
                                    // occur if it already exists.

                                    string dataPath = Path.Combine(Database.Instance.GetCyvinixTempPath(), "-----.pdf");
                                    string pdfName = Path.Combine(Database.Instance.GetCyvinixTempPath(), mailId + "_" + attachment.partId);

                                    try
                                    {
                                        if (File.Exists(dataPath))
                                        {
                                            // A failed delete is logged and skipped; the write
                                            // below may then fail as well and is logged there.
                                            File.Delete(dataPath);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error(ex);
                                    }

                                    // the code in this try block can fail.  it's documented that this function can 
                                    // throw UnauthorizedAccessException, NotSupportedException, IOException,
                                    // DirectoryNotFoundException, SecurityException, ArgumentNullException,
                                    // PathTooLongException, and ArgumentException.  the try/catch below logs
                                    // the exception and keeps the app from crashing.

                                    try
                                    {
                                        File.WriteAllBytes(dataPath, bytes);
                                        string pdfContent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentObject, 
                                                                          false, roundoffHeader, attachment.filename,
                                                                          closeButtonClass, "-----.pdf", attachment.type, 
                                                                          attachment.subtype);
                                        // afterLoadScript is still empty here; it is only captured
                                        // from the enclosing method.
                                        markupCallback?.Invoke(pdfContent, "file:///" + pdfName, afterLoadScript);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error(ex, "ShowAttachmentPreview for a PDF - failure getting the PDF ready for display.");
                                    }
                                });
                                break;
                            case "octet-stream":
                                string extension = string.Empty;
                                try
                                {
                                    // Extension is lowercased, and the leading dot is dropped when
                                    // there is more to it, so "Clip.MP4" gives "mp4". A file
                                    // without an extension gives "".
                                    extension = Path.GetExtension(attachment.filename ?? "")?.ToLower();
                                    if (extension.Length > 1)
                                    {
                                        extension = extension.Substring(1);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    _logger.Warn(ex);
                                    extension = string.Empty;
                                }
                                // Octet-stream files with weba, webm or mp4 names are shown as
                                // video, with "video" and the extension passed as type and
                                // subtype.
                                if ("weba" == extension || "webm" == extension || "mp4" == extension)
                                {
                                    pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentVideo, 
                                                                      false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                                      attachment, "video", extension);
                                }
                                else if (_textFileExtensions.Contains(extension) || _xmlFileExtensions.Contains(extension))
                                {
                                    pagecontent = HtmlSubstitute(Resources.AttachmentTemplate, Resources.AttachmentLoading, 
                                                                      false, roundoffHeader, attachment.filename, closeButtonClass, 
                                                                      attachment.downloadUrl, attachment.type, attachment.subtype);
                                    showLoading = true;
                                    LoadTextPreviewMarkup(attachment, closeButtonClass, mailId, markupCallback, roundoffHeader);
                                }
                            break;
                        }
                        break;
                }
            }
            // Every path sets pagecontent from a template, so this return is taken only when the
            // substitution yields an empty string.
            if (string.IsNullOrEmpty(pagecontent))
            {
                return;
            }
            // Loading pages use the fixed "previewLoading" path. Final pages use mailId "_"
            // partId, the same URL the text callback later reports.
            string sourceRelativeUrl = "https://" + QuavaVex.Util.WebRequestor.Instance.MailHost
                                                  + "/" + (showLoading? "previewLoading" : mailId + "_" + attachment.partId);
            markupCallback?.Invoke(pagecontent, sourceRelativeUrl, afterLoadScript);
        }

        public QuavaVex.Models.AddressBook.alvavik.XobnifiedState CurrentXobnifiedState { get; set; }

        /// <summary>
        /// Builds the request body from JSON text with the attribute name in the id and href.
        /// "[mailboxId]" and "$(attrituteTestAndSet)" are left as literal placeholder text.
        /// </summary>
        private static JObject MakeBaseAttributeUpdateRequest(string attributeName = "[attributeName]") =>
            (JObject)("{\r\n    \"id\": \"" + attributeName + "\",\r\n    \"link\": {\r\n        \"type\": \"RELATIVE\",\r\n        \"href\": \"/ws/v3/mailboxes/@.id==[mailboxId]/attributes/@.id==" + attributeName + "\"\r\n    },\r\n    \"value\": {\r\n        \"testAndSet\": \"$(attrituteTestAndSet)\",\r\n    }\r\n}").JsonNetDeserialize();

        public static JObject MakeAttributeUpdateRequest(string attributeName, JValue attributeValue)
        {
            JObject newJO = MakeBaseAttributeUpdateRequest(attributeName);
            // Adds the value next to testAndSet under the attribute's own name. For "foo" and 5,
            // value becomes {"testAndSet": "$(attrituteTestAndSet)", "foo": 5}.
            newJO["value"][attributeName] = attributeValue;
            return newJO;
        }

        public static IJwsRequest GetTaskStatus { get; private set; } = null;

        public void GetMailboxInfo(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Uses the instance's _getMailboxInfo request when none is passed.
            IJwsRequest jwsRequest = inJwsRequest ?? _getMailboxInfo;

            JwsMailRequestWrapper(jwsRequest,
                                               inParameters,
                                               (jsonObj, state, updateCancellationSource) =>
                                               {
                                                   // The handler saves mailbox info, then loads folders
                                                   // and user mail info from the same response, and
                                                   // logs any error under LoadMailboxAndFolders's name.
                                                   // It returns Success even when the response holds an
                                                   // error.
                                                   SaveMboxInfo(jsonObj);
                                                   LoadIndexedFoldersJson(jsonObj);
                                                   UserMailInfo.Load(jsonObj);

                                                   LogIfErrored(jsonObj, nameof(LoadMailboxAndFolders));

                                                   return JasRequestHandlerResult.Success;
                                               },
                                               skipErrorMessage: true,
                                               server: WebRequestor.Instance.JwsMailHost).NeadsMainThread = false;
        }

        public WebRequestJsonReader TestDisplayCallback { get; set; } = null;

        public StringOutput TestStringDisplay { get; set; } = null;

        public WebRequestState JwsMailRequestWrapper(IJwsRequest jwsRequest, Dictionary<string, string> requestParams = null,
                                               WebRequestReaderWithCancelation responseHandler = null,
                                               bool skipErrorMessage = false, bool startAsyncRequest = true,
                                               string extension = null, string mailboxId = null, string server = null,
                                               bool requestIsOptomized = false, List<LocalAttachment> mailAttachments = null,
                                               CancellationTokenSource cancellationTokenSource = null, bool doNotQueue = false,
                                               bool skipErrorInterceptor = false, int delayOnRateLimit = 0,
                                               string host = null, string alvavikHost = null, string inMailboxId = null,
                                               List<LocalAttachment> attachmentsToUpload = null)
        {
            if (cancellationTokenSource == null)
            {
                // Without a caller-supplied source, the current JwsTask's cancellation source is
                // used.
                cancellationTokenSource = JwsTask.GetCurrentCancelationTokenSource();
            }

            // The host is the first non-null of server, host and alvavikHost. When that is null or
            // empty, the JWS mail host is used.
            string webHost = server ?? host ?? alvavikHost;
            if (String.IsNullOrEmpty(webHost))
            {
                webHost = WebRequestor.Instance.JwsMailHost;
            }

            // The context carries the caller's handler and request details. Its HandleResponse is
            // what MailRequest actually calls, so responseHandler is reached only through it.
            var context = new MailRequestContext
            {
                cancellationTokenSource = cancellationTokenSource,
                responseHandler = responseHandler,
                owner = this,
                jwsRequest = jwsRequest,
                requestParams = requestParams,
                skipErrorMessage = skipErrorMessage,
                startAsyncRequest = startAsyncRequest,
                extension = extension,
                mailboxId = mailboxId ?? inMailboxId,
                server = webHost,
                requestIsOptomized = requestIsOptomized,
                mailAttachments = mailAttachments ?? attachmentsToUpload
            };

            // The mailbox id is resolved through GetMailboxId, so a null id sends the request to
            // the current or primary mailbox.
            WebRequestState retState = JwsRequestor.Instance.MailRequest(jwsRequest,
                new WebRequestJsonReader(context.HandleResponse),
                skipErrorMessage, startAsyncRequest, requestParams, extension, GetMailboxId(context.mailboxId), webHost,
                requestIsOptomized, context.mailAttachments, doNotQueue, skipErrorInterceptor, delayOnRateLimit);
            // Set on every request sent from here, so responses are not marked as needing the main
            // thread.
            retState.NeadsMainThread = false;
            return retState;
        }

        // this general call can be used as an alternative to creating a whole set of wrappers with the JWS calls to these
        // methods, where the responses don't need to be looked at.
        public void GeneralJwsCall(IJwsRequest jwsRequest, string inMailboxId = null, Dictionary<string, string> optionalParameters = null)
        {
            // An empty dictionary stands in for missing parameters, so the wrapper always gets a
            // non-null one. The response is handled only by the wrapper's context, with no handler
            // from this call.
            Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
            JwsMailRequestWrapper(jwsRequest, parameters, mailboxId: inMailboxId);
        }

        public void GeneralJwsCall(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // The cast selects the first overload with no mailbox id, so the default mailbox is
            // used.
            GeneralJwsCall(inJwsRequest, (string)null, inParameters);
        }

        public void LoadMailboxAndFolders(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            LoadMailboxAndFolders(inParameters, inJwsRequest, false);
        }

        public void DeleteFolder(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Missing keys or a null dictionary leave the folder id and mailbox id null for the
            // full overload to deal with. The status message is discarded.
            string folderId = (inParameters?.ContainsKey("[folderId]") == true) ? inParameters?["[folderId]"] : null;
            string mailId = (inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true) ? inParameters?[CURRENT_MAILBOX_ID] : null;
            string statusMessage = string.Empty;
            DeleteFolder(out statusMessage, folderId, mailId, inParameters, null, inJwsRequest);
        }

        public void RenameFolder(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Pulls the folder id and new name from bracketed keys; a missing key gives null, and
            // the status message is discarded.
            string folderId = (inParameters?.ContainsKey("[folderId]") == true) ? inParameters?["[folderId]"] : null;
            string folderName = (inParameters?.ContainsKey("[folderName]") == true) ? inParameters?["[folderName]"] : null;
            string statusMessage;
            RenameFolder(out statusMessage, folderId, folderName, null, null, inParameters, null, inJwsRequest);
        }

        public void CreateFolder(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Only the new name is taken from the dictionary; the status message is discarded.
            string folderName = (inParameters?.ContainsKey("[folderName]") == true) ? inParameters?["[folderName]"] : null;
            string statusMessage;
            CreateFolder(out statusMessage, null, folderName, null, null, inParameters, null, inJwsRequest);
        }

        private void LogIfErrored(JObject jsonObj, string actionName)
        {
            // JwsGetError is given the action name, and only a non-blank error string is logged.
            string error = jsonObj.JwsGetError(actionName);

            if (!string.IsNullOrWhiteSpace(error))
            {
                _logger.Error(error);
            }
        }

        public void GetMessage(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // inParameters must not be null. A missing "[messageId]" leaves messageId null.
            inParameters.TryGetValue("[messageId]", out string messageId);
            GetMessage(messageId, null, inParameters, null, null, inJwsRequest, false);
        }

        public void GetMessageBody(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Every argument except the dictionary and request is defaulted, so the message to
            // fetch is described only by inParameters.
            GetMessageBody(null, null, inParameters, null, inJwsRequest, false, true, false);
        }

        public void GetMessages(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // "[offset]" defaults to "0" when the key or dictionary is missing. A non-numeric
            // value makes int.Parse throw a FormatException.
            GetMessages(null, null, int.Parse(((inParameters?.ContainsKey("[offset]") == true) ? inParameters["[offset]"] : null) ?? "0"), inParameters, null, inJwsRequest, null);
        }
        
        private bool IsCountChunkSizeFastest()
        {
            // Index 0 is the step reached by the smallest request times, as AdjustRequestCount's
            // mapping shows.
            return _currentChunkSizeIndex == 0;
        }

        private bool AdjustRequestCount(Dictionary<string, string> parameters, long delta)
        {
            long now = DateTime.Now.Ticks;
            if (_nextMailSpeedAdjustment <= now)
            {
                // The index is (delta + highSpeedTicksOffset) / ticksToRangeFactor in integer
                // arithmetic, clamped to 0..4. A quotient of 7 gives 4 and a negative one gives 0,
                // so slower requests pick higher steps of _chunkSizeSteps.
                _currentChunkSizeIndex = (int)Math.Max(0, Math.Min(4L, (delta + highSpeedTicksOffset) / ticksToRangeFactor));
                _currentChunkSize = _chunkSizeSteps[_currentChunkSizeIndex];
                // The chosen size is stored as a string under "SpeedAdjustedCount", the key
                // InternalGetMessages reads when no "[count]" is given. It is copied into the
                // current parameters only when they already carry "[count]".
                _jwsReceivedValues["SpeedAdjustedCount"] = _currentChunkSize.ToString();
                if (parameters.ContainsKey("[count]"))
                {
                    parameters["[count]"] = _jwsReceivedValues["SpeedAdjustedCount"];
                }
                _logger.Warn("JwsSupport.AdjustRequestCount message request time: {0}  adjusted to chunk size: {1}", delta, _currentChunkSize);
                QuavaVex.Models.Metrics.Instance.TrackEvent("Mail_Jws_NetworkSpeedAdjustment", new Dictionary<string, string>
                        {
                            { "c_str1", Convert.ToString(_currentChunkSize) },
                            { "c_str2", delta.ToString("D14") }
                        });
                // The next adjustment is allowed one hour later; until then calls just report
                // whether the current step is the fastest.
                _nextMailSpeedAdjustment = now + (TimeSpan.TicksPerHour * 1);
            }

            return IsCountChunkSizeFastest();
        }

        private void InternalGetMessages(IJwsRequest jwsRequest, string inMailboxId = null, int offset = 0,
                                  Dictionary<string, string> parameters = null,
                                  Action<IEnumerable<JwsMessageData>> messagesCallback = null,
                                  bool? getAllMessages = null, 
                                  CancellationTokenSource cancellationTokenSource = null, 
                                  bool skipErrorMessage = false,
                                  bool isGetMessages = false)
        {
            // Nothing is requested, and messagesCallback is never called, when the active account
            // is not signed in.
            if (!UserAccount.Active.IsSignedIn)
            {
                return;
            }
            long bestTiming = 0;
            EmailModel.Instance.SetLastGetMessageListStart(parameters?["[folderId]"], 0);

            // parameters must not be null here, because the indexer is used directly. The same
            // dictionary is updated by the handler and reused for the next page.
            parameters["[offset]"] = offset.ToString();

            if (!parameters.ContainsKey("[count]"))
            {
                // When the caller gives no count, the speed-adjusted chunk size is used, or "99"
                // if none is stored.
                parameters["[count]"] = LookupConfigWithDefault("SpeedAdjustedCount", "99");
            }
            else
            {
                _logger.Info("JwsSupport.InternalGetMessages request count set to: {0}", parameters["[count]"]);
            }

            // Marks the start of a full folder load only for the first page of a GetMessages call
            // that asks for all messages.
            if (getAllMessages == true && isGetMessages && offset == 0)
            {
                MessageCache.SetFolderCacheIdOnGetMessagesStart(parameters["[folderId]"]);
            }

            JwsMailRequestWrapper(jwsRequest, parameters, (jsonObj, state, updateCancellationSource) =>
            {
                int count = this._currentChunkSize;
                // The count that was requested drives the "full page" test. If it cannot be
                // parsed, the current chunk size is used.
                if (!int.TryParse(parameters?["[count]"], out count))
                {
                    count = this._currentChunkSize;
                }
                JasRequestHandlerResult result = JasRequestHandlerResult.Success;
                if (offset == 0 && getAllMessages == true)
                {
                    // A full load's first page can seed the sequence number for a mailbox that has
                    // none yet.
                    Instance.UpdateModSeqFromFolderLoadIfAppropriate(jsonObj);
                }
                JToken jsonToken = jsonObj.JwsGetMessages();
                IList<JwsMessageData> messages = jsonToken?.ToObject<IList<JwsMessageData>>();

                // Sometimes JWS will return an empty message list with a non-empty error message.
                if (messages == null && state.HasJwsError())
                {
                    // A missing message list with a JWS error counts as a failed request, and
                    // nothing is cached or reported.
                    return JasRequestHandlerResult.Bad;
                }

                bool hasMore = false;
                // Check if the number of requested messages equal the number of returned messages and 
                // this is not a search type query. Search types include 'start', 'end', and 'match'.
                if (getAllMessages == true && jsonToken != null && jsonToken.Count() == count)
                {
                    // bestTiming lives outside the handler and is captured by it, so repeat runs
                    // of the handler see earlier timings. The first timed page only records its
                    // time, and later full pages keep the minimum and pass it to
                    // AdjustRequestCount.
                    bool timeInvestigate = this.IsCountChunkSizeFastest();

                    if (!state.IsErrored())
                    {
                        if (bestTiming == 0)
                        {
                            bestTiming = state.RequestFinished - state.RequestStarted;
                        }
                        else
                        {
                            long tempTiming = state.RequestFinished - state.RequestStarted;
                            if (bestTiming > tempTiming)
                            {
                                bestTiming = tempTiming;
                            }
                            timeInvestigate = this.AdjustRequestCount(parameters, bestTiming);
                        }
                    }

                    // The captured offset is overwritten from parameters and moved on by one page.
                    // For offset "0" and count 100, the next page starts at 100.
                    if (int.TryParse(parameters?["[offset]"], out offset))
                    {
                        offset += count;
                        // check to see if there's more message on the server that need to be pulled down
                        int folderMessageCount = jsonObj.JwsMailFolderCountFromMessageData();
                        if (offset < folderMessageCount)
                        {
                            // The loading notice is published when the chunk size is not the
                            // fastest, or when the folder holds more than three chunks, so small
                            // folders on fast links load without it.
                            if (!timeInvestigate || folderMessageCount > (3 * this._currentChunkSize))
                            {
                                JwsFolder temp = GetFolder(parameters?["[folderId]"] ?? INBOX_FOLDER);
                                GlobalEventHandler.Instance.GetEvent<MailBoxRefreshEvent>().Publish(new MailBoxRefreshEventArgs { Folder = temp?.name, Refreshing = true, Message = Resources.Loading });
                            }
                            hasMore = true;
                            parameters["[offset]"] = offset.ToString();
                            // NextRequest, together with the new "[offset]" in the shared
                            // parameters, asks for the following page.
                            result = JasRequestHandlerResult.NextRequest;
                        }
                    }
                }
                // A full GetMessages load counts as background. For it, the last argument to
                // AddToFolder is false, and once no page is left the folder is cleaned up and the
                // refresh notice is ended.
                bool isBackground = getAllMessages == true && isGetMessages;
                MessageCache.AddToFolder(parameters["[folderId]"], messages, null, !isBackground);
                
                messagesCallback?.Invoke(messages);

                if (isBackground && !hasMore)
                {
                    MessageCache.FolderCleanup(parameters["[folderId]"]);
                }
                if (isBackground && !hasMore)
                {
                    JwsFolder temp = GetFolder(parameters?["[folderId]"] ?? INBOX_FOLDER);
                    GlobalEventHandler.Instance.GetEvent<MailBoxRefreshEvent>().Publish(new MailBoxRefreshEventArgs { Folder = temp?.name, Refreshing = false });
                }
                // Runs for every page that is not a failed request, not just the last one.
                EmailModel.Instance.SetLastGetMessageListComplete(parameters?["[folderId]"]);
                return result;
            }, skipErrorMessage, mailboxId: GetMailboxId(inMailboxId), server: WebRequestor.Instance.JwsMailHost);
        }

        public void MoveMessages(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // All message, folder and callback arguments are null, so the move is described only
            // by inParameters.
            MoveMessages(null, null, null, null, inParameters, null, inJwsRequest, false);
        }

    }
}
