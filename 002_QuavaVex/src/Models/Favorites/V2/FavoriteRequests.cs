namespace QuavaVex.Models.Favorites.V2
{
    /// Request bodies of the favorites service; property names are the JSON field names.
    public class AddFavoriteRequest<TType, TName, TUrl, TParent>
    {
        public AddFavoriteRequest(TType type, TName name, TUrl url, TParent parent_id)
        {
            this.type = type;
            this.name = name;
            this.url = url;
            this.parent_id = parent_id;
        }

        public TType type { get; private set; }
        public TName name { get; private set; }
        public TUrl url { get; private set; }
        public TParent parent_id { get; private set; }
    }

    public class BulkFavoritesRequest<TData>
    {
        public BulkFavoritesRequest(TData data)
        {
            this.data = data;
        }

        public TData data { get; private set; }
    }

    public class UpdateFavRequest<TName>
    {
        public UpdateFavRequest(TName name)
        {
            this.name = name;
        }

        public TName name { get; private set; }
    }

    public class UpdateMoveFavRequest<TName, TUrl>
    {
        public UpdateMoveFavRequest(TName name, TUrl url)
        {
            this.name = name;
            this.url = url;
        }

        public TName name { get; private set; }
        public TUrl url { get; private set; }
    }
}
