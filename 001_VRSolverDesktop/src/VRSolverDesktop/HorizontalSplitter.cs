/*
 * A horizontal bar sits between a top and a bottom element, and the user drags it up or down to
 * resize them. It keeps two rectangles as visual children: a fixed bar and a copy that moves with
 * a TranslateTransform during a drag. A mouse press inside the bar's band arms the drag, and
 * moving past the system drag threshold starts it. Each move clamps the offset so neither
 * neighbour gets smaller than containerMinSize. On release, a nonzero offset is added to Top and
 * the main window is asked to recompute container sizes and positions.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VRSolverDesktop
{
    internal class HorizontalSplitter : FrameworkElement
    {
        private double containerMinSize = 10;
        protected VisualCollection children;
        private readonly MainWindow mainWindow;
        private DrawingVisual splitter, draggedsplitter;
        private readonly TranslateTransform splitterTranslate;
        private double lastClickY, splitterWidth;
        private bool canDrag = false, dragging = false;
        /// <summary>
        /// Starts at the top element's height and changes only when EndDrag adds a committed
        /// offset.
        /// </summary>
        internal double Top;
        private FrameworkElement topElement;
        private FrameworkElement bottomElement;
        internal double SplitterHeight { get { return 4; } }

        internal HorizontalSplitter(MainWindow mainWindow, FrameworkElement topElement, FrameworkElement bottomElement)
        {
            this.mainWindow = mainWindow;
            this.topElement = topElement;
            this.bottomElement = bottomElement;
            Top = topElement.Height;

            children = new VisualCollection(this);
            splitterTranslate = new TranslateTransform();

            MouseDown += Splitter_MouseDown;
            MouseMove += Splitter_MouseMove;
            MouseUp += Splitter_MouseUp;

            // Drawn 2000 wide until WidthChanged or Redraw supplies another width.
            CreateSplitter(2000);
        }

        internal void Redraw()
        {
            CreateSplitter(splitterWidth);
        }

        internal void WidthChanged(double containerWidth)
        {
            // The bar only ever grows: a container narrower than or equal to the current width
            // keeps the existing visuals.
            if (splitterWidth >= containerWidth) return;
            CreateSplitter(containerWidth);
        }

        private void CreateSplitter(double width)
        {
            splitterWidth = width;

            // Detaching the shared transform from the old dragged visual lets the new one take it;
            // the offset in splitterTranslate carries over.
            if (splitter != null)
            {
                children.Remove(splitter);
                draggedsplitter.Transform = null;
                children.Remove(draggedsplitter);
            }

            splitter = new DrawingVisual();
            using (var drawingContext = splitter.RenderOpen())
                drawingContext.DrawRectangle(mainWindow.Styles.SplitterBrush, null, new Rect(0, 0, width, SplitterHeight));

            draggedsplitter = new DrawingVisual();
            using (var drawingContext = draggedsplitter.RenderOpen())
                drawingContext.DrawRectangle(mainWindow.Styles.DraggedSplitterBrush, null, new Rect(0, 0, width, SplitterHeight));

            // The dragged copy is invisible (opacity 0) until StartDrag shows it.
            draggedsplitter.Transform = splitterTranslate;
            draggedsplitter.Opacity = 0;

            children.Add(splitter);
            children.Add(draggedsplitter);
        }

        private void Splitter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            double y = e.GetPosition(sender as IInputElement).Y;
            lastClickY = y;
            // The grab band is 0 to SplitterHeight in this element's own coordinates; presses
            // outside it still capture the mouse but leave canDrag false.
            double min = 0, max = min + SplitterHeight;
            if (y <= max && y >= min) canDrag = true;
            else canDrag = false;
            CaptureMouse();
        }

        private void Splitter_MouseMove(object sender, MouseEventArgs e)
        {
            double y = e.GetPosition(sender as IInputElement).Y;

            if (dragging) DragSplitter(y);
            else
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Uses the system's horizontal drag threshold to judge vertical movement from
                    // the press point.
                    if (canDrag && Math.Abs(y - lastClickY) > SystemParameters.MinimumHorizontalDragDistance)
                        StartDrag(y);
                }
                else UpdateCursor(y);
            }
        }

        private void UpdateCursor(double yPos)
        {
            double min = 0, max = min + SplitterHeight;
            if (yPos <= max && yPos >= min)
            {
                if (Cursor != Cursors.SizeNS) Cursor = Cursors.SizeNS;
            }
            else if (Cursor != Cursors.Arrow) Cursor = Cursors.Arrow;
        }

        private void Splitter_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
            if (dragging)
                EndDrag();
        }

        private void StartDrag(double yPos)
        {
            draggedsplitter.Opacity = 0.6;
            dragging = true;
            CaptureMouse();
            DragSplitter(yPos);
        }

        private void EndDrag()
        {
            // A zero offset means the bar ended where it started, so nothing is resized.
            if (Gating.DoubleComparer.IsNotEqual(0, splitterTranslate.Y))
            {
                double delta = splitterTranslate.Y;
                Top += delta;

                mainWindow.ContainerSizeChanged();

                mainWindow.UpdateContainerPositions();
            }

            draggedsplitter.Opacity = 0;
            dragging = false;
            canDrag = false;
            ReleaseMouseCapture();
        }

        private void DragSplitter(double yPos)
        {
            double val = yPos - lastClickY;
            //can't go higher than the height of the top element that it is docked next to
            double minY = SplitterHeight + containerMinSize - topElement.Height;
            if (val < minY) val = minY;
            //can't go lower than the height of the bottom element that it is docked next to
            else
            {
                double maxY = bottomElement.Height - containerMinSize;
                if (val > maxY) val = maxY;
            }

            // Writes the transform only when the clamped offset actually changes.
            if (Gating.DoubleComparer.IsNotEqual(splitterTranslate.Y, val)) splitterTranslate.Y = val;
        }

        /// <summary>
        /// These two overrides expose the collection to WPF for rendering and hit testing; the
        /// dragged copy, added second, draws over the fixed bar.
        /// </summary>
        protected override int VisualChildrenCount { get { return children.Count; } }

        protected override Visual GetVisualChild(int index)
        {
            return children[index];
        }
    }
}
