using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuavaVex.Models;

namespace QuavaVex.Util
{
    /// <summary>
    /// Reports button and menu item clicks of the whole application to MetricsProvider as actions
    /// (view = window type, element = name, automation id or header), unless MetricsProperties.IsTracked is false.
    /// </summary>
    public static class MetricsUIEventHooks
    {
        private static IMetricsProvider _metricsProvider;
        private static bool _registered;

        public static IMetricsProvider MetricsProvider
        {
            get { return _metricsProvider; }
            set
            {
                _metricsProvider = value;
                if (value != null && !_registered)
                {
                    _registered = true;
                    EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(OnClick), true);
                    EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent, new RoutedEventHandler(OnClick), true);
                }
            }
        }

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (_metricsProvider == null || element == null || e.OriginalSource != sender || !MetricsProperties.GetIsTracked(element))
            {
                return;
            }
            string view = Window.GetWindow(element)?.GetType().Name ?? "menu";
            string id = element.Name;
            if (string.IsNullOrEmpty(id))
            {
                id = AutomationProperties.GetAutomationId(element);
            }
            if (string.IsNullOrEmpty(id))
            {
                id = (element as HeaderedItemsControl)?.Header as string ?? (element as ContentControl)?.Content as string ?? element.GetType().Name;
            }
            _metricsProvider.TrackAction(view, id, null);
        }
    }
}
