/*
 * Holds one evaluated insertion: its route, cost, feasibility and start ticks, plus a part
 * sequence allocated at the given length.
 */
namespace Gating {
	internal class InsertionCandidate {
		internal RouteBuilder Route { get; set; } = null!;
		internal double Cost { get; set; }
		internal VRSolver.JobPart[] Sequence { get; set; }
		internal bool IsFeasible { get; set; }
		internal long StartTicks { get; set; }

		internal InsertionCandidate(int length) {
			Sequence = new VRSolver.JobPart[length];
		}
	}
}
