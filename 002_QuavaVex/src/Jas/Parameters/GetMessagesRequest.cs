using QuavaVex.Attributes;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Enums;
using QuavaVex.Models;
using QuavaVex.Util;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Handles creating a JAS 1 GetMessageList request and contains the 
    /// necessary serialization code.
    /// </summary>
    [DataContract]
    public class GetMessagesRequest
    {
        /// <summary>
        /// Specified how rows (Messages) should be returned in relation to supplied
        /// sort criteria (Sort, SortDir).
        /// </summary>
        public enum SortType
        {
            //Default
            [JasType("received")] Received,
            [JasType("attachments")] Attachments,
            [JasType("fromToName")] FromToName,
            [JasType("subject")] Subject,
            [JasType("size")] Size,
            [JasType("flagged")] Flagged,
            [JasType("seen")] Seen,
            [JasType("folder")] Folder,
        }

        /// <summary>
        /// The valid parameters for the 'Search'. Use this
        /// enum to set the 'SearchIn' parameter.
        /// This field is used in conjunction with the 'query' field.
        /// </summary>
        public enum SearchType
        {
            [JasType("subject")]
            Subject,
            [JasType("to|subject")]
            ToAndSubject,
            [JasType("alltext")]
            Alltext,
            [JasType("seen")]
            Seen,
            [JasType("flagged")]
            Flagged,
            [JasType("answered")]
            Answered,
            [JasType("attachments")]
            Attachments,
            [JasType("folder")]
            Folder,
            [JasType("from")]
            From,
            [JasType("to")]
            To,
            [JasType("fromto")]
            FromTo,
            [JasType("from|subject")]
            FromAndSubject,
        }

        /// <summary>
        /// The max number of emails that can be returned for count even if a 
        /// number higher than 999 is put in. If the user has more than 999 email in 
        /// their folder only this amount will be able to be viewed.
        /// </summary>
        public const int MAX_CHANGE_LIMIT = 999;

        static NLog.Logger _logger = NLog.LogManager.GetLogger("GetMessagesRequest");

        /// <summary>
        /// To limit the size of a contctx GUID (which are causing too much data usage for some users), 
        /// the CacheId will be used to pass only a hash of the contctx string.
        /// </summary>
        public static void UpdateRowCacheId()
        {
            lock (_rowCacheIdLock)
            {
                _rowCacheId++;
            }
        }
        static long _rowCacheId = DateTime.Now.Ticks;
        static object _rowCacheIdLock = new object();

        private bool? _folderIsLoaded;
        private bool _lastRequestWasSync;
        private string _folder;
        private string _contctx;
        private int? _indexStart;

        /// <summary>
        /// Constructor for the JAS 1 GetMessageList request. All parameters are for DEMO USE ONLY.
        /// Building an actual request should create a blank GetMessageRequest and call
        /// only the methods necessarry for that folder.
        /// </summary>
        /// <param name="inFolder">Folder to search for messages.</param>
        /// <param name="inSort">Defines how to sort the messages returned.</param>
        /// <param name="inSortDir">Defines the direction of the sort.</param>
        public GetMessagesRequest(string inFolder = null, SortType inSort = SortType.Received, SortDirection inSortDir = SortDirection.Descending)
        {
            //Send the folder name
            Folder = inFolder;

            //Enable the return of rows
            //This is used in conjunction with Count. It defines if the JAS
            //response will return rows (emails).
            Rows = true;

            //Set count (how many emails to return)
            Count = MAX_CHANGE_LIMIT;

            //Set the sort
            Sort = inSort;
            SortDir = inSortDir;

            //Defines the search options
            SearchKeyword = null;

            //Don't start at a checkpoint, start from the top as the user 
            //may have deleted a bunch of messages
            Contctx = null;
            IndexStart = null;

            //Cache ID must change when contctx changes
            lock (_rowCacheIdLock)
            {
                CacheId = "~" + _rowCacheId.ToString("X16");
            }
        }

        /// <summary>
        /// Resets this request for a new GetMessageList query.
        /// </summary>
        /// <param name="inFolder">Folder to search for messages.</param>
        /// <param name="inSort">Defines how to sort the messages returned.</param>
        /// <param name="inSortDir">Defines the direction of the sort.</param>
        public void NewQuery(string inFolder = null, SortType inSort = SortType.Received, SortDirection inSortDir = SortDirection.Descending)
        {
            //Send the folder name
            Folder = inFolder;

            //Set the sort
            Sort = inSort;
            SortDir = inSortDir;

            //Defines the search options
            SearchKeyword = null;

            //Don't start at a checkpoint, start from the top as the user 
            //may have deleted a bunch of messages
            Contctx = null;
            IndexStart = null;
        }

        /// <summary>
        /// Returns true if the requested folder is marked as loaded in the PrefCache.
        /// This is used for determining if a Folder is loaded before attempting to make
        /// sync requests.
        /// </summary>
        public bool FolderIsLoaded
        {
            get
            {
                if (_folderIsLoaded == null && Folder != null)
                {
                    _folderIsLoaded = QuavaVex.Models.PrefCache.Instance.GetPref("EMAIL.Loaded." + Folder, false);
                }
                return _folderIsLoaded == true;
            }
        }

        /// <summary>
        /// Returns true if the last request was sent out as a SyncMessages request.
        /// </summary>
        public bool LastRequestWasSync
        {
            get
            {
                return _lastRequestWasSync;
            }
        }

        /// <summary>
        /// Tells the GetMessageList object that the next request should be a GetMessageList no matter what, 
        /// because the folder needs to be loaded.
        /// </summary>
        public void DisallowSyncMessages()
        {
            _lastRequestWasSync = false;
            _folderIsLoaded = false;
        }

        /// <summary>
        /// This token is what the caller should use to signal that the caller
        /// cached the data returned from the GetMessagesResponse and opt to pull
        /// data by index instead of calling the server. This ID is unique to each
        /// instance of the request and should change when a "new" triggered by the
        /// user would need to be made.
        /// </summary>
        public string CacheId { get; set; }

        /// <summary>
        /// This field is used to start running GetMessageList from an index.
        /// </summary>
        [DataMember(Name = "indexStart", EmitDefaultValue = false)]
        public int? IndexStart
        {
            get
            {
                return _indexStart;
            }
            set
            {
                _indexStart = value;
                if (value != null)
                {
                    Contctx = null;
                }
            }
        }
        
        //////////////////////////
        //// PUBLIC PARAMETERS ///
        //////////////////////////

        /// <summary>
        /// The action to be taken by JAS. This is a required parameter
        /// that identifies that this object will call the GetMessageList
        /// action of JAS.
        /// </summary>
        [DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get
            {
                return "GetMessageList";
            }
        }

        /// <summary>
        /// The folder to retreive messages from
        /// </summary>
        [DataMember(Name = "folder", EmitDefaultValue = false)]
        public string Folder
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
            }
        }

        /// <summary>
        /// Atag value from JAS, or something at least one minute old to pass Voders checks (<30s is flagged past 10 minutes, 6-30s is flagged past 2.5 hours)
        /// </summary>
        public string ReceivedAtag { get; set; }

        /// <summary>
        /// Currently a JAS 1 specific thing. If set to true, rows will be returned 
        /// in the GetMessageList response.
        /// count will defined how many emails will be returned.
        /// sort and sortdir will define the order.
        /// search and searchBy will define if user is searching for an email.
        /// This must be set to true EXPLICITLY even though TC always uses it.
        /// </summary>
        [DataMember(Name = "rows", EmitDefaultValue = false)]
        public bool? Rows { get; set; }

        /// <summary>
        /// The number of emails to are retrieved from the JAS service.
        /// With text clients, return from disk (or memory) as many 
        /// emails as the 'count' allows.
        /// If the end of the GetMessageList is reached 'contctx' will be returned
        /// with the GetMessageResponse. If 'contctx' is returned, do not continue
        /// to check for new email (GetMessageList with no criteria) as the first
        /// email the user will get may not be the most recent email.
        /// </summary>
        [DataMember(Name = "count", EmitDefaultValue = false)]
        public int? Count { get; set; }

        /// <summary>
        /// This string value is a checkpoint for TC.
        /// If contctx IS NOT set the first GetMessageList starts 
        /// from the top. If contctx 'IS' set, start the
        /// GetMessageList from 'contctx' to get emails from 'contctx' to as many 
        /// emails as can be loaded up to the count limit.
        /// 
        /// NOTE: 'contctx' may/should still be returned in the response even if a 
        /// 'checkpoint' is sent. This MUST be used to eliminate missing email 
        /// since the count will be set to the lowest count (500) even if the user
        /// wants 10 emails.
        /// 
        /// NOTE: If Jarvery is returned after being called with contctx, it means it
        /// was expired, and you need to restart from the top.
        /// </summary>
        [DataMember(Name = "contctx", EmitDefaultValue = false)]
        public string Contctx
        {
            get
            {
                return _contctx;
            }
            set
            {
                _contctx = value;
                if (value != null)
                {
                    //Don't use indexing while waiting for 200+ responses
                    IndexStart = null;
                }
            }
        }

        /// <summary>
        /// Defines how to sort the rows (Messages) that are returned if
        /// 'Rows' is set to true.
        /// The default value for 'Sort' is 'DEFAULT'.
        /// 
        /// FOR TEST USE ONLY.
        /// </summary>
        public SortType? Sort
        {
            get;
            set;
        }

        /// <summary>
        /// Defines how to sort the rows (Messages) that are returned if
        /// 'Rows' is set to true.
        /// The default value for 'Sort' is 'DEFAULT'.
        /// </summary>
        [DataMember(Name = "sort", EmitDefaultValue = false)]
        protected string SortParam
        {
            get
            {
                return ExtensionMethods.ExtensionMethods.GetJasType(Sort);
            }
        }

        /// <summary>
        /// The sort direction that JAS will use when returning rows (Messages).
        /// The default is descending.
        /// 
        /// FOR TEST USE ONLY.
        /// </summary>
        public SortDirection? SortDir
        {
            get;
            set;
        }

        /// <summary>
        /// The sort direction that JAS will use when returning rows (Messages).
        /// The default is descending.
        /// </summary>
        [DataMember(Name = "sortDir", EmitDefaultValue = false)]
        protected string SortDirParam
        {
            get
            {
                return ExtensionMethods.ExtensionMethods.GetJasType(SortDir);
            }
        }

        /// <summary>
        /// This field is used for text clients. The field is used to include 
        /// attachments in the response that are inline, i.e. are embedded images in the body of the 
        /// message. This field returns an array of content ids (cids) for a row.
        /// </summary>
        [DataMember(Name = "includeCid", EmitDefaultValue = false)]
        public bool? IncludeCid
        {
            get;
            set;
        }

        /// <summary>
        /// The search query to pass to JAS. If search is set searchBy needs to be 
        /// set to something other than 'FOLDER'.
        /// </summary>
        [DataMember(Name = "search", EmitDefaultValue = false)]
        public string SearchKeyword
        {
            get
            {
                return _searchKeyword;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Folder = "";
                }
                _searchKeyword = value;
            }
        }
        private string _searchKeyword;

        ///<summary>
        ///The parameter the server allows searching by.
        ///This field is used in conjunction with the 'query' field. Users can search
        ///by one of the following criteria. Use the enum 'SearchType'.
        ///
        ///FOR TEST USE ONLY.
        ///</summary>
        public SearchType? SearchIn
        {
            get;
            set;
        }

        /// <summary>
        /// The parameter the server allows searching by.
        /// This field is used in conjunction with the 'query' field. Users can search
        /// by one of the following criteria.
        /// </summary>
        [DataMember(Name = "searchIn", EmitDefaultValue = false)]
        protected string SearchInParam
        {
            get
            {
                return ExtensionMethods.ExtensionMethods.GetJasType(SearchIn, false);
            }
        }

        public bool CanUseSync()
        {
            _logger.Info("GetMessageList - CanUseSync tests: SearchKeyword is null->{0}  FolderIsLoaded->{1}  Folder is not null->{2}  IndexStart is null->{3}  There is an atag->{4}  No conctx, or the last was sync->{5}",
                SearchKeyword == null,
                FolderIsLoaded,
                Folder != null,
                IndexStart == null,
                !String.IsNullOrEmpty(PrefCache.Instance.GetPref("SHARED.atag", "")),
                String.IsNullOrEmpty(Contctx) || _lastRequestWasSync);

            return SearchKeyword == null &&
                FolderIsLoaded &&
                Folder != null &&
                IndexStart == null &&
                !String.IsNullOrEmpty(PrefCache.Instance.GetPref("SHARED.atag", "")) &&
                (String.IsNullOrEmpty(Contctx) || _lastRequestWasSync);
        }

        public bool IsFolderRequestInProgress()
        {
            //SearchKeyword == null - search view causes many issues with GetMessageList and returns too much data, to avoid SetLastGetMessageList calls, use GetSync()
            return SearchKeyword == null && !FolderIsLoaded && Folder != null;
        }

        /// <summary>
        /// Converts this object into JSON that JAS 1 can understand.
        /// </summary>
        /// <returns>JSON string.</returns>
        public string ToJASRequest(bool forceSync = false, bool forceGetMessageList = false)
        {
            //attempt to make request with rapid polling (GetMessageSync)
            if (forceSync || CanUseSync())
            {
                if (!forceGetMessageList)
                {
                    if (!_lastRequestWasSync)
                    {
                        //Clear Contctx because sync ignores this parameter
                        Contctx = null;
                    }

                    _logger.Info("SyncMessages request from Object: {0}  Folder: {1}  Atag: {2}", GetHashCode(), Folder, PrefCache.Instance.GetPref("SHARED.atag", ""));

                    _lastRequestWasSync = true;
                    return new GetSyncRequest(this).ToJson();
                }
            }
            //JAS fetch messages first, emails in cache already
            _logger.Warn("GetMessagesRequest - Making the JSON for the start of GetMessageList for a folder. ForceGetMessageList: {0}", forceGetMessageList);

            EmailModel.Instance.SetLastGetMessageListStart(Folder, 0);

            //Copy up to date Contctx and CacheId from Cache for this Folder
            var cachedContctx = QuavaVex.Models.PrefCache.Instance.GetPref<string>("EMAIL.Contctx." + Folder, _contctx ?? "");
            CacheId = QuavaVex.Models.PrefCache.Instance.GetPref<string>("EMAIL.CacheId." + Folder, CacheId ?? "");

            //Entering a Folder, Searching always clears Contctx - don't allow an old checkpoint to be reused and let it accidentally return rapid polling messages
            if (string.IsNullOrWhiteSpace(cachedContctx) || _lastRequestWasSync)
            {
                //Clear checkpoint, load messages at the top of the list
                Contctx = null;
            }
            else
            {
                Contctx = cachedContctx;
            }

            //Indicate that the next request will not be a sync
            _lastRequestWasSync = false;
            return this.ToJson();
        }

        /// <summary>
        /// Handles communication with the JAS server.
        /// </summary>
        /// <param name="morePostParameters">More post data.</param>
        /// <param name="responseHandler">Method to pass messages to.</param>
        /// <param name="fileNames">Files to attach to the request (for searching).</param>
        /// <param name="forceGetMessageList">Force a GetMessageList request even if conditions are met for GetSyncMessages.</param>
        /// <returns>The state of the request that was sent.</returns>
        public WebRequestState JasRequest(string morePostParameters, WebRequestDataReader responseHandler, List<LocalAttachment> fileNames = null, bool forceGetMessageList = false)
        {
            var state = new WebRequestState(responseHandler, this, false);
            EmailModel.Instance.JasRequest(ToJASRequest(false, forceGetMessageList), morePostParameters, state, fileNames, forceTls11: false);
            return state;
        }
    }
}
