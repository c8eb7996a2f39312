/*
 * Paints a 64×64 texture atlas of small weapon decals from one palette. Build creates the texture
 * filled with the background p.St(4), then runs one painter per atlas region. The regions are
 * placed by the public U/V constants, which the weapon meshes also use to map each decal. Every
 * painter writes only inside its own rectangle, so the regions do not overlap and the painters
 * could run in any order. Within a painter, later writes overwrite earlier ones, so the order of
 * steps inside it decides which colours show.
 */
using System;

namespace InternetCafeIdle
{
    public static class PartWayWeaponAtlas
    {
        /// <summary>
        /// Texel origins of the atlas regions: two 32×16 plates in the left column, two 32×8 strips
        /// at the top right, four 16×16 tiles across row 16, and the wheel tile at (32,32); rows 48
        /// to 63 keep the background.
        /// </summary>
        public const int PlateU = 0, PlateV = 0, PlateW = 32, PlateH = 16;
        public const int HazU = 32, HazV = 0;
        public const int RubU = 32, RubV = 8;
        /// <summary>
        /// Both the hazard and rubber strips use this size, so the weapon meshes give both the same
        /// U and V extent.
        /// </summary>
        public const int StripW = 32, StripH = 8;
        public const int EmbU = 0, EmbV = 16;
        public const int LabU = 16, LabV = 16;
        public const int AidU = 32, AidV = 16;
        public const int VentU = 48, VentV = 16;
        /// <summary>
        /// Edge length of every square tile: emblem, label, aid, vent and wheel.
        /// </summary>
        public const int S = 16;
        public const int PanU = 0, PanV = 32;
        public const int WheelU = 32, WheelV = 32;

        /// <summary>
        /// Any atlas texel that no painter covers keeps the background colour given to the
        /// constructor.
        /// </summary>
        public static Shooter98Texture Build(PartWayPalette p)
        {
            var t = new Shooter98Texture(64, 64, p.St(4));
            PaintPlate(t, p);
            PaintHazard(t, p);
            PaintRubber(t, p);
            PaintEmblem(t, p);
            PaintLabel(t, p);
            PaintAid(t, p);
            PaintVent(t, p);
            PaintPanel(t, p);
            PaintWheel(t, p);
            // RefreshKey runs once, after the last painter; a texel written after this call would
            // not be there when it ran.
            t.RefreshKey();
            return t;
        }

        private static void Rect(Shooter98Texture t, int x, int y, int w, int h, byte c)
        {
            t.FillRect(x, y, w, h, c);
        }

        /// <summary>
        /// Draws a one-texel frame. The edges are drawn top, left, bottom, right, so left wins the
        /// top-left corner, bottom wins the bottom-left, and right wins both right corners.
        /// </summary>
        private static void Bevel(Shooter98Texture t, int u, int v, int w, int h,
            byte top, byte left, byte bottom, byte right)
        {
            Rect(t, u, v, w, 1, top);
            Rect(t, u, v, 1, h, left);
            Rect(t, u, v + h - 1, w, 1, bottom);
            Rect(t, u + w - 1, v, 1, h, right);
        }

        /// <summary>
        /// Each coordinate pair marks one rivet: a light texel at the pair and a dark one
        /// diagonally down-right, so no pair may sit on the region's last row or column.
        /// </summary>
        private static void Rivets(Shooter98Texture t, int u, int v, int[][] at, byte light, byte dark)
        {
            foreach (var c in at)
            {
                t.Set(u + c[0], v + c[1], light);
                t.Set(u + c[0] + 1, v + c[1] + 1, dark);
            }
        }

        private static void PaintPlate(Shooter98Texture t, PartWayPalette p)
        {
            Rect(t, PlateU, PlateV, PlateW, PlateH, p.St(2));
            Bevel(t, PlateU, PlateV, PlateW, PlateH, p.St(0), p.St(1), p.St(5), p.St(4));
            // Two-texel centre seam, dark then light. It starts at row 1 and stops two rows early,
            // so the bevel's top and bottom edges stay intact.
            Rect(t, PlateU + 15, PlateV + 1, 1, PlateH - 2, p.St(4));
            Rect(t, PlateU + 16, PlateV + 1, 1, PlateH - 2, p.St(1));
            for (int y = 2; y < PlateH - 2; y++)
                for (int x = 2; x < PlateW - 2; x++)
                {
                    // The speckle pass skips the seam columns so they keep their colours.
                    if (x == 15 || x == 16) continue;
                    // Scatters level-5 dither cells. For example, x=5, y=2 gives (35+10)%11=1,
                    // which is below 2, so k=5; x=4, y=2 gives 5, so k=0.
                    int k = (x * 7 + y * 5) % 11 < 2 ? 5 : 0;
                    if (Shooter98Dither.On(x + 3, y + 1, k)) t.Set(PlateU + x, PlateV + y, p.St(3));
                }
            Rivets(t, PlateU, PlateV, new[]
            {
                new[] { 3, 3 }, new[] { 12, 3 }, new[] { 19, 3 }, new[] { 28, 3 },
                new[] { 3, 12 }, new[] { 12, 12 }, new[] { 19, 12 }, new[] { 28, 12 },
            }, p.St(0), p.St(5));
        }

