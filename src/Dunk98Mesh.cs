/*
 * Builds triangle meshes face by face and draws them through a rasterizer. Vertices sit in one
 * growing array, while every triangle owns one slot in a set of parallel arrays (three indices,
 * color, texture, six texcoords, flags, brightness, unit normal) indexed by triangle number.
 * AddQuadTex and AddBox sit on top of AddVert and AddTri and pick each face's winding from an
 * inside point. Draw converts every vertex to view space into a static scratch array shared by all
 * meshes. It then may cull each triangle, shades it from its world-space normal and brightness,
 * and passes it to the raster.
 */
namespace InternetCafeIdle
{
    using System;
    using UnityEngine;

    /// <summary>
    /// A triangle mesh of flat or textured faces, each with its own color, flags,
    /// brightness, and normal.
    /// </summary>
    public sealed class Dunk98Mesh
    {
        /// <summary>
        /// Only the first VertCount entries are meaningful; AddVert doubles the array when it
        /// fills, so 32 becomes 64, then 128.
        /// </summary>
        public Dunk98Vec3[] Verts = new Dunk98Vec3[32];
        public int VertCount;
        /// <summary>
        /// Triangle t uses entries t*3 to t*3+2; the starting sizes of 96 indices and 192 texcoords
        /// match the 32-triangle capacity of the other per-triangle arrays.
        /// </summary>
        public int[] Indices = new int[96];
        public Color32[] Colors = new Color32[32];
        public Dunk98Texture[] Textures = new Dunk98Texture[32];
        public float[] Uvs = new float[192];   // two per triangle corner
        public int[] Flags = new int[32];
        /// <summary>
        /// 256 leaves the shade unchanged and Draw skips the multiply for it; 128 halves the shade.
        /// </summary>
        public int[] Brightness = new int[32]; // 8.8, on top of any light shade
        public Dunk98Vec3[] Normals = new Dunk98Vec3[32];
        /// <summary>
        /// Colors.Length serves as the capacity for every per-triangle array, so TriCount is
        /// checked against it alone.
        /// </summary>
        public int TriCount;

        // A copy of this mesh with every vertex multiplied out by one scale.
        public Dunk98Mesh ScaledCopy(float scale)
        {
            // Every array is cloned, so scaling the copy's vertices leaves this mesh untouched;
            // the cloned Textures array still refers to the same texture objects.
            Dunk98Mesh copy = new Dunk98Mesh
            {
                Verts = (Dunk98Vec3[])Verts.Clone(), VertCount = VertCount,
                Indices = (int[])Indices.Clone(), Colors = (Color32[])Colors.Clone(),
                Textures = (Dunk98Texture[])Textures.Clone(), Uvs = (float[])Uvs.Clone(),
                Flags = (int[])Flags.Clone(), Brightness = (int[])Brightness.Clone(),
                Normals = (Dunk98Vec3[])Normals.Clone(), TriCount = TriCount
            };
            // Normals are kept as they are: a positive uniform scale leaves every face direction
            // unchanged.
            for (int i = 0; i < copy.VertCount; i++)
            {
                copy.Verts[i] = new Dunk98Vec3(copy.Verts[i].X * scale, copy.Verts[i].Y * scale, copy.Verts[i].Z * scale);
            }
            return copy;
        }

        public int AddVert(Dunk98Vec3 v)
        {
            if (VertCount == Verts.Length)
            {
                Array.Resize(ref Verts, Verts.Length * 2);
            }
            Verts[VertCount] = v;
            // The post-increment returns the old count, which is the new vertex's index.
            return VertCount++;
        }

