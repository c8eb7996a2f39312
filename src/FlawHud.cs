/*
 * Draws a fixed status bar on rows 208–239 of a byte-coloured raster, plus screen washes, a
 * message backing and a crosshair. The constructor bakes the digits, numerals, icons and both
 * medallion states from the string patterns at the bottom. The stone bar depends on width, so Load
 * bakes it and rebuilds it only when the width changes. Compute derives every coordinate from the
 * width alone, and Layout republishes part of them for the shared compositor. Each frame DrawHud
 * washes the view above the bar, copies the baked bar rows in, then blits wells, numbers, plaques
 * and the crosshair on top, so later draws cover earlier ones.
 */
using System;

#nullable enable

namespace InternetCafeIdle
{
    #region FlawHud

    /// <summary>
    /// The Flaw software-raster status bar: a brass medallion with the hexagram sigil set above a carved
    /// stone bar, with health and armour wells on the left, the weapon plaques and ammo well on the right.
    /// Health in bone, with the low-health blink in red.
    ///
    /// The sprites are pixel-string patterns baked to textures once. The medallion is baked in both
    /// states up front; the bar is baked once per width and copied row by row each frame.
    /// </summary>
    public sealed class FlawHud
    {
        /// <summary>
        /// Narrowest width a bar is baked at. Load raises any smaller width to this, so the bar is
        /// then wider than the frame and only the left frameW texels of each row are copied.
        /// </summary>
        public const int MinWidth = 320;
        /// <summary>
        /// BuildBar lays rows 0–4 as the rim, 5–17 and 19–31 as the two stone courses and row 18 as
        /// the rule between them.
        /// </summary>
        public const int BarHeight = 32;
        /// <summary>How far the medallion rises above the bar's top.</summary>
        public const int MedallionRise = 12;
        /// <summary>
        /// BuildMedallion reads this many characters from each of this many rows of MedallionRows,
        /// so the pattern must be at least this large.
        /// </summary>
        public const int MedallionW = 33;
        public const int MedallionH = 44;
        /// <summary>
        /// A HurtTick of 0, 1 or 2 counts as hurting; a negative tick means no flash.
        /// </summary>
        public const int HurtFlashTicks = 3;
        /// <summary>The use prompt's distance above the layout's bar top.</summary>
        public const int UsePromptAbove = 40;
        /// <summary>
        /// The pickup wash lasts ticks 0 and 1, and only while no hurt wash is showing.
        /// </summary>
        public const int PickupFlashTicks = 2;
        /// <summary>
        /// Inclusive thresholds: health at 25 or below blinks, and ammo at 3 or below turns red.
        /// </summary>
        public const int LowHealth = 25;
        public const int LowAmmo = 3;

        private const int Margin = 6;
        private const int GroupGap = 4;
        /// <summary>
        /// Numbers start 20 px into a well, and three digits end at 20 + 2*8 + 7 = 43, inside the
        /// 48-px width.
        /// </summary>
        private const int WellW = 48;
        private const int WellH = 22;
        private const int WellFromBar = 6;
        private const int SlotW = 17;
        private const int SlotH = 20;
        private const int SlotGap = 2;
        private const int DigitW = 7;
        private const int DigitH = 11;
        /// <summary>
        /// Digits are 7 wide but advance 8, leaving one blank column between them.
        /// </summary>
        private const int DigitStep = 8;

        private readonly FlawPalette pal;
        private readonly Shooter98Texture flask;
        private readonly Shooter98Texture plate;
        private readonly Shooter98Texture bolt;
        private readonly Shooter98Texture shells;
        private readonly Shooter98Texture ember;
        private readonly Shooter98Texture infinity;
        /// <summary>
        /// Each array is indexed by digit value 0–9, and Number uses one array per call to colour a
        /// whole value.
        /// </summary>
        private readonly Shooter98Texture[] bone = new Shooter98Texture[10];
        private readonly Shooter98Texture[] boneDim = new Shooter98Texture[10];
        private readonly Shooter98Texture[] red = new Shooter98Texture[10];
        private readonly Shooter98Texture[] redDark = new Shooter98Texture[10];
        /// <summary>
        /// Index is slot*3 + state, where state 0 is unowned, 1 is owned and 2 is selected. Slot 0
        /// shows one stroke and slot 2 shows three.
        /// </summary>
        private readonly Shooter98Texture[] numerals = new Shooter98Texture[9];
        private Shooter98Texture? medallionEmpty;
        private Shooter98Texture? medallionHeld;
        /// <summary>
        /// barWidth is also the source row stride for the per-frame copy, and it stays at MinWidth
        /// for narrower frames.
        /// </summary>
        private Shooter98Texture? bar;
        private int barWidth;
        /// <summary>
        /// Medallion row where the sigil's first row lands; its 23 rows end at row 33 of the 44.
        /// </summary>
        private const int SigilY = 11;

