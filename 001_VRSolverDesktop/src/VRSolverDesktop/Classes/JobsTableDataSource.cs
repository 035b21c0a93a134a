/*
 * Provides the jobs table's columns and two row sets over a UISolution: a header at index 0 and
 * the job body at index 1. It keeps tableBodyData as a copy of the solution's job order. Sorting
 * reorders that array and writes it back to the solution. Sorting and filtering both renumber each
 * visible job's Index to its filtered position, which JobsTable uses to locate rows.
 */
using System;
using System.Collections.Generic;
using SimpleFramework.Controls;
using VRSolver;

namespace VRSolverDesktop;

internal class JobsTableDataSource : TableDataSource
{
    protected ColumnSet columns;

    internal UIJob[] tableBodyData;

    internal override ColumnSet ColumnSet => columns;

    internal override RowSet[] RowSets
    {
        get;
    }

    internal UISolution UISolution
    {
        get;
    }

    /// <summary>
    /// Counts the rows left after filtering, taken from the body row set.
    /// </summary>
    internal int FilteredRowCount => RowSets[1].RowCount;

    internal int UnfilteredRowCount => UISolution.UnfilteredJobCount;

    /// <summary>
    /// Maps a displayed position to the solution's job through the body row set.
    /// </summary>
    internal UIJob GetFilteredJob(int filteredIndex)
    {
        int unfilteredIndex = ((FilterableRowSet)RowSets[1]).GetUnfilteredRowIndex(filteredIndex);
        return GetUnfilteredJob(unfilteredIndex);
    }

    internal UIJob GetUnfilteredJob(int index)
    {
        return UISolution.GetUnfilteredJob(index);
    }

    internal JobsTableDataSource(UISolution solution, Specs specs)
    {
        // UISolution must be set before the data and row sets are built, because both read job
        // counts through it.
        UISolution = solution;
        CreateTableData();
        CreateColumns();
        RowSets = new RowSet[2]
        {
                new HeaderRowSet(this, 28),
                new JobsTableBodyRowSet(this, specs.JobsTableRowHeight)
        };
    }

    /// <summary>
    /// Column 1 sorts by label, ignoring case. Any other column sorts by assignment, where
    /// ascending puts unassigned jobs (0) before assigned ones (1); for example, vx=0 and vy=1 give
    /// -1. Array.Sort is not stable, so jobs with equal keys may change order.
    /// </summary>
    internal override void SortColumn(int columnIndex, TableColumn.SortOrder sortOrder)
    {
        if (columnIndex == 1)
        {
            if (sortOrder == TableColumn.SortOrder.Ascending)
            {
                Array.Sort(tableBodyData, (x, y) => string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                Array.Sort(tableBodyData, (x, y) => string.Compare(y.ToString(), x.ToString(), StringComparison.OrdinalIgnoreCase));
            }
        }
        else
        {
            Array.Sort(tableBodyData, delegate (UIJob x, UIJob y)
            {
                int vx = (UISolution.Solution.IsJobAssigned(x.Job) ? 1 : 0);
                int vy = (UISolution.Solution.IsJobAssigned(y.Job) ? 1 : 0);
                return (sortOrder == TableColumn.SortOrder.Ascending) ? (vx - vy) : (vy - vx);
            });
        }
        // Writes the new order back, so unfiltered indices in the solution match tableBodyData.
        for (int i = 0; i < UnfilteredRowCount; i++)
        {
            UIJob item = tableBodyData[i];
            UISolution.SetUnfilteredJob(i, item);
        }
        for (int j = 0; j < FilteredRowCount; j++)
        {
            UIJob uiresource = GetFilteredJob(j);
            uiresource.Index = j;
        }
    }

    internal override void ApplyFilter(List<TableColumn> filteredColumns)
    {
        base.ApplyFilter(filteredColumns);
        // Index becomes the filtered position: for example, the third visible job gets 2, whatever
        // its place in the solution.
        for (int i = 0; i < FilteredRowCount; i++)
        {
            UIJob uijob = GetFilteredJob(i);
            uijob.Index = i;
        }
    }

    internal void CreateColumns()
    {
        // Column 0 is the 22-unit status column and column 1 holds the job labels.
        // JobsTableBodyRowSet picks cell content by these indices.
        var cols = new TableColumn[2]
        {
                new TableColumn(" ", 22.0, isFixedWidth: true, ColumnHorizontalAlignment.Left, ColumnHorizontalAlignment.Center, 0)
                {
                    Filterable = true,
                    Sortable = true,
                    ExpandToContentWidth = false
                },
                new TableColumn("Jobs", 100.0, isFixedWidth: true, ColumnHorizontalAlignment.Left, ColumnHorizontalAlignment.Left, 1)
                {
                    Filterable = true,
                    Sortable = true,
                    ExpandToContentWidth = true
                }
        };
        columns = new ColumnSet(cols);
    }

    private void CreateTableData()
    {
        tableBodyData = new UIJob[UnfilteredRowCount];
        for (int i = 0; i < UnfilteredRowCount; i++)
        {
            UIJob j = UISolution.GetUnfilteredJob(i);
            tableBodyData[i] = j;
        }
    }
}
