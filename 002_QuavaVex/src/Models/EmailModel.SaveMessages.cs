/*
 * Sends outgoing mail, builds compose data for forwards and replies, saves or moves messages into
 * local folders, and copies server-side actions into the local database and the folder list on
 * screen. Most paths branch on JwsSupport.UseJwsApi(): when it is true the work goes to
 * JwsSupport, and otherwise the code uses the local user database and JAS requests. Local-folder
 * saves share one pair of progress counters guarded by saveMessageLock. SaveMessagesToLocalFolder
 * opens or extends a run, and WrapUpSaveMessageAction advances it per message and publishes
 * throttled MessageSavedEvent updates. MessageDownloadsDone or a failed server fetch closes the
 * run by resetting both counters to zero. Most work runs on background tasks or in response
 * handlers, so results come back through callbacks and events rather than return values.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jas.Enums;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Util.Commands;
using QuavaVex.Util;
using CefSharp;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        /// <summary>
        /// Runs the whole send loop on a thread-pool task. Each draft is sent through
        /// JwsSupport.SendDraftMessage, and its response handler records success in a per-draft
        /// flag. That flag then decides whether a copy of the sent message is stored in the local
        /// sent folder.
        /// </summary>
        public async Task SendDrafts(IEnumerable<IMailInfo> drafts, IEnumerable<string> uids = null, Action<bool> sentCallback = null)
        {
            await Task.Run(() =>
            {
                // When uids is given, only drafts whose uid appears in it are sent. A null uids
                // sends every draft passed in.
                if (uids != null)
                {
                    // Where is lazy, so the filter is applied again on every enumeration,
                    // including the drafts.Count() inside the response handler.
                    drafts = drafts.Where(row => uids.Contains(row.uid));
                }
                // Adds any missing recipient addresses to the address book for the whole batch
                // before any draft is sent.
                CheckAndAddMissingEmailsToAddressBook(drafts);
                foreach (var draft in drafts)
                {
                    bool sentSuccessfully = false;
                    // The draft is cast with as, and message.id is read later for the local-copy
                    // step.
                    JwsMessageData message = draft as JwsMessageData;
                    JwsSupport.Instance.SendDraftMessage(message, null, null, null, new WebRequestJsonReader((JObject Data, WebRequestState state) =>
                    {
                        sentSuccessfully = !state.IsErrored();

                        // Error dialogs appear only when the batch holds exactly one draft. A
                        // multi-draft send reports failures only through sentCallback.
                        if (!sentSuccessfully && drafts.Count() == 1)
                        {
                            // A REQUEST_NOT_UNDERSTOOD error shows the missing-data text instead
                            // of the generic error message.
                            if (JwsSupport.REQUEST_NOT_UNDERSTOOD == state.JwsErrorNum)
                            {
                                JwsRequestor.Instance.ShowErrorMessage(state, Resources.ErrorSendMailMissingData);
                            }
                            else
                            {
                                JwsRequestor.Instance.ShowErrorMessage(state);
                            }
                        }

                        // Called from inside the response handler each time it runs, with that
                        // draft's result, so a batch of three drafts produces three calls.
                        sentCallback?.Invoke(sentSuccessfully);
                        return true;
                    }));

                    // Save sent message to local folder.
                    if (sentSuccessfully && MailSettings.Instance.SaveSentMailLocally)
                    {
                        // Already saved locally after send.
                        if (true != EmailLocalFolders.IsSavedLocal(message.id))
                        {
                            // Fetches the sent message together with its body, then copies it into
                            // the automatic local sent folder from the completion callback.
                            JwsSupport.Instance.GetMessageAndBody(message.id, null, null, (JwsMessageData sentMessage) =>
                            {
                                // Copy sent message to local sent folder.
                                EmailLocalFolders.CopyEmailToAutoLocalFolder(null, true, sentMessage.id, sentMessage);
                            }, null, false, true, false);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Uses the cached drafts folder when it holds any messages. Otherwise it asks the server
        /// for the drafts folder and sends whatever comes back.
        /// </summary>
        public async Task JwsSendAllDrafts(IEnumerable<string> uids = null)
        {
            var cache = JwsSupport.Instance.MessageCache.GetFolder(
               JwsSupport.Instance.DRAFTS_FOLDER, false, true);


            // A null cache makes cache?.Count null, and the comparison with 0 is then false, so a
            // missing cache also falls through to the server fetch.
            if (cache?.Count > 0)
            {
                await SendDrafts(cache.Values, uids);
            }
            else
            {
                JwsSupport.Instance.GetMessages(JwsSupport.Instance.DRAFTS_FOLDER, null, 0, null, (messages) =>
                {
                    // This call is not awaited, so the task returned by JwsSendAllDrafts can
                    // finish before these drafts are sent.
                    SendDrafts(messages, uids);
                });
            }
        }

        /// <summary>
        /// Sends every draft, with no uid filter and no per-draft callback.
        /// </summary>
        public async Task SendAllDrafts()
        {
            await JwsSendAllDrafts();
        }

        /// <summary>
        /// Passes a null body getter, and the full overload replaces it with one that loads the
        /// whole body and also forces loadParentBody to false.
        /// </summary>
        public static void ForwardOrReplyEmail(ComposeMailOption option, IReadMailInfo sourceMail)
        {
            ForwardOrReplyEmail(option, sourceMail, null, true);
        }

        /// <summary>
        /// Forward/Reply/ReplyAll email.
        /// </summary>
        /// <param name="option">Forward/Reply/ReplyAll</param>
        /// <param name="sourceMail">Selected email</param>
        public static void ForwardOrReplyEmail(ComposeMailOption option, IReadMailInfo sourceMail, Action<IReadMailInfo, Action<object>> GetSelectedMailBody, bool loadParentBody)
        {
            // With no getter supplied, a default one is used. It loads the body adjusted for
            // display, converts it to email HTML and passes the result to setBody.
            if (GetSelectedMailBody == null)
            {
                // No selection: load the whole body, then compose as with a selection.
                GetSelectedMailBody = async (mail, setBody) => setBody(TextFilter.Instance.ToEmailHtml(await mail.GetBodyAdjustedForDisplayAsync(true, null, null), false));
                // The default getter already supplies the full body, so the parent body is not
                // loaded a second time while the container is built.
                loadParentBody = false;
            }
            IMailData emailData = CreateMailDataContainer(sourceMail, option, false, loadParentBody, true);
            // Removes the text matched by imageHeaderMatch and then the text matched by
            // renderImageMatch, in that order, so the new message carries no embedded-image
            // markup.
            if (emailData.MessageBody != null)
            {
                var removedEmbeddedImages = imageHeaderMatch.Replace(emailData.MessageBody, string.Empty);
                emailData.MessageBody = renderImageMatch.Replace(removedEmbeddedImages, string.Empty);
            }
            // Recipients are cleared for every option. A forward leaves them empty, and the reply
            // branch fills them again below.
            emailData.Tos = null;
            emailData.CCs = null;
            emailData.BCCs = null;
            var forwadedMessage = new StringBuilder();

            switch (option)
            {
                case ComposeMailOption.Forward:
                    // Builds an HTML header block for the forward: a rule, then From, an optional
                    // Reply-To, To, an optional Cc, Sent and Subject, each ending in <br>, and
                    // finally a blank line before the quoted body.
                    emailData.ReplyPrefix = Resources.ForwardedSubjectStringPrefix;

                    forwadedMessage.Append("<hr>");
                    // An empty From list gives an empty sender, so any non-blank reply address
                    // then passes the Reply-To test.
                    var fromEmail = sourceMail.from.Count > 0 ? sourceMail.from[0].Email : string.Empty;
                    forwadedMessage.AppendFormat(Resources.ForwardedMailFromFormat, fromEmail);
                    forwadedMessage.Append("<br>");
                    // The Reply-To line is added only when the reply address is not blank and
                    // differs from the first From address.
                    if (!String.IsNullOrWhiteSpace(sourceMail.PrimaryReplyAddress) && sourceMail.PrimaryReplyAddress != fromEmail)
                    {
                        forwadedMessage.AppendFormat(Resources.ForwardedMailReplyToFormat, sourceMail.PrimaryReplyAddress);
                        forwadedMessage.Append("<br>");
                    }
                    // Unlike cc, the to list is used without a null check.
                    forwadedMessage.AppendFormat(Resources.ForwardedMailToFormat, string.Join(", ", sourceMail.to.Select(e => e.Email)));
                    forwadedMessage.Append("<br>");
                    if (sourceMail.cc != null && sourceMail.cc.Count > 0)
                    {
                        forwadedMessage.AppendFormat(Resources.ForwardedMailCcFormat, string.Join(", ", sourceMail.cc.Select(e => e.Email)));
                        forwadedMessage.Append("<br>");
                    }
                    forwadedMessage.AppendFormat(Resources.ForwardedMailSentFormat, MailAndBodyInfoExtensions.ReceivedTimeStamp(sourceMail));
                    forwadedMessage.Append("<br>");
                    forwadedMessage.AppendFormat(Resources.ForwardedMailSubjectFormat, sourceMail.subject);
                    forwadedMessage.Append("<br><br>");

                    // The earlier default means the getter is never null at this point, so this
                    // branch always hands off to the getter and returns.
                    if (GetSelectedMailBody != null)
                    {
                        // Compose starts only inside the setBody callback, so the forward window
                        // opens once the body is available, which may be after this method has
                        // returned.
                        GetSelectedMailBody(sourceMail, selection =>
                        {
                            forwadedMessage.Append(selection.ToString());

                            // The quoted-message prefix is emptied because the header block built
                            // above already comes before the forwarded text.
                            emailData.QuotedMessagePrefix = "";
                            emailData.MessageBody = forwadedMessage.ToString();

                            var commandDataForward = new CommandData("composeMail")
                            {
                                forceNewWindow = true,
                            };

                            CommandHandler.Instance.HandleCommand(commandDataForward, emailData);
                        });
                        return;
                    }
                    break;
                case ComposeMailOption.Reply:
                case ComposeMailOption.ReplyAll:
                    {
                        // A reply goes to the source mail's primary reply address, entered as
                        // typed text rather than a parsed address.
                        emailData.Tos = new List<IEmailAddress>() { new EmailAddress() { userInputForm = sourceMail.PrimaryReplyAddress } };

                        if (option == ComposeMailOption.ReplyAll)
                        {
                            // Removes the user's own address from the original To list, matching
                            // case-insensitively on the active screen name followed by @. With
                            // screen name sam, Sam@host is dropped but samuel@host is kept,
                            // because @ must follow the name at once. Duplicates are not removed,
                            // so a sender also listed in To appears twice.
                            var Tos = sourceMail.to.Where(d => !d.Email.StartsWith(UserAccount.ActiveScreenname + "@", StringComparison.InvariantCultureIgnoreCase)).ToList();
                            if (Tos != null)
                            {
                                Tos.ForEach(emailData.Tos.Add);
                            }

                            if (sourceMail.cc != null)
                            {
                                // Cc recipients are filtered with the same own-address rule. When
                                // the source has no cc list, CCs stays null.
                                emailData.CCs = sourceMail.cc.Where(d => !d.Email.StartsWith(UserAccount.ActiveScreenname + "@", StringComparison.InvariantCultureIgnoreCase)).ToList();
                            }
                        }

                        emailData.ReplyPrefix = Resources.ReplySubjectStringPrefix;
                        // The quote line is filled with the received timestamp and the first From
                        // address, or an empty string when there is none.
                        emailData.QuotedMessagePrefix = string.Format(Resources.RepliedMailQuotedMessagePrefixStringFormat, MailAndBodyInfoExtensions.ReceivedTimeStamp(sourceMail), sourceMail.from.Count > 0 ? sourceMail.from[0].Email : string.Empty);

                        if (GetSelectedMailBody != null)
                        {
                            GetSelectedMailBody(sourceMail, selection =>
                            {
                                // For replies the selection becomes the whole body, and the quote
                                // prefix set above is kept.
                                emailData.MessageBody = selection.ToString();

                                var commandData = new CommandData(
                                    "composeMail")
                                {
                                    forceNewWindow = true,
                                };

                                CommandHandler.Instance.HandleCommand(commandData, emailData);
                            });
                        }

                        break;
                    }
                // Any other compose option returns without opening a compose window.
                default:
                    return;
            }
        }

        /// <summary>
        /// Returns at once and runs the send on a thread-pool task. With a callback,
        /// SendDraftComplete runs on that task and its result and error text go to the callback.
        /// </summary>
        public void SendDraftMessages(Action<bool, string> asyncCallback = null, params string[] uids)
        {
            Task.Run(() =>
            {
                if (asyncCallback != null)
                {
                    string error = null;
                    bool result = SendDraftComplete(uids, out error);

                    asyncCallback(result, error);
                }
                else
                {
                    // Without a callback, the result and error text are discarded. The only
                    // feedback is ShowErrorMessage, and only if SendDraftComplete throws.
                    Task<bool> task = new Task<bool>(() =>
                    {
                        string error = null;
                        return SendDraftComplete(uids, out error);
                    });

                    // The OnlyOnFaulted continuation runs only for a faulted task, so a normal
                    // false return shows nothing.
                    task.ContinueWith((Task failedTask) =>
                    {
                        ShowErrorMessage(failedTask);
                    }, TaskContinuationOptions.OnlyOnFaulted);

                    task.Start();
                }
            });
        }

        /// <summary>
        /// Sends a JAS forward action for the given uids in folder. It parses the response, logs a
        /// failure, and reports success or failure to the callback.
        /// </summary>
        public void ForwardMessage(string folder, Action<bool> callback, params string[] uids)
        {
            string requestJson = MessageActionRequest.CreateForwardRequest(folder, uids).ToJson();
            JasRequest(requestJson, string.Empty, new WebRequestDataReader((StreamOrString stream, WebRequestState state) =>
            {
                string responseText; MessageActionResponse response;
                bool success = ReadMessageActionResponse(stream, out responseText, out response);

                if (!success)
                {
                    logger.Error("EmailModel.ForwardMessage Failed.");
                }

                if (callback != null)
                {
                    callback(success);
                }

                // Returning true from the reader ends handling of this response.
                return true;
            }));
        }

        /// <summary>
        /// Uses the 'Move' messagea action to move the uids from Trash back into their original folder.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="uids"></param>
        public void RestoreDeletedMessages(string source, IEnumerable<string> uids)
        {
            // On the JWS path the rows are removed from the folder list on screen, with the trash
            // folder passed in, and the messages are then moved from source to the inbox, not to
            // any recorded original folder.
            if (JwsSupport.UseJwsApi())
            {
                RemoveEmailsFromCurrentFolder(uids, JwsSupport.Instance.TRASH_FOLDER);
                JwsSupport.Instance.MoveMessages(GetJwsFolderId(source), JwsSupport.Instance.INBOX_FOLDER, uids);
                return;
            }

            // On the JAS path the uids go through BulkMessageActionWrapper, which calls this
            // builder once per batch to get that batch's request.
            BulkMessageActionWrapper(uids, (IEnumerable<string> batchedIds) =>
            {
                // Rows are removed from the list on screen only when the folder being restored
                // from is the one on screen.
                if (source == this.CurrentFolder)
                {
                    RemoveEmailsFromCurrentFolder(batchedIds, JwsSupport.Instance.TRASH_FOLDER);
                }

                // Each batch becomes a Move request from source to the inbox's JAS folder type.
                var jasRequest = new MessageActionRequest()
                {
                    Folder = source,
                    DestinationFolder = MailFolderType.Inbox.GetJasType(),
                    MessageAction = MessageActionRequest.MessageActionType.Move,
                };
                jasRequest.AddUids(source, batchedIds);
                return jasRequest;
            });
        }

        /// <summary>
        /// Count of messages finished in the current save run. Each get and set takes
        /// saveMessageLock on its own, so a compound update such as ++ is atomic only when the
        /// caller already holds that lock. WrapUpSaveMessageAction holds it, and Monitor locks can
        /// be taken again by the same thread.
        /// </summary>
        private int MessagesProcessed
        {
            get
            {
                lock (saveMessageLock)
                {
                    return messageProcessed;
                }
            }
            set
            {
                lock (saveMessageLock)
                {
                    messageProcessed = value;
                }
            }
        }

        /// <summary>
        /// Size of the current save run, guarded the same way. The += in SaveMessagesToLocalFolder
        /// does its read and its write under separate lock acquisitions.
        /// </summary>
        private int TotalMessagesToProcess
        {
            get
            {
                lock (saveMessageLock)
                {
                    return totalMessagesToProcess;
                }
            }
            set
            {
                lock (saveMessageLock)
                {
                    totalMessagesToProcess = value;
                }
            }
        }

        /// <summary>
        /// Saves mails to specified folder- remote or local.
        /// </summary>
        /// <param name="source">The folder where the mails are saved.</param>
        /// <param name="list">List of mails to save.</param>
        /// <param name="destination">may be either remote folder path (string) or local mail folder (for local folders)</param>
        /// <param name="move">move instead of copy</param>
        /// <param name="saveAttachments">Boolean which tells if attachments need to be saved or not.</param>
        public void SaveMessagesToLocalFolder(MailFolderBase source, IEnumerable<IMailInfo> list, object destination, bool move = false, bool saveAttachments = false)
        {
            // Progress bookkeeping runs unless the JWS API is active and the source is a local
            // folder. A null source counts as not local.
            if (!JwsSupport.UseJwsApi() || source?.IsLocal != true)
            {
                // Update total progress.
                var addToTotal = 0;
                // A null or empty list adds 0 to the run.
                if (list?.Any() ?? false)
                {
                    addToTotal = list.Count();
                }
                // If the previous run has finished or no run is open, a new run starts and a
                // Preparing event is published. Otherwise the new messages extend the open run:
                // with 5 of 10 saved, saving 4 more gives 5 of 14.
                if (MessagesProcessed >= TotalMessagesToProcess || TotalMessagesToProcess == 0)
                {
                    TotalMessagesToProcess = addToTotal;
                    MessagesProcessed = 0;

                    GlobalEventHandler.Instance.GetEvent<MessageSavedEvent>().Publish(new MessageSavedEventArgs(UserAccount.ActiveScreenname) { Preparing = true, Total = TotalMessagesToProcess });
                }
                else
                {
                    TotalMessagesToProcess += addToTotal;
                }
            }

            // Saving needs a non-empty list, a current folder and a destination. If any is
            // missing, the else branch logs which one.
            if (list != null && list.Any() && currentFolder != null && destination != null)
            {
                var destinationPath = String.Empty;
                var destinationFolder = String.Empty;
                DateTime startTime = DateTime.MinValue;
                DateTime lastDeleteTime = DateTime.MinValue;

                // A string destination is used whole as the path. A MailFolderBase destination
                // supplies its Path.
                if (destination is string)
                {
                    destinationFolder = ((string)destination).Split(new char[] { '\n' }).LastOrDefault();
                    destinationPath = (string)destination;
                }
                else if (destination is MailFolderBase)
                {
                    destinationFolder = (destination as MailFolderBase).DisplayName;
                    destinationPath = (destination as MailFolderBase).Path;
                }

                // The model's currentFolder, not source, is compared with the destination path,
                // and the save stops when they are equal. Progress counters updated above stay as
                // they are.
                if (currentFolder == destinationPath)
                {
                    logger.Info("Same source and destination folders - {0}. Abort SaveMessagesToLocalFolder", destinationPath);
                    return;
                }

                logger.Info("{0} {1} messages to {2}. Current Message Saved = {3}. Total = {4}.",
                    move ? "Moving" : "Saving", list.Count(), destinationPath, MessagesProcessed, TotalMessagesToProcess);

                if (JwsSupport.UseJwsApi())
                {
                    // Under JWS the whole download is passed to DownloadMessages with the source
                    // folder id, and progress arrives through PublishProgressEventforLocalFolders.
                    JwsSupport.Instance.DownloadMessages(source.Id, destinationPath, list.Select(row => row.uid), move, null, storeForDisplay =>
                    {
                        PublishProgressEventforLocalFolders(storeForDisplay);
                    });
                }
                else
                {
                    // Messages found in the local database are saved straight away. The rest are
                    // collected here and fetched from the server afterwards.
                    var uncachedEmails = new List<IMailInfo>();

                    Action bulkFetchMessages = null;

                    // Secutiry - Using a local variable to safeguard from rouge delegates setting currentFolder to a invalid value.
                    string sourceFolder = currentFolder;
                    // The sign-out token source is captured once, so every loop and callback in
                    // this run checks the same instance.
                    CancellationTokenSource cancellationSource = this.signOutCancellation;
                    // Drains the uncached list in batches of 10, so 23 uncached messages go out as
                    // batches of 10, 10 and 3. Each batch result is handled in its callback, and
                    // the loop stops early when cancellation is requested.
                    bulkFetchMessages = () =>
                    {
                        if (uncachedEmails.Count > 0)
                        {
                            while (!cancellationSource.IsCancellationRequested && uncachedEmails.Count > 0)
                            {
                                var found = uncachedEmails.Take(10);
                                // The list is replaced rather than changed, so the lazy Take in
                                // found still reads the old list, which nothing changes
                                // afterwards.
                                uncachedEmails = uncachedEmails.Skip(10).ToList();
                                BulkGetMessagesAsync(sourceFolder, found.Select(d => d.uid), cancellationSource.Token, true, (success, data) =>
                                {
                                    // Each returned message is wrapped up in one shared database
                                    // context, with the message's own IsSuccess passed as its
                                    // success flag.
                                    if (success && data != null && data.Any())
                                    {
                                        using (var context = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true))
                                        {
                                            foreach (var emailData in data)
                                            {
                                                WrapUpSaveMessageAction(move, sourceFolder, destinationPath, emailData.IsSuccess, context, emailData, true, emailData.subject, emailData.uid, cancellationSource.Token);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The fetch failed: fire the message complete event with the count actually saved.
                                        int nextMessageCount = MessagesProcessed + 1;
                                        // Saved reports only the messages counted so far, which
                                        // tells subscribers the run ended short of its total.
                                        GlobalEventHandler.Instance.GetEvent<MessageSavedEvent>().Publish(new MessageSavedEventArgs(UserAccount.ActiveScreenname)
                                        {
                                            MessagesInfo = null,
                                            Saved = MessagesProcessed,
                                            Total = TotalMessagesToProcess
                                        });
                                        logger.Info("Done {0} of {1}", nextMessageCount, TotalMessagesToProcess);

                                        // Stop the dance.
                                        TotalMessagesToProcess = 0;
                                        // With both counters at zero, the next
                                        // SaveMessagesToLocalFolder call opens a fresh run.
                                        MessagesProcessed = 0;
                                    }
                                }, false);
                            }
                        }
                    };

                    // The task is given the sign-out token, so it does not start if cancellation
                    // was already requested.
                    Task.Run(() =>
                {
                    bool submitted = false;

                    // Save email to all mails folder.
                    using (Database.UserDbContext dbContext = Database.Instance.OpenUserContext())
                    {
                        foreach (var item in list)
                        {
                            // Security Learners - Cancel operation quickly.
                            if (cancellationSource.IsCancellationRequested)
                            {
                                break;
                            }

                            EmailData email = null;
                            try
                            {
                                // A lookup that throws is logged and the item is skipped
                                // completely, so it is not added to the uncached list for a server
                                // fetch.
                                email = EmailData.GetMailDataById(item.uid, sourceFolder, context: dbContext);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "Unable to read mail data for {0} / {1}", item.Folder, item.uid);
                                continue;
                            }

                            if (email != null)
                            {
                                // A message found locally is saved to the destination and then
                                // counted as finished with success set to true.
                                EmailModel.Instance.SaveMailData(destinationPath, email, saveAttachments);
                                submitted = true;

                                WrapUpSaveMessageAction(move, sourceFolder, destinationPath, true, dbContext, email, true, item.subject, item.uid, cancellationSource.Token);
                            }
                            else
                            {
                                uncachedEmails.Add(item);
                            }
                        }

                        // Changes are submitted only if at least one message was saved. A failed
                        // submit is logged and not rethrown.
                        if (submitted)
                        {
                            try
                            {
                                Database.Instance.Submit(dbContext);
                            }
                            catch (Exception exc)
                            {
                                logger.Error(exc);
                            }
                        }

                        // After cancellation, neither attachment queueing nor the server fetch
                        // takes place.
                        if (cancellationSource.IsCancellationRequested)
                        {
                            return;
                        }

                        // Attachments are getting sent and don't have mail in the database in time, so we send for the individual uids now that we have pulled the emails locally and are runing them through the pipeline.
                        AddAttachmentsToDownloadQueue(list.Select(d => d.uid).ToArray());
                    }

                    // For all uncached emails, we need to make a server request.
                    bulkFetchMessages();
                }, cancellationSource.Token);
                }
            }
            else
            {
                // Each of the three inputs is described in the log line, naming which one was null
                // or empty.
                logger.Error("SaveMessagesToLocalFolder failed to start. {0}. {1}. {2}.",
                             list != null ? (list.Any() ? "list is NOT empty" : "list is empty") : "list is NULL",
                             currentFolder != null ? "currentFolder is " + currentFolder : "currentFolder is NULL",
                             destination != null ? "destination is " + destination : "destination is NULL");
            }
        }

        /// <summary>
        /// Closes a run that has not reached its total. It publishes Saved equal to Total so the
        /// progress display can finish, then resets both counters. If the counts already match,
        /// nothing is published.
        /// </summary>
        public void MessageDownloadsDone()
        {
            if (MessagesProcessed != TotalMessagesToProcess)
            {
                GlobalEventHandler.Instance.GetEvent<MessageSavedEvent>().Publish(new MessageSavedEventArgs(UserAccount.ActiveScreenname)
                {
                    MessagesInfo = null,
                    Saved = TotalMessagesToProcess,
                    Total = TotalMessagesToProcess
                });

                TotalMessagesToProcess = 0;
                MessagesProcessed = 0;
            }
        }

        /// <summary>
        /// An empty uid array does nothing. Otherwise the uids are queued, and attachment
        /// downloading starts only when the flag is false. The flag is set to true before the
        /// download starts, so while it stays true later calls only add to the queue.
        /// </summary>
        public void AddAttachmentsToDownloadQueue(params string[] uids)
        {
            if (uids.Any())
            {
                logger.Warn("Adding {0} messages to download queue", uids.Length);
                ToDownload.AddMailsToAttachmentQueue(uids);
                if (!CanAddToCurrentAttachemtnsDownloadQueue)
                {
                    CanAddToCurrentAttachemtnsDownloadQueue = true;
                    DatabaseBackup.Instance.DownloadAttachments();
                }
            }
        }

        /// <summary>
        /// Guards the flag with its own lock object, separate from saveMessageLock.
        /// </summary>
        public bool CanAddToCurrentAttachemtnsDownloadQueue
        {
            get
            {
                lock (_canAddToCurrentAttachmentsQueueLock)
                {
                    return _canAddToCurrentAttachmentsQueue;
                }
            }
            set
            {
                lock (_canAddToCurrentAttachmentsQueueLock)
                {
                    _canAddToCurrentAttachmentsQueue = value;
                }
            }
        }

        /// <summary>
        /// Finishes one saved message. It does nothing under JWS or after cancellation. Otherwise
        /// it advances the progress count, buffers the subject and time, publishes progress, and
        /// copies the message to the local folder. Any exception is logged and swallowed.
        /// </summary>
        void WrapUpSaveMessageAction(bool move, string sourceFolder, string destinationPath, bool success,
                                        Database.UserDbContext context, EmailData message, bool saveToDatabase,
                                        string subject, string uid, CancellationToken cancellationToken)
        {
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                lock (saveMessageLock)
                {
                    MessagesProcessed++;

                    savedMessagesInfo.Add(new SavedMessageInfo() { Subject = subject, Timestamp = DateTime.Now.ToLongTimeString() });
                    // Publishing is throttled to once per 1.5 seconds, except for the message that
                    // completes the run. If the last publish was at 0 s, saves at 0.5 s and 1.0 s
                    // are buffered and the save at 1.6 s publishes all three.
                    if ((DateTime.Now - lastRefreshTime).TotalSeconds >= 1.5 || MessagesProcessed >= TotalMessagesToProcess)
                    {
                        // Subscribers receive a copy of the buffered list, so clearing the buffer
                        // afterwards does not empty what they got.
                        GlobalEventHandler.Instance.GetEvent<MessageSavedEvent>().Publish(new MessageSavedEventArgs(UserAccount.ActiveScreenname)
                        {
                            MessagesInfo = new List<SavedMessageInfo>(savedMessagesInfo),
                            Saved = MessagesProcessed,
                            Total = TotalMessagesToProcess
                        });
                        lastRefreshTime = DateTime.Now;
                        savedMessagesInfo.Clear();
                    }
                }

                if (saveToDatabase && message != null)
                {
                    // The message counts as sent mail if its folder is the JAS sent folder type or
                    // if its path starts with the local sent path.
                    var isSentFolder = message.Folder == MailFolderType.Sent.GetJasType()
                                    || message.Folder != null  && message.Folder.StartsWith(MailFolderBase.LocalSentPath);

                    // The source folder object is looked up by path, so FirstOrDefault passes null
                    // when no known folder matches sourceFolder.
                    EmailLocalFolders.CopyEmailToLocalFolder(AllMailFolders.FirstOrDefault(m => m.Path == sourceFolder), isSentFolder, message.uid, message, destinationPath, success, true, context);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "WrapUpSaveMessageAction");
            }
        }

        /// <summary>
        /// Move messages.
        /// </summary>
        /// <param name="currentFolder">Current folder.</param>
        /// <param name="destination">Destination folder.</param>
        /// <param name="selectedRows">List of rows to move.</param>
        public void MoveMessages(MailFolderBase currentFolder, object destination, IEnumerable<IMailInfo> selectedRows, Action<bool> callback = null)
        {
            // MOVE is true and serves both as the move flag and as the IsLocal value being tested.
            // Null or empty inputs, or a remote destination with a local or null source, do
            // nothing and never call callback.
            bool success = false;
            const bool MOVE = true;
            if (destination != null && selectedRows != null && selectedRows.Any())
            {
                // Local move.
                if (destination is string || (destination as MailFolderBase)?.IsLocal == MOVE)
                {
                    // A string destination or a local folder takes the local save path with move
                    // set. The callback reports true right away, before the background save
                    // finishes.
                    SaveMessagesToLocalFolder(currentFolder, selectedRows, destination, MOVE);
                    success = true;
                    callback?.Invoke(success);
                }
                // Remote move.
                else if (destination is MailFolderBase && currentFolder != null && !currentFolder.IsLocal)
                {
                    // A remote move from a remote source becomes a SaveMessageCommand. The source
                    // folder is taken from the first selected row, and the callback goes to the
                    // command.
                    var move = new SaveMessageCommand(destination as MailFolderBase, selectedRows.FirstOrDefault().Folder, callback, selectedRows.Select(d => d.uid).ToArray());
                    CommandHandler.Instance.HandleCommand(move);
                }
            }
        }

        /// <summary>
        /// Applies one successful server action to the in-memory row with this uid and returns the
        /// row, or null under JWS, when the uid is not found, or when the row is permanently
        /// deleted. SingleOrDefault throws if the uid matches more than one row.
        /// </summary>
        EmailRow UpdateRowOnSuccessfullAction(string action, string sourceFolder, string destFolder, string uid, Table<EmailRow> EmailRows)
        {
            if (JwsSupport.UseJwsApi())
            {
                return null;
            }

            EmailRow row = EmailRows.Where(r => r.uid == uid).SingleOrDefault();
            if (row != null)
            {
                switch (action)
                {
                    case "Delete":
                        // Update row in memory.
                        if (trashFolderName != sourceFolder)
                        {
                            row.Folder = trashFolderName;
                            row.FolderId = EmailFolderPathToId(trashFolderName);
                        }
                        else
                        {
                            row = null;
                            EmailData.DeleteMail(uid);
                        }
                        break;

                    case "Move":
                        row.Folder = destFolder;
                        row.FolderId = EmailFolderPathToId(destFolder);
                        break;

                    case "ReportSpam":
                        row.Folder = spamFolderName;
                        row.FolderId = EmailFolderPathToId(spamFolderName);
                        break;

                    case "Read":
                    case "Seen":
                        row.MarkAsSeen();
                        break;

                    // Unrecognised actions leave the row unchanged but still return it.
                    case "Unseen":
                        row.MarkAsUnseen();
                        break;
                }
            }

            return row;
        }

        /// <summary>
        /// Refreshes the rows on screen only when folder is the folder being displayed.
        /// </summary>
        void UpdateBindableObject(Dictionary<string, IMailInfo> rows, string folder)
        {
            if (CurrentFolder == folder && CurrentFolderDataList != null)
            {
                CurrentFolderDataList.Update(rows);
            }
        }

        /// <summary>
        /// Adds only rows not already present, and only when folder is the folder being displayed.
        /// </summary>
        void AppendBindableObject(Dictionary<string, IMailInfo> rows, string folder)
        {
            if (CurrentFolder == folder && CurrentFolderDataList != null)
            {
                CurrentFolderDataList.AppendUniqueOnly(rows.Values);
            }
        }

        /// <summary>
        /// Update Db on succesfull action.
        /// </summary>
        /// <param name="action">Action.</param>
        /// <param name="sourceFolder">Source folder.</param>
        /// <param name="destFolder">Dest folder.</param>
        /// <param name="ids">Uids.</param>
        void UpdateDBOnSuccessfullAction(string action, string sourceFolder, string destFolder, IEnumerable<string> ids)
        {
            // Applies a successful action to the local database and then to the list on screen. It
            // does nothing under JWS, when the user is not signed in, or when no context is
            // returned. The ids must not repeat, because Dictionary.Add throws on a duplicate uid.
            if (JwsSupport.UseJwsApi())
            {
                return;
            }

            using (var context = Database.Instance.OpenUserContext(null, updateOnlyIfConnectionIsNull: true))
            {
                if (UserAccount.Active.IsSignedIn && context != null)
                {
                    var rows = context.GetTable<EmailRow>();
                    var messages = new Dictionary<string, IMailInfo>();
                    foreach (string uid in ids)
                    {
                        var row = UpdateRowOnSuccessfullAction(action, sourceFolder, destFolder, uid, rows);
                        if (row != null)
                        {
                            messages.Add(uid, row);
                        }
                    }

                    // All row changes are submitted together before the list on screen is touched.
                    Database.Instance.Submit(context, false);

                    // Update the displayed mail if needed.
                    switch (action)
                    {
                        case "Delete":
                        case "Move":
                            // Delete or Move from the displayed folder removes every id, even ids
                            // whose row was not found.
                            if (CurrentFolder == sourceFolder)
                            {
                                // Handle row removal.
                                if (CurrentFolderDataList != null)
                                {
                                    CurrentFolderDataList.Remove(ids);
                                }
                            }
                            else
                            {
                                // Handle row addition.
                                if (CurrentFolder == destFolder && action == "Move")
                                {
                                    AppendBindableObject(messages, destFolder);
                                }
                            }
                            break;

                        default:
                            // Status actions such as Seen or Unseen update the matching rows in
                            // place in the source folder's list.
                            UpdateBindableObject(messages, sourceFolder);
                            break;
                    }
                }
            }
        }

        void UpdateDBOnSuccessfullAction(string action, string sourceFolder, string destFolder, params string[] ids)
        {
            // The cast makes the call use the IEnumerable overload. Without it, the string[]
            // argument would match this params overload exactly and the method would call itself.
            this.UpdateDBOnSuccessfullAction(action, sourceFolder, destFolder, (IEnumerable<string>)ids);
        }

        /// <summary>
        /// Starts a request ot the user's mail sync folder and 
        /// stores results for retreival latr.
        /// </summary>
        /// <returns></returns>
        public bool StartSyncRequest()
        {
            bool success = false;

            // No request is sent unless sync is allowed, and false is returned in that case.
            if (GetSyncRequest.CanUseSync())
            {
                // Asks for the current folder's messages sorted by received time, newest first.
                var jsonRequest = new GetMessagesRequest(CurrentFolder, GetMessagesRequest.SortType.Received, Jas.Enums.SortDirection.Descending);
                var requestState = JasRequest(jsonRequest.ToJASRequest(true), AutomaticFlag, (response, state) =>
                {
                    try
                    {
                        // The response is read into the message cache. A read failure is logged,
                        // and the handler still returns true.
                        ReadEmailListStreamToCache(response, state);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "RecursiveBulkMessageActionWrapper - faiure near the SyncMessage data handling and next step of RecursiveBulkMessageActionWrapper.");
                    }

                    return true;
                });

                // True here means only that the request was issued, not that any data has arrived
                // yet.
                if (requestState != null)
                {
                    success = true;
                    requestState.NeadsMainThread = false;
                    // The request object is stored on the state, and the response is marked as not
                    // needing the main thread.
                    requestState.Context = jsonRequest;
                }
            }

            return success;
        }
    }
}
