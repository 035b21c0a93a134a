/*
 * Wraps a candidate placement of a job in a route together with the objective change it would
 * cause; callers read IsFeasible and ObjectiveFunctionChange, then call DoInsert, which does
 * nothing when the placement is infeasible.
 */
namespace VRSolver {
    [System.Runtime.InteropServices.ComVisible(true)]
    public class JobInsertion {
        private Core.Insertion insertion;
        /// <summary>
        /// Supplied by whoever creates the insertion; this class never computes it.
        /// </summary>
        private double objectiveFunctionChange;
        private Job Job;

        internal JobInsertion(Core.Insertion insertion, double objectiveFunctionChange, Job job) {
            this.insertion = insertion;
            this.objectiveFunctionChange = objectiveFunctionChange;
            this.Job = job;
        }

        public bool IsFeasible {
            get {
                return insertion.IsFeasible();
            }
        }

        public double ObjectiveFunctionChange {
            get {
                return objectiveFunctionChange;
            }
        }

        public void DoInsert() {
            if (insertion.IsFeasible()) {
                insertion.GetRoute().Insert(Job, insertion.GetFirstPosition(), insertion.GetSecondPosition());
            }
        }
    }
}
