/*
 * Requests email lists and runs searches, and keeps the local database, the current folder list
 * and the search results in step with what the server returns. There are two back ends: when
 * JwsSupport.UseJwsApi() is true, the database merge methods return at once and recent mail and
 * search read the JWS message cache; otherwise folder lists come from
 * GetMessagesRequest.JasRequest, whose WebRequestDataReader handlers feed rows back, and are
 * stored in the EmailRow table. UpdateEmailList takes each batch of rows and adds it to
 * CurrentFolderDataList or SearchResults. On the database path it either writes the whole list
 * back through SyncToDb or reloads it through MergeDbToMailbox. _requestOrUpdateEmailList starts
 * folder requests, and _fallBackToGetMessageList sends a full list request when the atag of an
 * earlier request cannot be used.
 */
using QuavaVex.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.Email;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;

namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        /// <summary>
        /// Has two modes. With a folder that maps to a non-empty id, it deletes the folder's rows
        /// and every row sharing a uid with an incoming row, then inserts all incoming rows, so the
        /// folder's contents are replaced. With no folder, it upserts by uid. A folder that maps to
        /// an empty id changes nothing. All changes stay queued until Submit at the end.
        /// </summary>
        private void SyncToDb(List<EmailRow> rows, string folder = null)
        {
            if (JwsSupport.UseJwsApi ())
            {
                return;
            }
            // The context is disposed by the using block, so every query and the Submit below must
            // run inside it.
            using (var userContext = Database.Instance.OpenUserContext(null, true))
            {
                var database = Database.Instance;

                // Merge into the table, replace similar or insert new record
                var emailTable = database.GetTable<EmailRow>(userContext);

                // Filled only by the upsert branch, with the rows that have no stored match.
                var newRows = new List<EmailRow>();

                var folderId = EmailFolderPathToId(folder);
                if (!String.IsNullOrEmpty(folderId))
                {
                    
                    // On an empty table there is nothing to delete, so only the insert runs.
                    if (emailTable.Any())
                    {                        
                        emailTable.DeleteAllOnSubmit(emailTable.Where(x => x.FolderId == folderId));
                        // Deleting by uid as well removes copies of an incoming message stored
                        // under any other folder, so the insert below does not add a second row
                        // for that uid.
                        foreach (var id in rows.Select(y => y.uid))
                        {
                            emailTable.DeleteAllOnSubmit(emailTable.Where(x => x.uid == id));
                        }
                        
                    }
                    emailTable.InsertAllOnSubmit(rows);
                }
                else if (String.IsNullOrEmpty(folder))
                {
                    foreach (var row in rows)
                    {
                        // SingleOrDefault throws when more than one stored row has this uid, so
                        // the upsert depends on uids being unique in the table.
                        var emailRow = emailTable.Where(x => x.uid == row.uid).SingleOrDefault();

                        if (emailRow != null)
                        {
                            // Matched rows are passed to LoadFromOther instead of being inserted
                            // again; only unmatched rows reach newRows.
                            emailRow.LoadFromOther(row, "-unknown-");
                        }
                        else
                        {
                            newRows.Add(row);
                        }
                    }

                    if (0 < newRows.Count)
                        emailTable.InsertAllOnSubmit(newRows);
                }


                // Commits the queued deletes, inserts and row changes in one call; it also runs
                // when neither branch applied and nothing is queued.
                database.Submit(userContext);
            }
        }

        /// <summary>
        /// Loads the stored rows of the request's folder into CurrentFolderDataList, ordered by uid
        /// descending. With dataSync the rows are added after what the list already holds;
        /// otherwise the list is cleared first, so it shows only what the database has.
        /// </summary>
        private void MergeDbToMailbox(GetMessagesRequest getMessagesInFolder, bool dataSync = false)
        {
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            var database = Database.Instance;
            database.WithUserContext(userContext =>
            {
                var table = database.GetTable<EmailRow>(userContext);
                // The query is deferred and runs at ToList, which happens inside the user context.
                var rows = table
                    .Where(x => x.Folder == getMessagesInFolder.Folder)
                    .OrderByDescending(x => x.uid);

                if (dataSync)
                {
                    CurrentFolderDataList.Append(rows.ToList());
                }
                else
                {
                    CurrentFolderDataList.Clear();
                    CurrentFolderDataList.Append(rows.ToList());
                }                    
             }
            );
        }

        /// <summary>
        /// Applies one batch of response rows. Traced by flags for the inbox collection:
        /// refreshThroughDb and dataSync both true upserts the rows into the database, skips the
        /// direct append and appends the folder's stored rows. Only refreshThroughDb appends the
        /// rows, then replaces the folder's stored rows with the whole list. Only dataSync upserts
        /// and appends. Neither flag just appends. Search batches are only appended. Returns true
        /// only when the refreshThroughDb inbox path ran.
        /// </summary>
        private bool UpdateEmailList(List<EmailRow> rows, GetMessagesRequest getMessagesInFolder, EmailCollections emailListIndex, bool refreshThroughDb = false, bool dataSync = false)
        {
            // Under JWS nothing is changed, not even MessageCount, and false is returned.
            if (JwsSupport.UseJwsApi()) return false;

            bool isAtagUpdated = false;
            bool isInbox = (emailListIndex == EmailCollections.Inbox);

            // Without a folder, SyncToDb upserts by uid and leaves other stored rows alone.
            if (dataSync && isInbox)
            {
                SyncToDb(rows);
            }                        

            // The rows are added straight to a list unless both refreshThroughDb and dataSync are
            // set, in which case they reach the list through the database instead.
            if (!refreshThroughDb || !dataSync)
            {
                if (isInbox)
                {
                    this.CurrentFolderDataList.Append(rows);
                }
                else
                {
                    // The predicate records each uid as it accepts it. Repeated uids within this
                    // batch, and uids from earlier batches still in _searchResultsIds, are
                    // dropped.
                    this.SearchResults.Append(rows.FindAll(delegate (EmailRow row)
                    {
                        if (!_searchResultsIds.Contains(row.uid))
                        {
                            _searchResultsIds.Add(row.uid);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }));
                }
            }
            
            if (refreshThroughDb && isInbox)
            {
                if (!dataSync) {
                    // Items that are not EmailRow become null through the as cast and are passed
                    // on as they are.
                    var currentData = CurrentFolderDataList
                        .Select(row => row as EmailRow)
                        .ToList();

                    if (currentData != null)
                        SyncToDb(currentData, getMessagesInFolder.Folder);
                }
                else
                {
                    MergeDbToMailbox(getMessagesInFolder, dataSync);
                }


                // Set whenever the database refresh path ran for the inbox collection, in either
                // branch.
                isAtagUpdated = true;
            }

            // Recounted after every batch, including batches that went only to SearchResults.
            this.MessageCount = this.CurrentFolderDataList.GetCount();

            return isAtagUpdated;
        }

        /// <summary>
        /// Loads the most recent mail data from the database based on the folder.
        /// Only returns a maximum of count results and if newMailOnly is true will
        /// only return mail that has not been read yet.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="newMailOnly"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public IEnumerable<IMailInfo> GetMostRecentMail(string folder, bool newMailOnly = true, int count = 10)
        {
            // Stays null when the cache has no such folder or the table is null, and is turned
            // into an empty list on return, so callers never get null.
            IEnumerable<IMailInfo> retVal = null;

            // A blank folder or blank active screen name gives an empty result without touching
            // the cache or the database.
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(UserAccount.ActiveScreenname))
                return retVal ?? new List<IMailInfo>();

            if (JwsSupport.UseJwsApi())
            {
                // A negative count becomes 1 here but 0 in the database branch, where it gives an
                // empty result.
                if (count < 0)
                {
                    count = 1; // set count to something small because we don't want all the mail.
                }

                // cache all folders and messages.
                retVal = JwsSupport.Instance.MessageCache.GetFolder(GetJwsFolderId(folder), initialSync: false, setCurrent: true)
                              ?.Values
                               .Where(message => !newMailOnly || true != message.IsRead)
                               .OrderByDescending(e => e.emailTimestampMs)
                               .ToList()
                               .Take(count);
            }
            else
            {
                Database.Instance.WithUserContext(context =>
                {
                    // The database branch matches on StoredFolderName, while the JWS branch looks
                    // the folder up through GetJwsFolderId.
                    var table = Database.Instance.GetTable<EmailRow>(context);
                    if (table != null)
                    {
                        if (count < 0)
                        {
                            count = 0;
                        }

                        // As in the JWS branch, a null IsRead counts as unread. Take runs after
                        // ToList, so every matching row is loaded before it is cut to count.
                        retVal = table
                            .Where(r => (r.StoredFolderName == folder)
                                        && (!newMailOnly || !(r.IsRead ?? false)))
                            .OrderByDescending(e => e.emailTimestampMs)
                            .ToList()
                            .Take(count);
                    }
                }
                 );
            }

            return retVal ?? new List<IMailInfo>();
        }

        /// <summary>
        /// Checks whether a get message list request without the atag may be sent for the folder.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="atag"></param>
        /// <returns></returns>
        public bool IsFallbackToGetMessageListAllowed(string folderName, string atag = null)
        {
            // True only when the mailbox is open or the folder is the inbox, the atag is not
            // blank, and CheckWaitTimeForGetMessageList agrees; a blank atag always gives false.
            if (MailBox.IsOpen() || Enums.MailFolderType.Inbox.GetJasType() == folderName)
            {
                if (!string.IsNullOrWhiteSpace(atag))
                {
                    return this.CheckWaitTimeForGetMessageList(folderName);
                }
            }
            return false;
        }

        /// <summary>
        /// When we get continuations we will never be able to match the atag we requested.  Continuations always send back the 
        /// start atag that we requested.  This should never happen since continuations should be disabled but in the 
        /// cases were it does happen we will simply send back what we already had.
        /// </summary>
        /// <param name="folder">Folder the request will refresh</param>
        /// <param name="automatic">Is this a forced refresh or automatic</param>
        /// <param name="state">State of the previous request that came back in a bad state</param>
        /// <returns></returns>
        private string _fallBackToGetMessageList(string folder, bool automatic = false, WebRequestState state = null, string reason = "the folder is not fully loaded.")
        {
            // Returns the atag it found: the shared atag pref, or the one parsed from the failed
            // request's retry query. It returns an empty string only when that request was not a
            // sync request. A full list request is sent only when
            // IsFallbackToGetMessageListAllowed passes, and the atag is returned whether or not a
            // request was sent.
            _logger.Warn("GetMessageList - {0} used because: {1} ", nameof(_fallBackToGetMessageList), reason);

            // The overload without a folder passes null here and relies on GetFolderWithDefault to
            // choose the folder.
            var selectedFolder = GetFolderWithDefault(folder);
            var retVal = PrefCache.Instance.GetPref(EmailModel.SHARED_ATAG, "", false);
            if (state != null)
            {
                GetMessagesRequest request = state.Context as GetMessagesRequest;
                // A context that is not a GetMessagesRequest leaves request null, so the method
                // continues and still parses the retry query.
                if (request != null && !request.LastRequestWasSync)
                {
                    return "";
                }
                try
                {
                    // The query is URL-decoded first so findAtagParam matches the decoded text;
                    // group 1 holds the atag.
                    Match match = findAtagParam.Match(HttpUtility.UrlDecode(state.RetryQueryString));
                    if (match.Success && match.Groups.Count > 1)
                    {
                        retVal = match.Groups[1].Value;
                    }
                }
                catch (Exception)
                {
                    //eat the Decode error
                }
            }

            if (this.IsFallbackToGetMessageListAllowed(selectedFolder, retVal))
            {
                // Before the request goes out, the folder is marked as refreshing, its loaded flag
                // is removed and the next atag validation time is set to the current local ticks.
                SetRefreshStateForFolder(selectedFolder, true);
                PrefCache.Instance.DeletePref(EmailModel.FolderIsLoaded + selectedFolder, false);
                PrefCache.Instance.SetPrefNoStore(EmailModel.AtagNextValidationTimePrefix + selectedFolder, DateTime.Now.Ticks, false);

                // Responses go to loadEmailListClearCache instead of loadEmailList, which the
                // normal request path uses.
                var responseHandler = new WebRequestDataReader(this.loadEmailListClearCache);
                GetMessagesRequest getMessagesInFolder = new GetMessagesRequest(selectedFolder, GetMessagesRequest.SortType.Received, Jas.Enums.SortDirection.Descending);
                // DisallowSyncMessages is set on this request before it is sent.
                getMessagesInFolder.DisallowSyncMessages();
                getMessagesInFolder.JasRequest(automatic ? EmailModel.AutomaticFlag : string.Empty, responseHandler);
                if (Enums.MailFolderType.Inbox.GetJasType() == selectedFolder)
                {
                    _inboxRefreshStarted = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same fallback with no folder given; only the default reason differs.
        /// </summary>
        private string _fallBackToGetMessageList(bool automatic = false, WebRequestState state = null, string reason = "folder force reloaded.")
        {
            return _fallBackToGetMessageList(null, automatic, state, reason);
        }

        private void _selectAndUpdateLocalFolder(string folderName)
        {
            // The list is cleared only when switching folders; reselecting the same folder loads
            // into the list as it is.
            if (CurrentFolder != folderName)
            {
                this.CurrentFolderDataList.Clear();
            }

            this.CurrentFolder = folderName;

            // Local folders are loaded from the database only on the JAS back end; under JWS only
            // CurrentFolder changes.
            if (!JwsSupport.UseJwsApi())
            {
                EmailLocalFolders.LoadLocalFolder(CurrentFolderDataList, folderName);
            }
        }

        private void _requestOrUpdateEmailList(string folderName, bool automatic = false, bool forceRefresh = false)
        {
            // Local folders never send a server request.
            if (_CurrentFolderIsLocal)
            {
                _selectAndUpdateLocalFolder(folderName);
                return;
            }

            bool changed = false;

            // The non-short-circuit | gives the same result as ||: changed is true on a folder
            // switch or a forced refresh.
            if (this.CurrentFolder != folderName | forceRefresh)
            {
                this.CurrentFolder = folderName;
                changed = true;
            }

            if (!JwsSupport.UseJwsApi())
            {
                // A request goes out when the folder changed or
                // CheckSyncMessageTimeSinceLastGetMessageList allows a new one.
                if (changed || this.CheckSyncMessageTimeSinceLastGetMessageList(folderName))
                {
                    // CurrentFolder was already set to the empty name above; only the request and
                    // lastRequestedFolderName use the inbox default.
                    if (string.IsNullOrEmpty(folderName))
                    {
                        folderName = Enums.MailFolderType.Inbox.GetJasType();
                    }

                    if (!AlwaysUseDBIsOn())
                    {
                        // Pending requests are dropped before the account check below, so they are
                        // dropped even when that check returns without sending anything.
                        this.DropPendingMailRequests();
                    }

                    // Do not make any JAS requests if the email account is not set up.  we need an authtoken and email address.
                    if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(UserAccount.Active.OnLineRefreshToken))
                        return;

                    if (!AlwaysUseDBIsOn() && _getMessagesInFolder.IsFolderRequestInProgress())
                    {
                        // Cached messages of the folder whose request is still in progress are
                        // reset before a new request replaces it.
                        this.ResetCachedMessages(_getMessagesInFolder.Folder);
                    }

                    var responseHandler = new WebRequestDataReader(this.loadEmailList);
                    GetMessagesRequest getMessagesInFolder = new GetMessagesRequest(folderName, GetMessagesRequest.SortType.Received, Jas.Enums.SortDirection.Descending);
                    // Responses arrive through loadEmailList; the automatic flag marks requests
                    // that were not started by the user.
                    getMessagesInFolder.JasRequest(automatic ? EmailModel.AutomaticFlag : string.Empty, responseHandler);
                    if (Enums.MailFolderType.Inbox.GetJasType() == folderName)
                    {
                        _inboxRefreshStarted = true;
                    }

                    // The list is cleared when the folder differs from the last requested one,
                    // changed is set, or sync cannot be used, so the response fills an empty list.
                    // For example, an unchanged folder that cannot sync still gets a full refresh.
                    if (lastRequestedFolderName != folderName | changed || !getMessagesInFolder.CanUseSync())
                    {
                        if (lastRequestedFolderName != folderName | changed)
                        {
                            _logger.Info("Current folder changed to: {0}", this.CurrentFolder);
                        }
                        else
                        {
                            _logger.Info("Starting full refresh of current folder because SynchMessages cannot be used.");
                        }
                        this.CurrentFolderDataList.Clear();
                        lastRequestedFolderName = folderName;

                        this.UpdateDatabindingIfCurrentFolder(folderName);
                    }
                }
            }
        }

        public void RequestEmailList(string folderName, bool isLocal, bool forceRefresh = false)
        {
            // The flag must be set before the call, because _requestOrUpdateEmailList checks it
            // first.
            _CurrentFolderIsLocal = isLocal;
            // Requests made here are never marked automatic.
            _requestOrUpdateEmailList(folderName, false, forceRefresh);
        }



        public void ContinueEmailRequest(GetMessagesRequest requestMore, bool useMailboxBinding = true, WebRequestState oldState = null)
        {
            using (new Util.Profiler("EmailModel.ContinueEmailRequest"))
            {
                // Do not make any JAS requests if the email account is not set up.  we need an authtoken and email address.
                if (string.IsNullOrWhiteSpace(requestMore.Folder) || string.IsNullOrWhiteSpace(UserAccount.Active.OnLineRefreshToken))
                    return;

                // Continuation pages normally go to loadEmailList; without mailbox binding they go
                // to ReadEmailListStreamToOld.
                WebRequestDataReader streamHandler = new WebRequestDataReader(this.loadEmailList);
                if (!useMailboxBinding)
                {
                    streamHandler = new WebRequestDataReader(this.ReadEmailListStreamToOld);
                }
                // The handler returned by UpdateEmailHandler is the one sent with the request.
                streamHandler = this.UpdateEmailHandler(streamHandler);
                var requestState = requestMore.JasRequest(EmailModel.AutomaticFlag, streamHandler);
                if (oldState != null)
                {
                    // Carries the earlier state's continuation list into the new request state.
                    requestState.ContinuationList = oldState.ContinuationList;
                }
            }
        }

        /// <summary>
        /// Deserializes the first entry of the JSON list and, on success, converts the body for
        /// display using IsPlain. On failure it logs the request JSON and error code. The result
        /// can be null or unsuccessful, so callers must check IsSuccess.
        /// </summary>
        public EmailData LoadEmailItemData(StreamOrString emailListJson, string requestJson)
        {
            var javaScriptSerializer = new JavaScriptSerializer();
            string resultJson = emailListJson.GetString();
            var emailData = javaScriptSerializer.SafeDeserializeFirstOfList<EmailData>(resultJson);
            if (emailData != null && emailData.IsSuccess)
            {
                emailData.body = Util.TextFilter.Instance.ToDisplayHtml(emailData.body, emailData.IsPlain);
            }
            else
            {
                logger.Error(
                    "EmailModel.GetMessageAsync did not return any data. Request: {0}  ErrCode: {1}",
                    requestJson,
                    emailData?.ErrCode ?? "[NO ErrCode]");
            }
            return emailData;
        }

        public void JasSearch(Enums.EmailSearchFilter filter, string keyword, bool offline = false)
        {
            this.ClearSearchResults();

            using (new Util.Profiler("EmailModel.Search"))
            {
                if (!offline)
                {
                    if (UserAccount.Active.IsSignedIn)
                    {
                        if (!AlwaysUseDBIsOn())
                        {
                            this.DropPendingMailRequests();
                        }

                        // Except for EmailAll, the keyword is wrapped in asterisks for the server,
                        // for example "bob" becomes "*bob*"; the local search below uses the plain
                        // keyword.
                        string jasKeyword = (Enums.EmailSearchFilter.EmailAll == filter) ? keyword : ("*" + keyword + "*");

                        // Casting the filter to SearchType depends on the two enums sharing
                        // numeric values.
                        GetMessagesRequest request = new GetMessagesRequest(null, GetMessagesRequest.SortType.Received, Jas.Enums.SortDirection.Descending)
                        {
                            SearchKeyword = jasKeyword,
                            SearchIn = (GetMessagesRequest.SearchType)filter
                        };
                        // Server results go through ReadEmailListStream into the Search
                        // collection, which removes duplicates by uid.
                        request.JasRequest(string.Empty, new WebRequestDataReader(
                            (stream, state) => ReadEmailListStream(stream, state, EmailCollections.Search)
                        ));
                    }
                }


                // The local database search runs whether online or offline, and whether or not the
                // user is signed in.
                Database.Instance.WithUserContext(userContext =>
                            {
                                var database = Database.Instance;

                                IQueryable<EmailData> match = null;

                                var localEmails = EmailLocalFolders.GetAllLocalEmailData(userContext).Distinct();

                                switch (filter)
                                {
                                    case Enums.EmailSearchFilter.SubjectOnly:
                                        match = localEmails.Where(d => d.subject.Contains(keyword));
                                        break;

                                    case Enums.EmailSearchFilter.EmailAddressOnly:
                                        // InReplyTo is searched only when replyToAddrs is null or
                                        // empty.
                                        match = localEmails.Where(d => d.toAsString.Contains(keyword) ||
                                            d.ccAsString.Contains(keyword) ||
                                            d.fromAsString.Contains(keyword) ||
                                            d.replyToAddrs.Contains(keyword) ||
                                            (((d.replyToAddrs == null) || d.replyToAddrs.Equals(string.Empty)) && d.InReplyTo.Contains(keyword)));
                                        break;

                                    case Enums.EmailSearchFilter.EmailAll:
                                    case Enums.EmailSearchFilter.EmailAddressAndSubject:
                                        match = localEmails.Where(d => d.subject.Contains(keyword) ||
                                            d.toAsString.Contains(keyword) ||
                                            d.ccAsString.Contains(keyword) ||
                                            d.fromAsString.Contains(keyword) ||
                                            d.replyToAddrs.Contains(keyword) ||
                                            (((d.replyToAddrs == null) || d.replyToAddrs.Equals(string.Empty)) && d.InReplyTo.Contains(keyword)));
                                        break;
                                }

                                // A filter value not covered by the switch leaves match null, and
                                // no local results are added.
                                if (match != null)
                                {
                                    try
                                    {
                                        // All local rows are loaded into memory and joined by uid,
                                        // so a row appears once for each matching data entry that
                                        // has its uid. These results are appended straight to
                                        // SearchResults, without the uid check used for server
                                        // results.
                                        var output = EmailLocalFolders.GetAllLocalEmailRows(database.UserContext).ToList().Join(match,
                                           emailRow => emailRow.uid,
                                           matches => matches.uid,
                                           (emailRow, matches) => emailRow);

                                        SearchResults.Append(output);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error(ex, "Exception while loading local search results.");
                                    }
                                }

                            }
                        );              
            }
        }

        /// <summary>
        /// Callers pass an already lowercased keyword, so matching ignores case, and any null field
        /// along a ?. chain counts as no match. Sender and recipient names and emails match for
        /// every filter; the subject matches only for EmailAddressAndSubject and EmailAll. Header
        /// to and cc entries are checked last.
        /// </summary>
        private static bool JwsEmailContactsMatch(Enums.EmailSearchFilter filter, JwsMessageData message, string lowerKeyword)
        {
            if (message?.fromEmail?.ToLower()?.Contains(lowerKeyword) == true ||
                message?.fromName?.ToLower()?.Contains(lowerKeyword) == true ||
                message?.toEmail?.ToLower()?.Contains(lowerKeyword) == true ||
                message?.toName?.ToLower()?.Contains(lowerKeyword) == true
            )
            {
                return true;
            }

            if ((Enums.EmailSearchFilter.EmailAddressAndSubject == filter || Enums.EmailSearchFilter.EmailAll == filter) &&
                (message?.subject?.ToLower()?.Contains(lowerKeyword) == true)
            )
            {
                return true;
            }

            if (message?.headers?.to
                            ?.FirstOrDefault(item => (item.email?.ToLower()?.Contains(lowerKeyword) == true) || (item.name?.ToLower()?.Contains(lowerKeyword) == true)) != null ||
                message?.headers?.cc
                            ?.FirstOrDefault(item => (item.email?.ToLower()?.Contains(lowerKeyword) == true) || (item.name?.ToLower()?.Contains(lowerKeyword) == true)) != null)
            {
                return true;

            }
            return false;
        }

        public void JwsSearch(
            Enums.EmailSearchFilter filter,
            string keyword,
            DateTime? startDate = null,
            DateTime? endDate = null,
            bool offline = false
            )
        {
            this.ClearSearchResults();
            JwsSupport.Instance.MessageCache.SearchFolder.Clear();

            if (!offline)
            {
                if (UserAccount.Active.IsSignedIn)
                {
                    // Traced by filter: SubjectOnly sends only receiver; EmailAddressOnly sends
                    // only sender; EmailAddressAndSubject sends both; EmailAll sends receiver and
                    // body text.
                    string sender = Enums.EmailSearchFilter.EmailAddressAndSubject == filter || Enums.EmailSearchFilter.EmailAddressOnly == filter ? keyword : null;

                    string receiver = Enums.EmailSearchFilter.EmailAddressAndSubject == filter || Enums.EmailSearchFilter.SubjectOnly == filter || Enums.EmailSearchFilter.EmailAll == filter ? keyword : null;

                    string bodyText = Enums.EmailSearchFilter.EmailAll == filter ? keyword : null;

                    JwsSupport.Instance.SearchForMessages(
                        sender,
                        receiver,
                        null,
                        bodyText,
                        startDate,
                        endDate,
                        null,
                        0,
                        null,
                        null,
                        null);
                }
            }

            long startDateAsJavaTime;
            long endDateAsJavaTime;

            // Bounds are converted with DateUtil.ToJavaTime to compare against emailTimestampMs; a
            // missing start uses DateTime.MinValue and a missing or maximum end uses
            // DateTime.MaxValue.
            if (startDate != null)
            {
                startDateAsJavaTime = DateUtil.ToJavaTime((DateTime)startDate);
            }
            else
            {
                startDateAsJavaTime = DateUtil.ToJavaTime(DateTime.MinValue);
            }
            if (endDate != null && DateTime.MaxValue != endDate)
            {
                endDateAsJavaTime = DateUtil.ToJavaTime((DateTime)endDate);
            }
            else
            {
                endDateAsJavaTime = DateUtil.ToJavaTime(DateTime.MaxValue);
            }


            // The local search runs on a worker thread and writes into the message cache's
            // SearchFolder.
            var searchTask = Task.Run(() =>
            {
                var database = Database.Instance;
                var localEmails = (IEnumerable<JwsMessageData>)database.GetAllEmailDataCopy().ToList();

                IEnumerable<JwsMessageData> match = null;
                var lowerKeyword = keyword?.ToLower() ?? string.Empty;
                // Both bounds are exclusive, so a message stamped exactly at the start or end time
                // is left out.
                var inRange = localEmails.Where(d => d.emailTimestampMs > startDateAsJavaTime && d.emailTimestampMs < endDateAsJavaTime);

                switch (filter)
                {
                    case Enums.EmailSearchFilter.SubjectOnly:
                        match = inRange.Where(d => d.subject?.ToLower().Contains(lowerKeyword) == true);
                        break;

                    case Enums.EmailSearchFilter.EmailAddressOnly:
                    case Enums.EmailSearchFilter.EmailAddressAndSubject:
                    case Enums.EmailSearchFilter.EmailAll:
                        match = inRange.Where(d => JwsEmailContactsMatch(filter, d, lowerKeyword));
                        break;
                }

                if (match != null)
                {
                    try
                    {
                        // The match query is lazy and runs here at ToList, so any errors while
                        // filtering are caught below; AppendUniqueOnly is used when adding the
                        // results.
                        JwsSupport.Instance.MessageCache.SearchFolder.AppendUniqueOnly(match.ToList());
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Exception while loading local search results.");
                    }
                }

            });
            // Only offline searches wait for the local results; online ones return while the task
            // may still be running.
            if (offline) searchTask.Wait();

        }

        public void Search(Enums.EmailSearchFilter filter, string keyword, bool offline = false)
        {
            // search based on the jws api or jas.
            if (JwsSupport.UseJwsApi())
            {
                // The JWS search is always given open date bounds here.
                JwsSearch(filter, keyword, null, null, offline);
            }
            else
            {
                JasSearch(filter, keyword, offline);
            }

        }

        public void GetMessageStatus(MailFolderBase folder, IMailInfo message, Util.AddresBookCallbackHandler asyncCallback = null)
        {
            // Ignored unless the folder path and the message uid are both present.
            if ((null != folder) && !string.IsNullOrWhiteSpace(folder.Path) && (null != message) && !string.IsNullOrWhiteSpace(message.uid))
            {
                // The status request runs on a worker thread so the caller does not wait on it.
                Task.Run(() =>
                {
                    GetMessageStatusRequest messageStatusRequest = new GetMessageStatusRequest();

                    messageStatusRequest.SetUids(folder.Path, new string[] { message.uid });

                    ProcessJasResponse<GetMessageStatusResponse>(messageStatusRequest.ToJson(), false, (success, error, data) =>
                    {
                        // Only on success, and only while a WPF application exists, is the command
                        // posted to the UI dispatcher. Failures reach only asyncCallback, which is
                        // given to ProcessJasResponse.
                        if (success && null != System.Windows.Application.Current)
                        {
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // The getMessageStatus command carries the message together with
                                // the returned AllMessagesStatus data.
                                Util.CommandData commandData = new Util.CommandData("getMessageStatus");

                                commandData.ContextObject = new Util.Commands.GetMessageStatusCommandParameter(message, data.AllMessagesStatus);

                                Util.CommandHandler.Instance.HandleCommand(commandData);
                            }));
                        }

                    }, asyncCallback);
                });
            }
        }
    }
}
