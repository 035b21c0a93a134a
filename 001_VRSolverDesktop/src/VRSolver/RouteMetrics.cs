using System;
using System.Runtime.InteropServices;

namespace VRSolver
{
  /// <summary>
  /// Contains details for a resource's computed route metrics. A constraint violation is reported if a violation was committed at any point in the route.
  /// </summary>
  [ComVisible(true)]
  public class RouteMetrics
  {
    private Violation[] violations;
    private double jobWeightTotal;
    private double totalDistance;
    private double distanceCost;
    private TimeSpan idleTimeTotal;
    private TimeSpan lateTimeTotal;
    private double lateTimeCost;
    private TimeSpan workTimeTotal;
    private TimeSpan jobTimeTotal;
    private double maxWorkTimeCost;
    private double minWorkTimeCost;
    private double maxJobTimeCost;
    private double minJobTimeCost;
    private TimeSpan drivingTimeTotal;
    private int jobsCount;

    /// <summary>
    /// List of all violations that occurred in the route
    /// </summary>
    public Violation[] Violations
    {
      get { return violations; }
      internal set { violations = value; }
    }

    /// <summary>
    /// Sum of all job weights in all assigned job parts.
    /// </summary>
    public double JobWeightTotal
    {
      get { return jobWeightTotal; }
      internal set { jobWeightTotal = value; }
    }

    /// <summary>
    /// Total distance travelled through in the route.
    /// </summary>
    public double TotalDistance
    {
      get { return totalDistance; }
      internal set { totalDistance = value; }
    }

    /// <summary>
    /// Distance cost for the <see cref="TotalDistance"/>.
    /// </summary>
    public double DistanceCost
    {
      get { return distanceCost; }
      internal set { distanceCost = value; }
    }

    /// <summary>
    /// Obsolete. Use <see cref="RouteMetrics.IdleTimeTotal"/> instead.
    /// </summary>
    [Obsolete("Use IdleTimeTotal instead.")]
    public TimeSpan WaitingTimeTotal
    {
      get { return IdleTimeTotal; }
    }

    /// <summary>
    /// Total time the resource must wait (in addition to travelling) between job parts.
    /// </summary>
    public TimeSpan IdleTimeTotal
    {
      get { return idleTimeTotal; }
      internal set { idleTimeTotal = value; }
    }

    /// <summary>
    /// Sum of all time the resource arrived at the job later than the end of the job part's soft window.
    /// </summary>
    public TimeSpan LateTimeTotal
    {
      get { return lateTimeTotal; }
      internal set { lateTimeTotal = value; }
    }

    /// <summary>
    /// Cost for the <see cref="LateTimeTotal"/>.
    /// </summary>
    public double LateTimeCost
    {
      get { return lateTimeCost; }
      internal set { lateTimeCost = value; }
    }

    /// <summary>
    /// Total time the resource reports working
    /// </summary>
    public TimeSpan WorkTimeTotal
    {
      get { return workTimeTotal; }
      internal set { workTimeTotal = value; }
    }

    /// <summary>
    /// Sum of time spent at each job in the route. Each job time is determined by <see cref="JobPart.GetJobTime"/>
    /// </summary>
    public TimeSpan JobTimeTotal
    {
      get { return jobTimeTotal; }
      internal set { jobTimeTotal = value; }
    }

    /// <summary>
    /// Work time cost if the resource exceeded its maximum work time specified by <see cref="Resource.MaxWorkTime"/>. Otherwise returns zero.
    /// </summary>
    public double MaxWorkTimeCost
    {
      get { return maxWorkTimeCost; }
      internal set { maxWorkTimeCost = value; }
    }

    /// <summary>
    /// Work time cost if the work time is less than <see cref="Resource.MinWorkTime"/>. Otherwise returns zero.
    /// </summary>
    public double MinWorkTimeCost
    {
      get { return minWorkTimeCost; }
      internal set { minWorkTimeCost = value; }
    }

    /// <summary>
    /// Total job time cost if the resource exceeded its maximum job time specified by <see cref="Resource.MaxJobTime"/>. Otherwise returns zero.
    /// </summary>
    public double MaxJobTimeCost
    {
      get { return maxJobTimeCost; }
      internal set { maxJobTimeCost = value; }
    }

    /// <summary>
    /// Job time cost if the job time is less than <see cref="Resource.MinJobTime"/>. Otherwise returns zero.
    /// </summary>
    public double MinJobTimeCost
    {
      get { return minJobTimeCost; }
      internal set { minJobTimeCost = value; }
    }

