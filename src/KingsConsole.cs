/*
 * Draws the game's screen furniture: a status bar along the top rows and a console from row 345
 * down, which holds a minimap, a selection scroll and a 3x3 command board. The constructor paints
 * the static artwork once into a scratch KingsBlitter and copies the relevant rows into the chrome
 * and bar buffers. Each Draw call blits those buffers back, then layers the live minimap,
 * selection, buttons and resource readouts from the KingsScene on top. The layout comes from the
 * constants and width-derived properties below, so drawing and hit tests such as ButtonRect and
 * InMenuButton share the same coordinates. BindMap caches a per-pixel minimap lookup, and Draw
 * rebuilds it whenever the scene's map object changes.
 */
using System;

namespace InternetCafeIdle
{
    public sealed partial class KingsConsole
    {
        /// <summary>
        /// ViewTop plus ViewHeight (16 + 356) equals ViewBottom, 372, which is also BoardY, so the
        /// game view sits between the bar and the board's top row.
        /// </summary>
        public static int ViewWidth => KingsBlitter.Width;
        public const int BarHeight = 16;
        public const int ViewTop = 16;
        /// <summary>
        /// Solid wall columns start at WallTop (366). Gap columns start at BoardY, CrenelDepth rows
        /// lower, which is what ProfileTop reports.
        /// </summary>
        public const int WallTop = 366;
        public const int CrenelDepth = 6;
        public const int ViewBottom = 372;
        public const int ViewHeight = 356;
        /// <summary>
        /// PodTop (346) is the top of the minimap frame, one row below ChromeTop, so the frame
        /// rises above the wall line.
        /// </summary>
        public const int PodTop = 346;
        public const int CentreTop = 366;
        /// <summary>
        /// MiniFrameW adds the 9-pixel border on both sides: 112 + 18 = 130.
        /// </summary>
        public const int MiniSize = 112;
        public const int MiniBorder = 9;
        public const int MiniY = 355;
        public const int MiniFrameW = MiniSize + 2 * MiniBorder;
        public const int ButtonW = 40;
        public const int ButtonH = 30;
        public const int ButtonGapX = 3;
        public const int ButtonGapY = 2;
        public const int BoardBorder = 6;
        /// <summary>
        /// Three buttons and two gaps inside a 6-pixel border give 3*40 + 2*3 + 12 = 138 wide and
        /// 3*30 + 2*2 + 12 = 106 tall, so the board covers rows 372 to 477.
        /// </summary>
        public const int BoardW = 3 * ButtonW + 2 * ButtonGapX + 2 * BoardBorder;
        public const int BoardH = 3 * ButtonH + 2 * ButtonGapY + 2 * BoardBorder;
        public const int BoardY = 372;
        /// <summary>
        /// CardY (378) is the top of the first button row inside the border, and CardX is the
        /// matching column.
        /// </summary>
        public const int CardY = BoardY + BoardBorder;

        // The scroll: timber strip | parchment body | timber strip.
        public const int RollW = 10;
        /// <summary>
        /// The scroll sheet covers rows 375 to 474 (SelH = 100), inside the board-height strip that
        /// the rolls occupy.
        /// </summary>
        public const int SelY = 375;
        public const int SelH = BoardH - 6;

        public const int Chamfer = 0;
        /// <summary>
        /// The name and info slots sit to the right of a PortraitSize-wide area, so NameSlotX =
        /// SheetX + 2 + 52 + 4.
        /// </summary>
        public const int NameSlotY = 379;
        public const int NameSlotH = 14;
        public const int InfoSlotY = 394;
        public const int InfoSlotH = 12;
        private const int PortraitSize = 52;
        private const int StatY = 408;
        /// <summary>
        /// Queue wells are 26 pixels wide on a 28-pixel pitch, which leaves a 2-pixel gap between
        /// them. DrawBar also reuses QueueSlot and QueuePitch as icon indices 26 and 28.
        /// </summary>
        private const int QueueY = 424;
        private const int QueueSlot = 26;
        private const int QueuePitch = 28;
        private const int GroupColumns = 8;
        private const int GroupRows = 2;
        private const int GroupCellH = 44;

        /// <summary>
        /// MiniX centres the minimap horizontally, while the board is right-aligned 8 pixels from
        /// the edge.
        /// </summary>
        public static int MiniX => (KingsBlitter.Width - MiniSize) / 2;
        public static int MiniFrameX => MiniX - MiniBorder;
        public static int BoardX => KingsBlitter.Width - 8 - BoardW;

        public static int CardX => BoardX + BoardBorder;

        public static int SelX => 8;
        /// <summary>
        /// SelW is capped at 300; below that it stops 20 pixels short of the minimap frame, so on
        /// narrow widths the scroll shrinks instead of overlapping the frame. The sheet is the
        /// scroll minus one RollW on each side.
        /// </summary>
        public static int SelW => Math.Min(300, MiniFrameX - 8 - 12);
        public static int SheetX => SelX + RollW;
        public static int SheetW => SelW - 2 * RollW;

        public static int LeftPodRight => SelX + SelW;
        public static int RightPodLeft => BoardX;
        public static int NameSlotX => SheetX + 2 + PortraitSize + 4;
        public static int NameSlotW => SheetX + SheetW - 3 - NameSlotX;
        public static int InfoSlotX => NameSlotX;
        public static int InfoSlotW => NameSlotW;
        private const int SlotY = 2;
        private const int SlotH = 12;
        private const int GoldW = 60;
        private const int WoodW = 60;
        private const int PopW = 68;
        private const int SlotGap = 6;
        private const int ClockW = 48;
        /// <summary>
        /// The meter plates are laid out right to left from PopX with 6-pixel gaps. For a width of
        /// 640, PopX is 568, WoodX is 502 and GoldX is 436, and the clock plate is centred at 296.
        /// </summary>
        private static int PopX => KingsBlitter.Width - 4 - PopW;
        private static int WoodX => PopX - SlotGap - WoodW;
        private static int GoldX => WoodX - SlotGap - GoldW;
        private static int ClockX => (KingsBlitter.Width - ClockW) / 2;
        /// <summary>
        /// chrome holds the 135 prebuilt rows from ChromeTop (345) to 479, and bar holds the top 16
        /// rows. Both are filled once in the constructor and copied into the frame on every Draw.
        /// </summary>
        private readonly byte[] chrome = new byte[KingsBlitter.Width * 135];
        private readonly byte[] bar = new byte[KingsBlitter.Width * BarHeight];
        /// <summary>
        /// remaps holds one colour table per team and is indexed by player number, so players must
        /// be 0 to 5.
        /// </summary>
        private readonly byte[][] remaps;

        /// <summary>
        /// boundMap is the map the minimap lookup was built for. Draw compares it by reference with
        /// the scene's map and rebuilds the lookup when they differ.
        /// </summary>
        private KingsMap boundMap;
        /// <summary>
        /// miniTerrain caches one palette index per minimap pixel, and miniTile caches the map tile
        /// behind that pixel, or ushort.MaxValue for letterbox pixels. miniW, miniH, miniOx and
        /// miniOy give the scaled map's size and its offset inside the 112-pixel square.
        /// </summary>
        private readonly byte[] miniTerrain = new byte[MiniSize * MiniSize];
        private readonly ushort[] miniTile = new ushort[MiniSize * MiniSize];
        private int miniW = MiniSize, miniH = MiniSize, miniOx, miniOy;

        /// <summary>
        /// CollectSelection refills this 16-entry buffer every frame, and its length bounds the 8
        /// by 2 group grid.
        /// </summary>
        private readonly KingsSceneObject[] selection = new KingsSceneObject[16];

