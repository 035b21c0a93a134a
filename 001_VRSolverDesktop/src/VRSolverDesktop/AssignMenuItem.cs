using VRSolver;
using System.Windows.Controls;
using System.Windows;

namespace VRSolverDesktop
{
    /// <summary>
    /// Menu item that assigns a job to a resource, showing the cost of the best insertion
    /// or that the insertion is not feasible.
    /// </summary>
    class AssignMenuItem : System.Windows.Controls.MenuItem
    {
        internal VRSolver.Job job;
        internal UIResource res;

        JobInsertion result;
        MainWindow mainWindow;

        internal AssignMenuItem(Job job, UIResource res, MainWindow mainWindow)
        {
            this.job = job;
            this.res = res;
            this.mainWindow = mainWindow;

            var uiSolution = mainWindow.UISolution;
            this.Click += AssignMenuItem_Click;

            result = uiSolution.Solution.FindBestInsertion(res.Resource, job);
            this.Header = MainWindow.GetReportID(res.Resource) + " [" + (result.IsFeasible ? "Feasible, Cost=" + result.ObjectiveFunctionChange.ToString() : "Not Feasible") + "]";
        }

        private void AssignMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (result.IsFeasible)
                result.DoInsert();
            else
                mainWindow.UISolution.Solution.AddJobToRoute(res.Resource, job);
            mainWindow.Redraw();
        }
    }
}
