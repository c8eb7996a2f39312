/*
 * Static helpers for building low-poly models in a SpaceRtsMesh and reworking the part of a mesh
 * added after a vertex mark. Material shortcuts feed the geometry builders, which place boxes,
 * prisms, domes and polygon slabs along segments or at points, using PushTransform/PopTransform
 * pairs that must stay balanced. The "From" helpers and Char, Construction and Damage take a mark
 * (a VertCount taken before a part was built) and change only vertices or triangles at or after
 * it, so a caller records the mark, builds, then applies them. PostProcess works on the finished
 * sprite sheet, not the mesh, and all face-building helpers share one static index buffer.
 */
using System;

namespace InternetCafeIdle
{
    public static class SpaceRtsModelKit
    {
        /// <summary>
        /// Ramp indices passed into SpaceRtsMaterial; FireCycle and EnergyCycle are treated as lit
        /// by Char and Construction alongside materials with flag bit 1.
        /// </summary>
        public const int Metal = 1;
        public const int Team = 7;
        public const int Glass = 19;
        public const int Eye = 17;
        public const int Hazard = 18;
        public const int Crystal = 4;
        public const int FireCycle = 14;
        public const int EnergyCycle = 15;

        public static SpaceRtsVec3 V(float x, float y, float z) { return new SpaceRtsVec3(x, y, z); }
        /// <summary>
        /// Material shortcuts differ only in the flags byte: M uses 0, Flat 2 and Sheet 4, while
        /// Fin ORs flag 4 into an existing material.
        /// </summary>
        public static SpaceRtsMaterial M(int ramp, int offset = 0) { return new SpaceRtsMaterial(ramp, offset, 0); }
        public static SpaceRtsMaterial Lit(int ramp, int offset = 0) { return SpaceRtsMaterial.Emissive(ramp, offset); }

        public static SpaceRtsMaterial Flat(int ramp, int offset = 0)
        {
            return new SpaceRtsMaterial(ramp, offset, 2);
        }

        public static SpaceRtsMaterial Sheet(int ramp, int offset = 0)
        {
            return new SpaceRtsMaterial(ramp, offset, 4);
        }

        // ---- geometry builders --------------------------------------

        public static SpaceRtsXform Along(SpaceRtsVec3 a, SpaceRtsVec3 b, out float length)
        {
            // Builds a frame whose local Y runs from a towards b with origin at a, so builders can
            // lay geometry along +Y for len units; e.g. a=(0,0,0), b=(0,10,0) gives len 10,
            // Y=(0,1,0), Z=(0,0,1), X=(1,0,0).
            var d = b - a;
            length = d.Length();
            // Points closer than 1e-5 give no usable direction, so the axis falls back to Up
            // rather than dividing by a near-zero length.
            var up = length > 1.0E-05f ? d * (1f / length) : SpaceRtsVec3.Up;
            // The helper axis is X unless the segment is within about 25° of X, where Z is used,
            // so the cross product never nears zero; it is normalized next because the two inputs
            // need not be perpendicular.
            var right = SpaceRtsVec3.Cross(Math.Abs(up.X) < 0.9f ? V(1f, 0f, 0f) : V(0f, 0f, 1f), up);
            var front = right.Normalized();
            // The third axis is rebuilt from the two unit, perpendicular axes so the frame stays
            // orthonormal.
            var left = SpaceRtsVec3.Cross(up, front);
            return new SpaceRtsXform { Ax = left, Ay = up, Az = front, T = a };
        }

        public static void Beam(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float w, float d, SpaceRtsMaterial mat)
        {
            float len;
            m.PushTransform(Along(a, b, out len));
            // The box centre is lifted half the length along local Y so the box spans a to b
            // rather than being centred on a.
            m.AddBox(V(0f, len * 0.5f, 0f), V(w, len, d), mat);
            m.PopTransform();
        }

        public static void Strut(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float w0, float d0, float w1, float d1, SpaceRtsMaterial mat)
        {
            float len;
            m.PushTransform(Along(a, b, out len));
            // The tapered box runs from a to b, with w0×d0 and w1×d1 as its two end sizes and the
            // same material for both faces.
            m.AddTaperedBox(0f, 0f, 0f, w0, d0, w1, d1, len, 0f, mat, mat);
            m.PopTransform();
        }

