/*
 * Keeps an in-memory copy of each mail folder's messages, keyed by unique id, backs it with a
 * SQLite mailMessages table and a per-folder "Jws.Folder.Cached." preference, and mirrors the
 * active folder and search results into shared observable collections for the UI. GetFolder
 * creates a folder's dictionary once, then either loads it from the database through
 * PrepareAddToFolder or asks JwsSupport to fetch from the host. A host fetch pass takes a new
 * rowCacheId in SetFolderCacheIdOnGetMessagesStart and stamps each batch in AddToFolder or Cache.
 * FolderCleanup then drops whatever was not re-stamped. The active folder id, the active filter
 * and one shared cancellation source decide which background refresh may still change the visible
 * lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Linq;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.Email;
using QuavaVex.Util;
using NLog;
using NuGet;

namespace QuavaVex.Jws
{
    //Class to either retrieve all messages if not cached or an incremental update for a folder if cached

    // This is meant to act like a cache - so it should provide all its main methods in a "try" version for safely 
    //  attempting access to the cached data, and a regular version that will "create" the value if missing.
    public class JwsMessageCache
    {        
        /// <summary>
        /// Multiplier for load testing, read lazily from the "TestConfig.MailLoadMultiplyMessages"
        /// preference. Zero means "not read yet", so while it stays zero GetMessageMultiplyer reads
        /// the preference again on every call.
        /// </summary>
        private int _dupMailMessages = 0;

        /// <summary>
        /// Gate for CheckCountsAgainstFolder, which validates counts only while this is true;
        /// ResetOnAccountChange turns it off.
        /// </summary>
        public bool UpdateHandled { get;  set; }

        /// <summary>
        /// Pseudo folder id for search results. GetFolder and SetFolderId return null for it, and
        /// AddToFolder sends its items straight to the search collections, so no dictionary is ever
        /// kept under this id.
        /// </summary>
        public const string SearchFolderId = "-1";
        #region Caching Folder Content

        /// <summary>
        /// Static logger shared by every instance.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("JwsMessageCache");
        /// <summary>
        /// Guards _rowCacheNumber and the read-then-write steps on _cacheIdByFolderId in
        /// AddToFolder and FolderCleanup; UpdateDraft also takes it to serialize draft changes.
        /// </summary>
        private static object _rowCacheNumberLock = new object();
        /// <summary>
        /// Static and shared by all instances, seeded from the clock. Each new fetch pass
        /// increments it and formats it as a zero-padded 24-digit string, so string order matches
        /// numeric order. For example, 5 becomes "…005" and 12 becomes "…012", and "…005" &lt;
        /// "…012". Unpadded, "5" would sort after "12".
        /// </summary>
        private static  long _rowCacheNumber = DateTime.Now.Ticks;
        /// <summary>
        /// Reads the current pass number without advancing it, under the same lock as the
        /// increments, and uses the same 24-digit format as stored rows.
        /// </summary>
        private string CurrentRowCacheId()
        {
            lock (_rowCacheNumberLock)
            {
                return _rowCacheNumber.ToString("D24");
            }
        }

        /// <summary>
        /// Maps folderId to (unique message id to mail). A key's presence means the folder is
        /// loaded or loading, which is what stops GetFolder from starting a second fetch. Removing
        /// a key makes the next creating GetFolder fetch again.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, IMailInfo>> _mailByFolderId = new ConcurrentDictionary<string, ConcurrentDictionary<string, IMailInfo>>();
        /// <summary>
        /// The rowCacheId of the fetch pass in progress for each folder.
        /// SetFolderCacheIdOnGetMessagesStart writes it, AddToFolder stamps it onto messages, and
        /// FolderCleanup consumes and removes it.
        /// </summary>
        private ConcurrentDictionary<string, string> _cacheIdByFolderId = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Per folder, the time before which another count check is skipped.
        /// CheckCountsAgainstFolder stores now plus 8 hours; CheckCachedFolderValidation stores now
        /// plus 4 hours after a mismatch.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _reloadedFolders = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Never returns less than 1. A preference of 3 gives 3; 0 or a negative value gives 1, so
        /// callers can multiply by the result or compare it with 1 without special cases.
        /// </summary>
        private int GetMessageMultiplyer()
        {
            if (0 == _dupMailMessages)
            {
                _dupMailMessages = (int)Models.PrefCache.Instance.GetPref("TestConfig.MailLoadMultiplyMessages", 1, true);
            }
            return Math.Max(1, _dupMailMessages);
        }
        #endregion

        /// <summary>
        /// Separate locks for the two filter fields, so reading one filter never waits on the
        /// other.
        /// </summary>
        private object lastUsedFolderFilterLock = new object();
        private object activeFilterLock = new object();
        /// <summary>
        /// The filter that was in force at the last SetFolderId rebuild. Comparing it with
        /// ActiveFolderFilter lets SetFolderId rebuild the list when only the filter changed and
        /// the folder did not.
        /// </summary>
        private Func<IMailInfo, bool> lastUsedFolderFilter;
        private Func<IMailInfo, bool> activeFolderFilter;
        /// <summary>
        /// One source shared by the current refresh. SetFolderId and the ActiveFolderFilter setter
        /// cancel it and replace it, so tasks holding the old token stop while new work gets a
        /// fresh one. AddToFolder and PrepareAddToFolder pass its current token to
        /// ValidateAndAppend.
        /// </summary>
        private CancellationTokenSource folderRefreshCancellation;

        public delegate void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e);
        /// <summary>
        /// Invoked by Folder_CollectionChanged, with null event args, whenever any of the wired
        /// collections changes.
        /// </summary>
        public CollectionChanged ActiveCollectionChanged { get; set; } // Used to automatically pass changes to sort and filter choices to the ListView Source.

        /// <summary>
        /// Set when PrepareAddToFolder fills a host folder from the database cache.
        /// CheckCountsAgainstFolder validates only this folder, and ResetOnAccountChange clears it.
        /// </summary>
        private string LastFolderLoadedFromDb { get; set; }

        /// <summary>
        /// With the last-used filter null, the next SetFolderId for the same folder rebuilds the
        /// list whenever ActiveFolderFilter is non-null. If both are null, nothing is rebuilt.
        /// </summary>
        public void ClearFolderFilter()
        {
            LastUsedFolderFilter = null;
        }

        private Func<IMailInfo, bool> LastUsedFolderFilter
        {
            get
            {
                lock (lastUsedFolderFilterLock)
                {
                    return lastUsedFolderFilter;
                }
            }
            set
            {
                lock (lastUsedFolderFilterLock)
                {
                    lastUsedFolderFilter = value;
                }
            }
        }

        public Func<IMailInfo, bool> ActiveFolderFilter
        {
            get
            {
                lock (activeFilterLock)
                {
                    return activeFolderFilter;
                }
            }
            // Assigning the same delegate again does nothing. A different one cancels the running
            // refresh and empties the three active lists but loads nothing. The next SetFolderId
            // then sees LastUsedFolderFilter differ and refills the lists with the new filter.
            set
            {
                lock (activeFilterLock)
                {
                    // If the filter is different than the last value, cancel any running refresh task
                    if (activeFolderFilter != value)
                    {
                        folderRefreshCancellation?.Cancel();
                        folderRefreshCancellation = new CancellationTokenSource();

                        // Now purge the collection since it is going to be refreshed with a new collection sooner or later anyway.
                        ActiveFolder.ClearIfNeeded();
                        ActiveFolderImages.ClearIfNeeded();
                        ActiveFolderFiles.ClearIfNeeded();

                        activeFolderFilter = value;
                    }
                }
            }
        }

        private string _activeFolderId;

        // Returns the Task for this call so it can be awaited and cancelled
        public Task SetFolderId(string value)
        {
            // Returns null when there is nothing to do: for the search id, or for the same folder
            // with an unchanged filter. Otherwise it returns the background task that refills the
            // active lists, so callers can await it.
            Task ret = null;

            // Search results live in separate collections, so selecting the search id must not
            // clear or refill the active folder lists.
            if (SearchFolderId == value) { return ret; }

            if ((_activeFolderId != value) ||
                (LastUsedFolderFilter != ActiveFolderFilter))
            {
                // Recorded before the refresh starts, so a second call with the same folder and
                // filter becomes a no-op even while the task is still running.
                LastUsedFolderFilter = ActiveFolderFilter;

                var folderFilter = ActiveFolderFilter;
                // Set before GetFolder runs, so a database load started inside GetFolder already
                // treats this folder as active and fills ActiveFolder itself.
                _activeFolderId = value;

                // Cancels the previous refresh before clearing, so an older task cannot append the
                // previous folder's messages after the lists are emptied.
                folderRefreshCancellation?.Cancel();
                folderRefreshCancellation = new CancellationTokenSource();

                // Now purge the collection since it is going to be refreshed with a new collection sooner or later anyway.
                ActiveFolder.ClearIfNeeded();
                ActiveFolderImages.ClearIfNeeded();
                ActiveFolderFiles.ClearIfNeeded();

                IEnumerable<IMailInfo> toAppend = null;
                // With initialSync true and withNewTask false, a folder not yet in memory gets an
                // empty dictionary and FetchFolderMessages runs on this thread. A database-cached
                // folder is therefore loaded before toAppend is read. A host fetch fills the
                // dictionary later through AddToFolder.
                var folder = GetFolder(value, true, false); // create the folder if it is missing
                try
                {
                    // ConcurrentDictionary.Values returns a snapshot, so later additions do not
                    // affect this refresh; those arrive through AddToFolder instead.
                    toAppend = folder?.Values;
                }
                catch (Exception x)
                {
                    _logger.Warn(x, "ActiveFolderId_set folder should allow concurrent access."); 
                    toAppend = null;
                }

                // Now append those messages if there is anything to append                    
                var refreshCancellation = folderRefreshCancellation;
                var refreshTask = Task.Run(() =>
                {
                    // Do filtering here instead of expecting each append to do it.
                    if (null != folderFilter)
                    {
                        // Filtering happens inside the task, so evaluating a costly filter over a
                        // large folder stays off the caller's thread.
                        toAppend = toAppend.Where(folderFilter);
                    }

                    if (!(refreshCancellation?.IsCancellationRequested ?? false))
                    {
                        // The predicate ties the append to this folder still being the active one,
                        // and true asks for the list to be cleared first. Passing the token lets a
                        // newer call stop the append partway.
                        bool worked = ActiveFolder.ValidateAndAppend(() => { return FolderIsActive(value); },
                            true, toAppend, refreshCancellation?.Token);
                        _logger.Warn("JwsMessageCache -> set ActiveFolderId, Folder: {0}  IsActive: {1}, Clear the Observable Collection and add {2} items.", value, worked, toAppend?.Count());

                        // Checked again after the messages, so a folder or filter switch during
                        // the long append skips the attachment pass.
                        if (!(refreshCancellation?.IsCancellationRequested ?? false))
                        {
                            AppendAttachments(ActiveFolderImages, ActiveFolderFiles, value, true, toAppend, refreshCancellation?.Token);
                        }
                    }
                }, refreshCancellation.Token); // pass the cancellation token to the Task.Run so it's helpful
                ret = refreshTask;
            }

            return ret;
        }
        public string ActiveFolderId
        {
            // Never null: with no folder selected it reports "1". FolderIsActive compares the raw
            // field instead, so with nothing selected FolderIsActive("1") is false even though
            // this property returns "1".
            get
            {
                if (!String.IsNullOrWhiteSpace(_activeFolderId))
                {
                    return _activeFolderId;
                }
                else
                {
                    return "1"; // Returns the Inbox if no folder is set (will not return null).
                }
            }
            set
            {
                // The setter discards the refresh task; callers that need to await or observe it
                // call SetFolderId directly.
                SetFolderId(value);
            }
        }

        /// <summary>
        ///  Logout scenario: This will get called when the folder is no longer valid to keep the code above from referring to the old structure that resulted in the logout.
        /// </summary>
        public void SetUnknownActiveFolderId()
        {
            // Clearing the id makes the next SetFolderId for any folder differ from the current
            // one and rebuild. Clearing both filters makes a newly set filter count as a change.
            _activeFolderId = null;
            ActiveFolderFilter = null; // This will make the cache accept new filters
            lastUsedFolderFilter = null;
        }

        /// <summary>
        /// Time a folder is kept from being checked again after CheckCachedFolderValidation finds a
        /// count mismatch.
        /// </summary>
        private readonly TimeSpan reloadLockout = new TimeSpan(4, 0, 0);

        /// <summary>
        /// The collections come from the shared ObservableCollectionManager, so every change to
        /// them is forwarded to ActiveCollectionChanged. Removing the handler before adding it
        /// keeps a collection from holding this handler twice.
        /// </summary>
        public JwsMessageCache()
        {
            // Connect the messages to the view
            ActiveFolder.CollectionChanged -= Folder_CollectionChanged;
            SearchFolder.CollectionChanged -= Folder_CollectionChanged;
            ActiveFolderImages.CollectionChanged -= Folder_CollectionChanged;
            SearchFolderImages.CollectionChanged -= Folder_CollectionChanged;

            ActiveFolder.CollectionChanged += Folder_CollectionChanged;
            SearchFolder.CollectionChanged += Folder_CollectionChanged;
            ActiveFolderImages.CollectionChanged += Folder_CollectionChanged;
            ActiveFolderFiles.CollectionChanged += Folder_CollectionChanged;
            SearchFolderImages.CollectionChanged += Folder_CollectionChanged;
            SearchFolderFiles.CollectionChanged += Folder_CollectionChanged;
        }
        /// <summary>
        /// Drops every in-memory folder, pass id and reload lockout, then empties and notifies all
        /// six visible lists. Database rows and "Jws.Folder.Cached." preferences are left as they
        /// are, so a folder marked cached can still load from the database after the switch.
        /// </summary>
        public void ResetOnAccountChange()
        {
            UpdateHandled = false;
            LastFolderLoadedFromDb = null;

            // The shared folder list is emptied first, so count updates in RemoveFromFolder cannot
            // land on the previous account's folder models.
            EmailModel.Instance.AllMailFolders.ClearIfNeeded();
            _mailByFolderId.Clear();

            _cacheIdByFolderId.Clear();

            _reloadedFolders.Clear(); // Also needs clearing to keep the validation step from waiting 
            // until the time clears out this contents the next time a folder validates.

            _activeFolderId = null;

            // Clear out the messages on the screen

            ActiveFolder.ClearIfNeeded();
            // Each list is emptied and then notified with null, in the same order for all six.
            ActiveFolder.NotifyElementsChangedInCurrentList(null);

            SearchFolder.ClearIfNeeded();
            SearchFolder.NotifyElementsChangedInCurrentList(null);

            ActiveFolderImages.ClearIfNeeded();
            ActiveFolderImages.NotifyElementsChangedInCurrentList(null);

            ActiveFolderFiles.ClearIfNeeded();
            ActiveFolderFiles.NotifyElementsChangedInCurrentList(null);

            SearchFolderImages.ClearIfNeeded();
            SearchFolderImages.NotifyElementsChangedInCurrentList(null);

            SearchFolderFiles.ClearIfNeeded();
            SearchFolderFiles.NotifyElementsChangedInCurrentList(null);
        }

        // Pass this up to get observable changes
        private void Folder_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Forwards only the sender: the event args are replaced by null, so subscribers cannot
            // tell what kind of change happened.
            ActiveCollectionChanged?.Invoke(sender, null); // Note: nobody is using the event args argument
        }

        #region Folder Caching

        // Public method available from JwsSupport for external code.
        public void ReloadSpecifiedFolders(params string[] folderIds)
        {
            foreach (string folderId in folderIds)
            {
                if (!String.IsNullOrWhiteSpace(folderId))
                {
                    _mailByFolderId.TryRemove(folderId, out _); // The result here is that the "GetMessages" will reload everything from the Host.
                    _logger.Info("JwsMessageCache: {0}, folder removed", folderId);
                    Models.PrefCache.Instance.DeletePref("Jws.Folder.Cached." + folderId);

                    // ActiveFolderId reports "1" when nothing is selected, so reloading "1" in
                    // that state also takes this path and selects folder "1".
                    if (ActiveFolderId == folderId)
                    {
                        // Refetch only the active folder to refresh the cache
                        _activeFolderId = SearchFolderId;         // Leaves the filter and runs the same fetch but from a cleared cache
                        // The detour through the search id makes SetFolderId see a changed folder
                        // while keeping the current filter. Because the dictionary was removed
                        // above, its synchronous GetFolder creates a fresh one and starts the host
                        // fetch.
                        ActiveFolderId = folderId;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the active folder and the given folder and drops every other in-memory
        /// folder, which will reload from the database or the host on its next GetFolder. For
        /// example, with 5 folders loaded and both kept folders present and different, the count
        /// ends at 3 and a collection is forced. If the given folder is the active one, it is
        /// counted once.
        /// </summary>
        public void RecoverNonCurrentJwsMessageCache(string givenFolderId)
        {
            ConcurrentDictionary<string, IMailInfo> receivedFolder = null;
            if (!String.IsNullOrEmpty(ActiveFolderId))
            {
                _mailByFolderId.TryGetValue(ActiveFolderId, out receivedFolder);

            }

            ConcurrentDictionary<string, IMailInfo> givenFolder = null;
            if (!String.IsNullOrEmpty(givenFolderId) && (ActiveFolderId != givenFolderId))
            {
                _mailByFolderId.TryGetValue(givenFolderId, out givenFolder);
            }

            // Counted before clearing; each folder put back is subtracted, so a positive result
            // means at least one dictionary was released.
            int storedFolderCount = _mailByFolderId.Count;
            _mailByFolderId.Clear();
            if (!String.IsNullOrEmpty(ActiveFolderId) && (null != receivedFolder))
            {
                _mailByFolderId[ActiveFolderId] = receivedFolder;
                storedFolderCount--;
            }
            if (!String.IsNullOrEmpty(givenFolderId) && (null != givenFolder))
            {
                _mailByFolderId[givenFolderId] = givenFolder;
                storedFolderCount--;
            }

            if (0 < storedFolderCount)
            {
                GC.Collect();
            }
        }
        /// <summary>
        /// GC.GetTotalMemory(false) reports managed heap bytes without forcing a collection,
        /// converted here to MB. A 32-bit process (IntPtr.Size 4) trims above 1536 MB; any process
        /// trims above 4096 MB. At 2000 MB a 32-bit process trims and a 64-bit one only logs the
        /// warning. The result is always true.
        /// </summary>
        private bool RecoverMemoryIfNeeded(string folderId)
        {
            // Measure memory usage before manipulation
            long usingMB = GC.GetTotalMemory(false) / (1024 * 1024);

            if (512L < usingMB)
            {
                _logger.Warn("RecoverMemoryIfNeeded - {0} MB used.", usingMB);
            }
            if ((4 == IntPtr.Size) && (usingMB > 1024 + 512))
            {
                RecoverNonCurrentJwsMessageCache(folderId);
            }
            else if (4096 < usingMB)
            {
                RecoverNonCurrentJwsMessageCache(folderId);
            }

            return true;
        }
        /// <summary>
        /// Deletes the cache preference and empties the in-memory dictionary but keeps its key.
        /// GetFolder therefore does not start a second fetch, and the host GetMessages call refills
        /// the same dictionary.
        /// </summary>
        public void ReloadCache(string folderId)
        {
            // Cause the next fetch to do the full fetch again
            Models.PrefCache.Instance.DeletePref("Jws.Folder.Cached." + folderId);
            {
                // Called with defaults, so a folder that is not in memory is neither created nor
                // fetched; the null-conditional then skips the clear.
                GetFolder(folderId)?.Clear();
            }

            JwsSupport.Instance.GetMessages(folderId);

        }
        /// <summary>
        /// The preference defaults to 100 when missing, which is not 10, so a folder never cached
        /// goes to the host. Local folders always load from the database, because they have no host
        /// copy.
        /// </summary>
        private void FetchFolderMessages(string folderId)
        {
            long cacheStatus = Models.PrefCache.Instance.GetPref("Jws.Folder.Cached." + folderId, 100);
            if (MailInterfaces.MailFolderBase.IsLocalFolderId(folderId) || (10 == cacheStatus))
            {
                PrepareAddToFolder(folderId);
            }
            else
            {

                _logger.Info("JwsMessageCache.FetchFolderMessages Folder not fully cached - code: {0}", cacheStatus);
                _logger.Info("JwsMessageCache.FetchFolderMessages - fetching from HOST folderID: {0}", folderId);
                JwsSupport.Instance.GetMessages(folderId);
            }
        }

        // Get a reference to the ConcurrentDictionary holding messages in the given folderId, or null when it is not in memory yet.
        public ConcurrentDictionary<string, IMailInfo> GetLoadedFolder(string folderId)
        {
            ConcurrentDictionary<string, IMailInfo> c;
            if (!_mailByFolderId.TryGetValue(folderId, out c))
            {
                c = null;
            }
            return c;
        }

        // Public access to the folder list for the given folderId - with create set, this initiates the original load when nothing is in memory yet.
        public ConcurrentDictionary<string, IMailInfo> GetFolder(string folderId, bool initialSync = false, bool withNewTask = true, bool setCurrent = false)
        {
            ConcurrentDictionary<string, IMailInfo> ret = null;

            if (SearchFolderId == folderId) { return ret; }

            if (String.IsNullOrWhiteSpace(folderId))
            {
                folderId = "1";
            }

            // only when no folder is active yet: the mailbox's open folder stays as it is
            if (setCurrent && String.IsNullOrWhiteSpace(_activeFolderId))
            {
                ActiveFolderId = folderId;
            }

            try
            {
                if ((null != _mailByFolderId) && !_mailByFolderId.TryGetValue(folderId, out ret) && initialSync)
                {
                    // Stored before the fetch begins, so a concurrent call finds the key and
                    // returns this same, still-filling dictionary instead of fetching again.
                    ret = new ConcurrentDictionary<string, IMailInfo>();
                    _mailByFolderId[folderId] = ret;
                    if (withNewTask)
                    {
                        Task.Run(() => { FetchFolderMessages(folderId); });
                    }
                    else
                    {
                        FetchFolderMessages(folderId);
                    }
                }
                else
                {
                    _logger.Info("JwsMessageCache.GetFolder - folderID: {0}  is already loaded or loading.", folderId);
                }
            }
            catch (Exception f)
            {
                _logger.Error(f, "Exception while doing Get Folder");
                ret = null;
            }

            return ret;
        }
        // Note: as a convenience to other code, these are exposed here.
        public ObservableUniqueCollection<IMailInfo> ActiveFolder { get { return ObservableCollectionManager.ActiveFolder; } }
        public ObservableUniqueCollection<AttachedMailPart> ActiveFolderImages { get { return ObservableCollectionManager.ActiveFolderImages; } }
        public ObservableUniqueCollection<IMailInfo> ActiveFolderFiles { get { return ObservableCollectionManager.ActiveFolderFiles; } }
        public ObservableUniqueCollection<IMailInfo> SearchFolder { get { return ObservableCollectionManager.SearchResults; } }
        public ObservableUniqueCollection<AttachedMailPart> SearchFolderImages { get { return ObservableCollectionManager.SearchFolderImages; } }
        public ObservableUniqueCollection<IMailInfo> SearchFolderFiles { get { return ObservableCollectionManager.SearchFolderFiles; } }


        /// <summary>
        /// Starts a new fetch pass. It increments the shared counter under the lock and stores the
        /// padded id for the folder. It must be called before the pass's AddToFolder batches, and
        /// FolderCleanup after them. Example: a counter at 1000 gives "…1001"; rows re-stamped 1001
        /// survive cleanup, rows left at 1000 are removed.
        /// </summary>
        public void SetFolderCacheIdOnGetMessagesStart(string folderId)
        {
            string curCacheId;
            lock (_rowCacheNumberLock)
            {
                curCacheId = (++_rowCacheNumber).ToString("D24");
            }
            _cacheIdByFolderId[folderId] = curCacheId;
        }
        /// <summary>
        /// Handles three cases. For search, it empties the search lists. For a local folder, it
        /// fills the dictionary from local storage. For a host folder with cache status 10, it
        /// loads rows from the database into an existing dictionary. Only then does it fill the
        /// visible lists when the folder is active, and check the counts. Any other status just
        /// logs.
        /// </summary>
        public void PrepareAddToFolder(string folderId, bool isSearch = false)
        {
            // Trimming happens first, so the memory check runs before a large load adds to the
            // heap.
            RecoverMemoryIfNeeded(folderId);

            if (isSearch || (SearchFolderId == folderId))
            {
                SearchFolder.ClearIfNeeded();
                SearchFolderImages.ClearIfNeeded();
            }
            else
            {
                if (MailInterfaces.MailFolderBase.IsLocalFolderId(folderId))
                {
                    // This will be the start of the list - adding mail into the ConcurrentDictionary<string emailUID, IMailInfo mail> 
                    if (!_mailByFolderId.ContainsKey(folderId))
                    {
                        _mailByFolderId[folderId] = new ConcurrentDictionary<string, IMailInfo>();
                    }

                    _logger.Info("JwsMessageCache.PrepareAddToFolder - fetching from local folderID: {0}  from DB", folderId);
                    // WithUserContext runs the lambda with the signed-in user's data context; the
                    // query and the appends happen inside it, while that context is available.
                    Database.Instance.WithUserContext(userContext =>
                    {
                        IQueryable<JwsMessageData> messages = QuavaVex.Models.Email.EmailLocalFolders.GetLocalMessages(folderId, userContext);

                        foreach (var dataReceived in messages)
                        {
                            _mailByFolderId[folderId][dataReceived.id] = dataReceived;
                        }
                        if (folderId == ActiveFolderId)
                        {
                            // Populate the Observable collection for live updates
                            bool worked = ActiveFolder.ValidateAndAppend(() => { return FolderIsActive(folderId); },
                                true, messages);

                            _logger.Warn("JwsMessageCache -> PrepareAddToFolder (local folder), Folder: {0}  IsActive: {1}, Clear the Observable Collection and add {2} items.", folderId, worked, messages?.Count());

                            AppendAttachments(ActiveFolderImages, ActiveFolderFiles, folderId, true, messages);
                        }
                    });
                }
                else
                {
                    // Here the preference defaults to 0 rather than the 100 used in
                    // FetchFolderMessages; either way, only 10 loads from the database.
                    long cacheStatus = Models.PrefCache.Instance.GetPref("Jws.Folder.Cached." + folderId, 0);
                    if (10 == cacheStatus)
                    {
                        _logger.Info("JwsMessageCache.PrepareAddToFolder - fetching from folderID: {0}  from DB cache", folderId);

                        Database.Instance.WithUserContext(userContext =>
                        {
                            Table<JwsMessageData> queryMessages = userContext.GetTable<JwsMessageData>();
                            IEnumerable<JwsMessageData> messages =
                                queryMessages?.Where(row => row.folderId == folderId);

                            // Repeats the rows for load testing when the multiplier preference is
                            // above 1; otherwise the query passes through unchanged.
                            messages = DupMailItemsForTesting(messages);

                            ConcurrentDictionary<string, IMailInfo> intoFolder;
                            // Rows are stored only when the dictionary already exists. If it was
                            // removed meanwhile, the rows are still shown when the folder is
                            // active but are not cached.
                            if (_mailByFolderId.TryGetValue(folderId, out intoFolder))
                            {
                                // If there is ever more than one task fetching the same data into the same cache we need this lock here and not just around the add routine.
                                lock (intoFolder)
                                {
                                    foreach (var mail in messages)
                                    {
                                        if (null != mail)
                                        {
                                            intoFolder[((IUniqueIdAndShallowCopyable)mail).GetUniqueId()] = mail;
                                        }
                                    }
                                }
                            }

                            // Marks which folder came from the database, so
                            // CheckCountsAgainstFolder below compares against a database load and
                            // not a host fetch.
                            LastFolderLoadedFromDb = folderId;

                            if (folderId == ActiveFolderId)
                            {
                                var folderFilter = ActiveFolderFilter;
                                if (null != folderFilter)
                                {
                                    // The dictionary keeps every message; only the visible list is
                                    // filtered.
                                    messages = messages.Where((JwsMessageData r) => (folderFilter(r))); // folder search and tag-based filtering
                                }

                                // Populate the Observable collection for live updates
                                bool worked = ActiveFolder.ValidateAndAppend(() => { return FolderIsActive(folderId); },
                                    true, messages, folderRefreshCancellation?.Token);
                                _logger.Warn("JwsMessageCache -> PrepareAddToFolder (cached JWS folder), Folder: {0}  IsActive: {1}, Clear the Observable Collection and add {2} items.", folderId, worked, messages?.Count());

                                AppendAttachments(ActiveFolderImages, ActiveFolderFiles, folderId, true, messages);
                                // Run after the load so the in-memory counts it compares are
                                // complete.
                                CheckCountsAgainstFolder(folderId);
                            }
                        });
                        return;
                    }
                    _logger.Info("JwsMessageCache.PrepareAddToFolder Folder not fully cached - code: {0}", cacheStatus);
                }
            }
        }


        // Lazy fetch - when all caches are fully fetched, just refresh what the user probably sees
        // Make sure not to have multiple refreshes queued up at the same time.
        /// <summary>
        ///  Method to allow a locally managed timer to refresh email at a given interval knowing that the last
        ///   should be rejected if still in progress etc.
        ///   
        ///   logic    Used per hour if that many get tick events.  
        ///   if (4 events/hour)
        ///   {
        ///       active folder if able else Inbox getmessages every event
        ///       all folders every 8th event
        ///   }
        ///   if (1, 2 or 3 events/hour)
        ///   {
        ///       active folder if able else Inbox getmessages every event
        ///       all folders every 6th event
        ///   }
        /// </summary>
        /// <param name="refreshCount"></param>
        /// <param name="timerEventsPerUpdate"></param>
        public void Refresh(long refreshCount, int timerEventsPerUpdate)
        {
            // Checked in order: it skips if GetMessages returned recently, and skips if a special
            // request is already queued. Otherwise it asks for incremental updates when a message
            // modseq is known, or else reloads the active folder. Each of these paths returns
            // after issuing one request.
            if (EmailModel.Instance.CheckSyncMessageTimeSinceLastGetMessageList())
            {
                if (!JwsSupport.Instance.RequestQueue.CheckQueSepecialRequestState())
                {
                    if (0 != JwsSupport.Instance.GetMessageModSeq())
                    {
                        JwsSupport.Instance.GetMessageUpdates();
                        return;
                    }
                    else if (!String.IsNullOrWhiteSpace(ActiveFolderId))
                    {
                        JwsSupport.Instance.GetMessages(ActiveFolderId);  // Refresh the one folder constantly
                        return;
                    }

                    // else fall through to the next section when no folder selected

                    bool updateFoldersAnyway = true;
                    // With 4 events per update, folders update when refreshCount is a multiple of
                    // 8 (16 yes, 17 no). With 1 to 3 events, the step is 6. Any other value keeps
                    // updateFoldersAnyway true.
                    if (4 == timerEventsPerUpdate)
                    {
                        updateFoldersAnyway = (0 == (refreshCount % 8));   // Send every 8th refresh
                    }
                    else if ((1 == timerEventsPerUpdate) || (2 == timerEventsPerUpdate) || (3 == timerEventsPerUpdate))
                    {
                        updateFoldersAnyway = (0 == (refreshCount % 6));
                    }

                    if (updateFoldersAnyway)
                    {
                        JwsSupport.Instance.UpdateFolders();
                    }
                }
                else
                {
                    _logger.Warn("JwsMessageCache.Refresh Timed update skipped a refresh is already queued.");
                }
            }
            else
            {
                _logger.Warn("JwsMessageCache.Refresh Timed update skipped because GetMessages returned recently.");
            }
        }
        #endregion
        /// <summary>
        /// Passes the dictionary's Values snapshot on to AppendAttachments; the lists were already
        /// cleared when the folder was reset, so this only adds.
        /// </summary>
        private void ReplaceAndAppendAttachments(ObservableUniqueCollection<AttachedMailPart> images, ObservableUniqueCollection<IMailInfo> files, string currentFolder, bool clearIfNeeded, ConcurrentDictionary<string, IMailInfo> emailDict)
        {
            // Appending data, existing data cleared at folder reset already.
            AppendAttachments(images, files, currentFolder, clearIfNeeded, emailDict.Values);
        }
        /// <summary>
        /// Uses the same rules as AppendAttachments. A part is an image when its MIME type starts
        /// with "image". It is a file when its disposition is not inline and it has a filename. The
        /// ids come from AttachedMailPart.MakeUniqueId, so they match the ids in the attachment
        /// lists. Items that are not JwsMessageData are skipped, and the lists are appended to,
        /// never cleared.
        /// </summary>
        private void GetImageAndFileIds(IEnumerable<IMailInfo> emails, List<string> ImageIds, List<string> FileIds)
        {
            foreach (IMailInfo email in emails)
            {
                JwsMessageData data = email as JwsMessageData;
                // Check for attachments
                if (data?.attachments?.Count > 0)
                {
                    foreach (JwsAttachment attach in data.attachments)
                    {
                        if (attach.type?.StartsWith("image") == true)
                        {
                            ImageIds.Add(AttachedMailPart.MakeUniqueId(data, attach.partId));
                        }
                        else if (attach.disposition?.StartsWith("inline") != true && !string.IsNullOrEmpty(attach.filename))
                        {
                            FileIds.Add(AttachedMailPart.MakeUniqueId(data, attach.partId));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless the current view is pictures or files. It builds a part for each
        /// attachment and keeps images for the pictures view and files for the files view. Search
        /// lists are appended unconditionally; active lists only while folderId is active. If a
        /// list ends up empty, no append call is made, so clearIfNeeded has no effect for it.
        /// </summary>
        private void AppendAttachments(ObservableUniqueCollection<AttachedMailPart> images, ObservableUniqueCollection<IMailInfo> files, string folderId, bool clearIfNeeded, IEnumerable<IMailInfo> emails, CancellationToken? token = null)
        {
            var isPictures = JwsSupport.CurrentMailViewType == JwsSupport.MailViewType.pictures;
            var isFiles = JwsSupport.CurrentMailViewType == JwsSupport.MailViewType.files;
            if (isPictures || isFiles)
            {
                List<AttachedMailPart> tempImages = new List<AttachedMailPart>();
                List<AttachedMailPart> tempFiles = new List<AttachedMailPart>();
                foreach (IMailInfo email in emails)
                {
                    JwsMessageData data = email as JwsMessageData;
                    // Check for attachments
                    if (data?.attachments?.Count > 0)
                    {
                        foreach (JwsAttachment attach in data.attachments)
                        {
                            // Checked for each attachment. A cancelled refresh returns before
                            // anything is appended, so a half-built list is never shown.
                            if (token?.IsCancellationRequested == true)
                            {
                                return;
                            }
                            var part = new AttachedMailPart(data, attach.partId, attach.filename);
                            if (isPictures && attach.type?.StartsWith("image") == true)
                            {
                                tempImages.Add(part);
                            }
                            else if (isFiles && attach.disposition?.StartsWith("inline") != true && !string.IsNullOrEmpty(attach.filename))
                            {
                                tempFiles.Add(part);
                            }
                        }
                    }
                }
                // Identifies the search lists by reference, because search results have no folder
                // to check against.
                if (SearchFolderImages == images)
                {
                    if (isPictures && tempImages.Any())
                    {
                        images.ValidateAndAppend(() => { return true; }, clearIfNeeded, tempImages, token);
                    }
                    if (isFiles && tempFiles.Any())
                    {
                        files.ValidateAndAppend(() => { return true; }, clearIfNeeded, tempFiles, token);
                        return;
                    }
                }
                else
                {
                    if (isPictures && tempImages.Any())
                    {
                        images.ValidateAndAppend(() => { return FolderIsActive(folderId); }, clearIfNeeded, tempImages, token);
                    }
                    if (isFiles && tempFiles.Any())
                    {
                        files.ValidateAndAppend(() => { return FolderIsActive(folderId); }, clearIfNeeded, tempFiles, token);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the attachment lists for the current view from data already in memory. Search
        /// uses SearchFolder's contents. Otherwise the active folder's dictionary is used, and
        /// GetFolder here never fetches, so an unloaded folder appends nothing. A null
        /// _activeFolderId is mapped to "1" by GetFolder.
        /// </summary>
        public void LoadCurrentFilesOrImages(bool isSearch = false, MailFolderType type = MailFolderType.InvalidType)
        {
            if (isSearch)
            {
                AppendAttachments(SearchFolderImages, SearchFolderFiles, _activeFolderId, true, SearchFolder);
            }
            else
            {
                IEnumerable<IMailInfo> mail = GetFolder(this._activeFolderId)?.Values;
                // New keeps messages whose IsRead is not true, including null; Old keeps only
                // those where it is exactly true.
                if (MailFolderType.New == type)
                {
                    mail = mail?.Where((item) => (true != item?.IsRead));
                }
                else if (MailFolderType.Old == type)
                {
                    mail = mail?.Where((item) => (true == item?.IsRead));
                }

                if (null != mail)
                {
                    AppendAttachments(ActiveFolderImages, ActiveFolderFiles, _activeFolderId, true, mail);
                }
            }
        }

        /// <summary>
        /// Updates only a folder that is already in memory. It appends without clearing when the
        /// folder is active, so the new message is added to the visible list.
        /// </summary>
        public void AddToOpenLocalFolder(string folderId, string uid, IMailInfo mail)
        {
            if (null != mail)
            {
                // Line endings are normalized, CRLF and lone CR both becoming LF, so ids that
                // differ only in line endings match the same dictionary key.
                folderId = folderId.Replace("\r\n", "\n").Replace("\r", "\n");

                var messages = GetLoadedFolder(folderId);
                if (null != messages)
                {
                    messages[uid] = mail;

                    if (this.ActiveFolderId == folderId)
                    {
                        bool worked = ActiveFolder.ValidateAndAppend(() => { return FolderIsActive(folderId); },
                            false, new IMailInfo[] { mail });
                        _logger.Warn("JwsMessageCache -> AddToOpenLocalFolder, Folder: {0}  IsActive: {1}, appending 1 item.", folderId, worked);
                    }
                }
            }
        }

        #region Common Cache System for pre-filling the JwsMessageData tables for Host Folders

        /// <summary>
        /// Returns the input unchanged when it is null or empty, or when the multiplier is 1.
        /// Otherwise it returns a new list: all the originals first, then the clones. For example,
        /// with a multiplier of 3, items A and B give A, B, A1, A2, B1, B2, where each clone
        /// differs by its TestingIdExtension.
        /// </summary>
        public IEnumerable<IMailInfo> DupMailItemsForTesting(IEnumerable<IMailInfo> items)
        {
            int multiplyIt = GetMessageMultiplyer();
            if ((items?.Any() == true) && (1 < multiplyIt))
            {
                // Need to use IUniqueIdAndShallowCopyable interface to duplicate all the elements.
                List<IMailInfo> dupLater = new List<IMailInfo>(items);
                foreach (var value in items)
                {
                    // Need to manipulate the uid so we get a different UID than the original and a longer list
                    for (int i = 1; i < multiplyIt; i++)
                    {
                        JwsMessageData clone = new JwsMessageData();
                        (clone as IUniqueIdAndShallowCopyable)?.ShallowCopy(value);
                        clone.TestingIdExtension = i.ToString();
                        dupLater.Add(clone);
                    }
                }

                return dupLater;
            }
            return items;
        }
        /// <summary>
        /// Typed overload for database rows, so PrepareAddToFolder can go on filtering an
        /// IEnumerable&lt;JwsMessageData&gt; after duplicating.
        /// </summary>
        public IEnumerable<JwsMessageData> DupMailItemsForTesting(IEnumerable<JwsMessageData> items)
        {
            int multiplyIt = GetMessageMultiplyer();
            if ((items?.Any() == true) && (1 < multiplyIt))
            {
                // Need to use IUniqueIdAndShallowCopyable interface to duplicate all the elements.
                List<JwsMessageData> dupLater = new List<JwsMessageData>(items);
                foreach (var value in items)
                {
                    // Need to manipulate the uid so we get a different UID than the original and a longer list
                    for (int i = 1; i < multiplyIt; i++)
                    {
                        JwsMessageData clone = new JwsMessageData();
                        (clone as IUniqueIdAndShallowCopyable)?.ShallowCopy(value);
                        clone.TestingIdExtension = i.ToString();
                        dupLater.Add(clone);
                    }
                }

                return dupLater;
            }
            return items;
        }
        /// <summary>
        /// Merges newly fetched content into the folder cache, marking each message with the rowCacheId of the current fetch pass,
        /// so that messages not seen in the latest pass can be cleaned up afterwards.
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="items"></param>
        /// <param name="inFolder"></param>
        /// <param name="autoCache"></param>
        /// <param name="wrapper"></param>
        public ConcurrentDictionary<string, IMailInfo> AddToFolder(string folderId, IEnumerable<IMailInfo> items, ConcurrentDictionary<string, IMailInfo> inFolder = null,
            bool autoCache = true, SqlTransactionWrapper wrapper = null)
        {
            // The pass id is read under the lock so it cannot be read halfway through a concurrent
            // increment. Without a prior SetFolderCacheIdOnGetMessagesStart, a fresh id is used
            // but not stored, and FolderCleanup then has no id to clean with.
            string curCacheId;
            lock (_rowCacheNumberLock)
            {
                if (!_cacheIdByFolderId.ContainsKey(folderId))
                {
                    _logger.Warn("SetFolderCacheIdOnGetMessagesStart should be called before AddToFolder for the full getMessages.  If not this auto rowCacheId - may allow too many messages!");
                    curCacheId = (++_rowCacheNumber).ToString("D24");
                }
                else
                {
                    curCacheId = _cacheIdByFolderId[folderId];
                }
            }

            // Duplication happens before anything is stored, so cache, database and lists all see
            // the multiplied set.
            items = DupMailItemsForTesting(items);

            if (SearchFolderId == folderId)
            {
                ((ObservableCollectionWithAppend<IMailInfo>)SearchFolder).Append(items);
                AppendAttachments(SearchFolderImages, SearchFolderFiles, folderId, false, items);
                _logger.Info("JwsMessageCache.AddToFolder: SearchFolder items appended.  (Visual changes should show.)");
                return null;
            }

            // A caller-supplied dictionary is used as is. Otherwise GetFolder with initialSync may
            // create the folder and start a background fetch of its own.
            var folder = inFolder ?? GetFolder(folderId, true);

            // If the Uid value is different for the same message in the drafts folder, we need to remove the original message
            // and update on an attribute known to be available from the API.
            bool isDraftsFolder = JwsSupport.Instance.DRAFTS_FOLDER == folderId;
            ConcurrentDictionary<string, IMailInfo> idsToRemove = new ConcurrentDictionary<string, IMailInfo>();

            if (items?.Any() == true)
            {
                // Rows are stored in the database only when autoCache is on, the folder is neither
                // search nor "0", and the first item's folder total is at least MinDbCacheSize. A
                // missing total counts as 0.
                bool shouldCache = autoCache && (SearchFolderId != folderId) && ("0" != folderId) &&
                    (JwsSupport.MinDbCacheSize <= ((items?.First() as JwsMessageData)?.folder?.total ?? 0));
                Database.Instance.WithUserWrapper(sqlWrapper =>
                {
                    bool abridgedLog = true;
                    // The count is computed only when info logging is on. A batch of 3 or fewer
                    // logs each message; a larger one logs a single summary line.
                    if (_logger.IsInfoEnabled)
                    {
                        int count = items.Count();
                        abridgedLog = (3 >= count);

                        if (!abridgedLog)
                        {
                            _logger.Info("JwsMessageCache: {0}, Added or updated messages: {1}", folderId, count);
                        }
                    }

                    Tuple<System.Data.SQLite.SQLiteCommand, List<Tuple<System.Reflection.MethodInfo, Type>>> bulkInsert = null;
                    foreach (var mail in items)
                    {
                        // Insert or update each element
                        if (shouldCache && (null == bulkInsert))
                        {
                            bulkInsert = JwsSupport.Instance.SqlStoreMessages.
                            PrepareBulkInsertCommand(sqlWrapper, mail as JwsMessageData);
                        }

                        // Every item is stamped with this pass's id, whether new or updated, so
                        // FolderCleanup keeps it.
                        mail.RowCacheId = curCacheId;

                        IMailInfo existingMail = null;
                        if (folder.TryGetValue(mail.GetUniqueId(), out existingMail))
                        {
                            // An existing entry is updated in place with ShallowCopy rather than
                            // replaced, so the object already shown in the list stays the same
                            // instance.
                            existingMail.ShallowCopy(mail);
                        }
                        else
                        {
                            // Runs only for uids not already present. In drafts, a new uid with
                            // the csid of an older entry replaces that entry. The Where runs
                            // before the new mail is inserted, so it cannot match itself.
                            if (isDraftsFolder)
                            {
                                var data = mail as JwsMessageData;
                                string csId = data?.csid;
                                if (!String.IsNullOrEmpty(csId))
                                {
                                    idsToRemove.AddRange(folder.Where((pair) => (csId == (pair.Value as JwsMessageData)?.csid)));
                                }
                            }
                            folder[mail.GetUniqueId()] = mail;
                        }

                        if (shouldCache)
                        {
                            JwsSupport.Instance.SqlStoreMessages.BulkInsertExecCommand(bulkInsert, mail as JwsMessageData);
                        }
                        else if (autoCache)
                        {
                            Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "UPDATE OR IGNORE mailMessages SET folderId = '0' WHERE uid = {0};", mail.uid);
                            Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "DELETE FROM mailMessages WHERE (uid = {0}) AND NOT EXISTS" +
                                "(SELECT 1 FROM emailLocalFolders WHERE emailLocalFolders.uid == {0});", mail.uid);
                        }

                        if (abridgedLog)
                        {
                            _logger.Info("JwsMessageCache: {0}, Added Id: {1}  Subject: {2}", folderId, mail.uid, mail.subject);
                        }
                    }

                    // Remove any UIDs that had the same server id as one recreated newly
                    if (isDraftsFolder)
                    {
                        foreach (string id in idsToRemove.Keys)
                        {
                            IMailInfo _;
                            folder.TryRemove(id, out _);
                            _logger.Info("JwsMessageCache: drafts - {0}, Removed Id: {1}", folderId, id);
                            if (shouldCache)
                            {
                                Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "DELETE FROM mailMessages WHERE uid = {0};", id);
                            }
                        }
                    }

                    return;
                }, wrapper);

                // The visible list is updated after the database step. The filter narrows only
                // what is shown, and false appends without clearing.
                if (items?.Any() == true && (folderId == ActiveFolderId))
                {
                    var folderFilter = ActiveFolderFilter;
                    if (null != folderFilter)
                    {
                        items = items.Where(folderFilter); // folder search and tag-based filtering
                    }

                    bool worked = ActiveFolder.ValidateAndAppend(() => { return FolderIsActive(folderId); },
                                                                false, items, folderRefreshCancellation?.Token);
                    _logger.Warn("JwsMessageCache -> AddToFolder, Folder: {0}  IsActive: {1}, appending or updating {2} items.", folderId, worked, items?.Count());

                    AppendAttachments(ActiveFolderImages, ActiveFolderFiles, folderId, false, items);
                    // Drops the replaced drafts from the list, and their attachment ids from the
                    // image and file lists.
                    if (isDraftsFolder)
                    {
                        ActiveFolder.Remove(idsToRemove.Keys, null);
                        List<string> ImageIds = new List<string>();
                        List<string> FileIds = new List<string>();
                        GetImageAndFileIds(idsToRemove.Values, ImageIds, FileIds);
                        ActiveFolderImages.Remove(ImageIds, null);
                        ActiveFolderFiles.Remove(FileIds, null);
                    }
                    _logger.Info("JwsMessageCache.AddToFolder: ActiveFolder items appended.  (Visual changes should show.)");
                }
            }
            return folder;
        }

        /// <summary>
        /// GetFolder here never creates, so an unloaded folder changes no counts. Only ids actually
        /// found add to the deltas. For example, removing 3 ids of which 2 are present, one of them
        /// unread, gives total −2 and unread −1, applied to the matching folder model.
        /// </summary>
        public void RemoveFromFolder(string folderId, IEnumerable<string> ids)
        {
            if (null != ids)
            {
                int unreadCountDelta = 0;
                int totalCountDelta = 0;
                var folder = GetFolder(folderId);
                if (null != folder)
                {
                    foreach (string id in ids)
                    {
                        IMailInfo removeThis;
                        if (folder.TryGetValue(id, out removeThis))
                        {
                            --totalCountDelta;
                            // Only a message whose IsRead is exactly false reduces the unread
                            // count.
                            if (false == removeThis.IsRead)
                            {
                                --unreadCountDelta;
                            }
                        }

                        folder.TryRemove(id, out IMailInfo _);
                        _logger.Info("JwsMessageCache RemoveFromFolder: {0}, Removed Id: {1}", folderId, id);
                    }
                }

                // update the Observable Collection if in the active folder - otherwise don't because it should update when the folder displays
                if (folderId == ActiveFolderId)
                {
                    ActiveFolder.Remove(ids);
                    ActiveFolderImages.RemoveIdPrefixes(ids);
                    ActiveFolderFiles.RemoveIdPrefixes(ids);
                    _logger.Info("JwsMessageCache.RemoveFromFolder: ActiveFolder items removed.  (Visual changes should show.)");
                }
                else if (SearchFolderId == folderId)
                {
                    SearchFolder.Remove(ids);
                    SearchFolderImages.RemoveIdPrefixes(ids);
                    SearchFolderFiles.RemoveIdPrefixes(ids);
                    _logger.Info("JwsMessageCache.RemoveFromFolder: SearchFolder items removed.  (Visual changes should show.)");
                }

                // Adjust the folder counts right now based on the message count delta
                if (0 != totalCountDelta)
                {
                    // Finds the folder model by id anywhere in the nested folder tree; without
                    // one, the counts stay unchanged.
                    var folderModel = EmailModel.Instance.AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Id == folderId);
                    if (null != folderModel)
                    {
                        // Set local totals - the UI updates from this property
                        folderModel.TotalMessageCount += totalCountDelta;
                        folderModel.UnreadMessageCount += unreadCountDelta;

                        // Set count for "New" messages as well
                        if (JwsSupport.Instance.INBOX_FOLDER == folderId)
                        {
                            EmailModel.Instance.AdjustNewMailCount(folderModel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each loaded host folder other than a message's own folder, removes that message id,
        /// so a moved message stays listed only where the server now puts it. Local folders are
        /// skipped so their copies remain. Any message outside the inbox, or not recent, leads to
        /// one UpdateFolders call at the end.
        /// </summary>
        public void RemoveFromOtherFolders(IEnumerable<JwsMessageData> messages)
        {
            bool foldersMayHaveUpdated = false;

            // Make sure the shared collections don't contain items from the server they are no longer to be listed in

            if (null != messages && messages.Any())
            {

                foreach (var entry in _mailByFolderId)
                {
                    foreach (var message in messages)
                    {
                        if (!foldersMayHaveUpdated) // until something happens, check incoming messages for situations requiring a later folder update
                        {
                            // If the message is not recent or not in the inbox anymore...
                            foldersMayHaveUpdated = (message.folderId != JwsSupport.Instance.INBOX_FOLDER) || (false == message.isRecent);
                        }

                        if (entry.Key != message.folderId)
                        {
                            if ((false == MailFolderBase.IsLocalFolderId(entry.Key)) && entry.Value.ContainsKey(message.id))
                            {
                                IMailInfo removed;
                                entry.Value.TryRemove(message.id, out removed);
                                if (FolderIsActive(entry.Key))
                                {
                                    // The predicate is evaluated again at removal time, so a
                                    // folder switch in between leaves the new folder's list
                                    // untouched.
                                    ActiveFolder.Remove(() => { return FolderIsActive(entry.Key); }, message.id);
                                }
                            }
                        }
                    }
                }

                // Look at the server to determine any updates in relevant folders
                if (foldersMayHaveUpdated)
                {
                    JwsSupport.Instance.UpdateFolders();
                }
            }
        }

        /// <summary>
        /// Compares the raw field, without the "1" fallback of ActiveFolderId. Appends and removals
        /// use it as a predicate so stale work cannot touch a newly selected folder.
        /// </summary>
        private bool FolderIsActive(string folderId)
        {
            return _activeFolderId == folderId;
        }

        /// <summary>
        /// Updates the folder info, adds or replaces the given messages in the folder cache and removes the deleted ones
        /// from the cache, the visible collections and the database.
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="messages"></param>
        /// <param name="wrapper"></param>
        public void Cache(string folderId, IEnumerable<JwsMessageData> messages, SqlTransactionWrapper wrapper = null)
        {
            if (null == folderId)
            {
                return;
            }

            if (messages?.Any() == true)
            {
                JwsMessageData example = messages.ElementAt(0);
                _logger.Info("JwsMessageCache.Cache - caching messages from folderID: {0}  raw incoming count: {1}  folder total: {2}  folder unread: {3}",
                    folderId, messages?.Count(), example?.folder?.total, example?.folder?.unread);

                JwsSupport.Instance.UpdateFolder(example?.folder);

                // Both are deferred queries, evaluated again at each use, so the split always
                // reflects the same input.
                var deleted = messages.Where((message) => message.DecoContainsDelete());
                var toAddOrReplace = messages.Where((message) => !message.DecoContainsDelete());

                // Looked up without creating. When it is null, AddToFolder falls back to a
                // creating GetFolder, which also starts a fetch.
                var folder = GetFolder(folderId);
                if (toAddOrReplace?.Any() == true)
                {
                    AddToFolder(folderId, toAddOrReplace, folder, true, wrapper);
                }
                if (deleted?.Any() == true)
                {
                    var ids = deleted.Select(message => message.id).ToList();
                    foreach (var id in ids)
                    {
                        // Remove from the fetched cache
                        IMailInfo _;
                        folder?.TryRemove(id, out _);
                        _logger.Info("JwsMessageCache Cache: {0}, Removed Id: {1}", folderId, id);
                    }

                    // Remove from the observable results if needed
                    if (ActiveFolderId == folderId)
                    {
                        ActiveFolder.Remove(ids);
                        List<string> ImageIds = new List<string>();
                        List<string> FileIds = new List<string>();
                        GetImageAndFileIds(deleted, ImageIds, FileIds);
                        ActiveFolderImages.Remove(ImageIds);
                        ActiveFolderFiles.Remove(FileIds);
                        _logger.Info("JwsMessageCache.Cache: ActiveFolder items removed.  (Visual changes should show.)");
                    }
                    if (SearchFolderId == folderId)
                    {
                        SearchFolder.Remove(ids);
                        List<string> ImageIds = new List<string>();
                        List<string> FileIds = new List<string>();
                        GetImageAndFileIds(deleted, ImageIds, FileIds);
                        SearchFolderImages.Remove(ImageIds);
                        SearchFolderFiles.Remove(FileIds);
                        _logger.Info("JwsMessageCache.Cache: SearchFolder items removed.  (Visual changes should show.)");
                    }

                    // For each deleted id: a row still referenced by a local folder is moved to
                    // folder '0'; otherwise the row and its body are deleted.
                    Database.Instance.WithUserWrapper(sqlWrapper =>
                    {
                        foreach (var message in deleted)
                        {
                            Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "UPDATE OR IGNORE mailMessages set folderId = '0' where uid = {0} AND " +
                                "EXISTS (SELECT uid FROM emailLocalFolders WHERE emailLocalFolders.uid = {0});", message.id);
                            Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "DELETE FROM mailMessages where uid = {0} AND " +
                                "NOT EXISTS (SELECT uid FROM emailLocalFolders WHERE emailLocalFolders.uid = {0});", message.id);
                            Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "DELETE FROM emailMessageBody where uid = {0} AND " +
                                "NOT EXISTS (SELECT uid FROM emailLocalFolders WHERE emailLocalFolders.uid = {0});", message.id);
                        }
                    }, wrapper);
                }
            }
        }
        // Looks the message up in the in-memory folders first, then in the database cache.
        public IMailInfo FindCachedMessage(string id, DataContext userContext = null)
        {
            IMailInfo foundMessage = null;
            foreach (ConcurrentDictionary<string, IMailInfo> storedFolder in _mailByFolderId.Values)
            {
                if (storedFolder.TryGetValue(id, out foundMessage))
                {
                    return foundMessage;
                }
            }

            Database.Instance.WithUserContext(context =>
            {
                Table<JwsMessageData> queryMessages = (context.GetTable<JwsMessageData>());
                foundMessage = queryMessages.Where(row => row.id == id).SingleOrDefault();
                return;
            }, userContext);
            return foundMessage;
        }
        // Validates the current count of cached messages in the database against the folder info from the server
        private bool CheckCachedFolderValidation(SqlTransactionWrapper wrapper, JwsMessageData messageInFolder, string folderId)
        {
            bool ret = true;  // Unless we detect differences...

            DateTime now = DateTime.Now;
            DateTime lastTime;
            if (!_reloadedFolders.TryGetValue(folderId, out lastTime))
            {
                lastTime = DateTime.MinValue;
            }
            // A folder never recorded uses DateTime.MinValue, so its first check always runs.
            bool pastTime = now > lastTime;

            if ((null != wrapper) && (null != messageInFolder) && pastTime)
            {
                    if ((null != messageInFolder?.folder) && (messageInFolder.folder.id == folderId)
                        && (MailFolderBase.IsHostFolderId(folderId)))
                        {
                            // Count the total messages in the folder
                            int localCachedMessageCount = Convert.ToInt32(Database.Instance.QuerySingleValue(wrapper.Command, "SELECT COUNT(*) FROM mailMessages WHERE folderId = @p0;", "p", folderId));
                            ret = messageInFolder.folder.total == localCachedMessageCount;

                            // Count the unread messages in the folder
                            int localCachedUnreadMessageCount = messageInFolder.folder.unread ?? 0;  // Drafts folder maintains unread 0 count
                            if (ret && JwsSupport.Instance.DRAFTS_FOLDER != folderId)
                            {
                                localCachedUnreadMessageCount = Convert.ToInt32(Database.Instance.QuerySingleValue(wrapper.Command, "SELECT COUNT(*) FROM mailMessages WHERE folderId = @p0 AND isRead != 1;", "@p", folderId));
                                ret = messageInFolder.folder.unread == localCachedUnreadMessageCount;
                            }

                            // Handle the error detected:
                            if (!ret)
                            {
                                Models.PrefCache.Instance.SetPref("Jws.Folder.Cached." + folderId, 2); // Clears out the fetched data when the folder is selected again
                                now += reloadLockout; // to prevent rapid bouncing

                                lastTime = now;
                                _reloadedFolders[folderId] = lastTime;
                                _logger.Error("Message count mismatch in folder: {0}, Total message delta: {1}, Unread message Delta {2}", folderId,
                                    messageInFolder.folder.total - localCachedMessageCount,
                                    messageInFolder.folder.unread - localCachedUnreadMessageCount);


                                Models.Metrics.Instance.TrackEvent("Jws_JwsMessageCachedItemCountIncorrect_Willrefresh", new Dictionary<string, string>()
                                {
                                    {"c_str1", folderId},
                                    {"c_int1", (messageInFolder.folder.total - localCachedMessageCount).ToString()},
                                    {"c_int2", (messageInFolder.folder.unread - localCachedUnreadMessageCount).ToString()}
                                });
                            }
                        }
                }

            return ret;
        }

        private readonly TimeSpan _deltaToNextCheck = new TimeSpan(8, 0, 0);
        /// <summary>
        /// Runs only while UpdateHandled is set and when the folder was the last one loaded from
        /// the database. It is then limited to once per 8 hours per folder. The in-memory totals
        /// are compared with JwsSupport's folder info scaled by the test multiplier. On a mismatch
        /// the folder is reloaded, its status set to 2, and false returned.
        /// </summary>
        public bool CheckCountsAgainstFolder(string folderId = null)
        {
            bool ret = true; // Unless we find a problem...
            if (null == folderId)
            {
                folderId = ActiveFolderId;
            }

            if (UpdateHandled && !String.IsNullOrEmpty(folderId) && ((LastFolderLoadedFromDb == folderId)))
            {
                DateTime now = DateTime.Now;
                DateTime lastTime;
                if (!_reloadedFolders.TryGetValue(folderId, out lastTime))
                {
                    lastTime = DateTime.MinValue;
                }

                DateTime nearestTime = DateTime.Now;
                // A folder never recorded, or one whose stored time has passed, is checked. Having
                // a stored time at all means it was checked or reloaded before, which is logged
                // and tracked.
                if (nearestTime >= lastTime)
                {
                    if (DateTime.MinValue != lastTime)
                    {
                        _logger.Warn("FolderID: {0}, reloaded more than once.", folderId);
                        Models.Metrics.Instance.TrackEvent("Jws_JwsMessageCachedItemCountIncorrect_MoreThanOnce",
                            new Dictionary<string, string>() { { "c_str1", folderId } });
                    }
                    _reloadedFolders.TryRemove(folderId, out _); // Keep things from regrowing infinitely...
                    _reloadedFolders[folderId] = nearestTime + _deltaToNextCheck; // keep track of when we checked the folder last

                    // 0.) Get the cache containing the original messages
                    var cachedFolder = GetFolder(folderId);
                    int localCachedMessageCount = cachedFolder.Count;
                    // Counts as unread every message whose IsRead is not true, including null.
                    int localCachedUnreadMessageCount = cachedFolder.Count((p) => { return true != p.Value?.IsRead; });

                    // 1.) Get the count of messages actually in the folder
                    JwsFolder jwsFolder = JwsSupport.Instance.GetFolder(folderId);
                    if (null != jwsFolder)
                    {
                        int multiplier = GetMessageMultiplyer();
                        // With a multiplier of 2 and a server total of 50 with 3 unread, the
                        // expected counts are 100 and 6.
                        int validateMsgCount = jwsFolder.total;
                        if (1 < multiplier)
                        {
                            validateMsgCount *= multiplier; // so this works when duplicate messages for testing are received.
                        }

                        int validateMsgReadCount = jwsFolder.unread;
                        if (1 < multiplier)
                        {
                            validateMsgReadCount *= multiplier; // so this works when duplicate messages for testing are received.
                        }

                        if ((validateMsgCount != localCachedMessageCount) ||
                            ((JwsSupport.Instance.DRAFTS_FOLDER != folderId) && (validateMsgReadCount != localCachedUnreadMessageCount)))
                        {
                            ret = false;
                            // Removes the in-memory folder and its cache preference before status
                            // 2 is written, so the status written afterwards stays in place.
                            ReloadSpecifiedFolders(folderId);
                            // If this can happen, let it resync and not be a constant nuisance
                            Models.PrefCache.Instance.SetPref("Jws.Folder.Cached." + folderId, 2); // Clears out the fetched data when the folder is selected again
                            _logger.Error("Message count mismatch in cached folder: {0}, Total message delta: {1}, Unread message Delta {2}", folderId,
                                validateMsgCount - localCachedMessageCount,
                                validateMsgReadCount - localCachedUnreadMessageCount);
                        }
                    }
                    else
                    {
                        _logger.Warn("CheckCountsAgainstFolder folderId: {0} - no folder info found.", folderId);
                    }
                }
                else
                {
                    _logger.Info("CheckCountsAgainstFolder folderId: {0} - skipping; already checked this session.", folderId);
                }
            }
            return ret;
        }

        /// <summary>
        /// Ends a fetch pass. It takes the pass id and removes it, and returns early when there is
        /// none, so each pass is cleaned only once. Messages whose RowCacheId sorts before the pass
        /// id, meaning they were not re-stamped, are dropped, and the visible list is fully
        /// replaced. A background task then rewrites the database and sets the cache status.
        /// </summary>
        public void FolderCleanup(string folderId)
        {
            string rowCacheId;
            lock (_rowCacheNumberLock)
            {
                if (!_cacheIdByFolderId.TryGetValue(folderId, out rowCacheId))
                {
                    _logger.Warn("FolderCleanup - no rowCacheId for folder: {0}", folderId);
                    return;
                }
            }
            _cacheIdByFolderId.TryRemove(folderId, out _);

            if (SearchFolderId != folderId)
            {
                // This is our cached copy:
                var folder = GetLoadedFolder(folderId);
                if (null != folder)
                {
                    List<IMailInfo> toAddOrUpdate = null;

                    // Clean up the in-memory folder
                    int numCleared = folder.RemoveAll(row => (0 > string.Compare(row.Value.RowCacheId, rowCacheId)));

                    if (0 < numCleared)
                    {
                        _logger.Warn("JwsMessageCache.FolderCleanup {0} obsolete mails removed from folder: {1}", numCleared, folderId);
                    }

                    // Tell the UI
                    if (folderId == ActiveFolderId)
                    {
                        var folderFilter = ActiveFolderFilter;
                        if (null != folderFilter)
                        {
                            // Filtering copies into a new dictionary, so the in-memory folder
                            // itself keeps every message.
                            folder = new ConcurrentDictionary<string, IMailInfo>(folder.Where((kvp) => folderFilter(kvp.Value)));  // folder search and tag-based filtering
                        }

                        ActiveFolder.FullReplace(() => (FolderIsActive(folderId)), folder);
                        ReplaceAndAppendAttachments(ActiveFolderImages, ActiveFolderFiles, folderId, false, folder);
                    }
                    else if (SearchFolderId == folderId)
                    {
                        SearchFolder.FullReplace(() => true, folder);
                        ReplaceAndAppendAttachments(SearchFolderImages, SearchFolderFiles, folderId, false, folder);
                    }

                    toAddOrUpdate = folder.Select(row => row.Value).ToList();

                    // The database work runs on its own task and only while a user is signed in.
                    Task.Run(() =>
                    {
                        // Clean up the DB to match
                        if (QuavaVex.Models.UserAccount.Active.IsSignedIn)
                        {
                            QuavaVex.Models.Database.Instance.WithUserWrapper(wrapper =>
                            {
                                string cacheKey = "Jws.Folder.Cached." + folderId;
                                // Folders at or above MinDbCacheSize are written back and marked
                                // fully cached (10); smaller ones have their rows cleared and are
                                // marked 0.
                                if (JwsSupport.MinDbCacheSize <= toAddOrUpdate.Count())
                                {
                                    JwsMessageData example = null;
                                    Tuple<System.Data.SQLite.SQLiteCommand, List<Tuple<System.Reflection.MethodInfo, Type>>> bulkInsert = null;
                                    foreach (var value in toAddOrUpdate)
                                    {
                                        if (null == example)
                                        {
                                            example = value as JwsMessageData;
                                        }
                                        if (null == bulkInsert)
                                        {
                                            bulkInsert = JwsSupport.Instance.SqlStoreMessages.PrepareBulkInsertCommand(wrapper, example);
                                        }
                                        JwsSupport.Instance.SqlStoreMessages.BulkInsertExecCommand(bulkInsert, value);
                                    }
                                    // Text comparison of rowCacheId works because every id is
                                    // zero-padded to the same width. Rows referenced by local
                                    // folders are kept here and moved to folder '0' below.
                                    QuavaVex.Models.Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM mailMessages WHERE folderId = {0} AND rowCacheId < {1} AND NOT EXISTS" +
                                        "(SELECT 1 FROM emailLocalFolders WHERE mailMessages.uid = emailLocalFolders.uid);", 
                                        folderId, rowCacheId);

                                    // Removes every message body not referenced by a local folder,
                                    // across all folders, not only this one.
                                    QuavaVex.Models.Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM emailMessageBody WHERE NOT EXISTS" +
                                        "(SELECT 1 FROM emailLocalFolders WHERE emailMessageBody.uid = emailLocalFolders.uid);");

                                    // Faster to make it a folder 0 than deleting the data
                                    QuavaVex.Models.Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE mailMessages set folderId = '0' " +
                                        "WHERE folderId = {0} AND rowCacheId < {1};", folderId, rowCacheId);

                                    // Committed before the count check, so the validation reads
                                    // the rewritten rows.
                                    wrapper.Commit(false);

                                    CheckCachedFolderValidation(wrapper, example, folderId); // Check if the resulting count is what the folder claims it should be
                                    // set the cache filled pref to a status indicating this folder is fully cached
                                    QuavaVex.Models.PrefCache.Instance.SetPref(cacheKey, 10);
                                }
                                else
                                {
                                    // Defaults to 100 when missing, so a folder seen for the first
                                    // time is also cleared; status 0 means it is already cleared.
                                    long prefValue = PrefCache.Instance.GetPref(cacheKey, 100);
                                    if (0 != prefValue)
                                    {
                                        QuavaVex.Models.Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM mailMessages WHERE folderId = {0} AND NOT EXISTS" +
                                            "(SELECT 1 FROM emailLocalFolders WHERE mailMessages.uid = emailLocalFolders.uid);", folderId);
                                        QuavaVex.Models.Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM emailMessageBody WHERE NOT EXISTS" +
                                            "(SELECT 1 FROM emailLocalFolders WHERE emailMessageBody.uid = emailLocalFolders.uid);");

                                        // Faster to make it a folder 0 than deleting the data
                                        QuavaVex.Models.Database.Instance.ExecuteWithTransactionWrapper(wrapper, "UPDATE mailMessages set folderId = '0' " +
                                        "WHERE folderId = {0};", folderId);
                                        // zero tells the next fetch to come from the HOST instead of the cache
                                        QuavaVex.Models.PrefCache.Instance.SetPref(cacheKey, 0);
                                    }
                                }
                            });
                        }
                    });
                }
                else
                {
                    _logger.Warn("FolderCleanup - ObservableUniqueCollection<IMailInfo> not found for folder: {0}.  (PrepareAddToFolder must not have been called!)", folderId);
                }
            }
        }
        #endregion

        #region Draft Handling

        /// <summary>
        ///     To support updating a Draft list folder, and the displayed list if it is active, after commands like:
        ///       "Email.Command.DiscardDraft"
        ///       "Email.Command.CancelDraft"
        ///       "Email.Command.SendDraft"
        ///       "Email.Command.SaveDraft"
        /// </summary>
        public void UpdateDraft(String csid, JwsMessageData newDraft = null, SqlTransactionWrapper sqlWrapper = null)
        {
            if (!String.IsNullOrEmpty(csid))
            {
                List<string> removedIds = new List<string>();
                lock (_rowCacheNumberLock)
                {
                    // delete if a draft of that csid exists in the cached folder - but don't delete anything if there is no cache of the folder because it hasn't been needed yet.
                    var fetchedCacheFolder = GetLoadedFolder(JwsSupport.Instance.DRAFTS_FOLDER);
                    // A drafts folder that is not in memory is left alone; it will load fresh when
                    // it is next needed.
                    if (null != fetchedCacheFolder)
                    {
                        foreach (var pair in fetchedCacheFolder)
                        {
                            var data = pair.Value as JwsMessageData;
                            if (data?.csid == csid)
                            {
                                removedIds.Add(data.id);
                            }

                            foreach (var uid in removedIds)
                            {
                                // Remove from the fetched cache (will be filled fresh as needed the next time...)

                                fetchedCacheFolder.TryRemove(uid, out IMailInfo _);
                            }
                        }
                    }

                    // Now update the sqlite cache
                    Database.Instance.WithUserWrapper(wrapper =>
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(wrapper, "DELETE FROM mailMessages where csid = {0} AND folderId = {1};", csid, JwsSupport.Instance.DRAFTS_FOLDER);

                        if (null != newDraft)
                        {
                            // The new draft's row is stored before it is added to any in-memory
                            // folder.
                            JwsSupport.Instance.SqlStoreMessages.InsertExecCommand(wrapper, newDraft);  // this call already accommodates update semantics

                            var toFetchedFolder = GetLoadedFolder(newDraft.folderId);
                            if (null != toFetchedFolder)
                            {
                                // Add the new one in the fetched cache
                                toFetchedFolder[newDraft.id] = (IMailInfo)newDraft;
                            }
                        }
                    }, sqlWrapper);
                }

                // Update the Observable collection in use - removes then appends the updated message each time something changes
                if (ActiveFolderId == JwsSupport.Instance.DRAFTS_FOLDER)
                {
                    if (0 < removedIds?.Count)
                    {
                        ActiveFolder?.Remove(removedIds);
                        ActiveFolderImages?.RemoveIdPrefixes(removedIds);
                        ActiveFolderFiles?.RemoveIdPrefixes(removedIds);
                    }
                }
                if ((null != newDraft) && (ActiveFolderId == newDraft.folderId))
                {
                    ActiveFolder?.ValidateAndAppend(() => (FolderIsActive(newDraft.folderId)), false, new IMailInfo[] { newDraft });
                    AppendAttachments(ActiveFolderImages, ActiveFolderFiles, newDraft.folderId, false, new IMailInfo[] { newDraft });
                }
            }
        }
        #endregion

        #region Anti-Spam help functions

        /// <summary>
        /// Copies the folder's messages and sorts them newest first by emailTimestampMs. For each
        /// message flagged "SenderInUserAddressBook" or "SpamMarkedByUser" it writes a line, with
        /// the folder header written once before the first hit and a blank line after. A null
        /// folder writes nothing, and exceptions for a single message are swallowed.
        /// </summary>
        private void LogAntiSpamInFolder(ConcurrentDictionary<string, IMailInfo> folder, string folderName, System.Text.StringBuilder results)
        {
            bool flagFound = false;
            List<IMailInfo> mails = new List<IMailInfo>();
            if (folder?.Values != null)
            {
                mails = new List<IMailInfo>(folder.Values);
            }
            mails.Sort((IMailInfo a, IMailInfo b) =>
            {
                // Compares by the sign of the difference. For a at 100 and b at 200, sort is 100,
                // so 1 is returned and a is placed after b, giving newest first.
                long sort = b.emailTimestampMs - a.emailTimestampMs;
                if (0 > sort) return -1;
                else if (0 < sort) return 1;
                return 0;
            });
            foreach (IMailInfo imailInfo in mails)
            {
                try
                {
                    JwsMessageData emailMessage = imailInfo as JwsMessageData;
                    if (emailMessage?.HasAntispamStatus("SenderInUserAddressBook") == true)
                    {
                        if (!flagFound)
                        {
                            results.AppendLine(folderName + ":");
                            flagFound = true;
                        }
                        results.AppendFormat(
                            "  SenderInUserAddressBook Id: {0}  From: {1}  Date: {2}  Subject: {3}\r\n",
                            emailMessage?.id,
                            emailMessage?.fromEmail,
                            emailMessage?.LocalTimeStamp,
                            emailMessage?.DisplaySubject
                            );
                    }
                    if (emailMessage?.HasAntispamStatus("SpamMarkedByUser") == true)
                    {
                        if (!flagFound)
                        {
                            results.AppendLine(folderName + ":");
                            flagFound = true;
                        }
                        results.AppendFormat(
                            "  SpamMarkedByUser Id: {0}  From: {1}  Date: {2}  Subject: {3}\r\n",
                            emailMessage?.id,
                            emailMessage?.fromEmail,
                            emailMessage?.LocalTimeStamp,
                            emailMessage?.DisplaySubject
                            );
                    }
                }
                catch (Exception)
                {
                }
            }
            if (flagFound)
            {
                results.AppendLine();
            }
        }

        /// <summary>
        /// Look in Inbox for messages with anti-spam status which could indicate false positives.
        /// </summary>
        public string CheckForAntiSpamFlags(bool checkSpamFolder = true)
        {
            System.Text.StringBuilder results = new System.Text.StringBuilder("\r\n\r\n----------\r\n");

            // Search the Inbox
            ConcurrentDictionary<string, IMailInfo> folder = GetFolder("1");
            LogAntiSpamInFolder(folder, "Inbox", results);

            // Search the spam folder
            if (checkSpamFolder)
            {
                folder = GetFolder("6");
                LogAntiSpamInFolder(folder, "Spam", results);
            }

            return results.ToString();
        }

        #endregion

    }
}
