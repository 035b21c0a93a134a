/*
 * Draws popups over the map and provides a table model whose columns can be resized. MapFooter is
 * a zero-size element that hosts its own visual collection. Each popup is a pair of
 * DrawingVisuals: a shadowed background, and a text layer that also carries the border. Both share
 * one translate transform and replace the previous popup of the same kind. The route popup lays
 * out the rows built by GetRouteInfo, which turns route items into a header row plus one string
 * row per item. ReadOnlyTable keeps column widths for a header and body pair, fits them to the
 * available width, lets the user drag column edges, and redraws both parts after each change.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VRSolver;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace VRSolverDesktop
{
    /// <summary>
    /// Hosts popup visuals directly instead of through XAML elements; what it shows is decided only
    /// by which visuals are currently in children.
    /// </summary>
    internal class MapFooter : FrameworkElement
    {
        /// <summary>
        /// Holds the popup visuals in drawing order; each show method adds a popup's background
        /// before its text, so the text renders on top.
        /// </summary>
        protected VisualCollection children;

        MainWindow mainWindow;

        /// <summary>
        /// The last popup shown of each kind, kept so the matching hide method can remove exactly
        /// its two visuals; null means none is tracked.
        /// </summary>
        PopupVisual lastRoutePopupVisual;
        PopupVisual lastMapPopupVisual;
        PopupVisual lastJobsPopupVisual;

        internal MapFooter(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            children = new VisualCollection(this);
            // Zero layout size: popups are placed only by their render transforms, not by this
            // element's bounds.
            this.Width = 0;
            this.Height = 0;
        }

        internal void HighlightRoute(UIResource route)
        {
            // The new popup is built before the old one is removed, so each highlight replaces any
            // earlier route popup.
            PopupVisual popupVisual = CreateRoutePopUp(route, mainWindow.Styles);
            DehighlightRoute();
            this.children.Add(popupVisual.BackgroundVisual);
            this.children.Add(popupVisual.TextVisual);
            lastRoutePopupVisual = popupVisual;
        }

        internal void DehighlightRoute()
        {
            // Does nothing when no route popup is tracked, so it can be called repeatedly.
            if (lastRoutePopupVisual != null)
            {
                children.Remove(lastRoutePopupVisual.BackgroundVisual);
                children.Remove(lastRoutePopupVisual.TextVisual);
                lastRoutePopupVisual = null;
            }
        }

        /// <summary>
        /// Builds the route popup: a title with the route description and, when
        /// showRouteSchedulePopup is set, the schedule table from GetRouteInfo with short titles,
        /// anchored to the bottom-left of the map container.
        /// </summary>
        private PopupVisual CreateRoutePopUp(UIResource resource, Styles tableStyles)
        {
            RouteInfo rInfo = GetRouteInfo(mainWindow.UISolution.Solution.GetDetailedRoute(resource.Resource), true, false);
            string[][] tableContents = rInfo.TableData;
            int rows = tableContents.Length;
            // GetRouteInfo always puts the header row first, so row 0 exists even for an empty
            // route, and every row has 16 cells.
            int cols = tableContents[0].Length;

            double gap = 8;
            Pen pen = tableStyles.tblHeaderGridPen;

            double xMarg = 3;

            double[] colWidths = new double[cols];

            // Each cell is measured once here, and the same glyph data is reused later when the
            // cell is drawn.
            GlyphRunData[][] glyphRunData = new GlyphRunData[rows][];

            //work out col widths
            for (int i = 0; i < glyphRunData.Length; i++)
            {
                GlyphRunData[] tds = new GlyphRunData[cols];
                for (int j = 0; j < cols; j++)
                {
                    string str = tableContents[i][j];
                    // Empty cells are measured as a single space, so every cell still gets glyph
                    // data with a width and height.
                    if (string.IsNullOrEmpty(str)) str = " ";

                    tds[j] = new GlyphRunData(str, tableStyles.GlyphTypeface, tableStyles.PopupFontSize);
                    // Each column is as wide as its widest cell plus the gap; cells 30 and 45 wide
                    // in one column make it 53.
                    if (tds[j].Width + gap > colWidths[j]) colWidths[j] = tds[j].Width + gap;
                }
                glyphRunData[i] = tds;
            }

            double tableWidth = 0;
            for (int j = 0; j < cols; j++)
            {
                tableWidth += colWidths[j];
            }

            double titleHeight = 16;
            double yOffSet;
            DrawingVisual textVisual = new DrawingVisual();
            DrawingContext dc = textVisual.RenderOpen();
            GlyphRunData gRunData = new GlyphRunData(Util.GetRouteDesc(resource.Resource, resource.Index + 1), tableStyles.GlyphTypeface, tableStyles.PopupFontSize);
            // Without the schedule only the title is drawn, so the table width is discarded and
            // the title alone sets the popup width.
            if (!mainWindow.showRouteSchedulePopup) tableWidth = 0;
            if (gRunData.Width > tableWidth) tableWidth = gRunData.Width;

            // yOffSet starts at the 3-unit top margin and then tracks the running bottom of the
            // content; the final popup height is derived from it.
            yOffSet = xMarg;
            yOffSet += gRunData.Height;
            // GlyphRun origins are baselines, so the title sits at the bottom of its line, raised
            // by 2.
            Point pt = new Point(xMarg, yOffSet - 2);
            GlyphRun gr = new GlyphRun(
                gRunData.GlyphTypeface,
                0,
                false,
                gRunData.FontSize,
                MainWindow.PixelsPerDip,
                gRunData.GlyphIndexes,
                pt,
                gRunData.AdvanceWidths,
                null,
                null,
                null,
                null,
                null,
                null);
            DrawingFunctions.DrawSnappedGlyphRun(dc, tableStyles.PopUpForeground, gr);

            if (mainWindow.showRouteSchedulePopup)
            {
                // Two rules bracket the header row: one just under the title and one a row height
                // (16) lower.
                double lineY = yOffSet + 2;
                DrawingFunctions.DrawSnappedLine(dc, pen, new Point(xMarg, lineY), new Point(xMarg + tableWidth, lineY));

                DrawingFunctions.DrawSnappedLine(dc, pen, new Point(xMarg, lineY + titleHeight), new Point(xMarg + tableWidth, lineY + titleHeight));

                //row headers
                for (int i = 0; i < 1; i++)
                {
                    GlyphRunData[] tds = glyphRunData[i];

                    yOffSet += titleHeight;
                    double xOffSet = xMarg;
                    double xSize = xOffSet;
                    // Each row advances yOffSet by 16, and the baseline is raised within that band
                    // by half of the space the glyphs leave free.
                    double yPos = yOffSet - (titleHeight - tds[0].Height) / 2;
                    for (int j = 0; j < cols; j++)
                    {
                        GlyphRunData rd = tds[j];
                        xSize += colWidths[j];
                        // Column start plus half the column width minus half the text width
                        // centres the text; the point below also adds half the gap.
                        double x = xOffSet + (xSize - xOffSet) / 2 - (rd.Width / 2);

                        Point pt1 = new Point(x + gap / 2, yPos);
                        GlyphRun gr1 = new GlyphRun(
                            rd.GlyphTypeface,
                            0,
                            false,
                            rd.FontSize,
                            MainWindow.PixelsPerDip,
                            rd.GlyphIndexes,
                            pt1,
                            rd.AdvanceWidths,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null);
                        DrawingFunctions.DrawSnappedGlyphRun(dc, tableStyles.PopUpForeground, gr1);

                        xOffSet = xSize;
                    }
                }

                // Data rows: the first cell is left-aligned at the margin and every other cell is
                // right-aligned to its column's right edge.
                for (int i = 1; i < rows; i++)
                {
                    GlyphRunData[] tds = glyphRunData[i];

                    yOffSet += titleHeight;
                    double xOffSet = xMarg;
                    double xSize = xOffSet;
                    double yPos = yOffSet - (titleHeight - tds[0].Height) / 2;
                    for (int j = 0; j < cols; j++)
                    {
                        GlyphRunData rd = tds[j];
                        xSize += colWidths[j];
                        double x;
                        if (j == 0)
                        {
                            x = xMarg;
                        }
                        else
                        {
                            // xSize already holds this column's right edge, so subtracting the
                            // text width right-aligns the cell.
                            x = xSize - rd.Width;
                        }

                        Point pt1 = new Point(x, yPos);

                        GlyphRun gr1 = new GlyphRun(
                          rd.GlyphTypeface,
                          0,
                          false,
                          rd.FontSize,
                          MainWindow.PixelsPerDip,
                          rd.GlyphIndexes,
                          pt1,
                          rd.AdvanceWidths,
                          null,
                          null,
                          null,
                          null,
                          null,
                          null);
                        DrawingFunctions.DrawSnappedGlyphRun(dc, tableStyles.PopUpForeground, gr1);

                        xOffSet = xSize;
                    }
                }

                // When any item has a break, a rule and a right-aligned footnote explaining the
                // asterisk on arrival times are added under the table.
                if (rInfo.ContainsBreaks)
                {
                    yOffSet += 2;
                    DrawingFunctions.DrawSnappedLine(dc, pen, new Point(xMarg, yOffSet), new Point(xMarg + tableWidth, yOffSet));

                    GlyphRunData lblDat = new GlyphRunData("* break included in travel time", tableStyles.GlyphTypeface, tableStyles.PopupFontSize);
                    double x = xMarg + tableWidth;
                    // The footnote line uses the title's height as its line height.
                    yOffSet += gRunData.Height;
                    Point lblPt = new Point(x - lblDat.Width, yOffSet - 1);
                    GlyphRun lblGr = new GlyphRun(
                          lblDat.GlyphTypeface,
                          0,
                          false,
                          lblDat.FontSize,
                          MainWindow.PixelsPerDip,
                          lblDat.GlyphIndexes,
                          lblPt,
                          lblDat.AdvanceWidths,
                          null,
                          null,
                          null,
                          null,
                          null,
                          null);
                    DrawingFunctions.DrawSnappedGlyphRun(dc, tableStyles.PopUpForeground, lblGr);
                    yOffSet += 1;
                }
            }

            // Adds 3 units of padding at the bottom and right, matching the 3-unit margin at the
            // top and left.
            double tableHeight = yOffSet + 3;
            double bkWidth = tableWidth + xMarg + 3;
            Point bkPt = new Point(0, 0);
            double x1 = bkPt.X;
            double y1 = bkPt.Y;

            DrawingVisual backgroundVisual = new DrawingVisual();
            DrawingContext dc1 = backgroundVisual.RenderOpen();

            Rect r = new Rect(x1, y1, bkWidth, tableHeight);
            CornerRadius cornerRadius = new CornerRadius(5, 5, 5, 5);

            // Only the background visual gets the drop shadow; the border is drawn on the text
            // visual, so the shadow does not apply to it.
            DrawingFunctions.SetDropshadowEffect(backgroundVisual, Colors.Black, 3, 0.5);
            DrawingFunctions.DrawRoundedRectangle(dc1, tableStyles.PopupBackgroundBrush, null, r, cornerRadius);
            dc1.Close();
            DrawingFunctions.DrawRoundedRectangle(dc, null, tableStyles.TblBorderPen, r, cornerRadius);
            dc.Close();

            // Both visuals share one transform that pins the popup 8 units from the left and 8
            // above the container's bottom; a 600-high container and a 120-high popup give Y =
            // 472.
            double y = mainWindow.mapContainer.Height;
            TranslateTransform renderTransform = new TranslateTransform();
            renderTransform.X = 8;
            renderTransform.Y = y - tableHeight - 8;

            textVisual.Transform = renderTransform;
            backgroundVisual.Transform = renderTransform;

            return new PopupVisual(textVisual, backgroundVisual);
        }

        internal void ShowToolTipPopup(string str, Point point)
        {
            // As with the route popup, the tooltip is built first and then replaces any earlier
            // one.
            PopupVisual popupVisual = CreateMapPopUp(str, mainWindow.Styles, point);
            HideMapPopup();
            this.children.Add(popupVisual.BackgroundVisual);
            this.children.Add(popupVisual.TextVisual);
            lastMapPopupVisual = popupVisual;
        }

        internal void HideMapPopup()
        {
            if (lastMapPopupVisual != null)
            {
                children.Remove(lastMapPopupVisual.BackgroundVisual);
                children.Remove(lastMapPopupVisual.TextVisual);
                lastMapPopupVisual = null;
            }
        }

        /// <summary>
        /// Builds a one-line tooltip whose box is at least 100 units wide plus 3 units of padding
        /// on each side, with its top-left at pt; text 140 wide gives a box 146 wide.
        /// </summary>
        private PopupVisual CreateMapPopUp(string str, Styles tableStyles, Point pt)
        {
            double width = 100;

            DrawingVisual textVisual = new DrawingVisual();
            DrawingContext dc = textVisual.RenderOpen();
            GlyphRunData gdf = new GlyphRunData(str, tableStyles.GlyphTypeface, tableStyles.PopupFontSize);
            if (gdf.Width > width) width = gdf.Width;
            double height = gdf.Height;

            // Baseline at the text height plus the 3-unit padding, raised by 2 as in the route
            // title.
            Point pt1 = new Point(3, height + 3 - 2);
            GlyphRun gr = new GlyphRun(
                 gdf.GlyphTypeface,
                  0,
                  false,
                  gdf.FontSize,
                  MainWindow.PixelsPerDip,
                  gdf.GlyphIndexes,
                  pt1,
                  gdf.AdvanceWidths,
                  null,
                  null,
                  null,
                  null,
                  null,
                  null);

            DrawingFunctions.DrawSnappedGlyphRun(dc, tableStyles.PopUpForeground, gr);

            double tableHeight = height + 3 + 3;
            double tableWidth = width + 3 + 3;
            Point bkPt = new Point(0, 0);
            double x1 = bkPt.X;
            double y1 = bkPt.Y;

            DrawingVisual backgroundVisual = new DrawingVisual();
            DrawingContext dc1 = backgroundVisual.RenderOpen();

            Rect r = new Rect(x1, y1, tableWidth, tableHeight);
            CornerRadius cornerRadius = new CornerRadius(3, 3, 3, 3);

            DrawingFunctions.SetDropshadowEffect(backgroundVisual, Colors.Black, 3, 0.5);
            DrawingFunctions.DrawRoundedRectangle(dc1, tableStyles.PopupBackgroundBrush, null, r, cornerRadius);
            dc1.Close();
            DrawingFunctions.DrawRoundedRectangle(dc, null, tableStyles.TblBorderPen, r, cornerRadius);
            dc.Close();

            //move to the point required:
            TranslateTransform renderTransform = new TranslateTransform();
            renderTransform.X = pt.X;
            renderTransform.Y = pt.Y;

            textVisual.Transform = renderTransform;
            backgroundVisual.Transform = renderTransform;

            return new PopupVisual(textVisual, backgroundVisual);
        }

        /// <summary>
        /// Takes a popup built by the caller and only adds it on top and records it; removing an
        /// earlier jobs popup is left to HideJobsPopup.
        /// </summary>
        internal void ShowJobPopup(PopupVisual lastJobsPopupVisual)
        {
            this.lastJobsPopupVisual = lastJobsPopupVisual;
            this.children.Add(lastJobsPopupVisual.BackgroundVisual);
            this.children.Add(lastJobsPopupVisual.TextVisual);
        }

        /// <summary>
        /// Turns a detailed route into string rows: row 0 holds 16 column titles (full or
        /// abbreviated) and row r+1 describes routeitems[r]; fullID chooses between the full job ID
        /// and a two-character form in the first cell.
        /// </summary>
        internal static RouteInfo GetRouteInfo(VRSolver.RouteItem[] routeitems, bool shortTitles, bool fullID)
        {
            string[][] tableContents = new string[1 + routeitems.Length][];
            if (!shortTitles)
            {
                tableContents[0] = new string[] { " ", "location", "window", "target window", "volume", "service time", "arrive", "idle", "late", "depart",
                    "journey", "break", "load", "distance", "value", "label" };
            }
            else
            {
                tableContents[0] = new string[] { " ", "loc", "win", "tgt", "vol", "srv", "arr", "idl", "lte", "dep",
                    "jou", "brk", "ld", "dis", "val", "lbl" };
            }

            bool containsBreaks = false;
            // realRowNum counts location changes and starts at -1, so items at locations 5, 5, 7
            // get numbers 0, 0, 1.
            int rowLocIdx = -1;
            int realRowNum = -1;
            for (int r = 0; r < routeitems.Length; r++)
            {
                RouteItem ri = routeitems[r];
                // An item without a location uses -1, which also counts as a change from any real
                // location.
                int locIdx = ri.JobPart.Loc == null ? -1 : ri.JobPart.Loc.Index;
                if (locIdx != rowLocIdx) realRowNum++;
                rowLocIdx = locIdx;

                String type;
                String window = Util.GetTime(ri.JobPart.WindowOpen.Ticks) + "-" + Util.GetTime(ri.JobPart.WindowClose.Ticks);
                String tgt = ri.JobPart.SoftWindowIsUsed ? Util.GetTime(ri.JobPart.SoftWindowClose.Ticks) : "-";
                String load = " ";
                String servicetime = " ";
                String idletime = " ";
                String latetime = " ";
                String arrivals = " ";
                String departures = " ";
                String travel = " ";
                String dist = "0.0";

                String value = " ";
                String note = " ";
                String label = " ";

                // An arrival is marked using the previous item's break, while the brk column shows
                // this item's own break.
                long myBreakTicks = 0;
                if (r > 0)
                {
                    myBreakTicks = routeitems[r - 1].Break.Ticks;
                }
                String breaksStr = Util.GetDurationLabel((int)Util.TicksToMinutes(ri.Break));
                // Any item with a positive break makes the popup show the footnote explaining the
                // asterisk.
                if (ri.Break.Ticks > 0)
                {
                    containsBreaks = true;
                }

                if (ri.ItemType == RouteItemType.Start)
                {
                    type = "start";
                    departures = Util.GetTime(ri.DepartureTime.Ticks);
                    travel = Util.GetDurationLabel((int)Util.TicksToMinutes(ri.TravelTimeToNext));
                    dist = ri.DistanceToNext.ToString("0.0");
                    // Start and end rows show the location index padded to three digits, so
                    // location 7 gives "[S] 007".
                    note = "[S] " + locIdx.ToString("000");
                }
                else if (ri.ItemType == RouteItemType.End)
                {
                    type = "end";
                    arrivals = Util.GetTime(ri.ArrivalTime.Ticks);
                    note = "[E] " + locIdx.ToString("000");
                }
                else
                {
                    if (fullID)
                    {
                        type = "j [" + ri.JobPartIndex.ToString() + "] (" + MainWindow.GetReportID(ri.JobPart) + ")";
                    }
                    else
                    {
                        type = Util.GetTwoCharacterID(MainWindow.GetReportID(ri.JobPart)) + " [" + ri.JobPartIndex.ToString() + "]";
                    }
                    load = Util.GetLoadStr(ri.JobPart.LoadChange);
                    servicetime = Util.GetDurationLabel((int)Util.TicksToMinutes(ri.ServiceTime));
                    // Idle and late minutes are rounded up with Ceiling, so any fraction shows as
                    // a full minute; service and travel are truncated by the int cast.
                    idletime = Util.GetDurationLabel((int)Math.Ceiling(Util.TicksToMinutes(ri.IdleTime)));
                    latetime = Util.GetDurationLabel((int)Math.Ceiling(Util.TicksToMinutes(ri.LateTime)));
                    arrivals = Util.GetTime(ri.ArrivalTime.Ticks);
                    departures = Util.GetTime(ri.DepartureTime.Ticks);
                    travel = Util.GetDurationLabel((int)Util.TicksToMinutes(ri.TravelTimeToNext));
                    dist = ri.DistanceToNext.ToString("0.0");

                    // Job rows show realRowNum, so consecutive jobs at the same location share a
                    // number.
                    note = "[" + realRowNum.ToString() + "] " + locIdx.ToString("000");

                    if (!string.IsNullOrEmpty(ri.Label))
                    {
                        label = ri.Label;
                    }

                    // Only the first part of a job shows its value; weights above 10000 are shown
                    // as ∞.
                    if (ri.JobPartIndex == 0)
                    {
                        value = ri.Job.UnassignedWeight > (10000.0) ? "∞" : MainWindow.FormatNum(ri.Job.UnassignedWeight);
                    }
                }

                if (myBreakTicks > 0) //there is a break before this item - so mark the arrival time with an asterisk:
                {
                    arrivals = "*" + arrivals;
                }

                String currLoad = Util.GetLoadStr(ri.CurrentLoad);
                // An empty load string is shown as "-" so the cell is never blank.
                if (string.IsNullOrEmpty(currLoad))
                {
                    currLoad = "-";
                }
                tableContents[r + 1] = new string[] { type, note, window, tgt, load, servicetime, arrivals, idletime, latetime, departures, travel, breaksStr, currLoad, dist, value, label };
            }
            return new RouteInfo() { TableData = tableContents, ContainsBreaks = containsBreaks };
        }

        internal void HideJobsPopup()
        {
            if (lastJobsPopupVisual != null)
            {
                children.Remove(lastJobsPopupVisual.BackgroundVisual);
                children.Remove(lastJobsPopupVisual.TextVisual);
                lastJobsPopupVisual = null;
            }
        }

        /// <summary>
        /// These two overrides let WPF find and render the visuals in children; indexes run from 0
        /// to Count - 1 in drawing order.
        /// </summary>
        protected override int VisualChildrenCount => children.Count;

        protected override Visual GetVisualChild(int index)
        {
            return children[index];
        }
    }

    /// <summary>
    /// Result of GetRouteInfo: the string table with its header row, plus whether any item has a
    /// break.
    /// </summary>
    internal class RouteInfo
    {
        internal String[][] TableData;
        internal bool ContainsBreaks;
    }

    /// <summary>
    /// The two layers of one popup, always added to and removed from the footer together.
    /// </summary>
    internal class PopupVisual
    {
        internal DrawingVisual TextVisual;
        internal DrawingVisual BackgroundVisual;

        internal PopupVisual(DrawingVisual textVisual, DrawingVisual backgroundVisual)
        {
            TextVisual = textVisual;
            BackgroundVisual = backgroundVisual;
        }
    }


    /// <summary>
    /// Holds the columns and rows shared by a TableHeader and a TableBody, and handles resizing
    /// columns by dragging the right edge of a visible column in either part.
    /// </summary>
    internal class ReadOnlyTable
    {
        internal TableHeader Header;
        internal TableBody Body;

        internal TableColumn[] Columns;
        internal TableDataRow[] Data;

        /// <summary>
        /// Drag state: the press point, the column whose edge was pressed, the last processed drag
        /// point, whether a drag is active, and the element holding the mouse capture.
        /// </summary>
        private Point lastClickPt;
        private TableColumn currentResizeColumn;
        private Point lastDragPt;
        private bool dragging;
        private UIElement mouseCaptureElement;

        /// <summary>
        /// When true, both parts are redrawn on every drag step; when false, a resizing line is
        /// moved instead and the redraw waits for EndDrag.
        /// </summary>
        private bool RedrawAsResizingColumns = true;

        internal ReadOnlyTable(TableColumn[] columns, TableDataRow[] data)
        {
            Columns = columns;
            Data = data;
            Header = new TableHeader(this);
            Body = new TableBody(this);
            Header.HorizontalAlignment = HorizontalAlignment.Left;
            Header.VerticalAlignment = VerticalAlignment.Top;
            Body.HorizontalAlignment = HorizontalAlignment.Left;
            Body.VerticalAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Returns null when there is no data or the row is out of range.
        /// </summary>
        internal string[] GetRowValues(int row)
        {
            if (Data == null)
            {
                return null;
            }
            if (row < 0 || row >= Data.Length)
            {
                return null;
            }
            return Data[row].GetValues();
        }

        internal double TableWidth { get; set; }

        internal void WidthChanged()
        {
            //called when the width of the table changes - usually the table stretches to take up any width available on the page
            //so that it can updtae the columns proportionately...

            double tableWidth = TableWidth / Header.Scale.ScaleX;
            // tableWidth is divided by the header's scale so it is in the same unscaled units as
            // the column widths.
            double colWidths = 0;
            int visibCols = 0;
            int resizable = 0;
            foreach (TableColumn col in Columns)
            {
                if (col.Visible)
                {
                    colWidths += col.Width;
                    if (col.Width > col.MinWidth)
                        resizable++;

                    visibCols++;
                }
            }

            // Extra space is shared equally among visible columns; a shortfall is taken equally
            // from columns above their minimum. For example, 500 available against 560 used with 3
            // such columns takes 20 from each.
            double toAddTake = tableWidth - colWidths;
            if (toAddTake > 0)
            {
                double each = toAddTake / visibCols;
                foreach (TableColumn col in Columns)
                {
                    if (col.Visible)
                    {
                        col.Width += each;
                    }
                }
            }
            else
            {
                // A column with less spare width than its share stops at MinWidth, so the total
                // can stay above the available width.
                double each = -toAddTake / resizable;

                foreach (TableColumn col in Columns)
                {
                    if (col.Visible && col.Width > col.MinWidth)
                    {
                        if ((col.Width - col.MinWidth) < each)
                        {
                            col.Width = col.MinWidth;
                        }
                        else
                        {
                            col.Width = col.Width - each;
                        }
                    }
                }
            }

            Redraw();
        }

        /// <summary>
        /// A release ends a drag only if one started; a plain click changes nothing here.
        /// </summary>
        internal void Table_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (dragging)
            {
                EndDrag();
                return;
            }
        }


        /// <summary>
        /// Removes the preview lines and redraws when live redrawing is off, then clears the drag
        /// state and releases capture.
        /// </summary>
        private void EndDrag()
        {
            if (!RedrawAsResizingColumns)
            {
                Header.RemoveResizingLine();
                Body.RemoveResizingLine();
                Redraw();
            }
            currentResizeColumn = null;
            dragging = false;
            if (mouseCaptureElement != null) mouseCaptureElement.ReleaseMouseCapture();
        }

        internal void Table_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lastClickPt = e.GetPosition((UIElement)sender);
            // Null when the press is not within 3 units of a column edge, which keeps the later
            // move from starting a drag.
            currentResizeColumn = GetResizeColumn(lastClickPt);
        }

        internal void Table_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement senderElement = (UIElement)sender;
            FrameworkElement fe = (FrameworkElement)sender;

            Point pt = e.GetPosition(senderElement);

            if (dragging)
            {
                DoDrag(pt);
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A drag starts only after the pointer moves beyond the system drag threshold from
                // the press point.
                if (currentResizeColumn != null
                    && (Math.Abs(pt.X - lastClickPt.X) > SystemParameters.MinimumHorizontalDragDistance
                    || Math.Abs(pt.Y - lastClickPt.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    lastDragPt = lastClickPt;
                    if (!RedrawAsResizingColumns)
                    {
                        double offset = 0;
                        // The sum of visible widths up to and including the column gives its right
                        // edge, where the preview line starts.
                        for (int i = 0; i <= currentResizeColumn.Index; i++)
                        {
                            if (Columns[i].Visible)
                            {
                                offset += Columns[i].Width;
                            }
                        }
                        Header.AddResizingLine(offset);
                        Body.AddResizingLine(offset);
                    }
                    dragging = true;
                    mouseCaptureElement = senderElement;
                    // Capturing the mouse keeps move and release events coming to this element
                    // while the pointer is outside it.
                    mouseCaptureElement.CaptureMouse();
                    DoDrag(pt);
                    return;
                }
            }
            else
            {
                // With no button pressed, the cursor shows a resize arrow over a column edge and
                // the normal arrow elsewhere.
                if (GetResizeColumn(pt) != null)
                {
                    if (fe.Cursor != Cursors.SizeWE)
                    {
                        fe.Cursor = Cursors.SizeWE;
                    }
                }
                else
                {
                    if (fe.Cursor != Cursors.Arrow)
                    {
                        fe.Cursor = Cursors.Arrow;
                    }
                }
            }
        }

        /// <summary>
        /// Applies one drag step: widening takes width from the following columns, narrowing gives
        /// it to them, so the total width stays about the same.
        /// </summary>
        private void DoDrag(Point pt)
        {
            double diff = pt.X - lastDragPt.X;
            // A rejected step returns before lastDragPt is updated, so movement keeps accumulating
            // until a step is accepted.
            if (diff == 0) return;

            double wid = currentResizeColumn.Width + diff;
            if (wid < currentResizeColumn.MinWidth) return;

            // Widening by 9 with 3 following columns above minimum takes 3 from each; one with
            // only 2 spare drops to its minimum and the dragged column grows by 8.
            if (diff > 0)
            {
                int visibleCols = 0;
                int visibleResizableCols = 0;
                double availableColWidth = 0;
                for (int i = currentResizeColumn.Index + 1; i < Columns.Length; i++)
                {
                    TableColumn col = Columns[i];
                    if (col.Visible)
                    {
                        visibleCols++;
                        if (col.Width > col.MinWidth)
                        {
                            visibleResizableCols++;
                            availableColWidth += col.Width - col.MinWidth;
                        }
                    }
                }
                // The step is refused if no following column can shrink or their combined spare
                // width is less than the step.
                if (visibleResizableCols == 0 || availableColWidth < diff) return;



                double toTake = diff;

                double each = diff / visibleResizableCols;
                for (int i = currentResizeColumn.Index + 1; i < Columns.Length; i++)
                {
                    TableColumn col = Columns[i];
                    if (col.Visible && col.Width > col.MinWidth)
                    {
                        double colCurrWidth = col.Width - col.MinWidth;
                        if (colCurrWidth < each)
                        {
                            col.Width = col.MinWidth;
                            toTake -= each - colCurrWidth;
                        }
                        else
                        {
                            col.Width = col.Width - each;
                        }
                    }
                }

                currentResizeColumn.Width += toTake;

            }
            else
            {
                //decreased width - increasing width of following visible columns
                int visibCols = 0;
                // diff is negative here, so each is negative and subtracting it widens the
                // following visible columns; narrowing by 6 with 3 such columns widens each by 2.
                for (int i = currentResizeColumn.Index + 1; i < Columns.Length; i++)
                {
                    if (Columns[i].Visible)
                        visibCols++;
                }

                if (visibCols == 0) return;

                double each = diff / visibCols;

                for (int i = currentResizeColumn.Index + 1; i < Columns.Length; i++)
                {
                    TableColumn col = Columns[i];
                    if (col.Visible)
                    {
                        col.Width = col.Width - each;
                    }
                }

                currentResizeColumn.Width = wid;
            }


            if (RedrawAsResizingColumns)
            {
                Redraw();
            }
            else
            {
                // The preview line offset is measured from the original press point, not from the
                // last step.
                double offset = pt.X - lastClickPt.X;
                Header.MoveResizingLine(offset);
                Body.MoveResizingLine(offset);
            }
            lastDragPt = pt;
        }

        /// <summary>
        /// Returns the visible column whose right edge is within 3 units of pt.X, walking visible
        /// columns and adding up their widths.
        /// </summary>
        private TableColumn GetResizeColumn(Point pt)
        {
            double err = 3.0;
            double xPos = 0;
            // The last column is never returned, so its right edge is not a resize handle.
            for (int i = 0; i < Columns.Length - 1; i++)
            {
                TableColumn currCol = Columns[i];
                if (currCol.Visible)
                {
                    xPos += currCol.Width;
                    if (pt.X >= xPos - err && pt.X <= xPos + err)
                    {
                        return currCol;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Both parts read the shared Columns and Data, so both are redrawn together.
        /// </summary>
        internal void Redraw()
        {
            Header.Redraw();
            Body.Redraw();
        }
    }

    /// <summary>
    /// Index must equal the column's position in Columns, because resizing uses Index + 1 to find
    /// the following columns.
    /// </summary>
    internal class TableColumn
    {
        internal double Width;
        /// <summary>
        /// Widths never shrink below this through WidthChanged or dragging; it defaults to 10.
        /// </summary>
        internal double MinWidth = 10;
        internal string HeaderTitle;
        internal bool Visible;
        internal HorizontalAlignment HeaderAlignment;
        internal HorizontalAlignment Alignment;
        internal int Index;

        internal TableColumn(string title, double width, bool visible, HorizontalAlignment headerAlignment, HorizontalAlignment alignment, int index)
        {
            HeaderTitle = title;
            Width = width;
            Visible = visible;
            HeaderAlignment = headerAlignment;
            Alignment = alignment;
            Index = index;
        }

        /// <summary>
        /// A separate enum from the WPF HorizontalAlignment that ReadOnlyTable sets on its Header
        /// and Body.
        /// </summary>
        internal enum HorizontalAlignment
        {
            Left,
            Center,
            Right
        }

    }

    internal class CellStyle
    {
        internal Color BackgroundColor = Colors.White;
    }
}
