/*
 * Static holder for the nested EventKind enum of reload causes, which has one member.
 */
namespace QuavaVex.Events
{
    internal static class ReloadReason
    {
        public enum EventKind
        {
            MailboxMigratedToOath
        }
    }
}
