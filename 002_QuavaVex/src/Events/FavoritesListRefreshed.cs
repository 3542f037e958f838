using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;

namespace QuavaVex.Events
{
    /// <summary>
    /// Event used to notify subscribers the favorites list has changed and a schema-level UI update (will need a full refresh)
    /// </summary>
    public class FavoritesListRefreshed : PubSubEvent<object>
    {
    }

    /// <summary>
    /// Event used to notify subscribers the favorite action is error and needs to be showed. errMsg contains reason string.
    /// </summary>
    public class FavoritesActionError : PubSubEvent<string>
    {

    }

    public class FavoriteAddedEventArgs
    {
        public string ParentId { get; set; }
        public IFavoriteItem Item { get; set; }
    }

    public class FavoriteAdded : PubSubEvent<FavoriteAddedEventArgs>
    {
    }

    /// <summary>
    /// Event used to notify subscribers when a favorite has changed in content
    /// </summary>
    public class FavoriteModified : PubSubEvent<FavoriteAsset>
    {
    }
}
