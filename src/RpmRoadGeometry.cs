/*
 * Samples an RpmTrack into evenly spaced slices and builds, for each one, fourteen ground points
 * across the road, per-side style, surface and barrier codes, and light levels for the strips
 * between points and for the barriers. The constructor runs BuildSlice over every slice before any
 * BuildShades call, because shading reads the next slice's points, including slice 0 for the last
 * slice. BuildSlice sets each side's outer profile from its style, with CliffRamp and KeepsHeight
 * easing cliff heights near segment ends. GroundY and GroundPoint then read the finished points
 * back to place things on the ground.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // The road as built: slices at roughly 2-metre spacing, fourteen points to
    // a slice (seven levels out from the centre on either side), with each
    // side's ground shaped by its scenery style.
    public sealed class RpmRoadGeometry
    {
        public const int Points = 14;
        public const int SidePoints = 7;

        public RpmRoadGeometry(RpmTrack track)
        {
            Track = track;
            // Count is the track length over 2 metres, rounded, and Spacing spreads the length
            // evenly over it. A 1001-metre track gives 500.5, which Math.Round sends to the even
            // 500, so Spacing is 2.002.
            Count = (int)System.Math.Round(track.Length / 2f);
            Spacing = track.Length / Count;
            // P and Lateral hold Points entries per slice. Per-side arrays hold two entries per
            // slice at k * 2 + sub, with sub 0 for left and 1 for right. Shade holds one entry per
            // strip between neighbouring points, 13 per slice.
            P = new Dunk98Vec3[Count * Points];
            Lateral = new float[Count * Points];
            Style = new byte[Count * 2];
            Surface = new byte[Count * 2];
            Barrier = new byte[Count * 2];
            Curved = new bool[Count];
            Tunnel = new bool[Count];
            Bridge = new bool[Count];
            Shade = new short[Count * 13];
            BarrierShade = new short[Count * 2];
            Forward = new Dunk98Vec3[Count];
            Right = new Dunk98Vec3[Count];
            for (int k = 0; k < Count; k++)
                BuildSlice(k);
            for (int k = 0; k < Count; k++)
                BuildShades(k);
        }

        public readonly RpmTrack Track;
        public readonly int Count;
        public readonly float Spacing;
        public readonly Dunk98Vec3[] P;
        /// <summary>
        /// Unsigned distance from the centre line for each point in P, with the same indexing.
        /// GroundY uses these distances to find the strip that holds an offset.
        /// </summary>
        public readonly float[] Lateral;
        public readonly byte[] Style, Surface, Barrier;
        public readonly bool[] Curved, Tunnel, Bridge;
        public readonly short[] Shade;
        public readonly short[] BarrierShade;
        public readonly Dunk98Vec3[] Forward, Right;

        public const float SeaLevel = -3f;
        public const float SliceSpacingTarget = 2f;

        /// <summary>
        /// Unit light direction used by ShadeFor; its Y is about 0.501.
        /// </summary>
        public static readonly Dunk98Vec3 Sun = new Dunk98Vec3(-0.62f, 0.5f, 0.6f).Normalized();

        // Curvature magnitude above which a slice counts as curved.
        public const float CurveKerb = 0.0023809525f;

        // Side styles.
        public const byte StyleGrass = 0;
        public const byte StyleBeach = 1;
        public const byte StyleCliffUp = 2;
        public const byte StyleCliffDrop = 3;
        public const byte StyleWater = 4;
        public const byte StyleTunnel = 5;
        public const byte BarrierNone = 0;
        public const byte BarrierRail = 1;
        public const byte BarrierWall = 2;
        public const byte BarrierTunnel = 3;

        public int Wrap(int k)
        {
            // C# % keeps the sign of the left operand, so negative results are shifted up: with
            // Count 500, -1 becomes 499 and 501 becomes 1.
            k %= Count;
            return k < 0 ? k + Count : k;
        }

        public int Index(int k, int point) => Wrap(k) * Points + point;

        // Left-side levels run from slot 6 outward to 0, right-side levels
        // from slot 7 outward to 13.
        public static int PointOf(int side, int level) => side < 0 ? 6 - level : 7 + level;

        /// <summary>
        /// Hashes a slice and a salt to a value from 0 to 1 taken from the low ten bits. The same
        /// inputs always give the same value, so a rebuild gives the same cliffs.
        /// </summary>
        static float Jag(int k, int salt)
        {
            int h = k * 374761393 + salt * 668265263;
            int v = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)((v ^ (int)((uint)v >> 16)) & 1023) / 1023f;
        }

        // Jag sampled every eight slices and interpolated between.
        static float GridJag(int k, int salt)
        {
            // Rounds k down to a multiple of eight. For k 13, low is 8 and t is 0.625, so the
            // result lies 62.5 percent of the way from Jag(8) to Jag(16).
            int low = k >> 3 << 3;
            float t = (k - low) / 8f;
            return Jag(low, salt) + (Jag(low + 8, salt) - Jag(low, salt)) * t;
        }

        private void BuildSlice(int k)
        {
            float s = k * Spacing;
            Track.Sample(s, out RpmTrackSample sample);
            RpmSegmentDef segment = Track.Segments[sample.Segment];
            // Forward and Right are kept flat with Y 0; banking reaches the heights separately
            // through bankSin.
            Dunk98Vec3 forward = new Dunk98Vec3(sample.ForwardX, 0f, sample.ForwardZ);
            Dunk98Vec3 right = new Dunk98Vec3(sample.RightX, 0f, sample.RightZ);
            Forward[k] = forward; Right[k] = right;
            Tunnel[k] = (sample.Flags & RpmTrackFlags.Tunnel) != 0;
            Bridge[k] = (sample.Flags & RpmTrackFlags.Bridge) != 0;
            Curved[k] = Mathf.Abs(sample.Curvature) > CurveKerb;
            float bankSin = Mathf.Sin(sample.Bank);

            // sub 0 builds the left side with sign -1 and sub 1 the right side with +1. The sign
            // places points along Right and picks which wall, rail, scenery, surface and limit
            // fields apply.
            for (int sub = 0; sub < 2; sub++)
            {
                float sideSign = sub == 0 ? -1f : 1f;
                RpmTrackFlags wallFlag = sideSign < 0f ? RpmTrackFlags.WallLeft : RpmTrackFlags.WallRight;
                RpmTrackFlags railFlag = sideSign < 0f ? RpmTrackFlags.RailLeft : RpmTrackFlags.RailRight;
                byte scenery = sideSign < 0f ? segment.SceneryLeft : segment.SceneryRight;
                byte surface = sideSign < 0f ? segment.SurfaceLeft : segment.SurfaceRight;
                float limit = sideSign < 0f ? sample.LimitLeft : sample.LimitRight;
                bool hasWall = (sample.Flags & wallFlag) != 0;
                bool hasRail = (sample.Flags & railFlag) != 0;

                // The wall and rail flags are per side.
                byte style;
                // Style precedence: tunnel first, then bridge as water, then scenery 3 split by
                // this side's wall into cliff up or cliff drop, then scenery 1 or 7 or surface 1
                // as beach, and otherwise grass.
                if (Tunnel[k]) style = StyleTunnel;
                else if (Bridge[k]) style = StyleWater;
                else if (scenery == 3) style = hasWall ? StyleCliffUp : StyleCliffDrop;
                else style = scenery switch
                {
                    1 or 7 => StyleBeach,
                    _ when surface == 1 => StyleBeach,
                    _ => StyleGrass,
                };
                Style[k * 2 + sub] = style;
                Surface[k * 2 + sub] = surface;
                // Barrier precedence: tunnel over wall over rail.
                Barrier[k * 2 + sub] = Tunnel[k] ? BarrierTunnel
                    : hasWall ? BarrierWall
                    : hasRail ? BarrierRail : BarrierNone;

                float halfWidth = sample.HalfWidth;
                float shoulder = halfWidth + sample.Shoulder;
                // Open sides reach out toward the segment's limit, between 3
                // and 14 metres; walled sides keep 3.
                float reach = Barrier[k * 2 + sub] == BarrierNone
                    ? Mathf.Max(3f, Mathf.Min(limit - shoulder, 14f)) : 3f;
                // For example, limit 12 and shoulder 6 give reach 6 and safe 12; limit 8 would
                // give 2, which is raised to 3.
                float safe = shoulder + reach;

                // Banking lowers heights by d * sin(bank) on the right and raises them on the
                // left. With a sine of 0.1, a 6-metre shoulder sits 0.6 m higher on the left and
                // 0.6 m lower on the right.
                float edgeY = sample.Y - sideSign * shoulder * bankSin;
                float fallY, fallEnd, nearY, farY;
                // fallY and fallEnd are the lateral distances of levels 5 and 6; nearY and farY
                // are those levels' heights.
                switch (style)
                {
                    // Beach: level 5 lies 16 m past safe, just above sea level, and level 6 lies 6
                    // m further out, 0.5 m below sea level.
                    case StyleBeach:
                        fallY = safe + 16f;
                        nearY = SeaLevel + 0.2f;
                        fallEnd = fallY + 6f;
                        farY = SeaLevel - 0.5f;
                        break;
                    case StyleCliffUp:
                        fallY = safe + 2.5f + GridJag(k, 11 + sub) * 2f;
                        // The cliff rises 9 to 16 m above the edge, scaled by CliffRamp; the far
                        // level is 3 m higher still and 30 m further out.
                        nearY = edgeY + (9f + GridJag(k, 21 + sub) * 7f) * CliffRamp(s, sample.Segment, (int)sideSign);
                        fallEnd = fallY + 30f;
                        farY = nearY + 3f;
                        break;
                    case StyleCliffDrop:
                        // Cliff drop: level 5 lies 10 to 16 m past safe, near sea level.
                        fallY = safe + 10f + GridJag(k, 31 + sub) * 6f;
                        nearY = SeaLevel + 0.6f;
                        fallEnd = fallY + 4f;
                        farY = SeaLevel - 0.5f;
                        break;
                    case StyleWater:
                    case StyleTunnel:
                        // The outer levels collapse onto the shoulder at
                        // road height.
                        safe = shoulder;
                        fallY = shoulder;
                        nearY = edgeY;
                        fallEnd = shoulder;
                        farY = edgeY;
                        break;
                    default:
                        // Grass: level 5 lies 26 m past safe, 0.6 m above the edge, and the ground
                        // then falls over 18 m to below sea level.
                        fallY = safe + 26f;
                        nearY = edgeY + 0.6f;
                        fallEnd = fallY + 18f;
                        farY = SeaLevel - 0.5f;
                        break;
                }

                // Lateral distances of the seven levels.
                float[] stats = { 0.15f, halfWidth - 0.9f, halfWidth, shoulder, safe,
                                  fallY, fallEnd };
                // Levels 0 to 3 lie on the banked road plane. Level 4 keeps the edge height out to
                // safe, so the strip from shoulder to safe is flat; levels 5 and 6 take the
                // style's heights.
                for (int l = 0; l < 7; l++)
                {
                    float d = stats[l];
                    float y;
                    if (l <= 3) y = sample.Y - sideSign * d * bankSin;
                    else if (l == 4) y = edgeY;
                    else if (l == 5) y = nearY;
                    else y = farY;
                    int idx = k * Points + PointOf((int)sideSign, l);
                    P[idx] = new Dunk98Vec3(sample.X + sample.RightX * sideSign * d, y,
                        sample.Z + sample.RightZ * sideSign * d);
                    Lateral[idx] = d;
                }
            }
        }

        // Eases a cliff's height in over 40 metres from either end of its
        // segment where the neighbouring segment does not keep the height.
        float CliffRamp(float s, int segment, int side)
        {
            // Reads SegmentStart one past the given segment as that segment's end. Neighbours wrap
            // around, so segment 0's previous neighbour is the last segment.
            int count = Track.Segments.Length;
            float into = s - Track.SegmentStart[segment];
            float out_ = Track.SegmentStart[segment + 1] - s;
            float k = 1f;
            if (!KeepsHeight((segment + count - 1) % count, side))
                k = Mathf.Min(k, 0.15f + 0.85f * Mathf.Min(1f, into / 40f));
            if (!KeepsHeight((segment + 1) % count, side))
                k = Mathf.Min(k, 0.15f + 0.85f * Mathf.Min(1f, out_ / 40f));
            return k;
        }

        bool KeepsHeight(int segment, int side)
        {
            RpmSegmentDef def = Track.Segments[segment];
            RpmTrackFlags flag = side < 0 ? RpmTrackFlags.WallLeft : RpmTrackFlags.WallRight;
            byte scenery = side < 0 ? def.SceneryLeft : def.SceneryRight;
            // A neighbour keeps the height when it is a tunnel, or a scenery-3 segment walled on
            // this same side.
            return (def.Flags & RpmTrackFlags.Tunnel) != 0
                || (scenery == 3 && (def.Flags & flag) != 0);
        }

        void BuildShades(int k)
        {
            // Triangle normals over the fourteen-point ring against the slice
            // ahead, turned to face upward.
            int next = Wrap(k + 1);
            // Strip l joins points l and l+1. Its normal comes from the triangle made by those two
            // points and point l on the next slice, and is flipped upward if needed, so the
            // winding of the triangle does not matter.
            for (int l = 0; l < 13; l++)
            {
                Dunk98Vec3 a = P[k * Points + l];
                Dunk98Vec3 b = P[k * Points + l + 1];
                Dunk98Vec3 ahead = P[next * Points + l];
                Dunk98Vec3 c = ahead;
                Dunk98Vec3 n = Dunk98Vec3.Cross(c - a, b - a).Normalized();
                if (n.Y < 0f) n = -n;
                Shade[k * 13 + l] = (short)ShadeFor(n, true);
            }

            // Sides: the barrier's face normal.
            for (int sub = 0; sub < 2; sub++)
            {
                // The left barrier stands on the negative-Right side, so its face toward the road
                // points along +Right; the right barrier's face points along -Right.
                Dunk98Vec3 normal = Right[k] * (sub == 0 ? 1f : -1f);
                BarrierShade[k * 2 + sub] = (short)ShadeFor(normal, false);
            }
        }

        // Light relative to a flat face, in steps of 16 capped at 320;
        // non-ground faces are dimmed slightly.
        public static int ShadeFor(Dunk98Vec3 normal, bool ground)
        {
            float dot = Dunk98Vec3.Dot(normal, Sun);
            // Worked values: an upward face gives a dot equal to Sun.Y, so the ratio is 1 and the
            // result is 256. A face turned away gets lit 0.58, a ratio of about 0.734 and step 12,
            // giving 192, or 176 when not ground. A face pointing straight at the sun gets a ratio
            // of about 1.265 and step 20, giving 320.
            float lit = 0.58f + 0.42f * (dot > 0f ? dot : 0f);
            float flat = 0.58f + 0.42f * Sun.Y;
            float ratio = lit / flat;
            if (!ground) ratio *= 0.92f;
            int step = (int)(ratio * 16 + 0.5f);
            if (step > 20) step = 20;
            return step * 16;
        }

        // --- Ground sampling. ---

        // The ground's height at a signed lateral offset on a slice.
        public float GroundY(int k, float d)
        {
            k = Wrap(k);
            // An offset of 0 counts as the right side. The loop takes the first strip on that side
            // whose outer distance reaches |d|; beyond level 6, the last strip is used with t
            // clamped to 1, so the height stays at the outermost level.
            int side = d < 0 ? -1 : 1;
            float m = Mathf.Abs(d);
            for (int l = 0; l < 6; l++)
            {
                int a = k * Points + PointOf(side, l);
                int b = k * Points + PointOf(side, l + 1);
                float da = Lateral[a], db = Lateral[b];
                if (m <= db || l == 5)
                {
                    // Levels at equal distances, as on water and tunnel sides, give t 0 and the
                    // inner point's height. An offset halfway between shoulder and safe gives t
                    // 0.5 on strip 3.
                    float t = db > da ? Mathf.Clamp01((m - da) / (db - da)) : 0f;
                    return P[a].Y + (P[b].Y - P[a].Y) * t;
                }
            }
            return P[k * Points + PointOf(side, 0)].Y;
        }

        // The ground under an arbitrary point, for props off the mesh.
        public Dunk98Vec3 GroundPoint(float s, float d)
        {
            // Height comes from the nearest slice, while X and Z come from the exact sample, so
            // heights step from one slice to the next. A distance that rounds up to Count is
            // wrapped back to slice 0 inside GroundY.
            int k = (int)Mathf.Round(Track.Wrap(s) / Spacing);
            Track.Sample(s, out RpmTrackSample sample);
            return new Dunk98Vec3(
                sample.X + sample.RightX * d,
                GroundY(k, d),
                sample.Z + sample.RightZ * d);
        }
    }
}
