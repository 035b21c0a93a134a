// Stand-in for Mapsui's WPF map control (see Map.cs): a plain element that keeps the map, turns mouse
// moves into map pointer events and finds the point feature under a screen position; it draws no map.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mapsui.Layers;
using Mapsui.Manipulations;

namespace Mapsui.UI.Wpf
{
    public class MapControl : Border
    {
        private const double HitRadius = 10;

        public MapControl()
        {
            Background = Brushes.Gainsboro;
            SizeChanged += (sender, e) =>
            {
                Map.Navigator.Viewport.Width = e.NewSize.Width;
                Map.Navigator.Viewport.Height = e.NewSize.Height;
            };
        }

        public Map Map { get; set; } = new();

        public event EventHandler<MapEventArgs>? MapPointerMoved;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var position = e.GetPosition(this);
            MapPointerMoved?.Invoke(this, new MapEventArgs(new ScreenPosition(position.X, position.Y)));
        }

        public MapInfo GetMapInfo(ScreenPosition screenPosition, IEnumerable<ILayer> layers)
        {
            IFeature? nearest = null;
            double nearestDistance = HitRadius;
            foreach (var layer in layers)
            {
                if (layer.Opacity <= 0)
                {
                    continue;
                }
                foreach (var feature in layer.GetFeatures().OfType<PointFeature>())
                {
                    var onScreen = Map.Navigator.Viewport.WorldToScreen(feature.Point);
                    double distance = Math.Sqrt(Math.Pow(onScreen.X - screenPosition.X, 2) + Math.Pow(onScreen.Y - screenPosition.Y, 2));
                    if (distance <= nearestDistance)
                    {
                        nearest = feature;
                        nearestDistance = distance;
                    }
                }
            }
            return new MapInfo { Feature = nearest, ScreenPosition = screenPosition };
        }

        public void Refresh() => InvalidateVisual();
    }
}
