/*
 * Holds a travel duration and distance pair for Json.NET, which requires both fields in the JSON.
 * The parameterless constructor lets the deserializer create the object before it fills the
 * fields.
 */
using System;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Reflection;

namespace VRSolver
{
    #region Attributes
    [Obfuscation(Exclude = true, StripAfterObfuscation = true, ApplyToMembers = true)]
    [ComVisible(true)]
    #endregion
    [JsonObject(MemberSerialization.OptIn)]
    public class TravelTime
    {
        [JsonProperty(Required = Required.Always)]
        public double Distance;

        [JsonProperty(Required = Required.Always)]
        public TimeSpan TimeSpan;

        /// <summary>
        /// Gives the duration as a tick count in 100 ns units, so one second yields 10,000,000.
        /// </summary>
        internal long Time => TimeSpan.Ticks;

        #region Constructor
        public TravelTime(TimeSpan time, double distance)
        {
            this.TimeSpan = time;
            this.Distance = distance;
        }

        public TravelTime()
        {
        }
        #endregion Constructor

        internal static readonly TravelTime Zero = new TravelTime(new TimeSpan(0), 0);
    }
}
