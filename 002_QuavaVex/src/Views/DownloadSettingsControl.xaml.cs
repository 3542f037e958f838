/*
 * Hosts a tabbed download settings page and reports page-view metrics for it. Tab selection goes
 * through a DesiredTabHandler built over the TabControl. Metrics are sent when the tab changes or
 * when the parent container switches to this page. Both the desired-tab callback and the metric
 * only act while SelectedPageControlName matches this control's type name, so hidden pages stay
 * silent.
 */
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views {
  public partial class DownloadSettingsControl : UserControl, Microsoft.Practices.Prism.Mvvm.IView {
    private DesiredTabHandler tabHandler;

    public DownloadSettingsControl() {
      InitializeComponent();
      
      DataContext = new DownloadSettingsControlViewModel();

      Microsoft.Practices.Prism.Mvvm.ViewModelLocationProvider.AutoWireViewModelChanged(this);

      // The handler must exist before any DesiredTab value arrives, because both the property
      // setter and its change callback call into it.
      this.tabHandler = new DesiredTabHandler(TabControl, new string[] { "general" });
      TabControl.SelectionChanged +=
        (sender, e) => FireMetric();
    }

    public static readonly DependencyProperty DesiredTabProperty = DependencyProperty.Register(nameof(DesiredTab), typeof(string), typeof(DownloadSettingsControl),
      new UIPropertyMetadata(null, new PropertyChangedCallback(DesiredTabChanged)));
    private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      var control = d as DownloadSettingsControl;
      // Tab requests are applied only while the parent shows this page.
      if (control.SelectedPageControlName == d.GetType().Name) {
        control.tabHandler.DesiredTabChanged(e.NewValue as string);
      }
    }

    [Description("The tab index or name")]
    [Category("Data")]
    public string DesiredTab {
      get {
        return this.tabHandler.GetTabName(TabControl.SelectedIndex);
      }
      set {
        this.tabHandler.DesiredTabChanged(value);
      }
    }

    private DateTime _lastSentMetric = DateTime.MinValue;
    private async Task FireMetric() {
      if (TabControl.SelectedIndex > -1 && SelectedPageControlName == this.GetType().Name) {
        // Throttles bursts. For example, with changes 20 ms apart, the second is skipped because
        // 20 < 50.
        if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50) {
          _lastSentMetric = DateTime.UtcNow;
          await Task.Delay(50); // wait to see if another tab change is about to occur
          // The tab name is read after the delay, so a burst reports the tab that was selected
          // last.
          var view = $"Settings_DownloadSettings_{this.tabHandler.GetTabName(TabControl.SelectedIndex)}";
          Metrics.Instance.TrackView(view, null);
        }
      }
    }

    public static readonly DependencyProperty SelectedPageControlNameProperty = DependencyProperty.Register(nameof(SelectedPageControlName), typeof(string), typeof(DownloadSettingsControl),
      new UIPropertyMetadata("", new PropertyChangedCallback(SelectedPageControlNameChanged)));
    private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      // Becoming the parent's selected page counts as a view of the current tab.
      if (e.NewValue.ToString() == d.GetType().Name) {
        (d as DownloadSettingsControl)?.FireMetric();
      }
    }

    [Description("The parent container's selected page control name")]
    [Category("Data")]
    public string SelectedPageControlName {
      get {
        return GetValue(SelectedPageControlNameProperty) as string;
      }
      set {
        SetValue(SelectedPageControlNameProperty, value);
      }
    }
  }
}
