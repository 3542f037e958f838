/*
 * Message states; the MailIconResourceId attributes use Unread and Read.
 */
namespace QuavaVex.Enums
{
    public enum MessageState
    {
        New = 0,
        Unread = 1,
        Read = 2,
        Deleted = 3
    }
}