        public static void Rod(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float r0, float r1, int sides, SpaceRtsMaterial mat, SpaceRtsMaterial cap)
        {
            float len;
            m.PushTransform(Along(a, b, out len));
            // The angle argument is 180/sides, half the 360/sides step between neighbouring sides;
            // for 6 sides that is 30°.
            m.AddPrism(V(0f, 0f, 0f), r0, r1, len, sides, 180f / sides, mat, cap);
            m.PopTransform();
        }

        public static void Rod(SpaceRtsMesh m, SpaceRtsVec3 a, SpaceRtsVec3 b, float r0, float r1, int sides, SpaceRtsMaterial mat)
        {
            Rod(m, a, b, r0, r1, sides, mat, mat);
        }

        public static void Ellipsoid(SpaceRtsMesh m, SpaceRtsVec3 c, float rx, float ry, float rz, float lower, int sides, int rings, SpaceRtsMaterial top, SpaceRtsMaterial bottom)
        {
            // A unit dome is scaled to the three radii, then moved to c, so rx, ry and rz are the
            // semi-axes.
            m.PushTransform(SpaceRtsXform.Scale(rx, ry, rz).Then(SpaceRtsXform.Translate(c.X, c.Y, c.Z)));
            m.AddDome(V(0f, 0f, 0f), 1f, 1f, sides, rings, top);
            m.PopTransform();
            // The lower half reuses the dome with Y scaled by -lower, mirroring it below the
            // centre with one fewer ring (at least one); lower of zero or less leaves an open
            // upper dome.
            if (lower > 0f)
            {
                m.PushTransform(SpaceRtsXform.Scale(rx, -lower, rz).Then(SpaceRtsXform.Translate(c.X, c.Y, c.Z)));
                m.AddDome(V(0f, 0f, 0f), 1f, 1f, sides, Math.Max(1, rings - 1), bottom);
                m.PopTransform();
            }
        }

        public static void Ellipsoid(SpaceRtsMesh m, SpaceRtsVec3 c, float rx, float ry, float rz, int sides, int rings, SpaceRtsMaterial mat)
        {
            // Passing ry as the lower depth makes the shape symmetric top to bottom.
            Ellipsoid(m, c, rx, ry, rz, ry, sides, rings, mat, mat);
        }

        public static void Slab(SpaceRtsMesh m, float[] xz, float y0, float y1, float inset, SpaceRtsMaterial sides, SpaceRtsMaterial top)
        {
            // xz holds n corner pairs (x0,z0,x1,z1,…); n may not exceed the 64 entries of ids,
            // since the caps write one index per corner.
            int n = xz.Length / 2;
            float cx = 0f, cz = 0f;
            for (var i = 0; i < n; i++)
            {
                cx += xz[i * 2];
                cz += xz[i * 2 + 1];
            }
            // Corner average used both as the point the top ring shrinks towards and as the
            // reference centre for the faces.
            cx /= n;
            cz /= n;
            var box = m.VertCount;
            for (var i = 0; i < n; i++)
            {
                m.AddVert(V(xz[i * 2], y0, xz[i * 2 + 1]));
                // Vertices interleave: even offsets are the bottom ring at y0, odd offsets the top
                // ring at y1 pulled towards the centre by inset; with centre (0,0) and inset 0.25,
                // corner (10,0) gets a top at (7.5,0).
                m.AddVert(V(xz[i * 2] + (cx - xz[i * 2]) * inset, y1, xz[i * 2 + 1] + (cz - xz[i * 2 + 1]) * inset));
            }
            // The centre goes through Current, as Damage does with its points before comparing
            // them with Verts, so it sits in the same space as the stored vertices.
            var center = m.Current.Point(V(cx, (y0 + y1) * 0.5f, cz));
            for (var i = 0; i < n; i++)
            {
                // Wrapping j to 0 closes the ring with a final side quad from the last corner back
                // to the first.
                var j = (i + 1) % n;
                ids[0] = box + i * 2;
                ids[1] = box + j * 2;
                ids[2] = box + j * 2 + 1;
                ids[3] = box + i * 2 + 1;
                m.AddFace(ids, 4, center, sides);
            }
            for (var i = 0; i < n; i++)
            {
                ids[i] = box + i * 2;
            }
            m.AddFace(ids, n, center, sides);
            for (var i = 0; i < n; i++)
            {
                ids[i] = box + i * 2 + 1;
            }
            m.AddFace(ids, n, center, top);
        }

