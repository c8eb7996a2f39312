/*
 * Draws the Part Way HUD onto a Shooter98Raster using palette indices. The constructor resolves
 * its palette shades once and builds every sprite up front (two seven-segment digit sets, icons,
 * the hazard tile and three key tags), so DrawHud only fills and blits. DrawHud layers edge
 * flashes first, then the left badge, the right ammo plate and key tags, the message backing, and
 * finally the crosshair on top. The static Layout and rect helpers expose the same geometry
 * without needing an instance.
 */
using InternetCafeIdle;

namespace InternetCafeIdle
{
    /// <summary>Part Way's HUD: a health and armour badge at the bottom left, an ammo plate with
    /// weapon tabs at the bottom right and key tags beside it, stippled hurt and pickup flashes
    /// around the frame's edges, a message strip at the top and a bracket crosshair.</summary>
    public sealed class PartWayHud
    {
        public const int MinWidth = 320;
        public const int Margin = 4;
        public const int PlateH = 48;
        public const int PlateTop = 188;
        public const int BadgeW = 124;
        public const int AmmoW = 60;
        public const int MessageX = 8;
        public const int MessageY = 8;
        public const int MessageMaxW = 260;
        const int DigitW = 7;
        const int DigitH = 12;
        const int DigitPitch = 8;
        const int NumberW = 23;
        const int Steps = 10;
        const int ValuePerStep = 10;
        const int LowHealth = 25;
        const int LowAmmo = 8;
        /// <summary>
        /// '|' draws a 12-pixel bar, ':' a 9-pixel bar and '.' a gap, one column per character.
        /// </summary>
        const string Barcode = "|.:|:.||.:|.:||:.|";

        /// <summary>
        /// weaponSlots is clamped to 1..2, so 5 becomes 2 and 0 becomes 1.
        /// </summary>
        public PartWayHud(PartWayPalette palette, int weaponSlots = 2)
        {
            pal = palette;
            slots = System.Math.Max(1, System.Math.Min(2, weaponSlots));
            be0 = pal.Be(0);
            be1 = pal.Be(1);
            be3 = pal.Be(3);
            be4 = pal.Be(4);
            be5 = pal.Be(5);
            br3 = pal.Br(3);
            br4 = pal.Br(4);
            br5 = pal.Br(5);
            br6 = pal.Br(6);
            br7 = pal.Br(7);
            o0 = pal.O(0);
            o1 = pal.O(1);
            o2 = pal.O(2);
            o4 = pal.O(4);
            o5 = pal.O(5);
            lamp = pal.Lamp;
            warn = pal.Warning;
            // digits[0] lights segments in be0 and digits[1] in the warning colour; the style
            // argument of Number picks between them.
            digits[0] = DigitSet(be0);
            digits[1] = DigitSet(warn);
            pulse = pal.Tex(PulseRows);
            plate = pal.Tex(PlateRows);
            bolt = pal.Tex(BoltRows);
            infinite = pal.Tex(InfiniteRows);
            hazard = pal.Tex(HazardTile);
            // Tag i belongs to key bit i in DrawKeys.
            tags[0] = Tag(o2, o0, o5);
            tags[1] = Tag(pal.St(2), pal.St(0), pal.St(5));
            tags[2] = Tag(pal.Rd(1), pal.Rd(0), pal.Rd(4));
        }

        public static Shooter98GameHudLayout Layout(int width)
        {
            return new Shooter98GameHudLayout
            {
                MessageX = MessageX, MessageY = MessageY,
                MessageW = System.Math.Min(MessageMaxW, width - 16), BarTop = 186,
            };
        }

        public static (int, int, int, int) MessageRect(int width)
        {
            // The backing starts at (4, 5) and is 8 pixels wider than the message. At width 320,
            // MessageW is min(260, 304) = 260, giving 268 by 14.
            return (4, 5, Layout(width).MessageW + 8, 14);
        }

        public static (int, int, int, int) BadgeRect(int width)
        {
            return (Margin, PlateTop, BadgeW, PlateH);
        }

        public static (int, int, int, int) AmmoRect(int width)
        {
            // Right-aligned with the margin: at width 320 the plate starts at x 256.
            return (width - Margin - AmmoW, PlateTop, AmmoW, PlateH);
        }

