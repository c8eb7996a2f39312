/*
 * Draws the RTS screen's lower control console and top resource bar into a SpaceRtsBlitter's
 * palette-indexed pixels. The constructor builds the team remap and health-tint tables, renders
 * all static chrome once into a scratch blitter, and keeps two byte strips from it: the console
 * from row 339 down and the 14-row top bar. Each frame, Draw rebuilds the minimap lookup tables
 * when the scene's map object has changed, blits both cached strips, and then layers the minimap,
 * selection display, command card and resource readouts on top. The minimap tables from BindMap
 * and the 12-entry selection buffer are the state shared between frames.
 */
using System;

namespace InternetCafeIdle
{
    public sealed partial class SpaceRtsConsole
    {
        /// <summary>
        /// The top bar covers rows 0–13, so the world view starts at row 14. It ends at 364, the
        /// console's lowest top edge (CentreTop), giving 364 - 14 = 350 rows.
        /// </summary>
        public const int BarHeight = 14;
        public const int ViewTop = 14;
        public const int ViewBottom = 364;
        public const int ViewHeight = 350;

        /// <summary>
        /// The side pads rise to row 340 and the centre sits at 364. The left chamfer spans columns
        /// 156–179 and drops 1 row per column, so 24 columns cover the 24-row difference.
        /// </summary>
        public const int PodTop = 340;
        public const int CentreTop = 364;
        public const int LeftPodRight = 156;
        public const int Chamfer = 24;

        /// <summary>
        /// The minimap inlay is a 128-pixel square at (14,348), so it ends at row 476, just above
        /// the bottom shading rows.
        /// </summary>
        public const int MiniX = 14;
        public const int MiniY = 348;
        public const int MiniSize = 128;
        public const int NotePad = 8;

        /// <summary>
        /// The command card is a 3×3 grid of 40×38 buttons. Rows start at 352, 393 and 434, so the
        /// last row ends at 472.
        /// </summary>
        public const int CardY = 352;
        public const int ButtonW = 40;
        public const int ButtonH = 38;
        public const int ButtonGapX = 4;
        public const int ButtonGapY = 3;

        /// <summary>
        /// The selection display is centred horizontally. The name and info slots sit 84 px in from
        /// its left edge, to the right of the single-object portrait frame.
        /// </summary>
        public const int SelY = 370;
        public const int SelW = 268;
        public const int SelH = 106;
        public const int NameSlotY = 376;
        public const int NameSlotW = 180;
        public const int NameSlotH = 13;
        public const int InfoSlotY = 412;
        public const int InfoSlotW = 180;
        public const int InfoSlotH = 30;

        /// <summary>
        /// The three readout boxes in the top bar occupy rows 2–11.
        /// </summary>
        private const int ReadoutY = 2;
        private const int ReadoutH = 10;

        /// <summary>
        /// This is one row above PodTop, because DrawChrome puts an outline pixel at ProfileTop -
        /// 1. The cached strip therefore holds rows 339–479, which is 141 rows.
        /// </summary>
        private const int ChromeTop = 339;
        private readonly byte[] chrome = new byte[SpaceRtsBlitter.Width * (480 - ChromeTop)];
        private readonly byte[] bar = new byte[SpaceRtsBlitter.Width * BarHeight];
        /// <summary>
        /// These are three 256-entry tables mapping sprite palette indices to shades of one ramp
        /// each. They are indexed by the HealthTable result (0, 1 or 2), and wireEdge holds each
        /// ramp's outline colour.
        /// </summary>
        private readonly byte[][] wire = new byte[3][];
        private readonly byte[] wireEdge = new byte[3];
        /// <summary>
        /// These are team colour tables indexed by player number, so lookups cover players 0 to 5.
        /// </summary>
        private readonly byte[][] remaps = new byte[6][];
        /// <summary>
        /// Each minimap pixel stores a precomputed terrain colour and the map tile it samples. Tile
        /// indices are held as ushort, with ushort.MaxValue reserved for letterbox pixels outside
        /// the map.
        /// </summary>
        private readonly byte[] miniTerrain = new byte[MiniSize * MiniSize];
        private readonly ushort[] miniTile = new ushort[MiniSize * MiniSize];
        /// <summary>
        /// miniW and miniH are the map's scaled size inside the 128 square. miniOx and miniOy are
        /// the offsets that centre it.
        /// </summary>
        private int miniW = MiniSize;
        private int miniH = MiniSize;
        private int miniOx;
        private int miniOy;
        /// <summary>
        /// BindMap last built the minimap tables for this map. Draw compares it by reference to
        /// decide whether to rebuild them.
        /// </summary>
        private SpaceRtsMap boundMap;
        /// <summary>
        /// CollectSelection fills this buffer. Its 12 entries match the 2 rows of 6 cells in the
        /// multi-selection grid.
        /// </summary>
        private readonly SpaceRtsSceneObject[] selection = new SpaceRtsSceneObject[12];

        public static int ViewWidth { get { return SpaceRtsBlitter.Width; } }
        /// <summary>
        /// The right pad mirrors the left one, so it begins LeftPodRight columns in from the right
        /// edge.
        /// </summary>
        public static int RightPodLeft { get { return SpaceRtsBlitter.Width - LeftPodRight; } }
        public static int CardX { get { return RightPodLeft + 16; } }
        public static int SelX { get { return (SpaceRtsBlitter.Width - SelW) / 2; } }
        public static int NameSlotX { get { return SelX + 84; } }
        public static int InfoSlotX { get { return NameSlotX; } }
        /// <summary>
        /// The readout boxes are placed from the right edge. With widths 72, 80 and 46, they span
        /// W-210..W-138, W-134..W-54 and W-50..W-4.
        /// </summary>
        private static int CrystalBoxX { get { return SpaceRtsBlitter.Width - 210; } }
        private static int SupplyBoxX { get { return SpaceRtsBlitter.Width - 134; } }
        private static int ClockBoxX { get { return SpaceRtsBlitter.Width - 50; } }
        /// <summary>
        /// These are the menu button's x, y, width and height in the top bar. Both drawing and
        /// hit-testing read them, so the two always agree.
        /// </summary>
        public static readonly int[] MenuSlot = { 4, 2, 62, 10 };

