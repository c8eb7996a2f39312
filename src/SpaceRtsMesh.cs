using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// A triangle mesh built by the GLXY model code. Vertices are stored already transformed by
    /// the current transform (the stack of PushTransform calls, innermost applied first), and
    /// every triangle carries its material. Faces are wound so that Cross(v1 - v0, v2 - v0)
    /// points out of the solid: AddFace takes a reference centre inside the solid and turns the
    /// face away from it.
    /// </summary>
    public sealed class SpaceRtsMesh
    {
        public readonly List<SpaceRtsVec3> Verts = new List<SpaceRtsVec3>();
        public readonly List<int> Indices = new List<int>();
        public readonly List<SpaceRtsMaterial> Materials = new List<SpaceRtsMaterial>();

        private readonly Stack<SpaceRtsXform> stack = new Stack<SpaceRtsXform>();
        private readonly int[] ring = new int[64];

        public SpaceRtsXform Current { get; private set; } = SpaceRtsXform.Identity;

        public int VertCount { get { return Verts.Count; } }
        public int TriCount { get { return Materials.Count; } }

        public void Clear()
        {
            Verts.Clear();
            Indices.Clear();
            Materials.Clear();
            stack.Clear();
            Current = SpaceRtsXform.Identity;
        }

        /// <summary>
        /// The vertex count now: the parts built after it can be moved with TransformFrom.
        /// </summary>
        public int Mark()
        {
            return Verts.Count;
        }

        public void PushTransform(SpaceRtsXform local)
        {
            stack.Push(Current);
            Current = local.Then(Current);
        }

        public void PopTransform()
        {
            Current = stack.Pop();
        }

        /// <summary>
        /// Applies xform to the stored vertices from mark onward.
        /// </summary>
        public void TransformFrom(int mark, SpaceRtsXform xform)
        {
            for (int i = mark; i < Verts.Count; i++)
            {
                Verts[i] = xform.Point(Verts[i]);
            }
        }

        public int AddVert(SpaceRtsVec3 local)
        {
            Verts.Add(Current.Point(local));
            return Verts.Count - 1;
        }

        /// <summary>
        /// Adds a convex polygon of count vertices as a triangle fan, turned to face away from
        /// center (a point in stored, transformed space).
        /// </summary>
        public void AddFace(int[] ids, int count, SpaceRtsVec3 center, SpaceRtsMaterial material)
        {
            SpaceRtsVec3 normal = new SpaceRtsVec3(0f, 0f, 0f);
            SpaceRtsVec3 centroid = new SpaceRtsVec3(0f, 0f, 0f);
            for (int i = 0; i < count; i++)
            {
                SpaceRtsVec3 a = Verts[ids[i]];
                SpaceRtsVec3 b = Verts[ids[(i + 1) % count]];
                normal = normal + SpaceRtsVec3.Cross(a, b);
                centroid = centroid + a;
            }
            centroid = centroid * (1f / count);
            bool reverse = SpaceRtsVec3.Dot(normal, centroid - center) < 0f;
            for (int i = 1; i + 1 < count; i++)
            {
                Indices.Add(ids[0]);
                Indices.Add(ids[reverse ? i + 1 : i]);
                Indices.Add(ids[reverse ? i : i + 1]);
                Materials.Add(material);
            }
        }

        /// <summary>
        /// A box of the given full size centred on center.
        /// </summary>
        public void AddBox(SpaceRtsVec3 center, SpaceRtsVec3 size, SpaceRtsMaterial material)
        {
            AddBox(center, size, material, material);
        }

        /// <summary>
        /// The same box with its top face in top and the others in sides.
        /// </summary>
        public void AddBox(SpaceRtsVec3 center, SpaceRtsVec3 size, SpaceRtsMaterial sides, SpaceRtsMaterial top)
        {
            AddTaperedBox(center.X, center.Y - size.Y * 0.5f, center.Z, size.X, size.Z, size.X, size.Z, size.Y, 0f, sides, top);
        }

        /// <summary>
        /// A frustum of a box standing on (x, y, z): the base is w0 wide (X) and d0 deep (Z), the
        /// top, height above, is w1 by d1 and its centre is shifted by skew along Z.
        /// </summary>
        public void AddTaperedBox(float x, float y, float z, float w0, float d0, float w1, float d1, float height, float skew, SpaceRtsMaterial sides, SpaceRtsMaterial top)
        {
            int first = Verts.Count;
            AddRect(x, y, z, w0, d0);
            AddRect(x, y + height, z + skew, w1, d1);
            SpaceRtsVec3 center = Current.Point(new SpaceRtsVec3(x, y + height * 0.5f, z + skew * 0.5f));
            AddRingSides(first, first + 4, 4, center, sides);
            AddRingCap(first, 4, center, sides);
            AddRingCap(first + 4, 4, center, top);
        }

        /// <summary>
        /// A prism or frustum of sides faces standing on baseCenter: radius r0 below, r1 at
        /// height above (0 makes a cone), the first corner turned angleDegrees from +X. The side
        /// faces take sides, the ends take cap.
        /// </summary>
        public void AddPrism(SpaceRtsVec3 baseCenter, float r0, float r1, float height, int sides, float angleDegrees, SpaceRtsMaterial side, SpaceRtsMaterial cap)
        {
            int bottom = AddCircle(baseCenter, r0, 0f, sides, angleDegrees);
            SpaceRtsVec3 center = Current.Point(new SpaceRtsVec3(baseCenter.X, baseCenter.Y + height * 0.5f, baseCenter.Z));
            AddRingCap(bottom, sides, center, cap);
            if (r1 <= 0f)
            {
                AddApex(bottom, sides, new SpaceRtsVec3(baseCenter.X, baseCenter.Y + height, baseCenter.Z), center, side);
                return;
            }
            int upper = AddCircle(baseCenter, r1, height, sides, angleDegrees);
            AddRingSides(bottom, upper, sides, center, side);
            AddRingCap(upper, sides, center, cap);
        }

        /// <summary>
        /// The upper half of an ellipsoid on center: radius across, height up, rings bands from
        /// the rim to the pole. Open below.
        /// </summary>
        public void AddDome(SpaceRtsVec3 center, float radius, float height, int sides, int rings, SpaceRtsMaterial material)
        {
            SpaceRtsVec3 inside = Current.Point(center);
            int previous = AddCircle(center, radius, 0f, sides, 0f);
            for (int r = 1; r < rings; r++)
            {
                double angle = Math.PI * 0.5 * r / rings;
                int next = AddCircle(center, radius * (float)Math.Cos(angle), height * (float)Math.Sin(angle), sides, 0f);
                AddRingSides(previous, next, sides, inside, material);
                previous = next;
            }
            AddApex(previous, sides, new SpaceRtsVec3(center.X, center.Y + height, center.Z), inside, material);
        }

        /// <summary>
        /// A four-sided pyramid standing on baseCenter: size.X wide, size.Z deep, size.Y high.
        /// </summary>
        public void AddPyramid(SpaceRtsVec3 baseCenter, SpaceRtsVec3 size, SpaceRtsMaterial material)
        {
            int first = Verts.Count;
            AddRect(baseCenter.X, baseCenter.Y, baseCenter.Z, size.X, size.Z);
            SpaceRtsVec3 center = Current.Point(new SpaceRtsVec3(baseCenter.X, baseCenter.Y + size.Y * 0.25f, baseCenter.Z));
            AddRingCap(first, 4, center, material);
            AddApex(first, 4, new SpaceRtsVec3(baseCenter.X, baseCenter.Y + size.Y, baseCenter.Z), center, material);
        }

        /// <summary>
        /// A box of the given size centred on center whose top slopes down toward +Z: the front
        /// edge keeps frontHeight (a fraction) of the full height.
        /// </summary>
        public void AddWedge(SpaceRtsVec3 center, SpaceRtsVec3 size, float frontHeight, SpaceRtsMaterial material)
        {
            float x0 = center.X - size.X * 0.5f, x1 = center.X + size.X * 0.5f;
            float y0 = center.Y - size.Y * 0.5f, back = y0 + size.Y, front = y0 + size.Y * frontHeight;
            float z0 = center.Z - size.Z * 0.5f, z1 = center.Z + size.Z * 0.5f;
            int first = Verts.Count;
            AddVert(new SpaceRtsVec3(x0, y0, z0));
            AddVert(new SpaceRtsVec3(x1, y0, z0));
            AddVert(new SpaceRtsVec3(x1, y0, z1));
            AddVert(new SpaceRtsVec3(x0, y0, z1));
            AddVert(new SpaceRtsVec3(x0, back, z0));
            AddVert(new SpaceRtsVec3(x1, back, z0));
            AddVert(new SpaceRtsVec3(x1, front, z1));
            AddVert(new SpaceRtsVec3(x0, front, z1));
            SpaceRtsVec3 inside = Current.Point(new SpaceRtsVec3(center.X, y0 + size.Y * 0.25f, center.Z));
            AddRingSides(first, first + 4, 4, inside, material);
            AddRingCap(first, 4, inside, material);
            AddRingCap(first + 4, 4, inside, material);
        }

        private void AddRect(float x, float y, float z, float width, float depth)
        {
            float hw = width * 0.5f, hd = depth * 0.5f;
            AddVert(new SpaceRtsVec3(x - hw, y, z - hd));
            AddVert(new SpaceRtsVec3(x + hw, y, z - hd));
            AddVert(new SpaceRtsVec3(x + hw, y, z + hd));
            AddVert(new SpaceRtsVec3(x - hw, y, z + hd));
        }

        private int AddCircle(SpaceRtsVec3 center, float radius, float lift, int sides, float angleDegrees)
        {
            int first = Verts.Count;
            for (int i = 0; i < sides; i++)
            {
                double angle = (angleDegrees + i * 360.0 / sides) * Math.PI / 180.0;
                AddVert(new SpaceRtsVec3(center.X + radius * (float)Math.Cos(angle), center.Y + lift, center.Z + radius * (float)Math.Sin(angle)));
            }
            return first;
        }

        private void AddRingSides(int lower, int upper, int count, SpaceRtsVec3 inside, SpaceRtsMaterial material)
        {
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                ring[0] = lower + i;
                ring[1] = lower + j;
                ring[2] = upper + j;
                ring[3] = upper + i;
                AddFace(ring, 4, inside, material);
            }
        }

        private void AddRingCap(int first, int count, SpaceRtsVec3 inside, SpaceRtsMaterial material)
        {
            for (int i = 0; i < count; i++)
            {
                ring[i] = first + i;
            }
            AddFace(ring, count, inside, material);
        }

        private void AddApex(int first, int count, SpaceRtsVec3 apex, SpaceRtsVec3 inside, SpaceRtsMaterial material)
        {
            int top = AddVert(apex);
            for (int i = 0; i < count; i++)
            {
                ring[0] = first + i;
                ring[1] = first + (i + 1) % count;
                ring[2] = top;
                AddFace(ring, 3, inside, material);
            }
        }
    }
}
