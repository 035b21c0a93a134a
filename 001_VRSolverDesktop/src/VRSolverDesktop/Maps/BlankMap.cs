/*
 * Draws a routing solution on a plain scaled canvas and lets the user pan it by dragging and hover
 * jobs to see their details. Job locations appear as crosses, each resource gets start and end
 * markers, and each route is drawn as a line through its stops. Locations map to pixels through
 * sc, with Lat as x and Long as y. CreateSolutionBrushes builds the per-job and per-route pens
 * that Redraw reads by index, so it has to run for the current solution before Redraw.
 * HighlightRoute and DehighlightRoute then change those route pens in place.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using VRSolver;

namespace VRSolverDesktop.Maps;

/// <summary>
/// Hosts the map drawing as raw visuals rather than as child elements. It reports its children to
/// WPF through VisualChildrenCount and GetVisualChild, and sizes itself by hand because the scale
/// in RenderTransform does not affect layout.
/// </summary>
internal class BlankMap : FrameworkElement
{

    /// <summary>
    /// The only transform in the render group. UpdateContentSize multiplies the unscaled map size
    /// by it, so the scroll extents follow the zoom level.
    /// </summary>
    internal ScaleTransform Scale { get; private set; }
    /// <summary>
    /// GetVisualChild lists these visuals before those in childrenZ_1, so they render underneath.
    /// </summary>
    protected VisualCollection childrenZ_0;
    protected VisualCollection childrenZ_1;
    /// <summary>
    /// Seeded with 1, so each run of the program produces the same sequence of pen colours. The
    /// sequence carries on across calls to CreateSolutionBrushes.
    /// </summary>
    protected Random rand = new Random(1);

    /// <summary>
    /// The hover label that is currently shown, or null when no label is shown.
    /// </summary>
    MapVisual? locLabelVisual;
    /// <summary>
    /// Unscaled map size in sc units. It stays at 100 until NewSolutionLoaded computes the real
    /// size.
    /// </summary>
    double solutionWidth = 100;
    double solutionHeight = 100;
    /// <summary>
    /// Screen-pixel anchor for drag offsets. lastClickPt holds the same click in element
    /// coordinates and is used for the drag threshold test.
    /// </summary>
    private Point lastClickScreenPos;
    private Point lastClickPt;
    private bool dragging;
    /// <summary>
    /// Scroll offsets captured when a drag starts. DoDrag adds the pointer movement to these.
    /// </summary>
    private Point originalScrollOffset;
    Pen[]? jobPens;
    Pen[]? routePens;
    /// <summary>
    /// Index into routePens, or -1 when no route is highlighted.
    /// </summary>
    private int highlightedRoute = -1;

    private BlankMapContainer mapContainer;
    private MainWindow mainWindow => mapContainer.mainWindow;

    internal BlankMap(BlankMapContainer mapContainer)
    {
        this.mapContainer = mapContainer;

        TransformGroup transformGroup = new TransformGroup();
        Scale = new ScaleTransform();

        transformGroup.Children.Add(Scale);
        RenderTransform = transformGroup;

        childrenZ_0 = new VisualCollection(this);
        childrenZ_1 = new VisualCollection(this);

        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        MouseMove += Element_MouseMove;
        MouseUp += Element_MouseUp;

        // Both of these calls return early when no solution is loaded yet.
        CreateSolutionBrushes();
        Redraw();
    }

    /// <summary>
    /// Called from the container's PreviewMouseDown, so it sees every press before the scroll
    /// viewer does. It records the click both for the drag threshold and as the pan anchor.
    /// </summary>
    internal void MouseClick(MouseButtonEventArgs e)
    {
        Point pt = e.GetPosition(this);
        lastClickPt = pt;
        lastClickScreenPos = PointToScreen(lastClickPt);

        if (e.RightButton == MouseButtonState.Pressed)
        {
            mainWindow.ShowContextMenu();
        }
    }
    private void Element_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (dragging)
        {
            EndDrag();
            return;
        }
    }
    private void EndDrag()
    {
        if (Cursor != Cursors.Arrow)
        {
            Cursor = Cursors.Arrow;
        }
        dragging = false;
        ReleaseMouseCapture();
    }
    /// <summary>
    /// Capturing the mouse keeps move and up events arriving while the pointer is outside the
    /// element, so a drag always ends in Element_MouseUp.
    /// </summary>
    private void StartDrag(Point pt)
    {
        if (Cursor != Cursors.ScrollAll)
        {
            Cursor = Cursors.ScrollAll;
        }
        dragging = true;
        CaptureMouse();
        DoDrag();
    }
    /// <summary>
    /// Works in screen coordinates because element coordinates shift as the content scrolls under
    /// the pointer. For example, a click at screen x 500 with the pointer now at 450 gives xOffset
    /// 50, so the view scrolls 50 pixels further right and the content follows the pointer.
    /// </summary>
    private void DoDrag()
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        Point currentPosition = Mouse.GetPosition(this);
        Point currentScreenPos = this.PointToScreen(currentPosition);
        double xOffset = lastClickScreenPos.X - currentScreenPos.X;
        double yOffset = lastClickScreenPos.Y - currentScreenPos.Y;
        mapContainer.mapScrollViewer.ScrollToHorizontalOffset(originalScrollOffset.X + xOffset);
        mapContainer.mapScrollViewer.ScrollToVerticalOffset(originalScrollOffset.Y + yOffset);
    }

    /// <summary>
    /// Event handler for mouse move.
    /// </summary>
    private void Element_MouseMove(object sender, MouseEventArgs e)
    {
        Point mouseLoc = e.GetPosition((UIElement)sender);
        if (dragging)
        {
            DoDrag();
            return;
        }
        else if (e.LeftButton == MouseButtonState.Pressed)
        {
            double xdiff = mouseLoc.X - lastClickPt.X;
            double ydiff = mouseLoc.Y - lastClickPt.Y;
            // A drag starts only once the pointer has moved past the system minimum drag distance
            // on either axis from the press point. A plain click therefore never pans.
            if (Math.Abs(xdiff) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(ydiff) > SystemParameters.MinimumVerticalDragDistance)
            {
                // These offsets must be stored before StartDrag, because StartDrag immediately
                // calls DoDrag, which adds the pointer offset to them.
                originalScrollOffset = new Point(mapContainer.mapScrollViewer.HorizontalOffset,
                    mapContainer.mapScrollViewer.VerticalOffset);
                StartDrag(mouseLoc);
                return;
            }
        }

        HitTestResult? hitObject;
        hitObject = VisualTreeHelper.HitTest(this, mouseLoc);
        if (hitObject != null)
        {
            Type hitType = hitObject.VisualHit.GetType();
            if (hitType == typeof(JobVisual))
            {
                JobVisual hitJobVisual = (JobVisual)hitObject.VisualHit;
                ShowLocLabel(hitJobVisual);
                return;
            }
            else if (hitType != typeof(MapVisual))
            {
                RemoveLocLabel();
            }
        }
    }


    private void RemoveLocLabel()
    {
        if (locLabelVisual != null)
        {
            RemoveLabelVisual(locLabelVisual);
            locLabelVisual = null;
        }
    }
    /// <summary>
    /// Builds a label only when none exists, so moving straight from one job to another leaves the
    /// first job's label in place.
    /// </summary>
    private void ShowLocLabel(JobVisual jv)
    {
        if (locLabelVisual == null)
        {
            locLabelVisual = new MapVisual(0);
            DrawingContext drawingContext = locLabelVisual.RenderOpen();
            Job job = jv.job;
            for (int i = 0; i < job.Parts.Length; i++)
            {
                JobPart jobPart = job.Parts[i];
                AddLabel(drawingContext, jobPart, true, i);
            }
            drawingContext.Close();
            AddLabelVisual(locLabelVisual);
        }
    }
    /// <summary>
    /// Draws a 16 by 16 square around the location, with a text line centred on it. The text reads
    /// as id, open-close time, then in brackets the duration, the load change and the part index.
    /// </summary>
    private void AddLabel(DrawingContext drawingContext, JobPart jobPart, bool above, int PartIndex)
    {
        double x = sc(jobPart.Loc.Lat);
        double y = sc(jobPart.Loc.Long);
        Styles styles = mainWindow.Styles;
        DrawingFunctions.DrawSnappedRectangle(drawingContext, null, styles.HighlightPointPen,
            new Rect(x - 8, y - 8, 16, 16));
        string openstr = jobPart.WindowOpen.ToString("HH:mm");
        string closestr = jobPart.WindowClose.ToString("HH:mm");
        string jpid = MainWindow.GetReportID(jobPart);
        GlyphRunData grd = new GlyphRunData(jpid + ", " + openstr + "-" + closestr + " [" + Util.GetDurationLabel((int)Util.TicksToMinutes(jobPart.JobTime)) + ", " + Util.GetLoadStr(jobPart.LoadChange) + ", " + PartIndex.ToString() + "]",
        styles.GlyphTypeface, styles.TimeFontSize);
        double labelWidth = grd.Width;
        // With above set, the text baseline sits 12 above the point; otherwise it sits 20 below.
        double yPos = above ? (y - 12) : (y + 20);
        Point pos = new Point(x - labelWidth / 2, yPos);
        GlyphRun gr = new GlyphRun(grd.GlyphTypeface, 0, false, grd.FontSize, MainWindow.PixelsPerDip,
grd.GlyphIndexes, pos, grd.AdvanceWidths, null, null, null, null, null, null);
        DrawingFunctions.DrawSnappedGlyphRun(drawingContext, styles.ForegroundBrush, gr, null);
    }



    /// <summary>
    /// Adds a DrawingVisual to this class's collection of
    /// children.
    /// </summary>
    protected void AddVisual(MapVisual bv)
    {
        // A zIndex of 0 puts the visual in the lower layer; any other value puts it in the upper
        // layer. Overload resolution sends JobVisual and ResourceVisual here, while a plain
        // DrawingVisual goes to the overload below.
        if (bv.zIndex == 0)
        {
            childrenZ_0.Add(bv);
        }
        else
        {
            childrenZ_1.Add(bv);
        }
    }
    protected void AddVisual(DrawingVisual bv)
    {
        childrenZ_0.Add(bv);
    }
    protected void AddLabelVisual(DrawingVisual bv)
    {
        childrenZ_0.Add(bv);
    }
    protected void RemoveLabelVisual(DrawingVisual bv)
    {
        childrenZ_0.Remove(bv);
    }
    protected void RemoveVisual(MapVisual bv)
    {
        if (bv.zIndex == 0)
        {
            childrenZ_0.Remove(bv);
        }
        else
        {
            childrenZ_1.Remove(bv);
        }
    }

    protected override int VisualChildrenCount
    {
        get { return childrenZ_0.Count + childrenZ_1.Count; }
    }

    /// <summary>
    /// Maps one flat index across both layers. For example, with 3 visuals in childrenZ_0, index 4
    /// returns childrenZ_1[1].
    /// </summary>
    protected override Visual GetVisualChild(int index)
    {
        if (index < childrenZ_0.Count)
        {
            return childrenZ_0[index];
        }
        else
        {
            return childrenZ_1[index - childrenZ_0.Count];
        }
    }

    /// <summary>
    /// Sizes the map to at least 400 by 400, or to the farthest location plus a 40-unit margin. For
    /// example, a Lat of 50 gives sc 520, which makes the width 560.
    /// </summary>
    internal void NewSolutionLoaded()
    {
        Solution sol = mainWindow.UISolution.Solution;
        solutionWidth = 400;
        solutionHeight = 400;
        if (sol != null)
        {
            foreach (Job j in sol.Problem.Jobs)
            {
                foreach (JobPart jp in j.Parts)
                {
                    if (!jp.HasNoLocation)
                    {
                        if (sc(jp.Loc.Lat) + 40 > solutionWidth)
                        {
                            solutionWidth = sc(jp.Loc.Lat) + 40;
                        }
                        if (sc(jp.Loc.Long) + 40 > solutionHeight)
                        {
                            solutionHeight = sc(jp.Loc.Long) + 40;
                        }
                    }
                }
            }
        }
        UpdateContentSize();
    }

    internal void UpdateContentSize()
    {
        // Converts the unscaled size into layout size for the scroll viewer.
        Width = solutionWidth * Scale.ScaleX;
        Height = solutionHeight * Scale.ScaleY;
    }
    /// <summary>
    /// Creates one pen per job and one per resource, matched to the Problem arrays by index. Job
    /// pens are frozen. Route pens and their brushes stay mutable so highlighting can change their
    /// thickness and opacity.
    /// </summary>
    internal void CreateSolutionBrushes()
    {
        Solution? sol = mainWindow.UISolution.Solution;
        if (sol == null)
        {
            return;
        }
        jobPens = new Pen[sol.Problem.Jobs.Length];
        routePens = new Pen[sol.Problem.Resources.Length];

        for (int i = 0; i < sol.Problem.Jobs.Length; i++)
        {
            // The upper bound of Next is exclusive, so each channel ranges from 0 to 254.
            Color jobColor = Color.FromRgb((byte)rand.Next(0, 255), (byte)rand.Next(0, 255), (byte)rand.Next(0, 255));
            Pen jobPen = new Pen();
            jobPen.Thickness = 1;
            jobPen.Brush = new SolidColorBrush(jobColor);
            jobPen.Brush.Freeze();
            jobPen.Freeze();
            jobPens[i] = jobPen;
        }
        int index = 0;
        foreach (Resource res in sol.Problem.Resources)
        {
            Color c = Color.FromRgb((byte)rand.Next(0, 255), (byte)rand.Next(0, 255), (byte)rand.Next(0, 255));
            Pen p = new Pen();
            p.Thickness = 1;
            p.Brush = new SolidColorBrush(c);
            routePens[index++] = p;
        }
    }
    /// <summary>
    /// Rebuilds every visual from scratch. JobVisual, ResourceVisual and the route MapVisual all
    /// take zIndex 0, so they go into childrenZ_0 in drawing order: background, then jobs,
    /// resources and routes, with routes painted on top.
    /// </summary>
    internal void Redraw()
    {
        Styles styles = mainWindow.Styles;
        childrenZ_0.Clear();
        childrenZ_1.Clear();
        Solution? sol = mainWindow.UISolution.Solution;
        if (sol == null)
        {
            return;
        }
        DrawingVisual drawingVisual = new DrawingVisual();
        DrawingContext backgroundContext = drawingVisual.RenderOpen();
        // The background covers the unscaled map size; the scale transform enlarges it along with
        // everything else.
        backgroundContext.DrawRectangle(styles.BackgroundBrush, null, new Rect(0, 0, solutionWidth, solutionHeight));
        backgroundContext.Close();
        AddVisual(drawingVisual);

        for (int jobi = 0; jobi < sol.Problem.Jobs.Length; jobi++)
        {
            Job job = sol.Problem.Jobs[jobi];
            Pen linePen = jobPens[jobi];
            JobVisual jobVisual = new JobVisual(job);
            DrawingContext drawingContext = jobVisual.RenderOpen();
            foreach (JobPart jp in job.Parts)
            {
                if (!jp.HasNoLocation)
                {
                    double x = sc(jp.Loc.Lat);
                    double y = sc(jp.Loc.Long);
                    // Half sizes of 4 give an 8-unit cross on a 16-unit background square.
                    DrawPoint(drawingContext, linePen, styles.BackgroundBrush, new Point(x, y), 4, 4);
                }
            }
            drawingContext.Close();
            AddVisual(jobVisual);
        }
        foreach (Resource res in mainWindow.UISolution.Solution.Problem.Resources)
        {
            ResourceVisual resourceVisual = new ResourceVisual(res);
            DrawingContext drawingContext = resourceVisual.RenderOpen();
            // The start marker is a cross on a background square with a circle of radius 6. The
            // end marker is a smaller cross with no background square and a circle of radius 7.
            Point p = new Point(sc(res.StartLocation.Lat), sc(res.StartLocation.Long));
            DrawPoint(drawingContext, styles.HighlightPointPen, styles.BackgroundBrush, p, 4, 4);
            drawingContext.DrawEllipse(null, styles.HighlightPointPen, p, 6, 6);
            p = new Point(sc(res.EndLocation.Lat), sc(res.EndLocation.Long));
            DrawPoint(drawingContext, styles.HighlightPointPen2, null, p, 2, 2);
            drawingContext.DrawEllipse(null, styles.HighlightPointPen2, p, 7, 7);
            drawingContext.Close();
            AddVisual(resourceVisual);
        }
        for (int routei = 0; routei < sol.Problem.Resources.Length; routei++)
        {
            RouteItem[] route = sol.GetDetailedRoute(sol.Problem.Resources[routei]);
            // A route with two or fewer items draws nothing.
            if (route.Length <= 2)
            {
                continue;
            }
            RouteItem rItem = route[0];
            Pen p = routePens[routei];

            MapVisual routeVisual = new MapVisual();
            DrawingContext drawingContext = routeVisual.RenderOpen();
            // Walks the linked items through Next, drawing one segment between each pair of
            // consecutive job part locations. It stops at the Finish item or when Next is null.
            while (rItem.ItemType != RouteItemType.Finish)
            {
                RouteItem? nextItem = rItem.Next;
                if (nextItem == null)
                {
                    break;
                }
                DrawingFunctions.DrawSnappedLine(drawingContext, p, new Point(sc(rItem.JobPart.Loc.Lat), sc(rItem.JobPart.Loc.Long)), new Point(sc(nextItem.JobPart.Loc.Lat), sc(nextItem.JobPart.Loc.Long)));

                rItem = nextItem;
            }
            drawingContext.Close();
            AddVisual(routeVisual);
        }
    }


    /// <summary>
    /// Highlight a route.
    /// </summary>
    /// <param name="route">The index of the route to
    /// be highlighted.</param>
    /// <param name="showSchedule">If true, the routing schedule
    /// will be shown as well.</param>
    internal void HighlightRoute(int route, bool showSchedule)
    {
        // Reuses the same pens that the drawn routes hold, so changing them restyles the lines
        // already on screen without a Redraw. The chosen route gets opacity 1 and thickness 2, and
        // every other route fades to 0.1.
        if (highlightedRoute == route) return;
        if (highlightedRoute >= 0)
        {
            routePens[highlightedRoute].Thickness = 1;
        }
        routePens[route].Brush.Opacity = 1.0;
        routePens[route].Thickness = 2;
        for (int i = 0; i < routePens.Length; i++)
        {
            if (i != route)
            {
                routePens[i].Brush.Opacity = 0.1;
            }
        }
        highlightedRoute = route;
        if (showSchedule)
        {
            // Route indices are assumed to match IndexedResources, which selects the schedule to
            // show in the footer.
            mainWindow.mapFooter.HighlightRoute(mainWindow.UISolution.IndexedResources[route]);
        }
    }

    /// <summary>
    /// Remove any highlighting which may exist on a route.
    /// </summary>
    internal void DehighlightRoute()
    {
        // Restores the thickness of the highlighted route and full opacity on every route pen,
        // then clears the footer.
        if (highlightedRoute < 0) return;
        routePens[highlightedRoute].Thickness = 1;
        for (int i = 0; i < routePens.Length; i++)
        {
            routePens[i].Brush.Opacity = 1.0;
        }
        highlightedRoute = -1;
        mainWindow.mapFooter.DehighlightRoute();
    }

    /// <summary>
    /// The optional background square is always 16 by 16, whatever the half sizes, so it hides the
    /// lines beneath a marker.
    /// </summary>
    internal static void DrawPoint(DrawingContext drawingContext, Pen pen, Brush? bg, Point p, double halfPointHeight, double halfPointWidth)
    {
        if (bg != null)
            drawingContext.DrawRectangle(bg, null, new Rect(p.X - 8, p.Y - 8, 16, 16));
        DrawingFunctions.DrawSnappedLine(drawingContext, pen, new Point(p.X - halfPointWidth, p.Y), new Point(p.X + halfPointWidth, p.Y));
        DrawingFunctions.DrawSnappedLine(drawingContext, pen, new Point(p.X, p.Y - halfPointHeight), new Point(p.X, p.Y + halfPointHeight));
    }

    /// <summary>
    /// Scales a coordinate by 10 and adds a 20-unit margin. For example, 3.5 maps to 55.
    /// </summary>
    private double sc(double x)
    {
        return x * 10.0 + 20;
    }
}

// This class allows a DrawingVisual to have a Z-index, which is
// used to decide how it is layered when certain parts of the map
// are highlighted. 
internal class MapVisual : DrawingVisual
{
    /// <summary>
    /// Chooses the layer in AddVisual and RemoveVisual.
    /// </summary>
    internal readonly int zIndex;
    internal MapVisual()
    {
        this.zIndex = 0;
    }
    internal MapVisual(int zIndex)
    {
        this.zIndex = zIndex;
    }
}
// These provide pointers from the job and resource views
// back to the Job or Resource object which they correspond to.
internal class JobVisual : MapVisual
{
    /// <summary>
    /// Lets hover hit testing get from the drawn visual back to its Job for the label.
    /// </summary>
    internal Job job;
    internal JobVisual(Job job)
    {
        this.job = job;
    }
}

internal class ResourceVisual : MapVisual
{
    internal Resource Resource;
    internal ResourceVisual(Resource res)
    {
        Resource = res;
    }
}

/// <summary>
/// Context menu entry labelled "Unassign all" that calls ClearSolution on the main window.
/// </summary>
internal class ClearSolutionMenuItem : MenuItem
{
    private MainWindow mainwindow;
    internal ClearSolutionMenuItem(MainWindow mainwindow)
    {
        this.mainwindow = mainwindow;
        this.Header = "Unassign all";
        this.Click += new RoutedEventHandler(MenuItem_Click);
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        mainwindow.ClearSolution();
    }
}
