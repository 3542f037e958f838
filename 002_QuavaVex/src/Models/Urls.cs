/*
 * Holds constant request payloads: two JSON folder-list actions that differ only in
 * refreshFldrList, and query fragments switching an automatic setting.
 */
namespace QuavaVex.Models
{
    public class Urls
    {
        public const string ListMailFoldersUrl = "[{\"action\":\"ListFolders\",\"tg\":\"\",\"refreshFldrList\":true}]";
        public const string ListMailCachedFoldersUrl = "[{\"action\":\"ListFolders\",\"tg\":\"\",\"refreshFldrList\":false}]";

        public const string AutomaticDisabled = "automatic=false";
        public const string AutomaticEnabled = "automatic=true";
    }
}
