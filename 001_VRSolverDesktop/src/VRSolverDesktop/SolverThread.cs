/*
 * Runs the solver on a named background thread and reports back to the main window when it
 * finishes. AbortSolving only sets the solver's Stop flag, so how fast solving ends depends on the
 * solver.
 */
using System;
using System.Threading;
using VRSolver;

namespace VRSolverDesktop;

internal class SolverThread
{
    private Thread solverThread;
    internal VRSolver.Solver solver { get; }
    private VRSolver.Solution solution;
    internal MainWindow mainWindow;
    private DateTime start;

    internal SolverThread(VRSolver.Solver solver, MainWindow mainWindow, Solution solution)
    {
        this.solution = solution;
        this.mainWindow = mainWindow;
        this.solver = solver;
    }
    internal void Start()
    {
        start = DateTime.UtcNow;
        ThreadStart ts = new ThreadStart(SolverThreadFunction);
        solverThread = new Thread(ts);
        solverThread.Name = "Solver";
        solverThread.Start();
    }
    internal void SolverThreadFunction()
    {
        // Blocks this worker thread until solving ends; the 500 ms sleep delays the report.
        VRSolver.Solution TempSolution = solver.Solve(solution);
        Thread.Sleep(500);
        string str = solver.SolvingSummary;

        if (mainWindow != null)
        {
            // Called on the solver thread, not the UI thread.
            mainWindow.SolverFinished(str, TempSolution);
        }
    }
    internal void AbortSolving()
    {
        solver.Stop = true;
    }
}
