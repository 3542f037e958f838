using System.Data.SQLite;
using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Data abstraction for the JAS response received from SendMessage actions
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class SendMessageResponse
    {
        /// <summary>
        /// Gets or sets a value indicating whether or not the operation was successful
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the send message was successful, used for backward compatibility
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the send message failed because the attachments were too large.
        /// </summary>
        public bool AttachTooLarge { get; set; }

        /// <summary>
        /// Gets or sets the error code of the response
        /// </summary>
        public string ErrCode { get; set; }

        /// <summary>
        /// Gets or sets the error message of the response
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the send message failed due to an attachment failure. 
        /// </summary>
        public bool AttachmentFailure { get; set; }

        /// <summary>
        /// Gets or sets the type of attachment failure if one occurred.
        /// </summary>
        public string AttachType { get; set; }

        /// <summary>
        /// Gets or sets the list of missing inline images sent by the server.
        /// </summary>
        public string[] MissingImages { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier received. Also known as "xml" in some transactions.
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// Gets or sets the UID of a draft message that was saved locally before send
        /// </summary>
        public string SendMsgUID { get; set; }
    }
}
