/*
 * Holds the shared pieces for building the Flaw House enemy models. FlawEnemyModel keeps a mesh
 * with one clip slot per animation value. FlawMeshKit appends prisms, textured panels and discs,
 * spikes and gems to a Shooter98Mesh, each adding its own vertices and giving every face an
 * explicit normal or a checked winding. FlawEnemyTextures builds pixel-row textures, one computed
 * from distances and one recoloured from a fixed layout, and turns each into a texture through the
 * palette passed to its constructor.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>Meshes and animation for The Flaw House's enemies, on the shooter engine's box-mesh path.</summary>
    public sealed class FlawEnemyModel
    {
        /// <summary>
        /// Clips is indexed by (int)PartWayEnemyAnim, so that enum's values must lie in
        /// 0..AnimCount-1.
        /// </summary>
        public const int AnimCount = 5;

        public string Id;
        public Shooter98Model Model;
        /// <summary>
        /// Entries start null. Clip does no range or null check, so an enum value outside
        /// 0..AnimCount-1 throws and an unset slot returns null.
        /// </summary>
        public readonly Shooter98Clip[] Clips = new Shooter98Clip[AnimCount];
        public float Height;
        public int ReleaseTick;

        public Shooter98Clip Clip(PartWayEnemyAnim anim) { return Clips[(int)anim]; }
    }

    /// <summary>Prism and panel builders shared by the enemy models.</summary>
    public static class FlawMeshKit
    {
        /// <summary>Ring prism from radius <paramref name="r0"/> at <paramref name="y0"/> to radius <paramref name="r1"/> at <paramref name="y1"/>.</summary>
        public static void Frustum(Shooter98Mesh m, float cx, float cz, float y0, float y1, float r0, float r1,
            int sides, byte sideA, byte sideB, byte topCap, byte bottomCap, bool top = true, bool bottom = false)
        {
            // Corners sit at half-step angles, (i + 0.5) / sides of a turn, so each side face is
            // centred on angle (i + 1) / sides, the direction used for its normal. With six sides,
            // corners sit at 30 and 90 degrees and the face between them points toward 60 degrees.
            var bot = new int[sides];
            var rim = new int[sides];
            for (var i = 0; i < sides; i++)
            {
                var a = 2d * Math.PI * (i + 0.5d) / sides;
                bot[i] = m.Vertex(cx + (float)Math.Sin(a) * r0, y0, cz + (float)Math.Cos(a) * r0);
                rim[i] = m.Vertex(cx + (float)Math.Sin(a) * r1, y1, cz + (float)Math.Cos(a) * r1);
            }
            // This is the Y slope of each side normal for a tapered prism: a radius shrinking from
            // 1 to 0.5 over height 1 gives 0.5, tilting the faces upward. The 0.001 floor avoids
            // dividing by zero for a flat ring.
            var drop = (r0 - r1) / Math.Max(0.001f, y1 - y0);
            for (var i = 0; i < sides; i++)
            {
                var j = (i + 1) % sides;
                var a = 2d * Math.PI * (i + 1.0d) / sides;
                // Parity picks the colour, so neighbouring faces alternate sideA and sideB around
                // the ring.
                m.Quad(rim[i], rim[j], bot[j], bot[i], (i & 1) == 0 ? sideA : sideB,
                    new Dunk98Vec3((float)Math.Sin(a), drop, (float)Math.Cos(a)));
            }
            // Each cap is a fan from vertex 0 with sides - 2 triangles; the top cap is on by
            // default and the bottom cap off.
            for (var j = 1; j + 1 < sides; j++)
            {
                if (top) m.TriFacing(rim[0], rim[j], rim[j + 1], topCap, new Dunk98Vec3(0, 1, 0));
                if (bottom) m.TriFacing(bot[0], bot[j], bot[j + 1], bottomCap, new Dunk98Vec3(0, -1, 0));
            }
        }

        /// <summary>Front or back flat quad (x0..x1, y0..y1) at depth <paramref name="z"/>.</summary>
        public static void Panel(Shooter98Mesh m, int tex, Shooter98Texture t, float x0, float y0, float x1, float y1,
            float z, bool front, int flags = 0)
        {
            // The texture supplies only its size; UVs are given in texel units running 0..Width
            // and 0..Height.
            var w = t.Width; var h = t.Height;
            // Front swaps which x is the left edge, flipping both the winding and the U direction,
            // so the quad faces +Z on the front and -Z on the back. V is 0 at y1 and Height at y0.
            var left = front ? x1 : x0;
            var right = front ? x0 : x1;
            var v0 = m.Vertex(left, y1, z);
            var v1 = m.Vertex(right, y1, z);
            var v2 = m.Vertex(right, y0, z);
            var v3 = m.Vertex(left, y0, z);
            m.QuadTex(v0, v1, v2, v3, tex, 0f, 0f, w, 0f, w, h, 0f, h, new Dunk98Vec3(0f, 0f, front ? 1f : -1f), flags);
        }

        /// <summary>Flat round emblem disc on a front or back panel; each triangle is wound to face the panel's normal.</summary>
        public static void Disc(Shooter98Mesh m, int tex, Shooter98Texture t, float cx, float cy, float r, float z,
            int sides, bool front, int flags = 0)
        {
            var w = t.Width; var h = t.Height;
            // A fan around one centre vertex; angle 0 points straight up (y = cy + r) and angles
            // advance toward +x.
            var centre = m.Vertex(cx, cy, z);
            var rim = new int[sides];
            var du = new float[sides];
            var dv = new float[sides];
            for (var i = 0; i < sides; i++)
            {
                var a = 2d * Math.PI * i / sides;
                var sx = (float)Math.Sin(a); var cz = (float)Math.Cos(a);
                rim[i] = m.Vertex(cx + sx * r, cy + cz * r, z);
                // U is mirrored on the front the same way Panel mirrors it; V is 0 at the disc's
                // top and Height at its bottom, and the centre maps to the texture's middle.
                du[i] = (front ? 0.5f - sx * 0.5f : 0.5f + sx * 0.5f) * w;
                dv[i] = (0.5f - cz * 0.5f) * h;
            }
            var normal = new Dunk98Vec3(0f, 0f, front ? 1f : -1f);
            for (var i = 0; i < sides; i++)
            {
                var j = (i + 1) % sides;
                // Positions are rebuilt as vectors only to test winding. If a rim edge turns
                // against the wanted normal, the two rim vertices and their UVs are swapped so
                // every triangle faces the panel's side.
                var mid = new Dunk98Vec3(cx, cy, z);
                var ai = 2.0 * Math.PI * i / sides;
                var aj = 2.0 * Math.PI * j / sides;
                var pi = new Dunk98Vec3(cx + (float)Math.Sin(ai) * r, cy + (float)Math.Cos(ai) * r, z);
                var pj = new Dunk98Vec3(cx + (float)Math.Sin(aj) * r, cy + (float)Math.Cos(aj) * r, z);
                if (Dunk98Vec3.Dot(Dunk98Vec3.Cross(pi - mid, pj - mid), normal) >= 0f)
                    m.TriTex(centre, rim[i], rim[j], tex, w * 0.5f, h * 0.5f, du[i], dv[i], du[j], dv[j], flags);
                else
                    m.TriTex(centre, rim[j], rim[i], tex, w * 0.5f, h * 0.5f, du[j], dv[j], du[i], dv[i], flags);
            }
        }

        /// <summary>Four-faced spike from base point (<paramref name="bx"/>, <paramref name="by"/>, <paramref name="bz"/>) to tip
        /// (<paramref name="tx"/>, <paramref name="ty"/>, <paramref name="tz"/>), base half-sizes <paramref name="hu"/>/<paramref name="hv"/>;
        /// faces mostly facing along Z take colour a, the others and the base take b.</summary>
        public static void Spike(Shooter98Mesh m, float bx, float by, float bz, float hu, float hv,
            float tx, float ty, float tz, byte a, byte b, int flags = 0)
        {
            var baseP = new Dunk98Vec3(bx, by, bz);
            var axis = new Dunk98Vec3(tx - bx, ty - by, tz - bz).Normalized();
            // Any base vectors perpendicular to axis: fall back to the X axis when the axis runs along Z.
            var e1 = Dunk98Vec3.Cross(axis, new Dunk98Vec3(0f, 0f, 1f));
            // A squared length under 1e-4 means the cross product is shorter than 0.01, too short
            // to normalise reliably.
            if (Dunk98Vec3.Dot(e1, e1) < 1e-4f) e1 = Dunk98Vec3.Cross(axis, new Dunk98Vec3(1f, 0f, 0f));
            e1 = e1.Normalized();
            // The axis and e1, e2 form a frame, so the four base corners make a 2*hu by 2*hv
            // rectangle perpendicular to the spike.
            var e2 = Dunk98Vec3.Cross(axis, e1).Normalized();
            var corners = new[] { baseP + e1 * hu + e2 * hv, baseP - e1 * hu + e2 * hv,
                baseP - e1 * hu - e2 * hv, baseP + e1 * hu - e2 * hv };
            var idx = new int[4];
            for (var i = 0; i < 4; i++) idx[i] = m.Vertex(corners[i].X, corners[i].Y, corners[i].Z);
            var apex = m.Vertex(tx, ty, tz);
            var tip = new Dunk98Vec3(tx, ty, tz);
            for (var i = 0; i < 4; i++)
            {
                var j = (i + 1) % 4;
                var mid = (corners[i] + corners[j]) * 0.5f;
                // Crosses a base edge with the edge to the tip. The result is flipped when it
                // points back toward the base centre, so each side normal points outward whatever
                // the corner order.
                var normal = Dunk98Vec3.Cross(corners[j] - corners[i], tip - corners[i]);
                if (Dunk98Vec3.Dot(normal, mid - baseP) < 0f) normal = normal * -1f;
                normal = normal.Normalized();
                // Faces whose unit normal has a Z part above 0.6 in size take colour a; the others
                // take b.
                m.TriFacing(idx[i], idx[j], apex, Math.Abs(normal.Z) > 0.6f ? a : b, normal, flags);
            }
            // The base quad faces along -axis, away from the tip.
            m.Quad(idx[0], idx[1], idx[2], idx[3], b, axis * -1f, flags);
        }

        /// <summary>Faceted gem: four side faces around +/-Y, alternating the two colours.</summary>
        public static void Gem(Shooter98Mesh m, float cx, float cy, float cz, float r, byte a, byte b, int flags)
        {
            // Builds an octahedron of radius r: two poles on Y and four equator vertices at +X,
            // +Z, -X and -Z, giving eight triangles.
            var up = m.Vertex(cx, cy + r, cz);
            var dn = m.Vertex(cx, cy - r, cz);
            var ring = new[] { m.Vertex(cx + r, cy, cz), m.Vertex(cx, cy, cz + r), m.Vertex(cx - r, cy, cz), m.Vertex(cx, cy, cz - r) };
            for (var i = 0; i < 4; i++)
            {
                var j = (i + 1) % 4;
                // These are the signs of each face's quadrant: i = 0 spans +X to +Z, so its
                // normals are (1, 1, 1) up and (1, -1, 1) down; i = 2 spans -X to -Z, giving (-1,
                // ±1, -1).
                var sx = i == 0 || i == 3 ? 1f : -1f;
                var sz = i < 2 ? 1f : -1f;
                m.TriFacing(ring[i], ring[j], up, (i & 1) == 0 ? a : b, new Dunk98Vec3(sx, 1f, sz), flags);
                // Lower faces swap the colours, so each face differs both from its equator
                // neighbours and from the face directly above it.
                m.TriFacing(ring[i], ring[j], dn, (i & 1) == 0 ? b : a, new Dunk98Vec3(sx, -1f, sz), flags);
            }
        }
    }

    /// <summary>Generated textures for the enemy models.</summary>
    public sealed class FlawEnemyTextures
    {
        public readonly Shooter98Texture MaskPlate;
        public readonly Shooter98Texture ChestPlate;
        public readonly Shooter98Texture VisorPlate;
        public readonly Shooter98Texture EyeStone;
        public readonly Shooter98Texture BoltFrameA;
        public readonly Shooter98Texture BoltFrameB;
        public readonly Shooter98Texture ShardSprite;

        public FlawEnemyTextures(FlawPalette pal)
        {
            // Recolour runs before the palette conversion, so the shared Sigil16 layout is turned
            // into a texture with its letters already substituted.
            MaskPlate = pal.Tex(Recolour(Sigil16, 'J', 'L', 'I', 'Y', 'O'));
            ChestPlate = pal.Tex(ChestRows);
            VisorPlate = pal.Tex(VisorRows);
            EyeStone = pal.Tex(EyeRows());
            BoltFrameA = pal.Tex(BoltA);
            BoltFrameB = pal.Tex(BoltB);
            ShardSprite = pal.Tex(Shard);
        }

        /// <summary>Replaces the letters b, e, v, r and k with the given colours; other letters stay.</summary>
        private static string[] Recolour(string[] rows, char b, char e, char v, char r, char k)
        {
            // Builds new strings and leaves the input rows unchanged. Each character is tested
            // once, so a letter replaced by another of b, e, v, r or k is not replaced again.
            var output = new string[rows.Length];
            for (var row = 0; row < rows.Length; row += 1)
            {
                var chars = rows[row].ToCharArray();
                for (var x = 0; x < chars.Length; x += 1)
                    chars[x] = chars[x] == 'b' ? b : chars[x] == 'e' ? e : chars[x] == 'v' ? v
                        : chars[x] == 'r' ? r : chars[x] == 'k' ? k : chars[x];
                output[row] = new string(chars);
            }
            return output;
        }

        /// <summary>32x32 round stone with rings, cross-shaped lashes and an almond eye with pupil and slit.</summary>
        private static string[] EyeRows()
        {
            var rows = new string[32];
            for (var y = 0; y < 32; y += 1)
            {
                var chars = new char[32];
                for (var x = 0; x < 32; x += 1)
                {
                    // Distances are measured from 15.5, the point between the two middle pixels of
                    // the 32-wide grid, so the pattern is symmetric.
                    var dx = x - 15.5f;
                    var dy = y - 15.5f;
                    var r = (float)Math.Sqrt(dx * dx + dy * dy);
                    // The base fill alternates two letters through Shooter98Dither.On with
                    // argument 6; later tests overwrite it.
                    var c = Shooter98Dither.On(x, y, 6) ? 'b' : 'c';
                    if (r >= 14.6f) c = 'e'; // outer ring
                    else if (r >= 13.2f) c = 'd';
                    else if (r >= 11.4f && r < 12.4f) c = 'f';
                    // Within the band from 12.4 to 14.6, pixels within 1 of either centre axis
                    // become 'g', making four short cross marks. This test runs after the ring
                    // chain, so it wins over 'd' and the base fill there.
                    if (r >= 12.4f && r < 14.6f && (Math.Abs(dx) < 1f || Math.Abs(dy) < 1f)) c = 'g';
                    // The ellipse has half-widths of 9.5 across and 5.2 down. Pixels inside take
                    // 'h', and pixels just outside, with a scaled distance below 1.35, take 'q'
                    // over the base fill.
                    var lx = dx / 9.5f;
                    var ly = dy / 5.2f;
                    if (lx * lx + ly * ly < 1f)
                    {
                        c = 'h';
                        if (r < 4.6f) c = 'Y'; // pupil
                        // The slit is tested after the pupil, so it wins: pixel (15, 15) has r of
                        // about 0.71 and |dx|, |dy| of 0.5, so it ends as 'P'. Pixel (0, 15) has r
                        // of 15.5 and lies outside both ellipses, so it stays 'e'.
                        if (Math.Abs(dx) < 1f && Math.Abs(dy) < 4f) c = 'P';
                    }
                    else if (lx * lx + ly * ly < 1.35f) c = 'q';
                    chars[x] = c;
                }
                rows[y] = new string(chars);
            }
            return rows;
        }

        /// <summary>
        /// Sixteen rows of sixteen letters; Recolour replaces its b, e, v, r and k before use.
        /// </summary>
        private static readonly string[] Sigil16 =
        {
            "eeeeeeeeeeeeeeee",
            "evbbrbbbbbbrbbve",
            "ebbbbrbbbbrbbbbe",
            "ebbbbrrrrrrbbbbe",
            "ebbbrbbbbbbrbbbe",
            "ebbrbbbkkbbbrbbe",
            "ebbrbbkrrkbbrbbe",
            "rrrrbbkrrkbbrrrr",
            "rrrrbbkrrkbbrrrr",
            "ebbrbbbkkbbbrbbe",
            "ebbrbbbbbbbbrbbe",
            "ebbbrbbbbbbrbbbe",
            "ebbbbrrrrrrbbbbe",
            "ebbbrbbbbbbrbbbe",
            "evbrbbbbbbbbrbve",
            "eeeeeeeeeeeeeeee",
        };

        /// <summary>
        /// BoltA and BoltB are two 8x8 frames of the same size; Shard is 4x4, and ChestRows and
        /// VisorRows are 16x16.
        /// </summary>
        private static readonly string[] BoltA =
        {
            "...YY...", "..Y..Y..", ".Y.33.Y.", "YY3YY3YY", "YY3YY3YY", ".Y.33.Y.", "..Y..Y..", "...YY...",
        };

        private static readonly string[] BoltB =
        {
            "Y..YY..Y", ".Y....Y.", "...33...", "Y.3YY3.Y", "Y.3YY3.Y", "...33...", ".Y....Y.", "Y..YY..Y",
        };

        private static readonly string[] Shard =
        {
            "...A", "..BZ", ".BC.", "CD..",
        };

        private static readonly string[] ChestRows =
        {
            "mmmmmmmmmmmmmmmm",
            "mBkkkkkokkkkkkBm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mkkkkkkokkkkkkkm",
            "mBkkkkkokkkkkkBm",
            "mmmmmmmmmmmmmmmm",
        };

        private static readonly string[] VisorRows =
        {
            "DDDDDDDDDDDDDDDD",
            "DBBBBBBBBBBBBBBD",
            "DBBBBBBBBBBBBBBD",
            "DBXXXXXXXXXXXXBD",
            "DBXYYYYYYYYYYXBD",
            "DBXXXXXXXXXXXXBD",
            "DBBBBBXYYXBBBBBD",
            "DBBBBBXYYXBBBBBD",
            "DBBBBBXYYXBBBBBD",
            "DBBBBBXYYXBBBBBD",
            "DBBBBBXYYXBBBBBD",
            "DBBBBBBXXBBBBBBD",
            "DBBBBBBBBBBBBBBD",
            "DBBBBBBBBBBBBBBD",
            "DBBBBBBBBBBBBBBD",
            "DDDDDDDDDDDDDDDD",
        };
    }
}
