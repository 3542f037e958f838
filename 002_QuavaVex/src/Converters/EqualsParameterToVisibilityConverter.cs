/*
 * Visible while the bound value equals the converter parameter, collapsed otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuavaVex.Converters
{
    public class EqualsParameterToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
