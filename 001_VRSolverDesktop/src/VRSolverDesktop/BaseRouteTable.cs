/*
 * Builds the hover popup that lists a shift's violations and picks where to put it.
 * CreatePopUpVisual measures the text, computes two candidate positions on each axis and passes
 * them to GetMostVisibleRectanglePosition, which keeps the first candidate unless the second shows
 * more of the popup inside the ScrollViewer's viewport. The text and its rounded, shadowed
 * background are drawn into two separate visuals and returned together as a PopupVisual.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VRSolver;

namespace VRSolverDesktop
{
    internal class BaseRouteTable
    {
        internal static PopupVisual CreatePopUpVisual(string vioStr, double xPos, double rowTop, double rowHeight, double shiftWidth, Styles tableStyles,
            ScrollViewer scrollViewer)
        {
            // A null string means there is nothing to show, so no popup is built and callers get
            // null.
            if (vioStr == null)
            {
                return null;
            }

            vioStr = "Violations" + Environment.NewLine + vioStr;

            DrawingVisual violationsVisual = new DrawingVisual();
            DrawingContext dcVio = violationsVisual.RenderOpen();
            FormattedText ft = new FormattedText(vioStr, tableStyles.Culture, FlowDirection.LeftToRight, tableStyles.Typeface,
                tableStyles.CoverPopupFontSize, tableStyles.PopUpForeground, MainWindow.PixelsPerDip);

            double textWidth = ft.Width;
            double textHeight = ft.Height;

            // Adds 5 units of padding on each side of the text; the text is drawn at the same
            // 5-unit inset below.
            double popupHeight = textHeight + 5 + 5;
            double popUpWidth = textWidth + 5 + 5;

            // make the pop up flush with the violation that its associated with, and not the actual shift
            double popUpXPos = xPos - (popUpWidth - shiftWidth);

            // First choice hangs the popup below the row, overlapping its bottom by 3; the second
            // sits above the row, ending 3 below its top.
            double yPos1 = rowTop + rowHeight - 3;
            double yPos2 = rowTop - popupHeight + 3;

            Point rectPoint = GetMostVisibleRectanglePosition(xPos, popUpXPos, yPos1, yPos2, popUpWidth, popupHeight, scrollViewer);

            xPos = rectPoint.X;
            yPos1 = rectPoint.Y;

            // Only X and Y are replaced by the chosen position, so the text and the background
            // rectangle stay aligned.
            dcVio.DrawText(ft, new Point(xPos + 5, yPos1 + 5));
            dcVio.Close();

            DrawingVisual background = new DrawingVisual();
            DrawingContext dcBg = background.RenderOpen();

            double realBGHeight = textHeight + 5 + 5;
            double realBGWidth = textWidth + 5 + 5;

            Rect popupRect = new Rect(xPos, yPos1, realBGWidth, realBGHeight);

            DrawingFunctions.SetDropshadowEffect(background, Colors.Black, depth: 3, opacity: 0.5);
            DrawingFunctions.DrawRoundedRectangle(dcBg, tableStyles.PopupBackgroundBrush, borderPen: null, popupRect, new CornerRadius(3));
            dcBg.Close();

            return new PopupVisual(violationsVisual, background);

        }
        /// <summary>
        /// For each axis the visible length is the size minus the parts clipped on either side.
        /// Example: viewport 0 to 500, xPos1 450, width 120 shows 50; xPos2 358 shows all 120, so
        /// xPos2 wins. The second candidate is taken only when the first is partly hidden, the
        /// second is not negative, and it shows strictly more.
        /// </summary>
        internal static Point GetMostVisibleRectanglePosition(double xPos1, double xPos2, double yPos1, double yPos2, double width, double height, ScrollViewer scrollViewer)
        {
            double visibleLeft = scrollViewer.HorizontalOffset; // actual view starting point in horizontal axis
            double visibleRight = scrollViewer.ViewportWidth + scrollViewer.HorizontalOffset;
            double horVisibility = width - (Math.Max(0, visibleLeft - xPos1) + Math.Max(0, xPos1 + width - visibleRight));
            if (horVisibility < width)
            {
                double horVisibility2 = width - (Math.Max(0, visibleLeft - xPos2) + Math.Max(0, xPos2 + width - visibleRight));
                if (xPos2 >= 0 && horVisibility2 > horVisibility)
                {
                    xPos1 = xPos2;
                }
            }


            double visibleTop = scrollViewer.VerticalOffset;
            double visibleBottom = scrollViewer.ViewportHeight + scrollViewer.VerticalOffset;
            // The same clipping test as above, reused for the vertical axis against height.
            horVisibility = height - (Math.Max(0, visibleTop - yPos1) + Math.Max(0, yPos1 + height - visibleBottom));
            if (horVisibility < height)
            {
                double horVisibility2 = height - (Math.Max(0, visibleTop - yPos2) + Math.Max(0, yPos2 + height - visibleBottom));
                if (yPos2 >= 0 && horVisibility2 > horVisibility)
                {
                    yPos1 = yPos2;
                }
            }

            return new Point(xPos1, yPos1);
        }
    }
}
