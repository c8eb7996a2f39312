/*
 * Colour and geometry tables for a fixed-height, 240-pixel interface. One class holds opaque RGB
 * constants, and the other turns a screen width w into the rectangles each screen draws into. Most
 * layout methods centre their box on w / 2 but use fixed pixel values for vertical placement, so
 * only horizontal placement follows the width. Child boxes (stat rows, panel lines, card cells)
 * are derived from a parent column, panel or card, so moving the parent moves its children with
 * it. TextRects ties the layout together for text: given a screen index, it fills caller-supplied
 * arrays with each text rectangle and a dotted name, and returns how many it wrote.
 */
using UnityEngine;

namespace InternetCafeIdle {
    /// <summary>
    /// The "98" surface's colours.
    /// </summary>
    public static class Liga98UiColors {
        /// <summary>
        /// Builds a Color32 from plain ints with alpha fixed at 255, so every palette entry is
        /// fully opaque; each channel is cast to byte, so a value outside 0..255 wraps (256 becomes
        /// 0) rather than clamping.
        /// </summary>
        private static Color32 C(int r, int g, int b) {
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }
        /// <summary>
        /// These are static readonly rather than const because Color32 is a struct and cannot be a
        /// C# constant; each value is built once through C when the class is first used.
        /// </summary>
        public static readonly Color32 LogoBlue = C(16, 90, 190);
        public static readonly Color32 LogoBlueLight = C(96, 146, 226);
        public static readonly Color32 LogoBlueDark = C(14, 58, 132);
        public static readonly Color32 CrimsonLight = C(218, 58, 96);
        public static readonly Color32 Outline = C(8, 12, 34);

        public static readonly Color32 Panel = C(24, 32, 78);
        public static readonly Color32 PanelDeep = C(14, 18, 46);
        public static readonly Color32 PanelLight = C(70, 86, 150);
        public static readonly Color32 Locked = C(44, 48, 70);
        public static readonly Color32 LockedLight = C(76, 82, 108);
        public static readonly Color32 Veil = C(6, 8, 18);
        public static readonly Color32 Frame = C(207, 210, 200);
        public static readonly Color32 FrameShade = C(128, 133, 137);
        public static readonly Color32 KeyFace = C(200, 204, 212);
        public static readonly Color32 KeyLight = C(236, 238, 240);
        public static readonly Color32 KeyDark = C(98, 102, 118);
        public static readonly Color32 RadarGrass = C(12, 44, 38);
        public static readonly Color32 RadarLine = C(70, 140, 116);
        public static readonly Color32 Shadow = C(4, 6, 14);
    }

    /// <summary>
    /// The "98" surface's layout: the rectangles each screen draws into,
    /// and the text rectangles each screen lists.
    /// </summary>
    public static class Liga98ScreenLayout {
        /// <summary>
        /// Height of the layout space in pixels; vertical coordinates below are absolute within it,
        /// so a box ending past 240 falls off the surface, and PausePanel also uses this value as
        /// its width cap.
        /// </summary>
        public const int Height = 240;

        // --- Screens in cycle order, and their bounded text-row counts ---
        public const int Boot = 0;
        /// <summary>
        /// Screen indices are the values TextRects switches on; ScreenCount is one past the last
        /// index, so looping from 0 to ScreenCount - 1 visits every screen.
        /// </summary>
        public const int Title = 1;
        public const int MainMenu = 2;
        public const int TeamSelect = 3;
        public const int Difficulty = 4;
        public const int Controls = 5;
        public const int HalfTime = 6;
        public const int FullTime = 7;
        public const int Goal = 8;
        public const int Shareware = 9;
        public const int Pause = 10;
        public const int Hud = 11;
        public const int ScreenCount = 12;
        /// <summary>
        /// Row counts bound the loops in TextRects, so changing one changes how many entries that
        /// screen emits and how large the caller's arrays must be; ShareLines must also stay within
        /// ShareRowY's five entries.
        /// </summary>
        public const int MenuRows = 3;
        public const int PauseRows = 3;
        public const int DifficultyRows = 3;
        public const int ControlsRows = 6;
        public const int ControlsTips = 3;
        public const int TeamStats = 4;
        public const int ShareLines = 5;