    /// <summary>
    /// Total time spent travelling through the route.
    /// </summary>
    public TimeSpan DrivingTimeTotal
    {
      get { return drivingTimeTotal; }
      internal set { drivingTimeTotal = value; }
    }

    /// <summary>
    /// Total job parts in the route.
    /// </summary>
    public int JobsCount
    {
      get { return jobsCount; }
      internal set { jobsCount = value; }
    }

    /// <summary>
    /// Creates a new default Route Metric object
    /// </summary>
    public RouteMetrics()
    {
      Violations = new Violation[0];
    }
  }

  /// <summary>
  /// Stores an instance of a routes settings including assigned jobs
  /// </summary>
  [ComVisible(true)]
  public class Solution
  {
    private ResourceRoute[] routes;

    private double objective;

    private int[] jobIndToRouteInd;

    private int unassignedJobsCount;

    private double unassignedPenalty;

    private System.Collections.Generic.Dictionary<string, ResourceRoute> resourceToRoute;

    /// <summary>
    /// The problem instance this solution belongs to
    /// </summary>
    private Problem problem;

    /// <summary>
    /// Gets the routes of all resources.
    /// </summary>
    internal ResourceRoute[] Routes
    {
      get { return routes; }
      private set { routes = value; }
    }

    /// <summary>
    /// Gets or sets the summed objective of all routes.
    /// </summary>
    internal double Objective
    {
      get { return objective; }
      set { objective = value; }
    }

    /// <summary>
    /// Gets the route index assigned to each job, or -1 if unassigned.
    /// </summary>
    internal int[] JobIndexToRouteIndex
    {
      get { return jobIndToRouteInd; }
      private set { jobIndToRouteInd = value; }
    }

    /// <summary>
    /// Gets or sets the number of unassigned jobs.
    /// </summary>
    internal int UnassignedJobsCount
    {
      get { return unassignedJobsCount; }
      set { unassignedJobsCount = value; }
    }

    /// <summary>
    /// Gets or sets the penalty for unassigned jobs.
    /// </summary>
    internal double UnassignedPenalty
    {
      get { return unassignedPenalty; }
      set { unassignedPenalty = value; }
    }

    /// <summary>
    /// Evaluates the objective function for a given solution setting.
    /// </summary>
    internal double ObjectiveValue
    {
      get { return objective + unassignedPenalty; }
    }

    /// <summary>
    /// Returns the true number of unassigned jobs.
    /// </summary>
    public int JobsNotAssignedCount
    {
      get { return unassignedJobsCount; }
    }

    /// <summary>
    /// Gets the count of resources with a non empty route.
    /// </summary>
    public int ResourcesUsedCount
    {
      get
      {
        int nonEmpty = 0;

        for (int i = 0; i < routes.Length; ++i)
        {
          if (!routes[i].IsEmpty())
            nonEmpty++;
        }

        return nonEmpty;
      }
    }

    /// <summary>
    /// Gets the sum of all routes's distances.
    /// </summary>
    public double TotalDistance
    {
      get
      {
        double total = 0;
        for (int routeInd = 0; routeInd < routes.Length; routeInd++)
        {
          total += routes[routeInd].Distance;
        }

        return total;
      }
    }

    /// <summary>
    /// Gets the total driving time for all routes.
    /// </summary>
    public TimeSpan TotalDrivingTime
    {
      get
      {
        long total = 0;
        for (int routeInd = 0; routeInd < routes.Length; routeInd++)
        {
          total += routes[routeInd].DrivingTime;
        }

        return new TimeSpan(total);
      }
    }

    /// <summary>
    /// Gets the total work time for all routes.
    /// </summary>
    public TimeSpan TotalWorkTime
    {
      get
      {
        long total = 0;
        for (int routeInd = 0; routeInd < routes.Length; routeInd++)
        {
          total += routes[routeInd].WorkTime;
        }

        return new TimeSpan(total);
      }
    }
    
    /// <summary>
    /// Gets the value of the objective function
    /// </summary>
    public double ObjectiveFunctionValue
    {
      get
      {
        return this.ObjectiveValue;
      }
    }

    /// <summary>
    /// Gets the Problem instance that this solution was built off of
    /// </summary>
    public Problem Problem
    {
      get
      {
        return problem;
      }
      private set
      {
        problem = value;
      }
    }

