/*
 * Wraps one attachment of a mail message so it can appear wherever an IMailInfo item is expected.
 * Nearly every IMailInfo member reads from or writes to the wrapped email, so all wrappers around
 * the same message object share its read, flag, category and saving state. Only the part id and a
 * lower-cased file name belong to the wrapper itself. They feed the unique id, the summary text,
 * and the lookup of the matching JwsAttachment in the message's attachment list.
 */
using QuavaVex.Enums;
using QuavaVex.Util;
using System.Linq;
using Newtonsoft.Json;
using NLog;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;

namespace QuavaVex.Models
{
    public class AttachedMailPart : IUniqueIdAndShallowCopyable, IMailInfo
    {
        static Logger _logger = LogManager.GetLogger("attached mail part");

        /// <summary>
        /// The pass-through members dereference this without a null check, so it must be set before
        /// any of them are read; only GetAttachment tolerates a null email.
        /// </summary>
        public JwsMessageData email { get; set; } // the email that could contain this attachment

        public string partId { get; private set; }

        /// <summary>
        /// Lower-cased once in the constructor; null when no file name was given.
        /// </summary>
        public string searchableFileName { get; private set; }

        /// <summary>
        /// Excluded from JSON serialization, and ShallowCopy leaves it unchanged.
        /// </summary>
        [JsonIgnore]
        public string Url { get; set; }

        /// <summary>
        /// Joins the message id and part id with no separator, e.g. id "m7" and part "2" give
        /// "m72"; GetUniqueId applies the same rule to an instance's own email and partId.
        /// </summary>
        public static string MakeUniqueId(JwsMessageData mail, string partId)
        {
            return mail.id + partId;
        }

        public string GetUniqueId()
        {
            return MakeUniqueId(email, partId);
        }

        /// <summary>
        /// Copies the email reference, part id and file name from another AttachedMailPart, and
        /// ignores any other kind of object. The email object is shared between the two wrappers,
        /// not cloned.
        /// </summary>
        public void ShallowCopy(object other)
        {
            if (other is AttachedMailPart)
            {
                AttachedMailPart rhs = other as AttachedMailPart;
                email = rhs.email;
                partId = rhs.partId;
                searchableFileName = rhs.searchableFileName;
            }
        }

        /// <summary>
        /// ToLower uses the current culture; a null file name stays null instead of throwing.
        /// </summary>
        public AttachedMailPart(JwsMessageData inEmail, string inPartId, string attachmentFileName)
        {
            email = inEmail;
            partId = inPartId;
            searchableFileName = attachmentFileName?.ToLower();

        }

        #region IMailInfo pass-throughs
        public string uid
        {
            get
            {
                return ((IMailInfo)email).uid;
            }
        }

        public string FolderId
        {
            get
            {
                return ((IMailInfo)email).FolderId;
            }
        }

        public string Folder
        {
            get
            {
                return ((IMailInfo)email).Folder;
            }
        }

        public bool? HostKnownFlag
        {
            get
            {
                return ((IMailInfo)email).HostKnownFlag;
            }
        }

        public bool IsKnown
        {
            get
            {
                return ((IMailInfo)email).IsKnown;
            }
        }

        public bool isOathUid
        {
            get
            {
                return ((IMailInfo)email).isOathUid;
            }
        }

        /// <summary>
        /// The setter writes to the wrapped email, so any other wrapper around that same message
        /// object reports the new value too.
        /// </summary>
        public bool IsSaving
        {
            get
            {
                return ((IMailInfo)email).IsSaving;
            }
            set
            {
                ((IMailInfo)email).IsSaving = value;
            }
        }
        public string type
        {
            get
            {
                return ((IMailInfo)email).type;
            }
        }

        public string senderEmail
        {
            get
            {
                return ((IMailInfo)email).senderEmail;
            }
        }

        public string senderName
        {
            get
            {
                return ((IMailInfo)email).senderName;
            }
        }

        public string SortableEmailAddress
        {
            get
            {
                return email.SortableEmailAddress;
            }
        }

        public string To
        {
            get
            {
                return ((IMailInfo)email).To;
            }
        }
        public string subject
        {
            get
            {
                return email.subject;
            }
        }

