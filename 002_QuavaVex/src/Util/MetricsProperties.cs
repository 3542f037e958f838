using System.Windows;

namespace QuavaVex.Util
{
    /// <summary>
    /// IsTracked (default true) lets MetricsUIEventHooks report clicks on an element; set it to false
    /// where the element's text is the user's own data.
    /// </summary>
    public static class MetricsProperties
    {
        public static readonly DependencyProperty IsTrackedProperty =
            DependencyProperty.RegisterAttached("IsTracked", typeof(bool), typeof(MetricsProperties), new PropertyMetadata(true));

        public static bool GetIsTracked(DependencyObject element)
        {
            return (bool)element.GetValue(IsTrackedProperty);
        }

        public static void SetIsTracked(DependencyObject element, bool value)
        {
            element.SetValue(IsTrackedProperty, value);
        }
    }
}
