/*
 * Draws the play screen's bottom status bar into a Shooter98Raster, and builds a mission's level
 * and simulation from its authored table. CoreHud bakes every digit, icon and key-card texture
 * from its palette once, in the constructor. Each frame, Draw reads a CoreHudState and paints the
 * wells left to right, then the message backdrop and the crosshair. CoreLevelMission turns the
 * table's rows, cells, ceilings and lights into a Shooter98Level, and CreateSim adds the player,
 * the world, the skill-filtered pickups and spawns, and the goal chamber. A table's row 0 becomes
 * the largest z value, because the row index is flipped.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The play screen's status bar: health, armour, the owned weapon slots, the key well, ammo and
    /// the message backdrop, drawn as raster geometry with glyphs built here from bit patterns.
    /// </summary>
    public sealed class CoreHud
    {
        /// <summary>
        /// The bar fills rows 206 to 239, so the play area above it is rows 0 to 205.
        /// </summary>
        public const int BarY = 206, BarHeight = 34;
        public const int DigitW = 8, DigitH = 12;
        /// <summary>
        /// MessageH is the backdrop height for a single message line; each extra line adds 8 pixels
        /// in Draw.
        /// </summary>
        public const int MessageX = 4, MessageY = 4, MessageH = 11;

        /// <summary>
        /// Fixed pixel widths for the left wells (health and armour), the right group (keys and
        /// ammo), and the weapon-slot well between them.
        /// </summary>
        private const int LeftGroupW = 156, RightGroupW = 122, SlotsW = 38;
        /// <summary>The narrowest frame the bar can be drawn into; narrower frames throw.</summary>
        public const int MinWidth = 320;

        /// <summary>The message line is clipped to the inside of the bar.</summary>
        public static int MessageWidth(int frameWidth) { return frameWidth - 8; }

        /// <summary>
        /// Every texture colour comes from this palette, so textures are baked once in the
        /// constructor and never rebuilt.
        /// </summary>
        private readonly CorePalette pal;

        // the digits in the lit ramp, the low ramp, and the shadow drawn behind them
        private readonly Shooter98Texture[] digits = new Shooter98Texture[10];
        /// <summary>
        /// The low ramp is used for health under 25 and ammo under 10.
        /// </summary>
        private readonly Shooter98Texture[] digitsLow = new Shooter98Texture[10];
        /// <summary>
        /// Drawn one pixel down and right of each digit to give it a drop shadow.
        /// </summary>
        private readonly Shooter98Texture[] digitShadow = new Shooter98Texture[10];

        private readonly Shooter98Texture health;
        private readonly Shooter98Texture armour;
        /// <summary>
        /// Three baked versions of the same card shape: held red, held amber, and an empty slot in
        /// the dark well colour.
        /// </summary>
        private readonly Shooter98Texture cardRed, cardAmber, cardEmpty;

        // per-ammo-kind icons
        private readonly Shooter98Texture[] ammoIcons = new Shooter98Texture[4];

        /// <summary>
        /// Bakes every glyph up front, so Draw only blits textures.
        /// </summary>
        public CoreHud(CorePalette palette)
        {
            pal = palette;
            for (int d = 0; d < 10; d++)
            {
                digits[d] = Digit(Digits[d], pal.HudAmber, pal.HudAmberDim);
                // Low digits use the first two Fire entries as their top and bottom colours.
                digitsLow[d] = Digit(Digits[d], pal.Fire[1], pal.Fire[0]);
                digitShadow[d] = Digit(Digits[d], pal.HudShadow, pal.HudShadow);
            }
            health = Icon(HealthRows);
            armour = Icon(ArmourRows);
            // The index here is the ammo kind; Draw clamps AmmoKind to 0..3 before it looks an
            // icon up.
            ammoIcons[0] = Icon(BulletRows);
            ammoIcons[1] = Icon(ShellRows);
            ammoIcons[2] = Icon(CellRows);
            ammoIcons[3] = Icon(RocketRows);
            cardRed = Card(pal.Fire[1], pal.P(3));
            cardAmber = Card(pal.HudAmber, pal.HudAmberDim);
            cardEmpty = Card(pal.HudDark, pal.HudDark);
        }

        /// <summary>
        /// Throws for frames narrower than MinWidth; the right group is anchored to the frame's
        /// right edge, so wider frames widen the gap around the slots. When MessageSlot is set, a
        /// stippled box starts at (2,2), is frameWidth-4 wide, and is 11 pixels tall plus 8 for
        /// each extra line (3 lines gives 27). The crosshair is drawn last, on top.
        /// </summary>
        public void Draw(Shooter98Raster r, in CoreHudState s)
        {
            int y = BarY, width = r.Width;
            if (width < MinWidth) throw new ArgumentOutOfRangeException(nameof(r),
                "CoreHud needs a frame width of at least " + MinWidth);
            r.BevelBox(0, y, width, BarHeight, pal.HudMid, pal.HudLight, pal.HudShadow);
            r.HLine(0, y, width, pal.HudShadow);

            // At width 320, keyLeft is 198; the ammo well then spans 224 to 316, ending 4 pixels
            // inside the frame.
            int keyLeft = width - RightGroupW;          // right group starts here
            int ammoX = keyLeft + 26;

            // LEFT HALF: health and armour wells
            Well(r, 4, y + 5, 72, 24);
            r.Blit(health, 8, y + 11, 1, false);
            // Health below 25 switches to the low ramp.
            DrawNumber(r, 24, y + 11, s.Health, s.Health < 25);

            Well(r, 80, y + 5, 72, 24);
            r.Blit(armour, 84, y + 11, 1, false);
            DrawNumber(r, 100, y + 11, s.Armour, false);

            // WEAPONS OWNED: centred in the gap between the halves
            int x = LeftGroupW + Math.Max(0, keyLeft - 4 - LeftGroupW - SlotsW) / 2;
            // x is the slot well's left edge, centred in the free space between the groups. At
            // width 320 the free space is 198-4-156-38 = 0, so x = 156; at width 400 it is 80, so
            // x = 196.
            Well(r, x, y + 5, SlotsW, 24);
            // A WeaponSlots of zero or below means 4; any other value is clamped to 1..4.
            int slots = Shooter98Util.Clamp(s.WeaponSlots <= 0 ? 4 : s.WeaponSlots, 1, 4);
            // Four slots form a 2x2 grid of 15x10 cells. Fewer slots share a single row 32 pixels
            // wide with 1-pixel gaps: 2 slots give cells 15 wide, 3 slots give 10, 1 slot gives
            // 32.
            int cellW = slots == 4 ? 15 : (32 - (slots - 1)) / slots;
            int cellH = slots == 4 ? 10 : 14;
            for (int i = 0; i < slots; i++)
            {
                // In the grid, bit 0 of i picks the column (17 pixels apart) and bit 1 picks the
                // row (11 pixels apart).
                int wx = x + 3 + (slots == 4 ? (i & 1) * 17 : i * (cellW + 1));
                int wy = slots == 4 ? y + 7 + (i >> 1) * 11 : y + 10;
                // Slot i is owned when bit i of WeaponsOwned is set. Weapon is 1-based here, so
                // Weapon == 1 highlights slot 0.
                bool owned = (s.WeaponsOwned & 1 << i) != 0;
                bool active = s.Weapon == i + 1;
                // Ink priority is active, then owned, then the dark colour for slots not owned.
                var ink = active ? pal.HudAmber : owned ? pal.HudAmberDim : pal.HudDark;
                if (active)
                {
                    r.FillRect(wx, wy, cellW, cellH, pal.HudMid);
                    r.Rect(wx, wy, cellW, cellH, pal.HudAmberDim);
                }
                // In a single row, each number is centred in its cell, using the font's measured
                // width and a 7-pixel glyph height.
                if (slots == 4)
                    r.Number(wx + 5, wy + 2, i + 1, 1, 1, Shooter98TextStyle.Plain, ink, pal.HudShadow, pal.HudShadow);
                else
                    r.Number(wx + (cellW - Shooter98Font.NumberWidth(i + 1, 1, 1)) / 2, wy + (cellH - 7) / 2,
                        i + 1, 1, 1, Shooter98TextStyle.Plain, ink, pal.HudShadow, pal.HudShadow);
            }

            // KEYS: one card, or two stacked
            Well(r, keyLeft, y + 5, 22, 24);
            int keyCol = keyLeft + 5;
            // Only a KeySlots of exactly 1 draws a single, vertically centred red card; any other
            // value draws red above amber.
            if (s.KeySlots == 1)
                r.Blit(s.KeyRed ? cardRed : cardEmpty, keyCol, y + 13, 1, false);
            else
            {
                r.Blit(s.KeyRed ? cardRed : cardEmpty, keyCol, y + 8, 1, false);
                r.Blit(s.KeyAmber ? cardAmber : cardEmpty, keyCol, y + 19, 1, false);
            }

            // AMMO: the selected weapon's icon and live count, or "--" when it uses none
            Well(r, ammoX, y + 5, 92, 24);
            // The icon is centred on y+17 using the icon's own height, because the four icons
            // differ in size.
            var ammoIcon = ammoIcons[Shooter98Util.Clamp(s.AmmoKind, 0, 3)];
            r.Blit(ammoIcon, ammoX + 6, y + 17 - ammoIcon.Height / 2, 1, false);
            // A negative Ammo means the weapon uses none, so "--" replaces the digits.
            if (s.Ammo >= 0)
                DrawNumber(r, ammoX + 26, y + 11, s.Ammo, s.Ammo < 10);
            else
                r.Text(ammoX + 32, y + 14, "--", 2, Shooter98TextStyle.Plain,
                    pal.HudAmberDim, pal.HudShadow, pal.HudShadow);

            // THE MESSAGE LINE: a stippled backdrop behind the message rows
            if (s.MessageSlot)
                r.FillRectStipple(2, 2, MessageWidth(r.Width) + 4,
                    MessageH + (s.MessageLines > 1 ? (s.MessageLines - 1) * 8 : 0), pal.HudShadow);

            DrawCrosshair(r);
        }

        /// <summary>Scanlines drawn over the play area above the bar while a pickup flashes.</summary>
        public void DrawPickupFlash(Shooter98Raster r, int pickupTick)
        {
            // Tick 1 draws every 4th row and tick 0 every 2nd; any other tick sets the spacing to
            // 0, and the loop condition then draws nothing.
            int every = pickupTick == 1 ? 4 : pickupTick == 0 ? 2 : 0;
            for (var row = 0; every > 0 && row < BarY; row += every)
                r.HLine(0, row, r.Width, pal.HudAmber);
        }

        /// <summary>A small cross with a gap at the centre of the view, on the horizon line.</summary>
        public void DrawCrosshair(Shooter98Raster r)
        {
            // The vertical centre is the raster's horizon, truncated to an int.
            int cx = r.Width / 2, cy = (int)r.HorizonY;
            // Each arm is 3 pixels long and starts 3 pixels from the centre, leaving a 2-pixel gap
            // on each side with only the centre pixel lit.
            r.HLine(cx - 5, cy, 3, pal.HudAmber); r.HLine(cx + 3, cy, 3, pal.HudAmber);
            r.VLine(cx, cy - 5, 3, pal.HudAmber); r.VLine(cx, cy + 3, 3, pal.HudAmber);
            r.SetPixel(cx, cy, pal.HudAmberDim);
        }

        // up to three digits, 10px apart, leading zeros skipped, each over its shadow
        private void DrawNumber(Shooter98Raster r, int x, int y, int value, bool low)
        {
            // Values are clamped to 0..999, so larger values show as 999 and negatives as 0.
            value = Shooter98Util.Clamp(value, 0, 999);
            var ink = low ? digitsLow : digits;
            for (var i = 0; i < 3; i++)
            {
                var pow = i == 0 ? 100 : i == 1 ? 10 : 1;
                // Leading zeros are skipped but the ones digit never is, so numbers stay
                // right-aligned: 45 draws 4 at x+10 and 5 at x+20, and 0 draws a single 0 at x+20.
                // Zeros inside a number are kept, so 105 draws all three digits.
                if (value < pow && pow > 1) continue;
                var digit = value / pow % 10;
                var dx = x + i * 10;
                r.Blit(digitShadow[digit], dx + 1, y + 1, 1, false);
                r.Blit(ink[digit], dx, y, 1, false);
            }
        }

        /// <summary>
        /// The light and shadow colours are swapped relative to the bar's own bevel, so each well
        /// reads as sunken.
        /// </summary>
        private void Well(Shooter98Raster r, int x, int y, int w, int h)
            => r.BevelBox(x, y, w, h, pal.HudDark, pal.HudShadow, pal.HudLight);

        /// <summary>A digit glyph: the top half in one colour, the bottom half in another.</summary>
        private static Shooter98Texture Digit(string[] rows, byte top, byte bottom)
        {
            // The texture starts filled with 255, and only '#' cells are overwritten. RefreshKey
            // runs once, after all pixels are set.
            var t = new Shooter98Texture(DigitW, DigitH, 255);
            for (var y = 0; y < DigitH; y++)
                for (var x = 0; x < DigitW; x++)
                    if (rows[y][x] == '#') t.Set(x, y, y < DigitH / 2 ? top : bottom);
            t.RefreshKey();
            return t;
        }

        /// <summary>
        /// Indexed by digit value; each entry is 12 rows of 8 columns.
        /// </summary>
        private static readonly string[][] Digits =
        {
            // 0 / 1 / 2 / 3 / 4 / 5 / 6 / 7 / 8 / 9
            new[]{ ".######.", "########", "##....##", "##....##", "##...###", "##..####", "####..##", "###...##", "##....##", "##....##", "########", ".######." },
            new[]{ "...###..", "..####..", ".#####..", "...###..", "...###..", "...###..", "...###..", "...###..", "...###..", "...###..", ".#######", ".#######" },
            new[]{ ".######.", "########", "##....##", "......##", ".....###", "...####.", ".####...", "###.....", "##......", "##......", "########", "########" },
            new[]{ ".######.", "########", "##....##", "......##", "......##", "..#####.", "..#####.", "......##", "......##", "##....##", "########", ".######." },
            new[]{ "##....##", "##....##", "##....##", "##....##", "##....##", "########", "########", "......##", "......##", "......##", "......##", "......##" },
            new[]{ "########", "########", "##......", "##......", "#######.", "########", "......##", "......##", "......##", "##....##", "########", ".######." },
            new[]{ ".######.", "########", "##....##", "##......", "##......", "#######.", "########", "##....##", "##....##", "##....##", "########", ".######." },
            new[]{ "########", "########", "##....##", "......##", ".....###", "....###.", "...###..", "...##...", "...##...", "...##...", "...##...", "...##..." },
            new[]{ ".######.", "########", "##....##", "##....##", "###..###", ".######.", ".######.", "###..###", "##....##", "##....##", "########", ".######." },
            new[]{ ".######.", "########", "##....##", "##....##", "##....##", "########", ".#######", "......##", "......##", "##....##", "########", ".######." },
        };

        // the health and armour icons, 11x11
        private static readonly string[] HealthRows =
        {
            "...ooooo...",
            "...oaaao...",
            "...oaado...",
            "ooooaadoooo",
            "oaaaaaaaaao",
            "oaaaaaaaado",
            "odddaaadddo",
            "ooooaadoooo",
            "...oaado...",
            "...odddo...",
            "...ooooo...",
        };

        private static readonly string[] ArmourRows =
        {
            "..ooooooo..",
            ".oaaaaaaao.",
            "oaaaaoaaaao",
            "oaaaaoaaaao",
            "oaoooooooao",
            "oaaaaoaaado",
            "oaaaaoaaado",
            ".oaaaoaddo.",
            "..oaaodddo.",
            "...oaodo...",
            "....ooo....",
        };

        /// <summary>
        /// '.' is clear, and the other letters map to palette shades. 'r' is used only by the shell
        /// and rocket icons, and 'm' only by the bullet icon.
        /// </summary>
        private Shooter98Texture Icon(string[] rows)
            => Shooter98Texture.FromRows(rows, new Shooter98PixelLegend().MapClear('.').Map('o', pal.HudShadow).Map('a', pal.HudAmber).Map('d', pal.HudAmberDim).Map('r', pal.Fire[1]).Map('m', pal.HudMid));

        /// <summary>
        /// The card legend has no clear entry; every character in CardRows is mapped.
        /// </summary>
        private Shooter98Texture Card(byte face, byte dark)
            => Shooter98Texture.FromRows(CardRows, new Shooter98PixelLegend().Map('o', pal.HudShadow).Map('k', face).Map('s', dark));

        static readonly string[] BulletRows = { "..o..", ".oao.", ".oao.", "oaaao", "oaado", "omddo", "odddo", "odddo", "odddo", "oaaao", "ooooo" };
        static readonly string[] ShellRows = { ".oooo.", "orrrro", "orrrro", "orrrro", "orrrro", "orrrro", "orrrro", "oaaaao", "oddddo", "oooooo" };
        static readonly string[] CellRows = { ".oooooo.", "oaaaaaao", "oaoooodo", "oaoaadod", "oaoaadod", "oaoooodo", "oaaaaaao", ".oooooo." };
        static readonly string[] RocketRows = { "...o...", "..oro..", ".orrro.", ".oaaao.", ".oaado.", ".oaado.", ".oaado.", "ooaadoo", "oo.o.oo" };
        static readonly string[] CardRows = { "oooooooooooo", "okkkkkkkkkko", "okoookkkkkko", "okoookksssko", "okkkkkkkkkko", "okksssssskko", "okkkkkkkkkko", "oooooooooooo" };
    }

    /// <summary>
    /// A mission as data: the level built from its authored table, its textures and sky, and the
    /// prop placements, plus the setup of a simulation with its player, pickups, spawns and world.
    /// </summary>
    public sealed class CoreLevelMission
    {
        // the player's collision box and movement
        public const int PlayerFlags = 183;
        public const float PlayerRadius = 0.4f, PlayerHeight = 1.8f, PlayerEye = 1.5f;
        public const float PlayerSpeed = 7.0f, PlayerRunSpeed = 10.0f;

        /// <summary>
        /// The authored source that every other field, and each BuildLevel call, is derived from.
        /// </summary>
        public readonly CoreMissionTable Table;

        /// <summary>The palette the sky, textures and HUD are baked in.</summary>
        public readonly CorePalette Palette;

        public readonly CoreMissionTextures Textures;
        public readonly Shooter98Texture Sky;
        public readonly CorePropPlacement[] Props;
        /// <summary>
        /// Width comes from the first row's length and Depth from the row count.
        /// </summary>
        public readonly int Width, Depth;
        public readonly float CellSize;
        public readonly float StartX, StartZ, StartYaw;
        public const int GoalFlag = 15;

        /// <summary>
        /// Without a table argument, the mission uses CoreLevelMissionBurning's table.
        /// </summary>
        public CoreLevelMission(CorePalette palette) : this(palette, CoreLevelMissionBurning.Table) { }

        /// <summary>Builds the level from whichever authored <paramref name="table"/> it is handed.</summary>
        public CoreLevelMission(CorePalette palette, CoreMissionTable table)
        {
            Palette = palette;
            Table = table;
            Textures = new CoreMissionTextures(palette);
            Sky = CoreLevelSky.Build(palette);
            Width = table.Rows[0].Length;
            Depth = table.Rows.Length;
            CellSize = table.CellSize;
            StartX = X(table.StartCol); StartZ = Z(table.StartRow);
            StartYaw = table.StartYawDeg * Mathf.Deg2Rad;
            // A level is built here only to read floor heights for props; CreateSim builds its
            // own.
            var level = BuildLevel();
            Props = new CorePropPlacement[table.Props.Length];
            for (var i = 0; i < Props.Length; i++)
            {
                var p = table.Props[i];
                float px = X(p.Col), pz = Z(p.Row);
                Props[i] = new CorePropPlacement
                {
                    Kind = p.Kind, X = px, Z = pz,
                    // ground plus the prop's own height delta
                    Y = level.FloorAt(px, pz) + p.DY,
                    Yaw = p.YawDeg * Mathf.Deg2Rad, Burning = p.Burning,
                };
            }
        }

        /// <summary>
        /// World x is simply column times cell size.
        /// </summary>
        public float X(float col) { return col * CellSize; }
        /// <summary>
        /// Rows are flipped so that row 0 lands farthest in z. With Depth 20 and CellSize 2, row 3
        /// gives z = 34. This is one cell above Cz(3) * CellSize, which is 32.
        /// </summary>
        public float Z(float row) { return (Depth - row) * CellSize; }

        // row -> cell z: the table keeps the editor's row order, and z grows the other way
        public int Cz(int row) { return Depth - 1 - row; }

        /// <summary>
        /// Skill 2 gives mask 4, so an entry whose Skills is 6 appears on skills 1 and 2.
        /// </summary>
        public static int SkillBit(int skill) { return 1 << skill; }

        /// <summary>
        /// Returns a fresh level on each call; callers do not share one instance.
        /// </summary>
        public Shooter98Level BuildLevel()
        {
            var cells = new Shooter98CellLegend();
            // Each table cell symbol is mapped to a cell definition, and PegEdges becomes a Peg
            // byte of 1 or 0.
            foreach (var c in Table.Cells)
                cells.Map(c.Symbol, new Shooter98CellDef
                {
                    Solid = c.Solid, Sky = c.Sky, Floor = c.Floor, Ceiling = c.Ceiling,
                    FloorTex = c.FloorTex, CeilingTex = c.CeilingTex, WallTex = c.WallTex,
                    LowerTex = c.LowerTex, UpperTex = c.UpperTex, Light = c.Light,
                    Peg = c.PegEdges ? (byte)1 : (byte)0,
                });
            var level = Shooter98Level.Parse(Table.Rows, cells, Textures.All, Table.CellSize);
            // per-cell ceiling overrides on open cells; ' ' keeps the cell's
            if (Table.Ceilings != null) ApplyCeilings(level, Table.Ceilings);
            // Light rows are optional, like ceiling rows.
            if (Table.Lights != null) level.SetLightRows(Table.Lights);
            // Side shading is set before Build, which makes the level from these settings.
            level.SideShadeX16 = -16; level.SideShadeZ16 = 0;
            level.Build();
            return level;
        }

        static void ApplyCeilings(Shooter98Level lv, string[] rows)
        {
            for (var row = 0; row < rows.Length; row++)
                for (var col = 0; col < rows[row].Length; col++)
                {
                    char key = rows[row][col];
                    float h;
                    // '1' to '9' give heights of 1 to 9, 'a' gives PlayerRunSpeed's value of 10,
                    // and 'b' gives 11. Any other key gives -1, which leaves the cell untouched.
                    if (key >= '1' && key <= '9') h = key - '0';
                    else if (key == 'a') h = PlayerRunSpeed;
                    else if (key == 'b') h = 11f;
                    else h = -1;
                    // This uses the same row flip as Cz, so row 0 of the strings indexes the
                    // highest z row of Flags.
                    int i = (lv.Depth - 1 - row) * lv.Width + col;
                    // Only cells with bit 0 of Flags set take the override.
                    if (h > 0 && (lv.Flags[i] & 1) != 0) lv.Ceiling[i] = h;
                }
        }

        public Shooter98Sim CreateSim(int skill, ulong seed)
        {
            // StepHeight is the only sim config value taken from the table.
            var sim = new Shooter98Sim(BuildLevel(), new Shooter98SimConfig { StepHeight = Table.StepHeight }, seed);
            // Brains are set up before any actor is spawned.
            CoreBrains.Setup(sim, skill);
            // The player is spawned before the world and the enemies, at the table's start cell
            // and yaw.
            var p = sim.SpawnActor(StartX, StartZ, StartYaw, PlayerRadius, PlayerHeight, PlayerFlags);
            p.Team = 1;
            p.EyeHeight = PlayerEye;
            p.Speed = PlayerSpeed;
            p.RunSpeed = PlayerRunSpeed;
            // The player starts owning only slot 0 (mask 1), with weapon index 0 selected.
            p.WeaponsOwned = 1;
            p.Weapon = 0;
            p.Health = p.MaxHealth = 100;
            AddWorld(sim);
            // Pickups and spawns are added only if their Skills mask includes this skill's bit.
            int bit = SkillBit(skill);
            foreach (var pk in Table.Pickups)
                if ((pk.Skills & bit) != 0) sim.AddPickup(pk.Kind, pk.Amount, pk.Arg, X(pk.Col), Z(pk.Row));
            // Spawn yaw is authored in degrees and converted to radians.
            foreach (var s in Table.Spawns)
                if ((s.Skills & bit) != 0) CoreBrains.Spawn(sim, s.Kind, X(s.Col), Z(s.Row), s.YawDeg * Mathf.Deg2Rad);
            var ch = Table.Chamber;
            // The goal chamber is always added, whatever the skill.
            SpawnChamber(sim, X(ch.Col), Z(ch.Row), ch.YawDeg * Mathf.Deg2Rad);
            return sim;
        }

        /// <summary>Adds the mission's movers, switches and triggers — the authored world only;
        /// CreateSim adds the actors too — and rebuilds the level.</summary>
        public void AddWorld(Shooter98Sim sim)
        {
            // Because rows are flipped by Cz, R1 supplies the lower z and R0 the higher. With
            // Depth 20, R0=3 and R1=5 give z from 14 to 16.
            foreach (var m in Table.Movers)
            {
                // Kind 0 is a door; any other kind becomes a lift. Low is passed twice, in the
                // third and the last height arguments.
                var mv = sim.AddMover(m.Kind == 0 ? Shooter98MoverKind.Door : Shooter98MoverKind.Lift,
                    m.C0, Cz(m.R1), m.C1, Cz(m.R0), m.Low, m.High, m.Low, m.Tag);
                mv.Speed = m.Speed; mv.KeyMask = m.KeyMask; mv.WaitTicks = m.WaitTicks;
                mv.UseActivated = m.UseActivated; mv.AutoReturn = m.AutoReturn;
            }
            foreach (var s in Table.Switches) sim.AddSwitch(s.Col, Cz(s.Row), new Shooter98Action(s.Action, s.Arg));
            // Triggers take their rectangle corners the same flipped way as movers, and their Once
            // flag from the table.
            foreach (var t in Table.Triggers) sim.AddTrigger(t.C0, Cz(t.R1), t.C1, Cz(t.R0), new Shooter98Action(t.Action, t.Arg)).Once = t.Once;
            // The level is rebuilt after the movers are added, and ClearDirty is called after that
            // rebuild.
            sim.Level.Build();
            sim.ClearDirty();
        }

        /// <summary>
        /// Counts the authored spawns of one kind present at a skill, using the same skill-bit test
        /// as CreateSim.
        /// </summary>
        public int SpawnCount(int skill, int kind)
        {
            int n = 0;
            foreach (var s in Table.Spawns)
                if (s.Kind == kind && (s.Skills & SkillBit(skill)) != 0) n++;
            return n;
        }

        /// <summary>
        /// The same count as the overload above, over all kinds.
        /// </summary>
        public int SpawnCount(int skill)
        {
            int n = 0;
            foreach (var s in Table.Spawns)
                if ((s.Skills & SkillBit(skill)) != 0) n++;
            return n;
        }

        /// <summary>Spawns the mission's goal chamber; returns what CoreChamber.Spawn returns.</summary>
        public static int SpawnChamber(Shooter98Sim sim, float x, float z, float yaw)
            => CoreChamber.Spawn(sim, x, z, yaw);

        /// <summary>The mission is complete when the chamber is destroyed.</summary>
        public static bool IsComplete(Shooter98Sim sim) => CoreChamber.Destroyed(sim);
    }
}
