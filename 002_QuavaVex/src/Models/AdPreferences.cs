/*
 * Preference key strings for mailbox and read-mail ad placement, shared as constants.
 */
namespace QuavaVex.Models
{
    public static class AdPreferences
    {
        public const string MailboxAdPlacementPref = "Pref.MailboxAdPlacement";
        public const string ReadMailAdPlacementPref = "Pref.ReadMailAdPlacement";
    }
}
