/*
 * Minimal read-only mail identity: a uid plus a folder id and folder name.
 */
namespace QuavaVex.MailInterfaces
{
    public interface IBaseMailInfo
    {
        string uid { get; }
        string FolderId { get; }
        string Folder { get; }
    }
}
