using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.PfcDb;
using QuavaVex.Util;
using NLog;

namespace QuavaVex.Jws
{
    /// <summary>
    /// Represrents an email address contained some where in the message headers.
    /// </summary>
    public class JwsEmailAddress : IEmailAddress
    {
        /// <summary>
        /// Gets or sets the email address.
        /// </summary>
        /// <value>Value of the email address.</value>
        public string email {get; set;}

        /// <summary>
        /// Gets or sets the resolved name of the email address based on contact information
        /// from the address book.
        /// </summary>
        /// <value>Resolved name of the email address.</value>
        public string name { get; set; }

        string IEmailAddress.Email {
            get { return email; }
            set { email = value; }
        }

        string IEmailAddress.Name {
            get { return name; }
            set { name = value; }
        }
    }

    /// <summary>
    /// Represents an attachment contained in an email.
    /// </summary>
    public class JwsAttachment : IAttachmentInfo
    {
        private static Regex _allBeforeMailboxes = new Regex("^.*?(/mailboxes)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Gets or sets a value indicated the position in the mime structure at which
        /// the attachment is contained.
        /// </summary>
        /// <value>Value indicating the relative the position of the attachment within the mime structure of the email.</value>
        public string disposition { get; set; }

        /// <summary>
        /// Gets or sets the attachment file name.
        /// </summary>
        /// <value>The attachment file name.</value>
        public string filename {
            get;
            set;
        }

        /// <summary>
        /// Gets the sanatized filename, just the filename after the
        /// illegal characters have been removed
        /// </summary>
        /// <value>The sanatized filename.</value>
        public string sanatizedFilename { get { return TextFilter.Instance.CorrectFileName(filename); } }

        /// <summary>
        /// Gets or sets the part ID of the multipart email in which the attachment is contained.
        /// </summary>
        /// <value>The value of the mime part ID.</value>
        public string partId { get; set; }

        /// <summary>
        /// Gets or sets the size of the attachment.
        /// </summary>
        /// <value>Size of the attachment in bytes.</value>
        public long? size { get; set; }
        
        /// <summary>
        /// Gets or sets the sub type of the mime part containing the email.
        /// </summary>
        /// <value>The sub type of the multipart email that contains the attachment.</value>
        public string subtype { get; set; }

        /// <summary>
        /// Gets or sets the type of the multipart mime part contain the attachment.
        /// </summary>
        /// <value>The part type of the mime attachment.</value>
        public string type { get; set; }

        /// <summary>
        /// Gets or sets the character set used to encode the attachment file.
        /// </summary>
        /// <value>The character set used to encode the attachment.</value>
        public string charset { get; set; }

        /// <summary>
        /// Gets or sets the content ID identifying the attachment in the mime structure of the multipart email.
        /// </summary>
        /// <value>The value of the Content-ID contained in the mime headers of the attachment mime part..</value>
        public string contentId { get; set; }

        /// <summary>
        /// Gets or sets the URI identifying the location from which the attachment can be downloaded.
        /// </summary>
        /// <value>The URI of the attachment file.</value>
        public string downloadUrl { get; set; }

        /// <summary>
        /// Gets or sets the URI identifying the location from which the raw text can be extract from the attachment.
        /// </summary>
        /// <value>The text extraction URI.</value>
        public string textExtractionUrl { get; set; }

        /// <summary>
        /// Gets or sets the message reference for the message in which the attachment is contained.
        /// </summary>
        /// <value>The message reference for the message in which the attachment is contained.</value>
        public JwsMessageReference messageReference { get; set; }

        /// <summary>
        /// Gets or sets an indicator that the email attachment was scanned for viruses and what the result was.
        /// </summary>
        /// <value>The virus scanner result indicator if a virus was detected.</value>
        public string virus { get; set; }

        /// <summary>
        /// Gets or sets the name given to the attachment mime part in the multipart structure (if available).
        /// </summary>
        /// <value>The name associated with the multipart mime structure for this attachment.</value>
        public string multipartName { get; set; }

        /// <summary>
        /// Gets or sets whether the attachment is included inline in the mime part in which it is contained.
        /// </summary>
        /// <value>Value indicating whether the attachment is included in line in the email body.</value>
        public string included { get; set; }

        /// <summary>
        /// Gets or sets the object ID of the attachment in the email server.
        /// </summary>
        /// <value>The email server based object ID of the attached file.</value>
        public string objectId { get; set; }

        /// <summary>
        /// Gets or sets the document ID of the attachment in the email server.
        /// </summary>
        /// <value>The email server base document ID of the attached file.</value>
        public string documentId { get; set; }

        /// <summary>
        /// Gets or sets whether the attachment file has been partially downloaded complete.
        /// </summary>
        /// <value><see langword="true"/> if attachment file has been partially downloaded; otherwise, <see langword="false"/>.</value>
        public bool? isPartial { get; set; }

        /// <summary>
        /// Gets the partial attachment which is a nullable boolean.
        /// Null = true, true = true, false = false
        /// </summary>
        public bool GetIsPartial()
        {
            return isPartial != false;
        }

        /// <summary>
        /// Gets or sets the cyclical redundancy check data for the attachment.
        /// </summary>
        /// <value>The cylical redundency check data of the attached file.</value>
        public string crc32 { get; set; }

        string IAttachmentInfo.Name {
            get { return sanatizedFilename; }
            set { filename = value; }
        }

        long IAttachmentInfo.Size {
            get { return size ?? 0; }
            set { size = value; }
        }

        bool IAttachmentInfo.IsRemote {
            get { return true; }
        }

        string IAttachmentInfo.Id {
            get { return documentId; }
            set { documentId = value; }
        }

        string IAttachmentInfo.ContentId {
            get { return contentId; }
            set { contentId = value; }
        } 
   
        string IAttachmentInfo.Path {
            get { return downloadUrl; }
            set { downloadUrl = value; }
        }

        string IAttachmentInfo.GetAdjustedPath()
        {
            // do not change LANRAVEX's paths (no leading directory separator means relative path)
            return downloadUrl;
        }

        string IAttachmentInfo.ImageEmbedUrl {
            get { return "inline" == disposition ? downloadUrl : (string)null; }
        }

        Visibility IAttachmentInfo.ShowsInList {
            get { return "inline" != disposition ? Visibility.Visible : Visibility.Collapsed; }
        }

        string IAttachmentInfo.MimeType {
            get { return (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(subtype)) ? type + "/" + subtype : string.Empty; }
            set {
                var parts = value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (null != parts && 0 < parts.Length) {
                    type = parts[0];
                    if (1 < parts.Length) {
                        subtype = parts[1];
                    }
                    else {
                        subtype = null;
                    }
                }
                else {
                    type = subtype = null;
                }
            }
        }

        string IAttachmentInfo.JwsDisposition
        {
            get { return disposition; }
            set { disposition = value; }
        }

        JwsMessageReference IAttachmentInfo.MessageReference
        {
            get { return messageReference; }
            set { messageReference = value; }
        }
    }

