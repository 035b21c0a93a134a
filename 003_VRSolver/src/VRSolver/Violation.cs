/*
 * Violations pair a rule kind with route positions, alongside route item kinds and a callback
 * reporting best and current solutions.
 */
namespace VRSolver;

public class Violation
{
    public ViolationType ViolationType;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public int[] RoutePositions = [];

    /// <summary>
    /// Internal, so only this assembly creates violations.
    /// </summary>
    internal Violation()
    {
    }
}

public enum RouteItemType
{
    Start,
    Job,
    End,
}

public enum ViolationType
{
    Window,
    LoadCapacity,
    JobPartOrdering,
    FixedAssignment,
    NonAssignment,
    WindowViolationsCausedByBreaks,
    MaxWorkTime,
    MaxDrivingTime,
    JobPartPairing,
    JobPartRoutePosition,
}

public interface ISolverStatusReceiver
{
    void MessageFromSolver(string message, Solution bestSolution, Solution currentSolution);
}
