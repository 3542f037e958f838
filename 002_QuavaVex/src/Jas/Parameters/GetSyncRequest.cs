using System;
using System.Linq;
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Used for 'GetMessagesSync' requests. The purpose of this request is be the default request
    /// on bootstrap so that the latest atag can be updated in the local prefs. The most recent 
    /// atag should always be passed in when making GetChange requests so that older changes are not returned
    /// with GetChange requests. Currently the lmp= parameter in GetChange is a string (pacicfic time), so 
    /// there can be a lag as to when you get the most recent emails due to what a deviceprefs atag file can store.
    /// The other reason for this type of request is TC web needs to get back atags in milliseconds, so this is 
    /// our current way of updating a local atag preference value.
    /// </summary>
    [DataContract]
    public class GetSyncRequest
    {
        /// <summary>
        /// Determines if the current device prefs GetMessageSync Atag (stored locally)
        /// means we can use SyncMessages instead of GetMessageChange. This method
        /// should be checked first before making a GetMessageChange request.
        /// </summary>
        public static bool CanUseSync()
        {
            //If we don't have an atag, go and get one
            return !String.IsNullOrEmpty(QuavaVex.Models.PrefCache.Instance.GetPref("SHARED.atag", ""));
        }

        public GetSyncRequest(GetMessagesRequest messageReq)
        {
            Folder = messageReq.Folder;
            Limit = GetMessagesRequest.MAX_CHANGE_LIMIT;
            Maxchg = GetMessagesRequest.MAX_CHANGE_LIMIT;
            Contctx = messageReq.Contctx;
            IncludeFolders = true;
            RefreshFldrList = true;
        }

        public GetSyncRequest()
        {
            Folder = "";
            Limit = GetMessagesRequest.MAX_CHANGE_LIMIT;
            Maxchg = GetMessagesRequest.MAX_CHANGE_LIMIT;
            Contctx = null;
            IncludeFolders = true;
            RefreshFldrList = true;
        }

        /// <summary>
        /// The parameter that indicates a GetMessagesSync request.
        /// </summary>
        [DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get
            {
                return "SyncMessages";
            }
        }

        /// <summary>
        /// Atag value from JAS.
        /// 
        /// An atag value is always returned unless there was a Jarvery error.
        /// Store the atag since this request will have the most recent atag.
        /// Each folder view (Inbox, Sent, Imaging 'local' folder, etc)
        /// can still make a GetMessageChange request, but once there are no
        /// more changes (messages) to be returned GetMessageSync should be 
        /// called using the latest atag in order to update the current folders 
        /// atag.
        /// </summary>
        [DataMember(Name = "atag", EmitDefaultValue = false)]
        public string Atag
        {
            get
            {
                return QuavaVex.Models.PrefCache.Instance.GetPref("SHARED.atag", "");
            }
        }

        /// <summary>
        /// The folder to run GetMessageSync for since no atag is available for the specified folder.
        /// If atag is present in the request, jarvery will do nothing. GetMessageSync is for running a
        /// GetMessageChange on the newest "email", thus building the latest atag for local prefs. This
        /// ensures the correct contctx is used for pristine or stale requests, and jarvery can determine
        /// what needs to "catch-up" to the current day for text clients.
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// The maximum change a GetMessageSync call will return to the cleint. This
        /// is to protect clients and reduce data consumption. The client (QuavaVex)
        /// will determine what to do with the data package (send it to enrichment, etc).
        /// </summary>
        [DataMember(Name = "maxchg", EmitDefaultValue = false)]
        public int? Maxchg { get; set; }

        /// <summary>
        /// The limit of changes to return. GetMessageChange requests for a folder will decide this limit threshold.
        /// </summary>
        [DataMember(Name = "limit", EmitDefaultValue = false)]
        public int? Limit { get; set; }

        /// <summary>
        /// Current contctx, returning latest changes from a folder request, allows all new messages in the FROM-222 window, that were cut off at the end, to be returned.
        /// </summary>
        [DataMember(Name = "contctx", EmitDefaultValue = false)]
        public string Contctx { get; set; }

        /// <summary>
        /// Whether or not the returned data package should include the list of folders or not.
        /// </summary>
        [DataMember(Name = "includeFolders", EmitDefaultValue = false)]
        public bool? IncludeFolders { get; set; }

        /// <summary>
        /// Whether or not the returned data package should include an updated list of folders or not.
        /// </summary>
        [DataMember(Name = "refreshFldrList", EmitDefaultValue = false)]
        public bool? RefreshFldrList { get; set; }
    }
}
