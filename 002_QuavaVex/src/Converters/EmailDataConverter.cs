/*
 * Turns a list of addresses into the mail data a compose window starts from (its To line).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;

namespace QuavaVex.Converters
{
    public class EmailDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var addresses = value as IEnumerable<string> ?? (value is string single ? new[] { single } : Enumerable.Empty<string>());
            return new MailData
            {
                Tos = addresses.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => (IEmailAddress)new EmailAddress(a)).ToList()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as IMailData)?.Tos?.Select(a => a.Email).ToArray();
        }
    }
}
