/*
 * Paints speed effects straight into a Dunk98Raster after the 3D scene is drawn. DrawStreaks works
 * only in screen space from the draft, the nitro flag and a frame counter. Hash gives each streak
 * index a fixed pseudo-random word, and Free keeps streaks out of set screen rectangles.
 * DrawFlames projects exhaust points through the raster's camera and tests them against its depth
 * buffer, so the scene must already be rendered. DrawNitroTank draws an eight-cell gauge at a
 * fixed spot near the top left.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The speed effects of the race view: streaks that grow with the draft and run
    /// full on nitro, flame jets behind every car on its nitro, and the nitro tank.
    /// </summary>
    public static class RpmBoostArt
    {
        /// <summary>
        /// Row the streaks fan out from: each streak pixel's row is this plus its slope times its
        /// distance from the centre column.
        /// </summary>
        const int VanishY = 90;
        const float ClearMiddle = 0.18f;    // the car's own screen area never carries art
        /// <summary>
        /// Streak count on nitro; with draft alone the count tops out at 6 + 16 = 22.
        /// </summary>
        const int MaxStreaks = 28;

        /// <summary>
        /// Light streaks on both sides of the screen, more, longer and brighter the
        /// stronger the draft; on nitro they are all at full strength with yellow tips.
        /// </summary>
        public static void DrawStreaks(Dunk98Raster r, float draft, bool nitro, int frame)
        {
            // Worked example at draft 0.5 without nitro: 14 streaks, speed 18, length 33, one
            // pixel thick, IceBlue, and none dashed because level is not below 0.5. Draft above 1
            // is clamped, and below 0.05 nothing is drawn.
            float level = nitro ? 1f : Math.Min(1f, draft);
            if (level < 0.05f) return;
            int w = r.Width;
            int count = nitro ? MaxStreaks : 6 + (int)(16f * level);
            // Streaks move only every fourth frame; each step shifts every start offset by speed
            // pixels, wrapped inside the room span.
            int scroll = frame / 4;
            float speed = nitro ? 30f : 12f + 12f * level;
            int length = nitro ? 64 : 16 + (int)(34f * level);
            int thick = nitro || level > 0.55f ? 2 : 1;
            UnityEngine.Color32 hot = nitro || level > 0.6f ? RpmUiColors.Ice : level > 0.3f ? RpmUiColors.IceBlue : RpmUiColors.TealLight;
            UnityEngine.Color32 tip = nitro ? RpmUiColors.Yellow : hot;
            int cx = w / 2;
            int clear = (int)(w * ClearMiddle);
            for (int s = 0; s < count; s++)
            {
                // The seed depends only on the streak index, so each streak keeps its slope, start
                // offset and dash flag from frame to frame; odd indices go right, even ones left.
                uint h = Hash((uint)(s * -1640531535 + 5369127));
                bool right = (s & 1) == 1;
                // The low eight bits give a slope from -0.3 to 0.55 rows per pixel, so most
                // streaks slant downwards away from VanishY.
                float nine = (float)(h & 0xFF) / 255f * 0.85f - 0.3f;
                int room = w / 2 - clear + 30;
                // At width 256, clear is 46 and room is 112, so a streak starts between 26 and 137
                // pixels from the centre; any part inside clear is skipped below.
                int x0 = clear + (int)((((h >> 8) % (uint)room) + (uint)(scroll * speed)) % (uint)room) - 20;
                // Dashing depends on hash bit 20 and applies only to weak draft without nitro; it
                // skips every odd pixel of the streak.
                bool dashed = level < 0.5f && !nitro && ((h >> 20) & 1) == 1;
                for (int i = 0; i < length; i++)
                {
                    int x = x0 + i;
                    if (x < clear) continue;
                    int px = right ? cx + x : cx - x;
                    // x is a distance from the centre column, mirrored by px for the left side, so
                    // both sides share one slope rule.
                    int py = VanishY + (int)Math.Round(nine * x);
                    if (px < 0 || px >= w || !Free(px, py, w)) continue;
                    if (dashed && ((i & 1) == 1)) continue;
                    // The last three pixels take the tip colour, which is yellow on nitro.
                    UnityEngine.Color32 c = i >= length - 3 ? tip : hot;
                    r.Color[py * w + px] = c;
                    // Thick streaks add an IceBlue row underneath, with its own mask test.
                    if (thick == 2 && Free(px, py + 1, w)) r.Color[(py + 1) * w + px] = i >= length - 3 ? tip : RpmUiColors.IceBlue;
                }
            }
        }

        /// <summary>
        /// Blocks streaks everywhere outside rows 28 to 190 and inside the corner rectangles tested
        /// below.
        /// </summary>
        static bool Free(int x, int y, int w)
        {
            if (y < 28 || y > 190) return false;
            if (x < 76 && y < 82) return false;
            if (x > w - 66 && y < 110) return false;
            if (x > w - 152 && y > 164) return false;
            return !(x < 58 && y > 194);
        }

        /// <summary>
        /// Two fire streams out of the back of every car on its nitro, flickering
        /// in length every few frames.
        /// </summary>
        public static void DrawFlames(Dunk98Raster r, RpmRace race, int frame)
        {
            // Only car slots 0 to 3 are checked; cars without nitro are skipped.
            for (int i = 0; i < 4; i++)
            {
                if (!race.Cars[i].NitroOn) continue;
                RpmCarPose p;
                race.GetCarPose(i, out p);
                Dunk98Mat3 rot = RpmSceneRenderer.PoseRotation(in p);
                Dunk98Vec3 o = new Dunk98Vec3(p.X, p.Y, p.Z);
                // The exhausts sit at the rear: half the car's length behind the pose origin on
                // local z, ExhaustY up and ExhaustX to either side, rotated by the pose into world
                // space.
                float tail = -race.Cars[i].Spec.Length * 0.5f;
                // The length flickers in three steps by frame/4 plus the car index, so cars are
                // out of phase; factors 0.7, 0.85 and 1.0 give 0.91, 1.105 and 1.3.
                float len = FlameLength * (0.7f + 0.3f * ((frame / 4 + i) % 3) / 2f);
                for (int n = -1; n <= 1; n += 2)
                {
                    Dunk98Vec3 near = o + rot.Mul(new Dunk98Vec3(n * ExhaustX, ExhaustY, tail));
                    Dunk98Vec3 far = o + rot.Mul(new Dunk98Vec3(n * ExhaustX, ExhaustY, tail - len));
                    Flame(r, near, far);
                }
            }
        }
        const float FlameLength = 1.3f;
        const float ExhaustX = 0.42f;
        const float ExhaustY = 0.32f;

        static void Flame(Dunk98Raster r, Dunk98Vec3 a, Dunk98Vec3 b)
        {
            float ax, ay, bx, by;
            // Both ends must project, or the whole flame is dropped.
            if (!r.Project(a, out ax, out ay) || !r.Project(b, out bx, out by)) return;
            float depth = r.WorldToView(a).Z;
            float invz = 1f / Math.Max(0.2f, depth);
            int ix = (int)ax, iy = (int)ay;
            // Visibility is decided once, at the near end, in inverse depth: a stored depth more
            // than 2 percent above this point's value hides the entire flame. Depth below 0.2 is
            // clamped so invz stays finite.
            if (ix < 0 || ix >= r.Width || iy < 0 || iy >= 240 || r.Depth[iy * r.Width + ix] > invz * 1.02f) return;
            // Width scales with focal length over depth and is clamped to 2..6 pixels; at focal
            // 200 and depth 20 it is round(3) = 3.
            int wide = Math.Max(2, Math.Min(6, (int)Math.Round(r.Focal * 0.3f * invz)));
            // One step per pixel along the longer screen axis, at least 2, so the stamps touch
            // without gaps.
            int steps = Math.Max(2, (int)Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay)));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                int px = (int)Math.Round(ax + (bx - ax) * t), py = (int)Math.Round(ay + (by - ay) * t);
                // The square narrows toward the far end: width 6 gives half 3 (a 7x7 square) at t
                // = 0 and round(2.4)/2 = 1 (3x3) at t = 1.
                int half = Math.Max(0, (int)Math.Round(wide * (1f - 0.6f * t)) / 2);
                UnityEngine.Color32 c = t < 0.3f ? RpmUiColors.Ice : t < 0.7f ? RpmUiColors.Yellow : RpmUiColors.HeroLight;
                Fill(r, px - half, py - half, 2 * half + 1, 2 * half + 1, c);
            }
        }

        /// <summary>
        /// Solid rectangle clipped to the raster width and to 240 rows.
        /// </summary>
        static void Fill(Dunk98Raster r, int x, int y, int fw, int fh, UnityEngine.Color32 c)
        {
            int w = r.Width;
            for (int yy = Math.Max(0, y); yy < Math.Min(240, y + fh); yy++)
                for (int xx = Math.Max(0, x); xx < Math.Min(w, x + fw); xx++) r.Color[yy * w + xx] = c;
        }

        /// <summary>
        /// The nitro tank's eight cells.
        /// </summary>
        public static void DrawNitroTank(Dunk98Raster r, float tank, bool burning, int frame)
        {
            const int left = 8, top = 54, w = 52, h = 6;
            r.FillRect(left - 1, top - 1, w + 2, h + 2, RpmUiColors.Black);
            r.FillRect(left, top, w, h, RpmUiColors.Face);
            // Cells are (52 - 7) / 8 = 5 pixels wide with 1-pixel gaps, 47 pixels in all, so 5
            // pixels of face colour stay at the right end.
            int cell = (w - 7) / 8;
            // a just-empty tank shows empty
            int on = (int)Math.Ceiling(Math.Max(0f, Math.Min(1f, tank)) * 8f - 0.001f);
            // A tank of 0.5 gives ceil(3.999) = 4 lit cells; values outside 0..1 are clamped
            // first.
            for (int i = 0; i < 8; i++)
            {
                int cx = left + i * (cell + 1);
                UnityEngine.Color32 face, shade;
                if (i < on)
                {
                    // While burning, the highest lit cell swaps to teal on alternate four-frame
                    // periods, so that cell blinks.
                    bool top1 = burning && i == on - 1 && ((frame / 4) & 1) == 1;
                    face = top1 ? RpmUiColors.TealLight : burning ? RpmUiColors.Yellow : RpmUiColors.Ice;
                    shade = top1 ? RpmUiColors.TealDark : burning ? RpmUiColors.HeroLight : RpmUiColors.IceBlue;
                }
                else { face = RpmUiColors.TealDark; shade = RpmUiColors.TealDark; }
                // Each cell is split into a 3-row face and a 3-row shade.
                r.FillRect(cx, top, cell, h / 2, face);
                r.FillRect(cx, top + h / 2, cell, h - h / 2, shade);
            }
        }

        /// <summary>
        /// Integer mixer of shifts and multiplies; DrawStreaks reads bits 0-7, bits 8 and up, and
        /// bit 20 of its result.
        /// </summary>
        static uint Hash(uint x) { x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16; return x; }
    }
}
