/*
 * Draws a table of the jobs the current solution leaves unassigned, one row per job and one
 * circular glyph per job part, and lets the user inspect or assign them. Redraw clears both visual
 * layers and rebuilds everything from mainWindow.UISolution, then sizes the element to the table.
 * ViewportChanged stores the visible size and redraws, so the background can fill at least the
 * viewport. Mouse moves hit-test the glyphs to show a job-info popup through mainWindow.mapFooter,
 * and a right click on a glyph opens a menu with one AssignMenuItem per resource. The mouse
 * handlers and GetRow read rowToJob and tableTop, which only hold meaningful values after Draw has
 * run.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VRSolver;
using VRSolverDesktop.Maps;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;

namespace VRSolverDesktop
{
    class JobsPanel : FrameworkElement
    {
        /// <summary>
        /// Two layers of child visuals. GetVisualChild returns every layer-0 visual before any
        /// layer-1 visual, so layer 1 renders on top whatever the order of insertion.
        /// </summary>
        VisualCollection childrenZ_0;
        VisualCollection childrenZ_1;

        MainWindow mainWindow;
        /// <summary>
        /// Layout sizes: a 44-high row holds a 28-high glyph centred vertically, leaving (44 - 28)
        /// / 2 = 8 above it; a 40-wide part column centres the 28-wide glyph, leaving 6 on each
        /// side.
        /// </summary>
        double rowHeight = 44.0;
        double nodeHeight = 28.0;
        double columnWidth = 40.0;
        double nodeWidth = 28.0;
        bool showLines = true;
        /// <summary>
        /// Y of the first row's top edge. Draw sets it, and GetRow measures rows from it.
        /// </summary>
        double tableTop;
        /// <summary>
        /// Maps a table row to an index into solution.Problem.Jobs, with the unassigned jobs in
        /// problem order. It is null until the first Draw, and GetRow returns -1 while it is.
        /// </summary>
        int[] rowToJob;

        TranslateTransform highlightTranslate;
        /// <summary>
        /// Size of the table content as computed by Draw; the element's Width and Height are set to
        /// these values.
        /// </summary>
        internal double TableHeight;
        internal double TableWidth;

        /// <summary>
        /// Visible area reported by ViewportChanged. The background is drawn to the larger of this
        /// and the table size.
        /// </summary>
        internal double ViewportWidth;
        internal double ViewportHeight;

        internal JobsPanel(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // Both collections are parented to this element and exposed through
            // VisualChildrenCount and GetVisualChild.
            childrenZ_0 = new VisualCollection(this);
            childrenZ_1 = new VisualCollection(this);
            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Top;

            MouseMove += Panel_MouseMove;
            MouseDown += Panel_MouseDown;

            highlightTranslate = new TranslateTransform();
        }

        /// <summary>
        /// Only a right click acts. On a glyph it builds an "Assign" submenu with one
        /// AssignMenuItem per indexed resource; each item runs FindBestInsertion in its
        /// constructor, so opening the menu costs one insertion search per resource. Anywhere else
        /// it defers to mainWindow.ShowContextMenu.
        /// </summary>
        void Panel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition((UIElement)sender);
            bool onGlyph = false;

            HitTestResult res = VisualTreeHelper.HitTest(this, pos);
            // The exact type test matches JobPartVisual hits only; a drop-shadow visual is a plain
            // DrawingVisual and does not count. A null hit result falls through as "not on a
            // glyph".
            if (res?.VisualHit?.GetType() == typeof(JobPartVisual))
            {
                var jpv = (JobPartVisual)res.VisualHit;
                onGlyph = true;
                lastClickedVisual = jpv;
            }

            if (e.RightButton == MouseButtonState.Pressed)
            {
                if (onGlyph)
                {
                    ContextMenu menu = new ContextMenu();
                    MenuItem assignResource = new MenuItem();
                    assignResource.Header = "Assign Job to Resource...";
                    for (int i = 0; i < mainWindow.UISolution.IndexedResources.Length; i++)
                    {
                        var ires = mainWindow.UISolution.IndexedResources[i];
                        var item = new AssignMenuItem(lastClickedVisual.Node.Job, ires, mainWindow);
                        assignResource.Items.Add(item);
                    }
                    menu.Items.Add(assignResource);
                    menu.IsOpen = true;
                    // Hides the hover popup so it does not stay on screen under the menu.
                    HideJobsPopup();
                }
                else
                    mainWindow.ShowContextMenu();
            }
        }

        /// <summary>
        /// Hovering a glyph shows its job popup, and hovering any other hit visual, such as the
        /// background, hides it. When the hit test returns null, nothing changes.
        /// </summary>
        void Panel_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition((UIElement)sender);
            HitTestResult res = VisualTreeHelper.HitTest(this, pos);
            if (res != null)
            {
                if (res.VisualHit.GetType() == typeof(JobPartVisual))
                {
                    var nv = (JobPartVisual)res.VisualHit;
                    ShowRouteNodePopup(nv.Node, nv.rowTop);

                }
                else
                    HideJobsPopup();
            }
        }

        /// <summary>
        /// Part whose popup is currently shown. ShowRouteNodePopup returns early while the pointer
        /// stays on the same part, and HideJobsPopup resets this to null so the next hover rebuilds
        /// the popup.
        /// </summary>
        JobPart lastPopupShiftTested;
        JobPartVisual lastClickedVisual;
   
        /// <summary>
        /// Builds the popup from two visuals that share one transform: a background visual with a
        /// drop-shadowed filled rounded rectangle, and a middle visual with the text plus a border
        /// around the same rectangle. The box is the text size plus a margin of 3 on each side; for
        /// example, text of 200 x 48 gives a 206 x 54 box.
        /// </summary>
        void ShowRouteNodePopup(IndexedJobPart ijobpart, double rowTop)
        {
            JobPart jobPart = ijobpart.JobPart;
            if (lastPopupShiftTested != null && lastPopupShiftTested == jobPart)
                return;

            HideJobsPopup();
            lastPopupShiftTested = jobPart;

            Styles styles = mainWindow.Styles;

            const double margin = 3.0;

            string infoText = GetJobInfo(ijobpart.Job);

            // Tracks the widest text line; with a single FormattedText it ends up equal to
            // ft.Width.
            double textWidth = 0.0;

            var ft = new FormattedText(infoText, styles.Culture, FlowDirection.LeftToRight, styles.Typeface, styles.CoverPopupFontSize, styles.PopUpForeground, MainWindow.PixelsPerDip);

            double w = ft.Width;
            if (w > textWidth)
                textWidth = w;

            double boxHeight = margin;

            DrawingVisual middle = new DrawingVisual();
            DrawingContext middlecontext = middle.RenderOpen();
            middlecontext.DrawText(ft, new Point(margin, boxHeight));
            boxHeight += ft.Height;

            boxHeight += margin;

            double boxWidth = textWidth + margin + margin;

            DrawingVisual background = new DrawingVisual();
            DrawingContext backgroundContext = background.RenderOpen();

            Rect rect = new System.Windows.Rect(0.0, 0.0, boxWidth, boxHeight);
            var rad = new CornerRadius(5.0, 5.0, 5.0, 5.0);
            DrawingFunctions.SetDropshadowEffect(background, Colors.Black, 3, 0.5);
            DrawingFunctions.DrawRoundedRectangle(backgroundContext, styles.PopupBackgroundBrush, null, rect, rad);
            backgroundContext.Close();

            // The border is drawn on the middle layer after its text, so it sits above the
            // background fill.
            DrawingFunctions.DrawRoundedRectangle(middlecontext, null, styles.TblBorderPen, rect, rad);
            middlecontext.Close();

            var translate = new TranslateTransform();

            // Aligns the box's right edge with x = 2 + two column widths + the map element's
            // width. It is placed just above the bottom of the hovered row, and subtracting the
            // scroll offset turns table coordinates into view coordinates; for example, rowTop 100
            // with offset 30 gives Y = 100 + 44 - 2 - 30 = 112.
            translate.X = 2.0 + columnWidth + columnWidth + mainWindow.mapContainer.MainElement.Width - boxWidth;
            translate.Y = rowTop + rowHeight - 2.0 - mainWindow.jobsPanelScrollViewer.VerticalOffset;

            background.Transform = translate;
            middle.Transform = translate;

            var ppv = new PopupVisual(middle, background);

            mainWindow.mapFooter.ShowJobPopup(ppv);
        }

        /// <summary>
        /// Returns one header line with the job ID and its unassigned weight, then one line per
        /// part, prefixed by the part index and filled by Util.GetJobPartInfo.
        /// </summary>
        internal static string GetJobInfo(Job job)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Job: " + job.ID + " Weight " + job.UnassignedWeight.ToString());

            for (int i = 0; i < job.Parts.Length; i++)
            {
                var part = job.Parts[i];
                sb.Append("Part [" + i.ToString() + "]: " + Util.GetJobPartInfo(part, i));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private void HideJobsPopup()
        {
            lastPopupShiftTested = null;
            mainWindow.mapFooter.HideJobsPopup();
        }

        /// <summary>
        /// Only appends visuals, so callers clear both layers first, as Redraw does. It collects
        /// the unassigned jobs, draws the background, title and row lines into one visual, and then
        /// adds one glyph per job part.
        /// </summary>
        void Draw()
        {
            var solution = mainWindow.UISolution.Solution;
            var styles = mainWindow.Styles;

            DrawingVisual background = new DrawingVisual();
            DrawingContext gb = background.RenderOpen();

            int maxParts = 0;
            int unassignedCount = solution.JobsNotAssignedCount;
            // The loop writes one slot per job for which IsJobAssigned is false, so it relies on
            // JobsNotAssignedCount matching that number.
            rowToJob = new int[unassignedCount];

            if (solution.JobsNotAssignedCount > 0)
            {

                int row = 0;
                for (int i = 0; i < solution.Problem.Jobs.Length; i++)
                {
                    var job = solution.Problem.Jobs[i];
                    if (!solution.IsJobAssigned(job))
                    {
                        rowToJob[row++] = i;
                        // The job with the most parts sets the number of columns and therefore the
                        // table width.
                        if (job.Parts.Length > maxParts)
                            maxParts = job.Parts.Length;
                    }
                }
            }

            const double innerMargin = 2.0;
            const double toptextMargin = 2.0;

            GlyphRunData gr = new GlyphRunData("Jobs not assigned", styles.GlyphTypeface, styles.FontSize);
            double toptextWidth = gr.Width;
            double headerHeight = gr.Height;

            const double leftMargin = 8.0;
            const double lineMargin = 6.0;
            tableTop = toptextMargin + headerHeight + leftMargin;  // Table is pushed below the header glyphrun
            // For example, maxParts 3 gives a column span of 40*3 + 2 + 2 = 124, and the title
            // width plus margins wins if it is larger. Height: with tableTop 30 and 5 rows, 30 + 2
            // + 5*44 = 252.
            TableWidth = Math.Max(lineMargin + toptextWidth + innerMargin, columnWidth * maxParts + innerMargin + innerMargin);
            TableHeight = tableTop + innerMargin + unassignedCount * rowHeight;

            double width = Math.Max(ViewportWidth, TableWidth);
            double height = Math.Max(ViewportHeight, TableHeight);
            DrawingFunctions.DrawSnappedRectangle(gb, styles.BackgroundBrush, null, new Rect(new Size(width, height))); // Background, leave outside border for viewport panning

            // The glyph run origin is its baseline, so the title's baseline sits at toptextMargin
            // + headerHeight.
            GlyphRun grun = new GlyphRun(gr.GlyphTypeface, 0, false, gr.FontSize, MainWindow.PixelsPerDip, gr.GlyphIndexes, new Point(lineMargin + innerMargin, toptextMargin + headerHeight), gr.AdvanceWidths, null, null, null, null, null, null);
            DrawingFunctions.DrawSnappedGlyphRun(gb, styles.PopUpForeground, grun, null);

            if (unassignedCount > 0)
            {
                if (showLines)
                {
                    const double xLeft = 0.0;

                    double rowTop = tableTop;

                    // Draws one line at the top of each row, then a closing line below the last
                    // row. The lines span the full drawn width, not just the columns.
                    for (int row = 0; row < rowToJob.Length; row++)
                    {
                        DrawingFunctions.DrawSnappedLine(gb, styles.ColumnPen, new Point(xLeft, rowTop), new Point(xLeft + width, rowTop));
                        rowTop += rowHeight;
                    }

                    DrawingFunctions.DrawSnappedLine(gb, styles.ColumnPen, new Point(xLeft, rowTop), new Point(xLeft + width, rowTop));
                }
            }
            gb.Close();

            // The background goes into layer 0 first, so it is the earliest child and renders
            // beneath every glyph.
            AddVisual(background);

            if (unassignedCount > 0)
            {
                double rowtop = tableTop;
                for (int row = 0; row < rowToJob.Length; row++)
                {
                    int jobIndex = rowToJob[row];
                    var job = solution.Problem.Jobs[jobIndex];
                    double yPos = rowtop + (rowHeight - nodeHeight) / 2.0;
                    for (int i = 0; i < job.Parts.Length; i++)
                    {
                        // Part i is placed at x = 2 + 40i + 6; for example, part 2 is at x = 88.
                        double xPos = innerMargin + i * columnWidth + (columnWidth - nodeWidth) / 2.0;
                        var node = new IndexedJobPart(job, i);
                        // zIndex 0 puts the glyphs in layer 0 after the background.
                        var visual = CreateJobPartVisual(node, row, true, 0, xPos, yPos, rowtop, jobIndex);
                        AddShiftVisual(visual);
                    }
                    rowtop += rowHeight;
                }
            }

            // Sized to the table rather than to the viewport, so an enclosing scroll viewer
            // scrolls over the table content.
            this.Width = TableWidth;
            this.Height = TableHeight;
        }

        /// <summary>
        /// Draws a circle of diameter nodeWidth (radiusY copies radiusX, so nodeHeight does not
        /// affect the shape), filled with the job's brush from JobBrushes. A white two-character ID
        /// is centred on it. The shadow is a separate visual, so its effect stays off the glyph
        /// itself.
        /// </summary>
        JobPartVisual CreateJobPartVisual(IndexedJobPart iJobPart, int rowIndex, bool includeDropShadow, int zIndex, double xPos, double yPos, double rowTop, int Jobindex)
        {
            Styles styles = mainWindow.Styles;

            var visual = new JobPartVisual(iJobPart, rowIndex, zIndex, rowTop);

            DrawingContext context = visual.RenderOpen();
            Rect rect = new Rect(xPos, yPos, nodeWidth, nodeHeight);

            // Use ellipse to make the size less noticeable.
            double radiusX = nodeWidth / 2.0, radiusY = radiusX;

            var brush = mainWindow.UISolution.JobBrushes[Jobindex];
            Point center = new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);

            context.DrawEllipse(brush, styles.NodeStrokePen, center, radiusX, radiusY);

            var ft = new FormattedText(Util.GetTwoCharacterID(MainWindow.GetReportID(iJobPart.JobPart)), styles.Culture, FlowDirection.LeftToRight, styles.NodeTypeface, 12.0, Brushes.White, MainWindow.PixelsPerDip);
            Point textStart = new Point(rect.Left + (rect.Width - ft.Width) / 2.0, rect.Top + rect.Height / 2 - ft.Height / 2);
            context.DrawText(ft, textStart);
            context.Close();

            if (includeDropShadow)
            {
                DrawingVisual dropShadow = new DrawingVisual();
                DrawingContext context2 = dropShadow.RenderOpen();
                DrawingFunctions.SetDropshadowEffect(dropShadow, Colors.Black, 4, 0.4);
                // The shadow is a black circle with a radius 1 smaller, on the same centre and
                // blurred by the effect, so only a soft rim shows around the glyph.
                context2.DrawEllipse(Brushes.Black, null, center, radiusX - 1, radiusY - 1);
                context2.Close();
                visual.DropShadow = dropShadow;
            }
            return visual;
        }

        /// <summary>
        /// Adds the shadow before the glyph in the same layer, so the shadow renders underneath.
        /// </summary>
        void AddShiftVisual(JobPartVisual visual)
        {
            if (visual.DropShadow != null)
                AddVisual(visual.DropShadow, visual.zIndex);
            AddVisual(visual, visual.zIndex);
        }

        void AddVisual(Visual visual)
        {
            AddVisual(visual, 0);
        }
        /// <summary>
        /// Any nonzero zIndex goes to layer 1.
        /// </summary>
        void AddVisual(Visual visual, int zIndex)
        {
            if (zIndex == 0)
                childrenZ_0.Add(visual);
            else
                childrenZ_1.Add(visual);
        }

        void RemoveVisual(Visual visual)
        {
            RemoveVisual(visual, 0);
        }
        /// <summary>
        /// Callers must pass the same zIndex that was used when adding, or the visual is looked up
        /// in the wrong layer.
        /// </summary>
        void RemoveVisual(Visual visual, int zIndex)
        {
            if (zIndex == 0)
                childrenZ_0.Remove(visual);
            else
                childrenZ_1.Remove(visual);
        }

        /// <summary>
        /// Clearing first is required because Draw only appends; otherwise glyphs would pile up on
        /// each redraw.
        /// </summary>
        internal void Redraw()
        {
            childrenZ_0.Clear();
            childrenZ_1.Clear();
            Draw();
        }


        /// <summary>
        /// Maps a y in table coordinates to a row, or -1 above the table, past the last row, or
        /// before any Draw. For example, with tableTop 30, y = 120 gives (120 - 30) / 44 = 2.04, so
        /// row 2.
        /// </summary>
        int GetRow(double y)
        {
            if (rowToJob == null)
                return -1;
            if (y < tableTop)
                return -1;
            int row = (int)((y - tableTop) / rowHeight);
            if (row >= rowToJob.Length)
                return -1;
            return row;
        }

        protected override int VisualChildrenCount
        {
            get { return childrenZ_0.Count + childrenZ_1.Count; }
        }

        /// <summary>
        /// Indices below the layer-0 count come from layer 0, and the rest are offset into layer 1.
        /// </summary>
        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            if (index < childrenZ_0.Count)
                return childrenZ_0[index];
            return childrenZ_1[index - childrenZ_0.Count];
        }

        /// <summary>
        /// A full redraw is needed because the background size depends on the viewport.
        /// </summary>
        internal void ViewportChanged(double width, double height)
        {
            ViewportWidth = width;
            ViewportHeight = height;
            Redraw();
        }
    }
}
