using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Row-6 weapon-shop atlas, 64x64, on a 16px cell grid; every tile is
    /// a clean rect.
    /// Twelve slots row-major: hell heatsink plate (0,0,32,16),
    /// robot-vent plate (32,0), Solar-Yug steel (48,0), CRT-brass
    /// shell (0,16,32,8), cooling-amber strip (32,16,32,8),
    /// industrial hazard (0,24,32,8), OBLIQUE-rib interior (32,24),
    /// card-motif (0,32,24,16), blue-cross (24,32), chevron
    /// (40,32), label (0,48,32,8), brass cap (32,48).
    /// </summary>
    public static class HellWeaponAtlas
    {
        /// <summary>
        /// The paint methods repeat these coordinates as literals, so moving a tile means editing
        /// both places.
        /// </summary>
        public const int PlateU = 0, PlateV = 0, PlateW = 32, PlateH = 16;
        public const int VentU = 32, VentV = 0;
        public const int SteelU = 48, SteelV = 0;
        public const int SmallS = 16;
        public const int ShellU = 0, ShellV = 16;
        public const int StripU = 32, StripV = 16;
        public const int HazardU = 0, HazardV = 24;
        public const int RibU = 32, RibV = 24;
        public const int CardU = 0, CardV = 32, CardW = 24, CardH = 16;
        public const int CrossU = 24, CrossV = 32;
        public const int ChevU = 40, ChevV = 32;
        public const int LabelU = 0, LabelV = 48;
        public const int BrassU = 32, BrassV = 48;

        public static Shooter98Texture Build(HellPalette p)
        {
            // Cells that no tile paints keep this C(6) fill, such as x 48..63 at y 24..31 and the
            // strip at x 0..31, y 56..63.
            var t = new Shooter98Texture(64, 64, p.C(6));
            PaintPlate(t, p);
            PaintVent(t, p);
            PaintSteel(t, p);
            PaintShell(t, p);
            PaintStrip(t, p);
            PaintHazard(t, p);
            PaintRibs(t, p);
            PaintCard(t, p);
            PaintCross(t, p);
            PaintChevron(t, p);
            PaintLabel(t, p);
            PaintBrass(t, p);
            t.RefreshKey();
            return t;
        }

        private static void Rect(Shooter98Texture t, int x, int y, int w, int h, byte c)
        { t.FillRect(x, y, w, h, c); }

        private static void Frame(Shooter98Texture t, int u, int v, int w, int h,
            byte top, byte left, byte bottom, byte right)
        {
            // Later strokes win at the corners: the top-left pixel takes the left colour,
            // bottom-left takes the bottom colour, and both right corners take the right colour.
            Rect(t, u, v, w, 1, top); Rect(t, u, v, 1, h, left);
            Rect(t, u, v + h - 1, w, 1, bottom); Rect(t, u + w - 1, v, 1, h, right);
        }

        // Hell heatsink plate: grey plaque with a centre seam, dithered
        // speckle and two rows of rivet dots.
        private static void PaintPlate(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 0, 0, 32, 16, p.G(2));
            Frame(t, 0, 0, 32, 16, p.G(0), p.G(1), p.G(5), p.G(4));
            Rect(t, 15, 1, 1, 14, p.G(5)); Rect(t, 16, 1, 1, 14, p.G(1));
            for (int y = 2; y < 14; y++)
                for (int x = 2; x < 30; x++)
                    if (x != 15 && x != 16 && Shooter98Dither.On(x + 3, y + 1, (x * 7 + y * 5) % 11 < 2 ? 5 : 0))
                        t.Set(x, y, p.G(3));
            // Each rivet is a dark dot with a highlight one pixel down and right. They are drawn
            // after the speckle so they sit on top, and x 12 and 19 keep them clear of the seam.
            foreach (int[] r in new[] { new[]{ 3, 3 }, new[]{ 12, 3 }, new[]{ 19, 3 }, new[]{ 28, 3 },
                new[]{ 3, 12 }, new[]{ 12, 12 }, new[]{ 19, 12 }, new[]{ 28, 12 } })
            { t.Set(r[0], r[1], p.G(0)); t.Set(r[0] + 1, r[1] + 1, p.G(6)); }
        }

        // Robot-vent plate: cooler mint-steel slab, four dark slot bars.
        private static void PaintVent(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 32, 0, 16, 16, p.C(4));
            Frame(t, 32, 0, 16, 16, p.C(2), p.C(3), p.C(6), p.C(5));
            // Slots start at y 3, 6, 9 and 12, so the last light line lands on row 14, just inside
            // the bottom frame.
            for (int y = 3; y < 14; y += 3)
            { Rect(t, 35, y, 10, 2, p.C(7)); Rect(t, 35, y + 2, 10, 1, p.C(2)); }
        }

        // Solar-Yug steel-teal plate: seam line, dithered speckle and
        // corner rivets.
        private static void PaintSteel(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 48, 0, 16, 16, p.C(3));
            Frame(t, 48, 0, 16, 16, p.C(1), p.C(2), p.C(6), p.C(5));
            Rect(t, 55, 1, 1, 14, p.C(5));
            for (int y = 2; y < 14; y++)
                for (int x = 2; x < 14; x++)
                    if (x != 7 && Shooter98Dither.On(x + 1, y + 2, (x * 5 + y * 3) % 9 < 2 ? 4 : 0))
                        t.Set(48 + x, y, p.C(4));
            foreach (int[] r in new[] { new[]{ 3, 3 }, new[]{ 11, 3 }, new[]{ 3, 11 }, new[]{ 11, 11 } })
            { t.Set(48 + r[0], r[1], p.C(0)); t.Set(48 + r[0] + 1, r[1] + 1, p.C(6)); }
        }

        // CRT-brass card shell: single band with a stripe and a row of pips.
        private static void PaintShell(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 0, 16, 32, 8, p.R(1));
            Rect(t, 0, 16, 32, 1, p.R(0)); Rect(t, 0, 23, 32, 1, p.R(4));
            Rect(t, 0, 19, 32, 2, p.B(2));
            // Pips at x 0, 8, 16 and 24 sit in rows 21..22, between the stripe and the bottom
            // rule.
            for (int x = 0; x < 32; x += 8) Rect(t, x, 21, 2, 2, p.R(5));
        }

        // Cooling-amber strip: gold power bars with a warm-white ping.
        private static void PaintStrip(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 32, 16, 32, 8, p.C(6));
            Rect(t, 32, 16, 32, 1, p.C(3)); Rect(t, 32, 23, 32, 1, p.C(4));
            for (int x = 1; x < 31; x += 3)
            {
                Rect(t, 32 + x, 18, 2, 4, p.U(0));
                // This overwrites the bottom row of the 4px bar, so it must follow the bar fill.
                // Bars start at x 1, 4, ... 28, leaving 1px gaps and ending at column 61.
                Rect(t, 32 + x, 21, 2, 1, p.U(2));
                t.Set(32 + x, 18, p.B(0));
            }
        }

        // Industrial-hazard warn band: diagonal stripes between dark rules.
        private static void PaintHazard(Shooter98Texture t, HellPalette p)
        {
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 32; x++)
                    t.Set(x, 24 + y, ((x + y) / 3) % 2 == 0 ? p.U(1) : p.C(7));
            // Drawn after the stripes so the rules overwrite rows 24 and 31.
            Rect(t, 0, 24, 32, 1, p.C(6)); Rect(t, 0, 31, 32, 1, p.C(6));
        }

        // OBLIQUE-rib interior: vertical grey ribs, edge walls.
        private static void PaintRibs(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 32, 24, 16, 8, p.G(3));
            for (int x = 0; x < 16; x += 3)
            { Rect(t, 32 + x, 24, 1, 8, p.G(1)); Rect(t, 32 + x + 1, 24, 1, 8, p.G(5)); }
            Rect(t, 32, 24, 16, 1, p.G(0)); Rect(t, 32, 31, 16, 1, p.G(6));
        }

        // Card-motif face: paper panel, solid-black band, head block,
        // data dashes and a red pip pair.
        private static void PaintCard(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 0, 32, 24, 16, p.R(1));
            Frame(t, 0, 32, 24, 16, p.R(0), p.R(0), p.R(4), p.R(3));
            Rect(t, 1, 43, 22, 3, p.Black);
            Rect(t, 3, 35, 6, 5, p.B(1));
            // The one-pixel inset leaves a B(1) border around the head block.
            Rect(t, 4, 36, 4, 3, p.B(3));
            Rect(t, 11, 35, 9, 2, p.B(2));
            Rect(t, 11, 38, 6, 1, p.B(3));
            t.Set(20, 39, p.WarningRed); t.Set(21, 39, p.WarningRed);
        }

        // Blue-cross badge plate: grey badge, pale-green cross with
        // status-green edge marks.
        private static void PaintCross(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 24, 32, 16, 16, p.G(5));
            Frame(t, 24, 32, 16, 16, p.G(2), p.G(3), p.G(7), p.G(6));
            // The arms overlap at x 30..33, y 38..41, around the tile centre at (32, 40).
            Rect(t, 30, 35, 4, 10, p.PaleGreen); Rect(t, 27, 38, 10, 4, p.PaleGreen);
            // These recolour the bottom row of the vertical arm and the right column of the
            // horizontal arm.
            Rect(t, 30, 44, 4, 1, p.StatusGreen); Rect(t, 36, 38, 1, 4, p.StatusGreen);
        }

        // Chevron stamps: three stacked chevrons of two 1px strokes, the
        // top one darker.
        private static void PaintChevron(Shooter98Texture t, HellPalette p)
        {
            Rect(t, ChevU, 32, 16, 16, p.G(3));
            Frame(t, ChevU, 32, 16, 16, p.G(1), p.G(2), p.G(6), p.G(5));
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 6; k++)
                {
                    // Because of k/2 the stroke drops one row every two pixels, so it spans 6
                    // columns and 3 rows. The mirrored stroke at 13-k meets it in a V that points
                    // down, and the chevrons start 4 rows apart at rows 35, 39 and 43.
                    t.Set(ChevU + 2 + k, 32 + 3 + i * 4 + k / 2, i == 0 ? p.R(0) : p.R(2));
                    t.Set(ChevU + 13 - k, 32 + 3 + i * 4 + k / 2, i == 0 ? p.R(0) : p.R(2));
                }
        }

        // Industrial-label band: ink ticks between dark rule lines.
        private static void PaintLabel(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 0, 48, 32, 8, p.G(4));
            Rect(t, 0, 48, 32, 1, p.G(2)); Rect(t, 0, 55, 32, 1, p.G(7));
            for (int x = 3; x < 29; x += 5)
            { Rect(t, x, 50, 3, 4, p.B(1)); Rect(t, x + 1, 51, 1, 2, p.G(4)); }
        }

        // Brass cap: gold casing with a three-by-three grid of pips, each
        // with a bright corner and a lower highlight.
        private static void PaintBrass(Shooter98Texture t, HellPalette p)
        {
            Rect(t, 32, 48, 16, 16, p.C(5));
            Frame(t, 32, 48, 16, 16, p.C(3), p.C(4), p.C(7), p.C(6));
            for (int cy = 2; cy < 14; cy += 4)
                for (int cx = 2; cx < 14; cx += 4)
                {
                    // Pips start at 2, 6 and 10 within the cell, so the last one ends at 12 and
                    // stays inside the frame.
                    Rect(t, 32 + cx, 48 + cy, 3, 3, p.U(0));
                    t.Set(32 + cx, 48 + cy, p.B(0));
                    Rect(t, 32 + cx + 1, 48 + cy + 2, 2, 1, p.U(3));
                }
        }
    }
}
