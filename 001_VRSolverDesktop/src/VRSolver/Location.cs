/*
 * Identifies a place by integer Index, with an optional string ID and coordinates; only Index is
 * required in JSON. The constructors cover full details, index only, and an empty instance whose
 * Index stays -1.
 */
namespace VRSolver {
    using Newtonsoft.Json;
    [JsonObject(MemberSerialization = MemberSerialization.OptIn), System.Runtime.InteropServices.ComVisible(true)]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class Location {
        [JsonProperty(Required = Required.Always)]
        public int Index = -1;
        [JsonProperty(Required = Required.Default)]
        public string ID = "";
        [JsonProperty(Required = Required.Default)]
        public double Lat;
        [JsonProperty(Required = Required.Default)]
        public double Long;
        public Location(string ID, int index, double lat, double lon) {
            this.ID = ID; Index = index; Lat = lat; Long = lon;
        }
        public Location(int index) {
            Index = index;
        }
        public Location() {
        }
    }
}
