/*
 * COM-visible callback interface that receives a message together with a best and a current
 * Solution.
 */
using System.Runtime.InteropServices;

namespace VRSolver
{
    [ComVisible(true)]
    public interface ISolverStatusReceiver
    {
        void MessageFromSolver(string message, Solution bestSolution, Solution currentSolution);
    }
}
