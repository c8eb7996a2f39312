/*
 * Supplies mesh builders for enemy models (lathe, sphere, flat spot, drum wheel, coloured box) and
 * pose helpers. Parts chains each part's pivot, pose offset and Euler rotation onto its parent's
 * world transform. Extent scans the world heights of visible vertices using those transforms.
 * Settle uses Extent to move the root so the lowest point lands at 0, and PoseTicks converts
 * simulation time to pose time.
 */
using System;

namespace InternetCafeIdle
{
    // Mesh primitives and pose helpers for enemy models (the part-local frame is Y-up).
    public static class PartWayEnemyRig
    {
        // Y-axis lathe: profile pairs (radius, height above cy), one vertex ring per entry (zero radius = an apex, one vertex). colour(k,i).
        // sx/sz stretch each ring into an oval. Bands next to a zero-radius ring are closed with a fan of triangles.
        public static void Lathe(Shooter98Mesh m, float cx, float cy, float cz, float[] profile, int sides, float rotDeg,
            Func<int, int, byte> colour, float sx = 1f, float sz = 1f, int flags = 0)
        {
            // Each profile pair becomes one ring. Rings are stored as ring[k, i], so the band loop
            // can stitch ring k to ring k + 1.
            int n = profile.Length / 2;
            int[,] ring = new int[n, sides];
            float top = profile[1];
            float bottom = profile[profile.Length - 1];
            // Normals point away from the height midway between the profile's first and last entries.
            float centerY = cy + 0.5f * (top + bottom);
            for (int k = 0; k < n; k++)
            {
                float r = profile[k * 2];
                float y = cy + profile[k * 2 + 1];
                for (int i = 0; i < sides; i++)
                {
                    double a = (i * 360d / sides + rotDeg) * Math.PI / 180d;
                    // For an apex, only i = 0 creates a vertex (on the axis, since r is 0), and
                    // the other entries reuse it.
                    ring[k, i] = r <= 0f && i > 0
                        ? ring[k, 0] // Apex ring, one shared vertex.
                        : m.Vertex(cx + (float)Math.Sin(a) * r * sx, y, cz + (float)Math.Cos(a) * r * sz);
                }
            }
            for (int k = 0; k + 1 < n; k++)
            {
                bool zeroTop = profile[k * 2] <= 0f;
                bool zeroBot = profile[(k + 1) * 2] <= 0f;
                for (int i = 0; i < sides; i++)
                {
                    int i1 = (i + 1) % sides;
                    // Each band's normal is taken at the mid-angle between vertices i and i1, at
                    // the band's mean radius and height.
                    double a = ((i + 0.5) * 360d / sides + rotDeg) * Math.PI / 180d;
                    float meanR = 0.5f * (profile[k * 2] + profile[(k + 1) * 2]);
                    float meanY = cy + 0.5f * (profile[k * 2 + 1] + profile[(k + 1) * 2 + 1]);
                    // The radius is floored at 0.01 so bands meeting an apex still get a sideways
                    // component. The Y part is the band's mean height minus centerY, which tilts
                    // bands above the middle upward and bands below it downward.
                    Dunk98Vec3 normal = new Dunk98Vec3(
                        (float)Math.Sin(a) * Math.Max(meanR, 0.01f) * sx, meanY - centerY, (float)Math.Cos(a) * Math.Max(meanR, 0.01f) * sz);
                    byte colourCode = colour(k, i);
                    if (zeroTop && zeroBot)
                    {
                        // Two apexes in a row enclose no area, so that band adds nothing.
                        continue;
                    }
                    if (zeroTop)
                    {
                        // Fan from the single apex vertex to the next ring's edge. TriFacing is
                        // given the band normal to orient the triangle.
                        m.TriFacing(ring[k, 0], ring[k + 1, i], ring[k + 1, i1], colourCode, normal, flags);
                    }
                    else if (zeroBot)
                    {
                        m.TriFacing(ring[k, i], ring[k, i1], ring[k + 1, 0], colourCode, normal, flags);
                    }
                    else
                    {
                        // Quad corners run ring k + 1 at i and i1, then ring k at i1 and i.
                        m.Quad(ring[k + 1, i], ring[k + 1, i1], ring[k, i1], ring[k, i], colourCode, normal, flags);
                    }
                }
            }
        }

