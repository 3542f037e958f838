// Stand-in for Prism 5's Microsoft.Practices.Prism.Mvvm.Desktop: the XAML auto-wiring property, handing on to ViewModelLocationProvider.
using System.ComponentModel;
using System.Windows;

namespace Microsoft.Practices.Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty =
            DependencyProperty.RegisterAttached("AutoWireViewModel", typeof(bool), typeof(ViewModelLocator),
                new PropertyMetadata(false, OnAutoWireViewModelChanged));

        public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && d is IView view && !DesignerProperties.GetIsInDesignMode(d))
                ViewModelLocationProvider.AutoWireViewModelChanged(view);
        }
    }
}
