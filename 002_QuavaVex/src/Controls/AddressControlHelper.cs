/*
 * Inserts an item into a list that is already ordered, at the position that keeps it ordered,
 * using the given comparer or the type's default.
 */
using System.Collections.Generic;

namespace QuavaVex.Controls
{
    public static class AddressControlHelper
    {
        public static void AddSorted<T>(this IList<T> list, T item, IComparer<T> comparer = null)
        {
            if (comparer == null)
            {
                comparer = Comparer<T>.Default;
            }
            int i = 0;
            // The linear scan stops at the first element not less than the item, so an item equal
            // to existing ones goes before them; inserting 3 into [1,3,3] lands at index 1.
            while (i < list.Count && comparer.Compare(list[i], item) < 0)
            {
                i++;
            }

            list.Insert(i, item);
        }
    }
}