        /// <summary>
        /// Ink is palette index 1 and is used for outlines, for the backing behind frames and for
        /// hidden minimap pixels.
        /// </summary>
        private const byte Ink = 1;

        /// <summary>
        /// MenuSlot holds the menu button's x, y, width and height. DrawMenuButton and InMenuButton
        /// both read it, so drawing and hit testing agree.
        /// </summary>
        public static readonly int[] MenuSlot = { 4, 2, 60, 12 };
        public const int NotePad = 6;

        public KingsConsole()
        {
            // Building one remap table per team up front means later draws only have to index into
            // the array.
            remaps = new byte[6][];
            for (int t = 0; t < remaps.Length; t++)
                remaps[t] = KingsPalette.CreateTeamRemap(t);

            // The static art is painted into a cleared scratch surface. The console rows from
            // ChromeTop and the bar rows from 0 are copied out, and the rest of that surface is
            // discarded.
            var c = new KingsBlitter();
            c.Clear((byte)0);
            DrawChrome(c);
            Buffer.BlockCopy(c.Pixels, ChromeTop * KingsBlitter.Width, chrome, 0, chrome.Length);
            Buffer.BlockCopy(c.Pixels, 0, bar, 0, bar.Length);
        }

        /// <summary>
        /// Half-open test against the frame's x span.
        /// </summary>
        private static bool InMiniFrame(int x) =>
            x >= MiniFrameX && x < MiniFrameX + MiniFrameW;

        /// <summary>
        /// IsGap marks columns 9 to 15 of every 16-pixel period, so each period has 9 solid columns
        /// and a 7-pixel gap. For example, x = 25 gives 25 &amp; 15 = 9, a gap.
        /// </summary>
        private static bool IsGap(int x) => (x & 15) >= 9;

        /// <summary>
        /// Returns the console's top row for a column: PodTop under the minimap frame, BoardY in a
        /// gap, and WallTop elsewhere. For example, x = 25 outside the frame gives 372.
        /// </summary>
        public static int ProfileTop(int x) => InMiniFrame(x) ? PodTop : IsGap(x) ? BoardY : WallTop;

        /// <summary>
        /// ChromeTop sits one row above PodTop, so the ink line that DrawMiniFrame draws over the
        /// frame is included in the captured chrome.
        /// </summary>
        private const int ChromeTop = 345;

        /// <summary>
        /// Each helper picks shade s from one fixed KingsPalette ramp: 1, 2, 18, 3, 19, 4 and 5 in
        /// declaration order.
        /// </summary>
        private static byte St(int s) => KingsPalette.RampIndex(1, s);
        private static byte Tm(int s) => KingsPalette.RampIndex(2, s);
        private static byte Pa(int s) => KingsPalette.RampIndex(18, s);
        private static byte Sn(int s) => KingsPalette.RampIndex(3, s);
        private static byte Rd(int s) => KingsPalette.RampIndex(19, s);
        private static byte Gd(int s) => KingsPalette.RampIndex(4, s);
        private static byte Pn(int s) => KingsPalette.RampIndex(5, s);

        /// <summary>
        /// Produces a repeatable pseudo-random value per (x, y, seed), so texture speckle comes out
        /// identical every time the chrome is built. Different seeds keep the wall, frame,
        /// parchment and bar patterns apart. Unchecked arithmetic lets the multiplications wrap
        /// instead of throwing, and the casts through uint make the right shifts logical.
        /// </summary>
        private static uint Hash(int x, int y, int seed)
        {
            unchecked
            {
                int k = x * 73856093 ^ y * 19349663 ^ seed * 83492791;
                int z = (k ^ ((int)((uint)k >> 13))) * 1540483477;
                return (uint)(z ^ ((int)((uint)z >> 15)));
            }
        }

        /// <summary>
        /// Layers are painted back to front, and later steps overwrite the wall where the frame,
        /// scroll, board and bar sit. Reordering these calls changes what stays visible.
        /// </summary>
        private static void DrawChrome(KingsBlitter s)
        {
            DrawWall(s);
            DrawWallDressing(s);
            DrawMiniFrame(s);
            DrawScroll(s);
            DrawBoard(s);
            DrawBar(s);
        }

        private static void DrawWall(KingsBlitter s)
        {
            // Columns are filled one at a time from their top row to row 479. Every column gets an
            // ink pixel just above its top. The two edge columns of each gap (9 and 15 of the
            // period) also get ink over rows 365 to 371, which outlines the gap's sides.
            int width = KingsBlitter.Width;
            for (int x = 0; x < width; x++)
            {
                bool gap = IsGap(x);
                int col = x & 15;
                int top = gap ? BoardY : WallTop;
                s.Put(x, top - 1, 1);
                if (gap && (col == 9 || col == 15))
                {
                    for (int r = ViewBottom - 7; r < ViewBottom; r++) s.Put(x, r, 1);
                    top = ViewBottom;
                }
                for (int y = top; y < 480; y++)
                {
                    byte p;
                    // Rows above BoardY occur only in solid columns. ry 0 and 1 form a cap row and
                    // a dithered row, ry 5 a base row, and columns 0 and 8 of each period take
                    // their own shades.
                    if (y < BoardY)
                    {
                        int ry = y - WallTop;
                        p = col == 8 ? St(5) : col == 0 ? St(14) : St(11);
                        if (ry == 0) p = Sn(14);
                        else if (ry == 1) p = (x + y & 1) == 0 ? Sn(11) : St(15);
                        else if (ry == CrenelDepth - 1) p = St(4);
                    }
                    else
                    {
                        // Below BoardY the pattern is bricks 16 wide and 8 tall, with every other
                        // course shifted by 8. For example, y = BoardY + 9 falls in course 1, so
                        // the shift is 8 and x = 3 gives xx = 11. Because cy = 1 is neither a
                        // joint nor the top edge, that pixel gets a brick shade.
                        int cell = (y - BoardY) >> 3;
                        int cy = (y - BoardY) & 7;
                        int shift = (cell & 1) * 8;
                        int xx = (x + shift) & 15;
                        int xs = (x + shift) >> 4;
                        // Row cy 7 and column xx 15 are the joints, and cy 0 and xx 0 are edge
                        // shades. Other pixels get a 1-in-37 speckle or one of three shades chosen
                        // by hashing the brick's (xs, cell), so each brick is shaded as a whole.
                        if (cy == 7 || xx == 15) p = St(4);
                        else if (cy == 0) p = St(15);
                        else if (xx == 0) p = St(13);
                        else p = Hash(x, y, 3) % 37 == 0 ? St(6) : St(9 + (int)(Hash(xs, cell, 1) % 3));
                        // In gap columns the first two rows at BoardY are repainted with the same
                        // cap and dither used on the solid columns' top rows.
                        if (gap && y == BoardY) p = Sn(14);
                        else if (gap && y == BoardY + 1 && (x + y & 1) == 0) p = Sn(11);
                    }
                    s.Put(x, y, p);
                }
                // Rows 478 and 479 close off the bottom, and the loop above assumes a 480-row
                // surface.
                s.Put(x, 478, St(5));
                s.Put(x, 479, 1);
            }
        }

        private static void DrawWallDressing(KingsBlitter s)
        {
            // Dressing fills the wall between the scroll and the minimap frame, and between the
            // frame and the board, keeping 4 pixels clear of each.
            Stretch(s, SelX + SelW + 4, MiniFrameX - 4);
            Stretch(s, MiniFrameX + MiniFrameW + 4, BoardX - 4);
        }

