/*
 * Code-behind for the address book window. The constructor hands the view model callbacks for
 * loading address card HTML, closing the window and moving sort arrows, and the Unloaded handler
 * detaches most of them again. Grid selection, sorting, double-clicks and window activation are
 * passed back to the model. On load it selects the first group and contact, then picks a tower or
 * banner ad from the window height. Tree-view handlers manage group selection, expansion and drag
 * highlighting, and hand contacts dragged from the grid to the model's drop; the font-size menu
 * items save a new size and re-sync the contact grid's header height.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using GongSolutions.Wpf.DragDrop;

namespace QuavaVex.Views
{
    public partial class AddressBook : WindowWithAds, IView, ICanPrint, IDragSource
    {
        /// <summary>
        /// The contacts being dragged from the grid, while the drag lasts; the group tree hands it
        /// to the model on drag-over and drop.
        /// </summary>
        private IDragInfo _contactDrag;

        /// <summary>
        /// Returned as-is by the AdHosts override; this code never assigns it.
        /// </summary>
        private List<BrowserControl> _adHosts;

        /// <summary>
        /// Besides the three delegates, it subscribes to the model's property changes. The Unloaded
        /// handler undoes everything except the card loader.
        /// </summary>
        public AddressBook()
        {
            InitializeComponent();
            // Model is DataContext cast to AddressBookViewModel, so the view model must already be
            // the data context here; otherwise every Model access below throws.
            this.Model.LoadAddressCard = (html) => this.AddressCard.SetHtml(html, "waol-embed://QuavaVex.htmlresources.zip");
            this.Model.CloseAction = Close;
            this.Model.SetUpdateSortArrow(UpdateSortArrow);
            this.Model.PropertyChanged += Model_PropertyChanged;
            Loaded += AddressBook_Loaded;
            Unloaded += AddressBook_Unloaded;
        }

        /// <summary>
        /// Default placement is top 0, 658 high and 1050 wide. Since 658 is above the 650 threshold
        /// checked on load, a window at the default size shows the tower ad.
        /// </summary>
        public override bool LoadWindowPosition()
        {
            return base.LoadWindowPosition(new WindowPosition {top = 0, height = 658, width = 1050});
        }

        /// <summary>
        /// Clears the sort glyph on every column whose SortMemberPath differs from columnType and
        /// sets direction on the matching ones, so only matching columns show an arrow. For
        /// example, ("Name", Descending) leaves a descending arrow only on columns sorting by
        /// "Name".
        /// </summary>
        private void UpdateSortArrow(string columnType, ListSortDirection direction = ListSortDirection.Ascending)
        {
            foreach (var column in abContacts.Columns.Where(d => d.SortMemberPath != columnType))
                column.SortDirection = null;

            foreach (var column in abContacts.Columns.Where(d => d.SortMemberPath == columnType))
                column.SortDirection = direction;
        }

        public override void OnActiveChildChanged(bool isActive)
        {
            this.Model.OnActivatedChanged(isActive);
        }

        /// <summary>
        /// The model sees active only when both the app and the child are active; for example,
        /// (true, false) reports false.
        /// </summary>
        public override void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            this.Model.OnActivatedChanged(isAppActive && isChildActive);
        }

        /// <summary>
        /// Forwards to the window's own DataContext, so a view model assigned through IView becomes
        /// the binding source and the Model property.
        /// </summary>
        object Microsoft.Practices.Prism.Mvvm.IView.DataContext
        {
            get
            {
                return this.DataContext;
            }

            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        /// Null whenever DataContext is not an AddressBookViewModel, yet most handlers use it
        /// without a null check.
        /// </summary>
        public AddressBookViewModel Model { get { return this.DataContext as AddressBookViewModel; } }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only a model that implements IDisposable is disposed; a missing or non-disposable
            // model makes this a no-op.
            var model = this.Model as IDisposable;
            model?.Dispose();
        }

        private void AddressBook_Loaded(object sender, RoutedEventArgs e)
        {
            //select first item, update model
            abContacts.SelectedIndex = 0;

            // The tree may not have generated its first container yet. In that case no group is
            // selected and only the contact index set above applies.
            if (abGroups.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem groupTreeViewItem)
            {
                groupTreeViewItem.IsSelected = true;
                // Resetting to -1 before 0 forces a SelectionChanged even if index 0 was already
                // selected, so SelectedContacts is refreshed after the group changes.
                abContacts.SelectedIndex = -1;
                abContacts.SelectedIndex = 0;
            }

            // Based on the height of the book, determine whether to show the tower or banner ad
            if (this.Height >= 650)
                ShowTowerAd();
            else
                ShowBannerAd();
        }

        /// <summary>
        /// Clearing these stops the model from calling into this window or holding it through the
        /// event subscription; LoadAddressCard stays set.
        /// </summary>
        private void AddressBook_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Model.CloseAction = null;
            this.Model.SetUpdateSortArrow(null);
            this.Model.PropertyChanged -= Model_PropertyChanged;
        }

        /// <summary>
        /// Keeps the model's selected contact scrolled into view in the grid; a null selection
        /// scrolls nothing.
        /// </summary>
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AddressBookViewModel.SelectedContact))
            {
                if (this.Model.SelectedContact != null)
                    this.abContacts.ScrollIntoView(this.Model.SelectedContact);
            }
        }

        private void OnSorted(object sender, DataGridSortingEventArgs e)
        {
            // Stores the clicked column's header text, not its SortMemberPath; a null event,
            // column or header gives null.
            this.Model.SortByDescription = e?.Column?.Header?.ToString();
        }

        private void abContacts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Builds a new list on every change, and the cast throws if the grid ever holds items
            // that are not ContactHeaderViewModel.
            this.Model.SelectedContacts = this.abContacts.SelectedItems.Cast<ContactHeaderViewModel>().ToList();
        }

        private void DataGridRow_DoubleClicked(object sender, MouseButtonEventArgs e)
        {
            // Only a left double-click sends mail, running the command with no parameter.
            if (e.ChangedButton == MouseButton.Left)
                this.Model.SendMailCommand.Execute(null);
        }

        private void DataGridRow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Rows search for the drop-down starting from the window's Parent, while the grid
            // itself searches from the window.
            TryTabNavigation(e, Parent);
        }

        private void abContacts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TryTabNavigation(e, this);
        }

        /// <summary>
        /// Tab is always marked handled, so default tab navigation never runs from the grid. Only
        /// an exact Shift modifier goes back to GroupOptionsDropDown; any other combination, such
        /// as Ctrl+Shift+Tab, moves forward to SendOptionsDropDown.
        /// </summary>
        private void TryTabNavigation(KeyEventArgs e, DependencyObject baseObject)
        {
            if (e.Key == Key.Tab)
            {
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    // FindLogicalNode returns null when no node has that name, which the next
                    // check allows; a node of another type would make the cast throw.
                    var groupOptionsDropDown = (Button)LogicalTreeHelper.FindLogicalNode(baseObject, "GroupOptionsDropDown");
                    if (groupOptionsDropDown != null)
                        groupOptionsDropDown.Focus();
                }
                else
                {
                    if (e.Key == Key.Tab)
                        this.SendOptionsDropDown.Focus();
                }

                e.Handled = true;
            }
        }

        public override IEnumerable<BrowserControl> AdHosts => this._adHosts;

        public void PrintWindow()
        {
            // Print and preview both pass the address card's browser to the same PrintCommand, and
            // nothing runs if the model or the command is null.
            this.Model?.PrintCommand?.Execute(this.AddressCard.Browser);
        }

        /// <summary>
        /// The new modifier hides the base PrintPreview, so a call through a base-typed reference
        /// reaches the base method instead.
        /// </summary>
        public new void PrintPreview()
        {
            this.Model?.PrintCommand?.Execute(this.AddressCard.Browser);
        }

        public bool CanPreviewPrint => true;

        public string PrimaryContactHeaderLabel => this.Model?.PrimaryContactHeader;

        /// <summary>
        /// Focuses and selects the item under the pointer before the context menu opens, so the
        /// menu acts on the clicked group. Marking the event handled stops the tree's own
        /// right-button processing.
        /// </summary>
        private void AbGroups_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            //select right damned tree if we are using a context menu
            var treeItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (treeItem != null)
            {
                treeItem.Focus();
                treeItem.IsSelected = true;
                
                e.Handled = true;
            }
        }

        private void AbGroups_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks whose original source is a Path or Border are left to default handling.
            if (e.OriginalSource is System.Windows.Shapes.Path || e.OriginalSource is System.Windows.Controls.Border)
                return;
            var treeItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (treeItem != null)
            {
                // Clicking the already selected item toggles its expansion, while clicking another
                // item expands it. The event is not handled, so selection still proceeds.
                if (treeItem.IsSelected) treeItem.IsExpanded = !treeItem.IsExpanded;
                else treeItem.IsExpanded = true;
            }
        }

        private void AbGroups_OnDragOver(object sender, DragEventArgs e)
        {
            var treeItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject);
            // Marks the item under the pointer as a drag target through TreeViewUtility;
            // OnDragLeave clears the same flag.
            if (treeItem != null) TreeViewUtility.SetIsDragging(treeItem, true);

            if (_contactDrag != null)
            {
                var dropInfo = new DropInfo(sender, e, _contactDrag, EventType.None);
                this.Model.DragOver(dropInfo);
                e.Effects = dropInfo.Effects;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Contacts dragged from the grid onto a group or category are added to it by the model.
        /// </summary>
        private void AbGroups_OnDrop(object sender, DragEventArgs e)
        {
            var treeItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (treeItem != null) TreeViewUtility.SetIsDragging(treeItem, false);

            if (_contactDrag != null)
            {
                this.Model.Drop(new DropInfo(sender, e, _contactDrag, EventType.None));
                e.Handled = true;
            }
        }

        #region IDragSource (the contact grid)

        void IDragSource.StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Data = dragInfo.SourceItems;
            dragInfo.Effects = DragDropEffects.Copy;
            _contactDrag = dragInfo;
        }

        bool IDragSource.CanStartDrag(IDragInfo dragInfo)
        {
            return dragInfo.SourceItems?.Cast<object>().Any() == true;
        }

        void IDragSource.Dropped(IDropInfo dropInfo)
        {
        }

        void IDragSource.DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
            _contactDrag = null;
        }

        void IDragSource.DragCancelled()
        {
            _contactDrag = null;
        }

        bool IDragSource.TryCatchOccurredException(Exception exception)
        {
            _contactDrag = null;
            return false;
        }

        #endregion

        private void AbGroups_OnDragLeave(object sender, DragEventArgs e)
        {
            var treeItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (treeItem != null) TreeViewUtility.SetIsDragging(treeItem, false);
        }

        /// <summary>
        /// Opens the header's own context menu below the element that raised the event and marks
        /// the event handled. A header without a menu falls through to default behaviour.
        /// </summary>
        private void ContactColumns_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var contextMenu = (sender as System.Windows.Controls.Primitives.DataGridColumnHeader)?.ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.PlacementTarget = (UIElement) e?.Source;
                contextMenu.IsOpen = true;
                
                if (e != null) 
                    e.Handled = true;
            }
        }

        /// <summary>
        /// Window height picks the layout; the active account's ad-supported flag then decides
        /// whether that ad shows, and the banner is always collapsed.
        /// </summary>
        private void ShowTowerAd()
        {
            if (UserAccount.Active.IsAdSupported)
            {
                TowerAd.Visibility = Visibility.Visible;
                TowerAdBorder.Visibility = Visibility.Visible;
            }
            else
            {
                TowerAd.Visibility = Visibility.Collapsed;
                TowerAdBorder.Visibility = Visibility.Collapsed;
            }

            BannerAd.Visibility = Visibility.Collapsed;
            BannerAdBorder.Visibility = Visibility.Collapsed;
        }

        private void ShowBannerAd()
        {
            // Mirror of ShowTowerAd: the tower is always collapsed, and the banner shows only for
            // ad-supported accounts.
            TowerAd.Visibility = Visibility.Collapsed;
            TowerAdBorder.Visibility = Visibility.Collapsed;
            if (UserAccount.Active.IsAdSupported)
            {
                BannerAd.Visibility = Visibility.Visible;
                BannerAdBorder.Visibility = Visibility.Visible;
            }
            else
            {
                BannerAd.Visibility = Visibility.Collapsed;
                BannerAdBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void MenuItem_SmallFont_Click(object sender, RoutedEventArgs e)
        {
            UpdateOnFontSizeChange(QuavaVex.Enums.FontSize.Small);
        }

        private void MenuItem_MediumFont_Click(object sender, RoutedEventArgs e)
        {
            UpdateOnFontSizeChange(QuavaVex.Enums.FontSize.Medium);
        }

        private void MenuItem_LargeFont_Click(object sender, RoutedEventArgs e)
        {
            UpdateOnFontSizeChange(QuavaVex.Enums.FontSize.Large);
        }

        private void MenuItem_XlFont_Click(object sender, RoutedEventArgs e)
        {
            UpdateOnFontSizeChange(QuavaVex.Enums.FontSize.ExtraLarge);
        }

        /// <summary>
        /// Choosing the current size again does nothing. Otherwise it saves the size, blanks the
        /// address card, refreshes the settings and then queues the header-height update.
        /// </summary>
        private void UpdateOnFontSizeChange(QuavaVex.Enums.FontSize newSize)
        {
            if (MailSettings.Instance.AddressBookFontSize != newSize)
            {
                this.Model.AddressBookSettingsTextSizeCommand.Execute(newSize);

                // Address card is overwritten since it can't easily react to changes in Address Book font size
                this.Model.ShowContactDetail(null);

                MailSettings.Instance.RefreshForAddressBookFontSize();

                // Reset the height of the column headers with any new values
                Action syncHeaderHeight = () => {abContacts.ColumnHeaderHeight = GroupHeader.ActualHeight; };
                // Queued at Background priority so it runs after layout applies the new font; read
                // immediately, GroupHeader.ActualHeight would still be the old height.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, syncHeaderHeight);
            }
        }

        /// <summary>
        /// Font-size changes repeat this same copy through UpdateOnFontSizeChange.
        /// </summary>
        private void abContacts_Loaded(object sender, RoutedEventArgs e)
        {
            // Set column header height now that the page and its row heights are loaded
            this.abContacts.ColumnHeaderHeight = GroupHeader.ActualHeight;
        }
    }
}
