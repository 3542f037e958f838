/*
 * Downloads queued server messages in chunks and stores them locally. The method reads the shared
 * messagesToDownload list under a lock and takes a leading run of items that come from the same
 * source. It sends one batch request with a body fetch per message, plus an optional move to
 * trash, and removes the chunk from the queue before any reply arrives. The reply callback writes
 * messages and bodies to the local database, updates the caller's list and the message cache, and
 * then starts the next chunk on a background task. When the queue is empty and nothing was
 * cancelled, it signals MessageDownloadsDone. The nested enums and delegates give the result codes
 * and callback shapes the request handlers use.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Management;

using QuavaVex.Util;
using QuavaVex.Models;
using QuavaVex.Enums;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion


namespace QuavaVex.Jws
{
    public partial class JwsSupport
    {
        #region Delegates
        /// <summary>
        /// Only one status value is declared.
        /// </summary>
        public enum MailRequestHandlerStatus
        {
            Halt,
        }

        /// <summary>
        /// Result codes a request callback returns; the download callback below returns Success on
        /// every path.
        /// </summary>
        public enum JasRequestHandlerResult
        {
            Bad,
            NoCallback,
            Success,
            NextRequest,
        }

        public delegate void JwsRequestWrapper(Dictionary<string, string> prameters, IJwsRequest JwsRequest = null);

        public delegate void StringOutput(string toDisplay, string prefix = "");


        // Mail response callback.
        public delegate JasRequestHandlerResult WebRequestReaderWithCancelation(JObject data, WebRequestState request, CancellationTokenSource cancellationTokenSource);
        #endregion Delegates

        public enum MailViewType
        {
            headers,    // Only header info.
            pictures,   // Display inline pictures.
            files       // Display attached files.
        }

        #region webrequest

        /// <summary>
        /// Processes one chunk per call and then chains itself through the reply callback, so a
        /// single call drains the whole queue. delayMultiplier stretches the rate-limit wait: with
        /// 2, the wait is twice RATE_LIMIT_DELAY_LONG.
        /// </summary>
        public async Task DownloadServerMessagesToLocal(Action<List<JwsMessageData>> messagesCallback, Dictionary<string, string> optionalParameters = null, IJwsRequest jwsRequest = null, CancellationTokenSource cancellationTokenSource = null, int delayMultiplier = 1)
        {
            // The rate-limit state is read once and reused, both for the wait and for the batch
            // size.
            bool rateLimited = Instance.IsRateLimited();
            if (rateLimited)
            {
                if(cancellationTokenSource != null)
                {
                    await Task.Delay(RATE_LIMIT_DELAY_LONG * delayMultiplier, cancellationTokenSource.Token).ConfigureAwait(false);
                }
                else
                {
                    await Task.Delay(RATE_LIMIT_DELAY_LONG * delayMultiplier).ConfigureAwait(false);
                }
            }
            // The cancellation check only runs after a rate-limit wait, so a chunk that was not
            // rate limited proceeds even if a cancel is pending.
            if (cancellationTokenSource != null && rateLimited)
            {
                var token = cancellationTokenSource.Token;
                if (token.IsCancellationRequested)
                {
                    lock (messagesToDownload)
                    {
                        messagesToDownload.Clear();
                    }
                    return;
                }
            }

            int expectedTotalMessages = 0;
            MessageToDownload downloadSample = null;
            int messagesRequestedThisChunk = 0;

            // Queue up messages to download.
            List<JwsBatchRequestElement> batchRequestElements = new List<JwsBatchRequestElement>();

            IEnumerable<MessageToDownload> downloadList;
            // The count, sample and chunk range are all worked out inside one lock, so the chunk
            // stays in step with the queue until RemoveRange.
            lock (messagesToDownload)
            {
                expectedTotalMessages = messagesToDownload.Count;
                if (expectedTotalMessages == 0)
                {
                    _logger.Info("DownloadServerMessagesToLocal chunk downloaded:  Done");
                    if(cancellationTokenSource == null || !cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        EmailModel.Instance.MessageDownloadsDone();
                    }
                    return;
                }
                // Worked example: if MaxMessagesPerBatch returns 50, and the queue holds 30 items
                // from one source followed by 40 from another, the loop stops at 30. That chunk
                // goes out, and the other 40 go in the next call.
                int max = MaxMessagesPerBatch(rateLimited);
                downloadSample = messagesToDownload.First();
                // A batch covers only one source, because the folder ids and move flag for the
                // whole chunk are taken from downloadSample.
                while (messagesRequestedThisChunk < max && messagesRequestedThisChunk < expectedTotalMessages)
                {
                    if (!downloadSample.isSameSource(messagesToDownload[messagesRequestedThisChunk]))
                    {
                        break;
                    }
                    ++messagesRequestedThisChunk;
                }
                if (expectedTotalMessages <= messagesRequestedThisChunk)
                {
                    _logger.Info($"DownloadServerMessagesToLocal chunk:  Last chunk  Requested: {messagesRequestedThisChunk}");
                }
                // The chunk is copied into a list so it can be enumerated after the lock is
                // released.
                downloadList = messagesToDownload.Take(messagesRequestedThisChunk).ToList();
            }
            foreach (var item in downloadList)
            {
                batchRequestElements.Add(new JwsBatchRequestElement("GetMessageSimpleBody_" + item.MessageId, "/ws/v3/mailboxes/@.id==" + item.MailboxId + "/messages/@.id==" + item.MessageId + "/content/simplebody/full", QuavaVex.Enums.JwsRequestMethods.GET));
            }
            // The move request selects every message in the chunk by id within the source folder
            // and posts a new folder id of TRASH_FOLDER.
            if (downloadSample.Move)
            {
                batchRequestElements.Add(new JwsBatchRequestElement("MoveToTrash", "/ws/v3/mailboxes/@.id==" + downloadSample.MailboxId +
                    "/messages/@.select==q?q=" + HttpUtility.UrlEncode(MessageIdQueryString(downloadSample.SourceFolderId, downloadList.Select((MessageToDownload item) => { return item.MessageId; }))),
                    QuavaVex.Enums.JwsRequestMethods.POST)
                {
                    // The move returns no result, so it adds nothing to the response.result tokens
                    // read in the callback.
                    suppressResponse = true,
                    payload = new
                    {
                        message = new
                        {
                            folder = new
                            {
                                id = TRASH_FOLDER
                            }
                        }
                    }
                });
            }
            // The chunk leaves the queue before the request is sent. Failed items are handled
            // through SetupFailureRetries in the callback, not by leaving them queued.
            lock (messagesToDownload)
            {
                messagesToDownload.RemoveRange(0, messagesRequestedThisChunk); // Assume they will still be there for now.
            }

            // Send batch request.
            IJwsRequest jwsBatchRequest = jwsRequest != null ? jwsRequest : new JwsBatchRequest(batchRequestElements);
            // A caller-supplied jwsRequest replaces the batch built above, and the same jwsRequest
            // is passed on to later chunks.
            Dictionary<string, string> parameters = optionalParameters != null ? optionalParameters : new Dictionary<string, string>();

            JwsMailRequestWrapper(jwsBatchRequest, parameters, delegate (JObject jsonObj, WebRequestState state, CancellationTokenSource updateCancellationSource)
            {
                // Get message and save to cache.
                IEnumerable<JToken> messagesAndBodies = jsonObj.SelectTokens("$..response.result");
                // The ids of failed sub-requests are used both to set up retries and to decide
                // whether the cache move to trash runs.
                IEnumerable<JToken> failedRequestIds = jsonObj.SelectTokens("$..status.failedRequests[*]");

                // The returned warning count later decides whether the next chunk waits with a
                // multiplier of 1 or 2.
                int rateWarningCount = SetupFailureRetries(failedRequestIds, downloadSample);
                
                LogDownloadProgress(expectedTotalMessages, messagesRequestedThisChunk, rateWarningCount, messagesAndBodies, state);

                if(messagesAndBodies != null && messagesAndBodies.Any())
                {
                    List<JwsMessageData> messages = new List<JwsMessageData>();
                    // All inserts for the chunk go through one user-database wrapper, so messages,
                    // bodies and folder links are written together.
                    Database.Instance.WithUserWrapper(delegate(SqlTransactionWrapper sqlWrapper)
                    {
                        foreach (JToken item in messagesAndBodies)
                        {
                            // A result with no message token is skipped, so messages can hold
                            // fewer entries than the chunk requested.
                            JwsMessageData message = item.SelectToken("$..message")?.ToObject<JwsMessageData>();
                            if (message != null)
                            {
                                string emailBody = item.SelectToken("$..simpleBody.html")?.ToString();
                                string htmlAnnotations = item.SelectToken("$..simpleBody.htmlAnnotations")?.ToString();
                                JwsMessageBody bodyData = new JwsMessageBody()
                                {
                                    emailBody = emailBody,
                                    id = message?.id ?? string.Empty,
                                    htmlAnnotations = htmlAnnotations
                                };
                                message.bodyData = bodyData;
                                messages.Add(message);

                                JwsSupport.Instance.SqlStoreMessages.InsertExecCommand(sqlWrapper, message);
                                JwsSupport.Instance.SqlStoreMessageBody.InsertExecCommand(sqlWrapper, bodyData);
                                // INSERT OR IGNORE keeps a message that is already linked to the
                                // local folder from being added twice.
                                Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "INSERT OR IGNORE INTO emailLocalFolders (uid, isOathUid, folder) VALUES ({0}, 1, {1});",
                                    message.id, downloadSample.LocalFolderId);
                            }
                        }
                    });

                    if(messagesCallback != null)
                    {
                        messagesCallback(messages); // Update message view local list.
                    }
                    // The cache move is skipped when the source is already the trash folder.
                    if (downloadSample.Move && TRASH_FOLDER != downloadSample.SourceFolderId && !(failedRequestIds?.Contains("MoveToTrash") == true))
                    {
                        MessageCache.RemoveFromFolder(downloadSample.SourceFolderId, messages.Select((JwsMessageData message) => { return message.id; }));
                        MessageCache.AddToFolder(TRASH_FOLDER, messages); // Move to trash folder.
                    }
                    // Every parsed message is added to the local folder in the cache, whether or
                    // not it was moved.
                    MessageCache.AddToFolder(downloadSample.LocalFolderId, messages); // Add to new folder.
                }

                bool hasRecords;
                lock (messagesToDownload)
                {
                    // Cancellation drops whatever is still queued and skips MessageDownloadsDone.
                    if (updateCancellationSource?.Token.IsCancellationRequested == true)
                    {
                        messagesToDownload.Clear();
                        return JasRequestHandlerResult.Success;
                    }
                    hasRecords = messagesToDownload.Any();
                }
                if (hasRecords)
                {
                    // The next chunk runs on a new task rather than inside this callback, so the
                    // callback returns before the next request starts.
                    Task.Run(async () =>
                    {
                        // The cancellation source from this reply is passed on, so one cancel
                        // stops the rest of the chain.
                        await DownloadServerMessagesToLocal(messagesCallback, optionalParameters, jwsRequest, updateCancellationSource, rateWarningCount == 0 ? 1 : 2).ConfigureAwait(false);
                    }, updateCancellationSource.Token);
                }
                else
                {
                    // Completion is signalled only when the queue is empty and no cancel was
                    // requested.
                    if (updateCancellationSource?.Token.IsCancellationRequested != true)
                    {
                        EmailModel.Instance.MessageDownloadsDone();
                    }
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }, false, true, null, null, WebRequestor.Instance.JwsMailHost, false, null, cancellationTokenSource, false, false, 0);
        }
        #endregion
    }
}
