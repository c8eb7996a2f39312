namespace InternetCafeIdle
{
    using UnityEngine;

    /// <summary>
    /// Colors for one team's kit. ShortsTrim also colors the end cap of each shorts leg, and Soles
    /// colors both the sole and the heel face of the shoe.
    /// </summary>
    public sealed class Dunk98Kit
    {
        public Color32 Jersey, Trim, Shorts, ShortsTrim, Socks, Shoes, Soles;
    }

    /// <summary>
    /// A low-poly player built from lofted rings, one mesh per body part, each drawn at
    /// its skeleton bone. Limb meshes are shared by the left and right sides.
    /// </summary>
    public sealed class Dunk98PlayerModel
    {
        /// <summary>
        /// Only HairFlatTop changes the head's shape. HairShaved changes only the hair color, and
        /// any other value builds the short head.
        /// </summary>
        public const int HairShort = 0;
        public const int HairShaved = 1;
        public const int HairFlatTop = 2;

        public readonly float Scale;
        public readonly int TriangleCount;
        // The head is drawn at this scale when big heads are on; the copy is built on first use.
        public const float BigHeadScale = 2f;
        /// <summary>
        /// This is copied from head after the constructor's Scale pass, so the big head ends up at
        /// Scale * BigHeadScale.
        /// </summary>
        private Dunk98Mesh bigHead;
        private readonly Dunk98Mesh pelvis = new Dunk98Mesh();
        private readonly Dunk98Mesh torso = new Dunk98Mesh();
        private readonly Dunk98Mesh head = new Dunk98Mesh();
        private readonly Dunk98Mesh upperArm = new Dunk98Mesh();
        private readonly Dunk98Mesh forearm = new Dunk98Mesh();
        private readonly Dunk98Mesh hand = new Dunk98Mesh();
        private readonly Dunk98Mesh thigh = new Dunk98Mesh();
        private readonly Dunk98Mesh shin = new Dunk98Mesh();
        private readonly Dunk98Mesh foot = new Dunk98Mesh();
        private readonly Dunk98Texture numberTexture;

        public Dunk98PlayerModel(Dunk98Kit kit, Color32 skin, Color32 hair, int number,
                                 float scale, int hairStyle)
        {
            Scale = scale;

            // The jersey number, drawn in the trim color on a jersey-colored texture that
            // covers the torso's front and back faces.
            numberTexture = new Dunk98Texture(16, 16);
            numberTexture.Fill(kit.Jersey);
            // Integer division centers the number: a 7-wide number gets an offset of (16 - 7) / 2
            // = 4.
            int textWidth = Dunk98Font.NumberWidth(number, 1, 1);
            Dunk98Font.DrawNumber(numberTexture.Pixels, 16, 16,
                (16 - textWidth) / 2, 3, number, 1, kit.Trim, 1, 1);

            // A darker skin tone for the neck and hands; shaved heads get an even darker
            // skin tone as their hair color.
            Color32 skinDark = Dunk98ArenaTextures.Scale(skin, 0.86f);
            Color32 hairColor = hairStyle == HairShaved ? Dunk98ArenaTextures.Scale(skin, 0.62f) : hair;

            // pelvis: shorts with trim down the sides and a trim-colored top.
            Loft(pelvis, true,
                new[] { -0.11f, 0.14f },
                new[] { 0.178f, 0.155f }, new[] { 0.122f, 0.106f }, new[] { -0.005f, 0f },
                (band, face) => (face == 3 || face == 7) ? kit.ShortsTrim : kit.Shorts, null,
                kit.ShortsTrim, false, Dunk98Texture.Clear);

            // torso: trim at the waist sides and the shoulders, the number front and back.
            Loft(torso, true,
                new[] { -0.02f, 0.3f, 0.46f },
                new[] { 0.148f, 0.176f, 0.165f }, new[] { 0.102f, 0.126f, 0.108f }, new[] { 0f, 0.008f, -0.012f },
                (band, face) => band == 0 && (face == 3 || face == 7) ? kit.Trim
                    : (band == 1 && (face == 0 || face == 2 || face == 4 || face == 6) ? kit.Trim : kit.Jersey),
                (band, face) => (face == 1 || face == 5) ? numberTexture : null,
                kit.Jersey, false, Dunk98Texture.Clear);

            // head: a neck tube, then the head itself with its hair.
            Loft(head, false,
                new[] { -0.03f, 0.1f },
                new[] { 0.05f, 0.048f },
                new[] { 0.054f, 0.05f },
                new[] { 0f, 0.004f },
                (band, face) => skinDark, null, Dunk98Texture.Clear, false, Dunk98Texture.Clear);
            // The flat top adds a fourth level at 0.36, above the short head's top at 0.29.
            // HeadColor colors the extra band all hair.
            if (hairStyle == HairFlatTop)
            {
                Loft(head, true,
                    new[] { 0.08f, 0.17f, 0.285f, 0.36f },
                    new[] { 0.062f, 0.092f, 0.086f, 0.08f }, new[] { 0.072f, 0.104f, 0.098f, 0.09f },
                    new[] { 0.014f, 0.004f, -0.006f, -0.008f }, (band, face) => HeadColor(band, face, skin, hairColor),
                    null,
                    hairColor, false, Dunk98Texture.Clear);
            }
            else
            {
                Loft(head, true,
                    new[] { 0.08f, 0.17f, 0.29f },
                    new[] { 0.062f, 0.092f, 0.085f }, new[] { 0.072f, 0.104f, 0.098f },
                    new[] { 0.014f, 0.004f, -0.006f }, (band, face) => HeadColor(band, face, skin, hairColor),
                    null,
                    hairColor, false, Dunk98Texture.Clear);
            }

            // Four-sided limb tubes, drawn once per side, each closed at its lower end.
            Loft(upperArm, false,
                new[] { 0.045f, -0.345f },
                new[] { 0.064f, 0.046f }, new[] { 0.068f, 0.05f }, new[] { 0f, 0f },
                (band, face) => skin, null, Dunk98Texture.Clear, true, skin);
            Loft(forearm, false,
                new[] { 0.03f, -0.31f },
                new[] { 0.047f, 0.036f }, new[] { 0.05f, 0.037f }, new[] { 0f, 0f },
                (band, face) => skin, null, Dunk98Texture.Clear, true, skin);
            Loft(hand, false,
                new[] { 0.015f, -0.175f },
                new[] { 0.026f, 0.022f }, new[] { 0.048f, 0.042f }, new[] { 0f, 0.01f },
                (band, face) => skinDark, null, Dunk98Texture.Clear, true, skinDark);

            // The thigh mesh holds the shorts leg and the bare knee below it.
            Loft(thigh, false,
                new[] { 0.04f, -0.31f },
                new[] { 0.1f, 0.092f }, new[] { 0.106f, 0.097f }, new[] { 0f, 0.004f },
                (band, face) => kit.Shorts, null, Dunk98Texture.Clear, true, kit.ShortsTrim);
            // This second tube goes into the same thigh mesh. It starts at -0.29, inside the
            // shorts leg that ends at -0.31, so the two overlap rather than leave a gap.
            Loft(thigh, false,
                new[] { -0.29f, -0.5f },
                new[] { 0.062f, 0.055f }, new[] { 0.068f, 0.06f }, new[] { 0.004f, 0.01f },
                (band, face) => skin, null, Dunk98Texture.Clear, false, Dunk98Texture.Clear);
            // The shin is skin above and sock below.
            Loft(shin, false,
                new[] { 0.03f, -0.3f, -0.5f },
                new[] { 0.06f, 0.046f, 0.043f }, new[] { 0.07f, 0.052f, 0.047f }, new[] { -0.006f, 0f, 0f },
                (band, face) => band == 0 ? skin : kit.Socks, null, Dunk98Texture.Clear, false, Dunk98Texture.Clear);
            BuildShoe(foot, kit);

            // Normals were computed from the unscaled vertices, and a uniform positive scale keeps
            // their directions, so only vertices change. Scales within 1e-4 of 1 skip the pass.
            if (System.Math.Abs(scale - 1f) > 1e-4f)
            {
                Dunk98Mesh[] parts = new[] { pelvis, torso, head, upperArm, forearm, hand, thigh, shin, foot };
                foreach (Dunk98Mesh mesh in parts)
                    for (int v = 0; v < mesh.VertCount; v++)
                        mesh.Verts[v] = mesh.Verts[v] * scale;
            }

            // Limb meshes count twice because Draw uses each one for both sides. A one-band limb
            // tube with a four-sided cap is 8 + 2 = 10 triangles, and the shoe's six quads are 12.
            TriangleCount = pelvis.TriCount + torso.TriCount + head.TriCount + 2 *
                (upperArm.TriCount + forearm.TriCount + hand.TriCount + thigh.TriCount + shin.TriCount + foot.TriCount);
        }

        private static Color32 HeadColor(int band, int face, Color32 skin, Color32 hair)
        {
            // Faces 0..2 are the front of the octagon ring, faces 4..6 the back.
            bool faceFront = face == 0 || face == 1 || face == 2;
            bool faceBack = face == 4 || face == 5 || face == 6;
            // The top band is all hair, the middle band hair except the face, the lowest
            // band hair only at the back.
            if (band >= 2) return hair;
            if (band == 1) return faceFront ? skin : hair;
            return faceBack ? hair : skin;
        }

        /// <summary>
        /// These corners match the foot constants in Dunk98Pose: heel z at -Heel, toe z at ToeTip,
        /// sole y at -AnkleHeight under the heel and -ToeTipDepth under the toe. Keep them in step.
        /// </summary>
        private static void BuildShoe(Dunk98Mesh mesh, Dunk98Kit kit)
        {
            // Sole corners: heel behind the ankle pivot, toe ahead of it.
            Dunk98Vec3 bl = new Dunk98Vec3(-0.054f, -0.090f, -0.075f);
            Dunk98Vec3 br = new Dunk98Vec3(0.054f, -0.090f, -0.075f);
            Dunk98Vec3 fl = new Dunk98Vec3(-0.048f, -0.075f, 0.215f);
            Dunk98Vec3 fr = new Dunk98Vec3(0.048f, -0.075f, 0.215f);
            // Upper corners: high at the ankle, low over the toe.
            Dunk98Vec3 ul = new Dunk98Vec3(-0.050f, +0.060f, -0.070f);
            Dunk98Vec3 ur = new Dunk98Vec3(0.050f, +0.060f, -0.070f);
            Dunk98Vec3 tl = new Dunk98Vec3(-0.044f, -0.035f, 0.215f);
            Dunk98Vec3 tr = new Dunk98Vec3(0.044f, -0.035f, 0.215f);
            Dunk98Vec3 inside = new Dunk98Vec3(0f, -0.040f, 0.060f);
            // 7 includes bit 4, so Dunk98Mesh.Draw culls these faces when they turn away from the
            // camera; Loft and AddCap use the same flags.
            int flags = 7;

            mesh.AddQuad(bl, br, fr, fl, inside, kit.Soles, flags);
            mesh.AddQuad(ul, ur, tr, tl, inside, kit.Shoes, flags);
            mesh.AddQuad(bl, fl, tl, ul, inside, kit.Shoes, flags);
            mesh.AddQuad(br, fr, tr, ur, inside, kit.Shoes, flags);
            mesh.AddQuad(fl, fr, tr, tl, inside, kit.Shoes, flags);
            mesh.AddQuad(bl, br, ur, ul, inside, kit.Soles, flags);
        }

        // Rings joined level by level, each with its own width, depth, and forward
        // offset; adjacent levels stitch into quads colored or textured per band and
        // face, with an optional cap at the top and at the bottom.
        private static void Loft(Dunk98Mesh mesh, bool octagon, float[] ys, float[] ws, float[] ds, float[] zs,
                                 FaceColor color, FaceTexture texture, Color32 topCap,
                                 bool bottomCapOn, Color32 bottomCap)
        {
            int ringSize = octagon ? 8 : 4;
            int flags = 7;
            // ys needs at least one entry, and ws, ds and zs need at least as many. With a single
            // level no band is built, only caps.
            int last = ys.Length - 1;
            float top = ys[last];
            float bottom = ys[0];
            // The inside point lies on the loft's axis halfway between the band's two rings, so
            // every side quad faces outward.
            for (int level = 0; level + 1 < ys.Length; level++)
            {
                Dunk98Vec3 inside = new Dunk98Vec3(0f, (ys[level] + ys[level + 1]) * 0.5f,
                    (zs[level] + zs[level + 1]) * 0.5f);
                for (int f = 0; f < ringSize; f++)
                {
                    Dunk98Vec3 p0 = RingPoint(octagon, f, ys[level], ws[level], ds[level], zs[level]);
                    Dunk98Vec3 p1 = RingPoint(octagon, (f + 1) % ringSize, ys[level], ws[level], ds[level], zs[level]);
                    Dunk98Vec3 p2 = RingPoint(octagon, (f + 1) % ringSize, ys[level + 1], ws[level + 1], ds[level + 1], zs[level + 1]);
                    Dunk98Vec3 p3 = RingPoint(octagon, f, ys[level + 1], ws[level + 1], ds[level + 1], zs[level + 1]);
                    // With no texture callback, or a null result from it, the face gets its flat
                    // color.
                    Dunk98Texture face = texture != null ? texture(level, f) : null;
                    if (face == null)
                    {
                        mesh.AddQuad(p0, p1, p2, p3, inside, color(level, f), flags);
                    }
                    else
                    {
                        // The texture spans the face's full width and the loft's full height.
                        float right = face.Width - 0.01f;
                        float down = face.Height - 0.01f;
                        // Texture coordinates are in texels, with v = 0 at the loft's top. For the
                        // torso (top 0.46, bottom -0.02, down 15.99) the lower band runs v 15.99
                        // to 5.33 and the upper band 5.33 to 0. Top and bottom must differ.
                        float vTop = (top - ys[level]) / (top - bottom) * down;
                        float vDown = (top - ys[level + 1]) / (top - bottom) * down;
                        mesh.AddQuadTex(p0, p1, p2, p3, inside, Dunk98Texture.Rgb(255, 255, 255), face,
                            0f, vTop, right, vTop, right, vDown, 0f, vDown, flags | 16,
                            256);
                    }
                }
            }

            // A zero-alpha top color builds no cap. The inside point one unit below the last ring
            // makes the cap face up.
            if (topCap.a != 0)
            {
                AddCap(mesh, octagon, ys[last], ws[last], ds[last], zs[last],
                    new Dunk98Vec3(0, ys[last] - 1f, zs[last]), topCap);
            }

            // The inside point one unit above the lowest ring makes this cap face down.
            if (bottomCapOn)
            {
                int low = ys[last] < ys[0] ? last : 0;
                AddCap(mesh, octagon, ys[low], ws[low], ds[low], zs[low],
                    new Dunk98Vec3(0, ys[low] + 1f, zs[low]), bottomCap);
            }
        }

        /// <summary>
        /// A fan of ringSize - 2 triangles from ring point 0: two for four sides, six for an
        /// octagon. Each triangle adds three new vertices.
        /// </summary>
        private static void AddCap(Dunk98Mesh mesh, bool octagon, float y, float w, float d, float z,
                                   Dunk98Vec3 inside, Color32 color)
        {
            int ringSize = octagon ? 8 : 4;
            Dunk98Vec3 apex = RingPoint(octagon, 0, y, w, d, z);
            int flags = 7;
            for (int f = 1; f + 1 < ringSize; f++)
            {
                Dunk98Vec3 a = RingPoint(octagon, f, y, w, d, z);
                Dunk98Vec3 b = RingPoint(octagon, f + 1, y, w, d, z);
                // This normal only picks the winding; AddTri computes the stored normal from the
                // chosen order.
                Dunk98Vec3 normal = Dunk98Vec3.Cross(a - apex, b - apex);
                int v0 = mesh.AddVert(apex), v1 = mesh.AddVert(a), v2 = mesh.AddVert(b);
                if (Dunk98Vec3.Dot(normal, apex - inside) >= 0f)
                    mesh.AddTri(v0, v1, v2, color, flags);
                else
                    mesh.AddTri(v0, v2, v1, color, flags);
            }
        }

        /// <summary>
        /// +z is front. Octagon faces 1 and 5 are the flat front and back, 3 and 7 the sides at x =
        /// -w and +w, and 0, 2, 4 and 6 the corners. Four-sided faces run front, -x side, back, +x
        /// side.
        /// </summary>
        private static Dunk98Vec3 RingPoint(bool octagon, int index, float y, float w, float d, float z)
        {
            if (octagon)
            {
                switch (index)
                {
                    case 0: return new Dunk98Vec3(w, y, 0.42f * d + z);
                    case 1: return new Dunk98Vec3(0.5f * w, y, d + z);
                    case 2: return new Dunk98Vec3(-0.5f * w, y, d + z);
                    case 3: return new Dunk98Vec3(-w, y, 0.42f * d + z);
                    case 4: return new Dunk98Vec3(-w, y, -0.42f * d + z);
                    case 5: return new Dunk98Vec3(-0.5f * w, y, -d + z);
                    case 6: return new Dunk98Vec3(0.5f * w, y, -d + z);
                    default: return new Dunk98Vec3(w, y, -0.42f * d + z);
                }
            }

            switch (index)
            {
                case 0: return new Dunk98Vec3(w, y, d + z);
                case 1: return new Dunk98Vec3(-w, y, d + z);
                case 2: return new Dunk98Vec3(-w, y, -d + z);
                default: return new Dunk98Vec3(w, y, -d + z);
            }
        }

        private delegate Color32 FaceColor(int band, int face);
        private delegate Dunk98Texture FaceTexture(int band, int face);

        public void Draw(Dunk98Raster raster, Dunk98Skeleton skeleton, bool bigHeads = false)
        {
            Dunk98Xform[] matrices = skeleton.Bones;

            // Bone order: pelvis, torso, head, one arm (3..5), the other arm (6..8),
            // one leg (9..11), the other leg (12..14).
            Dunk98Mesh.Draw(raster, pelvis, matrices[0]);
            Dunk98Mesh.Draw(raster, torso, matrices[1]);
            Dunk98Mesh.Draw(raster, bigHeads ? bigHead ?? (bigHead = head.ScaledCopy(BigHeadScale)) : head,
                matrices[2]);
            Dunk98Mesh.Draw(raster, thigh, matrices[9]);
            Dunk98Mesh.Draw(raster, thigh, matrices[12]);
            Dunk98Mesh.Draw(raster, shin, matrices[10]);
            Dunk98Mesh.Draw(raster, shin, matrices[13]);
            Dunk98Mesh.Draw(raster, foot, matrices[11]);
            Dunk98Mesh.Draw(raster, foot, matrices[14]);
            Dunk98Mesh.Draw(raster, upperArm, matrices[3]);
            Dunk98Mesh.Draw(raster, forearm, matrices[4]);
            Dunk98Mesh.Draw(raster, hand, matrices[5]);
            Dunk98Mesh.Draw(raster, upperArm, matrices[6]);
            Dunk98Mesh.Draw(raster, forearm, matrices[7]);
            Dunk98Mesh.Draw(raster, hand, matrices[8]);
        }
    }
}