        public SpaceRtsConsole()
        {
            // Remaps and wire tables must exist before any frame is drawn. The chrome is then
            // drawn once into a scratch blitter cleared to 0, so every pixel the chrome does not
            // touch in the cached strips stays index 0.
            for (int i = 0; i < remaps.Length; i++)
            {
                remaps[i] = SpaceRtsPalette.CreateTeamRemap(i);
            }
            BuildWireTables();
            var s = new SpaceRtsBlitter();
            s.Clear(0);
            DrawChrome(s);
            // This copies rows ChromeTop–479 into chrome, and the next line copies rows 0–13 into
            // bar. Both rely on row-major pixels with stride SpaceRtsBlitter.Width.
            Buffer.BlockCopy(s.Pixels, ChromeTop * SpaceRtsBlitter.Width, chrome, 0, chrome.Length);
            Buffer.BlockCopy(s.Pixels, 0, bar, 0, bar.Length);
        }

        // ----- console profile ------------------------------------------

        // Top edge of the console at screen column x: raised side pads,
        // chamfered down onto a lower centre section.
        public static int ProfileTop(int x)
        {
            // Worked example: x = 170 lies on the left slope and gives 340 + 14 = 354. On the
            // right slope, column RightPodLeft - 24 gives 364, and each further column rises one
            // row, up to 341 at RightPodLeft - 1.
            if (x < LeftPodRight) return PodTop;
            if (x < 180) return PodTop + (x - LeftPodRight);
            if (x < RightPodLeft - Chamfer) return CentreTop;
            if (x < RightPodLeft) return CentreTop - (x - (RightPodLeft - Chamfer));
            return PodTop;
        }

        /// <summary>
        /// Every chrome colour is a step on palette ramp 16. Bevels pair a higher step for the
        /// light edge with a lower one for the dark edge.
        /// </summary>
        private static byte C(int step) { return SpaceRtsPalette.RampIndex(16, step); }

        // ----- static chrome --------------------------------------------

        private static void DrawChrome(SpaceRtsBlitter s)
        {
            // Each column is drawn as an outline pixel just above its profile, a body fill down to
            // row 479, and three shading rows along the top edge. Chamfer columns get a different
            // second row. The last two rows form a bottom shadow.
            int w = SpaceRtsBlitter.Width;
            for (int x = 0; x < w; x++)
            {
                int top = ProfileTop(x);
                s.Put(x, top - 1, 1);
                for (int y = top; y < 480; y++) s.Put(x, y, C(8));
                bool slope = x >= LeftPodRight && x < RightPodLeft &&
                             (x < 180 || x >= RightPodLeft - Chamfer);
                s.Put(x, top, C(15));
                s.Put(x, top + 1, slope ? C(13) : C(12));
                s.Put(x, top + 2, C(10));
                s.Put(x, 479, C(1));
                s.Put(x, 478, C(4));
            }
            // The outer left column gets a highlight and the last two right columns get shadow,
            // from PodTop down. Both edge columns are pad columns, so their top is always PodTop.
            for (int y = PodTop; y < 479; y++)
            {
                s.Put(0, y, C(12));
                s.Put(w - 1, y, C(1));
                s.Put(w - 2, y, C(4));
            }

            // joins at the chamfer corners
            Groove(s, 179, 367, 111);
            // These grooves run 111 rows from row 367, down to row 477, at the foot of each
            // chamfer.
            Groove(s, RightPodLeft - Chamfer, 367, 111);

            // collar rails over each pad
            for (int x = 3; x < LeftPodRight - 2; x++) s.Put(x, 344, C(4));
            for (int x = RightPodLeft + 3; x < w - 3; x++) s.Put(x, 344, C(4));
            // 26 vents at a 4-row pitch span rows 358–459.
            Vents(s, 147, 358, 6, 26);
            Vents(s, RightPodLeft + 4, 358, 7, 26);

            // minimap inlay
            s.Bevel(MiniX - 2, MiniY - 2, MiniSize + 4, MiniSize + 4,
                2, true, 1, C(13), C(2));

            // selection display
            s.Bevel(SelX, SelY, SelW, SelH, 2, true, C(5), C(13), C(2));

            // command card panel
            s.Bevel(CardX - 4, MiniY, MiniSize + 8, MiniSize,
                2, true, C(4), C(13), C(2));
            // Screw positions are fixed pixel coordinates around the pads and at the upper ends of
            // the two chamfer grooves.
            Screw(s, 5, MiniY);
            Screw(s, 150, MiniY);
            Screw(s, 5, 473);
            Screw(s, RightPodLeft + 5, MiniY);
            Screw(s, w - 7, MiniY);
            Screw(s, w - 7, 473);
            Screw(s, 182, 369);
            Screw(s, RightPodLeft - Chamfer - 4, 369);

            // indicator lamps
            s.FillRect(SelX + SelW - 30, CentreTop + 3, 2, 2, 253);
            s.FillRect(SelX + SelW - 24, CentreTop + 3, 2, 2, SpaceRtsTiles.Hz(5));
            s.FillRect(SelX + SelW - 18, CentreTop + 3, 2, 2, SpaceRtsPalette.RampIndex(17, 2));

            // side wings between the chamfers and the selection display
            DeckWing(s, 186, SelX - 6);
            DeckWing(s, SelX + SelW + 6, RightPodLeft - Chamfer - 6);

            // top power bar
            for (int x = 0; x < w; x++)
            {
                s.Put(x, 0, C(12));
                for (int y = 1; y < 12; y++) s.Put(x, y, C(6));
                s.Put(x, 12, C(2));
                s.Put(x, 13, 1);
            }
            DrawMenuButton(s, false);
            Readout(s, CrystalBoxX, 72);
            Readout(s, SupplyBoxX, 80);
            Readout(s, ClockBoxX, 46);
        }