        /// <summary>
        /// Everything here bakes up front so DrawHud only has to blit. An unknown character in the
        /// medallion or sigil patterns throws during construction.
        /// </summary>
        public FlawHud(FlawPalette palette)
        {
            pal = palette ?? throw new ArgumentNullException(nameof(palette));
            for (int d = 0; d < 10; d++)
            {
                // Each digit is two-tone: the first colour covers rows 0–5 and the second covers
                // rows 6–10.
                bone[d] = Digit(Digits[d], pal.Bn(0), pal.Bn(2));        // white crest down to the shadow
                boneDim[d] = Digit(Digits[d], pal.Bn(5), pal.Bn(6));
                red[d] = Digit(Digits[d], pal.SigilRed, pal.Bl(0));
                redDark[d] = Digit(Digits[d], pal.Bl(2), pal.Bl(4));
            }

            // Slot i gets i+1 strokes in three colours, stored side by side so Plaque can index
            // slot*3+state.
            for (int i = 0; i < 3; i++)
            {
                numerals[i * 3] = Numeral(i + 1, pal.Pu(3));             // unbought: shadow violet
                numerals[i * 3 + 1] = Numeral(i + 1, pal.Bn(3));         // bought: silver
                numerals[i * 3 + 2] = Numeral(i + 1, pal.Bn(0));         // on the plate: white
            }

            flask = pal.Tex(FlaskRows);
            plate = pal.Tex(PlateRows);
            bolt = pal.Tex(BoltRows);
            // The shell icon is the single-shell pattern drawn twice with a one-pixel gap.
            shells = Pair(pal.Tex(ShellRows));
            ember = pal.Tex(EmberRows);
            infinity = Mono(InfinityRows, pal.Bn(1));                    // silver
            medallionEmpty = BuildMedallion(false);
            medallionHeld = BuildMedallion(true);
        }

        /// <summary>
        /// The bar's geometry at a viewport width. Every coordinate is derived here and nowhere else.
        /// </summary>
        public static void Compute(int width, out FlawHudGeometry g)
        {
            // Starting from default leaves any field not set below at zero.
            g = default;

            g.Width = width;
            // The bar top is 208 at every width, so the raster needs at least 240 rows for
            // DrawHud's row copy.
            g.BarTop = 208;
            // At width 320 the medallion sits at x 144 with its top at 196, rising 12 rows above
            // the bar.
            g.MedallionX = width / 2 - MedallionW / 2;
            g.MedallionTop = g.BarTop - MedallionRise;
            g.WellY = g.BarTop + WellFromBar;
            g.WellW = WellW;
            g.WellH = WellH;
            g.HealthX = Margin;
            // At width 320 the health and armour wells start at x 6 and 58, and the ammo well
            // starts at 266 against the right margin.
            g.ArmourX = g.HealthX + WellW + GroupGap;
            g.AmmoX = width - Margin - WellW;
            g.SlotW = SlotW;
            g.SlotH = SlotH;
            g.SlotStep = SlotW + SlotGap;
            // Three plaques span 3*19 - 2 = 55 px and end one pixel plus the group gap left of the
            // ammo well: at width 320 that gives 266 - 4 - 1 - 55 = 206.
            g.SlotsX = g.AmmoX - GroupGap - 1 - (3 * g.SlotStep - SlotGap);
            // Centres the 20-row plaques in the 32-row bar, one row low: 208 + 6 + 1 = 215.
            g.SlotsY = g.BarTop + (BarHeight - SlotH) / 2 + 1;
            g.MessageX = Margin + 2; g.MessageY = Margin;
            // Clamps the inner width to 64–280: width 320 gives 280, 100 gives 84, and 60 gives
            // 64.
            g.MessageW = Math.Min(Math.Max(64, width - 2 * (Margin + 2)), 280);
            g.MessageH = DigitH;
        }

        /// <summary>The shared raster HUD's layout record, computed once per width. Game-agnostic: the
        /// compositor reads it, never Flaw's geometry type.</summary>
        public static Shooter98GameHudLayout Layout(int width)
        {
            Compute(width, out var g);
            return new Shooter98GameHudLayout
            {
                MessageX = g.MessageX,
                MessageY = g.MessageY,
                MessageW = g.MessageW,
                // The prompt is placed against the medallion's top so it stays clear of the medallion.
                BarTop = g.MedallionTop,
                UsePromptAbove = UsePromptAbove,
            };
        }

