namespace Gating;

internal class RouteNode
{
  private RouteNode previous;
  private RouteNode next;
  private readonly VRSolver.JobPart jobPart;
  private long arrivalTicks;
  private long serviceTicks;
  private LoadVector load;

  internal RouteNode Previous
  {
    get => previous;
    set => previous = value;
  }

  internal RouteNode Next
  {
    get => next;
    set => next = value;
  }

  internal VRSolver.JobPart JobPart => jobPart;

  internal long ArrivalTicks
  {
    get => arrivalTicks;
    set => arrivalTicks = value;
  }

  internal long FinishTicks => (this.ServiceTicks + System.Math.Max(this.JobPart.WindowStartTicks, this.ArrivalTicks));

  internal long ServiceTicks
  {
    get => serviceTicks;
    set => serviceTicks = value;
  }

  internal LoadVector Load
  {
    get => load;
    set => load = value;
  }

  internal VRSolver.Location Location => this.JobPart.Loc;

  internal RouteNode(VRSolver.JobPart h)
  {
    jobPart = h;
    this.Load = new LoadVector() {Values = new double[h.Loads.Values.Length]};
  }
}
