/*
 * Improves a vehicle routing solution by repeated local search, large-neighbourhood
 * destroy-and-repair, and random perturbation with periodic full rebuilds. It keeps going until a
 * stop request, the deadline, the solution budget or the iteration limit is reached. Solve builds
 * the shared assignment matrix and nearest-job lists, inserts unassigned jobs, and then loops:
 * perturb a copy of the accepted solution with Disrupt, run Improve, and accept the result only if
 * its objective is lower. Improve cycles the six move operators through RunImprovers, then runs
 * RunLns, which removes related or random jobs and repairs with two operators. Every operator
 * edits RouteBuilder routes in place by removing job nodes and probing insertions, and it restores
 * the saved parts with AppendJobParts when a move is refused. All randomness comes from one Random
 * reseeded from RandomSeed at the start of each Solve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Gating;

#nullable disable 
namespace VRSolver;

/// <summary>
/// Solve resets all per-run state before searching, so one instance can be reused for another Solve
/// call after the previous one returns.
/// </summary>
public class Solver
{
  /// <summary>
  /// Caps the outer iterations of Solve; zero or a negative value means no cap, as the main loop
  /// condition shows.
  /// </summary>
  internal int iterationLimit;
  /// <summary>
  /// When true, the main loop, Improve, DetectSharedDepots and SwapRoutes write progress lines
  /// through ConsoleLog.
  /// </summary>
  private bool verbose = true;
  /// <summary>
  /// Improvement counts per operator, indexed like improvers; Solve reallocates it, and
  /// RunImprovers adds to it only when called with countUsage.
  /// </summary>
  internal int[] operatorUsageCounts;
  /// <summary>
  /// Full operator cycle used by Improve; the array order is the order RunImprovers tries them in,
  /// the index into operatorUsageCounts, and the N number in the stage text.
  /// </summary>
  private Solver.Improver[] improvers;
  /// <summary>
  /// Size of the ring of objective values that RunLns compares each repaired solution against; the
  /// slot used is the attempt count modulo this length.
  /// </summary>
  private const int LnsHistoryLength = 2000;
  /// <summary>
  /// Repair pair used inside RunLns: insertion of removed jobs first, then reordering within the
  /// touched routes.
  /// </summary>
  private Solver.Improver[] lnsImprovers;
  /// <summary>
  /// Starting minimum LNS iteration count; Solve, full rebuilds and stalled iterations reset
  /// LnsIterations to this value.
  /// </summary>
  private const int InitialLnsIterations = 3000;
  /// <summary>
  /// RunLns keeps going until this many iterations pass without a new best, and afterwards the same
  /// amount is added to or taken from LnsIterations.
  /// </summary>
  private const int LnsPatience = 1250;
  /// <summary>
  /// Lower bound of the related-removal size: RunLns draws Next(27) + 4, which gives 4 to 30.
  /// </summary>
  private const int MinRelatedRemovals = 4;
  /// <summary>
  /// Length of each nearest-job list kept by BuildNearestJobs.
  /// </summary>
  private const int NearestJobCount = 30;
  /// <summary>
  /// Together with MaxRandomRemovals, this matches the 20 to 80 attempts that RunLns draws with
  /// Next(61) + 20; Solve also uses it as the floor on disruption size.
  /// </summary>
  private const int MinRandomRemovals = 20;
  private const int MaxRandomRemovals = 80;
  /// <summary>
  /// Chance that an LNS iteration uses related removal rather than random removal.
  /// </summary>
  private const double StrategyProbability = 0.5;
  /// <summary>
  /// Once RestartsWithoutImprovement reaches this count, the next Solve iteration rebuilds from an
  /// empty solution instead of perturbing the current one.
  /// </summary>
  private const int RestartLimit = 10;
  /// <summary>
  /// Added to DisruptionPercent whenever an iteration ends with exactly the current objective, so
  /// perturbations grow while the search is stuck.
  /// </summary>
  private const double DisruptionStep = 0.05;
  /// <summary>
  /// A fraction of the job count rather than a percentage: 0.05 of 400 jobs gives 20 disruptions,
  /// which then meets the floor of MinRandomRemovals.
  /// </summary>
  private const double InitialDisruptionPercent = 0.05;
  private const int SmallRouteStops = 4;

  /// <summary>
  /// Binds the operator delegates to this instance, so they share its Rng, Matrix, counters and
  /// stop state.
  /// </summary>
  public Solver()
  {
    this.improvers = new Solver.Improver[6]
    {
      new Solver.Improver(this.InsertUnassignedJobs),
      new Solver.Improver(this.ReinsertWithinRoute),
      new Solver.Improver(this.RelocateJobs),
      new Solver.Improver(this.SwapJobs),
      new Solver.Improver(this.ChainExchange),
      new Solver.Improver(this.SwapRoutes)
    };
    this.lnsImprovers = new Solver.Improver[2]
    {
      new Solver.Improver(this.InsertUnassignedJobs),
      new Solver.Improver(this.ReinsertWithinRoute)
    };
  }

  /// <summary>
  /// Setting true makes a running Solve finish; the loops poll IsStopped between moves, so the stop
  /// takes effect at the next check.
  /// </summary>
  public bool Stop
  {
    get => this.IsStopped;
    set => this.IsStopped = value;
  }

  /// <summary>
  /// Each Solve creates a new Random from this seed, so the random sequence starts over on every
  /// call.
  /// </summary>
  public int RandomSeed { get; set; } = 1;

  /// <summary>
  /// Optional; when neither this nor SolverStatusUpdated is set, ReportStatus returns at once and
  /// also skips its best-solution tracking.
  /// </summary>
  public ISolverStatusReceiver SolverStatusReceiver { get; set; }

  public event EventHandler<SolverStatusUpdatedArgs> SolverStatusUpdated;

  /// <summary>
  /// Solve sets Deadline to its start time plus this value; the default is ten minutes.
  /// </summary>
  public TimeSpan MaximumSolveTime { get; set; } = new TimeSpan(0, 10, 0);

  public long TotalSolutionsGenerated => this.SolutionsGenerated;

  /// <summary>
  /// Budget on SolutionsGenerated; a negative value, the default, disables the check.
  /// </summary>
  public long MaximumSolutionsGenerated { get; set; } = -1;

  public string SolvingSummary { get; private set; }

  public TimeSpan SolveDuration { get; private set; }

  private DateTime StartTime { get; set; }

  private DateTime Deadline { get; set; }

  private DateTime LastStatusUpdate { get; set; }

  private bool ResourcesShareLocations { get; set; } = true;

  private Random Rng { get; set; }

  private Solution BestSolution { get; set; }

  /// <summary>
  /// Starts true and is set false by Solve, so it reads true before any solve or after a stop
  /// request.
  /// </summary>
  private bool IsStopped { get; set; } = true;

  private long SolutionsGenerated { get; set; }

  /// <summary>
  /// Number of the outer Solve iteration; the initial construction and improvement count as
  /// iteration 1.
  /// </summary>
  private int IterationCount { get; set; }

  /// <summary>
  /// Counts Solve iterations since the last accepted improvement; reaching RestartLimit triggers a
  /// full rebuild, which sets it to -1.
  /// </summary>
  private int RestartsWithoutImprovement { get; set; }

  /// <summary>
  /// For each job index, its nearest jobs by distance between first-part locations, built once per
  /// Solve.
  /// </summary>
  private Job[][] NearestJobs { get; set; }

  /// <summary>
  /// Number of generated solutions between objective recomputations; RefreshObjectiveIfDue halves
  /// or doubles it, and Solve resets it to 100000.
  /// </summary>
  private long RefreshInterval { get; set; } = 100000;

  private long LastRefreshAt { get; set; }

  private double DisruptionPercent { get; set; }

  private int LnsIterations { get; set; }

  private AssignmentMatrix Matrix { get; set; }

  private static void CheckAssignments(Solution solution)
  {
    for (int jobIndex = 0; jobIndex < solution.Problem.Jobs.Length; ++jobIndex)
    {
      if (solution.IsJobAssigned(jobIndex))
      {
        Job job = solution.Problem.Jobs[jobIndex];
        foreach (RouteNode node in FindJobNodes(solution.GetRouteByJob(job), job))
        {
          if (node == null)
            ConsoleLog.WriteWarning("Warning : vertices[x]==null @ CheckAssignments");
        }
      }
    }
  }

  private static (bool, double) CheckRoute(RouteBuilder route)
  {
    Problem problem = route.ParentSolution.Problem;
    double distance = 0.0;
    RouteNode node = route.HeadNode.Next;
    double[] load = new double[route.HeadNode.Load.Values.Length];
    for (int index = 0; index < load.Length; ++index)
      load[index] = route.HeadNode.Load.Values[index];
    long time = problem.LeaveStartLocationAsLateAsPossible ? route.VehicleResource.EarliestStartTicks : node.Previous.FinishTicks;
    do
    {
      RouteNode from = node.Previous;
      TravelTime travel = problem.GetTimeDistance(route.VehicleResource, RouteBuilder.FindBackwardLocation(from), node.Location);
      distance += travel.Distance;
      long arrival = time + travel.Time;
      if (!node.JobPart.IsArrivalFeasible(arrival))
        return (false, distance);
      LoadVector.AddInto(load, node.JobPart.Loads.Values);
      if (!route.VehicleResource.IsLoadFeasible(load))
        return (false, distance);
      time = Math.Max(arrival, node.JobPart.WindowStartTicks) + node.JobPart.GetJobTime(route.VehicleResource);
      node = node.Next;
    }
    while (node != null);
    if (DoubleComparer.IsNotEqual(distance, route.TotalDistance))
      return (false, distance);
    return (true, distance);
  }

  private static void CheckRouteDistance(RouteBuilder route)
  {
    double distance = 0.0;
    RouteNode node = route.HeadNode.Next;
    Problem problem = route.ParentSolution.Problem;
    for (; node != null; node = node.Next)
    {
      RouteNode from = node.Previous;
      TravelTime travel = problem.GetTimeDistance(route.VehicleResource, RouteBuilder.FindBackwardLocation(from), node.Location);
      distance += travel.Distance;
    }
    if (DoubleComparer.IsNotEqual(route.TotalDistance, distance))
      ConsoleLog.WriteWarning("Tour distance incorrect(" + route.TotalDistance.ToString() + ", " + distance.ToString() + ")");
  }

  private static bool CheckDistances(Solution solution)
  {
    double total = 0.0;
    foreach (RouteBuilder route in solution.Routes)
    {
      (bool feasible, double distance) = CheckRoute(route);
      if (!feasible)
        return false;
      total += distance;
    }
    if (DoubleComparer.IsNotEqual(total, solution.TotalDistance))
      return false;
    return true;
  }

  private static void CheckTimeConstraints(Solution solution)
  {
    foreach (RouteBuilder route in solution.Routes)
    {
      long originalEndTime = route.AnchorNode.ArrivalTicks;
      long arrivalTime = !solution.Problem.LeaveStartLocationAsLateAsPossible ? route.HeadNode.ArrivalTicks : route.ComputeLatestStart();
      RouteNode node = route.HeadNode.Next;
      do
      {
        RouteNode from = node.Previous;
        TravelTime travel = route.ParentSolution.Problem.GetTimeDistance(route.VehicleResource, RouteBuilder.FindBackwardLocation(from), node.Location);
        arrivalTime = from.JobPart.GetJobTime(route.VehicleResource) + Math.Max(arrivalTime, from.JobPart.WindowStartTicks) + travel.Time;
        node = node.Next;
      }
      while (node != null);
      if (route.VehicleResource.MaxDrivingTime.Ticks >= 0L && route.DrivingTicks > route.VehicleResource.MaxDrivingTime.Ticks)
        ConsoleLog.WriteWarning("Warning: CheckTimeConstraints violation (tour.DrivingTime > tour.Resource.MaxDrivingTime.Ticks)");
      if (originalEndTime != arrivalTime)
        ConsoleLog.WriteWarning("Warning: CheckTimeConstraints violation (originalEndtime != arrivalTime) " + (originalEndTime - arrivalTime).ToString());
      if (route.VehicleResource.MaxWorkTime.Ticks >= 0L && route.WorkTimeTicks > route.VehicleResource.MaxWorkTime.Ticks)
        ConsoleLog.WriteWarning("Warning: CheckTimeConstraints violation (tour.WorkTime > tour.Resource.MaxWorkTime.Ticks)");
    }
  }

  private static void FixCurrentAssignments(Solution solution)
  {
    for (int jobIndex = 0; jobIndex < solution.Problem.Jobs.Length; ++jobIndex)
    {
      if (solution.IsJobAssigned(jobIndex))
      {
        Job job = solution.Problem.Jobs[jobIndex];
        RouteBuilder route = solution.GetRouteByJob(job);
        solution.Problem.SetFixAssign(job, route.VehicleResource);
      }
    }
  }

  /// <summary>
  /// Sets every element; used for the LNS history ring and for the all-routes mask in
  /// InsertUnassignedJobs.
  /// </summary>
  internal static void Fill<T>(T[] array, T value)
  {
    for (int index = 0; index < array.Length; ++index)
      array[index] = value;
  }

  /// <summary>
  /// Fisher–Yates shuffle from the back: with 3 items it swaps index 2 with a random index in 0..2,
  /// then index 1 with one in 0..1; lists of 0 or 1 items are left unchanged.
  /// </summary>
  internal static void Shuffle<T>(Random random, IList<T> list)
  {
    int count = list.Count;
    while (count > 1)
    {
      int other = random.Next(count--);
      T last = list[count];
      T picked = list[other];
      list[other] = last;
      list[count] = picked;
    }
  }

  /// <summary>
  /// True once either the deadline has passed or the generation budget is used; every search loop
  /// checks it together with IsStopped.
  /// </summary>
  private bool IsLimitReached() => this.IsTimeUp() || this.IsSolutionLimitReached();

  private bool IsSolutionLimitReached()
  {
    return this.MaximumSolutionsGenerated >= 0L && this.SolutionsGenerated >= this.MaximumSolutionsGenerated;
  }

  /// <summary>
  /// Compares against UtcNow, because Solve also sets StartTime and Deadline from UtcNow.
  /// </summary>
  private bool IsTimeUp() => DateTime.UtcNow > this.Deadline;

  /// <summary>
  /// Publishes a progress message to the receiver and the event, throttled to one message per 100
  /// ms, using the best-so-far and the solution being worked on.
  /// </summary>
  private void ReportStatus(string stage, Solution current)
  {
    if (this.SolverStatusReceiver == null && this.SolverStatusUpdated == null)
      return;
    // Best tracking happens here only when a listener exists; Solve also updates BestSolution
    // itself after each accepted iteration.
    if (DoubleComparer.IsLess(current.TotalObjectiveFunctionValue, this.BestSolution.TotalObjectiveFunctionValue))
      this.BestSolution.CopyStructure(current);
    // Throttle: calls within 100 ms of the last message return after the best-solution update, so
    // it still runs at that rate.
    if (DateTime.UtcNow.Subtract(this.LastStatusUpdate).TotalMilliseconds < 100.0)
      return;
    this.LastStatusUpdate = DateTime.UtcNow;
    TimeSpan elapsed = DateTime.UtcNow - this.StartTime;
    // Guards the division when no time has elapsed yet, giving a rate of 0.
    double rate = elapsed.TotalSeconds > 0.0 ? this.SolutionsGenerated / elapsed.TotalSeconds : 0.0;
    string message = "Best solution so far : " + this.DescribeSolution(this.BestSolution) + Environment.NewLine + Environment.NewLine + "Current iteration best so far : " + this.DescribeSolution(current) + Environment.NewLine + Environment.NewLine + "Solutions generated : " + this.SolutionsGenerated.ToString("#,#", CultureInfo.InvariantCulture) + Environment.NewLine + "Solutions/second : " + rate.ToString("#,#", CultureInfo.InvariantCulture) + Environment.NewLine + stage + Environment.NewLine;
    this.SolverStatusReceiver?.MessageFromSolver(message, this.BestSolution, current);
    this.SolverStatusUpdated?.Invoke(this, new SolverStatusUpdatedArgs(this, message, this.BestSolution, current, elapsed, this.SolutionsGenerated));
  }

  /// <summary>
  /// Formats a minute count as hours and zero-padded minutes: 125 gives "2h05", 130 gives "2h10",
  /// 60 gives "1h", and 45 gives just "45".
  /// </summary>
  private static string FormatMinutes(int totalMinutes)
  {
    int hours = totalMinutes / 60;
    int minutes = totalMinutes % 60;
    if (hours > 0)
    {
      if (minutes > 0)
      {
        if (minutes < 10)
          return hours.ToString() + "h0" + minutes.ToString();
        return hours.ToString() + "h" + minutes.ToString();
      }
      return hours.ToString() + "h";
    }
    return minutes.ToString();
  }

  /// <summary>
  /// Locates every part of a job in route order: it finds the first part, then searches forward
  /// from the node after each match, so parts are expected in part order along the route.
  /// </summary>
  private static RouteNode[] FindJobNodes(RouteBuilder route, Job job)
  {
    RouteNode[] nodes = new RouteNode[job.Parts.Length];
    RouteNode node = route.FindNode(job.Parts[0]);
    nodes[0] = node;
    for (int index = 1; index < nodes.Length; ++index)
    {
      RouteNode found = route.FindNodeFrom(node.Next, job.Parts[index]);
      nodes[index] = found;
      node = found;
    }
    return nodes;
  }

  /// <summary>
  /// Identity list 0..n-1 over job indexes, which callers shuffle to visit jobs in random order.
  /// </summary>
  private int[] CreateJobIndexes(Solution solution)
  {
    int[] indexes = new int[solution.Problem.Jobs.Length];
    for (int index = 0; index < indexes.Length; ++index)
      indexes[index] = index;
    return indexes;
  }

  /// <summary>
  /// For n job nodes, returns n-1 parts: the part just before each node from the second onward.
  /// Together with the node before the first one, this is what AppendJobParts takes to put a
  /// removed job back.
  /// </summary>
  private JobPart[] CollectParts(RouteNode[] nodes)
  {
    JobPart[] parts = new JobPart[nodes.Length - 1];
    for (int index = 0; index < parts.Length; ++index)
      parts[index] = nodes[index + 1].Previous.JobPart;
    return parts;
  }

  /// <summary>
  /// Keeps only routes that hold something other than breaks; perturbation and random removal pick
  /// from this list.
  /// </summary>
  private List<RouteBuilder> GetUsedRoutes(Solution solution)
  {
    List<RouteBuilder> routes = new List<RouteBuilder>(solution.Routes.Length);
    for (int index = 0; index < solution.Routes.Length; ++index)
    {
      RouteBuilder route = solution.Routes[index];
      if (!route.HasOnlyBreaks())
        routes.Add(route);
    }
    return routes;
  }

  /// <summary>
  /// Multi-line text shared by status messages and the final summary; the plural "s" is dropped
  /// only when exactly one job is unassigned.
  /// </summary>
  private string DescribeSolution(Solution solution)
  {
    return "\n       " + solution.ResourcesUsedCount.ToString() + " routes\n       " + solution.JobsNotAssignedCount.ToString() + " job" + (solution.JobsNotAssignedCount != 1 ? "s" : "") + " not assigned\n       " + solution.TotalDistance.ToString("0.00", CultureInfo.InvariantCulture) + " distance\n       " + FormatMinutes((int) solution.TotalWorkTime.TotalMinutes) + " work time (" + solution.TotalWorkTime.TotalMinutes.ToString("0.00", CultureInfo.InvariantCulture) + ")\n       " + solution.TotalObjectiveFunctionValue.ToString("#,##0.00", CultureInfo.InvariantCulture) + " objective function";
  }

  /// <summary>
  /// The stop reason is chosen in this order: a manual stop, then the deadline, then the solution
  /// budget; otherwise no reason is appended.
  /// </summary>
  private string BuildSummary()
  {
    StringBuilder summary = new StringBuilder("Solving finished");
    if (this.IsStopped)
      summary.AppendLine(" (manually stopped)");
    else if (this.IsTimeUp())
      summary.AppendLine(" (max search time reached)");
    else if (this.IsSolutionLimitReached())
      summary.AppendLine(" (max solution evaluations reached)");
    else
      summary.AppendLine();
    summary.AppendLine("---------------------------------------------------" + Environment.NewLine + "Best solution found : " + this.DescribeSolution(this.BestSolution) + Environment.NewLine + "---------------------------------------------------");
    summary.Append("Solutions found : ");
    summary.AppendLine(this.SolutionsGenerated.ToString("#,#", CultureInfo.InvariantCulture));
    summary.Append("Time elapsed : ");
    TimeSpan elapsed = DateTime.UtcNow - this.StartTime;
    // Days, hours and minutes are written only when non-zero, and seconds always are: 3725 s
    // prints "1 hours, 2 minutes, 5 seconds".
    if (elapsed.Days != 0)
      summary.Append(elapsed.Days.ToString() + " days, ");
    if (elapsed.Hours != 0)
      summary.Append(elapsed.Hours.ToString() + " hours, ");
    if (elapsed.Minutes != 0)
      summary.Append(elapsed.Minutes.ToString() + " minutes, ");
    summary.Append(elapsed.Seconds.ToString() + " seconds" + Environment.NewLine);
    summary.Append("Solutions/sec : ");
    double rate = elapsed.TotalSeconds > 0.0 ? this.SolutionsGenerated / elapsed.TotalSeconds : 0.0;
    summary.AppendLine(rate.ToString("#,#", CultureInfo.InvariantCulture));
    summary.AppendLine();
    summary.Append("Objective function value : ");
    summary.AppendLine(this.BestSolution.TotalObjectiveFunctionValue.ToString("G", CultureInfo.InvariantCulture));
    return summary.ToString();
  }

  /// <summary>
  /// Places each resource's fixed jobs on that resource's route at the best feasible position,
  /// warning instead of failing when a route is missing, a job sits on another resource, it is not
  /// assignable, or no position fits.
  /// </summary>
  private void InsertFixedAssignments(Solution solution, bool shuffle)
  {
    foreach (Resource resource in solution.Problem.Resources)
    {
      if (resource.FixedAssignments.Count != 0)
      {
        RouteBuilder route = solution.GetRouteByResource(resource);
        if (route == null)
        {
          ConsoleLog.WriteWarning("Warning: Missing resource at IFA");
        }
        else
        {
          List<Job> jobs = resource.FixedAssignments.ToList();
          // Restarts pass true, so fixed jobs go in a different order each time and can end up in
          // different positions.
          if (shuffle)
            Shuffle(this.Rng, jobs);
          foreach (Job job in jobs)
          {
            // A job already on this same resource is skipped without a warning.
            if (solution.IsJobAssigned(job.Index))
            {
              if (solution.GetRouteByJob(job).VehicleResource != resource)
                ConsoleLog.WriteWarning("Warning: Job already assigned to another resource at IFA");
            }
            else if (!this.Matrix.IsAssignable(route, job))
            {
              ConsoleLog.WriteWarning("Warning: Fixed Assignment is not assignable at IFA.");
            }
            else
            {
              // BuildRouteCandidate gives the best insertion of all of the job's parts in this
              // route, and AssignJobParts applies it.
              InsertionCandidate candidate = route.BuildRouteCandidate(job);
              this.SolutionsGenerated += candidate.StartTicks;
              if (candidate.IsFeasible)
                route.AssignJobParts(job, candidate.Sequence, candidate.Cost);
              else
                ConsoleLog.WriteWarning("Warning: Unable to find feasible position for a Fixed Assignment.");
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// For every job, sorts all jobs by distance from its first-part location and keeps the closest
  /// NearestJobCount. The job itself is included, because its zero distance sorts it among the
  /// first.
  /// </summary>
  private void BuildNearestJobs(Solution solution)
  {
    Problem problem = solution.Problem;
    this.NearestJobs = new Job[problem.Jobs.Length][];
    // Distances are measured with the first route's resource for all pairs, so the lists ignore
    // the resource-specific travel that GetTimeDistance may apply.
    Resource resource = solution.Routes[0].VehicleResource;
    for (int jobIndex = 0; jobIndex < this.NearestJobs.Length; ++jobIndex)
    {
      Job anchorJob = problem.Jobs[jobIndex];
      Job[] candidates = new Job[problem.Jobs.Length];
      for (int index = 0; index < candidates.Length; ++index)
        candidates[index] = problem.Jobs[index];
      // Shuffling first makes the order among equal distances depend on the seeded Rng, since the
      // comparer returns 0 for distances DoubleComparer treats as equal.
      Shuffle(this.Rng, candidates);
      Array.Sort(candidates, (first, second) =>
      {
        double firstDistance = problem.GetTimeDistance(resource, anchorJob.Parts[0].Loc, first.Parts[0].Loc).Distance;
        double secondDistance = problem.GetTimeDistance(resource, anchorJob.Parts[0].Loc, second.Parts[0].Loc).Distance;
        double difference = firstDistance - secondDistance;
        if (DoubleComparer.AreEqual(difference, 0.0))
          return 0;
        return Math.Sign(difference);
      });
      // Math.Max(5, 30) is 30, so lists are cut to 30 jobs when the problem has more.
      int count = Math.Max(5, NearestJobCount);
      if (candidates.Length > count)
        Array.Resize(ref candidates, count);
      this.NearestJobs[jobIndex] = candidates;
    }
  }

  /// <summary>
  /// Recomputes the full objective every RefreshInterval generated solutions. The interval adapts:
  /// if the recomputed value differs from the running one, the interval halves (never below 1);
  /// otherwise it doubles, for example from 100000 to 200000.
  /// </summary>
  private void RefreshObjectiveIfDue(Solution solution, bool force)
  {
    if (!force && this.SolutionsGenerated - this.LastRefreshAt < this.RefreshInterval)
      return;
    this.LastRefreshAt = this.SolutionsGenerated;
    double before = solution.TotalObjectiveFunctionValue;
    solution.SetObjectiveFunction();
    double after = solution.TotalObjectiveFunctionValue;
    // A forced refresh recomputes without changing the interval.
    if (force)
      return;
    if (DoubleComparer.IsNotEqual(after, before))
    {
      this.RefreshInterval = this.RefreshInterval / 2L;
      if (this.RefreshInterval == 0L)
        this.RefreshInterval = 1L;
    }
    else
      this.RefreshInterval = this.RefreshInterval * 2L;
  }

  /// <summary>
  /// Starts from a new Solution built for the problem.
  /// </summary>
  public Solution Solve(Problem problem) => this.Solve(new Solution(problem));

  /// <summary>
  /// Runs the whole search and returns the lowest-objective solution seen; SolveDuration and
  /// SolvingSummary are set before returning.
  /// </summary>
  public Solution Solve(Solution solution)
  {
    this.StartTime = DateTime.UtcNow;
    this.Deadline = DateTime.UtcNow.Add(this.MaximumSolveTime);
    this.SolveDuration = TimeSpan.Zero;
    // Back-dated by one second, so the first ReportStatus call is not throttled.
    this.LastStatusUpdate = DateTime.UtcNow.Subtract(new TimeSpan(0, 0, 1));
    this.Rng = new Random(this.RandomSeed);
    this.LnsIterations = InitialLnsIterations;
    this.LastRefreshAt = 0L;
    this.RefreshInterval = 100000L;
    this.IterationCount = 1;
    this.SolutionsGenerated = 0L;
    this.IsStopped = false;
    this.operatorUsageCounts = new int[this.improvers.Length];
    this.RestartsWithoutImprovement = 0;
    this.DisruptionPercent = InitialDisruptionPercent;
    // The matrix and nearest-job lists are built once here, and every operator reads them for the
    // rest of the run.
    this.Matrix = new AssignmentMatrix(solution.Problem);
    this.BuildNearestJobs(solution);
    this.DetectSharedDepots(solution);
    // A solution that already has errors is cleared down to its fixed assignments before the
    // search starts.
    if (solution.GetSolutionMetrics().ErrorCountTotal > 0)
    {
      solution.UnassignAll();
      this.InsertFixedAssignments(solution, false);
    }
    // Best starts as the solution before unassigned jobs are inserted, so any later solution with
    // a lower objective replaces it.
    this.BestSolution = solution.Clone();
    this.InsertUnassigned(solution, true);
    // Snapshot after construction; the improved solution replaces it only if Improve lowers the
    // objective.
    Solution current = solution.Clone();
    this.Improve(solution);
    if (DoubleComparer.IsLess(solution.TotalObjectiveFunctionValue, current.TotalObjectiveFunctionValue))
      current = solution.Clone();
    if (DoubleComparer.IsLess(solution.TotalObjectiveFunctionValue, this.BestSolution.TotalObjectiveFunctionValue))
      this.BestSolution = solution.Clone();
    // Runs until a stop request, the deadline or the budget is reached, or until IterationCount
    // reaches iterationLimit when that limit is positive.
    while (!this.IsStopped && (this.IterationCount < this.iterationLimit || this.iterationLimit <= 0) && !this.IsLimitReached())
    {
      ++this.IterationCount;
      // Below RestartLimit, each iteration perturbs a copy of the accepted solution; otherwise it
      // rebuilds from scratch.
      if (this.RestartsWithoutImprovement < RestartLimit)
      {
        solution = current.Clone();
        List<RouteBuilder> routes = this.GetUsedRoutes(solution);
        // Disruption size is the job count times DisruptionPercent, floored at 20: 1000 jobs at
        // 0.05 gives 50 and 75000 tries, while 200 jobs gives 10, raised to 20.
        int maxDisruptions = Math.Max((int) (solution.Problem.Jobs.Length * this.DisruptionPercent), MinRandomRemovals);
        int maxTries = maxDisruptions * 1500;
        (int changes, int tries) = this.Disrupt(routes, maxDisruptions, maxTries);
        if (this.verbose)
          ConsoleLog.WriteSuccess("RestartCurrentDisruptionPercent=" + this.DisruptionPercent.ToString() + " maxDisruptions=" + maxDisruptions.ToString() + " changes=" + changes.ToString() + " tries=" + tries.ToString());
        // A perturbation that moved nothing skips Improve and counts toward the rebuild threshold.
        if (changes == 0)
        {
          ++this.RestartsWithoutImprovement;
          continue;
        }
      }
      else
      {
        // Full rebuild: empties the solution, reinserts fixed jobs in shuffled order and refills,
        // then makes the result the new accepted solution and resets the disruption and LNS sizes.
        solution.UnassignAll();
        this.InsertFixedAssignments(solution, true);
        this.InsertUnassigned(solution, true);
        current = solution.Clone();
        // Set to -1 so that a non-improving first iteration after the rebuild brings it back to 0
        // rather than 1.
        this.RestartsWithoutImprovement = -1;
        this.DisruptionPercent = InitialDisruptionPercent;
        this.LnsIterations = InitialLnsIterations;
      }
      this.Improve(solution);
      // Acceptance is strict improvement over current; only then can BestSolution change in this
      // loop.
      if (DoubleComparer.IsLess(solution.TotalObjectiveFunctionValue, current.TotalObjectiveFunctionValue))
      {
        current = solution.Clone();
        this.DisruptionPercent = InitialDisruptionPercent;
        this.RestartsWithoutImprovement = 0;
        if (DoubleComparer.IsLess(current.TotalObjectiveFunctionValue, this.BestSolution.TotalObjectiveFunctionValue))
          this.BestSolution = current.Clone();
      }
      else if (DoubleComparer.AreEqual(solution.TotalObjectiveFunctionValue, current.TotalObjectiveFunctionValue))
      {
        // An equal objective widens the next perturbation by 0.05 of the job count and resets the
        // LNS length; a worse result only adds to the counter.
        this.DisruptionPercent += DisruptionStep;
        this.LnsIterations = InitialLnsIterations;
        ++this.RestartsWithoutImprovement;
      }
      else
        ++this.RestartsWithoutImprovement;
    }
    // The returned solution is the best seen, because the last iteration's solution may be worse
    // than it.
    if (DoubleComparer.IsLess(this.BestSolution.TotalObjectiveFunctionValue, solution.TotalObjectiveFunctionValue))
      solution = this.BestSolution.Clone();
    this.SolveDuration = DateTime.UtcNow - this.StartTime;
    this.SolvingSummary = this.BuildSummary();
    return solution;
  }

  /// <summary>
  /// Records whether every resource starts and ends where resource 0 does; it returns without
  /// changing the flag when there are no resources or no jobs.
  /// </summary>
  private void DetectSharedDepots(Solution solution)
  {
    if (solution.Problem.Resources.Length == 0 || solution.Problem.Jobs.Length == 0)
      return;
    this.ResourcesShareLocations = true;
    for (int index = 1; index < solution.Problem.Resources.Length; ++index)
    {
      if (!this.SameLocation(solution.Problem.Resources[0].StartLocation, solution.Problem.Resources[index].StartLocation) || !this.SameLocation(solution.Problem.Resources[0].EndLocation, solution.Problem.Resources[index].EndLocation))
      {
        this.ResourcesShareLocations = false;
        break;
      }
    }
    if (!this.verbose)
      return;
    ConsoleLog.WriteWarning("ResourcesHaveSameStartEndLocations = " + this.ResourcesShareLocations.ToString());
  }

  /// <summary>
  /// When loc1 has a non-zero latitude or longitude, the locations are compared by exact coordinate
  /// equality; otherwise they are compared by Index.
  /// </summary>
  private bool SameLocation(Location loc1, Location loc2)
  {
    return loc1.Lat != 0.0 || loc1.Long != 0.0 ? loc1.Lat == loc2.Lat && loc1.Long == loc2.Long : loc1.Index == loc2.Index;
  }

  /// <summary>
  /// One improvement pass: the full operator cycle with status and usage counting, then LNS unless
  /// the run must stop, then a possible objective refresh.
  /// </summary>
  private void Improve(Solution solution)
  {
    this.RunImprovers(solution, false, this.improvers, new NullAcceptance(), true, null, true);
    if (this.IsStopped || this.IsLimitReached())
      return;
    if (this.verbose)
      ConsoleLog.WriteSuccess("Solution  pre lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.JobsNotAssignedCount.ToString());
    this.RunLns(solution);
    if (this.verbose)
      ConsoleLog.WriteSuccess("Solution post lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.JobsNotAssignedCount.ToString());
    this.RefreshObjectiveIfDue(solution, false);
  }

  private void ImproveRepeatedly(Solution solution)
  {
    int rounds = 0;
    while (true)
    {
      double objectiveFunctionValue = solution.ObjectiveFunctionValue;
      this.RunImprovers(solution, false, this.improvers, new NullAcceptance(), true, null, true);
      if (DoubleComparer.IsLess(solution.ObjectiveFunctionValue, objectiveFunctionValue))
        rounds = 1;
      else if (++rounds == 2)
        break;
      if (this.IsStopped || this.IsLimitReached())
        return;
      if (this.verbose)
        ConsoleLog.WriteSuccess("Solution  pre lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.JobsNotAssignedCount.ToString());
      objectiveFunctionValue = solution.ObjectiveFunctionValue;
      this.RunLns(solution);
      if (this.verbose)
        ConsoleLog.WriteSuccess("Solution post lns=\t" + solution.ObjectiveFunctionValue.ToString() + "\tres=" + solution.ResourcesUsedCount.ToString() + "\tuna=" + solution.JobsNotAssignedCount.ToString());
      this.RefreshObjectiveIfDue(solution, false);
      if (DoubleComparer.IsLess(solution.ObjectiveFunctionValue, objectiveFunctionValue))
        rounds = 1;
      else if (++rounds == 2)
        break;
    }
  }

  /// <summary>
  /// Perturbs by moving or swapping random jobs between routes until maxDisrupted changes succeed
  /// or maxTries attempts are used; it needs at least two routes and returns (changes, tries).
  /// </summary>
  private (int, int) Disrupt(IList<RouteBuilder> tours, int maxDisrupted, int maxTries)
  {
    if (tours.Count <= 1)
      return (0, 0);
    Shuffle(this.Rng, tours);
    int changes = 0;
    int tries = 0;
    while (tries < maxTries && changes < maxDisrupted)
    {
      RouteBuilder tour = tours[this.Rng.Next(tours.Count)];
      (int changed, int tried) = this.DisruptRoute(tours, tour, this.Rng.NextDouble() < 0.5);
      changes += changed;
      tries += tried;
    }
    return (changes, tries);
  }

  /// <summary>
  /// Takes one random movable job from sourceTour and tries routes in circular order from a random
  /// start until one accepts a relocation or swap. It returns 1 change on success, and the routes
  /// tried as the try count.
  /// </summary>
  private (int, int) DisruptRoute(IList<RouteBuilder> tours, RouteBuilder sourceTour, bool sourceTourFirst)
  {
    if (sourceTour.HasOnlyBreaks())
      return (0, 1);
    // A random position among JobCount; a fixed job costs one try without any change.
    RouteNode tourNode = sourceTour.NodeAtPosition(this.Rng.Next(sourceTour.JobCount));
    Job job = tourNode.JobPart.Job;
    if (!sourceTour.IsNotFixed(job))
      return (0, 1);
    // The predecessor node and the collected parts form the undo record; objectiveFunctionValue is
    // stored so AppendJobParts can restore the prior total.
    RouteNode node = tourNode.Previous;
    RouteNode[] nodes = sourceTour.GetJobNodes(tourNode);
    JobPart[] parts = this.CollectParts(nodes);
    Solution solution = sourceTour.ParentSolution;
    double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
    // If removal is refused, the job goes straight back and the attempt counts as one try.
    if (!sourceTour.RemoveNodesAndCheck(nodes, sourceTourFirst))
    {
      sourceTour.AppendJobParts(job, node, parts, objectiveFunctionValue);
      return (0, 1);
    }
    int tried = 0;
    int visited = 0;
    // Every route is visited at most once, wrapping to index 0 after the last; the source route is
    // skipped by comparing SolutionIndex.
    int index = this.Rng.Next(tours.Count);
    while (visited < tours.Count)
    {
      RouteBuilder targetTour = tours[index];
      if (targetTour.SolutionIndex != sourceTour.SolutionIndex)
      {
        ++tried;
        if (this.Matrix.IsAssignable(targetTour, job))
        {
          if (sourceTourFirst)
          {
            // Relocation mode accepts the first feasible best insertion, whatever its cost.
            InsertionCandidate candidate = targetTour.BuildRouteCandidate(job);
            this.SolutionsGenerated += candidate.StartTicks;
            if (candidate.IsFeasible)
            {
              targetTour.AssignJobParts(job, candidate.Sequence, candidate.Cost);
              return (1, tried);
            }
          }
          else if (!targetTour.HasOnlyBreaks())
          {
            // Swap mode removes a random movable, assignable job from the target, inserts it into
            // the source, and then inserts the original job into the target.
            RouteNode otherTourNode = targetTour.NodeAtPosition(this.Rng.Next(targetTour.JobCount));
            Job otherJob = otherTourNode.JobPart.Job;
            if (targetTour.IsNotFixed(otherJob) && this.Matrix.IsAssignable(sourceTour, otherJob))
            {
              RouteNode otherNode = otherTourNode.Previous;
              RouteNode[] otherNodes = targetTour.GetJobNodes(otherTourNode);
              JobPart[] otherParts = this.CollectParts(otherNodes);
              double otherObjectiveFunctionValue = solution.TotalObjectiveFunctionValue;
              // The other job's removal is not checked, since it is always restored below unless
              // the swap completes.
              targetTour.RemoveNodesAndCheck(otherNodes, false);
              InsertionCandidate swapIn = sourceTour.BuildRouteCandidate(otherJob);
              this.SolutionsGenerated += swapIn.StartTicks;
              if (swapIn.IsFeasible)
              {
                sourceTour.AssignJobParts(otherJob, swapIn.Sequence, swapIn.Cost);
                InsertionCandidate swapOut = targetTour.BuildRouteCandidate(job);
                this.SolutionsGenerated += swapOut.StartTicks;
                if (swapOut.IsFeasible)
                {
                  targetTour.AssignJobParts(job, swapOut.Sequence, swapOut.Cost);
                  return (1, tried);
                }
                // The second insertion failed, so the other job is taken back out of the source
                // before it returns to the target; undo runs in reverse order.
                sourceTour.RemoveNodesAndCheck(sourceTour.GetJobNodes(sourceTour.FindNode(otherTourNode.JobPart)), false);
              }
              targetTour.AppendJobParts(otherJob, otherNode, otherParts, otherObjectiveFunctionValue);
            }
          }
        }
      }
      ++visited;
      index = index + 1 < tours.Count ? index + 1 : 0;
    }
    // No target took the job, so it returns to its original place and the stored objective is
    // restored.
    sourceTour.AppendJobParts(job, node, parts, objectiveFunctionValue);
    return (0, tried);
  }

  /// <summary>
  /// Cycles through improverSet until a full cycle brings no improvement. Example with 6 operators:
  /// operator 2 improves, setting the counter to 1; operators 3, 4, 5, 0 and 1 then fail, raising
  /// it to 6, and the method returns.
  /// </summary>
  private void RunImprovers(
    Solution solution,
    bool includeEmptyRoutes,
    Solver.Improver[] improverSet,
    GateBase improvementCondition,
    bool reportStatus,
    int[] tStamps,
    bool countUsage)
  {
    int roundsWithoutImprovement = 0;
    int stamp = 0;
    // A fresh stamp array starts at zero, so every route counts as recently changed during the
    // first cycle.
    if (tStamps == null)
      tStamps = new int[solution.Routes.Length];
    while (true)
    {
      for (int index = 0; index < improverSet.Length; ++index)
      {
        // Stage text is built only when status reporting is on, to avoid string work inside LNS.
        string stage = reportStatus ? "Stage : N" + index.ToString() + " [" + stamp.ToString() + "] (" + this.RestartsWithoutImprovement.ToString() + "/" + this.IterationCount.ToString() + ")" : "";
        int improvements = improverSet[index](solution, tStamps, includeEmptyRoutes, stage, stamp, improverSet.Length, improvementCondition, reportStatus);
        if (countUsage)
          this.operatorUsageCounts[index] += improvements;
        if (this.IsStopped || this.IsLimitReached())
          return;
        if (improvements > 0)
          roundsWithoutImprovement = 1;
        else
          ++roundsWithoutImprovement;
        // Returns when the count of operators run since the last improvement, that improving one
        // included, equals the set size.
        if (roundsWithoutImprovement == improverSet.Length)
          return;
        // The stamp rises on every operator call; operators compare it with each route's
        // last-change stamp and skip routes unchanged for nStages calls.
        ++stamp;
      }
    }
  }

  /// <summary>
  /// Destroy-and-repair loop: each iteration removes related or random jobs, repairs with
  /// lnsImprovers, and keeps the result if it beats the history value in its slot; the best found
  /// is copied back into solution.
  /// </summary>
  private void RunLns(Solution solution)
  {
    if (solution.ResourcesUsedCount == 0)
      return;
    Solution current = solution.Clone();
    Solution best = solution.Clone();
    double bestValue = best.TotalObjectiveFunctionValue;
    NullAcceptance acceptance = new NullAcceptance();
    // History starts filled with the starting objective, so early repairs must beat that value to
    // be kept.
    double[] history = new double[LnsHistoryLength];
    Fill(history, bestValue);
    int historyIndex = 0;
    int iteration = 0;
    int lastImprovement = 0;
    // Runs at least LnsIterations iterations and continues while fewer than 1250 iterations have
    // passed since the last new best; iterations that removed nothing still count.
    while (iteration - lastImprovement < LnsPatience || iteration < this.LnsIterations)
    {
      ++iteration;
      // Marks the routes that lost jobs this iteration, indexed by SolutionIndex.
      bool[] updatedTours = new bool[solution.Routes.Length];
      List<RouteBuilder> routes = this.GetUsedRoutes(solution);
      int removed;
      if (this.Rng.NextDouble() <= StrategyProbability)
      {
        if (routes.Count != 0)
        {
          RouteBuilder tour = routes[this.Rng.Next(routes.Count)];
          Job seedJob = tour.NodeAtPosition(this.Rng.Next(tour.JobCount)).JobPart.Job;
          // Related removal targets up to Next(27) + 4 jobs near a random assigned job;
          // RemoveRelatedJobs examines one fewer list entry than that count.
          removed = this.RemoveRelatedJobs(solution, this.Rng.Next(27) + MinRelatedRemovals, seedJob, updatedTours);
        }
        else
          removed = 0;
      }
      else
        removed = this.RemoveRandomJobs(solution, this.Rng.Next(61) + MinRandomRemovals, updatedTours);
      if (removed != 0)
      {
        int[] tStamps = new int[solution.Routes.Length];
        for (int index = 0; index < updatedTours.Length; ++index)
        {
          // Untouched routes get stamp -2; with currentStamp 0 and nStages 2, 0 - (-2) = 2 is not
          // below 2, so ReinsertWithinRoute skips them.
          if (!updatedTours[index])
            tStamps[index] = -this.lnsImprovers.Length;
        }
        this.RunImprovers(solution, true, this.lnsImprovers, acceptance, false, tStamps, false);
        double value = solution.TotalObjectiveFunctionValue;
        // Slot cycles through the ring, so each repair is compared with the value stored 2000
        // repairs earlier, or with the initial fill.
        int slot = historyIndex % history.Length;
        ++historyIndex;
        // Lower than the slot value: the result is stored and becomes the working solution;
        // otherwise the solution reverts to the last kept structure.
        if (DoubleComparer.IsLess(value, history[slot]))
        {
          history[slot] = value;
          current.CopyStructure(solution);
          if (DoubleComparer.IsLess(value, best.TotalObjectiveFunctionValue))
          {
            best.CopyStructure(solution);
            lastImprovement = iteration;
          }
        }
        else
          solution.CopyStructure(current);
        this.ReportStatus("Stage : LNS (" + this.RestartsWithoutImprovement.ToString() + "/" + this.IterationCount.ToString() + ")", best);
        if (this.IsStopped || this.IsLimitReached())
          break;
      }
    }
    // Only the best structure leaves LNS, even when later kept solutions were worse.
    solution.CopyStructure(best);
    // Adapts the next run length. Example: no new best from iteration 0 means exit at 3000 with a
    // gap of 3000 > 1250, so the length drops to max(800, 1750) = 1750. A best at 2900 exits at
    // 4150 with a gap of exactly 1250, so it grows to min(8000, 4250) = 4250.
    if (iteration - lastImprovement > LnsPatience)
      this.LnsIterations = Math.Max(800, this.LnsIterations - LnsPatience);
    else
      this.LnsIterations = Math.Min(8000, this.LnsIterations + LnsPatience);
  }

  /// <summary>
  /// Removes assigned, non-fixed jobs from the seed's nearest list, which may include the seed
  /// itself. It examines the first maxRoutes - 1 entries, at most 30, restores any job whose
  /// removal is refused, and returns the count removed.
  /// </summary>
  private int RemoveRelatedJobs(Solution solution, int maxRoutes, Job seedJob, bool[] updatedTours)
  {
    Job[] relatedJobs = this.NearestJobs[seedJob.Index];
    int removed = 0;
    // Example: maxRoutes 10 examines the 9 nearest entries; maxRoutes 4 examines 3.
    for (int count = Math.Min(maxRoutes - 1, relatedJobs.Length), index = 0; index < count; ++index)
    {
      Job job = relatedJobs[index];
      if (solution.IsJobAssigned(job.Index))
      {
        RouteBuilder tour = solution.GetRouteByJob(job);
        if (tour.IsNotFixed(job))
        {
          double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
          RouteNode[] nodes = FindJobNodes(tour, job);
          RouteNode node = nodes[0].Previous;
          JobPart[] parts = this.CollectParts(nodes);
          if (!tour.RemoveNodesAndCheck(nodes, true))
          {
            tour.AppendJobParts(job, node, parts, objectiveFunctionValue);
          }
          else
          {
            updatedTours[tour.SolutionIndex] = true;
            ++removed;
          }
        }
      }
    }
    return removed;
  }

  /// <summary>
  /// Makes maxRoutes attempts to remove a random movable job from a random used route; it returns
  /// the number removed and marks the affected routes.
  /// </summary>
  private int RemoveRandomJobs(Solution solution, int maxRoutes, bool[] updatedTours)
  {
    int removed = 0;
    List<RouteBuilder> routes = this.GetUsedRoutes(solution);
    if (routes.Count == 0)
      return removed;
    for (int index = 0; index < maxRoutes; ++index)
    {
      RouteBuilder tour = routes[this.Rng.Next(routes.Count)];
      RouteNode tourNode = tour.NodeAtPosition(this.Rng.Next(tour.JobCount));
      if (tour.IsNodeMovable(tourNode))
      {
        double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
        RouteNode node = tourNode.Previous;
        RouteNode[] nodes = tour.GetJobNodes(tourNode);
        JobPart[] parts = this.CollectParts(nodes);
        if (!tour.RemoveNodesAndCheck(nodes, true))
        {
          tour.AppendJobParts(tourNode.JobPart.Job, node, parts, objectiveFunctionValue);
        }
        else
        {
          updatedTours[tour.SolutionIndex] = true;
          ++removed;
          // A route left with only breaks leaves the pick list, so later draws do not land on it;
          // if it was the last used route, removal stops.
          if (tour.HasOnlyBreaks())
          {
            if (routes.Count == 1)
              break;
            routes.Remove(tour);
          }
        }
      }
    }
    return removed;
  }

  /// <summary>
  /// Visits jobs in random order and inserts each unassigned one at its cheapest position over all
  /// assignable routes, when the gate accepts that cost. It returns the number inserted.
  /// </summary>
  private int InsertUnassignedJobs(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    if (solution.JobsNotAssignedCount == 0)
      return 0;
    int[] jobOrder = this.CreateJobIndexes(solution);
    Shuffle(this.Rng, jobOrder);
    bool[] allTours = new bool[solution.Routes.Length];
    Fill(allTours, true);
    int inserted = 0;
    for (int index = 0; index < jobOrder.Length; ++index)
    {
      if (this.IsStopped || this.IsLimitReached())
        return inserted;
      if (reportStatus)
        this.ReportStatus(stage, solution);
      int jobIndex = jobOrder[index];
      if (!solution.IsJobAssigned(jobIndex))
      {
        Job unassignedJob = solution.Problem.Jobs[jobIndex];
        double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
        // includeEmptyRoutes decides whether break-only routes may receive the job, which is how
        // new routes get opened.
        InsertionCandidate bestCost = this.FindBestInsertion(solution, unassignedJob, allTours, includeEmptyRoutes);
        // The gate decides from feasibility, the objective before the move and the candidate cost.
        if (improvementCondition.Evaluate(bestCost.IsFeasible, objectiveFunctionValue, bestCost.Cost))
        {
          bestCost.Route.AssignJobParts(unassignedJob, bestCost.Sequence, bestCost.Cost);
          ++inserted;
          // Stamping the receiving route makes later operators in the cycle revisit it.
          tStamps[bestCost.Route.SolutionIndex] = currentStamp;
        }
      }
    }
    return inserted;
  }

  private int ReplaceNearbyJobs(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    bool improved = true;
    int replaced = 0;
    int[] jobOrder = this.CreateJobIndexes(solution);
    Shuffle(this.Rng, jobOrder);
    while (improved)
    {
      improved = false;
      for (int index = 0; index < jobOrder.Length; ++index)
      {
        if (this.IsStopped || this.IsLimitReached())
          return replaced;
        if (reportStatus)
          this.ReportStatus(stage, solution);
        int jobIndex = jobOrder[index];
        if (!solution.IsJobAssigned(jobIndex))
        {
          Job job = solution.Problem.Jobs[jobIndex];
          Job[] neighbours = this.NearestJobs[jobIndex];
          for (int count = Math.Min(5, neighbours.Length), neighbourPosition = 0; neighbourPosition < count; ++neighbourPosition)
          {
            Job neighbour = neighbours[neighbourPosition];
            int neighbourIndex = neighbour.Index;
            if (jobIndex != neighbourIndex && solution.IsJobAssigned(neighbourIndex))
            {
              RouteBuilder tour = solution.GetRouteByJob(neighbourIndex);
              if (tour.IsNotFixed(neighbour) && this.Matrix.IsAssignable(tour, job))
              {
                double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
                RouteNode[] nodes = FindJobNodes(tour, neighbour);
                RouteNode node = nodes[0].Previous;
                JobPart[] parts = new JobPart[nodes.Length - 1];
                for (int partIndex = 1; partIndex < nodes.Length; ++partIndex)
                  parts[partIndex - 1] = nodes[partIndex].Previous.JobPart;
                tour.RemoveNodesAndCheck(nodes, false);
                InsertionCandidate bestCost = tour.BuildRouteCandidate(job);
                this.SolutionsGenerated += bestCost.StartTicks;
                if (improvementCondition.Evaluate(bestCost.IsFeasible, objectiveFunctionValue, bestCost.Cost))
                {
                  tour.AssignJobParts(job, bestCost.Sequence, bestCost.Cost);
                  improved = true;
                  ++replaced;
                  tStamps[tour.SolutionIndex] = currentStamp;
                  break;
                }
                tour.AppendJobParts(neighbour, node, parts, objectiveFunctionValue);
              }
            }
          }
        }
      }
    }
    return replaced;
  }

  /// <summary>
  /// For each recently changed route in random order, repeatedly removes each job and reinserts it
  /// at its best position in the same route until no accepted move remains. It returns the number
  /// of moves.
  /// </summary>
  private int ReinsertWithinRoute(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    int moves = 0;
    RouteBuilder[] toursArray = new RouteBuilder[solution.Routes.Length];
    for (int index = 0; index < toursArray.Length; ++index)
      toursArray[index] = solution.Routes[index];
    Shuffle(this.Rng, toursArray);
    for (int index = 0; index < toursArray.Length; ++index)
    {
      if (this.IsStopped || this.IsLimitReached())
        return moves;
      RouteBuilder tour = toursArray[index];
      // Skips routes whose last change is at least nStages operator calls old, since they were
      // already examined without any change since.
      if (currentStamp - tStamps[tour.SolutionIndex] < nStages)
      {
        if (reportStatus)
          this.ReportStatus(stage, solution);
        if (!tour.HasOnlyBreaks())
        {
          bool improved = true;
          while (improved)
          {
            if (this.IsStopped || this.IsLimitReached())
              return moves;
            improved = false;
            RouteNode jobNode = tour.HeadNode.Next;
            int counter = 0;
            this.RefreshObjectiveIfDue(solution, false);
            for (; jobNode != null; jobNode = jobNode.Next)
            {
              // On long routes (50 or more stops), stop checks and status reports run every 8th
              // node rather than only once per scan.
              if (tour.StopCount >= 50 && ++counter % 8 == 0)
              {
                if (this.IsStopped || this.IsLimitReached())
                  return moves;
                if (reportStatus)
                  this.ReportStatus(stage, solution);
              }
              // Only first-part nodes start a move, so a multi-part job moves as a whole; the end
              // node is never moved.
              if (jobNode.JobPart.PartIndex == 0 && jobNode != tour.EndNode)
              {
                RouteNode[] nodes = tour.GetJobNodes(jobNode);
                RouteNode node = jobNode.Previous;
                JobPart[] parts = this.CollectParts(nodes);
                double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
                if (!tour.RemoveNodesAndCheck(nodes, false))
                {
                  tour.AppendJobParts(jobNode.JobPart.Job, node, parts, objectiveFunctionValue);
                }
                else
                {
                  InsertionCandidate cost = tour.BuildRouteCandidate(jobNode.JobPart.Job);
                  this.SolutionsGenerated += cost.StartTicks;
                  if (improvementCondition.Evaluate(cost.IsFeasible, objectiveFunctionValue, cost.Cost))
                  {
                    cost.Route.AssignJobParts(jobNode.JobPart.Job, cost.Sequence, cost.Cost);
                    improved = true;
                    ++moves;
                    tStamps[tour.SolutionIndex] = currentStamp;
                    // After an accepted move the scan restarts from the head, because the node
                    // links it was walking have changed.
                    break;
                  }
                  tour.AppendJobParts(jobNode.JobPart.Job, node, parts, objectiveFunctionValue);
                }
              }
            }
          }
        }
      }
    }
    return moves;
  }

  /// <summary>
  /// Removes each movable job and either leaves it unassigned, if the gate accepts that alone, or
  /// moves it to its best position in a candidate route. Scans repeat in rounds until a round makes
  /// no move; it returns the number of moves.
  /// </summary>
  private int RelocateJobs(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    bool improved = true;
    int moves = 0;
    int round = 1;
    // Round tracking: stale routes get -1 and the rest 0, so in round 1 a route counts as recent
    // when round minus its mark is at most 1 (1 - 0 = 1 passes, 1 - (-1) = 2 fails).
    int[] changedInRound = new int[solution.Routes.Length];
    for (int index = 0; index < changedInRound.Length; ++index)
    {
      if (currentStamp - tStamps[index] >= nStages)
        changedInRound[index] = -1;
    }
    RouteBuilder[] toursArray = new RouteBuilder[solution.Routes.Length];
    for (int index = 0; index < toursArray.Length; ++index)
      toursArray[index] = solution.Routes[index];
    Shuffle(this.Rng, toursArray);
    bool[] candidateTours = new bool[solution.Routes.Length];
    while (improved)
    {
      improved = false;
      for (int index = 0; index < toursArray.Length; ++index)
      {
        if (this.IsStopped || this.IsLimitReached())
          return moves;
        if (reportStatus)
          this.ReportStatus(stage, solution);
        RouteBuilder tour = toursArray[index];
        if (!tour.HasOnlyBreaks())
        {
          RouteNode jobNode = tour.HeadNode.Next;
          for (int other = 0; other < candidateTours.Length; ++other)
            candidateTours[other] = round - changedInRound[tour.SolutionIndex] <= 1 || round - changedInRound[other] <= 1;
          int counter = 0;
          this.RefreshObjectiveIfDue(solution, false);
          while (jobNode != null)
          {
            if (tour.StopCount >= 50 && ++counter % 10 == 0)
            {
              if (this.IsStopped || this.IsLimitReached())
                return moves;
              if (reportStatus)
                this.ReportStatus(stage, solution);
            }
            if (jobNode.JobPart.PartIndex == 0 && jobNode != tour.EndNode && tour.IsNodeMovable(jobNode))
            {
              RouteNode[] nodes = tour.GetJobNodes(jobNode);
              RouteNode node = jobNode.Previous;
              JobPart[] parts = this.CollectParts(nodes);
              double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
              // The predecessor survives the removal, so scanning resumes from its new successor
              // after a move.
              RouteNode resumeNode = jobNode.Previous;
              if (!tour.RemoveNodesAndCheck(nodes, true))
              {
                tour.AppendJobParts(jobNode.JobPart.Job, node, parts, objectiveFunctionValue);
              }
              else
              {
                // The removal by itself is offered to the gate first, with the post-removal total
                // as the new value.
                if (improvementCondition.Evaluate(true, objectiveFunctionValue, solution.TotalObjectiveFunctionValue))
                {
                  jobNode = resumeNode.Next;
                  improved = true;
                  ++moves;
                  changedInRound[tour.SolutionIndex] = round;
                  tStamps[tour.SolutionIndex] = currentStamp;
                  for (int other = 0; other < candidateTours.Length; ++other)
                    candidateTours[other] = true;
                  continue;
                }
                // The job's own route is also searched when it is a candidate, so this can
                // reposition the job within its route.
                InsertionCandidate bestCost = this.FindBestInsertion(solution, jobNode.JobPart.Job, candidateTours, includeEmptyRoutes);
                if (improvementCondition.Evaluate(bestCost.IsFeasible, objectiveFunctionValue, bestCost.Cost))
                {
                  bestCost.Route.AssignJobParts(jobNode.JobPart.Job, bestCost.Sequence, bestCost.Cost);
                  jobNode = resumeNode.Next;
                  improved = true;
                  ++moves;
                  changedInRound[tour.SolutionIndex] = round;
                  changedInRound[bestCost.Route.SolutionIndex] = round;
                  tStamps[tour.SolutionIndex] = currentStamp;
                  tStamps[bestCost.Route.SolutionIndex] = currentStamp;
                  for (int other = 0; other < candidateTours.Length; ++other)
                    candidateTours[other] = true;
                  continue;
                }
                tour.AppendJobParts(jobNode.JobPart.Job, node, parts, objectiveFunctionValue);
              }
            }
            jobNode = jobNode.Next;
          }
        }
      }
      ++round;
    }
    return moves;
  }

  /// <summary>
  /// Tries to exchange a movable job between two routes, with the second route later in the
  /// shuffled order: job1 comes out, job2 moves into job1's route, then job1 goes into job2's
  /// route. It returns the number of swaps.
  /// </summary>
  private int SwapJobs(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    bool improved = true;
    int swaps = 0;
    int round = 1;
    int[] changedInRound = new int[solution.Routes.Length];
    for (int index = 0; index < changedInRound.Length; ++index)
    {
      if (currentStamp - tStamps[index] >= nStages)
        changedInRound[index] = -1;
    }
    RouteBuilder[] toursArray = new RouteBuilder[solution.Routes.Length];
    for (int index = 0; index < toursArray.Length; ++index)
      toursArray[index] = solution.Routes[index];
    Shuffle(this.Rng, toursArray);
    while (improved)
    {
      improved = false;
      for (int index1 = 0; index1 < toursArray.Length; ++index1)
      {
        if (this.IsStopped || this.IsLimitReached())
          return swaps;
        if (reportStatus)
          this.ReportStatus(stage, solution);
        RouteBuilder tour1 = toursArray[index1];
        RouteNode tourNode1 = tour1.HeadNode.Next;
        this.RefreshObjectiveIfDue(solution, false);
        while (tourNode1 != null)
        {
          if (tourNode1.JobPart.PartIndex != 0 || tourNode1 == tour1.EndNode || !tour1.IsNodeMovable(tourNode1))
          {
            tourNode1 = tourNode1.Next;
            continue;
          }
          Job job1 = tourNode1.JobPart.Job;
          RouteNode node1 = tourNode1.Previous;
          RouteNode[] nodes1 = tour1.GetJobNodes(tourNode1);
          JobPart[] parts1 = this.CollectParts(nodes1);
          double objectiveFunctionValue1 = solution.TotalObjectiveFunctionValue;
          // Removal here is not checked; job1 is restored at the end unless a swap completes.
          tour1.RemoveNodesAndCheck(nodes1, false);
          bool swapped = false;
          // Only routes after index1 are paired with it, so each unordered pair of routes is tried
          // once per round.
          for (int index2 = index1 + 1; index2 < toursArray.Length && !swapped; ++index2)
          {
            RouteBuilder tour2 = toursArray[index2];
            // Pairs where neither route changed in this or the previous round are skipped, as are
            // routes that cannot take job1.
            if ((round - changedInRound[tour1.SolutionIndex] <= 1 || round - changedInRound[tour2.SolutionIndex] <= 1) && this.Matrix.IsAssignable(tour2, job1))
            {
              RouteNode tourNode2 = tour2.HeadNode.Next;
              while (tourNode2 != null)
              {
                if (tourNode2.JobPart.PartIndex != 0 || tourNode2 == tour2.EndNode || !tour2.IsNodeMovable(tourNode2))
                {
                  tourNode2 = tourNode2.Next;
                  continue;
                }
                Job job2 = tourNode2.JobPart.Job;
                if (!this.Matrix.IsAssignable(tour1, job2))
                {
                  tourNode2 = tourNode2.Next;
                  continue;
                }
                RouteNode[] nodes2 = tour2.GetJobNodes(tourNode2);
                JobPart[] parts2 = this.CollectParts(nodes2);
                RouteNode node2 = tourNode2.Previous;
                double objectiveFunctionValue2 = solution.TotalObjectiveFunctionValue;
                tour2.RemoveNodesAndCheck(nodes2, false);
                // job2 must fit feasibly in route 1 before job1 is tried in route 2.
                InsertionCandidate bestCost = tour1.BuildRouteCandidate(job2);
                this.SolutionsGenerated += bestCost.StartTicks;
                if (bestCost.IsFeasible)
                {
                  tour1.AssignJobParts(job2, bestCost.Sequence, bestCost.Cost);
                  InsertionCandidate cost = tour2.BuildRouteCandidate(job1);
                  this.SolutionsGenerated += cost.StartTicks;
                  // The gate compares against the objective from before job1 was removed, so the
                  // whole two-job exchange is judged at once.
                  if (improvementCondition.Evaluate(cost.IsFeasible, objectiveFunctionValue1, cost.Cost))
                  {
                    tour2.AssignJobParts(job1, cost.Sequence, cost.Cost);
                    improved = true;
                    ++swaps;
                    // After a swap, tour1 is rescanned from its head because its node order has
                    // changed.
                    tourNode1 = tour1.HeadNode.Next;
                    tStamps[tour1.SolutionIndex] = currentStamp;
                    tStamps[tour2.SolutionIndex] = currentStamp;
                    changedInRound[tour1.SolutionIndex] = round;
                    changedInRound[tour2.SolutionIndex] = round;
                    swapped = true;
                    break;
                  }
                  // Undo for a failed second step: job2 is located again in route 1 and removed
                  // before it returns to route 2.
                  tour1.RemoveNodesAndCheck(tour1.GetJobNodes(tour1.FindNode(tourNode2.JobPart)), false);
                }
                // Restores job2 whenever the swap did not complete, including when it did not fit
                // in route 1.
                tour2.AppendJobParts(job2, node2, parts2, objectiveFunctionValue2);
                tourNode2 = tourNode2.Next;
              }
            }
          }
          if (swapped)
            continue;
          tour1.AppendJobParts(job1, node1, parts1, objectiveFunctionValue1);
          tourNode1 = tourNode1.Next;
        }
      }
      ++round;
    }
    return swaps;
  }

  /// <summary>
  /// Three-route chain move: job1 leaves route 1 and takes the place of job2 in route 2, and job2
  /// goes into a third route. Scans repeat in rounds until none succeeds; it returns the number of
  /// moves.
  /// </summary>
  private int ChainExchange(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    bool improved = true;
    int moves = 0;
    int round = 1;
    int[] changedInRound = new int[solution.Routes.Length];
    for (int index = 0; index < changedInRound.Length; ++index)
    {
      if (currentStamp - tStamps[index] >= nStages)
        changedInRound[index] = -1;
    }
    RouteBuilder[] toursArray;
    // Break-only routes take part, and can receive job2, only when includeEmptyRoutes is set.
    if (includeEmptyRoutes)
    {
      toursArray = new RouteBuilder[solution.Routes.Length];
      for (int index = 0; index < toursArray.Length; ++index)
        toursArray[index] = solution.Routes[index];
    }
    else
    {
      toursArray = this.GetUsedRoutes(solution).ToArray();
    }
    Shuffle(this.Rng, toursArray);
    while (improved)
    {
      improved = false;
      for (int index1 = 0; index1 < toursArray.Length; ++index1)
      {
        if (this.IsStopped || this.IsLimitReached())
          return moves;
        if (reportStatus)
          this.ReportStatus(stage, solution);
        RouteBuilder tour1 = toursArray[index1];
        RouteNode tourNode = tour1.HeadNode.Next;
        this.RefreshObjectiveIfDue(solution, false);
        while (tourNode != null)
        {
          if (tourNode.JobPart.PartIndex != 0 || tourNode == tour1.EndNode || !tour1.IsNodeMovable(tourNode))
          {
            tourNode = tourNode.Next;
            continue;
          }
          Job job1 = tourNode.JobPart.Job;
          RouteNode[] nodes1 = tour1.GetJobNodes(tourNode);
          JobPart[] parts1 = this.CollectParts(nodes1);
          RouteNode node1 = tourNode.Previous;
          double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
          bool moved = false;
          // Unlike SwapJobs, the chain starts only if removing job1 is accepted; otherwise job1 is
          // restored.
          if (tour1.RemoveNodesAndCheck(nodes1, true))
          {
            for (int index2 = 0; index2 < toursArray.Length && !moved; ++index2)
            {
              if (index2 == index1)
                continue;
              RouteBuilder tour2 = toursArray[index2];
              RouteNode tourNode2 = tour2.HeadNode.Next;
              while (tourNode2 != null)
              {
                if (tourNode2.JobPart.PartIndex != 0 || tourNode2 == tour2.EndNode || !this.Matrix.IsAssignable(tour2, job1) || !tour2.IsNodeMovable(tourNode2))
                {
                  tourNode2 = tourNode2.Next;
                  continue;
                }
                Job job2 = tourNode2.JobPart.Job;
                RouteNode node2 = tourNode2.Previous;
                RouteNode[] nodes2 = tour2.GetJobNodes(tourNode2);
                JobPart[] parts2 = this.CollectParts(nodes2);
                double objectiveFunctionValue2 = solution.TotalObjectiveFunctionValue;
                tour2.RemoveNodesAndCheck(nodes2, false);
                // job1 must fit feasibly in route 2 once job2 is out before any third route is
                // tried.
                InsertionCandidate bestCost = tour2.BuildRouteCandidate(job1);
                this.SolutionsGenerated += bestCost.StartTicks;
                if (bestCost.IsFeasible)
                {
                  tour2.AssignJobParts(job1, bestCost.Sequence, bestCost.Cost);
                  for (int index3 = 0; index3 < toursArray.Length && !moved; ++index3)
                  {
                    if (index3 == index2 || index3 == index1)
                      continue;
                    RouteBuilder tour3 = toursArray[index3];
                    // At least one of the three routes must have changed in this or the previous
                    // round, and route 3 must accept job2.
                    if ((round - changedInRound[tour1.SolutionIndex] <= 1 || round - changedInRound[tour2.SolutionIndex] <= 1 || round - changedInRound[tour3.SolutionIndex] <= 1) && this.Matrix.IsAssignable(tour3, job2))
                    {
                      InsertionCandidate cost = tour3.BuildRouteCandidate(job2);
                      this.SolutionsGenerated += cost.StartTicks;
                      // As in SwapJobs, the gate judges the cost against the objective from before
                      // job1 was removed, covering the whole chain.
                      if (improvementCondition.Evaluate(cost.IsFeasible, objectiveFunctionValue, cost.Cost))
                      {
                        tour3.AssignJobParts(tourNode2.JobPart.Job, cost.Sequence, cost.Cost);
                        improved = true;
                        ++moves;
                        tourNode = tour1.HeadNode.Next;
                        tStamps[tour1.SolutionIndex] = currentStamp;
                        tStamps[tour2.SolutionIndex] = currentStamp;
                        tStamps[tour3.SolutionIndex] = currentStamp;
                        changedInRound[tour1.SolutionIndex] = round;
                        changedInRound[tour2.SolutionIndex] = round;
                        changedInRound[tour3.SolutionIndex] = round;
                        moved = true;
                      }
                    }
                  }
                  if (moved)
                    break;
                  // No third route took job2, so job1 is removed from route 2 and job2 is restored
                  // below.
                  tour2.RemoveNodesAndCheck(tour2.GetJobNodes(tour2.FindNode(tourNode.JobPart)), false);
                }
                tour2.AppendJobParts(tourNode2.JobPart.Job, node2, parts2, objectiveFunctionValue2);
                tourNode2 = tourNode2.Next;
              }
            }
          }
          if (moved)
            continue;
          tour1.AppendJobParts(job1, node1, parts1, objectiveFunctionValue);
          tourNode = tourNode.Next;
        }
      }
      ++round;
    }
    return moves;
  }

  /// <summary>
  /// Swaps the entire part sequences of two routes, so each vehicle takes over the other's stops,
  /// and keeps the swap if the gate accepts it and both routes stay feasible. It returns the number
  /// of swaps.
  /// </summary>
  private int SwapRoutes(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus)
  {
    bool improved = true;
    int swaps = 0;
    int round = 1;
    int[] changedInRound = new int[solution.Routes.Length];
    for (int index = 0; index < changedInRound.Length; ++index)
    {
      if (currentStamp - tStamps[index] >= nStages)
        changedInRound[index] = -1;
    }
    RouteBuilder[] toursArray = new RouteBuilder[solution.Routes.Length];
    for (int index = 0; index < toursArray.Length; ++index)
      toursArray[index] = solution.Routes[index];
    Shuffle(this.Rng, toursArray);
    while (improved)
    {
      improved = false;
      for (int index1 = 0; index1 < toursArray.Length; ++index1)
      {
        if (this.IsStopped || this.IsLimitReached())
          return swaps;
        if (reportStatus)
          this.ReportStatus(stage, solution);
        double objectiveFunctionValue = solution.TotalObjectiveFunctionValue;
        RouteBuilder tour1 = toursArray[index1];
        RouteNode tourNode = tour1.HeadNode.Next;
        // Collects every part except the end node, in route order, so the sequence can be rebuilt
        // elsewhere.
        JobPart[] parts1 = new JobPart[tour1.StopCount];
        int count1 = 0;
        bool movable = true;
        for (; tourNode != null; tourNode = tourNode.Next)
        {
          if (tourNode != tour1.EndNode)
          {
            // Any immovable job makes the whole route unswappable for this round.
            if (tourNode.JobPart.PartIndex == 0 && !tour1.IsNodeMovable(tourNode))
            {
              movable = false;
              break;
            }
            parts1[count1++] = tourNode.JobPart;
          }
        }
        if (!movable)
          continue;
        // Route 1 is emptied once, and every partner route below is tried against it.
        this.ClearRoute(tour1);
        this.RefreshObjectiveIfDue(solution, false);
        bool swapped = false;
        for (int index2 = index1 + 1; index2 < toursArray.Length; ++index2)
        {
          RouteBuilder tour2 = toursArray[index2];
          // At least one of the two routes must have changed in this or the previous round.
          if (round - changedInRound[tour1.SolutionIndex] > 1 && round - changedInRound[tour2.SolutionIndex] > 1)
            continue;
          bool compatible = true;
          foreach (JobPart jobPart in parts1)
          {
            if (jobPart.PartIndex == 0 && !this.Matrix.IsAssignable(tour2, jobPart.Job))
            {
              compatible = false;
              break;
            }
          }
          if (!compatible)
            continue;
          RouteNode tourNode2 = tour2.HeadNode.Next;
          JobPart[] parts2 = new JobPart[tour2.StopCount];
          int count2 = 0;
          for (; tourNode2 != null; tourNode2 = tourNode2.Next)
          {
            if (tourNode2 != tour2.EndNode)
            {
              // Route 2's jobs must be non-fixed and assignable to route 1's resource.
              if (tourNode2.JobPart.PartIndex == 0 && (!tour2.IsNotFixed(tourNode2.JobPart.Job) || !this.Matrix.IsAssignable(tour1, tourNode2.JobPart.Job)))
              {
                compatible = false;
                break;
              }
              parts2[count2++] = tourNode2.JobPart;
            }
          }
          if (!compatible)
            continue;
          // Both routes are emptied and refilled crosswise, keeping each part order; RestoreParts
          // keeps RoutesCost in step.
          this.ClearRoute(tour2);
          this.RestoreParts(parts2, tour1);
          this.RestoreParts(parts1, tour2);
          // A whole-route swap counts as one generated solution.
          ++this.SolutionsGenerated;
          // Feasibility is checked after rebuilding, because RestoreParts appends without checking
          // time windows or loads.
          if (improvementCondition.Evaluate(true, objectiveFunctionValue, solution.TotalObjectiveFunctionValue) && this.IsRouteFeasible(tour1) && this.IsRouteFeasible(tour2))
          {
            improved = true;
            ++swaps;
            tStamps[tour1.SolutionIndex] = currentStamp;
            tStamps[tour2.SolutionIndex] = currentStamp;
            changedInRound[tour1.SolutionIndex] = round;
            changedInRound[tour2.SolutionIndex] = round;
            if (this.verbose)
              ConsoleLog.WriteSuccess("Info: Imprv found at SER " + tour1.VehicleResource.ID + " " + tour2.VehicleResource.ID);
            swapped = true;
            break;
          }
          // Failure: both routes are emptied and route 2 gets its own parts back, so route 1 stays
          // empty for the next partner.
          this.ClearRoute(tour1);
          this.ClearRoute(tour2);
          this.RestoreParts(parts2, tour2);
        }
        // Route 1 gets its own parts back only when no partner accepted the swap.
        if (!swapped)
          this.RestoreParts(parts1, tour1);
      }
      ++round;
    }
    return swaps;
  }

  /// <summary>
  /// Resets a route and subtracts its cost change from the solution's RoutesCost: a route costing
  /// 120 that resets to 0 lowers RoutesCost by 120.
  /// </summary>
  private void ClearRoute(RouteBuilder tour)
  {
    double cost = tour.Cost;
    tour.ResetRoute();
    Solution solution = tour.ParentSolution;
    solution.RoutesCost = solution.RoutesCost - (cost - tour.Cost);
  }

  /// <summary>
  /// Rebuilds a route from saved parts. Parts positioned after the end with no location are
  /// prepended and the rest are appended in order; then totals are recomputed and the cost change
  /// is applied to RoutesCost.
  /// </summary>
  private void RestoreParts(JobPart[] parts, RouteBuilder tour)
  {
    foreach (JobPart part in parts)
    {
      if (part.Position == JobPart.RoutePosition.AfterEndNoLocation)
        tour.PrependNode(part);
      else
        tour.AppendNode(part);
    }
    double cost = tour.Cost;
    tour.RecalculateTotals();
    Solution solution = tour.ParentSolution;
    solution.RoutesCost = solution.RoutesCost - (cost - tour.Cost);
  }

  /// <summary>
  /// Checks each node's arrival against its time window and its load against the resource, then
  /// total work and driving time. A negative MaxWorkTime or MaxDrivingTime means that limit is not
  /// checked.
  /// </summary>
  private bool IsRouteFeasible(RouteBuilder tour)
  {
    Resource resource = tour.VehicleResource;
    for (RouteNode tourNode = tour.HeadNode.Next; tourNode != null; tourNode = tourNode.Next)
    {
      if (!tourNode.JobPart.IsArrivalFeasible(tourNode.ArrivalTicks) || !resource.IsLoadFeasible(tourNode.Load))
        return false;
    }
    if (resource.MaxWorkTime.Ticks >= 0L && tour.WorkTimeTicks > resource.MaxWorkTime.Ticks || resource.MaxDrivingTime.Ticks >= 0L && tour.DrivingTicks > resource.MaxDrivingTime.Ticks)
      return false;
    return true;
  }

  /// <summary>
  /// Cheapest feasible insertion of the job over routes that are allowed by the mask, assignable
  /// and, unless includeEmptyRoutes is set, not break-only. On equal cost the earlier route wins,
  /// and it returns early if the run must stop.
  /// </summary>
  private InsertionCandidate FindBestInsertion(Solution solution, Job stayingJob, bool[] allowedTours, bool includeEmptyRoutes)
  {
    InsertionCandidate best = new InsertionCandidate(0);
    for (int index = 0; index < solution.Routes.Length; ++index)
    {
      if (this.IsStopped || this.IsLimitReached())
        break;
      this.RefreshObjectiveIfDue(solution, false);
      RouteBuilder tour = solution.Routes[index];
      if (allowedTours[tour.SolutionIndex] && this.Matrix.IsAssignable(tour, stayingJob) && (includeEmptyRoutes || !tour.HasOnlyBreaks()))
      {
        InsertionCandidate candidate = tour.BuildRouteCandidate(stayingJob);
        this.SolutionsGenerated += candidate.StartTicks;
        // The first feasible candidate replaces the initial value whatever its cost; later ones
        // must be strictly cheaper.
        if (candidate.IsFeasible && (!best.IsFeasible || DoubleComparer.IsLess(candidate.Cost, best.Cost)))
          best = candidate;
      }
    }
    return best;
  }

  /// <summary>
  /// Runs InsertUnassignedJobs alone through RunImprovers under a FlagGate with usage counting off,
  /// so it repeats until a pass inserts nothing.
  /// </summary>
  private void InsertUnassigned(Solution solution, bool includeEmptyRoutes)
  {
    this.RunImprovers(solution, includeEmptyRoutes, new Solver.Improver[1]
    {
      new Solver.Improver(this.InsertUnassignedJobs)
    }, new FlagGate(), true, null, false);
  }

  /// <summary>
  /// Shared operator signature. The return value is the number of accepted moves; currentStamp and
  /// nStages let an operator skip routes unchanged over the last full cycle, and the gate decides
  /// whether a move is accepted.
  /// </summary>
  private delegate int Improver(
    Solution solution,
    int[] tStamps,
    bool includeEmptyRoutes,
    string stage,
    int currentStamp,
    int nStages,
    GateBase improvementCondition,
    bool reportStatus);
}