        public static void Fin(SpaceRtsMesh m, SpaceRtsMaterial mat, SpaceRtsVec3 p0, SpaceRtsVec3 p1, SpaceRtsVec3 p2, SpaceRtsVec3 p3)
        {
            // A copy of the material with flag 4 set; the original keeps its own flags.
            var flat = new SpaceRtsMaterial(mat.Ramp, mat.Offset, (byte)(mat.Flags | 4));
            ids[0] = m.AddVert(p0);
            ids[1] = m.AddVert(p1);
            ids[2] = m.AddVert(p2);
            ids[3] = m.AddVert(p3);
            var n = SpaceRtsVec3.Cross(m.Verts[ids[1]] - m.Verts[ids[0]], m.Verts[ids[2]] - m.Verts[ids[0]]);
            // The reference centre sits one unit behind the quad, opposite the normal from the
            // p0→p1→p2 winding, which gives AddFace a point on a known side of the single face.
            var center = m.Verts[ids[0]] - n.Normalized();
            m.AddFace(ids, 4, center, flat);
        }

        public static void FinX(SpaceRtsMesh m, float x, float thickness, float[] yz, SpaceRtsMaterial sides, SpaceRtsMaterial edge)
        {
            // yz holds corner pairs in the plane x; each corner gets a vertex half the thickness
            // to either side, even offsets on the −X face and odd on the +X face.
            int n = yz.Length / 2;
            var box = m.VertCount;
            float cy = 0f, cz = 0f;
            for (var i = 0; i < n; i++)
            {
                m.AddVert(V(x - thickness * 0.5f, yz[i * 2], yz[i * 2 + 1]));
                m.AddVert(V(x + thickness * 0.5f, yz[i * 2], yz[i * 2 + 1]));
                cy += yz[i * 2];
                cz += yz[i * 2 + 1];
            }
            var center = m.Current.Point(V(x, cy / n, cz / n));
            for (var i = 0; i < n; i++)
            {
                ids[i] = box + i * 2;
            }
            // The two polygon faces share the material sides; only the ring of quads between them
            // uses edge.
            m.AddFace(ids, n, center, sides);
            for (var i = 0; i < n; i++)
            {
                ids[i] = box + i * 2 + 1;
            }
            m.AddFace(ids, n, center, sides);
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                ids[0] = box + i * 2;
                ids[1] = box + j * 2;
                ids[2] = box + j * 2 + 1;
                ids[3] = box + i * 2 + 1;
                m.AddFace(ids, 4, center, edge);
            }
        }

        /// <summary>Hip→foot knee position for a planted two-segment leg.</summary>
        public static SpaceRtsVec3 Knee(SpaceRtsVec3 hip, SpaceRtsVec3 foot, float upper, float lower, SpaceRtsVec3 bend)
        {
            // Uses the law of cosines for the triangle hip–knee–foot: along is how far the knee
            // projects onto hip→foot, lift its height off that line.
            var aim = foot - hip;
            var dist = aim.Length();
            // With hip and foot together there is no direction, so the knee is simply placed upper
            // units along bend.
            if (dist < 0.0001f)
            {
                return hip + bend * upper;
            }
            // A foot beyond the full leg length is treated as just inside reach, keeping the
            // square root below non-negative and the leg a little bent; fwd still uses the true
            // direction.
            var reach = upper + lower - 0.01f;
            if (dist > reach)
            {
                dist = reach;
            }
            var fwd = aim * (1f / aim.Length());
            // Example: upper=lower=5, dist=6 gives along=(25−25+36)/12=3 and lift=√(25−9)=4.
            var along = (upper * upper - lower * lower + dist * dist) / (2f * dist);
            var lift = (float)Math.Sqrt(Math.Max(0f, upper * upper - along * along));
            // Removing bend's component along fwd leaves the perpendicular direction the knee bows
            // towards.
            var side = (bend - fwd * SpaceRtsVec3.Dot(bend, fwd)).Normalized();
            return hip + fwd * along + side * lift;
        }

        public static void PitchFrom(SpaceRtsMesh m, int mark, SpaceRtsVec3 pivot, float degrees)
        {
            // Moves the pivot to the origin, rotates about X, then moves back, so only vertices
            // from mark turn about the pivot.
            m.TransformFrom(mark, SpaceRtsXform.Translate(-pivot.X, -pivot.Y, -pivot.Z).Then(SpaceRtsXform.RotateX(degrees)).Then(SpaceRtsXform.Translate(pivot.X, pivot.Y, pivot.Z)));
        }

