/*
 * Builds request parameters for mail filters, a state query and group and contact operations, and
 * hands each set to JwsMailRequestWrapper along with a request object, a JSON handler lambda and a
 * host taken from WebRequestor.Instance. Most operations come in pairs: a dictionary overload
 * reads bracketed keys from inParameters and forwards them to a typed overload with an out error.
 * Each typed overload shown sets that error to empty and never changes it. When no request is
 * passed, the typed overload falls back to a matching instance field, and it sends nothing if
 * required inputs are blank. Handlers log errored responses, deserialize the JSON with ToObject
 * and pass the result to an optional callback. Group create, edit and rename and contact creation
 * need a JwsBatchRequestElement and set its payload before sending, and EditGroup sends its edit
 * only from inside a FetchGroup callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.Jas;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
namespace QuavaVex.Jws
{
    public partial class JwsSupport
    {
        #region Mail Filters

        public void AddMailFilter(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Each key read yields null when inParameters is null or lacks the key; comparing with
            // true turns the null from a null dictionary into false.
            string mailFilter = inParameters?.ContainsKey("[mailFilter]") == true ? inParameters?["[mailFilter]"] : default(string);
            string mailboxId = inParameters?.ContainsKey(JwsSupport.CURRENT_MAILBOX_ID) == true
                ? inParameters?[JwsSupport.CURRENT_MAILBOX_ID]
                : null;
            // A missing name becomes a fresh GUID string, so each unnamed add gets a different
            // filter name.
            string filterName = inParameters?.ContainsKey("[filterName]") == true
                ? inParameters?["[filterName]"]
                : Guid.NewGuid().ToString();
            string error = string.Empty;

            // The folder and priority are not passed, so the typed defaults apply: an empty
            // folderId and priority 1999. The out error is discarded.
            AddMailFilter(out error, mailFilter, filterName, mailboxId, jwsRequest: inJwsRequest);
        }

        public void AddMailFilter(out string error
                    , string mailFilter
                    , string filterName
                    , string inMailboxId = null
                    , string folderId = ""
                    , string inAccountId = null
                    , long priority = 1999
                    , IJwsRequest jwsRequest = null
                    , WebRequestJsonReader jsonCallback = null)
        {
            error = string.Empty;

            // The account id comes from the argument, then from the stored Jws data item, then
            // from an empty string. An empty string fails the check below, and nothing is sent.
            var accountId = inAccountId ?? GetJwsDataItem(JwsSupport.ACCOUNT_ID) ?? "";
            // Both the filter text and the account id must be non-blank. Otherwise the method
            // returns without a request and the error stays empty.
            if (!string.IsNullOrWhiteSpace(mailFilter) && !string.IsNullOrWhiteSpace(accountId))
            {
                IJwsRequest jw = jwsRequest ?? _addMailFilter;

                // Clamps priority into 1500..1999. For example, 2500 becomes 1999, 10 becomes
                // 1500, and the default 1999 is unchanged.
                if (priority > 1999)
                    priority = 1999;
                if (priority < 1500)
                    priority = 1500;

                // The keys use the same bracketed names that the dictionary overloads read.
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters[JwsSupport.ACCOUNT_ID] = accountId;
                parameters["[mailFilter]"] = mailFilter;
                parameters["[filterName]"] = filterName;
                parameters["[folderId]"] = folderId;
                parameters["[priority]"] = priority.ToString();

                // The handler ignores the response body and always reports Success. The mailbox is
                // resolved through GetMailboxId, and NeadsMainThread is set to false on the object
                // the wrapper returns.
                JwsMailRequestWrapper(jw, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    return JasRequestHandlerResult.Success;
                }, mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost).NeadsMainThread = false;
            }
        }

        public void UpdateMailFilter(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string mailboxId = inParameters?.ContainsKey(JwsSupport.CURRENT_MAILBOX_ID) == true
                ? inParameters?[JwsSupport.CURRENT_MAILBOX_ID]
                : default(string);

            // The filter to update is identified by the "[savedSearchId]" key, as in
            // DeleteMailFilter.
            string filterId = inParameters?.ContainsKey("[savedSearchId]") == true
                ? inParameters?["[savedSearchId]"]
                : default(string);

            string mailFilter = inParameters?.ContainsKey("[mailFilter]") == true
                ? inParameters?["[mailFilter]"]
                : default(string);

            string filterName = inParameters?.ContainsKey("[filterName]") == true
                ? inParameters?["[filterName]"]
                : default(string);

            string error = string.Empty;

            // filterName is passed explicitly, so a missing key sends null rather than the
            // "UNNAMED" default. folderId stays "" and priority stays -1.
            UpdateMailFilter(out error, mailboxId, filterId, mailFilter, filterName: filterName, jwsRequest: inJwsRequest);
        }

        public void UpdateMailFilter(out string error
            , string inMailboxId = null
            , string filterID = null
            , string mailFilter = null
            , string folderId = ""
            , string filterName = "UNNAMED"
            , string inAccountId = null
            , IJwsRequest jwsRequest = null
            , long priority = -1)
        {
            error = string.Empty;

            var accountId = inAccountId ?? GetJwsDataItem(JwsSupport.ACCOUNT_ID) ?? "";

            // Only the account id is required here. A null filterID, mailFilter or filterName is
            // still placed in the parameters.
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                IJwsRequest jr = jwsRequest ?? _updateMailFilter;
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters[JwsSupport.ACCOUNT_ID] = accountId;
                parameters["[savedSearchId]"] = filterID;
                parameters["[mailFilter]"] = mailFilter;
                parameters["[filterName]"] = filterName;
                parameters["[folderId]"] = folderId;
                // Non-positive priorities, including the default -1, are sent as "0". Positive
                // values are sent as they are, without the 1500..1999 clamp used when adding: -1
                // gives "0" and 2500 gives "2500".
                if (priority > 0)
                    parameters["[filterPriority]"] = priority.ToString();
                else
                    parameters["[filterPriority]"] = 0.ToString();

                JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    // Errors are only logged, and the handler returns Success whatever the
                    // response holds.
                    LogIfErrored(jsonObj, nameof(UpdateMailFilter));

                    return JasRequestHandlerResult.Success;
                }, mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost).NeadsMainThread = false;
            }
        }

        public void DeleteMailFilter(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string mailboxId = inParameters?.ContainsKey(JwsSupport.CURRENT_MAILBOX_ID) == true
                ? inParameters?[JwsSupport.CURRENT_MAILBOX_ID]
                : default(string);

            string filterId = inParameters?.ContainsKey("[savedSearchId]") == true
                ? inParameters?["[savedSearchId]"]
                : default(string);

            string error = string.Empty;

            DeleteMailFilter(out error, mailboxId, filterId, jwsRequest: inJwsRequest);
        }

        public void DeleteMailFilter(out string error, string inMailboxId = null, string filterID = null,
            string inAccountId = null, IJwsRequest jwsRequest = null, bool skipErrorMessage = false)
        {
            error = string.Empty;

            // Same account fallback as the add and update paths; a blank result sends nothing.
            var accountId = inAccountId ?? GetJwsDataItem(JwsSupport.ACCOUNT_ID) ?? "";

            if (!string.IsNullOrWhiteSpace(accountId))
            {
                IJwsRequest jr = jwsRequest ?? _deleteMailFilter;
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters[JwsSupport.ACCOUNT_ID] = accountId;
                parameters["[savedSearchId]"] = filterID;
                // Only the account id and filter id are sent. skipErrorMessage goes to the wrapper
                // positionally, just before the named mailbox and host arguments.
                JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    LogIfErrored(jsonObj, nameof(DeleteMailFilter));

                    return JasRequestHandlerResult.Success;
                }, skipErrorMessage, mailboxId: GetMailboxId(inMailboxId), host: WebRequestor.Instance.JwsMailHost).NeadsMainThread = false;
            }
        }
        #endregion

        #region Account

        public void SetAccountPropertyString(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            // Delegates to another SetAccountPropertyString overload, passing null for its first
            // three arguments along with the dictionary and the request.
            SetAccountPropertyString(null, null, null, inParameters, inJwsRequest);
        }
        #endregion

        #region MISC

        public void GetXobnifiedState(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            var error = string.Empty;

            // The out error is discarded, and no callback is supplied.
            GetXobnifiedState(out error, inJwsRequest);
        }

        public void GetXobnifiedState(out string error, IJwsRequest jwsRequest = null, Action<bool> callback = null)
        {
            error = string.Empty;

            // No account, mailbox or other parameters are sent. The request goes to PachinkoHost
            // with null mailboxId.
            IJwsRequest jr = jwsRequest ?? _getXobnifiedState;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // true fills the same argument slot where DeleteMailFilter passes skipErrorMessage.
            // The callback gets true whenever the handler runs, whatever the response contains.
            JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    LogIfErrored(jsonObj, nameof(GetXobnifiedState));
                    callback?.Invoke(true);
                    return JasRequestHandlerResult.Success;
                }, true, mailboxId: null, host: WebRequestor.Instance.PachinkoHost)
                .AddResponseHandler(XobnifiedResponseHandler);
        }

        private bool XobnifiedResponseHandler(StreamOrString message, WebRequestState request)
        {
            // Strips every double quote from the raw response and parses the remainder as a
            // XobnifiedState; for example, a body of "Foo" in quotes becomes Foo. Enum.TryParse is
            // case-sensitive here and also accepts numeric text. A failed parse leaves
            // CurrentXobnifiedState unchanged, and the handler returns true either way.
            if (Enum.TryParse(message.GetString().Replace("\"", ""), out XobnifiedState parsedAlvavikState)) CurrentXobnifiedState = parsedAlvavikState;
            return true;
        }

        #endregion

        #region Alvavik

        public void InitAlvavik(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;

            InitAlvavik(out error, inJwsRequest);
        }

        public void InitAlvavik(out string error, IJwsRequest jwsRequest = null, Action<ContactsByRankResponse> callback = null)
        {
            error = string.Empty;

            // Sends an empty parameter set to AlvavikHost. The handler only logs errors and
            // reports Success.
            IJwsRequest jr = jwsRequest ?? _initAlvavik;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
            {
                LogIfErrored(jsonObj, nameof(InitAlvavik));

                return JasRequestHandlerResult.Success;
            }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
        }

        public void FetchAllAddresses(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            // No callback is passed, so the deserialized result is only logged for errors.
            FetchAllAddresses(out error, inJwsRequest);
        }

        public void FetchAllAddresses(out string error, IJwsRequest jwsRequest = null, Action<ContactsByRankResponse> callback = null)
        {
            error = string.Empty;

            // The whole JSON response is deserialized into ContactsByRankResponse and given to the
            // callback on the handler's thread.
            IJwsRequest jr = jwsRequest ?? _fetchAllAddresses;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
            {
                LogIfErrored(jsonObj, nameof(FetchAllAddresses));

                var jResponse = jsonObj.ToObject<ContactsByRankResponse>();

                callback?.Invoke(jResponse);

                return JasRequestHandlerResult.Success;
            }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
        }

        public void FetchAllCuratedAddresses(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            FetchAllCuratedAddresses(out error, inJwsRequest);
        }

        public void FetchAllCuratedAddresses(out string error, IJwsRequest jwsRequest = null, Action<UserCuratedContactsResponse> callback = null)
        {
            error = string.Empty;

            // Same shape as FetchAllAddresses, but the response type is
            // UserCuratedContactsResponse.
            IJwsRequest jr = jwsRequest ?? _fetchAllCuratedAddresses;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
            {
                LogIfErrored(jsonObj, nameof(FetchAllCuratedAddresses));

                var jResponse = jsonObj.ToObject<UserCuratedContactsResponse>();

                callback?.Invoke(jResponse);

                return JasRequestHandlerResult.Success;
            }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
        }

        public void FetchAllGroups(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            FetchAllGroups(out error, inJwsRequest);
        }

        public void FetchAllGroups(out string error, IJwsRequest jwsRequest = null, Action<GroupListingResponse> callback = null)
        {
            error = string.Empty;

            // Same shape again; the response is deserialized as GroupListingResponse.
            IJwsRequest jr = jwsRequest ?? _fetchAllGroups;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
            {
                LogIfErrored(jsonObj, nameof(FetchAllGroups));

                var jResponse = jsonObj.ToObject<GroupListingResponse>();

                callback?.Invoke(jResponse);

                return JasRequestHandlerResult.Success;
            }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
        }

        public void FetchGroup(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            string[] parameters = new string[] { inParameters?.ContainsKey("[groupId]") == true ? inParameters?["[groupId]"] : default(string) };
            var groupId = string.Empty;
            if (!string.IsNullOrEmpty(parameters[0]))
            {
                groupId = Regex.Unescape(parameters[0]);
            }
            FetchGroup(out error, groupId, inJwsRequest);
        }

        public void FetchGroup(out string error, string groupId, IJwsRequest jwsRequest = null, Action<GetGroupResponse> callback = null, GetGroupResponse mockResponse = null)
        {
            error = string.Empty;

            // A mock response short-circuits the request: the callback runs synchronously with it,
            // even when groupId is blank.
            if (mockResponse != null)
            {
                callback?.Invoke(mockResponse);
                return;
            }

            IJwsRequest jr = jwsRequest ?? _fetchGroup;
            // A blank groupId sends nothing, and the callback is never invoked.
            if (!string.IsNullOrWhiteSpace(groupId))
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters["[groupId]"] = groupId;
                JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    LogIfErrored(jsonObj, nameof(FetchGroup));

                    var jResponse = jsonObj.ToObject<GetGroupResponse>();

                    callback?.Invoke(jResponse);

                    return JasRequestHandlerResult.Success;
                }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
            }
        }

        public void CreateGroup(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            // No newGroup is passed, so the typed overload's null check stops it before any
            // request is built.
            CreateGroup(out error, inJwsRequest);
        }

        public void CreateGroup(out string error, IJwsRequest jwsRequest = null, GroupsCreateRequest newGroup = null, Action<GroupsCreateResponse> callback = null)
        {
            error = string.Empty;

            IJwsRequest jr = jwsRequest ?? _createGroup;
            // The as cast yields null for any request that is not a JwsBatchRequestElement. The
            // check below then skips the send.
            JwsBatchRequestElement batchBase = jr as JwsBatchRequestElement;

            if (newGroup != null && batchBase != null)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                
                // The payload is stored on the request object itself, which by default is the
                // _createGroup field. That object keeps the last group assigned until the next
                // call overwrites it.
                batchBase.payload = newGroup;

                JwsMailRequestWrapper(batchBase, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    LogIfErrored(jsonObj, nameof(CreateGroup));

                    var jResponse = jsonObj.ToObject<GroupsCreateResponse>();

                    callback?.Invoke(jResponse);

                    return JasRequestHandlerResult.Success;
                }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
            }
        }

        public void EditGroup(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            EditGroup(out error, inJwsRequest);
        }

        public void EditGroup(out string error, IJwsRequest jwsRequest = null, IMailList groupData = null, IEnumerable<string> contactUids = null, Action<IMailList> callback = null, IEnumerable<string> emailAddresses = null, bool appendAddresses = true, bool removeAddresses = true, string name = "")
        {
            error = string.Empty;
            
            IJwsRequest jr = jwsRequest ?? _editGroup;
            JwsBatchRequestElement batchBase = jr as JwsBatchRequestElement;

            // Returns before any fetch when the group, its Uid or a batch request is missing, and
            // the callback is not invoked.
            if (groupData == null || String.IsNullOrEmpty(groupData.Uid) || batchBase == null)
            {
                return;
            }

            // Fetches the group's current state first, through Instance rather than this. The edit
            // is built and sent only when that fetch's handler invokes this callback, so a fetch
            // that never succeeds sends no edit.
            Instance.FetchGroup(out error, groupData.Uid, callback: fetchResponse =>
            {
                // The request is resolved again inside the callback, in the same way as before the
                // fetch.
                IJwsRequest jrEditGroup = jwsRequest ?? _editGroup;
                JwsBatchRequestElement batchBaseEditGroup = jrEditGroup as JwsBatchRequestElement;

                // compute additions and removals
                GroupsEditRequest addChanges = GroupsEditRequest.GetChanges(contactUids, fetchResponse, appendAddresses, removeAddresses);

                if (emailAddresses != null)
                {
                    foreach (string d in emailAddresses)
                    {
                        EndpointAndName contact = new EndpointAndName();
                        contact.ep = "smtp:" + d;
                        contact.name = d;
                        addChanges.added_endpoints.Add(contact);
                    }
                }

                // An empty name keeps the group's current name: name "" with groupData.Name "Team"
                // sends new_name "Team".
                if (String.IsNullOrEmpty(name))
                {
                    addChanges.new_name = groupData.Name;
                }
                else
                {
                    addChanges.new_name = name;
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // Only the group id goes in the parameters; the change set travels as the payload.
                parameters["[groupId]"] = groupData.Uid;

                if(batchBaseEditGroup != null)
                {                
                    batchBaseEditGroup.payload = addChanges;
                    // update
                    JwsMailRequestWrapper(batchBaseEditGroup, parameters, (jsonObj, state, cancellationTokenSource) =>
                    {
                        LogIfErrored(jsonObj, nameof(EditGroup));

                        // The callback receives null rather than an updated group, so callers can
                        // treat it only as a completion signal.
                        callback?.Invoke(null);
                        return JasRequestHandlerResult.Success;
                    }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
                }
            });
        }

        public void RenameGroup(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            RenameGroup(out error, inJwsRequest);
        }

        public void RenameGroup(out string error, IJwsRequest jwsRequest = null, GroupsRenameRequest newGroup = null, Action<string> callback = null)
        {
            error = string.Empty;

            IJwsRequest jr = jwsRequest ?? _renameGroup;
            JwsBatchRequestElement batchBase = jr as JwsBatchRequestElement;

            if (newGroup != null && batchBase != null)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                batchBase.payload = newGroup;

                JwsMailRequestWrapper(batchBase, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    LogIfErrored(jsonObj, nameof(RenameGroup));

                    // The rename response is deserialized as a plain string for the callback.
                    var jResponse = jsonObj.ToObject<string>();

                    callback?.Invoke(jResponse);

                    return JasRequestHandlerResult.Success;
                }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
            }
        }

        public void FetchAddress(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            // The contact id is read from "[contactId]"; a missing key yields null, which the
            // typed overload skips as blank.
            string uid = inParameters?.ContainsKey("[contactId]") == true
                ? inParameters?["[contactId]"]
                : default(string);
            FetchAddress(out error, uid, inJwsRequest);
        }

        public void FetchAddress(out string error, string contactId, IJwsRequest jwsRequest = null, Action<ContactTransfer> callback = null)
        {
            error = string.Empty;

            IJwsRequest jr = jwsRequest ?? _fetchAddress;
            if (!string.IsNullOrWhiteSpace(contactId))
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters["[contactId]"] = contactId;
                JwsMailRequestWrapper(jr, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    // A null response returns Bad and never reaches the callback. Otherwise, the
                    // deserialized ContactTransfer is delivered through StartOnUiThread.
                    if (jsonObj != null)
                    {
                        LogIfErrored(jsonObj, nameof(FetchAddress));

                        var jResponse = jsonObj.ToObject<ContactTransfer>();
                        this.StartOnUiThread(() =>
                            {
                                callback?.Invoke(jResponse);
                            });

                        return JasRequestHandlerResult.Success;
                    }
                    else
                    {
                        return JasRequestHandlerResult.Bad;
                    }
                }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
            }
        }

        public void CreateNewAddresses(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            // Passes null as the contact, so the typed overload's null check stops it and nothing
            // is sent.
            CreateNewAddresses(out error, null, inJwsRequest);
        }

        public void CreateNewAddresses(out string error, CreateContactUploadRequest newContact, IJwsRequest jwsRequest = null, Action<EditContactResponse> callback = null)
        {
            error = string.Empty;
            IJwsRequest jr = jwsRequest ?? _createNewAddresses;
            JwsBatchRequestElement batchBase = jr as JwsBatchRequestElement;
            if (newContact != null && batchBase != null)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                
                // As with CreateGroup, the contact is stored as the payload of the shared request
                // object.
                batchBase.payload = newContact;

                JwsMailRequestWrapper(batchBase, parameters, (jsonObj, state, cancellationTokenSource) =>
                {
                    LogIfErrored(jsonObj, nameof(CreateNewAddresses));

                    // The null-conditional call lets a null response become a null result. The
                    // callback still gets that null, and the handler still returns Success.
                    var jResponse = jsonObj?.ToObject<EditContactResponse>();
                    // Only the first resulting contact is converted and added. If two come back,
                    // the second is not appended to the address book.
                    if (jResponse?.resulting_contacts?.Any() == true)
                    {
                        var converted = jResponse.resulting_contacts.FirstOrDefault()?.ConvertToAddressBookData();
                        if (converted != null)
                        {
                            // The append and the ContactsUpdated publish, which carries the single
                            // new Id, run on the UI thread. The callback below runs directly on
                            // the handler's thread, so it may run before the append.
                            this.StartOnUiThread(() =>
                            {
                                EmailModel.Instance.AddressBook.Append(converted);
                                GlobalEventHandler.Instance.GetEvent<ContactsUpdated>().Publish(new List<string>() { converted.Id });
                            });
                        }
                    }

                    callback?.Invoke(jResponse);

                    return JasRequestHandlerResult.Success;

                }, mailboxId: null, host: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
            }
        }

        public void CreateMultipleAddresses(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null)
        {
            string error = string.Empty;
            // Forwards with null as the second argument, the position where CreateNewAddresses
            // takes its contact.
            CreateMultipleAddresses(out error, null, inJwsRequest);
        }
        #endregion
    }
}
