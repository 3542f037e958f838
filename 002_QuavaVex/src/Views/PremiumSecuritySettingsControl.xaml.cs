/*
 * Shows the premium security settings, which have a single tab named "main", and records a view
 * metric when that tab is showing and the parent page has this control selected. The parent's
 * SelectedPageControlName gates both the metric and DesiredTab: a tab request goes to tabHandler
 * only when the name matches this class. FireMetric stores _lastSentMetric before a 50 ms delay,
 * so repeated triggers within that window produce one metric.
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
    /// Interaction logic for PremiumSecuritySettingsControl.xaml
    /// </summary>
    public partial class PremiumSecuritySettingsControl : IView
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
        public PremiumSecuritySettingsControl()
        {
            // This creates TabControl, which the handler and the subscription below need.
            InitializeComponent();

            // No DataContext is set in this class, unlike the other settings pages.
            ViewModelLocationProvider.AutoWireViewModelChanged(this);
            // The handler is built with the single name "main", which it uses to map DesiredTab to
            // a tab and the selected index to a metric name.
            tabHandler = new DesiredTabHandler(TabControl, "main");
            // This subscribes only after tabHandler exists, because FireMetric reads from it. The
            // returned task is not awaited.
            TabControl.SelectionChanged += (sender, e) => {FireMetric();};
        }

        /// <summary>
        /// Makes sure we're the parent's selected page control before we change our tab
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A value that arrives while another page is selected is discarded rather than stored
            // for later.
            if ((d as PremiumSecuritySettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as PremiumSecuritySettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        /// <summary>
        /// Set this to the name of the tab or index that you want to see when the page opens, just sets the tab order after that.
        /// Useful for deep-linking into the settings screen
        /// </summary>
        [System.ComponentModel.Category("Data"), System.ComponentModel.Description("The tab index or name")]
        public string DesiredTab
        {
            // This reports the current selection as a name through tabHandler.
            get => tabHandler.GetTabName(TabControl.SelectedIndex);
            // Unlike a binding, which goes through DesiredTabChanged, this setter skips the
            // page-selected check.
            set => tabHandler.DesiredTabChanged(value);
        }

        /// <summary>
        /// Try to only send one metric per time this is fired
        /// </summary>
        /// <returns></returns>
        private async Task FireMetric()
        {
            // The default empty SelectedPageControlName keeps this false until the parent selects
            // this control by its class name.
            if (TabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                var elapsedMs = (DateTime.UtcNow - _lastSentMetric).TotalMilliseconds;
                // For example, two triggers 10 ms apart give one metric, and a trigger 60 ms after
                // a send gives another. The MinValue start lets the first one through.
                if (elapsedMs > 50)
                {
                    // The time is set before waiting, so calls during the delay are throttled.
                    _lastSentMetric = DateTime.UtcNow;
                    // The delay means the index is read once the selection has settled.
                    await Task.Delay(50);
                    var metricName = $"Settings_PremiumSecurity_{tabHandler.GetTabName(TabControl.SelectedIndex)}";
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
            // When the parent switches to this page, this records the tab already showing, without
            // waiting for a SelectionChanged.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as PremiumSecuritySettingsControl)?.FireMetric();
            }
        }

        /// <summary>
        /// Could be set by our parent to a different control type
        /// </summary>
        [System.ComponentModel.Category("Data"), System.ComponentModel.Description("The parent container's selected page control name")]
        public string SelectedPageControlName
        {
            // The default value is the empty string, which never matches the class name.
            get => GetValue(SelectedPageControlNameProperty) as string;
            set => SetValue(SelectedPageControlNameProperty, value);
        }

        /// <summary>
        /// Bound to in Xaml, don't remove
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty =
            DependencyProperty.Register("DesiredTab", typeof(string), typeof(PremiumSecuritySettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));
        
        /// <summary>
        /// Bound to in Xaml, don't remove
        /// </summary>
        public static readonly DependencyProperty SelectedPageControlNameProperty =
            DependencyProperty.Register("SelectedPageControlName", typeof(string), typeof(PremiumSecuritySettingsControl), new UIPropertyMetadata("", SelectedPageControlNameChanged));
    }
}
