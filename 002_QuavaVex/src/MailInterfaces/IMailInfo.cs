using System;
using QuavaVex.Enums;
using QuavaVex.Util;

namespace QuavaVex.MailInterfaces
{
    /// <summary>
    /// Mail Info Interface
    /// Shared properties between squelched mail and read mail
    /// </summary>
    public interface IMailInfo : IBaseMailInfo, IUniqueIdAndShallowCopyable
    {
        bool? HostKnownFlag { get; }
        bool IsKnown { get; }
        bool isOathUid { get; }
        bool IsSaving { get; set; }
        string type { get; }
        string senderEmail { get; }
        string senderName { get; }
        string SortableEmailAddress { get; }
        string To { get; }
        string subject { get; }
        string Summary { get; }
        string DisplaySubject { get; }
        long emailTimestampMs { get; }
        DateTime emailTimestamp { get; }
        string LocalTimeStamp { get; }
        string DisplaySender { get; }
        string Location { get; }
        EmailChromeCategory EmailCategory { get; set; }
        EmailChromeCategory ChromeType { get; }
        bool InDraftsFolder { get; }
        void MarkAsUnseen(); 
        void MarkAsSeen();
        string RowCacheId { get; set; }
        bool IsLocal { get; }
        bool IsDraft { get; }
        MessageState Status { get; }
        bool CanBeSent { get; }
        AttachmentType AttachmentType { get; }
        bool IsOutgoing { get; }
        bool? IsRead { get; }
        bool? IsFlagged { get; }
        bool ShowAsOutgoing(bool canContainOutgoing = true);
        string AttachmentFileName { get; }
        bool IsAttachment { get; }

        /// <summary>
        /// Returns the IMailInfo version of this object if it's a subclass that also contains additional info. Otherwise return this.
        /// </summary>
        IMailInfo GetMailHeaderObject();
    }
}
