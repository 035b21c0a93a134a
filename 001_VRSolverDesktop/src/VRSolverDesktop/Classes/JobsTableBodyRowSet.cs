/*
 * Supplies the body rows of the jobs table. Column 1 holds each job's label on the job's colour,
 * and every other column shows one of two 16×16 status icons, chosen by whether the solution
 * assigns that job. Rows are read by unfiltered index from the data source's tableBodyData array,
 * and the base FilterableRowSet maps displayed rows onto these indices.
 */
using SimpleFramework;
using SimpleFramework.Controls;
using SimpleFramework.Media;

namespace VRSolverDesktop;


internal class JobsTableBodyRowSet : FilterableRowSet
{
    private JobsTableDataSource tableDataSource;

    public GeometryImage StatusOK { get; }

    public GeometryImage StatusCriticalError { get; }

    /// <summary>
    /// The row count follows the solution's job count, not the array length.
    /// </summary>
    internal override int UnfilteredRowCount => tableDataSource.UISolution.UnfilteredJobCount;

    internal JobsTableBodyRowSet(JobsTableDataSource tableDataSource, double defaultRowHeight)
        : base(defaultRowHeight)
    {
        this.tableDataSource = tableDataSource;
        // The initial height assumes every row uses the default height.
        base.TableHeight = defaultRowHeight * (double)RowCount;
        // Each icon is built from layered vector drawings, each with its own ARGB colour. The
        // second argument names the icon.
        SSize size = new SSize(16.0, 16.0);
        StatusOK = new GeometryImage(size, "Assigned");
        StatusOK.AddDrawing("#00FFFFFF", "F1M16,16L0,16 0,0 16,0z");
        StatusOK.AddDrawing("#FFF6F6F6", "F1M8,16C3.589,16 0,12.411 0,8 0,3.589 3.589,0 8,0 12.411,0 16,3.589 16,8 16,12.411 12.411,16 8,16");
        StatusOK.AddDrawing("#FF329932", "F1M6.2998,12.3887L3.0428,9.1317 4.4568,7.7177 6.2998,9.5607 11.5428,4.3177 12.9568,5.7317z M7.9998,0.999700000000001C4.1338,0.999700000000001 0.9998,4.1337 0.9998,7.9997 0.9998,11.8667 4.1338,14.9997 7.9998,14.9997 11.8658,14.9997 14.9998,11.8667 14.9998,7.9997 14.9998,4.1337 11.8658,0.999700000000001 7.9998,0.999700000000001");
        StatusOK.AddDrawing("#FFFFFFFF", "F1M6.2998,12.3887L3.0428,9.1317 4.4568,7.7177 6.2998,9.5607 11.5428,4.3177 12.9568,5.7317z");
        StatusCriticalError = new GeometryImage(size, "Not assigned");
        StatusCriticalError.AddDrawing("#00FFFFFF", "F1M16,16L0,16 0,0 16,0z");
        StatusCriticalError.AddDrawing("#FFF6F6F6", "F1M16,8C16,12.418 12.418,16 8,16 3.582,16 0,12.418 0,8 0,3.582 3.582,0 8,0 12.418,0 16,3.582 16,8");
        StatusCriticalError.AddDrawing("#FFE41400", "F1M12.4141,11L11.0001,12.414 8.0001,9.414 5.0001,12.414 3.5871,11 6.5861,8 3.5871,5 5.0001,3.586 8.0001,6.586 11.0001,3.586 12.4141,5 9.4141,8z M8.0001,1C4.1351,1 1.0001,4.135 1.0001,8 1.0001,11.865 4.1351,15 8.0001,15 11.8651,15 15.0001,11.865 15.0001,8 15.0001,4.135 11.8651,1 8.0001,1");
        StatusCriticalError.AddDrawing("#FFFFFFFF", "F1M9.4141,8L12.4141,11 11.0001,12.414 8.0001,9.414 5.0001,12.414 3.5861,11 6.5861,8 3.5861,5 5.0001,3.586 8.0001,6.586 11.0001,3.586 12.4141,5z");
    }

    internal override CellContent GetCellContentUnfiltered(int row, int col)
    {
        // An out-of-range row or column yields empty text rather than an exception.
        if (row >= 0 && col >= 0 && row < tableDataSource.tableBodyData.Length)
        {
            UIJob sol = tableDataSource.tableBodyData[row];
            if (col == 1)
            {
                return new CellContent(CellContent.ContentType.Text, sol.ToString());
            }
            if (tableDataSource.UISolution.Solution.IsJobAssigned(sol.Job))
            {
                return new CellContent(CellContent.ContentType.Image, StatusOK);
            }
            return new CellContent(CellContent.ContentType.Image, StatusCriticalError);
        }
        return new CellContent(CellContent.ContentType.Text, "");
    }

    /// <summary>
    /// Reads the job from UISolution rather than tableBodyData. SortColumn writes the sorted order
    /// into both, so the two agree.
    /// </summary>
    internal override CellStyle GetCellStyleUnfiltered(int row, int column)
    {
        UIJob sol = tableDataSource.UISolution.GetUnfilteredJob(row);
        if (column == 1)
        {
            return new CellStyle
            {
                BackgroundColor = UIItem.ConvertColor(sol.Color)
            };
        }
        return new CellStyle
        {
            ImageScale = 0.8
        };
    }
}