    /// <summary>
    /// Instantiates a new solution object with Solution values set to defaults
    /// </summary>
    /// <param name="problem">The problem instance to use for defining the Solution</param>
    public Solution(Problem problem)
    {
      problem.CheckArrayLengths();

      this.Problem = problem;

      unassignedJobsCount = problem.Jobs.Length;
      for (int i = 0; i < problem.Jobs.Length; ++i)
      {
        Job job = problem.Jobs[i];
        unassignedPenalty += job.UnassignedWeight;
      }

      routes = new ResourceRoute[problem.Resources.Length];

      int currentRouteId = 0;
      foreach (Resource v in problem.Resources)
      {
        routes[currentRouteId] = new ResourceRoute(this, v, currentRouteId);
        ++currentRouteId;
      }

      GenerateResourceToRouteLookup();

      //Job assignment record to blank resource
      jobIndToRouteInd = new int[problem.Jobs.Length];
      for (int i = 0; i < jobIndToRouteInd.Length; ++i)
        jobIndToRouteInd[i] = -1;

      UpdateCost();
    }

    /// <summary>
    /// Recreates a vehicle route from a string array list of Job IDs.
    /// </summary>
    /// <param name="resourceID">The resource ID for the resource that will make the route.</param>
    /// <param name="jobPartIDs">The list of job part IDs that make up the route.</param>
    public void CreateNewRoute(string resourceID, System.Collections.Generic.List<string> jobPartIDs)
    {
      if (resourceID == null)
        throw new System.ArgumentNullException("resourceID");
      var resource = Problem.GetResourceInternal(resourceID);
      if (resource == null)
        throw new System.ArgumentException("Resource ID not defined", "resourceID");

      var route = GetResourceRouteInternal(resource);
      route.ClearRoute();

      foreach (var jobPartId in jobPartIDs)
      {
        var jobPart = Problem.GetJobPartInternal(jobPartId);
        if (jobPart == null)
          throw new System.ArgumentException("JobPart not found", "jobPartIDs");
        if (jobPart.Position == JobPart.RoutePosition.AfterEndNoLocation)
          route.InsertAfterEnd(jobPart);
        else
          route.InsertBeforeEnd(jobPart);
      }

      UpdateCost();
    }

    /// <summary>
    /// Gets the <see cref="SolutionMetrics"/> from this solution.
    /// </summary>
    /// <returns>The solution metrics.</returns>
    public SolutionMetrics GetSolutionMetrics()
    {
      UpdateCost();

      var metrics = new SolutionMetrics();

      var jobPartMap = new System.Collections.Generic.Dictionary<JobPart, int>();
      foreach (var job in Problem.Jobs)
      {
        foreach (var jobPart in job.Parts)
        {
          jobPartMap.Add(jobPart, -1);
        }
      }

      foreach (var route in routes)
      {
        var jobIt = route.GetStart().GetRouteNext();
        do
        {
          if (jobIt != route.GetEnd())
          {
            if (!jobPartMap.ContainsKey(jobIt.GetAssociatedJobPart()))
              Logger.Log("Warning: JobPart ID not defined in any Jobs");
            else
              jobPartMap[jobIt.GetAssociatedJobPart()] = route.CurrentIndex;
          }

          jobIt = jobIt.GetRouteNext();
        } while (jobIt != null);
      }

      foreach (var kvp in jobPartMap)
      {
        if (kvp.Value < 0)
          metrics.UnassignedJobPartsCount++;
      }

      foreach (var job in Problem.Jobs)
      {
        if (IsJobAssigned(job.Index))
        {
          var route = GetResourceRoute(job.Index);
          for (int i = 0; i < job.Parts.Length; ++i)
          {
            if (route.GetJobItem(job.Parts[i]) == null)
              metrics.PairingConstraintViolationsCount++;
          }
        }
      }

      long totalDriving = 0;
      long totalIdle = 0;
      long totalLate = 0;
      long totalWork = 0;
      long totalJob = 0;

      foreach (var route in routes)
      {
        var routeMetrics = route.GetMetrics();

        if (route.IsEmpty() == false)
        {
          metrics.ResourceCount++;
          metrics.TotalDistance += routeMetrics.TotalDistance;

          totalIdle += routeMetrics.IdleTimeTotal.Ticks;
          totalLate += routeMetrics.LateTimeTotal.Ticks;
          totalWork += routeMetrics.WorkTimeTotal.Ticks;
          totalDriving += routeMetrics.DrivingTimeTotal.Ticks;
          totalJob += routeMetrics.JobTimeTotal.Ticks;
        }

        for (int i = 0; i < routeMetrics.Violations.Length; ++i)
        {
          switch (routeMetrics.Violations[i].ViolationType)
          {
            case ViolationType.Window: metrics.WindowViolationCount++; break;
            case ViolationType.LoadCapacity: metrics.LoadCapacityViolationCount++; break;
            case ViolationType.JobPartOrdering: metrics.JobPartOrderingViolationCount++; break;
            case ViolationType.FixedAssignment: metrics.FixedAssignmentViolationCount++; break;
            case ViolationType.NonAssignment: metrics.NonAssignmentViolationCount++; break;
            case ViolationType.MaxWorkTime: metrics.MaxWorkTimeViolationsCount++; break;
            case ViolationType.MaxDrivingTime: metrics.MaxDrivingTimeViolationsCount++; break;
            case ViolationType.JobPartRoutePosition: metrics.RoutePositionViolationCount++; break;
            default: break;
          }
        }
      }

      metrics.UnassignedJobsCount = JobsNotAssignedCount;
      metrics.IdleTimeTotal = new TimeSpan(totalIdle);
      metrics.LateTimeTotal = new TimeSpan(totalLate);
      metrics.WorkTimeTotal = new TimeSpan(totalWork);
      metrics.DrivingTimeTotal = new TimeSpan(totalDriving);
      metrics.JobTimeTotal = new TimeSpan(totalJob);

      return metrics;
    }