        /// <summary>
        /// The panel is drawn only when the gap is at least 28 px wide. A narrower gap leaves plain
        /// console body.
        /// </summary>
        private static void DeckWing(SpaceRtsBlitter s, int x0, int x1)
        {
            int w = x1 - x0;
            if (w >= 28)
            {
                s.Bevel(x0, SelY, w, SelH, 2, false, C(9), C(13), C(3));
                Screw(s, x0 + 4, SelY + 4);
                Screw(s, x1 - 7, SelY + 4);
                Screw(s, x0 + 4, SelY + SelH - 7);
                Screw(s, x1 - 7, SelY + SelH - 7);
                s.Bevel(x0 + 10, SelY + 12, w - 20, 82, 1, true, C(5), C(12), C(1));
                Vents(s, x0 + 12, SelY + 15, w - 24, 19);
            }
        }

        /// <summary>
        /// This is public so the button can be redrawn pressed over the cached bar. The cached copy
        /// holds only the unpressed state.
        /// </summary>
        public static void DrawMenuButton(SpaceRtsBlitter b, bool pressed)
        {
            b.Bevel(MenuSlot[0], MenuSlot[1], MenuSlot[2], MenuSlot[3],
                    1, pressed, pressed ? C(6) : C(9), C(14), C(2));
        }

        public static bool InMenuButton(int x, int y)
        {
            // The test uses half-open bounds: x in [4,66) and y in [2,12).
            return x >= MenuSlot[0] && y >= MenuSlot[1] &&
                   x < MenuSlot[0] + MenuSlot[2] && y < MenuSlot[1] + MenuSlot[3];
        }

        private static void Readout(SpaceRtsBlitter s, int x, int w)
        {
            s.Bevel(x, ReadoutY, w, ReadoutH, 1, true, 1, C(12), C(1));
        }

        private static void Groove(SpaceRtsBlitter s, int x, int y, int h)
        {
            s.VLine(x, y, h, C(3));
            s.VLine(x + 1, y, h, C(12));
        }

        /// <summary>
        /// Each vent is a dark line with a lighter line beneath it, repeated every 4 rows. count
        /// vents therefore cover 4·count − 2 rows.
        /// </summary>
        private static void Vents(SpaceRtsBlitter s, int x, int y, int w, int count)
        {
            for (int i = 0; i < count; i++)
            {
                s.HLine(x, y + i * 4, w, C(1));
                s.HLine(x, y + i * 4 + 1, w, C(11));
            }
        }

        /// <summary>
        /// This is a 3×3 rivet lit at the top-left and shaded at the bottom-right. Its corners
        /// (x+2,y) and (x,y+2) are left untouched, which rounds it.
        /// </summary>
        private static void Screw(SpaceRtsBlitter s, int x, int y)
        {
            s.Put(x, y, C(14));
            s.Put(x + 1, y, C(11));
            s.Put(x, y + 1, C(11));
            s.Put(x + 1, y + 1, C(3));
            s.Put(x + 2, y + 1, C(5));
            s.Put(x + 1, y + 2, C(5));
            s.Put(x + 2, y + 2, C(2));
        }

        /// <summary>
        /// For ramps 4, 18 and 17, each palette index's luminance (weights 30/59/11 per 100) is
        /// spread over a band of ramp steps that avoids the ramp's ends. Index 0 is skipped and
        /// stays 0.
        /// </summary>
        private void BuildWireTables()
        {
            int[] ramps = { 4, 18, 17 };
            for (int r = 0; r < 3; r++)
            {
                wire[r] = new byte[256];
                int len = SpaceRtsPalette.RampLength[ramps[r]];
                for (int i = 1; i < 256; i++)
                {
                    int luma = (SpaceRtsPalette.R(i) * 30 + SpaceRtsPalette.G(i) * 59 +
                                SpaceRtsPalette.B(i) * 11) / 100;
                    int lo = len >= 16 ? 3 : 1, hi = len >= 16 ? len - 3 : len - 2;
                    // Worked example: a ramp of length 16 gives lo 3 and hi 13, so luma 128 gives
                    // 3 + 128·11/256 = 3 + 5 = step 8. Luma 255 gives 3 + 10 = 13.
                    int step = lo + luma * (hi - lo + 1) / 256;
                    wire[r][i] = SpaceRtsPalette.RampIndex(ramps[r], step);
                }
                // The edge step is one above the top of the fill band: len − 2 for long ramps and
                // len − 1 for short ones.
                wireEdge[r] = SpaceRtsPalette.RampIndex(ramps[r], len >= 16 ? len - 2 : len - 1);
            }
        }

        private static int HealthTable(SpaceRtsSceneObject o)
        {
            // Max(1, …) keeps a zero MaxHealth from dividing by zero. The percentage is truncated:
            // 101/200 gives 50, which is not above 50, so the result is table 1.
            int burn = Math.Max(1, o.MaxHealth);
            // Above 50% gives 0, above 25% gives 1, and anything lower gives 2. For example,
            // 30/100 gives table 1.
            return o.Health * 100 / burn > 50 ? 0 : (o.Health * 100 / burn > 25 ? 1 : 2);
        }

