using VRSolver;

namespace VRSolver.Tests;

/// <summary>Small problems on a line of locations: location i is i km and 10*i minutes from location 0.</summary>
internal static class TestProblems
{
	internal static readonly DateTime Day = new DateTime(2024, 1, 1);

	internal static TravelTime[,,] LineMatrix(int count)
	{
		var matrix = new TravelTime[1, count, count];
		for (int i = 0; i < count; i++)
			for (int j = 0; j < count; j++)
				matrix[0, i, j] = new TravelTime(TimeSpan.FromMinutes(10 * Math.Abs(i - j)), 1000 * Math.Abs(i - j));
		return matrix;
	}

	internal static Resource Vehicle(string id, double capacity = 10)
	{
		return new Resource
		{
			ID = id,
			EarliestStart = Day.AddHours(8),
			LatestStart = Day.AddHours(8),
			LatestReturn = Day.AddHours(18),
			StartLocation = new Location(0),
			EndLocation = new Location(0),
			MaxLoad = new Dictionary<string, double> { { "kg", capacity } },
		};
	}

	internal static JobPart Part(string id, int location, double kg, int openHour = 8, int closeHour = 17)
	{
		return new JobPart
		{
			ID = id,
			Loc = new Location(location),
			WindowOpen = Day.AddHours(openHour),
			WindowClose = Day.AddHours(closeHour),
			JobTime = TimeSpan.FromMinutes(5),
			LoadChange = new Dictionary<string, double> { { "kg", kg } },
		};
	}

	internal static Job Job(string id, params JobPart[] parts) => new Job { ID = id, Parts = parts };

	/// <summary>Two vehicles of capacity 10, four single-part jobs of 4 kg at locations 1..4.</summary>
	internal static Problem FourDeliveries()
	{
		var problem = new Problem();
		problem.SetTravelTimes(LineMatrix(5));
		problem.AddResource(Vehicle("R0"));
		problem.AddResource(Vehicle("R1"));
		for (int i = 1; i <= 4; i++)
			problem.AddJob(Job("J" + i, Part("P" + i, i, 4)));
		return problem;
	}

	internal static Solver QuickSolver() => new Solver { MaximumSolveTime = TimeSpan.FromSeconds(30), MaximumSolutionsGenerated = 20000, RandomSeed = 1 };

	internal static string[] RouteIds(Solution solution, string resourceId)
	{
		return solution.GetDetailedRoute(resourceId).Where(item => item.ItemType == RouteItemType.Job).Select(item => item.ID).ToArray();
	}
}
