/*
 * Scrolls a ScrollViewer toward a point, for both drag auto-scrolling and jumping to a point.
 * ScrollTowardsPoint scales the point by the ScaleTransform, compares it with the current offsets
 * and viewport size on each axis, and scrolls only if it lies outside. In jump mode the offset
 * moves by the full distance; in drag mode GetScrollDeltaY and GetScrollDeltaX pick a step that
 * grows with the distance past the edge. The applied deltas are returned as a Delta2D.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System;

namespace VRSolverDesktop;

internal class ExtendedScrollViewer
{
    // https://stackoverflow.com/questions/2924195/get-mouse-position-relative-to-an-uielement-using-wpf
    // The point is given relative to its container, the points are made in line with the scroll viewer's transforms
    // returns the delta that the offset was changed by for the y and x axis (adapted for dragging, makePointVisible == false)
    internal static Delta2D ScrollTowardsPoint(System.Windows.Point pt, bool makePointVisible, ScrollViewer scrollViewer, ScaleTransform scale)
    {
        double yDelta = 0;
        double yOff = scrollViewer.VerticalOffset;
        // Offsets are in scaled content units, so the point is scaled before comparing.
        pt.Y *= scale.ScaleY;
        pt.X *= scale.ScaleX;

        if (pt.Y < yOff)
        {
            // Negative here, so in jump mode the offset drops just enough to put the point on the
            // top edge.
            double dist = pt.Y - yOff;
            if (makePointVisible)
            {
                yDelta = dist;
            }
            else
            {
                // Drag mode steps by a distance-based amount, negated to scroll up.
                yDelta = -GetScrollDeltaY(Math.Abs(dist));
            }

            scrollViewer.ScrollToVerticalOffset(yOff + yDelta);
        }
        else
        {
            // A point inside the viewport on an axis leaves that axis' offset and delta at 0.
            double pad = scrollViewer.ViewportHeight;
            if (pt.Y > yOff + pad)
            {
                double dist = pt.Y - (yOff + pad);
                if (makePointVisible)
                {
                    yDelta = dist;
                }
                else
                {
                    yDelta = GetScrollDeltaY(dist);
                }

                scrollViewer.ScrollToVerticalOffset(yOff + yDelta);
            }
        }


        double xDelta = 0;
        double xOff = scrollViewer.HorizontalOffset;

        if (pt.X < xOff)
        {
            double dist = pt.X - xOff;
            if (makePointVisible)
            {
                xDelta = dist;
            }
            else
            {
                xDelta = -GetScrollDeltaX(Math.Abs(dist));
            }

            scrollViewer.ScrollToHorizontalOffset(xOff + xDelta);
        }
        else
        {
            double pad = scrollViewer.ViewportWidth;
            if (pt.X > xOff + pad)
            {
                double dist = pt.X - (xOff + pad);
                if (makePointVisible)
                {
                    xDelta = dist;
                }
                else
                {
                    xDelta = GetScrollDeltaX(dist);
                }

                scrollViewer.ScrollToHorizontalOffset(xOff + xDelta);
            }
        }

        // These are the requested deltas, not offsets read back after the ScrollViewer applies
        // them.
        return new Delta2D(xDelta, yDelta);
    }

    /// <summary>
    /// Vertical drag step: under 10 gives 1, under 28 gives 2, under 140 gives 12, and beyond that
    /// the whole distance, which reaches the point in one step.
    /// </summary>
    private static double GetScrollDeltaY(double dist)
    {
        if (dist < 10)
        {
            return 1;
        }
        else if (dist < 28)
        {
            return 2;
        }
        else if (dist < 140)
        {
            return 12;
        }
        else
        {
            return dist;
        }
    }

    /// <summary>
    /// Horizontal drag step never exceeds 12; for example 35 past the edge gives 2 and 150 gives
    /// 12.
    /// </summary>
    private static double GetScrollDeltaX(double dist)
    {
        if (dist < 20)
        {
            return 1;
        }
        else if (dist < 50)
        {
            return 2;
        }
        else if (dist < 100)
        {
            return 4;
        }
        else
        {
            return 12;
        }
    }
}

internal struct Delta2D
{
    internal double X;
    internal double Y; 

    internal Delta2D(double x, double y)
    {
        X = x;
        Y = y;
    }
}