        private static byte HealthColour(int table)
        {
            switch (table)
            {
                case 1: return 254;
                case 0: return 253;
                default: return 252;
            }
        }

        // ----- map bind -------------------------------------------------

        public void BindMap(SpaceRtsMap map)
        {
            // The map's longer side is stretched to 128 and the shorter side scaled to match, then
            // centred. A 64×32 map gives miniW 128, miniH 64, miniOx 0 and miniOy 32.
            boundMap = map;
            int side = Math.Max(map.Width, map.Height);
            miniW = map.Width * MiniSize / side;
            miniH = map.Height * MiniSize / side;
            miniOx = (MiniSize - miniW) / 2;
            miniOy = (MiniSize - miniH) / 2;
            for (int py = 0; py < MiniSize; py++)
            {
                for (int px = 0; px < MiniSize; px++)
                {
                    int mx = px - miniOx, my = py - miniOy;
                    if (mx < 0 || my < 0 || mx >= miniW || my >= miniH)
                    {
                        // Letterbox pixels are drawn as index 1 and never read fog.
                        miniTile[py * MiniSize + px] = ushort.MaxValue;
                        miniTerrain[py * MiniSize + px] = 1;
                        continue;
                    }
                    // This is a nearest-neighbour back-mapping. On a 64-wide map with miniW 128,
                    // each tile covers two minimap columns. Maps larger than 128 tiles skip tiles.
                    // Terrain colour is sampled only here; only fog is re-read each frame.
                    int tx = mx * map.Width / miniW, ty = my * map.Height / miniH;
                    miniTile[py * MiniSize + px] = (ushort)(ty * map.Width + tx);
                    miniTerrain[py * MiniSize + px] =
                        SpaceRtsTiles.MinimapColour(map.TerrainAt(tx, ty));
                }
            }
        }

        // ----- per-frame -------------------------------------------------

        public void Draw(SpaceRtsBlitter b, SpaceRtsScene scene)
        {
            // The scene's map is rebound when it is a different object, so a changed map rebuilds
            // the tables before they are read.
            if (!ReferenceEquals(boundMap, scene.Map)) BindMap(scene.Map);
            // The clip is reset before the cached strips are blitted. The overlays that follow
            // must come after the strips because they draw on top of them.
            b.ResetClip();
            b.Blit(chrome, SpaceRtsBlitter.Width, 480 - ChromeTop, 0, ChromeTop, true);
            b.Blit(bar, SpaceRtsBlitter.Width, BarHeight, 0, 0, false);
            DrawMinimap(b, scene);
            DrawSelection(b, scene);
            DrawCard(b, scene);
            DrawResources(b, scene.Console);
        }

        private void DrawResources(SpaceRtsBlitter b, SpaceRtsConsoleState st)
        {
            byte ink = 253;
            // The crystal icon and count are drawn first.
            b.DrawSprite(SpaceRtsConsoleIcons.Get(14), CrystalBoxX + 2, 2, null);
            SpaceRtsFont.DrawNumber(b, st.Crystals, CrystalBoxX + 68, 4, ink, true);
            b.DrawSprite(SpaceRtsConsoleIcons.Get(15), SupplyBoxX + 2, 2, null);
            // The supply text turns colour 252 once used supply reaches the maximum.
            byte ration = st.SupplyUsed >= st.SupplyMax ? (byte)252 : ink;
            // The supply readout is laid out right to left: the maximum ends at SupplyBoxX+76, the
            // slash sits left of it, and the used figure is drawn at the remaining x.
            int x = SupplyBoxX + 76;
            x -= SpaceRtsFont.MeasureNumber(st.SupplyMax);
            SpaceRtsFont.DrawNumber(b, st.SupplyMax, x, 4, ink, false);
            x -= SpaceRtsFont.CharWidth('/') + 2;
            SpaceRtsFont.DrawChar(b, '/', x + 1, 4, 250);
            SpaceRtsFont.DrawNumber(b, st.SupplyUsed, x, 4, ration, true);
            // A negative ClockSeconds hides the clock.
            if (st.ClockSeconds >= 0)
            {
                // Each digit is drawn separately so minutes and seconds are zero-padded. For
                // example, 125 s gives "02:05". Each call's return value is used as the next pen
                // x.
                int mins = st.ClockSeconds / 60, secs = st.ClockSeconds % 60;
                int x2 = ClockBoxX + 9;
                x2 = SpaceRtsFont.DrawNumber(b, mins / 10, x2, 4, 250, false);
                x2 = SpaceRtsFont.DrawNumber(b, mins % 10, x2, 4, 250, false);
                x2 = SpaceRtsFont.DrawChar(b, ':', x2, 4, 250);
                x2 = SpaceRtsFont.DrawNumber(b, secs / 10, x2, 4, 250, false);
                SpaceRtsFont.DrawNumber(b, secs % 10, x2, 4, 250, false);
            }
        }

        // ----- minimap ---------------------------------------------------

