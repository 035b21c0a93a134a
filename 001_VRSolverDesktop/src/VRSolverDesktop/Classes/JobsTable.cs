/*
 * Shows the solver's jobs in a scrollable two-column table and turns mouse actions on its body
 * into actions on the job under the pointer. Mouse moves map the pointer's Y position to a job
 * through Specs and keep one info popup listing that job's parts, and leaving the body removes the
 * popup. A left click centres the map on the job's first part. A right click opens a context menu
 * to assign or unassign the job, rename its parts or change its colour, and each of these ends in
 * a redraw of the main window. Row positions come from each UIJob's Index, which the data source
 * sets to the job's filtered position.
 */
using System;
using System.Text;
using System.Windows.Controls;
using SimpleFramework;
using SimpleFramework.Controls;
using SimpleFramework.Input;
using SimpleFramework.Media;
using VRSolver;

namespace VRSolverDesktop;

internal class JobsTable : ScrollableTable
{
    /// <summary>
    /// The popup currently shown, or null. ShowInfoPopup and RemoveInfoPopup keep at most one popup
    /// on the main window.
    /// </summary>
    private SimplePopup infoPopup;

    private readonly VRSolverDesktopWindow mainWindow;

    /// <summary>
    /// Index of the row the pointer was last over, or -1 for none. Mouse moves within one row
    /// therefore skip rebuilding the popup.
    /// </summary>
    private int lastMouseOverRow = -1;

    /// <summary>
    /// Sets fixed-width, non-resizable columns with no selection and both scroll bars always shown.
    /// The body's mouse events drive the popup, the map centring and the context menu.
    /// </summary>
    internal JobsTable(VRSolverDesktopWindow mainWindow, JobsTableDataSource tableDataSource)
        : base(tableDataSource)
    {
        this.mainWindow = mainWindow;
        Table.ResizeColumnsToFillContainer = false;
        Table.Body.CellXPadding = 4;
        Table.Body.CellYPadding = 0;
        Table.ColumnsResizable = false;
        Table.Body.SelectionMode = TableSelectionMode.None;
        ScrollViewer.VerticalScrollBarVisibility = SimpleFramework.Controls.ScrollBarVisibility.Visible;
        ScrollViewer.HorizontalScrollBarVisibility = SimpleFramework.Controls.ScrollBarVisibility.Visible;
        Table.Body.MouseMove += Body_MouseMove;
        Table.Body.MouseLeave += Body_MouseLeave;
        Table.Body.MouseDown += Body_MouseDown;

    }

    /// <summary>
    /// Searches the filtered rows in order for this exact UIJob instance and scrolls to the Y
    /// coordinate of its filtered position. A null job, or one hidden by the filter, leaves the
    /// scroll position unchanged.
    /// </summary>
    internal void ScrollToJob(UIJob uijob)
    {
        if (uijob == null)
        {
            return;
        }
        for (int i = 0; i < mainWindow.UISolution.JobsTableDataSource.FilteredRowCount; i++)
        {
            UIJob j = mainWindow.UISolution.JobsTableDataSource.GetFilteredJob(i);
            if (j == uijob)
            {
                double jobYCoord = mainWindow.Specs.GetJobsTableYCoord(i);
                ScrollViewer.ScrollVerticalTo(jobYCoord);
                break;
            }
        }
    }

    private void Body_MouseLeave(object sender, SimpleMouseEventArgs e)
    {
        // Resetting to -1 means that entering the same row again shows its popup again.
        lastMouseOverRow = -1;
        RemoveInfoPopup();
    }

    private void Body_MouseMove(object sender, SimpleMouseEventArgs e)
    {
        // The position is taken relative to the body so that Specs can map its Y to a row. A null
        // result means no job is under the pointer.
        SPoint pos = e.GetPosition((SimpleFrameworkElement)sender);
        UIJob res = mainWindow.Specs.GetJobsTableRow(pos.Y, mainWindow.UISolution);
        UpdateRowHighlight(res);
    }