        public static void RollFrom(SpaceRtsMesh m, int mark, SpaceRtsVec3 pivot, float degrees)
        {
            m.TransformFrom(mark, SpaceRtsXform.Translate(-pivot.X, -pivot.Y, -pivot.Z).Then(SpaceRtsXform.RotateZ(degrees)).Then(SpaceRtsXform.Translate(pivot.X, pivot.Y, pivot.Z)));
        }

        public static void MoveFrom(SpaceRtsMesh m, int mark, float x, float y, float z)
        {
            m.TransformFrom(mark, SpaceRtsXform.Translate(x, y, z));
        }

        public static void FlattenFrom(SpaceRtsMesh m, int mark, float s)
        {
            for (var i = mark; i < m.VertCount; i++)
            {
                var p = m.Verts[i];
                // Y is scaled by s and clamped at zero, so s=0.5 takes 4 to 2 and any vertex that
                // ends below ground sits on it.
                m.Verts[i] = V(p.X, Math.Max(0f, p.Y * s), p.Z);
            }
        }

        public static void RestOnGround(SpaceRtsMesh m, int mark, float floor)
        {
            var min = float.MaxValue;
            for (var i = mark; i < m.VertCount; i++)
            {
                min = Math.Min(min, m.Verts[i].Y);
            }
            // With no vertices after mark, min stays MaxValue and nothing moves; otherwise the
            // lowest point lands on floor, e.g. min −3 and floor 0 shift everything up 3.
            if (min < float.MaxValue)
            {
                MoveFrom(m, mark, 0f, floor - min, 0f);
            }
        }

        public static void Char(SpaceRtsMesh m, int mark, int steps)
        {
            int first = 0;
            // Finds the first triangle whose first index is at or after mark; every triangle from
            // there on is recoloured.
            for (first = 0; first < m.TriCount; first++)
            {
                if (m.Indices[first * 3] >= mark)
                {
                    break;
                }
            }
            for (var i = first; i < m.TriCount; i++)
            {
                var mat = m.Materials[i];
                if (mat.Ramp == FireCycle || mat.Ramp == EnergyCycle)
                {
                    // Colour-cycling materials become a fixed dark metal so burnt parts stop
                    // animating.
                    m.Materials[i] = new SpaceRtsMaterial(SpaceRtsModelKit.Metal, -14, 0);
                    continue;
                }
                var flags = mat.Flags & ~1;
                // Lit materials lose flag bit 1 and are set to offset −6; the rest are darkened by
                // steps and keep their other flags.
                var offset = (mat.Flags & 1) != 0 ? -6 : mat.Offset - steps;
                m.Materials[i] = new SpaceRtsMaterial(mat.Ramp, offset, (byte)flags);
            }
        }

        public static void FootprintHalf(int tiles, out float halfW, out float halfD)
        {
            // Half width is tiles×8, half of tiles×16; half depth comes from the camera's
            // footprint depth for that full width.
            halfW = tiles * 8f;
            halfD = SpaceRtsCamera.FootprintDepth(tiles * 16f) * 0.5f;
        }

        static public float[] Octagon(float hw, float hd, float cut)
        {
            var a = cut * hw;
            // The corner cut is a=cut×hw along X; along Z it is divided by GroundScale and capped
            // at 60% of hd so the cuts cannot cross.
            var b = Math.Min(a / SpaceRtsCamera.GroundScale, hd * 0.6f);
            // Eight x,z pairs walking round the rectangle with cut corners, in the layout Slab and
            // FinX expect; hw=10, cut=0.2 gives a=2 and a front edge from x=−8 to 8.
            return new[] { -hw + a, -hd, hw - a, -hd, hw, -hd + b, hw, hd - b, hw - a, hd, -hw + a, hd, -hw, hd - b, -hw, -hd + b };
        }

        public static void ClampGround(SpaceRtsMesh m, int mark)
        {
            for (var i = mark; i < m.VertCount; i++)
            {
                var p = m.Verts[i];
                if (p.Y < 0f)
                {
                    m.Verts[i] = V(p.X, 0f, p.Z);
                }
            }
        }

        static float MaxY(SpaceRtsMesh m, int mark)
        {
            // Starting at zero means an empty range, or one wholly below ground, reports 0.
            var max = 0f;
            for (var i = mark; i < m.VertCount; i++)
            {
                max = Math.Max(max, m.Verts[i].Y);
            }
            return max;
        }

