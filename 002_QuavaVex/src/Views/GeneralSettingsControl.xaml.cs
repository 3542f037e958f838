/*
 * Code-behind for the general settings page, with tabs named main, startup, myData and removeUser.
 * The parent's SelectedPageControlName gates both tab requests and metrics. DesiredTab goes to
 * DesiredTabHandler, and metrics named Settings_General_ plus the tab name are sent, only while
 * that name equals this control's type name. Editing the URL box also ticks OpenUrlEnabled.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.Events;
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
    /// Interaction logic for GeneralSettingsControl.xaml
    /// </summary>
    public partial class GeneralSettingsControl : UserControl, IView
    {

        /// <summary>
        /// Built after InitializeComponent because it needs tabControl.
        /// </summary>
        DesiredTabHandler tabHandler;


        #region Properties
        /// <summary>
        /// Bindings reach DesiredTabChanged, while the wrapper below calls tabHandler directly
        /// without storing the value.
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty = DependencyProperty.Register("DesiredTab", typeof(string),
            typeof(GeneralSettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));
        [Description("The tab index or name"), Category("Data")]
        public string DesiredTab
        {
            get {
                return this.tabHandler.GetTabName(this.tabControl.SelectedIndex);
            }
            set {
                this.tabHandler.DesiredTabChanged(value);
            }
        }
        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Ignored by tabHandler while another page is shown.
            if((d as GeneralSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as GeneralSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        private DateTime _lastSentMetric = DateTime.MinValue;

        /// <summary>
        /// Sends at most one metric per 50 ms. A call within 50 ms of the last accepted one is
        /// dropped, and an accepted call waits 50 ms before reading the selected tab.
        /// </summary>
        private async Task FireMetric()
        {
            if (tabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                {
                    _lastSentMetric = DateTime.UtcNow;
                    await Task.Delay(50);
                    var pageName = "Settings_General_" + tabHandler.GetTabName(tabControl.SelectedIndex);
                    Metrics.Instance.TrackView(pageName);
                }
            }
        }

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Switching to this page sends a metric; leaving it does not.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as GeneralSettingsControl)?.FireMetric();
            }
        }

        public static readonly DependencyProperty SelectedPageControlNameProperty = DependencyProperty.Register("SelectedPageControlName",
            typeof(string), typeof(GeneralSettingsControl),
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
        public GeneralSettingsControl()
        {
            InitializeComponent();
            tabHandler =
                new DesiredTabHandler(
                    tabControl,
                    "main",
                    "startup",
                    "myData",
                    "removeUser");
                    
            // Prism's locator assigns DataContext here, by naming convention.
            ViewModelLocationProvider.AutoWireViewModelChanged(this);
            tabControl.SelectionChanged += (sender, e) => FireMetric();
        }
 
        /// <summary>
        /// Selecting text in urlInput or typing in it ticks OpenUrlEnabled, so entering a URL turns
        /// that option on. Clearing the box doesn't untick it.
        /// </summary>
        private void urlInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.OpenUrlEnabled.IsChecked = true;
        }

        private void urlInput_KeyUp(object sender, KeyEventArgs e)
        {
            this.OpenUrlEnabled.IsChecked = true;
        }
    }
}
