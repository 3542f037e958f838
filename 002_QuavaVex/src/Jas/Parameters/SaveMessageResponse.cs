/*
 * Holds the result of a save or draft message action: the send-response fields plus the saved
 * message's UID and its attachment and inline lists, exposed through ISavedMessage.
 */
using QuavaVex.Models;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Data abstraction for the JAS response received from save/draft message actions (otherwise known as SendMessageResponse)
    /// </summary>
    public class SaveMessageResponse : SendMessageResponse, ISavedMessage
    {
        public string ErrorMsg { get; set; }

        public string SavedMsgUID { get; set; }

        public List<RemoteAttachment> Attachments { get; set; }

        public bool HasAttachments { get; set; }

        public bool HasInlines { get; set; }

        public List<RemoteAttachment> Inlines { get; set; }

        /// <summary>
        /// Mirrors SavedMsgUID, so it stays null until that is set.
        /// </summary>
        public string Id
        {
            get { return SavedMsgUID; }
        }

        IEnumerable<IAttachmentInfo> ISavedMessage.Attachments
        {
            get
            {
                // Iterator bodies run only when enumerated; a null list then yields an empty
                // sequence instead of throwing.
                if (Attachments != null)
                {
                    foreach (var attachment in Attachments)
                        yield return attachment;
                }
            }
        }

        IEnumerable<IAttachmentInfo> ISavedMessage.Inlines
        {
            get
            {
                // Same null handling as Attachments, applied to the inline list.
                if (Inlines != null)
                {
                    foreach (var inline in Inlines)
                        yield return inline;
                }
            }
        }
    }
}
