/*
 * Pairs one resource with its solution and turns that resource's route metrics into the nine
 * display strings of a resource table row.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using VRSolver;

namespace VRSolverDesktop {
    internal class TableDataRow {
        private UIResource uires;
        private UISolution sol;
        internal TableDataRow(UIResource uires, UISolution sol) {
            this.uires = uires;
            this.sol = sol;
        }

        /// <summary>
        /// Metrics are fetched again on each call, so the values follow the current solution.
        /// Duration totals in ticks are cut down to whole minutes, and weights above 100000 show as
        /// "∞".
        /// </summary>
        internal string[] GetValues() {
            var m = sol.Solution.GetRouteMetrics(uires.Resource);
            var arr = new string[] {
                MainWindow.GetReportID(uires.Resource),
                m.JobsCount.ToString(),
                m.TotalDistance.ToString("0.0"),
                Util.GetDurationLabel((int)Util.TicksToMinutes(m.WorkTimeTotal)),
                Util.GetDurationLabel((int)Util.TicksToMinutes(m.DrivingTimeTotal)),
                Util.GetDurationLabel((int)Util.TicksToMinutes(m.IdleTimeTotal)),
                Util.GetDurationLabel((int)Util.TicksToMinutes(m.LateTimeTotal)),
                (m.JobWeightTotal > 100000 ? "∞" : m.JobWeightTotal.ToString("0.00")),
                Util.GetDurationLabel((int)Util.TicksToMinutes(m.JobTimeTotal))
            };
            return arr;
        }
    }
}
