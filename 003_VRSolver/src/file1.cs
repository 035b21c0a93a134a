using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gating;

namespace VRSolver
{
	public class Solution
	{
		private RouteBuilder[] routes;

		private double routesCost;

		private int[] jobStatus;

		private int unassignedJobCount;

		private double unassignedPenalty;

		private Dictionary<string, RouteBuilder> resRoutes;

		internal RouteBuilder[] _routes => routes;

		internal double _unassignedPenalty
		{
			get
			{
				return unassignedPenalty;
			}
			set
			{
				unassignedPenalty = value;
			}
		}

		internal int[] _jobStatus => jobStatus;

		internal int _unassignedJobCount
		{
			get
			{
				return unassignedJobCount;
			}
			set
			{
				unassignedJobCount = value;
			}
		}

		internal double _objectiveValue
		{
			get
			{
				return routesCost;
			}
			set
			{
				routesCost = value;
			}
		}

		public Solution(Problem problem)
		{
			problem.CheckArrayLengths();
			Problem = problem;
			unassignedJobCount = problem.Jobs.Length;
			foreach (Job job in problem.Jobs)
			{
				unassignedPenalty += job.UnassignedWeight;
			}
			routes = new RouteBuilder[problem.Resources.Length];
			int num = 0;
			Resource[] resources = problem.Resources;
			foreach (Resource res in resources)
			{
				routes[num] = new RouteBuilder(this, res, num);
				num++;
			}
			BuildRouteReferences();
			jobStatus = new int[problem.Jobs.Length];
			for (int num2 = 0; num2 < jobStatus.Length; num2++)
			{
				jobStatus[num2] = -1;
			}
			SetObjectiveFunction();
		}

        public Problem Problem { get; private set; }

        internal double TotalObjectiveFunctionValue => routesCost + unassignedPenalty;

        public int JobsNotAssignedCount => unassignedJobCount;

        public int ResourcesUsedCount
		{
			get
			{
				int num = 0;
				for (int i = 0; i < routes.Length; i++)
				{
					if (!routes[i].HasOnlyBreaks())
					{
						num++;
					}
				}
				return num;
			}
		}

		public double TotalDistance
		{
			get
			{
				double num = 0.0;
				for (int i = 0; i < routes.Length; i++)
				{
					num += routes[i].TotalDistance;
				}
				return num;
			}
		}

		public TimeSpan TotalDrivingTime
		{
			get
			{
				long num = 0L;
				for (int i = 0; i < routes.Length; i++)
				{
					num += routes[i].DrivingTicks;
				}
				return new TimeSpan(num);
			}
		}

		public TimeSpan TotalWorkTime
		{
			get
			{
				long num = 0L;
				for (int i = 0; i < routes.Length; i++)
				{
					num += routes[i].WorkTimeTicks;
				}
				return new TimeSpan(num);
			}
		}

		public double ObjectiveFunctionValue => TotalObjectiveFunctionValue;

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
			RouteBuilder route = _GetRouteByRes(resourceInternal);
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
			SetObjectiveFunction();
		}

