/*
 * Keeps the user's favorites tree in step with a REST favorites service and with a local cache
 * keyed by ETag, through one shared handler object. The bound Favorites collection holds a list of
 * published favorites, filtered by locale, followed by the user's own items, and LoadFromCache
 * rebuilds it under favsListLock. Every service call goes through Process, which sends the
 * request, records the ETag and completes a task with the deserialized reply. Get, Add, BulkAdd,
 * Move, Update and Delete chain continuations on that task, patch the tree on the UI thread and
 * publish global events. Initialize must run first, because it clears state, starts the published
 * download, shows cached data and starts a Get. The class also turns imported legacy favorites
 * into an upload tree, exports and imports favorites files, and keeps a recent-items list in
 * preferences.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.Favorites.V2;
using QuavaVex.Properties;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json.Linq;
using NLog;
using NuGet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Data;

namespace QuavaVex.Util.Favorites.v2
{
    /// <summary>
    /// The constructor is private, so callers reach the single handler only through Instance.
    /// </summary>
    public class FavoritesHandlerV2 : BindableBase, IFavoritesHandler
    {

        #region Objects

        /// <summary>
        /// Used only by the open-folder step of LoadFromCache; every other method logs through
        /// logger.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("FavoritesHandlerV2");
        #endregion Objects

        #region Classes
        /// <summary>
        /// Entry in the recent-favorites list. Two entries are equal when their names match with
        /// ordinal comparison, whatever their Url, so AddRecentFavItem treats a second visit to the
        /// same name as the same entry and moves it to the end.
        /// </summary>
        public class RecentFavItem : IEquatable<RecentFavItem>
        {
            public string Name { get; set; }
            public string Url { get; set; }

            public bool Equals(RecentFavItem other)
            {
                // Url takes no part in equality.
                return other != null && this.Name == other.Name;
            }
            public override bool Equals(object obj)
            {
                return this.Equals(obj as RecentFavItem);
            }

            public override int GetHashCode()
            {
                // Hashes Name, falls back to Url when Name is null, and falls back to int.MinValue
                // when both are null.
                return Name?.GetHashCode() ?? Url?.GetHashCode() ?? int.MinValue;
            }
        }
        #endregion Classes

        /// <summary>
        /// Handed to WPF by EnableCollectionSynchronization in the constructor. LoadFromCache and
        /// ResetToDefault take it while they rebuild or clear Favorites from non-UI threads.
        /// </summary>
        private readonly object favsListLock = new object();
        #region Consts
        /// <summary>
        /// Process appends this query parameter to every service URL.
        /// </summary>
        private const string App_Id = "app_id=client";
        /// <summary>
        /// Read once, when the type is initialized. GetPublishedFavoritesAsync adds a timestamp
        /// query to it on each download.
        /// </summary>
        private static string PublishedFavoritesURL = PrefsHandler.PublishedFavoritesUrl;
        #endregion Consts

        #region Fields
        /// <summary>
        /// Top-level items built by InitPublishedContent. LoadFromCache puts them ahead of the
        /// user's cached items.
        /// </summary>
        private IList<IFavoriteItem> _publishedFavorites;
        private static IFavoritesHandler instance;
        /// <summary>
        /// Static fields are initialized before any instance exists, so an override set through
        /// SetApiUrlOverride before Instance is first read takes effect here. A later override does
        /// not change this value.
        /// </summary>
        private readonly string favoritesHostUrlBase = string.IsNullOrWhiteSpace(favoritesHostUrlBaseOverride) ? PrefsHandler.FavoritesRestApiUrl : favoritesHostUrlBaseOverride;
        /// <summary>
        /// Both timeouts are in milliseconds, as passed to Task.Wait. Get and BulkAdd use them to
        /// wait for a request still in flight; after the timeout they go ahead anyway.
        /// </summary>
        private readonly int GetTimeout = PrefsHandler.FavoritesApiGetRequestTimeout;
        private readonly int BulkAddTimeout = PrefsHandler.FavoritesApiBulkAddRequestTimeout;
        /// <summary>
        /// Ordered oldest first: AddRecentFavItem appends the newest entry and evicts index 0 when
        /// the list is full.
        /// </summary>
        private List<RecentFavItem> _recentFavItems = new List<RecentFavItem>();

        private static Logger logger = LogManager.GetLogger("favoritesHandlerV2");
        /// <summary>
        /// Guards etag only; the Favorites collection has its own lock.
        /// </summary>
        private readonly object syncObject = new object();
        /// <summary>
        /// Last non-blank ETag header seen on any service reply. SaveAsync compares it with the
        /// ETag stored in the cache.
        /// </summary>
        private string etag = string.Empty;
        private static string favoritesHostUrlBaseOverride = string.Empty;
        private System.Collections.ObjectModel.ObservableCollection<IFavoriteItem> favorites = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>();
        #endregion Fields
        /// <summary>
        /// One serializer is shared by every method and the static helpers. Process can raise its
        /// MaxJsonLength at runtime, and that change affects all later calls.
        /// </summary>
        private static readonly Lazy<JavaScriptSerializer> serializer = new Lazy<JavaScriptSerializer>(OnInitSerializer);
        private static JavaScriptSerializer OnInitSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
            // Every Serialize and Deserialize call in this class goes through this converter for
            // the types it supports.
            serializer.RegisterConverters(
                new System.Web.Script.Serialization.JavaScriptConverter[] { new FavoriteItemConverter() });
            return serializer;
        }
        private FavoritesHandlerV2()
        {
            // Lets WPF bindings read Favorites while other threads change it, as long as those
            // threads hold favsListLock.
            BindingOperations.EnableCollectionSynchronization(this.Favorites, favsListLock);
        }

        #region Properties
        /// <summary>
        /// Download of the published favorites, in flight or finished. LoadFromCache awaits it so
        /// that published items can be placed first.
        /// </summary>
        private Task<IList<IFavoriteItem>> GetPublishedFavoritesTask
        {
            get;
            set;
        }
        /// <summary>
        /// Task of the latest Get. BulkAdd and the next Get wait on it, bounded by GetTimeout, and
        /// ConsolidateWithLocalFavs awaits it.
        /// </summary>
        private Task<IEnumerable<IFavoriteItem>> GetFavsTask
        {
            get;
            set;
        }
        /// <summary>
        /// Task of the latest BulkAdd. Get waits on it, bounded by BulkAddTimeout, before it issues
        /// a new GET.
        /// </summary>
        private Task BulkAddTask
        {
            get;
            set;
        }

        /// <summary>
        /// Set by Initialize, which has already fetched everything, so the first Refresh after it
        /// only clears the flag.
        /// </summary>
        private bool UsePrefetchedData
        {
            get;
            set;
        }
        /// <summary>
        /// True from the start of Get until its continuation finishes, or until Get fails while
        /// starting the request.
        /// </summary>
        public bool IsLoading
        {
            get;
            private set;
        }
        public System.Collections.ObjectModel.ObservableCollection<IFavoriteItem> Favorites
        {
            get { return favorites; }
            private set { SetProperty(ref favorites, value); }
        }

        private IList<IFavoriteItem> PublishedFavorites
        {
            get { return _publishedFavorites; }
            set { SetProperty(ref _publishedFavorites, value); }
        }

        private static JavaScriptSerializer Serializer { get { return serializer.Value; } }
        /// <summary>
        /// Locked because Process callbacks write the ETag on request threads while SaveAsync reads
        /// it on a pool thread.
        /// </summary>
        private string ETag
        {
            get
            {
                lock (syncObject)
                {
                    return this.etag;
                }
            }
            set
            {
                lock (syncObject)
                {
                    this.etag = value;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Creates the handler on first access. No lock is taken, so the first access decides which
        /// instance is kept.
        /// </summary>
        public static IFavoritesHandler Instance
        {
            get
            {
                if (instance == null)
                    instance = new FavoritesHandlerV2();
                return instance;
            }
        }
        /// <summary>
        /// The order matters. ResetToDefault empties the tree and the ETag. The published download
        /// starts before LoadFromCache so that LoadFromCache can await it. The cached tree is shown
        /// at once, and the Get that follows reloads the tree when the server returns data.
        /// </summary>
        public void Initialize()
        {
            ResetToDefault();
            ResetRecentItems();
            GetPublishedFavoritesTask = GetPublishedFavoritesAsync();
            LoadFromCache();
            Get().ContinueWith((t) => ReloadFromCacheIfNeeded(t));            
            UsePrefetchedData = true;
        }

        /// <summary>
        /// Get has already written fresh server data to the cache before it completes, so
        /// LoadFromCache reads it back, falling back to t.Result when the top-level counts differ.
        /// A null result (failure, or a status other than 200 without data) keeps the tree already
        /// shown.
        /// </summary>
        private void ReloadFromCacheIfNeeded(Task<IEnumerable<IFavoriteItem>> t) {
            if (!t.IsCanceled && !t.IsFaulted && t.Result != null)
                LoadFromCache(t.Result);
            }

        /// <summary>
        /// Rejects a name that matches, case-insensitively after trimming, an item of the same type
        /// in the target folder. originalFavoriteId excludes the item being renamed. Example: with
        /// a bookmark "News" in the folder, a new bookmark " news " conflicts, but a new folder
        /// "News" does not. A root parentId checks top-level Favorites, and an unknown parent
        /// leaves folderChildren null, so the input passes.
        /// </summary>
        public bool ValidateInput(out string errorMessage, IFavoriteItem newOrModifiedFavorite, string parentId = null, string originalFavoriteId = null, DuplicateNameHandler dupNameHandler = null)
        {
            errorMessage = string.Empty;
            if (newOrModifiedFavorite == null)
                return false;

            IEnumerable<IFavoriteItem> folderChildren = null;
            if (IsRootFolder(parentId))
            {
                folderChildren = this.Favorites;
            }
            else
            {
                IFavoriteItem parent = null;
                IFavoriteItem foundFolder = this.Favorites.FindFavorite(parentId,out parent);
                if (foundFolder != null)
                    folderChildren = foundFolder.Children;
            }

            bool retVal = folderChildren == null || !folderChildren.Any(d => d.Type == newOrModifiedFavorite.Type && (originalFavoriteId == null || originalFavoriteId != d.Id)
                                                                          && string.Compare(newOrModifiedFavorite.Name?.Trim(), d.Name.Trim(), true) == 0);

            var newName = string.Empty;
            // On a conflict, the handler gets the names of same-type siblings and may return a
            // replacement. When it returns true, the item is renamed in place and accepted without
            // checking the new name again.
            if (!retVal && dupNameHandler?.Invoke(newOrModifiedFavorite, folderChildren.Where(f => f.Type == newOrModifiedFavorite.Type).Select(f => f.Name), out newName) == true)
            {
                newOrModifiedFavorite.Name = newName;
                retVal = true;
            }


            if (!retVal)
            {
                // The message depends on the item type: bookmarks get the duplicate-bookmark text
                // and everything else gets the duplicate-folder text.
                if (newOrModifiedFavorite.Type == FavoriteAssetType.Bookmark)
                    errorMessage = Resources.DuplicateBookmarkDescription;
                else
                    errorMessage = Resources.DuplicateFavoriteFolderName;
            }

            return retVal;
        }

        /// <summary>
        /// Sends one service request and returns a task that the reply callback completes with the
        /// reply deserialized as T. Errors thrown while setting up the request fault the task
        /// instead. CallerMemberName fills action with the caller's name, for example "Get", when
        /// the caller passes none, and that name is used for telemetry.
        /// </summary>
        private Task<T> Process<T>(string endpoint, string httpMethod, string payload = null, Dictionary<string, string> additionalHeaders = null, [CallerMemberName]string action = "")
            where T : new()
        {
            var retVal = new TaskCompletionSource<T>();
            // Set just before the request is sent; the callback subtracts it to get the request
            // duration in milliseconds.
            var startTime = DateTime.MinValue;

            // Builds and sends the request on a pool thread, so the caller gets the task back
            // without waiting for setup.
            Task.Run(() =>
            {
                try
                {
                    var reqState = new WebRequestState(new WebRequestDataReader((message, requestState) =>
                    {
                        // A reply not meant for the current user is acknowledged and dropped.
                        // Nothing is recorded and retVal is not completed on this path.
                        if (!requestState.IsIntendedForCurrentUser)
                            return true;

                        var key = string.Empty;
                        if (requestState.ResponseHeader != null)
                        {
                            // A non-blank ETag header replaces the shared ETag. response.Etag is
                            // read from the shared value, so a reply without the header carries
                            // the previous ETag.
                            var etag = requestState.ResponseHeader.Get("ETag");
                            if (!string.IsNullOrWhiteSpace(etag))
                            {
                                ETag = etag;
                            }
                            // The x-fav-key header is copied into response.EncryptionKey for
                            // replies derived from FavoriteResponseBase.
                            key = requestState.ResponseHeader.Get("x-fav-key");
                        }

                        var data = message.GetString();

                        //Bulk add returns entire fav list so active users need to increase limit.
                        if (!string.IsNullOrWhiteSpace(data) && FavoritesHandlerV2.Serializer.MaxJsonLength < data.Length)
                        {
                            FavoritesHandlerV2.Serializer.MaxJsonLength = data.Length;
                        }
                        var result = Serializer.SafeDeserializeOrNew<T>(data);

                        // Only replies derived from FavoriteResponseBase get the ETag, key and
                        // status code; other result types are returned exactly as deserialized.
                        var response = result as FavoriteResponseBase;
                        if (response != null)
                        {
                            response.Etag = ETag;
                            response.EncryptionKey = key;
                            response.ResponseStatusCode = requestState.StatusCode;
                        }

                        // The task is completed before the logging and telemetry below run, so
                        // continuations may start while this callback is still working.
                        retVal.TrySetResult(result);

                        // Logs only when the reply did not report success and the body was blank.
                        if (true != response?.Success && string.IsNullOrWhiteSpace(data))
                        {
                            logger.Error("Failed to parse favorites list: serverResponse is not NULL but GetString returned blank.");
                        }
                        // Elapsed time is measured from startTime, which was set just before the
                        // request went out.
                        TrackFavoritesEvent(action, (int)DateTime.Now.Subtract(startTime).TotalMilliseconds, message, requestState, response.Success);
                        return true;
                    }))
                    {
                        NeadsMainThread = false,
                        Method = httpMethod,
                        ContentType = "application/json; charset=UTF8"
                    };

                    if (additionalHeaders != null)
                    {
                        foreach (var kvp in additionalHeaders)
                        {
                            // Carries extra headers such as the If-None-Match header that Get
                            // sends from the cached ETag.
                            reqState.RequestHeaders.Add(kvp.Key, kvp.Value);
                        }
                    }

                    startTime = DateTime.Now;
                    // Picks the separator from whether the URL already has a query. Example:
                    // ".../move/17?destId=5" becomes ".../move/17?destId=5&app_id=client", and a
                    // URL without '?' gets "?app_id=client".
                    endpoint += endpoint.Contains("?") ? $"&{App_Id}" : $"?{App_Id}";
                    // Returns before the reply arrives; the reply comes back through the reader
                    // callback built above.
                    WebRequestor.Instance.RequestAsynchronous(endpoint, payload, reqState);

                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error processing favs request. URL: {0} Method:{1}", endpoint, httpMethod);
                    // The exception goes to the returned task, so callers see it when they read
                    // Result or await the task.
                    retVal.TrySetException(ex);
                }
            });
            return retVal.Task;
        }

        /// <summary>
        /// The first call after Initialize only clears UsePrefetchedData. Later calls download the
        /// published list again when it is missing or empty, then run Get and reload the tree from
        /// its result.
        /// </summary>
        public void Refresh()
        {
            if (!UsePrefetchedData)
            {
                if (this.PublishedFavorites == null || this.PublishedFavorites.IsEmpty())
                    this.GetPublishedFavoritesTask = GetPublishedFavoritesAsync();
                Get().ContinueWith((t) => ReloadFromCacheIfNeeded(t));
            }
            else
            {
                UsePrefetchedData = false;
            }
        }

        /// <summary>
        /// Builds the published favorites from a JSON array. It keeps entries whose locale equals
        /// the cobrand (defaulting to "en-us") or equals "all" in any case, and files each entry as
        /// a bookmark under folders named by its path, inside a temporary root folder. Only the
        /// root's children are returned.
        /// </summary>
        public static IList<IFavoriteItem> InitPublishedContent(string json)
        {
            string locale = UpdateHandler.Cobrand;
            if (string.IsNullOrWhiteSpace(locale))
                locale = "en-us";

            FavoriteItem newPublishedFavorites = new FavoriteItem()
            {
                Type = FavoriteAssetType.Folder,
                Name = Resources.FavoritePlaces
            };

            var array = JArray.Parse(json);
            // The cobrand match is case-sensitive while "all" is not. Example: with cobrand
            // "en-us", an entry marked "ALL" is kept and one marked "EN-US" is dropped.
            var filtered = array.Where(j => (string)j.SelectToken("$..locale") == locale || ((string)j.SelectToken("$..locale"))?.ToLower() == "all");
            foreach (var s in filtered)
            {
                // Each parse gives an entry a new GUID, so published ids differ from one load to
                // the next. CreatedByUser is false, which keeps these items out of SanitizeData
                // and SaveAsync output.
                var publishedFavorite = new FavoriteItem()
                {
                    CreatedByUser = false,
                    Name = (string)s.SelectToken("$..name"),
                    IconUrl = (string)s.SelectToken("$..iconUrl"),
                    Url = (string)s.SelectToken("$..favoriteUrl"),
                    Type = FavoriteAssetType.Bookmark,
                    Id = Guid.NewGuid().ToString()
                };
                if (publishedFavorite.Type == FavoriteAssetType.Bookmark)
                {
                    // A blank icon gets the default icon path. A relative icon is prefixed with
                    // IconAssetsBaseUrl, and an absolute URI is kept as it is.
                    if (string.IsNullOrWhiteSpace(publishedFavorite.IconUrl))
                    {
                        publishedFavorite.IconUrl = FavIconHandler.DefaultIconPath;
                    }
                    else if (!Uri.IsWellFormedUriString(publishedFavorite.IconUrl, UriKind.Absolute))
                    {
                        publishedFavorite.IconUrl = PrefsHandler.IconAssetsBaseUrl + publishedFavorite.IconUrl;
                    }
                }

                string path = (string)s.SelectToken("$..path");

                IFavoriteItem parent = null;
                IFavoriteItem exactMatch = null;
                // An entry whose path is "/" or blank goes directly under the root.
                if (path == "/" || string.IsNullOrWhiteSpace(path))
                {
                    exactMatch = newPublishedFavorites;
                }
                else
                {
                    // A leading '/' is added when missing, so "News/Local" becomes "/News/Local".
                    // It is looked up as the root's name followed by that path, with '/' as
                    // separator, and created with AddSubfolder when absent.
                    if (path[0] != '/')
                    {
                        path = "/" + path;
                    }
                    exactMatch = newPublishedFavorites.FindFolder(newPublishedFavorites.Name + path, out parent, out string unmatchedSegment, '/');
                    if (exactMatch == null)
                    {
                        exactMatch = newPublishedFavorites.AddSubfolder(path, '/', false);
                    }
                }
                if (exactMatch != null)
                {
                    // When the target folder has no Children collection, the entry is not added.
                    exactMatch.Children?.Add(publishedFavorite);
                }
            }

            return newPublishedFavorites.Children;
        }

        /// <summary>
        /// Any error from the download or the parse is logged, and the method then returns an empty
        /// list, so callers do not see an exception from these steps.
        /// </summary>
        public static async Task<IList<IFavoriteItem>> GetPublishedFavoritesAsync()
        {
            IList<IFavoriteItem> retVal = null;

            try
            {
                // The tick count makes every request URL different, so an HTTP cache on the way
                // cannot answer with an earlier copy.
                var foundPage = await HttpClientWrapper.Client.GetStringAsync(PublishedFavoritesURL + "?timestamp=" + DateTime.UtcNow.Ticks);
                retVal = InitPublishedContent(foundPage);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return retVal ?? new List<IFavoriteItem>();
        }

        /// <summary>
        /// Fetches the user's favorites. It first blocks the caller, up to the timeouts, on any
        /// unfinished Get or BulkAdd, then sends a GET that carries the cached ETag as
        /// If-None-Match. Only a successful reply with status 200 and data is saved to the cache
        /// and returned; every other outcome returns null. FavoritesListRefreshed is published
        /// whether the call succeeds or fails.
        /// </summary>
        public Task<IEnumerable<IFavoriteItem>> Get()
        {
            if (this.GetFavsTask != null && !this.GetFavsTask.IsCompleted)
                this.GetFavsTask.Wait(GetTimeout);
            if (this.BulkAddTask != null && !this.BulkAddTask.IsCompleted)
                this.BulkAddTask.Wait(BulkAddTimeout);

            var retVal = new TaskCompletionSource<IEnumerable<IFavoriteItem>>();
            // Stored before the request is sent, so the next Get or BulkAdd waits on this call.
            GetFavsTask = retVal.Task;

            Dictionary<string, string> additionalHeaders = null;
            // When the cache has an ETag, it is sent with the request so the server can compare it
            // with its current version.
            var favsCacheETag = FavoritesCache.GetEtag();
            if (!string.IsNullOrWhiteSpace(favsCacheETag))
            {
                additionalHeaders = new Dictionary<string, string> { { "If-None-Match", favsCacheETag } };
            }

            IsLoading = true;
            try
            {
                Process<GetFavoritesResponse>((favoritesHostUrlBase), "GET", additionalHeaders: additionalHeaders).ContinueWith(response =>
                {
                    try
                    {
                        // A successful reply with any status other than 200, or without Data,
                        // yields null, and callers then keep the tree they already show.
                        if (response.Result != null && response.Result.Success)
                        {
                            IEnumerable<IFavoriteItem> favsFromServer = null;

                            if (response.Result.ResponseStatusCode == System.Net.HttpStatusCode.OK && response.Result.Data != null)
                            {
                                favsFromServer = response.Result.Data;
                                //Cache Favorites data to the responseJson string and Etag value.
                                FavoritesCache.Save(response.Result.Etag, Serializer.Serialize(favsFromServer));

                            }

                            retVal.TrySetResult(favsFromServer);
                        }
                        else
                        {
                            retVal.TrySetResult(null);
                        }
                    }
                    catch (Exception ex)
                    {
                        retVal.TrySetException(ex);
                    }
                    finally
                    {
                        // Runs on every outcome, so IsLoading is reset and listeners are told to
                        // refresh even after an error.
                        IsLoading = false;
                        GlobalEventHandler.Instance.GetEvent<FavoritesListRefreshed>().Publish(null);
                    }
                });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting favs.");
                IsLoading = false;
                GlobalEventHandler.Instance.GetEvent<FavoritesListRefreshed>().Publish(null);
                retVal.TrySetException(ex);
            }
            return retVal.Task;
        }

        /// <summary>
        /// Uses OnNameConflicted, which shows a dialog, to resolve a duplicate name.
        /// </summary>
        public Task<ActionResult> Add(string parentId, FavoriteAssetType type, string name, string url, string parentIntialFolderName = null)
        {
            return Add(parentId, type, name, url, OnNameConflicted, parentIntialFolderName);
        }

        /// <summary>
        /// When newFolderName is given, the folder name is validated, the folder is created, and
        /// the bookmark is then added inside it, in two server calls one after the other. Success
        /// needs both calls to return an id. The private Add always sets errorMessage to empty, so
        /// after a server call Message is empty, and failures show up through the
        /// FavoritesActionError event it publishes.
        /// </summary>
        public async Task<ActionResult> Add(string parentId, FavoriteAssetType type, string name, string url, DuplicateNameHandler nameConflictHandler, string newFolderName = null)
        {
            var retVal = new ActionResult();

            var errorMessage = String.Empty;
            IFavoriteItem newOrModified = CreateNewFavoriteItem();

            if (!string.IsNullOrWhiteSpace(newFolderName))
            {
                newOrModified.Type = FavoriteAssetType.Folder;
                newOrModified.Name = newFolderName;
            }
            else
            {
                newOrModified.Type = type;
                newOrModified.Name = name;
                newOrModified.Url = url;
            }

            // Validation can rename newOrModified through the handler, which is why
            // newOrModified.Name is sent rather than name.
            if (ValidateInput(out errorMessage, newOrModified, parentId, null, nameConflictHandler))
            {
                if (!string.IsNullOrWhiteSpace(newFolderName))
                {
                    

                    // The private Add returns a Task and sets its out value before returning, so
                    // it can be awaited here even though this method is async.
                    var newFolder = await Add(parentId, FavoriteAssetType.Folder, newOrModified.Name, null, nameConflictHandler, out errorMessage);
                    if (!string.IsNullOrWhiteSpace(newFolder))
                    {
                        // The bookmark keeps its original name and goes into the folder id
                        // returned by the server; this name is not validated.
                        retVal.Success = !string.IsNullOrWhiteSpace(await Add(newFolder, type, name, url, nameConflictHandler, out errorMessage));
                    }
                    retVal.Message = errorMessage;
                }
                else
                {
                    retVal.Success = !string.IsNullOrWhiteSpace(await Add(parentId, type, newOrModified.Name, url, nameConflictHandler, out errorMessage));
                    retVal.Message = errorMessage;
                }

                
            }
            else
            {
                retVal.Message = errorMessage;
            }
            return retVal;
        }

        /// <summary>
        /// Posts a new item. On success it completes with the server id, builds a local item,
        /// inserts it into the tree on the UI thread and publishes FavoriteAdded. On failure it
        /// completes with an empty string, publishes an error message and logs only whether a name
        /// and a url were present, not their values.
        /// </summary>
        private Task<string> Add(string parentId, FavoriteAssetType type, string name, string url, DuplicateNameHandler nameConflictHandler, out string errorMessage)
        {
            var retVal = new TaskCompletionSource<string>();
            errorMessage = String.Empty;

            // The service expects an empty parent_id for the root, so "0" and blank ids are both
            // sent as empty.
            if (IsRootFolder(parentId))
                parentId = string.Empty;

            // A folder never sends a URL, whatever the caller passed.
            if (type == FavoriteAssetType.Folder)
                url = null;

            AddFavoriteRequest<string, string, string, string> requestData = new AddFavoriteRequest<string, string, string, string>(FavoriteItem.ConvertTypeEnumToString(type), name, url, parentId);

            Process<AddFavoriteResponse>(favoritesHostUrlBase, "POST", Serializer.Serialize(requestData), action: "Add").ContinueWith((response) =>
            {
                if (response.Result != null && response.Result.Success)
                {
                    // The id is handed back before the local tree changes, so an awaiting caller
                    // may continue before the item appears in Favorites.
                    retVal.TrySetResult(response.Result.Id);

                    var newFavoriteItem = new FavoriteItem()
                    {
                        Id = response.Result.Id,
                        Name = name,
                        Type = type,
                        Url = requestData.url
                    };

                    // A numeric ETag becomes the item's Updated_at. Otherwise the current time,
                    // converted by DateUtil.ToJavaTime, is used.
                    if (!string.IsNullOrWhiteSpace(response.Result.Etag) && long.TryParse(response.Result.Etag, out long etag))
                    {
                        newFavoriteItem.Updated_at = etag;
                    }
                    else
                    {
                        newFavoriteItem.Updated_at = DateUtil.ToJavaTime(DateTime.Now);
                    }

                    var newFavorite = new Events.FavoriteAddedEventArgs()
                    {
                        ParentId = parentId,
                        Item = newFavoriteItem
                    };

                    ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                    {
                        // parentId has already been normalized for the root. A parent that cannot
                        // be found puts the new item at the top level.
                        if (IsRootFolder(parentId))
                        {
                            this.Favorites.Add(newFavoriteItem);
                        }
                        else
                        {
                            IFavoriteItem parent = null;
                            IFavoriteItem foundFolder = this.Favorites.FindFavorite(parentId, out parent);
                            if (foundFolder != null)
                            {
                                // The Children collection is created on first use, so folders
                                // without children can hold null there.
                                if (foundFolder.Children == null)
                                    foundFolder.Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>();
                                foundFolder.Children.Add(newFavoriteItem);
                            }
                            else
                            {
                                this.Favorites.Add(newFavoriteItem);
                            }
                        }
                        // A newly created folder is shown expanded.
                        if (newFavoriteItem.Type == FavoriteAssetType.Folder)
                            newFavoriteItem.IsExpanded = true;
                    }, true);

                    GlobalEventHandler.Instance.GetEvent<Events.FavoriteAdded>().Publish(newFavorite);
                }
                else
                {
                    retVal.TrySetResult(string.Empty);
                    GlobalEventHandler.Instance.GetEvent<FavoritesActionError>().Publish(Resources.FavoritesAddErrorMessage);
                    logger.Error("Error adding fav. Type: {0}. Has Name: {1}. Has Url: {2}. ParentId: {3}", requestData.type, !string.IsNullOrWhiteSpace(requestData.name), !string.IsNullOrWhiteSpace(requestData.url), requestData.parent_id);
                }

            });

            return retVal.Task;
        }

        /// <summary>
        /// Null, empty, whitespace and "0" all mean the root. Example: "0" and " " return true,
        /// "12" returns false.
        /// </summary>
        private static bool IsRootFolder(string id)
        {
            return string.IsNullOrWhiteSpace(id) || id == "0";
        }

        /// <summary>
        /// Prepares favorites for upload. It keeps top-level items that are user-created and have
        /// Updated_at, and works on a JSON deep copy so the caller's tree is unchanged. It gives
        /// blank-named bookmarks their trimmed URL, gives blank-named populated folders unique
        /// "Unnamed N" names, and drops invalid children. Null input returns an empty array.
        /// </summary>
        public IEnumerable<IFavoriteItem> SanitizeData(IEnumerable<IFavoriteItem> favs)
        {
            IEnumerable<IFavoriteItem> sanitizedFavs = null;
            if (favs != null)
            {
                // The filter applies only to top-level items; nested children are not filtered by
                // CreatedByUser or Updated_at.
                favs = favs.Where(f => f.CreatedByUser && f.Updated_at.HasValue);
                // The counter is shared by all folders and skips taken names. Example: if "Unnamed
                // 1" already exists, two blank folders become "Unnamed 2" and "Unnamed 3".
                var unnamedCounter = 1;

                #region Debug Timing
                Stopwatch watch = null;
                // The timing is measured and logged only when the debug-menu preference is on.
                var isDebugOn = Models.PrefCache.Instance.GetPref<bool>("TestConfig.ShowDebugMenu", false, true);
                if (isDebugOn)
                    watch = Stopwatch.StartNew();
                #endregion

                //Deep copy to not modify the sender's structure.
                sanitizedFavs = FavoritesHandlerV2.Serializer.SafeDeserialize<IEnumerable<IFavoriteItem>>(FavoritesHandlerV2.Serializer.Serialize(favs));

                //Replace invalid names.
                foreach (var f in sanitizedFavs.SelectManyNested(f => f.Children).Where(f => f.IsBookmarkWithBlankName))
                {
                    // A bookmark with a blank name gets its URL, trimmed, as its name.
                    f.Name = f.Url.Trim();
                }
                // The folders are listed before renaming starts. Each candidate name is checked
                // against the whole tree with NormalizedEquals, and the number goes up until a
                // free name is found.
                foreach (var f in sanitizedFavs.SelectManyNested(f => f.Children).Where(f => f.IsPopulatedFolderWithBlankName).ToList())
                {
                    string suggestedName = string.Format("{0} {1}", Resources.Unnamed, unnamedCounter++);
                    while (sanitizedFavs.SelectManyNested(f => f.Children).Any(f => suggestedName.NormalizedEquals(f.Name)))
                    {
                        suggestedName = string.Format("{0} {1}", Resources.Unnamed, unnamedCounter++);
                    }
                    f.Name = suggestedName;
                }

                //Exclude invalid children.
                foreach (var d in sanitizedFavs.SelectManyNested(f => f.Children).Where(f => f.Children != null && f.Children.Any(b => b.IsInvalid)))
                {
                    // Replaces the children with a new collection of valid items only. Invalid
                    // top-level items are not removed by this step.
                    d.Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>(d.Children.Where(f => !f.IsInvalid));
                }

                if (isDebugOn && watch != null)
                {
                    watch.Stop();
                    // The count logged is taken from the unsanitized input, not from the copy.
                    logger.Warn("favs sanitization of {0} items took {1}ms", favs.SelectManyNested(f => f.Children).Count(), watch.ElapsedMilliseconds);
                }
            }

            return sanitizedFavs ?? new IFavoriteItem[0];
        }

        /// <summary>
        /// Waits, up to GetTimeout, for an unfinished Get. It then sanitizes the set and posts it
        /// to the deepmerge endpoint. When the reply has status 200 and data, the result is cached
        /// and the tree is reloaded from it. The task yields true whenever the service reports
        /// success, even if the tree is not reloaded, and false on failure or exception. With a
        /// null dataSet no request is sent.
        /// </summary>
        public Task<bool> BulkAdd(IEnumerable<IFavoriteItem> dataSet, bool replace)
        {
            if (this.GetFavsTask != null && !this.GetFavsTask.IsCompleted)
                this.GetFavsTask.Wait(GetTimeout);

            var retVal = new TaskCompletionSource<bool>();
            BulkAddTask = retVal.Task;

            if (dataSet != null)
            {
                dataSet = SanitizeData(dataSet);
                var bulkData = new BulkFavoritesRequest<IEnumerable<IFavoriteItem>>(dataSet);
                // Example: replace false gives
                // ".../deepmerge?replace=False&allowMultipleDeepMerge=TRUE", because bool.ToString
                // returns "False".
                string methodPath = $"{favoritesHostUrlBase}/deepmerge?replace={replace}{"&allowMultipleDeepMerge=TRUE"}";

                Process<BulkAddFavoriteResponse>(methodPath, "POST", Serializer.Serialize(bulkData), action: "BulkAdd").ContinueWith((response) =>
                {
                    var success = false;
                    try
                    {
                        success = response.Result != null && response.Result.Success;
                        if (success)
                        {
                            IEnumerable<IFavoriteItem> favsFromServer = null;

                            if (response.Result.ResponseStatusCode == System.Net.HttpStatusCode.OK && response.Result.Data != null)
                            {
                                favsFromServer = response.Result.Data;

                                //Cache Favorites data to the responseJson string and Etag value.
                                FavoritesCache.Save(response.Result.Etag, Serializer.Serialize(favsFromServer));
                                // Rebuilds Favorites from the merged list the server returned,
                                // which it has just written to the cache.
                                LoadFromCache(favsFromServer);

                            }
                        }
                        else
                        {
                            string error = "Unknown Error";
                            if(response.Result != null && !string.IsNullOrWhiteSpace(response.Result.Error))
                            {
                                error = response.Result.Error;
                            }
                            logger.Error("Bulk add favorites failed: " + error);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error while bulk adding favs.");
                    }
                    finally
                    {
                        // Runs on every outcome, so awaiting callers always get a value once the
                        // continuation runs.
                        retVal.TrySetResult(success);
                    }

                });
            }

            return retVal.Task;
        }

        /// <summary>
        /// Returns the children of the destination folder, or the top-level Favorites for the root.
        /// It gives a found folder an empty Children collection when it has none, and returns null
        /// when the folder is not found.
        /// </summary>
        private IEnumerable<IFavoriteItem> GetSiblings(string folderId)
        {
            IEnumerable<IFavoriteItem> siblingItems = null;
            if (IsRootFolder(folderId))
            {
                siblingItems = this.Favorites;
            }
            else
            {
                IFavoriteItem parent = null;
                var newParent = this.Favorites.FindFavorite(folderId, out parent);
                if (newParent != null)
                {
                    if (newParent.Children == null)
                        newParent.Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>();
                    siblingItems = newParent.Children;
                }
            }
            return siblingItems;
        }

        /// <summary>
        /// Shows the modal FavoriteNameConflict dialog with the names to avoid. It returns true
        /// with the dialog's NewName when the user confirms, and false with an empty name
        /// otherwise. ShowDialog needs a thread that can show WPF windows.
        /// </summary>
        public static bool OnNameConflicted(IFavoriteItem favoriteItem, IEnumerable<string> invalidNames, out string newName)
        {
            var retVal = false;
            newName = string.Empty;

            var dlgNameConflict = new FavoriteNameConflict(favoriteItem.Name, invalidNames);
            if (dlgNameConflict.ShowDialog() == true)
            {
                newName = dlgNameConflict.NewName;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Moves items into a folder. Items already there are dropped, folders cannot go into
        /// themselves or their descendants, and name collisions go to the handler. Renamed items
        /// are moved as copies that carry the new name. The requests run one at a time on a pool
        /// thread, and the tree is patched after each success. Success is true only if every
        /// request succeeded; items moved before a failure stay moved.
        /// </summary>
        public Task<ActionResult> Move(string destinationId, DuplicateNameHandler nameConflictHandler, IEnumerable<IFavoriteItem> items)
        {
            var retVal = new TaskCompletionSource<ActionResult>();

            var canMove = true;
            var siblingItems = GetSiblings(destinationId);
            IList<IFavoriteItem> assetsToMove = null;
            var result = new ActionResult()
            {
                Success = false,
                Message = string.Empty, //Only Move method can drive returned message
            };

            if (items != null && items.Any())
            {
                if (siblingItems != null)
                {
                    // Except uses the items' equality, so an item already among the destination's
                    // children is not moved again.
                    assetsToMove = items.Except(siblingItems).ToList();//No need to move item if it is in same folder destination
                }
                else
                {
                    assetsToMove = new List<IFavoriteItem>();
                }

                if (destinationId == null)
                    destinationId = string.Empty;

                if (nameConflictHandler == null)
                    nameConflictHandler = new DuplicateNameHandler(OnNameConflicted);

                foreach (var item in assetsToMove)
                {
                    if (item != null)
                    {
                        if (item.Type == FavoriteAssetType.Folder)
                        {
                            // Blocks a folder going into itself or into any folder nested under
                            // it. Example: moving folder A, which contains B, into B finds B's id
                            // among A's descendants, sets the message and stops checking at that
                            // first folder.
                            canMove = destinationId != item.Id && !item.Children.SelectManyNested(f => f.Children).Any(d => d.Id == destinationId);
                            if (!canMove)
                            {
                                result.Message = Resources.ThatItemCannotBeMovedThere;
                                break;
                            }
                        }
                    }
                }

                List<IFavoriteItem> renamedAssets = new List<IFavoriteItem>();

                //Special handling of non-folder collisions on current destination folder.
                if (canMove && siblingItems != null)
                {
                    // Trimmed names of all items being moved, passed to the handler as names to
                    // avoid. Each accepted new name is added to the list.
                    var usedNames = assetsToMove.Select(f => f.Name.Trim()).ToList();
                    var processedIdentifierList = new List<IFavoriteItem>();

                    int i = 0;
                    foreach (var item in assetsToMove)
                    {
                        // A collision is an exact, case-sensitive name match with a destination
                        // sibling or with an earlier item in the same batch. Example: two
                        // bookmarks both named "A" moved into a folder without an "A": the first
                        // passes and the second collides with it.
                        if (siblingItems.Any(f => f.Name.Equals(item.Name)) || assetsToMove.Take(i).Any(f => f.Name.Equals(item.Name)))   //Ensures that we check for naming collision within the siblingItems array, as well as in the assetsToMove.
                        {
                            string newName;
                            // There are three outcomes. A non-blank new name queues a renamed
                            // copy; a blank name or a declined dialog skips the item. In every
                            // case the original is taken out of assetsToMove.
                            if (nameConflictHandler != null && nameConflictHandler(item, usedNames, out newName))
                            {
                                if (!string.IsNullOrWhiteSpace(newName))
                                {
                                    var newFavorite = CreateNewFavoriteItem();
                                    // The copy's Id is later used for the move request and the
                                    // tree lookup, so the copy has to carry the original's Id.
                                    newFavorite.ShallowCopyProperties(item);
                                    newFavorite.Name = newName;
                                    renamedAssets.Add(newFavorite);
                                    usedNames.Add(newName);
                                    processedIdentifierList.Add(item);
                                }
                                else
                                {
                                    processedIdentifierList.Add(item);
                                }
                            }
                            else
                            {
                                processedIdentifierList.Add(item);
                            }
                        }
                        i++;
                    }
                    //this will remove skipped names from actual list, so we only move truly valid ones.
                    foreach (var d in processedIdentifierList)
                    {
                        assetsToMove.Remove(d);
                    }
                }

                if (canMove)
                {
                    // The requests are awaited one after another, so the server sees the moves in
                    // list order. newParent is carried from one move to the next to avoid looking
                    // up the destination again.
                    Task.Run(async () =>
                   {
                       IFavoriteItem newParent = null;

                       var success = true;
                       foreach (var toMove in assetsToMove)
                       {
                           var moveReqSuccess = await Move(toMove, false, destinationId);
                           success = success && moveReqSuccess;

                           if (moveReqSuccess) //Don't remove from original list if move failed.
                               newParent = RefreshFavoritesListAfterMove(destinationId, newParent, toMove);
                       }


                       foreach (var toMove in renamedAssets)
                       {
                           // Sending with modified true puts the new name and url in the move
                           // request body.
                           var moveReqSuccess = await Move(toMove, true, destinationId);
                           success = success && moveReqSuccess;

                           if (moveReqSuccess)
                           {
                               //Update UI so that new renamed name is shown after move.
                               IFavoriteItem parent = null;
                               // Renames the item already in the tree, then moves it, and tells
                               // listeners about the new name.
                               var original = this.Favorites.FindFavorite(toMove.Id, out parent);
                               original.Name = toMove.Name;
                               original.Url = toMove.Url;
                               newParent = RefreshFavoritesListAfterMove(destinationId, newParent, toMove);
                               PublishFavoriteModified(toMove.Id, toMove.Name, toMove.Url);
                           }
                       }

                       // Any single failure sets the shared error message; the moves that
                       // succeeded are not undone.
                       result.Success = success;
                       if (!success)
                           result.Message = Resources.FavoritesMoveErrorMessage;

                       retVal.TrySetResult(result);

                   });
                }
                else
                {
                    retVal.TrySetResult(result);
                }
            }
            else
            {
                // nothing to move, so this is considered a success.
                result.Success = true;
                retVal.TrySetResult(result);
            }

            return retVal.Task;
        }

        /// <summary>
        /// Removes the item from its current parent, or from the top level, and adds it to the
        /// destination, all through the UI thread. It returns the destination folder so the caller
        /// can pass it back on the next move.
        /// </summary>
        private IFavoriteItem RefreshFavoritesListAfterMove(string destinationId, IFavoriteItem newParent, IFavoriteItem item)
        {
            IFavoriteItem parent = null;
            this.Favorites.FindFavorite(item.Id, out parent);
            if (parent != null)
            {
                if (parent.Children != null)
                    ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                    {
                        parent.Children.Remove(item);
                    }, true);
            }
            else if (this.Favorites.Any(f => f.Id == item.Id))
            {
                ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                {
                    this.Favorites.Remove(item);
                }, true);
            }

            if (IsRootFolder(destinationId))
            {
                ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                {
                    this.Favorites.Add(item);
                }, true);
            }
            else
            {
                // The destination is looked up again only when the cached folder is missing or is
                // a different folder.
                if (newParent == null || newParent.Id != destinationId)
                {
                    newParent = this.Favorites.FindFavorite(destinationId, out parent);
                }

                // When the destination cannot be found, or has no Children collection, the item is
                // only removed from its old place.
                if (newParent != null)
                {
                    if (newParent.Children != null)
                        ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                    {
                        newParent.Children.Add(item);
                    }, true);
                }
            }


            return newParent;
        }

        /// <summary>
        /// Sends PUT to the move endpoint, for example ".../move/17?destId=" for the root. A body
        /// with name and url is sent only when modified is true. When the server answers with a
        /// different name, the item takes it. A null item or blank id completes with false without
        /// a request.
        /// </summary>
        private Task<bool> Move(IFavoriteItem item, bool modified, string destinationId)
        {
            var retVal = new TaskCompletionSource<bool>();
            if (item != null && !string.IsNullOrWhiteSpace(item.Id))
            {
                if (IsRootFolder(destinationId))
                    destinationId = string.Empty;

                string requestData = null;
                if (modified)
                {
                    var update = new UpdateMoveFavRequest<string, string>(item.Name, item.Url);
                    requestData = Serializer.Serialize(update);
                }

                string methodPath = $"{favoritesHostUrlBase}/move/{item.Id}?destId={destinationId}";

                Process<MoveFavoriteResponse>(methodPath, "PUT", requestData, action: "Move").ContinueWith((response) =>
                {
                    var success = response.Result != null && response.Result.Success;
                    if (success && !string.IsNullOrWhiteSpace(response.Result.Name) && response.Result.Name != item.Name)
                    {
                        item.Name = response.Result.Name;
                    }
                    retVal.TrySetResult(success);
                });
            }
            else
            {
                retVal.TrySetResult(false);
            }

            return retVal.Task;
        }

        /// <summary>
        /// Renames an item, changes its url, or both. A root id or an unknown id cancels the task,
        /// so awaiting it throws TaskCanceledException. The new values are validated against the
        /// item's siblings, excluding the item itself. On success the tree is patched on the UI
        /// thread and FavoriteModified is published.
        /// </summary>
        public Task<ActionResult> Update(string id, string name = null, string url = null)
        {
            var retVal = new TaskCompletionSource<ActionResult>();
            var result = new ActionResult() { Success = false };
            if (!IsRootFolder(id))
            {
                IFavoriteItem parent;

                IFavoriteItem toModify = this.Favorites.FindFavorite(id, out parent);
                if (toModify != null)
                {
                    var newOrModifiedFavoriteItem = CreateNewFavoriteItem();
                    newOrModifiedFavoriteItem.Name = name;
                    newOrModifiedFavoriteItem.Id = id;
                    newOrModifiedFavoriteItem.Url = url;
                    newOrModifiedFavoriteItem.Type = toModify.Type;

                    // A top-level item has no parent, so a null parentId makes ValidateInput check
                    // the root list.
                    var parentId = parent?.Id;
                    if (ValidateInput(out var message, newOrModifiedFavoriteItem, parentId, id))
                    {
                        string methodPath = $"{favoritesHostUrlBase}/{id}";

                        object requestDataObject;

                        // A null url selects the body that carries only the name, so the url on
                        // the server is not sent.
                        if (url != null)
                        {
                            requestDataObject = new UpdateMoveFavRequest<string, string>(name, url);
                        }
                        else
                        {
                            requestDataObject = new UpdateFavRequest<string>(name);
                        }
                        Process<UpdateFavoriteResponse>(methodPath, "PUT", Serializer.Serialize(requestDataObject), action: "Update").ContinueWith((t) =>
                        {
                            if (t.Result != null && t.Result.Success)
                            {
                                IFavoriteItem updatedParent;
                                // The item is looked up again after the reply, because the tree
                                // may have changed while the request was in flight.
                                IFavoriteItem updated = this.Favorites.FindFavorite(id, out updatedParent);
                                ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                                {
                                    if (updated != null)
                                    {
                                        if (name != null)
                                            updated.Name = name;
                                        if (url != null)
                                            updated.Url = url;
                                    }
                                }, false);
                                // When only one value was changed, the other is taken from the
                                // item in the tree.
                                PublishFavoriteModified(id, name ?? updated?.Name, url ?? updated?.Url);

                                result.Success = true;
                            }
                            else
                            {
                                result.Success = false;
                                result.Message = Resources.FavoritesUpdateErrorMessage;
                            }
                            retVal.TrySetResult(result);
                        });

                    }
                    else
                    {
                        result.Message = message;
                        retVal.TrySetResult(result);
                    }
                }
                else
                {
                    retVal.TrySetCanceled();
                }
            }
            else
            {
                retVal.TrySetCanceled();
            }

            return retVal.Task;
        }

        /// <summary>
        /// Tells listeners (quick find) the new name and url of a favorite.
        /// </summary>
        private static void PublishFavoriteModified(string id, string name, string url)
        {
            // FavoriteAsset takes an int id, so non-numeric ids, such as the GUIDs of published
            // items, are sent as null.
            GlobalEventHandler.Instance.GetEvent<FavoriteModified>().Publish(
                new FavoriteAsset(url, name) { Id = int.TryParse(id, out int assetId) ? assetId : (int?)null });
        }

        /// <summary>
        /// Deletes the ids one at a time, skipping blank ones. On a failed reply it publishes an
        /// error and clears the local item's MarkedForDelete flag. An exception for one id is
        /// logged and the loop goes on. The method always returns true.
        /// </summary>
        public async Task<bool> Delete(IEnumerable<string> ids)
        {
            if (ids != null)
            {
                foreach (var id in ids.Where(i => !string.IsNullOrWhiteSpace(i)).ToList())
                {
                    try
                    {
                        string methodPath = $"{favoritesHostUrlBase}/{id}";

                        var deleteResponse = await Process<DeleteFavoriteResponse>(methodPath, "DELETE", action: "Delete");

                        // Found before the UI step so that both branches below work on the same
                        // item and parent.
                        var toDelete = this.Favorites.FindFavorite(id, out var parent);

                        if (deleteResponse == null || !deleteResponse.Success)
                        {
                            GlobalEventHandler.Instance.GetEvent<FavoritesActionError>().Publish(Resources.FavoritesDeleteErrorMessage);
                        }

                        ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                        {
                            if (deleteResponse != null && deleteResponse.Success)
                            {
                                // An item with a parent is removed from that parent's children;
                                // otherwise it is removed from the top level when present there.
                                if (parent != null)
                                    parent.Children.Remove(toDelete);
                                else if (this.Favorites.Any(d => d.Id == id))
                                    this.Favorites.Remove(toDelete);
                            }
                            else
                            {
                                if (toDelete != null)
                                    toDelete.MarkedForDelete = false;
                            }
                        }, true);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error while deleting favorite " + id);
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Clears the tree, the ETag and the tracked tasks under the list lock.
        /// </summary>
        public void ResetToDefault()
        {
            lock (favsListLock)
            {
                this.Favorites.Clear();

                // Cleared in place. This is the same list the finished published task returned, so
                // the next Refresh finds it empty and downloads it again.
                PublishedFavorites?.Clear();

                ETag = string.Empty;

                // Dropping the tasks means the next Get or BulkAdd does not wait on earlier
                // requests.
                GetFavsTask = null;
                BulkAddTask = null;
            }
        }

        /// <summary>
        /// Saves the expanded folders in the database; LoadFromCache reads OpenFavoriteFolder.All
        /// to expand them again.
        /// </summary>
        public void SaveExpandedState(string id, bool isExpanded)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                if (isExpanded)
                    Models.Favorites.OpenFavoriteFolder.AddToDB(id);
                else
                    Models.Favorites.OpenFavoriteFolder.DeleteFromDB(id);
            }
        }

        #region Telemetry

        /// <summary>
        /// The event name depends on success. It sends the status code (or "none"), the action
        /// name, and whether the reply body was non-blank.
        /// </summary>
        private void TrackFavoritesEvent(string action, int msecs, StreamOrString message, WebRequestState request, bool success)
        {
            var eventName = success ? "FavsV2RequestSuccess" : "FavsV2RequestFail";
            Metrics.Instance.TrackDiagnostic(eventName, new Dictionary<string, string>()
            {
                { "c_str1", request != null ? request.StatusCode.ToString() : "none" },
                { "c_str2",  action },
                { "c_str3",  message == null || string.IsNullOrWhiteSpace(message.GetString()) ? "false" : "true" },
            });
        }
        #endregion

        public IFavoriteItem CreateNewFavoriteItem()
        {
            return new QuavaVex.Models.Favorites.V2.FavoriteItem();
        }

        /// <summary>
        /// Returns at once when the "FavoritesImportedVersion" preference is 0. Otherwise it waits
        /// for a Get, builds a tree from the unsaved imported rows, and bulk-adds its top-level
        /// children without replacing the server list. It commits the database changes, sets
        /// ImportedFavoritesUploaded once no unsaved rows remain, and reloads the tree. When no
        /// unsaved rows are found it sets the flag straight away.
        /// </summary>
        public async void ConsolidateWithLocalFavs()
        {
            if (Models.PrefCache.Instance.GetPref<long>("FavoritesImportedVersion", 0, false) == 0)
                return;
            if (this.GetFavsTask == null)
                await this.Get();
            else
                await this.GetFavsTask;

            using (var userContext = Models.Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true))
            {
                var favorites = Models.Database.Instance.GetTable<FavoriteFolder>(userContext);
                var expectedRootFolderName = string.Empty;
                
                //Get the root favorite folder name from legacy import folder data.
                //The root local folder can't be validated against current cobrand name as it will likely fail due to
                //the language translation of the folder name upon import.
                if (favorites != null)
                {
                    // Folder paths use '\n' between levels, so the first name without '\n' is
                    // taken as the root. Example: of "Favorites" and "Favorites\nNews",
                    // "Favorites" is chosen.
                    expectedRootFolderName = favorites.Select(f => f.Name).AsEnumerable().Where(n => !(n?.Contains('\n') ?? false)).FirstOrDefault();
                }

                if (string.IsNullOrWhiteSpace(expectedRootFolderName))
                {
                    expectedRootFolderName = Resources.FavoritePlaces;
                }
                var unsavedFavs = Models.Favorites.FavoriteCacheRow.GetUnsavedFavorites(null, userContext).OrderBy(f => f.FavoriteIndex).AsEnumerable();
                if (unsavedFavs.Any())
                {
                    logger.Warn("Found {0} unsaved imported favs.", unsavedFavs.Count());
                    var hasUnsavedDBChanges = false;
                    var myFavs = ExtractUnsavedFavorites(unsavedFavs, expectedRootFolderName, userContext, true, out hasUnsavedDBChanges);
                    var didBulkAdd = await this.BulkAdd(myFavs.Children, replace: false);
                    // Commits only after a successful upload, so OnServer flags are not saved for
                    // favorites that never reached the server.
                    if (didBulkAdd && hasUnsavedDBChanges)
                    {
                        Database.Instance.Submit(userContext, isShuttingDown: false, wait: false);
                    }

                    // Queries the database again to see whether any imported row is still unsaved.
                    if (!FavoriteCacheRow.GetUnsavedFavorites(null, userContext).Any())
                    {
                        PrefsHandler.ImportedFavoritesUploaded = true;
                    }

                    LoadFromCache();
                }
                else
                {
                    logger.Error("Found 0 unsaved imported favs. Turning OFF auto-upload.");
                    PrefsHandler.ImportedFavoritesUploaded = true;
                }
            }
        }

        /// <summary>
        /// Generates concatenated Favorite Item from Favorite collection
        /// </summary>
        /// <param name="unsavedFavs">The unsaved imported favorites records.</param>
        /// <param name="expectedRootFolderName">Name of the expected root folder.</param>
        /// <param name="userContext">The user context for database updates of existing records.</param>
        /// <param name="saveChanges">Commit the user database changes.</param>
        private static IFavoriteItem ExtractUnsavedFavorites(IEnumerable<FavoriteCacheRow> unsavedFavs, string expectedRootFolderName, Models.Database.UserDbContext userContext, bool saveChanges, out bool hasUnsavedDBChanges)
        {
            // Maps a folder path to the names already placed in it, so that rows handled during an
            // earlier sweep are skipped by the outer loop.
            Dictionary<string, List<string>> existingNames = new Dictionary<string, List<string>>();

            hasUnsavedDBChanges = false;
            // Root folder with id "0", which IsRootFolder treats as the root; only its children
            // are uploaded or returned.
            IFavoriteItem myFavs = new FavoriteItem()
            {
                Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>(),
                Type = FavoriteAssetType.Folder,
                Name = expectedRootFolderName,
                Id = "0"
            };

            if (unsavedFavs != null)
            {
                //unsavedFavs are ordered by favorite index.
                foreach (var toSave in unsavedFavs)
                {
                    //Verify that we're not looking at the same folder structure again and again for a folder with the same name in different paths.
                    if (existingNames.ContainsKey(toSave.Folder) && existingNames[toSave.Folder] != null && existingNames[toSave.Folder].Any(p => p.NormalizedEquals(toSave.Name)))
                        continue;

                    if (toSave.IsInvalid)
                    {
                        // Marking the row OnServer keeps it out of later imports, even though it
                        // is never uploaded.
                        toSave.OnServer = true; //force import to skip invalid records.
                        logger.Warn("This fav has blank name and url. Skip import. Fav Index {0}", toSave.FavoriteIndex);
                        continue;
                    }
                    else
                    {
                        if (toSave.HasUrlButBlankName)
                        {
                            logger.Warn("Replacing invalid fav name with url. Fav Index {0}", toSave.FavoriteIndex);
                            // A row with a URL but a blank name takes its trimmed URL as its name.
                            toSave.Name = toSave.Url.Trim();
                        }
                    }

                    IList<IFavoriteItem> usedTopLevelNames = new List<IFavoriteItem>();
                    IEnumerable<IFavoriteItem> usedLeafNames = null;
                    IFavoriteItem grandParent;
                    bool hasNestedFolders = false;
                    IFavoriteItem suffixParent = null;

                    // A row in the root folder (matched by normalized name) or with a blank folder
                    // is added directly to the root. The sweep below then sees it again, finds it
                    // among usedLeafNames, and only marks it OnServer, so it is not added twice.
                    if (expectedRootFolderName.NormalizedEquals(toSave.Folder) || (string.IsNullOrWhiteSpace(toSave.Folder)))
                    {
                        myFavs.Children.Add(new FavoriteItem(toSave.Url, toSave.Name, FavoriteAssetType.Bookmark)
                        {
                            Updated_at = toSave.Timestamp
                        });
                        usedLeafNames = myFavs.Children;
                        usedTopLevelNames = myFavs.Children;
                    }
                    else
                    {
                        string unmatchedSegment;
                        // Looks the path up with '\n' as separator. On a miss, the path passed to
                        // AddSubfolder is toSave.Folder with unmatchedSegment removed, or the
                        // whole path when unmatchedSegment is blank.
                        var match = myFavs.FindFolder(toSave.Folder, out grandParent, out unmatchedSegment, '\n');
                        if (match == null)
                        {
                            string subFolder;
                            if (!string.IsNullOrWhiteSpace(unmatchedSegment))
                                subFolder = toSave.Folder.Replace(unmatchedSegment, string.Empty);
                            else
                                subFolder = toSave.Folder;

                            if (!string.IsNullOrWhiteSpace(subFolder))
                            {
                                //Add any needed sub-folders.
                                var newFolder = grandParent.AddSubfolder(subFolder, '\n', true);

                                //new folder added, ensure its children have children
                                if (newFolder.Children == null)
                                {
                                    newFolder.Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>();
                                }

                                // Every folder under grandParent is stamped with this row's
                                // timestamp.
                                foreach (var f in grandParent.Children.SelectManyNested(f => f.Children).Where(f => f.Type == FavoriteAssetType.Folder))
                                {
                                    f.Updated_at = toSave.Timestamp;
                                }
                                newFolder.Updated_at = toSave.Timestamp;

                                usedLeafNames = (newFolder.Children);
                                usedTopLevelNames = newFolder.Children;
                            }
                            if (grandParent != null)
                            {
                                // The first child without an Id becomes the base for finding
                                // nested subfolders in the sweep below.
                                suffixParent = grandParent.Children.FirstOrDefault(f => f.Id == null);
                            }

                            // Lets the sweep place rows from deeper paths, which happens only when
                            // the folder was created by this pass.
                            hasNestedFolders = true;
                        }
                        else
                        {
                            usedLeafNames = match.Children;
                            usedTopLevelNames = match.Children;
                            // An existing folder takes the timestamp of the row that matched it.
                            match.Updated_at = toSave.Timestamp;
                        }
                    }

                    //We're going over the recordset again and again, but since records on unbound we can now selectively import favorites so we need a way to check
                    //if the item is eligible to be imported, and a way to mark them as unbound.
                    foreach (var localRecord in unsavedFavs.Where(fav => fav.Folder == toSave.Folder || fav.Folder.StartsWith(toSave.Folder + '\n')).OrderBy(f => f.FavoriteIndex))
                    {
                        var subFolderPath = localRecord.Folder.Substring(toSave.Folder.Length);
                        if (string.IsNullOrWhiteSpace(subFolderPath)) //Bookmarks
                        {
                            // A direct bookmark is added only when the folder has no bookmark with
                            // the same normalized name. Either way the row is marked OnServer, and
                            // in the duplicate case it is written back when saveChanges is true. A
                            // null usedLeafNames also takes the duplicate branch.
                            if (usedLeafNames != null && !usedLeafNames.Any(f => f.Name.NormalizedEquals(localRecord.Name) && f.Type == FavoriteAssetType.Bookmark))
                            {
                                //Add new bookmark
                                usedTopLevelNames.Add(new FavoriteItem(localRecord.Url, localRecord.Name, FavoriteAssetType.Bookmark)
                                {
                                    Updated_at = localRecord.Timestamp,
                                });
                                localRecord.OnServer = true; //force import to skip this item
                                hasUnsavedDBChanges = true;
                            }
                            else
                            {
                                localRecord.OnServer = true;
                                if (saveChanges)
                                    localRecord.UpdateTableIfNewer(userContext: userContext, saveChanges: true);
                                hasUnsavedDBChanges = true;
                            }

                            // Records the name so the outer loop skips this row when it reaches it
                            // later.
                            if (!existingNames.ContainsKey(localRecord.Folder))
                                existingNames[localRecord.Folder] = new List<string>();

                            existingNames[localRecord.Folder].Add(localRecord.Name);
                        }
                        else if (hasNestedFolders)//folder paths with nested subfolders. 
                        {
                            IFavoriteItem subFolderParent;
                            IFavoriteItem subFolder = suffixParent.FindFolder(subFolderPath, out subFolderParent, out string unmatchedSubFolderSegment, '\n');
                            // Creates the missing subfolder path when suffixParent cannot find it.
                            if (subFolder == null)
                                subFolder = usedTopLevelNames.AddSubfolder(subFolderPath, '\n', true);

                            if (subFolder != null)
                            {
                                // A new subfolder takes the timestamp of the first bookmark placed
                                // in it.
                                if (!subFolder.Updated_at.HasValue)
                                    subFolder.Updated_at = localRecord.Timestamp;

                                subFolder.Children.Add(new FavoriteItem(localRecord.Url, localRecord.Name, FavoriteAssetType.Bookmark)
                                {
                                    Updated_at = localRecord.Timestamp,
                                });

                                if (!existingNames.ContainsKey(localRecord.Folder))
                                    existingNames[localRecord.Folder] = new List<string>();

                                existingNames[localRecord.Folder].Add(localRecord.Name);
                                localRecord.OnServer = true; //force import to skip this item
                            }
                        }
                    }
                }

                // SanitizeData drops top-level items without Updated_at, so every item still
                // unstamped gets one shared current time.
                var sharedTimeStamp = DateUtil.ToJavaTime(DateTime.Now);
                foreach (var f in myFavs.Children.SelectManyNested(f => f.Children).Where(f => f.Updated_at == null))
                {
                    f.Updated_at = sharedTimeStamp;
                }
            }
            return myFavs;
        }

        /// <summary>
        /// Deep copy made by serializing to JSON and reading it back, so the result shares no
        /// objects with the input.
        /// </summary>
        public static IEnumerable<IFavoriteItem> DeepCopy(IEnumerable<IFavoriteItem> original)
        {
            return Serializer.SafeDeserialize<IEnumerable<IFavoriteItem>>(Serializer.Serialize(original));
        }

        /// <summary>
        /// Rebuilds Favorites from the cache. When hostData is given and its top-level count
        /// differs from the cache, hostData is used; equal counts keep the cached data even if the
        /// contents differ. Example: 5 cached items against 6 from the host uses the host list.
        /// Published items are added first, and folders stored as open are expanded afterwards.
        /// </summary>
        private async void LoadFromCache(IEnumerable<IFavoriteItem> hostData = null)
        {
            IEnumerable<IFavoriteItem> cachedFavs = null;

            #region Load cachedFavs
            try
            {
                var favsCache = FavoritesCache.Load();
                if (favsCache != null && !string.IsNullOrWhiteSpace(favsCache.JsonData))
                {
                    cachedFavs = Serializer.SafeDeserialize<IEnumerable<IFavoriteItem>>(favsCache.JsonData);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error loading favorites from cache");
            }

            if (cachedFavs == null)
            {
                cachedFavs = new IFavoriteItem[0];
            }

            if (hostData != null)
            {
                if (cachedFavs.Count() != hostData.Count())
                {
                    cachedFavs = hostData;
                    logger.Warn("Failed to load favs from cache, using hostData");
                }
            }
            #endregion
            // Awaited on every call; a finished task hands back the same list at once.
            if (this.GetPublishedFavoritesTask != null)
                this.PublishedFavorites = await this.GetPublishedFavoritesTask;
            // After the await this may run on a pool thread, so the rebuild holds the lock shared
            // with WPF collection synchronization.
            lock (favsListLock)
            {
                Favorites.Clear();
                if (PublishedFavorites != null)
                {
                    foreach (var pubFav in PublishedFavorites)
                    {
                        Favorites.Add(pubFav);
                    }
                }
                foreach (var fav in cachedFavs)
                {
                    Favorites.Add(fav);
                }
            }
            #region Open Folders
            try
            {
                // Joins all nested items with the stored open-folder ids and expands every match.
                var openFolders = Favorites.SelectManyNested(f => f.Children).Join(Models.Favorites.OpenFavoriteFolder.All, fav => fav.Id, open => open.Id, (fav, open) => fav);
                foreach (var folder in openFolders.ToList())
                {
                    folder.IsExpanded = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while looking for expanded items during LoadFromCache.");
            }
            #endregion
        }

        /// <summary>
        /// Exports favorites to a file on a pool thread. A new cache object is built only when the
        /// live ETag is non-blank and differs from the stored one, and it holds only the
        /// user-created top-level items; otherwise null is passed to Export. The task always
        /// completes with a result and never faults.
        /// </summary>
        public Task<ActionResult> SaveAsync(string filePath)
        {
            var retVal = new TaskCompletionSource<ActionResult>();
            var result = new ActionResult() { Success = false };
            Task.Run(() =>
            {
                try
                {
                    FavoritesCache cache = null;
                    if (!string.IsNullOrWhiteSpace(this.ETag) && this.ETag != FavoritesCache.GetEtag())
                    {
                        cache = new FavoritesCache()
                        {
                            Etag = this.ETag,
                            JsonData = Serializer.Serialize(this.Favorites.Where(f => f.CreatedByUser).AsEnumerable())
                        };
                    }

                    if (FavoritesCache.Export(filePath, cache))
                    {
                        result.Success = true;
                    }
                    else
                    {
                        result.Message = Resources.SaveFavoritesFailedMessage;
                    }
                }

                catch (Exception ex)
                {
                    logger.Error(ex, "Error saving favs.");
                    result.Message = Resources.SaveFavoritesFailedMessage;

                }
                finally
                {
                    retVal.TrySetResult(result);
                }
            });
            return retVal.Task;
        }

        /// <summary>
        /// Tries to read the file as an exported cache first, then as a legacy file. It yields null
        /// when the path is blank or missing, when neither reader returns data, or on an error.
        /// </summary>
        public Task<IEnumerable<IFavoriteItem>> LoadAsync(string filePath)
        {
            var retVal = new TaskCompletionSource<IEnumerable<IFavoriteItem>>();

            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                Task.Run(() =>
                {
                    IEnumerable<IFavoriteItem> favsForBulkAdd = null;
                    try
                    {
                        // The file is checked again on the pool thread, because it can disappear
                        // after the first check.
                        if (File.Exists(filePath))
                        {
                            favsForBulkAdd = ReadGoldFavsFile(filePath);
                            if (favsForBulkAdd == null)
                                favsForBulkAdd = ReadLegacyFavsFile(filePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error loading favs.");
                    }
                    finally
                    {
                        retVal.TrySetResult(favsForBulkAdd);
                    }
                });
            }
            else
            {
                logger.Error("Load favs aborted due to invalid file path - " + filePath);
                retVal.TrySetResult(null);
            }
            return retVal.Task;
        }

        /// <summary>
        /// Reads rows from a legacy file and builds the upload tree with no database context and
        /// saveChanges false, so nothing is written back. It returns the root's children and logs
        /// how many rows were not marked OnServer.
        /// </summary>
        public IEnumerable<IFavoriteItem> ReadLegacyFavsFile(string filePath)
        {
            IEnumerable<IFavoriteItem> favsForBulkAdd = null;
            try
            {
                var import = new Models.LegacyImport();
                var dbResults = import.ExtractFavoritesFromPFC(filePath);

                if (dbResults != null)
                {
                    logger.Warn("Found {0} favs in {1}", dbResults.Count(), filePath);
                    var hasUnsavedDbChanges = false;
                    var expectedRootFolderName = string.Empty;
                    //Get the root favorite folder name from legacy import folder data.
                    expectedRootFolderName = dbResults.Select(f => f.Folder).FirstOrDefault(n => !(n?.Contains('\n') ?? false));

                    if (string.IsNullOrWhiteSpace(expectedRootFolderName))
                    {
                        expectedRootFolderName = Resources.FavoritePlaces;
                    }

                    var buildFavs = ExtractUnsavedFavorites(dbResults, expectedRootFolderName, null, false, out hasUnsavedDbChanges);

                    if (buildFavs != null)
                    {
                        favsForBulkAdd = buildFavs.Children;
                        if (dbResults.Any(f => !f.OnServer))
                        {
                            logger.Error("{0} favs were not properly included in the bulk add json", dbResults.Count(f => !f.OnServer));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Only the extension is logged. The path is first checked for invalid characters,
                // because Path.GetExtension throws on them in .NET Framework.
                string badExtension = "UNKNOWN";
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    var badChars = Path.GetInvalidPathChars();
                    bool safeToGetextension = false;
                    foreach (var c in filePath)
                    {
                        if (badChars.Contains(c))
                        {
                            badExtension = "Invalid file name character(s)";
                            safeToGetextension = true;
                            break;
                        }
                    }
                    if (!safeToGetextension)
                        badExtension = Path.GetExtension(filePath);

                }
                logger.Error(ex, "Error opening as legacy favs file. Extension - " + badExtension);
            }

            return favsForBulkAdd;
        }

        /// <summary>
        /// Reads an exported cache file and deserializes its JSON with the plain Deserialize.
        /// Malformed content throws, is logged here, and returns null, so LoadAsync falls back to
        /// the legacy reader.
        /// </summary>
        public IEnumerable<IFavoriteItem> ReadGoldFavsFile(string filePath)
        {
            IEnumerable<IFavoriteItem> favsForBulkAdd = null;
            try
            {
                var response = Models.Favorites.FavoritesCache.Import(filePath);
                if (response != null)
                {
                    favsForBulkAdd = Serializer.Deserialize<IEnumerable<IFavoriteItem>>(response.JsonData);
                }
            }
            catch (Exception ex)
            {
                string badExtension = "UNKNOWN";
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    var badChars = Path.GetInvalidPathChars();
                    bool safeToGetextension = false;
                    foreach (var c in filePath)
                    {
                        if (badChars.Contains(c))
                        {
                            badExtension = "Invalid file name character(s)";
                            safeToGetextension = true;
                            break;
                        }
                    }
                    if (!safeToGetextension)
                        badExtension = Path.GetExtension(filePath);

                }
                logger.Error(ex, "Error opening as a Gold favs file. Extension - " + badExtension);
            }
            return favsForBulkAdd;
        }

        /// <summary>
        /// Records the visit in the recent list, then asks CommandHandler to open the URL with
        /// target "_blank".
        /// </summary>
        public void GoToFavorite(string name, string targetUrl)
        {
            AddRecentFavItem(name, targetUrl);
            CommandHandler.Instance.HandleCommand(new CommandData() { url = targetUrl, target = "_blank" });
        }

        /// <summary>
        /// Moves a name already in the list to the end and evicts the oldest entry when the cap
        /// (the preference, default 10) is reached. It then adds the item to the jump list and
        /// saves the whole list as JSON. Example: with 10 distinct entries, a new name drops index
        /// 0 and is appended. A repeated name is removed first, leaving 9, so nothing is evicted.
        /// </summary>
        public void AddRecentFavItem(string inputName, string inputUrl)
        {
            var thisFavItem = new RecentFavItem { Name = inputName, Url = inputUrl };

            if (this._recentFavItems.Contains(thisFavItem))
                _recentFavItems.Remove(thisFavItem);

            var maxNumOfFavorites = Models.PrefCache.Instance.GetPref<long>("Favorites.MaxRecentItems", 10);
            if (this._recentFavItems.Count >= maxNumOfFavorites)
                _recentFavItems.RemoveAt(0);

            this._recentFavItems.Add(thisFavItem);

            JumpListHandler.AddFavToJumpList(inputName, inputUrl);
            
            var jsonFavs = _recentFavItems.ToJson();
            Models.PrefCache.Instance.SetPref("Favorites.RecentItems", jsonFavs);
        }
        /// <summary>
        /// Loads the saved list from preferences only when the in-memory list is empty, and returns
        /// the live list itself, not a copy.
        /// </summary>
        public List<RecentFavItem> GetRecentFavItems()
        {
            if (Serializer != null && this._recentFavItems.IsEmpty())
            {
                string json = Models.PrefCache.Instance.GetPref<string>("Favorites.RecentItems", "");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    this._recentFavItems = Serializer.SafeDeserializeList<RecentFavItem>(json);
                }
            }

            return _recentFavItems;
        }
        /// <summary>
        /// Clears only the in-memory list; the saved preference is kept, so the next
        /// GetRecentFavItems reloads it.
        /// </summary>
        public void ResetRecentItems()
        {
            this._recentFavItems.Clear();
        }

        public void ClearRecentFavItems()
        {
            this._recentFavItems.Clear();
            Models.PrefCache.Instance.SetPref("Favorites.RecentItems", "");
        }
       

        /// <summary>
        /// Has an effect only if called before Instance is first read, because favoritesHostUrlBase
        /// is fixed when the handler is built.
        /// </summary>
        public static void SetApiUrlOverride(string url)
        {
            favoritesHostUrlBaseOverride = url;
        }
        #endregion

    }
}
