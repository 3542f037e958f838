/*
 * Folder edit permission levels, numbered 0 (None) to 5 (Full) in declaration order.
 */
namespace QuavaVex.Enums
{
    public enum FolderEditPermissionEnum
    {
        None,
        RefreshOnly,
        Create,
        DeleteAndRename,
        CreateAndSave,
        Full
    };
}
