using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// A triangle mesh with a palette slot per triangle, sharing the model's palette.
    /// Triangles may also name a texture slot with their own UVs.
    /// </summary>
    public sealed class FatalFightMesh
    {
        public Dunk98Vec3[] Verts = new Dunk98Vec3[32];
        public int[]            Indices = new int[96];
        public int[]            Slots = new int[32];
        public int[]            TextureSlots = new int[32];
        public float[]          Uvs = new float[192];     // u,v for the three corners of each triangle
        public int[]            Flags = new int[32];
        /// <summary>Per-triangle normal in model space, computed when the triangle is added.</summary>
        public Dunk98Vec3[] Normals = new Dunk98Vec3[32];
        public int VertCount;
        public int TriCount;

        public int AddVert(Dunk98Vec3 v)
        {
            // Doubling only works because the array starts at 32 and is never empty.
            if (VertCount == Verts.Length) Array.Resize(ref Verts, Verts.Length * 2);
            Verts[VertCount] = v;
            return VertCount++;
        }

        /// <summary>
        /// textureSlot is an index into the palette's texture set, or -1 for the plain slot colour.
        /// UVs are stored per triangle corner, so a shared vertex may take different UVs in different triangles.
        /// </summary>
        public int AddTri(int a, int b, int c, int slot, int textureSlot,
                          float ua, float va, float ub, float vb, float uc, float vc,
                          int flags)
        {
            // Slots.Length is the triangle capacity. Every per-triangle array grows with it, so
            // Indices keeps three entries and Uvs six per triangle; for example, 32 triangles
            // become 64, with 192 indices and 384 UVs.
            if (TriCount == Slots.Length)
            {
                int n = Slots.Length * 2;
                Array.Resize(ref Indices, n * 3);
                Array.Resize(ref Slots, n);
                Array.Resize(ref TextureSlots, n);
                Array.Resize(ref Uvs, n * 6);
                Array.Resize(ref Flags, n);
                Array.Resize(ref Normals, n);
            }
            int t = TriCount;
            Indices[t * 3] = a;
            Indices[t * 3 + 1] = b;
            Indices[t * 3 + 2] = c;
            Slots[t] = slot;
            TextureSlots[t] = textureSlot;
            Uvs[t * 6] = ua;
            Uvs[t * 6 + 1] = va;
            Uvs[t * 6 + 2] = ub;
            Uvs[t * 6 + 3] = vb;
            Uvs[t * 6 + 4] = uc;
            Uvs[t * 6 + 5] = vc;
            Flags[t] = flags;
            // The normal is taken from the vertices as they are now, so all three corners must be
            // added first. Scale needs no update: scaling both edges by s scales their cross
            // product by s*s, which leaves the direction unchanged for any non-zero s.
            Normals[t] = Dunk98Vec3.Cross(Verts[b] - Verts[a], Verts[c] - Verts[a]).Normalized();
            TriCount++;
            return t;
        }

        public void AddTri(int a, int b, int c, int slot, int flags)
        {
            AddTri(a, b, c, slot, -1, 0f, 0f, 0f, 0f, 0f, 0f, flags);
        }

        /// <summary>Adds p0,p1,p2 as a triangle, with two corners swapped if needed so its normal
        /// points away from the inside point.</summary>
        public void AddTriFacing(Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2,
                                 Dunk98Vec3 inside, int slot, int flags)
        {
            Dunk98Vec3 n = Dunk98Vec3.Cross(p1 - p0, p2 - p0);
            Dunk98Vec3 centre = (p0 + p1 + p2) * (1f / 3f);
            int i0 = AddVert(p0), i1 = AddVert(p1), i2 = AddVert(p2);
            // A zero dot, with inside lying in the triangle's plane, keeps the given order. Every
            // face adds its own corners rather than sharing vertices.
            if (Dunk98Vec3.Dot(n, centre - inside) >= 0f)
                AddTri(i0, i1, i2, slot, flags);
            else
                AddTri(i0, i2, i1, slot, flags);
        }

        /// <summary>Adds p0,p1,p2,p3 as a quad split into two triangles, reversed together if needed so the
        /// face's normal points away from the inside point.</summary>
        public void AddQuad(Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2, Dunk98Vec3 p3,
                            Dunk98Vec3 inside, int slot, int flags)
        {
            AddQuadTex(p0, p1, p2, p3, inside, slot, -1, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, flags);
        }

        /// <summary>Textured quad: UVs are in corner order p0..p3 and stay with their corners when the
        /// winding is reversed.</summary>
        public void AddQuadTex(
            Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2, Dunk98Vec3 p3,
            Dunk98Vec3 inside, int slot, int textureSlot,
            float u0, float v0, float u1, float v1, float u2, float v2, float u3, float v3,
            int flags)
        {
            Dunk98Vec3 n = Dunk98Vec3.Cross(p1 - p0, p2 - p0);
            // This falls back to the p0-p2-p3 half so the facing test still has a normal. The
            // threshold applies to the unnormalised cross product.
            if (n.Length() < 1e-9f) n = Dunk98Vec3.Cross(p2 - p0, p3 - p0); // p0-p1-p2 came out collinear
            Dunk98Vec3 centre = (p0 + p1 + p2 + p3) * 0.25f;
            // This is decided once for the whole quad, so both halves reverse together. A zero dot
            // keeps the given order.
            bool flip = Dunk98Vec3.Dot(n, centre - inside) < 0f;
            int i0 = AddVert(p0), i1 = AddVert(p1), i2 = AddVert(p2), i3 = AddVert(p3);
            if (!flip)
            {
                AddTri(i0, i1, i2, slot, textureSlot, u0, v0, u1, v1, u2, v2, flags);
                AddTri(i0, i2, i3, slot, textureSlot, u0, v0, u2, v2, u3, v3, flags);
            }
            else
            {
                AddTri(i0, i2, i1, slot, textureSlot, u0, v0, u2, v2, u1, v1, flags);
                AddTri(i0, i3, i2, slot, textureSlot, u0, v0, u3, v3, u2, v2, flags);
            }
        }

        public void Scale(float s)
        {
            for (int i = 0; i < VertCount; i++) Verts[i] = Verts[i] * s;
        }

        /// <summary>
        /// Draws this mesh posed by a model-space transform. Each triangle is lit by its own flat
        /// normal rotated by the transform; two-sided triangles (flag 32) take full light, and
        /// triangles flagged for culling (flag 4) are skipped when they face away from the camera.
        /// </summary>
        public static void Draw(FatalFightRaster raster, FatalFightMesh mesh, Dunk98Xform objectToWorld,
                                Color32[] palette, FatalFightTexture[] textures)
        {
            // One static buffer serves every mesh and is overwritten on each call. It at least
            // doubles when it grows, so repeated small overruns don't reallocate every time.
            if (viewScratch.Length < mesh.VertCount)
                viewScratch = new Dunk98Vec3[Math.Max(mesh.VertCount, viewScratch.Length * 2)];

            raster.SetObjectTransform(objectToWorld);

            Dunk98Vec3[] view = viewScratch;
            for (int i = 0; i < mesh.VertCount; i++)
                view[i] = raster.ObjectToView(mesh.Verts[i]);

            Dunk98Mat3 objectToWorldR = objectToWorld.R;
            Dunk98Mat3 camAxes = raster.CameraAxes;
            for (int t = 0; t < mesh.TriCount; t++)
            {
                int flags = mesh.Flags[t];
                int ia = mesh.Indices[t * 3], ib = mesh.Indices[t * 3 + 1], ic = mesh.Indices[t * 3 + 2];

                Dunk98Vec3 normal = objectToWorldR.Mul(mesh.Normals[t]);
                if ((flags & 4) != 0)
                {
                    // The normal is brought into view space to be compared with corner a's view
                    // position. A non-negative dot drops the triangle, so edge-on triangles are
                    // dropped too.
                    if (Dunk98Vec3.Dot(camAxes.MulT(normal), view[ia]) >= 0f) continue;
                }

                // In Shade's 8.8 fixed point, 256 is full brightness. A two-sided face may be seen
                // from either side, so its normal is not used for light.
                int shade = (flags & 32) != 0 ? 256
                                              : Dunk98Light.ShadeFor(normal);
                int texSlot = mesh.TextureSlots[t];
                FatalFightTexture tex = texSlot >= 0 && textures != null ? textures[texSlot] : null;
                int u = t * 6;  // uv pairs are stored per triangle corner
                raster.TriangleView(view[ia], view[ib], view[ic],
                    mesh.Uvs[u], mesh.Uvs[u + 1], mesh.Uvs[u + 2], mesh.Uvs[u + 3], mesh.Uvs[u + 4], mesh.Uvs[u + 5],
                    tex, palette[mesh.Slots[t]], shade, flags & ~4);
            }
        }

        private static Dunk98Vec3[] viewScratch = new Dunk98Vec3[256];
    }
}
