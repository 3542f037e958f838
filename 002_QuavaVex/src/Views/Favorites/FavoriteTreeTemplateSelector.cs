/*
 * Gives every favourites item the hierarchical tree template set from XAML; items that are not
 * IFavoriteItem get null, which leaves the template choice to WPF.
 */
using QuavaVex.Models.Favorites;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views.Favorites
{
    public class FavoriteTreeTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is IFavoriteItem)
            {
                return FavoriteTreeItemTemplate;
            }

            return null;
        }

        public HierarchicalDataTemplate FavoriteTreeItemTemplate { get; set; }
    }
}
