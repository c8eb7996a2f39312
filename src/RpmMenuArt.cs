using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The menu pieces: the boot backdrop with the publisher's mark, the raised panel behind a
    /// selectable line, the blinking cursor beside the selected one, and the lamp bars of the
    /// car stats.
    /// </summary>
    public static class RpmMenuArt
    {
        public const int StatBarHeight = 8;
        public const int CursorBlinkFrames = 16;
        public const int StatLamps = 10;

        /// <summary>
        /// Black, with the mark (a ringed disc and a road stripe through it) centred on the boot
        /// mark point. The ring's stripe runs in from the right over the first second.
        /// </summary>
        public static void DrawBackdrop(Dunk98Raster r, int variant, int frame)
        {
            int w = r.Width;
            r.FillRect(0, 0, w, RpmUiLayout.Height, RpmUiColors.Black);
            RpmUiLayout.BootMark(w, out int cx, out int cy);
            RpmUiDraw.Ellipse(r, cx, cy, 34, 34, variant == 0 ? RpmUiColors.Hero : RpmUiColors.Teal);
            RpmUiDraw.Ellipse(r, cx, cy, 28, 28, RpmUiColors.Black);
            RpmUiDraw.Ellipse(r, cx, cy, 22, 22, RpmUiColors.Navy);
            int reach = System.Math.Min(frame, 60) * (w / 2 + 40) / 60;
            r.FillRect(w - reach, cy - 3, reach, 6, RpmUiColors.Ice);
            r.FillRect(w - reach, cy + 3, reach, 1, RpmUiColors.IceBlue);
        }

        public static void DrawPanel(Dunk98Raster r, int x, int y, int w, int h, bool selected)
        {
            r.FillRect(x + 2, y + 2, w, h, RpmUiColors.Black);
            if (selected)
                r.BevelBox(x, y, w, h, RpmUiColors.Hero, RpmUiColors.HeroLight, RpmUiColors.Black);
            else
                r.BevelBox(x, y, w, h, RpmUiColors.Teal, RpmUiColors.TealLight, RpmUiColors.TealDark);
        }

        /// <summary>A small arrow pointing right with its tip at (x, y); it blinks off a quarter of the time.</summary>
        public static void DrawCursor(Dunk98Raster r, int x, int y, int frame)
        {
            if (frame % CursorBlinkFrames >= CursorBlinkFrames * 3 / 4) return;
            for (int i = 0; i < 5; i++)
                r.FillRect(x - 5 + i, y - (4 - i), 1, 2 * (4 - i) + 1, RpmUiColors.Yellow);
        }

        /// <summary>
        /// Ten lamps across the width, the first `segments` lit: teal through yellow to red as they
        /// rise.
        /// </summary>
        public static void DrawStatBar(Dunk98Raster r, int x, int y, int w, int segments)
        {
            int max = StatLamps;
            int pitch = System.Math.Max(2, w / max);
            r.FillRect(x - 1, y - 1, pitch * max + 1, StatBarHeight + 2, RpmUiColors.Black);
            for (int i = 0; i < max; i++)
            {
                Color32 lit = i < max / 2 ? RpmUiColors.TealLight : i < max - 2 ? RpmUiColors.Yellow : RpmUiColors.HeroLight;
                r.FillRect(x + i * pitch, y, pitch - 1, StatBarHeight, i < segments ? lit : RpmUiColors.GreyDark);
            }
        }
    }
}
