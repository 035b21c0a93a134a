/*
 * Describes one resource: its time window, hard and soft time limits, cost, capacities per load
 * type, and start and end locations, read from and written to JSON. Its DateTime properties are
 * views over internal tick values. Fields left at -1 are replaced with problem-wide values by
 * Problem.CheckArrayLengths. That method also builds MaxLoadArray, which the IsLoadFeasible
 * overloads check loads against. The assignment sets are filled only through Problem's assignment
 * methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;

namespace VRSolver
{
    [Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    [JsonObject(MemberSerialization.OptIn)]
    [ComVisible(true)]
    public class Resource
    {
        /// <summary>
        /// -1 ticks marks the value as unset; Problem.CheckArrayLengths replaces it with the
        /// problem's MaxWorkTime. MaxDrivingTime below works the same way.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MaxWorkTime { get; set; } = new TimeSpan(-1);
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MaxDrivingTime { get; set; } = new TimeSpan(-1);
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MaxWorkTimeSoftConstraint { get; set; } = new TimeSpan(0);
        /// <summary>
        /// -1 marks the weight as unset; Problem.CheckArrayLengths replaces it with
        /// TotalWorkTimeWeight.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public double MaxWorkTimeSoftConstraintWeight { get; set; } = -1;
        [JsonProperty(Required = Required.Default)]
        public double MinWorkTimeSoftConstraintWeight { get; set; } = 0;
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MinWorkTimeSoftConstraint { get; set; } = new TimeSpan(0);
        [JsonProperty(Required = Required.Default)]
        public double MaxJobTimeSoftConstraintWeight { get; set; } = 0;
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MaxJobTimeSoftConstraint { get; set; } = new TimeSpan(0);
        [JsonProperty(Required = Required.Default)]
        public double MinJobTimeSoftConstraintWeight { get; set; } = 0;
        [JsonProperty(Required = Required.Default)]
        public TimeSpan MinJobTimeSoftConstraint { get; set; } = new TimeSpan(0);
        /// <summary>
        /// Keys are load-type names. Problem.CheckArrayLengths turns them into slots of
        /// MaxLoadArray, which is what the feasibility checks read.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public Dictionary<string, double> MaxLoad { get; set; } =
            new Dictionary<string, double>();

        [JsonProperty(Required = Required.Default)]
        public string ExternalID { get; set; } = "";
        [JsonProperty(Required = Required.Default)]
        public double ServiceTimeMultiplier { get; set; } = 1.0;
        /// <summary>
        /// Required.Always means the JSON must include this value even though a default is set
        /// here.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double UseCost { get; set; } = 10000.0;
        [JsonProperty(Required = Required.Always)]
        public string ID { get; set; }
        [JsonProperty(Required = Required.Always)]
        public int TimeMatrixIndex { get; set; }
        /// <summary>
        /// Only the ticks are kept, and new DateTime(long) returns DateTimeKind.Unspecified, so the
        /// Kind of an assigned value is lost. LatestStart and LatestReturn behave the same way.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public DateTime EarliestStart {
            get { return new DateTime(this.EarliestStartTicks); }
            set { this.EarliestStartTicks = value.Ticks; }
        }
        [JsonProperty(Required = Required.Always)]
        public DateTime LatestStart
        {
            get { return new DateTime(this.LatestStartTicks); }
            set { this.LatestStartTicks = value.Ticks; }
        }
        [JsonProperty(Required = Required.Always)]
        public DateTime LatestReturn
        {
            get { return new DateTime(this.LatestReturnTicks); }
            set { this.LatestReturnTicks = value.Ticks; }
        }
        [JsonProperty(Required = Required.Always)]
        public Location StartLocation { get; set; }
        [JsonProperty(Required = Required.Always)]
        public Location EndLocation { get; set; }

        // For fixed assignment and exclusion of jobs
        internal HashSet<Job> NotAssignments = new HashSet<Job>();
        /// <summary>
        /// Filled by Problem.SetFixAssign. NotAssignments above is filled by SetNotAssign and
        /// SetAllowAssign, and HashSet ignores duplicate jobs.
        /// </summary>
        internal HashSet<Job> FixedAssignments = new HashSet<Job>();

        // Internal functions
        // Some information for optimization
        internal int Index { get; set; }
        /// <summary>
        /// Sized and filled by Problem.CheckArrayLengths, and empty until then.
        /// </summary>
        internal LoadArray MaxLoadArray { get; set; } = new LoadArray();
        internal long EarliestStartTicks { get; set; }
        internal long LatestStartTicks { get; set; }
        internal long LatestReturnTicks { get; set; }

        public Resource()
        {
        }

        // For feasibility check on load
        internal bool IsLoadFeasible(LoadArray load)
        {
            return load.IsFeasible(MaxLoadArray);
        }
        /// <summary>
        /// Adds the two arrays slot by slot and returns false as soon as a sum exceeds the capacity
        /// in that slot, as judged by Precision.IsGreater. Example: capacities [10, 4] with [6, 1]
        /// and [3, 4] fail in slot 1, because 5 exceeds 4. Both arrays must be at least as long as
        /// arr1 and share the numbering used by MaxLoadArray.
        /// </summary>
        internal bool IsLoadFeasible(double[] arr1, double[] arr2)
        {
            for (int i = 0; i < arr1.Length; i++)
            {
                if (Precision.IsGreater(arr1[i] + arr2[i], MaxLoadArray.Values[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same slot numbering as MaxLoadArray; the comparison itself is done by
        /// LoadArray.IsFeasible.
        /// </summary>
        internal bool IsLoadFeasible(double[] load)
        {
            return LoadArray.IsFeasible(load, MaxLoadArray.Values);
        }

        public override string ToString()
        {
            return ID.ToString();
        }

        // Function for setting fixed and not-assignment
        internal void AddFixedAssignment(Job job)
        {
            FixedAssignments.Add(job);
        }

        internal void AddNotAssignment(Job job)
        {
            NotAssignments.Add(job);
        }
    }
}
