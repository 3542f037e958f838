/*
 * Settings page that records views of its tabs. DesiredTab sends requested tab names to a
 * DesiredTabHandler built with the single name "adfree". The parent sets SelectedPageControlName;
 * when it equals this class's name, "AdFreeSettingsControl", FireMetric tracks a view named
 * "Settings_AdFree_" plus the current tab name, at most once per 50 ms.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using QuavaVex.Util;
using QuavaVex.Models;

using Microsoft.Practices.Prism.Mvvm;
using System.Threading.Tasks;
using System;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for AdFreeSettingsControl.xaml
    /// </summary>
    public partial class AdFreeSettingsControl : UserControl, IView
    {
        /// <summary>
        /// MinValue makes the first time check always pass.
        /// </summary>
        private DateTime _lastSentMetric = DateTime.MinValue;
        private DesiredTabHandler tabHandler;
        public AdFreeSettingsControl()
        {
            InitializeComponent();

            // Built after InitializeComponent so tabControl exists. Every DesiredTab change goes
            // through this handler.
            tabHandler = new DesiredTabHandler(tabControl, new string[] { "adfree" });
        }

        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This callback is registered only on this type, so the cast matches.
            var c = d as AdFreeSettingsControl;
            c.tabHandler.DesiredTabChanged(e.NewValue as string);
        }
        public static readonly DependencyProperty DesiredTabProperty =
           DependencyProperty.Register("DesiredTab", typeof(string),
           typeof(AdFreeSettingsControl), (new UIPropertyMetadata(null, DesiredTabChanged)));

        [Description("The tab index or name")]
        [Category("Data")]
        public string DesiredTab
        {
            get
            {

                // Reads the tab control's actual selection rather than a stored property value.
                return tabHandler.GetTabName(tabControl.SelectedIndex);
            }
            set
            {
                tabHandler.DesiredTabChanged(value);
            }
        }

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Matches the runtime type name, so the parent must set exactly
            // "AdFreeSettingsControl" for a view to be tracked.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as AdFreeSettingsControl)?.FireMetric();
            }
        }

        public static readonly DependencyProperty SelectedPageControlNameProperty =
          DependencyProperty.Register("SelectedPageControlName", typeof(string),
          typeof(AdFreeSettingsControl), (new UIPropertyMetadata(string.Empty, SelectedPageControlNameChanged)));

        [Description("The parent container's selected page control name")]
        [Category("Data")]
        public string SelectedPageControlName
        {
            get
            {
                return GetValue(SelectedPageControlNameProperty) as string;
            }
            set
            {
                SetValue(SelectedPageControlNameProperty, value);
            }
        }

        /// <summary>
        /// Tracks a view only while a tab is selected and this page is still the parent's current
        /// page. The timestamp is set before the delay, so calls at 0 ms and 30 ms produce one
        /// view, sent at about 50 ms.
        /// </summary>
        private async Task FireMetric()
        {
            if (tabControl.SelectedIndex > -1 && SelectedPageControlName == this.GetType().Name)
            {
                if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                {
                    _lastSentMetric = DateTime.UtcNow;
                    await Task.Delay(50);
                    // The tab name is read after the delay, so it reflects the tab selected by
                    // then.
                    string viewName = "Settings_AdFree_" + tabHandler.GetTabName(tabControl.SelectedIndex);
                    Metrics.Instance.TrackView(viewName, null);
                }
            }
        }
    }
}