        /// <summary>
        /// a, b and c must already be added vertices, because the normal is computed here from
        /// Verts; the return value is the new triangle's index.
        /// </summary>
        public int AddTri(int a, int b, int c, Color32 color, Dunk98Texture texture,
                          float ua, float va, float ub, float vb, float uc, float vc, int flags, int brightness)
        {
            // All per-triangle arrays grow together to the same triangle capacity, keeping the
            // 3-to-1 ratio for indices and 6-to-1 for texcoords.
            if (TriCount == Colors.Length)
            {
                int grow = Colors.Length * 2;
                Array.Resize(ref Indices, grow * 3);
                Array.Resize(ref Colors, grow);
                Array.Resize(ref Textures, grow);
                Array.Resize(ref Uvs, grow * 6);
                Array.Resize(ref Flags, grow);
                Array.Resize(ref Brightness, grow);
                Array.Resize(ref Normals, grow);
            }

            int t = TriCount;
            Indices[t * 3] = a;
            Indices[t * 3 + 1] = b;
            Indices[t * 3 + 2] = c;
            Colors[t] = color;
            Textures[t] = texture;
            Uvs[t * 6] = ua;
            Uvs[t * 6 + 1] = va;
            Uvs[t * 6 + 2] = ub;
            Uvs[t * 6 + 3] = vb;
            Uvs[t * 6 + 4] = uc;
            Uvs[t * 6 + 5] = vc;
            Flags[t] = flags;
            Brightness[t] = brightness;
            // The cross of (b-a) and (c-a) makes the winding order a, b, c decide which side the
            // stored normal points to.
            Normals[t] = Dunk98Vec3.Cross(Verts[b] - Verts[a], Verts[c] - Verts[a]).Normalized();
            TriCount = t + 1;
            return t;
        }

        /// <summary>
        /// Untextured triangle with zero texcoords and brightness 256, the value Draw treats as
        /// unchanged.
        /// </summary>
        public void AddTri(int a, int b, int c, Color32 color, int flags)
        {
            AddTri(a, b, c, color, null, 0, 0, 0, 0, 0, 0, flags, 256);
        }

        public void AddQuad(Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2, Dunk98Vec3 p3,
                            Dunk98Vec3 inside, Color32 color, int flags)
        {
            AddQuadTex(p0, p1, p2, p3, inside, color, null, 0, 0, 0, 0, 0, 0, 0, 0, flags, 256);
        }

        /// <summary>
        /// Adds a textured quad with per-corner texcoords; winding and diagonal match
        /// AddQuad, and the quad faces away from the inside point.
        /// </summary>
        public void AddQuadTex(Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2, Dunk98Vec3 p3,
                               Dunk98Vec3 inside, Color32 color, Dunk98Texture texture,
                               float u0, float v0, float u1, float v1, float u2, float v2, float u3, float v3,
                               int flags, int brightness)
        {
            // The normal comes from the first three corners; if those are collinear (length under
            // 1e-9), the corners p0, p2 and p3 are used instead.
            Dunk98Vec3 natural = Dunk98Vec3.Cross(p1 - p0, p2 - p0);
            if (natural.Length() < 1e-9f)
            {
                natural = Dunk98Vec3.Cross(p2 - p0, p3 - p0);
            }
            Dunk98Vec3 center = (p0 + p1 + p2 + p3) * 0.25f;
            // Flips when the normal points back toward the inside point. Example: with inside at
            // the origin, center (0,0,1) and natural (0,0,1), the dot is 1, so nothing flips.
            bool flip = Dunk98Vec3.Dot(natural, center - inside) < 0f;
            // Each quad adds four new vertices and shares none with its neighbours.
            int v0Index = AddVert(p0);
            int v1Index = AddVert(p1);
            int v2Index = AddVert(p2);
            int v3Index = AddVert(p3);
            if (!flip)
            {
                // Both triangles split the quad along the p0–p2 diagonal.
                AddTri(v0Index, v1Index, v2Index, color, texture, u0, v0, u1, v1, u2, v2, flags, brightness);
                AddTri(v0Index, v2Index, v3Index, color, texture, u0, v0, u2, v2, u3, v3, flags, brightness);
            }
            else
            {
                // Swapping the second and third corners of each triangle, together with their
                // texcoords, reverses the winding.
                AddTri(v0Index, v2Index, v1Index, color, texture, u0, v0, u2, v2, u1, v1, flags, brightness);
                AddTri(v0Index, v3Index, v2Index, color, texture, u0, v0, u3, v3, u2, v2, flags, brightness);
            }
        }

