/*
 * Shows the personalization tabs (backgrounds, sounds, toolbar), lets the keyboard cycle through
 * them, and records which tab is viewed while the parent page has this control selected. Selection
 * changes and the parent's SelectedPageControlName both lead into FireMetric, which uses
 * _lastSentMetric to keep bursts within 50 ms down to one metric. DesiredTab values reach
 * tabHandler only when the page check passes. The arrow-key handler writes SelectedIndex, and that
 * raises the same SelectionChanged path.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for PersonalizationSettingsControl.xaml
    /// </summary>
    public partial class PersonalizationSettingsControl : IView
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
        public PersonalizationSettingsControl()
        {
            // This creates tabControl, which everything after it in the constructor depends on.
            InitializeComponent();

            DataContext = new PersonalizationSettingsControlViewModel();
            // The three names are given in order to tabHandler. It uses them to select a tab from
            // DesiredTab and to name the selected index in metrics.
            tabHandler = new DesiredTabHandler(tabControl, "backgrounds", "sounds", "toolbar");

            ViewModelLocationProvider.AutoWireViewModelChanged(this);

            // The call is fired and forgotten: the handler does not wait for the 50 ms delay
            // inside FireMetric.
            tabControl.SelectionChanged += (sender, e) => { FireMetric(); };
        }

        /// <summary>
        /// Try to only send one metric per time this is fired
        /// </summary>
        /// <returns></returns>
        private async Task FireMetric()
        {
            // Until the parent sets SelectedPageControlName to "PersonalizationSettingsControl",
            // its default empty string keeps this false and nothing is sent.
            if (tabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                var elapsedMs = (DateTime.UtcNow - _lastSentMetric).TotalMilliseconds;
                // Any call within 50 ms of the last send is skipped, and the MinValue start lets
                // the very first call through.
                if (elapsedMs > 50)
                {
                    // The time is stored before awaiting, so a second SelectionChanged during the
                    // wait sees a gap under 50 ms and stops.
                    _lastSentMetric = DateTime.UtcNow;
                    // After the wait, SelectedIndex is read again, so the metric reports where the
                    // selection ended up.
                    await Task.Delay(50);
                    var metricName = $"Settings_Personalizaion_{tabHandler.GetTabName(tabControl.SelectedIndex)}";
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
            // This sends a metric for the tab already showing when the parent switches to this
            // page. FireMetric's own name check passes because the new value is already stored.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as PersonalizationSettingsControl)?.FireMetric();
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
            // The getter returns the name of the current selection, not the last value that was
            // set.
            get => tabHandler.GetTabName(tabControl.SelectedIndex);
            // A direct set reaches tabHandler without the SelectedPageControlName check. Bindings
            // go through DesiredTabChanged instead.
            set => tabHandler.DesiredTabChanged(value);
        }

        /// <summary>
        /// So tabbing over our heading doesn't halt navigation, make sure a keyboard user can
        /// use the arrow keys to navigate the internal elements instead.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabControl_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Left and Right move through the tabs and wrap at both ends. Marking the key handled
            // stops it from reaching handlers further along the route.
            if (e.Key == Key.Left)
            {
                // The compound assignment writes the decremented index to the control, and its
                // value is that new index. Starting from index 0, this is -1, which is handled
                // below.
                var newIndex = tabControl.SelectedIndex -= 1;

                // For example, with 3 tabs, Left from index 0 gives -1, which becomes 2. If the
                // brief -1 raises SelectionChanged, FireMetric ignores it because of its
                // SelectedIndex > -1 check.
                if (newIndex < 0)
                    newIndex = (tabControl.Items.Count - 1);

                // This writes the final, wrapped index. When no wrap happened, it sets the same
                // value again.
                tabControl.SelectedIndex = newIndex;
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                // As on the left side, the increment is written to the control first, and newIndex
                // takes the incremented value.
                var newIndex = tabControl.SelectedIndex += 1;

                // For example, with 3 tabs, Right from index 2 gives 3, which becomes 0.
                if (newIndex >= tabControl.Items.Count)
                    newIndex = 0;

                tabControl.SelectedIndex = newIndex;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Makes sure we're the parent's selected page control before we change our tab
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The desired tab is applied only while this page is the parent's selection. Otherwise
            // it is dropped, and nothing here replays it later.
            if ((d as PersonalizationSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as PersonalizationSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        /// <summary>
        /// Bound to in Xaml, don't remove
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty =
            DependencyProperty.Register("DesiredTab", typeof(string), typeof(PersonalizationSettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));

        /// <summary>
        /// Bound to in Xaml, don't remove
        /// </summary>
        public static readonly DependencyProperty SelectedPageControlNameProperty =
            DependencyProperty.Register("SelectedPageControlName", typeof(string), typeof(PersonalizationSettingsControl), new UIPropertyMetadata("", SelectedPageControlNameChanged));
    }
}
