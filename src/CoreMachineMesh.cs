using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// The vocabulary for building one machine: boxes, prisms, frustums, plates and
    /// decals made of quads and triangles, each face painted either with a flat
    /// colour or with a region of the machine's texture atlas.
    /// </summary>
    public sealed class CoreMachineMesh
    {
        /// <summary>
        /// Public so callers can read the finished mesh. Tri and Roof look pos up by the index
        /// Mesh.Vertex returns, and vertices added to Mesh directly are not recorded in pos, so
        /// every vertex must come through V for the two to stay aligned.
        /// </summary>
        public readonly Shooter98Mesh Mesh = new Shooter98Mesh();

        private readonly int slot;
        private readonly float scale;

        /// <summary>Every vertex position handed out, so <see cref="Tri"/> can check
        /// a winding rather than trust it.</summary>
        private readonly List<Dunk98Vec3> pos = new List<Dunk98Vec3>();

        public CoreMachineMesh(CoreMachineArt art, float scale = 1f)
        {
            // The atlas is registered once, and every textured face of this builder samples that
            // one slot.
            slot = Mesh.AddTexture(art.Atlas);
            this.scale = scale;
        }

        /// <summary>Units -> machine space. Every coordinate goes through this so a
        /// resize is the one constructor argument.</summary>
        public int V(float x, float y, float z)
        {
            // Scaled before it is stored, so pos and the mesh hold the same machine-space point;
            // with a scale of 2, (1, 0.5, 0) becomes (2, 1, 0).
            x *= scale; y *= scale; z *= scale;
            pos.Add(new Dunk98Vec3(x, y, z));
            return Mesh.Vertex(x, y, z);
        }

        /// <summary>
        /// A quad facing <paramref name="outward"/>, textured with the paint's whole
        /// atlas rectangle or filled with its colour; invisible paint adds nothing.
        /// </summary>
        public void Quad(int a, int b, int c, int d, CoreMachinePaint p, Dunk98Vec3 outward)
        {
            if (!p.Visible)
            {
                return;
            }
            if (p.Textured)
            {
                // Corner a takes (U0,V0), b (U1,V0), c (U1,V1) and d (U0,V1). Box's side faces,
                // the Frustum and PrismY sides, Decal and both plates list their upper edge first,
                // so the atlas's V0 row lands at the top of the face.
                Mesh.QuadTex(a, b, c, d, slot, p.U0, p.V0, p.U1, p.V0, p.U1, p.V1, p.U0, p.V1, outward, p.Flags, 0);
            }
            else
            {
                Mesh.Quad(a, b, c, d, p.Color, outward, p.Flags);
            }
        }

        /// <summary>
        /// A triangle, auto-wound so it faces <paramref name="outward"/>: when the
        /// given order faces the other way, the second and third corners are
        /// swapped together with their texture coordinates.
        /// </summary>
        public void Tri(int a, int b, int c, float ua, float va, float ub, float vb, float uc, float vc,
            CoreMachinePaint p, Dunk98Vec3 outward)
        {
            if (!p.Visible)
            {
                return;
            }
            // The cross product of the two edges from a points the way the given order faces; a
            // negative dot with outward means it faces away. A zero-area triangle gives 0 and
            // keeps its order.
            if (Dunk98Vec3.Dot(Dunk98Vec3.Cross(pos[b] - pos[a], pos[c] - pos[a]), outward) < 0f)
            {
                // The texture coordinates travel with their corners, so the swap changes only the
                // winding, never which texel lands where.
                int t = b; b = c; c = t;
                float eu = ub; ub = uc; uc = eu;
                float ev = vb; vb = vc; vc = ev;
            }
            if (p.Textured)
            {
                Mesh.TriTex(a, b, c, slot, ua, va, ub, vb, uc, vc, p.Flags);
            }
            else
            {
                Mesh.Tri(a, b, c, p.Color, p.Flags);
            }
        }

        /// <summary>A single flat-coloured triangle from three points, in the given
        /// winding.</summary>
        public void Fin(float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz,
            byte color)
        {
            int a = V(ax, ay, az), b = V(bx, by, bz), c = V(cx, cy, cz);
            // Unlike Tri, nothing checks or corrects the winding here, and with no paint the
            // triangle is never skipped.
            Mesh.Tri(a, b, c, color, 1);
        }

        /// <summary>An axis-aligned box, one face per supplied paint, all on one.</summary>
        public void Box(float x0, float y0, float z0, float x1, float y1, float z1, CoreMachinePaint all)
        {
            Box(x0, y0, z0, x1, y1, z1, all, all, all, all, all, all);
        }

        /// <summary>
        /// An axis-aligned box with independent +x/-x/+y/-y/+z/-z faces - e.g. open
        /// top and bottom so the backdrop shows through, or a window in the glass.
        /// A side whose paint is invisible is skipped.
        /// </summary>
        public void Box(float x0, float y0, float z0, float x1, float y1, float z1,
            CoreMachinePaint px, CoreMachinePaint nx, CoreMachinePaint py, CoreMachinePaint ny,
            CoreMachinePaint pz, CoreMachinePaint nz)
        {
            int[] v = new int[8];
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x1, bit 1 picks y1 and bit 2 picks z1, so v[3] is (x1, y1, z0)
                // and v[5] is (x1, y0, z1). All eight corners are added even when every face is
                // skipped.
                v[i] = V((i & 1) != 0 ? x1 : x0, (i & 2) != 0 ? y1 : y0, (i & 4) != 0 ? z1 : z0);
            }
            Quad(v[3], v[7], v[5], v[1], px, new Dunk98Vec3(1f, 0f, 0f));
            Quad(v[6], v[2], v[0], v[4], nx, new Dunk98Vec3(-1f, 0f, 0f));
            Quad(v[6], v[7], v[3], v[2], py, new Dunk98Vec3(0f, 1f, 0f));
            Quad(v[0], v[1], v[5], v[4], ny, new Dunk98Vec3(0f, -1f, 0f));
            Quad(v[7], v[6], v[4], v[5], pz, new Dunk98Vec3(0f, 0f, 1f));
            Quad(v[2], v[3], v[1], v[0], nz, new Dunk98Vec3(0f, 0f, -1f));
        }

        /// <summary>
        /// A right prism along X: <paramref name="zy"/> is the cross-section as
        /// consecutive z,y pairs; <paramref name="sides"/> names one paint per
        /// cross-section EDGE; the caps take <paramref name="capPlus"/>/<paramref name="capMinus"/>.
        /// Each side faces away from the section's centroid.
        /// </summary>
        public void ExtrudeX(float x0, float x1, float[] zy, CoreMachinePaint capPlus,
            CoreMachinePaint capMinus, params CoreMachinePaint[] sides)
        {
            // An odd-length array drops its last value.
            int n = zy.Length / 2;
            if (n < 3 || sides.Length != n)
            {
                throw new ArgumentException("CoreMachineMesh.ExtrudeX: need >= 3 points and one side paint per point");
            }
            // The cap art is painted over the whole profile's bounding box, not
            // along each triangle of the fan.
            float yMin = float.MaxValue, yMax = float.MinValue, zLo = float.MaxValue,
                zHi = float.MinValue, cz = 0f, cy = 0f;
            for (int i = 0; i < n; i++)
            {
                // The first value of each pair is z and gathers into yMin/yMax; the second is y
                // and gathers into zLo/zHi. Cap takes them in that order as its z and y ranges.
                yMin = Math.Min(yMin, zy[i * 2]);
                yMax = Math.Max(yMax, zy[i * 2]);
                zLo = Math.Min(zLo, zy[i * 2 + 1]);
                zHi = Math.Max(zHi, zy[i * 2 + 1]);
                // This is a plain vertex average, not an area centroid: the square
                // (0,0),(1,0),(1,1),(0,1) gives (0.5, 0.5). It is only used to pick which side of
                // each edge is outward.
                cz += zy[i * 2] / n;
                cy += zy[i * 2 + 1] / n;
            }
            int[] m0 = new int[n], m1 = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Pairs are z,y but V takes x,y,z, hence the swapped reads.
                m0[i] = V(x0, zy[i * 2 + 1], zy[i * 2]);
                m1[i] = V(x1, zy[i * 2 + 1], zy[i * 2]);
            }
            Cap(m1, zy, n, capPlus, yMin, yMax, zLo, zHi, false, new Dunk98Vec3(1f, 0f, 0f));
            Cap(m0, zy, n, capMinus, yMin, yMax, zLo, zHi, true, new Dunk98Vec3(-1f, 0f, 0f));
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                float ez = zy[j * 2] - zy[i * 2], ey = zy[j * 2 + 1] - zy[i * 2 + 1];
                float mz = (zy[j * 2] + zy[i * 2]) * 0.5f - cz, my = (zy[j * 2 + 1] + zy[i * 2 + 1]) * 0.5f - cy;
                // (0, ez, -ey) is perpendicular to the edge direction (0, ey, ez); the next line
                // flips it when it points toward the average point.
                Dunk98Vec3 o = new Dunk98Vec3(0f, ez, -ey);
                if (o.Y * my + o.Z * mz < 0f) o *= -1f;
                Quad(m0[i], m1[i], m1[j], m0[j], sides[i], o);
            }
        }

        /// <summary>
        /// An end cap of an X prism as a fan of triangles from its first vertex. The
        /// art spans the whole profile's bounding box, mirrored horizontally when
        /// <paramref name="mirror"/> is set so both caps read the same way round.
        /// </summary>
        private void Cap(int[] v, float[] zy, int n, CoreMachinePaint p, float zMin, float zMax, float yMin,
            float yMax, bool mirror, Dunk98Vec3 outward)
        {
            if (!p.Visible)
            {
                return;
            }
            float[] u = new float[n], vv = new float[n];
            for (int i = 0; i < n; i++)
            {
                // s runs from 0 at the profile's least z to 1 at its greatest.
                float s = (zy[i * 2] - zMin) / (zMax - zMin);
                if (mirror)
                {
                    s = 1f - s;
                }
                u[i] = p.U0 + s * (p.U1 - p.U0);
                // Measured down from yMax, so V0 sits at the top of the cap like the side quads.
                vv[i] = p.V0 + (yMax - zy[i * 2 + 1]) / (yMax - yMin) * (p.V1 - p.V0);
            }
            for (int i = 1; i + 1 < n; i++)
            {
                Tri(v[0], v[i], v[i + 1], u[0], vv[0], u[i], vv[i], u[i + 1], vv[i + 1], p, outward);
            }
        }

        /// <summary>
        /// A FRUSTUM prism: the cross-section at y0, and the same section scaled by
        /// <paramref name="topScale"/> around (cx,cz) at y1, joined by one quad per
        /// edge (the edge's own paint) and two cap fans. The point order is read off
        /// the section's signed area so a reversed point list never flips a face.
        /// </summary>
        public void Frustum(float cx, float cz, float y0, float y1, float topScale, float[] xz,
            CoreMachinePaint top, CoreMachinePaint bottom, params CoreMachinePaint[] sides)
        {
            int n = xz.Length / 2;
            if (n < 3 || sides.Length != n)
            {
                throw new ArgumentException("CoreMachineMesh.Frustum: need >= 3 points and one side paint per point");
            }
            float signedArea = 0f;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // This is the shoelace sum, twice the signed area in (x,z). The unit square listed
                // (0,0),(1,0),(1,1),(0,1) gives 2 and keeps its order; listed backwards it gives
                // -2 and is read from the end.
                signedArea += xz[i * 2] * xz[j * 2 + 1] - xz[j * 2] * xz[i * 2 + 1];
            }
            // ccw-up cap index order
            int[] cap = new int[n];
            for (int i = 0; i < n; i++)
            {
                cap[i] = signedArea >= 0 ? i : n - 1 - i;
            }
            int[] bot = new int[n], topIx = new int[n];
            // The cap art is painted over the WHOLE profile box, not where one
            // triangle happens to sit; a fan's local mapping would otherwise stamp
            // neighbouring triangles with overlapping copies of it.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                int k = cap[i];
                float px = xz[k * 2], pz = xz[k * 2 + 1];
                // The top ring is the base ring pulled toward (cx,cz): with cx = 0 and topScale
                // 0.5, x = 2 becomes 1. A topScale of 1 makes a straight prism.
                float qx = cx + (px - cx) * topScale, qz = cz + (pz - cz) * topScale;
                bot[i] = V(px, y0, pz);
                topIx[i] = V(qx, y1, qz);
                // The box is taken from the top ring only, so the bottom cap is mapped against the
                // top's extent.
                x0 = Math.Min(x0, qx);
                x1 = Math.Max(x1, qx);
                z0 = Math.Min(z0, qz);
                z1 = Math.Max(z1, qz);
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                int ea = cap[i], eb = cap[j];
                // When the order is reversed, the edge cap[i]->cap[j] is the caller's edge eb->ea,
                // so each paint keeps following the caller's edge numbering.
                CoreMachinePaint p = signedArea >= 0 ? sides[ea] : sides[eb];
                float ex = xz[eb * 2] - xz[ea * 2], ez = xz[eb * 2 + 1] - xz[ea * 2 + 1];
                Dunk98Vec3 o = new Dunk98Vec3(ez, 0f, -ex);
                // Outward is away from the AXIS (cx,cz), not merely clockwise.
                float mx = (xz[ea * 2] + xz[eb * 2]) * 0.5f - cx, mz = (xz[ea * 2 + 1] + xz[eb * 2 + 1]) * 0.5f - cz;
                if (o.X * mx + o.Z * mz < 0f) o *= -1f;
                // The top edge comes first, matching Quad's corner-to-atlas order.
                Quad(topIx[i], topIx[j], bot[j], bot[i], p, o);
            }
            Roof(topIx, n, top, x0, x1, z0, z1, new Dunk98Vec3(0f, 1f, 0f));
            Roof(bot, n, bottom, x0, x1, z0, z1, new Dunk98Vec3(0f, -1f, 0f));
        }

        /// <summary>
        /// A horizontal cap as a fan of triangles from its first vertex. The cap art
        /// is painted over the given bounding box, so every triangle samples a
        /// region of one shared pattern rather than carrying a copy of it.
        /// </summary>
        private void Roof(int[] v, int n, CoreMachinePaint p, float xMin, float xMax, float zMin, float zMax,
            Dunk98Vec3 outward)
        {
            if (!p.Visible)
            {
                return;
            }
            float[] u = new float[n], vv = new float[n];
            for (int i = 0; i < n; i++)
            {
                // pos is scaled by V, the box is in unscaled units like the points it came from.
                Dunk98Vec3 q = pos[v[i]] * (1f / scale);
                // Clamped, so a vertex outside the box, such as one on a wider bottom ring,
                // samples the rectangle's edge rather than neighbouring atlas art.
                u[i] = p.U0 + Shooter98Util.Clamp((q.X - xMin) / (xMax - xMin), 0f, 1f) * (p.U1 - p.U0);
                vv[i] = p.V0 + Shooter98Util.Clamp((zMax - q.Z) / (zMax - zMin), 0f, 1f) * (p.V1 - p.V0);
            }
            for (int i = 1; i + 1 < n; i++)
            {
                Tri(v[0], v[i], v[i + 1], u[0], vv[0], u[i], vv[i], u[i + 1], vv[i + 1], p, outward);
            }
        }

        /// <summary>
        /// A vertical regular prism around (cx,cz): sides alternating between paints
        /// <paramref name="a"/> and <paramref name="b"/>, closed on top by <paramref name="cap"/>.
        /// </summary>
        public void PrismY(float cx, float cz, float y0, float y1, float r, int sides, CoreMachinePaint a,
            CoreMachinePaint b, CoreMachinePaint cap)
        {
            int[] bot = new int[sides], top = new int[sides];
            for (int i = 0; i < sides; i++)
            {
                // Vertices sit half a step off the +z axis: with 4 sides the first is at 45
                // degrees, at (0.707r, 0.707r) from the centre.
                double th = (i + 0.5) * Math.PI * 2.0 / sides;
                float px = cx + (float)Math.Sin(th) * r, pz = cz + (float)Math.Cos(th) * r;
                bot[i] = V(px, y0, pz);
                top[i] = V(px, y1, pz);
            }
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                // Side i spans angles from step i+0.5 to step i+1.5, so its outward normal lies at
                // the whole step i+1, midway between them.
                double th = (i + 1.0) * Math.PI * 2.0 / sides;
                // With an odd count, the last and first sides both take paint a.
                Quad(top[i], top[j], bot[j], bot[i], (i & 1) == 0 ? a : b,
                    new Dunk98Vec3((float)Math.Sin(th), 0f, (float)Math.Cos(th)));
            }
            // Only the top is closed; the bottom is left open.
            for (int i = 1; i + 1 < sides; i++)
            {
                Tri(top[0], top[i], top[i + 1], 0f, 0f, 0f, 0f, 0f, 0f, cap, new Dunk98Vec3(0f, 1f, 0f));
            }
        }

        /// <summary>A rectangle centred on c, spanned by <paramref name="right"/> and
        /// <paramref name="up"/> with width w and height h, facing up x right.</summary>
        public void Decal(Dunk98Vec3 c, Dunk98Vec3 right, Dunk98Vec3 up, float w, float h,
            CoreMachinePaint p)
        {
            // Facing up x right: with right = +x and up = +y, the decal faces +z.
            Dunk98Vec3 n = Dunk98Vec3.Cross(up, right).Normalized();
            // Off the face so it does not z-fight the panel behind it.
            Dunk98Vec3 o = c + n * 0.003f;
            Dunk98Vec3 r = right * (w * 0.5f), u = up * (h * 0.5f);
            // Corners go top-left, top-right, bottom-right, bottom-left, so the atlas's V0 row
            // lands along the top.
            Quad(V((o - r + u).X, (o - r + u).Y, (o - r + u).Z), V((o + r + u).X, (o + r + u).Y, (o + r + u).Z),
                V((o + r - u).X, (o + r - u).Y, (o + r - u).Z), V((o - r - u).X, (o - r - u).Y, (o - r - u).Z),
                p, n);
        }

        /// <summary>A flat plate facing x, centred at (x,y,z) with the given half
        /// height/width, for window glass.</summary>
        public void PlateX(float x, float y, float z, float halfH, float halfW, int side, CoreMachinePaint p)
        {
            // Swapping the ends with side keeps the corner order wound toward whichever x it
            // faces; a positive side faces +x.
            float zA = side > 0 ? z - halfW : z + halfW, zB = side > 0 ? z + halfW : z - halfW;
            Quad(V(x, y + halfH, zA), V(x, y + halfH, zB), V(x, y - halfH, zB), V(x, y - halfH, zA), p,
                new Dunk98Vec3(side > 0 ? 1f : -1f, 0f, 0f));
        }

        /// <summary>A flat plate facing z (front/back) at (x0..x1, y0..y1, z).</summary>
        public void PlateZ(float x0, float y0, float x1, float y1, float z, CoreMachinePaint p)
        {
            // This always faces +z; there is no side argument as there is in PlateX.
            Quad(V(x1, y1, z), V(x0, y1, z), V(x0, y0, z), V(x1, y0, z), p, new Dunk98Vec3(0f, 0f, 1f));
        }
    }
}
