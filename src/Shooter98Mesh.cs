using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    // Vertices plus flat-coloured or textured triangles with per-corner texture coordinates, collected in lists
    // and frozen into flat arrays by Finish(). A colour triangle carries a negative texture index.
    public sealed class Shooter98Mesh
    {
        // Per-triangle flags.
        public const int TwoSided = 1;
        /// <summary>
        /// The flag values are separate bits combined with |, e.g. TwoSided | Fullbright = 5.
        /// </summary>
        public const int Stipple = 2;
        public const int Fullbright = 4;

        internal float[] VX, VY, VZ;
        internal int[] Index;
        internal byte[] TriColor;            // color index
        internal Shooter98Texture[] TriTexture;
        internal float[] TriUv;              // 6 per triangle: (u,v) for each of its three corners
        internal byte[] TriFlags;            // TwoSided, Stipple, Fullbright

        // Triangle normals and the bounding sphere, baked once at Finish().
        internal float[] NX, NY, NZ;
        internal float[] WX, WY, WZ;         // scratch, one entry per vertex

        // Bounding sphere centred on the box centre.
        public Dunk98Vec3 Center { get; private set; }
        public float Radius { get; private set; }

        public int VertexCount { get; private set; }
        public int TriangleCount { get; private set; }
        public bool Finished { get; private set; }

        public readonly List<Shooter98Texture> Textures = new List<Shooter98Texture>();

        private readonly List<float> vx = new List<float>(), vy = new List<float>(), vz = new List<float>();
        private readonly List<int> idx = new List<int>();
        private readonly List<byte> colors = new List<byte>();
        private readonly List<short> texIds = new List<short>(); // -1 = flat colour
        private readonly List<float> uvs = new List<float>();    // 6 per triangle, same order as the others
        private readonly List<byte> flags = new List<byte>();    // TwoSided, Stipple, Fullbright per triangle

        // Register a power-of-two texture. Returns the slot to hand to TriTex/QuadTex/BoxTex.
        public int AddTexture(Shooter98Texture texture)
        {
            // A null texture and one failing Pow2 are both rejected before a slot is taken, so
            // slot numbers stay dense from 0.
            if (texture == null || !texture.Pow2)
                throw new ArgumentException("Shooter98Mesh.AddTexture: texture missing or not power-of-two");
            Textures.Add(texture);
            return Textures.Count - 1;
        }

        // Add a vertex and return its index, which is what Tri/Quad take.
        public int Vertex(float x, float y, float z)
        {
            vx.Add(x); vy.Add(y); vz.Add(z);
            return vx.Count - 1;
        }

        public void Tri(int a, int b, int c, byte color, int triFlags = 0)
        {
            // Texture slot -1 marks the triangle as flat colour; its six uv values are stored as
            // zeros.
            AddTri(a, b, c, color, -1, 0f, 0f, 0f, 0f, 0f, 0f, triFlags);
        }

        // The (u,v) pair for each corner.
        public void TriTex(int a, int b, int c, int textureSlot,
            float ua, float va, float ub, float vb, float uc, float vc, int triFlags = 0)
        {
            // Colour 0 is stored for textured triangles.
            AddTri(a, b, c, 0, textureSlot, ua, va, ub, vb, uc, vc, triFlags);
        }

        // Quad split into two triangles fanning from a, wound so the face points along `outward`.
        public void Quad(int a, int b, int c, int d, byte color, Dunk98Vec3 outward, int triFlags = 0)
        {
            QuadTex(a, b, c, d, -1, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, outward, triFlags, color);
        }

        public void QuadTex(int a, int b, int c, int d, int textureSlot,
            float ua, float va, float ub, float vb, float uc, float vc, float ud, float vd,
            Dunk98Vec3 outward, int triFlags = 0, byte color = 0)
        {
            // The (a,b,c) normal decides the winding. If it points against `outward`, both
            // triangles are emitted reversed. A zero dot product, as for collinear corners, counts
            // as not flipped.
            Dunk98Vec3 pa = P(a), pb = P(b), pc = P(c);
            bool flip = Dunk98Vec3.Dot(Dunk98Vec3.Cross(pb - pa, pc - pa), outward) < 0f;
            if (!flip)
            {
                // Fan from a: (a,b,c) then (a,c,d). Each corner keeps its own (u,v) pair in either
                // winding.
                AddTri(a, b, c, color, textureSlot, ua, va, ub, vb, uc, vc, triFlags);
                AddTri(a, c, d, color, textureSlot, ua, va, uc, vc, ud, vd, triFlags);
            }
            else
            {
                // The same two triangles with reversed winding: (a,d,c) and (a,c,b).
                AddTri(a, d, c, color, textureSlot, ua, va, ud, vd, uc, vc, triFlags);
                AddTri(a, c, b, color, textureSlot, ua, va, uc, vc, ub, vb, triFlags);
            }
        }

        // Axis-aligned box, six quads. faceColors is an array of either one shared index or six (+x,-x,+y,-y,+z,-z).
        public void Box(float x0, float y0, float z0, float x1, float y1, float z1, params byte[] faceColors)
        {
            BoxInternal(x0, y0, z0, x1, y1, z1, faceColors, -1, 0f, 0f, 0f, 0f, 0);
        }

        public void BoxTex(float x0, float y0, float z0, float x1, float y1, float z1,
            int textureSlot, float u0, float v0, float u1, float v1, int triFlags = 0)
        {
            // One uv range reused on all six faces.
            BoxInternal(x0, y0, z0, x1, y1, z1, null, textureSlot, u0, v0, u1, v1, triFlags);
        }

        private void BoxInternal(float x0, float y0, float z0, float x1, float y1, float z1, byte[] faceColors, int tex, float u0, float v0, float u1, float v1, int triFlags)
        {
            // corner index = bit0 -> x1, bit1 -> y1, bit2 -> z1
            int[] v = new int[8];
            // Each call adds eight fresh vertices that are not shared with earlier geometry.
            // Example: i = 5 (binary 101) gives (x1, y0, z1).
            for (int i = 0; i < 8; i++)
                v[i] = Vertex((i & 1) != 0 ? x1 : x0, (i & 2) != 0 ? y1 : y0, (i & 4) != 0 ? z1 : z0);

            //        face                    corner order (counter clockwise as seen from outside)
            int[,] face = {
                { 3, 7, 5, 1 },            // +x
                { 6, 2, 0, 4 },            // -x
                { 6, 7, 3, 2 },            // +y
                { 0, 1, 5, 4 },            // -y
                { 7, 6, 4, 5 },            // +z
                { 2, 3, 1, 0 },            // -z
            };
            // One outward direction per row of `face`, in the same order. QuadTex sets the winding
            // from these, so each row's corners only need to go round the face in order.
            var outwards = new Dunk98Vec3[] {
                new Dunk98Vec3(1, 0, 0), new Dunk98Vec3(-1, 0, 0),
                new Dunk98Vec3(0, 1, 0), new Dunk98Vec3(0, -1, 0),
                new Dunk98Vec3(0, 0, 1), new Dunk98Vec3(0, 0, -1),
            };
            for (int f = 0; f < 6; f++)
            {
                // Colour choice: null or empty gives 0, exactly six gives one per face, and any
                // other length uses only element 0.
                byte col = faceColors == null || faceColors.Length == 0 ? (byte)0 : faceColors[faceColors.Length == 6 ? f : 0];
                // Corners 1..4 get (u0,v0), (u1,v0), (u1,v1), (u0,v1), so the whole uv rectangle
                // maps onto every face.
                QuadTex(v[face[f, 0]], v[face[f, 1]], v[face[f, 2]], v[face[f, 3]], tex,
                    u0, v0, u1, v0, u1, v1, u0, v1, outwards[f], triFlags, col);
            }
        }

        // Vertical prism (a pillar): (x, z) circle split by `sides`, `sideA`/`sideB` alternating per segment,
        // `capColor` on the caps.
        public void Prism(float cx, float cz, float y0, float y1, float r, int sides,
            byte sideA, byte sideB, byte capColor, bool skipBottom = true)
        {
            // Fewer than three sides yields no cap triangles, and a negative count throws when
            // these arrays are created.
            int[] bot = new int[sides];
            int[] top = new int[sides];
            for (int i = 0; i < sides; i++)
            {
                // Vertices sit half a segment off the angle grid, with angle 0 pointing along +z.
                // With sides = 4 they land at 45, 135, 225 and 315 degrees.
                double ang = (i + 0.5) * 2.0 * Math.PI / sides;
                float px = cx + (float)Math.Sin(ang) * r, pz = cz + (float)Math.Cos(ang) * r;
                bot[i] = Vertex(px, y0, pz);
                top[i] = Vertex(px, y1, pz);
            }

            for (int i = 0; i < sides; i++)
            {
                int n = (i + 1) % sides;
                // Segment i runs from vertex angle i+0.5 to i+1.5, so its outward direction is the
                // midpoint i+1. For sides = 4 that is 90, 180, 270 and 360 degrees.
                double ang = (i + 1.0) * 2.0 * Math.PI / sides;
                var outward = new Dunk98Vec3((float)Math.Sin(ang), 0f, (float)Math.Cos(ang));
                // Colours alternate by segment index; with an odd side count the last and first
                // segments both get sideA.
                Quad(top[i], top[n], bot[n], bot[i], (i & 1) == 0 ? sideA : sideB, outward, 0);
            }

            // Each cap is a fan from vertex 0, giving sides-2 triangles. The bottom cap is skipped
            // by default.
            for (int i = 1; i + 1 < sides; i++)
            {
                AddFacing(top[0], top[i], top[i + 1], capColor, new Dunk98Vec3(0f, 1f, 0f), 0);
                if (!skipBottom)
                    AddFacing(bot[0], bot[i], bot[i + 1], capColor, new Dunk98Vec3(0f, -1f, 0f), 0);
            }
        }

        // Wind the triangle so its face points along `outward`, like Quad's internal fix-up.
        public void TriFacing(int a, int b, int c, byte color, Dunk98Vec3 outward, int triFlags = 0)
        {
            AddFacing(a, b, c, color, outward, triFlags);
        }

        private void AddFacing(int a, int b, int c, byte color, Dunk98Vec3 outward, int triFlags = 0)
        {
            Dunk98Vec3 pa = P(a);
            bool flip = Dunk98Vec3.Dot(Dunk98Vec3.Cross(P(b) - pa, P(c) - pa), outward) < 0f;
            if (flip) Tri(a, c, b, color, triFlags);
            else Tri(a, b, c, color, triFlags);
        }

        private Dunk98Vec3 P(int i) { return new Dunk98Vec3(vx[i], vy[i], vz[i]); }

        private void AddTri(int a, int b, int c, byte color, int tex,
            float ua, float va, float ub, float vb, float uc, float vc, int triFlags)
        {
            // Once Finish has built the arrays, more triangles are refused instead of being
            // silently left out.
            if (Finished)
                throw new InvalidOperationException("Shooter98Mesh: already finished");
            // Only the upper bound is checked, so negative slots pass through as flat colour.
            if (tex >= Textures.Count)
                throw new ArgumentException("Shooter98Mesh: texture slot " + tex + " not added");
            idx.Add(a); idx.Add(b); idx.Add(c);
            colors.Add(color);
            texIds.Add((short)tex);
            uvs.Add(ua); uvs.Add(va); uvs.Add(ub); uvs.Add(vb); uvs.Add(uc); uvs.Add(vc);
            // The byte cast keeps only the low eight flag bits.
            flags.Add((byte)triFlags);
        }

        // Freeze the lists into flat arrays, bind textures, and bake normals and the bounding sphere.
        public Shooter98Mesh Finish()
        {
            // Repeated calls return the mesh unchanged, so AddPart can finish a mesh that several
            // parts share.
            if (Finished)
                return this;
            VertexCount = vx.Count;
            // Each triangle adds exactly one colour entry, so the colour count is the triangle
            // count.
            TriangleCount = colors.Count;
            VX = vx.ToArray(); VY = vy.ToArray(); VZ = vz.ToArray();
            Index = idx.ToArray();
            TriColor = colors.ToArray();
            TriUv = uvs.ToArray();
            TriFlags = flags.ToArray();
            TriTexture = new Shooter98Texture[TriangleCount];
            NX = new float[TriangleCount]; NY = new float[TriangleCount]; NZ = new float[TriangleCount];
            for (int t = 0; t < TriangleCount; t++)
            {
                TriTexture[t] = texIds[t] >= 0 ? Textures[texIds[t]] : null;
                // EnsureMips runs once for every triangle that uses a texture, so a texture shared
                // by many triangles is asked repeatedly.
                TriTexture[t]?.EnsureMips();
                Dunk98Vec3 pa = P(Index[t * 3]);
                // Normals follow the stored corner order, which QuadTex and AddFacing have already
                // turned to face `outward`.
                Dunk98Vec3 n = Dunk98Vec3.Cross(P(Index[t * 3 + 1]) - pa, P(Index[t * 3 + 2]) - pa).Normalized();
                NX[t] = n.X; NY[t] = n.Y; NZ[t] = n.Z;
            }

            // With no vertices the extremes stay untouched, and Center and Radius keep their
            // defaults.
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < VertexCount; i++)
            {
                minX = Math.Min(minX, VX[i]); minY = Math.Min(minY, VY[i]); minZ = Math.Min(minZ, VZ[i]);
                maxX = Math.Max(maxX, VX[i]); maxY = Math.Max(maxY, VY[i]); maxZ = Math.Max(maxZ, VZ[i]);
            }
            if (VertexCount > 0)
            {
                // Box centre and half diagonal. Example: bounds 0..2, 0..4, 0..4 give centre
                // (1,2,2) and radius sqrt(1+4+4) = 3. Every vertex is inside, though the sphere is
                // not always the tightest one.
                Center = new Dunk98Vec3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
                Radius = (new Dunk98Vec3(maxX, maxY, maxZ) - Center).Length();
            }
            WX = new float[VertexCount]; WY = new float[VertexCount]; WZ = new float[VertexCount];
            Finished = true;
            return this;
        }
    }
}
