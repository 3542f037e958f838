/*
 * Hosts the message grid and ties it to a model that implements IModelForMailListControl, read
 * from DataContext on every access. On Loaded it subscribes to model and mail-setting changes and
 * hands the model two callbacks, NavigateList and LocateMessageInList, that work on the grid's
 * current sorted view. It also copies the model's sort onto the column headers. Grid events flow
 * back to the model: selection becomes Model.SelectedRows, deleted rows go to DeleteMail, double
 * clicks go to LaunchItem, and any mouse, touch or key input resets Model.DataChangeTimeout.
 * Sorting is done here instead of by the grid, and context menus are rebuilt from the model's
 * folders each time they open.
 */
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.DropData;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using GongSolutions.Wpf.DragDrop;
using NLog;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MailListControl.xaml
    /// </summary>
    public partial class MailListControl : UserControl, IView, IDragSource
    {
        /// <summary>
        /// Matched with Equals against a MenuItem's Tag in RefreshContextMenu, so the row menu's
        /// move entry must carry exactly this string as its Tag.
        /// </summary>
        public const string MoveToTag = "MoveTo";

        /// <summary>
        /// Tag string of the row menu entry whose first child is filled with local save
        /// destinations in RefreshContextMenu.
        /// </summary>
        public const string SaveToTag = "SaveTo";

        private static Logger _logger = LogManager.GetLogger("MailListControl");

        /// <summary>
        /// Defaults to false, so the grid is not a drag source until a host sets AllowDrag; the
        /// grid's dd:DragDrop.IsDragSource is bound to this property.
        /// </summary>
        public static readonly DependencyProperty AllowDragProperty =
           DependencyProperty.Register("AllowDrag", typeof(bool), typeof(MailListControl), new PropertyMetadata(false));

        private Window parentWindow;

        /// <summary>
        /// Index of the last single selection that was handled in inboxData_SelectionChanged. A
        /// real SelectedIndex is -1 or higher, so -10 never matches it and the first single
        /// selection always counts as a change.
        /// </summary>
        private int _lastSelectedIndex = -10;

        public MailListControl()
        {
            InitializeComponent();
            // The XAML compiler attaches no handler named on an element of this assembly's own types.
            inboxData.SelectionChanged += inboxData_SelectionChanged;
            inboxData.Sorting += inboxData_Sorting;
            inboxData.Sorted += inboxData_Sorted;
            inboxData.PreviewMouseDown += InboxData_PreviewMouseDown;
            inboxData.PreviewMouseMove += InboxData_PreviewMouseMove;
            inboxData.PreviewMouseUp += InboxData_PreviewMouseUp;
            inboxData.PreviewTouchDown += InboxData_PreviewTouchDown;
            inboxData.PreviewTouchMove += InboxData_PreviewTouchMove;
            inboxData.PreviewTouchUp += InboxData_PreviewTouchUp;
            inboxData.PreviewKeyDown += InboxData_PreviewKeyDown;
            inboxData.PreviewKeyUp += InboxData_PreviewKeyUp;

            Loaded += MailList_Loaded;
            Unloaded += MailList_Unloaded;
            inboxData.RowsDeleted += inboxData_RowsDeleted;
            // Model?.ConfirmDeleteMail yields a nullable bool, and comparing it with true turns a
            // missing model into false rather than null.
            inboxData.SetDeleteConfirmation(count => true == Model?.ConfirmDeleteMail(count));
        }

        #region Required interface members

        /// <summary>Gets or sets the data context to the underlying DataContext.</summary>
        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }

        #endregion

        /// <summary>
        /// Specifies whether dragging is allowed
        /// </summary>
        public bool AllowDrag
        {
            get
            {
                return (bool)GetValue(AllowDragProperty);
            }

            set
            {
                SetValue(AllowDragProperty, value);
            }
        }

        /// <summary>
        /// Gets the model.
        /// </summary>
        /// <value>
        /// The model.
        /// </value>
        private IModelForMailListControl Model
        {
            get
            {
                // Yields null whenever DataContext is unset or of another type, which is why most
                // callers check for null first.
                return DataContext as IModelForMailListControl;
            }
        }

        private void OnMailSettingChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Only these two settings change how existing rows are rendered; other setting changes
            // are ignored.
            if (e?.PropertyName == "SendersEmailAddress" ||
                e?.PropertyName == "UseRelativeDate")
            {
                // refresh column values
                inboxData?.Items?.Refresh();
            }
        }

        private void OnParentWindowClosed(Object sender, EventArgs e)
        {
            // prevent memory leak, PropertyChanged event
            // is registered during MailList_Loaded
            if (Model != null)
            {
                // Unhooked before Dispose so the disposed model cannot call back into this
                // control.
                Model.PropertyChanged -= Model_PropertyChanged;
                Model.Dispose();
            }

            // we only register to Closed event in the parent window once, so no guards needed
            parentWindow.Closed -= OnParentWindowClosed;

            // mail setting changes will not trigger getter of Tooltip property, 
            // need to remove event registration during unloaded.
            MailSettings.Instance.PropertyChanged -= OnMailSettingChanged;
        }

        /// <summary>
        /// Raised by inboxData after rows are removed. An empty or null batch is skipped, and every
        /// removed item must be an IMailInfo or the Cast throws while DeleteMail enumerates it.
        /// </summary>
        void inboxData_RowsDeleted(object sender, IEnumerable<object> e)
        {
            if (e != null && e.Any())
            {
                Model.DeleteMail(e.Cast<IMailInfo>());
            }
        }

        void MailList_Loaded(object sender, RoutedEventArgs e)
        {
            if (Model != null)
            {
                // Removing before adding keeps exactly one subscription when Loaded fires more
                // than once, for example when the control is taken out of the tree and put back.
                Model.PropertyChanged -= Model_PropertyChanged;
                Model.PropertyChanged += Model_PropertyChanged;
                // Unloaded unhooks RowsDeleted, and a tab page is unloaded and loaded again each
                // time its tab is left and chosen again.
                inboxData.RowsDeleted -= inboxData_RowsDeleted;
                inboxData.RowsDeleted += inboxData_RowsDeleted;
                UpdateLocationColumnVisibility();
                // NavigateList and LocateMessageInList are handed to the model so it can step
                // through and find messages in the order the grid shows them, not the order of its
                // own collection.
                Model.SetNavigateListAction(NavigateList);
                Model.SetLocateMessageInViewAction(LocateMessageInList);
                var isSortSetFromSettings = false;
                // Takes only the primary sort key from the model's list view; when there is none,
                // FirstOrDefault yields a default SortDescription.
                var primarySort = Model.MailList.SortDescriptions.FirstOrDefault();
                var defaultSortColumn = inboxData.Columns.FirstOrDefault(c => c.SortMemberPath == primarySort.PropertyName);
                // A column that matches the model's sort only gets its header arrow set here,
                // because the view is already sorted by the model.
                if (defaultSortColumn != null)
                {
                    defaultSortColumn.SortDirection = primarySort.Direction;
                    isSortSetFromSettings = true;
                }
                // Without a sort from settings the list falls back to newest first: the date sort
                // is added to the view and the date header shows a descending arrow.
                if (!isSortSetFromSettings && !String.IsNullOrWhiteSpace(dateColumn.SortMemberPath))
                {
                    inboxData.Items.SortDescriptions.Add(new SortDescription(dateColumn.SortMemberPath,
                        ListSortDirection.Descending));
                    if (dateColumn != null)
                    {
                        dateColumn.SortDirection = ListSortDirection.Descending;
                    }
                }
                RefreshListHeaderStyle();
            }

            // GetWindow returns null when the control is not yet in a window, and then no Closed
            // handler is attached.
            parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                // Same remove-then-add pattern as above, so each window holds at most one
                // OnParentWindowClosed handler from this control.
                parentWindow.Closed -= OnParentWindowClosed;
                parentWindow.Closed += OnParentWindowClosed;
            }

            // mail setting changes will not trigger getter of Tooltip property, 
            // need to register its changes

            MailSettings.Instance.PropertyChanged -= OnMailSettingChanged;
            MailSettings.Instance.PropertyChanged += OnMailSettingChanged;
        }

        private void MailList_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both ad browsers are cleared the same way: bindings dropped, pointed at about:blank,
            // hidden, then RequestClose(true) is called.
            BindingOperations.ClearAllBindings(emptyListAd);
            emptyListAd.Address = "about:blank";
            emptyListAd.Visibility = System.Windows.Visibility.Collapsed;
            emptyListAd.RequestClose(true);

            BindingOperations.ClearAllBindings(nativeAd);
            nativeAd.Address = "about:blank";
            nativeAd.Visibility = System.Windows.Visibility.Collapsed;
            nativeAd.RequestClose(true);

            // Mirrors the subscriptions made in Loaded and the constructor; OnParentWindowClosed
            // removes the same handlers again when the window closes.
            if (Model != null)
            {
                Model.PropertyChanged -= Model_PropertyChanged;
            }
            inboxData.RowsDeleted -= inboxData_RowsDeleted;
            MailSettings.Instance.PropertyChanged -= OnMailSettingChanged;
        }

        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            switch (e.PropertyName)
            {
                case "ShowHeaderAd":
                    // Switches the grid style, because the header ad uses a different grid layout.
                    RefreshListHeaderStyle();
                    break;

                case "Mode":
                    UpdateLocationColumnVisibility();
                    break;

                case "IconWidth":
                    // Column 0 is the unnamed first template column declared in the XAML, so the
                    // columns must keep that order.
                    inboxData.Columns[0].Width = Model.IconWidth;
                    break;
            }
        }

        /// <summary>
        /// Lets a double click on the row's hover buttons, inside the StackPanel named
        /// MailHoverActionItems, be told apart from a double click on the row itself.
        /// </summary>
        private bool IsSourceHoverActionItems(MouseButtonEventArgs e)
        {
            DependencyObject source = e?.OriginalSource as DependencyObject;
            StackPanel hoverActionItems = null;
            try
            {
                // GetVisualParent can throw InvalidOperationException when the source has no
                // parent; that is treated as not being inside the hover panel.
                hoverActionItems = source?.GetVisualParent<StackPanel>();
            }
            catch (InvalidOperationException)
            {
                // catch and ignore, sometimes there is no parent
                hoverActionItems = null;
            }
           
            return hoverActionItems?.Name == "MailHoverActionItems";
        }

        void DataGridRow_DoubleClicked(object sender, MouseButtonEventArgs e)
        {
            // Only a left double click outside the hover action buttons opens the selected
            // message; those buttons handle their own clicks.
            if (e.ChangedButton == MouseButton.Left && !IsSourceHoverActionItems(e))
            {
                Model.LaunchItem(inboxData.SelectedItem);
            }
        }

        private void DataGridRow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Moves keyboard focus out of the row on Tab: Shift+Tab to the link that hides the
            // folder list, plain Tab to the read or edit button of the current mailbox mode.
            if (e.Key == Key.Tab)
            {
                // Equality means Shift alone. Ctrl+Shift+Tab goes to the other branch, just like
                // plain Tab.
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    // FindLogicalNode searches the logical tree under Parent by element name, so
                    // these names must match the Name set on the target buttons.
                    var hideFolderListLink = (Button)LogicalTreeHelper.FindLogicalNode(Parent, "HideFolderListLink");
                    if (hideFolderListLink != null)
                    {
                        hideFolderListLink.Focus();
                        e.Handled = true;
                        return;
                    }
                        
                }
                else
                {
                    var parentButtonAutomationId = string.Empty;
                    // Each mailbox mode has its own action bar, so the button that follows the
                    // list differs by mode. Modes not listed leave the name empty, and focus is
                    // not moved.
                    if (Model.Mode == MailboxActionType.Inbox)
                    {
                        parentButtonAutomationId = "inboxActionRead";
                    }
                    else if (Model.Mode == MailboxActionType.Drafts)
                    {
                        parentButtonAutomationId = "DraftsFolderActionEdit";
                    }
                    else if (Model.Mode == MailboxActionType.PersonalFolder)
                    {
                        parentButtonAutomationId = "PersonalFolderActionRead";
                    }
                    else if (Model.Mode == MailboxActionType.SearchResults)
                    {
                        parentButtonAutomationId = "SearchActionsRead";
                    }
                    else if (Model.Mode == MailboxActionType.Sent)
                    {
                        parentButtonAutomationId = "SentFolderActionRead";
                    }
                    else if (Model.Mode == MailboxActionType.Spam)
                    {
                        parentButtonAutomationId = "SpamFolderActionsRead";
                    }
                    else if (Model.Mode == MailboxActionType.Trash)
                    {
                        parentButtonAutomationId = "TrashFolderActionsRead";
                    }

                    if (!string.IsNullOrWhiteSpace(parentButtonAutomationId))
                    {
                        var button = (Button)LogicalTreeHelper.FindLogicalNode(Parent, parentButtonAutomationId);
                        if (button != null)
                        {
                            button.Focus();
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void inboxData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the current selection into a new list that is given to the model at the end
            // of the method.
            List<IMailInfo> rows = new List<IMailInfo>();

            foreach (IMailInfo selectedMail in inboxData.SelectedItems)
            {
                rows.Add(selectedMail);
            }

            try
            {
                // Model.SelectedRows still holds the previous selection at this point; it is
                // replaced only after the scroll logic runs.
                bool isSelectedRowsEmpty = (Model.SelectedRows == null
                                            || Model.SelectedRows.Count == 0);

                // Skips the scroll logic only when the previous selection was an empty list.
                if ((Model.SelectedRows == null || 1 <= Model.SelectedRows.Count))
                {
                    // prevent unnecessary navigation due to mail bulk update 
                    if (1 == rows.Count && _lastSelectedIndex != inboxData.SelectedIndex)
                    {
                        if (inboxData.SelectedItem != null)
                        {
                            // When nothing was selected before, the list scrolls only if the row
                            // is past index 10. Example: a first selection at index 5 does not
                            // scroll, one at index 12 does. After a non-empty selection, any new
                            // index scrolls.
                            if (!isSelectedRowsEmpty || (inboxData.SelectedIndex > 10))
                            {
                                RunScrollIntoView(inboxData.SelectedItem);
                            }
                        }
                        // Recorded whether or not a scroll happened, so re-selecting the same
                        // index later does not scroll again.
                        _lastSelectedIndex = inboxData.SelectedIndex;
                    }
                }
            }
            catch (Exception ex)
            {
                // log and continue

                _logger.Error(ex, "Exception while bringing selection into view.");
            }

            // Always runs, even when scrolling threw, so the model's selection never lags behind
            // the grid.
            Model.SelectedRows = rows;
        }

        private void inboxData_Sorted(object sender, DataGridSortingEventArgs sortedEvent)
        {
            if (Model != null)
            {
                // The model refreshes its message indexes from the newly ordered view.
                Model.RefreshMessagesIndexes();
            }
        }

        private void inboxData_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Toggles the column: descending becomes ascending, and ascending or unsorted becomes
            // descending, so the first click on a column sorts descending.
            ListSortDirection direction = e.Column.SortDirection == ListSortDirection.Descending
                                              ? ListSortDirection.Ascending
                                              : ListSortDirection.Descending;
            // DeferRefresh batches the clear and the adds so the view is re-sorted once when the
            // block ends.
            using (inboxData.Items.DeferRefresh())
            {
                inboxData.Items.SortDescriptions.Clear();
                inboxData.Items.SortDescriptions.Add(new SortDescription(e.Column.SortMemberPath,
                    direction));
                // Date is added as a second key in the same direction, so rows that tie on the
                // clicked column stay in date order. Example: sorting by Subject ascending orders
                // equal subjects by oldest date first.
                if (e.Column != dateColumn && !String.IsNullOrWhiteSpace(dateColumn.SortMemberPath))
                {
                    inboxData.Items.SortDescriptions.Add(new SortDescription(dateColumn.SortMemberPath,
                        direction));
                }
                e.Column.SortDirection = direction;
            }

            // With no selection, picks the first row for ascending and the last row for
            // descending.
            if (inboxData.SelectedItem == null)
            {
                if (inboxData.Items.Count > 0)
                {
                    if (direction == ListSortDirection.Ascending)
                    {
                        inboxData.SelectedIndex = 0;
                    }
                    else
                        inboxData.SelectedIndex = inboxData.Items.Count - 1;
                }
            }
            if (inboxData.SelectedItem != null)
            {
                RunScrollIntoView(inboxData.SelectedItem);
            }

            // Marks the event handled so the grid does not apply its own sort over the sort built
            // above.
            e.Handled = true;
        }

        private void RunScrollIntoView(object item)
        {
            // Captures the item, not an index, so the scroll targets the same message after the
            // view reorders.
            Action action = () => { inboxData.ScrollIntoView(item); };
            // Background priority runs the scroll after pending higher-priority work such as
            // layout, so the row's position is known by then.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, action);
        }

        private void RefreshListHeaderStyle()
        {
            // Needs a non-null Model; it is called from Loaded and from Model_PropertyChanged,
            // both of which only run with a model.
            if (Model.ShowHeaderAd)
            {
               inboxData.Style = (Style)Application.Current.Resources["AddressBookListDataGrid"];
            }
            else
            {
               inboxData.Style = (Style)Application.Current.Resources["MailBoxListDataGrid"];
            }
     }

        /// <summary>
        /// Rebuilds the row menu's destination submenus from Model.MailFolders each time it opens,
        /// so new or renamed folders show up.
        /// </summary>
        private void RefreshContextMenu(ContextMenu rowMenu)
        {
            if (rowMenu != null)
            {
                MenuItem saveToMenu = rowMenu.Items.Cast<object>().FirstOrDefault(m =>
                {
                    var menuItem = m as MenuItem;
                    return menuItem != null && menuItem.Tag != null && menuItem.Tag.Equals(SaveToTag);
                }) as MenuItem;
                if (saveToMenu != null)
                {
                    // Assumes the SaveTo entry's first child is the submenu for local
                    // destinations; the IsOutgoing flag is passed through to the builder.
                    var localSaveMenu = saveToMenu.Items[0] as MenuItem;
                    ContextMenuHandler.BuildMenuForMyPcDestinations(
                       "Save",
                       Model.MailFolders,
                       Model.CurrentFolder != null && Model.CurrentFolder.IsOutgoing,
                       localSaveMenu,
                       Model.SaveMessagesLocalCommand,
                       Model.CreateFolderContextCommand,
                       Model.CurrentFolder);
                }

                MenuItem moveToMenu = rowMenu.Items.Cast<object>().FirstOrDefault(m =>
                {
                    var menuItem = m as MenuItem;
                    return menuItem != null && menuItem.Tag != null && menuItem.Tag.Equals(MoveToTag);
                }) as MenuItem;
                if (moveToMenu != null)
                {
                    // Assumes the MoveTo entry has at least two children: index 0 receives the
                    // lanravex destinations and index 1 the local ones.
                    var lanravexMenu = moveToMenu.Items[0] as MenuItem;
                    var myPcMenu = moveToMenu.Items[1] as MenuItem;
                    ContextMenuHandler.BuildMenuForLanravexDestinations(
                       "Move",
                       Model.MailFolders,
                       lanravexMenu,
                       Model.CurrentFolder,
                       Model.MoveMessagesCommand,
                       Model.MoveToNewFolderCommand);

                    ContextMenuHandler.BuildMenuForMyPcDestinations(
                       "Move",
                       Model.MailFolders,
                       Model.CurrentFolder != null && Model.CurrentFolder.IsOutgoing,
                       myPcMenu,
                       Model.MoveMessagesCommand,
                       Model.MoveToNewFolderCommand,
                       Model.CurrentFolder);
                }
            }
        }

        private void RefreshContextMenu()
        {
            // Row menus are stored in the grid's resources keyed by the mode value, so each
            // mailbox mode can have its own menu.
            if (inboxData.Resources[Model.Mode] is ContextMenu)
            {
                var contextMenu = inboxData.Resources[Model.Mode] as ContextMenu;
                RefreshContextMenu(contextMenu);
            }
        }

        /// <summary>
        /// Locates the message in list.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="canPrevious">if set to <c>true</c> [can previous value] will be ignored.</param>
        /// <param name="canNext">if set to <c>true</c> [can next value] will be ignored.</param>
        /// <returns>Index of selected row.</returns>
        /// <remarks>
        /// This method is used to retrieve current selected row index while searching in the view, DO NOT use
        /// the <see cref="ItemCollection.IndexOf"/> method as this returns the index in the entire collection
        /// , even if there is a filter!
        /// </remarks>
        private int LocateMessageInList(string uid, out bool canPrevious, out bool canNext)
        {
            // Forwards to the overload below and discards its maxIndex output.
            int dummy = -1;
            return LocateMessageInList(uid, out canPrevious, out canNext, out dummy);
        }

        /// <summary>
        /// Locates the message in list.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="canPrevious">if set to <c>true</c> [can previous value] will be ignored.</param>
        /// <param name="canNext">if set to <c>true</c> [can next value] will be ignored.</param>
        /// <returns>Index of selected row.</returns>
        /// <remarks>
        /// This method is used to retrieve current selected row index while searching in the view, DO NOT use
        /// the <see cref="ItemCollection.IndexOf"/> method as this returns the index in the entire collection
        /// , even if there is a filter!
        /// </remarks>
        private int LocateMessageInList(string uid, out bool canPrevious, out bool canNext, out int maxIndex)
        {
            // ItemContainerGenerator.Items reflects the grid's current view, with its sort and
            // filter applied, which is why positions are read from it.
            var ig = inboxData.ItemContainerGenerator;
            // assume there are messages before the selected one and after the selected one
            canPrevious = true;
            // Both flags start true and stay true when the uid is not found or the generator is
            // null; callers must check for a negative return before relying on them.
            canNext = true;
            maxIndex = -1;
            int foundIndex = -1;

            // the container generator is available when an item has been rendered at least once...
            if (ig != null)
            {
                // use the item collection (not container generator) to locate the index of the selected message based
                // solely on uid
                foundIndex = ig.Items.IndexOf(
                    ig.Items.Cast<IMailInfo>().FirstOrDefault(f => f.uid == uid));

                // Example: with 5 rows maxIndex is 4. A match at 0 gives canPrevious false and
                // canNext true; a match at 4 gives canPrevious true and canNext false.
                maxIndex = ig.Items.Count - 1;

                // if the index is found adjust can previous and can next
                if (foundIndex >= 0)
                {
                    // uid is found
                    // further check whether there are rows before/after the current uid
                    canPrevious = foundIndex > 0;
                    canNext = foundIndex < maxIndex;
                }
            }

            // Returns -1 when the generator is null.
            return foundIndex;
        }

        /// <summary>
        /// Navigates the list.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="canGoPrevious">if set to <c>true</c> [can go previous].</param>
        /// <param name="canGoNext">if set to <c>true</c> [can go next].</param>
        private IMailInfo NavigateList(
            EmailListNavigationRequest request, out bool canGoPrevious, out bool canGoNext, out int selectedIndex)
        {
            // Returns the newly selected message, or null when nothing was selected. The out flags
            // and selectedIndex describe the grid after the move.
            IMailInfo result = null;
            canGoNext = true;
            canGoPrevious = true;
            selectedIndex = -1;
            if (request != null)
            {
                int maxIndex = -1;
                // Get current selected index and "can" parameters
                int foundUidIndex = LocateMessageInList(request.CurrentMessageId, out canGoPrevious, out canGoNext, out maxIndex);
                // Recovery applies only when the current uid is gone from the view, for example
                // after it was deleted. The old position is clamped to the last row. Example:
                // TargetIndex 7 in a view that now has 5 rows selects index 4. An empty view gives
                // maxIndex -1 and no recovery.
                int recoverTargetIndex = (foundUidIndex < 0 && request.TargetIndex >= 0)
                    ? Math.Min(request.TargetIndex, maxIndex)
                    : -1;
                if (foundUidIndex >= 0 || recoverTargetIndex >= 0)
                {
                    // If the uid is found but the requested direction is blocked, such as Previous
                    // at index 0, no branch runs, the selection stays the same and null is
                    // returned.
                    if (foundUidIndex >= 0 && request.Previous && canGoPrevious)
                    {
                        // go to previous or
                        inboxData.SelectedIndex = foundUidIndex - 1;

                        // The result is read back from the grid, not computed, so it is whatever
                        // item the grid actually selected.
                        result = inboxData.SelectedItem as IMailInfo;
                    }
                    else if (foundUidIndex >= 0 && !request.Previous && canGoNext)
                    {
                        // go to next
                        inboxData.SelectedIndex = foundUidIndex + 1;
                        result = inboxData.SelectedItem as IMailInfo;
                    }
                    else if (recoverTargetIndex >= 0)
                    {
                        // select the message or what's in its place on the same index
                        inboxData.SelectedIndex = recoverTargetIndex;
                        result = inboxData.SelectedItem as IMailInfo;
                    }

                    if (result != null)
                    {
                        // Flags are recomputed from the real selection. Example: at index 3 of 10
                        // rows, Previous selects 2, and both canGoPrevious (2 > 0) and canGoNext
                        // (2 < 9) are true.
                        canGoPrevious = inboxData.SelectedIndex > 0;
                        canGoNext = inboxData.SelectedIndex < maxIndex;
                        selectedIndex = inboxData.SelectedIndex;
                    }
                }
            }
            return result;
        }

        private void UpdateLocationColumnVisibility()
        {
            // Search results can come from several folders, so only that mode shows the Location
            // column.
            if (Model.Mode == MailboxActionType.SearchResults)
            {
                locationColumn.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                locationColumn.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #region IDragSource Implementation

        public bool CanStartDrag(IDragInfo dragInfo)
        {
            // Needs both the library's source items and a non-empty grid selection; the drag then
            // carries the whole selection, not only the row under the pointer.
            return dragInfo.SourceItems != null && inboxData.SelectedItems.Count > 0;
        }

        public void DragCancelled()
        {
        }

        public void Dropped(IDropInfo dropInfo)
        {

        }

        public void StartDrag(IDragInfo dragInfo)
        {
            if (inboxData.SelectedItems.Count > 0)
            {
                // Packs the current folder with every selected message, so a drop target knows
                // both what is moved and where it came from.
                dragInfo.Data = new DraggedEmail(Model.CurrentFolder, inboxData.SelectedItems.Cast<IMailInfo>());
                // Link is the only effect offered for this drag.
                dragInfo.Effects = DragDropEffects.Link;
            }
        }

        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
        }

        public bool TryCatchOccurredException(Exception exception)
        {
            // Returns false for every exception, so none is reported as handled here.
            return false;
        }



        #endregion
        #region DataGridRow - Context Menu handing

           
        /// <summary>
        /// When context menu is opened, update its child items according to latest folder settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGridRow_ContextMenuOpenedHandler(object sender, ContextMenuEventArgs e)
        {
            // Rebuilds the menu of the row that raised the event; a sender that is not a
            // DataGridRow gives a null menu, which RefreshContextMenu skips.
            var rowMenu = (sender as DataGridRow)?.ContextMenu;
            if (rowMenu != null)
            {
                // The row's own DataContext is the message; the menu's commands are the model's.
                rowMenu.DataContext = DataContext;
            }
            RefreshContextMenu(rowMenu);
        }

        /// <summary>Closes the attachment preview the way the preview page's "ClosePreview" event does.</summary>
        private void FilePreviewClose_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as IBrowserEventListener)?.CyvinixEvent("ClosePreview");
        }

        /// <summary>
        /// On right button click, select the clicked item as well. If multiple items are selected
        /// before right click, leave them be. Otherwise deselect everything and select only the 
        /// clicked item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Accepts the row itself or any element inside it, using GetVisualParent to find the
            // row.
            DataGridRow row = sender as DataGridRow ?? (sender as DependencyObject)?.GetVisualParent<DataGridRow>();
            // Right-clicking an already selected row keeps a multi-selection so the menu acts on
            // all of it; an unselected row replaces the selection.
            if (row?.IsSelected == false)
            {
                // Clearing first makes the right-clicked row the only selected one.
                inboxData.SelectedItems.Clear();
                // this selects the row (row.IsSelected = !row.IsSelected will result in issue if it is already selected)
                row.IsSelected = true;
                inboxData.InternalFocusSelectedItem();
            }
        }

        #endregion

        #region Detect user input

        private void InboxData_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Model != null)
            {
               // Every Preview input handler in this region sets the same reset; Preview events
               // reach the grid before it handles the input, so the reset happens even when the
               // grid consumes the event.
               Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        private void InboxData_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (Model != null)
            {
                Model.DataChangeTimeout = DateTime.MinValue;
            }
        }

        #endregion
    }
}
