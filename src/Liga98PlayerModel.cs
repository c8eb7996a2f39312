/*
 * Builds a low-poly footballer once, at construction, from separate meshes for each body part,
 * then draws them on a skeleton's bones. The constructor lofts each part through Loft, which
 * places ring corners with RingPoint and closes the ends with AddCap. Per-face colours come from
 * small delegates that receive the band and face index. All vertices are then shrunk by BodyScale.
 * TriangleCount counts limb meshes twice, because Draw renders each limb mesh on both a left and a
 * right bone. Draw builds an enlarged head copy lazily on its first big-head call and keeps it in
 * bigHead.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class Liga98PlayerModel
    {
        public const float BodyScale = 0.9f;
        public const float BigHeadScale = 2f;

        /// <summary>
        /// Triangles drawn per player: pelvis, torso and head once, each limb part twice.
        /// </summary>
        public readonly int TriangleCount;

        /// <summary>
        /// Stays null until Draw is first called with bigHeads true. It is copied from head, which
        /// has already been scaled by BodyScale.
        /// </summary>
        private Dunk98Mesh bigHead;
        /// <summary>
        /// These meshes are shared by both sides of the body; Draw places the same arm and leg
        /// meshes on two bones.
        /// </summary>
        private readonly Dunk98Mesh pelvis = new Dunk98Mesh();
        private readonly Dunk98Mesh torso = new Dunk98Mesh();
        private readonly Dunk98Mesh head = new Dunk98Mesh();
        private readonly Dunk98Mesh upperArm = new Dunk98Mesh();
        private readonly Dunk98Mesh forearm = new Dunk98Mesh();
        private readonly Dunk98Mesh hand = new Dunk98Mesh();
        private readonly Dunk98Mesh thigh = new Dunk98Mesh();
        private readonly Dunk98Mesh shin = new Dunk98Mesh();
        private readonly Dunk98Mesh foot = new Dunk98Mesh();

        public Liga98PlayerModel(Liga98Kit kit, Color32 skin, Color32 hair, int number, bool keeper)
        {
            // Neck and bare hands use 86% of the skin colour, e.g. a red channel of 200 becomes
            // 172.
            var skinDark = Scale(skin, 0.86f);
            // A fully transparent stripe colour means a plain shirt.
            bool striped = kit.Stripes.a != 0;

            float[] legs = new float[] { -0.11f, 0.14f };
            float[] legW = new float[] { 0.176f, 0.156f };
            float[] legD = new float[] { 0.118f, 0.104f };
            float[] legZ = new float[] { -0.004f, 0f };
            // One band between y -0.11 and 0.14. Ring 0 is lowest, so the shorts-coloured top cap
            // goes on the 0.14 ring and the bottom stays open.
            Loft(pelvis, true, legs, legW, legD, legZ,
                (b, f) => kit.Shorts, kit.Shorts, false, Liga98Palette.Clear);

            // 16px shirt art on the back.
            float[] torsoY = new float[] { -0.03f, 0.3f, 0.45f };
            float[] torsoW = new float[] { 0.15f, 0.172f, 0.16f };
            float[] torsoD = new float[] { 0.1f, 0.118f, 0.1f };
            float[] torsoZ = new float[] { 0f, 0.006f, -0.01f };
            // Face k spans ring corners k and k+1. Odd faces are the flat front (+z), back (−z)
            // and two sides (±x), so stripes land there, and the diagonal faces keep the shirt
            // colour.
            Loft(torso, true, torsoY, torsoW, torsoD, torsoZ,
                (b, f) => striped && (f == 1 || f == 3 || f == 5 || f == 7) ? kit.Stripes : kit.Shirt,
                kit.Shirt, false,
                Liga98Palette.Clear);
            // The shirt colour is passed as the number art's background only for striped kits.
            var jerseyBack = Liga98Art.BackNumber(number, kit.Number, striped ? kit.Shirt : Liga98Palette.Clear);
            float backZ = -0.121f;
            // The panel sits at z -0.121, behind every back face of the torso (the deepest, at y
            // 0.3, is at -0.118 + 0.006 = -0.112), so it is not buried inside the shirt. The
            // origin-side point (0, 0.2, 0) lies inside the torso, and the UVs span the full
            // 16-pixel art.
            torso.AddQuadTex(new Dunk98Vec3(-0.105f, 0.4f, backZ), new Dunk98Vec3(0.105f, 0.4f, backZ),
                new Dunk98Vec3(0.105f, 0.07f, backZ), new Dunk98Vec3(-0.105f, 0.07f, backZ),
                new Dunk98Vec3(0f, 0.2f, 0f), new Color32(255, 255, 255, 255), jerseyBack,
                0f, 0f, 15.99f, 0f, 15.99f, 15.99f, 0f, 15.99f, 23, 256);

            // Neck: a four-sided tube with no caps, since both cap colours are Clear.
            Loft(head, false,
                new float[] { -0.03f, 0.09f }, new float[] { 0.048f, 0.046f }, new float[] { 0.05f, 0.048f },
                new float[] { 0f, 0.004f }, (b, f) => skinDark, Liga98Palette.Clear, false, Liga98Palette.Clear);
            float[] headY = new float[] { 0.08f, 0.17f, 0.29f };
            float[] headW = new float[] { 0.062f, 0.09f, 0.084f };
            float[] headD = new float[] { 0.072f, 0.102f, 0.096f };
            float[] headZ = new float[] { 0.012f, 0.004f, -0.006f };
            // Skull: two octagonal bands, with a hair-coloured cap on the y 0.29 ring.
            Loft(head, true, headY, headW, headD, headZ,
                (b, f) => HeadColor(b, f, skin, hair), hair, false, Liga98Palette.Clear);

            UnityEngine.Color32 sleeve = kit.Shirt;
            // The rings run downward from 0.045 to -0.345, so the last ring is the lowest and
            // receives the bottom cap. Band 0 is always sleeve; band 1 is bare skin except on
            // keepers.
            Loft(upperArm, false,
                new float[] { 0.045f, -0.16f, -0.345f }, new float[] { 0.068f, 0.062f, 0.046f },
                new float[] { 0.07f, 0.064f, 0.05f }, new float[] { 0f, 0f, 0f },
                (b, f) => b == 0 || keeper ? sleeve : skin, sleeve, true, keeper ? sleeve : skin);
            Loft(forearm, false, new float[] { 0.03f, -0.31f }, new float[] { 0.047f, 0.036f },
                new float[] { 0.05f, 0.037f }, new float[] { 0f, 0f },
                (b, f) => keeper ? sleeve : skin, Liga98Palette.Clear, true, keeper ? sleeve : skin);
            Color32 handColor = keeper ? Liga98Palette.Glove : skinDark;
            // Keeper gloves are 25% wider and deeper, e.g. a width of 0.026 becomes 0.0325.
            float gloveScale = keeper ? 1.25f : 1f;
            Loft(hand, false,
                new float[] { 0.015f, -0.175f }, new float[] { 0.026f * gloveScale, 0.022f * gloveScale },
                new float[] { 0.048f * gloveScale, 0.042f * gloveScale }, new float[] { 0f, 0.01f },
                (b, f) => handColor, handColor, true, handColor);

            // The thigh mesh gets two lofts: a shorts-coloured section down to -0.25, then bare
            // skin from -0.25 to -0.5.
            Loft(thigh, false, new float[] { 0.04f, -0.25f }, new float[] { 0.098f, 0.088f },
                new float[] { 0.104f, 0.094f }, new float[] { 0f, 0.004f },
                (b, f) => kit.Shorts, Liga98Palette.Clear, true, kit.Shorts);
            Loft(thigh, false, new float[] { -0.25f, -0.5f }, new float[] { 0.062f, 0.055f },
                new float[] { 0.068f, 0.06f }, new float[] { 0.004f, 0.01f },
                (b, f) => skin, Liga98Palette.Clear, false, Liga98Palette.Clear);
            // Sock tube from 0.03 down to -0.5, with no caps.
            Loft(shin, false, new float[] { 0.03f, -0.04f, -0.5f }, new float[] { 0.062f, 0.058f, 0.043f },
                new float[] { 0.072f, 0.066f, 0.047f }, new float[] { -0.006f, -0.004f, 0f },
                (b, f) => kit.Socks, Liga98Palette.Clear, false, Liga98Palette.Clear);
            // Each mesh is built before the vertex scaling below, so the boot is shrunk along with
            // everything else.
            BuildBoot(foot);

            // Scaling runs after every part, including the back-number quad, has been added, so
            // all parts keep their relative fit. For example, the torso's top ring at 0.45 ends at
            // 0.405.
            foreach (var mesh in new[] { pelvis, torso, head, upperArm, forearm, hand, thigh, shin, foot })
            {
                for (int i = 0; i < mesh.VertCount; i++)
                {
                    mesh.Verts[i] = mesh.Verts[i] * BodyScale;
                }
            }
            TriangleCount = pelvis.TriCount + torso.TriCount + head.TriCount
                + 2 * (upperArm.TriCount + forearm.TriCount + hand.TriCount + thigh.TriCount
                + shin.TriCount + foot.TriCount);
        }

        /// <summary>
        /// Each channel is truncated toward zero and capped at 255 for factors above 1, e.g. 200 ×
        /// 1.5 gives 255. Alpha is left unchanged.
        /// </summary>
        public static Color32 Scale(Color32 c, float f)
        {
            return new Color32((byte)Math.Min(255, (int)(c.r * f)), (byte)Math.Min(255, (int)(c.g * f)),
                (byte)Math.Min(255, (int)(c.b * f)), c.a);
        }

        // Upper band: front faces skin, the rest hair. Lower band: side faces hair, the rest skin.
        private static Color32 HeadColor(int band, int face, Color32 skin, Color32 hair)
        {
            // Faces 0–2 lie on the +z half of the ring, and faces 4–6 on the −z half.
            bool front = face == 0 || face == 1 || face == 2;
            bool side = face == 4 || face == 5 || face == 6;
            if (band >= 1) return front ? skin : hair;
            return side ? hair : skin;
        }

        /// <summary>
        /// A box with its heel at z -0.07 and its toe at 0.21, using the same quad call Loft uses.
        /// The shared point 'inside' lies within the box, so it is passed as the interior reference
        /// for every face. Only the bottom quad uses the sole colour.
        /// </summary>
        private static void BuildBoot(Dunk98Mesh mesh)
        {
            var a = new Dunk98Vec3(-0.05f, -0.09f, -0.07f);
            var b = new Dunk98Vec3(0.05f, -0.09f, -0.07f);
            var c = new Dunk98Vec3(-0.045f, -0.08f, 0.21f);
            var d = new Dunk98Vec3(0.045f, -0.08f, 0.21f);
            var e = new Dunk98Vec3(-0.048f, 0.03f, -0.065f);
            var f = new Dunk98Vec3(0.048f, 0.03f, -0.065f);
            var g = new Dunk98Vec3(-0.04f, -0.04f, 0.21f);
            var h = new Dunk98Vec3(0.04f, -0.04f, 0.21f);
            var inside = new Dunk98Vec3(0f, -0.04f, 0.06f);
            int region = 7;
            mesh.AddQuad(a, b, d, c, inside, Liga98Palette.BootSole, region);
            mesh.AddQuad(e, f, h, g, inside, Liga98Palette.Boot, region);
            mesh.AddQuad(a, c, g, e, inside, Liga98Palette.Boot, region);
            mesh.AddQuad(b, d, h, f, inside, Liga98Palette.Boot, region);
            mesh.AddQuad(c, d, h, g, inside, Liga98Palette.Boot, region);
            mesh.AddQuad(a, b, f, e, inside, Liga98Palette.Boot, region);
        }

        private delegate Color32 FaceColor(int band, int face);

        private static void Loft(Dunk98Mesh mesh, bool octagon, float[] ys, float[] ws, float[] ds, float[] zs,
            FaceColor color, Color32 topCap, bool bottomCapOn, Color32 bottomCap)
        {
            // Octagon rings have eight faces per band; otherwise four.
            int sides = octagon ? 8 : 4;
            int region = 7;
            // Adjacent rings form one band each, so N rings give N-1 bands and a single ring gives
            // none.
            for (int band = 0; band + 1 < ys.Length; band++)
            {
                // The band's midpoint is passed as the interior reference for its faces.
                var bandCenter = new Dunk98Vec3(0f, (ys[band] + ys[band + 1]) * 0.5f, (zs[band] + zs[band + 1]) * 0.5f);
                for (int side = 0; side < sides; side++)
                {
                    Dunk98Vec3 p00 = RingPoint(octagon, side, ys[band], ws[band], ds[band], zs[band]);
                    // Wraps around, so the last face joins the last corner back to corner 0.
                    Dunk98Vec3 p01 = RingPoint(octagon, (side + 1) % sides, ys[band], ws[band], ds[band], zs[band]);
                    Dunk98Vec3 p11 = RingPoint(octagon, (side + 1) % sides, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1]);
                    Dunk98Vec3 p10 = RingPoint(octagon, side, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1]);
                    mesh.AddQuad(p00, p01, p11, p10, bandCenter, color(band, side), region);
                }
            }
            // Limbs list their rings top to bottom, so each cap goes on the highest or lowest ring.
            int last = ys.Length - 1;
            // Picks whichever end ring is lower. For the upper arm (0.045 → -0.345), low is 2 and
            // high is 0; for the pelvis, low is 0 and high is 1.
            int low = ys[last] < ys[0] ? last : 0;
            int high = last - low;
            if (topCap.a != 0)
            {
                // The reference point lies one unit below the top ring, so AddCap winds the cap
                // away from it, facing upward.
                AddCap(mesh, octagon, ys[high], ws[high], ds[high], zs[high], new Dunk98Vec3(0f, ys[high] - 1f, zs[high]), topCap);
            }
            // The bottom cap needs both the flag and a non-transparent colour; the top cap needs
            // only the colour.
            if (bottomCapOn && bottomCap.a != 0)
            {
                AddCap(mesh, octagon, ys[low], ws[low], ds[low], zs[low], new Dunk98Vec3(0f, ys[low] + 1f, zs[low]), bottomCap);
            }
        }

        private static void AddCap(Dunk98Mesh mesh, bool octagon, float y, float w, float d, float z,
            Dunk98Vec3 inside, Color32 color)
        {
            int sides = octagon ? 8 : 4;
            int capRegion = 7;
            // Fans from corner 0 across corners 1 to sides-1, giving six triangles for an octagon
            // and two for a quad.
            Dunk98Vec3 center = RingPoint(octagon, 0, y, w, d, z);
            for (int side = 1; side + 1 < sides; side++)
            {
                Dunk98Vec3 a = RingPoint(octagon, side, y, w, d, z);
                Dunk98Vec3 b = RingPoint(octagon, side + 1, y, w, d, z);
                // Every triangle gets three fresh vertices; none are shared with the walls.
                Dunk98Vec3 normal = Dunk98Vec3.Cross(a - center, b - center);
                int ci = mesh.AddVert(center);
                int ai = mesh.AddVert(a);
                int bi = mesh.AddVert(b);
                // If the fan normal points away from the reference point the winding is kept;
                // otherwise two corners are swapped so it faces outward.
                if (Dunk98Vec3.Dot(normal, center - inside) >= 0f)
                {
                    mesh.AddTri(ci, ai, bi, color, capRegion);
                }
                else
                {
                    mesh.AddTri(ci, bi, ai, color, capRegion);
                }
            }
        }

        /// <summary>
        /// Octagon corners sit at ±w and ±0.5w across and ±0.42d and ±d in depth, all shifted by z.
        /// They run from +x through +z (front) to −x and then −z, and any index above the last case
        /// falls to the default corner.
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

        /// <summary>
        /// Bone layout: 0 pelvis, 1 torso, 2 head, 3–5 and 6–8 the two arms, 9–11 and 12–14 the two
        /// legs. A skeleton must supply at least 15 bones.
        /// </summary>
        public void Draw(Dunk98Raster raster, Dunk98Skeleton skeleton, bool bigHeads = false)
        {
            Dunk98Xform[] pose = skeleton.Bones;
            Dunk98Mesh.Draw(raster, pelvis, pose[0]);
            Dunk98Mesh.Draw(raster, torso, pose[1]);
            // The enlarged copy is made once and reused afterwards; draws with bigHeads false keep
            // using the normal head.
            Dunk98Mesh.Draw(raster, bigHeads ? bigHead ?? (bigHead = head.ScaledCopy(BigHeadScale)) : head, pose[2]);
            Dunk98Mesh.Draw(raster, thigh, pose[9]);
            Dunk98Mesh.Draw(raster, thigh, pose[12]);
            Dunk98Mesh.Draw(raster, shin, pose[10]);
            Dunk98Mesh.Draw(raster, shin, pose[13]);
            Dunk98Mesh.Draw(raster, foot, pose[11]);
            Dunk98Mesh.Draw(raster, foot, pose[14]);
            Dunk98Mesh.Draw(raster, upperArm, pose[3]);
            Dunk98Mesh.Draw(raster, forearm, pose[4]);
            Dunk98Mesh.Draw(raster, hand, pose[5]);
            Dunk98Mesh.Draw(raster, upperArm, pose[6]);
            Dunk98Mesh.Draw(raster, forearm, pose[7]);
            Dunk98Mesh.Draw(raster, hand, pose[8]);
        }
    }
}
