using System.Text.Json;
using VRSolver;
using Xunit;

namespace VRSolver.Tests;

public class ProblemLoaderTests : IDisposable
{
	private readonly string dir = Path.Combine(Path.GetTempPath(), "loader-" + Guid.NewGuid().ToString("N"));
	private readonly ProblemLoader.ProblemLoader loader = new ProblemLoader.ProblemLoader();

	public ProblemLoaderTests() => Directory.CreateDirectory(dir);

	public void Dispose() => Directory.Delete(dir, true);

	private string Write(string name, params string[] lines)
	{
		string path = Path.Combine(dir, name);
		File.WriteAllLines(path, lines);
		return path;
	}

	private static string Row(params object[] cells) => string.Join("\t", cells);

	private static Solution SolveAndCheckFeasibleJobsAssigned(Problem problem)
	{
		var solution = new Solver { MaximumSolveTime = TimeSpan.FromSeconds(30), MaximumSolutionsGenerated = 5000 }.Solve(problem);
		Assert.Equal(0, solution.GetSolutionMetrics().ErrorCountTotal);
		foreach (var job in problem.Jobs.Where(j => !solution.IsJobAssigned(j)))
			foreach (var resource in problem.Resources)
				Assert.False(solution.Clone().FindBestInsertion(resource, job).IsFeasible, job.ID + " fits on " + resource.ID);
		return solution;
	}

	private static (string Job, string Resource)[] Pairs(Problem problem, string list)
	{
		using var json = JsonDocument.Parse(problem.SaveAsByteArray());
		return json.RootElement.GetProperty(list).EnumerateArray()
			.Select(e => (e.GetProperty("JobID").GetString(), e.GetProperty("ResourceID").GetString())).ToArray();
	}

	private static string ResourceOf(Solution solution, Job job)
	{
		return solution.Problem.Resources.First(r => solution.GetDetailedRoute(r).Any(i => i.ItemType == RouteItemType.Job && i.Job == job)).ID;
	}

	private string LiLimFile()
	{
		return Write("lc101.txt",
			Row(2, 20, 1),
			Row(0, 0, 0, 0, 0, 1000, 0, 0, 0),
			Row(1, 10, 0, 5, 0, 1000, 10, 0, 2),
			Row(2, 20, 0, -5, 0, 1000, 10, 1, 0),
			Row(3, 0, 10, 5, 0, 1000, 10, 0, 4),
			Row(4, 0, 20, -5, 0, 1000, 10, 3, 0),
			Row(5, 100, 100, 5, 0, 5, 10, 0, 6),
			Row(6, 100, 90, -5, 0, 1000, 10, 5, 0));
	}

	[Fact]
	public void LiLimFileLoadsPickupAndDeliveryJobs()
	{
		var problem = loader.LoadInstance(LiLimFile());

		Assert.Equal(new[] { "1", "3", "5" }, problem.Jobs.Select(j => j.ID));
		Assert.Equal(new[] { "0", "1" }, problem.Resources.Select(r => r.ID));
		Assert.Equal(new[] { "1", "2" }, problem.GetJob("1").Parts.Select(p => p.ID));
		var pickup = problem.GetJobPart("5");
		Assert.Equal(new DateTime(2015, 10, 9, 6, 5, 0), pickup.WindowClose);
		Assert.Equal(TimeSpan.FromMinutes(10), pickup.JobTime);
		Assert.Equal(-5, problem.GetJobPart("6").LoadChange["Capacity"]);
		Assert.Equal(20, problem.Resources[0].MaxLoad["Capacity"]);

		var solution = SolveAndCheckFeasibleJobsAssigned(problem);

		Assert.Equal(1, solution.JobsNotAssignedCount);
		Assert.False(solution.IsJobAssigned(problem.GetJob("5")));
		var ids = solution.GetDetailedRoute(ResourceOf(solution, problem.GetJob("1"))).Select(i => i.ID).ToList();
		Assert.True(ids.IndexOf("1") < ids.IndexOf("2"));
		var manual = new Solution(problem);
		manual.CreateNewRoute("0", new List<string> { "1", "2" });
		var route = manual.GetDetailedRoute("0");
		Assert.Equal(TimeSpan.FromMinutes(10), route[0].TravelTimeToNext);
		Assert.Equal(10, route[1].DistanceToNext);
	}