        private static void PaintHazard(Shooter98Texture t, PartWayPalette p)
        {
            // Diagonal stripes four texels wide with a period of 8: x+y=0..3 gives p.O(2) and
            // x+y=4..7 gives p.Br(6).
            for (int y = 0; y < StripH; y++)
                for (int x = 0; x < StripW; x++)
                    t.Set(HazU + x, HazV + y, ((x + y) & 7) < 4 ? p.O(2) : p.Br(6));
            // The top and bottom rows are overwritten after the stripes to edge the strip.
            Rect(t, HazU, HazV, StripW, 1, p.Br(7));
            Rect(t, HazU, HazV + StripH - 1, StripW, 1, p.Br(7));
        }

        private static void PaintRubber(Shooter98Texture t, PartWayPalette p)
        {
            Rect(t, RubU, RubV, StripW, StripH, p.Br(4));
            // Vertical ribbing with a period of 4 columns: x%4==0 gives p.Br(6), 1 gives p.Br(3),
            // and 2 and 3 keep p.Br(4). It covers only rows 1 to 6, so the edge rows drawn next
            // own rows 0 and 7.
            for (int x = 0; x < StripW; x++)
            {
                byte c = (x & 3) == 0 ? p.Br(6) : (x & 3) == 1 ? p.Br(3) : p.Br(4);
                Rect(t, RubU + x, RubV + 1, 1, StripH - 2, c);
            }
            Rect(t, RubU, RubV, StripW, 1, p.Br(6));
            Rect(t, RubU, RubV + StripH - 1, StripW, 1, p.Br(7));
        }

        /// <summary>
        /// A 16×16 character grid read as [row][column]. Each string needs at least S characters
        /// and there must be S rows, or PaintEmblem indexes out of range.
        /// </summary>
        private static readonly string[] EmblemRows =
        {
            "EEEEEEEEEEEEEEEE",
            "ECCCCCCCCCCCCCCE",
            "ECCCCCCCCCCCCCCE",
            "ECCCCCCCgggggggE",
            "ECCCCCCCgCCCCCCE",
            "ECCCCCCCgCCCCCCE",
            "ECCCCCCgCCCCCCCE",
            "ECCCCCCgCCCCCCCE",
            "ECgCCCgCCCCCCCCE",
            "ECCgCCgCCCCCCCCE",
            "ECCCggCCCCCCCCCE",
            "ECCCggCCCCCCCCCE",
            "ECCCgCCCCCCCCCCE",
            "ECCCgCCCCCCCCCCE",
            "ECCCCCCCCCCCCCCE",
            "EEEEEEEEEEEEEEEE",
        };

        private static void PaintEmblem(Shooter98Texture t, PartWayPalette p)
        {
            for (int r = 0; r < S; r++)
                for (int c = 0; c < S; c++)
                {
                    char k = EmblemRows[r][c];
                    // 'g' maps to p.Br(7) and 'E' to p.O(4). Any other character is fill, p.O(1)
                    // in rows 0 to 2 and p.O(2) below.
                    byte b = k == 'g' ? p.Br(7) : (k == 'E' ? p.O(4) : (r < 3 ? p.O(1) : p.O(2)));
                    t.Set(EmbU + c, EmbV + r, b);
                }
        }

        private static void PaintLabel(Shooter98Texture t, PartWayPalette p)
        {
            Rect(t, LabU, LabV, S, S, p.Be(1));
            Bevel(t, LabU, LabV, S, S, p.Be(0), p.Be(0), p.Be(4), p.Be(4));
            // A three-row band across rows 11 to 13, inside the one-texel bevel.
            Rect(t, LabU + 1, LabV + S - 5, S - 2, 3, p.O(2));
            Rect(t, LabU + 2, LabV + 4, 3, 5, p.St(1));
            Rect(t, LabU + 5, LabV + 5, 9, 3, p.St(3));
            // Dark ticks at x=6, 8, 10 and 12 cut through the bar drawn at rows 5 to 7.
            for (int x = 6; x < S - 2; x += 2)
                Rect(t, LabU + x, LabV + 5, 1, 3, p.St(5));
        }

        private static void PaintAid(Shooter98Texture t, PartWayPalette p)
        {
            Rect(t, AidU, AidV, S, S, p.Rd(1));
            Bevel(t, AidU, AidV, S, S, p.Rd(0), p.Rd(0), p.Rd(4), p.Rd(4));
            // The two arms cross at texels 6 to 9 on each axis, each running from 2 to 13.
            Rect(t, AidU + 6, AidV + 2, 4, S - 4, p.Be(0));
            Rect(t, AidU + 2, AidV + 6, S - 4, 4, p.Be(0));
            // Shade drawn over the cross: column 9 for the full height, and row 9 from x=6 to 13.
            Rect(t, AidU + 9, AidV + 2, 1, S - 4, p.Be(2));
            Rect(t, AidU + 6, AidV + 9, S - 8, 1, p.Be(2));
        }