        /// <summary>
        /// Calling again with the same clamped width keeps the existing texture.
        /// </summary>
        public void Load(int width)
        {
            if (width < MinWidth) width = MinWidth;
            if (bar == null || barWidth != width)
            {
                bar = BuildBar(width);
                barWidth = width;
            }
        }

        /// <summary>
        /// Loads the bar by itself when the frame width differs from the baked one, so an explicit
        /// Load is optional.
        /// </summary>
        public void DrawHud(Shooter98Raster r, in Shooter98GameHudState s)
        {
            int frameW = r.Width;

            if (bar == null || barWidth != frameW) Load(frameW);

            Compute(frameW, out var g);

            // A hurt flash suppresses the pickup wash and also forces the health well's rim hot.
            bool hurting = s.HurtTick >= 0 && s.HurtTick < HurtFlashTicks;
            if (hurting) HurtWash(r, g.BarTop);
            else if (s.PickupTick >= 0 && s.PickupTick < PickupFlashTicks)
            {
                // Level 4 applies on the first pickup tick and 2 on the second. Both washes only
                // touch rows 0 to BarTop-1, leaving the bar rows to the copy below.
                PickupWash(r, g.BarTop, s.PickupTick == 0 ? 4 : 2);
            }

            // Copies bar row y, starting at y*barWidth, into frame row BarTop+y, frameW texels at
            // a time. This overwrites the scene there, so it must come before any HUD sprite.
            for (int y = 0; y < BarHeight; y++)
                Array.Copy(bar!.Texels, y * barWidth, r.Color, (g.BarTop + y) * frameW, frameW);

            bool held = s.Keys != 0;
            // The medallion goes on after the bar, so its lower rows cover the bar's rim.
            r.Blit(held ? medallionHeld! : medallionEmpty!, g.MedallionX, g.MedallionTop);

            // The blink phase flips every 5 pose ticks: ticks 0–4 give 0 (red digits, hot rims)
            // and ticks 5–9 give 1.
            int blinkOn = (s.PoseTick / 5) & 1;
            // Clamping to 0–999 keeps every value within Number's three columns.
            int hp = Shooter98Util.Clamp(s.Health, 0, 999), ar = Shooter98Util.Clamp(s.Armour, 0, 999);
            bool low = hp <= LowHealth;
            Well(r, g.HealthX, g.WellY, hurting || (low && blinkOn == 0));
            r.Blit(flask, g.HealthX + 5, g.WellY + (WellH - flask.Height) / 2);
            Number(r, g.HealthX + 20, g.WellY + (WellH - DigitH) / 2, hp, low ? (blinkOn == 0 ? red : redDark) : bone);

            Well(r, g.ArmourX, g.WellY, false);
            r.Blit(plate, g.ArmourX + 5, g.WellY + (WellH - plate.Height) / 2);
            // Zero armour shows a dim 0.
            Number(r, g.ArmourX + 20, g.WellY + (WellH - DigitH) / 2, ar, ar == 0 ? boneDim : bone);

            // Negative ammo means no count: the bolt icon and an infinity sign replace the number.
            bool none = s.Ammo < 0;
            int need = s.AmmoType == 0 ? 2 : 1;   // ammo type 0 fires two rounds, the others one
            // Type 0 with 1 round cannot fire, so its rim blinks. Type 1 with 1 round can fire, so
            // its rim stays cold.
            bool cantFire = !none && s.Ammo < need;
            bool low2 = !none && s.Ammo <= LowAmmo;
            Well(r, g.AmmoX, g.WellY, cantFire && blinkOn == 0);
            // Shows the bolt for no ammo or a negative type, shells for type 0, and the ember for
            // any other type.
            var glyph = none || s.AmmoType < 0 ? bolt : s.AmmoType == 0 ? shells : ember;
            r.Blit(glyph, g.AmmoX + 5, g.WellY + (WellH - glyph.Height) / 2);
            if (none)
            {
                // Centres the infinity sign in the 23-px field that follows the icon column.
                r.Blit(infinity, g.AmmoX + 20 + (23 - infinity.Width) / 2, g.WellY + (WellH - infinity.Height) / 2);
            }
            else
            {
                // Low ammo is red. It only drops to redDark on blink phase 1 when the weapon can't
                // fire, so the digits blink only then.
                Number(r, g.AmmoX + 20, g.WellY + (WellH - DigitH) / 2, Shooter98Util.Clamp(s.Ammo, 0, 999),
                    low2 ? (blinkOn == 0 || !cantFire ? red : redDark) : bone);
            }

            for (int i = 0; i < 3; i++)
            {
                // Bit i of SlotsOwned marks plaque i as owned, while Slot is 1-based, so Slot 0
                // selects no plaque. A selected plaque is drawn lifted whether it is owned or not.
                bool owned = (s.SlotsOwned & (1 << i)) != 0, sel = s.Slot == i + 1;
                Plaque(r, g.SlotsX + i * g.SlotStep, g.SlotsY, i, owned, sel);
            }

            // The message backing: a stippled field with a blue and red rule down its left edge.
            if (s.Message)
            {
                // Height grows 8 rows per extra line: 1 line gives 13 rows and 3 lines give 29.
                int height = g.MessageH + 2 + (s.MessageLines > 1 ? (s.MessageLines - 1) * 8 : 0);
                // The stipple starts 3 px up and left of the text box. The blue rule sits one
                // column outside it, and the red rule sits on its first column.
                r.FillRectStipple(g.MessageX - 3, g.MessageY - 3, g.MessageW + 6, height, pal.Pu(7));
                r.VLine(g.MessageX - 4, g.MessageY - 3, height, pal.Bl(2));
                r.VLine(g.MessageX - 3, g.MessageY - 3, height, pal.SigilRed);
            }

            // Drawn last so nothing else covers it.
            Crosshair(r);
        }

