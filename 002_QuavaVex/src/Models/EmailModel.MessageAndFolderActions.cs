using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jas.Parameters.AddressBook;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        private const double AlvavikPollMs = 2000;
        private const int AlvavikPollTries = 30;

        #region Message actions

        public void DeleteMessages(string folder, IEnumerable<string> uids, bool updateCurrentFolder)
        {
            var ids = uids?.ToList() ?? new List<string>();
            if (!ids.Any())
            {
                return;
            }

            if (JwsSupport.UseJwsApi())
            {
                var folderId = EmailFolderPathToId(folder);
                if (updateCurrentFolder)
                {
                    RemoveEmailsFromCurrentFolder(ids, folderId);
                }
                JwsSupport.Instance.DeleteMessages(folderId, ids);
            }
            else if (FolderIsLocal(folder))
            {
                EmailLocalFolders.DeleteMessages(updateCurrentFolder && CurrentFolder == folder ? CurrentFolderDataList : null, folder, ids);
            }
            else
            {
                BulkMessageActionWrapper(ids, batchedIds => MakeMessageActionRequest(MessageActionRequest.MessageActionType.Delete, folder, null, batchedIds));
            }
        }

        public void ReportSpam(string folder, IEnumerable<string> uids)
        {
            MoveOnHost(folder, JwsSupport.UseJwsApi() ? JwsSupport.Instance.SPAM_FOLDER : null, uids, MessageActionRequest.MessageActionType.ReportSpam, null);
        }

        public void ReportNotSpam(string folder, IEnumerable<string> uids)
        {
            MoveOnHost(folder, JwsSupport.UseJwsApi() ? JwsSupport.Instance.INBOX_FOLDER : MailFolderType.Inbox.GetJasType(), uids, MessageActionRequest.MessageActionType.Move, null);
        }

        public void MoveMessagesOnHost(string destinationPath, string sourceFolder, IEnumerable<string> uids, Action<bool> callback)
        {
            MoveOnHost(sourceFolder, JwsSupport.UseJwsApi() ? EmailFolderPathToId(destinationPath) : destinationPath, uids, MessageActionRequest.MessageActionType.Move, callback);
        }

        /// <summary>
        /// Moves (or, for ReportSpam, reports) messages on the server: through JWS with folder ids, through JAS with folder paths.
        /// </summary>
        private void MoveOnHost(string sourceFolder, string destination, IEnumerable<string> uids, MessageActionRequest.MessageActionType action, Action<bool> callback)
        {
            var ids = uids?.ToList() ?? new List<string>();
            if (JwsSupport.UseJwsApi())
            {
                var sourceId = EmailFolderPathToId(sourceFolder);
                var canMove = ids.Any() && !string.IsNullOrEmpty(sourceId) && !string.IsNullOrEmpty(destination);
                if (canMove)
                {
                    RemoveEmailsFromCurrentFolder(ids, sourceId);
                    JwsSupport.Instance.MoveMessages(sourceId, destination, ids, jsonCallback: (json, state) =>
                    {
                        callback?.Invoke(!state.IsErrored());
                        return true;
                    });
                    return;
                }
                callback?.Invoke(false);
                return;
            }

            BulkMessageActionWrapper(ids, batchedIds =>
            {
                if (sourceFolder == CurrentFolder)
                {
                    RemoveEmailsFromCurrentFolder(batchedIds, sourceFolder);
                }
                return MakeMessageActionRequest(action, sourceFolder, destination, batchedIds);
            }, callback);
        }

        public void MarkMessagesAsSeen(MailFolderBase folder, params IMailInfo[] messages)
        {
            MarkMessages(folder, messages, true);
        }

        public void MarkMessagesAsUnseen(MailFolderBase folder, params IMailInfo[] messages)
        {
            MarkMessages(folder, messages, false);
        }

        private void MarkMessages(MailFolderBase folder, IMailInfo[] messages, bool seen)
        {
            if (folder == null || messages == null || !messages.Any())
            {
                return;
            }

            if (JwsSupport.UseJwsApi())
            {
                if (seen)
                {
                    JwsSupport.Instance.MarkMessagesAsSeen(folder, messages);
                }
                else
                {
                    JwsSupport.Instance.MarkMessagesAsUnseen(folder, messages);
                }
                return;
            }

            var action = seen ? MessageActionRequest.MessageActionType.Seen : MessageActionRequest.MessageActionType.Unseen;
            BulkMessageActionWrapper(messages.Where(m => m != null).Select(m => m.uid), batchedIds => MakeMessageActionRequest(action, folder.Path, null, batchedIds));
        }

        private static MessageActionRequest MakeMessageActionRequest(MessageActionRequest.MessageActionType action, string folder, string destination, IEnumerable<string> uids)
        {
            var request = new MessageActionRequest
            {
                MessageAction = action,
                Folder = folder,
                DestinationFolder = destination,
                IsSpam = MessageActionRequest.MessageActionType.ReportSpam == action,
            };
            request.AddUids(folder, uids);
            return request;
        }

        /// <summary>
        /// Sends a JAS MessageAction per batch of at most MaxMessagesPerJasMessageAction uids, and updates the cache when a batch succeeds.
        /// The callback hears the result of the last batch.
        /// </summary>
        private void BulkMessageActionWrapper(IEnumerable<string> uids, Func<IEnumerable<string>, MessageActionRequest> makeRequest, Action<bool> callback = null)
        {
            var ids = uids?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList() ?? new List<string>();
            if (!ids.Any())
            {
                callback?.Invoke(false);
                return;
            }

            for (int start = 0; start < ids.Count; start += MaxMessagesPerJasMessageAction)
            {
                var batch = ids.Skip(start).Take(MaxMessagesPerJasMessageAction).ToList();
                var isLast = start + MaxMessagesPerJasMessageAction >= ids.Count;
                var request = makeRequest(batch);
                JasRequest(request.ToJson(), string.Empty, new WebRequestDataReader((stream, state) =>
                {
                    bool success = ReadMessageActionResponse(stream, out _, out _);
                    if (success)
                    {
                        UpdateDBOnSuccessfullAction(request.ActionParam, request.Folder, request.DestinationFolder, batch);
                    }
                    else
                    {
                        _logger.Error("BulkMessageActionWrapper - {0} failed for {1} messages.", request.ActionParam, batch.Count);
                    }
                    if (isLast)
                    {
                        callback?.Invoke(success);
                    }
                    return success;
                }));
            }
        }

        private void RemoveEmailsFromCurrentFolder(IEnumerable<string> uids, string folder)
        {
            var ids = uids?.ToList();
            if (ids == null || !ids.Any())
            {
                return;
            }

            if (JwsSupport.UseJwsApi())
            {
                JwsSupport.Instance.MessageCache?.RemoveFromFolder(folder, ids);
            }
            else
            {
                CurrentFolderDataList?.Remove(ids);
            }
        }

        private bool SendDraftComplete(string[] uids, out string error)
        {
            error = string.Empty;
            var drafts = JwsSupport.Instance.MessageCache?.GetFolder(JwsSupport.Instance.DRAFTS_FOLDER)?.Values.Where(m => uids.Contains(m.uid)).ToList();
            if (drafts == null || !drafts.Any())
            {
                error = Resources.ErrorSendMailMissingData;
                return false;
            }

            // each send answers on its own; the result is true only when every draft went out
            int unanswered = drafts.Count;
            bool allSent = true;
            var answered = new TaskCompletionSource<bool>();
            SendDrafts(drafts, null, sent =>
            {
                allSent &= sent;
                if (0 == Interlocked.Decrement(ref unanswered))
                {
                    answered.TrySetResult(allSent);
                }
            }).Wait();

            if (!answered.Task.Result)
            {
                error = Resources.MailErrorSendMail;
                return false;
            }
            return true;
        }

        private void ShowErrorMessage(Task failedTask)
        {
            var exception = failedTask?.Exception?.GetBaseException();
            _logger.Error(exception, "Sending drafts failed");
            DialogHandler.ShowMessage(Resources.Error, exception?.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion Message actions

        #region Folders

        public string EmailFolderPathToId(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return GetJwsFolderId(folderPath);
            }

            string folderId;
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                folderId = AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Path == folderPath)?.Id;
            }
            return string.IsNullOrEmpty(folderId) ? GetJwsFolderId(folderPath) : folderId;
        }

        /// <summary>
        /// The folder of the tree that holds <paramref name="folder"/>: the one listing it, else the local folder named by its path, else "Saved" for a user folder on the host.
        /// </summary>
        public MailFolderBase FindParent(MailFolderBase folder)
        {
            if (folder == null)
            {
                return null;
            }

            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                var all = AllMailFolders.SelectManyNested(f => f.SubFolders).ToList();
                var parent = all.FirstOrDefault(f => f.SubFolders?.Any(s => s.Id == folder.Id && s.Path == folder.Path) == true);
                if (parent != null)
                {
                    return parent;
                }

                if (folder.IsLocal)
                {
                    var index = folder.Path?.LastIndexOf('\n') ?? -1;
                    return 0 < index ? GetLocalFolder(folder.Path.Substring(0, index)) : null;
                }

                if (JwsSupport.Instance.SpecialFolderIds.Contains(folder.Id))
                {
                    return null;
                }
                return AllMailFolders.FirstOrDefault(f => !f.IsLocal && "saved" == f.Path?.ToLower());
            }
        }

        private MailFolderBase GetParentFolder(MailFolderBase folder)
        {
            return folder?.Parent ?? FindParent(folder);
        }

        private bool IsNewFolderNameValid(MailFolderBase parentFolder, string folderName, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(folderName))
            {
                error = Resources.EnterNewFolderName;
                return false;
            }

            IEnumerable<MailFolderBase> siblings = parentFolder?.SubFolders ?? AllMailFolders;
            if (siblings.Any(f => string.Equals(f.DisplayName?.Trim(), folderName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                error = Resources.DuplicateMailFolderNameError;
                return false;
            }
            return true;
        }

        public void DeleteFolder(MailFolderBase folder, Action<bool, string> callback)
        {
            if (folder == null)
            {
                return;
            }

            if (JwsSupport.UseJwsApi())
            {
                string error = string.Empty;
                JwsSupport.Instance.DeleteFolder(out error, folder.Id, callback: callback);
                if (!string.IsNullOrEmpty(error))
                {
                    callback?.Invoke(false, error);
                }
            }
            else if (folder.IsLocal)
            {
                Database.Instance.WithUserContext(context =>
                {
                    EmailLocalFolders.PurgeFolder(folder, context);
                    LocalStoreFolder.DeleteFolder(folder, context);
                });
                (folder.Parent?.SubFolders ?? AllMailFolders).Remove(folder);
                callback?.Invoke(true, string.Empty);
            }
            else
            {
                var request = new FolderActionRequest { Folder = folder.Path, FolderAction = FolderActionRequest.FolderActionType.Delete };
                JasRequest(request.ToJson(), string.Empty, new WebRequestDataReader((stream, state) =>
                {
                    bool success = ReadFolderActionResponse(stream, out _, out FolderActionResponse response);
                    if (success)
                    {
                        RequestRemoteMailFolders(false);
                    }
                    callback?.Invoke(success, response?.Error);
                    return success;
                }));
            }
        }

        /// <summary>
        /// Moves local folders under <paramref name="destination"/>; a name taken there is resolved through <paramref name="nameConflictHandler"/>, else that folder stays.
        /// </summary>
        public void MoveLocalFolders(MailFolderBase destination, DuplicateNameHandler nameConflictHandler, params MailFolderBase[] folders)
        {
            if (destination == null || !destination.IsLocal || folders == null)
            {
                return;
            }

            foreach (var folder in folders.Where(f => f != null && f.IsLocal && f != destination && f.Parent != destination))
            {
                var name = folder.DisplayName;
                var takenNames = destination.SubFolders?.Select(f => f.DisplayName).ToList() ?? new List<string>();
                while (takenNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (nameConflictHandler == null || !nameConflictHandler(folder, takenNames, out name))
                    {
                        name = null;
                        break;
                    }
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    var rename = name == folder.DisplayName ? "" : name;
                    Database.Instance.WithUserContext(userContext =>
                    {
                        EmailLocalFolders.MoveFolder(folder, destination, userContext, rename);
                        LocalStoreFolder.MoveFolder(folder, destination, userContext, rename);
                    });
                }
            }
        }

        public void ReloadLocalFolders()
        {
            if (JwsSupport.UseJwsApi())
            {
                JwsToFolderColllection.AddOrReplaceAllLocalFolders();
            }
            else
            {
                lock (ObservableCollectionManager.MailFolderUpdateLock)
                {
                    foreach (var localFolder in AllMailFolders.Where(f => f.IsLocal).ToList())
                    {
                        AllMailFolders.Remove(localFolder);
                    }
                    Database.Instance.WithUserContext(context => LocalStoreFolder.LoadLocalFolders(AllMailFolders, context));
                }
            }
            GlobalEventHandler.Instance.GetEvent<FolderListChangedEvent>().Publish(AllMailFolders);
        }

        /// <summary>
        /// Replaces the host folders of the tree with the JAS folder list, keeping the local folders, and updates the new-mail and spam counts.
        /// </summary>
        private void LoadRemoteMailFolders(IEnumerable<MailFolder> folders)
        {
            var hostFolders = folders?.ToList();
            if (hostFolders == null)
            {
                return;
            }

            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                var localFolders = AllMailFolders.Where(f => f.IsLocal).ToList();
                AllMailFolders.ClearIfNeeded();
                AllMailFolders.Append(hostFolders);
                AllMailFolders.Append(localFolders);
            }

            spamCount = hostFolders.FirstOrDefault(f => f.Type == MailFolderType.Spam)?.TotalMessageCount ?? 0;
            SpamCountChanged();
            AdjustNewMailCount(hostFolders.FirstOrDefault(f => f.Type == MailFolderType.Inbox));
            GlobalEventHandler.Instance.GetEvent<FolderListChangedEvent>().Publish(AllMailFolders);
            int drafts = hostFolders.FirstOrDefault(f => f.Type == MailFolderType.Drafts)?.TotalMessageCount ?? 0;
            if (CheckDraftsCount && drafts > 0)
                GlobalEventHandler.Instance.GetEvent<DraftsFound>().Publish(drafts);
            CheckDraftsCount = false;
        }

        /// <summary>
        /// The unread messages of the inbox are the new mail.
        /// </summary>
        public void AdjustNewMailCount(MailFolderBase inbox)
        {
            if (inbox != null)
            {
                UpdateNewEmailCount(inbox.UnreadMessageCount);
            }
        }

        private void RefreshCollectionFromStore(string folderPath)
        {
            EmailLocalFolders.LoadLocalFolder(CurrentFolderDataList, folderPath);
        }

        private void PublishProgressEventforLocalFolders(List<JwsMessageData> savedMessages)
        {
            if (savedMessages == null)
            {
                return;
            }

            lock (saveMessageLock)
            {
                MessagesProcessed += savedMessages.Count;
            }
            GlobalEventHandler.Instance.GetEvent<MessageSavedEvent>().Publish(new MessageSavedEventArgs(UserAccount.ActiveScreenname)
            {
                MessagesInfo = savedMessages.Select(m => new SavedMessageInfo { Subject = m.subject, Timestamp = DateTime.Now.ToLongTimeString() }).ToList(),
                Saved = MessagesProcessed,
                Total = TotalMessagesToProcess
            });
        }

        /// <summary>
        /// Stores a message saved to a local folder; its attachments go to the download queue when asked.
        /// </summary>
        public void SaveMailData(string destinationPath, EmailData email, bool saveAttachments)
        {
            if (email == null || string.IsNullOrWhiteSpace(destinationPath))
            {
                return;
            }

            Database.Instance.WithUserContext(context => EmailData.InsertOrReplace(email, context));
            if (saveAttachments)
            {
                ToDownload.AddMailsToAttachmentQueue(email.uid);
            }
        }

        /// <summary>
        /// Stores the messages fetched by ThreadpoolDownloadEmailData, takes them off the download queue and marks unread again those that were unread before the fetch.
        /// </summary>
        private void SaveEmailDataInfo(CancellationToken ct, Dictionary<string, Tuple<EmailData, string, bool>> downloaded, Action<string> statusCallback)
        {
            if (ct.IsCancellationRequested || downloaded == null || !downloaded.Any())
            {
                return;
            }

            Database.Instance.WithUserContext(context =>
            {
                foreach (var item in downloaded.Values.Where(d => d.Item1 != null && d.Item1.IsSuccess))
                {
                    EmailData.InsertOrReplace(item.Item1, context);
                }
            });
            Database.Instance.WithUserWrapper(wrapper =>
            {
                foreach (var uid in downloaded.Keys)
                {
                    Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM toDownload WHERE (mailUid = {0} AND partName = '');", uid);
                }
            });

            foreach (var folder in downloaded.Where(d => d.Value.Item3 && !string.IsNullOrEmpty(d.Value.Item2)).GroupBy(d => d.Value.Item2))
            {
                BulkMessageActionWrapper(folder.Select(d => d.Key), batchedIds => MakeMessageActionRequest(MessageActionRequest.MessageActionType.Unseen, folder.Key, null, batchedIds));
            }
            statusCallback?.Invoke($"SaveEmailDataInfo - emails stored this pass {downloaded.Count}");
        }

        /// <summary>
        /// Gives the foreground the CPU between the downloads of a background loop while the user is active.
        /// </summary>
        private void YieldIfAppropriate()
        {
            if (RecheckIdle())
            {
                Thread.Yield();
            }
            else
            {
                Thread.Sleep(100);
            }
        }

        #endregion Folders

        #region Mail id migration

        /// <summary>
        /// The account's mail ids changed: remember the old ids of the cached headers and reload all headers, whose ids CorrectUidsIfMigrated then maps.
        /// </summary>
        public void StartMailIdMigration()
        {
            SetAccountMigratedToOath(true);
            PrefCache.Instance.SetPref("EmailMigratedToOath", true, false);
            Database.Instance.WithUserWrapper(wrapper => Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                "INSERT OR IGNORE INTO uidTranslation (lanravexUid, senderEmail, subject, timestamp) SELECT uid, senderEmail, subject, timestamp FROM emailList WHERE isOathUid = 0;"));
            PrefCache.Instance.DeleteUserPrefs(FolderIsLoaded, SHARED_ATAG, AtagNextValidationTimePrefix);
            _fallBackToGetMessageList(MailFolderType.Inbox.GetJasType(), true, null, "the mail ids were migrated.");
        }

        private void UpdateTranlationTableIfMigrated(SqlTransactionWrapper transaction, EmailRow row)
        {
            if (_accountMigratedToOath && row != null && !PrefCache.Instance.GetPref("EmailUidsMigratedToOath", false, false))
            {
                Database.Instance.ExecuteWithTransactionWrapper(transaction,
                    "UPDATE uidTranslation SET oathUid = {0} WHERE senderEmail = {1} AND subject = {2} AND timestamp = {3};",
                    row.uid, row.senderEmail, row.subject, row.emailTimestampMs);
            }
        }

        private void CorrectUidsIfMigrated()
        {
            if (!_accountMigratedToOath || PrefCache.Instance.GetPref("EmailUidsMigratedToOath", false, false))
            {
                return;
            }

            Database.Instance.WithUserWrapper(wrapper =>
            {
                foreach (var table in new[] { "emailData", "emailLocalFolders", "emailActions" })
                {
                    Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                        $"UPDATE OR IGNORE {table} SET uid = (SELECT oathUid FROM uidTranslation WHERE lanravexUid = {table}.uid), isOathUid = 1 " +
                        "WHERE isOathUid = 0 AND uid IN (SELECT lanravexUid FROM uidTranslation WHERE oathUid <> '');");
                }
            });
        }

        /// <summary>
        /// Once all ids are migrated, drops the cached headers and pending actions still under old ids, and the translation table.
        /// </summary>
        public static void CleanBadPrefixesAndLanravexIdsAfterMigration()
        {
            if (!PrefCache.Instance.GetPref("EmailUidsMigratedToOath", false, false))
            {
                return;
            }

            Database.Instance.WithUserWrapper(wrapper =>
            {
                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM emailList WHERE isOathUid = 0;");
                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM emailActions WHERE isOathUid = 0;");
                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM uidTranslation;");
            });
        }

        /// <summary>
        /// Mail imported from the old client lives only in local folders; for a migrated account it is kept as such, so the migration cleanup leaves it alone.
        /// </summary>
        public static void CleanBadPrefixesAndLanravexIdsAfterImport(string userName)
        {
            if (!PrefCache.Instance.GetPref("EmailMigratedToOath", false, false))
            {
                return;
            }

            Database.Instance.WithUserWrapper(wrapper =>
            {
                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE emailData SET isOathUid = 1 WHERE isOathUid = 0 AND uid IN (SELECT uid FROM emailLocalFolders);");
                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE emailList SET isOathUid = 1 WHERE isOathUid = 0 AND uid IN (SELECT uid FROM emailLocalFolders);");
                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE emailLocalFolders SET isOathUid = 1 WHERE isOathUid = 0;");
            }, userName: userName);
        }

        #endregion Mail id migration

        #region Address book (Alvavik)

        public void AddContactAsync(IContact newContact, AddresBookCallbackHandler<string> callback = null)
        {
            if (newContact == null)
            {
                callback?.Invoke(false, string.Empty, null);
                return;
            }

            var contact = new SimpleContact();
            contact.ConvertFromContactDataContainer(newContact);
            var request = new CreateContactUploadRequest { source_contacts = new List<SimpleContact> { contact } };
            string error = string.Empty;
            JwsSupport.Instance.CreateNewAddresses(out error, request, null, response =>
            {
                var contactId = response?.resulting_contacts?.FirstOrDefault()?.id;
                callback?.Invoke(contactId != null, error, contactId);
            });
        }

        public void UpdateContactAsync(IContact updatedContact, AddresBookCallbackHandler callback = null)
        {
            var contact = updatedContact as ContactDataContainer;
            if (contact == null || !contact.Uids.Any())
            {
                callback?.Invoke(false, string.Empty);
                return;
            }

            string error = string.Empty;
            JwsSupport.Instance.UpdateAddress(out error, contact, null, response =>
            {
                callback?.Invoke(response?.resulting_contacts?.Any() == true, error);
            });
        }

        public void DeleteContactsAsync(string[] uids, AddresBookCallbackHandler callback = null)
        {
            var ids = uids?.Where(id => !string.IsNullOrEmpty(id)).ToArray() ?? new string[0];
            if (!ids.Any())
            {
                callback?.Invoke(true, string.Empty);
                return;
            }

            string error = string.Empty;
            JwsSupport.Instance.DeleteAddresses(out error, ids, null, response =>
            {
                lock (AddressBook.SyncObject)
                {
                    foreach (var c in AddressBook.Where(c => ids.Contains(c.EditToken) || ids.Contains(c.Id)).ToList())
                        AddressBook.RemoveValue(c);
                }
                callback?.Invoke(response != null, error);
            });
        }

        public void GetContactAsync(string uid, AddresBookCallbackHandler<IContact> callback)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                callback?.Invoke(false, string.Empty, null);
                return;
            }

            string error = string.Empty;
            JwsSupport.Instance.FetchAddress(out error, uid, null, contact =>
            {
                callback?.Invoke(contact != null, error, contact?.ConvertToContactDataContainer());
            });
        }

        public void GetDistributionListAsync(string uid, AddresBookCallbackHandler<IMailList> callback)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                callback?.Invoke(false, string.Empty, null);
                return;
            }

            string error = string.Empty;
            JwsSupport.Instance.FetchGroup(out error, uid, null, group =>
            {
                callback?.Invoke(group != null, error, group?.ConvertToAddressBookData());
            });
        }

        public void SearchAddressBookListAsync(AddressBookSearchType? searchTarget = null, string searchCriteria = null, string category = null,
            AddresBookCallbackHandler<IEnumerable<IAddressBookEntry>> callback = null, params string[] uids)
        {
            Task.Run(() =>
            {
                var target = searchTarget ?? AddressBookSearchType.Any;
                var results = AddressBook.CopyToList().Where(entry =>
                    (uids == null || !uids.Any() || uids.Contains(entry.Id)) &&
                    (string.IsNullOrEmpty(category) || string.Equals(entry.Category, category, StringComparison.OrdinalIgnoreCase)) &&
                    (string.IsNullOrWhiteSpace(searchCriteria) || EntryMatches(entry, target, searchCriteria))).ToList();
                callback?.Invoke(true, string.Empty, results);
            });
        }

        private static bool EntryMatches(IAddressBookEntry entry, AddressBookSearchType target, string criteria)
        {
            bool contains(string value) => value?.IndexOf(criteria, StringComparison.OrdinalIgnoreCase) >= 0;

            bool byName = contains(entry.Name?.FullName) || contains(entry.Name?.FirstName) || contains(entry.Name?.LastName) || contains(entry.Nickname) || contains(entry.Distrolist_Name);
            bool byEmail = contains(entry.PrimaryEmail) || entry.Emails?.Any(e => contains(e.Value)) == true;
            bool byPhone = entry.PhoneList?.Values.Any(p => contains(p.PhoneNumber)) == true;
            switch (target)
            {
                case AddressBookSearchType.Name: return byName;
                case AddressBookSearchType.Email: return byEmail;
                case AddressBookSearchType.Phone: return byPhone;
                default: return byName || byEmail || byPhone;
            }
        }

        /// <summary>
        /// Loads all contacts from Alvavik into AddressBook, then the groups and the typeaheads.
        /// </summary>
        private void GetAddressBookListingAlvavikAsync(AddresBookCallbackHandler callback, bool isAutomatic)
        {
            string error = string.Empty;
            JwsSupport.Instance.FetchAllAddresses(out error, null, response =>
            {
                var contacts = response?.ConvertToAddressBookData();
                if (contacts != null)
                {
                    AddressBook.ValidateAndAppend(() => true, true, contacts);
                    foreach (var category in contacts.Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
                        AddCategory(category);
                    SyncGroupsWithAlvavik((success, groupError) => StartLoadingAddressBookTypeaheads(true));
                }
                callback?.Invoke(contacts != null, error);
            });
        }

        /// <summary>
        /// Polls the Xobnified state until Alvavik is ready, then loads the address book; gives up after AlvavikPollTries polls.
        /// </summary>
        private void ContinueOnXobnifiedReady(AddresBookCallbackHandler callback, bool isAutomatic)
        {
            int polls = 0;
            _xobnificationTimer?.Stop();
            _xobnificationTimer = new System.Timers.Timer(AlvavikPollMs) { AutoReset = false };
            _xobnificationTimer.Elapsed += (sender, e) =>
            {
                if (JwsSupport.Instance.CurrentXobnifiedState == XobnifiedState.ready)
                {
                    GetAddressBookListingAlvavikAsync(callback, isAutomatic);
                }
                else if (++polls < AlvavikPollTries)
                {
                    JwsSupport.Instance.GetXobnifiedState(out _);
                    (sender as System.Timers.Timer)?.Start();
                }
                else
                {
                    _logger.Warn("The address book did not become ready: {0}", JwsSupport.Instance.CurrentXobnifiedState);
                    callback?.Invoke(false, string.Empty);
                }
            };
            JwsSupport.Instance.GetXobnifiedState(out _);
            _xobnificationTimer.Start();
        }

        /// <summary>
        /// Re-reads the groups until Alvavik lists the groups created here (at most AlvavikPollTries times), then drops them from the missing list.
        /// </summary>
        private void ContinueOnAlvavikGroupUpdateReady()
        {
            int polls = 0;
            _alvavikGroupUpdateTimer?.Stop();
            _alvavikGroupUpdateTimer = new System.Timers.Timer(AlvavikPollMs) { AutoReset = false };
            _alvavikGroupUpdateTimer.Elapsed += (sender, e) => SyncGroupsWithAlvavik((success, error) =>
            {
                lock (missingGroupLocker)
                {
                    _missingCreatedGroups.RemoveAll(g => AddressBookGroups?.all_groups?.Any(a => a.id == g.id) == true);
                    if (_missingCreatedGroups.Any() && ++polls < AlvavikPollTries)
                    {
                        (sender as System.Timers.Timer)?.Start();
                        return;
                    }
                }
                StartLoadingAddressBookTypeaheads(true);
            });
            _alvavikGroupUpdateTimer.Start();
        }

        #endregion Address book (Alvavik)
    }
}
