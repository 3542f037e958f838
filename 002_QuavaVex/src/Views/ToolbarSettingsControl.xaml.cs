/*
 * Shows the toolbar settings tabs and records a view metric for the visible tab, but only while
 * the parent settings page has this control selected. The parent sets SelectedPageControlName, and
 * when it equals this class's name, both a tab change and the page being selected call FireMetric.
 * A bound DesiredTab is passed to tabHandler, which picks the tab. FireMetric keeps
 * _lastSentMetric between calls, so a burst of changes within 50 ms sends one metric.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for ToolbarSettingsControl.xaml
    /// </summary>
    public partial class ToolbarSettingsControl : IView
    {
        /// <summary>
        /// Tab handler since we merged all the settings into one control now
        /// </summary>
        private DesiredTabHandler tabHandler;

        /// <summary>
        /// Start off really low to make sure our first click is counted
        /// </summary>
        private DateTime _lastSentMetric = DateTime.MinValue;

        /// <summary>
        /// Constructs the view for use in the xaml and calls autowireing
        /// </summary>
        public ToolbarSettingsControl()
        {
            // This must run first because it creates tabControl, which the handler and the
            // SelectionChanged subscription below both use.
            InitializeComponent();

            DataContext = new ToolbarSettingsControlViewModel();
            // tabHandler is built with the single name "general". It later applies DesiredTab
            // values and turns the selected index back into the name used in the metric.
            tabHandler = new DesiredTabHandler(tabControl, "general");

            ViewModelLocationProvider.AutoWireViewModelChanged(this);

            // The task that FireMetric returns is not awaited, so this handler returns at once
            // while the 50 ms delay is still running.
            tabControl.SelectionChanged += (sender, e) => { FireMetric(); };
        }

        /// <summary>
        /// Try to only send one metric per time this is fired
        /// </summary>
        /// <returns></returns>
        private async Task FireMetric()
        {
            // SelectedPageControlName defaults to the empty string, so nothing is tracked until
            // the parent names this control. A SelectedIndex of -1 means no tab is selected.
            if (tabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                var elapsedMs = (DateTime.UtcNow - _lastSentMetric).TotalMilliseconds;
                // For example, a change at t=0 sends, because the MinValue start makes the first
                // gap huge. A change at t=20 ms sees 20 ≤ 50 and is dropped, and one at t=80 ms
                // sends again.
                if (elapsedMs > 50)
                {
                    // The time is stored before the delay, so calls that arrive during the wait
                    // are already throttled.
                    _lastSentMetric = DateTime.UtcNow;
                    // The tab is read after the delay, so the metric names the tab that was
                    // selected once the burst settled, not the one that started it.
                    await Task.Delay(50);
                    var metricName = $"Settings_Toolbar_{tabHandler.GetTabName(tabControl.SelectedIndex)}";
                    Metrics.Instance.TrackView(metricName);
                }
            }
        }

        /// <summary>
        /// So we know if our parent is the main settings page, only invoke once
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // WPF runs this after the new value is stored, so the same check inside FireMetric
            // passes. The result is a metric for the tab already showing when the parent switches
            // to this page.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as ToolbarSettingsControl)?.FireMetric();
            }
        }

        /// <summary>
        /// Could be set by our parent to a different control type
        /// </summary>
        [System.ComponentModel.Category("Data"), System.ComponentModel.Description("The parent container's selected page control name")]
        public string SelectedPageControlName
        {
            get => GetValue(SelectedPageControlNameProperty) as string;
            set => SetValue(SelectedPageControlNameProperty, value);
        }

        /// <summary>
        /// Set this to the name of the tab or index that you want to see when the page opens, just sets the tab order after that.
        /// Useful for deep-linking into the settings screen
        /// </summary>
        [System.ComponentModel.Category("Data"), System.ComponentModel.Description("The tab index or name")]
        public string DesiredTab
        {
            // This reads the live selection back as a name through tabHandler, not the stored
            // dependency property value.
            get => tabHandler.GetTabName(tabControl.SelectedIndex);
            // This wrapper goes straight to tabHandler and skips the page check in
            // DesiredTabChanged. Bindings set the dependency property, so they go through that
            // callback instead.
            set => tabHandler.DesiredTabChanged(value);
        }

        /// <summary>
        /// Makes sure we're the parent's selected page control before we change our tab
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A desired tab that arrives while another page is selected is dropped. Nothing here
            // applies it later when SelectedPageControlName changes.
            if ((d as ToolbarSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as ToolbarSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        /// <summary>
        /// Bound to in Xaml, don't remove
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty =
            DependencyProperty.Register("DesiredTab", typeof(string), typeof(ToolbarSettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));

        /// <summary>
        /// Bound to in Xaml, don't remove
        /// </summary>
        public static readonly DependencyProperty SelectedPageControlNameProperty =
            DependencyProperty.Register("SelectedPageControlName", typeof(string), typeof(ToolbarSettingsControl), new UIPropertyMetadata("", SelectedPageControlNameChanged));
    }
}
