namespace InternetCafeIdle
{
    /// <summary>
    /// The console's small bitmap font: digits, capital letters and a few signs, three pixels
    /// wide and five tall, one pixel apart. Only ink is written; a character the font lacks
    /// draws nothing but still takes its place.
    /// </summary>
    public static class SpaceRtsFont
    {
        public const int GlyphHeight = 5;

        // Per glyph, five rows of three bits, the 4 bit being the left column.
        private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ/:+-";
        private static readonly byte[] Rows =
        {
            7, 5, 5, 5, 7,  2, 6, 2, 2, 7,  7, 1, 7, 4, 7,  7, 1, 3, 1, 7,  5, 5, 7, 1, 1,
            7, 4, 7, 1, 7,  7, 4, 7, 5, 7,  7, 1, 2, 2, 2,  7, 5, 7, 5, 7,  7, 5, 7, 1, 7,
            2, 5, 7, 5, 5,  6, 5, 6, 5, 6,  3, 4, 4, 4, 3,  6, 5, 5, 5, 6,  7, 4, 6, 4, 7,
            7, 4, 6, 4, 4,  3, 4, 5, 5, 3,  5, 5, 7, 5, 5,  7, 2, 2, 2, 7,  1, 1, 1, 5, 2,
            5, 5, 6, 5, 5,  4, 4, 4, 4, 7,  5, 7, 7, 5, 5,  6, 5, 5, 5, 5,  2, 5, 5, 5, 2,
            6, 5, 6, 4, 4,  2, 5, 5, 6, 3,  6, 5, 6, 5, 5,  3, 4, 2, 1, 6,  7, 2, 2, 2, 2,
            5, 5, 5, 5, 7,  5, 5, 5, 5, 2,  5, 5, 7, 7, 5,  5, 5, 2, 5, 5,  5, 5, 2, 2, 2,
            7, 1, 2, 4, 7,  1, 1, 2, 4, 4,  0, 2, 0, 2, 0,  0, 2, 7, 2, 0,  0, 0, 7, 0, 0,
        };

        /// <summary>The advance of one character: its three columns and the gap; ':' is narrow.</summary>
        public static int CharWidth(char c)
        {
            return c == ':' ? 2 : 4;
        }

        public static int MeasureNumber(int value)
        {
            return Digits(value).Length * CharWidth('0');
        }

        /// <summary>Draws one character at (x, y) and returns the x after it.</summary>
        public static int DrawChar(SpaceRtsBlitter b, char c, int x, int y, byte ink)
        {
            int g = Chars.IndexOf(char.ToUpperInvariant(c));
            if (g >= 0)
            {
                // ':' sits in the middle column, so it is drawn one pixel left to stay narrow.
                int shift = c == ':' ? -1 : 0;
                for (int row = 0; row < GlyphHeight; row++)
                    for (int col = 0; col < 3; col++)
                        if ((Rows[g * GlyphHeight + row] & (4 >> col)) != 0) b.Put(x + col + shift, y + row, ink);
            }
            return x + CharWidth(c);
        }

        /// <summary>
        /// Draws a number starting at x, or ending at x when right-aligned, and returns the x
        /// after its last digit.
        /// </summary>
        public static int DrawNumber(SpaceRtsBlitter b, int value, int x, int y, byte ink, bool rightAligned)
        {
            string text = Digits(value);
            if (rightAligned) x -= text.Length * CharWidth('0');
            for (int i = 0; i < text.Length; i++) x = DrawChar(b, text[i], x, y, ink);
            return x;
        }

        private static string Digits(int value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