        #endregion

        #region composition

        /// <summary>
        /// Dithers Bl(0) over rows 0 to rows-1 at level 4; pixels where the dither is off keep the
        /// scene.
        /// </summary>
        private void HurtWash(Shooter98Raster r, int rows)
        {
            byte wash = pal.Bl(0);
            int width = r.Width;
            for (int y = 0; y < rows; y++)
            {
                int row = y * width;
                for (int x = 0; x < width; x++)
                    if (Shooter98Dither.On(x, y, 4)) r.Color[row + x] = wash;
            }
        }

        /// <summary>
        /// Does the same as HurtWash in gold, with DrawHud choosing the dither level.
        /// </summary>
        private void PickupWash(Shooter98Raster r, int rows, int level16)
        {
            byte gold = pal.Gold;
            int width = r.Width;

            for (int y = 0; y < rows; y++)
            {
                int row = y * width;

                for (int x = 0; x < width; x++)
                {
                    if (Shooter98Dither.On(x, y, level16)) r.Color[row + x] = gold;
                }
            }
        }

        private void Crosshair(Shooter98Raster r)
        {
            // Centres the 7x7 pattern on the frame's middle column and on HorizonY truncated to an
            // int.
            int x0 = r.Width / 2 - 3, yH = (int)r.HorizonY - 3;
            // Pass 0 lays a Pu(7) shadow one pixel down and right, then pass 1 draws the red ring
            // over it, so the shadow only shows beside the ring.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int y = 0; y < 7; y++)
                {
                    string row = CrossRows[y];
                    for (int x = 0; x < 7; x++)
                    {
                        if (row[x] != '#') continue;
                        if (pass == 0) r.SetPixel(x0 + x + 1, yH + y + 1, pal.Pu(7));
                        else r.SetPixel(x0 + x, yH + y, pal.SigilRed);
                    }
                }
            }

            // The pattern's centre is empty, so the centre dot is set separately.
            r.SetPixel(x0 + 3, yH + 3, pal.Bn(0));
        }

        #endregion

        #region sprites

        /// <summary>A carved panel: Pu(6) field with a bevelled rim, the rim turning red when hot.</summary>
        private void Well(Shooter98Raster r, int x, int y, bool hot)
        {
            // Bottom and right edges are drawn after top and left, so they take the bottom-left,
            // top-right and bottom-right corners. When hot, the rims use Bl(2) and SigilRed.
            r.FillRect(x, y, WellW, WellH, pal.Pu(6));
            r.HLine(x, y, WellW, hot ? pal.Bl(2) : pal.Pu(7));
            r.VLine(x, y, WellH, hot ? pal.Bl(2) : pal.Pu(7));
            r.HLine(x, y + WellH - 1, WellW, hot ? pal.SigilRed : pal.Wd(2));
            r.VLine(x + WellW - 1, y, WellH, hot ? pal.SigilRed : pal.Wd(2));
            r.SetPixel(x + 1, y + 1, pal.Pu(7));
        }

