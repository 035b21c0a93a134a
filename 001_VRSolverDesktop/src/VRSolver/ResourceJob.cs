/*
 * Pairs a job ID with a resource ID so that Problem can write fixed and excluded assignments to
 * JSON.
 */
using System;
using Newtonsoft.Json;
using System.Reflection;

namespace VRSolver
{
    [Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    [JsonObject(MemberSerialization.OptIn)]
    internal class ResourceJob
    {
        [JsonProperty(Required = Required.Always)]
        internal String JobID;
        [JsonProperty(Required = Required.Always)]
        internal String ResourceID;
    }
}
