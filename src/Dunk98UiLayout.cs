/*
 * Computes the fixed pixel positions and rectangles of a 240-row raster UI from the raster width w
 * alone, storing nothing between calls. Left-anchored items use constant x values, right-anchored
 * ones subtract from w and return the edge the text ends at, and centered ones use w/2 or (w -
 * width)/2. Several results derive from others: the menu cursor from MenuRow, panel rows from
 * their panels, stat bars from stat labels, and the arrows and turntable from the car preview
 * center.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Integer rectangle given by its top-left corner X, Y and its size W, H in raster pixels.
    /// </summary>
    public struct RpmUiRect
    {
        public int X, Y, W, H;
        public RpmUiRect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
        /// <summary>
        /// Integer division rounds the center toward the origin: X=90, W=140 gives 160, and W=17
        /// gives X+8.
        /// </summary>
        public int CenterX { get { return X + W / 2; } }
        public int CenterY { get { return Y + H / 2; } }
    }

    /// <summary>
    /// Pixel constants and layout math for the 240-row raster UI screens (HUD,
    /// title, boot, menu, controls, car select, results, share card, pause).
    /// Positions are top-left-origin raster pixels; w is the raster width.
    /// </summary>
    public static class RpmUiLayout
    {
        // ---- the HUD's shared constants ----
        public const int Height = 240;
        public const int HudMargin = 8;
        public const int SmallDigitH = 7;
        public const int BigDigitH = 18;
        public const int BigDigitW = 12;
        public const int TachoRadius = 32;
        public const int SpeedoRadius = 26;

        // ---- POS/LAP/TIME/BEST/RACE blocks ----
        // Block tops: 6 (label), 16 (big digits), 44/54, 66/76, 88/98.
        public static void PosLabel(int w, out int x, out int y) { x = 8; y = 6; }
        public static void PosDigits(int w, out int x, out int y) { x = 8; y = 16; }
        /// <summary>
        /// xRight is the right edge a run must end at, so the drawer subtracts the run width; w=320
        /// gives 312, matching the 8 px left inset.
        /// </summary>
        public static void LapLabel(int w, out int xRight, out int y) { xRight = w - 8; y = 6; }
        public static void LapDigits(int w, out int xRight, out int y) { xRight = w - 8; y = 16; }
        public static void TimeLabel(int w, out int xRight, out int y) { xRight = w - 8; y = 44; }
        public static void TimeDigits(int w, out int xRight, out int y) { xRight = w - 8; y = 54; }
        public static void BestLabel(int w, out int xRight, out int y) { xRight = w - 8; y = 66; }
        public static void BestDigits(int w, out int xRight, out int y) { xRight = w - 8; y = 76; }
        public static void RaceLabel(int w, out int xRight, out int y) { xRight = w - 8; y = 88; }
        public static void RaceDigits(int w, out int xRight, out int y) { xRight = w - 8; y = 98; }

        // ---- the tachometer / gear / speedometer bank ----
        public static void TachoCenter(int w, out int x, out int y) { x = w - 40; y = 200; }
        public static void TachoLabel(int w, out int xCenter, out int y) { xCenter = w - 40; y = 234; }
        /// <summary>
        /// Sits 6 px left of the tacho center, half of BigDigitW 12, so one big digit is centered
        /// on the dial.
        /// </summary>
        public static void GearDigit(int w, out int x, out int y) { x = w - 40 - 6; y = 208; }
        /// <summary>
        /// With SpeedoRadius 26 the dial spans w-138..w-86, leaving a gap before the tacho's left
        /// edge at w-72.
        /// </summary>
        public static void SpeedoCenter(int w, out int x, out int y) { x = w - 112; y = 206; }
        public static void SpeedoLabel(int w, out int xCenter, out int y) { xCenter = w - 112; y = 234; }
        public static void SpeedDigits(int w, out int xCenter, out int y) { xCenter = w - 112; y = 215; }

        public static void CountdownCenter(int w, out int x, out int y) { x = w / 2; y = 78; }
        public static void TitlePrompt(int w, out int xCenter, out int y) { xCenter = w / 2; y = 218; }

        // ---- the shared logo: 47x14 cells ----
        public const int LogoCellsW = 47, LogoCellsH = 14;
        /// <summary>
        /// Width scales with the cell size: cell 5 gives 235 px, cell 2 gives 94.
        /// </summary>
        public static int LogoWidth(int cell) { return LogoCellsW * cell; }

        // ---- title screen ----
        public const int TitleLogoCell = 5;
        public const int TitleFreeTop = 212;
        public const int TitleFreeBottom = 236;
        /// <summary>
        /// Centered at cell 5: w=320 gives x=(320-235)/2=42; height 70 is 14 cells of 5, so it
        /// spans rows 138..208, above TitleFreeTop 212.
        /// </summary>
        public static RpmUiRect TitleLogo(int w) { int lw = LogoWidth(TitleLogoCell); return new RpmUiRect((w - lw) / 2, 138, lw, 70); }
        public static void TitleCar(int w, out int x, out int y) { x = w / 2; y = 70; }

        // ---- boot sequence: mark, name below ----
        public static void BootMark(int w, out int x, out int y) { x = w / 2; y = 96; }
        public static void BootName(int w, out int xCenter, out int y) { xCenter = w / 2; y = 140; }

        // ---- menu screen: logo header, three rows, cursor beside the selected row ----
        public static RpmUiRect MenuLogo(int w) { int lw = LogoWidth(2); return new RpmUiRect((w - lw) / 2, 24, lw, 28); }
        public const int MenuRows = 3, MenuRowW = 140, MenuRowH = 18, MenuRowGap = 6;
        /// <summary>
        /// Rows stack on a 24 px pitch (18 high plus a 6 px gap) from y=104, so row 2's top is 152;
        /// i is not clamped to MenuRows.
        /// </summary>
        public static RpmUiRect MenuRow(int w, int i) { return new RpmUiRect((w - MenuRowW) / 2, 104 + i * (MenuRowH + MenuRowGap), MenuRowW, MenuRowH); }
        /// <summary>
        /// w=320, i=1: the row's X is (320-140)/2=90 and its Y is 128, so the cursor is at x=86,
        /// y=128+18/2=137.
        /// </summary>
        public static void MenuCursor(int w, int i, out int x, out int y) { RpmUiRect rr = MenuRow(w, i); x = rr.X - 4; y = rr.CenterY; }
        public static void MenuHint(int w, out int xCenter, out int y) { xCenter = w / 2; y = 222; }

        // ---- controls page: header, bordered key panel, back button ----
        public const int ControlsRowsCount = 6;
        /// <summary>
        /// Reuses LogoCellsH (14) as the header's pixel row.
        /// </summary>
        public static void ControlsHeader(int w, out int xCenter, out int y) { xCenter = w / 2; y = LogoCellsH; }
        /// <summary>
        /// Width is capped at 300, otherwise w-20 leaves 10 px per side (w=200 gives 180 at x=10);
        /// the height 6+6*22=138 spans rows 36..174, above the back button at 186.
        /// </summary>
        public static RpmUiRect ControlsPanel(int w) { int pw = System.Math.Min(300, w - 20); return new RpmUiRect((w - pw) / 2, 36, pw, 6 + ControlsRowsCount * 22); }
        /// <summary>
        /// Rows are inset 6 px per side and 5 from the top on a 22 px pitch; row 5 ends at p.Y+133,
        /// inside the 138-high panel.
        /// </summary>
        public static RpmUiRect ControlsRow(int w, int i) { RpmUiRect p = ControlsPanel(w); return new RpmUiRect(p.X + 6, p.Y + 5 + i * 22, p.W - 2 * 6, 18); }
        public static RpmUiRect ControlsBack(int w) { return new RpmUiRect((w - 140) / 2, 186, 140, 18); }

        // ---- car select: right panel, preview turntable, stat bars, arrows ----
        public const int CarPanelW = 148, StatBarH = 7, StatBars = 3;
        public const int CarPreviewWidth = 120;
        public const float CarPreviewDistance = 15f, CarPreviewPitch = 13f, CarPreviewFov = 30f;
        /// <summary>
        /// Right-aligned on HudMargin: w=320 gives X=164, ending at 312.
        /// </summary>
        public static RpmUiRect CarPanel(int w) { return new RpmUiRect(w - HudMargin - CarPanelW, 30, CarPanelW, 150); }
        /// <summary>
        /// x is the midpoint of the area left of the panel: w=320 gives (320-8-148)/2=82.
        /// </summary>
        public static void CarPreviewCenter(int w, out int x, out int y) { x = (w - HudMargin - CarPanelW) / 2; y = 116; }
        public static void Turntable(int w, out int cx, out int cy, out int rx, out int ry)
        {
            // The turntable ellipse sits 16 px below the preview center, with radii 66 by 15.
            CarPreviewCenter(w, out cx, out int c); cy = c + 16; rx = 66; ry = 15;
        }
        public static void CarHeader(int w, out int xCenter, out int y) { xCenter = w / 2; y = 10; }
        public static RpmUiRect CarNameLine(int w) { RpmUiRect p = CarPanel(w); return new RpmUiRect(p.X + 6, p.Y + 6, p.W - 2 * 6, 16); }
        public static RpmUiRect CarMakerLine(int w) { RpmUiRect p = CarPanel(w); return new RpmUiRect(p.X + 6, p.Y + 24, p.W - 2 * 6, 12); }
        /// <summary>
        /// Stat rows use a 30 px pitch from p.Y+46; the third label's bar ends at
        /// p.Y+46+60+13+7=p.Y+126, inside the 150-high panel.
        /// </summary>
        public static RpmUiRect StatLabel(int w, int i) { RpmUiRect p = CarPanel(w); return new RpmUiRect(p.X + 6, p.Y + 46 + i * 30, p.W - 2 * 6, 11); }
        public static RpmUiRect StatBar(int w, int i) { RpmUiRect r = StatLabel(w, i); return new RpmUiRect(r.X, r.Y + 13, r.W, StatBarH); }
        public static void CarArrows(int w, out int leftX, out int rightX, out int y)
        {
            CarPreviewCenter(w, out int cx, out int cy2);
            // Arrows sit 80 px either side of the preview center, clamped to x>=4 and to 6 px left
            // of the panel: w=320 gives cx=82, left 2 clamped to 4, right min(162, 158)=158.
            leftX = System.Math.Max(4, cx - 80);
            rightX = System.Math.Min(cx + 80, w - HudMargin - CarPanelW - 6);
            y = cy2 + 16;
        }
        public static void CarHint(int w, out int xCenter, out int y) { xCenter = w / 2; y = 222; }

        // ---- results screen: ledger panel, prize line below it ----
        public const int ResultRows = 4;
        /// <summary>
        /// The panel spans rows 34..152 and holds four 22 px rows; the prize line starts 8 px below
        /// it at 160.
        /// </summary>
        public static RpmUiRect ResultsPanel(int w) { int pw = System.Math.Min(300, w - 20); return new RpmUiRect((w - pw) / 2, 34, pw, 118); }
        public static RpmUiRect ResultsRow(int w, int i) { RpmUiRect p = ResultsPanel(w); return new RpmUiRect(p.X + 6, p.Y + 5 + i * 22, p.W - 2 * 6, 18); }
        public static RpmUiRect ResultsPrize(int w) { RpmUiRect p = ResultsPanel(w); return new RpmUiRect(p.X, p.Y + p.H + 8, p.W, 18); }
        public static void ResultsHeader(int w, out int xCenter, out int y) { xCenter = w / 2; y = LogoCellsH; }
        public static void ResultsHint(int w, out int xCenter, out int y) { xCenter = w / 2; y = 222; }

        // ---- share card ----
        public const int ShareLines = 5;
        /// <summary>
        /// The logo spans rows 14..42, clear of the share panel starting at 54, whose five lines
        /// end at p.Y+111 of 118.
        /// </summary>
        public static RpmUiRect ShareLogo(int w) { int lw = LogoWidth(2); return new RpmUiRect((w - lw) / 2, LogoCellsH, lw, 28); }
        public static RpmUiRect SharePanel(int w) { int pw = System.Math.Min(300, w - 20); return new RpmUiRect((w - pw) / 2, 54, pw, 118); }
        public static RpmUiRect ShareLine(int w, int i) { RpmUiRect p = SharePanel(w); return new RpmUiRect(p.X + 6, p.Y + 5 + i * 22, p.W - 2 * 6, 18); }
        public static void ShareHint(int w, out int xCenter, out int y) { xCenter = w / 2; y = 222; }

        // ---- pause menu: header, rows on the menu grid, panel around them ----
        public const int PauseRows = 2;
        public static void PauseHeader(int w, out int xCenter, out int y) { xCenter = w / 2; y = 82; }
        /// <summary>
        /// Same formula as MenuRow, so pause rows line up with menu rows.
        /// </summary>
        public static RpmUiRect PauseRow(int w, int i) { return new RpmUiRect((w - MenuRowW) / 2, 104 + i * (MenuRowH + MenuRowGap), MenuRowW, MenuRowH); }
        /// <summary>
        /// Widens row 0 by 16 px per side and spans rows 74..162, holding the header at 82 and both
        /// rows, which end at 146.
        /// </summary>
        public static RpmUiRect PausePanel(int w) { RpmUiRect rr = PauseRow(w, 0); return new RpmUiRect(rr.X - 16, 74, rr.W + 32, 88); }
    }
}
