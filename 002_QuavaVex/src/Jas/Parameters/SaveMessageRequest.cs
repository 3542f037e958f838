using System;
using System.Data.SQLite;
using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Request to save a message to the servers Draft folder
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class SaveMessageRequest : JasRequestBase, IRichBodyMessage
    {
        /// <summary>
        /// Gets the action param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get { return "SaveMessage"; }
        }

        /// <summary>
        /// Gets or sets the from param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string From { get; set; }

        /// <summary>
        /// Gets or sets the to param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string To { get; set; }

        /// <summary>
        /// Gets or sets the cc param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string Cc { get; set; }

        /// <summary>
        /// Gets or sets the bcc param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string Bcc { get; set; }

        /// <summary>
        /// Gets or sets the subject param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the body of the message, in a rich text dialect supported by the SendMessageRequest
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string RichBody { get; set; }

        /// <summary>
        /// Gets a value indicating if this message has a rich body, as opposed to just a plain body.
        /// </summary>
        [System.Runtime.Serialization.DataMember()]
        public bool RichEdit
        {
            get { return !string.IsNullOrWhiteSpace(RichBody); }
        }

        /// <summary>
        /// Gets or sets the body of the message, in plain text
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string PlainBody { get; set; }

        /// <summary>
        /// Gets or sets the uid of the original message (for quoting)
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ParentMessageID { get; set; }

        /// <summary>
        /// Gets or sets the references of the original message (for threading)
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ParentReferences { get; set; }

        /// <summary>
        /// Gets or sets the inReplyTo of the original message (for threading)
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ParentInReplyTo { get; set; }

        /// <summary>
        /// Gets or sets the source message UID (Forward/ReplyOne/ReplyAll)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "SourceMsgUID", EmitDefaultValue = false)]
        public string SourceMessageId { get; set; }

        /// <summary>
        /// Gets or sets the source message folder
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string SourceMsgFolder { get; set; }

        /// <summary>
        /// Gets or sets the For updates: uid of the previous draft
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "DraftMsgUID", EmitDefaultValue = false)]
        public string DraftMessageId { get; set; }

        /// <summary>
        /// Gets or sets For updates: folder of the previous draft
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "DraftMsgFolder", EmitDefaultValue = false)]
        public string DraftMessageFolder { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether or not to send the attachment as a link
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = true, IsRequired = true)]
        public bool SendAttachAsLinks { get; set; }

        /// <summary>
        /// Gets or sets the UID of the message which we're acting upon in a reply situation.
        /// For reply, forward, there's a "source message", which is the message being acted
        ///   on. This value is the same as the parentMessageUID.
        /// For draft, answer and all2 are the source message.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string AnswerUID { get; set; }

        /// <summary>
        /// Gets or sets the folder of the message which we're acting upon in a reply situation.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string AnswerFolder { get; set; }

        /// <summary>
        /// Gets or sets colon-delimited list of attachment ids to attach from a previous message
        /// (e.g.: "1.1:1.2:1.3"), optional
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string[] SourceAttachmentIDs { get; set; }

        /// <summary>
        /// Gets or sets list of attachment ids that have been "pre-uploaded" to the email compose
        /// page, needed when forwarding a message with new attachments (JC attachments). Must exist
        /// on server when sending message. Array of Strings.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string[] PreloadAttachmentIDs { get; set; }

        /// <summary>
        /// Gets or sets flag indicating whether or not to include source message as an attachment
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public bool AttachSourceMsg { get; set; }

        /// <summary>
        /// Gets or sets the original message folder.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string OriginalMessageFolder { get; set; }

        /// <summary>
        /// Gets or sets the original message UID.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string OriginalMessageUID { get; set; }

        /// <summary>
        /// Gets or sets target guid hash (for Mixer)
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Name = "tg")]
        public string TargetGUID { get; set; }

        public bool ChatLog { get; set; }
    }
}
