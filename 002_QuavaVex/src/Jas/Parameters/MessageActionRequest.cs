using QuavaVex.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters
{
    [DataContract]
    public class MessageActionRequest
    {
        public enum MessageActionType
        {
            Delete,
            Move,
            ReportSpam,
            Restore,
            Unsend,
            Seen,
            Unseen,
            Read,
            Flagged,
            Unflagged,
            Answered,
            Unanswered,
            Forward,
        }

        public MessageActionRequest()
        {
            this.UIDs = new Dictionary<string, List<string>>();
            this.ExcludedUIDs = new Dictionary<string, List<string>>();
        }

        [DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get
            {
                return "MessageAction";
            }
        }

        public MessageActionType MessageAction { get; set; }
        [DataMember(Name = "messageAction", EmitDefaultValue = false)]
        public string ActionParam
        {
            get
            {
                return this.MessageAction.ToString();
            }
        }

        [DataMember(Name = "uids", EmitDefaultValue = false)]
        public Dictionary<string, List<string>> UIDs { get; private set; }

        [DataMember(Name = "xuids", EmitDefaultValue = false)]
        public Dictionary<string, List<string>> ExcludedUIDs { get; private set; }

        [DataMember(Name = "isAllSelected", EmitDefaultValue = false)]
        public bool IsAllSelected { get; set; }

        [DataMember(Name = "reason", EmitDefaultValue = false)]
        public string Reason { get; set; }

        [DataMember(Name = "folder", EmitDefaultValue = false)]
        public string Folder { get; set; }

        [DataMember(Name = "destFolder", EmitDefaultValue = false)]
        public string DestinationFolder { get; set; }

        [DataMember(Name = "checkUndo", EmitDefaultValue = false)]
        public bool CheckUndo { get; set; }
        [DataMember(Name = "isUndoAction", EmitDefaultValue = false)]
        public bool IsUndoAction { get; set; }

        [DataMember(Name = "isSearchAction", EmitDefaultValue = false)]
        public bool IsSearchAction { get; set; }

        [DataMember(Name = "isSpam", EmitDefaultValue = false)]
        public bool IsSpam { get; set; }

        //Creates forward request without 'SendFromInbox' field set
        public static MessageActionRequest CreateForwardRequest(string folder, params string[] uids)
        {
            MessageActionRequest req = new MessageActionRequest()
            {
                MessageAction = MessageActionType.Forward,
                IsSearchAction = false,
                IsUndoAction = false,
                CheckUndo = false,
                Folder = folder
            };
            req.AddUids(folder, uids);
            return req;
        }
        
        public void AddUids(string folderPath, IEnumerable<string> uids)
        {
            this.UIDs[folderPath] = new List<string>(uids);
        }

        public void AddUids(string folderPath, params string[] uids)
        {
            this.UIDs[folderPath] = new List<string>(uids);
        }

        public void AddExcludedUids(string folderPath, IEnumerable<string> uids)
        {
            this.ExcludedUIDs[folderPath] = new List<string>(uids);
        }
    }

    [DataContract]
    public class MessageActionResponse : IJasResponse
    {
        public bool IsSuccess { get; set; }
        public bool CanUndo { get; set; }

        /// <summary>
        /// If true, present TabCenter link to restore accidentally deleted message
        /// </summary>
        public bool TCEnabled { get; set; }

        public Dictionary<string, IEnumerable<string>> ResponseUIDs { get; set; }

        public string ErrCode { get; set; }
        public string Error { get; set; }
    }
}