        private static void Stretch(KingsBlitter s, int x0, int x1)
        {
            // Spans narrower than 40 get nothing, spans of 40 or more get a centred banner at row
            // 376, and spans of 110 or more also get two slits a fifth in from each end. For
            // example, x0 = 330 and x1 = 480 give w = 150, a banner centred at 405 and slits at
            // 360 and 447.
            int w = x1 - x0;
            if (w < ButtonW) return;
            int cx = x0 + w / 2;
            Banner(s, cx, 376);
            if (w >= 110)
            {
                Slit(s, x0 + w / 5, 402);
                Slit(s, x1 - w / 5 - 3, 402);
            }
        }

        private static void Slit(KingsBlitter s, int x, int y)
        {
            // A 5x20 surround holds a 3x18 ink opening, with two 7-pixel sill lines below it.
            s.FillRect(x - 1, y - 1, 5, 20, St(6));
            s.FillRect(x, y, 3, 18, Ink);
            s.HLine(x - 2, y + 18, 7, St(16));
            s.HLine(x - 2, y + 19, 7, St(5));
        }

        // A pennant hung from a stone bar. The swallow-tail bites up from the
        // bottom and the crimson field has a gold border inside the outline.
        private static void Banner(KingsBlitter s, int cx, int top)
        {
            // bw is 24, matching the 24 columns painted below, and bx centres that width on cx.
            // The 32x4 ink block and the two 30-pixel lines above form the bar the banner hangs
            // from.
            int bw = ButtonW - 16;
            int bx = cx - bw / 2;
            s.FillRect(bx - 4, top - 1, 32, 4, Ink);
            s.HLine(bx - 3, top, ButtonH, St(22));
            s.HLine(bx - 3, top + 1, ButtonH, St(10));
            for (int row = 0; row < 64; row++)
            {
                // depth is -1 above row 56, then 0 to 7. A column is skipped when its distance
                // from 12 is at most depth, so the notch widens by one pixel per side each row;
                // row 60 has depth 4 and skips columns 8 to 16.
                int depth = row >= 56 ? row - 56 : -1;
                for (int col = 0; col < 24; col++)
                {
                    if (depth >= 0 && Math.Abs(col - 12) <= depth) continue;
                    // Column 1 and columns 22 to 23 take their own Rd shades. Columns 3 and 20,
                    // plus row 4, take Gd(8) between rows 4 and 53.
                    byte c = col == 1 ? Rd(4) : col >= 22 ? Rd(1) : Rd(2);
                    if ((col is 3 or 20 || row == 4) && row >= 4 && row < 54) c = Gd(8);
                    s.Put(bx + col, top + 3 + row, c);
                }
                // The side outlines run all 64 rows. The loop after this inks the two diagonal
                // notch edges down to 67 rows below top, and the two pixels after that close the
                // bottom corners on the same row.
                s.Put(bx - 1, top + 3 + row, Ink);
                s.Put(bx + 24, top + 3 + row, Ink);
            }
            s.HLine(bx, top + 2, 24, Ink);
            for (int i = 0; i <= 8; i++)
            {
                s.Put(bx + 12 - i - 1, top + 3 + 64 - 8 + i, Ink);
                s.Put(bx + 12 + i, top + 3 + 64 - 8 + i, Ink);
            }
            s.Put(bx - 1, top + 3 + 64, Ink);
            s.Put(bx + 24, top + 3 + 64, Ink);
            // 'G' and 'o' map to two Gd shades and '.' is skipped. The mask starts 4 left of cx
            // and 16 rows below top, and the two lines after it cross a little further down.
            string[] m =
            {
                "G...G...G",
                "GG.GGG.GG",
                "GGGGGGGGG",
                "GoGoGoGoG",
                "ooooooooo",
            };
            int mx = cx - 4, my = top + 16;
            for (int r = 0; r < m.Length; r++)
                for (int c = 0; c < m[r].Length; c++)
                {
                    char ch = m[r][c];
                    if (ch == '.') continue;
                    s.Put(mx + c, my + r, ch == 'G' ? Gd(12) : Gd(6));
                }
            s.VLine(cx - 1, top + 26, 9, Gd(10));
            s.HLine(cx - 4, top + 29, 7, Gd(10));
        }

        /// <summary>
        /// Builds a frame of the given border thickness around an ink opening: an ink edge, a
        /// bevel, a Tm(9) field, grain, a Tm(3) outline one pixel outside the opening, and then the
        /// opening filled with Ink. The opening is exactly w - 2*border by h - 2*border at (x +
        /// border, y + border), and callers line their content up with it.
        /// </summary>
        private static void TimberFrame(KingsBlitter s, int x, int y, int w, int h, int border)
        {
            s.FillRect(x, y, w, h, Ink);
            s.Bevel(x + 1, y + 1, w - 2, h - 2, Ink, false, Tm(9), Tm(12), Tm(5));
            s.FillRect(x + 2, y + 2, w - 4, h - 4, Tm(9));
            // Grain is placed only in the border band. The top and bottom bands hash on xx / 7, so
            // flecks run horizontally up to 7 pixels; the sides hash on yy / 7 for vertical runs.
            // About one in nine runs gets Tm(7).
            for (int yy = y + 2; yy < y + h - 2; yy++)
                for (int xx = x + 2; xx < x + w - 2; xx++)
                    if (yy < y + border || yy >= y + h - border || xx < x + border || xx >= x + w - border)
                        if ((yy < y + border || yy >= y + h - border
                            ? Hash(xx / 7, yy, 11) : Hash(xx, yy / 7, 12)) % 9 == 0)
                            s.Put(xx, yy, Tm(7));
            s.RectOutline(x + border - 1, y + border - 1, w - 2 * border + 2, h - 2 * border + 2, Tm(3));
            s.FillRect(x + border, y + border, w - 2 * border, h - 2 * border, Ink);
            // The Sn(14) row and the dithered Sn(11) row are drawn last, so they cover the bevel's
            // top edge.
            s.HLine(x + 1, y + 1, w - 2, Sn(14));
            for (int xx = x + 1; xx < x + w - 1; xx++)
                if ((xx + y & 1) == 0) s.Put(xx, y + 2, Sn(11));
        }

        private static void Brackets(KingsBlitter s, int x, int y, int w, int h, int len)
        {
            // Bit 0 of i picks the right side and i >= 2 picks the bottom. Each corner gets a
            // horizontal arm of len by 4 and a vertical arm of 4 by len - 3, both ink with an
            // St(12) core, an St(20) line and a two-pixel stud. The top pieces start 3 rows below
            // y.
            for (int i = 0; i < 4; i++)
            {
                bool right = (i & 1) == 1;
                bool bot = i >= 2;
                int hx = right ? x + w - len : x, hy = bot ? y + h - 4 : y + 3;
                int vx = right ? x + w - 4 : x, vy = bot ? y + h - len : y + 3;
                s.FillRect(hx, hy, len, 4, Ink);
                s.FillRect(vx, vy, 4, len - 3, Ink);
                s.FillRect(hx + 1, hy + 1, len - 2, 2, St(12));
                s.FillRect(vx + 1, vy + 1, 2, len - 5, St(12));
                s.HLine(hx + 1, hy + 1, len - 2, St(20));
                s.VLine(vx + 1, vy + 1, len - 5, St(20));
                int cx = right ? x + w - 3 : x + 1, cy = bot ? y + h - 3 : y + 4;
                s.Put(cx, cy, St(27));
                s.Put(cx + 1, cy + 1, St(6));
            }
        }

