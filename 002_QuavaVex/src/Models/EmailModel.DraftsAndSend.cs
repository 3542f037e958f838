/*
 * Moves messages between the New and Old folders, fetches messages over JAS singly or in batches,
 * reopens drafts for editing, auto-saves drafts, converts compose data into JWS save payloads,
 * sends mail, and offers to add unknown recipients to the address book. A send runs SendMessage,
 * then CheckAndAddMissingEmailsToAddressBook, then JwsSendMessage, ConvertIMailData and
 * JwsSupport.SendMessage. An auto-save runs AutoSaveDraft, then SaveDraftMessage,
 * JwsSaveDraftMessage and ConvertIMailData. A session id is the key both for the local draft store
 * Data.SavedDraft and for autoSaveTimestamps, and the timestamps decide when an auto-save also
 * goes to the server. A local draft copy is deleted once a server save or send with that id gets
 * through without severe or JWS errors.
 */
using QuavaVex.Util;
using CefSharp;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Models.AddressBook;
using System.Net.NetworkInformation;
using System.Collections;
using System.Windows.Threading;
using QuavaVex.Models.Email;
using QuavaVex.MailInterfaces;
using QuavaVex.Enums;
using static QuavaVex.Jws.JsonPathDataReaders.JwsReadData;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Properties;
using QuavaVex.ExtensionMethods;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Http;
using Newtonsoft.Json.Serialization;
using QuavaVex.Jas;
using QuavaVex.Jws;
using QuavaVex.Jas.Parameters;
using System.Runtime.InteropServices;

