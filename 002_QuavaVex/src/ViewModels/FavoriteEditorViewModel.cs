using QuavaVex.Enums;
using QuavaVex.Models.Favorites;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Util.Favorites.v2;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;


namespace QuavaVex.ViewModels
{
    /// <summary>
    /// The view model for use with the FavoriteEditor user control.  This
    /// allows you to add new folders to the favorites list or modify existing
    /// favorite bookmarks and folders.
    /// </summary>
    public class FavoriteEditorViewModel : BindableBase, IObjectContextContainer
    {
        #region Private fields
        private string title;
        private bool addNew;
        private bool isBookmark;
        private string url;
        private string folderName;
        private string bookmarkDescription;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the  FavoriteEditorViewModel class.
        /// </summary>
        public FavoriteEditorViewModel()
        {
            this.OKCommand = new DelegateCommand(this.SaveFavorite, this.CanSave);
            this.CancelCommand = new DelegateCommand(this.Cancel);
            this.IsBookmark = true;
            this.AddNew = true;
        }
        #endregion
    
        #region Public properties
        /// <summary>
        /// Gets or sets the command parameters passed in.  This has the new favorite info and
        /// if we are adding a new favorite or updating and existing one.
        /// </summary>
        private FavoriteEditorCommandParameters CommandParameters { get; set; }

        /// <summary>
        /// Gets or sets the action to fire when the form should be closed.
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// Gets or sets the function to fire to try and select the proper focus.
        /// </summary>
        public Func<bool> Focus { get; set; }

        /// <summary>
        /// Gets the command which is fired when the user clicks the OK button.
        /// </summary>
        public ICommand OKCommand { get; private set; }

        /// <summary>
        /// Gets the command which is fired when the user clicks the Cancel button.
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Gets or sets the title of the window.
        /// </summary>
        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                SetProperty<string>(ref this.title, value, "Title");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the favorite asset
        /// type can be changed or if it is fixed.
        /// </summary>
        public bool CanChangeAssetType
        {
            get
            {
                return this.canChangeAssetType;
            }

            set
            {
                SetProperty<bool>(ref this.canChangeAssetType, value, "CanChangeAssetType");
            }
        }
        private bool canChangeAssetType = true;