        private static void DrawMiniFrame(KingsBlitter s)
        {
            int fx = MiniFrameX;
            // fh runs the frame from PodTop (346) to row 479. With a 9-pixel border, the opening
            // starts at MiniX, MiniY and is 112 wide, matching the minimap. The ink line at
            // ChromeTop sits just above the frame.
            int fh = 134;
            s.HLine(fx, ChromeTop, MiniFrameW, 1);
            TimberFrame(s, fx, PodTop, MiniFrameW, fh, MiniBorder);
            Brackets(s, fx, PodTop, MiniFrameW, fh - 1, NameSlotH);
            // The minimap square is inked so the area is uniform until DrawMinimap fills it.
            s.FillRect(MiniX, MiniY, MiniSize, MiniSize, Ink);
        }

        // ---- Scroll -------------------------------------------------------------

        // Parchment between two rolls. With nothing selected it would be an
        // empty rectangle, so it carries a watermark instead.
        private static void DrawScroll(KingsBlitter s)
        {
            int x = SelX, w = SelW;
            // The shadow block is offset 2 pixels right and down. The ink backing and the
            // parchment then cover most of it, leaving only the offset edge visible.
            s.FillRect(x + 2, BoardY + 2, w, BoardH, St(3));                // slate seat
            s.FillRect(SheetX - 1, BoardY + 2, SheetW + 2, SelH + 2, Ink);
            Parchment(s, SheetX, SelY, SheetW, SelH);
            // r is a ten-entry cross-section of a roll, one entry per RollW column, with ink at
            // both ends. Each roll is drawn as vertical lines BoardH tall starting at BoardY.
            byte[] r = { Ink, Pa(2), Pa(4), Pa(6), Pa(7), Pa(6), Pa(5), Pa(4), Pa(3), Ink };
            for (int side = 0; side < 2; side++)
            {
                int px = side == 0 ? x : x + w - RollW;
                for (int i = 0; i < RollW; i++)
                    s.VLine(px + i, BoardY, BoardH, r[i]);
                s.HLine(px, BoardY, RollW, Ink);
                s.HLine(px, 477, RollW, Ink);
                // Each roll gets a knob at its top, from BoardY - 3, and at its bottom, from row
                // 478. A knob is a 6x3 ink block with a 4x2 Tm(9) face and one Tm(12) pixel.
                for (int end = 0; end < 2; end++)
                {
                    int ry2 = end == 0 ? BoardY - 3 : 478;
                    s.FillRect(px + 2, ry2, RollW - 4, 3, Ink);
                    s.FillRect(px + 3, ry2 + (end == 0 ? 0 : 1), 4, 2, Tm(9));
                    s.Put(px + 3, ry2 + (end == 0 ? 0 : 1), Tm(12));
                }
                // A Pa(4) line marks the sheet's edge against each roll.
                s.VLine(side == 0 ? SheetX : SheetX + SheetW - 1, SelY, SelH, Pa(4));
            }
            // The watermark is baked into the chrome, so it shows whenever DrawSelection leaves
            // the sheet untouched, which happens when nothing is selected.
            Watermark(s);
        }

        private static void Watermark(KingsBlitter s)
        {
            // 13x9 crenellated keep
            string[] k =
            {
                "#.#.#...#.#.#",
                "#####...#####",
                ".###.....###.",
                ".###.#.#.###.",
                ".###########.",
                ".#####.#####.",
                ".####...####.",
                ".####...####.",
                ".####...####.",
            };
            // Each '#' becomes a 2x2 block in which only pixels with even fx + fy are drawn,
            // giving a half-density Pa(5) checker. The 13 columns span 26 pixels starting 9 left
            // of the sheet's centre, and the rows span 18 pixels from row 418.
            int kx = SheetX + SheetW / 2 - 6 - 3, ky = 418;
            for (int r = 0; r < k.Length; r++)
                for (int c = 0; c < k[r].Length; c++)
                    if (k[r][c] == '#')
                        for (int sy = 0; sy < 2; sy++)
                            for (int sx = 0; sx < 2; sx++)
                            {
                                int fx = kx + c * 2 + sx, fy = ky + r * 2 + sy;
                                if ((fx + fy & 1) == 0) s.Put(fx, fy, Pa(5));
                            }
        }

        private static void Parchment(KingsBlitter s, int x, int y, int w, int h)
        {
            for (int dy = 0; dy < h; dy++)
                for (int dx = 0; dx < w; dx++)
                {
                    int xx = x + dx, yy = y + dy;
                    byte c = Pa(6);
                    // edge is the distance to the nearest side. Ring 0 gets Pa(4), rings 1 and 2
                    // get a Pa(5) checker, and the interior gets Pa(6) with a 1-in-41 speckle.
                    // Because the hash uses absolute coordinates, redrawing the same area
                    // reproduces the same pattern.
                    int edge = Math.Min(Math.Min(dx, dy), Math.Min(w - 1 - dx, h - 1 - dy));
                    if (edge == 0) c = Pa(4);
                    else if (edge < 3 && (xx + yy & 1) == 0) c = Pa(5);
                    else if (Hash(xx, yy, 5) % 41 == 0) c = Pa(5);
                    s.Put(xx, yy, c);
                }
        }

        // ---- Button field -------------------------------------------------------

        private static void DrawBoard(KingsBlitter s)
        {
            int x = BoardX;
            s.FillRect(x + 2, BoardY + 2, BoardW, BoardH, St(3));
            // With border 6, the frame's opening starts at CardX, CardY and is 126 by 94, which is
            // exactly the grid ButtonRect lays out. All nine slots get an empty button, and
            // DrawCard later paints over the occupied ones.
            TimberFrame(s, x, BoardY, BoardW, BoardH, BoardBorder);
            Brackets(s, x, BoardY, BoardW, BoardH, 12);
            for (int i = 0; i < 9; i++)
            {
                ButtonRect(i, out int bx, out int by);
                EmptyButton(s, bx, by);
            }
        }

        private static void EmptyButton(KingsBlitter b, int x, int y)
        {
            b.Bevel(x, y, ButtonW, ButtonH, Ink, true, St(4), St(10), St(1));
            b.HLine(x + 1, y + 1, ButtonW - 2, St(2));
        }

        // ---- Status line --------------------------------------------------------

        // The bar is driftwood: weather-darker at the seams, with riveted plates
        // for the four meters.
        private static void DrawBar(KingsBlitter s)
        {
            int width = KingsBlitter.Width;
            // Each column gets a top row, then grain down to row 13 hashed on x / 9 so flecks run
            // up to 9 pixels wide, then a Tm(4) row at 14 and ink at 15. Together these fill
            // BarHeight exactly.
            for (int x = 0; x < width; x++)
            {
                s.Put(x, 0, Tm(11));                 // riser
                for (int y = 1; y < NameSlotH; y++)
                    s.Put(x, y, Hash(x / 9, y, 21) % 7 == 0 ? Tm(6) : Tm(8));
                s.Put(x, NameSlotH, Tm(4));
                s.Put(x, 15, Ink);
            }
            // Nails start at x = 30 and repeat every 64 pixels while x is below width - 8. The
            // button and plates drawn afterwards can cover some of them.
            for (int x = ButtonH; x < width - 8; x += 64) Nail(s, x, 6);
            DrawMenuButton(s, false);
            Plate(s, ClockX, ClockW);
            Plate(s, GoldX, GoldW);
            Plate(s, WoodX, WoodW);
            Plate(s, PopX, PopW);
            // Icons 26, 27 and 28 go at the left end of the gold, wood and population plates,
            // vertically centred in the 12-row slot.
            s.DrawSprite(KingsConsoleIcons.Get(QueueSlot), GoldX + 2, 2 + (SlotH - 9) / 2, null);
            s.DrawSprite(KingsConsoleIcons.Get(27), WoodX + 2, 3 + (SlotH - 9) / 2, null);
            s.DrawSprite(KingsConsoleIcons.Get(QueuePitch), PopX + 2, 2 + (SlotH - 9) / 2, null);
        }

