/*
 * Base for table rows that carry a WPF colour and brush. ConvertColor copies the four ARGB
 * channels into the framework's SColor.
 */
using SimpleFramework.Controls;
using SimpleFramework.Media;

namespace VRSolverDesktop;

internal abstract class UIItem : RowObject
{
    internal System.Windows.Media.Color Color
    {
        get;
        set;
    }

    internal System.Windows.Media.Brush Brush
    {
        get; set;
    }

    internal static SColor ConvertColor(System.Windows.Media.Color color)
    {
        return SColor.FromArgb(color.A, color.R, color.G, color.B);
    }
}
