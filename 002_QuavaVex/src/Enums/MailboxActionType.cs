/*
 * Mailbox view kinds, numbered 0 to 6 in declaration order, starting at Inbox.
 */
namespace QuavaVex.Enums
{
    public enum MailboxActionType
    {
        Inbox = 0,
        SearchResults,
        Spam,
        Sent,
        PersonalFolder,
        Trash,
        Drafts
    }
}
