/*
 * Holds one part of the JwsSupport class: the placeholder tokens, default folder ids and delays
 * shared with the rest of the mail client, the static request descriptors, and the methods that
 * load, create, rename and delete folders, fetch messages, bodies and headers, and run searches.
 * Most public methods build a parameter dictionary with bracketed keys, take a supplied
 * IJwsRequest or fall back to a static default, and pass both to JwsMailRequestWrapper. They also
 * pass a WebRequestReaderWithCancelation whose lambda runs on the JSON reply. Those lambdas update
 * the folder map through SetFolder and RemoveFolder, mirror the change in JwsToFolderColllection,
 * and report to an optional callback. Local folders are changed in the user database without any
 * request. Message reads look in the user database tables first and go to the server only on a
 * miss or when forced; inline calls run through JwsRequestor.InlineSyncMailRequest and feed the
 * same reader by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Linq;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using QuavaVex.ExtensionMethods;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Util;

namespace QuavaVex.Jws
{
    public partial class JwsSupport
    {
        private bool loadMailboxRetriedThisSession = false;

        #region static and constant items

        /// <summary>
        /// Static, so every JwsSupport writes to this one logger; the methods below use it for
        /// their Info, Warn and Error entries.
        /// </summary>
        private static Logger _logger;

        #region JWS/Va.cloud mail request parameter strings

        /// <summary>
        /// Bracketed tokens like these are keys in the parameter dictionaries sent with each
        /// request; the methods below add their own keys, such as [folderId], [folderName] and
        /// [messageId], in the same bracketed form.
        /// </summary>
        public const string PRIMARY_MAILBOX_ID = "[primaryMailboxId]";
        public const string CURRENT_MAILBOX_ID = "[mailboxId]";
        /// <summary>
        /// Unlike its neighbours this token uses a $( ) wrapper, so it is a different string from
        /// CURRENT_MAILBOX_ID and the two cannot stand in for each other as keys.
        /// </summary>
        public const string CURRENT_MAILBOX_ID_BATCH_SUB = "$(mailboxId)";
		public const string CURRENT_MESSAGES_MODSEQ = "[messagesModSeq]";
		public const string REQUEST_EXTENSION = "[-EXTENSION-]";

        /// <summary>
        /// RenameFolder uses this token twice: as the key for GetJwsDataItem when no account id is
        /// passed, and as the parameter key that carries the id to the request.
        /// </summary>
        public const string ACCOUNT_ID = "[accountId]";
        public const string ACCOUNT_TYPE = "[accountType]";

        public const string SENDING_NAME = "[acctSendingName]";
        public const string SENDING_EMAIL = "[acctSendingEmail]";
        public const string ALL_SENDING_EMAILS = "[allAcctsSendingEmails]";
        public const string USER_GUID = "[userGuid]";

        /// <summary>
        /// this constant is just a fake folder id to signal searching
        /// must be a string version of a number less than 0
        /// </summary>
        public const string SEARCH_PSEUDO_FOLDER = "-1";
        /// <summary>
        /// this constant is just a flag that indicates we intend not to get a folder
        /// when used in an existing folder ID variable or the default folder ID, it tells interested
        /// methods not to get any folder.  This is useful when for instance we are doing a
        /// search.  In that case, we may be searching all folders, so we don't know which folder
        /// to report the data of.  Similarly, when instantiating a message, we may be using a
        /// Message Id that we know we are going to use a GetMessage call with instead.
        /// must be a string version of "0"
        /// </summary>
        public const string NO_HOST_FOLDER = "0";
        /// <summary>
        /// this constant is just our best guess at the folder id for those host servers
        /// that do not return folder Ids when returning messages sent to the default
        /// inbox.
        /// this is "the default inbox" folder of mail accounts.
        /// must be a string version of "1"
        /// </summary>
        public const string DEFAULT_INBOX_FOLDER = "1";
        /// <summary>
        /// this constant is just our best guess at the folder id for those host servers
        /// that do not return folder Ids when returning messages sent to the default
        /// sent folder.
        /// this is "the default sent folder" folder of mail accounts.
        /// must be a string version of "2"
        /// </summary>
        public const string DEFAULT_SENT_FOLDER = "2";
        /// <summary>
        /// this constant is just our best guess at the folder id for those host servers
        /// that do not return folder Ids when returning messages sent to the default
        /// drafts folder.
        /// this is "the default drafts folder" folder of mail accounts.
        /// must be a string version of "3"
        /// </summary>
        public const string DEFAULT_DRAFTS_FOLDER = "3";
        /// <summary>
        /// this constant is just our best guess at the folder id for those host servers
        /// that do not return folder Ids when returning messages sent to the default
        /// trash folder.
        /// this is NOT the same as trash, because there may be others.
        /// this is "the default trash folder" folder of mail accounts.
        /// must be a string version of "4"
        /// </summary>
        public const string DEFAULT_TRASH_FOLDER = "4";
        /// <summary>
        /// this is "the default spam folder" folder of mail accounts.
        /// must be a string version of "6"
        /// do not change this!
        /// </summary>
        public const string DEFAULT_SPAM_FOLDER = "6";
        /// <summary>
        /// Integer twin of DEFAULT_SPAM_FOLDER; the two must hold the same number, 6 and "6".
        /// </summary>
        public const int DEFAULT_SPAM_FOLDER_VALUE = 6;

        /// <summary>
        /// Jws2 - this is the one that comes return LastRetrievedMessagesResponse
        /// </summary>
        public const string INBOX_FOLDER_DESCRIPTOR = "INBOX";
        /// <summary>
        /// Jws2 - sent descriptor
        /// </summary>
        public const string SENT_FOLDER_DESCRIPTOR = "SENT";

        /// <summary>
        /// Jws2 - drafts descriptor
        /// </summary>
        public const string DRAFTS_FOLDER_DESCRIPTOR = "DRAFTS";

        /// <summary>
        /// Jws2 - trash descriptor descriptor
        /// </summary>
        public const string TRASH_FOLDER_DESCRIPTOR = "TRASH";

        /// <summary>
        /// Jws2 - spam descriptor
        /// </summary>
        public const string SPAM_FOLDER_DESCRIPTOR = "SPAM";
        #endregion JWS/Va.cloud mail request parameter strings

        # region error codes we deal with or track
        /// <summary>
        /// this is JWS2' s "I don't understand" code
        /// </summary>
        public const int REQUEST_NOT_UNDERSTOOD = 4001;
        #endregion

        //this is the short delay for multiple download batches
        public const int DOWNLOAD_MESSAGES_SHORT_DELAY = 50;

        //these are throttle delays
        public const int RATE_LIMIT_DELAY                   = 500;   // .5 Sec
        /// <summary>
        /// Durations here are in milliseconds, as the notes show: 10000 is twenty times
        /// RATE_LIMIT_DELAY, and RATE_LIMIT_DURATION at 180000 is three minutes.
        /// </summary>
        public const int RATE_LIMIT_DELAY_LONG              = 10000; // 10 Sec
        public const int RATE_LIMIT_DURATION                = 180000; // 3 Min
        public const int DELAY_ON_DELETE_FAILURE            = 1000;  // 1 Sec
        public const int DELAY_ON_RATE_LIMIT_NORMAL         = 0;
        public const int DELAY_ON_RATE_LIMIT_LONG           = 1;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, not on the thread that
        /// started it.
        /// </summary>
        System.Timers.Timer _rateLimitTimer;

        /// <summary>
        /// Static initializers read Settings.Default once, when the type is first used; a setting
        /// changed after that does not reach these two fields.
        /// </summary>
        private static int _maxMessagesPerBatch = Settings.Default.MessagesInHttpBatch;
        private static int _minDbCacheSize = Settings.Default.DbSizeAcquistionThreshold;

        /// <summary>
        /// Static, so the values held here are shared by every JwsSupport instance rather than kept
        /// per object.
        /// </summary>
        private static Dictionary<string, string> _jwsReceivedValues = new Dictionary<string, string>();
       
        /// <summary>
        /// RenameFolder and CreateFolder check this map's keys against the new folder name to
        /// refuse duplicates; while the map is null the ?. check yields false and no name counts as
        /// taken.
        /// </summary>
        private Dictionary<string, JwsFolder> _jwsFolders;

        private Dictionary<string, string>_jwsFolderIdsByName;

        private static JwsSupport _instance;

        /// <summary>
        /// Both A/B settings are read once when the type is first used; the nullable flags below
        /// start as null.
        /// </summary>
        private static AbTest _useJwsAbTest = Properties.Settings.Default.UseJwsAbTest;
        private static AbTest _useAlvavikAbTest = Properties.Settings.Default.UseAlvavikAbTest;
        private static bool? _jwsIsOn;
        private static bool? _alvavikIsOn;

        /// <summary>
        /// A HashSet&lt;string&gt; built without a comparer matches ordinally and case-sensitively,
        /// so ".TXT" is not found here; ".xml" appears in both sets.
        /// </summary>
        private static readonly HashSet<string> _textFileExtensions = new HashSet<string>() { ".txt", ".htm", ".html", ".xml", ".json" };
        private static readonly HashSet<string> _xmlFileExtensions = new HashSet<string>() { ".xml" };

        private static JwsFiltersElement _primaryMailboxFilter;
        /// <summary>
        /// Static request descriptors shared by all instances. Methods below take an optional
        /// IJwsRequest and fall back to one of these, for example _deleteFolder, _renameFolder,
        /// _createFolder, _getMessage, _getMessageSimpleBody, _getMessageRawHeaders and
        /// _queryMessagesInMailbox.
        /// </summary>
        private static IJwsRequest _getAccountFoldersAndAttributes;
        private static IJwsRequest _getFoldersAndAttributes;
        private static IJwsRequest _getAttribute;
        private static JwsFiltersElement _attributeTestAndSet;
        private static IJwsRequest _getFolders;
        private static IJwsRequest _deleteFolder;
        private static IJwsRequest _renameFolder;
        private static IJwsRequest _createFolder;
        private static IJwsRequest _getMessage;
        private static IJwsRequest _getMessageSimpleBody;
        private static IJwsRequest _getMessageRawHeaders;
        private static IJwsRequest _getMessagesInFolderBatch;
        private static IJwsRequest _moveMessages;
        private static IJwsRequest _moveAMessage;
        private static IJwsRequest _flagAMessage;
        private static IJwsRequest _changeASchema;
        private static IJwsRequest _flagMessages;
        private static IJwsRequest _deleteAMessage;
        private static IJwsRequest _deleteMessages;
        private static IJwsRequest _queryMessagesInMailbox;
        private static IJwsRequest _getChangesSinceModSeq;
        private static IJwsRequest _saveMessage;
        private static IJwsRequest _saveAttribute;
        private static IJwsRequest _updateMessage;
        private static IJwsRequest _updateMessages;
        private static IJwsRequest _sendSavedMessage;
        private static IJwsRequest _sendMessage;
        private static IJwsRequest _blockSenders;
        private static IJwsRequest _getAllBlockedSenders;
        private static IJwsRequest _deleteBlockedSender;
        private static IJwsRequest _getAllMessageFilters;
        private static IJwsRequest _wipeMessageFilters;
        private static IJwsRequest _getAllFilters;
        private static IJwsRequest _getFilterById;
        private static IJwsRequest _addMailFilter;
        private static IJwsRequest _updateMailFilter;
        private static IJwsRequest _deleteMailFilter;
        private static IJwsRequest _initAlvavik;
        private static IJwsRequest _getXobnifiedState;
        private static IJwsRequest _fetchAllAddresses;
        private static IJwsRequest _fetchAllCuratedAddresses;
        private static IJwsRequest _fetchAllGroups;
        private static IJwsRequest _fetchGroup;
        private static IJwsRequest _createGroup;
        private static IJwsRequest _editGroup;
        private static IJwsRequest _renameGroup;
        private static IJwsRequest _fetchAddress;
        private static IJwsRequest _createNewAddresses;
        private static IJwsRequest _createMultipleAddresses;
        private static IJwsRequest _deleteAddresses;
        private static IJwsRequest _deleteGroup;
        private static IJwsRequest _updateAddress;
        private static IJwsRequest _getAlvavikPreference;
        private static IJwsRequest _setAlvavikPreference;
        private static IJwsRequest _getAlvavikSuggestion;
        private static IJwsRequest _getAlvavikContactSearch;
        private static IJwsRequest _getImage;
        private static IJwsRequest _getImageThumbnail;
        private static IJwsRequest _updateAccount;
        private static IJwsRequest _getMailboxInfo;
        private static IJwsRequest _getVacationPreferences;
        private static IJwsRequest _putVacationPreferences;

        private long _nextMailSpeedAdjustment;

        private static List<MessageToDownload> messagesToDownload;

        #endregion static and constant items

        public object JwsRequest { get; private set; }

        /// <summary>
        /// Load mailboxes and folders method
        /// </summary>
        /// <param name="inParameters"></param>
        /// <param name="inJwsRequest"></param>
        /// <param name="userChange"></param>
        public void LoadMailboxAndFolders(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest, bool userChange)
        {

            // A caller-supplied request wins; null falls back to the static
            // _getAccountFoldersAndAttributes descriptor.
            IJwsRequest req = inJwsRequest ?? _getAccountFoldersAndAttributes;
            _logger.Info("JwsSupport.LoadMailboxAndFolders called; userChange: {0}", userChange);

            // Only a load with userChange set clears IsNewOld; with userChange false the flag
            // keeps its value.
            if (userChange)
            {
                IsNewOld = false;
            }

            var loadRequestState = JwsMailRequestWrapper(req, inParameters, new WebRequestReaderWithCancelation(
                (jsonObj, state, myUpdateCancelationSource) =>
                {
                    // Runs on the reply: mailbox info is saved with doLogin set before the folder
                    // list is rebuilt from the same JSON, and the handler returns Success whatever
                    // the reply held.
                    SaveMboxInfo(jsonObj, doLogin: true);
                    // Goes through JwsSupport.Instance rather than this, so the shared instance's
                    // folders are the ones rebuilt even when this method runs on another object.
                    JwsSupport.Instance.LoadIndexedFoldersJson(jsonObj, userChange, jwsPassTruth: true);
                    return JasRequestHandlerResult.Success;
                }), true);

                // The flag is set on the state object the wrapper returns, after the request has
                // been passed to it.
                loadRequestState.NeadsMainThread = false;
        }

        /// <summary>
        /// updates the list of folders
        /// </summary>
        /// <param name="inParameters"></param>
        /// <param name="inJwsRequest"></param>
        public void UpdateFolders(Dictionary<string, string> inParameters = null, IJwsRequest inJwsRequest = null)
        {
            // Both arguments are optional; null parameters go to the wrapper unchanged and a null
            // request becomes _getFolders.
            IJwsRequest req = inJwsRequest ?? _getFolders;

            var fetchFoldersRequestState = JwsMailRequestWrapper(req, inParameters, new WebRequestReaderWithCancelation(
                (jsonObj, state, myUpdateCancelationSource) =>
                {
                    // Folders are loaded before errors are logged, so an error reply still goes
                    // through LoadIndexedFoldersJson.
                    LoadIndexedFoldersJson(jsonObj);
                    LogIfErrored(jsonObj, "UpdateFolders");

                    return JasRequestHandlerResult.Success;
                }), true);

            fetchFoldersRequestState.NeadsMainThread = false;
        }

        #region FolderManipulationMethods
        public void DeleteFolder(out string error, string folderId, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, Action<bool, string> callback = null, IJwsRequest jwsRequest = null)
        {
            // The out parameter must be set on every path; the only message it ever carries is the
            // not-empty one, because the server path reports through callback instead.
            error = string.Empty;

            // A blank id returns at once with an empty error and without calling callback.
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return;
            }

            // An unknown folder makes GetFolder return null, so ?.total is null, the comparison is
            // false and deletion goes on. A folder with total 3 stops here with the error set and
            // no callback.
            if (GetFolder(folderId)?.total > 0)
            {
                error = "Folder is not empty";
                return;
            }

            // Local folders are purged and deleted in the user database and dropped from the
            // in-memory collections, with no server call. RemoveFolder runs last because each
            // earlier step looks the folder up by id through GetFolder; callback then receives
            // (true, "").
            if (folderId.StartsWith(Resources.LocalEmailRoot))
            {
                Database.Instance.WithUserContext(userContext =>
                {
                    EmailLocalFolders.PurgeFolder(Instance.GetFolder(folderId), userContext);
                    LocalStoreFolder.DeleteFolder(Instance.GetFolder(folderId), userContext);
                });
                JwsToFolderColllection.RemoveFolderInAllMailFolders(GetFolder(folderId));
                RemoveFolder(folderId);
                callback?.Invoke(string.IsNullOrEmpty(error), error);
                return;
            }

            // When the caller passes a dictionary it is written to, so [folderId] stays in it
            // after the call.
            var optionalParams = optionalParameters ?? new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(folderId))
            {
                optionalParams["[folderId]"] = folderId;
            }

            var req = jwsRequest ?? _deleteFolder;

            // The reply handler removes the folder locally only when JwsHttpCodeSucceeded accepts
            // the reply. callback gets the inverse of state.HasJwsError() and a null message. This
            // handler never sets the out error, so remote failures are seen only through callback.
            var deleteFolderRequestState = JwsMailRequestWrapper(req,
                                                                         optionalParams,
                                                                          new WebRequestReaderWithCancelation(
                                                                              (jsonObj, state, myUpdateCancelationSource) =>
                                                                              {
                                                                                  LogIfErrored(jsonObj, "DeleteFolder");
                                                                                  SaveMboxInfo(jsonObj);
                                                                                  
                                                                                  if (JwsReadData.JwsHttpCodeSucceeded(jsonObj, "DeleteFolder"))
                                                                                  {
                                                                                      JwsToFolderColllection.RemoveFolderInAllMailFolders(GetFolder(folderId));
                                                                                      RemoveFolder(folderId);
                                                                                  }

                                                                                  callback?.Invoke(!state.HasJwsError(), null);
                                                                                  return JasRequestHandlerResult.Success;
                                                                              }), false, inMailboxId: GetMailboxId(inMailboxId));
            deleteFolderRequestState.NeadsMainThread = false;
        }

        public void RenameFolder(out string error, string folderId, string folderName, string inMailboxId = null, string inAccountId = null, Dictionary<string, string> optionalParameters = null, Action<bool, string> callback = null, IJwsRequest jwsRequest = null)
        {
            error = "";
           
            // Account id comes from the argument, else the stored ACCOUNT_ID data item, else an
            // empty string, which the request then leaves out.
            string accountId = inAccountId ?? GetJwsDataItem(ACCOUNT_ID) ?? "";

            // A blank name or id returns silently with an empty error and no callback.
            if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(folderId))
            {
                return;
            }
            
            // The new name is checked against the folder map keys; a match sets the error, logs,
            // and returns without calling callback.
            if (_jwsFolders?.ContainsKey(folderName) ?? false)
            {
                error = "This folder name already exists.";
                _logger.Error("RenameFolder error - dup folder name");
                return;
            }

            // Local folders are renamed in the user database and the in-memory entry is replaced,
            // with no server call.
            if (folderId.StartsWith(Resources.LocalEmailRoot))
            {
                var currentFolder = Instance.GetFolder(folderId);
                // The old path is read before the rename calls, because
                // EmailLocalFolders.RenameFolder is given the path the folder had before the
                // change; a folder with no path stops here with an error and no callback.
                var oldFolderPath = currentFolder?.Path;
                if (string.IsNullOrEmpty(oldFolderPath))
                {
                    error = $"RenameFolder: cannot find the local folder for: {folderId}";
                    return;
                }

                Database.Instance.WithUserContext(userContext =>
                {
                    LocalStoreFolder.RenameFolder(currentFolder, folderName, userContext);    
                    EmailLocalFolders.RenameFolder(oldFolderPath, folderName, userContext);
                });
                
                // The old entry is removed by its id; the replacement built below has the new
                // display name as both id and name.
                RemoveFolder(folderId);

                // Local names carry the ReadMailSavedOnMyPcCommand prefix and a newline, and a
                // name already starting with the prefix is kept as is. For example "Receipts"
                // becomes the prefix, a line break, then "Receipts".
                if (!folderName.StartsWith(Resources.ReadMailSavedOnMyPcCommand))
                {
                    folderName = Resources.ReadMailSavedOnMyPcCommand+ "\n" + folderName;
                }

                var newFolder = new JwsFolder()
                {
                    id = folderName,
                    name = folderName,
                    isLocal = true
                };
                SetFolder(newFolder);
                JwsToFolderColllection.RenameFolderInAllMailFolders(folderId, newFolder);
                // callback receives (true, "") here because error is still empty.
                callback?.Invoke(string.IsNullOrEmpty(error), error);
                return;
            }

            // Unlike DeleteFolder, keys the caller already put in the dictionary are kept, so a
            // supplied [folderId] or [folderName] takes precedence over the arguments.
            var optionalParams = optionalParameters ?? new Dictionary<string, string>();

            if (!optionalParams.ContainsKey("[folderId]"))
            {
                optionalParams["[folderId]"] = folderId;
            }


            if (!optionalParams.ContainsKey("[folderName]"))
            {
                optionalParams["[folderName]"] = folderName;
            }

            // An empty account id is left out of the request instead of being sent as an empty
            // value.
            if (!string.IsNullOrEmpty(accountId) && !optionalParams.ContainsKey(ACCOUNT_ID))
            {
                optionalParams[ACCOUNT_ID] = accountId;
            }

            var req = jwsRequest ?? _renameFolder;

            var renameFolderRequestState = JwsMailRequestWrapper(req,
                                                                         optionalParams,
                                                                          new WebRequestReaderWithCancelation(
                                                                              (jsonObj, state, myUpdateCancelationSource) =>
                                                                              {
                                                                                  SaveMboxInfo(jsonObj);
                                                                                  LogIfErrored(jsonObj, "RenameFolder");
                                                                                  // Only codes 200 to 299 count: a 204 goes on to read
                                                                                  // the folder, while a 404 skips the update and is
                                                                                  // logged.
                                                                                  var httpCode = JwsReadData.JwsHttpCode(jsonObj, "RenameFolder");
                                                                                  if (200 <= httpCode && httpCode <= 299)
                                                                                  {
                                                                                      // The folder is taken first from the response entry
                                                                                      // whose id is RenameFolder, and failing that from a
                                                                                      // result token anywhere in the reply.
                                                                                      var result = jsonObj.SelectToken("$..result.responses[?(@.id== 'RenameFolder')].response.result")?.ToObject<JwsFolder>()
                                                                                                   ?? jsonObj.SelectToken("$..result")
                                                                                                                 ?.ToObject<JwsFolder>();

                                                                                      // A result is applied only when its id is not blank:
                                                                                      // SetFolder stores it and the rename is mirrored in
                                                                                      // JwsToFolderColllection under the old folder id.
                                                                                      if (result != null && !string.IsNullOrWhiteSpace(result.id))
                                                                                      {
                                                                                          SetFolder(result);
                                                                                          JwsToFolderColllection.RenameFolderInAllMailFolders(folderId, result);
                                                                                      }
                                                                                      else if (result != null)
                                                                                      {
                                                                                          // A result without an id and a missing result are
                                                                                          // logged with different messages.
                                                                                          _logger.Error("RenameFolder failed - invalid folder ID");
                                                                                      }
                                                                                      else
                                                                                      {
                                                                                          _logger.Error("RenameFolder failed - folder is NULL");
                                                                                      }
                                                                                  }
                                                                                  else
                                                                                  {
                                                                                      _logger.Error("RenameFolder failed - HttpCode: {0}", httpCode);
                                                                                  }

                                                                                  // callback success depends only on
                                                                                  // state.HasJwsError(), not on whether a folder was
                                                                                  // applied above, and the message argument is always
                                                                                  // null.
                                                                                  callback?.Invoke(!state.HasJwsError(), null);
                                                                                  return JasRequestHandlerResult.Success;
                                                                              }), false, inMailboxId: GetMailboxId(inMailboxId));
            renameFolderRequestState.NeadsMainThread = false;
        }

        // Creates the folder through JWS, or through a JAS FolderAction request read by jasReader when JWS is off.
        public void CreateFolder(MailFolderBase parentFolder, string folderName, Action<bool, string> callback, Enums.MailFolderType folderType, WebRequestDataReader jasReader)
        {
            // With JWS on, the other overload does the work and its out error is discarded;
            // jasReader is not used on that path.
            if (UseJwsApi())
            {
                CreateFolder(out _, parentFolder, folderName, callback: callback);
                return;
            }
            // Otherwise a JAS folder-action Create request is built from the name and the mapped
            // folder type, and jasReader handles the reply; callback is not used on this path.
            var request = new Jas.Parameters.FolderActionRequest { NewName = folderName, Folder = folderType.GetJasType(true), FolderAction = Jas.Parameters.FolderActionRequest.FolderActionType.Create };
            EmailModel.Instance.JasRequest(request.ToJson(), string.Empty, jasReader);
        }

        public void CreateFolder(out string error, MailFolderBase parentFolder, string folderName, string inMailboxId = null, string inAccountId = null, Dictionary<string, string> optionalParameters = null, Action<bool, string> callback = null, IJwsRequest jwsRequest = null)
        {
            error = "";

            // adjFolderName is the name stored or sent; it differs from folderName only when a
            // local parent's path is put in front.
            var adjFolderName = folderName;

            // Unlike DeleteFolder and RenameFolder, a blank name is reported: error is set and
            // callback gets (false, message).
            if (string.IsNullOrWhiteSpace(folderName))
            {
                error = "Missing folderName.";
                callback?.Invoke(string.IsNullOrEmpty(error), error);
                return;
            }


            // The duplicate check uses the name as given, before any parent path is added.
            if (_jwsFolders?.ContainsKey(folderName) ?? false)
            {
                error = "This folder name already exists.";
                _logger.Error("CreateFolder error - dup folder name");
                
                callback?.Invoke(string.IsNullOrEmpty(error), error);
                return;
            }

            // Under a local parent a plain name gets the parent path and a newline in front:
            // parent Path "P" and name "Q1" give "P" followed by a newline and "Q1". A name that
            // already holds a newline is taken as a full path.
            if (parentFolder?.isLocal == true && !adjFolderName.Contains("\n"))
            {
                adjFolderName = $"{parentFolder.Path}\n{adjFolderName}";
            }

            // The local branch also covers a name that starts with ReadMailSavedOnMyPcCommand when
            // there is no local parent.
            if (parentFolder?.isLocal == true || adjFolderName.StartsWith(Resources.ReadMailSavedOnMyPcCommand))
            {
                Database.Instance.WithUserContext(userContext =>
                {
                    // The assignment targets the captured parameter, so once the lambda has run, a
                    // null parent has become the local root for the lines after it.
                    parentFolder = parentFolder ?? LocalStoreFolder.GetLocalRootFolder();
                    EmailLocalFolders.CreateFolder(parentFolder.Path, adjFolderName, userContext);
                });

                // As with local renames, the id is the full adjusted name.
                var localNewFolder = new JwsFolder
                {
                    name = adjFolderName,
                    id = adjFolderName,
                    Parent = parentFolder,
                    IsOutgoing = false,
                    isLocal = true
                };
                Instance.UpdateFolder(localNewFolder);
                // The new folder is stored through UpdateFolder and also appended to the parent's
                // SubFolders; callback then receives (true, "").
                parentFolder?.SubFolders.Add(localNewFolder);
                callback?.Invoke(string.IsNullOrEmpty(error), error);

                return;
            }

            // A caller dictionary is written to, as in DeleteFolder.
            var optionalParams = optionalParameters ?? new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(folderName))
            {
                // On this path adjFolderName still equals folderName, because the only rewrite
                // needs a local parent and that case returned above.
                optionalParams["[folderName]"] = adjFolderName;
            }

            var req = jwsRequest ?? _createFolder;

            var createFolderRequestState = JwsMailRequestWrapper(req,
                                                                         optionalParams,
                                                                          new WebRequestReaderWithCancelation(
                                                                                (jsonObj, state, myUpdateCancelationSource) =>
                                                                                {
                                                                                    SaveMboxInfo(jsonObj);
                                                                                    // The folder is read from the JwsCreateFolder
                                                                                    // response entry, and failing that from a result
                                                                                    // token anywhere in the reply.
                                                                                    var result = jsonObj.SelectToken("$..JwsCreateFolderResponse.responses.[?(@.id=='JwsCreateFolder')].response.result")?.ToObject<JwsFolder>()
                                                                                                 ?? jsonObj.SelectToken("$..result")
                                                                                                           ?.ToObject<JwsFolder>();

                                                                                    if (result != null && !string.IsNullOrWhiteSpace(result.id))
                                                                                    {
                                                                                        // Parent and IsOutgoing are set before SetFolder
                                                                                        // stores the object, and it is appended to the
                                                                                        // parent's SubFolders only when a parent was given.
                                                                                        result.Parent = parentFolder;
                                                                                        result.IsOutgoing = false;
                                                                                        SetFolder(result);

                                                                                        parentFolder?.SubFolders.Add(result);

                                                                                    }

                                                                                    // As in RenameFolder, success comes only from
                                                                                    // state.HasJwsError(), even when no folder could be
                                                                                    // read.
                                                                                    callback?.Invoke(!state.HasJwsError(),null);
                                                                                    return JasRequestHandlerResult.Success;
                                                                                }), false, inMailboxId: GetMailboxId(inMailboxId));
            createFolderRequestState.NeadsMainThread = false;
        }
        #endregion

        #region MailCommunicationsMethods
        public void GetMessage(string messageId, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, WebRequestJsonReader jsonCallback = null, Action<JwsMessageData> dataCallback = null, IJwsRequest jwsRequest = null, bool inline = false)
        {
            // Without a non-blank messageId the caller's dictionary must already hold [messageId];
            // the database lookup reads that key directly and a missing key throws
            // KeyNotFoundException.
            var parameters = optionalParameters ?? new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(messageId))
            {
                parameters["[messageId]"] = messageId;
            }

            JwsMessageData item;

            using (var context = Database.Instance.OpenUserContext())
            {
                // SingleOrDefault returns null when no cached row matches and throws if more than
                // one row has the id.
                item = Database.Instance.GetTable<JwsMessageData>(context)?.SingleOrDefault(d => d.id == parameters["[messageId]"]);
            }

            // A cached row goes straight to dataCallback and no request is made.
            if (item != null)
            {
                dataCallback?.Invoke(item);
                return;
            }


            var req = jwsRequest ?? _getMessage;

            // The reader turns the saved-message part of the reply into JwsMessageData; when that
            // part is absent the callback receives null.
            var reader = new WebRequestReaderWithCancelation(
                                                                              (jsonObj, state, cancellationTokenSource) =>
                                                                              {
                                                                                  var msgData = jsonObj
                                                                                                .JwsGetSavedMessage()?
                                                                                                .ToObject<JwsMessageData>();
                                                                                  
                                                                                  dataCallback?.Invoke(msgData);
                                                                                  return JasRequestHandlerResult.Success;
                                                                              });

            // The inline path blocks on InlineSyncMailRequest and then calls the reader itself
            // with null state and cancellation source, so the callback runs before this method
            // returns.
            if (inline)
            {
                var result = JwsRequestor.Instance.InlineSyncMailRequest(req, false, parameters, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null);
                reader.Invoke(result, null, null);
                return;
            }

            // Otherwise the same reader is handed to JwsMailRequestWrapper and runs when the reply
            // arrives.
            JwsMailRequestWrapper(req, parameters, reader, false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, true, false, 0);
        }

        // Fills the body fetched with the message from the simpleBody part of the same response.
        private static void UpdateBodyContent(JwsMessageBody body, JObject jsonObj)
        {
            body.emailBody = JwsReadData.JwsGetMessageSimpleBody(jsonObj);
            body.htmlAnnotations = JwsReadData.JwsGetMessageSimpleBodyAnnotations(jsonObj);
        }

        public void GetMessageBody(string messageId, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, Action<JwsMessageBody> bodyCallback = null, IJwsRequest jwsRequest = null, bool inline = false, bool autoCacheToDb = true, bool isFromServer = false)
        {
            var parameters = optionalParameters ?? new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(messageId))
            {
                parameters["[messageId]"] = messageId;
            }

            JwsMessageBody item = null;

            // isFromServer skips the database, so item stays null and the server is always asked.
            if (!isFromServer)
            {

                using (var context = Database.Instance.OpenUserContext())
                {
                    item = Database.Instance.GetTable<JwsMessageBody>(context)
                        ?.SingleOrDefault(d => d.id == parameters["[messageId]"]);

                    if (item != null)
                    {
                        // A cache hit is logged at Warn level and delivered; TestDisplayCallback,
                        // when set, also gets the body as a JObject together with a new
                        // WebRequestState.
                        _logger.Warn("JwsSupport.GetMessageBody body retrieved from the user database.");
                        bodyCallback?.Invoke(item);
                        if (Instance.TestDisplayCallback != null)
                        {
                            var data = JObject.FromObject(item);
                            var state = new WebRequestState();
                            Instance.TestDisplayCallback.Invoke(data, state);
                        }
                    }
                }
            }

            // A cache hit skips everything below, so no request is sent.
            if (item == null) // item stays null if isFromServer
            {
                // The default request is _getMessageSimpleBody, the same one GetMessageAndBody
                // uses.
                var req = jwsRequest ?? _getMessageSimpleBody;
                if (inline)
                {
                    var result = JwsRequestor.Instance.InlineSyncMailRequest(req, false, parameters, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null);
                    var bodyReader = new WebRequestReaderWithCancelation(
                                                  (jsonObj, state, cancellationTokenSource) =>
                                                  {
                                                      var data = jsonObj
                                                           .JwsGetSavedMessage()?
                                                          .ToObject<JwsMessageBody>();

                                                      if (autoCacheToDb)
                                                      {
                                                          // The id comes from the request parameters echoed in
                                                          // the reply; with a comma-separated list only the
                                                          // first is used, so "abc,def" is cached under "abc".
                                                          var id = ((string)jsonObj.JwsParm("parameters.[messageId]")).Split(',').FirstOrDefault();
                                                          if (!string.IsNullOrWhiteSpace(id))
                                                          {
                                                              // Caching replaces the row: any existing body with
                                                              // that id is queued for delete, the new one for
                                                              // insert, and both go in one RobustSubmitChanges.
                                                              Database.Instance.WithUserContext(userContext =>
                                                              {
                                                                  var table = Database.Instance.GetTable<JwsMessageBody>(userContext);
                                                                  var thisItem = table?.SingleOrDefault(d => d.id == id);

                                                                  try
                                                                  {
                                                                      if (thisItem != null)
                                                                      {
                                                                          table.DeleteOnSubmit(thisItem);
                                                                      }

                                                                      if (data != null)
                                                                      {
                                                                          // The body text and annotations are filled from the
                                                                          // simpleBody part of the same reply just before the
                                                                          // insert, so the stored row carries them.
                                                                          UpdateBodyContent(data, jsonObj);
                                                                          table.InsertOnSubmit(data);
                                                                      }

                                                                      userContext.RobustSubmitChanges(typeof(JwsMessageBody).Name);
                                                                  }
                                                                  catch (ForeignKeyReferenceAlreadyHasValueException e)
                                                                  {
                                                                      _logger.Error("message bodyData already has a value - Exception: {0} - trying again", e);
                                                                      table.DeleteAllOnSubmit(userContext.GetChangeSet().Deletes.OfType<JwsMessageBody>());
                                                                      try
                                                                      {
                                                                          if (thisItem != null)
                                                                          {
                                                                              table.DeleteOnSubmit(thisItem);
                                                                          }

                                                                          if (data != null)
                                                                          {
                                                                              UpdateBodyContent(data, jsonObj);
                                                                              table.InsertOnSubmit(data);
                                                                          }

                                                                          userContext.RobustSubmitChanges(typeof(JwsMessageBody).Name);
                                                                      }
                                                                      catch (Exception deepestException)
                                                                      {
                                                                          _logger.Error(deepestException, "message bodyData still has a value - subsequent Exception: {0} - punting", deepestException);
                                                                      }
                                                                  }
                                                                  catch (Exception exception)
                                                                  {
                                                                      _logger.Error(exception, "message bodyData failed to update all body fields - Exception: {0} - punting", exception);
                                                                  }
                                                              });
                                                          }
                                                      }

                                                      // The callback runs whether or not caching worked,
                                                      // and gets null when the reply had no saved message.
                                                      bodyCallback?.Invoke(data);

                                                      return JasRequestHandlerResult.Success;
                                                  });

                        // The reader is invoked by hand with null state, so the callback runs
                        // before this method returns.
                        bodyReader.Invoke(result, null, null);
                }
                else
                {
                    // Same read and caching steps as the inline branch, run by
                    // JwsMailRequestWrapper when the reply arrives.
                    JwsMailRequestWrapper(req, parameters,
                                                                          new WebRequestReaderWithCancelation(
                                                                              (jsonObj, state, cancellationTokenSource) =>
                                                                              {
                                                                                  var data = jsonObj
                                                                                                 .JwsGetSavedMessage()?
                                                                                                 .ToObject<JwsMessageBody>();

                                                                                  if (autoCacheToDb)
                                                                                  {
                                                                                      // Same first-id rule as the inline branch.
                                                                                      var id = ((string)jsonObj.JwsParm("parameters.[messageId]")).Split(',').FirstOrDefault();
                                                                                      if (!string.IsNullOrWhiteSpace(id))
                                                                                      {
                                                                                          Database.Instance.WithUserContext(userContext =>
                                                                                          {
                                                                                              var table = Database.Instance.GetTable<JwsMessageBody>(userContext);
                                                                                              var thisItem = table?.SingleOrDefault(d => d.id == id);

                                                                                              try
                                                                                              {
                                                                                                  if (thisItem != null)
                                                                                                  {
                                                                                                      table.DeleteOnSubmit(thisItem);
                                                                                                  }

                                                                                                  if (data != null)
                                                                                                  {
                                                                                                      UpdateBodyContent(data, jsonObj);
                                                                                                      table.InsertOnSubmit(data);
                                                                                                  }

                                                                                                  userContext.RobustSubmitChanges(typeof(JwsMessageBody).Name);
                                                                                              }
                                                                                              catch (ForeignKeyReferenceAlreadyHasValueException e)
                                                                                              {
                                                                                                  _logger.Error("message bodyData already has a value - Exception: {0} - trying again", e);
                                                                                                  table.DeleteAllOnSubmit(userContext.GetChangeSet().Deletes.OfType<JwsMessageBody>());
                                                                                                  try
                                                                                                  {
                                                                                                      if (thisItem != null)
                                                                                                      {
                                                                                                          table.DeleteOnSubmit(thisItem);
                                                                                                      }

                                                                                                      if (data != null)
                                                                                                      {
                                                                                                          UpdateBodyContent(data, jsonObj);
                                                                                                          table.InsertOnSubmit(data);
                                                                                                      }

                                                                                                      userContext.RobustSubmitChanges(typeof(JwsMessageBody).Name);
                                                                                                  }
                                                                                                  catch (Exception deepestException)
                                                                                                  {
                                                                                                      _logger.Error(deepestException, "message bodyData still has a value - subsequent Exception: {0} - punting", deepestException);
                                                                                                  }
                                                                                              }
                                                                                              catch (Exception exception)
                                                                                              {
                                                                                                  _logger.Error(exception, "message bodyData failed to update all body fields - Exception: {0} - punting", exception);
                                                                                              }
                                                                                          });
                                                                                      }
                                                                                  }

                                                                                  bodyCallback?.Invoke(data);
                                                                                  return JasRequestHandlerResult.Success;
                                                                              }), false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, true, false, 0);

                }
            }
        }

        public void GetMessageHeader(string messageId, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, Action<string> headerCallback = null, IJwsRequest jwsRequest = null)
        {
            var parameters = optionalParameters ?? new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(messageId))
            {
                parameters["[messageId]"] = messageId;
            }

            // Headers are never read from the database; each call goes to the server.
            var req = jwsRequest ?? _getMessageRawHeaders;

            // The callback always receives a string: the trimmed headers from the reply, or
            // Resources.MailErrorRetrievingHeaders when the state reports a JWS error.
            var reader = new WebRequestDataReader((stringOrStream, state) =>
            {
                var cleanHeaders = Resources.MailErrorRetrievingHeaders;
                if (!state.HasJwsError())
                {
                    cleanHeaders = EmailModel.TrimFullHeaders(stringOrStream.GetString());
                }
                
                headerCallback?.Invoke(cleanHeaders);
                return true;
            });


            // This call uses JwsRequestor.MailRequest directly with a WebRequestDataReader, which
            // gets the raw string or stream instead of parsed JSON.
            JwsRequestor.Instance.MailRequest(req, reader, false, true, parameters, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, true, 0);
        }

        public void GetMessageAndBody(string messageId, string inMailboxId = null, Dictionary<string, string> optionalParameters = null, Action<JwsMessageData> downloaded = null, IJwsRequest jwsRequest = null, bool inline = false, bool autoCacheToDb = true, bool mustFetchFromServer = false, bool skipErrorInterceptor = false, bool convertInlineImages = false)
        {
            var parameters = optionalParameters ?? new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(messageId))
            {
                parameters["[messageId]"] = messageId;
            }

            JwsMessageData item = null;

            // mustFetchFromServer or convertInlineImages bypass the cache, leaving item null so
            // the server branch below runs.
            if (!mustFetchFromServer && !convertInlineImages)
            {
                using (var context = Database.Instance.OpenUserContext())
                {
                    var database = Database.Instance;
                    item = database.GetTable<JwsMessageData>(context)?.SingleOrDefault(d => d.id == parameters["[messageId]"]);

                    if (item != null)
                    {
                        // The body comes from its own table under the same id and is attached
                        // before delivery; it is null when only the message row is cached.
                        item.bodyData = database.GetTable<JwsMessageBody>(context)?.SingleOrDefault(d => d.id == parameters["[messageId]"]);
                        downloaded?.Invoke(item);
                        if (Instance.TestDisplayCallback != null)
                        {
                            var data = JObject.FromObject(item);
                            var state = new WebRequestState();
                            Instance.TestDisplayCallback.Invoke(data, state);
                        }
                    }
                }
            }

            var req = jwsRequest ?? _getMessageSimpleBody;

            var reader = new WebRequestReaderWithCancelation(
                (jsonObj, state, cancellationTokenSource) =>
                {
                    var msgData = jsonObj
                                  .JwsGetSavedMessage()?
                                  .ToObject<JwsMessageData>();

                    downloaded?.Invoke(msgData);
                    return JasRequestHandlerResult.Success;
                });

            // A cached item is fetched again when it is incomplete, DecoContainsDelete() is false,
            // it has attachments, the user is signed in and UidIsOldLanravex rejects the id.
            // downloaded then runs twice, first with the cached item and then with the server
            // copy. This refetch passes true as the first flag and ignores inline.
            if (item?.isIncomplete == true && !item.DecoContainsDelete())
            {
                if (item.hasAttachedImages || item.hasAttachedNonImages)
                {
                    if (UserAccount.Active.IsSignedIn && !QuavaVex.ExtensionMethods.ExtensionMethods.UidIsOldLanravex(messageId))
                    {
                        JwsMailRequestWrapper(req, parameters, reader, true, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, true, skipErrorInterceptor, 0);
                        return;
                    }
                }
            }

            // A cached item ends the method here; only a miss fetches the message, inline or
            // through the wrapper, as in GetMessage.
            if (item == null)
            {
                if (inline)
                {
                    var result = JwsRequestor.Instance.InlineSyncMailRequest(req, false, parameters, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null);
                    reader.Invoke(result, null, null);
                    return;
                }

                JwsMailRequestWrapper(req, parameters, reader, false, true, null, GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, null, true, skipErrorInterceptor, 0);
            }
        }

        public void SearchForMessages(string mailAddress = null, string subjectWords = null, string bodyWords = null, string contentWords = null, DateTime? startDate = null, DateTime? endDate = null, string inMailboxId = null, int offset = 0, Dictionary<string, string> optionalParameters = null, Action<IEnumerable<JwsMessageData>> messagesCallback = null, IJwsRequest jwsRequest = null, bool? getAllMessages = null)
        {
            var parameters = optionalParameters ?? new Dictionary<string, string>();
            var query = new StringBuilder();

            // Bounds can come from [startDate] and [endDate] entries; a DateTime argument that is
            // set and not MinValue or MaxValue replaces them.
            long? start = null;
            if (parameters.ContainsKey("[startDate]"))
            {
                // Convert.ToInt32 parses the string entry, so the value must fit in an int.
                start = Convert.ToInt32(parameters["[startDate]"]);
            }

            if (startDate.HasValue && startDate != DateTime.MinValue)
            {
                // Integer division by 1000L drops the last three digits of the ToJavaTime value:
                // 5000123 gives 5000.
                start = DateUtil.ToJavaTime(startDate.Value) / 1000L;
            }

            long? end = null;
            if (parameters.ContainsKey("[endDate]"))
            {
                end = Convert.ToInt32(parameters["[endDate]"]);
            }

            if (endDate.HasValue && endDate != DateTime.MaxValue)
            {
                end = DateUtil.ToJavaTime(endDate.Value) / 1000L;
            }

            // A missing bound becomes *: with only start 100 the query begins "date:[100 TO *]",
            // and with neither bound no date clause is written.
            if (start.HasValue || end.HasValue)
            {
                query.Append("date:");
                query.Append("[" + (start?.ToString() ?? "*") + " TO " + (end?.ToString() ?? "*") + "]");
            }

            // Each argument takes precedence over its parameter entry. Content words go in with an
            // empty prefix, an address is searched under both from: and to:, and subject and body
            // words under their own prefixes.
            BuildQuery(query, contentWords ?? (parameters.ContainsKey("[contentWords]") ? parameters["[contentWords]"] : null), new[] { "" });
            BuildQuery(query, mailAddress ?? (parameters.ContainsKey("[mailAddress]") ? parameters["[mailAddress]"] : null), new[] { "from:", "to:" });
            BuildQuery(query, subjectWords ?? (parameters.ContainsKey("[subjectWords]") ? parameters["[subjectWords]"] : null), new[] { "subject:" });
            BuildQuery(query, bodyWords ?? (parameters.ContainsKey("[bodyWords]") ? parameters["[bodyWords]"] : null), new[] { "body:" });

            // The finished query is written into the dictionary, which is the caller's when one
            // was passed.
            parameters["[query]"] = query.ToString();

            // SEARCH_PSEUDO_FOLDER takes the place of a folder id, and offset, callback and
            // getAllMessages pass through unchanged; _queryMessagesInMailbox is the default
            // request.
            GetMessages(SEARCH_PSEUDO_FOLDER, inMailboxId, offset, parameters, messagesCallback, jwsRequest ?? _queryMessagesInMailbox, getAllMessages);
        }
        #endregion
    }
}
