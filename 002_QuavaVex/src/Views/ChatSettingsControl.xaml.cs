/*
 * Chat settings page that sends a view metric for whichever tab is shown. A DesiredTabHandler,
 * built over the TabControl with "general", turns tab names into selections and indexes back into
 * names. Metrics fire on tab selection changes and when the parent's SelectedPageControlName
 * becomes this control's type name. Both paths go through FireMetric, which acts only while this
 * page is the parent's selected page and throttles to one metric per 50 ms. Bound DesiredTab
 * changes are likewise forwarded only while this page is selected.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for ChatSettingsControl.xaml
    /// </summary>
    public partial class ChatSettingsControl : UserControl, IView
    {
        private readonly DesiredTabHandler tabHandler;

        public static readonly DependencyProperty DesiredTabProperty = DependencyProperty.Register(
            "DesiredTab", typeof(string), typeof(ChatSettingsControl),
            new UIPropertyMetadata(null, DesiredTabChanged));

        public static readonly DependencyProperty SelectedPageControlNameProperty =
            DependencyProperty.Register("SelectedPageControlName", typeof(string), typeof(ChatSettingsControl),
                new UIPropertyMetadata("", SelectedPageControlNameChanged));

        /// <summary>
        /// MinValue makes the first elapsed-time check pass, so the first metric is always sent.
        /// </summary>
        private DateTime _lastSentMetric = DateTime.MinValue;

        public ChatSettingsControl()
        {
            InitializeComponent();

            tabHandler = new DesiredTabHandler(TabControl, "general");

            TabControl.SelectionChanged += (sender, e) => { FireMetric(); };
        }

        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The comparison uses the runtime type name, so the parent must publish page names as
            // type names for bound tab requests to take effect.
            if ((d as ChatSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as ChatSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        [System.ComponentModel.Description("The tab index or name")]
        [System.ComponentModel.Category("Data")]
        public string DesiredTab
        {
            get { return tabHandler.GetTabName(TabControl.SelectedIndex); }
            // Bindings set the value through SetValue and reach DesiredTabChanged with its
            // selected-page check; this CLR setter goes straight to the handler without that
            // check.
            set { tabHandler.DesiredTabChanged(value); }
        }

        private async void FireMetric()
        {
            if (TabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                // Example: two selection changes 30 ms apart; the second sees under 50 ms elapsed
                // and sends nothing. The timestamp is set before the delay, so calls arriving
                // during the wait are dropped as well.
                if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                {
                    _lastSentMetric = DateTime.UtcNow;
                    await Task.Delay(50); //add a 50ms delay to the metric to leave time for transitions.
                    // The index is read after the delay, so a selection that changes during the
                    // wait is the one reported.
                    var screen = "Settings_Chat_" + tabHandler.GetTabName(TabControl.SelectedIndex);
                    Metrics.Instance.TrackView(screen, null);
                }
            }
        }

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This fires FireMetric even if no tab change occurred, so returning to this page
            // counts as a view of its current tab.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as ChatSettingsControl).FireMetric();
            }
        }

        [System.ComponentModel.Description("The parent container's selected page control name")]
        [System.ComponentModel.Category("Data")]
        public string SelectedPageControlName
        {
            get { return GetValue(SelectedPageControlNameProperty) as string; }
            set { SetValue(SelectedPageControlNameProperty, value); }
        }

        // Implemented the setter of this property to satisfy IView
        object IView.DataContext
        {
            get { return DataContext; }
            set { DataContext = value; }
        }
    }
}
