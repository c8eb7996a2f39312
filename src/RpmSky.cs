/*
 * Paints the backdrop and the dashboard overlay into a Dunk98Raster. RpmSky clears depth, finds
 * the row where the camera's level heading projects, and fills 240 rows with banded sky, two hill
 * silhouettes and sea with hashed glints. Columns index hills and glints by world angle, so both
 * stay fixed in the world as the camera turns. RpmHudArt draws position, lap, times and countdown,
 * plus two round gauges whose dials are rendered into static pixel buffers, blitted each frame and
 * topped with needles. Screen y grows downward throughout.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The sky above the road and the sea below it, and two ridges of hills standing against the sky.
    /// The horizon row is where the camera projects the level direction ahead of it.
    /// </summary>
    public sealed class RpmSky
    {
        /// <summary>
        /// Hill tables and column angles split a full turn into 1024 steps of about 0.35 degrees;
        /// masking with 1023 wraps any angle, negative ones included.
        /// </summary>
        private const int AngleSteps = 1024;
        private const int AngleMask = AngleSteps - 1;

        /// <summary>
        /// Heights in rows above the horizon, one per angle step; steps no ridge segment reaches
        /// stay 0.
        /// </summary>
        private readonly sbyte[] hillFar = new sbyte[AngleSteps];
        private readonly sbyte[] hillNear = new sbyte[AngleSteps];
        /// <summary>
        /// Per-column angle step, refilled by every Paint call and resized to the raster width.
        /// </summary>
        private int[] columnAngle = new int[0];

        public RpmSky() { Ridge(FarRidge, hillFar); Ridge(NearRidge, hillNear); }
        /// <summary>
        /// Points are (degrees, height) pairs, and each neighbouring pair is joined by a straight
        /// line over its angle steps, with degrees scaled by integer division. From 24,0 to 30,6
        /// the steps run 68 to 84, and step 76 gets t = 8/17 and height 3.
        /// </summary>
        private static void Ridge(int[] points, sbyte[] table)
        {
            // The k + 3 bound stops at the last pair, which has no successor.
            for (int k = 0; k + 3 < points.Length; k += 2)
            {
                int from = points[k] * AngleSteps / 360, to = points[k + 2] * AngleSteps / 360;
                for (int a = from; a < to; a++)
                {
                    float t = (float)(a - from) / (to - from);
                    table[a & AngleMask] = (sbyte)Math.Round(points[k + 1] + (points[k + 3] - points[k + 1]) * t);
                }
            }
        }
        public void Paint(Dunk98Raster raster)
        {
            // 240 rows are painted, and half of that, 120, is the middle row from which the
            // horizon offset is measured.
            int width = raster.Width, horizon = 240;
            UnityEngine.Color32[] color = raster.Color;
            // Depth is cleared to zero and the triangle count reset here, so Paint has to run
            // before anything else is drawn into the frame.
            Array.Clear(raster.Depth, 0, raster.Depth.Length);
            raster.TrianglesDrawn = 0;
            Dunk98Mat3 cam = raster.CameraAxes;
            // Heading of the camera's forward axis about the vertical, measured from +Z toward +X.
            float yaw = (float)Math.Atan2(cam.Az.X, cam.Az.Z);
            float horiz = (float)Math.Sqrt(cam.Az.X * cam.Az.X + cam.Az.Z * cam.Az.Z);
            // The forward axis flattened onto the ground plane and normalised, leaving only the
            // heading.
            var bankless = new Dunk98Vec3(cam.Az.X / horiz, 0f, cam.Az.Z / horiz);
            Dunk98Vec3 eye = cam.MulT(bankless);
            float focal = raster.Focal;
            // Projecting that level direction through the focal length gives the horizon row,
            // rounded to the nearest row.
            int eyeY = (int)Math.Floor(horizon * 0.5f - focal * eye.Y / eye.Z + 0.5f);
            // Reallocated only when the width changes.
            if (columnAngle.Length != width) { columnAngle = new int[width]; }
            float center = width * 0.5f;
            for (int x = 0; x < width; x++)
            {
                // A column's angle is the yaw plus the angle of its pixel centre off the view
                // axis, floored to a step and masked: at yaw 0 the column just left of centre
                // floors to -1 and wraps to 1023.
                int a = (int)Math.Floor((yaw + Math.Atan((x + 0.5f - center) / focal)) * (AngleSteps / (2.0 * Math.PI)));
                columnAngle[x] = a & AngleMask;
            }
            for (int y = 0; y < horizon; y++)
            {
                int row = y * width;
                // Rows above the horizon are sky, with up counting from 0 just above it; the
                // horizon row and everything below are sea, with down counting from 0.
                if (y < eyeY)
                {
                    int up = eyeY - 1 - y;
                    PaintSkyRow(color, row, width, y, up);
                }
                else
                {
                    PaintSeaRow(color, row, width, y, y - eyeY);
                }
            }
        }
        private void PaintSkyRow(UnityEngine.Color32[] color, int row, int width, int y, int up)
        {
            // A band's first row alternates its colour with the band below in a checkerboard keyed
            // on x + y.
            bool dither = SkyBand(up, out UnityEngine.Color32 c, out UnityEngine.Color32 other);
            for (int x = 0; x < width; x++)
            {
                int a = columnAngle[x];
                UnityEngine.Color32 paint = dither && ((x + y) & 1) != 0 ? other : c;
                // A hill covers the sky while up is below its height at this column; the near
                // ridge is tested first, so it hides the far one.
                if (up < hillNear[a]) { paint = RpmPalette.HillNear; }
                else if (up < hillFar[a]) { paint = RpmPalette.HillFar; }
                color[row + x] = paint;
            }
        }
        // The sky's bands; the first row of each band is dithered with the band below it.
        private static bool SkyBand(int up, out UnityEngine.Color32 c, out UnityEngine.Color32 other)
        {
            // Bands by rows above the horizon: 0-1 rim, 2-6 glow, 7-17 low, 18-43 mid, 44-83 high,
            // 84 and up top. At up = 7 the row is SkyLow with every other pixel SkyGlow.
            if (up < 2)
            {
                c = RpmPalette.SkyRim; other = c;
                return false;
            }
            if (up < 7)
            {
                c = RpmPalette.SkyGlow; other = RpmPalette.SkyRim;
                return up == 2;
            }
            if (up < 18)
            {
                c = RpmPalette.SkyLow; other = RpmPalette.SkyGlow;
                return up == 7;
            }
            if (up < 44)
            {
                c = RpmPalette.SkyMid; other = RpmPalette.SkyLow;
                return up == 18;
            }
            if (up < 84)
            {
                c = RpmPalette.SkyHigh; other = RpmPalette.SkyMid;
                return up == 44;
            }
            c = RpmPalette.SkyTop; other = RpmPalette.SkyHigh;
            return up == 84;
        }
        private void PaintSeaRow(UnityEngine.Color32[] color, int row, int width, int y, int down)
        {
            UnityEngine.Color32 paint;
            // Sea bands by rows below the horizon: 0-1, 2-5, 6-17, and 18 onward.
            if (down < 2) { paint = RpmPalette.SeaHorizon; }
            else if (down < 6) { paint = RpmPalette.SeaFar; }
            else if (down < 18) { paint = RpmPalette.SeaMid; }
            else { paint = RpmPalette.SeaNear; }
            // Glints on a few rows, scattered by a hash of the column's angle.
            int shift = 0; var glint = RpmPalette.Glint;
            // Only seven rows carry glints; shifting groups 2^shift angle steps under one hash, so
            // glints widen on rows nearer the viewer, and no row from 34 down gets any.
            switch (down)
            {
                case 3: shift = 1; glint = RpmPalette.GlintWarm; break;
                case 5: shift = 2; break;
                case 8: shift = 2; glint = RpmPalette.GlintWarm; break;
                case 12: shift = 3; break;
                case 17: shift = 3; glint = RpmPalette.GlintWarm; break;
                case 24: shift = 4; break;
                case 33: shift = 4; break;
            }
            for (int x = 0; x < width; x++)
            {
                var value = paint;
                if (shift != 0)
                {
                    // Multiplicative hash of the coarsened angle, truncated to 32 bits, then mixed
                    // with the row so each glint row gets its own pattern.
                    int h = (int)(unchecked((uint)((columnAngle[x] >> shift) * 2654435761L))) ^ (down * 40503);
                    // Folding the high bits in and requiring the low three bits to be zero marks
                    // only some groups as glints.
                    if (((h ^ (h >> 15)) & 7) == 0) { value = glint; }
                }
                color[row + x] = value;
            }
        }

        /// <summary>
        /// Far ridge as (degrees, height) pairs, flat from 232 degrees round to 360.
        /// </summary>
        private static readonly int[] FarRidge =
        {
            0, 0, 24, 0, 30, 6, 44, 10, 58, 8, 70, 14, 84, 12, 100, 18, 116, 15, 130, 20, 146, 16,
            160, 11, 176, 13, 192, 8, 206, 9, 222, 4, 232, 0, 360, 0,
        };
        /// <summary>
        /// Near ridge, with a second group of hills from 300 to 348 degrees where the far ridge is
        /// flat.
        /// </summary>
        private static readonly int[] NearRidge =
        {
            0, 0, 40, 0, 48, 4, 62, 7, 74, 5, 92, 9, 108, 6, 122, 10, 138, 7, 152, 4, 170, 6,
            188, 3, 200, 0, 300, 0, 312, 3, 326, 6, 338, 4, 348, 0, 360, 0,
        };
    }

    /// <summary>
    /// Every text run is built in the shared RpmUiText.Scratch buffer, so each run is drawn before
    /// the buffer is filled again; the gauge dials persist in static buffers across frames.
    /// </summary>
    public static class RpmHudArt
    {
        /// <summary>
        /// Full scale of the tachometer and the upper clamp for the redline.
        /// </summary>
        public const float TachoMaxRpm = 8500f;
        public const float SpeedoMaxKmh = 300f;
        /// <summary>
        /// Dial angles in degrees, counter-clockwise from screen right: zero on the scale sits at
        /// 225, lower left, and full scale at 225 - 270 = -45, lower right.
        /// </summary>
        private const float SweepStart = 225f;
        private const float Sweep = 270f;
        /// <summary>
        /// Needles snap to 65 positions, 0 through 64, across the sweep.
        /// </summary>
        private const int NeedleSteps = 64;
        private const int CountdownScale = 5;
        /// <summary>
        /// Set once the speedometer dial has been rendered; that face never changes.
        /// </summary>
        private static bool speedoReady;

        public static void Draw(Dunk98Raster r, float speedKmh, float rpm, float redline, int gear,
            int position, int cars, int lap, int laps, int lapMs, int bestMs, int raceMs, int countdown)
        {
            int width = r.Width;
            int[] run = RpmUiText.Scratch;

            RpmUiLayout.PosDigits(width, out int x, out int y);
            // Position in big digits, then "/cars" in small digits 3 pixels after them and 11 rows
            // lower.
            int n = RpmUiText.PutNumber(run, 0, Math.Max(0, position), 1);
            DrawBig(r, run, n, x, y);
            int w = RpmUiText.RunWidth(RpmUiFont.Big, run, n, 2);
            n = 0;
            run[n++] = 12; // "/"
            n = RpmUiText.PutNumber(run, n, Math.Max(0, cars), 1);
            DrawSmall(r, run, n, x + w + 3, y + 18 - 7);

            // The lap group is right-aligned on x: "/laps" ends at x, and the lap number is drawn
            // 3 pixels to its left.
            RpmUiLayout.LapDigits(width, out x, out y);
            n = 0;
            run[n++] = 12;
            n = RpmUiText.PutNumber(run, n, Math.Max(0, laps), 1);
            int dw = RpmUiText.RunWidth(RpmUiFont.Small, run, n, 1);
            DrawSmall(r, run, n, x - dw, y + 18 - 7);
            int nums = RpmUiText.PutNumber(run, 0, Math.Max(0, lap), 1);
            int w2 = RpmUiText.RunWidth(RpmUiFont.Big, run, nums, 2);
            DrawBig(r, run, nums, x - dw - 3 - w2, y);

            RpmUiLayout.TimeDigits(width, out x, out y);
            DrawTimeRight(r, lapMs, x, y);
            RpmUiLayout.BestDigits(width, out x, out y);
            // A best time of zero or less is passed on as -1.
            DrawTimeRight(r, bestMs > 0 ? bestMs : -1, x, y);
            RpmUiLayout.RaceDigits(width, out x, out y);
            DrawTimeRight(r, raceMs, x, y);

            DrawSpeedo(r, speedKmh);
            DrawTacho(r, rpm, redline, gear);

            // Countdown digits are drawn at five times scale, centred on the layout point.
            if (countdown > 0)
            {
                int cn = RpmUiText.PutNumber(run, 0, countdown, 1);
                int cw = RpmUiText.RunWidth(RpmUiFont.Big, run, cn, CountdownScale);
                RpmUiLayout.CountdownCenter(width, out x, out y);
                RpmUiText.DrawRun(r, RpmUiFont.Big, run, cn, x - cw / 2, y - RpmUiFont.Big.Height * CountdownScale / 2,
                    CountdownScale, 2, RpmUiColors.HeroLight, RpmUiColors.Hero, CountdownScale, RpmUiColors.Black);
            }
        }
        private static void DrawBig(Dunk98Raster r, int[] run, int n, int x, int y)
        {
            RpmUiText.DrawRun(r, RpmUiFont.Big, run, n, x, y, 2, 1,
                RpmUiColors.Ice, RpmUiColors.IceBlue, 5, RpmUiColors.Black);
        }
        private static void DrawSmall(Dunk98Raster r, int[] run, int n, int x, int y)
        {
            RpmUiText.DrawRun(r, RpmUiFont.Small, run, n, x, y, 1, 1,
                RpmUiColors.Ice, RpmUiColors.Ice, 99, RpmUiColors.Black);
        }
        private static void DrawTimeRight(Dunk98Raster r, int ms, int xRight, int y)
        {
            int[] run = RpmUiText.Scratch;
            int n = RpmUiText.PutTime(run, ms);
            int w = RpmUiText.RunWidth(RpmUiFont.Small, run, n, 1);
            DrawSmall(r, run, n, xRight - w, y);
        }

        // The tachometer: the dial is rebuilt whenever the redline moves, then the needle and the
        // gear digit go on top of it.
        private static void DrawTacho(Dunk98Raster r, float rpm, float redline, int gear)
        {
            // The redline is clamped to 1000-8500 and rounded to 100 rpm, so 7234 becomes 7200 and
            // small changes don't rebuild the dial; tachoRedline starts at -1, so the first call
            // always builds.
            int red = (int)Math.Round(Clamp(redline, 1000f, TachoMaxRpm) / 100f) * 100;
            if (red != tachoRedline) { BuildTacho(red); tachoRedline = red; }
            int width = r.Width;
            RpmUiLayout.TachoCenter(width, out int cx, out int cy);
            int half = tachoSize / 2;
            RpmUiDraw.Blit(r, tacho, tachoSize, tachoSize, cx - half, cy - half);
            Needle(r, cx, cy, rpm / TachoMaxRpm, 27);

            int[] run = RpmUiText.Scratch;
            // Glyph 14 for a negative gear, 15 for zero, otherwise the gear capped at 9; a
            // negative gear also switches to the hero colours.
            run[0] = gear < 0 ? 14 : gear == 0 ? 15 : Math.Min(gear, 9);
            RpmUiLayout.GearDigit(width, out int x, out int y);
            var num = gear < 0 ? RpmUiColors.HeroLight : RpmUiColors.Ice;
            var shade = gear < 0 ? RpmUiColors.Hero : RpmUiColors.IceBlue;
            RpmUiText.DrawRun(r, RpmUiFont.Big, run, 1, x, y, 2, 0, num, shade, 5, RpmUiColors.Black);
        }
        private static void DrawSpeedo(Dunk98Raster r, float kmh)
        {
            if (!speedoReady) { BuildSpeedo(); speedoReady = true; }
            int width = r.Width;
            RpmUiLayout.SpeedoCenter(width, out int cx, out int cy);
            int half = speedoSize / 2;
            RpmUiDraw.Blit(r, speedo, speedoSize, speedoSize, cx - half, cy - half);
            Needle(r, cx, cy, kmh / SpeedoMaxKmh, 22);

            int[] run = RpmUiText.Scratch;
            // Speed digits are clamped to 0-999 and centred on the layout point.
            int n = RpmUiText.PutNumber(run, 0, (int)Clamp(kmh, 0f, 999f), 3);
            RpmUiLayout.SpeedDigits(width, out int x, out int y);
            int w = RpmUiText.RunWidth(RpmUiFont.Small, run, n, 1);
            RpmUiText.DrawRun(r, RpmUiFont.Small, run, n, x - w / 2, y, 1, 0,
                RpmUiColors.Ice, RpmUiColors.Ice, 99, RpmUiColors.Black);
        }

        private static void Needle(Dunk98Raster r, int cx, int cy, float fraction, int length)
        {
            // The fraction is clamped to 0-1 and snapped: 0.5 gives step 32 and an angle of 225 -
            // 135 = 90 degrees, straight up.
            int step = (int)Math.Round(Clamp(fraction, 0f, 1f) * NeedleSteps);
            double a = (SweepStart - Sweep * step / NeedleSteps) * Math.PI / 180.0;
            // The sine is negated because screen y grows downward.
            float ux = (float)Math.Cos(a), uy = (float)-Math.Sin(a);
            float ax = cx + 0.5f, ay = cy + 0.5f;
            // The needle runs from 4 pixels behind the pivot's pixel centre to length in front; a
            // black hub with a grey core then covers the pivot.
            r.Line2D(ax - ux * 4f, ay - uy * 4f, 0f, 2f, ax + ux * length, ay + uy * length, 0f, 2f,
                RpmUiColors.HeroLight, 0);
            r.FillRect(cx - 2, cy - 2, 5, 5, RpmUiColors.Black);
            r.FillRect(cx - 1, cy - 1, 3, 3, RpmUiColors.Grey);
        }
        // The dial starts at 225 degrees and sweeps 270 degrees clockwise on screen as the fraction grows.
        private static void BuildTacho(int redline)
        {
            // Radius 32 in a 71-pixel square centred at 35. The red arc spans radii 26 to 29 from
            // the redline fraction to full scale. Ticks mark every 500 rpm from 0 to 8000, and
            // each even tick is longer and labelled in thousands, in the hero colour at or above
            // the redline.
            const int outer = 32;
            Face(tacho, tachoSize, outer);
            Arc(tacho, tachoSize, outer - 6, outer - 3, redline / TachoMaxRpm, 1f, RpmUiColors.Hero);
            for (int i = 0; i <= 16; i++)
            {
                float f = i * 500f / TachoMaxRpm;
                bool major = (i & 1) == 0;
                Tick(tacho, tachoSize, f, outer - 3, major ? outer - 8 : outer - 5, RpmUiColors.Ice);
                if (major)
                {
                    TinyDigit(tacho, tachoSize, f, outer - 13, i / 2,
                        i * 500 >= redline ? RpmUiColors.HeroLight : RpmUiColors.IceBlue);
                }
            }
            int mid = tachoSize / 2;
            // Gear window below the centre, drawn only over the dial's own pixels.
            Box(tacho, tachoSize, mid - 9, mid + 6, 18, 22, RpmUiColors.Black, RpmUiColors.TealDark);
        }
        private static void BuildSpeedo()
        {
            // Radius 26 in a 59-pixel square; ticks every 25 km/h up to 300, longer and brighter
            // every 50.
            const int outer = 26;
            Face(speedo, speedoSize, outer);
            for (int i = 0; i <= 12; i++)
            {
                float f = i * 25f / SpeedoMaxKmh;
                bool major = (i & 1) == 0;
                Tick(speedo, speedoSize, f, outer - 3, major ? outer - 7 : outer - 5,
                    major ? RpmUiColors.Ice : RpmUiColors.IceBlue);
            }
            int mid = speedoSize / 2;
            Box(speedo, speedoSize, mid - 11, mid + 7, 23, 11, RpmUiColors.Black, RpmUiColors.TealDark);
        }
        /// <summary>
        /// Colours each pixel by its distance from the centre: face with a teal ring just inside
        /// radius - 3.5, black to radius - 1.5, a lit bevel to radius + 0.5, a black outline to
        /// radius + 1.5, and zero-alpha default pixels outside.
        /// </summary>
        private static void Face(UnityEngine.Color32[] s, int size, int radius)
        {
            int mid = size / 2;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dx = x - mid, dy = y - mid;
                    float rr = (float)Math.Sqrt(dx * dx + dy * dy);
                    UnityEngine.Color32 p = default;
                    if (rr <= radius - 3.5f) { p = rr > radius - 4.5f ? RpmUiColors.Teal : RpmUiColors.Face; }
                    else if (rr <= radius - 1.5f) { p = RpmUiColors.Black; }
                    else if (rr <= radius + 0.5f)
                    {
                        // IceBlue on the upper-left, grey across the middle, shadow on the lower right.
                        float light = -(dx + dy) / (rr * 1.4142f); // light from the upper left
                        // light is the cosine between the pixel's direction and the upper-left
                        // diagonal: straight up gives 0.71, IceBlue, and straight right gives
                        // -0.71, GreyDark.
                        p = light > 0.45f ? RpmUiColors.IceBlue : light > -0.45f ? RpmUiColors.Grey : RpmUiColors.GreyDark;
                    }
                    else if (rr <= radius + 1.5f) { p = RpmUiColors.Black; }
                    s[y * size + x] = p;
                }
            }
        }
        private static void Arc(UnityEngine.Color32[] s, int size, float r0, float r1,
            float f0, float f1, UnityEngine.Color32 col)
        {
            int mid = size / 2;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dx = x - mid, dy = y - mid;
                    float rr = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (rr < r0 || rr > r1) { continue; }
                    // Pixel angle in degrees, counter-clockwise from right with y flipped, is
                    // turned into a dial fraction, and fractions below -0.5 move up by one full
                    // turn, 360/270, in dial units. A pixel at -45 degrees, lower right, gives f =
                    // 1.
                    double a = Math.Atan2(-dy, dx) * 180.0 / Math.PI;
                    double f = (SweepStart - a) / Sweep;
                    while (f < -0.5) { f += 360.0 / Sweep; }
                    if (f >= f0 && f <= f1) { s[y * size + x] = col; }
                }
            }
        }
        private static void Tick(UnityEngine.Color32[] s, int size, float f, float r0, float r1, UnityEngine.Color32 col)
        {
            int mid = size / 2;
            double a = (SweepStart - Sweep * f) * Math.PI / 180.0;
            float ux = (float)Math.Cos(a), uy = (float)-Math.Sin(a);
            // Walks from the inner radius r1 out to r0 in half-pixel steps, plotting the nearest
            // pixel and dropping any that fall outside the square.
            for (float rr = r1; rr <= r0; rr += 0.5f)
            {
                int x = (int)Math.Floor(mid + 0.5f + ux * rr), y = (int)Math.Floor(mid + 0.5f + uy * rr);
                if (x >= 0 && y >= 0 && x < size && y < size) { s[y * size + x] = col; }
            }
        }
        private static void TinyDigit(UnityEngine.Color32[] s, int size, float f, float radius, int digit, UnityEngine.Color32 col)
        {
            int mid = size / 2;
            double a = (SweepStart - Sweep * f) * Math.PI / 180.0;
            // The 3-column glyph is placed at radius along the tick's direction, one pixel left
            // and two up from that point; bit col3 of each row lights column col3.
            int left = (int)Math.Round(mid + Math.Cos(a) * radius) - 1;
            int top = (int)Math.Round(mid - Math.Sin(a) * radius) - 2;
            RpmUiFont font = RpmUiFont.Tiny;
            for (int row = 0; row < font.Height; row++)
            {
                int bits = font.RowBits(digit, row);
                for (int col3 = 0; col3 < 3; col3++)
                {
                    if ((bits & (1 << col3)) != 0) { s[(top + row) * size + left + col3] = col; }
                }
            }
        }
        private static void Box(UnityEngine.Color32[] s, int size, int x, int y, int w, int h,
            UnityEngine.Color32 fill, UnityEngine.Color32 rim)
        {
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    bool edge = col == 0 || row == 0 || col == w - 1 || row == h - 1;
                    int x0 = x + col, y0 = y + row;
                    // Pixels that Face left at zero alpha are skipped, so the box never paints
                    // outside the dial's outline.
                    if (x0 < 0 || y0 < 0 || x0 >= size || y0 >= size || s[y0 * size + x0].a == 0) { continue; }
                    s[y0 * size + x0] = edge ? rim : fill;
                }
            }
        }
        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }

        /// <summary>
        /// The sizes precede the buffers because static initialisers run in textual order.
        /// </summary>
        private static readonly int tachoSize = 71;
        private static readonly int speedoSize = 59;
        /// <summary>
        /// Dial pixels, overwritten whenever BuildTacho runs.
        /// </summary>
        private static readonly UnityEngine.Color32[] tacho = new UnityEngine.Color32[tachoSize * tachoSize];
        private static readonly UnityEngine.Color32[] speedo = new UnityEngine.Color32[speedoSize * speedoSize];
        /// <summary>
        /// Redline the tacho buffer was last built for; -1 means it has not been built yet.
        /// </summary>
        private static int tachoRedline = -1;
    }
}