        private static void Nail(KingsBlitter s, int x, int y)
        {
            // A 2x2 head in St shades, with two Tm(4) pixels below and to the right of it.
            s.Put(x, y, St(24));
            s.Put(x + 1, y, St(16));
            s.Put(x, y + 1, St(16));
            s.Put(x + 1, y + 1, St(6));
            s.Put(x + 2, y + 1, Tm(4));
            s.Put(x + 1, y + 2, Tm(4));
        }

        private static void Plate(KingsBlitter s, int x, int w)
        {
            // A 12-row ink box from row 2 holds a 10-row Pa(6) face (RollW equals SlotH - 2), with
            // Pa(3) and Pa(4) top and left edges. Ink columns 3 wide and 14 tall cap each end, and
            // an St line down the middle of each cap covers rows 2 to 13.
            s.FillRect(x, SlotY, w, SlotH, Ink);
            s.FillRect(x + 1, SlotY + 1, w - 2, RollW, Pa(6));
            s.HLine(x + 1, SlotY + 1, w - 2, Pa(3));
            s.VLine(x + 1, SlotY + 1, RollW, Pa(4));
            s.FillRect(x - 2, SlotY - 1, 3, NameSlotH, Ink);
            s.FillRect(x + w - 1, SlotY - 1, 3, NameSlotH, Ink);   // rivets
            s.VLine(x - 1, SlotY, SlotH, St(18));
            s.VLine(x + w, SlotY, SlotH, St(10));
        }

        public static void DrawMenuButton(KingsBlitter b, bool pressed)
        {
            // MenuSlot gives a 60x12 button at (4, 2). The face shade switches between Rd(1) and
            // Rd(2) with pressed, and only the raised state gets the two Gd(10) corner pixels.
            int x = MenuSlot[0], y = MenuSlot[1], w = MenuSlot[2], h = MenuSlot[3];
            b.FillRect(x - 1, y - 1, w + 2, h + 2, Ink);
            b.Bevel(x, y, w, h, Ink, pressed, pressed ? Rd(1) : Rd(2), Rd(4), Rd(0));
            b.Put(x + 1, y + 1, pressed ? Rd(0) : Gd(10));
            b.Put(x + w - 2, y + 1, pressed ? Rd(0) : Gd(10));
        }

        /// <summary>
        /// Half-open on both axes, matching the filled face: x from 4 to 63 and y from 2 to 13.
        /// </summary>
        public static bool InMenuButton(int x, int y) =>
            x >= MenuSlot[0] && y >= MenuSlot[1] && x < MenuSlot[0] + MenuSlot[2] && y < MenuSlot[1] + MenuSlot[3];

        // ---- Minimap with fog ---------------------------------------------------

        public void BindMap(KingsMap map)
        {
            boundMap = map;
            // The map is fitted by its longer side, which keeps the aspect ratio and centres the
            // shorter axis. For example, a 128x64 map gives side 128, miniW 112, miniH 56, miniOx
            // 0 and miniOy 28.
            int side = Math.Max(map.Width, map.Height);
            miniW = map.Width * MiniSize / side;
            miniH = map.Height * MiniSize / side;
            miniOx = (MiniSize - miniW) / 2;
            miniOy = (MiniSize - miniH) / 2;
            for (int y = 0; y < MiniSize; y++)
                for (int x = 0; x < MiniSize; x++)
                {
                    int mx = x - miniOx, my = y - miniOy;
                    // Pixels outside the scaled map get the ushort.MaxValue sentinel, which
                    // DrawMinimap paints as Ink. Tile indices therefore have to stay below 65535
                    // to be told apart from it.
                    if (mx < 0 || my < 0 || mx >= miniW || my >= miniH)
                    {
                        miniTile[y * MiniSize + x] = ushort.MaxValue;
                        miniTerrain[y * MiniSize + x] = Ink;
                        continue;
                    }
                    // Each pixel samples the tile at its proportional position; in the 128x64
                    // example, mx 56 maps to tile column 64. Terrain colours are cached here, so
                    // terrain changes reach the minimap only on the next BindMap.
                    int tx = mx * map.Width / miniW, ty = my * map.Height / miniH;
                    miniTile[y * MiniSize + x] = (ushort)(ty * map.Width + tx);
                    miniTerrain[y * MiniSize + x] = KingsTiles.MinimapColour(map.TerrainAt(tx, ty));
                }
        }

        public void Draw(KingsBlitter b, KingsScene scene)
        {
            // A rebind happens only when the reference changes, so swapping in a new map object
            // triggers it but editing the same object does not. ResetClip keeps an earlier clip
            // from carrying into this frame.
            if (!ReferenceEquals(boundMap, scene.Map)) BindMap(scene.Map);
            b.ResetClip();
            // The cached chrome and bar go down first, and the live layers below paint over them
            // every frame.
            b.Blit(chrome, KingsBlitter.Width, 135, 0, ChromeTop, true);
            b.Blit(bar, KingsBlitter.Width, BarHeight, 0, 0, false);
            DrawMinimap(b, scene);
            DrawSelection(b, scene);
            DrawCard(b, scene);
            DrawResources(b, scene.Console);
        }

        private static void DrawResources(KingsBlitter b, KingsConsoleState st)
        {
            // Right-anchored readouts, with the glyphs drawn right to left.
            KingsFont.DrawNumber(b, Math.Max(0, st.Crystals), GoldX + GoldW - 4, 5, Ink, true);
            KingsFont.DrawNumber(b, Math.Max(0, st.Wood), WoodX + WoodW - 4, 5, Ink, true);
            // Supply reads used/max and is built right to left. max is measured and drawn so it
            // ends 4 pixels from the plate's edge, then the slash goes into a gap of its width
            // plus 2, and used is right-anchored at px. used switches to Rd(3) once it reaches
            // max.
            byte popStep = st.SupplyUsed >= st.SupplyMax ? Rd(3) : Ink;
            int px = PopX + PopW - 4;
            px -= KingsFont.MeasureNumber(st.SupplyMax);
            KingsFont.DrawNumber(b, st.SupplyMax, px, 5, Ink, false);
            px -= KingsFont.CharWidth('/') + 2;
            KingsFont.DrawChar(b, '/', px + 1, 5, Pa(2));
            KingsFont.DrawNumber(b, st.SupplyUsed, px, 5, popStep, true);
            // A negative ClockSeconds hides the clock. Minutes cap at 99 but seconds do not, and
            // each field is drawn as two single digits to keep leading zeros: 754 shows 12:34 and
            // 65 shows 01:05. Each draw call returns the next x.
            if (st.ClockSeconds >= 0)
            {
                int mm = Math.Min(99, st.ClockSeconds / 60), ss = st.ClockSeconds % 60;
                int cx = ClockX + (24 - KingsFont.CharWidth(':') - 1) / 2;
                cx = KingsFont.DrawNumber(b, mm / 10, cx, 5, Ink, false);
                cx = KingsFont.DrawNumber(b, mm % 10, cx, 5, Ink, false);
                cx = KingsFont.DrawChar(b, ':', cx, 5, Pa(2));
                cx = KingsFont.DrawNumber(b, ss / 10, cx, 5, Ink, false);
                KingsFont.DrawNumber(b, ss % 10, cx, 5, Ink, false);
            }
        }

