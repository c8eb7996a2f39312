/*
 * Draws the course map from cached points. Build keeps 128 points of the loop, spaced evenly along
 * its length, in map pixels, plus the bounds and scale that Place reads, and reruns only when the
 * race holds a different track object. Draw joins the cached points into a closed outline, marks
 * the first point, and plots every car from its live track position. The cache is static, so only
 * one track is mapped at a time.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The course map in the hud's lower left: the loop seen from above, the start line, and a dot
    /// for every car, the player's last and largest.
    /// </summary>
    public static class RpmHudMap
    {
        public const int Size = 56;
        public const int Points = 128;

        static RpmTrack mapped;
        static readonly int[] px = new int[Points];
        static readonly int[] py = new int[Points];
        static float minX, minZ, scale;

        public static void Draw(Dunk98Raster r, RpmRace race)
        {
            RpmTrack track = race.Track;
            // Compared by reference, so any new track object rebuilds the cache, even one with the
            // same shape.
            if (track != mapped) Build(track);
            int left = RpmUiLayout.HudMargin, top = RpmUiLayout.Height - RpmUiLayout.HudMargin - Size;
            RpmUiDraw.DitherRect(r, left, top, Size, Size, RpmUiColors.Black, 8);
            for (int i = 0; i < Points; i++)
            {
                // j wraps to 0, so the last segment closes the loop back to the start.
                int j = (i + 1) % Points;
                Segment(r, left + px[i], top + py[i], left + px[j], top + py[j], RpmUiColors.IceBlue);
            }
            r.FillRect(left + px[0] - 1, top + py[0] - 1, 3, 3, RpmUiColors.Ice);
            // Pass 0 draws the CPU cars and pass 1 only the player, so the player's dot lands on
            // top.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < RpmRace.CarCount; i++)
                {
                    RpmCar car = race.Cars[i];
                    if (car.IsPlayer != (pass == 1)) continue;
                    track.Sample(car.S, out RpmTrackSample ts);
                    Place(ts.X, ts.Z, out int x, out int y);
                    // With d = 3 the offset of 1 centres the dot; with d = 2 the dot covers the
                    // point and the pixels above and left of it.
                    int d = car.IsPlayer ? 3 : 2;
                    r.FillRect(left + x - d / 2, top + y - d / 2, d, d,
                        car.IsPlayer ? RpmUiColors.HeroLight : RpmUiColors.Yellow);
                }
            }
        }

        static void Build(RpmTrack track)
        {
            mapped = track;
            float maxX = float.MinValue, maxZ = float.MinValue;
            minX = float.MaxValue; minZ = float.MaxValue;
            for (int i = 0; i < track.SampleCount; i++)
            {
                minX = Mathf.Min(minX, track.X[i]); maxX = Mathf.Max(maxX, track.X[i]);
                minZ = Mathf.Min(minZ, track.Z[i]); maxZ = Mathf.Max(maxZ, track.Z[i]);
            }
            // The larger extent fills Size - 4 = 52 pixels. For an extent of 520 the scale is 0.1.
            // The floor of 1 keeps a track of zero extent from dividing by zero.
            scale = (Size - 4) / Mathf.Max(1f, Mathf.Max(maxX - minX, maxZ - minZ));
            for (int i = 0; i < Points; i++)
            {
                track.Sample(track.Length * i / Points, out RpmTrackSample ts);
                Place(ts.X, ts.Z, out px[i], out py[i]);
            }
        }

        // North up: larger z is higher on the map.
        static void Place(float x, float z, out int mx, out int my)
        {
            mx = 2 + (int)((x - minX) * scale);
            // The y axis is flipped: z = minZ maps to 53, and the far end of the fitted extent
            // maps to 1.
            my = Size - 3 - (int)((z - minZ) * scale);
        }

        static void Segment(Dunk98Raster r, int x0, int y0, int x1, int y1, Color32 c)
        {
            // The longer axis sets the step count, so the line has no gaps. Equal ends still plot
            // one pixel.
            int steps = System.Math.Max(System.Math.Abs(x1 - x0), System.Math.Abs(y1 - y0));
            for (int s = 0; s <= steps; s++)
            {
                int x = steps == 0 ? x0 : x0 + (x1 - x0) * s / steps;
                int y = steps == 0 ? y0 : y0 + (y1 - y0) * s / steps;
                RpmUiDraw.Plot(r, x, y, c);
            }
        }
    }
}