    /// <summary>
    /// Represents the header fields of the email message.
    /// </summary>
    public class JwsHeaders
    {
        /// <summary>
        /// Gets or sets the list of email addresses the email has been sent from. In normal circumstances there
        /// should only be one address contained in the list, but this is the structure provided by the JWS protocol.
        /// </summary>
        /// <value>The list of email senders.</value>
        public List<JwsEmailAddress> from { get; set; }

        /// <summary>
        /// Gets or sets the list of email addresses the email has been sent to.
        /// </summary>
        /// <value>The list of primary email recipients.</value>
        public List<JwsEmailAddress> to { get; set; }

        /// <summary>
        /// Gets or sets the list of email addresses the email has been sent to by the copy mechanism.
        /// </summary>
        /// <value>The list of email recipients who received the email by copy.</value>
        public List<JwsEmailAddress> cc { get; set; }

        /// <summary>
        /// Gets or sets the list of email addresses the email has been sent to by the blind copy mechanism.
        /// This field is typically not available in email reecived by the user since it implies anonymity
        /// in the BCC recipients list, so the server may omit this header.
        /// </summary>
        /// <value>The list of email recipients who received the email by blind copy.</value>
        public List<JwsEmailAddress> bcc { get; set; }

        /// <summary>
        /// Gets or sets the email subject line.
        /// </summary>
        /// <value>The value of the email subject line.</value>
        public string subject { get; set; }

