/*
 * Describes a node in the favorites tree: a folder with Children or an item with a Url, typed by
 * FavoriteAssetType. Besides stored data it carries view state for selection and expansion and a
 * delete mark. Read-only checks flag blank names and invalid items.
 */
using QuavaVex.Enums;
using System.Collections.ObjectModel;

namespace QuavaVex.Models.Favorites
{
  public interface IFavoriteItem
  {
    ObservableCollection<IFavoriteItem> Children { get; set; }
    string Id { get; set; }
    bool IsRootFolder { get; }
    string Name { get; set; }
    FavoriteAssetType Type { get; set; }
    string Url { get; set; }
    long? Updated_at { get; set; }
    bool IsSelected { get; set; } // selected in the favorites management
    bool IsExpanded { get; set; } // expanded in the favorites tree view
    IFavoriteItem AddSubfolder(string path, char delimiter = '\n', bool createdByUser = true);


    bool MarkedForDelete { get; set; }
    bool IsBookmarkWithBlankName { get; }
    bool IsPopulatedFolderWithBlankName { get; }
    bool IsInvalid { get; }
    bool CreatedByUser {get; set;}
    string IconUrl { get; set;}

  }
}
