namespace InternetCafeIdle
{
    /// <summary>
    /// The glyph-bitmap fonts of the race hud. Codes 0 to 9 are the digits, then 10 ':', 11 '.',
    /// 12 '/', 13 '-', 14 'R' (reverse) and 15 'N' (neutral). Each row is a bit mask with bit 0
    /// the glyph's leftmost column; a code the font lacks is blank and 1 wide.
    /// </summary>
    public sealed class RpmUiFont
    {
        public const int CodeCount = 16;

        // The small face, five by seven; Big doubles its second and sixth rows.
        static readonly string[] SmallGlyphs =
        {
            ".###.|#...#|#..##|#.#.#|##..#|#...#|.###.",
            "..#..|.##..|..#..|..#..|..#..|..#..|.###.",
            ".###.|#...#|....#|...#.|..#..|.#...|#####",
            "####.|....#|....#|.###.|....#|....#|####.",
            "...#.|..##.|.#.#.|#..#.|#####|...#.|...#.",
            "#####|#....|####.|....#|....#|#...#|.###.",
            "..##.|.#...|#....|####.|#...#|#...#|.###.",
            "#####|....#|...#.|..#..|.#...|.#...|.#...",
            ".###.|#...#|#...#|.###.|#...#|#...#|.###.",
            ".###.|#...#|#...#|.####|....#|...#.|.##..",
            ".|#|.|.|.|#|.",
            ".|.|.|.|.|.|#",
            "....#|...#.|...#.|..#..|.#...|.#...|#....",
            "...|...|...|###|...|...|...",
            "####.|#...#|#...#|####.|#.#..|#..#.|#...#",
            "#...#|##..#|#.#.#|#..##|#...#|#...#|#...#",
        };

        // Three by five digits for the dial numbers.
        static readonly string[] TinyGlyphs =
        {
            "###|#.#|#.#|#.#|###",
            ".#.|##.|.#.|.#.|###",
            "###|..#|###|#..|###",
            "###|..#|###|..#|###",
            "#.#|#.#|###|..#|..#",
            "###|#..|###|..#|###",
            "###|#..|###|#.#|###",
            "###|..#|.#.|.#.|.#.",
            "###|#.#|###|#.#|###",
            "###|#.#|###|..#|###",
        };

        public static readonly RpmUiFont Small = new RpmUiFont(SmallGlyphs, 7, 1, -1, -1);
        public static readonly RpmUiFont Big = new RpmUiFont(SmallGlyphs, 9, 1, 1, 5);
        public static readonly RpmUiFont Tiny = new RpmUiFont(TinyGlyphs, 5, 1, -1, -1);

        readonly int[] widths = new int[CodeCount];
        readonly int[] rows;

        /// <summary>Glyph rows in pixels.</summary>
        public readonly int Height;

        /// <summary>Pixels between glyphs, before scaling.</summary>
        public readonly int Spacing;

        RpmUiFont(string[] glyphs, int height, int spacing, int doubleA, int doubleB)
        {
            Height = height;
            Spacing = spacing;
            rows = new int[CodeCount * height];
            for (var code = 0; code < CodeCount; code++)
            {
                widths[code] = 1;
                if (code >= glyphs.Length) continue;
                var lines = glyphs[code].Split('|');
                widths[code] = lines[0].Length;
                var row = 0;
                for (var line = 0; line < lines.Length && row < height; line++)
                {
                    var bits = 0;
                    for (var col = 0; col < lines[line].Length; col++)
                        if (lines[line][col] == '#') bits |= 1 << col;
                    rows[code * height + row++] = bits;
                    // The big face stretches the upright strokes by repeating two rows.
                    if ((line == doubleA || line == doubleB) && row < height) rows[code * height + row++] = bits;
                }
            }
        }

        public int GlyphWidth(int code) => code >= 0 && code < CodeCount ? widths[code] : 1;

        public int RowBits(int code, int row) =>
            code >= 0 && code < CodeCount && row >= 0 && row < Height ? rows[code * Height + row] : 0;
    }
}