        // --- Band metrics ---
        public const int TopBandH = 8;
        /// <summary>
        /// Hint text sits 4 pixels below this bar top, at y 228 with height 9, so it ends at 237
        /// inside the 240 height.
        /// </summary>
        public const int HintBarY = 224;

        // --- Title ---
        public const int TitleCoverScale = 5;
        /// <summary>
        /// TitleCover multiplies the cover art's size by TitleCoverScale and puts its top edge at
        /// this y.
        /// </summary>
        public const int TitleCoverTop = 1;
        public const int TitleTopBand = 12;
        public const int TitleSide = 5;
        public const int TitlePictureBottom = 154;
        /// <summary>
        /// Cell values are passed to Liga98Logo.Measure to size the title, menu and share logos
        /// respectively.
        /// </summary>
        public const int TitleLogoCell = 4;
        public const int MenuLogoCell = 3;
        public const int GoalOpenTicks = 0;

        // --- Menu ---
        public const int ShareLogoCell = 3;
        /// <summary>
        /// Vertical step between pause rows; it is also the amount PausePanel(w, rows) and
        /// PauseNote(w, rows) grow or move by for each row beyond PauseRows.
        /// </summary>
        public const int PauseRowPitch = 22;

        // --- HUD ---
        public const int StripX = 4;
        /// <summary>
        /// Origin of the HUD score strip; StripChip offsets its x from StripX, but its y and those
        /// of the score and clock are fixed at 7, so moving StripY alone does not move the strip's
        /// contents.
        /// </summary>
        public const int StripY = 4;

        // --- On pitch ---
        public const int RadarW = 72;
        /// <summary>
        /// RadarW is the radar width and also the amount TeamStatBar subtracts from a column width
        /// and StaminaBar subtracts from w; TagLowestTop places the main-menu note.
        /// </summary>
        public const int TagLowestTop = 176;

        // --- Layout ---
        public static Liga98UiRect Hint(int w) {
            // Spans the width minus an 8-pixel margin on each side; for w = 320 it is (8, 228,
            // 304, 9).
            return new Liga98UiRect(8, HintBarY + 4, w - 16, 9);
        }

        public static Liga98UiRect Header(int w) {
            // A 220-wide box centred on the width, 6 below the top band; for w = 320 it starts at
            // x 50, y 14.
            return new Liga98UiRect(w / 2 - 110, TopBandH + 6, 220, 12);
        }

        // ------------------------------------------------------------------
        // Boot
        public static void BootMark(int w, out int cx, out int cy) {
            // Returns a point, not a rect, through out parameters: the horizontal centre and a
            // fixed y of 84.
            cx = w / 2;
            cy = 84;
        }

        public static Liga98UiRect BootName(int w) {
            return new Liga98UiRect(w / 2 - 120, 142, 240, 12);
        }

        public static Liga98UiRect BootLine(int w) {
            return new Liga98UiRect(w / 2 - 120, 158, 240, 9);
        }

        public static Liga98UiRect BootNotice(int w) {
            // half is capped at 150 and otherwise leaves an 8-pixel margin: for w = 320 it is
            // min(150, 152) = 150, giving x 10 and width 300; for w = 256 it is 120, giving x 8
            // and width 240.
            int half = Mathf.Min(150, (w - 16) / 2);
            return new Liga98UiRect(w / 2 - half, 214, half * 2, 9);
        }

        public static Liga98UiRect BootCopyright(int w) {
            // Reuses the notice's X and W so the two bottom lines stay aligned, 12 pixels lower
            // (214 to 226).
            Liga98UiRect notice = BootNotice(w);
            return new Liga98UiRect(notice.X, 226, notice.W, 9);
        }

        // ------------------------------------------------------------------
        // Title
        public static Liga98UiRect TitleCover(int w) {
            // Size comes from the cover art scaled by TitleCoverScale, and the rect is centred
            // with integer division, so an odd leftover width puts the extra pixel on the right.
            LicenceCoverArt c = LicenceCover_Liga98.Art;
            int cw = c.ArtWidth * TitleCoverScale;
            return new Liga98UiRect((w - cw) / 2, TitleCoverTop, cw, c.ArtHeight * TitleCoverScale);
        }

