/*
 * Call-history view whose grid sorting handler adds an unsorted state: clicking a column already
 * sorted descending clears all sorting instead of returning to ascending, while other clicks get
 * the grid's default sort.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI.Views
{
    public partial class CallHistoryView : UserControl
    {
        public CallHistoryView()
        {
            InitializeComponent();
        }
        private void dataGridCalls_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var dg = sender as DataGrid;
            // Columns without a sort member path keep the default behaviour.
            if (!String.IsNullOrEmpty(e.Column.SortMemberPath))
            {
                if (e.Column.SortDirection != null &&
                    e.Column.SortDirection == System.ComponentModel.ListSortDirection.Descending)
                {
                    // Clear current sort descriptions
                    e.Column.SortDirection = null;

                    // Resetting every column, not just the clicked one, leaves no stale sort arrow
                    // on any header.
                    foreach (DataGridColumn dgc in dg.Columns)
                    {
                        dgc.SortDirection = null;
                    }
                    dg.Items.SortDescriptions.Clear();
                    // Refresh makes the view drop back to the items' source order.
                    dg.Items.Refresh();

                    // Mark the event as handled, so the normal sort is not performed.
                    e.Handled = true;
                }
            }
        }
    }
}
