/*
 * Code-behind for the icon picker: lists assets grouped by category, filters them by the search
 * box and opens a favorites context menu on a left click. The view model is wired before drag
 * support is created, so drag data comes from it. The filter caches two case-insensitive regexes
 * built from the current search text and rebuilds them only when that text changes. The "Add to
 * Favorites" submenu is rebuilt each time it opens, using the view model's save and create-folder
 * commands.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using System.Text.RegularExpressions;
namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for AddIconControl.xaml
    /// </summary>
    public partial class AddIconControl : UserControl, IView
    {
        private DragSupport addFavoriteDragSupport;
        private string filter;
        /// <summary>
        /// Matches the search text anywhere in a title or description.
        /// </summary>
        private Regex findInString;
        /// <summary>
        /// Anchored with ^ and $, so a keyword must equal the search text exactly, ignoring case.
        /// </summary>
        private Regex findWholeString;

        public AddIconControl()
        {
            InitializeComponent();

            ViewModelLocationProvider.AutoWireViewModelChanged(this);

            // Must follow AutoWireViewModelChanged, which sets DataContext; before that the cast
            // would give null.
            addFavoriteDragSupport = new DragSupport(DataContext as IDragDataSource, IconList, FavoriteImage, false);
        }

        void IconList_Loaded(object sender, RoutedEventArgs e)
        {
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(IconList.ItemsSource);

            if (view != null)
            {
                // Loaded can fire again when the control is shown again, so the Category grouping
                // is added only if none exists, which avoids nested duplicate groups.
                if (!view.GroupDescriptions.Cast<GroupDescription>().Any())
                {
                    PropertyGroupDescription groupDescription = new PropertyGroupDescription("Category");
                    view.GroupDescriptions.Add(groupDescription);
                }

                view.Filter = AssetFilter;
            }
        }

        private bool AssetFilter(object item)
        {
            // An empty search shows every item, including items that are not IAssetData.
            if(String.IsNullOrEmpty(SearchForIcon.SearchText))
            {
                return true;
            }

            IAssetData asset = item as IAssetData;

            bool isMatch = false;

            if (asset != null)
            {
                if (SearchForIcon.SearchText != filter)
                {
                    filter = SearchForIcon.SearchText;
                    // Escaping makes characters such as "." or "(" match literally instead of
                    // acting as regex syntax.
                    findInString = new Regex(Regex.Escape(SearchForIcon.SearchText), RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    findWholeString = new Regex("^" + Regex.Escape(SearchForIcon.SearchText) + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }

                if(asset.Title != null)
                {
                    isMatch = findInString.IsMatch(asset.Title);
                }

                if(!isMatch && asset.Description != null)
                {
                    isMatch = findInString.IsMatch(asset.Description);
                }

                // Keywords are only tried after title and description fail; searching "arr"
                // matches a title "Arrow" but not a keyword "arrow", which needs "arrow".
                if (!isMatch && asset.KeywordsList != null)
                {
                    foreach (string key in asset.KeywordsList)
                    {
                        isMatch = findWholeString.IsMatch(key);

                        if(isMatch)
                        {
                            break;
                        }
                    }
                }
            }

            return isMatch;
        }

        private void IconListItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opens only on a left-button release and only if the menu is enabled and not already
            // open, so repeated clicks do not reopen it.
            if (e.ButtonState == MouseButtonState.Released && e.ChangedButton == MouseButton.Left &&
                !AddIconContextMenu.IsOpen && AddIconContextMenu.IsEnabled)
            {
                AddIconContextMenu.Placement = PlacementMode.MousePoint;
                // Gives the menu the control's view model only when it has no DataContext yet.
                if (AddIconContextMenu.DataContext == null)
                {
                    AddIconContextMenu.DataContext = this.DataContext;
                }
                AddIconContextMenu.IsOpen = true;
            }
        }
        private void AddToFavoritesContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            MenuItem thisMenu = e.OriginalSource as MenuItem;
            // SubmenuOpened bubbles up from nested submenus, so the name check limits rebuilding
            // to the top "Add to Favorites" item.
            if (thisMenu != null && "AddToFavoritesMenu" == thisMenu.Name)
            {
                ContextMenuHandler.BuildMenuForAddFavorite(AddToFavoritesMenu,
                                                           Model.SaveToFavoriteFolderCommand,
                                                           Model.CreateFavoriteFolderCommand,
                                                           true);
            }
        }
        private AddIconControlViewModel Model
        {
            // Null when DataContext is not an AddIconControlViewModel.
            get { return this.DataContext as AddIconControlViewModel; }
        }
    }
}
