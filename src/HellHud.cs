/*
 * Draws the status bar along the bottom of a 240-line frame, and supplies the message and
 * use-prompt anchors the game places its text by. The constructor turns the text pixel tables into
 * textures once: plain-colour glyphs through Mono, and palette-letter art through the palette.
 * Draw then paints, in order, the pickup flash, the bar, the left plates, the right plates and
 * slots, the centred hub with vents where there is room, the crosshair, and the message backing.
 * Layout and MessageBacking are static, so both can be used without a HUD instance.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// The heads-up bar: health and armour plates on the left, the key card,
    /// ammo and weapon slots on the right, and the armour hub between them.
    /// </summary>
    public sealed class HellHud
    {
        /// <summary>The narrowest frame the bar is laid out for.</summary>
        public const int MinWidth = 320;
        /// <summary>
        /// 206 + 34 = 240, so the bar reaches the last line of a 240-line frame.
        /// </summary>
        public const int BarY = 206;
        public const int BarHeight = 34;
        public const int HubRise = 6;
        public const int HubTop = BarY - HubRise;     // ...so the hub overhangs the bar.

        public const int MessageX = 6;
        public const int MessageY = 6;
        public const int MessageH = 12;

        /// <summary>
        /// Passed through Layout as the use prompt's offset above the bar.
        /// </summary>
        public const int UsePromptAbove = 30;

        /// <summary>
        /// Health at or below this value, 25 included, draws the health digits red.
        /// </summary>
        public const int LowHealth = 25;

        public const int SuitPlates = 4;
        /// <summary>
        /// Four plates of 25 each, so an armour of 100 lights the whole gauge.
        /// </summary>
        public const int ArmourPerPlate = 25;

        const int PlateW = 54;
        const int KeyW = 22;
        const int SlotsW = 41;
        const int HubW = 68;

        /// <summary>
        /// Plates run from y 209 to 236, inside the bar's 206 to 239.
        /// </summary>
        const int PlateY = BarY + 3;
        const int PlateH = 28;

        const int SigilBox = 22;
        const int GaugeW = 35;
        const int SuitW = 7;
        const int SuitPitch = 8;
        const int WinW = 30;
        const int WinH = 15;
        const int DigW = 7;
        const int DigH = 11;
        /// <summary>
        /// A pitch of 8 against a 7-pixel digit leaves a one-pixel gap; both Window and DrawNumber
        /// step by it, so digits land on the ghost positions.
        /// </summary>
        const int DigPitch = 8;

        readonly HellPalette pal;

        readonly Shooter98Texture ghost;
        readonly Shooter98Texture infFace, infShadow;
        readonly Shooter98Texture sigil;
        readonly Shooter98Texture suitLit, suitDark, suitCut;
        readonly Shooter98Texture medCase;
        readonly Shooter98Texture plate;
        readonly Shooter98Texture bullet, shell, rivet;
        readonly Shooter98Texture cardRed, cardEmpty;

        /// <summary>A mono glyph: any non-'.' coloured, '.' transparent.</summary>
        static Shooter98Texture Mono(string[] rows, byte colour)
        {
            // The width comes from row 0; every other row must match it or construction throws.
            var t = new Shooter98Texture(rows[0].Length, rows.Length, 255);
            for (int y = 0; y < rows.Length; y++)
            {
                if (rows[y].Length != rows[0].Length)
                    throw new System.ArgumentException("HellHud table row " + y + " has a different width");
                for (int x = 0; x < rows[y].Length; x++)
                    if (rows[y][x] != '.')
                        t.Set(x, y, colour);
            }
            // Called once, after every pixel has been set.
            t.RefreshKey();
            return t;
        }

        /// <summary>
        /// Indexed by digit value 0 to 9, with one colouring per array.
        /// </summary>
        readonly Shooter98Texture[] digFace = new Shooter98Texture[10];
        readonly Shooter98Texture[] digRed = new Shooter98Texture[10];
        readonly Shooter98Texture[] digShadow = new Shooter98Texture[10];
        /// <summary>
        /// Index 0 to 2 stands for weapon slots 1 to 3.
        /// </summary>
        readonly Shooter98Texture[] slotAbsent = new Shooter98Texture[3];
        readonly Shooter98Texture[] slotOwned = new Shooter98Texture[3];
        readonly Shooter98Texture[] slotSelected = new Shooter98Texture[3];

        public HellHud(HellPalette palette)
        {
            pal = palette;
            for (int d = 0; d < 10; d++)
            {
                digFace[d] = Mono(Digits[d], pal.StatusGreen);
                digRed[d] = Mono(Digits[d], pal.WarningRed);
                digShadow[d] = Mono(Digits[d], pal.Black);
            }
            // The ghost uses the 8 glyph, whose segments cover those of every digit it sits
            // behind.
            ghost = Mono(Digits[8], pal.G(5));
            infFace = Mono(Infinity, pal.StatusGreen);
            infShadow = Mono(Infinity, pal.Black);
            for (int s = 0; s < 3; s++)
            {
                slotAbsent[s] = Mono(SlotDigits[s], pal.G(6));
                slotOwned[s] = Mono(SlotDigits[s], pal.G(1));
                slotSelected[s] = Mono(SlotDigits[s], pal.Black);
            }
            sigil = pal.Tex(SigilRows);
            // Each state swaps the three ramp letters that SuitRows substitutes into the same
            // template.
            suitLit = pal.Tex(SuitRows("abd"));
            suitDark = pal.Tex(SuitRows("fgh"));
            suitCut = pal.Tex(SuitRows("SSl"));
            medCase = pal.Tex(MedCaseRows);
            plate = pal.Tex(PlateRows);
            bullet = pal.Tex(BulletRows);
            shell = pal.Tex(ShellRows);
            rivet = pal.Tex(RivetRows);
            cardRed = pal.Tex(CardRows);
            cardEmpty = pal.Tex(CardEmptyRows);
        }

        /// <summary>The anchors the game's message and use prompt are
        ///     placed by.</summary>
        public static Shooter98GameHudLayout Layout(int width) =>
            new Shooter98GameHudLayout
            {
                MessageX = MessageX,
                MessageY = MessageY,
                MessageW = MessageWidth(width),
                BarTop = HubTop,
                UsePromptAbove = UsePromptAbove,
            };

        /// <summary>The message column's width - never narrower than the
        ///     MinWidth frame allows.</summary>
        public static int MessageWidth(int width) => System.Math.Max(width, MinWidth) - MessageH;

        /// <summary>
        /// The stippled black box behind the message.
        /// </summary>
        public static void MessageBacking(int width, out int x, out int y, out int w, out int h)
        {
            // The box starts 2 pixels left of and above MessageX and MessageY, and is 4 pixels
            // wider than the message column.
            x = 4;
            y = 4;
            w = Layout(width).MessageW + 4;
            h = MessageH;
        }

        /// <summary>How many of the gauge's plates the armour lights.</summary>
        public static int SuitLit(int armour)
        {
            // Rounds up per plate, capped at four: armour 1 lights 1, 26 lights (26 + 24) / 25 =
            // 2, 100 lights 4, 150 still lights 4, and zero or negative lights none.
            return armour <= 0 ? 0 : System.Math.Min(SuitPlates, (armour + ArmourPerPlate - 1) / ArmourPerPlate);
        }
        public void Draw(Shooter98Raster r, in Shooter98GameHudState s)
        {
            int w = r.Width;
            // Every plate position depends on at least MinWidth pixels; narrower frames throw.
            if (w < MinWidth)
                throw new System.ArgumentOutOfRangeException(nameof(r),
                    "HellHud needs a frame width of at least " + MinWidth);
            int yt = BarY;
            bool low = s.Health <= LowHealth;
            // True only on the first two ticks after a hit; the hub then shows every gauge plate
            // cut.
            bool hurt = s.HurtTick == 0 || s.HurtTick == 1;
            // Blinks every four pose ticks.
            bool flashClock = (s.PoseTick >> 2 & 1) == 0;
            // A hurt beat owns the frame's colour on its own.
            if (!hurt)
            {
                // A fresh pickup flashes at dither level 3 on its first tick and at 1 on its
                // second, then stops.
                if (s.PickupTick == 0 || s.PickupTick == 1)
                    PickupFlash(r, s.PickupTick == 0 ? 3 : 1);
            }

            // The bar's own background grey.
            r.FillRect(0, yt, w, BarHeight, pal.G(5));
            // Draws the bar's edge: a black top line, a lighter line, two dithered rows, and a
            // closing line at y 239.
            r.HLine(0, yt, w, pal.Black);
            r.HLine(0, yt + 1, w, pal.G(2));
            r.FillRectDither(0, yt + 2, w, 2, pal.G(3), pal.G(5), 8);
            r.HLine(0, 239, w, pal.G(7));

            // --- Apron left: the medkit plate, then the armour plate ---
            int medX = 3, armX = medX + PlateW + 3;
            // The medkit plate sits at x 3 and the armour plate at 3 + 54 + 3 = 60; both icons are
            // centred vertically in their plate.
            Plate(r, medX, PlateY, PlateW, PlateH);
            r.Blit(medCase, medX + 5, PlateY + (PlateH - medCase.Height) / 2);
            // The number windows sit at y 215, inside the plate's 209 to 236 span.
            Window(r, medX + 19, 215);
            DrawNumber(r, medX + 19, 215, s.Health, red: low, visible: true);

            Plate(r, armX, PlateY, PlateW, PlateH);
            r.Blit(plate, armX + 5, PlateY + (PlateH - plate.Height) / 2);
            Window(r, armX + 19, 215);
            DrawNumber(r, armX + 19, 215, s.Armour, red: false, visible: true);

            // --- Apron right: the key card, the ammo plate, then the
            //     weapon slots at the frame's edge ---
            int slotsX = w - 3 - SlotsW;
            // Right-aligned from the frame edge; at width 320, slots sit at 276, ammo at 219 and
            // the key card at 194.
            int ammoX = slotsX - 3 - PlateW;
            int cardX = ammoX - 3 - KeyW;
            Plate(r, ammoX, PlateY, PlateW, PlateH);
            // AmmoType 0 picks the shell, 1 the rivet, and anything else the bullet, including the
            // unlimited case where both values are negative.
            Shooter98Texture level = s.Ammo < 0 && s.AmmoType < 0 ? bullet
                : s.AmmoType == 0 ? shell : s.AmmoType == 1 ? rivet : bullet;
            // The icon is centred in a 12-pixel span starting 5 pixels into the plate.
            r.Blit(level, ammoX + 5 + (MessageH - level.Width) / 2, PlateY + (PlateH - level.Height) / 2);
            Window(r, ammoX + 19, 215);
            if (s.Ammo < 0)
            {
                // Unlimited ammo: the infinity sign over its shadow.
                r.Blit(infShadow, ammoX + 19 + 9 + 1, 215 + 5);
                r.Blit(infFace, ammoX + 19 + 9, 215 + 4);
            }
            else
            {
                // Zero ammo is drawn red and shown only while flashClock is on, so it blinks.
                bool empty = s.Ammo == 0;
                DrawNumber(r, ammoX + 19, 215, s.Ammo, red: empty, visible: !empty || flashClock);
            }
            Plate(r, cardX, PlateY, KeyW, PlateH);
            // Only bit 0 of Keys decides whether the held card or the empty card is shown.
            r.Blit((s.Keys & 1) != 0 ? cardRed : cardEmpty,
                cardX + 5, 219);

            Plate(r, slotsX, PlateY, SlotsW, PlateH);
            for (int i = 0; i < 3; i++)
            {
                // Boxes are 11 wide at a 13-pixel pitch, at offsets 2, 15 and 28, so the last ends
                // at 39 inside the 41-wide slot plate.
                int bx = slotsX + 2 + i * 13, by = 215;
                // s.Slot is one-based, while i and the SlotsOwned bits are zero-based.
                bool chosen = s.Slot == i + 1;
                // Selected, owned and absent slots each get their own box.
                bool owned = (s.SlotsOwned & (1 << i)) != 0;
                // Being chosen takes precedence over being owned.
                if (chosen)
                {
                    r.BevelBox(bx, by, DigH, 16, pal.G(2), pal.PaleGreen, pal.G(5));
                    r.Blit(slotSelected[i], bx + 3, by + 4);
                }
                else if (owned)
                {
                    r.BevelBox(bx, by, DigH, 16, pal.G(6), pal.G(4), pal.Black);
                    r.Blit(slotOwned[i], bx + 3, by + 4);
                }
                else
                {
                    r.FillRect(bx, by, DigH, 16, pal.G(7));
                    r.Rect(bx, by, DigH, 16, pal.G(6));
                    r.Blit(slotAbsent[i], bx + 3, by + 4);
                }
            }

            // --- The hub, centred between the inner plates, with a vent
            //     either side where there is room ---
            int innerL = armX + PlateW + 3, innerR = cardX - 3;
            // At width 320, innerL is 117 and innerR is 191, so the hub starts at 117 + (74 - 68)
            // / 2 = 120.
            int leftX = innerL + (innerR - innerL - HubW) / 2;
            // A vent is drawn only if at least 10 pixels remain beyond the 3-pixel gap, and it is
            // capped at 96 wide; at width 320 both sides have 0, so there are no vents.
            if (leftX - 3 - innerL >= 10)
            {
                int w0 = System.Math.Min(leftX - 3 - innerL, 96);
                Vent(r, leftX - 3 - w0, w0);
            }
            int rightX = leftX + HubW + 3;
            if (innerR - rightX >= 10) Vent(r, rightX, System.Math.Min(innerR - rightX, 96));

            // Drawn after the vents and plates; its 6-pixel rise above the bar is painted over the
            // view.
            DrawHub(r, leftX, SuitLit(s.Armour), hurt);

            // --- The crosshair, drawn over everything else ---
            DrawCrosshair(r);

            // --- The message's stippled backing ---
            if (s.Message)
            {
                MessageBacking(w, out int bx, out int by, out int bw, out int bh);
                // Each message line beyond the first adds 8 pixels to the backing's height.
                r.FillRectStipple(bx, by, bw, bh + (s.MessageLines > 1 ? (s.MessageLines - 1) * 8 : 0), pal.Black);
            }
        }

        /// <summary>
        /// Four corner brackets around the view's centre: a black copy one
        /// pixel right and below, then the coloured one over it.
        /// </summary>
        public void DrawCrosshair(Shooter98Raster r)
        {
            // Centred on the horizon line, not on the middle of the frame's height.
            int cx = r.Width / 2, cy = (int)r.HorizonY;
            for (int pass = 0; pass < 2; pass++)
            {
                byte col = pass == 0 ? pal.Black : pal.EmberCore;
                // The first pass draws black, shifted one pixel right and down, so the second pass
                // leaves a drop shadow.
                int off = pass == 0 ? 1 : 0;
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sx = -1; sx <= 1; sx += 2)
                    {
                        // Each corner is five pixels: the corner at offset 5 and two pixels along
                        // each arm. For the top-left corner these are (cx-5, cy-5), (cx-4, cy-5),
                        // (cx-3, cy-5), (cx-5, cy-4) and (cx-5, cy-3).
                        r.SetPixel(cx + sx * 5 + off, cy + sy * 5 + off, col);
                        r.SetPixel(cx + sx * 4 + off, cy + sy * 5 + off, col); r.SetPixel(cx + sx * 3 + off, cy + sy * 5 + off, col);
                        r.SetPixel(cx + sx * 5 + off, cy + sy * 4 + off, col); r.SetPixel(cx + sx * 5 + off, cy + sy * 3 + off, col);
                    }
                }
            }
        }

        /// <summary>An opaque beveled panel.</summary>
        void Plate(Shooter98Raster r, int x, int y, int w, int h)
        {
            r.BevelBox(x, y, w, h, pal.G(3), pal.G(1), pal.G(6));
            // Four dark rivet pixels, each 2 pixels in from a corner.
            r.SetPixel(x + 2, y + 2, pal.G(0));
            r.SetPixel(x + w - 3, y + 2, pal.G(0));
            r.SetPixel(x + 2, y + h - 3, pal.G(0));
            r.SetPixel(x + w - 3, y + h - 3, pal.G(0));
        }

        /// <summary>
        /// The 30x15 number window with three ghost '8's behind the digits.
        /// </summary>
        void Window(Shooter98Raster r, int x, int y)
        {
            r.BevelBox(x, y, WinW, WinH, pal.G(7), pal.Black, pal.G(2));
            // The ghosts sit at the same offsets (3, 11, 19) that DrawNumber uses, so each drawn
            // digit covers its ghost and unused places show the ghost.
            for (int i = 0; i < 3; i++)
                r.Blit(ghost, x + 3 + i * DigPitch, y + 2);
        }

        /// <summary>
        /// A right-aligned number of up to three digits, each over its drop
        /// shadow.
        /// </summary>
        void DrawNumber(Shooter98Raster r, int wx, int wy, int value, bool red, bool visible)
        {
            if (!visible)
                return;
            // Values outside 0 to 999 are clamped, so negative values show 0 and large ones show
            // 999.
            value = Shooter98Util.Clamp(value, 0, 999);
            int digits = value >= 100 ? 3 : value >= 10 ? 2 : 1;
            var face = red ? digRed : digFace;
            // Leading places are skipped, which right-aligns the number. For 42, digits is 2 and
            // glyph0 is 1: place 1 draws 42 / 10 % 10 = 4 and place 2 draws 42 % 10 = 2.
            int glyph0 = 3 - digits;
            for (int i = glyph0; i < 3; i++)
            {
                int dx = wx + 3 + i * DigPitch, dy = wy + 2;
                int tens = i == 2 ? 1 : i == 1 ? 10 : 100;
                int v = value / tens % 10;
                // The shadow goes first, one pixel right and down, so the face covers all of it
                // except its offset edge.
                r.Blit(digShadow[v], dx + 1, dy + 1);
                r.Blit(face[v], dx, dy);
            }
        }

        /// <summary>A beveled vent with horizontal grooves.</summary>
        void Vent(Shooter98Raster r, int x, int w)
        {
            // The vent spans y 211 to 234; grooves start at 214 and repeat every 4 pixels while
            // below 232.
            int y = BarY + 5, h = BarHeight - 10;
            r.BevelBox(x, y, w, h, pal.G(6), pal.G(4), pal.Black);
            for (int gy = y + 3; gy < y + h - 3; gy += 4)
            {
                r.HLine(x + 3, gy, w - 6, pal.Black);
                r.HLine(x + 3, gy + 1, w - 6, pal.G(4));
            }
        }

        /// <summary>
        /// The pickup flash: a green dither over the view above the bar.
        /// </summary>
        void PickupFlash(Shooter98Raster r, int level16)
        {
            byte hot = pal.StatusGreen;
            int w = r.Width;
            for (int y = 0; y < BarY; y++)
            {
                // Writes straight into r.Color, treated as rows of r.Width pixels, and only above
                // the bar.
                int row = y * w;
                for (int x = 0; x < w; x++)
                    if (Shooter98Dither.On(x, y, level16))
                        r.Color[row + x] = hot;
            }
        }

        /// <summary>The armour hub - its frame, the power sigil and the
        /// four-plate gauge; every plate shows cut while the player is hurt.</summary>
        void DrawHub(Shooter98Raster r, int hx, int lit, bool hurt)
        {
            // The hub is 40 rows from HubTop (200) down to 239; row 0 is lighter, and each row has
            // a light left pixel and a dark right pixel.
            for (int row = 0; row < 40; row++)
            {
                // Only the first six rows are inset, which rounds the top corners; later rows span
                // the full HubW.
                int inset = row < HubInset.Length ? HubInset[row] : 0;
                int x = hx + inset, w = HubW - 2 * inset, y = HubTop + row;
                r.HLine(x, y, w, row == 0 ? pal.G(1) : pal.G(3));
                r.SetPixel(x, y, pal.G(1));
                r.SetPixel(x + w - 1, y, pal.G(6));
            }
            // Rivet pixels near the hub's lower corners, and near its top corners at the bar's
            // level.
            r.SetPixel(hx + 2, BarY + 2, pal.G(0));
            r.SetPixel(hx + HubW - 3, BarY + 2, pal.G(0));
            r.SetPixel(hx + 2, HubTop + 37, pal.G(0));
            r.SetPixel(hx + HubW - 3, HubTop + 37, pal.G(0));

            int plateY = PlateY;
            int sigilX = hx + 4;
            r.BevelBox(sigilX, plateY, SigilBox, SigilBox, pal.Black, pal.G(6), pal.G(2));
            r.Blit(sigil, sigilX + 2, plateY + 2);

            int gaugeX = sigilX + SigilBox + 3;
            r.BevelBox(gaugeX, plateY, GaugeW, 22, pal.G(7), pal.Black, pal.G(2));
            for (int i = 0; i < SuitPlates; i++)
            {
                // Plates sit at 2, 10, 18 and 26 inside the 35-wide gauge; hurt shows all four
                // cut, whatever lit is.
                r.Blit(hurt ? suitCut : i < lit ? suitLit : suitDark, gaugeX + 2 + i * SuitPitch, plateY + 2);
            }
        }

        // The hub frame's inset at each of its top rows.
        static readonly int[] HubInset = { 7, 5, 3, 2, 1, 1 };

        // The power sigil.
        static readonly string[] SigilRows =
        {
            "....kkkkkkkkkk....",
            "...k...jjjj...k...",
            "..k....jjjj....k..",
            ".k.....jjjj.....k.",
            "k....jjjjjjjj....k",
            "k....j.jjj.jj....k",
            "k....jj.jjj.j....k",
            "k.....jj.jjj.....k",
            "k.....jjj.jj.....k",
            "k......jjj.......k",
            "k.......jjj......k",
            "k.......jj.......k",
            "k.......jj.......k",
            "k.......jj.......k",
            ".k......jj......k.",
            "..k.....jj.....k..",
            "...k....j.....k...",
            "....kkkkkkkkkk....",
        };
        /// <summary>One gauge plate in the given ramp - 'ramp' names the
        /// light, middle and dark colours.</summary>
        static string[] SuitRows(string ramp)
        {
            var rows = new string[SuitTemplate.Length];
            for (int y = 0; y < rows.Length; y++)
            {
                // Throws if a template row is not SuitW (7) wide, which keeps the plates on their
                // 8-pixel pitch.
                if (SuitTemplate[y].Length != SuitW)
                    throw new System.ArgumentException("HellHud suit plate row " + y + " is not " + SuitW + " wide");
                // Only L, M and D are replaced; Z and '.' pass through unchanged.
                rows[y] = SuitTemplate[y].Replace('L', ramp[0]).Replace('M', ramp[1]).Replace('D', ramp[2]);
            }
            return rows;
        }

        /// <summary>
        /// L, M and D are placeholders that SuitRows fills from a ramp; every row must be SuitW
        /// wide.
        /// </summary>
        static readonly string[] SuitTemplate =
        {
            ".ZZZZZ.",
            "ZLLLLMZ",
            "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ",
            "ZDDDDDZ",
            "ZLLLLMZ",
            "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ", "ZLMMMDZ",
            "ZMDDDDZ",
            ".ZZZZZ.",
        };

        // --- The medkit ---
        static readonly string[] MedCaseRows =
        {
            "...ZZZZZ...",
            "...Z...Z...",
            "ZZZZZZZZZZZ",
            "ZbbbbUbbbcZ",
            "ZbbbbUbbbcZ",
            "ZbUUUUUUUcZ",
            "ZbbbbUbbbcZ",
            "ZbbbbUbbbcZ",
            "ZcccccccccZ",
            "ZZZZZZZZZZZ",
        };

        // --- The armour plate ---
        static readonly string[] PlateRows =
        {
            ".ZZZZZZZZZ.",
            "ZaabbbbbccZ",
            "ZaUbbbbbUcZ",
            "ZabbbbbbbcZ",
            "ZabbbbbbbcZ",
            ".ZbbbbbbcZ.",
            "..ZbbbbcZ..",
            "...ZcbcZ...",
            "....ZcZ....",
            ".....Z....."
        };

        // --- The bullet ammo icon ---
        static readonly string[] BulletRows =
        {
            "..Z..",
            ".ZIZ.",
            ".ZJZ.",
            ".ZJZ.",
            "ZZZZZ",
            "ZRRQZ",
            "ZRRQZ",
            "ZRRQZ",
            "ZRQQZ",
            "ZRQQZ",
            "ZZZZZ",
        };

        // --- The shell and rivet ammo icons ---
        static readonly string[] ShellRows =
        {
            ".ZZZZZ.",
            "ZikkllZ",
            "ZikkllZ",
            "ZikkllZ",
            "ZjkkllZ",
            "ZjkkllZ",
            "ZZZZZZZ",
            "ZRRQQQZ",
            "ZRRQQQZ",
            "ZRQQQQZ",
            "ZZZZZZZ",
        };
        static readonly string[] RivetRows =
        {
            "..ZZZZZ..",
            ".ZqqrrsZ.",
            "ZqqrrsstZ",
            "ZqrrssttZ",
            "ZZZZZZZZZ",
            "...ZrsZ..",
            "...ZrsZ..",
            "...ZrsZ..",
            "...ZstZ..",
            "...ZttZ..",
            "....ZZ...",
        };

        // --- The key card, held and missing ---
        static readonly string[] CardRows =
        {
            "ZZZZZZZZZZZZ",
            "ZjjjjjjjjjjZ",
            "ZjZZZjjjjjRZ",
            "ZjZZZjjjjjjZ",
            "ZjjjjjjjjjjZ",
            "ZjUUUUUUUjkZ",
            "ZkkkkkkkkkkZ",
            "ZZZZZZZZZZZZ",
        };
        /// <summary>
        /// Same 12-by-8 size as CardRows, so either card fits the same blit position on the 22-wide
        /// key plate.
        /// </summary>
        static readonly string[] CardEmptyRows =
        {
            "gggggggggggg",
            "ghhhhhhhhhhg",
            "ghhhhhhhhhhg",
            "ghhhhhhhhhhg",
            "ghhhhhhhhhhg",
            "ghhhhhhhhhhg",
            "ghhhhhhhhhhg",
            "gggggggggggg",
        };

        // --- The 7x11 number digits and the infinity sign ---
        static readonly string[][] Digits =
        {
            new[] { "#######", "#######", "##...##", "##...##", "##...##", "##...##", "##...##", "##...##", "##...##", "#######", "#######" },
            new[] { "..###..", ".####..", "..###..", "..###..", "..###..", "..###..", "..###..", "..###..", "..###..", ".#####.", ".#####." },
            new[] { "#######", "#######", ".....##", ".....##", "#######", "#######", "##.....", "##.....", "##.....", "#######", "#######" },
            new[] { "#######", "#######", ".....##", ".....##", ".######", ".######", ".....##", ".....##", ".....##", "#######", "#######" },
            new[] { "##...##", "##...##", "##...##", "##...##", "#######", "#######", ".....##", ".....##", ".....##", ".....##", ".....##" },
            new[] { "#######", "#######", "##.....", "##.....", "#######", "#######", ".....##", ".....##", ".....##", "#######", "#######" },
            new[] { "#######", "#######", "##.....", "##.....", "#######", "#######", "##...##", "##...##", "##...##", "#######", "#######" },
            new[] { "#######", "#######", ".....##", ".....##", "....##.", "....##.", "...##..", "...##..", "...##..", "...##..", "...##.." },
            new[] { "#######", "#######", "##...##", "##...##", "#######", "#######", "##...##", "##...##", "##...##", "#######", "#######" },
            new[] { "#######", "#######", "##...##", "##...##", "#######", "#######", ".....##", ".....##", ".....##", "#######", "#######" }
        };
        /// <summary>
        /// Thirteen by seven; drawn 9 pixels into the 30-wide window, it ends at 22.
        /// </summary>
        static readonly string[] Infinity =
        {
            "..###...###..",
            ".#...#.#...#.",
            "#.....#.....#",
            "#....#.#....#",
            "#.....#.....#",
            ".#...#.#...#.",
            "..###...###..",
        };
        // The weapon slot numbers 1-3.
        static readonly string[][] SlotDigits =
        {
            new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." },
            new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".#...", "#####" },
            new[] { ".###.", "#...#", "....#", "..##.", "....#", "#...#", ".###." }
        };
    }
}