        public static Liga98UiRect TitleLogo(int w) {
            int lw, lh;
            // Measure reports the logo's width and height through out parameters for the given
            // cell value; the rect centres that width at y 159.
            Liga98Logo.Measure(TitleLogoCell, out lw, out lh);
            return new Liga98UiRect((w - lw) / 2, 159, lw, lh);
        }

        public static Liga98UiRect TitlePrompt(int w) {
            return new Liga98UiRect(w / 2 - 50, 210, 100, 10);
        }

        public static Liga98UiRect TitleNote(int w) {
            // Note, help and version share the y 228 row: note covers x 8 to 112, help runs from
            // 120 to w - 44, and version runs from w - 38 to w - 8, leaving gaps of 8 and 6
            // pixels.
            return new Liga98UiRect(8, 228, 104, 9);
        }

        public static Liga98UiRect TitleHelp(int w) {
            return new Liga98UiRect(120, 228, w - 164, 9);
        }

        public static Liga98UiRect TitleVersion(int w) {
            return new Liga98UiRect(w - 38, 228, 30, 9);
        }

        // ------------------------------------------------------------------
        // Main menu
        public static Liga98UiRect MenuLogo(int w) {
            int lw, lh;
            Liga98Logo.Measure(MenuLogoCell, out lw, out lh);
            return new Liga98UiRect((w - lw) / 2, 24, lw, lh);
        }

        public static Liga98UiRect MenuPanel(int w) {
            // The panel spans y 90 to 162 and encloses the menu rows, which sit at 98, 118 and 138
            // with height 14, so the last ends at 152.
            return new Liga98UiRect(w / 2 - 84, 90, 168, 72);
        }

        public static Liga98UiRect MenuRow(int w, int i) {
            // Row i starts 20 pixels below row i - 1 and is 18 pixels narrower on each side than
            // the panel.
            return new Liga98UiRect(w / 2 - 66, 98 + 20 * i, 132, 14);
        }

        public static Liga98UiRect MenuNote(int w) {
            // Placed at TagLowestTop (176), below the menu panel.
            return new Liga98UiRect(w / 2 - 80, TagLowestTop, 160, 9);
        }

        public static void RowCursor(Liga98UiRect row, out int cx, out int cy) {
            // Produces a point 11 pixels left of the row's left edge, at the row's vertical
            // centre, so a cursor tracks whichever row rect is passed in.
            cx = row.X - 11;
            cy = row.CenterY;
        }

        // ------------------------------------------------------------------
        // Team select
        public static int TeamColumnW(int w) {
            // Each column takes half of the width left after 24 pixels of margins, capped at 180:
            // w = 320 gives 148, and w = 400 gives 180.
            return Mathf.Min(180, (w - 24) / 2);
        }

        public static Liga98UiRect TeamColumn(int w, int side) {
            int cw = TeamColumnW(w);
            // Side 0 ends 4 pixels left of centre and any other side starts 4 pixels right of it,
            // leaving an 8-pixel gutter; for w = 320 and a width of 148, home starts at x 12 and
            // away at x 164, both spanning y 32 to 208.
            return new Liga98UiRect(side == 0 ? w / 2 - 4 - cw : w / 2 + 4, 32, cw, 176);
        }

        public static Liga98UiRect TeamSide(int w, int side) {
            Liga98UiRect c = TeamColumn(w, side);
            // Offsets are relative to the column, so all the team boxes follow TeamColumn; they
            // stack at column y + 4, + 20 (preview, 94 tall), + 120, + 138, + 151 and + 163, and
            // the last ends 5 pixels above the column bottom.
            return new Liga98UiRect(c.X + 6, c.Y + 4, c.W - 12, 10);
        }

        public static Liga98UiRect TeamPreview(int w, int side) {
            Liga98UiRect c = TeamColumn(w, side);
            return new Liga98UiRect(c.X + 4, c.Y + 20, c.W - 8, 94);
        }

        public static Liga98UiRect TeamName(int w, int side) {
            Liga98UiRect c = TeamColumn(w, side);
            return new Liga98UiRect(c.X + 6, c.Y + 120, c.W - 12, 12);
        }

        public static Liga98UiRect TeamCode(int w, int side) {
            Liga98UiRect c = TeamColumn(w, side);
            return new Liga98UiRect(c.X + 6, c.Y + 138, c.W - 12, 9);
        }

