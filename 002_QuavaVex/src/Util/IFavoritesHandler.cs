/*
 * Manages the favorites tree exposed through the observable Favorites collection. Get, Add, Move,
 * Update and Delete run asynchronously, and Add, Move and Update return an ActionResult. Name
 * clashes during Add and Move go to a DuplicateNameHandler that the caller supplies. IsLoading is
 * true while an async call is running. Other members save and load favorites files, reset to
 * defaults, remember expanded folders and keep a list of recent favorites.
 */
using QuavaVex.Enums;
using QuavaVex.Models.Favorites;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using QuavaVex.Util.Favorites.v2;

namespace QuavaVex.Util
{
  public interface IFavoritesHandler
  {
    void Initialize();
    Task<IEnumerable<IFavoriteItem>> Get();
    Task<ActionResult> Add(string parentId, FavoriteAssetType type, string name, string url, DuplicateNameHandler nameConflictHandler, string newFolderName = null);
    Task<ActionResult> Add(string parentId, FavoriteAssetType type, string name, string url, string parentIntialFolderName = null);
    Task<bool> BulkAdd(IEnumerable<IFavoriteItem> dataSet, bool replace);
    Task<ActionResult> Move(string destinationId, DuplicateNameHandler nameConflictHandler, IEnumerable<IFavoriteItem> items);
    Task<ActionResult> Update(string id, string name=null, string url=null);
    Task<bool> Delete(IEnumerable<string> ids);
    void ConsolidateWithLocalFavs();
    void Refresh();
    ObservableCollection<IFavoriteItem> Favorites { get; }
    void SaveExpandedState(string id, bool isExpanded);
    void ResetToDefault();
    IFavoriteItem CreateNewFavoriteItem();
    bool IsLoading { get; } // indicates async method is in progress
    Task<ActionResult> SaveAsync(string filePath);
    Task<IEnumerable<IFavoriteItem>> LoadAsync(string filePath);
    void ClearRecentFavItems();
    void GoToFavorite(string name, string targetUrl);
    List<FavoritesHandlerV2.RecentFavItem> GetRecentFavItems();
  }
}
