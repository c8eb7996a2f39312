/*
 * Builds a fixed set of 64x64 palette-index textures once, in the constructor, and stores them in
 * All at the slots named by the integer constants; Names lists labels in the same order. Each
 * builder starts from a filled texture or from a fresh result of another builder, then layers
 * rectangles, bevels, row layouts compiled through the palette legend, wrapped polylines and
 * dither-gated ramp shifts. The shading helpers never choose new colours: ShiftTexel moves an
 * index within its block of eight and leaves indices 48 and up, including the 255 used as the
 * empty value, unchanged. Line, StampWrap and the rock cell search wrap coordinates with & 63 so
 * that features carry across the tile edges. The constructor stores the palette and legend before
 * any builder runs, because the builders read both.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The 64x64 wall, floor and door textures. Every texel is a palette index on
    /// one of the palette's ramps, and shading moves an index along its own ramp.
    /// </summary>
    public sealed class HellTextures
    {
        /// <summary>
        /// Slot numbers in All and Names. They run from 0 with no gaps up to Count - 1, and the
        /// constructor fills each slot exactly once.
        /// </summary>
        public const int Concrete = 0, GreenSteel = 1, Rust = 2, KeyDoor = 3, Shutter = 4,
            FloorPlate = 5, Rock = 6, EmberFloor = 7, CeilingPanel = 8, PumpWall = 9,
            LiftPad = 10, Cage = 11, RockDoor = 12, RockEmber = 13, DrillColumn = 14,
            Hazard = 15, Grating = 16, SlabFloor = 17, RockFloor = 18;

        public const int RedWarn = 19, FleshRock = 20;

        public const int MaskWall = 21, DrillHead = 22, RedPipes = 23;

        public const int RedValve = 24, PlugPanel = 25, GlowGrate = 26;
        /// <summary>
        /// Sizes All and is the loop bound in TotalColours, so it must stay one past the highest
        /// slot constant and equal to the number of entries in Names.
        /// </summary>
        public const int Count = 27;

        private readonly HellPalette pal;
        /// <summary>
        /// The legend is fetched once from the palette and reused by Tex, which compiles every
        /// character row layout in this class.
        /// </summary>
        private readonly Shooter98PixelLegend legend;
        /// <summary>
        /// Filled by the constructor; every builder returns a new texture, so entries share no
        /// texel storage with each other even when one builder starts from another.
        /// </summary>
        public readonly Shooter98Texture[] All = new Shooter98Texture[Count];

        /// <summary>
        /// pal and legend are assigned first because every builder reads them; the builders then
        /// run in slot order. Rock and RockFloor come from the same BuildRock with different seed
        /// sets and flags.
        /// </summary>
        public HellTextures(HellPalette palette)
        {
            pal = palette;
            legend = palette.Legend();
            All[Concrete] = BuildConcrete();
            All[GreenSteel] = BuildGreenSteel();
            All[Rust] = BuildRust();
            All[KeyDoor] = BuildKeyDoor();
            All[Shutter] = BuildShutter();
            All[FloorPlate] = BuildFloorPlate();
            All[Rock] = BuildRock(RockSeedsA, 1, false);
            All[EmberFloor] = BuildEmberFloor();
            All[CeilingPanel] = BuildCeilingPanel();
            All[PumpWall] = BuildPumpWall();
            All[LiftPad] = BuildLiftPad();
            All[Cage] = BuildCage();
            All[RockDoor] = BuildRockDoor();
            All[RockEmber] = BuildRockEmber();
            All[DrillColumn] = BuildDrillColumn();
            All[Hazard] = BuildHazard();
            All[Grating] = BuildGrating();
            All[SlabFloor] = BuildSlabFloor();
            All[RockFloor] = BuildRock(RockSeedsB, 1, true);
            All[RedWarn] = BuildRedWarn();
            All[FleshRock] = BuildFleshRock();
            All[MaskWall] = BuildMaskWall();
            All[DrillHead] = BuildDrillHead();
            All[RedPipes] = BuildRedPipes();
            All[RedValve] = BuildRedValve();
            All[PlugPanel] = BuildPlugPanel();
            All[GlowGrate] = BuildGlowGrate();
        }

        /// <summary>
        /// Turns character rows into a texture through the shared legend; Stamp, FloorPlate and
        /// MaskVariant all go through here.
        /// </summary>
        private Shooter98Texture Tex(string[] rows)
        {
            return Shooter98Texture.FromRows(rows, legend);
        }

        // ---- paint helpers ----------------------------------------------------

        private static Shooter98Texture New(byte fill)
        {
            // All textures are 64x64, and the & 63 wrapping in Line, StampWrap, BuildRock and
            // BuildMaskWall depends on that size. A fill of 255 gives an empty layer for later
            // stamping.
            return new Shooter98Texture(64, 64, fill);
        }

        private static void HLine(Shooter98Texture t, int x, int y, int w, byte c)
        {
            t.FillRect(x, y, w, 1, c);
        }

        private static void VLine(Shooter98Texture t, int x, int y, int h, byte c)
        {
            t.FillRect(x, y, 1, h, c);
        }

        /// <summary>
        /// Lit goes on the top and left edges and shadow on the bottom and right. The shadow lines
        /// are drawn second, so the bottom-left and top-right corner texels end up in the shadow
        /// colour.
        /// </summary>
        private static void Bevel(Shooter98Texture t, int x, int y, int w, int h, byte lit, byte shadow)
        {
            HLine(t, x, y, w, lit);
            VLine(t, x, y, h, lit);
            HLine(t, x, y + h - 1, w, shadow);
            VLine(t, x + w - 1, y, h, shadow);
        }

        // Moves the dithered texels of a rectangle along their own ramp.
        private static void Darken(Shooter98Texture t, int x0, int y0, int w, int h, int level16, int steps)
        {
            // Only texels that Shooter98Dither.On selects at level16 for their absolute texture
            // position are shifted, so the pattern lines up across separate Darken calls. The
            // levels used in this class run from 3 to 16.
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    if (Shooter98Dither.On(x, y, level16))
                        ShiftTexel(t, x, y, steps);
        }

        /// <summary>
        /// Out-of-range coordinates are ignored, so callers such as Blotch and Speckle can pass
        /// areas that run past the edge.
        /// </summary>
        private static void ShiftTexel(Shooter98Texture t, int x, int y, int steps)
        {
            if (x < 0 || y < 0 || x >= t.Width || y >= t.Height) return;
            int c = t.Get(x, y);
            // Indices 48 and above are not on a ramp and stay as they are; this keeps 255 texels
            // empty when a layer with holes is darkened.
            if (c >= 48) return;
            // Clearing the low three bits gives the start of the block of eight, and the rank
            // inside it is clamped to 0..7. Example: index 21 gives ramp 16 and rank 5; with steps
            // 3 the rank would be 8, clamps to 7, and the texel becomes 23.
            int ramp = c & ~7;
            int rank = Math.Max(0, Math.Min(7, (c - ramp) + steps));
            t.Set(x, y, (byte)(ramp + rank));
        }

        /// <summary>
        /// The tile is read with &amp; 15 on both axes, so it must be 16 rows of at least 16
        /// characters. The offsets shift the pattern, so textures that share a tile do not place
        /// their marks in the same spots.
        /// </summary>
        private static void Speckle(Shooter98Texture t, int x0, int y0, int w, int h, string[] tile, int offX, int offY)
        {
            for (int y = y0; y < y0 + h; y++)
            {
                // Adding offY before masking lets a sub-rectangle start anywhere in the tile.
                // Example: y = 40 with offY = 3 reads tile row 43 & 15 = 11.
                string row = tile[(y + offY) & 15];
                for (int x = x0; x < x0 + w; x++)
                {
                    char mark = row[(x + offX) & 15];
                    int steps;
                    // Marks map to ramp steps, a negative value moving toward rank 0. Any other
                    // character, including '.', leaves the texel alone.
                    switch (mark)
                    {
                        case '+': steps = -1; break;
                        case '-': steps = 1; break;
                        case '=': steps = 2; break;
                        case '#': steps = 3; break;
                        default: continue;
                    }
                    if (steps != 0) ShiftTexel(t, x, y, steps);
                }
            }
        }

        /// <summary>
        /// Only 'x' cells are candidates, and the dither test uses the absolute texture position,
        /// so the same mask gives a different scatter at each placement. Cells past the edge are
        /// dropped by ShiftTexel.
        /// </summary>
        private void Blotch(Shooter98Texture t, string[] mask, int x0, int y0, int steps, int level16)
        {
            for (int y = 0; y < mask.Length; y++)
                for (int x = 0; x < mask[y].Length; x++)
                    if (mask[y][x] == 'x' && Shooter98Dither.On(x0 + x, y0 + y, level16))
                        ShiftTexel(t, x0 + x, y0 + y, steps);
        }

        /// <summary>
        /// Compiles the rows afresh on each call and places the result at x, y through
        /// Shooter98Texture.Stamp.
        /// </summary>
        private void Stamp(Shooter98Texture t, string[] rows, int x, int y)
        {
            t.Stamp(Tex(rows), x, y);
        }

        /// <summary>
        /// Bresenham line that includes both endpoints. Every plotted point is wrapped with &amp;
        /// 63, so endpoints outside 0..63 continue on the opposite side: x = -2 plots at 62 and x =
        /// 66 at 2.
        /// </summary>
        private static void Line(Shooter98Texture t, int x0, int y0, int x1, int y1, byte c)
        {
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx - dy;
            for (;;)
            {
                // The & 63 mask relies on a 64x64 target.
                t.Set(x0 & 63, y0 & 63, c);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x0 += sx; }
                if (e2 < dx) { err += dx; y0 += sy; }
            }
        }

        // A polyline, wrapped on the tile; thick* thickens it.
        private static void Poly(Shooter98Texture t, int[] pts, byte c, int thickX, int thickY)
        {
            // pts holds x, y pairs, and each pass joins point k to point k + 1; fewer than two
            // points draws nothing. Thickness is made by redrawing the whole polyline shifted by
            // 0..thickX-1 to the right and 0..thickY-1 downward, so it grows only right and down.
            // Example: thickY 7 covers the path row and the six rows below it.
            for (int seg = 0; seg + 3 < pts.Length; seg += 2)
                for (int dy = 0; dy < thickY; dy++)
                    for (int dx = 0; dx < thickX; dx++)
                        Line(t, pts[seg] + dx, pts[seg + 1] + dy, pts[seg + 2] + dx, pts[seg + 3] + dy, c);
        }

        // ---- the textures -----------------------------------------------------

        private Shooter98Texture BuildConcrete()
        {
            // The speckle goes down before the panel seams, so the seams and bolts stay unbroken.
            var t = New(pal.C(2));
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 0, 0);
            // Two by two panels of 32x32: a dark outer seam, a one-texel lit inner line, then the
            // bottom and right shadow lines starting two texels in.
            for (int jy = 0; jy < 64; jy += 32)
                for (int jx = 0; jx < 64; jx += 32)
                {
                    HLine(t, jx, jy, 32, pal.C(5));
                    VLine(t, jx, jy, 32, pal.C(5));
                    HLine(t, jx + 1, jy + 1, 31, pal.C(1));
                    VLine(t, jx + 1, jy + 1, 31, pal.C(1));
                    HLine(t, jx + 2, jy + 31, 30, pal.C(4));
                    VLine(t, jx + 31, jy + 2, 30, pal.C(4));
                    // Bolt offsets inside each panel; both axes use this array, which puts four
                    // 2x2 bolts near the corners, each with one texel set to pal.C(0).
                    int[] kx = { 5, 26 };
                    for (int iy = 0; iy < 2; iy++)
                        for (int ix = 0; ix < 2; ix++)
                        {
                            int px = jx + kx[ix], py = jy + kx[iy];
                            t.FillRect(px, py, 2, 2, pal.C(5));
                            t.Set(px, py, pal.C(0));
                        }
                }
            // A band over rows 40..47 painted from the pal.G ramp with its own top and bottom
            // lines, plus a stripe at rows 51..52. It replaces the speckle there, so the band is
            // speckled again with a shifted offset.
            t.FillRect(0, 40, 64, 8, pal.G(2));
            HLine(t, 0, 40, 64, pal.G(1));
            HLine(t, 0, 47, 64, pal.G(4));
            t.FillRect(0, 51, 64, 2, pal.G(3));
            VLine(t, 0, 40, 13, pal.C(5));
            VLine(t, 32, 40, 13, pal.C(5));
            Speckle(t, 0, 40, 64, 13, SpeckSparse, 5, 3);
            Stamp(t, Stencil9, 40, 12);
            Stamp(t, CrackA, 10, 12);
            Blotch(t, BlotchMask, 36, 53, 1, 8);
            // Three stacked dither levels, 4, 8 and 12, over rows 54..63 raise more texels toward
            // the bottom edge, a stepped grime gradient.
            Darken(t, 0, 54, 64, 3, 4, 1);
            Darken(t, 0, 57, 64, 3, 8, 1);
            Darken(t, 0, 60, 64, 4, 12, 1);
            // The second, shorter line overwrites the top four texels of the first one.
            VLine(t, 6, 8, 9, pal.U(4));
            VLine(t, 6, 8, 4, pal.U(3));
            VLine(t, 58, 40, 5, pal.U(5));
            return t;
        }

        private Shooter98Texture BuildGreenSteel()
        {
            var t = New(pal.G(2));
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 7, 2);
            // Same 32x32 panel seams as BuildConcrete, here from the pal.G ramp, with an inset
            // bevelled 20x20 plate and a Rivet at each corner of every panel.
            for (int y = 0; y < 64; y += 32)
                for (int x = 0; x < 64; x += 32)
                {
                    HLine(t, x, y, 32, pal.G(5));
                    VLine(t, x, y, 32, pal.G(5));
                    HLine(t, x + 1, y + 1, 31, pal.G(1));
                    VLine(t, x + 1, y + 1, 31, pal.G(1));
                    HLine(t, x + 2, y + 31, 30, pal.G(4));
                    VLine(t, x + 31, y + 2, 30, pal.G(4));
                    t.FillRect(x + 6, y + 6, 20, 20, pal.G(3));
                    Bevel(t, x + 6, y + 6, 20, 20, pal.G(4), pal.G(1));
                    Stamp(t, Rivet, x + 3, y + 3);
                    Stamp(t, Rivet, x + 27, y + 3);
                    Stamp(t, Rivet, x + 3, y + 27);
                    Stamp(t, Rivet, x + 27, y + 27);
                }
            Stamp(t, new[]
            {
                "..a..",
                ".aaa.",
                "aaaaa",
                "..a..",
                "..a.."
            }, 44, 12);
            // The same Scorch mask is placed twice with different step counts and dither levels,
            // so the two marks differ in strength.
            Blotch(t, Scorch, 8, 40, 1, 10);
            Blotch(t, Scorch, 42, 56, 2, 6);
            Darken(t, 0, 58, 64, 6, 6, 1);
            return t;
        }

        private Shooter98Texture BuildRust()
        {
            var t = New(pal.C(3));
            // Eight-column colour cycles used as x & 7, so vertical streaks repeat every 8 texels
            // and meet seamlessly at the tile edge.
            byte[] bone = { pal.C(1), pal.C(2), pal.C(2), pal.C(3), pal.C(3), pal.C(4), pal.C(5), pal.C(3) };
            byte[] oxide = { pal.U(1), pal.U(1), pal.U(2), pal.U(2), pal.U(3), pal.U(3), pal.U(4), pal.U(2) };
            for (int x = 0; x < 64; x++)
                VLine(t, x, 0, 64, bone[x & 7]);
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 0, 4);
            for (int y = 0; y < 64; y++)
            {
                // The oxide cover grows downward in 4-row steps: rows below 38 get level 0, rows
                // 38..41 level 4, and so on up to level 16 from row 50. Example: y = 44 falls in
                // the y >= 42 branch and gets level 8.
                int level = y >= 50 ? 16 : y >= 46 ? 12 : y >= 42 ? 8 : y >= 38 ? 4 : 0;
                for (int x = 0; x < 64; x++)
                    if (Shooter98Dither.On(x, y, level))
                        t.Set(x, y, oxide[x & 7]);
            }
            // Patches use the same column-indexed oxide colours as the gradient, so they match the
            // streaks beneath them.
            PaintRust(t, RustPatch, 6, 8, oxide);
            PaintRust(t, RustPatch, 40, 14, oxide);
            PaintRust(t, RustPatch, 22, 28, oxide);
            PaintRust(t, RustPatch, 50, 30, oxide);
            Speckle(t, 0, 36, 64, 28, SpeckGrain, 2, 2);
            // Bolted bands every 32 rows overwrite the oxide at rows 0..5 and 32..37, with 2x2
            // bolts at x = 3, 11, ... 59.
            for (int band = 0; band < 64; band += 32)
            {
                HLine(t, 0, band, 64, pal.C(6));
                HLine(t, 0, band + 1, 64, pal.C(4));
                HLine(t, 0, band + 2, 64, pal.C(0));
                for (int x = 3; x < 64; x += 8)
                {
                    t.FillRect(x, band + 4, 2, 2, pal.C(0));
                    t.Set(x + 1, band + 5, pal.C(6));
                }
            }
            // Paired arrays: each drip starts at row 38 in column run[i] with length length[i],
            // plus a half-length line in the next column.
            int[] run = { 4, 12, 28, 44, 52 };
            int[] length = { 9, 5, 11, 7, 13 };
            for (int i = 0; i < run.Length; i++)
            {
                VLine(t, run[i], 38, length[i], pal.U(5));
                VLine(t, run[i] + 1, 38, length[i] / 2, pal.U(4));
            }
            Darken(t, 0, 58, 64, 6, 5, 1);
            return t;
        }

        /// <summary>
        /// Scans the mask plus a one-texel border around it. Each 'x' cell is painted, and a cell
        /// that is not 'x' but has an 'x' among its eight neighbours is painted only where the
        /// dither at level 8 allows, which roughens the outline. The colour is chosen by the
        /// absolute column so it follows the streak cycle.
        /// </summary>
        private static void PaintRust(Shooter98Texture t, string[] mask, int x0, int y0, byte[] oxide)
        {
            // The border loop on x uses the width of row 0, so mask rows are expected to have
            // equal length.
            for (int y = -1; y <= mask.Length; y++)
                for (int x = -1; x <= mask[0].Length; x++)
                {
                    bool lit = y >= 0 && y < mask.Length && x >= 0 && x < mask[y].Length && mask[y][x] == 'x';
                    if (!lit)
                    {
                        bool near = false;
                        // The !near conditions stop both loops as soon as one neighbouring 'x' is
                        // found.
                        for (int dy = -1; dy <= 1 && !near; dy++)
                            for (int dx = -1; dx <= 1 && !near; dx++)
                            {
                                int yy = y + dy, xx = x + dx;
                                near = yy >= 0 && yy < mask.Length && xx >= 0 && xx < mask[yy].Length && mask[yy][xx] == 'x';
                            }
                        if (!near || !Shooter98Dither.On(x0 + x, y0 + y, 8)) continue;
                    }
                    t.Set(x0 + x, y0 + y, oxide[(x0 + x) & 7]);
                }
        }

        private Shooter98Texture BuildKeyDoor()
        {
            var t = New(pal.C(4));
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 3, 9);
            // Top rail rows 0..5 and bottom kick plate rows 50..63, each bevelled, with two rows
            // of 2x2 bolts every 12 columns on the kick plate.
            t.FillRect(0, 0, 64, 6, pal.C(3));
            Bevel(t, 0, 0, 64, 6, pal.C(1), pal.C(6));
            t.FillRect(0, 50, 64, 14, pal.C(3));
            Bevel(t, 0, 50, 64, 14, pal.C(1), pal.C(6));
            for (int x = 4; x < 64; x += 12)
            {
                t.FillRect(x, 54, 2, 2, pal.C(6));
                t.FillRect(x, 58, 2, 2, pal.C(6));
            }
            // Two 25x38 leaves at x = 4 and x = 35, with a 6-wide dark gap at x = 29..34 between
            // them; the four ribs on each leaf sit 8 rows apart starting at row 14.
            t.FillRect(4, 9, 25, 38, pal.R(3));
            t.FillRect(35, 9, 25, 38, pal.R(3));
            Bevel(t, 4, 9, 25, 38, pal.R(1), pal.R(6));
            Bevel(t, 35, 9, 25, 38, pal.R(1), pal.R(6));
            t.FillRect(29, 9, 6, 38, pal.C(7));
            Speckle(t, 4, 9, 56, 38, SpeckGrain, 4, 2);
            for (int i = 0; i < 4; i++)
            {
                int y = 14 + i * 8;
                HLine(t, 7, y, 19, pal.R(5));
                HLine(t, 7, y + 1, 19, pal.R(1));
                HLine(t, 38, y, 19, pal.R(5));
                HLine(t, 38, y + 1, 19, pal.R(1));
            }
            // The centre housing is drawn after the leaves and gap, so it covers the inner edges
            // of both leaves.
            t.FillRect(23, 20, 18, 22, pal.C(5));
            Bevel(t, 23, 20, 18, 22, pal.C(2), pal.C(7));
            t.FillRect(27, 24, 10, 3, pal.C(7));
            // The card slot.
            t.FillRect(30, 25, 4, 1, pal.WarningRed);
            Stamp(t, CardIcon, 26, 31);
            t.FillRect(29, 36, 6, 2, pal.C(7));
            Darken(t, 0, 46, 64, 3, 8, 1);
            return t;
        }

        private Shooter98Texture BuildShutter()
        {
            var t = New(pal.C(3));
            // An 8-row shade cycle per slat, indexed by y & 7, over rows 0..55; the bottom 8 rows
            // are replaced later by the stripe strip.
            byte[] slat = { pal.C(1), pal.C(2), pal.C(2), pal.C(3), pal.C(3), pal.C(4), pal.C(5), pal.C(6) };
            for (int y = 0; y < 56; y++)
                HLine(t, 0, y, 64, slat[y & 7]);
            Speckle(t, 0, 0, 64, 56, SpeckSparse, 2, 1);
            t.FillRect(0, 0, 4, 64, pal.C(5));
            t.FillRect(60, 0, 4, 64, pal.C(5));
            VLine(t, 3, 0, 64, pal.C(2));
            VLine(t, 60, 0, 64, pal.C(7));
            for (int y = 4; y < 56; y += 16)
            {
                t.FillRect(1, y, 2, 2, pal.C(0));
                t.FillRect(61, y, 2, 2, pal.C(0));
            }
            t.FillRect(26, 28, 12, 10, pal.U(3));
            Bevel(t, 26, 28, 12, 10, pal.U(1), pal.U(6));
            t.FillRect(30, 31, 4, 4, pal.U(7));
            t.Set(31, 32, pal.U(5));
            // (x + y >> 2) parses as (x + y) >> 2 because + binds tighter than >>, giving diagonal
            // stripes 4 texels wide with a period of 8 that divides 64, so they continue across
            // the tile edges.
            for (int y = 56; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    t.Set(x, y, ((x + y >> 2) & 1) == 0 ? pal.G(2) : pal.G(6));
            HLine(t, 0, 56, 64, pal.C(7));
            // Darkens the slats above the stripe strip (rows 40..55) but leaves the side rails,
            // starting at x = 4 with a width of 56.
            Darken(t, 4, 40, 56, 16, 5, 1);
            return t;
        }

        private Shooter98Texture BuildFloorPlate()
        {
            var t = New(pal.C(4));
            // The 16x16 plate is compiled once and stamped 4x4 times to cover the tile.
            var tile = Tex(PlateTile);
            for (int y = 0; y < 64; y += 16)
                for (int x = 0; x < 64; x += 16)
                    t.Stamp(tile, x, y);
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 11, 6);
            for (int o = 0; o < 64; o += 32)
            {
                HLine(t, 0, o, 64, pal.C(6));
                VLine(t, o, 0, 64, pal.C(6));
                HLine(t, 0, o + 1, 64, pal.C(3));
                VLine(t, o + 1, 0, 64, pal.C(3));
            }
            Blotch(t, BlotchMask, 40, 12, 1, 8);
            return t;
        }

        private Shooter98Texture BuildSlabFloor()
        {
            var t = New(pal.C(3));
            // Grain speckle goes down before the seams and cracks so those stay crisp.
            Speckle(t, 0, 0, 64, 64, SpeckGrain, 3, 5);
            for (int o = 0; o < 64; o += 32)
            {
                HLine(t, 0, o, 64, pal.C(6));
                VLine(t, o, 0, 64, pal.C(6));
                HLine(t, 0, o + 1, 64, pal.C(2));
                VLine(t, o + 1, 0, 64, pal.C(2));
            }
            Stamp(t, CrackA, 14, 8);
            Stamp(t, CrackA, 44, 42);
            Blotch(t, BlotchMask, 10, 40, 1, 6);
            Blotch(t, BlotchMask, 46, 10, 2, 4);
            return t;
        }

        private Shooter98Texture BuildGrating()
        {
            var t = New(pal.C(4));
            // 64 cells of 8x8: a dark 6x6 hole with its own edge lines, then the cell's top and
            // left lines.
            for (int y = 0; y < 64; y += 8)
                for (int x = 0; x < 64; x += 8)
                {
                    t.FillRect(x + 1, y + 1, 6, 6, pal.C(7));
                    HLine(t, x + 1, y + 1, 6, pal.C(6));
                    HLine(t, x + 1, y + 7, 6, pal.C(2));
                    VLine(t, x + 7, y + 1, 6, pal.C(3));
                    HLine(t, x, y, 8, pal.C(2));
                    VLine(t, x, y, 8, pal.C(3));
                }
            // Heavier two-texel frame bars every 32 texels, painted over the cell pattern.
            for (int o = 0; o < 64; o += 32)
            {
                t.FillRect(0, o, 64, 2, pal.C(5));
                t.FillRect(o, 0, 2, 64, pal.C(5));
            }
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 8, 8);
            return t;
        }

        private Shooter98Texture BuildLiftPad()
        {
            var t = New(pal.G(4));
            // Only the 8-texel outer border gets the same diagonal stripes as the shutter; the
            // centre keeps the fill colour.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    if (x < 8 || y < 8 || x >= 56 || y >= 56)
                        t.Set(x, y, ((x + y >> 2) & 1) == 0 ? pal.G(2) : pal.G(6));
            Bevel(t, 8, 8, 48, 48, pal.G(6), pal.G(2));
            // Studs at 14, 24, 34, 44 and 54 on each axis, 25 in all; the last one ends at 55,
            // inside the 48x48 plate.
            for (int y = 14; y < 56; y += 10)
                for (int x = 14; x < 56; x += 10)
                {
                    t.FillRect(x, y, 2, 2, pal.G(1));
                    t.Set(x + 1, y + 1, pal.G(6));
                }
            Speckle(t, 8, 8, 48, 48, SpeckSparse, 1, 12);
            return t;
        }

        private Shooter98Texture BuildCeilingPanel()
        {
            var t = New(pal.C(5));
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 4, 1);
            for (int o = 0; o < 64; o += 32)
            {
                HLine(t, 0, o, 64, pal.C(7));
                VLine(t, o, 0, 64, pal.C(7));
                HLine(t, 0, o + 1, 64, pal.C(3));
                VLine(t, o + 1, 0, 64, pal.C(3));
            }
            // A seven-row strip at rows 24..30, each row one step further along pal.C, from
            // pal.C(2) at the top to pal.C(7) at the bottom.
            for (int y = 24; y < 31; y++)
            {
                byte c;
                switch (y)
                {
                    case 24: c = pal.C(2); break;
                    case 25:
                    case 26: c = pal.C(3); break;
                    case 27: c = pal.C(4); break;
                    case 28: c = pal.C(5); break;
                    case 29: c = pal.C(6); break;
                    default: c = pal.C(7); break;
                }
                HLine(t, 0, y, 64, c);
            }
            // Two fixtures at x = 6 and x = 34, 28 apart, each 11 rows tall and overlapping the
            // strip from row 22.
            for (int x = 6; x < 64; x += 28)
            {
                t.FillRect(x, 22, 4, 11, pal.U(4));
                Bevel(t, x, 22, 4, 11, pal.U(2), pal.U(6));
            }
            // A light dither shift over the whole tile, applied after everything else so the
            // fixtures are roughened too.
            Darken(t, 0, 0, 64, 64, 3, 1);
            return t;
        }

        private Shooter98Texture BuildHazard()
        {
            var t = New(pal.G(2));
            // Diagonal stripes 8 texels wide with a period of 16; because 16 divides 64, the
            // parity at x = 64 equals that at x = 0 and the tile repeats seamlessly.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    t.Set(x, y, ((x + y >> 3) & 1) == 0 ? pal.G(2) : pal.G(6));
            for (int y = 0; y < 64; y += 32)
            {
                HLine(t, 0, y, 64, pal.G(1));
                HLine(t, 0, y + 31, 64, pal.G(7));
            }
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 6, 14);
            return t;
        }

        private Shooter98Texture BuildDrillColumn()
        {
            var t = New(pal.G(3));
            // Eight-column ridge cycle as in BuildRust, using pal.G levels 1 to 5.
            byte[] ridge = { pal.G(1), pal.G(2), pal.G(2), pal.G(3), pal.G(3), pal.G(4), pal.G(4), pal.G(5) };
            for (int x = 0; x < 64; x++)
                VLine(t, x, 0, 64, ridge[x & 7]);
            Speckle(t, 0, 0, 64, 64, SpeckGrain, 9, 3);
            // Collars every 32 rows, 6 rows tall, with lit and shadow edges and 2x2 rivets every 8
            // columns.
            for (int band = 0; band < 64; band += 32)
            {
                t.FillRect(0, band, 64, 6, pal.G(5));
                HLine(t, 0, band, 64, pal.G(6));
                HLine(t, 0, band + 5, 64, pal.G(1));
                for (int x = 2; x < 64; x += 8)
                    t.FillRect(x, band + 2, 2, 2, pal.G(0));
            }
            // Two lamps at x = 14 and x = 46 on row 16, each a 4x4 housing with a 2x2 WarningRed
            // centre.
            for (int x = 14; x < 64; x += 32)
            {
                t.FillRect(x, 16, 4, 4, pal.G(6));
                t.FillRect(x + 1, 17, 2, 2, pal.WarningRed);
            }
            Blotch(t, RustPatch, 24, 40, 1, 8);
            Darken(t, 0, 56, 64, 8, 5, 1);
            return t;
        }

        private Shooter98Texture BuildCage()
        {
            var t = New(pal.C(7));
            // Bars 3 texels wide every 8 columns from x = 2; the last bar covers columns 58..60.
            for (int x = 2; x < 64; x += 8)
            {
                VLine(t, x, 0, 64, pal.C(1));
                VLine(t, x + 1, 0, 64, pal.C(2));
                VLine(t, x + 2, 0, 64, pal.C(4));
            }
            for (int y = 0; y < 64; y += 32)
            {
                t.FillRect(0, y, 64, 4, pal.C(3));
                HLine(t, 0, y, 64, pal.C(1));
                HLine(t, 0, y + 3, 64, pal.C(6));
                for (int x = 4; x < 64; x += 8)
                    t.FillRect(x, y + 1, 2, 2, pal.C(0));
            }
            t.FillRect(0, 59, 64, 5, pal.C(5));
            HLine(t, 0, 59, 64, pal.C(2));
            return t;
        }

        private Shooter98Texture BuildPumpWall()
        {
            // Starts from a freshly built green steel texture, not the one in All, so painting the
            // pump leaves the GreenSteel slot untouched.
            var t = BuildGreenSteel();
            t.FillRect(14, 8, 36, 48, pal.C(5));
            Bevel(t, 14, 8, 36, 48, pal.C(2), pal.C(7));
            // An inner recess inside the outer housing; its bevel gets the darker colour on the
            // top and left, the reverse of the outer frame.
            t.FillRect(18, 12, 28, 40, pal.C(6));
            Bevel(t, 18, 12, 28, 40, pal.C(7), pal.C(3));
            t.FillRect(30, 16, 4, 28, pal.C(7));
            HLine(t, 29, 16, 6, pal.C(3));
            HLine(t, 29, 44, 6, pal.C(3));
            t.FillRect(29, 28, 6, 4, pal.U(2));
            Bevel(t, 29, 28, 6, 4, pal.U(1), pal.U(6));
            // The red block overlaps the gauge at rows 28..28, so it is painted after the gauge
            // and covers its top row.
            t.FillRect(28, 24, 8, 5, pal.WarningRed);
            t.FillRect(29, 25, 2, 1, pal.R(7));
            t.FillRect(21, 46, 4, 4, pal.C(7));
            t.FillRect(22, 47, 2, 2, pal.StatusGreen);
            t.FillRect(39, 46, 4, 4, pal.C(7));
            t.FillRect(40, 47, 2, 2, pal.WarningRed);
            Stamp(t, new[]
            {
                "..c..",
                ".ccc.",
                "ccccc"
            }, 21, 18);
            Stamp(t, new[]
            {
                "ccccc",
                ".ccc.",
                "..c.."
            }, 39, 36);
            return t;
        }

        // Rock cells: each texel belongs to its nearest seed (x, y, shade),
        // measured on the wrapped tile; cell edges are lit or shaded.
        private Shooter98Texture BuildRock(int[] seeds, int bias, bool floor)
        {
            // Two passes: the first finds the owning seed of every texel, and the second needs
            // those owners for neighbours in all four directions, which is why they are kept in
            // the owner array and not computed on the fly.
            var t = New(pal.K(3));
            int n = seeds.Length / 3;
            var owner = new int[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int best = 0, bestDist = int.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        // Distances are taken the short way round the tile, so cells near one edge
                        // continue on the opposite side. Example: x = 2 and seed x = 60 give dx =
                        // min(58, 6) = 6.
                        int dx = Math.Abs(x - seeds[i * 3]);
                        int dy = Math.Abs(y - seeds[i * 3 + 1]);
                        dx = Math.Min(dx, 64 - dx);
                        dy = Math.Min(dy, 64 - dy);
                        // An octagonal distance estimate: three times the larger axis plus twice
                        // the smaller. Example: dx = 4, dy = 2 gives 16. With the strict < test, a
                        // tie keeps the seed with the lower index.
                        int d = Math.Max(dx, dy) * 3 + Math.Min(dx, dy) * 2;
                        if (d < bestDist) { bestDist = d; best = i; }
                    }
                    owner[y * 64 + x] = best;
                }
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int o = owner[y * 64 + x];
                    // With bias 1 this is just the seed's shade; a larger bias lifts every cell,
                    // capped at 7.
                    int level = Math.Min(7, seeds[o * 3 + 2] + bias - 1);
                    // A texel whose right or lower neighbour, wrapped, lies in another cell is
                    // raised three levels. Example: a shade-2 cell gives level 5 on those edges.
                    bool right = owner[y * 64 + ((x + 1) & 63)] != o || owner[((y + 1) & 63) * 64 + x] != o;
                    // Texels whose left or upper neighbour differs are lowered one level, but only
                    // on walls: with floor set this second edge is skipped. A texel matching both
                    // tests takes only the +3.
                    bool lower = !floor && (owner[y * 64 + ((x + 63) & 63)] != o || owner[((y + 63) & 63) * 64 + x] != o);
                    if (right) level = Math.Min(7, level + 3);
                    else if (lower) level = Math.Max(0, level - 1);
                    t.Set(x, y, pal.K(level));
                }
            Speckle(t, 0, 0, 64, 64, SpeckGrain, 6, 11);
            return t;
        }

        private Shooter98Texture BuildEmberFloor()
        {
            // The fissures are first cut as a wide pal.K(1) trench; the glow layers narrow toward
            // the centre and sit on top of it.
            var t = BuildRock(RockSeedsB, 1, true);
            Poly(t, FissureMain, pal.K(1), 1, 7);
            Poly(t, FissureBranch, pal.K(1), 5, 1);
            // The glow is built on a separate layer that starts at 255, so only the fissure texels
            // carry colour when it is stamped onto the rock.
            var glow = New(255);
            // With downward-only thickening, FissureMain covers rows +0..+6 in the trench, +0..+4
            // in pal.K(7) and +0..+2 in EmberOrange.
            Poly(glow, FissureMain, pal.K(7), 1, 5);
            Poly(glow, FissureBranch, pal.K(7), 3, 1);
            Poly(glow, FissureMain, pal.EmberOrange, 1, 3);
            Poly(glow, FissureBranch, pal.EmberOrange, 2, 1);
            var white = New(255);
            Poly(white, FissureMain, pal.EmberCore, 1, 1);
            // The one-row core is stamped one row down, which places it on the middle row of the
            // three-row orange band.
            glow.Stamp(white, 0, 1);
            // Called after the glow layer's texels are final and before it is stamped onto the
            // rock.
            glow.RefreshKey();
            t.Stamp(glow, 0, 0);
            t.Set(12, 24, pal.EmberOrange);
            t.Set(40, 44, pal.EmberOrange);
            t.Set(50, 26, pal.EmberCore);
            return t;
        }

        private Shooter98Texture BuildRockEmber()
        {
            var t = BuildRock(RockSeedsA, 1, false);
            // The same vein layered on the rock directly: widest in pal.K(7), narrower in
            // EmberOrange, then a one-texel EmberCore line on VeinA only.
            Poly(t, VeinA, pal.K(7), 3, 1);
            Poly(t, VeinBranch, pal.K(7), 2, 2);
            Poly(t, VeinA, pal.EmberOrange, 2, 1);
            Poly(t, VeinBranch, pal.EmberOrange, 1, 2);
            Poly(t, VeinA, pal.EmberCore, 1, 1);
            t.Set(36, 40, pal.EmberCore);
            return t;
        }

        private Shooter98Texture BuildRockDoor()
        {
            var t = BuildRock(RockSeedsA, 1, false);
            t.FillRect(0, 0, 64, 5, pal.C(5));
            Bevel(t, 0, 0, 64, 5, pal.C(2), pal.C(7));
            t.FillRect(0, 52, 64, 12, pal.C(5));
            Bevel(t, 0, 52, 64, 12, pal.C(2), pal.C(7));
            for (int x = 4; x < 64; x += 10)
            {
                t.FillRect(x, 56, 2, 2, pal.C(7));
                t.FillRect(x, 60, 2, 2, pal.C(7));
            }
            // A 4-wide seam at x = 30..33 between the top and bottom frames, with two orange
            // centre columns; core dots alternate between x = 31 and x = 32, four rows apart,
            // repeating every 9 rows.
            t.FillRect(30, 5, 4, 47, pal.K(7));
            VLine(t, 31, 5, 47, pal.EmberOrange);
            VLine(t, 32, 5, 47, pal.EmberOrange);
            for (int y = 8; y < 50; y += 9)
            {
                t.Set(31, y, pal.EmberCore);
                t.Set(32, y + 4, pal.EmberCore);
            }
            t.FillRect(0, 5, 3, 47, pal.K(6));
            t.FillRect(61, 5, 3, 47, pal.K(6));
            return t;
        }

        // Stamp src onto t at x, y, wrapping both axes.
        private static void StampWrap(Shooter98Texture t, Shooter98Texture src, int x, int y)
        {
            for (int dy = 0; dy < src.Height; dy++)
                for (int dx = 0; dx < src.Width; dx++)
                {
                    byte c = src.Get(dx, dy);
                    if (c == 255) continue;
                    t.Set((x + dx) & 63, (y + dy) & 63, c);
                }
        }

        // Shading across an 8 texel wide red pipe.
        private byte[] RedCylinder()
        {
            // Eight column shades with the lowest rank at index 3, so the pipe's extreme sits left
            // of centre and runs up to pal.R(6) at the right edge.
            return new[] { pal.R(5), pal.R(3), pal.R(1), pal.R(0), pal.R(1), pal.R(2), pal.R(4), pal.R(6) };
        }

        /// <summary>
        /// Fills 8 full-height columns from x0, then at each flange row draws a 12-wide, 5-tall
        /// collar from x0 - 2 to x0 + 9 with a bolt on each side at the middle row.
        /// </summary>
        private void RedPipe(Shooter98Texture t, int x0, int[] flangeRows)
        {
            byte[] ring = RedCylinder();
            for (int i = 0; i < 8; i++)
                VLine(t, x0 + i, 0, 64, ring[i]);
            foreach (int y in flangeRows)
            {
                t.FillRect(x0 - 2, y, 12, 5, pal.C(4));
                HLine(t, x0 - 2, y, 12, pal.C(1));
                HLine(t, x0 - 2, y + 4, 12, pal.C(7));
                t.Set(x0 - 1, y + 2, pal.C(0));
                t.Set(x0 + 8, y + 2, pal.C(0));
            }
        }

        private Shooter98Texture BuildRedWarn()
        {
            var t = New(pal.C(5));
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 2, 7);
            // Both pipes share the same flange rows; with x0 = 53 the flanges reach x = 62, still
            // inside the tile.
            int[] rows = { 8, 42 };
            RedPipe(t, 3, rows);
            RedPipe(t, 53, rows);
            t.FillRect(16, 4, 32, 56, pal.R(3));
            Bevel(t, 16, 4, 32, 56, pal.R(1), pal.R(7));
            // Diagonal stripes over rows 8..17 inside the panel, the same (x + y) >> 2 pattern as
            // the shutter, bounded by solid lines above and below.
            for (int y = 8; y < 18; y++)
                for (int x = 19; x < 45; x++)
                    t.Set(x, y, ((x + y >> 2) & 1) == 0 ? pal.R(1) : pal.R(7));
            HLine(t, 19, 7, 26, pal.R(0));
            HLine(t, 19, 18, 26, pal.R(6));
            // A triangle 17 rows tall whose half-width grows as (y * 10 + 8) / 16, rounded.
            // Example: y = 0 gives 0, a single apex texel at (32, 23); y = 16 gives 168 / 16 = 10,
            // a base from x = 22 to 42 on row 39.
            for (int y = 0; y < 17; y++)
            {
                int half = (y * 10 + 8) / 16;
                for (int x = 32 - half; x <= 32 + half; x++)
                {
                    // Side and base texels take pal.R(0) and the inside pal.R(6).
                    bool top = x == 32 - half || x == 32 + half || y == 16;
                    t.Set(x, 23 + y, top ? pal.R(0) : pal.R(6));
                }
            }
            // The exclamation mark: a bar over rows 28..33 and a dot at rows 36..37, both three
            // texels wide.
            t.FillRect(31, 28, 3, 6, pal.WarningRed);
            t.FillRect(31, 36, 3, 2, pal.WarningRed);
            // Three bevelled buttons at x = 22, 31 and 40; only the middle one (i == 1) gets
            // WarningRed.
            for (int i = 0; i < 3; i++)
            {
                int x = 22 + i * 9;
                t.FillRect(x, 46, 6, 6, pal.C(7));
                Bevel(t, x, 46, 6, 6, pal.C(3), pal.C(6));
                t.FillRect(x + 2, 48, 2, 2, i == 1 ? pal.WarningRed : pal.R(5));
            }
            Speckle(t, 16, 4, 32, 56, SpeckSparse, 5, 1);
            Darken(t, 0, 56, 64, 8, 5, 1);
            return t;
        }

        private Shooter98Texture BuildFleshRock()
        {
            var t = BuildRock(RockSeedsB, 1, false);
            // Every vein is drawn in all three passes, widest first, so each narrower colour sits
            // on the left part of the wider one. VeinR1 then gets an extra pal.R(1) centre line.
            var ctx = new[] { VeinR1, VeinR2, VeinRb1, VeinRb2, VeinRb3 };
            foreach (var s in ctx) Poly(t, s, pal.K(7), 3, 1);
            foreach (var s in ctx) Poly(t, s, pal.R(4), 2, 1);
            foreach (var s in ctx) Poly(t, s, pal.R(2), 1, 1);
            Poly(t, VeinR1, pal.R(1), 1, 1);
            // Dots every 12 rows down column 13 and every 12 rows down column 44, offset 6 rows.
            for (int y = 4; y < 64; y += 12)
            {
                t.Set(13, y, pal.R(0));
                t.Set(44, y + 6, pal.R(0));
            }
            return t;
        }

        // The mask is drawn as its left half and mirrored; variants darken it,
        // kill the left eye or break off a horn.
        private Shooter98Texture MaskVariant(int steps, bool deadEye, bool brokenHorn)
        {
            // One row per MaskHalf entry, so the mask is 29 texels tall and 28 wide.
            var rows = new string[MaskHalf.Length];
            for (int y = 0; y < rows.Length; y++)
            {
                // Fit is asked for width 14, and the mirror loop reads left[0..13], so the
                // returned row must hold at least 14 characters.
                string left = HellPalette.Fit(new[] { MaskHalf[y] }, 14)[0];
                char[] mirror = new char[14];
                // Reversing the whole row places the inner column (index 13) next to its copy at
                // index 14, so the centre is two texels wide and the width stays even.
                for (int x = 0; x < 14; x++) mirror[x] = left[13 - x];
                rows[y] = left + new string(mirror);
            }
            var t = Tex(rows);
            for (int y = 0; y < t.Height; y++)
                for (int x = 0; x < t.Width; x++)
                {
                    // Only texels in the left half (x < 14) that hold WarningRed are recoloured,
                    // so the right eye keeps its colour.
                    if (deadEye && x < 14 && t.Get(x, y) == pal.WarningRed)
                        t.Set(x, y, pal.R(6));
                    // Clears the top four rows from column 22 on to 255, which StampWrap then
                    // skips; the upper part of the right side is cut away.
                    if (brokenHorn && x >= 22 && y < 4) t.Set(x, y, 255);
                }
            // Level 16 with the given steps; texels at 255 are 48 or above and ShiftTexel leaves
            // them unchanged.
            if (steps > 0) Darken(t, 0, 0, t.Width, t.Height, 16, steps);
            t.RefreshKey();
            return t;
        }

        private Shooter98Texture BuildMaskWall()
        {
            var t = BuildRock(RockSeedsA, 1, false);
            // Four versions: plain; one step darker with a broken horn; one step darker with a
            // dead left eye; two steps darker.
            var masks = new Shooter98Texture[] { MaskVariant(0, false, false), MaskVariant(1, false, true),
                MaskVariant(1, true, false), MaskVariant(2, false, false) };
            // Upper-left corners of the four masks, two per row of 32. The (50, 33) slot reaches x
            // = 77, which StampWrap wraps to 0..13.
            var slots = new[] { new[] { 2, 1 }, new[] { 34, 1 }, new[] { 18, 33 }, new[] { 50, 33 } };
            for (int i = 0; i < slots.Length; i++)
            {
                var s = slots[i];
                // A dark field behind each mask with a dithered red rim.
                for (int y = s[1] - 2; y < s[1] + 31; y++)
                    for (int x = s[0] - 3; x < s[0] + 31; x++)
                    {
                        bool rim = y < s[1] || y > s[1] + 29 || x < s[0] || x > s[0] + 27;
                        if (Shooter98Dither.On(x, y, rim ? 6 : 16))
                            t.Set(x & 63, y & 63, rim ? pal.R(7) : pal.R(6));
                    }
            }
            // All fields are painted before any mask, because neighbouring fields overlap (the (2,
            // 1) field reaches x = 32 and the (34, 1) field starts at x = 31); stamping in one
            // pass would let a later field cover an earlier mask.
            for (int i = 0; i < slots.Length; i++)
                StampWrap(t, masks[i], slots[i][0], slots[i][1]);
            // Two thin cracks drawn last, so they cross the fields and masks.
            Poly(t, new[] { 31, 36, 32, 44, 30, 52 }, pal.R(5), 1, 1);
            Poly(t, new[] { 1, 31, 12, 32, 20, 31 }, pal.R(5), 1, 1);
            return t;
        }

        private Shooter98Texture BuildDrillHead()
        {
            var t = New(pal.R(3));
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Base level grows with the horizontal distance from column 32: x = 32 gives
                    // 0, x = 47 gives 15 * 7 / 30 = 3, and x = 2 gives 7.
                    int level = Math.Min(7, Math.Abs(x - 32) * 7 / 30);
                    // (y + x / 2) & 15 runs as slanted bands with a 16-row period. Bands 0..2 add
                    // three levels and band 3 subtracts one, which gives each band a lit face and
                    // a shadow line.
                    int band = (y + (x >> 1)) & 15;
                    if (band < 3) level = Math.Min(7, level + 3);
                    else if (band == 3) level = Math.Max(0, level - 1);
                    // The final index is one above the level, capped at pal.R(7), so after
                    // clamping pal.R(0) is reached only where a band-3 texel has level 0.
                    t.Set(x, y, pal.R(Math.Min(7, level + 1)));
                }
            Speckle(t, 0, 0, 64, 64, SpeckGrain, 3, 7);
            for (int band = 0; band < 64; band += 32)
            {
                t.FillRect(0, band, 64, 6, pal.C(4));
                HLine(t, 0, band, 64, pal.C(1));
                HLine(t, 0, band + 5, 64, pal.C(7));
                for (int x = 3; x < 64; x += 8)
                {
                    t.FillRect(x, band + 2, 2, 2, pal.C(7));
                    t.Set(x, band + 2, pal.C(0));
                }
                // A dithered row of EmberOrange just under each collar, at rows 6 and 38.
                for (int x = 0; x < 64; x++)
                    if (Shooter98Dither.On(x, band + 6, 10))
                        t.Set(x, band + 6, pal.EmberOrange);
            }
            return t;
        }

        private Shooter98Texture BuildRedPipes()
        {
            // Builds a fresh rust texture, so the Rust slot in All is not changed; the pipes cross
            // the bolted rust bands at rows 6 and 38.
            var t = BuildRust();
            int[] rows = { 6, 38 };
            RedPipe(t, 11, rows);
            RedPipe(t, 43, rows);
            return t;
        }

        private Shooter98Texture BuildRedValve()
        {
            var t = BuildRust();
            t.FillRect(8, 4, 48, 52, pal.C(5));
            Bevel(t, 8, 4, 48, 52, pal.C(2), pal.C(7));
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The wheel is centred at (32, 29) and tested with squared distances. The lip
                    // holds 196..400 (radius 14..20), the hub 25 or less (radius 5), and spokes
                    // are only considered inside radius 14.
                    int dx = x - 32, dy = y - 29;
                    int d2 = dx * dx + dy * dy;
                    bool inLip = d2 >= 196 && d2 <= 400;
                    bool spokeBack = d2 <= 25;
                    bool spoke = false;
                    if (d2 < 196)
                    {
                        // Distances to three lines through the centre at 0, 60 and 120 degrees,
                        // using 0.866 and 0.5 for the sine and cosine of 60; a texel within 1.6 of
                        // any of them is on a spoke. Example: (x = 32, y = 35) gives a = 6, b = 3,
                        // c = 3, so it is off every spoke.
                        double a = Math.Abs(dy), b = Math.Abs(dx * 0.866 - dy * 0.5), c = Math.Abs(dx * 0.866 + dy * 0.5);
                        spoke = a < 1.6 || b < 1.6 || c < 1.6;
                    }
                    if (inLip)
                    {
                        // The upper-left half of the lip (dx + dy < 0) is lit, past dx + dy > 8 it
                        // is shaded, and between them it takes the middle shade. Rings within one
                        // texel of the inner radius (d2 <= 225) or the outer radius (d2 >= 361)
                        // are recoloured as outlines.
                        t.Set(x, y, dx + dy < 0 ? pal.R(1) : dx + dy > 8 ? pal.R(5) : pal.R(3));
                        if (d2 <= 225 || d2 >= 361)
                            t.Set(x, y, dx + dy < 0 ? pal.R(0) : pal.R(6));
                    }
                    else if (spokeBack)
                        t.Set(x, y, pal.C(2));
                    else if (spoke)
                        t.Set(x, y, dx + dy < 0 ? pal.R(2) : pal.R(5));
                }
            // The hub centre is set first and then covered by the 2x2 fill at (31, 28), so it
            // keeps pal.C(7) only if that fill leaves it, which it does not; the fill's last texel
            // is (32, 29).
            t.Set(32, 29, pal.C(7));
            t.FillRect(31, 28, 2, 2, pal.C(6));
            t.FillRect(18, 52, 6, 4, pal.C(7));
            t.FillRect(19, 53, 4, 2, pal.WarningRed);
            t.FillRect(40, 52, 6, 4, pal.C(7));
            t.FillRect(41, 53, 4, 2, pal.G(5));
            Stamp(t, new[]
            {
                "..c..",
                ".ccc.",
                "ccccc"
            }, 12, 8);
            Stamp(t, new[]
            {
                "ccccc",
                ".ccc.",
                "..c.."
            }, 47, 8);
            Darken(t, 0, 58, 64, 6, 5, 1);
            return t;
        }

        private Shooter98Texture BuildPlugPanel()
        {
            var t = New(pal.C(6));
            // Two identical 32-row halves, each a bevelled red panel with striped side strips,
            // ribs and four corner bolts.
            for (int half = 0; half < 2; half++)
            {
                int y0 = half * 32;
                t.FillRect(2, y0 + 2, 60, 28, pal.R(3));
                Bevel(t, 2, y0 + 2, 60, 28, pal.R(1), pal.R(7));
                for (int y = y0 + 4; y < y0 + 28; y++)
                    for (int x = 3; x < 9; x++)
                    {
                        // Columns 3..8 get the diagonal stripes, mirrored to columns 60..55 by 60
                        // - (x - 3); example x = 3 maps to 60 and x = 8 to 55.
                        byte c = ((x + y >> 2) & 1) == 0 ? pal.R(1) : pal.R(7);
                        t.Set(x, y, c);
                        t.Set(60 - (x - 3), y, c);
                    }
                // Ribs at y0 + 8, + 14, + 20 and + 26, each a line pair 42 wide from x = 11.
                for (int y = y0 + 8; y < y0 + 28; y += 6)
                {
                    HLine(t, 11, y, 42, pal.R(5));
                    HLine(t, 11, y + 1, 42, pal.R(1));
                }
                t.FillRect(5, y0 + 4, 2, 2, pal.C(7));
                t.FillRect(57, y0 + 4, 2, 2, pal.C(7));
                t.FillRect(5, y0 + 26, 2, 2, pal.C(7));
                t.FillRect(57, y0 + 26, 2, 2, pal.C(7));
            }
            // The upper socket, with a WarningRed centre, sits in the top half; the lower one,
            // with a small slot below its square, sits in the bottom half.
            t.FillRect(24, 10, 16, 14, pal.C(5));
            Bevel(t, 24, 10, 16, 14, pal.C(2), pal.C(7));
            t.FillRect(28, 14, 8, 6, pal.C(7));
            t.FillRect(29, 15, 6, 4, pal.WarningRed);
            t.FillRect(26, 42, 12, 14, pal.C(5));
            Bevel(t, 26, 42, 12, 14, pal.C(2), pal.C(7));
            t.FillRect(30, 46, 4, 4, pal.C(7));
            t.FillRect(31, 50, 2, 3, pal.C(7));
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 9, 3);
            return t;
        }

        private Shooter98Texture BuildGlowGrate()
        {
            var t = New(pal.C(7));
            for (int cy = 0; cy < 8; cy++)
                for (int cx = 0; cx < 8; cx++)
                {
                    int x = cx * 8, y = cy * 8;
                    t.FillRect(x + 1, y + 1, 6, 6, pal.R(7));
                    // A cell glows when (cx * 3 + cy * 5) is a multiple of 7. Example: (0, 0) and
                    // (3, 1) with 9 + 5 = 14 glow, while (4, 1) with 17 does not.
                    if ((cx * 3 + cy * 5) % 7 == 0)
                    {
                        t.FillRect(x + 1, y + 1, 6, 6, pal.R(4));
                        t.FillDither(x + 2, y + 2, 4, 4, pal.R(2), pal.R(0), 8);
                        t.FillRect(x + 3, y + 3, 2, 2, pal.WarningRed);
                    }
                    // Cell lines are drawn after the glow fill, so lit cells keep the same frame
                    // as dark ones.
                    HLine(t, x, y, 8, pal.C(3));
                    VLine(t, x, y, 8, pal.C(4));
                    HLine(t, x + 1, y + 7, 6, pal.C(6));
                }
            for (int o = 0; o < 64; o += 32)
            {
                t.FillRect(0, o, 64, 2, pal.C(5));
                t.FillRect(o, 0, 2, 64, pal.C(5));
            }
            Speckle(t, 0, 0, 64, 64, SpeckSparse, 8, 8);
            return t;
        }

        // Number of distinct palette indices used by all textures, transparent excluded.
        public int TotalColours()
        {
            // Indexed by texel value; a flag is set the first time a value appears, so each index
            // counts once across all textures. 255 is skipped as the empty value.
            var seen = new bool[256];
            int total = 0;
            for (int i = 0; i < Count; i++)
            {
                byte[] tex = All[i].Texels;
                for (int k = 0; k < tex.Length; k++)
                    if (tex[k] != 255 && !seen[tex[k]])
                    {
                        seen[tex[k]] = true;
                        total++;
                    }
            }
            return total;
        }

        /// <summary>
        /// Labels in the same order as the slot constants; its length must equal Count.
        /// </summary>
        public static readonly string[] Names =
        {
            "concrete", "green-steel", "rust", "key-door", "shutter", "floor-plate",
            "rock", "ember-floor", "ceiling-panel", "pump-wall", "lift-pad", "cage",
            "rock-door", "rock-ember", "drill-column", "hazard", "grating", "slab-floor", "rock-floor",
            "red-warn", "flesh-rock",
            "mask-wall", "drill-head", "red-pipes",
            "red-valve", "plug-panel", "glow-grate"
        };

        // ---- layouts ----------------------------------------------------------

        // 16x16 speckle tiles: '+' lightens one step, '-' darkens one, '=' two, '#' three.
        private static readonly string[] SpeckSparse =
        {
            "................",
            "..-.......+.....",
            "...........-....",
            "......=.........",
            ".+..............",
            ".......-....+...",
            "................",
            "....-.......-...",
            "..........=.....",
            "+...............",
            "......+.....-...",
            "................",
            "...-............",
            ".........+......",
            "..........-..=..",
            "................"
        };

        /// <summary>
        /// Denser grain than SpeckSparse, with '=' cells surrounded by '-' marks so dark spots fade
        /// at their edges.
        /// </summary>
        private static readonly string[] SpeckGrain =
        {
            "..--..+...-.....",
            ".-==-.....--..+.",
            "..--...+...-....",
            "+.....-.........",
            "......--...+..-.",
            "..+...-==-....--",
            ".........--.....",
            "-...+...........",
            "--.....+..-..+..",
            ".-......-==-....",
            "......+..--.....",
            "...-............",
            "..--..-...+.....",
            ".....-==-....+..",
            ".+....--...-....",
            "................"
        };

        /// <summary>
        /// Row layouts below are compiled through the palette legend; the characters they use are
        /// keys of that legend.
        /// </summary>
        private static readonly string[] Stencil9 =
        {
            ".cccc.",
            "cb..bc",
            "cb..bc",
            "cb..bc",
            ".ccccc",
            ".....c",
            ".....c",
            "c...bc",
            ".cccc."
        };

        private static readonly string[] CrackA =
        {
            "w.......",
            ".wu.....",
            "..wu....",
            "...uw...",
            "....wu..",
            ".....uw.",
            ".....wu.",
            "......w."
        };

        /// <summary>
        /// Only 'x' cells count for Blotch and PaintRust; other characters are ignored.
        /// </summary>
        private static readonly string[] BlotchMask =
        {
            "....xxxx....",
            "..xxxxxxxx..",
            ".xxxxxxxxxx.",
            "xxxxxxxxxxxx",
            "xxxxxxxxxxxx",
            ".xxxxxxxxxx.",
            "..xxxxxxxx..",
            "....xxxx...."
        };

        private static readonly string[] Rivet =
        {
            "bb",
            "bd"
        };

        private static readonly string[] Scorch =
        {
            "...xx....",
            "..xxxxx..",
            ".xxxxxxxx",
            "xxxxxxxx.",
            ".xxxxx...",
            "..xx....."
        };

        private static readonly string[] RustPatch =
        {
            "..xxxx....",
            ".xxxxxxx..",
            "xxxxxxxxxx",
            "xxxxxxxxx.",
            ".xxxxxxxx.",
            "..xxxxx..."
        };

        private static readonly string[] CardIcon =
        {
            "kkkkkkkkkkkk",
            "kJJJJJJJJJJk",
            "kJKKKKKKKKJk",
            "kJJJJJJJJJJk",
            "kJLLLJJJJJJk",
            "kJJJJJJJJJJk",
            "kkkkkkkkkkkk"
        };

        /// <summary>
        /// A 16x16 tile stamped 4x4 times in BuildFloorPlate, so its pattern repeats every 16
        /// texels.
        /// </summary>
        private static readonly string[] PlateTile =
        {
            "tttttttttttttttt",
            "usrtttttttttsrtu",
            "ttsrtttttttsrttt",
            "tttsrttttsrttttt",
            "ttttsuttttsutttt",
            "tttttttttttttttt",
            "tttttttttttttttt",
            "tttttttttttttttt",
            "tttttttttttttttt",
            "ttttsrttttsrtttt",
            "tttsrttttttsrttt",
            "ttsrttttttttsrtt",
            "tsuttttttttttsut",
            "tttttttttttttttt",
            "tttttttttttttttt",
            "tttttttttttttttt"
        };

        // Rock seeds: x, y, shade.
        private static readonly int[] RockSeedsA =
        {
            6, 8, 2,
            22, 4, 3,
            40, 10, 1,
            56, 6, 3,
            12, 26, 3,
            30, 22, 2,
            48, 28, 2,
            60, 38, 3,
            4, 44, 2,
            24, 42, 3,
            42, 52, 1,
            58, 58, 2,
            14, 58, 3,
            34, 34, 3,
            50, 18, 3,
            18, 14, 1
        };

        /// <summary>
        /// Twelve seeds with shades 3 and 4, where RockSeedsA has sixteen seeds with shades 1 to 3,
        /// so rock built from these has fewer, larger cells at higher levels.
        /// </summary>
        private static readonly int[] RockSeedsB =
        {
            8, 6, 3,
            28, 10, 4,
            48, 4, 3,
            60, 22, 4,
            14, 30, 4,
            36, 28, 3,
            54, 40, 4,
            4, 52, 3,
            26, 50, 4,
            44, 58, 3,
            18, 18, 3,
            40, 44, 4
        };

        /// <summary>
        /// x, y pairs for Poly. The ends lie at x = -2 and x = 66, which Line wraps to 62 and 2, so
        /// the fissure crosses the left and right tile edges.
        /// </summary>
        private static readonly int[] FissureMain =
        {
            -2, 30, 8, 28, 16, 33, 26, 31, 34, 36, 44, 33, 52, 35, 66, 33
        };

        /// <summary>
        /// Starts at (26, 31), a point of FissureMain, so the branch leaves the main fissure; its
        /// last point at y = -1 wraps to row 63.
        /// </summary>
        private static readonly int[] FissureBranch =
        {
            26, 31, 28, 24, 25, 16, 28, 8, 26, -1
        };

        /// <summary>
        /// Runs from y = -1 to y = 65 so that it crosses the top and bottom tile edges; VeinBranch
        /// starts at (26, 30), a point on this vein.
        /// </summary>
        private static readonly int[] VeinA =
        {
            22, -1, 25, 9, 21, 19, 26, 30, 22, 40, 24, 52, 21, 65
        };

        private static readonly int[] VeinBranch =
        {
            26, 30, 34, 34, 38, 44, 37, 52
        };

        private static readonly int[] VeinR1 =
        {
            10, -1, 13, 10, 9, 20, 14, 30, 11, 42, 15, 54, 12, 66
        };

        private static readonly int[] VeinR2 =
        {
            42, -1, 39, 12, 44, 22, 40, 34, 45, 46, 42, 58, 43, 66
        };

        /// <summary>
        /// Short branches that start on the main veins: VeinRb1 at (13, 10) and VeinRb3 at (11, 42)
        /// on VeinR1, VeinRb2 at (40, 34) on VeinR2.
        /// </summary>
        private static readonly int[] VeinRb1 = { 13, 10, 24, 14, 30, 22 };
        private static readonly int[] VeinRb2 = { 40, 34, 30, 38, 22, 46 };
        private static readonly int[] VeinRb3 = { 11, 42, 4, 48, 2, 56 };

        // Left half of the mask; MaskVariant mirrors it.
        private static readonly string[] MaskHalf =
        {
            "JJ",
            "jJJ",
            ".kJJ",
            "..kjJ",
            "...kjj",
            "....kjj",
            ".....kjj",
            "......lkj",
            ".....mlkjjjjjj",
            "...mkjjjjjjjjj",
            "..mkkkkkkkkkkk",
            ".jkkkkkkkkkkkk",
            ".jkjjjjjjjjjjk",
            ".jklSSllllllkk",
            ".jkklSSSllllkk",
            ".jkkkkkSSSllkk",
            ".jkkkkkkkSSSkk",
            ".jkkkkkkkkkSSk",
            ".jkkkkkkkkkkkj",
            ".jkkkkkkkkkkkj",
            "..jkkkkkkkkkkj",
            "..jkkkpmpmpmpj",
            "...jkkpmpmpmpj",
            "....jkpmpmpmpj",
            ".....jpmpmpmpj",
            "......jnnnnnnj",
            "........jnnnnj",
            "..........jmmj",
            "............mm"
        };
    }
}
