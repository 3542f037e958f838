/*
 * Code-behind for the add-favorite dialog: hands the view model the window's Close method and
 * rebuilds the favorite-folder menu each time it opens, with the view model's save and
 * create-folder commands.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Util;
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class AddFavorite : Window
    {
        public AddFavorite()
        {
            InitializeComponent();
            this.Model.CloseAction = Close;
        }

        private AddFavoriteViewModel Model { get { return this.DataContext as AddFavoriteViewModel; } }

        private void AddToFavoritesMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // SubmenuOpened bubbles up from the folder submenus, so only the top item is rebuilt.
            if (e.OriginalSource == AddToFavoritesMenu)
            {
                ContextMenuHandler.BuildMenuForAddFavorite(AddToFavoritesMenu, Model.SaveToFavoriteFolderCommand, Model.CreateFavoriteFolderCommand);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
