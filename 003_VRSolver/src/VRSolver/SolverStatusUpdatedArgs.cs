using System;

namespace VRSolver
{
    /// <summary>
    /// Represents the event of the Solver arriving at a milestone where it may want to "check in"
    /// and get an update on the current status.
    /// </summary>
    public class SolverStatusUpdatedArgs : EventArgs
	{
		/// <summary>Information about a solver status update</summary>
		/// <param name="slvr">The solver associated with this event</param>
		/// <param name="message">A free format message describing the current status of the solver</param>
		/// <param name="bestSolution">The best solution so far</param>
		/// <param name="currentSolution">The current solution being examined</param>
		/// <param name="elapsedTime">The time that has elapsed since solving began</param>
		/// <param name="totalSolutionsGenerated">Total number of solutions that were generated, including this one</param>
		/// <remarks>This class should be treated as read-only</remarks>
		internal SolverStatusUpdatedArgs(Solver slvr, string message, Solution bestSolution, Solution currentSolution, TimeSpan elapsedTime, long totalSolutionsGenerated)
		{
			Solver = slvr;
			Message = message;
			BestSolution = bestSolution;
			CurrentSolution = currentSolution;
			ElapsedTime = elapsedTime;
			TotalSolutionsGenerated = totalSolutionsGenerated;
		}

		/// <summary>
		/// A free format message describing the current status of the solver
		/// </summary>
		public string Message { get; private set; }

		/// <summary>
		/// The best solution so far
		/// </summary>
		public Solution BestSolution { get; private set; }

		/// <summary>
		/// The current solution being examined
		/// </summary>
		public Solution CurrentSolution { get; private set; }

		/// <summary>
		/// The time that has elapsed since solving began
		/// </summary>
		public TimeSpan ElapsedTime { get; private set; }

		/// <summary>
		/// Total number of solutions that were generated, including this one
		/// </summary>
		public long TotalSolutionsGenerated { get; private set; }

		/// <summary>
		/// Solver associated with the current event
		/// </summary>
		public Solver Solver { get; private set; }
	}
}
