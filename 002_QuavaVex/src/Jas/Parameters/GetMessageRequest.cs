using System;
using System.Data.SQLite;
using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Request to get a Message by its uid and Folder name
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class GetMessageRequest
    {
        /// <summary>
        /// Gets the action param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get { return "GetMessage"; }
        }

        /// <summary>
        /// Gets or sets the folder name for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "folder", IsRequired = true)]
        public string Folder { get; set; }

        /// <summary>
        /// Gets or sets the uid of the message for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "uid", IsRequired = true)]
        public string MessageId { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether or not to strip the unknownSender images
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "stripImagesFromUnknownSenders", EmitDefaultValue = false)]
        public bool? StripImagesFromUnknownSenders { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to strip links from unknown senders
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "stripLinksFromUnknownSenders", EmitDefaultValue = false)]
        public bool? StripLinksFromUnknownSenders { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether or not to include Cid
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "includeCid", EmitDefaultValue = false)]
        public bool? IncludeCid { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether or not to include Conversation Count
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "includeConvCount", EmitDefaultValue = false)]
        public bool? IncludeConvCount { get; set; }

        /// <summary>
        /// Gets or sets the target guid for this request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "tg", EmitDefaultValue = false)]
        public string TargetGuid { get; set; }
    }
}