	[Fact]
	public void RopkeFileLoadsJobsVehiclesAndAssignmentRules()
	{
		string file = Write("prob2.txt",
			Row(2, 2, 1, 0, 1000),
			Row(0, 10, 0, 3, 0, 1000, 5, -1, 1, 1, 11),
			Row(1, 20, 0, -3, 0, 1000, 5, 0, -1),
			Row(2, 0, 10, 3, 0, 1000, 5, -1, 3),
			Row(3, 0, 20, -3, 0, 1000, 5, 2, -1),
			Row(10, 0, 0, 0, 0, 10, 0, 2000),
			Row(11, 0, 0, 0, 0, 10, 0, 2000),
			Row(10, 2));

		var problem = loader.LoadInstance(file);

		Assert.Equal(new[] { "0", "2" }, problem.Jobs.Select(j => j.ID));
		Assert.Equal(new[] { "10", "11" }, problem.Resources.Select(r => r.ID));
		Assert.Equal(new[] { "0", "1" }, problem.GetJob("0").Parts.Select(p => p.ID));
		Assert.Equal(new DateTime(2015, 10, 9, 6, 0, 0).AddSeconds(2000), problem.GetResource("10").LatestReturn);
		Assert.Equal(1, problem.GetJobPart("0").Loc.Lat);
		Assert.Contains(("0", "10"), Pairs(problem, "NotAssigns"));
		Assert.Equal(new[] { ("2", "10") }, Pairs(problem, "FixedAssigns"));

		var solution = SolveAndCheckFeasibleJobsAssigned(problem);

		Assert.Equal(0, solution.JobsNotAssignedCount);
		Assert.Equal("11", ResourceOf(solution, problem.GetJob("0")));
		Assert.Equal("10", ResourceOf(solution, problem.GetJob("2")));
		var route = solution.GetDetailedRoute("10");
		Assert.Equal(TimeSpan.FromSeconds(10), route[0].TravelTimeToNext);
	}

	[Fact]
	public void JsonFilesLoadAsPlanningExportOrAsSavedProblem()
	{
		long hour = TimeSpan.TicksPerHour;
		long day = new DateTime(2024, 3, 1).Ticks;
		var travel = new List<object>();
		foreach (string from in new[] { "D", "A", "B" })
			foreach (string to in new[] { "D", "A", "B" })
				travel.Add(new { CoordinateCodeFrom = from, CoordinateCodeTo = to, Duration = from == to ? 0 : hour / 4 });
		var export = new
		{
			PlanningParameters = new { },
			TravelTimes = travel,
			Resources = new[] { new { Shifts = new[] {
				new { Code = "S1", StartCoordinateCode = "D", FinishCoordinateCode = "D", Start = day + 8 * hour, Finish = day + 17 * hour },
				new { Code = "S2", StartCoordinateCode = "D", FinishCoordinateCode = "D", Start = day + 8 * hour, Finish = day + 17 * hour } } } },
			Activities = new object[]
			{
				new { Code = "N1", ActivityType = "Normal", CoordinateCode = "A", FirstArrival = day + 9 * hour, LastArrival = day + 10 * hour, Duration = hour / 2 },
				new { Code = "F1", ActivityType = "Fixed", CoordinateCode = "B", FirstArrival = day + 8 * hour, LastArrival = day + 16 * hour, Duration = hour,
					InputStart = day + 13 * hour, InputFinish = day + 14 * hour, ShiftCode = "S2" },
			},
		};
		string file = Write("export.json", JsonSerializer.Serialize(export));

		var problem = loader.LoadInstance(file);

		Assert.Equal(new[] { "N1", "F1" }, problem.Jobs.Select(j => j.ID));
		Assert.Equal(new[] { "S1", "S2" }, problem.Resources.Select(r => r.ID));
		Assert.Equal(new DateTime(day + 13 * hour), problem.GetJobPart("F1").WindowOpen);
		Assert.Equal(new DateTime(day + 13 * hour), problem.GetJobPart("F1").WindowClose);
		Assert.Equal(new[] { ("F1", "S2") }, Pairs(problem, "FixedAssigns"));

		var solution = SolveAndCheckFeasibleJobsAssigned(problem);
		Assert.Equal(0, solution.JobsNotAssignedCount);
		Assert.Equal("S2", ResourceOf(solution, problem.GetJob("F1")));
		var fixedStop = solution.GetDetailedRoute("S2").Single(i => i.ID == "F1");
		Assert.Equal(new DateTime(day + 14 * hour), fixedStop.DepartureTime);

		foreach (string name in new[] { "saved.json", "saved.vrs", "saved.problem" })
		{
			problem.Save(Path.Combine(dir, name));
			var saved = loader.LoadInstance(Path.Combine(dir, name));
			Assert.Equal(new[] { "N1", "F1" }, saved.Jobs.Select(j => j.ID));
			Assert.Equal(new[] { ("F1", "S2") }, Pairs(saved, "FixedAssigns"));
		}
	}

