using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The software rasterizer that carries Shooter98's 320×240 indexed framebuffer. Each
    /// frame the application software builds a back buffer of palette indices; this
    /// renders solid-to-paletted-buffer triangles with a 1/z depth buffer, paletted sprite
    /// blits, dithered translucency and paletted text into it. The buffer is then resolved
    /// through the palette to ARGB32 and uploaded to the screen texture, so colour behaves
    /// exactly as it did on a 1998 8-bit display.
    ///
    /// Textures are perspective-correct at the ends of every 16-pixel sub-span and affine
    /// between, and translucency is a screen-space checkerboard stipple rather than blending.
    /// </summary>
    public sealed class Shooter98Raster
    {
        public const int DefaultWidth = 320;
        public readonly int Width;
        public const int Height = 240;

        // The 320×200 interface was stretched to 320×240 for the display, and the 3D view
        // follows it: the horizon, focal length and depth bias are in 240-line terms.
        public float Focal = 160f;
        public float CenterX;
        public float HorizonY = 120f;

        public const float Near = 0.05f;
        public const int MaxPolygonVertices = 8;
        public const int FlagStipple = 1;
        public const int FlagFullbright = 2;
        public const int FlagNoDepthWrite = 4;
        private const int SpanStep = 16;

        // --- textured-span options ---
        /// <summary>Colourmap: 256 entries per light row, indexed (row &lt;&lt; 8) | palette index,
        /// shared by geometry and sprites so both fall off together.</summary>
        public byte[] Colormap;
        public float FadePerMetre16;
        public float FadeStart;
        public int MinLight16;
        public float DepthBias;

        /// <summary>Number of polygons and sprites drawn — the test of whether geometry is
        /// actually reaching the buffer.</summary>
        public int PolygonsDrawn;

        /// <summary>Highest colourmap row.</summary>
        public int MaxLevel = 7;

        /// <summary>Use the pyramid's smaller mips on far spans, so a distant texture is
        /// sampled about one texel apart instead of aliasing.</summary>
        public bool UseMips = true;
        public readonly byte[] Color;
        public readonly float[] Depth;

        public Shooter98Raster() : this(DefaultWidth)
        {
        }

        public Shooter98Raster(int width)
        {
            Width = Math.Max(16, width);
            Color = new byte[Width * Height];
            Depth = new float[Width * Height];
            CenterX = Width * 0.5f;
        }

        // Polygon accumulator (up to 8 camera-space vertices, convex).
        private readonly float[] inX = new float[8];
        private readonly float[] inY = new float[8];
        private readonly float[] inZ = new float[8];
        private readonly float[] inU = new float[8];
        private readonly float[] inV = new float[8];
        private int inCount;

        private const int MaxClipped = 10;
        private readonly float[] clX = new float[MaxClipped];
        private readonly float[] clY = new float[MaxClipped];
        private readonly float[] clZ = new float[MaxClipped];
        private readonly float[] clU = new float[MaxClipped];
        private readonly float[] clV = new float[MaxClipped];
        private readonly float[] sX = new float[MaxClipped];
        private readonly float[] sY = new float[MaxClipped];
        private readonly float[] sIz = new float[MaxClipped];
        private readonly float[] sUz = new float[MaxClipped];
        private readonly float[] sVz = new float[MaxClipped];

        // Screen edges being filled for the current span.
        private readonly float[] eTop = new float[MaxClipped];
        private readonly float[] eBottom = new float[MaxClipped];
        private readonly float[] eX = new float[MaxClipped];
        private readonly float[] eSlope = new float[MaxClipped];

        public void BeginPolygon()
        {
            inCount = 0;
        }

        /// <summary>Emit one vertex in camera space (+x right, +y up, +z depth) with its
        /// texture coordinates in texels.</summary>
        public void Vertex(float x, float y, float z, float u, float v)
        {
            // A ninth and later vertex is dropped silently; the polygon is drawn from the first
            // eight.
            if (inCount >= inX.Length) return;
            inX[inCount] = x;
            inY[inCount] = y;
            inZ[inCount] = z;
            inU[inCount] = u;
            inV[inCount] = v;
            inCount++;
        }

        // --- polygon ---
        public void DrawPolygon(Shooter98Texture texture, byte flat, int light16, int flags)
        {
            if (inCount < 3) return;
            if (texture != null && !texture.Pow2)
                texture = null; // the inner loops wrap texels with masks and a shift

            // near-plane clip
            int count = ClipNear();
            if (count < 3) return;

            // project and find the bounds
            float minSx = float.MaxValue, maxSx = float.MinValue, minSy = float.MaxValue, maxSy = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                float iz = 1f / clZ[i];
                float sx = CenterX + Focal * clX[i] * iz;
                float sy = HorizonY - Focal * clY[i] * iz;
                sX[i] = sx;
                sY[i] = sy;
                sIz[i] = iz;
                // u/z and v/z, unlike u and v, interpolate linearly in screen space; the span
                // divides them by 1/z again to get perspective-correct texels.
                sUz[i] = clU[i] * iz;
                sVz[i] = clV[i] * iz;
                if (sx < minSx) minSx = sx;
                if (sx > maxSx) maxSx = sx;
                if (sy < minSy) minSy = sy;
                if (sy > maxSy) maxSy = sy;
            }
            // Rejects polygons whose projected bounds lie wholly off screen.
            if (maxSx < 0 || minSx > Width || maxSy < 0 || minSy > Height) return;

            // Pick the triangle fan's anchor vertex — the one that makes the largest
            // triangle with its pivot. A fan can start on a degenerate corner: zero area,
            // so every divide below would turn into NaN.
            int apex = 1;
            float bestCross = 0f;
            // cross is twice the signed screen area of triangle (0, i, i+1). For a planar polygon,
            // 1/z, u/z and v/z are affine in screen space, so any non-degenerate triangle gives
            // the same gradients; the largest is taken for precision.
            for (int i = 1; i + 1 < count; i++)
            {
                float cross = (sX[i] - sX[0]) * (sY[i + 1] - sY[0]) - (sX[i + 1] - sX[0]) * (sY[i] - sY[0]);
                if (Math.Abs(cross) > Math.Abs(bestCross))
                {
                    bestCross = cross;
                    apex = i;
                }
            }
            if (Math.Abs(bestCross) < 1e-4f) return; // every vertex is collinear: a sliver

            int aIdx = apex + 1;
            float invDen = 1f / bestCross;
            float dx1 = sX[apex] - sX[0], dy1 = sY[apex] - sY[0];
            float dx2 = sX[aIdx] - sX[0], dy2 = sY[aIdx] - sY[0];
            // Cramer's rule on the two edges leaving vertex 0: d/dx = (Δapex·dy2 − Δnext·dy1) /
            // cross, where Δ is the value's change from vertex 0 to that corner.
            float dIzDx = ((sIz[apex] - sIz[0]) * dy2 - (sIz[aIdx] - sIz[0]) * dy1) * invDen;
            float dIzDy = ((sIz[aIdx] - sIz[0]) * dx1 - (sIz[apex] - sIz[0]) * dx2) * invDen;
            float dUzDx = ((sUz[apex] - sUz[0]) * dy2 - (sUz[aIdx] - sUz[0]) * dy1) * invDen;
            float dUzDy = ((sUz[aIdx] - sUz[0]) * dx1 - (sUz[apex] - sUz[0]) * dx2) * invDen;
            float dVzDx = ((sVz[apex] - sVz[0]) * dy2 - (sVz[aIdx] - sVz[0]) * dy1) * invDen;
            float dVzDy = ((sVz[aIdx] - sVz[0]) * dx1 - (sVz[apex] - sVz[0]) * dx2) * invDen;

            // Left and right edges of the convex span as functions of screen y (screen y
            // flips the winding, so a top vertex can become a bottom one).
            int nEdges = 0;
            for (int i = 0; i < count; i++)
            {
                int j = i + 1 == count ? 0 : i + 1;
                // Horizontal edges cross no row centre and would divide by zero in the slope.
                if (sY[i] == sY[j]) continue;
                int top = sY[i] < sY[j] ? i : j;
                int bottom = sY[i] < sY[j] ? j : i;
                eTop[nEdges] = sY[top];
                eBottom[nEdges] = sY[bottom];
                eX[nEdges] = sX[top];
                eSlope[nEdges] = (sX[bottom] - sX[top]) / (sY[bottom] - sY[top]);
                nEdges++;
            }

            // CeilToInt(v − 0.5) is the first pixel whose centre is at or past v. With minSy 10.3,
            // row 10 (centre 10.5) is the first; with 10.6 it is row 11. Rows run [y0, y1), so
            // polygons sharing an edge never both fill a row.
            int y0 = CeilToInt(minSy - 0.5f);
            int y1 = CeilToInt(maxSy - 0.5f);
            if (y0 < 0) y0 = 0;
            if (y1 > Height) y1 = Height;

            bool fullbright = (flags & FlagFullbright) != 0;
            int maxLevel16 = MaxLevel << 4;
            // Fullbright pins both the base and the floor to the top row and turns off distance
            // fade.
            float fade = fullbright ? 0f : FadePerMetre16;
            float baseLight = fullbright ? maxLevel16 : light16;
            float minLight = fullbright ? maxLevel16 : MinLight16;
            if (baseLight > maxLevel16) baseLight = maxLevel16;
            if (baseLight < 0f) baseLight = 0f;
            if (minLight < 0f) minLight = 0f;
            // The fog floor can never brighten a surface whose own light is below it.
            if (minLight > baseLight) minLight = baseLight;
            // Counted once a polygon passes the rejects, even if no pixel later wins the depth
            // test.
            PolygonsDrawn++;

            for (int sy = y0; sy < y1; sy++)
            {
                float sample = sy + 0.5f;
                float xl = float.MaxValue, xr = float.MinValue;
                for (int e = 0; e < nEdges; e++)
                {
                    // Top-inclusive and bottom-exclusive, so a sample exactly on a shared vertex
                    // counts one edge, not both. For a convex outline the min and max of the
                    // crossings are the span ends.
                    if (sample < eTop[e] || sample >= eBottom[e]) continue;
                    float x = eX[e] + (sample - eTop[e]) * eSlope[e];
                    if (x < xl) xl = x;
                    if (x > xr) xr = x;
                }
                // This also covers a row that no edge crosses, where xl stays at MaxValue.
                if (xl >= xr) continue;
                int x0 = CeilToInt(xl - 0.5f), x1 = CeilToInt(xr - 0.5f);
                if (x0 < 0) x0 = 0;
                if (x1 > Width) x1 = Width;
                if (x0 >= x1) continue;

                float deltaX = x0 + 0.5f - sX[0];
                float deltaY = sample - sY[0];
                float iz = sIz[0] + dIzDx * deltaX + dIzDy * deltaY;
                float uz = sUz[0] + dUzDx * deltaX + dUzDy * deltaY;
                float vz = sVz[0] + dVzDx * deltaX + dVzDy * deltaY;
                Span(sy, x0, x1, iz, uz, vz, dIzDx, dUzDx, dVzDx, dIzDy, dUzDy, dVzDy,
                    texture, flat, baseLight, fade, minLight, flags);
            }
        }

        /// <summary>
        /// One scanline of a textured polygon. The reciprocal depth is evaluated every 16
        /// pixels from the plane's closed form and interpolated linearly between, so a
        /// full-screen wall is dozens of straight steps rather than a per-pixel divide.
        /// </summary>
        private void Span(int y, int xs, int xe, float iz, float uz, float vz,
            float dIzDx, float dUzDx, float dVzDx, float dIzDy, float dUzDy, float dVzDy,
            Shooter98Texture texture, byte flat, float baseLight, float fade, float minLight, int flags)
        {
            byte[] fb = Color;
            float[] zb = Depth;
            byte[] colormap = Colormap;
            int[] dith = Shooter98Dither.Bayer4;
            // Row offset into the 4×4 Bayer table; (px & 3) picks the column, giving indices 0 to
            // 15.
            int dithRow = (y & 3) << 2;
            bool stipple = (flags & FlagStipple) != 0;
            bool writeZ = (flags & FlagNoDepthWrite) == 0;
            float bias = DepthBias;
            byte[] texels = texture != null ? texture.Texels : null;
            bool sky = texture != null && texture.HasKey;
            int maskU = texture != null ? texture.MaskU : 0;
            int maskV = texture != null ? texture.MaskV : 0;
            int shiftU = texture != null ? texture.ShiftU : 0;
            Shooter98Texture[] mips = texture != null && UseMips ? texture.Mips : null;
            int maxTier = mips != null ? mips.Length - 1 : 0;
            int step = SpanStep;
            float fadeZ = FadeStart;
            int rowBase = y * Width + xs;

            int x = xs;
            while (x < xe)
            {
                int count = xe - x;
                if (count > SpanStep) count = SpanStep;
                int last = count - 1;

                // reciprocal depth at both ends of the sub-span
                float iz0 = iz < 1e-6f ? 1e-6f : iz;
                float iz1 = iz + dIzDx * last;
                if (iz1 < 1e-6f) iz1 = 1e-6f;
                float z0 = 1f / iz0;
                float z1 = 1f / iz1;

                // light fades past FadeStart, stepped linearly across the sub-span in 8.8
                float r0 = z0 - fadeZ;
                float r1 = z1 - fadeZ;
                float l0 = r0 > 0f ? baseLight - r0 * fade : baseLight;
                float l1 = r1 > 0f ? baseLight - r1 * fade : baseLight;
                if (l0 < minLight) l0 = minLight;
                if (l1 < minLight) l1 = minLight;
                // 8.8 fixed point of the light in sixteenths of a row. lightStep is spread over
                // last steps so the final pixel lands on l1.
                int light = (int)(l0 * 256f);
                int lightStep = last > 0 ? (int)((l1 - l0) * 256f / last) : 0;

                // Larger 1/z is nearer: a pixel is drawn only when strictly nearer than the stored
                // value. A positive DepthBias lets a surface win over another one at the same
                // depth.
                float depth = iz + bias;
                if (texels == null)
                {
                    // A `continue` in this loop still runs the increment list, so stippled,
                    // occluded and transparent pixels keep rowBase, depth and light stepping in
                    // lockstep with x.
                    for (int i = 0; i < count; i++, rowBase++, depth += dIzDx, light += lightStep)
                    {
                        int px = x + i;
                        if (stipple && ((px + y) & 1) != 0) continue;
                        if (depth <= zb[rowBase]) continue;
                        // The addition binds before the shift, so this is (light16 + dither) >> 4:
                        // the dither offset is added in sixteenths of a row before truncating to a
                        // colourmap row. With a light of 40 sixteenths, an offset of 0 gives row 2
                        // and an offset of 8 gives row 3, so the 4×4 pattern mixes the two rows.
                        int level = (light >> 8) + dith[dithRow | (px & 3)] >> 4;
                        fb[rowBase] = colormap[(level << 8) | flat];
                        if (writeZ) zb[rowBase] = depth;
                    }
                }
                else
                {
                    // u and v are exact at the sub-span's ends and stepped in 16.16 between
                    float uBase = uz * z0;
                    float vBase = vz * z0;
                    float uEnd = (uz + dUzDx * last) * z1;
                    float vEnd = (vz + dVzDx * last) * z1;
                    // 16.16 fixed point: the texel coordinate is u16 >> 16, so fractional texel
                    // positions carry across the sub-span without per-pixel float work.
                    int u16 = (int)(uBase * 65536f);
                    int v16 = (int)(vBase * 65536f);
                    int u16Step = last > 0 ? (int)((uEnd - uBase) * 65536f / last) : 0;
                    int v16Step = last > 0 ? (int)((vEnd - vBase) * 65536f / last) : 0;

                    if (maxTier > 0)
                    {
                        // texels per pixel from the screen-space derivatives of u and v; the
                        // largest one picks the pyramid tier for this sub-span
                        float dudx = (dUzDx - uBase * dIzDx) * z0;
                        float dvdx = (dVzDx - vBase * dIzDx) * z0;
                        float dudy = (dUzDy - uBase * dIzDy) * z0;
                        float dvdy = (dVzDy - vBase * dIzDy) * z0;
                        float rate = dudx < 0f ? -dudx : dudx;
                        if (dvdx > rate || -dvdx > rate) rate = dvdx < 0f ? -dvdx : dvdx;
                        if (dudy > rate || -dudy > rate) rate = dudy < 0f ? -dudy : dudy;
                        if (dvdy > rate || -dvdy > rate) rate = dvdy < 0f ? -dvdy : dvdy;
                        // A rate below 1.5 texels per pixel keeps the base tier. Each later tier
                        // starts where the rate doubles, and the last one starts at 6.
                        int tier = rate < 1.5f ? 0 : rate < 3f ? 1 : rate < 6f ? 2 : 3;
                        if (tier > maxTier) tier = maxTier;
                        Shooter98Texture mip = mips[tier];
                        texels = mip.Texels;
                        maskU = mip.MaskU;
                        maskV = mip.MaskV;
                        shiftU = mip.ShiftU;
                        // Shifting by 16 + tier divides the coordinate by 2^tier, so tier t is
                        // read at base-size coordinates halved t times. A base u of 40 reads texel
                        // 10 on tier 2. The choice of tier sticks for the following sub-spans
                        // until it is picked again.
                        step = SpanStep + tier;
                    }

                    for (int i = 0; i < count; i++, rowBase++, depth += dIzDx, light += lightStep, u16 += u16Step, v16 += v16Step)
                    {
                        int px = x + i;
                        if (stipple && ((px + y) & 1) != 0) continue;
                        if (depth <= zb[rowBase]) continue;

                        // The row is found by shifting v by the texture's width exponent, which
                        // only works for power-of-two sizes; that is why non-Pow2 textures fall
                        // back to flat colour in DrawPolygon.
                        byte texel = texels[(((v16 >> step) & maskV) << shiftU) | ((u16 >> step) & maskU)];
                        // Index 255 is the key on keyed textures: such pixels leave both colour
                        // and depth untouched.
                        if (sky && texel == 255) continue;

                        int level = (light >> 8) + dith[dithRow | (px & 3)] >> 4;
                        fb[rowBase] = colormap[(level << 8) | texel];
                        if (writeZ) zb[rowBase] = depth;
                    }
                }
                x += count;
                // Advance by count, not SpanStep, because the last sub-span may be shorter.
                iz += dIzDx * count;
                uz += dUzDx * count;
                vz += dVzDx * count;
            }
        }

        private int ClipNear()
        {
            bool allFront = true;
            for (int i = 0; i < inCount; i++)
            {
                if (inZ[i] < Near)
                {
                    allFront = false;
                    break;
                }
            }
            if (allFront)
            {
                for (int i = 0; i < inCount; i++)
                {
                    clX[i] = inX[i];
                    clY[i] = inY[i];
                    clZ[i] = inZ[i];
                    clU[i] = inU[i];
                    clV[i] = inV[i];
                }
                return inCount;
            }
            int n = 0;
            for (int i = 0; i < inCount; i++)
            {
                int j = i + 1 == inCount ? 0 : i + 1;
                bool inFront = inZ[i] >= Near;
                bool outFront = inZ[j] >= Near;
                if (inFront)
                {
                    clX[n] = inX[i]; clY[n] = inY[i]; clZ[n] = inZ[i]; clU[n] = inU[i]; clV[n] = inV[i];
                    n++;
                }
                // Only edges that cross the near plane add a point. The n == MaxClipped check
                // stops writes past the end of the output arrays.
                if (inFront == outFront || n == MaxClipped) continue;
                // Fraction along i→j where z reaches Near. The denominator cannot be zero because
                // exactly one endpoint is in front.
                float u = (Near - inZ[i]) / (inZ[j] - inZ[i]);
                clX[n] = inX[i] + (inX[j] - inX[i]) * u;
                clY[n] = inY[i] + (inY[j] - inY[i]) * u;
                // Set exactly rather than interpolated, so rounding cannot leave the new vertex
                // just behind the plane.
                clZ[n] = Near;
                clU[n] = inU[i] + (inU[j] - inU[i]) * u;
                clV[n] = inV[i] + (inV[j] - inV[i]) * u;
                n++;
            }
            return n;
        }

        private static int CeilToInt(float v)
        {
            // a wild edge crossing can land the two endpoint evaluations a hair on either side
            // of zero, turning an off-screen span into billions of rows. Real coordinates here
            // are screen pixels and slopes of order one, so anything past this is degenerate:
            // clamp it to a cheap off-screen span.
            if (v > 30000f) return 30000;
            if (v < -30000f) return -30000;
            int truncated = (int)v;
            // The cast truncates toward zero, which is already the ceiling for negatives: −2.5
            // gives −2, while 2.5 gives 2 and is bumped to 3.
            return truncated < v ? truncated + 1 : truncated;
        }

        // --- sprite: a billboard depth-tested over the solids ---
        public void SpriteDepth(Shooter98Texture sprite, float x0, float y0, float x1, float y1, float z,
            bool flipX, int light16, int flags)
        {
            // Sprites nearer than Near or with empty extents are skipped.
            if (z < Near || x1 <= x0 || y1 <= y0) return;
            int px0 = CeilToInt(x0 - 0.5f), px1 = CeilToInt(x1 - 0.5f);
            int py0 = CeilToInt(y0 - 0.5f), py1 = CeilToInt(y1 - 0.5f);
            int ex0 = px0 < 0 ? 0 : px0, ex1 = px1 > Width ? Width : px1;
            int by0 = py0 < 0 ? 0 : py0, by1 = py1 > Height ? Height : py1;
            if (ex0 >= ex1 || by0 >= by1) return;

            bool fullbright = (flags & FlagFullbright) != 0;
            int maxLevel16 = MaxLevel << 4;
            // One depth and one light level for the whole billboard; distance fade uses the
            // sprite's single z.
            float level = fullbright ? maxLevel16 : light16 - (z > FadeStart ? z - FadeStart : 0f) * FadePerMetre16;
            if (!fullbright && level < MinLight16) level = MinLight16;
            if (level > maxLevel16) level = maxLevel16;
            if (level < 0f) level = 0f;
            int baseLevel = (int)level;
            float depth = 1f / z + DepthBias;
            bool stipple = (flags & FlagStipple) != 0;
            bool writeZ = (flags & FlagNoDepthWrite) == 0;
            // Texels per screen pixel in each direction.
            float scaleU = sprite.Width / (x1 - x0);
            float scaleV = sprite.Height / (y1 - y0);
            byte[] texels = sprite.Texels;
            int[] dith = Shooter98Dither.Bayer4;
            PolygonsDrawn++;

            for (int sy = by0; sy < by1; sy++)
            {
                // Samples at pixel centres, clamped so rounding at the far edge cannot read past
                // the last texel row.
                int sv = (int)((sy + 0.5f - y0) * scaleV);
                if (sv < 0) sv = 0;
                if (sv >= sprite.Height) sv = sprite.Height - 1;
                int srcRow = sv * sprite.Width;
                int dithRow = (sy & 3) << 2;
                int rowBase = sy * Width + ex0;
                for (int sx = ex0; sx < ex1; sx++, rowBase++)
                {
                    if (stipple && ((sx + sy) & 1) != 0) continue;
                    if (depth <= Depth[rowBase]) continue;
                    int su = (int)((sx + 0.5f - x0) * scaleU);
                    if (su < 0) su = 0;
                    if (su >= sprite.Width) su = sprite.Width - 1;
                    // Mirrored after clamping, so the index stays within 0 .. Width−1.
                    if (flipX) su = sprite.Width - 1 - su;
                    byte texel = texels[srcRow + su];
                    if (texel == 255) continue;
                    // Same precedence as the polygon span: dither is added in sixteenths before
                    // the shift to a row.
                    int shade = baseLevel + dith[dithRow + (sx & 3)] >> 4;
                    Color[rowBase] = Colormap[(shade << 8) | texel];
                    if (writeZ) Depth[rowBase] = depth;
                }
            }
        }

        // --- 2D primitives (interface, cursor, pickups) ---
        public void Clear(byte index)
        {
            for (int i = 0; i < Color.Length; i++) Color[i] = index;
        }

        public void ClearDepth()
        {
            // Zero depth is infinitely far, so after a clear any surface in front of the camera
            // passes the test.
            Array.Clear(Depth, 0, Depth.Length);
        }

        public void SetPixel(int x, int y, byte index)
        {
            if ((uint)x < Width && (uint)y < Height) Color[y * Width + x] = index;
        }

        public void FillRect(int x, int y, int w, int h, byte index)
        {
            int x0 = Math.Max(0, x), x1 = Math.Min(Width, x + w);
            int y0 = Math.Max(0, y), y1 = Math.Min(Height, y + h);
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                for (int px = x0; px < x1; px++) Color[row + px] = index;
            }
        }

        public void FillRectStipple(int x, int y, int w, int h, byte index)
        {
            int x0 = Math.Max(0, x), x1 = Math.Min(Width, x + w);
            int y0 = Math.Max(0, y), y1 = Math.Min(Height, y + h);
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                // Starts on the cell where (px + py) is even: the same checkerboard the stippled
                // spans and sprites draw.
                for (int px = x0 + ((x0 + py) & 1); px < x1; px += 2) Color[row + px] = index;
            }
        }

        /// <summary>An ordered dither between two paletted indices. This is the original
        /// fog / fade / mirror machinery of the interface.</summary>
        public void FillRectDither(int x, int y, int w, int h, byte a, byte b, int level16)
        {
            int x0 = Math.Max(0, x), x1 = Math.Min(Width, x + w);
            int y0 = Math.Max(0, y), y1 = Math.Min(Height, y + h);
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                for (int px = x0; px < x1; px++)
                    Color[row + px] = Shooter98Dither.On(px, py, level16) ? b : a;
            }
        }

        public void HLine(int x, int y, int w, byte index) { FillRect(x, y, w, 1, index); }
        public void VLine(int x, int y, int h, byte index) { FillRect(x, y, 1, h, index); }

        public void Rect(int x, int y, int w, int h, byte index)
        {
            HLine(x, y, w, index);
            HLine(x, y + h - 1, w, index);
            VLine(x, y, h, index);
            VLine(x + w - 1, y, h, index);
        }

        /// <summary>A Win9x button: face, a one-pixel highlight on the top-left and a
        /// one-pixel shadow on the bottom-right.</summary>
        public void BevelBox(int x, int y, int w, int h, byte face, byte light, byte dark)
        {
            FillRect(x, y, w, h, face);
            HLine(x, y, w, light);
            VLine(x, y, h, light);
            HLine(x, y + h - 1, w, dark);
            VLine(x + w - 1, y, h, dark);
        }

        public void Line(int x0, int y0, int x1, int y1, byte index)
        {
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            for (;;)
            {
                // SetPixel clips per pixel, so a line running off screen is still walked end to
                // end.
                SetPixel(x0, y0, index);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>Blit a paletted sprite. Texels of index 255 are transparent. An explicit
        /// colourmap row shades the whole sprite; otherwise texels are copied as they are.</summary>
        public void Blit(Shooter98Texture sprite, int x, int y, int scale = 1, bool flipX = false,
            int level = -1, bool stipple = false)
        {
            if (scale < 1) scale = 1;
            // Pre-shifted colourmap row ready to OR with a texel; −1 means no shading.
            int fixedShade = level < 0 ? -1 : Shooter98Util.Clamp(level, 0, MaxLevel) << 8;
            int w = sprite.Width * scale, h = sprite.Height * scale;
            int x0 = Math.Max(0, x), x1 = Math.Min(Width, x + w);
            int y0 = Math.Max(0, y), y1 = Math.Min(Height, y + h);
            for (int py = y0; py < y1; py++)
            {
                // py ≥ y0 ≥ y, so the difference is non-negative and integer division floors to
                // the source row.
                int srcRow = ((py - y) / scale) * sprite.Width;
                int row = py * Width;
                for (int px = x0; px < x1; px++)
                {
                    if (stipple && ((px + py) & 1) != 0) continue;
                    int srcX = (px - x) / scale;
                    if (flipX) srcX = sprite.Width - 1 - srcX;
                    byte texel = sprite.Texels[srcRow + srcX];
                    if (texel == 255) continue;
                    Color[row + px] = fixedShade >= 0 ? Colormap[fixedShade | texel] : texel;
                }
            }
        }

        public void Text(int x, int y, string text, int scale, Shooter98TextStyle style,
            byte face, byte dark, byte extrude)
        {
            Shooter98Font.DrawText(Color, Width, Height, x, y, text, scale, style, face, dark, extrude);
        }

        public void Number(int x, int y, int value, int minDigits, int scale, Shooter98TextStyle style,
            byte face, byte dark, byte extrude)
        {
            Shooter98Font.DrawNumber(Color, Width, Height, x, y, value, minDigits, scale, style, face, dark, extrude);
        }

        // --- output ---
        /// <summary>Resolve the paletted buffer to the ARGB32 texture the screen quad samples,
        /// through the *current* palette.</summary>
        public void ResolveArgb(uint[] destination, Shooter98Palette palette)
        {
            uint[] lut = palette.Rgb;
            for (int i = 0; i < Color.Length; i++)
                destination[i] = 0xFF000000u | lut[Color[i]];
        }

        public void ResolveRgba32(byte[] destination, Shooter98Palette palette, bool bottomUp)
        {
            uint[] lut = palette.Rgb;
            for (int y = 0; y < Height; y++)
            {
                int srcRow = y * Width;
                // For targets whose first row is the bottom of the image, rows are written in
                // reverse.
                int dstY = bottomUp ? Height - 1 - y : y;
                int dst = dstY * Width * 4;
                for (int x = 0; x < Width; x++)
                {
                    uint c = lut[Color[srcRow + x]];
                    destination[dst] = (byte)(c >> 16);
                    destination[dst + 1] = (byte)(c >> 8);
                    destination[dst + 2] = (byte)c;
                    destination[dst + 3] = 0xFF;
                    dst += 4;
                }
            }
        }

        /// <summary>Resolve at an integer multiple with nearest-neighbour taps.</summary>
        public void UpscaleArgb(uint[] destination, Shooter98Palette palette, int scale)
        {
            uint[] lut = palette.Rgb;
            // destination must hold (Width × scale) × (Height × scale) entries.
            int stride = Width * scale;
            for (int y = 0; y < Height; y++)
            {
                int srcRow = y * Width;
                for (int by = 0; by < scale; by++)
                {
                    int dstRow = (y * scale + by) * stride;
                    for (int x = 0; x < Width; x++)
                    {
                        uint c = 0xFF000000u | lut[Color[srcRow + x]];
                        int dstX = dstRow + x * scale;
                        for (int bx = 0; bx < scale; bx++) destination[dstX + bx] = c;
                    }
                }
            }
        }
    }
}
