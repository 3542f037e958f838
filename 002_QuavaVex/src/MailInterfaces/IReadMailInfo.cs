using System.Collections.Generic;
using System.Data.Linq;
using System.Threading.Tasks;
using QuavaVex.Models;

namespace QuavaVex.MailInterfaces
{
    /// <summary>
    /// Interface that has properties found in the Message API and the Mail Store.
    /// </summary>
    public interface IReadMailInfo : IBaseMailInfo
    {
        new string uid { get; set; }
        string subject { get; }
        string DisplaySubject { get; }

        // we need this setter so can put unsent mail in LANRAVEX mail explicitly in 'Drafts'
        // while maintaining protected re-write so Read() doesn't get called while updating folder
        new string Folder { get; set; }
        long timeReceivedMs { get; }
        System.DateTime timeReceived { get; }
        IList<IEmailAddress> from { get; }
        IList<IEmailAddress> to { get; }
        IList<IEmailAddress> cc { get; }
        IList<IEmailAddress> bcc { get; }
        string PrimaryReplyAddress { get; }
        string body { get; set; }
        Task<string> GetBodyAdjustedForDisplayAsync(bool forceAllowImagesAndLinks = false
            ,System.Action<IReadMailInfo> bodyLoadedCallback = null
            ,System.Action<string> adjustedBodyDataCallback = null);
        bool HostKnownSender { get; set; }
        bool HasBlockedContents { get; }
        bool IsFromMe { get; }
        bool IsDraft { get; }
        bool HasLinksAndImages { get; }
        bool HasAttachments { get; }
        bool HasImagesInBody();
        bool? HostKnownFlag { get; }
        bool IsSavedLocal { get; }
        string MessageId { get; }
        string InReplyTo { get; }
        IList<IAttachmentInfo> Attachments { get; }
        string StripImagesKey { get; }
        string StripLinksKey { get; }
        void InsertOnSubmit(DataContext userContext);
        string fromAsString { get; }
        string toAsString { get; }
        string ccAsString { get; }
        string bccAsString { get; }
    }
}
