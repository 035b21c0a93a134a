/*
 * Draws a 4-pixel vertical bar that the user drags to move the boundary between two neighbouring
 * elements. Two DrawingVisuals are kept: the fixed bar and a translucent copy that follows the
 * mouse through a shared TranslateTransform. A mouse press on the bar arms a drag. Moving past the
 * system drag threshold starts the drag, and releasing the button commits the offset to Left and
 * notifies MainWindow. The offset is clamped so that neither neighbour shrinks below
 * containerMinSize.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VRSolverDesktop
{
    class VerticalSplitter : FrameworkElement
    {
        /// <summary>
        /// Holds the two bar visuals. The VisualChildrenCount and GetVisualChild overrides expose
        /// them to WPF so they render and receive hit tests.
        /// </summary>
        protected VisualCollection children;
        private MainWindow mainWindow;

        private DrawingVisual splitter;
        private DrawingVisual draggedsplitter;

        /// <summary>
        /// Moves the dragged copy relative to the fixed bar. Its X is the pending offset that
        /// EndDrag adds to Left.
        /// </summary>
        private TranslateTransform splitterTranslate;

        internal double SplitterWidth
        {
            get { return 4; }
        }

        /// <summary>
        /// X of the last mouse press, relative to this element. Drag offsets are measured from it.
        /// </summary>
        private double lastClickX;

        private bool canDrag;
        private bool dragging;

        private double containerMinSize = 10;
        private double splitterHeight;
        private FrameworkElement leftElement;
        private FrameworkElement rightElement;

        /// <summary>
        /// Horizontal position of the splitter. It starts at 100 and changes only when a drag with
        /// a nonzero offset ends.
        /// </summary>
        internal double Left = 100;
        internal VerticalSplitter(MainWindow mainWindow, FrameworkElement leftElement, FrameworkElement rightElement)
        {
            this.mainWindow = mainWindow;
            this.leftElement = leftElement;
            this.rightElement = rightElement;
            children = new VisualCollection(this);
            splitterTranslate = new TranslateTransform();
            this.MouseDown += new MouseButtonEventHandler(Table_MouseDown);
            this.MouseMove += new MouseEventHandler(Table_MouseMove);
            this.MouseUp += new MouseButtonEventHandler(Table_MouseUp);
            // Starts with a height of 2000 until HeightChanged passes the real container height.
            CreateSplitter(2000);
        }

        internal void Redraw()
        {
            CreateSplitter(splitterHeight);
        }
        internal void HeightChanged(double containerHeight)
        {
            CreateSplitter(containerHeight);
        }
        /// <summary>
        /// Replaces both visuals with new ones of the given height. The transform is detached from
        /// the old dragged copy before it is discarded and then attached to the new one.
        /// </summary>
        private void CreateSplitter(double height)
        {
            splitterHeight = height;
            if (splitter != null)
            {
                children.Remove(splitter);
                draggedsplitter.Transform = null;
                children.Remove(draggedsplitter);
            }

            splitter = new DrawingVisual();
            DrawingContext g = splitter.RenderOpen();
            g.DrawRectangle(mainWindow.Styles.SplitterBrush, null, new Rect(0, 0, SplitterWidth, height));
            g.Close();



            draggedsplitter = new DrawingVisual();
            DrawingContext g2 = draggedsplitter.RenderOpen();
            g2.DrawRectangle(mainWindow.Styles.DraggedSplitterBrush, null, new Rect(0, 0, SplitterWidth, height));
            g2.Close();

            draggedsplitter.Transform = splitterTranslate;
            // The dragged copy stays invisible until StartDrag raises its opacity. It is added
            // last, so it draws above the fixed bar.
            draggedsplitter.Opacity = 0;
            children.Add(splitter);
            children.Add(draggedsplitter);
        }

        private void Table_MouseDown(object sender, MouseButtonEventArgs e)
        {
            double dx = e.GetPosition(sender as UIElement).X;
            lastClickX = dx;

            double startpos = 0;
            double endpos = startpos + SplitterWidth;
            // A drag is armed only if the press lands within the bar's width, 0 to 4 pixels.
            if (dx >= startpos && dx <= endpos)
                canDrag = true;
            else
                canDrag = false;
            // The mouse is captured on every press, so move and release events still arrive after
            // the pointer leaves this element.
            this.CaptureMouse();
        }

        private void Table_MouseMove(object sender, MouseEventArgs e)
        {
            double dx = e.GetPosition(sender as UIElement).X;
            if (dragging)
            {
                DragSplitter(dx);
            }
            else
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (canDrag)
                    {
                        // A drag starts only after the pointer moves more than the system's
                        // minimum horizontal drag distance from the press point, so an ordinary
                        // click does not begin one.
                        if (Math.Abs(dx - lastClickX) > SystemParameters.MinimumHorizontalDragDistance)
                        {
                            StartDrag(dx);
                        }
                    }
                }
                else
                {
                    // With no button held, the cursor shows a resize arrow over the bar and the
                    // normal arrow elsewhere.
                    UpdateCursor(dx);
                }
            }
        }
        private void UpdateCursor(double xPos)
        {
            double startpos = 0;
            double endpos = startpos + SplitterWidth;
            if (xPos >= startpos && xPos <= endpos)
            {
                if (Cursor != Cursors.SizeWE)
                    Cursor = Cursors.SizeWE;
            }
            else
            {
                if (Cursor != Cursors.Arrow)
                    Cursor = Cursors.Arrow;
            }
        }

        private void Table_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.ReleaseMouseCapture();
            if (dragging)
                EndDrag();
        }

        private void StartDrag(double xPos)
        {
            draggedsplitter.Opacity = .6;
            dragging = true;
            CaptureMouse();
            this.DragSplitter(xPos);
        }
        private void EndDrag()
        {
            // A drag that ends where it started leaves Left alone and triggers no layout update.
            if (Gating.DoubleComparer.IsNotEqual(0, splitterTranslate.X))
            {
                double dx = splitterTranslate.X;
                Left += dx;
                // Left is updated before the two MainWindow calls, which run in this order.
                this.mainWindow.ContainerSizeChanged();
                this.mainWindow.UpdateContainerPositions();
            }
            this.draggedsplitter.Opacity = 0;
            dragging = false;
            canDrag = false;
            ReleaseMouseCapture();
        }
        /// <summary>
        /// Worked clamp: with a left element 100 wide, the minimum offset is 10 − 100 = −90. With a
        /// right element 300 wide, the maximum is 300 − (4 + 10) = 286.
        /// </summary>
        private void DragSplitter(double xPos)
        {
            double dx = xPos - lastClickX;
            double min = (containerMinSize - leftElement.Width);
            if (dx < min)
                dx = min;
            else
            {
                double max = (rightElement.Width - (SplitterWidth + containerMinSize));
                if (dx > max)
                    dx = max;
            }
            if (Gating.DoubleComparer.IsNotEqual(splitterTranslate.X, dx))
                splitterTranslate.X = dx;

        }
        protected override int VisualChildrenCount
        {
            get { return children.Count; }
        }
        protected override Visual GetVisualChild(int index)
        {
            return children[index];
        }
    }
}
