using System;
using System.Collections.Generic;
using System.IO;
using VRSolver;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace VRSolver {
	/// <summary>
	/// Defines a problem to feed the VRP solver with.
	/// Use <see cref="AddJob(Job)"/> and <see cref="AddResource(Resource)"/> to build up the problem.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
	[DisplayName("Problem Data")]
	[Description("The data required to present a problem for solving with VRSolver")]
	public class Problem {
		/// <summary>
		/// Array of Jobs in the VRSolver.
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		[System.Text.Json.Serialization.JsonInclude]
		public Job[] Jobs = new Job[0];

		/// <summary>
		/// Array of Resources in the VRSolver.
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		[System.Text.Json.Serialization.JsonInclude]
		public Resource[] Resources = new Resource[0];

		/// <summary>
		/// Travel Time matrices with travel times in meters and seconds between two Locations.
		/// </summary>
		[System.Text.Json.Serialization.JsonRequired]
		[System.Text.Json.Serialization.JsonInclude]
		internal TravelTime[,,] TravelTimes = null!;

		/// <summary>
		/// Weighting the effective travel distance and time that count in the solution. Normally you just use one field as the objective, but you can also weight the objective e.g. DistanceWeight * travelDistance + TimeWeight * travelTime
		/// </summary>
		public double TotalDistanceWeight { get; set; } = 1;

		/// <summary>
		/// The fine in "total score" that lateness costs
		/// </summary>
		public double TotalLatenessWeight { get; set; }

		/// <summary>
		/// The weight of the total work time in the objective
		/// </summary>
		public double TotalWorkTimeWeight { get; set; }

		/// <summary>
		/// Set to true if the Resources should leave their start location as late as possible
		/// </summary>
		public bool LeaveStartLocationAsLateAsPossible { get; set; } = true;

		/// <summary>
		/// Set <see cref="TimeSpan"/>.Ticks to -1 if there should be no work time limit for any work day. Work end times that are not inside a schedule
		/// also ignore this setting because the value will be 0 then.
		/// </summary>
		public TimeSpan MaxWorkTime { get; set; } = new TimeSpan(-1);

		/// <summary>
		/// Set <see cref="TimeSpan"/>.Ticks to -1 if there should be no driving time limit for any day.
		/// </summary>
		public TimeSpan MaxDrivingTime { get; set; } = new TimeSpan(-1);

		/// <summary>
		/// Adds a Resource to the problem, allowing some Jobs to be assigned to them, doing the actual problem solving.
		/// </summary>
		/// <param name="resource">
		/// The resource to add, could also be a Rig, if it has a <see cref="Resource.EndLocation"/> which is different from the <see cref="Resource.StartLocation"/>
		/// </param>
		public void AddResource(Resource resource) {
			if(resource == null) { throw new ArgumentNullException(nameof(resource)); }
			if(resource.ID == null) { throw new ArgumentException("Resource ID is null", nameof(resource)); }
			if(ResourcesDictionary.ContainsKey(resource.ID)) { throw new ArgumentException("Resource ID already added", nameof(resource)); }
			ResourcesDictionary.Add(resource.ID, resource);
			resource.Index = Resources.Length;
			Array.Resize(ref Resources, Resources.Length + 1);
			Resources[Resources.Length - 1] = resource;
			arrayLengthsChecked = false;
			for(int i = 0; i < FixedAssigns.Count; i++) {
				var ra = FixedAssigns[i];
				if(!resource.ID.Equals(ra.ResourceID, StringComparison.Ordinal)) {
					SetNotAssign(GetJob(ra.JobID), resource);
				}
			}
		}

		/// <summary>
		/// Adds a Job to the problem
		/// </summary>
		/// <param name="job">Each job has one or more work units, which are called JobParts</param>
		public void AddJob(Job job) {
			if(job == null) { throw new ArgumentNullException(nameof(job)); }
			if(string.IsNullOrEmpty(job.ID)) { throw new ArgumentException("Job's ID is not defined", nameof(job)); }
			if(JobsDictionary.ContainsKey(job.ID)) { throw new ArgumentException("Job with same ID already added", nameof(job)); }
			if(job.Parts == null || job.Parts.Length == 0) { throw new ArgumentException("Job has no job parts", nameof(job)); }
			for(int i = 0; i < job.Parts.Length; i++) {
				var jp = job.Parts[i];
				if(string.IsNullOrEmpty(jp.ID)) { throw new ArgumentException("ID for JobPart is not defined", nameof(job)); }
				if(JobPartsDictionary.ContainsKey(jp.ID)) { throw new ArgumentException("JobPart with same ID already exists", nameof(job)); }
				if(jp.Loc == null) { jp.Loc = new Location(-1); }
				if(!jp.HasNoLocation && jp.Loc.Index < 0) { throw new ArgumentException("Location for a JobPart not defined. JobParts must have a location unless they are SpecialType.BreakWindow or RoutePosition.AfterEndNoLocation ", nameof(job)); }
				if(i >= 1 && (int)jp.Position < (int)job.Parts[i - 1].Position) { throw new ArgumentException("JobPart position constraints do not match the Job's JobParts ordering", nameof(job)); }
				JobPartsDictionary.Add(jp.ID, jp);
			}
			for(int i = 0; i < job.Parts.Length; i++) {
				var jp = job.Parts[i];
				jp.Job = job;
				jp.PartIndex = i;
			}
			job.Index = Jobs.Length;
			Array.Resize(ref Jobs, Jobs.Length + 1);
			Jobs[Jobs.Length - 1] = job;
			JobsDictionary.Add(job.ID, job);
			arrayLengthsChecked = false;
		}

		/// <summary>
		/// An array of time distance matrixes that defines travel times and distances between locations
		/// </summary>
		/// <param name="matrix">
		/// tm[l,i,j] is time matrix for l = Resource.TimeMatrixIndex :
		/// tm[l,i,j] is the time in seconds between tm[i] and tm[j]
		/// tm[l,i+n,j] is the absolute weighted metric of time and distance in integral units
		/// between tm[i] and tm[j] where n is tm[].Length/2 
		/// </param>
		public void SetTravelTimes(TravelTime[,,] matrix) {
			if(matrix == null) { throw new ArgumentNullException(nameof(matrix)); }
			TravelTimes = matrix;
		}

		/// <summary>
		/// Ensure that Job is assigned to Resource, even if the metric evaluates it to be infeasible. The Job can be assigned to other Resources.
		/// </summary>
		/// <param name="jobID">The ID For the Job to be assigned. There is a function that can give you Job objects from the ID: GetJob(ID)</param>
		/// <param name="resourceID">
		/// The ID for the Resource that Job should be assigned to, even when the metric evaluates it to be infeasible.
		/// There is a function that can give you Resource objects from the ID: GetResource(ID), or they can be added with AddResource()
		/// </param>
		public void SetFixAssign(string jobID, string resourceID) {
			if(jobID == null) { throw new ArgumentNullException(nameof(jobID)); }
			if(resourceID == null) { throw new ArgumentNullException(nameof(resourceID)); }
			JobsDictionary.TryGetValue(jobID, out var job);
			if(job == null) { throw new ArgumentException("Cannot find Job with matching ID", nameof(jobID)); }
			ResourcesDictionary.TryGetValue(resourceID, out var resource);
			if(resource == null) { throw new ArgumentException("Cannot find Resource with ResourceID", nameof(resourceID)); }
			SetFixAssign(job, resource);
		}

		/// <summary>
		/// Ensure that Job is assigned to Resource, even if the metric evaluates it to be infeasible. The Job can be assigned to other Resources.
		/// </summary>
		/// <param name="job">The to be assigned</param>
		/// <param name="resource">The Resource that Job should be assigned to, even when the metric evaluates it to be infeasible.</param>
		public void SetFixAssign(Job job, Resource resource) {
			if(job == null) { throw new ArgumentNullException(nameof(job)); }
			if(resource == null) { throw new ArgumentNullException(nameof(resource)); }
			if(!resource.FixedAssignments.Contains(job)) {
				resource.AddFixedAssignment(job);
				FixedAssigns.Add(new ResourceJob() { ResourceID = resource.ID, JobID = job.ID });
				for(int i = 0; i < Resources.Length; i++) {
					var other = Resources[i];
					if(!other.ID.Equals(resource.ID, StringComparison.Ordinal)) {
						SetNotAssign(job, other);
					}
				}
			}
		}

		/// <summary>
		/// Defines that a job should not be assigned to a specific Resource
		/// </summary>
		/// <param name="jobID">The ID of the job that should be exempted from the resource</param>
		/// <param name="resourceID">The ID of the Resource the job should not be assigned to</param>
		public void SetNotAssign(string jobID, string resourceID) {
			if(jobID == null) { throw new ArgumentNullException(nameof(jobID)); }
			if(resourceID == null) { throw new ArgumentNullException(nameof(resourceID)); }
			JobsDictionary.TryGetValue(jobID, out var job);
			if(job == null) { throw new ArgumentException("Cannot find Job with matching ID", nameof(jobID)); }
			ResourcesDictionary.TryGetValue(resourceID, out var resource);
			if(resource == null) { throw new ArgumentException("Cannot find Resource with ResourceID", nameof(resourceID)); }
			SetNotAssign(job, resource);
		}

		/// <summary>
		/// Defines that a job should not be assigned to a specific Resource
		/// </summary>
		/// <param name="job">The job that should be exempted from the resource</param>
		/// <param name="resource">The Resource the job should not be assigned to</param>
		public void SetNotAssign(Job job, Resource resource) {
			if(job == null) { throw new ArgumentNullException(nameof(job)); }
			if(resource == null) { throw new ArgumentNullException(nameof(resource)); }
			if(!resource.NotAssignments.Contains(job)) {
				resource.AddNotAssignment(job);
				NotAssigns.Add(new ResourceJob() { ResourceID = resource.ID, JobID = job.ID });
			}
		}

		/// <summary>
		/// Allows a job to be handled by a resource, if it was not allowed to it before. This undoes calls to <see cref="SetNotAssign(Job, Resource)"/> or <see cref="SetNotAssign(string, string)"/>
		/// </summary>
		/// <param name="job">The job</param>
		/// <param name="resource">The resource to allow the job to be handled by</param>
		public void SetAllowAssign(Job job, Resource resource) {
			if(job == null) { throw new ArgumentNullException(nameof(job)); }
			if(resource == null) { throw new ArgumentNullException(nameof(resource)); }
			if(resource.NotAssignments.Contains(job)) {
				resource.NotAssignments.Remove(job);
				NotAssigns.RemoveAll(obj => obj.JobID.Equals(job.ID, StringComparison.Ordinal) && obj.ResourceID.Equals(resource.ID, StringComparison.Ordinal));
			}
		}

		/// <summary>
		/// Allows a job to be handled by a resource, if it was not allowed to it before. This undoes calls to <see cref="SetNotAssign(Job, Resource)"/> or <see cref="SetNotAssign(string, string)"/>
		/// </summary>
		/// <param name="jobID">The job's ID</param>
		/// <param name="resourceID">The resource's ID</param>
		public void SetAllowAssign(string jobID, string resourceID) {
			if(jobID == null) { throw new ArgumentNullException(nameof(jobID)); }
			if(resourceID == null) { throw new ArgumentNullException(nameof(resourceID)); }
			JobsDictionary.TryGetValue(jobID, out var job);
			if(job == null) { throw new ArgumentException("Cannot find Job with matching ID", nameof(jobID)); }
			ResourcesDictionary.TryGetValue(resourceID, out var resource);
			if(resource == null) { throw new ArgumentException("Cannot find Resource with ResourceID", nameof(resourceID)); }
			SetAllowAssign(job, resource);
		}

		/// <summary>
		/// Saves the entire Problem as a file
		/// </summary>
		/// <param name="fileName">The filename to save the problem to</param>
		public void Save(string fileName) {
			Save(fileName, true);
		}

		/// <summary>
		/// Saves the entire Problem as a file
		/// </summary>
		/// <param name="fileName">The filename to save the problem to</param>
		/// <param name="indented">Whether the resulting file should be human readable.</param>
		public void Save(string fileName, bool indented) {
			if(fileName == null) { throw new ArgumentNullException(nameof(fileName)); }
			using(Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite)) {
				Save(stream, indented);
			}
		}

		private void Save(Stream stream, bool indented) {
			var options = new JsonSerializerOptions() {
				Converters = { new Gating.Array3ConverterFactory() },
				WriteIndented = indented
			};
			JsonSerializer.Serialize(stream, this, options);
		}

		/// <summary>
		/// Serializes a problem
		/// </summary>
		/// <returns>An array of bytes containing the problem</returns>
		public byte[] SaveAsByteArray() {
			return SaveAsByteArray(true);
		}

		/// <summary>
		/// Serializes a problem
		/// </summary>
		/// <param name="indented">Whether the resulting array should be human readable.</param>
		/// <returns>An array of bytes containing the problem</returns>
		public byte[] SaveAsByteArray(bool indented) {
			var options = new JsonSerializerOptions() {
				WriteIndented = indented,
				Converters = { new Gating.Array3ConverterFactory() }
			};
			return JsonSerializer.SerializeToUtf8Bytes(this, options);
		}

		/// <summary>
		/// Loads a problem from a file
		/// </summary>
		/// <param name="fileName">The file name of the problem</param>
		/// <returns>The Problem stored in the file</returns>
		public static Problem Load(string fileName) {
			if(fileName == null) { throw new ArgumentNullException(nameof(fileName)); }
			var options = new JsonSerializerOptions() {
				Converters = { new Gating.Array3ConverterFactory() },
				AllowTrailingCommas = true
			};
			using(var file = File.OpenRead(fileName)) {
				Problem res = JsonSerializer.Deserialize<Problem>(file, options)!;
				res.DataLoaded();
				return res;
			}
		}

		/// <summary>
		/// Gets a Job from the Problem based on its ID
		/// </summary>
		/// <param name="jobID">The Job's ID</param>
		/// <returns>The Job corresponding to jobID</returns>
		/// <exception cref="ArgumentException">Raised if no Job with matching ID</exception>
		public Job GetJob(string jobID) {
			if(jobID == null) { throw new ArgumentNullException(nameof(jobID)); }
			var res = GetJobInternal(jobID);
			if(res == null) { throw new ArgumentException("Job cannot be found in problem", nameof(jobID)); }
			return res;
		}

		/// <summary>
		/// Gets a Resource from the Problem based on its ID
		/// </summary>
		/// <param name="resourceID">The Resource's ID</param>
		/// <returns>The Resource corresponding to the resourceID </returns>
		/// <exception cref="ArgumentException">Raised if no Resource with matching ID</exception>
		public Resource GetResource(string resourceID) {
			if(resourceID == null) { throw new ArgumentNullException(nameof(resourceID)); }
			var res = GetResourceInternal(resourceID);
			if(res == null) { throw new ArgumentException("Resource cannot be found in problem", nameof(resourceID)); }
			return res;
		}

		/// <summary>
		/// Gets a JobPart from the Problem based on its ID
		/// </summary>
		/// <param name="jobPartID">The JobPart's ID</param>
		/// <returns>The JobPart corresponding to jobPartID</returns>
		/// <exception cref="ArgumentException">Raised if no JobPart with matching ID</exception>
		public JobPart GetJobPart(string jobPartID) {
			if(jobPartID == null) { throw new ArgumentNullException(nameof(jobPartID)); }
			var res = GetJobPartInternal(jobPartID);
			if(res == null) { throw new ArgumentException("JobPart cannot be found in problem", nameof(jobPartID)); }
			return res;
		}

		internal Job? GetJobInternal(string jobID) {
			JobsDictionary.TryGetValue(jobID, out var res);
			return res;
		}

		internal Resource? GetResourceInternal(string resourceID) {
			ResourcesDictionary.TryGetValue(resourceID, out var res);
			return res;
		}

		internal JobPart? GetJobPartInternal(string jobPartID) {
			JobPartsDictionary.TryGetValue(jobPartID, out var res);
			return res;
		}

		/// <summary>
		/// Returns a TimeDistance for the Vehicle's Distance Time Matrix and the locations
		/// </summary>
		/// <param name="v">The Resource</param>
		/// <param name="l1">The start Location</param>
		/// <param name="l2">The end Location</param>
		/// <returns>The travel time and distance between the locations, or zero if one of them has no location.</returns>
		internal TravelTime GetTimeDistance(Resource v, Location l1, Location l2) {
			if(l1.Index < 0 || l2.Index < 0) { return TravelTime.Zero; }
			return TravelTimes[v.TimeMatrixIndex, l1.Index, l2.Index];
		}

		private void DataLoaded() {
			Job[] tempJobs = new Job[Jobs.Length];
			Array.Copy(Jobs, tempJobs, tempJobs.Length);
			Resource[] tempResources = new Resource[Resources.Length];
			Array.Copy(Resources, tempResources, tempResources.Length);
			Jobs = new Job[0];
			Resources = new Resource[0];
			ResourcesDictionary.Clear();
			JobsDictionary.Clear();
			JobPartsDictionary.Clear();
			var tempFA = new ResourceJob[FixedAssigns.Count];
			FixedAssigns.CopyTo(tempFA);
			FixedAssigns.Clear();
			var tempNA = new ResourceJob[NotAssigns.Count];
			NotAssigns.CopyTo(tempNA);
			NotAssigns.Clear();
			foreach(var j in tempJobs) { AddJob(j); }
			foreach(var r in tempResources) { AddResource(r); }
			foreach(var i in tempFA) { SetFixAssign(i.JobID, i.ResourceID); }
			foreach(var i in tempNA) { SetNotAssign(i.JobID, i.ResourceID); }
			arrayLengthsChecked = false;
		}

		/// <summary>
		/// GetLoadId needs an array
		/// MaxLoad and MaxLoadArray
		/// Resource.TimeMatrixIndex must be in range of TimeDistanceMatrix
		/// </summary>
		internal void CheckArrayLengths() {
			if(arrayLengthsChecked) { return; }
			foreach(var resource in Resources) {
				if(resource.MaxWorkTimeSoftConstraintWeight < 0) { resource.MaxWorkTimeSoftConstraintWeight = TotalWorkTimeWeight; }
				if(resource.MaxWorkTime.Ticks < 0) { resource.MaxWorkTime = MaxWorkTime; }
				if(resource.MaxDrivingTime.Ticks < 0) { resource.MaxDrivingTime = MaxDrivingTime; }
			}
			foreach(var resource in Resources) {
				if(resource.TimeMatrixIndex >= TravelTimes.GetLength(0)) { throw new InvalidOperationException("Resource '" + resource.ID + "' has TimeMatrixIndex ('" + resource.TimeMatrixIndex.ToString() + "') out of bounds of TravelTime matrix."); }
				if(resource.StartLocation.Index < 0 || resource.StartLocation.Index >= TravelTimes.GetLength(1) || resource.StartLocation.Index >= TravelTimes.GetLength(2)) { throw new InvalidOperationException("Resource '" + resource.ID + "' has start location with index ('" + resource.StartLocation.Index.ToString() + "') out of bounds of TravelTime matrix."); }
				if(resource.EndLocation.Index < 0 || resource.EndLocation.Index >= TravelTimes.GetLength(1) || resource.EndLocation.Index >= TravelTimes.GetLength(2)) { throw new InvalidOperationException("Resource '" + resource.ID + "' has end location with index ('" + resource.EndLocation.Index.ToString() + "') out of bounds of TravelTime matrix."); }
			}
			foreach(var job in Jobs) {
				foreach(var part in job.Parts) {
					if(!part.HasNoLocation) {
						if(part.Loc.Index < 0 || part.Loc.Index >= TravelTimes.GetLength(1) || part.Loc.Index >= TravelTimes.GetLength(2)) { throw new InvalidOperationException("JobPart '" + part.ID + "' has a location with index ('" + part.Loc.Index.ToString() + "') out of bounds of the TravelTime matrix."); }
					}
				}
			}
			var idToIndex = new Dictionary<string, int>();
			foreach(var resource in Resources) {
				foreach(var item in resource.MaxLoad) {
					if(!idToIndex.ContainsKey(item.Key)) { idToIndex.Add(item.Key, idToIndex.Count); }
				}
			}
			foreach(var job in Jobs) {
				foreach(var part in job.Parts) {
					foreach(var item in part.LoadChange) {
						if(!idToIndex.ContainsKey(item.Key)) { idToIndex.Add(item.Key, idToIndex.Count); }
					}
				}
			}
			int count = idToIndex.Count;
			foreach(var resource in Resources) {
				resource.MaxLoadArray.Resize(count);
				foreach(var item in resource.MaxLoad) {
					resource.MaxLoadArray.Values[idToIndex[item.Key]] = item.Value;
				}
			}
			foreach(var job in Jobs) {
				foreach(var part in job.Parts) {
					part.Loads.Resize(count);
					foreach(var item in part.LoadChange) {
						part.Loads.Values[idToIndex[item.Key]] = item.Value;
					}
				}
			}
			loadIndexToId = new string[idToIndex.Count];
			foreach(var item in idToIndex.ToArray()) {
				loadIndexToId[item.Value] = item.Key;
			}
			arrayLengthsChecked = true;
		}

		internal string GetLoadId(int index) { return loadIndexToId[index]; }

		private string[] loadIndexToId = null!;
		private Dictionary<string, Job> JobsDictionary = new Dictionary<string, Job>();
		private Dictionary<string, JobPart> JobPartsDictionary = new Dictionary<string, JobPart>();
		private Dictionary<string, Resource> ResourcesDictionary = new Dictionary<string, Resource>();
		private bool arrayLengthsChecked;
		[System.Text.Json.Serialization.JsonInclude]
		private List<ResourceJob> FixedAssigns = new List<ResourceJob>();
		[System.Text.Json.Serialization.JsonInclude]
		private List<ResourceJob> NotAssigns = new List<ResourceJob>();

		/// <summary>
		/// The total number of JobParts in the problem
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore] public int JobPartsCount { get { return JobPartsDictionary.Count; } }
		internal int JobsCount { get { return Jobs.Length; } }
	}
}
