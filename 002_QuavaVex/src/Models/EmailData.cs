/*
 * Maps one email message to a LINQ to SQL row in the emailData table and serves it to readers
 * through IReadMailInfo. Address lists are kept as EmailAddress lists and persisted as
 * newline-joined strings, and the body is persisted as raw DEFLATE bytes. On each read the body is
 * inflated, stripped of its blocking tokens when the sender is known, and reformatted through
 * TextFilter. Bits in adjustmentCode mark pending or finished post-import work such as the
 * link/image check and attachment download. Static helpers look up, insert, replace and delete
 * rows, and fetch attachments and embedded images into the database. EmailAddress holds one
 * address/display-name pair and finds the comma-separated entry under a text caret.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Parameters;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.PfcDb;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.ApplicationInsights.DataContracts;
using NLog;
using Splat;
using Newtonsoft.Json.Linq;

using ScriptIgnoreAttribute = System.Web.Script.Serialization.ScriptIgnoreAttribute;

namespace QuavaVex.Models
{
    /// <summary>
    /// One stored message. Each address list setter also caches an IEmailAddress view of the new
    /// list, which the explicit IReadMailInfo members return, so a list must be replaced through
    /// its setter rather than only mutated for the interface view to follow.
    /// </summary>
    [Table(Name="emailData")]
    public class EmailData
        : JasResponseBase
        , IReadMailInfo
        , Database.IDataRow
    {
        #region Subject
        [Column(IsPrimaryKey = true, Name = "uid")] public string uid { get; set; }

        /// <summary>
        /// Bit flags combined into the adjustmentCode column. AttachmentHandled is a mask of the
        /// three attachment states, used to clear all of them at once before one is set.
        /// </summary>
        [Flags]
        public enum AdjustmentCodes
            {
            None                        = 0,
            CheckLinksAndImages         = 1 << 0,
            FormatHTML                  = 1 << 1,
            AttachmentsLoadedFromJas    = 1 << 2,
            AttachmentsUnavailableOnJas = 1 << 3,
            AttachmentsDownloaded       = 1 << 4,
            AttachmentHandled = AttachmentsLoadedFromJas | AttachmentsUnavailableOnJas | AttachmentsDownloaded,
            ArchiveFileNameImported     = 1 << 5,
            }

        static NLog.Logger _logger = LogManager.GetLogger("EmailData");

        [Column(Name="subject")] public string subject { get; set; }
        public bool HasSubject => !string.IsNullOrWhiteSpace(subject);
        public string DisplaySubject => HasSubject ? subject : Resources.NoSubject;
        #endregion Subject

        #region timeReceived
        public DateTime timeReceived { get; set; }
        /// <summary>
        /// Persisted form of timeReceived as a long converted by DateUtil; reading converts back
        /// from the DateTime each time, so the two never disagree.
        /// </summary>
        [Column(Name = "timeReceived")]
        public long timeReceivedMs
            {
            get { return DateUtil.ToJavaTime(timeReceived); }
            set { timeReceived = DateUtil.ToDateTime(value); }
            }
        /// <summary>
        /// Write-only alias that fills timeReceived from the same long representation.
        /// </summary>
        public long receivedTime { set { timeReceived = DateUtil.ToDateTime(value); } }
        #endregion timeReceived

        #region from,to,cc,bcc

        List<EmailAddress> _from;
        IList<IEmailAddress> _IrmiFrom ;
        public List<EmailAddress> from
            {
            get
                {
                return _from ;
                }
            set
                {
                _from   = value ;
                _IrmiFrom = _from.CastList<EmailAddress,IEmailAddress>() ;
                }
            }
        IList<IEmailAddress> IReadMailInfo.from => _IrmiFrom;

        List<EmailAddress> _to;
        IList<IEmailAddress> _IrmilTo ;
        public List<EmailAddress> to
            {
            get
                {
                return _to ;
                }
            set
                {
                _to   = value ;
                _IrmilTo = _to.CastList<EmailAddress,IEmailAddress>() ;
                }
            }
        IList<IEmailAddress> IReadMailInfo.to => _IrmilTo;

        List<EmailAddress> _cc;
        IList<IEmailAddress> _IrmiCc ;
        public List<EmailAddress> cc
            {
            get
                {
                return _cc ;
                }
            set
                {
                _cc   = value ;
                _IrmiCc = _cc.CastList<EmailAddress,IEmailAddress>() ;
                }
            }
        IList<IEmailAddress> IReadMailInfo.cc => _IrmiCc ;

        List<EmailAddress> _bcc;
        IList<IEmailAddress> _IrmiBcc ;
        public List<EmailAddress> bcc
            {
            get
                {
                return _bcc ;
                }
            set
                {
                _bcc   = value ;
                _IrmiBcc = _bcc.CastList<EmailAddress,IEmailAddress>() ;
                }
            }
        IList<IEmailAddress> IReadMailInfo.bcc => _IrmiBcc ;
        #endregion from,to,cc,bcc

        [Column(Name="replyToAddrs")] public string    replyToAddrs    { get; set; }
        public string           Folder               { get; set; } = null;
        public string           FolderId             { get; set; } = null;

        #region Attachments
        public bool IsPlain { get; set; }
        List<RemoteAttachment>       _attachments;
        IList<IAttachmentInfo>       _IrmiAttachments;
        public List<RemoteAttachment> Attachments
            {
            get
                {
                return _attachments;
                }
            set
                {
                _attachments       = value ;
                _IrmiAttachments     = _attachments.CastList<RemoteAttachment,IAttachmentInfo>() ;
                }
            }
        IList<IAttachmentInfo> IReadMailInfo.Attachments
            {
            get
                {
                return _IrmiAttachments ;
                }
            }
        public bool                   IsVirusScanned       { get; set; } = false;
        #endregion Attachments

        #region From, To, CC, BCC, Reply-To

        /// <summary>
        /// Rebuilds an address list in place from text in the "email\ndisplay\nemail\ndisplay" form
        /// written by the *AsString getters. Empty lines are dropped before pairing, so pairs are
        /// counted over non-empty lines only. For example "a@x\nA\nb@y\nB" gives four parts,
        /// producing entries 0 and 1. An odd trailing part becomes an address whose display form
        /// equals its email. Entries beyond the new count are removed, and the same list instance
        /// is kept.
        /// </summary>
        void _loadAddressesFormString(string addressStr, List<EmailAddress> updatedAddr)
            {
            string[] addressParts = addressStr.Split(new char[]{'\n'}, StringSplitOptions.RemoveEmptyEntries) ;
            for (int i = 0 ; i < addressParts.Length ; i += 2 )
                {
                int j = i >> 1 ;
                EmailAddress next = new EmailAddress(addressParts, i) ;
                if ( j < updatedAddr.Count )
                    {
                    if ( updatedAddr[j] != next )
                        updatedAddr[j] = next ;
                    }
                else
                    updatedAddr.Add(next) ;
                }
            {
            // Number of addresses just parsed: (parts+1)>>1, so 4 parts give 2 and 5 parts give 3.
            int j = (addressParts.Length+1) >> 1 ;
            if ( j < updatedAddr.Count )
                updatedAddr.RemoveRange(j, updatedAddr.Count-j) ;
            }
            }

        /// <summary>
        /// Joins each address's ToString ("email\ndisplay") with newlines, producing exactly the
        /// text the setter parses back. A null list reads as an empty string.
        /// </summary>
        [Column(Name = "sender")]
        public string fromAsString
            {
            get
                {
                if ( from == null )
                    return string.Empty ;
                else
                    return from.Aggregate(
                        "",
                        (workingString, next) =>
                            workingString + (0 < workingString.Length ? "\n" : "")
                            + next.ToString()
                        ) ;
                }

            // Creates the list on first use so _loadAddressesFormString always has a target to
            // fill.
            set
                {
                if ( from == null )
                    from = new List<EmailAddress>() ;
                _loadAddressesFormString(value, from) ;
                }
            }

        [Column(Name = "recipient")]
        public string toAsString
            {
            get
                {
                return
                to?.Aggregate(
                    "",
                    (workingString, next) =>
                        workingString + (0 < workingString.Length ? "\n" : "")  + next.ToString()
                    ) ?? string.Empty ;
                }

            set
                {
                if ( to == null )
                    to = new List<EmailAddress>() ;
                _loadAddressesFormString(value, to) ;
                }
            }

        [Column(Name = "ccRecipient")]
        public string ccAsString
            {
            get
                {
                return
                cc?.Aggregate(
                    "",
                    (workingString, next) =>
                        workingString + (0 < workingString.Length ? "\n" : "")  + next.ToString()
                    ) ?? string.Empty ;
                }
            set
                {
                if ( cc == null )
                    cc = new List<EmailAddress>() ;
                _loadAddressesFormString(value, cc) ;
                }
            }


        [Column(Name = "bccRecipient")]
        public string bccAsString
            {
            get
                {
                return
                bcc?.Aggregate(
                    "",
                    (workingString, next) =>
                        workingString + (0 < workingString.Length ? "\n" : "")  + next.ToString()
                    ) ?? string.Empty ;
                }
            set
                {
                if ( bcc == null )
                    bcc = new List<EmailAddress>() ;
                _loadAddressesFormString(value, bcc) ;
                }
            }
        #endregion

        #region Body related

        /// <summary>
        /// Uncompressed body text. When non-empty it takes precedence over compressedBody. The body
        /// setter clears it, so rows written through that setter keep only the compressed form.
        /// </summary>
        [Column(Name = "body")] string internalBody { get; set; } = null;

        [Column(Name="compressedBody"), ScriptIgnore] public Binary   compressedBody { get; set; } = null ;
        [Column(Name="archivePath")]   public string   importedArchivePath           { get; set; } = null ;
        [Column(Name="adjustmentCode")] public int     adjustmentCode                 { get; set; } = 0 ;
        /// <summary>
        /// Runs the pending link/image check once. It sets HasLinksAndImages when an &lt;img&gt; or
        /// &lt;a&gt; tag appears, and sets HostKnownSender only when neither strip key appears in
        /// the body. It then clears the CheckLinksAndImages bit so later calls do nothing, and
        /// submits the change only when a context is supplied.
        /// </summary>
        public void AdjustImportedEmailFlags(DataContext context)
            {
            if ( (adjustmentCode & (int)AdjustmentCodes.CheckLinksAndImages) != 0 )
                {
                string decompressedBody = GetDecomppressedBody();
                HasLinksAndImages =
                    FindImgTag.IsMatch(decompressedBody)
                    ||
                    findAnchorTag.IsMatch(decompressedBody)
                    ;
                HostKnownSender = (
                                    (String.IsNullOrWhiteSpace(StripImagesKey)
                                        ||
                                     !decompressedBody.Contains(StripImagesKey)
                                    )
                                    &&
                                    (String.IsNullOrWhiteSpace(StripLinksKey)
                                        ||
                                     !decompressedBody.Contains(StripLinksKey)
                                    )
                                 );
                adjustmentCode &= ~(int)AdjustmentCodes.CheckLinksAndImages;
                if ( context != null )
                    Database.Instance.Submit(context);
                }
            }

        /// <summary>
        /// Turns stored text into display text. With FormatHTML set, it converts through
        /// ToDisplayHtml, treating the text as plain when IsPlain is true; if that throws, the
        /// error is logged and the unconverted text continues. Without the flag, it applies
        /// BeforeDisplayFiltering instead. Either way PrepareForDisplay runs last. The flag is
        /// never cleared here, so the conversion repeats on every read.
        /// </summary>
        private string AdjustBody(string body)
            {
            string  adjusted = body ?? "";
            if ( (adjustmentCode & (int)AdjustmentCodes.FormatHTML) != 0 )
                {
                try
                    {
                    if ( (adjustmentCode & (int)AdjustmentCodes.FormatHTML) != 0 )
                        {
                        if ( !string.IsNullOrWhiteSpace(adjusted) )
                            {
                            adjusted = TextFilter.Instance.ToDisplayHtml(adjusted, IsPlain, false, true);
                            }
                        }
                    } catch (Exception ouch)
                        { _logger.Error(ouch) ; }
                }
            else
                adjusted = TextFilter.Instance.BeforeDisplayFiltering(adjusted) ;

            TextFilter.Instance.PrepareForDisplay(ref adjusted);
            return adjusted;
            }

        /// <summary>
        /// Returns the body exactly as stored, without display adjustment. Callers that rewrite and
        /// save the body use this so the adjusted form is never written back. If the retry at
        /// offset 2 also fails, its exception reaches the caller.
        /// </summary>
        internal string GetStoredBody()
            {
            string decompressedBody = "";
            if ( !String.IsNullOrEmpty(internalBody) )
                 {
                 decompressedBody = internalBody;
                 }
            else if ( null != compressedBody && 0 < compressedBody.Length )
                 {
                 try
                     {
                     // Raw DEFLATE stream matching what the body setter writes. ReadPfc.Inflate
                     // produces the decoded string.
                     using ( DeflateStream deflate = new DeflateStream(new MemoryStream(compressedBody.ToArray()), CompressionMode.Decompress) )
                         {
                         ReadPfc.Inflate(deflate, out decompressedBody);
                         }
                     }
                 catch ( InvalidDataException )
                     {
                     // These could have been saved off in a certain state of development.  If so, they'll
                     // start with the 2-byte DEFLATE signature.  If it doesn't work, try parsing the stream
                     // starting at an offset of 2.
                     if ( 2 < compressedBody.Length )
                         {
                         using ( DeflateStream deflate = new DeflateStream(new MemoryStream(compressedBody.ToArray(), 2, compressedBody.Length-2), CompressionMode.Decompress) )
                             {
                             ReadPfc.Inflate(deflate, out decompressedBody);
                             }
                         }
                     }
                 }

            return decompressedBody ?? "";
            }

        /// <summary>
        /// Stored body with the strip keys removed, only for known senders. For unknown senders the
        /// keys stay, so HasBlockedContents can still find them.
        /// </summary>
        private string GetDecomppressedBody()
            {
            string decompressedBody = GetStoredBody();

            // Clean IMGs
            // Replace tags and the tokens substituted for links and/or images when the message was blocked
            if (!String.IsNullOrWhiteSpace(decompressedBody) && KnownSender) // Don't replace the strip tokens if sender is unknown because the value holds the actual link or image
                {
                if ( !String.IsNullOrEmpty(StripImagesKey))
                    {
                    decompressedBody = decompressedBody.Replace(StripImagesKey, "");
                    }
                if ( !String.IsNullOrEmpty(StripLinksKey) )
                    {
                    decompressedBody = decompressedBody.Replace(StripLinksKey, "");
                    }
                }
            return decompressedBody ?? "";
            }

        /// <summary>
        /// Reading yields the fully adjusted display text, while writing stores the given text
        /// unadjusted, so a value read and written back is not the one originally stored.
        /// </summary>
        public string body
            {
            get
                {
                return AdjustBody(GetDecomppressedBody());
                }
            set
                {
                // Clearing internalBody makes GetStoredBody fall through to the new compressed
                // bytes.
                internalBody = null;
                using ( MemoryStream ms = new MemoryStream() )
                    {
                    // leaveOpen is true so the MemoryStream survives disposal of the compressor.
                    // The inner using must end before ToArray, because disposing the DeflateStream
                    // flushes the final compressed block.
                    using ( DeflateStream deflate = new DeflateStream(ms, CompressionMode.Compress, true) )
                        {
                        byte[] binBody = Encoding.UTF8.GetBytes(value ?? "");
                        deflate.Write(binBody, 0, binBody.Length);
                        }
                    compressedBody = new Binary(ms.ToArray());
                    }
                }
            }

        /// <summary>
        /// Does the inflate and adjustment on a thread-pool task. With forceAllowImagesAndLinks,
        /// the strip keys are also removed for unknown senders. Both callbacks, when given, run on
        /// that background thread before the task completes, first with this message and then with
        /// the final body.
        /// </summary>
        Task<string> IReadMailInfo.GetBodyAdjustedForDisplayAsync(bool forceAllowImagesAndLinks, Action<IReadMailInfo> bodyLoadedCallback, Action<string> adjustedBodyDataCallback)
            {
            return Task.Run(
                () =>
                    {
                    string  body = AdjustBody(GetDecomppressedBody()) ;
                    if ( forceAllowImagesAndLinks )
                        {
                        if (!String.IsNullOrEmpty(StripImagesKey))
                            {
                            body = body.Replace(StripImagesKey, "");
                            }

                        if ( !String.IsNullOrEmpty(StripLinksKey))
                            {
                            body = body.Replace(StripLinksKey, "");
                            }
                        }
                    bodyLoadedCallback?.Invoke(this) ;
                    adjustedBodyDataCallback?.Invoke(body) ;
                    return body ;
                    }
                ) ;
            }

        /// <summary>
        /// Shared case-insensitive tag detectors used by AdjustImportedEmailFlags and
        /// HasImagesInBody. Each matches from "&lt;img" or "&lt;a" up to the next '&gt;'.
        /// </summary>
        public static Regex FindImgTag {get;private set;} = new Regex(@"<img\s*[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static Regex findAnchorTag = new Regex(@"<a\s*[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public bool HasImagesInBody()
            {
            return FindImgTag.IsMatch(GetDecomppressedBody());
            }

        /// <summary>
        /// Display-adjusted body converted back through ToEmailHtml for outgoing mail.
        /// </summary>
        public string SendPrepBody
            {
            get
                {
                return TextFilter.Instance.ToEmailHtml(body, true);
                }
            }
        #endregion Body related

        #region ThreadId-ish

        [Column(Name="messageId")] public string    MessageId    { get; set; }
        [Column(Name="inReplyTo")] public string    InReplyTo    { get; set; }
        /// <summary>
        /// Chooses replyToAddrs when set. Otherwise it takes the first non-empty line of InReplyTo,
        /// so "id1\nid2" gives "id1". With neither field set it returns an empty string.
        /// </summary>
        public string PrimaryReplyAddress
            {
            get
                {
                if ( !String.IsNullOrEmpty(replyToAddrs) )
                    {
                    return replyToAddrs;
                    }
                else if (!string.IsNullOrWhiteSpace(InReplyTo) )
                    {
                    string[] irts = InReplyTo.Split(new char[]{'\n'}, System.StringSplitOptions.RemoveEmptyEntries);
                    if ( null == irts || 0 >= irts.Count() )
                        return null;
                    else
                        return irts[0];
                    }
                else
                    return string.Empty ;
                }
            }

        #endregion

        #region Host Related

        [Column(Name = "HasLinksAndImages")] public bool HasLinksAndImages { get; set; }
        [Column(Name = "KnownSender")] public bool HostKnownSender { get; set; }
        /// <summary>
        /// Nullable view of HostKnownSender; it always has a value.
        /// </summary>
        public bool? HostKnownFlag => HostKnownSender;
        bool? _knownSender ;
        /// <summary>
        /// Computed once and cached in _knownSender: true when the host flagged the sender, or when
        /// the first From entry's email is known to MailInfoShared. An empty From list checks an
        /// empty string. Later changes to from or HostKnownSender do not reset the cache.
        /// </summary>
        public bool KnownSender
            {
            get
                {
                if ( !_knownSender.HasValue )
                    {
                    _knownSender = HostKnownSender || MailInfoShared.IsKnownAddress(from != null && 0 < from.Count() ? from.First().userInputForm : "") ;
                    }
                return true == _knownSender ;
                }
            }
        [Column(Name = "StripImagesKey")] public string StripImagesKey { get; set; }
        [Column(Name = "StripLinksKey")] public string StripLinksKey { get; set; }
        [Column(Name = "DistroListId")] public string DistroListId { get; set; }
        #endregion Host Related

        #region Transient Data

        [Column(Name = "IsSavedLocal")] public bool IsSavedLocal { get; set; }
        [Column(Name = "HasAttachments")] public bool HasAttachments { get; set; }
        /// <summary>
        /// Getter serializes Attachments, or returns an empty string when the list is null. The
        /// setter deserializes only while Attachments is still null, so a list already assigned is
        /// never overwritten by the column value.
        /// </summary>
        [Column(Name = "attachmentJson")]
        public string attachmentJson
            {
            get
                {
                return Attachments?.ToJson() ?? "";
                }
            set
                {
                if ( null == Attachments )
                    {
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    Attachments = jss.SafeDeserializeList<RemoteAttachment>(value);
                    }
                }
            }
        [Column(Name = "IsFromMe")] public Boolean IsFromMe { get; set; }

        [Column(Name = "IsDraft")] public Boolean IsDraft { get; set; }

        #endregion Transient Data

        #region Blocked Contents

        /// <summary>
        /// True when either non-blank strip key remains in the body after GetDecomppressedBody. For
        /// a known sender both keys have already been removed, so this is false for them.
        /// </summary>
        public bool HasBlockedContents
            {
            get
                {
                string decompressedBody = GetDecomppressedBody();
                return
                    !String.IsNullOrWhiteSpace(StripImagesKey) && decompressedBody.Contains(StripImagesKey)
                    ||
                    !String.IsNullOrWhiteSpace(StripLinksKey) && decompressedBody.Contains(StripLinksKey);
                }
            }

        #endregion Blocked Contents

        #region SqlRow
        /// <summary>
        /// Context used by the instance SaveLocal to submit and to download files. It is set by
        /// whoever hands out this row, and Dispose drops the reference.
        /// </summary>
        DataContext _dbContext;
        public DataContext DbContext { get { return _dbContext; } set { _dbContext = value; } }

        /// <returns>Null or an IDataRow object to be disposed to update this data row in the database</returns>
        public Database.IDataRow FindRowToUpdate(ITable lookupTable)
            {
            // Any table other than Table<EmailData> yields null. uid is the primary key, so at
            // most one row matches.
            var table = lookupTable as Table<EmailData>;
            return table?.Where(x => x.uid == this.uid).SingleOrDefault();
            // This returns null if there is no record with this same uid already in the database.
            }

        #region IDisposable implementation

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
            {
            Dispose(true);
            }

        /// <summary>
        /// Disposes off the managed and unmanaged resources used.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
            {
            // Only the reference is released; the DataContext itself is not disposed here.
            if(disposing)
                {
                _dbContext = null;
                }
            }
        #endregion IDispose implementation

        /// <summary>
        /// Primarily used in pfc imports, as when archives are live pased, so we assume the
        /// Database.SaveMailReceived() will do the submitQueue handling of bulk table update.  We just fill in
        /// the fields, with a side effect of processing the locallyStored images and attachmenys
        /// </summary>
        public void InsertOnSubmit(DataContext userContext)
            {
            // Queues this object for insertion; nothing is written until that context is
            // submitted.
            Database.Instance.GetTable<EmailData>(userContext).InsertOnSubmit(this);
            }

        #endregion  SqlRow

        /// <summary>
        /// Looks up by uid, using the user context when none is given. Folder is not a column, so a
        /// supplied folder is stamped on the returned object only, and only when a row was found.
        /// </summary>
        public static EmailData GetMailDataById(string uid, string folder = null, DataContext context = null)
            {
            EmailData record = Database.Instance.GetTable<EmailData>(context ?? Database.Instance.UserContext)?.SingleOrDefault(x => x.uid == uid);
            if (null != record && null != folder)
                record.Folder = folder;
            return record;
            }

        public static void InsertOrReplace(EmailData changed, DataContext context)
            {
            // Disposing the returned row after its context is submitted clears that row's context
            // reference.
            using ( Database.IDataRow row = Database.Instance.InsertOrReplace(changed, context) )
                {
                Database.Instance.Submit(row.DbContext);
                }
            }

        /// <summary>
        /// Loads the row for modification, downloads its files, then rewrites the flags. For
        /// example, a code of 5 (CheckLinksAndImages|AttachmentsLoadedFromJas) is cleared to 0 and
        /// then set to 16 (AttachmentsDownloaded). When no row exists for the uid, nothing happens.
        /// </summary>
        public static async Task SaveLocal(string inUid, DataContext context, bool downloadImages = true)
            {
            Database        db =  Database.Instance ;
            EmailData       lookup = new EmailData { uid = inUid };
            using ( EmailData toSaveLocal = db.GetRowToModify(lookup, context, false) as EmailData )
                {
                if ( null != toSaveLocal )
                    {
                    await toSaveLocal.SaveLocal(downloadImages);

                    // Mark EmailData as handled
                    toSaveLocal.adjustmentCode &= ~(int)(EmailData.AdjustmentCodes.AttachmentHandled | EmailData.AdjustmentCodes.CheckLinksAndImages);
                    toSaveLocal.adjustmentCode |=  (int)  EmailData.AdjustmentCodes.AttachmentsDownloaded;

                    // Although Database.SaveMailSend() could do this, it wouldn't hear about EmailAttachment changes so without this it would sometimes be wrong.
                    Database.Instance.Submit(context);
                    }
                }
            }

        /// <summary>
        /// Copies every stored field into a new object. The address lists, attachment list and
        /// compressed bytes are shared by reference rather than duplicated. The cached KnownSender
        /// result and DbContext are not copied, so the clone recomputes the former and has no
        /// context.
        /// </summary>
        public IReadMailInfo ShallowCopy()
            {
            EmailData cloned = new EmailData()
                {
                uid             = uid,
                subject         = subject,
                timeReceived    = timeReceived,
                @from           = from,
                to              = to,
                cc              = cc,
                bcc             = bcc,
                replyToAddrs    = replyToAddrs,
                Folder          = Folder,
                FolderId        = FolderId,
                IsPlain         = IsPlain,
                Attachments     = Attachments,
                IsVirusScanned  = IsVirusScanned,
                internalBody    = internalBody,
                compressedBody  = compressedBody,
                importedArchivePath = importedArchivePath,
                adjustmentCode  = adjustmentCode,
                MessageId       = MessageId,
                InReplyTo       = InReplyTo,
                HasLinksAndImages   = HasLinksAndImages,
                HostKnownSender     = HostKnownSender,
                StripImagesKey      = StripImagesKey,
                StripLinksKey       = StripLinksKey,
                DistroListId        = DistroListId,
                IsSavedLocal        = IsSavedLocal,
                HasAttachments      = HasAttachments,
                IsFromMe            = IsFromMe,
                IsDraft             = IsDraft
                };
            return cloned ;
            }
        /// <summary>
        /// Swaps one downloaded image URL for its new location in both the attachment paths and the
        /// body. All three arguments must be non-empty, and a missing row is a no-op. The body is
        /// rewritten from its stored, unadjusted form and recompressed through the body setter
        /// before the context is submitted.
        /// </summary>
        public static void UpdateOnImageDownload(DataContext context, string uid, string oldUrl, string newUrl)
            {
            _logger.Info("UpdateOnImageDownload - Converting: {0}  to: {1}  in Id: {2}", oldUrl, newUrl, uid);

            if (!String.IsNullOrEmpty(uid) && !String.IsNullOrEmpty(oldUrl) && !String.IsNullOrEmpty(newUrl))
                {
                Database db =  Database.Instance ;
                EmailData record = db.GetTable<EmailData>(context).Where(x => x.uid == uid).SingleOrDefault();
                if ( null != record )
                    {
                    if ( null != record.Attachments )
                        {
                        foreach ( RemoteAttachment i in record.Attachments )
                            {
                            if ( oldUrl == i.Path )
                                i.Path = newUrl ;
                            }
                        }
                    record.body = TextFilter.Instance.ReplaceEmbeddedMailImage(record.GetStoredBody(), oldUrl, newUrl);

                    db.Submit(context);

                    _logger.Info("UpdateOnImageDownload - Id: {0} - updated", uid);
                    }
                }
            }
        /// <summary>
        /// Runs three statements in one transaction, with {0} bound to uid. List and data rows are
        /// deleted only when no emailLocalFolders row references the uid. The final update
        /// therefore touches only the list row kept for a locally filed message, clearing its
        /// folder fields.
        /// </summary>
        public static void DeleteMail(string uid)
            {
            SqlTransactionWrapper.CommitUserSqlStatements(
                (wrapper) =>
                {
                Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                    "DELETE FROM emailList WHERE (uid = {0} AND NOT EXISTS("+
                        "SELECT * FROM emailLocalFolders WHERE emailLocalFolders.uid = {0} "+
                    "));",
                    uid
                    );

                Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                    "DELETE FROM emailData WHERE (uid = {0} AND NOT EXISTS("+
                        "SELECT * FROM emailLocalFolders WHERE emailLocalFolders.uid = {0} "+
                    "));",
                    uid
                    );
                Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                    "UPDATE emailList SET Folder = '', folderId = '' WHERE uid = {0};",
                    uid
                    );
                }
            );
            }

        #region SaveLocal...

        /// <summary>
        /// Marks the row saved and submits that first, then downloads each attachment and embedded
        /// image one after another. The paths of attachments it fetched are passed to
        /// FindEmbeddedMailImages. Each Path or image key must parse as an absolute Uri, or
        /// construction throws.
        /// </summary>
        async Task SaveLocal(bool downloadImages = true)
            {
            IsSavedLocal = true;
            Database.Instance.Submit(DbContext);

            List<string>    alreadyDownloaded = new List<string>() ;

            // Save off attachments
            if (null != Attachments)
                {

                int skippedAttachments = 0 ;
                foreach (RemoteAttachment eaInfo in Attachments)
                    {
                    Uri uri = new Uri(eaInfo.Path);
                    // Entries whose URI scheme is waol-db are counted as already downloaded and
                    // skipped, and a single warning reports the count.
                    if ("waol-db" != uri.Scheme)
                        {
                        alreadyDownloaded.Add(eaInfo.Path);
                        await QuavaVex.Util.FileTransferHandler.Instance.DownloadMailFileToDatabase(DbContext, uid, eaInfo);
                        }
                    else
                        ++skippedAttachments ;
                    }
                if ( 0 < skippedAttachments )
                    _logger.Warn("Uid: {0} Skipped download for {1} attachments - already downloaded", uid, skippedAttachments) ;
                }

            // Save off embedded "cid:" images
            if (downloadImages)
                {
                // Searches the display-adjusted body; each key is a source URI and each value is
                // handed to the download call with it.
                Dictionary<string, string> embedMap = TextFilter.Instance.FindEmbeddedMailImages(body, alreadyDownloaded);
                int skippedImages = 0 ;
                foreach( KeyValuePair<string, string> forId in embedMap)
                    {
                    Uri uri = new Uri(forId.Key);
                    if ("waol-db" != uri.Scheme)
                        await QuavaVex.Util.FileTransferHandler.Instance.DownloadMailFileToDatabase(DbContext, uid, forId.Key, forId.Value);
                    else
                        ++skippedImages ;
                    }
                if ( 0 < skippedImages )
                    _logger.Warn("Uid: {0} Skipped download for {1} images - already downloaded", uid, skippedImages) ;
                }
            }

        #endregion
        }
    /// <summary>
    /// An email address as an (email, display name) pair. Its string form is the two joined by a
    /// newline, matching the per-address layout EmailData persists.
    /// </summary>
    public class EmailAddress : IEmailAddress
        {
        public const string AddressDelimiter = "," ;
        public string   userInputForm { get; set; }
        public string   displayForm   { get; set; }
        /// <summary>
        /// Fills from array[index] and array[index+1]. With only array[index] present, both fields
        /// get that value. Returns true only when a full pair existed: for example ["a@x"] at index
        /// 0 sets both fields to "a@x" and returns false.
        /// </summary>
        private bool    fromStringArray(string[] array, int index = 0)
            {
            if      ( index+1 < array.Length )
                { userInputForm = array[index] ; displayForm = array[index+1] ; }
            else if ( index < array.Length )
                { userInputForm = displayForm = array[index] ; }
            return ( (index+1) < array.Length ) ;
            }
        public EmailAddress() {}
        public EmailAddress(string src)
            { if ( null != src ) fromStringArray(src.Split(new char[]{'\n'}), 0) ; }
        public EmailAddress(string[] array, int index = 0)
            { fromStringArray(array, index) ; }

        public override string ToString() { return userInputForm + "\n" + displayForm ; }

        /// <summary>
        /// This function returns the address in the given text that the caret is in
        /// </summary>
        public static string ExtractFilterNearCaret(string text, int caretIndex, out int filterIndex)
            {
            string  curFilter = string.Empty ;
            caretIndex-- ;
            filterIndex = 0 ;
            int     itemEnd = 0 ;
            if ( !string.IsNullOrWhiteSpace(text) )
                {
                var items = text.Split(new string[]{AddressDelimiter}, StringSplitOptions.None);
                for ( int i = 0 ; i < items.Length ; i++ )
                    {
                    itemEnd = filterIndex + items[i].Length-1;
                    if ( caretIndex >= filterIndex && caretIndex <= itemEnd )
                        {
                        curFilter = items[i].Trim();
                        break;
                        }
                    if ( i < items.Length-1 )
                        filterIndex = itemEnd + AddressDelimiter.Length+1;
                    }
                if ( string.IsNullOrWhiteSpace(curFilter) )
                    filterIndex = -1;
                else while ( filterIndex < text.Length && Char.IsWhiteSpace(text[filterIndex]) )
                    ++filterIndex ;
                }
            else
                filterIndex = -1;
            return curFilter;
            }

        /// <summary>
        /// Ignores its argument and hashes this address's "email\ndisplay" string.
        /// </summary>
        public int GetHashCode(FavoriteAsset obj) => this.ToString().GetHashCode();

        /// <summary>
        /// Interface names mapped onto the stored fields: Email is userInputForm and Name is
        /// displayForm.
        /// </summary>
        string IEmailAddress.Email {
            get {return userInputForm;}
            set {userInputForm = value;}
            }

        string IEmailAddress.Name {
            get {return displayForm;}
            set {displayForm = value;}
            }
        }
    }