        /// <summary>
        /// Incomplete-construction form: stage 0 crops the model to about 18% of its finished height, stage 1 to about 48%,
        /// later stages to about 78%. Lit parts go dark, team colour is greyed until stage 2, and four bracing uprights are
        /// added at the corners of the footprint.
        /// </summary>
        public static void Construction(SpaceRtsMesh m, int mark, int stage, bool thalassin, float halfW, float halfD)
        {
            var top = MaxY(m, mark);
            const float floor = 2.5f;
            var fraction = stage == 0 ? 0.18f : stage == 1 ? 0.48f : 0.78f;
            // Height limit, e.g. top 20 at stage 1 gives 9.6; top 4 at stage 0 gives 0.72, raised
            // to the 2.5 floor.
            var limit = Math.Max(floor, top * fraction);
            for (var i = mark; i < m.VertCount; i++)
            {
                if (m.Verts[i].Y > limit)
                {
                    // Every vertex above the limit drops onto it, flattening the upper part into a
                    // cut surface.
                    m.Verts[i] = V(m.Verts[i].X, limit, m.Verts[i].Z);
                }
            }
            for (var i = 0; i < m.TriCount; i++)
            {
                // Only triangles whose first index is at or after mark are recoloured.
                if (m.Indices[i * 3] < mark)
                {
                    continue;
                }
                var mat = m.Materials[i];
                var lit = (mat.Flags & 1) != 0 || mat.Ramp == FireCycle || mat.Ramp == EnergyCycle;
                if (lit)
                {
                    m.Materials[i] = new SpaceRtsMaterial(SpaceRtsModelKit.Metal, -12, 0);
                }
                else if (mat.Ramp == SpaceRtsModelKit.Team && stage < 2)
                {
                    m.Materials[i] = new SpaceRtsMaterial(SpaceRtsModelKit.Metal, -3, 0);
                }
                else if (stage == 0)
                {
                    m.Materials[i] = new SpaceRtsMaterial(mat.Ramp, mat.Offset - 2, mat.Flags);
                }
            }
            // Every triangle lying flat at the cropped height becomes the deck.
            var deck = thalassin ? new SpaceRtsMaterial(5, -6, 0) : new SpaceRtsMaterial(6, -7, 0);
            for (var i = 0; i < m.TriCount; i++)
            {
                var p0 = m.Indices[i * 3];
                var p1 = m.Indices[i * 3 + 1];
                var p2 = m.Indices[i * 3 + 2];
                // Exact equality holds because cropped vertices were assigned limit itself;
                // vertices already at limit also count.
                if (p0 >= mark && m.Verts[p0].Y == limit && m.Verts[p1].Y == limit && m.Verts[p2].Y == limit)
                {
                    m.Materials[i] = deck;
                }
            }
            // Four bracing uprights rising above the remaining height: hex posts for Thal, square ones otherwise.
            var ux = halfW * 0.86f;
            var uz = halfD * 0.86f;
            var upright = thalassin ? M(SpaceRtsModelKit.Glass, 1) : M(6, -3);
            var uprightTop = limit + 3f;
            for (var sx = -1; sx <= 1; sx += 2)
            {
                for (var sz = -1; sz <= 1; sz += 2)
                {
                    var post = V(sx * ux, 0f, sz * uz);
                    if (thalassin)
                    {
                        m.AddPrism(post, 0.9f, 0.6f, uprightTop, 6, 0f, upright, upright);
                        m.AddDome(V(post.X, uprightTop, post.Z), 1.2f, 1.1f, 6, 2, SpaceRtsModelKit.Lit(SpaceRtsModelKit.Glass, 1));
                    }
                    else
                    {
                        m.AddTaperedBox(post.X, 0f, post.Z, 1.6f, 1.6f, 0.8f, 0.8f, uprightTop, 0f, upright, upright);
                        m.AddPyramid(V(post.X, uprightTop, post.Z), V(1f, 2.4f, 1f), upright);
                    }
                }
            }
        }

