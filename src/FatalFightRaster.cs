/*
 * Renders flat or textured triangles and 2D overlays into a fixed-height colour buffer backed by a
 * per-pixel inverse-depth buffer. SetCamera fixes the eye, axes and focal length.
 * SetObjectTransform then folds an object's placement into that view, so ObjectToView costs one
 * matrix multiply and an add per vertex. Triangles enter in world or view space and are clipped
 * against the near plane, projected and snapped to whole pixels, and culled. They are then filled
 * row by row, with depth, u and v stepped as screen-space planes. Clear resets colour, depth and
 * the per-frame counters before a frame is drawn; the screen-space primitives write colour only
 * and ignore depth.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // === FatalFightRaster.cs ==================================================
    // Software 3D rasterizer with a fixed vertical FOV, near-plane clipping and
    // an inverse-depth buffer, drawing into a Width x 240 colour buffer.
    public sealed class FatalFightRaster
    {
        public const int DefaultWidth = 394;
        public const int ClassicWidth = 320;

        /// <summary>
        /// Height and the vertical centre are fixed and only the width varies, so the vertical
        /// field of view alone sets the focal length.
        /// </summary>
        public const int Height = 240;
        /// <summary>
        /// View-space depth below which TriangleView clips and Project refuses a point; it also
        /// keeps every 1/z that reaches the fill finite and positive.
        /// </summary>
        public const float Near = 0.2f;

        // Material flags: bit0 depth test / bit1 depth write / bit2 backface cull
        // / bit3 dither half / bit4 clamp UV / bit5 unlit.
        public const int FlagDepthTest = 1, FlagDepthWrite = 2, FlagCull = 4, FlagStipple = 8;
        public const int FlagClampUv = 16, FlagUnlit = 32;
        /// <summary>
        /// Opaque is depth test, depth write and culling together, value 7.
        /// </summary>
        public const int Opaque = FlagDepthTest | FlagDepthWrite | FlagCull;

        public readonly int Width;
        /// <summary>
        /// Row-major pixels: pixel (x, y) lives at y * Width + x.
        /// </summary>
        public readonly Color32[] Color;
        /// <summary>
        /// Holds 1/z rather than z, so a larger value is nearer; Clear sets every entry to 0, which
        /// any drawn surface beats.
        /// </summary>
        public readonly float[] Depth;
        /// <summary>
        /// Smallest strip width passed to BlitWrapX since the last Clear; int.MaxValue when none
        /// was drawn.
        /// </summary>
        public int NarrowestWrapStrip = int.MaxValue;
        /// <summary>
        /// Counts triangles that reached the row loop since Clear; a near-clipped input can count
        /// twice because it is split into two triangles.
        /// </summary>
        public int TrianglesDrawn;

        private readonly float CenterX;
        private const float CenterY = 120f;

        private Dunk98Vec3 eye;
        private Dunk98Mat3 camera = Dunk98Mat3.Identity;   // rows = right, up, forward
        /// <summary>
        /// Used until SetCamera replaces it with a value derived from the field of view.
        /// </summary>
        private float focal = 200f;
        /// <summary>
        /// Object axes and origin already expressed in view space; filled by SetObjectTransform and
        /// read by ObjectToView.
        /// </summary>
        private Dunk98Mat3 objectToView = Dunk98Mat3.Identity;
        private Dunk98Vec3 objectToViewT;

        /// <summary>
        /// 4x4 threshold matrix stored row by row and indexed as ((y &amp; 3) &lt;&lt; 2) | (x
        /// &amp; 3).
        /// </summary>
        private static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        public FatalFightRaster(int width = DefaultWidth)
        {
            // Widths outside 64..1024 throw ArgumentOutOfRangeException before any buffer is
            // allocated.
            if (width < 64 || width > 1024)
            {
                throw new ArgumentOutOfRangeException("width", width, "raster width must be 64..1024");
            }
            Width = width;
            Color = new Color32[width * Height];
            Depth = new float[width * Height];
            // Horizontal projection centre, half the width: 197 for the default 394, 160 for 320.
            CenterX = width * 0.5f;
        }

        public Dunk98Vec3 Eye { get { return eye; } }
        public Dunk98Mat3 CameraAxes { get { return camera; } }
        public float Focal { get { return focal; } }

        /// <summary>
        /// Builds an orthonormal right/up/forward basis looking from the eye to the target and
        /// derives the focal length in pixels from the vertical field of view.
        /// </summary>
        public void SetCamera(Dunk98Vec3 cameraEye, Dunk98Vec3 target, float verticalFovDegrees)
        {
            eye = cameraEye;
            Dunk98Vec3 forward = (target - cameraEye).Normalized();
            // Right comes from world up crossed with forward, so it stays horizontal and the
            // camera never rolls.
            Dunk98Vec3 right = Dunk98Vec3.Cross(Dunk98Vec3.Up, forward).Normalized();
            // Forward and right are unit length and perpendicular, so their cross product is
            // already unit length and needs no normalising.
            Dunk98Vec3 up = Dunk98Vec3.Cross(forward, right);
            camera = new Dunk98Mat3(right, up, forward);
            // Half the screen height over tan(fov / 2): a 90 degree field of view gives tan(45°) =
            // 1 and a focal of 120, so a view point (1, 0, 1) lands 120 pixels right of centre.
            focal = CenterY / (float)(Math.Tan(verticalFovDegrees * 0.5 * Math.PI / 180.0));
        }

        public void Clear(Color32 background)
        {
            for (int i = 0; i < Color.Length; i++)
            {
                Color[i] = background;
            }
            // Zero inverse depth marks every pixel as empty, so any triangle in front of the near
            // plane passes the depth test.
            Array.Clear(Depth, 0, Depth.Length);
            NarrowestWrapStrip = int.MaxValue;
            TrianglesDrawn = 0;
        }

        public Dunk98Vec3 WorldToView(Dunk98Vec3 p)
        {
            // Project and the triangle path treat Z of the result as depth along the forward axis.
            return camera.MulT(p - eye);
        }

        /// <summary>
        /// Pinhole projection of one world point; it returns false, with zeroed outputs, when the
        /// point lies nearer than Near. Example with focal 120 and width 394: view point (1, 0.5,
        /// 2) gives sx = 197 + 120 * 0.5 = 257 and sy = 120 - 120 * 0.25 = 90.
        /// </summary>
        public bool Project(Dunk98Vec3 world, out float sx, out float sy)
        {
            Dunk98Vec3 v = WorldToView(world);
            if (v.Z < Near)
            {
                sx = 0f; sy = 0f;
                return false;
            }
            float invZ = 1f / v.Z;
            sx = CenterX + focal * v.X * invZ;
            // Subtracted because screen rows grow downward while view Y points up.
            sy = CenterY - focal * v.Y * invZ;
            return true;
        }

        /// <summary>
        /// Reads the current camera axes and eye, so it must run after SetCamera and again whenever
        /// the camera moves, or ObjectToView mixes the old view with the new object.
        /// </summary>
        public void SetObjectTransform(Dunk98Xform objectToWorld)
        {
            objectToView = new Dunk98Mat3(
                camera.MulT(objectToWorld.R.Ax),
                camera.MulT(objectToWorld.R.Ay),
                camera.MulT(objectToWorld.R.Az));
            objectToViewT = camera.MulT(objectToWorld.T - eye);
        }

        public Dunk98Vec3 ObjectToView(Dunk98Vec3 local)
        {
            return objectToView.Mul(local) + objectToViewT;
        }

        // === Clipping + rasterisation =========================================
        public void TriangleWorld(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c,
                                  float ua, float va, float ub, float vb, float uc, float vc,
                                  FatalFightTexture texture, Color32 color, int shade, int flags)
        {
            TriangleView(WorldToView(a), WorldToView(b), WorldToView(c),
                         ua, va, ub, vb, uc, vc, texture, color, shade, flags);
        }

        /// <summary>
        /// Takes vertices already in view space and turns one triangle into zero, one or two filled
        /// triangles, depending on how many vertices lie past the near plane.
        /// </summary>
        public void TriangleView(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c,
                                 float ua, float va, float ub, float vb, float uc, float vc,
                                 FatalFightTexture texture, Color32 color, int shade, int flags)
        {
            bool inA = a.Z >= Near, inB = b.Z >= Near, inC = c.Z >= Near;
            if (inA && inB && inC)
            {
                ProjectAndFill(a.X, a.Y, a.Z, ua, va, b.X, b.Y, b.Z, ub, vb, c.X, c.Y, c.Z, uc, vc,
                               texture, color, shade, flags);
                return;
            }
            if (!inA && !inB && !inC)
            {
                return; // entirely in front of the near plane
            }

            // Clip against z = Near (Sutherland-Hodgman).
            int n = 0;
            // Walking the three edges in order collects the clipped polygon: one inside vertex
            // yields 3 points, two inside vertices yield 4.
            ClipEdge(a, ua, va, inA, b, ub, vb, inB, ref n);
            ClipEdge(b, ub, vb, inB, c, uc, vc, inC, ref n);
            ClipEdge(c, uc, vc, inC, a, ua, va, inA, ref n);

            // Fans the polygon from its first point: 3 points give one triangle, 4 give two.
            for (int i = 1; i + 1 < n; i++)
            {
                ProjectAndFill(clipX[0], clipY[0], clipZ[0], clipU[0], clipV[0],
                               clipX[i], clipY[i], clipZ[i], clipU[i], clipV[i],
                               clipX[i + 1], clipY[i + 1], clipZ[i + 1], clipU[i + 1], clipV[i + 1],
                               texture, color, shade, flags);
            }
        }

        /// <summary>
        /// Scratch for the clipped polygon, overwritten by every clipped triangle; at most 4 of the
        /// 8 slots are used.
        /// </summary>
        private readonly float[] clipX = new float[8], clipY = new float[8], clipZ = new float[8];
        private readonly float[] clipU = new float[8], clipV = new float[8];

        /// <summary>
        /// One Sutherland-Hodgman step: keeps p when it is inside, then adds the point where p-to-q
        /// crosses z = Near when exactly one end is inside. Emitting q is left to the next edge's
        /// call.
        /// </summary>
        private void ClipEdge(Dunk98Vec3 p, float pu, float pv, bool pIn,
                              Dunk98Vec3 q, float qu, float qv, bool qIn, ref int count)
        {
            if (pIn)
            {
                clipX[count] = p.X; clipY[count] = p.Y; clipZ[count] = p.Z;
                clipU[count] = pu; clipV[count] = pv; count++;
            }
            if (pIn != qIn)
            {
                // The ends lie on opposite sides, so q.Z - p.Z is never zero. Example: p.Z = 0.1,
                // q.Z = 0.5 gives t = 0.1 / 0.4 = 0.25, a quarter of the way from p to q.
                float t = (Near - p.Z) / (q.Z - p.Z);
                clipX[count] = p.X + (q.X - p.X) * t;
                clipY[count] = p.Y + (q.Y - p.Y) * t;
                clipZ[count] = Near;
                // UV is interpolated in view space before projection, so the new vertex carries
                // the exact texture coordinate of that point on the edge.
                clipU[count] = pu + (qu - pu) * t;
                clipV[count] = pv + (qv - pv) * t;
                count++;
            }
        }

        /// <summary>
        /// Projects three view-space vertices to snapped pixel positions, rejects triangles wholly
        /// off one screen edge, as well as degenerate ones and, when culling, back-facing ones,
        /// then hands the rest to Fill.
        /// </summary>
        private void ProjectAndFill(float ax, float ay, float az, float ua, float va,
                                    float bx, float by, float bz, float ub, float vb,
                                    float cx, float cy, float cz, float uc, float vc,
                                    FatalFightTexture texture, Color32 color, int shade, int flags)
        {
            // The inverse depths double as the depth values Fill interpolates and stores.
            float iA = 1f / az, iB = 1f / bz, iC = 1f / cz;
            float sax = Snap(CenterX + focal * ax * iA), say = Snap(CenterY - focal * ay * iA);
            float sbx = Snap(CenterX + focal * bx * iB), sby = Snap(CenterY - focal * by * iB);
            float scx = Snap(CenterX + focal * cx * iC), scy = Snap(CenterY - focal * cy * iC);

            // Only triangles with all three vertices beyond the same edge are dropped; ones that
            // straddle the screen are cut per row and column inside Fill.
            if ((sax < 0f && sbx < 0f && scx < 0f) || (sax > Width && sbx > Width && scx > Width)
                || (say < 0f && sby < 0f && scy < 0f) || (say > Height && sby > Height && scy > Height))
            {
                return;
            }
            // Twice the signed screen area. With y pointing down, a = (0, 0), b = (1, 0), c = (0,
            // 1) gives +1, so triangles that wind clockwise on screen are kept and anticlockwise
            // ones culled.
            float area = (sbx - sax) * (scy - say) - (scx - sax) * (sby - say);
            if (area == 0f || ((flags & FlagCull) != 0 && area < 0f))
            {
                return; // degenerate or back-facing triangle
            }
            Fill(sax, say, iA, ua, va, sbx, sby, iB, ub, vb, scx, scy, iC, uc, vc,
                 area, texture, color, shade, flags);
        }

        /// <summary>
        /// Rounds to the nearest whole pixel after clamping to ±30000, so points projected from
        /// just past the near plane stay within a range the later int casts and products can
        /// handle.
        /// </summary>
        private static float Snap(float v)
        {
            if (v > 30000f) return 30000f;
            if (v < -30000f) return -30000f;
            return (float)Math.Floor(v + 0.5f);
        }

        /// <summary>
        /// Ceiling via truncation: 1.2 gives 2, -1.5 truncates to -1, which is already its ceiling,
        /// and whole numbers stay as they are.
        /// </summary>
        private static int Ceil(float v)
        {
            int i = (int)v;
            return i < v ? i + 1 : i;
        }

        // Attribute planes are solved once per triangle and stepped across
        // each scanline.
        private void Fill(float x0, float y0, float z0, float u0, float v0,
                          float x1, float y1, float z1, float u1, float v1,
                          float x2, float y2, float z2, float u2, float v2,
                          float area, FatalFightTexture texture, Color32 color, int shade, int flags)
        {
            // Solves each attribute as a plane over the screen, value = a0 + adx * (x - x0) + ady
            // * (y - y0), by Cramer's rule over the two edge vectors, dividing by the signed area
            // once for all six gradients.
            float inv = 1f / area;
            float e1x = x1 - x0, e1y = y1 - y0, e2x = x2 - x0, e2y = y2 - y0;
            float zdx = ((z1 - z0) * e2y - (z2 - z0) * e1y) * inv;
            float zdy = ((z2 - z0) * e1x - (z1 - z0) * e2x) * inv;
            float udx = ((u1 - u0) * e2y - (u2 - u0) * e1y) * inv;
            float udy = ((u2 - u0) * e1x - (u1 - u0) * e2x) * inv;
            float vdx = ((v1 - v0) * e2y - (v2 - v0) * e1y) * inv;
            float vdy = ((v2 - v0) * e1x - (v1 - v0) * e2x) * inv;

            float ax = x0, ay = y0, bx = x1, by = y1, cx = x2, cy = y2;
            // Sorts the three points by screen y, so A is the top, C the bottom and B the middle;
            // the attribute gradients are unaffected because they were solved beforehand.
            if (by < ay) { Swap(ref ax, ref bx); Swap(ref ay, ref by); }
            if (cy < ay) { Swap(ref ax, ref cx); Swap(ref ay, ref cy); }
            if (cy < by) { Swap(ref bx, ref cx); Swap(ref by, ref cy); }

            // Snapped coordinates are whole numbers, so these casts are exact. Rows y from ay up
            // to but not including cy are filled, each sampled at its centre y + 0.5.
            int yStart = (int)ay, yEnd = (int)cy;
            if (yEnd <= yStart)
            {
                return;
            }
            // A to C is the long edge spanning every row. The short side switches from A-B to B-C
            // at B's height, and a flat top or bottom edge gets slope 0 because its row range is
            // never used.
            float dxAc = (cx - ax) / (cy - ay);
            float dxAb = by > ay ? (bx - ax) / (by - ay) : 0f;
            float dxBc = cy > by ? (cx - bx) / (cy - by) : 0f;

            // Clamps the row range to the raster; rows above or below are skipped without stepping
            // through them.
            int y0i = yStart < 0 ? 0 : yStart;
            int y1i = yEnd > Height ? Height : yEnd;
            bool testDepth = (flags & FlagDepthTest) != 0;
            bool writeDepth = (flags & FlagDepthWrite) != 0;
            bool dither = (flags & FlagStipple) != 0;
            // Shade 256 means unchanged colour, since channels are scaled by shade / 256.
            bool dim = shade != 256;
            // Untextured triangles shade their colour once here instead of per pixel.
            Color32 flat = texture == null && dim ? FatalFightPalette.Shade(color, shade) : color;
            Color32[] tex = texture != null ? texture.Pixels : null;
            bool cutout = texture != null && texture.HasKey;
            bool clampUv = (flags & FlagClampUv) != 0;
            int maskU = texture != null ? texture.MaskU : 0;
            int maskV = texture != null ? texture.MaskV : 0;
            // Texel index is (tv << shift) | tu, so rows are 1 << shift texels apart and u and v
            // must stay within maskU and maskV.
            int shift = texture != null ? texture.Shift : 0;
            Color32[] color0 = Color;
            float[] depth0 = Depth;

            TrianglesDrawn++;
            for (int y = y0i; y < y1i; y++)
            {
                float yc = y + 0.5f;
                float xT = ax + (yc - ay) * dxAc;
                // Uses the A-B edge while the row centre is above B and the B-C edge after it.
                float xS = yc < by ? ax + (yc - ay) * dxAb : bx + (yc - by) * dxBc;
                float left = xT < xS ? xT : xS, right = xT < xS ? xS : xT;

                // Pixel x is covered when its centre x + 0.5 lies in [left, right). With left 10.3
                // and right 14.5, xa = ceil(9.8) = 10 and xb = ceil(14.0) = 14, so pixels 10 to 13
                // are drawn and pixel 14, centred exactly on the right edge, is not.
                int xa = Ceil(left - 0.5f), xb = Ceil(right - 0.5f);
                if (xa < 0) xa = 0;
                if (xb > Width) xb = Width;
                if (xa >= xb)
                {
                    continue;
                }

                // Attributes are evaluated at the first covered pixel centre relative to the
                // unsorted first vertex, which is where the planes were anchored.
                float dx = xa + 0.5f - x0, dy = yc - y0;
                float zRow = z0 + zdx * dx + zdy * dy;
                int row = y * Width;
                int index = row + xa, end = row + xb;
                // Checkerboard phase: with stippling on, only pixels where (x + y) is even are
                // drawn, and the phase flips on each step across the row.
                int parity = (xa + y) & 1;

                if (tex == null)
                {
                    // Untextured path: flat fill without a texel fetch.
                    while (index < end)
                    {
                        if (!dither || parity == 0)
                        {
                            // A pixel is skipped when its inverse depth is not strictly greater
                            // than the stored one, so on a tie the surface drawn first stays.
                            if (!(testDepth && zRow <= depth0[index]))
                            {
                                color0[index] = flat;
                                if (writeDepth) depth0[index] = zRow;
                            }
                        }
                        index++; zRow += zdx; parity = 1 - parity;
                    }
                    continue;
                }

                // u and v are stepped linearly in screen space without division by depth.
                float uRow = u0 + udx * dx + udy * dy;
                float vRow = v0 + vdx * dx + vdy * dy;
                while (index < end)
                {
                    if (!dither || parity == 0)
                    {
                        if (!(testDepth && zRow <= depth0[index]))
                        {
                            // Math.Floor rather than a cast, so -0.5 maps to texel -1 and the wrap
                            // below takes it to the opposite edge instead of folding it onto texel
                            // 0.
                            int tu = (int)Math.Floor(uRow), tv = (int)Math.Floor(vRow);
                            if (clampUv)
                            {
                                tu = tu < 0 ? 0 : tu > maskU ? maskU : tu;
                                tv = tv < 0 ? 0 : tv > maskV ? maskV : tv;
                            }
                            else
                            {
                                // Wraps by masking: with maskU = 63, u = -1 becomes 63 and u = 64
                                // becomes 0.
                                tu &= maskU;
                                tv &= maskV;
                            }
                            Color32 texel = tex[(tv << shift) | tu];
                            // Cutout textures skip zero-alpha texels completely, leaving both
                            // colour and depth untouched.
                            if (!cutout || texel.a != 0)
                            {
                                if (dim)
                                {
                                    // Scales each channel by shade / 256 and caps at 255. Example:
                                    // r = 200 with shade 128 gives 100, with shade 384 gives 300,
                                    // capped to 255.
                                    int sr = (texel.r * shade) >> 8, sg = (texel.g * shade) >> 8, sb = (texel.b * shade) >> 8;
                                    texel.r = (byte)(sr > 255 ? 255 : sr);
                                    texel.g = (byte)(sg > 255 ? 255 : sg);
                                    texel.b = (byte)(sb > 255 ? 255 : sb);
                                }
                                color0[index] = texel;
                                if (writeDepth) depth0[index] = zRow;
                            }
                        }
                    }
                    index++; zRow += zdx; uRow += udx; vRow += vdx; parity = 1 - parity;
                }
            }
        }

        private static void Swap(ref float a, ref float b)
        {
            float t = a; a = b; b = t;
        }

        // === Screen-space primitives ===========================================
        public void SetPixel(int x, int y, Color32 color)
        {
            // Points outside the raster are dropped silently.
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                return;
            }
            Color[y * Width + x] = color;
        }

        public void FillRect(int x, int y, int w, int h, Color32 color)
        {
            // Clips the rectangle to the raster; zero or negative width or height draws nothing.
            int x0 = x < 0 ? 0 : x, y0 = y < 0 ? 0 : y;
            int x1 = x + w > Width ? Width : x + w, y1 = y + h > Height ? Height : y + h;
            for (int yy = y0; yy < y1; yy++)
            {
                int row = yy * Width;
                for (int xx = x0; xx < x1; xx++)
                {
                    Color[row + xx] = color;
                }
            }
        }

        public void FillRectStipple(int x, int y, int w, int h, Color32 color)
        {
            int x0 = x < 0 ? 0 : x, y0 = y < 0 ? 0 : y;
            int x1 = x + w > Width ? Width : x + w, y1 = y + h > Height ? Height : y + h;
            for (int yy = y0; yy < y1; yy++)
            {
                int row = yy * Width;
                // Starts each row on the pixel where (x + y) is even, matching the pixels the
                // triangle stipple draws.
                for (int xx = x0 + ((x0 + yy) & 1); xx < x1; xx += 2)
                {
                    Color[row + xx] = color;
                }
            }
        }

        // An ordered 4x4 Bayer dither keyed by screen coordinates: pixels whose
        // threshold is below level take colour b, the rest colour a.
        public void FillRectDither(int x, int y, int w, int h, Color32 a, Color32 b, int level, int offsetX = 0)
        {
            // level runs from 0, all colour a, to 16, all colour b, because the thresholds are 0
            // to 15; offsetX shifts the pattern horizontally, for example to make it scroll.
            int x0 = x < 0 ? 0 : x, y0 = y < 0 ? 0 : y;
            int x1 = x + w > Width ? Width : x + w, y1 = y + h > Height ? Height : y + h;
            for (int yy = y0; yy < y1; yy++)
            {
                int row = yy * Width, cy = (yy & 3) << 2;
                for (int xx = x0; xx < x1; xx++)
                {
                    Color[row + xx] = Bayer4[cy | ((xx + offsetX) & 3)] < level ? b : a;
                }
            }
        }

        /// <summary>
        /// Same threshold test as FillRectDither, without the horizontal offset, for callers that
        /// decide pixel by pixel.
        /// </summary>
        public static bool DitherOn(int x, int y, int level)
        {
            return Bayer4[((y & 3) << 2) | (x & 3)] < level;
        }

        public void HLine(int x, int y, int w, Color32 color)
        {
            FillRect(x, y, w, 1, color);
        }

        public void VLine(int x, int y, int h, Color32 color)
        {
            FillRect(x, y, 1, h, color);
        }

        /// <summary>
        /// Outline from four 1-pixel-wide fills; edges overlap harmlessly at the corners, and a
        /// width or height of 1 collapses to a line.
        /// </summary>
        public void Rect(int x, int y, int w, int h, Color32 color)
        {
            FillRect(x, y, w, 1, color);
            FillRect(x, y + h - 1, w, 1, color);
            FillRect(x, y, 1, h, color);
            FillRect(x + w - 1, y, 1, h, color);
        }

        /// <summary>
        /// The dark edges are drawn after the light ones, so the top-right and bottom-left corner
        /// pixels end up dark.
        /// </summary>
        public void BevelBox(int x, int y, int w, int h, Color32 face, Color32 light, Color32 dark)
        {
            FillRect(x, y, w, h, face);
            FillRect(x, y, w, 1, light);
            FillRect(x, y, 1, h, light);
            FillRect(x, y + h - 1, w, 1, dark);
            FillRect(x + w - 1, y, 1, h, dark);
        }

        // Bresenham line, capped at 4096 steps.
        public void Line(int x0, int y0, int x1, int y1, Color32 color)
        {
            // dy is kept negative, so a single error term err = dx + dy serves every octant; both
            // endpoints are plotted.
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            // Lines longer than 4096 pixels stop short of their end point.
            int guard = 4096;
            while (guard-- > 0)
            {
                SetPixel(x0, y0, color);
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// Copies a sprite at 1:1 with its top-left at (x, y), skipping zero-alpha texels and
        /// pixels outside the raster; flipX mirrors the source columns.
        /// </summary>
        public void Blit(FatalFightTexture sprite, int x, int y, bool flipX = false)
        {
            for (int sy = 0; sy < sprite.Height; sy++)
            {
                int ty = y + sy;
                if (ty < 0 || ty >= Height)
                {
                    continue;
                }
                int src = sy * sprite.Width;
                int row = ty * Width;
                for (int sx = 0; sx < sprite.Width; sx++)
                {
                    int tx = x + sx;
                    if (tx < 0 || tx >= Width)
                    {
                        continue;
                    }
                    Color32 texel = sprite.Pixels[src + (flipX ? sprite.Width - 1 - sx : sx)];
                    if (texel.a != 0)
                    {
                        Color[row + tx] = texel;
                    }
                }
            }
        }

        // Horizontally repeating strip across the full raster width.
        public void BlitWrapX(FatalFightTexture strip, int scrollX, int y)
        {
            int stripWidth = strip.Width;
            // Records the narrowest strip since the last Clear in NarrowestWrapStrip.
            if (stripWidth < NarrowestWrapStrip)
            {
                NarrowestWrapStrip = stripWidth;
            }
            for (int sy = 0; sy < strip.Height; sy++)
            {
                int ty = y + sy;
                if (ty < 0 || ty >= Height)
                {
                    continue;
                }
                int src = sy * stripWidth;
                int row = ty * Width;
                // Positive modulo, so scrolling either way lines up: scrollX = -5 with a 64-wide
                // strip starts at column (-5 + 64) % 64 = 59.
                int u = (scrollX % stripWidth + stripWidth) % stripWidth;
                for (int xx = 0; xx < Width; xx++)
                {
                    Color32 texel = strip.Pixels[src + u];
                    if (texel.a != 0)
                    {
                        Color[row + xx] = texel;
                    }
                    u++;
                    if (u == stripWidth)
                    {
                        u = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Nearest-neighbour upscale by a whole factor; destination must hold at least (Width *
        /// scale) * (Height * scale) pixels. bottomUp stores rows in reverse order: with scale 2,
        /// source row 0 fills output rows 479 and 478.
        /// </summary>
        public void CopyScaled(Color32[] destination, int scale, bool bottomUp)
        {
            int destWidth = Width * scale;
            for (int y = 0; y < Height; y++)
            {
                int src = y * Width;
                for (int r = 0; r < scale; r++)
                {
                    int destY = y * scale + r;
                    if (bottomUp)
                    {
                        destY = Height * scale - 1 - destY;
                    }
                    int destRow = destY * destWidth;
                    for (int x = 0; x < Width; x++)
                    {
                        Color32 c = Color[src + x];
                        int o = destRow + x * scale;
                        for (int k = 0; k < scale; k++)
                        {
                            destination[o + k] = c;
                        }
                    }
                }
            }
        }
    }
}
