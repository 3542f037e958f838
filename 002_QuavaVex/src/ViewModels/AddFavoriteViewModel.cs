/*
 * Saves the page described by an AddFavoriteParameters context as a bookmark, or passes it on to a
 * folder editor, the toolbar or an email, and each action also closes the dialog. The host hands
 * in the parameters through SetContext and sets CloseAction, and the view binds to Title and to
 * the four commands. Bookmarks are added through the shared favorites handler, using a parent
 * folder id that falls back to "0".
 */
using System;
using System.Linq;
using System.Windows.Input;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.Util.Favorites.v2;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Enums;

namespace QuavaVex.ViewModels
{
    using Models.Favorites.V2;

    public class AddFavoriteViewModel : BindableBase, IObjectContextContainer
    {
        Models.Favorites.AddFavoriteParameters addParam;
        IFavoritesHandler favoritesHandler;

        /// <summary>
        /// Set by the hosting view; when it is left null, every command still does its work but the
        /// dialog stays open.
        /// </summary>
        public Action CloseAction { get; set; }

        public AddFavoriteParameters AddParam
        {
            get
            {
                return addParam;
            }
            set
            {
                // SetProperty returns true only when the reference changes, so Title is
                // re-announced then; Title has no setter of its own, so without this the binding
                // would keep the old text.
                if (SetProperty(ref addParam, value))
                {
                    OnPropertyChanged(() => Title);
                }
            }
        }

        public string Title
        {
            get { return null != AddParam ? AddParam.Title : string.Empty; }
        }

        private string Url
        {
            get { return null != AddParam ? AddParam.Url : string.Empty; }
        }

        public ICommand SaveToFavoriteFolderCommand { get; private set; }

        public ICommand CreateFavoriteFolderCommand { get; private set; }

        public ICommand AddToToolbarCommand { get; private set; }

        public ICommand InsertInMailCommand { get; private set; }

        public AddFavoriteViewModel()
        {
            // The folder commands get the target folder from the binding, and a null parameter
            // means the top level.
            SaveToFavoriteFolderCommand = new DelegateCommand<IFavoriteItem>(SaveToFolder);
            CreateFavoriteFolderCommand = new DelegateCommand<IFavoriteItem>(CreateFolder);
            AddToToolbarCommand = new DelegateCommand(AddToToolbar);
            InsertInMailCommand = new DelegateCommand(InsertInMail);

            favoritesHandler = FavoritesHandlerV2.Instance;
        }

        void CloseView()
        {
            if (null != CloseAction)
            {
                CloseAction();
            }
        }

        void CreateFolder(IFavoriteItem parent)
        {
            // No item is created here: the page's URL and title are passed as a new FavoriteItem
            // to the "showFavoriteEditor" command, and that editor does the rest.
            var cmdData = new CommandData("showFavoriteEditor")
            {
                ContextObject = new FavoriteEditorCommandParameters(true, parent, null, true,
                    new FavoriteItem()
                    {
                        Url = Url,
                        Name = Title
                    })
            };
            CommandHandler.Instance.HandleCommand(cmdData, null);

            CloseView();
        }

        void SaveToFolder(IFavoriteItem parent)
        {
            // Falls back to "0" when no folder is given or the folder's Id is blank; for example,
            // a null parent gives Add("0", Bookmark, Title, Url).
            string parentId = "0";

            if (null != parent)
            {
                var lastFavoriteItem = parent.Children.LastOrDefault();
                if (!string.IsNullOrWhiteSpace(parent.Id))
                {
                    parentId = parent.Id;
                }
            }
            else
            {
                var lastFavoriteItem = favoritesHandler.Favorites.LastOrDefault();
            }

            favoritesHandler.Add(parentId, FavoriteAssetType.Bookmark, Title, Url);
            CloseView();
        }

        void InsertInMail()
        {
            // The dialog closes before the handler runs, and it closes even when the handler is
            // missing.
            CloseView();

            if (null != AddParam && null != AddParam.InsertInMailHandler)
            {
                AddParam.InsertInMailHandler();
            }
        }

        void AddToToolbar()
        {
            CloseView();

            if (null != AddParam && null != AddParam.AddToToolbarHandler)
            {
                AddParam.AddToToolbarHandler();
            }
        }

        public void SetContext(object context)
        {
            // Any other type of context gives null here, which leaves Title and Url empty.
            AddParam = context as AddFavoriteParameters;
        }
    }
}