        /// <summary>
        /// An axis-aligned box from quads: faces wind outward from its center; every face
        /// carries the same flags, and a zero alpha leaves a face unbuilt.
        /// </summary>
        public void AddBox(Dunk98Vec3 min, Dunk98Vec3 max, Color32[] faceColors, int flags)
        {
            Dunk98Vec3 inside = (min + max) * 0.5f;
            Dunk98Vec3 p000 = new Dunk98Vec3(min.X, min.Y, min.Z);
            Dunk98Vec3 p100 = new Dunk98Vec3(max.X, min.Y, min.Z);
            Dunk98Vec3 p010 = new Dunk98Vec3(min.X, max.Y, min.Z);
            Dunk98Vec3 p110 = new Dunk98Vec3(max.X, max.Y, min.Z);
            Dunk98Vec3 p001 = new Dunk98Vec3(min.X, min.Y, max.Z);
            Dunk98Vec3 p101 = new Dunk98Vec3(max.X, min.Y, max.Z);
            Dunk98Vec3 p011 = new Dunk98Vec3(min.X, max.Y, max.Z);
            Dunk98Vec3 p111 = new Dunk98Vec3(max.X, max.Y, max.Z);

            // faceColors needs six entries, in this order: min X, max X, min Y, max Y, min Z, max
            // Z.
            if (faceColors[0].a != 0) AddQuad(p000, p010, p011, p001, inside, faceColors[0], flags);
            if (faceColors[1].a != 0) AddQuad(p100, p110, p111, p101, inside, faceColors[1], flags);
            if (faceColors[2].a != 0) AddQuad(p000, p100, p101, p001, inside, faceColors[2], flags);
            if (faceColors[3].a != 0) AddQuad(p010, p110, p111, p011, inside, faceColors[3], flags);
            if (faceColors[4].a != 0) AddQuad(p000, p100, p110, p010, inside, faceColors[4], flags);
            if (faceColors[5].a != 0) AddQuad(p001, p101, p111, p011, inside, faceColors[5], flags);
        }

        public static Color32[] Faces(Color32 all)
        {
            return new[] { all, all, all, all, all, all };
        }

        /// <summary>
        /// Shared by every Draw call and overwritten by each one; it only grows.
        /// </summary>
        private static Dunk98Vec3[] viewScratch = new Dunk98Vec3[256];

        public static void Draw(Dunk98Raster raster, Dunk98Mesh mesh, Dunk98Xform objectToWorld)
        {
            // Example: with capacity 256 and 300 vertices, the new size is Max(300, 512) = 512.
            if (viewScratch.Length < mesh.VertCount)
            {
                viewScratch = new Dunk98Vec3[Math.Max(mesh.VertCount, viewScratch.Length * 2)];
            }
            // The object transform is set before any vertex is converted in the loop below.
            raster.SetObjectTransform(objectToWorld);
            Dunk98Vec3[] view = viewScratch;
            for (int i = 0; i < mesh.VertCount; i++)
            {
                view[i] = raster.ObjectToView(mesh.Verts[i]);
            }

            // Each triangle's normal is turned into world space for shading and into
            // viewer space for back-face culling.
            Dunk98Mat3 rotation = objectToWorld.R;
            Dunk98Mat3 inverseCamera = raster.CameraAxes;

            for (int t = 0; t < mesh.TriCount; t++)
            {
                int flags = mesh.Flags[t];
                int a = mesh.Indices[t * 3], b = mesh.Indices[t * 3 + 1], c = mesh.Indices[t * 3 + 2];

                Dunk98Vec3 worldNormal = rotation.Mul(mesh.Normals[t]);
                // Flag 4 turns on culling. The triangle is skipped when the dot product of its
                // viewer-space normal and its first corner's view position is zero or positive.
                if ((flags & 4) != 0)
                {
                    if (Dunk98Vec3.Dot(inverseCamera.MulT(worldNormal), view[a]) >= 0f)
                    {
                        continue;
                    }
                }

                // Flag 64 gives full shade 256 and ignores the lighting.
                int shade = (flags & 64) != 0 ? 256 : Dunk98Light.ShadeFor(worldNormal);
                int bright = mesh.Brightness[t];
                if (bright != 256)
                {
                    // Example: shade 200 and brightness 128 give 25600 >> 8 = 100.
                    shade = (shade * bright) >> 8;
                }
                int uv = t * 6;
                raster.TriangleView(view[a], view[b], view[c],
                    mesh.Uvs[uv], mesh.Uvs[uv + 1], mesh.Uvs[uv + 2], mesh.Uvs[uv + 3], mesh.Uvs[uv + 4], mesh.Uvs[uv + 5],
                    mesh.Textures[t], mesh.Colors[t], shade, flags);
            }
        }
    }
}
