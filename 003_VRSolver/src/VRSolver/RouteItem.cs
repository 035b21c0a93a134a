/*
 * Describes one stop in a computed route: its identity, timing, travel to the next stop, load
 * change and running load, and links to its neighbours. All setters are internal, so only code
 * inside the assembly fills in these values.
 */
namespace VRSolver
{
    public class RouteItem
    {
        public string ID { get; internal set; }
        public string ExternalID { get; internal set; }
        public TimeSpan LateTime { get; internal set; }
        public RouteItemType ItemType { get; internal set; }
        public TimeSpan TravelTimeToNext { get; internal set; }
        public TimeSpan Break { get; internal set; }
        public double DistanceToNext { get; internal set; }
        /// <summary>
        /// Kept as an alias that simply returns IdleTime.
        /// </summary>
        [Obsolete("Use IdleTime instead.")]
        public TimeSpan WaitingTime
        {
            get
            {
                return this.IdleTime;
            }
        }
        public TimeSpan IdleTime { get; internal set; }
        public TimeSpan ServiceTime { get; internal set; }
        public DateTime ArrivalTime { get; internal set; }
        public DateTime DepartureTime { get; internal set; }
        public Dictionary<string, double> LoadChange { get; internal set; }
        public JobPart JobPart { get; internal set; }
        /// <summary>
        /// These three read through JobPart, so they throw if JobPart is null.
        /// </summary>
        public Job Job => this.JobPart.Job;
        public string Label => this.JobPart.Label;
        public int JobPartIndex => JobPart.PartIndex;
        public Dictionary<string, double> CurrentLoad { get; internal set; }
        public RouteItem Next { get; internal set; }
        public RouteItem Previous { get; internal set; }
        public int Index { get; internal set; }

        /// <summary>
        /// The internal constructor stops code outside the assembly from creating items.
        /// </summary>
        internal RouteItem()
        {
        }
    }
}