    protected void ShowInfoPopup(UIJob uijob)
    {
        if (infoPopup != null)
        {
            RemoveInfoPopup();
        }
        Job job = uijob.Job;
        string info = GetJobInfo(job);
        // Places the popup just below the row. For example, a row at Y 60 with height 20 gives 82
        // in body coordinates. With the body's top at 30 and the viewport scrolled to 40, sy1 = 30
        // + 82 - 40 = 72, which is then converted to canvas coordinates.
        double bodyPosY = mainWindow.Specs.GetJobsTableYCoord(uijob.Index) + mainWindow.Specs.JobsTableRowHeight + 2;
        double sx1 = Table.Body.BoundingBox.Left;
        double sy1 = Table.Body.BoundingBox.Top + bodyPosY - Table.Body.ViewportTop;
        var pos = Table.Body.ConvertOffsetToCanvasPosition(new SPoint(sx1, sy1));

        infoPopup = new SimplePopup
        {
            Left = pos.X,
            Top = pos.Y,
            Title = "Job: " + job.ID + " Weight " + job.UnassignedWeight.ToString(),
            Body = info,
            Background = SBrushes.White,
            Foreground = SBrushes.Black,
            HeaderTextSize = 11
        };
        MainSimpleWindow.Current.AddChild(infoPopup);
        infoPopup.Refresh();
    }

    protected void RemoveInfoPopup()
    {
        if (infoPopup != null)
        {
            MainSimpleWindow.Current.RemoveChild(infoPopup);
            infoPopup = null;
        }
    }

    /// <summary>
    /// Writes one line per part, numbered from zero, using Util's description of each part. A job
    /// with no parts gives an empty string.
    /// </summary>
    internal static string GetJobInfo(Job job)
    {
        var b = new StringBuilder();
        for (int i = 0; i < job.Parts.Length; i++)
        {
            JobPart jp = job.Parts[i];
            b.Append("Part [" + i.ToString() + "]: " + Util.GetJobPartInfo(jp, i));
            b.AppendLine();
        }
        return b.ToString();
    }

    private void Header_MouseDown(object sender, SimpleMouseButtonEventArgs e)
    {
        if (e.ChangedButton == SMouseButton.Right)
        {
            CreateContextMenu();
        }
    }

    /// <summary>
    /// A right click first removes any popup, then opens the job menu, which does nothing when no
    /// job is under the pointer. A left click projects the first part's longitude and latitude to
    /// spherical Mercator and centres the map there, skipping this when both coordinates are zero.
    /// </summary>
    private void Body_MouseDown(object sender, SimpleMouseButtonEventArgs e)
    {
        if (e.ChangedButton == SMouseButton.Right)
        {
            RemoveInfoPopup();
            SPoint p = e.GetPosition((SimpleFrameworkElement)sender);
            UIJob selectedJob = mainWindow.Specs.GetJobsTableRow(p.Y, mainWindow.UISolution);
            ShowJobOptionsContextMenu(selectedJob, mainWindow);
        }
        else
        {
            if (e.ChangedButton == SMouseButton.Left)
            {
                SPoint p = e.GetPosition((SimpleFrameworkElement)sender);
                UIJob selectedJob = mainWindow.Specs.GetJobsTableRow(p.Y, mainWindow.UISolution);
                if (selectedJob != null)
                {
                    // Assumes the job has at least one part.
                    JobPart part = selectedJob.Job.Parts[0];
                    if (part.Loc.Long != 0 || part.Loc.Lat != 0)
                    {
                        // change centre of map to location of the job
                        Mapsui.MPoint p1 = Mapsui.Projections.SphericalMercator.FromLonLat(new Mapsui.MPoint(part.Loc.Long, part.Loc.Lat));
                        mainWindow.mapContainer.CenterOn(p1);
                    }
                }
            }
        }
    }

    private void CreateContextMenu()
    {
        mainWindow.ShowContextMenu();
    }

    /// <summary>
    /// Acts only when the row under the pointer changes: a new row replaces the popup with that
    /// job's popup, and no row removes it.
    /// </summary>
    private void UpdateRowHighlight(UIJob? res)
    {
        int newRow = res != null ? res.Index : -1;
        if (lastMouseOverRow != newRow)
        {
            lastMouseOverRow = newRow;
            if (newRow < 0)
            {
                RemoveInfoPopup();
            }
            else
            {
                ShowInfoPopup(res);
            }
        }
    }

