/*
 * A DrawingVisual for one route item, recording its row, position and z-order, with a separate
 * visual for its drop shadow.
 */
using System.Windows;
using System.Windows.Media;
using VRSolver;

namespace VRSolverDesktop;

internal class NodeVisual: DrawingVisual
{
    internal bool CanDrag
    {
        // Only job items can be dragged; any other item type stays put.
        get { return Node.ItemType == RouteItemType.Job; }
    }
    internal double X;
    internal double Y;
    internal RouteItem Node;
    internal DrawingVisual DropShadow;
    internal int RowIndex;
    internal int zIndex;
    internal NodeVisual(RouteItem node, int rowIndex, int zIndex)
    {
        Node = node;
        RowIndex = rowIndex;
        this.zIndex = zIndex;
    }
}
