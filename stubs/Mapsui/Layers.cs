// Stand-in for Mapsui's layers, features, providers and styles and for BruTile's KnownTileSource (see Map.cs): it holds what the
// program puts on the map so that it can be found again; nothing is rendered.
using Mapsui.Styles;

namespace Mapsui.Layers
{
    public interface ILayer
    {
        double Opacity { get; set; }
        IEnumerable<IFeature> GetFeatures();
    }

    public class Layer : ILayer
    {
        public Layer(string name) => Name = name;

        public string Name { get; }
        public double Opacity { get; set; } = 1;
        public Providers.MemoryProvider? DataSource { get; set; }
        public IStyle? Style { get; set; }

        public IEnumerable<IFeature> GetFeatures() => DataSource?.Features ?? Enumerable.Empty<IFeature>();
    }

    public class LayerCollection : IEnumerable<ILayer>
    {
        private readonly List<(ILayer Layer, int Group)> layers = new();

        public void Add(ILayer layer, int group = 0) => layers.Add((layer, group));

        public bool Remove(ILayer layer) => layers.RemoveAll(entry => entry.Layer == layer) > 0;

        public void Clear(int group) => layers.RemoveAll(entry => entry.Group == group);

        public IEnumerator<ILayer> GetEnumerator() => layers.Select(entry => entry.Layer).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PointFeature : IFeature
    {
        private readonly Dictionary<string, object?> fields = new();

        public PointFeature(MPoint point) => Point = point;

        public MPoint Point { get; }
        public MRect Extent => new(Point.X, Point.Y, Point.X, Point.Y);
        public ICollection<IStyle> Styles { get; } = new List<IStyle>();

        public object? this[string key]
        {
            get => fields.TryGetValue(key, out var value) ? value : null;
            set => fields[key] = value;
        }
    }

    public class RasterFeature : IFeature
    {
    }
}

namespace Mapsui.Nts
{
    public class GeometryFeature : IFeature
    {
        public GeometryFeature(NetTopologySuite.Geometries.Geometry geometry) => Geometry = geometry;

        public NetTopologySuite.Geometries.Geometry Geometry { get; }
        public ICollection<IStyle> Styles { get; } = new List<IStyle>();
    }
}

namespace Mapsui.Providers
{
    public class MemoryProvider
    {
        public MemoryProvider(IEnumerable<IFeature> features) => Features = features.ToList();

        public IReadOnlyList<IFeature> Features { get; }
    }
}

namespace Mapsui.Tiling
{
    public static class OpenStreetMap
    {
        /// <summary>The background layer; this stand-in fetches no tiles, so the layer stays empty.</summary>
        public static Layers.ILayer CreateTileLayer(string? userAgent = null) => new Layers.Layer("OpenStreetMap");
    }
}

namespace Mapsui.Styles
{
    public interface IStyle
    {
    }

    public readonly record struct Color(int R, int G, int B, int A = 255)
    {
        public static Color Black => new(0, 0, 0);
        public static Color White => new(255, 255, 255);
        public static Color Gray => new(128, 128, 128);
        public static Color Yellow => new(255, 255, 0);
        public static Color Transparent => new(255, 255, 255, 0);
    }

    public class Brush
    {
        public Brush()
        {
        }

        public Brush(Color color) => Color = color;

        public Color? Color { get; set; }
    }

    public class Pen
    {
        public Color Color { get; set; } = Color.Black;
        public double Width { get; set; } = 1;
    }

    public class VectorStyle : IStyle
    {
        public Brush? Fill { get; set; }
        public Pen? Outline { get; set; }
        public Pen Line { get; set; } = new();
    }

    public class SymbolStyle : VectorStyle
    {
        public double SymbolScale { get; set; } = 1;
    }

    public class LabelStyle : IStyle
    {
        public enum HorizontalAlignmentEnum
        {
            Center,
        }

        public string? Text { get; set; }
        public Brush? BackColor { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
        public HorizontalAlignmentEnum HorizontalAlignment { get; set; }
    }
}

namespace BruTile.Predefined
{
    // Stand-in for BruTile's list of predefined tile sources (BruTile is not served by NuGet here).
    public enum KnownTileSource
    {
        OpenStreetMap,
    }
}
