/*
 * Code-behind for the browser settings page: it selects a tab by name, sends a throttled page-view
 * metric when the page or its tab changes, and handles view details the bindings don't cover. A
 * parent container sets SelectedPageControlName, and only while that equals this control's runtime
 * type name are DesiredTab requests applied and metrics sent. DesiredTabHandler is built in the
 * constructor, and both paths go through it to convert between tab names and TabControl indices.
 * The code also steps the zoom, restores the pop-up site selection, and shows import choices for
 * the chosen browser. After every layout pass it resizes the columns of the two password grids.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Controls;
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using System.Linq;
using Microsoft.Practices.Prism.Mvvm;
using Xceed.Wpf.Toolkit;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using QuavaVex.ExtensionMethods;


namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for BrowserSettingsControl.xaml
    /// </summary>
    public partial class BrowserSettingsControl : UserControl, IView
    {

        /// <summary>
        /// Created in the constructor after InitializeComponent because it needs TabControl; every
        /// tab lookup in this class goes through it.
        /// </summary>
        DesiredTabHandler tabHandler;
        
        #region Properties
        /// <summary>
        /// The callback runs only when the value is set through the dependency property system,
        /// such as by a binding. The CLR wrapper below skips GetValue and SetValue and calls
        /// tabHandler directly.
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty = DependencyProperty.Register("DesiredTab", typeof(string),
            typeof(BrowserSettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));
        [Description("The tab index or name"), Category("Data")]
        public string DesiredTab
        {
            get {
                return this.tabHandler.GetTabName(this.TabControl.SelectedIndex);
            }
            set {
                this.tabHandler.DesiredTabChanged(value);
            }
        }
        /// <summary>
        /// Time of the last metric that passed the 50 ms throttle; MinValue lets the first call
        /// always pass.
        /// </summary>
        private DateTime _lastSentMetric = DateTime.MinValue;

        /// <summary>
        /// Called without await from event handlers. Example: the tab changes at 0 ms and again at
        /// 20 ms. The first call passes and starts the delay, and the second is dropped because
        /// only 20 ms have passed. After the 50 ms delay the tab selected by then, the later one,
        /// is the one reported.
        /// </summary>
        private async Task FireMetric()
        {
            // Nothing is sent when no tab is selected or when the parent is showing another page.
            if (TabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                {
                    // The time is stamped before the delay so that calls arriving during the delay
                    // are dropped.
                    _lastSentMetric = DateTime.UtcNow;
                    await Task.Delay(50);
                    var pageName = "Settings_Browser_" + tabHandler.GetTabName(TabControl.SelectedIndex);
                    Metrics.Instance.TrackView(pageName);
                }
            }
        }

        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A tab request goes to tabHandler only while this page is the selected one; otherwise
            // it stays stored in the property.
            if((d as BrowserSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as BrowserSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Switching the parent to this page sends a metric; switching away does nothing.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as BrowserSettingsControl)?.FireMetric();
            }
        }

        public static readonly DependencyProperty SelectedPageControlNameProperty = DependencyProperty.Register("SelectedPageControlName",
            typeof(string), typeof(BrowserSettingsControl),
            new UIPropertyMetadata("", SelectedPageControlNameChanged));

        [Description("The parent container's selected page control name"), Category("Data")]
        public string SelectedPageControlName
        {
            get
            {
                return this.GetValue(SelectedPageControlNameProperty) as string;
            }
            set
            {
                this.SetValue(SelectedPageControlNameProperty, value);
            }
        }

        #endregion
        public BrowserSettingsControl()
        {
            InitializeComponent();
            // DesiredTab and the metric page names reach tabs only through these names, which the
            // handler matches against TabControl.
            tabHandler =
                new DesiredTabHandler(
                    TabControl,
                    "general",
                    "security",
                    "passwords",
                    "popups",
                    "tabs",
                    "import",
                    "sharing");

            // Prism's view model locator assigns DataContext here, and the check below depends on
            // it.
            ViewModelLocationProvider.AutoWireViewModelChanged(this);
           
            if (DataContext is BrowserSettingsControlViewModel model)
            {
                // Exposes the view model's shareApi to script in the sharingOptions page; skipped
                // when no BrowserSettingsControlViewModel was wired.
                sharingOptions.RegisterJsObject("LanravexShareApi", model.shareApi);
            }
            TabControl.SelectionChanged += (sender, e) => FireMetric();

            // The import options stay hidden and Import Now stays disabled until
            // ComboBox_DropDownClosed sees a known browser.
            this.ImportBookmarksCheckBox.Visibility = Visibility.Hidden ;
            this.ImportPasswordsCheckBox.Visibility = Visibility.Hidden;
            this.ImportNowButton.IsEnabled = false;
        }

        /// <summary>
        /// Zoom rises without limit but falls only while above 10, so spinning down from 12 stops
        /// at 10. Does nothing without the view model.
        /// </summary>
        private void ButtonSpinner_Spin(object sender, SpinEventArgs e)
        {
            var model = DataContext as BrowserSettingsControlViewModel;
            if (model == null) 
            {
                return;
            }

            if(e.Direction == Xceed.Wpf.Toolkit.SpinDirection.Increase)
            {
                model.Settings.BrowserZoom = model.Settings.BrowserZoom + 1;
            }
            else if(Xceed.Wpf.Toolkit.SpinDirection.Decrease == e.Direction && 10 < model.Settings.BrowserZoom)
            {
                model.Settings.BrowserZoom = model.Settings.BrowserZoom - 1;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is BrowserSettingsControlViewModel ViewModel)
            {
                // Runs on every unload, so the view model is cleaned up each time the page is
                // unloaded.
                ViewModel.Cleanup();
            }
        }

        /// <summary>
        /// Selection saved when the pop-up list is disabled; -1 means there is nothing to restore.
        /// </summary>
        private int lastSelectedAllowedPopupSite = -1;

        /// <summary>
        /// Clears the selection while the list is disabled and restores it on re-enable, clamped to
        /// the last item: a saved index of 5 with 3 items now selects index 2. If the list is empty
        /// on re-enable, nothing is restored and the saved index is kept.
        /// </summary>
        private void AllowedPopupSites_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(!((bool)e.NewValue))
            {
                this.lastSelectedAllowedPopupSite = this.AllowedPopupSites.SelectedIndex;
                this.AllowedPopupSites.SelectedIndex = -1;
            }
            else if(0 < this.AllowedPopupSites.Items.Count && -1 != this.lastSelectedAllowedPopupSite)
            {
                if(this.lastSelectedAllowedPopupSite >= this.AllowedPopupSites.Items.Count)
                {
                    this.lastSelectedAllowedPopupSite = this.AllowedPopupSites.Items.Count - 1;
                }
                this.AllowedPopupSites.SelectedIndex = this.lastSelectedAllowedPopupSite;
            }
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Closing the drop-down with nothing selected leaves the import controls as they were;
            // names are compared in lower case.
            if (!string.IsNullOrEmpty(this.SelectedBrowserCombo?.SelectedItem?.ToString()))
            {
                switch (this.SelectedBrowserCombo.SelectedItem.ToString().ToLower())
                {
                    // Chrome offers both bookmarks and passwords, and Firefox offers bookmarks
                    // only. Any other choice hides both and disables Import Now.
                    case "chrome":
                        this.ImportBookmarksCheckBox.Visibility = Visibility.Visible;
                        this.ImportPasswordsCheckBox.Visibility = Visibility.Visible;
                        this.ImportBookmarksCheckBox.IsChecked = true;
                        this.ImportPasswordsCheckBox.IsChecked = true;
                        this.ImportNowButton.IsEnabled = true;
                        break;
                    case "firefox":
                        this.ImportBookmarksCheckBox.Visibility = Visibility.Visible;
                        this.ImportPasswordsCheckBox.Visibility = Visibility.Hidden;
                        this.ImportBookmarksCheckBox.IsChecked = true;
                        this.ImportPasswordsCheckBox.IsChecked = false;
                        this.ImportNowButton.IsEnabled = true;
                        break;
                    default:
                        this.ImportBookmarksCheckBox.Visibility = Visibility.Hidden;
                        this.ImportPasswordsCheckBox.Visibility = Visibility.Hidden;
                        this.ImportBookmarksCheckBox.IsChecked = false;
                        this.ImportPasswordsCheckBox.IsChecked = false;
                        this.ImportNowButton.IsEnabled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Spreads the spare width over the grid's columns, leaving out ColumnDelete.
        /// </summary>
        private void RecomputeSavedPasswordsGridColumnWidths()
        {
            var ScrollViewer = this.SavedPasswordsList.ExGetVisualChild<ScrollViewer>();

            // Falls back to the list width less 10 when no ScrollViewer with a measured viewport
            // is found. The viewport width less 6 is preferred because it excludes the vertical
            // scroll bar.
            double ctrlWidth = (this.SavedPasswordsList?.ActualWidth ?? 0) - 10.0;
            if(null != ScrollViewer && 0 < ScrollViewer?.ViewportWidth)
            {
                ctrlWidth = ScrollViewer.ViewportWidth - 6.0;
            }
            if(0 < ctrlWidth)
            {
                foreach(GridViewColumn column in this.SavedPasswordsGrid.Columns)
                {
                    var width = column.ActualWidth;
                    // A zero width means the columns haven't been measured yet, so nothing changes
                    // on this pass.
                    if(0 == width)
                    {
                        return;
                    }
                    ctrlWidth -= width;
                }

                // The ±3 tolerance lets repeated LayoutUpdated calls settle instead of adjusting
                // forever. Example: a viewport of 606 gives 600, and columns of 200, 200, 150 and
                // 30 leave 20. Each column except ColumnDelete then grows by about 6.67.
                if(3 < ctrlWidth || ctrlWidth < -3)
                {
                    ctrlWidth /= 3;
                    foreach (GridViewColumn column in this.SavedPasswordsGrid.Columns)
                    {
                        if(this.ColumnDelete == column)
                        {
                            continue;
                        }
                        column.Width = column.ActualWidth + ctrlWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the never-save grid's only resized column, its first, the whole available width,
        /// measured the same way as above.
        /// </summary>
        private void RecomputeNeverGridColumnWidths()
        {
            var ScrollViewer = this.NeverSaveList.ExGetVisualChild<ScrollViewer>();

            double ctrlWidth = (this.NeverSaveList?.ActualWidth ?? 0) - 10.0;
            if (null != ScrollViewer && 0 < ScrollViewer?.ViewportWidth)
            {
                ctrlWidth = ScrollViewer.ViewportWidth - 6.0;
            }
            if (0 < ctrlWidth)
            {
                this.NeverSaveGrid.Columns[0].Width = ctrlWidth;
            }
        }

        /// <summary>
        /// LayoutUpdated fires after every layout pass, so the widths follow resizing and changes
        /// to the scroll bar.
        /// </summary>
        private void SavedPasswordsList_LayoutUpdated(object sender, EventArgs e)
        {
            this.RecomputeSavedPasswordsGridColumnWidths();
        }

        private void NeverSaveList_LayoutUpdated(object sender, EventArgs e)
        {
            this.RecomputeNeverGridColumnWidths();
        }
    }
}
