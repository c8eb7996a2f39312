/*
 * Holds score-bug inputs and paints the scoreboard as fixed pixel boxes at (8, 8). The layout is a
 * 62x23 team panel and a 31x23 clock panel with period lamps, plus a 15x11 shot clock two pixels
 * to their right. Each group sits on a dark rectangle offset by one pixel. Every element is drawn
 * with FillRect, BevelBox, Text or Number, none of which touch depth, so Draw has to run after all
 * scene geometry, as Render does.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // Broadcast-only live data. Its defaults draw nothing, so every other Dunk98Renderer
    // caller is unaffected; CafeScreen fills it from the running match every LateUpdate.
    public sealed class Dunk98ScoreBugState
    {
        public int HomeScore;
        public int AwayScore;
        public int ClockSeconds;
        public string HomeAbbreviation = "HOM";
        public string AwayAbbreviation = "AWY";
        public Color32 HomeColor = Dunk98Texture.Rgb(0x28, 0x3C, 0xA0);
        public Color32 HomeText = Dunk98Texture.Rgb(0xFF, 0xFF, 0xFF);
        public Color32 AwayColor = Dunk98Texture.Rgb(0xA0, 0x1E, 0x1E);
        public Color32 AwayText = Dunk98Texture.Rgb(0xFF, 0xFF, 0xFF);
        /// <summary>
        /// Values 1 to 4 light the quarter lamps; anything above 4 shows "OT".
        /// </summary>
        public int Period = 1;
        /// <summary>
        /// Drawn in the urgent colour at 5 or below.
        /// </summary>
        public int ShotClock = 24;
        public int Possession = -1;         // -1 none / 0 HOME / 1 AWAY
    }

    // The screen-space scoreboard overlay: two team rows with scores, the game clock,
    // period lamps and the shot clock.
    public static class Dunk98ScoreBug
    {
        private static readonly Color32 Face = Dunk98Texture.Rgb(0x16, 0x1A, 0x3A);
        private static readonly Color32 Light = Dunk98Texture.Rgb(0x5C, 0x64, 0xA0);
        private static readonly Color32 Dark = Dunk98Texture.Rgb(0x06, 0x06, 0x12);
        private static readonly Color32 Digits = Dunk98Texture.Rgb(0xFA, 0xFA, 0xF4);
        private static readonly Color32 Clock = Dunk98Texture.Rgb(0xFC, 0xD6, 0x40);
        private static readonly Color32 LampOn = Dunk98Texture.Rgb(0xFC, 0xD6, 0x40);
        private static readonly Color32 LampPast = Dunk98Texture.Rgb(0x78, 0x68, 0x30);
        private static readonly Color32 LampOff = Dunk98Texture.Rgb(0x34, 0x38, 0x5A);
        private static readonly Color32 ShotFace = Dunk98Texture.Rgb(0x08, 0x08, 0x0A);
        private static readonly Color32 ShotDigits = Dunk98Texture.Rgb(0xFC, 0xA0, 0x28);
        private static readonly Color32 ShotUrgent = Dunk98Texture.Rgb(0xFA, 0x3C, 0x28);

        public const int Left = 8;
        public const int Top = 8;

        public static void Draw(Dunk98Raster raster, Dunk98ScoreBugState state)
        {
            int left = Left;
            int top = Top;

            // The 93-pixel width spans both the 62-pixel team panel and the 31-pixel clock panel.
            raster.FillRect(left + 1, top + 1, 93, 23, Dark);
            raster.BevelBox(left, top, 62, 23, Face, Light, Dark);
            DrawTeamRow(raster, left, top, state.HomeAbbreviation, state.HomeScore,
                state.HomeColor, state.HomeText, state.Possession == 0);
            // A one-pixel divider between the home row and the away row.
            raster.FillRect(left + 1, top + 11, 60, 1, Dark);
            DrawTeamRow(raster, left, top + 11, state.AwayAbbreviation, state.AwayScore,
                state.AwayColor, state.AwayText, state.Possession == 1);

            int mid = left + 62;
            raster.BevelBox(mid, top, 31, 23, Face, Light, Dark);
            // For example, 125 seconds shows as 2:05, with seconds padded to two digits.
            int minutes = state.ClockSeconds / 60;
            int seconds = state.ClockSeconds % 60;
            // The 3 matches the gaps used below (minutes to colon is 1, colon to seconds is 2); 11
            // is the space allowed for the seconds.
            int clockWidth = Dunk98Font.NumberWidth(minutes, 1, 1) + 3 + 11;
            int clockX = mid + (31 - clockWidth) / 2;
            raster.Number(clockX, top + 2, minutes, 1, Clock);
            int colonX = clockX + Dunk98Font.NumberWidth(minutes, 1, 1) + 1;
            raster.Text(colonX, top + 2, ":", Clock);
            raster.Number(colonX + 2, top + 2, seconds, 2, Clock);

            if (state.Period <= 4)
            {
                int lampX = mid + 4;
                for (int q = 0; q < 4; q++)
                {
                    // For example, period 3 shows lamps 1 and 2 as past, lamp 3 lit and lamp 4
                    // off; each lamp is 4 pixels wide, 6 apart.
                    Color32 color = q + 1 == state.Period ? LampOn : (q + 1 < state.Period ? LampPast : LampOff);
                    raster.FillRect(lampX + q * 6, top + 11 + 4, 4, 3, color);
                }
            }
            else
            {
                int otWidth = Dunk98Font.TextWidth("OT", 1);
                raster.Text(mid + (31 - otWidth) / 2, top + 11 + 2, "OT", LampOn);
            }

            int shotLeft = mid + 31 + 2;
            // The shot clock's own one-pixel-offset dark shadow, behind its bevel box.
            raster.FillRect(shotLeft + 1, top + 1, 15, 11, Dark);
            raster.BevelBox(shotLeft, top, 15, 11, ShotFace, Light, Dark);
            Color32 shotColor = state.ShotClock <= 5 ? ShotUrgent : ShotDigits;
            int shotWidth = Dunk98Font.NumberWidth(state.ShotClock, 1, 1);
            raster.Number(shotLeft + (15 - shotWidth) / 2, top + 2, state.ShotClock, 1, shotColor);
        }

        private static void DrawTeamRow(Dunk98Raster raster, int x, int y, string abbreviation,
            int score, Color32 chip, Color32 text, bool possession)
        {
            // The chip covers rows y+2 to y+9; its bottom row is then redrawn at 60% brightness.
            raster.FillRect(x + 2, y + 2, 23, 8, chip);
            raster.FillRect(x + 2, y + 9, 23, 1, Dunk98ArenaTextures.Scale(chip, 0.6f));
            // Centres the abbreviation in the 23-pixel chip using integer division.
            raster.Text(x + 2 + (23 - Dunk98Font.TextWidth(abbreviation, 1)) / 2, y + 2, abbreviation, text);
            // Right-aligns the score so it ends at x + 58, whatever its digit count.
            int noteX = x + 26 + 32 - Dunk98Font.NumberWidth(score, 1, 1);
            raster.Number(noteX, y + 2, score, 1, Digits);
            if (possession)
            {
                // Columns 5, 3 and 1 pixels tall form a small right-pointing arrow beside the
                // possessing team.
                int px = x + 28;
                raster.FillRect(px, y + 3, 1, 5, Clock);
                raster.FillRect(px + 1, y + 4, 1, 3, Clock);
                raster.FillRect(px + 2, y + 5, 1, 1, Clock);
            }
        }
    }
}