    /// <summary>
    /// Gets the construction of a particular resource's route.
    /// </summary>
    /// <param name="resourceID">The resource ID for the route to generate information on.</param>
    /// <returns>The route metrics.</returns>
    public RouteMetrics GetRouteMetrics(string resourceID)
    {
      if (resourceID == null)
        throw new System.ArgumentNullException("resourceID");

      var resource = Problem.GetResourceInternal(resourceID);
      if (resource == null)
        throw new System.ArgumentException("Resource cannot be found in problem", "resourceID");

      return GetRouteMetrics(resource);
    }

    /// <summary>
    /// Gets the construction of a particular resource's route.
    /// </summary>
    /// <param name="resource">The resource to generate information on.</param>
    /// <returns>The route metrics.</returns>
    public RouteMetrics GetRouteMetrics(Resource resource)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");

      var route = GetResourceRouteInternal(resource);
      if (route == null)
        return new RouteMetrics();

      return route.GetMetrics();
    }

    /// <summary>
    /// Gets a linked list of each stop for a given resource's route and all the properties associated with the stop.
    /// </summary>
    /// <param name="resourceID">The resource ID of the route.</param>
    /// <returns>A <see cref="RouteItem">RouteItem</see> array that represent all the route stops.</returns>
    public RouteItem[] GetDetailedRoute(string resourceID)
    {
      if (resourceID == null)
        throw new System.ArgumentNullException("resourceID");

      var resource = Problem.GetResourceInternal(resourceID);
      if (resource == null)
        throw new System.ArgumentException("Resource cannot be found in problem", "resourceID");

      return GetDetailedRoute(resource);
    }

    /// <summary>
    /// Gets a linked list of each stop for a given resource's route and all the properties associated with the stop.
    /// </summary>
    /// <param name="resource">The resource of the route.</param>
    /// <returns>A <see cref="RouteItem">RouteItem</see> array that represent all the route stops.</returns>
    public RouteItem[] GetDetailedRoute(Resource resource)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");

      ResourceRoute route = GetResourceRouteInternal(resource);

      if (route == null)
        return new RouteItem[0];
      
      RouteItem[] linkedList = new RouteItem[route.CurrentSize + 2];

      JobItem current = route.GetStart();
      int currentIndex = 0;