        /// <summary>
        /// Gets or sets the prefered email addresses where this email should be replied to.
        /// </summary>
        /// <value>The list of the reply-to addresses.</value>
        public List<JwsEmailAddress> replyTo { get; set; }

        /// <summary>
        /// Gets or sets the mime date (the date specified by the email client when it original sent the email) 
        /// in RFC2822 format.
        /// </summary>
        /// <value>The sent date of the email message.</value>
        public string date { get; set; }

        /// <summary>
        /// Gets or sets the mime date (the date specified by the email client when it original sent the email) 
        /// as a unix time stamp in milliseconds.
        /// </summary>
        /// <value>The mime date of the email.</value>
        public string mimeDate { get; set; }

        /// <summary>
        /// Gets or sets the value assigned this email by the LANRAVEX web mail server indicating when the mail server received it.
        /// This value is represented as a unix time stamp in milliseconds.
        /// </summary>
        /// <value>The internal LANRAVEX message identifier date representation.</value>
        public string internalDate { get; set; }

        /// <summary>
        /// Gets or sets the Message ID string as specified int he RFC#2822 standard.
        /// </summary>
        /// <value>The Internet Message ID string as specified in the RFC#2822.</value>
        public string messageIdRfc822 { get; set; }
    }

    public class JwsClassification
    {
        /// <summary>
        /// Gets or sets the version of the ClassificationHeader as defined in CAPCO-M-0015 Marking Implementation Guidance.
        /// </summary>
        /// <value>The classification header version.</value>
        public string version { get; set; }
            
        /// <summary>
        /// Gets or sets the document classification category.
        /// </summary>
        /// <value>The document classification category.</value>
        public string category { get; set; } = "U";
    }

    /// <summary>
    /// Represents the email server identification of the email. When email is sent and saved in the email database
    /// it is assigned a unique email identifier so that it can be referenced explicitly by a client application.
    /// In the case of a reply this unique identifier is then passed back to the email server to identifier which email
    /// is being replied to. We use the same structure when handling email read on the server unread by the email client.
    /// </summary>
    public class JwsMessageReference
    {
        /// <summary>
        /// Gets or sets the identifier assigned to an email by the email server.
        /// </summary>
        /// <value>The server identifier of an email.</value>
        public string id { get; set; }

        /// <summary>
        /// Gets or sets the parent identifier assigned to the email the email server (defaults to id).
        /// </summary>
        /// <value>The parent server identifier of an email.</value>
        public string pid { get; set; }

        public JwsMessageReference()
        {
        }

        public JwsMessageReference(JwsMessageReference other)
        {
            id = other?.id;
            pid = other?.pid;
        }
    }

    /// <summary>
    /// The JWS protocol considers replying and forwarding as almost as formal directions of data manipulation
    /// even thought for many mail clients they serve a much more generic purpose. This data structure represents
    /// a request to either reply to the email or forward the email to a new person or group.
    /// </summary>
    public class JwsInReplyTo
    {
        /// <summary>
        /// Gets or sets a value indicating whether the message has been forwarded.
        /// </summary>
        /// <value><see langword="true"/> if message has been forwarded; otherwise, <see langword="false"/>.</value>
        public bool forwarded { get { return !replied; } set { replied = !value; } }

        /// <summary>
        /// Gets or sets the JWS JSON message reference information.
        /// </summary>
        /// <value>The message reference information for a message.</value>
        public JwsMessageReference messageReference { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has been replied to.
        /// </summary>
        /// <value><see langword="true"/> if the message has been replied to; otherwise, <see langword="false"/>.</value>
        public bool replied { get; set; } = true;
    }

    /// <summary>
    /// Represents meta data about the message used to by the clients. Different types of meta data can be included in this structure.
    /// </summary>
    public class JwsMessageDeco
    {
        /// <summary>
        /// Gets or sets the type identifier for the message meta data.
        /// </summary>
        /// <value>The type identifier of the meta data.</value>
        public string id { get; set; }

        /// <summary>
        /// Gets or sets the aphanumeric type name of the message meta data.
        /// </summary>
        /// <value>The type name of the meta data.</value>
        public string type { get; set; }
    }

