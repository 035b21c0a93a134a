using System.Windows.Media;

namespace VRSolverDesktop
{
    /// <summary>
    /// The visual element is an outlined, filled ellipse with a short ID text
    /// </summary>
    class JobPartVisual : DrawingVisual
    {
        internal Maps.IndexedJobPart Node;
        internal DrawingVisual DropShadow;
        internal int zIndex;
        internal double rowTop;
  
        internal JobPartVisual(Maps.IndexedJobPart node, int rowIndex, int zIndex, double rowTop)
        {
            this.Node = node;
            this.zIndex = zIndex;
            this.rowTop = rowTop;
        }
    }
}
