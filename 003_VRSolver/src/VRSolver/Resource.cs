/*
 * Holds one resource's settings as read from JSON: its time window, start and end locations, work
 * and driving limits, soft-constraint targets and weights, capacity per load name and use cost. It
 * also holds internal solver state. The three DateTime properties are kept as tick counts, so
 * internal code can compare plain longs. The IsLoadFeasible overloads test a load against
 * MaxLoadArray, which is separate from the public MaxLoad dictionary.
 */
using System.Text.Json.Serialization;
using Gating;

namespace VRSolver
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class Resource
    {
        public double MinWorkTimeSoftConstraintWeight { set; get; }

        public double MaxJobTimeSoftConstraintWeight { set; get; }

        public double MinJobTimeSoftConstraintWeight { set; get; }

        [JsonRequired]
        public string ID { set; get; }

        [JsonRequired]
        public int TimeMatrixIndex { set; get; }

        /// <summary>
        /// The setter keeps only value.Ticks, and the getter builds a new DateTime from them, so
        /// the Kind is Unspecified on read and any UTC or local marker is lost.
        /// </summary>
        [JsonRequired]
        public DateTime EarliestStart { set { this.EarliestStartTicks = value.Ticks; } get { return new DateTime(this.EarliestStartTicks); } }

        [JsonRequired]
        public DateTime LatestStart { set { this.LatestStartTicks = value.Ticks; } get { return new DateTime(this.LatestStartTicks); } }

        [JsonRequired]
        public DateTime LatestReturn { set { this.LatestReturnTicks = value.Ticks; } get { return new DateTime(this.LatestReturnTicks); } }

        [JsonRequired]
        public Location StartLocation { get; set; }

        [JsonRequired]
        public Location EndLocation { get; set; }

        /// <summary>
        /// The default is a span of -1 ticks, which is distinct from both zero and any positive
        /// limit.
        /// </summary>
        public TimeSpan MaxWorkTime { get; set; } = new TimeSpan(-1);

        public TimeSpan MaxDrivingTime { get; set; } = new TimeSpan(-1);

        public TimeSpan MaxWorkTimeSoftConstraint { get; set; } = new TimeSpan(0);

        /// <summary>
        /// Defaults to -1, unlike the three weights at the top of the class, which have no
        /// initializer and so start at 0.
        /// </summary>
        public double MaxWorkTimeSoftConstraintWeight { get; set; } = -1;

        public TimeSpan MinWorkTimeSoftConstraint { get; set; } = new TimeSpan(0);

        public TimeSpan MaxJobTimeSoftConstraint { get; set; } = new TimeSpan(0);

        public TimeSpan MinJobTimeSoftConstraint { get; set; } = new TimeSpan(0);

        public Dictionary<string, double> MaxLoad { get; set; } = new Dictionary<string, double>();

        public string ExternalID { get; set; } = "";

        public double ServiceTimeMultiplier { get; set; } = 1.0;

        /// <summary>
        /// Because of JsonRequired, deserialization fails if this is missing, so the 10000 default
        /// only applies to objects built in code.
        /// </summary>
        [JsonRequired]
        public double UseCost { get; set; } = 10000;

        internal int Index { set; get; }

        internal long EarliestStartTicks { set; get; }

        internal long LatestStartTicks { set; get; }

        internal long LatestReturnTicks { set; get; }

        internal LoadVector MaxLoadArray { set; get; } = new LoadVector();

        /// <summary>
        /// These are hash sets, so adding the same job twice has no effect; equality comes from
        /// Job's own Equals and GetHashCode.
        /// </summary>
        internal HashSet<Job> NotAssignments = new HashSet<Job>();
        internal HashSet<Job> FixedAssignments = new HashSet<Job>();

        internal bool IsLoadFeasible(LoadVector load)
        {
            return load.FitsWithin(this.MaxLoadArray);
        }

        /// <summary>
        /// Adds the two arrays element by element and compares each sum to capacity with
        /// DoubleComparer.IsGreater rather than &gt;. The loop runs over arr1's length, so arr2 and
        /// MaxLoadArray.Values must be at least as long. For capacity 8, sums 3+4 pass and 5+4
        /// fail; an empty arr1 returns true.
        /// </summary>
        internal bool IsLoadFeasible(double[] arr1, double[] arr2)
        {
            for (int i = 0; i < arr1.Length; i++)
            {
                if (DoubleComparer.IsGreater((arr1[i] + arr2[i]), this.MaxLoadArray.Values[i]))
                {
                    return false;
                }
            }

            return true;
        }

        internal bool IsLoadFeasible(double[] load)
        {
            return LoadVector.FitsWithin(load, this.MaxLoadArray.Values);
        }

        /// <summary>
        /// Throws NullReferenceException if ID was never set.
        /// </summary>
        public override string ToString()
        {
            return this.ID.ToString();
        }

        internal void AddFixedAssignment(Job job)
        {
            this.FixedAssignments.Add(job);
        }

        internal void AddNotAssignment(Job job)
        {
            this.NotAssignments.Add(job);
        }
    }
}
