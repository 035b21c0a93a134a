/*
 * Draws each resource's route as one row of circular node visuals and lets the user edit routes
 * with the mouse. The user can drag a node to another position or row, draw or resize a selection
 * box over rows and columns, and remove nodes from a context menu. Mouse-down picks a DragActions
 * mode. Mouse-move starts a drag once the pointer passes the system drag distance, then DoDrag
 * re-queues itself through the dispatcher while auto-scroll keeps the view moving, and mouse-up
 * ends the drag. Each model edit goes through solution.Solution, then RedrawRow rebuilds that
 * row's visuals and violation texts, and RefreshPenaltyLabels updates the info panel, resources
 * table and map. Redraw must run first, because it allocates the per-row arrays that every other
 * drawing method indexes by resource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Input;

using VRSolver;
using System.Threading;
using System.Windows.Threading;

namespace VRSolverDesktop
{
    /// <summary>
    /// An element with no child controls: it owns its drawing visuals directly and exposes them
    /// through VisualChildrenCount and GetVisualChild, which gives both rendering and
    /// VisualTreeHelper hit tests.
    /// </summary>
    class RoutePanel : FrameworkElement
    {
        /// <summary>
        /// When false, ShiftDragMove passes false to RefreshPenaltyLabels so the map is not redrawn
        /// at every drag step; EndDrag then redraws the map once when the node move finishes.
        /// </summary>
        bool redrawMapOnDrag = false;
        /// <summary>
        /// Gates HighlightColumn and DeHighlightColumn; while false the highlightedColumn overlay
        /// keeps the zero opacity set in CreateBackground.
        /// </summary>
        private bool highlightColumns = false;

        /// <summary>
        /// Two drawing layers. Background, row labels, nodes created with zIndex 0, the selection
        /// box and popups go to childrenZ_0. The drag ghost and its shadow go to childrenZ_1, which
        /// GetVisualChild lists after childrenZ_0 so it paints on top.
        /// </summary>
        VisualCollection childrenZ_0, childrenZ_1;
        /// <summary>
        /// Source of Specs, Styles, UISolution, the scroll viewer and the sibling panels refreshed
        /// after edits; the panel holds no model data of its own.
        /// </summary>
        internal MainWindow mainWindow;
        internal Specs Specs { get { return mainWindow.Specs; } }
        internal Styles TableStyles { get { return mainWindow.Styles; } }
        /// <summary>
        /// Row whose route currently holds the dragged job part. Mouse-down seeds it and each
        /// accepted move step updates it, so the next step unassigns the part from the route it
        /// really sits in now.
        /// </summary>
        int lastDropEmployeeIndex;
        int lastDropIntervalIndex;
        /// <summary>
        /// Ghost copy of the pressed node, created when a MoveShift drag starts. It is shown at
        /// opacity 0.3 only while the pointer is over a spot where the move is rejected.
        /// </summary>
        NodeVisual draggedVisual = null;
        /// <summary>
        /// firstClickedVisual keeps the pressed-time visual, whose X/Y anchor the ghost offset for
        /// the whole drag. lastClickedVisual is swapped for the freshly drawn visual after each
        /// accepted move, so later position checks use its current route index; RemoveJob also
        /// reads it.
        /// </summary>
        NodeVisual firstClickedVisual = null, lastClickedVisual = null;
        DrawingVisual highlightedColumn = null;
        /// <summary>
        /// Mouse-down position. It is the origin for the drag-distance test and for the ghost
        /// translation, and it is the fixed corner of a selection box drawn by dragging.
        /// </summary>
        Point lastClickPt;
        bool dragging;
        /// <summary>
        /// Previous drag sample. ShiftDragMove and DrawSelectionBox compare against it to learn the
        /// direction of motion for auto-scrolling.
        /// </summary>
        Point lastDragPt;
        /// <summary>
        /// Stopwatch reading at the last drag step, used by DoDrag to throttle steps to at most one
        /// per dragInterval.
        /// </summary>
        long lastDragElapsedMilliSecs;
        const long dragInterval = 5; //milliseconds
        /// <summary>
        /// Current selection, or null. Every call to DrawSelectionBox removes the old one from the
        /// visual tree and replaces it with a new object.
        /// </summary>
        SelectionBoxVisual selectionBox = null;
        /// <summary>
        /// Mode chosen at mouse-down. SelectionBoxDragResize may switch between opposite edges
        /// while dragging; EndDrag and right clicks reset it to None.
        /// </summary>
        DragActions dragAction = DragActions.None;
        Stopwatch dragStopWatch = new Stopwatch();
        /// <summary>
        /// One transform shared for the whole drag: AddDraggedVisual assigns it to the ghost,
        /// ShiftDragMove writes the pointer offset into it, and RemoveDraggedVisual detaches it.
        /// </summary>
        TranslateTransform draggedVisualTranslate;

        /// <summary>
        /// Per-row arrays indexed by resource index, each allocated by Redraw with one slot per
        /// resource. RowShiftVisuals holds the node visuals (searched by GetNodeVisual); RowVisuals
        /// holds the visual carrying the times, connector lines and travel labels.
        /// </summary>
        DrawingVisual[] RowBackgrounds;
        List<NodeVisual>[] RowShiftVisuals;
        List<DrawingVisual>[] RowVisuals;

        /// <summary>
        /// ViolationStrings[row][routePosition] is filled by RedrawRow with the violation text for
        /// that route item, or an empty string when it has none; the popup reads it by the node's
        /// Index.
        /// </summary>
        string[][] ViolationStrings;
        /// <summary>
        /// Node whose popup is on screen. ShowRouteNodePopup returns early for the same node, so
        /// hovering does not rebuild the popup on every mouse move.
        /// </summary>
        private RouteItem lastPopupShiftTested = null;
        private PopupVisual lastPopupVisual = null;
        /// <summary>
        /// Row highlighted in the resources table, or -1 for none; UpdateRowHighlight only calls
        /// the table when this value changes.
        /// </summary>
        int lastMouseOverRow = -1;

        /// <summary>
        /// Zoom of the panel. CreateBackground divides the viewport size by it to get unscaled
        /// units, and the auto-scroll helper receives it to map points to scroll offsets.
        /// </summary>
        internal System.Windows.Media.ScaleTransform Scale { get; private set; }
        private UISolution solution { get { return mainWindow.UISolution; } }

        /// <summary>
        /// Size of the drawn grid in unscaled units, computed by CreateBackground on each Redraw.
        /// </summary>
        internal double TableHeight, TableWidth;
        internal double ViewportWidth, ViewportHeight;

        /// <summary>
        /// None means a press that must not start a drag (outside the grid or right button); the
        /// four Resize values name the selection-box edge being dragged.
        /// </summary>
        enum DragActions
        {
            MoveShift, DrawSelectionBox,
            ResizeSelectionBoxTopEdge, ResizeSelectionBoxBottomEdge,
            ResizeSelectionBoxLeftEdge, ResizeSelectionBoxRightEdge,
            None
        };


        /// <summary>
        /// Builds everything at once through Redraw, so mainWindow must already expose UISolution,
        /// Specs and Styles when the panel is constructed.
        /// </summary>
        internal RoutePanel(MainWindow parentGrid)
        {
            mainWindow = parentGrid;

            #region transform code
            TransformGroup group = new TransformGroup();
            Scale = new System.Windows.Media.ScaleTransform();
            group.Children.Add(Scale);
            // Scaling is applied as a RenderTransform, which in WPF changes how the panel is
            // painted but not the size it reports to layout.
            this.RenderTransform = group;
            #endregion

            draggedVisualTranslate = new TranslateTransform();
            // Passing this makes the panel the visual parent of every visual added to either
            // collection.
            childrenZ_0 = new VisualCollection(this);
            childrenZ_1 = new VisualCollection(this);

            this.AllowDrop = true;
            this.MouseUp += new MouseButtonEventHandler(Panel_MouseUp);
            this.MouseMove += new MouseEventHandler(Panel_MouseMove);
            this.MouseDown += new MouseButtonEventHandler(Panel_MouseDown);
            this.MouseLeave += new MouseEventHandler(Panel_MouseLeave);

            Redraw();

            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Top;
        }

        //	INTERACTIVE CHANGES THAT UPDATE MODEL ***********************************************

        private void Panel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // When the press turned into a drag, releasing only ends it; a box drawn by dragging
            // therefore stays on screen.
            if (dragging)
            {
                EndDrag();
                return;
            }

            // A left click without a drag toggles selection: an existing box is cleared; otherwise
            // a box covering exactly the clicked cell is drawn, for example from
            // GetXCoord(3),GetYCoord(2) to one pixel short of the next column and row for column
            // 3, row 2.
            if (e.ChangedButton == MouseButton.Left)
            {
                if (selectionBox != null)
                {
                    RemoveVisual(selectionBox);
                    selectionBox = null;
                }
                else
                {
                    Point pt = e.GetPosition((UIElement)sender);
                    int empIndex = Specs.GetEmployeeIndex(pt.Y, solution);
                    int no = Specs.GetIntervalIndex(pt.X, solution.Solution.Problem);
                    // Both lookups return negative codes outside the grid, so clicks in the
                    // padding or below the last row draw nothing.
                    if (empIndex >= 0 && no >= 0)
                    {
                        double topY = Specs.GetYCoord(empIndex);
                        double leftX = Specs.GetXCoord(no);
                        Point clickedPt = new Point(leftX, topY);
                        // The clicked point is passed as the pointer; since dragging is false
                        // here, DrawSelectionBox does not auto-scroll.
                        DrawSelectionBox(clickedPt, new Point(leftX + Specs.ColumnWidth - 1, topY + Specs.RowHeight - 1), clickedPt);
                    }
                }
            }
        }


        /// <summary>
        /// Detaches the ghost and its shadow from the upper layer and clears their transforms; the
        /// draggedVisual field itself is left set until the next drag replaces it.
        /// </summary>
        private void RemoveDraggedVisual()
        {
            if (draggedVisual == null)
                return;

            if (draggedVisual.DropShadow != null)
            {
                draggedVisual.DropShadow.Transform = null;
                childrenZ_1.Remove(draggedVisual.DropShadow);
            }
            draggedVisual.Transform = null;

            childrenZ_1.Remove(draggedVisual);
        }

        /// <summary>
        /// Only a node move has a ghost and a deferred map refresh to finish; box drawing and
        /// resizing just reset the mode. Releasing capture pairs with CaptureMouse in StartDrag.
        /// </summary>
        private void EndDrag()
        {
            if (dragAction == DragActions.MoveShift)
            {
                RemoveDraggedVisual();
                if (!redrawMapOnDrag)
                    mainWindow.mapContainer.Redraw();
            }
            dragging = false;
            dragAction = DragActions.None;
            ReleaseMouseCapture();
        }

        // ****** INTERACTIVE CHANGES THAT UPDATE MODEL

        private void Panel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse-down only decides what a later drag would do; nothing moves until
            // Panel_MouseMove sees enough pointer travel.
            Point pt = e.GetPosition((UIElement)sender);
            int empIndex = Specs.GetEmployeeIndex(pt.Y, solution);
            int no = Specs.GetIntervalIndex(pt.X, solution.Solution.Problem);

            lastClickPt = pt;

            // Default mode: pressing on an empty cell and moving draws a new box from lastClickPt.
            dragAction = DragActions.DrawSelectionBox;
            bool ClickedSelectionBox = false;
            bool ClickedJob = false;

            if (empIndex >= 0 && no >= 0)
            {
                // MouseDown in selection box ?
                if (selectionBox != null
                    && pt.X >= selectionBox.DrawnRect.Left && pt.X <= selectionBox.DrawnRect.Right
                    && pt.Y >= selectionBox.DrawnRect.Top && pt.Y <= selectionBox.DrawnRect.Bottom)
                {
                    ClickedSelectionBox = true;
                    dragAction = GetDragOption(selectionBox.DrawnRect, pt);
                    if (dragAction == DragActions.None)
                        dragAction = DragActions.DrawSelectionBox;
                }
                else
                {
                    // MouseDown on Shift ?
                    HitTestResult result = VisualTreeHelper.HitTest(this, pt);
                    // The type is compared exactly, so only NodeVisual hits count, and only
                    // draggable ones arm MoveShift. The row under the pointer becomes the route
                    // the drag starts from.
                    if (result != null && result.VisualHit.GetType() == typeof(NodeVisual))
                    {
                        NodeVisual visual = (NodeVisual)result.VisualHit;
                        if (visual.CanDrag)
                        {
                            ClickedJob = true;
                            lastClickedVisual = visual;
                            dragAction = DragActions.MoveShift;
                            firstClickedVisual = lastClickedVisual;
                            lastDropEmployeeIndex = empIndex;
                        }
                    }
                }
            }
            else dragAction = DragActions.None;

            // A right press cancels any armed drag and opens a menu: the selection menu inside the
            // box, a delete item over a draggable node, or the main window's menu otherwise.
            // Outside the box the selection is also cleared.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                dragAction = DragActions.None;
                if (ClickedSelectionBox)
                {
                    ShowSelectionBoxContextMenu();
                }
                else
                {
                    if (selectionBox != null)
                    {
                        RemoveVisual(selectionBox);
                        selectionBox = null;
                    }
                    if (ClickedJob)
                    {
                        ContextMenu menu = new ContextMenu();
                        menu.Items.Add(new DeleteNodeMenuItem(this));
                        menu.IsOpen = true;
                    }
                    else mainWindow.ShowContextMenu();
                }
            }
        }

        private void Panel_MouseMove(object sender, MouseEventArgs e)
        {
            Point pt = e.GetPosition((UIElement)sender);

            // While dragging, mouse moves only prompt another DoDrag step; the hover cursor and
            // popup logic below are skipped.
            if (dragging)
            {
                DoDrag();
            }
            else
            {
                // Hover tracking: highlights the row in the resources table under the pointer; the
                // column update runs too.
                UIResource mouseOverEmployee = Specs.GetEmployee(pt.Y, solution);
                int mouseOverColumn = Specs.GetIntervalIndex(pt.X, solution.Solution.Problem);
                UpdateRowHighlight(mouseOverEmployee);
                UpdateColumnHighlight(mouseOverColumn);

                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // We should start a drag because the LeftMouseButton is pressed
                    if (dragAction != DragActions.None // prevents assertion: we should only get here in case of drag. (because of LeftMouseButton == Pressed)
                        && (Math.Abs(pt.X - lastClickPt.X) > SystemParameters.MinimumHorizontalDragDistance
                        || Math.Abs(pt.Y - lastClickPt.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        if (dragAction == DragActions.MoveShift)
                        {
                            // The ghost is drawn for the row under the pointer on layer 1 without
                            // a shadow, and starts hidden; ShiftDragMove shows it only where a
                            // move is rejected.
                            draggedVisual = CreateRouteItemVisual(lastClickedVisual.Node, mouseOverEmployee, false, 1, false);
                            HideDraggedVisual();
                            AddDraggedVisual();
                        }
                        StartDrag(pt);
                        return;
                    }
                }
                else
                {
                    // With no button pressed, only the cursor and popup change: resize cursors
                    // near box edges, an arrow inside the box, a hand over draggable nodes.
                    bool mouseOverSelectionBox = false;
                    if (selectionBox != null)
                    {
                        Rect selectionRect = selectionBox.DrawnRect;
                        if (pt.X >= selectionRect.Left && pt.X <= selectionRect.Right && pt.Y >= selectionRect.Top && pt.Y <= selectionRect.Bottom)
                        {
                            mouseOverSelectionBox = true;
                            DragActions option = GetDragOption(selectionBox.DrawnRect, pt);
                            if (option == DragActions.ResizeSelectionBoxLeftEdge || option == DragActions.ResizeSelectionBoxRightEdge)
                                { if (Cursor != Cursors.SizeWE) Cursor = Cursors.SizeWE; }
                            else if (option == DragActions.ResizeSelectionBoxTopEdge || option == DragActions.ResizeSelectionBoxBottomEdge)
                                { if (Cursor != Cursors.SizeNS) Cursor = Cursors.SizeNS; }
                            else { if (Cursor != Cursors.Arrow) Cursor = Cursors.Arrow; }
                        }
                    }

                    if (!mouseOverSelectionBox)
                    {
                        HitTestResult result = VisualTreeHelper.HitTest(this, pt);

                        if (result != null)
                        {
                            if (result.VisualHit.GetType() == typeof(NodeVisual))
                            {
                                NodeVisual visual = (NodeVisual)result.VisualHit;
                                if (visual.CanDrag)
                                {
                                    if (Cursor != Cursors.Hand)
                                        Cursor = Cursors.Hand;
                                }
                                else
                                {
                                    if (Cursor != Cursors.Arrow)
                                        Cursor = Cursors.Arrow;
                                }
                                // Over any node, draggable or not, its detail popup is shown for
                                // the hovered row, and the method returns.
                                ShowRouteNodePopup(visual.Node, mouseOverEmployee.Index);
                                return;
                            }
                            else
                            {
                                if (Cursor != Cursors.Arrow)
                                    Cursor = Cursors.Arrow;
                                // A hit on something other than a node hides the popup; when
                                // nothing is hit at all, the popup is left as it is.
                                HideViolationPopup();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The shadow is added before the node so it paints beneath it, and both go to the upper
        /// layer above all row visuals.
        /// </summary>
        private void AddDraggedVisual()
        {
            if (draggedVisual != null)
            {
                draggedVisual.Transform = draggedVisualTranslate;
                if (draggedVisual.DropShadow != null)
                    childrenZ_1.Add(draggedVisual.DropShadow);
                childrenZ_1.Add(draggedVisual);
            }
        }


        /// <summary>
        /// Capturing the mouse keeps move and up events coming when the pointer leaves the panel.
        /// Stopwatch.Start resumes without resetting, which is harmless because only differences
        /// between readings are used.
        /// </summary>
        private void StartDrag(Point pt)
        {
            dragging = true;
            this.CaptureMouse();
            if (dragStopWatch == null)
                dragStopWatch = new Stopwatch();
            dragStopWatch.Start();
            // Setting -5 makes the first difference at least dragInterval (elapsed time is never
            // negative), so the first step never sleeps.
            lastDragElapsedMilliSecs = -5; //milliseconds
            lastDragPt = pt;
            DoDrag();
        }

        private void DoDrag()
        {
            // Steps queued through the dispatcher may run after the button is up; they then stop
            // here, which also ends the auto-scroll loop.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
                return;

            Point pt = Mouse.GetPosition(this);
            bool resume = false;

            #region sleep if not enough time passed since last move during sim (to prevent system overload)
            // Throttle on the UI thread: if only 2 ms passed since the last step, the thread
            // sleeps the remaining 3 ms before handling this one.
            long millisecsDiff = dragStopWatch.ElapsedMilliseconds - lastDragElapsedMilliSecs;
            if (millisecsDiff < dragInterval)
            {
                Thread.Sleep((int)(dragInterval - millisecsDiff));
            }
            lastDragElapsedMilliSecs = dragStopWatch.ElapsedMilliseconds;
            #endregion

            // Each handler returns true when it scrolled the view; the view can then move under a
            // still pointer, so the step must repeat even without new mouse events.
            if (dragAction == DragActions.MoveShift)
                resume= ShiftDragMove(pt);
            else if (dragAction == DragActions.DrawSelectionBox)
                resume= DrawSelectionBox(lastClickPt, pt, pt);
            else if (dragAction == DragActions.ResizeSelectionBoxLeftEdge || dragAction == DragActions.ResizeSelectionBoxRightEdge
                || dragAction == DragActions.ResizeSelectionBoxTopEdge || dragAction == DragActions.ResizeSelectionBoxBottomEdge)
                resume = SelectionBoxDragResize(pt);

            // Updated after the handler, because the handlers compare the new point with the
            // previous sample to pick the scroll direction.
            lastDragPt = pt;
            if (resume)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new MainWindow.ZeroArgDelegate(DoDrag));
        }


        /// <summary>
        /// Clears the table highlight and forgets the row, so the next hover inside the panel
        /// highlights again.
        /// </summary>
        private void Panel_MouseLeave(object sender, MouseEventArgs e)
        {
            mainWindow.ResourcesTable.Table.Body.DeHighlightRow();
            lastMouseOverRow = -1;
        }

        /// <summary>
        /// Rebuilds the box from its unsnapped MouseRect, moving the dragged edge to the pointer
        /// and keeping the other three. Example: dragging the top edge of a rect spanning Y 100 to
        /// 200 to Y 120 gives corners at Y 120 and 200. When the pointer passes the far side,
        /// dragAction switches to the opposite edge before the corners are built.
        /// </summary>
        private bool SelectionBoxDragResize(Point pt)
        {
            if (selectionBox == null)
                return false;

            Point pt1, pt2;
            Rect selrect = selectionBox.MouseRect;

            if (dragAction == DragActions.ResizeSelectionBoxTopEdge || dragAction == DragActions.ResizeSelectionBoxBottomEdge)
            {
                if (pt.Y < selrect.Top)
                {
                    pt2 = new Point(selrect.X, pt.Y);
                    pt1 = new Point(selrect.Right, selrect.Bottom);
                    dragAction = DragActions.ResizeSelectionBoxTopEdge;
                }
                else if (pt.Y > selrect.Bottom)
                {
                    pt1 = new Point(selrect.X, selrect.Top);
                    pt2 = new Point(selrect.Right, pt.Y);
                    dragAction = DragActions.ResizeSelectionBoxBottomEdge;
                }
                else
                {
                    if (dragAction == DragActions.ResizeSelectionBoxTopEdge)
                    {
                        pt2 = new Point(selrect.X, pt.Y);
                        pt1 = new Point(selrect.Right, selrect.Bottom);
                    }
                    else
                    {
                        pt1 = new Point(selrect.X, selrect.Top);
                        pt2 = new Point(selrect.Right, pt.Y);
                    }
                }
            }
            else // left and right edge
            {
                if (pt.X < selrect.Left)
                {
                    pt2 = new Point(pt.X, selrect.Top);
                    pt1 = new Point(selrect.Right, selrect.Bottom);
                    dragAction = DragActions.ResizeSelectionBoxLeftEdge;
                }
                else if (pt.X > selrect.Right)
                {
                    pt1 = new Point(selrect.Left, selrect.Top);
                    pt2 = new Point(pt.X, selrect.Bottom);
                    dragAction = DragActions.ResizeSelectionBoxRightEdge;
                }
                else
                {
                    if (dragAction == DragActions.ResizeSelectionBoxLeftEdge)
                    {
                        pt2 = new Point(pt.X, selrect.Top);
                        pt1 = new Point(selrect.Right, selrect.Bottom);
                    }
                    else
                    {
                        pt1 = new Point(selrect.Left, selrect.Top);
                        pt2 = new Point(pt.X, selrect.Bottom);
                    }
                }
            }
            // The pointer is passed on as well, so DrawSelectionBox can auto-scroll in the
            // direction of motion.
            return DrawSelectionBox(pt1, pt2, pt);
        }

        /// <summary>
        /// One drag step of a node move. It translates the ghost by the offset from the press
        /// point, auto-scrolls toward the ghost's leading edge, and, if the slot under the pointer
        /// differs from the node's place, applies the move to the model at once and redraws.
        /// Returns whether the view scrolled.
        /// </summary>
        private bool ShiftDragMove(Point pt)
        {
            double dx = pt.X - lastClickPt.X;
            double dy = pt.Y - lastClickPt.Y;
            Point dragPoint = new Point();

            bool doResume = false;

            double m_Left = firstClickedVisual.X + dx;
            double m_Top = firstClickedVisual.Y + dy;

            // The scroll target is the ghost's edge in the direction of motion plus padding, so
            // scrolling reveals room ahead of the node rather than under the pointer.
            if (pt.X < lastDragPt.X)
                dragPoint.X = m_Left - Specs.ShiftDragEdgePadding;
            else if (pt.X > lastDragPt.X)
                dragPoint.X = m_Left + Specs.ShiftWidth + Specs.ShiftDragEdgePadding;
            else
                dragPoint.X = pt.X;

            if (pt.Y < lastDragPt.Y)
                dragPoint.Y = m_Top - Specs.ShiftDragEdgePadding;
            else if (pt.Y > lastDragPt.Y)
                dragPoint.Y = m_Top + Specs.ShiftHeight + Specs.ShiftDragEdgePadding;
            else
                dragPoint.Y = pt.Y;

            Delta2D deltaScroll = ExtendedScrollViewer.ScrollTowardsPoint(dragPoint, false, mainWindow.routesPanelScrollViewer, Scale);
            doResume = deltaScroll.X != 0 || deltaScroll.Y != 0;

            #region move

            // The ghost shares this transform, so it follows the pointer even while it is hidden.
            draggedVisualTranslate.X = dx;
            draggedVisualTranslate.Y = dy;

            int indxNew = Specs.GetItemIndex(pt.X, solution.Solution.Problem);
            UIResource mouseOverEmployee = Specs.GetEmployee(pt.Y, solution);
            UpdateRowHighlight(mouseOverEmployee);
            UpdateColumnHighlight(Specs.GetIntervalIndex(pt.X, solution.Solution.Problem));

            // Over no row or no item slot, nothing changes in the model; the ghost is shown so the
            // user still sees what is being dragged.
            if (mouseOverEmployee == null || indxNew < 0)
            {
                ShowDraggedVisual();
                return doResume;
            }

            // The old route is taken from lastDropEmployeeIndex, not from the visual's row,
            // because earlier steps of this drag may already have moved the part.
            UIResource employeeOld = solution.IndexedResources[lastDropEmployeeIndex];
            RouteItem node = lastClickedVisual.Node;
            if (mouseOverEmployee == employeeOld)
            {
                // A part that must come after the end is clamped to the route's last index so it
                // cannot be placed past it.
                if (node.JobPart.Position == JobPart.RoutePosition.AfterEndNoLocation)
                {
                    int routeLength = solution.Solution.GetRouteLength(employeeOld.Resource);
                    if (indxNew >= routeLength)
                        indxNew = routeLength - 1;
                }

                // Dropping on the node's own slot or the slot just before it would leave the order
                // unchanged, and a part that must stay between start and end may not reach the End
                // item; both cases are rejected with the ghost shown.
                if (lastClickedVisual.Node.Index == indxNew || lastClickedVisual.Node.Index == indxNew + 1 ||
                    (node.JobPart.Position == JobPart.RoutePosition.BetweenStartAndEnd &&
                    indxNew >= GetRouteEndIndex(solution.Solution, employeeOld.Resource)))
                {
                    ShowDraggedVisual();
                    return doResume;
                }

                // Same route: remove the part, then reinsert it. The index is shifted by one when
                // the target lies after the old place. Example: with the node at 5, target 2 gives
                // insert index 2, while target 7 gives insert index 6.
                solution.Solution.UnassignJobPart(employeeOld.Resource, lastClickedVisual.Node.JobPart);
                    int newIndex;
                    if (indxNew < lastClickedVisual.Node.Index)
                        newIndex = indxNew + 1;
                    else
                        newIndex = indxNew;
                    solution.Solution.InsertJobPart(employeeOld.Resource, lastClickedVisual.Node.JobPart, newIndex - 1);
            }
            else
            {
                // Other route: the same clamp and End checks, measured on the target route, then
                // the part is moved from the old route to the new one at the hovered index.
                if (node.JobPart.Position == JobPart.RoutePosition.AfterEndNoLocation)
                {
                    int routeLength = solution.Solution.GetRouteLength(mouseOverEmployee.Resource);
                    if (indxNew > routeLength - 1)
                        indxNew = routeLength - 1;
                }

                if (node.JobPart.Position == JobPart.RoutePosition.BetweenStartAndEnd &&
                    indxNew >= GetRouteEndIndex(solution.Solution, mouseOverEmployee.Resource))
                {
                    ShowDraggedVisual();
                    return doResume;
                }

                solution.Solution.UnassignJobPart(employeeOld.Resource, lastClickedVisual.Node.JobPart);
                solution.Solution.InsertJobPart(mouseOverEmployee.Resource, lastClickedVisual.Node.JobPart, indxNew);
            }
            // After an accepted move, the real node is redrawn in its new place, so the ghost is
            // hidden.
            HideDraggedVisual();
            RouteItem n = lastClickedVisual.Node;
            int oldIndex = n.Index;
            int[] changedNodesOfPreviousRoute = oldIndex == indxNew ?
                   new int[] { indxNew } : new int[] { oldIndex, indxNew };
            RefreshCoverTable(changedNodesOfPreviousRoute);
            // The target route becomes the source for the next drag step.
            lastDropEmployeeIndex = mouseOverEmployee.Index;
            lastDropIntervalIndex = indxNew;
            // The old row is always redrawn; the target row only when it differs, and the map and
            // table refresh covers the same one or two rows.
            RedrawRow(employeeOld.Index);
            UIResource[] changedEmps;
            if (employeeOld.Index != mouseOverEmployee.Index)
            {
                RedrawRow(mouseOverEmployee.Index);
                changedEmps = new UIResource[] { mouseOverEmployee, employeeOld };
            }
            else
                changedEmps = new UIResource[] { mouseOverEmployee };

            // Redrawing made new visuals, so the moved node is looked up again in its new row;
            // later steps compare against its new Index.
            lastClickedVisual = GetNodeVisual(mouseOverEmployee.Index, lastClickedVisual.Node);
            RefreshPenaltyLabels(changedNodesOfPreviousRoute, changedEmps, mouseOverEmployee, redrawMapOnDrag);
            HideViolationPopup();
            // The popup is rebuilt for the node's new place, since the previous one belonged to
            // the old position.
            ShowRouteNodePopup(lastClickedVisual.Node, lastDropEmployeeIndex);
            #endregion move

            return doResume;
        }

        /// <summary>
        /// Walks the detailed route from item 1 (item 0 is the start) along Next links and returns
        /// the position of the End item, or -1 if none is found. For Start, A, B, End it returns 3.
        /// The route must have at least two items, since element 1 is read directly.
        /// </summary>
        private int GetRouteEndIndex(Solution solution, Resource resource)
        {
            RouteItem node = solution.GetDetailedRoute(resource)[1];
            int index = 1; //skip start
            while (node != null)
            {
                if (node.ItemType == RouteItemType.End)
                    return index;
                index++;
                node = node.Next;
            }
            return -1;
        }


        /// <summary>
        /// A full Redraw is needed because the background is sized to the larger of the viewport
        /// and the table.
        /// </summary>
        internal void ViewportChanged(double width, double height)
        {
            ViewportWidth = width;
            ViewportHeight = height;
            Redraw();
        }

        /// <summary>
        /// Matches by JobPart rather than by RouteItem, so it still finds the node after its row
        /// has been redrawn from the model; returns null after a console warning when the part is
        /// not in that row.
        /// </summary>
        private NodeVisual GetNodeVisual(int index, RouteItem node)
        {
            foreach (NodeVisual visual in RowShiftVisuals[index])
            {
                if (visual.Node.JobPart == node.JobPart)
                    return visual;
            }
            Console.WriteLine("warning: item not found");
            return null;
        }


        //	DRAWING AND REDRAWING ***********************************************




        private bool DrawSelectionBox(Point pt1, Point pt2, Point pt)
        {
            // Draws the selection between two corners given in any order, snapped outward to whole
            // columns and whole rows. It records the rows whose nodes lie fully inside in Staff,
            // with the covered column range. Returns whether it auto-scrolled; it returns false
            // without drawing when the column range is invalid, and in that case the previous box
            // stays.
            bool doResume = false;
            double top, bottom;
            if (pt1.Y > pt2.Y)
            {
                bottom = pt1.Y;
                top = pt2.Y;
            }
            else
            {
                bottom = pt2.Y;
                top = pt1.Y;
            }

            double left, right;
            if (pt1.X > pt2.X)
            {
                right = pt1.X;
                left = pt2.X;
            }
            else
            {
                right = pt2.X;
                left = pt1.X;
            }

            // Only during a drag, the scroll target is the pointer pushed 40 px horizontally and
            // 50 px vertically in the direction of motion.
            if (dragging)
            {
                Point dragPoint = new Point();
                if (pt.X < lastDragPt.X)
                    dragPoint.X = pt.X - 40;
                else if (pt.X > lastDragPt.X)
                    dragPoint.X = pt.X + 40;
                else
                    dragPoint.X = pt.X;

                if (pt.Y < lastDragPt.Y)
                    dragPoint.Y = pt.Y - 50;
                else if (pt.Y > lastDragPt.Y)
                    dragPoint.Y = pt.Y + 50;
                else
                    dragPoint.Y = pt.Y;

                Delta2D deltaScroll = ExtendedScrollViewer.ScrollTowardsPoint(dragPoint, false, mainWindow.routesPanelScrollViewer, Scale);
                doResume = deltaScroll.X != 0 || deltaScroll.Y != 0;
            }

            int itmIndex = Specs.GetIntervalIndex(pt.X, solution.Solution.Problem);
            UIResource empIndex = Specs.GetEmployee(pt.Y, solution);
            UpdateRowHighlight(empIndex);
            UpdateColumnHighlight(itmIndex);

            // Clamped to the grid: top not above 0, bottom at most one pixel above the Y just past
            // the last row.
            if (top < 0) top = 0;
            double employeesHeight = Specs.GetYCoord(solution.IndexedResources.Length);
            if (bottom >= employeesHeight) bottom = employeesHeight - 1;

            bool snapToSelectionOfIntervals = true;
            bool snapToSelectionOfResources = true;

            #region determine beginOfInterval and begin- & endItemIndex

            double beginOfIntervalX = left;
            int iStart = Specs.GetIntervalIndex(left, solution.Solution.Problem);
            // A left edge code of -1 snaps to column 0; -2 means there is no valid column to start
            // from, so no box is drawn.
            if (iStart == -1)
            {
                #region select the first day
                iStart = 0;
                beginOfIntervalX = Specs.GetXCoord(iStart);
                #endregion
            }
            else if (iStart == -2)
            {
                return false;
            }
            else
            {
                if (snapToSelectionOfIntervals)
                {
                    // select whole interval
                    beginOfIntervalX = Specs.GetXCoord(iStart);
                }
            }

            double endOfIntervalX = right;

            #region determine index of last interval iStop
            int iStop = Specs.GetIntervalIndex(right, solution.Solution.Problem);
            // A right edge code of -1 gives no box; -2 extends the selection through the last
            // column.
            if (iStop == -1)
            {
                // the end of the interval is located before or in the first interval
                return false;
            }
            else if (iStop == -2)
            {
                #region select all till last day
                iStop = Specs.GetColumnCount(solution);
                endOfIntervalX = Specs.GetXCoord(iStop) + Specs.ColumnWidth;
                #endregion
            }
            else if (snapToSelectionOfIntervals)
            {
                // select whole interval
                endOfIntervalX = Specs.GetXCoord(iStop) + Specs.ColumnWidth;

            }
            #endregion

            double firstItemLeftX = Specs.GetShiftXCoord(iStart);

            if (!snapToSelectionOfIntervals)
            {
                if (firstItemLeftX < beginOfIntervalX)
                {
                    ++iStart;
                    firstItemLeftX += Specs.ColumnWidth;
                }
                if (endOfIntervalX < Specs.GetShiftXCoord(iStop) + Specs.ShiftWidth)
                    --iStop;
            }
            #endregion

            #region remove existing selectionBox
            // The old box is only removed once the new one is known to be valid.
            if (selectionBox != null)
                RemoveVisual(selectionBox);
            #endregion

            #region determine top- & bottomIndex of resources
            // Rows snap outward: top to one pixel above the top row's Y, bottom to the last pixel
            // of the bottom row.
            UIResource employeeTop = Specs.GetEmployee(top, solution);
            if (snapToSelectionOfResources)
            {
                if (employeeTop != null)
                    top = Specs.GetYCoord(employeeTop.Index) - 1;
                UIResource employeeBottom = Specs.GetEmployee(bottom, solution);
                if (employeeBottom != null)
                    bottom = Specs.GetYCoord(employeeBottom.Index) + Specs.RowHeight - 1;
            }
            #endregion

            // MouseRect keeps the raw corners so later resizes follow the pointer; drawnRect is
            // the snapped shape used for hit tests and drawing.
            Rect mouseRect = new Rect(pt1, pt2);

            Rect drawnRect = new Rect(
                new Point(beginOfIntervalX, top),
                new Point(endOfIntervalX, bottom));

            //create new selectionBox
            selectionBox = new SelectionBoxVisual(mouseRect, drawnRect, iStart, iStop);

            DrawingContext dc = selectionBox.RenderOpen();
            var cornerRadius = new CornerRadius(2, 2, 2, 2);

            #region build selection.staff of the employees in the selection region
            selectionBox.Staff = new List<UIResource>();
            double currentHeight = top;

            // Uses clipped highlights only when columns times whole rows is under 40. Example: 4
            // columns by 3.7 rows counts as 4 × 3 = 12 and uses the clip; 10 × 5 = 50 does not.
            // Each covered node adds one more geometry combine.
            bool useClipBasedHighlights = (iStop - iStart) * (int)((bottom-top)/ Specs.RowHeight) < 40;
            
            Geometry clip = null;
            // The clip starts as the box outline grown by one pixel on every side; each node
            // rectangle is then Xor-ed into it, cutting holes so the highlight fill is not painted
            // over the nodes.
            if (useClipBasedHighlights)
                clip = DrawingFunctions.GetGeometry(new Rect(drawnRect.X - 1, drawnRect.Y - 1, drawnRect.Width + 2, drawnRect.Height + 2), cornerRadius);


            List<Rect> shiftRectangles = new List<Rect>();

            // Walks rows downward from the top row. A row joins Staff only if its node band lies
            // strictly inside top and bottom. Its nodes are outlined for every column where a
            // whole node fits before the right edge.
            while (employeeTop != null)
            {
                double pnlTop = Specs.GetShiftTop(employeeTop.Index); double pnlBottom = pnlTop + Specs.ShiftHeight; 
                if (pnlTop > top && pnlBottom < bottom)
                {
                    double leftX = firstItemLeftX;
                    while (leftX + Specs.ShiftWidth <= endOfIntervalX)   
                    {                       
                        Rect mouseShiftRect = new Rect(new Point(leftX, pnlTop - 1), new Point(leftX + Specs.ShiftWidth, pnlBottom));
                        shiftRectangles.Add(mouseShiftRect);
                        Rect r = new Rect(new Point(leftX + 1, pnlTop), new Point(leftX + Specs.ShiftWidth, pnlBottom));

                        if (useClipBasedHighlights)
                        {
                            Geometry g = DrawingFunctions.GetGeometry(r, Specs.shiftCornerRadius);
                            clip = System.Windows.Media.Geometry.Combine(clip, g, GeometryCombineMode.Xor, null);
                        }

                        // A sheen is drawn over each selected node: its upper two thirds on a dark
                        // background (height / 1.5), or its lower 40% otherwise (height / 2.5,
                        // moved down to the node's bottom).
                        if (TableStyles.DarkBackground)
                        {
                            r.Height = r.Height /1.5;
                            DrawingFunctions.DrawRoundedRectangle(dc, TableStyles.ShinyShiftBrush, null, r, Specs.shiftCornerRadius);
                        }
                        else
                        {
                            r.Height = r.Height /2.5;
                            r.Y = pnlBottom - r.Height;
                            DrawingFunctions.DrawRoundedRectangle(dc, TableStyles.ShinyShiftBrush, null, r, Specs.shiftCornerRadius);
                        }

                        leftX += Specs.ColumnWidth;  // shift to right by one step
                    }
                    selectionBox.Staff.Add(employeeTop);
                }

                // The next row is found by probing one row height below this row's node band; the
                // walk stops once that probe passes the bottom of the box.
                currentHeight = pnlBottom + Specs.RowHeight;
                if (currentHeight > bottom)
                    break;
                employeeTop = Specs.GetEmployee(currentHeight, solution);
            }
            #endregion

            #region build selectionBox visual
            // The fill and border are drawn through the clip first, then the node outlines on top.
            if (useClipBasedHighlights)
                dc.PushClip(clip);
            DrawingFunctions.DrawRoundedRectangle(dc, TableStyles.HighlightBrush, null, drawnRect, cornerRadius);
            DrawingFunctions.DrawSnappedRoundedRectangle(dc, null, TableStyles.HighlightBorderPen, drawnRect, cornerRadius);

            foreach (Rect r in shiftRectangles)
                DrawingFunctions.DrawSnappedRoundedRectangle(dc, null, TableStyles.SelectionBoxBorderPen, r, Specs.shiftCornerRadius);
            #endregion

            dc.Close();

            AddVisual(selectionBox);

            return doResume;
        }


        /// <summary>
        /// Each node visual is removed from the layer it was added to, by its own zIndex. With
        /// updatearray false, the caller keeps RowShiftVisuals in step itself.
        /// </summary>
        private void RemoveShiftVisual(NodeVisual visual, bool updatearray = true)
        {
            if (visual.DropShadow != null)
                RemoveVisual(visual.DropShadow, visual.zIndex);
            RemoveVisual(visual, visual.zIndex);
            if (updatearray)
                RowShiftVisuals[visual.RowIndex].Remove(visual);
        }

        private void AddShiftVisual(NodeVisual visual, bool updatearray = true)
        {
            if (visual.DropShadow != null)
                AddVisual(visual.DropShadow, visual.zIndex);
            AddVisual(visual, visual.zIndex);
            if (updatearray)
                RowShiftVisuals[visual.RowIndex].Add(visual);
        }


        private void AddRowVisual(DrawingVisual visual, int row)
        {
            AddVisual(visual);
            RowVisuals[row].Add(visual);
        }

        private void RemoveRowVisual(DrawingVisual visual, int row)
        {
            RemoveVisual(visual);
            RowVisuals[row].Remove(visual);
        }

        /// <summary>
        /// The opacity guards keep repeated calls, made once per drag step, from rewriting the same
        /// value.
        /// </summary>
        private void HideDraggedVisual()
        {
            if (draggedVisual.Opacity > 0)
            {
                draggedVisual.Opacity = 0;
                if (draggedVisual.DropShadow != null)
                    draggedVisual.DropShadow.Opacity = 0;
            }
        }

        private void ShowDraggedVisual()
        {
            if (draggedVisual.Opacity <= 0)
            {
                draggedVisual.Opacity = 0.3;
                if (draggedVisual.DropShadow != null)
                    draggedVisual.DropShadow.Opacity = 0.3;
            }
        }

        private void RefreshCoverTable(int[] indexes)
        {
        }



        /// <summary>
        /// checks if an assignment is allowed according to View
        /// </summary>
        /// <param name="oldDay">old shift number</param>
        /// <param name="newDay">new shift number</param>
        /// <param name="oldEmployee">old employee</param>
        /// <param name="newEmployee">new employee</param>
        /// <param name="newStart">moved shift assigned to new employee</param>

        private bool IsLegalAssignment(int oldDay, int newDay, UIResource oldEmployee, UIResource newEmployee, int newStart)
        {
            return true;
        }

        // ***** CONTEXTMENU VISUALS *****

        private void ShowSelectionBoxContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(new RemoveNodesMenuItem(this, 1));
            menu.Items.Add(new Separator());
            if (!menu.IsOpen)
                menu.IsOpen = true;
        }

        /// <summary>
        /// Looks for an edge within five pixels of the point. Left and right are tested before top
        /// and bottom, so near a corner the horizontal resize wins. Callers only ask for points
        /// inside the box, so in practice only the inner five pixels of each edge count.
        /// </summary>
        private DragActions GetDragOption(Rect rect, Point pt)
        {
            double ptRange = 5;
            if (pt.X >= rect.Left - ptRange && pt.X <= rect.Left + ptRange)
                return DragActions.ResizeSelectionBoxLeftEdge;
            if (pt.X >= rect.Right - ptRange && pt.X <= rect.Right + ptRange)
                return DragActions.ResizeSelectionBoxRightEdge;
            if (pt.Y >= rect.Top - ptRange && pt.Y <= rect.Top + ptRange)
                return DragActions.ResizeSelectionBoxTopEdge;
            if (pt.Y >= rect.Bottom - ptRange && pt.Y <= rect.Bottom + ptRange)
                return DragActions.ResizeSelectionBoxBottomEdge;
            return DragActions.None;
        }

        /// <summary>
        /// Builds the hover popup for a route node. It shows a heading line with the IDs, a two-row
        /// table from GetInformation and any violation text. The popup is placed where most of it
        /// is visible in the scroll viewer, and it is drawn as a shadowed background plus a text
        /// and border visual that share one position transform.
        /// </summary>
        private void ShowRouteNodePopup(RouteItem node, int rowIndex)
        {
            if (lastPopupShiftTested != null && lastPopupShiftTested == node)
                return;

            HideViolationPopup();
            lastPopupShiftTested = node;

            string violationMessage = "";
            bool hasViolation = false;

            // Indexes by the node's route position in this row's strings, so RedrawRow must have
            // run for the row since the route last changed.
            if (!string.IsNullOrEmpty(ViolationStrings[rowIndex][node.Index]))
            {
                violationMessage = "Violations : " + Environment.NewLine + ViolationStrings[rowIndex][node.Index];
                hasViolation = true;
            }

            double w = Specs.ColumnWidth;
            double h = Specs.RowHeight;
            double top = Specs.GetYCoord(rowIndex);

            #region construct information panel 
            string[][] data = GetInformation(node);
            Styles style = TableStyles;
            ScrollViewer scrollview = mainWindow.routesPanelScrollViewer;

            int rows = data.Length;
            int cols = data[0].Length;

            double moreWidth = 8;
            double[] colWidths = new double[cols];
            GlyphRunData[][] glyphData = new GlyphRunData[rows][];
            // Measures every cell first: each column is as wide as its widest text plus 8 pixels,
            // and each empty cell becomes a single space.
            for (int r = 0; r < glyphData.Length; ++r)
            {
                GlyphRunData[] rowData = new GlyphRunData[cols];
                for (int c = 0; c < cols; ++c)
                {
                    string text = data[r][c];
                    if (string.IsNullOrEmpty(text))
                        text = " ";
                    rowData[c] = new GlyphRunData(text, style.GlyphTypeface, style.PopupFontSize);
                    if (rowData[c].Width + moreWidth > colWidths[c])
                        colWidths[c] = rowData[c].Width + moreWidth;
                }
                glyphData[r] = rowData;
            }

            // The popup content width is the largest of the table width, the violation text width
            // and the heading width.
            double maxRowWidth = 0;
            for (int c = 0; c < cols; ++c)
                maxRowWidth += colWidths[c];

            FormattedText formattedViolationMessage = new FormattedText(violationMessage, style.Culture, System.Windows.FlowDirection.LeftToRight, style.Typeface, style.CoverPopupFontSize, style.PopUpForeground, MainWindow.PixelsPerDip);
            double violationMessageWidth = formattedViolationMessage.Width;
            if (violationMessageWidth > maxRowWidth) maxRowWidth = violationMessageWidth;

            //start drawing
            double padding = 3;
            double rowTop = padding;

            DrawingVisual visual = new DrawingVisual();
            DrawingContext dc = visual.RenderOpen();

            //header
            string label;
            // The heading is "ExternalID (ID)" when an external ID exists, otherwise the ID, or a
            // space when both are empty.
            if (!string.IsNullOrEmpty(node.ExternalID))
                label = node.ExternalID + " (" + (string.IsNullOrEmpty(node.ID) ? "" : node.ID) + ")";
            else
                label = string.IsNullOrEmpty(node.ID) ? " " : node.ID;

            var headergd = new GlyphRunData(label, style.GlyphTypeface, style.PopupFontSize);
            if (headergd.Width > maxRowWidth) maxRowWidth = headergd.Width;

            rowTop += headergd.Height;

            var headerPosition2 = new System.Windows.Point(padding, rowTop - 2);

            var g = new System.Windows.Media.GlyphRun(headergd.GlyphTypeface, 0, false, headergd.FontSize,MainWindow.PixelsPerDip, headergd.GlyphIndexes, headerPosition2, headergd.AdvanceWidths, null, null, null, null, null, null);
#pragma warning disable CS0618 // Type or member is obsolete
            DrawingFunctions.DrawSnappedGlyphRun(dc, style.PopUpForeground, g, null);
#pragma warning restore CS0618 // Type or member is obsolete

            // Two rules frame the 16-pixel column-heading row, one under the heading and one 16
            // pixels lower.
            double headerBottomLineY = rowTop + 2;
            DrawingFunctions.DrawSnappedLine(dc, style.tblHeaderGridPen, new Point(padding, headerBottomLineY), new Point(padding + maxRowWidth, headerBottomLineY));
            DrawingFunctions.DrawSnappedLine(dc, style.tblHeaderGridPen, new Point(padding, headerBottomLineY + 16), new Point(padding + maxRowWidth, headerBottomLineY + 16));

            //header row (first data row)
            for (int r = 0; r < 1; ++r)
            {
                GlyphRunData[] rowData = glyphData[r]; //note: rowData has the correct number of columns here
                rowTop += 16;
                double textLeft = padding;
                double textRight = textLeft;
                // Each table row is 16 pixels tall. Glyph runs are placed by baseline, so a
                // 12-pixel-high glyph sits with its baseline 2 pixels above the row's bottom.
                double glyphTop = rowTop - (16 - rowData[0].Height) / 2;

                for (int c = 0; c < cols; ++c)
                {
                    GlyphRunData gd = rowData[c];
                    textRight += colWidths[c];
                    // Column headings are centred in their column; the half of moreWidth added to
                    // the x then moves them right by 4 pixels.
                    double glyphX = textLeft + (textRight - textLeft) / 2 - gd.Width / 2;
                    var drawpoint = new System.Windows.Point(glyphX + moreWidth / 2, glyphTop);

                    var g2 = new System.Windows.Media.GlyphRun(gd.GlyphTypeface, 0, false, gd.FontSize, MainWindow.PixelsPerDip, gd.GlyphIndexes, drawpoint, gd.AdvanceWidths, null, null, null, null, null, null);
#pragma warning disable CS0618 // Type or member is obsolete
                    DrawingFunctions.DrawSnappedGlyphRun(dc, style.PopUpForeground, g2, null);
#pragma warning restore CS0618 // Type or member is obsolete
                    textLeft = textRight;
                }
            }

            //rows
            for (int r = 1; r < rows; ++r)
            {
                GlyphRunData[] rowData = glyphData[r]; //note: rowData has the correct number of columns here
                rowTop += 16;
                double lineLeft = padding;
                double textRight = lineLeft;
                double glyphTop = rowTop - (16 - rowData[0].Height) / 2;

                for (int c = 0; c < cols; ++c)
                {
                    GlyphRunData gd = rowData[c];
                    textRight += colWidths[c];
                    Point position;
                    // In value rows the first column is left-aligned and every other column
                    // right-aligned to its column edge.
                    if (c == 0)
                        position = new Point(lineLeft, glyphTop);
                    else
                        position = new Point(textRight - gd.Width, glyphTop);

                    var g2 = new System.Windows.Media.GlyphRun(gd.GlyphTypeface, 0, false, gd.FontSize, MainWindow.PixelsPerDip, gd.GlyphIndexes, position, gd.AdvanceWidths, null, null, null, null, null, null);
#pragma warning disable CS0618 // Type or member is obsolete
                    DrawingFunctions.DrawSnappedGlyphRun(dc, style.PopUpForeground, g2, null);
#pragma warning restore CS0618 // Type or member is obsolete
                    lineLeft = textRight;
                }
            }

            // The violation text goes below a separator line and adds its own height to the popup.
            if (hasViolation)
            {
                rowTop += 2;
                DrawingFunctions.DrawSnappedLine(dc, style.tblHeaderGridPen, new Point(padding, rowTop), new Point(padding + maxRowWidth, rowTop));
                rowTop += 4;
                Point messagePosition = new Point(padding, rowTop);
                dc.DrawText(formattedViolationMessage, messagePosition);
                rowTop += formattedViolationMessage.Height;
            }

            padding = 3;
            double popupHeight = (rowTop + padding);
            double popupWidth = (maxRowWidth + padding + padding);

            #region determine top left corner
            double left = Specs.GetXCoord(node);
            // Candidate positions: the node's left edge, or shifted left so the popup's right edge
            // meets the column's right edge (a 300-wide popup over a 60-wide column shifts 240
            // left). Vertically the popup goes just below the row, overlapping it by 6 pixels, or
            // just above it, also overlapping by 6.
            double newLeft = left - (popupWidth - w);   // off-shift to the left
            double upperTop = top + h - 6;
            double lowerTop = top - popupHeight + 6;
            Point pnt = BaseRouteTable.GetMostVisibleRectanglePosition(left, newLeft, upperTop, lowerTop, popupWidth, popupHeight, scrollview); //gets the point where the popup can fit in view
            left = pnt.X;
            top = pnt.Y;
            #endregion

            DrawingVisual visual3 = new DrawingVisual();
            DrawingContext dc3 = visual3.RenderOpen();
            Rect popupShape = new Rect(0, 0, popupWidth, popupHeight);
            CornerRadius popupCorners = new CornerRadius(5, 5, 5, 5);

            // The background carries the drop shadow on its own visual, so the text visual stays
            // sharp; the background is added first so it paints under the text.
            DrawingFunctions.SetDropshadowEffect(visual3, System.Windows.Media.Colors.Black, 3, 0.5);
            DrawingFunctions.DrawRoundedRectangle(dc3, style.PopupBackgroundBrush, null, popupShape, popupCorners);
            dc3.Close();

            DrawingFunctions.DrawRoundedRectangle(dc, null, style.TblBorderPen, popupShape, popupCorners);
            dc.Close();

            var popupPosition = new System.Windows.Media.TranslateTransform { X = left, Y = top };
            visual.Transform = popupPosition;
            visual3.Transform = popupPosition;

            lastPopupVisual = new PopupVisual(visual, visual3);

            #endregion

            if (lastPopupVisual != null)
            {
                AddVisual(lastPopupVisual.BackgroundVisual);
                AddVisual(lastPopupVisual.TextVisual);
            }
        }

        /// <summary>
        /// Returns a two-row table: 17 headings (the short set, since LANGUAGE_STYLE is 1) and 17
        /// matching values for the item. Start items fill only departure, journey, distance and
        /// cost; End items only arrival; every other item fills all columns.
        /// </summary>
        private string[][] GetInformation(RouteItem item)
        {
            //0 = full language
            //1 = shortened case
            var LANGUAGE_STYLE = 1;
            var lenghtOfStyles = 2;
            string[][] data = new string[lenghtOfStyles][];
            if (LANGUAGE_STYLE == 0)
            {
                data[0] = new string[] { " ", "location", "window", "target window", "volume", "service time", "arrive", "idle", "late", "depart", "journey", "break", "load", "distance", "cost", "value", "label" };
            }
            else
            {
                data[0] = new string[] { " ", "loc", "win", "tgt", "vol", "srv", "arr", "idl", "lte", "dep", "jou", "brk", "ld", "dis", "cst", "val", "lbl" };
            }

            // The window column always shows open and close times; the target column shows the
            // soft window close only when the part uses one, otherwise "-".
            string number, idColumn = Util.GetTime(item.JobPart.WindowOpen.Ticks) + "-" + Util.GetTime(item.JobPart.WindowClose.Ticks), extended_window_close = item.JobPart.SoftWindowIsUsed ? Util.GetTime(
            item.JobPart.SoftWindowClose.Ticks) : "-", volume = " ", serv = " ", idle = " ", late = " ", arr = " ", dep = " ";
            string journey = " ", locationLabel = " ", distance = "0.0", value = " ", label = " ";

            string br = Util.GetDurationLabel((int)Util.TicksToMinutes(item.Break));
            string snr = Util.GetLoadStr(item.CurrentLoad);
            // A part without a location gets -1, which the "000" format prints as "-001".
            int locIndex = item.JobPart.Loc == null ? -1 : item.JobPart.Loc.Index;
            double dist = 0;
            if (item.ItemType == RouteItemType.Start)// start node
            {
                number = "start";
                dep = Util.GetTime(item.DepartureTime.Ticks);
                journey = Util.GetDurationLabel2((int)Util.TicksToMinutes(item.TravelTimeToNext));
                distance = item.DistanceToNext.ToString("0.0");
                // The cost column is the distance to the next item times the problem's total
                // distance weight, printed with two decimals.
                dist = item.DistanceToNext * solution.Solution.Problem.TotalDistanceWeight;
                locationLabel = "[S] " + (locIndex).ToString("000");
            }
            else if (item.ItemType == RouteItemType.End)// end node
            {
                number = "end";
                arr = Util.GetTime(item.ArrivalTime.Ticks);
                locationLabel = "[E] " + (locIndex).ToString("000");
            }
            else//all the rest
            {
                int newIndex = GetNewLocationIndex(item);
                number = Util.GetTwoCharacterID(MainWindow.GetReportID(item.JobPart)) + " [" + item.JobPartIndex.ToString() + "]";
                volume = Util.GetLoadStr(item.JobPart.LoadChange);
                serv = Util.GetDurationLabel((int)Util.TicksToMinutes(item.ServiceTime));
                idle = Util.GetDurationLabel((int)Math.Ceiling(Util.TicksToMinutes(item.IdleTime)));
                late = Util.GetDurationLabel((int)Math.Ceiling(Util.TicksToMinutes(item.LateTime)));
                arr = Util.GetTime(item.ArrivalTime.Ticks);
                dep = Util.GetTime(item.DepartureTime.Ticks);
                journey = Util.GetDurationLabel2((int)Util.TicksToMinutes(item.TravelTimeToNext));
                distance = item.DistanceToNext.ToString("0.0");
                dist = item.DistanceToNext * solution.Solution.Problem.TotalDistanceWeight;
                // The location label is "[k] nnn", where k comes from GetNewLocationIndex and nnn
                // is the location index padded to three digits.
                locationLabel = "[" + newIndex.ToString() + "] " + locIndex.ToString("000");
                if (!string.IsNullOrEmpty(item.Label))
                    label = item.Label;
                // The value column is filled only on a job's first part: an unassigned weight
                // above 10000 prints as "∞", others with two decimals, for example 12.5 as
                // "12.50".
                if (item.JobPartIndex == 0)
                {
                    value = item.Job.UnassignedWeight > 10000 ? "∞" : item.Job.UnassignedWeight.ToString("0.00");
                }
            }
            if (string.IsNullOrEmpty(snr))
                snr = "-";

            data[1] = new string[] { number, locationLabel, idColumn, extended_window_close, volume, serv, arr, idle, late, dep, journey, br, snr, distance, dist.ToString("0.00"), value, label };
            return data;
        }

        /// <summary>
        /// Clears lastPopupShiftTested as well, so hovering the same node again shows a new popup.
        /// </summary>
        private void HideViolationPopup()
        {
            lastPopupShiftTested = null;
            if (lastPopupVisual != null)
            {
                RemoveVisual(lastPopupVisual.BackgroundVisual);
                RemoveVisual(lastPopupVisual.TextVisual);
                lastPopupVisual = null;
            }
        }

        /// <summary>
        /// Mirrors the hovered row into the resources table: null means no row (-1), and the table
        /// is only touched when the row changes, so plain mouse moves within one row cost nothing.
        /// </summary>
        private void UpdateRowHighlight(UIResource res)
        {
            int rowIndex = 0;

            if (res != null)
                rowIndex = res.Index;
            else
                rowIndex = -1;

            if (lastMouseOverRow != rowIndex)
            {
                lastMouseOverRow = rowIndex;

                if (rowIndex < 0)
                {
                    mainWindow.ResourcesTable.Table.Body.DeHighlightRow();
                }
                else
                {
                    mainWindow.ResourcesTable.Table.Body.DeHighlightRow();
                    mainWindow.ResourcesTable.Table.Body.HighlightRow(rowIndex);
                }
            }
        }

        private void UpdateColumnHighlight(int columnIndex)
        {
        }

        /// <summary>
        /// Rebuilds everything: both layers are emptied, the background is redrawn, and the per-row
        /// arrays are recreated with one slot per resource, with null lists so RedrawRow allocates
        /// fresh ones. Then every row is drawn.
        /// </summary>
        internal void Redraw()
        {
            RemoveAllVisuals();
            CreateBackground();
            int noofbands = solution.IndexedResources.Length;
            RowBackgrounds = new DrawingVisual[noofbands];
            RowShiftVisuals = new List<NodeVisual>[noofbands];
            RowVisuals = new List<DrawingVisual>[noofbands];
            ViolationStrings = new string[noofbands][];
            for (int i = 0; i < ViolationStrings.Length; ++i)
            {
                RedrawRow(i);
            }
        }

        /// <summary>
        /// Returns null, so RedrawRow adds no row background.
        /// </summary>
        private DrawingVisual CreateFrozenBackgroundVisual(int row)
        {
            return null;
        }

        /// <summary>
        /// Creates the visual for one route item. A circle of diameter ShiftWidth, filled with the
        /// resource's brush, is centred in the item's slot. Start and End get a black inner disk
        /// (radius 30% of the width) with "S" or "E"; other items show their node ID. With a
        /// violation, an outline is drawn 3 pixels outside the slot. The optional shadow is a
        /// separate blurred disk one pixel smaller.
        /// </summary>
        private NodeVisual CreateRouteItemVisual(RouteItem node, UIResource resource, bool includeDropShadow, int zIndex, bool hasViolation)
        {
            int r = resource.Index;
            
            double left = Specs.GetShiftXCoord(node);
            double top = Specs.GetShiftTop(r);
            double h = Specs.ShiftHeight;
            double w = Specs.ShiftWidth;

            NodeVisual visual = new NodeVisual(node, r, zIndex);
            DrawingContext dc = visual.RenderOpen();

            // X and Y keep the slot's top-left corner; ShiftDragMove adds the pointer offset to
            // them to find the ghost's edges.
            visual.X = left;
            visual.Y = top;

            Rect r2 = new Rect(left, top, w, h);
            double rr = w / 2;

            Brush brush = solution.ResourceBrushes[resource.Index];


            Point center = new Point(r2.Left + r2.Width / 2, r2.Top + r2.Height / 2);
            dc.DrawEllipse(brush, TableStyles.NodeStrokePen, center, rr, rr);

            if (node.ItemType == RouteItemType.Start || node.ItemType == RouteItemType.End)
            {
                dc.DrawEllipse(Brushes.Black, null, center, w * 0.30, w * 0.30);

                String txt = node.ItemType == RouteItemType.Start ? "S" : "E";
                FormattedText T = new FormattedText(txt, TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.NodeTypeface, 12, Brushes.White, MainWindow.PixelsPerDip);
                Point P = new Point(r2.Left + (r2.Width - T.Width) / 2, r2.Top + r2.Height / 2 - T.Height / 2);
                dc.DrawText(T, P);
            }
            else
            {
                FormattedText T = new FormattedText(Util.GetNodeID(node), TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.NodeTypeface, 12, Brushes.White, MainWindow.PixelsPerDip);
                Point P = new Point(r2.Left + (r2.Width - T.Width) / 2, r2.Top + r2.Height / 2 - T.Height / 2);
                dc.DrawText(T, P);
            }

            if (hasViolation)
            {
                double c = 3; // corner size
                double d = 3; // distance from nodeshiftbox
                Rect rect = new Rect(left - c, top - d, w + c + c, h + d + d -1);
                DrawingFunctions.DrawSnappedRoundedRectangle(dc, null, TableStyles.ViolationHighlightPenShiftsView, rect, Specs.shiftCornerRadius);
            }


            dc.Close();

            if (includeDropShadow)
            {
                DrawingVisual shadow = new DrawingVisual();
                DrawingContext dc2 = shadow.RenderOpen();

                DrawingFunctions.SetDropshadowEffect(shadow, System.Windows.Media.Colors.Black, 4, 0.4);
                Point center2 = new Point(center.X, center.Y);
                dc2.DrawEllipse(Brushes.Black, null, center2, rr - 1, rr - 1);
                dc2.Close();
                visual.DropShadow = shadow;
            }

            return visual;
        }


        /// <summary>
        /// Numbers the item by location changes along its route: walking forward from the first
        /// item, the count rises whenever the location differs from the previous one. For locations
        /// 7, 7, 3, 3 the item at position 3 gets 2, and the first item gets 0. Every item after
        /// the first, up to this one, must have a location.
        /// </summary>
        private int GetNewLocationIndex(RouteItem node)
        {
            RouteItem n = node;
            while(n.Previous != null)
                n = n.Previous;
            int oldIndex = -1;
            int newIndex = 0;
            while (n != node)
            {
                n = n.Next;
                if (n.JobPart.Loc.Index != oldIndex)
                    ++newIndex;
                oldIndex = n.JobPart.Loc.Index;
            }
            return newIndex;
        }

        /// <summary>
        /// Paints one visual covering at least the visible viewport in unscaled units (an 800-pixel
        /// viewport at scale 2 needs 400) with a line under each row. It then creates the
        /// column-wide highlightedColumn overlay, hidden at opacity 0 at x=0 for HighlightColumn to
        /// move.
        /// </summary>
        private void CreateBackground()
        {
            bool verticalLines = false;
            bool horizontalLines = true;
            int row_count = solution.IndexedResources.Length;
            int columnCount = Specs.GetColumnCount(solution);

            double width = Specs.GetXCoord(columnCount);
            TableWidth = width + Specs.TblPadding;
            // TableHeight adds 40 pixels below the last row so the last line can be seen.
            TableHeight = Specs.GetYCoord(row_count) + 40; // added 40 to see last line

            double backGroundWidth = Math.Max(ViewportWidth / Scale.ScaleX, TableWidth);
            double backGroundHeight = Math.Max(ViewportHeight / Scale.ScaleY, TableHeight);

            DrawingVisual visual = new DrawingVisual();
            DrawingContext dc = visual.RenderOpen();

            DrawingFunctions.DrawSnappedRectangle(dc, TableStyles.FrozenBrush, null, new Rect(new Size(backGroundWidth, backGroundHeight)));

            double xStartPoint = Specs.TblPadding;
            double yEndPoint = row_count * Specs.RowHeight + Specs.TableTop;

            #region calendar background
            if (verticalLines)
            {
                double xd2 = xStartPoint + Specs.ColumnWidth;
                for (int c = 0; c < columnCount - 1; c++)
                {
                    DrawingFunctions.DrawSnappedLine(dc, TableStyles.ColumnPen, new Point(xd2, Specs.TableTop), new Point(xd2, yEndPoint));
                    xd2 += Specs.ColumnWidth;
                }
            }

            if (verticalLines)
            {
                DrawingFunctions.DrawSnappedLine(dc, TableStyles.DayColumnPen, new Point(xStartPoint, Specs.TableTop), new Point(xStartPoint, yEndPoint));
                DrawingFunctions.DrawSnappedLine(dc, TableStyles.DayColumnPen, new Point(width, Specs.TableTop), new Point(width, yEndPoint));
            }



            Point ptRow = new Point(0, Specs.TableTop);
            Point ptRow2 = new Point(backGroundWidth, Specs.TableTop);
            if (horizontalLines)
            {
                // Row lines start at TableTop and step one RowHeight per row, so each line marks a
                // row's bottom edge.
                for (int i = 0; i < row_count; i++)
                {
                    ptRow.Y += Specs.RowHeight;
                    ptRow2.Y += Specs.RowHeight;

                    DrawingFunctions.DrawSnappedLine(dc, TableStyles.ColumnPen, ptRow, ptRow2);
                }
            }
            #endregion
            dc.Close();
            AddVisual(visual);


            highlightedColumn = new DrawingVisual();
            DrawingContext dc2 = highlightedColumn.RenderOpen();
            // The overlay is only drawn when the grid has some height, which keeps the rectangle's
            // height from being negative.
            if (yEndPoint >= 1)
            {
                DrawingFunctions.DrawSnappedRectangle(dc2, TableStyles.HighlightBrush, null, new Rect(0, Specs.TableTop, Specs.ColumnWidth, yEndPoint - 1));
                DrawingFunctions.DrawSnappedLine(dc2, TableStyles.HighlightBorderPen, new Point(0, Specs.TableTop), new Point(0, yEndPoint - 1));
                DrawingFunctions.DrawSnappedLine(dc2, TableStyles.HighlightBorderPen, new Point(Specs.ColumnWidth - 0, Specs.TableTop), new Point(Specs.ColumnWidth - 0, yEndPoint - 1));
            }
            highlightedColumn.Opacity = 0;
            dc2.Close();
            AddVisual(highlightedColumn);
        }

        //	CHANGES TO MODEL THAT CANNOT USE CLICK AND DRAG	***********************************************

        internal void RemoveJob()
        {
            // Acts on the node pressed before the context menu opened: unassigns its part, redraws
            // its row, refreshes labels and the map, clears lastClickedVisual and redraws the jobs
            // panel.
            UIResource res = solution.IndexedResources[lastClickedVisual.RowIndex];
            solution.Solution.UnassignJobPart(res.Resource, lastClickedVisual.Node.JobPart);
            RedrawRow(res.Index);
            int[] changedNrs = new int[] { lastClickedVisual.Node.Index };
            RefreshCoverTable(changedNrs);
            UIResource[] changedEmployee = new UIResource[] { res };
            RefreshPenaltyLabels(changedNrs, changedEmployee, res, true);
            lastClickedVisual = null;
            mainWindow.jobsPanel.Redraw();
        }


        /// <summary>
        /// removes the shifts within the selection box
        /// </summary>
        internal void RemovesNodesInSelectionBox()
        {
            if (selectionBox == null)
                return;
            if (selectionBox.Staff == null || selectionBox.Staff.Count == 0)
                return;

            RemoveVisual(selectionBox);


            // The box's column range start..end is used as route positions for each selected row.
            int start = selectionBox.StartIndex;
            int end = selectionBox.EndIndex;
            foreach (UIResource res in selectionBox.Staff)
            {
                int removed = 0;
                // Each successful unassign shortens the route, so the index is shifted back by the
                // number already removed. With start 2, end 4 and all three succeeding, index 2 is
                // unassigned three times. Position 0 and the last position are never removed.
                for (int i = start; i <= end; i++)
                {
                    int index = i - removed;
                    if (index > 0 && index < solution.Solution.GetRouteLength(res.Resource) - 1)
                    {
                        bool success = solution.Solution.UnassignJobPart(res.Resource, index);
                        if (success)
                            ++removed;
                    }
                }

                RedrawRow(res.Index);
            }

            // Lists every column in the range as changed, for example 2, 3, 4 for start 2 and end
            // 4.
            int[] changedNrs = new int[end - start + 1];
            for (int i = 0; i < changedNrs.Length; ++i)
            {
                changedNrs[i] = start + i;
            }
            RefreshCoverTable(changedNrs);
            UIResource[] changedEmployee = selectionBox.Staff.ToArray();
            RefreshPenaltyLabels(changedNrs,changedEmployee, selectionBox.Staff[0], true);
            selectionBox = null;
            mainWindow.jobsPanel.Redraw();
        }

        internal void FreezeInSelectionBox()
        {
            if (selectionBox == null)
                return;
            if (selectionBox.Staff == null || selectionBox.Staff.Count == 0)
                return;

            RemoveVisual(selectionBox);

            selectionBox = null;
        }

        internal void UnfreezeInSelectionBox()
        {
            if (selectionBox == null)
                return;
            if (selectionBox.Staff == null || selectionBox.Staff.Count == 0)
                return;

            RemoveVisual(selectionBox);

            selectionBox = null;
        }


        /// <summary>
        /// Rebuilds one row from the model. The row's old node and label visuals are removed. The
        /// route's violations are grouped by the positions they name, and the violation strings are
        /// stored. Then one node visual per route item is added, plus a single visual holding
        /// arrival times above, departure times below, and connector lines with travel times
        /// between nodes.
        /// </summary>
        private void RedrawRow(int row)
        {
            UIResource res = solution.IndexedResources[row];

            if (RowBackgrounds[row] != null)
                RemoveVisual(RowBackgrounds[row]);
            RowBackgrounds[row] = null;

            if (RowShiftVisuals[row] == null)
            {
                RowShiftVisuals[row] = new List<NodeVisual>();
                RowVisuals[row]= new List<DrawingVisual>();
            }
            else
            {
                // Each removal loop is bounded by the starting count, so it ends even if an item
                // cannot be removed from the list; the lists are then cleared anyway.
                int counter = RowShiftVisuals[row].Count;
                while (RowShiftVisuals[row].Count > 0 && counter > 0)
                {
                    NodeVisual ss = RowShiftVisuals[row][0];
                    RemoveShiftVisual(ss);
                    --counter;
                }
                RowShiftVisuals[row].Clear();

                counter = RowVisuals[row].Count;
                while (RowVisuals[row].Count > 0 && counter > 0)
                {
                    var v = RowVisuals[row][0];
                    RemoveRowVisual(v, row);
                    --counter;
                }
                RowVisuals[row].Clear();
            }

            DrawingVisual frozenBackgroundVisual = CreateFrozenBackgroundVisual(row);
            if (frozenBackgroundVisual != null)
            {
                RowBackgrounds[row] = frozenBackgroundVisual;
                AddVisual(frozenBackgroundVisual);
            }

            RouteItem[] verbos = solution.Solution.GetDetailedRoute(res.Resource.ID);
            RouteMetrics metrics = solution.Solution.GetRouteMetrics(res.Resource.ID);

            ViolationStrings[row] = new string[verbos.Length];
            List<Violation>[] lists = new List<Violation>[verbos.Length];
            for (int i = 0; i < lists.Length; ++i)
                lists[i] = new List<Violation>(8);

            // A violation that names several positions is listed under each of them, so every
            // affected node gets the outline and the text.
            for(int v = 0; v < metrics.Violations.Length; ++v)
            {
                Violation violation = metrics.Violations[v];
                foreach (int routePosition in violation.RoutePositions)
                    lists[routePosition].Add(violation);
            }

            for(int b = 0; b < verbos.Length; ++b)
            {
                ViolationStrings[row][b] = CreateString(lists[b]);
            }

            DrawingVisual visual = new DrawingVisual();
            DrawingContext dc = visual.RenderOpen();

            int j = res.Index;
            double top = Specs.GetShiftTop(j);
            double height = Specs.ShiftHeight;
            double width = Specs.ShiftWidth;

            for (int i = 0; i < verbos.Length; i++)
            {
                RouteItem node = verbos[i];
                bool violationOnNode = lists[i].Count > 0;


                NodeVisual shiftVisual = CreateRouteItemVisual(node, res, TableStyles.UseDropShadowForShiftViews, 0, violationOnNode);
                AddShiftVisual(shiftVisual);

                double l = Specs.GetShiftXCoord(node);
                string loc = " ", dep = " ", journey = " ";
                long cycleBreak = 0;
                if (i > 0)
                {
                    cycleBreak = verbos[i - 1].Break.Ticks;
                }
                if (node.Next != null)
                {
                    journey = Util.GetDurationLabel2((int)Util.TicksToMinutes(node.TravelTimeToNext));
                    dep = Util.GetTime(node.DepartureTime.Ticks);
                }
                if (node.Previous != null)
                {
                    loc = Util.GetTime(node.ArrivalTime.Ticks);
                }
                // A "*" before the arrival time marks that the previous item has a break.
                if (cycleBreak > 0)
                    loc = "*" + loc;
                Rect r = new Rect(l, top, width, height);
                double moreWidth = Specs.ColumnWidth - r.Width;
                double middleLineY = r.Top + r.Height / 2;

                FormattedText T1 = new FormattedText(loc, TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.Typeface, 11, TableStyles.ForegroundBrush, MainWindow.PixelsPerDip);
                Point P = new Point(r.Left + (r.Width - T1.Width) / 2, r.Top - T1.Height - 2);

                FormattedText T2 = new FormattedText(dep, TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.Typeface, 11, TableStyles.ForegroundBrush, MainWindow.PixelsPerDip);
                // With drop shadows, departure texts move down two more pixels so they clear the
                // shadow.
                double addPixelsBelowShift = TableStyles.UseDropShadowForShiftViews ? 2 : 0;
                Point P2 = new Point(r.Left + (r.Width - T2.Width) / 2, r.Bottom + 2 + addPixelsBelowShift);
                if (node.Next != null)
                {
                    DrawingFunctions.DrawSnappedLine(dc, TableStyles.DayColumnPen, new Point(r.Right, middleLineY), new Point(r.Right + moreWidth, middleLineY));
                    FormattedText T4 = new FormattedText(journey, TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.Typeface, 11, TableStyles.ForegroundBrush, MainWindow.PixelsPerDip);
                    double width2 = T4.Width;
                    double height2 = T4.Height;
                    Point P4 = new Point(r.Right + (moreWidth - width2) / 2, middleLineY - height2 - 2);
                    dc.DrawText(T4, P4);
                    dc.DrawText(T2, P2);
                }
                // The start item has no arrival, so it gets small "arr" and "dep" captions at the
                // left edge of its column instead.
                if (node.ItemType != RouteItemType.Start)
                    dc.DrawText(T1, P);
                else
                {
                    FormattedText T1b = new FormattedText("arr ", TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.Typeface, 10, TableStyles.ForegroundBrush, MainWindow.PixelsPerDip);
                    int shiftNr = Specs.GetIntervalIndex(l, solution.Solution.Problem);
                    double xUpperLine = Specs.GetXCoord(shiftNr);
                    Point P1b = new Point(xUpperLine + 4, P.Y);
                    dc.DrawText(T1b, P1b);

                    FormattedText T2b = new FormattedText("dep ", TableStyles.Culture, System.Windows.FlowDirection.LeftToRight, TableStyles.Typeface, 10, TableStyles.ForegroundBrush, MainWindow.PixelsPerDip);
                    Point P2b = new Point(P1b.X, P2.Y);
                    dc.DrawText(T2b, P2b);
                }
            }
            dc.Close();
            AddRowVisual(visual, res.Index);
        }

        /// <summary>
        /// Builds one line per violation, "‣ Type : description"; an empty list gives an empty
        /// string, which ShowRouteNodePopup treats as no violation.
        /// </summary>
        private string CreateString(List<Violation> list)
        {
            StringBuilder b = new StringBuilder();
            foreach (Violation v in list)
            {
                b.Append("‣ " + v.ViolationType.ToString() + " : ");
                switch (v.ViolationType)
                {
                    case ViolationType.Window:
                        b.AppendLine("The resource does not arive at the node before or within the time window");
                        break;
                    case ViolationType.LoadCapacity:
                        b.AppendLine("The resource exceeds its capacity at this node");
                        break;
                    case ViolationType.JobPartOrdering:
                        b.AppendLine("The parts of a job are not done in the correct order");
                        break;
                    case ViolationType.FixedAssignment:
                        b.AppendLine("A pre-assigned job is not assigned to this resource");
                        break;
                    case ViolationType.NonAssignment:
                        b.AppendLine("The job should not be assigned to this resource");
                        break;
                    case ViolationType.WindowViolationsCausedByBreaks:
                        b.AppendLine("A window constraint is not satisfied because of a mandatory driver break");
                        break;
                    case ViolationType.MaxWorkTime:
                        b.AppendLine("The resource's maximum working time is exceeded");
                        break;
                    case ViolationType.MaxDrivingTime:
                        b.AppendLine("The resource's maximum driving time is exceeded");
                        break;
                    case ViolationType.JobPartPairing:
                        b.AppendLine("The parts of a job are not all assigned to the same resource");
                        break;
                    case ViolationType.JobPartRoutePosition:
                        b.AppendLine("The RoutePosition constraints of a job part are not satisifed");
                        break;
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Refreshes the views that depend on the changed rows: the info panel, each changed
        /// resource's row in the resources table and, when asked, the map for those resources.
        /// </summary>
        private void RefreshPenaltyLabels(int[] days, UIResource[] staff, UIResource constraintPanelEmployee, bool redrawMap)
        {
            mainWindow.infoPanel.Redraw();

            foreach (UIResource emp in staff)
                mainWindow.ResourcesTable.Table.Body.RefreshRow(emp.Index);

            if (redrawMap)
                mainWindow.mapContainer.Redraw(staff);
        }

        /// <summary>
        /// Moves the column overlay to the column's X by translation when column highlighting is
        /// enabled.
        /// </summary>
        internal void HighlightColumn(int column)
        {
            if (highlightColumns)
            {
                double left = Specs.GetXCoord(column);
                highlightedColumn.Transform = new TranslateTransform(left,0);
                highlightedColumn.Opacity = 1;
            }
            UpdateHoverLabel(column); 
        }

        internal void DeHighlightColumn()
        {
            if (highlightColumns && highlightedColumn != null && highlightedColumn.Opacity > 0)
            {
                highlightedColumn.Opacity = 0;
            }
            ClearHoverLabel();
        }

        private void ClearHoverLabel()
        {
        }

        private void UpdateHoverLabel(int column)
        {
        }

        #region zIndex
        private void AddVisual(Visual visual)
        {
            AddVisual(visual,0);
        }

        /// <summary>
        /// Layer 0 is the lower layer; any other zIndex goes to the upper layer.
        /// </summary>
        private void AddVisual(Visual visual, int zIndex)
        {
            if (zIndex == 0)
                childrenZ_0.Add(visual);
            else
                childrenZ_1.Add(visual);
        }

        private void RemoveVisual(Visual visual)
        { 
            RemoveVisual(visual,0);
        }

        private void RemoveVisual(Visual visual, int zIndex)
        {
            if (zIndex == 0)
                childrenZ_0.Remove(visual);
            else
                childrenZ_1.Remove(visual);
        }

        private void RemoveAllVisuals()
        {
            childrenZ_0.Clear();
            childrenZ_1.Clear();
        }


        /// <summary>
        /// The child count is the sum of both layers, and the index order in GetVisualChild sets
        /// paint order: every lower-layer visual first, then the upper layer.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return childrenZ_0.Count + childrenZ_1.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index < childrenZ_0.Count)
                return childrenZ_0[index];
            else
                return childrenZ_1[index-childrenZ_0.Count];
        }
        #endregion

    }
}
