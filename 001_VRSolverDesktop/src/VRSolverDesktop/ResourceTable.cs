/*
 * Builds the per-resource summary table shown in the main window and links mouse activity over its
 * rows to route highlighting on the map. The constructor creates one TableDataRow per entry of the
 * solution's IndexedResources and hands them, with nine column definitions, to a ReadOnlyTable. It
 * then copies brushes and pens from the main window's Styles onto the table's header and body.
 * Moving the mouse over the body turns the pointer's vertical position into a resource and
 * highlights that resource's route. A right click on the header or body opens the main window's
 * context menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using VRSolver;
using System.Collections.Generic;

namespace VRSolverDesktop {
    internal class ResourceTable {
        internal ReadOnlyTable Table;
        /// <summary>
        /// Owner window; it supplies the solution, the styles, the map container and the context
        /// menu that the constructor and every handler use.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Index of the resource whose route is currently highlighted, or -1 when none is. It lets
        /// UpdateRowHighlight skip work while the pointer stays on the same row.
        /// </summary>
        private int lastMouseOverRow = -1;

        internal ResourceTable(MainWindow mainWindow) {
            this.mainWindow = mainWindow;
            Styles styles = mainWindow.Styles;
            var columns = new List<TableColumn>();
            double colWidth = 100;
            // ix++ gives the nine columns consecutive indexes 0 to 8, in the order they are added.
            int ix = 0;
            columns.Add(new TableColumn("Resource", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Left, ix++));
            columns.Add(new TableColumn("Jobs", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Dist", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Duty", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Drive", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Idle", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Late", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Val", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));
            columns.Add(new TableColumn("Job Time", colWidth, true, TableColumn.HorizontalAlignment.Center, TableColumn.HorizontalAlignment.Right, ix++));

            UISolution sol = mainWindow.UISolution;


            // Rows follow IndexedResources order, so row i describes IndexedResources[i]; an empty
            // resource array gives a table with no rows.
            var data = new TableDataRow[sol.IndexedResources.Length];

            for (int i = 0; i < sol.IndexedResources.Length; i++) {
                UIResource uires = sol.IndexedResources[i];
                data[i] = new TableDataRow(uires, sol);
            }
            Table = new ReadOnlyTable(columns.ToArray(), data);
            Table.Header.TopSpacing = 0;
            Table.Header.MouseUp += Header_MouseUp;

            // table body layout properties
            Table.Body.BottomPadding = 40;
            Table.Body.MouseUp += Body_MouseUp;
            Table.Body.MouseMove += Body_MouseMove;
            Table.Body.MouseLeave += Body_MouseLeave;

            // set the styles of this table, using the formatting preferences from the Preferences dialog box.
            Table.Header.ForegroundBrush = styles.ForegroundBrush;
            // The header's outer area and the body background both use the window's
            // BackgroundBrush, while the header cells get their own brush.
            Table.Header.BackgroundExternalBrush = styles.BackgroundBrush;
            Table.Header.BackgroundInternalBrush = styles.TblHeaderCellBrush;
            Table.Header.ColumnPen = styles.TblHeaderInternalBorderPen;
            Table.Header.RowPen = styles.TblHeaderBorderPen;

            Table.Body.BackgroundBrush = styles.BackgroundBrush;
            Table.Body.ForegroundBrush = styles.ForegroundBrush;
            Table.Body.ColumnPen = styles.TblBodyInternalBorderPen;
            Table.Body.RowPen = styles.RowPen;
            Table.Body.TblBorderPen = styles.TblBorderPen;
            Table.Body.HighlightPen = styles.HighlightBorderPen;
            Table.Body.HighlightBrush = styles.HighlightBrush;
        }

        private void Body_MouseLeave(object sender, MouseEventArgs e) {
            // Resetting to -1 means that re-entering the same row later counts as a change, so its
            // route is highlighted again.
            lastMouseOverRow = -1;
            mainWindow.mapContainer.DehighlightRoute();
        }

        private void Body_MouseMove(object sender, MouseEventArgs e) {
            // The position is relative to the body element, so Y is measured from the top of the
            // body.
            Point pos = e.GetPosition((UIElement)sender);

            // A null result is treated by UpdateRowHighlight as the pointer being over no
            // resource.
            UIResource res = mainWindow.Specs.GetEmployee(pos.Y, mainWindow.UISolution);
            UpdateRowHighlight(res);
        }

        /// <summary>
        /// Highlights at most one route at a time and does nothing while the resource index equals
        /// lastMouseOverRow. Example: ten MouseMove events inside the row of resource 3 call
        /// HighlightRoute once. A later move to a spot with no resource (null) clears the map
        /// highlight and stores -1.
        /// </summary>
        private void UpdateRowHighlight(UIResource res) {
            int employeeIndex = 0;
            if (res != null) {
                employeeIndex = res.Index;
            } else {
                employeeIndex = -1;
            }
            if (lastMouseOverRow != employeeIndex) {
                lastMouseOverRow = employeeIndex;
                if (employeeIndex < 0) {
                    mainWindow.mapContainer.DehighlightRoute();
                    return;
                }
                var sol = mainWindow.UISolution;
                // Clearing first keeps the previous resource's route from staying highlighted
                // alongside the new one.
                mainWindow.mapContainer.DehighlightRoute();
                mainWindow.mapContainer.HighlightRoute(res.Index, false);
            }
        }

        /// <summary>
        /// Forwards to the table's header, so owners can size it without reaching into Table.
        /// </summary>
        internal double HeaderHeight {
            get { return Table.Header.HeaderHeight; }
            set { Table.Header.HeaderHeight = value; }
        }

        internal double RowHeight {
            get { return Table.Body.RowHeight; }
            set { Table.Body.RowHeight = value; }
        }

        /// <summary>
        /// Only the right button is handled; other buttons have no effect here.
        /// </summary>
        private void Header_MouseUp(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Right) {
                mainWindow.ShowContextMenu();
            }
        }

        private void Body_MouseUp(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Right) {
                mainWindow.ShowContextMenu();
            }
        }

        private void EditColumnsClick(object sender, RoutedEventArgs e) {
            ShowEmployeeOptionsDialog();
        }

        internal void ShowEmployeeOptionsDialog() {
        }

        internal void Close() {
        }
    }
}
