/*
 * The mail list grid: a DataGrid whose Delete key asks the owner for confirmation and then reports
 * the selected rows through RowsDeleted, leaving the removal itself to the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuavaVex.Views
{
    public class ExtendedDataGrid : DataGrid
    {
        private Func<int, bool> _deleteConfirmation;

        public event EventHandler<IEnumerable<object>> RowsDeleted;

        /// <summary>Raised after a column sort has been applied.</summary>
        public event DataGridSortingEventHandler Sorted;

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            base.OnSorting(eventArgs);
            Sorted?.Invoke(this, eventArgs);
        }

        public void SetDeleteConfirmation(Func<int, bool> confirmation)
        {
            _deleteConfirmation = confirmation;
        }

        /// <summary>Scrolls to the selected item and gives its row keyboard focus.</summary>
        public void InternalFocusSelectedItem()
        {
            var item = SelectedItem;
            if (item == null)
            {
                return;
            }
            ScrollIntoView(item);
            if (Columns.Count > 0)
            {
                CurrentCell = new DataGridCellInfo(item, Columns[0]);
            }
            (ItemContainerGenerator.ContainerFromItem(item) as DataGridRow)?.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Delete && SelectedItems.Count > 0)
            {
                var rows = SelectedItems.Cast<object>().ToList();
                if (_deleteConfirmation == null || _deleteConfirmation(rows.Count))
                {
                    RowsDeleted?.Invoke(this, rows);
                }
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
