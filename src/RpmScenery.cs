/*
 * Turns scene rules into a flat list of placed props, adds marker posts along barrier-less road
 * edges and chevrons on sharp bends, and sorts everything by distance along the track. Every prop
 * goes through Add, which wraps its distance, snaps it to the nearest geometry row, samples the
 * track there and offsets it sideways past that row's edge point. One xorshift stream with a
 * constant seed drives scatter and variant. The same rules and geometry therefore always give the
 * same layout, and reordering rules reshuffles the randomness of every later prop. FirstAtOrAfter
 * depends on the final sort.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// The scenery, placed. A scene is a list of rules — props along a stretch of road at a fixed spacing,
    /// on a side, set back across the running surface. Everything resolves against the road's own rows,
    /// so a prop sits on whatever the road is doing there: a bank, a wall, the actual centre line of a
    /// bridge up on its posts.
    /// </summary>
    public sealed class RpmScenery
    {
        /// <summary>
        /// Target distance between edge posts; AddPosts rounds it to a whole number of geometry
        /// rows.
        /// </summary>
        public const float PostSpacing = 25f;

        /// <summary>
        /// Sorted by S ascending once the constructor finishes, which FirstAtOrAfter's binary
        /// search needs.
        /// </summary>
        public readonly RpmSceneItem[] Items;
        private readonly float length;

        public RpmScenery(RpmRoadGeometry geometry, RpmProps props, RpmSceneRule[] rules)
        {
            RpmTrack track = geometry.Track;
            length = track.Length;
            var list = new List<RpmSceneItem>();
            uint rng = 0x5A17C1F7u;

            for (int r = 0; r < rules.Length; r++)
            {
                RpmSceneRule rule = rules[r];
                float segStart = track.SegmentStart[rule.Segment];
                float segLength = track.SegmentStart[rule.Segment + 1] - segStart;
                // A positive To is an end distance capped at the segment length; zero or negative
                // counts back from the segment's end, so To = -20 on a 300-long segment stops
                // placement before 280.
                float to = rule.To > 0f ? Math.Min(rule.To, segLength) : segLength + rule.To;
                // From is measured from the segment start; props step by Spacing and the end is
                // exclusive.
                for (float fromD = rule.From; fromD < to; fromD += rule.Spacing)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Side 0 puts the rule on both edges; otherwise only the matching edge is
                        // used.
                        if (rule.Side != 0 && rule.Side != side)
                        {
                            continue;
                        }
                        // Gantries and piers span the road: one prop, placed once.
                        bool wallKind = rule.Kind == 35 || rule.Kind == 36;
                        // The left pass places the spanning prop with side 0, on the centre line,
                        // and the right pass is skipped.
                        if (wallKind && side > 0)
                        {
                            continue;
                        }
                        // Two draws per prop, scatter then variant, keep the stream advancing
                        // identically on every build; scatter only pushes a prop further out, by
                        // up to rule.Scatter.
                        float scatter = Next(ref rng) * rule.Scatter;
                        Add(list, geometry, props, rule.Kind, segStart + fromD, wallKind ? 0 : side,
                            rule.Out + scatter, Next(ref rng));
                    }
                }
            }

            AddPosts(list, geometry, props);
            AddChevrons(list, geometry, props);
            // Posts and chevrons are appended after the rule props, so this sort is what
            // interleaves them by distance.
            list.Sort((a, b) => a.S.CompareTo(b.S));
            Items = list.ToArray();
        }
        /// <summary>
        /// Xorshift with shifts 13, 17 and 5; a nonzero state never becomes zero, and the low 16
        /// bits over 65536 give a value in [0, 1).
        /// </summary>
        private static float Next(ref uint rng)
        {
            rng ^= rng << 13;
            rng ^= rng >> 17;
            rng ^= rng << 5;
            return (rng & 0xFFFFu) / 65536f;
        }
        private static void Add(List<RpmSceneItem> list, RpmRoadGeometry geometry, RpmProps props,
            byte kind, float s, int side, float outward, float random)
        {
            RpmTrack track = geometry.Track;
            // Wrapping lets rules run past the loop's end; the row is the nearest geometry slice,
            // itself wrapped, so a distance just under the track length can land on row 0.
            s = track.Wrap(s);
            int slice = geometry.Wrap((int)Math.Round(s / geometry.Spacing));
            RpmTrackSample sample;
            track.Sample(s, out sample);
            // Edge point 3 of this side, among the row's 14 lateral values, is where the outward
            // offset starts; side 0 stays on the centre line.
            float wall = side == 0 ? 0f : geometry.Lateral[slice * 14 + RpmRoadGeometry.PointOf(side, 3)];
            // Signed lateral offset, negative to the left: an edge point at 6 with outward 4 gives
            // x = -10 on the left side.
            float x = side * (wall + outward);
            // Variant is 0, 1 or 2 from the random draw; left-side props are turned 180 degrees
            // from the road heading.
            var item = new RpmSceneItem
            {
                S = s, Kind = kind, Side = (sbyte)side,
                Variant = (byte)(random * 3f),
                Yaw = (float)(sample.Heading * 180.0 / Math.PI) + (side < 0 ? 180f : 0f),
                Extent = 4f, Slice = slice,
            };
            // By default the prop follows the ground at this row and offset; the kinds below
            // replace that height.
            float y = geometry.GroundY(slice, x);
            if (kind == 36)
            {
                // The pier sits 1.6 below the road centre, ignores the ground, and gets a mesh
                // built for its height.
                float deck = sample.Y - 1.6f;
                item.Mesh = props.Pier(deck + 3f + 0.5f);
                y = deck;
            }
            else if (kind == 35 || kind == 37)
            {
                // Gantries and lamps follow the road surface tilted by bank instead of the ground:
                // x = 5 with a bank of 0.1 lowers y by about 0.5.
                y = sample.Y - x * (float)Math.Sin(sample.Bank);
                item.Extent = kind == 35 ? 2f : 2f;
            }
            else if (kind == 33) { item.Mesh = props.Houses[item.Variant % props.Houses.Length]; }
            else if (kind == 34) { item.Extent = 24f; }
            // Kinds from 32 up take their shared mesh by offset from 32 unless one was set above;
            // lower kinds such as posts and chevrons leave Mesh null here.
            if (item.Mesh == null && kind >= 32) { item.Mesh = props.Meshes[kind - 32]; }
            if (kind == 35) { item.Yaw = (float)(sample.Heading * 180.0 / Math.PI); }
            // World position is the centre-line sample moved x along the road's right vector, at
            // the height chosen above.
            item.Position = new Dunk98Vec3(
                (float)(sample.X + sample.RightX * x), y,
                (float)(sample.Z + sample.RightZ * x));
            list.Add(item);
        }
        private static void AddPosts(List<RpmSceneItem> list, RpmRoadGeometry geometry, RpmProps props)
        {
            // Math.Round rounds halves to even: with a row spacing of 2, 12.5 becomes 12, so posts
            // fall every 24 units.
            int every = Math.Max(1, (int)Math.Round(PostSpacing / geometry.Spacing));
            for (int k = 0; k < geometry.Count; k += every)
            {
                for (int side = 0; side < 2; side++)
                {
                    byte style = geometry.Style[k * 2 + side];
                    // Posts go only where the edge has no barrier and its style is neither 4 nor
                    // 5, and never on row 0; side index 0 is the left edge.
                    if (geometry.Barrier[k * 2 + side] == 0 && style != 5 && style != 4 && k != 0)
                    {
                        Add(list, geometry, props, 5, k * geometry.Spacing,
                            side == 0 ? -1 : 1, 0.6f, 0f);
                    }
                }
            }
        }
        private static void AddChevrons(List<RpmSceneItem> list, RpmRoadGeometry geometry, RpmProps props)
        {
            RpmTrack track = geometry.Track;
            for (int s = 0; s < track.Segments.Length; s++)
            {
                RpmSegmentDef seg = track.Segments[s];
                // Only bends turning 40 or more outside tunnels get chevrons, and a positive turn
                // puts them on the left edge.
                if (Math.Abs(seg.Turn) < 40f || (seg.Flags & RpmTrackFlags.Tunnel) != 0) { continue; }
                int side = seg.Turn > 0f ? -1 : 1;
                float segStart = track.SegmentStart[s];
                float segLength = track.SegmentStart[s + 1] - segStart;
                // Chevrons start 8 in and repeat every 22 over the first 70% of the segment: a
                // 100-long bend gets them at 8, 30 and 52.
                for (float d = 8f; d < segLength * 0.7f; d += 22f)
                {
                    Add(list, geometry, props, 6, segStart + d, side, 1.4f, 0f);
                }
            }
        }
        /// <summary>
        /// Lower-bound search: returns the first index whose S is not below s, or Items.Length when
        /// every item lies before s.
        /// </summary>
        public int FirstAtOrAfter(float s)
        {
            int lo = 0, hi = Items.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (Items[mid].S < s) { lo = mid + 1; } else { hi = mid; }
            }
            return lo;
        }
        public float Length => length;
    }
}
