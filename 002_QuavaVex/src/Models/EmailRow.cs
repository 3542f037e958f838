/*
 * Represents one mail header row and is mapped through LINQ to SQL attributes onto the emailList
 * table. It also serves as a bindable object for the UI. A row is filled from a positional object
 * array read from a cache (LoadFromRow, decoded by the COLUMN_* indices), from another row
 * (LoadFromOther, ShallowCopy), or from the database by uid (Load, InsertOrReplace). RowCacheId
 * also acts as a state marker: "0" means saved and "1" means temp, MakeCacheIdCurrent will not
 * overwrite either, and any other value means a cached row. Changes to the read, brand-new and
 * deleted flags raise notification for the derived Status, while ChromeType, Folder and Location
 * are computed from stored columns plus shared mail-model state.
 */
using System;
using System.Data.Linq.Mapping;
using System.Linq;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

namespace QuavaVex.Models
{
    [Table(Name = "emailList")]
    public class EmailRow : BindableBase, IMailInfo, IBaseMailInfo, IUniqueIdAndShallowCopyable
    {
        #region Fields (2)
        /// <summary>
        /// Used only by RemoveCachedEmilRowsInFolder, to log a failed bulk delete.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("EmailRow");

        // Very lazy, we just need unique values that auto-increment only.
        // Use this mainly to support stable list ordering.
        private static long orderIdGeneration = DateUtil.JavaTimeNow();
        /// <summary>
        /// Cached result of ChromeType, where Undefined means "not computed yet". LoadFromRow and
        /// LoadFromOther reset it to Undefined so that ChromeType is derived again from the new
        /// EmailCategory.
        /// </summary>
        private QuavaVex.Enums.EmailChromeCategory _chromeType = QuavaVex.Enums.EmailChromeCategory.Undefined;
        #endregion

        #region Constructors (2)
        /// <summary>
        /// Constructor for new email rows either invented out of thin air, OR from explicit job.
        /// </summary>
        public EmailRow()
        {
            // Each new row takes the next value of a shared counter, which is seeded with the
            // current time in milliseconds. If the seed is N, the first row gets "~N" and the next
            // gets "~N+1", so new rows stay distinct and sort in creation order.
            uid = string.Format(TEMP_UID_FORMAT, orderIdGeneration++);
            HostKnownFlag = true;
            IsFromMe = false;
            IsDraft = false;
            // RowCacheId is still null at this point, so MakeCacheIdCurrent always assigns here
            // and the row starts as cached with "-unknown-".
            MakeCacheIdCurrent(UNKNOWN_CACHE);
            isRead = isDeleted = false;
            isBrandNew = true;
            AttachmentType = AttachmentType.None;
            // Uses None rather than Undefined, so ChromeType resolves to None for a new row.
            EmailCategory = EmailChromeCategory.None;
        }

        /// <summary>
        /// Constructor for email rows loaded from cache
        /// </summary>
        /// <param name="row"></param>
        public EmailRow(object[] row, string cacheId = UNKNOWN_CACHE)
        {
            // The id is set directly and LoadFromRow gets null, which makes it skip
            // MakeCacheIdCurrent. As a result this value is kept even when it is the saved "0" or
            // temp "1" marker.
            RowCacheId = cacheId;
            LoadFromRow(row, null);
        }
        #endregion

