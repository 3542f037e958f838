/*
 * Holds part of the mail model: the folder-state enums and callback delegates, the local-folder
 * save, move and create operations, and a factory that picks an identity provider. Saving messages
 * runs on a background task keyed by destination path. Messages already cached are copied straight
 * away, and the rest are fetched in bulk, with batches sent at most about every two seconds. For a
 * move, the source copies are deleted in batches on the same schedule. Moving and creating folders
 * update the local stores or go through JwsSupport, then report back through callbacks and
 * FolderCreatedEvent.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jws;
using QuavaVex.Models.Email;
using QuavaVex.MailInterfaces;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        public enum EmailCollections
        {
            Inbox = 0,
            Search = 1,
            Number = 2,
        }

        /// <summary>
        /// Members are powers of two so they can be combined with bitwise OR into one value.
        /// </summary>
        public enum EmailCountTestFlags
        {
            NoTimestamp = 1 << 0,
            OldStyleTimeStamp = 1 << 1,
            RefreshCheck = 1 << 2,
            NotYetTimeToRefresh = 1 << 3,
            MailCountsAreGood = 1 << 4,
            MailFolderNotFound = 1 << 5,
            MaiCountsRefreshReasons = 1 << 6,
            MailCountsUnreadToLow = 1 << 6,
            MailCountsRefreshNeeded = 1 << 7,
            MailCountsEasyReload = 1 << 8,
        }
 
        public delegate void MailFolderReceiver(IEnumerable<MailFolderBase> folders);

        public delegate void EmailRowObserver(IOrderedQueryable<IMailInfo> changedEmailList);

        public delegate bool LoggerHook(string message);

        public delegate void TypeaheadCompleteCallback();

        /// <summary>
        /// Returns whether a replacement was chosen and hands that name back through newName, given
        /// the names that are already taken.
        /// </summary>
        public delegate bool DuplicateNameHandler(MailFolderBase folder, IEnumerable<string> invalidNames, out string newName);

        /// <summary>
        /// Starts the copy or move on a background task and returns true at once, before any
        /// message is saved; failures are logged and counted in MessagesProcessed rather than
        /// returned.
        /// </summary>
        private bool SaveMessagesToLocalFolder(MailFolderBase source, MailFolderBase destination, List<IMailInfo> list, bool move)
        {
            string sourceFolder = source.Path;
            string destinationPath = destination.Path;

            // Saves aimed at the same destination path share one token source, so a single
            // cancellation stops every save to that folder that is still running.
            var cancellationSource = LocalFolderCancellations.GetOrAdd(destinationPath, new CancellationTokenSource());
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Passing the token to StartNew only prevents a start that has not happened
                    // yet, so this check catches a cancellation that arrives after the task is
                    // scheduled.
                    if (cancellationSource.IsCancellationRequested)
                    {
                        logger.Warn("SaveMessagesToLocalFolder - Abort due to cancellation");
                        return;
                    }

                    List<string> queuedDeletes = new List<string>();
                    DateTime lastDeleteTime=DateTime.MinValue;
                    DateTime startTime = DateTime.MinValue;
                    List<IMailInfo> uncachedEmails = new List<IMailInfo>();

                    // Fetches from the server every uncached message collected so far, then saves
                    // each one to the destination; it reads uncachedEmails, which the caller
                    // clears after each batch.
                    Action bulkFetchMessages = () =>
                    {
                        if (cancellationSource.IsCancellationRequested)
                        {
                            return;
                        }

                        // Copying the uids into a new list is needed because the caller clears
                        // uncachedEmails right after this call, while the request and its failure
                        // log still use these ids.
                        var uids = uncachedEmails.Select(d => d.uid).ToList();
                        BulkGetMessagesAsync(
                            sourceFolder,
                            uids,
                            cancellationSource.Token,
                            true,
                            (bool success, IEnumerable<EmailData> data) =>
                            {
                                // Every message is written through one user context that is opened
                                // for this batch only.
                                if (success && data != null && data.Any())
                                {
                                    using (var context = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true))
                                    {
                                        foreach (var emailData in data)
                                        {
                                            if (cancellationSource.IsCancellationRequested)
                                            {
                                                // Leaving here also skips the source delete below,
                                                // so on a move no message is removed after a cancel.
                                                return;
                                            }

                                            WrapUpSaveMessageAction(move, sourceFolder, destinationPath, success, context, emailData, true, emailData.subject, emailData.uid, cancellationSource.Token);
                                        }

                                        // The originals are deleted only after the whole batch has
                                        // been written to the destination.
                                        if (move)
                                        {
                                            DeleteMessages(sourceFolder, data.Select(d => d.uid).ToArray(), true);
                                        }
                                    }
                                }
                                else
                                {
                                    // On failure or an empty reply the requested uids still count
                                    // as processed, though none were saved.
                                    lock (saveMessageLock)
                                    {
                                        MessagesProcessed += uids.Count();
                                    }
                                    logger.Error("Error in BulkGetMessagesAsync callback - uids: " + string.Join(",", uids.ToArray()));
                                }
                            },
                            false);
                    };

                    // The cached-copy pass runs only when the JWS API is off; otherwise both
                    // queues stay empty and only the refresh below can run.
                    if (!JwsSupport.UseJwsApi())
                    {
                        // The callback runs once per mail, where found means the message was
                        // cached locally and copied.
                        EmailLocalFolders.CopyEmailsToFolderIfCached(source as MailFolder, destinationPath, list, cancellationSource.Token, (found, mail) =>
                        {
                            if (cancellationSource.IsCancellationRequested)
                            {
                                logger.Warn("CopyEmailsToFolderIfCached callback - Abort due to cancellation");
                                return;
                            }
                            if (found)
                            {
                                WrapUpSaveMessageAction(move, sourceFolder, destinationPath, true, null, null, false,
                                    mail.subject, mail.uid, cancellationSource.Token);
                                if (move)
                                {
                                    queuedDeletes.Add(mail.uid);
                                    // The first found mail only starts the clock. A later one
                                    // flushes every queued delete once two or more seconds have
                                    // passed; for example, mails at 0 s, 1 s and 2.5 s cause one
                                    // delete of all three uids at 2.5 s.
                                    if (lastDeleteTime == DateTime.MinValue)
                                    {
                                        lastDeleteTime = DateTime.Now;
                                    }
                                    else
                                    {
                                        if (DateTime.Now.Subtract(lastDeleteTime).TotalSeconds >= 2)
                                        {
                                            lastDeleteTime = DateTime.Now;
                                            DeleteMessages(sourceFolder, queuedDeletes.ToArray(), true);
                                            queuedDeletes.Clear();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                uncachedEmails.Add(mail);
                                // Uncached mails are batched the same way: the first sets
                                // startTime, and the first mail arriving two or more seconds later
                                // triggers a bulk fetch of everything collected so far.
                                if (startTime == DateTime.MinValue)
                                {
                                    startTime = DateTime.Now;
                                }
                                else
                                {
                                    if (DateTime.Now.Subtract(startTime).TotalSeconds >= 2)
                                    {
                                        startTime = DateTime.Now;
                                        bulkFetchMessages();
                                        uncachedEmails.Clear();
                                    }
                                }
                            }
                        });
                    }

                    // Any uncached mails or deletes still queued after the copy call are flushed
                    // here, so batches that never reached two seconds are still processed.
                    if (uncachedEmails.Any())
                    {
                        bulkFetchMessages();
                    }

                    if (queuedDeletes.Any())
                    {
                        DeleteMessages(sourceFolder, queuedDeletes.ToArray(),true);
                    }

                    // The message list is reloaded only when the destination is the folder
                    // currently shown.
                    if (CurrentFolder == destinationPath)
                    {
                        Database.Instance.WithUserContext(ctx => { RefreshCollectionFromStore(destinationPath); }, UserAccount.ActiveScreenname);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "SaveMessagesToLocalFolder - Task Error");
                }
            }, 
            cancellationSource.Token);

            return true;
        }

        public void MoveFolder(MailFolder folder, MailFolderBase newParentFolder)
        {
            // Accepts only local personal folders that are neither the new parent itself nor
            // already directly under it.
            bool canMove(MailFolderBase f)
            {
                return f != null && f.Type == MailFolderType.LocalPersonal && f != newParentFolder && f.Parent != newParentFolder;
            }

            var sourceFolder = folder.FindByComparator(canMove);

            if (sourceFolder != null)
            {
                // On a name clash under the new parent the folder gets ".1" added; for example,
                // moving "Work" next to an existing "work" (if NormalizedEquals treats them as
                // equal) gives "Work.1".
                var rename = newParentFolder.SubFolders.Any(f => QuavaVex.ExtensionMethods.ExtensionMethods.NormalizedEquals(f.DisplayName, sourceFolder.DisplayName)) ? $"{sourceFolder.DisplayName}.1" : null;

                // Both local stores are moved with the same user context and the same rename, so
                // their folder trees stay in step.
                Database.Instance.WithUserContext(userContext =>
                {
                    EmailLocalFolders.MoveFolder(sourceFolder, newParentFolder, userContext, rename);
                    LocalStoreFolder.MoveFolder(sourceFolder, newParentFolder, userContext, rename);
                });
            }
        }

        public void CreateFolder(MailFolderBase parentFolder, string folderName, Action<bool, string> asynCallback)
        {
            JwsSupport.Instance.CreateFolder(parentFolder, folderName, (success, errorMessage) =>
                {
                    if (success)
                    {
                        // For a server folder the new folder is looked up by name, then by id,
                        // before the caller is told it succeeded.
                        if (parentFolder?.IsLocal != true)
                        {
                            var newFolderId = JwsSupport.Instance.GetFolderId(folderName);
                            var newFolder = JwsSupport.Instance.GetFolder(newFolderId);

                            if (newFolder != null)
                            {
                                asynCallback?.Invoke(true, "");
                                GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().Publish(newFolder);
                            }
                        }
                        else
                        {
                            // JwsSupport.CreateFolder has stored the local folder and added it under its parent
                            var newFolder = parentFolder?.SubFolders.FirstOrDefault(f => f.DisplayName == folderName);
                            if (newFolder != null)
                            {
                                asynCallback?.Invoke(true, "");
                                GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().Publish(newFolder);
                            }
                            else
                            {
                                // The create reported success but no child with that exact display
                                // name was found under the parent.
                                asynCallback?.Invoke(false, "");
                            }
                        }
                    }
                    else
                    {
                        asynCallback?.Invoke(false, errorMessage);
                    }
                },
                MailFolderType.Personal,
                (StreamOrString stream, WebRequestState state) =>
            {
                // This response handler reports the parsed result and any server error text to the
                // caller.
                bool ok = ReadFolderActionResponse(stream, out _, out FolderActionResponse actionResponse);

                asynCallback?.Invoke(ok, actionResponse?.Error);

                if (!ok)
                {
                    logger.Error("EmailModel.CreateFolder Failed.");
                }
                else if (actionResponse != null)
                {
                    // The published folder is built from the returned iName, and the remote folder
                    // list is then requested again.
                    GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().
                        Publish(new MailFolder(actionResponse.iName, "") { DisplayName = folderName });
                    RequestRemoteMailFolders(false);
                }

                return ok;
            });
        }

        public delegate void BeaconSent(string beacon);
	}

    public static class IdentityProviderFactory
    {
        public enum IdentityProviderType
        {
            Unknown = 0,
            Lanravex,
            Yahoo,
            Oath
        }

        public static IdentityProvider GetIdentityProvider()
        {
            // Uses the identity provider type stored on the active user account.
            return GetIdentityProvider(UserAccount.Active.Idp);
        }

        public static IdentityProvider GetIdentityProvider(IdentityProviderType idpType)
        {
            IdentityProvider identityProvider = null;

            switch (idpType)
            {
                case IdentityProviderType.Yahoo:
                    identityProvider = YahooIdentityProvider.Instance;
                    break;
                // Lanravex, Oath, Unknown and any other value all map to the Oath provider; only
                // Yahoo gets its own provider.
                case IdentityProviderType.Lanravex:
                case IdentityProviderType.Oath:
                default:
                    identityProvider = OathIdentityProvider.Instance;
                    break;
            }

            return identityProvider;
        }
    }
}
