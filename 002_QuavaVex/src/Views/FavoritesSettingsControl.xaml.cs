/*
 * Code-behind for the favorites settings page, which has a single tab named manage. A parent sets
 * SelectedPageControlName, and only while that equals this control's type name are DesiredTab
 * requests passed to DesiredTabHandler and page-view metrics sent. Metrics are throttled to one
 * per 50 ms and named Settings_Favorites_ followed by the selected tab's name.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Controls;
using QuavaVex.Events;
using QuavaVex.Favorites;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using Microsoft.Practices.Prism;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Interop;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for FavoritesSettingsControl.xaml
    /// </summary>
    public partial class FavoritesSettingsControl : UserControl, IView
    {

        DesiredTabHandler tabHandler;

        #region Properties
        /// <summary>
        /// A binding that sets DesiredTab reaches DesiredTabChanged, while the CLR wrapper below
        /// goes straight to tabHandler.
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty = DependencyProperty.Register("DesiredTab", typeof(string),
            typeof(FavoritesSettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));
        [Description("The tab index or name"), Category("Data")]
        public string DesiredTab
        {
            get
            {
                return this.tabHandler.GetTabName(this.tabControl.SelectedIndex);
            }
            set
            {
                this.tabHandler.DesiredTabChanged(value);
            }
        }
        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Requests made while another page is shown are stored in the property but don't reach
            // tabHandler.
            if ((d as FavoritesSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as FavoritesSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        /// <summary>
        /// MinValue ensures that the first metric passes the throttle.
        /// </summary>
        private DateTime _lastSentMetric = DateTime.MinValue;

        private async Task FireMetric()
        {
            if (tabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                {
                    // The time is stamped before the 50 ms wait so that further calls during it
                    // are dropped. The tab name is read after the wait, so the tab selected by
                    // then is the one reported.
                    _lastSentMetric = DateTime.UtcNow;
                    await Task.Delay(50);
                    var pageName = "Settings_Favorites_" + tabHandler.GetTabName(tabControl.SelectedIndex);
                    Metrics.Instance.TrackView(pageName);
                }
            }
        }

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only switching to this page sends a metric; leaving it does not.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as FavoritesSettingsControl)?.FireMetric();
            }
        }

        public static readonly DependencyProperty SelectedPageControlNameProperty = DependencyProperty.Register("SelectedPageControlName",
            typeof(string), typeof(FavoritesSettingsControl),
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
        /// <summary>
        /// Unlike the browser and general pages, this constructor doesn't call
        /// ViewModelLocationProvider.
        /// </summary>
        public FavoritesSettingsControl()
        {
            InitializeComponent();
            tabHandler =
                new DesiredTabHandler(
                    tabControl,
                    "manage");
            // Every tab change tries to send a metric, and FireMetric runs without await.
            tabControl.SelectionChanged += (sender, e) => FireMetric();
        }
 
    }
}
