using VRSolver;
using Xunit;
using static VRSolver.Tests.TestProblems;

namespace VRSolver.Tests;

public class ProblemTests
{
	[Fact]
	public void BuildsAProblemAndFindsItsParts()
	{
		var problem = FourDeliveries();

		Assert.Equal(4, problem.Jobs.Length);
		Assert.Equal(2, problem.Resources.Length);
		Assert.Equal(4, problem.JobPartsCount);
		Assert.Same(problem.Jobs[2], problem.GetJob("J3"));
		Assert.Same(problem.Resources[1], problem.GetResource("R1"));
		Assert.Same(problem.Jobs[2].Parts[0], problem.GetJobPart("P3"));
		Assert.Throws<ArgumentException>(() => problem.GetJob("nope"));
		Assert.Throws<ArgumentException>(() => problem.GetResource("nope"));
		Assert.Throws<ArgumentException>(() => problem.GetJobPart("nope"));
	}

	[Fact]
	public void RejectsInvalidJobsAndResources()
	{
		var problem = FourDeliveries();

		Assert.Throws<ArgumentException>(() => problem.AddResource(Vehicle("R0")));
		Assert.Throws<ArgumentException>(() => problem.AddJob(Job("J1", Part("other", 1, 1))));
		Assert.Throws<ArgumentException>(() => problem.AddJob(Job("J9", Part("P1", 1, 1))));
		Assert.Throws<ArgumentException>(() => problem.AddJob(Job("J9")));
		Assert.Throws<ArgumentNullException>(() => problem.AddJob(null));

		var noLocation = Part("nowhere", 1, 1);
		noLocation.Loc = null;
		Assert.Throws<ArgumentException>(() => problem.AddJob(Job("J9", noLocation)));

		var setup = Part("setup", 1, 0);
		setup.Loc = null;
		setup.Position = JobPart.RoutePosition.AfterEndNoLocation;
		Assert.Throws<ArgumentException>(() => problem.AddJob(Job("J10", setup, Part("after", 2, 0))));

		var teardown = Part("teardown", 1, 0);
		teardown.Loc = null;
		teardown.Position = JobPart.RoutePosition.AfterEndNoLocation;
		problem.AddJob(Job("J11", Part("first", 2, 0), teardown));
		Assert.Equal(5, problem.Jobs.Length);
		Assert.Equal(-1, problem.GetJobPart("teardown").Loc.Index);
	}

	[Fact]
	public void ConstraintsNeedKnownJobsAndResources()
	{
		var problem = FourDeliveries();

		Assert.Throws<ArgumentException>(() => problem.SetFixAssign("J9", "R0"));
		Assert.Throws<ArgumentException>(() => problem.SetNotAssign("J1", "R9"));
		Assert.Throws<ArgumentException>(() => problem.SetAllowAssign("J9", "R0"));
		Assert.Throws<ArgumentNullException>(() => problem.SetFixAssign((Job)null, problem.Resources[0]));
	}

	[Fact]
	public void SaveAndLoadRoundTripTheProblem()
	{
		var problem = FourDeliveries();
		problem.SetNotAssign("J2", "R1");
		problem.SetFixAssign("J4", "R1");
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
		try
		{
			problem.Save(file);
			var loaded = Problem.Load(file);

			Assert.Equal(File.ReadAllBytes(file), problem.SaveAsByteArray());
			Assert.Equal(new[] { "J1", "J2", "J3", "J4" }, loaded.Jobs.Select(j => j.ID));
			Assert.Equal(new[] { "R0", "R1" }, loaded.Resources.Select(r => r.ID));
			var part = loaded.GetJobPart("P3");
			Assert.Equal(3, part.Loc.Index);
			Assert.Equal(Day.AddHours(17), part.WindowClose);
			Assert.Equal(TimeSpan.FromMinutes(5), part.JobTime);
			Assert.Equal(4, part.LoadChange["kg"]);
			Assert.Equal(10, loaded.GetResource("R0").MaxLoad["kg"]);

			var solution = QuickSolver().Solve(loaded);
			Assert.Equal(0, solution.JobsNotAssignedCount);
			Assert.Contains("P4", RouteIds(solution, "R1"));
			Assert.Contains("P2", RouteIds(solution, "R0"));
		}
		finally
		{
			File.Delete(file);
		}
	}
}
