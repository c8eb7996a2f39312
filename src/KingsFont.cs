using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The console's numbers and key letters: the seven-pixel bitmap font of the desktop games
    /// (Dunk98Font), stamped in one palette index. Only ink is written, under the blitter's clip.
    /// </summary>
    public static class KingsFont
    {
        private static readonly Color32 Mark = new Color32(255, 255, 255, 255);
        private static Color32[] scratch = new Color32[64 * Dunk98Font.GlyphHeight];

        public static int CharWidth(char c)
        {
            return Dunk98Font.TextWidth(c.ToString(), 1);
        }

        public static int MeasureNumber(int value)
        {
            return Dunk98Font.NumberWidth(value, 1, 1);
        }

        /// <summary>Draws one character with its left edge at x; returns where the next one starts.</summary>
        public static int DrawChar(KingsBlitter b, char c, int x, int y, byte index)
        {
            return Draw(b, c.ToString(), x, y, index);
        }

        /// <summary>
        /// Draws a number with its left edge at x, or its right edge just left of x when
        /// rightAligned; returns the pen position after it.
        /// </summary>
        public static int DrawNumber(KingsBlitter b, int value, int x, int y, byte index, bool rightAligned)
        {
            string text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (rightAligned) x -= Dunk98Font.TextWidth(text, 1);
            return Draw(b, text, x, y, index);
        }

        private static int Draw(KingsBlitter b, string text, int x, int y, byte index)
        {
            int w = Dunk98Font.TextWidth(text, 1), h = Dunk98Font.GlyphHeight;
            if (scratch.Length < w * h) scratch = new Color32[w * h];
            System.Array.Clear(scratch, 0, w * h);
            Dunk98Font.DrawText(scratch, w, h, 0, 0, text, Mark, 1, 1);
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    if (scratch[row * w + col].a != 0) b.Put(x + col, y + row, index);
            return x + w + 1;
        }
    }
}
