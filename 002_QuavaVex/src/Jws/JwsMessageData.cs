/*
 * Holds one mail message in three roles: the object the server's JSON is read into, a LINQ to SQL
 * row of the mailMessages table, and the IMailInfo and IReadMailInfo view the UI reads. Nested
 * objects such as flags, headers, folder, sentStatus, decos and attachments hold the real data.
 * Each [Column] property flattens one of them or stores it as a JSON string, and creates the
 * nested object when written. Several derived values are cached lazily: the interface address
 * lists, attachment kinds, date, category and location. Each stays until a specific setter or
 * reset clears it. The body is fetched through JwsSupport, then AdjustBodyForDisplay strips or
 * inserts blocking keys depending on how far the sender is trusted. ShallowCopy refreshes this
 * instance from another one and raises a Status change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuavaVex.ExtensionMethods;
using JwsMessageId = System.String;
using JwsFolderId = System.String;
using JwsCsId = System.String;
using JwsConversationId = System.String;
using static QuavaVex.MailInterfaces.MailAndBodyInfoExtensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Linq;
using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using MessageState = QuavaVex.Enums.MessageState;

namespace QuavaVex.Jws
{
    /// <summary>
    /// Properties with both [Column] and [JsonIgnore] exist only for database storage. JSON uses
    /// the nested object forms they wrap, so a change through either form is seen by the other.
    /// </summary>
    [Table(Name = "mailMessages")]
    public class JwsMessageData : BindableBase, IMailInfo, IUniqueIdAndShallowCopyable, IReadMailInfo
    {
        private static Logger _logger = LogManager.GetLogger("JwsMailData");

        /// <summary>
        /// Group 1 runs from the tag start up to the whitespace before the attribute, and group 2
        /// is the attribute name and its equals sign. A key placed between them is prefixed onto
        /// the attribute name, e.g. `&lt;img src="a"&gt;` becomes `&lt;img ` + key + `src="a"&gt;`.
        /// </summary>
        private static Regex _replaceImages = new Regex("(<img[^<]*?\\s)(src\\s*=)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex _replaceLinks = new Regex("(<a\\s[^<]*?\\s)(href\\s*=)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches an a or img tag name followed by a non-word character. It only records whether
        /// the fetched raw body had any links or images.
        /// </summary>
        private static Regex _hasLinksOrImages = new Regex("<a\\W|<img\\W", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static long _dataHidingUniqueId = DateTime.Now.Ticks;

        private string _strippingGuid;
        /// <summary>
        /// Markers that AdjustBodyForDisplay inserts into blocked src and href attributes and
        /// removes again when the sender is trusted. The same values are exposed through
        /// IReadMailInfo.StripImagesKey and StripLinksKey.
        /// </summary>
        private string _stripImagesKey;
        private string _stripLinksKey;
        /// <summary>
        /// Set on every non-null AdjustBodyForDisplay pass and read back as
        /// IReadMailInfo.HasBlockedContents, so it reflects the most recent display adjustment
        /// only.
        /// </summary>
        private bool _imagesOrLinksBlocked;
        /// <summary>
        /// Recorded from the raw body when it is fetched, before any filtering. It stays false when
        /// the body was never fetched through this class.
        /// </summary>
        private bool _linksOrImagesfoundInBody;
        private string _localFolderName;
        /// <summary>
        /// Tri-state caches: null means not yet computed from attachments. A value assigned from
        /// the database column is kept and is never recomputed until ResetAttachmentFlags.
        /// </summary>
        private bool? _hasAttachedImages;
        private bool? _hasAttachedNonImages;

        private string _id;
        /// <summary>
        /// The setter also rebuilds the unique id used by IUniqueIdAndShallowCopyable, so assigning
        /// id keeps GetUniqueId in step.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "uid")]
        public string id { get { return _id; } set { _id = value; UpdateshallowCopyableUniqueId(); } }

        [Column(Name = "messageSize")]
        public long? size { get; set; }

        public JwsSentStatus sentStatus { get; set; }
        [Column(Name = "sentStatusString")]
        [JsonIgnore]
        public string sentStatusString
        {
            get
            {
                return sentStatus?.code;
            }
            set
            {
                // Creates a status object only for a non-null code. Writing null when no status
                // exists leaves sentStatus null, so an empty column does not produce an empty
                // status object.
                if (sentStatus == null && value != null)
                {
                    sentStatus = new JwsSentStatus();
                }
                if (sentStatus != null)
                {
                    sentStatus.code = value;
                }
            }
        }
        [Column(Name = "sentStatusCount")]
        [JsonIgnore]
        public int? sentStatusCount
        {
            get
            {
                return sentStatus?.count;
            }
            set
            {
                // Same rule as the code column: a status object is created only when a count is
                // present, and a null count on an existing status is stored as 0.
                if (sentStatus == null && value.HasValue)
                {
                    sentStatus = new JwsSentStatus();
                }
                if (sentStatus != null)
                {
                    sentStatus.count = value ?? 0;
                }
            }
        }

        [Column(Name = "spame")]
        public string spame { get; set; }

        public object captcha { get; set; }
        [Column(Name = "captcha")]
        [JsonIgnore]
        public string captchaJson
        {
            get
            {
                return captcha?.JsonNetSerialize();
            }
            set
            {
                // Blank or whitespace text clears captcha. Any other text is deserialized without
                // a target type, so captcha holds whatever object the JSON helper produces.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    captcha = value.JsonNetDeserialize();
                }
                else
                {
                    captcha = null;
                }
            }
        }

        [Column(Name = "csid")]
        public JwsCsId csid { get; set; }

        private JwsMinimalFolder _folder;
        public JwsMinimalFolder folder
        {
            get
            {
                return _folder;
            }
            set
            {
                // Clearing the cached location here, and in the folderId setter, is what makes
                // Location recompute for the new folder.
                _folder = value;
                _locationString = null;
            }
        }
        [Column(Name = "folderId")]
        [JsonIgnore]
        public JwsFolderId folderId
        {
            get
            {
                return folder?.id;
            }
            set
            {
                // Writing a folder id creates a minimal folder when none exists. Reading folderId
                // on a message without a folder returns null.
                if (folder == null)
                {
                    folder = new JwsMinimalFolder();
                }
                folder.id = value;
                _locationString = null;
            }
        }

        public JwsFlags flags { get; set; }
        [Column(Name = "flags")]
        [JsonIgnore]
        public string flagsJson
        {
            get
            {
                // If the serialized text lacks a closing brace, one is appended. The setter
                // applies the same repair before parsing, e.g. {"read":true becomes {"read":true}
                // before deserializing.
                var trimmedEnd = flags?.JsonNetSerialize();
                if (!string.IsNullOrEmpty(trimmedEnd) && !trimmedEnd.EndsWith("}"))
                {
                    trimmedEnd += "}";
                }
                return trimmedEnd;
            }
            set
            {
                // Null or empty text makes flags null. Trimming first means a value with trailing
                // whitespace still gets its closing-brace check right.
                var trimmed = value?.Trim();
                if (!string.IsNullOrEmpty(trimmed) && !trimmed.EndsWith("}"))
                {
                    trimmed += "}";
                }
                flags = trimmed?.JsonNetDeserialize<JwsFlags>();
            }
        }
        /// <summary>
        /// The five flag columns below share one pattern. The getter never returns null despite the
        /// bool? type, since a missing flags object reads as false. The setter creates flags on
        /// demand and stores null as false.
        /// </summary>
        [Column(Name = "isRead")]
        [JsonIgnore]
        public bool? isRead
        {
            get { return flags?.read == true; }
            set
            {
                if (flags == null) { flags = new JwsFlags(); }
                flags.read = value == true;
            }
        }
        [Column(Name = "isFlagged")]
        [JsonIgnore]
        public bool? isFlagged
        {
            get { return flags?.flagged == true; }
            set
            {
                if (flags == null) { flags = new JwsFlags(); }
                flags.flagged = value == true;
            }
        }
        [Column(Name = "isRecent")]
        [JsonIgnore]
        public bool? isRecent
        {
            get { return flags?.recent == true; }
            set
            {
                if (flags == null) { flags = new JwsFlags(); }
                flags.recent = value == true;
            }
        }
        [Column(Name = "isAnswered")]
        [JsonIgnore]
        public bool? isAnswered
        {
            get { return flags?.answered == true; }
            set
            {
                if (flags == null) { flags = new JwsFlags(); }
                flags.answered = value == true;
            }
        }
        [Column(Name = "isSpam")]
        [JsonIgnore]
        public bool? isSpam
        {
            get { return flags?.spam == true; }
            set
            {
                if (flags == null) { flags = new JwsFlags(); }
                flags.spam = value == true;
            }
        }
        [Column(Name = "isTrustedSender")]
        [JsonIgnore]
        public bool isTrustedSender
        {
            // Trust comes from the addressBook flag. This is the value AdjustBodyForDisplay checks
            // and that HostKnownSender and HostKnownFlag expose.
            get { return flags?.addressBook == true; }
            set
            {
                if (flags == null) { flags = new JwsFlags(); }
                flags.addressBook = value;
            }
        }

        [Column(Name = "snippet")]
        public string snippet { get; set; }

        private JwsHeaders _headers;
        public JwsHeaders headers
        {
            get
            {
                return _headers;
            }
            set
            {
                _headers = value;
                // The four interface address lists are rebuilt only when headers itself is
                // assigned. Null headers or a null list yields an empty list, so
                // IReadMailInfo.from/to/cc/bcc are never null after any headers assignment.
                _IEmailFrom = _headers?.from?.CastList<JwsEmailAddress, IEmailAddress>() ?? new List<IEmailAddress>();
                _IEmailTo = _headers?.to?.CastList<JwsEmailAddress, IEmailAddress>() ?? new List<IEmailAddress>();
                _IEmailCc = _headers?.cc?.CastList<JwsEmailAddress, IEmailAddress>() ?? new List<IEmailAddress>();
                _IEmailBcc = _headers?.bcc?.CastList<JwsEmailAddress, IEmailAddress>() ?? new List<IEmailAddress>();
            }
        }
        private IList<IEmailAddress> _IEmailFrom;
        IList<IEmailAddress> IReadMailInfo.from { get { return _IEmailFrom; } }
        private IList<IEmailAddress> _IEmailTo;
        IList<IEmailAddress> IReadMailInfo.to { get { return _IEmailTo; } }
        private IList<IEmailAddress> _IEmailCc;
        IList<IEmailAddress> IReadMailInfo.cc { get { return _IEmailCc; } }
        private IList<IEmailAddress> _IEmailBcc;
        IList<IEmailAddress> IReadMailInfo.bcc { get { return _IEmailBcc; } }

        [Column(Name = "headers")]
        [JsonIgnore]
        public string headersJson
        {
            get
            {
                // A message without headers serializes as "{}" rather than null, so the headers
                // column always holds JSON text once read.
                return headers?.JsonNetSerialize() ?? "{}";
            }
            set
            {
                // Blank text sets headers to null, which through the headers setter also resets
                // the four address lists to empty lists.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    headers = value.JsonNetDeserialize<JwsHeaders>();
                }
                else
                {
                    headers = null;
                }
            }
        }

        bool IReadMailInfo.HasImagesInBody()
        {
            // A missing body is tested as an empty string, so this returns false rather than
            // throwing.
            return Models.EmailData.FindImgTag.IsMatch(bodyData?.emailBody ?? "");
        }
        bool IReadMailInfo.IsSavedLocal { get { return false; } }

        string IReadMailInfo.MessageId => id;
        string IReadMailInfo.InReplyTo => inReplyTo?.messageReference?.id;
        string IReadMailInfo.StripImagesKey => _stripImagesKey;
        string IReadMailInfo.StripLinksKey => _stripLinksKey;

        void IReadMailInfo.InsertOnSubmit(DataContext userContext)
        {
            // Only queues the row on the given context. LINQ to SQL writes it when that context's
            // SubmitChanges runs.
            Database.Instance.GetTable<JwsMessageData>(userContext).InsertOnSubmit(this);
        }

        string IReadMailInfo.fromAsString { get => fromEmail + "\n" + fromName; }

        private static string CombineEntries(string current, JwsEmailAddress item)
        {
            return current + item?.email;
        }
        /// <summary>
        /// Addresses are concatenated with no separator, e.g. a@x and b@y give "a@xb@y". A null
        /// entry adds nothing, and a missing list gives null.
        /// </summary>
        string IReadMailInfo.toAsString => headers?.to?.Aggregate("", CombineEntries);
        string IReadMailInfo.ccAsString => headers?.cc?.Aggregate("", CombineEntries);
        string IReadMailInfo.bccAsString => headers?.bcc?.Aggregate("", CombineEntries);

        bool? IMailInfo.HostKnownFlag { get { return isTrustedSender; } }
        bool IMailInfo.IsKnown => MailInfoShared.IsKnown(this);

        bool IMailInfo.isOathUid { get => false; }

        bool _isSaving;
        bool IMailInfo.IsSaving { get { return _isSaving; } set { _isSaving = value; } }

        /// <summary>
        /// "I" when any inline attachment exists, otherwise "A" when any other attachment exists,
        /// otherwise empty.
        /// </summary>
        string IMailInfo.type => hasAttachedImages ? "I" : (hasAttachedNonImages ? "A" : string.Empty);
        string IMailInfo.senderEmail => fromEmail;
        string IMailInfo.senderName => fromName;
        IMailInfo IMailInfo.GetMailHeaderObject() { return this; }

        IList<Models.IAttachmentInfo> _IAttachments;
        [JsonIgnore]
        public bool IsOutgoing
        {
            get
            {
                // A message counts as outgoing when it sits in the drafts folder or its from
                // address is one of the user's known aliases.
                return JwsSupport.Instance.DRAFTS_FOLDER == folderId || JwsSupport.Instance.UserMailInfo.IsKnownEmailAlias(fromEmail);
            }
        }
        public bool ShowAsOutgoing(bool canContainOutgoing = true)
        {
            // Messages in the inbox or spam folder never show as outgoing, even when sent from a
            // user alias. Elsewhere IsOutgoing decides.
            if (JwsSupport.Instance.INBOX_FOLDER == folderId ||
                JwsSupport.Instance.SPAM_FOLDER == folderId)
            {
                return false;
            }
            return IsOutgoing;
        }
        [JsonIgnore]
        public string HighlightTextPattern => !MailFolderBase.IsLocalFolderId(folderId) ? "^_" : string.Empty;

        [JsonIgnore]
        public string SortableEmailAddress
        {
            get
            {
                // Outgoing messages sort by first recipient and incoming ones by DisplaySender. A
                // blank recipient falls back to the unknown-sender resource text.
                if (ShowAsOutgoing())
                {
                    string ret = toEmail;
                    if (string.IsNullOrWhiteSpace(ret))
                    {
                        ret = Resources.UnknownSenderAtUnknownDomain;
                    }
                    return ret;
                }
                else
                {
                    return DisplaySender;
                }
            }
        }

        string IMailInfo.To { get => toEmail; }

        [JsonIgnore]
        public string RowCacheId
        {
            get
            {
                // Left-pads to 24 characters with zeros, e.g. "123" gives 21 zeros followed by
                // "123". A null stored value reads as 24 zeros, and values of 24 or more
                // characters pass through unchanged.
                var extraZeros = 24 - (_rowCacheId?.Length ?? 0);
                if (0 < extraZeros)
                {
                    return new string('0', extraZeros) + _rowCacheId;
                }
                return _rowCacheId;
            }
            set
            {
                // The stored column value is padded at write time too, so _rowCacheId holds the
                // padded form.
                var extraZeros = 24 - value.Length;
                if (0 < extraZeros)
                {
                    _rowCacheId = new string('0', extraZeros) + value;
                }
                else
                {
                    _rowCacheId = value;
                }
            }
        }

        bool? IMailInfo.IsRead => isRead;

        bool? IMailInfo.IsFlagged => isFlagged;

        string IMailInfo.AttachmentFileName => null;

        bool IMailInfo.IsAttachment => false;

        [Column(Name = "subject")]
        [JsonIgnore]
        public string subject
        {
            get
            {
                return headers?.subject;
            }
            set
            {
                // Writing a subject creates headers when missing. That assignment goes through the
                // headers setter and so also resets the address lists to empty.
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                headers.subject = value;
            }
        }

        [JsonIgnore]
        public string displaySubject
        {
            get
            {
                string ret = subject;
                if (string.IsNullOrWhiteSpace(ret))
                {
                    ret = Resources.NoSubject;
                }
                return ret;
            }
        }
        string IReadMailInfo.DisplaySubject => displaySubject;
        long IReadMailInfo.timeReceivedMs => JavaDate;
        DateTime IReadMailInfo.timeReceived => JavaDate.ToDateTime();

        public IList<Models.IAttachmentInfo> Attachments
        {
            get
            {
                // Built once on first access from attachments. Replacing attachments later does
                // not refresh this list, and ShallowCopy does not clear it either.
                if (_IAttachments == null)
                {
                    _IAttachments = attachments.CastList<JwsAttachment, Models.IAttachmentInfo>();
                }
                return _IAttachments;
            }
        }
        string IReadMailInfo.PrimaryReplyAddress => fromEmail;

        [JsonIgnore]
        public JwsMessageBody bodyData { get; set; }

        string IReadMailInfo.body
        {
            get
            {
                return bodyData?.emailBody;
            }
            set
            {
                // Writes are dropped when no body has been loaded, since there is no body object
                // to hold the text.
                if (bodyData != null)
                {
                    bodyData.emailBody = value;
                }
            }
        }

        /// <summary>
        /// Replaces the image and link strings with empty
        /// strings if blocking is applicable.
        /// </summary>
        public string AdjustBodyForDisplay(bool forceTrust=false)
        {
            // Returns null when no body is loaded. Otherwise the text goes through the shared
            // display filter before images and links are handled.
            string ret = bodyData?.emailBody;
            if (ret != null)
            {
                TextFilter.Instance.PrepareForDisplay(ref ret);

                // Images and links stay live when the hide setting is off, the caller forces
                // trust, the sender carries the addressBook flag, or the from address is known.
                if (!MailSettings.Instance.HideImagesAndLinksFromUnknown ||
                    forceTrust ||
                    this.isTrustedSender ||
                    MailInfoShared.IsKnownAddress(fromEmail))
                {
                    // Removing the keys undoes any markers inserted by an earlier untrusted pass,
                    // so trusting a sender later restores the original attributes.
                    ret = ret
                        .Replace(_stripImagesKey, "")
                        .Replace(_stripLinksKey, "");
                    _imagesOrLinksBlocked = false;
                }
                else
                {
                    // Prefixes the keys onto every src in img tags and every href in a tags.
                    // Attributes that are not preceded by whitespace inside the tag are not
                    // matched.
                    ret = _replaceImages.Replace(ret, "$1" + _stripImagesKey + "$2");
                    ret = _replaceLinks.Replace(ret, "$1" + _stripLinksKey + "$2");
                    // Blocked is true only when a key actually landed in the text, so a body with
                    // no img or a tags from an unknown sender reports nothing blocked.
                    _imagesOrLinksBlocked = ret.Contains(_stripLinksKey) || ret.Contains(_stripImagesKey);
                }
            }
            return ret;
        }

        /// <summary>
        /// Make us work like a message reader model
        /// </summary>
        public void GetBodyAdjustedForDisplayCallback(bool forceAllowImagesAndLinks, Action<string> adjustedBodyDataCallback, bool autoCacheToDb = true, bool isOnHost = false, bool interpretHtml = true, bool forceRefresh = false)
        {
            // Fetches when nothing is cached or a refresh is forced. The adjusted text reaches the
            // caller only through the callback, from inside the fetch completion.
            if (bodyData == null || forceRefresh)
            {
                string markAsRead = null;
                JwsSupport.Instance.GetMessageBody(id, markAsRead, null, (jwsMessageBody) =>
                {
                    // Scans the raw body before it is stored and adjusted, so the flag reflects
                    // the server's content rather than the filtered text.
                    _linksOrImagesfoundInBody = _hasLinksOrImages.IsMatch(jwsMessageBody.emailBody);
                    bodyData = jwsMessageBody;
                    // Adjusted with the caller's force flag, so forceAllowImagesAndLinks acts as
                    // forceTrust in AdjustBodyForDisplay.
                    var ret = AdjustBodyForDisplay(forceAllowImagesAndLinks);
                    adjustedBodyDataCallback?.Invoke(ret);
                }, null, false, autoCacheToDb, isOnHost || forceRefresh);
            }
            else
            {
                // It's an error to call GetMessageBody in this situation.
                _logger.Warn("JwsMessageData.GetBodyAdjustedForDisplayCallback body data is already available; forceAllowImagesAndLinks: {0}", forceAllowImagesAndLinks);
                var ret = AdjustBodyForDisplay(forceAllowImagesAndLinks);
                adjustedBodyDataCallback?.Invoke(ret);
            }
        }

        Task<string> IReadMailInfo.GetBodyAdjustedForDisplayAsync(bool forceAllowImagesAndLinks = false, Action<IReadMailInfo> bodyLoadedCallback = null, Action<string> adjustedBodyDataCallback = null)
        {
            // Runs on a thread-pool task. It fetches only when no body is cached and has no forced
            // refresh, unlike the callback variant.
            return Task.Run<string>(() =>
            {
                if (bodyData == null)
                {
                    string markAsRead = null;
                    // The completion only stores the body and the links flag. Adjustment happens
                    // after GetMessageBody returns, using whatever bodyData holds at that point.
                    JwsSupport.Instance.GetMessageBody(id, markAsRead, null, (jwsMessageBody) =>
                    {
                        _linksOrImagesfoundInBody = _hasLinksOrImages.IsMatch(jwsMessageBody.emailBody);
                        bodyData = jwsMessageBody;
                    }, null, true, true, false);
                    // Invoked once GetMessageBody returns, whether or not the fetch completion has
                    // stored a body yet.
                    bodyLoadedCallback?.Invoke(this);
                }
                // Yields null when bodyData is still empty here, and both the callback and the
                // task result then receive null.
                string ret = AdjustBodyForDisplay(forceAllowImagesAndLinks);
                adjustedBodyDataCallback?.Invoke(ret);
                return ret;
            });
        }

        bool IReadMailInfo.HostKnownSender { get => isTrustedSender; set => isTrustedSender = value; }
        bool? IReadMailInfo.HostKnownFlag { get { return isTrustedSender; } }
        bool IReadMailInfo.HasBlockedContents { get => _imagesOrLinksBlocked; }

        [JsonIgnore]
        public bool IsSaving { get; set; }
        bool IReadMailInfo.IsFromMe => JwsSupport.Instance.UserMailInfo.IsKnownEmailAlias(fromEmail);
        bool IReadMailInfo.IsDraft => JwsSupport.Instance.DRAFTS_FOLDER == folderId;
        /// <summary>
        /// True when the fetched body had links or images, or when any inline attachment exists
        /// even without a fetched body.
        /// </summary>
        bool IReadMailInfo.HasLinksAndImages => _linksOrImagesfoundInBody || hasAttachedImages;
        /// <summary>
        /// True only for a non-null, non-empty attachments list.
        /// </summary>
        bool IReadMailInfo.HasAttachments => true == attachments?.Any();
        bool IMailInfo.IsDraft => JwsSupport.Instance.DRAFTS_FOLDER == folderId;
        bool IMailInfo.IsLocal => MailFolderBase.IsLocalFolderId(folderId);

        [JsonIgnore]
        public MessageState Status
        {
            get
            {
                // Checked in order. A DEL deco means Deleted. Unread and recent, or any unread
                // message when IsNewOld is off, means New. Otherwise unread or in drafts means
                // Unread, so a read draft shows Unread. Everything else is Read.
                var state = MessageState.Read;
                if (DecoContainsDelete())
                {
                    state = MessageState.Deleted;
                }
                else if (((true == isRecent) || !JwsSupport.IsNewOld) && true != isRead)
                {
                    state = MessageState.New;
                }
                else if (true != isRead || JwsSupport.Instance.DRAFTS_FOLDER == folderId)
                {
                    state = MessageState.Unread;
                }
                return state;
            }
        }

        bool IMailInfo.CanBeSent => !IsSaving;

        [JsonIgnore]
        public long emailTimestampMs => JavaDate;

        [JsonIgnore]
        public string Summary => snippet;

        [JsonIgnore]
        public string DisplaySubject => displaySubject;

        [JsonIgnore]
        public DateTime emailTimestamp => JavaDate.ToDateTime();

        [JsonIgnore]
        public string LocalTimeStamp
        {
            get
            {
                // Converts the millisecond timestamp to local time before formatting, so the shown
                // day can differ from the UTC day near midnight.
                DateTime mailDateTime = JavaDate.ToDateTime();
                mailDateTime = mailDateTime.ToLocalTime();
                return mailDateTime.ToShortDateString();
            }
        }

        [JsonIgnore]
        public string DisplaySender
        {
            get
            {
                string ret = null;
                // The name is skipped when the setting asks for email addresses. A blank name, or
                // the skipped name, falls back to the trimmed email and then to the unknown-sender
                // text.
                if (!MailSettings.Instance.SendersEmailAddress)
                {
                    ret = fromName.RemoveWhitespace(" ", true);
                }
                if (string.IsNullOrWhiteSpace(ret) && !string.IsNullOrWhiteSpace(fromEmail))
                {
                    ret = fromEmail.Trim();
                }
                if (string.IsNullOrWhiteSpace(ret))
                {
                    ret = Resources.UnknownSenderAtUnknownDomain;
                }
                return ret;
            }
        }

        AttachmentType IMailInfo.AttachmentType
        {
            get
            {
                // Both kinds give the combined value, then images alone, then files alone, then
                // None. The kinds come from the cached attachment flags.
                if (hasAttachedImages && hasAttachedNonImages)
                {
                    return AttachmentType.EmbeddedImagesAndFiles;
                }
                if (hasAttachedImages)
                {
                    return AttachmentType.EmbeddedImages;
                }
                if (hasAttachedNonImages)
                {
                    return AttachmentType.Files;
                }
                return AttachmentType.None;
            }
        }

        [JsonIgnore]
        public string LocalFolderName { get; set; }

        private string _locationString;
        [JsonIgnore]
        public string Location
        {
            get
            {
                // Computed once and kept until the folder or folderId setter clears it. A change
                // to LocalFolderName alone does not refresh it.
                if (_locationString == null)
                {
                    var folder = JwsSupport.Instance.GetFolder(folderId);
                    string folderName = folder?.DisplayName ?? "";

                    // A local folder id or any non-empty LocalFolderName selects the on-PC format
                    // filled with LocalFolderName. Otherwise the host format is filled with the
                    // folder's display name, or empty when the folder is unknown.
                    if (MailFolderBase.IsLocalFolderId(folderId) || !string.IsNullOrEmpty(LocalFolderName))
                    {
                        _locationString = string.Format(Resources.MailLocationOnPcFormatString, LocalFolderName);
                    }
                    else
                    {
                        _locationString = string.Format(Resources.MailLocationOnLanravexFormatString, folderName);
                    }
                }
                return _locationString;
            }
        }

        // Override MailInfoShared init for efficiency
        private EmailChromeCategory _emailCategory = EmailChromeCategory.Undefined;
        private EmailChromeCategory emailCategory
        {
            get
            {
                // Resolved once, in priority order: certified, official, spam flag, known sender
                // (None), else unknown. Assigning Undefined through the setter makes the next read
                // resolve again.
                if (EmailChromeCategory.Undefined == _emailCategory)
                {
                    if (IsCertified)
                    {
                        _emailCategory = EmailChromeCategory.Certified;
                    }
                    else if (IsOfficial)
                    {
                        _emailCategory = EmailChromeCategory.Official;
                    }
                    else if (true == flags?.spam)
                    {
                        _emailCategory = EmailChromeCategory.Spam;
                    }
                    else if (MailInfoShared.IsKnown(this))
                    {
                        _emailCategory = EmailChromeCategory.None;
                    }
                    else
                    {
                        _emailCategory = EmailChromeCategory.UnknownMail;
                    }
                }
                return _emailCategory;
            }
            set
            {
                _emailCategory = value;
            }
        }
        EmailChromeCategory IMailInfo.EmailCategory { get => emailCategory; set => emailCategory = value; }
        EmailChromeCategory IMailInfo.ChromeType => emailCategory;

        string IBaseMailInfo.uid => id;

        string IBaseMailInfo.FolderId => folderId;

        bool IMailInfo.InDraftsFolder => JwsSupport.Instance.DRAFTS_FOLDER == folderId;

        private void SetReadFlag(bool isRead)
        {
            // Only a real change writes the flag, and any change also clears recent, so marking
            // seen or unseen takes a message out of the New state.
            if (isRead != this.isRead)
            {
                this.isRead = isRead;
                isRecent = false;
            }
        }

        void IMailInfo.MarkAsUnseen()
        {
            SetReadFlag(false);
        }

        void IMailInfo.MarkAsSeen()
        {
            SetReadFlag(true);
        }

        private List<IEmailAddress> SetInFirstAddress(List<IEmailAddress> addresses,
                                                      string inEmail = null,
                                                      string inName = null)
        {
            if (addresses?.Any() != true)
            {
                IEmailAddress item = new JwsEmailAddress { email = inEmail, name = inName };
                if (addresses != null)
                {
                    addresses.Add(item);
                }
                else
                {
                    addresses = new List<IEmailAddress> { item };
                }
            }
            else
            {
                IEmailAddress item = addresses[0];
                if (inEmail != null)
                {
                    item.Email = inEmail;
                }
                if (inName != null)
                {
                    item.Name = inName;
                }
            }
            return addresses;
        }

        /// <summary>
        /// Backed by the headers from JSON
        /// </summary>
        [Column(Name = "fromEmail")]
        [JsonIgnore]
        public string fromEmail
        {
            // Reads the first from entry. Headers, the from list and its first entry are created
            // on write, so a later fromName write fills the same entry.
            get { return headers?.from?.FirstOrDefault()?.email; }
            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                if (headers.from == null)
                {
                    headers.from = new List<JwsEmailAddress>();
                    // When the from list is newly created, the cached interface list is rebuilt
                    // from it, because the headers setter ran before this list existed.
                    _IEmailFrom = headers.from.CastList<JwsEmailAddress, IEmailAddress>();
                }
                // An empty list gets one new entry holding only the email. Otherwise only the
                // first entry's email is changed and the other entries are kept.
                if (0 == headers.from.Count)
                {
                    headers.from.Add(new JwsEmailAddress { email = value });
                }
                else
                {
                    headers.from[0].email = value;
                }
            }
        }
        /// <summary>
        /// Backed by the headers from JSON
        /// </summary>
        [Column(Name = "fromName")]
        [JsonIgnore]
        public string fromName
        {
            get { return headers?.from?.FirstOrDefault()?.name; }
            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                if (headers.from == null)
                {
                    headers.from = new List<JwsEmailAddress>();
                    _IEmailFrom = headers.from.CastList<JwsEmailAddress, IEmailAddress>();
                }
                if (0 == headers.from.Count)
                {
                    headers.from.Add(new JwsEmailAddress { name = value });
                }
                else
                {
                    headers.from[0].name = value;
                }
            }
        }

        /// <summary>
        /// Backed by the headers from JSON
        /// </summary>
        [JsonIgnore]
        public string replyToEmail
        {
            get { return headers?.replyTo?.FirstOrDefault()?.email; }
            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                // Reply-to works like from and to, but has no cached interface list to refresh.
                if (headers.replyTo == null)
                {
                    headers.replyTo = new List<JwsEmailAddress>();
                }
                if (0 == headers.replyTo.Count)
                {
                    headers.replyTo.Add(new JwsEmailAddress { email = value });
                }
                else
                {
                    headers.replyTo[0].email = value;
                }
            }
        }
        /// <summary>
        /// Backed by the headers from JSON
        /// </summary>
        [JsonIgnore]
        public string replyToName
        {
            get { return headers?.replyTo?.FirstOrDefault()?.name; }
            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                if (headers.replyTo == null)
                {
                    headers.replyTo = new List<JwsEmailAddress>();
                }
                if (0 == headers.replyTo.Count)
                {
                    headers.replyTo.Add(new JwsEmailAddress { name = value });
                }
                else
                {
                    headers.replyTo[0].name = value;
                }
            }
        }

        /// <summary>
        /// Backed by the headers from JSON
        /// </summary>
        [Column(Name = "toEmail")]
        [JsonIgnore]
        public string toEmail
        {
            get { return headers?.to?.FirstOrDefault()?.email; }
            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                if (headers.to == null)
                {
                    headers.to = new List<JwsEmailAddress>();
                    // Same refresh as for from: the interface to list is rebuilt only when the to
                    // list itself is created here.
                    _IEmailTo = headers.to.CastList<JwsEmailAddress, IEmailAddress>();
                }
                if (0 == headers.to.Count)
                {
                    headers.to.Add(new JwsEmailAddress { email = value });
                }
                else
                {
                    headers.to[0].email = value;
                }
            }
        }
        /// <summary>
        /// Backed by the headers from JSON
        /// </summary>
        [Column(Name = "toName")]
        [JsonIgnore]
        public string toName
        {
            get { return headers?.to?.FirstOrDefault()?.name; }
            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                if (headers.to == null)
                {
                    headers.to = new List<JwsEmailAddress>();
                    _IEmailTo = headers.to.CastList<JwsEmailAddress, IEmailAddress>();
                }
                if (0 == headers.to.Count)
                {
                    headers.to.Add(new JwsEmailAddress { name = value });
                }
                else
                {
                    headers.to[0].name = value;
                }
            }
        }

        /// <summary>
        /// Zero means not yet parsed. A parse that yields zero, such as a missing date, is
        /// therefore retried on every read.
        /// </summary>
        private long _cachedJavaDate = 0L;
        [Column(Name = "headersDate")]
        [JsonIgnore]
        public long JavaDate
        {
            get
            {
                if (0L == _cachedJavaDate)
                {
                    // Reading the date creates empty headers on a message that has none, as a side
                    // effect of the getter.
                    if (headers == null)
                    {
                        headers = new JwsHeaders();
                    }
                    // The internal date takes precedence, and the header date is used only when no
                    // internal date exists.
                    string date = headers?.internalDate;
                    if (date == null)
                    {
                        date = headers?.date;
                    }

                    string rfc3501Date = date;
                    // Text without a colon is taken as seconds and scaled to milliseconds, e.g.
                    // "1500" gives 1500000. Null converts to 0, which leaves the cache unset.
                    if (true != rfc3501Date?.Contains(":"))
                    {
                        _cachedJavaDate = Convert.ToInt64(rfc3501Date) * 1000;
                    }
                    else
                    {
                        // From the format: "date":"2019-Dec-09 14:57:36-0600"
                        try
                        {
                            // Splitting on dash, plus, colon and space yields year, month name,
                            // day, hour, minute, second and an optional offset. An offset such as
                            // -0600 becomes a seventh word "0600".
                            string[] words = rfc3501Date.Split(new[] { '-', '+', ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // The month name must be a key in _monthLookup. An unknown name,
                            // missing parts or non-numeric parts throw, and the catch below
                            // handles them.
                            DateTime check = new DateTime(Convert.ToInt32(words[0]),
                                                            Convert.ToInt32(_monthLookup[words[1]]),
                                                            Convert.ToInt32(words[2]),
                                                            Convert.ToInt32(words[3]),
                                                            Convert.ToInt32(words[4]),
                                                            Convert.ToInt32(words[5]));
                            if (7 <= words.Length)
                            {
                                // Turns hhmm into minutes: 0600 gives 600, remainder 0, 6 hours,
                                // 360 minutes, and 0530 gives 5*60+30 = 330.
                                int minutesOffset = Convert.ToInt32(words[6]);
                                int offsetMinutesPart = minutesOffset % 100;
                                minutesOffset /= 100;
                                minutesOffset *= 60;
                                minutesOffset += offsetMinutesPart;
                                // The sign is read from the character five places from the end, so
                                // the offset must be four digits at the end of the text.
                                // Subtracting a negative offset adds it, e.g. -0600 adds six
                                // hours, converting the local clock time to UTC.
                                if ('-' == rfc3501Date[rfc3501Date.Length - 5]) minutesOffset = -minutesOffset;
                                check = check.Subtract(new TimeSpan(0, minutesOffset, 0));
                            }
                            _cachedJavaDate = check.ToJavaTime();
                        }
                        catch (Exception ex)
                        {
                            // Any parse failure is logged and replaced by the current time, which
                            // is then cached so the message keeps that time.
                            _logger.Warn(ex, "Unable to convert rfc3501 date: {0}", rfc3501Date);
                            _cachedJavaDate= DateUtil.JavaTimeNow();
                        }
                    }
                }
                return _cachedJavaDate;
            }

            set
            {
                if (headers == null)
                {
                    headers = new JwsHeaders();
                }
                // Stores whole seconds as text, truncating milliseconds, e.g. 1234567 becomes
                // "1234". The getter reads it back through the non-colon branch.
                headers.internalDate = $"{value / 1000}";
            }
        }

        /// <summary>
        /// Keys are case-sensitive three-letter English month abbreviations, as used by the date
        /// parser above.
        /// </summary>
        private static Dictionary<string, int> _monthLookup = new Dictionary<string, int>()
        {
            {"Jan", 1 },
            {"Feb", 2 },
            {"Mar", 3 },
            {"Apr", 4 },
            {"May", 5 },
            {"Jun", 6 },
            {"Jul", 7 },
            {"Aug", 8 },
            {"Sep", 9 },
            {"Oct", 10 },
            {"Nov", 11 },
            {"Dec", 12 }
        };

        public bool newMessage { get; set; } = true;
        public JwsInReplyTo inReplyTo { get; set; }
        [Column(Name = "conversationId")]
        public JwsConversationId conversationId { get; set; }
        public string[] unsetFields { get; set; }
        public List<JwsMessageDeco> decos { get; set; }
        [Column(Name = "decos")]
        [JsonIgnore]
        public string decosJson
        {
            get
            {
                return decos?.JsonNetSerialize();
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    decos = value.JsonNetDeserialize<List<JwsMessageDeco>>();
                }
                else
                {
                    decos = null;
                }
            }
        }
        public bool DecoContainsDelete()
        {
            // A deco whose id is exactly "DEL" marks the message deleted for Status. Null decos or
            // null entries count as no delete.
            return decos?.Any(deco => "DEL" == deco?.id) ?? false;
        }

        public JArray schemaOrg { get; set; }
        [Column(Name = "schemaOrg")]
        [JsonIgnore]
        public string schemaOrgJson
        {
            get
            {
                // Missing data serializes as an empty string rather than null, unlike the other
                // JSON columns.
                return schemaOrg?.JsonNetSerialize() ?? string.Empty;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    try
                    {
                        schemaOrg = JArray.Parse(value);
                    }
                    catch (Exception ex)
                    {
                        // Invalid JSON is logged and schemaOrg keeps its previous value rather
                        // than being cleared.
                        _logger.Error(ex, "Problem parsing - {0}", value);
                    }
                }
                else
                {
                    schemaOrg = null;
                }
            }
        }

        /// <summary>
        /// Searches the schemaOrg data at any depth for schema.antispamStatus. It only acts when
        /// that value is an array and looks for the first element whose text ends with the given
        /// suffix. A null or empty suffix always returns false.
        /// </summary>
        private bool AntispamStatusFind(string desiredStatusStringEnd, bool remove)
        {
            JToken found = null;
            if (!string.IsNullOrEmpty(desiredStatusStringEnd))
            {
                var matches = schemaOrg?.SelectToken("$..schema.antispamStatus") as JArray;
                if (matches != null)
                {
                    foreach (var item in matches)
                    {
                        if (item?.ToString()?.EndsWith(desiredStatusStringEnd) == true)
                        {
                            found = item;
                            break;
                        }
                    }
                }
                // Removal takes only the first matching element, so repeated entries with the same
                // ending need repeated calls.
                if (remove && found != null)
                {
                    matches.Remove(found);
                }
            }
            return found != null;
        }
        public bool RemoveAntispamStatus(string desiredStatusStringEnd)
        {
            return AntispamStatusFind(desiredStatusStringEnd, true);
        }
        public bool HasAntispamStatus(string desiredStatusStringEnd)
        {
            return AntispamStatusFind(desiredStatusStringEnd, false);
        }

        public double? rankScore { get; set; }

        public List<JwsAttachment> attachments { get; set; }
        [Column(Name = "messageAttachments")]
        [JsonIgnore]
        public string attachmentsJson
        {
            get { return attachments?.JsonNetSerialize(); }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    attachments = value.JsonNetDeserialize<List<JwsAttachment>>();
                }
                else
                {
                    attachments = null;
                }
            }
        }

        [Column(Name = "hasAttachedImages")]
        [JsonIgnore]
        public bool hasAttachedImages
        {
            get
            {
                // Computed at most once: the first inline attachment sets the cache to true and
                // returns early, and none leaves it false. Without attachments the result is false
                // and nothing is cached.
                if (null != attachments && false == _hasAttachedImages.HasValue)
                {
                    _hasAttachedImages = false;
                    foreach (var attachment in attachments)
                    {
                        // Inline disposition is the only test for an image, so an inline
                        // attachment of any kind counts here.
                        if ("inline" == attachment.disposition)
                        {
                            _hasAttachedImages = true;
                            return true;
                        }
                    }
                }
                return _hasAttachedImages ?? false;
            }
            set
            {
                _hasAttachedImages = value;
            }
        }

        [Column(Name = "hasAttachedNonImages")]
        [JsonIgnore]
        public bool hasAttachedNonImages
        {
            get
            {
                if (null != attachments && false == _hasAttachedNonImages.HasValue)
                {
                    _hasAttachedNonImages = false;
                    foreach (var attachment in attachments)
                    {
                        // Any disposition other than inline, including null, counts as a non-image
                        // attachment.
                        if ("inline" != attachment.disposition)
                        {
                            _hasAttachedNonImages = true;
                            return true;
                        }
                    }
                }
                return _hasAttachedNonImages ?? false;
            }
            set
            {
                _hasAttachedNonImages = value;
            }
        }

        /// <summary>
        /// Clearing both caches makes the next read recompute from attachments. This matters after
        /// attachments change or after values loaded from the columns.
        /// </summary>
        public void ResetAttachmentFlags()
        {
            _hasAttachedNonImages = null;
            _hasAttachedImages = null;
        }

        [Column(Name = "attachmentCount")]
        public int? attachmentCount { get; set; }
        [Column(Name = "downloadAllUrl")]
        public string downloadAllUrl { get; set; }

        public JwsClassification classification { get; set; }
        [Column(Name = "classification")]
        [JsonIgnore]
        public string classificationJson
        {
            get { return classification?.JsonNetSerialize(); }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    classification = value.JsonNetDeserialize<JwsClassification>();
                }
                else
                {
                    classification = null;
                }
            }
        }

        public List<JwsVerifiedDomain> verifiedDomains { get; set; }
        [Column(Name = "verifiedDomains")]
        [JsonIgnore]
        public string verifiedDomainsJson
        {
            get { return verifiedDomains?.JsonNetSerialize(); }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    verifiedDomains = value.JsonNetDeserialize<List<JwsVerifiedDomain>>();
                }
                else
                {
                    verifiedDomains = null;
                }
            }
        }

        private static readonly HashSet<string> _certifiedDomains = new HashSet<string>
        {
            "message.mailhost.example",
            "email.mailhost.example",
            "comms.mailhost-net.example"
        };
        private static readonly HashSet<string> _officialDomains = new HashSet<string>
        {
            "dc2.mailhost.example",
            "cc.mailhost.example",
            "email.mailhost-net.example",
            "email.partner-one.example",
            "email.partner-two.example",
            "comms.partner-three.example",
        };
        public static bool IsDomainCertified(string domain)
        {
            return _certifiedDomains.Contains(domain);
        }
        public static bool IsDomainOfficial(string domain)
        {
            return _officialDomains.Contains(domain);
        }
        /// <summary>
        /// Only the first verified domain is checked against the fixed domain sets. Without
        /// verified domains both properties are false.
        /// </summary>
        [JsonIgnore]
        public bool IsCertified => IsDomainCertified(verifiedDomains?.FirstOrDefault()?.domain);
        [JsonIgnore]
        public bool IsOfficial => IsDomainOfficial(verifiedDomains?.FirstOrDefault()?.domain);

        public bool? matched { get; set; }
        [Column(Name = "modSeq")]
        public long? modSeq { get; set; }
        [Column(Name = "changedTime")]
        public long? changedTime { get; set; }
        [Column(Name = "rowCacheId")]
        [JsonIgnore]
        public string _rowCacheId { get; set; }

        /// <summary>
        /// The getter never yields null, and writing null stores false.
        /// </summary>
        private bool _isIncomplete = false;
        [Column(Name = "isIncomplete")]
        [JsonIgnore]
        public bool? isIncomplete { get { return _isIncomplete; } set { _isIncomplete = value ?? false; } }

        string IReadMailInfo.uid { get => id; set => id = value; }

        private string GetFolderName()
        {
            bool isLocal = MailFolderBase.IsLocalFolderId(folderId);
            // Local folders are named by their id itself. Other ids are looked up through
            // JwsSupport, giving null for an unknown folder.
            return isLocal ? folderId : JwsSupport.Instance.GetFolder(folderId)?.name;
        }
        string IBaseMailInfo.Folder => GetFolderName();
        /// <summary>
        /// Setting the folder name registers a folder with the current folderId and the new name
        /// through JwsSupport. It does not change this message's folder.
        /// </summary>
        string IReadMailInfo.Folder { get => GetFolderName(); set => JwsSupport.Instance.SetFolder(new JwsFolder { id = folderId, name = value }); }

        private string _testingIdExtension;

        [JsonIgnore]
        public string TestingIdExtension
        {
            get
            {
                return _testingIdExtension;
            }

            set
            {
                _testingIdExtension = value;
                UpdateshallowCopyableUniqueId();
            }
        }

        private string _shallowCopyableUniqueId;
        private void UpdateshallowCopyableUniqueId()
        {
            // The unique id is the message id, or the id followed by the testing extension when
            // one is set, e.g. "42" and "-t" give "42-t".
            if (string.IsNullOrEmpty(TestingIdExtension))
            {
                _shallowCopyableUniqueId = _id;
            }
            else
            {
                _shallowCopyableUniqueId = _id + TestingIdExtension;
            }
        }

        string IUniqueIdAndShallowCopyable.GetUniqueId()
        {
            // Local folders append a space and the folder id, so the same message id in two local
            // folders gives two distinct unique ids.
            return MailFolderBase.IsLocalFolderId(folder?.id) ? _shallowCopyableUniqueId + " " + folderId : _shallowCopyableUniqueId;
        }

        void IUniqueIdAndShallowCopyable.ShallowCopy(object other)
        {
            // A null or non-matching source clears every copied member to null, with newMessage
            // falling back to true.
            var source = other as JwsMessageData;
            // Assigning id and then TestingIdExtension rebuilds the unique id twice, and the
            // second rebuild leaves it matching the source.
            id = source?.id;
            TestingIdExtension = source?.TestingIdExtension;
            size = source?.size;
            sentStatus = source?.sentStatus;
            spame = source?.spame;
            captcha = source?.captcha;
            csid = source?.csid;
            folder = source?.folder;
            flags = source?.flags;
            snippet = source?.snippet;
            // Nested objects are assigned by reference, so both instances share the same headers,
            // flags, attachments and similar objects afterwards. This assignment also rebuilds the
            // address lists.
            headers = source?.headers;
            newMessage = source?.newMessage ?? true;
            inReplyTo = source?.inReplyTo;
            conversationId = source?.conversationId;
            unsetFields = source?.unsetFields;
            decos = source?.decos;
            rankScore = source?.rankScore;
            attachments = source?.attachments;
            attachmentCount = source?.attachmentCount;
            downloadAllUrl = source?.downloadAllUrl;
            classification = source?.classification;
            verifiedDomains = source?.verifiedDomains;
            matched = source?.matched;
            modSeq = source?.modSeq;
            changedTime = source?.changedTime;
            RowCacheId = source?.RowCacheId;
            isIncomplete = source?.isIncomplete;

            // Status depends on several copied members, so one change notification covers it.
            // Cached values such as the attachment list, category, date and body are not copied
            // and keep this instance's state.
            OnPropertyChanged(() => Status);
        }
    }
}
