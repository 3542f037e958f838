/*
 * Folder edit permission levels with fixed values, None (0) through Full (5).
 */
namespace QuavaVex.Enums
{
    public enum FolderEditPermission
    {
        None = 0,
        RefreshOnly = 1,
        Create = 2,
        DeleteAndRename = 3,
        CreateAndSave = 4,
        Full = 5
    }
}