        private void DrawMinimap(SpaceRtsBlitter b, SpaceRtsScene scene)
        {
            var map = scene.Map;
            var fog = scene.Fog;
            byte[] darken = SpaceRtsPalette.Darken;
            var px = b.Pixels;

            // terrain background shaded by fog state
            for (int py = 0; py < MiniSize; py++)
            {
                int row = (MiniY + py) * SpaceRtsBlitter.Width + MiniX;
                for (int mx = 0; mx < MiniSize; mx++)
                {
                    int cell = py * MiniSize + mx;
                    int tile = miniTile[cell];
                    // This first pass writes straight into the pixel array without clipping. Fog
                    // state 2 shows the terrain colour as it is, state 1 passes it through the
                    // Darken table, and anything else gives index 1.
                    if (tile == ushort.MaxValue) { px[row + mx] = 1; continue; }
                    byte state = fog.State[tile];
                    byte t = miniTerrain[cell];
                    px[row + mx] = state == 2 ? t : (state == 1 ? darken[t] : (byte)1);
                }
            }

            int ox = MiniX + miniOx, oy = MiniY + miniOy;
            int mw = miniW, mh = miniH;
            // Clipping to the scaled map area trims markers and the camera rectangle where they
            // extend past the map.
            b.SetClip(ox, oy, mw, mh);
            int w = map.PixelWidth, h = map.PixelHeight;
            for (int i = 0; i < map.CrystalCount; i++)
            {
                if (fog.GetAtPixel(map.CrystalX[i], map.CrystalY[i]) == 0) continue;
                // Pixel positions are scaled by the same ratio as the terrain, mw/w horizontally
                // and mh/h vertically.
                int dx = ox + map.CrystalX[i] * mw / w, dy = oy + map.CrystalY[i] * mh / h;
                b.FillRect(dx, dy, 2, 1, SpaceRtsTiles.Cr(12));
            }

            for (int i = 0; i < scene.ObjectCount; i++)
            {
                var o = scene.Objects[i];
                if (o.Type == SpaceRtsObjectType.Effect) continue;
                byte state = fog.GetAtPixel(o.X, o.Y);
                // The viewer's own objects always show. Other players' units need fog state 2,
                // while their buildings need any state other than 0.
                if (o.Player != scene.ViewerPlayer &&
                    (o.Type == SpaceRtsObjectType.Unit ? state != 2 : state == 0)) continue;
                byte col = SpaceRtsPalette.RampIndex(
                    SpaceRtsPalette.PlayerRamp[o.Player],
                    o.Type == SpaceRtsObjectType.Building ? 5 : 6);
                int dx = ox + o.X * mw / w, dy = oy + o.Y * mh / h;
                if (o.Type == SpaceRtsObjectType.Building)
                {
                    // Each footprint tile is treated as 16 map pixels, with a minimum of 3. For
                    // example, footprint 2 with w = 1024 and mw = 128 gives 32·128/1024 = 4, so a
                    // 4×4 square with an index-1 outline and a 2×2 inside.
                    int s = Math.Max(3, SpaceRtsArt.FootprintTiles(o.Building) * 16 * mw / w);
                    b.FillRect(dx - s / 2, dy - s / 2, s, s, col);
                    b.RectOutline(dx - s / 2, dy - s / 2, s, s, 1);
                    b.FillRect(dx - s / 2 + 1, dy - s / 2 + 1, s - 2, s - 2, col);
                }
                else b.FillRect(dx - 1, dy - 1, 2, 2, col);
            }

            // camera view rectangle
            int vx = ox + scene.CameraX * mw / w, vy = oy + scene.CameraY * mh / h;
            // The camera rectangle is the view's pixel size scaled by the same ratios as
            // everything else on the minimap.
            int vw = SpaceRtsConsole.ViewWidth * mw / w, vh = SpaceRtsConsole.ViewHeight * mh / h;
            b.RectOutline(vx, vy, vw, vh, 248);
            b.ResetClip();
        }

        // ----- selection display -----------------------------------------

        private void DrawSelection(SpaceRtsBlitter b, SpaceRtsScene scene)
        {
            // A selection of 0 draws nothing and 1 gets the large single view. Any other count
            // fills a grid of 6 columns at a 43 px pitch and 2 rows at a 48 px pitch.
            int count = scene.CollectSelection(selection);
            if (count == 0) return;
            if (count == 1)
            {
                DrawSingle(b, scene, selection[0]);
                return;
            }
            for (int i = 0; i < selection.Length; i++)
            {
                int col = i % 6, row = i / 6;
                int x = SelX + 5 + col * 43, y = NameSlotY + row * 48;
                // Cells past the selection count are drawn as empty ruled placeholders.
                if (i >= count)
                {
                    b.Bevel(x, y, 41, 46, 1, true, C(3), C(11), C(1));
                    for (int t = y + 3; t < y + 37; t += 4)
                        b.StippleRect(x + 2, t, 37, 1, C(2), 0);
                    b.FillRect(x + 3, y + 39, 35, 4, C(2));
                    continue;
                }
                var o = selection[i];
                b.Bevel(x, y, 41, 46, 1, true, 1, C(12), C(1));
                int table = HealthTable(o);
                var sprite = PortraitSprite(o);
                b.SetClip(x + 1, y + 1, 39, 36);
                // The portrait is doubled only when 2× still fits within 37×34. It is centred on
                // (x+20, y+19) and clipped to the cell's interior.
                int div = sprite.Width * 2 <= 37 && sprite.Height * 2 <= 34 ? 2 : 1;
                DrawScaled(b, sprite, x + 20 - sprite.Width * div / 2, y + 19 - sprite.Height * div / 2,
                           div, 1, wire[table], wireEdge[table], true);
                b.ResetClip();
                HealthTicks(b, x + 3, y + 39, 35, 4, o);
            }
        }

