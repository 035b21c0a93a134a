/*
 * COM-visible enum naming kinds of constraint violation: time windows, load, job-part rules,
 * assignment and work limits.
 */
using System.Runtime.InteropServices;

namespace VRSolver
{
    [ComVisible(true)]
    public enum ViolationType
    {
        /// <summary>
        /// Members take implicit values from 0 in order, so reordering changes numbers COM clients
        /// see.
        /// </summary>
        Window,
        LoadCapacity,
        JobPartOrdering,
        FixedAssignment,
        NonAssignment,
        WindowViolationsCausedByBreaks,
        MaxWorkTime,
        MaxDrivingTime,
        JobPartPairing,
        JobPartRoutePosition
    }
}
