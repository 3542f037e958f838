/*
 * Code-behind for the favorites window, working against a FavoritePlacesViewModel taken from the
 * DataContext. The constructor hands the model delegates for closing the window and for reporting
 * deletions, and the Unloaded handler clears them again. Selecting a tree node sets the model's
 * ParentFolder, and double-clicking runs its GoCommand. Drag-and-drop handlers do one of two
 * things with the data dropped on the tree. Drags from this tree move the user's own selected
 * items through FavoritesHandlerV2.Instance and copy published ones into the user's set. Dropped
 * links become new favorites. PreviewDragOver scrolls the tree while dragging and GiveFeedback
 * swaps the cursor.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.DropData;
using QuavaVex.Models.Favorites;
using QuavaVex.Util;
using QuavaVex.Util.Favorites.v2;
using QuavaVex.ViewModels;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuavaVex.Views
{
    public partial class FavoritePlaces : WindowWithPosition, IView, IFindInterface
    {
        /// <summary>
        /// One logger shared by every window instance; only the catch blocks in MoveFavorites and
        /// GiveFeedback write to it.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("FavoritePlaces.xaml.cs");
        /// <summary>
        /// Filled lazily by the ScrollViewer property and reused afterwards.
        /// </summary>
        private ScrollViewer m_scrollViewer;       
        /// <summary>
        /// Created from resource bytes on the first drag feedback that needs it, then reused for
        /// the rest of the window's life.
        /// </summary>
        private Cursor _allOpsCursor;
        /// <summary>
        /// Wraps favoritesTreeView, with the DataContext as its data source when that object
        /// implements IDragDataSource, and null otherwise.
        /// </summary>
        private DragSupport _favoritesDragSupport;

        public FavoritePlaces()
        {
            this.InitializeComponent();          
            // The model reaches back into this window only through these two delegates, so
            // clearing them on Unloaded leaves the model with no callbacks into a window that is
            // gone.
            this.Model.CloseAction = this.Close;
            this.Model.OnItemsDeletedHandler = this.OnItemsDeleted;
            this.FavoritesGoButton.SetValue(MetricsProperties.IsTrackedProperty, false);
            this.Unloaded += (s, e) => { this.Model.CleanUp(); this.Model.CloseAction = null; this.Model.OnItemsDeletedHandler = null; };            
            this._favoritesDragSupport = new DragSupport(DataContext as IDragDataSource, favoritesTreeView, null, false, "");
        }

        /// <summary>
        /// Gives the base overload a default placement: right edge 1.0, top 0.0, width 380, height
        /// 0.85, with scaled set.
        /// </summary>
        public override bool LoadWindowPosition()
        {
            return base.LoadWindowPosition(new WindowPosition
            {
                right = 1.0,
                width = 380,
                height = 0.85,
                top = 0.0,
                scaled = true
            });
        }

        private string originalFolderName = string.Empty;

        /// <summary>
        /// Null whenever DataContext is not a FavoritePlacesViewModel; every use below dereferences
        /// it without a check.
        /// </summary>
        private FavoritePlacesViewModel Model => DataContext as FavoritePlacesViewModel;

        /// <summary>
        /// Called by the model after a delete, with the id of the item to select next. If that id
        /// is null or no longer found, the first top-level item is selected instead, and nothing is
        /// selected when the tree is empty.
        /// </summary>
        private void OnItemsDeleted(string selectId)
        {
            IFavoriteItem selection = null;

            if (selectId != null)
            {
                IFavoriteItem parentFolderFav;
                // Only the found item is used; the parent returned through the out parameter is
                // ignored.
                selection = Model.Favorites.FindFavorite(selectId, out parentFolderFav);
            }

            if (selection != null)
            {
                TreeViewUtility.SelectItems(favoritesTreeView, selection);
            }
            else if (favoritesTreeView.Items.Count > 0)
            {
                // select top item
                TreeViewUtility.SelectItems(favoritesTreeView, favoritesTreeView.Items[0]);
            }
        }

        /// <summary>
        /// Runs after a successful move. If the destination folder is collapsed, the moved items
        /// are deselected and left hidden. If it is expanded, or null because no folder was
        /// resolved, the moved items are selected in the tree.
        /// </summary>
        private void OnItemsMoved(IFavoriteItem destinationFolder, params IFavoriteItem[] movedItems)
        {
            //if this destinationFolder is populated but null children then this folder isn't expanded
            // in this scenario we do not want to select the moved item
            // otherwise the selection functionality will expand the folder as well
            if (destinationFolder != null && destinationFolder.IsExpanded == false)
            {
                foreach (var movedItem in movedItems)
                {
                    movedItem.IsSelected = false;
                }
                return;
            }

            //select moved items when folder is empty or items have children value set
            if (movedItems.Any())
                TreeViewUtility.SelectItems(favoritesTreeView, movedItems);
        }

        /// <summary>
        /// Selecting all of the text when the edit box appears means the first keystroke replaces
        /// the old folder name.
        /// </summary>
        private void FolderNameEditBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TextBox textBox)
                textBox.SelectAll();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disposal happens after the base close; the model's CleanUp runs separately, from the
            // Unloaded handler set in the constructor.
            this.Model.Dispose();
        }

        /// <summary>
        /// A left double-click in the quick-find box runs GoCommand with a null parameter, unlike
        /// the tree double-click, which passes the clicked favorite.
        /// </summary>
        private void QuickFindDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.Model.GoCommand.Execute(null);
        }

        private void TreeView_DoubleClick(
          object sender,
          MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            // The IsSelected check limits the action to the selected item, so the other containers
            // the event also reaches do nothing.
            if (sender is TreeViewItem treeItem && treeItem.IsSelected)
            {
                var favItem = treeItem.Header as IFavoriteItem;

                // Records the double-click with the favorite's id, or an empty string when the
                // header is not an IFavoriteItem.
                Metrics.Instance.TrackTypedAction("doubleclick", "winFavoritePlaces", "treeItem",
                    new Dictionary<string, string>() { { "c_str1", favItem?.Id ?? string.Empty } });

                this.Model.GoCommand.Execute(favItem);
            }
        }

        private void SelectionChanged(
          object sender,
          RoutedEventArgs e)
        {
            // As with double-click, only the selected container refreshes the model.
            if (sender is TreeViewItem treeItem && treeItem.IsSelected)
            {
                this.RefreshModel(sender as TreeViewItem);
            }
        }

        /// <summary>
        /// Sets Model.ParentFolder to the header of the nearest TreeViewItem above the selected
        /// node. For a bookmark inside folder A that is A. For a top-level node no enclosing item
        /// exists, so ParentFolder becomes null.
        /// </summary>
        private void RefreshModel(TreeViewItem selectedNode)
        {
            IFavoriteItem favoriteItem = null;
            if (selectedNode != null)
            {
                // The search starts at the node's visual parent because GetVisualParent returns
                // its argument unchanged when it is already a TreeViewItem.
                TreeViewItem visualParent = this.GetVisualParent(VisualTreeHelper.GetParent(selectedNode));
                if (visualParent != null)
                    favoriteItem = visualParent.Header as IFavoriteItem;
            }

            this.Model.ParentFolder = favoriteItem;
        }

        /// <summary>
        /// Returns source itself if it is a TreeViewItem, else the closest TreeViewItem ancestor,
        /// or null once the visual tree runs out.
        /// </summary>
        private TreeViewItem GetVisualParent(
          DependencyObject source)
        {
            while (source != null && !(source is TreeViewItem))
                source = VisualTreeHelper.GetParent(source);
            return source as TreeViewItem;
        }

        /// <summary>
        /// Does nothing when the box already has focus, so pressing the find key again keeps the
        /// caret where the user left it; otherwise it focuses the box and selects all of its text.
        /// </summary>
        public void StartFind()
        {
            if (quickFindInput.IsFocused)
                return;
            quickFindInput.Focus();
            quickFindInput.Select(0, quickFindInput.Text.Length);
        }

        public void FindNext()
        {
        }

        public void FindPrevious()
        {
        }

        public void CancelFind()
        {
        }

        /// <summary>
        /// Only favorite drop data is offered a Link effect, and everything else is refused. The
        /// hovered container gets its dragging flag, which Drop and OnDragLeave clear.
        /// </summary>
        private void favoritesTreeView_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.HasFavoriteDropData())
                e.Effects = DragDropEffects.Link;

            if (TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject) is TreeViewItem item)
                TreeViewUtility.SetIsDragging(item, true);
        }

        /// <summary>
        /// Walks up from the element to the first TreeViewItem. With mustBeAFolder, a container
        /// found during the walk that has no child items is swapped for its enclosing TreeViewItem.
        /// So a drop on a bookmark under folder A resolves to A's container.
        /// </summary>
        private TreeViewItem GetTreeItem(UIElement element, bool mustBeAFolder = false)
        {
            var treeItem = element as TreeViewItem;
            while (treeItem == null && element != null)
            {
                element = VisualTreeHelper.GetParent(element) as UIElement;
                treeItem = element as TreeViewItem;

                if (mustBeAFolder && treeItem != null && treeItem.Items.Count == 0)
                {
                    treeItem = GetVisualParent(VisualTreeHelper.GetParent(treeItem));
                }
            }

            return treeItem;
        }

        /// <summary>
        /// Returns the folder favorite at the element, or null when no container is found or its
        /// header is not an IFavoriteItem.
        /// </summary>
        private IFavoriteItem GetParentTreeFolder(UIElement element)
        {
            var treeItem = GetTreeItem(element, true);
            if (treeItem == null)
                return null;

            return treeItem.Header as IFavoriteItem;
        }

        /// <summary>
        /// Copies published favorites into the user's set. The deep copy runs on a background task,
        /// which clears Id and stamps Updated_at on the copies. The continuation runs on the
        /// caller's synchronization context, so this must be called from the UI thread. A cancelled
        /// or faulted copy adds nothing, and an empty input starts no task.
        /// </summary>
        private void AddPublishedFavoritesToUserSet(IEnumerable<IFavoriteItem> publishedFavs, IFavoriteItem dropTarget)
        {
            publishedFavs = publishedFavs.ToList();
            if (publishedFavs.Any())
            {
                IEnumerable<IFavoriteItem> copy = null;
                Task.Factory.StartNew(() =>
                {
                    copy = FavoritesHandlerV2.DeepCopy(publishedFavs);

                    // Every node enumerated by SelectManyNested over Children is reset, not only
                    // the top-level copies.
                    foreach (var f in copy.SelectManyNested(f => f.Children))
                    {
                        f.Id = null;
                        f.Updated_at = DateUtil.JavaTimeNow();
                    }
                }).ContinueWith((t) =>
                {
                    if (t.IsCanceled || t.IsFaulted)
                    {
                        return;
                    }

                    IEnumerable<IFavoriteItem> toAdd = null;
                    // For a subfolder target, the copies become children of that folder and the
                    // whole top-level branch holding it is passed to BulkAdd. For the root folder,
                    // the copies themselves are added.
                    if (dropTarget.IsRootFolder == false)
                    {
                        foreach (var f in copy)
                        {
                            dropTarget.Children.Add(f);
                        }
                        // Climbs from the target to its top-level ancestor in the handler's
                        // favorites. Dropping on folder B inside top-level A: level starts at B, B
                        // is not top-level, so level becomes the item whose Children contain B,
                        // which is A. A is top-level, so the loop ends with toAdd holding A.
                        IFavoriteItem level = dropTarget;
                        var heirarchy = FavoritesHandlerV2.Instance.Favorites.SelectManyNested(f => f.Children);
                        while (!FavoritesHandlerV2.Instance.Favorites.Any(f => f.Id == level?.Id))
                        {
                            level = heirarchy.FirstOrDefault(f => f.Children.Any(c => c.Id == level.Id));
                        }

                        toAdd = new[] { level };
                    }
                    else
                    {
                        toAdd = copy;
                    }

                    FavoritesHandlerV2.Instance.BulkAdd(toAdd, false);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Favorite drop data first resolves a destination folder, falling back to the first
        /// top-level item. Drags from this same tree then move and copy the selection, and other
        /// sources add each entry as a new favorite. Any other drag is treated as a move when a
        /// favorite is dropped onto a favorite. Every path clears the dragging flag at the end.
        /// </summary>
        private void favoritesTreeView_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.HasFavoriteDropData())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;

                var targetParent = GetParentTreeFolder(e.OriginalSource as UIElement);
                if (targetParent == null)
                {
                    //  target folder not found let's default to root folder
                    if (favoritesTreeView.Items.Count > 0)
                        targetParent = favoritesTreeView.Items[0] as IFavoriteItem;
                }

                // Drops are refused when no folder is found, or when the folder was not created by
                // the user and is not the root, so published folders never receive items.
                if (targetParent == null || ((targetParent.CreatedByUser == false) && (!targetParent.IsRootFolder)))
                {
                    if (TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject) is TreeViewItem overItem)
                        TreeViewUtility.SetIsDragging(overItem, false);
                    return;
                }

                var dropData = e.Data.GetFavoriteDropData();

                // DropInfo resolves the data item under the pointer as TargetItem; it stays null
                // when the drop lands on empty space.
                var dropInfo = new DropInfo(sender, e, null, EventType.None);

                IFavoriteItem target = null;
                string targetId = null;
                var targetType = FavoriteAssetType.Bookmark;
                UIElement targetElement = null;

                if (dropInfo.TargetItem is IFavoriteItem)
                {
                    target = dropInfo.TargetItem as IFavoriteItem;
                    targetId = target.Id;
                    targetType = target.Type;
                    targetElement = e.OriginalSource as UIElement;
                }

                if (dropData != null)
                {
                    // Items dragged within this window are handled only when dropped onto an item;
                    // a drop on empty space does nothing on this branch.
                    if (dropData.Any(f => f.DragSource == "FavoritePlaces"))
                    {
                        if (target != null)
                        {
                            MoveFavorites(targetId, targetType, targetElement);
                            //filter out user created favs and add published favs to user set
                            IEnumerable<IFavoriteItem> publishedFavs = this.Model.SelectedItems.Where(f => (f.IsRootFolder == false && f.CreatedByUser == false));
                            AddPublishedFavoritesToUserSet(publishedFavs, target.Type == FavoriteAssetType.Folder ? target : targetParent);
                        }
                    }
                    else
                    {
                        var newParentId = string.Empty;

                        // With no item under the pointer, the resolved folder is the parent. On a
                        // bookmark, its enclosing folder is used, and on a folder, the folder
                        // itself.
                        if (target == null)
                        {
                            newParentId = targetParent.Id;
                        }
                        else
                        {
                            GetNewParentId(targetId, targetType, targetElement, out newParentId);
                        }

                        string dropDomain = null;
                        var targets = new StringBuilder();

                        // Each entry becomes a folder or a bookmark under newParentId. The last
                        // non-empty DragSource names the metric domain, and the SourceIds are
                        // joined, so "a" and "b" give "a, b".
                        foreach (var item in dropData)
                        {
                            if (!string.IsNullOrEmpty(item.DragSource))
                            {
                                dropDomain = item.DragSource;
                            }

                            if (!string.IsNullOrEmpty(item.SourceId))
                            {
                                if (0 < targets.Length)
                                    targets.Append(", ");
                                targets.Append(item.SourceId);
                            }

                            FavoritesHandlerV2.Instance.Add(newParentId, item.Folder == true ? FavoriteAssetType.Folder : FavoriteAssetType.Bookmark,
                                item.Title, item.Url);
                        }

                        // The metric is sent only when both a domain and at least one source id
                        // were seen.
                        if (!string.IsNullOrEmpty(dropDomain) && 0 < targets.Length)
                        {
                            Metrics.Instance.TrackAction(dropDomain, "dropOntoFavorites",
                                            (new Dictionary<string, string>() { { "c_str1", targets.ToString() } }));
                        }                     
                    }
                }
            }
            else
            {
                var dropInfo = new DropInfo(sender, e, null, EventType.None);

                // Dropping a favorite onto a favorite moves the current selection, not only the
                // dragged item.
                if (dropInfo.TargetItem is IFavoriteItem target)
                {
                    if (dropInfo.Data is IFavoriteItem)
                    {
                        var targetId = target.Id;
                        var targetType = target.Type;

                        UIElement targetElement = e.OriginalSource as UIElement;
                        this.MoveFavorites(targetId, targetType, targetElement);
                    }
                }
            }

            // Clears the flag set in DragOver for the container under the drop point.
            if (TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject) is TreeViewItem dropItem)
                TreeViewUtility.SetIsDragging(dropItem, false);
        }

        /// <summary>
        /// A bookmark target yields the id of the folder containing the element, or an empty string
        /// when none is found. A folder target yields its own id, and any other type leaves null.
        /// </summary>
        private void GetNewParentId(string targetId, FavoriteAssetType targetType, UIElement targetElement,
            out string newParentId)
        {
            newParentId = null;

            IFavoriteItem target = null;
            switch (targetType)
            {
                case FavoriteAssetType.Bookmark:
                    target = this.GetParentTreeFolder(targetElement);
                    if (target == null)
                    {
                        newParentId = string.Empty;
                        break;
                    }

                    newParentId = target.Id;

                    break;
                case FavoriteAssetType.Folder:
                    newParentId = targetId;
                    break;
            }
        }

        /// <summary>
        /// Null, empty, whitespace and "0" all count as root; "12" does not.
        /// </summary>
        private bool IsRootFolder(string id)
        {
            return string.IsNullOrWhiteSpace(id) || id == "0";
        }

        /// <summary>
        /// Moves the selected items the user created; published ones are skipped here. The
        /// handler's Move task starts before the destination folder is looked up, and is awaited
        /// afterwards. On failure, any message is shown in a dialog. On success, the moved items
        /// are reselected after a delay. Exceptions are logged and not rethrown.
        /// </summary>
        private async Task MoveFavorites(string targetId, FavoriteAssetType targetType, UIElement targetElement)
        {
            // This is the model's live selection; the ToArray call after the delay takes a
            // snapshot of it at that moment.
            ObservableCollection<IFavoriteItem> orderedList = Model.SelectedItems;

            //if we select a single folder to move on top of itself
            //nothing should really happen
            if (orderedList.Count == 1 && orderedList[0].Id == targetId)
                return;

            string newParentId;
            GetNewParentId(targetId, targetType, targetElement, out newParentId);

            try
            {
                var selectedFavorites = orderedList.Where(f => f.CreatedByUser);
                if (selectedFavorites.Any())
                {
                    var moveTask = FavoritesHandlerV2.Instance.Move(newParentId, null, selectedFavorites);

                    IFavoriteItem destinationFolder;
                    // A root id maps to the model's first root folder; any other id is searched
                    // for through all nested children. An id not found leaves destinationFolder
                    // null, and OnItemsMoved then selects the moved items.
                    if(IsRootFolder(newParentId))
                    {
                        destinationFolder = Model.Favorites.FirstOrDefault(f => f.IsRootFolder);
                    }
                    else
                    {
                        destinationFolder = Model.Favorites.SelectManyNested(f => f.Children)
                                                           .FirstOrDefault(f => f.Id == newParentId);
                    }

                    var actionResult = await moveTask;

                    if (!actionResult.Success)
                    {
                        if (!string.IsNullOrWhiteSpace(actionResult.Message))
                        {
                            DialogHandler.ShowMessage(Properties.Resources.FavoritePlaces, actionResult.Message,
                                System.Windows.MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    }
                    else
                    {
                        await Task.Delay(500); //moving items is done async - this will give them time to move
                        OnItemsMoved(destinationFolder, orderedList.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "MoveFavs Failed");
            }
        }

        /// <summary>
        /// Looks up the template part named "_tv_scrollviewer_". A null result is not cached, so
        /// the lookup repeats on later calls, and autoscrolling is skipped until the part is found.
        /// </summary>
        private ScrollViewer ScrollViewer
        {
            get
            {
                if (m_scrollViewer == null)
                {
                    m_scrollViewer = favoritesTreeView.Template.FindName("_tv_scrollviewer_", favoritesTreeView) as ScrollViewer;
                }

                return m_scrollViewer;
            }
        }

        /// <summary>
        /// Scrolls by one item height when the pointer is within one item of the top or bottom
        /// edge. With a 20 px header, Y = 15 scrolls up 20. In a 400 px viewport, Y = 390 is past
        /// 380 and scrolls down 20. The height falls back to 20 when no header part is found.
        /// </summary>
        private void favoritesTreeView_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!(sender is FrameworkElement targetTree) || ScrollViewer == null)
                return;

            var mousePos = e.GetPosition(targetTree);

            double itemHeight = 20;

            TreeViewItem treeItem = GetTreeItem(e.OriginalSource as UIElement);
            if (treeItem != null)
            {
                var headerPart = treeItem.Template.FindName("PART_Header", treeItem) as FrameworkElement;

                if (headerPart != null)
                {
                    itemHeight = headerPart.ActualHeight;
                }
            }

            if (mousePos.Y <= itemHeight)
            {
                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - itemHeight);
            }
            else if (mousePos.Y > ScrollViewer.ViewportHeight - itemHeight)
            {
                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset + itemHeight);
            }
        }

        /// <summary>
        /// Any single Scroll, Move, Copy or Link effect shows the custom cursor. The switch matches
        /// exact values, so None or a combination of flags keeps the default cursors. Errors,
        /// including ones from building the cursor, are logged and swallowed.
        /// </summary>
        private void favoritesTreeView_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            try
            {
                switch (e.Effects)
                {
                    case DragDropEffects.Scroll:
                    case DragDropEffects.Move:
                    case DragDropEffects.Copy:
                    case DragDropEffects.Link:
                        if (_allOpsCursor == null)
                        {
                            using (MemoryStream iconStream = new MemoryStream(Properties.Resources.FavoriteCursor))
                            {
                                _allOpsCursor = new Cursor(iconStream);
                            }
                        }
                        Mouse.SetCursor(_allOpsCursor);
                        e.UseDefaultCursors = false;
                        e.Handled = true;
                        break;
                    default:
                        e.UseDefaultCursors = true;
                        e.Handled = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in favoritesTreeView_GiveFeedback");
            }
        }

        /// <summary>
        /// Selects and focuses the first container, then moves keyboard focus to the quick-find
        /// box. The first item stays selected while typing goes to the search. Nothing happens when
        /// that container has not been generated yet.
        /// </summary>
        private void favoritesTreeView_Loaded(object sender, RoutedEventArgs e)
        {
            //select top item
            if (favoritesTreeView.Items.Count == 0)
                return;
            TreeViewItem firstItem = favoritesTreeView.ItemContainerGenerator.ContainerFromItem(favoritesTreeView.Items[0]) as TreeViewItem;
            if (firstItem != null)
            {
                firstItem.IsSelected = true;
                firstItem.Focus();
                quickFindInput.Focus();
            }
        }

        /// <summary>
        /// A favicon that fails to load is replaced by the default icon.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            (sender as Image).Source = new BitmapImage(new Uri(FavIconHandler.DefaultIconPath));
        }

        /// <summary>
        /// Clears the dragging flag when the pointer leaves a container without dropping.
        /// </summary>
        private void FavoritesTreeView_OnDragLeave(object sender, DragEventArgs e)
        {
            if (TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject) is TreeViewItem item)
                TreeViewUtility.SetIsDragging(item, false);
        }
    }
}
