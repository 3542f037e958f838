using System;
using System.Data.SQLite;
using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Request for the save settings action (action = "HiddenSettings")
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class SaveSettingsRequest : SettingsData
    {
        /// <summary>
        /// Create a request object for the save settings action
        /// </summary>
        /// <param name="settings">the settings which you want to save</param>
        public SaveSettingsRequest(SettingsData settings)
        {
            this.FromDisplayName = settings.FromDisplayName;
            this.GuidHash = settings.GuidHash;
            this.ViewNewOld = settings.ViewNewOld;
            if (settings.SpellCheckBeforeSend != null)
            {
                this.SpellCheckBeforeSend = settings.SpellCheckBeforeSend;
            }
        }

        /// <summary>
        /// Gets the action param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get { return "HiddenSettings"; }
        }

        /// <summary>
        /// Gets the scope param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "scope", IsRequired = true)]
        public string Scope
        {
            get { return "DWEB"; }
        }

        /// <summary>
        /// Gets or sets the target guid hash for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "tg", EmitDefaultValue = false)]
        public string TargetGuidHash { get; set; }

        /// <summary>
        /// Gets or sets the collection id hash for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "collectionId", EmitDefaultValue = false)]
        public string CollectionId { get; set; }
    }

    /// <summary>
    /// Data abstraction for the JSON response received from save settings actions
    /// </summary>
    public class SaveSettingsResponse : IJasResponse
    {
        #region IJasResponse Members

        /// <summary>
        /// Gets or sets whether or not the operation was successful
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Gets or sets the error code of the response
        /// </summary>
        public string ErrCode { get; set; }
        /// <summary>
        /// Gets or sets the error message of the response
        /// </summary>
        public string Error { get; set; }
        #endregion
    }
}
