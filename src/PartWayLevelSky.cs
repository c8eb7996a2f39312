namespace InternetCafeIdle
{
    // The open-to-sky bay. Palette-indexed silhouettes over one flat fill: far ridges and far
    // ruins, hills and a peak, and a nearer run of ruins, with a dithered band at the seam
    // where the wall meets the sky.
    public static class PartWayLevelSky
    {
        /// <summary>
        /// At 512 of 1536 texels per turn, the texture spans 120 degrees.
        /// </summary>
        public const int Width = 512;
        public const int Height = 128;
        public const int SkyTop = 0;
        public const int TexelsPer360 = Width * 3;    // sky sweeps 3 screens around

        /// <summary>
        /// Rotate moves every row right by this much. The same value is also the first row of the
        /// dark strip.
        /// </summary>
        private const int Shift = 120;
        // Far ridge, drawn flat: edge line plus a dithered lower band.
        private static readonly int[] FarRidge = new int[]
        {
            //x0  y0   x1  y1
             0, 101,  18, 97,
            31, 99,  47, 93,
            66, 95,  80, 90,
            97, 92, 118, 88,
           140, 91, 171, 87,
           196, 92, 214, 90,
           240, 95, 262, 93,
           288, 99, 300,104,
        };
        /// <summary>
        /// Ridge reads this as one line of x,y points, stepping two values at a time, so each row's
        /// end point also joins the next row's start. A span whose x does not rise draws nothing.
        /// </summary>
        private static readonly int[] HillPoints = new int[]
        {
            //x0  y0   x1  y1
             0,111,  9,108,
            15,109, 24,103,
            29,104, 37, 97,
            44, 98, 52, 90,
            57, 91, 63, 84,
            71, 82, 76, 85,
            84, 79, 93, 78,
            99, 81,104, 77,
           112, 72,117, 74,
           121, 70,127, 64,
           133, 61,138, 57,
           151, 56,154, 60,
           158, 61,164, 67,
           170, 66,177, 74,
           186, 77,193, 83,
           199, 82,207, 89,
           216, 92,226, 97,
           238,101,249,106,
           258,110,264,112,
        };
        /// <summary>
        /// Overlaps the hills from x 238 to 264 and is drawn after them, so the peak covers them
        /// there.
        /// </summary>
        private static readonly int[] PeakPoints = new int[]
        {
            238,112, 247,101, 255, 97, 259, 90,
            265, 84, 268, 86, 271, 95, 277,101,
            283,102, 292,108, 302,112,
        };

        /// <summary>
        /// A point with the same x as the one before makes a vertical step. That span draws no
        /// column, and the next span starts at the new height.
        /// </summary>
        private static readonly int[] FarRuins = new int[]
        {
            //x   y    stepped outline of a far block
            300,104, 300, 96, 312, 96, 312, 90, 326, 90,
            330, 94, 344, 94, 344, 86, 351, 86, 351, 92,
            364, 92, 368, 88, 377, 88, 377, 95, 388, 95,
            388, 84, 397, 84, 400, 88, 410, 88, 410, 93,
            425, 93, 425, 85, 433, 85, 433, 90, 446, 90,
            450, 95, 459, 95, 459, 86, 470, 86, 470, 92,
            483, 92, 483, 88, 495, 88, 498, 95, 512, 98,
        };
        /// <summary>
        /// Rows 112 and 113 are covered by the ground band afterwards. Base row 114 only moves the
        /// halfway row where Flat's lower dither starts.
        /// </summary>
        private static readonly int[] NearRuins = new int[]
        {
            //x   y    the nearer run, taller towers and a broken edge
            296,112, 296, 98, 301, 98, 303, 95, 309, 95,
            309, 88, 318, 88, 318, 92, 322, 92, 322, 76,
            327, 76, 329, 79, 333, 79, 333, 70, 336, 68,
            341, 72, 341, 84, 348, 84, 352, 80, 356, 80,
            356, 63, 360, 63, 360, 60, 366, 60, 368, 66,
            371, 66, 371, 86, 380, 86, 380, 80, 384, 77,
            392, 77, 392, 90, 398, 90, 401, 94, 404, 94,
            404, 72, 409, 72, 409, 69, 414, 69, 417, 75,
            419, 75, 419, 96, 428, 96, 428, 82, 436, 82,
            439, 86, 441, 86, 441, 64, 446, 64, 449, 58,
            452, 61, 455, 61, 455, 90, 462, 90, 466, 94,
            472, 94, 472, 78, 478, 78, 481, 82, 486, 82,
            486, 98, 493, 98, 493, 92, 499, 92, 503,100,
            511,104, 512,106,
        };

        // punched through the near set: broken windows at different levels
        private static readonly int[] Holes = new int[]
        {
            324,80, 2,3,  358,68, 2,4,  406,78, 2,3,
            443,74, 2,4,  474,84, 2,3,  386,81, 3,2,
        };
        // two masts, heights staggered so they never line up
        private static readonly int[][] Masts = new int[][]
        {
            new int[] { 363,60, 0,-1, 0,-1, 0,-1, 0,-1, 1,-1, 0,-1, 0,-1 },
            new int[] { 450,58, -1,-1, 0,-1, -1,-1, 0,-1, -1,-1 },
        };

        public static Shooter98Texture Build(PartWayPalette p)
        {
            var t = new Shooter98Texture(Width, Height, p.SkyOrange);
            byte fill = p.Br(2), far = p.Br(3), mid = p.Br(4), near = p.Br(5), rim = p.Br(6);
            // rows 88..111: a dither that thickens downward, so there is no clean line where
            // the silhouettes meet the sky
            for (int y = 88; y < 112; y++)
            {
                // The dither level climbs from 0 at row 88 to 10 at row 111, since (111 - 88) * 11
                // / 24 = 10.
                int depth = (y - 88) * 11 / 24;
                for (int x = 0; x < Width; x++)
                    if (Shooter98Dither.On(x, y, depth)) t.Set(x, y, p.O(1));
            }
            // Back to front. Each later set overwrites the texels it shares with earlier ones.
            Flat(t, FarRidge, 112, p.Br(1), p.Br(2), p.O(3), 6);
            Flat(t, FarRuins, 112, p.Br(1), p.Br(2), p.O(3), 6);
            Ridge(t, HillPoints, 112, far, mid, near, fill);
            Ridge(t, PeakPoints, 112, mid, near, near, far);
            // the near ruins, on top of the hills so they read as the closer thing
            Flat(t, NearRuins, 114, mid, near, rim, 7);
            // Holes holds x, y, width and height for each window, and a trailing group of fewer
            // than four values is skipped. They are cut before the masts and ground, so those are
            // never holed.
            for (int h = 0; h + 3 < Holes.Length; h += 4)
                t.FillRect(Holes[h], Holes[h + 1], Holes[h + 2], Holes[h + 3], p.SkyOrange);
            foreach (var m in Masts)
            {
                int x = m[0], y = m[1];
                // The start texel is never set, only the point after each step. The first mast
                // climbs to 364,52.
                for (int i = 2; i + 1 < m.Length; i += 2)
                {
                    x += m[i]; y += m[i + 1];
                    t.Set(x, y, near);
                }
            }
            // ground band, then the darker strip below it
            t.FillRect(0, 112, Width, 8, near);
            // Ground fills rows 112..119 and the strip rows 120..127. The dither then mixes rows
            // 118 and 119 so the two meet without a hard line.
            t.FillRect(0, Shift, Width, 8, rim);
            t.FillDither(0, 118, Width, 2, near, rim, 8);
            t.RefreshKey();
            // built in screen order, drawn in world order: the yaw has to land here, once
            return Rotate(t, Shift);
        }

        // shifts every row right by the given texel count, wrapping around
        private static Shooter98Texture Rotate(Shooter98Texture src, int shift)
        {
            // Each row maps one-to-one onto itself, so every texel is rewritten and none of the
            // 255 fill survives. A negative shift would make the modulo negative. With shift 120,
            // x 400 lands at (400 + 120) % 512 = 8.
            var t = new Shooter98Texture(src.Width, src.Height, 255);
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                    t.Texels[y * src.Width + (x + shift) % src.Width]
                        = src.Texels[y * src.Width + x];
            t.RefreshKey();
            return t;
        }

        // one filled silhouette, with a lit sky-ward edge on rising slopes
        static void Ridge(Shooter98Texture sky, int[] pts, int baseRow,
                          byte body, byte shade, byte deep, byte rim)
        {
            // An equal or falling x in a span skips its columns, so the division below never
            // divides by zero.
            for (int p = 0; p + 3 < pts.Length; p += 2)
            {
                int x0 = pts[p], y0 = pts[p + 1], x1 = pts[p + 2], y1 = pts[p + 3];
                for (int x = x0; x < x1; x++)
                {
                    // x1 itself is left to the next span, so a shared point is not drawn twice.
                    int top = y0 + (y1 - y0) * (x - x0) / (x1 - x0);
                    bool facing = y1 < y0;  // stepping up to the right: the lit slope
                    for (int y = top; y < baseRow; y++)
                    {
                        int depth = y - top;
                        byte c = body;
                        // Lit slopes get a rim row, two dithered rows, plain body down to depth
                        // 14, then dithered shade. Unlit slopes get shade over body for 10 rows,
                        // then deep over shade.
                        if (depth == 0 && facing)
                            c = rim;
                        else if (depth < 3 && facing)
                            c = Shooter98Dither.On(x, y, 8) ? rim : body;
                        else if (!facing)
                            c = depth < 10 ? (Shooter98Dither.On(x, y, 6) ? shade : body)
                                          : (Shooter98Dither.On(x, y, 10) ? deep : shade);
                        else if (depth > 14)
                            c = Shooter98Dither.On(x, y, 7) ? shade : body;
                        sky.Set(x, y, c);
                    }
                }
            }
        }

        // edge line plus a dithered band beneath, so each set carries its own lower mass
        static void Flat(Shooter98Texture sky, int[] pts, int baseRow,
                         byte rim, byte body, byte lower, int level16)
        {
            for (int p = 0; p + 3 < pts.Length; p += 2)
            {
                int x0 = pts[p], y0 = pts[p + 1], x1 = pts[p + 2], y1 = pts[p + 3];
                // Clamped to the texture width, since the ruin outlines run to x 512.
                for (int x = x0; x < x1 && x < Width; x++)
                {
                    int top = y0 + (y1 - y0) * (x - x0) / (x1 - x0);
                    // From this halfway row down, lower is dithered over body. A top of 90 with
                    // base 112 gives row 101.
                    int deep = (top + baseRow) / 2;
                    for (int y = top; y < baseRow; y++)
                    {
                        byte c = y == top ? rim
                               : y >= deep && Shooter98Dither.On(x, y, level16) ? lower : body;
                        sky.Set(x, y, c);
                    }
                }
            }
        }
    }
}
