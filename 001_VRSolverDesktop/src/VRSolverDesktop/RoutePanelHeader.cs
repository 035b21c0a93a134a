/*
 * Draws the strip above the route panel as a FrameworkElement that hosts its own visuals. Redraw
 * rebuilds a single visual holding the background and a bottom border line, sized from
 * HeaderHeight and the panel's current vertical scale.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace VRSolverDesktop;

internal class RoutePanelHeader : FrameworkElement
{
    protected VisualCollection children;
    private MainWindow mainWindow;
    internal double Top;
    internal double HeaderHeight;
    internal RoutePanelHeader(MainWindow mainWindow)
    {
        this.mainWindow = mainWindow;
        children = new VisualCollection(this);
    }

    internal void Redraw()
    {
        // Cleared first so repeated redraws leave exactly one visual.
        children.Clear();
        DrawingVisual lockVisual = new DrawingVisual();
        DrawingContext lockDc = lockVisual.RenderOpen();

        // Example: HeaderHeight 36 at ScaleY 0.5 gives 18, and the height is raised to
        // MinRoutePanelHeaderSize if that is larger.
        double height = Math.Max(HeaderHeight * mainWindow.routePanel.Scale.ScaleY,
        mainWindow.MinRoutePanelHeaderSize);
        Rect headerArea = new Rect(new Size(Width, height));
        DrawingFunctions.DrawSnappedRectangle(lockDc, mainWindow.Styles.BackgroundBrush, borderPen: null, headerArea);
        DrawingFunctions.DrawSnappedLine(lockDc, mainWindow.Styles.TblHeaderBorderPen, new Point(0, height), new Point(Width, height));
        lockDc.Close();
        children.Add(lockVisual);

    }

    /// <summary>
    /// Redraw uses the element's Width, so containerWidth itself is not read.
    /// </summary>
    internal void WidthChanged(double containerWidth)
    {
        Redraw();
    }

    /// <summary>
    /// This override and GetVisualChild let WPF find and render the visuals in children.
    /// </summary>
    protected override Int32 VisualChildrenCount
    {
        get { return children.Count; }
    }

    protected override Visual GetVisualChild(Int32 index)
    {
        return children[index];
    }
}
