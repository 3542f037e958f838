/*
 * Builds compose-mail data from a parent message, fetches full message headers, resets per-user
 * state on sign-out and sign-in, and turns message-list JSON into EmailRow objects. loadEmailList
 * and loadEmailListClearCache choose between ReadEmailListStreamToCache and ReadEmailListStream
 * (or a forced reload) depending on AlwaysUseDBIsOn. The readers skip the JWS API path entirely
 * and discard rows meant for another user. Each reader records the paging context and atag on the
 * GetMessagesRequest, removes deleted ids, and asks for the next page while a contctx remains. It
 * then hands the rows to the UI dispatcher, either to merge into the mailbox or to sync through
 * the database. The FolderIsLoaded-plus-folder and SHARED_ATAG prefs in PrefCache are shared
 * state: they are written when the final page arrives and cleared when cached data is judged
 * incomplete.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Events;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Views;
using HtmlAgilityPack;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using NLog;
using QuavaVex.Util;
using MahApps.Metro.Controls;
using GongSolutions.Wpf.DragDrop.Utilities;
using QuavaVex.Util.Commands;

namespace QuavaVex.Models
{
    public partial class EmailModel : Microsoft.Practices.Prism.Mvvm.BindableBase, QuavaVex.Util.IAddressBookHandler
    {
        #region Utility method

        /// <summary>
        /// Returns an empty MailData with no parent; the overload below also falls back to it when
        /// its parent is null.
        /// </summary>
        public static IMailData CreateMailDataContainer()
        {
            return new MailData();
        }

        /// <summary>
        ///     Loads the parent's body into the child and optionally opens the compose window
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="child"></param>
        /// <param name="launchEditor"></param>
        /// <param name="forceAllowImagesAndLinks"></param>
        public static async void LoadParentBody(IReadMailInfo parent, MailData child, bool launchEditor = false, bool forceAllowImagesAndLinks = false)
        {
            // Images and links are allowed whenever the editor will be launched, even when
            // forceAllowImagesAndLinks is false. Because the method is async void, the caller gets
            // control back at this await and cannot wait for the body or catch its exceptions.
            var body = await parent.GetBodyAdjustedForDisplayAsync(
                forceAllowImagesAndLinks || launchEditor, null, null);
            // The adjusted body is converted to email HTML before it is stored, so MessageBody
            // holds HTML rather than the raw display text.
            child.MessageBody = TextFilter.Instance.ToEmailHtml(body,false);
           // The compose command is issued only after MessageBody has been set, so the window
           // receives the child with the parent's body already in place.
           if (launchEditor)
           {
                var cmdData = new CommandData("composeMail")
                {
                    forceNewWindow = true
                };
                // Open the compose window with the provided MailData payload
                CommandHandler.Instance.HandleCommand(cmdData, child);
            }
        }
        
        //
        // summary:
        //     creates mail data for composing, initialized from the parent message
        //
        //
        // returns:
        //     The new mail data
        public static IMailData CreateMailDataContainer(IReadMailInfo parent, ComposeMailOption option = ComposeMailOption.New, bool launchEditor = false, bool loadParentBody = true, bool forceAllowImagesAndLinks = false)
        {
            // With no parent there is nothing to copy, so option, launchEditor and the other flags
            // are ignored and an empty container is returned.
            if (parent == null)
            {
                return CreateMailDataContainer();
            }

            // Subject, recipients and Id come from the parent, with Id taken from its uid;
            // Attachments starts as a new empty list that LoadParentAttachments may fill below.
            var data = new MailData
            {
                Subject = parent.subject,
                ParentMessage = parent,
                Tos = parent.to,
                CCs = parent.cc,
                BCCs = parent.bcc,
                Id = parent.uid,
                Attachments = new List<IAttachmentInfo>()
            };

            // A To list that is empty, or whose single entry has no email address, counts as
            // having no recipients and Tos is set to null. Any exception while inspecting the list
            // also leaves Tos null. Example: to = [ { Email = "" } ] gives Tos = null.
            try
            {
                if (parent?.to?.Count == 0 || (parent?.to?.Count == 1 && string.IsNullOrEmpty(parent?.to?.First()?.Email)))
                {
                    data.Tos = null;
                }
            }
            catch (Exception)
            {
                data.Tos = null;
            }

            data.ComposeOption = option;
            // Reply and ReplyAll never carry the parent's attachments. Every other option,
            // including New and Draft, loads them.
            switch (option)
            {
                case ComposeMailOption.Reply:
                case ComposeMailOption.ReplyAll:
                    break;
                default:
                    // The argument is always true at this point, because a null parent already
                    // returned at the top of the method.
                    data.LoadParentAttachments(parent != null);
                    break;
            }

            // For drafts the parent's uid is kept as DraftUid as well as Id. Csid is filled only
            // when the parent is a JwsMessageData and is null otherwise.
            if (option == ComposeMailOption.Draft)
            {
                data.DraftUid = parent.uid;
                data.Csid = (parent as JwsMessageData)?.csid;
            }

            // LoadParentBody is async void, so data is usually returned before its MessageBody is
            // filled, and any editor launch happens after this method has already returned.
            if (loadParentBody)
            {
                LoadParentBody(parent, data, launchEditor, forceAllowImagesAndLinks);
            }

            return data;
        }

        #endregion Utility method

        /// <summary>
        /// Delivers the header text for uid only through callback and never by return value. With
        /// the JWS API it delegates to JwsSupport. Otherwise it sends a web request and passes the
        /// response, or an error resource string, through TrimFullHeaders.
        /// </summary>
        public void GetFullMailHeader(string uid, Action<string> callback)
        {
            // Every outcome, including every error, is reported only through callback, so a null
            // callback is rejected before any request starts.
            if (callback == null)
            {
                throw new ArgumentNullException($"callback CANNOT be NULL");
            }

            try
            {
                // On the JWS path the callback goes to JwsSupport unchanged and none of the
                // trimming or error handling below applies.
                if (JwsSupport.UseJwsApi())
                {
                    JwsSupport.Instance.GetMessageHeader(uid, null, null, callback, null);
                    return;
                }

                // The query carries the fixed scope DWEB and the uid. NeadsMainThread is cleared
                // on the request object that GetAsynchronous returns.
                WebRequestor.Instance.GetAsynchronous(mailViewSourceBaseUrl,
                $"scope={"DWEB"}&uid={uid}",
                new WebRequestDataReader((response, state) =>
                {
                    // A null response leaves result empty, and an empty or whitespace result is
                    // handled by the error branch below.
                    string result = string.Empty;
                    if (response != null)
                    {
                        result = response.GetString();
                    }

                    string cbResult = string.Empty;
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        cbResult = result;
                    }
                    else
                    {
                        //Bad StatusCode, but use the default error. Reveal information about the problem for logging purposes.
                        cbResult = QuavaVex.Properties.Resources.FullMailHeaderGetError;
                        // These defaults are logged when the reader receives no request state, so
                        // the log line still shows a status.
                        string statusAsString = "UNKNOWN";
                        int statusAsInt = -1;
                        if (state != null)
                        {
                            statusAsString = state.StatusCode.ToString();
                            statusAsInt = (int)state.StatusCode;
                        }
                        logger.Error("Error getting full header for uid {0}. Status Code: {1} ({2})", uid, statusAsString, statusAsInt);
                    }

                    if (callback != null)
                    {
                        // Both real header text and the error resource string pass through
                        // TrimFullHeaders before the callback sees them.
                        callback(TrimFullHeaders(cbResult));
                    }
                    return true;
                }
                ), true).NeadsMainThread = false;
            }
            catch (Exception ex)
            {
                // Exceptions thrown while starting the request are logged and reported as the same
                // FullMailHeaderGetError string, without trimming.
                logger.Error(ex, "Error getting full header for uid {0}", uid);

                if (callback != null)
                {
                    callback(QuavaVex.Properties.Resources.FullMailHeaderGetError);
                }
            }
        }

        /// <summary>
        /// True when WindowManager has a window registered under either the MailBoxV2 or the
        /// MailBox view name.
        /// </summary>
        private bool HasMailboxWindow()
        {
            return QuavaVex.Util.WindowManager.Instance.HasWindowByName("QuavaVex.Views.MailBoxV2") || 
                QuavaVex.Util.WindowManager.Instance.HasWindowByName("QuavaVex.Views.MailBox");
        }

        /// <summary>
        /// A screen name without "@" gets DefaultSenderEmailDomain appended, and one that already
        /// contains "@" is returned unchanged. For a null screen name the null-conditional gives
        /// null, which is not equal to false, so null is returned. Example: "user" becomes "user"
        /// followed by the domain.
        /// </summary>
        public static string GetActiveUserEmailAddress()
        {
            string address = UserAccount.ActiveScreenname;
            if (address?.Contains("@") == false)
            {
                address += DefaultSenderEmailDomain;
            }
            return address;
        }

        /// <summary>
        /// The old source is cancelled and disposed before it is replaced, so holders of the old
        /// token see cancellation while later work gets a fresh, uncancelled token.
        /// </summary>
        public void ResetSignOutCancellation()
        {
            if (signOutCancellation != null)
            {
                signOutCancellation.Cancel(true);
                signOutCancellation.Dispose();
            }
            signOutCancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Only signedOut and signedInComplete are handled, and any other change value is ignored.
        /// Sign-out tears down per-user state, and sign-in completion rebuilds it.
        /// </summary>
        public void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            var change = e.Change;
            if (change == UserAccount.UserChange.signedOut)
            {
                // The queue is given the screen name that is signing out, while sign-in later
                // passes null to the same call.
                _requestQueue.UserSignout(UserAccount.ActiveScreenname);
                // The token is cancelled here but not replaced. A new CancellationTokenSource is
                // created only on signedInComplete through ResetSignOutCancellation.
                signOutCancellation.Cancel(true);
                _accountMigratedToOath = false;
                AutoSaveOnHostInterval = 0;
                _aimPhoneBeaconFired = false;
                _inboxRefreshStarted = false;
                MailSettings.Instance.BlockedWordsSubjectId = string.Empty;
                MailSettings.Instance.BlockedWords = string.Empty;
                MailSettings.Instance.BlockedWordsBodyId = string.Empty;
                MailSettings.Instance.MailFiltersList.Clear();
                MailSettings.Instance.MailMessageFiltersList.Clear();
                MailSettings.Instance.ClearBlockedEmailAddresses();
                EmailSearchHistory.Clear();
                _xobnificationTimer?.Stop();
                _alvavikGroupUpdateTimer?.Stop();
                KillRefreshTimer();
                // -1 marks the count as unknown after sign-out. The change is raised explicitly so
                // bindings drop the previous user's count.
                NewEmailCount = -1L;
                OnPropertyChanged(() => NewEmailCount);
            }
            else if (change == UserAccount.UserChange.signedInComplete)
            {
                // Refresh bookkeeping is reset before AdjustTimerRestriction runs, so the
                // restriction is computed from a refresh count of -1 and one event per update.
                ResetEventsPerUpdate();
                _refreshCount = -1L;
                _timerEventsPerUpdate = 1;
                AdjustTimerRestriction(DateTime.Now);
                _requestQueue.UserSignout(null);
                // The two typeahead locks are always taken in this order, and other code that
                // holds both must use the same order to avoid deadlock. Both lists are cleared and
                // the count published only when the email typeahead list has entries.
                lock (AddressBookEmailTypeaheads)
                {
                    lock (AddressBookTypeaheads)
                    {
                        if (AddressBookEmailTypeaheads.Any())
                        {
                            AddressBookEmailTypeaheads.Clear();
                            AddressBookTypeaheads.Clear();
                            GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Publish(AddressBookTypeaheads.Count());
                        }
                    }
                }
                MailSettings.Instance.ClearFilterData();
                // Override folder counts are cleared only when the JWS API is off.
                if (!JwsSupport.UseJwsApi())
                {
                    MailFolder.ClearOverrideCounts();
                }
                // The fresh token is in place, and a full folder list is flagged as needed, before
                // settings prefetch and the refresh timer start work for the new session.
                ResetSignOutCancellation();
                _needsFullFolderList = true;
                MailSettings.Instance.PrefetchSettingsData();
                RestartRefreshTimer();
            }
        }

        /// <summary>
        /// When AlwaysUseDBIsOn, rows go to the database-backed cache. Otherwise they are merged
        /// into the Inbox collection in memory.
        /// </summary>
        public bool loadEmailList(StreamOrString emailListJson, WebRequestState state)
        {
            if (AlwaysUseDBIsOn())
            {
                return ReadEmailListStreamToCache(emailListJson, state);
            }
            return ReadEmailListStream(emailListJson, state, EmailCollections.Inbox);
        }

        /// <summary>
        /// On the database path the cache reader gets the flags true, true, false. Otherwise the
        /// stream is not read at all, a full reload is requested through _fallBackToGetMessageList,
        /// and the method returns true.
        /// </summary>
        public bool loadEmailListClearCache(StreamOrString emailListJson, WebRequestState state)
        {
            if (AlwaysUseDBIsOn())
            {
                return ReadEmailListStreamToCache(emailListJson, state, true, true, false);
            }
            _fallBackToGetMessageList(true, state, "loadEmailListClearCache called to force the folder reload.");
            return true;
        }

        /// <summary>
        /// The raw text is always returned through response. A blank response gives a null
        /// responseParam. Success needs both a deserialized first element and its IsSuccess flag.
        /// </summary>
        private bool ReadSaveDraftResponse(StreamOrString stream, out SaveMessageResponse responseParam, out string response)
        {
            response = stream.GetString();
            if (string.IsNullOrWhiteSpace(response))
            {
                responseParam = null;
            }
            else
            {
                responseParam = _serializer.SafeDeserializeFirstOfList<SaveMessageResponse>(response);
            }
            return responseParam != null && responseParam.IsSuccess;
        }

        /// <summary>
        /// Uses the same pattern as the save-draft reader, applied to SendMessageResponse.
        /// </summary>
        private bool ReadSendMessageResponse(StreamOrString stream, out SendMessageResponse responseParam, out string response, string folderToRefresh = null)
        {
            response = stream.GetString();
            if (string.IsNullOrWhiteSpace(response))
            {
                responseParam = null;
            }
            else
            {
                responseParam = _serializer.SafeDeserializeFirstOfList<SendMessageResponse>(response);
            }
            return responseParam != null && responseParam.IsSuccess;
        }

        /// <summary>
        /// Unlike the draft and send readers, there is no blank check, so even an empty string goes
        /// straight to SafeDeserializeFirstOfList.
        /// </summary>
        private bool ReadFolderActionResponse(StreamOrString stream, out string response, out FolderActionResponse data)
        {
            response = stream.GetString();
            data = _serializer.SafeDeserializeFirstOfList<FolderActionResponse>(response);
            return data != null && data.IsSuccess;
        }

        /// <summary>
        /// Success requires a deserialized MessageActionResponse whose IsSuccess is set. The raw
        /// string is returned either way.
        /// </summary>
        private bool ReadMessageActionResponse(StreamOrString stream, out string response, out MessageActionResponse responseParam)
        {
            response = stream.GetString();
            responseParam = _serializer.SafeDeserializeFirstOfList<MessageActionResponse>(response);
            return responseParam != null && responseParam.IsSuccess;
        }

        /// <summary>
        /// Only the first AutoCompleteResponse is used, and its ListString is scanned. A supplied
        /// contactList is cleared and refilled in place with capture group 1 of each match,
        /// skipping duplicates. The method returns true whether or not anything was parsed.
        /// </summary>
        private bool ReadAutoCompleteContacts(StreamOrString contactListJson, IList<string> contactList)
        {
            var responses = _serializer.SafeDeserializeList<AutoCompleteResponse>(contactListJson.GetString());
            if (responses != null)
            {
                var first = responses.FirstOrDefault();
                if (first != null)
                {
                    if (contactList != null)
                    {
                        contactList.Clear();
                    }
                    else
                    {
                        contactList = new List<string>();
                    }

                    if (first.ListString != null)
                    {
                        foreach (Match match in Regex.Matches(first.ListString, ""))
                        {
                            if (!contactList.Contains(match.Groups[1].Value))
                            {
                                contactList.Add(match.Groups[1].Value);
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the number of locally stored rows for the folder's Id with its
        /// TotalMessageCount. A shortfall logs a diagnostic, deletes the FolderIsLoaded pref and
        /// returns false. Example: TotalMessageCount 120 with 95 rows deletes the pref and returns
        /// false. An unknown folder, or one with no Id, returns true without any check.
        /// </summary>
        private bool ClearTheLoadedFlagIftheCountDoesNotMatch(string folder)
        {
            bool countMatches = true;
            Database database = Database.Instance;
            MailFolderBase folderObj = null;
            // The lock covers only the nested folder lookup and is released before the database is
            // opened.
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                folderObj = AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(m => m.Path == folder);
            }

            if (folderObj != null && !string.IsNullOrEmpty(folderObj.Id))
            {
                using (var userContext = database.OpenUserContext(UserAccount.ActiveScreenname, true))
                {
                    if (userContext != null)
                    {
                        var rows = userContext.GetTable<IMailInfo>().Where(row => row.FolderId == folderObj.Id);
                        // Count() runs the query against the user context, and it runs again when
                        // the diagnostic values are built.
                        if (rows == null || rows.Count() < folderObj.TotalMessageCount)
                        {
                            Metrics.Instance.TrackDiagnostic("Email_Recovery_Mailbox_Missing_Data", new Dictionary<string, string>
                            {
                                { "c_int1", folderObj.TotalMessageCount.ToString() },
                                { "c_int2", (rows != null ? rows.Count() : 0).ToString() }
                            });
                            PrefCache.Instance.DeletePref(FolderIsLoaded + folder, false);
                            countMatches = false;
                        }
                    }
                }
            }
            return countMatches;
        }

        /// <summary>
        /// Writes only when the active account is signed in, always as a sync-messages atag. It
        /// returns whether the write was attempted.
        /// </summary>
        public bool UpdateAtagPrefForFolder(string folder, string atag)
        {
            bool updated = false;
            if (UserAccount.Active.IsSignedIn)
            {
                UpdateAtagPref(folder, atag, true, false);
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// A null or empty atag changes nothing and still returns true.
        /// </summary>
        public bool UpdateAtagPref(string folder, string atag, bool isAtagForSyncMessages, bool doCommit = true)
        {
            if (string.IsNullOrEmpty(atag))
            {
                return true;
            }

            // While SHARED_ATAG reads as its empty default, the first value stored under
            // AtagPrefix is moved into it. The per-folder atag and validation-time prefs are then
            // deleted, so later reads use only the shared key.
            if ("" == PrefCache.Instance.GetPref(SHARED_ATAG, "", false))
            {
                object oldAtag = PrefCache.Instance.GetPrefs(new string[] { AtagPrefix }).FirstOrDefault();
                if (oldAtag != null)
                {
                    PrefCache.Instance.SetPref(SHARED_ATAG, oldAtag.ToString(), false);
                    PrefCache.Instance.DeleteUserPrefs(new string[] { AtagPrefix, "EMAIL.validationTime." });
                }
            }

            // A sync atag always overwrites SHARED_ATAG unless it is whitespace. A non-sync call
            // marks the folder as loaded and fills SHARED_ATAG only while it is still empty.
            if (isAtagForSyncMessages)
            {
                if (!string.IsNullOrWhiteSpace(atag))
                {
                    PrefCache.Instance.SetPref(SHARED_ATAG, atag, false);
                }
            }
            else
            {
                PrefCache.Instance.SetPref(FolderIsLoaded + folder, true, false);
                if (!string.IsNullOrEmpty(atag) && "" == PrefCache.Instance.GetPref(SHARED_ATAG, "", false))
                {
                    PrefCache.Instance.SetPref(SHARED_ATAG, atag, false);
                }
            }
            return true;
        }

        /// <summary>
        /// Only when the JWS API is off, the folder's loaded marker and its cached rows are removed
        /// together, so the marker can no longer claim data that has been deleted.
        /// </summary>
        private void ResetCachedMessages(string folder)
        {
            if (!JwsSupport.UseJwsApi())
            {
                PrefCache.Instance.DeletePref(FolderIsLoaded + folder, false);
                Database.Instance.WithUserContext(userContext =>
                {
                    EmailRow.RemoveCachedEmilRowsInFolder(folder, userContext);
                }, (System.Data.Linq.DataContext)null, (string)null);
            }
        }

        /// <summary>
        /// The folder is logged only when the context is a GetMessagesRequest, but the full reload
        /// is requested for any context.
        /// </summary>
        private void ReRequestHeaderList(WebRequestState state)
        {
            var request = state.Context as GetMessagesRequest;
            if (request != null)
            {
                _logger.Debug("ReRequestHeaderList - requesting the full mail header list for: {0}", request.Folder);
            }
            _fallBackToGetMessageList(true, state, "ReRequestHeaderList called to force reload the folder.");
        }

        /// <summary>
        /// Each step runs in order inside one try block, so an exception is logged and skips the
        /// remaining steps instead of reaching the caller.
        /// </summary>
        public void CloseUser()
        {
            try
            {
                DropPendingMailRequests();
                lastRequestedFolderName = "";
                ClearSearchResults();
                CurrentFolderDataList.Clear();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while performing CloseUser.");
            }
        }

        /// <summary>
        /// Database-backed reader. It returns false under the JWS API or on a server error, and
        /// true otherwise, including when rows for another user are discarded. The profiler label
        /// is the same as in ReadEmailListStream.
        /// </summary>
        private bool ReadEmailListStreamToOld(StreamOrString emailListJson, WebRequestState state)
        {
            if (JwsSupport.UseJwsApi())
            {
                return false;
            }

            if (!state.IsIntendedForCurrentUser)
            {
                _logger.Warn("ReadEmailListStreamToOld - Current User: {0}, but rows received for User: {1}.  Discarding these rows.", UserAccount.ActiveScreenname, state.UserName);
                return true;
            }

            using (new Profiler("EmailModel.ReadEmailListStream"))
            {
                var requestMore = state.Context as GetMessagesRequest;
                string json = emailListJson.GetString();
                _logger.Debug("ReadEmailListStreamToOld SyncMessages on folder at {0}", DateTime.Now.ToLongTimeString());
                var mailRowsInfo = _serializer.SafeDeserializeFirstOfList<MailRows>(json);
                if (mailRowsInfo != null)
                {
                    // A failed response that carries an errCode always triggers a full reload
                    // here, whatever LastRequestWasSync says. The reload runs on the UI dispatcher
                    // when an Application exists and on the calling thread otherwise.
                    if (!mailRowsInfo.isSuccess && mailRowsInfo.errCode != null)
                    {
                        if (Application.Current != null)
                        {
                            Application.Current.Dispatcher.Invoke(() => ReRequestHeaderList(state));
                        }
                        else
                        {
                            ReRequestHeaderList(state);
                        }
                        return false;
                    }

                    _logger.Info("ReadEmailListStreamToOld JAS request was: {0}, Added {1}, Deleted {2}", state.RetryUrl,
                        mailRowsInfo.rows != null ? mailRowsInfo.rows.Count : 0,
                        mailRowsInfo.deletedMessageIds != null ? mailRowsInfo.deletedMessageIds.Count : 0);

                    // Without a GetMessagesRequest context, the parsed response is ignored and the
                    // method still returns true.
                    if (requestMore != null)
                    {
                        // Contctx is overwritten from every response and cleared when more is
                        // false, which is what stops the paging below.
                        requestMore.Contctx = mailRowsInfo.contctx;
                        if (mailRowsInfo.atag != null)
                        {
                            requestMore.ReceivedAtag = mailRowsInfo.atag;
                        }

                        if (mailRowsInfo.deletedMessageIds != null && mailRowsInfo.deletedMessageIds.Count > 0)
                        {
                            RemoveDeletedItems(mailRowsInfo.deletedMessageIds);
                        }

                        if (!mailRowsInfo.more)
                        {
                            requestMore.Contctx = null;
                        }

                        // The next page is requested before this page's rows are written, so
                        // fetching the next page and handling this one can overlap.
                        if (requestMore.Contctx != null)
                        {
                            ContinueEmailRequest(requestMore, false, null);
                        }

                        // Because && binds tighter than ||, this runs when there are rows or when
                        // HasDeletedMessages is set, even if rows is null.
                        if (mailRowsInfo.rows != null && mailRowsInfo.rows.Count > 0 || mailRowsInfo.HasDeletedMessages)
                        {
                            var rows = new List<EmailRow>();
                            // Each row is an object array wrapped with the most recent atag on the
                            // request.
                            foreach (object[] row in mailRowsInfo.rows ?? new List<object>())
                            {
                                rows.Add(new EmailRow(row, requestMore.ReceivedAtag));
                            }

                            if (Application.Current != null)
                            {
                                // Dispatcher.Invoke is synchronous, so this reader blocks until
                                // the database sync and any merge have finished on the UI thread.
                                Application.Current.Dispatcher.Invoke(() => EndOfSyncThroughDb(rows, mailRowsInfo, requestMore));
                            }
                            else
                            {
                                EndOfSyncThroughDb(rows, mailRowsInfo, requestMore);
                            }
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Writes the page to the database first. On the final page it merges into the mailbox when
        /// the folder is current (case-insensitive comparison) and stores the atag. It refreshes
        /// remote folder counts when anything was added or deleted, and refreshes the current
        /// folder when the synced folder is a different one.
        /// </summary>
        private void EndOfSyncThroughDb(List<EmailRow> rows, MailRows mailRowsInfo, GetMessagesRequest requestMore)
        {
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            SyncToDb(rows, null);
            if (!mailRowsInfo.more && string.Compare(CurrentFolder, requestMore.Folder, true) == 0)
            {
                MergeDbToMailbox(requestMore, true);
            }

            if (!mailRowsInfo.more)
            {
                UpdateAtagPrefForFolder(requestMore.Folder, requestMore.ReceivedAtag);
            }

            // By operator precedence this is: deleted ids present, or rows count above zero.
            if (mailRowsInfo.deletedMessageIds != null && mailRowsInfo.deletedMessageIds.Count > 0 || mailRowsInfo.rows.Count > 0)
            {
                RequestRemoteMailFolders(true, null);
            }
            else
            {
                _logger.Error("Not refreshing mail count. Rows Count: {0}", mailRowsInfo.rows.Count);
            }

            if (string.Compare(CurrentFolder, requestMore.Folder, true) != 0)
            {
                CurrentFolderRefresh();
            }
        }

        /// <summary>
        /// In-memory reader. For the Inbox collection, rows for any folder other than CurrentFolder
        /// are discarded, both here and again on the dispatcher, because the user may switch
        /// folders while the page waits for the UI thread. It returns false under the JWS API or on
        /// a server error.
        /// </summary>
        private bool ReadEmailListStream(StreamOrString emailListJson, WebRequestState state, EmailCollections emailListIndex)
        {
            if (JwsSupport.UseJwsApi())
            {
                return false;
            }

            if (!state.IsIntendedForCurrentUser)
            {
                _logger.Warn("ReadEmailListStream - Current User: {0}, but rows received for User: {1}.  Discarding these rows.", UserAccount.ActiveScreenname, state.UserName);
                return true;
            }

            using (var profiler = new Profiler("EmailModel.ReadEmailListStream"))
            {
                var requestMore = state.Context as GetMessagesRequest;
                string json = emailListJson.GetString();
                // The folder name is logged only with the -LogUserData- feature flag or on the
                // alpha release channel.
                if (FeatureFlags.Instance.HasFeatureFlag("-LogUserData-") || "alpha" == UpdateHandler.ReleaseChannel)
                {
                    if (requestMore != null)
                    {
                        _logger.Debug("JAS GetMesages or SyncMessages on folder {0}", requestMore.Folder);
                    }
                }
                else
                {
                    _logger.Debug("JAS GetMesages or SyncMessages on folder");
                }

                var mailRowsInfo = _serializer.SafeDeserializeFirstOfList<MailRows>(json);
                if (mailRowsInfo != null)
                {
                    // This folder check uses case-sensitive string inequality, unlike the
                    // case-insensitive comparison in EndOfSyncThroughDb.
                    if (requestMore != null && emailListIndex == EmailCollections.Inbox && requestMore.Folder != CurrentFolder)
                    {
                        _logger.Warn("ReadEmailListStream - rows received for non-current folder.  Discarding these rows.");
                        return true;
                    }

                    if (!mailRowsInfo.isSuccess && mailRowsInfo.errCode != null)
                    {
                        // Only a failed sync request is reloaded in full. A failed non-sync
                        // request just returns false.
                        if (requestMore != null && requestMore.LastRequestWasSync)
                        {
                            if (Application.Current != null)
                            {
                                Application.Current.Dispatcher.Invoke(() => ReRequestHeaderList(state));
                            }
                            else
                            {
                                ReRequestHeaderList(state);
                            }
                        }
                        return false;
                    }

                    _logger.Info("ReadEmailListStream JAS request was: {0}, Added {1}, Deleted {2}", state.RetryUrl,
                        mailRowsInfo.rows != null ? mailRowsInfo.rows.Count : 0,
                        mailRowsInfo.deletedMessageIds != null ? mailRowsInfo.deletedMessageIds.Count : 0);

                    if (requestMore != null)
                    {
                        requestMore.Contctx = mailRowsInfo.contctx;
                        if (mailRowsInfo.atag != null)
                        {
                            requestMore.ReceivedAtag = mailRowsInfo.atag;
                        }

                        if (mailRowsInfo.deletedMessageIds != null && mailRowsInfo.deletedMessageIds.Count > 0)
                        {
                            RemoveDeletedItems(mailRowsInfo.deletedMessageIds);
                        }

                        if (!mailRowsInfo.more)
                        {
                            requestMore.Contctx = null;
                        }

                        var rows = new List<EmailRow>();
                        if (mailRowsInfo.rows != null)
                        {
                            foreach (object[] row in mailRowsInfo.rows)
                            {
                                rows.Add(new EmailRow(row, requestMore.ReceivedAtag));
                            }

                            // The next page is requested only when this response carried rows,
                            // before this page reaches UpdateEmailList.
                            if (requestMore.Contctx != null)
                            {
                                ContinueEmailRequest(requestMore, true, null);
                            }

                            profiler.Message = string.Format("to process {0} records", mailRowsInfo.rows.Count);
                        }

                        if (Application.Current != null)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (emailListIndex == EmailCollections.Inbox && requestMore.Folder != CurrentFolder)
                                {
                                    _logger.Warn("ReadEmailListStream - right before UpdateEmailList received for non-current folder.  Discarding these rows.");
                                    return;
                                }

                                // On this path the final-page flag is !more. The non-dispatcher
                                // branch below uses Contctx == null instead, which is also true
                                // when the server sends more with no contctx.
                                bool updated = UpdateEmailList(rows, requestMore, emailListIndex, !mailRowsInfo.more, requestMore.LastRequestWasSync);
                                if (!mailRowsInfo.more)
                                {
                                    if (!mailRowsInfo.more && updated)
                                    {
                                        // The atag is stored only after the final page, and only
                                        // when UpdateEmailList reports that the list was updated.
                                        UpdateAtagPrefForFolder(requestMore.Folder, requestMore.ReceivedAtag);
                                    }
                                    _logger.Info("MailBox list loaded or updated.");
                                }
                            });
                        }
                        else
                        {
                            bool updated = UpdateEmailList(rows, requestMore, emailListIndex, requestMore.Contctx == null, requestMore.LastRequestWasSync);
                            if (requestMore.Contctx == null)
                            {
                                if (!mailRowsInfo.more && updated)
                                {
                                    UpdateAtagPrefForFolder(requestMore.Folder, requestMore.ReceivedAtag);
                                }
                                _logger.Info("MailBox list loaded or updated.");
                            }
                        }
                    }

                    if (mailRowsInfo.rows != null)
                    {
                        profiler.Message = string.Format("{0} records saved to DB and notified", mailRowsInfo.rows.Count);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Each deleted id is looked up by uid with SingleOrDefault, which throws if two rows share
        /// a uid. Rows not saved locally are deleted. Locally saved rows are kept but detached by
        /// clearing Folder and FolderId. Everything is submitted once at the end, and a null
        /// context does nothing.
        /// </summary>
        private void RemoveDeletedItems(List<string> deletedMessageIds, System.Data.Linq.DataContext userContext)
        {
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            if (userContext != null)
            {
                Database database = Database.Instance;
                var table = database.GetTable<EmailRow>(userContext);
                foreach (string id in deletedMessageIds)
                {
                    EmailRow row = table.Where(x => x.uid == id).SingleOrDefault();
                    if (row != null)
                    {
                        if (EmailLocalFolders.IsSavedLocal(row.uid, userContext) == false)
                        {
                            table.DeleteOnSubmit(row);
                        }
                        else if (!string.IsNullOrEmpty(row.Folder))
                        {
                            row.Folder = string.Empty;
                            row.FolderId = "";
                        }
                    }
                }
                database.Submit(userContext, false, false);
            }
        }

        /// <summary>
        /// Runs only with a non-blank active screen name, whose user context is opened for the
        /// deletion.
        /// </summary>
        private void RemoveDeletedItems(List<string> deletedMessageIds)
        {
            if (!string.IsNullOrWhiteSpace(UserAccount.ActiveScreenname))
            {
                Database.Instance.WithUserContext(userContext =>
                {
                    RemoveDeletedItems(deletedMessageIds, userContext);
                }, UserAccount.ActiveScreenname);
            }
        }

        /// <summary>
        /// Reconciles dest with source in one pass, assuming both are ordered by descending uid
        /// under string.CompareTo, a culture-sensitive comparison. Items in dest that source has
        /// passed are removed, missing items are inserted, and matching items are replaced only
        /// when their state changed. Example: dest [C,B,A] and source [C,A] remove B, with one
        /// change counted.
        /// </summary>
        private void MergeIntoDatabindingObject(ObservableCollection<EmailRow> dest, IQueryable<EmailRow> source)
        {
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            int index = 0;
            IEnumerator<EmailRow> enumerator = source.GetEnumerator();
            int changes = 0;
            int initialCount = dest.Count;
            bool hasMore = enumerator.MoveNext();
            while (hasMore)
            {
                if (dest.Count > index)
                {
                    int compare = dest[index].uid.CompareTo(enumerator.Current.uid);
                    if (compare > 0)
                    {
                        dest.RemoveAt(index);
                        changes++;
                    }
                    else if (compare == 0)
                    {
                        if (dest[index].IsStateChanged(enumerator.Current))
                        {
                            dest[index] = enumerator.Current;
                        }
                        index++;
                        hasMore = enumerator.MoveNext();
                    }
                    else
                    {
                        dest.Insert(index++, enumerator.Current);
                        changes++;
                        hasMore = enumerator.MoveNext();
                    }
                }
                else
                {
                    dest.Add(enumerator.Current);
                    index++;
                    changes++;
                    hasMore = enumerator.MoveNext();
                }
            }

            // Items left after source is exhausted are absent from it and are removed, but these
            // removals are not added to changes.
            while (index < dest.Count)
            {
                dest.RemoveAt(index);
            }

            _logger.Info(string.Format("Changes synced from JAS.  Initial count in the ObservableCollection: {0}  Final count: {1}  Number inserted or deleted: {2}", initialCount, dest.Count, changes));
        }
    }
}
