/*
 * Works out once for each resource and job whether the job is absent from that resource's
 * NotAssignments, so later checks are lookups by Resource.Index and Job.Index. Changes to
 * NotAssignments after construction do not reach this matrix.
 */
namespace Gating {
	internal class AssignmentMatrix {
		private bool[][] assignable;

		internal AssignmentMatrix(VRSolver.Problem problem) {
			assignable = new bool[problem.Resources.Length][];
			for(int i = 0; i < assignable.Length; i++) {
				bool[] row = new bool[problem.JobsCount];

				VRSolver.Resource resource = problem.Resources[i];
				for(int j = 0; j < problem.JobsCount; j++) {
					row[j] = !resource.NotAssignments.Contains(problem.Jobs[j]);
				}

				assignable[i] = row;
			}
		}

		internal bool IsAssignable(RouteBuilder route, VRSolver.Job job) {
			return IsAssignable(route.VehicleResource, job);
		}

		internal bool IsAssignable(VRSolver.Resource resource, VRSolver.Job job) {
			return assignable[resource.Index][job.Index];
		}
	}
}
