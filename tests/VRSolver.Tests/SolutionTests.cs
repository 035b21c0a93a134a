using VRSolver;
using Xunit;
using static VRSolver.Tests.TestProblems;

namespace VRSolver.Tests;

public class SolutionTests
{
	private static Solution TwoRoutes(Problem problem)
	{
		var solution = new Solution(problem);
		solution.CreateNewRoute("R0", new List<string> { "P1", "P2" });
		solution.CreateNewRoute("R1", new List<string> { "P4" });
		return solution;
	}

	[Fact]
	public void MetricsAndDetailedRouteDescribeTheRoutes()
	{
		var problem = FourDeliveries();
		var solution = TwoRoutes(problem);

		var route = solution.GetDetailedRoute("R0");
		Assert.Equal(new[] { RouteItemType.Start, RouteItemType.Job, RouteItemType.Job, RouteItemType.End }, route.Select(i => i.ItemType));
		Assert.Equal(4, solution.GetRouteLength(problem.GetResource("R0")));
		Assert.Equal(Day.AddHours(8).AddMinutes(10), route[1].ArrivalTime);
		Assert.Equal(Day.AddHours(8).AddMinutes(25), route[2].ArrivalTime);
		Assert.Equal(Day.AddHours(8).AddMinutes(50), route[3].ArrivalTime);
		Assert.Equal(1000, route[1].DistanceToNext);
		Assert.Equal(8, route[2].CurrentLoad["kg"]);
		Assert.Same(route[2], route[1].Next);

		var routeMetrics = solution.GetRouteMetrics("R0");
		Assert.Equal(4000, routeMetrics.TotalDistance);
		Assert.Equal(2, routeMetrics.JobsCount);
		Assert.Empty(routeMetrics.Violations);

		var metrics = solution.GetSolutionMetrics();
		Assert.Equal(2, metrics.ResourceCount);
		Assert.Equal(12000, metrics.TotalDistance);
		Assert.Equal(1, metrics.UnassignedJobsCount);
		Assert.Equal(1, metrics.UnassignedJobPartsCount);
		Assert.Equal(TimeSpan.FromMinutes(15), metrics.JobTimeTotal);
		Assert.Equal(0, metrics.ErrorCountTotal);
		Assert.True(solution.IsJobAssigned(problem.GetJob("J4")));
		Assert.False(solution.IsJobAssigned(problem.GetJob("J3")));
		Assert.Throws<ArgumentException>(() => solution.GetDetailedRoute("R9"));
	}

	[Fact]
	public void MetricsCountViolationsOfARouteBuiltByHand()
	{
		var problem = FourDeliveries();
		problem.GetJobPart("P3").WindowClose = Day.AddHours(8).AddMinutes(20);
		var teardown = Part("teardown", 0, 0);
		teardown.Position = JobPart.RoutePosition.AfterEndNoLocation;
		problem.AddJob(Job("J5", teardown));
		var solution = new Solution(problem);
		solution.CreateNewRoute("R0", new List<string> { "P1", "P2", "P3" });
		Assert.True(solution.InsertJobPart(problem.GetResource("R1"), teardown, 0));

		var metrics = solution.GetSolutionMetrics();

		Assert.Equal(1, metrics.WindowViolationCount);
		Assert.Equal(2, metrics.LoadCapacityViolationCount);
		Assert.Equal(1, metrics.RoutePositionViolationCount);
		Assert.Equal(4, metrics.ErrorCountTotal);
		Assert.Contains(solution.GetRouteMetrics("R0").Violations, v => v.ViolationType == ViolationType.Window);
	}