        /// <summary>
        /// Draws into three fixed 8-px columns, skipping leading zeros but never the ones digit, so
        /// values stay right-aligned. For example, 42 draws 4 at x+8 and 2 at x+16, and 0 draws a
        /// single 0 at x+16.
        /// </summary>
        private void Number(Shooter98Raster r, int x, int y, int value, Shooter98Texture[] set)
        {
            int[] divisors = { 100, 10, 1 };
            for (int d = 0; d < 3; d++)
            {
                int divisor = divisors[d];

                if (value >= divisor || divisor == 1)
                    r.Blit(set[(value / divisor) % 10], x + d * DigitStep, y);
            }
        }

        /// <summary>The strip's plaque: a rule border on Pu(6) (Pu(5) when empty), the roman
        /// numeral centred, the selected one lifted with its dark shadow and a red under-mark.</summary>
        private void Plaque(Shooter98Raster r, int x, int y, int slot, bool owned, bool selected)
        {
            // Selected outranks owned, matching the numerals table layout.
            int set = selected ? 2 : owned ? 1 : 0;
            if (selected)
            {
                // Lays two shadow rows just below where an unselected plaque would end, one pixel
                // right, then raises the plaque 2 rows above its normal position.
                r.HLine(x + 1, y + SlotH, SlotW, pal.Pu(7));
                r.HLine(x + 1, y + SlotH + 1, SlotW, pal.Pu(7));
                y -= 2;
                r.FillRect(x, y, SlotW, SlotH, pal.Bl(4));
                r.HLine(x, y, SlotW, pal.Wd(0)); r.VLine(x, y, SlotH, pal.Wd(0));
                r.HLine(x, y + SlotH - 1, SlotW, pal.Wd(4)); r.VLine(x + SlotW - 1, y, SlotH, pal.Wd(4));
                // This 11-px red mark is centred in the 17-px plaque, since (17-11)/2 = 3, and
                // sits two rows above the bottom rim.
                r.HLine(x + 3, y + SlotH - 3, 11, pal.SigilRed);
            }
            else
            {
                r.FillRect(x, y, SlotW, SlotH, pal.Pu(owned ? 6 : 5));
                r.HLine(x, y, SlotW, pal.Pu(7)); r.VLine(x, y, SlotH, pal.Pu(7));
                r.HLine(x, y + SlotH - 1, SlotW, owned ? pal.Wd(3) : pal.Pu(3));
                r.VLine(x + SlotW - 1, y, SlotH, owned ? pal.Wd(3) : pal.Pu(3));
            }

            // Three strokes are 14 px wide, so they start at (17-14)/2 = 1. The glyph sits 4 rows
            // down on a selected plaque and 5 otherwise, so with the lift it rides 3 rows higher.
            var glyph = numerals[slot * 3 + set];
            r.Blit(glyph, x + (SlotW - glyph.Width) / 2, y + 4 + (selected ? 0 : 1));
        }

        #endregion

        #region texture building

        /// <summary>A studded brass rim over two courses of stone blocks split by a dark rule.</summary>
        private Shooter98Texture BuildBar(int width)
        {
            var t = new Shooter98Texture(width, BarHeight, pal.Pu(3));
            t.FillRect(0, 0, width, 1, pal.Wd(0));
            t.FillRect(0, 1, width, 1, pal.Wd(1));
            t.FillRect(0, 2, width, 1, pal.Wd(3));
            t.FillRect(0, 3, width, 1, pal.Pu(7));
            t.FillRect(0, 4, width, 1, pal.Bl(1));
            int mid = width / 2;
            // Brass studs sit at 14, 40, … 196 px from the middle. The right stud starts 2 px
            // earlier so each 2x2 pair mirrors about mid, and studs touching the first or last
            // column are skipped.
            for (int k = 0; k < 8; k++)
            {
                int dx = 14 + k * 26;
                foreach (int x in new[] { mid - dx, mid + dx - 2 })
                {
                    if (x < 1 || x + 2 >= width) continue;
                    t.FillRect(x, 1, 2, 2, pal.Bn(2));
                    t.Set(x, 1, pal.Bn(0));
                    t.Set(x + 1, 2, pal.Bn(4));
                }
            }
            // Ruby studs sit at 27, 53, … 209 px from the middle: one pixel on row 3 over a 3-px
            // bar on row 4. x < 2 is skipped because the bar reaches x-1.
            for (int k = 0; k < 8; k++) // ruby studs: the rule carries the jewels
            {
                int dx = 27 + k * 26;
                foreach (int x in new[] { mid - dx, mid + dx })
                {
                    if (x < 2 || x + 2 >= width) continue;
                    t.Set(x, 3, pal.SigilRed);
                    t.FillRect(x - 1, 4, 3, 1, pal.SigilRed);
                }
            }
            // Each course is 13 rows, so the upper one fills rows 5–17 and the lower one fills
            // rows 19–31.
            Course(t, 5, DigitH + 2, 0, 0);     // the upper course
            t.FillRect(0, 18, width, 1, pal.Pu(7));
            Course(t, 19, DigitH + 2, 19, 3);   // the lower course, offset so its joints don't line up
            t.RefreshKey();
            return t;
        }

