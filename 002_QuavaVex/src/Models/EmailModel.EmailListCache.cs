/*
 * Reads email-list responses (SyncMessages and GetMessageList) into the local database, keeps
 * per-folder paging and atag state in PrefCache, and pushes header changes to the bound folder
 * list. ReadEmailListStreamToCache works in two phases. First it deserializes the response inside
 * a user data context, saves continuation state and applies deletions. Then it inserts rows in a
 * transaction, publishes FolderContentsChangedEvent, requests the next chunk or finishes the list.
 * When a sync response is small, ReloadEmailHeadersIfTheCountIsWrong compares cached counts
 * against the folder and may fall back to a full GetMessageList. A polling loop clears the
 * refreshing flag once its timeout passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas;
using QuavaVex.Jas.Parameters;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.Email;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using NLog;
using QuavaVex.Converters;
using IMailInfoRef = QuavaVex.MailInterfaces.IMailInfo;
using System.Windows.Threading;
using System.Reflection;

namespace QuavaVex.Models
{
    using System.Data.Linq;
    using System.Web;
    using Microsoft.ApplicationInsights;
    using System.Web.Script.Serialization;
    using System.Data.Common;
    using System.Net;
    using System.Security.Cryptography;
    using System.Linq.Expressions;

    /// <summary>
    /// Email model class.
    /// </summary>
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        /// <summary>
        /// Returns a bit mask built from CheckFolderCount. Bit 128 means the counts disagree, 256
        /// picks the single-call wording, 8 means waiting for the time limit and 4 is set on
        /// repeated failures. A refresh starts when any bit at or above 128 remains. Example: the
        /// first and second discrepancies in a row have bit 128 cleared and 8 set, so only a
        /// warning is logged. On the third, once the stored time plus TicksToRetest is not after
        /// now, bit 4 is added and 128 is kept, so the refresh starts.
        /// </summary>
        public int ReloadEmailHeadersIfTheCountIsWrong(string folder, bool startGetMessageListIfNeeded = true)
        {
            // We know the local count for the folder to be wrong, and we need to not loop this over and over if it is real messages or corrupt data with the wrong count value...
            int result = 0;

            // The flag is cleared at the end of each SyncMessages response in
            // ReadEmailListStreamToCache, so checks pause until the next sync completes.
            if (_skipEmailCountUntilNextSync)
            {
                // Returns that constant without checking counts or touching the discrepancy prefs.
                return SLOWEST_IDLE_EVENTS_PER_UPDATE;
            }

            int mailRowsCount = 0;
            int mailRowsNewCount = 0;
            result = CheckFolderCount(folder, out mailRowsCount, out mailRowsNewCount);
            var timeKey = NextValidationTimePefName(folder);
            long now = DateTime.Now.Ticks;
            // With no stored value the default is now minus TicksToRetest, so the time test below
            // passes immediately.
            long lastAutoRefreshTicks = PrefCache.Instance.GetPref(timeKey, now - TicksToRetest, false);
            // The consecutive-discrepancy counter is kept per folder by appending the folder path
            // to the pref name.
            long consecutiveDiscrepanciesCount = PrefCache.Instance.GetPref(FolderCountFails + folder, 0L, false);

            // Any check without bit 128 resets the counter to zero. Because of this, reaching 3
            // always means the current check also found a discrepancy.
            if ((result & 128) != 0)
            {
                consecutiveDiscrepanciesCount++; // Throttle overly repetitive refreshes...
            }
            else
            {
                consecutiveDiscrepanciesCount = 0L;
            }

            PrefCache.Instance.SetPrefNoStore(FolderCountFails + folder, consecutiveDiscrepanciesCount, false);


            // A stored value of zero clears bit 128, so neither a refresh nor the time-limit
            // warning happens.
            if (0L != lastAutoRefreshTicks)
            {
                if (lastAutoRefreshTicks + TicksToRetest <= now && 3L <= consecutiveDiscrepanciesCount)
                {

                    result |= 4; // The current value is past the configured time, and we've had 3+ consecutive discrepancies.  Throttle!
                }
                else if ((result & 128) != 0) // The count is wrong, time to start the fix...
                {
                    result &= ~128;
                    result |= 8; // There has already been a refresh in this time stamp, let it finish its work.
                }
            }
            else
            {
                result &= ~128;
            }

            // Only higher bits coming from CheckFolderCount, or bit 128 kept by the throttle
            // branch, reach this point.
            if (result >= 128) // Don't let it loop if it is the same expected count...
            {
                string reason = $@"Discrepancy in email counts.{(result >= 256 ?
                    " (Fits in one GetMessageList.)" : " (Probably multiple GetMessageList calls.)")
                } Starting a refresh.  JAS count delta for folder: {mailRowsCount}   JAS new count delta for folder: {mailRowsNewCount}  Count of consecutive discrepancies: {consecutiveDiscrepanciesCount}";

                // When the caller passes false, only the metric is recorded and no GetMessageList
                // is started.
                if (startGetMessageListIfNeeded)
                {
                    _fallBackToGetMessageList(folder, true, null, reason);
                }

                Metrics.Instance.TrackDiagnostic("Email_FolderCachedItemCountIncorrect_AutoRefresh",
                    new Dictionary<string, string>
                        {{"c_int1", mailRowsCount.ToString()}, { "c_int2", mailRowsNewCount.ToString() }, { "c_str1", consecutiveDiscrepanciesCount.ToString() } });
            }
            else if ((result & 008) != 0)
            {
                _logger.Warn($"Discrepancy in email counts. Refresh prevented by auto-refresh time limit.  JAS count delta for folder: {mailRowsCount}   JAS new count delta for folder: {mailRowsNewCount}  Count of consecutive discrepancies: {consecutiveDiscrepanciesCount}");

                Metrics.Instance.TrackDiagnostic("Email_FolderCachedItemCountIncorrect_WaitingForTimeout",
                    new Dictionary<string, string>
                        {{"c_int1", mailRowsCount.ToString()}, { "c_int2", mailRowsNewCount.ToString() }, { "c_str1", consecutiveDiscrepanciesCount.ToString() } });
            }

            return result;
        }

        /// <summary>
        /// Called only at the end of a GetMessageList that is not a continuation, with the row and
        /// unread totals from that response. It searches the whole nested folder tree for the
        /// remote folder with this path. If the ListFolders counts differ, it overrides them with
        /// the counted values. Example: the folder reports 120 total and 5 unread, and the list
        /// returned 100 and 3. The deltas are 20 and 2, so the folder is set to 100 and 3.
        /// </summary>
        private void CheckForListFoldersCountDiscrepancy(string folder, int mailRowsCount, int mailRowsNewCount)
        {
            var folderToCheck = AllMailFolders
                .SelectManyNested(f => f.SubFolders)
                .FirstOrDefault(f => !f.IsLocal && f.Path == folder);

            if (folderToCheck != null)
            {
                var totalDelta = folderToCheck.TotalMessageCount - mailRowsCount;
                var unreadDelta = folderToCheck.UnreadMessageCount - mailRowsNewCount;

                if (0 != totalDelta || 0 != unreadDelta)
                {
                    _logger.Warn($"Discrepancy between ListFolders, and GetMessageList, GetMessageList will be used.  Total Mail Delta: {totalDelta}  Unread Mail Delta: {unreadDelta}");
                    Metrics.Instance.TrackEvent("Email_CheckForListFoldersCountDiscrepancy_UsingGetMessageList",
                        new Dictionary<string, string>
                        {{"c_int1", totalDelta.ToString()}, { "c_int2", unreadDelta.ToString() }});

                    MailFolder.OverrideCounts(folderToCheck as MailFolder, mailRowsCount, mailRowsNewCount);
                }
            }
        }

        /// <summary>
        /// Removes the three per-folder prefs that ReadEmailListStreamToCache writes while paging a
        /// GetMessageList: the continuation context, the cache id and the in-progress atag. The
        /// next list for the folder then starts fresh.
        /// </summary>
        public void WipeFolderGetMessageContinuation(string folder)
        {
            PrefCache.Instance.DeletePref(FolderContctx + folder, false);
            PrefCache.Instance.DeletePref(FolderCacheId + folder, false);
            PrefCache.Instance.DeletePref(FolderInProgresAtag + folder, false);
        }

        /// <summary>
        /// Tells GetMessageList requests apart from SyncMessages by looking for the encoded
        /// GetMessageList action in the retry query string. A null state or query string counts as
        /// not a GetMessageList.
        /// </summary>
        bool IsAGetMessageList(WebRequestState state)
        {
            return null != state && null != state.RetryQueryString && state.RetryQueryString.Contains("action%22%3A%22GetMessageList%22");
        }

        /// <summary>
        /// A callback function executed when the EMAIL View is loaded (JAS SyncMessgaes API callback)
        /// </summary>
        /// <param name="emailListJson"></param>
        public bool ReadEmailListStreamToCache(StreamOrString emailListJson, WebRequestState state, bool clearCacheGetMessageList, bool canRequestNextChunk = true, bool saveAtagForSync = false)
        {
            // This is a defensive step mostly for account switching across accounts, if a valid function silently logs off the user, or another fringe case where the reader callback is delayed at all
            if (!state.IsIntendedForCurrentUser)
            {
                // Returning true treats the response as handled, so no retry or fallback follows
                // for the other user's rows.
                _logger.Warn($"{nameof(ReadEmailListStreamToCache)} - Current User: {UserAccount.ActiveScreenname}, but rows received for User: {state.UserName}.  Discarding these rows.");
                return true;
            }

            // The current folder, its local flag and its id are captured once at the start. Later
            // filtering and events use these values even if the user switches folders while this
            // runs.
            var currentFolder = GetFolderWithDefault();
            var isCurrentFolderLocal = IsCurrentFolderLocal();
            var activeFolderId = EmailFolderPathToId(currentFolder);
            var updated = false;
            MailRows result = null;
            GetMessagesRequest request = null;
            int count = 0;
            int unreadCount = 0;
            bool more = false;
            List<EmailAction> allActions = null;

            using (var dataContext = Database.Instance.OpenUserContext(null, true))
            {
                // Both the open context and the request must belong to the same user. Otherwise
                // nothing is deserialized and result stays null, so the method returns false.
                if (null != dataContext && state.IsIntendedForUser(dataContext.UserName))
                {
                    request = state.Context as GetMessagesRequest;
                    var json = emailListJson.GetString();

                    if (IsAGetMessageList(state) && null != request)
                    {
                        // Marks the folder as refreshing for the whole paged list. It is cleared
                        // only when a response without more arrives.
                        SetRefreshStateForFolder(request.Folder, true);
                    }

                    _logger.Debug("ReadEmailListStreamToCache SyncMessages or GetMeessageList on folder {1} at {2} response:\n{0}", json, request?.Folder, DateTime.Now.ToLongTimeString());

                    result = _serializer.SafeDeserializeFirstOfList<MailRows>(json);

                    if (Application.Current != null)
                    {
                        // A page is treated as having more only when it is exactly
                        // MAX_CHANGE_LIMIT rows long and carries a continuation context. A shorter
                        // page ends the list even if the server set more.
                        more = true == result?.more && GetMessagesRequest.MAX_CHANGE_LIMIT == result?.rows?.Count && !string.IsNullOrEmpty(result?.contctx);
                    }
                    else
                    {
                        // If it does get run from the unit tests, need a simpler case, there is no use in looking at a mock count vs a mock app inbox count because they won't match up
                        more = true == result?.more && !string.IsNullOrEmpty(result?.contctx);
                    }

                    if (result != null)
                    {
                        _logger.Info("Received - Atag: {0}, changed rows: {1}", result.atag, (result.rows != null) ? result.rows.Count : 0);

                        // For a successful GetMessageList page, the continuation context and cache
                        // id are saved so an interrupted list can resume. The atag seen on any
                        // page is saved as in-progress so the last page can still use it.
                        if (IsAGetMessageList(state) && null != request && !string.IsNullOrEmpty(request.Folder) && result.isSuccess)
                        {
                            if (!string.IsNullOrEmpty(result.contctx) && result.more)
                            {
                                request.Contctx = result.contctx;

                                PrefCache.Instance.SetPref(FolderContctx + request.Folder, result.contctx, false);
                                PrefCache.Instance.SetPref(FolderCacheId + request.Folder, request.CacheId, false);
                            }
                            else
                            {
                                request.Contctx = null;

                                PrefCache.Instance.DeletePref(FolderContctx + request.Folder, false);
                            }

                            if (!string.IsNullOrEmpty(result.atag))
                            {
                                PrefCache.Instance.SetPref(FolderInProgresAtag + request.Folder, result.atag, false);
                            }
                        }

                        if (null != request && !string.IsNullOrEmpty(result.atag))
                        {
                            request.ReceivedAtag = result.atag;
                        }


                        var emailRowTable = dataContext.GetTable<EmailRow>();
                        var actionTable = dataContext.GetTable<EmailAction>();

                        var forcedReload = false;
                        // Only on the alpha channel, a test pref forces a one-time reload of the
                        // current folder. It is reset to false as soon as it is read.
                        if (request?.Folder == currentFolder && UpdateHandler.ReleaseChannel == "alpha")
                        {
                            forcedReload = PrefCache.Instance.GetPref("TestConfig.ForceMailboxReload", false, false);
                            if (forcedReload)
                            {
                                PrefCache.Instance.SetPref("TestConfig.ForceMailboxReload", false, false);
                            }
                        }

                        // Error responses and forced reloads stop processing here and return
                        // false. Only sync requests try a retry or fall back to GetMessageList.
                        if ((!result.isSuccess && null != result.errCode) || forcedReload)
                        {
                            if (true == request?.LastRequestWasSync)
                            {
                                string failMsg = null;

                                // There are some error codes that will never accept the sync request back, and the recommended course of action is to restart the request from scratch.
                                if (IsSyncFailureJasError(result.errCode))
                                {
                                    failMsg = result.errCode;
                                    forcedReload = true;

                                    // These errors clear the loaded markers and the shared atag
                                    // prefs, so the next list starts without a sync anchor.
                                    PrefCache.Instance.DeleteUserPrefs(new[]
                                    {
                                        FolderIsLoaded, SHARED_ATAG, AtagNextValidationTimePrefix
                                    });
                                    _logger.Warn($"IsSyncFailureJasError - errCode:  {result.errCode}  must reload all.");
                                }

                                // A forced reload skips the retry and goes straight to the
                                // fallback, which runs only when the caller allows further chunks.
                                if (forcedReload || !RetryRequestIfPossible(state, false))
                                {
                                    if (string.IsNullOrEmpty(failMsg))
                                    {
                                        failMsg = $"Unable to retry the failed SyncMessage WebRequest.";
                                    }

                                    if (canRequestNextChunk)
                                    {
                                        _fallBackToGetMessageList(true, state, failMsg);
                                    }
                                }
                                else
                                {
                                    _logger.Warn($"{nameof(ReadEmailListStreamToCache)} - unable to re-request the email list on this error: {result.errCode} from {(true == request?.LastRequestWasSync ? "SyncMessages" : "GetMessageList")}");
                                }
                            }

                            return false;
                        }

                        // Deleting the loaded marker changes how UpdateDatabindingIfCurrentFolder
                        // selects rows: it then matches by stored folder name as well as folder
                        // id.
                        if (null != request && result.isSuccess && clearCacheGetMessageList)
                        {
                            _logger.Info("ReadEmailListStreamToCache - clearCacheGetMessageList removing the atag.");
                            PrefCache.Instance.DeletePref(FolderIsLoaded + request.Folder, false);
                        }

                        _logger.Info("ReadEmailListStreamToCache JAS request was: {0}, Added {1}, Deleted {2}", state.RetryUrl, (result.rows != null) ? result.rows.Count : 0, (result.deletedMessageIds != null) ? result.deletedMessageIds.Count : 0);
                        // Deletions reported by the server are applied in this first context. The
                        // context is submitted only when something was removed.
                        updated = CleanupDeletedEmails(result.deletedMessageIds, dataContext, emailRowTable, actionTable);

                        if (updated)
                        {
                            Database.Instance.Submit(dataContext);
                        }
                        // The pending actions are captured before the insert transaction below
                        // removes matching ones. Later filtering of rows sent to the view uses
                        // this snapshot.
                        allActions = actionTable.ToList();
                    }
                }
                else
                {
                    _logger.Error($"{nameof(ReadEmailListStreamToCache)} - unable to get a DataContext for the user; unable to store the EMAIL header data.");
                }
            }

            // The second phase runs after the first data context is disposed and needs both a
            // parsed result and a GetMessagesRequest.
            if (result != null && null != request)
            {
                if (!more)
                {
                    // Clearing the context here, when the page is the last one, is what stops
                    // ContinueEmailRequest from being called below.
                    request.Contctx = null;
                }

                var changes = new List<EmailRow>(GetMessagesRequest.MAX_CHANGE_LIMIT);

                // The server's deleted list is extended in place, so uids added below also count
                // as deleted for the view.
                var deleted = result.deletedMessageIds;

                if (null == deleted)
                {
                    deleted = new List<string>();
                }

                if (result.rows != null)
                {
                    count = result.rows.Count;

                    if (0 < count)
                    {
                        foreach (object[] rowValues in result.rows)
                        {
                            // Each row carries the request's CacheId. At the end of a
                            // GetMessageList, CleanupUnMatchedEmails uses it to drop rows the list
                            // did not return.
                            EmailRow rowEntry = new EmailRow(rowValues, request.CacheId);
                            if (!(rowEntry.IsRead ?? false))
                            {
                                unreadCount++;
                            }
                            changes.Add(rowEntry);

                            // If it is added in a different folder but with the same uid, it is going to be marked as deleted for the current folder
                            if (rowEntry.Folder != currentFolder)
                            {
                                deleted.Add(rowEntry.uid);
                            }
                        }
                    }

                    // This section needs to occur immediately after the web response and json deserializing, integrated with it in a timing sense or an LANRAVEX.com login page can sneak in with a transaction before the atag value gets registered here
                    using (var transaction = new SqlTransactionWrapper(null, true))
                    {
                        // The user is checked again because the transaction opens a new user
                        // context after the first one was closed.
                        if (null != transaction.Context && state.IsIntendedForUser(transaction.UserName))
                        {
                            if (0 < result.rows.Count)
                            {
                                foreach (var row in changes)
                                {
                                    PrefCache.Instance.DeletePref(FolderContctx + request.Folder, false);

                                    _sqlExcute.InsertExecCommand(transaction, row);
                                    // Insert or Replace should ignore the issue, but if there is a SQL error and it falls back to the UPDATE command, we could also set message tagging here I suppose
                                    Database.Instance.ExecuteWithTransactionWrapper(transaction, "UPDATE emailList SET rowCacheId = {0} WHERE uid = {1};", request.CacheId, row.uid);

                                    UpdateTranlationTableIfMigrated(transaction, row);

                                    // Clears pending actions for this uid when they are the marker
                                    // matching the request type, or when they point at another
                                    // folder. Sync requests clear awaiting-sync markers;
                                    // GetMessageList requests clear the non-action marker.
                                    Database.Instance.ExecuteWithTransactionWrapper(transaction,
                                        "DELETE FROM emailActions WHERE (uid = {0} AND (action = {2} OR folder <> {1}));",
                                         row.uid, row.Folder, request.LastRequestWasSync ? MessageActionAwaitingSync : MessageActionNonAction);
                                }
                            }

                            // The atag is saved only on the last page, or when the caller asks for
                            // it. A mid-list page never moves the sync anchor.
                            if (saveAtagForSync || !result.more)
                            {
                                if (result.isSuccess)
                                {
                                    if (string.IsNullOrEmpty(request.ReceivedAtag))
                                    {
                                        // This is to make sure we can't miss the inprogress Atag for any reason
                                        request.ReceivedAtag = PrefCache.Instance.GetPref(FolderInProgresAtag + request.Folder, "", false);
                                    }

                                    if (!string.IsNullOrEmpty(request.ReceivedAtag))
                                    {
                                        // The third argument is true for sync responses and for
                                        // forced saves, and false for the final page of a plain
                                        // GetMessageList.
                                        UpdateAtagPref(request.Folder, request.ReceivedAtag, saveAtagForSync || !IsAGetMessageList(state), false);
                                    }
                                    else
                                    {
                                        // A successful final page with no atag from this response
                                        // or earlier pages leaves no anchor, so the paging prefs
                                        // are wiped.
                                        WipeFolderGetMessageContinuation(request.Folder);
                                    }
                                }
                            }

                            // Rows, action cleanup and the atag are committed together, so a sync
                            // anchor is never stored without its rows.
                            transaction.Commit();
                        }
                    }

                    if (0 < result.rows.Count)
                    {
                        updated = true;
                    }
                }
                else
                {
                    // A response without a rows field restarts the refresh timer instead of
                    // processing rows.
                    RestartRefreshTimer(); // presuming this is the result of a SyncMessage call, but could be the result of a late Ack??  Should only happen with a new first GetMessageList
                }

                if (result.folders != null && 0 < result.folders.Count)
                {
                    // Folder lists embedded in the response replace the remote folder tree.
                    LoadRemoteMailFolders(folderConvert.ReadInFolderList(result.folders));
                }

                var lastList = false;

                // The last page of a GetMessageList removes stale rows and publishes a full reload
                // of the current folder. No incremental event is sent for that page.
                if (!result.more && IsAGetMessageList(state))
                {
                    CleanupUnMatchedEmails(request.Folder, request.CacheId);
                    // This causes a call to retrieve metadata from cache for the GUI
                    if (state.IsIntendedForCurrentUser && !isCurrentFolderLocal)
                    {
                        GlobalEventHandler.Instance.GetEvent<FolderContentsChangedEvent>().Publish(new FolderContentsChangedData(currentFolder, null, null, true));
                    }
                    lastList = true;
                }

                if (updated)
                {
                    CorrectUidsIfMigrated();

                    // Incremental updates are published only for pages that are not the end of a
                    // GetMessageList and only for the current remote folder.
                    if (!lastList)
                    {
                        var addedOrUpdated = changes;

                        // GetMessageList only adds rows; those rows need to be added individually, instead of via the event notification unless additional an SyncMessages API fix is made...
                        if (state.IsIntendedForCurrentUser && !isCurrentFolderLocal)
                        {
                            if (null != allActions && !string.IsNullOrEmpty(activeFolderId))
                            {
                                // Rows in the active folder that have a pending action other than
                                // awaiting-sync are hidden. Their uids move to the deleted list
                                // and the rows are removed from the added list.
                                deleted.AddRange(addedOrUpdated.Where(row => allActions.Exists(ar => ar.uid == row.uid && ar.Action != MessageActionAwaitingSync && row.FolderId == activeFolderId)).Select(row => row.uid));
                                addedOrUpdated.RemoveAll(row => allActions.Exists(ar => ar.uid == row.uid && ar.Action != MessageActionAwaitingSync && row.FolderId == activeFolderId));
                            }

                            // Only rows in the active folder id go to the view; rows for other
                            // folders stay in the database.
                            addedOrUpdated.RemoveAll(row => row.FolderId != activeFolderId);
                            GlobalEventHandler.Instance.GetEvent<FolderContentsChangedEvent>().Publish(new FolderContentsChangedData(currentFolder, addedOrUpdated, deleted, clearCacheGetMessageList));
                        }
                    }

                    // The next chunk is requested only when rows changed, a context remains, and
                    // the caller allows it.
                    if (canRequestNextChunk && null != request.Contctx && state.IsIntendedForCurrentUser)
                    { 
                        ContinueEmailRequest(request, false, state); // Just this request, don't request email headers recursively...
                    }
                }

                if (!result.more)
                {
                    if (IsAGetMessageList(state))
                    {
                        // Omit when it is a continuation since the counts will not be correct.
                        if (!state.RetryQueryString.Contains("contctx"))
                        {
                            // A continuation page only counts its own rows, so comparing it with
                            // the folder totals would always differ.
                            CheckForListFoldersCountDiscrepancy(request.Folder, count, unreadCount);
                        }

                        GetMessagesRequest.UpdateRowCacheId();

                        SetRefreshStateForFolder(request.Folder, false);

                        // A migration passes a shared list of folders along the chain. Each
                        // finished list takes the first folder, starts a GetMessageList without
                        // sync for it, and hands the same list to the next handler.
                        if (null != state.ContinuationList && 0 < state.ContinuationList.Count && state.IsIntendedForCurrentUser)
                        {
                            // Then this was probably sucked up into SyncMessages from before the GetMessageList from the MigrateUserSavedMail call clean up, so don't cause any trouble for the new folder list and carry on
                            var folder = state.ContinuationList.First();

                            _logger.Warn($"{nameof(ReadEmailListStreamToCache)} continuation probably from MigrateUserSavedMail.  Counting down folders: {state.ContinuationList.Count}");

                            state.ContinuationList.RemoveAt(0);


                            var nextFolderRequest = new GetMessagesRequest(folder, GetMessagesRequest.SortType.Received, Jas.Enums.SortDirection.Descending);
                            nextFolderRequest.DisallowSyncMessages();

                            var handler = nextFolderRequest.JasRequest("", new WebRequestDataReader(loadEmailListClearCache));

                            handler.ContinuationList = state.ContinuationList; // Carry on

                            AddActiveRequest(handler);
                        }
                        else
                        {
                            // An empty chain list marks the end of the migration. A null list
                            // means no migration is in progress.
                            if (null != state.ContinuationList && state.ContinuationList.Count == 0)
                            {
                                PrefCache.Instance.SetPref("EmailUidsMigratedToOath", true, false);
                                CleanBadPrefixesAndLanravexIdsAfterMigration();
                            }

                            WipeFolderGetMessageContinuation(request.Folder);
                            // Paging prefs are wiped before the folder is recorded as completely
                            // listed.
                            SetLastGetMessageListComplete(request.Folder);
                        }
                    }
                    else
                    {
                        // For a sync response, rows plus deletions are counted. Example: 2 rows
                        // and 1 deletion give 3, so when at most one request is active the count
                        // check runs.
                        int messageOperations = count;

                        if (result.deletedMessageIds != null)
                        {
                            messageOperations += result.deletedMessageIds.Count;
                        }

                        if (3 >= messageOperations && 1 >= CountActiveRequests())
                        {
                            ReloadEmailHeadersIfTheCountIsWrong(currentFolder);
                        }

                        _skipEmailCountUntilNextSync = false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the bound list from the database, only for the current folder and only while
        /// the always-use-DB pref is on. Rows with any pending action are left out.
        /// </summary>
        private void UpdateDatabindingIfCurrentFolder(string folderName, bool deleteNonMatches = false)
        {
            if (AlwaysUseDBIsOn())
            {
                var folderId = EmailFolderPathToId(folderName);

                if (GetFolderWithDefault() == folderName && CurrentFolder == folderName)
                {
                    using (var dataContext = Database.Instance.OpenUserContext(null, true))
                    {
                        if (dataContext != null)
                        {
                            var emailRowTable = dataContext.GetTable<EmailRow>();
                            var actionTable = dataContext.GetTable<EmailAction>();
                            IQueryable<EmailRow> headers;

                            // An empty loaded marker means the folder has not finished a full
                            // list, so rows are also matched by stored folder name to catch ones
                            // without a folder id.
                            if ("" == PrefCache.Instance.GetPref(FolderIsLoaded + folderName, "", false))
                            {
                                headers = emailRowTable
                                    .Where(row =>
                                        ((row.StoredFolderName == folderName || row.FolderId == folderId) && !actionTable.Select(action => action.uid).Contains(row.uid))
                                    );
                            }
                            else
                            {
                                headers = emailRowTable
                                    .Where(row =>
                                        (row.FolderId == folderId && !actionTable.Select(action => action.uid).Contains(row.uid))
                                    );
                            }

                            HashSet<string> serverMails = new HashSet<string>();

                            // With deleteNonMatches, the uids from the query are collected first
                            // so bound items missing from the database can be removed before new
                            // rows are appended.
                            if (deleteNonMatches)
                            {
                                foreach (var headerRow in headers)
                                {
                                    serverMails.Add(headerRow.uid);
                                }
                            }

                            if (deleteNonMatches)
                            {
                                // This one could fail with missing mail if it is out of order and the received mail hasn't been sent back.
                                CurrentFolderDataList.RemoveNonMatches(serverMails);
                            }
                            CurrentFolderDataList.AppendUniqueOnly(headers.ToList());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a FolderContentsChangedEvent payload to the bound list when it is for the
        /// current folder. Additions are applied before deletions.
        /// </summary>
        private void SyncDatabindingIfCurrentFolder(FolderContentsChangedData folderInfo)
        {
            if (GetFolderWithDefault() == folderInfo.FolderName)
            {
                if (folderInfo.AddedOrUpdated != null && 0 < folderInfo.AddedOrUpdated.Count())
                {
                    // Full-list reloads set IgnoreDuplicates so existing items are not added
                    // twice. Incremental updates are appended as given, which requires the list to
                    // be an ObservableCollectionWithAppend.
                    if (folderInfo.IgnoreDuplicates)
                    {
                        CurrentFolderDataList.AppendUniqueOnly(folderInfo.AddedOrUpdated);
                    }
                    else
                    {
                        ((ObservableCollectionWithAppend<IMailInfo>)CurrentFolderDataList).Append(folderInfo.AddedOrUpdated);
                    }
                }

                if (folderInfo.Deleted != null && 0 < folderInfo.Deleted.Count())
                {
                    CurrentFolderDataList.Remove(folderInfo.Deleted, null);
                }
            }
        }

        /// <summary>
        /// Defaults to true when the test pref is absent.
        /// </summary>
        bool AlwaysUseDBIsOn()
        {
            return PrefCache.Instance.GetPref("TestConfig.AlwaysUseDb", true, true);
        }

        /// <summary>
        /// When the database path is on, replaces the given reader so responses go through
        /// ReadEmailListStreamToCache; otherwise the old reader is kept.
        /// </summary>
        public WebRequestDataReader UpdateEmailHandler(WebRequestDataReader old)
        {
            if (AlwaysUseDBIsOn())
            {
                return new WebRequestDataReader(ReadEmailListStreamToCache);
            }

            return old;
        }

        /// <summary>
        /// Runs as a blocking loop until the dispatcher starts shutting down. It wakes at least
        /// every 10 seconds, and after a reset signal it waits one full timeout first. Example:
        /// with a 30000 ms timeout and a refresh that began 35 seconds ago while RefreshingMailbox
        /// is still true, ResetRefreshState is called.
        /// </summary>
        void RefreshStateCheckProc()
        {
            while (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.HasShutdownStarted)
            {
                if (resetRefreshState.WaitOne(10000))
                {
                    Thread.Sleep(PrefsHandler.MailSettingsRefreshFlagTimeOut);
                }

                if (DateTime.Now.Subtract(RefreshStartTime).TotalMilliseconds >= PrefsHandler.MailSettingsRefreshFlagTimeOut && RefreshingMailbox)
                {
                    ResetRefreshState();
                }
            }
        }

        /// <summary>
        /// The lock keeps this DateTime consistent between the polling thread and the code that
        /// sets it.
        /// </summary>
        private DateTime RefreshStartTime
        {
            get
            {
                lock (refreshStartTimeLock)
                {
                    return refreshStartTime;
                }
            }
            set
            {
                lock (refreshStartTimeLock)
                {
                    refreshStartTime = value;
                }
            }
        }
    }
}
