/*
 * Runs the mail-message operations of this partial class: fetching a folder's messages, moving,
 * flagging, deleting, updating, saving and sending drafts, vacation settings, and copying messages
 * into local folders. Most methods fill a dictionary of bracketed placeholder keys, pick a request
 * (the caller's or a default field) and pass both to JwsMailRequestWrapper. The response callback
 * then goes to HandleMessageUpdates or to MessageCache. MarkRead and MarkSpam call FlagMessages,
 * which calls MoveMessages with flagsNotAMove set. DownloadMessages either handles local folders
 * at once or adds to the shared messagesToDownload queue, which a background task works through.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;
using NLog;
using NuGet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Jws
{
	public partial class JwsSupport
	{
		/// <summary>
		/// Either folderId or an existing "[folderId]" entry in optionalParameters must be
		/// supplied, because the folder is read back with the indexer, which throws
		/// KeyNotFoundException when the key is missing. The caller's dictionary is written to, not
		/// copied.
		/// </summary>
		public void GetMessages(string folderId, string inMailboxId = null, int offset = 0, Dictionary<string, string> optionalParameters = null, Action<IEnumerable<JwsMessageData>> messagesCallback = null, IJwsRequest jwsRequest = null, bool? getAllMessages = null)
		{
			Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
			if (!string.IsNullOrWhiteSpace(folderId))
			{
				parameters["[folderId]"] = folderId;
			}
			// The cache is told the target folder before the request is issued, so it is ready
			// before any batch arrives.
			MessageCache.PrepareAddToFolder(parameters["[folderId]"]);
			if (!getAllMessages.HasValue && parameters.ContainsKey("[~getAll]"))
			{
				// "[~getAll]" counts only when getAllMessages was not passed. The comparison
				// ignores case, so "TRUE" gives true and any other text, such as "yes", gives
				// false.
				getAllMessages = ("true" == parameters["[~getAll]"].ToLower());
			}
			InternalGetMessages(jwsRequest ?? _getMessagesInFolderBatch, inMailboxId, offset, parameters, messagesCallback, getAllMessages);
		}

        /// <summary>
        ///  
        /// updated to include flagMessages behavior so can have one function with either source folder
        /// or a specific list of messages from differing folders. Also handles MoveMessages where quyery is set and sourceFolder is not.
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="destFolder"></param>
        /// <param name="messageIds"></param>
        /// <param name="inMailboxId"></param>
        /// <param name="optionalParameters"></param>
        /// <param name="jsonCallback"></param>
        /// <param name="jwsRequest"></param>
        /// <param name="flagsNotAMove"></param>
        public void MoveMessages(string sourceFolder, string destFolder, IEnumerable<string> messageIds = null, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null, bool flagsNotAMove = false)
		{
			// The caller's dictionary is used and changed in place, including the "[mId]",
			// "[destFolderId]" and "[~spamChange]" keys set below.
			Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
            if (string.IsNullOrEmpty(sourceFolder))
            {
                string query;
                // With no source folder, it is taken from a "[query]" entry. For example,
                // "folderId:INBOX unread" splits on spaces and colons into ["folderId", "INBOX",
                // "unread"], and the token after "folderId" gives sourceFolder = "INBOX".
                if (parameters.TryGetValue("[query]", out query))
                {
                    string[] parts = query.Split(new char[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if ("folderId" == parts[i])
                        {
                            sourceFolder = parts[i + 1];
                            break;
                        }
                    }
                }
            }
            // This check applies only to real moves. It only logs whether each folder is present,
            // and the request is still sent.
            if (!flagsNotAMove)
            {
                if (string.IsNullOrEmpty(sourceFolder) || string.IsNullOrEmpty(destFolder))
                {
                    _logger.Warn("MoveMessages needs a sourceFolder ({0}) and a destFolder ({1}).", !string.IsNullOrEmpty(sourceFolder), !string.IsNullOrEmpty(destFolder));
                }
            }

            string singleMessageId = null;
			// Count() enumerates messageIds. Exactly one id selects the single-message request and
			// "[mId]"; zero, two or more ids leave singleMessageId null.
			if (1 == messageIds?.Count())
			{
				singleMessageId = messageIds.FirstOrDefault();
			}
            if (!string.IsNullOrEmpty(singleMessageId))
            {
                parameters["[mId]"] = singleMessageId;
            }
            // The ids returned here are kept and later stored as the request state's
            // ContinuationList.
            IEnumerable<string> continue_idList = NextChunckOfMessages(parameters, sourceFolder, messageIds);

            //if we are changing custom filter (Flags, e.g., "[messageFlags]" has been set) then we are *not*
            //moving the message per se, just changing the search type, i.e., "[destFolderId]" isn't set
			if (!parameters.ContainsKey("[messageFlags]") || destFolder != null)
			{
                // An explicit destFolder overwrites "[destFolderId]". Otherwise the existing entry
                // is read back into destFolder, so the spam checks below see the real destination.
                if (!string.IsNullOrWhiteSpace(destFolder))
				{
					parameters["[destFolderId]"] = destFolder;
				}
				else
				{
					parameters.TryGetValue("[destFolderId]", out destFolder);
				}
				// "[~spamChange]" is a JSON fragment with a leading comma, spliced into the
				// request body. Traced: SPAM to INBOX sets spam false, INBOX to SPAM sets spam
				// true, SPAM to TRASH adds nothing, and INBOX to TRASH adds nothing.
				if (SPAM_FOLDER == sourceFolder && TRASH_FOLDER != destFolder)
				{
					parameters["[~spamChange]"] = ", \"flags\": {\"spam\": false }";
				}
				if (SPAM_FOLDER != sourceFolder && SPAM_FOLDER == destFolder)
				{
					parameters["[~spamChange]"] = ", \"flags\": {\"spam\": true }";
				}
				else if (SPAM_FOLDER == sourceFolder && SPAM_FOLDER != destFolder && TRASH_FOLDER != destFolder)
				{
					parameters["[~spamChange]"] = ", \"flags\": {\"spam\": false }";
				}
			}
            // An explicit jwsRequest wins. Otherwise one id uses _moveAMessage and any other count
            // uses _moveMessages. FlagMessages relies on this to pass its flag request through.
            IJwsRequest request = (jwsRequest != null) ? jwsRequest : (string.IsNullOrEmpty(singleMessageId) ? _moveMessages : _moveAMessage);
            WebRequestState requestState = JwsMailRequestWrapper(request, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancelationSource)
            {
                var result = HandleMessageUpdates(updatedCancelationSource, jsonObj, state, null);
                // HandleMessageUpdates always runs first. A jsonCallback that returns false turns
                // the result into Bad; a missing callback or a true return keeps
                // HandleMessageUpdates' result.
                return (jsonCallback?.Invoke(jsonObj, state) == false) ? JasRequestHandlerResult.Bad : result;
            } , false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, false, false, 0);
            // Set on the state returned by the wrapper. It is null when no ids remain, and a List
            // copy otherwise.
            requestState.ContinuationList = ((continue_idList?.Any() == true) ? continue_idList.ToList<string>() : null);
		}

		public void ChangeSchema(JwsMessageData message, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
            // Nothing is sent when the message is null or has blank schema JSON.
            string schemaOrg = message?.schemaOrgJson;
            if (!string.IsNullOrWhiteSpace(schemaOrg))
            {
				Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
				parameters["[schemaOrg]"] = schemaOrg;
				parameters["[mId]"] = message.id;
				IJwsRequest request = jwsRequest ?? _changeASchema;
				JwsMailRequestWrapper(request, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancelationSource)
            {
                return HandleMessageUpdates(updatedCancelationSource, jsonObj, state, null);
            } , false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, false, false, 0);
            }
        }


		public void FlagMessages(string sourceFolder, JwsFlags changedFlags, IEnumerable<string> messageIds = null, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
			Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
			if (changedFlags != null)
			{
				// "[messageFlags]" holds the serialized flags. Because MoveMessages receives a
				// null destFolder, that key makes it skip the destination and spam handling.
				parameters["[messageFlags]"] = changedFlags.JsonNetSerialize();
			}
			string singleMessageId = null;
			if (1 == messageIds?.Count())
			{
				singleMessageId = messageIds.FirstOrDefault();
			}
			if (!string.IsNullOrEmpty(singleMessageId))
			{
				parameters["[mId]"] = singleMessageId;
			}
			// Same single-id rule as MoveMessages, but with flag requests. The request chosen here
			// is passed on, so MoveMessages' own move-request choice is bypassed.
			IJwsRequest request = jwsRequest ?? (string.IsNullOrEmpty(singleMessageId) ? _flagMessages : _flagAMessage);
			// flagsNotAMove is true, so MoveMessages logs no missing-destination warning for this
			// call.
			MoveMessages(sourceFolder, null, messageIds, inMailboxId, parameters, null, request, true);
		}

		public void MarkRead(string sourceFolder, bool isRead, IEnumerable<string> messageIds)
		{
			JwsFlags jwsFlags = new JwsFlags();
			jwsFlags.read = isRead;
            // Marking read or unread also clears the recent flag.
            jwsFlags.recent = false;
			FlagMessages(sourceFolder, jwsFlags, messageIds);
		}

		public void MarkRead(string sourceFolder, bool isRead, params string[] messageIds)
		{
			// The cast is needed to select the IEnumerable overload. Without it, a string[]
			// argument matches this params overload exactly, and the method would call itself
			// forever.
			MarkRead(sourceFolder, isRead, (IEnumerable<string>)messageIds);
		}

		public void MarkMessagesAsSeen(MailFolderBase sourceFolder, IMailInfo[] messages)
		{
			// The server request is issued first. Only then are the local items marked and
			// filtered. Unlike the unseen variant, a null entry in messages throws here.
			MarkRead(sourceFolder.Id, true, messages.Select((IMailInfo message) => message.uid));
            foreach(var msg in messages)
            {
                msg.MarkAsSeen();
            }
            FilterMessages(messages);
		}

		public void MarkMessagesAsUnseen(MailFolderBase sourceFolder, IMailInfo[] messages)
		{
			MarkRead(sourceFolder.Id, false, messages.Select((IMailInfo message) => message.uid));
            foreach (var msg in messages)
            {
                msg?.MarkAsUnseen();
            }
            FilterMessages(messages);
        }

        private void FilterMessages(IMailInfo[] messages)
        {
            if (MessageCache?.ActiveFolderFilter != null && messages != null)
            {
                // These are the messages that no longer satisfy the active folder filter after
                // their state changed. toRemove is lazy, so the filter runs again while RemoveAll
                // evaluates it inside the lock.
                IEnumerable<IMailInfo> toRemove = messages.Except(messages.Where(MessageCache.ActiveFolderFilter));
                if (toRemove.Any())
                {
                    // The active folder is changed only under its SyncObject lock, which guards it
                    // against other code that uses the same lock.
                    lock (MessageCache.ActiveFolder.SyncObject)
                    {
                        MessageCache.ActiveFolder.RemoveAll((IMailInfo m) => toRemove.Contains(m));
                    }
                }
            }
        }

        public void MarkSpam(string sourceFolder, bool isSpam, IEnumerable<string> messageIds)
		{
			JwsFlags jwsFlags = new JwsFlags();
			jwsFlags.spam = isSpam;
			FlagMessages(sourceFolder, jwsFlags, messageIds);
		}

		public void DeleteMessages(string sourceFolder, IEnumerable<string> messageIds = null, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
			// Trash is always deleted permanently. Spam is deleted permanently only when
			// PermanentDeleteSpam is on. Other server folders are moved to TRASH_FOLDER, and local
			// folders are deleted through EmailLocalFolders. Spam with the setting off is a server
			// folder here, so it is moved to trash.
			if (TRASH_FOLDER == sourceFolder || (MailSettings.Instance.PermanentDeleteSpam && SPAM_FOLDER == sourceFolder))
			{
				HardDeleteMessages(sourceFolder, messageIds, inMailboxId, optionalParameters, jwsRequest);
			}
			else if (!MailFolderBase.IsLocalFolderId(sourceFolder))
			{
				MoveMessages(sourceFolder, TRASH_FOLDER, messageIds, inMailboxId, optionalParameters, null, jwsRequest);
			}
			else
			{
				EmailLocalFolders.DeleteMessages(null, sourceFolder, messageIds);
			}
		}

		public void GetMessageUpdates(string inMailboxId = null, long inMessagesModSeq = 0L, Action<List<JwsMessageData>> messagesCallback = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
            string mailboxId = GetMailboxId(inMailboxId);
            // A modSeq of 0 means "use the stored sequence for this mailbox". Any other value is
            // used as given.
            long modSeq = (inMessagesModSeq != 0) ? inMessagesModSeq : Instance.GetMessageModSeq(mailboxId);
            _logger.Info("JwsSupport.GetMessageUpdates  modSeq number: {0}", modSeq);
			Dictionary<string, string> parameters = optionalParameters;
			// The defaults apply only when no dictionary is passed. A supplied dictionary is sent
			// as is, and the computed modSeq and the count of 999 are not added to it.
			if (optionalParameters == null)
			{
				parameters = new Dictionary<string, string>();
				parameters.Add("[messagesModSeq]", modSeq.ToString());
				parameters.Add("[count]", 999.ToString());
			}
			IJwsRequest request = jwsRequest ?? _getChangesSinceModSeq;
			JwsMailRequestWrapper(request, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancelationSource)
            {
                return HandleMessageUpdates(updatedCancelationSource, jsonObj, state, messagesCallback);
			} , true, true, null, mailboxId, WebRequestor.Instance.JwsMailHost, false, null, null, false, false, 0);
		}

		public void SaveMessage(JwsSaveMessage messageData, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, List<LocalAttachment> attachmentsToUpload = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null, Action<UploadProgress> uploadProgressCallback = null)
		{
			Dictionary<string, string> parameters = SetupParametersForSendOrSave(messageData, optionalParameters, attachmentsToUpload);
			IJwsRequest request = jwsRequest ?? _saveMessage;
			// The wrapper's returned state gets AttachmentsUploadProgressChanged after the call,
			// so upload progress is reported to uploadProgressCallback.
			JwsMailRequestWrapper(request, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancelationSource)
            {
                JToken jwsMessage = JwsReadData.JwsGetSavedMessage(jsonObj);
				if (jwsMessage != null)
				{
					JwsMessageData messageObj = jwsMessage.ToObject<JwsMessageData>();
					// The saved message returned by the server replaces the cached draft keyed by
					// its csid.
					MessageCache.UpdateDraft(messageObj?.csid, messageObj);
                }
                // A missing jsonCallback counts as success. Only an explicit false return gives
                // Bad.
                return (jsonCallback?.Invoke(jsonObj, state) != false) ? JasRequestHandlerResult.Success : JasRequestHandlerResult.Bad;
            }, false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, attachmentsToUpload, null, true, false, 0).AttachmentsUploadProgressChanged = uploadProgressCallback;
		}

		public void SendDraftMessage(JwsMessageData draftMessage, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, List<LocalAttachment> attachmentsToUpload = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null)
		{
			Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
			parameters["[csid]"] = draftMessage.csid;
			parameters["[mid]"] = draftMessage.id;
			// The draft is sent by csid and id, with its captcha. The attachments are not passed,
			// only a flag that is true when the list is non-null and non-empty.
			this.SaveOrSendMessage(inMailboxId, draftMessage.captcha, parameters, null, jsonCallback, jwsRequest, ((attachmentsToUpload != null)?attachmentsToUpload.Any():((bool?)null)) == true, null);
		}

		public void SendMessage(JwsSaveMessage messageData, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, List<LocalAttachment> attachmentsToUpload = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null, Action<UploadProgress> uploadProgressCallback = null)
		{
			Dictionary<string, string> parameters = SetupParametersForSendOrSave(messageData, optionalParameters, attachmentsToUpload);
            // With a null or empty attachment list the progress callback is dropped, so it is
            // never attached to a request that uploads nothing.
            if (!(((attachmentsToUpload != null) ? attachmentsToUpload.Any() : ((bool?)null)) == true))
            {
                uploadProgressCallback = null;
            }
            SaveOrSendMessage(inMailboxId, null, parameters, attachmentsToUpload, jsonCallback, jwsRequest, true, uploadProgressCallback);
		}

		public void UpdateMessage(JwsMessageData messageData, bool changeFlags = true, bool changeDecos = false, bool changeFolder = false, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
			// If all three change flags are false, no request is made.
			if (changeFlags || changeDecos || changeFolder)
			{
                Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
				// Entries already in the caller's dictionary take precedence over values built
				// from messageData.
				if (!parameters.ContainsKey("[mid]"))
				{
					parameters["[mid]"] = messageData.id;
				}
				if (!parameters.ContainsKey("[update]"))
				{
					// Parts not selected for change are serialized as null.
					var update = new { message = new { folder = changeFolder ? messageData.folder : null, flags = changeFlags ? messageData.flags : null, decos = changeDecos ? messageData.decos : null } };
					parameters["[update]"] = update.JsonNetSerialize();
				}
				IJwsRequest request = jwsRequest ?? _updateMessage;
                JwsMailRequestWrapper(request, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updateCancellationSource)
                {
                    JToken jwsMessage = JwsReadData.JwsGetSavedMessage(jsonObj);
                    JwsMessageData message = jwsMessage?.ToObject<JwsMessageData>();
					if (message != null)
					{
						if (!string.IsNullOrEmpty(message.folderId))
						{
							// The cache is updated only when the returned message has a folderId.
							// It is still written to SQL below.
							MessageCache.Cache(message.folderId, message.ToIEnumerable());
						}
						using (var txn = new SqlTransactionWrapper())
                        {
                            if (message != null)
                            {
                                SqlStoreMessages.InsertExecCommand(txn, message);
                            }
							txn.Commit();
						}
					}
                    // Success is returned even when the response held no message.
                    return JasRequestHandlerResult.Success;
				}, false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, false, false, 0);
			}
		}

		public void UpdateMessages(IEnumerable<string> messageIds, JwsFlags changedFlags = null, List<JwsMessageDeco> changedDecos = null, JwsMinimalFolder changedFolder = null, string inMailboxId = null, Action<List<JwsMessageData>> messagesCallback = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
			if (changedFlags != null || changedDecos != null || changedFolder != null)
			{
				Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
				if (!parameters.ContainsKey("[midList]"))
				{
					// Builds a space-separated search list. For ids ["a", "b"] the value is "id:a
					// id:b"; for no ids it is an empty string.
					parameters["[midList]"] = messageIds.Aggregate(string.Empty, (string current, string id) => current + ((0 < current.Length) ? " " : string.Empty) + "id:" + id);
				}
				if (!parameters.ContainsKey("[update]"))
				{
					var update = new { message = new { folder = changedFolder, flags = changedFlags, decos = changedDecos } };
					parameters["[update]"] = update.JsonNetSerialize();
				}
				IJwsRequest request = jwsRequest ?? _updateMessages;
				JwsMailRequestWrapper(request, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updateCancellationSource)
                {
                    return HandleMessageUpdates(updateCancellationSource, jsonObj, state, messagesCallback);
				}, false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, false, false, 0);
			}
		}

		public void GetVacationSettings(Action<JwsVacationPreferences> vacationPreferencesCallback = null, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
			IJwsRequest request = jwsRequest ?? _getVacationPreferences;
			// The caller's optionalParameters are passed directly as the request parameters. The
			// callback's return value reports success as the absence of a JWS error.
			JwsRequestor.Instance.MailRequest(request, delegate (JObject jsonObj, WebRequestState state)
            {
                bool succeeded = !state.HasJwsError();
                if (succeeded)
                {
                    // The preferences reach the callback only when no JWS error was reported.
                    JwsVacationPreferences vacationPreference = JwsReadData.JwsResult(jsonObj).ToObject<JwsVacationPreferences>();
                    vacationPreferencesCallback?.Invoke(vacationPreference);
                }
				return succeeded;
			}, false, true, optionalParameters, null, GetMailboxId(null), WebRequestor.Instance.JwsMailHost, false, null, false, false, 0);
		}

		public void UpdateVacationSettings(JwsVacationPreferences vacationPreferences, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null)
		{
			Dictionary<string, string> parameters = optionalParameters ?? new Dictionary<string, string>();
			parameters["[vacationPreference]"] = vacationPreferences.JsonNetSerialize();
			IJwsRequest request = jwsRequest ?? _putVacationPreferences;
			// Success means only that no JWS error was reported. No result is read.
			JwsRequestor.Instance.MailRequest(request, (JObject data, WebRequestState state) => !state.HasJwsError(), false, true, parameters, null, GetMailboxId(null), WebRequestor.Instance.JwsMailHost, false, null, false, false, 0);
		}

        /// <summary>
        /// This function will download specific messages from a mailbox, optionally storing them in the
        /// specified folder or moving them from the server.
        /// Note that the arguments to this function can be passed in the request args object itself.
        /// </summary>
        /// <param name="sourceFolderId">if null then will be folderId in args; e.g., INBOX</param>
        /// <param name="localFolderId">string name of folder client uses for storage</param>
        /// <param name="messageIds">list of ids, to be combined with optionalParameters "[messageIds]" if null</param>
        /// <param name="move">from server by moving (e.g., IMAP MOVE command)</param>
        /// <param name="inMailboxId"></param>
        /// <param name="messagesCallback"></param>
        /// <param name="optionalParameters"></param>
        /// <param name="jwsRequest"></param>
        /// <param name="cancellationTokenSource"></param>
        public void DownloadMessages(string sourceFolderId, string localFolderId,
                                        IEnumerable<string> messageIds, bool move = false, string inMailboxId = null,
                                        Action<List<JwsMessageData>> messagesCallback = null,
                                        Dictionary<string, string> optionalParameters = null,
                                        IJwsRequest jwsRequest = null,
                                        CancellationTokenSource cancellationTokenSource = null)
        {
            //see if called in a task, where cancellation token would have been activated
            if (null == cancellationTokenSource)
            {
                // When no source is given, the cancellation source of the current JwsTask is used,
                // if there is one.
                cancellationTokenSource = JwsTask.GetCurrentCancelationTokenSource();
            }
            if (string.IsNullOrWhiteSpace(sourceFolderId))
            {
                if (null != optionalParameters)
                {
                    // Values pulled from optionalParameters are removed, so they are not sent on
                    // as request placeholders. This changes the caller's dictionary.
                    optionalParameters.TryGetValue("[sourceFolderId]", out sourceFolderId);
                    optionalParameters.Remove("[sourceFolderId]");
                }
            }
            if (string.IsNullOrWhiteSpace(localFolderId))
            {
                if (null != optionalParameters)
                {
                    optionalParameters.TryGetValue("[localFolderId]", out localFolderId);
                    optionalParameters.Remove("[localFolderId]");
                }
            }
            string messagesList = string.Empty;
            var messageIdsList = (null == messageIds) ? null : messageIds.ToList();
            if ((null == messageIdsList) || (!messageIdsList.Any()))
            {
                if (null != optionalParameters)
                {
                    if (optionalParameters.TryGetValue("[messageIds]", out messagesList))
                    {
                        // "[messageIds]" is read only when no ids were passed. It is
                        // comma-separated and empty entries are dropped: "1,,2" gives ["1", "2"].
                        messageIdsList = messagesList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        optionalParameters.Remove("[messageIds]");
                    }
                }
            }
            // It returns silently when there are no ids or no local destination folder.
            if ((null == messageIdsList) || (!messageIdsList.Any()) || string.IsNullOrWhiteSpace(localFolderId))
            {
                return;
            }
            var sourceFolder = GetFolder(sourceFolderId);
            // A local source folder needs no server request. Messages are moved or copied between
            // local folders, the cache is updated, and a confirmation dialog is shown.
            if (sourceFolder?.isLocal == true)
            {
                EmailLocalFolders.MoveOrCopy(messageIdsList, sourceFolderId, localFolderId, move);
                if (move)
                {
                    MessageCache.RemoveFromFolder(sourceFolderId, messageIdsList);
                }
                MessageCache?.ReloadSpecifiedFolders(new string[] { localFolderId });
				string message;
                // A missing destination folder gives an empty display name in the message.
                message = string.Format((move)  ? Resources.MessagesMovedFormatString : Resources.MessagesCopiedFormatString, Instance.GetFolder(localFolderId)?.DisplayName ?? "");
                DialogHandler.ShowLanravexMessage(Resources.Save, message);
                return;
            }
            //queue a request to download a message locally
            //but can be multiple concurrent messages so need queue
            string mailboxId = GetMailboxId(inMailboxId);
            // Messages are added to the shared queue, and only a call that finds the queue empty
            // starts a worker. Later calls only add to it, so their messagesCallback,
            // optionalParameters and jwsRequest are not given to any new task.
            bool isFirstDownload = false;
            //messages all get added to same queue, under mailboxId
            lock (messagesToDownload)
            {
                if (null != messagesToDownload)
                {
                    isFirstDownload = !messagesToDownload.Any();
                    messagesToDownload.AddRange(messageIdsList.Select(id => new MessageToDownload()
                    { SourceFolderId = sourceFolderId, LocalFolderId = localFolderId, MessageId = id, MailboxId = mailboxId, Move = move }));
                }
            }
            //if nothing in queue, kick it off
            if (isFirstDownload)
            {
                if (null != cancellationTokenSource)
                {
                    // Passing the token to Task.Run only keeps the task from starting if
                    // cancellation comes first. The same source is also handed to the worker.
                    Task.Run(async () => await DownloadServerMessagesToLocal(messagesCallback, optionalParameters, jwsRequest, cancellationTokenSource), cancellationTokenSource.Token);
                }
                else
                {
                    Task.Run(async () => await DownloadServerMessagesToLocal(messagesCallback, optionalParameters, jwsRequest, cancellationTokenSource));
                }
            }
        }
	}
}
