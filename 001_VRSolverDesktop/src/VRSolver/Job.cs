/*
 * Holds one routing job read from JSON by opt-in serialization: an ID, its ordered parts and the
 * weight of leaving it unassigned, all three required in the input.
 */
namespace VRSolver {
    using Newtonsoft.Json;
    using System;

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true), System.Runtime.InteropServices.ComVisible(true)]
    public class Job {
        [JsonProperty(Required = Required.Always)]
        public String ID {
            get;
            set;
        }
        [JsonProperty(Required = Required.Always)]
        public JobPart[] Parts {
            get;
            set;
        }

        [JsonProperty(Required = Required.Always)]
        public double UnassignedWeight {
            get;
            set;
        } = 100000;

        /// <summary>
        /// Not serialized; JobPart.ToString prints it as the job's number.
        /// </summary>
        internal int Index {
            get;
            set;
        }
    }
}
