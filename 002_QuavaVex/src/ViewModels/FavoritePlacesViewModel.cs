/*
 * Backs a favorites panel that shows a tree under one root folder built here, whose children are
 * the favorites handler's own collection. Every command's availability depends on the current
 * selection, so changes to SelectedItems or SelectedQuickFind re-raise CanExecuteChanged. Typing
 * quick-find criteria switches to a flat, filtered list of bookmarks built on a background task;
 * that list is guarded by quickFindLock and shared with WPF bindings through collection
 * synchronization. The constructor subscribes to global events that CleanUp releases, and Dispose
 * detaches the active-user handler, so a host is expected to call both when the view goes away.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Models.DropData;
using QuavaVex.Models.Favorites;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Util.Favorites.v2;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// Acts as the panel's binding context and as the drag source for the selected favorites.
    /// </summary>
    public class FavoritePlacesViewModel : BindableBase, IDisposable, IDragDataSource
    {
        /// <summary>
        /// A single static logger shared by all instances; it is used only when a new item cannot
        /// be created.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("FavoritePlacesViewModel");
        /// <summary>
        /// Holds only the root folder item built in the constructor; IsInitialFetch reads its first
        /// element.
        /// </summary>
        private ObservableCollection<IFavoriteItem> favorites;
        public Action CloseAction { get; set; }
        /// <summary>
        /// Set from outside and never changed here; Delete uses it to pick the next selection, and
        /// GetContainerFolder falls back to it when the selected item is not a folder.
        /// </summary>
        private IFavoriteItem parentFolder;
        /// <summary>
        /// Called after a successful delete with the Id of the item to select next, and only if
        /// nothing is left selected by then.
        /// </summary>
        public Action<string> OnItemsDeletedHandler { get; set; }
        private string folderNameEditorValue;
        private bool editingFolderName;
        private bool isBusy;
        /// <summary>
        /// Removes itself after the first refresh event, so CleanUp does not need to release it.
        /// </summary>
        private SubscriptionToken refreshEventSubscription;
        private SubscriptionToken hostErrorEventSubscription;
        private FavoriteQuickFindViewModel selectedQuickFind;
        /// <summary>
        /// Recomputed on every selection change; CanEdit and CanDelete check it first.
        /// </summary>
        private bool _canBeModifiedByUser;
        private SubscriptionToken favoriteModifiedEventSubscription;
        public string ScreenName 
        { 
            get 
            {
                return UserAccount.ActiveScreenname;
            } 
        }
        public ObservableCollection<IFavoriteItem> SelectedItems { get; private set; }

        /// <summary>
        /// Set to the shared FavoritesHandlerV2 instance; all reads, updates and deletes go through
        /// it.
        /// </summary>
        private IFavoritesHandler favoritesHandler;
        private string quickFindCriteria = string.Empty;
        /// <summary>
        /// Taken by the quick-find task, the FavoriteModified handler and Delete; WPF also takes it
        /// when reading quickFindResults.
        /// </summary>
        private object quickFindLock = new object();
        /// <summary>
        /// Created once with the field so that it can be registered for collection synchronization
        /// in the constructor.
        /// </summary>
        private ObservableCollection<FavoriteQuickFindViewModel> quickFindResults = new ObservableCollection<FavoriteQuickFindViewModel>();

        /// <summary>
        /// Wires the commands, builds the root folder, and subscribes to global events. Commands
        /// are created before SelectedItems so the selection handler can cast and refresh them.
        /// </summary>
        public FavoritePlacesViewModel()
        {
            UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
            HelpCommand = new DelegateCommand(LaunchHelp);
            ButtonGoCommand = new DelegateCommand(ButtonGoto, CanGoTo);
            GoCommand = new DelegateCommand(Goto, CanGoTo);
            NewWindowCommand = new DelegateCommand(GotoInNewWindow);
            NewCommand = new DelegateCommand<IFavoriteItem>(CreateNew, CanCreateNew);
            EditCommand = new DelegateCommand(Edit, CanEdit);
            ManageCommand = new DelegateCommand(Manage);
            DeleteCommand = new DelegateCommand(Delete, CanDelete);
            InsertInMailCommand = new DelegateCommand(InsertInMail);
            AddToToolbarCommand = new DelegateCommand(AddToToolbar, CanAddToToolbar);
            SaveFolderNameCommand = new DelegateCommand<string>(SaveFolderName);
            CancelFolderNameEditCommand = new DelegateCommand(CancelFolderNameEdit);
            FavoriteOptionsTextSizeCommand = new DelegateCommand<FontSize?>(SetTextSize);

            // Refresh is started before the root is built, so the root's Children points at the
            // same live collection the handler fills.
            this.favoritesHandler = FavoritesHandlerV2.Instance;
            favoritesHandler.Refresh();

            // Create the root FavoriteItem and add it as the only item in the collection
            var rootFavorite = favoritesHandler.CreateNewFavoriteItem();
            // The root is a folder whose Children is the handler's Favorites collection itself,
            // not a copy; CanEdit and CanDelete exclude it through IsRootFolder.
            rootFavorite.Type = FavoriteAssetType.Folder;
            rootFavorite.Name = Resources.FavoritePlaces;
            rootFavorite.Children = favoritesHandler.Favorites;
            rootFavorite.Id = "0";

            // The tree binds to this one-element collection, so the root node itself is shown.
            Favorites = new ObservableCollection<IFavoriteItem>() { rootFavorite };
            SelectedItems = new ObservableCollection<IFavoriteItem>();

            // Subscribed after SelectedItems is assigned; each add or remove re-evaluates command
            // state.
            SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

            // The UI-thread subscriptions need a running application dispatcher; without one, the
            // tokens stay null and CleanUp skips them.
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                // Raises IsInitialFetch once, on the first list refresh, and then unsubscribes
                // itself. Passing true keeps a strong reference to the handler.
                this.refreshEventSubscription = GlobalEventHandler.Instance.GetEvent<FavoritesListRefreshed>().Subscribe((payload) =>
                {
                    OnPropertyChanged(() => this.IsInitialFetch);
                    GlobalEventHandler.Instance.GetEvent<FavoritesListRefreshed>().Unsubscribe(refreshEventSubscription);
                }, ThreadOption.UIThread, true);

                // Shows any non-blank error text from favorite actions in a dialog on the UI
                // thread. It is held strongly and released in CleanUp.
                this.hostErrorEventSubscription = GlobalEventHandler.Instance.GetEvent<FavoritesActionError>().Subscribe((err) =>
                {
                    if (!string.IsNullOrWhiteSpace(err))
                    {
                        DialogHandler.ShowLanravexMessage(Resources.FavoritePlaces, err);
                    }
                }, ThreadOption.UIThread, true);

                // No thread option is given, so this runs on the publisher's thread; that is why
                // it takes quickFindLock before touching QuickFindResults. It only patches the
                // selected-result mode's matching entry's Url and Name in place.
                favoriteModifiedEventSubscription = GlobalEventHandler.Instance.GetEvent<FavoriteModified>().Subscribe((modified) =>
                {
                    // Does nothing unless quick find is active and a result is selected.
                    if (null != modified && HasQuickFindResults)
                    {
                        lock (quickFindLock)
                        {
                            // Ids are compared as strings because the result view model stores Id
                            // as a string; modified.Id is converted with ToString.
                            FavoriteQuickFindViewModel quickFindResult = QuickFindResults.FirstOrDefault(f => f.Id == modified.Id.ToString());
                            if (null != quickFindResult)
                            {
                                quickFindResult.Url = modified.Url;
                                quickFindResult.Name = modified.Title;
                            }
                        }
                    }
                }, true);
            }
            // Lets WPF bindings enumerate quickFindResults while the background task changes it,
            // as long as both sides use quickFindLock.
            BindingOperations.EnableCollectionSynchronization(quickFindResults, quickFindLock);
        }

        /// <summary>
        /// Releases the two long-lived event subscriptions; each one is unsubscribed only if it was
        /// created.
        /// </summary>
        public void CleanUp()
        {
            if (hostErrorEventSubscription != null)
            {
                GlobalEventHandler.Instance.GetEvent<FavoritesActionError>().Unsubscribe(hostErrorEventSubscription);
            }

            if (favoriteModifiedEventSubscription != null)
            {
                GlobalEventHandler.Instance.GetEvent<FavoriteModified>().Unsubscribe(favoriteModifiedEventSubscription);
            }
        }
        #region PropertyAccessors
        /// <summary>
        /// Bound by the view; it is true only when every selected item was created by the user, and
        /// also when nothing is selected.
        /// </summary>
        public bool CanBeModifiedByUser
        {
            get { return _canBeModifiedByUser; }
            set { SetProperty(ref _canBeModifiedByUser, value); }
        }

        /// <summary>
        /// True only while criteria are entered and a result is selected; Edit, Delete and the Go
        /// commands use it as their quick-find condition.
        /// </summary>
        private bool HasQuickFindResults
        {
            get
            {
                return QuickFindMode && SelectedQuickFind != null;
            }
        }

        /// <summary>
        /// Changing the selected result re-evaluates the four commands that depend on it. The
        /// quick-find task also sets it, to null and then to the first result.
        /// </summary>
        public FavoriteQuickFindViewModel SelectedQuickFind
        {
            get { return selectedQuickFind; }
            set
            {
                // SetProperty returns false when the value is unchanged, so the commands are not
                // re-raised for repeated assignments.
                if (SetProperty(ref selectedQuickFind, value))
                {
                    ((DelegateCommand)(ButtonGoCommand)).RaiseCanExecuteChanged();
                    ((DelegateCommand)(GoCommand)).RaiseCanExecuteChanged();
                    ((DelegateCommand)(EditCommand)).RaiseCanExecuteChanged();
                    ((DelegateCommand)(DeleteCommand)).RaiseCanExecuteChanged();
                }
            }
        }
        public ObservableCollection<FavoriteQuickFindViewModel> QuickFindResults
        {
            get { return quickFindResults; }
            set { SetProperty(ref quickFindResults, value); }
        }

        /// <summary>
        /// Derived from the criteria and not stored: any non-empty string, even whitespace,
        /// switches to quick-find mode.
        /// </summary>
        public bool QuickFindMode => !string.IsNullOrEmpty(QuickFindCriteria);

        /// <summary>
        /// Each change raises QuickFindMode and starts a new background search; an unchanged value
        /// does neither.
        /// </summary>
        public string QuickFindCriteria
        {
            get { return quickFindCriteria; }
            set
            {
                if (SetProperty(ref quickFindCriteria, value))
                {
                    OnPropertyChanged(() => QuickFindMode);
                    RefreshQuickFind();
                }
            }
        }

        /// <summary>
        /// Runs the search on a worker thread. Several runs may overlap, and only the run whose
        /// captured criteria still equal QuickFindCriteria may write results; the check is made
        /// under the lock, so a slower older run leaves results from newer text alone.
        /// </summary>
        private void RefreshQuickFind()
        {
            // Captured before Task.Run so that the worker compares the criteria it started with
            // against the latest value.
            string currentCriteria = QuickFindCriteria;
            Task.Run(() =>
            {
                // Clear selection
                SelectedQuickFind = null;

                // If the criteria is empty, just clear the results and return
                if (string.IsNullOrEmpty(currentCriteria))
                {
                    lock (quickFindLock)
                    {
                        // Clears only if the criteria are still empty. Typing "a" and quickly
                        // deleting it leaves this run as the latest, so results are cleared.
                        if (currentCriteria == QuickFindCriteria)
                        {
                            QuickFindResults.Clear();
                        }
                    }
                    return;
                }

                // Both sides are lowercased, so "News" matches criteria "news" in either Name or
                // Url.
                string criteria = currentCriteria.ToLower();

                // Gathers items through each favorite's Children and keeps only non-null bookmarks
                // whose Name or Url contains the criteria; folders never appear. The query is lazy
                // and runs inside the lock when the foreach enumerates it.
                IEnumerable<IFavoriteItem> quickFindResults = favoritesHandler.Favorites
                                    .SelectManyNested(f => f.Children)
                                    .Where(f => f != null &&
                                        f.Type == FavoriteAssetType.Bookmark && 
                                        ((f.Name != null && f.Name.ToLower().Contains(criteria)) 
                                        || (f.Url != null && f.Url.ToLower().Contains(criteria))));

                lock (quickFindLock)
                {
                    // A newer criteria value has arrived since this run started, so this run's
                    // results are dropped.
                    if (currentCriteria != QuickFindCriteria)
                    {
                        return;
                    }
                    QuickFindResults.Clear();
                    foreach (IFavoriteItem f in quickFindResults)
                    {
                        // Each result is a separate view model copied from the favorite; a missing
                        // or blank icon URL falls back to the default icon path.
                        QuickFindResults.Add(new FavoriteQuickFindViewModel()
                        {
                            Id = f.Id,
                            Name = f.Name,
                            Url = f.Url,
                            IconUrl = !string.IsNullOrWhiteSpace(f.IconUrl) ? f.IconUrl : FavIconHandler.DefaultIconPath
                        });
                    }
                }

                // Selects the first result, or null when nothing matched, back on the UI thread
                // after the lock is released.
                this.StartOnUiThread(() => SelectedQuickFind = QuickFindResults.FirstOrDefault(), false);
        });
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value);
            }
        }

        /// <summary>
        /// True only while the root folder has no children and the handler is still loading; it is
        /// re-raised once by the first refresh event.
        /// </summary>
        public bool IsInitialFetch
        {
            // Reads the root through the favorites collection, so it depends on that collection
            // holding the constructed root.
            get { return favorites.FirstOrDefault().Children.Any() == false && favoritesHandler.IsLoading; }
        }

        public bool EditingFolderName
        {
            get { return editingFolderName; }
            set { SetProperty(ref editingFolderName, value); }
        }
        public string FolderNameEditorValue
        {
            get { return folderNameEditorValue; }
            set { SetProperty(ref folderNameEditorValue, value); }
        }
        public IFavoriteItem ParentFolder
        {
            get { return parentFolder; }
            set { parentFolder = value; }
        }
        public ObservableCollection<IFavoriteItem> Favorites
        {
            get { return favorites; }
            set { SetProperty(ref favorites, value); }
        }

        /// <summary>
        /// The setter ignores the assigned value: assigning either true or false selects the small
        /// size. It raises only its own change notification, not those of the other size
        /// properties.
        /// </summary>
        public bool UsingSmallFont
        {
            get { return FavoriteSettings.Instance.FavoriteFontSize == FontSize.Small; }
            set
            {
                FavoriteSettings.Instance.FavoriteFontSize = FontSize.Small;
                OnPropertyChanged(() => UsingSmallFont);
            }
        }

        public bool UsingMediumFont
        {
            get { return FavoriteSettings.Instance.FavoriteFontSize == FontSize.Medium; }
            set
            {
                FavoriteSettings.Instance.FavoriteFontSize = FontSize.Medium;
                OnPropertyChanged(() => UsingMediumFont);
            }
        }

        public bool UsingLargeFont
        {
            get { return FavoriteSettings.Instance.FavoriteFontSize == FontSize.Large; }
            set
            {
                FavoriteSettings.Instance.FavoriteFontSize = FontSize.Large;
                OnPropertyChanged(() => UsingLargeFont);
            }
        }

        public bool UsingExtraLargeFont
        {
            get { return FavoriteSettings.Instance.FavoriteFontSize == FontSize.ExtraLarge; }
            set
            {
                FavoriteSettings.Instance.FavoriteFontSize = FontSize.ExtraLarge;
                OnPropertyChanged(() => UsingExtraLargeFont);
            }
        }

        public ICommand HelpCommand { get; private set; }
        public ICommand ButtonGoCommand { get; private set; }
        public ICommand GoCommand { get; private set; }
        public ICommand NewCommand { get; private set; }
        public ICommand EditCommand { get; private set; }
        public ICommand ManageCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }
        public ICommand InsertInMailCommand { get; private set; }
        public ICommand AddToToolbarCommand { get; private set; }
        public ICommand NewWindowCommand { get; private set; }
        public ICommand SaveFolderNameCommand { get; private set; }
        public ICommand CancelFolderNameEditCommand { get; private set; }
        /// <summary>
        /// Unlike the other commands, it has a public setter; its handler takes a nullable
        /// FontSize.
        /// </summary>
        public ICommand FavoriteOptionsTextSizeCommand { get; set; }

        #endregion

        #region Command Methods
        /// <summary>
        /// Enabled when every selected item is a bookmark, which includes an empty selection.
        /// </summary>
        private bool CanAddToToolbar()
        {
            return SelectedItems != null && SelectedItems.All(f => f.Type == FavoriteAssetType.Bookmark);
        }

        /// <summary>
        /// The argument is not used; a new item can be created only when exactly one item is
        /// selected.
        /// </summary>
        private bool CanCreateNew(IFavoriteItem arg)
        {
            return (SelectedItems.Count == 1);
        }

        /// <summary>
        /// CanBeModifiedByUser is updated first because CanEdit and CanDelete read it when the
        /// commands are re-raised below.
        /// </summary>
        private void SelectedItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.CanBeModifiedByUser = SelectedItems.All(f => f.CreatedByUser);

            // Any selection change leaves inline folder renaming.
            CancelFolderNameEdit();
            ((DelegateCommand)(ButtonGoCommand)).RaiseCanExecuteChanged();
            ((DelegateCommand)(GoCommand)).RaiseCanExecuteChanged();
            ((DelegateCommand)(EditCommand)).RaiseCanExecuteChanged();
            ((DelegateCommand)(DeleteCommand)).RaiseCanExecuteChanged();
            ((DelegateCommand<IFavoriteItem>)NewCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)AddToToolbarCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns false for items not all created by the user. Otherwise it enables delete when a
        /// quick-find result is selected, or more than one item is selected, or exactly one
        /// non-null, non-root item is selected outside quick find.
        /// </summary>
        private bool CanDelete()
        {
            if (!CanBeModifiedByUser)
            {
                return false;
            }

            // Traced with two selected items: Count <= 1 is false, so the inner conjunction is
            // false, and the result is true. With only the root selected, every part of the inner
            // condition holds, and the result is true only if HasQuickFindResults is.
            return !(((QuickFindMode || SelectedItems.Count != 1 || SelectedItems[0] == null || SelectedItems[0].IsRootFolder) && SelectedItems.Count <= 1) && !HasQuickFindResults);
        }

        /// <summary>
        /// Outside quick find, exactly one non-null item other than the root must be selected; in
        /// quick find, a selected result is enough.
        /// </summary>
        private bool CanEdit()
        {
            if (!CanBeModifiedByUser)
            {
                return false;
            }

            // Both branches are gated by CanBeModifiedByUser above.
            return (!QuickFindMode && SelectedItems.Count == 1 && SelectedItems[0] != null && !SelectedItems[0].IsRootFolder) || HasQuickFindResults;
        }

        /// <summary>
        /// Outside quick find, it needs exactly one bookmark selected, so folders and
        /// multi-selections disable both Go commands.
        /// </summary>
        private bool CanGoTo()
        {
            return (!QuickFindMode && SelectedItems.Count == 1 && SelectedItems[0] != null && SelectedItems[0].Type == FavoriteAssetType.Bookmark) || HasQuickFindResults;
        }

        /// <summary>
        /// Clearing EditingFolderName is how the view leaves rename mode; SaveFolderName and the
        /// selection handler both route through this method.
        /// </summary>
        private void CancelFolderNameEdit()
        {
            EditingFolderName = false;
        }

        /// <summary>
        /// A null parameter from the view leaves the current font size unchanged.
        /// </summary>
        private void SetTextSize(FontSize? commandParam)
        {
            if (null != commandParam)
            {
                FavoriteSettings.Instance.FavoriteFontSize = commandParam.Value;
            }
        }

        /// <summary>
        /// Renames the first selected item through the handler. On success the editor closes; on
        /// failure with a message a dialog is shown and the editor stays open. A failure with a
        /// blank message does neither.
        /// </summary>
        private async void SaveFolderName(string folderName)
        {
            // With nothing selected there is nothing to rename, so it just leaves edit mode.
            IFavoriteItem selectedFolder = SelectedItems.FirstOrDefault();
            if (selectedFolder == null)
            {
                CancelFolderNameEdit();
                return;
            }

            IFavoriteItem folderToEdit = favoritesHandler.CreateNewFavoriteItem();
            folderToEdit.Id = selectedFolder.Id;
            folderToEdit.Type = selectedFolder.Type;
            folderToEdit.Name = folderName;
            // The update is sent by Id and new name only; the third argument is passed as null.
            ActionResult opResult = await favoritesHandler.Update(selectedFolder.Id, folderName, null);

            if (opResult.Success)
            {
                CancelFolderNameEdit();
            }
            else if (!string.IsNullOrWhiteSpace(opResult.Message))
            {
                DialogHandler.ShowMessage(Resources.FavoritePlaces, opResult.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Folders in a mixed selection are skipped, and each bookmark is added by URL and name.
        /// </summary>
        private void AddToToolbar()
        {
            if (SelectedItems != null)
            {
                foreach (IFavoriteItem item in SelectedItems.Where(f => f.Type == FavoriteAssetType.Bookmark))
                {
                    ToolbarHandler.Instance.AddItemToCarousel(item.Url, null, item.Name);
                }
            }
        }
        /// <summary>
        /// Passes only the selected bookmarks to AddUrlsToMail; folders are filtered out.
        /// </summary>
        private void InsertInMail()
        {
            this.AddUrlsToMail(SelectedItems.Where(f => f.Type == FavoriteAssetType.Bookmark));
        }
        private void LaunchHelp()
        {
            CommandHandler.Instance.HandleCommand(Resources.FavoritePlacesHelpUrl);
        }

        /// <summary>
        /// A specific message is built only for exactly one bookmark or folder; several items,
        /// another type, or a formatted result that is blank fall back to the generic text.
        /// </summary>
        private string GetDeleteConfirmationMessage(IEnumerable<IFavoriteItem> assetsToDelete)
        {
            string deleteConfirmationMessage = string.Empty;
            // Count() enumerates the sequence, which for the quick-find case re-runs the lazy
            // query.
            if (assetsToDelete != null && assetsToDelete.Count() == 1)
            {
                IFavoriteItem deletedItem = assetsToDelete.ElementAt(0);
                switch (deletedItem.Type)
                {
                    case FavoriteAssetType.Bookmark:
                        deleteConfirmationMessage = string.Format(Resources.FavoritesDeletePlaceConfirmationFormat, deletedItem.Name);
                        break;
                    case FavoriteAssetType.Folder:
                        deleteConfirmationMessage = string.Format(Resources.FavoritesDeleteFolderConfirmationFormat, deletedItem.Name);
                        break;
                    default:
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(deleteConfirmationMessage))
            {
                deleteConfirmationMessage = Resources.FavoritesGenericDeleteConfirmation;
            }

            return deleteConfirmationMessage;
        }

        /// <summary>
        /// Confirms with the user, works out what to select afterwards, removes the items from the
        /// selection, starts one batched delete, and marks the items as pending. In quick find it
        /// also advances the result selection.
        /// </summary>
        private void Delete()
        {
            // Get the favorite(s) we are going to delete
            // When quick find is active, we allow a single item to be deleted
            IEnumerable<IFavoriteItem> assetsToDelete = null;
            // In quick find, the target is found by matching the selected result's Id against
            // every favorite. This sequence stays a lazy query and is re-evaluated at each later
            // use.
            if (QuickFindMode)
            {
                assetsToDelete = favoritesHandler.Favorites.SelectManyNested(f => f.Children).Where(f => f.Id.ToString() == SelectedQuickFind.Id);
            }
            else
            {
                // The root folder is never deleted, even if selected; this list is materialized
                // once.
                assetsToDelete = SelectedItems.Where(f => !f.IsRootFolder).ToList();
            }

            // Nothing changes unless the user answers Yes.
            MessageBoxResult result = DialogHandler.ShowMessage(Resources.FavoritePlaces, GetDeleteConfirmationMessage(assetsToDelete), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // We need to calculate the ID of the item to select after we delete, because we batch execute and call the API only once deletions are complete
                // We assume that the last item in the list is the item to delete, and that the next item in the same list is the item to select after deleting
                IFavoriteItem lastDeletedItem = assetsToDelete.LastOrDefault();
                // The next selection is computed from ParentFolder's children before any item is
                // marked or removed.
                IFavoriteItem selectedItemsParent = null;
                int indexOfDeletedItem = -1;
                string selectAfterDelete = null;
                // With nothing to delete, or with no ParentFolder, selectAfterDelete stays null.
                if (lastDeletedItem != null)
                {
                    selectedItemsParent = ParentFolder;
                    if (selectedItemsParent != null)
                    {
                        // Returns -1 when the last deleted item is not a direct child of
                        // ParentFolder; the forward search is then skipped.
                        indexOfDeletedItem = selectedItemsParent.Children.IndexOf(lastDeletedItem);
                        if (indexOfDeletedItem >= 0)
                        {
                            // First check for any children in the same folder which we aren't deleting
                            while (++indexOfDeletedItem < selectedItemsParent.Children.Count)
                            {
                                // Example: children [A,B,C,D] and deleting B and C; C is at index
                                // 2, index 3 holds D, which is not being deleted, so D's Id is
                                // chosen.
                                if (!assetsToDelete.Contains(selectedItemsParent.Children[indexOfDeletedItem]))
                                {
                                    selectAfterDelete = selectedItemsParent.Children[indexOfDeletedItem].Id;
                                    break;
                                }
                            }
                        }

                        // If we found nothing by searching for children, just select the last remaining item
                        if (selectAfterDelete == null)
                        {
                            // Example: deleting C and D from [A,B,C,D]; the forward search runs
                            // past the end, the remaining items are [A,B], and B is chosen. If all
                            // children are deleted, the parent folder's Id is used.
                            IEnumerable<IFavoriteItem> remainingItems = selectedItemsParent.Children.Except(assetsToDelete);
                            if (remainingItems.Any())
                            {
                                selectAfterDelete = remainingItems.LastOrDefault().Id;
                            }
                            else
                            {
                                selectAfterDelete = selectedItemsParent.Id;
                            }
                        }
                    }
                }

                // Now we have the item to select, it is safe to actually delete the favorites
                List<string> itemIdsToDelete = assetsToDelete.Where(f => !f.MarkedForDelete).Select(d => d.Id).ToList();
                // Items already marked from an earlier delete are left out of the Id list, so
                // their Ids are not sent again. Removing each item from SelectedItems fires the
                // selection handler each time.
                foreach (IFavoriteItem deleteMe in assetsToDelete.ToList())
                {
                    SelectedItems.Remove(deleteMe);
                }
                // One call deletes every Id. Its bool result is handled on the UI thread, where
                // success hands the chosen Id to OnItemsDeletedHandler and failure shows an error
                // dialog.
                favoritesHandler.Delete(itemIdsToDelete).ContinueWith(t => this.StartOnUiThread(() =>
                {
                    // t.Result is read after the task has finished, inside the continuation.
                    if (t.Result)
                    {
                        // Select the new item
                        if (!SelectedItems.Any() && OnItemsDeletedHandler != null)
                        {
                            // This is skipped if the user has selected something else by the time
                            // the delete completes.
                            OnItemsDeletedHandler(selectAfterDelete);
                        }
                    }
                    else
                    {
                        // Error
                        DialogHandler.ShowMessage(Resources.FavoritePlaces, Resources.FavoritesDeleteErrorMessage, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }, true));

                // Set all to be deleted:Mark these for delete.
                foreach (IFavoriteItem markForDeleteItems in assetsToDelete.Where(f => !f.MarkedForDelete))
                {
                    // Marking happens right after the delete is started, so a second Delete before
                    // completion filters these Ids out.
                    markForDeleteItems.MarkedForDelete = true;
                }

                // In quick find, the deleted result is removed from the list directly rather than
                // waiting for a new search.
                if (QuickFindMode)
                {
                    lock (quickFindLock)
                    {
                        // The index is read before removal so that the selection can stay at the
                        // same position.
                        int resultIdx = QuickFindResults.IndexOf(SelectedQuickFind);
                        QuickFindResults.Remove(SelectedQuickFind);
                        if (QuickFindResults.Any())
                        {
                            // Example: five results and the last (index 4) removed; four remain,
                            // Math.Min(4, 3) is 3, and the new last item is selected.
                            SelectedQuickFind = QuickFindResults[Math.Min(resultIdx, QuickFindResults.Count() - 1)];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens the favorites management settings through the shared command handler.
        /// </summary>
        private void Manage()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("settings", "favorites - manage"));
        }

        /// <summary>
        /// Outside quick find, a selected bookmark opens the editor and a selected folder switches
        /// to inline renaming. In quick find, the selected result is looked up by Id among all
        /// favorites and opened in the editor.
        /// </summary>
        private void Edit()
        {
            // Enter rename mode
            if (!QuickFindMode && SelectedItems.Count == 1)
            {
                // This branch requires exactly one selected item; a null entry is ignored.
                IFavoriteItem item = SelectedItems.FirstOrDefault();
                if (item != null)
                {
                    // Bookmarks go to the editor with their container folder; anything that is not
                    // a bookmark is treated as a folder and renamed in place.
                    if (item.Type == FavoriteAssetType.Bookmark)
                    {
                        CommandHandler.Instance.HandleCommand(new CommandData("showFavoriteEditor")
                        {
                            ContextObject = new FavoriteEditorCommandParameters(createNew: false, currentFolder: GetContainerFolder(item), selectedItem: item)
                        });
                    }
                    else
                    {
                        // The view shows the rename editor; SaveFolderName or CancelFolderNameEdit
                        // ends it.
                        EditingFolderName = true;
                    }
                }
            }
            else if (HasQuickFindResults && SelectedQuickFind.Id != null)
            {
                // If no favorite has the selected Id, nothing happens.
                IFavoriteItem item = favoritesHandler.Favorites
                                    .SelectManyNested(f => f.Children)
                                    .FirstOrDefault(c => c.Id != null && c.Id.ToString() == SelectedQuickFind.Id);

                if (null != item)
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("showFavoriteEditor")
                    {
                        ContextObject = new FavoriteEditorCommandParameters(createNew: false, currentFolder: GetContainerFolder(item), selectedItem: item)
                    });
                }
            }
        }

        /// <summary>
        /// Returns the item itself when it is a folder, otherwise ParentFolder when that is a
        /// folder, otherwise null.
        /// </summary>
        private IFavoriteItem GetContainerFolder(IFavoriteItem selectedItem)
        {
            IFavoriteItem containerFolder = null;
            // A null item skips straight to the ParentFolder fallback.
            if (selectedItem != null && selectedItem.Type == FavoriteAssetType.Folder)
            {
                containerFolder = selectedItem;
            }
            else if (ParentFolder != null && ParentFolder.Type == FavoriteAssetType.Folder)
            {
                containerFolder = ParentFolder;
            }

            return containerFolder;
        }

        /// <summary>
        /// Opens the editor to create an item inside the selected folder, or inside ParentFolder
        /// when a bookmark is selected.
        /// </summary>
        private void CreateNew(IFavoriteItem selectedItem)
        {
            IFavoriteItem containerFolder = GetContainerFolder(selectedItem);
            // Without a container folder, the editor is not shown and the case is only logged.
            if (containerFolder != null)
            {
                CommandHandler.Instance.HandleCommand(new CommandData("showFavoriteEditor")
                {
                    ContextObject = new FavoriteEditorCommandParameters(createNew: true, currentFolder: containerFolder, selectedItem: null)
                });
            }
            else
            {
                _logger.Info("Cannot create new item because folder is null");
            }
        }

        /// <summary>
        /// Without a selection or URL, url and title stay empty strings and are passed on as they
        /// are.
        /// </summary>
        private void Goto()
        {
            string url = string.Empty;
            string title = string.Empty;
            // Quick find takes the selected result; otherwise the first selected item is used, and
            // only if its Url is not blank.
            if (QuickFindMode)
            {
                if (SelectedQuickFind != null)
                {
                    url = SelectedQuickFind.Url;
                    title = selectedQuickFind.Name;
                }
            }
            else
            {
                IFavoriteItem item = SelectedItems.FirstOrDefault();
                if (item != null && !string.IsNullOrWhiteSpace(item.Url))
                {
                    url = item.Url;
                    title = item.Name;
                }
            }
            FavoritesHandlerV2.Instance.GoToFavorite(title, url);
        }

        /// <summary>
        /// Opens the selected favorite (or quick-find result) in a new browser window.
        /// </summary>
        private void GotoInNewWindow()
        {
            // The null-conditional operator covers an empty selection; a null or blank URL means
            // no command is sent.
            string url = QuickFindMode ? SelectedQuickFind?.Url : SelectedItems.FirstOrDefault()?.Url;
            if (!string.IsNullOrWhiteSpace(url))
            {
                CommandHandler.Instance.HandleCommand(new CommandData() { url = url, args = CommandData.RequireNewWindow });
            }
        }

        /// <summary>
        /// Records a metrics action and then navigates; GoCommand navigates without the metric.
        /// </summary>
        private void ButtonGoto()
        {
            Models.Metrics.Instance.TrackTypedAction("click", "winFavoritePlaces", "favoritesGoButton");
            Goto();
        }

        /// <summary>
        /// Closes the view when the newly active account is not signed in, provided the host has
        /// set CloseAction.
        /// </summary>
        private void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (!UserAccount.Active.IsSignedIn && CloseAction != null)
            {
                CloseAction();
            }
        }

        #endregion
        #region IDisposable Members

        /// <summary>
        /// Only detaches the static active-user handler, which would otherwise keep this instance
        /// reachable; the event subscriptions are released by CleanUp.
        /// </summary>
        public void Dispose()
        {
            UserAccount.ActiveUserChanged -= UserAccount_ActiveUserChanged;
        }

        #endregion // IDisposable Members

        #region IDragDataSource Members        
        ///<summary>
        /// Gets ready for dragging by gathering the selected favorite data
        ///</summary>
        ///<param name="Id">ID of selected favorite that dragging will be activated from</param>
        ///
        public DataObject GetDragData(string Id)
        {
            // Add favorite to dataObject to be dragged
            DataObject copiedFavorites = null;

            // Builds one entry per selected item; bookmarks carry Url and Title, and every other
            // type becomes a folder entry with only a Title.
            List<Favorite> favoriteItems = new List<Favorite>();
            foreach (IFavoriteItem fav in SelectedItems)
            {
                if (FavoriteAssetType.Bookmark == fav.Type)
                {
                    favoriteItems.Add(new Favorite()
                    {
                        Url = fav.Url,
                        Title = fav.Name,
                        DragSource = "FavoritePlaces",
                        SourceId = "FavoriteItem"
                    });
                }
                else
                {
                    favoriteItems.Add(new Favorite
                    {
                        Title = fav.Name,
                        Folder = true,
                        DragSource = "FavoritePlaces",
                        SourceId = "FavoriteFolder"
                    });
                }
            }
            // With an empty selection, no data object is created and null is returned.
            if (favoriteItems.Any())
            {
                // The list is stored under the custom "Favorite" format; an HTML form is added
                // next, with auto-conversion enabled.
                copiedFavorites = new DataObject("Favorite", favoriteItems);

                copiedFavorites.SetData(DataFormats.Html, Favorite.ToClibpoardHtml(favoriteItems), true);
            }
            return copiedFavorites;
        }  //GetDragData

        #endregion
    }//FavoritePlacesViewModel
}//namepace