        public void DrawHud(Shooter98Raster r, in Shooter98GameHudState s)
        {
            int width = r.Width;
            if (width < MinWidth)
            {
                throw new System.ArgumentOutOfRangeException("r", "PartWayHud needs a frame width of at least " + MinWidth);
            }
            DrawHurt(r, s.HurtTick);
            // The pickup flash is skipped while a hurt flash (ticks 0 to 2) is showing, so the two
            // never overlap.
            if (s.HurtTick < 0 || s.HurtTick > 2) { DrawPickup(r, s.PickupTick); }
            // Low health is 1 to 25; zero or below is not low, so an empty health bar keeps its
            // normal colours.
            bool low = s.Health > 0 && s.Health <= LowHealth;
            DrawBadge(r, Margin, PlateTop, in s, low);
            int ammoX = width - Margin - AmmoW;
            DrawAmmoPlate(r, ammoX, PlateTop, in s);
            DrawKeys(r, ammoX, PlateTop, s.Keys);
            if (s.Message)
            {
                (int mx, int my, int mw, int mh) = MessageRect(width);
                // Each extra line adds 8 rows, so three lines give 14 + 16 = 30.
                if (s.MessageLines > 1) { mh += (s.MessageLines - 1) * 8; }
                r.FillRect(mx, my, mw, mh, br7);
                r.FillRect(mx, my, 2, mh, o2);
                r.HLine(mx, my + mh - 1, mw, br5);
            }
            DrawCrosshair(r);
        }

        void DrawHurt(Shooter98Raster r, int hurtTick)
        {
            // The band narrows 16, 10, 4 over hurt ticks 0 to 2; any other tick, negative
            // included, draws nothing. The top and bottom strips span the full width and the side
            // strips fill only between them, so no corner is stippled twice.
            int band = hurtTick == 0 ? 16 : hurtTick == 1 ? 10 : hurtTick == 2 ? 4 : 0;
            if (band == 0) { return; }
            int w = r.Width;
            // The height is fixed at 240 rows whatever the raster's height.
            int h = 240;
            r.FillRectStipple(0, 0, w, band, warn);
            r.FillRectStipple(0, h - band, w, band, warn);
            r.FillRectStipple(0, band, band, h - 2 * band, warn);
            r.FillRectStipple(w - band, band, band, h - 2 * band, warn);
        }

        void DrawPickup(Shooter98Raster r, int pickupTick)
        {
            // Same four-strip frame as the hurt flash, 8 then 3 pixels wide, in the lamp colour.
            int band = pickupTick == 0 ? 8 : pickupTick == 1 ? 3 : 0;
            if (band == 0) { return; }
            int w = r.Width;
            int h = 240;
            byte c = pal.Lamp;
            r.FillRectStipple(0, 0, w, band, c);
            r.FillRectStipple(0, h - band, w, band, c);
            r.FillRectStipple(0, band, band, h - 2 * band, c);
            r.FillRectStipple(w - band, band, band, h - 2 * band, c);
        }

        void DrawBadge(Shooter98Raster r, int x, int y, in Shooter98GameHudState s, bool low)
        {
            Frame(r, x, y, BadgeW, PlateH, be1, be0, be5);
            r.FillRect(x + BadgeW / 2 - 10, y + 3, 20, 3, br7);
            r.HLine(x + BadgeW / 2 - 10, y + 6, 20, be4);
            // The lamp alternates every 3 pose ticks while health is low: lit on ticks 0 to 2,
            // dark on 3 to 5, and so on.
            bool blink = low && ((s.PoseTick / 3) & 1) == 0;
            r.FillRect(x + BadgeW - 12, y + 3, 5, 3, br7);
            if (blink) { r.FillRect(x + BadgeW - 11, y + 4, 3, 1, warn); }
            int wellX = x + 6, wellY = y + 8;
            Well(r, wellX, wellY, 20, 16, br7, be0, br6);
            // The hazard tile is 8 by 8 and wraps with & 7. The +2 shifts the stripe pattern by
            // two texels along each axis.
            for (int row = 0; row < 16; row++)
                for (int col = 0; col < 20; col++)
                    r.SetPixel(wellX + col, wellY + row, hazard.Texels[((row + 2) & 7) * 8 + ((col + 2) & 7)]);
            // A second dark well below the hazard well holds the barcode.
            r.FillRect(wellX, wellY + 19, 20, 16, be0);
            r.Rect(wellX - 1, wellY + 18, 22, 18, br7);
            for (int i = 0; i < Barcode.Length; i++)
            {
                if (Barcode[i] != '.')
                    r.VLine(wellX + 1 + i, wellY + 21, Barcode[i] == '|' ? 12 : 9, br7);
            }
            int healthY = y + 8, armourY = y + 27;
            r.Blit(pulse, x + 30, healthY + 4, 1, false, -1, false);
            DrawBar(r, x + 41, healthY + 14, s.Health, low ? warn : o1, low ? warn : o0, low ? pal.Rd(1) : o1);
            Number(r, x + 93, healthY, s.Health, low ? 1 : 0, true);
            r.Blit(plate, x + 30, armourY + 4, 1, false, -1, false);
            DrawBar(r, x + 41, armourY + 14, s.Armour, pal.St(1), pal.St(0), pal.St(1));
            Number(r, x + 93, armourY, s.Armour, 0, true);
        }

