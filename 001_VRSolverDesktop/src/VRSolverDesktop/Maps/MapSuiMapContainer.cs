/*
 * Draws a vehicle-routing solution on a Mapsui WPF map and handles pointer and mouse input for the
 * main window. Redraw rebuilds the map from an OpenStreetMap tile layer plus one layer that holds
 * every route line, numbered stop, resource start/end marker and unassigned job. HighlightRoute
 * overlays a second layer for a single route and hides the first by setting its opacity to zero.
 * CreateSolutionBrushes must run before either, because drawing looks up colours by job index and
 * resource ID. Point features carry their job part or resource under one shared key, so hovering
 * can show a tooltip.
 */
using BruTile;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI.Wpf;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using VRSolver;
using Brush = Mapsui.Styles.Brush;
using Color = Mapsui.Styles.Color;
using Pen = Mapsui.Styles.Pen;
using Point = System.Windows.Point;

namespace VRSolverDesktop.Maps
{
    class MapSuiMapContainer : IMapContainer
    {
        internal MainWindow mainWindow;
        internal MapControl? mapcontrol { get; private set; }
        private Random rand = new Random(1);
        /// <summary>
        /// One fill brush per job, indexed like Problem.Jobs; used to colour unassigned jobs.
        /// </summary>
        private Brush[] jobPens;
        /// <summary>
        /// Route colours keyed by Resource.ID; every drawing helper looks the resource up here, so
        /// a resource missing from it cannot be drawn.
        /// </summary>
        private Dictionary<string, Brush> routePens;
        const int maxzoomlevel = 18;
        const int minZoomLevel = 1;
        const int zoomStep = 1;
        /// <summary>
        /// Layer holding all routes; its opacity is switched between 0 and 1 while a single route
        /// is highlighted.
        /// </summary>
        private ILayer? hoverlayer;
        private ILayer? highlightlayer;
        /// <summary>
        /// Index into UISolution.IndexedResources, or -1 when nothing is highlighted.
        /// </summary>
        private int highlightedRoute = -1;
        /// <summary>
        /// Used as an index into Navigator.Resolutions, so it must stay within that array.
        /// </summary>
        private int zoomlevel = 9;
        /// <summary>
        /// Key under which each point feature stores its IndexedJobPart or Resource for ShowPopup
        /// to read back.
        /// </summary>
        const string featureId = "object";


        internal MapSuiMapContainer(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // createmap control
            mapcontrol = new MapControl();
            mapcontrol.MouseDown += Mapcontrol_MouseDown;
            mapcontrol.MapPointerMoved += Mapcontrol_MapPointerMoved;
        }

        private void Mapcontrol_MapPointerMoved(object? sender, MapEventArgs e)
        {
            var worldPosition = mapcontrol.Map.Navigator.Viewport.ScreenToWorld(new ScreenPosition(e.ScreenPosition.X, e.ScreenPosition.Y));
            // Hit-tests every map layer at the pointer; the feature found (or none) decides
            // whether the tooltip is shown or hidden.
            var info = mapcontrol.GetMapInfo(new ScreenPosition(e.ScreenPosition.X, e.ScreenPosition.Y), mapcontrol.Map.Layers);
            ShowPopup((info?.Feature), info.ScreenPosition);
        }

