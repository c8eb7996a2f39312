/*
 * Paints each front-end screen into the shared blitter as palette indices, clearing first wherever
 * a screen starts with the starfield, while the pause and cheats panels draw over whatever frame
 * is already there. Screens are built from a few helpers: a hashed starfield, black-edged console
 * panels and bevelled rows whose face shows selected or disabled. The public X positions are
 * offsets from the current screen centre, so the game view can place its labels on the same rows
 * these routines draw. The title frame's indices only read correctly through TitlePalette, which
 * sends the cover's colours to the slots TitleRemap writes. Map previews are built once per map
 * index and cached, and each call gets a copy with both start sites marked in the human's and the
 * opponent's colours.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// GLXY front-end pictures: boot, title cover, menus, setup with the map preview, the
    /// result sheet and the in-match pause panels, all as palette indices. It owns no game
    /// state; the screen's labels are laid over these frames by the game view.
    /// </summary>
    public static class SpaceRtsFrontArt
    {
        const int H = SpaceRtsBlitter.Height;
        const int TitleArtScale = 8;
        const int TitleArtY = 24;
        /// <summary>
        /// First shared-palette slot that receives the cover's own colours, used by both TitleRemap
        /// and TitlePalette.
        /// </summary>
        const int TitleCoverBase = 16;
        const int PreviewSize = 192;

        static byte[] titleRemap;
        static Color32[] titlePalette;
        /// <summary>
        /// One cached terrain-and-node picture per map index; start sites are left out because
        /// their colours depend on the faction chosen.
        /// </summary>
        static readonly byte[][] previews = new byte[SpaceRtsMaps.Count][];

        static int W => SpaceRtsBlitter.Width;
        static int Mid => SpaceRtsBlitter.Width / 2;

        public static int MenuRowX => Mid - 96;
        public static int ControlsPanelX => Mid - 264;
        public static int ControlsBackX => Mid - 64;
        public static int PausePanelX => Mid - 120;
        public static int PauseRowX => Mid - 100;
        public static int SetupRowX => Mid - 288;
        public static int SetupRightX => Mid + 56;
        public static int ResultLeftX => Mid - 296;
        public static int ResultRightX => Mid - 96;
        public static int ResultYouX => Mid + 124;
        public static int ResultOpponentX => Mid + 208;
        public static int ContinueX => Mid - 64;

        /// <summary>Top y of a setup row: faction, map and difficulty, then START and BACK below the notes.</summary>
        public static int SetupRowTop(int row) => row < 3 ? 72 + row * 36 : 276 + (row - 3) * 36;

        static byte Space(int s) => SpaceRtsPalette.RampIndex(SpaceRtsPalette.RampSpace, s);
        static byte Console(int s) => SpaceRtsPalette.RampIndex(SpaceRtsPalette.RampConsole, s);
        /// <summary>
        /// Any faction other than Thalassin takes the Veiled ramp.
        /// </summary>
        static byte Faction(SpaceRtsFaction f, int s) => SpaceRtsPalette.RampIndex(
            f == SpaceRtsFaction.Thalassin ? SpaceRtsPalette.RampThalassin : SpaceRtsPalette.RampVeiled, s);

        public static void DrawBoot(SpaceRtsBlitter b)
        {
            // The disc has radius 40 (40 squared is 1600); its upper-left half, where x + y < 0,
            // is drawn four ramp steps brighter, Space(10) against Space(6).
            b.Clear(SpaceRtsPalette.Black);
            // A ringed planet mark above the publisher line.
            for (int y = -40; y <= 40; y++)
                for (int x = -40; x <= 40; x++)
                    if (x * x + y * y <= 1600) b.Put(Mid + x, 190 + y, Space(6 + (x + y < 0 ? 4 : 0)));
            // Two stacked lines through the disc's middle form the ring, the lower one shorter and
            // dimmer.
            b.HLine(Mid - 70, 196, 140, Console(12));
            b.HLine(Mid - 64, 198, 128, Console(8));
        }

        /// <summary>The licence cover scaled up over a starfield; the title's own palette carries its colours.</summary>
        public static void DrawTitle(SpaceRtsBlitter b)
        {
            var art = LicenceCover_SpaceRts.Art;
            DrawStars(b);
            // Centred horizontally: a cover 40 pixels wide is 320 pixels tall after scaling by 8,
            // so it starts at Mid - 160.
            art.Blit(b.Pixels, W, H, Mid - art.Width * TitleArtScale / 2, TitleArtY, TitleArtScale, false, TitleRemap());
        }

        static byte[] TitleRemap()
        {
            if (titleRemap == null)
            {
                var art = LicenceCover_SpaceRts.Art;
                // Cover colours from index 2 land in slots from 16 up; 0 and 1 stay clear and black.
                var remap = new byte[art.PaletteCount];
                remap[1] = SpaceRtsPalette.Black;
                for (int source = 2; source < art.PaletteCount; source++) remap[source] = (byte)(TitleCoverBase + source - 2);
                titleRemap = remap;
            }
            return titleRemap;
        }

        /// <summary>The shared palette with the cover's colours in the slots the title remap uses.</summary>
        public static Color32[] TitlePalette()
        {
            if (titlePalette == null)
            {
                var art = LicenceCover_SpaceRts.Art;
                // A copy of the shared colours, so the cover's colours never overwrite the palette
                // the other screens use.
                var colors = (Color32[])SpaceRtsPalette.Colors.Clone();
                var remap = TitleRemap();
                for (int source = 2; source < art.PaletteCount; source++) colors[remap[source]] = art.PaletteColor(source);
                titlePalette = colors;
            }
            return titlePalette;
        }

        public static void DrawMainMenu(SpaceRtsBlitter b, int rows, int selected)
        {
            DrawStars(b);
            // The panel grows by 36 per row, and the first row sits 20 pixels below its top; four
            // rows make a panel 168 high.
            Panel(b, MenuRowX - 24, 196, 240, 24 + rows * 36);
            for (int i = 0; i < rows; i++) Row(b, MenuRowX, 216 + i * 36, 192, i == selected, true);
        }

        public static void DrawControls(SpaceRtsBlitter b)
        {
            DrawStars(b);
            DrawControlsPanel(b);
        }

        public static void DrawControlsPanel(SpaceRtsBlitter b)
        {
            Panel(b, ControlsPanelX, 96, 528, 352);
            b.HLine(ControlsPanelX + 20, 138, 488, Console(12));
            Row(b, ControlsBackX, 412, 128, true, true);
        }

        /// <summary>The setup rows (a padlock on each locked one) and the chosen map's preview with both start sites.</summary>
        public static void DrawSetup(SpaceRtsBlitter b, int selected, int mapIndex, SpaceRtsFaction faction,
            bool factionLocked, bool mapLocked, bool difficultyLocked, bool startEnabled)
        {
            DrawStars(b);
            Panel(b, SetupRowX - 16, 60, 352, 300);
            // Rows 0 to 2 are the options that can be locked; row 3 is START and row 4 is BACK,
            // and neither gets a padlock.
            bool[] locked = { factionLocked, mapLocked, difficultyLocked };
            for (int i = 0; i < 5; i++)
            {
                int y = SetupRowTop(i);
                // A disabled START keeps the dim face even while selected, because the disabled
                // check wins in Row.
                Row(b, SetupRowX, y, 320, i == selected, i != 3 || startEnabled);
                if (i < 3 && locked[i]) Padlock(b, SetupRowX + 300, y + 8);
            }
            Panel(b, SetupRightX, 60, 232, 272);
            byte[] preview = MapPreview(mapIndex, faction);
            // An out-of-range map index gives no preview, so the right panel stays empty.
            if (preview != null) b.Blit(preview, PreviewSize, PreviewSize, SetupRightX + 20, 76, false);
        }

        public static void DrawPauseMenu(SpaceRtsBlitter b, int rows, int selected)
        {
            Panel(b, PausePanelX, 128, 240, 100 + rows * 36);
            for (int i = 0; i < rows; i++) Row(b, PauseRowX, 172 + i * 36, 200, i == selected, true);
        }

        /// <summary>The cheats page: the pause panel with BACK in the fourth row.</summary>
        public static void DrawCheatsPage(SpaceRtsBlitter b, bool backSelected)
        {
            // Sized as the pause panel with four rows, so the page lines up with it; only BACK is
            // drawn, and the labels above it come from the view.
            Panel(b, PausePanelX, 128, 240, 100 + 4 * 36);
            Row(b, PauseRowX, 172 + 3 * 36, 200, backSelected, true);
        }

        /// <summary>The emblem of the winning side on the left, the stat sheet on the right.</summary>
        public static void DrawResult(SpaceRtsBlitter b, SpaceRtsFaction emblem, bool continueSelected)
        {
            DrawStars(b);
            Panel(b, ResultLeftX, 96, 192, 268);
            for (int y = -48; y <= 48; y++)
                for (int x = -48; x <= 48; x++)
                {
                    // Thalassin gets a disc (x² + y² up to 48², which is 2304); any other faction
                    // gets a diamond, since 48(|x| + |y|) ≤ 2304 means |x| + |y| ≤ 48.
                    int d = emblem == SpaceRtsFaction.Thalassin ? x * x + y * y : 48 * (Math.Abs(x) + Math.Abs(y));
                    // The step falls from 8 at the centre to 2 at the edge; on the disc, x = 24, y
                    // = 0 gives d = 576 and 8 - 576·6/2304 = 7 after integer division.
                    if (d <= 2304) b.Put(ResultLeftX + 96 + x, 210 + y, Faction(emblem, 8 - d * 6 / 2304));
                }
            Panel(b, ResultRightX, 96, ResultOpponentX + 84 - ResultRightX, 290);
            // Shaded stripes behind every other stat line (i = 0, 2, 4, 6 gives y 138, 198, 258,
            // 318), with an 8-pixel margin on each side of the panel.
            for (int i = 0; i < 8; i += 2) b.FillRect(ResultRightX + 8, 140 + i * 30 - 2, ResultOpponentX + 68 - ResultRightX, 26, Console(3));
            Row(b, ContinueX, 428, 128, continueSelected, true);
        }

        /// <summary>The map's terrain scaled into the preview square, start sites in the two side colours.</summary>
        static byte[] MapPreview(int mapIndex, SpaceRtsFaction human)
        {
            if (mapIndex < 0 || mapIndex >= previews.Length) return null;
            if (previews[mapIndex] == null)
            {
                var def = SpaceRtsMaps.ByIndex(mapIndex);
                var pixels = new byte[PreviewSize * PreviewSize];
                // Whole-number scale from the larger side: a 64-tile map gives 192 / 64 = 3 and
                // fills the square exactly, and any map over 192 tiles falls to scale 1 and is cut
                // off.
                int scale = Math.Max(1, PreviewSize / Math.Max(def.Width, def.Height));
                for (int y = 0; y < PreviewSize; y++)
                    for (int x = 0; x < PreviewSize; x++)
                    {
                        int tx = x / scale, ty = y / scale;
                        pixels[y * PreviewSize + x] = tx < def.Width && ty < def.Height
                            ? SpaceRtsTiles.MinimapColour((SpaceRtsTerrain)SpaceRtsSimGrid.CentreLayer(def.Corners, def.Width, tx, ty))
                            : SpaceRtsPalette.Black;
                    }
                for (int n = 0; n < def.NodeCount; n++)
                    Fill(pixels, def.NodeTileX[n] * scale, def.NodeTileY[n] * scale, scale, SpaceRtsTiles.Cr(8));
                previews[mapIndex] = pixels;
            }
            // Copied, so the start-site marks never reach the cached picture.
            var result = (byte[])previews[mapIndex].Clone();
            var map = SpaceRtsMaps.ByIndex(mapIndex);
            int s = Math.Max(1, PreviewSize / Math.Max(map.Width, map.Height));
            SpaceRtsFaction other = human == SpaceRtsFaction.Thalassin ? SpaceRtsFaction.Veiled : SpaceRtsFaction.Thalassin;
            for (int p = 0; p < 2; p++)
                Fill(result, map.StartTileX[p] * s, map.StartTileY[p] * s, 4 * s, Faction(p == 0 ? human : other, 10));
            return result;
        }

        static void Fill(byte[] pixels, int x, int y, int size, byte ink)
        {
            // Writes that would run past the right or bottom of the preview stop at PreviewSize.
            for (int yy = y; yy < Math.Min(PreviewSize, y + size); yy++)
                for (int xx = x; xx < Math.Min(PreviewSize, x + size); xx++)
                    pixels[yy * PreviewSize + xx] = ink;
        }

        static void DrawStars(SpaceRtsBlitter b)
        {
            b.Clear(Space(0));
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // The hash of each pixel with a fixed seed gives the same stars on every
                    // frame; about one pixel in 173 is a star, and its brightness of step 4 to 13
                    // comes from the hash's upper bits.
                    uint h = SpaceRtsTiles.Hash(x, y, 17);
                    if (h % 173u == 0u) b.Put(x, y, Space(4 + (int)(h >> 20) % 10));
                }
        }

        static void Panel(SpaceRtsBlitter b, int x, int y, int w, int h)
        {
            // A one-pixel black outline just outside the console box separates it from the stars.
            b.RectOutline(x - 1, y - 1, w + 2, h + 2, SpaceRtsPalette.Black);
            b.ConsoleBox(x, y, w, h, 2, false);
        }

        static void Row(SpaceRtsBlitter b, int x, int y, int w, bool selected, bool enabled)
        {
            // Disabled wins over selected; the faces are steps 2, 10 and 6.
            byte face = !enabled ? Console(2) : selected ? Console(10) : Console(6);
            // Rows are 28 pixels tall, so the 36-pixel pitch used by the callers leaves an 8-pixel
            // gap.
            b.Bevel(x, y, w, 28, 2, selected, face, Console(13), Console(1));
        }

        static void Padlock(SpaceRtsBlitter b, int x, int y)
        {
            // The shackle is an 8 by 6 outline; the 12 by 8 body overlaps its bottom row at y + 5,
            // and a black dot near the body's centre is the keyhole.
            b.RectOutline(x + 2, y, 8, 6, Console(14));
            b.FillRect(x, y + 5, 12, 8, Console(14));
            b.Put(x + 6, y + 8, SpaceRtsPalette.Black);
        }
    }
}