      do
      {
        JobPart jobPart = current.GetAssociatedJobPart();

        System.Collections.Generic.Dictionary<string, double> loadState = new System.Collections.Generic.Dictionary<string, double>();
        TimeSpan serviceTime = new TimeSpan(0);
        TimeSpan idleTime = new TimeSpan(0);
        TimeSpan tardiness = new TimeSpan(0);
        DateTime arrivetime = new DateTime(0);
        DateTime departureTime;
        string jobPartId;
        TimeSpan travelTimeToNext;
        double distanceToNext;

        RouteItemType type;

        if (current == route.GetStart())
        {
          type = RouteItemType.Start;
          jobPartId = "";
          departureTime = new DateTime(current.GetDepartureTime());
          TravelTime travel = route.Solution.Problem.GetTimeDistance(route.Resource, current.GetAssociatedLocationIndex(), current.GetRouteNext().GetAssociatedLocationIndex());
          travelTimeToNext = new TimeSpan(travel.Time);
          distanceToNext = travel.Distance;
        }
        else if (current == route.GetEnd())
        {
          type = RouteItemType.End;
          jobPartId = "";
          arrivetime = new DateTime(current.GetArrivalTime());
          departureTime = new DateTime(current.GetDepartureTime());
          travelTimeToNext = TravelTime.Zero.TimeSpan;
          distanceToNext = TravelTime.Zero.Distance;
        }
        else
        {
          type = RouteItemType.Job;
          jobPartId = jobPart.ID;
          loadState = jobPart.LoadChange;
          serviceTime = new TimeSpan(current.GetAssociatedJobPart().GetJobTime(route.Resource));
          idleTime = new TimeSpan(Math.Max(0, jobPart.WindowStartTicks - current.GetArrivalTime()));
          tardiness = new TimeSpan(jobPart.SoftWindowIsUsed ? Math.Max(0, current.GetArrivalTime() - jobPart.SoftWindowEndTicks) : 0);
          arrivetime = new DateTime(current.GetArrivalTime());
          departureTime = new DateTime(current.GetDepartureTime());
          TravelTime travel = current == route.GetLast() ? TravelTime.Zero :
                route.Solution.Problem.GetTimeDistance(route.Resource, ResourceRoute.GetDepartureLocationIndex(current), current.GetRouteNext().GetAssociatedLocationIndex());
          travelTimeToNext = new TimeSpan(travel.Time);
          distanceToNext = travel.Distance;
        }

        linkedList[currentIndex] = new RouteItem
        {
          ID = jobPartId,
          ServiceTime = serviceTime,
          ArrivalTime = arrivetime,
          IdleTime = idleTime,
          LateTime = tardiness,
          DepartureTime = departureTime,
          TravelTimeToNext = travelTimeToNext,
          Break = new TimeSpan(0),
          DistanceToNext = distanceToNext,
          ItemType = type,
          LoadChange = loadState,
          JobPart = jobPart,
          CurrentLoad = GetLoad(current.GetLoadState()),
          Index = currentIndex
        };

        currentIndex++;
        current = current.GetRouteNext();
      } while (current != null);

      for (int i = 0; i < linkedList.Length - 1; i++)
      {
        linkedList[i].Next = linkedList[i + 1];
      }
      for (int i = 1; i < linkedList.Length; i++)
      {
        linkedList[i].Previous = linkedList[i - 1];
      }