        public static Liga98UiRect TeamStyle(int w, int side) {
            Liga98UiRect c = TeamColumn(w, side);
            return new Liga98UiRect(c.X + 6, c.Y + 151, c.W - 12, 9);
        }

        public static Liga98UiRect TeamStar(int w, int side) {
            Liga98UiRect c = TeamColumn(w, side);
            return new Liga98UiRect(c.X + 6, c.Y + 163, c.W - 12, 9);
        }

        public static Liga98UiRect TeamVs(int w) {
            // A 14-wide box centred on the gutter between the two columns, at y 92.
            return new Liga98UiRect(w / 2 - 7, 92, 14, 12);
        }

        public static Liga98UiRect TeamNote(int w) {
            // half holds the whole note width, min(300, w - 24), centred on the width; for w = 320
            // it is 296 wide from x 12.
            int half = Mathf.Min(300, w - 24);
            return new Liga98UiRect(w / 2 - half / 2, 213, half, 9);
        }

        public static Liga98UiRect TeamStatBar(int w, int side, int i) {
            Liga98UiRect c = TeamColumn(w, side);
            // Stat bars start 66 pixels into the column and are the column width minus RadarW
            // wide; row i is at column y + 139 + 12i, so for a 148-wide column each bar is 76
            // wide.
            return new Liga98UiRect(c.X + 66, c.Y + 139 + 12 * i, c.W - RadarW, 7);
        }

        // ------------------------------------------------------------------
        // Difficulty & length ("Match Options")
        public static Liga98UiRect DifficultyPlate(int w, int i) {
            // Plate i is 18 tall on a 24-pixel pitch, so plates 0 to 2 cover y 36 to 102; the
            // text, locked-text, ball and lock helpers use the same 24 * i step to stay inside
            // their plate.
            return new Liga98UiRect(w / 2 - 100, 36 + 24 * i, 200, 18);
        }

        public static Liga98UiRect DifficultyText(int w, int i) {
            // Sits 2 pixels lower and 6 pixels further in than the plate's top-left corner.
            return new Liga98UiRect(w / 2 - 94, 38 + 24 * i, 70, 14);
        }

        public static Liga98UiRect DifficultyLockedText(int w, int i) {
            return new Liga98UiRect(w / 2 - 22, 40 + 24 * i, 98, 10);
        }

        public static void DifficultyBall(int w, int i, int k, out int cx, out int cy) {
            // Ball k of row i is spaced 10 pixels apart from w / 2 + 44; cy 45 + 24i is the
            // vertical centre of plate i (36 + 9).
            cx = w / 2 + 44 + 10 * k;
            cy = 45 + 24 * i;
        }

        public static void DifficultyLock(int w, int i, out int cx, out int cy) {
            // The lock centre is 12 pixels inside the plate's right edge at w / 2 + 100, on the
            // same centre line as the balls.
            cx = w / 2 + 88;
            cy = 45 + 24 * i;
        }

        public static Liga98UiRect DifficultyPanel(int w) {
            int half = Mathf.Min(300, w - 16);
            // Placed at y 112, below the last plate, which ends at 102; half is the full width,
            // min(300, w - 16).
            return new Liga98UiRect(w / 2 - half / 2, 112, half, 34);
        }

        public static Liga98UiRect DifficultyLength(int w) {
            Liga98UiRect p = DifficultyPanel(w);
            // Length and prize lines are inset 8 pixels inside the panel at panel y + 6 and + 19,
            // so both follow DifficultyPanel.
            return new Liga98UiRect(p.X + 8, p.Y + 6, p.W - 16, 9);
        }

        public static Liga98UiRect DifficultyPrize(int w) {
            Liga98UiRect p = DifficultyPanel(w);
            return new Liga98UiRect(p.X + 8, p.Y + 19, p.W - 16, 9);
        }

        public static Liga98UiRect DifficultyNote(int w) {
            int half = Mathf.Min(260, w - 24);
            // A centred line at y 164, capped at 260 wide with 12 pixels of margin on each side.
            return new Liga98UiRect(w / 2 - half / 2, 164, half, 9);
        }

