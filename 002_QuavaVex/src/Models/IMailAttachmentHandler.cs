/*
 * Receives an observable collection of attachments to work with.
 */
using System.Collections.ObjectModel;

namespace QuavaVex.Models
{
    public interface IMailAttachmentHandler
    {
        void SetAttachments(ObservableCollection<IAttachmentInfo> attachments);
    }
}
