/*
 * Draws a grid's column header as WPF DrawingVisuals in a VisualCollection, exposed through
 * VisualChildrenCount and GetVisualChild. Redraw clears the collection and Draw rebuilds it: a
 * background visual with column lines and top and bottom borders, one title visual per visible
 * column, and a hidden line that TableBody lights through HighlightBottomLine when it highlights
 * row 0. Column widths and titles come from the owning ReadOnlyTable, which also receives the
 * header's mouse events. AddResizingLine, MoveResizingLine and RemoveResizingLine manage a dotted
 * guide line over the header height.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using VRSolver;

namespace VRSolverDesktop {
    internal class TableHeader : FrameworkElement {
        internal double HeaderHeight = 30;
        /// <summary>
        /// Blank band above the header cells. It shows BackgroundExternalBrush, and all header
        /// lines and titles start below it.
        /// </summary>
        internal double TopSpacing;
        private VisualCollection children;
        private ReadOnlyTable table;
        private DrawingVisual resizeLineVisual;
        private DrawingVisual highlightedRow; // visual object that is used to draw the top line of a highlighted row

        internal Brush ForegroundBrush;
        internal Brush BackgroundExternalBrush;
        internal Brush BackgroundInternalBrush;
        internal Pen ColumnPen;
        internal Pen RowPen;
        private Typeface typeface;
        private CultureInfo culture = CultureInfo.InvariantCulture;
        private int fontSize = 11;
        private Pen highlightPen;
        private Pen columnResizePen;

        internal double PanelHeight;
        internal double PanelWidth;
        /// <summary>
        /// The only transform in RenderTransform; changing it rescales the header without affecting
        /// layout.
        /// </summary>
        internal ScaleTransform Scale { get; private set; }


        internal TableHeader(ReadOnlyTable table) {
            TransformGroup parent = new TransformGroup();
            Scale = new ScaleTransform();
            parent.Children.Add(Scale);
            this.RenderTransform = parent;

            this.table = table;
            children = new VisualCollection(this);
            typeface = new Typeface("Arial");
            ForegroundBrush = Brushes.Black;
            BackgroundExternalBrush = new SolidColorBrush(Colors.White); BackgroundExternalBrush.Freeze();
            BackgroundInternalBrush = new SolidColorBrush(Colors.LightGray); BackgroundInternalBrush.Freeze();
            ColumnPen = new Pen(new SolidColorBrush(Colors.Silver), 0.5); ColumnPen.Brush.Freeze(); ColumnPen.Freeze();
            RowPen = new Pen(new SolidColorBrush(Colors.Silver), 0.5); RowPen.Brush.Opacity = 0.5; RowPen.Brush.Freeze(); RowPen.Freeze();

            highlightPen = new Pen();
            highlightPen.Thickness = 1;
            highlightPen.Brush = new SolidColorBrush(Colors.LightSkyBlue);
            highlightPen.Brush.Opacity = 0.8;
            highlightPen.Brush.Freeze();
            highlightPen.Freeze();

            columnResizePen = new Pen();
            columnResizePen.Thickness = 1;
            columnResizePen.DashStyle = DashStyles.Dot;
            columnResizePen.Brush = new SolidColorBrush(Colors.Orange);
            columnResizePen.Brush.Opacity = 0.4;
            columnResizePen.Brush.Freeze();
            columnResizePen.Freeze();

            this.MouseMove += table.Table_MouseMove;
            this.MouseDown += table.Table_MouseDown;
            this.MouseUp += table.Table_MouseUp;
            this.AllowDrop = true;
        }

        private void Draw() {
            double totalWidth = 0;

            foreach (TableColumn column in table.Columns) {
                if (!column.Visible) {
                    continue;
                }
                totalWidth += column.Width;
            }

            // Clamps a negative total, which only negative column widths could produce, to zero,
            // because WPF's Rect rejects a negative width.
            if (totalWidth <= 0) {
                totalWidth = 0;
            }

            this.PanelWidth = totalWidth;
            // With TopSpacing 0 and the default HeaderHeight of 30 this gives 31; the extra unit
            // leaves room for the bottom border drawn at yTo.
            this.PanelHeight = TopSpacing + HeaderHeight + 1; // set the dimensions of this canvas

            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();

            Rect bgRect = new Rect(new Size(PanelWidth, PanelHeight));
            // The outer fill covers the whole panel, and the inner fill then repaints only the
            // header cells, so only the TopSpacing strip and the last unit keep the external
            // brush.
            DrawingFunctions.DrawSnappedRectangle(dc, BackgroundExternalBrush, null, bgRect);

            Rect headerRect = new Rect(0, TopSpacing, PanelWidth, HeaderHeight);
            DrawingFunctions.DrawSnappedRectangle(dc, BackgroundInternalBrush, null, headerRect);

            double xWalk = 0;
            double yFrom = TopSpacing;
            double yTo = yFrom + HeaderHeight;
            foreach (TableColumn col in table.Columns) {
                if (!col.Visible) {
                    continue;
                }
                // Column lines go at every visible column's left edge, plus one closing line after
                // the loop, in the same way TableBody places its column lines.
                DrawingFunctions.DrawSnappedLine(dc, ColumnPen, new Point(xWalk, yFrom), new Point(xWalk, yTo));
                xWalk += col.Width;
            }
            DrawingFunctions.DrawSnappedLine(dc, ColumnPen, new Point(xWalk, yFrom), new Point(xWalk, yTo));

            DrawingFunctions.DrawSnappedLine(dc, RowPen, new Point(0, yFrom), new Point(PanelWidth, yFrom));
            DrawingFunctions.DrawSnappedLine(dc, RowPen, new Point(0, yTo), new Point(PanelWidth, yTo));

            dc.Close();
            children.Add(dv);

            // set the column titles
            xWalk = 0;
            // Titles get a 2-unit inset, narrower than the body's 4.
            double xPadding = 2;
            double y = yFrom;

            foreach (TableColumn col in table.Columns) {
                if (!col.Visible) {
                    continue;
                }
                // Titles use HeaderAlignment, so they can be aligned differently from the cell
                // values below them.
                DrawingVisual dv2 = DrawingFunctions.CreateCellTextVisual(col.HeaderTitle, xWalk, y, col.Width, col.HeaderAlignment, HeaderHeight, xPadding,xPadding, typeface, culture, fontSize, ForegroundBrush);
                this.children.Add(dv2);
                xWalk += col.Width;
            }

            highlightedRow = new DrawingVisual();
            DrawingContext dc2 = highlightedRow.RenderOpen();
            // Drawn one unit above the bottom border and kept hidden until HighlightBottomLine
            // sets its opacity.
            DrawingFunctions.DrawSnappedLine(dc2, highlightPen, new Point(0, yTo - 1), new Point(PanelWidth, yTo - 1));
            highlightedRow.Opacity = 0;
            dc2.Close();
            children.Add(highlightedRow);
        }

        /// <summary>
        /// Spans only the header cells, from TopSpacing down HeaderHeight units.
        /// </summary>
        internal void AddResizingLine(double xPos) {
            resizeLineVisual = new DrawingVisual();
            DrawingContext dc = resizeLineVisual.RenderOpen();
            double y1 = TopSpacing;
            double y2 = y1 + HeaderHeight;
            DrawingFunctions.DrawSnappedLine(dc, columnResizePen, new Point(xPos, y1), new Point(xPos, y2));
            dc.Close();
            children.Add(resizeLineVisual);
        }

        /// <summary>
        /// The offset replaces any earlier one, so xDelta is the total distance from the original
        /// xPos.
        /// </summary>
        internal void MoveResizingLine(double xDelta) {
            if (resizeLineVisual != null) {
                resizeLineVisual.Transform = new TranslateTransform(xDelta, 0);
            }
        }

        internal void RemoveResizingLine() {
            if (resizeLineVisual != null) {
                children.Remove(resizeLineVisual);
            }
            resizeLineVisual = null;
        }

        protected override int VisualChildrenCount {
            get { return children.Count; }
        }
        protected override Visual GetVisualChild(int index) {
            return children[index];
        }

        /// <summary>
        /// Draw only adds visuals, so clearing first keeps repeated redraws from stacking copies.
        /// </summary>
        internal void Redraw() {
            children.Clear();
            Draw();
        }

        /// <summary>
        /// Null-checked so it works before the first Redraw; TableBody.DeHighlightRow calls it on
        /// every call.
        /// </summary>
        internal void DeHighlightBottomLine() {
            if (highlightedRow != null && highlightedRow.Opacity > 0) {
                highlightedRow.Opacity = 0;
            }
        }
        /// <summary>
        /// Unlike DeHighlightBottomLine, this needs a prior Redraw, because highlightedRow is
        /// created in Draw.
        /// </summary>
        internal void HighlightBottomLine() {
            highlightedRow.Opacity = 1;
        }
    }
}
