/*
 * Renders ASCII text and integers into a raw pixel buffer, using glyph tables that the static
 * constructor fills once. Every character first goes through Fold, which maps it to a table index,
 * so TextWidth and DrawText measure and draw the same glyphs. DrawText walks a pen from left to
 * right and passes each set bit to Stamp, which writes a scaled block and drops pixels outside the
 * buffer. DrawNumber and NumberWidth share NumberText, so a measured number width matches what is
 * drawn.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The CALDARA bitmap font: proportional glyphs seven pixels tall, one pixel apart, stamped
    /// into a top-down Color32 buffer. Lower case prints as upper case; a character the font
    /// lacks prints as a space. Only ink is written, so the background shows through.
    /// </summary>
    public static class Dunk98Font
    {
        public const int GlyphHeight = 7;
        private const int SpaceWidth = 3;

        // Per character: its width, then one row mask per line, bit (width - 1) being the left
        // column.
        private static readonly int[] Widths = new int[128];
        /// <summary>
        /// A flat table: glyph c's seven masks sit at c * 7 through c * 7 + 6. Characters never
        /// given a glyph keep width 0 and all-zero rows.
        /// </summary>
        private static readonly byte[] Rows = new byte[128 * GlyphHeight];

        static Dunk98Font()
        {
            Glyph(' ', 3, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00);
            Glyph('!', 1, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x01);
            Glyph('#', 5, 0x0A, 0x0A, 0x1F, 0x0A, 0x1F, 0x0A, 0x0A);
            Glyph('%', 5, 0x19, 0x19, 0x02, 0x04, 0x08, 0x13, 0x13);
            Glyph('&', 5, 0x0C, 0x12, 0x14, 0x08, 0x15, 0x12, 0x0D);
            Glyph('\'', 1, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00);
            Glyph('(', 2, 0x01, 0x02, 0x02, 0x02, 0x02, 0x02, 0x01);
            Glyph(')', 2, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x02);
            Glyph('+', 5, 0x00, 0x04, 0x04, 0x1F, 0x04, 0x04, 0x00);
            Glyph(',', 2, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x02);
            Glyph('-', 3, 0x00, 0x00, 0x00, 0x07, 0x00, 0x00, 0x00);
            Glyph('.', 1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01);
            Glyph('/', 5, 0x01, 0x02, 0x02, 0x04, 0x08, 0x08, 0x10);
            Glyph('0', 5, 0x0E, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0E);
            Glyph('1', 3, 0x02, 0x06, 0x02, 0x02, 0x02, 0x02, 0x07);
            Glyph('2', 5, 0x0E, 0x11, 0x01, 0x02, 0x04, 0x08, 0x1F);
            Glyph('3', 5, 0x1E, 0x01, 0x01, 0x0E, 0x01, 0x01, 0x1E);
            Glyph('4', 5, 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02);
            Glyph('5', 5, 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E);
            Glyph('6', 5, 0x06, 0x08, 0x10, 0x1E, 0x11, 0x11, 0x0E);
            Glyph('7', 5, 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08);
            Glyph('8', 5, 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E);
            Glyph('9', 5, 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x02, 0x0C);
            Glyph(':', 1, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x00);
            Glyph('?', 5, 0x0E, 0x11, 0x01, 0x02, 0x04, 0x00, 0x04);
            Glyph('A', 5, 0x0E, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11);
            Glyph('B', 5, 0x1E, 0x11, 0x11, 0x1E, 0x11, 0x11, 0x1E);
            Glyph('C', 5, 0x0E, 0x11, 0x10, 0x10, 0x10, 0x11, 0x0E);
            Glyph('D', 5, 0x1E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x1E);
            Glyph('E', 5, 0x1F, 0x10, 0x10, 0x1E, 0x10, 0x10, 0x1F);
            Glyph('F', 5, 0x1F, 0x10, 0x10, 0x1E, 0x10, 0x10, 0x10);
            Glyph('G', 5, 0x0E, 0x11, 0x10, 0x17, 0x11, 0x11, 0x0F);
            Glyph('H', 5, 0x11, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11);
            Glyph('I', 3, 0x07, 0x02, 0x02, 0x02, 0x02, 0x02, 0x07);
            Glyph('J', 5, 0x07, 0x02, 0x02, 0x02, 0x02, 0x12, 0x0C);
            Glyph('K', 5, 0x11, 0x12, 0x14, 0x18, 0x14, 0x12, 0x11);
            Glyph('L', 5, 0x10, 0x10, 0x10, 0x10, 0x10, 0x10, 0x1F);
            Glyph('M', 5, 0x11, 0x1B, 0x15, 0x15, 0x11, 0x11, 0x11);
            Glyph('N', 5, 0x11, 0x11, 0x19, 0x15, 0x13, 0x11, 0x11);
            Glyph('O', 5, 0x0E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E);
            Glyph('P', 5, 0x1E, 0x11, 0x11, 0x1E, 0x10, 0x10, 0x10);
            Glyph('Q', 5, 0x0E, 0x11, 0x11, 0x11, 0x15, 0x12, 0x0D);
            Glyph('R', 5, 0x1E, 0x11, 0x11, 0x1E, 0x14, 0x12, 0x11);
            Glyph('S', 5, 0x0F, 0x10, 0x10, 0x0E, 0x01, 0x01, 0x1E);
            Glyph('T', 5, 0x1F, 0x04, 0x04, 0x04, 0x04, 0x04, 0x04);
            Glyph('U', 5, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E);
            Glyph('V', 5, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0A, 0x04);
            Glyph('W', 5, 0x11, 0x11, 0x11, 0x15, 0x15, 0x15, 0x0A);
            Glyph('X', 5, 0x11, 0x11, 0x0A, 0x04, 0x0A, 0x11, 0x11);
            Glyph('Y', 5, 0x11, 0x11, 0x0A, 0x04, 0x04, 0x04, 0x04);
            Glyph('Z', 5, 0x1F, 0x01, 0x02, 0x04, 0x08, 0x10, 0x1F);
        }

        /// <summary>
        /// Exactly GlyphHeight masks are copied, so a call with fewer rows throws and extra rows
        /// are ignored. The character code is the index, so only codes below 128 fit.
        /// </summary>
        private static void Glyph(char c, int width, params byte[] rows)
        {
            Widths[c] = width;
            for (int i = 0; i < GlyphHeight; i++)
            {
                Rows[c * GlyphHeight + i] = rows[i];
            }
        }

        private static char Fold(char c)
        {
            // Lower case is folded first so that 'a' finds the 'A' entry. The c < 128 test runs
            // before Widths[c], so a non-ASCII code never indexes past the table. Space has width
            // 3, so the fallback still advances the pen.
            if (c >= 'a' && c <= 'z') return (char)(c - 'a' + 'A');
            return c < 128 && Widths[c] > 0 ? c : ' ';
        }

        /// <summary>Pixels from the first glyph's left edge to the last one's right edge.</summary>
        public static int TextWidth(string text, int scaleX)
        {
            // Null or empty measures 0, matching DrawText, which draws nothing for it.
            if (string.IsNullOrEmpty(text)) return 0;
            int width = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // For example, "Hi" at scaleX 2 folds to "HI": 5 + 3 = 8 columns, giving 16
                // pixels.
                width += Widths[Fold(text[i])] * scaleX;
            }
            // Gaps are counted only between glyphs, so "HI" adds one gap of 2, for a total of 18.
            // DrawText's pen ends one scaled gap past this width.
            return width + (text.Length - 1) * scaleX;
        }

        /// <summary>Width of <see cref="DrawNumber"/>'s output for the same value and padding.</summary>
        public static int NumberWidth(int value, int minDigits, int scaleX)
        {
            return TextWidth(NumberText(value, minDigits), scaleX);
        }

        public static void DrawText(Color32[] pixels, int width, int height, int x, int y, string text,
            Color32 color, int scaleX, int scaleY)
        {
            if (string.IsNullOrEmpty(text)) return;
            // pen is the left edge of the current glyph, in buffer pixels.
            int pen = x;
            for (int i = 0; i < text.Length; i++)
            {
                char c = Fold(text[i]);
                int glyphWidth = Widths[c];
                for (int row = 0; row < GlyphHeight; row++)
                {
                    int mask = Rows[c * GlyphHeight + row];
                    for (int col = 0; col < glyphWidth; col++)
                    {
                        // Column 0 tests bit width - 1: for width 5 that is 0x10, for width 1 it
                        // is 0x01.
                        if ((mask & (1 << (glyphWidth - 1 - col))) == 0) continue;
                        // Rows grow downward from y, because the buffer stores its top row first.
                        Stamp(pixels, width, height, pen + col * scaleX, y + row * scaleY, scaleX, scaleY, color);
                    }
                }
                // The pen advances by the glyph's width plus a one-pixel gap, both scaled.
                pen += (glyphWidth + 1) * scaleX;
            }
        }

        /// <summary>A non-negative value zero-padded to <paramref name="minDigits"/>; negatives lead with '-'.</summary>
        public static void DrawNumber(Color32[] pixels, int width, int height, int x, int y, int value, int minDigits,
            Color32 color, int scaleX, int scaleY)
        {
            DrawText(pixels, width, height, x, y, NumberText(value, minDigits), color, scaleX, scaleY);
        }

        private static string NumberText(int value, int minDigits)
        {
            // Widening to long first keeps Math.Abs from overflowing on int.MinValue, which has no
            // positive int counterpart. For example, 7 with minDigits 3 gives "007", and -7 gives
            // "-007": the sign does not count toward the padding.
            string digits = System.Math.Abs((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (digits.Length < minDigits) digits = new string('0', minDigits - digits.Length) + digits;
            return value < 0 ? "-" + digits : digits;
        }

        // One font pixel as a scaleX × scaleY block, clipped to the buffer.
        private static void Stamp(Color32[] pixels, int width, int height, int px, int py, int sx, int sy, Color32 color)
        {
            // Each out-of-range row or column is skipped on its own, so text running off an edge
            // is cropped rather than wrapped onto another row.
            for (int dy = 0; dy < sy; dy++)
            {
                int row = py + dy;
                if (row < 0 || row >= height) continue;
                for (int dx = 0; dx < sx; dx++)
                {
                    int col = px + dx;
                    if (col < 0 || col >= width) continue;
                    // The index is row-major, so the buffer must hold at least width * height
                    // entries.
                    pixels[row * width + col] = color;
                }
            }
        }
    }
}
