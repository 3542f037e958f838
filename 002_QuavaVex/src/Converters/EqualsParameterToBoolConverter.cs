/*
 * Checked while the bound value equals the converter parameter; checking sets the value to the
 * parameter, unchecking leaves it (for radio buttons over one enum value).
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace QuavaVex.Converters
{
    public class EqualsParameterToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, true) ? parameter : Binding.DoNothing;
        }
    }
}