        // ---- Minimap with fog ---------------------------------------------------

        private void DrawMinimap(KingsBlitter b, KingsScene scene)
        {
            KingsMap map = scene.Map;
            KingsFog fog = scene.Fog;
            byte[] dim = KingsPalette.Darken;
            // Writing straight into b.Pixels row by row ignores the clip. Fog state 2 shows the
            // cached colour, 1 shows it through the Darken table, and anything else shows Ink.
            // fog.State is indexed by the cached row-major tile index.
            byte[] px = b.Pixels;
            int axisX = MiniX;
            for (int y = 0; y < MiniSize; y++)
            {
                int row = (MiniY + y) * KingsBlitter.Width + axisX;
                for (int x = 0; x < MiniSize; x++)
                {
                    int i = y * MiniSize + x;
                    int t = miniTile[i];
                    if (t == ushort.MaxValue) { px[row + x] = Ink; continue; }
                    byte v = fog.State[t];
                    byte c = miniTerrain[i];
                    px[row + x] = v == 2 ? c : v == 1 ? dim[c] : Ink;
                }
            }
            int ox = axisX + miniOx, oy = MiniY + miniOy;
            // Clipping to the scaled map keeps markers near its edge out of the letterbox and the
            // frame.
            b.SetClip(ox, oy, miniW, miniH);
            int pxW = map.PixelWidth, pxH = map.PixelHeight;

            // Depleted crystals and those on unseen tiles (state 0) are skipped. Kind 2 is a
            // single pixel, Pn(6) when fully visible and Pn(3) otherwise, while other kinds are
            // 2x2 Gd(12). Positions scale as x * miniW / pxW, so with pxW 2048 and miniW 112, x
            // 1024 lands 56 pixels in.
            for (int i = 0; i < map.CrystalCount; i++)
            {
                if (map.CrystalDepleted[i]) continue;
                byte v = fog.GetAtPixel(map.CrystalX[i], map.CrystalY[i]);
                if (v == 0) continue;
                int mx = ox + map.CrystalX[i] * miniW / pxW, my = oy + map.CrystalY[i] * miniH / pxH;
                if (map.CrystalKind[i] == 2)
                    b.Put(mx, my, v == 2 ? Pn(6) : Pn(3));
                else
                    b.FillRect(mx, my, 2, 2, Gd(12));
            }
            for (int i = 0; i < scene.ObjectCount; i++)
            {
                KingsSceneObject o = scene.Objects[i];
                if (o.Type == KingsObjectType.Effect) continue;
                byte v = fog.GetAtPixel(o.X, o.Y);
                // The base in known terrain stays as a marker once the building
                // in it is gone; units only show while they're actually in view.
                if (o.Player != scene.ViewerPlayer && (o.Type == KingsObjectType.Unit
                    ? v != 2 : v == 0)) continue;
                // Markers use the owner's PlayerRamp: shade 5 for buildings and shade 6 for
                // everything else.
                int mx = ox + o.X * miniW / pxW, my = oy + o.Y * miniH / pxH;
                if (o.Type == KingsObjectType.Building)
                {
                    byte c = KingsPalette.RampIndex(KingsPalette.PlayerRamp[o.Player], 5);
                    // A building's square scales its footprint times 16 with a minimum side of 3.
                    // For example, footprint 3 with miniW 112 and pxW 2048 gives 3*16*112/2048 =
                    // 2, which is raised to 3.
                    int w = Math.Max(3, KingsArt.FootprintTiles(o.Building) * 16 * miniW / pxW);
                    b.RectOutline(mx - w / 2, my - w / 2, w, w, Ink);
                    b.FillRect(mx - w / 2 + 1, my - w / 2 + 1, w - 2, w - 2, c);
                }
                else
                {
                    b.FillRect(mx - 1, my - 1, 2, 2,
                        KingsPalette.RampIndex(KingsPalette.PlayerRamp[o.Player], 6));
                }
            }

            // The camera outline scales position and view size the same way as markers; in that
            // example a 640-wide view would be 35 pixels wide.
            int camX = ox + scene.CameraX * miniW / pxW;
            int camY = oy + scene.CameraY * miniH / pxH;
            int camW = ViewWidth * miniW / pxW;
            int camH = ViewHeight * miniH / pxH;
            b.RectOutline(camX, camY, camW, camH, Pa(7));
            b.ResetClip();
        }

        // ---- Selection ----------------------------------------------------------

        private void DrawSelection(KingsBlitter b, KingsScene scene)
        {
            // n counts what CollectSelection wrote into the buffer. With nothing selected, the
            // method returns here and the chrome's watermark stays visible.
            int n = scene.CollectSelection(selection);
            if (n == 0) return;
            // The sheet is repainted one pixel in from each side, which covers the watermark while
            // keeping the edge lines at SheetX and SheetX + SheetW - 1.
            Parchment(b, SheetX + 1, SelY, SheetW - 2, SelH);
            if (n == 1) { DrawSingle(b, scene, selection[0]); return; }
            // total counts every selected non-effect object, so DrawGroup can tell when more are
            // selected than the buffer holds.
            int total = 0;
            for (int i = 0; i < scene.ObjectCount; i++)
                if (scene.Objects[i].Selected && scene.Objects[i].Type != KingsObjectType.Effect) total++;
            DrawGroup(b, n, total);
        }

        private void DrawGroup(KingsBlitter b, int n, int total)
        {
            const int Cols = 8, Rows = 2;
            // Cells are (SheetW - 6) / 8 wide, and the remainder is split to centre the grid. Rows
            // sit 48 apart (ClockW) with 44-row cells. For example, SheetW 280 gives cellW 34 and
            // left = SheetX + 4.
            int cellW = (SheetW - 6) / Cols;
            int left = SheetX + 3 + (SheetW - 6 - cellW * Cols) / 2;
            for (int i = 0; i < Cols * Rows; i++)
            {
                int x = left + i % Cols * cellW, y = NameSlotY + i / Cols * ClockW;
                int w = cellW - 2;
                if (i >= n) { b.StippleRectOutline(x, y, w, GroupCellH, Pa(4), 0); continue; }
                // When more objects are selected than collected, the last cell shows a count
                // instead of a portrait. The count is total - n + 1, the hidden objects plus the
                // one this cell replaces, so 20 selected with 16 collected reads +5.
                bool overflow = i == Cols * Rows - 1 && total > n;
                // The well is 37 rows tall. Portraits are clipped to 35 rows and stand on y + 34,
                // and the pips take rows y + 38 to y + 42, all within the 44-row cell.
                SnowWell(b, x, y, w, 37);
                if (overflow)
                {
                    int gw = KingsFont.CharWidth('+') + 1 + KingsFont.MeasureNumber(total - n + 1);
                    int gx = KingsFont.DrawChar(b, '+', x + (w - gw) / 2, y + NameSlotH, Ink);
                    KingsFont.DrawNumber(b, total - n + 1, gx, y + NameSlotH, Ink, false);
                    continue;
                }
                KingsSceneObject o = selection[i];
                SpaceRtsSprite s = PortraitSprite(o);
                b.SetClip(x + 1, y + 1, w - 2, 35);   // portrait band, above the pips
                b.DrawSprite(s, x + w / 2 - s.Width / 2 + s.AnchorX,
                    y + GroupCellH - 10 - s.Height + s.AnchorY, remaps[o.Player]);
                b.ResetClip();
                HealthPips(b, x, y + GroupCellH - 6, w, 5, o);
            }
        }