namespace QuavaVex.Models
{
    /// <summary>
    /// Model class handling email interactions from QuavaVex.
    /// </summary>
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        #region public
        /// <summary>
        /// Moves messages to the first folder typed New and marks them unseen there. A message
        /// whose source folder is Unknown, Old or New is not moved and is only marked unseen where
        /// it is.
        /// </summary>
        public void MoveMessagesToNewFolder(MailFolderBase source, params IMailInfo[] emailRows)
        {
            // These three folder types are handled in place, so only the seen flag changes and no
            // move request is made.
            if (source.Type == MailFolderType.Unknown || source.Type == MailFolderType.Old || source.Type == MailFolderType.New)
            {
                MarkMessagesAsUnseen(source, emailRows);
                return;
            }

            MailFolderBase newFolder = null;
            // Try to be thread safe when looking up the folder in the main tree view.
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                // The folder tree is flattened through SubFolders and the first folder typed New
                // is taken. When none exists, newFolder stays null and is passed to MoveMessages
                // as null.
                newFolder = AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Type == MailFolderType.New);
            }
            // Marking runs inside the move callback, so it targets the messages in their new
            // folder and only after the move reports success.
            MoveMessages(source, newFolder, emailRows, success =>
            {
                if (success)
                {
                    MarkMessagesAsUnseen(newFolder, emailRows);
                }
            });
        }

        /// <summary>
        /// Mirror of MoveMessagesToNewFolder: the target is the first folder typed Old, and
        /// messages are marked seen instead of unseen.
        /// </summary>
        public void MoveMessagesToOldFolder(MailFolderBase source, params IMailInfo[] emailRows)
        {
            if (source.Type == MailFolderType.Unknown || source.Type == MailFolderType.Old || source.Type == MailFolderType.New)
            {
                MarkMessagesAsSeen(source, emailRows);
                return;
            }

            MailFolderBase oldFolder = null;
            // Try to be thread safe when looking up the folder in the main tree view.
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                // Looked up under the same lock as the New folder lookup, so it does not race with
                // tree updates done under MailFolderUpdateLock.
                oldFolder = AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Type == MailFolderType.Old);
            }
            MoveMessages(source, oldFolder, emailRows, success =>
            {
                if (success)
                {
                    MarkMessagesAsSeen(oldFolder, emailRows);
                }
            });
        }

        /// <summary>
        /// Splits uids into batches of at most MaxJasRequestsPerCall and sends one bulk JAS request
        /// per batch. The callback fires once per batch with that batch's items, so callers may be
        /// called several times. With null or empty uids nothing is sent and the callback is never
        /// invoked.
        /// </summary>
        public void BulkGetMessagesAsync(string folder, IEnumerable<string> uids, CancellationToken cancellationToken, bool blockContentsFromUnknonwnSender = true, Action<bool, IEnumerable<EmailData>> callback = null, bool needsMainThread = true)
        {
            if (uids != null && uids.Any())
            {
                //This breaks the request into smaller batches which cannot be too large for the JAS API.
                foreach(var i in Enumerable.Range(0,(int)Math.Ceiling((float)uids.Count()/(float)MaxJasRequestsPerCall)))
                {
                    // Example: with 250 uids and a batch size of 100, Ceiling(2.5) gives 3 batches
                    // covering uids 0–99, 100–199 and 200–249. uids is enumerated again for every
                    // Count, Skip and Take, so a lazy sequence is re-evaluated each time.
                    var batch = uids.Skip(i * MaxJasRequestsPerCall).Take(MaxJasRequestsPerCall);
                    
                    //create the request json for send to server
                    List<GetMessageRequest> req = new List<GetMessageRequest>();
                    foreach (var uid in batch)
                    {
                        // The single blocking flag sets both stripping options, so images and
                        // links from unknown senders are always stripped or kept together.
                        req.Add(new GetMessageRequest { MessageId = uid, Folder = folder, StripImagesFromUnknownSenders = blockContentsFromUnknonwnSender, StripLinksFromUnknownSenders = blockContentsFromUnknonwnSender});
                    }

                    //SUPERHACK a brief pause seems to fix JAS not being able to find message IDs
                    System.Threading.Thread.Sleep(1000);
                    // Cancellation is checked after the one-second pause and before each batch is
                    // sent. Batches already sent still deliver their callbacks, while later
                    // batches are dropped without any callback.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // Only the success flag and the parsed items reach the caller; the raw
                    // response data is discarded.
                    BulkProcessJasResponses<EmailData>(req.ToJson(false), false, (success, data, items) =>
                    {
                        callback?.Invoke(success, items);
                    });
                }
            }
        }

        /// <summary>
        /// Fetches one message over JAS and reports success plus the parsed data, which may be
        /// null, to the callback. On success the message is also recorded as read in the local
        /// database, and it can be cached locally.
        /// </summary>
        public void GetMessageAsync(string uid, string folder, bool blockContentsFromUnknonwnSender = true, Action<bool, EmailData> callback = null, 
                                    bool needsMainThread = true, bool isAutomatic = false, bool skipErrorHandler = false, bool keepInCache = false)
        {
            _logger.Warn("Calling GetMessage");

            using (new Profiler("EmailModel.RestoreDeletedMessages"))
            {
                GetMessageRequest req = new GetMessageRequest { MessageId = uid, Folder = folder, StripImagesFromUnknownSenders = blockContentsFromUnknonwnSender, StripLinksFromUnknownSenders = blockContentsFromUnknonwnSender };
                var getRequestJson = req.ToJson();
                // AutomaticFlag is sent only for automatic fetches; user-triggered ones pass an
                // empty string.
                var reqState = JasRequest(getRequestJson, isAutomatic ? AutomaticFlag : String.Empty, (data, state) =>
                {
                    // The original request JSON is passed along with the response to
                    // LoadEmailItemData.
                    var emailData = LoadEmailItemData(data, getRequestJson);

                    // Success needs both a parsed result and its own IsSuccess flag, so a parse
                    // that yields null counts as failure.
                    var success = emailData != null && emailData.IsSuccess;
                    if (success)
                    {
                        // Records a Read action for this uid, with empty extra arguments, in the
                        // local database.
                        UpdateDBOnSuccessfullAction(MessageActionRequest.MessageActionType.Read.ToString(), string.Empty, string.Empty, new[] { uid });
                    }
                    _logger.Warn("GetMessage response success was: {0}", success);

                    if (callback != null)
                        callback(success, emailData);
                    // Caching runs after the callback, only on success with keepInCache. It
                    // inserts only when no row with this uid exists yet, so repeated fetches do
                    // not add duplicates.
                    if (success && keepInCache)
                        Database.Instance.WithUserContext(context =>
                        {
                            if (EmailData.GetMailDataById(uid, null, context) == null)
                            {
                                emailData.InsertOnSubmit(context);
                                Database.Instance.Submit(context, false);
                            }
                        });
                    // The handler's return value tells JasRequest whether the response was handled
                    // successfully.
                    return success;
                },
                null, false, skipErrorHandler);
                // JasRequest can return no state object. When it returns one, the main-thread
                // preference is applied to it after the request has been issued.
                if (reqState != null)
                {
                    reqState.NeadsMainThread = needsMainThread;
                }
            }
        }


        /// <summary>
        /// Convert an existing draft or reply item to an editable draft.
        /// </summary>
        /// <param name="uid">Id of the original email that we wish to draft based off.</param>
        /// <param name="folder">Original folder of the uid</param>
        public void EditDraft(string uid, string folder)
        {
            // The request JSON is built up front but used only on the JAS path.
            GetMessageRequest req = new GetMessageRequest { MessageId = uid, Folder = folder };
            string getRequestParam = req.ToJson();
            // Both paths hand the fetched message to PrepareEditableDraft with launchEditor true,
            // so the editor opens once the fetch completes.
            if (JwsSupport.UseJwsApi())
            {
                // The JWS path looks the message up by uid alone; the folder argument is not used
                // here.
                JwsSupport.Instance.GetMessageAndBody(uid, null, null, jwsMessagage =>
                {
                    PrepareEditableDraft(jwsMessagage, true);
                }, null, false);
            }
            else
            {
                JasRequest(getRequestParam, String.Empty, (streamOrString, state) =>
                {
                    var jasMessage = LoadEmailItemData(streamOrString, getRequestParam);
                    PrepareEditableDraft(jasMessage, true);

                    // PrepareEditableDraft has already been called even when parsing produced
                    // null; the return value only reports the result to JasRequest.
                    return jasMessage != null;
                });
            }
        }

        /// <summary>
        /// Wraps the message as a Draft compose container; the returned container is ignored by
        /// EditDraft.
        /// </summary>
        private static IMailData PrepareEditableDraft(IReadMailInfo originalDraft, bool launchEditor = false)
        {
            return CreateMailDataContainer(originalDraft, ComposeMailOption.Draft, launchEditor);
        }

        /// <summary>
        /// sessionId is the same id AutoSaveDraft uses as the key for local saves.
        /// </summary>
        public void CleanUpAutoSavedDraft(String sessionId)
        {
            Data.SavedDraft.Delete(sessionId);
        }

        public void ClearAutoSavedDrafts()
        {
            Data.SavedDraft.ClearAll();
        }

        /// <summary>
        /// Only when the AutoSaveDraft setting is on, each stored draft opens in its own forced-new
        /// compose window with the stored value as command data. Entries are not removed here; they
        /// stay until a later cleanup, a successful server save or a send.
        /// </summary>
        public void OpenAutoSavedDrafts()
        {
            if (MailSettings.Instance.AutoSaveDraft)
            {
                foreach (var kvp in Data.SavedDraft.GetAll())
                {
                    //Key is session id for cleanup after successful save or mail send
                    var commandData = new CommandData("composeMail") { forceNewWindow = true };
                    CommandHandler.Instance.HandleCommand(commandData, kvp.Value);
                }
            }
        }
        /// <summary>
        /// forceExpired stores DateTime.MinValue, so the next AutoSaveDraft sees an elapsed time
        /// far beyond any interval and syncs to the server if syncing is enabled.
        /// </summary>
        public void MarkAutoSavedTimestamp(String id, bool forceExpired = false)
        {
            autoSaveTimestamps[id] = forceExpired ? DateTime.MinValue : DateTime.Now;
        }

        /// <summary>
        /// The returned task completes with the server save result when a server save runs, with
        /// null when only a local save happens, and canceled when the server save does not run to
        /// completion or the token cancels before work starts. An exception during the work faults
        /// it, and a null draft starts no work and leaves the task uncompleted.
        /// </summary>
        public Task<ISavedMessage> AutoSaveDraft(string id, IMailData draft, CancellationToken cancellationToken, bool onlySaveToServer = false)
        {
            var retVal = new TaskCompletionSource<ISavedMessage>();
            if (draft != null)
            {
                Task.Run(() =>
                {
                    try
                    {
                        // onlySaveToServer skips the local database copy.
                        if (!onlySaveToServer)
                        {
                            //Save draft locally in db
                            Data.SavedDraft.Save(id, draft);
                        }

                        DateTime lastSaveTime = DateTime.MinValue;

                        // With no stored timestamp, lastSaveTime stays MinValue and this is the
                        // session's first auto-save.
                        var firstAutoSaveOnSession = (!autoSaveTimestamps.TryGetValue(id, out lastSaveTime));

                        // Example: last host save 45 seconds ago with an interval of 60 seconds
                        // gives false, so only the local copy is written.
                        var intervalExpired = DateTime.Now.Subtract(lastSaveTime).TotalSeconds >= AutoSaveOnHostInterval;

                        logger.Warn("Auto saved - ID: {0}", id);
                        // A server save happens when the caller forces it, or when TestConfig
                        // auto-save sync is enabled and this is the session's first save or the
                        // interval has elapsed.
                        if (onlySaveToServer || (Util.PrefsHandler.TestConfig.AutoSaveSyncEnabled && (firstAutoSaveOnSession || intervalExpired)))
                        {
                            // The timestamp is set before the save starts, so a failed server save
                            // still delays the next attempt by a full interval.
                            MarkAutoSavedTimestamp(id);
                            // A successful server save deletes the local copy so
                            // OpenAutoSavedDrafts won't reopen it. The false argument turns off
                            // the attachment size check for auto-saves.
                            SaveDraftMessage(draft, (bool success, String err) =>
                            {
                                if (success)
                                {
                                    //clean up local version
                                    Data.SavedDraft.Delete(id);
                                }

                            }, false).ContinueWith(t =>
                            {
                                // The result passed on is whatever SaveDraftMessage produced,
                                // which JwsSaveDraftMessage sets to null.
                                if (t.Status == TaskStatus.RanToCompletion)
                                {
                                    retVal.TrySetResult(t.Result);
                                }
                                else
                                {
                                    retVal.TrySetCanceled();
                                }
                            });
                        }
                        else
                        {
                            retVal.TrySetResult(null);
                        }
                    }
                    catch (Exception e)
                    {
                        retVal.TrySetException(e);
                    }
                }, cancellationToken).ContinueWith(t =>
                {
                    // This continuation only handles cancellation of the outer task, which happens
                    // when the token fires before the delegate runs; faults are already handled
                    // inside the delegate.
                    if (t.IsCanceled)
                    {
                        retVal.TrySetCanceled();
                    }
                });
            }
            return retVal.Task;
        }

        /// <summary>
        /// A null source gives a null list, not an empty one, so that header field stays null. A
        /// null entry gives an address with null email and name.
        /// </summary>
        private List<JwsEmailAddress> ConvertEmailAddressList(IList<IEmailAddress> source)
        {
            List<JwsEmailAddress> retVal = null;
            if (source != null)
            {
                retVal = new List<JwsEmailAddress>(); //Auto-convert Jas to Jws
                foreach (var addr in source)
                {
                    retVal.Add(new JwsEmailAddress { email = addr?.Email, name = addr?.Name });
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds a JWS save payload aimed at the drafts folder. From and reply-to both use
        /// message.From, and the display name comes from the user's mail info. The HTML part is
        /// empty in plain-text mode, while the text part is always derived from the body by
        /// HtmlToText.
        /// </summary>
        public JwsSaveMessage ConvertIMailData(IMailData message, bool hostTimeOnly = false)
        {
            var retVal = new JwsSaveMessage(
                new JwsMessageData()
                {
                    headers = new JwsHeaders
                    {
                        to = ConvertEmailAddressList(message.Tos),
                        cc = ConvertEmailAddressList(message.CCs),
                        bcc = ConvertEmailAddressList(message.BCCs),
                        subject = message.Subject
                    },
                    folder = new JwsMinimalFolder() { id = JwsSupport.Instance.DRAFTS_FOLDER },
                    fromEmail = message.From,
                    fromName = JwsSupport.Instance.UserMailInfo.sendingName,
                    replyToEmail = message.From,
                    replyToName = JwsSupport.Instance.UserMailInfo.sendingName,
                    csid = String.IsNullOrEmpty(message.Csid) ? DateUtil.JavaTimeNow().ToString() : message.Csid,
                    spame = null
                },
                message.PlainTextMode ? String.Empty : message.MessageBody,
                TextFilter.Instance.HtmlToText(message.MessageBody)
            );

            //Manually set isRead to true
            retVal.message.isRead = true;

            // Only messages with JWS ids are linked as reply or forward: replied is true for Reply
            // and ReplyAll and false for Forward, and newMessage is cleared.
            if (message.Id.IsJwsMailId())
            {
                if (message.ComposeOption == ComposeMailOption.Reply || message.ComposeOption == ComposeMailOption.ReplyAll 
                    || message.ComposeOption == ComposeMailOption.Forward)
                {
                    retVal.message.inReplyTo = new JwsInReplyTo
                    {
                        replied = (message.ComposeOption != ComposeMailOption.Forward),
                        messageReference = new JwsMessageReference { id = message.Id },
                    };
                    retVal.message.newMessage = false;
                }
            }
            // When an existing draft uid is present, actions are cleared from the payload.
            if (!String.IsNullOrWhiteSpace(message.DraftUid))
            {
                if (String.IsNullOrEmpty(retVal.message.csid))
                {
                    //Without a csid, identify the draft by its id
                    retVal.message.id = message.DraftUid;
                }
                retVal.actions = null;
            }

            // The comparison with true also handles a null Attachments collection, which takes the
            // else branch.
            if (true == message.Attachments?.Any())
            {
                //Add attachments to the draft body
                var fileIndex = 0;
                // Attachments go on simpleBody, and the list is pre-sized to the attachment count.
                retVal.simpleBody.attachments = new List<JwsAttachment>(message.Attachments.Count);

                foreach (var attachment in message.Attachments)
                {
                    // Determine disposition by whether or not we have content id, otherwise we must guess based on other hints
                    var att = new JwsAttachment()
                    {
                        disposition = attachment.JwsDisposition,
                        contentId = attachment.ContentId,
                    };
                    //Set message reference to original email if this is an attachment from a forwarded email
                    var remoteAtt = attachment as JwsAttachment;
                    // A remote JWS attachment points at the original message id and its part id,
                    // so the server can take it from the existing message instead of an upload.
                    if (remoteAtt != null)
                    {
                        att.messageReference = new JwsMessageReference { id = message.Id, pid = remoteAtt.partId };
                    }

                    // Only local attachments get multipart names, numbered in order. Example:
                    // [local, remote, local] gives file0, none, file1. Content ids are wrapped in
                    // angle brackets, so "abc " becomes "<abc>", and an empty one becomes a new
                    // GUID in brackets.
                    if (!attachment.IsRemote)
                    {
                        att.multipartName = string.Format("multipart://file{0}", fileIndex++);

                        //If we don't have a content id, create one for the multipart reference
                        if (String.IsNullOrEmpty(att.contentId))
                        {
                            att.contentId = "<" + Guid.NewGuid().ToString() + ">";
                        }
                        else if (!att.contentId.StartsWith("<"))
                        {
                            att.contentId = "<" + att.contentId.Trim() + ">";
                        }
                    }

                    // With no disposition, "inline" is used only for a LocalAttachment with
                    // IsInline true; anything else becomes "attachment".
                    if (String.IsNullOrEmpty(att.disposition))
                    {
                        att.disposition = ((attachment as LocalAttachment)?.IsInline == true) ? "inline" : "attachment";
                    }
                    retVal.simpleBody.attachments.Add(att);
                }
                // With attachments carried on simpleBody, the message-level attachment list and
                // count are cleared; with none, the count is set to 0.
                retVal.message.attachments = null;
                retVal.message.attachmentCount = null;
            }
            else
            {
                retVal.message.attachmentCount = 0;
            }

            // The save path passes true here and drops changedTime; the send path keeps it.
            if (hostTimeOnly)
            {
                retVal.message.changedTime = null;
            }
            return retVal;
        }

        /// <summary>
        /// Returns a canceled task when the size check fails, after passing the size-limit message
        /// to the callback. Otherwise the task completes with null once the server responds,
        /// whether or not it errored, and the callback gets the inverse of IsErrored with empty
        /// text. A null message does nothing and leaves the task uncompleted.
        /// </summary>
        public Task<ISavedMessage> JwsSaveDraftMessage(IMailData message, Action<bool, String> asyncCallback = null, bool attachmentsSizeCheck = true,
            String autoSaveId = "", Action<UploadProgress> uploadProgressCallback = null)
        {
            var retVal = new TaskCompletionSource<ISavedMessage>();
            if (message != null)
            {
                if (attachmentsSizeCheck && ExceedsAttachmentSizeLimit(message))
                {
                    if (asyncCallback != null)
                    {
                        asyncCallback(false, String.Format(Properties.Resources.ErrorAttachmentTooLargeStringFormat, AttachmentLimitInMB));
                    }
                    retVal.TrySetCanceled();
                    return retVal.Task;
                }
                // This changes the caller's message object, not a copy.
                if (message.MessageBody == null)
                {
                    message.MessageBody = String.Empty; //necessary for draft agent to save
                }
                var jMessage = ConvertIMailData(message, true); //serializes IMailData into equivalent JwsSaveMessage object for transmit
                // Only local attachments are uploaded; remote ones are referenced inside the
                // payload.
                JwsSupport.Instance.SaveMessage(jMessage, null, null, message.Attachments?.GetLocalAttachments(), (data, state) =>
                {
                    // The local auto-saved copy is removed only when there is no severe or JWS
                    // error, the auto-save setting is on and an auto-save id was given.
                    if (!state.HasSevereError()
                        && !state.HasJwsError()
                        && MailSettings.Instance.AutoSaveDraft
                        && !String.IsNullOrWhiteSpace(autoSaveId)) //No severe errors and in-progess draft: delete the local autosaved instance
                    {
                        Data.SavedDraft.Delete(autoSaveId);
                    }
                    asyncCallback?.Invoke(!state.IsErrored(), "");
                    retVal.TrySetResult(null);
                    return true;
                }, null, uploadProgressCallback);
            }
            return retVal.Task;
        }

        public Task<ISavedMessage> SaveDraftMessage(IMailData message, Action<bool, String> asyncCallback = null, bool attachmentsSizeCheck = true, 
            String autoSaveId = "", Action<UploadProgress> uploadProgressCallback = null)
        {
            return JwsSaveDraftMessage(message, asyncCallback, attachmentsSizeCheck, autoSaveId, uploadProgressCallback);
        }

        /// <summary>
        /// Checks the attachment size, then in HTML mode rewrites the body via
        /// ExtractEmbededImages, which overwrites message.MessageBody on the caller's object, and
        /// sends. An oversized message returns after the callback without any request.
        /// </summary>
        public void JwsSendMessage(IMailData message, Action<bool, String> asyncCallback = null, String autoSaveId = "",
             Action<UploadProgress> uploadProgressCallback = null)
        {
            if (ExceedsAttachmentSizeLimit(message))
            {
                if (asyncCallback != null)
                {
                    asyncCallback(false, String.Format(Properties.Resources.ErrorAttachmentTooLargeStringFormat, AttachmentLimitInMB));
                }
                return;
            }
            //Send Message V2 only inline embeds attachments when in the "cid" format.
            if (!message.PlainTextMode)
            {
                message.MessageBody = TextFilter.Instance.ExtractEmbededImages(message.MessageBody, message.Attachments, true);
            }
            JwsSaveMessage jMessage = ConvertIMailData(message);
            JwsSupport.Instance.SendMessage(jMessage, null, null, message.Attachments?.GetLocalAttachments(), (data, state) =>
            {
                //Delete the local autosaved draft if auto-save is enabled
                if (!state.HasSevereError()
                    && !state.HasJwsError()
                    && MailSettings.Instance.AutoSaveDraft
                    && !String.IsNullOrWhiteSpace(autoSaveId)) //No severe errors and in-progess draft: delete the local autosaved instance
                {
                    Data.SavedDraft.Delete(autoSaveId);
                }
                string err = string.Empty;

                // An errored state whose JWS error number is 0 (default int) keeps the empty error
                // text.
                if (state.IsErrored() && state.JwsErrorNum != default(int)) // Error
                {
                    // REQUEST_NOT_UNDERSTOOD maps to the missing-data message; any other number is
                    // looked up, with the empty string as fallback.
                    if (JwsSupport.REQUEST_NOT_UNDERSTOOD == state.JwsErrorNum) // mail missing data;
                    {
                        err = QuavaVex.Properties.Resources.ErrorSendMailMissingData;
                    }
                    else
                    {
                        err = QuavaVex.Jws.JwsRequestor.Instance.LookupErrorMessage(state.JwsErrorNum, err);
                    }
                }

                asyncCallback?.Invoke(!state.IsErrored(), err);

                // If the send succeeded and sent mail is saved locally,
                // fetch the sent message and alias a copy in the local folders.
                if (!state.IsErrored() && MailSettings.Instance.SaveSentMailLocally)
                {
                    // Only the sent message id from the response is used to fetch the copy for the
                    // local alias.
                    var csid = JwsReadData.JwsSentCsid(data);
                    var updatedId = JwsReadData.JwsSentId(data);
                    JwsSupport.Instance.GetMessageAndBody(updatedId, null, null, (messageData) =>
                    {
                        //Create an alias to Sent or Read in the Local DB (depending on the setting we are in)
                        EmailLocalFolders.AliasMailToSentOrRead(true, updatedId, messageData);
                    }, null, false, true, true, false);
                }

                return true;
            }, null, uploadProgressCallback);
        }

        /// <summary>
        /// The address book step runs before the send and may show a blocking confirmation dialog;
        /// declining it still lets the send go ahead.
        /// </summary>
        public void SendMessage(IMailData message, Action<bool, String> asyncCallback = null, String autoSaveId = "",
            Action<UploadProgress> uploadProgressCallback = null, bool enableAddMissingEmailsToAB = true)
        {
            if (enableAddMissingEmailsToAB)
            {
                CheckAndAddMissingEmailsToAddressBook(message);
            }
            JwsSendMessage(message, asyncCallback, autoSaveId, uploadProgressCallback);
        }

        /// <summary>
        /// Runs only when the block-all-but-people-I-know setting is on; collects To, CC and BCC
        /// addresses for the address book check.
        /// </summary>
        public void CheckAndAddMissingEmailsToAddressBook(IMailData message)
        {
            if (MailSettings.Instance.EnableBlockAllButPeopleIKnow && message != null)
            {
                List<string> emails = new List<System.String>();

                if (message?.Tos?.Count > 0)
                {
                    emails.AddRange(message.Tos.Select(a => a.Email));
                }
                if (message?.CCs?.Count > 0)
                {
                    emails.AddRange(message.CCs.Select(a => a.Email));
                }
                if (message?.BCCs?.Count > 0)
                {
                    emails.AddRange(message.BCCs.Select(a => a.Email));
                }
                AddMissingEmailsToAddressBook(emails);
            }
        }
        /// <summary>
        /// Only IReadMailInfo items add addresses; other IMailInfo items are skipped.
        /// </summary>
        public void CheckAndAddMissingEmailsToAddressBook(IEnumerable<IMailInfo> messages)
        {
            if (MailSettings.Instance.EnableBlockAllButPeopleIKnow && messages != null)
            {
                List<string> emails = new List<System.String>();

                foreach (IMailInfo m in messages)
                {
                    //Basic Mail Info doesn't have to, cc, and bcc addresses
                    if (m is IReadMailInfo readInfo)
                    {
                        if ((readInfo.to?.Count ?? 0) > 0)
                        {
                            emails.AddRange(readInfo.to.Select(a => a.Email));
                        }
                        if ((readInfo.cc?.Count ?? 0) > 0)
                        {
                            emails.AddRange(readInfo.cc.Select(a => a.Email));
                        }
                        if ((readInfo.bcc?.Count ?? 0) > 0)
                        {
                            emails.AddRange(readInfo.bcc.Select(a => a.Email));
                        }
                    }
                }

                AddMissingEmailsToAddressBook(emails);
            }
        }
        private void AddMissingEmailsToAddressBook(List<string> emails)
        {
            var hasAskedForConfirmation = false;
            var missingEmails = new List<string>();
            foreach (var email in emails.Distinct(StringComparer.InvariantCultureIgnoreCase))
            {
                if (!String.IsNullOrWhiteSpace(email) && AddressBook.GetFirstOrDefault(entry => entry.MatchesEmail(email)) == null)
                {
                    if (!hasAskedForConfirmation)
                    {
                        if (QuavaVex.Views.MessageBoxEx.SelectedButton.OK != DialogHandler.ShowLanravexMessage(QuavaVex.Properties.Resources.AddToAddressBookCaption,
                                QuavaVex.Properties.Resources.AddToAddressBookMessage, QuavaVex.Properties.Resources.AddToAddressBookCancelLabel,
                                false, isButtonOrangeRight: true, okLabel: QuavaVex.Properties.Resources.AddToAddressBookOkLabel))
                        {
                            //Cancel out of the confirm
                            return;
                        }
                        hasAskedForConfirmation = true;
                    }
                    missingEmails.Add(email);
                }
            }

            // Only a confirmed dialog with at least one missing address leads to a single
            // CreateMultipleAddresses call for all of them.
            if (hasAskedForConfirmation && missingEmails.Count > 0 && missingEmails.Count > 0)
            {
                QuavaVex.Jws.JwsSupport.Instance.CreateMultipleAddresses(out _, missingEmails.ToList(), null, response =>
                {
                    // A non-empty response is logged, counted in a metric event and published as
                    // ContactsUpdated so listeners can refresh.
                    if (response != null && response.Count > 0)
                    {
                        this.logger.Debug("Added {0} missing emails to address book from recipient list.", response.Count);
                        Metrics.Instance.TrackEvent("AddMissingEmailsToAB", new Dictionary<string, string>{ { "c_int1", response.Count.ToString() } });
                        GlobalEventHandler.Instance.GetEvent<Events.ContactsUpdated>().Publish(response);
                    }
                });
            }
        }

        #endregion
    }
}
