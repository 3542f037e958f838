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
		private class MessageToDownload {
			// ReSharper disable once UnusedMember.Local
			public string SourceFolderId { get; set; }

			// ReSharper disable once UnusedMember.Local
			public string LocalFolderId { get; set; }

			public string MessageId { get; set; }

			// ReSharper disable once UnusedMember.Local
			public string MailboxId { get; set; }

			public bool Move { get; set; }

			public bool isSameSource(MessageToDownload other) {
				return SourceFolderId == other.SourceFolderId && LocalFolderId == other.LocalFolderId && MailboxId == other.MailboxId && Move == other.Move;
			}
		}

		public class JwsBatchFailureItem {
			public string id { get; set; }
			public int httpCode { get; set; }
			public int latency { get; set; }
			public bool suppressResponse { get; set; }
			public bool deserialized { get; set; }
		}
		#endregion

		#region setup request objects and instances

		#region addressbook requests

		public void CreateMultipleAddresses(out string error, List<string> newContacts, IJwsRequest jwsRequest = null, Action<List<string>> callback = null) {
			error = string.Empty;

			var req = (jwsRequest ?? _createMultipleAddresses) as JwsBatchRequestElement;

			if (req == null) {
				return;
			}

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

			req.payload = payload;

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "CreateMultipleAddresses");

				var response = jsonObj?.ToObject<EditContactResponse>();

				if (response?.resulting_contacts?.Any() == true) {
					foreach (ContactTransfer newAlvavikContact in response?.resulting_contacts) {
						AddressBookData newContact = newAlvavikContact?.ConvertToAddressBookData();

						if (newContact != null) {
							newIds.Add(newContact.Id);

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

			if (ids.Count <= 0 || req == null) {
				return;
			}

			payload.sources = ids;
			req.payload = payload;

			var inParameters = new Dictionary<string, string>();

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "DeleteAddresses");

				var response = jsonObj.ToObject<EditContactResponse>();

				callback?.Invoke(response);
				return JasRequestHandlerResult.Success;
			}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}

		public void DeleteGroup(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var ids = new[] { inParameters?.ContainsKey("[groupId]") == true ? inParameters?["[groupId]"] : null };
			var groupId = string.Empty;

			if (!string.IsNullOrEmpty(ids[0])) {
				groupId = Regex.Unescape(ids[0]);
			}

			this.DeleteGroup(out error, groupId, inJwsRequest);
		}

		public void DeleteGroup(out string error, string groupId, IJwsRequest jwsRequest = null) {
			error = string.Empty;

			var req = jwsRequest ?? _deleteGroup;

			if (string.IsNullOrWhiteSpace(groupId)) {
				return;
			}

			var inParameters = new Dictionary<string, string>();
			inParameters["[groupId]"] = groupId;

			JwsMailRequestWrapper(req, inParameters, (jsonObj, state, cancellationTokenSource) => {
				LogIfErrored(jsonObj, "FetchAddress");

				return JasRequestHandlerResult.Success;
			}, false, true, alvavikHost: WebRequestor.Instance.AlvavikHost).NeadsMainThread = false;
		}


		public void GetAlvavikPreference(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			this.GetAlvavikPreference(out error, inJwsRequest);
		}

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


		public void SetAlvavikPreference(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var enablePik = inParameters?.ContainsKey("[EnablePik]") == true ? inParameters?["[EnablePik]"] : null;

			bool enable;
			bool.TryParse(enablePik, out enable);

			this.SetAlvavikPreference(out error, enable, inJwsRequest);
		}

		public void SetAlvavikPreference(out string error, bool enable_pik, IJwsRequest jwsRequest = null) {
			error = string.Empty;

			var req = (jwsRequest ?? _setAlvavikPreference) as JwsBatchRequestElement;

			if (req == null) {
				return;
			}

			var inParameters = new Dictionary<string, string>();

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

		public void UpdateAddress(out string error, ContactDataContainer updatedContact, IJwsRequest jwsRequest = null, Action<EditContactResponse> callback = null) {
			error = string.Empty;

			var req = (jwsRequest ?? _updateAddress) as JwsBatchRequestElement;

			if (updatedContact == null || updatedContact.Uids.IsEmpty() || req == null) {
				return;
			}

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

		public void GetAlvavikSuggestion(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var suggestionQuery = new[] { inParameters?.ContainsKey("[SuggestionQuery]") == true ? inParameters?["[SuggestionQuery]"] : null };

			var query = string.Empty;

			if (!string.IsNullOrEmpty(suggestionQuery[0])) {
				query = Regex.Unescape(suggestionQuery[0]);
			}

			this.GetAlvavikSuggestion(out error, query, inJwsRequest);
		}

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

		public void GetAlvavikContactSearch(Dictionary<string, string> inParameters, IJwsRequest inJwsRequest = null) {
			var error = string.Empty;

			var contactQuery = new[] { inParameters?.ContainsKey("[SuggestionQuery]") == true ? inParameters?["[SuggestionQuery]"] : null };

			var query = string.Empty;

			if (!string.IsNullOrEmpty(contactQuery[0])) {
				query = Regex.Unescape(contactQuery[0]);
			}

			this.GetAlvavikContactSearch(out error, query, inJwsRequest);
		}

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

		private static int SetupFailureRetries(IEnumerable<JToken> failures, MessageToDownload downloadTemplate) {
			int count = 0;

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

		private void LogDownloadProgress(int expectedTotalMessages, int messagesRequestedThisChunk, int rateWarningCount, IEnumerable<JToken> messagesAndBodies, WebRequestState state) {
			if (!_logger.IsWarnEnabled) {
				return;
			}

			int messagesFoundCount = messagesAndBodies?.Count() ?? 0;
			int messagesToDownloadCount = 0;

			lock (messagesToDownload) {
				messagesToDownloadCount = messagesToDownload.Count;
			}

			if (expectedTotalMessages == messagesToDownloadCount + messagesRequestedThisChunk - rateWarningCount) {
				_logger.Info($"DownloadServerMessagesToLocal chunk downloaded:  Requested: {messagesRequestedThisChunk},  Remaining: {messagesToDownloadCount}");
			} else {
				string message = $"DownloadServerMessagesToLocal chunk downloaded:  Missing messages? Requested: {messagesRequestedThisChunk},  Remaining: {messagesToDownloadCount},  Expected: {expectedTotalMessages}";

				_logger.Info(message);
				_logger.Warn(message);
			}

			if (messagesRequestedThisChunk != messagesFoundCount) {
				string message = $"DownloadServerMessagesToLocal chunk downloaded:  Succeeded: {messagesFoundCount},  Rate limit failures {rateWarningCount}  Url: {state.RetryUrl}";

				_logger.Info(message);
				_logger.Warn(message);
			}
		}
		#endregion private methods

		#region test support

		public static List<JwsTestSupport> JwsApiCalls { get; private set; }

		public class JwsTestSupport {
			public string Title { get; set; }
			public JwsRequestWrapper ApiDelegate { get; set; }
			public IJwsRequest JwsRequest { get; set; }
			public List<string> Parameters { get; set; }
			public bool EditableRequest { get; set; }
		}

		public class JwsUnitTestFlagLock : IDisposable {
			private readonly bool oldValue;

			public JwsUnitTestFlagLock(bool newValue) {
				this.oldValue = JwsSupport.JwsIsOnInUnitTest;

				JwsSupport.JwsIsOnInUnitTest = newValue;
			}

			public void Dispose() {
				JwsSupport.JwsIsOnInUnitTest = this.oldValue;
			}
		}
		#endregion testSupport

		#region event listeners
		private void OnUserStateChange(object sender, ActiveUserChangedEventArgs e) {
			switch (e.Change) {
				case UserChange.signedInHasToken:
					ModSeqChangedThisSession = false;
					JwsTask.ShutDownTasks(true);
					ClearConfigCache();
					MessageCache.ResetOnAccountChange();
					break;

				case UserChange.signedOut:
					JwsTask.ShutDownTasks(false);
					RequestQueue.UserSignout(ActiveScreenname);
					ClearConfigCache();
					CurrentXobnifiedState = XobnifiedState.unknown;
					break;

				case UserChange.reassigned:
					ResetJwsFolders();
					EmailModel.Instance.AllMailFolders.Clear();
					MessageCache.ResetOnAccountChange();
					break;

				case UserChange.signedInComplete:
					try {
						_jwsIsOn = null;

						if (UseJwsApi()) {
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
								PrefCache.Instance.SetPref("ConvertToJwsNeeded", true, false);
								GetMailboxInfo(null, null);
							}
							);
						}
					} catch (Exception ex) {
						_logger.Error(ex, "Unable to initialize JWS on signin.");
						throw;
					}
					break;
			}
		}
		#endregion event listeners
	}
}