        // Well for a portrait: a parchment rim, an ink outline, a flat snow body
        // and a dithered step into the dais below. Draws exactly (w+2)x(h+2).
        private static void SnowWell(KingsBlitter b, int x, int y, int w, int h)
        {
            // The step row sits at two thirds of h. Rows above it are Sn(8), the step row is a
            // checker of Sn(13) and Sn(8), and rows below are Sn(13); with h 26 the step comes 17
            // rows down.
            b.RectOutline(x - 1, y - 1, w + 2, h + 2, Pa(3));
            b.RectOutline(x, y, w, h, Ink);
            int body = y + h * 2 / 3;
            for (int row = y + 1; row < y + h - 1; row++)
                for (int col = x + 1; col < x + w - 1; col++)
                    b.Put(col, row, row < body ? Sn(8)
                        : row == body ? ((col + row & 1) == 0 ? Sn(13) : Sn(8)) : Sn(13));
        }

        private static void NamePlate(KingsBlitter b)
        {
            int x = NameSlotX, w = NameSlotW;
            // The ink backing starts at CardY (378), one row above NameSlotY, and is 16 rows tall
            // to enclose the 14-row slot. Row 380 is one row inside the slot's top.
            b.FillRect(x - 1, CardY, w + 2, 16, Ink);
            b.Bevel(x, NameSlotY, w, NameSlotH, Ink, false, Rd(2), Rd(4), Rd(0));
            b.Put(x + 1, 380, Gd(10));
            b.Put(x + w - 2, 380, Gd(10));
        }

        public static void DrawNote(KingsBlitter b, int x, int y, int w, int h)
        {
            // Notes smaller than 12 in either dimension are skipped, because the nested insets
            // take 8 pixels off each dimension before the parchment. The four corner pixels are
            // drawn last, over the inner frame.
            if (w < 12 || h < 12) return;
            b.FillRect(x, y, w, h, Ink);
            b.Bevel(x + 1, y + 1, w - 2, h - 2, Ink, false, Tm(9), Tm(12), Tm(5));
            b.FillRect(x + 2, y + 2, w - 4, h - 4, Tm(8));
            b.RectOutline(x + 3, y + 3, w - 6, h - 6, Tm(3));
            Parchment(b, x + 4, y + 4, w - 8, h - 8);
            b.Put(x + 2, y + 2, Gd(10));
            b.Put(x + w - 3, y + 2, Gd(10));
            b.Put(x + 2, y + h - 3, Gd(8));
            b.Put(x + w - 3, y + h - 3, Gd(8));
        }

        private static void InfoSlip(KingsBlitter b)
        {
            int x = InfoSlotX, w = InfoSlotW;
            // A one-pixel ink border surrounds a 12-row Tm(3) field with a Tm(6) top line.
            b.FillRect(x - 1, InfoSlotY - 1, w + 2, InfoSlotH + 2, Ink);
            b.FillRect(x, InfoSlotY, w, 12, Tm(3));
            b.HLine(x, InfoSlotY, w, Tm(6));
        }

        private static void StatChip(KingsBlitter b, int x, int y, int icon, int value, int bonus)
        {
            // A 42x13 bevelled chip with the icon centred vertically. The value follows the icon,
            // and a positive bonus follows as +n in Rd(3), each placed at the x returned by the
            // previous draw.
            b.Bevel(x, y, 42, 13, Ink, true, Pa(5), Pa(7), Pa(3));
            SpaceRtsSprite s = KingsConsoleIcons.Get(icon);
            b.DrawSprite(s, x + 2, y + (13 - s.Height) / 2, null);
            int w = KingsFont.DrawNumber(b, value, x + 4 + s.Width, y + 3, Ink, false);
            if (bonus > 0)
            {
                w = KingsFont.DrawChar(b, '+', w, y + 3, Rd(3));
                KingsFont.DrawNumber(b, bonus, w, y + 3, Rd(3), false);
            }
        }

        private void DrawQueue(KingsBlitter b, KingsConsoleState st, KingsSceneObject o)
        {
            // Five wells sit on a 28-pixel pitch from NameSlotX, and slots past QueueCount get a
            // stippled outline. A product of None falls back to the one derived from the raw queue
            // entry.
            int x = NameSlotX;
            for (int i = 0; i < 5; i++)
            {
                int wx = x + i * QueuePitch;
                if (i >= st.QueueCount) { b.StippleRectOutline(wx, QueueY, QueueSlot, QueueSlot,
                    Pa(4), 0); continue; }
                SnowWell(b, wx, QueueY, QueueSlot, QueueSlot);
                KingsProduct p = st.QueueProducts[i];
                if (p == KingsProduct.None) p = KingsSimStats.ProductOf(st.Queue[i]);
                // Clipping to the well's interior trims sprites that are larger than the well.
                b.SetClip(wx + 1, QueueY + 1, QueueSlot - 2, QueueSlot - 2);
                if (KingsSimStats.IsUnit(p))
                {
                    // Unit products use the producer's faction idle frame, centred and standing on
                    // row 447, which is 23 rows into the well. Other products use their console
                    // icon when ForProduct returns 0 or more. Both are drawn with the producer's
                    // remap.
                    SpaceRtsSprite s = KingsArt.GetUnitFrame(o.Faction, KingsSimStats.UnitOf(p), SpaceRtsAnim.Idle, 3, 0, false);
                    b.DrawSprite(s, wx + QueueSlot / 2 - s.Width / 2 + s.AnchorX, 447 - s.Height + s.AnchorY, remaps[o.Player]);
                }
                else
                {
                    int icon = KingsConsoleIcons.ForProduct(p);
                    if (icon >= 0)
                    {
                        SpaceRtsSprite s = KingsConsoleIcons.Get(icon);
                        b.DrawSprite(s, wx + (QueueSlot - s.Width) / 2, QueueY + (QueueSlot - s.Height) / 2, remaps[o.Player]);
                    }
                }
                b.ResetClip();
            }
            // The progress bar is BoardW wide at row 453, below the wells.
            ProgressBar(b, x, 453, BoardW, st.QueueProgress);
        }

        private static void ProgressBar(KingsBlitter b, int x, int y, int w, int percent)
        {
            b.FillRect(x, y, w, 6, Ink);
            int inner = w - 2;
            // percent is clamped to 0..100. The inner width is split into 2-pixel segments every 3
            // pixels, and a segment is lit when it starts before the filled length. For example,
            // width 138 gives inner 136, and 50 percent gives 68, which lights the segments from 0
            // through 66, 23 in all.
            int pour = inner * Math.Max(0, Math.Min(100, percent)) / 100;
            for (int i = 0; i < inner; i += 3)
                b.FillRect(x + 1 + i, y + 1, Math.Min(2, inner - i), 4,
                    i < pour ? Gd(11) : Pa(2));
        }

        private static void HealthPips(KingsBlitter b, int x, int y, int w, int h, KingsSceneObject o)
        {
            b.FillRect(x, y, w, h, Ink);
            // denom is at least 1, so a zero MaxHealth cannot divide by zero, and the filled
            // length treats negative health as zero. The colour depends on the percentage: above
            // 50 uses index 253, above 25 uses 254, and anything else uses 252, so 30 of 100 picks
            // 254.
            int denom = Math.Max(1, o.MaxHealth), inner = w - 2;
            int filled = inner * Math.Max(0, o.Health) / denom;
            int pct = o.Health * 100 / denom;
            byte col = pct > 50 ? (byte)253 : pct > 25 ? (byte)254 : (byte)252;
            for (int i = 0; i < inner; i += 3)
                b.FillRect(x + 1 + i, y + 1, Math.Min(2, inner - i), h - 2, i < filled ? col : Pa(2));
        }

