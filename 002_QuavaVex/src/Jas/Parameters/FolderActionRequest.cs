using System;
using System.Data.SQLite;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Request to do folder action
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class FolderActionRequest
    {
        /// <summary>
        /// Gets the action param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get { return "FolderAction"; }
        }

        /// <summary>
        /// Gets or sets the folder action type for this Json request
        /// </summary>
        public FolderActionType FolderAction { get; set; }

        /// <summary>
        /// Gets the folder action param for this Json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "folderAction", EmitDefaultValue = false)]
        protected string FolderActionParam
        {
            get { return this.FolderAction.GetJasType(false); }
        }

        /// <summary>
        /// Gets or sets the folder param for this Json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "folder", EmitDefaultValue = false)]
        public string Folder { get; set; }

        /// <summary>
        /// Gets or sets the new name param for this Json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "newName", EmitDefaultValue = false)]
        public string NewName { get; set; }

        /// <summary>
        /// Gets or sets the fetch UIDs for this Json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "fetchUIDs", EmitDefaultValue = false)]
        public bool FetchUids { get; set; }

        /// <summary>
        /// Gets or sets the user context for this Json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "context", EmitDefaultValue = false)]
        public string Context { get; set; }

        /// <summary>
        /// Gets or sets the target guid for this request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "tg", EmitDefaultValue = false)]
        public string TargetGuidHash { get; set; }

        /// <summary>
        /// Defined folder action types
        /// </summary>
        public enum FolderActionType
        {
            /// <summary>
            /// Creating action
            /// </summary>
            [Attributes.JasType("create")]
            Create,

            /// <summary>
            /// Deleting action
            /// </summary>
            [Attributes.JasType("delete")]
            Delete,

            /// <summary>
            /// Emptying action
            /// </summary>
            [Attributes.JasType("empty")]
            Empty,

            /// <summary>
            /// Renaming action
            /// </summary>
            [Attributes.JasType("rename")]
            Rename,

            /// <summary>
            /// Get Folder Info action
            /// </summary>
            [Attributes.JasType("getInfo")]
            GetInfo
        }
    }
}