        private void Course(Shooter98Texture t, int y0, int h, int shift, int seed)
        {
            // Walks blocks from x = -shift past the right edge, cycling BlockWidths from index
            // seed and clipping pixels outside the texture. With shift 19 and seed 3, the lower
            // course opens with a 34-px block at -19, so its first joint is at x 14, against 37 in
            // the upper course.
            int x = -shift;
            for (int n = seed; x < t.Width; n++)
            {
                int bw = BlockWidths[n % BlockWidths.Length];
                int g = Grain[(n * 3 + seed) % Grain.Length];
                for (int dy = 0; dy < h; dy++)
                    for (int dx = 0; dx < bw; dx++)
                    {
                        int px = x + dx, py = y0 + dy;
                        if (px < 0 || px >= t.Width) continue;
                        byte c = Shooter98Dither.On(px, py, g) ? pal.Pu(2) : pal.Pu(3);
                        // Gives each block a Pu(1) top row and left column and a Pu(5) bottom row.
                        // The Pu(7) joint column on its right overrides both rows.
                        if (dy == 0) c = pal.Pu(1); else if (dy == h - 1) c = pal.Pu(5);
                        if (dx == bw - 1) c = pal.Pu(7);
                        else if (dx == 0 && dy > 0) c = pal.Pu(1);
                        t.Set(px, py, c);
                    }
                x += bw;
            }
        }

        /// <summary>
        /// The roundel: a bevelled brass rim around a dark field, with the hexagram sigil set in it and
        /// four rivets. The sigil and rivets light up red while a key is held and stay dull otherwise.
        /// </summary>
        private Shooter98Texture BuildMedallion(bool held)
        {
            // 255 is the value the texture is created with and the value '.' writes, as in every
            // sprite built here.
            var t = new Shooter98Texture(MedallionW, MedallionH, 255);

            for (int y = 0; y < MedallionH; y++)
            {
                var row = MedallionRows[y];

                for (int x = 0; x < MedallionW; x++)
                {
                    byte c = row[x] switch
                    {
                        '.' => (byte)255,
                        'o' => pal.Pu(7),
                        'L' => pal.Wd(0),
                        'l' => pal.Wd(4),
                        'B' => pal.Wd(2),
                        'd' => pal.Wd(5),
                        'S' => pal.Pu(7),
                        'k' => pal.Pu(4),
                        _ => throw new InvalidOperationException($"medallion char '{row[x]}'"),
                    };
                    t.Texels[y * MedallionW + x] = c;
                }
            }

            // The 21-wide sigil is centred at (33-21)/2 = 6; its '.' cells keep the medallion
            // beneath.
            int sx = (MedallionW - SigilRows[0].Length) / 2, sy = SigilY;

            for (int y = 0; y < SigilRows.Length; y++)
            {
                var row = SigilRows[y];
                for (int x = 0; x < row.Length; x++)
                {
                    if (row[x] == '.') continue;
                    // Each sigil letter has a held and an unheld colour. Held 'D' cells alternate
                    // Bl(5) and Bl(6) in a checkerboard by x+y.
                    byte c = row[x] switch
                    {
                        'R' => held ? pal.SigilRed : pal.St(3),
                        'D' => held ? ((x + y) & 1) == 0 ? pal.Bl(5) : pal.Bl(6) : pal.Pu(7),
                        'E' => held ? pal.Bl(1) : pal.Pu(6),
                        'I' => held ? pal.Pu(7) : pal.St(5),
                        'P' => held ? pal.Bn(0) : pal.St(3),
                        _ => throw new InvalidOperationException($"sigil char '{row[x]}'"),
                    };
                    t.Set(sx + x, sy + y, c);
                }
            }

            byte boltMetal = held ? pal.SigilRed : pal.Bn(2);

            // Places four 2x2 rivets at x 2 and 29 on rows 18 and 30, each with its top-left pixel
            // in a second colour.
            foreach (int rivetY in new[] { 18, 30 })
                foreach (int rivetX in new[] { 2, 29 })
                {
                    t.FillRect(rivetX, rivetY, 2, 2, boltMetal);
                    t.Set(rivetX, rivetY, held ? pal.Torch : pal.Bn(0));
                }

            t.RefreshKey();
            return t;
        }