        /// <summary>
        /// One selected object: its portrait, tinted by health, with its health ticks; beside
        /// it the info slip or, for a building at work, its queue; and a unit's weapon and
        /// armour with the upgrades on top.
        /// </summary>
        private void DrawSingle(SpaceRtsBlitter b, SpaceRtsScene scene, SpaceRtsSceneObject o)
        {
            // The portrait frame is 74×94. The portrait is doubled only when 2× fits within 70×80,
            // and it is centred on (x+37, y+42).
            int x = SelX + 5, y = NameSlotY;
            b.Bevel(x, y, 74, 94, 1, true, 1, C(12), C(1));
            int table = HealthTable(o);
            var sprite = PortraitSprite(o);
            b.SetClip(x + 1, y + 1, 72, 82);
            int div = sprite.Width * 2 <= 70 && sprite.Height * 2 <= 80 ? 2 : 1;
            DrawScaled(b, sprite, x + 37 - sprite.Width * div / 2, y + 42 - sprite.Height * div / 2,
                       div, 1, wire[table], wireEdge[table], true);
            b.ResetClip();
            HealthTicks(b, x + 3, y + 85, 68, 6, o);
            var st = scene.Console;
            // The info slip and the queue are alternatives in the same area. The stat chips below
            // are drawn only for units.
            if (ShowsInfoSlip(o, st)) InfoSlip(b);
            else DrawQueue(b, scene, o, InfoSlotX, InfoSlotY - 6);
            if (o.Type != SpaceRtsObjectType.Unit) return;
            var stats = SpaceRtsSimStats.Unit(o.Faction, o.Unit);
            // The weapon chip shows the per-level bonus multiplied by WeaponsLevel, while the
            // armour chip shows ArmourLevel itself.
            StatChip(b, InfoSlotX, InfoSlotY + InfoSlotH + 6, SpaceRtsConsoleIcons.StatWeapon, stats.Damage, stats.WeaponsBonus * st.WeaponsLevel);
            StatChip(b, InfoSlotX + 48, InfoSlotY + InfoSlotH + 6, SpaceRtsConsoleIcons.StatArmour, stats.Armour, st.ArmourLevel);
        }

        public static bool ShowsInfoSlip(SpaceRtsSceneObject o, SpaceRtsConsoleState st)
        {
            // Units always get the slip. A building gets it only when it is not under construction
            // and the console's queue is empty. Every other case shows the queue and progress bar.
            return o.Type == SpaceRtsObjectType.Unit || (o.Type == SpaceRtsObjectType.Building &&
                o.BuildingState != SpaceRtsBuildingState.Construction && st.QueueCount == 0);
        }

        private static void InfoSlip(SpaceRtsBlitter b)
        {
            // This draws a sunken box ruled with stippled lines every 4 rows.
            b.Bevel(InfoSlotX, InfoSlotY, InfoSlotW, InfoSlotH, 1, true, 1, C(12), C(1));
            byte rule = C(2);
            for (int y = InfoSlotY + 3; y < InfoSlotY + InfoSlotH - 2; y += 4)
                b.StippleRect(InfoSlotX + 2, y, InfoSlotW - 4, 1, rule, 0);
        }

        public static void DrawNote(SpaceRtsBlitter b, int x, int y, int w, int h)
        {
            // Notes smaller than 16 px on either side are not drawn. Otherwise the note has an
            // outer raised frame, an inner sunken ruled panel and screws at all four corners.
            if (w < 16 || h < 16) return;
            b.FillRect(x, y, w, h, 1);
            b.Bevel(x + 1, y + 1, w - 2, h - 2, 1, false, C(8), C(14), C(2));
            b.Bevel(x + 4, y + 4, w - 8, h - 8, 1, true, 1, C(12), C(1));
            byte rule = C(2);
            for (int t = y + 7; t < y + h - 5; t += 4)
                b.StippleRect(x + 6, t, w - 12, 1, rule, 0);
            Screw(b, x + 1, y + 1);
            Screw(b, x + w - 4, y + 1);
            Screw(b, x + 1, y + h - 4);
            Screw(b, x + w - 4, y + h - 4);
        }

        private void StatChip(SpaceRtsBlitter b, int x, int y, int icon, int value, int bonus)
        {
            // The chip is 42×13 with its icon centred vertically. It reads as the value in 249,
            // followed by "+bonus" in 254 only when the bonus is positive.
            b.Bevel(x, y, 42, 13, 1, true, C(3), C(12), C(1));
            var s = SpaceRtsConsoleIcons.Get(icon);
            b.DrawSprite(s, x + 2, y + (13 - s.Height) / 2, null);
            int tx = SpaceRtsFont.DrawNumber(b, value, x + 4 + s.Width, y + 3, 249, false);
            if (bonus > 0)
            {
                tx = SpaceRtsFont.DrawChar(b, '+', tx, y + 3, 254);
                SpaceRtsFont.DrawNumber(b, bonus, tx, y + 3, 254, false);
            }
        }