        private void Mapcontrol_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                var p = e.GetPosition(mapcontrol);
                var xy = mapcontrol.Map.Navigator.Viewport.ScreenToWorld(new ScreenPosition(p.X, p.Y));
                // ToLonLat returns (longitude, latitude), so the next line prints them as
                // "latitude,longitude".
                var latlng = SphericalMercator.ToLonLat(xy.X, xy.Y);
                Console.WriteLine(latlng.Item2.ToString() + "," + latlng.Item1.ToString());
            }
            if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                mainWindow.ShowContextMenu();
            }
        }

        private void ShowPopup(IFeature? feature, ScreenPosition point)
        {
            // Tiles come back as raster features, so hovering over bare map hides the popup.
            if (feature == null || feature is RasterFeature)
            {
                mainWindow.mapFooter.HideMapPopup();
                return;
            }
            // Only point features get a tooltip; pointing at a route line changes nothing.
            if (feature is PointFeature pf)
            {
                var o = pf[featureId];
                if (o == null)
                {
                    mainWindow.mapFooter.HideMapPopup();
                    return;
                }
                // The popup is anchored at the feature's centre converted to screen pixels, then
                // offset 12 px right and down so it does not cover the marker.
                var pt = mapcontrol.Map.Navigator.Viewport.WorldToScreen(pf.Extent.Centroid);
                string text;
                if (o is IndexedJobPart jobPart)
                {
                    text = Util.GetToolTip((jobPart).Job.Parts[(jobPart).Index], jobPart.Index);
                }
                else if (o is Resource resource)
                {
                    text = Util.GetResourceDesc(resource);
                }
                else
                {
                    text = o.ToString();
                }
                mainWindow.mapFooter.ShowToolTipPopup(text, new Point(pt.X+12, pt.Y+12));
                return;
            }
        }

        private void Zoom(int level)
        {
            // Only the lower bound is enforced here; ZoomIn applies the upper bound itself.
            if (level < minZoomLevel)
            {
                level = minZoomLevel;
            }
            ZoomToLevel(level);
        }

        public FrameworkElement MainElement
        {
            get
            {
                return mapcontrol;
            }
        }

        public bool ZoomToLevel(double level)
        {
            // Keeps the current viewport centre and truncates the level, e.g. 9.7 becomes 9.
            return ZoomToLevel((int)level, new MPoint(mapcontrol.Map.Navigator.Viewport.CenterX, mapcontrol.Map.Navigator.Viewport.CenterY));
        }
        public bool ZoomToLevel(double level, MPoint pt)
        {
            zoomlevel = (int)level;
            mapcontrol.Map.Navigator.CenterOnAndZoomTo(pt, mapcontrol.Map.Navigator.Resolutions[zoomlevel]);
            return true;
        }

        public void HighlightRoute(int routeindex)
        {
            HighlightRoute(routeindex, true);
        }

        public void HighlightRoute(int routeindex, bool showSchedule)
        { 
            // Asking again for the route already highlighted does nothing; Redraw resets the index
            // to -1 to force a rebuild.
            if (this.highlightedRoute == routeindex)
            {
                return;
            }
            // Only one highlight layer exists at a time; the previous one is dropped before a new
            // one is built.
            if (highlightlayer != null)
            {
                mapcontrol.Map.Layers.Remove(highlightlayer);
            }
            // The route index selects from IndexedResources, not from Problem.Resources.
            var uires = mainWindow.UISolution.IndexedResources[routeindex];
            var res = uires.Resource;
            RouteItem[] details = mainWindow.UISolution.Solution.GetDetailedRoute(res);
            var features = new List<IFeature>();
            AddRouteLinesFeature(res, details, features);
            AddResourceFeatures(res, features);
            AddRouteJobsFeature(res, details, features);      
            // add the layer
            highlightlayer = new Layer("highlightlayer")
            {
                DataSource = new MemoryProvider(features),
                Style = null
            };
            mapcontrol.Map.Layers.Add(highlightlayer, 0);
            // The all-routes layer stays in the map but invisible, so DehighlightRoute can restore
            // it just by setting the opacity back.
            hoverlayer.Opacity = 0;
            this.highlightedRoute = routeindex;
            if (showSchedule)
            {
                mainWindow.mapFooter.HighlightRoute(uires);
            }
            mapcontrol.Refresh();
        }

        public void DehighlightRoute()
        {
            if (highlightedRoute < 0)
            {
                return;
            }
            // Both layers stay in the map; only opacity changes, and the next HighlightRoute
            // removes the old highlight layer.
            this.hoverlayer.Opacity = 1;
            highlightlayer.Opacity = 0;
            this.highlightedRoute = -1;
            mainWindow.mapFooter.DehighlightRoute();
        }

        public void ZoomOut()
        {
            // At level 1 this stays at 1; otherwise it drops one step.
            Zoom(Math.Max(minZoomLevel, zoomlevel - zoomStep));
        }

        public void ZoomIn()
        {
            // From 17 this goes to 18; at 18 it returns and the level is unchanged.
            if (zoomlevel + zoomStep > maxzoomlevel)
            { 
                return;
            }
            else
            {
                Zoom(zoomlevel + zoomStep);
            }
        }

        public double Height
        {
            get { return mapcontrol.ActualHeight; }
        }

        public void CreateSolutionBrushes()
        {
            Solution solution = this.mainWindow.UISolution.Solution;
            // With no solution the existing brushes are left as they are.
            if (solution == null)
            {
                return;
            }
            jobPens = new Brush[solution.Problem.Jobs.Length];
            routePens = new Dictionary<string, Brush>();

            for (int i = 0; i < solution.Problem.Jobs.Length; i++)
            {
                this.jobPens[i] = new Brush(ConvertColor(mainWindow.UISolution.JobColors[i]));
            }
            for (int i = 0; i < this.mainWindow.UISolution.IndexedResources.Length; ++i)
            {
                UIResource uires = this.mainWindow.UISolution.IndexedResources[i];
                // Dictionary.Add throws if two resources share an ID; the colour is picked by the
                // resource's own Index, not by the loop counter.
                routePens.Add(uires.Resource.ID, new Brush(ConvertColor(this.mainWindow.UISolution.ResourceColors[uires.Index])));
            }
        }


        public void Redraw()
        {
            // Each redraw starts again from the base map, using the user agent set in the options
            // dialog for tile requests.
            mapcontrol.Map.Layers.Clear(0);
            mapcontrol.Map.Layers.Add(OpenStreetMap.CreateTileLayer(MainWindow.optionsDialog.UserAgent));

            var solution = mainWindow.UISolution.Solution;
            if (solution == null)
            {
                // Without a solution only the tile layer is added.
                return;
            }
            var Styles = mainWindow.Styles;
            var problem = solution.Problem;
            var features = new List<IFeature>();

            // draw routes
            for (int resindex = 0; resindex < problem.Resources.Length; resindex++)
            {
                // Every resource's route is drawn in that resource's colour, lines first, then its
                // numbered stops.
                var route = solution.GetDetailedRoute(problem.Resources[resindex]);
                var res = problem.Resources[resindex];
                AddRouteLinesFeature(res, route, features);
                AddRouteJobsFeature(res, route, features);
            }

            // start/end
            for (int resindex = 0; resindex < problem.Resources.Length; resindex++)
            {
                // Start and end markers are added for every resource, after all route features.
                AddResourceFeatures(problem.Resources[resindex], features);
            }

            // draw unroutechedjobs
            for (int jind = 0; jind < solution.Problem.Jobs.Length; jind++)
            {
                var job = solution.Problem.Jobs[jind];
                // Assigned jobs already appear on their routes; only unassigned ones are drawn
                // here, labelled "?" in the job's own colour.
                if (solution.IsJobAssigned(job))
                {
                    continue;
                }
                var pen = this.jobPens[jind];
                for (int jpind = 0; jpind < job.Parts.Length; jpind++)
                {
                    var jp = job.Parts[jpind];
                    if (jp.HasNoLocation)
                    {
                        continue;
                    }

                    this.AddJobPartFeature(new IndexedJobPart(job, jpind), features, "?", pen);
                }
            }

            hoverlayer = new Layer("Hover Layer")
            {
                DataSource = new MemoryProvider(features),
                Style = null
            };

            mapcontrol.Map.Layers.Add(hoverlayer, 0);

            // A highlight from before the redraw is rebuilt against the new data; clearing the
            // index first stops HighlightRoute from treating it as a repeat and returning early.
            int fromhighlight = this.highlightedRoute;
            if (fromhighlight >= 0)
            {
                this.highlightedRoute = -1;
                this.HighlightRoute(fromhighlight);
            }

            mapcontrol.Refresh();
        }

        /// <summary>
        /// Labels each stop on a route with a visit number, skipping the first and last items (the
        /// route's start and end). The number goes up only when the location index changes, so
        /// parts at one place share a label: with the start at location 5 and stops at 7, 7, 9, the
        /// labels are 1, 1, 2. A first stop at the start's own location is labelled 0. A missing
        /// location counts as index -1.
        /// </summary>
        void AddRouteJobsFeature(Resource resource, RouteItem[] r, List<IFeature> features)
        {
            // A route of two items or fewer has no stops between start and end.
            if (r.Length <= 2)
            {
                return;
            }
            int lastlindex = r[0].JobPart.Loc == null ? -1 : r[0].JobPart.Loc.Index;
            int goNo = 0;
            for (int ri = 1; ri < r.Length - 1; ++ri)
            {
                var item = r[ri];
                var jobPart = item.JobPart;
                var lid = jobPart.Loc == null ? -1 : jobPart.Loc.Index;
                if (lid != lastlindex)
                {
                    goNo++;
                }
                lastlindex = lid;

                AddJobPartFeature(new IndexedJobPart(item.Job, item.JobPartIndex), features, goNo.ToString(), this.routePens[resource.ID]);

                // An End item before the last array slot ends the loop early.
                if (item.ItemType == RouteItemType.End)
                {
                    break;
                }
            }
        }

        private void AddJobPartFeature(IndexedJobPart idxjobpart, List<IFeature> features, string text, Brush pen)
        {
            // Parts without a location cannot be placed on the map and are skipped silently.
            if (idxjobpart.JobPart.HasNoLocation)
            {
                return;
            }
            var jobPart = idxjobpart.Job.Parts[idxjobpart.Index];
            // Lon/lat converts to spherical-mercator metres to match the tile layer's coordinates.
            var pointFeature = new PointFeature(SphericalMercator.FromLonLat(jobPart.Loc.Long, jobPart.Loc.Lat));
            // Stores the part so ShowPopup can build its tooltip from it.
            pointFeature[featureId] = idxjobpart;
            pointFeature.Styles.Add(new SymbolStyle { SymbolScale = 0.9f, Fill = pen, Outline = new Pen {Color = Mapsui.Styles.Color.Gray } });
            pointFeature.Styles.Add(new LabelStyle
            {
                Text = text,
                BackColor = new Brush { Color = Mapsui.Styles.Color.Transparent },
                ForeColor = Mapsui.Styles.Color.White,
                HorizontalAlignment = Mapsui.Styles.LabelStyle.HorizontalAlignmentEnum.Center
            });
            features.Add(pointFeature);
        }

        /// <summary>
        /// Draws a resource marker as stacked circles: a yellow ring at scale 0.9, the route colour
        /// at 0.8, a black centre at 0.5, and a white centred label on top.
        /// </summary>
        private void AddResourceFeature(List<IFeature> features, Brush brush, string label, MPoint coord, Resource res)
        {
            PointFeature feature = new PointFeature(coord)
            {
                [featureId] = res
            };
            feature.Styles.Add(new SymbolStyle { SymbolScale = 0.9f, Fill = null, Outline = new Pen { Color = Mapsui.Styles.Color.Yellow } });
            feature.Styles.Add(new SymbolStyle { SymbolScale = 0.8f, Fill = brush });
            feature.Styles.Add(new SymbolStyle { SymbolScale = 0.5, Fill = new Brush { Color = Mapsui.Styles.Color.Black } });
            feature.Styles.Add(new LabelStyle
            {
                
                Text = label,
                BackColor = new Brush { Color = Mapsui.Styles.Color.Transparent},
                ForeColor = Mapsui.Styles.Color.White,
                HorizontalAlignment = Mapsui.Styles.LabelStyle.HorizontalAlignmentEnum.Center
            });
            features.Add(feature);
        }

        private void AddResourceFeatures(Resource res, List<IFeature> features)
        {
            var pen = this.routePens[res.ID];
            //start
            AddResourceFeature(features, pen, "S", SphericalMercator.FromLonLat(new MPoint(res.StartLocation.Long, res.StartLocation.Lat)), res);
            // An end marker is added only when the end differs from the start in latitude or
            // longitude; otherwise the single "S" marker serves both.
            if (res.EndLocation.Lat != res.StartLocation.Lat || res.EndLocation.Long != res.StartLocation.Long)
            {
                AddResourceFeature(features, pen, "E", SphericalMercator.FromLonLat(new MPoint(res.EndLocation.Long, res.EndLocation.Lat)), res);
            }
        }

        void AddRouteLinesFeature(Resource resource, RouteItem[] r, List<IFeature> features)
        {
            if (r.Length <= 2)
            {
                return;
            }
            var pen = this.routePens[resource.ID];
            var list = new List<Coordinate>();
            // Follows the items' Next links from the first item rather than the array, keeping
            // only items with a location, and stops after the End item.
            for (var r1 = r[0]; r1 != null; r1 = r1.Next)
            {
                if (!r1.JobPart.HasNoLocation)
                {
                    list.Add(new Coordinate(SphericalMercator.FromLonLat(r1.JobPart.Loc.Long, r1.JobPart.Loc.Lat)));
                }
                if (r1.ItemType == RouteItemType.End)
                {
                    break;
                }
            }
            var lineString = new GeometryFeature(new LineString(list.ToArray()));
            // The polyline is drawn 2 px wide in the route's colour with no fill or outline.
            lineString.Styles.Add(new VectorStyle { Fill = null, Outline = null, Line = { Width = 2, Color = pen.Color.Value } });
            features.Add(lineString);
        }

        public void Redraw(UIResource[] resourcesUpdated)
        {
            // The list of changed resources is ignored; the whole map is rebuilt.
            Redraw();
        }

        public void NewSolutionLoaded(bool centermap)
        {
            if (centermap)
            {
                CenterOnSolution();
            }
        }

        /// <summary>
        /// Centres on the first resource's start location at the current zoom level; a problem with
        /// no resources leaves the view as it is.
        /// </summary>
        private void CenterOnSolution()
        {
            if (this.mainWindow.UISolution == null)
                return;
            if (this.mainWindow.UISolution.Solution.Problem.Resources.Length > 0)
            {
                var res = this.mainWindow.UISolution.Solution.Problem.Resources[0];
                var posres = SphericalMercator.FromLonLat(new MPoint(res.StartLocation.Long, res.StartLocation.Lat));
                ZoomToLevel(zoomlevel, posres);
            }
        }

        private static Color ConvertColor(System.Windows.Media.Color c)
        {
            // Copies the red, green, blue and alpha channels unchanged from a WPF colour into a
            // Mapsui colour.
            return new Color(c.R, c.G, c.B, c.A);
        }
    }

    /// <summary>
    /// Pairs a job with one part index, so a single map feature can point at one part and still
    /// reach its job.
    /// </summary>
    class IndexedJobPart
    {
        internal Job Job;
        internal int Index;
        internal IndexedJobPart(Job job, int index)
        {
            Job = job;
            Index = index;
        }

        internal JobPart JobPart
        {
            // Reads the part from the job's Parts array on every access.
            get { return Job.Parts[Index]; }
        }
    }
}