	[Fact]
	public void SaveAndLoadRoundTripTheSolution()
	{
		var problem = FourDeliveries();
		var solution = TwoRoutes(problem);
		string problemFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
		string solutionFile = Path.ChangeExtension(problemFile, ".sol");
		try
		{
			problem.Save(problemFile);
			solution.Save(solutionFile, problemFile);
			string text = File.ReadAllText(solutionFile);
			Assert.Contains("Route R0 : P1 P2", text);
			Assert.Contains("Route R1 : P4", text);
			Assert.Equal(text, System.Text.Encoding.UTF8.GetString(solution.SaveAsByteArray(problemFile)));

			var loaded = Solution.Load(problemFile, solutionFile);

			Assert.Equal(new[] { "P1", "P2" }, RouteIds(loaded, "R0"));
			Assert.Equal(new[] { "P4" }, RouteIds(loaded, "R1"));
			Assert.Equal(solution.ObjectiveFunctionValue, loaded.ObjectiveFunctionValue);
			Assert.Throws<DirectoryNotFoundException>(() => solution.Save(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "x.sol")));
		}
		finally
		{
			File.Delete(problemFile);
			File.Delete(solutionFile);
		}
	}

	[Fact]
	public void FindBestInsertionPredictsTheChangeThatDoInsertMakes()
	{
		var problem = FourDeliveries();
		var solution = TwoRoutes(problem);
		double before = solution.ObjectiveFunctionValue;

		var insertion = solution.FindBestInsertion(problem.GetResource("R1"), problem.GetJob("J3"));
		Assert.True(insertion.IsFeasible);
		insertion.DoInsert();

		Assert.Equal(new[] { "P3", "P4" }, RouteIds(solution, "R1"));
		Assert.Equal(before + insertion.ObjectiveFunctionChange, solution.ObjectiveFunctionValue, 6);
		Assert.Equal(0, solution.JobsNotAssignedCount);

		var full = solution.FindBestInsertion(problem.GetResource("R0"), problem.GetJob("J3"));
		Assert.False(full.IsFeasible);
		Assert.Equal(0, full.ObjectiveFunctionChange);
	}

	[Fact]
	public void EditingRoutesKeepsAssignmentsAndObjectiveInStep()
	{
		var problem = FourDeliveries();
		var solution = TwoRoutes(problem);
		var r0 = problem.GetResource("R0");
		var r1 = problem.GetResource("R1");
		var copy = solution.Clone();

		Assert.True(solution.AddJobToRoute(r1, problem.GetJob("J3")));
		Assert.Equal(new[] { "P4", "P3" }, RouteIds(solution, "R1"));
		Assert.Equal(0, solution.JobsNotAssignedCount);

		Assert.True(solution.UnassignJobPart(r0, problem.GetJobPart("P1")));
		Assert.True(solution.InsertJobPart(r0, problem.GetJobPart("P1"), 1));
		Assert.Equal(new[] { "P2", "P1" }, RouteIds(solution, "R0"));

		Assert.True(solution.UnassignJobPart(r0, 2));
		Assert.Equal(new[] { "P2" }, RouteIds(solution, "R0"));
		Assert.Equal(1, solution.JobsNotAssignedCount);
		Assert.Throws<ArgumentException>(() => solution.UnassignJobPart(r0, 0));
		Assert.Throws<ArgumentException>(() => solution.UnassignJobPart(r0, problem.GetJobPart("P1")));

		double fresh = new Solution(problem).ObjectiveFunctionValue;
		solution.UnassignAll();
		Assert.Equal(4, solution.JobsNotAssignedCount);
		Assert.Equal(fresh, solution.ObjectiveFunctionValue);

		Assert.Equal(new[] { "P1", "P2" }, RouteIds(copy, "R0"));
		Assert.Equal(1, copy.JobsNotAssignedCount);
	}

	[Fact]
	public void CreateNewRouteRejectsUnknownIds()
	{
		var solution = new Solution(FourDeliveries());

		Assert.Throws<ArgumentException>(() => solution.CreateNewRoute("R9", new List<string>()));
		Assert.Throws<ArgumentException>(() => solution.CreateNewRoute("R0", new List<string> { "P9" }));
	}
}