        private void DrawQueue(SpaceRtsBlitter b, SpaceRtsScene scene, SpaceRtsSceneObject o, int x, int y)
        {
            var st = scene.Console;
            // Five 28 px slots at a 30 px pitch span 148 px, the same width as the progress bar
            // below. Slots past QueueCount stay empty.
            for (int slot = 0; slot < 5; slot++)
            {
                int cx = x + slot * 30, size = 28;
                b.Bevel(cx, y, size, size, 1, true, 1, C(12), C(1));
                if (slot >= st.QueueCount) continue;
                var s = SpaceRtsArt.GetUnitFrame(o.Faction, st.Queue[slot], SpaceRtsAnim.Idle, 3, 0, false);
                b.SetClip(cx + 1, y + 1, size - 2, size - 2);
                // The frame is centred in the slot and its anchor offsets are added, then it is
                // team-remapped and clipped to the slot's interior.
                b.DrawSprite(s, cx + size / 2 - s.Width / 2 + s.AnchorX,
                             y + size / 2 - s.Height / 2 + s.AnchorY, remaps[o.Player]);
                b.ResetClip();
            }
            int bw = 148, bh = 6, bx = x, by = y + 32;
            b.Bevel(bx, by, bw, bh, 1, true, 1, C(12), C(1));
            // While the building is under construction, its health percentage stands in for
            // progress. Otherwise QueueProgress is used, and either value is clamped to 0–100.
            int pct = o.BuildingState == SpaceRtsBuildingState.Construction
                ? o.Health * 100 / Math.Max(1, o.MaxHealth) : st.QueueProgress;
            // The bar is filled in 2 px segments every 3 px. For example, pct 50 gives fill 73,
            // with segments at 0, 3, …, 72, and the last one is trimmed to 1 px.
            int fill = (bw - 2) * Math.Max(0, Math.Min(100, pct)) / 100;
            for (int i = 0; i < fill; i += 3)
                b.FillRect(bx + 1 + i, by + 1, Math.Min(2, fill - i), bh - 2, 253);
        }

        private static void HealthTicks(SpaceRtsBlitter b, int x, int y, int w, int h, SpaceRtsSceneObject o)
        {
            b.FillRect(x, y, w, h, 1);
            int max = Math.Max(1, o.MaxHealth);
            // Negative health is clamped to 0. For example, w 35 gives inner 33, and health 50/100
            // gives fill 16, so segments at i = 0–15 are lit and those from 18 on are dark.
            int inner = w - 2, fill = inner * Math.Max(0, o.Health) / max;
            byte lit = HealthColour(HealthTable(o));
            for (int i = 0; i < inner; i += 3)
                b.FillRect(x + 1 + i, y + 1, Math.Min(2, inner - i), h - 2, i < fill ? lit : C(3));
        }

        private static SpaceRtsSprite PortraitSprite(SpaceRtsSceneObject o)
        {
            // Buildings always use their Complete frame, whatever their current state. Turrets
            // pass 3 as the frame argument instead of 0.
            if (o.Type == SpaceRtsObjectType.Building)
                return SpaceRtsArt.GetBuildingFrame(o.Faction, o.Building,
                    SpaceRtsBuildingState.Complete,
                    o.Building == SpaceRtsBuildingKind.Turret ? 3 : 0, 0);
            return SpaceRtsArt.GetUnitFrame(o.Faction, o.Unit, SpaceRtsAnim.Idle, 3, 0, false);
        }

        public static void DrawScaled(SpaceRtsBlitter b, SpaceRtsSprite s, int x, int y,
                                      int num, int den, byte[] table, byte edge, bool scan)
        {
            // The sprite is scaled by num/den with nearest-neighbour sampling, and each
            // destination pixel is tested against the blitter's clip. Source index 0 is
            // transparent. Writes go straight to the pixel array.
            int dw = s.Width * num / den, dh = s.Height * num / den;
            byte[] pix = s.Pixels;
            for (int dy = 0; dy < dh; dy++)
            {
                int sy = dy * den / num;
                int py = y + dy;
                if (py < b.ClipY0 || py >= b.ClipY1) continue;
                for (int dx = 0; dx < dw; dx++)
                {
                    int px = x + dx;
                    if (px < b.ClipX0 || px >= b.ClipX1) continue;
                    int sx = dx * den / num;
                    byte c = pix[sy * s.Width + sx];
                    if (c == 0) continue;
                    byte o;
                    if (table != null)
                    {
                        // An opaque source pixel on the sprite's border, or next to a transparent
                        // pixel, takes the edge colour. The border tests come first and
                        // short-circuit, so the neighbour reads never leave the array.
                        bool rim = sx == 0 || sy == 0 || sx == s.Width - 1 || sy == s.Height - 1 ||
                                   pix[sy * s.Width + sx - 1] == 0 || pix[sy * s.Width + sx + 1] == 0 ||
                                   pix[(sy - 1) * s.Width + sx] == 0 || pix[(sy + 1) * s.Width + sx] == 0;
                        o = rim ? edge : table[c];
                        // When the sprite is enlarged with scan set, odd destination rows are
                        // stepped down by 2, giving a scanline look.
                        if (scan && num > 1 && (dy & 1) == 1) o = SpaceRtsTiles.StepDown(o, 2);
                    }
                    else o = c;
                    b.Pixels[py * SpaceRtsBlitter.Width + px] = o;
                }
            }
        }

        // ----- command card ----------------------------------------------

        public static void ButtonRect(int slot, out int x, out int y)
        {
            // Slot 0–8 maps to column slot%3 and row slot/3. For example, slot 5 gives x = CardX +
            // 88 and y = 352 + 41 = 393.
            x = CardX + (slot % 3) * (ButtonW + ButtonGapX);
            y = CardY + (slot / 3) * (ButtonH + ButtonGapY);
        }