        private static Shooter98Texture Digit(string[] rows, byte top, byte bottom)
        {
            var t = new Shooter98Texture(7, DigitH, 255);

            for (int y = 0; y < DigitH; y++)
                for (int x = 0; x < 7; x++)
                    if (rows[y][x] == '#') t.Set(x, y, y < 6 ? top : bottom);

            t.RefreshKey();
            return t;
        }

        /// <summary>
        /// Lays count copies of the 4-wide stroke 5 px apart, so the width is count*4 + count-1: 4,
        /// 9 or 14 px.
        /// </summary>
        private static Shooter98Texture Numeral(int count, byte colour)
        {
            var t = new Shooter98Texture(count * 4 + (count - 1), RomanRows.Length, 255);

            for (int i = 0; i < count; i++)
                for (int y = 0; y < RomanRows.Length; y++)
                    for (int x = 0; x < 4; x++)
                        if (RomanRows[y][x] == '#') t.Set(i * 5 + x, y, colour);

            t.RefreshKey();
            return t;
        }

        private static Shooter98Texture Pair(Shooter98Texture one)
        {
            // The width is 2w+1 because the second copy starts one column after the first ends; a
            // 5-wide shell gives 11.
            var t = new Shooter98Texture(one.Width * 2 + 1, one.Height, 255);
            t.Stamp(one, 0, 0);
            t.Stamp(one, one.Width + 1, 0);
            t.RefreshKey();
            return t;
        }

        private static Shooter98Texture Mono(string[] rows, byte colour)
        {
            // The sprite is sized from the first row's length and the row count; every '#' takes
            // the one colour.
            var t = new Shooter98Texture(rows[0].Length, rows.Length, 255);

            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    if (rows[y][x] == '#') t.Set(x, y, colour);

            t.RefreshKey();
            return t;
        }

        #endregion

        #region patterns

        /// <summary>
        /// Stone block widths that Course cycles through, starting at its seed index.
        /// </summary>
        static readonly int[] BlockWidths = { 38, 30, 44, 34, 28, 40, 32 };

        /// <summary>
        /// Per-block dither levels, picked by (n*3 + seed) mod 7.
        /// </summary>
        static readonly int[] Grain = { 3, 5, 2, 6, 4, 3, 5 };

        static readonly string[][] Digits =
        {
            new[] { ".#####.", "###.###", "##...##", "##...##", "##...##", "##...##", "##...##", "##...##", "##...##", "###.###", ".#####." }, // 0
            new[] { "...##..", "..###..", ".####..", "...##..", "...##..", "...##..", "...##..", "...##..", "...##..", "#######", "#######" }, // 1
            new[] { ".#####.", "##...##", ".....##", ".....##", "....##.", "...##..", "..##...", ".##....", "##.....", "#######", "#######" }, // 2
            new[] { ".#####.", "##...##", ".....##", ".....##", "..####.", "..####.", ".....##", ".....##", "##...##", "##...##", ".#####." }, // 3
            new[] { "....###", "...####", "..##.##", ".##..##", "##...##", "##...##", "#######", "#######", ".....##", ".....##", ".....##" }, // 4
            new[] { "#######", "#######", "##.....", "##.....", "######.", "##...##", ".....##", ".....##", "##...##", "##...##", ".#####." }, // 5
            new[] { "..####.", ".##....", "##.....", "##.....", "######.", "###..##", "##...##", "##...##", "##...##", "###.###", ".#####." }, // 6
            new[] { "#######", "#######", ".....##", ".....##", "....##.", "...##..", "..##...", "..##...", "..##...", "..##...", "..##..." }, // 7
            new[] { ".#####.", "##...##", "##...##", "###.###", ".#####.", ".#####.", "##...##", "##...##", "##...##", "###.###", ".#####." }, // 8
            new[] { ".#####.", "##...##", "##...##", "##...##", ".######", ".....##", ".....##", ".....##", "....##.", "...##..", ".####.." }, // 9
        };

        /// <summary>
        /// One 4x9 stroke that Numeral repeats for two and three strokes.
        /// </summary>
        static readonly string[] RomanRows = { "####", ".##.", ".##.", ".##.", ".##.", ".##.", ".##.", ".##.", "####" };

