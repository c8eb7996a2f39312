/*
 * Rasterises a triangle mesh into paletted sprites. RenderSheet asks the build delegate to refill
 * one reused mesh for each facing and frame. Render rotates the mesh by the facing's yaw, projects
 * it through KingsCamera and draws into fixed square scratch buffers in three passes: first the
 * shadow, as ground-flattened triangles in its own 0/1 buffer; then the faces, z-buffered, with
 * ramp steps chosen from lighting and optionally dithered; and last the outline around the
 * silhouette. The buffers are shared by every call, so one instance renders one frame at a time,
 * and each result is cropped out before the next Render clears them.
 */
using System;

namespace InternetCafeIdle
{
    // Turns a SpaceRtsMesh into sprites of palette indices, one per facing and frame: each
    // frame is rasterised into an offscreen buffer, given a ground shadow and outlined.
    //
    // Everything here writes palette indices, never colours. The index a pixel gets is its
    // ramp's base index plus an intensity step.
    public sealed class KingsPrerender
    {
        public const int OutlineNone = 0;
        public const int OutlineDark = 1;
        public const int OutlineBlack = 2;

        readonly int size;
        /// <summary>
        /// The screen position of the world origin inside the scratch buffer. With the default size
        /// of 160 it is (80, 100): centred horizontally and 5/8 of the way down, which leaves 100
        /// rows above it and 60 below.
        /// </summary>
        readonly int originX;
        readonly int originY;

        // Working buffers, reused across every (facing, frame). Palette 0 is the key, so
        // clearing to 0 is a transparent canvas.
        readonly byte[] color;
        /// <summary>
        /// Per-pixel projected depth, where smaller means nearer.
        /// </summary>
        readonly float[] depth;
        readonly byte[] shadow;
        /// <summary>
        /// Scratch for the outline pass: the index of the face pixel bordering each empty pixel, or
        /// 0.
        /// </summary>
        readonly byte[] mark;

        public int Outline = OutlineDark;
        public bool Dither = true;
        public bool Shadows = true;

        // Levels of the 4x4 ordered pattern between two entries of a ramp.
        public int DitherLevels = 4;

        // A ramp shorter than this is drawn without dithering.
        public int DitherMinRampLength = 16;

        readonly SpaceRtsMesh mesh = new SpaceRtsMesh();
        /// <summary>
        /// Per-vertex screen x, y and depth, plus the rotated world positions, all indexed like the
        /// mesh vertices; Render regrows them when a mesh has more vertices.
        /// </summary>
        float[] sx = new float[256];
        float[] sy = new float[256];
        float[] sz = new float[256];
        SpaceRtsVec3[] world = new SpaceRtsVec3[256];

        public KingsPrerender(int scratchSize = 160)
        {
            size = scratchSize;
            originX = scratchSize / 2;
            originY = scratchSize * 5 / 8;
            color = new byte[size * size];
            depth = new float[size * size];
            shadow = new byte[size * size];
            mark = new byte[size * size];
        }

        // Render a whole sheet. `build` fills the mesh for each facing and frame.
        // Facings step 360/facings, starting at yaw 0.
        public SpaceRtsSpriteSheet RenderSheet(SpaceRtsModelBuild build, int facings, int frames)
        {
            // The sprite and shadow slot for facing d and frame f is d * frames + f.
            var sheet = new SpaceRtsSpriteSheet(facings, frames, Shadows);
            for (int d = 0; d < facings; d++)
            {
                for (int f = 0; f < frames; f++)
                {
                    // Clearing the mesh first means the delegate builds each frame from empty.
                    mesh.Clear();
                    build(mesh, d, f);

                    SpaceRtsSprite shadowSprite;
                    // With 8 facings, facing 3 renders at yaw 3 * 360 / 8 = 135 degrees.
                    sheet.Sprites[d * frames + f] = Render(mesh, d * 360f / facings, out shadowSprite);
                    if (Shadows)
                        sheet.Shadows[d * frames + f] = shadowSprite;
                }
            }
            return sheet;
        }