        private void DrawCard(SpaceRtsBlitter b, SpaceRtsScene scene)
        {
            var st = scene.Console;
            // The faction comes from the first selected object in scene order and defaults to
            // Thalassin when nothing is selected. It only chooses the art for Train and Place
            // buttons.
            var faction = SpaceRtsFaction.Thalassin;
            for (int i = 0; i < scene.ObjectCount; i++)
            {
                if (scene.Objects[i].Selected) { faction = scene.Objects[i].Faction; break; }
            }
            for (int slot = 0; slot < 9; slot++)
            {
                int x, y;
                ButtonRect(slot, out x, out y);
                var cs = st.Card[slot];
                // Slots with no command leave the card panel showing through.
                if (cs.Command == SpaceRtsCommand.None) continue;
                bool press = cs.Pressed;
                b.Bevel(x, y, ButtonW, ButtonH, 2, press,
                        press ? C(6) : C(9), C(15), C(1));
                if (!press) b.HLine(x + 2, y + 2, ButtonW - 5, C(12));
                // A pressed button is darker and inset, and its icon and hotkey shift 1 px right
                // and down.
                int o = press ? 1 : 0;
                b.SetClip(x + 2, y + 2, ButtonW - 4, ButtonH - 4);
                DrawCommandIcon(b, cs, faction, scene.ViewerPlayer, x + o, y + o);
                b.ResetClip();
                if (cs.Disabled)
                {
                    for (int t = y + 2; t < y + ButtonH - 2; t++)
                        b.StippleRect(x + 2, t, ButtonW - 4, 1, C(6), 0);
                }
                if (cs.Hotkey != 0)
                {
                    // The hotkey gets a drop shadow in index 1, one pixel down-right, before the
                    // letter is drawn.
                    SpaceRtsFont.DrawChar(b, cs.Hotkey, x + 4 + o, y + 4 + o, 1);
                    SpaceRtsFont.DrawChar(b, cs.Hotkey, x + 3 + o, y + 3 + o,
                                          cs.Disabled ? C(10) : SpaceRtsTiles.Hz(6));
                }
            }
        }

        private void DrawCommandIcon(SpaceRtsBlitter b, SpaceRtsCommandSlot slot,
                                     SpaceRtsFaction faction, int player, int x, int y)
        {
            // Fixed commands map to icons 0–13. Rally is team-remapped, and both upgrade commands
            // get badge icon 18 in the bottom-right corner.
            int icon = -1;
            switch (slot.Command)
            {
                case SpaceRtsCommand.Move: icon = 0; break;
                case SpaceRtsCommand.Stop: icon = 1; break;
                case SpaceRtsCommand.Attack: icon = 2; break;
                case SpaceRtsCommand.Patrol: icon = 3; break;
                case SpaceRtsCommand.Hold: icon = 4; break;
                case SpaceRtsCommand.Gather: icon = 5; break;
                case SpaceRtsCommand.ReturnCargo: icon = 6; break;
                case SpaceRtsCommand.Build: icon = 7; break;
                case SpaceRtsCommand.BuildAdvanced: icon = 8; break;
                case SpaceRtsCommand.Repair: icon = 9; break;
                case SpaceRtsCommand.Cancel: icon = 10; break;
                case SpaceRtsCommand.Rally: icon = 11; break;
                case SpaceRtsCommand.UpgradeWeapons: icon = 12; break;
                case SpaceRtsCommand.UpgradeArmour: icon = 13; break;
            }
            if (icon >= 0)
            {
                var s = SpaceRtsConsoleIcons.Get(icon);
                int ix = x + (ButtonW - s.Width) / 2 + 2, iy = y + (ButtonH - s.Height) / 2 + 3;
                b.DrawSprite(s, ix, iy, slot.Command == SpaceRtsCommand.Rally ? remaps[player] : null);
                if (slot.Command == SpaceRtsCommand.UpgradeWeapons ||
                    slot.Command == SpaceRtsCommand.UpgradeArmour)
                    b.DrawSprite(SpaceRtsConsoleIcons.Get(18),
                                 x + ButtonW - 12, y + ButtonH - 12, null);
                return;
            }
            if (slot.Command == SpaceRtsCommand.Train)
            {
                var s = SpaceRtsArt.GetUnitFrame(faction, slot.Unit, SpaceRtsAnim.Idle, 3, 0, false);
                // A unit frame is halved only when it is wider than 38 or taller than 36.
                int div = s.Width > 38 || s.Height > 36 ? 2 : 1;
                int w = s.Width / div, h = s.Height / div;
                DrawScaledRemap(b, s, x + (ButtonW - w) / 2 + 1, y + (ButtonH - h) / 2 + 2,
                                div, remaps[player]);
                return;
            }
            if (slot.Command == SpaceRtsCommand.Place)
            {
                var s = SpaceRtsArt.GetBuildingFrame(faction, slot.Building, SpaceRtsBuildingState.Complete, 3, 0);
                int div = 1;
                while (s.Width / div > ButtonW - 4 || s.Height / div > ButtonH - 4) div++;
                int w = s.Width / div, h = s.Height / div;
                DrawScaledRemap(b, s, x + (ButtonW - w) / 2 + 1, y + (ButtonH - h) / 2 + 2,
                                div, remaps[player]);
            }
        }

        private static void DrawScaledRemap(SpaceRtsBlitter b, SpaceRtsSprite s,
                                            int x, int y, int div, byte[] remap)
        {
            // This is an integer downscale by div. For each destination pixel, up to div·div
            // source pixels are scanned row by row and the first non-zero one is kept, so thin
            // details survive, then it is team-remapped. With div 2, it reads (2dx,2dy),
            // (2dx+1,2dy), (2dx,2dy+1) and (2dx+1,2dy+1).
            int w = s.Width / div, h = s.Height / div;
            for (int dy = 0; dy < h; dy++)
            {
                int py = y + dy;
                if (py < b.ClipY0 || py >= b.ClipY1) continue;
                for (int dx = 0; dx < w; dx++)
                {
                    int px = x + dx;
                    if (px < b.ClipX0 || px >= b.ClipX1) continue;
                    byte c = 0;
                    for (int i = 0; i < div * div && c == 0; i++)
                        c = s.Pixels[(dy * div + i / div) * s.Width + dx * div + i % div];
                    if (c != 0) b.Pixels[py * SpaceRtsBlitter.Width + px] = remap[c];
                }
            }
        }
    }
}
