/*
 * Turns a triangle mesh into palette-indexed sprites by rasterising it in software into fixed
 * square buffers. RenderSheet drives it: for each facing and frame it clears the shared mesh, lets
 * the build callback fill it, and calls Render with that facing's yaw. Render rotates and projects
 * the vertices once into sx, sy, sz and world, optionally fills a ground-shadow mask, depth-tests
 * and shades the camera-facing triangles into color, then rings the painted area with a one-pixel
 * outline before both buffers are cropped around the model origin. All buffers are reused across
 * calls, so an instance works on one sprite at a time.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Software rasterisation of modeled parts: a sprite is rendered once, then
    /// fetched. The model's vertices are rotated and projected through the one
    /// camera (<see cref="SpaceRtsCamera"/>), so every mesh shares a screen
    /// scale, a lighting direction and a footprint. Outputs are indexed-palette sprites,
    /// with ordered dither between neighbouring ramp entries.
    /// </summary>
    public sealed class SpaceRtsPrerender
    {
        public const int OutlineNone = 0;
        public const int OutlineDark = 1;   // the neighbour's color darkened twice
        public const int OutlineBlack = 2;  // plain black

        private readonly int size;
        private readonly int originX;
        private readonly int originY;
        private readonly SpaceRtsMesh mesh = new SpaceRtsMesh();
        private readonly byte[] color;
        private readonly float[] depth;
        private readonly byte[] shadow;
        private readonly byte[] mark;

        /// <summary>
        /// Public settings read on every Render; OutlineNone skips the outline pass entirely.
        /// </summary>
        public int Outline = OutlineDark;
        public bool Dither = true;
        public bool Shadows = true;
        /// <summary>
        /// With 4 levels a face's fractional ramp position is rounded to quarters, each quarter
        /// covering 4 of the 16 matrix cells.
        /// </summary>
        public int DitherLevels = 4;         // steps out of the 16 of the 4x4 dither matrix
        public int DitherMinRampLength = 16; // only ramps at least this long are dithered
        /// <summary>
        /// Projected screen x, y and depth per vertex, plus rotated positions for normals and
        /// shadows; Render replaces all four with arrays twice the vertex count when a mesh
        /// outgrows them.
        /// </summary>
        private float[] sx = new float[256];
        private float[] sy = new float[256];
        private float[] sz = new float[256];
        private SpaceRtsVec3[] world = new SpaceRtsVec3[256];

        /// <summary>
        /// 4x4 ordered-dither thresholds 0..15, read row-major at (y &amp; 3, x &amp; 3); a pixel
        /// takes the next ramp step when the face's threshold exceeds its cell.
        /// </summary>
        private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>
        /// Render every facing and frame: [build] fills the model for each pose,
        /// and the facings are spread evenly over a full turn.
        /// </summary>
        public SpaceRtsSpriteSheet RenderSheet(SpaceRtsModelBuild build, int facings, int frames)
        {
            SpaceRtsSpriteSheet sheet = new SpaceRtsSpriteSheet(facings, frames, Shadows);
            for (int facing = 0; facing < facings; facing++)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    // The mesh is shared and rebuilt from empty for every pose.
                    mesh.Clear();
                    build(mesh, facing, frame);
                    SpaceRtsSprite shadow;
                    // Sprites are stored facing-major: with 4 frames, facing 2 frame 1 lands in
                    // slot 9. Facing f is turned by f * 360 / facings degrees, so 8 facings step
                    // 45 degrees.
                    int slot = facing * frames + frame;
                    sheet.Sprites[slot] = Render(mesh, facing * 360f / facings, out shadow);
                    if (Shadows)
                    {
                        sheet.Shadows[slot] = shadow;
                    }
                }
            }
            return sheet;
        }

        /// <param name="scratchSize">
        /// Side of the square working image. The model origin sits at half its width
        /// and 5/8 of its height.
        /// </param>
        public SpaceRtsPrerender(int scratchSize = 160)
        {
            size = scratchSize;
            originX = scratchSize / 2;
            // A 160 scratch puts the origin at (80, 100), leaving 100 rows above it and 60 below.
            originY = scratchSize * 5 / 8;
            color = new byte[size * size];
            depth = new float[size * size];
            shadow = new byte[size * size];
            mark = new byte[size * size];
        }

        /// <summary>
        /// Rasterise the mesh as the camera sees it after turning it [yawDegrees] about
        /// the vertical. Each triangle first casts its shadow on the ground plane; faces
        /// turned away are skipped unless two-sided, the rest are shaded on their ramp
        /// by the light, and the outline goes on last. Both sprites are cropped around
        /// the model origin.
        /// </summary>
        public SpaceRtsSprite Render(SpaceRtsMesh source, float yawDegrees, out SpaceRtsSprite shadowSprite)
        {
            // Each pass starts from clear color, clear shadow and the farthest depth, so the first
            // fragment written to a pixel always passes the depth test.
            Array.Clear(color, 0, color.Length);
            Array.Clear(shadow, 0, shadow.Length);
            for (int i = 0; i < depth.Length; i++)
            {
                depth[i] = float.MaxValue;
            }
            if (sx.Length < source.VertCount)
            {
                int grow = source.VertCount * 2;
                sx = new float[grow];
                sy = new float[grow];
                sz = new float[grow];
                world = new SpaceRtsVec3[grow];
            }
            SpaceRtsXform rotation = SpaceRtsXform.RotateY(yawDegrees);
            for (int v = 0; v < source.VertCount; v++)
            {
                // Vertices are turned about the vertical first; the turned positions stay in world
                // for face normals and shadow casting, and the projected ones are shifted so the
                // model origin lands at (originX, originY).
                SpaceRtsVec3 pw = rotation.Point(source.Verts[v]);
                world[v] = pw;
                SpaceRtsCamera.Project(pw, out sx[v], out sy[v], out sz[v]);
                sx[v] += originX;
                sy[v] += originY;
            }
            if (Shadows)
            {
                // Shadows come from every triangle, front or back, before any shading, into a
                // separate mask that the color pass never reads.
                for (int t = 0; t < source.TriCount; t++)
                {
                    FillShadow(source.Indices[t * 3], source.Indices[t * 3 + 1], source.Indices[t * 3 + 2]);
                }
            }
            for (int t = 0; t < source.TriCount; t++)
            {
                int i0 = source.Indices[t * 3];
                int i1 = source.Indices[t * 3 + 1];
                int i2 = source.Indices[t * 3 + 2];
                SpaceRtsMaterial material = source.Materials[t];
                // The normal follows the winding, (v1 - v0) x (v2 - v0); a face is kept only when
                // it points against the view direction, and a two-sided face seen from behind has
                // its normal flipped so it is lit from the side the camera sees.
                SpaceRtsVec3 normal = SpaceRtsVec3.Cross(world[i1] - world[i0], world[i2] - world[i0]).Normalized();
                float facing = SpaceRtsVec3.Dot(normal, SpaceRtsCamera.ViewDir);
                if (!(facing < 0f))
                {
                    if ((material.Flags & SpaceRtsMaterial.TwoSided) == 0)
                    {
                        continue;
                    }
                    normal = -normal;
                }
                int length = SpaceRtsPalette.RampLength[material.Ramp];
                float position;
                // With the lowest flag bit set, the position is pinned two steps below the ramp's
                // end plus the offset: 14 on a 16-step ramp with offset 0.
                if ((material.Flags & 1) != 0)
                {
                    position = length - 2 + material.Offset;   // unlit: a fixed step, not the light
                }
                else
                {
                    // Light maps onto the ramp: intensity 0.55 on a 16-step ramp gives 0.55 * 15 =
                    // 8.25 before the offset.
                    position = SpaceRtsCamera.Intensity(normal) * (length - 1) + material.Offset;
                }
                // Dithering needs the switch on, more than one level, a ramp at least
                // DitherMinRampLength long and no NoDither flag; with the default 16, the 8-step
                // ramps are drawn in flat steps.
                bool dither = Dither && DitherLevels > 1 && length >= DitherMinRampLength
                              && (material.Flags & SpaceRtsMaterial.NoDither) == 0;
                FillFace(i0, i1, i2, material.Ramp, position, dither);
            }
            if (Outline != OutlineNone)
            {
                AddOutline();
            }
            shadowSprite = null;
            if (Shadows)
            {
                shadowSprite = SpaceRtsSprite.Crop(shadow, size, size, originX, originY);
            }
            return SpaceRtsSprite.Crop(color, size, size, originX, originY);
        }

        private void FillFace(int a, int b, int c, int ramp, float pos, bool dither)
        {
            byte start = SpaceRtsPalette.RampStart[ramp];
            int last = SpaceRtsPalette.RampLength[ramp] - 1;
            // The position is clamped onto the ramp; its whole part picks the base step and its
            // fraction decides how many pixels take the next step.
            if (pos < 0f) pos = 0f; else if (pos > last) pos = last;
            int index = (int)pos;
            float fraction = pos - index;
            int threshold;
            if (dither)
            {
                // Position 8.25 with 4 levels gives (int)(0.25 * 4 + 0.5) = 1, times 16 / 4 = 4,
                // so the 4 cells with matrix values 0..3 take step 9 and the other 12 keep step 8.
                threshold = (int)(fraction * DitherLevels + 0.5f) * (16 / DitherLevels);
            }
            else
            {
                // Undithered, the fraction rounds: a threshold of 16 exceeds every cell and 0
                // exceeds none.
                threshold = fraction >= 0.5f ? 16 : 0;
            }
            byte lit = (byte)(start + index);
            // At the ramp's last step both choices are the same index.
            byte dim = (byte)(start + Math.Min(index + 1, last));
            float ax = sx[a], ay = sy[a];
            float bx = sx[b], by = sy[b];
            float cx = sx[c], cy = sy[c];
            // Twice the signed screen area; dividing by it keeps the barycentric weights positive
            // inside the triangle for either winding.
            float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            if (Math.Abs(area) < 1e-6f)
            {
                return; // edge-on triangle
            }

            // The bounding box is clamped to the buffer, so triangles partly off the image are
            // clipped per pixel and wholly outside ones loop zero times.
            int xMin = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            int xMax = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            int yMin = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            int yMax = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            float inverse = 1f / area;
            float da = sz[a], db = sz[b], dc = sz[c];
            for (int y = yMin; y <= yMax; y++)
            {
                float py = y + 0.5f;
                for (int x = xMin; x <= xMax; x++)
                {
                    float px = x + 0.5f;
                    float wa = ((bx - px) * (cy - py) - (cx - px) * (by - py)) * inverse;
                    float wb = ((cx - px) * (ay - py) - (ax - px) * (cy - py)) * inverse;
                    float wc = 1f - wa - wb;
                    // Pixel centers pass with a small negative tolerance so pixels lying exactly
                    // on an edge shared by two triangles are not lost to rounding.
                    if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f)
                    {
                        continue;
                    }
                    // Depth is interpolated linearly in screen space; smaller is nearer, and an
                    // equal depth keeps what is already there, so the earlier triangle wins ties.
                    float z = wa * da + wb * db + wc * dc;
                    int p = y * size + x;
                    if (z >= depth[p])
                    {
                        continue;
                    }
                    depth[p] = z;
                    color[p] = threshold > Bayer[(y & 3) * 4 + (x & 3)] ? dim : lit;
                }
            }
        }

        private void FillShadow(int a, int b, int c)
        {
            // Each corner is pushed along the fixed shadow offset onto the ground and projected;
            // only coverage is recorded, with no depth or lighting.
            GroundProject(world[a], out float ax, out float ay);
            GroundProject(world[b], out float bx, out float by);
            GroundProject(world[c], out float cx, out float cy);
            float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            if (Math.Abs(area) < 1e-6f)
            {
                return;
            }
            int xMin = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            int xMax = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            int yMin = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            int yMax = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            float inverse = 1f / area;
            for (int y = yMin; y <= yMax; y++)
            {
                float py = y + 0.5f;
                for (int x = xMin; x <= xMax; x++)
                {
                    float px = x + 0.5f;
                    float wa = ((bx - px) * (cy - py) - (cx - px) * (by - py)) * inverse;
                    float wb = ((cx - px) * (ay - py) - (ax - px) * (cy - py)) * inverse;
                    // Unlike FillFace there is no edge tolerance; overlapping shadow triangles
                    // just set the same pixel to 1 again.
                    if (wa >= 0f && wb >= 0f && wa + wb <= 1f)
                    {
                        shadow[y * size + x] = 1;
                    }
                }
            }
        }

        private void GroundProject(SpaceRtsVec3 w, out float x, out float y)
        {
            // Points below the ground cast from height 0; a point at height 4 lands at x + 3.6 and
            // z + 2 on the ground before projection.
            float height = w.Y > 0f ? w.Y : 0f;
            SpaceRtsCamera.Project(new SpaceRtsVec3(w.X + SpaceRtsCamera.ShadowEast * height, 0f, w.Z + SpaceRtsCamera.ShadowNorth * height), out x, out y, out float z);
            x += originX;
            y += originY;
        }

        /// <summary>
        /// Works in two passes over the finished color buffer: the first records in mark the
        /// neighbour color for every clear pixel, the second paints them. Deciding from the
        /// unchanged buffer keeps the outline one pixel thick, since painting during the first pass
        /// would let new outline pixels seed further ones.
        /// </summary>
        private void AddOutline()
        {
            // Each clear pixel takes the first painted cardinal neighbour: up, left, right, down.
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    if (color[i] != SpaceRtsPalette.Key)
                    {
                        continue;
                    }
                    byte drawn = SpaceRtsPalette.Key;
                    if (y > 0 && color[i - size] != SpaceRtsPalette.Key)
                    {
                        drawn = color[i - size];
                    }
                    else if (x > 0 && color[i - 1] != SpaceRtsPalette.Key)
                    {
                        drawn = color[i - 1];
                    }
                    else if (x + 1 < size && color[i + 1] != SpaceRtsPalette.Key)
                    {
                        drawn = color[i + 1];
                    }
                    else if (y + 1 < size && color[i + size] != SpaceRtsPalette.Key)
                    {
                        drawn = color[i + size];
                    }
                    // Every clear pixel gets a mark, Key when no neighbour is painted, so marks
                    // left from an earlier render are overwritten before the second pass reads
                    // them.
                    mark[i] = drawn;
                }
            }
            for (int i = 0; i < color.Length; i++)
            {
                if (color[i] == SpaceRtsPalette.Key && mark[i] != SpaceRtsPalette.Key)
                {
                    // The dark outline runs the neighbour's color through Darken twice; marks that
                    // are Key never reach this point.
                    color[i] = Outline == OutlineBlack
                        ? SpaceRtsPalette.Black
                        : SpaceRtsPalette.Darken[SpaceRtsPalette.Darken[mark[i]]];
                }
            }
        }
    }
}
