/*
 * Builds one complete fighter definition in code. Create sizes a body, builds the mesh model and
 * palettes from it, then fills the definition with every movement and attack clip. Each clip is
 * made of poses that begin as copies of Stance, CrouchPose, AirPose or Lying and are then changed
 * through small setter helpers. Clips record keys at integer ticks, along with hit boxes, hurt
 * boxes and timing events. Several helpers pose the one shared Scratch skeleton, so a solved
 * skeleton holds only until the next solve. The throw and thrown clips share ThrowTicks with the
 * public per-tick ThrowVictim tables.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // The Hollin fighter: body proportions, model, palettes and textures, the
    // stance and every clip with its hit and hurt boxes.
    //
    // Coordinate reminder: +y up, +x toward the opponent.
    public static class FatalFightFighterHollin
    {
        // Colour slots of each palette.
        public const int Robe = 0;
        public const int Cowl = 1;
        /// <summary>
        /// Slot 2 colours the whole foot, the lower thigh band and most of the upper one, and the
        /// unwrapped top band of the shin.
        /// </summary>
        public const int Trousers = 2;
        /// <summary>
        /// Slot 3 is the first colour of every wrap texture, and WrapLoft passes it together with
        /// WrapTexture, so plain and textured wrap share a base colour.
        /// </summary>
        public const int Wrap = 3;
        /// <summary>
        /// Slot 4 colours the upper pelvis band, which forms the belt ring, and the hanging strip
        /// drawn by RopeEnd.
        /// </summary>
        public const int Rope = 4;
        /// <summary>
        /// Slot 5 is the only colour the head loft's selector returns.
        /// </summary>
        public const int Skin = 5;
        /// <summary>
        /// Passed to the model builder as the number of colour slots. Each palette array in
        /// BuildModel holds exactly this many colours, in the slot order above, and every Loft
        /// selector returns one of these slot numbers.
        /// </summary>
        public const int SlotCount = 6;

        /// <summary>
        /// Index of the third palette registered in BuildModel, the one built from greenPalette and
        /// paired with texture set 2.
        /// </summary>
        public const int GateWardenPalette = 2;

        // Texture slots: the cloth wrap and the beading.
        public const int WrapTexture = 0;
        /// <summary>
        /// Index 1 in every texture set. ChestLoft passes it for its textured chest faces, while
        /// WrapTexture, index 0, goes to the wrapped bands in WrapLoft. The arrays handed to
        /// TextureSet must list the textures in this same order.
        /// </summary>
        public const int BeadTexture = 1;

        /// <summary>
        /// Length of both the Throw clip and the Thrown clip. It is also the number of entries in
        /// each ThrowVictim table, so the victim's per-tick offsets run exactly as long as the two
        /// clips. Changing it means resizing all three tables to match.
        /// </summary>
        public const int ThrowTicks = 14;

        /// <summary>
        /// Extra distance the rear foot trails behind its stance position in the Palm-Gale strike
        /// pose: -0.3 - 0.32 puts it at x = -0.62.
        /// </summary>
        public const float PalmGaleTravel = 0.32f;
        /// <summary>
        /// Ticks 3 and 4 are the slide and strike keys of the Palm-Gale clip. Across them the rear
        /// foot moves from its stance x of -0.3 to the trailing -0.62.
        /// </summary>
        public const int PalmGaleTravelFrom = 3;
        public const int PalmGaleTravelTo = 4;
        public const float CraneStepTravel = 0.70f;

        /// <summary>
        /// Jump sizes published next to the clips. With +x toward the opponent, the negative back
        /// travel points away from the opponent. The jump clips keep RootY at 0 through Tumble and
        /// carry height in PelvisY.
        /// </summary>
        public const float JumpApexHeight = 1.05f;
        public const float JumpForwardTravel = 1.5f;
        public const float JumpBackTravel = -1.3f;

        /// <summary>
        /// π/180. Tumble uses it to turn its pitch, given in degrees, into radians for Math.Sin and
        /// Math.Cos.
        /// </summary>
        private const float DegToRad = 0.017453292f;

        /// <summary>
        /// The body is built first because BuildModel and every clip builder read its lengths. The
        /// model must be in the definition before AddMoves runs, since GetUp and Thrown read
        /// def.Model to measure the posed mesh against the floor.
        /// </summary>
        public static FatalFightFighterDef Create()
        {
            FatalFightBody body = BuildBody();
            FatalFightModel model = BuildModel(body);
            FatalFightFighterDef def = new FatalFightFighterDef("hollin", "HOLLIN", model);
            AddMoves(def, body);
            AddAttacks(def, body);
            return def;
        }

        /// <summary>
        /// Starts from the standard proportions and overrides limb lengths and widths. BuildModel
        /// sizes the arm, fist and leg pieces from UpperArm, Forearm, Fist, Thigh and Shin, so
        /// changing these reshapes the mesh as well as the skeleton.
        /// </summary>
        public static FatalFightBody BuildBody()
        {
            // Standard supplies every value not overridden below. That includes AnkleHeight,
            // HeelBack, ToeFront, PelvisTop, ShoulderY and NeckY, which the model and FootAt read.
            FatalFightBody body = FatalFightBody.Standard();
            body.Shin = 0.47f;
            body.Thigh = 0.47f;
            body.HipHalfWidth = 0.085f;
            body.Abdomen = 0.21f;
            body.ShoulderHalfWidth = 0.175f;
            body.UpperArm = 0.30f;
            body.Forearm = 0.27f;
            body.Fist = 0.10f;
            body.FootHalfWidth = 0.042f;
            return body;
        }

        /// <summary>
        /// Piece numbers double as skeleton joint indices: MeshLow draws piece i with
        /// skeleton.Local[i]. The other helpers read 4 and 7 as shoulders and 10 and 13 as hips,
        /// with the elbow, knee and ankle at the next indices. Only the trunk and the right-side
        /// limbs are built here; the left side borrows the right meshes through Share.
        /// </summary>
        public static FatalFightModel BuildModel(FatalFightBody body)
        {
            FatalFightModelBuilder builder = new FatalFightModelBuilder(body, SlotCount);

            // Pelvis: the robe's skirt top, with the rope end hanging from it.
            FatalFightMesh pelvis = builder.Piece(0);
            // Three heights make two bands. The selector gives band 0 the robe slot and band 1 the
            // rope slot, so the upper ring reads as the rope belt above the skirt.
            FatalFightShapes.Loft(pelvis, 8,
                new float[] { -0.1f, -0.01f, body.PelvisTop + 0.01f },
                new float[] { 0.152f, 0.136f, 0.13f },
                new float[] { 0.116f, 0.1f, 0.095f },
                new float[] { 0.004f, 0f, 0f },
                null, (band, face) => band == 0 ? 0 : 4, -1, -1);
            // The hanging strip starts at the pelvis origin height, drops 0.15, and sits at z 0.06
            // and x 0.142 to 0.17.
            RopeEnd(pelvis, 0.15f, 0.06f);

            // Abdomen.
            FatalFightShapes.Loft(builder.Piece(1), 8,
                new float[] { -0.02f, body.Abdomen + 0.01f },
                new float[] { 0.124f, 0.142f },
                new float[] { 0.09f, 0.1f },
                new float[] { 0f, 0.006f },
                null, (band, face) => 0, -1, -1);

            // Chest, with the cowl lying over the back of the shoulders.
            FatalFightMesh chest = builder.Piece(2);
            // Four heights give three bands. ChestLoft textures part of the two lower bands and
            // colours the top band, from the shoulders to 0.03 above the neck, with the cowl slot.
            ChestLoft(chest,
                new float[] { -0.02f, 0.15f, body.ShoulderY, body.NeckY + 0.03f },
                new float[] { 0.142f, 0.178f, 0.168f, 0.09f },
                new float[] { 0.1f, 0.11f, 0.1f, 0.082f },
                new float[] { 0.006f, 0.012f, -0.006f, -0.03f });
            // A second, four-sided loft added to the same chest mesh, all in slot 1. Its z offsets
            // of -0.085 and -0.074 set it apart from the chest's own centre line.
            FatalFightShapes.Loft(chest, 4,
                new float[] { body.ShoulderY - 0.1f, body.NeckY + 0.05f },
                new float[] { 0.095f, 0.07f },
                new float[] { 0.024f, 0.034f },
                new float[] { -0.085f, -0.074f },
                null, (band, face) => 1, -1, -1);

            // Head.
            FatalFightShapes.Loft(builder.Piece(3), 8,
                new float[] { -0.02f, 0.075f, 0.17f, 0.255f },
                new float[] { 0.052f, 0.076f, 0.085f, 0.054f },
                new float[] { 0.058f, 0.088f, 0.1f, 0.066f },
                new float[] { 0f, 0.014f, 0.022f, -0.008f },
                null, (band, face) => 5, -1, 5);

            // Right arm: sleeve, wrapped forearm, hand.
            FatalFightShapes.Loft(builder.Piece(4), 6,
                new float[] { -body.UpperArm - 0.025f, 0.05f },
                new float[] { 0.062f, 0.054f },
                new float[] { 0.064f, 0.058f },
                new float[] { 0.004f, 0f },
                null, (band, face) => 0, -1, -1);
            // A single band from 0.01 down to -body.Forearm. Because firstWrapBand is 0 the whole
            // band is wrapped, so clothSlot 3 is never reached here, and new float[2] gives both
            // rings z = 0.
            WrapLoft(builder.Piece(5), 6,
                new float[] { 0.01f, -body.Forearm },
                new float[] { 0.045f, 0.034f },
                new float[] { 0.046f, 0.036f },
                new float[2], 0, 3);
            // The fist block hangs below the wrist joint, down to -body.Fist - 0.005, so its
            // length follows the body's Fist value.
            FatalFightShapes.Box(builder.Piece(6),
                new Dunk98Vec3(-0.04f, -body.Fist - 0.005f, -0.022f),
                new Dunk98Vec3(0.042f, 0f, 0.026f), 3, -1, 3);

            // Right leg: thigh, wrapped shin, foot.
            FatalFightShapes.Loft(builder.Piece(10), 6,
                new float[] { 0.07f, -0.34f, -body.Thigh - 0.01f },
                new float[] { 0.094f, 0.088f, 0.064f },
                new float[] { 0.104f, 0.102f, 0.068f },
                new float[] { 0f, 0.006f, 0f },
                null, (band, face) => band == 0 && face != 2 && face != 5 ? 0 : 2, -1, -1);
            // Two bands. Band 0 lies before firstWrapBand 1 and is plain trousers in slot 2; band
            // 1 runs down to 0.02 above the ankle and carries the wrap texture.
            WrapLoft(builder.Piece(11), 6,
                new float[] { 0.04f, -0.1f, -body.Shin + 0.02f },
                new float[] { 0.068f, 0.05f, 0.036f },
                new float[] { 0.072f, 0.054f, 0.04f },
                new float[] { 0f, -0.004f, -0.008f }, 1, 2);
            // The foot is sized from AnkleHeight, HeelBack, ToeFront and FootHalfWidth, the same
            // values FootAt uses when it pivots a foot about its toe or heel.
            BuildFoot(builder.Piece(12), body);

            // The left side reuses the right side's pieces.
            builder.Share(7, 4);
            builder.Share(8, 5);
            builder.Share(9, 6);
            builder.Share(13, 10);
            builder.Share(14, 11);
            builder.Share(15, 12);

            // Each palette gives one colour per slot, in the order Robe, Cowl, Trousers, Wrap,
            // Rope, Skin. The texture tables below read the Wrap and Robe entries from these
            // arrays by slot.
            Color32[] redPalette =
            {
                Rgb(150, 58, 36), Rgb(116, 42, 28), Rgb(70, 50, 36),
                Rgb(204, 190, 158), Rgb(150, 120, 74), Rgb(176, 124, 88),
            };
            Color32[] greyPalette =
            {
                Rgb(74, 74, 78), Rgb(56, 56, 60), Rgb(34, 32, 32),
                Rgb(192, 172, 128), Rgb(128, 70, 44), Rgb(168, 118, 84),
            };
            Color32[] greenPalette =
            {
                Rgb(150, 152, 140), Rgb(30, 52, 24), Rgb(24, 34, 20),
                Rgb(198, 226, 85), Rgb(84, 86, 78), Rgb(150, 126, 104),
            };
            // Palette indices 0, 1 and 2 line up with texture sets 0, 1 and 2 further down, and
            // the per-palette colour lists inside each texture table follow the same order.
            builder.Palette(0, redPalette);
            builder.Palette(1, greyPalette);
            builder.Palette(2, greenPalette);

            // Makes one texture per palette from the same eight rows of eight characters. The
            // legend "w#" has two characters, and each palette's colour array has two entries in
            // legend order, so both must grow together. The first colour is that palette's Wrap
            // colour, which keeps the texture's base matched to the plain wrap colour.
            FatalFightTexture[] wrapTextures = FatalFightTexture.FromRowsPerPalette(
                new string[]
                {
                    "##wwwwww",
                    "w##wwwww",
                    "ww##wwww",
                    "www##www",
                    "wwww##ww",
                    "wwwww##w",
                    "wwwwww##",
                    "#wwwwww#",
                },
                "w#",
                new Color32[][]
                {
                    new Color32[] { redPalette[3], Rgb(156, 138, 108) },
                    new Color32[] { greyPalette[3], Rgb(146, 126, 90) },
                    new Color32[] { greenPalette[3], Rgb(122, 173, 22) },
                },
                true);
            // Same scheme with a three-character legend and three colours per palette. Here the
            // base colour is each palette's Robe colour, the same slot ChestLoft uses for the
            // chest faces it leaves untextured.
            FatalFightTexture[] beadTextures = FatalFightTexture.FromRowsPerPalette(
                new string[]
                {
                    "rbrrrrbr",
                    "rdrrrrdr",
                    "rrbrrbrr",
                    "rrdrrdrr",
                    "rrrbdrrr",
                    "rrrrdrrr",
                    "rrrrrrrr",
                    "rrrrrrrr",
                },
                "rbd",
                new Color32[][]
                {
                    new Color32[] { redPalette[0], Rgb(170, 132, 86), Rgb(92, 56, 36) },
                    new Color32[] { greyPalette[0], Rgb(150, 104, 62), Rgb(100, 64, 38) },
                    new Color32[] { greenPalette[0], Rgb(198, 226, 85), Rgb(54, 80, 30) },
                },
                true);
            // Each set holds the wrap texture at WrapTexture (0) and the bead texture at
            // BeadTexture (1), with one set per palette index.
            builder.TextureSet(0, new FatalFightTexture[] { wrapTextures[0], beadTextures[0] });
            builder.TextureSet(1, new FatalFightTexture[] { wrapTextures[1], beadTextures[1] });
            builder.TextureSet(2, new FatalFightTexture[] { wrapTextures[2], beadTextures[2] });

            return builder.Build();
        }

        // An eight-sided loft whose lower front faces carry the bead texture.
        private static void ChestLoft(FatalFightMesh mesh, float[] ys, float[] ws, float[] ds, float[] zs)
        {
            // Texture columns for faces 0 to 2: face 0 spans u 0–2, face 1 spans 2–6 and face 2
            // spans 6–8, so the three faces cover the eight columns once. The array has exactly
            // four entries because side + 1 reaches 3; texturing any further face would read past
            // its end.
            float[] columnU = { 0f, 2f, 6f, 8f };
            float topY = ys[2];
            // v is measured downward from the third height, as v = (topY - y) * vScale, so topY
            // maps to 0 and ys[0] maps to 8. For example, with ys[0] = -0.02 and a shoulder height
            // of 0.30, vScale = 8 / 0.32 = 25, and the band boundary at 0.15 gets v = 3.75.
            float vScale = 8f / (ys[2] - ys[0]);
            int style = 7;
            // Each band joins the ring at ys[band] to the ring at ys[band + 1], so n heights give
            // n - 1 bands. centre sits at the band's middle height and middle z.
            for (int band = 0; band + 1 < ys.Length; band++)
            {
                Dunk98Vec3 centre = new Dunk98Vec3(0f, (ys[band] + ys[band + 1]) * 0.5f,
                    (zs[band] + zs[band + 1]) * 0.5f);
                for (int side = 0; side < 8; side++)
                {
                    Dunk98Vec3 lowA = FatalFightShapes.RingPoint(8, side, ys[band], ws[band], ds[band], zs[band], 0f);
                    Dunk98Vec3 lowB = FatalFightShapes.RingPoint(8, (side + 1) % 8, ys[band], ws[band], ds[band], zs[band], 0f);
                    Dunk98Vec3 highB = FatalFightShapes.RingPoint(8, (side + 1) % 8, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1], 0f);
                    Dunk98Vec3 highA = FatalFightShapes.RingPoint(8, side, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1], 0f);
                    // Plain faces are all eight faces of band 2 plus faces 3–7 of bands 0 and 1.
                    // Band 2 takes cowl slot 1 and the rest take robe slot 0. Only faces 0–2 of
                    // the two lower bands get the bead texture, six quads in all.
                    if (band >= 2 || side > 2)
                    {
                        mesh.AddQuad(lowA, lowB, highB, highA, centre, band == 2 ? 1 : 0, style);
                    }
                    else
                    {
                        float vLow = (topY - ys[band]) * vScale;
                        float vHigh = (topY - ys[band + 1]) * vScale;
                        // Colour slot 0 with texture 1, BeadTexture. The four u,v pairs follow the
                        // corner order lowA, lowB, highB, highA, so u rises with the side and v
                        // rises downward.
                        mesh.AddQuadTex(lowA, lowB, highB, highA, centre, 0, 1,
                            columnU[side], vLow, columnU[side + 1], vLow,
                            columnU[side + 1], vHigh, columnU[side], vHigh, style);
                    }
                }
            }
        }

        // The hanging end of the rope belt, drawn from both sides.
        private static void RopeEnd(FatalFightMesh mesh, float length, float z)
        {
            // The strip is 0.036 deep in z at the top and narrows to 0.024 at the bottom. It also
            // slants outward, from x 0.142 to 0.17, as it drops by length.
            Dunk98Vec3 topBack = new Dunk98Vec3(0.142f, 0f, z - 0.018f);
            Dunk98Vec3 topFront = new Dunk98Vec3(0.142f, 0f, z + 0.018f);
            Dunk98Vec3 bottomFront = new Dunk98Vec3(0.17f, -length, z + 0.012f);
            Dunk98Vec3 bottomBack = new Dunk98Vec3(0.17f, -length, z - 0.012f);
            int style = 7;
            // The same four corners are added twice, with centres at x = 0 and x = 1. Those two
            // points lie on opposite sides of the strip, which sits near x 0.14–0.17.
            mesh.AddQuad(topBack, topFront, bottomFront, bottomBack, new Dunk98Vec3(0f, -0.1f, z), 4, style);
            mesh.AddQuad(topBack, topFront, bottomFront, bottomBack, new Dunk98Vec3(1f, -0.1f, z), 4, style);
        }

        // A loft whose bands from firstWrapBand on carry the wrap texture; the
        // bands above it are plain cloth in clothSlot.
        private static void WrapLoft(FatalFightMesh mesh, int sides, float[] ys, float[] ws, float[] ds,
            float[] zs, int firstWrapBand, int clothSlot)
        {
            int style = 7;
            for (int band = 0; band + 1 < ys.Length; band++)
            {
                Dunk98Vec3 centre = new Dunk98Vec3(0f, (ys[band] + ys[band + 1]) * 0.5f,
                    (zs[band] + zs[band + 1]) * 0.5f);
                for (int side = 0; side < sides; side++)
                {
                    Dunk98Vec3 lowA = FatalFightShapes.RingPoint(sides, side, ys[band], ws[band], ds[band], zs[band], 0f);
                    Dunk98Vec3 lowB = FatalFightShapes.RingPoint(sides, (side + 1) % sides, ys[band], ws[band], ds[band], zs[band], 0f);
                    Dunk98Vec3 highB = FatalFightShapes.RingPoint(sides, (side + 1) % sides, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1], 0f);
                    Dunk98Vec3 highA = FatalFightShapes.RingPoint(sides, side, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1], 0f);
                    // Bands before firstWrapBand are plain cloth. A firstWrapBand of 0 wraps every
                    // band, and a value of ys.Length - 1 or more wraps none.
                    if (band < firstWrapBand)
                    {
                        mesh.AddQuad(lowA, lowB, highB, highA, centre, clothSlot, style);
                    }
                    else
                    {
                        // Each face takes four texels of width, so six faces run u from 0 to 24,
                        // three times the eight-column width of the textures built in BuildModel.
                        float u0 = side * 4f;
                        float u1 = u0 + 4f;
                        // v comes from absolute height at 30 texels per unit, so the pattern stays
                        // continuous across band boundaries. For the forearm, y from 0.01 to -0.27
                        // gives v from -0.3 to 8.1, a little over one texture height.
                        float v0 = -ys[band] * 30f;
                        float v1 = -ys[band + 1] * 30f;
                        // Colour slot 3 (Wrap) with texture 0 (WrapTexture), matching the base
                        // colour the wrap textures were built from.
                        mesh.AddQuadTex(lowA, lowB, highB, highA, centre, 3, 0,
                            u0, v0, u1, v0, u1, v1, u0, v1, style);
                    }
                }
            }
        }

        private static void BuildFoot(FatalFightMesh mesh, FatalFightBody body)
        {
            // The foot piece's origin is the ankle, so the sole lies AnkleHeight below it. Heel
            // and toe are measured along z from there.
            float soleY = -body.AnkleHeight;
            float heel = -body.HeelBack;
            float toe = body.ToeFront;
            float half = body.FootHalfWidth;
            Dunk98Vec3 heelL = new Dunk98Vec3(-half, soleY, heel);
            Dunk98Vec3 heelR = new Dunk98Vec3(half, soleY, heel);
            // The toe end is narrower than the heel: 0.8 of the half width at the sole and 0.7
            // along its top edge, which sits 0.03 above the sole.
            Dunk98Vec3 toeL = new Dunk98Vec3(-half * 0.8f, soleY, toe);
            Dunk98Vec3 toeR = new Dunk98Vec3(half * 0.8f, soleY, toe);
            // The ankle edge sits 0.03 above the ankle origin and 0.015 in front of the heel, so
            // the top face slopes down from ankle to toe.
            Dunk98Vec3 ankleL = new Dunk98Vec3(-half * 0.9f, 0.03f, heel + 0.015f);
            Dunk98Vec3 ankleR = new Dunk98Vec3(half * 0.9f, 0.03f, heel + 0.015f);
            Dunk98Vec3 toeTopL = new Dunk98Vec3(-half * 0.7f, soleY + 0.03f, toe);
            Dunk98Vec3 toeTopR = new Dunk98Vec3(half * 0.7f, soleY + 0.03f, toe);
            Dunk98Vec3 centre = new Dunk98Vec3(0f, soleY + 0.04f, 0.05f);
            int style = 7;
            // Six quads close the block in slot 2: sole, top, the two sides, the toe end and the
            // heel end, all sharing one centre inside the foot.
            mesh.AddQuad(heelL, heelR, toeR, toeL, centre, 2, style);
            mesh.AddQuad(ankleL, ankleR, toeTopR, toeTopL, centre, 2, style);
            mesh.AddQuad(heelL, toeL, toeTopL, ankleL, centre, 2, style);
            mesh.AddQuad(heelR, toeR, toeTopR, ankleR, centre, 2, style);
            mesh.AddQuad(toeL, toeR, toeTopR, toeTopL, centre, 2, style);
            mesh.AddQuad(heelL, heelR, ankleR, ankleL, centre, 2, style);
        }

        private static Color32 Rgb(int r, int g, int b)
        {
            return FatalFightPalette.Rgb(r, g, b);
        }

        /// <summary>
        /// Writes the three pelvis angles and the three chest angles in one call. Abdomen angles
        /// are left as they were and are set separately where a pose needs them.
        /// </summary>
        private static void Spine(ref FatalFightPose p, float pelvisYaw, float pelvisPitch, float pelvisRoll,
            float chestYaw, float chestPitch, float chestRoll)
        {
            p.PelvisYaw = pelvisYaw;
            p.PelvisPitch = pelvisPitch;
            p.PelvisRoll = pelvisRoll;
            p.ChestYaw = chestYaw;
            p.ChestPitch = chestPitch;
            p.ChestRoll = chestRoll;
        }

        /// <summary>
        /// roll defaults to 0, so a call without it also clears any head roll the pose already had.
        /// </summary>
        private static void Head(ref FatalFightPose p, float yaw, float pitch, float roll = 0f)
        {
            p.HeadYaw = yaw;
            p.HeadPitch = pitch;
            p.HeadRoll = roll;
        }

        /// <summary>
        /// Sets all five left-arm values at once. twist defaults to 0, so a call without it resets
        /// a twist such as the -20 that BlockPose gives the left arm.
        /// </summary>
        private static void LArm(ref FatalFightPose p, float fwd, float outward, float elbow, float wrist, float twist = 0f)
        {
            p.LArmFwd = fwd;
            p.LArmOut = outward;
            p.LElbow = elbow;
            p.LWrist = wrist;
            p.LArmTwist = twist;
        }

        /// <summary>
        /// Right-arm counterpart of LArm. Twist again defaults to 0 and is reset by any call that
        /// leaves it out.
        /// </summary>
        private static void RArm(ref FatalFightPose p, float fwd, float outward, float elbow, float wrist, float twist = 0f)
        {
            p.RArmFwd = fwd;
            p.RArmOut = outward;
            p.RElbow = elbow;
            p.RWrist = wrist;
            p.RArmTwist = twist;
        }

        /// <summary>
        /// Stores the foot position as given, relative to the root, with no correction for pitch.
        /// pitch and knee default to 0, so leaving them out flattens the foot and clears its knee
        /// turn. Use FootAt when the ankle must land on a chosen point.
        /// </summary>
        private static void LFoot(ref FatalFightPose p, float x, float y, float z, float outward,
            float pitch = 0f, float knee = 0f)
        {
            p.LFoot = new Dunk98Vec3(x, y, z);
            p.LFootOut = outward;
            p.LFootPitch = pitch;
            p.LKneeOut = knee;
        }

        /// <summary>
        /// Right-foot counterpart of LFoot, with the same defaults.
        /// </summary>
        private static void RFoot(ref FatalFightPose p, float x, float y, float z, float outward,
            float pitch = 0f, float knee = 0f)
        {
            p.RFoot = new Dunk98Vec3(x, y, z);
            p.RFootOut = outward;
            p.RFootPitch = pitch;
            p.RKneeOut = knee;
        }

        // Place a foot so that its ankle lands at (ankleX, ankleY, z) once the
        // pitch has tipped it about its toe or heel.
        private static void FootAt(
            ref FatalFightPose p, FatalFightBody body, bool right,
            float ankleX, float ankleY, float z, float outward, float pitch,
            float knee = 0f)
        {
            // sign mirrors the turn-out between sides, + for the right foot and - for the left,
            // before the 90-degree base yaw is added.
            float sign = right ? 1f : -1f;
            Dunk98Mat3 yaw = Dunk98Mat3.RotY(90f + sign * outward);
            Dunk98Mat3 basis = yaw.Mul(Dunk98Mat3.RotX(pitch));
            // The pivot is the toe when the foot tips forward (pitch > 0), the heel when it tips
            // back (pitch < 0), and there is no offset when the foot is flat.
            float front = pitch > 0f ? body.ToeFront : (pitch < 0f ? -body.HeelBack : 0f);
            Dunk98Vec3 piv = new Dunk98Vec3(0f, -body.AnkleHeight, front);
            // Stored foot = target ankle + the pitched pivot vector - the unpitched offset to the
            // pivot - the root. With pitch 0, front is 0 and this reduces to (ankleX, ankleY -
            // AnkleHeight, z) - (RootX, RootY, 0). Because the root is subtracted here, RootX and
            // RootY must be set before FootAt is called; changing them afterwards moves the foot
            // off its target.
            Dunk98Vec3 foot = new Dunk98Vec3(ankleX, ankleY, z) + basis.Mul(piv)
                - yaw.Mul(new Dunk98Vec3(0f, 0f, front)) - new Dunk98Vec3(p.RootX, p.RootY, 0f);
            // Writes only the chosen side and leaves the other foot untouched, so a pose can mix
            // FootAt on one foot with LFoot or RFoot on the other.
            if (right) { p.RFoot = foot; p.RFootOut = outward; p.RFootPitch = pitch; p.RKneeOut = knee; }
            else { p.LFoot = foot; p.LFootOut = outward; p.LFootPitch = pitch; p.LKneeOut = knee; }
        }

        /// <summary>
        /// Poses the single shared Scratch skeleton and returns it. Every Solve, and every helper
        /// that calls Solve, overwrites the previous result, so read what you need from the
        /// returned skeleton before the next solve.
        /// </summary>
        private static FatalFightSkeleton Solve(FatalFightPose p, FatalFightBody body)
        {
            Scratch.Solve(p, body, 0f, 0f, 1);
            return Scratch;
        }

        // Turn both knees toward the front of the body, plus the given extras.
        private static void KneesToFront(ref FatalFightPose p, FatalFightBody body,
            float extraRight = 0f, float extraLeft = 0f)
        {
            // Knee turns are zeroed first so the solve shows where each knee points with no turn
            // applied; KneeAngle then measures the turn toward the pelvis front. This must run
            // after the feet are placed, because the hip-to-ankle axis depends on them.
            p.RKneeOut = 0f;
            p.LKneeOut = 0f;
            FatalFightSkeleton straight = Solve(p, body);
            // Local[0] is the pelvis joint, and the Az axis of its rotation is taken as the body's
            // front.
            Dunk98Vec3 front = straight.Local[0].R.Az;
            p.RKneeOut = KneeAngle(straight, true, front) + extraRight;
            p.LKneeOut = KneeAngle(straight, false, front) + extraLeft;
        }

        // The angle about the hip-to-ankle line that turns the knee toward
        // `front`, in degrees.
        private static float KneeAngle(FatalFightSkeleton s, bool right, Dunk98Vec3 front)
        {
            // Hip joints are 10 (right) and 13 (left). The knee is the next index and the ankle
            // the one after, and the hip-to-ankle line is the axis the knee turns about.
            int hipIndex = right ? 10 : 13;
            Dunk98Vec3 hip = s.Local[hipIndex].T;
            Dunk98Vec3 knee = s.Local[hipIndex + 1].T;
            Dunk98Vec3 axis = (s.Local[hipIndex + 2].T - hip).Normalized();
            Dunk98Vec3 toKnee = knee - hip;
            // Both the knee offset and the front vector are projected onto the plane at right
            // angles to the axis, which leaves only their directions around it.
            Dunk98Vec3 kneeDir = (toKnee - axis * Dunk98Vec3.Dot(toKnee, axis)).Normalized();
            Dunk98Vec3 frontDir = (front - axis * Dunk98Vec3.Dot(front, axis)).Normalized();
            // A projection shorter than 0.5 after normalising did not become a unit vector; this
            // happens when the knee or the front lies along the axis. In that case no turn is
            // applied.
            if (kneeDir.Length() < 0.5f || frontDir.Length() < 0.5f)
            {
                return 0f;
            }
            // atan2 of the cross product's component along the axis over the dot product gives the
            // signed angle from knee to front, between -180 and 180 degrees.
            float angle = (float)(Math.Atan2(
                Dunk98Vec3.Dot(Dunk98Vec3.Cross(kneeDir, frontDir), axis),
                Dunk98Vec3.Dot(kneeDir, frontDir)) * 180.0 / Math.PI);
            // The sign is flipped for the right side only: a measured 30 degrees returns -30 for
            // the right knee and 30 for the left.
            return -(right ? 1f : -1f) * angle;
        }

        /// <summary>
        /// Boxes are flat: only the fist centre's X and Y are used. With the defaults the box is
        /// 0.16 wide and 0.15 tall around the fist.
        /// </summary>
        private static FatalFightBox HandBox(FatalFightPose p, FatalFightBody body, bool right,
            float halfWidth = 0.08f, float halfHeight = 0.075f)
        {
            Dunk98Vec3 fist = Solve(p, body).FistCentre(right);
            return FatalFightBox.Around(fist.X, fist.Y, halfWidth, halfHeight);
        }

        /// <summary>
        /// Starts from Empty and grows to cover the foot tip and the ankle joint (12 right, 15
        /// left), each padded by pad, so the box spans the whole foot at any pitch.
        /// </summary>
        private static FatalFightBox FootBox(FatalFightPose p, FatalFightBody body, bool right, float pad = 0.05f)
        {
            FatalFightSkeleton skeleton = Solve(p, body);
            FatalFightBox box = FatalFightBox.Empty;
            box = box.Include(skeleton.FootTip(right), pad);
            box = box.Include(skeleton.Local[right ? 12 : 15].T, pad);
            return box;
        }

        /// <summary>
        /// A square of the given half size around the solved knee, again using only X and Y.
        /// </summary>
        private static FatalFightBox KneeBox(FatalFightPose p, FatalFightBody body, bool right, float half = 0.09f)
        {
            Dunk98Vec3 knee = Solve(p, body).Knee(right);
            return FatalFightBox.Around(knee.X, knee.Y, half, half);
        }

        // Add the pose's fitted hurt boxes to the clip, and a box for each limb
        // being extended.
        private static FatalFightClip HurtWith(
            FatalFightClip clip, FatalFightPose p, FatalFightBody body,
            FatalFightFighterHollin.Limb limb, FatalFightFighterHollin.Limb limb2 = FatalFightFighterHollin.Limb.None)
        {
            // Fits the pose's body hurt boxes into the three-slot FitScratch and adds the first
            // count of them, then one box for each named limb. Call it right after the Key for the
            // same pose and before the next Key. It returns the clip so the chain can carry on.
            FatalFightSkeleton skeleton = Solve(p, body);
            int count = skeleton.FitHurtBoxes(FitScratch, 0);
            for (int i = 0; i < count; i++) clip.Hurt(FitScratch[i]);
            // LimbBox reads the skeleton solved above. Nothing solves in between, so the shared
            // Scratch still holds this pose for both limb boxes.
            if (limb != FatalFightFighterHollin.Limb.None) clip.Hurt(LimbBox(skeleton, limb));
            if (limb2 != FatalFightFighterHollin.Limb.None) clip.Hurt(LimbBox(skeleton, limb2));
            return clip;
        }

        private static FatalFightBox LimbBox(FatalFightSkeleton s, FatalFightFighterHollin.Limb limb)
        {
            FatalFightBox b = FatalFightBox.Empty;
            // Arms span from the elbow to the fist. Any other value, None included, is treated as
            // a leg, which is why HurtWith filters out None before calling this.
            if (limb == FatalFightFighterHollin.Limb.RightArm || limb == FatalFightFighterHollin.Limb.LeftArm)
            {
                bool right = limb == FatalFightFighterHollin.Limb.RightArm;
                // Shoulder joints are 4 and 7, so shoulder + 1 is the elbow.
                int shoulder = right ? 4 : 7;
                b = b.Include(s.Local[shoulder + 1].T, 0.06f);   // the elbow
                b = b.Include(s.FistCentre(right), 0.06f);
            }
            else
            {
                bool right = limb == FatalFightFighterHollin.Limb.RightLeg;
                // Legs span the knee, the ankle (12 or 15) and the foot tip. Padding shrinks from
                // 0.07 at the knee to 0.04 at the tip.
                b = b.Include(s.Knee(right), 0.07f);
                b = b.Include(s.Local[right ? 12 : 15].T, 0.06f);
                b = b.Include(s.FootTip(right), 0.04f);
            }
            return b;
        }

        /// <summary>
        /// Special1 is Palm-Gale and Special2 is Crane-Step; every other move maps to the builder
        /// of the same name.
        /// </summary>
        private static void AddAttacks(FatalFightFighterDef def, FatalFightBody body)
        {
            // Standing
            def.Set(FatalFightMove.LightPunch, BuildLightPunch(body));
            def.Set(FatalFightMove.HeavyPunch, BuildHeavyPunch(body));
            def.Set(FatalFightMove.LightKick, BuildLightKick(body));
            def.Set(FatalFightMove.HeavyKick, BuildHeavyKick(body));

            // Crouching
            def.Set(FatalFightMove.CrouchLightPunch, BuildCrouchLightPunch(body));
            def.Set(FatalFightMove.CrouchHeavyPunch, BuildCrouchHeavyPunch(body));
            def.Set(FatalFightMove.CrouchLightKick, BuildCrouchLightKick(body));
            def.Set(FatalFightMove.CrouchHeavyKick, BuildCrouchHeavyKick(body));

            // In the air
            def.Set(FatalFightMove.JumpLightPunch, BuildJumpLightPunch(body));
            def.Set(FatalFightMove.JumpHeavyPunch, BuildJumpHeavyPunch(body));
            def.Set(FatalFightMove.JumpLightKick, BuildJumpLightKick(body));
            def.Set(FatalFightMove.JumpHeavyKick, BuildJumpHeavyKick(body));

            def.Set(FatalFightMove.Throw, BuildThrow(body));
            def.Set(FatalFightMove.Special1, BuildPalmGale(body));
            def.Set(FatalFightMove.Special2, BuildCraneStep(body));
        }

        private static FatalFightClip BuildLightPunch(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            // Every pose starts as a copy of a base pose and changes only what differs, so
            // anything not set here keeps the stance value.
            FatalFightPose chamber = stance;
            chamber.PelvisY = 0.857f;
            chamber.ChestYaw = 8f;
            chamber.HeadPitch = 7f;
            LArm(ref chamber, 58f, 30f, 76f, 56f);

            FatalFightPose strike = stance;
            strike.PelvisY = 0.855f;
            Spine(ref strike, 32f, 4f, 0f, 22f, 4f, 0f);
            Head(ref strike, -52f, 6f);
            LArm(ref strike, 93f, 54f, 4f, 76f);
            RArm(ref strike, 32f, -10f, 116f, 30f);
            RFoot(ref strike, -0.3f, 0f, -0.13f, 42f, 8f, 6f);

            FatalFightPose retract = stance;
            retract.ChestYaw = 16f;
            retract.HeadYaw = -44f;
            LArm(ref retract, 76f, 44f, 40f, 66f);
            RArm(ref retract, 36f, -12f, 106f, 32f);

            FatalFightPose settle = stance;
            settle.LArmFwd = 62f;
            settle.LElbow = 58f;

            // Keys sit at ticks 0, 1, 2, 4, 6 and 8, and the clip ends at 9. The hit box comes
            // from the strike pose, the pose keyed at tick 2 where the Active event fires. Recover
            // at 4 falls on the retract key.
            FatalFightClip clip = new FatalFightClip("LightPunch", false)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, strike, FatalFightSegment.Hold)
                .Hit(HandBox(strike, body, false));
            // The strike and retract keys both get a left-arm hurt box on top of the fitted body
            // boxes, because the left (lead) arm is the one thrown.
            HurtWith(clip, strike, body, Limb.LeftArm)
                .Key(4, retract, FatalFightSegment.Hold);
            HurtWith(clip, retract, body, Limb.LeftArm)
                .Key(6, settle, FatalFightSegment.Hold)
                .Key(8, stance, FatalFightSegment.Hold)
                .End(9)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.CancelOpen, 2)
                .Event(FatalFightClipEvent.Recover, 4);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildHeavyPunch(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose load = stance;
            load.PelvisY = 0.845f;
            Spine(ref load, 36f, 2f, 0f, 22f, 2f, 0f);
            Head(ref load, -50f, 6f);
            LArm(ref load, 34f, 30f, 112f, 40f);
            RArm(ref load, -16f, 16f, 100f, 50f);

            // Copies load rather than the stance, so it keeps load's arms, spine and head and only
            // lowers and twists a little further.
            FatalFightPose coil = load;
            coil.PelvisY = 0.84f;
            coil.ChestYaw = 26f;
            coil.RArmFwd = -22f;
            coil.HeadPitch = 7f;

            // RootX of 0.05 here and 0.12 at impact moves the whole body forward into the punch.
            // follow, copied from impact, keeps 0.12; recoil is rebuilt from the stance and so
            // returns to the stance's RootX.
            FatalFightPose drive = stance;
            drive.PelvisY = 0.835f;
            drive.RootX = 0.05f;
            Spine(ref drive, 6f, 8f, 0f, -8f, 6f, 0f);
            Head(ref drive, -4f, 6f);
            LArm(ref drive, 22f, 16f, 122f, 30f);
            RArm(ref drive, 62f, -6f, 70f, 64f);
            LFoot(ref drive, 0.29f, 0f, 0.07f, 10f);
            RFoot(ref drive, -0.35f, 0f, -0.13f, 26f, 30f, 6f);

            FatalFightPose impact = stance;
            impact.PelvisY = 0.81f;
            impact.RootX = 0.12f;
            Spine(ref impact, -20f, 12f, 0f, -26f, 8f, 0f);
            Head(ref impact, 42f, 0f);
            LArm(ref impact, 4f, 6f, 128f, 20f);
            RArm(ref impact, 90f, 22f, 0f, 80f);
            LFoot(ref impact, 0.22f, 0f, 0.07f, 4f);
            RFoot(ref impact, -0.42f, 0f, -0.13f, 14f, 46f, 2f);

            FatalFightPose follow = impact;
            follow.PelvisY = 0.815f;
            Spine(ref follow, -14f, 10f, 0f, -20f, 7f, 0f);
            follow.HeadYaw = 34f;
            RArm(ref follow, 88f, 20f, 14f, 74f);
            RFoot(ref follow, -0.42f, 0f, -0.13f, 18f, 40f, 2f);

            FatalFightPose recoil = stance;
            recoil.PelvisY = 0.845f;
            Spine(ref recoil, 16f, 4f, 0f, 4f, 3f, 0f);
            Head(ref recoil, -24f, 5f);
            LArm(ref recoil, 52f, 26f, 80f, 50f);
            RArm(ref recoil, 56f, 0f, 76f, 50f);
            RFoot(ref recoil, -0.3f, 0f, -0.13f, 34f, 10f, 6f);

            FatalFightPose settle = stance;
            settle.PelvisY = 0.858f;
            settle.LArmFwd = 60f;
            settle.RElbow = 102f;

            FatalFightClip clip = new FatalFightClip("HeavyPunch", false)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(1, load, FatalFightSegment.Hold)
                .Key(2, coil, FatalFightSegment.Hold)
                .Key(3, drive, FatalFightSegment.Hold);
            // drive, impact and follow each get a right-arm hurt box, so the rear arm has one from
            // tick 3, a tick before the hit box appears.
            HurtWith(clip, drive, body, Limb.RightArm)
                .Key(4, impact, FatalFightSegment.Hold)
                .Hit(HandBox(impact, body, true, 0.09f, 0.08f));
            HurtWith(clip, impact, body, Limb.RightArm)
                .Key(6, follow, FatalFightSegment.Hold);
            HurtWith(clip, follow, body, Limb.RightArm)
                .Key(8, recoil, FatalFightSegment.Hold)
                .Key(10, settle, FatalFightSegment.Hold)
                .Key(12, stance, FatalFightSegment.Hold)
                .End(14)
                .Event(FatalFightClipEvent.Active, 4)
                .Event(FatalFightClipEvent.Recover, 6);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildLightKick(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose chamber = stance;
            chamber.PelvisY = 0.885f;
            Spine(ref chamber, 24f, -6f, 0f, 10f, -2f, 0f);
            Head(ref chamber, -34f, 8f);
            LArm(ref chamber, 50f, 30f, 82f, 50f);
            RArm(ref chamber, 52f, -16f, 104f, 40f);
            // Left is the lead foot: the stance puts it at x 0.34 and the right at -0.3. FootAt
            // aims the left ankle at (0.3, 0.5) here and at (0.84, 0.82) at full extension.
            FootAt(ref chamber, body, false, 0.3f, 0.5f, 0.06f, 6f, 30f);

            FatalFightPose extend = stance;
            extend.PelvisY = 0.895f;
            Spine(ref extend, 22f, -16f, 0f, 8f, -8f, 0f);
            Head(ref extend, -34f, 14f);
            LArm(ref extend, 24f, 40f, 50f, 30f);
            RArm(ref extend, 62f, -12f, 96f, 50f);
            FootAt(ref extend, body, false, 0.84f, 0.82f, 0.06f, 0f, 6f);

            // Copies chamber, body and arms included, and only re-aims the ankle a little further
            // out (0.36) and lower (0.48) than chamber's.
            FatalFightPose retract = chamber;
            FootAt(ref retract, body, false, 0.36f, 0.48f, 0.06f, 6f, 24f);

            FatalFightPose settle = stance;
            settle.PelvisY = 0.848f;
            settle.ChestPitch = 3f;
            settle.HeadPitch = 7f;

            FatalFightClip clip = new FatalFightClip("LightKick", false)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, extend, FatalFightSegment.Hold)
                .Hit(FootBox(extend, body, false));
            HurtWith(clip, extend, body, Limb.LeftLeg)
                .Key(4, retract, FatalFightSegment.Hold)
                .Key(5, settle, FatalFightSegment.Hold)
                .Key(7, stance, FatalFightSegment.Hold)
                .End(10)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.CancelOpen, 2)
                .Event(FatalFightClipEvent.Recover, 4);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildHeavyKick(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose load = stance;
            load.PelvisY = 0.855f;
            Spine(ref load, 40f, 4f, 6f, 12f, 2f, -2f);
            Head(ref load, -46f, 6f);
            LArm(ref load, 70f, 40f, 70f, 60f);
            RArm(ref load, 48f, -10f, 100f, 40f);
            // The heavy kick uses the rear (right) leg. The left support foot's outward angle
            // grows from 46 at lift to 70 and then 80 at impact.
            RFoot(ref load, -0.3f, 0f, -0.13f, 42f, 34f, 6f);

            FatalFightPose lift = stance;
            lift.PelvisY = 0.88f;
            Spine(ref lift, 4f, -4f, 14f, 14f, 0f, -6f);
            Head(ref lift, -20f, 4f);
            LArm(ref lift, 76f, 30f, 104f, 40f);
            RArm(ref lift, 10f, 30f, 40f, 20f);
            LFoot(ref lift, 0.34f, 0f, 0.07f, 46f);
            // FootAt's last argument is the knee turn, raised with the leg through 40, 64 and 78.
            // Over the same keys the ankle climbs from height 0.6 to 1.12 and then 1.42.
            FootAt(ref lift, body, true, 0.06f, 0.6f, -0.06f, 0f, 36f, 40f);

            FatalFightPose rising = stance;
            rising.PelvisY = 0.9f;
            Spine(ref rising, -20f, -10f, 24f, 18f, -4f, -12f);
            Head(ref rising, 0f, 2f);
            LArm(ref rising, 80f, 20f, 112f, 30f);
            RArm(ref rising, -24f, 36f, 26f, 10f);
            LFoot(ref rising, 0.34f, 0f, 0.07f, 70f);
            // A negative pitch pivots the foot about its heel in FootAt, which these keys use once
            // the leg rises above hip height.
            FootAt(ref rising, body, true, 0.5f, 1.12f, -0.04f, 0f, -10f, 64f);

            FatalFightPose impact = stance;
            impact.PelvisY = 0.92f;
            Spine(ref impact, -30f, -14f, 28f, 20f, -6f, -16f);
            Head(ref impact, 12f, -2f);
            LArm(ref impact, 84f, 16f, 116f, 30f);
            RArm(ref impact, -34f, 40f, 20f, 10f);
            LFoot(ref impact, 0.34f, 0f, 0.07f, 80f);
            FootAt(ref impact, body, true, 0.8f, 1.42f, -0.03f, 0f, -26f, 78f);

            FatalFightPose follow = impact;
            FootAt(ref follow, body, true, 0.6f, 1.2f, -0.04f, 0f, -14f, 70f);

            FatalFightPose descend = stance;
            descend.PelvisY = 0.88f;
            Spine(ref descend, 6f, -2f, 12f, 14f, 0f, -4f);
            Head(ref descend, -20f, 4f);
            LArm(ref descend, 72f, 30f, 90f, 50f);
            RArm(ref descend, 20f, 20f, 60f, 20f);
            LFoot(ref descend, 0.34f, 0f, 0.07f, 40f);
            FootAt(ref descend, body, true, 0.22f, 0.66f, -0.08f, 0f, 30f, 40f);

            FatalFightPose plant = stance;
            plant.PelvisY = 0.87f;
            Spine(ref plant, 24f, 4f, 4f, 12f, 2f, 0f);
            LFoot(ref plant, 0.34f, 0f, 0.07f, 16f);
            FootAt(ref plant, body, true, -0.2f, 0.2f, -0.12f, 30f, 20f, 10f);

            FatalFightPose settle = stance;
            settle.PelvisY = 0.835f;
            settle.ChestPitch = 4f;
            settle.HeadPitch = 8f;

            FatalFightClip clip = new FatalFightClip("HeavyKick", false)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(1, load, FatalFightSegment.Hold)
                .Key(2, lift, FatalFightSegment.Hold)
                .Key(3, rising, FatalFightSegment.Hold);
            HurtWith(clip, rising, body, Limb.RightLeg)
                .Key(4, impact, FatalFightSegment.Hold)
                .Hit(FootBox(impact, body, true, 0.06f));
            HurtWith(clip, impact, body, Limb.RightLeg)
                .Key(6, follow, FatalFightSegment.Hold);
            HurtWith(clip, follow, body, Limb.RightLeg)
                .Key(7, descend, FatalFightSegment.Hold)
                .Key(8, plant, FatalFightSegment.Hold)
                .Key(9, settle, FatalFightSegment.Hold)
                .Key(12, stance, FatalFightSegment.Hold)
                .End(16)
                .Event(FatalFightClipEvent.Active, 4)
                .Event(FatalFightClipEvent.Recover, 6);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildCrouchLightPunch(FatalFightBody body)
        {
            // Crouching attacks start from CrouchPose instead of Stance and end on it again at
            // their last key.
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose chamber = crouch;
            chamber.ChestYaw = 8f;
            LArm(ref chamber, 52f, 34f, 80f, 56f);

            FatalFightPose strike = crouch;
            strike.PelvisY = 0.49f;
            Spine(ref strike, 34f, 22f, 0f, 22f, 6f, 0f);
            Head(ref strike, -50f, -24f);
            LArm(ref strike, 104f, 58f, 4f, 72f);
            RArm(ref strike, 30f, -8f, 116f, 30f);

            FatalFightPose retract = crouch;
            retract.ChestYaw = 16f;
            LArm(ref retract, 80f, 48f, 46f, 64f);

            FatalFightClip clip = new FatalFightClip("CrouchLightPunch", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, strike, FatalFightSegment.Hold)
                .Hit(HandBox(strike, body, false));
            HurtWith(clip, strike, body, Limb.LeftArm)
                .Key(4, retract, FatalFightSegment.Hold)
                .Key(6, crouch, FatalFightSegment.Hold)
                .End(8)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.CancelOpen, 2)
                .Event(FatalFightClipEvent.Recover, 4);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildCrouchHeavyPunch(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose load = crouch;
            load.PelvisY = 0.47f;
            Spine(ref load, 36f, 26f, 0f, 16f, 10f, 0f);
            Head(ref load, -38f, -30f);
            LArm(ref load, 64f, 40f, 60f, 60f);
            RArm(ref load, -10f, 14f, 100f, 50f);

            FatalFightPose coil = load;
            coil.PelvisY = 0.46f;
            coil.ChestPitch = 12f;

            // The pelvis lifts from 0.46 at coil to 0.6 at rise and 0.66 at impact, so this attack
            // rises out of the crouch while the right arm swings up to 150 degrees forward.
            FatalFightPose rise = crouch;
            rise.PelvisY = 0.6f;
            Spine(ref rise, 16f, 12f, 0f, 0f, 0f, 0f);
            Head(ref rise, -16f, -30f);
            LArm(ref rise, 44f, 20f, 96f, 40f);
            RArm(ref rise, 110f, -16f, 50f, 60f);
            RFoot(ref rise, -0.3f, 0f, -0.14f, 40f, 40f, 14f);

            FatalFightPose impact = crouch;
            impact.PelvisY = 0.66f;
            Spine(ref impact, -4f, 4f, 0f, -14f, -12f, 0f);
            Head(ref impact, 18f, -34f);
            LArm(ref impact, 30f, 0f, 120f, 20f);
            RArm(ref impact, 150f, 18f, 8f, 70f);
            RFoot(ref impact, -0.3f, 0f, -0.14f, 22f, 50f, 8f);

            FatalFightPose follow = impact;
            RArm(ref follow, 134f, 14f, 30f, 60f);
            follow.PelvisY = 0.64f;

            FatalFightPose recover = crouch;
            recover.PelvisY = 0.54f;
            Spine(ref recover, 24f, 18f, 0f, 6f, 6f, 0f);
            RArm(ref recover, 60f, 0f, 90f, 40f);

            FatalFightClip clip = new FatalFightClip("CrouchHeavyPunch", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, load, FatalFightSegment.Hold)
                .Key(2, coil, FatalFightSegment.Hold)
                .Key(3, rise, FatalFightSegment.Hold);
            HurtWith(clip, rise, body, Limb.RightArm)
                .Key(4, impact, FatalFightSegment.Hold)
                .Hit(HandBox(impact, body, true, 0.1f, 0.1f));
            HurtWith(clip, impact, body, Limb.RightArm)
                .Key(6, follow, FatalFightSegment.Hold);
            HurtWith(clip, follow, body, Limb.RightArm)
                .Key(8, recover, FatalFightSegment.Hold)
                .Key(10, crouch, FatalFightSegment.Hold)
                .End(14)
                .Event(FatalFightClipEvent.Active, 4)
                .Event(FatalFightClipEvent.Recover, 6);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildCrouchLightKick(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose chamber = crouch;
            chamber.PelvisY = 0.49f;
            Spine(ref chamber, 30f, 20f, 0f, 10f, 4f, 0f);
            FootAt(ref chamber, body, false, 0.36f, 0.22f, 0.07f, 6f, 10f);

            FatalFightPose extend = crouch;
            extend.PelvisY = 0.47f;
            Spine(ref extend, 28f, 14f, 0f, 8f, 2f, 0f);
            Head(ref extend, -36f, -20f);
            LArm(ref extend, 40f, 40f, 60f, 40f);
            // The extended ankle sits only 0.11 above the floor at x 0.8 with the foot flat. With
            // pitch 0, FootAt simply stores that point lowered by AnkleHeight, minus the root.
            FootAt(ref extend, body, false, 0.8f, 0.11f, 0.07f, 0f, 0f);

            FatalFightPose retract = crouch;
            FootAt(ref retract, body, false, 0.42f, 0.17f, 0.07f, 6f, 6f);

            FatalFightClip clip = new FatalFightClip("CrouchLightKick", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, extend, FatalFightSegment.Hold)
                .Hit(FootBox(extend, body, false));
            HurtWith(clip, extend, body, Limb.LeftLeg)
                .Key(4, retract, FatalFightSegment.Hold)
                .Key(5, crouch, FatalFightSegment.Hold)
                .End(9)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.CancelOpen, 2)
                .Event(FatalFightClipEvent.Recover, 4);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildCrouchHeavyKick(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose load = crouch;
            load.PelvisY = 0.42f;
            Spine(ref load, 40f, 30f, 0f, 14f, 12f, 0f);
            LArm(ref load, 24f, 34f, 20f, -30f);
            RArm(ref load, 30f, 10f, 70f, 20f);
            RFoot(ref load, -0.3f, 0f, -0.14f, 40f, 40f, 14f);

            FatalFightPose pivot = crouch;
            pivot.PelvisY = 0.4f;
            Spine(ref pivot, 16f, 30f, 0f, 10f, 14f, 0f);
            LArm(ref pivot, 26f, 40f, 20f, -30f);
            RArm(ref pivot, 26f, 30f, 50f, 20f);
            LFoot(ref pivot, 0.32f, 0f, 0.08f, 30f, 0f, 8f);
            // The sweep takes the rear ankle through x -0.38, 0.2 and 0.82, then back to 0.72.
            // Meanwhile z swings from -0.22 out to -0.42 and in to -0.14, with ankle height
            // staying between 0.1 and 0.12.
            FootAt(ref pivot, body, true, -0.38f, 0.12f, -0.22f, 30f, 0f, 30f);

            FatalFightPose sweepStart = crouch;
            sweepStart.PelvisY = 0.39f;
            Spine(ref sweepStart, -10f, 28f, 0f, 6f, 14f, 0f);
            Head(ref sweepStart, -10f, -26f);
            LArm(ref sweepStart, 28f, 44f, 20f, -30f);
            RArm(ref sweepStart, 50f, 26f, 12f, -50f);
            LFoot(ref sweepStart, 0.32f, 0f, 0.08f, 60f, 0f, 8f);
            FootAt(ref sweepStart, body, true, 0.2f, 0.11f, -0.42f, 0f, 0f, 50f);

            FatalFightPose sweep = crouch;
            sweep.PelvisY = 0.36f;
            Spine(ref sweep, -28f, 28f, 0f, 4f, 20f, 0f);
            Head(ref sweep, 10f, -30f);
            LArm(ref sweep, 30f, 50f, 20f, -20f);
            RArm(ref sweep, 56f, 24f, 8f, -56f);
            // The support foot's outward angle grows from 30 at pivot to 60 and then 80, turning
            // with the sweep.
            LFoot(ref sweep, 0.32f, 0f, 0.08f, 80f, 0f, 8f);
            FootAt(ref sweep, body, true, 0.82f, 0.1f, -0.14f, 0f, 0f, 30f);

            FatalFightPose follow = sweep;
            FootAt(ref follow, body, true, 0.72f, 0.1f, -0.12f, 0f, 0f, 30f);

            FatalFightPose recover = crouch;
            recover.PelvisY = 0.42f;
            Spine(ref recover, 6f, 26f, 0f, 8f, 12f, 0f);
            LFoot(ref recover, 0.32f, 0f, 0.08f, 40f, 0f, 8f);
            FootAt(ref recover, body, true, 0.1f, 0.12f, -0.24f, 0f, 0f, 20f);

            FatalFightClip clip = new FatalFightClip("CrouchHeavyKick", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, load, FatalFightSegment.Hold)
                .Key(2, pivot, FatalFightSegment.Hold)
                .Key(3, sweepStart, FatalFightSegment.Hold);
            HurtWith(clip, sweepStart, body, Limb.RightLeg)
                .Key(4, sweep, FatalFightSegment.Hold)
                .Hit(FootBox(sweep, body, true, 0.07f));
            HurtWith(clip, sweep, body, Limb.RightLeg)
                .Key(6, follow, FatalFightSegment.Hold);
            HurtWith(clip, follow, body, Limb.RightLeg)
                .Key(8, recover, FatalFightSegment.Hold)
                .Key(9, load, FatalFightSegment.Hold)
                .Key(11, crouch, FatalFightSegment.Hold)
                .End(16)
                .Event(FatalFightClipEvent.Active, 4)
                .Event(FatalFightClipEvent.Recover, 6);
            clip.FitHurtBoxes(body);
            return clip;
        }

        /// <summary>
        /// Shared base for all four jump attacks: pitch 4, tuck 0.8, lean 2, no curl. Traced
        /// through AirPose, this gives AbdomenPitch 8, ChestPitch 6.8 and head pitch -7.6.
        /// PelvisPitch is 2.4 before Tumble adds the 4, so 6.4 in the end.
        /// </summary>
        private static FatalFightPose AirBase(FatalFightBody body)
        {
            return AirPose(body, 4f, 0.8f, 2f, 0f);
        }

        private static FatalFightClip BuildJumpLightPunch(FatalFightBody body)
        {
            FatalFightPose air = AirBase(body);

            FatalFightPose chamber = air;
            LArm(ref chamber, 52f, 30f, 82f, 50f);

            FatalFightPose strike = air;
            strike.ChestYaw = 18f;
            // += keeps AirPose's chest pitch and adds to it, unlike the plain assignments the
            // ground clips use.
            strike.ChestPitch += 6f;
            Head(ref strike, -40f, -4f);
            LArm(ref strike, 66f, 38f, 4f, 62f);
            RArm(ref strike, 30f, -6f, 112f, 30f);

            FatalFightPose retract = air;
            LArm(ref retract, 60f, 34f, 50f, 56f);

            FatalFightClip clip = new FatalFightClip("JumpLightPunch", false)
                .Key(0, air, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, strike, FatalFightSegment.Hold)
                .Hit(HandBox(strike, body, false));
            // Active at 2 and Recover at 5 fall on the strike and retract keys. The air pose
            // returns at 6 and the clip ends at 8.
            HurtWith(clip, strike, body, Limb.LeftArm)
                .Key(5, retract, FatalFightSegment.Hold)
                .Key(6, air, FatalFightSegment.Hold)
                .End(8)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.Recover, 5);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildJumpHeavyPunch(FatalFightBody body)
        {
            FatalFightPose air = AirBase(body);

            FatalFightPose raise = air;
            raise.ChestPitch -= 6f;
            raise.ChestYaw = 16f;
            Head(ref raise, -40f, -10f);
            // A 156-degree forward right arm raises the fist above the head for the wind-up. The
            // strike key comes at 3 rather than 2, and Active fires at 3 to match.
            RArm(ref raise, 156f, -10f, 70f, 40f);
            LArm(ref raise, 72f, 36f, 40f, 60f);

            FatalFightPose strike = air;
            strike.PelvisYaw = 6f;
            strike.ChestYaw = -10f;
            strike.ChestPitch += 12f;
            Head(ref strike, 4f, -2f);
            RArm(ref strike, 86f, 4f, 4f, 30f);
            LArm(ref strike, 30f, 10f, 110f, 20f);

            FatalFightPose follow = strike;
            RArm(ref follow, 70f, 10f, 40f, 30f);
            follow.ChestPitch -= 4f;

            FatalFightClip clip = new FatalFightClip("JumpHeavyPunch", false)
                .Key(0, air, FatalFightSegment.Hold)
                .Key(1, raise, FatalFightSegment.Hold)
                .Key(3, strike, FatalFightSegment.Hold)
                .Hit(HandBox(strike, body, true, 0.1f, 0.09f));
            HurtWith(clip, strike, body, Limb.RightArm)
                .Key(6, follow, FatalFightSegment.Hold)
                .Key(8, air, FatalFightSegment.Hold)
                .End(10)
                .Event(FatalFightClipEvent.Active, 3)
                .Event(FatalFightClipEvent.Recover, 6);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildJumpLightKick(FatalFightBody body)
        {
            FatalFightPose air = AirBase(body);

            FatalFightPose chamber = air;
            FootAt(ref chamber, body, false, 0.32f, 0.6f, 0.07f, 0f, 30f);

            FatalFightPose extend = air;
            extend.PelvisPitch -= 6f;
            extend.ChestPitch -= 4f;
            LArm(ref extend, 40f, 44f, 50f, 30f);
            // The foot extends down and forward: the ankle goes from (0.32, 0.6) at chamber to
            // (0.62, 0.38). The pitch of 40 makes FootAt pivot about the toe.
            FootAt(ref extend, body, false, 0.62f, 0.38f, 0.07f, 0f, 40f);

            FatalFightPose retract = air;
            FootAt(ref retract, body, false, 0.46f, 0.46f, 0.07f, 0f, 30f);

            FatalFightClip clip = new FatalFightClip("JumpLightKick", false)
                .Key(0, air, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, extend, FatalFightSegment.Hold)
                .Hit(FootBox(extend, body, false));
            HurtWith(clip, extend, body, Limb.LeftLeg)
                .Key(5, retract, FatalFightSegment.Hold)
                .Key(6, air, FatalFightSegment.Hold)
                .End(8)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.Recover, 5);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildJumpHeavyKick(FatalFightBody body)
        {
            FatalFightPose air = AirBase(body);

            FatalFightPose chamber = air;
            Spine(ref chamber, -10f, -6f, 0f, 10f, -4f, 0f);
            chamber.PelvisPitch = -6f;
            Head(ref chamber, 6f, 0f);
            FootAt(ref chamber, body, true, 0.22f, 0.62f, -0.1f, 0f, -20f, 40f);

            FatalFightPose strike = air;
            Spine(ref strike, -44f, -30f, 0f, 22f, -6f, 0f);
            // AbdomenPitch is zeroed, dropping the curl that AirPose gave from the tuck (8 at tuck
            // 0.8), so the trunk straightens for the kick.
            strike.AbdomenPitch = 0f;
            Head(ref strike, 26f, 14f);
            LArm(ref strike, 70f, 20f, 90f, 40f);
            RArm(ref strike, -36f, 50f, 30f, 10f);
            FootAt(ref strike, body, true, 0.84f, 0.68f, -0.06f, 0f, -50f, 30f);
            // Both feet are placed with FootAt in the strike. The right foot kicks out to (0.84,
            // 0.68) pitched -50, so it pivots about the heel, while the left trails behind at x
            // -0.4.
            FootAt(ref strike, body, false, -0.4f, 0.6f, 0.07f, 0f, 40f);

            FatalFightPose follow = strike;
            FootAt(ref follow, body, true, 0.66f, 0.64f, -0.08f, 0f, -36f, 30f);
            FootAt(ref follow, body, false, -0.32f, 0.58f, 0.07f, 0f, 36f);

            FatalFightClip clip = new FatalFightClip("JumpHeavyKick", false)
                .Key(0, air, FatalFightSegment.Hold)
                .Key(1, chamber, FatalFightSegment.Hold)
                .Key(2, strike, FatalFightSegment.Hold)
                .Hit(FootBox(strike, body, true, 0.06f));
            // There is no key returning to the air pose: follow at tick 5 is the last key before
            // End(10).
            HurtWith(clip, strike, body, Limb.RightLeg)
                .Key(5, follow, FatalFightSegment.Hold);
            HurtWith(clip, follow, body, Limb.RightLeg)
                .End(10)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.Recover, 5);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildThrow(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose reach = stance;
            reach.PelvisY = 0.85f;
            Spine(ref reach, 20f, 8f, 0f, 4f, 6f, 0f);
            Head(ref reach, -24f, 4f);
            LArm(ref reach, 84f, 24f, 30f, 50f);
            RArm(ref reach, 76f, -24f, 40f, 50f);

            FatalFightPose grab = reach;
            Spine(ref grab, 16f, 10f, 0f, 2f, 8f, 0f);
            LArm(ref grab, 78f, 20f, 50f, 40f);
            RArm(ref grab, 68f, -20f, 60f, 40f);
            LFoot(ref grab, 0.38f, 0.04f, 0.07f, 10f, 10f);

            FatalFightPose lift = grab;
            lift.PelvisY = 0.8f;
            Spine(ref lift, 18f, 16f, 0f, 4f, 12f, 0f);
            Head(ref lift, -26f, 10f);
            LArm(ref lift, 70f, 20f, 70f, 50f);
            RArm(ref lift, 60f, -18f, 76f, 50f);
            LFoot(ref lift, 0.42f, 0f, 0.07f, 10f);

            // Copies lift and lowers the pelvis to 0.76 with more chest and head pitch. This is
            // the deepest point before heave straightens to 0.87 and toss to 0.93.
            FatalFightPose load = lift;
            load.PelvisY = 0.76f;
            load.ChestPitch = 14f;
            load.HeadPitch = 12f;

            FatalFightPose heave = lift;
            heave.PelvisY = 0.87f;
            Spine(ref heave, 16f, 4f, 0f, 2f, -2f, 0f);
            Head(ref heave, -22f, 0f);
            LArm(ref heave, 96f, 20f, 36f, 56f);
            RArm(ref heave, 88f, -18f, 42f, 56f);
            RFoot(ref heave, -0.3f, 0f, -0.13f, 40f, 20f, 6f);

            FatalFightPose toss = heave;
            toss.PelvisY = 0.93f;
            Spine(ref toss, 14f, -2f, 0f, 0f, -8f, 0f);
            Head(ref toss, -20f, -8f);
            LArm(ref toss, 106f, 18f, 18f, 60f);
            RArm(ref toss, 98f, -16f, 24f, 60f);
            LFoot(ref toss, 0.42f, 0f, 0.07f, 10f, 16f);
            RFoot(ref toss, -0.3f, 0f, -0.13f, 40f, 38f, 6f);

            FatalFightPose peak = toss;
            peak.PelvisY = 0.94f;
            peak.LArmFwd = 108f;
            peak.RArmFwd = 100f;

            FatalFightPose release = stance;
            release.PelvisY = 0.84f;
            Spine(ref release, 8f, 14f, 0f, -2f, 10f, 0f);
            Head(ref release, -10f, 6f);
            LArm(ref release, 98f, 14f, 2f, 74f);
            RArm(ref release, 92f, -12f, 4f, 74f);
            LFoot(ref release, 0.42f, 0f, 0.07f, 10f);
            RFoot(ref release, -0.3f, 0f, -0.13f, 30f, 34f, 6f);

            FatalFightPose extend = release;
            extend.PelvisY = 0.83f;
            extend.ChestPitch = 12f;
            LArm(ref extend, 94f, 16f, 8f, 70f);
            RArm(ref extend, 86f, -10f, 12f, 70f);

            FatalFightPose recover = stance;
            recover.PelvisY = 0.84f;
            Spine(ref recover, 22f, 6f, 0f, 8f, 4f, 0f);
            Head(ref recover, -30f, 6f);
            LArm(ref recover, 76f, 30f, 40f, 60f);
            RArm(ref recover, 50f, -10f, 80f, 50f);
            LFoot(ref recover, 0.42f, 0f, 0.07f, 10f);

            FatalFightPose settle = stance;
            settle.PelvisY = 0.85f;
            LFoot(ref settle, 0.38f, 0.04f, 0.07f, 10f, 10f);

            // The grab box is solved from the grab pose and spans both fists with 0.08 padding.
            // Both fist centres are read straight away because grabbed is the shared Scratch
            // skeleton.
            FatalFightSkeleton grabbed = Solve(grab, body);
            FatalFightBox grabBox = FatalFightBox.Empty;
            grabBox = grabBox.Include(grabbed.FistCentre(true), 0.08f);
            grabBox = grabBox.Include(grabbed.FistCentre(false), 0.08f);

            // Unlike the other attacks, the clip opens on reach rather than the stance. The grab
            // box rides on the grab key at tick 1, where Active and Grab both fire.
            FatalFightClip clip = new FatalFightClip("Throw", false)
                .Key(0, reach, FatalFightSegment.Hold)
                .Key(1, grab, FatalFightSegment.Hold)
                .Hit(grabBox);
            // Only the grab pose gets hurt boxes, with both arms added.
            HurtWith(clip, grab, body, Limb.RightArm, Limb.LeftArm)
                .Key(2, lift, FatalFightSegment.Hold)
                .Key(3, load, FatalFightSegment.Hold)
                .Key(4, heave, FatalFightSegment.Hold)
                .Key(5, toss, FatalFightSegment.Hold)
                .Key(6, peak, FatalFightSegment.Hold)
                .Key(7, release, FatalFightSegment.Hold)
                .Key(8, extend, FatalFightSegment.Hold)
                .Key(10, recover, FatalFightSegment.Hold)
                .Key(11, settle, FatalFightSegment.Hold)
                .Key(12, stance, FatalFightSegment.Hold)
                .End(ThrowTicks)
                .Event(FatalFightClipEvent.Active, 1)
                .Event(FatalFightClipEvent.Grab, 1)
                .Event(FatalFightClipEvent.Release, 7)
                .Event(FatalFightClipEvent.Recover, 12);
            clip.FitHurtBoxes(body);
            return clip;
        }

        // PALM-GALE: a gliding step in, then both palms driven forward.
        private static FatalFightClip BuildPalmGale(FatalFightBody body)
        {
            // travel goes to the rear foot at strike: -0.3 - 0.32 = -0.62, so the trailing foot
            // stretches back by the published PalmGaleTravel.
            float travel = PalmGaleTravel;
            FatalFightPose stance = Stance(body);

            FatalFightPose gather = stance;
            gather.PelvisY = 0.82f;
            Spine(ref gather, 44f, 6f, 0f, 20f, 6f, 0f);
            Head(ref gather, -56f, 8f);
            LArm(ref gather, 30f, -10f, 112f, 70f);
            RArm(ref gather, -12f, 12f, 104f, 70f);
            RFoot(ref gather, -0.3f, 0f, -0.13f, 42f, 20f, 6f);

            FatalFightPose sink = gather;
            sink.PelvisY = 0.8f;
            sink.PelvisYaw = 46f;
            sink.ChestPitch = 8f;

            FatalFightPose step = gather;
            step.PelvisY = 0.82f;
            Spine(ref step, 30f, 8f, 0f, 10f, 6f, 0f);
            Head(ref step, -40f, 6f);
            // The lead ankle is placed flat at (0.46, 0.22) here, then slides to (0.62, 0.16) in
            // the next key with pitch -10, pivoting on the heel.
            FootAt(ref step, body, false, 0.46f, 0.22f, 0.07f, 10f, 0f);
            RFoot(ref step, -0.3f, 0f, -0.13f, 40f, 40f, 6f);

            FatalFightPose slide = step;
            slide.PelvisY = 0.8f;
            Spine(ref slide, 18f, 10f, 0f, 4f, 8f, 0f);
            Head(ref slide, -22f, 6f);
            LArm(ref slide, 60f, 10f, 70f, 70f);
            RArm(ref slide, 44f, -10f, 80f, 70f);
            FootAt(ref slide, body, false, 0.62f, 0.16f, 0.07f, 10f, -10f);

            FatalFightPose strike = stance;
            strike.PelvisY = 0.76f;
            Spine(ref strike, 4f, 12f, 0f, -4f, 10f, 0f);
            strike.AbdomenPitch = 2f;
            Head(ref strike, 0f, 4f);
            LArm(ref strike, 106f, 0f, 4f, 78f);
            RArm(ref strike, 92f, 0f, 6f, 78f);
            LFoot(ref strike, 0.34f, 0f, 0.07f, 10f);
            RFoot(ref strike, -0.3f - travel, 0f, -0.13f, 30f, 30f, 6f);

            FatalFightPose hold = strike;
            hold.PelvisY = 0.78f;
            LArm(ref hold, 96f, 4f, 24f, 70f);
            RArm(ref hold, 82f, -4f, 30f, 70f);

            FatalFightPose rise = stance;
            rise.PelvisY = 0.82f;
            Spine(ref rise, 18f, 6f, 0f, 8f, 4f, 0f);
            Head(ref rise, -28f, 6f);
            LArm(ref rise, 74f, 24f, 44f, 64f);
            RArm(ref rise, 50f, -10f, 90f, 40f);
            RFoot(ref rise, -0.48f, 0.06f, -0.13f, 40f, 20f, 6f);

            FatalFightPose settle = stance;
            settle.PelvisY = 0.848f;
            settle.ChestPitch = 3f;

            // The clip starts on gather, not the stance. Both hands get hit boxes at the strike
            // key, tick 4, and both arms get hurt boxes at strike and hold.
            FatalFightClip clip = new FatalFightClip("Special1", false)
                .Key(0, gather, FatalFightSegment.Hold)
                .Key(1, sink, FatalFightSegment.Hold)
                .Key(2, step, FatalFightSegment.Hold)
                .Key(3, slide, FatalFightSegment.Hold)
                .Key(4, strike, FatalFightSegment.Hold)
                .Hit(HandBox(strike, body, false))
                .Hit(HandBox(strike, body, true));
            HurtWith(clip, strike, body, Limb.LeftArm, Limb.RightArm)
                .Key(7, hold, FatalFightSegment.Hold);
            HurtWith(clip, hold, body, Limb.LeftArm, Limb.RightArm)
                .Key(9, rise, FatalFightSegment.Hold)
                .Key(10, settle, FatalFightSegment.Hold)
                .Key(12, stance, FatalFightSegment.Hold)
                .End(16)
                .Event(FatalFightClipEvent.Active, 4)
                .Event(FatalFightClipEvent.Recover, 7);
            clip.FitHurtBoxes(body);
            return clip;
        }

        // CRANE-STEP: a spring into the air with a kick from each foot in turn.
        private static FatalFightClip BuildCraneStep(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose crouch = stance;
            crouch.PelvisY = 0.76f;
            Spine(ref crouch, 26f, 12f, 0f, 10f, 8f, 0f);
            Head(ref crouch, -36f, -6f);
            LArm(ref crouch, 40f, 60f, 30f, -20f);
            RArm(ref crouch, 20f, 70f, 30f, -20f);
            RFoot(ref crouch, -0.3f, 0f, -0.13f, 42f, 20f, 6f);

            FatalFightPose deeper = crouch;
            deeper.PelvisY = 0.74f;
            deeper.ChestPitch = 10f;

            // spring still has the stance's RootY; height first appears at firstKick.
            FatalFightPose spring = stance;
            spring.PelvisY = 0.96f;
            Spine(ref spring, 24f, 2f, 0f, 8f, -2f, 0f);
            Head(ref spring, -34f, 0f);
            LArm(ref spring, 90f, 70f, 20f, -10f);
            RArm(ref spring, 70f, 80f, 20f, -10f);
            LFoot(ref spring, 0.34f, 0f, 0.07f, 10f, 56f);
            RFoot(ref spring, -0.3f, 0f, -0.13f, 30f, 60f, 6f);

            // RootY carries the jump arc and is set before every FootAt call, because FootAt
            // subtracts the root. Were the foot flat, the left ankle target of 1.06 would be
            // stored as 1.06 - AnkleHeight - 0.26. Across the airborne keys the height runs 0.26,
            // 0.42, 0.5, 0.52, 0.48, 0.38 and 0.2.
            FatalFightPose firstKick = stance;
            firstKick.RootY = 0.26f;
            firstKick.PelvisY = 0.96f;
            Spine(ref firstKick, 22f, -10f, 0f, 10f, -6f, 0f);
            Head(ref firstKick, -34f, 6f);
            LArm(ref firstKick, 100f, 80f, 16f, -10f);
            RArm(ref firstKick, 90f, 86f, 20f, -10f);
            FootAt(ref firstKick, body, false, 0.7f, 1.06f, 0.06f, 0f, -6f);
            FootAt(ref firstKick, body, true, -0.06f, 0.74f, -0.12f, 20f, 30f);

            // Copying firstKick also copies its feet, which were stored against RootY 0.26. After
            // RootY rises to 0.42, both feet must be placed again with FootAt, or they would sit
            // 0.16 higher than aimed.
            FatalFightPose firstRise = firstKick;
            firstRise.RootY = 0.42f;
            FootAt(ref firstRise, body, false, 0.7f, 1.22f, 0.06f, 0f, -6f);
            FootAt(ref firstRise, body, true, -0.06f, 0.9f, -0.12f, 20f, 30f);

            FatalFightPose apex = stance;
            apex.RootY = 0.5f;
            apex.PelvisY = 0.94f;
            Spine(ref apex, 12f, -8f, 0f, 10f, -4f, 0f);
            Head(ref apex, -26f, 4f);
            LArm(ref apex, 110f, 76f, 20f, -10f);
            RArm(ref apex, 76f, 84f, 24f, -10f);
            FootAt(ref apex, body, false, 0.3f, 1.02f, 0.07f, 0f, 20f);
            FootAt(ref apex, body, true, 0.3f, 1.16f, -0.1f, 0f, 20f);

            FatalFightPose secondKick = stance;
            secondKick.RootY = 0.52f;
            secondKick.PelvisY = 0.94f;
            Spine(ref secondKick, 6f, -16f, 0f, 12f, -8f, 0f);
            Head(ref secondKick, -12f, 10f);
            LArm(ref secondKick, 120f, 70f, 20f, -10f);
            RArm(ref secondKick, 60f, 80f, 30f, -10f);
            FootAt(ref secondKick, body, true, 0.74f, 1.62f, -0.06f, 0f, -24f);
            FootAt(ref secondKick, body, false, 0.02f, 1.02f, 0.07f, 0f, 30f);

            FatalFightPose secondFall = secondKick;
            secondFall.RootY = 0.48f;
            FootAt(ref secondFall, body, true, 0.74f, 1.58f, -0.06f, 0f, -24f);
            FootAt(ref secondFall, body, false, 0.02f, 0.98f, 0.07f, 0f, 30f);

            FatalFightPose descend = stance;
            descend.RootY = 0.38f;
            descend.PelvisY = 0.94f;
            Spine(ref descend, 20f, 2f, 0f, 10f, 2f, 0f);
            Head(ref descend, -30f, 4f);
            LArm(ref descend, 90f, 60f, 30f, 0f);
            RArm(ref descend, 50f, 60f, 40f, 0f);
            FootAt(ref descend, body, true, 0.3f, 0.92f, -0.12f, 20f, 20f);
            FootAt(ref descend, body, false, 0.12f, 0.82f, 0.07f, 10f, 20f);

            FatalFightPose reach = stance;
            reach.RootY = 0.2f;
            reach.PelvisY = 0.95f;
            Spine(ref reach, 24f, 6f, 0f, 10f, 4f, 0f);
            LArm(ref reach, 80f, 56f, 30f, 20f);
            RArm(ref reach, 40f, 50f, 50f, 10f);
            LFoot(ref reach, 0.32f, 0.05f, 0.07f, 10f, 24f);
            RFoot(ref reach, -0.26f, 0.06f, -0.13f, 36f, 28f, 6f);

            FatalFightPose land = stance;
            land.PelvisY = 0.74f;
            Spine(ref land, 28f, 14f, 0f, 10f, 12f, 0f);
            Head(ref land, -36f, -8f);
            LArm(ref land, 54f, 50f, 36f, 30f);
            RArm(ref land, 24f, 40f, 50f, 20f);

            FatalFightPose absorb = land;
            absorb.PelvisY = 0.72f;
            absorb.ChestPitch = 14f;

            FatalFightPose settle = stance;
            settle.PelvisY = 0.82f;
            settle.ChestPitch = 6f;
            settle.LArmFwd = 60f;

            // Each kick has two keys, each with its own foot box: left at 3 and 4, right at 6 and
            // 7. The Active/Recover pairs 3–5 and 6–8 each span one kick's two keys. TakeOff at 2
            // and Land at 10 fall on the spring and land keys.
            FatalFightClip clip = new FatalFightClip("Special2", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, deeper, FatalFightSegment.Hold)
                .Key(2, spring, FatalFightSegment.Hold)
                .Key(3, firstKick, FatalFightSegment.Hold)
                .Hit(FootBox(firstKick, body, false));
            HurtWith(clip, firstKick, body, Limb.LeftLeg)
                .Key(4, firstRise, FatalFightSegment.Hold)
                .Hit(FootBox(firstRise, body, false));
            HurtWith(clip, firstRise, body, Limb.LeftLeg)
                .Key(5, apex, FatalFightSegment.Hold)
                .Key(6, secondKick, FatalFightSegment.Hold)
                .Hit(FootBox(secondKick, body, true));
            HurtWith(clip, secondKick, body, Limb.RightLeg)
                .Key(7, secondFall, FatalFightSegment.Hold)
                .Hit(FootBox(secondFall, body, true));
            HurtWith(clip, secondFall, body, Limb.RightLeg)
                .Key(8, descend, FatalFightSegment.Hold)
                .Key(9, reach, FatalFightSegment.Hold)
                .Key(10, land, FatalFightSegment.Hold)
                .Key(11, absorb, FatalFightSegment.Hold)
                .Key(13, settle, FatalFightSegment.Hold)
                .Key(15, stance, FatalFightSegment.Hold)
                .End(18)
                .Event(FatalFightClipEvent.TakeOff, 2)
                .Event(FatalFightClipEvent.Active, 3)
                .Event(FatalFightClipEvent.Recover, 5)
                .Event(FatalFightClipEvent.Active, 6)
                .Event(FatalFightClipEvent.Recover, 8)
                .Event(FatalFightClipEvent.Land, 10);
            clip.FitHurtBoxes(body);
            return clip;
        }

        // The guard every other pose starts from.
        public static FatalFightPose Stance(FatalFightBody body)
        {
            // Left is the lead foot, at x 0.34 and z 0.07. The right trails at x -0.3 and z -0.13,
            // turned out 42 with knee 6. A pelvis height of 0.865 is the standing level the other
            // poses raise or lower.
            FatalFightPose p = FatalFightPose.Neutral(body);
            p.PelvisY = 0.865f;
            Spine(ref p, 28f, 3f, 0f, 12f, 1f, 0f);
            p.AbdomenPitch = 2f;
            Head(ref p, -38f, 5f);
            LArm(ref p, 66f, 34f, 52f, 64f);
            RArm(ref p, 40f, -12f, 98f, 34f);
            LFoot(ref p, 0.34f, 0f, 0.07f, 10f);
            RFoot(ref p, -0.3f, 0f, -0.13f, 42f, 0f, 6f);
            return p;
        }

        public static FatalFightPose CrouchPose(FatalFightBody body)
        {
            // Built on Stance, so anything it doesn't set, such as the root, comes from the
            // stance.
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.5f;
            Spine(ref p, 30f, 24f, 0f, 12f, 8f, 0f);
            p.AbdomenPitch = 8f;
            Head(ref p, -36f, -26f);
            LArm(ref p, 58f, 36f, 64f, 60f);
            RArm(ref p, 34f, -10f, 108f, 36f);
            LFoot(ref p, 0.32f, 0f, 0.08f, 12f, 0f, 8f);
            RFoot(ref p, -0.3f, 0f, -0.14f, 40f, 34f, 14f);
            return p;
        }

        // Lying on the back with the pelvis at pelvisX.
        public static FatalFightPose Lying(FatalFightBody body, float pelvisX)
        {
            // A pelvis pitch of -90 lays the trunk flat. KneesToFront runs last because it needs
            // the final foot positions, and it adds an extra 10 to the left knee.
            FatalFightPose p = Stance(body);
            p.RootX = pelvisX;
            p.PelvisY = 0.125f;
            Spine(ref p, 6f, -90f, 0f, -4f, 0f, 3f);
            p.AbdomenPitch = 0f;
            p.AbdomenYaw = 0f;
            Head(ref p, 12f, 14f, -8f);
            LArm(ref p, -8f, 58f, 34f, 10f);
            RArm(ref p, 4f, 74f, 22f, 0f);
            LFoot(ref p, 0.74f, 0.02f, 0.07f, 0f, -62f);
            RFoot(ref p, 0.36f, 0f, -0.12f, 6f);
            KneesToFront(ref p, body, 0f, 10f);
            return p;
        }

        // Rotate the whole body by `pitch` about a centre at centreY, with the
        // feet given relative to the pelvis before the rotation.
        private static void Tumble(ref FatalFightPose p, FatalFightBody body, float pitch, float centreY,
            float hipBelow, float lx, float ly, float lPitch, float rx, float ry, float rPitch)
        {
            // With pitch 0 the pelvis sits hipBelow below a centre at (0, centreY), and it swings
            // around that centre on a circle as pitch changes. With AirPose's centreY 1.16 and
            // hipBelow 0.2, pitch 0 gives RootX 0 and PelvisY 0.96, while pitch 90 gives RootX
            // -0.2 and PelvisY 1.16.
            float sin = (float)Math.Sin(pitch * DegToRad);
            float cos = (float)Math.Cos(pitch * DegToRad);
            float rootX = -hipBelow * sin;
            float pelvisY = centreY - hipBelow * cos;
            p.RootX = rootX;
            // RootY is forced to 0 and RootX is overwritten, so any earlier root offset is lost
            // and the height lives in PelvisY instead.
            p.RootY = 0f;
            p.PelvisY = pelvisY;
            // The pitch is added to whatever pelvis pitch the pose already had, so AirPose's own
            // tuck pitch survives the rotation.
            p.PelvisPitch = pitch + p.PelvisPitch;
            // Foot offsets are rotated by the same angle and lifted by pelvisY. x isn't shifted by
            // rootX because feet are stored relative to the root. At pitch 0 a lead offset of
            // (0.1, -0.86) becomes the foot position (0.1, 0.10).
            p.LFoot = new Dunk98Vec3(lx * cos + ly * sin, pelvisY - lx * sin + ly * cos, p.LFoot.Z);
            p.RFoot = new Dunk98Vec3(rx * cos + ry * sin, pelvisY - rx * sin + ry * cos, p.RFoot.Z);
            // Turn-out is cleared, and each foot's pitch is the body pitch plus its own extra, so
            // the feet tilt along with the tumbling body.
            p.LFootOut = 0f;
            p.RFootOut = 0f;
            p.LFootPitch = pitch + lPitch;
            p.RFootPitch = pitch + rPitch;
            // Knees are re-aimed last, once the rotated feet are in place.
            KneesToFront(ref p, body);
        }

        /// <summary>
        /// GetUp and Thrown also take def.Model so they can measure the posed mesh against the
        /// floor; the other builders need only the body.
        /// </summary>
        private static void AddMoves(FatalFightFighterDef def, FatalFightBody body)
        {
            def.Set(FatalFightMove.Stand, BuildStand(body));
            def.Set(FatalFightMove.WalkForward, BuildWalkForward(body));
            def.Set(FatalFightMove.WalkBack, BuildWalkBack(body));
            def.Set(FatalFightMove.CrouchDown, BuildCrouchDown(body));
            def.Set(FatalFightMove.Crouch, BuildCrouch(body));
            def.Set(FatalFightMove.StandUp, BuildStandUp(body));
            def.Set(FatalFightMove.JumpUp, BuildJumpUp(body));
            def.Set(FatalFightMove.JumpForward, BuildJumpForward(body));
            def.Set(FatalFightMove.JumpBack, BuildJumpBack(body));
            def.Set(FatalFightMove.Land, BuildLand(body));
            def.Set(FatalFightMove.BlockStand, BuildBlockStand(body));
            def.Set(FatalFightMove.BlockCrouch, BuildBlockCrouch(body));
            def.Set(FatalFightMove.BlockHitStand, BuildBlockHitStand(body));
            def.Set(FatalFightMove.BlockHitCrouch, BuildBlockHitCrouch(body));
            def.Set(FatalFightMove.HitHigh, BuildHitHigh(body));
            def.Set(FatalFightMove.HitLow, BuildHitLow(body));
            def.Set(FatalFightMove.HitCrouch, BuildHitCrouch(body));
            def.Set(FatalFightMove.HitAir, BuildHitAir(body));
            def.Set(FatalFightMove.Knockdown, BuildKnockdown(body));
            def.Set(FatalFightMove.GetUp, BuildGetUp(body, def.Model));
            def.Set(FatalFightMove.Win, BuildWin(body));
            def.Set(FatalFightMove.Lose, BuildLose(body));
            def.Set(FatalFightMove.Thrown, BuildThrown(body, def.Model));
        }

        private static FatalFightClip BuildStand(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose dip = stance;
            dip.PelvisY -= 0.018f;
            dip.ChestPitch = 3f;
            dip.HeadPitch = 7f;
            dip.LArmFwd = 63f;
            dip.RElbow = 102f;

            FatalFightPose rise = stance;
            rise.PelvisY += 0.006f;
            rise.ChestPitch = -1f;
            rise.ChestYaw = 14f;
            rise.HeadPitch = 3f;
            rise.LArmFwd = 69f;
            rise.LElbow = 48f;
            rise.RArmFwd = 43f;

            FatalFightPose shift = stance;
            shift.PelvisY -= 0.01f;
            shift.PelvisRoll = -2f;
            shift.ChestRoll = 1f;
            shift.HeadYaw = -35f;
            shift.HeadRoll = -2f;
            shift.LArmFwd = 64f;
            shift.LWrist = 60f;

            // Only the keys at 2 and 9 use Linear segments. rise is keyed at both 5 and 9, so that
            // span starts and ends on the same pose; the loop ends at 18.
            FatalFightClip clip = new FatalFightClip("Stand", true)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(2, dip, FatalFightSegment.Linear)
                .Key(5, rise, FatalFightSegment.Hold)
                .Key(9, rise, FatalFightSegment.Linear)
                .Key(12, shift, FatalFightSegment.Hold)
                .Key(15, stance, FatalFightSegment.Hold)
                .End(18);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildWalkForward(FatalFightBody body)
        {
            // Per-key tables for an eight-key loop; each must hold exactly eight values, because
            // the loop below reads keys 0–7. The lead foot lifts on keys 1–2 and is down at key 3,
            // and the rear foot lifts on keys 5–6 and is down at key 7; these are the two Step
            // ticks.
            float[] leadX = { 0.21f, 0.27f, 0.38f, 0.46f, 0.41f, 0.36f, 0.31f, 0.26f };
            float[] leadY = { 0f, 0.05f, 0.07f, 0f, 0f, 0f, 0f, 0f };
            float[] leadPitch = { 18f, 10f, -6f, 0f, 0f, 0f, 0f, 6f };
            float[] rearX = { -0.17f, -0.22f, -0.27f, -0.32f, -0.37f, -0.31f, -0.2f, -0.12f };
            float[] rearY = { 0f, 0f, 0f, 0f, 0f, 0.05f, 0.07f, 0f };
            float[] rearPitch = { 0f, 0f, 0f, 6f, 24f, 14f, 0f, 0f };
            float[] pelvisY = { 0.862f, 0.876f, 0.873f, 0.85f, 0.857f, 0.873f, 0.869f, 0.851f };
            float[] pelvisYaw = { 28f, 25f, 24f, 27f, 30f, 32f, 31f, 29f };
            float[] pelvisRoll = { 0f, -2f, -2f, 0f, 0f, 2f, 1f, 0f };
            float[] chestYaw = { 12f, 15f, 15f, 11f, 9f, 8f, 10f, 12f };
            float[] chestPitch = { 2f, 3f, 4f, 3f, 1f, 1f, 2f, 3f };
            float[] headPitch = { 5f, 4f, 4f, 8f, 6f, 4f, 4f, 7f };
            float[] lArmFwd = { 66f, 64f, 62f, 65f, 67f, 69f, 67f, 66f };
            float[] lElbow = { 52f, 55f, 57f, 54f, 50f, 49f, 51f, 52f };
            float[] rArmFwd = { 40f, 42f, 45f, 41f, 38f, 36f, 39f, 40f };
            float[] rElbow = { 98f, 96f, 94f, 99f, 101f, 101f, 99f, 98f };

            FatalFightClip clip = new FatalFightClip("WalkForward", true).WithSpeed(0.75f);
            for (int key = 0; key < 8; key++)
            {
                // Each key starts from a fresh stance and overwrites only the tabled values, so
                // head yaw, arm spread and wrists stay at stance values throughout.
                FatalFightPose p = Stance(body);
                p.PelvisY = pelvisY[key];
                p.PelvisYaw = pelvisYaw[key];
                p.PelvisRoll = pelvisRoll[key];
                p.ChestYaw = chestYaw[key];
                p.ChestPitch = chestPitch[key];
                p.HeadPitch = headPitch[key];
                p.LArmFwd = lArmFwd[key];
                p.LElbow = lElbow[key];
                p.RArmFwd = rArmFwd[key];
                p.RElbow = rElbow[key];
                LFoot(ref p, leadX[key], leadY[key], 0.07f, 10f, leadPitch[key]);
                // The rear foot keeps the stance's z of -0.13, turn-out 42 and knee 6 on every
                // key; only x, y and pitch change.
                RFoot(ref p, rearX[key], rearY[key], -0.13f, 42f, rearPitch[key], 6f);
                clip.Key(key, p, FatalFightSegment.Hold);
            }
            clip.End(8)
                .Event(FatalFightClipEvent.Step, 3)
                .Event(FatalFightClipEvent.Step, 7);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildWalkBack(FatalFightBody body)
        {
            // A ten-key loop, so every table needs ten values. The rear foot lifts on keys 1–2 and
            // sets down at key 3, reaching x -0.48. The lead foot lifts on keys 6–7 and sets down
            // at key 8. These are the two Step ticks.
            float[] rearX = { -0.2f, -0.28f, -0.4f, -0.48f, -0.44f, -0.4f, -0.36f, -0.32f, -0.28f, -0.24f };
            float[] rearY = { 0f, 0.05f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f };
            float[] rearPitch = { 14f, 10f, 4f, 0f, 0f, 0f, 0f, 0f, 0f, 6f };
            float[] leadX = { 0.22f, 0.26f, 0.3f, 0.34f, 0.38f, 0.42f, 0.34f, 0.22f, 0.14f, 0.18f };
            float[] leadY = { 0f, 0f, 0f, 0f, 0f, 0f, 0.04f, 0.05f, 0f, 0f };
            float[] leadPitch = { 0f, 0f, 0f, 0f, 0f, 10f, 6f, -4f, 0f, 0f };
            float[] pelvisY = { 0.86f, 0.872f, 0.866f, 0.848f, 0.855f, 0.862f, 0.871f, 0.866f, 0.85f, 0.855f };
            float[] pelvisYaw = { 30f, 31f, 32f, 30f, 29f, 28f, 26f, 27f, 29f, 30f };
            float[] chestYaw = { 14f, 12f, 11f, 13f, 14f, 15f, 17f, 16f, 14f, 14f };
            float[] chestPitch = { 4f, 2f, 1f, 3f, 4f, 4f, 3f, 3f, 5f, 4f };
            float[] headPitch = { 8f, 7f, 6f, 9f, 8f, 8f, 7f, 7f, 10f, 9f };
            float[] lArmFwd = { 70f, 72f, 73f, 70f, 69f, 70f, 72f, 72f, 69f, 70f };
            float[] lElbow = { 60f, 58f, 57f, 61f, 62f, 61f, 58f, 58f, 62f, 61f };
            float[] rArmFwd = { 44f, 42f, 41f, 45f, 46f, 45f, 43f, 43f, 46f, 45f };

            // Same looping layout as WalkForward, but with a negative speed.
            FatalFightClip clip = new FatalFightClip("WalkBack", true).WithSpeed(-0.6f);
            for (int key = 0; key < 10; key++)
            {
                FatalFightPose p = Stance(body);
                p.PelvisY = pelvisY[key];
                p.PelvisYaw = pelvisYaw[key];
                p.ChestYaw = chestYaw[key];
                p.ChestPitch = chestPitch[key];
                p.HeadPitch = headPitch[key];
                p.LArmFwd = lArmFwd[key];
                p.LElbow = lElbow[key];
                p.RArmFwd = rArmFwd[key];
                // The right elbow is fixed at 104 on every key, 6 more than the stance's 98; no
                // table drives it.
                p.RElbow = 104f;
                LFoot(ref p, leadX[key], leadY[key], 0.07f, 10f, leadPitch[key]);
                RFoot(ref p, rearX[key], rearY[key], -0.13f, 42f, rearPitch[key], 6f);
                clip.Key(key, p, FatalFightSegment.Hold);
            }
            clip.End(10)
                .Event(FatalFightClipEvent.Step, 3)
                .Event(FatalFightClipEvent.Step, 8);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildCrouchDown(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            FatalFightPose crouch = CrouchPose(body);

            // Starts partway from stance toward crouch, at 0.55, rather than at the stance. dip
            // then goes 0.03 below the crouch's pelvis height before settling on it at tick 2.
            FatalFightPose halfway = FatalFightPose.Lerp(stance, crouch, 0.55f);
            halfway.HeadPitch = -6f;
            halfway.ChestPitch = 9f;

            FatalFightPose dip = crouch;
            dip.PelvisY -= 0.03f;
            dip.ChestPitch = 11f;
            dip.HeadPitch = -22f;
            dip.LArmFwd = 54f;

            FatalFightClip clip = new FatalFightClip("CrouchDown", false)
                .Key(0, halfway, FatalFightSegment.Hold)
                .Key(1, dip, FatalFightSegment.Hold)
                .Key(2, crouch, FatalFightSegment.Hold)
                .End(3);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildCrouch(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose dip = crouch;
            dip.PelvisY -= 0.014f;
            dip.ChestPitch = 10f;
            dip.HeadPitch = -24f;
            dip.LArmFwd = 55f;

            FatalFightPose rise = crouch;
            rise.PelvisY += 0.006f;
            rise.ChestPitch = 7f;
            rise.LArmFwd = 61f;
            rise.LElbow = 60f;
            rise.RArmFwd = 37f;
            rise.HeadPitch = -28f;

            FatalFightClip clip = new FatalFightClip("Crouch", true)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(3, dip, FatalFightSegment.Linear)
                .Key(6, dip, FatalFightSegment.Hold)
                .Key(9, rise, FatalFightSegment.Hold)
                .Key(13, crouch, FatalFightSegment.Hold)
                .End(16);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildStandUp(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            // The reverse of CrouchDown: 0.55 of the way from crouch toward stance, then 0.012
            // above standing height before settling.
            FatalFightPose halfway = FatalFightPose.Lerp(CrouchPose(body), stance, 0.55f);
            halfway.ChestPitch = 6f;
            halfway.HeadPitch = -4f;

            FatalFightPose overshoot = stance;
            overshoot.PelvisY += 0.012f;
            overshoot.ChestPitch = -1f;
            overshoot.HeadPitch = 3f;
            overshoot.LArmFwd = 69f;

            FatalFightClip clip = new FatalFightClip("StandUp", false)
                .Key(0, halfway, FatalFightSegment.Hold)
                .Key(1, overshoot, FatalFightSegment.Hold)
                .Key(2, stance, FatalFightSegment.Hold)
                .End(3);
            clip.FitHurtBoxes(body);
            return clip;
        }

        /// <summary>
        /// deeper lowers the pelvis and adds 80 degrees of pelvis pitch per unit. deeper 0.04 gives
        /// PelvisY 0.68 and pitch 19.2, and 0.05 gives 0.67 and 20.
        /// </summary>
        private static FatalFightPose PreJump(FatalFightBody body, float deeper)
        {
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.72f - deeper;
            Spine(ref p, 26f, 16f + deeper * 80f, 0f, 10f, 10f, 0f);
            Head(ref p, -36f, -6f);
            LArm(ref p, 26f, 30f, 44f, 30f);
            RArm(ref p, -14f, 14f, 52f, 20f);
            RFoot(ref p, -0.3f, 0f, -0.13f, 42f, 10f, 6f);
            return p;
        }

        /// <summary>
        /// lean adds fully to pelvis pitch and half to chest pitch. Lean 12 (forward jump) gives 14
        /// and 4; lean -8 (back jump) gives -6 and -6.
        /// </summary>
        private static FatalFightPose TakeOffPose(FatalFightBody body, float lean)
        {
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.97f;
            Spine(ref p, 22f, 2f + lean, 0f, 8f, -2f + lean * 0.5f, 0f);
            Head(ref p, -34f, 0f);
            LArm(ref p, 118f, 30f, 46f, 40f);
            RArm(ref p, 84f, 6f, 64f, 30f);
            LFoot(ref p, 0.34f, 0f, 0.07f, 10f, 58f);
            RFoot(ref p, -0.3f, 0f, -0.13f, 30f, 62f, 6f);
            return p;
        }

        // An airborne pose: `tuck` draws the legs up, `tight` curls the body for
        // a somersault, and `pitch` turns the whole figure.
        private static FatalFightPose AirPose(FatalFightBody body, float pitch, float tuck, float lean, float tight = 0f)
        {
            // tuck and tight add pitch to pelvis, abdomen and chest. With tuck 1 and tight 1,
            // PelvisPitch = 8 - 4 + 10 = 14 before Tumble adds the whole-body pitch.
            FatalFightPose p = Stance(body);
            p.PelvisPitch = 8f * tuck - 4f + 10f * tight;
            p.AbdomenPitch = 10f * tuck + 10f * tight;
            p.ChestPitch = 6f * tuck + lean + 8f * tight;
            p.PelvisYaw = 20f;
            p.ChestYaw = 10f;
            Head(ref p, -32f, -8f * tuck - lean * 0.6f + 14f * tight);
            LArm(ref p, 62f + 6f * tuck, 30f, 70f + 20f * tuck, 50f);
            RArm(ref p, 30f + 20f * tuck, 0f, 96f, 30f);
            // Foot offsets are given relative to the pelvis. tuck blends from hanging to drawn up,
            // then tight blends toward the curled values. Lead y goes from -0.86 at tuck 0 to -0.3
            // at tuck 1, and to -0.16 when fully tight.
            float leadX = Dunk98Util.Lerp(Dunk98Util.Lerp(0.1f, 0.2f, tuck), 0.22f, tight);
            float leadY = Dunk98Util.Lerp(Dunk98Util.Lerp(-0.86f, -0.3f, tuck), -0.16f, tight);
            float rearX = Dunk98Util.Lerp(Dunk98Util.Lerp(-0.12f, -0.24f, tuck), 0.15f, tight);
            float rearY = Dunk98Util.Lerp(Dunk98Util.Lerp(-0.82f, -0.42f, tuck), -0.2f, tight);
            // Curled poses replace the arms set just above, so any arm change for a tight pose
            // must be made here or after AirPose returns.
            if (tight > 0f)
            {
                LArm(ref p, 70f, 24f, 100f, 40f);
                RArm(ref p, 60f, 6f, 106f, 40f);
            }
            // Centre 1.16 with the pelvis 0.2 below it puts the pelvis at 0.96 when upright. The
            // feet pitch 30 and 36 on top of the body pitch.
            Tumble(ref p, body, pitch, 1.16f, 0.2f, leadX, leadY, 30f, rearX, rearY, 36f);
            return p;
        }

        // The lowest point of the posed model.
        private static float MeshLow(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            // Poses every piece with the joint of the same index and returns the lowest
            // transformed vertex Y. Pieces 0–15 are checked and null ones skipped; if none had
            // vertices, the result would stay float.MaxValue.
            FatalFightSkeleton skeleton = Solve(p, body);
            float lowest = float.MaxValue;
            for (int piece = 0; piece < 16; piece++)
            {
                FatalFightMesh mesh = model.Pieces[piece];
                if (mesh == null) continue;
                Dunk98Xform xform = skeleton.Local[piece];
                for (int v = 0; v < mesh.VertCount; v++)
                {
                    lowest = Math.Min(lowest, xform.Apply(mesh.Verts[v]).Y);
                }
            }
            return lowest;
        }

        // Lift the pose so no part of the model is below the floor.
        private static void Ground(ref FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            // Only raises the pose: a lowest point of -0.04 adds 0.04 to RootY, while a pose
            // already above the floor stays where it is.
            float lowest = MeshLow(p, body, model);
            if (lowest < 0f)
            {
                p.RootY -= lowest;
            }
        }

        private static FatalFightClip BuildJumpUp(FatalFightBody body)
        {
            // All three jumps share one frame layout: crouch at 0, take-off at 2, airborne keys
            // through 9, reach at 10 and contact at 12. TakeOff, Apex and Land fire at 2, 7 and
            // 12, and each clip ends at 13.
            FatalFightPose crouch = PreJump(body, 0f);
            FatalFightPose deeper = PreJump(body, 0.04f);
            FatalFightPose takeOff = TakeOffPose(body, 0f);
            FatalFightPose rise = AirPose(body, 0f, 0.35f, 0f);
            FatalFightPose tuck = AirPose(body, 6f, 1f, 2f);
            FatalFightPose apex = AirPose(body, 8f, 1f, 4f);
            // The apex overrides are written after AirPose, which would otherwise overwrite them.
            apex.LArmFwd = 74f;
            apex.HeadPitch = -6f;
            FatalFightPose fall = AirPose(body, 4f, 0.5f, 2f);
            FatalFightPose reach = Reach(body);
            FatalFightPose contact = LandingContact(body);

            FatalFightClip clip = new FatalFightClip("JumpUp", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, deeper, FatalFightSegment.Hold)
                .Key(2, takeOff, FatalFightSegment.Hold)
                .Key(3, rise, FatalFightSegment.Hold)
                .Key(4, tuck, FatalFightSegment.Hold)
                .Key(6, apex, FatalFightSegment.Hold)
                .Key(9, fall, FatalFightSegment.Hold)
                .Key(10, reach, FatalFightSegment.Hold)
                .Key(12, contact, FatalFightSegment.Hold)
                .End(13)
                .Event(FatalFightClipEvent.TakeOff, 2)
                .Event(FatalFightClipEvent.Apex, 7)
                .Event(FatalFightClipEvent.Land, 12);
            clip.FitHurtBoxes(body);
            return clip;
        }

        // Legs reaching for the floor at the end of a jump.
        private static FatalFightPose Reach(FatalFightBody body)
        {
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.95f;
            Spine(ref p, 24f, 6f, 0f, 10f, 4f, 0f);
            Head(ref p, -34f, 2f);
            LArm(ref p, 70f, 44f, 40f, 56f);
            RArm(ref p, 54f, 10f, 70f, 30f);
            LFoot(ref p, 0.3f, 0.05f, 0.07f, 10f, 26f);
            RFoot(ref p, -0.24f, 0.06f, -0.13f, 36f, 30f, 6f);
            return p;
        }

        private static FatalFightPose LandingContact(FatalFightBody body)
        {
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.9f;
            Spine(ref p, 26f, 6f, 0f, 10f, 4f, 0f);
            Head(ref p, -36f, 4f);
            LArm(ref p, 66f, 46f, 40f, 56f);
            RArm(ref p, 48f, 8f, 76f, 30f);
            RFoot(ref p, -0.3f, 0f, -0.13f, 42f, 8f, 6f);
            return p;
        }

        private static FatalFightClip BuildJumpForward(FatalFightBody body)
        {
            FatalFightPose crouch = PreJump(body, 0f);
            crouch.ChestPitch = 14f;
            FatalFightPose deeper = PreJump(body, 0.05f);
            deeper.ChestPitch = 18f;
            FatalFightPose takeOff = TakeOffPose(body, 12f);
            // The tumble pitch runs 36, -265, -195, -130, -72, -26, -6, then 0 at reach. Adding
            // 360 to the negative values gives 95, 165, 230, 288, 334 and 354, so the figure turns
            // through one full revolution in rising pitch, about 60 to 70 degrees per key
            // mid-flip.
            FatalFightPose rise = AirPose(body, 36f, 0.8f, 6f, 0.4f);
            FatalFightPose flip1 = AirPose(body, -265f, 1f, 6f, 1f);
            FatalFightPose flip2 = AirPose(body, -195f, 1f, 6f, 1f);
            FatalFightPose flip3 = AirPose(body, -130f, 1f, 6f, 1f);
            FatalFightPose flip4 = AirPose(body, -72f, 1f, 4f, 0.8f);
            FatalFightPose unfold = AirPose(body, -26f, 0.9f, 2f, 0.3f);
            FatalFightPose fall = AirPose(body, -6f, 0.5f, 2f);
            FatalFightPose reach = Reach(body);
            FatalFightPose contact = LandingContact(body);

            FatalFightClip clip = new FatalFightClip("JumpForward", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, deeper, FatalFightSegment.Hold)
                .Key(2, takeOff, FatalFightSegment.Hold)
                .Key(3, rise, FatalFightSegment.Hold)
                .Key(4, flip1, FatalFightSegment.Hold)
                .Key(5, flip2, FatalFightSegment.Hold)
                .Key(6, flip3, FatalFightSegment.Hold)
                .Key(7, flip4, FatalFightSegment.Hold)
                .Key(8, unfold, FatalFightSegment.Hold)
                .Key(9, fall, FatalFightSegment.Hold)
                .Key(10, reach, FatalFightSegment.Hold)
                .Key(12, contact, FatalFightSegment.Hold)
                .End(13)
                .Event(FatalFightClipEvent.TakeOff, 2)
                .Event(FatalFightClipEvent.Apex, 7)
                .Event(FatalFightClipEvent.Land, 12);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildJumpBack(FatalFightBody body)
        {
            FatalFightPose crouch = PreJump(body, 0f);
            crouch.ChestPitch = 4f;
            crouch.PelvisPitch = 10f;
            FatalFightPose deeper = PreJump(body, 0.03f);
            deeper.ChestPitch = 6f;
            FatalFightPose takeOff = TakeOffPose(body, -8f);
            // Pitch only leans back to -38 at the apex and returns through -20 and -6; there is no
            // full turn.
            FatalFightPose rise = AirPose(body, -14f, 0.5f, -2f);
            FatalFightPose tuck = AirPose(body, -30f, 1f, -2f);
            FatalFightPose apex = AirPose(body, -38f, 1f, 0f);
            // The apex spreads both arms outward after AirPose has set them.
            apex.LArmFwd = 40f;
            apex.LArmOut = 50f;
            apex.RArmFwd = 10f;
            apex.RArmOut = 30f;
            FatalFightPose fall = AirPose(body, -20f, 0.7f, 0f);
            FatalFightPose unfold = AirPose(body, -6f, 0.4f, 2f);
            FatalFightPose reach = Reach(body);
            FatalFightPose contact = LandingContact(body);

            FatalFightClip clip = new FatalFightClip("JumpBack", false)
                .Key(0, crouch, FatalFightSegment.Hold)
                .Key(1, deeper, FatalFightSegment.Hold)
                .Key(2, takeOff, FatalFightSegment.Hold)
                .Key(3, rise, FatalFightSegment.Hold)
                .Key(4, tuck, FatalFightSegment.Hold)
                .Key(6, apex, FatalFightSegment.Hold)
                .Key(8, fall, FatalFightSegment.Hold)
                .Key(9, unfold, FatalFightSegment.Hold)
                .Key(10, reach, FatalFightSegment.Hold)
                .Key(12, contact, FatalFightSegment.Hold)
                .End(13)
                .Event(FatalFightClipEvent.TakeOff, 2)
                .Event(FatalFightClipEvent.Apex, 7)
                .Event(FatalFightClipEvent.Land, 12);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildLand(FatalFightBody body)
        {
            FatalFightPose impact = Stance(body);
            impact.PelvisY = 0.7f;
            Spine(ref impact, 28f, 16f, 0f, 10f, 14f, 0f);
            Head(ref impact, -36f, -10f);
            LArm(ref impact, 50f, 52f, 36f, 50f);
            RArm(ref impact, 26f, 26f, 56f, 30f);

            FatalFightPose absorb = impact;
            absorb.PelvisY = 0.68f;
            absorb.ChestPitch = 16f;
            absorb.HeadPitch = -12f;

            FatalFightPose rise = Stance(body);
            rise.PelvisY = 0.82f;
            rise.ChestPitch = 6f;
            rise.LArmFwd = 60f;
            rise.RArmFwd = 34f;

            // NoInBetween appears on this clip and on the block-hit, hit, knockdown, get-up and
            // thrown clips. Land fires at tick 0, the impact key.
            FatalFightClip clip = new FatalFightClip("Land", false)
                .Key(0, impact, FatalFightSegment.Hold)
                .Key(1, absorb, FatalFightSegment.Hold)
                .Key(3, rise, FatalFightSegment.Hold)
                .Key(4, Stance(body), FatalFightSegment.Hold)
                .End(5)
                .NoInBetween()
                .Event(FatalFightClipEvent.Land, 0);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightPose BlockPose(FatalFightBody body, bool crouch)
        {
            // Crouching keeps CrouchPose's pelvis height, while standing drops it to 0.845. The
            // left arm gets a -20 twist, the only arm twist set anywhere in this fighter.
            FatalFightPose p = crouch ? CrouchPose(body) : Stance(body);
            if (!crouch)
            {
                p.PelvisY = 0.845f;
            }
            p.PelvisYaw = crouch ? 24f : 22f;
            p.ChestYaw = 6f;
            p.ChestPitch = crouch ? 12f : 7f;
            Head(ref p, -30f, crouch ? -14f : 16f);
            LArm(ref p, 70f, 18f, 118f, 14f, -20f);
            RArm(ref p, 58f, -30f, 104f, 20f);
            return p;
        }

        private static FatalFightClip BuildBlockStand(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            FatalFightPose block = BlockPose(body, false);
            // The clip opens 0.6 of the way into the block and reaches the full block at tick 1.
            FatalFightPose raise = FatalFightPose.Lerp(stance, block, 0.6f);

            FatalFightClip clip = new FatalFightClip("BlockStand", false)
                .Key(0, raise, FatalFightSegment.Hold)
                .Key(1, block, FatalFightSegment.Hold)
                .End(3);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildBlockCrouch(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);
            FatalFightPose block = BlockPose(body, true);
            FatalFightPose raise = FatalFightPose.Lerp(crouch, block, 0.6f);

            FatalFightClip clip = new FatalFightClip("BlockCrouch", false)
                .Key(0, raise, FatalFightSegment.Hold)
                .Key(1, block, FatalFightSegment.Hold)
                .End(3);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BlockHit(FatalFightBody body, bool crouch, string name)
        {
            FatalFightPose block = BlockPose(body, crouch);

            // The jolt is relative to the block: the pelvis drops 0.02, pelvis and chest pitch
            // drop by 6 and 8, and head pitch rises by 6. Only the standing version changes the
            // foot pitches.
            FatalFightPose jolt = block;
            jolt.PelvisY -= 0.02f;
            jolt.PelvisPitch -= 6f;
            jolt.ChestPitch -= 8f;
            jolt.HeadPitch += 6f;
            jolt.LElbow = 128f;
            jolt.LArmFwd = 64f;
            jolt.RElbow = 116f;
            if (!crouch)
            {
                jolt.RFootPitch = 0f;
                jolt.LFootPitch = 10f;
            }

            // Halfway between the jolt and the block, keyed at 2 before the full block at 3.
            FatalFightPose recover = FatalFightPose.Lerp(jolt, block, 0.5f);

            FatalFightClip clip = new FatalFightClip(name, false)
                .Key(0, jolt, FatalFightSegment.Hold)
                .Key(2, recover, FatalFightSegment.Hold)
                .Key(3, block, FatalFightSegment.Hold)
                .End(4)
                .NoInBetween();
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildBlockHitStand(FatalFightBody body)
        {
            return BlockHit(body, false, "BlockHitStand");
        }

        private static FatalFightClip BuildBlockHitCrouch(FatalFightBody body)
        {
            return BlockHit(body, true, "BlockHitCrouch");
        }

        private static FatalFightClip BuildHitHigh(FatalFightBody body)
        {
            // Hit reactions open directly on the recoil pose at tick 0 and end on the plain stance
            // at tick 6, two ticks before End(8).
            FatalFightPose recoil = Stance(body);
            recoil.PelvisY = 0.85f;
            Spine(ref recoil, 34f, -6f, 2f, 22f, -14f, 4f);
            Head(ref recoil, -24f, -30f, 8f);
            LArm(ref recoil, 34f, 52f, 34f, 20f);
            RArm(ref recoil, 12f, 30f, 56f, 10f);
            RFoot(ref recoil, -0.3f, 0f, -0.13f, 42f, 0f, 6f);
            LFoot(ref recoil, 0.34f, 0f, 0.07f, 10f, 12f);

            FatalFightPose rebound = recoil;
            rebound.ChestPitch = -6f;
            rebound.HeadPitch = -12f;
            rebound.HeadRoll = 3f;
            rebound.LArmFwd = 44f;
            rebound.LElbow = 50f;
            rebound.RArmFwd = 24f;
            rebound.RElbow = 80f;

            FatalFightPose recover = Stance(body);
            recover.PelvisY = 0.85f;
            recover.ChestPitch = 3f;
            recover.HeadPitch = 6f;
            recover.LArmFwd = 58f;
            recover.LElbow = 64f;

            FatalFightClip clip = new FatalFightClip("HitHigh", false)
                .Key(0, recoil, FatalFightSegment.Hold)
                .Key(2, rebound, FatalFightSegment.Hold)
                .Key(4, recover, FatalFightSegment.Hold)
                .Key(6, Stance(body), FatalFightSegment.Hold)
                .End(8)
                .NoInBetween();
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildHitLow(FatalFightBody body)
        {
            FatalFightPose doubled = Stance(body);
            doubled.PelvisY = 0.82f;
            Spine(ref doubled, 24f, 12f, -2f, 8f, 20f, 0f);
            // The abdomen pitch of 16, with chest pitch 20, folds the trunk forward more than any
            // standing pose here.
            doubled.AbdomenPitch = 16f;
            Head(ref doubled, -34f, 14f, -4f);
            LArm(ref doubled, 30f, 18f, 104f, 20f);
            RArm(ref doubled, 22f, -18f, 118f, 26f);
            LFoot(ref doubled, 0.34f, 0f, 0.07f, 10f, 6f);

            FatalFightPose rebound = doubled;
            rebound.PelvisY = 0.835f;
            rebound.ChestPitch = 12f;
            rebound.AbdomenPitch = 9f;
            rebound.HeadPitch = 6f;
            rebound.LArmFwd = 44f;
            rebound.LElbow = 82f;

            FatalFightPose recover = Stance(body);
            recover.PelvisY = 0.85f;
            recover.ChestPitch = 5f;
            recover.LArmFwd = 60f;

            FatalFightClip clip = new FatalFightClip("HitLow", false)
                .Key(0, doubled, FatalFightSegment.Hold)
                .Key(2, rebound, FatalFightSegment.Hold)
                .Key(4, recover, FatalFightSegment.Hold)
                .Key(6, Stance(body), FatalFightSegment.Hold)
                .End(8)
                .NoInBetween();
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildHitCrouch(FatalFightBody body)
        {
            // Starts from CrouchPose with the chest thrown back to -18, and returns to CrouchPose
            // at tick 4; the clip ends at 7.
            FatalFightPose recoil = CrouchPose(body);
            recoil.PelvisY = 0.49f;
            recoil.PelvisPitch = 6f;
            recoil.AbdomenPitch = 0f;
            recoil.ChestPitch = -18f;
            recoil.ChestYaw = 24f;
            Head(ref recoil, -22f, -44f, 10f);
            LArm(ref recoil, 30f, 54f, 30f, 20f);
            RArm(ref recoil, 10f, 30f, 60f, 10f);

            FatalFightPose rebound = recoil;
            rebound.ChestPitch = 2f;
            rebound.HeadPitch = -30f;
            rebound.LArmFwd = 44f;
            rebound.LElbow = 50f;

            FatalFightClip clip = new FatalFightClip("HitCrouch", false)
                .Key(0, recoil, FatalFightSegment.Hold)
                .Key(2, rebound, FatalFightSegment.Hold)
                .Key(4, CrouchPose(body), FatalFightSegment.Hold)
                .End(7)
                .NoInBetween();
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildHitAir(FatalFightBody body)
        {
            // Head and arms are set after AirPose because AirPose writes them. The whole-body
            // pitch grows from -24 to -44 to -58 across the three keys.
            FatalFightPose recoil = AirPose(body, -24f, 0.4f, -10f);
            Head(ref recoil, -26f, -26f, 6f);
            LArm(ref recoil, 96f, 44f, 26f, 10f);
            RArm(ref recoil, 132f, 30f, 40f, 10f);

            FatalFightPose spin = AirPose(body, -44f, 0.3f, -12f);
            Head(ref spin, -24f, -20f, 4f);
            LArm(ref spin, 120f, 40f, 30f, 10f);
            RArm(ref spin, 150f, 26f, 52f, 10f);

            FatalFightPose fall = AirPose(body, -58f, 0.5f, -8f);
            Head(ref fall, -26f, -10f, 2f);
            LArm(ref fall, 112f, 50f, 40f, 10f);
            RArm(ref fall, 140f, 34f, 60f, 10f);

            FatalFightClip clip = new FatalFightClip("HitAir", false)
                .Key(0, recoil, FatalFightSegment.Hold)
                .Key(2, spin, FatalFightSegment.Hold)
                .Key(5, fall, FatalFightSegment.Hold)
                .End(8)
                .NoInBetween();
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildKnockdown(FatalFightBody body)
        {
            FatalFightPose recoil = Stance(body);
            recoil.PelvisY = 0.86f;
            Spine(ref recoil, 32f, -12f, 2f, 20f, -16f, 4f);
            Head(ref recoil, -24f, -32f, 8f);
            LArm(ref recoil, 44f, 56f, 26f, 10f);
            RArm(ref recoil, 24f, 34f, 50f, 10f);
            LFoot(ref recoil, 0.34f, 0f, 0.07f, 10f, 14f);

            FatalFightPose topple = Stance(body);
            // The body drifts back as it falls: RootX is -0.06 at topple and -0.12 while falling,
            // and the pelvis sits at -0.15 once lying.
            topple.RootX = -0.06f;
            topple.PelvisY = 0.7f;
            Spine(ref topple, 26f, -34f, 4f, 12f, -12f, 4f);
            Head(ref topple, -20f, 10f, 6f);
            LArm(ref topple, 84f, 54f, 30f, 10f);
            RArm(ref topple, 64f, 40f, 44f, 10f);
            LFoot(ref topple, 0.46f, 0.16f, 0.07f, 4f, 30f);
            RFoot(ref topple, -0.24f, 0f, -0.13f, 40f, 16f, 6f);

            FatalFightPose falling = Stance(body);
            falling.RootX = -0.12f;
            falling.PelvisY = 0.42f;
            Spine(ref falling, 16f, -62f, 2f, 6f, -8f, 2f);
            Head(ref falling, -10f, 22f, 4f);
            LArm(ref falling, 110f, 50f, 40f, 10f);
            RArm(ref falling, 92f, 44f, 36f, 10f);
            LFoot(ref falling, 0.5f, 0.34f, 0.07f, 0f, 40f);
            RFoot(ref falling, 0.06f, 0.06f, -0.13f, 20f, 30f);
            // KneesToFront comes after the feet, since it measures from their positions.
            KneesToFront(ref falling, body);

            FatalFightPose impact = Lying(body, -0.15f);
            impact.PelvisY = 0.13f;
            impact.HeadPitch = 26f;
            LArm(ref impact, 40f, 66f, 30f, 10f);
            RArm(ref impact, 46f, 70f, 26f, 10f);
            LFoot(ref impact, 0.55f, 0.42f, 0.07f, 0f, 20f);
            RFoot(ref impact, 0.4f, 0.3f, -0.12f, 0f, 24f);
            // impact replaces Lying's feet, so the knees are re-aimed for the new ones.
            KneesToFront(ref impact, body);

            FatalFightPose bounce = Lying(body, -0.15f);
            bounce.PelvisY = 0.17f;
            bounce.PelvisPitch = -84f;
            bounce.HeadPitch = 20f;
            LArm(ref bounce, 16f, 62f, 30f, 10f);
            RArm(ref bounce, 20f, 72f, 26f, 10f);
            LFoot(ref bounce, 0.66f, 0.16f, 0.07f, 0f, -20f);
            RFoot(ref bounce, 0.44f, 0.12f, -0.12f, 0f);
            KneesToFront(ref bounce, body, 0f, 6f);

            FatalFightPose lying = Lying(body, -0.15f);

            FatalFightPose stir = lying;
            stir.HeadRoll = -12f;
            stir.HeadPitch = 10f;

            FatalFightClip clip = new FatalFightClip("Knockdown", false)
                .Key(0, recoil, FatalFightSegment.Hold)
                .Key(2, topple, FatalFightSegment.Hold)
                .Key(3, falling, FatalFightSegment.Hold)
                .Key(4, impact, FatalFightSegment.Hold)
                .Key(5, bounce, FatalFightSegment.Hold)
                .Key(6, lying, FatalFightSegment.Hold)
                .Key(11, stir, FatalFightSegment.Hold)
                .End(16)
                .NoInBetween()
                .Event(FatalFightClipEvent.Contact, 4)
                .Event(FatalFightClipEvent.Invulnerable, 4);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildGetUp(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose lying = Lying(body, -0.15f);

            FatalFightPose curl = Lying(body, -0.15f);
            curl.PelvisY = 0.13f;
            curl.PelvisPitch = -104f;
            curl.AbdomenPitch = 12f;
            curl.ChestPitch = 10f;
            curl.HeadPitch = 34f;
            LArm(ref curl, 150f, 40f, 120f, 40f);
            RArm(ref curl, 150f, 46f, 120f, 40f);
            LFoot(ref curl, 0.06f, 0.36f, 0.07f, 0f, 10f);
            RFoot(ref curl, 0f, 0.28f, -0.12f, 0f, 14f);
            KneesToFront(ref curl, body);
            // Ground runs after KneesToFront because the knee turn changes where the leg mesh
            // reaches. It lifts the pose only if some vertex lies below 0.
            Ground(ref curl, body, model);

            FatalFightPose sit = Stance(body);
            sit.RootX = -0.08f;
            sit.PelvisY = 0.24f;
            Spine(ref sit, 14f, -40f, 0f, 6f, 22f, 0f);
            sit.AbdomenPitch = 14f;
            Head(ref sit, -20f, 30f);
            LArm(ref sit, 70f, 30f, 60f, 30f);
            RArm(ref sit, 60f, 20f, 70f, 30f);
            LFoot(ref sit, 0.24f, 0f, 0.08f, 6f, -10f);
            RFoot(ref sit, 0.16f, 0f, -0.12f, 20f, -6f);
            KneesToFront(ref sit, body, 4f, 6f);
            // sit is placed on the floor the same way, so these two low poses rest on the ground
            // at whatever pitch they use.
            Ground(ref sit, body, model);

            FatalFightPose squat = Stance(body);
            squat.RootX = 0f;
            squat.PelvisY = 0.42f;
            Spine(ref squat, 22f, 34f, 0f, 8f, 18f, 0f);
            squat.AbdomenPitch = 10f;
            Head(ref squat, -34f, -30f);
            LArm(ref squat, 54f, 30f, 40f, 40f);
            RArm(ref squat, 40f, 10f, 70f, 30f);
            LFoot(ref squat, 0.18f, 0f, 0.08f, 10f, 0f, 8f);
            RFoot(ref squat, -0.12f, 0f, -0.12f, 30f, 20f, 10f);

            FatalFightPose rise = Stance(body);
            rise.PelvisY = 0.7f;
            Spine(ref rise, 26f, 16f, 0f, 10f, 10f, 0f);
            Head(ref rise, -36f, -8f);
            LArm(ref rise, 58f, 36f, 58f, 50f);
            RArm(ref rise, 36f, -6f, 100f, 30f);
            LFoot(ref rise, 0.28f, 0.05f, 0.07f, 10f, 10f);
            RFoot(ref rise, -0.2f, 0f, -0.13f, 36f, 14f, 6f);

            FatalFightPose settle = Stance(body);
            settle.PelvisY = 0.84f;
            RFoot(ref settle, -0.26f, 0.04f, -0.13f, 40f, 10f, 6f);

            FatalFightClip clip = new FatalFightClip("GetUp", false)
                .Key(0, lying, FatalFightSegment.Hold)
                .Key(1, curl, FatalFightSegment.Hold)
                .Key(3, sit, FatalFightSegment.Hold)
                .Key(4, squat, FatalFightSegment.Hold)
                .Key(6, rise, FatalFightSegment.Hold)
                .Key(7, settle, FatalFightSegment.Hold)
                .Key(8, Stance(body), FatalFightSegment.Hold)
                .End(12)
                .NoInBetween()
                .Event(FatalFightClipEvent.Invulnerable, 0)
                .Event(FatalFightClipEvent.Vulnerable, 8);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildWin(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose straighten = Stance(body);
            straighten.PelvisY = 0.9f;
            RFoot(ref straighten, -0.2f, 0.05f, -0.11f, 30f, 10f, 4f);
            straighten.ChestPitch = -1f;

            FatalFightPose gather = Stance(body);
            gather.PelvisY = 0.95f;
            Spine(ref gather, 30f, 0f, 0f, 14f, -2f, 0f);
            LFoot(ref gather, 0.2f, 0.04f, 0.07f, 10f, 10f);
            RFoot(ref gather, -0.1f, 0f, -0.1f, 26f, 0f, 2f);
            LArm(ref gather, 30f, 14f, 70f, 30f);
            RArm(ref gather, 30f, -6f, 100f, 40f);

            FatalFightPose pose = Stance(body);
            pose.PelvisY = 0.99f;
            Spine(ref pose, 34f, 0f, 0f, 16f, -2f, 0f);
            Head(ref pose, -40f, 4f);
            LFoot(ref pose, 0.1f, 0f, 0.07f, 10f);
            RFoot(ref pose, -0.08f, 0f, -0.1f, 24f, 0f, 2f);
            LArm(ref pose, -34f, 12f, 96f, 10f);
            RArm(ref pose, 38f, -34f, 100f, 80f);

            // bow and lift copy the final pose and change only pitches, so feet and arms stay put
            // through the ending.
            FatalFightPose bow = pose;
            bow.PelvisPitch = 14f;
            bow.ChestPitch = 16f;
            bow.HeadPitch = 22f;
            bow.PelvisY = 0.985f;

            FatalFightPose lift = pose;
            lift.HeadPitch = 0f;
            lift.ChestPitch = -3f;

            FatalFightClip clip = new FatalFightClip("Win", false)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(1, straighten, FatalFightSegment.Hold)
                .Key(3, gather, FatalFightSegment.Hold)
                .Key(5, pose, FatalFightSegment.Hold)
                .Key(10, bow, FatalFightSegment.Hold)
                .Key(15, lift, FatalFightSegment.Hold)
                .End(20);
            clip.FitHurtBoxes(body);
            return clip;
        }

        private static FatalFightClip BuildLose(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose sag = Stance(body);
            sag.PelvisY = 0.82f;
            Spine(ref sag, 20f, 10f, -4f, 6f, 14f, -2f);
            Head(ref sag, -30f, 26f, -6f);
            LArm(ref sag, 20f, 20f, 40f, 10f);
            RArm(ref sag, 10f, 6f, 46f, 10f);
            LFoot(ref sag, 0.3f, 0f, 0.07f, 10f, 6f);

            FatalFightPose kneel = Stance(body);
            kneel.PelvisY = 0.55f;
            Spine(ref kneel, 18f, 14f, -2f, 6f, 20f, 0f);
            Head(ref kneel, -26f, 30f, -4f);
            LArm(ref kneel, 40f, 24f, 30f, 10f);
            RArm(ref kneel, 6f, 10f, 40f, 10f);
            LFoot(ref kneel, 0.3f, 0f, 0.08f, 10f);
            RFoot(ref kneel, -0.36f, 0f, -0.14f, 20f, 62f, 6f);

            FatalFightPose slump = Stance(body);
            slump.PelvisY = 0.47f;
            Spine(ref slump, 16f, 22f, -2f, 4f, 26f, 0f);
            slump.AbdomenPitch = 8f;
            Head(ref slump, -24f, 40f, -6f);
            LArm(ref slump, 24f, 22f, 12f, -50f);
            RArm(ref slump, 30f, -14f, 60f, 10f);
            LFoot(ref slump, 0.32f, 0f, 0.08f, 10f);
            RFoot(ref slump, -0.4f, 0f, -0.14f, 16f, 70f, 6f);

            // Copies slump and only drops the pelvis by 0.01 while bowing head and chest further,
            // keyed at 10 before the clip ends at 16.
            FatalFightPose droop = slump;
            droop.PelvisY = 0.46f;
            droop.HeadPitch = 48f;
            droop.HeadRoll = -8f;
            droop.ChestPitch = 30f;

            FatalFightClip clip = new FatalFightClip("Lose", false)
                .Key(0, stance, FatalFightSegment.Hold)
                .Key(1, sag, FatalFightSegment.Hold)
                .Key(4, kneel, FatalFightSegment.Hold)
                .Key(6, slump, FatalFightSegment.Hold)
                .Key(10, droop, FatalFightSegment.Hold)
                .End(16);
            clip.FitHurtBoxes(body);
            return clip;
        }

        // Being thrown: each key is put back over the pelvis and onto the floor,
        // since the thrower carries the victim's position.
        private static FatalFightClip BuildThrown(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose seized = Stance(body);
            seized.PelvisY = 0.9f;
            Spine(ref seized, 20f, -4f, 0f, 10f, -8f, 0f);
            Head(ref seized, -30f, -12f, 4f);
            LArm(ref seized, 64f, 20f, 70f, 20f);
            RArm(ref seized, 52f, 4f, 84f, 20f);
            LFoot(ref seized, 0.22f, 0f, 0.07f, 10f, 8f);
            RFoot(ref seized, -0.24f, 0f, -0.13f, 30f, 10f, 4f);

            FatalFightPose struggle = seized;
            struggle.HeadPitch = -6f;
            struggle.HeadRoll = -4f;
            struggle.LArmFwd = 70f;
            struggle.LElbow = 60f;
            struggle.RArmFwd = 58f;
            struggle.RElbow = 92f;
            struggle.ChestPitch = -10f;

            FatalFightPose lifted = seized;
            lifted.PelvisY = 0.9f;
            Spine(ref lifted, 16f, -14f, 2f, 8f, -12f, 0f);
            Head(ref lifted, -24f, -16f, 4f);
            LArm(ref lifted, 72f, 22f, 70f, 10f);
            RArm(ref lifted, 62f, 10f, 80f, 10f);
            LFoot(ref lifted, 0.04f, 0f, 0.07f, 4f, 50f);
            RFoot(ref lifted, -0.06f, 0.1f, -0.13f, 10f, 40f);

            FatalFightPose tipping = seized;
            tipping.PelvisY = 0.9f;
            Spine(ref tipping, 12f, -26f, 2f, 6f, -10f, 0f);
            Head(ref tipping, -18f, -20f, 2f);
            LArm(ref tipping, 92f, 30f, 60f, 10f);
            RArm(ref tipping, 80f, 24f, 64f, 10f);
            LFoot(ref tipping, 0.02f, 0.04f, 0.07f, 0f, 50f);
            RFoot(ref tipping, -0.08f, 0.12f, -0.13f, 0f, 44f);

            FatalFightPose tipped = seized;
            tipped.PelvisY = 0.88f;
            Spine(ref tipped, 8f, -38f, 2f, 4f, -10f, 0f);
            Head(ref tipped, -12f, -14f, 0f);
            LArm(ref tipped, 120f, 50f, 40f, 10f);
            RArm(ref tipped, 104f, 44f, 50f, 10f);
            LFoot(ref tipped, 0.04f, 0.08f, 0.07f, 0f, 40f);
            RFoot(ref tipped, 0.12f, 0.22f, -0.13f, 0f, 30f);
            // KneesToFront runs after the feet; the tipped pose is the last one built from seized
            // before the flight keys switch to Lying.
            KneesToFront(ref tipped, body);

            // Flight keys start from Lying at pelvis x 0 with pelvis pitch near -90.
            // NormaliseVictim later recentres and floors each one, so only their shape matters
            // here.
            FatalFightPose flight1 = Lying(body, 0f);
            flight1.PelvisPitch = -84f;
            flight1.HeadPitch = 4f;
            LArm(ref flight1, 156f, 40f, 40f, 10f);
            RArm(ref flight1, 144f, 36f, 50f, 10f);
            LFoot(ref flight1, 0.12f, 0.08f, 0.07f, 0f, -20f);
            RFoot(ref flight1, 0.04f, 0.16f, -0.12f, 0f, -10f);
            KneesToFront(ref flight1, body);

            FatalFightPose flight2 = flight1;
            flight2.PelvisPitch = -92f;
            flight2.HeadPitch = 8f;
            LArm(ref flight2, 132f, 54f, 30f, 10f);
            RArm(ref flight2, 150f, 48f, 40f, 10f);
            LFoot(ref flight2, 0.2f, 0.12f, 0.07f, 0f, -24f);
            RFoot(ref flight2, 0.06f, 0.06f, -0.12f, 0f, -4f);
            KneesToFront(ref flight2, body);

            FatalFightPose flight3 = flight1;
            flight3.PelvisPitch = -98f;
            flight3.HeadPitch = 16f;
            LArm(ref flight3, 90f, 66f, 30f, 10f);
            RArm(ref flight3, 84f, 68f, 30f, 10f);
            LFoot(ref flight3, 0.34f, 0.1f, 0.07f, 0f, -30f);
            RFoot(ref flight3, 0.22f, 0.16f, -0.12f, 0f, -10f);
            KneesToFront(ref flight3, body);

            FatalFightPose impact = Lying(body, 0f);
            impact.HeadPitch = 24f;
            LArm(ref impact, 30f, 70f, 30f, 10f);
            RArm(ref impact, 40f, 72f, 26f, 10f);
            LFoot(ref impact, 0.62f, 0.36f, 0.07f, 0f, 10f);
            RFoot(ref impact, 0.46f, 0.3f, -0.12f, 0f, 20f);
            KneesToFront(ref impact, body);

            FatalFightPose bounce = Lying(body, 0f);
            bounce.PelvisPitch = -86f;
            bounce.HeadPitch = 18f;
            LFoot(ref bounce, 0.7f, 0.12f, 0.07f, 0f, -30f);
            RFoot(ref bounce, 0.44f, 0.1f, -0.12f, 0f);
            KneesToFront(ref bounce, body, 0f, 6f);

            FatalFightPose rest = Lying(body, 0f);
            rest.HeadRoll = -10f;

            // poses and ticks are parallel arrays of 11 entries. The ticks are 0, 2, then every
            // tick from 4 to 12, and the clip ends at ThrowTicks, so it lasts as long as the Throw
            // clip.
            FatalFightPose[] poses = { seized, struggle, lifted, tipping, tipped, flight1, flight2, flight3, impact, bounce, rest };
            int[] ticks = { 0, 2, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
            FatalFightClip clip = new FatalFightClip("Thrown", false);
            for (int i = 0; i < poses.Length; i++)
            {
                FatalFightPose p = poses[i];
                // Each key is centred and floored after all its edits above, so any change to a
                // thrown pose is re-placed here.
                NormaliseVictim(ref p, body, model);
                // The bounce key at tick 11 is lifted 0.03 after flooring, so it sits off the
                // ground between impact at 10 and rest at 12.
                if (ticks[i] == 11)
                {
                    p.RootY += 0.03f;
                }
                clip.Key(ticks[i], p, FatalFightSegment.Hold);
            }
            clip.End(ThrowTicks)
                .NoInBetween()
                .Event(FatalFightClipEvent.Invulnerable, 0)
                .Event(FatalFightClipEvent.Contact, 10);
            clip.FitHurtBoxes(body);
            return clip;
        }

        // Centre the pose's pelvis on x = 0 and rest its lowest point on the floor.
        private static void NormaliseVictim(ref FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            // Unlike Ground, this can move the pose down as well as up, because it always puts the
            // lowest point at exactly 0. With the pelvis solved at x 0.3, for example, RootX drops
            // by 0.3.
            float lowest = MeshLow(p, body, model);
            float pelvisX = Solve(p, body).Local[0].T.X;
            p.RootX -= pelvisX;
            p.RootY -= lowest;
        }

        // The thrown opponent's offset from the thrower and facing, per tick.
        public static readonly float[] ThrowVictimX = { 0.7f, 0.68f, 0.64f, 0.64f, 0.7f, 0.74f, 0.78f, 0.96f, 1.14f, 1.3f, 1.42f, 1.46f, 1.46f, 1.46f };
        /// <summary>
        /// The victim leaves the floor at tick 4, peaks at 0.5 on tick 8 and is down again at tick
        /// 10. Meanwhile x grows from 0.64 to 1.46 and holds from tick 11.
        /// </summary>
        public static readonly float[] ThrowVictimY = { 0f, 0f, 0f, 0f, 0.06f, 0.24f, 0.38f, 0.42f, 0.5f, 0.34f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// All 14 entries are -1.
        /// </summary>
        public static readonly int[] ThrowVictimFacing = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// The one skeleton every Solve call writes into, shared by all the clip builders in this
        /// class.
        /// </summary>
        private static readonly FatalFightSkeleton Scratch = new FatalFightSkeleton();
        /// <summary>
        /// Receives FitHurtBoxes output in HurtWith; its three slots are filled from index 0.
        /// </summary>
        private static readonly FatalFightBox[] FitScratch = new FatalFightBox[3];

        /// <summary>
        /// Names the limb HurtWith adds an extra hurt box for; None adds nothing, and LimbBox
        /// treats every other non-arm value as a leg.
        /// </summary>
        public enum Limb
        {
            None = 0,
            RightArm = 1,
            LeftArm = 2,
            RightLeg = 3,
            LeftLeg = 4,
        }
    }
}
