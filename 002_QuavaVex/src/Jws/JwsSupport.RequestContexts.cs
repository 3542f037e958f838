/*
 * Nested context classes hold what a JSON response handler needs: the owning JwsSupport,
 * callbacks, request parameters and folder ids. Each exposes HandleResponse(JObject,
 * WebRequestState, CancellationTokenSource), which returns JasRequestHandlerResult Success, Bad or
 * NextRequest. MailRequestContext wraps such a handler and checks cancellation before and after
 * calling it. When a handler returns NextRequest, it reissues the same request through
 * JwsMailRequestWrapper on a pool thread, carrying the state's continuation list and context over.
 * The move and hard-delete handlers produce NextRequest by shrinking state.ContinuationList chunk
 * by chunk. Several handlers also write to the local store through Database.Instance or update
 * owner.MessageCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;
using System.ComponentModel;
using System.Security;
using System.Collections;
using QuavaVex.Jws.JsonPathDataReaders;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Windows;
using System.Security.Authentication.ExtendedProtection;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QuavaVex.Jws
{
    public partial class JwsSupport
    {
        /// <summary>
        /// Holds the data for a create-folder request; HandleResponse records the returned folder
        /// locally and reports the outcome to callback.
        /// </summary>
        private sealed class CreateFolderRequestContext
        {
            public JwsSupport owner;
            public string adjFolderName;
            public Action<bool, string> callback;

            /// <summary>
            /// INSERT OR IGNORE makes a row that would violate a table constraint be skipped
            /// silently instead of raising an error.
            /// </summary>
            internal void InsertLocalStoreFolder(System.Data.Linq.DataContext userContext)
            {
                Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder) VALUES (@p0);", userContext, "p", adjFolderName);
            }

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource updateCancellationSource)
            {
                // The first path selects the result of the batched response whose id is
                // 'CreateFolder', at any depth; if there is none, the first 'result' token
                // anywhere is used. Newtonsoft's SelectToken throws when a path matches more than
                // one token.
                var folderResult = jsonObj.SelectToken("$..result.responses[?(@.id== 'CreateFolder')].response.result") ?? jsonObj.SelectToken("$..result");
                owner.LogIfErrored(jsonObj, "CreateFolder");
                // If neither path matched, the whole response object is deserialized as the
                // folder.
                JwsFolder addedFolder = folderResult?.ToObject<JwsFolder>() ?? jsonObj?.ToObject<JwsFolder>();
                // A folder without a display name is not treated as created, so neither the
                // owner's folder list nor the all-mail folders collection changes.
                if (!string.IsNullOrEmpty(addedFolder?.DisplayName))
                {
                    owner.UpdateFolder(addedFolder);
                    JwsToFolderColllection.AddFolderToAllMailFolders(addedFolder);
                }
                // Any status from 200 to 299, for example 201, saves the mailbox info from the
                // response; any other value, for example 409, is only logged.
                int cfHttpCode = JwsReadData.JwsHttpCode(jsonObj, "CreateFolder");
                if (200 <= cfHttpCode && cfHttpCode <= 299)
                {
                    owner.SaveMboxInfo(jsonObj);
                }
                else
                {
                    _logger.Error("CreateFolder failed - HttpCode: {0}", cfHttpCode);
                }
                // The success flag comes from the request state's JWS error check, not from the
                // HTTP code tested above. The second argument is always null here.
                callback?.Invoke(!state.HasJwsError(), null);
                // The result is Success whatever happened above, so the wrapping
                // MailRequestContext never treats a create-folder response as Bad.
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        /// <summary>
        /// Handles a message-body response: it builds a JwsMessageBody from the simple-body fields,
        /// hands it to bodyCallback and, if autoCacheToDb is set, stores it locally.
        /// </summary>
        private sealed class MessageBodyRequestContext
        {
            public Dictionary<string, string> parameters;
            public Action<JwsMessageBody> bodyCallback;
            /// <summary>
            /// When true, the body is inserted into the JwsMessageBody table on a pool thread after
            /// the callback has run.
            /// </summary>
            public bool autoCacheToDb;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancellationState)
            {
                // A null response skips straight to the Bad result at the end.
                if (jsonObj != null)
                {
                    try
                    {
                        string simpleBody = JwsReadData.JwsGetMessageSimpleBody(jsonObj);
                        string simpleId = JwsReadData.JwsGetMessageSimpleBodyId(jsonObj);
                        string htmlAnnotations = JwsReadData.JwsGetMessageSimpleBodyAnnotations(jsonObj);
                        // Only the body text decides success; the id and annotations may be null.
                        // An empty string still counts as a body.
                        if (simpleBody != null)
                        {
                            _logger.Warn("JwsSupport.GetMessageBody, simplebody/full retrieved from JWS.");
                            JwsMessageBody messageBody = new JwsMessageBody { emailBody = simpleBody, id = simpleId, htmlAnnotations = htmlAnnotations };
                            //Returning here will prevent the task from being picked-up if it was cancelled.
                            if (true == updatedCancellationState?.Token.IsCancellationRequested)
                            {
                                // Bad here means the callback is never called and nothing is
                                // cached for a cancelled request.
                                return JasRequestHandlerResult.Bad;
                            }

                            // The callback runs synchronously on the response path, before the
                            // database insert is queued.
                            bodyCallback?.Invoke(messageBody);

                            if (autoCacheToDb)
                            {
                                // The insert runs on a pool thread, so Success is returned without
                                // waiting for it. Exceptions thrown there are not caught by the
                                // surrounding try block.
                                Task.Run(() =>
                                {
                                    Database.Instance.WithUserContext(userContext =>
                                    {
                                        // When WithUserContext supplies no context, the body is
                                        // simply not cached.
                                        if (userContext != null)
                                        {
                                            Database localDb = Database.Instance;

                                            var bodies = localDb.GetTable<JwsMessageBody>(userContext);
                                            bodies.InsertOnSubmit(messageBody);
                                            localDb.Submit(userContext, false, true);
                                        }
                                    });
                                });
                            }
                            return JwsSupport.JasRequestHandlerResult.Success;
                        }
                        else
                        {
                            // A response without body text falls through to the Bad result below.
                            _logger.Error("JwsSupport.GetMessageBody, did not get any body data.  Error code: {0}", state.JwsErrorNum);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures while reading the JSON or inside the callback are logged with
                        // the state's error number and turned into Bad.
                        _logger.Error(ex, "JwsSupport.GetMessageBody, Error code: {0}", state.JwsErrorNum);
                    }
                }
                return JwsSupport.JasRequestHandlerResult.Bad;
            }
        }

        /// <summary>
        /// Performs the same body insert as the background lambda in MessageBodyRequestContext, but
        /// as named methods; messageBody must be set before CacheBody is called.
        /// </summary>
        private sealed class MessageBodyCacheContext
        {
            public JwsMessageBody messageBody;
            public Action<System.Data.Linq.DataContext> insertBodyAction;

            internal void CacheBody()
            {
                // The InsertBody delegate is created on the first call and stored in
                // insertBodyAction, so later calls reuse the same instance.
                Database.Instance.WithUserContext(insertBodyAction ?? (insertBodyAction = InsertBody), null, null);
            }

            internal void InsertBody(System.Data.Linq.DataContext userContext)
            {
                if (userContext != null)
                {
                    Database localDb = Database.Instance;

                    var bodies = localDb.GetTable<JwsMessageBody>(userContext);
                    bodies.InsertOnSubmit(messageBody);
                    localDb.Submit(userContext, false, true);
                }
            }
        }

        /// <summary>
        /// Handles a full get-message response. It attaches the parsed body to the parsed message
        /// data, calls dataCallback, and can store the body through SqlStoreMessageBody. It then
        /// refreshes the message cache for the caller-supplied item.
        /// </summary>
        private sealed class GetMessageRequestContext
        {
            public Dictionary<string, string> parameters;
            public bool skipErrorInterceptor;
            public Action<JwsMessageData> dataCallback;
            public bool autoCacheToDb;
            public JwsSupport owner;
            /// <summary>
            /// item is supplied by the caller and is what gets written to MessageCache; the message
            /// parsed from the response is not.
            /// </summary>
            public JwsMessageData item;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancellationState)
            {
                string simpleBody = JwsReadData.JwsGetMessageSimpleBody(jsonObj);
                string simpleId = JwsReadData.JwsGetMessageSimpleBodyId(jsonObj);
                string htmlAnnotations = JwsReadData.JwsGetMessageSimpleBodyAnnotations(jsonObj);
                // The body object is built even when the fields are missing, so a cached body may
                // have a null emailBody or id.
                JwsMessageBody messageBody = new JwsMessageBody { emailBody = simpleBody, id = simpleId, htmlAnnotations = htmlAnnotations };
                JwsMessageData messageData = JwsReadData.JwsGetSavedMessage(jsonObj)?.ToObject<JwsMessageData>();
                // With skipErrorInterceptor set, the callback fires even when no message could be
                // parsed, and it then receives null.
                if (skipErrorInterceptor || messageData != null)
                {
                    if (messageData != null)
                    {
                        messageData.bodyData = messageBody;
                    }
                    dataCallback?.Invoke(messageData);
                }

                //Returning here will prevent the task from being picked-up if it was cancelled.
                if (true == updatedCancellationState?.Token.IsCancellationRequested)
                {
                    // This cancellation check comes after the callback, so a cancelled request
                    // still delivers its data and only skips caching.
                    return JasRequestHandlerResult.Bad;
                }

                if (autoCacheToDb)
                {
                    // Commit is reached only when InsertExecCommand returns without throwing; the
                    // wrapper is disposed either way.
                    using (SqlTransactionWrapper wrapper = new SqlTransactionWrapper())
                    {
                        owner.SqlStoreMessageBody.InsertExecCommand(wrapper, messageBody);
                        wrapper.Commit();
                    }
                }
                if (!string.IsNullOrEmpty(item?.folderId))
                {//Caching of message data by `GetMessage` might not have been specised, so we protect those sort of calls HERE.
                    owner.MessageCache.Cache(item.folderId, item.ToIEnumerable());
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        /// <summary>
        /// Handles responses for moving messages, or for changing their flags. A single message id
        /// takes a short error-recovery path. Otherwise the request is batched: a server task is
        /// polled and the next chunk of ids is queued.
        /// </summary>
        private sealed class MoveMessagesRequestContext
        {
            public string singleMessageId;
            public JwsSupport owner;
            /// <summary>
            /// When true, destFolder instead of sourceFolder is the folder the message is evicted
            /// from in the cache after an error.
            /// </summary>
            public bool flagsNotAMove;
            public string destFolder;
            public string sourceFolder;
            public WebRequestJsonReader jsonCallback;
            public Dictionary<string, string> parameters;
            /// <summary>
            /// Lazily created delegate for DeleteOrphanedMessage, passed to WithUserContext.
            /// </summary>
            public Action<System.Data.Linq.DataContext> deleteMessageAction;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancelationSource)
            {
                JasRequestHandlerResult jasRequestHandlerResult = JasRequestHandlerResult.Success;
                // Single-message path: task polling and continuation chunking below are skipped
                // entirely.
                if (!string.IsNullOrEmpty(singleMessageId))
                {
                    if (state.HasJwsError())
                    {
                        jasRequestHandlerResult = JasRequestHandlerResult.Bad;
                        try
                        {
                            // If the error response still carries the saved message, the message
                            // is re-cached under the folder it reports and Bad is returned without
                            // touching the local database.
                            JwsMessageData jmd = JwsReadData.JwsGetSavedMessage(jsonObj)?.ToObject<JwsMessageData>();
                            if (jmd != null)
                            {
                                owner.MessageCache.Cache(jmd.folderId, new List<JwsMessageData> { jmd });
                                return jasRequestHandlerResult;
                            }

                            // Otherwise the message is evicted from the cache, deleted locally if
                            // no local folder still references it, and then requested again with
                            // GetMessage.
                            owner.MessageCache.RemoveFromFolder(flagsNotAMove ? destFolder : sourceFolder, new List<string> { singleMessageId });

                            Database.Instance.WithUserContext(deleteMessageAction ?? (deleteMessageAction = DeleteOrphanedMessage), null, null);
                            //Maybe re-download the message?
                            owner.GetMessage(singleMessageId, null, null, null, null, null, false);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Problem attempting to re-download the message: {0}", singleMessageId);
                        }
                    }
                    else
                    {
                        // A null callback yields null, which is not false, so the result stays
                        // Success; only an explicit false makes it Bad.
                        if (false == (jsonCallback?.Invoke(jsonObj, state)))
                        {
                            jasRequestHandlerResult = JasRequestHandlerResult.Bad; //Callback indicated that the last result was unsuccessful.
                        }
                    }
                    return jasRequestHandlerResult;
                }

                // Batch path: the server task created by the response is checked against the
                // source folder, using the long rate-limit delay.
                JwsTask task = new JwsTask(jsonObj, new[] { sourceFolder });
                task?.CheckOnTask(RATE_LIMIT_DELAY_LONG);

                // While continuation ids remain, the next chunk replaces the list and NextRequest
                // asks MailRequestContext to reissue the request. When NextChunckOfMessages yields
                // nothing, the list becomes null, so the following response sees no continuation
                // and ends with Success.
                if ((state?.ContinuationList?.Any()) ?? false)
                {
                    var nextChunk = owner.NextChunckOfMessages(parameters, sourceFolder, state.ContinuationList).ToList();
                    state.ContinuationList = nextChunk?.Any() ?? false ? nextChunk.ToList() : null;
                    jasRequestHandlerResult = JasRequestHandlerResult.NextRequest;
                }

                // The callback runs for every chunk; a false return overrides NextRequest with
                // Bad, and that stops the chain because only NextRequest is reissued.
                if (false == jsonCallback?.Invoke(jsonObj, state))
                {
                    jasRequestHandlerResult = JasRequestHandlerResult.Bad; //Callback indicated that the last result was unsuccessful.
                }
                return jasRequestHandlerResult;
            }

            internal void DeleteOrphanedMessage(System.Data.Linq.DataContext context)
            {
                // Deletes the mailMessages row for singleMessageId only when no emailLocalFolders
                // row has the same uid, so messages still filed in a local folder are kept. The
                // change is then submitted.
                Database.Instance.Execute("DELETE FROM mailMessages where uid = @p0 AND NOT EXISTS (SELECT uid FROM emailLocalFolders WHERE emailLocalFolders.uid = @p0);", context, "@p", singleMessageId);
                Database.Instance.Submit(context, false, false);
            }
        }

        /// <summary>
        /// Holds a shared instance with two id-selector methods, plus static delegate slots that
        /// start as null.
        /// </summary>
        [Serializable]
        private sealed class CachedDelegates
        {
            /// <summary>
            /// Single shared instance, so delegates bound to GetDownloadMessageId or GetMessageId
            /// can all target one object.
            /// </summary>
            public static readonly CachedDelegates Instance = new CachedDelegates();

            public static Func<IMailInfo, string> mailInfoSelector;

            public static Func<IMailInfo, string> mailInfoSecondSelector;

            public static Func<string, string, string> stringCombiner;

            public static WebRequestJsonReader jsonReader;

            public static Func<MailFolderBase, IEnumerable<MailFolderBase>> subFolderSelector;

            public static Func<JwsMessageData, string> messageDataSelector;

            public static Func<bool> condition;

            public static Func<MessageToDownload, string> downloadIdSelector;

            public static Func<JwsMessageData, string> messageIdSelector;

            public CachedDelegates()
            {
            }

            internal string GetDownloadMessageId(MessageToDownload item)
            {
                return item.MessageId;
            }

            internal string GetMessageId(JwsMessageData message)
            {
                return message.id;
            }
        }

        /// <summary>
        /// Wraps a response handler with cancellation checks and continuation scheduling. It keeps
        /// every argument of JwsMailRequestWrapper so the identical request can be sent again for
        /// the next chunk.
        /// </summary>
        private sealed class MailRequestContext
        {
            public CancellationTokenSource cancellationTokenSource;
            public WebRequestReaderWithCancelation responseHandler;
            public JwsSupport owner;

            public IJwsRequest jwsRequest;
            public Dictionary<string, string> requestParams;
            public bool skipErrorMessage;
            public bool startAsyncRequest;
            public string extension;
            public string mailboxId;
            public string server;
            public bool requestIsOptomized;
            public List<LocalAttachment> mailAttachments;

            internal bool HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state)
            {
                // If the request was cancelled before the response arrived, the handler is never
                // called and the response counts as handled.
                if (true == cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    return true;
                }
                // With no handler set, the response is treated as Success.
                JwsSupport.JasRequestHandlerResult jasRequestHandlerResult = this.responseHandler?.Invoke(jsonObj, state, cancellationTokenSource) ?? JwsSupport.JasRequestHandlerResult.Success;

                if (true == cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    // If cancellation happened during the handler, its result is still reported,
                    // but the test display callback and any continuation are skipped.
                    return jasRequestHandlerResult != JwsSupport.JasRequestHandlerResult.Bad;
                }

                if (jasRequestHandlerResult != JwsSupport.JasRequestHandlerResult.Bad)
                {
                    owner.TestDisplayCallback?.Invoke(jsonObj, state);
                }

                if (JasRequestHandlerResult.NextRequest == jasRequestHandlerResult)
                {
                    // Both values are captured before the task starts, because the comment below
                    // notes that the original state's list is lost once it returns to the queue;
                    // the new state receives the same references.
                    var currentContinuationList = state.ContinuationList;
                    var currentContext = state.Context;
                    //Continuation requests are the whole reason I had to create an `asynchronous path` through RequestUtility.
                    Task.Run(() =>
                    {
                        // Re-sending `state.ContinuationList` in a new Task allows us to move this state object back into the task queue,
                        //  for asynchronous handling (and to prevent recursion). This will kill our continued list in the original state, so
                        //  we restore it by reference before we return back through the task queue.
                        Task.Delay(owner._requestTaskDelayMs, cancellationTokenSource.Token).Wait();
                        // If the token is cancelled while the delay is pending, Wait throws inside
                        // the task, so the reissue below is skipped.
                        if (true != cancellationTokenSource?.Token.IsCancellationRequested)
                        {

                            var state_new = owner.JwsMailRequestWrapper(jwsRequest, requestParams, responseHandler, skipErrorMessage, startAsyncRequest, extension, mailboxId, server, requestIsOptomized, mailAttachments, cancellationTokenSource);
                            state_new.ContinuationList = currentContinuationList;
                            state_new.Context = currentContext;
                        }
                    }, cancellationTokenSource.Token);
                }
                // Success and NextRequest both report true; only Bad reports false.
                return jasRequestHandlerResult != JwsSupport.JasRequestHandlerResult.Bad;
            }
        }

        /// <summary>
        /// Performs the same delayed reissue as the Task.Run body in MailRequestContext, but as a
        /// method over a stored MailRequestContext and the captured continuation list and context.
        /// </summary>
        private sealed class ContinuationRequestContext
        {
            public List<string> currentContinuationList;
            public object currentContext;
            public MailRequestContext requestContext;

            internal void SendContinuation()
            {
                // The delay uses the request's token, so cancelling it makes Wait throw and
                // nothing is resent.
                Task.Delay(requestContext.owner._requestTaskDelayMs, requestContext.cancellationTokenSource.Token).Wait();
                if (true != requestContext.cancellationTokenSource?.Token.IsCancellationRequested)
                {

                    var state_new = requestContext.owner.JwsMailRequestWrapper(requestContext.jwsRequest, requestContext.requestParams, requestContext.responseHandler, requestContext.skipErrorMessage, requestContext.startAsyncRequest, requestContext.extension, requestContext.mailboxId, requestContext.server, requestContext.requestIsOptomized, requestContext.mailAttachments, requestContext.cancellationTokenSource);
                    state_new.ContinuationList = currentContinuationList;
                    state_new.Context = currentContext;
                }
            }
        }

        /// <summary>
        /// Handles hard-delete responses with the same single-message and chunked split as
        /// MoveMessagesRequestContext. Every response first updates the message mod-seq, and there
        /// is no caller callback.
        /// </summary>
        private sealed class HardDeleteRequestContext
        {
            public string singleMessageId;
            public JwsSupport owner;
            public string sourceFolder;
            public Dictionary<string, string> parameters;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource updateCancellationSource)
            {
                JasRequestHandlerResult jasRequestHandlerResult = JasRequestHandlerResult.Success;
                // Uses the static JwsSupport.Instance rather than owner, and runs before the
                // single-message check, so it applies on both paths.
                JwsSupport.Instance.SetMessageModSeq(jsonObj, logName: "HardDeleteMessages");
                if (!string.IsNullOrEmpty(singleMessageId))
                {
                    // On error the only recovery is a fresh GetMessage for the message; the result
                    // is still Bad.
                    if (state.HasJwsError())
                    {
                        jasRequestHandlerResult = JasRequestHandlerResult.Bad;
                        try
                        {
                            //Maybe re-download the message?
                            owner.GetMessage(singleMessageId, null, null, null, null, null, false);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Problem attempting to re-download the message: {0}", singleMessageId);
                        }
                    }
                    return jasRequestHandlerResult;
                }

                // Chunking works as in MoveMessagesRequestContext: when NextChunckOfMessages
                // yields an empty sequence, the list becomes null and the chain ends with Success.
                JwsTask task = new JwsTask(jsonObj, new[] { sourceFolder });
                task?.CheckOnTask(RATE_LIMIT_DELAY_LONG);

                if ((state?.ContinuationList?.Any()) ?? false)
                {
                    var nextChunk = owner.NextChunckOfMessages(parameters, sourceFolder, state.ContinuationList).ToList();
                    state.ContinuationList = nextChunk?.Any() ?? false ? nextChunk.ToList() : null;
                    jasRequestHandlerResult = JasRequestHandlerResult.NextRequest;
                }
                return jasRequestHandlerResult;
            }
        }

        /// <summary>
        /// Handles save and send responses. A successful send moves the local message to the sent
        /// folder and clears its draft entry. A save refreshes the cached draft, and with
        /// saveBeforeSend it then issues the send as a second request.
        /// </summary>
        private sealed class SaveOrSendRequestContext
        {
            public bool saveBeforeSend;
            public Dictionary<string, string> parameters;
            public JwsSupport owner;
            public string inMailboxId;
            public WebRequestJsonReader jsonCallback;
            public IJwsRequest jwsRequest;
            public Action refreshFoldersAction;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource updatedCancellationTokenSource)
            {
                // A sent message from a batch response takes priority over a saved message; with
                // neither present, only the callback logic at the end runs.
                JToken jsonMessage = JwsReadData.JwsGetBatchSentMessage(jsonObj) ?? JwsReadData.JwsGetSavedMessage(jsonObj);
                if (jsonMessage != null)
                {
                    JwsMessageData updatedMessageData = null;
                    // All database changes for this response share one transaction wrapper.
                    Database.Instance.WithUserWrapper(wrapper =>
                    {

                        // Successful plain send: "[mid]" identifies the mailMessages row to
                        // refile, and "[csid]" the draft to update in the cache.
                        if (!saveBeforeSend && !state.IsErrored())
                        {
                            string updatedId;
                            if (parameters.TryGetValue("[mid]", out updatedId))
                            {
                                // The {0} and {1} placeholders receive SENT_FOLDER and the message
                                // id.
                                Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE mailMessages SET folderId = {0} WHERE uid = {1}", owner.SENT_FOLDER, updatedId);
                            }

                            if (parameters.TryGetValue("[csid]", out updatedId))
                            {
                                owner.MessageCache.UpdateDraft(updatedId, null, wrapper);
                            }

                            // The folder refresh runs on a pool thread with a lazily cached
                            // delegate. This return leaves only the lambda, not HandleResponse.
                            Task.Run(refreshFoldersAction ?? (refreshFoldersAction = RefreshFolders));
                            return;
                        }
                        // Reached for a save, or for an errored send: the returned message
                        // refreshes the cached draft under its own csid.
                        updatedMessageData = jsonMessage.ToObject<JwsMessageData>();
                        if (updatedMessageData != null)
                        {
                            owner.MessageCache.UpdateDraft(updatedMessageData?.csid, updatedMessageData, wrapper);
                        }

                    });

                    // Save-then-send: the shared parameters dictionary is emptied and refilled
                    // with only the new csid and id. It is then passed to a fresh
                    // SaveOrSendMessage call together with the same jsonCallback.
                    if (saveBeforeSend && updatedMessageData != null)
                    {
                        parameters.Clear();
                        parameters["[csid]"] = updatedMessageData.csid;
                        parameters["[mid]"] = updatedMessageData.id;
                        owner.SaveOrSendMessage(inMailboxId, updatedMessageData.captcha, parameters, null, jsonCallback, jwsRequest, false, null);
                    }

                }

                // The callback runs for a plain send or for any errored state. After a successful
                // save-before-send it is skipped here, and the follow-up send request receives it
                // instead.
                if (false == saveBeforeSend || state.IsErrored())
                {
                    if (jsonCallback?.Invoke(jsonObj, state) == false)
                    {
                        return JasRequestHandlerResult.Bad;
                    }
                }
                return JasRequestHandlerResult.Success;
            }

            internal void RefreshFolders()
            {
                owner.UpdateFolders(null, null);
            }
        }

        /// <summary>
        /// Groups the request state, the returned message token and the originating request context
        /// for SaveOrSendUpdateContext.
        /// </summary>
        private sealed class SaveOrSendResponseContext
        {
            public WebRequestState state;
            public JToken jsonMessage;
            public JwsSupport.SaveOrSendRequestContext requestContext;
        }

        /// <summary>
        /// Performs the same database work as the wrapper lambda in
        /// SaveOrSendRequestContext.HandleResponse, as a method. The parsed message is left in
        /// updatedMessageData so the caller can decide whether to send next.
        /// </summary>
        private sealed class SaveOrSendUpdateContext
        {
            public JwsMessageData updatedMessageData;
            public JwsSupport.SaveOrSendResponseContext responseContext;

            internal void UpdateMessages(SqlTransactionWrapper wrapper)
            {
                if (!this.responseContext.requestContext.saveBeforeSend && !this.responseContext.state.IsErrored())
                {
                    string value;
                    if (this.responseContext.requestContext.parameters.TryGetValue("[mid]", out value))
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE mailMessages SET folderId = {0} WHERE uid = {1}", new object[] { this.responseContext.requestContext.owner.SENT_FOLDER, value });
                    }
                    if (this.responseContext.requestContext.parameters.TryGetValue("[csid]", out value))
                    {
                        this.responseContext.requestContext.owner.MessageCache.UpdateDraft(value, null, wrapper);
                    }

                    SaveOrSendRequestContext requestContext = this.responseContext.requestContext;
                    Task.Run(requestContext.refreshFoldersAction ?? (requestContext.refreshFoldersAction = requestContext.RefreshFolders));
                    return;
                }
                // Reached only for a save or an errored state; a plain successful send returns
                // above with updatedMessageData unchanged.
                this.updatedMessageData = this.responseContext.jsonMessage.ToObject<JwsMessageData>();
                if (this.updatedMessageData != null)
                {
                    this.responseContext.requestContext.owner.MessageCache.UpdateDraft(updatedMessageData?.csid, this.updatedMessageData, wrapper);
                }
            }
        }

        /// <summary>
        /// Logs any error under its operation name, then passes the response to jsonCallback unless
        /// cancelled. It always returns Success, so the callback's result is ignored.
        /// </summary>
        private sealed class BlockedSendersRequestContext
        {
            public JwsSupport owner;
            public WebRequestJsonReader jsonCallback;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
            {
                owner.LogIfErrored(jsonObj, "GetAllBlockedSenders");
                // A null token source counts as not cancelled, so the callback still runs.
                if (true != cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    this.jsonCallback?.Invoke(jsonObj, state);
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        /// <summary>
        /// Same pattern as BlockedSendersRequestContext: errors are logged under
        /// GetAllMessageFilters and the result is always Success.
        /// </summary>
        private sealed class MessageFiltersRequestContext
        {
            public JwsSupport owner;
            public WebRequestJsonReader jsonCallback;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
            {
                owner.LogIfErrored(jsonObj, "GetAllMessageFilters");
                if (true != cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    this.jsonCallback?.Invoke(jsonObj, state);
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        /// <summary>
        /// Same pattern as BlockedSendersRequestContext, logged under WipeMessageFilters; the
        /// callback's return value is ignored.
        /// </summary>
        private sealed class WipeFiltersRequestContext
        {
            public JwsSupport owner;
            public WebRequestJsonReader jsonCallback;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
            {
                owner.LogIfErrored(jsonObj, "WipeMessageFilters");
                if (true != cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    this.jsonCallback?.Invoke(jsonObj, state);
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        /// <summary>
        /// Same pattern as BlockedSendersRequestContext, logged under GetAllFilters; the callback
        /// is skipped only on cancellation.
        /// </summary>
        private sealed class AllFiltersRequestContext
        {
            public JwsSupport owner;
            public WebRequestJsonReader jsonCallback;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
            {
                owner.LogIfErrored(jsonObj, "GetAllFilters");
                if (true != cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    this.jsonCallback?.Invoke(jsonObj, state);
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        /// <summary>
        /// Same pattern as BlockedSendersRequestContext, logged under AddMailFilter; the result is
        /// Success even when the add failed.
        /// </summary>
        private sealed class AddFilterRequestContext
        {
            public JwsSupport owner;
            public WebRequestJsonReader jsonCallback;

            internal JwsSupport.JasRequestHandlerResult HandleResponse(Newtonsoft.Json.Linq.JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
            {
                owner.LogIfErrored(jsonObj, "AddMailFilter");
                if (true != cancellationTokenSource?.Token.IsCancellationRequested)
                {
                    this.jsonCallback?.Invoke(jsonObj, state);
                }
                return JwsSupport.JasRequestHandlerResult.Success;
            }
        }

        private sealed partial class DownloadMessagesRequestContext
        {
            public JwsSupport.MessageToDownload downloadSample;
            public JwsSupport owner;
            public int expectedTotalMessages;
            public int messagesRequestedThisChunk;
            public Action<List<JwsMessageData>> messagesCallback;
            public Dictionary<string, string> optionalParameters;
            public IJwsRequest jwsRequest;

        }
    }

}
