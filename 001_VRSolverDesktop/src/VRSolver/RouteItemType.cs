/*
 * COM-visible enum marking a route item as Start, Job or End.
 */
using System.Runtime.InteropServices;

namespace VRSolver
{
    [ComVisible(true)]
    public enum RouteItemType
    {
        Start,
        Job,
        End
    }
}
