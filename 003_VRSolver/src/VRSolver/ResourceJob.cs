/*
 * Pairs a job ID with a resource ID. JsonInclude lets the serializer reach these non-public
 * fields, and both are required.
 */
using System.Text.Json.Serialization;

namespace VRSolver
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    class ResourceJob
    {
        [JsonRequired]
        [JsonInclude]
        internal string JobID;

        [JsonInclude]
        [JsonRequired]
        internal string ResourceID;
    }
}
