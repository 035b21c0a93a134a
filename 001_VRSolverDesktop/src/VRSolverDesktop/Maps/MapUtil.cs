/*
 * Declares the map operations the main window relies on: the hosted WPF element and height, zoom,
 * route highlighting with optional schedule display, colour setup, redraws and reaction to new
 * solutions.
 */
using System.Windows;

namespace VRSolverDesktop.Maps
{
    interface IMapContainer
    {
        public FrameworkElement MainElement { get; }
        public double Height { get; }
        public void DehighlightRoute();
        public void HighlightRoute(int route);
        public void HighlightRoute(int route, bool showSchedule);
        public void ZoomOut();
        public void ZoomIn();
        public bool ZoomToLevel(double newlevel);
        public void CreateSolutionBrushes();
        public void Redraw();
        public void Redraw(UIResource[] resourcesUpdated);
        public void NewSolutionLoaded(bool centermap);
    }
}
