/*
 * Holds one travel leg's duration and distance, both required when read from JSON. Route code
 * reads the duration as raw ticks through Time.
 */
using System;

namespace VRSolver
{
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class TravelTime
    {
        // (Time, Distance)
        [global::System.Text.Json.Serialization.JsonInclude, global::System.Text.Json.Serialization.JsonRequired]
        public double Distance;
        [global::System.Text.Json.Serialization.JsonInclude, global::System.Text.Json.Serialization.JsonRequired]
        public TimeSpan TimeSpan;
        /// <summary>
        /// Ticks are the unit all route time arithmetic uses.
        /// </summary>
        internal long Time => TimeSpan.Ticks;
        public TravelTime(TimeSpan time, double distance)
        {
            TimeSpan = time;
            Distance = distance;
        }
        public TravelTime() { }
        /// <summary>
        /// A shared leg with zero duration and zero distance.
        /// </summary>
        internal static readonly TravelTime Zero = new TravelTime(new TimeSpan(0L), 0);
    }
}
