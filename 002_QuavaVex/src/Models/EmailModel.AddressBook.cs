/*
 * Implements the folder, settings, signature, category, contact and distribution-list operations
 * of the email model that the address book and mail UI call. Most operations post a JSON request
 * through ProcessJasResponse or JasRequest, or delegate to JwsSupport.Instance, depending on
 * JwsSupport.UseJwsApi(), and report back through an AddresBookCallbackHandler or Action<bool,
 * string>. Results land in shared model state: Signatures, AddressBookCategories,
 * AddressBookGroups, SendAddresses, Identities and _missingCreatedGroups. ResetToDefault clears
 * that state at session end, and SyncGroupsWithAlvavik refreshes AddressBookGroups after group
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jas.Parameters.AddressBook;
using QuavaVex.Jws;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.Email;
using QuavaVex.Util;
using QuavaVex.Util.Preferences;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using Newtonsoft.Json.Serialization;
using QuavaVex.Events;
using System.Threading.Tasks;

namespace QuavaVex.Models
{
    /// <summary>
    /// Maintains state information corresponding to what is displayed in the application's mail UI.
    /// We're not currently making much effort to keep this model sacrosanct within itself.
    /// It manipulates Message collections and the like directly.
    /// </summary>
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        #region MailAway

        /// <summary>
        /// Renames a folder through JwsSupport and forwards its success flag and error text to the
        /// callback.
        /// </summary>
        public void RenameFolder(MailFolderBase folder, string newName, AddresBookCallbackHandler callback)
            {
                // When the folder is null, the name or path is blank, or the trimmed new name
                // matches the current display name case-insensitively (for example "Work " to
                // "work"), nothing happens and the callback is never invoked.
                if (folder != null && !string.IsNullOrWhiteSpace(newName) &&
                    !string.IsNullOrWhiteSpace(folder.Path) && string.Compare(folder.DisplayName.Trim(), newName.Trim(), true) != 0)//no need to do anything if same name
                {
                    string error;
                    // Validation needs the parent because IsNewFolderNameValid checks the new name
                    // against the folder's siblings under that parent.
                    MailFolderBase parentFolder = GetParentFolder(folder);
                    if (IsNewFolderNameValid(parentFolder, newName, out error))
                    {
                        string errorString = null;
                        // The out errorString from this call is not read; the callback receives
                        // the error the rename lambda passes back instead.
                        JwsSupport.Instance.RenameFolder(out errorString, folder.Id, newName, null, null, null, (success, err) =>// calls Jws API Instead of making direct JAS call
                        {
                            callback?.Invoke(success, err);
                        }, null);
                    }
                    else
                    {
                        if (callback != null)
                        {
                            // A rejected name is reported through the callback with the message
                            // IsNewFolderNameValid produced.
                            callback(false, error);
                        }
                    }

                }
            }

        /// <summary>
        /// Creates a folder under parentFolder in one of three ways: through the JWS API, as a
        /// local database row when the parent is local, or as a FolderActionRequest posted to the
        /// backend.
        /// </summary>
        public void CreateFolder(MailFolderBase parentFolder, string folderName, Action<bool, string> asynCallback,
            bool isAutomatic = false)
        {
            string error = string.Empty;
            // Name validation runs before every path, so an invalid name returns false with its
            // error and sends nothing to any backend.
            if (IsNewFolderNameValid(parentFolder, folderName, out error) == false)
            {
                if (asynCallback != null)
                {
                    asynCallback(false, error);
                }
                return;
            }
            if (JwsSupport.UseJwsApi()) //Call JWS API
            {
                string errorString = null;
                // The JWS path returns right after the call and reports only through the lambda
                // that wraps asynCallback.
                JwsSupport.Instance.CreateFolder(out errorString, parentFolder, folderName, null, null, null, (sucess, err) =>
                  asynCallback(sucess, err), null);
                return;

            }
            else
            {
                // Local parents never reach the server; the folder exists only as a row in the
                // user's database.
                if (parentFolder != null && parentFolder.IsLocal)
                {
                    var created = false;
                    var errorString = string.Empty;
                    // created is set only after SubmitChanges returns inside this lambda, so if
                    // the lambda does not reach that point the code below reports
                    // CreateLocalMailFolderError.
                    Database.Instance.WithUserContext(dc =>
                    {
                        var mailFolder = new MailFolder(QuavaVex.Enums.MailFolderType.Standard, parentFolder.IsLocal, folderName);
                        // Every capability flag is enabled so the new local folder can be
                        // selected, deleted, renamed and moved like a standard folder.
                        mailFolder.IsSelectable = mailFolder.IsDeletable = mailFolder.IsRenamable = mailFolder.IsSelectable = mailFolder.IsMoveable = true;
                        mailFolder.CreatedLocal = true;
                        var existingMailFolders = dc.GetTable<DBMailFolder>();
                        var newFolderId = System.Guid.NewGuid().ToString();
                        // The database parent is found by display name, so with two local folders
                        // named the same the first match becomes the parent row.
                        var db_parentFolder = existingMailFolders.FirstOrDefault(x=>x.display_name==parentFolder.DisplayName);
                        // A fresh GUID string is the row id, and the row is tied to the active
                        // user's identity so it stays scoped to that account.
                        var newFolder = new DBMailFolder(newFolderId, folderName, false, mailFolder.FolderType, MailboxMailProtocol.Imap4, 0, "created_localy", true, true, true, true, true, true, true, null, false, 0, String.Empty, parentFolder: db_parentFolder, account: SessionManager.Instance.ActiveUser.Identity);
                        existingMailFolders.InsertOnSubmit(newFolder);
                        dc.SubmitChanges();
                        created = true;
                    });
                    bool success = false;
                   
                    if (created)
                    {
                        success = true;
                        // The parent is reloaded by path so that its SubFolders include the new
                        // row before the event looks for it.
                        parentFolder = GetLocalFolder(parentFolder.Path);
                        if (parentFolder != null)
                        {
                            // FolderCreatedEvent carries the first subfolder whose display name
                            // equals folderName, or null when the reloaded parent lacks it.
                            GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().Publish(parentFolder.SubFolders.FirstOrDefault(x => x.DisplayName == folderName));
                        }

                    }
                    else
                    {
                        errorString = Properties.Resources.CreateLocalMailFolderError;
                    }
                    if (asynCallback != null)
                    {
                        asynCallback(success, errorString);
                    }
                    return;
                }
                ////// Backend call
                var jasRequest = new FolderActionRequest()
                {
                    NewName = folderName,
                    FolderAction = FolderActionRequest.FolderActionType.Create,
                };
                // This request is sent only when the JWS API is off, so the JWS branch above and
                // this branch never both run.
                if (JwsSupport.UseJwsApi() == false)
                {
                    var request = jasRequest.ToJson();
                    // AutomaticFlag tags requests that were not started by the user; the reader
                    // lambda parses the FolderActionResponse and passes its Error to asynCallback.
                    JasRequest(request, isAutomatic ? AutomaticFlag : string.Empty, new WebRequestDataReader((responseData, state) =>
                     {
                         bool success = ReadFolderActionResponse(responseData, out _, out FolderActionResponse response);
                         if (asynCallback != null)
                         {
                             asynCallback(success, response?.Error);
                         }
                         return success;
                     }));
                }


            }
        }
        /// <summary>
        /// Returns a task that completes with whether the display name was saved; the work runs on
        /// a thread-pool task and completes the TaskCompletionSource from there.
        /// </summary>
        public Task<bool> SetDisplayNameAsync(string displayName)
        {
            TaskCompletionSource<bool> retVal = new TaskCompletionSource<bool>();
            Task.Run(() =>
            {
                // A null displayName is sent as an empty string on both paths.
                var request = new SaveSettingsRequest(new SettingsData { FromDisplayName = displayName ?? string.Empty });
                if (JwsSupport.UseJwsApi())
                {
                    // The JWS path passes null callbacks, so the task is set to true right after
                    // the call without waiting for a server answer.
                    JwsSupport.Instance.SetAccountPropertyString("sendingName", displayName ?? string.Empty, "1", null, null, null);
                    retVal.TrySetResult(true);
                }
                else
                {
                    // The legacy path completes the task with the success flag from the
                    // SaveSettingsResponse.
                    ProcessJasResponse<SaveSettingsResponse>(request.ToJson(), false, (success, msg, data) =>
                    {
                        retVal.TrySetResult(success);
                    });
                }
            });
            return retVal.Task;

        }
        /// <summary>
        /// Filled by GetMailInfo from the server's send-address arrays; cleared by GetMailInfo and
        /// ResetToDefault.
        /// </summary>
        public List<SendAddressInfo> SendAddresses { get; private set; }
        /// <summary>
        /// Filled by GetMailInfo from the server's identity arrays; GetMailInfo clears it before
        /// refilling, so it must already be non-null.
        /// </summary>
        public List<IdentityInfo> Identities { get; private set; }

        /// <summary>
        /// Gets user setting from server and populates MailSettings singleton with current values.
        /// </summary>
        /// <param name="isAutomatic">We must tell the server whether this is automatically requested (at start up) or user driven.
        /// This is because it has some auto complete contact retrieval features tied to the call.</param>
        public void GetSettings(bool isAutomatic = false)
        {


            // Settings are fetched only when the JWS API is off; otherwise this method does
            // nothing.
            if (JwsSupport.UseJwsApi() == false && JwsSupport.UseJwsApi() == false)
            {
                var request = new GetSettingsRequest();
                // isAutomatic is forwarded so the server can tell a start-up request from one the
                // user triggered.
                ProcessJasResponse<GetSettingsResponse>(request.ToJson(), isAutomatic, (success, error, data) =>
                {
                    // MailSettings is touched only when the response carries a Settings object;
                    // otherwise the current values stay.
                    if (data != null && data.Settings != null)
                    {
                        MailSettings.Instance.SetSpellCheckBeforeSend(data.Settings.SpellCheckBeforeSend, true);
                        // A missing FromDisplayName becomes an empty string, so DisplayName is
                        // never null after a successful read.
                        MailSettings.Instance.DisplayName = data.Settings.FromDisplayName ?? string.Empty;
                    }
                }, null, true, immediatelyDumpPasLog: false);
            }
        }

        /// <summary>
        /// Gets user's mail info from server and verifies against active user identity.
        /// </summary>
        public void GetMailInfo()
        {
            // Mail info is requested only on the legacy path; with the JWS API on, SendAddresses
            // and Identities are left unchanged here.
            if (JwsSupport.UseJwsApi() == false)
            {
                var request = new GetMailInfoRequest();
                ProcessJasResponse<GetMailInfoResponse>(request.ToJson(), (success, error, data) =>
                {
                    if (success)
                    {
                        // Both lists are cleared before refilling, so each successful call
                        // replaces the previous contents instead of appending to them.
                        SendAddresses.Clear();
                        Identities.Clear();
                        // Each send address arrives as a positional array: index 0 is the display
                        // name, 1 the email address, 2 the primary flag. Shorter arrays leave the
                        // missing fields at their defaults, so a one-element array yields a name
                        // only.
                        foreach (var sendAddressInfo in data.SendAddresses)
                        {
                            var newSendAddressInfo = new SendAddressInfo();
                            if (sendAddressInfo.Length > 0)
                            {
                                if (sendAddressInfo[0] != null)
                                {
                                    newSendAddressInfo.DisplayName = sendAddressInfo[0].ToString();
                                }
                            }
                            if (sendAddressInfo.Length > 1)
                            {
                                if (sendAddressInfo[1] != null)
                                {
                                    newSendAddressInfo.EmailAddress = sendAddressInfo[1].ToString();
                                }
                            }
                            if (sendAddressInfo.Length > 2)
                            {
                                if (sendAddressInfo[2] != null)
                                {
                                    // A primary flag that Convert.ToBoolean cannot parse is
                                    // ignored and IsPrimary keeps its default.
                                    try
                                    {
                                        newSendAddressInfo.IsPrimary = Convert.ToBoolean(sendAddressInfo[2]);
                                    }
                                    catch { }//unimportant if fail; we never use this
                                }
                            }
                            SendAddresses.Add(newSendAddressInfo);
                        }
                        // Identity arrays are positional too: 0 identity name, 1 email, 2
                        // display-from name, 3 provider name; absent positions stay unset.
                        foreach (var identityFields in data.Identities)
                        {
                            var info = new IdentityInfo();
                            if (identityFields.Length > 0)
                            {
                                info.IdentityName = identityFields[0];
                            }
                            if (identityFields.Length > 1)
                            {
                                info.EmailAddress = identityFields[1];
                            }
                            if (identityFields.Length > 2)
                            {
                                info.DisplayFromName = identityFields[2];
                            }
                            if (identityFields.Length > 3)
                            {
                                info.ProviderName = identityFields[3];
                            }
                            Identities.Add(info);
                        }
                        // Runs only after both lists are rebuilt, so the check sees the server's
                        // current data.
                        ValidateMailInfoAgainstActiveUser();
                    }
                }, null);
            }
        }
        /// <summary>
        /// Only Signature that is expected to be used at any given moment
        /// </summary>
        public ObservableCollectionWithAppend<MailSignature> Signatures => ObservableCollectionManager.Signatures;
        /// <summary>
        /// The signature marked IsDefault, or null when none is; when several are marked, the first
        /// in collection order wins.
        /// </summary>
        public MailSignature DefaultSignature
        {
            get
            {
                return Signatures.FirstOrDefault(s => s.IsDefault);
            }
        }

        /// <summary>
        /// Persists the whole Signatures collection under the preference key "SignatureDWEB" and
        /// then reports success. ConfigureAwait(true) resumes on the captured context before the
        /// callback runs.
        /// </summary>
        public async Task SaveSignatureChanges(AddresBookCallbackHandler callback)
        {
            // Save Signatures Preferences
            await PasHandler.Instance.SaveAsync("SignatureDWEB", Signatures).ConfigureAwait(true);

            // The callback runs only when the save completes; if SaveAsync throws, the exception
            // faults the returned task and this line is not reached.
            if (callback != null)
            {
                callback(true, string.Empty);
            }
        }

        /// <summary>
        ///  Adds to the signature collection and saves the results
        /// </summary>
        public void AddSignature(MailSignature newSignature, AddresBookCallbackHandler callback = null)
        {
            // success marks that saving has started; in that case the callback comes from
            // SaveSignatureChanges or its fault handler, not from the end of this method.
            var success = false;
            var errorString = string.Empty;
            // A null signature is logged and reported as a failure with an empty error string.
            if (newSignature != null)
            {
                if (!string.IsNullOrWhiteSpace(newSignature.Name))
                {
                    // Names are compared with NormalizedEquals, so a name that normalizes to an
                    // existing one is rejected with the unique-name message.
                    if (!Signatures.Any(s => s.Name.NormalizedEquals(newSignature.Name)))
                    {
                        Signatures.Add(newSignature);
                        success = true;
                        // The save is not awaited; the continuation runs only if the save task
                        // faults, logs the base exception and reports failure to the callback.
                        SaveSignatureChanges(callback).ContinueWith(t =>
                        {
                            _logger.Error("AddSignature failed - {0}", t.Exception?.GetBaseException().Message);
                            callback?.Invoke(false, t.Exception?.GetBaseException().Message);
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                    else
                    {
                        errorString = Properties.Resources.SignatureSetting_PleaseEnterUniqueSignatureName;
                    }
                }
            }
            else
            {
                _logger.Error("AddSignature failed - newSignature is NULL");
            }

            // Covers the failure cases: a null signature, a blank name, which reports an empty
            // error, and a duplicate name.
            if (!success && callback != null)
            {
                callback(success, errorString);
            }
        }

        /// <summary>
        /// Removes the first signature whose name matches under NormalizedEquals and saves the
        /// remaining collection.
        /// </summary>
        public void DeleteSignature(string signatureName, AddresBookCallbackHandler callback = null)
        {
            if (!string.IsNullOrWhiteSpace(signatureName))
            {
                // A blank or unknown name changes nothing and the callback is never invoked.
                var signature = Signatures.FirstOrDefault(s => s.Name.NormalizedEquals(signatureName));
                if (signature != null)
                {
                    Signatures.Remove(signature);
                    // The save is not awaited, so the callback fires later, once
                    // SaveSignatureChanges finishes.
                    SaveSignatureChanges(callback);
                }
            }
        }
        /// <summary>
        /// update the category of contacts bases on list
        /// </summary>
        /// <param name="contactIds">contact ids </param>
        /// <param name="callback">callback</param>
        /// <param name="category">category of contact can be categroy name of default category</param>
        public void BulkUpdateContactsCategoryAsync(IEnumerable<string> contactIds, AddresBookCallbackHandler callback, string category = "")
        {
            // Fetches each contact, sets its Category and saves it, all on a background task. The
            // callback fires once, after every fetch and update has reported back.
            Task.Run(() =>
            {
                // An empty id list completes at once with success and makes no server calls.
                int totalCount = contactIds.Count();
                if (totalCount == 0)
                {
                    callback?.Invoke(true, string.Empty);
                    return;
                }
                // expectedUpdateCount starts at one update per id and drops by one for each failed
                // fetch. For example, with 3 ids and 1 failed fetch, the callback fires when the
                // second update completes.
                int expectedUpdateCount = totalCount;
                int actualUpdateCount = 0;
                int actualFetchCount = 0;
                var success = true;
                // All counters and the success flag are read and written under this lock, because
                // fetch and update callbacks may arrive on different threads.
                var countLock = new object();
                foreach (var uid in contactIds)
                {
                    // Fetches are started for all ids without waiting, so their completions can
                    // arrive in any order.
                    GetContactAsync(uid,
                        (fetchSuccess, fetchError, contactDetails) =>
                        {
                            lock (countLock)
                            {
                                actualFetchCount++;
                            }
                            if (fetchSuccess)
                            {
                                // An empty category string is written as given and applied to the
                                // contact like any other value.
                                contactDetails.Category = category;
                                UpdateContactAsync(contactDetails,
                                    (updateSuccess, updateError) =>
                                    {
                                        lock (countLock)
                                        {
                                            actualUpdateCount++;
                                            if (!updateSuccess)
                                            {
                                                success = false;
                                                if (string.IsNullOrWhiteSpace(updateError))
                                                {
                                                    updateError = "UNKNOWN";
                                                }
                                                _logger.Error("UpdateContactsCategoryAsync - Contact update FAILED for uid: {0}. Error: {1}", uid, updateError);
                                            }
                                            // The update that brings the completed count up to the
                                            // expected count reports the result; any failure turns
                                            // it into a false result with
                                            // SomeAddressBookEntriesWereNotUpdated.
                                            if (actualUpdateCount == expectedUpdateCount && callback != null)
                                            {
                                                string responseText = string.Empty;
                                                if (success == false)
                                                {
                                                    responseText = Properties.Resources.SomeAddressBookEntriesWereNotUpdated;
                                                }
                                                callback(success, responseText);
                                            }
                                        }
                                    });
                            }
                            else
                            {
                                lock (countLock)
                                {
                                    // A failed fetch will never produce an update, so it is
                                    // removed from the expected count.
                                    expectedUpdateCount--;
                                    success = false;
                                    if (string.IsNullOrWhiteSpace(fetchError))
                                    {
                                        fetchError = "UNKNOWN";
                                    }
                                    _logger.Error("UpdateContactsCategoryAsync - Contact fetch FAILED for uid: {0}. Error : {1}", uid, fetchError);
                                    // Reports here only once all fetches have returned and every
                                    // expected update is already done. This covers a failed fetch
                                    // that arrives last, and also the case where every fetch fails
                                    // (0 == 0).
                                    if (actualUpdateCount == expectedUpdateCount && actualFetchCount == totalCount && callback != null)
                                    {
                                        callback(false, Properties.Resources.SomeAddressBookEntriesWereNotUpdated);
                                    }
                                }
                            }
                        });
                }
            });

        }

        /// <summary>
        /// Returns a blank DistributionListActionResponse, which serves as the IMailList for a new
        /// group.
        /// </summary>
        public IMailList CreateEmptyDistributionList()
        {
            return new DistributionListActionResponse();
        }

        /// <summary>
        /// Rejects a name already in AddressBookCategories, compared case-insensitively, and
        /// returns the CantUseCategoryName message.
        /// </summary>
        public bool CanAddCategory(string categoryName, out string error)
        {
            error = string.Empty;
            if (AddressBookCategories.HasAny(c => string.Compare(c, categoryName, true) == 0))
            {
                error = Properties.Resources.CantUseCategoryName;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Resets AddressBookCategories to exactly the DefaultCategories list, discarding any
        /// user-added categories.
        /// </summary>
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke", Justification = "Does not use PInvoke")]
        private void InitDefaultCategories()
        {
            AddressBookCategories.Clear();
            foreach (var category in DefaultCategories)
            {
                AddressBookCategories.Append(category);
            }
        }

        /// <summary>
        /// Returns false for a blank name; otherwise it matches DefaultCategories
        /// case-insensitively under the invariant culture.
        /// </summary>
        public static bool IsDefaultCategory(string category)
        {
            return string.IsNullOrWhiteSpace(category) == false && (DefaultCategories.Any(c => string.Compare(c, category, StringComparison.InvariantCultureIgnoreCase) == 0));
        }

        /// <summary>
        /// Adds the category to our list of categories to be used over the WebAPIs
        /// </summary>
        /// <param name="categoryName"></param>
        public void AddCategory(string categoryName)
        {
            string outError;
            // A duplicate name is ignored without any report; callers that need the error should
            // call CanAddCategory themselves.
            if (CanAddCategory(categoryName, out outError))
            {
                AddressBookCategories.Append(categoryName);
            }
        }

        /// <summary>
        /// Adds a new DistributionList to the user's address book using the BackEnds.
        /// </summary>
        /// <param name="name">Name of the new DistributionList</param>
        /// <param name="emailAddresses">Email addresses of the new DistributionList</param>
        /// <param name="callback">You will be given a valid Contact with modifications made by the server (possibly the same object) back via.
        /// the callback handler.</param>
        public void AddDistributionListAsync(string name, IEnumerable<string> contactUids, IEnumerable<string> emailAddresses, AddresBookCallbackHandler<IMailList> callback = null)
        {
            // The JWS calls below write to errorString, and the callbacks pass along whatever
            // value it holds when they run.
            var errorString = string.Empty;

            // A name already used by a group, ignoring case, is refused before any request is
            // built; a null AddressBookGroups counts as no duplicates.
            if (AddressBookGroups?.all_groups?.Where(x => string.Equals(x.name, name, StringComparison.InvariantCultureIgnoreCase)).Any() ?? false)
            {
                callback?.Invoke(false, Properties.Resources.DuplicateAddressGroupName, null);
                return;
            }

            var createAlvavikGroupRequest = new GroupsCreateRequest();

            // Members come from two sources: address-book contacts looked up by id, and raw email
            // addresses.
            var groupMembersList = new List<EndpointAndName>();
            EndpointAndName groupMember;
            IAddressBookEntry contact;
            foreach (var contactId in contactUids)
            {
                // Ids with no matching address-book entry are skipped without any error.
                contact = Instance.AddressBook.GetFirstOrDefault(d => d.Id == contactId);
                groupMember = new EndpointAndName();
                if (contact != null)
                {
                    // Endpoints are prefixed with "smtp:". The member name is first name, a space
                    // and last name, so a contact with no names gets a single space.
                    groupMember.ep = "smtp:" + contact.PrimaryEmail;
                    groupMember.name = contact.Name.FirstName + " " + contact.Name.LastName;
                    groupMembersList.Add(groupMember);
                }

            }
            // Raw addresses use the address itself as the member name.
            foreach (var email in emailAddresses)
            {
                groupMember = new EndpointAndName();
                groupMember.ep = "smtp:" + email;
                groupMember.name = email;
                groupMembersList.Add(groupMember);
            }
            createAlvavikGroupRequest.endpoints = groupMembersList;
            createAlvavikGroupRequest.name = name;
            // When raw addresses are present, they are created as addresses first, and the group
            // is created only after that call returns a non-null response.
            if (emailAddresses.Any())
            {
                // A null response from the address creation fails the whole operation, and no
                // group is created.
                JwsSupport.Instance.CreateMultipleAddresses(out errorString, emailAddresses.ToList(), null, (createAddressesresponse) =>
                {
                    if (createAddressesresponse != null)
                    {
                        // The group request already carries both the contact members and the
                        // raw-address members.
                        JwsSupport.Instance.CreateGroup(out errorString, null, createAlvavikGroupRequest, (groupResponse) =>
                        {
                            if (groupResponse != null)
                            {
                                // Success requires the server to return the new group's id; that
                                // id becomes the Uid of the returned list.
                                if (groupResponse.created_group?.id != null)
                                {
                                    var missingGroupInfo = new GroupInfo();
                                    missingGroupInfo.id = groupResponse.created_group.id;
                                    missingGroupInfo.name = createAlvavikGroupRequest.name;
                                    // The new group is recorded under missingGroupLocker because
                                    // other code reads _missingCreatedGroups concurrently.
                                    lock (missingGroupLocker)
                                    {
                                        _missingCreatedGroups.Add(missingGroupInfo);
                                    }
                                    // Runs right after the record is added, so the pending group
                                    // is already present when group updates continue.
                                    ContinueOnAlvavikGroupUpdateReady();
                                    var result = new DistributionListActionResponse();
                                    result.Uid = groupResponse.created_group.id;
                                    callback?.Invoke(true, errorString, result);
                                }
                                else
                                {
                                    callback?.Invoke(false, errorString, null);
                                }

                            }
                            else
                            {
                                callback?.Invoke(false, errorString, null);
                            }

                        });
                    }
                    else
                    {
                        callback?.Invoke(false, errorString, null);
                    }

                });
            }
            else
            {
                // Without raw addresses, the group is created directly; the callback runs only
                // when the response is non-null.
                JwsSupport.Instance.CreateGroup(out errorString, null, createAlvavikGroupRequest, (response) =>
                {
                    if (response != null)
                    {
                        DistributionListActionResponse result;
                        if (response != null)
                        {
                            if (response.created_group?.id != null)
                            {
                                var missingGroupInfo = new GroupInfo();
                                missingGroupInfo.id = response.created_group.id;
                                missingGroupInfo.name = createAlvavikGroupRequest.name;
                                lock (missingGroupLocker)
                                {
                                    _missingCreatedGroups.Add(missingGroupInfo);
                                }
                                ContinueOnAlvavikGroupUpdateReady();
                            }
                        }
                        // A response without a created group id is reported as failure and gives
                        // no list.
                        if (response.created_group?.id == null)
                        {
                            callback?.Invoke(false, errorString, null);
                            return;
                        }
                        result = new DistributionListActionResponse();
                        result.Uid = response.created_group.id;
                        callback?.Invoke(true, errorString, result);
                    }

                });
            }

        }
        /// <summary>
        /// Updates distribution list via BackEnd
        /// </summary>
        /// <param name="name">Name of the new DistributionList</param>
        /// <param name="emailAddresses">Email addresses of the new DistributionList</param>
        /// <param name="callback">You will be given a valid Contact with modifications made by the server (possibly the same object) back via.
        /// the callback handler.</param>
        /// <param name="appendAddresses">whether the addresses will be appended to the group</param>
        /// <param name="removeAddresses">whether the addresses will be removed the group</param>
        public void UpdateDistributionListAsync(string name, IMailList groupData, IEnumerable<string> contactUids, IEnumerable<string> emailAddresses, AddresBookCallbackHandler<IMailList> callback = null, bool appendAddresses = true, bool removeAddresses = true, bool syncGroups = true, bool saveToServer = true, bool isPrimaryUpdate = false)
        {
            // errorString is written by the JWS calls and passed to the callback as it stands when
            // the callback runs.
            var errorString = string.Empty;
            // A primary update always forces a group resync, whatever syncGroups was passed as.
            syncGroups |= isPrimaryUpdate;
            // The cached group name is updated before the server call, so the UI shows the new
            // name even when saveToServer is false or the server edit fails.
            if(AddressBookGroups!=null)
            {
                foreach (var existingGroup in AddressBookGroups.all_groups)
                {
                    if (existingGroup.id == groupData.Uid)
                    {
                        existingGroup.name = name;
                    }
                }
            }
            // With saveToServer false, only the local rename happens, and the caller immediately
            // gets success with the unchanged groupData.
            if (!saveToServer)
            {
                callback?.Invoke(true, errorString, groupData);
                return;
            }
            // A null or empty address list skips address creation and edits the group directly.
            if (emailAddresses?.Any() ?? false)
            {
                JwsSupport.Instance.CreateMultipleAddresses(out errorString, emailAddresses.ToList(), null, (createAddressesresponse) =>
                {
                    if (createAddressesresponse != null)
                    {
                        // EditGroup runs only after address creation returns a non-null response;
                        // the flags decide whether the given addresses are appended, removed, or
                        // both.
                        JwsSupport.Instance.EditGroup(out errorString, null, groupData, contactUids, (response) =>
                        {
                            if (callback != null)
                            {
                                // The resync and the callback happen only when a callback was
                                // supplied, and the callback always reports success with the
                                // EditGroup response.
                                if (syncGroups)
                                {
                                    Instance.SyncGroupsWithAlvavik();
                                }
                                callback(true, errorString, response);
                            }

                        }, emailAddresses, appendAddresses, removeAddresses, name);
                    }

                });
            }
            else
            {
                // Same edit and callback rules as above, without creating addresses first.
                JwsSupport.Instance.EditGroup(out errorString, null, groupData, contactUids, (response) =>
                {
                    if (callback != null)
                    {
                        if (syncGroups)
                        {
                            Instance.SyncGroupsWithAlvavik();
                        }
                        callback(true, errorString, response);
                    }

                }, emailAddresses, appendAddresses, removeAddresses, name);
            }
        }


        /// <summary>
        /// Returns session-scoped model state to its initial values, for example when a session
        /// ends, so the next session does not see the previous one's data.
        /// </summary>
        public void ResetToDefault()
        {
            // MailAwaySettings goes back to null; the search ids, the download-queue flag and the
            // new-mail and spam counts are reset, and the spam count change is announced.
            MailAwaySettings = null;
            _searchResultsIds?.Clear();
            CanAddToCurrentAttachemtnsDownloadQueue = true;
            NewEmailCount = 0;
            spamCount = 0;
            SpamCountChanged();
            LoadFromAddressBookCache = true;
            // Categories are rebuilt from the defaults only when the collection exists.
            if (AddressBookCategories != null)
            {
                InitDefaultCategories();//set default on session ends
            }
            Identities?.Clear();
            SendAddresses?.Clear();
            TotalMessagesToProcess = 0;
            MessagesProcessed = 0;
            autoSaveTimestamps?.Clear();
            ResetRefreshState();
            CurrentFolder = "";
            _lastGetMessageListFolder = "";
            _lastGetMessageListReturn = DateTime.MinValue;
            _accountMigratedToOath = false;
            // CheckDraftsCount is taken from the current RemindIfUnsentDrafts setting rather than
            // hard-coded.
            CheckDraftsCount = MailSettings.Instance.RemindIfUnsentDrafts;
        }

        /// <summary>
        /// Add a Trusted Sender to a users Trusted Senders list
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="callback"></param>
        public void AddTrustedSenderAsync(string emailAddress, AddresBookCallbackHandler callback)
        {
            // Serializes an add request for the address and hands the JSON to ProcessJasResponse,
            // which reports the result to the callback.
            var jasRequest = new AddOrRemoveTrustedSenderRequest(emailAddress);

            var request = jasRequest.ToJson();
            ProcessJasResponse<AddressActionResponse>(request, null, callback);
        }

        /// <summary>
        /// Remove a Trusted Sender from a users Trusted Senders List
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="callback"></param>
        public void RemoveTrustedSenderAsync(string emailAddress, AddresBookCallbackHandler callback)
        {
            // Passing true builds the removal form of the same request type used by
            // AddTrustedSenderAsync.
            var jasRequest = new AddOrRemoveTrustedSenderRequest(emailAddress, true);

            var request = jasRequest.ToJson();
            ProcessJasResponse<AddressActionResponse>(request, null, callback);
        }

        /// <summary>
        /// Returns a blank ContactDataContainer for callers to fill in before saving.
        /// </summary>
        public IContact CreateEmptyContact()
        {
            return new ContactDataContainer();
        }

        /// <summary>
        /// Converts a string that we hope follows a conventional "Firstname Lastname" format
        /// into their appropriate properties in the contact.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <param name="contact"></param>
        public void MailFriendlyNameToFirstAndLast(string friendlyName, IContact contact)
        {
            // A blank friendly name leaves the contact untouched.
            if (string.IsNullOrWhiteSpace(friendlyName) == false)
            {
                // Name is filled only when it is empty, so an existing full name is kept.
                if (string.IsNullOrWhiteSpace(contact.Name))
                {
                    contact.Name = friendlyName;
                }

                // Split() with no arguments splits on whitespace, and the blank entries from
                // repeated spaces are skipped below.
                var splitName = friendlyName.Split();
                // FirstName is cleared so that the first token always becomes the first name.
                // LastName is not cleared, so a one-word name leaves any earlier LastName in
                // place.
                contact.FirstName = null;
                // For example, "Ann Marie Lee" gives FirstName "Ann" and LastName "Lee". Each
                // later token overwrites LastName, so middle tokens are dropped.
                foreach (var single in splitName)
                {
                    if (string.IsNullOrWhiteSpace(single) == false)
                    {
                        if (string.IsNullOrWhiteSpace(contact.FirstName))
                        {
                            contact.FirstName = single;
                        }
                        else
                        {
                            contact.LastName = single;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Generates an IContact from a reply/forward context, using the inbound email address.
        /// </summary>
        /// <param name="email"></param>
        /// <param name="name"></param>
        /// <param name="visualEdit"></param>
        /// <returns></returns>
        public static IContact NewAddressContactFromMailInfo(string email, string name, bool visualEdit = true)
        {
            // When the email already belongs to an address-book entry, contact stays null, so
            // callers get null for existing contacts.
            IContact contact = null;
            // MatchesEmail decides whether the entry counts as a match for this address.
            var existing = Instance.AddressBook.GetFirstOrDefault(entry => entry.MatchesEmail(email));
            if (string.IsNullOrEmpty(existing?.Id) == false)
            {
                // With visualEdit off, an existing contact causes no dialog and no fetch.
                if (visualEdit)
                {
                    // The full contact is fetched and opened only when the dialog returns OK.
                    if (MessageBoxEx.SelectedButton.OK == DialogHandler.ShowLanravexMessage(Properties.Resources.ContactFoundTitle, Properties.Resources.ContactFoundMessage, Properties.Resources.CancelCommand, leftButtonText: Properties.Resources.Edit))
                    {

                        // The fetch is asynchronous, so the address card opens after this method
                        // has already returned null.
                        Instance.GetContactAsync(existing.Id, (success, error, contactdetails) =>
                        {
                            IContact foundContact = contactdetails;
                            if (success && contactdetails != null)
                            {
                                CommandHandler.Instance.HandleCommand(new CommandData("addressCard") { ContextObject = foundContact });
                            }
                        });
                    }
                }

            }
            else
            {
                // For an unknown address, a new contact is filled with the parsed name and the
                // email, and it is both opened and returned.
                contact = Instance.CreateEmptyContact();
                Instance.MailFriendlyNameToFirstAndLast(name, contact);
                contact.PrimaryEmail = email;
                if (visualEdit)
                {
                    if (contact != null)
                    {
                        CommandHandler.Instance.HandleCommand(new CommandData("addressCard") { ContextObject = contact });
                    }

                }
            }
            // Returns the new contact, or null when an existing contact was found.
            return contact;

        }

        /// <summary>
        /// Generates an IContact from a reply/forward context.
        /// </summary>
        /// <param name="inputMailInfo"></param>
        /// <param name="visualEdit">When set to false the new IContact is not propagated visually.</param>
        /// <returns></returns>
        public static IContact NewAddressContactFromMailInfo(IMailInfo inputMailInfo, bool visualEdit = true)
        {
            // For incoming mail, the sender's name and address are used.
            string name = inputMailInfo.senderName, email = inputMailInfo.senderEmail;
            // For outgoing mail, the recipient is used instead; its name is available only on
            // JwsMessageData, and other types give a null name.
            if (inputMailInfo.IsOutgoing)
            {
                email = inputMailInfo.To;
                name = (inputMailInfo as JwsMessageData)?.toName;
            }
            // Name parsing and the existing-contact check happen in the string overload.
            return NewAddressContactFromMailInfo(email, name, visualEdit);
        }
        #endregion



        /// <summary>
        /// Gets the groups information from the server and publishes that information locally
        /// </summary>
        /// <param name="callback">callback results</param>
        public void SyncGroupsWithAlvavik(AddresBookCallbackHandler callback = null)
        {
            // errorString receives the out value from FetchAllGroups and is passed to the
            // callback.
            var errorString = string.Empty;
            // Fetches every group from the server.
            JwsSupport.Instance.FetchAllGroups(out errorString, null, (response) =>
               {
                   if (response != null)
                   {
                       // Replaces AddressBookGroups only on a non-null response; the callback is
                       // invoked only then, so a failed fetch never reports back.
                       this.AddressBookGroups = response;
                       callback?.Invoke(true, errorString);
                   }

               });
        }




        /// <summary>
        /// Gets the Address Book List from JWS API instead of JAS API
        /// </summary>
        /// <param name="callback"></param>
        public void GetAddressBookListingAsync(AddresBookCallbackHandler callback = null, bool isAutomatic = false)
        {
            // The listing is fetched at once when CurrentXobnifiedState is ready.
            if (JwsSupport.Instance.CurrentXobnifiedState == XobnifiedState.ready)
            {
                this.GetAddressBookListingAlvavikAsync(callback, isAutomatic);
            }
            else
            {
                // Otherwise the callback and the automatic flag are handed to
                // ContinueOnXobnifiedReady.
                this.ContinueOnXobnifiedReady(callback, isAutomatic);
            }
        }
    }


}