        /// <summary>
        /// Darken every triangle whose centre sits inside a damage point, then add flames and a couple of charred blocks
        /// at each point, and leave the rest of the building exactly as it is.
        /// </summary>
        public static void Damage(SpaceRtsMesh m, int mark, SpaceRtsVec3[] points, float radius)
        {
            // Points are mapped through Current to compare with stored vertices; the flames and
            // blocks below are placed from the untransformed points.
            var transformed = new SpaceRtsVec3[points.Length];
            for (var p = 0; p < points.Length; p++)
            {
                transformed[p] = m.Current.Point(points[p]);
            }
            for (var i = 0; i < m.TriCount; i++)
            {
                var p0 = m.Indices[i * 3];
                var p1 = m.Indices[i * 3 + 1];
                var p2 = m.Indices[i * 3 + 2];
                if (p0 < mark)
                {
                    continue;
                }
                var centre = (m.Verts[p0] + m.Verts[p1] + m.Verts[p2]) * (1f / 3f);
                for (var p = 0; p < transformed.Length; p++)
                {
                    // A triangle is hit when its centroid lies strictly within radius of any
                    // point.
                    if ((centre - transformed[p]).Length() >= radius)
                    {
                        continue;
                    }
                    var mat = m.Materials[i];
                    if ((mat.Flags & 1) != 0)
                    {
                        // The break stops checking further points, so a triangle inside several
                        // points is darkened once.
                        m.Materials[i] = new SpaceRtsMaterial(SpaceRtsModelKit.Metal, -10, 0);
                        break;
                    }
                    // Team colour becomes dark metal; other ramps keep ramp and flags with offset
                    // lowered by 5.
                    m.Materials[i] = mat.Ramp == SpaceRtsModelKit.Team ? new SpaceRtsMaterial(SpaceRtsModelKit.Metal, -6, 0) : new SpaceRtsMaterial(mat.Ramp, mat.Offset - 5, mat.Flags);
                    break;
                }
            }
            // Three flame pyramids and two charred blocks at each point.
            for (var p = 0; p < points.Length; p++)
            {
                var o = points[p];
                // Flame offsets vary with the point index so neighbouring fires differ: p=0 gives
                // −2 and −4, p=1 gives −3 and −3.
                m.AddPyramid(V(o.X, o.Y - 0.5f, o.Z), V(3.6f, 6.5f, 3f), SpaceRtsModelKit.Lit(SpaceRtsModelKit.FireCycle, -2 - p % 3));
                m.AddPyramid(V(o.X + 2.2f, o.Y - 0.5f, o.Z - 1f), V(2.4f, 4.2f, 2.2f), SpaceRtsModelKit.Lit(SpaceRtsModelKit.FireCycle, -4 + p % 2));
                m.AddPyramid(V(o.X - 2f, o.Y - 0.5f, o.Z + 0.6f), V(2f, 3f, 2f), SpaceRtsModelKit.Lit(SpaceRtsModelKit.FireCycle, -1));
                m.AddBox(V(o.X - 2.6f, o.Y + 0.4f, o.Z + 2f), V(1.8f, 1f, 1.4f), SpaceRtsModelKit.M(SpaceRtsModelKit.Metal, -10));
                m.AddBox(V(o.X + 1f, o.Y + 0.3f, o.Z + 2.6f), V(1.2f, 0.8f, 1f), SpaceRtsModelKit.M(SpaceRtsModelKit.Metal, -6));
            }
        }

        /// <summary>
        /// Offsets every pixel of the first colour cycle by its position, so the cycle runs as a diagonal wave across
        /// each sprite instead of flashing in step.
        /// </summary>
        public static void PostProcess(SpaceRtsSpriteSheet sheet)
        {
            // Only the first colour cycle in the palette is remapped.
            var start = SpaceRtsPalette.CycleStart[0];
            var length = SpaceRtsPalette.CycleLength[0];
            for (var s = 0; s < sheet.Sprites.Length; s++)
            {
                var sprite = sheet.Sprites[s];
                for (var y = 0; y < sprite.Height; y++)
                {
                    for (var x = 0; x < sprite.Width; x++)
                    {
                        var pixel = sprite.Pixels[y * sprite.Width + x];
                        if (pixel >= start && pixel < start + length)
                        {
                            // Each cycle pixel is shifted by y + x/2 and wrapped within the cycle;
                            // with length 4, value start+1 at x=2, y=1 becomes start+3.
                            sprite.Pixels[y * sprite.Width + x] = (byte)(start + ((y + (x >> 1) + (pixel - start)) % length));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared scratch index buffer for AddFace calls; its 64 entries cap the number of corners
        /// per polygon in Slab and FinX.
        /// </summary>
        static readonly int[] ids = new int[64];
    }
}