    /// <summary>
    /// Represents data in regards to the verified domain of the message. This structure is returned from the server and is not utilized
    /// by the client when sending messages.
    /// </summary>
    public class JwsVerifiedDomain
    {
        /// <summary>
        /// Gets or sets the domain name of the verified domain.
        /// </summary>
        /// <value>The domain name.</value>
        public string domain { get; set; }
    }

    /// <summary>
    /// Represents the contents of an email message per the JWS protcol specification.
    /// </summary>
    [Table(Name = "emailMessageBody")]
    public class JwsMessageBody {
        private static Logger _logger = LogManager.GetLogger("JwsMailData");

        private Binary _compressedBody;

        /// <summary>
        /// Gets or sets the JWS message file name within the email store on the client computer.
        /// </summary>
        /// <value>The file name of the message data file.</value>
        [Column(IsPrimaryKey = true, Name = "uid")]
        public string id { get; set; }

        /// <summary>
        /// Gets or sets the compressed version of the message body which should be used 
        /// to minimize memory footprint when data is in a dormant state. This should be
        /// initialized by the emailBody property setter if available, or inflated from
        /// a remote response when information is loaded.
        /// </summary>
        /// <value>The compressed version of the message body.</value>
        [Column(Name = "compressedBody")]
        public Binary compressedBody {
            get { return _compressedBody; }
            set {
                bool defaultValue = null == _compressedBody;
                _compressedBody = value;
                if (!defaultValue) {
                    // I really just want to update the compressed body but
                    // it's actually fairly overkill to us the search query
                    // updater and getitng the folderId out for UID search
                    var dbWrap = Database.Instance;
                    dbWrap.WithUserWrapper(wrapper => {
                        dbWrap.ExecuteWithTransactionWrapper(wrapper, @"UPDATE OR IGNORE emailMessageBody SET compressedBody = {0} WHERE uid = {1};",
                            _compressedBody, id);
                    });
                }
            }
        }

        /// <summary>
        /// Gets or sets any annotations that need to be injected into the message html DOM
        /// to denote things like images that failed to load and can be clicked to reload.
        /// </summary>
        [Column(Name = "htmlAnnotations")]
        public string htmlAnnotations { get; set; }

        /// <summary>
        /// Gets or sets the message body of an email.
        /// </summary>
        /// <value>The decompressed contents of the message body.</value>
        public string emailBody {
            get { return GetDecomppressedBody(); }
            set {
                using (var ms = new MemoryStream()) {
                    using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) {
                        var value8 = Encoding.UTF8.GetBytes(value ?? "");
                        ds.Write(value8, 0, value8.Length);
                    }
                    compressedBody = new Binary(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Gets or sets the decompressed message body of an email.
        /// </summary>
        /// <value>The decompressed contents of the message body.</value>
        private string internalBody { get; set; }

        /// <summary>
        /// Handles decompression of the body
        /// </summary>
        /// <returns></returns>
        private string GetDecomppressedBody()
        {
            string body = "";
            // final version of the message is accessed using emailBody property
            if (!string.IsNullOrEmpty(internalBody)) {
                body = internalBody;
            }
        // dormant version of the message (more optimal use of memory) is accessed using compressedBody property
            else if (null != compressedBody && 0 < compressedBody.Length) {
                try {
                    using (var ds = new DeflateStream(new MemoryStream(compressedBody.ToArray()), CompressionMode.Decompress)) 
                    {
                        ReadPfc.Inflate(ds, out body);
                    }
                }
                catch (InvalidDataException) 
                {
                    // Sometimes LANRAVEX sends zlib compressed data that contains a two-byte header, causing
                    // in InvalidDataException (header data error) or it can contain a 
                    // 2 byte footer at the end. It is essentially zlip (gzip) data vs. deflate data.
                    // https://stackoverflow.com/questions/2983936/header-data-error-adding-gzipstream-to-httpwebrequest
                    if (2 < compressedBody.Length) 
                    {
                        using (var ds = new DeflateStream(new MemoryStream(compressedBody.ToArray(), 2, compressedBody.Length - 2), CompressionMode.Decompress))
                        {
                            ReadPfc.Inflate(ds, out body);
                        }
                    }
                }
            }

            return body ?? "";
        }
    }
}
