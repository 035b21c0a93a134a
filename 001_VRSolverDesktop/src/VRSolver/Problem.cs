/*
 * Holds a routing problem's jobs, resources, travel-time matrix and the fixed or excluded
 * job-to-resource assignments, with dictionaries keyed by ID for lookup. AddJob, AddResource and
 * the SetFixAssign, SetNotAssign and SetAllowAssign pairs keep four things in step: the arrays,
 * the dictionaries, each resource's own assignment sets and the serializable ResourceJob lists.
 * Save writes the opted-in members to JSON. Load reads them back and then calls DataLoaded, which
 * empties everything and replays the add and assign calls so that indices, back-references and
 * dictionaries are rebuilt. CheckArrayLengths runs once: it fills unset resource limits from the
 * problem-wide values, checks every location index against the matrix, and numbers the load types
 * for GetLoadId.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Newtonsoft.Json;

[assembly: CLSCompliant(true)]

namespace VRSolver
{
    /// <summary>
    /// Only members marked JsonProperty are written or read, so the dictionaries, the checked flag
    /// and the load-type table never reach JSON and have to be rebuilt after loading.
    /// </summary>
    [Obfuscation(Exclude = true,ApplyToMembers = true,StripAfterObfuscation = true)]
    [JsonObject(MemberSerialization.OptIn)]
    [DisplayName("Problem Data")]
    [Description("The data required to present a problem for solving with VRSolver")]
    [ComVisible(true)]
    public class Problem
    {
        [JsonProperty(Required = Required.Default)]
        public bool LeaveStartLocationAsLateAsPossible { get; set; } = true;
        /// <summary>
        /// A negative tick count means unset. CheckArrayLengths copies this value into each
        /// resource whose own MaxWorkTime is negative, so with this default left in place those
        /// resources keep -1 ticks.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MaxWorkTime { get; set; } = new TimeSpan(-1);
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MaxDrivingTime { get; set; } = new TimeSpan(-1);
        [JsonProperty(Required = Required.Default)]
        public double TotalLatenessWeight { get; set; } = 0;
        /// <summary>
        /// Fallback for each resource whose MaxWorkTimeSoftConstraintWeight is still negative (its
        /// default is -1) when CheckArrayLengths runs.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public double TotalWorkTimeWeight { get; set; } = 0;
        [JsonProperty(Required = Required.Default)]
        public double TotalDistanceWeight { get; set; } = 1;

        /// <summary>
        /// Counts the parts registered through AddJob across all jobs, not the number of jobs;
        /// straight after deserialization it stays 0 until DataLoaded has replayed AddJob.
        /// </summary>
        public int JobPartsCount
        {
            get
            {
                return JobPartsDictionary.Count;
            }
        }

        internal int JobsCount
        {
            get
            {
                return Jobs.Length;
            }
        }

        // Problem Data
        [JsonProperty(Required = Required.Always)]
        public Job[] Jobs = new Job[0];
        /// <summary>
        /// Grows by one slot per AddResource, and a resource's Index always equals its position
        /// here. Jobs grows the same way in AddJob.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Resource[] Resources = new Resource[0];
        /// <summary>
        /// Indexed as [resource TimeMatrixIndex, from location index, to location index]. It is
        /// internal but still serialized because of JsonProperty, and Required.Always makes a load
        /// fail when the JSON lacks it.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        internal TravelTime[,,] TravelTimes;

        // Additional data
        [JsonProperty(Required = Required.Default)]
        private List<ResourceJob> FixedAssigns = new List<ResourceJob>();
        /// <summary>
        /// Mirrors the resources' NotAssignments sets so that exclusions survive JSON. It also
        /// holds the entries that SetFixAssign generates for every other resource.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        private List<ResourceJob> NotAssigns = new List<ResourceJob>();

        // Internal data support structures
        private Dictionary<string, Job> JobsDictionary =
            new Dictionary<string, Job>();
        /// <summary>
        /// Holds every part of every job under the part's own ID, so part IDs must be unique across
        /// jobs, not just within one job.
        /// </summary>
        private Dictionary<string, JobPart> JobPartsDictionary =
            new Dictionary<string, JobPart>();
        private Dictionary<string, Resource> ResourcesDictionary =
            new Dictionary<string, Resource>();
        /// <summary>
        /// Set true at the end of CheckArrayLengths so that repeat calls return at once. DataLoaded
        /// sets it back to false.
        /// </summary>
        bool arrayLengthsChecked = false;

        /// <summary>
        /// Inverse of the load-type numbering built in CheckArrayLengths: position i holds the
        /// load-type key that maps to array slot i.
        /// </summary>
        private string[] loadIndexToId;

        public Problem()
        {
        }

        /// <summary>
        /// Appends the resource with Index set to its array position. It then excludes the resource
        /// from every job already fixed to a different resource, so a resource added after a
        /// SetFixAssign call is still kept off that job. GetJob throws if a recorded fixed job ID
        /// is not registered.
        /// </summary>
        public void AddResource(Resource resource)
        {
            if (resource == null)
                throw new ArgumentNullException(nameof(resource));
            if (resource.ID == null)
                throw new ArgumentException("Resource ID is null", nameof(resource));
            if (ResourcesDictionary.ContainsKey(resource.ID))
                throw new ArgumentException("Resource ID already added", nameof(resource));

            ResourcesDictionary.Add(resource.ID, resource);
            // Index is taken before the resize. Example: with two resources present, the new one
            // gets Index 2 and is stored in Resources[2].
            resource.Index = Resources.Length;
            Array.Resize(ref this.Resources, this.Resources.Length + 1);
            this.Resources[this.Resources.Length - 1] = resource;

            // If resource has any fixed jobs, make sure no one else has
            foreach (ResourceJob fa in FixedAssigns)
                if (!resource.ID.Equals(fa.ResourceID, StringComparison.Ordinal))
                    SetNotAssign(GetJob(fa.JobID), resource);
        }

        /// <summary>
        /// Validates the job and each of its parts, registering the part IDs as it goes. A second
        /// pass then links the parts back to the job, and finally the job is appended with Index
        /// equal to its array position.
        /// </summary>
        public void AddJob(Job job)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            if (String.IsNullOrEmpty(job.ID))
                throw new ArgumentException("Job's ID is not defined", nameof(job));
            if (JobsDictionary.ContainsKey(job.ID))
                throw new ArgumentException("Job with same ID already added", nameof(job));
            if (job.Parts == null || job.Parts.Length == 0)
                throw new ArgumentException("Job has no job parts", nameof(job));

            for (int i = 0; i < job.Parts.Length; i++)
            {
                JobPart jobpart = job.Parts[i];
                if (String.IsNullOrEmpty(jobpart.ID))
                    throw new ArgumentException("ID for JobPart is not defined", nameof(job));
                if (JobPartsDictionary.ContainsKey(jobpart.ID))
                    throw new ArgumentException("JobPart with same ID already exists", nameof(job));
                // A missing location becomes index -1. For parts whose HasNoLocation is true this
                // is accepted, and GetTimeDistance treats a negative index as zero travel.
                if (jobpart.Loc == null)
                    jobpart.Loc = new Location(-1);
                if (!jobpart.HasNoLocation && jobpart.Loc.Index < 0)
                    throw new ArgumentException("Location for a JobPart not defined. JobParts must have a location unless they are SpecialType.BreakWindow or RoutePosition.AfterEndNoLocation ",
                                                nameof(job));
                // Positions must be non-decreasing along the Parts array. Example: positions 0, 1,
                // 1 are accepted, while 1 then 0 throws on the second part.
                if (i >= 1 && jobpart.Position < job.Parts[i - 1].Position)
                    throw new ArgumentException("JobPart position constraints do not match the Job's JobParts ordering",
                                                nameof(job));
                JobPartsDictionary.Add(jobpart.ID, jobpart);
            }

            // Runs only after every part has passed validation, so the back-reference and
            // PartIndex are set only on parts of a job that is actually added.
            for (int i = 0; i < job.Parts.Length; i++)
            {
                JobPart jobPart = job.Parts[i];
                jobPart.Job = job;
                jobPart.PartIndex = i;
            }
            job.Index = Jobs.Length;
            Array.Resize(ref this.Jobs, this.Jobs.Length + 1);
            this.Jobs[this.Jobs.Length - 1] = job;

            JobsDictionary.Add(job.ID, job);
        }

        /// <summary>
        /// Only stores the reference. Its dimensions are checked against resources and job parts
        /// later, in CheckArrayLengths.
        /// </summary>
        public void SetTravelTimes(TravelTime[,,] matrix)
        {
            if (matrix == null)
                throw new ArgumentNullException(nameof(matrix));

            this.TravelTimes = matrix;
        }

        /// <summary>
        /// Resolves both IDs through the dictionaries and throws ArgumentException for an unknown
        /// ID, so the job and the resource must already have been added.
        /// </summary>
        public void SetFixAssign(string jobID, string resourceID)
        {
            if (jobID == null)
                throw new ArgumentNullException(nameof(jobID));
            if (resourceID == null)
                throw new ArgumentNullException(nameof(resourceID));

            Job job;
            JobsDictionary.TryGetValue(jobID, out job);
            if (job == null)
                throw new ArgumentException("Cannot find Job with matching ID", nameof(jobID));
            Resource resource;
            ResourcesDictionary.TryGetValue(resourceID, out resource);
            if (resource == null)
                throw new ArgumentException("Cannot find Resource with ResourceID", nameof(resourceID));

            SetFixAssign(job, resource);
        }

        /// <summary>
        /// When the job is newly fixed to this resource, it records the pair and marks the job
        /// not-assignable for every other resource currently present. AddResource covers resources
        /// added later. Repeating the call for a pair already fixed does nothing.
        /// </summary>
        public void SetFixAssign(Job job, Resource resource)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            if (resource == null)
                throw new ArgumentNullException(nameof(resource));
            if (!resource.FixedAssignments.Contains(job))
            {
                resource.AddFixedAssignment(job);
                FixedAssigns.Add(new ResourceJob() { ResourceID = resource.ID, JobID = job.ID });
                for (int i = 0; i < Resources.Length; i++)
                {
                    Resource r = Resources[i];
                    if (!r.ID.Equals(resource.ID, StringComparison.Ordinal))
                        SetNotAssign(job, r);
                }
            }
        }

        public void SetNotAssign(string jobID, string resourceID)
        {
            if (jobID == null)
                throw new ArgumentNullException(nameof(jobID));
            if (resourceID == null)
                throw new ArgumentNullException(nameof(resourceID));

            Job job;
            JobsDictionary.TryGetValue(jobID, out job);
            if (job == null)
                throw new ArgumentException("Cannot find Job with matching ID", nameof(jobID));
            Resource resource;
            ResourcesDictionary.TryGetValue(resourceID, out resource);
            if (resource == null)
                throw new ArgumentException("Cannot find Resource with ResourceID", nameof(resourceID));

            SetNotAssign(job, resource);
        }

        /// <summary>
        /// The Contains check keeps duplicate pairs out of both the resource's set and NotAssigns;
        /// DataLoaded depends on this when it replays exclusions that SetFixAssign has already
        /// recreated.
        /// </summary>
        public void SetNotAssign(Job job, Resource resource)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            if (resource == null)
                throw new ArgumentNullException(nameof(resource));
            if (!resource.NotAssignments.Contains(job))
            {
                resource.AddNotAssignment(job);
                NotAssigns.Add(new ResourceJob() { ResourceID = resource.ID, JobID = job.ID });
            }
        }

        /// <summary>
        /// Removes only an exclusion: the resource's FixedAssignments set, and the exclusions
        /// SetFixAssign made on other resources, stay as they are. It does nothing if the pair was
        /// not excluded.
        /// </summary>
        public void SetAllowAssign(Job job, Resource resource)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            if (resource == null)
                throw new ArgumentNullException(nameof(resource));
            if (resource.NotAssignments.Contains(job))
            {
                resource.NotAssignments.Remove(job);
                NotAssigns.RemoveAll(obj => obj.JobID.Equals(job.ID, StringComparison.Ordinal)
                                     && obj.ResourceID.Equals(resource.ID, StringComparison.Ordinal));
            }
        }

        public void SetAllowAssign(string jobID, string resourceID)
        {
            if (jobID == null)
                throw new ArgumentNullException(nameof(jobID));
            if (resourceID == null)
                throw new ArgumentNullException(nameof(resourceID));

            Job job;
            JobsDictionary.TryGetValue(jobID, out job);
            if (job == null)
                throw new ArgumentException("Cannot find Job with matching ID", nameof(jobID));
            Resource resource;
            ResourcesDictionary.TryGetValue(resourceID, out resource);
            if (resource == null)
                throw new ArgumentException("Cannot find Resource with ResourceID", nameof(resourceID));

            SetAllowAssign(job, resource);
        }

        // Save to JSON file
        public void Save(String fileName)
        {
            Save(fileName, true);
        }

        public void Save(String fileName, bool indented)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));
            // File.CreateText replaces any existing file of that name, and the using block closes
            // it after writing.
            using (StreamWriter writer = File.CreateText(fileName))
            {
                Save(writer, indented);
            }
        }

        // Save to byte array
        public byte[] SaveAsByteArray()
        {
            return SaveAsByteArray(true);
        }

        /// <summary>
        /// Writes the JSON through a StreamWriter, which uses UTF-8 by default, into memory and
        /// returns the bytes.
        /// </summary>
        public byte[] SaveAsByteArray(bool indented)
        {
            MemoryStream stream = new MemoryStream();
            TextWriter textWriter = new StreamWriter(stream);
            Save(textWriter, indented);
            // The StreamWriter buffers text, so without this Flush the array returned by ToArray
            // could be missing the end of the JSON.
            textWriter.Flush();
            stream.Flush();
            return stream.ToArray();
        }

        // Save to TextWriter
        private void Save(TextWriter textwriter, bool indented)
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.Formatting = (indented ? Formatting.Indented : Formatting.None);
            serializer.Serialize(textwriter, this);
        }

        // Load from JSON file
        public static Problem Load(String fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));
            Problem problem;
            using (StreamReader reader = File.OpenText(fileName))
            {
                JsonSerializer serializer = new JsonSerializer();
                problem = (Problem)serializer.Deserialize(reader, typeof(Problem));
            }
            // Deserialization sets only the JSON members; DataLoaded must run before the problem
            // is used, otherwise lookups by ID find nothing and Index values are unset.
            problem.DataLoaded();
            return problem;
        }

        // Locaters for Jobs, Resources, and JobParts using unique IDs
        public Job GetJob(string jobID)
        {
            if (jobID == null)
                throw new ArgumentNullException(nameof(jobID));
            Job job = GetJobInternal(jobID);
            if (job == null)
                throw new ArgumentException("Job cannot be found in problem", nameof(jobID));
            return job;
        }

        public Resource GetResource(string resourceID)
        {
            if (resourceID == null)
                throw new ArgumentNullException(nameof(resourceID));
            Resource resource = GetResourceInternal(resourceID);
            if (resource == null)
                throw new ArgumentException("Resource cannot be found in problem", nameof(resourceID));
            return resource;
        }

        public JobPart GetJobPart(string jobPartID)
        {
            if (jobPartID == null)
                throw new ArgumentNullException(nameof(jobPartID));
            JobPart jobpart = GetJobPartInternal(jobPartID);
            if (jobpart == null)
                throw new ArgumentException("JobPart cannot be found in problem", nameof(jobPartID));
            return jobpart;
        }

        internal Job GetJobInternal(string jobID)
        {
            Job job;
            JobsDictionary.TryGetValue(jobID, out job);
            return job;
        }

        internal Resource GetResourceInternal(string resourceID)
        {
            Resource resource;
            ResourcesDictionary.TryGetValue(resourceID, out resource);
            return resource;
        }

        internal JobPart GetJobPartInternal(string jobPartID)
        {
            JobPart jobpart;
            JobPartsDictionary.TryGetValue(jobPartID, out jobpart);
            return jobpart;
        }

        /// <summary>
        /// Returns TravelTime.Zero when either location has a negative index, such as a part with
        /// no location. Otherwise it reads the matrix slice chosen by the resource's
        /// TimeMatrixIndex.
        /// </summary>
        internal TravelTime GetTimeDistance(Resource v, Location l1, Location l2)
        {
            if (l1.Index < 0 || l2.Index < 0)
                return TravelTime.Zero;
            return TravelTimes[v.TimeMatrixIndex, l1.Index, l2.Index];
        }

        /// <summary>
        /// Valid only after CheckArrayLengths has built loadIndexToId.
        /// </summary>
        internal string GetLoadId(int index)
        {
            return loadIndexToId[index];
        }

        // For reading in problem data
        private void DataLoaded()
        {
            // save copies of Jobs and Resources
            Job[] jobs = new Job[this.Jobs.Length];
            // The copies are needed because AddJob and AddResource append to the very arrays that
            // are reset just below.
            Array.Copy(this.Jobs, jobs, jobs.Length);
            Resource[] resources = new Resource[this.Resources.Length];
            Array.Copy(this.Resources, resources, resources.Length);

            // clear existing Jobs and Resources
            this.Jobs = new Job[0];
            this.Resources = new Resource[0];
            ResourcesDictionary.Clear();
            JobsDictionary.Clear();
            JobPartsDictionary.Clear();

            ResourceJob[] fixedAssigns = new ResourceJob[FixedAssigns.Count];
            FixedAssigns.CopyTo(fixedAssigns);
            // Emptying the list before replay stops SetFixAssign from adding duplicate records.
            // Because it is empty while AddResource runs, AddResource's loop over fixed
            // assignments does nothing during the rebuild.
            FixedAssigns.Clear();
            ResourceJob[] notAssigns = new ResourceJob[NotAssigns.Count];
            NotAssigns.CopyTo(notAssigns);
            NotAssigns.Clear();

            // rebuild problem
            foreach (Job aj in jobs)
                AddJob(aj);
            // Jobs are added before resources, and both before the assignment replays, because the
            // string overloads look up both IDs and throw for unknown ones.
            foreach (Resource vehicle in resources)
                AddResource(vehicle);

            // Fixed assignments are replayed first and regenerate their exclusions on the other
            // resources. Saved exclusions that match those are then skipped by the Contains check
            // in SetNotAssign.
            foreach (ResourceJob fa in fixedAssigns)
                SetFixAssign(fa.JobID, fa.ResourceID);

            foreach (ResourceJob na in notAssigns)
                SetNotAssign(na.JobID, na.ResourceID);

            arrayLengthsChecked = false;
        }

        /// <summary>
        /// Needs TravelTimes to have been set. It runs in stages: it fills unset resource limits,
        /// checks bounds, numbers the load types, and fills the dense load arrays.
        /// </summary>
        internal void CheckArrayLengths()
        {
            if (arrayLengthsChecked)
                return;

            // Negative values count as unset, so a resource inherits the problem-wide value.
            // Example: MaxWorkTimeSoftConstraintWeight -1 with TotalWorkTimeWeight 2 becomes 2.
            foreach (Resource resource in Resources)
            {
                if (resource.MaxWorkTimeSoftConstraintWeight < 0)
                {
                    resource.MaxWorkTimeSoftConstraintWeight = TotalWorkTimeWeight;
                }
                if (resource.MaxWorkTime.Ticks < 0)
                {
                    resource.MaxWorkTime = MaxWorkTime;
                }
                if (resource.MaxDrivingTime.Ticks < 0)
                {
                    resource.MaxDrivingTime = MaxDrivingTime;
                }
            }

            foreach (Resource resource in Resources)
            {
                // TimeMatrixIndex is checked only against the upper bound of the first dimension.
                // Start and end location indices must fall inside both the second and third
                // dimensions.
                if (resource.TimeMatrixIndex >= TravelTimes.GetLength(0))
                {
                    throw new InvalidOperationException("Resource '" + resource.ID + "' has TimeMatrixIndex ('" + resource.TimeMatrixIndex + "') out of bounds of TravelTime matrix.");
                }
                if (resource.StartLocation.Index < 0 || resource.StartLocation.Index >= TravelTimes.GetLength(1) || 
                    resource.StartLocation.Index >= TravelTimes.GetLength(2))
                {
                    throw new InvalidOperationException("Resource '" + resource.ID + "' has start location with index ('" + resource.StartLocation.Index + "') out of bounds of TravelTime matrix.");
                }
                if (resource.EndLocation.Index < 0 || resource.EndLocation.Index >= TravelTimes.GetLength(1) ||
                    resource.EndLocation.Index >= TravelTimes.GetLength(2))
                {
                    throw new InvalidOperationException("Resource '" + resource.ID + "' has end location with index ('" + resource.EndLocation.Index + "') out of bounds of TravelTime matrix.");
                }
            }

            foreach (Job job in Jobs)
            {
                foreach (JobPart jobPart in job.Parts)
                {
                    // Parts with HasNoLocation skip the check, since their -1 index is handled as
                    // zero travel in GetTimeDistance.
                    if (!jobPart.HasNoLocation)
                    {
                        if (jobPart.Loc.Index < 0 || jobPart.Loc.Index >= TravelTimes.GetLength(1) ||
                            jobPart.Loc.Index >= TravelTimes.GetLength(2))
                        {                         
                            throw new InvalidOperationException("JobPart '" + jobPart.ID + "' has a location with index ('" + jobPart.Loc.Index + "') out of bounds of the TravelTime matrix.");
                        }
                    }
                }
            }

            // Gives each distinct load-type key a slot number in the order first met, resource
            // capacities first and then part load changes. Example: MaxLoad {weight, volume} and a
            // part's LoadChange {volume, pallets} give weight 0, volume 1, pallets 2, so loadCount
            // is 3.
            Dictionary<string, int> loadTypeDictionary = new Dictionary<string, int>();
            foreach (Resource resource in Resources)
            {
                foreach (var kvp in resource.MaxLoad)
                {
                    if (!loadTypeDictionary.ContainsKey(kvp.Key))
                    {
                        loadTypeDictionary.Add(kvp.Key, loadTypeDictionary.Count);
                    }
                }
            }
            foreach (Job job in Jobs)
            {
                foreach (JobPart jobPart in job.Parts)
                {
                    foreach (var kvp in jobPart.LoadChange)
                    {
                        if (!loadTypeDictionary.ContainsKey(kvp.Key))
                        {
                            loadTypeDictionary.Add(kvp.Key, loadTypeDictionary.Count);
                        }
                    }
                }
            }

            int loadCount = loadTypeDictionary.Count;

            // Each resource and part array gets the same length, loadCount, so the arrays can be
            // compared slot by slot. Only the keys an object lists are written into its array.
            foreach (Resource resource in Resources)
            {
                resource.MaxLoadArray.Initialize(loadCount);
                foreach (var kvp in resource.MaxLoad)
                {
                    resource.MaxLoadArray.Values[loadTypeDictionary[kvp.Key]] = kvp.Value;
                }
            }

            foreach (Job job in Jobs)
            {
                foreach (JobPart jobPart in job.Parts)
                {
                    jobPart.Loads.Initialize(loadCount);
                    foreach (var kvp in jobPart.LoadChange)
                    {
                        jobPart.Loads.Values[loadTypeDictionary[kvp.Key]] = kvp.Value;
                    }
                }
            }

            // Inverts the numbering. With the example above this holds weight, volume, pallets at
            // positions 0, 1 and 2.
            loadIndexToId = new string[loadTypeDictionary.Count];

            foreach (var kvp in loadTypeDictionary)
            {
                loadIndexToId[kvp.Value] = kvp.Key;
            }

            arrayLengthsChecked = true;
        }
    }
}