    /// <summary>
    /// Builds and opens a menu for one job; a null job does nothing. The first item depends on
    /// whether the solution currently assigns the job.
    /// </summary>
    internal static void ShowJobOptionsContextMenu(UIJob? job, VRSolverDesktopWindow mainWindow)
    {
        if (job != null)
        {
            var m = new ContextMenu();
            var lmi = new MenuItem();
            if (!mainWindow.UISolution.Solution.IsJobAssigned(job.Job))
            {
                lmi.Header = "Assign Job to Resource...";
                // Adds one submenu entry per filtered resource. Building each entry runs
                // FindBestInsertion, so opening the menu costs one insertion search per listed
                // resource.
                for (int i = 0; i < mainWindow.UISolution.FilteredEmployeeCount; i++)
                {
                    UIResource r = mainWindow.UISolution.GetFilteredEmployee(i);
                    var mi = new AssignMenuItem(job.Job, r, mainWindow);
                    lmi.Items.Add(mi);
                }
            }
            else
            {
                Resource res = mainWindow.UISolution.Solution.GetResource(job.Job);
                lmi.Header = "Unassign from " + VRSolverDesktopWindow.GetResourceID(res);
                // Unassigns every part from the resource found when the menu was built. A part
                // that throws is skipped and the remaining parts are still processed, then the
                // window redraws.
                lmi.Click += (o, e) =>
                {
                    for (int i = 0; i < job.Job.Parts.Length; i++)
                    {
                        try
                        {
                            mainWindow.UISolution.Solution.UnassignJobPart(res, job.Job.Parts[i]);
                        }
                        catch { }
                    }
                    mainWindow.Redraw();
                };
            }
            m.Items.Add(lmi);

            var editNameItem = new MenuItem() { Header = "Edit Name" };
            editNameItem.Click += (o, e) =>
            {
                // Both arrays follow part order, so the dialog's text boxes map back to parts by
                // index. Names change only when the dialog closes with OK.
                string[] titles = new string[job.Job.Parts.Length];
                string[] bg = new string[job.Job.Parts.Length];
                for (int i = 0; i < titles.Length; i++)
                {
                    titles[i] = "Job part " + (i + 1).ToString();
                    bg[i] = VRSolverDesktopWindow.GetJobPartID(job.Job.Parts[i]);
                }
                TextBoxWindow dialog = new TextBoxWindow(titles, bg, "Edit job");
                dialog.Closed += (o, e) =>
                {
                    if (dialog.CloseResult == WindowResult.OK)
                    {
                        for (int i = 0; i < titles.Length; i++)
                        {
                            job.Job.Parts[i].ExternalID = dialog.textBoxes[i].Text;
                        }
                        mainWindow.Redraw();
                    }
                };
                dialog.Show();
            };
            m.Items.Add(editNameItem);

            var editColourItem = new MenuItem() { Header = "Edit Colour" };
            editColourItem.Click += (o, e) =>
            {
                // The Windows Forms colour is copied channel by channel into a WPF Color, and the
                // brush is frozen so it can no longer be modified. Solution brushes are rebuilt
                // before the redraw.
                System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    System.Drawing.Color c = dialog.Color;
                    System.Windows.Media.Color c2 = System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
                    System.Windows.Media.SolidColorBrush sb = new System.Windows.Media.SolidColorBrush(c2);
                    sb.Freeze();
                    job.Color = c2;
                    job.Brush = sb;
                    mainWindow.mapContainer.CreateSolutionBrushes();
                    mainWindow.Redraw();
                }
            };
            m.Items.Add(editColourItem);

            m.IsOpen = true;
        }
    }

    /// <summary>
    /// Menu entry for assigning one job to one resource. The best insertion is computed once at
    /// construction, and the header shows either its cost change or that it is not feasible. A
    /// click applies that same result; if it was infeasible, the click adds the job through
    /// AddJobToRoute instead. Either way the window then redraws.
    /// </summary>
    internal class AssignMenuItem : MenuItem
    {
        internal Job job;
        internal UIResource res;
        private JobInsertion result;
        private VRSolverDesktopWindow mainWindow;

        internal AssignMenuItem(Job job, UIResource res, VRSolverDesktopWindow mainWindow)
        {
            this.job = job;
            this.res = res;
            this.mainWindow = mainWindow;
            UISolution solution = mainWindow.UISolution;
            Click += AssignMenuItem_Click;
            result = solution.Solution.FindBestInsertion(res.Resource, job);
            Header = VRSolverDesktopWindow.GetResourceID(res.Resource) + " [" + (result.IsFeasible ? "Feasible, Cost=" + result.ObjectiveFunctionChange.ToString() : "Not Feasible") + "]";
        }
        private void AssignMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (result.IsFeasible)
            {
                result.DoInsert();
            }
            else
            {
                mainWindow.UISolution.Solution.AddJobToRoute(res.Resource, job);
            }
            mainWindow.Redraw();
        }
    }
}
