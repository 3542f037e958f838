/*
 * Plain tree node for a favorite: its title, asset type and URL, with nested child favorites.
 */
using QuavaVex.Enums;
using System.Collections.Generic;

namespace QuavaVex.ViewModels
{
    public class SimpleFavoriteAsset
    {
        public string Title { get; set; }
        public FavoriteAssetType Type { get; set; }
        public string Url { get; set; }
        public IEnumerable<SimpleFavoriteAsset> Children { get; set; }
    }
}