	[Fact]
	public void DemoFolderLoadsResourcesJobsMatrixAndConstraints()
	{
		Write("Resource.txt", Row("VAN1", "52.0", "-1.0", "08:00", "18:00"), Row("VAN2", "52.0", "-1.0", "08:00", "18:00"));
		Write("Jobs.txt",
			Row("J1", "J1-a", "52.1", "-1.1", "09:00", "12:00", "15"),
			Row("J2", "J2-a", "52.2", "-1.2", "09:00", "17:00", "15"),
			Row("J2", "J2-b", "52.1", "-1.1", "09:00", "17:00", "10"),
			Row("J3", "J3-a", "52.2", "-1.2", "10:00", "11:00", "20"));
		string[] points = { "52.0,-1.0", "52.1,-1.1", "52.2,-1.2" };
		var matrix = new List<string>();
		for (int i = 0; i < points.Length; i++)
			for (int j = 0; j < points.Length; j++)
				if (i != j)
					matrix.Add(Row("VAN1", "x", points[i], points[j], "0", "0", 1000 * Math.Abs(i - j), 600 * Math.Abs(i - j)));
		Write("Matrix.txt", matrix.ToArray());
		Write("NotAssign.txt", Row("J1", "VAN2"));
		Write("FixAssign.txt", Row("J3", "VAN2"));

		var problem = loader.LoadInstance(Path.Combine(dir, "demo1"));

		Assert.Equal(new[] { "J1", "J2", "J3" }, problem.Jobs.Select(j => j.ID));
		Assert.Equal(new[] { "J2-a", "J2-b" }, problem.GetJob("J2").Parts.Select(p => p.ID));
		Assert.Equal(new[] { "VAN1", "VAN2" }, problem.Resources.Select(r => r.ID));
		var part = problem.GetJobPart("J3-a");
		Assert.Equal(new DateTime(2018, 2, 27, 11, 0, 0), part.WindowClose);
		Assert.Equal(TimeSpan.FromMinutes(20), part.JobTime);
		Assert.Equal(new DateTime(2018, 2, 27, 8, 0, 0), problem.GetResource("VAN2").EarliestStart);
		Assert.Contains(("J1", "VAN2"), Pairs(problem, "NotAssigns"));
		Assert.Contains(("J3", "VAN1"), Pairs(problem, "NotAssigns"));
		Assert.Equal(new[] { ("J3", "VAN2") }, Pairs(problem, "FixedAssigns"));

		var solution = SolveAndCheckFeasibleJobsAssigned(problem);
		Assert.Equal(0, solution.JobsNotAssignedCount);
		Assert.Equal("VAN1", ResourceOf(solution, problem.GetJob("J1")));
		Assert.Equal("VAN2", ResourceOf(solution, problem.GetJob("J3")));
		Assert.Equal(TimeSpan.FromMinutes(10), solution.GetDetailedRoute("VAN1")[0].TravelTimeToNext);
	}