        /// <summary>
        /// Gets or sets a value indicating whether we are doing an add operation or a modify operation.
        /// </summary>
        public bool AddNew
        {
            get
            {
                return this.addNew;
            }

            set
            {
                if (SetProperty<bool>(ref this.addNew, value, "AddNew"))
                {
                    // if this was set to false, make the current selection the IsBookmark choice to 
                    // make sure the proper controls are made visible.
                    if (!value)
                    {
                        this.IsBookmark = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is a bookmark or a folder.  If
        /// it is a folder, this is false.
        /// </summary>
        public bool IsBookmark
        {
            get
            {
                return this.isBookmark;
            }

            set
            {
                if (SetProperty<bool>(ref this.isBookmark, value, "IsBookmark"))
                {
                    ((DelegateCommand)this.OKCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the URL
        /// </summary>
        public string Url
        {
            get { return this.url; }
            set 
            { 
                if (SetProperty<string>(ref this.url, value, "Url"))
                {
                    ((DelegateCommand)this.OKCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the folder name.
        /// </summary>
        public string FolderName
        {
            get
            {
                return this.folderName;
            }

            set
            {
                if (SetProperty<string>(ref this.folderName, value, "FolderName"))
                {
                    ((DelegateCommand)this.OKCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the bookmark description.
        /// </summary>
        public string BookmarkDescription
        {
            get
            {
                return this.bookmarkDescription;
            }

            set
            {
                if (SetProperty<string>(ref this.bookmarkDescription, value, "BookmarkDescription"))
                {
                    ((DelegateCommand)this.OKCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the current folder.
        /// </summary>
        public IFavoriteItem CurrentFolder { get; set; }

        /// <summary>
        /// Gets or sets the item we are modifying or the item where we want to add new items.
        /// If we are modifying, the item is not null.  If we are adding, it is null (Add folder)
        /// or it needs to be added to the children of the object specified if the object is not
        /// null.
        /// </summary>
        private IFavoriteItem OriginalAsset { get; set; }

        /// <summary>
        /// Gets or sets the new favorite asset if we are creating a folder for a drop operation or
        /// if we are doing an add from the favorites command line and need to create a new folder.
        /// </summary>
        public IFavoriteItem NewAsset { get; private set; }
        #endregion

        /// <summary>
        /// Closes the editor window without any save.
        /// </summary>
        private void Cancel()
        {
            if (this.CloseAction != null)
            {
                this.CloseAction();
            }
        }

        /// <summary>
        /// Saves the favorite to the database and closes the form.
        /// </summary>
        private async void SaveFavorite()
        {
            string errorMessage = string.Empty;

            string folderId = "0";

            // if we have the current folder ID, set that for the save.
            if ((this.CurrentFolder != null) &&
                (this.CurrentFolder.Type == FavoriteAssetType.Folder) &&
                (!string.IsNullOrWhiteSpace(this.CurrentFolder.Id)))
            {
                folderId = this.CurrentFolder.Id;
            }   

            // if we are adding a new asset...
            if (this.AddNew)
            {
                FavoriteAssetType assetType = FavoriteAssetType.Bookmark;
                string title = null;
                string url = null;
                string intialFolder = null;

                if (this.CanChangeAssetType)
                {
                   //  we chose a bookmark...
                    if (this.IsBookmark)
                    {
                        assetType = FavoriteAssetType.Bookmark;
                        title = this.BookmarkDescription;
                        url = this.Url;
                    }
                    //  we chose a folder...
                    else
                    {
                        assetType = FavoriteAssetType.Folder;
                        title = this.FolderName;
                    }
                }
                // we are creating at least one new folder...
                else
                {
                    assetType = FavoriteAssetType.Folder;
                    title = this.FolderName;

                    if ((this.CommandParameters != null) &&
                        (this.CommandParameters.CreateFolderAndAdd) &&
                        (this.CommandParameters.NewFavorite != null))
                    {
                        intialFolder = this.folderName;
                        assetType = this.CommandParameters.NewFavorite.Type;
                        title = this.CommandParameters.NewFavorite.Name;
                        url = this.CommandParameters.NewFavorite.Url;
                    }
                }

                IFavoriteItem lastItem = null;

                if (this.CurrentFolder != null)
                {
                    lastItem = CurrentFolder.Children.LastOrDefault();
                }

                if (lastItem != null)
                {
                    string lastItemId = lastItem.Id;
                }
                errorMessage = (await FavoritesHandlerV2.Instance.Add(folderId, assetType, title, url, parentIntialFolderName: intialFolder)).Message;                                     
            }
            // modifying existing...
            else
            {
                string name = null;
                
                //changing the current bookmark / folder which we know the type of as it was passed in...
                if (this.IsBookmark)
                {
                    name = this.BookmarkDescription;
                }
                // changing the current to a folder for a bookmark...
                else
                {
                    name = this.FolderName;
                }

                errorMessage = (await FavoritesHandlerV2.Instance.Update(this.OriginalAsset.Id, name, this.Url)).Message;
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                DialogHandler.ShowMessage(Resources.FavoritePlaces, errorMessage, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                if (this.Focus != null)
                {
                    this.Focus();
                }
            }
            else
            {
                if (this.CloseAction != null)
                {
                    this.CloseAction();
                }
            } 
        }

        /// <summary>
        /// Checks to see if we can enable the save button.
        /// </summary>
        /// <returns>Returns true if the save button can be enabled, false otherwise.</returns>
        private bool CanSave()
        {
            if (this.IsBookmark)
            {
                return !string.IsNullOrWhiteSpace(this.Url) && 
                    !string.IsNullOrWhiteSpace(this.BookmarkDescription);
            }
            else
            {
                return !string.IsNullOrWhiteSpace(this.FolderName);
            }
        }

        #region IObjectContextContainer implementation
        /// <summary>
        /// Sets a given object as the context.
        /// </summary>
        /// <param name="context">An object to be set as the context.</param>
        public void SetContext(object context)
        {
            FavoriteEditorCommandParameters commandParameters = context as FavoriteEditorCommandParameters;

            if (commandParameters != null)
            {
                this.CurrentFolder = commandParameters.CurrentFolder;

                // if we have drag and drop data, set the URL and bookmark description fields 
                // to that data and make the favorite item for a bookmark.
                if (commandParameters.DropData != null)
                {
                    this.BookmarkDescription = commandParameters.DropData.Title;
                    this.Url = commandParameters.DropData.Url;
                }
                // otherwise, if we have a selected item that is not a folder, auto-populate
                // the data for the URL and bookmark description as that is an edit of a bookmark.
                else if ((commandParameters.SelectedItem != null) &&
                    (commandParameters.SelectedItem.Type == FavoriteAssetType.Bookmark))
                {
                    this.BookmarkDescription = commandParameters.SelectedItem.Name;
                    this.Url = commandParameters.SelectedItem.Url;
                }

                this.OriginalAsset = commandParameters.SelectedItem;
                this.AddNew = commandParameters.CreateNew;

                // see if we are creating a new folder for an add operation.
                if (commandParameters.CreateFolderAndAdd)
                {
                    // adding a folder, so ensure we cannot change the asset type.
                    this.IsBookmark = false;
                    this.CanChangeAssetType = false;
                    this.NewAsset = commandParameters.NewFavorite;
                }
                else
                {
                    this.CanChangeAssetType = this.AddNew;
                    this.NewAsset = null;
                }
            }

            this.CommandParameters = commandParameters;
        }
        #endregion
    }
}
