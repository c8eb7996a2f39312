/*
 * Static helpers for building a stage: geometry helpers add quads and triangles to a
 * FatalFightMesh, taking UVs from world coordinates so separate pieces line up their textures.
 * Texture helpers create cleared FatalFightTextures, stamp motifs with horizontal wraparound and
 * fill the columns under painted pixels. Band paints a scrolling horizontal strip into a
 * FatalFightRaster, with ragged dithered edges. Scroll and Tick turn camera position and time into
 * integer offsets and frames. The class keeps no state besides its constants.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    internal static class FatalFightStageKit
    {
        /// <summary>
        /// Each world unit spans 32 UV units. The 64-unit bias keeps UVs positive for coordinates
        /// above -64; for example, x = 1 gives u = (1 + 64) * 32 = 2080.
        /// </summary>
        public const float Texels = 32f;
        public const float UvBias = 64f;

        public static void FloorQuad(FatalFightMesh m, float x0, float x1, float z0, float z1, float y,
            int slot, int tex, float texScale, int flags)
        {
            // Column numbering starts at Floor(x0), so columns follow the integer world grid
            // rather than x0.
            var f = Texels * texScale;
            var u0 = (x0 + UvBias) * f;
            var u1 = (x1 + UvBias) * f;
            var v0 = (z0 + UvBias) * f;
            var v1 = (z1 + UvBias) * f;
            // The fifth argument is a reference point one unit below the quad's centre. The other
            // helpers pass the same kind of point: a box centre, or a point beyond a roof.
            m.AddQuadTex(new Dunk98Vec3(x0, y, z0), new Dunk98Vec3(x1, y, z0), new Dunk98Vec3(x1, y, z1),
                new Dunk98Vec3(x0, y, z1), new Dunk98Vec3((x0 + x1) * 0.5f, y - 1f, (z0 + z1) * 0.5f),
                slot, tex, u0, v0, u1, v0, u1, v1, u0, v1, flags);
        }

        /// <summary>Box with world-tiled textures: sides tile by world coordinates, top by the footprint.</summary>
        public static void BoxTex(FatalFightMesh m, Dunk98Vec3 a, Dunk98Vec3 b, int slot,
            int sideTex, int topTex, int flags)
        {
            // Five faces are emitted: the a.Z side, the a.X and b.X sides, the top at b.Y and the
            // bottom at a.Y. The x-facing sides take u from z. The top and bottom share the same
            // x/z UVs.
            var c = (a + b) * 0.5f;
            float uA0 = (a.X + UvBias) * Texels, uB0 = (b.X + UvBias) * Texels;
            float uA2 = (a.Z + UvBias) * Texels, uB2 = (b.Z + UvBias) * Texels;
            // v runs downward as y rises, so the top edge gets the smaller value; a.Y = 0 and b.Y
            // = 2 give v1 = 2048 and v0 = 1984.
            float v1 = (UvBias - a.Y) * Texels, v0 = (UvBias - b.Y) * Texels;
            m.AddQuadTex(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, b.Y, a.Z), new Dunk98Vec3(a.X, b.Y, a.Z), c, slot, sideTex, uA0, v1, uB0, v1, uB0, v0, uA0, v0, flags);
            m.AddQuadTex(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(a.X, a.Y, b.Z), new Dunk98Vec3(a.X, b.Y, b.Z), new Dunk98Vec3(a.X, b.Y, a.Z), c, slot, sideTex, uA2, v1, uB2, v1, uB2, v0, uA2, v0, flags);
            m.AddQuadTex(new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, b.Z), new Dunk98Vec3(b.X, b.Y, b.Z), new Dunk98Vec3(b.X, b.Y, a.Z), c, slot, sideTex, uA2, v1, uB2, v1, uB2, v0, uA2, v0, flags);
            m.AddQuadTex(new Dunk98Vec3(a.X, b.Y, a.Z), new Dunk98Vec3(b.X, b.Y, a.Z), new Dunk98Vec3(b.X, b.Y, b.Z), new Dunk98Vec3(a.X, b.Y, b.Z), c, slot, topTex, uA0, uA2, uB0, uA2, uB0, uB2, uA0, uB2, flags);
            m.AddQuadTex(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, b.Z), new Dunk98Vec3(a.X, a.Y, b.Z), c, slot, topTex, uA0, uA2, uB0, uA2, uB0, uB2, uA0, uB2, flags);
        }

        /// <summary>
        /// Box is the untextured form of BoxTex. It emits four faces: the a.Z side, both x sides
        /// and the top, which alone uses topSlot.
        /// </summary>
        public static void Box(FatalFightMesh m, Dunk98Vec3 a, Dunk98Vec3 b, int sideSlot, int topSlot, int flags)
        {
            var c = (a + b) * 0.5f;
            m.AddQuad(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, b.Y, a.Z), new Dunk98Vec3(a.X, b.Y, a.Z), c, sideSlot, flags);
            m.AddQuad(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(a.X, a.Y, b.Z), new Dunk98Vec3(a.X, b.Y, b.Z), new Dunk98Vec3(a.X, b.Y, a.Z), c, sideSlot, flags);
            m.AddQuad(new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, b.Z), new Dunk98Vec3(b.X, b.Y, b.Z), new Dunk98Vec3(b.X, b.Y, a.Z), c, sideSlot, flags);
            m.AddQuad(new Dunk98Vec3(a.X, b.Y, a.Z), new Dunk98Vec3(b.X, b.Y, a.Z), new Dunk98Vec3(b.X, b.Y, b.Z), new Dunk98Vec3(a.X, b.Y, b.Z), c, topSlot, flags);
        }

        /// <summary>
        /// Sloped roof from height y0 at z0 to height y1 at z1, split into rows and unit columns;
        /// the west edge starts at x0 and moves in to x0+hipIn along the slope.
        /// </summary>
        public static void RoofSlope(FatalFightMesh m, float x0, float x1,
            float y0, float z0, float y1, float z1, float hipIn, int rows,
            int slot, int tex, int flags)
        {
            // The slope length in the y-z plane drives v, so the texture keeps its scale along the
            // slope instead of stretching to the height change.
            var len = (float)Math.Sqrt((y1 - y0) * (y1 - y0) + (z1 - z0) * (z1 - z0));
            // Every quad's reference point sits 4 units below y0 and 4 past z1. Only x changes per
            // column.
            var outward = new Dunk98Vec3(0f, y0 - 4f, z1 + 4f);
            // Each row covers an equal fraction t0..t1 of the slope, and rows <= 0 produces
            // nothing. The inner edge moves linearly from x0 to x0 + hipIn.
            for (var r = 0; r < rows; r++)
            {
                var t0 = r / (float)rows;
                var t1 = (r + 1) / (float)rows;
                var ya = y0 + (y1 - y0) * t0;
                var yb = y0 + (y1 - y0) * t1;
                var za = z0 + (z1 - z0) * t0;
                var zb = z0 + (z1 - z0) * t1;
                var ia = x0 + hipIn * t0;
                var ib = x0 + hipIn * t1;
                float v0 = (UvBias + len * t0) * Texels, v1 = (UvBias + len * t1) * Texels;
                for (var x = (float)Math.Floor(x0); x < x1 - 0.01f; x++)
                {
                    var xb = Math.Min(x + 1f, x1);
                    // Both column edges are clamped to the hip line, at the row's lower end (cA,
                    // cB) and upper end (dA, dB). With x0 = 0, hipIn = 2 and rows = 2, row 0
                    // column 0 gives cA = 0, cB = 1, dA = dB = 1, a tapered quad that is kept. Row
                    // 1 column 0 collapses to cA = cB = 1 and dA = dB = 2 and is skipped.
                    var cA = Math.Max(x, ia);
                    var cB = Math.Max(xb, ia);
                    var dA = Math.Max(x, ib);
                    var dB = Math.Max(xb, ib);
                    if (cB - cA < 0.01f && dB - dA < 0.01f) continue;
                    var c = new Dunk98Vec3((cA + dB) * 0.5f, outward.Y, outward.Z);
                    m.AddQuadTex(
                        new Dunk98Vec3(cA, ya, za), new Dunk98Vec3(cB, ya, za),
                        new Dunk98Vec3(dB, yb, zb), new Dunk98Vec3(dA, yb, zb), c,
                        slot, tex, (cA + UvBias) * Texels, v0, (cB + UvBias) * Texels, v0,
                        (dB + UvBias) * Texels, v1, (dA + UvBias) * Texels, v1, flags);
                }
            }
        }

        /// <summary>Octagonal drum: faces along x and z (sides slot), optional flat top disc.</summary>
        public static void Octagon(FatalFightMesh m, float cx, float cz, float y0, float y1,
            float r0, float r1, int slot, int capSlot, int flags, int capFlags)
        {
            var f = Math.PI / 8;
            // Vertices are pushed out by 1/cos(pi/8), about 1.082, so each flat face, not each
            // corner, lies at the given radius.
            var outCos = 1f / (float)Math.Cos(f);
            var c = new Dunk98Vec3(cx, (y0 + y1) * 0.5f, cz);
            var top = new Dunk98Vec3(cx, y1, cz);
            // Pass 0 emits the eight side quads, tapering from r0 at y0 to r1 at y1. Pass 1 fans
            // cap triangles to the top centre, and a negative capSlot skips it.
            for (var pass = 0; pass < 2; pass++)
            {
                if (pass == 1 && capSlot < 0) break;
                for (var i = 0; i < 8; i++)
                {
                    // Corners start at pi/8, so face centres fall on multiples of pi/4, two of
                    // them facing along x and two along z.
                    var a0 = f + i * Math.PI / 4;
                    var a1 = a0 + Math.PI / 4;
                    var u = new Dunk98Vec3(cx + r1 * outCos * (float)Math.Cos(a1), y1, cz + r1 * outCos * (float)Math.Sin(a1));
                    var v = new Dunk98Vec3(cx + r1 * outCos * (float)Math.Cos(a0), y1, cz + r1 * outCos * (float)Math.Sin(a0));
                    if (pass == 1)
                    {
                        m.AddTriFacing(v, u, top, top - new Dunk98Vec3(0, 1, 0), capSlot, capFlags);
                        continue;
                    }
                    var p = new Dunk98Vec3(cx + r0 * outCos * (float)Math.Cos(a0), y0, cz + r0 * outCos * (float)Math.Sin(a0));
                    var n = new Dunk98Vec3(cx + r0 * outCos * (float)Math.Cos(a1), y0, cz + r0 * outCos * (float)Math.Sin(a1));
                    m.AddQuad(p, n, u, v, c, slot, flags);
                }
            }
        }

        /// <summary>
        /// The texture is filled with FatalFightTexture.Clear as soon as it is created, so the
        /// helpers below start from a uniform background.
        /// </summary>
        public static FatalFightTexture Blank(int width, int height)
        {
            var t = new FatalFightTexture(width, height, false);
            t.Fill(FatalFightTexture.Clear);
            return t;
        }

        /// <summary>
        /// Only motif pixels with nonzero alpha are copied. flipX mirrors the motif columns. Rows
        /// outside dst are dropped, while columns wrap through SetWrap, so a motif can straddle the
        /// left/right seam.
        /// </summary>
        public static void Stamp(FatalFightTexture dst, FatalFightTexture motif, int x, int y, bool flipX)
        {
            for (var mo = 0; mo < motif.Height; mo++)
            for (var mx = 0; mx < motif.Width; mx++)
            {
                var c = motif.Get(flipX ? motif.Width - 1 - mx : mx, mo);
                if (c.a == 0) continue;
                var yy = y + mo;
                if (yy < 0 || yy >= dst.Height) continue;
                SetWrap(dst, x + mx, yy, c);
            }
        }

        public static void SetWrap(FatalFightTexture t, int x, int y, Color32 c)
        {
            // The double modulo also wraps negative x: -1 with Width 256 becomes (-1 + 256) % 256
            // = 255.
            t.Set(((x % t.Width) + t.Width) % t.Width, y, c);
        }

        /// <summary>
        /// Each column is scanned with y increasing. Once an opaque pixel is found, every later
        /// transparent pixel in that column gets c. Columns with no opaque pixel stay untouched.
        /// </summary>
        public static void FillBelow(FatalFightTexture t, Color32 c)
        {
            for (var x = 0; x < t.Width; x++)
            {
                var started = false;
                for (var y = 0; y < t.Height; y++)
                {
                    if (t.Get(x, y).a != 0) started = true;
                    else if (started) t.Set(x, y, c);
                }
            }
        }

        /// <summary>World-coordinate parallax scroll for a band that moves at <paramref name="rate"/> of the camera.</summary>
        public static int Scroll(float cameraX, float rate)
        {
            // Floor rounds toward negative infinity, so cameraX = -0.5 at rate 1 gives -1 instead
            // of 0.
            return (int)Math.Floor(cameraX * rate);
        }

        /// <summary>
        /// The table is indexed by (column &gt;&gt; 2) &amp; 15, so each entry covers four columns
        /// and the pattern repeats every 64 columns.
        /// </summary>
        private static readonly int[] BandEdge = { 2, 1, 1, 2, 3, 2, 0, 1, 1, 3, 2, 2, 1, 0, 1, 2 };

        private static int EdgeLevel(int k, int n)
        {
            // The level falls as k moves away from the band. With n = 3, k = 1 gives 12 and k = 3
            // gives 12 - 20/3 = 6 under integer division.
            return 12 - ((k - 1) * 10) / n;
        }

        /// <summary>
        /// Solid horizontal band of <paramref name="core"/> rows starting at <paramref name="top"/>,
        /// with optional irregular dithered edges above (<paramref name="topEdge"/>) and
        /// below (<paramref name="bottomEdge"/>).
        /// </summary>
        public static void Band(FatalFightRaster raster, int top, int core,
            int scroll, Color32 color, bool topEdge, bool bottomEdge)
        {
            var cp = raster.Color;
            for (var sx = 0; sx < raster.Width; sx++)
            {
                // Offsetting by scroll makes both the edge profile and the dither pattern travel
                // with the band.
                var sc = sx + scroll;
                if (topEdge)
                {
                    // The top edge adds 1 to BandEdge[...] rows directly above top, counting
                    // upward from top - 1.
                    var cap = BandEdge[(sc >> 2) & 15] + 1;
                    for (var k = 1; k <= cap; k++)
                    {
                        var y = top - k;
                        if (y < 0 || y >= 240) continue;
                        if (!FatalFightRaster.DitherOn(sc, y, EdgeLevel(k, cap))) continue;
                        cp[y * raster.Width + sx] = color;
                    }
                }
                // Core rows are clamped to 0..239. A core of zero or less draws no core rows, but
                // the edges are still drawn.
                for (var y = Math.Max(0, top); y < top + core && y < 240; y++)
                    cp[y * raster.Width + sx] = color;
                if (bottomEdge)
                {
                    // Offsetting the index by 6 gives the bottom edge a different profile from the
                    // top edge.
                    var cap = BandEdge[((sc >> 2) + 6) & 15] + 1;
                    for (var k = 1; k <= cap; k++)
                    {
                        var y = top + core - 1 + k;
                        if (y < 0 || y >= 240) continue;
                        if (!FatalFightRaster.DitherOn(sc, y, EdgeLevel(k, cap))) continue;
                        cp[y * raster.Width + sx] = color;
                    }
                }
            }
        }

        /// <summary>15 Hz animation tick.</summary>
        public static int Tick(float time)
        {
            // Non-positive time (and NaN) gives frame 0; otherwise time = 1.1 gives Floor(16.5) =
            // 16.
            return time > 0f ? (int)Math.Floor(time * 15f) : 0;
        }
    }
}
