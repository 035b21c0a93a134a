/*
 * Hosts the desktop route-planning window. It lays out the info panel, map, jobs panel, resource
 * table and route panel on one canvas, separated by draggable splitters. Loading a solution
 * rebuilds every panel through CreateView, then sizes and places them with UpdateViewportSizes and
 * UpdateContainerPositions; both do nothing until IsSolutionOpen is set. Solving runs on a
 * SolverThread against a clone of the current solution. Status and completion callbacks are
 * marshalled back onto the UI dispatcher before they touch any control. Export handlers write the
 * current solution as a problem file, a .sol file, tab-separated text or an Excel workbook.
 */
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Media;
using System.ComponentModel;

using OfficeOpenXml;

using Microsoft.Win32;


using NetTopologySuite.Geometries;

using ProblemLoader;
using OfficeOpenXml.Drawing;
using VRSolver;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VRSolverDesktop.Maps;
using VRSolverDesktop.Windows;
using System.Text.Json;
using System.Windows.Media.Animation;


namespace VRSolverDesktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used as the window caption. The constructor sets it.
        /// </summary>
        public const string AppTitle = "VRSolverDesktop";

        /// <summary>
        /// Typed delegate for SolverFinished, so a call arriving from the solver thread can be
        /// re-posted to the window's dispatcher with BeginInvoke.
        /// </summary>
        private delegate void SolverStatusCallback(string message, Solution solution);
        
        /// <summary>
        /// Same marshalling signature as SolverStatusCallback, with an extra current-solution
        /// argument.
        /// </summary>
        private delegate void SolverStatusCallback2(string message, Solution solution, Solution currentSolution);
        /// <summary>
        /// Matches the solver's status event handler, so Solver_SolverStatusUpdated can re-post
        /// itself onto the solving dialog's dispatcher.
        /// </summary>
        private delegate void SolverStatusCallback3(object sender, SolverStatusUpdatedArgs e);

        #region Member variables

        /// <summary>
        /// The map view. CreateView replaces it, like every panel below, each time a solution
        /// loads. Code that reaches panels through the window must not keep references across
        /// loads.
        /// </summary>
        internal Maps.IMapContainer mapContainer;


        internal MapFooter mapFooter { get; private set; }
        internal InfoPanel infoPanel { get; private set; }
        internal JobsPanel jobsPanel { get; private set; }


        /// <summary>
        /// The three vertical splitters and the horizontal one own the layout geometry: their Left
        /// and Top values are what UpdateViewportSizes and UpdateContainerPositions turn into panel
        /// sizes and canvas positions.
        /// </summary>
        internal VerticalSplitter leftTopVertSplitter;
        internal VerticalSplitter rightTopVertSplitter;
        internal VerticalSplitter leftBottomVertSplitter;
        internal HorizontalSplitter mapHorizSplitter;

        /// <summary>
        /// Each scrollable panel is hosted in its own ScrollViewer so splitter drags only resize
        /// the viewer, not the panel content.
        /// </summary>
        internal ScrollViewer infoPanelScrollViewer;
        internal ScrollViewer jobsPanelScrollViewer;

        internal ScrollViewer routesPanelScrollViewer;
        /// <summary>
        /// Scrollbars on this viewer are hidden. Its vertical offset is driven by the routes panel
        /// through the ScrollChanged handlers, so the two stay row-aligned.
        /// </summary>
        internal ScrollViewer resourcesTableScrollViewer;

        internal ResourceTable ResourcesTable;
        /// <summary>
        /// Header strip drawn above the route panel. It is kept at least MinRoutePanelHeaderSize
        /// tall when zoomed out.
        /// </summary>
        RoutePanelHeader routePanelHeader;
        internal Specs Specs;
        internal Styles Styles { get; private set; }

        internal RoutePanel routePanel;

        /// <summary>
        /// Zoom buttons float over the top-left corner of the route panel. UpdateContainerPositions
        /// re-places them after every layout change.
        /// </summary>
        Button zoominButton;
        Button zoomoutButton;

        /// <summary>
        /// Wraps the loaded Solution with indexed resources. LoadSolution rebuilds it on every
        /// load, reading the resource sort option at that moment.
        /// </summary>
        internal UISolution UISolution { get; private set; }



        private SaveFileDialog saveFileDialog;
        /// <summary>
        /// The open-problem and start-solver dialogs are created on first use and then reused for
        /// the window's lifetime.
        /// </summary>
        private VRSolverDesktop.Windows.OpenProblemWindow openProblemDialog;
        /// <summary>
        /// Shared across the application and built when the type is first used, so options survive
        /// reloading solutions. FormatNum and several panels read it statically.
        /// </summary>
        internal static VRSolverDesktop.Windows.OptionsDialog optionsDialog = new VRSolverDesktop.Windows.OptionsDialog();
        private StartSolverDialog startSolverDialog;
        private VRSolverDesktop.Windows.SolvingWindow solvingDialog;
        
        /// <summary>
        /// Controls whether ShowContextMenu includes the Options entry and its separator.
        /// </summary>
        private bool AllowOptions = true;
        internal bool showRouteSchedulePopup = true;


        /// <summary>
        /// Set by the first LoadSolution. Until then the layout methods return early, because the
        /// panels and splitters they touch do not exist yet.
        /// </summary>
        private bool IsSolutionOpen = false;

        private bool highContrast = false;
        /// <summary>
        /// Minimum on-screen height of the route panel header. Below it the header is padded, so
        /// hovering over it still registers when zoomed out.
        /// </summary>
        internal double MinRoutePanelHeaderSize = 30.0;



        //Preferred initial sizes
        private double PreferredInitialWindowWidth = 1200f;
        /// <summary>
        /// These "initial" values feed CreateView. SavePanelSizes overwrites them with the live
        /// layout before a reload, so a new solution opens with the user's current splitter
        /// positions.
        /// </summary>
        private double PreferredInitialWindowHeight = 900f;
        private double LeftTopPanelInitialWidth = 250f;
        private double LeftBottomPanelInitialWidth = 250f;
        private double RightPanelInitialWidth = 200f;
        private double InitialMapHeight = 500;
        /// <summary>
        /// Map width left after the two side panels. With the defaults, 1200 - (250 + 200) = 750.
        /// </summary>
        private double InitialMapWidth => this.PreferredInitialWindowWidth - (this.LeftTopPanelInitialWidth + this.RightPanelInitialWidth);


        /// <summary>
        /// Grouping pattern with up to seven optional decimals; for example 1234.5 renders as
        /// 1,234.5.
        /// </summary>
        internal const string CustomNumberFormat = "#,##0.#######";

        /// <summary>
        /// Remembered so SaveSolution can record the problem file's path relative to the saved .sol
        /// file.
        /// </summary>
        internal LoadedProblem lastLoadedProblem = null;

        /// <summary>
        /// Registered under the name "ZoomingLevel". Any change to it is routed through ZoomToLevel
        /// by OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty ZoomingProperty = DependencyProperty.Register("ZoomingLevel", typeof(double), typeof(MainWindow));

        /// <summary>
        /// Lowest scale the route panel and resource table may be zoomed to. Every zoom path clamps
        /// to it.
        /// </summary>
        private double minZoomLevel = 0.04;

        /// <summary>
        /// The route panel scale is read from X only. ZoomToLevel always writes X and Y together,
        /// so they stay equal.
        /// </summary>
        private double CurrentScale => this.routePanel.Scale.ScaleX;


        #endregion


        /// <summary>
        /// Captured once in the constructor from the window's DPI, for use in text measurement
        /// elsewhere.
        /// </summary>
        internal static float PixelsPerDip { get; set; }



        #region Constructor(s)

        /// <summary>
        /// Builds the window shell only; panels are not created until a solution loads. Any
        /// exception during setup is shown in a modal error box, after which the process exits with
        /// code 1 instead of running with a half-built window.
        /// </summary>
        public MainWindow()
        {

            try
            {
                this.InitializeComponent();
                this.Styles = new Styles(highContrast);
                this.Specs = new Specs();

                this.mainCanvas.Background = this.Styles.BackgroundBrush;

                this.Loaded += MainWindow_Loaded;
                this.Closing += MainWindow_Closing;
                // Caps the window 80 pixels short of the primary screen in each direction. On a
                // 1024×768 screen this gives 944×688 instead of the preferred 1200×900.
                this.Width = Math.Min(this.PreferredInitialWindowWidth, SystemParameters.PrimaryScreenWidth - 80);
                this.Height = Math.Min(this.PreferredInitialWindowHeight, SystemParameters.PrimaryScreenHeight - 80);

                // Clipping keeps panels scaled past their viewers, or dragged splitters, from
                // painting outside the border.
                this.mainBorder.ClipToBounds = true;
                this.mainBorder.Margin = new Thickness(0, 8, 0, 0);
                this.Title = AppTitle;
                MainWindow.PixelsPerDip = (float)VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch (Exception ex)
            {
                VRSolverDesktop.Windows.MessageWindow msg = new VRSolverDesktop.Windows.MessageWindow(new string[] { "OK" }, 0, 0)
                {
                    Title = "Error",
                    textBox = { Text = App.GetErrorMessage(ex) },
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = true,
                };
                msg.ShowDialog();

                Environment.Exit(1);
            }
        }

        #endregion

        #region Methods

        #region GUI methods

        //called when a new solution has been loaded
        private void CreateView()
        {
            // Discards the previous view entirely. Every panel, scroll viewer, splitter and button
            // below is a new instance, so their old event subscriptions go with them.
            this.mainCanvas.Children.Clear();

            this.infoPanel = new InfoPanel(this);
            this.jobsPanel = new JobsPanel(this);
            this.routePanel = new RoutePanel(this);
            this.mapContainer = new Maps.MapSuiMapContainer(this);
            this.mapFooter = new MapFooter(this);
            this.routePanelHeader = new RoutePanelHeader(this);
            // The route header and the resource table header share one height spec, so the two
            // header rows line up across the left splitter.
            this.routePanelHeader.HeaderHeight = this.Specs.EmployeeTableHeaderHeight;

            this.infoPanelScrollViewer = new ScrollViewer();
            this.infoPanelScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.infoPanelScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.infoPanelScrollViewer.Content = this.infoPanel;
            this.infoPanelScrollViewer.PreviewMouseDown += InfoPanelScrollViewer_PreviewMouseDown;

            this.jobsPanelScrollViewer = new ScrollViewer();
            this.jobsPanelScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.jobsPanelScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.jobsPanelScrollViewer.Content = this.jobsPanel;

            this.routesPanelScrollViewer = new ScrollViewer();
            this.routesPanelScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.routesPanelScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.routesPanelScrollViewer.Content = this.routePanel;
            // Scrolling the routes viewer drives the hidden resource-table viewer; see
            // RoutesScrollViewer_ScrollChanged.
            this.routesPanelScrollViewer.ScrollChanged += RoutesScrollViewer_ScrollChanged;
            // Mouse wheel over either the route panel or the resource table body goes to the same
            // Ctrl-zoom handler.
            this.routePanel.MouseWheel += EmployeeTableScrollViewer_MouseWheel;

            this.mapContainer.MainElement.Height = InitialMapHeight;

            this.ResourcesTable = new ResourceTable(this);
            this.ResourcesTable.HeaderHeight = this.Specs.EmployeeTableHeaderHeight;
            this.ResourcesTable.RowHeight = this.Specs.RowHeight;

            this.resourcesTableScrollViewer = new ScrollViewer();
            this.resourcesTableScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            this.resourcesTableScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            // Only the table body scrolls. The header is added directly to the canvas so it stays
            // fixed above the rows.
            this.resourcesTableScrollViewer.Content = this.ResourcesTable.Table.Body;
            this.resourcesTableScrollViewer.ScrollChanged += EmployeeTableScrollViewer_ScrollChanged;
            this.ResourcesTable.Table.Body.MouseWheel += EmployeeTableScrollViewer_MouseWheel;


            //vertical Splitters
            this.leftTopVertSplitter = new VerticalSplitter(this, infoPanelScrollViewer, mapContainer.MainElement);
            this.leftTopVertSplitter.Left = LeftTopPanelInitialWidth;

            this.mapHorizSplitter = new HorizontalSplitter(this, mapContainer.MainElement, routesPanelScrollViewer);

            this.leftBottomVertSplitter = new VerticalSplitter(this, resourcesTableScrollViewer, routesPanelScrollViewer);
            this.leftBottomVertSplitter.Left = LeftBottomPanelInitialWidth;

            this.rightTopVertSplitter = new VerticalSplitter(this, this.mapContainer.MainElement, this.jobsPanelScrollViewer);
            // Places the right splitter after the left panel, the left splitter and the map. With
            // defaults that is 250 + splitter width + 750.
            this.rightTopVertSplitter.Left = LeftTopPanelInitialWidth + this.leftTopVertSplitter.SplitterWidth + InitialMapWidth;

            // Both zoom buttons take their look from the "ZoomButton" style in the window's
            // resources. If the key is absent, the cast yields null and the default button style
            // applies.
            Style buttonstyle = this.Resources["ZoomButton"] as Style;
            this.zoominButton = new Button();
            this.zoominButton.Height = 19;
            this.zoominButton.Width = 19;
            this.zoominButton.Content = "+";
            this.zoominButton.Style = buttonstyle;
            this.zoominButton.Click += ZoominButton_Click;

            this.zoomoutButton = new Button();
            this.zoomoutButton.Height = 19;
            this.zoomoutButton.Width = 19;
            this.zoomoutButton.Content = "-";
            this.zoomoutButton.Style = buttonstyle;
            this.zoomoutButton.Click += ZoomoutButton_Click;

            //add to canvas

            this.mainCanvas.Children.Add(infoPanelScrollViewer);
            // Canvas draws later children on top, so the splitters and map footer, added last, sit
            // over the panels they border.
            this.mainCanvas.Children.Add(jobsPanelScrollViewer);
            this.mainCanvas.Children.Add(routesPanelScrollViewer);
            this.mainCanvas.Children.Add(routePanelHeader);
            this.mainCanvas.Children.Add(zoominButton);
            this.mainCanvas.Children.Add(zoomoutButton);
            this.mainCanvas.Children.Add(ResourcesTable.Table.Header);

            mainCanvas.Children.Add(resourcesTableScrollViewer);
            mainCanvas.Children.Add(mapContainer.MainElement);


            mainCanvas.Children.Add(leftTopVertSplitter);
            mainCanvas.Children.Add(rightTopVertSplitter);
            mainCanvas.Children.Add(mapHorizSplitter);
            mainCanvas.Children.Add(leftBottomVertSplitter);

            mainCanvas.Children.Add(mapFooter);
        }


        /// <summary>
        /// Turns splitter positions into panel sizes; UpdateContainerPositions then turns them into
        /// canvas offsets. Example with left splitter at 250, splitter width 4, right splitter at
        /// 1000 and horizontal splitter at 500: the map is 746×500 and the info panel 250×500.
        /// </summary>
        internal void UpdateViewportSizes()
        {
            if (!this.IsSolutionOpen)
                return;

            double containerWidth = this.ContainerWidth;
            double containerHeight = this.ContainerHeight;

            // Clamped at zero so a splitter dragged past its neighbour gives an empty panel, never
            // a negative size, which WPF rejects.
            double mapWidth = Math.Max(0, this.rightTopVertSplitter.Left - (this.leftTopVertSplitter.Left + this.leftTopVertSplitter.SplitterWidth));
            double mapHeight = Math.Max(0, this.mapHorizSplitter.Top);

            this.mapContainer.MainElement.Width = mapWidth;
            this.mapContainer.MainElement.Height = mapHeight;

            this.infoPanelScrollViewer.Width = this.leftTopVertSplitter.Left;
            this.infoPanelScrollViewer.Height = mapHeight;

            // The jobs panel takes whatever width remains right of the right splitter. It is told
            // its new viewport so it can re-lay out its content.
            this.jobsPanelScrollViewer.Width = Math.Max(0, containerWidth - (this.rightTopVertSplitter.Left + this.rightTopVertSplitter.SplitterWidth));
            this.jobsPanelScrollViewer.Height = mapHeight;
            this.jobsPanel.ViewportChanged(this.jobsPanelScrollViewer.Width, this.jobsPanelScrollViewer.Height);

            double bottomPanelWidth = Math.Max(0, containerWidth - (this.leftBottomVertSplitter.Left + this.leftBottomVertSplitter.SplitterWidth));

            //Update the vscrolls

            this.routePanel.Height = this.routePanel.TableHeight * this.routePanel.Scale.ScaleY;
            this.routePanel.Width = this.routePanel.TableWidth * this.routePanel.Scale.ScaleX;
            this.ResourcesTable.Table.Body.Width = this.ResourcesTable.Table.Body.PanelWidth * this.routePanel.Scale.ScaleX;
            this.ResourcesTable.Table.Body.Height = this.ResourcesTable.Table.Body.PanelHeight * this.routePanel.Scale.ScaleY;



            // Example: header height 40 at scale 0.5 gives 20, which is raised to the 30 minimum.
            double routePanelHeaderHeight = Math.Max(this.ResourcesTable.HeaderHeight * this.routePanel.Scale.ScaleY, MinRoutePanelHeaderSize);

            // The routes viewer fills the height below the horizontal splitter and the header,
            // clamped at zero on a small window.
            double routesPanelHeight = Math.Max(0, containerHeight - (mapHorizSplitter.Top + mapHorizSplitter.SplitterHeight + routePanelHeaderHeight));
            this.routesPanelScrollViewer.Height = routesPanelHeight;

            this.routesPanelScrollViewer.Width = bottomPanelWidth;
            this.routePanelHeader.Width = bottomPanelWidth;
            this.routePanelHeader.WidthChanged(bottomPanelWidth);
            this.routePanel.ViewportChanged(bottomPanelWidth, routesPanelHeight);

            // The resource table viewer takes the routes viewer's height, so both scroll over the
            // same range and row offsets match.
            this.resourcesTableScrollViewer.Height = this.routesPanelScrollViewer.Height;
            this.resourcesTableScrollViewer.Width = this.leftBottomVertSplitter.Left;

            this.ResourcesTable.Table.TableWidth = this.leftBottomVertSplitter.Left;
            this.ResourcesTable.Table.WidthChanged();

            this.leftTopVertSplitter.HeightChanged(this.infoPanelScrollViewer.Height);
            this.rightTopVertSplitter.HeightChanged(this.jobsPanelScrollViewer.Height);
            this.mapHorizSplitter.WidthChanged(containerWidth);
            // The lower-left splitter spans both the header row and the panel beneath it.
            this.leftBottomVertSplitter.HeightChanged(this.routesPanelScrollViewer.Height + routePanelHeaderHeight);
        }


        /// <summary>
        /// Positions every element on the canvas from the splitter values. It must run after
        /// UpdateViewportSizes whenever a splitter moves or the zoom changes, because the header
        /// offset depends on the current header scale.
        /// </summary>
        internal void UpdateContainerPositions()
        {
            if (!this.IsSolutionOpen)
                return;

            Canvas.SetLeft(this.leftTopVertSplitter, this.leftTopVertSplitter.Left);
            Canvas.SetLeft(this.mapContainer.MainElement, this.leftTopVertSplitter.Left + this.leftTopVertSplitter.SplitterWidth);
            Canvas.SetLeft(this.mapFooter, this.leftTopVertSplitter.Left + this.leftTopVertSplitter.SplitterWidth);

            Canvas.SetLeft(this.rightTopVertSplitter, this.rightTopVertSplitter.Left);
            Canvas.SetLeft(this.jobsPanelScrollViewer, this.rightTopVertSplitter.Left + this.rightTopVertSplitter.SplitterWidth);

            double headerHeight = this.ResourcesTable.HeaderHeight * this.ResourcesTable.Table.Header.Scale.ScaleY;
            double headerAdjust = 0;
            if (headerHeight < this.MinRoutePanelHeaderSize) //Ensure the header isn't too small, otherwise it takes a long time to recognze a mouseover
            {
                // Example: the header scaled to 20 against a minimum of 30 is shifted down by 10.
                // Its bottom edge then still meets the panels that start 30 below the splitter.
                headerAdjust = this.MinRoutePanelHeaderSize - headerHeight;
                headerHeight = this.MinRoutePanelHeaderSize;
            }

            Canvas.SetTop(this.mapHorizSplitter, this.mapHorizSplitter.Top);
            Canvas.SetTop(this.ResourcesTable.Table.Header, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight + headerAdjust);
            Canvas.SetTop(this.routesPanelScrollViewer, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight + headerHeight);
            Canvas.SetTop(this.resourcesTableScrollViewer, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight + headerHeight);
            Canvas.SetTop(this.leftBottomVertSplitter, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight);
            Canvas.SetTop(this.routePanelHeader, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight);

            // The buttons sit 8 pixels inside the route panel's top-left corner. The second is
            // offset by the first button's width plus another 8.
            Canvas.SetTop(this.zoominButton, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight + 8);
            Canvas.SetTop(this.zoomoutButton, this.mapHorizSplitter.Top + this.mapHorizSplitter.SplitterHeight + 8);

            Canvas.SetLeft(this.leftBottomVertSplitter, this.leftBottomVertSplitter.Left);
            Canvas.SetLeft(this.routesPanelScrollViewer, this.leftBottomVertSplitter.Left + this.leftBottomVertSplitter.SplitterWidth);
            Canvas.SetLeft(this.routePanelHeader, this.leftBottomVertSplitter.Left + this.leftBottomVertSplitter.SplitterWidth);

            Canvas.SetLeft(this.zoominButton, this.leftBottomVertSplitter.Left + this.leftBottomVertSplitter.SplitterWidth + 8);
            Canvas.SetLeft(this.zoomoutButton, this.leftBottomVertSplitter.Left + this.leftBottomVertSplitter.SplitterWidth + this.zoominButton.Width + 8 + 8);
        }


        internal void ContainerSizeChanged()
        {
            this.UpdateViewportSizes();
        }

        /// <summary>
        /// Preview event, so the info panel sees clicks even when a child control inside the viewer
        /// would otherwise handle them.
        /// </summary>
        private void InfoPanelScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            infoPanel.MouseClick(e);
        }

        /// <summary>
        /// Available layout area is the border's actual size, which is only meaningful after the
        /// window has been measured.
        /// </summary>
        internal double ContainerWidth => this.mainBorder.ActualWidth;
        internal double ContainerHeight => this.mainBorder.ActualHeight;

        /// <summary>
        /// Keeps the resource table rows level with the route rows. Skipping zero vertical change
        /// stops the two viewers from echoing each other's ScrollChanged forever once their offsets
        /// match.
        /// </summary>
        private void RoutesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
                this.resourcesTableScrollViewer.ScrollToVerticalOffset((sender as ScrollViewer).VerticalOffset);
        }

        /// <summary>
        /// Mirror of RoutesScrollViewer_ScrollChanged, for when the resource table scrolls first.
        /// </summary>
        private void EmployeeTableScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
                this.routesPanelScrollViewer.ScrollToVerticalOffset((sender as ScrollViewer).VerticalOffset);
        }


        /// <summary>
        /// Window resizes only change panel sizes; positions depend on splitters, so they are left
        /// alone.
        /// </summary>
        private void MainBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.ContainerSizeChanged();
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The shared options dialog needs this window as owner to centre on and stay above it.
            optionsDialog.Owner = this;
            UpdateContainerPositions();
        }

        /// <summary>
        /// Switching contrast rebuilds Styles and redraws the panels only once a view exists,
        /// judged by infoPanel being non-null. Before the first load, only the flag changes and the
        /// constructor's Styles remain.
        /// </summary>
        internal bool HighContrast
        {
            get 
            { 
                return this.highContrast; 
            }
            set
            {
                if (this.highContrast != value)
                {
                    this.highContrast = value;

                    if (this.infoPanel != null)
                    {
                        // New brushes must be created before the redraws, since each panel reads
                        // Styles and the map's solution brushes while drawing.
                        this.Styles = new Styles(this.highContrast);
                        this.mapContainer.CreateSolutionBrushes();
                        this.infoPanel.Redraw();
                        this.jobsPanel.Redraw();
                        this.mapContainer.Redraw();
                        this.leftTopVertSplitter.Redraw();
                        this.leftBottomVertSplitter.Redraw();
                        this.mapHorizSplitter.Redraw();
                        this.mainCanvas.Background = this.Styles.BackgroundBrush;
                    }
                }
            }
        }

        #endregion

        #region Load/save methods

        /// <summary>
        /// Replaces the displayed solution and rebuilds the whole view. The centermap flag is
        /// passed on to the map container. The order matters: panels must exist before they redraw,
        /// and sizing needs IsSolutionOpen set and the panels drawn.
        /// </summary>
        internal void LoadSolution(Solution solution, bool centermap)
        {
            this.UISolution = new UISolution(solution, MainWindow.optionsDialog.SortResourcesByID);

            if (IsSolutionOpen)
            {
                // Captures the current splitter layout into the initial-size fields before
                // CreateView reads them, so the rebuilt view keeps the user's layout.
                this.SavePanelSizes();
            }

            // The first load turns on layout and enables the solve, save and export buttons.
            this.IsSolutionOpen = solveButton.IsEnabled = saveButton.IsEnabled = exportButton.IsEnabled = true;
            this.CreateView();
            this.ResetRouteCache();
            this.mapContainer.CreateSolutionBrushes();
            this.mapContainer.Redraw();
            this.mapContainer.NewSolutionLoaded(centermap);
            this.infoPanel.Redraw();
            this.jobsPanel.Redraw();
            this.routePanel.Redraw();
            this.routePanelHeader.Redraw();
            this.ResourcesTable.Table.Redraw();
            this.LookupRoutes();
            this.UpdateViewportSizes();
            this.UpdateContainerPositions();
        }

        /// <summary>
        /// Copies the live layout into the fields CreateView uses for the next view.
        /// </summary>
        private void SavePanelSizes()
        {
            this.LeftTopPanelInitialWidth = this.leftTopVertSplitter.Left;
            this.LeftBottomPanelInitialWidth = this.leftBottomVertSplitter.Left;
            this.RightPanelInitialWidth = this.Width - (this.rightTopVertSplitter.Left - this.rightTopVertSplitter.SplitterWidth);
            this.InitialMapHeight = this.mapContainer.MainElement.Height;
            this.PreferredInitialWindowWidth = this.Width;
            this.PreferredInitialWindowHeight = this.Height;
        }

        private void LookupRoutes()
        {
            // Returns at once unless the options dialog asks for route lookup when a solution
            // loads.
            if (!MainWindow.optionsDialog.LookupActualRoutesOnSolutionLoad)
                return;

            var uiSolution = this.UISolution;
        }

        /// <summary>
        /// Plus and minus on either the main keyboard or the numeric keypad zoom the map, not the
        /// route panel. Before any solution is loaded there is no map, so the keys are ignored.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.OemPlus || e.Key == Key.Add)
            {
                if (mapContainer != null)
                {
                    mapContainer.ZoomIn();
                }
            }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                if (mapContainer != null)
                {
                    mapContainer.ZoomOut();
                }
            }
        }

        private void EmployeeTableScrollViewer_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Only the direction of the wheel is used, so one notch and a fast spin both step the
            // scale by 0.1.
            var s = Math.Sign(e.Delta);

            // Without Ctrl the event is left unhandled and the viewer scrolls normally. With Ctrl
            // it zooms and is marked handled, so the viewer does not also scroll.
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
            {
                Zoom(Math.Max(minZoomLevel, this.CurrentScale + (s * 0.1)));
                e.Handled = true;
            }
        }

        private void ZoominButton_Click(object sender, RoutedEventArgs e)
        {
            // Zooming in has no upper bound here; only the minimum is enforced.
            this.Zoom(this.CurrentScale + 0.1);
        }

        private void ZoomoutButton_Click(object sender, RoutedEventArgs e)
        {
            this.Zoom(Math.Max(minZoomLevel, this.CurrentScale - 0.1));
        }

        /// <summary>
        /// Snaps the requested level to one decimal and limits a single step to about 0.1 from the
        /// current scale. Example: at the minimum 0.04, zoom out asks for max(0.04, -0.06) = 0.04,
        /// which rounds to 0.0. The diff of -0.04 is within 0.1, and 0.0 is then clamped back to
        /// 0.04, so the scale stays put.
        /// </summary>
        private void Zoom(double level)
        {
            level = Math.Round(level, 1);
            var diff = level - this.CurrentScale;

            // Rounding can push the target more than a step away. If the diff exceeds 0.1 by the
            // tolerant comparer, it is pulled back one step toward the current scale.
            if (Gating.DoubleComparer.IsGreater(diff, 0.1))
            {
                level = level - 0.1;
            }
            else if (Gating.DoubleComparer.IsLess(diff, -0.1))
            {
                level = level + 0.1;
            }

            if (level < minZoomLevel)
            {
                level = minZoomLevel;
            }

            ZoomToLevel(level);
        }

        /// <summary>
        /// Lets the ZoomingLevel dependency property, set from code or a binding, drive the same
        /// zoom path as the buttons.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == MainWindow.ZoomingProperty)
            {
                double newLevel = (double)e.NewValue;
                double oldLevel = (double)e.OldValue;

                if (newLevel != oldLevel)
                {
                    ZoomToLevel(newLevel);
                }
            }
        }

        
        /// <summary>
        /// Applies one uniform scale to the route panel and to both parts of the resource table, so
        /// rows stay aligned. It returns false, changing nothing, when the level equals the current
        /// scale or is below the minimum; otherwise it returns true.
        /// </summary>
        internal bool ZoomToLevel(double level)
        {
            if (Gating.DoubleComparer.AreEqual(this.CurrentScale, level))
            {
                return false;
            }

            if (Gating.DoubleComparer.IsLess(level, minZoomLevel))
            {
                return false;
            }

            var oldLevelX = this.routePanel.Scale.ScaleX;
            var oldLevelY = this.routePanel.Scale.ScaleY;

            this.routePanel.Scale.ScaleX = level;
            this.routePanel.Scale.ScaleY = level;

            this.ResourcesTable.Table.Header.Scale.ScaleX = level;
            this.ResourcesTable.Table.Header.Scale.ScaleY = level;
            this.ResourcesTable.Table.Body.Scale.ScaleX = level;
            this.ResourcesTable.Table.Body.Scale.ScaleY = level;

            // Sizes must be recomputed before positions, because positions use the new header
            // scale and the scaled panel sizes.
            this.UpdateViewportSizes();
            this.UpdateContainerPositions();

            this.routePanelHeader.Redraw();

            return true;
        }
        /// <summary>
        /// Returns false without a dialog if the path does not exist. Otherwise the loading dialog
        /// does the work modally, and the result is whatever it reports in ProblemLoaded once
        /// closed.
        /// </summary>
        internal bool OpenFile(string filePath, Window? parent)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            var loadingProblemDialog = new Windows.LoadingProblemDialog(filePath, this, parent);
            loadingProblemDialog.Title = "Loading...";
            loadingProblemDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Without a parent the dialog keeps no explicit owner. The window is still passed to
            // it in the constructor.
            if (parent != null)
            {
                loadingProblemDialog.Owner = parent;
            }

            loadingProblemDialog.ShowDialog();

            return loadingProblemDialog.ProblemLoaded;
        }

        /// <summary>
        /// Modal single-button message, owned by this window.
        /// </summary>
        private void ShowMessage(string str)
        {
            VRSolverDesktop.Windows.MessageWindow msg = new VRSolverDesktop.Windows.MessageWindow(new string[] { "OK" }, 0, 0)
            {
                Owner = this,
                Title = "Message",
                textBox = { Text = str },
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            msg.ShowDialog();
        }

        #endregion

        #region Solver methods

        private void Solve_Click(object sender, RoutedEventArgs e)
        {
            this.Solve();
        }

        /// <summary>
        /// Any currency not listed is shown as "?".
        /// </summary>
        internal string GetCurrencySymbol()
        {
            switch (optionsDialog.Currency)
            {
                case Currency.GBP:
                    return "£";
                case Currency.USD:
                    return "$";
                case Currency.EUR:
                    return "€";
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Distances are shown in kilometres and passed through unchanged by ConvertDistance, so
        /// exports print the stored values.
        /// </summary>
        internal string GetDistanceSymbol()
        {
            return "km";
        }

        internal double ConvertDistance(double distance)
        {
            return distance;
        }

        /// <summary>
        /// Runs the solver on a background thread against a clone, so the displayed solution is
        /// untouched until SolverFinished loads the result. A Result other than 0 from the start
        /// dialog means it was not confirmed.
        /// </summary>
        private void Solve()
        {
            if (!this.IsSolutionOpen)
            {
                Console.WriteLine("Solution not open.");
                return;
            }

            if (this.startSolverDialog == null)
            {
                this.startSolverDialog = new StartSolverDialog(this.UISolution.Solution);
                this.startSolverDialog.Owner = this;
            }

            this.startSolverDialog.ShowDialog();

            if (this.startSolverDialog.Result != 0)
            {
                return;
            }

            // 31,536,000 seconds is 365 days, effectively no time limit unless the dialog supplies
            // one.
            int maxTime = 31536000; //1 year
            int randomSeed = 1;
            long maxEvals = -1;

            // Values are parsed in order, and the first bad one stops the rest. Example: time "60"
            // and seed "abc" give a time of 60 seconds, seed 1 and unlimited evaluations.
            try
            {
                maxTime = Int32.Parse(this.startSolverDialog.maxTimeTextBox.Text);
                randomSeed = Int32.Parse(this.startSolverDialog.randSeedTextBox.Text);
                maxEvals = Int64.Parse(this.startSolverDialog.maxEvalsTextBox.Text);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: {0}", ex.Message);
            }

            Solution solution = this.UISolution.Solution.Clone();

            Solver solver = new Solver();
            solver.MaximumSolveTime = new TimeSpan(0, 0, maxTime);
            solver.RandomSeed = randomSeed;
            // The evaluation limit is applied only when its checkbox is ticked; -1 means no limit.
            solver.MaximumSolutionsGenerated = (bool)this.startSolverDialog.maxEvalsCheckBox.IsChecked ? maxEvals : -1;
            solver.SolverStatusUpdated += Solver_SolverStatusUpdated;

            // The thread is started before the solving dialog is shown, because ShowDialog blocks
            // this method until SolverFinished closes that dialog.
            SolverThread thread = new SolverThread(solver, this, solution);
            thread.Start();

            this.solvingDialog = new VRSolverDesktop.Windows.SolvingWindow(thread);
            this.solvingDialog.Owner = this;
            this.solvingDialog.ShowDialog();
        }

        /// <summary>
        /// Raised on the solver thread. When called off the dialog's thread, it re-posts itself
        /// with the same arguments through BeginInvoke; the second call then passes CheckAccess and
        /// sets the text.
        /// </summary>
        private void Solver_SolverStatusUpdated(object? sender, SolverStatusUpdatedArgs e)
        {
            if (this.solvingDialog == null) return;

            if (this.solvingDialog.Dispatcher.CheckAccess())
            {
                this.solvingDialog.SolverStatus.Text = e.Message;
            }
            else
            {
                SolverStatusCallback3 d = new SolverStatusCallback3(this.Solver_SolverStatusUpdated);
                this.solvingDialog.Dispatcher.BeginInvoke(d, new object?[] { sender, e });
            }
        }

        /// <summary>
        /// Same self-re-posting pattern as the solver status handler, but on the main window's
        /// dispatcher.
        /// </summary>
        private void UpdateStatusLabel(string v)
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.statusLabel.Text = v;
            }
            else
            {
                StatusCallback2 d = new StatusCallback2(UpdateStatusLabel);
                this.Dispatcher.BeginInvoke(d, new object[] { v });
            }
        }

        internal delegate void ZeroArgDelegate();
        
        private delegate void StatusCallback2(string message);

        /// <summary>
        /// Clears the status label, re-posting itself to the UI thread if called from elsewhere.
        /// </summary>
        internal void RouteLookupFinished()
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.statusLabel.Text = "";
            }
            else
            {
                ZeroArgDelegate d = new ZeroArgDelegate(RouteLookupFinished);
                this.Dispatcher.BeginInvoke(d, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Called by the solver thread when solving ends, and marshalled to the UI thread like the
        /// status updates. Ignored if no solving dialog was ever created.
        /// </summary>
        internal void SolverFinished(String msg, Solution solution)
        {
            if (this.solvingDialog == null) return;

            if (this.Dispatcher.CheckAccess())
            {
                this.LoadSolution(solution, true);
                // The summary is set after LoadSolution because LoadSolution creates a new info
                // panel. Values assigned before it would be lost with the old panel.
                this.infoPanel.LastSolveSummary = this.solvingDialog.solverThread.solver.SolvingSummary;
                this.infoPanel.LastSolveTotalEvals = this.solvingDialog.solverThread.solver.TotalSolutionsGenerated;
                this.infoPanel.LastSolveElapsedTime = this.solvingDialog.solverThread.solver.SolveDuration;

                this.infoPanel.Redraw();
                // The timer is stopped before Close so the solving dialog no longer ticks while
                // the result window is shown.
                this.solvingDialog.StopTimer();
                this.solvingDialog.Close();

                VRSolverDesktop.Windows.SolverFinishedWindow sfw = new VRSolverDesktop.Windows.SolverFinishedWindow();
                sfw.Title = "Solver finished";
                sfw.Owner = this;
                sfw.textBlock.Text = msg;
                sfw.ShowDialog();
            }
            else
            {
                SolverStatusCallback d = new SolverStatusCallback(SolverFinished);
                this.Dispatcher.BeginInvoke(d, new object[] { msg, solution });
            }
        }

        /// <summary>
        /// Redraws the panels without rebuilding them or changing layout, so it needs a view
        /// already created by LoadSolution.
        /// </summary>
        internal void Redraw()
        {
            this.mapContainer.Redraw();
            this.infoPanel.Redraw();
            this.jobsPanel.Redraw();
            this.routePanel.Redraw();
            this.ResourcesTable.Table.Redraw();
        }

        internal void ClearSolution()
        {
            // Unassigns every job in the solution, then redraws the now-empty routes.
            this.UISolution.Solution.UnassignAll();
            this.ResetRouteCache();
            this.Redraw();
        }

        private void ResetRouteCache()
        {
        }

        #endregion

        /// <summary>
        /// Builds a new menu on every call and opens it at once. The Options entry appears only
        /// when AllowOptions is set.
        /// </summary>
        internal void ShowContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();

            if (this.AllowOptions)
            {
                MenuItem miOptions = new MenuItem();
                miOptions.Header = "Options";
                miOptions.Click += ShowOptions_Click;
                contextMenu.Items.Add(miOptions);
                contextMenu.Items.Add(new Separator());
            }

            contextMenu.Items.Add(new ClearSolutionMenuItem(this.routePanel));

            MenuItem miExport = new MenuItem();
            miExport.Header = "Export";

            MenuItem miExportProblem = new MenuItem();
            miExportProblem.Header = "Problem as JSON";
            miExportProblem.Click += this.ExportProblemClick;
            miExport.Items.Add(miExportProblem);

            MenuItem miExportSolution = new MenuItem();
            miExportSolution.Header = "Solution as .sol";
            miExportSolution.Click += this.ExportSolutionAsSolutionClick;
            MenuItem miExportSolutionAsText = new MenuItem();
            miExportSolutionAsText.Header = "Solution as text";
            miExportSolutionAsText.Click += this.ExportSolutionAsTextClick;

            miExport.Items.Add(miExportSolution);
            miExport.Items.Add(miExportSolutionAsText);

            MenuItem exportSolutionMetricsMenuItem = new MenuItem();
            exportSolutionMetricsMenuItem.Header = "Solution metrics";
            exportSolutionMetricsMenuItem.Click += this.ExportSolutionMetricsClick;
            miExport.Items.Add(exportSolutionMetricsMenuItem);

            contextMenu.Items.Add(miExport);
            contextMenu.Items.Add(new Separator());

            MenuItem miAbout = new MenuItem();
            miAbout.Header = "About";
            miAbout.Click += ShowAbout_Click;
            contextMenu.Items.Add(miAbout);

            contextMenu.IsOpen = true;
        }
        
        private void ShowAbout_Click(object sender, RoutedEventArgs e)
        {
            var aboutDialog = new VRSolverDesktop.Windows.AboutBox();
            aboutDialog.Owner = this;
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// A Result of 0 means the options were accepted. Reloading the solution rebuilds
        /// UISolution and every panel, so settings read only at load time take effect, such as the
        /// resource sort order.
        /// </summary>
        private void ShowOptions_Click(object sender, RoutedEventArgs e)
        {
            optionsDialog.ShowDialog();

            if (optionsDialog.Result == 0)
            {
                if (this.UISolution != null && UISolution.Solution != null)
                {
                    this.LoadSolution(UISolution.Solution, true);
                }
                else
                {
                    this.Redraw();
                }
            }
        }

        /// <summary>
        /// Plain text export. The first filter, *.txt, is preselected.
        /// </summary>
        private void ExportSolutionAsTextClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            sfd.FilterIndex = 1;
            sfd.RestoreDirectory = true;

            // The nullable result is cast to bool; cancelling gives false and nothing is written.
            if ((bool)sfd.ShowDialog())
            {
                this.ExportSolutionAsText(sfd.FileName);
            }
        }

        private void ExportSolutionAsSolutionClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Solution Files (*.sol)|*.sol|All files (*.*)|*.*";
            sfd.FilterIndex = 1;
            sfd.RestoreDirectory = true;
            sfd.Title = "Save solution";

            if ((bool)sfd.ShowDialog())
            {
                SaveSolution(sfd.FileName);
            }
        }

        private void ExportSolutionMetricsClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            sfd.FilterIndex = 1;
            sfd.RestoreDirectory = true;

            if ((bool)sfd.ShowDialog())
            {
                this.infoPanel.ExportSolutionMetrics(sfd.FileName);
            }
        }


        /// <summary>
        /// Saves the solution with the problem file's path made relative to the .sol file. Example:
        /// saving to C:\data\out\a.sol with problem C:\data\p.json stores "../p.json". Unescaping
        /// turns %20 back into spaces.
        /// </summary>
        private void SaveSolution(string solutionFileName)
        {
            string problemFilePath = null;

            try
            {
                if (string.IsNullOrEmpty(lastLoadedProblem.problemFilePath))
                {
                    // An empty problem path is stored as a single space.
                    problemFilePath = " ";
                }
                else
                {
                    problemFilePath = Uri.UnescapeDataString(
                            new Uri(solutionFileName).MakeRelativeUri(
                                new Uri(this.lastLoadedProblem.problemFilePath)).OriginalString);
                }
            }
            catch
            { 
            
            }
            // Any exception while building the path, including no problem having been loaded,
            // leaves problemFilePath as it was. The solution is still saved.
            this.UISolution.Solution.Save(solutionFileName, problemFilePath);
        }

        private void ExportProblemClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "json files (*.json|*.json|All files (*.*)|*.*";
            sfd.FilterIndex = 1;
            sfd.RestoreDirectory = true;

            if ((bool)sfd.ShowDialog())
            {
                // Writes the problem part of the current solution to the chosen file.
                this.UISolution.Solution.Problem.Save(sfd.FileName, true);
            }
        }

        /// <summary>
        /// Writes one block per used route: its title, a tab-separated metrics header and values
        /// row, then the footer table rows. The tabs let the text be pasted straight into Excel
        /// columns.
        /// </summary>
        private void ExportSolutionAsText(string fileName)
        {
            Solution solution = this.UISolution.Solution;

            if (solution == null)
            {
                return;
            }

            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fileName))
            {
                writer.WriteLine("-------------------------------------------------------");
                writer.WriteLine("(Tip: This can be pasted into Excel for easier reading)");
                writer.WriteLine("-------------------------------------------------------");

                int routeCount = 0;

                for (int i = 0; i < this.UISolution.IndexedResources.Length; i++)
                {
                    Resource resource = this.UISolution.IndexedResources[i].Resource;
                    RouteItem[] items = solution.GetDetailedRoute(resource);

                    // Two or fewer items means only the start and end, with no jobs, so the
                    // resource is left out.
                    if (items.Length <= 2)
                    {
                        continue;
                    }

                    // The counter rises only for written routes, so the numbers in route titles
                    // run 1, 2, 3 with no gaps for skipped resources.
                    string routeTitle = Util.GetRouteDesc(resource, ++routeCount);
                    writer.WriteLine(routeTitle);

                    RouteMetrics rm = solution.GetRouteMetrics(resource);

                    // The first column header carries the distance unit.
                    writer.WriteLine(
                        "distance (" + GetDistanceSymbol() + ")\tduty time\tdrive time\tidle\tlate\tdist cost\tmin duty cost\tmax duty cost\tvalue\t");
                    writer.WriteLine(
                        this.ConvertDistance(rm.TotalDistance).ToString("0.0") + "\t" +
                        Util.GetDurationLabel((int)Util.TicksToMinutes(rm.WorkTimeTotal)) + "\t" +
                        Util.GetDurationLabel((int)Util.TicksToMinutes(rm.DrivingTimeTotal)) + "\t" +
                        Util.GetDurationLabel((int)Util.TicksToMinutes(rm.IdleTimeTotal)) + "\t" +
                        Util.GetDurationLabel((int)Util.TicksToMinutes(rm.LateTimeTotal)) + "\t" +
                        MainWindow.FormatNum(rm.DistanceCost) + "\t" +
                        MainWindow.FormatNum(rm.MinWorkTimeCost) + "\t" +
                        MainWindow.FormatNum(rm.MaxWorkTimeCost) + "\t" +
                        (rm.JobWeightTotal > 100000.0 ? "inf" : MainWindow.FormatNum(rm.JobWeightTotal)) + "\t");

                    // Reuses the map footer's table for the route's item rows, so the text matches
                    // what the footer shows.
                    RouteInfo footer = MapFooter.GetRouteInfo(items, false, true);

                    foreach (string[] row in footer.TableData)
                    {
                        for (int j = 0; j < row.Length; j++)
                        {
                            writer.Write(row[j] + "\t");
                        }

                        writer.WriteLine("");
                    }

                    writer.WriteLine("");
                }
            }
        }

        /// <summary>
        /// Builds a workbook with an "Export" summary sheet, an "All Routes" sheet stacking every
        /// used route, and one sheet per used route named by its report ID. An existing file that
        /// is locked stops the export before anything is built.
        /// </summary>
        private void ExportSolutionAsExcel(string fileName)
        {
            Solution solution = this.UISolution.Solution;

            if (solution == null)
            {
                return;
            }

            FileInfo fileinfo = new FileInfo(fileName);

            if (fileinfo.Exists)
            {
                if (ExcelLoader2.IsFileLockedOrNotExists(fileName, this))
                {
                    return;
                }
            }

            using (ExcelPackage excel = new ExcelPackage())
            {
                //New worksheet for table of routes for all resources
                ExcelWorksheet summWorksheet = excel.Workbook.Worksheets.Add("Export");
                int rowStart = 1;
                int colStart = 1;

                // The summary has one row per job stop. Start and end items are skipped and
                // sequence numbers restart at 1 for each route.
                string[] colNames = new string[] { "RouteID", "SequenceNum", "CustID", "CustName" };

                for (int j = 0; j < colNames.Length; j++)
                {
                    summWorksheet.Cells[rowStart, colStart + j].Value = colNames[j];
                    summWorksheet.Cells[rowStart, colStart + j].Style.HorizontalAlignment =
                        OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    summWorksheet.Cells[rowStart, colStart + j].Style.Font.Bold = true;
                }

                rowStart++;

                //Loop round all the resources and add each route to the summary table on the first worksheet
                for (int i = 0; i < this.UISolution.IndexedResources.Length; i++)
                {
                    Resource resource = this.UISolution.IndexedResources[i].Resource;
                    // The route ID is worked out for every resource, but only routes with jobs
                    // produce rows.
                    string routeId = GetReportID(resource);
                    RouteItem[] items = solution.GetDetailedRoute(resource);

                    if (items.Length > 2)
                    {
                        //Write route items to table
                        int sequenceNumber = 1;

                        for (int j = 0; j < items.Length; j++)
                        {
                            RouteItem item = items[j];

                            if (item.ItemType != RouteItemType.Start && item.ItemType != RouteItemType.End)
                            {
                                string jobId = GetReportID(item.JobPart);
                                string _custname = "";

                                summWorksheet.Cells[rowStart, colStart].Value = routeId;
                                summWorksheet.Cells[rowStart, colStart + 1].Value = sequenceNumber;
                                summWorksheet.Cells[rowStart, colStart + 2].Value = jobId;
                                summWorksheet.Cells[rowStart, colStart + 3].Value = _custname;

                                sequenceNumber++;
                                rowStart++;
                            }
                        }

                        // Column widths are refitted after each route so they cover all rows
                        // written so far.
                        summWorksheet.Column(colStart).AutoFit();
                        summWorksheet.Column(colStart + 1).AutoFit();
                        summWorksheet.Column(colStart + 2).AutoFit();
                        summWorksheet.Column(colStart + 3).AutoFit();
                    }
                }

                //New worksheet for all routes
                ExcelWorksheet combinedWorkSheet = excel.Workbook.Worksheets.Add("All Routes");
                int excelrow = 1;

                for (int i = 0; i < this.UISolution.IndexedResources.Length; i++)
                {
                    var resource = this.UISolution.IndexedResources[i].Resource;
                    var routeItems = solution.GetDetailedRoute(resource);

                    if (routeItems.Length > 2)
                    {
                        var worksheet = excel.Workbook.Worksheets.Add(GetReportID(resource));
                        WriteRouteToWorksheet(worksheet, 1, resource, routeItems);
                        // Each route is written twice: to its own sheet at row 1, and to the
                        // combined sheet at the running row. The extra increment leaves a blank
                        // row between routes. Example: 5 items fill 1 title + 1 header + 5 rows =
                        // 7, so the next route starts at row 9.
                        excelrow += WriteRouteToWorksheet(combinedWorkSheet, excelrow, resource, routeItems);
                        excelrow++;
                    }
                }

                // Nothing reaches disk until this single save, after all sheets are filled.
                excel.SaveAs(fileinfo);
            }
        }

        /// <summary>
        /// Returns the number of rows written, so the caller can stack several routes on one sheet.
        /// It returns 0 and writes nothing when no solution is loaded.
        /// </summary>
        private int WriteRouteToWorksheet(ExcelWorksheet worksheet, int row0, Resource resource, RouteItem[] routeitems)
        {
            if (this.UISolution.Solution == null)
            {
                return 0;
            }

            int rows = this.WriteRouteToWorksheetFormat(worksheet, row0, resource, routeitems);

            return rows;
        }

        /// <summary>
        /// Writes a title row with the route totals, a bold header row, then one row per route
        /// item, starting at row0. The return value counts all of them.
        /// </summary>
        private int WriteRouteToWorksheetFormat(ExcelWorksheet worksheet, int row0, Resource resource, RouteItem[] routeitems)
        {
            Solution solution = this.UISolution.Solution;
            int col0 = 1;

            RouteMetrics rm = solution.GetRouteMetrics(resource);

            //First write the route stats in the top row
            string routeinfotext = GetReportID(resource) + " (distance: " +
                this.ConvertDistance(rm.TotalDistance).ToString("0.0") + " " + this.GetDistanceSymbol() + ", worktime: " +
                Util.GetDurationLabel((int)Util.TicksToMinutes(rm.WorkTimeTotal)) + ", driving: " +
                Util.GetDurationLabel((int)Util.TicksToMinutes(rm.DrivingTimeTotal)) + ")";

            int rows = 1;
            worksheet.Cells[row0, col0].Value = routeinfotext;

            //Set the number formats for certain columns
            worksheet.Column(col0 + 3).Style.Numberformat.Format = "0000";
            worksheet.Column(col0 + 5).Style.Numberformat.Format = "0000";
            worksheet.Column(col0 + 7).Style.Numberformat.Format = "0.0";

            //Set horiz alignment to right for some columns
            worksheet.Column(col0 + 3).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            worksheet.Column(col0 + 4).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            worksheet.Column(col0 + 5).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            worksheet.Column(col0 + 6).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            worksheet.Column(col0 + 7).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

            string[] colNames = new string[] { "CustID", "Name", "Address", "Arrive", "Service time", "Depart", "Travel time (mins)",
                "Distance (" + this.GetDistanceSymbol().ToLowerInvariant() + ")", "Label"};

            //Headers
            for (int j = 0; j < colNames.Length; j++)
            {
                worksheet.Cells[row0 + rows, col0 + j].Value = colNames[j];
                worksheet.Cells[row0 + rows, col0 + j].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                worksheet.Cells[row0 + rows, col0 + j].Style.Font.Bold = true;
            }

            rows++;

            for (int i = 0; i < routeitems.Length; i++)
            {
                RouteItem item = routeitems[i];

                string route_num;
                string service = " ";
                string arrival = " ";
                string departure = " ";
                string travelexcelur = " ";
                string distancestr = "0.0";
                string label = " ";
                // Break time of the previous item; a positive value marks this item's arrival with
                // a leading "*".
                long breakTime = 0;

                if (i > 0)
                {
                    breakTime = routeitems[i - 1].Break.Ticks;
                }
                
                var breakstr = Util.GetDurationLabel((int)Util.TicksToMinutes(item.Break));

                // Start rows carry only departure, travel and distance, End rows only arrival; job
                // rows fill every column.
                if (item.ItemType == RouteItemType.Start)
                {
                    route_num = "Start";
                    departure = Util.GetTime(item.DepartureTime.Ticks);
                    travelexcelur = Util.GetDurationLabel3(Util.TicksToMinutes(item.TravelTimeToNext));
                    distancestr = item.DistanceToNext.ToString("0.0");
                }
                else if (item.ItemType == RouteItemType.End)
                {
                    route_num = "End";
                    arrival = Util.GetTime(item.ArrivalTime.Ticks);
                }
                else //JobRouteItem
                {
                    route_num = GetReportID(item.JobPart);
                    service = Util.GetDurationLabel((int)Util.TicksToMinutes(item.ServiceTime));
                    arrival = Util.GetTime(item.ArrivalTime.Ticks);
                    departure = Util.GetTime(item.DepartureTime.Ticks);
                    travelexcelur = Util.GetDurationLabel3(Util.TicksToMinutes(item.TravelTimeToNext));
                    distancestr = ConvertDistance(item.DistanceToNext).ToString("0.0");
                    if (!(string.IsNullOrEmpty(item.Label)))
                    {
                        label = item.Label;
                    }
                }

                if (breakTime > 0)
                {
                    arrival = "*" + arrival;
                }

                //Do the column assignments
                string lat = "";
                string lon = "";
                worksheet.Cells[row0 + rows, col0].Value = route_num;
                worksheet.Cells[row0 + rows, col0 + 1].Value = lat;
                worksheet.Cells[row0 + rows, col0 + 2].Value = lon;
                worksheet.Cells[row0 + rows, col0 + 3].Value = arrival;
                worksheet.Cells[row0 + rows, col0 + 4].Value = service;
                worksheet.Cells[row0 + rows, col0 + 5].Value = departure;
                worksheet.Cells[row0 + rows, col0 + 6].Value = travelexcelur;
                worksheet.Cells[row0 + rows, col0 + 7].Value = distancestr;
                worksheet.Cells[row0 + rows, col0 + 8].Value = label;

                rows++;
            }

            // Columns 1 and 3 get fixed widths; the rest are fitted to their content.
            worksheet.Column(col0).Width = 18;
            worksheet.Column(col0 + 1).AutoFit();
            worksheet.Column(col0 + 2).Width = 12;
            worksheet.Column(col0 + 3).AutoFit();
            worksheet.Column(col0 + 4).AutoFit();
            worksheet.Column(col0 + 5).AutoFit();
            worksheet.Column(col0 + 6).AutoFit();
            worksheet.Column(col0 + 7).AutoFit();

            // Counts the title row, the header row and one row per item.
            return rows;
        }

        /// <summary>
        /// All number formatting goes through the shared options dialog, so exports follow the
        /// user's chosen format.
        /// </summary>
        internal static string FormatNum(double value)
        {
            return optionsDialog.FormatNumber(value);
        }

        /// <summary>
        /// The open-problem dialog is created once and reused.
        /// </summary>
        private void newButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.openProblemDialog == null)
            {
                this.openProblemDialog = new VRSolverDesktop.Windows.OpenProblemWindow(this);
                this.openProblemDialog.Owner = this;
            }

            this.openProblemDialog.ShowDialog();
        }

        /// <summary>
        /// The save dialog is kept between clicks so it keeps its settings from the previous
        /// export. This button only exports to Excel.
        /// </summary>
        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.saveFileDialog == null)
            {
                this.saveFileDialog = new SaveFileDialog();
                this.saveFileDialog.Filter = "Excel File (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                this.saveFileDialog.Title = "Export routes to Excel";
            }
            
            if (this.saveFileDialog.ShowDialog(this) == true)
            {
                ExportSolutionAsExcel(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Example: ExternalID "C42" and ID "17" give "C42 (17)". With no external ID, the plain ID
        /// is returned.
        /// </summary>
        internal static string GetReportID(JobPart jp)
        {
            if (!string.IsNullOrEmpty(jp.ExternalID))
            {
                return jp.ExternalID + " (" + jp.ID + ")";
            }
            else
            {
                return jp.ID;
            }
        }

        /// <summary>
        /// Same pattern as the job version, but tolerates a null ID: "C42 ()" when only the
        /// external ID exists, and a single space when neither does.
        /// </summary>
        internal static string GetReportID(VRSolver.Resource res)
        {
            if (!string.IsNullOrEmpty(res.ExternalID))
            {
                return res.ExternalID + " (" + (res.ID == null ? "" : res.ID) + ")";
            }
            else if (res.ID != null)
            {
                return res.ID;
            }
            else
            {
                return " ";
            }
        }
    }

    #endregion

}
