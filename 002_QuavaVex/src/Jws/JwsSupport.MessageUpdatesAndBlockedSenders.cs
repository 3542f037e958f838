/*
 * Turns string-keyed request dictionaries into typed arguments and sends mail-service requests
 * through JwsMailRequestWrapper. Each request gets a response callback that runs when the reply
 * arrives. Hard deletes are split into chunks: the first chunk goes into the "[query]" parameter
 * and the remaining ids ride on the request state's ContinuationList. Message-update replies are
 * checked for cancellation and error codes, then cached per folder inside one SQL transaction, and
 * only after that is the mod-seq stored. Blocked-sender and filter calls resolve an account id
 * first and send nothing when none is found; two of them cache the parsed reply through
 * SettingsManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using CefSharp;
using Microsoft.Practices.Prism.PubSubEvents;
using Newtonsoft.Json;
using NLog;
using Newtonsoft.Json.Linq;
using App = System.Windows.Application;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Jws {

    public partial class JwsSupport
    {
        /// <summary>
        /// The [query] text is parsed into a folder and message ids. The same dictionary is then
        /// passed on as the optional parameters, so any other entries the caller put in it travel
        /// with the request.
        /// </summary>
        public void DeleteMessages(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // If the [query] parameter contains a folderId, it will be respected.
            // Otherwise folder "1" is used
            string sourceFolder;
            var messageIds = new List<string>();

            //cracks folderId and any message IDs from [query]
            CrackQuery(inParameters, out sourceFolder, messageIds);
            DeleteMessages(sourceFolder, messageIds, null, inParameters, inJwsRequest);
        }

        /// <summary>
        /// Builds a space-separated query, for example folder "5" with ids ["a","b"] gives
        /// "folderId:5 id:a id:b " (note the trailing space). An empty folder together with no ids
        /// gives an empty string.
        /// </summary>
        private string MessageIdQueryString(string sourceFolderId, IEnumerable<string> messageIds)
        {
            var query = string.Empty;

            if (!string.IsNullOrWhiteSpace(sourceFolderId))
            {
                query += "folderId:" + sourceFolderId;
            }

            if (true == messageIds?.Any())
            {
                // A separator is added only when a folder term was written; with no folder, the
                // query starts directly with "id:".
                if (!string.IsNullOrWhiteSpace(query) && !query.EndsWith(" "))
                {
                    query += " ";
                }
                var sb = new StringBuilder();
                foreach (string messageId in messageIds)
                {
                    sb.Append("id:");
                    sb.Append(messageId);
                    sb.Append(' ');
                }
                query += sb.ToString();
            }

            return query;
        }

        /// <summary>
        /// Writes at most MaxMessagesPerJwsAction ids into parameters["[query]"] and returns the
        /// ids after them. With N ids and a limit of L, the query holds the first L and the
        /// returned sequence yields N−L items. With no ids, the dictionary is left alone and null
        /// is returned.
        /// </summary>
        private IEnumerable<string> NextChunckOfMessages(
            Dictionary<string, string> parameters, string sourceFolderId, IEnumerable<string> messageIds)
        {
            IEnumerable<string> remainingMessages = null;

            if (true == messageIds?.Any())
            {
                var limitedMessageIds = messageIds.Take(MaxMessagesPerJwsAction);
                // Skip is deferred, so the remainder is evaluated against the original sequence
                // whenever it is enumerated.
                remainingMessages = messageIds.Skip(MaxMessagesPerJwsAction);
                parameters["[query]"] = MessageIdQueryString(sourceFolderId, limitedMessageIds);
            }

            return remainingMessages;
        }

        /// <summary>
        /// Sends one hard-delete request for the first chunk of ids. The remaining ids are stored
        /// on the request state for later requests.
        /// </summary>
        private void HardDeleteMessages(string sourceFolder,
            IEnumerable<string> messageIds  = null,
            string inMailboxId              = null,
            Dictionary<string, string> optionalParameters = null,
            IJwsRequest jwsRequest          = null,
            CancellationTokenSource cancellationTokenSource = null)
        {
            // A message id is singled out only when exactly one id was given; zero or several ids
            // leave it null and take the batch path.
            string singleMessageId = (1 == messageIds?.Count()) ? messageIds.FirstOrDefault() : null;

            // Without a folder no query can be built, so the call logs and returns without sending
            // anything.
            if (string.IsNullOrEmpty(sourceFolder))
            {
                _logger.Warn("Unable to build the id query sourceFolder is null or empty.");
                return;
            }

            // When the caller supplies a dictionary it is modified in place: "[mId]" may be added
            // and "[query]" is overwritten with the chunk.
            var parameters = optionalParameters ?? new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(singleMessageId))
                parameters["[mId]"] = singleMessageId;
            IEnumerable<string> remainingMessages = NextChunckOfMessages(parameters, sourceFolder, messageIds);

            // A caller-supplied request always wins. Otherwise the single-message request is used
            // for exactly one id and the batch request for everything else.
            IJwsRequest request = jwsRequest ?? (!string.IsNullOrEmpty(singleMessageId)
                ? _deleteAMessage
                : _deleteMessages);

            // The response context holds a reference to the same parameters dictionary that was
            // just filled, along with the folder and single id.
            var requestState = JwsMailRequestWrapper(request, parameters, new HardDeleteRequestContext { singleMessageId = singleMessageId, owner = this, sourceFolder = sourceFolder, parameters = parameters }.HandleResponse,
                mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);

            // ToList materialises the deferred remainder. When no ids are left, the list is null
            // rather than empty.
            requestState.ContinuationList = remainingMessages?.Any() == true ? remainingMessages.ToList() : null;
        }

        /// <summary>
        /// Example: "folderId:7 id:a id:b" yields folder "7" and ids [a, b]. A missing [query] is
        /// treated as empty, which gives the default inbox folder and no ids.
        /// </summary>
        private void CrackQuery(Dictionary<string, string> inParameters, out string sourceFolder, List<string> messageIds)
        {
            string query;
            if (!inParameters.TryGetValue("[query]", out query))
            {
                query = "";
            }

            // Only the first folderId term is used; any later ones are ignored.
            var rfolderId = new Regex(@"folderId:\s*(\S*)");
            var fidM = rfolderId.Match(query);
            if (fidM.Success)
            {
                sourceFolder = fidM.Groups[1].Value;
            }
            else
            {
                sourceFolder = DEFAULT_INBOX_FOLDER;
            }

            // The match is case-sensitive, so the "Id:" inside "folderId:" is not picked up as a
            // message id. Each "id:" term appends one entry, duplicates included, in query order.
            var rMessageId = new Regex(@"id:\s*(\S*)");
            foreach (Match m in rMessageId.Matches(query))
            {
                messageIds.Add(m.Groups[1].Value);
            }
        }

        /// <summary>
        /// The caller's dictionary is passed on as the optional parameters. Its [query] is
        /// therefore replaced by the first chunk's query once sending starts.
        /// </summary>
        public void HardDeleteMessages(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string sourceFolder;
            var messageIds = new List<string>();

            //crack folderId and any message IDs from [query]
            CrackQuery(inParameters, out sourceFolder, messageIds);
            HardDeleteMessages(sourceFolder, messageIds, null, inParameters, inJwsRequest, null);
        }

        /// <summary>
        /// Every typed argument is left null or zero, so the search is described entirely by the
        /// dictionary.
        /// </summary>
        public void SearchForMessages(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            SearchForMessages(null, null, null, null, null, null, null, 0, inParameters, null, inJwsRequest);
        }

        /// <summary>
        /// Applies a message-update reply to the local cache. It returns Bad on cancellation or on
        /// an error outside 2000–4999, and Success once messages are cached and the mod-seq is
        /// stored.
        /// </summary>
        private JasRequestHandlerResult HandleMessageUpdates(CancellationTokenSource cancellationTokenSource, JObject jsonObj,
        	WebRequestState state, Action<List<JwsMessageData>> messagesCallback = null)
        {
            // Cancellation is checked before anything is touched, so a cancelled request changes
            // neither the cache nor the mod-seq.
            if (true == cancellationTokenSource?.Token.IsCancellationRequested)
                return JasRequestHandlerResult.Bad;

            if (null != state && 0 != state.JwsErrorNum)
            {
                // Error numbers from 2000 to 4999 fall through and the reply body is still
                // processed. Any other non-zero error clears the stored mod-seq and stops here.
                if ((state.JwsErrorNum < 2000) || (4999 < state.JwsErrorNum))
                {
                    _logger.Info("JwsSupport.HandleMessageUpdates: Hard error on the message update - "+
                        "removing the modseq number, and caching for all folders: {0}",
                        state?.JwsErrorNum);
                    ClearMessageModSeq(GetMailboxId());
                    return JasRequestHandlerResult.Bad;
                }
            }

            // The null-conditional lets a null state skip this check. Here the mod-seq is cleared
            // but processing continues with whatever messages the reply carries.
            if (2013 == state?.JwsErrorNum)
            {
            	// Not an error; mod seq isn't recognized, so remove and redo.
            	_logger.Info("JwsSupport.HandleMessageUpdates: Error 2013 - modseq number is expired or bad - " +
                    "removing the modseq number, and caching for all folders");
            	ClearMessageModSeq(GetMailboxId());
            }

            // The result is null when the reply holds no message list, and the null-conditionals
            // that follow skip caching in that case.
            List<JwsMessageData> jwsMessages = jsonObj.JwsGetMessages()?.ToObject<List<JwsMessageData>>();

            MessageCache.RemoveFromOtherFolders(jwsMessages);
            IEnumerable<string> folderIds =
                jwsMessages?.Select(row => row.folderId).Distinct();
            // The transaction is opened only when at least one distinct folder id is present.
            if (0 < folderIds?.Count())
            {
                using (var trans = new SqlTransactionWrapper(null, commit: true))
                {
                    foreach (string folderId in folderIds)
                    {
                        // Breaking out still reaches the commit below, so folders cached before
                        // cancellation are kept. The method then returns Bad at the next check,
                        // and the mod-seq is not advanced.
                        if (true == cancellationTokenSource?.Token.IsCancellationRequested)
                        	break;
                        var folderJwsMessages = jwsMessages?.Where(row => row.folderId == folderId);
                        // The folder of the group's first message is used as the folder for the
                        // whole group.
                        SetFolder(folderJwsMessages?.FirstOrDefault()?.folder);
                        MessageCache.Cache(folderId, folderJwsMessages, trans);
                    }
                    trans.Commit(false);
                }
            }

            if (true == cancellationTokenSource?.Token.IsCancellationRequested)
                return JasRequestHandlerResult.Bad;

            // The mod-seq is stored only after caching has finished without cancellation, so an
            // interrupted update is fetched again next time.
            Instance.SetMessageModSeq(jsonObj);
            messagesCallback?.Invoke(jwsMessages);
            MessageCache.UpdateHandled = true;
            MessageCache.CheckCountsAgainstFolder();

            return JasRequestHandlerResult.Success;
        }
        /// <summary>
        /// Handles a reply given as raw JSON text. The token source is new and never cancelled, and
        /// the null state skips every error-number check.
        /// </summary>
        public JasRequestHandlerResult HandleJsonMessages(string json, Action<List<JwsMessageData>> messagesCallback = null)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var jsonObj = json.JsonNetDeserialize() as JObject;
            return HandleMessageUpdates(cancellationTokenSource, jsonObj, null, messagesCallback);
        }

        /// <summary>
        /// All typed arguments are left at null or zero, so the update request is described
        /// entirely by the dictionary.
        /// </summary>
        public void GetMessageUpdates(Dictionary<string, string> inPrameters, IJwsRequest inJwsRequest = null)
        {
            GetMessageUpdates(null, 0, null, inPrameters, inJwsRequest);
        }

        /// <summary>
        /// "[midList]" must be present, because the indexer throws when the key is missing.
        /// </summary>
        public void UpdateMessages(Dictionary<string, string> inPrameters, IJwsRequest inJwsRequest = null)
        {
            List<string> messageIds = null;
            // A plain list such as "a b c" is split into ids [a, b, c] and removed from the
            // dictionary. A list already in "id:" query form stays in the dictionary, and
            // messageIds stays null.
            if (!inPrameters["[midList]"].Contains("id:"))
            {
                messageIds = inPrameters["[midList]"].Split(' ').ToList();
                inPrameters.Remove("[midList]");
            }
            JwsFlags changedFlags = null;
            // Each "[~...]" entry is deserialised into its typed change and removed. The
            // dictionary passed on therefore no longer holds these raw JSON strings.
            if (inPrameters.ContainsKey("[~changedFlags]"))
            {
                changedFlags = inPrameters["[~changedFlags]"].JsonNetDeserialize<JwsFlags>();
                inPrameters.Remove("[~changedFlags]");
            }
            List<JwsMessageDeco> changedDecos = null;
            if (inPrameters.ContainsKey("[~changedDecos]"))
            {
                changedDecos = inPrameters["[~changedDecos]"].JsonNetDeserialize<List<JwsMessageDeco>>();
                inPrameters.Remove("[~changedDecos]");
            }
            JwsMinimalFolder changedFolder = null;
            if (inPrameters.ContainsKey("[~changedFolder]"))
            {
                changedFolder = inPrameters["[~changedFolder]"].JsonNetDeserialize<JwsMinimalFolder>();
                inPrameters.Remove("[~changedFolder]");
            }
            UpdateMessages(messageIds ,changedFlags, changedDecos, changedFolder, null, null, inPrameters ,inJwsRequest);
        }

        /// <summary>
        /// Fills defaults on the message, then adds the serialised message and its ids to the
        /// parameters without replacing keys the caller already set.
        /// </summary>
        private Dictionary<string, string> SetupParametersForSendOrSave(
            JwsSaveMessage messageData, 
            Dictionary<string, string> optionalParameters,
            List<LocalAttachment> attachmentsToUpload)
        {
            // This runs before serialisation so the serialised message reflects the inline images
            // of the attachments being uploaded.
            messageData.UpdateJwsInlineImages(attachmentsToUpload);
            // Need to be sure that we have a from address, in some circumstances it gets missed, for now, set it...
            if (string.IsNullOrWhiteSpace(messageData.message.fromEmail))
            {
                messageData.message.fromEmail = UserMailInfo.primaryEmail;
            }

            if (string.IsNullOrWhiteSpace(messageData.message.fromName))
            {
                messageData.message.fromName = UserMailInfo.sendingName;
            }

            var parameters = optionalParameters ?? new Dictionary<string, string>();
            if (!parameters.ContainsKey("[saveMessage]"))
            {
                parameters.Add("[saveMessage]",
                    messageData.JsonNetSerialize());
            }

            // "[mid]" and "[csid]" are added only when the message carries a non-blank value and
            // the caller has not set them.
            if (!parameters.ContainsKey("[mid]") && !string.IsNullOrWhiteSpace(messageData.message.id))
            {
                parameters.Add("[mid]", messageData.message.id);
            }

            if (!parameters.ContainsKey("[csid]") && !string.IsNullOrWhiteSpace(messageData.message.csid))
            {
                parameters.Add("[csid]", messageData.message.csid);
            }

            return parameters;
        }

        /// <summary>
        /// When "[saveMessage]" is absent, messageData stays null and is passed on as null.
        /// </summary>
        public void SaveMessage(Dictionary<string, string> inParameters, IJwsRequest jwsRequest = null)
        {
            JwsSaveMessage messageData = null;
            string saveMessageJson;
            if (inParameters.TryGetValue("[saveMessage]", out saveMessageJson))
            {
                messageData = saveMessageJson.JsonNetDeserialize<JwsSaveMessage>();
            }
            SaveMessage(messageData, null, inParameters, null, null, jwsRequest);
        }

        private Task<bool> HandleCaptcha(object captcha)
        {
             Task<bool> runTask = Task.Run(() => { return true; });
             return runTask;
        }

        /// <summary>
        /// Sends either a save or a send-of-saved-message request. The reply is handled by a
        /// context object that carries the original arguments.
        /// </summary>
        private async void SaveOrSendMessage(
            string inMailboxId, object captcha, Dictionary<string, string> parameters, List<LocalAttachment> attachmentsToUpload = null, WebRequestJsonReader jsonCallback = null,
            IJwsRequest jwsRequest = null, bool saveBeforeSend = true, Action<UploadProgress> uploadProgressCallback = null)
        {
            // The captcha is consulted only on a direct send, that is, when saveBeforeSend is
            // false.
            if ((captcha != null) && !saveBeforeSend)
            {
                var captchaSuccess = await HandleCaptcha(captcha);
                if (!captchaSuccess)
                    return;
            }

            // A caller-supplied request wins. Otherwise the save request is used when
            // saveBeforeSend is true, and the send-saved request when it is false.
            IJwsRequest request = jwsRequest ?? (saveBeforeSend
                ? _saveMessage
                : _sendSavedMessage);
            
            JwsSupport.WebRequestReaderWithCancelation resultCallback = null;
            resultCallback = new JwsSupport.WebRequestReaderWithCancelation((jsonObj, state, cancellationTokenSource) => 
            {            	
            	// A new context is built for each response, and it captures the caller's request
            	// rather than the default chosen above.
            	return new SaveOrSendRequestContext { saveBeforeSend = saveBeforeSend, parameters = parameters, owner = this, inMailboxId = inMailboxId, jsonCallback = jsonCallback, jwsRequest = jwsRequest }
            		.HandleResponse(jsonObj, state, cancellationTokenSource);
            });
            
            var requestState = JwsMailRequestWrapper(request, parameters, resultCallback,
                mailboxId: GetMailboxId(inMailboxId), 
                host: WebRequestor.Instance.JwsMailHost,
                attachmentsToUpload: attachmentsToUpload);
            // The upload progress callback is attached to the request state after the request has
            // been created.
            requestState.AttachmentsUploadProgressChanged = uploadProgressCallback;
        }

        /// <summary>
        /// When "[saveMessage]" is absent, messageData stays null and is passed on as null.
        /// </summary>
        public void SendMessage(Dictionary<string, string> inParameters, IJwsRequest jwsRequest = null)
        {
            JwsSaveMessage messageData = null;
            string saveMessageJson;
            if (inParameters.TryGetValue("[saveMessage]", out saveMessageJson))
            {
                messageData = saveMessageJson.JsonNetDeserialize<JwsSaveMessage>();
            }
            SendMessage(messageData, null, inParameters, null, null, jwsRequest);
        }

        public void DownloadMessages(Dictionary<string, string> inParameters, IJwsRequest jwsRequest = null)
        {
            // Every typed argument is left null or false, so the download is described entirely by
            // the dictionary.
            DownloadMessages(null, null, null, false, null, null, inParameters, jwsRequest);
        }

        /// <summary>
        /// Converts the text value to the first type that fits: "TRUE" becomes bool true, "42" an
        /// int, "3.5" or "99999999999" a double, and "abc" a string. "[attributeValue]" must be
        /// present, since ToLower is called on it.
        /// </summary>
        public void SetAttribute(Dictionary<string, string> inParameters, IJwsRequest jwsRequest = null)
        {
            string attribute;
            inParameters.TryGetValue("[attributeName]", out attribute);
            string value;
            inParameters.TryGetValue("[attributeValue]", out value);

            JValue newValueToken;
            // If your setting a boolean to true/false.
            var lower = value.ToLower();
            if ("true" == lower || "false" == lower)
            {
                newValueToken = new JValue("true" == lower);
            }
            else
            {
                try
                {
                    // Convert uses the current culture, so decimal separators are read according
                    // to that culture. A value too large for an int falls through to double.
                    newValueToken = new JValue(Convert.ToInt32(value));
                }
                catch (Exception)
                {
                    try
                    {
                        newValueToken = new JValue(Convert.ToDouble(value));
                    }
                    catch (Exception)
                    {
                        newValueToken = new JValue(value);
                    }
                }
            }
            SetAttribute(attribute, newValueToken, null, inParameters, null, false, false);
        }

        /// <summary>
        /// "[senders]" and the mailbox id are optional and become null when missing. The error text
        /// from the typed overload is discarded.
        /// </summary>
        public void BlockSenders(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string sender = inParameters?.ContainsKey("[senders]") == true 
                ? inParameters?["[senders]"] 
                : null;
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            var error = string.Empty;
            BlockSenders(out error, sender, inMailboxId, null, null);
        }

        public void BlockSenders(out string error, string sender, string inMailboxId = null, string inAccountId = null, IJwsRequest jwsRequest = null)

        {

            // get the account ID
            error = string.Empty;

            // The account id comes from the argument first, then from the stored ACCOUNT_ID item,
            // and otherwise is blank. A blank id means no request is sent and error stays empty.
            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                var request = jwsRequest ?? _blockSenders;
                var parameters = new Dictionary<string, string>
                {
                    [ACCOUNT_ID] = accountId,
                    ["[senders]"] = sender
                };
                var requestState = JwsMailRequestWrapper(request, parameters,
                    new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                        LogIfErrored(jsonObj, "BlockSender");
                        return JasRequestHandlerResult.Success;
                    }),
                    mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                // The flag is set on the state after the wrapper has returned it.
                requestState.NeadsMainThread = false;
            }
        }
        /// <summary>
        /// The mailbox id is optional and becomes null when missing. The error text is discarded.
        /// </summary>
        public void GetAllBlockedSenders(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            var error = string.Empty;
            GetAllBlockedSenders(out error, inMailboxId, null, null, inJwsRequest);
        }

        /// <summary>
        /// Fetches the account's blocked senders and replaces the locally cached copy with the
        /// parsed result.
        /// </summary>
        public void GetAllBlockedSenders(out string error, string inMailboxId = null, string inAccountId = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null)

        {

            // get the account ID
            error = string.Empty;

            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";
            
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                var request = jwsRequest ?? _getAllBlockedSenders;
                var parameters = new Dictionary<string, string>
                {
                    [ACCOUNT_ID] = accountId
                };
                var requestState = JwsMailRequestWrapper(request, parameters,
                    new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                        var blockSenderInfo = new BlockSenderInfo();
                        var completionResult =
                            blockSenderInfo.HandleGetBlockedSendersData(jsonObj, state, cancellationTokenSource);

                        // Only {accountId} is interpolated; "[accountId]" is literal text. Account
                        // "42" therefore gives "USER_BLOCK_SENDER_CACHE_[accountId]_42".
                        var ssid = $"USER_BLOCK_SENDER_CACHE_[accountId]_{accountId}";
                        // An empty list writes null under the key, so a stale cached list does not
                        // survive an empty reply.
                        if (blockSenderInfo.BlockedSendersList.Any())
                        {
                            SettingsManager.WriteSetting(ssid, blockSenderInfo, 0);
                        }
                        else
                        {
                            SettingsManager.WriteSetting(ssid, null, 0);
                        }

                        return completionResult;
                    }),
                    mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                requestState.NeadsMainThread = false;
            }
        }
        
        /// <summary>
        /// This call reads the singular "[sender]" key, whereas BlockSenders reads "[senders]".
        /// Missing keys become null.
        /// </summary>
        public void DeleteBlockedSender(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            string blockedSender = inParameters?.ContainsKey("[sender]") == true 
                ? inParameters?["[sender]"] 
                : null;
            var error = string.Empty;
            DeleteBlockedSender(out error, blockedSender, inMailboxId, null, null);
        }

	    private void DeleteBlockedSender(out string error, string blockedSender, string inMailboxId = null, string inAccountId = null, IJwsRequest jwsRequest = null)

        {

            // The account id comes from the argument first, then from the stored ACCOUNT_ID item,
            // and otherwise is blank. A blank id sends nothing.
            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";
            error = string.Empty;

	        if (!string.IsNullOrWhiteSpace(accountId))
            {
                var request = jwsRequest ?? _deleteBlockedSender;
                var parameters = new Dictionary<string, string>
                {
                    [ACCOUNT_ID] = accountId,
                    ["[sender]"] = blockedSender
                };
                var requestState = JwsMailRequestWrapper(request, parameters,
                    new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                        // The reply is only logged on error, and Success is returned regardless.
                        LogIfErrored(jsonObj, "DeleteBlockedSender");
                        return JasRequestHandlerResult.Success;
                    }),
                    mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                requestState.NeadsMainThread = false;
            }
        }

        /// <summary>
        /// The mailbox id is optional and becomes null when missing. The error text is discarded.
        /// </summary>
        public void GetAllMessageFilters(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            var error = string.Empty;
            GetAllMessageFilters(out error, inMailboxId, null, null, inJwsRequest);
        }

        /// <summary>
        /// Fetches the message filters and caches them under UserMailInfo.MessageFiltersSsid.
        /// </summary>
        public void GetAllMessageFilters(out string error, string inMailboxId = null, string inAccountId = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null)
        {

            error = string.Empty;

            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";
            
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                var request = jwsRequest ?? _getAllMessageFilters;
                var parameters = new Dictionary<string, string>
                {
                    [ACCOUNT_ID] = accountId
                };
                var requestState = JwsMailRequestWrapper(request, parameters,
                    new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                        var filtersInfo = new FiltersInfo();
                        var completionResult =
                            filtersInfo.HandleGetFiltersData(jsonObj, state, cancellationTokenSource);

                        var ssid = UserMailInfo.MessageFiltersSsid;
                        // An empty filter list writes null under the key, so a stale cached list
                        // does not survive an empty reply.
                        if (filtersInfo.FiltersList.Any())
                        {
                            SettingsManager.WriteSetting(ssid, filtersInfo, 0);
                        }
                        else
                        {
                            SettingsManager.WriteSetting(ssid, null, 0);
                        }

                        return completionResult;
                    }),
                    mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                requestState.NeadsMainThread = false;
            }
        }

        /// <summary>
        /// The mailbox id is optional and becomes null when missing. The error text is discarded.
        /// </summary>
        public void WipeOldMessageFilters(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            var error = string.Empty;
            WipeOldMessageFilters(out error, inMailboxId, null, null, inJwsRequest);
        }

        public void WipeOldMessageFilters(out string error, string inMailboxId = null, string inAccountId = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null)
        {
            error = string.Empty;

            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                // The request must be a JwsBatchRequestElement. Any other type gives null here,
                // and the method returns without sending or reporting an error.
                var request = (jwsRequest ?? _wipeMessageFilters) as JwsBatchRequestElement;
                if (null != request)
                {
                    var parameters = new Dictionary<string, string>
                    {
                        [ACCOUNT_ID] = accountId
                    };
                    var requestState = JwsMailRequestWrapper(request, parameters,
                        new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                            // The reply is logged under "DeleteFilter" on error, and Success is
                            // returned regardless.
                            LogIfErrored(jsonObj, "DeleteFilter");
                            return JasRequestHandlerResult.Success;
                        }),
                        mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                    requestState.NeadsMainThread = false;
                }
            }
        }

        /// <summary>
        /// The mailbox id is optional and becomes null when missing. The error text is discarded.
        /// </summary>
        public void GetAllFilters(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            var error = string.Empty;
            GetAllFilters(out error, inMailboxId, null, null, inJwsRequest);
        }

        public void GetAllFilters(out string error, string inMailboxId = null, string inAccountId = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null)

        {

            error = string.Empty;

            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";
            
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                var request = jwsRequest ?? _getAllFilters;
                var parameters = new Dictionary<string, string>
                {
                    [ACCOUNT_ID] = accountId
                };
                // Unlike the message-filter fetch, this reply is only checked for errors and
                // logged; nothing is cached.
                var requestState = JwsMailRequestWrapper(request, parameters,
                    new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                        LogIfErrored(jsonObj, "GetAllFilters");
                        return JasRequestHandlerResult.Success;
                    }),
                    mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                requestState.NeadsMainThread = false;
            }
        }
        /// <summary>
        /// The filter id is read from "[savedSearchId]" and becomes null when missing.
        /// </summary>
        public void GetFilterById(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string inMailboxId = inParameters?.ContainsKey(CURRENT_MAILBOX_ID) == true
                ? inParameters?[CURRENT_MAILBOX_ID]
                : null;
            string filterID = inParameters?.ContainsKey("[savedSearchId]") == true
                ? inParameters?["[savedSearchId]"]
                : null;
            var error = string.Empty;
            GetFilterById(out error, inMailboxId, filterID, null, inJwsRequest);
        }

        private void GetFilterById(out string error, string inMailboxId = null, string filterID = null, string inAccountId = null, IJwsRequest jwsRequest = null)

        {

            // get the account ID
            error = string.Empty;

            var accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";

            if (!string.IsNullOrWhiteSpace(accountId))
            {
                // A caller-supplied request wins over the default. A blank account id means
                // nothing is sent.
                var request = jwsRequest ?? _getFilterById;
                var parameters = new Dictionary<string, string>
                {
                    [ACCOUNT_ID] = accountId,
                    ["[savedSearchId]"] = filterID
                };
                var requestState = JwsMailRequestWrapper(request, parameters,
                    new JwsSupport.WebRequestReaderWithCancelation((JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource) => {
                        LogIfErrored(jsonObj, "GetFilterById");
                        return JasRequestHandlerResult.Success;
                    }),
                    mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost);
                requestState.NeadsMainThread = false;
            }
        }
    }
}
