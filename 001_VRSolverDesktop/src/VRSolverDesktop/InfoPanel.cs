/*
 * Renders a WPF side panel that summarizes the current routing solution. It shows a table of job
 * and violation counts, a table of solve statistics, a table of cost or route totals, and then one
 * row per resource that has jobs. Draw builds each part as a DrawingVisual in the panel's own
 * visual collection. When given a writer, Draw writes the same tables as tab-separated text
 * instead. Mouse movement maps the pointer's y position to a route row through routeTableTop,
 * rowHeight and row2Route, moves a shared translucent overlay onto that row and asks the map
 * container to highlight the same route. Redraw must run Draw before CreateHighlightOverlay,
 * because the overlay takes its width from Draw and must be added last to sit above the rows.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VRSolver;

namespace VRSolverDesktop
{
    /// <summary>
    /// Hosts its own DrawingVisuals instead of layout children, so WPF renders them only through
    /// VisualChildrenCount and GetVisualChild below.
    /// </summary>
    class InfoPanel : FrameworkElement
    {
        /// <summary>
        /// Drawing order follows insertion order: background and tables first, then headers and
        /// rows, then the highlight overlay last so it paints over them.
        /// </summary>
        private VisualCollection children;
        private MainWindow mainWindow;
        /// <summary>
        /// Set by Draw to true when no resource has any job; while true, HighlightRoute does
        /// nothing.
        /// </summary>
        private bool isSolEmpty = true;

        /// <summary>
        /// Used both to lay out route rows in Draw and to hit-test them in GetRow and
        /// HighlightRoute, so drawing and mouse mapping stay aligned only while both use this
        /// value.
        /// </summary>
        private const double rowHeight = 16;
        private double routeTableTop; // y position where route rows start  
        /// <summary>
        /// Maps a visible row index to an index in IndexedResources; only resources with jobs get
        /// rows, so if resources 0 and 2 are planned, row 1 maps to resource 2.
        /// </summary>
        private int[] row2Route;
        /// <summary>
        /// -1 means no row is currently highlighted; DehighlightRoute returns early in that state.
        /// </summary>
        private int lastHighlightRow = -1;
        private DrawingVisual highlightOverlay;
        /// <summary>
        /// Created once and reattached to each new overlay, so the overlay keeps its row position
        /// across redraws.
        /// </summary>
        private TranslateTransform highlightTranslate;
        /// <summary>
        /// Number of filled entries at the front of row2Route; entries past it are left at zero and
        /// GetRow never reaches them.
        /// </summary>
        private int totalRowCount;

        /// <summary>
        /// Solve statistics set from outside; Draw shows elapsed time and evaluation count in the
        /// solve table, and the summary text appears only in the exported file.
        /// </summary>
        internal TimeSpan LastSolveElapsedTime = TimeSpan.Zero;
        internal long LastSolveTotalEvals = 0;
        internal string LastSolveSummary = null;

         

        /// <summary>
        /// The starting width of 240 lasts only until the first screen Draw, which sets Width from
        /// the measured table widths.
        /// </summary>
        internal InfoPanel(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            this.children = new VisualCollection(this);
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            this.Width = 240;
            MouseMove += Element_MouseMove;
            this.MouseLeave += InfoElement_MouseLeave;
            highlightTranslate = new TranslateTransform();
        }
         

        /// <summary>
        /// Only a pressed right button has an effect, and it opens the main window's context menu;
        /// any other button is ignored.
        /// </summary>
        internal void MouseClick(MouseButtonEventArgs e)
        {
            if ( e.RightButton == MouseButtonState.Pressed)
            {
                if (lastHighlightRow >= 0)
                {
                        int routeIndex = row2Route[lastHighlightRow];
                }
                mainWindow.ShowContextMenu();
                return;
            }
        }

        /// <summary>
        /// Leaving the panel clears the highlight on both the panel and the map.
        /// </summary>
        private void InfoElement_MouseLeave(object sender, MouseEventArgs e)
        {
            DehighlightRoute();
        }


        /// <summary>
        /// Draw with a non-null writer writes the tables as text and adds no visuals, but it still
        /// resets routeTableTop, isSolEmpty and the row mapping. The StreamWriter path constructor
        /// replaces any existing file.
        /// </summary>
        internal void ExportSolutionMetrics(string fileName)
        {
            using (StreamWriter w = new StreamWriter(fileName))
            {
                Draw(w);
            }
        }

        /// <summary>
        /// Lays out every table in a single pass down the panel, advancing y after each one. left
        /// holds the widest table width, and it later sets the separator lines' length and the
        /// panel Width. A null tw means on-screen rendering; otherwise the tables go to tw as text.
        /// </summary>
        private void Draw(TextWriter tw)
        {
            UISolution uiSolution = mainWindow.UISolution;
            Solution sol = uiSolution.Solution;
            Styles styles = mainWindow.Styles;


            // Only grows: each AddTable call and the route columns raise it to the widest width
            // measured so far.
            double left = 0;

            string JobsLabel = " ";

            // Columns are the row label, distance, duty, driving, idle, late, weight and job
            // count; every column starts at a minimum width of 20.
            const int colCount = 8;
            double[] colWidths = new double[colCount];
            for (int k = 0; k < colWidths.Length; k++)
            {
                colWidths[k] = 20;
            }

             
            SolutionMetrics sm = sol.GetSolutionMetrics();
            int resCount = uiSolution.IndexedResources.Length;

            // Every route row is measured before anything is drawn, so each column can be sized to
            // its widest cell across all rows.
            GlyphRunData[][] rowGlyphData = new GlyphRunData[resCount][];
            Brush[][] rowBrushes = new Brush[resCount][];
            bool isEmpty = true;


            double resourceCost = 0;
            double totalDistanceCost = 0;
            double totalMinWorkCost = 0;
            double totalMaxWorkCost = 0;
            double totalLateCost = 0;
            double totalMaxJobCost = 0;
            double totalMinJobCost = 0;

            // Stays true only if no resource has at least one job; it decides whether route rows
            // and their header are drawn at all.
            bool empty = true;

            bool[] isPlanned = new bool[uiSolution.IndexedResources.Length];
            for (int k = 0; k < uiSolution.IndexedResources.Length; k++)
            {
                UIResource uir = uiSolution.IndexedResources[k];
                RouteMetrics rm = sol.GetRouteMetrics(uir.Resource);
                // A resource's use cost counts only when it has jobs, while the distance and time
                // costs are summed over every resource.
                if (rm.JobsCount > 0)
                {
                    empty = false;
                    isPlanned[k] = true;
                    resourceCost += uir.Resource.UseCost;
                }
                totalDistanceCost += rm.DistanceCost;
                totalMinWorkCost += rm.MinWorkTimeCost;
                totalMaxWorkCost += rm.MaxWorkTimeCost;
                totalLateCost += rm.LateTimeCost;
                totalMaxJobCost += rm.MaxJobTimeCost;
                totalMinJobCost += rm.MinJobTimeCost;

                // Weight totals above 100000 are shown as an infinity sign instead of a number.
                string weights = rm.JobWeightTotal > 100000 ? "∞" : MainWindow.FormatNum(rm.JobWeightTotal);

                // The first layout prints raw numbers, with times in minutes through FormatNum.
                // The second converts distance to one decimal and shows times as duration labels.
                if (isEmpty)
                {
                    // Row labels are 1-based, so the resource at index 0 is labelled "r1 : ".
                    rowGlyphData[k] =
                         new[]
                         {
                             new GlyphRunData("r" + (k+1).ToString() +  " : ", styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(MainWindow.FormatNum(rm.TotalDistance) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(" " + MainWindow.FormatNum(Util.TicksToMinutes(rm.WorkTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(" " + MainWindow.FormatNum(Util.TicksToMinutes(rm.DrivingTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(" " + MainWindow.FormatNum(Util.TicksToMinutes(rm.IdleTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(" " + MainWindow.FormatNum(Util.TicksToMinutes(rm.LateTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(" "   + weights, styles.GlyphTypeface, styles.FontSize),
                             new GlyphRunData(" " + rm.JobsCount + JobsLabel, styles.GlyphTypeface, styles.FontSize)
                         };
                }
                else
                {
                    rowGlyphData[k] =
                     new[]
                     {
                         new GlyphRunData("r" + (k+1).ToString() +  " : ", styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(mainWindow.ConvertDistance (rm.TotalDistance).ToString("0.0") + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(" " + Util.GetDurationLabel((int)Util.TicksToMinutes(rm.WorkTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(" " + Util.GetDurationLabel((int)Util.TicksToMinutes(rm.DrivingTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(" " + Util.GetDurationLabel((int)Util.TicksToMinutes(rm.IdleTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(" " + Util.GetDurationLabel((int)Util.TicksToMinutes(rm.LateTimeTotal)) + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(" " + weights + JobsLabel, styles.GlyphTypeface, styles.FontSize),
                         new GlyphRunData(" " + rm.JobsCount + JobsLabel, styles.GlyphTypeface, styles.FontSize)
                     };
                }

                // A column widens whenever a cell in it is wider than the current maximum; for
                // example, widths 18, 35 and 27 leave the column at 35.
                for (int kCol = 0; kCol < colCount; kCol++)
                {
                    if (rowGlyphData[k][kCol].Width > colWidths[kCol])
                    {
                        colWidths[kCol] = rowGlyphData[k][kCol].Width;
                    }
                }

                // Every cell gets the foreground brush here; the per-cell array keeps the drawing
                // loop able to color cells one by one.
                Brush[] brushes = new Brush[colCount];
                for (int kCol = 0; kCol < brushes.Length; kCol++)
                {
                    brushes[kCol] = styles.ForegroundBrush;
                }
                rowBrushes[k] = brushes;
            }

            // The route table's total width competes with the other tables for left, so the
            // separator lines and the panel width cover the route columns too.
            double totalWidthHead = 0;
            for (int kCol = 0; kCol < colCount; kCol++)
            {
                totalWidthHead += colWidths[kCol];
            }
            if (totalWidthHead > left)
            {
                left = totalWidthHead;
            }


             // Starting pen position: a 4 pixel left margin and the first text origin 12 pixels
             // from the top.
             double x = 4;
            double y = 12;


            DrawingVisual visual = new DrawingVisual();
            DrawingContext drawingContext = visual.RenderOpen();

            //background
            Rect rect = new Rect(new Size(this.Width, 1000));
            // A fixed 1000 pixel tall background fills the panel behind the tables.
            DrawingFunctions.DrawSnappedRectangle(
                drawingContext, styles.BackgroundBrush, null, rect);

            // matrix
            string[,] sumSummaryArr = {
                { "Number of jobs ", sol.Problem.Jobs.Length.ToString() },
                { "Jobs not assigned ", sm.UnassignedJobsCount.ToString() },
                {"Job parts not assigned ", sm.UnassignedJobPartsCount.ToString() },
                { "Window violations ", sm.WindowViolationCount.ToString() },
                { "Work time violations ", sm.MaxWorkTimeViolationsCount.ToString() },
                { "Drive time violations ", sm.MaxDrivingTimeViolationsCount.ToString() },
                { "Assignment violations ", sm.PairingConstraintViolationsCount.ToString() },
                { "Ordering violations ", sm.JobPartOrderingViolationCount.ToString() },
                { "Capacity violations ", sm.LoadCapacityViolationCount.ToString() },
                { "Non-assign violations ", sm.NonAssignmentViolationCount.ToString() },
                { "Pre-assign violations ", sm.FixedAssignmentViolationCount.ToString() }
            };

            // Every cell starts in the foreground color. Rows 3 to 10 of sumSummaryArr are the
            // violation rows, so the hard-coded row indices below must change if those rows are
            // reordered.
            Brush[,] brushesArr = new Brush[sumSummaryArr.GetLength(0), sumSummaryArr.GetLength(1)];
            for (int j = 0; j < sumSummaryArr.GetLength(0); j++)
            {
                for (int k = 0; k < sumSummaryArr.GetLength(1); k++)
                {
                    brushesArr[j, k] = styles.ForegroundBrush;
                }
            }

            // Each nonzero violation count colors only its value cell (column 1) in the violation
            // color; the label stays in the foreground color.
            if (sm.WindowViolationCount != 0)
            {
                brushesArr[3, 1] = styles.TblVioForeground;
            }
            if (sm.MaxWorkTimeViolationsCount != 0)
            {
                brushesArr[4, 1] = styles.TblVioForeground;
            }
            if (sm.MaxDrivingTimeViolationsCount != 0)
            {
                brushesArr[5, 1] = styles.TblVioForeground;
            }
            if (sm.PairingConstraintViolationsCount != 0)
            {
                brushesArr[6, 1] = styles.TblVioForeground;
            }
            if (sm.JobPartOrderingViolationCount != 0)
            {
                brushesArr[7, 1] = styles.TblVioForeground;
            }
            if (sm.LoadCapacityViolationCount != 0)
            {
                brushesArr[8, 1] = styles.TblVioForeground;
            }
            if (sm.NonAssignmentViolationCount != 0)
            {
                brushesArr[9, 1] = styles.TblVioForeground;
            }
            if (sm.FixedAssignmentViolationCount != 0)
            {
                brushesArr[10, 1] = styles.TblVioForeground;
            }
            // AddTable moves y below the table and widens left when this table is wider.
            AddTable(sumSummaryArr, x, ref y, ref left, styles, drawingContext, brushesArr);

            // The separator sits 6 pixels above the next table's start, spans the widest table,
            // and is followed by an 8 pixel gap.
            double lineY = y - 6;
            DrawingFunctions.DrawSnappedLine(drawingContext, this.mainWindow.Styles.TblHeaderBorderPen, new Point(x, lineY), new Point(left + x, lineY));
            y += 8;

            // Days, hours and minutes appear only when nonzero, and seconds always appear; 1 hour,
            // 0 minutes and 5 seconds gives "1 hours, 5 secs".
            StringBuilder sb= new StringBuilder();
            TimeSpan ts = LastSolveElapsedTime;
            if (ts.Days != 0)
                sb.Append(ts.Days.ToString() + " days, ");
            if (ts.Hours != 0)
                sb.Append(ts.Hours.ToString() + " hours, ");
            if (ts.Minutes != 0)
                sb.Append(ts.Minutes.ToString() + " minutes, ");
            sb.Append(ts.Seconds.ToString() + " secs");

            // An elapsed time of zero gives a rate of 0 instead of dividing by zero; 12000
            // evaluations over 4 seconds gives 3000, shown as "3,000".
            double ratePerSec = ts.TotalSeconds > 0 ? LastSolveTotalEvals / ts.TotalSeconds : 0;

            string[,] solveArr = {
                 { "Solve solutions ", LastSolveTotalEvals.ToString() },
                 { "Solve duration ", sb.ToString() },
                 { "Solve sols/sec ",  ratePerSec == 0 ? "0" : ratePerSec.ToString("#,#", CultureInfo.InvariantCulture) },
            };

            // A null brush array makes AddTable draw every cell in the foreground color.
            AddTable(solveArr, x, ref y, ref left, styles, drawingContext, null);

            lineY = y - 6;
            DrawingFunctions.DrawSnappedLine(drawingContext, this.mainWindow.Styles.TblHeaderBorderPen, new Point(x, lineY), new Point(left + x, lineY));
            y += 8;


            // Adds up the UnassignedWeight of every job the solution has not assigned, for the
            // unassigned row of the summary.
            Problem problem = sol.Problem;
            double totalWeightUnAssigned = 0;
            for (int kJob = 0; kJob < problem.Jobs.Length; kJob++)
            {
                Job job = problem.Jobs[kJob];
                if (!sol.IsJobAssigned(job))
                {
                    totalWeightUnAssigned += job.UnassignedWeight;
                }
            }

            // Four spaces pad the middle column so it stays apart from the right-aligned third
            // column.
            string div = "    ";
            string[,] routeSummaryArr;

            // The first layout has three columns: label, quantity and cost, with the last row
            // showing only the objective function value. The second shows resources used out of
            // total, converted distance and duty time.
            if (isEmpty)
            {
                routeSummaryArr = new string[,]{ 
                    { "Resources  ", sm.ResourceCount.ToString() + div, MainWindow.FormatNum(resourceCost)},
                    { "Distance  ", MainWindow.FormatNum(sm.TotalDistance) + div, MainWindow.FormatNum(totalDistanceCost)},
                    { "Max duty  ", MainWindow.FormatNum(Util.TicksToMinutes(sm.WorkTimeTotal)) + div, MainWindow.FormatNum(totalMaxWorkCost)},
                    { "Min duty  ", MainWindow.FormatNum(Util.TicksToMinutes(sm.WorkTimeTotal)) + div, MainWindow.FormatNum(totalMinWorkCost)},
                    { "Late  ", MainWindow.FormatNum(Util.TicksToMinutes(sm.LateTimeTotal)) + div, MainWindow.FormatNum(totalLateCost)},
                    { "Max job time  ", MainWindow.FormatNum(Util.TicksToMinutes(sm.JobTimeTotal)) + div, MainWindow.FormatNum(totalMaxJobCost)},
                    { "Min job time  ", MainWindow.FormatNum(Util.TicksToMinutes(sm.JobTimeTotal)) + div, MainWindow.FormatNum(totalMinJobCost)},
                    { "Jobs unassigned  ", sol.JobsNotAssignedCount.ToString() + div, MainWindow.FormatNum(totalWeightUnAssigned)},
                    { " ", "  ", MainWindow.FormatNum(sol.ObjectiveFunctionValue)}
                };
            }
            else
            {
                routeSummaryArr = new string[,]{
                    { "Resources  ", sm.ResourceCount.ToString() + "/" + problem.Resources.Length.ToString() + div, " " },
                    { "Distance (" + mainWindow.GetDistanceSymbol() + ")", mainWindow.ConvertDistance(sm.TotalDistance).ToString("#,##0") + div, " "   },
                    { "Duty time  ", Util.GetDurationLabel((int)Util.TicksToMinutes(sm.WorkTimeTotal)) + div, " " },
                };
            }
            AddTable(routeSummaryArr, x, ref y, ref left, styles, drawingContext, null);

            // Route rows start 12 pixels below the last table. routeTableTop records this position
            // for GetRow and HighlightRoute.
            y += 12;
            double y1 = y;
            routeTableTop = y;
            isSolEmpty = empty;

            // The header underline starts after the label column, so it spans only the numeric
            // columns.
            if (!isSolEmpty)
            {
                DrawingFunctions.DrawSnappedLine(drawingContext, this.mainWindow.Styles.TblHeaderBorderPen, new Point(x + colWidths[0], y), new Point(left + x, y));
            }

            // The context must be closed before the visual is added to the collection.
            drawingContext.Close();


            // On screen the summary visual is added; for export the three tables are written
            // tab-separated with dashed separators, followed by the last solve summary text.
            if (tw == null)
            {
                children.Add(visual);
            }
            else
            {
                WriteToFile(tw, sumSummaryArr);
                tw.WriteLine("---------------------------------------------------");
                WriteToFile(tw, solveArr);
                tw.WriteLine("---------------------------------------------------");
                WriteToFile(tw, routeSummaryArr);
                tw.WriteLine("");
                tw.WriteLine("");
                tw.WriteLine("---------------Last Solve Summary -----------------");
                tw.WriteLine(LastSolveSummary);
            }

            if (!empty)
            {
                // There are seven headers, one for each of columns 1 to 7; the label column has
                // none, so header k-1 belongs to column k.
                GlyphRunData[] glyphDataHeader =
                new[]
                {
                      new GlyphRunData("dis", styles.GlyphTypeface, styles.FontSize),
                      new GlyphRunData("dut", styles.GlyphTypeface, styles.FontSize),
                      new GlyphRunData("drv", styles.GlyphTypeface, styles.FontSize),
                      new GlyphRunData("idl", styles.GlyphTypeface, styles.FontSize),
                      new GlyphRunData("lte", styles.GlyphTypeface, styles.FontSize),
                      new GlyphRunData("val ", styles.GlyphTypeface, styles.FontSize),
                      new GlyphRunData("jobs", styles.GlyphTypeface, styles.FontSize),
                };

                // glyph objects of headers
                DrawingVisual visualHdr = new DrawingVisual();
                DrawingContext drawingContextHdr = visualHdr.RenderOpen();

                // Each header is centered in its column; a column from 30 to 70 with a 20 pixel
                // wide glyph run puts the header at 30 + 20 - 10 = 40.
                double x1 = x + colWidths[0];
                double x2 = x1;
                for (int k = 1; k < colCount; k++)
                {
                    GlyphRunData glyphData = glyphDataHeader[k - 1];
                    x2 += colWidths[k];
                    double xPos = x1 + ((x2 - x1) / 2) - glyphData.Width / 2;
                    // The header text sits 3 pixels above the underline drawn at y1.
                    Point point = new Point(xPos, y1 - 3);
                    GlyphRun gr = new GlyphRun(
                        glyphData.GlyphTypeface, 0, false, glyphData.FontSize,
                        MainWindow.PixelsPerDip, glyphData.GlyphIndexes,
                        point, glyphData.AdvanceWidths, null, null, null,
                        null, null, null);
                    DrawingFunctions.DrawSnappedGlyphRun(drawingContextHdr, styles.ForegroundBrush, gr, null);
                    x1 = x2;
                }
                drawingContextHdr.Close();

                // The header visual is built even during export, but it is attached only when
                // drawing to the screen.
                if (tw == null)
                {
                    children.Add(visualHdr);
                }

                // The row mapping is rebuilt on every Draw that has route rows, so it always
                // matches the rows just laid out.
                totalRowCount = 0;
                row2Route = new int[uiSolution.IndexedResources.Length];

                for (int k = 0; k < uiSolution.IndexedResources.Length; k++)
                {
                    UIResource uir = uiSolution.IndexedResources[k];
                    if (isPlanned[k])
                    {
                        GlyphRunData[] rowData = rowGlyphData[k];
                        Brush[] rowBrush = rowBrushes[k];

                        row2Route[totalRowCount++] = k; // track visible route rows

                        // Each row is its own visual with its own background, covering the band
                        // from y1 to y1 + rowHeight; row i therefore spans routeTableTop + i *
                        // rowHeight, which is what GetRow assumes.
                        DrawingVisual visualA = new DrawingVisual();
                        DrawingContext drawingContextA = visualA.RenderOpen();

                        DrawingFunctions.DrawSnappedRectangle(
                            drawingContextA, styles.BackgroundBrush, null,
                            new Rect(x - 2, y1, left + 4, rowHeight));

                        y1 += rowHeight;
                        double cellX = x;
                        x2 = x;
                        // The text origin is centered vertically in the band; with 12 pixel tall
                        // text, it lands 2 pixels above the row's bottom edge.
                        double rowYA = y1 - (rowHeight - rowData[0].Height) / 2;

                        for (int kCol = 0; kCol < colCount; kCol++)
                        {
                            GlyphRunData glyphData = rowData[kCol];
                            Brush brush = rowBrush[kCol];

                            x2 += colWidths[kCol];
                            Point point;
                            // The label cell is left-aligned at its column start, and every other
                            // cell is right-aligned to its column's right edge at x2.
                            if (kCol == 0)
                            {
                                point = new Point(cellX, rowYA);
                            }
                            else
                            {
                                point = new Point(x2 - glyphData.Width, rowYA);
                            }
                            GlyphRun gr = new GlyphRun(
                                glyphData.GlyphTypeface, 0, false, glyphData.FontSize,
                                MainWindow.PixelsPerDip, glyphData.GlyphIndexes,
                                point, glyphData.AdvanceWidths, null, null, null,
                                null, null, null);
                            DrawingFunctions.DrawSnappedGlyphRun(drawingContextA, brush, gr, null);
                            cellX = x2;
                        }
                        drawingContextA.Close();

                        if (tw == null)
                        {
                            children.Add(visualA);
                        }
                    }
                }
            }

            if (tw == null)
            {
                // The panel width follows the widest table plus the splitter width and a 4 pixel
                // margin, and the highlight overlay later uses this width.
                this.Width = left + mainWindow.leftTopVertSplitter.SplitterWidth + 4;
                // add extra row to ensure MouseLeave fires when cursor exits through the bottom
                Height = y1 + rowHeight;
            }
        }

        /// <summary>
        /// Writes one line per row, with cells separated by tabs and no tab after the last cell.
        /// </summary>
        private void WriteToFile(TextWriter tw, string[,] arr)
        {
            int rows = arr.GetLength(0);
            int columns = arr.GetLength(1);
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    tw.Write(arr[r, c]);
                    if (c < columns - 1)
                    {
                        tw.Write("\t");
                    }
                }
                tw.WriteLine();
            }
        }

        /// <summary>
        /// Works in two passes: it first builds and measures every cell to find each column's
        /// widest entry, then draws. The first column is left-aligned and the others are
        /// right-aligned to their column's right edge. Each row moves yOffsetPos down by the height
        /// of its first cell, and maxWidth is raised when the summed column widths exceed it. Both
        /// ref parameters carry layout state between successive tables.
        /// </summary>
        private void AddTable(string[,] arr, double xPos, ref double yOffsetPos, 
            ref double maxWidth, Styles TableStyles, DrawingContext drawingContext, Brush[,] brushes)
        {
            int rows = arr.GetLength(0);
            int columns = arr.GetLength(1);
            double[] colWidths = new double[columns];
            GlyphRunData[,] arrData = new GlyphRunData[rows, columns];
            // create and measure, and measure col widths
            for (int irow = 0; irow < rows; irow++)
            {
                for (int kcol = 0; kcol < columns; kcol++)
                {
                    arrData[irow, kcol] = new GlyphRunData(arr[irow, kcol],
                        TableStyles.GlyphTypeface, TableStyles.FontSize);
                    if (arrData[irow,kcol].Width > colWidths[kcol])
                    {
                        colWidths[kcol] = arrData[irow, kcol].Width;
                    }
                }
            }

            double totalWidthHead = 0;
            for (int kcol = 0; kcol < columns; kcol++)
            {
                totalWidthHead += colWidths[kcol];
            }
            if (totalWidthHead > maxWidth)
            {
                maxWidth = totalWidthHead;
            }

            // draw 
            for (int irow = 0; irow < rows; irow++)
            {
                double start,position;
                start = position = xPos;
                for (int kcol = 0; kcol < columns; kcol++)
                {
                    GlyphRunData glyphData = arrData[irow, kcol];
                    position += colWidths[kcol];
                    Point point;
                    if (kcol == 0)
                    {
                        point = new Point(start, yOffsetPos);
                    }
                    else
                    {
                        point = new Point(position - glyphData.Width, yOffsetPos);
                    }
                    GlyphRun gr = new GlyphRun(
                        glyphData.GlyphTypeface, 0, false, glyphData.FontSize,
                        MainWindow.PixelsPerDip, glyphData.GlyphIndexes, 
                        point, glyphData.AdvanceWidths, null, null, null, 
                        null, null, null);

                    // Without a brush array every cell uses the foreground brush; with one, each
                    // cell takes the brush at its own row and column.
                    Brush brush = (brushes == null) ? TableStyles.ForegroundBrush : brushes[irow, kcol];

                    DrawingFunctions.DrawSnappedGlyphRun(drawingContext, brush, gr, null);
                    start = position;
                }
                yOffsetPos += arrData[irow, 0].Height;
            }
        }

        /// <summary>
        /// WPF walks these two members to render the visuals in children; index order is drawing
        /// order.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return children.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// Draw must run before the overlay is created, because the overlay uses the Width set by
        /// Draw and has to be the last child so it draws on top.
        /// </summary>
        internal void Redraw()
        {
            children.Clear();
            Draw(null);
            CreateHighlightOverlay();
        }

        // InfoPanel mouse handling
        private void Element_MouseMove(object sender, MouseEventArgs e)
        {
            // Position relative to the panel, in the same coordinates Draw used for routeTableTop.
            Point pt = e.GetPosition((IInputElement)sender);
            int row = GetRow(pt.Y);
            if (row < 0)
            {
                DehighlightRoute();
                return;
            }
            HighlightRoute(row);
        }

        /// <summary>
        /// Returns -1 before any route rows exist, above the route table, or below the last row.
        /// With routeTableTop 200 and y 237, (37 / 16) truncates to row 2.
        /// </summary>
        private int GetRow(double y)
        {
            if (row2Route == null) return -1;
            if (y < routeTableTop) return -1;
            int row = (int)((y - routeTableTop) / rowHeight);
            if (row >= totalRowCount) return -1;
            return row;
        }

        /// <summary>
        /// The overlay is hidden by setting its opacity to 0, not by removing it, so it can be
        /// shown again by moving its transform.
        /// </summary>
        private void DehighlightRoute()
        {
            if (lastHighlightRow < 0) return;
            if (highlightOverlay != null && highlightOverlay.Opacity > 0)
            {
                highlightOverlay.Opacity = 0;
            }
            lastHighlightRow = -1;
            mainWindow.mapContainer.DehighlightRoute();
        }

        private void HighlightRoute(int row)
        {
            // Returning when the row is unchanged means the map is notified only when the pointer
            // crosses into a different row.
            if (isSolEmpty || lastHighlightRow == row) return;
            lastHighlightRow = row;

            // move overlay to the row
            double yPos = routeTableTop + row * rowHeight;
            highlightTranslate.Y = yPos;

            if (highlightOverlay != null)
            {
                highlightOverlay.Opacity = 1;
            }

            // row2Route turns the visible row into the resource index the map container expects.
            mainWindow.mapContainer.HighlightRoute( row2Route[row]);
        }

        /// <summary>
        /// Rebuilds the overlay at the current panel width: an 18 pixel tall band with border lines
        /// at its top and bottom edges. It keeps the previous opacity, so a highlight that was
        /// showing before Redraw stays visible.
        /// </summary>
        private void CreateHighlightOverlay()
        {
            double opacity = 0;

            if (highlightOverlay != null)
            {
                opacity = highlightOverlay.Opacity;
                // The old visual gives up the shared transform before the new overlay takes it.
                highlightOverlay.Transform = null;
            }

            Styles styles = mainWindow.Styles;
            double w = this.Width;
            double h = rowHeight + 2;

            highlightOverlay = new DrawingVisual();
            DrawingContext dc = highlightOverlay.RenderOpen();
            DrawingFunctions.DrawSnappedRectangle(dc, styles.HighlightBrush, null, new Rect(0, 0, w, h));
            DrawingFunctions.DrawSnappedLine(dc, styles.HighlightBorderPen, new Point(0, 0), new Point(w, 0));
            DrawingFunctions.DrawSnappedLine(dc, styles.HighlightBorderPen, new Point(0, h), new Point(w, h));
            highlightOverlay.Opacity = opacity;
            dc.Close();
            highlightOverlay.Transform = highlightTranslate;
            // Added after every row visual, so the overlay always draws above the rows.
            children.Add(highlightOverlay);
        }
    }
}
