using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace VRSolverDesktop
{
    /// <summary>
    /// Drawing helpers for the panels. The "Snapped" forms push guidelines so that edges fall on whole device pixels.
    /// </summary>
    internal static class DrawingFunctions
    {
        internal static void DrawSnappedLine(DrawingContext dc, Pen pen, Point p0, Point p1)
        {
            double half = pen == null ? 0 : pen.Thickness / 2;
            dc.PushGuidelineSet(new GuidelineSet(new double[] { p0.X + half, p1.X + half }, new double[] { p0.Y + half, p1.Y + half }));
            dc.DrawLine(pen, p0, p1);
            dc.Pop();
        }

        internal static void DrawSnappedRectangle(DrawingContext dc, Brush brush, Pen borderPen, Rect rect)
        {
            dc.PushGuidelineSet(GetGuidelines(borderPen, rect));
            dc.DrawRectangle(brush, borderPen, rect);
            dc.Pop();
        }

        internal static void DrawRoundedRectangle(DrawingContext dc, Brush brush, Pen borderPen, Rect rect, CornerRadius cornerRadius)
        {
            dc.DrawGeometry(brush, borderPen, GetGeometry(rect, cornerRadius));
        }

        internal static void DrawSnappedRoundedRectangle(DrawingContext dc, Brush brush, Pen borderPen, Rect rect, CornerRadius cornerRadius)
        {
            dc.PushGuidelineSet(GetGuidelines(borderPen, rect));
            DrawRoundedRectangle(dc, brush, borderPen, rect, cornerRadius);
            dc.Pop();
        }

        internal static void DrawSnappedGlyphRun(DrawingContext dc, Brush brush, GlyphRun glyphRun)
        {
            Point origin = glyphRun.BaselineOrigin;
            dc.PushGuidelineSet(new GuidelineSet(new double[] { origin.X }, new double[] { origin.Y }));
            dc.DrawGlyphRun(brush, glyphRun);
            dc.Pop();
        }

        [Obsolete("Use DrawSnappedGlyphRun(DrawingContext, Brush, GlyphRun), which snaps to the glyph run's baseline origin.")]
        internal static void DrawSnappedGlyphRun(DrawingContext dc, Brush brush, GlyphRun glyphRun, GuidelineSet guidelines)
        {
            if (guidelines == null)
            {
                DrawSnappedGlyphRun(dc, brush, glyphRun);
                return;
            }
            dc.PushGuidelineSet(guidelines);
            dc.DrawGlyphRun(brush, glyphRun);
            dc.Pop();
        }

        internal static void SetDropshadowEffect(ContainerVisual visual, Color color, double depth, double opacity)
        {
            visual.Effect = new DropShadowEffect { Color = color, ShadowDepth = depth, Opacity = opacity, BlurRadius = depth * 2 };
        }

        /// <summary>
        /// A rectangle with its own radius at each corner, for drawing and clipping.
        /// </summary>
        internal static Geometry GetGeometry(Rect rect, CornerRadius cornerRadius)
        {
            double max = Math.Min(rect.Width, rect.Height) / 2;
            double topLeft = Math.Min(cornerRadius.TopLeft, max);
            double topRight = Math.Min(cornerRadius.TopRight, max);
            double bottomRight = Math.Min(cornerRadius.BottomRight, max);
            double bottomLeft = Math.Min(cornerRadius.BottomLeft, max);
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(rect.Left + topLeft, rect.Top), true, true);
                ctx.LineTo(new Point(rect.Right - topRight, rect.Top), true, false);
                ctx.ArcTo(new Point(rect.Right, rect.Top + topRight), new Size(topRight, topRight), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(rect.Right, rect.Bottom - bottomRight), true, false);
                ctx.ArcTo(new Point(rect.Right - bottomRight, rect.Bottom), new Size(bottomRight, bottomRight), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(rect.Left + bottomLeft, rect.Bottom), true, false);
                ctx.ArcTo(new Point(rect.Left, rect.Bottom - bottomLeft), new Size(bottomLeft, bottomLeft), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(rect.Left, rect.Top + topLeft), true, false);
                ctx.ArcTo(new Point(rect.Left + topLeft, rect.Top), new Size(topLeft, topLeft), 0, false, SweepDirection.Clockwise, true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// A table cell's text on one line, aligned within the cell's padding and centred vertically, cut with an ellipsis when too long.
        /// </summary>
        internal static DrawingVisual CreateCellTextVisual(string text, double x, double y, double width, TableColumn.HorizontalAlignment alignment, double height,
            double paddingLeft, double paddingRight, Typeface typeface, CultureInfo culture, double fontSize, Brush brush)
        {
            FormattedText formattedText = new FormattedText(text ?? "", culture, FlowDirection.LeftToRight, typeface, fontSize, brush, MainWindow.PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, width - paddingLeft - paddingRight),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            double textX;
            switch (alignment)
            {
                case TableColumn.HorizontalAlignment.Right:
                    textX = x + width - paddingRight - formattedText.Width;
                    break;
                case TableColumn.HorizontalAlignment.Center:
                    textX = x + (width - formattedText.Width) / 2;
                    break;
                default:
                    textX = x + paddingLeft;
                    break;
            }
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawText(formattedText, new Point(textX, y + (height - formattedText.Height) / 2));
            }
            return visual;
        }

        private static GuidelineSet GetGuidelines(Pen pen, Rect rect)
        {
            double half = pen == null ? 0 : pen.Thickness / 2;
            return new GuidelineSet(new double[] { rect.Left + half, rect.Right + half }, new double[] { rect.Top + half, rect.Bottom + half });
        }
    }
}