        void DrawBar(Shooter98Raster r, int x, int bottom, int value, byte lit, byte litTop, byte stipple)
        {
            // Each step stands for 10 points. A value of 47 gives 4 full steps and a stippled
            // fifth; 40 gives exactly 4 with no partial; 100 or more lights all 10; negatives
            // count as 0.
            int full = System.Math.Min(Steps, System.Math.Max(0, value) / ValuePerStep);
            bool partial = full < Steps && value > 0 && value % ValuePerStep != 0;
            for (int i = 0; i < Steps; i++)
            {
                // Steps grow from 3 to 11 rows tall and share a bottom line; each is 4 pixels wide
                // on a 5-pixel pitch.
                int h = StepHeight[i];
                int sx = x + i * 5;
                int sy = bottom - h + 1;
                if (i < full)
                {
                    r.FillRect(sx, sy, 4, h, lit);
                    r.HLine(sx, sy, 4, litTop);
                }
                else if (i == full && partial)
                {
                    r.FillRect(sx, sy, 4, h, br5);
                    r.FillRectStipple(sx, sy, 4, h, stipple);
                }
                else
                {
                    r.FillRect(sx, sy, 4, h, br5);
                    r.HLine(sx, sy, 4, br4);
                }
            }
        }

        void DrawAmmoPlate(Shooter98Raster r, int x, int y, in Shooter98GameHudState s)
        {
            Frame(r, x, y, AmmoW, PlateH, o2, o0, o5);
            Rivet(r, x + 3, y + 3);
            Rivet(r, x + AmmoW - 6, y + 3);
            Rivet(r, x + 3, y + PlateH - 6);
            Rivet(r, x + AmmoW - 6, y + PlateH - 6);
            for (int i = 0; i < 3; i++)
                r.FillRect(x + 45 + i * 4, y + 8, 2, 11, br7);
            for (int slot = 0; slot < slots; slot++)
                Tab(r, x + 6 + slot * 19, y + 7, slot + 1, (s.SlotsOwned & (1 << slot)) != 0, s.Slot == slot + 1);
            int wellX = x + 6, wellY = y + 25;
            Well(r, wellX, wellY, 48, 16, br7, o0, o5);
            // Negative ammo shows the infinity sign and skips the bolt and digits.
            if (s.Ammo < 0)
            {
                r.Blit(infinite, wellX + NumberW + 4, wellY + 4, 1, false, -1, false);
                return;
            }
            bool empty = s.Ammo == 0;
            // At 1 to 8 rounds the digits stay in the warning colour. At 0 they alternate every 4
            // pose ticks between warning and normal.
            bool warnDigits = s.Ammo <= LowAmmo && (!empty || ((s.PoseTick / 4) & 1) == 0);
            r.Blit(bolt, wellX + 7, wellY + 3, 1, false, -1, false);
            Number(r, wellX + NumberW, wellY, s.Ammo, warnDigits ? 1 : 0, false);
        }

        void Tab(Shooter98Raster r, int x, int y, int number, bool owned, bool selected)
        {
            r.Rect(x - 1, y - 1, 18, 15, br7);
            if (selected) { r.BevelBox(x, y, 16, 13, lamp, be0, o4); }
            else if (owned) { r.BevelBox(x, y, 16, 13, be1, be0, be5); }
            else { r.FillRect(x, y, 16, 13, br6); }
            byte ink = selected ? br7 : owned ? br6 : br4;
            // Micro holds 3 by 5 glyphs as 15 characters, row by row, with each '#' drawn as a 2
            // by 2 block; number 1 or 2 indexes it directly.
            string glyph = Micro[number];
            for (int row = 0; row < 5; row++)
                for (int col = 0; col < 3; col++)
                    if (glyph[row * 3 + col] == '#')
                        r.FillRect(x + 5 + col * 2, y + 1 + row * 2, 2, 2, ink);
        }

