using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Util;
using System;
using System.Data.SQLite;
using System.Linq;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Request to send a Message
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class SendMessageRequest : JasRequestBase, IRichBodyMessage
    {
        /// <summary>
        /// Creates a request that can be sent to present a preview of an email
        /// </summary>
        /// <param name="message">The email message to create a Jas send message request for</param>
        /// <returns>a Jas SendMessageRequest that can be used to preview a message</returns>
        internal static SendMessageRequest CreateRequest(IMailData message)
        {
            if (message != null)
            {
                var jRequest = new SendMessageRequest
                {
                    From = message.From,
                    To = message.Tos == null ? string.Empty : string.Join(",", message.Tos),
                    Cc = message.CCs == null ? string.Empty : string.Join(",", message.CCs),
                    Bcc = message.BCCs == null ? string.Empty : string.Join(",", message.BCCs),
                    Subject = message.Subject,
                    RichBody = message.PlainTextMode ? string.Empty : TextFilter.Instance.ToEmailHtml(message.MessageBody, true),
                    PlainBody = QuavaVex.Util.TextFilter.Instance.HtmlToText(message.MessageBody)
                };

                if (!message.PlainTextMode)
                {
                    // This is how we know which content IDs got into the <img> tags.
                    jRequest.RichBody = TextFilter.Instance.ExtractEmbededImages(jRequest.RichBody, message.Attachments, false);
                }

                var parentMessage = message.ParentMessage;
                if (parentMessage != null)
                {
                    if (parentMessage.HasAttachments)
                    {
                        if (message.ComposeOption == ComposeMailOption.Forward)
                            jRequest.SourceAttachmentIDs = message.Attachments.GetRemoteAttachmentIds().ToArray();
                        else if (message.ComposeOption != ComposeMailOption.Reply && message.ComposeOption != ComposeMailOption.ReplyAll)
                            jRequest.SourceAttachmentIDs = parentMessage.Attachments.Select(a => a.Id).ToArray();
                    }

                    if (!parentMessage.IsSavedLocal || !string.IsNullOrEmpty(parentMessage.MessageId))
                    {
                        jRequest.ParentMessageID = parentMessage.MessageId;
                        jRequest.ParentInReplyTo = parentMessage.InReplyTo;
                        jRequest.ParentReferences = parentMessage.InReplyTo;
                        jRequest.SourceMessageId = parentMessage.uid;
                        jRequest.SourceMsgFolder = parentMessage.Folder;
                    }

                    switch (message.ComposeOption)
                    {
                        case ComposeMailOption.Draft:
                            jRequest.DraftMessageId = parentMessage.uid;
                            jRequest.DraftMessageFolder = parentMessage.Folder;
                            break;
                        case ComposeMailOption.Reply:
                        case ComposeMailOption.ReplyAll:
                            jRequest.AnswerUID = parentMessage.uid;
                            jRequest.AnswerFolder = parentMessage.Folder;
                            break;
                    }
                }
                else if (MailSettings.Instance.AutoSaveDraft)
                {
                    switch (message.ComposeOption)
                    {
                        case ComposeMailOption.Draft:
                            if (!string.IsNullOrWhiteSpace(message.DraftUid))
                            {
                                jRequest.DraftMessageId = message.DraftUid;
                                jRequest.ParentMessageID = null;
                            }
                            break;
                    }
                }

                jRequest.ComposeType = message.ComposeOption.GetJasType(false);
                jRequest.UpdateInlineContentIds(message);

                return jRequest;
            }
            return null;
        }

        /// <summary>
        /// Gets the action param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get { return "SendMessage"; }
        }

        /// <summary>
        /// Gets or sets the from param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string From { get; set; }

        /// <summary>
        /// Gets or sets the to param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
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
        /// Gets or sets the body of the message, in plain text
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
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
        /// Gets or sets the type of message to Send (for SRs)
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ComposeType { get; set; }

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
        /// Gets or sets the UID of the message which we're acting upon in a reply situation.
        /// For reply, forward, there's a "source message", which is the message being acted
        ///   on. This value is the same as the parentMessageUID.
        /// For draft, answer and all2 are the source message.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string AnswerUID { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether or not to send the attachment as a link
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = true, IsRequired = true)]
        public bool SendAttachAsLinks { get; set; }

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
        /// Gets a value indicating if this message has a rich body, as opposed to just a plain body.
        /// </summary>
        [System.Runtime.Serialization.DataMember()]
        public bool RichEdit
        {
            get { return !string.IsNullOrWhiteSpace(RichBody); }
        }

        /// <summary>
        /// Gets or sets the body of the message, in a rich text dialect supported by the SendMessageRequest
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string RichBody { get; set; }

        /// <summary>
        /// Gets or sets flag indicating whether or not to include source message as an attachment
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public bool AttachSourceMsg { get; set; }

        /// <summary>
        /// Gets or sets the include the original message in the message body.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public bool IncludeOriginalMessage { get; set; }

        /// <summary>
        /// Gets or sets the original message folder to include within the message body of the send request
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string OriginalMessageFolder { get; set; }

        /// <summary>
        /// Gets or sets the original message UID to include within the message body of the send request.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string OriginalMessageUID { get; set; }

        /// <summary>
        /// Gets or sets target guid hash (for Mixer)
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Name = "tg")]
        public string TargetGUID { get; set; }
    }
}
