/*
 * Hosts the address book settings tabs, connects them to their view model and a tab-name helper,
 * and records a view metric for the selected tab. A metric can be triggered by a tab switch or by
 * the parent container selecting this control's page. It is only sent while the parent's
 * SelectedPageControlName equals this class's type name and a tab is selected. A 50 ms window
 * drops triggers that arrive close together. DesiredTab changes reach the tab helper through the
 * dependency property only under the same page-name condition.
 */
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Util;
using QuavaVex.Events;
using System.Threading.Tasks;
using QuavaVex.Models;
using NLog;


namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for AddressbookSettingsControl.xaml
    /// </summary>
    public partial class AddressbookSettingsControl : UserControl, IView
    {
        private static Logger _logger = LogManager.GetLogger("MailSettingsControl");
        /// <summary>
        /// Time of the last metric attempt; MinValue lets the first call pass the 50 ms check at
        /// once.
        /// </summary>
        DateTime _lastSentMetric = DateTime.MinValue;
        DesiredTabHandler tabHandler;

        public AddressbookSettingsControl()
        {
            InitializeComponent();
            this.DataContext = new QuavaVex.ViewModels.AddressbookSettingsControlViewModel();
            // Built after InitializeComponent so TabControl exists; the helper gets the name list
            // { "addressList" }, which it uses when resolving desired tabs and naming metrics.
            tabHandler = new DesiredTabHandler(TabControl, new string[] { "addressList" });
            ViewModelLocationProvider.AutoWireViewModelChanged(this);

            // Every tab switch may produce a metric; FireMetric does its own filtering by page and
            // by time.
            TabControl.SelectionChanged += (sender, e) =>
            {
                FireMetric();
            };
        }

        // Using a DependencyProperty as the backing store for DesiredTab.
        public static readonly DependencyProperty DesiredTabProperty = DependencyProperty.Register("DesiredTab", typeof(string), typeof(AddressbookSettingsControl), new UIPropertyMetadata(null, DesiredTabChanged));

        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A desired tab is applied only while the parent has this control's page selected;
            // otherwise the new value is ignored.
            if (((d as AddressbookSettingsControl).SelectedPageControlName == d.GetType().Name))
                (d as AddressbookSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
        }

        /// <summary>
        /// This is the Desired Tab the users wants to view.
        /// It can be either an Index or a Tab Header Name.
        /// </summary>
        [System.ComponentModel.Description("The tab index or name"), System.ComponentModel.Category("Data")]
        public string DesiredTab
        {
            get
            {
                // The getter reads the live selection through the helper, not the stored
                // dependency property value.
                return tabHandler.GetTabName(TabControl.SelectedIndex);
            }
            set
            {
                tabHandler.DesiredTabChanged(value);
            }
        }

        // Using a DependencyProperty as the backing store for SelectedPageControlName.
        public static readonly DependencyProperty SelectedPageControlNameProperty = DependencyProperty.Register("SelectedPageControlName", typeof(string), typeof(AddressbookSettingsControl), new UIPropertyMetadata("", SelectedPageControlNameChanged));

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Becoming the parent's selected page counts as a view of whichever tab is currently
            // selected.
            if (e.NewValue.ToString() == d.GetType().Name)
                (d as AddressbookSettingsControl)?.FireMetric();
        }

        /// <summary>
        /// This is used to store the parent container's selected page control name
        /// </summary>
        [System.ComponentModel.Description("The parent container's selected page control name"), System.ComponentModel.Category("Data")]
        public string SelectedPageControlName
        {
            get { return (string)GetValue(SelectedPageControlNameProperty); }
            set { SetValue(SelectedPageControlNameProperty, value); }
        }

        private async Task FireMetric()
        {
            // SelectedIndex is -1 when no tab is selected, so nothing is tracked then.
            if (TabControl.SelectedIndex > -1 && SelectedPageControlName == GetType().Name)
            {
                // Throttle example: a page switch at t=0 and a SelectionChanged at t=20 ms give
                // one metric, since the second call sees only 20 ms elapsed.
                if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                {
                    _lastSentMetric = DateTime.UtcNow;
                    // The stamp is set before the pause, so calls during the wait are dropped; the
                    // name is built after the 50 ms delay, so the tab selected at that moment
                    // wins.
                    await Task.Delay(50);
                    string metric = $"Settings_Mail_{tabHandler.GetTabName(TabControl.SelectedIndex)}";
                    Metrics.Instance.TrackView(metric, null);
                }
            }
        }
    }

}