        // ------------------------------------------------------------------
        // Controls ("Key Assignments")
        public static Liga98UiRect ControlsPanel(int w) {
            int half = Mathf.Min(340, w - 16);
            // Spans y 34 to 176; key row i is at panel y + 6 + 22i, so row 5 sits at 150 and ends
            // at 162.
            return new Liga98UiRect(w / 2 - half / 2, 34, half, 142);
        }

        public static Liga98UiRect ControlsKey(int w, int i) {
            Liga98UiRect p = ControlsPanel(w);
            return new Liga98UiRect(p.X + 10, p.Y + 6 + 22 * i, 64, 12);
        }

        public static Liga98UiRect ControlsDesc(int w, int i) {
            Liga98UiRect p = ControlsPanel(w);
            // The description starts 84 pixels into the panel, 1 pixel lower than its key, and
            // ends 8 pixels before the panel's right edge.
            return new Liga98UiRect(p.X + 84, p.Y + 7 + 22 * i, p.W - 92, 12);
        }

        public static Liga98UiRect ControlsTipPanel(int w) {
            Liga98UiRect p = ControlsPanel(w);
            // Matches the controls panel horizontally but is fixed at y 180 and 40 tall, so it
            // ends at 220, above the hint bar at 224.
            return new Liga98UiRect(p.X, 180, p.W, 40);
        }

        public static Liga98UiRect ControlsTip(int w, int i) {
            Liga98UiRect b = ControlsTipPanel(w);
            // Tip i is at 185 + 11i, so tip 2 ends at 216 inside the tip panel.
            return new Liga98UiRect(b.X + 8, b.Y + 5 + 11 * i, b.W - 16, 9);
        }

        // ------------------------------------------------------------------
        // Winner card + full time
        public static int CardRows(bool fullTime) {
            // A full-time card lists 5 stat rows and a half-time card lists 3; TextRects and the
            // card's height both depend on this choice.
            return fullTime ? 5 : 3;
        }

        public static Liga98UiRect Card(int w, bool fullTime) {
            int half = Mathf.Min(280, w - 20);
            // Only the height differs between the two variants (170 for full time, 108 for half
            // time), both starting at y 22; the width is min(280, w - 20).
            return new Liga98UiRect(w / 2 - half / 2, 22, half, fullTime ? 170 : 108);
        }

        public static Liga98UiRect CardTitle(int w) {
            // Uses the half-time card, which is harmless for full time because X and W do not
            // depend on fullTime.
            Liga98UiRect c = Card(w, false);
            return new Liga98UiRect(c.X + 8, c.Y + 6, c.W - 16, 22);
        }

        public static Liga98UiRect CardScore(int w) {
            // A fixed 160-wide score box at y 58; the chips sit 8 pixels outside it on each side
            // (w / 2 - 94 to - 88, and w / 2 + 88).
            return new Liga98UiRect(w / 2 - 80, 58, 160, 22);
        }

        public static Liga98UiRect CardChip(int w, int side) {
            return new Liga98UiRect(side == 0 ? w / 2 - 94 : w / 2 + 88, 59, 6, 20);
        }

        public static Liga98UiRect CardOutcome(int w) {
            return new Liga98UiRect(w / 2 - 80, 86, 160, 12);
        }

        public static int CardRowY(bool fullTime, int row) {
            // Full time starts its rows lower (106) to leave room for the outcome line at 86.
            // Half-time row 2 lands at 112 and ends at 122 inside the 130-pixel card bottom;
            // full-time row 4 lands at 154.
            return (fullTime ? 106 : 88) + 12 * row;
        }

        public static Liga98UiRect CardStatHome(int w, bool fullTime, int row) {
            // The home value is inset 10 pixels from the card's left edge; the away value below
            // ends 10 pixels short of the card's Right, mirroring it.
            return new Liga98UiRect(Card(w, fullTime).X + 10, CardRowY(fullTime, row), 56, 10);
        }

        public static Liga98UiRect CardStatName(int w, bool fullTime, int row) {
            // TextRects skips this label for row 0, so card name entries start at row 1.
            return new Liga98UiRect(w / 2 - 60, CardRowY(fullTime, row), 120, 10);
        }

        public static Liga98UiRect CardStatAway(int w, bool fullTime, int row) {
            return new Liga98UiRect(Card(w, fullTime).Right - 66, CardRowY(fullTime, row), 56, 10);
        }

