/*
 * Bridges a WPF element into SimpleFramework layout: the constructor puts the element on a Canvas,
 * and each draw pass sizes and places it from the new origin and container size.
 */
using SimpleFramework;
using System.Windows;
using System.Windows.Controls;

namespace VRSolverDesktop
{
    class WpfElementWrapper : SimpleFrameworkElement
    {
        private FrameworkElement wpfElement;

        public WpfElementWrapper(Canvas rootCanvas, FrameworkElement wpfElement)
        {
            this.wpfElement = wpfElement;
            rootCanvas.Children.Add(wpfElement);
        }

        protected override void OnDraw(SPoint oldOrigin, SSize oldContainerSize, SPoint newOrigin, SSize newContainerSize)
        {
            // Only the new values are used, so the element fills its container exactly.
            wpfElement.Width = newContainerSize.Width;
            wpfElement.Height = newContainerSize.Height;
            // Canvas offsets are relative to the root canvas, so an origin of (10, 20) puts the
            // element's top-left corner there.
            Canvas.SetLeft(wpfElement, newOrigin.X);
            Canvas.SetTop(wpfElement, newOrigin.Y);
        }
    }
}
