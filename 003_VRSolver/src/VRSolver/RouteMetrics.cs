/*
 * Holds the totals and costs for one route: violations, job weight, distance, idle, late, work,
 * job and driving time, the soft-constraint costs and the job count. Setters are internal, so
 * callers can read these values but not change them.
 */
namespace VRSolver
{
    public class RouteMetrics
    {
        public Violation[] Violations { get; internal set; }
        public double JobWeightTotal { get; internal set; }
        public double TotalDistance { get; internal set; }
        public double DistanceCost { get; internal set; }
        /// <summary>
        /// Alias that returns IdleTimeTotal.
        /// </summary>
        [Obsolete("Use IdleTimeTotal instead.")]
        public TimeSpan WaitingTimeTotal
        {
            get
            {
                return this.IdleTimeTotal;
            }
        }
        public TimeSpan IdleTimeTotal { get; internal set; }
        public TimeSpan LateTimeTotal { get; internal set; }
        public double LateTimeCost { get; internal set; }
        public TimeSpan WorkTimeTotal { get; internal set; }
        public TimeSpan JobTimeTotal { get; internal set; }
        public double MaxWorkTimeCost { get; internal set; }
        public double MinWorkTimeCost { get; internal set; }
        public double MaxJobTimeCost { get; internal set; }
        public double MinJobTimeCost { get; internal set; }
        public TimeSpan DrivingTimeTotal { get; internal set; }
        public int JobsCount { get; internal set; }

        /// <summary>
        /// Violations starts as an empty array instead of null, so callers can loop over it even
        /// when no violations are ever assigned.
        /// </summary>
        public RouteMetrics()
        {
            this.Violations = new Violation[0];
        }
    }
}