      return linkedList;
    }

    /// <summary>
    /// Saves the Solution to a solution and problem file.
    /// </summary>
    /// <param name="fileName">Path and filename of where to save the solution file.</param>
    public void Save(string fileName)
    {
      SolutionFile.Save(this, fileName, "");
    }

    /// <summary>
    /// Saves both the current solution and problem to their respective files.
    /// </summary>
    /// <param name="solutionFileName">Path and filename of where to save the solution file.</param>
    /// <param name="problemFileName">Path and filename of where to save the problem file.</param>
    public void Save(string solutionFileName, string problemFileName)
    {
      SolutionFile.Save(this, solutionFileName, problemFileName);
    }

    /// <summary>
    /// Saves the Solution as a byte array for storage.
    /// </summary>
    /// <returns><see cref="byte"/> array of the solution.</returns>
    public byte[] SaveAsByteArray()
    {
      return SaveAsByteArray(problemFileName: "");
    }

    /// <summary>
    /// Saves the Solution in a byte array for storage.
    /// </summary>
    /// <param name="problemFileName">Path and filename of where to save the problem file.</param>
    /// <returns><see cref="byte"/> array of the solution.</returns>
    public byte[] SaveAsByteArray(string problemFileName)
    {
      return SolutionFile.Save(this, problemFileName);
    }

    /// <summary>
    /// Creates a Solution object based on a problem and a solution file.
    /// </summary>
    /// <param name="problemFile">Path and filename of the problem file.</param>
    /// <param name="solutionfile">Path and filename of the solution file.</param>
    /// <returns>A new Solution instance with the known route data.</returns> 
    public static Solution Load(string problemFile, string solutionfile)
    {
      if (problemFile == null)
        throw new System.ArgumentNullException("problemFile");
      if (solutionfile == null)
        throw new System.ArgumentNullException("solutionfile");

      return Load(Problem.Load(problemFile), solutionfile);
    }

    /// <summary>
    /// Creates a Solution object based on an existing Problem and a solution file.
    /// </summary>
    /// <param name="problem">Existing Problem object.</param>
    /// <param name="solutionfile">Path and filename of the solution file.</param>
    /// <returns>A new Solution instance with the known route data.</returns>
    public static Solution Load(Problem problem, string solutionfile)
    {
      if (problem == null)
        throw new System.ArgumentNullException("problem");
      if (solutionfile == null)
        throw new System.ArgumentNullException("solutionfile");

      Solution soln = new Solution(problem);

      using (var pts = new System.IO.StreamReader(solutionfile))
      {
        bool solutionSection = false;
        char[] sep = { ' ', '\t' };
        string line;

        while ((line = pts.ReadLine()) != null)
        {
          if (solutionSection)
          {
            var curSplit = line.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            var route = new System.Collections.Generic.List<string>();

            if (curSplit.Length >= 2)
            {
              string resource = curSplit[1];

              for (int r = 3; r < curSplit.Length; r++)
              {
                route.Add(curSplit[r]);
              }

              soln.CreateNewRoute(resource.ToString(), route);
            }
          }
          else if (line.StartsWith("Solution", StringComparison.Ordinal))
          {
            solutionSection = true;
          }
        }
        pts.Close();
      }

      soln.UpdateCost();

      return soln;
    }

    /// <summary>
    /// Check if a job is assigned to a route.
    /// </summary>
    /// <param name="job">Job to check</param>
    /// <returns>True if assigned</returns>
    public bool IsJobAssigned(Job job)
    {
      if (job == null)
        throw new System.ArgumentNullException("job");
      return IsJobAssigned(job.Index);
    }

    /// <summary>
    /// Get the length (including start/end) of a resource's current route.
    /// </summary>
    /// <param name="resource">Resource to check</param>
    /// <returns>Length of route</returns>
    /// <exception cref="System.ArgumentException">The resource cannot be found</exception>
    public int GetRouteLength(Resource resource)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");

      ResourceRoute route = GetResourceRouteInternal(resource);
      if (route == null)
        throw new System.ArgumentException("Cannot find resource", "resource");

      return route.CurrentSize + 2; // + 2 for start/end
    }

    /// <summary>
    /// Finds the best insertion point for a new job to be inserted in a route.
    /// </summary>
    /// <param name="resource">The resource to check for potential insertions</param>
    /// <param name="job">The job to be inserted into the <paramref name="resource"/>s route</param>
    /// <returns>An object that contains the best insertion found and its evaluated cost.</returns>
    public JobInsertion FindBestInsertion(Resource resource, Job job)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");
      if (job == null)
        throw new System.ArgumentNullException("job");

      ResourceRoute route = GetResourceRouteInternal(resource);

      if (route == null)
        throw new System.ArgumentException("Cannot find resource", "resource");

      if (!route.CanAssign(job))
        return new JobInsertion(new InsertionResult(0), 0, job);

      InsertionResult insertion = route.FindBestInsertion(job);
      double insertCost = insertion.IsValid ? insertion.Cost - ObjectiveValue : 0;

      return new JobInsertion(insertion, insertCost, job);
    }

    /// <summary>
    /// Adds a job to the route for a resource at the <b>end</b> of the route.
    /// </summary>
    /// <param name="resource">The resource to be assigned the job.</param>
    /// <param name="job">The job to be added to the route.</param>
    /// <returns><code>False</code> if the <paramref name="job"/> could not be added to the route, i.e. because the job has a window constraint 
    /// that is violated.</returns>
    public bool AddJobToRoute(Resource resource, Job job)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");
      if (job == null)
        throw new System.ArgumentNullException("job");

      ResourceRoute route = GetResourceRouteInternal(resource);

      if (route == null)
        throw new System.ArgumentException("Cannot find resource", "resource");

      for (int i = 0; i < job.Parts.Length; ++i)
      {
        JobPart part = job.Parts[i];

        JobItem item = part.Position == JobPart.RoutePosition.AfterEndNoLocation ?
          route.GetEnd() : route.GetEnd().GetRoutePrev();

        bool inserted = route.InsertNextToPart(item, part, false, null, false);
        
        if (!inserted)
          return false;
      }

      return true;
    }

    /// <summary>
    /// Inserts a job to the route for a resource at position <paramref name="position"/> in the route. <see cref="GetRouteLength"/> can be used to determine the
    /// allowable range of positions to choose from. Position 0 is the route's start, and position <c>n</c> is the route's end.
    /// </summary>
    /// <param name="resource">The resource to be assigned the job.</param>
    /// <param name="jobPart">The job part to be added to the route.</param>
    /// <param name="position">The index in the resource's route to insert the job part into. Index 0 is the start of the route and index <c>n</c>
    /// is the end of the route. The resource start and end locations cannot be moved. See also <see cref="GetRouteLength"/> to determine the valid range.</param>
    /// <returns><code>False</code> if the <paramref name="jobPart"/> could not be added to the route, i.e. because the job has a window constraint 
    /// that is violated.</returns>
    /// <exception cref="System.ArgumentException">The <paramref name="resource"/> cannot be found in the Problem, or the <paramref name="position"/> is
    /// out of range of the resource's route; the index does not exist in the route.</exception>
    public bool InsertJobPart(Resource resource, JobPart jobPart, int position)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");
      if (jobPart == null)
        throw new System.ArgumentNullException("jobPart");

      ResourceRoute route = GetResourceRouteInternal(resource);

      if (route == null)
        throw new System.ArgumentException("Cannot find resource", "resource");

      JobItem current = route.GetItem(position);

      if (current == null)
        throw new System.ArgumentException("Cannot find position in resource's route", "position");

      return route.InsertNextToPart(current, jobPart, false, null, false);
    }

    /// <summary>
    /// Tries to remove a job part from the assigned route.
    /// </summary>
    /// <param name="resource">The resource that is assigned to the job, where the job will be removed from.</param>
    /// <param name="jobPart">Job to remove.</param>
    /// <returns><code>True</code> if the job was successfully removed from the route.</returns>
    public bool UnassignJobPart(Resource resource, JobPart jobPart)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");
      if (jobPart == null)
        throw new System.ArgumentNullException("jobPart");

      ResourceRoute route = GetResourceRouteInternal(resource);

      if (route == null)
        throw new System.ArgumentException("Cannot find resource", "resource");

      JobItem item = route.GetJobItem(jobPart);

      if (item == null)
        throw new System.ArgumentException("Cannot find JobPart", "jobPart");
      if (item == route.GetStart())
        throw new System.ArgumentException("Cannot un-assign resource's starting location", "jobPart");
      if (item == route.GetEnd())
        throw new System.ArgumentException("Cannot un-assign resource's end location", "jobPart");

      return RemoveJobItem(route, item);
    }

    /// <summary>
    /// Tries to remove a job part at a position from the assigned route.
    /// </summary>
    /// <param name="resource">The resource that is assigned to the job, where the job will be removed from.</param>
    /// <param name="position">The index (position) in the route to unassign the job part. Index 0 is the start of the route and index <c>n</c>
    /// is the end of the route. The resource start and end locations cannot be moved.</param>
    /// <returns><code>True</code> if the job was successfully removed from the route.</returns>
    public bool UnassignJobPart(Resource resource, int position)
    {
      if (resource == null)
        throw new System.ArgumentNullException("resource");

      ResourceRoute route = GetResourceRouteInternal(resource);

      if (route == null)
        throw new System.ArgumentException("Cannot find resource", "resource");

      JobItem item = route.GetItem(position);

      if (item == null)
        throw new System.ArgumentException("Cannot find JobPart", "position");
      if (item == route.GetStart())
        throw new System.ArgumentException("Cannot un-assign resource's starting location", "position");
      if (item == route.GetEnd())
        throw new System.ArgumentException("Cannot un-assign resource's end location", "position");

      return RemoveJobItem(route, item);
    }

    /// <summary>
    /// Creates a deep copy of the current solution object.
    /// </summary>
    /// <returns>The duplicate solution.</returns>
    public Solution Clone()
    {
      Solution newSolution = new Solution(this.Problem);
      newSolution.routes = new ResourceRoute[this.routes.Length];

      for (int routeId = 0; routeId < this.routes.Length; routeId++)
      {
        ResourceRoute route1 = this.routes[routeId];
        JobItem step1 = route1.GetStart().GetRouteNext();

        ResourceRoute route2 = new ResourceRoute(newSolution, route1.Resource, routeId);
        JobItem step2 = route2.GetStart();

        do
        {
          JobItem newStep2;
          if (step1 == route1.GetEnd())
          {
            newStep2 = route2.GetEnd();
          }
          else
          {
            newStep2 = new JobItem(step1.GetAssociatedJobPart());
          }

          step2.SetNext(newStep2);
          newStep2.SetPrev(step2);

          if (newStep2 != route2.GetEnd())
          {
            route2.AddMappedJobPart(newStep2.GetAssociatedJobPart());
          }

          step1 = step1.GetRouteNext();
          step2 = newStep2;
        }
        while (step1 != null);

        route2.SetEnd(step2);
        newSolution.routes[routeId] = route2;
      }

      newSolution.GenerateResourceToRouteLookup();
      newSolution.UpdateCost();

      return newSolution;
    }

    /// <summary>
    /// Resets the solution where no jobs are assigned and all the routes are empty.
    /// </summary>
    public void UnassignAll()
    {
      for (int i = 0; i < routes.Length; ++i)
        routes[i].ClearRoute();

      UpdateCost();
    }

    /// <summary>
    /// Updates the solution's objective
    /// </summary>
    internal void UpdateCost()
    {
      double obj = 0.0;

      foreach (ResourceRoute route in routes)
      {
        route.UpdateCost();
        obj += route.Objective;
      }

      this.objective = obj;
    }

    internal bool IsJobAssigned(int jobIndex)
    {
      return jobIndToRouteInd[jobIndex] >= 0;
    }

    /// <summary>
    /// Gets the route object for the resource
    /// </summary>
    /// <param name="resource">The resource used to get the route</param>
    /// <returns>The resource's route or Null if no route exists for the resource.</returns>
    internal ResourceRoute GetResourceRouteInternal(Resource resource)
    {
      ResourceRoute result = null;
      resourceToRoute.TryGetValue(resource.ID, out result);
      return result;
    }

    internal ResourceRoute GetResourceRoute(Job job)
    {
      return GetResourceRoute(job.Index);
    }

    internal ResourceRoute GetResourceRoute(int jobIndex)
    {
      return routes[jobIndToRouteInd[jobIndex]];
    }

    internal void GenerateResourceToRouteLookup()
    {
      resourceToRoute = new System.Collections.Generic.Dictionary<string, ResourceRoute>(Problem.Resources.Length);
      for (int i = 0; i < routes.Length; ++i)
      {
        ResourceRoute route = routes[i];
        resourceToRoute.Add(route.Resource.ID, route);
      }
    }

    internal void CopyRoutes(Solution source)
    {
      UnassignAll();

      this.routes = new ResourceRoute[source.routes.Length];

      for (int r = 0; r < source.routes.Length; ++r)
      {
        ResourceRoute route1 = source.routes[r];
        this.routes[r] = new ResourceRoute(this, route1.Resource, r);
        ResourceRoute route2 = this.routes[r];

        JobItem step1 = route1.GetStart().GetRouteNext();

        while (step1 != route1.GetEnd())
        {
          route2.InsertBeforeEnd(step1.GetAssociatedJobPart());
          step1 = step1.GetRouteNext();
        }

        step1 = route1.GetEnd().GetRouteNext();

        while (step1 != null)
        {
          route2.InsertAfterEnd(step1.GetAssociatedJobPart());
          step1 = step1.GetRouteNext();
        }
      }

      GenerateResourceToRouteLookup();
      UpdateCost();
    }

    private bool RemoveJobItem(ResourceRoute route, JobItem item)
    {
      if (item != null && item != route.GetStart() && item != route.GetEnd())
      {
        route.RemoveItem(item);
        return true;
      }
      else
        return false;
    }

    private System.Collections.Generic.Dictionary<string, double> GetLoad(JobPartLoadState load)
    {
      System.Collections.Generic.Dictionary<string, double> loadItem = new System.Collections.Generic.Dictionary<string, double>(load.CurrentLoad.Length);
      for (int i = 0; i < load.CurrentLoad.Length; i++)
      {
        loadItem.Add(this.Problem.GetLoadId(i), load.CurrentLoad[i]);
      }

      return loadItem;
    }
  }
}
