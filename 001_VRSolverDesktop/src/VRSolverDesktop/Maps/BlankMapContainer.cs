using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VRSolverDesktop.Maps;

internal class BlankMapContainer : IMapContainer
{
    internal MainWindow mainWindow;
    internal ScrollViewer mapScrollViewer { get; private set; }
    private BlankMap map { get; set; }
    private double currentScale => map.Scale.ScaleX;
    private const double zoomStep = 0.05;
    private double minZoomLevel = 0.05;

    internal BlankMapContainer(MainWindow mainWindow)
    {
        this.mainWindow = mainWindow;
        map = new BlankMap(this);
        mapScrollViewer = new ScrollViewer()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        mapScrollViewer.Content = map;
        mapScrollViewer.PreviewMouseWheel += MapScrollViewer_PreviewMouseWheel;
        mapScrollViewer.PreviewMouseDown += MapScrollViewer_PreviewMouseDown;
        new AutoScroll(mapScrollViewer, mainWindow.mainCanvas);
    }

    private void MapScrollViewer_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        map.MouseClick(e);
    }

    private void MapScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            int delta = Math.Sign(e.Delta);
            Zoom(Math.Max(minZoomLevel, currentScale + delta * zoomStep));
            e.Handled = true;
        }
    }




    /// <summary>
    /// Redraws all of the jobs and resources in this map view.
    /// This function is normally called after any update to
    /// the routing solution, although the resourcesUpdated 
    /// argument is not currently fully utilized.
    /// </summary>
    /// <param name="resourcesUpdated">Which resources were 
    /// updated.</param>
    public void Redraw(UIResource[] resourcesUpdated)
    {
        Redraw();
    }

    private void Zoom(double level)
    {
        if (level < minZoomLevel)
        {
            level = minZoomLevel;
        }
        ZoomToLevel(level);
    }

    public bool ZoomToLevel(double level)
    {
        if (Cmp.EQ(currentScale, level))
            return false;
        if (Cmp.LT(level, minZoomLevel))
            return false;
        map.Scale.ScaleX = level;
        map.Scale.ScaleY = level;
        mainWindow.UpdateViewportSizes();
        mainWindow.UpdateContainerPositions();
        map.UpdateContentSize();
        return true;
    }
    public void DehighlightRoute()
    {
        map.DehighlightRoute();
    }

    public void HighlightRoute(int route)
    {
        HighlightRoute(route, true);
    }

    /// <summary>
    /// Highlight a route in this map view.
    /// </summary>
    /// <param name="route">The index of the route to highlight.
    /// </param>
    /// <param name="showSchedule">True if the schedule should
    /// show in the schedule view as well.</param>
    public void HighlightRoute(int route, bool showSchedule)
    {
        map.HighlightRoute(route, showSchedule);
    }

    public void ZoomOut()
    {
        Zoom(Math.Max(minZoomLevel, currentScale - zoomStep));
    }

    public void ZoomIn()
    {
        Zoom(currentScale + zoomStep);
    }

    public FrameworkElement MainElement
    {
        get { return mapScrollViewer; }
    }

    public double Height
    {
        get { return mapScrollViewer.ViewportHeight; }
    }

    public void CreateSolutionBrushes()
    {
        map.CreateSolutionBrushes();
    }

    public void Redraw()
    {
        map.Redraw();
    }

    /// <summary>
    /// Prepare this map view for a new solution.
    /// </summary>
    public void NewSolutionLoaded(bool centermap)
    {
        map.NewSolutionLoaded();
    }
}
