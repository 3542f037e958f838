/*
 * Declares two shared routed commands, Optomized and Full, with no handlers or gestures attached
 * here.
 */
using System.Windows.Input;

namespace QuavaVex.Views
{
    public static class PictureQualityCommands
    {
        public static readonly RoutedCommand Optomized = new RoutedCommand();
        public static readonly RoutedCommand Full = new RoutedCommand();
    }

}
