/*
 * Pairs a violation type with its route positions. The array starts empty rather than null.
 */
using System.Runtime.InteropServices;

namespace VRSolver
{
    #region Attributes
    [ComVisible(true)]
    #endregion
    public class Violation
    {
        public ViolationType ViolationType;
        public int[] RoutePositions = new int[0];

        internal Violation()
        {

        }
    }
}
