/*
 * Linked node for one job part in a route, holding its arrival time, service duration and a load
 * vector sized to that part's load dimensions.
 */
namespace Gating;

internal class RouteNode
{
  internal RouteNode Previous { get; set; }

  internal RouteNode Next { get; set; }

  internal VRSolver.JobPart JobPart { get; }

  internal long ArrivalTicks { get; set; }

  /// <summary>
  /// Service starts at the later of window start and arrival, so waiting adds to finish; e.g.
  /// window start 100, arrival 80, service 30 gives 130.
  /// </summary>
  internal long FinishTicks => (this.ServiceTicks + System.Math.Max(this.JobPart.WindowStartTicks, this.ArrivalTicks));

  internal long ServiceTicks { get; set; }

  internal LoadVector Load { get; set; }

  internal VRSolver.Location Location => this.JobPart.Loc;

  internal RouteNode(VRSolver.JobPart part)
  {
    JobPart = part;
    this.Load = new LoadVector() {Values = new double[part.Loads.Values.Length]};
  }
}
