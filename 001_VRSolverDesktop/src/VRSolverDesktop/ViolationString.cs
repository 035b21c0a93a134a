/*
 * Pairs a route item with the text describing one of its violations.
 */
using VRSolver;

namespace VRSolverDesktop;

internal class ViolationString
{
    internal ViolationString(RouteItem node, string description)
    {
        Node = node;
        Description = description;
    }
    internal RouteItem Node;
    internal string Description;
}
