/*
 * Shows a small popup placed beside a host element, or centred in the screen's working area when
 * there is no host. It closes itself when it loses activation and then returns focus to the
 * parent, unless the close button was used, which sets forceClose so the later OnDeactivated call
 * returns at once. Dragging the header moves the window.
 */
namespace VRSolverDesktop.Windows {
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;

    /// <summary>
    /// Interaction logic for ContentFocusWindow.xaml
    /// </summary>
    public partial class InfoWindow : Window {
        private UIElement host, parent;
        private bool forceClose = false;

        internal InfoWindow(UIElement parent, UIElement host) {
            this.host = host;
            this.parent = parent;
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Reposition(host);
        }

        protected override void OnDeactivated(EventArgs e) {
            if (forceClose) return;
            base.OnDeactivated(e);
            Close();
            if (parent != null) parent.Focus();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e) {
            forceClose = true;
            Close();
        }

        /// <summary>
        /// Puts the window 4 units right of the host and 6 above its top. If that overflows the
        /// right edge, it is clamped inside and moved below the host, or above it when below would
        /// overflow the bottom and above fits. Example: with a screen 1920 wide, a host right edge
        /// at 1800 and a window 300 wide, xPos 1804 plus 300 overflows, so xPos becomes 1920 - 304
        /// = 1616.
        /// </summary>
        internal void Reposition(UIElement host) {
            var s = global::Utilities.ScreenHelper.GetScreen(this).WorkingArea;
            double sWidth = s.Width;
            double sHeight = s.Height;

            var width = this.Width;
            var height = this.Height;
            if (host == null) {
                this.Left = sWidth / 2 - width / 2;
                this.Top = sHeight / 2 - height / 2;
            } else {
                var less = host.PointToScreen(new Point(0, 0));
                var xPos = less.X + host.RenderSize.Width + 4;
                var yPos = less.Y - 6;
                if (xPos + width >= sWidth - 4) {
                    xPos = Math.Max(4, sWidth - (4 + width));
                    var yPosB = less.Y + host.RenderSize.Height + 4;
                    var yPosA = less.Y - (height + 4);
                    if (yPosB + 4 + height >= sHeight && yPosA - 4 >= 0) {
                        yPos = yPosA;
                    } else {
                        yPos = yPosB;
                    }
                } else {
                    // When no horizontal shift was needed, only the bottom is clamped, keeping a
                    // 4-unit margin.
                    if (yPos + this.Height + 4 >= sHeight) {
                        yPos = Math.Max(4, sHeight - (4 + this.Height));
                    }
                }
                this.Left = xPos;
                this.Top = yPos;
            }
        }

    }
}
