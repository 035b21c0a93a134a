using System.Collections.Generic;
using System.Windows.Media;

namespace VRSolverDesktop
{
    /// <summary>
    /// The glyphs and advance widths of a text in a typeface and size, ready for the GlyphRun constructor.
    /// </summary>
    internal class GlyphRunData
    {
        internal GlyphTypeface GlyphTypeface { get; private set; }
        internal double FontSize { get; private set; }
        internal IList<ushort> GlyphIndexes { get; private set; }
        internal IList<double> AdvanceWidths { get; private set; }
        internal double Width { get; private set; }
        internal double Height { get; private set; }

        internal GlyphRunData(string text, GlyphTypeface typeface, double fontSize)
        {
            this.GlyphTypeface = typeface;
            this.FontSize = fontSize;
            ushort[] glyphIndexes = new ushort[text.Length];
            double[] advanceWidths = new double[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                if (!typeface.CharacterToGlyphMap.TryGetValue(text[i], out ushort glyphIndex))
                {
                    typeface.CharacterToGlyphMap.TryGetValue('?', out glyphIndex);
                }
                glyphIndexes[i] = glyphIndex;
                advanceWidths[i] = typeface.AdvanceWidths[glyphIndex] * fontSize;
                this.Width += advanceWidths[i];
            }
            this.GlyphIndexes = glyphIndexes;
            this.AdvanceWidths = advanceWidths;
            this.Height = typeface.Height * fontSize;
        }
    }
}