        public static Liga98UiRect CardPrize(int w) {
            // Takes X and W from the full-time card but uses a fixed y of 174, below full-time row
            // 4; with height 10 it ends at 184, inside the card bottom at 192.
            Liga98UiRect c = Card(w, true);
            return new Liga98UiRect(c.X + 12, 174, c.W - 24, 10);
        }

        // ------------------------------------------------------------------
        // Goal flash
        public static Liga98UiRect GoalPlate(int w) {
            // The plate spans y 72 to 124; the word box sits 12 pixels inside it, and the sub line
            // at 132 falls below it.
            return new Liga98UiRect(w / 2 - 82, 72, 164, 52);
        }

        public static Liga98UiRect GoalWord(int w) {
            return new Liga98UiRect(w / 2 - 70, 84, 140, 28);
        }

        public static Liga98UiRect GoalSub(int w) {
            return new Liga98UiRect(w / 2 - 60, 132, 120, 12);
        }

        // ------------------------------------------------------------------
        // Share / shareware screen
        public static Liga98UiRect ShareLogo(int w) {
            int lw, lh;
            Liga98Logo.Measure(ShareLogoCell, out lw, out lh);
            return new Liga98UiRect((w - lw) / 2, 16, lw, lh);
        }

        public static Liga98UiRect SharePanel(int w) {
            int half = Mathf.Min(300, w - 16);
            // Spans y 62 to 166; the title and lines below are inset from this panel.
            return new Liga98UiRect(w / 2 - half / 2, 62, half, 104);
        }

        public static Liga98UiRect ShareTitle(int w) {
            Liga98UiRect p = SharePanel(w);
            return new Liga98UiRect(p.X + 8, p.Y + 7, p.W - 16, 12);
        }

        public static Liga98UiRect ShareLine(int w, int i) {
            Liga98UiRect p = SharePanel(w);
            // The y comes from ShareRowY[i], so i must be 0 to 4; the first line is 10 tall and
            // the rest are 9. For example, i = 4 sits at 146 and ends at 155.
            return new Liga98UiRect(p.X + 10, ShareRowY[i], p.W - 20, i == 0 ? 10 : 9);
        }

        // ------------------------------------------------------------------
        // Pause window
        public static Liga98UiRect PausePanel(int w) {
            // Width is capped at Height (240); for w = 320 the panel is 240 wide from x 40 and
            // spans y 56 to 188.
            int half = Mathf.Min(Height, w - 16);
            return new Liga98UiRect(w / 2 - half / 2, 56, half, 132);
        }

        public static Liga98UiRect PausePanel(int w, int rows) {
            Liga98UiRect p = PausePanel(w);
            // Each row beyond PauseRows adds PauseRowPitch to the height, and PauseRows or fewer
            // leave it unchanged: rows = 5 gives 132 + 2 × 22 = 176.
            return new Liga98UiRect(p.X, p.Y, p.W, p.H + Mathf.Max(0, rows - PauseRows) * PauseRowPitch);
        }

        public static Liga98UiRect PauseNote(int w, int rows) {
            // Starts from the one-argument PauseNote and moves it down by the same extra amount
            // the panel grows by, so the note stays at the panel's foot: rows = 5 moves it from
            // 166 to 210.
            Liga98UiRect n = PauseNote(w);
            return new Liga98UiRect(n.X, n.Y + Mathf.Max(0, rows - PauseRows) * PauseRowPitch, n.W, n.H);
        }

        public static Liga98UiRect PauseHeader(int w) {
            return new Liga98UiRect(w / 2 - 72, 62, 144, 12);
        }

        public static Liga98UiRect PauseRow(int w, int i) {
            // Row i is at 86 + 22i, so the third default row sits at 130, below the header at 62.
            return new Liga98UiRect(w / 2 - 60, 86 + PauseRowPitch * i, 128, 14);
        }

        public static Liga98UiRect PauseNote(int w) {
            Liga98UiRect p = PausePanel(w);
            return new Liga98UiRect(p.X + 8, 166, p.W - 16, 9);
        }

