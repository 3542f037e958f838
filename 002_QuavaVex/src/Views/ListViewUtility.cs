/*
 * Attached properties that give a ListView column sorting and a bindable copy of its selection.
 * Setting AllowSort to true applies an optional descending sort on InitialSortMember and then
 * listens for column header clicks. Each click works out the column's sort key and either starts
 * an ascending sort or flips the current direction. Setting SelectedItems to a collection hooks
 * SelectionChanged, so that collection is rebuilt from the ListView's selection after every
 * change. All sorting goes through the ListView's Items view, which holds at most one
 * SortDescription at a time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections.Specialized;

namespace QuavaVex.Views
{
    public class ListViewUtility
    {
        #region Sort
        /// <summary>
        /// Sort key for a GridViewColumn that has no DisplayMemberBinding; a header click on such a
        /// column sorts by this value, and an empty value makes the click do nothing.
        /// </summary>
        public static readonly DependencyProperty SortMemberProperty =
          DependencyProperty.RegisterAttached("SortMember", typeof(string),
          typeof(ListViewUtility), new PropertyMetadata(""));

        public static string GetSortMember(DependencyObject obj)
        {
            return (string)obj.GetValue(SortMemberProperty);
        }
        public static void SetSortMember(DependencyObject obj, string value)
        {
            obj.SetValue(SortMemberProperty, value);
        }
        #endregion
        #region SelectedItems
        /// <summary>
        /// Collection that mirrors the ListView's selected items; it is only filled if it also
        /// implements IList, so an INotifyCollectionChanged that is not a list stays untouched.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached("SelectedItems",
            typeof(INotifyCollectionChanged), typeof(ListViewUtility),
            new PropertyMetadata(null,
                new PropertyChangedCallback(OnSelectedItemsChanged)));

        public static INotifyCollectionChanged GetSelectedItems(DependencyObject obj)
        {
            return (INotifyCollectionChanged)obj.GetValue(SelectedItemsProperty);
        }
        public static void SetSelectedItems(DependencyObject obj, INotifyCollectionChanged value)
        {
            obj.SetValue(SelectedItemsProperty, value);
        }
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ListView listView = d as ListView;
            if (listView != null)
            {
                // The handler is attached only when the value goes from null to a collection and
                // detached only when it goes back to null; swapping one collection for another
                // keeps the single existing subscription, and the handler reads the current value
                // each time it runs.
                if (e.OldValue == null && e.NewValue != null)
                {
                    listView.SelectionChanged += OnSelectionChanged;
                }
                else if (e.NewValue == null && e.OldValue != null)
                {
                    listView.SelectionChanged -= OnSelectionChanged;
                }
            }
        }
        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView selector = sender as ListView;
            if (selector != null)
            {
                System.Collections.IList list =
                    GetSelectedItems(selector) as System.Collections.IList;
                if (list != null)
                {
                    // The list is cleared and refilled in full on every change rather than patched
                    // from AddedItems and RemovedItems, so its order follows the ListView's
                    // SelectedItems and no stale entry survives.
                    list.Clear();
                    foreach (object item in selector.SelectedItems)
                    {
                        list.Add(item);
                    }
                }
            }
        }
        #endregion
        #region AllowSort dependency property

        public static readonly DependencyProperty InitialSortMemberProperty =
          DependencyProperty.RegisterAttached("InitialSortMember", typeof(string),
          typeof(ListViewUtility), new PropertyMetadata(""));

        public static string GetInitialSortMember(DependencyObject obj)
        {
            return (string)obj.GetValue(InitialSortMemberProperty);
        }
        public static void SetInitialSortMember(DependencyObject obj, string value)
        {
            obj.SetValue(InitialSortMemberProperty, value);
        }

        public static readonly DependencyProperty AllowSortProperty =
        DependencyProperty.RegisterAttached("AllowSort", typeof(bool),
        typeof(ListViewUtility), new PropertyMetadata(false, OnAllowSortChanged));

        public static bool GetAllowSort(DependencyObject obj)
        {
            return (bool)obj.GetValue(AllowSortProperty);
        }
        public static void SetAllowSort(DependencyObject obj, string value)
        {
            obj.SetValue(AllowSortProperty, Convert.ToBoolean(value));
        }

        private static void OnAllowSortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ListView lv = d as ListView;
            if (lv != null)
            {
                // The initial sort is applied in descending order before any click, so a later
                // click on that same column switches it to ascending.
                if (GetAllowSort(d))
                {
                    string sortMember = GetInitialSortMember(d);
                    if (!String.IsNullOrWhiteSpace(sortMember))
                    {
                        Sort(lv, sortMember, ListSortDirection.Descending);
                    }
                    lv.AddHandler(
                        GridViewColumnHeader.ClickEvent,
                        new RoutedEventHandler(OnColumnHeaderClicked)
                    );
                }
                else
                {
                    // RemoveHandler matches delegates by method, so a new delegate for the same
                    // static method detaches the one added above.
                    lv.RemoveHandler(
                        GridViewColumnHeader.ClickEvent,
                        new RoutedEventHandler(OnColumnHeaderClicked)
                    );
                }
            }
        }
        static GridViewColumnHeader _lastHeaderClicked = null;
        private static void OnColumnHeaderClicked(object sender, RoutedEventArgs e)
        {
            if (e != null)
            {
                GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
                ListView lv = sender as ListView;

                // Padding is the filler header to the right of the last column, which has no
                // column to sort by.
                if (header != null && lv != null && header.Role != GridViewColumnHeaderRole.Padding)
                {
                    string sortBy;
                    ListSortDirection direction;
                    string sortMember = String.Empty;
                    // Reads the current sort key and direction; with no sort yet, the key is null
                    // and the direction Ascending, which counts as a different column below.
                    GetSortInfo(lv.Items, out sortMember, out direction);

                    Binding columnBinding = header.Column.DisplayMemberBinding as Binding;
                    if (columnBinding != null)
                    {
                        // The binding path wins; the header text is used only when the binding's
                        // path is null.
                        sortBy = columnBinding.Path.Path ?? header.Column.Header as string;
                    }
                    else
                    {
                        sortBy = GetSortMember(header.Column);
                    }
                    // A new column always starts ascending, and clicking the sorted column again
                    // flips the direction: Subject ascending, then Subject descending, then
                    // ascending again.
                    if (String.IsNullOrWhiteSpace(sortMember) || sortBy != sortMember)
                    {
                        direction = ListSortDirection.Ascending;
                    }
                    else
                    {
                        direction = (direction == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending;
                    }

                    if (!String.IsNullOrWhiteSpace(sortBy))
                    {
                        Sort(lv, sortBy, direction);
                    }
                }
            }
        }

        private static void Sort(ListView listView, string sortBy, ListSortDirection direction)
        {
            if (listView != null)
            {
                ICollectionView dataView = listView.Items;

                // Clearing first keeps only the newest key, so earlier sorts are not used as
                // tie-breakers.
                dataView.SortDescriptions.Clear();

                SortDescription sd = new SortDescription(sortBy, direction);

                dataView.SortDescriptions.Add(sd);
            }
        }

        private static void GetSortInfo(CollectionView list, out string sortBy, out ListSortDirection direction)
        {
            sortBy = String.Empty;
            direction = ListSortDirection.Ascending;

            if (list != null)
            {
                // On an empty collection FirstOrDefault gives the default SortDescription, whose
                // PropertyName is null and Direction is Ascending, so no separate empty check is
                // needed.
                var sd = list.SortDescriptions.FirstOrDefault();
                sortBy = sd.PropertyName;
                direction = sd.Direction;
            }
        }

        #endregion
    }
}
