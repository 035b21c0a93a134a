/*
 * Builds one set of WPF drawing resources for either a light or a dark background: brushes, pens,
 * typefaces, font sizes and HTML colour strings, with the mode chosen once by the constructor
 * argument. The constructor works in four stages: a mode-specific block, shared font and pen
 * setup, a second mode-specific block, and then shared pens that read the current ForegroundBrush.
 * The dark branch of the second block reassigns ForegroundBrush, so the order of these stages
 * decides which colour each foreground-based pen gets. Each brush and pen the constructor creates
 * is frozen once configured, so holders of an instance can share them but cannot edit them in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VRSolverDesktop;

/// <summary>
/// All fields are plain internal fields with no change notification, and the constructor assigns
/// every one of them; UseDropShadowForShiftViews gets its value from its initializer instead.
/// Nothing here rebuilds the values, so switching modes means constructing another instance.
/// </summary>
internal class Styles
{
    /// <summary>
    /// ForegroundBrush ends black in light mode, but in dark mode it is white after the first mode
    /// block and silver after the second.
    /// </summary>
    internal Brush BackgroundBrush;
    internal Brush ForegroundBrush;

    internal SolidColorBrush DraggedSplitterBrush;
    internal Pen TblBorderPen;
    internal Pen TblHeaderBorderPen;

    internal Brush HighlightBrush;
    internal Pen HighlightBorderPen;

    /// <summary>
    /// Sizes are in WPF device-independent units and do not depend on the mode. FontSize,
    /// PopupFontSize and CoverPopupFontSize are 11; TimeFontSize, ShiftScaleTimeFontSize and
    /// CoverTblFontSize are 10; ShiftScaleFontSize is 9.
    /// </summary>
    internal double TimeFontSize;
    internal int FontSize;
    internal Typeface Typeface;
    /// <summary>
    /// The constructor fills this through TryGetGlyphTypeface and throws if resolution fails, so a
    /// constructed instance never holds null here.
    /// </summary>
    internal GlyphTypeface GlyphTypeface;
    internal System.Globalization.CultureInfo Culture;
    internal Typeface NodeTypeface;

    internal Brush TblVioForeground;
    internal Brush PopUpForeground;
    internal SolidColorBrush PopupBackgroundBrush;
    internal int PopupFontSize;
    internal Pen HighlightPointPen;
    internal Pen HighlightPointPen2;

    internal SolidColorBrush SplitterBrush;

    /// <summary>
    /// Records the constructor argument so callers can branch on the mode; the brushes already
    /// reflect it.
    /// </summary>
    internal bool DarkBackground;

    internal Pen tblHeaderGridPen;

    internal LinearGradientBrush ShiftOverlayBrush;
    internal Brush ShiftBrush;
    internal Brush TblHeaderCellBrush;
    internal SolidColorBrush BetweenDaysBrush;
    internal Pen ColumnPen;
    internal Pen NodeStrokePen;
    internal SolidColorBrush DayColumnBrush;
    internal Pen DayColumnPen;
    internal Pen TblHeaderInternalBorderPen;
    internal Pen TblBodyInternalBorderPen;
    internal Pen TblHeaderPen;
    /// <summary>
    /// This is the only field with an initializer, and the constructor never changes it, so it is
    /// true in both modes.
    /// </summary>
    internal bool UseDropShadowForShiftViews = true;

    internal Pen RowPen;
    internal SolidColorBrush TimeBrush;
    internal Pen FirstColumnPen;
    internal Pen CoverColumnPen;
    internal double ShiftScaleFontSize;
    internal double ShiftScaleTimeFontSize;
    internal Pen ShiftScalePen;
    internal LinearGradientBrush FrozenBrush;
    internal Pen HyperlinkPen;

    internal Typeface HeaderTimeTypeface;
    internal SolidColorBrush HeaderTimeBrush;
    internal GlyphTypeface HeaderTimeGlyphTypeface;
    internal int CoverTblFontSize;

    internal Brush CoverTblForeground;
    internal Brush CoverTblVioForeground;
    /// <summary>
    /// The value is 0.5 on light backgrounds and 0.3 on dark ones.
    /// </summary>
    internal double DraggedShiftOpacity;
    internal Pen CoverTblVioBorderPen;
    internal int CoverPopupFontSize;
    internal Pen SelectionBoxBorderPen;

    internal LinearGradientBrush ShinyShiftBrush;
    internal Pen ViolationHighlightPenTasksView;
    internal Pen ViolationHighlightPenShiftsView;
    internal LinearGradientBrush MenuItemShiftBrush;

    internal bool showGridLines;
    internal double gridSplitterWidth;
    internal SolidColorBrush splitterBrush;

    /// <summary>
    /// Colour strings in HTML/CSS notation, either named colours or #RRGGBB hex. The dark values
    /// #5D5B5B match TblHeaderCellBrush's RGB 93,91,91.
    /// </summary>
    internal string HtmlBackground;
    internal string HtmlForeground;
    internal string HtmlHeaderRowBackground;
    internal string HtmlBorderColour;


    /// <summary>
    /// The argument selects light values (false) or dark values (true). Throws
    /// InvalidOperationException if the font family cannot be resolved to a glyph typeface, for
    /// either the main typeface or the header-time typeface.
    /// </summary>
    internal Styles(bool darkBackground)
    {
        DarkBackground = darkBackground;

        // First mode block, covering text, popup and highlight colours. The highlight and point
        // pens match across branches, except that the dark HighlightBorderPen brush has opacity
        // 0.8 instead of 1.
        if (!darkBackground)
        {
            ForegroundBrush = Brushes.Black;
            TblVioForeground = Brushes.Red;

            BackgroundBrush = Brushes.White;
            PopUpForeground = Brushes.Black;
            PopupBackgroundBrush = new SolidColorBrush(Colors.White);
            // Freezing makes the brush read-only, so any later attempt to change it throws; frozen
            // objects can also be used from other threads.
            PopupBackgroundBrush.Freeze();

            // In light mode the header border is an opaque dark grey (ARGB 255,48,48,48) at
            // thickness 0.2. In dark mode it uses the foreground brush at thickness 0.5.
            TblHeaderBorderPen = new Pen(new SolidColorBrush(Color.FromArgb(255, 48, 48, 48)), 0.2);
            TblHeaderBorderPen.Brush.Freeze();
            TblHeaderBorderPen.Freeze();

            DraggedSplitterBrush = new SolidColorBrush(Colors.LightGray);
            DraggedSplitterBrush.Opacity = 0.6;
            DraggedSplitterBrush.Freeze();

            HighlightBrush = new SolidColorBrush(Colors.LightSkyBlue);
            HighlightBrush.Opacity = 0.1;
            HighlightBrush.Freeze();

            // The brush is assigned and adjusted through the pen before either object is frozen.
            // Once the pen is frozen, its brush can no longer be replaced.
            HighlightBorderPen = new Pen();
            HighlightBorderPen.Thickness = 1;
            HighlightBorderPen.Brush = new SolidColorBrush(Colors.LightSkyBlue);
            HighlightBorderPen.Brush.Opacity = 1;
            HighlightBorderPen.Brush.Freeze();
            HighlightBorderPen.Freeze();

            HighlightPointPen = new Pen();
            HighlightPointPen.Thickness = 1;
            HighlightPointPen.DashStyle = DashStyles.Solid;
            HighlightPointPen.Brush = new SolidColorBrush(Colors.Red);
            HighlightPointPen.Brush.Opacity = 1;
            HighlightPointPen.Brush.Freeze();
            HighlightPointPen.Freeze();

            HighlightPointPen2 = new Pen();
            HighlightPointPen2.Thickness = 1;
            HighlightPointPen2.DashStyle = DashStyles.Solid;
            HighlightPointPen2.Brush = new SolidColorBrush(Colors.Green);
            HighlightPointPen2.Brush.Opacity = 1;
            HighlightPointPen2.Brush.Freeze();
            HighlightPointPen2.Freeze();
        }
        else
        {
            ForegroundBrush = Brushes.White;
            TblVioForeground = Brushes.Yellow;

            // Dark mode uses a newly created, frozen opaque black brush for the background instead
            // of a predefined brush.
            BackgroundBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            BackgroundBrush.Freeze();
            PopUpForeground = Brushes.Silver;

            // The semi-transparent blue popup fill has opacity 0.8, which lets 20% of whatever
            // lies behind show through.
            PopupBackgroundBrush = new SolidColorBrush(Colors.Blue);
            PopupBackgroundBrush.Opacity = 0.8;
            PopupBackgroundBrush.Freeze();

            // ForegroundBrush is still white at this point, so in dark mode this pen stays white
            // even after ForegroundBrush later becomes silver.
            TblHeaderBorderPen = new Pen(ForegroundBrush, 0.5);
            TblHeaderBorderPen.Brush.Freeze();
            TblHeaderBorderPen.Freeze();

            DraggedSplitterBrush = new SolidColorBrush(Colors.LightGray);
            DraggedSplitterBrush.Opacity = 0.6;
            DraggedSplitterBrush.Freeze();

            HighlightBrush = new SolidColorBrush(Colors.LightSkyBlue);
            HighlightBrush.Opacity = 0.1;
            HighlightBrush.Freeze();

            HighlightBorderPen = new Pen();
            HighlightBorderPen.Thickness = 1;
            HighlightBorderPen.Brush = new SolidColorBrush(Colors.LightSkyBlue);
            HighlightBorderPen.Brush.Opacity = 0.8;
            HighlightBorderPen.Brush.Freeze();
            HighlightBorderPen.Freeze();

            HighlightPointPen = new Pen();
            HighlightPointPen.Thickness = 1;
            HighlightPointPen.DashStyle = DashStyles.Solid;
            HighlightPointPen.Brush = new SolidColorBrush(Colors.Red);
            HighlightPointPen.Brush.Opacity = 1;
            HighlightPointPen.Brush.Freeze();
            HighlightPointPen.Freeze();

            HighlightPointPen2 = new Pen();
            HighlightPointPen2.Thickness = 1;
            HighlightPointPen2.DashStyle = DashStyles.Solid;
            HighlightPointPen2.Brush = new SolidColorBrush(Colors.Green);
            HighlightPointPen2.Brush.Opacity = 1;
            HighlightPointPen2.Brush.Freeze();
            HighlightPointPen2.Freeze();
        }


        FontSize = 11;
        PopupFontSize = 11;

        //See https://github.com/dotnet/wpf/blob/master/src/Microsoft.DotNet.Wpf/src/PresentationCore/System/Windows/Media/Typeface.cs#L168
        Culture = System.Globalization.CultureInfo.InvariantCulture;
        // Main text typeface, using the family's default style, weight and stretch.
        Typeface = new Typeface("Arial");

        // Resolving to a GlyphTypeface checks that the family maps to an available font face. If
        // it does not, construction stops here and no instance is returned.
        if (!Typeface.TryGetGlyphTypeface(out GlyphTypeface))
        {
            throw new InvalidOperationException("Typeface not found");
        }

        // NodeTypeface is never resolved to a glyph typeface, so a missing family is not detected
        // during construction.
        NodeTypeface = new Typeface("Verdana");



        TimeFontSize = 10;

        // Built from ForegroundBrush before the second mode block, so it is black in light mode
        // and white, not silver, in dark mode.
        TblBorderPen = new Pen(ForegroundBrush, 0.5);
        TblBorderPen.Brush.Freeze();
        TblBorderPen.Freeze();


        // The predefined light grey brush, which the framework supplies already frozen.
        SplitterBrush = Brushes.LightGray;


        tblHeaderGridPen = new Pen();
        tblHeaderGridPen.Thickness = 1;
        tblHeaderGridPen.DashStyle = DashStyles.Solid;
        tblHeaderGridPen.Brush = new SolidColorBrush(Colors.Silver);
        tblHeaderGridPen.Brush.Opacity = 1;
        tblHeaderGridPen.Brush.Freeze();
        tblHeaderGridPen.Freeze();

        ShiftBrush = new SolidColorBrush(Colors.Orange);
        ShiftBrush.Opacity = 1;
        ShiftBrush.Freeze();

        // The gradient runs vertically: in relative coordinates, StartPoint and EndPoint go from
        // the top centre to the bottom centre of the filled shape.
        ShiftOverlayBrush = new LinearGradientBrush();
        ShiftOverlayBrush.StartPoint = new Point(0.5, 0);
        ShiftOverlayBrush.EndPoint = new Point(0.5, 1);
        // Offsets 0 to 0.7 use white at alpha 136 of 255 (about 53%), which fades to alpha 8
        // (about 3%) at the bottom edge, offset 1.
        ShiftOverlayBrush.GradientStops.Add(new(Color.FromArgb(8, 255, 255, 255), 1.0));
        ShiftOverlayBrush.GradientStops.Add(new(Color.FromArgb(136, 255, 255, 255), 0.7));
        ShiftOverlayBrush.Freeze();



        // Second mode block, covering table, time, selection and violation styles plus the HTML
        // colour strings.
        if (!darkBackground)
        {
            CoverTblForeground = Brushes.Black;
            CoverTblVioForeground = Brushes.Red;

            RowPen = new Pen(new SolidColorBrush(Colors.Black), 0.5);
            RowPen.Brush.Opacity = 0.5;
            RowPen.Brush.Freeze();
            RowPen.Freeze();

            // Tint for the frozen pattern: black at alpha 54 of 255 (about 21%), plus a fully
            // transparent counterpart.
            var color = Color.FromArgb(54, 0, 0, 0);
            var clearColor = Color.FromArgb(0, 0, 0, 0);

            // Builds a diagonal hatch. With Absolute mapping the gradient runs from (2,2) to (0,0)
            // in device-independent units, a length of about 2.83, and Repeat tiles it across the
            // whole area. The stops at 0 and 0.30 share the tint, then a second stop at 0.30 jumps
            // to clear. Each period is therefore about 0.85 units tinted and 1.98 units
            // transparent, which gives hard-edged stripes instead of a fade.
            FrozenBrush = new LinearGradientBrush();
            FrozenBrush.StartPoint = new Point(2, 2);
            FrozenBrush.EndPoint = new Point(0, 0);
            FrozenBrush.MappingMode = BrushMappingMode.Absolute;
            FrozenBrush.SpreadMethod = GradientSpreadMethod.Repeat;
            FrozenBrush.GradientStops.Add(new GradientStop(color, 0.0));
            FrozenBrush.GradientStops.Add(new GradientStop(color, 0.30));
            FrozenBrush.GradientStops.Add(new GradientStop(clearColor, 0.30));
            FrozenBrush.GradientStops.Add(new GradientStop(clearColor, 1.0));
            FrozenBrush.Freeze();

            TimeBrush = new SolidColorBrush(Colors.Black);
            TimeBrush.Opacity = 1;
            TimeBrush.Freeze();
            HeaderTimeBrush = new SolidColorBrush(Colors.Black);
            HeaderTimeBrush.Opacity = 1;
            HeaderTimeBrush.Freeze();
            TblHeaderCellBrush = new SolidColorBrush(Colors.White);
            TblHeaderCellBrush.Freeze();

            // BetweenDaysBrush is pink in both modes; only the opacity differs, 0.3 here and 0.1
            // on dark.
            BetweenDaysBrush = new SolidColorBrush(Colors.Pink);
            BetweenDaysBrush.Opacity = 0.3;
            BetweenDaysBrush.Freeze();



            // DayColumnPen shares the already frozen DayColumnBrush, so its brush needs no
            // separate freeze before the pen is frozen.
            DayColumnBrush = new SolidColorBrush(Colors.Black);
            DayColumnBrush.Freeze();
            DayColumnPen = new Pen();
            DayColumnPen.Thickness = 0.25;
            DayColumnPen.Brush = DayColumnBrush;
            DayColumnPen.Freeze();

            // In light mode both violation pens are red and 2 units thick. Dark mode uses yellow,
            // at 0.5 for the tasks view and 1 for the shifts view.
            ViolationHighlightPenTasksView = new Pen();
            ViolationHighlightPenTasksView.Thickness = 2;
            ViolationHighlightPenTasksView.DashStyle = DashStyles.Solid;
            ViolationHighlightPenTasksView.Brush = new SolidColorBrush(Colors.Red);
            ViolationHighlightPenTasksView.Brush.Opacity = 1;
            ViolationHighlightPenTasksView.Brush.Freeze();
            ViolationHighlightPenTasksView.Freeze();

            HtmlBackground = "White";
            HtmlForeground = "Black";
            HtmlHeaderRowBackground = "#E0E0E0";
            HtmlBorderColour = "#E0E0E0";

            DraggedShiftOpacity = 0.5;

            // The selection box border is dark grey (RGB 80,80,80) here and white on dark
            // backgrounds.
            SelectionBoxBorderPen = new Pen();
            SelectionBoxBorderPen.Thickness = 1;
            SelectionBoxBorderPen.Brush = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
            SelectionBoxBorderPen.Brush.Freeze();
            SelectionBoxBorderPen.Freeze();

            // Runs top to bottom like ShiftOverlayBrush, going from light grey at alpha 8 at the
            // top to alpha 136 at the bottom. The dark version uses white.
            ShinyShiftBrush = new LinearGradientBrush();
            ShinyShiftBrush.StartPoint = new Point(0.5, 0);
            ShinyShiftBrush.EndPoint = new Point(0.5, 1);
            ShinyShiftBrush.GradientStops.Add(new(Color.FromArgb(8, 232, 232, 232), 0.0));
            ShinyShiftBrush.GradientStops.Add(new(Color.FromArgb(136, 232, 232, 232), 1.0));
            ShinyShiftBrush.Freeze();

            ViolationHighlightPenShiftsView = new Pen();
            ViolationHighlightPenShiftsView.Thickness = 2;
            ViolationHighlightPenShiftsView.DashStyle = DashStyles.Solid;
            ViolationHighlightPenShiftsView.Brush = new SolidColorBrush(Colors.Red);
            ViolationHighlightPenShiftsView.Brush.Opacity = 1;
            ViolationHighlightPenShiftsView.Brush.Freeze();
            ViolationHighlightPenShiftsView.Freeze();


        }
        else
        {
            // Reassigning ForegroundBrush here affects only the pens built afterwards, from
            // HyperlinkPen onward. TblBorderPen and TblHeaderBorderPen keep the white they were
            // created with.
            ForegroundBrush = Brushes.Silver;
            CoverTblForeground = Brushes.Silver;
            CoverTblVioForeground = Brushes.Yellow;

            // Row separators are silver at half opacity, the dark counterpart of the black
            // light-mode pen.
            RowPen = new Pen(new SolidColorBrush(Colors.Silver), 0.5);
            RowPen.Brush.Opacity = 0.5;
            RowPen.Brush.Freeze();
            RowPen.Freeze();

            // Uses the same 30% diagonal stripe as the light FrozenBrush, but with a white tint so
            // it shows on a dark background.
            var color = Color.FromArgb(54, 255, 255, 255);
            var clearColor = Color.FromArgb(0, 255, 255, 255);

            FrozenBrush = new LinearGradientBrush();
            FrozenBrush.StartPoint = new Point(2, 2);
            FrozenBrush.EndPoint = new Point(0, 0);
            FrozenBrush.MappingMode = BrushMappingMode.Absolute;
            FrozenBrush.SpreadMethod = GradientSpreadMethod.Repeat;
            FrozenBrush.GradientStops.Add(new GradientStop(color, 0.0));
            FrozenBrush.GradientStops.Add(new GradientStop(color, 0.30));
            FrozenBrush.GradientStops.Add(new GradientStop(clearColor, 0.30));
            FrozenBrush.GradientStops.Add(new GradientStop(clearColor, 1.0));
            FrozenBrush.Freeze();



            TimeBrush = new SolidColorBrush(Colors.DarkGray);
            TimeBrush.Opacity = 1;
            TimeBrush.Freeze();
            HeaderTimeBrush = new SolidColorBrush(Colors.DarkGray);
            HeaderTimeBrush.Opacity = 1;
            HeaderTimeBrush.Freeze();

            // Header cells are an opaque grey, RGB 93,91,91; HtmlHeaderRowBackground gives the
            // same colour in hex.
            TblHeaderCellBrush = new SolidColorBrush(Color.FromArgb(255, 93, 91, 91));
            TblHeaderCellBrush.Freeze();


            SelectionBoxBorderPen = new Pen();
            SelectionBoxBorderPen.Thickness = 1;
            SelectionBoxBorderPen.Brush = new SolidColorBrush(Colors.White);
            SelectionBoxBorderPen.Brush.Freeze();
            SelectionBoxBorderPen.Freeze();

            BetweenDaysBrush = new SolidColorBrush(Colors.Pink);
            BetweenDaysBrush.Opacity = 0.1;
            BetweenDaysBrush.Freeze();



            DayColumnBrush = new SolidColorBrush(Colors.Pink);
            DayColumnBrush.Freeze();
            DayColumnPen = new Pen();
            DayColumnPen.Thickness = 0.25;
            DayColumnPen.Brush = DayColumnBrush;
            DayColumnPen.Freeze();

            ViolationHighlightPenTasksView = new Pen();
            ViolationHighlightPenTasksView.Thickness = 0.5;
            ViolationHighlightPenTasksView.DashStyle = DashStyles.Solid;
            ViolationHighlightPenTasksView.Brush = new SolidColorBrush(Colors.Yellow);
            ViolationHighlightPenTasksView.Brush.Opacity = 1;
            ViolationHighlightPenTasksView.Brush.Freeze();
            ViolationHighlightPenTasksView.Freeze();

            HtmlBackground = "#505050";
            HtmlForeground = "Silver";
            HtmlHeaderRowBackground = "#5D5B5B";
            HtmlBorderColour = "#5D5B5B";

            DraggedShiftOpacity = 0.3;

            ShinyShiftBrush = new LinearGradientBrush();
            ShinyShiftBrush.StartPoint = new Point(0.5, 0);
            ShinyShiftBrush.EndPoint = new Point(0.5, 1);
            ShinyShiftBrush.GradientStops.Add(new(Color.FromArgb(8, 255, 255, 255), 0.0));
            ShinyShiftBrush.GradientStops.Add(new(Color.FromArgb(136, 255, 255, 255), 1.0));
            ShinyShiftBrush.Freeze();

            ViolationHighlightPenShiftsView = new Pen();
            ViolationHighlightPenShiftsView.Thickness = 1;
            ViolationHighlightPenShiftsView.DashStyle = DashStyles.Solid;
            ViolationHighlightPenShiftsView.Brush = new SolidColorBrush(Colors.Yellow);
            ViolationHighlightPenShiftsView.Brush.Opacity = 1;
            ViolationHighlightPenShiftsView.Brush.Freeze();
            ViolationHighlightPenShiftsView.Freeze();
        }



        // The cover table and cover popup sizes are the same in both modes.
        CoverTblFontSize = 10;
        CoverPopupFontSize = 11;



        // A separate Typeface from the same family as Typeface, checked the same way, so
        // HeaderTimeGlyphTypeface is never null after construction either.
        HeaderTimeTypeface = new Typeface("Arial");
        if (!HeaderTimeTypeface.TryGetGlyphTypeface(out HeaderTimeGlyphTypeface))
        {
            throw new InvalidOperationException("Typeface not found");
        }



        // From here on, foreground-based pens use the final ForegroundBrush: black in light mode
        // and silver in dark mode.
        HyperlinkPen = new Pen(ForegroundBrush, 1);
        HyperlinkPen.Freeze();


        ShiftScaleTimeFontSize = 10;
        ShiftScaleFontSize = 9;

        ShiftScalePen = new Pen(ForegroundBrush, 0.5);
        ShiftScalePen.Freeze();

        // WPF measures dash lengths and the dash offset in multiples of pen thickness. At
        // thickness 0.25, the dashes {16,32} become 4-unit dashes with 8-unit gaps, and offset 8
        // shifts the pattern by 2 units.
        ColumnPen = new Pen(ForegroundBrush, 0.25);
        var list = new List<double> { 16, 32 };
        ColumnPen.DashStyle = new DashStyle(list, 8);
        ColumnPen.Freeze();

        // Grey in both modes, independent of ForegroundBrush.
        NodeStrokePen = new Pen(Brushes.Gray, 1);
        NodeStrokePen.Freeze();

        CoverColumnPen = new Pen(ForegroundBrush, 0.25);
        // Uses the same dash list as ColumnPen, but offset 6, which is 1.5 units at this
        // thickness, so its pattern starts at a different phase.
        CoverColumnPen.DashStyle = new DashStyle(list, 6);
        CoverColumnPen.Freeze();

        TblHeaderPen = new Pen(ForegroundBrush, 0.2);
        TblHeaderPen.Brush.Freeze();
        TblHeaderPen.Freeze();


        // At thickness 0.2 the same {16,32} list gives 3.2-unit dashes, 6.4-unit gaps and a
        // 1.6-unit offset. The header and body internal border pens are built identically.
        TblHeaderInternalBorderPen = new Pen(ForegroundBrush, 0.2);
        TblHeaderInternalBorderPen.DashStyle = new DashStyle(list, 8);
        TblHeaderInternalBorderPen.Brush.Freeze();
        TblHeaderInternalBorderPen.Freeze();

        TblBodyInternalBorderPen = new Pen(ForegroundBrush, 0.2);
        TblBodyInternalBorderPen.DashStyle = new DashStyle(list, 8);
        TblBodyInternalBorderPen.Brush.Freeze();
        TblBodyInternalBorderPen.Freeze();

        FirstColumnPen = new Pen(ForegroundBrush, 0.25);
        FirstColumnPen.Brush.Freeze();
        FirstColumnPen.Freeze();

        // Light sky blue at full opacity, the same in both modes.
        CoverTblVioBorderPen = new Pen();
        CoverTblVioBorderPen.Thickness = 1;
        CoverTblVioBorderPen.Brush = new SolidColorBrush(Colors.LightSkyBlue);
        CoverTblVioBorderPen.Brush.Freeze();
        CoverTblVioBorderPen.Freeze();

        // Same stops as the dark ShinyShiftBrush, white from alpha 8 at the top to 136 at the
        // bottom, but used in both modes.
        MenuItemShiftBrush = new LinearGradientBrush();
        MenuItemShiftBrush.StartPoint = new Point(0.5, 0);
        MenuItemShiftBrush.EndPoint = new Point(0.5, 1);
        MenuItemShiftBrush.GradientStops.Add(new(Color.FromArgb(8, 255, 255, 255), 0.0));
        MenuItemShiftBrush.GradientStops.Add(new(Color.FromArgb(136, 255, 255, 255), 1.0));
        MenuItemShiftBrush.Freeze();


        // Set last and independent of mode: no grid lines, a splitter width of 4 units, and the
        // same predefined light grey brush that SplitterBrush holds.
        showGridLines = false;
        gridSplitterWidth = 4;
        splitterBrush = Brushes.LightGray;

    }


}
