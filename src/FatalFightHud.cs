/*
 * Draws the fight HUD from a FatalFightHudState onto a FatalFightRaster each time Draw is called.
 * Draw derives the bar width from the raster width, places both health bars, the names, the win
 * pips and the clock around a centre gap, then adds the round banner if one applies. Text goes
 * through DrawText and Measure, a 3x5 block font with a one-pixel drop shadow. FatalFightScreenArt
 * also uses these two to draw its wordmark.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Draws the fight HUD over the picture: both health bars with their lag, the names, the
    /// round wins, the clock and the round banner, in a small block font of its own.
    /// </summary>
    public static class FatalFightHud
    {
        private const int BarTop = 8;
        private const int BarHeight = 8;
        private const int Margin = 8;
        private const int ClockWidth = 36;
        private const int Scale = 2;

        private static readonly Color32 Health = FatalFightPalette.Rgb(232, 200, 40);
        private static readonly Color32 Lag = FatalFightPalette.Blood;
        private static readonly Color32 Empty = FatalFightPalette.Rgb(40, 24, 24);
        private static readonly Color32 Ink = FatalFightPalette.StoneWhite;
        private static readonly Color32 Pip = FatalFightPalette.LetterPale;

        // 3x5 glyphs, one string of 15 cells per character, read row by row.
        private const string Glyphs = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ!.-";
        /// <summary>
        /// Entry i is the glyph for Glyphs[i], so both tables must keep the same order and length.
        /// </summary>
        private static readonly string[] Cells =
        {
            "...............", "####.##.##.####", ".#.##..#..#.###", "###..#####..###",
            "###..####..####", "#.##.####..#..#", "####..###..####", "####..####.####",
            "###..#..#..#..#", "####.#####.####", "####.####..####", ".#.#.#####.##.#",
            "##.#.###.#.###.", "####..#..#..###", "##.#.##.##.###.", "####..####..###",
            "####..####..#..", "####..#.##.####", "#.##.#####.##.#", "###.#..#..#.###",
            "..#..#..##.####", "#.##.###.#.##.#", "#..#..#..#..###", "#.########.##.#",
            "##.#.##.##.##.#", "####.##.##.####", "####.#####..#..", "####.##.####..#",
            "####.###.#.##.#", "####..###..####", "###.#..#..#..#.", "#.##.##.##.####",
            "#.##.##.##.#.#.", "#.##.########.#", "#.##.#.#.#.##.#", "#.##.#.#..#..#.",
            "###..#.#.#..###", ".#..#..#.....#.", ".............#.", "......###......",
        };

        public static void Draw(FatalFightRaster raster, FatalFightHudState hud)
        {
            int width = raster.Width;
            // Leaves a ClockWidth gap between the bars. For example, a 320-wide raster gives (320
            // - 36) / 2 - 8 = 134, so the left bar spans 8..142 and the right bar 178..312.
            int barWidth = (width - ClockWidth) / 2 - Margin;
            DrawBar(raster, Margin, barWidth, hud.Health1, hud.Lag1, false);
            DrawBar(raster, width - Margin - barWidth, barWidth, hud.Health2, hud.Lag2, true);

            DrawText(raster, hud.Name1, Margin, BarTop + BarHeight + 3, 1);
            int name2 = Measure(hud.Name2, 1);
            DrawText(raster, hud.Name2, width - Margin - name2, BarTop + BarHeight + 3, 1);

            // Left pips start at the bar's inner end and step leftward; right pips start just
            // inside the right bar and step rightward, so both sets grow away from the clock.
            DrawPips(raster, hud.Wins1, hud.WinsNeeded, Margin + barWidth - 6, -8);
            DrawPips(raster, hud.Wins2, hud.WinsNeeded, width - Margin - barWidth + 1, 8);

            // A negative timer shows as 0.
            string clock = (hud.Timer < 0 ? 0 : hud.Timer).ToString();
            DrawText(raster, clock, width / 2 - Measure(clock, Scale) / 2, BarTop - 2, Scale);

            string banner = BannerText(hud);
            if (banner != null)
            {
                // The banner is drawn at twice the clock's scale, centred horizontally at a fixed
                // height.
                DrawText(raster, banner, width / 2 - Measure(banner, Scale * 2) / 2, 90, Scale * 2);
            }
        }

        private static string BannerText(FatalFightHudState hud)
        {
            switch (hud.Banner)
            {
                case FatalFightBanner.Round: return "ROUND " + hud.BannerRound;
                case FatalFightBanner.Fight: return "FIGHT!";
                case FatalFightBanner.Ko: return "K.O.";
                case FatalFightBanner.TimeOver: return "TIME OVER";
                // Any other banner value, including a no-banner state, yields null and Draw skips
                // the banner.
                default: return null;
            }
        }

        // Each bar keeps its health at the screen's edge and empties toward the clock.
        private static void DrawBar(FatalFightRaster raster, int x, int w, float health, float lag, bool fromRight)
        {
            raster.FillRect(x - 1, BarTop - 1, w + 2, BarHeight + 2, FatalFightPalette.Outline);
            raster.FillRect(x, BarTop, w, BarHeight, Empty);
            // Both fractions are clamped and rounded to whole pixels; health 0.5 over 134 pixels
            // gives 67.
            int lagW = (int)(Dunk98Util.Clamp01(lag) * w + 0.5f);
            int healthW = (int)(Dunk98Util.Clamp01(health) * w + 0.5f);
            // The lag is filled first and health on top, so the lag colour shows only where lag
            // exceeds health.
            raster.FillRect(fromRight ? x + w - lagW : x, BarTop, lagW, BarHeight, Lag);
            raster.FillRect(fromRight ? x + w - healthW : x, BarTop, healthW, BarHeight, Health);
        }

        private static void DrawPips(FatalFightRaster raster, int wins, int needed, int x, int step)
        {
            for (int i = 0; i < needed; i++)
            {
                int px = x + i * step;
                raster.FillRect(px, BarTop + BarHeight + 3, 5, 5, FatalFightPalette.Outline);
                // The outline square is always drawn for each needed win; the inner fill appears
                // only for wins already earned.
                if (i < wins) raster.FillRect(px + 1, BarTop + BarHeight + 4, 3, 3, Pip);
            }
        }

        internal static int Measure(string text, int scale)
        {
            // Each glyph takes 3 columns plus a 1-column gap, and the trailing gap is dropped.
            // "K.O." at scale 4 measures (16 - 1) * 4 = 60.
            return text == null || text.Length == 0 ? 0 : (text.Length * 4 - 1) * scale;
        }

        internal static void DrawText(FatalFightRaster raster, string text, int x, int y, int scale)
        {
            if (text == null) return;
            for (int i = 0; i < text.Length; i++)
            {
                int glyph = Glyphs.IndexOf(char.ToUpperInvariant(text[i]));
                // Characters missing from Glyphs fall back to the first entry, the one for a
                // space. Lower case is matched through upper case.
                string cells = Cells[glyph < 0 ? 0 : glyph];
                for (int c = 0; c < 15; c++)
                {
                    if (cells[c] != '#') continue;
                    int gx = x + (i * 4 + c % 3) * scale, gy = y + c / 3 * scale;
                    // The outline square is offset one pixel down and right under the ink, which
                    // gives each lit cell a drop shadow.
                    raster.FillRect(gx + 1, gy + 1, scale, scale, FatalFightPalette.Outline);
                    raster.FillRect(gx, gy, scale, scale, Ink);
                }
            }
        }
    }
}
