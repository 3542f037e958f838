/*
 * Recipient field choice; To is zero, so it is the default.
 */
namespace QuavaVex.Enums
{
    public enum SendOption
    {
        To,
        Cc,
        Bcc
    }
}