        // One frame at one yaw.
        public SpaceRtsSprite Render(SpaceRtsMesh source, float yawDegrees, out SpaceRtsSprite shadowSprite)
        {
            Array.Clear(color, 0, color.Length);
            Array.Clear(shadow, 0, shadow.Length);
            // Every pixel starts at the farthest depth, so the first face that covers it always
            // passes the depth test in FillFace.
            for (int i = 0; i < depth.Length; i++) depth[i] = float.MaxValue;
            if (sx.Length < source.VertCount)
            {
                // The arrays grow to twice the vertex count; their old contents are not needed
                // because the loop below rewrites every slot in use.
                int cap = source.VertCount * 2;
                sx = new float[cap]; sy = new float[cap]; sz = new float[cap];
                world = new SpaceRtsVec3[cap];
            }

            SpaceRtsXform xf = SpaceRtsXform.RotateY(yawDegrees);
            for (int i = 0; i < source.VertCount; i++)
            {
                SpaceRtsVec3 w = xf.Point(source.Verts[i]);
                world[i] = w;
                KingsCamera.Project(w, out sx[i], out sy[i], out sz[i]);
                // Projection gives coordinates around the world origin; adding the origin turns
                // them into buffer pixels.
                sx[i] += originX;
                sy[i] += originY;
            }

            // The shadow goes into its own buffer.
            if (Shadows)
                for (int t = 0; t < source.TriCount; t++)
                    FillShadow(source.Indices[t * 3], source.Indices[t * 3 + 1],
                               source.Indices[t * 3 + 2]);

            for (int t = 0; t < source.TriCount; t++)
            {
                int a = source.Indices[t * 3];
                int b = source.Indices[t * 3 + 1];
                int c = source.Indices[t * 3 + 2];
                SpaceRtsMaterial m = source.Materials[t];

                SpaceRtsVec3 n = SpaceRtsVec3.Cross(world[b] - world[a], world[c] - world[a]).Normalized();
                // ViewDir points away from the viewer, so a face turned toward the camera has a
                // negative dot product; zero, which is edge-on, counts as facing away.
                if (!(SpaceRtsVec3.Dot(n, KingsCamera.ViewDir) < 0f))   // facing away from the camera
                {
                    // Flag bit 4 marks a double-sided face, whose normal is flipped so that its
                    // back is lit as if it faced the camera. Any other face turned away is
                    // skipped.
                    if ((m.Flags & 4) == 0) continue;   // not double-sided
                    n = -n;
                }

                int length = KingsPalette.RampLength[m.Ramp];
                // Lit faces spread Intensity, which is at most 0.22 + 0.66 = 0.88, across the
                // ramp: on a 16-entry ramp, full light gives 0.88 * 15 = 13.2 plus Offset.
                float pos;
                // Flag bit 1 skips lighting and uses a fixed position instead: a ramp of length 16
                // gives 14 plus Offset.
                if ((m.Flags & 1) != 0)   // flat
                    pos = length - 2 + m.Offset;   // near the top of the ramp
                else
                    pos = KingsCamera.Intensity(n) * (length - 1) + m.Offset;

                // Dithering needs the global switch, more than one level, a ramp of at least
                // DitherMinRampLength entries and flag bit 2 clear. With the default minimum of
                // 16, the 8-entry ramps never dither.
                bool dither = Dither && DitherLevels > 1 && length >= DitherMinRampLength
                              && (m.Flags & 2) == 0;   // not excluded from dithering
                FillFace(a, b, c, m.Ramp, pos, dither);
            }

            if (Outline != OutlineNone)
                AddOutline();

            shadowSprite = null;
            if (Shadows) shadowSprite = SpaceRtsSprite.Crop(shadow, size, size, originX, originY);
            return SpaceRtsSprite.Crop(color, size, size, originX, originY);
        }

        // A face is drawn in two indices of its ramp - the one below and the one above - with
        // the fraction between them handled by the ordered pattern.
        void FillFace(int a, int b, int c, int ramp, float pos, bool dither)
        {
            int bottomIndex = KingsPalette.RampStart[ramp];
            int top = KingsPalette.RampLength[ramp] - 1;
            // The position is clamped to the ramp, so Offset can push a face to either end of its
            // ramp but never past it.
            if (pos < 0f) pos = 0f; else if (pos > top) pos = top;
            int low = (int)pos;
            float frac = pos - low;
            // Without dithering the threshold is either 16 or 0, so the whole face rounds to the
            // nearer of the two entries.
            int threshold;
            // The threshold is how many of the 16 pattern cells take the higher entry. For pos
            // 13.3 with 4 levels, (int)(0.3 * 4 + 0.5) = 1, times 16 / 4, gives 4, so the 4 cells
            // with pattern values 0..3 use highS.
            if (dither)
                threshold = (int)(frac * DitherLevels + 0.5f) * (16 / DitherLevels);
            else
                threshold = frac >= 0.5f ? 16 : 0;

            byte lowS = (byte)(bottomIndex + low);
            // At the top of the ramp both indices are the same, so the pattern changes nothing.
            byte highS = (byte)(bottomIndex + Math.Min(low + 1, top));

            float ax = sx[a], ay = sy[a];
            float bx = sx[b], by = sy[b];
            float cx = sx[c], cy = sy[c];
            float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            // A triangle with zero area on screen covers no pixels, and it would make inv
            // infinite.
            if (Math.Abs(area) < 1e-6f) return;

            // The bounding box is clamped to the buffer, so geometry outside the scratch area is
            // clipped instead of being written out of range.
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            int maxX = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            int maxY = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            float inv = 1f / area;
            float za = sz[a], zb = sz[b], zc = sz[c];

            for (int py = minY; py <= maxY; py++)
            {
                float fy = py + 0.5f;
                for (int px = minX; px <= maxX; px++)
                {
                    float x = px + 0.5f;
                    // Barycentric weights at the pixel centre. Dividing by the signed area makes
                    // them positive inside the triangle whichever way it is wound.
                    float wa = ((bx - x) * (cy - fy) - (cx - x) * (by - fy)) * inv;
                    float wb = ((cx - x) * (ay - fy) - (ax - x) * (cy - fy)) * inv;
                    float wc = 1f - wa - wb;
                    // The small negative tolerance keeps pixels that lie exactly on a shared edge,
                    // so neighbouring faces leave no gaps between them.
                    if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f) continue;

                    float z = wa * za + wb * zb + wc * zc;
                    int k = py * size + px;
                    // On equal depth, the pixel keeps the triangle drawn earlier.
                    if (z >= depth[k]) continue;
                    depth[k] = z;
                    // The 4x4 pattern is indexed by the low two bits of y and x, so it repeats
                    // every 4 pixels and stays aligned across all faces.
                    color[k] = (Bayer[((py & 3) << 2) | (px & 3)] < threshold) ? highS : lowS;
                }
            }
        }

