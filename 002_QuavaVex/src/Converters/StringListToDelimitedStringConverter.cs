/*
 * Recipient lists <-> the text of an address line: Convert joins with ", ", ConvertBack splits at
 * commas and semicolons and drops blanks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace QuavaVex.Converters
{
    public class StringListToDelimitedStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var list = value as IEnumerable<string>;
            return list == null ? string.Empty : string.Join(", ", list.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as string ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }
    }
}