		public SolutionMetrics GetSolutionMetrics()
		{
			SetObjectiveFunction();
			var result = new SolutionMetrics();
			Dictionary<JobPart, int> dictionary = new Dictionary<JobPart, int>();
			foreach (Job job2 in Problem.Jobs)
			{
				foreach (JobPart key in job2.Parts)
				{
					dictionary.Add(key, -1);
				}
			}
			foreach (RouteBuilder route in routes)
			{
				RouteNode routeStop = route.HeadNode.Previous;
				do
				{
					if (routeStop != route.EndNode)
					{
						if (!dictionary.ContainsKey(routeStop.JobPart))
						{
							ConsoleLog.WriteWarning("Warning: JobPart ID not defined in any Jobs");
						}
						else
						{
							dictionary[routeStop.JobPart] = route.SolutionIndex;
						}
					}
					routeStop = routeStop.Previous;
				}
				while (routeStop != null);
			}
			foreach (KeyValuePair<JobPart, int> item in dictionary)
			{
				if (item.Value < 0)
				{
					SolutionMetrics solutionMetrics = result;
					int num = solutionMetrics.UnassignedJobPartsCount;
					solutionMetrics.UnassignedJobPartsCount = num + 1;
				}
			}
			foreach (Job job in Problem.Jobs)
			{
				if (!IsJobAssigned(job.Index))
				{
					continue;
				}
				RouteBuilder route2 = _GetRouteByJob(job.Index);
				for (int i = 0; i < job.Parts.Length; i++)
				{
					if (route2.FindNode(job.Parts[i]) == null)
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.PairingConstraintViolationsCount;
						solutionMetrics.PairingConstraintViolationsCount = num + 1;
					}
				}
			}
			long num2 = 0L;
			long num3 = 0L;
			long num4 = 0L;
			long num5 = 0L;
			long num6 = 0L;
			RouteBuilder[] array = routes;
			foreach (RouteBuilder item2 in array)
			{
				RouteMetrics routeMetrics = item2.ComputeMetrics();
				if (!item2.HasOnlyBreaks())
				{
					SolutionMetrics solutionMetrics = result;
					int num = solutionMetrics.ResourceCount;
					solutionMetrics.ResourceCount = num + 1;
					result.TotalDistance += routeMetrics.TotalDistance;
					num3 += routeMetrics.IdleTimeTotal.Ticks;
					num4 += routeMetrics.LateTimeTotal.Ticks;
					num5 += routeMetrics.WorkTimeTotal.Ticks;
					num2 += routeMetrics.DrivingTimeTotal.Ticks;
					num6 += routeMetrics.JobTimeTotal.Ticks;
				}
				for (int j = 0; j < routeMetrics.Violations.Length; j++)
				{
					switch (routeMetrics.Violations[j].ViolationType)
					{
					case ViolationType.Window:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.WindowViolationCount;
						solutionMetrics.WindowViolationCount = num + 1;
						break;
					}
					case ViolationType.LoadCapacity:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.LoadCapacityViolationCount;
						solutionMetrics.LoadCapacityViolationCount = num + 1;
						break;
					}
					case ViolationType.JobPartRoutePosition:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.RoutePositionViolationCount;
						solutionMetrics.RoutePositionViolationCount = num + 1;
						break;
					}
					case ViolationType.JobPartOrdering:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.JobPartOrderingViolationCount;
						solutionMetrics.JobPartOrderingViolationCount = num + 1;
						break;
					}
					case ViolationType.FixedAssignment:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.FixedAssignmentViolationCount;
						solutionMetrics.FixedAssignmentViolationCount = num + 1;
						break;
					}
					case ViolationType.NonAssignment:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.NonAssignmentViolationCount;
						solutionMetrics.NonAssignmentViolationCount = num + 1;
						break;
					}
					case ViolationType.MaxWorkTime:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.MaxWorkTimeViolationsCount;
						solutionMetrics.MaxWorkTimeViolationsCount = num + 1;
						break;
					}
					case ViolationType.MaxDrivingTime:
					{
						SolutionMetrics solutionMetrics = result;
						int num = solutionMetrics.MaxDrivingTimeViolationsCount;
						solutionMetrics.MaxDrivingTimeViolationsCount = num + 1;
						break;
					}
					}
				}
			}
			result.UnassignedJobsCount = unassignedJobCount;
			result.IdleTimeTotal = new TimeSpan(num3);
			result.LateTimeTotal = new TimeSpan(num4);
			result.WorkTimeTotal = new TimeSpan(num5);
			result.DrivingTimeTotal = new TimeSpan(num2);
			result.JobTimeTotal = new TimeSpan(num6);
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

		public RouteMetrics GetRouteMetrics(Resource resource)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = _GetRouteByRes(resource);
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

		public RouteItem[] GetDetailedRoute(Resource resource)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = _GetRouteByRes(resource);
			if (route == null)
			{
				return new RouteItem[0];
			}
			RouteItem[] array = new RouteItem[route.StopCount + 2];
			RouteNode routeStop = route.HeadNode;
			int num = 0;
			do
			{
				JobPart jobPart = routeStop.JobPart;
				string iD;
				string externalID;
				Dictionary<string, double> loadChange = new Dictionary<string, double>();
				TimeSpan serviceTime = new TimeSpan(0L);
				TimeSpan idleTime = new TimeSpan(0L);
				TimeSpan lateTime = new TimeSpan(0L);
				DateTime arrivalTime = new DateTime(0L);
				DateTime departureTime;
				TimeSpan travelTimeToNext;
				double distanceToNext;
				RouteItemType itemType;
				if (routeStop == route.HeadNode)
				{
					itemType = RouteItemType.Start;
					iD = "";
					externalID = "";
					departureTime = new DateTime(routeStop.FinishTicks);
					TravelTime timeDistance = route.ParentSolution.Problem.GetTimeDistance(route.VehicleResource, routeStop.Location, routeStop.Previous.Location);
					travelTimeToNext = new TimeSpan(timeDistance.Time);
					distanceToNext = timeDistance.Distance;
				}
				else if (routeStop == route.EndNode)
				{
					itemType = RouteItemType.End;
					iD = "";
					externalID = "";
					arrivalTime = new DateTime(routeStop.ArrivalTicks);
					departureTime = new DateTime(routeStop.FinishTicks);
					travelTimeToNext = TravelTime.Zero.TimeSpan;
					distanceToNext = TravelTime.Zero.Distance;
				}
				else
				{
					itemType = RouteItemType.Job;
					iD = jobPart.ID;
					externalID = jobPart.ExternalID;
					loadChange = jobPart.LoadChange;
					serviceTime = new TimeSpan(routeStop.JobPart.GetJobTime(route.VehicleResource));
					idleTime = new TimeSpan(Math.Max(0L, jobPart.WindowStartTicks - routeStop.ArrivalTicks));
					lateTime = new TimeSpan(jobPart.SoftWindowIsUsed ? Math.Max(0L, routeStop.ArrivalTicks - jobPart.SoftWindowEndTicks) : 0);
					arrivalTime = new DateTime(routeStop.ArrivalTicks);
					departureTime = new DateTime(routeStop.FinishTicks);
					TravelTime timeDistance2 = ((routeStop == route.AnchorNode) ? TravelTime.Zero : route.ParentSolution.Problem.GetTimeDistance(route.VehicleResource, RouteBuilder.FindBackwardLocation(routeStop), routeStop.Previous.Location));
					travelTimeToNext = new TimeSpan(timeDistance2.Time);
					distanceToNext = timeDistance2.Distance;
				}
				array[num] = new RouteItem
				{
					ID = iD,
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
					CurrentLoad = _d2load(routeStop.Load),
					Index = num
				};
				num++;
				routeStop = routeStop.Previous;
			}
			while (routeStop != null);
			for (int i = 0; i < array.Length - 1; i++)
			{
				array[i].Next = array[i + 1];
			}
			for (int j = 1; j < array.Length; j++)
			{
				array[j].Previous = array[j - 1];
			}
			return array;
		}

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
                bool flag = false;
                char[] separator = new char[2] { ' ', '\t' };
                string text;
                while ((text = streamReader.ReadLine()) != null)
                {
                    if (flag)
                    {
                        string[] array = text.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        List<string> list = new List<string>();
                        if (array.Length >= 2)
                        {
                            string s = array[1];
                            for (int i = 3; i < array.Length; i++)
                            {
                                list.Add(array[i]);
                            }
                            solution.CreateNewRoute(s.ToString(), list);
                        }
                        continue;
                    }
                    if (text.StartsWith("Solution", StringComparison.Ordinal))
                    {
                        flag = true;
                    }
                }
                streamReader.Close();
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
			RouteBuilder route = _GetRouteByRes(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			return route.StopCount + 2;
		}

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
			RouteBuilder route = _GetRouteByRes(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			if (!route.CanBeAssigned(job))
			{
				return new JobInsertion(new InsertionCandidate(0), 0.0, job);
			}
			InsertionCandidate routeInsertion = route.BuildRouteCandidate(job);
			double num = (routeInsertion.IsFeasible ? (routeInsertion.Cost - TotalObjectiveFunctionValue) : 0.0);
			return new JobInsertion(routeInsertion, num, job);
		}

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
			RouteBuilder route = _GetRouteByRes(resource);
			if (route == null)
			{
				throw new ArgumentException("Cannot find resource", "resource");
			}
			for (int i = 0; i < job.Parts.Length; i++)
			{
				JobPart jobPart = job.Parts[i];
				RouteNode rstop = ((jobPart.Position == JobPart.RoutePosition.AfterEndNoLocation) ? route.EndNode : route.EndNode.Next);
				if (!route.TryInsertAfter(rstop, jobPart, false, null, false))
				{
					return false;
				}
			}
			return true;
		}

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
			RouteBuilder route = _GetRouteByRes(resource);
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
			RouteBuilder route = _GetRouteByRes(resource);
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

		public bool UnassignJobPart(Resource resource, int position)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource");
			}
			RouteBuilder route = _GetRouteByRes(resource);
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

		public Solution Clone()
		{
			Solution solution = new Solution(Problem)
			{
				routes = new RouteBuilder[routes.Length]
			};
			for (int i = 0; i < routes.Length; i++)
			{
				RouteBuilder route = routes[i];
				RouteNode routeStop = route.HeadNode.Previous;
				RouteBuilder route2 = new RouteBuilder(solution, route.VehicleResource, i);
				RouteNode next = route2.HeadNode;
				RouteNode routeStop2;
				while (true)
				{
					if (routeStop == route.EndNode)
					{
						routeStop2 = route2.EndNode;
					}
					else
					{
						routeStop2 = new RouteNode(routeStop.JobPart);
					}
					next.Previous = routeStop2;
					routeStop2.Next = next;
					if (routeStop2 != route2.EndNode)
					{
						route2.AddPartToRoute(routeStop2.JobPart);
					}
					routeStop = routeStop.Previous;
					next = routeStop2;
					if (routeStop == null)
					{
						break;
					}
				}
				route2.AnchorNode = routeStop2;
				solution.routes[i] = route2;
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

		internal void SetObjectiveFunction()
		{
			double num = 0.0;
			RouteBuilder[] array = routes;
			foreach (RouteBuilder route in array)
			{
				route.RecalculateTotals();
				num += route.Cost;
			}
			routesCost = num;
		}

		internal bool IsJobAssigned(int jIdx)
		{
			return jobStatus[jIdx] >= 0;
		}

		internal RouteBuilder _GetRouteByRes(Resource res)
		{
			resRoutes.TryGetValue(res.ID, out var value);
			return value;
		}

		internal RouteBuilder _GetRouteByJob(Job job)
		{
			return _GetRouteByJob(job.Index);
		}

		internal RouteBuilder _GetRouteByJob(int jIdx)
		{
			return routes[jobStatus[jIdx]];
		}

		internal void BuildRouteReferences()
		{
			resRoutes = new Dictionary<string, RouteBuilder>(Problem.Resources.Length);
			for (int i = 0; i < routes.Length; i++)
			{
				RouteBuilder route = routes[i];
				resRoutes.Add(route.VehicleResource.ID, route);
			}
		}

		internal void _copyStructure(Solution s)
		{
			UnassignAll();
			routes = new RouteBuilder[s.routes.Length];
			for (int i = 0; i < s.routes.Length; i++)
			{
				RouteBuilder route = s.routes[i];
				RouteBuilder route2 = (routes[i] = new RouteBuilder(this, route.VehicleResource, i));
				for (RouteNode next = route.HeadNode.Previous; next != route.EndNode; next = next.Previous)
				{
					route2.AppendNode(next.JobPart);
				}
				for (RouteNode next2 = route.EndNode.Previous; next2 != null; next2 = next2.Previous)
				{
					route2.PrependNode(next2.JobPart);
				}
			}
			BuildRouteReferences();
			SetObjectiveFunction();
		}

		private bool Unassign(RouteBuilder r, RouteNode rStop)
		{
			if (rStop == null || rStop == r.HeadNode || rStop == r.EndNode)
			{
				return false;
			}
			r.RemoveNode(rStop);
			return true;
		}

		private Dictionary<string, double> _d2load(LoadVector lt)
		{
			Dictionary<string, double> dictionary = new Dictionary<string, double>(lt.Values.Length);
			for (int i = 0; i < lt.Values.Length; i++)
			{
				dictionary.Add(Problem.GetLoadId(i), lt.Values[i]);
			}
			return dictionary;
		}
	}
}
