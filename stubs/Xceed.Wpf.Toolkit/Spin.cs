// Stand-in for Xceed.Wpf.Toolkit: a ButtonSpinner (content beside up/down buttons that raise Spin) and its event types.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinEventArgs(SpinDirection direction) { Direction = direction; }

        public SpinDirection Direction { get; }
    }

    public class ButtonSpinner : ContentControl
    {
        public event EventHandler<SpinEventArgs> Spin;

        public ButtonSpinner()
        {
            var buttons = new FrameworkElementFactory(typeof(StackPanel));
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(SpinButton("\u25B2", SpinDirection.Increase));
            buttons.AppendChild(SpinButton("\u25BC", SpinDirection.Decrease));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(buttons);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(ButtonSpinner)) { VisualTree = panel };
        }

        private FrameworkElementFactory SpinButton(string glyph, SpinDirection direction)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton));
            button.SetValue(ContentProperty, glyph);
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Spin?.Invoke(this, new SpinEventArgs(direction))));
            return button;
        }
    }
}
