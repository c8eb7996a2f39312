using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Liga 98 2.0 video-game layer around the presentation surface.
    ///
    /// This class only COMPOSES. Every rectangle comes from
    /// <see cref="Liga98ScreenLayout"/>, so the art and the input cannot
    /// disagree about where something is.
    /// </summary>
    public static class Liga98HudArt
    {
        /// <summary>
        /// Layers are painted back to front: shadow, outline body, top bands, team chips, score
        /// panel, clock plate. Reordering them lets a later fill cover an earlier one.
        /// </summary>
        public static void DrawScoreStrip(Dunk98Raster r, Liga98Kit homeKit, Liga98Kit awayKit)
        {
            Liga98UiRect strip = Liga98ScreenLayout.StripBox();

            // Hard drop shadow: a flat offset silhouette with no blur.
            r.FillRect(strip.X + 2, strip.Y + 2, strip.W, strip.H, Liga98UiColors.Shadow);
            // This is the shadow's own rectangle, so only the shadow's 2px right and bottom
            // margins stay visible.
            r.FillRect(strip.X, strip.Y, strip.W, strip.H, Liga98UiColors.Outline);

            // 1px LOGO_BLUE band then a 1px crimson stripe under it.
            r.FillRect(strip.X, strip.Y, strip.W, 1, Liga98UiColors.LogoBlue);
            r.FillRect(strip.X, strip.Y + 1, strip.W, 1, Liga98Palette.Crimson);

            // One chip per team: the shirt is the colour.
            for (int team = 0; team < 2; team++)
                Liga98ScreenArt.KitChip(r, Liga98ScreenLayout.StripChip(team), team == 0 ? homeKit : awayKit);

            Liga98UiRect s = Liga98ScreenLayout.StripScore();
            r.FillRect(s.X, s.Y, s.W, s.H, Liga98UiColors.Panel);

            // The clock sits on a crimson plate.
            Liga98UiRect c = Liga98ScreenLayout.StripClock();
            r.FillRect(c.X, c.Y, c.W, c.H, Liga98Palette.Crimson);
        }

        /// <summary>
        /// A cameraHalf of zero or less hides the camera brackets. Positions are world units
        /// centred on the middle of the pitch.
        /// </summary>
        public static void DrawRadar(Dunk98Raster r, Liga98RenderState s, Color32 homeDot, Color32 awayDot,
                                     float cameraX, float cameraHalf)
        {
            float len = s.PitchLength;
            float wid = s.PitchWidth;

            // The radar is the map of the whole pitch, so the box keeps the
            // pitch's proportions.
            Liga98UiRect b = Liga98ScreenLayout.Radar(r.Width, len, wid);

            // A 2px outline ring and then a 1px grass margin, both outside the box the dots are
            // clamped into.
            r.FillRect(b.X - 2, b.Y - 2, b.W + 4, b.H + 4, Liga98UiColors.Outline);
            r.FillRect(b.X - 1, b.Y - 1, b.W + 2, b.H + 2, Liga98UiColors.RadarGrass);

            Color32 line = Liga98UiColors.RadarLine;
            Frame(r, b.X, b.Y, b.W, b.H, line);
            int mid = b.X + b.W / 2;
            r.FillRect(mid, b.Y, 1, b.H, line);

            // The centre circle is drawn with the same mapping the players are
            // drawn with, so its radius is scaled by Px() like everything else.
            int midY = b.Y + b.H / 2;
            // A 105-unit pitch on a 105px box gives (int)(9.15 + 0.5) = 9px.
            int rx  = Px(9.15f, len, b.W);
            int steps = 24;
            for (int k = 0; k < steps; k++)
            {
                double a = k * Math.PI * 2.0 / steps;
                r.FillRect(mid + (int)Math.Round(Math.Cos(a) * rx),
                           midY + (int)Math.Round(Math.Sin(a) * rx), 1, 1, line);
            }

            // The len / 105 factor cancels Px's division by len, so the depth is always 16.5/105
            // of the box width, which is 17px on a 105px box. The area's width still follows the
            // pitch's width over its length.
            int boxLen = Px(16.5f * len / 105f, len, b.W);
            int boxWid = Px(40.3f * wid / 68f, len, b.W);

            // Penalty areas as four walls sharing corner pixels.
            Frame(r, b.X, midY - boxWid / 2, boxLen + 1, boxWid, line);
            // Mirrored, so the right wall lands on b.Right - 1, the frame's own right column.
            Frame(r, b.Right - 1 - boxLen, midY - boxWid / 2, boxLen + 1, boxWid, line);

            // CAMERA WINDOW: brackets above and below the radar mark the part of
            // the pitch the screen shows.
            if (cameraHalf > 0f)
            {
                // MapX clamps, so a window running past a goal line still brackets at the radar
                // edge.
                int x0 = MapX(cameraX - cameraHalf, len, b);
                int x1 = MapX(cameraX + cameraHalf, len, b);
                Color32 cam = Liga98Palette.PaleGrey;
                // Each bracket is 3px wide. The x1 brackets start two pixels left so that they end
                // on x1.
                r.FillRect(x0, b.Y - 2, 3, 1, cam);
                r.FillRect(x0, b.Bottom + 1, 3, 1, cam);
                r.FillRect(x1 - 2, b.Y - 2, 3, 1, cam);
                r.FillRect(x1 - 2, b.Bottom + 1, 3, 1, cam);
            }

            for (int i = 0; i < s.PlayerCount; i++)
            {
                int dotX = MapX(s.X[i], len, b);
                int dotY = MapY(s.Z[i], wid, b);

                // The 4x4 ring surrounds the 2x2 dot, and the dot is painted after it so the ring
                // never covers the dot.
                if (i == s.Controlled)
                    Frame(r, dotX - 2, dotY - 2, 4, 4, Liga98Palette.Yellow);
                r.FillRect(dotX - 1, dotY - 1, 2, 2, s.Team[i] == 0 ? homeDot : awayDot);
            }

            // The ball is drawn after the players so it stays on top of any dot.
            if (s.BallVisible)
            {
                int dotX = MapX(s.BallX, len, b);
                int dotY = MapY(s.BallZ, wid, b);
                r.FillRect(dotX - 1, dotY - 1, 2, 2, Liga98Palette.White);
            }
        }

        public static void DrawPowerBar(Dunk98Raster r, float power01)
        {
            if (power01 < 0f)
                return;   // no meter driven - nothing to draw

            Liga98UiRect meter = Liga98ScreenLayout.PowerBar(r.Width);
            // Adding 0.999 rounds up, so any power above zero lights a unit: 0.01 gives 1, 0.5
            // gives 5 and 0.51 gives 6.
            int fill = (int)(power01 * 10f + 0.999f);
            fill = fill < 0 ? 0 : fill > 10 ? 10 : fill;
            WordPlate(r, Liga98ScreenLayout.PowerWord(r.Width));
            BarBox(r, meter);

            // The inner width W - 2 is split into ten units, each leaving a 1px gap. A 62px meter
            // gives 6px units, and any leftover pixels stay outline on the right.
            int unitWidth = (meter.W - 2) / 10;
            for (int u = 0; u < 10; u++)
            {
                // The last two units are the crimson danger band, the two before
                // them yellow; unlit units are deep panel.
                Color32 c = u >= fill ? Liga98UiColors.PanelDeep
                          : u >= 8 ? Liga98Palette.Crimson
                          : u >= 6 ? Liga98Palette.Yellow
                          : Liga98Palette.White;
                // Each unit starts 2px down to clear the blue band and stops 1px above the bottom
                // edge.
                r.FillRect(meter.X + 2 + u * unitWidth, meter.Y + 2, unitWidth - 1, meter.H - 3, c);
            }
        }

        public static void DrawStaminaBar(Dunk98Raster r, float stamina01)
        {
            if (stamina01 < 0f)
                return;

            Liga98UiRect bar = Liga98ScreenLayout.StaminaBar(r.Width);
            int fill = (int)(stamina01 * 10f + 0.999f);
            fill = fill < 0 ? 0 : fill > 10 ? 10 : fill;
            WordPlate(r, Liga98ScreenLayout.StaminaWord(r.Width));
            BarBox(r, bar);

            int unitWidth = (bar.W - 2) / 10;
            for (int u = 0; u < 10; u++)
            {
                // Unlike the power meter, the whole lit bar changes colour. At three units or
                // fewer, meaning stamina at or below about 0.3, every lit unit is crimson.
                Color32 c = u >= fill ? Liga98UiColors.PanelDeep
                          : fill <= 3 ? Liga98Palette.Crimson
                          : Liga98UiColors.LogoBlueLight;
                r.FillRect(bar.X + 2 + u * unitWidth, bar.Y + 2, unitWidth - 1, bar.H - 3, c);
            }
        }

        /// <summary>The full-time sign: a crimson plate with a white inner frame,
        /// an outline ring and a hard shadow under it.</summary>
        public static void DrawFullTimeSign(Dunk98Raster r)
        {
            Liga98UiRect plate = Liga98ScreenLayout.FullTimeSign(r.Width);
            Liga98UiRect frame = plate.Grow(6);
            // The shadow is offset 3px, and the outline ring sits 2px outside the frame.
            r.FillRect(frame.X + 3, frame.Y + 3, frame.W, frame.H, Liga98UiColors.Shadow);
            r.FillRect(frame.X - 2, frame.Y - 2, frame.W + 4, frame.H + 4, Liga98UiColors.Outline);
            r.FillRect(frame.X, frame.Y, frame.W, frame.H, Liga98Palette.Crimson);
            r.FillRect(frame.X, frame.Y, frame.W, 1, Liga98UiColors.CrimsonLight);
            r.FillRect(frame.X, frame.Bottom - 2, frame.W, 2, Liga98Palette.CrimsonDark);
            // The white frame is inset 3px from every edge.
            Frame(r, frame.X + 3, frame.Y + 3, frame.W - 6, frame.H - 6, Liga98Palette.White);
        }

        public static void DrawSign(Dunk98Raster r)
        {
            // A bevelled panel frame with a crimson top line around a flat panel plate.
            Liga98UiRect plate = Liga98ScreenLayout.Sign(r.Width);
            Liga98UiRect frame = plate.Grow(2);
            r.FillRect(frame.X + 2, frame.Y + 2, frame.W, frame.H, Liga98UiColors.Shadow);
            r.FillRect(frame.X - 1, frame.Y - 1, frame.W + 2, frame.H + 2, Liga98UiColors.Outline);
            // The bevel is painted first, then the crimson line just inside its top edge, then the
            // plate is repainted flat. This way the bevel only shows in the margin Grow adds.
            r.BevelBox(frame.X, frame.Y, frame.W, frame.H, Liga98UiColors.Panel, Liga98UiColors.PanelLight, Liga98UiColors.PanelDeep);
            r.FillRect(frame.X + 1, frame.Y + 1, frame.W - 2, 1, Liga98Palette.Crimson);
            r.FillRect(plate.X, plate.Y, plate.W, plate.H, Liga98UiColors.Panel);
        }

        private static void BarBox(Dunk98Raster r, Liga98UiRect b)
        {
            r.FillRect(b.X + 2, b.Y + 2, b.W, b.H, Liga98UiColors.Shadow);
            r.FillRect(b.X, b.Y, b.W, b.H, Liga98UiColors.Outline);
            r.FillRect(b.X, b.Y, b.W, 1, Liga98UiColors.LogoBlue);
        }

        // The one WORD on each meter, on a panel plate - never a symbolic glyph.
        public static void DrawTagPlate(Dunk98Raster r, Liga98UiRect tag) { WordPlate(r, tag); }

        private static void WordPlate(Dunk98Raster r, Liga98UiRect t)
        {
            Liga98UiRect p = t.Grow(1);
            r.FillRect(p.X - 1, p.Y - 1, p.W + 2, p.H + 2, Liga98UiColors.Outline);
            r.FillRect(p.X, p.Y, p.W, p.H, Liga98UiColors.Panel);
        }

        /// <summary>Stamina as a pip beside the controlled player: three segments,
        /// white while more than a third is left, crimson on the last third.</summary>
        public static void DrawStaminaPip(Dunk98Raster r, Liga98RenderState s, float stamina01)
        {
            int k = s.Controlled;
            // A Controlled index outside the player range means there is no pip.
            if (k < 0 || k >= s.PlayerCount)
                return;
            float x, y;
            // A position that fails to project draws nothing.
            if (!r.Project(new Dunk98Vec3(s.X[k], 2.45f, s.Z[k]), out x, out y))
                return;

            int px = (int)x + 5, py = (int)y - 8;
            // This rounds up like the meters: 0.34 gives 2 lit segments, and exactly 0 gives none.
            int lit = (int)(stamina01 * 3f + 0.999f);
            lit = lit < 0 ? 0 : lit > 3 ? 3 : lit;
            // The 4x11 outline surrounds the three 2x2 segments at rows 0, 3 and 6.
            r.FillRect(px - 1, py - 1, 4, 11, Liga98UiColors.Outline);
            for (int seg = 0; seg < 3; seg++)
            {
                // seg 0 = TOP = the last third - the segment that goes first.
                Color32 c = (2 - seg) >= lit ? Liga98UiColors.PanelDeep
                          : lit == 1 ? Liga98Palette.Crimson : Liga98Palette.White;
                r.FillRect(px, py + seg * 3, 2, 2, c);
            }
        }

        private static int Px(float units, float pitchLength, int width)
        {
            // This rounds half up by truncation, which is correct only for non-negative values.
            return (int)(units / pitchLength * width + 0.5f);
        }

        /// <summary>World position -> radar pixel, clamped so a dot never leaves
        /// the radar box.</summary>
        private static int MapX(float x, float len, Liga98UiRect b)
        {
            // x runs from -len/2 to +len/2, mapping to b.X and b.X + W - 1. For example, x = 0 on
            // a 106px box lands 53px in.
            int px = b.X + (int)((x / len + 0.5f) * (b.W - 1) + 0.5f);
            return px < b.X ? b.X : px > b.Right - 1 ? b.Right - 1 : px;
        }

        private static int MapY(float z, float wid, Liga98UiRect b)
        {
            // z is flipped so that positive z is drawn toward the top, and +wid/2 maps to b.Y.
            int py = b.Y + (int)((0.5f - z / wid) * (b.H - 1) + 0.5f);
            return py < b.Y ? b.Y : py > b.Bottom - 1 ? b.Bottom - 1 : py;
        }

        /// <summary>
        /// Four 1px walls whose corner pixels are painted twice.
        /// </summary>
        private static void Frame(Dunk98Raster r, int x, int y, int w, int h, Color32 c)
        {
            r.FillRect(x, y, w, 1, c);
            r.FillRect(x, y + h - 1, w, 1, c);
            r.FillRect(x, y, 1, h, c);
            r.FillRect(x + w - 1, y, 1, h, c);
        }
    }
}
