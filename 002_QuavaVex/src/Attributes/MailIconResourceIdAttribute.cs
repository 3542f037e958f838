/*
 * Maps a field to icon image ids by message state and attachment type. AllowMultiple lets one
 * field list several state and attachment combinations. Omitting the attachment argument records
 * AttachmentType.None, the case of a message with no attachments.
 */
using QuavaVex.Enums;
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public sealed class MailIconResourceIdAttribute : Attribute
    {
        private readonly string imageId;
        private readonly MessageState status;
        private readonly AttachmentType attachmentType;

        public MailIconResourceIdAttribute(string imageId, MessageState status, AttachmentType attachment = AttachmentType.None)
        {
            this.imageId = imageId;
            this.status = status;
            this.attachmentType = attachment;
        }

        public string ImageId
        {
            get { return imageId; }
        }

        public MessageState Status
        {
            get { return status; }
        }

        public AttachmentType AttachmentType
        {
            get { return attachmentType; }
        }
    }
}
