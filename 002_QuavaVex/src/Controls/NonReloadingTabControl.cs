/*
 * Keeps each visited tab's content alive by giving it its own ContentPresenter inside the
 * template's PART_ItemsHolder panel and switching presenters between Visible and Collapsed,
 * instead of swapping one presenter's content. Item changes, selection changes and the one-time
 * ContainersGenerated signal all funnel into UpdateSelectedItem, which creates the selected tab's
 * presenter on demand and then sets visibility on every presenter. The header strip scrolls by
 * collapsing or restoring its leftmost tabs through the ScrollLeft and ScrollRight buttons. On
 * each header layout pass, ShowOrHideTabScrollers either resizes tabs to fill the free width or
 * toggles the scroll buttons from grid widths.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Specialized;
using System.Windows.Media.Animation;
using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex.Controls
{
    /// <summary>
    /// A TabControl that doesn't reload the tabs every time you change it.
    /// </summary>
    [TemplatePart(Name = "PART_ItemsHolder", Type = typeof(Panel))]
    public class NonReloadingTabControl : TabControl
    {
        /// <summary>
        /// Set in OnApplyTemplate. While it is null, item and selection changes are ignored because
        /// there is nowhere to host presenters.
        /// </summary>
        Panel itemsHolderPanel;

        /// <summary>
        /// Free header widths are handed to this object together with TabSizeUpdate, rather than
        /// tabs being resized directly on each layout pass.
        /// </summary>
        LimitUpdates<double> limiter = new LimitUpdates<double>(0, 100, true, null);

        public NonReloadingTabControl()
            : base()
        {
            // Before containers exist, GetSelectedTabItem cannot map a data item to its TabItem,
            // so the first real display waits for this event.
            this.ItemContainerGenerator.StatusChanged += ItemContainerGeneratorStatusChanged;
        }

        // Takes care of the initial display
        void ItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            if (this.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                // Unsubscribes so this handler runs only for the first completed generation. Later
                // changes arrive through OnItemsChanged and OnSelectionChanged.
                this.ItemContainerGenerator.StatusChanged -= ItemContainerGeneratorStatusChanged;
                UpdateSelectedItem();
            }
        }

        // It can facilitate using a template that does not contain an ItemsPresenter (Id should be PART_ItemsHolder)
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A template without this part yields null here, and the control then hosts no
            // presenters of its own.
            itemsHolderPanel = GetTemplateChild("PART_ItemsHolder") as Panel;
            UpdateSelectedItem();

            var scrollLeftButton = GetTemplateChild("ScrollLeft") as Button;
            var scrollRightButton = GetTemplateChild("ScrollRight") as Button;

            // ScrollLeft restores the tab just left of the first visible header, and ScrollRight
            // hides the first visible header, so the strip appears to move one tab per click.
            scrollLeftButton.Click += ShowLeft;
            scrollRightButton.Click += HideLeft;

            (this.GetTemplateChild("HeaderPanel") as TabPanel).LayoutUpdated += ShowOrHideTabScrollers;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            if (itemsHolderPanel == null)
                return;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    // Reset drops every presenter without recreating any here.
                    itemsHolderPanel.Children.Clear();
                    break;

                // Add carries no OldItems, so it only reaches UpdateSelectedItem. Remove first
                // discards the presenters whose content belonged to the removed items.
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            ContentPresenter cp = FindChildContentPresenter(item);
                            if (cp != null)
                                itemsHolderPanel.Children.Remove(cp);
                        }
                    }

                    // in case CP's were removed the SelectedItem can now be the item that used to be below the removed one.

                    UpdateSelectedItem();
                    break;

                case NotifyCollectionChangedAction.Replace:
                    throw new NotImplementedException("Replace not implemented yet");
                // Presenters are matched by content, not by position, so reordering items needs no
                // change to the panel.
                case NotifyCollectionChangedAction.Move:
                    break;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateSelectedItem();
        }

        void UpdateSelectedItem()
        {
            if (itemsHolderPanel == null)
                return;

            // in some scenarios we need to get the SelectedItem based on the SelectedIndex
            TabItem selectedTabItem = GetSelectedTabItem();
            if (selectedTabItem != null)
            {
                // the ContentTemplate can be changed runtime - then a new CP is created
                ContentPresenter cp = CreateChildContentPresenter(selectedTabItem);
            }

            // show the right CP, hide the others
            foreach (var item in itemsHolderPanel.Children)
            {
                ContentPresenter cp = item as ContentPresenter;
                // Visibility follows the TabItem stored in each presenter's Tag, so only content
                // belonging to a selected TabItem stays visible.
                cp.Visibility = (cp.Tag as TabItem).IsSelected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the existing presenter for an item when there is one, so a tab shown before
        /// reuses its presenter. Otherwise it builds a new one and adds it to the panel.
        /// </summary>
        ContentPresenter CreateChildContentPresenter(object item)
        {
            if (item == null)
                return null;

            ContentPresenter result = FindChildContentPresenter(item);
            if (result != null)
                return result;

            // the actual child to be added.  cp.Tag is a reference to the TabItem
            TabItem tabItem = item as TabItem;

            // A TabItem is unwrapped to its Content so that FindChildContentPresenter, which
            // unwraps the same way, can match it later. For data items, the generated container
            // becomes the Tag. The presenter starts Collapsed and is revealed by
            // UpdateSelectedItem's loop.
            result = new ContentPresenter
            {
                Content = tabItem != null ? tabItem.Content : item,
                ContentTemplate = this.ContentTemplate,
                ContentTemplateSelector = this.ContentTemplateSelector,
                ContentStringFormat = this.ContentStringFormat,
                Visibility = Visibility.Collapsed,
                Tag = tabItem ?? (this.ItemContainerGenerator.ContainerFromItem(item))
            };
            itemsHolderPanel.Children.Add(result);
            return result;
        }

        ContentPresenter FindChildContentPresenter(object data)
        {
            // Unwrapping here mirrors CreateChildContentPresenter, which stores tabItem.Content
            // rather than the TabItem itself.
            if (data is TabItem)
                data = (data as TabItem).Content;

            if (data == null)
                return null;

            if (itemsHolderPanel == null)
                return null;

            foreach (var child in itemsHolderPanel.Children)
            {
                ContentPresenter cp = child as ContentPresenter;
                // Both operands are typed object, so this compares references, and equal but
                // distinct content objects do not match.
                if (cp.Content == data)
                    return cp;
            }

            return null;
        }

        protected TabItem GetSelectedTabItem()
        {
            object selectedItem = base.SelectedItem;
            if (selectedItem == null)
                return null;

            TabItem item = selectedItem as TabItem;
            // When items are data objects, SelectedItem is the data rather than a TabItem, so the
            // container is fetched by SelectedIndex. It is null until containers have been
            // generated.
            if (item == null)
                item = this.ItemContainerGenerator.ContainerFromIndex(base.SelectedIndex) as TabItem;

            return item;
        }

        /// <summary>
        /// Finds the first header that is neither Hidden nor Collapsed and makes the one before it
        /// Visible. For headers [Collapsed, Collapsed, Visible] it reveals index 1; when index 0 is
        /// already visible, nothing changes.
        /// </summary>
        private void ShowLeft(object sender, RoutedEventArgs e)
        {
            var panel = this.GetTemplateChild("HeaderPanel") as TabPanel;
            for (int i = 0; i < panel.Children.Count; i++)
            {
                var child = panel.Children[i];
                if (child.Visibility != Visibility.Hidden && child.Visibility != Visibility.Collapsed)
                {
                    if (i > 0)
                    {
                        panel.Children[i - 1].Visibility = Visibility.Visible;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Collapses the first header that is neither Hidden nor Collapsed. For [Collapsed,
        /// Visible, Visible] it collapses index 1, shifting the strip one tab to the left.
        /// </summary>
        private void HideLeft(object sender, RoutedEventArgs e)
        {
            var panel = this.GetTemplateChild("HeaderPanel") as TabPanel;
            for (int i = 0; i < panel.Children.Count; i++)
            {
                var child = panel.Children[i];
                if (child.Visibility != Visibility.Hidden && child.Visibility != Visibility.Collapsed)
                {
                    child.Visibility = Visibility.Collapsed;
                    break;
                }
            }
        }

        /// <summary>
        /// tabOverflow is the free width computed in ShowOrHideTabScrollers, header column width
        /// minus tab column width. It is spread evenly over the visible TabItems, which all receive
        /// one common width derived from the first visible tab.
        /// </summary>
        async private void TabSizeUpdate(double tabOverflow)
        {
            bool isNextEnabled = false;

            if (0 != tabOverflow)
            {
                var tabs = this.GetTemplateChild("HeaderPanel") as TabPanel;

                if (tabs?.Children?.Count > 0)
                {

                    double size = 0;
                    int tabCount = 0;
                    foreach (var child in tabs.Children)
                    {
                        if (Visibility.Visible == (child as TabItem)?.Visibility)
                        {
                            tabCount++;
                        }
                    }

                    // Example: 60 px free over 3 visible tabs gives a share of 20 px each.
                    tabOverflow /= tabCount;

                    foreach (var child in tabs.Children)
                    {
                        if (Visibility.Visible == (child as TabItem)?.Visibility)
                        {
                            var tab = child as TabItem;
                            if (null != tab)
                            {
                                // Size is computed once, from the first visible tab, and reused
                                // for the rest. A width of 100 plus a share of 20 gives 120,
                                // capped at MaxWidth when growing. A share of -30 gives 70, raised
                                // to MinWidth when shrinking.
                                if (0 == size)
                                {
                                    size = tab.ActualWidth + (tabOverflow);
                                    if (0 < tabOverflow)
                                    {
                                        var max = tab.MaxWidth;
                                        if (size > max)
                                            size = max;
                                    }
                                    else
                                    {
                                        var min = tab.MinWidth;
                                        if (size < min)
                                        {
                                            // Hitting MinWidth means the tabs cannot shrink enough
                                            // to fit, so the ScrollRight button is shown to reach
                                            // the rest.
                                            isNextEnabled = true;
                                            size = min;
                                        }
                                    }
                                }

                                tab.Width = size;

                            }
                        }
                    }
                }
            }

            // Reached for every input, including zero overflow, so the button stays collapsed
            // unless a tab was clamped to MinWidth.
            var scrollRightButton = this.GetTemplateChild("ScrollRight") as Button;
            if (null != scrollRightButton)
                scrollRightButton.Visibility = isNextEnabled ? Visibility.Visible : Visibility.Collapsed;

        }

        private void AdjustTabs()
        {
        }

        private void ShowOrHideTabScrollers()
        {
            var scrollLeftButton = this.GetTemplateChild("ScrollLeft") as Button;
            var scrollRightButton = this.GetTemplateChild("ScrollRight") as Button;

            var panel = this.GetTemplateChild("HeaderPanel") as TabPanel;

            var tabItemGrid = this.GetTemplateChild("TabItemGrid") as Grid;
            var headerGrid = this.GetTemplateChild("HeaderGrid") as Grid;

            // With autosize on, the free width is HeaderGrid column 1 minus TabItemGrid column 0,
            // and it is passed to the limiter along with TabSizeUpdate.
            if(LANRAVEXBrowserSettings.Instance.TabAutosize)
            {
                var tabloaded = tabItemGrid.ColumnDefinitions[0].ActualWidth;
                var available = headerGrid.ColumnDefinitions[1].ActualWidth;
                var size = available - tabloaded;
                limiter.ApplyChange(size, TabSizeUpdate, false);
            }
            else
            {
                // Without autosize, the right scroller appears once TabItemGrid column 1 is
                // narrower than one pixel.
                scrollRightButton.Visibility = tabItemGrid.ColumnDefinitions[1].ActualWidth < 1 ? Visibility.Visible : Visibility.Collapsed;
            }

            // The left scroller appears only when the first header is Hidden or Collapsed, the
            // state HideLeft produces, so there is a tab to restore.
            scrollLeftButton.Visibility = (panel.Children.Count > 0 && (panel.Children[0].Visibility == Visibility.Hidden || panel.Children[0].Visibility == Visibility.Collapsed)) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Matches the EventHandler signature so it can be attached to the header panel's
        /// LayoutUpdated event in OnApplyTemplate.
        /// </summary>
        public void ShowOrHideTabScrollers(object sender, EventArgs e)
        {
            ShowOrHideTabScrollers();
        }
    }
}
