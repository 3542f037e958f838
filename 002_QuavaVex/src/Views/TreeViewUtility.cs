/*
 * Adds multi-selection to a WPF TreeView through attached properties, keeping a per-item
 * IsItemSelected flag alongside the control's native single selection. Turning IsMultipleSelection
 * on hooks mouse, focus and key handlers on the tree. A click reaches SelectTreeViewItems, which
 * picks single, Ctrl-toggle or Shift-range selection from the modifier keys. Every change to an
 * item's flag is mirrored into the SelectedItems list on the tree by adding or removing the item's
 * header. A per-tree StartItem anchors Shift ranges, and the static SelectedTreeViewItemOnMouseUp,
 * shared by all trees, defers collapsing a marked group until mouse up so the group can be
 * dragged.
 */
using QuavaVex.Util;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuavaVex.Views
{
    public class TreeViewUtility
    {
        #region Is Dragging

        public static readonly DependencyProperty IsDraggingProperty =
            DependencyProperty.RegisterAttached("IsDragging", typeof(bool), typeof(TreeViewUtility), new PropertyMetadata(false));

        #endregion

        /// <summary>
        /// Sets the is dragging.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetIsDragging(DependencyObject element, bool value)
        {
            element.SetValue(IsDraggingProperty, value);
        }

        /// <summary>
        /// Gets the is dragging.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static bool GetIsDragging(DependencyObject element)
        {
            return (bool)element.GetValue(IsDraggingProperty);
        }


        #region Selected Item

        /// <summary>
        /// Object-typed attached property tied to the native selection: its change callback pushes
        /// a new value into the tree, and OnSelectedItemChanged pushes the tree's selection back
        /// into it.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.RegisterAttached("SelectedItem", typeof(object), typeof(TreeViewUtility),
            new PropertyMetadata(null, OnSelectedItemPropertyChanged));

        #endregion

        /// <summary>
        /// Sets the selected item.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetSelectedItem(UIElement element, object value)
        {
            element.SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Gets the selected item.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static object GetSelectedItem(UIElement element)
        {
            return element.GetValue(SelectedItemProperty);
        }

        /// <summary>
        /// Called when [selected item property changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnSelectedItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TreeView treeView = d as TreeView;
            if (treeView == null)
            {
                return;
            }

            // The callback runs on every change, so removing before adding keeps exactly one
            // subscription. The native-to-property link therefore exists only after SelectedItem
            // has changed once from its null default.
            treeView.SelectedItemChanged -= OnSelectedItemChanged;
            treeView.SelectedItemChanged += OnSelectedItemChanged;

            // Focus is moved only when WindowManager reports the tree's window as active, so a
            // selection set while another window is active leaves focus where it is.
            if (!treeView.IsFocused && WindowManager.Instance.IsActiveWindow(Window.GetWindow(treeView)))
            {
                treeView.Focus();
            }

            // Marking the container natively raises SelectedItemChanged, which writes the same
            // value back. A dependency property fires its callback only on a real change, so the
            // round trip ends there. If the item has no generated container, nothing is selected.
            TreeViewItem item = FindNode(e.NewValue, treeView);
            if (item != null && !item.IsSelected)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Finds the node.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="treeView">The tree view.</param>
        /// <returns></returns>
        public static TreeViewItem FindNode(object item, TreeView treeView)
        {
            // Looks first among the top-level containers, then searches each root's subtree depth
            // first and stops at the first hit. ContainerFromItem returns null for items whose
            // containers are not generated, such as those under collapsed nodes, so a null result
            // means the item was not found among generated containers.
            TreeViewItem childNode = null;
            if (treeView != null)
            {
                childNode = treeView.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (childNode == null)
                {
                    //search the child nodes
                    for (int i = 0; i < treeView.Items.Count && childNode == null; i++)
                    {
                        childNode = FindChildNode(item, treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem);
                    }
                }
            }
            return childNode;
        }

        /// <summary>
        /// Finds the child node.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="parentNode">The parent node.</param>
        /// <returns></returns>
        private static TreeViewItem FindChildNode(object item, TreeViewItem parentNode)
        {
            if (parentNode == null)
            {
                return null;
            }

            // Checks this node's direct children first, then recurses into each child's container.
            // A null parent, meaning a container that was not generated, ends that branch.
            TreeViewItem childNode = parentNode.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (childNode == null)
            {
                for (int i = 0; i < parentNode.Items.Count && childNode == null; i++)
                {
                    childNode = FindChildNode(item, parentNode.ItemContainerGenerator.ContainerFromItem(parentNode.Items[i]) as TreeViewItem);
                }
            }

            return childNode;
        }

        /// <summary>
        /// Called when [selected item changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{Object}"/> instance containing the event data.</param>
        private static void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            TreeView treeView = sender as TreeView;
            if (treeView != null)
            {
                // Copies the native selection into SelectedItem. The property callback then finds
                // the same container already IsSelected and leaves it alone.
                SetSelectedItem(treeView, e.NewValue);
            }
        }

        #region Multiple Item Selection

        /// <summary>
        /// Multiple selection
        /// </summary>
        public static readonly DependencyProperty IsMultipleSelectionProperty =
            DependencyProperty.RegisterAttached("IsMultipleSelection", typeof(bool), typeof(TreeViewUtility),
                new PropertyMetadata(false, OnMultipleSelectionPropertyChanged));

        /// <summary>
        /// Called when [multiple selection property changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnMultipleSelectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TreeView treeView = d as TreeView;
            if (treeView != null && e.NewValue is bool)
            {
                if ((bool)e.NewValue)
                {
                    // handledEventsToo is true so these handlers still run after TreeViewItem has
                    // marked the mouse or key event handled. The handlers are static, so one set
                    // serves every tree that turns the property on.
                    treeView.AddHandler(TreeViewItem.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), true);
                    treeView.AddHandler(TreeViewItem.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), true);
                    treeView.AddHandler(TreeViewItem.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseRightButtonDown), true);
                    treeView.AddHandler(TreeViewItem.GotFocusEvent, new RoutedEventHandler(OnTreeViewItemGotFocus), true);
                    treeView.AddHandler(TreeViewItem.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
                }
                else
                {
                    treeView.RemoveHandler(TreeViewItem.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp));
                    treeView.RemoveHandler(TreeViewItem.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown));
                    treeView.RemoveHandler(TreeViewItem.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseRightButtonDown));
                    treeView.RemoveHandler(TreeViewItem.GotFocusEvent, new RoutedEventHandler(OnTreeViewItemGotFocus));
                    treeView.RemoveHandler(TreeViewItem.KeyDownEvent, new KeyEventHandler(OnKeyDown));
                }
            }
        }

        /// <summary>
        /// Called when [key down].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Reads the live keyboard state instead of e.Key, so Ctrl+A is caught whichever of the
            // two keys raised this KeyDown. Every generated container gets its flag set, and the
            // native selection is left unchanged.
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && Keyboard.IsKeyDown(Key.A))
            {
                SelectAllItems(sender as TreeView, null);
            }
        }

        /// <summary>
        /// Called when [preview mouse left button up].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //If a user selects a group of items (and they're all highlighted),
            //and then clicks on a single item without holding down Ctrl or Shift
            //then all items need to be deselected except for the one that was clicked on
            //after mouse up. However, if the user clicked on the item to drag it,
            //then deselection should not occur.
            TreeViewItem treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
            // An item is stored only when focus landed on an already marked item with the left
            // button down and without Ctrl alone held. If the button is released over that same
            // item, the press was not a drag, so the deferred selection runs now; with no modifier
            // this collapses the group to that item. Releasing elsewhere leaves the group intact.
            // When nothing is stored and the release is off any item, both sides are null, and
            // SelectTreeViewItems ignores the null item.
            if (treeViewItem == SelectedTreeViewItemOnMouseUp)
            {
                SelectTreeViewItems(treeViewItem, sender as TreeView);
            }
        }

        /// <summary>
        /// Called when [preview mouse left button down].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
            // Pressing on an item that already has focus raises no GotFocus, so the focus handler
            // is called directly to apply the press's selection rules.
            if (treeViewItem != null && treeViewItem.IsFocused)
            {
                OnTreeViewItemGotFocus(sender, e);
            }
        }

        /// <summary>
        /// Called when [preview mouse right button down].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private static void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
            // Right-clicking an unmarked item focuses it, which runs the focus handler and, with
            // no modifier, replaces the selection with that item. Right-clicking a marked item
            // keeps the current group.
            if (treeViewItem != null && !GetIsItemSelected(treeViewItem) && !treeViewItem.IsFocused)
            {
                treeViewItem.Focus();
            }
        }

        /// <summary>
        /// Called when [tree view item got focus].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private static void OnTreeViewItemGotFocus(object sender, RoutedEventArgs e)
        {
            // Cleared on every focus change, so a deferred item stored by an earlier press cannot
            // be matched by a later mouse up.
            SelectedTreeViewItemOnMouseUp = null;
            TreeViewItem treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (treeViewItem != null)
            {
                // Deferral is skipped only when Keyboard.Modifiers is exactly Control; Shift or
                // Ctrl+Shift still defer. Example: three items are marked and the user presses on
                // one of them with no modifier. Nothing changes yet, and releasing on the same
                // item reduces the selection to it.
                if (Mouse.LeftButton == MouseButtonState.Pressed && GetIsItemSelected(treeViewItem) && Keyboard.Modifiers != ModifierKeys.Control)
                {
                    //there's a high probability that a user may be dragging the selected items
                    //so store the treeviewitem that was clicked to do the deselection
                    //on mouse up if the user's not dragging
                    SelectedTreeViewItemOnMouseUp = treeViewItem;
                }
                else
                {
                    // Reached for keyboard focus moves, focus from right-clicks, Ctrl-presses and
                    // presses on unmarked items.
                    TreeView treeView = sender as TreeView;
                    if (treeView != null)
                    {
                        SelectTreeViewItems(treeViewItem, treeView);
                    }
                }
            }
        }

        /// <summary>
        /// Called when [tree view item clicked].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private static void OnTreeViewItemClicked(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
            TreeView treeView = sender as TreeView;
            SelectTreeViewItems(treeViewItem, treeView);
        }

        /// <summary>
        /// Selects the tree view items.
        /// </summary>
        /// <param name="treeViewItem">The tree view item.</param>
        /// <param name="treeView">The tree view.</param>
        private static void SelectTreeViewItems(TreeViewItem treeViewItem, TreeView treeView)
        {
            if (treeViewItem != null && treeView != null)
            {
                // Modifiers are compared for equality, so Ctrl and Shift held together match
                // neither branch and fall through to single selection.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SelectMultipleItemsRandomly(treeView, treeViewItem);
                }
                else if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    SelectMultipleItemsContiguously(treeView, treeViewItem);
                }
                else
                {
                    SelectSingleItem(treeView, treeViewItem);
                }
            }
        }

        /// <summary>
        /// Selects the items of the tree view.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="treeViewItem">The tree view item.</param>
        private static void SelectAllItems(TreeView treeView, TreeViewItem treeViewItem)
        {
            // Walks generated containers depth first. The recursive call passes a null tree and
            // the child container, so one of the two arguments must be non-null. Items without a
            // generated container, such as those under collapsed nodes, are skipped along with
            // their subtrees.
            if (treeView != null)
            {
                //Its a tree view
                for (int i = 0; i < treeView.Items.Count; i++)
                {
                    TreeViewItem item = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (item != null)
                    {
                        // Setting the flag adds the item's header to the bound list through the
                        // flag's change callback.
                        SetIsItemSelected(item, true);
                        SelectAllItems(null, item);
                    }
                }
            }
            else
            {
                //Its a tree view item
                for (int i = 0; i < treeViewItem.Items.Count; i++)
                {
                    TreeViewItem item = treeViewItem.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (item != null)
                    {
                        SetIsItemSelected(item, true);
                        SelectAllItems(null, item);
                    }
                }
            }
        }

        /// <summary>
        /// Deselects all items in a tree view.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="treeViewItem">The tree view item.</param>
        private static void DeSelectAllItems(TreeView treeView, TreeViewItem treeViewItem)
        {
            if (treeView != null)
            {
                //Its a tree view
                for (int i = 0; i < treeView.Items.Count; i++)
                {
                    TreeViewItem item = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (item != null)
                    {
                        SetIsItemSelected(item, false);
                        DeSelectAllItems(null, item);
                    }
                }
                // Clearing each generated container's flag already removes its header through the
                // change callback. Clearing the list afterwards also drops entries whose
                // containers are not generated, so the list ends empty either way.
                var selected = GetSelectedItems(treeView);
                if (selected != null)
                {
                    selected.Clear();
                }
            }
            else
            {
                //Its a tree view item
                for (int i = 0; i < treeViewItem.Items.Count; i++)
                {
                    TreeViewItem item = treeViewItem.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (item != null)
                    {
                        SetIsItemSelected(item, false);
                        DeSelectAllItems(null, item);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the items of a tree view.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="items">The items.</param>
        /// <returns><c>true</c> if the first item was found and selected</returns>
        public static bool SelectItems(TreeView treeView, params object[] items)
        {
            // The first item replaces the whole selection and becomes both the native selection
            // and the range anchor; the remaining items are added to it. The result is true only
            // if the first item had a generated container, and later items that cannot be found
            // are skipped. Example: for (x, y), where x is found and y sits under a collapsed
            // node, one item is marked and the result is true.
            bool firstItemSelected = false;
            if (treeView != null && items != null && items.Length > 0)
            {
                treeView.Focus();
                TreeViewItem node = null;

                // Unselect all items
                node = FindNode(items[0], treeView);
                if (node != null)
                {
                    firstItemSelected = true;
                    SelectSingleItem(treeView, node);
                    node.IsSelected = true; // needed to put the item in rename mode
                }

                // Select all specified items
                foreach (var item in items.Skip(1))
                {
                    node = FindNode(item, treeView);
                    if (node != null)
                    {
                        // Only the flag is set here, so the native selection stays on the first
                        // item.
                        SetIsItemSelected(node, true);
                    }
                }
            }
            return firstItemSelected;
        }

        /// <summary>
        /// Selects a single item in a tree view.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="treeViewItem">The tree view item.</param>
        private static void SelectSingleItem(TreeView treeView, TreeViewItem treeViewItem)
        {
            // Everything is cleared unless the item is already marked and either no list is bound
            // or the bound list holds exactly one entry. Example: if the item is the only marked
            // one, nothing is cleared and it stays marked. If two items are marked, both are
            // cleared and this item is marked again, which adds its header back.
            if (treeViewItem == null || !(bool)treeViewItem.GetValue(IsItemSelectedProperty) ||
                (GetSelectedItems(treeView) != null && GetSelectedItems(treeView).Count != 1))
            {
                DeSelectAllItems(treeView, null);
            }

            SetIsItemSelected(treeViewItem, true);
            // The item becomes the Shift anchor, so a later Shift-click builds its range from
            // here.
            SetStartItem(treeView, treeViewItem);
        }

        /// <summary>
        /// Gets all items in a tree.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="treeViewItem">The tree view item.</param>
        /// <param name="allItems">All items.</param>
        private static void GetAllItems(TreeView treeView, TreeViewItem treeViewItem, ICollection<TreeViewItem> allItems)
        {
            // Collects generated containers in pre-order, each parent before its children, which
            // matches their top-to-bottom order on screen for expanded nodes.
            if (treeView != null)
            {
                for (int i = 0; i < treeView.Items.Count; i++)
                {
                    TreeViewItem item = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (item != null)
                    {
                        allItems.Add(item);
                        GetAllItems(null, item, allItems);
                    }
                }
            }
            else
            {
                for (int i = 0; i < treeViewItem.Items.Count; i++)
                {
                    TreeViewItem item = treeViewItem.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (item != null)
                    {
                        allItems.Add(item);
                        GetAllItems(null, item, allItems);
                    }
                }
            }
        }

        /// <summary>
        /// selects multiple items contiguously
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="treeViewItem">The tree view item.</param>
        private static void SelectMultipleItemsContiguously(TreeView treeView, TreeViewItem treeViewItem, bool shiftControl = false)
        {
            // With no anchor set yet, a Shift-click changes nothing.
            TreeViewItem startItem = GetStartItem(treeView);
            if (startItem != null)
            {
                if (startItem == treeViewItem)
                {
                    //if a user is trying to select contiguously with just one item
                    //then set the IsSelected flag on that item directly
                    SelectSingleItem(treeView, treeViewItem);
                }
                else
                {
                    // Example: the flattened order is A, B, C, D, E, the anchor is B and the click
                    // is on D. A is cleared, B switches insideRange on and is marked, C is marked, D
                    // switches it off and is marked, and E is cleared. A click above the anchor
                    // works the same way, because insideRange toggles at whichever endpoint comes
                    // first.
                    var allItems = new List<TreeViewItem>();
                    GetAllItems(treeView, null, allItems);
                    bool insideRange = false;
                    foreach (TreeViewItem item in allItems)
                    {
                        //the second condition in the "if" check is to continue selection
                        //in further loops even after the end item has already been
                        //found and finished with selection
                        if (item == treeViewItem || item == startItem)
                        {
                            insideRange = !insideRange;
                            SetIsItemSelected(item, true);
                        }
                        else if (insideRange)
                        {
                            SetIsItemSelected(item, true);
                        }
                        else if (!shiftControl)
                        {
                            // Reached only when shiftControl is false; with it set, items outside
                            // the range keep their current flags.
                            SetIsItemSelected(item, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects multiple items randomly
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="treeViewItem">The tree view item.</param>
        private static void SelectMultipleItemsRandomly(TreeView treeView, TreeViewItem treeViewItem)
        {
            // A Ctrl-click toggles only this item's flag and leaves the others. When the toggle
            // marks the item, it becomes the anchor for a later Shift range; clearing it leaves
            // the previous anchor in place.
            SetIsItemSelected(treeViewItem, !GetIsItemSelected(treeViewItem));
            if (GetStartItem(treeView) == null || Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (GetIsItemSelected(treeViewItem))
                {
                    //keep resetting start item until user finally selects
                    //one node and then does a contiguous selection
                    SetStartItem(treeView, treeViewItem);
                }
            }
            else
            {
                var selectedItems = GetSelectedItems(treeView);
                if (selectedItems != null && selectedItems.Count == 0)
                {
                    //this condition is only true when a user has clicked on another node
                    //after a contiguous selection was done. In that case, don't reset the
                    //start node along with selectedNodes collection. But if the start node 
                    //is reset when there is already a a start node, it messes up the procecss
                    //behind SelectMultipleItemsContiguously()
                    SetStartItem(treeView, null);
                }
            }
        }

        /// <summary>
        /// Finds the tree view item.
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <returns></returns>
        public static TreeViewItem FindTreeViewItem(DependencyObject dependencyObject)
        {
            // Walks up from the hit element to the nearest TreeViewItem and returns the element
            // itself if it is one. Null means the element is not inside an item.
            if (dependencyObject == null)
            {
                return null;
            }

            var item = dependencyObject as TreeViewItem;
            if (item != null)
            {
                return item;
            }

            try
            {
                // VisualTreeHelper.GetParent throws InvalidOperationException for elements that
                // are not visuals, such as a Run inside a TextBlock.
                return FindTreeViewItem(VisualTreeHelper.GetParent(dependencyObject));
            }
            catch (InvalidOperationException)   //if the dependency object is a contentelement
            {
                try
                {
                    // For such a content element, the search resumes at the visual parent of its
                    // logical parent. Any exception from this second lookup is logged and the
                    // result is null.
                    var contentElementParent = (dependencyObject as FrameworkContentElement)?.Parent;
                    return FindTreeViewItem(VisualTreeHelper.GetParent(contentElementParent));
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger("treeViewUtility").Error(ex);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any other failure during the walk is logged under the same logger name and ends
                // the search with null.
                LogManager.GetLogger("treeViewUtility").Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the is mulitple selection.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static bool GetIsMultipleSelection(TreeView element)
        {
            return (bool)element.GetValue(IsMultipleSelectionProperty);
        }

        /// <summary>
        /// Sets the mulitple selection.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetIsMultipleSelection(TreeView element, bool value)
        {
            element.SetValue(IsMultipleSelectionProperty, value);
        }

        #region Selected Items

        /// <summary>
        /// Selected items
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached("SelectedItems", typeof(IList), typeof(TreeViewUtility));

        /// <summary>
        /// Gets the selected items.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static IList GetSelectedItems(TreeView element)
        {
            // Null unless a list has been set or bound, because the property is registered without
            // a default. Every update of the list checks for null first and otherwise skips it.
            return (IList)element.GetValue(SelectedItemsProperty);
        }

        /// <summary>
        /// Sets the selected items.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetSelectedItems(TreeView element, IList value)
        {
            element.SetValue(SelectedItemsProperty, value);
        }

        #endregion

        #region Is Item Selected

        /// <summary>
        /// Is item selected
        /// </summary>
        public static readonly DependencyProperty IsItemSelectedProperty =
            DependencyProperty.RegisterAttached("IsItemSelected", typeof(bool), typeof(TreeViewUtility),
                new PropertyMetadata(false, OnIsItemSelectedPropertyChanged));

        /// <summary>
        /// Called when [is item selected property changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnIsItemSelectedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Keeps the bound SelectedItems list in step with the flag: setting it adds the item's
            // Header, clearing it removes the Header. For an ItemsSource-bound tree the Header is
            // the data item, so the list holds data objects. The callback fires only on a real
            // change, so setting an already set flag adds no duplicate. If the container is not
            // under a TreeView in the visual tree, the list is left untouched.
            TreeViewItem treeViewItem = d as TreeViewItem;
            TreeView treeView = FindTreeView(treeViewItem);
            if (treeViewItem != null && treeView != null)
            {
                var selectedItems = GetSelectedItems(treeView);
                if (selectedItems != null)
                {
                    if (GetIsItemSelected(treeViewItem))
                    {
                        // A null header is never added.
                        if (treeViewItem.Header != null)
                        {
                            selectedItems.Add(treeViewItem.Header);
                        }
                    }
                    else
                    {
                        selectedItems.Remove(treeViewItem.Header);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the tree view.
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <returns></returns>
        private static TreeView FindTreeView(DependencyObject dependencyObject)
        {
            // Walks visual parents until it reaches a TreeView, and returns null when the element
            // is not currently under one.
            if (dependencyObject == null)
            {
                return null;
            }

            var item = dependencyObject as TreeView;
            if (item != null)
            {
                return item;
            }

            return FindTreeView(VisualTreeHelper.GetParent(dependencyObject));
        }

        /// <summary>
        /// Gets the is item selected.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static bool GetIsItemSelected(TreeViewItem element)
        {
            return (bool)element.GetValue(IsItemSelectedProperty);
        }

        /// <summary>
        /// Sets the is item selected.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetIsItemSelected(TreeViewItem element, bool value)
        {
            // A null container is ignored, so ContainerFromIndex results can be passed straight
            // in.
            if (element != null)
            {
                element.SetValue(IsItemSelectedProperty, value);
            }
        }

        #endregion

        #region Start Item

        /// <summary>
        /// Start item
        /// </summary>
        private static readonly DependencyProperty StartItemProperty =
            DependencyProperty.RegisterAttached("StartItem", typeof(TreeViewItem), typeof(TreeViewUtility));

        /// <summary>
        /// Gets the start item.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        private static TreeViewItem GetStartItem(TreeView element)
        {
            // The anchor is stored on each TreeView instance, so separate trees keep separate
            // Shift anchors. It stays null until a single selection or a Ctrl-mark sets it.
            return (TreeViewItem)element.GetValue(StartItemProperty);
        }

        /// <summary>
        /// Sets the start item.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        private static void SetStartItem(TreeView element, TreeViewItem value)
        {
            element.SetValue(StartItemProperty, value);
        }

        #endregion

        #region Selected Tree view Item On Mouse Up

        /// <summary>
        /// Gets or sets the selected tree view item on mouse up.
        /// </summary>
        /// <value>
        /// The selected tree view item on mouse up.
        /// </value>
        public static TreeViewItem SelectedTreeViewItemOnMouseUp { get; set; }
        #endregion

        #endregion
    }
}
