// Stand-in for Mapsui (a map renderer not served by NuGet here): only the types and members that
// VRSolverDesktop's MapSuiMapContainer calls. It keeps the map's state (layers, features, viewport)
// and converts between screen and world coordinates; it fetches and draws no tiles.
using Mapsui.Layers;
using Mapsui.Manipulations;

namespace Mapsui
{
    public class MPoint
    {
        public MPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public static implicit operator NetTopologySuite.Geometries.Coordinate(MPoint point) => new(point.X, point.Y);
    }

    public class MRect
    {
        public MRect(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public MPoint Centroid => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);
    }

    public interface IFeature
    {
    }

    public class MapEventArgs : EventArgs
    {
        public MapEventArgs(ScreenPosition screenPosition) => ScreenPosition = screenPosition;

        public ScreenPosition ScreenPosition { get; }
    }

    public class MapInfo
    {
        public IFeature? Feature { get; init; }
        public ScreenPosition ScreenPosition { get; init; }
    }

    public class Viewport
    {
        public double CenterX { get; internal set; }
        public double CenterY { get; internal set; }
        public double Resolution { get; internal set; } = 1;
        public double Width { get; internal set; }
        public double Height { get; internal set; }

        public MPoint ScreenToWorld(ScreenPosition position)
        {
            return new MPoint(CenterX + (position.X - Width / 2) * Resolution, CenterY - (position.Y - Height / 2) * Resolution);
        }

        public ScreenPosition WorldToScreen(MPoint point)
        {
            return new ScreenPosition(Width / 2 + (point.X - CenterX) / Resolution, Height / 2 - (point.Y - CenterY) / Resolution);
        }
    }

    public class Navigator
    {
        // Web-Mercator tile resolutions (metres per pixel) for zoom levels 0 to 20
        private static readonly double[] resolutions = Enumerable.Range(0, 21).Select(level => 156543.03392804097 / Math.Pow(2, level)).ToArray();

        public Viewport Viewport { get; } = new();
        public IReadOnlyList<double> Resolutions => resolutions;

        public void CenterOnAndZoomTo(MPoint center, double resolution)
        {
            Viewport.CenterX = center.X;
            Viewport.CenterY = center.Y;
            Viewport.Resolution = resolution;
        }
    }

    public class Map
    {
        public Navigator Navigator { get; } = new();
        public LayerCollection Layers { get; } = new();
    }
}

namespace Mapsui.Manipulations
{
    public readonly record struct ScreenPosition(double X, double Y);
}

namespace Mapsui.Projections
{
    public static class SphericalMercator
    {
        private const double Radius = 6378137;
        private const double DegreesToRadians = Math.PI / 180;

        public static MPoint FromLonLat(double lon, double lat)
        {
            return new MPoint(lon * DegreesToRadians * Radius, Math.Log(Math.Tan(Math.PI / 4 + lat * DegreesToRadians / 2)) * Radius);
        }

        public static MPoint FromLonLat(MPoint lonLat) => FromLonLat(lonLat.X, lonLat.Y);

        public static (double Lon, double Lat) ToLonLat(double x, double y)
        {
            return (x / Radius / DegreesToRadians, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) / DegreesToRadians);
        }
    }
}
