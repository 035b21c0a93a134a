/*
 * Holds one route per problem resource and the bookkeeping that ties routes to the problem. That
 * bookkeeping is a per-job status array (-1 means unassigned, any other value indexes routes), a
 * resource-ID-to-route map, the penalty for unassigned jobs and the summed route cost. Each route
 * is a linked chain of nodes from a head node through its stops to an end node, and nodes may also
 * follow the end node. Edits go through RouteBuilder, and several of them finish with
 * SetObjectiveFunction so RoutesCost matches the nodes. Metrics, detailed route items and the text
 * format shared with SolutionSaver and Load are all produced by walking these chains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gating;

namespace VRSolver
{
	public class Solution
	{
		/// <summary>
		/// One route per entry of problem.Resources, in the same order; a route's position here is
		/// the index given to its RouteBuilder.
		/// </summary>
		private RouteBuilder[] routes;

		/// <summary>
		/// Indexed by Job.Index; -1 marks an unassigned job, and a value of zero or more is used as
		/// an index into routes by IsJobAssigned and GetRouteByJob.
		/// </summary>
		private int[] jobStatus;

		/// <summary>
		/// Maps Resource.ID to its route; BuildRouteReferences must rebuild it whenever routes is
		/// replaced, or lookups would return discarded route objects.
		/// </summary>
		private Dictionary<string, RouteBuilder> resRoutes;

		internal RouteBuilder[] Routes => routes;

		/// <summary>
		/// Starts as the sum of every job's UnassignedWeight, because the constructor treats all
		/// jobs as unassigned.
		/// </summary>
		internal double UnassignedPenalty { get; set; }

		internal int[] JobStatus => jobStatus;

		internal int UnassignedJobCount { get; set; }

		internal double RoutesCost { get; set; }

		public Solution(Problem problem)
		{
			// Array lengths are checked before they size routes and jobStatus.
			problem.CheckArrayLengths();
			Problem = problem;
			UnassignedJobCount = problem.Jobs.Length;
			foreach (Job job in problem.Jobs)
			{
				UnassignedPenalty += job.UnassignedWeight;
			}
			routes = new RouteBuilder[problem.Resources.Length];
			for (int i = 0; i < routes.Length; i++)
			{
				routes[i] = new RouteBuilder(this, problem.Resources[i], i);
			}
			BuildRouteReferences();
			jobStatus = new int[problem.Jobs.Length];
			for (int i = 0; i < jobStatus.Length; i++)
			{
				jobStatus[i] = -1;
			}
			// Sets RoutesCost from the freshly built routes' recalculated totals.
			SetObjectiveFunction();
		}

        public Problem Problem { get; private set; }

        /// <summary>
        /// Route costs plus the unassigned penalty; e.g. routes costing 900 and unassigned weights
        /// of 300 give 1200.
        /// </summary>
        internal double TotalObjectiveFunctionValue => RoutesCost + UnassignedPenalty;

        public int JobsNotAssignedCount => UnassignedJobCount;

        /// <summary>
        /// Counts only routes holding something besides breaks, so an empty route is not counted as
        /// a used resource.
        /// </summary>
        public int ResourcesUsedCount
		{
			get
			{
				int count = 0;
				for (int i = 0; i < routes.Length; i++)
				{
					if (!routes[i].HasOnlyBreaks())
					{
						count++;
					}
				}
				return count;
			}
		}

		/// <summary>
		/// Sums every route, including break-only ones, unlike ResourcesUsedCount.
		/// </summary>
		public double TotalDistance
		{
			get
			{
				double distance = 0.0;
				for (int i = 0; i < routes.Length; i++)
				{
					distance += routes[i].TotalDistance;
				}
				return distance;
			}
		}

		/// <summary>
		/// Route durations are kept as ticks and summed before a single TimeSpan is built.
		/// </summary>
		public TimeSpan TotalDrivingTime
		{
			get
			{
				long ticks = 0L;
				for (int i = 0; i < routes.Length; i++)
				{
					ticks += routes[i].DrivingTicks;
				}
				return new TimeSpan(ticks);
			}
		}

		public TimeSpan TotalWorkTime
		{
			get
			{
				long ticks = 0L;
				for (int i = 0; i < routes.Length; i++)
				{
					ticks += routes[i].WorkTimeTicks;
				}
				return new TimeSpan(ticks);
			}
		}

		public double ObjectiveFunctionValue => TotalObjectiveFunctionValue;

		/// <summary>
		/// Replaces the resource's route with the given job parts in list order. AfterEndNoLocation
		/// parts go through PrependNode and all others through AppendNode. The route is reset
		/// before any ID is checked, so an unknown ID throws after the old stops are gone, leaving
		/// only the parts that preceded it.
		/// </summary>
		public void CreateNewRoute(string resourceID, List<string> jobPartIDs)
		{
			if (resourceID == null)
			{
				throw new ArgumentNullException("resourceID");
			}
			Resource resourceInternal = Problem.GetResourceInternal(resourceID);
			if (resourceInternal == null)
			{
				throw new ArgumentException("Resource ID not defined", "resourceID");
			}
			RouteBuilder route = GetRouteByResource(resourceInternal);
			route.ResetRoute();
			foreach (string jobPartID in jobPartIDs)
			{
				JobPart jobPartInternal = Problem.GetJobPartInternal(jobPartID);
				if (jobPartInternal == null)
				{
					throw new ArgumentException("JobPart not found", "jobPartIDs");
				}
				if (jobPartInternal.Position == JobPart.RoutePosition.AfterEndNoLocation)
				{
					route.PrependNode(jobPartInternal);
				}
				else
				{
					route.AppendNode(jobPartInternal);
				}
			}
			// Refreshes RoutesCost once, after the whole route is rebuilt.
			SetObjectiveFunction();
		}

		/// <summary>
		/// Refreshes RoutesCost, then finds which route holds each job part and counts parts on no
		/// route as unassigned. Next, for each assigned job, it counts every part missing from that
		/// job's route as a pairing violation. Finally it sums distance and times over routes with
		/// more than breaks, and counts violations by type over all routes.
		/// </summary>
		public SolutionMetrics GetSolutionMetrics()
		{
			SetObjectiveFunction();
			var result = new SolutionMetrics();
			Dictionary<JobPart, int> partRoutes = new Dictionary<JobPart, int>();
			foreach (Job job in Problem.Jobs)
			{
				foreach (JobPart part in job.Parts)
				{
					// Dictionary.Add throws if the same JobPart belongs to two jobs.
					partRoutes.Add(part, -1);
				}
			}
			foreach (RouteBuilder route in routes)
			{
				RouteNode routeStop = route.HeadNode.Next;
				// Starting at the node after the head, the do-while reaches the end node and any
				// nodes after it; only the end node itself is skipped.
				do
				{
					if (routeStop != route.EndNode)
					{
						if (!partRoutes.ContainsKey(routeStop.JobPart))
						{
							// A part that is on a route but in no job is only warned about, not
							// counted.
							ConsoleLog.WriteWarning("Warning: JobPart ID not defined in any Jobs");
						}
						else
						{
							partRoutes[routeStop.JobPart] = route.SolutionIndex;
						}
					}
					routeStop = routeStop.Next;
				}
				while (routeStop != null);
			}
			foreach (KeyValuePair<JobPart, int> item in partRoutes)
			{
				// A value still at -1 means no route walk reached the part.
				if (item.Value < 0)
				{
					result.UnassignedJobPartsCount++;
				}
			}
			foreach (Job job in Problem.Jobs)
			{
				// GetRouteByJob indexes routes with the job status, so it is called only for
				// assigned jobs.
				if (!IsJobAssigned(job.Index))
				{
					continue;
				}
				RouteBuilder route = GetRouteByJob(job.Index);
				for (int i = 0; i < job.Parts.Length; i++)
				{
					// Each part not on the job's route adds one; e.g. a three-part job with one
					// part elsewhere adds 1.
					if (route.FindNode(job.Parts[i]) == null)
					{
						result.PairingConstraintViolationsCount++;
					}
				}
			}
			long drivingTicks = 0L;
			long idleTicks = 0L;
			long lateTicks = 0L;
			long workTicks = 0L;
			long jobTicks = 0L;
			foreach (RouteBuilder route in routes)
			{
				RouteMetrics routeMetrics = route.ComputeMetrics();
				// Break-only routes add nothing to the resource count or totals, but their
				// violations are still counted below.
				if (!route.HasOnlyBreaks())
				{
					result.ResourceCount++;
					result.TotalDistance += routeMetrics.TotalDistance;
					idleTicks += routeMetrics.IdleTimeTotal.Ticks;
					lateTicks += routeMetrics.LateTimeTotal.Ticks;
					workTicks += routeMetrics.WorkTimeTotal.Ticks;
					drivingTicks += routeMetrics.DrivingTimeTotal.Ticks;
					jobTicks += routeMetrics.JobTimeTotal.Ticks;
				}
				for (int j = 0; j < routeMetrics.Violations.Length; j++)
				{
					// Violation types without a case here add to no count.
					switch (routeMetrics.Violations[j].ViolationType)
					{
					case ViolationType.Window:
						result.WindowViolationCount++;
						break;
					case ViolationType.LoadCapacity:
						result.LoadCapacityViolationCount++;
						break;
					case ViolationType.JobPartRoutePosition:
						result.RoutePositionViolationCount++;
						break;
					case ViolationType.JobPartOrdering:
						result.JobPartOrderingViolationCount++;
						break;
					case ViolationType.FixedAssignment:
						result.FixedAssignmentViolationCount++;
						break;
					case ViolationType.NonAssignment:
						result.NonAssignmentViolationCount++;
						break;
					case ViolationType.MaxWorkTime:
						result.MaxWorkTimeViolationsCount++;
						break;
					case ViolationType.MaxDrivingTime:
						result.MaxDrivingTimeViolationsCount++;
						break;
					}
				}
			}
			result.UnassignedJobsCount = UnassignedJobCount;
			result.IdleTimeTotal = new TimeSpan(idleTicks);
			result.LateTimeTotal = new TimeSpan(lateTicks);
			result.WorkTimeTotal = new TimeSpan(workTicks);
			result.DrivingTimeTotal = new TimeSpan(drivingTicks);
			result.JobTimeTotal = new TimeSpan(jobTicks);
			return result;
		}

		public RouteMetrics GetRouteMetrics(string resourceID)
		{
			if (resourceID == null)
			{
				throw new ArgumentNullException("resourceID");
			}
			Resource resourceInternal = Problem.GetResourceInternal(resourceID);
			if (resourceInternal == null)
			{
				throw new ArgumentException("Resource cannot be found in problem", "resourceID");
			}
			return GetRouteMetrics(resourceInternal);
		}

		/// <summary>
		/// A resource without a route in this solution yields an empty RouteMetrics instead of an
		/// exception.
		/// </summary>
		public RouteMetrics GetRouteMetrics(Resource resource)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				return new RouteMetrics();
			}
			return route.ComputeMetrics();
		}

		public RouteItem[] GetDetailedRoute(string resourceID)
		{
			if (resourceID == null)
			{
				throw new ArgumentNullException("resourceID");
			}
			Resource resourceInternal = Problem.GetResourceInternal(resourceID);
			if (resourceInternal == null)
			{
				throw new ArgumentException("Resource cannot be found in problem", "resourceID");
			}
			return GetDetailedRoute(resourceInternal);
		}

		/// <summary>
		/// Builds one item per node, from the head through the end node and any nodes after it,
		/// then links the items both ways through Next and Previous. A resource without a route
		/// gives an empty array.
		/// </summary>
		public RouteItem[] GetDetailedRoute(Resource resource)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				return new RouteItem[0];
			}
			// Sized as the stops plus one head item and one end item; the walk below fills it node
			// by node.
			RouteItem[] items = new RouteItem[route.StopCount + 2];
			RouteNode routeStop = route.HeadNode;
			int index = 0;
			do
			{
				JobPart jobPart = routeStop.JobPart;
				string id;
				string externalID;
				// Defaults kept by head and end items: no load change, zero service, idle and late
				// time, and a zero arrival time.
				Dictionary<string, double> loadChange = new Dictionary<string, double>();
				TimeSpan serviceTime = new TimeSpan(0L);
				TimeSpan idleTime = new TimeSpan(0L);
				TimeSpan lateTime = new TimeSpan(0L);
				DateTime arrivalTime = new DateTime(0L);
				DateTime departureTime;
				TimeSpan travelTimeToNext;
				double distanceToNext;
				RouteItemType itemType;
				// The head has no arrival; its departure is its finish time and its travel leads
				// to the next node's location.
				if (routeStop == route.HeadNode)
				{
					itemType = RouteItemType.Start;
					id = "";
					externalID = "";
					departureTime = new DateTime(routeStop.FinishTicks);
					TravelTime travel = route.ParentSolution.Problem.GetTimeDistance(route.VehicleResource, routeStop.Location, routeStop.Next.Location);
					travelTimeToNext = new TimeSpan(travel.Time);
					distanceToNext = travel.Distance;
				}
				else if (routeStop == route.EndNode)
				{
					// The end node has no onward leg, so its travel time and distance are zero.
					itemType = RouteItemType.End;
					id = "";
					externalID = "";
					arrivalTime = new DateTime(routeStop.ArrivalTicks);
					departureTime = new DateTime(routeStop.FinishTicks);
					travelTimeToNext = TravelTime.Zero.TimeSpan;
					distanceToNext = TravelTime.Zero.Distance;
				}
				else
				{
					itemType = RouteItemType.Job;
					id = jobPart.ID;
					externalID = jobPart.ExternalID;
					loadChange = jobPart.LoadChange;
					serviceTime = new TimeSpan(routeStop.JobPart.GetJobTime(route.VehicleResource));
					// Idle time is the wait until the window opens: arrival 08:40 with window
					// start 09:00 gives 20 minutes, and arrival at or after the start gives zero.
					idleTime = new TimeSpan(Math.Max(0L, jobPart.WindowStartTicks - routeStop.ArrivalTicks));
					// Lateness applies only when a soft window is used; it is the arrival past the
					// soft window's end, and zero otherwise.
					lateTime = new TimeSpan(jobPart.SoftWindowIsUsed ? Math.Max(0L, routeStop.ArrivalTicks - jobPart.SoftWindowEndTicks) : 0);
					arrivalTime = new DateTime(routeStop.ArrivalTicks);
					departureTime = new DateTime(routeStop.FinishTicks);
					// The anchor node reports zero travel. Other stops use the leg from the
					// location RouteBuilder.FindBackwardLocation gives for the stop to the next
					// node's location.
					TravelTime travel = (routeStop == route.AnchorNode) ? TravelTime.Zero : route.ParentSolution.Problem.GetTimeDistance(route.VehicleResource, RouteBuilder.FindBackwardLocation(routeStop), routeStop.Next.Location);
					travelTimeToNext = new TimeSpan(travel.Time);
					distanceToNext = travel.Distance;
				}
				items[index] = new RouteItem
				{
					ID = id,
					ExternalID = externalID,
					ServiceTime = serviceTime,
					ArrivalTime = arrivalTime,
					IdleTime = idleTime,
					LateTime = lateTime,
					DepartureTime = departureTime,
					TravelTimeToNext = travelTimeToNext,
					Break = new TimeSpan(0L),
					DistanceToNext = distanceToNext,
					ItemType = itemType,
					LoadChange = loadChange,
					JobPart = jobPart,
					CurrentLoad = ToLoadDictionary(routeStop.Load),
					Index = index
				};
				index++;
				routeStop = routeStop.Next;
			}
			while (routeStop != null);
			// Linking runs after every item exists, because each item needs its neighbour objects.
			for (int i = 0; i < items.Length - 1; i++)
			{
				items[i].Next = items[i + 1];
			}
			for (int j = 1; j < items.Length; j++)
			{
				items[j].Previous = items[j - 1];
			}
			return items;
		}

        /// <summary>
        /// An empty problem name makes SolutionSaver write a single space as the instance name.
        /// </summary>
        public void Save(string solutionFileName)
        {
            SolutionSaver.SaveSolution(this, solutionFileName, "");
        }

        public void Save(string solutionFileName, string problemFileName)
        {
            SolutionSaver.SaveSolution(this, solutionFileName, problemFileName);
        }

        public byte[] SaveAsByteArray()
        {
            // Unlike the file path, the byte path writes an empty instance name as it is.
            return SaveAsByteArray("");
        }

        public byte[] SaveAsByteArray(string problemFileName)
        {
            return SolutionSaver.SaveSolution(this, problemFileName);
        }

        public static Solution Load(string problemFile, string solutionfile)
        {
            if (problemFile == null)
            {
                throw new ArgumentNullException("problemFile");
            }
            if (solutionfile == null)
            {
                throw new ArgumentNullException("solutionfile");
            }
            Problem problem = Problem.Load(problemFile);
            return Load(problem, solutionfile);
        }

        /// <summary>
        /// Reads the text format written by SolutionSaver. Lines up to one starting with "Solution"
        /// are ignored, and each later line with at least two fields rebuilds a route. Resources
        /// absent from the file keep the empty routes the constructor built.
        /// </summary>
        public static Solution Load(Problem problem, string solutionfile)
        {
            if (problem == null)
            {
                throw new ArgumentNullException("problem");
            }
            if (solutionfile == null)
            {
                throw new ArgumentNullException("solutionfile");
            }
            Solution solution = new Solution(problem);
            using (StreamReader streamReader = new StreamReader(solutionfile))
            {
                bool inRoutes = false;
                char[] separator = new char[2] { ' ', '\t' };
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (inRoutes)
                    {
                        string[] fields = line.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        List<string> jobPartIDs = new List<string>();
                        if (fields.Length >= 2)
                        {
                            // Fields are split on spaces and tabs: "Route R1 : J1 J2" gives R1 at
                            // index 1, the colon at 2 and job part IDs from index 3.
                            for (int i = 3; i < fields.Length; i++)
                            {
                                jobPartIDs.Add(fields[i]);
                            }
                            solution.CreateNewRoute(fields[1], jobPartIDs);
                        }
                        continue;
                    }
                    if (line.StartsWith("Solution", StringComparison.Ordinal))
                    {
                        inRoutes = true;
                    }
                }
            }
            solution.SetObjectiveFunction();
            return solution;
        }

        public bool IsJobAssigned(Job job)
		{
			if (job == null)
			{
				throw new ArgumentNullException("job");
			}
			return IsJobAssigned(job.Index);
		}

		public int GetRouteLength(Resource resource)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			return route.StopCount + 2;
		}

		/// <summary>
		/// For a feasible candidate, the change is its Cost minus the current total objective; e.g.
		/// a cost of 1250 against a total of 1200 gives +50. An infeasible candidate gives a change
		/// of 0. A job the route cannot take gets an InsertionCandidate built with 0 and a change
		/// of 0.
		/// </summary>
		public JobInsertion FindBestInsertion(Resource resource, Job job)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			if (job == null)
			{
				throw new ArgumentNullException("job");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			if (!route.CanBeAssigned(job))
			{
				return new JobInsertion(new InsertionCandidate(0), 0.0, job);
			}
			InsertionCandidate routeInsertion = route.BuildRouteCandidate(job);
			double change = routeInsertion.IsFeasible ? routeInsertion.Cost - TotalObjectiveFunctionValue : 0.0;
			return new JobInsertion(routeInsertion, change, job);
		}

		/// <summary>
		/// Places each part at the route's tail: after the end node for AfterEndNoLocation parts,
		/// otherwise just before the end node. It returns false at the first part TryInsertAfter
		/// rejects, and this method does not remove parts inserted before it.
		/// </summary>
		public bool AddJobToRoute(Resource resource, Job job)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			if (job == null)
			{
				throw new ArgumentNullException("job");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			for (int i = 0; i < job.Parts.Length; i++)
			{
				JobPart jobPart = job.Parts[i];
				RouteNode after = (jobPart.Position == JobPart.RoutePosition.AfterEndNoLocation) ? route.EndNode : route.EndNode.Previous;
				if (!route.TryInsertAfter(after, jobPart, false, null, false))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts the part after the node GetNodeByIndex returns for position; a position with no
		/// node throws.
		/// </summary>
		public bool InsertJobPart(Resource resource, JobPart jobPart, int position)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			if (jobPart == null)
			{
				throw new ArgumentNullException("jobPart");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			RouteNode routeStop = route.GetNodeByIndex(position);
			if (routeStop == null)
			{
				throw new ArgumentException("Cannot find position in resource's route", "position");
			}
			return route.TryInsertAfter(routeStop, jobPart, false, null, false);
		}

		/// <summary>
		/// The head and end nodes cannot be removed; they raise exceptions here before Unassign
		/// repeats the same checks.
		/// </summary>
		public bool UnassignJobPart(Resource resource, JobPart jobPart)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			if (jobPart == null)
			{
				throw new ArgumentNullException("jobPart");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			RouteNode routeStop = route.FindNode(jobPart);
			if (routeStop == null)
			{
				throw new ArgumentException("Cannot find JobPart", "jobPart");
			}
			if (routeStop == route.HeadNode)
			{
				throw new ArgumentException("Cannot un-assign resource's starting location", "jobPart");
			}
			if (routeStop == route.EndNode)
			{
				throw new ArgumentException("Cannot un-assign resource's end location", "jobPart");
			}
			return Unassign(route, routeStop);
		}

		/// <summary>
		/// Works like the JobPart overload, but finds the stop by its index in the route.
		/// </summary>
		public bool UnassignJobPart(Resource resource, int position)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = GetRouteByResource(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			RouteNode routeStop = route.GetNodeByIndex(position);
			if (routeStop == null)
			{
				throw new ArgumentException("Cannot find JobPart", "position");
			}
			if (routeStop == route.HeadNode)
			{
				throw new ArgumentException("Cannot un-assign resource's starting location", "position");
			}
			if (routeStop == route.EndNode)
			{
				throw new ArgumentException("Cannot un-assign resource's end location", "position");
			}
			return Unassign(route, routeStop);
		}

		/// <summary>
		/// Makes a new Solution over the same Problem with new nodes for every route. The
		/// constructor's fresh routes are replaced, so BuildRouteReferences runs again to point the
		/// resource map at the copies.
		/// </summary>
		public Solution Clone()
		{
			Solution solution = new Solution(Problem)
			{
				routes = new RouteBuilder[routes.Length]
			};
			for (int i = 0; i < routes.Length; i++)
			{
				RouteBuilder route = routes[i];
				RouteNode routeStop = route.HeadNode.Next;
				RouteBuilder copy = new RouteBuilder(solution, route.VehicleResource, i);
				RouteNode before = copy.HeadNode;
				RouteNode copyStop;
				// The original is walked until null, so nodes after the end node are copied too.
				// The original end node maps to the copy's own end node, and every other node
				// becomes a new RouteNode for the same JobPart, linked after the previous copy.
				do
				{
					if (routeStop == route.EndNode)
					{
						copyStop = copy.EndNode;
					}
					else
					{
						copyStop = new RouteNode(routeStop.JobPart);
					}
					before.Next = copyStop;
					copyStop.Previous = before;
					if (copyStop != copy.EndNode)
					{
						// Only job stops are registered with the copy through AddPartToRoute; the
						// end node is just relinked.
						copy.AddPartToRoute(copyStop.JobPart);
					}
					routeStop = routeStop.Next;
					before = copyStop;
				}
				while (routeStop != null);
				// The copy's anchor is the last node copied.
				copy.AnchorNode = copyStop;
				solution.routes[i] = copy;
			}
			solution.BuildRouteReferences();
			solution.SetObjectiveFunction();
			return solution;
		}

		public void UnassignAll()
		{
			for (int i = 0; i < routes.Length; i++)
			{
				routes[i].ResetRoute();
			}
			SetObjectiveFunction();
		}

		/// <summary>
		/// Each route's totals are recalculated before its Cost is summed; UnassignedPenalty is not
		/// changed here.
		/// </summary>
		internal void SetObjectiveFunction()
		{
			double cost = 0.0;
			foreach (RouteBuilder route in routes)
			{
				route.RecalculateTotals();
				cost += route.Cost;
			}
			RoutesCost = cost;
		}

		internal bool IsJobAssigned(int jIdx)
		{
			return jobStatus[jIdx] >= 0;
		}

		/// <summary>
		/// Looks up by Resource.ID, so a different Resource object with the same ID finds the same
		/// route; an unknown ID gives null.
		/// </summary>
		internal RouteBuilder GetRouteByResource(Resource res)
		{
			resRoutes.TryGetValue(res.ID, out var value);
			return value;
		}

		internal RouteBuilder GetRouteByJob(Job job)
		{
			return GetRouteByJob(job.Index);
		}

		/// <summary>
		/// The job must be assigned; a status of -1 would index routes out of range.
		/// </summary>
		internal RouteBuilder GetRouteByJob(int jIdx)
		{
			return routes[jobStatus[jIdx]];
		}

		internal void BuildRouteReferences()
		{
			// Dictionary.Add throws if two resources share an ID.
			resRoutes = new Dictionary<string, RouteBuilder>(Problem.Resources.Length);
			for (int i = 0; i < routes.Length; i++)
			{
				RouteBuilder route = routes[i];
				resRoutes.Add(route.VehicleResource.ID, route);
			}
		}

		/// <summary>
		/// Current routes are reset first, and new routes are then built for the resources of s.
		/// Stops between head and end are appended in order, and nodes after the end are passed to
		/// PrependNode. The resource map and RoutesCost are then rebuilt.
		/// </summary>
		internal void CopyStructure(Solution s)
		{
			UnassignAll();
			routes = new RouteBuilder[s.routes.Length];
			for (int i = 0; i < s.routes.Length; i++)
			{
				RouteBuilder route = s.routes[i];
				RouteBuilder copy = new RouteBuilder(this, route.VehicleResource, i);
				routes[i] = copy;
				for (RouteNode node = route.HeadNode.Next; node != route.EndNode; node = node.Next)
				{
					copy.AppendNode(node.JobPart);
				}
				for (RouteNode node = route.EndNode.Next; node != null; node = node.Next)
				{
					copy.PrependNode(node.JobPart);
				}
			}
			BuildRouteReferences();
			SetObjectiveFunction();
		}

		/// <summary>
		/// Returns false instead of throwing for a null, head or end stop.
		/// </summary>
		private bool Unassign(RouteBuilder r, RouteNode rStop)
		{
			if (rStop == null || rStop == r.HeadNode || rStop == r.EndNode)
			{
				return false;
			}
			r.RemoveNode(rStop);
			return true;
		}

		/// <summary>
		/// Keys each load dimension by the ID Problem.GetLoadId gives for its index.
		/// </summary>
		private Dictionary<string, double> ToLoadDictionary(LoadVector lt)
		{
			Dictionary<string, double> loads = new Dictionary<string, double>(lt.Values.Length);
			for (int i = 0; i < lt.Values.Length; i++)
			{
				loads.Add(Problem.GetLoadId(i), lt.Values[i]);
			}
			return loads;
		}
	}
}