        void DrawKeys(Shooter98Raster r, int plateX, int y, int keys)
        {
            // Tags stack leftward from the ammo plate, 11 pixels apart, in bit order. Only held
            // keys take a place, so holding keys 0 and 2 puts them at offsets 11 and 22 with no
            // gap.
            int shown = 0;
            for (int i = 0; i < tags.Length; i++)
            {
                if ((keys & (1 << i)) != 0)
                {
                    shown++;
                    r.Blit(tags[i], plateX - 3 - shown * 11, y + PlateH - 13, 1, false, -1, false);
                }
            }
        }

        void Number(Shooter98Raster r, int windowX, int windowY, int value, int style, bool drawWell)
        {
            if (drawWell)
            {
                // The recessed window is 27 pixels wide; the digits start 2 pixels inside it.
                Well(r, windowX, windowY, 27, 16, br7, be0, br6);
                windowX += 2;
            }
            // The value is clamped to 0..999. Leading zeros become the blank digit 10, but the
            // ones place always shows: 7 draws blank, blank, 7; 0 draws blank, blank, 0; 105 keeps
            // its middle 0.
            value = System.Math.Max(0, System.Math.Min(999, value));
            Shooter98Texture[] set = digits[style];
            for (int i = 0; i < 3; i++)
            {
                int place = i == 0 ? 100 : i == 1 ? 10 : 1;
                int digit = value < place && place > 1 ? 10 : value / place % 10;
                r.Blit(set[digit], windowX + i * DigitPitch, windowY + 2, 1, false, -1, false);
            }
        }

        public void DrawCrosshair(Shooter98Raster r)
        {
            int cx = r.Width / 2;
            // Centred on the raster's horizon row rather than the frame's middle.
            int cy = (int)r.HorizonY;
            // Each corner is drawn first in br7, offset one pixel outward on both axes, then in
            // be0 at the true centre, leaving a one-pixel outline behind every bracket.
            for (int sy = -1; sy <= 1; sy += 2)
                for (int sx = -1; sx <= 1; sx += 2)
                    BracketCorner(r, cx + sx, cy + sy, sx, sy, br7);
            for (int sy = -1; sy <= 1; sy += 2)
                for (int sx = -1; sx <= 1; sx += 2)
                    BracketCorner(r, cx, cy, sx, sy, be0);
            r.SetPixel(cx, cy, lamp);
        }

        static void BracketCorner(Shooter98Raster r, int cx, int cy, int sx, int sy, byte c)
        {
            // Each corner sits 5 pixels out along both axes, with two 3-pixel arms pointing back
            // toward the centre.
            int x = cx + sx * 5;
            int y = cy + sy * 5;
            for (int i = 0; i < 3; i++)
            {
                r.SetPixel(x - sx * i, y, c);
                r.SetPixel(x, y - sy * i, c);
            }
        }

        void Frame(Shooter98Raster r, int x, int y, int w, int h, byte face, byte light, byte dark)
        {
            // The bevelled face is inset by one pixel, and the br7 outline skips the four corner
            // pixels, giving the frame clipped corners.
            r.BevelBox(x + 1, y + 1, w - 2, h - 2, face, light, dark);
            r.HLine(x + 1, y, w - 2, br7);
            r.HLine(x + 1, y + h - 1, w - 2, br7);
            r.VLine(x, y + 1, h - 2, br7);
            r.VLine(x + w - 1, y + 1, h - 2, br7);
        }

        static void Well(Shooter98Raster r, int x, int y, int w, int h, byte face, byte lit, byte shade)
        {
            // The shade goes on the top and left edges and the lit colour on the bottom and right,
            // one pixel outside the fill, so the well looks recessed.
            r.FillRect(x, y, w, h, face);
            r.HLine(x - 1, y - 1, w + 2, shade);
            r.VLine(x - 1, y, h, shade);
            r.HLine(x - 1, y + h, w + 2, lit);
            r.VLine(x + w, y, h, lit);
        }

        void Rivet(Shooter98Raster r, int x, int y)
        {
            r.FillRect(x, y, 3, 3, o4);
            r.SetPixel(x, y, o0);
            r.HLine(x, y + 2, 3, o5);
        }