	private void WriteTcFolder()
	{
		Write("Resource.txt", Row("Code", "Lat", "Lng", "Earliest", "Latest"),
			Row("VAN1", "52.0", "-1.0", "08:00", "18:00"), Row("VAN2", "52.0", "-1.1", "08:00", "18:00"));
		string[] header = Enumerable.Range(0, 19).Select(i => "c" + i).ToArray();
		Write("Jobs.txt", Row(header),
			Row("V1", "27/02/2018", "09:00", "12:00", "15", "52.1", "-1.1", "", "", "", "", "0", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL"),
			Row("V2", "27/02/2018", "10:00", "13:00", "15", "52.2", "-1.2", "", "", "", "", "0", "R2", "KEY1", "08:00", "10:00", "52.3", "-1.3", "KEY1"));
		string[] codes = { "VAN1", "VAN2", "V1", "V2", "KEY1" };
		var matrix = new List<string> { Row(Enumerable.Range(0, 12).Select(i => "m" + i).ToArray()) };
		foreach (string from in codes)
			foreach (string to in codes)
				if (from != to)
					matrix.Add(Row("", "", "", "", 5000, from, "", "", 600, to, "", ""));
		Write("Matrix.txt", matrix.ToArray());
		Write("ResourceSkills.txt", Row("Job", "Resource"), Row("V1", "VAN1"), Row("V2", "VAN2"));
	}

	[Fact]
	public void TcFolderLoadsVersionOneWithAPickupPartForEveryJob()
	{
		WriteTcFolder();

		var problem = loader.LoadInstance(Path.Combine(dir, "tc_v1_test.txt"));

		Assert.Equal(new[] { "V1", "V2" }, problem.Jobs.Select(j => j.ID));
		Assert.Equal(new[] { "NULL-1", "V1" }, problem.GetJob("V1").Parts.Select(p => p.ID));
		Assert.Equal(new[] { "KEY1", "V2", "R2" }, problem.GetJob("V2").Parts.Select(p => p.ID));
		Assert.Equal(new DateTime(2018, 2, 27, 10, 0, 0), problem.GetJobPart("KEY1").WindowClose);
		Assert.Equal(TimeSpan.FromMinutes(20), problem.GetJobPart("KEY1").JobTime);
		Assert.Equal(new DateTime(2018, 2, 27, 12, 0, 0), problem.GetJobPart("NULL-1").WindowClose);
		Assert.Contains(("V1", "VAN2"), Pairs(problem, "NotAssigns"));
		Assert.DoesNotContain(("V1", "VAN1"), Pairs(problem, "NotAssigns"));

		var solution = SolveAndCheckFeasibleJobsAssigned(problem);

		Assert.Equal(0, solution.JobsNotAssignedCount);
		Assert.Equal("VAN1", ResourceOf(solution, problem.GetJob("V1")));
		Assert.Equal("VAN2", ResourceOf(solution, problem.GetJob("V2")));
		Assert.Equal(10, solution.GetRouteMetrics("VAN1").TotalDistance);
	}

	[Fact]
	public void TcFolderLoadsVersionTwoWithPickupPartsOnlyWhereGiven()
	{
		WriteTcFolder();

		var problem = loader.LoadInstance(Path.Combine(dir, "tc_v2_test.txt"));

		Assert.Equal(new[] { "V1" }, problem.GetJob("V1").Parts.Select(p => p.ID));
		Assert.Equal(new[] { "KEY1", "V2", "R2" }, problem.GetJob("V2").Parts.Select(p => p.ID));
		Assert.Equal(new DateTime(2018, 2, 28), problem.GetJobPart("R2").WindowClose);

		var solution = SolveAndCheckFeasibleJobsAssigned(problem);

		Assert.Equal(0, solution.JobsNotAssignedCount);
		Assert.Equal("VAN2", ResourceOf(solution, problem.GetJob("V2")));
	}

	[Fact]
	public void LoadSolutionReadsASavedSolutionOntoTheProblem()
	{
		string problemFile = LiLimFile();
		var problem = loader.LoadInstance(problemFile);
		var solution = new Solution(problem);
		solution.CreateNewRoute("1", new List<string> { "3", "1", "2", "4" });
		string solutionFile = Path.Combine(dir, "lc101.sol");
		solution.Save(solutionFile, problemFile);

		var loaded = loader.LoadSolution(problemFile, solutionFile);

		Assert.Equal(new[] { "3", "1", "2", "4" }, loaded.GetDetailedRoute("1").Where(i => i.ItemType == RouteItemType.Job).Select(i => i.ID));
		Assert.Equal(1, loaded.JobsNotAssignedCount);
		Assert.Equal(solution.ObjectiveFunctionValue, loaded.ObjectiveFunctionValue);
	}
}
