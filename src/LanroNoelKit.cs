/*
 * Builds procedural building geometry into a SpaceRtsMesh. Shorthands make vectors and materials,
 * and helpers place beams, rods, slabs and fins between points through a pushed transform. Edit
 * passes rewrite everything added after a mark to show construction, damage, fire, collapse and
 * rubble. A caller records a mark before adding a part and hands it to these passes, which touch
 * only vertices from the mark and triangles whose first index reaches it. Rubble and Collapse take
 * their scatter from the deterministic Hash01, so the same seed rebuilds the same ruin, and
 * PostProcess later adjusts palette indices on the rendered sprite sheet.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public static class LanroNoelKit
    {
        // ---- Ramp aliases ------------------------------------------------------
        public const int Metal = 1, Team = 7, Glass = 19;
        public const int Eye = 17, Hazard = 18, Crystal = 4;
        public const int FireCycle = 14, EnergyCycle = 15, Stone = 1;
        public const int Timber = 2, Snow = 3, Earth = 16;
        public const int Thatch = 17, Gold = 4, Parch = 18;
        public const int Night = 0;

        public static SpaceRtsVec3 V(float x, float y, float z) { return new SpaceRtsVec3(x, y, z); }

        /// <summary>
        /// The third constructor argument is the flags byte: M passes 0, Flat passes 2 and Sheet
        /// passes 4.
        /// </summary>
        public static SpaceRtsMaterial M(int ramp, int offset = 0)
        {
            return new SpaceRtsMaterial(ramp, offset, 0);
        }
        public static SpaceRtsMaterial Lit(int ramp, int offset = 0) { return SpaceRtsMaterial.Emissive(ramp, offset); }
        public static SpaceRtsMaterial Flat(int ramp, int offset = 0)
        {
            return new SpaceRtsMaterial(ramp, offset, 2);
        }
        public static SpaceRtsMaterial Sheet(int ramp, int offset = 0)
        {
            return new SpaceRtsMaterial(ramp, offset, 4);
        }

        /// Frame whose +Y runs from a to b, positioned at a, and the length.
        public static SpaceRtsXform Along(SpaceRtsVec3 a, SpaceRtsVec3 b, out float length)
        {
            SpaceRtsVec3 axis = b - a;
            length = axis.Length();
            // A segment shorter than 0.00001 falls back to straight up, with the reported length
            // near zero.
            SpaceRtsVec3 y = length > 0.00001f ? axis * (1f / length) : SpaceRtsVec3.Up;
            // The seed switches to +Z when the axis is nearly parallel to +X, so the cross product
            // below never collapses to zero length.
            SpaceRtsVec3 seed = Mathf.Abs(y.X) < 0.9f ? V(1f, 0f, 0f) : V(0f, 0f, 1f);
            SpaceRtsVec3 z = SpaceRtsVec3.Cross(seed, y).Normalized(), x = SpaceRtsVec3.Cross(y, z);
            return new SpaceRtsXform { Ax = x, Ay = y, Az = z, T = a };
        }
        /// Beam between two points with a constant cross-section.
        public static void Beam(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float w, float d, SpaceRtsMaterial mat)
        {
            float length; m.PushTransform(Along(a, b, out length));
            // The box is centred at half the length along local +Y, so it runs exactly from a to
            // b.
            m.AddBox(V(0f, length * 0.5f, 0f), V(w, length, d), mat); m.PopTransform();
        }
        /// Tapered member between two points.
        public static void Strut(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b,
            float w0, float d0, float w1, float d1, SpaceRtsMaterial mat)
        {
            float length; m.PushTransform(Along(a, b, out length));
            // The member starts at local origin (point a) with cross-section w0×d0 and narrows or
            // widens to w1×d1 at point b.
            m.AddTaperedBox(0f, 0f, 0f, w0, d0, w1, d1, length, 0f, mat, mat);
            m.PopTransform();
        }
        public static void Rod(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float r0, float r1,
            int sides, SpaceRtsMaterial mat, SpaceRtsMaterial cap)
        {
            float length; m.PushTransform(Along(a, b, out length));
            // The last angle argument is 180/sides, for example 30 for a six-sided rod. `cap` is
            // the second material passed with the body material.
            m.AddPrism(V(0f, 0f, 0f), r0, r1, length, sides, 180f / sides, mat, cap);
            m.PopTransform();
        }
        public static void Rod(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float r0, float r1,
            int sides, SpaceRtsMaterial mat) { Rod(m, a, b, r0, r1, sides, mat, mat); }
        /// Ellipsoid of two domes centred at c; `lower` is the depth of the bottom half.
        public static void Ellipsoid(SpaceRtsMesh m, SpaceRtsVec3 c, float rx, float ry, float rz,
            float lower, int sides, int rings, SpaceRtsMaterial top, SpaceRtsMaterial bottom)
        {
            // The upper half is a unit dome scaled to rx, ry, rz and moved to c, so its base
            // circle lies at height c.Y.
            m.PushTransform(SpaceRtsXform.Scale(rx, ry, rz).Then(SpaceRtsXform.Translate(c.X, c.Y, c.Z)));
            m.AddDome(V(0f, 0f, 0f), 1f, 1f, sides, rings, top);
            m.PopTransform();
            if (lower > 0f)
            {
                // A negative Y scale mirrors the same dome downward to depth `lower`. It uses one
                // ring fewer, but never fewer than one.
                m.PushTransform(SpaceRtsXform.Scale(rx, -lower, rz).Then(SpaceRtsXform.Translate(c.X, c.Y, c.Z)));
                m.AddDome(V(0f, 0f, 0f), 1f, 1f, sides, Math.Max(1, rings - 1), bottom);
                m.PopTransform();
            }
        }
        public static void Ellipsoid(SpaceRtsMesh m, SpaceRtsVec3 c, float rx, float ry, float rz,
            int sides, int rings, SpaceRtsMaterial mat)
        { Ellipsoid(m, c, rx, ry, rz, ry, sides, rings, mat, mat); }

        /// Slab from a polygon outline between y0 and y1; the top outline is
        /// pulled toward the centroid by `inset`.
        public static void Slab(SpaceRtsMesh m, float[] xz, float y0, float y1, float inset,
            SpaceRtsMaterial sides, SpaceRtsMaterial top)
        {
            // `xz` is a flat x,z list, two floats per outline point. The centroid computed here is
            // the plain average of the points.
            int n = xz.Length / 2;
            float ax = 0f, az = 0f;
            for (int i = 0; i < n; i++) { ax += xz[i * 2]; az += xz[i * 2 + 1]; }
            ax /= n; az /= n;
            // Vertices go in as pairs, so bottom point i is at rim + 2i and its top copy is at rim
            // + 2i + 1.
            int rim = m.VertCount;
            for (int i = 0; i < n; i++)
            {
                float gx = xz[i * 2], gz = xz[i * 2 + 1];
                // `inset` slides each top point toward the centroid: 0 leaves it in place and 1
                // collapses it there. For example, (10, 0) with centroid (0, 0) and inset 0.1
                // rises to (9, 0).
                m.AddVert(V(gx, y0, gz)); m.AddVert(V(gx + (ax - gx) * inset, y1, gz + (az - gz) * inset));
            }
            // The point given to AddFace is the slab's interior midpoint, mapped through the
            // current transform.
            SpaceRtsVec3 corner = m.Current.Point(V(ax, (y0 + y1) * 0.5f, az));
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                ids[0] = rim + i * 2; ids[1] = rim + j * 2; ids[2] = rim + j * 2 + 1; ids[3] = rim + i * 2 + 1;
                m.AddFace(ids, 4, corner, sides);
            }
            // Bottom and top caps reuse the shared 64-entry ids buffer, so an outline may hold at
            // most 64 points.
            for (int i = 0; i < n; i++) ids[i] = rim + i * 2;
            m.AddFace(ids, n, corner, sides);
            for (int i = 0; i < n; i++) ids[i] = rim + i * 2 + 1;
            m.AddFace(ids, n, corner, top);
        }

        /// Double-sided quad through a, b, c and d.
        public static void Fin(SpaceRtsMesh m, SpaceRtsMaterial mat, SpaceRtsVec3 a, SpaceRtsVec3 b, SpaceRtsVec3 c, SpaceRtsVec3 d)
        {
            // The new material is the given one with flag bit 4 added, the same bit that Sheet
            // sets.
            SpaceRtsMaterial mm = new SpaceRtsMaterial(mat.Ramp, mat.Offset,
                (byte)(mat.Flags | 4));
            ids[0] = m.AddVert(a); ids[1] = m.AddVert(b); ids[2] = m.AddVert(c); ids[3] = m.AddVert(d);
            // The normal comes from the stored vertices. The reference point given to AddFace lies
            // one unit behind vertex a along that normal.
            SpaceRtsVec3 n = SpaceRtsVec3.Cross(
                m.Verts[ids[1]] - m.Verts[ids[0]], m.Verts[ids[2]] - m.Verts[ids[0]]);
            SpaceRtsVec3 toward = m.Verts[ids[0]] - n.Normalized();
            m.AddFace(ids, 4, toward, mm);
        }
        /// Fin from a profile in the (y, z) plane, `thickness` wide along x.
        public static void FinX(SpaceRtsMesh m, float x, float thickness,
            float[] yz, SpaceRtsMaterial sides, SpaceRtsMaterial edge)
        {
            // Each profile point becomes two vertices straddling x by half the thickness: even
            // offsets lie on the −x face and odd offsets on the +x face.
            int n = yz.Length / 2;
            int baseAt = m.VertCount;
            float ay = 0f, az = 0f;
            for (int i = 0; i < n; i++)
            {
                m.AddVert(V(x - thickness * 0.5f, yz[i * 2], yz[i * 2 + 1]));
                m.AddVert(V(x + thickness * 0.5f, yz[i * 2], yz[i * 2 + 1]));
                ay += yz[i * 2]; az += yz[i * 2 + 1];
            }
            SpaceRtsVec3 corner = m.Current.Point(V(x, ay / n, az / n));
            // Both flat faces use `sides`, and the quads around the rim use `edge`. The profile is
            // limited to 64 points by the ids buffer.
            for (int i = 0; i < n; i++) ids[i] = baseAt + i * 2;
            m.AddFace(ids, n, corner, sides);
            for (int i = 0; i < n; i++) ids[i] = baseAt + i * 2 + 1;
            m.AddFace(ids, n, corner, sides);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                ids[0] = baseAt + i * 2; ids[1] = baseAt + j * 2; ids[2] = baseAt + j * 2 + 1; ids[3] = baseAt + i * 2 + 1;
                m.AddFace(ids, 4, corner, edge);
            }
        }
        /// Two-bone IK: the knee lies `upper` from hip and `lower` from foot,
        /// bent toward `bend`. Reach past the limit is clamped.
        public static SpaceRtsVec3 Knee(SpaceRtsVec3 hip, SpaceRtsVec3 foot,
            float upper, float lower, SpaceRtsVec3 bend)
        {
            // This solves the knee with the law of cosines. For upper = lower = 5 and reach = 6:
            // along = (25 − 25 + 36) / 12 = 3, and side = √(25 − 9) = 4.
            SpaceRtsVec3 to = foot - hip; float reach = to.Length();
            // When the foot is on the hip, the knee is placed `upper` along `bend` directly.
            if (reach < 0.0001f) return hip + bend * upper;
            // Clamping just under full extension keeps `side` slightly positive, so an
            // over-stretched leg still shows a small bend.
            float limit = upper + lower - 0.01f;
            if (reach > limit) reach = limit;
            SpaceRtsVec3 axis = to * (1f / to.Length());
            float along = (upper * upper - lower * lower + reach * reach) / (2f * reach);
            float side = (float)Math.Sqrt(Math.Max(0.0, (double)(upper * upper - along * along)));
            // The part of `bend` along the hip-to-foot axis is removed, leaving the sideways
            // direction the knee moves in.
            SpaceRtsVec3 plane = (bend - axis * SpaceRtsVec3.Dot(bend, axis)).Normalized();
            return hip + axis * along + plane * side;
        }

        /// Rotate about +X through `pivot`, every vertex added since `mark`.
        public static void PitchFrom(SpaceRtsMesh m, int mark, SpaceRtsVec3 pivot, float degrees)
        {
            // Moves the pivot to the origin, rotates, then moves back, so the rotation happens
            // around the pivot instead of the mesh origin.
            m.TransformFrom(mark, SpaceRtsXform.Translate(-pivot.X, -pivot.Y, -pivot.Z)
                .Then(SpaceRtsXform.RotateX(degrees)).Then(SpaceRtsXform.Translate(pivot.X, pivot.Y, pivot.Z)));
        }
        /// Rotate about +Z through `pivot`, every vertex added since `mark`.
        public static void RollFrom(SpaceRtsMesh m, int mark, SpaceRtsVec3 pivot, float degrees)
        {
            m.TransformFrom(mark, SpaceRtsXform.Translate(-pivot.X, -pivot.Y, -pivot.Z)
                .Then(SpaceRtsXform.RotateZ(degrees)).Then(SpaceRtsXform.Translate(pivot.X, pivot.Y, pivot.Z)));
        }
        /// Move everything added since `mark` by the given offset.
        public static void MoveFrom(SpaceRtsMesh m, int mark, float x, float y, float z)
        {
            m.TransformFrom(mark, SpaceRtsXform.Translate(x, y, z));
        }
        /// Scale heights of everything added since `mark` by s, never below zero.
        public static void FlattenFrom(SpaceRtsMesh m, int mark, float s)
        {
            // Edits stored vertex heights directly, with no transform involved. A negative or zero
            // `s` flattens everything to the ground.
            for (int i = mark; i < m.VertCount; i++)
            {
                SpaceRtsVec3 v = m.Verts[i];
                m.Verts[i] = V(v.X, Math.Max(0f, v.Y * s), v.Z);
            }
        }
        /// Shift anything added since `mark` so its lowest point sits at `floor`.
        public static void RestOnGround(SpaceRtsMesh m, int mark, float floor)
        {
            // If nothing was added since `mark`, `lo` stays at MaxValue and the mesh is not moved.
            float lo = float.MaxValue;
            for (int i = mark; i < m.VertCount; i++) lo = Math.Min(lo, m.Verts[i].Y);
            if (lo < float.MaxValue) MoveFrom(m, mark, 0f, floor - lo, 0f);
        }

        /// Char everything added since `mark`: darken by `steps`, put out lit
        /// faces and turn cycling ramps to soot.
        public static void Char(SpaceRtsMesh m, int mark, int steps)
        {
            // Finds the first triangle whose first index reaches `mark`. This assumes later
            // triangles follow earlier ones. If none qualifies, `from` ends at TriCount and
            // nothing changes.
            int from = 0;
            for (int t = 0; t < m.TriCount; t++)
            {
                if (m.Indices[t * 3] >= mark) { from = t; break; }
                from = t + 1;
            }
            for (int t = from; t < m.TriCount; t++)
            {
                SpaceRtsMaterial mat = m.Materials[t];
                // Faces on either cycling ramp become a fixed dark Metal shade no matter how many
                // steps are given.
                if (mat.Ramp == FireCycle || mat.Ramp == EnergyCycle) { m.Materials[t] = M(Metal, -14); continue; }
                bool hot = (mat.Flags & 1) != 0;
                int flags = mat.Flags & ~1;
                // Faces with flag bit 1 lose that bit and get a fixed offset of −6. Other faces
                // are darkened relative to their current offset.
                int offset = hot ? -6 : mat.Offset - steps;
                m.Materials[t] = new SpaceRtsMaterial(mat.Ramp, offset, (byte)flags);
            }
        }

        /// Half width and half depth of a block `tiles` wide.
        public static void FootprintHalf(int tiles, out float halfW, out float halfD)
        {
            // Each tile is 16 units wide, so half the width is 8 per tile. The depth comes from
            // KingsCamera for the full width and is then halved.
            halfW = tiles * 8f;
            halfD = KingsCamera.FootprintDepth(tiles * 16f) * 0.5f;
        }
        public static float[] Octagon(float hw, float hd, float cut)
        {
            // Corners are cut by `cut` × hw along x. The z cut is that amount divided by
            // GroundScale, but no more than 60% of hd, so the two cuts on one side never overlap.
            float off = cut * hw;
            float depthOff = Math.Min(off / KingsCamera.GroundScale, hd * 0.6f);
            // Eight x,z pairs go around the outline in order, in the flat layout that Slab reads.
            return new[]
            {
                -hw + off, -hd,
                hw - off, -hd,
                hw, -hd + depthOff,
                hw, hd - depthOff,
                hw - off, hd,
                -hw + off, hd,
                -hw, hd - depthOff,
                -hw, -hd + depthOff,
            };
        }

        /// Lift anything added since `mark` that lies below y = 0 onto it.
        public static void ClampGround(SpaceRtsMesh m, int mark)
        {
            for (int i = mark; i < m.VertCount; i++)
                if (m.Verts[i].Y < 0f) m.Verts[i] = V(m.Verts[i].X, 0f, m.Verts[i].Z);
        }

        /// <summary>
        /// Because the search starts at 0, the result is never negative, even if every vertex lies
        /// below ground.
        /// </summary>
        static float MaxY(SpaceRtsMesh m, int mark)
        {
            float top = 0f;
            for (int i = mark; i < m.VertCount; i++) top = Math.Max(top, m.Verts[i].Y);
            return top;
        }

        /// Unfinished building: cap the height, dull the tones, mark the cut top
        /// and stand a post at each corner.
        public static void Construction(SpaceRtsMesh m, int mark, int stage, bool thalassin, float halfW, float halfD)
        {
            float top = MaxY(m, mark);
            // The cap keeps 18%, 48% or 78% of the height for stages 0, 1 and 2 or above, but
            // never less than 2.5. For example, a height of 40 at stage 1 is capped at 19.2.
            float cap = Math.Max(2.5f, top * (stage == 0 ? 0.18f : stage == 1 ? 0.48f : 0.78f));
            for (int i = mark; i < m.VertCount; i++)
                if (m.Verts[i].Y > cap) m.Verts[i] = V(m.Verts[i].X, cap, m.Verts[i].Z);
            for (int t = 0; t < m.TriCount; t++)
            {
                // Only the first index of each triangle is compared with `mark`.
                if (m.Indices[t * 3] < mark) continue;
                SpaceRtsMaterial mat = m.Materials[t];
                bool hot = (mat.Flags & 1) != 0;
                // Glowing or cycling faces turn dark Metal. Team faces turn grey before stage 2.
                // At stage 0, every other face is darkened by two steps.
                if (mat.Ramp == FireCycle || mat.Ramp == EnergyCycle || hot) m.Materials[t] = M(Metal, -12);
                else if (mat.Ramp == Team && stage < 2) m.Materials[t] = M(Metal, -3);
                else if (stage == 0) m.Materials[t] = new SpaceRtsMaterial(mat.Ramp, mat.Offset - 2, mat.Flags);
            }
            SpaceRtsMaterial cancel = thalassin ? M(5, -6) : M(6, -7);
            for (int t = 0; t < m.TriCount; t++)
            {
                int a = m.Indices[t * 3], b = m.Indices[t * 3 + 1], c = m.Indices[t * 3 + 2];
                // A triangle counts as part of the cut top when all three of its vertices sit
                // exactly at `cap`. Exact equality works because the clamp above wrote `cap`
                // itself into those vertices.
                if (a >= mark && m.Verts[a].Y == cap && m.Verts[b].Y == cap && m.Verts[c].Y == cap) m.Materials[t] = cancel;
            }

            // A post stands at each of the four corners, at 86% of the half extents, and rises 3
            // units above the cut.
            float cx = halfW * 0.86f, cz = halfD * 0.86f;
            SpaceRtsMaterial dark = thalassin ? M(Glass, 1) : M(6, -3);
            float arm = cap + 3f;
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    SpaceRtsVec3 p = V(sx * cx, 0f, sy * cz);
                    if (thalassin)
                    {
                        m.AddPrism(p, 0.9f, 0.6f, arm, 6, 0f, dark, dark);
                        m.AddDome(V(p.X, arm, p.Z), 1.2f, 1.1f, 6, 2, Lit(Glass, 1));
                    }
                    else
                    {
                        m.AddTaperedBox(p.X, 0f, p.Z, 1.6f, 1.6f, 0.8f, 0.8f, arm, 0f, dark, dark);
                        m.AddPyramid(V(p.X, arm, p.Z), V(1f, 2.4f, 1f), dark);
                    }
                }
        }

        /// Unfinished building under timber scaffolding: cap the height, show
        /// the cut top as earth and, at stage 0, lay out logs and a crate.
        public static void Construction(SpaceRtsMesh m, int mark, int stage, float halfW, float halfD)
        {
            float top = MaxY(m, mark);
            // Same as the other overload, but keeping 16%, 45% or 74% per stage, again with a
            // minimum of 2.5.
            float cap = Math.Max(2.5f, top * (stage == 0 ? 0.16f : stage == 1 ? 0.45f : 0.74f));
            for (int i = mark; i < m.VertCount; i++)
                if (m.Verts[i].Y > cap) m.Verts[i] = V(m.Verts[i].X, cap, m.Verts[i].Z);
            for (int t = 0; t < m.TriCount; t++)
            {
                if (m.Indices[t * 3] < mark) continue;
                SpaceRtsMaterial mat = m.Materials[t];
                int a = m.Indices[t * 3], b = m.Indices[t * 3 + 1], c = m.Indices[t * 3 + 2];
                // Cut-top faces get Earth, with the shade alternating by triangle parity. They
                // skip the remaining material rules.
                if (m.Verts[a].Y == cap && m.Verts[b].Y == cap && m.Verts[c].Y == cap)
                {
                    m.Materials[t] = M(Earth, (t & 1) == 0 ? -2 : -4);
                    continue;
                }
                // Ramp 13 is treated like the fire cycle here. Team and Thatch faces become Timber
                // before stage 2 (Thatch shares its value with Eye), and Snow always becomes
                // Timber.
                if (mat.Ramp == FireCycle || mat.Ramp == 13 || (mat.Flags & 1) != 0) m.Materials[t] = M(Metal, -10);
                else if (stage < 2 && (mat.Ramp == Team || mat.Ramp == Thatch))
                    m.Materials[t] = M(Timber, mat.Ramp == Team ? 1 : 3);
                else if (mat.Ramp == Snow) m.Materials[t] = M(Timber, 2);
                else if (stage == 0) m.Materials[t] = new SpaceRtsMaterial(mat.Ramp, mat.Offset - 1, mat.Flags);
            }

            // Scaffold: four corner posts reaching 4 above the cut, side rails along z at
            // mid-height and near the top, front rails along x at +cz, and one diagonal brace in
            // front.
            float cx = halfW * 0.84f, cz = halfD * 0.80f;
            float arm = cap + 4f;
            SpaceRtsMaterial timber = M(Timber, 1), darkWood = M(Timber, 3);
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2) Beam(m, V(sx * cx, 0f, sz * cz), V(sx * cx, arm, sz * cz), 1.1f, 1.1f, timber);
                Beam(m, V(sx * cx, cap * 0.5f + 1f, -cz), V(sx * cx, cap * 0.5f + 1f, cz), 0.8f, 0.8f, darkWood);
                Beam(m, V(sx * cx, arm - 1f, -cz), V(sx * cx, arm - 1f, cz), 0.8f, 0.8f, darkWood);
            }
            Beam(m, V(-cx, arm - 1f, cz), V(cx, arm - 1f, cz), 0.8f, 0.8f, darkWood);
            Beam(m, V(-cx, cap * 0.5f + 1f, cz), V(cx, cap * 0.5f + 1f, cz), 0.8f, 0.8f, darkWood);
            Beam(m, V(-cx, 0.5f, cz + 0.6f), V(cx * 0.1f, arm - 1.5f, cz + 0.6f), 0.7f, 0.7f, timber);

            if (stage == 0)
            {
                // Stage 0 adds three logs along z at the +cz side. The first two lie side by side
                // 1.6 apart, and the third rests 1.2 higher, between them.
                for (int j = 0; j < 3; j++)
                {
                    float y = 0.8f + (j == 2 ? 1.2f : 0f);
                    float x = cx * 0.55f + (j == 2 ? 0.8f : j * 1.6f);
                    Rod(m, V(x, y, cz - 6f), V(x, y, cz + 2f), 0.8f, 0.8f, 6, M(Timber, 2), Flat(Parch, -1));
                }
                m.AddBox(V(-cx * 0.55f, 1.4f, cz - 2f), V(4f, 2.8f, 3.4f), M(1, 0));
            }
        }

        /// Damage plus smoke puffs rising over each point; a radius of 10 or
        /// more makes them larger and higher.
        public static void Burning(SpaceRtsMesh m, int mark, SpaceRtsVec3[] points, float radius, int frame)
        {
            // A radius of 10 or more raises both the flame scale (through `gain`) and the smoke
            // height.
            bool shop = radius >= 10f;
            float gain = shop ? 1.5f : 1f;
            Damage(m, mark, points, radius, gain);
            for (int i = 0; i < points.Length; i++)
            {
                SpaceRtsVec3 p = points[i];
                for (int j = 0; j < 2; j++)
                {
                    // The phase runs 0–3 and repeats every four frames. Adding j and i staggers
                    // the puffs, so neighbouring puffs sit at different points in the cycle.
                    int phase = (frame + j * 2 + i) & 3;
                    // For example, at frame 5 with i = 0 and j = 1 the phase is 3. In the smaller
                    // case this gives r = 3.05, rise = 2.7 and a height 14.6 above the point.
                    float r = (1.4f + phase * 0.55f) * gain, rise = phase * 0.9f, ht = shop ? 12f + phase * 2.2f : 0f;
                    SpaceRtsVec3 c = V(p.X + rise + (j == 0 ? -0.8f : 0.8f), p.Y + 5f + phase * 3.2f + ht, p.Z - rise * 0.5f);
                    int hot = shop ? -11 : -7;
                    // The offset rises with the phase, so puffs get lighter as they climb. The
                    // lower half of each puff is two steps darker.
                    Ellipsoid(m, c, r, r * 0.85f, r, r * 0.6f, 6, 2, Flat(Metal, hot + phase), Flat(Metal, hot - 2 + phase));
                }
            }
        }

        static float Hash01(int a, int b)
        {
            // A deterministic integer mix that maps any (a, b) pair to a value from 0 to 1
            // inclusive. Integer overflow in the multiplications simply wraps.
            uint h = (uint)(a * 374761393 + b * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (float)((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }

        /// The ruin: an octagonal earth pad ringed by low blocks, a central
        /// mound, and a scatter of stones and fallen beams.
        public static void Rubble(SpaceRtsMesh m, float halfW, float halfD, int seed, float stone, float height)
        {
            int begin = m.Mark();
            // The earth pad is an octagon 0.5 high, drawn inside the ring of blocks.
            Slab(m, Octagon(halfW * 0.68f, halfD * 0.62f, 0.45f), 0f, 0.5f, 0.10f,
                M(Earth, -6), M(Earth, -5));
            // The ring count grows with width, for example 14 + 8 = 22 blocks when halfW is 16.
            int stumps = 14 + (int)(halfW * 0.5f);
            for (int i = 0; i < stumps; i++)
            {
                // Each block takes an evenly spaced angle, jittered forward by up to 0.6 of a
                // step. It sits 66–90% of the way out to the half extents.
                double theta = (i + Hash01(seed + 20, i) * 0.6) / stumps * Math.PI * 2.0;
                float stride = 0.66f + Hash01(seed + 21, i) * 0.24f;
                float bx = (float)Math.Cos(theta) * halfW * stride;
                float bz = (float)Math.Sin(theta) * halfD * stride;
                float span = 2f + Hash01(seed + 22, i) * 3.6f;
                float depth = span * (0.6f + Hash01(seed + 23, i) * 0.5f);
                // About 30% of the blocks use the charred ramp, and the rest use Earth shades.
                bool charred = Hash01(seed + 24, i) < 0.3f;
                m.AddTaperedBox(bx, 0f, bz, span * 1.4f, depth * 1.4f, span, depth, 0.4f + Hash01(seed + 25, i) * 0.7f, Hash01(seed + 26, i) - 0.5f,
                    charred ? M(3, -4) : M(Earth, -5 + i % 3),
                    charred ? M(3, -2) : M(Earth, -4 + i % 2));
            }
            // The central mound is a tapered box whose height scales with `height`.
            SpaceRtsMaterial wallA = M(Metal, -5), wallB = M(Earth, -4);
            float cx = halfW * 0.62f, cz = halfD * 0.55f;
            m.AddTaperedBox(0f, 0.5f, 0f, cx * 1.5f, cz * 1.4f, cx * 0.9f, cz * 0.8f, height * 0.55f, -1f, wallA, wallB);
            int courses = 16 + (int)(halfW * 0.7f);
            for (int i = 0; i < courses; i++)
            {
                float ox = (Hash01(seed, i) * 2f - 1f) * cx, oz = (Hash01(seed + 1, i) * 2f - 1f) * cz;
                // `inner` is 1 at the centre and 0 at the edge of the scatter rectangle, so pieces
                // near the middle sit higher on the mound.
                float inner = 1f - Math.Max(Math.Abs(ox) / cx, Math.Abs(oz) / cz);
                float lift = 0.5f + inner * height * 0.6f, span = 1.6f + Hash01(seed + 2, i) * 2.6f;
                // `stone` is the chance that a piece is a rock. Otherwise it becomes a timber beam
                // leaning out in a random direction, ending no lower than 0.5.
                if (Hash01(seed + 3, i) < stone)
                {
                    m.AddTaperedBox(ox, lift - 0.6f, oz, span * 1.3f, span * 1.1f, span, span * 0.8f, span * 0.8f,
                        Hash01(seed + 4, i) - 0.5f, M(Metal, -2 + i % 3), M(Metal, 1 + i % 2));
                }
                else
                {
                    float t = Hash01(seed + 5, i) * 6.283f, tilt = 5f + span * 2f;
                    SpaceRtsVec3 foot = V(ox, lift, oz);
                    SpaceRtsVec3 guess = V(ox + (float)Math.Cos(t) * tilt, Math.Max(0.5f, lift - 1.5f + Hash01(seed + 6, i) * 3f), oz + (float)Math.Sin(t) * tilt);
                    Beam(m, foot, guess, 1.2f, 1.2f, M(Timber, -5 + i % 2));
                }
            }
            // Lifts any geometry that went below the ground, such as rocks placed 0.6 below their
            // lift height.
            ClampGround(m, begin);
        }

        /// Demolition frame: sinks and scatters what was added since `mark`,
        /// chars it and lays rubble over the site.
        public static void Collapse(SpaceRtsMesh m, int mark, int frame,
            float halfW, float halfD, int seed, float stone, float height)
        {
            // The height is at least 1, so `weight` can never divide by zero on a flat part.
            float top = Math.Max(1f, MaxY(m, mark));
            // Frames 0, 1 and 2 or above sink the part by 30%, 56% and 80% of its height.
            float drop = top * (frame == 1 ? 0.56f : frame == 0 ? 0.30f : 0.80f);
            float spread = frame == 1 ? 2.6f : frame == 0 ? 1.4f : 3.6f;
            for (int i = mark; i < m.VertCount; i++)
            {
                SpaceRtsVec3 v = m.Verts[i];
                // The key comes from the position rounded to half units. Vertices at the same
                // position therefore get the same hash and the same displacement, and shared edges
                // move together.
                int key = (int)Math.Round(v.X * 2f) * 73856093
                    ^ (int)Math.Round(v.Y * 2f) * 19349663 ^ (int)Math.Round(v.Z * 2f) * 83492791;
                // `weight` grows with original height, so higher vertices spread, flare and drop
                // further than those near the ground.
                float weight = v.Y / top;
                float outX = (Hash01(seed + 11, key) * 2f - 1f) * spread * (0.3f + weight);
                float outZ = (Hash01(seed + 12, key) * 2f - 1f) * spread * (0.3f + weight);
                float flare = 1f + weight * (0.05f + frame * 0.05f);
                float lowered = v.Y - drop - Hash01(seed + 13, key) * spread * weight * 2.5f;
                // Vertices pushed below the ground are pulled 15% toward the origin in x and z,
                // then clamped to height 0.
                float crush = lowered < 0f ? 0.85f : 1f;
                m.Verts[i] = V((v.X * flare + outX) * crush, Math.Max(0f, lowered), (v.Z * flare + outZ) * crush);
            }
            // Charring deepens by two steps each frame. The rubble height is 50%, 75% or 95% of
            // `height` for frames 0, 1 and 2 or above.
            Char(m, mark, 2 + frame * 2);
            Rubble(m, halfW, halfD, seed, stone, height * (frame == 1 ? 0.75f : frame == 0 ? 0.5f : 0.95f));
        }

        /// Scorch faces within `radius` of each point, then set flames and
        /// debris at the points.
        public static void Damage(SpaceRtsMesh m, int mark, SpaceRtsVec3[] points, float radius, float scale = 1f)
        {
            // The points are mapped through the current transform, so they are compared in the
            // same space as the stored vertices.
            SpaceRtsVec3[] projected = new SpaceRtsVec3[points.Length];
            for (int i = 0; i < points.Length; i++) projected[i] = m.Current.Point(points[i]);
            for (int t = 0; t < m.TriCount; t++)
            {
                int a = m.Indices[t * 3], b = m.Indices[t * 3 + 1], c = m.Indices[t * 3 + 2];
                if (a < mark) continue;
                SpaceRtsVec3 centroid = (m.Verts[a] + m.Verts[b] + m.Verts[c]) * (1f / 3f);
                for (int i = 0; i < projected.Length; i++)
                {
                    // Each triangle is darkened at most once, by the first point close enough to
                    // it. Glowing faces become dark Metal, Team faces turn grey, and all others
                    // drop five steps.
                    if ((centroid - projected[i]).Length() >= radius) continue;
                    SpaceRtsMaterial mat = m.Materials[t];
                    if ((mat.Flags & 1) != 0) { m.Materials[t] = M(Metal, -10); break; }
                    m.Materials[t] = mat.Ramp == Team ? M(Metal, -6)
                        : new SpaceRtsMaterial(mat.Ramp, mat.Offset - 5, mat.Flags);
                    break;
                }
            }
            // Flames and debris are added after the scorch loop, so the new pyramids and boxes are
            // not scorched themselves. Only the flames scale with `scale`.
            for (int i = 0; i < points.Length; i++)
            {
                SpaceRtsVec3 p = points[i];
                int hot = -2 - i % 3;
                m.AddPyramid(V(p.X, p.Y - 0.5f, p.Z), V(3.6f * scale, 6.5f * scale, 3f * scale), Lit(FireCycle, hot));
                m.AddPyramid(V(p.X + 2.2f * scale, p.Y - 0.5f, p.Z - 1f), V(2.4f * scale, 4.2f * scale, 2.2f * scale), Lit(FireCycle, -4 + i % 2));
                m.AddPyramid(V(p.X - 2.0f * scale, p.Y - 0.5f, p.Z + 0.6f), V(2f * scale, 3f * scale, 2f * scale), Lit(FireCycle, -1));
                m.AddBox(V(p.X - 2.6f, p.Y + 0.4f, p.Z + 2f), V(1.8f, 1f, 1.4f), M(Metal, -10));
                m.AddBox(V(p.X + 1.0f, p.Y + 0.3f, p.Z + 2.6f), V(1.2f, 0.8f, 1f), M(Metal, -6));
            }
        }

        /// Shift pixels of the first colour cycle by position so the cycle runs
        /// across the sprites as diagonal bands.
        public static void PostProcess(SpaceRtsSpriteSheet sheet)
        {
            // Pixels inside the first cycle's index range move along the cycle by y + x/2. For
            // example, with a length of 8, the value base+3 at x = 4, y = 2 becomes base + (2 + 2
            // + 3) % 8 = base+7.
            byte baseIndex = KingsPalette.CycleStart[0];
            int cycleLength = KingsPalette.CycleLength[0];
            for (int s = 0; s < sheet.Sprites.Length; s++)
            {
                SpaceRtsSprite sprite = sheet.Sprites[s];
                for (int y = 0; y < sprite.Height; y++)
                    for (int x = 0; x < sprite.Width; x++)
                    {
                        int v = sprite.Pixels[y * sprite.Width + x];
                        if (v >= baseIndex && v < baseIndex + cycleLength)
                            sprite.Pixels[y * sprite.Width + x] = (byte)(baseIndex + (((y + (x >> 1) + (v - baseIndex)) % cycleLength)));
                    }
            }
        }

        /// <summary>
        /// A scratch index buffer shared by Slab, Fin and FinX. It is reused on every call, so a
        /// polygon may have at most 64 points.
        /// </summary>
        static readonly int[] ids = new int[64];
    }
}
