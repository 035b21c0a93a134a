/*
 * Describes one stop of a job: location, hard time window, optional soft window close, service
 * time, load changes and placement flags, read from JSON by opt-in serialization. Times are stored
 * as tick counts in internal fields, and the DateTime and TimeSpan properties convert to and from
 * those ticks, so solver code can compare plain longs. GetJobTime scales service time by a
 * resource's multiplier, and IsArrivalFeasible checks an arrival against the window close.
 */
namespace VRSolver {
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true), System.Runtime.InteropServices.ComVisible(true)]
    public class JobPart {

        public enum RoutePosition {
            BetweenStartAndEnd, AfterEndNoLocation
        }

        public enum SpecialType {
            None, BreakWindow
        }

        [JsonProperty(Required = Required.Always)]
        public String ID {
            get;
            set;
        } = "";

        [JsonProperty(Required = Required.Always)]
        public Location Loc {
            get;
            set;
        } = new Location(-1);

        /// <summary>
        /// The setter keeps only the ticks in WindowStartTicks, so the getter rebuilds a DateTime
        /// with Kind Unspecified whatever Kind was assigned.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public System.DateTime WindowOpen {
            get {
                return new System.DateTime(WindowStartTicks);
            }
            set {
                WindowStartTicks = value.Ticks;
            }
        }

        [JsonProperty(Required = Required.Always)]
        public System.DateTime WindowClose {
            get {
                return new System.DateTime(WindowEndTicks);
            }
            set {
                WindowEndTicks = value.Ticks;
            }
        }

        /// <summary>
        /// Optional in JSON; when absent, SoftWindowEndTicks stays 0 and the getter returns
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public System.DateTime SoftWindowClose {
            get {
                return new System.DateTime(SoftWindowEndTicks);
            }
            set {
                SoftWindowEndTicks = value.Ticks;
            }
        }

        [JsonProperty(Required = Required.Default)]
        public bool SoftWindowIsUsed {
            get; set;
        }

        [JsonProperty(Required = Required.Always)]
        public System.TimeSpan JobTime {
            get {
                return new System.TimeSpan(JobTimeTicks);
            }
            set {
                JobTimeTicks = value.Ticks;
            }
        }

        [JsonProperty(Required = Required.Default)]
        public RoutePosition Position {
            get;
            set;
        }

        [JsonProperty(Required = Required.Default)]
        public SpecialType Type {
            get;
            set;
        }

        [JsonProperty(Required = Required.Default)]
        public string Label {
            get;
            set;
        } = "";

        [JsonProperty(Required = Required.Default)]
        public string ExternalID {
            get;
            set;
        } = "";

        /// <summary>
        /// Not serialized; ToString prints it after the job index.
        /// </summary>
        internal int PartIndex;

        [JsonProperty(Required = Required.Default)]
        public Dictionary<string, double> LoadChange {
            get;
            set;
        } = new Dictionary<string, double>();

        /// <summary>
        /// Not serialized, so it starts as an empty LoadVector.
        /// </summary>
        internal Core.LoadVector Loads {
            get;
            set;
        } = new Core.LoadVector();

        internal long JobTimeTicks = 0;

        /// <summary>
        /// Either condition counts: a part placed after the route end, or any break window
        /// regardless of Position.
        /// </summary>
        public bool HasNoLocation {
            get {
                return Position == RoutePosition.AfterEndNoLocation || Type == SpecialType.BreakWindow;
            }
        }

        internal long WindowStartTicks = 0;
        internal long WindowEndTicks;
        internal long SoftWindowEndTicks;

        internal Job Job {
            get;
            set;
        }

        /// <summary>
        /// Rounds half away from zero: 3 ticks with a multiplier of 0.5 gives 1.5, which becomes 2,
        /// and -1.5 would become -2.
        /// </summary>
        internal long GetJobTime(Resource resource) {
            double value = (double)(JobTimeTicks * resource.ServiceTimeMultiplier);
            return (long)(value + (value >= 0 ? 0.5 : -0.5));
        }

        /// <summary>
        /// Only the close is tested, inclusively: arrival equal to WindowEndTicks passes, and an
        /// arrival before the window opens is not rejected here.
        /// </summary>
        internal bool IsArrivalFeasible(long arrivalTime) {
            return WindowEndTicks >= arrivalTime;
        }

        /// <summary>
        /// Output looks like jobIndex[partIndex][loads]; Job must already be set because its Index
        /// is read, while a null Loads just prints empty brackets.
        /// </summary>
        public override string ToString() {
            return this.Job.Index.ToString() + "[" + PartIndex.ToString() + "][" + Loads?.ToString() + "]";
        }
    }
}
