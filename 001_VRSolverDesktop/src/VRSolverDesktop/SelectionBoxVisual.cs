/*
 * Holds a selection rectangle as drawn and as given in mouse coordinates, plus the start and end
 * indices it covers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using VRSolver;

namespace VRSolverDesktop;

internal class SelectionBoxVisual : DrawingVisual
{
    internal Rect DrawnRect;
    internal Rect MouseRect;
    internal int StartIndex;
    internal int EndIndex;
    /// <summary>
    /// Not set by the constructor; null until assigned.
    /// </summary>
    internal List<UIResource> Staff;

    internal SelectionBoxVisual(Rect realRect, Rect drawRect, int startIndex, int endIndex)
    {
        MouseRect = realRect;
        DrawnRect = drawRect;
        StartIndex = startIndex;
        EndIndex = endIndex;
    }
}
