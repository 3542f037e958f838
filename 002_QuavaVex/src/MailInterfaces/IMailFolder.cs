using QuavaVex.Util;

namespace QuavaVex.MailInterfaces
{
    /// <summary>
    /// A mail folder as seen when checking names under a parent folder.
    /// </summary>
    public interface IMailFolder
    {
        string DisplayName { get; }
        string Path { get; }
        ObservableCollectionWithAppend<MailFolderBase> SubFolders { get; }
    }
}
