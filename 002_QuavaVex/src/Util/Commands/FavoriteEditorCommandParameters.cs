/*
 * Carries the options for a favorite editor command: whether to create a new item, the folder and
 * item in context, whether to create a folder and add to it, and the new favorite. DropData is
 * settable but not set by the constructor.
 */
using QuavaVex.Models.DropData;
using QuavaVex.Models.Favorites;

namespace QuavaVex.Util.Commands
{
    public class FavoriteEditorCommandParameters
    {
        public FavoriteEditorCommandParameters(bool createNew, IFavoriteItem currentFolder = null, IFavoriteItem selectedItem = null, bool createFolderAndAdd = false, IFavoriteItem newFavoite = null)
        {
            CreateNew = createNew;
            CurrentFolder = currentFolder;
            SelectedItem = selectedItem;
            CreateFolderAndAdd = createFolderAndAdd;
            NewFavorite = newFavoite;
        }

        public bool CreateNew { get; set; }

        public IFavoriteItem CurrentFolder { get; set; }

        public IFavoriteItem SelectedItem { get; set; }

        public Favorite DropData { get; set; }

        public bool CreateFolderAndAdd { get; set; }

        public IFavoriteItem NewFavorite { get; set; }
    }
}
