/*
 * Hosts the map control and its footer on the root canvas and keeps both matched to this element's
 * layout. Both are added once at construction. Each draw gives them the full container size and
 * the same origin, so the footer covers the same rectangle as the map and, being added later, sits
 * above it.
 */
using SimpleFramework;
using SimpleFramework.Media;

namespace VRSolverDesktop;

internal class MapWrapper : SimpleFrameworkElement
{
    private VRSolverDesktop.Maps.IMapContainer mapContainer;

    private MapFooter mapFooter;

    public MapWrapper(System.Windows.Controls.Canvas rootCanvas, VRSolverDesktop.Maps.IMapContainer mapContainer, MapFooter mapFooter)
    {
        this.mapContainer = mapContainer;
        this.mapFooter = mapFooter;
        rootCanvas.Children.Add(mapContainer.MainElement);
        rootCanvas.Children.Add(mapFooter);
    }

    protected override void OnDraw(SPoint oldOrigin, SSize oldContainerSize, SPoint newOrigin, SSize newContainerSize)
    {
        mapContainer.MainElement.Width = newContainerSize.Width;
        mapContainer.MainElement.Height = newContainerSize.Height;
        System.Windows.Controls.Canvas.SetLeft(mapContainer.MainElement, newOrigin.X);
        System.Windows.Controls.Canvas.SetTop(mapContainer.MainElement, newOrigin.Y);
        mapFooter.Width = newContainerSize.Width;
        mapFooter.Height = newContainerSize.Height;
        System.Windows.Controls.Canvas.SetLeft(mapFooter, newOrigin.X);
        System.Windows.Controls.Canvas.SetTop(mapFooter, newOrigin.Y);
    }
}
