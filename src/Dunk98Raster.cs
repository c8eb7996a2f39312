/*
 * Renders a scene in software into a row-major Color32 buffer, with a parallel float buffer that
 * holds 1/z of view depth. Each frame calls SetCamera and then Clear. Geometry is then moved into
 * view space, through WorldToView or through SetObjectTransform followed by ObjectToView.
 * TriangleView clips it at the near plane, ProjectAndFill projects and rejects it, and Fill walks
 * its scanlines. Lines go through Line3D into Line2D, and FillRect, BevelBox, Text and Number
 * paint 2D overlays that ignore depth. SetObjectTransform bakes in the current camera, so it must
 * follow SetCamera; the clip scratch arrays are shared by every TriangleView call on an instance.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // A small software rasterizer that renders to a flat Color32[] that a RawImage displays.
    // Position and UV are interpolated per pixel with a 1/z depth buffer; flags select depth
    // test and write, back-face culling, checkerboard stippling, clamped UVs and mip selection.

    // The height is fixed at 240 pixels; when the host has a wider panel the framebuffer widens
    // to match so the projection stays untouched.
    public sealed class Dunk98Raster
    {
        /// <summary>
        /// Minimum framebuffer width; the constructor and WidthForAspect never go below it.
        /// </summary>
        public const int DefaultWidth = 320;
        public const int Height = 240;
        /// <summary>
        /// View-space z below which points are clipped (triangles, lines) or rejected (Project).
        /// </summary>
        public const float Near = 0.2f;

        public const int FlagDepthTest = 1;  // reject pixels at or behind the stored depth
        public const int FlagDepthWrite = 2; // store the depth of pixels that pass
        public const int FlagCull = 4;       // single-sided faces
        public const int FlagStipple = 8;    // draw only checker pixels, passing the backdrop through
        public const int FlagClampUv = 16;   // un-tiled textures
        public const int FlagMip = 32;       // switch to a half-size texture when the face is small
        public const int FlagUnlit = 64;
        /// <summary>
        /// Solid geometry: depth test, depth write and back-face culling together.
        /// </summary>
        public const int Opaque = FlagDepthTest | FlagDepthWrite | FlagCull;

        public readonly int Width;
        /// <summary>
        /// Indexed y * Width + x, with row 0 at the top because projection subtracts view Y from
        /// CenterY.
        /// </summary>
        public readonly Color32[] Color;
        /// <summary>
        /// Holds 1/z per pixel, so a larger value is nearer; Clear sets every entry to 0, which any
        /// visible pixel beats.
        /// </summary>
        public readonly float[] Depth;
        /// <summary>
        /// Counts triangles that reach the span loop in Fill, including ones whose rows all fall
        /// off-screen; Clear resets it.
        /// </summary>
        public int TrianglesDrawn;

        private Dunk98Vec3 eye;
        private Dunk98Mat3 camera = Dunk98Mat3.Identity;          // world to view rotation
        /// <summary>
        /// Focal length in pixels; stays 200 until SetCamera derives it from the field of view.
        /// </summary>
        private float focal = 200f;
        private readonly float CenterX;
        private const float CenterY = 120f;

        /// <summary>
        /// Object-to-view rotation and translation cached by SetObjectTransform; they go stale if
        /// SetCamera runs afterwards.
        /// </summary>
        private Dunk98Mat3 objectToView = Dunk98Mat3.Identity;
        private Dunk98Vec3 objectToViewT;
        /// <summary>
        /// Scratch output of near-plane clipping; clipping a triangle against one plane yields at
        /// most four vertices, so eight slots are ample.
        /// </summary>
        private readonly float[] clipX = new float[8];
        private readonly float[] clipY = new float[8];
        private readonly float[] clipZ = new float[8];
        private readonly float[] clipU = new float[8];
        private readonly float[] clipV = new float[8];

        public Dunk98Raster()
            : this(DefaultWidth)
        {
        }

        public Dunk98Raster(int width)
        {
            // Narrower requests are raised to 320 so the fixed projection centre and 2D overlays
            // still fit.
            Width = width < DefaultWidth ? DefaultWidth : width;
            Color = new Color32[Width * Height];
            Depth = new float[Width * Height];
            CenterX = Width * 0.5f;
        }

        // Framebuffer width for a display aspect. Anything at or below 4:3 keeps the 320x240
        // buffer; wider aspects are rounded to an even number of pixels.
        public static int WidthForAspect(float aspect)
        {
            // The negated comparison also rejects NaN, zero and negative aspects.
            if (!(aspect > 0f) || float.IsInfinity(aspect))
            {
                return DefaultWidth;
            }

            // Rounds the half width and doubles it to keep the width even; 16:9 gives 240 * 1.778
            // * 0.5 = 213.3, so 213, so 426, while 4:3 gives exactly 320.
            int width = (int)System.Math.Round(Height * aspect * 0.5, System.MidpointRounding.AwayFromZero) * 2;
            return width < DefaultWidth ? DefaultWidth : width;
        }

        public Dunk98Vec3 Eye => eye;
        public Dunk98Mat3 CameraAxes => camera;
        public float Focal => focal;

        /// <summary>
        /// Builds a right/up/forward basis from eye to target around world up. For the scene
        /// default of 34 degrees, focal = 120 / tan(17 degrees), about 392.5 pixels.
        /// </summary>
        public void SetCamera(Dunk98Vec3 cameraEye, Dunk98Vec3 target, float verticalFovDegrees)
        {
            eye = cameraEye;
            Dunk98Vec3 forward = (target - cameraEye).Normalized();
            Dunk98Vec3 right = Dunk98Vec3.Cross(Dunk98Vec3.Up, forward).Normalized();
            Dunk98Vec3 up = Dunk98Vec3.Cross(forward, right);
            camera = new Dunk98Mat3(right, up, forward); // columns: view x, y, z expressed in world space

            // The focal length is derived from the half height, which makes this a vertical field of view.
            focal = CenterY / (float)System.Math.Tan(verticalFovDegrees * 0.5 * System.Math.PI / 180d);
        }

        /// <summary>
        /// Must run before drawing each frame: it fills the colour, zeroes depth to mean nothing
        /// drawn yet, and resets the triangle count.
        /// </summary>
        public void Clear(Color32 background)
        {
            for (int i = 0; i < Color.Length; i++)
            {
                Color[i] = background;
            }

            System.Array.Clear(Depth, 0, Depth.Length);
            TrianglesDrawn = 0;
        }

        public Dunk98Vec3 WorldToView(Dunk98Vec3 p)
        {
            // Removes the eye position and then rotates into the camera axes set by SetCamera.
            return camera.MulT(p - eye);
        }

        /// <summary>
        /// Returns false with zeros for points nearer than Near. Otherwise it projects with screen
        /// y growing downward; for example, view (1, 0, 10) with focal 200 at width 320 lands at sx
        /// = 160 + 20 = 180.
        /// </summary>
        public bool Project(Dunk98Vec3 world, out float sx, out float sy)
        {
            Dunk98Vec3 view = WorldToView(world);
            if (view.Z < Near)
            {
                sx = sy = 0f;
                return false;
            }

            float scale = 1f / view.Z;
            sx = CenterX + focal * view.X * scale;
            sy = CenterY - focal * view.Y * scale;
            return true;
        }

        // Composes a subject's local to world transform with the camera once per model, so every
        // point afterwards is two matrix-vector multiplies: model to view, then perspective divide.
        public void SetObjectTransform(Dunk98Xform objectToWorld)
        {
            // Rotates each axis of the object's rotation into view space, so the composed matrix
            // maps local points straight to view space.
            objectToView = new Dunk98Mat3(camera.MulT(objectToWorld.R.Ax), camera.MulT(objectToWorld.R.Ay), camera.MulT(objectToWorld.R.Az));
            // The object origin relative to the eye, expressed in view axes.
            objectToViewT = camera.MulT(objectToWorld.T - eye);
        }

        public Dunk98Vec3 ObjectToView(Dunk98Vec3 local)
        {
            return objectToView.Mul(local) + objectToViewT;
        }

        // Clip space is the view frustum itself: vertices behind the near plane are clipped
        // before the perspective divide, so the divide below never sees one.
        public void TriangleView(
            Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c,
            float ua, float va, float ub, float vb, float uc, float vc,
            Dunk98Texture texture, Color32 color, int shade, int flags)
        {
            // Inside means at or beyond the near plane; fully inside triangles skip clipping
            // entirely.
            bool inA = a.Z >= Near, inB = b.Z >= Near, inC = c.Z >= Near;
            if (inA && inB && inC)
            {
                ProjectAndFill(a.X, a.Y, a.Z, ua, va, b.X, b.Y, b.Z, ub, vb, c.X, c.Y, c.Z, uc, vc, texture, color, shade, flags);
                return;
            }
            if (!inA && !inB && !inC)
            {
                return;
            }

            // n is captured by ClipEdge and counts emitted clip vertices. Each edge emits its
            // start vertex if inside, plus the crossing point if the edge crosses the plane.
            int n = 0;
            ClipEdge(a, ua, va, inA, b, ub, vb, inB);
            ClipEdge(b, ub, vb, inB, c, uc, vc, inC);
            ClipEdge(c, uc, vc, inC, a, ua, va, inA);

            // Fans the clipped polygon from vertex 0. One inside vertex gives 3 vertices and one
            // triangle; two inside give 4 and two triangles, with the original winding kept. For
            // example, a in, b out, c in emits a, ab, bc, c.
            for (int i = 1; i + 1 < n; i++)
            {
                ProjectAndFill(
                    clipX[0], clipY[0], clipZ[0], clipU[0], clipV[0],
                    clipX[i], clipY[i], clipZ[i], clipU[i], clipV[i],
                    clipX[i + 1], clipY[i + 1], clipZ[i + 1], clipU[i + 1], clipV[i + 1],
                    texture, color, shade, flags);
            }
            return;

            void ClipEdge(Dunk98Vec3 p, float pu, float pv, bool pIn, Dunk98Vec3 q, float qu, float qv, bool qIn)
            {
                // Only the start vertex is emitted; the end vertex is emitted by the next edge's
                // call, so no vertex appears twice.
                if (pIn)
                {
                    clipX[n] = p.X; clipY[n] = p.Y; clipZ[n] = p.Z; clipU[n] = pu; clipV[n] = pv; n++;
                }
                if (pIn != qIn)
                {
                    // Division is safe because exactly one end is inside, so the z values differ.
                    // With p.Z = 1 and q.Z = -1, t = (0.2 - 1) / -2 = 0.4, and the new point sits
                    // at z = 0.2.
                    float t = (Near - p.Z) / (q.Z - p.Z);
                    clipX[n] = p.X + (q.X - p.X) * t;
                    clipY[n] = p.Y + (q.Y - p.Y) * t;
                    clipZ[n] = Near;
                    clipU[n] = pu + (qu - pu) * t;
                    clipV[n] = pv + (qv - pv) * t;
                    n++;
                }
            }
        }

        private void ProjectAndFill(
            float ax, float ay, float az, float ua, float va,
            float bx, float by, float bz, float ub, float vb,
            float cx, float cy, float cz, float uc, float vc,
            Dunk98Texture texture, Color32 color, int shade, int flags)
        {
            // The reciprocal depths project the vertices and are also passed on as the depth
            // values Fill interpolates.
            float ia = 1f / az, ib = 1f / bz, ic = 1f / cz;
            float x0 = Snap(CenterX + focal * ax * ia);
            float y0 = Snap(CenterY - focal * ay * ia);
            float x1 = Snap(CenterX + focal * bx * ib);
            float y1 = Snap(CenterY - focal * by * ib);
            float x2 = Snap(CenterX + focal * cx * ic);
            float y2 = Snap(CenterY - focal * cy * ic);

            // Trivial reject when all three snapped vertices lie past the same screen edge;
            // triangles that straddle an edge are drawn and cut per row and per span in Fill.
            if ((x0 < 0 && x1 < 0 && x2 < 0) || (x0 > Width && x1 > Width && x2 > Width)
                || (y0 < 0 && y1 < 0 && y2 < 0) || (y0 > Height && y1 > Height && y2 > Height))
            {
                return;
            }

            // Twice the signed screen area. With y down, a triangle that runs clockwise on screen,
            // such as (0,0), (1,0), (0,1), gives +1, and only negative areas are culled. Zero area
            // is always dropped because Fill divides by it.
            float area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            if (area == 0f || ((flags & FlagCull) != 0 && area < 0f))
            {
                return;
            }

            // Once the face packs several texels into each screen pixel, step down to the
            // half-size texture, quartering the coverage with each level.
            if (texture != null && (flags & FlagMip) != 0 && texture.Mip != null)
            {
                // Coverage is texture-space area over screen area, with UVs in texel units,
                // meaning texels per pixel. For example, 12 texels over 2 pixels gives 6, which is
                // above 3, so the loop takes one mip step and reaches 1.5. UVs are halved to match
                // the half-size level.
                for (float coverage = Mathf.Abs((ub - ua) * (vc - va) - (uc - ua) * (vb - va)) / Mathf.Abs(area); coverage > 3f && texture.Mip != null; coverage *= 0.25f)
                {
                    texture = texture.Mip;
                    ua *= 0.5f; va *= 0.5f; ub *= 0.5f; vb *= 0.5f; uc *= 0.5f; vc *= 0.5f;
                }
            }

            Fill(x0, y0, ia, ua, va, x1, y1, ib, ub, vb, x2, y2, ic, uc, vc, area, texture, color, shade, flags);
        }

        // Rounds each vertex to the nearest pixel; the clamp bounds the value before the
        // floor sees it.
        private static float Snap(float v)
        {
            // Bounding the projected coordinate keeps far off-axis vertices near the clip plane
            // from producing huge or non-finite values. Floor(v + 0.5) then rounds halves upward,
            // so 3.5 becomes 4 and -2.5 becomes -2.
            if (v > 30000f) v = 30000f;
            else if (v < -30000f) v = -30000f;
            return Mathf.Floor(v + 0.5f);
        }

        // Span bounds are snapped at pixel centers so triangles sharing an edge tile the buffer
        // with no seam: pixel coordinates are integers, centers are integer + 0.5.
        private static int Ceil(float v)
        {
            // The int cast truncates toward zero, and the comparison corrects that for positives:
            // 2.3 becomes 3, while -1.5 becomes -1.
            int i = (int)v;
            return i < v ? i + 1 : i;
        }

        private void Fill(
            float x0, float y0, float z0, float u0, float v0,
            float x1, float y1, float z1, float u1, float v1,
            float x2, float y2, float z2, float u2, float v2,
            float area, Dunk98Texture texture, Color32 color, int shade, int flags)
        {
            float invArea = 1f / area;
            // Plane-equation gradients found by Cramer's rule over edges v1-v0 and v2-v0, taken in
            // the unsorted vertex order. Depth here is 1/z, which is linear in screen space.
            float dzdx = ((z1 - z0) * (y2 - y0) - (z2 - z0) * (y1 - y0)) * invArea;
            float dzdy = ((z2 - z0) * (x1 - x0) - (z1 - z0) * (x2 - x0)) * invArea;
            // u and v use the same screen-linear gradients, so texture mapping is affine, without
            // per-pixel division by depth.
            float dudx = ((u1 - u0) * (y2 - y0) - (u2 - u0) * (y1 - y0)) * invArea;
            float dudy = ((u2 - u0) * (x1 - x0) - (u1 - u0) * (x2 - x0)) * invArea;
            float dvdx = ((v1 - v0) * (y2 - y0) - (v2 - v0) * (y1 - y0)) * invArea;
            float dvdy = ((v2 - v0) * (x1 - x0) - (v1 - v0) * (x2 - x0)) * invArea;

            float ax = x0, ay = y0, bx = x1, by = y1, cx = x2, cy = y2;
            // Sorts only the positions top to bottom; attributes come from the gradients, so they
            // need no swapping.
            if (by < ay) { (ax, bx) = (bx, ax); (ay, by) = (by, ay); }
            if (cy < ay) { (ax, cx) = (cx, ax); (ay, cy) = (cy, ay); }
            if (cy < by) { (bx, cx) = (cx, bx); (by, cy) = (cy, by); }

            // Vertices are snapped to integers, so rows top through bottom - 1 are those whose
            // centres y + 0.5 fall inside the triangle's height.
            int top = (int)ay;
            int bottom = (int)cy;
            if (bottom <= top)
            {
                return;
            }

            // Inverse slopes (x per row) of the long edge a-c and the two short edges; a
            // horizontal short edge gets 0 in place of a division by zero.
            float dxLong = (cx - ax) / (cy - ay);
            float dxShortAb = by > ay ? (bx - ax) / (by - ay) : 0f;
            float dxShortBc = cy > by ? (cx - bx) / (cy - by) : 0f;

            int y1clip = top < 0 ? 0 : top;
            int y2clip = bottom > Height ? Height : bottom;

            bool depthTest = (flags & FlagDepthTest) != 0;
            bool depthWrite = (flags & FlagDepthWrite) != 0;
            bool stipple = (flags & FlagStipple) != 0;
            // 256 means unshaded. Other values scale channels by shade / 256, so values above 256
            // brighten, clamped at 255.
            bool shaded = shade != 256;
            // Untextured triangles apply the shade once here rather than per pixel.
            Color32 flat = texture == null && shaded ? Dunk98Texture.Shade(color, shade) : color;
            Color32[] pixels = texture != null ? texture.Pixels : null;
            bool keyed = texture != null && texture.HasKey;
            bool clampUv = (flags & FlagClampUv) != 0;
            int maskU = texture != null ? texture.MaskU : 0;
            int maskV = texture != null ? texture.MaskV : 0;
            int shift = texture != null ? texture.Shift : 0;
            Color32[] target = Color;
            float[] zbuffer = Depth;
            TrianglesDrawn++;

            for (int y = y1clip; y < y2clip; y++)
            {
                float yc = y + 0.5f;
                float ta = ax + (yc - ay) * dxLong;
                // Rows above b use the a-b edge; rows from b down use b-c.
                float tb = yc < by ? ax + (yc - ay) * dxShortAb : bx + (yc - by) * dxShortBc;
                float spanA = ta < tb ? ta : tb;
                float spanB = ta < tb ? tb : ta;
                // Picks the first pixel whose centre x + 0.5 is at or right of the span start; the
                // end is exclusive. For example, spanA = 10.5 includes pixel 10, but spanB = 20.5
                // excludes pixel 20, so neighbours sharing an edge never both write it.
                int xs = Ceil(spanA - 0.5f);
                int xe = Ceil(spanB - 0.5f);
                if (xs < 0) xs = 0;
                if (xe > Width) xe = Width;
                if (xs >= xe)
                {
                    continue;
                }

                // Evaluates the planes at the first pixel centre relative to vertex 0; x gradients
                // then step them across the span.
                float dx = (xs + 0.5f) - x0;
                float dy = yc - y0;
                float z = z0 + dzdx * dx + dzdy * dy;
                int pixel = y * Width + xs;
                int end = y * Width + xe;
                // (x + y) & 1 checkerboard, advanced in lockstep with the pixel.
                int check = (xs + y) & 1;

                if (pixels == null)
                {
                    while (pixel < end)
                    {
                        // Stipple skips odd (x + y) pixels. The depth test rejects equal or
                        // smaller 1/z, so ties keep the earlier pixel.
                        if (!(stipple && check != 0) && !(depthTest && z <= zbuffer[pixel]))
                        {
                            target[pixel] = flat;
                            if (depthWrite)
                            {
                                zbuffer[pixel] = z;
                            }
                        }
                        pixel++;
                        z += dzdx;
                        check ^= 1;
                    }
                }
                else
                {
                    float u = u0 + dudx * dx + dudy * dy;
                    float v = v0 + dvdx * dx + dvdy * dy;
                    while (pixel < end)
                    {
                        if (!(stipple && check != 0) && !(depthTest && z <= zbuffer[pixel]))
                        {
                            // In clamp mode, the clamp pins the texel to the edge. In wrap mode,
                            // the AND keeps the low bits, which tiles when the mask is the size
                            // minus one.
                            int iu = (int)u;
                            int iv = (int)v;
                            if (clampUv)
                            {
                                iu = iu < 0 ? 0 : iu > maskU ? maskU : iu;
                                iv = iv < 0 ? 0 : iv > maskV ? maskV : iv;
                            }
                            else
                            {
                                iu &= maskU;
                                iv &= maskV;
                            }
                            // Row-major lookup with rows of 2^shift texels; iu must stay below
                            // that for the OR to act as addition.
                            Color32 texel = pixels[(iv << shift) | iu];
                            // For keyed textures, alpha 0 writes neither colour nor depth, so
                            // whatever is behind shows through.
                            if (!keyed || texel.a != 0)
                            {
                                if (shaded)
                                {
                                    // For example, channel 200 at shade 192 gives 150; at shade
                                    // 320 it gives 250, and results above 255 clamp.
                                    int r = (texel.r * shade) >> 8;
                                    int g = (texel.g * shade) >> 8;
                                    int b = (texel.b * shade) >> 8;
                                    texel.r = (byte)(r > 255 ? 255 : r);
                                    texel.g = (byte)(g > 255 ? 255 : g);
                                    texel.b = (byte)(b > 255 ? 255 : b);
                                }
                                target[pixel] = texel;
                                if (depthWrite)
                                {
                                    zbuffer[pixel] = z;
                                }
                            }
                        }
                        pixel++;
                        z += dzdx;
                        u += dudx;
                        v += dvdx;
                        check ^= 1;
                    }
                }
            }
        }

        /// <summary>
        /// Clips the segment at the near plane by moving the behind endpoint onto it, projects both
        /// ends, and converts the world width to pixel thickness per end. Line2D then draws it with
        /// 1/z as depth.
        /// </summary>
        public void Line3D(Dunk98Vec3 worldA, Dunk98Vec3 worldB, float width, Dunk98Vec3 widthAxis, Color32 color, int flags)
        {
            Dunk98Vec3 viewA = WorldToView(worldA);
            Dunk98Vec3 viewB = WorldToView(worldB);
            if (viewA.Z < Near && viewB.Z < Near)
            {
                return;
            }
            if (viewA.Z < Near)
            {
                // The fraction of the way toward B where z reaches Near. For example, z values -1
                // and 3 give t = 1.2 / 4 = 0.3.
                viewA = Dunk98Vec3.Lerp(viewA, viewB, (Near - viewA.Z) / (viewB.Z - viewA.Z));
            }
            else if (viewB.Z < Near)
            {
                viewB = Dunk98Vec3.Lerp(viewB, viewA, (Near - viewB.Z) / (viewA.Z - viewB.Z));
            }

            float ia = 1f / viewA.Z, ib = 1f / viewB.Z;
            float ax = CenterX + focal * viewA.X * ia;
            float ay = CenterY - focal * viewA.Y * ia;
            float bx = CenterX + focal * viewB.X * ib;
            float by = CenterY - focal * viewB.Y * ib;

            float widthA, widthB;
            // For example, width 0.1 at focal 392.5 and depth 20 gives about 1.96 pixels at that
            // end.
            if (widthAxis.X == 0f && widthAxis.Y == 0f && widthAxis.Z == 0f)
            {
                // No width axis: a constant world width at each endpoint's depth, independent
                // of screen orientation.
                widthA = focal * width * ia;
                widthB = focal * width * ib;
            }
            else
            {
                // A ribbon: the segment widened perpendicular to its own screen direction,
                // measured at each end's depth.
                Dunk98Vec3 widthView = camera.MulT(widthAxis * width);
                float dx = bx - ax, dy = by - ay;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                // A segment shorter than a thousandth of a pixel gets a horizontal direction in
                // place of dividing by zero.
                if (len < 0.001f)
                {
                    dx = 1f;
                    dy = 0f;
                    len = 1f;
                }
                dx /= len; dy /= len;
                widthA = PerpendicularWidth(viewA, widthView, ax, ay, dx, dy);
                widthB = PerpendicularWidth(viewB, widthView, bx, by, dx, dy);
            }

            Line2D(ax, ay, ia, widthA, bx, by, ib, widthB, color, flags);
        }

        // Screen half-width of a world width offset seen end on, projected back onto the
        // direction perpendicular to the segment.
        private float PerpendicularWidth(Dunk98Vec3 p, Dunk98Vec3 offset, float px, float py, float dx, float dy)
        {
            // Offsets the endpoint by the view-space width vector, projects it, and keeps the
            // component of the screen offset along (-dy, dx). An offset behind the near plane
            // yields 1 pixel.
            Dunk98Vec3 view = p + offset;
            if (view.Z < Near)
            {
                return 1f;
            }
            float scale = 1f / view.Z;
            float nx = CenterX + focal * view.X * scale - px;
            float ny = CenterY - focal * view.Y * scale - py;
            return Mathf.Abs(nx * -dy + ny * dx);
        }

        // Solid-color line in screen space with per-endpoint depth interpolation. Ignores UV/texture
        // so monochrome colored strokes can overlay textured faces.
        public void Line2D(float ax, float ay, float az, float ta, float bx, float by, float bz, float tb, Color32 color, int flags)
        {
            float dx = bx - ax;
            float dy = by - ay;

            // Clip the line against the screen plus a small margin (Liang-Barsky) so only the
            // visible span is walked.
            float t0 = 0f, t1 = 1f;
            // Each test bounds one side: x from -8 to Width + 8 and y from -8 to 248, which is
            // Height + 8. A negative p marks the entering side.
            if (!ClipTest(-dx, ax + 8f, ref t0, ref t1) || !ClipTest(dx, Width + 8f - ax, ref t0, ref t1)
                || !ClipTest(-dy, ay + 8f, ref t0, ref t1) || !ClipTest(dy, 248f - ay, ref t0, ref t1))
            {
                return;
            }
            // Endpoints, depth and thickness are re-interpolated at the clipped parameters so the
            // walk covers only the visible span.
            float ex0 = ax + dx * t0, ey0 = ay + dy * t0;
            float ez0 = az + (bz - az) * t0, et0 = ta + (tb - ta) * t0;
            float ex1 = ax + dx * t1, ey1 = ay + dy * t1;
            float ez1 = az + (bz - az) * t1, et1 = ta + (tb - ta) * t1;

            dx = ex1 - ex0;
            dy = ey1 - ey0;
            // The dominant axis walks one pixel per step so horizontal and vertical wires both
            // keep their full thickness; the other axis is the thickness.
            bool horizontal = Mathf.Abs(dx) >= Mathf.Abs(dy);
            // The loop is inclusive, so it plots steps + 1 points; a zero-length line plots one
            // point.
            int steps = (int)Mathf.Ceil(Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
            bool depthTest = (flags & FlagDepthTest) != 0, depthWrite = (flags & FlagDepthWrite) != 0, checker = (flags & FlagStipple) != 0;
            for (int i = 0; i <= steps; i++)
            {
                float t = steps > 0 ? (float)i / steps : 0f;
                int x = (int)Mathf.Floor(ex0 + dx * t);
                int y = (int)Mathf.Floor(ey0 + dy * t);
                float z = ez0 + (ez1 - ez0) * t;
                // Thickness is rounded and never less than 1 pixel.
                int thickness = (int)(et0 + (et1 - et0) * t + 0.5f);
                if (thickness < 1)
                {
                    thickness = 1;
                }
                // Centres the stroke: thickness 3 covers offsets -1 to 1, and thickness 4 covers
                // -1 to 2.
                int low = -((thickness - 1) / 2);
                for (int j = 0; j < thickness; j++)
                {
                    int px = horizontal ? x : x + low + j;
                    int py = horizontal ? y + low + j : y;
                    // The checker keeps even (x + y) pixels, the same parity Fill's stipple draws.
                    if (px >= 0 && py >= 0 && px < Width && py < Height && (!checker || ((px + py) & 1) == 0))
                    {
                        int pixel = py * Width + px;
                        // Same rule as Fill: draws only where the 1/z is strictly greater than the
                        // stored one.
                        if (!depthTest || z > Depth[pixel])
                        {
                            Color[py * Width + px] = color;
                            if (depthWrite)
                            {
                                Depth[pixel] = z;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One Liang-Barsky boundary: p is the direction term and q the distance to the edge. A
        /// parallel line (p = 0) survives only if it lies inside; otherwise the crossing r tightens
        /// t0 or t1, and the line is rejected when the range empties.
        /// </summary>
        private static bool ClipTest(float p, float q, ref float t0, ref float t1)
        {
            if (p == 0f)
            {
                return q >= 0f;
            }
            float r = q / p;
            if (p < 0f)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        /// <summary>
        /// Clipped to the framebuffer and blind to depth; zero or negative sizes and fully
        /// off-screen rectangles draw nothing.
        /// </summary>
        public void FillRect(int x, int y, int w, int h, Color32 color)
        {
            int x0 = x < 0 ? 0 : x;
            int y0 = y < 0 ? 0 : y;
            int x1 = x + w > Width ? Width : x + w;
            int y1 = y + h > Height ? Height : y + h;
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                for (int px = x0; px < x1; px++)
                {
                    Color[row + px] = color;
                }
            }
        }

        // Low-cost bevel rectangle (light on top/left, dark below/right).
        public void BevelBox(int x, int y, int w, int h, Color32 face, Color32 light, Color32 dark)
        {
            FillRect(x, y, w, h, face);
            FillRect(x, y, w, 1, light);
            FillRect(x, y, 1, h, light);
            // The dark edges are drawn last, so the bottom-left and top-right corner pixels end up
            // dark.
            FillRect(x, y + h - 1, w, 1, dark);
            FillRect(x + w - 1, y, 1, h, dark);
        }

        public void Text(int x, int y, string text, Color32 color)
        {
            // Writes straight into the colour buffer with no depth test.
            Dunk98Font.DrawText(Color, Width, Height, x, y, text, color, 1, 1);
        }

        public void Number(int x, int y, int value, int minDigits, Color32 color)
        {
            Dunk98Font.DrawNumber(Color, Width, Height, x, y, value, minDigits, color, 1, 1);
        }

        // Copies the frame into a larger buffer, repeating each pixel scale x scale times;
        // bottomUp writes the rows in reverse order.
        public void CopyScaled(Color32[] destination, int scale, bool bottomUp)
        {
            // The destination must hold (Width * scale) * (Height * scale) pixels. With scale 2,
            // source pixel (x, y) fills the 2x2 block at (2x, 2y), or at the mirrored row band
            // when bottomUp is set.
            int destinationWidth = Width * scale;
            for (int y = 0; y < Height; y++)
            {
                int sourceRow = y * Width;
                for (int sy = 0; sy < scale; sy++)
                {
                    int row = y * scale + sy;
                    if (bottomUp)
                    {
                        row = Height * scale - 1 - row;
                    }
                    int destinationRow = row * destinationWidth;
                    for (int x = 0; x < Width; x++)
                    {
                        Color32 pixel = Color[sourceRow + x];
                        int start = destinationRow + x * scale;
                        for (int sx = 0; sx < scale; sx++)
                        {
                            destination[start + sx] = pixel;
                        }
                    }
                }
            }
        }
    }
}