        // ------------------------------------------------------------------
        // HUD
        public static Liga98UiRect StripBox() {
            // The strip covers x 4 to 130 and y 4 to 20; chips, score and clock are fixed
            // coordinates inside it.
            return new Liga98UiRect(StripX, StripY, 126, 16);
        }

        public static Liga98UiRect StripChip(int side) {
            // Side 0 puts its chip at x 6, and any other side at 97, bracketing the score box,
            // which runs from 13 to 95.
            int x = StripX + (side == 0 ? 2 : 93);
            return new Liga98UiRect(x, 7, 5, 11);
        }

        public static Liga98UiRect StripScore() {
            return new Liga98UiRect(13, 7, 82, 11);
        }

        public static Liga98UiRect StripClock() {
            return new Liga98UiRect(104, 7, 24, 11);
        }

        public static Liga98UiRect Sign(int w) {
            return new Liga98UiRect(w / 2 - 55, 26, 110, 12);
        }

        public static Liga98UiRect FullTimeSign(int w) {
            // Same geometry as CardScore.
            return new Liga98UiRect(w / 2 - 80, 58, 160, 22);
        }

        public static Liga98UiRect Radar(int w, float pitchLength, float pitchWidth) {
            // The height follows the pitch's width-to-length ratio; adding 0.5 before the int cast
            // rounds to nearest for positive values. A 100 by 64 pitch gives 72 × 64 / 100 =
            // 46.08, so h = 46 and the top is 234 - 46 = 188. pitchLength must be non-zero.
            int h = (int)(RadarW * pitchWidth / pitchLength + 0.5f);
            return new Liga98UiRect(w / 2 - 36, 234 - h, RadarW, h);
        }

        public static Liga98UiRect PowerBar(int w) {
            // Power sits in the bottom-left corner; stamina below mirrors it, with its bar ending
            // at w - 8 and its word at w - 9, matching power's left margins.
            return new Liga98UiRect(8, 223, 64, 9);
        }

        public static Liga98UiRect PowerWord(int w) {
            return new Liga98UiRect(9, 211, 48, 9);
        }

        public static Liga98UiRect StaminaBar(int w) {
            return new Liga98UiRect(w - RadarW, 223, 64, 9);
        }

        public static Liga98UiRect StaminaWord(int w) {
            return new Liga98UiRect(w - 57, 211, 48, 9);
        }

        public static Liga98UiRect Tag(int w) {
            // A 64-wide label centred at y 120.
            return new Liga98UiRect(w / 2 - 32, 120, 64, 9);
        }