        /// <summary>
        /// A 7x7 ring whose empty centre Crosshair fills in separately.
        /// </summary>
        static readonly string[] CrossRows =
        {
            "...#...", "..#.#..", ".#...#.", "#.....#", ".#...#.", "..#.#..", "...#...",
        };

        static readonly string[] FlaskRows =
        {
            "...XXX...",
            "..XjkjX..",
            "..XABCX..",
            "..XABCX..",
            ".XAYYYCX.",
            "XAYYYYYCX",
            "XAYYYqqCX",
            "XAYYqqqCX",
            "XAYqqqqCX",
            ".XAqqqDX.", "..XXXXX..",
        };

        static readonly string[] PlateRows =
        {
            "XXXX...XXXX", "XIIJX.XIJJX", "XIJJXXXJJKX", "XIJJJJJJKKX", "XIJJJYJJKKX", "XIJJJYJJKKX", ".XJJJYJJKX.",
            ".XJJJYJKKX.", "..XJJYJKX..", "...XJYKX...", "....XXX....",
        };

        static readonly string[] BoltRows =
        {
            "...X...", "..XIX..", ".XIJKX.", "..XJX..", "..XjX..", "..XjX..", "..XjX..", "..XkX..", ".XqkqX.", "XqYkYqX", ".XYkYX.", "..XXX..",
        };

        static readonly string[] ShellRows =
        {
            ".XXX.", "XYYqX", "XYYqX", "XYYqX", "XYYqX", "XYYqX", "XXXXX", "X44jX", "X44jX", "XXXXX",
        };

        static readonly string[] EmberRows =
        {
            "...XXXXX...", "..XZZ2ZZX..", ".XZ22112ZX.", "XZ2113112ZX", "XZ2113112ZX", "XZ2113112ZX", ".XZ22112ZX.",
            "..XZZ2ZZX..", "...XXXXX...",
        };

        static readonly string[] InfinityRows =
        {
            "..###...###..", ".##.##.##.##.", "##...###...##", "##....#....##", "##...###...##", ".##.##.##.##.", "..###...###..",
        };

        /// <summary>
        /// 21 wide by 23 rows, placed from medallion row 11.
        /// </summary>
        static readonly string[] SigilRows =
        {
            ".....................", "..........R..........", ".....RR...R...RR.....", "....R.....R.....R....",
            "...R......R......R...", "...R......R......R...", "...R......R......R...", "....R...RRRRR...R....", ".....RRRDDDDDRRR.....",
            ".....RRDDDRDDDRR.....", "....RDDDRRERRDDDR....", "....RDRREEEEERRDR....", "...RRREEEIIIEEERRR...",
            "...REEEEIIIIIEEEER...", "RRRREEEEIIPIIEEEERRRR", "...REEEEIIIIIEEEER...", "...RRREEEIIIEEERRR...",
            "....RDRREEEEERRDR....", "....RDDDRRERRDDDR....", ".....RRDDDRDDDRR.....", "......RRDDDDDRR......",
            "........RRRRR........", ".....................",
        };

        /// <summary>
        /// 44 rows of 33 characters, each one that BuildMedallion maps, or construction throws.
        /// </summary>
        static readonly string[] MedallionRows =
        {
            "...............ooo...............",
            "..............oLLLo..............",
            "............ooLBBBLoo............",
            "...........oLLBBBBBLLo...........",
            ".........ooLBBBdddBBBLoo.........",
            "........oLLBBBdSSSdBBBLLo........",
            ".......oLBBBddSSSSSddBBBLo.......",
            "......oLBBBdSSSSSSSSSdBBBLo......",
            ".....oLBBddSSSSSSSSSSSddBBlo.....",
            "....oLBBdSSSSSSSSSSSSSSSdBBlo....",
            "...oLBBdSSSSSSSSSSSSSSSSSdBBlo...",
            "..oLBBdSSSSSSSSSSSSSSSSSSSdBBlo..",
            "..oLBBdSSSSSSSSSSSSSSSSSSSdBBlo..",
            ".oLBBdSSSSSSSSSSSSSSSSSSSSSdBBlo.",
            ".oLBBdSSSSSSSSSSSSSSSSSSSSSdBBlo.",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "oLBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdSSSSSSSSSSSSSSSSSSSSSSSdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
            "olBBdkkkkkkkkkkkkkkkkkkkkkkkdBBlo",
        };

        #endregion
    }
}
