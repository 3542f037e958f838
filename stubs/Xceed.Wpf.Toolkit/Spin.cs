// Stand-in for Xceed.Wpf.Toolkit: the spinner event types that a 002 handler takes.
using System.Windows;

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
}
