/*
 * A toolbar icon as the toolbar items and static buttons name it -> its image: an absolute URI
 * (published icon, saved icon file, pack image) is loaded as it is; a bare name such as
 * "01CompassiSign" is the pack image ToolbarResources/<name>.png. An icon that cannot be loaded
 * shows the default icon, as the carousel's ImageFailed handler does.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using QuavaVex.Util;

namespace QuavaVex.Converters
{
    public class ToolbarIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var icon = value as string;
            if (string.IsNullOrWhiteSpace(icon))
            {
                return null;
            }

            Uri uri;
            if (!Uri.TryCreate(icon, UriKind.Absolute, out uri))
            {
                uri = new Uri("pack://application:,,,/QuavaVex;component/ToolbarResources/" + icon + ".png");
            }

            try
            {
                return new BitmapImage(uri);
            }
            catch (Exception)
            {
                return new BitmapImage(new Uri(FavIconHandler.DefaultIconPath));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
