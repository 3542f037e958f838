/*
 * When JwsSupport.UseJwsApi() is true and the bound value is an IList, returns the list's default
 * collection view sorted ascending by its FullSortOrder property; otherwise the value passes
 * through untouched. ConvertBack always returns null, so the binding is one-way.
 */
using QuavaVex.Enums;
using QuavaVex.Jws;
using QuavaVex.Properties;
using System;
using System.ComponentModel;
using System.Collections;
using System.Windows.Data;

namespace QuavaVex.Converters
{
    public class FoldersToTreeOrderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IList folders = value as IList;
			if (JwsSupport.UseJwsApi() && folders != null)
			{
				ICollectionView data = CollectionViewSource.GetDefaultView(folders);

				data?.SortDescriptions.Add(new SortDescription("FullSortOrder", ListSortDirection.Ascending));
				return data;
			}
			return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
