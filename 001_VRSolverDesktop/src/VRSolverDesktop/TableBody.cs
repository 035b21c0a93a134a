/*
 * Draws the body of a read-only grid as WPF DrawingVisuals kept in a VisualCollection, which the
 * element exposes through VisualChildrenCount and GetVisualChild. Redraw clears every visual and
 * rebuilds them in a fixed order: one background visual with cell tints and grid lines, then a
 * hidden row-highlight band, then one text visual per visible cell, so later visuals paint over
 * earlier ones. The owning ReadOnlyTable supplies the columns, the row count and the cell text,
 * and it receives this element's mouse events. RefreshRow swaps one row's text, HighlightRow
 * slides the band to a row, and the resizing-line methods show a dotted vertical guide line.
 * Redraw must run before RefreshRow or HighlightRow, because both use visuals and arrays that only
 * Draw creates.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using VRSolver;

namespace VRSolverDesktop {
    internal class TableBody : FrameworkElement {
        /// <summary>
        /// Height of every row; row r starts at r * RowHeight, since tableTop is 0.
        /// </summary>
        internal double RowHeight = 20;
        /// <summary>
        /// Extra space added below the last row when PanelHeight is computed.
        /// </summary>
        internal double BottomPadding;
        internal bool ShowColumnBorder = true;
        internal bool ShowRowBorder = false;

        private ReadOnlyTable table;
        private VisualCollection children;
        private DrawingVisual[][] textVisuals; // to keep track of the text shown in cells, so they can be individually removed / updated
        private DrawingVisual resizeLineVisual;
        private DrawingVisual highlightedRow; // visual object that is used to draw the top line of a highlighted row
        /// <summary>
        /// Optional per-cell styles indexed [row][column]; null rows or cells get no background
        /// tint.
        /// </summary>
        private CellStyle[][] styles;

        private const double tableTop = 0;
        /// <summary>
        /// Horizontal inset applied on both sides of the cell text.
        /// </summary>
        private double xPadding = 4d;
        private Typeface typeface;
        private CultureInfo culture = CultureInfo.InvariantCulture;
        private int fontSize = 11;

        internal Brush ForegroundBrush;
        internal Brush BackgroundBrush;
        internal Pen ColumnPen;
        internal Pen RowPen;
        internal Pen TblBorderPen;
        internal Pen HighlightPen;
        internal Brush HighlightBrush;
        private Pen columnResizePen;

        internal double PanelHeight;
        internal double PanelWidth;
        /// <summary>
        /// The only transform in RenderTransform. Because it is a render transform, changing it
        /// rescales the drawing without affecting layout.
        /// </summary>
        internal ScaleTransform Scale { get; private set; }

        internal TableBody(ReadOnlyTable table) {
            TransformGroup parent = new TransformGroup();
            Scale = new ScaleTransform();
            parent.Children.Add(Scale);
            this.RenderTransform = parent;

            this.table = table;
            children = new VisualCollection(this);
            typeface = new Typeface("Arial");
            ForegroundBrush = Brushes.Black;
            BackgroundBrush = new SolidColorBrush(Colors.White); BackgroundBrush.Freeze();
            ColumnPen = new Pen(new SolidColorBrush(Colors.Silver), 0.2); ColumnPen.Brush.Freeze(); ColumnPen.Freeze();
            // Brushes and pens are frozen, which makes them immutable in WPF. Opacity is set
            // before Freeze because a frozen brush can't be changed afterwards.
            RowPen = new Pen(new SolidColorBrush(Colors.Silver), 0.5); RowPen.Brush.Opacity = 0.5; RowPen.Brush.Freeze(); RowPen.Freeze();
            TblBorderPen = new Pen(new SolidColorBrush(Colors.Silver), 0.5); TblBorderPen.Brush.Freeze(); TblBorderPen.Freeze();
            HighlightPen = new Pen();
            HighlightPen.Thickness = 1;
            HighlightPen.Brush = new SolidColorBrush(Colors.LightSkyBlue);
            HighlightPen.Brush.Opacity = 0.8;
            HighlightPen.Brush.Freeze();
            HighlightPen.Freeze();
            HighlightBrush = new SolidColorBrush(Colors.LightSkyBlue);
            HighlightBrush.Opacity = 0.1;
            HighlightBrush.Freeze();
            columnResizePen = new Pen();
            columnResizePen.Thickness = 1;
            columnResizePen.DashStyle = DashStyles.Dot;
            columnResizePen.Brush = new SolidColorBrush(Colors.Orange);
            columnResizePen.Brush.Opacity = 0.4;
            columnResizePen.Brush.Freeze();
            columnResizePen.Freeze();

            // Mouse input goes to the owning table's handlers; TableHeader wires the same three
            // handlers.
            this.MouseMove += table.Table_MouseMove;
            this.MouseDown += table.Table_MouseDown;
            this.MouseUp += table.Table_MouseUp;
            this.AllowDrop = true;
        }

        /// <summary>
        /// Only stores the array; the tints appear on the next Redraw.
        /// </summary>
        internal void SetStyles(CellStyle[][] styles) {
            this.styles = styles;
        }

        /// <summary>
        /// Returns null instead of throwing when styles is unset, the row is past the end, or the
        /// row's array is null or too short.
        /// </summary>
        private CellStyle GetStyle(int row, int column) {
            if (styles == null) {
                return null;
            }
            if (row >= styles.Length) {
                return null;
            }
            CellStyle[] rowStyles = styles[row];
            if (rowStyles == null || column >= rowStyles.Length) {
                return null;
            }
            return rowStyles[column];
        }

        private void Draw() {
            // Only visible columns count toward the width; three visible columns of 100 plus one
            // hidden column give 300.
            double totalWidth = 0;
            foreach (TableColumn column in table.Columns) {
                if (!column.Visible) {
                    continue;
                }
                totalWidth += column.Width;
            }

            int numRows = table.Data.Length;
            double totalHeight = tableTop + numRows * RowHeight;
            this.PanelWidth = totalWidth;
            // For example, 10 rows of 20 with BottomPadding 40 give totalHeight 200 and
            // PanelHeight 260, while the grid lines stop at totalHeight.
            this.PanelHeight = totalHeight + this.BottomPadding + 20;

            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();

            Rect bgRect = new Rect(new Size(PanelWidth, PanelHeight));
            DrawingFunctions.DrawSnappedRectangle(dc, BackgroundBrush, null, bgRect);

            // draw styles, such as backgrounds
            if (styles != null) {
                for (int iRow = 0; iRow < styles.Length; iRow++) {
                    CellStyle[] row = styles[iRow];
                    if (row == null) {
                        continue;
                    }
                    double rowYCoord = GetYCoord(iRow);
                    // colXCoord advances only over visible columns, so the tints line up with the
                    // text placed by GetXCoord.
                    double colXCoord = 0;
                    for (int iColumn = 0; iColumn < table.Columns.Length; iColumn++) {
                        TableColumn column = table.Columns[iColumn];
                        if (!column.Visible) {
                            continue;
                        }
                        CellStyle style = row[iColumn];
                        if (style != null) {
                            // The tint ends one unit short of the next column's border line.
                            Rect rect = new Rect(colXCoord, rowYCoord, column.Width - 1, RowHeight);
                            // Each styled cell gets a new brush at 40% opacity, so the background
                            // shows through the tint.
                            SolidColorBrush brush = new SolidColorBrush(style.BackgroundColor);
                            brush.Opacity = 0.4;
                            brush.Freeze();
                            DrawingFunctions.DrawSnappedRectangle(dc, brush, null, rect);
                        }
                        colXCoord += column.Width;
                    }
                }
            }

            // draw internal lines
            if (ShowColumnBorder) {
                // Draws one line at each visible column's left edge, then one closing line at the
                // right edge: three visible columns of 100 give lines at 0, 100, 200 and 300.
                double xWalker = 0;
                foreach (TableColumn column in table.Columns) {
                    if (!column.Visible) {
                        continue;
                    }
                    DrawingFunctions.DrawSnappedLine(dc, ColumnPen, new Point(xWalker, tableTop), new Point(xWalker, totalHeight));
                    xWalker += column.Width;
                }
                DrawingFunctions.DrawSnappedLine(dc, ColumnPen, new Point(xWalker, tableTop), new Point(xWalker, totalHeight));
            }

            if (ShowRowBorder) {
                double yWalker = 0;
                // For example, 3 rows of 20 give RowPen lines at y 0 and 20, then TblBorderPen
                // lines at 40 and at totalHeight 60.
                for (int i = 0; i < numRows - 1; i++) {
                    DrawingFunctions.DrawSnappedLine(dc, RowPen, new Point(0, yWalker), new Point(PanelWidth, yWalker));
                    yWalker += RowHeight;
                }

                DrawingFunctions.DrawSnappedLine(dc, TblBorderPen, new Point(0, yWalker), new Point(PanelWidth, yWalker));
                yWalker += RowHeight;
                DrawingFunctions.DrawSnappedLine(dc, TblBorderPen, new Point(0, totalHeight), new Point(PanelWidth, totalHeight));
            }

            dc.Close();
            children.Add(dv);

            // The band is drawn once at row 0 and hidden with opacity 0. HighlightRow only moves
            // it and shows it, so hovering never rebuilds drawing content.
            highlightedRow = new DrawingVisual();
            DrawingContext dc2 = highlightedRow.RenderOpen();
            DrawingFunctions.DrawSnappedRectangle(dc2, HighlightBrush, null, new Rect(0,0,PanelWidth + 1,RowHeight));
            DrawingFunctions.DrawSnappedLine(dc2, HighlightPen, new Point(0, tableTop - 0), new Point(PanelWidth, tableTop - 0));
            DrawingFunctions.DrawSnappedLine(dc2, HighlightPen, new Point(0 , tableTop + RowHeight - 0), new Point(PanelWidth , tableTop + RowHeight - 0));
            highlightedRow.Opacity = 0;
            dc2.Close();
            children.Add(highlightedRow);

            // One slot per row and column, including hidden columns, whose slots stay null.
            textVisuals = new DrawingVisual[table.Data.Length][];
            for (int row = 0; row < table.Data.Length; row++) {
                textVisuals[row] = new DrawingVisual[table.Columns.Length];
            }

            // Runs last, so the cell text sits above the background and the highlight band.
            for (int row = 0; row < table.Data.Length; row++) {
                RefreshRow(row);
            }
        }

        /// <summary>
        /// Sums the widths of the visible columns before col; widths 100, 80 and 120 with column 1
        /// hidden give GetXCoord(2) = 100.
        /// </summary>
        private double GetXCoord(int col) {
            double xCoord = 0;
            for (int i = 0; i < table.Columns.Length; i++) {
                if (col == i) {
                    break;
                }
                if (!table.Columns[i].Visible) {
                    continue;
                }
                xCoord += table.Columns[i].Width;
            }
            return xCoord;
        }

        /// <summary>
        /// Needs a prior Redraw, since highlightedRow is created there. The band is shifted up one
        /// unit: row 3 at RowHeight 20 puts it at 59. For row 0 its top line sits at -1, above the
        /// body, so the header's bottom line is lit as well.
        /// </summary>
        internal void HighlightRow(int row) {
            double rowTopY = GetYCoord(row) - 1;
            highlightedRow.Transform = new TranslateTransform(0, rowTopY);
            highlightedRow.Opacity = 1;

            if (row == 0) {
                table.Header.HighlightBottomLine();
            }
        }

        /// <summary>
        /// Null-checks the band, so it works before the first Redraw. The header's bottom line is
        /// cleared whichever row was lit.
        /// </summary>
        internal void DeHighlightRow() {
            if (highlightedRow != null && highlightedRow.Opacity > 0) {
                highlightedRow.Opacity = 0;
            }
            table.Header.DeHighlightBottomLine();
        }

        private double GetYCoord(int row) {
            return row * RowHeight + tableTop;
        }

        /// <summary>
        /// Draws a dotted orange line at xPos from the top of the first row to the bottom of the
        /// last. It is added last, so it paints over the cell text.
        /// </summary>
        internal void AddResizingLine(double xPos) {
            resizeLineVisual = new DrawingVisual();
            DrawingContext dc = resizeLineVisual.RenderOpen();
            double y1 = 0;
            double y2 = y1 + table.Data.Length * RowHeight;
            DrawingFunctions.DrawSnappedLine(dc, columnResizePen, new Point(xPos, y1), new Point(xPos, y2));
            dc.Close();
            children.Add(resizeLineVisual);
        }

        /// <summary>
        /// xDelta replaces the previous offset instead of adding to it, so callers pass the total
        /// distance from the original xPos.
        /// </summary>
        internal void MoveResizingLine(double xDelta) {
            if (resizeLineVisual != null) {
                resizeLineVisual.Transform = new TranslateTransform(xDelta, 0);
            }
        }

        /// <summary>
        /// Setting the field to null also makes later MoveResizingLine calls do nothing.
        /// </summary>
        internal void RemoveResizingLine() {
            if (resizeLineVisual != null) {
                children.Remove(resizeLineVisual);
            }
            resizeLineVisual = null;
        }

        /// <summary>
        /// Clearing first is needed because Draw only adds visuals; without it, each redraw would
        /// stack another background and band on the old ones.
        /// </summary>
        internal void Redraw() {
            children.Clear();
            Draw();
        }


        /// <summary>
        /// WPF renders and hit-tests only what these two members return, so a visual that is not in
        /// children never appears.
        /// </summary>
        protected override int VisualChildrenCount {
            get { return children.Count; }
        }

        protected override Visual GetVisualChild(int index) {
            return children[index];
        }

        /// <summary>
        /// Removes the row's old text visuals before checking visibility, including those of hidden
        /// columns, so hiding a column and then refreshing clears its text. If GetRowValues returns
        /// null, every visible cell is drawn empty. Needs textVisuals from a prior Redraw.
        /// </summary>
        internal void RefreshRow(int row) {
            string[] rowValues = table.GetRowValues(row);
            for (int iCol = 0; iCol < table.Columns.Length; iCol++) {
                DrawingVisual oldDv = textVisuals[row][iCol];
                if (oldDv != null) {
                    children.Remove(oldDv);
                }
                TableColumn col = table.Columns[iCol];
                if (!col.Visible) {
                    continue;
                }
                double xC = GetXCoord(iCol);
                double yC = GetYCoord(row);
                DrawingVisual dv = DrawingFunctions.CreateCellTextVisual((rowValues == null ? "" : rowValues[iCol]), xC, yC, col.Width, col.Alignment, RowHeight, xPadding, xPadding, typeface, culture, fontSize, ForegroundBrush);
                children.Add(dv);
                textVisuals[row][iCol] = dv;
            }
        }
    }
}
