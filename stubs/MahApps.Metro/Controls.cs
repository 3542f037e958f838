// Stand-in for MahApps.Metro: the two progress controls that 002's XAML places, under MahApps' XAML namespace.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro
{
    internal static class NamespacePlaceholder { }
}

namespace MahApps.Metro.Controls.Dialogs
{
    internal static class NamespacePlaceholder { }
}

namespace MahApps.Metro.Controls
{
    public class MetroProgressBar : ProgressBar { }

    /// <summary>A busy indicator: an indeterminate progress bar, shown only while IsActive.</summary>
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
                new PropertyMetadata(true, (d, e) => ((UIElement)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public ProgressRing()
        {
            var bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(ProgressBar.IsIndeterminateProperty, true);
            Template = new ControlTemplate(typeof(ProgressRing)) { VisualTree = bar };
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }
}
