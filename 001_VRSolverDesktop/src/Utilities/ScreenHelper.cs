using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Utilities
{
    /// <summary>
    /// The screen (monitor) that a window is on, found through the Windows API.
    /// </summary>
    internal static class ScreenHelper
    {
        private const int MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern nint MonitorFromWindow(nint hwnd, int dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

        internal class Screen
        {
            /// <summary>The screen's area without the taskbar, in device-independent units.</summary>
            internal Rect WorkingArea { get; set; }
        }

        internal static Screen GetScreen(Window window)
        {
            MONITORINFO info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromWindow(new WindowInteropHelper(window).Handle, MONITOR_DEFAULTTONEAREST), ref info))
            {
                return new Screen { WorkingArea = SystemParameters.WorkArea };
            }
            Rect area = new Rect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right - info.rcWork.Left, info.rcWork.Bottom - info.rcWork.Top);
            PresentationSource source = PresentationSource.FromVisual(window);
            if (source != null && source.CompositionTarget != null)
            {
                area.Transform(source.CompositionTarget.TransformFromDevice);
            }
            return new Screen { WorkingArea = area };
        }
    }
}
