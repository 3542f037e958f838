/*
 * Builds a folder's display label from four bound values: the folder type, its stored name and two
 * integer counts. Known folder types swap in a localized resource name when that resource is not
 * blank, and some types pick one of the two counts. A positive count is then formatted together
 * with the name, while any other count returns the name alone.
 */
using QuavaVex.Enums;
using System;
using System.Windows.Data;
using System.Globalization;
using QuavaVex.Properties;
using System.Windows;

namespace QuavaVex.Converters
{
    public class MailFolderToDisplayNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // All four slots must be present with exactly these types, otherwise
            // DependencyProperty.UnsetValue is returned and WPF treats the binding result as
            // unset.
            if (values != null && values.Length > 3 && values[0] is MailFolderType && values[1] is string && values[2] is int && values[3] is int)
            {
                MailFolderType mailFolderType = (MailFolderType)values[0];
                string name = (string)values[1];
                // Stays zero for Deleted, Sent, SavedIMs, LocalSaved and any unlisted type, so
                // those labels never show a count.
                int count = 0;

                switch (mailFolderType)
                {
                    case MailFolderType.Drafts:
                        if (!string.IsNullOrWhiteSpace(Resources.DraftsMailFolder))
                        {
                            name = Resources.DraftsMailFolder;
                        }

                        // Drafts is the only type that reads the first count slot, values[2].
                        count = (int)values[2];
                        break;
                    case MailFolderType.Inbox:
                        if (!string.IsNullOrWhiteSpace(Resources.InboxMailFolder))
                        {
                            name = Resources.InboxMailFolder;
                        }

                        count = (int)values[3];
                        break;
                    case MailFolderType.Spam:
                        if (!string.IsNullOrWhiteSpace(Resources.SpamMailFolder))
                        {
                            name = Resources.SpamMailFolder;
                        }

                        count = (int)values[3];
                        break;
                    // Remote folders keep their bound name and only take the second count.
                    case MailFolderType.RemoteSaved:
                    case MailFolderType.RemotePersonal:
                        count = (int)values[3];
                        break;
                    case MailFolderType.Deleted:
                        if (!string.IsNullOrWhiteSpace(Resources.DeletedMailFolder))
                        {
                            name = Resources.DeletedMailFolder;
                        }
                        break;
                    case MailFolderType.Sent:
                        if (!string.IsNullOrWhiteSpace(Resources.SentMailFolder))
                        {
                            name = Resources.SentMailFolder;
                        }
                        break;
                    case MailFolderType.SavedIMs:
                        if (!string.IsNullOrWhiteSpace(Resources.SavedIMsMailFolder))
                        {
                            name = Resources.SavedIMsMailFolder;
                        }
                        break;
                    case MailFolderType.LocalSaved:
                        if (!string.IsNullOrWhiteSpace(Resources.LocalEmailRoot))
                        {
                            name = Resources.LocalEmailRoot;
                        }
                        break;
                }

                // Example: Inbox with values[3] = 5 yields the format resource applied to the
                // localized inbox name and 5; with 0 or a negative count only the name is
                // returned.
                if (count > 0)
                {
                    return string.Format(Resources.MailFolderDisplayNameWithCountFormat, name, count);
                }
                else
                {
                    return name;
                }
            }
            return DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
