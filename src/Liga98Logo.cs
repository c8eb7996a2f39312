using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// "LIGA98" wordmark as raster type: the word LIGA in outlined blue caps,
    /// followed by a crimson block carrying the year digits in white.
    ///
    /// A glyph is 6x8 units on a 7-unit advance; every unit is
    /// <c>cell</c> pixels square.
    /// </summary>
    public static class Liga98Logo
    {
        private const int UnitsW = 6;
        private const int UnitsH = 8;
        private const int WordUnits = 27;
        /// <summary>
        /// The word's four 7-unit advances end at unit 27, so the block starts after a two-unit
        /// gap.
        /// </summary>
        private const int BlockX = 29;
        /// <summary>
        /// 15 = a one-unit margin, two 6-unit digits on a 7-unit advance, and a one-unit margin.
        /// </summary>
        private const int BlockUnitsW = 15;
        /// <summary>
        /// 29 + 15.
        /// </summary>
        private const int TotalUnitsW = 44;
        /// <summary>
        /// Eight glyph rows plus one unit above and one below, since the glyphs are drawn one cell
        /// down.
        /// </summary>
        private const int TotalUnitsH = 10;

        // Outline and drop are 1px below cell 3 and 2px from cell 3 up.
        private static int OutlineFor(int cell) { return cell < 3 ? 1 : 2; }
        private static int DropFor(int cell)    { return cell < 3 ? 1 : 2; }

        /// <summary>Total extent INCLUDING the hard drop and its outline ring, matching
        /// Draw's own padding so a caller that sizes a banner cannot ask the two to disagree.</summary>
        public static void Measure(int cell, out int w, out int h)
        {
            int ol = OutlineFor(cell), dr = DropFor(cell);
            // At cell 4, ol and dr are both 2, giving 176 + 4 + 2 = 182 wide and 40 + 6 = 46 tall.
            w = TotalUnitsW * cell + ol * 2 + dr;
            h = TotalUnitsH * cell + ol * 2 + dr;
        }

        /// <summary>
        /// Each glyph is 8 rows of 6 characters, and only 'X' is set. Units and Fill index exactly
        /// this shape.
        /// </summary>
        private static readonly string[] L = { "XX....", "XX....", "XX....", "XX....", "XX....", "XX....", "XXXXXX", "XXXXXX" };
        private static readonly string[] I = { "XXXXXX", "XXXXXX", "..XX..", "..XX..", "..XX..", "..XX..", "XXXXXX", "XXXXXX" };
        private static readonly string[] G = { ".XXXXX", "XXXXXX", "XX....", "XX.XXX", "XX.XXX", "XX..XX", "XXXXXX", ".XXXX." };
        private static readonly string[] A = { ".XXXX.", "XXXXXX", "XX..XX", "XX..XX", "XXXXXX", "XXXXXX", "XX..XX", "XX..XX" };
        private static readonly string[] Nine  = { ".XXXX.", "XXXXXX", "XX..XX", "XXXXXX", ".XXXXX", "....XX", "XXXXXX", "XXXXX." };
        private static readonly string[] Eight = { ".XXXX.", "XX..XX", "XX..XX", ".XXXX.", "XXXXXX", "XX..XX", "XXXXXX", ".XXXX." };

        private static readonly string[][] Word = { L, I, G, A };
        private static readonly string[][] Year = { Nine, Eight };

        /// <summary>Draws the wordmark with its top-left corner (outline included) at x, y.</summary>
        public static void Draw(Dunk98Raster r, int x, int y, int cell)
        {
            int ol = OutlineFor(cell), dr = DropFor(cell);
            // The outline ring starts at x, so the glyph origin is inset by the ring's width.
            int ox = x + ol, oy = y + ol;
            int blockX = ox + BlockX * cell;
            int blockW = BlockUnitsW * cell;
            int blockH = TotalUnitsH * cell;

            // Pass 0 is the hard shadow, pass 1 the outline ring.
            for (int pass = 0; pass < 2; pass++)
            {
                // The shadow is shifted by the drop and the outline is drawn second without a
                // shift, so only the offset edge of the shadow shows.
                int off = pass == 0 ? dr : 0;
                Color32 tone = pass == 0 ? Liga98UiColors.Shadow : Liga98UiColors.Outline;

                r.FillRect(blockX - ol + off, oy - ol + off, blockW + ol * 2, blockH + ol * 2, tone);

                for (int i = 0; i < Word.Length; i++)
                    Units(r, Word[i], ox + i * 7 * cell, oy + cell, cell, ol, off, tone);
            }

            r.FillRect(blockX, oy, blockW, blockH, Liga98Palette.Crimson);
            r.FillRect(blockX, oy, blockW, 1, Liga98UiColors.CrimsonLight);
            // The dark bottom band is cell / 2 + 1 px tall, which is 3px at cell 4.
            r.FillRect(blockX, oy + blockH - cell / 2 - 1, blockW, cell / 2 + 1, Liga98Palette.CrimsonDark);

            for (int i = 0; i < Word.Length; i++)
                Fill(r, Word[i], ox + i * 7 * cell, oy + cell, cell, Liga98UiColors.LogoBlue, Liga98UiColors.LogoBlueLight, Liga98UiColors.LogoBlueDark);
            for (int i = 0; i < Year.Length; i++)
            {
                // A one-unit margin inside the block, then the 7-unit advance.
                int lx = blockX + (1 + i * 7) * cell;
                // A 1px crimson-dark offset copy of each digit, painted before the face so it
                // reads as a shadow.
                Units(r, Year[i], lx, oy + cell, cell, 0, 1, Liga98Palette.CrimsonDark);
                // Light equals face here, so the digits get only the dark bottom edge.
                Fill(r, Year[i], lx, oy + cell, cell, Liga98Palette.White, Liga98Palette.White, Liga98UiColors.FrameShade);
            }
        }

        /// <summary>Centre the wordmark horizontally on cx.</summary>
        public static void DrawCentered(Dunk98Raster r, int cx, int y, int cell)
        {
            int w, h;
            Measure(cell, out w, out h);
            // Integer halving leaves an even-width mark one pixel further left of cx than right.
            Draw(r, cx - w / 2, y, cell);
        }

        // Every set unit of the glyph, grown by `grow` on each side and shifted by `shift`.
        private static void Units(Dunk98Raster r, string[] glyph, int x, int y, int cell, int grow, int shift, Color32 c)
        {
            for (int row = 0; row < 8; row++)
            {
                string line = glyph[row];
                for (int col = 0; col < 6; col++)
                {
                    // Each unit grows on every side, so neighbouring units overlap into one
                    // continuous ring.
                    if (line[col] == 'X')
                        r.FillRect(x + col * cell - grow + shift, y + row * cell - grow + shift, cell + grow * 2, cell + grow * 2, c);
                }
            }
        }

        // The glyph's face, with a light edge on top of each column run and a dark one at its bottom.
        private static void Fill(Dunk98Raster r, string[] glyph, int x, int y, int cell, Color32 face, Color32 light, Color32 dark)
        {
            for (int row = 0; row < 8; row++)
            {
                string line = glyph[row];
                for (int col = 0; col < 6; col++)
                {
                    if (line[col] != 'X')
                        continue;
                    int px = x + col * cell;
                    int py = y + row * cell;
                    r.FillRect(px, py, cell, cell, face);
                    // Checking row 0 first keeps the row - 1 index in range. The same holds for
                    // row 7 below.
                    if (row == 0 || glyph[row - 1][col] != 'X')
                        r.FillRect(px, py, cell, 1, light);
                    // At cell 1 both edges share the single row, and the dark edge wins.
                    if (row == 7 || glyph[row + 1][col] != 'X')
                        r.FillRect(px, py + cell - 1, cell, 1, dark);
                }
            }
        }
    }
}
