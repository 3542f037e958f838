/*
 * Keeps the local mail database in step with the server. Two background loops drain a download
 * queue: one saves attachments for queued mails through EmailData.SaveLocal, and the other fetches
 * whole messages in passes of up to 400 uids and hands each pass to SaveEmailDataInfo.
 * CleanupDeletedEmails drops or detaches cached rows for uids reported deleted.
 * CleanupUnMatchedEmails prunes rows older than the current list pass, but only when
 * CheckFolderCount shows more local rows than the server's total. Folder revalidation times are
 * tick values in PrefCache, which ExpireMailCountTimestamp and ResetTimestampForFolder overwrite
 * without storing.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas;
using QuavaVex.Jas.Parameters;
using QuavaVex.Models.Email;
using QuavaVex.MailInterfaces;
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Models
{
	public partial class EmailModel : Microsoft.Practices.Prism.Mvvm.BindableBase, IAddressBookHandler
	{
		/// <summary>
		/// Go through the attachments we are supposed to download and actually download them
		/// </summary>
		/// <param name="ct">if a cancel occurs, no further downloads will be performed</param>
		/// <returns>awaitable Task</returns>
		public async Task ThreadpoolDownloadEmailAttachments(CancellationToken ct)
		{
			// A cancel before the start skips all work, but the flag is still cleared on exit.
			if (!ct.IsCancellationRequested)
			{
				logger.Warn("Start downloading attachments");

				// The flag stays true while this loop can still pick up queue entries. It is
				// cleared when the queue is found empty, when no new ids turn up at the end, and
				// on exit.
				CanAddToCurrentAttachemtnsDownloadQueue = true;
				var db = Database.Instance;
				using (var userContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
				{
					try
					{
						await db.WithUserContextAsync(async userReadContext =>
						{
							// ToList takes a snapshot of the queue so the index stays stable. The
							// list grows only through the AddRange at the last index.
							var ids = ToDownload.GetMailsInAttachmentQueue(userReadContext).ToList();

							if (!ids.Any())
							{
								CanAddToCurrentAttachemtnsDownloadQueue = false;
							}

							for (int i = 0; i < ids.Count; i++)
							{
								try
								{
									var id = ids[i];
									// Cancellation is checked after yielding, so a cancel that
									// arrives during the yield stops the loop before the next
									// download.
									YieldIfAppropriate();

									if (ct.IsCancellationRequested)
										break;

									var emailDataId = id;

									if (!String.IsNullOrWhiteSpace(emailDataId))
									{
										// A faulted or cancelled SaveLocal throws at the await and
										// is logged by the catch below. Its id then stays queued
										// for a later run.
										Task downloadTask = EmailData.SaveLocal(emailDataId, userReadContext, true);
										await downloadTask;
										if (downloadTask.Status == TaskStatus.RanToCompletion)
										{
											ToDownload.RemoveMailsFromAttachmentQueue(id);
										}
									}

									// At the last index the queue is read again, and ids not yet
									// in the list are appended. For example, with 3 ids and 2 new
									// ones found at i=2, Count becomes 5 and the loop runs on
									// through i=4.
									if (i == ids.Count - 1)
									{
										List<String> newIds = ToDownload.GetMailsInAttachmentQueue(userReadContext).Except(ids).ToList();
										if (newIds.Any())
										{
											CanAddToCurrentAttachemtnsDownloadQueue = true;
											ids.AddRange(newIds);
											continue;
										}
										CanAddToCurrentAttachemtnsDownloadQueue = false;
									}
									else
									{
										CanAddToCurrentAttachemtnsDownloadQueue = true;
									}
								}
								catch (Exception ex)
								{
									// A failure for one id is logged and the loop goes on to the
									// next id.
									_logger.Error(ex, "Exception in WithUserContext callback");
								}
							}
						}, userContext);

					}
					catch (Exception ex)
					{
						_logger.Error(ex);
					}
				}
				logger.Warn("Finished download attachments");
			}
			CanAddToCurrentAttachemtnsDownloadQueue = false;
		}

		/// <summary>
		/// Runs passes until one collects no mails. Each pass downloads queued message bodies
		/// synchronously and then saves them.
		/// </summary>
		public void ThreadpoolDownloadEmailData(CancellationToken ct, Action<string> statusCallback)
		{
			if (ct.IsCancellationRequested)
				return;

			// Does nothing unless this pref is set.
			if (PrefCache.Instance.GetPref("EmailDownloadStartedForOath", false, false))
			{
				// Maps each uid to its EmailData (null when loading failed), its folder path and
				// its read flag. The map is cleared at the start of each pass.
				Dictionary<string, Tuple<EmailData, string, bool>> toCleanup = new Dictionary<string, Tuple<EmailData, string, bool>>();
				Database db = Database.Instance;
				do
				{
					toCleanup.Clear();
					if (ct.IsCancellationRequested)
						return;
					try
					{
						db.WithUserContext(readUserContext =>
						{
							// Each pass takes at most 400 queued uids whose partName is empty.
							var rows = db.Query($"SELECT mailUid FROM toDownload WHERE partName = '' LIMIT {400};", readUserContext);

							if (!rows.Any())
								return;

							GetMessageRequest getMessageRequest = new GetMessageRequest();

							// Shared across the rows of a pass and overwritten by each request's
							// IsErrored result.
							bool sawHardFailure = false;

							foreach (var row in rows)
							{
								if (ct.IsCancellationRequested)
									return;

								YieldIfAppropriate();
								if (ct.IsCancellationRequested)
									return;

								var uid = row?[0]?.ToString();

								if (uid != null)
								{
									try
									{
										// SingleOrDefault throws if the uid has more than one
										// emailList row, and the catch below logs that. A missing
										// row gives null, so Folder is null.
										var mail = db.Query("SELECT folder, isRead FROM emailList WHERE uid = @p0;", readUserContext, "p", new object[] { uid }).SingleOrDefault();
										var requestJson = (new GetMessageRequest
										{
											MessageId = uid,
											Folder = mail?[0]?.ToString(),
											StripImagesFromUnknownSenders = true,
											StripLinksFromUnknownSenders = true
										}).ToJson();

										// The request is built without being started, so the
										// 61-second read/write timeout can be set before the body
										// is streamed.
										WebRequestState state = JasRequest(requestJson, AutomaticFlag, new WebRequestState(), startRequest: false);
										state.Request.ReadWriteTimeout = (int)TimeSpan.FromSeconds(61).TotalMilliseconds;
										state.StreamRequestSynchronous();
										EmailData eData = null;
										// Sometimes the server just doesn't return the message.  Until that's fixed, just skip it.
										bool emailDataLocalIsRead;
										try
										{
											var response = state.Request.GetResponse();
											// A response that is not HTTP is treated as OK.
											state.StatusCode = response is HttpWebResponse httpResponse ? httpResponse.StatusCode : HttpStatusCode.OK;
											StreamOrString responseStream = new StreamOrString(response.GetResponseStream());
											sawHardFailure = state.IsErrored();
											eData = LoadEmailItemData(responseStream, requestJson);
										}
										catch (Exception ex)
										{
											_logger.Warn(ex, $"Hard failure return from GetMessage.");
											sawHardFailure = state.IsErrored();
										}
										// True when the stored isRead value converts to 0; a null
										// value also converts to 0. It is forced false when the
										// data is missing, unsuccessful or errored.
										emailDataLocalIsRead = (Convert.ToInt32(mail?[1]) == 0);
										if ((eData == null || !eData.IsSuccess) || sawHardFailure)
											emailDataLocalIsRead = false;
										// If a uid repeats within one pass, Add throws and the
										// catch below logs it.
										toCleanup.Add(uid,
														new Tuple<EmailData, string, bool>(
																eData,
																mail?[0]?.ToString(),
																emailDataLocalIsRead));
									}
									catch (Exception ex)
									{
										_logger.Error(ex, "Failure doing the automatic download of emailData.");
									}
									if (ct.IsCancellationRequested)
										return;
								}
							}
						});
					}
					catch (Exception ex)
					{
						_logger.Error(ex);
					}
					if (statusCallback != null)
					{
						statusCallback($"ThreadpoolDownloadEmailData - emails downloaded this pass {toCleanup.Count}");
					}

					// Failed entries are saved along with good ones. After a cancel inside a pass,
					// what was collected is still saved, and the check at the top of the next pass
					// returns.
					SaveEmailDataInfo(ct, toCleanup, statusCallback);

				} while (toCleanup.Any());
			}


		}

		private bool ReadEmailListStreamToCache(StreamOrString emailListJson, WebRequestState state)
		{
			// Forwards with the fixed flag values false, true, false.
			return ReadEmailListStreamToCache(emailListJson, state, false, true, false);
		}

		public bool CleanupDeletedEmails(List<string> deletedIds, Database.UserDbContext inContext = null, System.Data.Linq.Table<EmailRow> table = null, System.Data.Linq.Table<EmailAction> actionsTable = null, bool doSubmit = true)
		{
			bool foundLocalChanges = false;

			if (deletedIds != null)
			{
				// A context opened here is disposed at the end; a context the caller passes in is
				// left open.
				var useContext = inContext ?? Database.Instance.OpenUserContext();

				if (table == null)
				{
					table = useContext.GetTable<EmailRow>();
				}

				if (actionsTable == null)
				{
					actionsTable = useContext.GetTable<EmailAction>();
				}

				var localEmailTable = useContext.GetTable<EmailLocalFolders>();

				// Uids are handled in batches of 475 to keep each generated SQL IN list short. For
				// example, 1000 ids give batches of 475, 475 and 50.
				var sqlQueryMaxParameterLength = 475;
				var startingAt = deletedIds.AsEnumerable();
				while (startingAt.Any())
				{
					var toCheck = startingAt.Take(sqlQueryMaxParameterLength);
					// startingAt is a chain of deferred Skip calls. Each loop takes the next batch
					// and stops once Any finds nothing left.
					startingAt = startingAt.Skip(sqlQueryMaxParameterLength);

					// actions table has outstanding moves or flags that had been applied to these uids on the server...just cancel them
					var deletedActions = actionsTable.Where(row => toCheck.Contains(row.uid));
					if (deletedActions.Any())
					{
						actionsTable.DeleteAllOnSubmit(deletedActions);
						foundLocalChanges = true;
					}


					// Rows that also have a copy in EmailLocalFolders are kept but detached by
					// blanking Folder and FolderId. Their uids are kept out of the delete step
					// below.
					IQueryable<EmailRow> deleted = table.Where(row => toCheck.Contains(row.uid) &&
																	  localEmailTable.Any(localRow => localRow.uid == row.uid));

					List<String> usedIds = new List<string>();

					if (deleted.Any())
					{
						_logger.Info($"ReadEmailListStreamToCache end of GetMessageList - moving {deleted.Count()} now local only mail headers");
						foreach (var staleRow in deleted)
						{
							staleRow.Folder = "";
							staleRow.FolderId = "";
							usedIds.Add(staleRow.uid);
						}
						foundLocalChanges = true;
					}
					// This filter is deferred, so it reads usedIds as filled by the loop above.
					toCheck = toCheck.Where(a => false == usedIds.Contains(a));
					if (toCheck.Any())
					{
						var deletedRows = table.Where(row => toCheck.Contains(row.uid));


						if (deletedRows.Any())
						{
							_logger.Info($"ReadEmailListStreamToCache {deletedRows.Count()} deleted rows");
							table.DeleteAllOnSubmit(deletedRows);
							foundLocalChanges = true;
						}
					}
				}

				// With doSubmit false, the deletes stay pending on the context for the caller to
				// submit. The return value tells the caller whether any were queued.
				if (doSubmit && foundLocalChanges)
					Database.Instance.Submit(useContext);

				if (inContext == null)
					useContext.Dispose();
			}
			return foundLocalChanges;
		}

		/// <summary>
		///	this cleans up mail headers that were missed during a 'GetList' call
		///	
		/// </summary>
		/// <param name="folder">the folder that has a list of mail headers we want to update</param>
		/// <param name="cacheId">the unique identifier for 'this deletion' - don't delete anything with a current cacheId - some threads think its okay to add records while we prune</param>
		/// <param name="inContext">a context the caller has already set up, pass null to open one automatically</param>
		/// <param name="table">a table object if the caller already has it 'in hand'.  Pass null to allow the function to create one</param>
		public void CleanupUnMatchedEmails(string folder, string cacheId, Database.UserDbContext inContext = null, System.Data.Linq.Table<EmailRow> table = null)
		{
			if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(cacheId))
			{
				// Pruning happens only when local rows outnumber the server total. For example,
				// the server reports 100 and 103 are cached, so totalDelta is -3.
				CheckFolderCount(folder, out int totalDelta, out int unreadDelta);

				if (0 > totalDelta)
				{
					var useContext = inContext ?? Database.Instance.OpenUserContext();

					if (table == null)
					{
						table = useContext.GetTable<EmailRow>();
					}

					var localTable = useContext.GetTable<EmailLocalFolders>();

					bool foundLocalChanges = false;

					String folderId = EmailFolderPathToId(folder);


					if (!string.IsNullOrEmpty(folderId))
					{
						// A row counts as older than this pass when its RowCacheId is null or
						// sorts before cacheId by string CompareTo. Those with local copies are
						// detached rather than deleted.
						var localOnlyRows = table.Where(row => (row.RowCacheId == null || row.RowCacheId.CompareTo(cacheId) < 0) && row.FolderId == folderId &&
															   localTable.Any(localRow => localRow.uid == row.uid));

						if (localOnlyRows.Any())
						{
							_logger.Warn($"ReadEmailListStreamToCache end of GetMessageList - moving {localOnlyRows.Count()} now local only mail headers");
							foreach (var localOnlyRow in localOnlyRows)
							{
								localOnlyRow.Folder = "";
								localOnlyRow.FolderId = "";
							}
							// Submitting here blanks FolderId in the database before the delete
							// query below, so detached rows no longer match folderId and are not
							// deleted.
							Database.Instance.Submit(useContext, false, false);
							foundLocalChanges = true;
						}

						var staleRows = table.Where(row => (row.RowCacheId == null || row.RowCacheId.CompareTo(cacheId) < 0) && row.FolderId == folderId);

						if (staleRows.Any())
						{
							foundLocalChanges = true;
							_logger.Warn($"ReadEmailListStreamToCache end of GetMessageList - deleting {staleRows.Count()} obsolete mail headers that don't have cacheId {cacheId}");
							table.DeleteAllOnSubmit(staleRows);
							Database.Instance.Submit(useContext, false, false); // saw some crashes when we deleted the records and a jas update came in - seemed to cause some confusion
						}

						// Also deletes old rows that are still named for this folder but have a
						// blank FolderId.
						staleRows = table.Where(row => (row.RowCacheId == null || row.RowCacheId.CompareTo(cacheId) < 0) && row.StoredFolderName == folder && row.FolderId == "");
						if (staleRows.Any())
						{
							foundLocalChanges = true;
							_logger.Warn($"ReadEmailListStreamToCache end of GetMessageList - deleting {staleRows.Count()} obsolete mail headers that don't have the folderId or cacheId {cacheId}");
							table.DeleteAllOnSubmit(staleRows);
							Database.Instance.Submit(useContext, false, false); // saw some crashes when we deleted the records and a jas update came in - seemed to cause some confusion
						}

					}
					// Listeners are notified only when something changed and the current folder is
					// not a local one.
					if (foundLocalChanges && !IsCurrentFolderLocal())
						GlobalEventHandler.Instance.GetEvent<FolderContentsChangedEvent>().Publish(new FolderContentsChangedData(folder));

					if (inContext == null)
						useContext.Dispose();
				}
			}
		}


		public QuavaVex.Util.WebRequestDataReader ReadEmailListStreamToCacheTestingCallback { get; set; }

		/// <summary>
		/// The pref name is the prefix followed by the folder path.
		/// </summary>
		public static string NextValidationTimePefName(string folder) => AtagNextValidationTimePrefix + folder;

		private long TicksToRetest
		{
			get
			{
				// Zero means the value has not been read yet. The pref is in seconds, defaulting
				// to 7200, and is converted to ticks. A pref of 0 is read again on every access.
				if (_ticksToRetest == 0)
				{
					_ticksToRetest = PrefCache.Instance.GetPref("Interval.MailFolderReValidation", 2L * 60 * 60, true) * TICKS_PER_SECOND; // hours * 60 mins * 60 seconds
				}
				// Within 2 hours of the last 500 error the interval is doubled, so the default
				// becomes 4 hours.
				if (DateTime.Now.Subtract(last500ErrorTime).TotalHours < 2)
				{
					return 2 * _ticksToRetest;
				}
				return _ticksToRetest;
			}
		}

		/// <summary>
		/// Writes ticksNow minus one retest interval to the folder's validation pref without
		/// storing it, and returns that value. A ticksNow of 0 means the current time, and an empty
		/// pref id means the folder's default name.
		/// </summary>
		public long ExpireMailCountTimestamp(string folder, string timestampPrefId = "", long ticksNow = 0)
		{
			if (ticksNow == 0)
			{
				ticksNow = DateTime.Now.Ticks;
			}

			if (string.IsNullOrEmpty(timestampPrefId))
			{
				timestampPrefId = NextValidationTimePefName(folder);
			}

			var expiredTimestamp = ticksNow - this.TicksToRetest;

			PrefCache.Instance.SetPrefNoStore(timestampPrefId, expiredTimestamp);
			return expiredTimestamp;
		}




		/// <summary>
		/// Returns EMailSyncTestFailureReasons bits and sets the deltas as server count minus local
		/// count. The deltas stay 0 when the folder is not found among non-local folders.
		/// </summary>
		public int CheckFolderCount(string folder, out int totalDelta, out int unreadDelta)
		{

			int failureBits = 0;
			totalDelta = 0;
			unreadDelta = 0;
			MailFolder foundFolder = null;
			lock (QuavaVex.Util.ObservableCollectionManager.MailFolderUpdateLock) // SelectMany iterates the original enumeratiors, so lock them while iterating.
			{
				// Searches all nested subfolders for a non-local folder whose Path matches.
				foundFolder = AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => !f.IsLocal && f.Path == folder) as MailFolder;
			}
			if (foundFolder != null && !foundFolder.IsLocal)
			{
				var result = Database.Instance.QuerySingleValue(false, "SELECT COUNT(*) FROM emailList WHERE folder = @p0;", "@p", folder);
				int counted = Convert.ToInt32(result);
				result = Database.Instance.QuerySingleValue(false, "SELECT COUNT(*) FROM emailList WHERE (folder = @p0 AND isRead = 0);", "@p", folder);
				int unread = Convert.ToInt32(result);
				var failureAmount = PrefCache.Instance.GetPref("TestConfig.EMAIL.Count.Failure.Amount", 0L);
				// The test-config failure amount is added to the server total, which lets a count
				// mismatch be forced.
				totalDelta = foundFolder.TotalMessageCount + (int)failureAmount - counted;
				unreadDelta = foundFolder.UnreadMessageCount - unread;
				// if total or unread don't match AND it's not a draft folder
				if ((foundFolder.TotalMessageCount + (int)failureAmount != counted) || (foundFolder.Type != MailFolderType.Drafts && foundFolder.UnreadMessageCount != unread))
				{
					failureBits |= (int)EMailSyncTestFailureReasons.COUNTS_OUT_OF_SYNC;
					// Flags unread counts that are off by more than half. For example, server
					// unread 10 and local 4 give a delta of 6, and 12 > 10, so the bit is set.
					// Drafts folders skip the unread check.
					if (foundFolder.Type != MailFolderType.Drafts && Math.Abs(unreadDelta) * 2 > foundFolder.UnreadMessageCount)
						failureBits |= (int)EMailSyncTestFailureReasons.COUNTS_WORSE_THAN_50;


				}
				else
				{
					failureBits |= (int)EMailSyncTestFailureReasons.COUNTS_EQUAL;
				}
			}
			else
			{
				// we did not find it, and we should have
				failureBits |= (int)EMailSyncTestFailureReasons.NOT_FOUND_AND_SHOULD_HAVE;
			}
			return failureBits;
		}

		public void EmailCountMayBeDisturbed()
		{
			// Only sets the flag; the SkipEmailCountUntilNextSync setter is the way to clear it.
			_skipEmailCountUntilNextSync = true;
		}

		public bool SkipEmailCountUntilNextSync
		{
			get { return _skipEmailCountUntilNextSync; }
			set { _skipEmailCountUntilNextSync = value; }
		}



		///<summary>
		///	Reset the TimeStamp to its presumably original value, if it exists
		///</summary>
		///<param name="folder">the folder we want to have a fresh list of mails for</param>
		public void ResetTimestampForFolder(string folder)
		{
			var pref = NextValidationTimePefName(folder);
			// Writes 1 tick, far earlier than any current DateTime.Now value, without storing the
			// pref.
			PrefCache.Instance.SetPrefNoStore(pref, 1L);
		}


	}
}