        public string DisplaySubject
        {
            get
            {
                return email.DisplaySubject;
            }
        }

        public long emailTimestampMs
        {
            get
            {
                return email.emailTimestampMs;
            }
        }

        public System.DateTime emailTimestamp
        {
            get
            {
                return email.emailTimestamp;
            }
        }

        public string LocalTimeStamp
        {
            get
            {
                return email.LocalTimeStamp;
            }
        }

        public string DisplaySender
        {
            get
            {
                return email.DisplaySender;
            }
        }

        public string Location
        {
            get
            {
                return ((IMailInfo)email).Location;
            }
        }

        /// <summary>
        /// The setter writes through to the email, while ChromeType below stays fixed whatever this
        /// value is.
        /// </summary>
        public EmailChromeCategory EmailCategory
        {
            get
            {
                return ((IMailInfo)email).EmailCategory;
            }
            set
            {
                ((IMailInfo)email).EmailCategory = value;
            }
        }

        /// <summary>
        /// Always FileAttachment, so anything keyed on ChromeType treats this row as a file
        /// attachment rather than as a message.
        /// </summary>
        public EmailChromeCategory ChromeType
        {
            get
            {
                return EmailChromeCategory.FileAttachment;
            }
        }

        public bool InDraftsFolder
        {
            get
            {
                return ((IMailInfo)email).InDraftsFolder;
            }
        }

        public void MarkAsUnseen()
        {
            ((IMailInfo)email).MarkAsUnseen();
        }

        public void MarkAsSeen()
        {
            ((IMailInfo)email).MarkAsSeen();
        }

        /// <summary>
        /// Both accessors use the email's own row cache id, so the part and its message share a
        /// single id.
        /// </summary>
        public string RowCacheId
        {
            get
            {
                return email.RowCacheId;
            }

            set
            {
                email.RowCacheId = value;
            }
        }

        public bool IsLocal
        {
            get
            {
                return ((IMailInfo)email).IsLocal;
            }
        }

        public bool IsDraft
        {
            get
            {
                return ((IMailInfo)email).IsDraft;
            }
        }

        public MessageState Status
        {
            get
            {
                return email.Status;
            }
        }

        public bool CanBeSent
        {
            get
            {
                return ((IMailInfo)email).CanBeSent;
            }
        }

        public AttachmentType AttachmentType
        {
            get
            {
                return ((IMailInfo)email).AttachmentType;
            }
        }

        public bool IsOutgoing
        {
            get
            {
                return email.IsOutgoing;
            }
        }

        public bool? IsRead
        {
            get
            {
                return ((IMailInfo)email).IsRead;
            }
        }

        public bool? IsFlagged
        {
            get
            {
                return ((IMailInfo)email).IsFlagged;
            }
        }

        public bool ShowAsOutgoing(bool canContainOutgoing = true)
        {
            return email.ShowAsOutgoing(canContainOutgoing);
        }
        #endregion IMailInfo pass-throughs

        #region properties unique to this wrapper

        /// <summary>
        /// Returns the lower-cased file name, which may be null; AttachmentFileName gives "" in
        /// that case.
        /// </summary>
        public string Summary
        {
            get
            {
                return searchableFileName;
            }
        }

        public string AttachmentFileName => searchableFileName ?? "";

        #endregion

        #region IMailInfo

        /// <summary>
        /// Explicit implementation, visible only through an IMailInfo reference, which lets callers
        /// tell this wrapper from a plain message.
        /// </summary>
        bool IMailInfo.IsAttachment { get { return true; } }

        /// <summary>
        /// Hands back the wrapped message so callers can reach the header object behind the
        /// attachment.
        /// </summary>
        IMailInfo IMailInfo.GetMailHeaderObject()
        {
            return email;
        }
        #endregion IMailInfo

        /// <summary>
        /// Returns the first attachment on the email whose partId matches. Returns null when the
        /// email or its attachment list is null, or when no part matches.
        /// </summary>
        public JwsAttachment GetAttachment()
        {
            return email?.attachments?.FirstOrDefault(attachment => attachment.partId == partId);
        }
    }
}