        private static void PaintVent(Shooter98Texture t, PartWayPalette p)
        {
            Rect(t, VentU, VentV, S, S, p.St(4));
            Bevel(t, VentU, VentV, S, S, p.St(2), p.St(2), p.St(6), p.St(6));
            // Slots start at y=2, 5, 8 and 11. Each is two dark rows and one light row, so the
            // last slot ends at row 13 and row 14 stays p.St(4) above the bevel.
            for (int y = 2; y < S - 2; y += 3)
            {
                Rect(t, VentU + 2, VentV + y, S - 4, 2, p.St(7));
                Rect(t, VentU + 2, VentV + y + 2, S - 4, 1, p.St(2));
            }
        }

        private static void PaintPanel(Shooter98Texture t, PartWayPalette p)
        {
            Rect(t, PanU, PanV, 32, 16, p.Be(2));
            Bevel(t, PanU, PanV, 32, 16, p.Be(0), p.Be(1), p.Be(5), p.Be(4));
            Rect(t, PanU + 15, PanV + 1, 1, 14, p.Be(4));
            Rect(t, PanU + 16, PanV + 1, 1, 14, p.Be(1));
            // An accent band of two p.O(2) rows at 11 to 12, then one p.O(5) row at 13, drawn
            // before the speckle. The speckle stops at row 9, so it never reaches the band.
            Rect(t, PanU + 1, PanV + 11, 30, 2, p.O(2));
            Rect(t, PanU + 1, PanV + 13, 30, 1, p.O(5));
            for (int y = 2; y < 10; y++)
                for (int x = 2; x < 30; x++)
                {
                    if (x == 15 || x == 16) continue;
                    // Same scheme as the plate, with other constants. For example, x=4, y=2 gives
                    // (20+6)%13=0, so k=4.
                    int k = (x * 5 + y * 3) % 13 < 2 ? 4 : 0;
                    if (Shooter98Dither.On(x + 1, y + 2, k)) t.Set(PanU + x, PanV + y, p.Be(3));
                }
            // The second rivet row is at y=8, so its dark texels land on row 9, above the band.
            Rivets(t, PanU, PanV, new[]
            {
                new[] { 3, 3 }, new[] { 12, 3 }, new[] { 19, 3 }, new[] { 28, 3 },
                new[] { 3, 8 }, new[] { 12, 8 }, new[] { 19, 8 }, new[] { 28, 8 },
            }, p.Be(0), p.Be(5));
        }

        private static void PaintWheel(Shooter98Texture t, PartWayPalette p)
        {
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // The centre 7.5 puts the middle between texels 7 and 8, so the 16 texel
                    // centres lie symmetrically around it.
                    double cx = x - 7.5, cy = y - 7.5;
                    double r = Math.Sqrt(cx * cx + cy * cy);
                    double ang = Math.Atan2(cy, cx) * 180.0 / Math.PI;
                    byte b;
                    // Concentric rings by radius: rim p.St(5) from 7.2 outward, lip p.St(4) from
                    // 6.2, hub p.St(7) below 1.2, inner ring p.St(1) below 2.8, and p.St(2)
                    // between.
                    if (r >= 7.2) b = p.St(5);
                    else if (r >= 6.2) b = p.St(4);
                    else if (r < 1.2) b = p.St(7);
                    else if (r < 2.8) b = p.St(1);
                    else b = p.St(2);
                    // Folds the angle into [0,60). C# % keeps the sign of negative Atan2 angles,
                    // so 60 is added before the second %. The result gives the pattern six-fold
                    // symmetry.
                    double aMod = ((ang % 60.0) + 60.0) % 60.0;
                    // Rotates each sector so its middle (30°) lies on the axis, then measures from
                    // the point at radius 4.6. For texel (11,10): cx=3.5, cy=2.5, r≈4.30,
                    // aMod≈35.5, ax≈-0.32, ay≈0.41. Then ax²+ay²≈0.27<2.6, so it is a hole.
                    double ax = r * Math.Cos((aMod - 30.0) * Math.PI / 180.0) - 4.6;
                    double ay = r * Math.Sin((aMod - 30.0) * Math.PI / 180.0);
                    bool hole = r > 2.8 && r < 6.2 && ax * ax + ay * ay < 2.6;
                    // Spoke marks lie where aMod is below 3.2°, at the start of each sector,
                    // between radii 4.0 and 5.6.
                    bool spoke = r > 2.8 && r < 6.2 && Math.Abs(aMod) < 3.2 && r > 4.0 && r < 5.6;
                    // A hole takes priority over a spoke, and both override the ring colour.
                    if (hole) b = p.St(7);
                    else if (spoke) b = p.O(1);
                    t.Set(WheelU + x, WheelV + y, b);
                }
        }
    }
}
