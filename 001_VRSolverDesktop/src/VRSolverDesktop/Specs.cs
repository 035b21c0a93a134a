/*
 * Fixed layout sizes for the route table and conversions between screen coordinates and grid
 * positions. Columns number the problem's job parts plus two, starting TblPadding from the left;
 * rows, one per indexed resource, start at TableTop. Hit tests return -1 or -2 (or null) for
 * coordinates outside the grid.
 */
using System.Windows;
using VRSolver;

namespace VRSolverDesktop;

internal class Specs
{
    internal double EmployeeTableHeaderHeight
    {
        get
        {
            return 36;
        }
    }

    internal double RowHeight = 90;
    internal double ColumnWidth = 80;
    internal double ShiftHeight = 34;
    internal double ShiftWidth = 28;

    internal double TblPadding = 8;


    internal const double RoutePanelBottomPadding = 40;

    internal CornerRadius shiftCornerRadius = new CornerRadius(3);
    /// <summary>
    /// Every Y conversion is offset by this value.
    /// </summary>
    internal double TableTop;

    internal double ShiftDragEdgePadding = 10;
    internal Specs()
    {
    }

    internal double GetXCoord(int columnIndex)
    {
        // 8: left margin  |shift|shift|
        return TblPadding + columnIndex * ColumnWidth;
    }

    internal double GetXCoord(RouteItem node)
    {
        return GetXCoord(node.Index);
    }

    /// <summary>
    /// Returns -1 left of the padding and -2 at or past the last column. Example with padding 8 and
    /// width 80: X 170 gives (170 - 8) / 80 = 2.
    /// </summary>
    internal int GetIntervalIndex(double X, Problem problem)
    {
        double reference = TblPadding;
        if (X < reference)
        {
            return -1;
        }

        int columnCount = problem.JobPartsCount + 2;

        double rightBorder = GetXCoord(columnCount);
        if (X >= rightBorder)
        {
            return -2;
        }

        int index = (int)((X - reference) / ColumnWidth);
        if (index < columnCount)
        {
            return index;
        }

        return -2;
    }

    /// <summary>
    /// Measured from the first column's centre (48), so X 170 gives (170 - 48) / 80 = 1: the column
    /// whose centre is at or left of X.
    /// </summary>
    internal int GetItemIndex(double X, Problem problem)
    {
        double reference = TblPadding + ColumnWidth / 2;
        if (X < reference)
        {
            return -1;
        }

        int columnCount = problem.JobPartsCount + 2;

        double rightBorder = GetXCoord(columnCount);
        if (X >= rightBorder)
        {
            return -2;
        }

        int index = (int)((X - reference) / ColumnWidth);
        if (index < columnCount)
        {
            return index;
        }

        return -2;
    }

    internal double GetYCoord(int rowIndex)
    {
        return rowIndex * RowHeight + TableTop;
    }

    internal double GetShiftYCoord(int rowIndex)
    {
        return GetYCoord(rowIndex) + RowHeight / 2;
    }

    /// <summary>
    /// Example: with TableTop 0 and RowHeight 90, Y 200 gives row 2; Y above TableTop or below the
    /// last row gives null.
    /// </summary>
    internal UIResource GetEmployee(double Y, UISolution solution)
    {
        double reference = GetYCoord(0);
        if (Y < reference)
        {
            return null;
        }

        double lowerBorder = reference + solution.IndexedResources.Length * RowHeight;
        if (Y >= lowerBorder)
        {
            return null;
        }

        int index = (int)((Y - reference) / RowHeight);
        if (index >= 0 && index < solution.IndexedResources.Length)
        {
            return solution.IndexedResources[index];
        }

        return null;
    }

    /// <summary>
    /// Same row test as GetEmployee, returning -1 instead of null.
    /// </summary>
    internal int GetEmployeeIndex(double Y, UISolution solution)
    {
        double reference = GetYCoord(0);
        if (Y < reference)
        {
            return -1;
        }

        double lowerBorder = reference + solution.IndexedResources.Length * RowHeight;
        if (Y >= lowerBorder)
        {
            return -1;
        }

        int index = (int)((Y - reference) / RowHeight);
        if (index >= 0 && index < solution.IndexedResources.Length)
        {
            return index;
        }

        return -1;
    }

    internal double GetShiftTop(int rowIndex)
    {
        // Centres the shift vertically: (90 - 34) / 2 puts its top 28 below the row top.
        return GetYCoord(rowIndex) + (RowHeight - ShiftHeight) / 2;
    }

    internal double GetShiftXCoord(RouteItem node)
    {
        return GetShiftXCoord(node.Index);
    }

    internal double GetShiftXCoord(int interval)
    {
        // Centres the shift horizontally: (80 - 28) / 2 = 26 past the column's left edge.
        return GetXCoord(interval) + (ColumnWidth - ShiftWidth) / 2;
    }

    internal int GetColumnCount(UISolution solution)
    {
        return solution.Solution.Problem.JobPartsCount + 2;
    }
}
