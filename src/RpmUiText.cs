using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Variable-width text over the glyph-bitmap font for raster UI: labels lay out
    /// glyph-by-glyph at their advances, with a top/bottom color split and an
    /// optional outline.
    /// </summary>
    public static class RpmUiText
    {
        /// <summary>
        /// One shared buffer for all callers, so composing two labels through Scratch at once
        /// overwrites the first. Its 24 slots cover the longest clock PutTime writes, which is
        /// eight codes.
        /// </summary>
        static readonly int[] codes = new int[24];              // scratch glyph-code run

        /// <summary>Scratch code run for composing a label in place; valid until the
        /// next call that uses it. Callers copy what they keep.</summary>
        public static int[] Scratch { get { return codes; } }

        /// <summary>Pixel width of codes[0..count) at a scale (advances + inter-glyph
        /// pitch; no trailing space).</summary>
        public static int RunWidth(RpmUiFont font, int[] run, int count, int scale)
        {
            int w = 0;
            // Spacing goes only between glyphs, so an empty run is 0 wide. Three glyphs of width 5
            // with spacing 1 at scale 2 give (15 + 2) * 2 = 34.
            for (int i = 0; i < count; i++)
            {
                w += font.GlyphWidth(run[i]) * scale;
                if (i < count - 1) w += font.Spacing * scale;
            }
            return w;
        }

        /// <summary>Draw codes[0..count): when outline &gt; 0, first an outline pass in
        /// outlineColor (each filled pixel grown by `outline` on every side), then each
        /// glyph's filled pixels at `scale`, rows before splitRow in top, the rest in
        /// bottom. (x, y) = the run's top-left.</summary>
        public static void DrawRun(Dunk98Raster r, RpmUiFont font, int[] run, int count,
            int x, int y, int scale, int outline,
            Color32 top, Color32 bottom, int splitRow, Color32 outlineColor)
        {
            // The outline pass runs first so the fill pass paints over it. With outline 0 or less,
            // pass 0 is skipped.
            for (int pass = outline > 0 ? 0 : 1; pass < 2; pass++)
            {
                int px = x;
                for (int i = 0; i < count; i++)
                {
                    int code = run[i];
                    int gw = font.GlyphWidth(code);
                    for (int row = 0; row < font.Height; row++)
                    {
                        int bits = font.RowBits(code, row);
                        if (bits == 0) continue;
                        // splitRow counts font rows, not scaled pixels.
                        Color32 c = pass == 0 ? outlineColor : row >= splitRow ? bottom : top;
                        for (int col = 0; col < gw; col++)
                        {
                            // Bit 0 is the glyph's leftmost column.
                            if ((bits & (1 << col)) == 0) continue;
                            int cx = px + col * scale, cy = y + row * scale;
                            if (pass == 0)
                                r.FillRect(cx - outline, cy - outline,
                                    scale + 2 * outline, scale + 2 * outline, c);
                            else r.FillRect(cx, cy, scale, scale, c);
                        }
                    }
                    px += (gw + font.Spacing) * scale;
                }
            }
        }

        /// <summary>Put an unsigned number's glyph codes (no leading zeros beyond
        /// minDigits) at run[start..); returns one past the last glyph. The caller
        /// owns the run; digits are codes 0..9.</summary>
        public static int PutNumber(int[] run, int start, int value, int minDigits)
        {
            if (value < 0) value = 0;
            int n = 0, v = value;
            // The do-while makes zero still yield one digit.
            do { n++; v /= 10; } while (v > 0);
            if (n < minDigits) n = minDigits;
            // When the run is too short, the high-order digits are dropped, since digits fill from
            // the right.
            if (start + n > run.Length) n = run.Length - start;
            for (int i = n - 1; i >= 0; i--) { run[start + i] = value % 10; value /= 10; }
            return start + n;
        }

        /// <summary>Race clock m:ss.hh as glyph codes at run[0..): minutes :
        /// zero-padded seconds . hundredths, "-:--.--" for negative.</summary>
        public static int PutTime(int[] run, int ms)
        {
            const int dash = 13, colon = 10, dot = 11;
            if (ms < 0)
            {
                run[0] = dash; run[1] = colon; run[2] = dash; run[3] = dash;
                run[4] = dot; run[5] = dash; run[6] = dash;
                return 7;
            }
            // Minutes cap at 99 to keep that field at two digits, while seconds and hundredths
            // still come from the full ms. 83456 ms gives 1:23.45.
            int min = System.Math.Min(ms / 60000, 99);
            int sec = (ms / 1000) % 60;
            int cs = (ms / 10) % 100;
            int n = PutNumber(run, 0, min, 1);
            run[n++] = colon;
            n = PutNumber(run, n, sec, 2);
            run[n++] = dot;
            n = PutNumber(run, n, cs, 2);
            return n;
        }
    }
}
