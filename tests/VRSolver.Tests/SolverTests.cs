using VRSolver;
using Xunit;
using static VRSolver.Tests.TestProblems;

namespace VRSolver.Tests;

public class SolverTests
{
	[Fact]
	public void SolveAssignsEveryFeasibleJobWithinWindowsCapacityAndOrder()
	{
		var problem = new Problem();
		problem.SetTravelTimes(LineMatrix(6));
		problem.AddResource(Vehicle("R0"));
		problem.AddResource(Vehicle("R1"));
		problem.AddJob(Job("PD", Part("PD-pickup", 4, 8), Part("PD-delivery", 1, -8)));
		problem.AddJob(Job("Afternoon", Part("Afternoon", 2, 0, 12, 17)));
		problem.AddJob(Job("Small", Part("Small", 3, 2)));
		problem.AddJob(Job("Early", Part("Early", 5, 1, 6, 7)));
		var solver = QuickSolver();

		var solution = solver.Solve(problem);

		Assert.Equal(1, solution.JobsNotAssignedCount);
		Assert.False(solution.IsJobAssigned(problem.GetJob("Early")));
		Assert.True(solution.IsJobAssigned(problem.GetJob("PD")));
		Assert.Equal(0, solution.GetSolutionMetrics().ErrorCountTotal);
		foreach (var resource in problem.Resources)
		{
			var route = solution.GetDetailedRoute(resource);
			double load = 0;
			foreach (var item in route.Where(i => i.ItemType == RouteItemType.Job))
			{
				Assert.True(item.ArrivalTime <= item.JobPart.WindowClose);
				Assert.True(item.DepartureTime >= item.JobPart.WindowOpen + item.ServiceTime);
				load += item.LoadChange["kg"];
				Assert.InRange(load, 0, 10);
			}
			var ids = route.Select(i => i.ID).ToList();
			if (ids.Contains("PD-pickup"))
				Assert.True(ids.IndexOf("PD-pickup") < ids.IndexOf("PD-delivery"));
		}
		Assert.True(solver.TotalSolutionsGenerated >= 20000);
		Assert.True(solver.SolveDuration > TimeSpan.Zero);
		Assert.Contains("max solution evaluations reached", solver.SolvingSummary);
	}

	[Fact]
	public void SolveUsesTheCheapestRoutes()
	{
		var problem = FourDeliveries();

		var solution = QuickSolver().Solve(problem);

		// capacity 10 allows two 4 kg jobs a route: {1,2} and {3,4} cost 4 km + 8 km plus two uses of 10000
		Assert.Equal(0, solution.JobsNotAssignedCount);
		Assert.Equal(12000, solution.TotalDistance);
		Assert.Equal(32000, solution.ObjectiveFunctionValue);
		var pairs = problem.Resources.Select(r => string.Join(",", RouteIds(solution, r.ID).OrderBy(id => id))).OrderBy(s => s);
		Assert.Equal(new[] { "P1,P2", "P3,P4" }, pairs);

		problem.AddJob(Job("J5", Part("P5", 1, 4)));
		Assert.Equal(1, QuickSolver().Solve(problem).JobsNotAssignedCount);
	}

	[Fact]
	public void SolverHonoursFixNotAndAllowAssignments()
	{
		var problem = FourDeliveries();
		problem.AddResource(Vehicle("R2"));
		problem.SetFixAssign("J1", "R2");
		problem.SetNotAssign("J2", "R0");
		problem.SetNotAssign("J2", "R1");
		problem.SetNotAssign("J2", "R2");
		problem.SetNotAssign("J3", "R0");
		problem.SetAllowAssign("J3", "R0");
		problem.SetNotAssign(problem.GetJob("J4"), problem.GetResource("R1"));
		problem.SetAllowAssign(problem.GetJob("J4"), problem.GetResource("R1"));

		var solution = QuickSolver().Solve(problem);

		Assert.Contains("P1", RouteIds(solution, "R2"));
		Assert.False(solution.IsJobAssigned(problem.GetJob("J2")));
		Assert.True(solution.IsJobAssigned(problem.GetJob("J3")));
		Assert.True(solution.IsJobAssigned(problem.GetJob("J4")));
		Assert.Equal(1, solution.JobsNotAssignedCount);
	}

	[Fact]
	public void StatusUpdatesReachTheReceiverAndStopEndsTheSearch()
	{
		var problem = FourDeliveries();
		var solver = new Solver { MaximumSolveTime = TimeSpan.FromMinutes(5), RandomSeed = 3 };
		var receiver = new StoppingReceiver(solver);
		solver.SolverStatusReceiver = receiver;
		int events = 0;
		solver.SolverStatusUpdated += (sender, e) =>
		{
			events++;
			Assert.Same(solver, e.Solver);
			Assert.NotNull(e.BestSolution);
		};

		var solution = solver.Solve(new Solution(problem));

		Assert.True(receiver.Messages > 0);
		Assert.Equal(receiver.Messages, events);
		Assert.True(solver.SolveDuration < TimeSpan.FromMinutes(1));
		Assert.Contains("manually stopped", solver.SolvingSummary);
		Assert.Equal(0, solution.JobsNotAssignedCount);
	}

	private class StoppingReceiver : ISolverStatusReceiver
	{
		private readonly Solver solver;
		public int Messages;

		public StoppingReceiver(Solver solver) => this.solver = solver;

		public void MessageFromSolver(string message, Solution bestSolution, Solution currentSolution)
		{
			Assert.Contains("Solutions generated", message);
			Messages++;
			if (currentSolution.JobsNotAssignedCount == 0)
				solver.Stop = true;
		}
	}
}
