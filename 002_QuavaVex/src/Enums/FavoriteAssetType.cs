namespace QuavaVex.Enums
{
    /// <summary>
    /// Type of asset to add to favorites.
    /// </summary>
    public enum FavoriteAssetType
    {
        /// <summary>
        /// Bookmark type
        /// </summary>
        Bookmark = 1,

        /// <summary>
        /// Folder type: Bookmark folder.
        /// </summary>
        Folder = 2
    }
}
