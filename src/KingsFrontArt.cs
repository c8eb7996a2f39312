/*
 * Paints the game's front-end screens as palette indices into a KingsBlitter pixel buffer: the
 * boot mark, the title cover, a painted castle-and-knight scene, the main, pause, controls and
 * cheats menus, the settings screen with its map preview, and the result sheet. Screens with a
 * fixed background render it once into a scratch KingsBlitter, keep a cloned byte array in a
 * static field, and block-copy it into the caller's buffer before drawing the parts that depend on
 * selection. Those caches are dropped whenever KingsBlitter.Width changes. Pause, cheats and
 * controls-panel drawing paint over whatever the buffer already holds. Colours come from slot
 * helpers that offset into fixed palette ramps, except on the title cover, whose art colours are
 * remapped into slots from 16 upward and shown through TitlePalette. Grain and dither come from a
 * position hash and a 4x4 threshold matrix, so repeated draws give identical pixels.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// KINGS title and front-end design. Purely presentational: it draws the
    /// title cover, the logo plate, the menu and settings panels, the result
    /// ribbon and the side map preview, all as palette indices.
    ///
    /// It owns no game state; callers ask it to paint a named part of the
    /// screen.
    /// </summary>
    public static class KingsFrontArt
    {
        /// <summary>True pixel height of the title cover.</summary>
        const int H = 480;

        public const int Frame = 6;
        public const int LogoPlateX = 22;
        public const int LogoPlateY = 20;
        public const int StripH = 22;
        public const int PromptY = 412;
        /// <summary>
        /// The prompt plaque shares the title column's x and width, so it lines up under the
        /// subtitle plaque.
        /// </summary>
        public const int PromptW = TitleColumnW;
        /// <summary>
        /// 28 px tall: the 22 px strip height plus 6.
        /// </summary>
        public const int PromptH = StripH + 6;
        public const int CopyrightY = 450;
        public const int CopyrightH = StripH + 2;
        /// <summary>
        /// Each licence-art pixel becomes a 7x7 block on the title cover.
        /// </summary>
        public const int TitleArtScale = 7;
        public const int TitleArtY = 10;
        public const int TitleColumnW = 240;
        public const int TitleGap = 24;
        public const int TitleSubtitleY = 36;
        public const int TitleEditionY = 62;
        public const int MenuPanelY = 196;
        public const int MenuPanelW = 248;
        public const int MenuPanelH = 148;

        /// <summary>
        /// Rows start 20 px below the panel top and step 40 px, so three 30 px rows end at 216 + 80
        /// + 30 = 326, inside the panel's bottom at 344.
        /// </summary>
        public const int MenuRowY = 216;
        /// <summary>
        /// Rows are 20 px narrower than the panel on each side.
        /// </summary>
        public const int MenuRowW = MenuPanelW - 40;
        public const int MenuRowH = 30;
        public const int MenuRowStep = 40;

        // ---- Controls page ----------------------------------------------------

        public const int ControlsPanelY = 52;
        /// <summary>
        /// The controls panel, its rule and the BACK row are drawn here; the text line positions
        /// are exposed for the caller.
        /// </summary>
        public const int ControlsPanelW = 528;
        public const int ControlsPanelH = 344;
        public const int ControlsBackY = 412;
        public const int ControlsBackW = 128;
        public const int ControlsBackH = 28;
        /// <summary>
        /// Text lines on the controls page start at the panel top and step 22 px.
        /// </summary>
        public const int ControlsLineY = 52;
        public const int ControlsLineStep = 22;

        // ---- Pause menu --------------------------------------------------------

        public const int PausePanelY = 128;
        /// <summary>
        /// With three rows the rows span 172 to 272, inside the 216 px panel that ends at 344;
        /// DrawPauseMenu makes the panel taller for more rows.
        /// </summary>
        public const int PausePanelW = 240;
        public const int PausePanelH = 216;
        /// <summary>
        /// First pause row sits 44 px under the panel top, just below the rule drawn at +42.
        /// </summary>
        public const int PauseRowY = 172;
        public const int PauseRowW = 200;
        public const int PauseRowH = 28;
        public const int PauseRowStep = 36;

        // ---- Result ribbon + finished panel ------------------------------------

        public const int RibbonY = 16;
        /// <summary>
        /// Ribbon band height; the tails hang 16 px lower and use the same height.
        /// </summary>
        public const int RibbonH = 52;
        /// <summary>
        /// Half width of the ribbon's middle band; DrawSky also reuses this value as its first band
        /// edge at y 150.
        /// </summary>
        public const int RibbonHalfW = 150;

        public const int ResultSheetY = 92;
        public const int ResultSheetW = 580;
        public const int ResultSheetH = 304;
        public const int ResultHeaderY = 104;
        /// <summary>
        /// Seven stat rows 30 px apart from y 140: the last runs from 318 to 344, before the winner
        /// rule drawn at ResultWinnerY - 8 = 352.
        /// </summary>
        public const int ResultStatY = 140;
        public const int ResultStatStep = 30;
        /// <summary>
        /// Only even rows (0, 2, 4, 6) get a shaded stripe in DrawResult, giving four stripes.
        /// </summary>
        public const int ResultStatRows = 7;
        public const int ResultStatH = 26;
        public const int ResultWinnerY = 360;
        public const int ResultColumnW = 76;
        public const int ResultPrizeY = 404;
        public const int ContinueY = 432;
        public const int ContinueW = 128;
        public const int ContinueH = 28;

        // ---- Settings screen -------------------------------------------------

        public const int SetupPanelY = 44;
        public const int SetupPanelW = 600;
        public const int SetupPanelH = 376;
        /// <summary>
        /// All settings offsets are relative to SetupPanelY, so moving the panel moves the title,
        /// rule, rows, note, preview and legend together.
        /// </summary>
        public const int SetupTitleY = SetupPanelY + 10;
        public const int SetupRuleY = SetupPanelY + 44;
        public const int SetupMapLineY = SetupPanelY + 60;
        public const int SetupVersusY = SetupPanelY + 88;
        /// <summary>
        /// Row 0 top is 184; SetupRowTop adds the gap for later rows.
        /// </summary>
        public const int SetupRowY = SetupPanelY + 140;
        public const int SetupRowW = 340;
        public const int SetupRowH = 28;
        public const int SetupRowStep = 40;
        public const int SetupNoteY = SetupPanelY + 340;
        public const int PreviewY = SetupPanelY + 60;
        /// <summary>
        /// 192 px square: 48 cells at 4 px each.
        /// </summary>
        public const int PreviewSize = 48 * 4;
        public const int LegendY = SetupPanelY + 264;
        public const int LegendStep = 24;

        /// <summary>
        /// Row indices passed as DrawSetup's selected value; SetupRowCount bounds its row loop.
        /// </summary>
        public const int SetupRowDifficulty = 0;
        public const int SetupRowStart = 1;
        public const int SetupRowBack = 2;
        public const int SetupRowCount = 3;

        /// <summary>Extra space between the difficulty row and the rows below it.</summary>
        public const int SetupGap = 84;
        public const int SetupDifficultyNoteH = 34;

        /// <summary>Result kinds KingsGame switches between.</summary>
        public const int ResultVictory = 0;
        /// <summary>
        /// DrawRibbon tests only ResultDefeat and ResultVictory; any other kind gets the stone
        /// ramp.
        /// </summary>
        public const int ResultDefeat = 1;
        public const int ResultDraw = 2;

        /// <summary>
        /// Palette index 1: outlines and dark borders; several raw FillRect calls with 1 paint the
        /// same colour. Index 0 is what Outline treats as an empty layer cell.
        /// </summary>
        const byte Ink = 1;
        /// <summary>
        /// Cached full-screen backgrounds, each built on first use at the current width and copied
        /// into the target on every draw.
        /// </summary>
        static byte[] sceneBackdrop;
        static byte[] titleBackdrop;
        static byte[] menuBackdrop;
        static byte[] plainBackdrop;
        static byte[] bootBackdrop;
        /// <summary>
        /// Width the caches were built at; starts at 0, so the first check just records the width.
        /// </summary>
        static int backdropWidth;

        /// <summary>
        /// Cover colours 2 and up are placed from palette slot 16 onward, at most 48 of them (slots
        /// 16 to 63).
        /// </summary>
        const int TitleCoverBase = 16;
        const int TitleCoverSlots = 48;
        /// <summary>
        /// Lazily built and then reused: art colour index to title palette slot, and the palette
        /// that holds those colours.
        /// </summary>
        static byte[] titleRemap;
        static Color32[] titlePalette;

        /// <summary>Row index of BACK on the cheats page.</summary>
        public const int CheatsBackRow = 3;

        /// <summary>
        /// Backdrop stride and width follow KingsBlitter.Width; H stays fixed at 480.
        /// </summary>
        static int W => KingsBlitter.Width;
        /// <summary>
        /// Screen centre column; most panels and rows are centred by subtracting half their width
        /// from it.
        /// </summary>
        static int Mid => KingsBlitter.Width / 2;

        /// <summary>Logo plate width: the letter grid plus padding.</summary>
        public static int LogoPlateW => LogoCols * LogoUnit + 2 * LogoPad;
        /// <summary>Logo plate height: the letter grid plus padding.</summary>
        public static int LogoPlateH => LogoRows * LogoUnit + 2 * LogoPad;

        /// <summary>
        /// 20 + 99 + 4 = 123: four pixels below the logo plate.
        /// </summary>
        public static int SubtitleY => LogoPlateY + LogoPlateH + 4;
        /// <summary>
        /// 123 + 22 + 4 = 149, under the subtitle plaque.
        /// </summary>
        public static int EditionY => SubtitleY + StripH + 4;

        public static int PromptX => TitleColumnX;

        /// <summary>
        /// Scaled art width: the art's pixel width times 7.
        /// </summary>
        public static int TitleArtW => LicenceCover_Kings.Art.ArtWidth * TitleArtScale;
        /// <summary>
        /// Centres the art, the gap and the plaque column as one group; with W 640 and scaled art
        /// 280 wide, (640 - 280 - 24 - 240) / 2 = 48.
        /// </summary>
        public static int TitleArtX => (W - TitleArtW - TitleGap - TitleColumnW) / 2;
        /// <summary>
        /// Plaques start 24 px to the right of the art.
        /// </summary>
        public static int TitleColumnX => TitleArtX + TitleArtW + TitleGap;

        /// <summary>
        /// PauldronX is 124, half of MenuPanelW (248), so this centres the menu panel.
        /// </summary>
        public static int MenuPanelX => Mid - PauldronX;
        public static int MenuRowX => Mid - MenuRowW / 2;
        public static int ControlsPanelX => Mid - ControlsPanelW / 2;
        public static int ControlsBackX => Mid - ControlsBackW / 2;
        public static int PausePanelX => Mid - PausePanelW / 2;
        public static int PauseRowX => Mid - PauseRowW / 2;
        public static int ResultSheetX => Mid - ResultSheetW / 2;
        /// <summary>
        /// Two value columns right of centre, 84 px apart, for the player's and opponent's result
        /// stats.
        /// </summary>
        public static int ResultYouX => Mid + 112;
        public static int ResultOpponentX => Mid + 196;
        public static int ContinueX => Mid - ContinueW / 2;
        public static int SetupPanelX => Mid - SetupPanelW / 2;
        /// <summary>
        /// Same as SetupPanelX + 16, so rows sit 16 px inside the panel's left edge.
        /// </summary>
        public static int SetupRowX => Mid - SetupPanelW / 2 + 16;
        /// <summary>
        /// The preview square starts 86 px right of centre and runs to Mid + 278, inside the
        /// panel's right edge at Mid + 300.
        /// </summary>
        public static int PreviewX => Mid + 86;

        /// <summary>Top y of a setup row; rows from START on sit below the gap.</summary>
        public static int SetupRowTop(int row) => SetupRowY + row * SetupRowStep + (row >= SetupRowStart ? SetupGap : 0);

        // ---- Palette slots ------------------------------------------------------
        static byte Night(int s) => (byte)(Ink + s);
        /// <summary>
        /// Each ramp helper adds a shade offset to the ramp's first index, for example Stone(12) =
        /// 28, Snow(9) = 73 and Ice(15) = 127; Night(s) starts at Ink, so Night(Ink) is index 2.
        /// </summary>
        static byte Stone(int s) => (byte)(16 + s);
        static byte Timber(int s) => (byte)(48 + s);
        static byte Snow(int s) => (byte)(64 + s);
        static byte Ice(int s) => (byte)(112 + s);
        static byte Blue(int s) => (byte)(128 + s);
        static byte Red(int s) => (byte)(136 + s);
        static byte Parch(int s) => (byte)(232 + s);
        static byte LogoRed(int s) => (byte)(240 + s);

        /// <summary>Ordered-dither threshold from a 4x4 Bayer matrix.</summary>
        static int Threshold(int x, int y) => Bayer[((y & 3) << 2) | (x & 3)];

        /// <summary>Deterministic per-pixel hash, for grain that must not
        /// depend on Random.</summary>
        static uint Hash(int x, int y, int seed)
        {
            // Coordinates and seed are scaled by odd factors and xored, then shift-xor and
            // multiply steps spread the bits so neighbouring pixels get unrelated values; callers
            // reduce it modulo a small count, such as % 41 == 0 for about one parchment pixel in
            // 41.
            int h = x * 73856093 ^ y * 19349663 ^ seed * 83492791;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (uint)(h ^ (int)((uint)h >> 15));
        }

        /// <summary>Drop the cached scene frames when the window width changes.</summary>
        static void CheckBackdropWidth()
        {
            // Cached frames store rows with the old width as their stride, so every one must be
            // rebuilt after a width change; each backdrop getter calls this before reading its
            // cache.
            if (backdropWidth != W)
            {
                bootBackdrop = null;
                plainBackdrop = null;
                menuBackdrop = null;
                titleBackdrop = null;
                sceneBackdrop = null;
                backdropWidth = W;
            }
        }

        /// <summary>The boot screen: the shield mark on a dark field.</summary>
        public static void DrawBoot(KingsBlitter b)
        {
            // Built once per width: dark field (Ink + 1) with the shield mark centred, its top at
            // y 158.
            CheckBackdropWidth();
            if (bootBackdrop == null)
            {
                var packet = new KingsBlitter();
                packet.Clear((byte)(Ink + 1));
                DrawShieldMark(packet, Mid, 158);
                // Clone keeps the cache apart from the scratch blitter's buffer.
                bootBackdrop = (byte[])packet.Pixels.Clone();
            }
            // Copies the whole cached buffer into the target, which must hold at least as many
            // bytes.
            System.Buffer.BlockCopy(bootBackdrop, 0, b.Pixels, 0, bootBackdrop.Length);
        }

        /// <summary>The title cover: the licence art scaled up beside a column of
        /// plaques, with an optional edition strip.</summary>
        public static void DrawTitle(KingsBlitter b, bool editionStrip = false)
        {
            CheckBackdropWidth();
            if (titleBackdrop == null)
            {
                var art = LicenceCover_Kings.Art;
                var remap = TitleRemap();
                var packet = new KingsBlitter();
                // Clears to the remapped border colour so the field around the art matches the
                // art's own border.
                packet.Clear(remap[art.BorderIndex]);
                // Draws the licence art scaled by 7 through the remap table, so its colours land
                // in the title slots that TitlePalette fills.
                art.Blit(packet.Pixels, W, H, TitleArtX, TitleArtY, TitleArtScale, false, remap);
                DrawPlaque(packet, TitleColumnX, TitleSubtitleY, TitleColumnW, 22, LogoRed(1), LogoRed(3), LogoRed(0));
                DrawPlaque(packet, PromptX, PromptY, TitleColumnW, PromptH, (byte)(Ink + 3), (byte)(Ink + 11), Ink);
                DrawCopyrightStrip(packet);
                titleBackdrop = (byte[])packet.Pixels.Clone();
            }
            // Copies exactly W * H bytes.
            System.Buffer.BlockCopy(titleBackdrop, 0, b.Pixels, 0, W * H);
            // The edition strip is drawn after the copy, so it is never part of the cached frame.
            if (editionStrip)
                DrawPlaque(b, TitleColumnX, TitleEditionY, TitleColumnW, 22, (byte)(Ink + 3), (byte)(Ink + 11), Ink);
        }

        static byte[] TitleRemap()
        {
            // Art indices 0 and 1 are left at 0 in the table; indices 2 and up map in order to 16,
            // 17, and so on.
            if (titleRemap == null)
            {
                var art = LicenceCover_Kings.Art;
                // Two reserved indices plus 48 slots: an art palette of 50 colours fits exactly,
                // 51 throws.
                if (art.PaletteCount - 2 > TitleCoverSlots)
                    throw new System.InvalidOperationException("KINGS cover has more colours than the title palette slots.");
                var remap = new byte[art.PaletteCount];
                for (int source = 2; source < art.PaletteCount; source++)
                    remap[source] = (byte)(TitleCoverBase + source - 2);
                titleRemap = remap;
            }
            return titleRemap;
        }

        public static Color32[] TitlePalette()
        {
            if (titlePalette == null)
            {
                var art = LicenceCover_Kings.Art;
                // Clones the regular palette so only the returned copy gets cover colours in slots
                // 16 and up.
                var colors = (Color32[])KingsPalette.Colors.Clone();
                var remap = TitleRemap();
                for (int source = 2; source < art.PaletteCount; source++)
                    colors[remap[source]] = art.PaletteColor(source);
                titlePalette = colors;
            }
            return titlePalette;
        }

        /// <summary>Fill a whole backdrop with the cover's border colour.</summary>
        static void FillCoverField(KingsBlitter b)
        {
            // Converts the cover's border colour into the nearest matching index of the regular
            // palette, passing Ink and 256 as the search bounds.
            var c = LicenceCover_Kings.Art.BorderColor;
            b.Clear(KingsPalette.NearestExact(c.r, c.g, c.b, Ink, 256));
        }

        /// <summary>The painted cover scene with the logo plate, prompt plaque and
        /// copyright strip over it.</summary>
        public static void DrawTitleRestaged(KingsBlitter b, bool editionStrip = false)
        {
            // The scene backdrop is rebuilt when the width changes, via SceneBackdrop; the logo
            // plate, prompt and strips are painted over it each call.
            System.Buffer.BlockCopy(SceneBackdrop(), 0, b.Pixels, 0, W * H);
            DrawLogoPlate(b);
            // Same place and size as the title prompt: 240 wide, centred, at y 412, 28 tall.
            DrawPlaque(b, Mid - 120, 412, 240, 28, (byte)(Ink + 3), (byte)(Ink + 11), Ink);
            DrawCopyrightStrip(b);
            if (editionStrip)
                DrawPlaque(b, LogoPlateX, EditionY, LogoPlateW, 22, (byte)(Ink + 3), (byte)(Ink + 11), Ink);
        }

        public static void DrawMainMenu(KingsBlitter b, int rows, int selected)
        {
            CheckBackdropWidth();
            if (menuBackdrop == null)
            {
                var packet = new KingsBlitter();
                FillCoverField(packet);
                DrawLogoPlate(packet);
                DrawCopyrightStrip(packet);
                menuBackdrop = (byte[])packet.Pixels.Clone();
            }
            System.Buffer.BlockCopy(menuBackdrop, 0, b.Pixels, 0, W * H);
            DrawPanel(b, MenuPanelX, MenuPanelY, MenuPanelW, MenuPanelH);
            // A selected index outside 0..rows-1 highlights no row; every row is drawn enabled.
            for (int i = 0; i < rows; i++)
                DrawRow(b, MenuRowX, MenuRowY + i * MenuRowStep, MenuRowW, MenuRowH, i == selected, true);
        }

        public static void DrawControls(KingsBlitter b)
        {
            // Full-screen version: plain backdrop first, then the panel.
            System.Buffer.BlockCopy(PlainBackdrop(), 0, b.Pixels, 0, W * H);
            DrawControlsPanel(b);
        }
        public static void DrawControlsPanel(KingsBlitter b)
        {
            DrawPanel(b, ControlsPanelX, ControlsPanelY, ControlsPanelW, ControlsPanelH);
            DrawRule(b, ControlsPanelX + 20, ControlsPanelY + 42, ControlsPanelW - 40);
            DrawRow(b, ControlsBackX, ControlsBackY, ControlsBackW, ControlsBackH, true, true);
        }

        public static void DrawPauseMenu(KingsBlitter b, int rows, int selected)
        {
            // The panel grows by one row step for every row beyond three.
            DrawPanel(b, PausePanelX, PausePanelY, PausePanelW, PausePanelH + Math.Max(0, rows - 3) * PauseRowStep);
            // Rule 42 px under the panel top, 16 px in from each side.
            DrawRule(b, PausePanelX + 16, PausePanelY + 42, PausePanelW - 32);
            for (int i = 0; i < rows; i++)
                DrawRow(b, PauseRowX, PauseRowY + i * PauseRowStep, PauseRowW, PauseRowH, i == selected, true);
        }

        /// <summary>CHEATS page: the pause layout with only the BACK row.</summary>
        public static void DrawCheatsPage(KingsBlitter b, bool backSelected)
        {
            // One row step taller than the three-row pause panel, so the BACK row at index 3 fits.
            DrawPanel(b, PausePanelX, PausePanelY, PausePanelW, PausePanelH + PauseRowStep);
            DrawRule(b, PausePanelX + 16, PausePanelY + 42, PausePanelW - 32);
            // BACK is always drawn enabled; backSelected only switches between raised and sunk.
            DrawRow(b, PauseRowX, PauseRowY + PauseRowStep * CheatsBackRow, PauseRowW, PauseRowH, backSelected, true);
        }

        /// <summary>Result ribbon over the result sheet. kind: 0 victory,
        /// 1 defeat, 2 draw.</summary>
        public static void DrawResult(KingsBlitter b, int kind, bool continueSelected)
        {
            System.Buffer.BlockCopy(PlainBackdrop(), 0, b.Pixels, 0, W * H);
            // The ribbon goes first and the sheet second; the sheet starts at y 92, below the
            // ribbon and its tails.
            DrawRibbon(b, kind);
            DrawPanel(b, ResultSheetX, ResultSheetY, ResultSheetW, ResultSheetH);
            // Stripes and rules are inset by LogoPad (12) on each side, so span is 580 - 24 = 556.
            int inset = ResultSheetX + LogoPad;
            int span = ResultSheetW - 2 * LogoPad;
            DrawRule(b, inset, ResultSheetY + 40, span);
            // Stripes sit 2 px above each even stat row: y 138, 198, 258 and 318, each 26 tall.
            for (int i = 0; i < ResultStatRows; i += 2)
                b.FillRect(inset, ResultStatY + i * ResultStatStep - 2, span, ResultStatH, Parch(5));
            DrawRule(b, inset, ResultWinnerY - 8, span);
            // CONTINUE is centred at y 432.
            DrawRow(b, ContinueX, ContinueY, ContinueW, ContinueH, continueSelected, true);
        }

        /// <summary>Settings panel with its rows, a padlock on the locked
        /// difficulty row, and the map preview with its two-colour legend.</summary>
        public static void DrawSetup(KingsBlitter b, int selected, int mapIndex, bool difficultyLocked, bool startEnabled)
        {
            System.Buffer.BlockCopy(PlainBackdrop(), 0, b.Pixels, 0, W * H);
            DrawPanel(b, SetupPanelX, SetupPanelY, SetupPanelW, SetupPanelH);
            DrawRule(b, SetupPanelX + 16, SetupRuleY, SetupPanelW - 32);
            for (int i = 0; i < SetupRowCount; i++)
            {
                // Only the START row can be disabled; difficulty and BACK are always enabled.
                bool enabled = i != SetupRowStart || startEnabled;
                int y = SetupRowTop(i);
                DrawRow(b, SetupRowX, y, SetupRowW, SetupRowH, i == selected, enabled);
                // The padlock sits 16 px in from the row's right end and 9 px down; it is 8 px
                // wide and 9 px tall.
                if (i == SetupRowDifficulty && difficultyLocked)
                    DrawPadlock(b, SetupRowX + SetupRowW - 16, y + 9);
            }

            // 202 = 192 + 2 * 5: the frame surrounds the preview with 5 px on each side.
            DrawTimberFrame(b, PreviewX - 5, PreviewY - 5, 202, 202);
            // An index with no preview returns null and leaves the framed area unpainted.
            var map = MapPreview(mapIndex);
            if (map != null)
                b.Blit(map, PreviewSize, PreviewSize, PreviewX, PreviewY, false);
            // Two legend swatches 24 px apart, blue then red, matching the side colours MapPreview
            // uses to outline start positions 0 and 1.
            for (int i = 0; i < 2; i++)
            {
                int y = LegendY + i * LegendStep + 4;
                // A 12x12 block in index 1, then a 10x10 fill 1 px in, with a lighter top line
                // (TitleArtY is used here as the value 10).
                b.FillRect(PreviewX, y, Frame * 2, Frame * 2, 1);
                b.FillRect(PreviewX + 1, y + 1, TitleArtY, TitleArtY, i == 0 ? Blue(5) : Red(4));
                b.HLine(PreviewX + 1, y + 1, TitleArtY, i == 0 ? Blue(7) : Red(6));
            }
        }

        /// <summary>
        /// Built once per width: the full painted scene, which takes several per-pixel passes.
        /// </summary>
        static byte[] SceneBackdrop()
        {
            CheckBackdropWidth();
            if (sceneBackdrop == null)
            {
                var packet = new KingsBlitter();
                DrawCoverScene(packet);
                sceneBackdrop = (byte[])packet.Pixels.Clone();
            }
            return sceneBackdrop;
        }

        /// <summary>Plain cover-coloured frame for the settings and result screens.</summary>
        static byte[] PlainBackdrop()
        {
            CheckBackdropWidth();
            if (plainBackdrop == null)
            {
                var packet = new KingsBlitter();
                FillCoverField(packet);
                plainBackdrop = (byte[])packet.Pixels.Clone();
            }
            return plainBackdrop;
        }


        /// <summary>
        /// Full width between the frame insets: a dark top line, a lighter line under it, then the
        /// strip body.
        /// </summary>
        static void DrawCopyrightStrip(KingsBlitter b)
        {
            b.FillRect(Frame, CopyrightY, W - 2 * Frame, CopyrightH, (byte)(Ink + 2));
            b.HLine(Frame, CopyrightY, W - 2 * Frame, Ink);
            b.HLine(Frame, CopyrightY + 1, W - 2 * Frame, (byte)(Ink + 10));
        }

        /// <summary>The cover scene: sky, mountains, the castle and the knight
        /// as outlined layers, then the ground and the frame.</summary>
        public static void DrawCoverScene(KingsBlitter b)
        {
            // Sky and mountains paint the back directly; the castle and knight each go to a
            // cleared layer first, so each gets its own outline before being merged.
            DrawSky(b);
            DrawMountains(b);
            var layer = new KingsBlitter();
            DrawCastle(layer);
            // Outlines only the painted castle cells, then merges the layer into the scene.
            Outline(layer, (byte)(Ink + 0));
            b.Blit(layer.Pixels, W, H, 0, 0, true);
            // The same layer is reused for the knight, so it must be cleared to 0 or the castle
            // would be outlined a second time.
            layer.Clear(0);
            // The knight is centred 176 px left of the right edge.
            DrawKnight(layer, W - 176);
            Outline(layer, (byte)(Ink + 0));
            b.Blit(layer.Pixels, W, H, 0, 0, true);
            // Ground is drawn after both layers, so it covers everything from the rim line down,
            // including the lower knight and the castle base.
            DrawGround(b);
            // The frame goes last so nothing overdraws the border rings.
            DrawFrame(b);
        }

        /// <summary>Three sky bands, their seams softened with ordered dither.</summary>
        static void DrawSky(KingsBlitter b)
        {
            var band = new[] { Snow(8), Snow(9), Snow(10) };
            // Band edges at y 150 and 262; each is softened over 8 rows starting 4 rows above it.
            int[] edge = { RibbonHalfW, 262 };
            for (int y = 0; y < H; y++)
            {
                // Default band from position alone; inside a blend zone it is replaced below.
                int level = y < edge[0] ? 0 : (y < edge[1] ? 1 : 2);
                for (int x = 0; x < W; x++)
                {
                    int paint = level;
                    for (int into = 0; into < 2; into++)
                    {
                        // d counts rows into a zone: at d = 0 only pixels with threshold below 2
                        // (2 of 16) take the lower band; at d = 7 every pixel does, so the seam
                        // fades in over 8 rows.
                        int d = y - (edge[into] - 4);
                        if (d >= 0 && d < 8)
                            paint = Threshold(x, y) < (d + 1) * 2 ? (into + 1) : into;
                    }
                    b.Pixels[y * W + x] = band[paint];
                }
            }
        }

        /// <summary>Jagged mountain line: snow caps on the sunward (left) flanks,
        /// darker tones on the far flanks.</summary>
        static void DrawMountains(KingsBlitter b)
        {
            // Six peak columns given as percentages of W, so the range stretches with the window.
            int[] peaks = { W * 2 / 100, W * 20 / 100, W * 40 / 100, W * 56 / 100, W * 74 / 100, W * 94 / 100 };
            int[] tops = { 262, 288, 252, 280, 244, 270 };
            for (int x = 0; x < W; x++)
            {
                // Mountains never reach below y 372; a column whose computed top is at or below
                // 372 gets no rock.
                int top = 372; int right = 0;
                for (int i = 0; i < peaks.Length; i++)
                {
                    // Each peak makes a V with slope 5/8: 8 px sideways from a peak at top 262
                    // gives 267; the lowest top wins, and right records which peak gave it.
                    int t = tops[i] + Math.Abs(x - peaks[i]) * 5 / 8;
                    if (t < top)
                    {
                        top = t;
                        right = i;
                    }
                }
                // Left of the winning peak is the sunlit flank.
                bool sun = x <= peaks[right];
                // Snow cap depth 10 to 18 rows, shared by each group of 4 columns (x >> 2) on the
                // same peak so the cap edge steps.
                int snowRows = 10 + (int)(Hash(x >> 2, right, 7) % 9u);
                for (int y = top; y < 372; y++)
                {
                    byte c;
                    if (y - top < snowRows)
                    {
                        c = sun ? Snow(12) : Snow(9);
                    }
                    else
                    {
                        c = sun ? Snow(5) : Snow(3);
                    }
                    // The top pixel of each column gets a brighter rim tone.
                    if (y == top)
                        c = sun ? Snow(14) : Snow(10);
                    b.Pixels[y * W + x] = c;
                }
            }
        }

        /// <summary>Rolling ground with a rim and a stepped middle ring, then
        /// short ice filaments scattered over it.</summary>
        static void DrawGround(KingsBlitter b)
        {
            for (int x = 0; x < W; x++)
            {
                // The rim wobbles by two triangle waves: ±8 over 140 px and ±3 over 52 px, so it
                // lies between y 351 and 373.
                int rimTop = 362 + Tri(x + 40, 140, 8) + Tri(x, 52, 3);
                // Middle ring top between 398 and 418.
                int midTop = 408 + Tri(x + 90, 170, 10);
                for (int y = rimTop; y < H; y++)
                {
                    byte c = Snow(12);
                    // Order matters: a 2 px lit rim, a 3 px dark seam above the middle ring, its 2
                    // px lit edge, then the lower tone.
                    if (y < rimTop + 2)
                        c = Snow(14);
                    else if (y >= midTop - 3 && y < midTop)
                        c = Snow(9);
                    else if (y >= midTop && y < midTop + 2)
                        c = Snow(14);
                    else if (y >= midTop)
                        c = Snow(13);
                    b.Pixels[y * W + x] = c;
                }
            }
            // Sixteen filament rows, 6 px apart starting at 378 plus 0 to 2 jitter, so the last
            // lies at most at 470, inside H.
            for (int s = 0; s < 16; s++)
            {
                int row = 378 + s * 6 + (int)(Hash(s, 3, 11) % 3u);
                // The first filament in each row starts 0 to 59 px in.
                int x = (int)(Hash(s, 5, 13) % 60u);
                while (x < W)
                {
                    uint h = Hash(x, s, 17);
                    // Each filament is 14 to 73 px long; its low two bits choose the ice tone and
                    // bit 2 adds a darker second line.
                    int len = 14 + (int)(h % 60u);
                    byte paint = ((h & 3u) == 0u) ? Ice(14) : ((h & 3u) == 1u) ? Ice(12) : Ice(13);
                    for (int d = 0; d < len && x + d < W; d++)
                    {
                        int at = (row * W) + x + d;
                        // Only pixels already in Snow(9)..Snow(15) are repainted, so filaments
                        // never cover other colours.
                        if (row < H && b.Pixels[at] >= Snow(9) && b.Pixels[at] <= Snow(15))
                            b.Pixels[at] = paint;
                    }
                    if ((h & 4u) != 0u && row + 1 < H)
                    {
                        // The second line is 4 px shorter at each end and sits one row lower.
                        for (int d = 4; d < len - 4 && x + d < W; d++)
                        {
                            int at = ((row + 1) * W) + x + d;
                            if (b.Pixels[at] >= Snow(9) && b.Pixels[at] <= Snow(15))
                                b.Pixels[at] = Ice(10);
                        }
                    }
                    // The gap to the next filament is 18 to 87 px.
                    x += len + 18 + (int)((h >> 8) % 70u);
                }
            }
        }

        /// <summary>Integer triangle wave: 0..period, amplitude amp.</summary>
        static int Tri(int x, int period, int amp)
        {
            // The double modulo keeps a in 0..period-1 even for negative x.
            int a = ((x % period) + period) % period;
            int half = period / 2;
            // Output runs from -amp to +amp: with period 140 and amp 8, a = 0 gives -8 and a = 70
            // gives 70 * 16 / 70 - 8 = 8.
            return (a < half ? a : period - a) * 2 * amp / half - amp;
        }

        /// <summary>Six nested 1px rings around the screen edge.</summary>
        static void DrawFrame(KingsBlitter b)
        {
            for (int k = 0; k < Frame; k++)
            {
                // The outer ring uses Ink, the innermost (k = 5) Ink + 11, and the four between
                // Ink + 7.
                byte edge = k == 0 ? (byte)(Ink) : (k >= Frame - 1 ? (byte)(Ink + 11) : (byte)(Ink + 7));
                b.RectOutline(k, k, W - 2 * k, H - 2 * k, edge);
            }
        }

        /// <summary>Paint a 1px outline of `ink` cells around every painted (non-zero)
        /// cell on the layer -- four neighbour passes through a snapshot.</summary>
        static void Outline(KingsBlitter layer, byte ink)
        {
            byte[] p = layer.Pixels;
            // Neighbours are read from a snapshot so outline pixels painted in this pass are not
            // themselves treated as shapes and outlined again.
            byte[] snap = (byte[])p.Clone();
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    // Only empty (0) cells can become outline; painted cells stay as they are.
                    if (snap[i] != 0)
                        continue;
                    // Edge checks stop neighbour reads from wrapping across row ends or leaving
                    // the buffer.
                    if ((x > 0 && snap[i - 1] != 0) || (x < W - 1 && snap[i + 1] != 0)
                        || (y > 0 && snap[i - W] != 0) || (y < H - 1 && snap[i + W] != 0))
                    {
                        p[i] = ink;
                    }
                }
            }
        }

        /// <summary>The castle: an upper wall with slit windows, a wide lower
        /// wall with a gate, and two round towers, the right one with a pennant.</summary>
        static void DrawCastle(KingsBlitter b)
        {
            // The upper keep: 96 wide from x 128, rows 176 to 383; its battlements sit on the same
            // top line.
            Masonry(b, 128, 176, 96, 208, Ice(3), Ice(2), Ice(5), Ice(1));
            Battlements(b, 128, 96, 176, Ice(3), Ice(5));
            Slit(b, 150, 214, 3, 12);
            Slit(b, 198, 214, 3, 12);
            Slit(b, 174, 246, 3, 12);
            // The lower wall, 268 wide from x 60, rows 268 to 383, is drawn after the keep, so it
            // covers the keep's lower part.
            Masonry(b, 60, 268, 268, 116, Ice(5), Ice(3), Ice(7), Ice(2));
            Battlements(b, 60, 268, 268, Ice(5), Ice(7));
            Gate(b, 186, 384);
            // Towers come after the walls so they overlap the wall ends; the pennant is drawn
            // after the right tower.
            RoundTower(b, 64, 34, 212);
            RoundTower(b, 312, 30, 228);
            Pennant(b, 312, 228);
            Slit(b, 58, 262, 2, TitleArtY);
            Slit(b, 58, 318, 2, TitleArtY);
            Slit(b, 306, 280, 2, TitleArtY);
        }

        /// <summary>Fitted-block masonry: two course colours, a lit left edge and
        /// a shaded right edge.</summary>
        static void Masonry(KingsBlitter b, int x0, int y0, int w, int h, byte face, byte course, byte lit, byte shade)
        {
            for (int y = y0; y < y0 + h; y++)
            {
                int band = y - y0;
                for (int x = x0; x < x0 + w; x++)
                {
                    byte paint = face;
                    // band / 9 is the course number; odd courses shift the vertical joints by 8
                    // px, so joints alternate between courses every 16 px.
                    bool joint = ((x - x0 + (band / 9 & 1) * 8) % 16 == 0);
                    // Every ninth row is a horizontal mortar line.
                    bool course9 = (band % 9 == 8) || joint;
                    if (course9)
                        paint = course;
                    // The 3 px edge columns override the courses, giving a lit left and a shaded
                    // right edge.
                    if (x < x0 + 3)
                        paint = lit;
                    else if (x >= x0 + w - 3)
                        paint = shade;
                    b.Put(x, y, paint);
                }
            }
        }

        static void Battlements(KingsBlitter b, int x0, int w, int top, byte face, byte lit)
        {
            for (int x = x0; x < x0 + w; x++)
            {
                // A 17 px cycle: columns 0 to 9 carry a merlon, 10 to 16 are gaps.
                int col = (x - x0) % 17;
                // Merlons: 10 of every 17px.
                if (col < 10)
                {
                    // Merlons are 9 rows tall above top; the upper two rows are snow and the third
                    // a snow shadow.
                    for (int y = top - 9; y < top; y++)
                    {
                        // The first merlon column is lit.
                        byte paint = (col == 0) ? lit : face;
                        if (y < top - 7)
                            paint = Snow(14);
                        else if (y == top - 7)
                            paint = Snow(10);
                        b.Put(x, y, paint);
                    }
                }
                // A snow line along top and a darker one below it run the full width, including
                // the gaps.
                b.Put(x, top, Snow(13));
                b.Put(x, top + 1, Snow(9));
            }
        }

        /// <summary>A banded round tower with a notched crown on top.</summary>
        static void RoundTower(KingsBlitter b, int cx, int r, int top)
        {
            byte[] bands = { Ice(8), Ice(6), Ice(4), Ice(2) };
            byte[] seams = { Ice(6), Ice(4), Ice(2), Ice(1) };
            int teeth = 12;
            // The tower runs from top down to y 384, the castle base.
            for (int y = top; y < 384; y++)
            {
                // The first 12 rows form a crown 4 px wider on each side than the shaft.
                bool comb = y < top + teeth;
                int half = comb ? (r + 4) : r;
                for (int x = cx - half; x <= cx + half; x++)
                {
                    // t runs from -100 at the left edge to 100 at the right; the band cuts at -50,
                    // 8 and 64 move 4 units earlier on odd checker pixels to dither the edges.
                    int t = (x - cx) * 100 / half;
                    bool dith = ((x + y) & 1) == 1;
                    int band = 0;
                    if (t > -50 || (t > -54 && dith))
                        band = 1;
                    if (t > 8 || (t > 4 && dith))
                        band = 2;
                    if (t > 64 || (t > 60 && dith))
                        band = 3;
                    byte paint = bands[band];
                    // Every ninth shaft row is a seam in the band's darker tone.
                    if (!comb && (y - top) % 9 == 8)
                        paint = seams[band];
                    if (comb)
                    {
                        // Under the crown: a dark line on its last row, and 3-on, 3-off notches on
                        // the row above; adding 100 keeps the modulo non-negative.
                        if (y == top + teeth - 1)
                            paint = Night(Ink);
                        if (y == top + teeth - 2 && (x - cx + 100) % 6 < 3)
                            paint = Night(Ink);
                    }
                    if (y == top + teeth)
                        paint = seams[band];
                    b.Put(x, y, paint);
                }
            }
            // Crown merlons above the tower, 7 of every 12px.
            int hl = cx - r - 4;
            int hw = 2 * (r + 4) + 1;
            for (int x = hl; x < hl + hw; x++)
            {
                // Columns 0 to 6 of each 12 carry a merlon, 7 to 11 are gaps.
                if ((x - hl) % 12 >= 7)
                    continue;
                int t = (x - cx) * 100 / (r + 4);
                // Same four shades and cut points as the shaft, without dither.
                byte hi = t < -52 ? Ice(8) : t < 6 ? Ice(6) : t < 62 ? Ice(4) : Ice(2);
                for (int y = top - 8; y < top; y++)
                {
                    byte c = hi;
                    if (y < top - 6)
                        c = Snow(14);
                    else if (y == top - 6)
                        c = Snow(10);
                    b.Put(x, y, c);
                }
            }
            // A snow line along the tower's top edge, across the whole crown width.
            for (int x = hl; x < hl + hw; x++)
            {
                b.Put(x, top, Snow(13));
            }
        }

        /// <summary>Dark window with a lit sill.</summary>
        static void Slit(KingsBlitter b, int x, int y, int w, int h)
        {
            b.FillRect(x, y, w, h, (byte)(Ink + 1));
            // The sill is 1 px wider than the window on each side, directly below it.
            b.HLine(x - 1, y + h, w + 2, Snow(11));
        }

        /// <summary>A round-topped gateway with a grid-textured dark void and a
        /// lit ring around it.</summary>
        static void Gate(KingsBlitter b, int cx, int bottom)
        {
            // The arch centre sits 40 px above the bottom; the scan covers 21 px above it down to
            // the bottom, 21 px either side.
            int rounded = bottom - 40;
            for (int y = rounded - 21; y < bottom; y++)
            {
                for (int x = cx - 21; x <= cx + 21; x++)
                {
                    int dx = x - cx, dy = y - rounded;
                    // Below the arch centre only dx counts, so the shape has straight sides; above
                    // it is a circle.
                    int d2 = dx * dx + (dy < 0 ? dy * dy : 0);
                    // Within 18 px (324 = 18 squared) is the dark void, out to 21 px (441) the
                    // ring.
                    if (d2 <= 324)
                    {
                        // Grid lines where dx or dy is a multiple of 6; adding 60 keeps both
                        // non-negative.
                        bool fiber = ((x - cx + 60) % Frame == 0) || ((y - rounded + 60) % Frame == 0);
                        b.Put(x, y, fiber ? Ice(2) : Night(Ink));
                    }
                    else if (d2 <= 441)
                    {
                        // The upper-left quarter of the ring is lit.
                        b.Put(x, y, dy < 0 && dx < 0 ? Ice(9) : Ice(7));
                    }
                }
            }
        }

        /// <summary>A pole with a three-tone triangular pennant.</summary>
        static void Pennant(KingsBlitter b, int x, int top)
        {
            // The pole runs from 40 px to 10 px above the tower top (TitleArtY is used here as
            // shade 10).
            for (int y = top - 40; y < top - 9; y++)
                b.Put(x, y, Stone(TitleArtY));
            for (int i = 0; i < Frame * 2; i++)
            {
                // Twelve flag rows narrowing from 22 px to 2 px (i = 11 gives 22 - 20); the top
                // two rows are lightest, the bottom two darkest.
                int reach = 22 - i * 22 / (Frame * 2);
                for (int dx = 1; dx <= reach; dx++)
                    b.Put(x + dx, top - 40 + i, i < 2 ? Blue(6) : (i > 9 ? Blue(2) : Blue(4)));
            }
        }

        /// <summary>Banded tone by position u (-100..100) across a surface; odd
        /// pixels shift the thresholds to dither the band edges.</summary>
        static int Band(int u, bool odd, int dark, int low, int mid, int high)
        {
            // Cuts at -48, 6 and 52; odd pixels move each cut 2 units right, so band edges dither.
            if (u < -48 || (u < -46 && odd))
                return dark;
            if (u < 6 || (u < 8 && odd))
                return low;
            if (u < 52 || (u < 54 && odd))
                return mid;
            return high;
        }

        /// <summary>The knight seen from behind: shoulders with round pauldrons,
        /// a gorget, side plates, a collar and then the helm.</summary>
        static void DrawKnight(KingsBlitter b, int cx)
        {
            // Scans rows 234 to the bottom across ±184 from cx; InsideShoulders decides which
            // pixels belong to the silhouette.
            for (int y = 234; y < H; y++)
            {
                for (int x = cx - ShoulderHalf; x <= cx + ShoulderHalf; x++)
                {
                    int dx = x - cx;
                    if (!InsideShoulders(dx, y))
                        continue;
                    bool odd = ((x + y) & 1) == 1;
                    int side = dx < 0 ? -1 : 1;
                    // px and py are relative to the pauldron centre on this side, 124 px from cx
                    // at y 280.
                    int px = dx - side * PauldronX;
                    int py = y - 280;
                    int band;
                    // The pauldron disc has radius 46, cut flat 18 rows below its centre.
                    if (px * px + py * py <= PauldronR * PauldronR && py <= 18)
                    {
                        // Pauldron with seams and rivets.
                        int row = (y - 234) % 12;
                        // Left pauldron is one shade darker than the right.
                        band = Band(px * 100 / PauldronR, odd, 2, 5, 8, 11) - (side < 0 ? 1 : 0);
                        // Twelve-row plates from y 234: the first row of each is lit, the last
                        // dark.
                        if (row == 0)
                            band = Math.Min(14, band + 3);
                        else if (row == 11)
                            band = 1;
                        // The two bottom rows form a dark lip.
                        if (py >= 17)
                            band = (py == 18) ? 0 : 3;
                        // Rivets every 16 px on row 3 with a dark pixel under-right on row 4;
                        // adding 96 keeps the modulo non-negative.
                        if (row == 3 && (px + 96) % 16 == 0)
                            band = 15;
                        else if (row == 4 && (px + 96) % 16 == 1)
                            band = 0;
                    }
                    else if (Math.Abs(dx) < 58)
                    {
                        // Gorget plate.
                        band = Band(dx * 100 / 58, odd, 3, 4, 6, 8);
                        // Distance from the centre plus row gives chevron lines, repeating every
                        // 46; the first three of each 46 are dark, the next two lighter.
                        int ring = (Math.Abs(dx) * 2 + (y - ShoulderTop)) % 46;
                        if (ring < 3) band = 1;
                        else if (ring < 5) band += 2;
                        // The outer 2 px of the gorget form a dark border.
                        if (Math.Abs(dx) >= 56) band = 1;
                    }
                    else
                    {
                        // Side plates: checkered dither.
                        int run = (dx > 0) ? 7 : 4;
                        // A 2x2 checker in two shades, the right side (7) brighter than the left
                        // (4), with every fourth row darker.
                        band = (((x >> 1) + (y >> 1)) & 1) == 0 ? run : run - 2;
                        if ((y & 3) == 3) band = run - 3;
                    }
                    // Top edge of the silhouette.
                    if (!InsideShoulders(dx, y - 1))
                        band = side > 0 ? 14 : 9;
                    // Clamped because the offsets above can leave the 0..15 ramp.
                    b.Put(x, y, Ice(Math.Max(0, Math.Min(15, band))));
                }
            }

            // Collar under the helm.
            for (int y = 244; y <= 266; y++)
            {
                // Integer division truncates toward zero: y 244 gives 70 - (-2) = 72, y 266 gives
                // 70 - 5 = 65, so the collar narrows downward.
                int half = 70 - (y - HelmBottom) / 3;
                for (int dx = -half; dx <= half; dx++)
                {
                    bool odd = ((cx + dx + y) & 1) == 1;
                    int band = Band(dx * 100 / half, odd, 0, 1, 3, 5);
                    if (y == 266) band = 0;
                    else if ((y - HelmBottom) % 8 == 7) band = Math.Min(8, band + 4);
                    b.Put(cx + dx, y, Ice(band));
                }
            }
            // The helm is drawn last, over the shoulders and collar.
            DrawHelm(b, cx);
        }

        static bool InsideShoulders(int dx, int y)
        {
            int ax = Math.Abs(dx);
            // The silhouette ends 184 px from centre on each side.
            if (ax > ShoulderHalf)
                return false;
            int px = ax - PauldronX;
            int py = y - 280;
            // Pauldrons extend the shape above the shoulder line.
            if (px * px + py * py <= PauldronR * PauldronR && py <= 18)
                return true;
            // The shoulder line is flat at 242 for 76 px from centre, then falls 2 px per 5; past
            // 150 px a quadratic drop is added. At 184 px: 242 + 43 + 34 * 34 / 30 = 323.
            int top = ShoulderTop + (ax > 76 ? (ax - 76) * 2 / 5 : 0);
            if (ax > 150)
            {
                int drop = (ax - 150) * (ax - 150) / 30;
                top += drop;
            }
            return y >= top;
        }

        /// <summary>Helm half-width at row y: a rounded crown, a slight taper
        /// lower down and a trimmed bottom edge.</summary>
        static int HelmHalfAt(int y)
        {
            // rel counts down from the helm top at 52; fromBottom counts up to the bottom at 250.
            int rel = y - HelmTop;
            int fromBottom = HelmBottom - y;
            double half = HelmHalf;
            if (rel < CrownH)
            {
                // Across the first 44 rows c goes from 1 to 0, so the width grows from 88 *
                // sqrt(0.28), about 46, to the full 88.
                double c = (CrownH - rel) / (double)CrownH;
                half = HelmHalf * Math.Sqrt(1d - c * c * 0.72);
            }
            // Below rel 150 the helm narrows by 1 px every 7 rows.
            if (rel > 150)
                half -= (rel - 150) / 7d;
            // The last two rows lose 2 more px; at y 250: 88 - 48 / 7 - 2 gives 79.
            if (fromBottom < 2)
                half -= 2d;
            return (int)half;
        }

        static bool CrossPlate(int dx, int rel)
        {
            // Vertical bar 25 px wide from rel 30 to 156, crossbar 121 px wide from rel 58 to 82.
            return (Math.Abs(dx) <= 12 && rel >= 30 && rel <= 156)
                || (Math.Abs(dx) <= 60 && rel >= 58 && rel <= 82);
        }

        static bool CrossSlit(int dx, int rel)
        {
            // The slits sit inside the plate bars: 5 px wide from rel 38 to 148, and 105 px wide
            // from rel 67 to 73.
            return (Math.Abs(dx) <= 2 && rel >= 38 && rel <= 148)
                || (Math.Abs(dx) <= 52 && rel >= 67 && rel <= 73);
        }

        /// <summary>The helm: banded shell, lit crown ridge, a riveted brow band,
        /// a riveted rim, the cross-shaped face plate with its slits, rivets and
        /// a small vent pattern.</summary>
        static void DrawHelm(KingsBlitter b, int cx)
        {
            // height is 198, so each rim test below counts from rel 189.
            int height = HelmBottom - HelmTop;
            for (int y = HelmTop; y <= HelmBottom; y++)
            {
                int rel = y - HelmTop;
                int half = HelmHalfAt(y);
                for (int x = cx - half; x <= cx + half; x++)
                {
                    int dx = x - cx;
                    // u is the position from -100 at the left edge to 100 at the right, scaled to
                    // this row's width.
                    int u = dx * 100 / half;
                    bool odd = ((x + y) & 1) == 1;
                    int band = Band(u, odd, 2, 5, 8, 11);
                    // The far-left edge is darkest, and a highlight streak runs between u 72 and
                    // 82 except near the top and bottom.
                    if (u < -88)
                        band = 1;
                    if (u >= 72 && u <= 82 && rel >= 12 && rel <= height - 14)
                        band = 14;
                    // The crown, the first 40 rows, is one shade lighter with a 4 px ridge at
                    // centre: dark on its left two columns, bright on its right two.
                    if (rel < 40)
                    {
                        band = Math.Min(13, band + 1);
                        if (dx == -1 || dx == -2)
                            band = 3;
                        else if (dx == 0 || dx == 1)
                            band = 13;
                    }
                    int brow = rel - 40;
                    // Brow band rel 40 to 46: lit top row, dark bottom row, rivets every 14 px on
                    // row 3 with a dark pixel on row 4; the offset 301 keeps the modulo
                    // non-negative.
                    if (brow >= 0 && brow <= 6)
                    {
                        band = brow == 0 ? Math.Min(15, band + 3) : brow == 6 ? 1 : Math.Max(1, band - 1);
                        if (brow == 3 && (dx + 301) % 14 == 0)
                            band = 15;
                        else if (brow == 4 && (dx + 301) % 14 == 1)
                            band = 0;
                    }
                    if (rel > height - 10)
                    {
                        int rim = rel - (height - 10);
                        // rim runs 1 to 10 over the last ten rows: row 1 lit, rows 9 and 10 dark,
                        // rivets every 12 px on row 5.
                        band = rim == 1 ? Math.Min(15, band + 3) : rim >= 9 ? 0 : Math.Max(1, band - 1);
                        if (rim == 5 && (dx + 300) % 12 == 0)
                            band = 15;
                        else if (rim == 6 && (dx + 300) % 12 == 1)
                            band = 0;
                    }
                    byte paint = Ice(band);
                    // The face plate replaces the shell: its right and top edges are lit, its left
                    // and bottom edges shaded, tested by whether the neighbour is still on the
                    // plate.
                    if (CrossPlate(dx, rel))
                    {
                        paint = Ice(9);
                        if (!CrossPlate(dx + 1, rel) || !CrossPlate(dx, rel - 1))
                            paint = Ice(13);
                        else if (!CrossPlate(dx - 1, rel) || !CrossPlate(dx, rel + 1))
                            paint = Ice(4);
                        // Slit pixels are dark; any plate pixel beside a slit gets a bright edge.
                        if (CrossSlit(dx, rel))
                            paint = Night(2);
                        else if (CrossSlit(dx - 1, rel) || CrossSlit(dx + 1, rel) || CrossSlit(dx, rel - 1) || CrossSlit(dx, rel + 1))
                            paint = Ice(14);
                    }
                    b.Put(x, y, paint);
                }
            }
            // Pairs of (dx, rel): eight 2x2 rivets at the crossbar ends and at the top and bottom
            // of the vertical bar.
            int[] rivets = { -55, 64, 55, 64, -55, 76, 55, 76, -7, 34, 7, 34, -7, 150, 7, 150 };
            for (int i = 0; i < rivets.Length; i += 2)
            {
                b.FillRect(cx + rivets[i], HelmTop + rivets[i + 1], 2, 2, Ice(15));
                b.Put(cx + rivets[i] + 1, HelmTop + rivets[i + 1] + 1, Ice(6));
            }
            // A triangle of 4, 3, 2 and 1 vents, each row shifted 4 px right, starting 24 px right
            // of centre at y 156 (rel 104).
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4 - row; col++)
                {
                    int vx = cx + 24 + col * 8 + row * 4;
                    int vy = 156 + row * 8;
                    b.FillRect(vx, vy, 3, 3, Night(1));
                    b.FillRect(vx, vy + 3, 3, 1, Ice(14));
                }
            }
        }

        /// <summary>
        /// The castle walls, towers and gate all end at y 384.
        /// </summary>
        const int CastleBase = 384;
        const int HelmTop = 52;
        const int HelmBottom = 250;
        /// <summary>
        /// Full helm half-width, reached at the end of the crown.
        /// </summary>
        const int HelmHalf = 88;
        const int CrownH = 44;
        const int ShoulderTop = 242;
        const int ShoulderHalf = 184;
        /// <summary>
        /// Pauldron centres are this far from the knight's centre; the value also centres the main
        /// menu panel.
        /// </summary>
        const int PauldronX = 124;
        const int PauldronR = 46;
        const int PauldronY = 38;
        /// <summary>
        /// Each logo cell is 5x5 px.
        /// </summary>
        const int LogoUnit = 5;
        const int LogoPad = 12;
        /// <summary>
        /// Letters 10, 4, 8, 7, 7 and 2 cells wide, each followed by one blank column, occupy
        /// columns 0 to 42, exactly 43.
        /// </summary>
        const int LogoCols = 43;
        const int LogoRows = 15;
        /// <summary>
        /// Letters fill rows 0 to 12; row 13 stays blank and row 14 is the underline across columns
        /// 0 to 39.
        /// </summary>
        const int UnderlineRow = 14;
        const int UnderlineCols = 40;
        static bool[] logoMask;

        /// <summary>The logo letter grid (LogoCols x LogoRows cells), with an
        /// underline row.</summary>
        static bool[] LogoMask()
        {
            // Built once and cached; later calls return the same array.
            if (logoMask != null)
                return logoMask;
            var mask = new bool[LogoCols * LogoRows];
            string[][] letters = { LetterK, LetterI, LetterN, LetterG, LetterS, LetterTick };
            int offset = 0;
            foreach (var letter in letters)
            {
                for (int row = 0; row < letter.Length; row++)
                    for (int col = 0; col < letter[row].Length; col++)
                        if (letter[row][col] == 'X')
                            mask[row * LogoCols + offset + col] = true;
                offset += letter[0].Length + 1;
            }
            for (int col = 0; col < UnderlineCols; col++)
                mask[UnderlineRow * LogoCols + col] = true;
            logoMask = mask;
            return mask;
        }

        static bool LogoInside(int lx, int ly)
        {
            // Negative coordinates are rejected first, because integer division truncates toward
            // zero and -2 / 5 would map to cell 0.
            if (lx < 0 || ly < 0)
                return false;
            int col = lx / LogoUnit;
            int row = ly / LogoUnit;
            return col < LogoCols && row < LogoRows && LogoMask()[row * LogoCols + col];
        }

        /// <summary>The red logo plate with the bevelled letters and their shadow,
        /// and the subtitle plaque below it.</summary>
        public static void DrawLogoPlate(KingsBlitter b)
        {
            int x = LogoPlateX;
            int y = LogoPlateY;
            int w = LogoPlateW;
            int h = LogoPlateH;
            // Drop shadow 3 px down and right, then an Ink border, the red face, and an inner
            // outline 4 px in.
            b.FillRect(x + 3, y + 3, w, h, Night(0));
            b.FillRect(x, y, w, h, 1);
            b.FillRect(x + 1, y + 1, w - 2, h - 2, LogoRed(1));
            b.RectOutline(x + 4, y + 4, w - 8, h - 8, LogoRed(2));
            int ox = x + LogoPad;
            int oy = y + LogoPad;
            int lw = LogoCols * LogoUnit;
            int lh = LogoRows * LogoUnit;
            // The scan starts 2 px before the letter area and ends 2 px past it, so the halo and
            // shadow around edge letters are included.
            for (int ly = -2; ly < lh + 3; ly++)
            {
                for (int lx = -2; lx < lw + 3; lx++)
                {
                    byte paint;
                    if (LogoInside(lx, ly))
                    {
                        paint = LogoRed(5);
                        // Letter pixels: within 2 px of a top edge highlighted, within 2 px of a
                        // bottom edge darkened, then a lit left edge; the rest take the face
                        // shade.
                        if (!LogoInside(lx, ly - 1) || !LogoInside(lx, ly - 2))
                            paint = LogoRed(7);
                        else if (!LogoInside(lx, ly + 1) || !LogoInside(lx, ly + 2))
                            paint = LogoRed(3);
                        else if (!LogoInside(lx - 1, ly))
                            paint = LogoRed(6);
                    }
                    else
                    {
                        // Outside pixels next to a letter, in any of the 8 directions, or 2 to 3
                        // px down-right of one, take the darkest red as outline and shadow; all
                        // others are skipped so the plate shows through.
                        bool edge = LogoInside(lx - 1, ly) || LogoInside(lx + 1, ly) || LogoInside(lx, ly - 1) || LogoInside(lx, ly + 1)
                            || LogoInside(lx - 1, ly - 1) || LogoInside(lx + 1, ly + 1) || LogoInside(lx + 1, ly - 1) || LogoInside(lx - 1, ly + 1);
                        bool shadow = LogoInside(lx - 2, ly - 2) || LogoInside(lx - 3, ly - 3);
                        if (!edge && !shadow)
                            continue;
                        paint = LogoRed(0);
                    }
                    b.Put(ox + lx, oy + ly, paint);
                }
            }
            // The subtitle plaque below the plate shares its width and left edge.
            DrawPlaque(b, x, SubtitleY, w, 22, LogoRed(1), LogoRed(3), LogoRed(0));
        }

        public static void DrawPlaque(KingsBlitter b, int x, int y, int w, int h, byte face, byte light, byte dark)
        {
            // An Ink border with a 1 px bevel inside it.
            b.FillRect(x, y, w, h, 1);
            b.Bevel(x + 1, y + 1, w - 2, h - 2, 1, false, face, light, dark);
        }

        /// <summary>A panel: drop shadow, timber frame, parchment face and
        /// corner brackets.</summary>
        public static void DrawPanel(KingsBlitter b, int x, int y, int w, int h)
        {
            // Shadow first so the frame covers all of it except the 3 px offset.
            b.FillRect(x + 3, y + 3, w, h, Night(0));
            DrawTimberFrame(b, x, y, w, h);
            // The parchment face fills the 6 px inset left by the timber frame.
            DrawParchment(b, x + 6, y + 6, w - 12, h - 12);
            DrawBrackets(b, x, y, w, h);
        }

        static void DrawTimberFrame(KingsBlitter b, int x, int y, int w, int h)
        {
            // Ink border, bevel, timber fill, two inner grooves at 3 and 5 px, then the centre
            // filled with Ink for DrawParchment or the preview to cover.
            b.FillRect(x, y, w, h, 1);
            b.Bevel(x + 1, y + 1, w - 2, h - 2, 1, false, Timber(9), Timber(12), Timber(5));
            b.FillRect(x + 2, y + 2, w - 4, h - 4, Timber(9));
            b.RectOutline(x + 3, y + 3, w - 6, h - 6, Timber(7));
            b.RectOutline(x + 5, y + 5, w - 10, h - 10, Timber(3));
            b.FillRect(x + 6, y + 6, w - 12, h - 12, 1);
        }

        static void DrawParchment(KingsBlitter b, int x, int y, int w, int h)
        {
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int px = x + col;
                    int py = y + row;
                    byte paint = Parch(6);
                    // edge is the distance to the nearest side: 0 is the border line, 1 or 2 a
                    // checker dither, and elsewhere about one pixel in 41 is a hashed fleck.
                    int edge = Math.Min(Math.Min(col, row), Math.Min(w - 1 - col, h - 1 - row));
                    if (edge == 0)
                        paint = Parch(4);
                    else if (edge < 3 && ((px + py) & 1) == 0)
                        paint = Parch(5);
                    else if (Hash(px, py, 5) % 41u == 0u)
                        paint = Parch(5);
                    b.Put(px, py, paint);
                }
            }
        }

        static void DrawBrackets(KingsBlitter b, int x, int y, int w, int h)
        {
            for (int corner = 0; corner < 4; corner++)
            {
                // Corner bit 0 picks right, bit 1 bottom: corner 3 is bottom-right.
                bool right = (corner & 1) == 1;
                bool bottom = corner >= 2;
                // Each bracket is an L: a 12x4 arm along the top or bottom edge and a 4x12 arm
                // along the side, both with an Ink border, stone face and lit inner line.
                int hx = right ? x + w - 12 : x;
                int vy = bottom ? y + h - 12 : y;
                int hy = bottom ? y + h - 4 : y;
                int vx = right ? x + w - 4 : x;
                b.FillRect(hx, hy, 12, 4, 1);
                b.FillRect(vx, vy, 4, 12, 1);
                b.FillRect(hx + 1, hy + 1, 10, 2, Stone(12));
                b.FillRect(vx + 1, vy + 1, 2, 10, Stone(12));
                b.HLine(hx + 1, hy + 1, 10, Stone(20));
                b.VLine(vx + 1, vy + 1, 10, Stone(20));
                // A 2x2 nail 5 px in from the corner, with a darker lower-right pixel.
                int nx = right ? x + w - 7 : x + 5;
                int ny = bottom ? y + h - 7 : y + 5;
                b.FillRect(nx, ny, 2, 2, Stone(24));
                b.Put(nx + 1, ny + 1, Stone(8));
            }
        }

        static void DrawRule(KingsBlitter b, int x, int y, int w)
        {
            // A dark line over a light one, 2 px high.
            b.HLine(x, y, w, Parch(2));
            b.HLine(x, y + 1, w, Parch(7));
        }

        /// <summary>A menu row: the selected, enabled row is raised with red
        /// arrow marks at both ends; others are sunk, disabled rows stippled.</summary>
        public static void DrawRow(KingsBlitter b, int x, int y, int w, int h, bool selected, bool enabled)
        {
            // Selected and enabled: a red border, a light bevel and face, and five-column
            // arrowheads 9 px tall narrowing inward at both ends, pointing at the label.
            if (selected && enabled)
            {
                b.FillRect(x, y, w, h, LogoRed(2));
                b.Bevel(x + 1, y + 1, w - 2, h - 2, 1, false, Parch(7), Parch(7), Parch(4));
                b.FillRect(x + 2, y + 2, w - 4, h - 4, Parch(7));
                int mid = y + h / 2;
                for (int i = 0; i < 5; i++)
                {
                    b.VLine(x + 4 + i, mid - 4 + i, 9 - 2 * i, LogoRed(4));
                    b.VLine(x + w - 5 - i, mid - 4 + i, 9 - 2 * i, LogoRed(4));
                }
            }
            else
            {
                // All other rows are sunk; a selected but disabled row keeps a red outline so the
                // cursor stays visible.
                b.Bevel(x, y, w, h, 1, true, Parch(5), Parch(3), Parch(7));
                if (selected)
                    b.RectOutline(x, y, w, h, LogoRed(2));
            }
            // Disabled rows get a stipple over their inner area, whatever their selection.
            if (!enabled)
                b.StippleRect(x + 2, y + 2, w - 4, h - 4, Parch(3), 0);
        }

        public static void DrawPadlock(KingsBlitter b, int x, int y)
        {
            for (int row = 0; row < Padlock.Length; row++)
            {
                for (int col = 0; col < Padlock[row].Length; col++)
                {
                    char ch = Padlock[row][col];
                    if (ch == '.')
                        continue;
                    // '.' leaves the pixel, '+' is the light shackle, '#' the Ink outline,
                    // anything else the body shade.
                    byte paint = ch == '+' ? Stone(22) : ch == '#' ? Ink : Stone(12);
                    b.Put(x + col, y + row, paint);
                }
            }
        }

        /// <summary>The result ribbon: two tails either side and a banded middle.
        /// kind 0 = victory (blue), 1 = defeat (red), otherwise draw (stone).</summary>
        static void DrawRibbon(KingsBlitter b, int kind)
        {
            // Eight tones from dark to light: Red(0..7) on defeat, Blue(0..7) on victory,
            // otherwise Stone(6), Stone(9), up to Stone(27).
            byte[] ramp = new byte[8];
            for (int i = 0; i < ramp.Length; i++)
                ramp[i] = kind == ResultDefeat ? Red(i) : kind == ResultVictory ? Blue(i) : Stone(6 + i * 3);
            int oy = RibbonY;
            int height = RibbonH;
            int half = RibbonHalfW;
            for (int side = 0; side < 2; side++)
            {
                int dir = side == 0 ? -1 : 1;
                // Each tail spans 56 px outward from 138 px off centre (Mid ± 138 to Mid ± 194)
                // and hangs 16 px lower than the band.
                int edge = Mid + dir * (half - LogoPad);
                int tip = Mid + dir * (half + 56 - LogoPad);
                int lo = Math.Min(edge, tip), hi = Math.Max(edge, tip);
                int body = oy + 16;
                for (int y = body; y < body + height; y++)
                {
                    // Notch depth is 14 px at the tail's middle row and 0 at its top and bottom
                    // rows, cutting a V into the outer end.
                    int slant = 14 - Math.Abs(y - (body + height / 2)) * 14 / (height / 2);
                    for (int x = lo; x <= hi; x++)
                    {
                        // depth is measured from the outer end, so pixels within the notch are
                        // skipped.
                        int depth = side == 0 ? x - lo : hi - x;
                        if (depth < slant)
                            continue;
                        // The top row, bottom row and notch edge are outlined in Ink; the first
                        // three rows are lighter.
                        bool outline = y == body || y == body + height - 1 || depth == slant;
                        b.Put(x, y, outline ? Ink : (y < body + 3 ? ramp[4] : ramp[2]));
                    }
                }
                // Fold under the middle band.
                int ty = Mid + dir * (half - LogoPad);
                // A 12-row triangle in the darkest tone, widening outward, between the band's
                // bottom (y 67) and the tail below it.
                for (int row = 0; row < LogoPad; row++)
                    for (int t = 0; t <= row; t++)
                        b.Put(ty + dir * t, oy + height + row - LogoPad + 16 - 4, ramp[0]);
            }
            // The middle band is drawn after the tails, so it covers their inner ends.
            b.FillRect(Mid - half, oy, 2 * half, height, Ink);
            for (int y = oy + 1; y < oy + height - 1; y++)
            {
                int i = y - oy;
                // Rows 1 to 2 lightest, 3 to 5 next, the last four rows dark, the rest mid-tone.
                byte band = i < 3 ? ramp[7] : (i < 6 ? ramp[6] : (i > height - 5 ? ramp[2] : ramp[4]));
                b.HLine(Mid - half + 1, y, 2 * half - 2, band);
            }
            b.VLine(Mid - half + 1, oy + 1, height - 2, ramp[6]);
            b.VLine(Mid + half - 2, oy + 1, height - 2, ramp[2]);
            b.HLine(Mid - half + 8, oy + 7, 2 * half - 16, ramp[5]);
            b.HLine(Mid - half + 8, oy + height - 8, 2 * half - 16, ramp[3]);
        }

        /// <summary>A shield silhouette with a lit rim and a crown, used by the
        /// boot screen.</summary>
        static void DrawShieldMark(KingsBlitter b, int cx, int y0)
        {
            // 86 rows: straight sides for the first 46, then an elliptical taper over 40 rows.
            for (int y = y0; y < y0 + PauldronR + 40; y++)
            {
                int top = y - y0;
                // For example, 66 rows down: 34 * sqrt(1 - (20 / 40)^2) = 34 * 0.866, giving 29.
                int half = top < PauldronR ? 34 : (int)(34 * Math.Sqrt(Math.Max(0, 1 - Math.Pow((top - PauldronR) / 40.0, 2))));
                for (int x = cx - half - 1; x <= cx + half + 1; x++)
                {
                    int ax = Math.Abs(x - cx);
                    byte paint;
                    // One Ink pixel outside each side, a 3 px rim lit on the left, and the top
                    // three rows lit; the inside is split lighter on the left.
                    if (ax > half)
                        paint = Ink;
                    else if (ax > half - 3 || top < 3)
                        paint = x < cx || top < 3 ? Stone(26) : Stone(16);
                    else
                        paint = x < cx ? Stone(8) : Stone(6);
                    b.Put(x, y, paint);
                }
            }
            // Closes the outline across the top, 35 px each side of centre.
            b.HLine(cx - 34 - 1, y0 - 1, 71, Ink);
            // Crown: base band, three studs and the fleur cap.
            int bx = cx - 13, by = y0 + 22;
            b.FillRect(bx - 1, by - 1, 28, PauldronR, Ink);
            b.FillRect(bx, by, 26, 44, Stone(22));
            b.FillRect(bx, by, 3, 44, Stone(28));
            b.FillRect(bx + 23, by, 3, 44, Stone(14));
            for (int s = 0; s < 3; s++)
            {
                int sx = bx + s * 10 - 1;
                b.FillRect(sx - 1, by - 9, 9, 10, Ink);
                b.FillRect(sx, by - 8, 7, 8, Stone(22));
                b.HLine(sx, by - 8, 7, Stone(28));
            }
            b.FillRect(bx + 8, by + 30, 10, 14, (byte)(Ink + 1));
            b.FillRect(bx + 10, by + 28, 6, 2, (byte)(Ink + 1));
            b.FillRect(bx + 12, by + 10, 2, 9, (byte)(Ink + 1));
            b.HLine(bx, by + 24, 26, Stone(16));
        }

        /// <summary>
        /// The standard 4x4 Bayer order: every threshold 0 to 15 appears once.
        /// </summary>
        static readonly byte[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>Map preview: terrain and marks scaled into the preview square,
        /// with both start HQ footprints outlined in their side colours.</summary>
        public static byte[] MapPreview(int mapIndex)
        {
            // Indices outside the previews array return null; it has one slot, so only index 0
            // gives a preview.
            if (mapIndex < 0 || mapIndex >= previews.Length)
                return null;
            // Each map's preview is built once and then reused; it does not depend on the window
            // width, so CheckBackdropWidth leaves it alone.
            if (previews[mapIndex] != null)
                return previews[mapIndex];
            var map = KingsMaps.ByIndex(mapIndex);
            var pixels = new byte[PreviewSize * PreviewSize];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(Ink + 1);
            // Whole-number scale for the larger side: a 48x48 map scales by 4 with no offset; a
            // 40x32 map also scales by 4, centred with ox = 16 and oy = 32.
            int scale = Math.Max(1, PreviewSize / Math.Max(map.Width, map.Height));
            int ox = (PreviewSize - map.Width * scale) / 2;
            int oy = (PreviewSize - map.Height * scale) / 2;
            for (int ty = 0; ty < map.Height; ty++)
            {
                for (int tx = 0; tx < map.Width; tx++)
                {
                    // The corner grid has Width + 1 columns; each tile takes the corner below and
                    // to its right.
                    byte ink = TerrainInk(map.CornerTerrain[(ty + 1) * (map.Width + 1) + tx + 1], tx, ty);
                    char overlay = map.Marks[ty][tx];
                    // Marks override the terrain colour with fixed palette indices.
                    if (overlay == '*' || overlay == '+')
                        ink = 92;
                    else if (overlay == 't')
                        ink = 102;
                    PreviewCell(pixels, ox + tx * scale, oy + ty * scale, scale, ink);
                }
            }
            // HQ footprint in tiles, taken from one faction's HQ stats and used for both start
            // positions.
            int hq = KingsSimStats.Building(KingsFaction.Vessmark, SpaceRtsBuildingKind.HQ).Footprint;
            for (int color = 0; color < 2; color++)
            {
                byte ink = color == 0 ? Blue(5) : Red(4);
                // Covers (hq + 2) squared cells from one cell above and left of the start tile:
                // the outer ring is Ink and the inside the side colour, blue for start 0 and red
                // for start 1.
                for (int dy = -1; dy <= hq; dy++)
                    for (int dx = -1; dx <= hq; dx++)
                        PreviewCell(pixels, ox + (map.StartTileX[color] + dx) * scale, oy + (map.StartTileY[color] + dy) * scale, scale,
                            dy < 0 || dx < 0 || dy == hq || dx == hq ? Ink : ink);
            }
            previews[mapIndex] = pixels;
            return pixels;
        }

        static byte TerrainInk(byte terrain, int tx, int ty)
        {
            switch ((SpaceRtsTerrain)terrain)
            {
                case SpaceRtsTerrain.Void: return Night(14);
                case SpaceRtsTerrain.Dust: return Snow(12);
                case SpaceRtsTerrain.Crystal: return 217;
                case SpaceRtsTerrain.Rock: return Stone(18);
                case SpaceRtsTerrain.Metal: return Ice(12);
            }
            // Any terrain not listed gets a snow checkerboard.
            return ((tx + ty) & 1) != 0 ? Snow(10) : Snow(9);
        }

        static void PreviewCell(byte[] p, int x, int y, int scale, byte ink)
        {
            for (int yy = 0; yy < scale; yy++)
                for (int xx = 0; xx < scale; xx++)
                {
                    int px = x + xx, py = y + yy;
                    // Cells that fall partly or fully outside the square are clipped, so HQ rings
                    // at map edges cannot write past the array.
                    if (px >= 0 && py >= 0 && px < PreviewSize && py < PreviewSize)
                        p[py * PreviewSize + px] = ink;
                }
        }

        /// <summary>
        /// Letter grids: 'X' marks a filled cell. Every letter has 13 rows; K is full height, while
        /// the others start lower and leave their top rows blank.
        /// </summary>
        static readonly string[] LetterK =
        {
            "XXXX..XXXX",
            ".XX....XX.",
            ".XX...XX..",
            ".XX..XX...",
            ".XX.XX....",
            ".XXXX.....",
            ".XXXX.....",
            ".XX.XX....",
            ".XX..XX...",
            ".XX...XX..",
            ".XX....XX.",
            ".XX....XX.",
            "XXXX...XXX",
        };

        static readonly string[] LetterI =
        {
            "....",
            "....",
            "....",
            "XXXX",
            ".XX.",
            ".XX.",
            ".XX.",
            ".XX.",
            ".XX.",
            ".XX.",
            ".XX.",
            ".XX.",
            "XXXX",
        };

        static readonly string[] LetterN =
        {
            "........",
            "........",
            "........",
            "XXX...XX",
            "XXXX..XX",
            "XX.XX.XX",
            "XX.XX.XX",
            "XX..XXXX",
            "XX..XXXX",
            "XX...XXX",
            "XX....XX",
            "XX....XX",
            "XX....XX",
        };

        static readonly string[] LetterG =
        {
            ".......",
            ".......",
            ".......",
            ".XXXXX.",
            "XX...XX",
            "XX.....",
            "XX.....",
            "XX.XXXX",
            "XX...XX",
            "XX...XX",
            "XX...XX",
            "XX...XX",
            ".XXXXX.",
        };

        static readonly string[] LetterS =
        {
            ".......",
            ".......",
            ".......",
            ".XXXXXX",
            "XX.....",
            "XX.....",
            "XX.....",
            ".XXXXX.",
            ".....XX",
            ".....XX",
            ".....XX",
            ".....XX",
            "XXXXXX.",
        };

        /// <summary>
        /// A two-column mark in the top four rows, placed after the S.
        /// </summary>
        static readonly string[] LetterTick =
        {
            "XX", "XX", ".X", "X.", "..", "..", "..", "..", "..", "..", "..", "..", "..",
        };

        /// <summary>
        /// 8 x 9 padlock pattern; DrawPadlock maps its characters to colours.
        /// </summary>
        static readonly string[] Padlock =
        {
            "..####..",
            ".#++++#.",
            ".#+..+#.",
            "########",
            "#oooooo#",
            "#ooo#oo#",
            "#ooo#oo#",
            "#oooooo#",
            "########",
        };

        /// <summary>
        /// One slot per map index accepted by MapPreview, filled on first use.
        /// </summary>
        static readonly byte[][] previews = new byte[1][];
    }
}
