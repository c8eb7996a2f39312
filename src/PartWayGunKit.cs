using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The shapes the first-person weapons and pickups are built from: blocks, textured panels,
    /// slanted boxes, prisms and discs. Gun frame: barrel along +Z. The HELL and FLAW guns use the
    /// same kit. flags are the triangle flags of Shooter98Mesh.
    /// </summary>
    public static class PartWayGunKit
    {
        /// <summary>An axis-aligned block with one colour per face (+x, -x, +y, -y, +z, -z).</summary>
        public static void Block(Shooter98Mesh m, float x0, float y0, float z0, float x1, float y1, float z1,
            byte px, byte nx, byte py, byte ny, byte pz, byte nz)
        {
            m.Box(x0, y0, z0, x1, y1, z1, px, nx, py, ny, pz, nz);
        }

        /// <summary>A textured side panel facing along X; the bottom edge may be slanted (zb0/zb1).</summary>
        public static void PanelX(Shooter98Mesh m, int t, float x, float yTop, float yBottom, float z0, float z1,
            float zb0, float zb1, float u0, float v0, float u1, float v1, float outwardX, int flags = 0)
        {
            // U runs along Z from z0 to z1 and v down from yTop to yBottom, so a slanted bottom
            // shears the texture with it.
            int topFront = m.Vertex(x, yTop, z0);
            int topBack = m.Vertex(x, yTop, z1);
            int bottomBack = m.Vertex(x, yBottom, zb1);
            int bottomFront = m.Vertex(x, yBottom, zb0);
            m.QuadTex(topFront, topBack, bottomBack, bottomFront, t, u0, v0, u1, v0, u1, v1, u0, v1,
                new Dunk98Vec3(outwardX, 0f, 0f), flags);
        }

        /// <summary>A textured side panel facing along X with a straight bottom edge.</summary>
        public static void PanelX(Shooter98Mesh m, int t, float x, float yTop, float yBottom, float z0, float z1,
            float u0, float v0, float u1, float v1, float outwardX)
        {
            PanelX(m, t, x, yTop, yBottom, z0, z1, z0, z1, u0, v0, u1, v1, outwardX);
        }

        /// <summary>A textured panel facing up; u runs along Z and v across X.</summary>
        public static void PanelTop(Shooter98Mesh m, int t, float y, float x0, float x1, float z0, float z1,
            float u0, float v0, float u1, float v1, int flags = 0)
        {
            int leftNear = m.Vertex(x0, y, z0);
            int leftFar = m.Vertex(x0, y, z1);
            int rightFar = m.Vertex(x1, y, z1);
            int rightNear = m.Vertex(x1, y, z0);
            m.QuadTex(leftNear, leftFar, rightFar, rightNear, t, u0, v0, u1, v0, u1, v1, u0, v1,
                new Dunk98Vec3(0f, 1f, 0f), flags);
        }

        /// <summary>A textured panel across Z, facing +Z when front is set and -Z otherwise; u runs along X and v down Y.</summary>
        public static void PanelZ(Shooter98Mesh m, int t, float z, float x0, float x1, float y0, float y1,
            float u0, float v0, float u1, float v1, bool front, int flags = 0)
        {
            int topLeft = m.Vertex(x0, y1, z);
            int topRight = m.Vertex(x1, y1, z);
            int bottomRight = m.Vertex(x1, y0, z);
            int bottomLeft = m.Vertex(x0, y0, z);
            m.QuadTex(topLeft, topRight, bottomRight, bottomLeft, t, u0, v0, u1, v0, u1, v1, u0, v1,
                new Dunk98Vec3(0f, 0f, front ? 1f : -1f), flags);
        }

        public static void PanelFront(Shooter98Mesh m, int t, float z, float x0, float x1, float y0, float y1,
            float u0, float v0, float u1, float v1)
        {
            PanelZ(m, t, z, x0, x1, y0, y1, u0, v0, u1, v1, true);
        }

        public static void PanelBack(Shooter98Mesh m, int t, float z, float x0, float x1, float y0, float y1,
            float u0, float v0, float u1, float v1)
        {
            PanelZ(m, t, z, x0, x1, y0, y1, u0, v0, u1, v1, false);
        }

        /// <summary>A box whose bottom face is shifted along Z (grips, stocks, magazines).</summary>
        public static void SlantBox(Shooter98Mesh m, float x0, float x1, float yTop, float yBottom, float z0, float z1,
            float zb0, float zb1, byte px, byte nx, byte top, byte bottom, byte ends)
        {
            CoreWeapons.SlantBox(m, x0, x1, yTop, yBottom, z0, z1, zb0, zb1, px, nx, top, bottom, ends);
        }

        /// <summary>A vertical prism (a pillar) with its top cap.</summary>
        public static void PrismY(Shooter98Mesh m, float cx, float cz, float y0, float y1, float r, int sides,
            byte sideA, byte sideB, byte capColor)
        {
            m.Prism(cx, cz, y0, y1, r, sides, sideA, sideB, capColor);
        }

        /// <summary>A prism along Z; cap colours of -1 leave that end open.</summary>
        public static void PrismZ(Shooter98Mesh m, float cx, float cy, float z0, float z1, float r, int sides,
            byte sideA, byte sideB, int frontCap, int backCap)
        {
            FrustumZ(m, cx, cy, z0, z1, r, r, sides, sideA, sideB, frontCap, backCap);
        }

        /// <summary>
        /// A frustum along Z from radius r0 at z0 to r1 at z1, sides shaded alternately; the front
        /// cap (at z1) and the back cap (at z0) are drawn unless their colour is -1.
        /// </summary>
        public static void FrustumZ(Shooter98Mesh m, float cx, float cy, float z0, float z1, float r0, float r1, int sides,
            byte sideA, byte sideB, int frontCap, int backCap)
        {
            Ring(m, 2, cx, cy, z0, z1, r0, r1, sides, sideA, sideB, backCap, frontCap);
        }

        /// <summary>A prism along X from x0 to x1 around (cy, cz); cap colours of -1 leave that end open.</summary>
        public static void PrismX(Shooter98Mesh m, float x0, float x1, float cy, float cz, float r, int sides,
            byte sideA, byte sideB, int cap0, int cap1)
        {
            Ring(m, 0, cy, cz, x0, x1, r, r, sides, sideA, sideB, cap0, cap1);
        }

        /// <summary>A textured disc across X, a fan of sides triangles; the texture rect is mapped onto the disc's square.</summary>
        public static void FanDiscX(Shooter98Mesh m, int t, float x, float cy, float cz, float r, int sides,
            float u0, float v0, float u1, float v1, float outwardX, int flags = 0)
        {
            float uc = (u0 + u1) * 0.5f, vc = (v0 + v1) * 0.5f;
            float hu = (u1 - u0) * 0.5f, hv = (v1 - v0) * 0.5f;
            int centre = m.Vertex(x, cy, cz);
            for (int i = 0; i < sides; i++)
            {
                double a0 = (i + 0.5) * 2.0 * Math.PI / sides;
                double a1 = (i + 1.5) * 2.0 * Math.PI / sides;
                float s0 = (float)Math.Sin(a0), c0 = (float)Math.Cos(a0);
                float s1 = (float)Math.Sin(a1), c1 = (float)Math.Cos(a1);
                int p0 = m.Vertex(x, cy + c0 * r, cz + s0 * r);
                int p1 = m.Vertex(x, cy + c1 * r, cz + s1 * r);
                // Texture v runs down, against y. The triangle is wound to face outwardX.
                float ua = uc + s0 * hu, va = vc - c0 * hv, ub = uc + s1 * hu, vb = vc - c1 * hv;
                bool facesPlusX = c0 * s1 - s0 * c1 > 0f;
                if (facesPlusX == outwardX > 0f)
                    m.TriTex(centre, p0, p1, t, uc, vc, ua, va, ub, vb, flags);
                else
                    m.TriTex(centre, p1, p0, t, uc, vc, ub, vb, ua, va, flags);
            }
        }

        /// <summary>
        /// The ring of a frustum along one axis (0 = X, 2 = Z): a and b are the cross-section
        /// centre, s0 and s1 the ends along the axis. Caps of -1 are not drawn.
        /// </summary>
        private static void Ring(Shooter98Mesh m, int axis, float a, float b, float s0, float s1, float r0, float r1,
            int sides, byte sideA, byte sideB, int cap0, int cap1)
        {
            int[] near = new int[sides];
            int[] far = new int[sides];
            for (int i = 0; i < sides; i++)
            {
                // Vertices sit half a step off the axis, so a flat face lies on top.
                double angle = (i + 0.5) * 2.0 * Math.PI / sides;
                float sin = (float)Math.Sin(angle), cos = (float)Math.Cos(angle);
                near[i] = Point(m, axis, a + sin * r0, b + cos * r0, s0);
                far[i] = Point(m, axis, a + sin * r1, b + cos * r1, s1);
            }
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                double faceAngle = (i + 1.0) * 2.0 * Math.PI / sides;
                m.Quad(far[i], far[next], near[next], near[i], (i & 1) == 0 ? sideA : sideB,
                    Direction(axis, (float)Math.Sin(faceAngle), (float)Math.Cos(faceAngle), 0f));
            }
            for (int k = 1; k + 1 < sides; k++)
            {
                if (cap1 >= 0)
                    m.TriFacing(far[0], far[k], far[k + 1], (byte)cap1, Direction(axis, 0f, 0f, 1f));
                if (cap0 >= 0)
                    m.TriFacing(near[0], near[k + 1], near[k], (byte)cap0, Direction(axis, 0f, 0f, -1f));
            }
        }

        // Cross-section (a, b) and axis position s as a vertex: along Z, (a, b) is (x, y); along X it is (y, z).
        private static int Point(Shooter98Mesh m, int axis, float a, float b, float s)
        {
            return axis == 0 ? m.Vertex(s, a, b) : m.Vertex(a, b, s);
        }

        private static Dunk98Vec3 Direction(int axis, float a, float b, float s)
        {
            return axis == 0 ? new Dunk98Vec3(s, a, b) : new Dunk98Vec3(a, b, s);
        }
    }
}
