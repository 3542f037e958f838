/*
 * Builds, once in the static constructor, the URL and payload templates that the partial
 * JwsSupport class sends as JWS batch requests. Bracketed placeholders such as [folderId] in these
 * templates are filled from each call's parameter dictionary. The same constructor registers the
 * test-window list, which pairs a title and a delegate with each template and its parameter names.
 * Most address-book calls come in pairs: a dictionary overload reads and unescapes test-window
 * input, then a typed overload fills the payload or parameters and hands the request to
 * JwsMailRequestWrapper against the address book host. Download retry bookkeeping shares the
 * locked messagesToDownload list, and a user-state listener resets tasks and caches as sign-in
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuavaVex.Enums;
using QuavaVex.Jas.Parameters.AddressBook;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.Jas;
using QuavaVex.Models.AddressBook.alvavik;
using static QuavaVex.Models.UserAccount;
using QuavaVex.Util;
using BugSplatDotNet;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.Fluent;
using NuGet;
using ExtensionMethods = QuavaVex.ExtensionMethods.ExtensionMethods;
using static QuavaVex.ExtensionMethods.ExtensionMethods;

// ReSharper disable once CheckNamespace
namespace QuavaVex.Jws {
	public partial class JwsSupport {
		#region private classes and members
		/// <summary>
		/// One queued message download. The folder, mailbox and Move fields describe where the
		/// message comes from and where it goes, so entries cloned from one template differ only in
		/// MessageId.
		/// </summary>
		private class MessageToDownload {
			// ReSharper disable once UnusedMember.Local
			public string SourceFolderId { get; set; }

			// ReSharper disable once UnusedMember.Local
			public string LocalFolderId { get; set; }

			public string MessageId { get; set; }

			// ReSharper disable once UnusedMember.Local
			public string MailboxId { get; set; }

			public bool Move { get; set; }

			/// <summary>
			/// Two entries match when every field except MessageId is equal. Downloads from the
			/// same source folder to the same local folder, with the same move choice, therefore
			/// compare as the same source even though their message ids differ.
			/// </summary>
			public bool isSameSource(MessageToDownload other) {
				return SourceFolderId == other.SourceFolderId && LocalFolderId == other.LocalFolderId && MailboxId == other.MailboxId && Move == other.Move;
			}
		}

		/// <summary>
		/// Shape of one failed item in a batch response, filled by ToObject from a JToken. In this
		/// file only id and httpCode are read, in SetupFailureRetries.
		/// </summary>
		public class JwsBatchFailureItem {
			public string id { get; set; }
			public int httpCode { get; set; }
			public int latency { get; set; }
			public bool suppressResponse { get; set; }
			public bool deserialized { get; set; }
		}
		#endregion

		#region setup request objects and instances

		// Builds the request templates once, before the first call reaches them.
		static JwsSupport() {
			// The logger and the download list are created first because every later method in the
			// class reads them.
			_logger = LogManager.GetLogger("JwsSupport");
			// Shared queue of downloads still to fetch. SetupFailureRetries and
			// LogDownloadProgress both lock on this list before touching it.
			messagesToDownload = new List<MessageToDownload>();

			// Path pieces built by constant concatenation. mailbox ends in the current-mailbox id
			// token, and message ends in "@.id==", so a template appends [messageId] or [mId]
			// right after it to name a single message.
			const string mailbox = "/ws/v3/mailboxes/@.id==" + CURRENT_MAILBOX_ID;
			// signInMailbox uses the batch-sub token instead of the plain mailbox id, and only the
			// nested requests under GetMailboxes use it.
			const string signInMailbox = "/ws/v3/mailboxes/@.id==" + CURRENT_MAILBOX_ID_BATCH_SUB;
			const string message = mailbox + "/messages/@.id==";
			// messagesQuery ends in "q?q=", so whatever follows becomes the query text. For
			// example, appending "folderId%3A[folderId]" gives q=folderId:<id> once %3A is decoded
			// as a colon.
			const string messagesQuery = mailbox + "/messages/@.select==q?q=";
			const string account = mailbox + "/accounts/@.id==" + ACCOUNT_ID;
			const string alvavik = "/alvavik/v1/";
			// Shared payload for both move templates. [destFolderId] takes the target folder, and
			// [~spamChange] sits right after the folder object so extra JSON can be spliced in
			// there.
			const string moveTo = "{\"message\":{\"folder\":{\"id\":\"[destFolderId]\"}[~spamChange]}}";
			const string flagsTo = "{\"message\":{\"flags\":\"[messageFlags]\"}}";
			// Deliberately left unclosed after "priority":. Each filter template appends its own
			// placeholder plus "}}", so the priority is inserted without quotes, and the template
			// for adding a filter ends in "priority":[priority]}}.
			const string filter = "{\"savedSearch\":{\"name\":\"[filterName]\",\"query\":\"[mailFilter]\",\"folder\":{\"id\":\"[folderId]\"},\"priority\":";

			// the primary mailbox of the mailbox list, handed to the requests nested under it as $(mailboxId)
			_primaryMailboxFilter = new JwsFiltersElement { select = new Dictionary<string, string> { ["mailboxId"] = "$..mailboxes[?(@.isPrimary==true)].id" } };
			// Selects the testAndSet value from a response under the key spelled
			// "attrituteTestAndSet". Any code that reads this selection must use that exact
			// spelling.
			_attributeTestAndSet = new JwsFiltersElement { select = new Dictionary<string, string> { ["attrituteTestAndSet"] = "$..value.testAndSet" } };

			// Two-level batch. GetMailboxes runs first and the primary filter picks the primary
			// mailbox id from its response. The three nested GETs (accounts, folders, attributes)
			// then address that mailbox through signInMailbox, which is why they cannot run before
			// the outer request.
			_getAccountFoldersAndAttributes = new JwsBatchRequest(new JwsBatchRequestElement("GetMailboxes", "/ws/v3/mailboxes", _primaryMailboxFilter,
				new JwsBatchRequestElement("GetAccounts", signInMailbox + "/accounts", JwsRequestMethods.GET),
				new JwsBatchRequestElement("GetFolders", signInMailbox + "/folders", JwsRequestMethods.GET),
				new JwsBatchRequestElement("GetAttributes", signInMailbox + "/attributes", JwsRequestMethods.GET)));
			// Same nesting as the template above, but it fetches the mailbox itself in place of
			// the attributes.
			_getMailboxInfo = new JwsBatchRequest(new JwsBatchRequestElement("GetMailboxes", "/ws/v3/mailboxes", _primaryMailboxFilter,
				new JwsBatchRequestElement("GetMailbox", signInMailbox, JwsRequestMethods.GET),
				new JwsBatchRequestElement("GetAccounts", signInMailbox + "/accounts", JwsRequestMethods.GET),
				new JwsBatchRequestElement("GetFolders", signInMailbox + "/folders", JwsRequestMethods.GET)));
			// Two sibling requests with no nesting. They use the plain current-mailbox path, so
			// the mailbox id must already be known.
			_getFoldersAndAttributes = new JwsBatchRequest(new JwsBatchRequestElement("GetFolders", mailbox + "/folders", JwsRequestMethods.GET),
				new JwsBatchRequestElement("GetAttributes", mailbox + "/attributes", JwsRequestMethods.GET));
			// The trailing constructor arguments name the placeholders a request fills.
			// RequiredParameters is what ApiCall falls back on when a test entry lists no
			// parameters of its own.
			_getAttribute = new JwsBatchRequest(new JwsBatchRequestElement("GetAttribute", mailbox + "/attributes/@.id==[attributeName]", JwsRequestMethods.GET, "[attributeName]")) { RequiredParameters = new List<string> { "[attributeName]" } };
			// [attributeName] appears in both the URL and the payload key. One value therefore
			// names the attribute and keys its new value, e.g. name "theme" and value "dark" give
			// {"value":{"theme":"dark"}}.
			_saveAttribute = new JwsBatchRequestElement("SaveAttribute", mailbox + "/attributes/@.id==[attributeName]", JwsRequestMethods.PUT, "[attributeName]", "[attributeValue]") { payload = "{\"value\":{\"[attributeName]\":\"[attributeValue]\"}}" };
			// ACCOUNT_ID is passed as a placeholder like the bracketed ones, so it must also be
			// supplied as a parameter when this request is used.
			_updateAccount = new JwsBatchRequestElement("UpdateAccount", account, JwsRequestMethods.PUT, ACCOUNT_ID, "[name]", "[value]") { payload = "{\"account\":{\"[name]\":\"[value]\"}}" };

			// folders
			_getFolders = new JwsBatchRequestElement("GetFolders", mailbox + "/folders", JwsRequestMethods.GET);
			// The folder name is substituted straight into hand-written JSON inside quotes.
			_createFolder = new JwsBatchRequestElement("CreateFolder", mailbox + "/folders", JwsRequestMethods.POST, "[folderName]") { payload = "{\"folder\":{\"name\":\"[folderName]\"}}" };
			// Unlike the string payloads, this payload is an anonymous object whose name value is
			// the placeholder text [folderName].
			_renameFolder = new JwsBatchRequest(new JwsBatchRequestElement("RenameFolder", mailbox + "/folders/@.id==[folderId]", JwsRequestMethods.PUT, "[folderId]", "[folderName]") { payload = new { folder = new { name = "[folderName]" } } }) { RequiredParameters = new List<string> { "[folderId]", "[folderName]" } };
			_deleteFolder = new JwsBatchRequest(new JwsBatchRequestElement("DeleteFolder", mailbox + "/folders/@.id==[folderId]", JwsRequestMethods.DELETE, "[folderId]")) { RequiredParameters = new List<string> { "[folderId]" } };

			// messages
			_getMessage = new JwsBatchRequestElement("GetMessage", message + "[messageId]", JwsRequestMethods.GET, "[messageId]");
			// Same message path as GetMessage, with the simple-body suffix. Its request id prefix
			// "GetMessageSimpleBody" is the one SetupFailureRetries looks for when it picks out
			// rate-limited bodies.
			_getMessageSimpleBody = new JwsBatchRequestElement("GetMessageSimpleBody", message + "[messageId]/content/simplebody/full", JwsRequestMethods.GET, "[messageId]");
			_getMessageRawHeaders = new JwsBatchRequestElement("GetMessageRawHeaders", message + "[messageId]/content/rawheaders", JwsRequestMethods.GET, "[messageId]");
			// Paged folder listing. With folderId 1, offset 0 and count 50, the path ends
			// "q?q=folderId%3A1&offset=0&count=50".
			_getMessagesInFolderBatch = new JwsBatchRequestElement("GetMessagesInFolder", messagesQuery + "folderId%3A[folderId]&offset=[offset]&count=[count]", JwsRequestMethods.GET, "[folderId]", "[offset]", "[count]");
			_queryMessagesInMailbox = new JwsBatchRequestElement("QueryMessages", messagesQuery + "[query]&offset=[offset]&count=[count]", JwsRequestMethods.GET, "[query]", "[offset]", "[count]");
			// Asks for changes after a mod sequence by querying modSeq:<value>, limited to [count]
			// results.
			_getChangesSinceModSeq = new JwsBatchRequestElement("GetChangesSinceModSeq", messagesQuery + "modSeq%3A[messagesModSeq]&count=[count]", JwsRequestMethods.GET, "[messagesModSeq]", "[count]");
			// The bulk version posts to a query path and the single version to one message path.
			// Both send the same moveTo payload.
			_moveMessages = new JwsBatchRequestElement("MoveMessages", messagesQuery + "[query]", JwsRequestMethods.POST, "[query]", "[destFolderId]") { payload = moveTo };
			_moveAMessage = new JwsBatchRequestElement("MoveMessage", message + "[mId]", JwsRequestMethods.POST, "[mId]", "[destFolderId]") { payload = moveTo };
			_flagMessages = new JwsBatchRequestElement("FlagMessages", messagesQuery + "[query]", JwsRequestMethods.POST, "[query]", "[messageFlags]") { payload = flagsTo };
			_flagAMessage = new JwsBatchRequestElement("FlagMessage", message + "[mId]", JwsRequestMethods.POST, "[mId]", "[messageFlags]") { payload = flagsTo };
			_changeASchema = new JwsBatchRequestElement("ChangeSchema", message + "[mId]", JwsRequestMethods.POST, "[mId]", "[schemaOrg]") { payload = "{\"message\":{\"schemaOrg\":\"[schemaOrg]\"}}" };
			// This template uses [mid] in lower case while the others use [mId]. Placeholder names
			// have to match the template exactly, and here the whole payload is the caller's
			// [update] text.
			_updateMessage = new JwsBatchRequestElement("UpdateMessage", message + "[mid]", JwsRequestMethods.POST, "[mid]", "[update]") { payload = "[update]" };
			_updateMessages = new JwsBatchRequestElement("UpdateMessages", messagesQuery + "[midList]", JwsRequestMethods.POST, "[midList]", "[update]") { payload = "[update]" };
			_deleteAMessage = new JwsBatchRequestElement("DeleteMessage", message + "[mId]", JwsRequestMethods.DELETE, "[mId]");
			// DELETE on a query path, so every message matching [query] is removed in one request.
			_deleteMessages = new JwsBatchRequestElement("DeleteMessages", messagesQuery + "[query]", JwsRequestMethods.DELETE, "[query]");
			_getImage = new JwsBatchRequestElement("GetImage", message + "[mId]/content/parts/@.id==[pId]", JwsRequestMethods.GET, "[mId]", "[pId]");
			// Thumbnail of one message part. Both the message id and the part id are needed, plus
			// the size as a query value.
			_getImageThumbnail = new JwsBatchRequestElement("GetImageThumbnail", message + "[mId]/content/parts/@.id==[pId]/thumbnail?size=[thumbnailSize]", JwsRequestMethods.GET, "[mId]", "[pId]", "[thumbnailSize]");
			GetTaskStatus = new JwsBatchRequestElement("GetTaskStatus", mailbox + "/tasks/@.id==[taskId]", JwsRequestMethods.GET, "[taskId]");

			// save and send, the message at requests[0] (where attachments go); a batch request's payload is an object or a whole-payload placeholder
			_saveMessage = new JwsBatchRequest(new JwsBatchRequestElement("SaveMessage", mailbox + "/messages", JwsRequestMethods.POST, "[saveMessage]") { payload = "[saveMessage]" }) { RequiredParameters = new List<string> { "[saveMessage]" } };
			// Sends a message that has already been saved. Its anonymous payload carries the same
			// [mid] that appears in the URL, along with [csid].
			_sendSavedMessage = new JwsBatchRequest(new JwsBatchRequestElement("SendMessage", message + "[mid]/send", JwsRequestMethods.POST, "[mid]", "[csid]") { payload = new { message = new { id = "[mid]", csid = "[csid]" } } }) { RequiredParameters = new List<string> { "[mid]", "[csid]" } };
			// Saves and sends in one step. The caller's [saveMessage] JSON is the whole payload,
			// as with _saveMessage.
			_sendMessage = new JwsBatchRequest(new JwsBatchRequestElement("SendMessage", mailbox + "/messages/send", JwsRequestMethods.POST, "[saveMessage]") { payload = "[saveMessage]" }) { RequiredParameters = new List<string> { "[saveMessage]" } };

			// blocked senders, filters, vacation reply
			_blockSenders = new JwsBatchRequestElement("BlockSender", account + "/blockedSenders", JwsRequestMethods.POST, ACCOUNT_ID, "[senders]") { payload = "{\"senders\":[\"[senders]\"]}" };
			// GET, list and DELETE of blocked senders all hang off the account path, so each one
			// lists ACCOUNT_ID among its placeholders.
			_getAllBlockedSenders = new JwsBatchRequestElement("GetAllBlockedSenders", account + "/blockedSenders", JwsRequestMethods.GET, ACCOUNT_ID);
			_deleteBlockedSender = new JwsBatchRequestElement("DeleteBlockedSender", account + "/blockedSenders/@.id==[sender]", JwsRequestMethods.DELETE, ACCOUNT_ID, "[sender]");
			_getAllMessageFilters = new JwsBatchRequestElement("GetAllMessageFilters", mailbox + "/attributes/@.id==filters", JwsRequestMethods.GET);
			// Deletes the entire "filters" attribute rather than a single filter. The individual
			// saved-search filters are handled by the savedSearches templates below.
			_wipeMessageFilters = new JwsBatchRequestElement("DeleteFilter", mailbox + "/attributes/@.id==filters", JwsRequestMethods.DELETE);
			_getAllFilters = new JwsBatchRequestElement("GetAllFilters", mailbox + "/savedSearches", JwsRequestMethods.GET);
			_getFilterById = new JwsBatchRequestElement("GetFilterById", mailbox + "/savedSearches/@.id==[savedSearchId]", JwsRequestMethods.GET, "[savedSearchId]");
			// The placeholder is [priority] here but [filterPriority] in the update template, so
			// callers of each must supply the matching name.
			_addMailFilter = new JwsBatchRequestElement("AddMailFilter", mailbox + "/savedSearches", JwsRequestMethods.POST, "[mailFilter]", "[filterName]", "[folderId]", "[priority]") { payload = filter + "[priority]}}" };
			_updateMailFilter = new JwsBatchRequestElement("UpdateMailFilter", mailbox + "/savedSearches/@.id==[savedSearchId]", JwsRequestMethods.PUT, "[savedSearchId]", "[mailFilter]", "[filterName]", "[folderId]", "[filterPriority]") { payload = filter + "[filterPriority]}}" };
			_deleteMailFilter = new JwsBatchRequestElement("DeleteMailFilter", mailbox + "/savedSearches/@.id==[savedSearchId]", JwsRequestMethods.DELETE, "[savedSearchId]");
			_getVacationPreferences = new JwsBatchRequestElement("GetVacationPreferences", mailbox + "/attributes/@.id==vacationPreferences", JwsRequestMethods.GET);
			// The caller's vacation preference text becomes the whole payload.
			_putVacationPreferences = new JwsBatchRequestElement("PutVacationPreferences", mailbox + "/attributes/@.id==vacationPreferences", JwsRequestMethods.PUT, "[vacationPreference]") { payload = "[vacationPreference]" };

			// address book (the callers set the payloads)
			_initAlvavik = new JwsBatchRequestElement("InitAlvavik", alvavik + "init", JwsRequestMethods.GET);
			// Each alvavik template below has a fixed path and no payload. Callers such as
			// CreateMultipleAddresses and SetAlvavikPreference assign the payload on the template
			// object before sending.
			_getXobnifiedState = new JwsBatchRequestElement("GetXobnifiedState", alvavik + "xobnified_state", JwsRequestMethods.GET);
			_fetchAllAddresses = new JwsBatchRequestElement("FetchAllAddresses", alvavik + "contacts", JwsRequestMethods.GET);
			_fetchAllCuratedAddresses = new JwsBatchRequestElement("FetchAllCuratedAddresses", alvavik + "contacts/curated", JwsRequestMethods.GET);
			// Path placeholders such as [contactId] and [groupId] are listed so they can be
			// substituted. The contact and group ids become path segments.
			_fetchAddress = new JwsBatchRequestElement("FetchAddress", alvavik + "contacts/[contactId]", JwsRequestMethods.GET, "[contactId]");
			_createNewAddresses = new JwsBatchRequestElement("CreateNewAddresses", alvavik + "contacts", JwsRequestMethods.POST);
			_createMultipleAddresses = new JwsBatchRequestElement("CreateMultipleAddresses", alvavik + "contacts", JwsRequestMethods.POST);
			_updateAddress = new JwsBatchRequestElement("UpdateAddress", alvavik + "contacts/edit", JwsRequestMethods.POST);
			_deleteAddresses = new JwsBatchRequestElement("DeleteAddresses", alvavik + "contacts/delete", JwsRequestMethods.POST);
			_fetchAllGroups = new JwsBatchRequestElement("FetchAllGroups", alvavik + "groups", JwsRequestMethods.GET);
			_fetchGroup = new JwsBatchRequestElement("FetchGroup", alvavik + "groups/[groupId]", JwsRequestMethods.GET, "[groupId]");
			_createGroup = new JwsBatchRequestElement("CreateGroup", alvavik + "groups", JwsRequestMethods.POST);
			_editGroup = new JwsBatchRequestElement("EditGroup", alvavik + "groups/[groupId]", JwsRequestMethods.POST, "[groupId]");
			_renameGroup = new JwsBatchRequestElement("RenameGroup", alvavik + "groups/rename", JwsRequestMethods.POST);
			_deleteGroup = new JwsBatchRequestElement("DeleteGroup", alvavik + "groups/[groupId]", JwsRequestMethods.DELETE, "[groupId]");
			_getAlvavikPreference = new JwsBatchRequestElement("GetAlvavikPreference", alvavik + "preferences", JwsRequestMethods.GET);
			_setAlvavikPreference = new JwsBatchRequestElement("SetAlvavikPreference", alvavik + "preferences", JwsRequestMethods.PUT);
			// Suggestions and contact search share the placeholder name [SuggestionQuery], and the
			// query text is placed after "?query=" as given.
			_getAlvavikSuggestion = new JwsBatchRequestElement("GetAlvavikSuggestion", alvavik + "suggestions?query=[SuggestionQuery]", JwsRequestMethods.GET, "[SuggestionQuery]");
			_getAlvavikContactSearch = new JwsBatchRequestElement("GetAlvavikContactSearch", alvavik + "contacts/search?query=[SuggestionQuery]", JwsRequestMethods.GET, "[SuggestionQuery]");

			// the test window's list: each call with its template and the parameters it takes
			JwsApiCalls = new List<JwsTestSupport> {
				ApiCall("Custom request", (p, r) => Instance.GeneralJwsCall(p, r), null, true),
				ApiCall("Load mailbox and folders", (p, r) => Instance.LoadMailboxAndFolders(p, r), _getAccountFoldersAndAttributes),
				ApiCall("Get mailbox info", (p, r) => Instance.GetMailboxInfo(p, r), _getMailboxInfo),
				ApiCall("Set attribute", (p, r) => Instance.SetAttribute(p, r), null, false, "[attributeName]", "[attributeValue]"),
				ApiCall("Set account property", (p, r) => Instance.SetAccountPropertyString(p, r), _updateAccount),
				ApiCall("Create folder", (p, r) => Instance.CreateFolder(p, r), _createFolder),
				ApiCall("Rename folder", (p, r) => Instance.RenameFolder(p, r), _renameFolder),
				ApiCall("Delete folder", (p, r) => Instance.DeleteFolder(p, r), _deleteFolder),
				ApiCall("Get message", (p, r) => Instance.GetMessage(p, r), _getMessage),
				ApiCall("Get message body", (p, r) => Instance.GetMessageBody(p, r), _getMessageSimpleBody),
				ApiCall("Get messages in folder", (p, r) => Instance.GetMessages(p, r), _getMessagesInFolderBatch, false, "[folderId]", "[offset]=0"),
				ApiCall("Search messages", (p, r) => Instance.SearchForMessages(p, r), _queryMessagesInMailbox, false, "[subjectWords]", "[mailAddress]", "[bodyWords]", "[contentWords]"),
				ApiCall("Get message updates", (p, r) => Instance.GetMessageUpdates(p, r), _getChangesSinceModSeq, false, "[messagesModSeq]", "[count]=999"),
				ApiCall("Move messages", (p, r) => Instance.MoveMessages(p, r), _moveMessages, false, "[query]=folderId:1 id:", "[destFolderId]"),
				ApiCall("Update messages", (p, r) => Instance.UpdateMessages(p, r), _updateMessages, false, "[midList]", "[~changedFlags]"),
				ApiCall("Delete messages", (p, r) => Instance.DeleteMessages(p, r), null, false, "[query]=folderId:1 id:"),
				ApiCall("Hard delete messages", (p, r) => Instance.HardDeleteMessages(p, r), _deleteMessages, false, "[query]=folderId:1 id:"),
				ApiCall("Save message", (p, r) => Instance.SaveMessage(p, r), _saveMessage),
				ApiCall("Send message", (p, r) => Instance.SendMessage(p, r), null, false, "[saveMessage]"),
				ApiCall("Download messages", (p, r) => Instance.DownloadMessages(p, r), null, false, "[sourceFolderId]", "[localFolderId]", "[messageIds]"),
				ApiCall("Block sender", (p, r) => Instance.BlockSenders(p, r), _blockSenders, false, "[senders]"),
				ApiCall("Get blocked senders", (p, r) => Instance.GetAllBlockedSenders(p, r), _getAllBlockedSenders, false),
				ApiCall("Delete blocked sender", (p, r) => Instance.DeleteBlockedSender(p, r), _deleteBlockedSender, false, "[sender]"),
				ApiCall("Get message filters", (p, r) => Instance.GetAllMessageFilters(p, r), _getAllMessageFilters, false),
				ApiCall("Wipe message filters", (p, r) => Instance.WipeOldMessageFilters(p, r), _wipeMessageFilters, false),
				ApiCall("Get all filters", (p, r) => Instance.GetAllFilters(p, r), _getAllFilters, false),
				ApiCall("Get filter", (p, r) => Instance.GetFilterById(p, r), _getFilterById, false, "[savedSearchId]"),
				ApiCall("Add mail filter", (p, r) => Instance.AddMailFilter(p, r), _addMailFilter, false, "[mailFilter]", "[filterName]"),
				ApiCall("Update mail filter", (p, r) => Instance.UpdateMailFilter(p, r), _updateMailFilter, false, "[savedSearchId]", "[mailFilter]", "[filterName]"),
				ApiCall("Delete mail filter", (p, r) => Instance.DeleteMailFilter(p, r), _deleteMailFilter, false, "[savedSearchId]"),
				ApiCall("Init address book", (p, r) => Instance.InitAlvavik(p, r), _initAlvavik),
				ApiCall("Get address book state", (p, r) => Instance.GetXobnifiedState(p, r), _getXobnifiedState),
				ApiCall("Fetch all contacts", (p, r) => Instance.FetchAllAddresses(p, r), _fetchAllAddresses),
				ApiCall("Fetch curated contacts", (p, r) => Instance.FetchAllCuratedAddresses(p, r), _fetchAllCuratedAddresses),
				ApiCall("Fetch contact", (p, r) => Instance.FetchAddress(p, r), _fetchAddress),
				ApiCall("Delete contact", (p, r) => Instance.DeleteAddresses(p, r), _deleteAddresses, false, "[editToken]"),
				ApiCall("Fetch all groups", (p, r) => Instance.FetchAllGroups(p, r), _fetchAllGroups),
				ApiCall("Fetch group", (p, r) => Instance.FetchGroup(p, r), _fetchGroup),
				ApiCall("Delete group", (p, r) => Instance.DeleteGroup(p, r), _deleteGroup),
				ApiCall("Get address book preference", (p, r) => Instance.GetAlvavikPreference(p, r), _getAlvavikPreference),
				ApiCall("Set address book preference", (p, r) => Instance.SetAlvavikPreference(p, r), _setAlvavikPreference, false, "[EnablePik]"),
				ApiCall("Recipient suggestions", (p, r) => Instance.GetAlvavikSuggestion(p, r), _getAlvavikSuggestion),
				ApiCall("Contact search", (p, r) => Instance.GetAlvavikContactSearch(p, r), _getAlvavikContactSearch)
			};
		}

		/// <summary>
		/// Wraps one test-window entry. When no parameters are passed, the list is copied from the
		/// request's RequiredParameters, or is empty when the request is null or has none. For
		/// example, "Rename folder" gets [folderId] and [folderName] from _renameFolder, while "Get
		/// messages in folder" keeps its own list, including the literal entry "[offset]=0".
		/// </summary>
		private static JwsTestSupport ApiCall(string title, JwsRequestWrapper call, IJwsRequest request, bool editable = false, params string[] parameters) {
			return new JwsTestSupport {
				Title = title,
				ApiDelegate = call,
				JwsRequest = request,
				EditableRequest = editable,
				Parameters = new List<string>(parameters.Any() ? parameters : request?.RequiredParameters ?? Enumerable.Empty<string>())
			};
		}

		#region addressbook requests

		public void CreateMultipleAddresses(out string error, List<string> newContacts, IJwsRequest jwsRequest = null, Action<List<string>> callback = null) {
			error = string.Empty;

			// A caller-supplied request that is not a JwsBatchRequestElement ends the call with no
			// request, because only that type has a payload to set here.
			var req = (jwsRequest ?? _createMultipleAddresses) as JwsBatchRequestElement;

			if (req == null) {
				return;
			}

			// Filled inside the response handler and passed to the callback, so the callback
			// receives only ids of contacts that converted successfully.
			List<string> newIds = new List<string>();

			var payload = new CreateContactUploadRequest();

			payload.source_contacts = new List<SimpleContact>();

			foreach (string newContact in newContacts) {
				var sc = new SimpleContact();
				sc.endpoints = new List<EndpointIdAndMetaData>();
				var newEndpoints = new EndpointIdAndMetaData { ep = "smtp:" + newContact };
				sc.endpoints.Add(newEndpoints);

				payload.source_contacts.Add(sc);
			}

			var inParameters = new Dictionary<string, string>();

			// The payload is assigned on the request object itself. With the default template,
			// this replaces whatever payload an earlier call left on the shared static element.
			req.payload = payload;

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "CreateMultipleAddresses");

				var response = jsonObj?.ToObject<EditContactResponse>();

				// An errored or empty response skips the loop, but the callback still runs with an
				// empty list.
				if (response?.resulting_contacts?.Any() == true) {
					foreach (ContactTransfer newAlvavikContact in response?.resulting_contacts) {
						AddressBookData newContact = newAlvavikContact?.ConvertToAddressBookData();

						if (newContact != null) {
							newIds.Add(newContact.Id);

							// Each new contact is appended to the address book on the UI thread,
							// while its id is collected at once on the handler's thread.
							this.StartOnUiThread(() => EmailModel.Instance.AddressBook.Append(newContact));
						}
					}
				}

				callback?.Invoke(newIds);
				return JasRequestHandlerResult.Success;
			}, false, true, null, null, WebRequestor.Instance.AlvavikHost, false, null, null, true, false, 0).NeadsMainThread = false;
		}

		public void DeleteAddresses(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;
			var ids = new[] { inParameters?.ContainsKey("[editToken]") == true ? inParameters?["[editToken]"] : null };

			if (!string.IsNullOrEmpty(ids[0])) {
				ids[0] = Regex.Unescape(ids[0]);
			}

			this.DeleteAddresses(out error, ids, inJwsRequest);
		}

		/// <summary>
		/// Deletes contacts by id or edit token in one POST. Null and empty ids are skipped, and
		/// when none remain, or the request is not a JwsBatchRequestElement, the method returns
		/// without sending anything.
		/// </summary>
		public void DeleteAddresses(out string error, string[] contactIds, IJwsRequest jwsRequest = null, Action<EditContactResponse> callback = null) {
			error = string.Empty;

			var req = (jwsRequest ?? _deleteAddresses) as JwsBatchRequestElement;

			var payload = new DeleteContactUploadRequest();

			var ids = new List<string>();

			foreach (string contactId in contactIds) {
				if (!string.IsNullOrEmpty(contactId)) {
					ids.Add(contactId);
				}
			}

			// The ids are checked before the request type, but both checks come before the shared
			// payload is overwritten, so an empty call leaves the template untouched.
			if (ids.Count <= 0 || req == null) {
				return;
			}

			payload.sources = ids;
			req.payload = payload;

			var inParameters = new Dictionary<string, string>();

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "DeleteAddresses");

				// The handler converts the response without a null check, after LogIfErrored has
				// recorded any error.
				var response = jsonObj.ToObject<EditContactResponse>();

				callback?.Invoke(response);
				return JasRequestHandlerResult.Success;
			}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}

		/// <summary>
		/// Reads [groupId] from the test window and unescapes it. A missing or empty value leaves
		/// groupId empty, and the overload then returns without sending.
		/// </summary>
		public void DeleteGroup(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var ids = new[] { inParameters?.ContainsKey("[groupId]") == true ? inParameters?["[groupId]"] : null };
			var groupId = string.Empty;

			if (!string.IsNullOrEmpty(ids[0])) {
				groupId = Regex.Unescape(ids[0]);
			}

			this.DeleteGroup(out error, groupId, inJwsRequest);
		}

		/// <summary>
		/// Deletes one group. The id goes into the [groupId] path placeholder rather than a
		/// payload, so any IJwsRequest is accepted without a cast.
		/// </summary>
		public void DeleteGroup(out string error, string groupId, IJwsRequest jwsRequest = null) {
			error = string.Empty;

			var req = jwsRequest ?? _deleteGroup;

			// A null, empty or whitespace-only id returns before any request is built.
			if (string.IsNullOrWhiteSpace(groupId)) {
				return;
			}

			var inParameters = new Dictionary<string, string>();
			inParameters["[groupId]"] = groupId;

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "DeleteGroup");

				return JasRequestHandlerResult.Success;
			}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}


		public void GetAlvavikPreference(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			this.GetAlvavikPreference(out error, inJwsRequest);
		}

		/// <summary>
		/// Reads the address book preferences and passes them to the callback as a name-to-bool
		/// dictionary, e.g. {"enable_pik":true} becomes one entry, enable_pik = true.
		/// </summary>
		public void GetAlvavikPreference(out string error, IJwsRequest jwsRequest = null, Action<Dictionary<string, bool>> callback = null) {
			error = string.Empty;

			var req = jwsRequest ?? _getAlvavikPreference;

			var inParameters = new Dictionary<string, string>();

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "GetAlvavikPreference");

				var response = jsonObj.ToObject<Dictionary<string, bool>>();

				callback?.Invoke(response);
				return JasRequestHandlerResult.Success;
			}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}


		/// <summary>
		/// bool.TryParse ignores case, so "True" and "true" both enable the preference. A missing,
		/// null or unparsable value leaves enable false, so the test window turns the preference
		/// off in those cases.
		/// </summary>
		public void SetAlvavikPreference(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var enablePik = inParameters?.ContainsKey("[EnablePik]") == true ? inParameters?["[EnablePik]"] : null;

			bool enable;
			bool.TryParse(enablePik, out enable);

			this.SetAlvavikPreference(out error, enable, inJwsRequest);
		}

		/// <summary>
		/// Only enable_pik is sent. The handler logs errors and reports nothing back to the caller.
		/// </summary>
		public void SetAlvavikPreference(out string error, bool enable_pik, IJwsRequest jwsRequest = null) {
			error = string.Empty;

			var req = (jwsRequest ?? _setAlvavikPreference) as JwsBatchRequestElement;

			if (req == null) {
				return;
			}

			var inParameters = new Dictionary<string, string>();

			// bool.ToString gives "True" or "False", so ToLower is needed to produce valid JSON:
			// true yields {"enable_pik":true}.
			req.payload = "{\"enable_pik\":" + enable_pik.ToString().ToLower() + "}";

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "SetAlvavikPreference");

				return JasRequestHandlerResult.Success;
			}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}


		public void UpdateAddress(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			this.UpdateAddress(out error, null, inJwsRequest);
		}

		/// <summary>
		/// Edits a contact in two round trips. It first fetches the contact for its first uid, then
		/// builds the edit from the differences and that response's edit token. It returns at once
		/// when there is no contact, no uid, or a request of the wrong type.
		/// </summary>
		public void UpdateAddress(out string error, ContactDataContainer updatedContact, IJwsRequest jwsRequest = null, Action<EditContactResponse> callback = null) {
			error = string.Empty;

			var req = (jwsRequest ?? _updateAddress) as JwsBatchRequestElement;

			if (updatedContact == null || updatedContact.Uids.IsEmpty() || req == null) {
				return;
			}

			// The fetch has to finish first because the edit request needs the edit_token from the
			// fetched copy. The rest of the method runs inside this callback.
			Instance.FetchAddress(out error, updatedContact.Uids.FirstOrDefault(), null, (fetchResponse) => {
				//
				// Map the ContactDataContainer to the expected format to edit a contact. ContactDataContainer is the object that
				// we use in the addressbook.dat file and in javascript.
				//
				// Map the JSON pulled via CC.FetchContact to the JSON expected in CC.EditContact.
				//

				var changes = EditChanges.GetChanges(updatedContact, fetchResponse);

				var payload = new LiteEditContactUploadRequest();

				// set payload with the new changes and the old edit token.
				payload.changes = changes;
				payload.source = fetchResponse.edit_token;

				req.payload = payload;

				var inParameters = new Dictionary<string, string>();

				JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
					LogIfErrored(jsonObj, "UpdateAddress");

					var response = jsonObj.ToObject<EditContactResponse>();

					// Remove the existing contact from the addressbook
					lock (EmailModel.Instance.AddressBook.SyncObject) {
						// The old entry is removed by the first uid and the first resulting
						// contact is added, both under the address book's lock so no reader sees
						// the book in between. When the response has no convertible contact, the
						// old entry is removed and nothing replaces it.
						EmailModel.Instance.AddressBook.RemoveAll(c => c.Id == updatedContact.Uids.FirstOrDefault());
						AddressBookData newContact = response.resulting_contacts?.FirstOrDefault()?.ConvertToAddressBookData();
						if (newContact != null) {
							EmailModel.Instance.AddressBook.Add(newContact);
						}
					}

					callback?.Invoke(response);
					return JasRequestHandlerResult.Success;
				}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
			});
		}
		#endregion //addressbook requests 

		/// <summary>
		/// Test-window entry point. It reads [SuggestionQuery], unescapes it, and passes an empty
		/// query when the key is missing.
		/// </summary>
		public void GetAlvavikSuggestion(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var suggestionQuery = new[] { inParameters?.ContainsKey("[SuggestionQuery]") == true ? inParameters?["[SuggestionQuery]"] : null };

			var query = string.Empty;

			if (!string.IsNullOrEmpty(suggestionQuery[0])) {
				query = Regex.Unescape(suggestionQuery[0]);
			}

			this.GetAlvavikSuggestion(out error, query, inJwsRequest);
		}

		/// <summary>
		/// Recipient suggestions for the query text. Unlike the address book calls above, it passes
		/// true as the third wrapper argument, and it hands the typed response to the callback.
		/// </summary>
		public void GetAlvavikSuggestion(out string error, string query, IJwsRequest jwsRequest = null, Action<EndpointSearchLightResponse> callback = null) {
			error = string.Empty;

			var req = jwsRequest ?? _getAlvavikSuggestion;

			var inParameters = new Dictionary<string, string>();
			inParameters["[SuggestionQuery]"] = query;

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "GetAlvavikSuggestion");

				var response = jsonObj.ToObject<EndpointSearchLightResponse>();
				callback?.Invoke(response);
				return JasRequestHandlerResult.Success;
			}, true, true, null, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}

		/// <summary>
		/// Same parameter handling as GetAlvavikSuggestion, including the shared [SuggestionQuery]
		/// key.
		/// </summary>
		public void GetAlvavikContactSearch(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var contactQuery = new[] { inParameters?.ContainsKey("[SuggestionQuery]") == true ? inParameters?["[SuggestionQuery]"] : null };

			var query = string.Empty;

			if (!string.IsNullOrEmpty(contactQuery[0])) {
				query = Regex.Unescape(contactQuery[0]);
			}

			this.GetAlvavikContactSearch(out error, query, inJwsRequest);
		}

		/// <summary>
		/// Contact search for the query text. The response is converted to
		/// ContactSearchLightResponse before it is passed to the callback.
		/// </summary>
		public void GetAlvavikContactSearch(out string error, string query, IJwsRequest jwsRequest = null, Action<ContactSearchLightResponse> callback = null) {
			error = string.Empty;

			var req = jwsRequest ?? _getAlvavikContactSearch;

			var inParameters = new Dictionary<string, string>();
			inParameters["[SuggestionQuery]"] = query;

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "GetAlvavikContactSearch");

				var response = jsonObj.ToObject<ContactSearchLightResponse>();
				callback?.Invoke(response);
				return JasRequestHandlerResult.Success;
			}, true, true, null, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}

		#endregion setup request objects and instances

		#region private methods

		/// <summary>
		/// Scans batch failures and queues a retry for each simple-body request that failed with
		/// HTTP 429. The message id is the request id with "GetMessageSimpleBody_" removed, so
		/// "GetMessageSimpleBody_ABC" gives ABC. The other fields are copied from the template.
		/// Returns how many items were queued, and other failures are ignored.
		/// </summary>
		private static int SetupFailureRetries(IEnumerable<JToken> failures, MessageToDownload downloadTemplate) {
			int count = 0;

			// Held for the whole scan so the queued retries appear together to any other code that
			// locks this list.
			lock (messagesToDownload) {
				foreach (JToken jToken in failures) {
					var jBatchItem = jToken.ToObject<JwsBatchFailureItem>();

					if (429 == jBatchItem.httpCode && jBatchItem.id.StartsWith("GetMessageSimpleBody_")) {
						string id = jBatchItem.id.Replace("GetMessageSimpleBody_", "");

						messagesToDownload.Add(new MessageToDownload {
							SourceFolderId = downloadTemplate.SourceFolderId,
							LocalFolderId = downloadTemplate.LocalFolderId,
							MessageId = id,
							MailboxId = downloadTemplate.MailboxId,
							Move = downloadTemplate.Move
						});

						count++;
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Writes chunk statistics only when warnings are enabled. The counts balance when expected
		/// equals remaining plus requested minus rate-limited. For example, 100 expected, 60
		/// remaining, 50 requested and 10 rate-limited gives 60+50-10 = 100, so only the plain line
		/// is written. Any other result is logged as possibly missing messages.
		/// </summary>
		private void LogDownloadProgress(int expectedTotalMessages, int messagesRequestedThisChunk, int rateWarningCount, IEnumerable<JToken> messagesAndBodies, WebRequestState state) {
			if (!_logger.IsWarnEnabled) {
				return;
			}

			// A null body list counts as zero found, which triggers the second message whenever
			// any messages were requested.
			int messagesFoundCount = messagesAndBodies?.Count() ?? 0;
			int messagesToDownloadCount = 0;

			lock (messagesToDownload) {
				// Only the count is read under the lock, so the comparison below works on a
				// snapshot of the queue.
				messagesToDownloadCount = messagesToDownload.Count;
			}

			if (expectedTotalMessages == messagesToDownloadCount + messagesRequestedThisChunk - rateWarningCount) {
				_logger.Info($"DownloadServerMessagesToLocal chunk downloaded:  Requested: {messagesRequestedThisChunk},  Remaining: {messagesToDownloadCount}");
			} else {
				string message = $"DownloadServerMessagesToLocal chunk downloaded:  Missing messages? Requested: {messagesRequestedThisChunk},  Remaining: {messagesToDownloadCount},  Expected: {expectedTotalMessages}";

				_logger.Info(message);
				_logger.Warn(message);
			}

			// Logs how many bodies came back, the number of rate-limit failures and the retry URL
			// whenever the count found differs from the count requested.
			if (messagesRequestedThisChunk != messagesFoundCount) {
				string message = $"DownloadServerMessagesToLocal chunk downloaded:  Succeeded: {messagesFoundCount},  Rate limit failures {rateWarningCount}  Url: {state.RetryUrl}";

				_logger.Info(message);
				_logger.Warn(message);
			}
		}
		#endregion private methods

		#region test support

		/// <summary>
		/// Filled by the static constructor, and listed in the order the entries were registered.
		/// </summary>
		public static List<JwsTestSupport> JwsApiCalls { get; private set; }

		/// <summary>
		/// One test-window entry. Parameters holds the placeholder names the user is asked for.
		/// EditableRequest marks whether the request text itself can be edited, which is set only
		/// for the custom request.
		/// </summary>
		public class JwsTestSupport {
			public string Title { get; set; }
			public JwsRequestWrapper ApiDelegate { get; set; }
			public IJwsRequest JwsRequest { get; set; }
			public List<string> Parameters { get; set; }
			public bool EditableRequest { get; set; }
		}

		/// <summary>
		/// Sets JwsIsOnInUnitTest for the lifetime of the object and puts back the previous value
		/// on Dispose. Used with a using block, nested locks restore correctly in reverse order.
		/// </summary>
		public class JwsUnitTestFlagLock : IDisposable {
			private readonly bool oldValue;

			public JwsUnitTestFlagLock(bool newValue) {
				// The current value is saved before it is overwritten, so Dispose can restore it.
				this.oldValue = JwsSupport.JwsIsOnInUnitTest;

				JwsSupport.JwsIsOnInUnitTest = newValue;
			}

			public void Dispose() {
				JwsSupport.JwsIsOnInUnitTest = this.oldValue;
			}
		}
		#endregion testSupport

		#region event listeners
		/// <summary>
		/// Resets state according to how the active user changed. Changes not listed here are
		/// ignored.
		/// </summary>
		private void OnUserStateChange(object sender, ActiveUserChangedEventArgs e) {
			switch (e.Change) {
				case UserChange.signedInHasToken:
					ModSeqChangedThisSession = false;
					// Tasks are shut down before the caches are cleared, so no running task keeps
					// using data from the previous session.
					JwsTask.ShutDownTasks(true);
					ClearConfigCache();
					MessageCache.ResetOnAccountChange();
					break;

				case UserChange.signedOut:
					JwsTask.ShutDownTasks(false);
					// Drops queued requests for the screen name that is signing out. Afterwards
					// the config cache is cleared and the address book state is set back to
					// unknown.
					RequestQueue.UserSignout(ActiveScreenname);
					ClearConfigCache();
					CurrentXobnifiedState = XobnifiedState.unknown;
					break;

				case UserChange.reassigned:
					// A reassigned account keeps its tasks running, but its folders, the shared
					// folder list and the message cache are cleared.
					ResetJwsFolders();
					EmailModel.Instance.AllMailFolders.Clear();
					MessageCache.ResetOnAccountChange();
					break;

				case UserChange.signedInComplete:
					try {
						// The cached JWS-on value is cleared before UseJwsApi is asked, so the
						// decision is made afresh for the user who just signed in.
						_jwsIsOn = null;

						if (UseJwsApi()) {
							// All of the loading runs on a pool thread. Queued requests are
							// flushed and the retry flag is reset before the mailbox and folders
							// are reloaded, and then old mail is fixed up for this screen name.
							Task.Run(() => {
								ObservableCollectionManager.Reset();

								RequestQueue.UserSignout(null);
								this.loadMailboxRetriedThisSession = false;
								LoadMailboxAndFolders(null, null, true);

								JwsConvertOldMail.FixSavedMailISent(ActiveScreenname);
								JwsConvertOldMail.CorrectIncompleteMailFolders(ActiveScreenname);
							});
						} else {
							Task.Run(() => {
								// When JWS is not in use, a preference is set to record that
								// conversion is needed, and then only the mailbox info is fetched.
								PrefCache.Instance.SetPref("ConvertToJwsNeeded", true, false);
								GetMailboxInfo(null, null);
							}
							);
						}
					} catch (Exception ex) {
						// Only exceptions thrown on this thread are caught, logged and rethrown.
						// Failures inside the Task.Run bodies happen on pool threads and never
						// reach this catch.
						_logger.Error(ex, "Unable to initialize JWS on signin.");
						throw;
					}
					break;
			}
		}
		#endregion event listeners
	}
}
