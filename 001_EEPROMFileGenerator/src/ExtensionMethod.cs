/*
 * Helpers that walk WPF visual and logical trees, mainly to reach DataGrid rows and cells. A
 * lookup by row index goes through GetRow, which scrolls a virtualized row into view when it has
 * no container yet. It then goes through the row overload, which finds the row's
 * DataGridCellsPresenter with the recursive GetVisualChild search and asks its generator for the
 * cell at a column index.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EEPROMFileGenerator
{
    static class ExtensionMethod
    {
        /// <summary>
        /// Procedure:Obtaining ScrollViewer in a UI Element the ScrollViewer
        /// </summary>
        /// <param name="element">the UI element contain a ScrollViewer</param>
        /// <returns></returns>
        public static ScrollViewer GetScrollViewer(this UIElement element)
        {
            // A child that is not a UIElement becomes null through the cast and ends its branch
            // here, so the search moves on to the next sibling.
            if (element == null) return null;

            ScrollViewer retour = null;
            // The retour == null test stops the loop once any child or descendant yields a
            // ScrollViewer, so the first one found depth-first wins.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element) && retour == null; i++)
            {
                if (VisualTreeHelper.GetChild(element, i) is ScrollViewer)
                {
                    retour = (ScrollViewer)(VisualTreeHelper.GetChild(element, i));
                }
                else
                {
                    retour = GetScrollViewer(VisualTreeHelper.GetChild(element, i) as UIElement);
                }
            }
            return retour;
        }

        /// <summary>
        /// Obtaining the cell
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public static DataGridCell GetCell(this DataGrid grid, int row, int column)
        {
            DataGridCell cell = null;
            // An index outside 0..Items.Count-1 returns null; for example, row 5 of a 5-item grid.
            if (row >= 0 && row < grid.Items.Count)
            {
                DataGridRow rowContainer = grid.GetRow(row);
                cell = grid.GetCell(rowContainer, column);
            }
            return cell;
        }

        /// <summary>
        /// Obtaining the cell
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="row"></param>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        public static DataGridCell GetCell(this DataGrid grid, DataGridRow row, int columnIndex)
        {
            if (row != null)
            {
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);
                // A row whose cells are not generated yet has no presenter. Scrolling its item and
                // the requested column into view makes the grid build them, and the search is
                // retried once.
                if (presenter == null)
                {
                    grid.ScrollIntoView(row.Item, grid.Columns[columnIndex]);
                    presenter = GetVisualChild<DataGridCellsPresenter>(row);
                }
                DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
                return cell;
            }
            return null;
        }

        public static DataGridCell GetCell(this DataGrid grid, DataGridCellInfo cellInfo)
        {
            DataGridCell cell = null;
            // This overload does not scroll: a row with no container yet, or a column missing from
            // Columns (IndexOf gives -1), yields null.
            DataGridRow row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(cellInfo.Item);
            if (row != null)
            {
                int columnIndex = grid.Columns.IndexOf(cellInfo.Column);
                if (columnIndex > -1)
                {
                    cell = (GetVisualChild<DataGridCellsPresenter>(row).ItemContainerGenerator.ContainerFromIndex(columnIndex)
                        as DataGridCell);
                }
            }
            return cell;
        }

        /// <summary>
        /// Get visual child
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            // Each child is tested and then searched fully before its next sibling, so a deep
            // match under an earlier child beats a later direct child; the result is default
            // (null) when none exists.
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }

        /// <summary>
        /// Get row
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static DataGridRow GetRow(this DataGrid grid, int index)
        {
            DataGridRow row = (DataGridRow)(grid.ItemContainerGenerator.ContainerFromIndex(index));

            if (row == null)
            {
                // May be virtualized, bring into view and try again.
                grid.UpdateLayout();
                // The container is requested once more after scrolling; if the row is still not
                // realized, the method returns null.
                grid.ScrollIntoView(grid.Items[index]);
                row = (DataGridRow)(grid.ItemContainerGenerator.ContainerFromIndex(index));
            }

            return row;
        }

        /// <summary>
        /// ToolTip do not display in DataGrid
        /// </summary>
        /// <param name="obj"></param>
        public static void SetToolTipEnabled(this object obj, bool enabled)
        {
            // Only Control and Image nodes get the ToolTipService flag, but every FrameworkElement
            // passes the call on to its logical children. A child that is not a FrameworkElement,
            // such as a string, ends the branch.
            if (obj is FrameworkElement)
            {
                var element = obj as FrameworkElement;
                if (obj is Control)
                    ToolTipService.SetIsEnabled(obj as Control, enabled);
                else if (obj is Image)
                    ToolTipService.SetIsEnabled(obj as Image, enabled);
                foreach (var child in LogicalTreeHelper.GetChildren(element))
                {
                    child.SetToolTipEnabled(enabled);
                }
            }
        }
    }
}