        // UV sphere built on the lathe, with its poles closed to apexes. sx/sy/sz stretch it into an ellipsoid.
        public static void Ball(Shooter98Mesh m, float cx, float cy, float cz, float r, int rings, int sides, float rotDeg,
            Func<int, int, byte> colour, float sx = 1f, float sy = 1f, float sz = 1f, int flags = 0)
        {
            // The profile runs from latitude -90° at k = 0 to +90° at k = rings. For example,
            // rings = 4 gives latitudes -90, -45, 0, 45 and 90°, with radii 0, 0.707r, r, 0.707r
            // and 0.
            float[] profile = new float[(rings + 1) * 2];
            for (int k = 0; k <= rings; k++)
            {
                double lat = -Math.PI / 2d + Math.PI * k / rings;
                profile[k * 2] = (float)Math.Cos(lat) * r;
                profile[k * 2 + 1] = (float)Math.Sin(lat) * r * sy;
                if (k == 0 || k == rings)
                {
                    // cos(±π/2) in floating point is tiny but not exactly zero, so the poles are
                    // forced to 0. Lathe then treats them as apexes rather than rings of nearly
                    // coincident vertices.
                    profile[k * 2] = 0f;
                }
            }
            Lathe(m, cx, cy, cz, profile, sides, rotDeg, colour, sx, sz, flags);
        }

