/*
 * Maps each mail category to icon resource names through MailIconResourceId attributes, keyed by
 * message state and attachment type. None and UnknownMail carry eight attributes each, covering
 * Unread and Read with each of four attachment kinds. The other categories give only
 * AttachmentType.None icons, and Undefined carries no attributes, so an icon lookup for it finds
 * nothing.
 */
using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    /// <summary>
    /// EmailCategory as specified by screen name store, is associated to visual and accessibility chrome such as icons, etc
    /// </summary>
    public enum EmailChromeCategory
    {
        /// <summary>
        /// None covers mail from a known sender. Its eight attributes form a full grid, e.g. Read
        /// with Files resolves to Read_known_sender_file, and Unread with EmbeddedImagesAndFiles
        /// resolves to KnownImageAndFile.
        /// </summary>
        [MailIconResourceId("KnownMessage", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("KnownFile", MessageState.Unread, AttachmentType.Files)]
        [MailIconResourceId("KnownImage", MessageState.Unread, AttachmentType.EmbeddedImages)]
        [MailIconResourceId("KnownImageAndFile", MessageState.Unread, AttachmentType.EmbeddedImagesAndFiles)]
        [MailIconResourceId("Read_known_sender", MessageState.Read, AttachmentType.None)]
        [MailIconResourceId("Read_known_sender_file", MessageState.Read, AttachmentType.Files)]
        [MailIconResourceId("Read_Known_sender_image", MessageState.Read, AttachmentType.EmbeddedImages)]
        [MailIconResourceId("Read_known_sender_file_and_image", MessageState.Read, AttachmentType.EmbeddedImagesAndFiles)]
        None = 0,

        /// <summary>
        /// Official, Certified, VoiceMail and Spam each give only a no-attachment pair: one unread
        /// icon and one read icon.
        /// </summary>
        [MailIconResourceId("official_unread", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("official_read", MessageState.Read, AttachmentType.None)]
        Official = 1,

        [MailIconResourceId("certified_unread", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("certified_read", MessageState.Read, AttachmentType.None)]
        Certified = 2,

        [MailIconResourceId("voicemail_unread", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("voicemail_read", MessageState.Read, AttachmentType.None)]
        VoiceMail = 3,

        /// <summary>
        /// UnknownMail mirrors None's grid of states and attachment kinds, using unknown-sender
        /// icon names.
        /// </summary>
        [MailIconResourceId("UnknownMessage", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("UnknownFile", MessageState.Unread, AttachmentType.Files)]
        [MailIconResourceId("UnknownImage", MessageState.Unread, AttachmentType.EmbeddedImages)]
        [MailIconResourceId("UnknownImageAndFile", MessageState.Unread, AttachmentType.EmbeddedImagesAndFiles)]
        [MailIconResourceId("Read_unknown_sender", MessageState.Read, AttachmentType.None)]
        [MailIconResourceId("Read_unknown_sender_file", MessageState.Read, AttachmentType.Files)]
        [MailIconResourceId("Read_unknown_sender_image", MessageState.Read, AttachmentType.EmbeddedImages)]
        [MailIconResourceId("Read_unknown_sender_file_and_image", MessageState.Read, AttachmentType.EmbeddedImagesAndFiles)]
        UnknownMail = 4,

        [MailIconResourceId("unread_spam", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("read_spam", MessageState.Read, AttachmentType.None)]
        Spam = 5,

        /// <summary>
        /// FileAttachment uses the KnownFile resource for both read states, so its icon stays the
        /// same once read.
        /// </summary>
        [MailIconResourceId("KnownFile", MessageState.Unread, AttachmentType.None)]
        [MailIconResourceId("KnownFile", MessageState.Read, AttachmentType.None)]
        FileAttachment = 6,

        /// <summary>
        /// Undefined, at -1, lies outside the 0 to 6 range used by the other members and has no
        /// icon attributes.
        /// </summary>
        Undefined = -1 
    }
}