        /// <summary>Digits 0-9 with their unlit segments behind them; index 10 is a blank with
        /// only the unlit segments.</summary>
        Shooter98Texture[] DigitSet(byte lit)
        {
            Shooter98Texture[] set = new Shooter98Texture[11];
            for (int d = 0; d <= 10; d++)
            {
                Shooter98Texture t = new Shooter98Texture(DigitW, DigitH, 255);
                // All seven segments are first painted unlit in br5, then the digit's lit segments
                // are drawn over them. Bit seg of Segments[d] selects SegmentRects[seg].
                for (int seg = 0; seg < 7; seg++) { FillSegment(t, seg, br5); }
                if (d < 10)
                {
                    for (int seg = 0; seg < 7; seg++)
                        if ((Segments[d] & (1 << seg)) != 0) { FillSegment(t, seg, lit); }
                }
                t.RefreshKey();
                set[d] = t;
            }
            return set;
        }

        static void FillSegment(Shooter98Texture t, int seg, byte c)
        {
            int[] rect = SegmentRects[seg];
            t.FillRect(rect[0], rect[1], rect[2], rect[3], c);
        }

        Shooter98Texture Tag(byte face, byte light, byte dark)
        {
            return Shooter98Texture.FromRows(TagRows, new Shooter98PixelLegend().MapClear('.')
                .Map('o', br7).Map('k', face).Map('l', light).Map('d', dark));
        }

        /// <summary>
        /// Step heights in rows for the ten bar steps, from left to right.
        /// </summary>
        static readonly int[] StepHeight = { 3, 4, 5, 5, 6, 7, 8, 9, 10, 11 };

        /// <summary>Each of the seven segments as [x, y, w, h] inside a digit cell.</summary>
        static readonly int[][] SegmentRects =
        {
            new[] { 1, 0, 5, 2 }, new[] { 5, 1, 2, 5 }, new[] { 5, 6, 2, 5 },
            new[] { 1, 10, 5, 2 }, new[] { 0, 6, 2, 5 }, new[] { 0, 1, 2, 5 },
            new[] { 1, 5, 5, 2 },
        };

        /// <summary>
        /// One mask per digit 0 to 9; bit n selects SegmentRects[n].
        /// </summary>
        static readonly int[] Segments = { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };

        /// <summary>
        /// 8 by 8 tile in which each row shifts the run of B characters one place right, wrapping
        /// around.
        /// </summary>
        static readonly string[] HazardTile =
        {
            "BBBBhhhh", "hBBBBhhh", "hhBBBBhh", "hhhBBBBh", "hhhhBBBB", "BhhhhBBB", "BBhhhhBB", "BBBhhhhB",
        };

        static readonly string[] Micro =
        {
            "####.##.##.####", ".#.##..#..#.###", "###..#####..###", "###..#.##..####", "#.##.####..#..#",
            "####..###..####", "####..####.####", "###..#.#..#..#.", "####.#####.####", "####.####..####",
        };

        static readonly string[] PulseRows =
        {
            "...qqq...", "...q.q...", "...q.q...", "qqqq.q.qq", ".....q...", ".....q...", "......q..",
        };

        static readonly string[] PlateRows =
        {
            ".hhhhhhh.", "hJJJJJJJh", "hJKKKKKJh", "hJKLLLKJh", ".hJKKKJh.", "..hJKJh..", "...hhh...",
        };

        static readonly string[] BoltRows =
        {
            "..11111..", ".1122233.", ".1222333.", "..11333..", "...323...",
            "...151...", "...323...", "...151...", "...323...", "....5....",
        };

        static readonly string[] InfiniteRows =
        {
            ".1111.....1111.", "11..11...11..11", "11...11.11...11", "11....111....11",
            "11...11.11...11", "11..11...11..11", ".1111.....1111.",
        };

        static readonly string[] TagRows =
        {
            ".ooooooo.", "ollllllko", "olkkookdo", "olkkkkkdo", "olkkkkkdo",
            "olkkkkkdo", "olkkkkkdo", "oddddddko", ".ooooooo.",
        };

        readonly PartWayPalette pal;

        readonly int slots; // 1..2
        readonly byte be0, be1, be3, be4, be5;
        readonly byte br3, br4, br5, br6, br7;
        readonly byte o0, o1, o2, o4, o5;
        readonly byte lamp, warn;

        /// <summary>
        /// Indexed by the style argument of Number.
        /// </summary>
        readonly Shooter98Texture[][] digits = new Shooter98Texture[2][];
        readonly Shooter98Texture pulse, plate, bolt, infinite;
        readonly Shooter98Texture hazard;
        readonly Shooter98Texture[] tags = new Shooter98Texture[3];
    }
}