        private static SpaceRtsSprite PortraitSprite(KingsSceneObject o)
        {
            // Buildings show their completed frame, and every other object shows an idle unit
            // frame.
            return o.Type == KingsObjectType.Building
                ? KingsArt.GetBuildingFrame(o.Faction, o.Building, KingsBuildingState.Complete, 0, 0)
                : KingsArt.GetUnitFrame(o.Faction, o.Unit, SpaceRtsAnim.Idle, 3, 0, false);
        }

        private static void DrawFit(KingsBlitter b, SpaceRtsSprite s, int x, int y, int num, int den, byte[] remap)
        {
            // Scales by num/den. For each destination pixel it scans up to den*den source pixels
            // in the block at (xx*den/num, yy*den/num), row by row, and keeps the first nonzero
            // one, so thin details survive a shrink; with num 1 and den 2, each pixel checks a 2x2
            // block. Index 0 stays transparent and the rest go through remap. The clip is tested
            // by hand because pixels are written directly.
            int w = s.Width * num / den, h = s.Height * num / den;
            for (int yy = 0; yy < h; yy++)
            {
                int sy = y + yy;
                if (sy < b.ClipY0 || sy >= b.ClipY1) continue;
                for (int xx = 0; xx < w; xx++)
                {
                    int sx = x + xx;
                    if (sx < b.ClipX0 || sx >= b.ClipX1) continue;
                    byte v = 0;
                    for (int t = 0; t < den * den && v == 0; t++)
                    {
                        int srcX = xx * den / num + t % den, srcY = yy * den / num + t / den;
                        if (srcX < s.Width && srcY < s.Height) v = s.Pixels[srcY * s.Width + srcX];
                    }
                    if (v != 0) b.Pixels[sy * KingsBlitter.Width + sx] = remap[v];
                }
            }
        }

        public static void DrawScaled(KingsBlitter b, SpaceRtsSprite s, int x, int y, int num, int den,
            byte[] table, byte edge, bool scan)
        {
            // Nearest-neighbour scaling: each destination pixel reads source (xx*den/num,
            // yy*den/num) and skips index 0. Without a table the raw index is written. With a
            // table, a pixel on the sprite's border or next to a transparent one takes edge, and
            // the rest go through table. The bounds tests come first in the condition, so no
            // neighbour outside the sprite is read. With scan set and num above 1, odd destination
            // rows are stepped down by 2.
            int w = s.Width * num / den, h = s.Height * num / den;
            byte[] px = s.Pixels;
            for (int yy = 0; yy < h; yy++)
            {
                int srcY = yy * den / num, sy = y + yy;
                if (sy < b.ClipY0 || sy >= b.ClipY1) continue;
                for (int xx = 0; xx < w; xx++)
                {
                    int sx = x + xx;
                    if (sx < b.ClipX0 || sx >= b.ClipX1) continue;
                    int srcX = xx * den / num;
                    byte v = px[srcY * s.Width + srcX];
                    if (v == 0) continue;
                    byte o;
                    if (table != null)
                    {
                        bool rim = srcX == 0 || srcY == 0 || srcX == s.Width - 1 || srcY == s.Height - 1
                            || px[srcY * s.Width + srcX - 1] == 0 || px[srcY * s.Width + srcX + 1] == 0
                            || px[(srcY - 1) * s.Width + srcX] == 0 || px[(srcY + 1) * s.Width + srcX] == 0;
                        o = rim ? edge : table[v];
                        if (scan && num > 1 && (yy & 1) == 1) o = SpaceRtsTiles.StepDown(o, 2);
                    }
                    else
                    {
                        o = v;
                    }
                    b.Pixels[sy * KingsBlitter.Width + sx] = o;
                }
            }
        }

        // ---- Buttons ------------------------------------------------------------

        public static void ButtonRect(int slot, out int x, out int y)
        {
            // Slots are numbered row-major, three to a row. For example, slot 5 is column 2, row
            // 1, at CardX + 86 and CardY + 32.
            x = CardX + (slot % 3) * (ButtonW + ButtonGapX);
            y = CardY + (slot / 3) * (ButtonH + ButtonGapY);
        }

        private void DrawCard(KingsBlitter b, KingsScene scene)
        {
            KingsConsoleState st = scene.Console;
            // The remap comes from the viewing player, and only slots with a command are drawn
            // over the empty buttons baked into the chrome.
            byte[] remap = remaps[scene.ViewerPlayer];
            for (int i = 0; i < 9; i++)
            {
                KingsCommandSlot s = st.Card[i];
                if (s.Command == KingsCommand.None) continue;
                ButtonRect(i, out int x, out int y);
                DrawButton(b, s, x, y, remap);
            }
        }

        public static void DrawButton(KingsBlitter b, KingsCommandSlot slot, int x, int y, byte[] remap)
        {
            bool c = slot.Pressed;
            b.FillRect(x, y, ButtonW, ButtonH, Ink);
            // A bevelled body like the menu button; the pressed state flips the
            // bevel and nudges the icon.
            b.Bevel(x + 1, y + 1, ButtonW - 2, ButtonH - 2, Ink, c, c ? St(10) : St(13), St(22), St(5));
            // Raised buttons get a highlight row and four corner pixels, while pressed ones get an
            // Rd(4) inner outline instead.
            if (!c)
            {
                b.HLine(x + 2, y + 2, ButtonW - 4, St(16));
                b.Put(x + 1, y + 1, St(28));
                b.Put(x + ButtonW - 2, y + 1, St(28));
                b.Put(x + 1, y + ButtonH - 2, St(14));
                b.Put(x + ButtonW - 2, y + ButtonH - 2, St(14));
            }
            else
            {
                b.RectOutline(x + 1, y + 1, ButtonW - 2, ButtonH - 2, Rd(4));
            }
            // Pressing moves the icon and hotkey one pixel right and down. The icon is centred and
            // then shifted 2 more pixels right, and it is clipped to the inner 36x26 area.
            int lift = c ? 1 : 0;
            int icon = KingsConsoleIcons.ForSlot(slot);
            if (icon >= 0)
            {
                SpaceRtsSprite s = KingsConsoleIcons.Get(icon);
                int ix = x + (ButtonW - s.Width) / 2 + 2 + lift;
                int iy = y + (ButtonH - s.Height + 1) / 2 + lift;
                b.SetClip(x + 2, y + 2, ButtonW - 4, ButtonH - 4);
                // Disabled icons are drawn darkened, then covered row by row with an St(6)
                // stipple.
                if (slot.Disabled)
                {
                    b.DrawSpriteDarkened(s, ix, iy, remap, Ink);
                    for (int dy = y + 2; dy < y + ButtonH - 2; dy++)
                        b.StippleRect(x + 2, dy, ButtonW - 4, 1, St(6), 0);
                }
                else
                {
                    b.DrawSprite(s, ix, iy, remap);
                }
                b.ResetClip();
            }
            // A hotkey of '\0' means none. The character is drawn twice: an Ink copy one pixel
            // down and to the right, then the face on top.
            if (slot.Hotkey != '\0')
            {
                KingsFont.DrawChar(b, slot.Hotkey, x + 4 + lift, y + 4 + lift, Ink);
                KingsFont.DrawChar(b, slot.Hotkey, x + 3 + lift, y + 3 + lift,
                    slot.Disabled ? St(16) : Pa(7));   // face or stone ground
            }
        }
    }
}
