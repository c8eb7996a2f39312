/*
 * Paints a 64 by 64 weapon texture atlas entirely in code. Build creates the texture over a
 * background colour, then calls one painter per region, each filling the fixed rectangle named by
 * the public U/V constants. The painters share only the texture and the palette, and their regions
 * don't overlap. Order therefore matters only inside each painter, where later writes overwrite
 * earlier ones. The sigil is drawn from a character grid whose letters are renamed to the
 * palette's legend letters.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Shooter98 weapon atlas builder — the flaw board, the sigil,
    /// the wood, the rust, the bolts, the brass, the ember.
    /// </summary>
    public static class FlawWeaponAtlas
    {
        /// <summary>
        /// Cell origins and sizes in pixels; the plate, rust and shell painters repeat their sizes
        /// as literals, so resizing one of those cells means changing both.
        /// </summary>
        public const int PlateU = 0, PlateV = 0, PlateW = 32, PlateH = 16;
        public const int SigilU = 0, SigilV = 16, SigilS = 16;
        public const int EmberAU = 16, EmberAV = 16;
        public const int EmberBU = 16, EmberBV = 32;
        public const int EmberCU = 0, EmberCV = 32;
        public const int EmberS = 16;
        public const int WoodU = 32, WoodV = 0, Wood2V = 8, WoodW = 32, WoodH = 8;
        public const int RustU = 32, RustV = 16;
        public const int ShellU = 32, ShellV = 24;

        /// <summary>
        /// A 16 by 16 grid for the sigil cell; only b, e, v, r and k are renamed by Recolour, and
        /// any other letter passes through unchanged.
        /// </summary>
        static readonly string[] SigilRows =
        {
            "eeeeeeeeeeeeeeee",
            "evbbrbbbbbbrbbve",
            "ebbbbrbbbbrbbbbe",
            "ebbbbrrrrrrbbbbe",
            "ebbbrbbbbbbrbbbe",
            "ebbrbbbkkbbbrbbe",
            "ebbrbbkrrkbbrbbe",
            "rrrrbbkrrkbbrrrr",
            "rrrrbbkrrkbbrrrr",
            "ebbrbbbkkbbbrbbe",
            "ebbrbbbbbbbbrbbe",
            "ebbbrbbbbbbrbbbe",
            "ebbbbrrrrrrbbbbe",
            "ebbbrbbbbbbrbbbe",
            "evbrbbbbbbbbrbve",
            "eeeeeeeeeeeeeeee",
        };

        public static Shooter98Texture Build(FlawPalette p)
        {
            // Pixels that no painter reaches keep this colour: the lower-left 32 by 16 strip and
            // the lower-right 32 by 32 block.
            var t = new Shooter98Texture(64,
                64, p.Ir(4));

            PaintPlate(t, p);
            PaintSigil(t, p);
            PaintWood(t, p, WoodU, WoodV, false);
            PaintWood(t, p, WoodU, Wood2V, true);
            PaintRust(t, p);
            PaintShell(t, p);
            PaintEmber(t, p, EmberAU, EmberAV, 0);   // cold
            PaintEmber(t, p, EmberBU, EmberBV, 1);   // warm
            PaintEmber(t, p, EmberCU, EmberCV, 2);   // hot
            // Called last, once every pixel has been written.
            t.RefreshKey();
            return t;
        }

        static void Rect(Shooter98Texture t, int x, int y, int w, int h, byte c)
        {
            t.FillRect(x, y, w, h, c);
        }

        /// <summary>The flaw board — brushed metal under rivets.</summary>
        static void PaintPlate(Shooter98Texture t, FlawPalette p)
        {
            // Base fill, then one-pixel edges on all four sides and a two-column seam at x 15 and
            // 16 drawn in differing shades.
            Rect(t, PlateU, PlateV, 32, 16, p.Ir(2));
            Rect(t, PlateU, PlateV, 32, 1, p.Ir(0));
            Rect(t, PlateU, PlateV, 1, 16, p.Ir(1));
            Rect(t, PlateU, PlateV + 15, 32, 1, p.Ir(5));
            Rect(t, PlateU + 31, PlateV, 1, 16, p.Ir(4));
            Rect(t, PlateU + 15, PlateV + 1, 1, 14, p.Ir(4));
            Rect(t, PlateU + 16, PlateV + 1, 1, 14, p.Ir(1));
            for (int y = 2; y < 14; y++)
            for (int x = 2; x < 30; x++)
            {
                // The seam columns are skipped so the speckle never crosses them. The level is 5
                // where (x*7 + y*5) % 11 is below 2, otherwise 0; for example x=5, y=2 gives 45 %
                // 11 = 1, so level 5.
                if (x == 15 || x == 16) continue;
                if (Shooter98Dither.On(x + 3, y + 1,
                    ((x * 7 + y * 5) % 11 < 2) ? 5 : 0))
                    t.Set(PlateU + x, PlateV + y, p.Ir(3));
            }
            int[][] rivets =
            {
                new[]{3,3}, new[]{12,3}, new[]{19,3}, new[]{28,3},
                new[]{3,12}, new[]{12,12}, new[]{19,12}, new[]{28,12},
            };
            // Each rivet is one pixel plus a second pixel one step down and right; none of them
            // lands on the seam columns.
            foreach (var r in rivets)
            {
                t.Set(PlateU + r[0], PlateV + r[1], p.Ir(0));
                t.Set(PlateU + r[0] + 1, PlateV + r[1] + 1, p.Ir(5));
            }
        }

        static void PaintSigil(Shooter98Texture t, FlawPalette p)
        {
            // Recolour works on a new array, so SigilRows stays unchanged for later builds.
            var sp = Shooter98Texture.FromRows(Recolour(SigilRows), p.Legend());
            t.Stamp(sp, SigilU, SigilV);
        }

        static string[] Recolour(string[] rows)
        {
            var o = new string[rows.Length];
            for (int r = 0; r < rows.Length; r++)
            {
                char[] chs = rows[r].ToCharArray();
                for (int c = 0; c < chs.Length; c++)
                {
                    // Each character is tested once against its original letter, so a renamed
                    // letter is never renamed again.
                    chs[c] = chs[c] == 'b' ? 'K'
                        : chs[c] == 'e' ? 'M'
                        : chs[c] == 'v' ? 'I'
                        : chs[c] == 'r' ? 'Y'
                        : chs[c] == 'k' ? 'O' : chs[c];
                }
                o[r] = new string(chs);
            }
            return o;
        }

        static void PaintWood(Shooter98Texture t, FlawPalette p,
                              int u, int v, bool dark)
        {
            // The dark board shifts every ramp index up by one, so the light board uses indices 1
            // to 5 and the dark board 2 to 6.
            int band = dark ? 3 : 2;
            Rect(t, u, v, WoodW, WoodH, p.Wd(band));
            Rect(t, u, v, WoodW, 1, p.Wd(band - 1));
            Rect(t, u, v + WoodH - 1, WoodW, 1, p.Wd(band + 2));
            for (int y = 1; y < WoodH - 1; y++)
            {
                // Each row shifts the grain by (y*11) % 17. Streaks fall where (x+off) % 23 is
                // under 6 on odd rows, and flecks where it equals 12 on rows 3 and 6. For y=3,
                // off=16, which gives a streak at x 7 to 12 and a fleck at x 19.
                int off = (y * 11) % 17;
                for (int x = 0; x < WoodW; x++)
                {
                    int cell = (x + off) % 23;
                    if (cell < 6 && (y & 1) == 1)
                        t.Set(u + x, v + y, p.Wd(band + 1));
                    else if (cell == 12 && (y % 3) == 0)
                        t.Set(u + x, v + y, p.Wd(band - 1));
                }
            }
            // The knot is written after the grain, so it overwrites any streak at these four
            // pixels.
            t.Set(u + 21, v + 3, p.Wd(band + 3));
            t.Set(u + 22, v + 3, p.Wd(band + 3));
            t.Set(u + 21, v + 4, p.Wd(band + 2));
            t.Set(u + 22, v + 4, p.Wd(band + 2));
        }

        static void PaintRust(Shooter98Texture t, FlawPalette p)
        {
            Rect(t, RustU, RustV, 32, 8, p.Wd(3));
            Rect(t, RustU, RustV, 32, 1, p.Wd(1));
            Rect(t, RustU, RustV + 7, 32, 1, p.Wd(6));
            // Flecks sit at columns 2, 8, 14, 20 and 26, each a pair on rows 3 and 4 that steps
            // one column right.
            for (int k = 2; k < 32; k += 6)
            {
                t.Set(RustU + k, RustV + 3, p.Wd(0));
                t.Set(RustU + k + 1, RustV + 4, p.Wd(6));
            }
            // These literals equal RustU+20 and RustV, so moving either constant leaves this
            // column behind. Because it is drawn after the flecks, it and the pixel below cover
            // the fleck pair at columns 20 and 21.
            for (int y = 1; y < 7; y++)
                t.Set(20 + 32, 16 + y, p.Bl(3));
            t.Set(21 + 32, 16 + 4, p.Bl(4));
        }

        static void PaintShell(Shooter98Texture t, FlawPalette p)
        {
            Rect(t, ShellU, ShellV, 32, 8, p.Bl(1));
            Rect(t, ShellU, ShellV, 32, 1, p.Bl(0));
            Rect(t, ShellU, ShellV + 7, 32, 1, p.Bl(4));
            // The middle band fills rows 3 and 4, and the 2 by 2 blocks every 8 pixels sit on rows
            // 5 and 6, just above the bottom edge.
            Rect(t, ShellU, ShellV + 3, 32, 2, p.Bn(2));
            for (int k = 0; k < 32; k += 8)
                Rect(t, ShellU + k, ShellV + 5, 2, 2, p.Bl(5));
        }

        static void PaintEmber(Shooter98Texture t, FlawPalette p, int u, int v, int heat)
        {
            // Each heat level moves the trio of colours one step along; at heat 2, b and c are
            // both FlameCore.
            byte a = heat == 0 ? p.Ember : heat == 1 ? p.Flame : p.Torch;
            byte b = heat == 0 ? p.Flame : heat == 1 ? p.Torch : p.FlameCore;
            byte c = heat == 0 ? p.Torch : heat == 1 ? p.FlameCore : p.FlameCore;

            for (int y = 0; y < EmberS; y++)
            for (int x = 0; x < EmberS; x++)
            {
                // n runs over 0 to 6: values 0 to 2 give a, 3 to 5 give b, and 6 gives c. For
                // example x=1, y=0, heat 0 gives n=5, which selects b. Where the dither is on, n=3
                // falls back to a.
                int n = (x * 5 + y * 3 + heat * 2) % 7;
                byte col = n < 3 ? a : (n < 6 ? b : c);
                if (Shooter98Dither.On(x + heat, y, 8) && n == 3) col = a;
                t.Set(u + x, v + y, col);
            }
            // Grid lines go at 0, 5, 10 and 15, and the frame drawn next overwrites the outer
            // ones. That leaves nine 4 by 4 cells split by the lines at 5 and 10.
            for (int k = 0; k < EmberS; k += 5)
            {
                Rect(t, u + k, v, 1, EmberS, p.Ir(7));
                Rect(t, u, v + k, EmberS, 1, p.Ir(7));
            }
            Rect(t, u, v, EmberS, 1, p.Ir(6));
            Rect(t, u, v + EmberS - 1, EmberS, 1, p.Ir(6));
            Rect(t, u, v, 1, EmberS, p.Ir(6));
            Rect(t, u + EmberS - 1, v, 1, EmberS, p.Ir(6));
        }
    }
}