        #region Properties (49)
        /// <summary>
        /// Blank or whitespace ids return null without opening a context. Otherwise the row is
        /// looked up by uid in the active user's context. SingleOrDefault gives null when nothing
        /// matches and throws when more than one row matches.
        /// </summary>
        public static EmailRow Load(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                using (var context = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true))
                {
                    return
                        Database.Instance.GetTable<EmailRow>(context)
                            .Where(r => r.uid == id)
                            .SingleOrDefault();
                }
            }
            else return null;
        }

        /// <summary>
        /// Rows with different uids are reported as unchanged. For the same uid it compares flags,
        /// folder, location, summary and subject, but not sender, timestamp or To. Reading
        /// ChromeType on either row may compute and cache that row's value.
        /// </summary>
        public bool IsStateChanged(EmailRow other)
        {
            bool changed = false;
            if (this.uid == other.uid)
            {
                changed =
                    this.type != other.type ||
                    ChromeType != other.ChromeType ||
                    AttachmentType != other.AttachmentType ||
                    HostKnownFlag != other.HostKnownFlag ||
                    IsFromMe != other.IsFromMe ||
                    IsDraft != other.IsDraft ||
                    IsBrandNew != other.IsBrandNew ||
                    IsRead != other.IsRead ||
                    IsDeleted != other.IsDeleted ||
                    IsSaved != other.IsSaved ||
                    Folder != other.Folder ||
                    FolderId != other.FolderId ||
                    Location != other.Location ||
                    Summary != other.Summary ||
                    subject != other.subject;
            }

            return changed;
        }

        public void LoadFromRow(object[] row, string cacheId = UNKNOWN_CACHE)
        {
            // Read first because both the deleted test and SetLocation depend on it.
            string folderName = (string)row[COLUMN_FOLDER];
            Summary = Convert.ToString(row[COLUMN_SUMMARY]).Trim();
            uid = (string)row[COLUMN_ID];
            this.isOathUid = EmailModel.Instance.AccountMigratedToOath;
            // Gives "I" when the embed cell is positive, otherwise "A" when the attachment cell is
            // positive, otherwise "". Embed wins when both are set. These cells are unboxed
            // straight to int, so they must hold ints.
            type = (int)row[COLUMN_HAS_EMBED] > 0 ? "I" : (int)row[COLUMN_HAS_ATTACHMENT] > 0 ? "A" : "";
            senderEmail = (string)row[COLUMN_ADDRESS];
            senderName = (string)row[COLUMN_DISPLAY_NAME];
            subject = (string)row[COLUMN_SUBJECT];
            // The cache stores milliseconds as a long, and emailTimestampMs converts back the same
            // way.
            emailTimestamp = DateUtil.ToDateTime((long)row[COLUMN_TIMESTAMP]);
            AttachmentType = ParseAttachmentType(row);
            EmailCategory = ParseEmailChromeCategory(row);
            _chromeType = QuavaVex.Enums.EmailChromeCategory.Undefined;
            IsRead = Convert.ToBoolean(row[COLUMN_IS_READ]);
            // Brand new is the inverse of the read-copy cell, so a row whose copy cell is false
            // counts as new.
            IsBrandNew = !Convert.ToBoolean(row[COLUMN_IS_READ_COPY]);
            IsDraft = Convert.ToBoolean(row[COLUMN_IS_DRAFT]);
            // Deleted is derived from the folder name, compared case-insensitively with the
            // Deleted folder type's string, not from a column.
            IsDeleted = string.Compare(folderName, MailFolderType.Deleted.GetJasType(), true) == 0;
            HostKnownFlag = Convert.ToBoolean(row[COLUMN_IS_KNOWN]);
            IsFromMe = Convert.ToBoolean(row[COLUMN_IS_FROM_ME]);
            SpamReason = row[COLUMN_SPAM_REASON].ToString();
            // A null cacheId keeps the current RowCacheId. Even a non-null id cannot replace a
            // saved or temp marker.
            if (cacheId != null)
                MakeCacheIdCurrent(cacheId);

            FolderId = row[COLUMN_FOLDER_ID].ToString();
            // Rows from the cache are always non-local. SetLocation also writes StoredFolderName
            // and takes the last '/' segment of the name for Location.
            SetLocation(false, folderName);

            To = (string)row[COLUMN_TO];
            
        }

        /// <summary>
        /// Copies only when this row has no uid yet or both uids match, and returns whether it
        /// copied. The uid and isOathUid are never copied, so a null uid stays null.
        /// </summary>
        public bool LoadFromOther(EmailRow other, string cacheId = UNKNOWN_CACHE)
        {
            //If no UID or if the uids are the same. then we're done
            if (uid == null || uid == other.uid)
            {
                type = other.type;
                senderEmail = other.senderEmail;
                senderName = other.senderName;
                subject = other.subject;
                emailTimestamp = other.emailTimestamp;
                AttachmentType = other.AttachmentType;
                EmailCategory = other.EmailCategory;
                _chromeType = QuavaVex.Enums.EmailChromeCategory.Undefined;
                IsBrandNew = other.IsBrandNew;
                IsRead = other.IsRead;
                IsDeleted = other.IsDeleted;
                IsFromMe = other.IsFromMe;
                IsDraft = other.IsDraft;
                HostKnownFlag = other.HostKnownFlag;
                SpamReason = other.SpamReason;

                // Think we must avoid iterating rowchacheid if it's 0 (saved).
                if (cacheId != null)
                    MakeCacheIdCurrent(cacheId);

                // Folder is read through the other row's getter, which may first refresh that
                // row's StoredFolderName from the folder tree. Location can be assigned here
                // despite its private setter because access is per class. IsLocal is not copied.
                Folder = other.Folder;
                FolderId =  other.FolderId;
                Location = other.Location;

                To = other.To;
                Summary = other.Summary;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Combines the two flag cells: both set gives EmbeddedImagesAndFiles, embed only gives
        /// EmbeddedImages, attachment only gives Files, and neither gives None.
        /// </summary>
        private AttachmentType ParseAttachmentType(object[] row)
        {
            bool hasAttachments = Convert.ToBoolean(row[COLUMN_HAS_ATTACHMENT]);
            bool hasEmbeddedImages = Convert.ToBoolean(row[COLUMN_HAS_EMBED]);

            if (hasAttachments && hasEmbeddedImages)
            {
                return AttachmentType.EmbeddedImagesAndFiles;
            }
            else if (hasEmbeddedImages)
            {
                return AttachmentType.EmbeddedImages;
            }
            else if (hasAttachments)
            {
                return AttachmentType.Files;
            }

            return AttachmentType.None;
        }

        /// <summary>
        /// The first match wins, in this order: official, certified, voicemail, spam folder
        /// (case-insensitive, with a null folder treated as ""), then unknown sender. Unknown
        /// sender needs both the row's known flag and the shared address check to reject the
        /// sender. For example, an official row in the spam folder is Official.
        /// </summary>
        private EmailChromeCategory ParseEmailChromeCategory(object[] row)
        {
            if (Convert.ToBoolean(row[COLUMN_IS_OFFICIAL]))
            {
                return EmailChromeCategory.Official;
            }
            else if (Convert.ToBoolean(row[COLUMN_IS_CERTIFIED]))
            {
                return EmailChromeCategory.Certified;
            }
            else if (Convert.ToBoolean(row[COLUMN_IS_VOICEMAIL]))
            {
                return EmailChromeCategory.VoiceMail;
            }
            else if (string.Compare((row[COLUMN_FOLDER] ?? "").ToString(), EmailModel.spamFolderName, true) == 0)
            {
                return EmailChromeCategory.Spam;
            }
            else if (!Convert.ToBoolean(row[COLUMN_IS_KNOWN]) && !MailInfoShared.IsKnownAddress((string)row[COLUMN_ADDRESS]))
            {
                return EmailChromeCategory.UnknownMail;
            }
            return EmailChromeCategory.None;
        }


        /// <summary>
        /// Saved ("0") and temp ("1") markers stay in place, so a row marked by Save or MakeTemp
        /// keeps that state across reloads. Any other current value, including null, is replaced by
        /// id.
        /// </summary>
        public void MakeCacheIdCurrent(string id = UNKNOWN_CACHE)
        {
            if (RowCacheId != CACHE_TEMP_FLAG && RowCacheId != CACHE_SAVED_FLAG)
            {
                RowCacheId = id;
            }
        }

        /// <summary>
        /// Makes IsTemp true and IsCached false. MakeCacheIdCurrent will not undo this.
        /// </summary>
        public void MakeTemp()
        {
            RowCacheId = CACHE_TEMP_FLAG;
        }

        /// <summary>
        /// Makes IsSaved true, which IsStateChanged compares. MakeCacheIdCurrent will not undo this
        /// either.
        /// </summary>
        public void Save()
        {
            RowCacheId = CACHE_SAVED_FLAG;
        }
        private static long _getNewRowCacheTime()
        {
            return DateUtil.JavaTimeNow();
        }

        /// <summary>
        /// The IsRead setter already raises Status when the value changes. This extra raise fires
        /// even if the row was already unread. IsBrandNew is left unchanged.
        /// </summary>
        public void MarkAsUnseen()
        {
            IsRead = false;
            OnPropertyChanged(() => Status);
        }

        /// <summary>
        /// Clears brand-new and sets read, so Status becomes Read unless the row is deleted or sits
        /// in the Drafts folder.
        /// </summary>
        public void MarkAsSeen()
        {
            IsBrandNew = false;
            IsRead = true;
            OnPropertyChanged(() => Status);
        }

        bool isSaving;
        /// <summary>
        /// CanBeSent is the negation of this flag.
        /// </summary>
        public bool IsSaving
        {
            get
            {
                return isSaving;
            }
            set
            {
                SetProperty(ref isSaving, value);
            }
        }

        /// <summary>
        /// A dummy uid we can use to generate temp rows AND help sort by submission order:
        /// </summary>
        private const string TEMP_UID_FORMAT = "~{0}";

        /// <summary>
        /// UID:
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "uid")]
        public string uid { get; set; }

        /// <summary>
        /// Set by LoadFromRow from the shared model's migration flag, not from a row cell.
        /// </summary>
        [Column(Name = "isOathUid")]
        public bool isOathUid { get; set; }

        /// <summary>
        /// I = IM attachment = 1; A = stationery.  Blank==unknown if word attachment or not!
        /// </summary>
        [Column(Name = "type")]
        public string type { get; set; }

        /// <summary>
        /// The actual senders email address:
        /// </summary>
        [Column(Name = "senderEmail")]
        public string senderEmail { get; set; }

        [Column(Name = "senderName")]
        public string senderName { get; set; }

        [Column(Name = "subject")]
        public string subject { get; set; }

        [Column(Name = "summary")]
        public string Summary { get; set; }

        /// <summary>
        /// Collapses whitespace in the subject using RemoveWhitespace with " " and trims the
        /// result. A blank subject shows the NoSubject resource.
        /// </summary>
        public string DisplaySubject
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(subject))
                {
                    return subject.RemoveWhitespace(" ", false).Trim();
                }
                return Resources.NoSubject;
            }
        }

        /// <summary>
        /// Shows the name unless settings ask for sender addresses. If that is blank it falls back
        /// to the trimmed address, then to the unknown-sender resource. For example, with the
        /// setting off, a name of "  " and an address of "a@b", the result is "a@b".
        /// </summary>
        public string DisplaySender
        {
            get
            {
                string sender = null;
                if (!MailSettings.Instance.SendersEmailAddress)
                {
                    sender = senderName.RemoveWhitespace(" ", true);
                }
                if (string.IsNullOrWhiteSpace(sender) && !string.IsNullOrWhiteSpace(senderEmail))
                {
                    sender = senderEmail.Trim();
                }
                if (string.IsNullOrWhiteSpace(sender))
                {
                    return Resources.UnknownSenderAtUnknownDomain;
                }
                return sender;
            }
        }


        /// <summary>
        /// Not mapped itself; it is stored through emailTimestampMs.
        /// </summary>
        public DateTime emailTimestamp { get; set; }

        /// <summary>
        /// Persists the timestamp as milliseconds via DateUtil, and the setter converts back to
        /// DateTime.
        /// </summary>
        [Column(Name = "timestamp")]
        public long emailTimestampMs
        {
            get
            {
                return DateUtil.ToJavaTime(emailTimestamp);
            }
            set
            {
                emailTimestamp = DateUtil.ToDateTime(value);
            }
        }

        [Column(Name = "emailCategory")]
        public QuavaVex.Enums.EmailChromeCategory EmailCategory { get; set; }
        /// <summary>
        /// Computed lazily from EmailCategory, but UnknownMail is shown as None once IsKnown says
        /// the sender is known. The result is cached until LoadFromRow or LoadFromOther resets it,
        /// so a later change to EmailCategory alone does not update it.
        /// </summary>
        public QuavaVex.Enums.EmailChromeCategory ChromeType
        {
            get
            {
                if (QuavaVex.Enums.EmailChromeCategory.Undefined == _chromeType)
                {
                    _chromeType = EmailCategory;
                    if (QuavaVex.Enums.EmailChromeCategory.UnknownMail == _chromeType && IsKnown)
                    {
                        _chromeType = QuavaVex.Enums.EmailChromeCategory.None;
                    }
                }

                return _chromeType;
            }
        }
        
        [Column(Name = "attachmentType")]
        public QuavaVex.Enums.AttachmentType AttachmentType { get; set; }

        /// <summary>
        /// Nullable only for the column mapping. A null assigned here is stored as false, so the
        /// getter never returns null. IsFromMe and IsDraft follow the same rule.
        /// </summary>
        bool _HostKnownFlag;
        [Column(Name = "isKnown")]
        public bool? HostKnownFlag
        {
            get { return _HostKnownFlag; }
            set { _HostKnownFlag = value ?? false; }
        }

        /// <summary>
        /// Delegates to the shared known-sender rule, passing this row.
        /// </summary>
        public bool IsKnown
        {
            get
            {
                return MailInfoShared.IsKnown(this);
            }
        }

        bool _IsFromMe;
        [Column(Name = "IsFromMe")]
        public bool? IsFromMe
        {
            get { return _IsFromMe; }
            set { _IsFromMe = value ?? false; }
        }

        bool _IsDraft;
        [Column(Name = "IsDraft")]
        public bool? IsDraft
        {
            get { return _IsDraft; }
            set { _IsDraft = value ?? false; }
        }

        /// <summary>
        /// Gives IMailInfo a non-nullable view of the same backing field.
        /// </summary>
        bool IMailInfo.IsDraft
        {
            get { return _IsDraft; }
        }

        /// <summary>
        /// The setter is protected and raises Status only when the stored value actually changes.
        /// Null becomes false.
        /// </summary>
        bool isBrandNew;
        [Column(Name = "isBrandNew")]
        public bool? IsBrandNew
        {
            get
            {
                return isBrandNew;
            }
            protected set
            {
                if (SetProperty(ref isBrandNew, value ?? false))
                {
                    OnPropertyChanged(() => Status);
                }
            }
        }

        /// <summary>
        /// Null becomes false. Status is raised only when the stored value changes.
        /// </summary>
        bool isRead;
        [Column(Name = "isRead")]
        public bool? IsRead
        {
            get
            {
                return isRead;
            }
            set
            {
                if (SetProperty(ref isRead, value ?? false))
                {
                    OnPropertyChanged(() => Status);
                }
            }
        }

        /// <summary>
        /// Email rows never report a flag.
        /// </summary>
        bool? IMailInfo.IsFlagged
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The row is its own header object.
        /// </summary>
        IMailInfo IMailInfo.GetMailHeaderObject()
        {
            return this;
        }

        /// <summary>
        /// Follows the same null-to-false and Status notification rule as IsRead.
        /// </summary>
        bool isDeleted;
        [Column(Name = "isDeleted")]
        public bool? IsDeleted
        {
            get
            {
                return isDeleted;
            }
            set
            {
                if (SetProperty(ref isDeleted, value ?? false))
                {
                    OnPropertyChanged(() => Status);
                }
            }
        }

        /// <summary>
        /// IsTemp, IsSaved and IsCached are mutually exclusive: every RowCacheId value makes
        /// exactly one of them true.
        /// </summary>
        public bool IsTemp
        {
            get
            {
                return CACHE_TEMP_FLAG == RowCacheId;
            }
        }
        public bool IsSaved
        {
            get
            {
                return CACHE_SAVED_FLAG == RowCacheId;
            }
        }
        public bool IsCached
        {
            get
            {
                return CACHE_TEMP_FLAG != RowCacheId && CACHE_SAVED_FLAG != RowCacheId;
            }
        }

        /// <summary>
        /// Use this to maintain order during email receipt
        /// </summary>
        [Column(Name = "rowCacheId")]
        public string RowCacheId { get; set; }


        /// <summary>
        /// Mark the currently state as one of: read, unread, or deleted
        /// </summary>
        public MessageState Status
        {
            // Checks deleted first, then read (unless the row is in the Drafts folder), then brand
            // new, otherwise unread. For example, a read, brand-new row in Drafts reports New.
            get
            {
                if (IsDeleted ?? false)
                    return MessageState.Deleted;
                else if ((IsRead ?? false) && !InDraftsFolder)
                    return MessageState.Read;
                else if (IsBrandNew ?? false)
                    return MessageState.New;
                else
                    return MessageState.Unread;
            }
        }

        /// <summary>
        /// Goes through the Folder getter, so it may refresh StoredFolderName. The comparison is
        /// ordinal and ignores case.
        /// </summary>
        public Boolean InDraftsFolder
        {
            get
            {
                return String.Compare(Folder, MailFolderType.Drafts.GetJasType(), StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        /// <summary>
        /// Represents the folderStoredFolderName as a CDATA string pulled from the database.
        /// The field I want to surface will have a property conversion of a string.
        /// That property will be something that contains all the details about what the
        /// folder really is.
        /// </summary>
        [Column(Name = "folder")]
        public string StoredFolderName { get; set; }

        /// <summary>
        /// When FolderId is non-empty, the getter searches all mail folders and their nested
        /// subfolders for a matching Id. If it finds one, it overwrites StoredFolderName with that
        /// folder's Path as a side effect. Otherwise it returns the stored name unchanged.
        /// </summary>
        public string Folder
        {
            get
            {
                if (!String.IsNullOrEmpty(FolderId))
                {
                    var folder = EmailModel.Instance.AllMailFolders
                        .SelectManyNested(f =>
                            {
                                return f.SubFolders;
                            }
                        )
                        .FirstOrDefault(
                            f =>
                            {
                                return f.Id == FolderId;
                            }
                        );
                    if (folder != null)
                    {
                        this.StoredFolderName = folder.Path;
                    }
                }
                return StoredFolderName;
            }
            set
            {
                StoredFolderName = value;
            }
        }

        /// <summary>
        /// Starts as "", so Folder skips the tree lookup until a folder id is assigned. SetLocation
        /// for local mail clears it back to "".
        /// </summary>
        string _folderId = "";
        /// <summary>
        /// Represents the folderId as a CDATA string pulled from the database
        /// </summary>
        [Column(Name = "folderId")]
        public string FolderId { 
            get
            {
                return _folderId;
            }
            set
            {
                _folderId = value;
            }
        }

        /// <summary>
        /// Set only by SetLocation and LoadFromOther.
        /// </summary>
        public string Location
        {
            get;
            private set;
        }

        /// <summary>
        /// Not mapped to a column, so it survives only in memory after LoadFromRow or
        /// LoadFromOther.
        /// </summary>
        public string SpamReason
        {
            get;
            set;
        }

        /// <summary>
        /// Comma seperated email addresses
        /// </summary>
        [Column(Name = "toAddress")]
        public string To { get; set; }

        /// <summary>
        /// IMailInfo requirement.  We're already using RowCacheId for serialization.
        /// </summary>
        string IMailInfo.RowCacheId { get { return RowCacheId; } set { RowCacheId = value; } }

        /// <summary>
        /// IMail info requirement, returning null because this columns can't be null in emailRow.
        /// </summary>
        string IMailInfo.AttachmentFileName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// IMailInfo requirement, always returns false for email.
        /// </summary>
        bool IMailInfo.IsAttachment
        {
            get
            {
                return false;
            }
        }

        public bool CanBeSent
        {
            get
            {
                return !IsSaving;
            }
        }

        #region Constants (22)
        /// <summary>
        /// These two values are reserved markers in RowCacheId; every other string means the row is
        /// cached.
        /// </summary>
        private const string CACHE_SAVED_FLAG = "0";
        private const string CACHE_TEMP_FLAG = "1";

        #endregion

        /// <summary>
        /// Here we try and generate the local email based on the users local time.
        /// The goal here is to bind it to the normal date formatting methods for dates already
        /// in the codebase in the actual visual client.
        /// </summary>
        public string LocalTimeStamp
        {
            // Converts the stored time to local time and formats it as a short date in the current
            // culture.
            get
            {
                return this.emailTimestamp.ToLocalTime().ToShortDateString();
            }
        }
        #endregion

        #region Methods (1)

        #region Public Members (33) 

        #region Properties (1) 


        /// <summary>
        /// sent mail, draft, or some infrequent cases of 'outgoing' from Cheetah response.
        /// </summary>

        public bool IsOutgoing
        {
            // The flags' getters never return null, so this is true when either flag is set.
            get { return (IsDraft == true || IsFromMe == true); }
        }

        /// <summary>
        /// Returns false when the caller disallows outgoing display or when the sender, To or the
        /// active user's address is empty. Rows that are already outgoing always qualify. Other
        /// rows qualify when the trimmed sender equals the user's address (ignoring case) and the
        /// whole To string does not. For example, from me@x to "bob@y" qualifies, but from me@x to
        /// "me@x" does not.
        /// </summary>
        public bool ShowAsOutgoing(bool canContainOutgoing = true)
        {
            if (!canContainOutgoing)
            {
                return false;
            }

            if (string.IsNullOrEmpty(this.senderEmail) || string.IsNullOrEmpty(this.To) || string.IsNullOrEmpty(EmailModel.GetActiveUserEmailAddress()))
            {
                return false;
            }
            bool display = this.IsOutgoing;
            if (!display)
            {
                display =
                    string.Compare(this.senderEmail.Trim(), EmailModel.GetActiveUserEmailAddress(), StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(this.To.Trim(), EmailModel.GetActiveUserEmailAddress(), StringComparison.OrdinalIgnoreCase) != 0;
            }

            return display;
        }                    

        /// <summary>
        /// Outgoing rows sort by the To text in the header format, using the unknown-sender
        /// resource when To is blank. Other rows sort by DisplaySender.
        /// </summary>
        public string SortableEmailAddress
        {
            get
            {
                return this.IsOutgoing ? string.Format(Resources.MailHeaderToFieldStringFormat, string.IsNullOrWhiteSpace(this.To) ? Resources.UnknownSenderAtUnknownDomain : this.To) : this.DisplaySender;
            }
        }

        /// <summary>
        /// Set only by SetLocation. Rows loaded from the cache are always false.
        /// </summary>
        public bool IsLocal
        {
            get;
            private set;
        }
        #endregion Properties 

        #region Methods (2) 


        // Public Methods (2) 

        public static void InsertOrReplace(EmailRow changed, System.Data.Linq.DataContext context)
        {
            // Looks up the stored row by uid in the caller's context. If it is found and is a
            // different object, the changed row's properties are copied onto the tracked one
            // before submitting. If nothing is found, the changed row is inserted and submitted.
            var database = Database.Instance;
            var original =
                database.GetTable<EmailRow>(context)
                    .Where(x => x.uid == changed.uid)
                    .SingleOrDefault();
            if (null != original)
            {
                if (original != changed) original.ShallowCopyProperties(changed);
                database.Submit(context);
            }
            else
            {
                database.Submit(database.InsertNew(changed, context));
            }
        }

        public static void RemoveCachedEmilRowsInFolder(string folder, System.Data.Linq.DataContext context)
        {
            // A null context does nothing. The delete uses a parameter for the folder, and any
            // exception is logged and not rethrown.
            if (context != null)
            {
                try
                {
                    Database.Instance.Execute(@"DELETE FROM emailList WHERE (folder=@p0);", context, "@p", folder);
                    Database.Instance.Submit(context,true);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }
        }

        /// <summary>
        /// folder must not be null because it is split. Local paths are '\n'-separated: the last
        /// segment goes into Location and FolderId is cleared so the Folder getter keeps the stored
        /// name. Server folders use the last '/' segment, so "Inbox/Work" yields a location built
        /// from "Work".
        /// </summary>
        public void SetLocation(bool isLocal, string folder)
        {
            this.StoredFolderName = folder;
            this.IsLocal = isLocal;

            if (isLocal)
            {
                var pathParts = folder.Split('\n');
                FolderId = "";
                this.Location = string.Format(Resources.MailLocationOnPcFormatString, pathParts.LastOrDefault());
            }
            else
            {
                this.Location = string.Format(Resources.MailLocationOnLanravexFormatString, folder.Split('/').LastOrDefault());
            }
        }

        // Get a string identifier suitable for use in ViewModel items collection that will ensure that
        // for local emails, we have a unique identifier based on the email UID and its offline rowId (included
        // in the Location property).
        public string GetUniqueId()
        {
            // Local rows append a space and Location, which keeps several local copies of the same
            // uid distinct.
            string uniqueId = uid;

            if (IsLocal)
            {
                uniqueId = uniqueId + " " + Location;
            }

            return uniqueId;
        }

        /// <summary>
        /// Arguments that are not an EmailRow, including null, are ignored.
        /// </summary>
        public void ShallowCopy(object other)
        {
            EmailRow otherEmail = other as EmailRow;
            if (otherEmail != null)
            {
                this.ShallowCopyProperties(otherEmail);
            }
        }

        #endregion Methods 

        #endregion Public Members 
        #region Constants 

        // Constants (4) 

        private const int COLUMN_ADDRESS = 1;
        /// <summary>
        /// These are zero-based positions in cache row arrays. The cell types must match the casts
        /// in LoadFromRow: strings for text, ints for the embed and attachment flags, and a long
        /// for the timestamp.
        /// </summary>
        private const int COLUMN_DISPLAY_NAME = 2;
        private const int COLUMN_FILTERED_STATUS = 25;
        private const int COLUMN_FOLDER = 20;
        private const int COLUMN_FOLDER_ID = 29;
        private const int COLUMN_HAS_ATTACHMENT = 6;
        private const int COLUMN_HAS_EMBED = 7;
        private const int COLUMN_HOST_MD5 = 23;
        private const int COLUMN_ID = 0;
        private const int COLUMN_IS_CERTIFIED = 15;
        private const int COLUMN_IS_DRAFT = 11;
        private const int COLUMN_IS_FROM_ME = 33;
        private const int COLUMN_IS_KNOWN = 18;
        private const int COLUMN_IS_OFFICIAL = 14;
        private const int COLUMN_IS_READ = 8;
        private const int COLUMN_IS_READ_COPY = 9;
        private const int COLUMN_IS_VOICEMAIL = 16;
        private const int COLUMN_PARENT = 19;
        private const int COLUMN_SPAM_REASON = 26;
        private const int COLUMN_SUBJECT = 3;
        private const int COLUMN_SUMMARY = 21;
        private const int COLUMN_TIMESTAMP = 4;
        private const int COLUMN_TO = 30;
        /// <summary>
        /// Default cache id for new rows and for loads without an explicit id.
        /// </summary>
        private const string UNKNOWN_CACHE = "-unknown-";
        #endregion Constants 

        #endregion Methods
    }
}
