/*
 * Builds closed prisms out of quads and triangles for a FatalFightMesh. Loft stacks cross-section
 * rings from RingPoint at the given heights and joins each adjacent pair with one quad per side.
 * It then optionally fans a cap over the first and last ring. Box adds the faces of an
 * axis-aligned cuboid. Every face is added with the Opaque flags, a slot number and a reference
 * point inside the shape: the segment centre, a point one unit inward from a cap, or the box
 * centre.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // === FatalFightShapes.cs ==================================================
    // Parametric mesh builders (ring loft + box) used by the authored model.
    public static class FatalFightShapes
    {
        // ys[rings]; the slot function picks a slot per (ring segment, side).
        public static void Loft(FatalFightMesh mesh, int sides,
                                float[] ys, float[] ws, float[] ds, float[] zs, float[] xs,
                                FatalFightFaceSlot slot, int bottomCapSlot, int topCapSlot)
        {
            const int flags = FatalFightRaster.Opaque;
            // Each adjacent pair of rings i and i + 1 becomes one segment; ys, ws, ds and zs must
            // each hold at least as many entries as ys, and xs too when it is given.
            for (int i = 0; i + 1 < ys.Length; i++)
            {
                // Without xs every ring is centred at x = 0.
                float xa = xs != null ? xs[i] : 0f;
                float xb = xs != null ? xs[i + 1] : 0f;
                // Midpoint of the segment between its two ring centres, passed with each of its
                // quads.
                Dunk98Vec3 center = new Dunk98Vec3(
                    (xa + xb) * 0.5f, (ys[i] + ys[i + 1]) * 0.5f, (zs[i] + zs[i + 1]) * 0.5f);
                for (int n = 0; n < sides; n++)
                {
                    Dunk98Vec3 a0 = RingPoint(sides, n, ys[i], ws[i], ds[i], zs[i], xa);
                    // The modulo closes the ring, joining the last side back to point 0.
                    Dunk98Vec3 b0 = RingPoint(sides, (n + 1) % sides, ys[i], ws[i], ds[i], zs[i], xa);
                    Dunk98Vec3 b1 = RingPoint(sides, (n + 1) % sides, ys[i + 1], ws[i + 1], ds[i + 1], zs[i + 1], xb);
                    Dunk98Vec3 a1 = RingPoint(sides, n, ys[i + 1], ws[i + 1], ds[i + 1], zs[i + 1], xb);
                    mesh.AddQuad(a0, b0, b1, a1, center, slot(i, n), flags);
                }
            }
            // A negative cap slot leaves that end open.
            if (bottomCapSlot >= 0)
            {
                // For a cap, the reference point is one unit inward along y from its ring: above
                // the bottom ring, below the top ring.
                Cap(mesh, sides, ys[0], ws[0], ds[0], zs[0], xs != null ? xs[0] : 0f,
                    ys[0] + 1f, bottomCapSlot);
            }
            if (topCapSlot >= 0)
            {
                int last = ys.Length - 1;
                Cap(mesh, sides, ys[last], ws[last], ds[last], zs[last], xs != null ? xs[last] : 0f,
                    ys[last] - 1f, topCapSlot);
            }
        }

        public static void Loft(FatalFightMesh mesh, int sides, float[] ys, float[] ws, float[] ds,
                                float[] zs, int slot, bool bottomCap, bool topCap)
        {
            // Uses the same slot for every side and both caps; a false cap flag becomes slot -1.
            Loft(mesh, sides, ys, ws, ds, zs, null, (i, n) => slot, bottomCap ? slot : -1,
                 topCap ? slot : -1);
        }

        /// <summary>
        /// Fans the ring from point 0 into sides - 2 triangles: 6 for an octagon, 4 for a hexagon
        /// and 2 for a square.
        /// </summary>
        private static void Cap(FatalFightMesh mesh, int sides, float y, float w, float d, float z,
                                float x, float insideY, int slot)
        {
            Dunk98Vec3 center = new Dunk98Vec3(x, insideY, z);
            Dunk98Vec3 v0 = RingPoint(sides, 0, y, w, d, z, x);
            for (int n = 1; n + 1 < sides; n++)
            {
                Dunk98Vec3 v1 = RingPoint(sides, n, y, w, d, z, x);
                Dunk98Vec3 v2 = RingPoint(sides, n + 1, y, w, d, z, x);
                mesh.AddTriFacing(v0, v1, v2, center, slot, FatalFightRaster.Opaque);
            }
        }

        // Ring vertex of an octagon, hexagon or square cross-section.
        public static Dunk98Vec3 RingPoint(int sides, int index, float y, float w, float d, float z, float x)
        {
            // w is the half-width along x and d the half-depth along z; the octagon narrows to 0.5
            // w at its front and back and to 0.42 d at its sides.
            if (sides == 8)
            {
                switch (index)
                {
                    case 0: return new Dunk98Vec3(x + w, y, 0.42f * d + z);
                    case 1: return new Dunk98Vec3(x + 0.5f * w, y, d + z);
                    case 2: return new Dunk98Vec3(x - 0.5f * w, y, d + z);
                    case 3: return new Dunk98Vec3(x - w, y, 0.42f * d + z);
                    case 4: return new Dunk98Vec3(x - w, y, -0.42f * d + z);
                    case 5: return new Dunk98Vec3(x - 0.5f * w, y, -d + z);
                    case 6: return new Dunk98Vec3(x + 0.5f * w, y, -d + z);
                    default: return new Dunk98Vec3(x + w, y, -0.42f * d + z);
                }
            }
            if (sides == 6)
            {
                switch (index)
                {
                    case 0: return new Dunk98Vec3(x + w, y, 0.5f * d + z);
                    case 1: return new Dunk98Vec3(x, y, d + z);
                    case 2: return new Dunk98Vec3(x - w, y, 0.5f * d + z);
                    case 3: return new Dunk98Vec3(x - w, y, -0.5f * d + z);
                    case 4: return new Dunk98Vec3(x, y, -d + z);
                    default: return new Dunk98Vec3(x + w, y, -0.5f * d + z);
                }
            }
            // Any side count other than 8 or 6 falls through to this four-point square, and an
            // index beyond the last case lands on the default point.
            switch (index)
            {
                case 0: return new Dunk98Vec3(x + w, y, d + z);
                case 1: return new Dunk98Vec3(x - w, y, d + z);
                case 2: return new Dunk98Vec3(x - w, y, -d + z);
                default: return new Dunk98Vec3(x + w, y, -d + z);
            }
        }

        // Axis-aligned box between the min and max corners; a negative top or
        // bottom slot leaves that face out.
        public static void Box(FatalFightMesh mesh, Dunk98Vec3 min, Dunk98Vec3 max, int slot)
        {
            // Uses the same slot for all six faces.
            Box(mesh, min, max, slot, slot, slot);
        }

        public static void Box(FatalFightMesh mesh, Dunk98Vec3 min, Dunk98Vec3 max, int sideSlot, int topSlot, int bottomSlot)
        {
            // Every face is added with the Opaque flags and the box centre as its reference point.
            const int out0 = FatalFightRaster.Opaque;
            Dunk98Vec3 center = (min + max) * 0.5f;
            Dunk98Vec3 p000 = new Dunk98Vec3(min.X, min.Y, min.Z);
            Dunk98Vec3 p100 = new Dunk98Vec3(max.X, min.Y, min.Z);
            Dunk98Vec3 p010 = new Dunk98Vec3(min.X, max.Y, min.Z);
            Dunk98Vec3 p110 = new Dunk98Vec3(max.X, max.Y, min.Z);
            Dunk98Vec3 p001 = new Dunk98Vec3(min.X, min.Y, max.Z);
            Dunk98Vec3 p101 = new Dunk98Vec3(max.X, min.Y, max.Z);
            Dunk98Vec3 p011 = new Dunk98Vec3(min.X, max.Y, max.Z);
            Dunk98Vec3 p111 = new Dunk98Vec3(max.X, max.Y, max.Z);
            // The four side faces are always added; only the top and bottom depend on their slots.
            mesh.AddQuad(p000, p010, p011, p001, center, sideSlot, out0); // -x
            mesh.AddQuad(p100, p110, p111, p101, center, sideSlot, out0); // +x
            mesh.AddQuad(p000, p100, p110, p010, center, sideSlot, out0); // -z
            mesh.AddQuad(p001, p101, p111, p011, center, sideSlot, out0); // +z
            if (bottomSlot >= 0)
            {
                mesh.AddQuad(p000, p100, p101, p001, center, bottomSlot, out0); // -y
            }
            if (topSlot >= 0)
            {
                mesh.AddQuad(p010, p110, p111, p011, center, topSlot, out0);    // +y
            }
        }
    }
}