        void FillShadow(int a, int b, int c)
        {
            float ax, ay, bx, by, cx, cy;
            // Triangles are flattened onto the ground rather than projected, so the shadow is the
            // union of every triangle's footprint, whatever its facing or depth.
            GroundProject(world[a], out ax, out ay);
            GroundProject(world[b], out bx, out by);
            GroundProject(world[c], out cx, out cy);

            float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            if (Math.Abs(area) < 1e-6f) return;
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            int maxX = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            int maxY = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            float inv = 1f / area;
            for (int py = minY; py <= maxY; py++)
            {
                float fy = py + 0.5f;
                for (int px = minX; px <= maxX; px++)
                {
                    float x = px + 0.5f;
                    float wa = ((bx - x) * (cy - fy) - (cx - x) * (by - fy)) * inv;
                    float wb = ((cx - x) * (ay - fy) - (ax - x) * (cy - fy)) * inv;
                    // A covered pixel gets index 1, Black. No depth is kept, so overlapping
                    // triangles simply mark the same pixel again, and this test has no edge
                    // tolerance.
                    if (wa >= 0f && wb >= 0f && wa + wb <= 1f) shadow[py * size + px] = 1;
                }
            }
        }

        void GroundProject(SpaceRtsVec3 w, out float x, out float y)
        {
            // Points below the ground cast their shadow from where they stand. A point at height
            // 10 moves 9 units in +X and 5 in +Z before it is projected at Y = 0.
            float h = w.Y > 0f ? w.Y : 0f;
            float depth;
            KingsCamera.Project(new SpaceRtsVec3(w.X + KingsCamera.ShadowEast * h, 0f,
                                              w.Z + KingsCamera.ShadowNorth * h),
                                out x, out y, out depth);
            x += originX;
            y += originY;
        }

        // Every empty pixel touching the silhouette becomes outline: a darkened shade of the
        // face it touches, or black.
        void AddOutline()
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int k = y * size + x;
                    // Filled pixels clear their mark, so only key pixels can become outline.
                    if (color[k] != KingsPalette.Key) { mark[k] = 0; continue; }
                    int m = 0;
                    // Neighbours are checked in the order up, left, right, down, and the first
                    // non-key one supplies the shade.
                    if (y > 0 && color[k - size] != 0) m = color[k - size];
                    else if (x > 0 && color[k - 1] != 0) m = color[k - 1];
                    else if (x + 1 < size && color[k + 1] != 0) m = color[k + 1];
                    else if (y + 1 < size && color[k + size] != 0) m = color[k + size];
                    mark[k] = (byte)m;
                }

            // A second pass keeps new outline pixels from counting as silhouette, so the ring
            // stays one pixel wide. The dark style darkens the neighbour twice.
            for (int i = 0; i < color.Length; i++)
                if (color[i] == KingsPalette.Key && mark[i] != KingsPalette.Key)
                    color[i] = Outline == OutlineBlack
                        ? KingsPalette.Black
                        : KingsPalette.Darken[KingsPalette.Darken[mark[i]]];
        }

        // The 4x4 ordered-dither thresholds, 0..15.
        static readonly int[] Bayer =
        {
             0,  8,  2, 10,
            12,  4, 14,  6,
             3, 11,  1,  9,
            15,  7, 13,  5,
        };
    }
}
