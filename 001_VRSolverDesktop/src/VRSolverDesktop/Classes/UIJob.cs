/*
 * Wraps a solver Job as a table row whose text is the window's job label.
 */
using VRSolver;

namespace VRSolverDesktop;

internal class UIJob : UIItem
{
    internal Job Job;
    internal UIJob(Job job) { Job = job; }

    public override string ToString()
    {
        return VRSolverDesktopWindow.GetJobTableLabel(Job);
    }
}
