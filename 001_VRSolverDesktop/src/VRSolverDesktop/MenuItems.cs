/*
 * Context-menu items for the route panel. Each holds the RoutePanel it was built for and, on
 * click, forwards to one action on it or on its main window: unassign or freeze or unfreeze what
 * the selection box covers, unassign one job, or clear the whole solution.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VRSolver;

namespace VRSolverDesktop;

internal class RemoveNodesMenuItem : MenuItem
{
    private RoutePanel rosterTable;

    internal RemoveNodesMenuItem(RoutePanel rosterPanel, int nonFrozenShiftsCount)
    {
        rosterTable = rosterPanel;
        Header = "Unassign";
        Click += MenuItem_Click;
    }

    private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        rosterTable.RemovesNodesInSelectionBox();
    }
}

internal class FreezeMenuItem : MenuItem
{
    private RoutePanel rosterTable;

    internal FreezeMenuItem(RoutePanel routePanel)
    {
        rosterTable = routePanel;
        Header = "Freeze";

        // The freeze icon is a 20 by 20 drawing filled with the background brush and then the
        // frozen brush over it, rendered to a 96 DPI bitmap so it can serve as the menu Icon.
        DrawingVisual freezeVisual = new DrawingVisual();
        DrawingContext dc = freezeVisual.RenderOpen();
        int renderViewPortWidth = 20;
        int renderViewPortHeight = 20;

        Rect backgroundRect = new Rect(0, 0, renderViewPortWidth, renderViewPortHeight);
        CornerRadius radius = new CornerRadius(2, 2, 2, 2);

        DrawingFunctions.DrawRoundedRectangle(dc, routePanel.TableStyles.BackgroundBrush, null, backgroundRect, radius);
        DrawingFunctions.DrawRoundedRectangle(dc, routePanel.TableStyles.FrozenBrush, null, backgroundRect, radius);

        dc.Close();

        RenderTargetBitmap bmp = new RenderTargetBitmap(
            renderViewPortWidth, renderViewPortHeight,
            96.0, 96.0, PixelFormats.Pbgra32);
        bmp.Render(freezeVisual);

        Icon = new Image
        {
            Source = bmp
        };

        Click += MenuItem_Click;
    }
    private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        rosterTable.FreezeInSelectionBox();
    }
}

internal class UnfreezeMenuItem : MenuItem
{
    private RoutePanel panel;
    internal UnfreezeMenuItem(RoutePanel rosterPanel)
    {
        panel = rosterPanel;
        Header = "Unfreeze";
        Click += MenuItem_Click;
    }

    private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        panel.UnfreezeInSelectionBox();
    }
}
internal class ClearSolutionMenuItem : MenuItem
{
    private RoutePanel panel;
    internal ClearSolutionMenuItem(RoutePanel routePanel)
    {
        panel = routePanel;
        Header = "Unassign all";
        Click += MenuItem_Click;
    }

    private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Goes through the panel's mainWindow, so it acts on the whole solution rather than the
        // selection.
        panel.mainWindow.ClearSolution();
    }
}
internal class DeleteNodeMenuItem:MenuItem
{
    private RoutePanel panel;
    internal DeleteNodeMenuItem(RoutePanel rosterPanel)
    {
        panel = rosterPanel;
        Header = "Unassign job";
        Click += MenuItem_Click;
    }

    private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        panel.RemoveJob();
    }
}