        /// <summary>Lists the rects a screen draws its texts in, with their names; returns the count.</summary>
        public static int TextRects(int screen, int w, Liga98UiRect[] rects, string[] names) {
            // n is both the next free index and the returned count, so entries land in listing
            // order from index 0. Both arrays must be at least as long as the screen's total, and
            // the largest is FullTime with 19 entries (3 heading lines, 14 row cells, prize and
            // hint); names may be null. An index matching no case returns 0.
            int n = 0;
            switch (screen) {
                case Boot:
                    Add(rects, names, ref n, BootName(w), "boot.name");
                    Add(rects, names, ref n, BootLine(w), "boot.line");
                    Add(rects, names, ref n, BootNotice(w), "boot.notice");
                    Add(rects, names, ref n, BootCopyright(w), "boot.copyright");
                    break;
                case Title:
                    Add(rects, names, ref n, TitlePrompt(w), "title.prompt");
                    Add(rects, names, ref n, TitleNote(w), "title.note");
                    Add(rects, names, ref n, TitleHelp(w), "title.help");
                    Add(rects, names, ref n, TitleVersion(w), "title.version");
                    break;
                case MainMenu:
                    for (int i = 0; i < MenuRows; i++) Add(rects, names, ref n, MenuRow(w, i), RowName("menu.row", i));
                    Add(rects, names, ref n, MenuNote(w), "menu.note");
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case TeamSelect:
                    Add(rects, names, ref n, Header(w), "header");
                    for (int side = 0; side < 2; side++) {
                        // Per side the order is side, name, code, style and star, home before
                        // away; the preview box is not text, so it is not listed.
                        Add(rects, names, ref n, TeamSide(w, side), side == 0 ? "team.side.home" : "team.side.away");
                        Add(rects, names, ref n, TeamName(w, side), side == 0 ? "team.name.home" : "team.name.away");
                        Add(rects, names, ref n, TeamCode(w, side), side == 0 ? "team.code.home" : "team.code.away");
                        Add(rects, names, ref n, TeamStyle(w, side), side == 0 ? "team.style.home" : "team.style.away");
                        Add(rects, names, ref n, TeamStar(w, side), side == 0 ? "team.star.home" : "team.star.away");
                    }
                    Add(rects, names, ref n, TeamVs(w), "team.vs");
                    Add(rects, names, ref n, TeamNote(w), "team.note");
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case Difficulty:
                    Add(rects, names, ref n, Header(w), "header");
                    for (int i = 0; i < DifficultyRows; i++) Add(rects, names, ref n, DifficultyText(w, i), RowName("difficulty.row", i));
                    Add(rects, names, ref n, DifficultyLength(w), "difficulty.length");
                    Add(rects, names, ref n, DifficultyPrize(w), "difficulty.prize");
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case Controls:
                    Add(rects, names, ref n, Header(w), "header");
                    for (int i = 0; i < ControlsRows; i++) {
                        Add(rects, names, ref n, ControlsKey(w, i), RowName("controls.key", i));
                        Add(rects, names, ref n, ControlsDesc(w, i), RowName("controls.desc", i));
                    }
                    for (int i = 0; i < ControlsTips; i++) Add(rects, names, ref n, ControlsTip(w, i), RowName("controls.tip", i));
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case HalfTime:
                case FullTime:
                    // Half and full time share one listing; full only adds the outcome and prize
                    // and raises the row count from 3 to 5.
                    bool full = screen == FullTime;
                    Add(rects, names, ref n, CardTitle(w), "card.title");
                    Add(rects, names, ref n, CardScore(w), "card.score");
                    if (full) Add(rects, names, ref n, CardOutcome(w), "card.outcome");
                    for (int i = 0; i < CardRows(full); i++) {
                        Add(rects, names, ref n, CardStatHome(w, full, i), RowName("card.home", i));
                        if (i > 0) Add(rects, names, ref n, CardStatName(w, full, i), RowName("card.name", i));
                        Add(rects, names, ref n, CardStatAway(w, full, i), RowName("card.away", i));
                    }
                    if (full) Add(rects, names, ref n, CardPrize(w), "card.prize");
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case Goal:
                    Add(rects, names, ref n, GoalWord(w), "goal.word");
                    Add(rects, names, ref n, GoalSub(w), "goal.sub");
                    break;
                case Shareware:
                    Add(rects, names, ref n, ShareTitle(w), "share.title");
                    for (int i = 0; i < ShareLines; i++) Add(rects, names, ref n, ShareLine(w, i), RowName("share.line", i));
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case Pause:
                    Add(rects, names, ref n, PauseHeader(w), "pause.header");
                    for (int i = 0; i < PauseRows; i++) Add(rects, names, ref n, PauseRow(w, i), RowName("pause.row", i));
                    Add(rects, names, ref n, PauseNote(w), "pause.note");
                    Add(rects, names, ref n, Hint(w), "hint");
                    break;
                case Hud:
                    // The HUD lists only its two text boxes; chips, bars and the radar are drawn
                    // shapes.
                    Add(rects, names, ref n, StripScore(), "hud.score");
                    Add(rects, names, ref n, StripClock(), "hud.clock");
                    break;
            }
            return n;
        }

        private static string RowName(string prefix, int i) {
            // Appends the digit for i, so "menu.row" with i = 2 becomes "menu.row.2"; because of i
            // % 10, index 10 would repeat ".0", and names stay unique only for indices below 10.
            return prefix + "." + Digits[i % 10];
        }

        private static void Add(Liga98UiRect[] rects, string[] names, ref int n, Liga98UiRect r, string name) {
            // No bounds check is made, so an array shorter than the screen's total throws
            // IndexOutOfRangeException here.
            rects[n] = r;
            if (names != null) names[n] = name;
            n++;
        }

        /// <summary>
        /// Y positions of the share lines: 16 pixels after the first line and 18 before the last,
        /// with 12-pixel steps in between.
        /// </summary>
        private static readonly int[] ShareRowY = { 88, 104, 116, 128, 146 };
        private static readonly string[] Digits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
    }
}