        // Flat quad facing the given yaw/pitch, placed just outside radius r from c.
        public static void Spot(Shooter98Mesh m, Dunk98Vec3 c, float r, float yawDeg, float pitchDeg,
            float halfW, float halfH, byte colour, int flags = 0)
        {
            // dir is the unit facing direction: yaw 0 and pitch 0 give (0, 0, 1), and yaw 90°
            // gives (1, 0, 0). sideAxis is horizontal and perpendicular to it, (1, 0, 0) at yaw 0.
            double yaw = yawDeg * Math.PI / 180d, pitch = pitchDeg * Math.PI / 180d;
            Dunk98Vec3 dir = new Dunk98Vec3(
                (float)(Math.Sin(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch), (float)(Math.Cos(yaw) * Math.Cos(pitch)));
            Dunk98Vec3 sideAxis = new Dunk98Vec3((float)Math.Cos(yaw), 0f, (float)(-Math.Sin(yaw)));
            Dunk98Vec3 up = Dunk98Vec3.Cross(dir, sideAxis).Normalized();
            // With yaw 0 and pitch 0, dir × sideAxis is (0, 1, 0). Flipping any downward result
            // keeps the quad's top edge pointing up.
            if (up.Y < 0f)
            {
                up *= -1f;
            }
            // Placed 0.006 beyond radius r along dir, so the quad lies outside a surface of that
            // radius rather than in it.
            Dunk98Vec3 p = c + dir * (r + 0.006f);
            int a = m.Vertex(p.X - sideAxis.X * halfW + up.X * halfH, p.Y - sideAxis.Y * halfW + up.Y * halfH, p.Z - sideAxis.Z * halfW + up.Z * halfH);
            int b = m.Vertex(p.X + sideAxis.X * halfW + up.X * halfH, p.Y + sideAxis.Y * halfW + up.Y * halfH, p.Z + sideAxis.Z * halfW + up.Z * halfH);
            int d = m.Vertex(p.X + sideAxis.X * halfW - up.X * halfH, p.Y + sideAxis.Y * halfW - up.Y * halfH, p.Z + sideAxis.Z * halfW - up.Z * halfH);
            int e = m.Vertex(p.X - sideAxis.X * halfW - up.X * halfH, p.Y - sideAxis.Y * halfW - up.Y * halfH, p.Z - sideAxis.Z * halfW - up.Z * halfH);
            m.Quad(a, b, d, e, colour, dir, flags);
        }

        // X-axis drum wheel: two rings of `sides` verts each, alternating rim colours, hub colour on the caps.
        public static void WheelX(Shooter98Mesh m, float cx, float cy, float cz, float r, float hw, int sides,
            byte rimEven, byte rimOdd, byte hub)
        {
            int[] near = new int[sides];
            int[] far = new int[sides];
            for (int i = 0; i < sides; i++)
            {
                // Vertices sit at half-step angles. With 8 sides the first is at 22.5°, and the
                // two lowest, at 157.5° and 202.5°, share y = -0.924r, so a flat face is at the
                // bottom.
                double a = (i + 0.5) * 2d * Math.PI / sides;
                float y = cy + (float)Math.Cos(a) * r;
                float z = cz + (float)Math.Sin(a) * r;
                near[i] = m.Vertex(cx - hw, y, z);
                far[i] = m.Vertex(cx + hw, y, z);
            }
            for (int i = 0; i < sides; i++)
            {
                int i1 = (i + 1) % sides;
                // The rim normal uses angle i + 1 steps, halfway between vertex i at i + 0.5 and
                // vertex i1 at i + 1.5.
                double a = (i + 1d) * 2d * Math.PI / sides;
                Dunk98Vec3 rimNormal = new Dunk98Vec3(0f, (float)Math.Cos(a), (float)Math.Sin(a));
                // Even faces get rimEven and odd faces rimOdd. With 8 sides the colour changes
                // every 45°, and the pattern repeats every 90°.
                m.Quad(near[i], near[i1], far[i1], far[i], i % 2 == 0 ? rimEven : rimOdd, rimNormal);
            }
            // Each cap is a fan from vertex 0, giving sides − 2 triangles per cap: 6 for an
            // 8-sided wheel.
            for (int i = 1; i + 1 < sides; i++)
            {
                m.TriFacing(near[0], near[i], near[i + 1], hub, new Dunk98Vec3(-1f, 0f, 0f));
                m.TriFacing(far[0], far[i], far[i + 1], hub, new Dunk98Vec3(1f, 0f, 0f));
            }
        }

        // Six-colour axis box (+x,-x,+y,-y,+z,-z).
        public static void Box(Shooter98Mesh m, float x0, float y0, float z0, float x1, float y1, float z1,
            byte px, byte nx, byte py, byte ny, byte pz, byte nz)
        {
            m.Box(x0, y0, z0, x1, y1, z1, new[] { px, nx, py, ny, pz, nz });
        }

        // World transforms for every part: parent-relative pivot + pose, pivot at the rest position.
        public static Shooter98Xform[] Parts(Shooter98Model model, Shooter98Pose pose)
        {
            // Parts are walked in index order and world[par] is read, so each parent's index must
            // be lower than its child's for the parent's transform to be filled first.
            Shooter98Xform[] world = new Shooter98Xform[model.PartCount];
            for (int p = 0; p < model.PartCount; p++)
            {
                Dunk98Vec3 pv = model.Pivot(p);
                // The pose offset is added to the pivot as the translation, so an offset shifts
                // the part in its parent's frame, and the rotation turns it about that shifted
                // point.
                Shooter98Xform local = Shooter98Xform.FromEulerDegrees(
                    pose.Pitch[p], pose.Yaw[p], pose.Roll[p],
                    pv.X + pose.OffsetX[p], pv.Y + pose.OffsetY[p], pv.Z + pose.OffsetZ[p]);
                int par = model.Parent(p);
                // A part with parent < 0 uses its local transform as its world transform.
                world[p] = par < 0 ? local : Shooter98Xform.Combine(in world[par], in local);
            }
            return world;
        }

        public static void Extent(Shooter98Model model, Shooter98Pose pose, out float low, out float high)
        {
            Shooter98Xform[] world = Parts(model, pose);
            // If no part is visible, low stays float.MaxValue and high stays float.MinValue.
            low = float.MaxValue;
            high = float.MinValue;
            for (int p = 0; p < model.PartCount; p++)
            {
                Shooter98Mesh m = model.Mesh(p);
                // Mesh-less markers and parts hidden by the pose are skipped, so hiding the beacon
                // or flash can change the reported top.
                if (m == null || pose.Hidden[p])
                {
                    continue;
                }
                for (int v = 0; v < m.VertexCount; v++)
                {
                    // Only world Y is needed, so just the second row of the transform (M10, M11,
                    // M12, Ty) is applied to each vertex.
                    float y = world[p].M10 * m.VX[v] + world[p].M11 * m.VY[v] + world[p].M12 * m.VZ[v] + world[p].Ty;
                    low = Math.Min(low, y);
                    high = Math.Max(high, y);
                }
            }
        }

        // Shifts the root so the posed model's lowest visible point sits at height 0.
        public static Shooter98Pose Settle(Shooter98Model model, Shooter98Pose pose, int root)
        {
            float low, high;
            Extent(model, pose, out low, out high);
            // Example: a lowest point at y = -0.03 adds 0.03 to the root's Y offset. The pose
            // passed in is changed and then returned.
            pose.OffsetY[root] -= low;
            return pose;
        }

        // Scales simulation ticks to pose ticks (15 pose ticks per 35 simulation ticks).
        public static int PoseTicks(int simTicks)
        {
            // Integer division truncates: 35 gives 15, 7 gives 3 and 2 gives 0, and zero or
            // negative inputs give 0.
            return simTicks <= 0 ? 0 : simTicks * 15 / 35;
        }
    }
}
