/*
 * Builds one staff-carrying fighter: a body of limb lengths, a mesh model with three palettes and
 * matching textures, and every animation clip keyed from hand-set poses. Create resets the grip
 * statistics, makes the body and the model, and then fills the move table through Put, which runs
 * each clip builder and labels grip diagnostics with the move's name. Poses hold arm angles
 * relative to the chest, so moving the root, pelvis or chest also moves the hands. Most builders
 * therefore follow such edits with a grip call (G2, G1, Guard, Regrip, Mix, Tip, Plant) that
 * re-solves the arms by inverse kinematics onto the staff line. Cb keys each pose, turns folded
 * knees forward and derives hurt and hit boxes from the solved skeleton. The grip counters, the
 * diagnostic log and the last far-hand gap are static and shared by every solve.
 */
using UnityEngine;
using Q = System.Math;

namespace InternetCafeIdle
{
    // A fighter who carries a ring-staff in both hands. Every frame below places both hands on the staff:
    // the near hand is solved onto the grip line and the far hand slides along that same line.
    public static class FatalFightFighterCardea
    {
        // Slots. Head, sleeves, coat, sash, trousers, wraps, boots, soles, staff, ring.
        public const int Skin = 0, Scarf = 1, Coat = 2, Sash = 3, Trousers = 4, Wrap = 5,
                         Boot = 6, Sole = 7, Staff = 8, Ring = 9, SlotCount = 10;

        /// <summary>
        /// Indices into each texture set handed to TextureSet. TexLoft's face callbacks return one
        /// of these, or -1 for a flat-coloured quad.
        /// </summary>
        public const int QuiltTexture = 0, WrapTexture = 1, SleeveTexture = 2;

        /// <summary>
        /// The palette index that BuildModel fills with the boss colours; Palette(2, bossColors)
        /// and TextureSet(2, ...) both use this slot.
        /// </summary>
        public const int BossPalette = 2;

        // The staff in the hand's frame: the butt behind the grip, the tip in front of it.
        public const float StaffBack = 0.42f, StaffFront = 1.26f, StaffHalf = 0.017f;
        /// <summary>
        /// RingHalf is the half-width of each ring's square section and RingLength its length along
        /// the shaft. StaffLowest's -0.355 and 1.195 are the staff's two ends moved inward by this
        /// length: -0.42 + 0.065 and 1.26 - 0.065.
        /// </summary>
        public const float RingHalf = 0.025f, RingLength = 0.065f;

        /// <summary>
        /// Length in ticks of the throw, the three jumps, GetUp and Thrown. ThrowVictimX,
        /// ThrowVictimY and ThrowVictimFacing each hold 14 entries, one per tick of this length.
        /// </summary>
        public const int ThrowTicks = 14;
        /// <summary>
        /// Matches the parabola in AirHeight: 3.92 * u * (1 - u) peaks at u = 0.5, where it gives
        /// 3.92 * 0.25 = 0.98.
        /// </summary>
        public const float JumpApexHeight = 0.98f;
        public const float JumpForwardTravel = 1.40f, JumpBackTravel = -1.15f;
        /// <summary>
        /// The Milepost clip's total ground travel. SpecialKey places each root at distance minus
        /// speed times elapsed time, so at tick 12 the root lands at 0.6 - 0.5625 * 12 * 0.06666667
        /// = 0.15.
        /// </summary>
        public const float MilepostTravel = 0.60f;
        public const int MilepostTicks = 16;
        /// <summary>
        /// The vault's total travel. BuildStileVault adds it to both rest foot positions to get
        /// where the feet land.
        /// </summary>
        public const float StileVaultTravel = 0.90f;
        public const int StileVaultTicks = 20;
        public const int CrouchThrustHold = 1;
        /// <summary>
        /// Per-tick step in BuildWalk is speed * 0.06666667. That gives 0.04 forward and -0.0333
        /// back, and the planted foot slides back by that amount each tick.
        /// </summary>
        public const float WalkForwardSpeed = 0.60f, WalkBackSpeed = -0.50f;

        /// <summary>
        /// The standing guard: the near hand's point, the staff angle in degrees above level, the
        /// lean given to Dir as the z component before normalising, and the far hand's slide along
        /// the staff. Stance grips with these directly, and Guard adds small offsets to them.
        /// </summary>
        private const float GuardX = 0.07f, GuardY = 0.93f, GuardZ = -0.22f, GuardAngle = 34f, GuardLean = 0.37f, GuardSlide = 0.44f;

        private const FatalFightSegment Linear = FatalFightSegment.Linear;

        // When set before the clips are built, every grip solve is counted and the misses are logged.
        public static bool GripDiagnostics;
        /// <summary>
        /// Worst position error in metres and worst axis error in degrees over all grip solves
        /// since the last reset. GripReport prints the position in centimetres.
        /// </summary>
        private static float gripWorstPos, gripWorstAxis;
        /// <summary>
        /// Counts GripLine calls made while GripDiagnostics is set.
        /// </summary>
        private static int gripSolves;
        /// <summary>
        /// Left null when diagnostics are off, so GripLine appends nothing; GripReport checks for
        /// null before printing it.
        /// </summary>
        private static System.Text.StringBuilder gripLog;

        // The best the far hand could be held against the grip line on the last solve.
        private static float lastFarGap;

        /// <summary>
        /// Root X of the lying pose. Lie sets RootX to it and lays the staff with its grip at
        /// LieOffset + 0.04, and Knockdown's bounce reuses that grip x.
        /// </summary>
        public const float LieOffset = -0.3f;

        /// <summary>
        /// ResetGripReport runs first so GripReport covers only this build. The model is built
        /// before the moves because the def holds it (BuildStileVault reads def.Model) and the
        /// reaction clips measure the lowest mesh vertex to put poses on the ground.
        /// </summary>
        public static FatalFightFighterDef Create()
        {
            ResetGripReport();
            FatalFightBody body = CreateBody();
            FatalFightModel model = BuildModel(body);
            var def = new FatalFightFighterDef("cardea", "CARDEA", model);
            AddMoves(def, body);
            AddAttacks(def, body);
            AddReactions(def, body, model);
            return def;
        }

        /// <summary>
        /// Starts from the standard body and overwrites its lengths. The same numbers drive the
        /// boot and sleeve meshes and the arm IK (UpperArm, Forearm, Fist, ShoulderY,
        /// ShoulderHalfWidth), so changing one moves both the mesh and every grip solve.
        /// </summary>
        public static FatalFightBody CreateBody()
        {
            FatalFightBody b = FatalFightBody.Standard();
            b.AnkleHeight = 0.075f; b.HeelBack = 0.055f; b.BallFront = 0.115f; b.ToeFront = 0.17f; b.FootHalfWidth = 0.042f;
            b.Shin = 0.42f; b.Thigh = 0.43f; b.HipHalfWidth = 0.09f; b.PelvisTop = 0.11f; b.Abdomen = 0.19f;
            b.ShoulderY = 0.235f; b.NeckY = 0.255f; b.HeadHeight = 0.235f; b.ShoulderHalfWidth = 0.172f;
            b.UpperArm = 0.28f; b.Forearm = 0.25f; b.Fist = 0.09f;
            return b;
        }

        public static FatalFightModel BuildModel(FatalFightBody body)
        {
            // Ten colour slots, one per slot constant above; pieces are addressed by index, with
            // 0-3 the trunk and head, 4-9 the arms and hands, and 10-15 the legs.
            var b = new FatalFightModelBuilder(body, SlotCount);

            // -------- trunk: pelvis, abdomen, chest, head
            TexLoft(b.Piece(0), 8, PelvisYs, PelvisWs, PelvisDs, PelvisZs, (band, face) => band == 0 ? Coat : Sash,   // waist-band
                   (band, face) => band == 0 ? QuiltTexture : -1, GuardAngle, 4f);
            // Closes the bottom of the pelvis. The reference point sits one metre above the lowest
            // ring, on the body's side, so it is passed as the inside point for the fan.
            Cap(b.Piece(0), 8, PelvisYs[0], PelvisWs[0], PelvisDs[0], PelvisZs[0], PelvisYs[0] + 1f, Trousers);
            // The abdomen takes the quilt texture on every face. Its sections are also read by
            // TorsoDepth, so the arm keeps clear of exactly this shape.
            TexLoft(b.Piece(1), 8, AbdomenYs, AbdomenWs, AbdomenDs, AbdomenZs, (band, face) => Coat, (band, face) => QuiltTexture, GuardAngle, 4f);
            FatalFightMesh chest = b.Piece(2);
            // The chest loft uses ChestYs and its companions, which TorsoDepth shares for the
            // arm-clearance test.
            TexLoft(chest, 8, ChestYs, ChestWs, ChestDs, ChestZs, (band, face) => Coat, (band, face) => QuiltTexture, GuardAngle, 4f);
            // Closes the top of the chest at its third ring. The reference point is one metre
            // below, inside the chest.
            Cap(chest, 8, ChestYs[2], ChestWs[2], ChestDs[2], ChestZs[2], ChestYs[2] - 1f, Coat);
            FatalFightMesh head = b.Piece(3);
            // Four rings from chin to crown. Only band 1, faces 0 to 2, take the skin slot; every
            // other face is scarf.
            FatalFightShapes.Loft(head, 8,
                new[] { -0.03f, 0.042f, 0.175f, body.HeadHeight },
                new[] { 0.058f, 0.064f, 0.074f, 0.058f },
                new[] { 0.062f, 0.078f, 0.088f, 0.068f },
                new[] { 0.002f, 0.014f, 0.010f, -0.006f },
                null, (band, face) => band == 1 && face <= 2 ? Skin : Scarf, -1, 1);
            // Adds the five-faced knot to the head piece, so it moves with the head.
            Knot(head);

            // -------- arms: sleeves, then the hand, then the staff
            FatalFightShapes.Loft(b.Piece(4), 6,
                new[] { -body.UpperArm - 0.015f, 0.035f }, new[] { 0.047f, 0.058f }, new[] { 0.050f, 0.061f }, new[] { 0f, 0.002f },
                null, (band, face) => Coat, -1, -1);
            // Forearm sleeve with 8 / Forearm = 32 texels per metre. The ring ys run from -0.238
            // to 0.012, so v spans 7.616 down to -0.384, which is exactly 8 texels over the
            // forearm.
            TexLoft(b.Piece(5), 6,
                new[] { -body.Forearm + 0.012f, 0.012f }, new[] { 0.037f, 0.047f }, new[] { 0.040f, 0.050f }, new float[2],
                (band, face) => Coat, (band, face) => SleeveTexture, 8f / body.Forearm, 8f);
            // Piece 6 carries both the right mitt and the staff, so the staff moves with the right
            // hand's transform. StaffEnds and StaffLowest read that same transform, Local[6].
            FatalFightMesh hands = b.Piece(6);
            BuildMitt(hands, body);
            BuildStaff(hands, body);              // The staff is carried in the right hand.
            // Piece 9 gets a plain mitt of its own, because piece 6 also carries the staff.
            BuildMitt(b.Piece(9), body);

            // -------- legs: trousers, wrapped shin, then the boot
            FatalFightShapes.Loft(b.Piece(10), 6,
                new[] { -body.Thigh - 0.020f, 0.050f }, new[] { 0.056f, 0.078f }, new[] { 0.060f, 0.084f }, new[] { 0.004f, 0.006f },
                null, (band, face) => Trousers, -1, -1);
            // Shin wrap at 40 texels per metre. Its ys run from -0.44 to 0.03, so v covers 18.8
            // texels down the shin.
            TexLoft(b.Piece(11), 6,
                new[] { -body.Shin - 0.020f, 0.030f }, new[] { 0.040f, 0.052f }, new[] { 0.044f, 0.056f }, new[] { 0.004f, 0.000f },
                (band, face) => Wrap, (band, face) => WrapTexture, 40f, 4f);
            // The boot is built once in piece 12; piece 15 is tied to it on the next line.
            BuildBoot(b.Piece(12), body);

            // Pieces 7, 8 and 13 to 15 get no mesh of their own here and are tied by Share to
            // pieces 4, 5 and 10 to 12.
            b.Share(7, 4); b.Share(8, 5); b.Share(13, 10); b.Share(14, 11); b.Share(15, 12);
            // Colours listed in slot order, so clothColors[Coat] picks the coat colour; the
            // texture palettes below index these arrays the same way.
            var clothColors = new[]
            {
                // Skin, Scarf, Coat, Sash, Trousers, Wrap, Boot, Sole, Staff, Ring
                Rgb(178,128, 94), Rgb(150, 52, 40), Rgb( 72,100,138), Rgb(128, 40, 34), Rgb( 52, 50, 58),
                Rgb(190,180,156), Rgb( 62, 44, 34), Rgb( 26, 22, 20), Rgb(164,120, 70), Rgb( 70, 70, 76) };
            var hairColors = new[]
            {
                // Skin, Scarf, Coat, Sash, Trousers, Wrap, Boot, Sole, Staff, Ring
                Rgb(126, 88, 64), Rgb( 46, 52, 96), Rgb(200,192,170), Rgb( 40, 46, 86), Rgb( 34, 32, 38),
                Rgb(104,108,122), Rgb( 34, 30, 30), Rgb( 18, 16, 16), Rgb(104, 64, 42), Rgb( 64, 64, 70) };
            var bossColors = new[]
            {
                // Skin, Scarf, Coat, Sash, Trousers, Wrap, Boot, Sole, Staff, Ring
                Rgb(146,104, 78), Rgb(70, 72, 66), Rgb(160,162,154), Rgb(198,226, 85), Rgb( 30, 48, 22),
                Rgb(206,208,198), Rgb( 24, 32, 20), Rgb( 16, 20, 14), Rgb( 96, 98, 92), Rgb(214,214,206) };

            // Palettes 0, 1 and 2 line up with texture sets 0, 1 and 2 below, so a palette switch
            // also switches the matching texture colours.
            b.Palette(0, clothColors);
            b.Palette(1, hairColors);
            b.Palette(2, bossColors);

            // Each inner array belongs to one palette, in the same order as the Palette calls. It
            // gives one colour for each character of the key string, in that order.
            FatalFightTexture[] quilt = FatalFightTexture.FromRowsPerPalette(new[]
            {
                "cccccccc","cccccccc","cccccccc","dddddddd","cccccccc","cccccccc","cccccccc","dddddddd",
            }, "cd", new[]
            {
                new[] { clothColors[Coat], Rgb(58, 82, 116) },
                new[] { hairColors[Coat], Rgb(172, 164, 144) },
                new[] { bossColors[Coat], Rgb(132, 134, 126) },
            }, true);
            // The same three-palette layout as the quilt. The result is indexed by palette when
            // the texture sets are filled.
            FatalFightTexture[] wrap = FatalFightTexture.FromRowsPerPalette(new[]
            {
                // Binding. A bright line and its shadow twice in each face.
                "ddwwwwww","wwddwwww","wwwwddww","wwwwwwdd","ddwwwwww","wwddwwww","wwwwddww","wwwwwwdd",
            }, "wd", new[]
            {
                new[] { clothColors[Wrap], Rgb(144, 134, 112) },
                new[] { hairColors[Wrap], Rgb(72, 74, 88) },
                new[] { bossColors[Wrap], Rgb(150, 152, 144) },
            }, true);
            // A four-character key, so each palette row lists four colours in key order.
            FatalFightTexture[] sleeve = FatalFightTexture.FromRowsPerPalette(new[]
            {
                "cccccccc","cccccccc","ssssssss","cccccccc","cccccccc","dddddddd","wwwwddww","wwwwwwww",
            }, "cswd", new[]
            {
                new[] { clothColors[Coat], Rgb(50, 72, 104), clothColors[Wrap], Rgb(144, 134, 112) },
                new[] { hairColors[Coat], Rgb(156, 148, 128), hairColors[Wrap], Rgb(72, 74, 88) },
                new[] { bossColors[Coat], Rgb(116, 118, 110), bossColors[Wrap], Rgb(150, 152, 144) },
            }, true);
            // Set i holds quilt[i], wrap[i] and sleeve[i], in the order of QuiltTexture,
            // WrapTexture and SleeveTexture, so a face's texture index picks the right one.
            b.TextureSet(0, new[] { quilt[0], wrap[0], sleeve[0] });
            b.TextureSet(1, new[] { quilt[1], wrap[1], sleeve[1] });
            b.TextureSet(2, new[] { quilt[2], wrap[2], sleeve[2] });
            return b.Build();
        }

        /// <summary>
        /// Maps a band and face of a loft to a texture index, or to a negative value for an
        /// untextured face.
        /// </summary>
        private delegate int FaceTexture(int band, int face);

        /// <summary>
        /// Lofts a ring-sectioned tube. Each pair of consecutive rings makes one band of quads,
        /// textured per face through the callbacks. ys must hold at least two entries; with fewer,
        /// no band is made.
        /// </summary>
        private static void TexLoft(FatalFightMesh mesh, int sides, float[] ys, float[] ws, float[] ds, float[] zs, FatalFightFaceSlot slot, FaceTexture texture, float texelsPerMetre, float uPerFace)
        {
            int normal = 7;
            // With n rings there are n - 1 bands; the pelvis has 3 rings, so it gets 2 bands.
            for (int band = 0; band + 1 < ys.Length; band++)
            {
                // A point on the centre line halfway up the band, passed with every quad of that
                // band as its reference.
                var axis = new Dunk98Vec3(0f, (ys[band] + ys[band + 1]) * 0.5f, (zs[band] + zs[band + 1]) * 0.5f);
                for (int face = 0; face < sides; face++)
                {
                    Dunk98Vec3 a = FatalFightShapes.RingPoint(sides, face, ys[band], ws[band], ds[band], zs[band], 0f);
                    // The modulo closes the ring: with 8 sides, face 7 joins corner 7 back to
                    // corner 0.
                    Dunk98Vec3 bb = FatalFightShapes.RingPoint(sides, (face + 1) % sides, ys[band], ws[band], ds[band], zs[band], 0f);
                    Dunk98Vec3 c = FatalFightShapes.RingPoint(sides, (face + 1) % sides, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1], 0f);
                    Dunk98Vec3 d = FatalFightShapes.RingPoint(sides, face, ys[band + 1], ws[band + 1], ds[band + 1], zs[band + 1], 0f);
                    int t = texture(band, face);
                    // A negative texture index gives a plain colour-slot quad, as the pelvis band
                    // 1 (the sash) gets.
                    if (t < 0) { mesh.AddQuad(a, bb, c, d, axis, slot(band, face), normal); continue; }
                    // v comes from height, not band index, so a texture keeps one scale along the
                    // piece. Higher rings get smaller v because of the minus sign.
                    float vTop = -ys[band] * texelsPerMetre, vBottom = -ys[band + 1] * texelsPerMetre;
                    // Each face takes its own uPerFace strip, so u runs continuously round the
                    // tube: with 4 per face, face 2 spans 8 to 12.
                    float u0 = face * uPerFace, u1 = u0 + uPerFace;
                    mesh.AddQuadTex(a, bb, c, d, axis, slot(band, face), t, u0, vTop, u1, vTop, u1, vBottom, u0, vBottom, normal);
                }
            }
        }

        /// <summary>
        /// Closes a ring with a triangle fan from corner 0. insideY places a reference point on the
        /// centre line on the body's side, which AddTriFacing receives with each triangle.
        /// </summary>
        private static void Cap(FatalFightMesh mesh, int sides, float y, float w, float d, float z, float insideY, int slot)
        {
            const int normal = 7;
            var inside = new Dunk98Vec3(0f, insideY, z);
            Dunk98Vec3 first = FatalFightShapes.RingPoint(sides, 0, y, w, d, z, 0f);
            // A fan over n corners needs n - 2 triangles; with 8 sides, faces 1 to 6 give six.
            for (int face = 1; face + 1 < sides; face++)
            {
                Dunk98Vec3 e1 = FatalFightShapes.RingPoint(sides, face, y, w, d, z, 0f);
                Dunk98Vec3 e2 = FatalFightShapes.RingPoint(sides, face + 1, y, w, d, z, 0f);
                mesh.AddTriFacing(first, e1, e2, inside, slot, normal);
            }
        }

        // The knot at the back of the head.
        private static void Knot(FatalFightMesh mesh)
        {
            // The centre of the knot's box, used as the reference point for all five quads.
            var axis = new Dunk98Vec3(0f, 0.1125f, -0.086f);
            const int normal = 7;
            Dunk98Vec3 a = new Dunk98Vec3(-0.034f, 0.075f, -0.112f), b = new Dunk98Vec3(0.034f, 0.075f, -0.112f);
            Dunk98Vec3 a1 = new Dunk98Vec3(-0.034f, 0.15f, -0.100f), b1 = new Dunk98Vec3(0.034f, 0.15f, -0.100f);
            Dunk98Vec3 a2 = new Dunk98Vec3(-0.034f, 0.075f, -0.060f), b2 = new Dunk98Vec3(0.034f, 0.075f, -0.060f);
            Dunk98Vec3 a3 = new Dunk98Vec3(-0.034f, 0.15f, -0.060f), b3 = new Dunk98Vec3(0.034f, 0.15f, -0.060f);
            // Back, bottom, top and the two sides; the face toward the head at z = -0.06 gets no
            // quad.
            mesh.AddQuad(a, b, b1, a1, axis, Scarf, normal);
            mesh.AddQuad(a, b, b2, a2, axis, Scarf, normal);
            mesh.AddQuad(a1, b1, b3, a3, axis, Scarf, normal);
            mesh.AddQuad(a, a1, a3, a2, axis, Scarf, normal);
            mesh.AddQuad(b, b1, b3, b2, axis, Scarf, normal);
        }

        // The wrapped hand: a closed box from the wrist down to the end of the fist.
        private static void BuildMitt(FatalFightMesh mesh, FatalFightBody body)
        {
            // The box runs from just above the hand's origin down past the fist's length: with
            // Fist 0.09 the wrist end sits at -0.096.
            float wrist = -body.Fist - 0.006f;
            var axis = new Dunk98Vec3(0f, (0.012f + wrist) * 0.5f, 0.002f);
            const int normal = 7;
            Dunk98Vec3 a1 = new Dunk98Vec3(-0.033f, 0.012f, -0.042f), b1 = new Dunk98Vec3(0.033f, 0.012f, -0.042f);
            Dunk98Vec3 c1 = new Dunk98Vec3(0.033f, 0.012f, 0.046f), d1 = new Dunk98Vec3(-0.033f, 0.012f, 0.046f);
            Dunk98Vec3 a0 = new Dunk98Vec3(-0.033f, wrist, -0.042f), b0 = new Dunk98Vec3(0.033f, wrist, -0.042f);
            Dunk98Vec3 c0 = new Dunk98Vec3(0.033f, wrist, 0.046f), d0 = new Dunk98Vec3(-0.033f, wrist, 0.046f);
            // Four sides and the base are made; the top at y = 0.012 is left without a quad.
            mesh.AddQuad(a1, b1, b0, a0, axis, Wrap, normal);
            mesh.AddQuad(b1, c1, c0, b0, axis, Wrap, normal);
            mesh.AddQuad(c1, d1, d0, c0, axis, Wrap, normal);
            mesh.AddQuad(d1, a1, a0, d0, axis, Wrap, normal);
            mesh.AddQuad(a0, b0, c0, d0, axis, Wrap, normal);   // base
        }

        // The ring-staff. A square shaft along the hand's line, with an iron ring at each end.
        private static void BuildStaff(FatalFightMesh mesh, FatalFightBody body)
        {
            // The shaft's centre line lies at half the fist's length below the hand origin: -0.045
            // with this body. StaffEnds and StaffLowest use the same value, so hit boxes and
            // ground contact follow the mesh.
            float wrist = -body.Fist * 0.5f;             // the centre of the shaft in the hand's frame
            // Behind the grip by 0.42, the same length as StaffBack; the tip sits StaffFront ahead
            // of it.
            const float back = -0.42f, front = StaffFront;
            const int normal = 7;
            for (int face = 0; face < 4; face++)
            {
                // The shaft stops 0.01 short of each end, so the ring boxes and their end caps
                // cover its ends.
                Dunk98Vec3 c0 = Corner(face, StaffHalf, wrist, back + 0.010f), c1 = Corner(face + 1, StaffHalf, wrist, back + 0.010f);
                Dunk98Vec3 c2 = Corner(face + 1, StaffHalf, wrist, front - 0.010f), c3 = Corner(face, StaffHalf, wrist, front - 0.010f);
                var axis = new Dunk98Vec3(0f, wrist, (c0.Z + c2.Z) * 0.5f);
                mesh.AddQuad(c0, c1, c2, c3, axis, Staff, normal);
            }
            // The butt ring spans from the end to RingLength inside it, capped at the end itself.
            BuildRing(mesh, wrist, back, back + RingLength, back);          // at the butt
            // The tip ring spans the last RingLength of the staff, capped at the tip.
            BuildRing(mesh, wrist, front - RingLength, front, front);       // at the tip
        }

        // A four-sided iron box around the shaft, closed at one end.
        private static void BuildRing(FatalFightMesh mesh, float cy, float z0, float z1, float capZ)
        {
            const int normal = 7;
            // The ring's midpoint on the shaft line, the reference for all five of its quads.
            var axis = new Dunk98Vec3(0f, cy, (z0 + z1) * 0.5f);
            for (int face = 0; face < 4; face++)
            {
                Dunk98Vec3 a = Corner(face, RingHalf, cy, z0), b = Corner(face + 1, RingHalf, cy, z0);
                Dunk98Vec3 c = Corner(face + 1, RingHalf, cy, z1), d = Corner(face, RingHalf, cy, z1);
                mesh.AddQuad(a, b, c, d, axis, Ring, normal);
            }
            // The end cap joins the four corners in Corner's order at capZ.
            mesh.AddQuad(Corner(0, RingHalf, cy, capZ), Corner(1, RingHalf, cy, capZ), Corner(2, RingHalf, cy, capZ), Corner(3, RingHalf, cy, capZ), axis, Ring, normal);
        }

        // The four corners of a square shaft section, taken in one order so its four faces are four quads.
        private static Dunk98Vec3 Corner(int index, float half, float cy, float z)
        {
            // Masking with 3 lets callers pass face + 1 for face 3 and get corner 0 back, which
            // closes the square.
            switch (index & 3)
            {
                case 0: return new Dunk98Vec3(half, cy + half, z);
                case 1: return new Dunk98Vec3(-half, cy + half, z);
                case 2: return new Dunk98Vec3(-half, cy - half, z);
                default: return new Dunk98Vec3(half, cy - half, z);
            }
        }

        // The boot.
        private static void BuildBoot(FatalFightMesh mesh, FatalFightBody body)
        {
            // Foot sizes come from the body, so the boot follows CreateBody's ankle, heel and toe
            // lengths.
            float sole = -body.AnkleHeight, heel = -body.HeelBack, toe = body.ToeFront, half = body.FootHalfWidth;
            Dunk98Vec3 pn = new Dunk98Vec3(-half, sole, heel), pn2 = new Dunk98Vec3(half, sole, heel);
            Dunk98Vec3 ln = new Dunk98Vec3(-half * 0.84f, sole, toe), ln2 = new Dunk98Vec3(half * 0.84f, sole, toe);
            Dunk98Vec3 pu = new Dunk98Vec3(-half * 0.9f, 0.03f, heel + 0.012f), pu2 = new Dunk98Vec3(half * 0.9f, 0.03f, heel + 0.012f);
            Dunk98Vec3 ut = new Dunk98Vec3(-half * 0.7f, sole + 0.036f, toe), ut2 = new Dunk98Vec3(half * 0.7f, sole + 0.036f, toe);
            var axis = new Dunk98Vec3(0f, sole + 0.045f, 0.05f);
            int normal = 7;
            // The toe end is narrowed to 0.84 of the width at the sole and 0.7 at the upper, so
            // the boot tapers forward.
            mesh.AddQuad(pn, pn2, ln2, ln, axis, Sole, normal);       // sole
            mesh.AddQuad(pu, pu2, ut2, ut, axis, Boot, normal);        // vamp up to the toe
            mesh.AddQuad(pn, ln, ut, pu, axis, Boot, normal);          // left upper
            mesh.AddQuad(pn2, ln2, ut2, pu2, axis, Boot, normal);      // right upper
            mesh.AddQuad(ln, ln2, ut2, ut, axis, Boot, normal);        // toe cap
            mesh.AddQuad(pn, pn2, pu2, pu, axis, Boot, normal);        // heel
        }

        // The staff's two ends, read through the right hand's matrix.
        public static void StaffEnds(FatalFightSkeleton s, out Dunk98Vec3 back, out Dunk98Vec3 front)
        {
            // Local[6] is the right hand, which carries the staff mesh. The staff lies along the
            // hand frame's z axis, so its ends are the points -0.42 and StaffFront along it.
            Dunk98Xform wrist = s.Local[6];
            float wristY = -s.Body.Fist * 0.5f;
            back = wrist.Apply(new Dunk98Vec3(0f, wristY, -0.42f));
            front = wrist.Apply(new Dunk98Vec3(0f, wristY, StaffFront));
        }

        // The lowest point of the two iron rings.
        public static float StaffLowest(FatalFightSkeleton s)
        {
            // Tests only the corners of the two end rings, the widest parts of the staff: 2 rings
            // × 4 faces × 2 ends gives 16 points.
            var w = s.Local[6];
            float wristY = -s.Body.Fist * 0.5f;
            float lowest = float.MaxValue;
            for (int end = 0; end < 2; end++)
            {
                // The butt ring spans z from -0.42 to -0.355 and the tip ring from 1.195 to 1.26,
                // matching BuildRing's ranges.
                float z0 = end == 0 ? -0.42f : 1.195f;
                float z1 = end == 0 ? -0.355f : StaffFront;
                for (int face = 0; face < 4; face++)
                {
                    float a = w.Apply(Corner(face, RingHalf, wristY, z0)).Y;
                    float b = w.Apply(Corner(face, RingHalf, wristY, z1)).Y;
                    // Keeps the smallest world height seen. Carry lowers the root by this value so
                    // that the lowest ring rests at height zero.
                    lowest = Q.Min(lowest, Q.Min(a, b));
                }
            }
            return lowest;
        }

        // How far the left fist is from the staff's line.
        public static float HandGap(FatalFightSkeleton s)
        {
            // Distance from the left fist to the nearest point on the staff segment between its
            // two ends.
            Dunk98Vec3 back, front; StaffEnds(s, out back, out front);
            Dunk98Vec3 far = s.FistCentre(false), axis = front - back;
            // The projection is clamped to 0..1, so a fist beyond either end is measured to that
            // end, not to the infinite line.
            float t = Dunk98Util.Clamp01(Dunk98Vec3.Dot(far - back, axis) / Dunk98Vec3.Dot(axis, axis));
            return (back + axis * t - far).Length();
        }

        /// <summary>
        /// Height of the jump arc at a clip time in seconds, built from the clip's TakeOff and Land
        /// events, with ticks turned into time by 0.06666667.
        /// </summary>
        public static float AirHeight(FatalFightClip clip, float time)
        {
            // If either event is absent, or Land is not after TakeOff, the height is zero.
            int take = clip.EventTick(FatalFightClipEvent.TakeOff, 0), land = clip.EventTick(FatalFightClipEvent.Land, 0);
            if (take < 0 || land <= take) return 0f;
            // u runs from 0 at take-off to 1 at landing. For the jumps here (TakeOff 3, Land 13),
            // tick 8's time gives u = (0.5333 - 0.2) / 0.6667 = 0.5, which is the keyed Apex.
            float u = (time - take * 0.06666667f) / ((land - take) * 0.06666667f);
            if (u <= 0f || u >= 1f) return 0f;
            return 3.92f * u * (1f - u);   // A parabola 0.98 high at its own middle.
        }

        private static Color32 Rgb(int r, int g, int b) => FatalFightPalette.Rgb(r, g, b);

        // =====================================================================================
        // A clip builder. Every key solves the pose and sizes the hurt boxes to it.
        private sealed class Cb
        {
            /// <summary>
            /// The clip being filled; builders add extra hurt boxes to it directly, as
            /// HurtStaffFront does.
            /// </summary>
            public readonly FatalFightClip Clip;
            private readonly FatalFightBody body;
            /// <summary>
            /// One skeleton reused for every key. After Key it holds the latest keyed pose, and the
            /// Hit and Hurt helpers measure from it, so they must be called after the key they
            /// describe.
            /// </summary>
            private readonly FatalFightSkeleton s = new FatalFightSkeleton();

            /// <summary>
            /// loop marks the clip as looping; the walk, the stand and the crouch are built with it
            /// set.
            /// </summary>
            public Cb(string name, bool loop, FatalFightBody body)
            {
                Clip = new FatalFightClip(name, loop);
                this.body = body;
            }

            /// <summary>
            /// K keys with a held segment, L with a linear one; every builder here uses K.
            /// </summary>
            public Cb K(int tick, FatalFightPose p) { return Key(tick, p, FatalFightSegment.Hold); }
            public Cb L(int tick, FatalFightPose p) { return Key(tick, p, FatalFightSegment.Linear); }

            /// <summary>
            /// Stores the pose, solves it, and records head, core and leg hurt boxes for it in that
            /// order.
            /// </summary>
            private Cb Key(int tick, FatalFightPose p, FatalFightSegment segment)
            {
                // Knees are turned forward before storing, so the stored pose and the boxes
                // measured from it agree.
                p = KneesForward(p, body);
                Clip.Key(tick, p, segment);
                s.Solve(p, body, 0f, 0f, 1);
                Dunk98Vec3 head = s.HeadCentre();
                // Head box half-height: 0.235 * 0.5 + 0.02 = 0.1375, with a half-width of 0.85 of
                // that, about 0.117.
                float hr = body.HeadHeight * 0.5f + 0.02f;
                Clip.Hurt(FatalFightBox.Around(head.X, head.Y, hr * 0.85f, hr));
                // Local[0] is the pelvis and Local[2] the chest. The core box grows round them, a
                // point at shoulder height, and the upper arms at Local[4] and Local[7].
                Dunk98Xform pelvis = s.Local[0], chest = s.Local[2];
                FatalFightBox core = FatalFightBox.Empty;
                core = core.Include(pelvis.T, 0.13f);
                core = core.Include(chest.T, 0.13f);
                core = core.Include(chest.Apply(new Dunk98Vec3(0f, body.ShoulderY, 0f)), 0.12f);
                core = core.Include(s.Local[4].T, 0.065f);
                core = core.Include(s.Local[7].T, 0.065f);
                Clip.Hurt(core);
                FatalFightBox legs = FatalFightBox.Empty;
                // Spans pelvis, both knees and both boots at Local[12] and Local[15].
                legs = legs.Include(pelvis.T, 0.11f);
                legs = legs.Include(s.Knee(true), 0.07f);
                legs = legs.Include(s.Knee(false), 0.07f);
                legs = legs.Include(s.Local[12].T, 0.07f);
                legs = legs.Include(s.Local[15].T, 0.07f);
                // The box bottom is pulled down to the lowest sole, so the soles are never outside
                // the leg box.
                legs.Y0 = Q.Min(legs.Y0, s.LowestSole());
                Clip.Hurt(legs);
                return this;
            }

            /// <summary>Struck with the tip of the staff, over the reach of the strike.</summary>
            public Cb HitTip(float length, float margin)
            {
                // Reads the skeleton left by the last Key, so it marks the staff as posed in that
                // key.
                Dunk98Vec3 back, front; StaffEnds(s, out back, out front);
                Dunk98Vec3 axis = (front - back).Normalized();
                var box = FatalFightBox.Empty;
                box = box.Include(front, margin);
                // The box covers the tip and a point length back along the staff, each grown by
                // margin: with 0.30 and 0.055 it covers the front 0.30 of the staff plus 5.5 cm
                // round it.
                box = box.Include(front - axis * length, margin);
                Clip.Hit(box);
                return this;
            }

            /// <summary>Struck with the butt.</summary>
            public Cb HitButt(float length, float margin)
            {
                // Same as HitTip from the butt end, forward along the staff toward the grip.
                Dunk98Vec3 back, front; StaffEnds(s, out back, out front);
                Dunk98Vec3 axis = (front - back).Normalized();
                var box = FatalFightBox.Empty;
                box = box.Include(back, margin);
                box = box.Include(back + axis * length, margin);
                Clip.Hit(box);
                return this;
            }

            /// <summary>The foot that is struck with, as a box around it.</summary>
            public Cb HitFoot(bool right, float margin)
            {
                // The ankle at Local[12] or [15], the toe and the heel, with the heel given only
                // half the margin.
                var box = FatalFightBox.Empty;
                box = box.Include(s.Local[right ? 12 : 15].T, margin);
                box = box.Include(s.FootTip(right), margin);
                box = box.Include(s.Heel(right), margin * 0.5f);
                Clip.Hit(box);
                return this;
            }

            /// <summary>
            /// Both feet in one box; HitFeet is used for the vault, where the feet swing through
            /// together.
            /// </summary>
            public Cb HitFeet(float margin)
            {
                var box = FatalFightBox.Empty;
                for (int i = 0; i < 2; i++)
                {
                    bool right = i == 0;
                    box = box.Include(s.Local[right ? 12 : 15].T, margin);
                    box = box.Include(s.FootTip(right), margin);
                    box = box.Include(s.Heel(right), margin * 0.5f);
                }
                Clip.Hit(box);
                return this;
            }

            public Cb HitKnee(bool right, float half)
            {
                // A square box centred 0.02 ahead of the knee.
                Dunk98Vec3 k = s.Knee(right);
                Clip.Hit(FatalFightBox.Around(k.X + 0.02f, k.Y, half, half));
                return this;
            }

            /// <summary>An authored volume, in her frame.</summary>
            public Cb HitBox(float x0, float y0, float x1, float y1)
            {
                // Given in her own frame; used where the staff lies on the floor or a throw needs
                // a fixed reach.
                Clip.Hit(new FatalFightBox(x0, y0, x1, y1));
                return this;
            }

            /// <summary>
            /// One box round both upper arms and both fists, so a striking arm can be hit. Builders
            /// add it on active keys.
            /// </summary>
            public Cb HurtArms()
            {
                var box = FatalFightBox.Empty;
                box = box.Include(s.Local[4].T, 0.06f);
                box = box.Include(s.Local[7].T, 0.06f);
                box = box.Include(s.FistCentre(true), 0.07f);
                box = box.Include(s.FistCentre(false), 0.07f);
                Clip.Hurt(box);
                return this;
            }

            /// <summary>
            /// Thigh, knee, boot (thigh + 2) and toe of one leg; 10 is the right thigh and 13 the
            /// left.
            /// </summary>
            public Cb HurtLeg(bool right)
            {
                int thigh = right ? 10 : 13;
                var box = FatalFightBox.Empty;
                box = box.Include(s.Local[thigh].T, 0.08f);
                box = box.Include(s.Knee(right), 0.075f);
                box = box.Include(s.Local[thigh + 2].T, 0.07f);
                box = box.Include(s.FootTip(right), 0.05f);
                Clip.Hurt(box);
                return this;
            }

            /// <summary>
            /// Events are added to the clip directly; chaining lets them follow the last K.
            /// </summary>
            public Cb Ev(FatalFightClipEvent id, int tick) { Clip.Event(id, tick); return this; }
            public FatalFightClip End(int ticks) { Clip.End(ticks); return Clip; }
        }

        /// <summary>
        /// Each move's builder is wrapped in a lambda so Put can label grip diagnostics with the
        /// move before running it.
        /// </summary>
        private static void AddAttacks(FatalFightFighterDef def, FatalFightBody body)
        {
            Put(def, FatalFightMove.LightPunch, () => BuildThrust(body, false));
            Put(def, FatalFightMove.HeavyPunch, () => BuildOverhead(body));
            Put(def, FatalFightMove.LightKick, () => BuildSnapKick(body));
            Put(def, FatalFightMove.HeavyKick, () => BuildPostKick(body));
            Put(def, FatalFightMove.CrouchLightPunch, () => BuildThrust(body, true));
            Put(def, FatalFightMove.CrouchHeavyPunch, () => BuildRisingSwing(body));
            Put(def, FatalFightMove.CrouchLightKick, () => BuildLowKick(body));
            Put(def, FatalFightMove.CrouchHeavyKick, () => BuildRootSweep(body));
            Put(def, FatalFightMove.JumpLightPunch, () => BuildAirThrust(body));
            Put(def, FatalFightMove.JumpHeavyPunch, () => BuildAirChop(body));
            Put(def, FatalFightMove.JumpLightKick, () => BuildAirKnee(body));
            Put(def, FatalFightMove.JumpHeavyKick, () => BuildAirKick(body));
            Put(def, FatalFightMove.Throw, () => BuildThrow(body));
            Put(def, FatalFightMove.Special1, () => BuildMilepost(body));
            Put(def, FatalFightMove.Special2, () => BuildStileVault(body, def.Model));
        }

        // A thrust with the staff's tip, standing or crouched.
        private static FatalFightClip BuildThrust(FatalFightBody body, bool crouch)
        {
            // Standing thrusts reach at 1.04 m, crouched ones at 0.60 m; the same code builds
            // both.
            FatalFightPose rest = crouch ? CrouchPose(body) : Stance(body);
            float reachY = crouch ? 0.60f : 1.04f;
            // The wind-up steps slightly back and turns the chest before the staff is drawn in.
            FatalFightPose ready = Shift(rest, -0.015f);
            ready.ChestYaw += 4f;
            ready = crouch
                ? G2(ready, body, 0.08f, reachY + 0.02f, 8f, 0.40f, GuardZ, 0.2f)
                : G2(ready, body, 0f, reachY - 0.06f, 16f, 0.42f, GuardZ, 0.22f);

            // The strike shifts forward 6 cm and turns pelvis and chest against each other. The
            // tip is driven out near reach height, while the far hand slides back toward the near
            // one (0.42 or 0.34).
            FatalFightPose thrust = Shift(rest, 0.06f);
            thrust.PelvisYaw -= 10f;
            thrust.ChestYaw -= 8f;
            thrust.ChestPitch += 6f;
            thrust.HeadYaw += 10f;
            thrust.RFootPitch += 14f;
            thrust = crouch
                ? G2(thrust, body, 0.30f, reachY, -6f, 0.34f, -0.20f, 0.14f)
                : G2(thrust, body, 0.28f, reachY + 0.04f, 4f, 0.42f, -0.20f, 0.16f);

            // The recoil drops the pelvis 6 mm. Regrip then puts both hands back where the thrust
            // had them, so the staff stays still while the body settles.
            FatalFightPose recoil = thrust;
            recoil.PelvisY -= 0.006f;
            recoil = Regrip(recoil, thrust, body);
            // Mix blends the angles 55% of the way to rest and re-solves the grip at the blended
            // staff line.
            FatalFightPose held = Mix(thrust, rest, 0.55f, body);

            var c = new Cb(crouch ? "CrouchLightPunch" : "LightPunch", false, body)
                .K(0, ready)
                .K(2, thrust).HitTip(0.30f, 0.055f).HurtArms();
            // Called after K so the extra staff hurt box follows the thrust key.
            HurtStaffFront(c, thrust, body);
            c.K(3, recoil).HitTip(0.30f, 0.055f).HurtArms();
            HurtStaffFront(c, recoil, body);
            // The crouched version holds its return one tick longer: rest comes at tick 7 and the
            // clip ends at 9, against 6 and 9 standing.
            int hold = crouch ? 1 : 0;
            c.K(4, held);
            HurtStaffFront(c, held, body);
            c.K(6 + hold, rest);
            HurtStaffFront(c, rest, body);
            // Active and CancelOpen at tick 2 line up with the first hit key; Recover at 4 follows
            // the last one at tick 3.
            return c
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(crouch ? 8 + hold : 9);
        }

        // A hurt volume along the front of the staff, so an extended weapon can be hit.
        private static void HurtStaffFront(Cb c, FatalFightPose p, FatalFightBody body)
        {
            // Solves its own skeleton rather than Cb's, but from the same knee-corrected pose, so
            // the box matches the key just made.
            var s = new FatalFightSkeleton();
            s.Solve(KneesForward(p, body), body, 0f, 0f, 1);
            Dunk98Vec3 back, front; StaffEnds(s, out back, out front);
            Dunk98Vec3 axis = (front - back).Normalized();
            // The box runs from the tip back 0.84 m. On a 1.26 m front length, it stops 0.42 m
            // ahead of the near hand.
            float length = 0.84f;
            FatalFightClip clip = c.Clip;
            var box = FatalFightBox.Empty;
            box = box.Include(front, 0.04f);
            clip.Hurt(box.Include(front - axis * length, 0.04f));
        }

        // An overhead swing, with her back foot stepping round as she comes.
        private static FatalFightClip BuildOverhead(FatalFightBody body)
        {
            // Overhead swing: a short wind-up, the staff raised past vertical (150° and 156°), a
            // step round, then two striking keys coming down.
            FatalFightPose rest = Stance(body);
            FatalFightPose ready = Shift(rest, -0.03f);
            ready.PelvisY -= 0.01f;
            ready.ChestPitch -= 2f;
            ready = G2(ready, body, 0.08f, 1.20f, GuardAngle + 28f, 0.4f, -0.26f, 0.2f);

            // Setting pelvis values outright rather than adding to them makes the raised key
            // independent of rest's values.
            FatalFightPose raised = Shift(rest, -0.05f);
            raised.PelvisY = 0.81f;
            raised.PelvisYaw = 40f;
            raised.PelvisPitch = 0f;
            raised.ChestYaw = 10f;
            raised.ChestPitch = -6f;
            raised.HeadPitch = -2f;
            raised.RFootPitch = 6f;
            raised.LFootPitch = 0f;
            raised = G2(raised, body, -0.1f, 1.74f, 150f, 0.34f, -0.16f, 0.15f);

            FatalFightPose top = raised;
            top.PelvisY -= 0.008f;
            top.ChestPitch -= 2f;
            top = G2(top, body, -0.12f, 1.75f, 156f, 0.34f, -0.16f, 0.15f);

            // The back foot pitches to 30° as she steps round, before the strike.
            FatalFightPose stepping = Shift(rest, 0.04f);
            stepping.PelvisYaw = 22f;
            stepping.ChestYaw = 0f;
            stepping.ChestPitch = 6f;
            stepping.HeadPitch = 2f;
            stepping.RFootPitch = 30f;
            stepping = G2(stepping, body, 0.16f, 1.66f, 44f, 0.34f, -0.16f, 0.15f);

            // The first striking key: the pelvis leans in and the staff comes down to 2° above
            // level, 0.34 m out.
            FatalFightPose down = Shift(rest, 0.12f);
            down.PelvisY = 0.79f;
            down.PelvisYaw = 14f;
            down.PelvisPitch = 12f;
            down.ChestYaw = -6f;
            down.ChestPitch = 16f;
            down.HeadYaw = -26f;
            down.HeadPitch = 2f;
            down.RFootPitch = 46f;
            down = G2(down, body, 0.34f, 1.42f, 2f, 0.34f, -0.20f, 0.15f);

            FatalFightPose d2 = down;
            d2.PelvisY -= 0.010f;
            d2.ChestPitch += 4f;
            // The follow-through presses on down to -12°, keeping the same near hand position.
            d2 = G2(d2, body, 0.34f, 1.30f, -12f, 0.34f, -0.20f, 0.15f);

            FatalFightPose settle = Mix(d2, rest, 0.5f, body);
            settle = G2(settle, body, 0.24f, 1.12f, GuardAngle - 16f, 0.40f, -0.24f, 0.16f);

            // Hit boxes sit on ticks 5 and 6 only; tick 7 repeats d2 with just a staff hurt box,
            // holding the pose into Recover.
            var c = new Cb("HeavyPunch", false, body)
                .K(0, ready)
                .K(1, raised)
                .K(3, top)
                .K(4, stepping)
                .K(5, down).HitTip(0.42f, 0.07f).HurtArms();
            HurtStaffFront(c, down, body);
            c.K(6, d2).HitTip(0.42f, 0.06f).HurtArms();
            HurtStaffFront(c, d2, body);
            c.K(7, d2);
            HurtStaffFront(c, d2, body);
            c.K(9, settle);
            HurtStaffFront(c, settle, body);
            c.K(12, rest);
            HurtStaffFront(c, rest, body);
            // Active at 5 and Recover at 7 bracket the two hit keys; the clip ends at 15, three
            // ticks after rest at 12.
            return c
                .Ev(FatalFightClipEvent.Active, 5)
                .Ev(FatalFightClipEvent.Recover, 7)
                .End(15);
        }

        // A snap kick with the front leg, still on guard.
        private static FatalFightClip BuildSnapKick(FatalFightBody body)
        {
            // Front-leg snap kick; the staff stays at guard through Guard offsets while the left
            // foot rises.
            FatalFightPose rest = Stance(body);
            FatalFightPose lift = rest;
            lift.PelvisY = 0.85f; lift.PelvisYaw = 22f; lift.PelvisPitch = -2f; lift.ChestPitch = 0f; lift.RFootPitch = 20f;
            // Foot targets are given directly; Reach later pulls the snap target back until the
            // leg can reach it.
            lift.LFoot = V(0.36f, 0.42f, 0.09f); lift.LFootPitch = 30f;
            lift = Guard(lift, body, -0.02f, 0.06f, 10f, 0f);

            FatalFightPose snap = lift;
            snap.PelvisPitch = -8f; snap.ChestPitch = -6f; snap.LFoot = V(0.72f, 0.82f, 0.09f); snap.LFootPitch = 70f;
            // Reach runs before Guard, so the grip is solved for the final pelvis and leg.
            snap = Reach(snap, body, false);
            snap = Guard(snap, body, -0.04f, 0.08f, 14f, 0f);

            FatalFightPose recover = lift;
            recover.LFoot = V(0.40f, 0.46f, 0.09f);
            // The recover key keeps lift's grip: Regrip reads both hands from lift and re-solves
            // them on the changed pose.
            recover = Regrip(recover, lift, body);

            FatalFightPose settle = Mix(recover, rest, 0.6f, body);
            // Mix blends the foot too, so the foot is put back at rest and the grip re-solved from
            // the same mix.
            settle.LFoot = rest.LFoot; settle.LFootPitch = 0f;
            settle = Regrip(settle, Mix(recover, rest, 0.6f, body), body);

            // Step at tick 6 marks the kicking foot coming back to the ground in the settle key.
            return new Cb("LightKick", false, body)
                .K(0, rest)
                .K(1, lift)
                .K(2, snap).HitFoot(false, 0.07f).HurtLeg(false)
                .K(4, recover)
                .K(6, settle)
                .K(7, rest)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4)
                .Ev(FatalFightClipEvent.Step, 6)
                .End(9);
        }

        // A kick with the rear leg straight through.
        private static FatalFightClip BuildPostKick(FatalFightBody body)
        {
            // Rear-leg kick. The right foot is chambered at heave, driven out at snap, and brought
            // back through chamber and settle.
            FatalFightPose rest = Stance(body);
            FatalFightPose coil = rest;
            coil.PelvisY = 0.84f; coil.PelvisYaw = 26f; coil.ChestPitch = 0f; coil.HeadPitch = 0f; coil.RFootPitch = 30f;
            coil = G2(coil, body, 0.08f, 1.36f, 8f, 0.5f, -0.24f, 0.1f);

            FatalFightPose heave = coil;
            heave.PelvisY = 0.86f; heave.PelvisYaw = 14f; heave.PelvisPitch = -6f; heave.ChestPitch = -2f;
            heave.HeadPitch = 4f; heave.RFoot = V(0.16f, 0.58f, -0.12f); heave.RFootPitch = 30f; heave.RFootOut = 0f;
            heave.LFootPitch = 0f;
            heave = G2(heave, body, 0.10f, 1.40f, 6f, 0.5f, -0.24f, 0.1f);

            FatalFightPose snap = heave;
            snap.PelvisYaw = 6f; snap.PelvisPitch = -18f; snap.ChestPitch = -6f; snap.HeadPitch = 12f;
            snap.RFoot = V(0.84f, 1.0f, -0.12f); snap.RFootPitch = -40f;
            // The target (0.84, 1.0) may be out of reach; Reach shortens it along the leg before
            // the grip is set.
            snap = Reach(snap, body, true);
            snap = G2(snap, body, 0.10f, 1.38f, 8f, 0.46f, -0.24f, 0.1f);

            // A second hit key, 6 mm lower, with the same grip.
            FatalFightPose londge = snap;
            londge.PelvisY -= 0.006f; londge.HeadPitch += 2f;
            londge = Regrip(londge, snap, body);

            FatalFightPose chamber = heave;
            chamber.RFoot = V(0.12f, 0.54f, -0.12f);
            chamber = Regrip(chamber, heave, body);

            FatalFightPose settle = coil;
            settle.RFoot = rest.RFoot; settle.RFootPitch = rest.RFootPitch;
            settle = Regrip(settle, coil, body);

            // Hit boxes on ticks 4 and 5, Active at 4, Recover at 6 and a Step at 8 when the foot
            // lands.
            return new Cb("HeavyKick", false, body)
                .K(0, rest)
                .K(1, coil)
                .K(2, heave)
                .K(4, snap).HitFoot(true, 0.08f).HurtLeg(true)
                .K(5, londge).HitFoot(true, 0.07f).HurtLeg(true)
                .K(6, chamber)
                .K(8, settle)
                .K(10, Mix(settle, rest, 0.5f, body))
                .K(12, rest)
                .Ev(FatalFightClipEvent.Active, 4)
                .Ev(FatalFightClipEvent.Recover, 6)
                .Ev(FatalFightClipEvent.Step, 8)
                .End(14);
        }

        // A rising swing out of the crouch.
        private static FatalFightClip BuildRisingSwing(FatalFightBody body)
        {
            // Rising swing from the crouch. The staff angle climbs from 24° below the guard
            // through the guard to 80° above it.
            FatalFightPose rest = CrouchPose(body);
            FatalFightPose gather = rest;
            gather.PelvisY -= 0.02f;
            gather.ChestPitch += 6f;
            gather.HeadPitch -= 4f;
            gather = G2(gather, body, 0.16f, 0.68f, GuardAngle - 58f, 0.4f, -0.26f, 0.18f);

            FatalFightPose rising = rest;
            rising.PelvisY = 0.66f;
            rising.PelvisPitch = 12f;
            rising.ChestPitch = 2f;
            rising.HeadPitch = -16f;
            rising = G2(rising, body, 0.16f, 0.86f, GuardAngle, 0.38f, -0.20f, 0.18f);

            FatalFightPose swing = rest;
            swing.PelvisY = 0.72f;
            swing.PelvisPitch = 4f;
            swing.ChestPitch = -6f;
            swing.HeadPitch = -24f;
            swing.RFootPitch = 40f;
            swing = G2(swing, body, 0.20f, 1.12f, GuardAngle + 40f, 0.36f, -0.20f, 0.18f);

            FatalFightPose top = swing;
            top = G2(top, body, 0.18f, 1.16f, GuardAngle + 46f, 0.36f, -0.20f, 0.18f);

            FatalFightPose away = Mix(top, rest, 0.5f, body);
            // The hit boxes reach 0.60 m back from the tip on ticks 4 and 5; tick 6 holds the top
            // without one.
            return new Cb("CrouchHeavyPunch", false, body)
                .K(0, rest)
                .K(1, gather)
                .K(3, rising)
                .K(4, swing).HitTip(0.60f, 0.07f).HurtArms()
                .K(5, top).HitTip(0.60f, 0.06f).HurtArms()
                .K(6, top)
                .K(8, away)
                .K(11, rest)
                .Ev(FatalFightClipEvent.Active, 4)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(13);
        }

        // A low kick from the crouch.
        private static FatalFightClip BuildLowKick(FatalFightBody body)
        {
            // The crouched low kick slides the left foot out along the floor.
            FatalFightPose rest = CrouchPose(body);
            FatalFightPose coil = rest;
            coil.LFoot = V(0.36f, 0.08f, 0.10f); coil.PelvisPitch += 4f;
            // Regrip against rest keeps the crouch grip while the pelvis tips forward.
            coil = Regrip(coil, rest, body);

            FatalFightPose cut = rest;
            cut.PelvisY = 0.54f; cut.PelvisPitch = 14f; cut.ChestPitch = 6f; cut.LFoot = V(0.78f, 0.08f, 0.10f); cut.LFootPitch = 40f;
            cut = Reach(cut, body, false);
            cut = G2(cut, body, 0.12f, 0.64f, 26f, GuardSlide, GuardZ, GuardLean);

            FatalFightPose settle = Mix(cut, rest, 0.5f, body);
            // There is no key at tick 0 from rest; the clip opens on the coiled pose.
            return new Cb("CrouchLightKick", false, body)
                .K(0, coil)
                .K(2, cut).HitFoot(false, 0.06f).HurtLeg(false)
                .K(4, settle)
                .K(6, rest)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(8);
        }

        // A low sweep with the staff's tip along the floor.
        private static FatalFightClip BuildRootSweep(FatalFightBody body)
        {
            // Root sweep: a turning wind-up with the staff raised (128°), then the tip laid along
            // the floor.
            FatalFightPose rest = CrouchPose(body);
            FatalFightPose first = rest;
            first.PelvisY = 0.60f; first.PelvisYaw = 44f; first.ChestYaw = 10f; first.ChestPitch = 4f; first.HeadPitch = -10f;
            first = G2(first, body, 0.06f, 1.00f, 128f, 0.36f, -0.32f, 0.0f);

            // Mix keeps both hands on the staff when both input poses had them aligned, so the
            // turn blends the grip too.
            FatalFightPose turning = Mix(rest, first, 0.6f, body);
            turning = G2(turning, body, 0.08f, 0.9f, 96f, 0.36f, -0.3f, 0.05f);

            FatalFightPose second = rest;
            second.PelvisY = 0.54f; second.PelvisYaw = 30f; second.ChestYaw = 0f; second.ChestPitch = 14f; second.HeadPitch = -6f;
            second.LFoot = V(0.42f, 0.06f, rest.LFoot.Z);
            second = G2(second, body, 0.12f, 0.84f, 40f, 0.36f, -0.3f, 0.05f);

            FatalFightPose down = rest;
            down.PelvisY = 0.46f; down.PelvisYaw = 18f; down.PelvisPitch = 30f; down.AbdomenPitch = 8f;
            down.ChestYaw = -6f; down.ChestPitch = 16f; down.HeadPitch = -24f;
            down.LFoot = V(0.50f, 0.0f, rest.LFoot.Z); down.RFootPitch = 40f;
            down = Reach(down, body, true);
            // Tip sets the grip so that the staff's front end lands at this point, 3.2 cm off the
            // floor.
            down = Tip(down, body, V(1.36f, 0.032f, -0.02f), Dir(-21f, 0.17f), 0.34f);

            FatalFightPose floor = down;
            floor.ChestYaw -= 3f;
            floor = Tip(floor, body, V(1.40f, 0.032f, -0.04f), Dir(-20f, 0.15f), 0.34f);

            FatalFightPose recover = Mix(floor, rest, 0.5f, body);
            recover.LFoot.Y = 0.05f;

            // Hit boxes are given as fixed floor-level volumes rather than read from the staff,
            // running out to about 1.5 m and up to 0.26 m.
            return new Cb("CrouchHeavyKick", false, body)
                .K(0, rest)
                .K(1, turning)
                .K(2, first)
                .K(3, second)
                .K(4, down).HitBox(0.76f, 0f, 1.50f, 0.26f).HurtArms()
                .K(5, floor).HitBox(0.80f, 0f, 1.52f, 0.24f).HurtArms()
                .K(6, floor)
                .K(9, recover)
                .K(12, rest)
                .Ev(FatalFightClipEvent.Active, 4)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(14);
        }

        // A downward thrust in the air.
        private static FatalFightClip BuildAirThrust(FatalFightBody body)
        {
            // Air thrust: from the air pose, the staff is angled down and driven 0.24 forward.
            FatalFightPose air = AirPose(body);
            FatalFightPose thrust = air;
            thrust = G2(thrust, body, 0.02f, 1.10f, -10f, 0.38f, -0.20f, 0.16f);

            FatalFightPose plunge = air;
            plunge.PelvisPitch = 14f;
            plunge.ChestPitch = 14f;
            plunge.HeadPitch = -16f;
            plunge = G2(plunge, body, 0.24f, 0.98f, -34f, 0.34f, -0.20f, 0.14f);

            // One hit key at tick 1, then a blend back toward the air pose by tick 4, where
            // Recover is set.
            return new Cb("JumpLightPunch", false, body)
                .K(0, thrust)
                .K(1, plunge).HitTip(0.32f, 0.06f).HurtArms()
                .K(4, Mix(plunge, air, 0.5f, body))
                .K(5, air)
                .Ev(FatalFightClipEvent.Active, 1)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(8);
        }

        // A downward chop in the air with both hands.
        private static FatalFightClip BuildAirChop(FatalFightBody body)
        {
            // Air chop: the staff is raised to 126°, then brought down to -40° and -42° for two
            // hit keys.
            FatalFightPose air = AirPose(body);
            FatalFightPose raise = air;
            raise.ChestPitch = -6f;
            raise.HeadPitch = -2f;
            raise = G2(raise, body, -0.02f, 1.48f, 126f, 0.34f, -0.16f, 0.15f);

            FatalFightPose tuck = air;
            tuck.PelvisPitch = 16f;
            tuck.ChestPitch = 18f;
            tuck.HeadPitch = -20f;
            tuck = G2(tuck, body, 0.20f, 1.10f, -40f, 0.3f, GuardZ, 0.15f);

            FatalFightPose impact = tuck;
            impact = G2(impact, body, 0.20f, 1.06f, -42f, 0.32f, GuardZ, 0.15f);

            // The opening key is halfway between the air pose and the raise, with its own grip
            // line at 92°.
            FatalFightPose carry = Mix(air, raise, 0.5f, body);
            carry = G2(carry, body, 0.04f, 1.32f, 92f, 0.36f, -0.26f, 0.1f);

            return new Cb("JumpHeavyPunch", false, body)
                .K(0, carry)
                .K(1, raise)
                .K(3, tuck).HitTip(0.45f, 0.07f).HurtArms()
                .K(5, impact).HitTip(0.4f, 0.06f).HurtArms()
                .K(6, impact)
                .K(8, air)
                .Ev(FatalFightClipEvent.Active, 3)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(10);
        }

        // Her front knee, drawn up in the air.
        private static FatalFightClip BuildAirKnee(FatalFightBody body)
        {
            // Air knee: only the left knee strikes, boxed by HitKnee, while the staff stays near
            // guard.
            FatalFightPose air = AirPose(body);
            FatalFightPose strike = air;
            strike.PelvisPitch = -4f;
            strike.ChestPitch = 2f;
            strike.LFoot = V(0.30f, 0.6f, 0.10f);
            strike.LFootPitch = 40f;
            strike.RFoot = V(-0.20f, 0.24f, -0.13f);
            strike = G2(strike, body, 0.04f, 1.06f, 48f, 0.42f, GuardZ, GuardLean);

            return new Cb("JumpLightKick", false, body)
                .K(0, air)
                .K(1, strike).HitKnee(false, 0.1f).HurtLeg(false)
                .K(4, Mix(strike, air, 0.5f, body))
                .K(6, air)
                .Ev(FatalFightClipEvent.Active, 1)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(8);
        }

        // A straight kick in the air with her right leg.
        private static FatalFightClip BuildAirKick(FatalFightBody body)
        {
            // Air kick with the right leg. The tuck keeps the air grip; the kick swings the staff
            // back to 150° behind her.
            FatalFightPose air = AirPose(body);
            FatalFightPose tuck = air;
            tuck.RFoot = V(0.04f, 0.42f, -0.13f);
            tuck.LFoot = V(0.20f, 0.4f, 0.1f);
            tuck = Regrip(tuck, air, body);
            FatalFightPose kick = air;
            kick.PelvisYaw = 12f;
            kick.PelvisPitch = -16f;
            kick.ChestPitch = -8f;
            kick.HeadPitch = 10f;
            kick.RFoot = V(0.68f, 0.26f, -0.14f);
            kick.RFootPitch = -20f;
            kick.LFoot = V(0.08f, 0.50f, 0.10f);
            kick.LFootPitch = 30f;
            kick = Reach(kick, body, true);
            kick = G2(kick, body, -0.1f, 1.14f, 150f, 0.36f, -0.2f, 0.15f);

            FatalFightPose recover = Mix(kick, air, 0.5f, body);
            recover = G2(recover, body, 0.04f, 1.12f, 70f, 0.40f, -0.3f, 0.1f);

            return new Cb("JumpHeavyKick", false, body)
                .K(0, tuck)
                .K(2, kick).HitFoot(true, 0.08f).HurtLeg(true)
                .K(6, recover)
                .K(8, air)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(10);
        }

        // The throw. Her left hand takes hold while the staff is held in the right.
        private static FatalFightClip BuildThrow(FatalFightBody body)
        {
            // The throw: the left arm's angles are set by hand to reach and pull, so G1 grips only
            // the right hand.
            FatalFightPose rest = Stance(body);
            FatalFightPose reach = Shift(rest, 0.04f);
            reach.PelvisPitch = 10f;
            reach.ChestPitch = 10f;
            reach.ChestYaw = 10f;
            reach.HeadYaw = -40f;
            reach.LArmFwd = 92f; reach.LArmOut = 20f; reach.LArmTwist = 0f; reach.LElbow = 26f; reach.LWrist = 0f;
            // G1 passes a NaN slide, so the left arm keeps the angles set above and is not pulled
            // onto the staff.
            reach = G1(reach, body, 0.16f, 0.8f, -38f, -0.24f, 0f);

            FatalFightPose grab = Shift(rest, 0.06f);
            grab.PelvisY = 0.8f;
            grab.PelvisPitch = 12f;
            grab.ChestPitch = 12f;
            grab.ChestYaw = 8f;
            grab.HeadYaw = -36f;
            grab.HeadPitch = 8f;
            grab.LArmFwd = 88f; grab.LArmOut = 16f; grab.LElbow = 50f; grab.LWrist = 0f;
            grab = G1(grab, body, 0.18f, 0.78f, -34f, -0.26f, 0f);

            FatalFightPose pull = grab;
            pull.LElbow = 62f;
            pull.ChestPitch = 14f;
            pull = G1(pull, body, 0.14f, 0.8f, -30f, -0.26f, 0f);

            FatalFightPose heave = Shift(rest, 0.08f);
            heave.PelvisY = 0.82f;
            heave.PelvisYaw = 20f;
            heave.PelvisPitch = 4f;
            heave.ChestYaw = -10f;
            heave.ChestPitch = 2f;
            heave.HeadYaw = -24f;
            heave.LArmFwd = 86f; heave.LArmOut = 20f; heave.LElbow = 8f; heave.LWrist = 0f;
            heave.RFootPitch = 40f;
            heave = G1(heave, body, 0f, 0.92f, 6f, -0.26f, 0f);

            FatalFightPose release = heave;
            release.LArmFwd = 92f;
            release.LElbow = 4f;
            release.ChestPitch = 6f;
            release = G1(release, body, -0.04f, 0.98f, 20f, -0.26f, 0f);

            FatalFightPose settle = Mix(release, rest, 0.5f, body);
            settle.HeadPitch = 6f;
            settle = Regrip(settle, Mix(release, rest, 0.5f, body), body);

            // The reach key carries a fixed hit box and Active is at 0. Grab at 1 and Release at 5
            // frame the hold, and the clip runs ThrowTicks to match the victim arrays.
            return new Cb("Throw", false, body)
                .K(0, reach).HitBox(0.3f, 0.7f, 0.95f, 1.55f).HurtArms()
                .K(1, grab).HurtArms()
                .K(2, pull)
                .K(4, heave).HurtArms()
                .K(5, release)
                .K(8, settle)
                .K(10, Shift(rest, 0.03f))
                .K(11, rest)
                .Ev(FatalFightClipEvent.Active, 0)
                .Ev(FatalFightClipEvent.Grab, 1)
                .Ev(FatalFightClipEvent.Release, 5)
                .Ev(FatalFightClipEvent.Recover, 11)
                .End(ThrowTicks);
        }

        // A travelling thrust: she drives forward low and strikes with the tip.
        private static FatalFightClip BuildMilepost(FatalFightBody body)
        {
            // The clip's own forward speed, passed to WithSpeed and to every SpecialKey, where
            // Travel subtracts speed × tick × 0.06666667 from each root.
            float speed = 0.5625f;
            FatalFightPose rest = Stance(body);
            // The feet's rest positions, used as ground positions for the whole clip.
            float lw = rest.LFoot.X, rw = rest.RFoot.X;
            float travel = MilepostTravel;

            FatalFightPose contact = rest;
            contact.PelvisY = 0.80f; contact.PelvisYaw = 40f; contact.PelvisPitch = 2f;
            contact.ChestYaw = 12f; contact.ChestPitch = 2f; contact.HeadYaw = -48f;
            contact.RFootPitch = 0f;

            FatalFightPose propelled = contact;
            propelled.PelvisY = 0.82f; propelled.ChestPitch = 8f; propelled.RFootPitch = 46f; propelled.LFootPitch = -8f;

            FatalFightPose crouching = rest;
            crouching.PelvisY = 0.76f; crouching.PelvisYaw = 14f; crouching.PelvisPitch = 10f;
            crouching.ChestYaw = -10f; crouching.ChestPitch = 10f; crouching.HeadYaw = -14f;
            crouching.RFootPitch = 56f; crouching.RFootOut = 14f;

            FatalFightPose low = crouching;
            low.PelvisY = 0.74f; low.PelvisYaw = 8f; low.ChestYaw = -16f; low.ChestPitch = 14f; low.HeadYaw = -6f;
            low.LFootPitch = 0f; low.RFootPitch = 48f;

            FatalFightPose planted = low;
            planted.PelvisY = 0.76f; planted.RFootPitch = 20f;

            FatalFightPose turned = planted;
            turned.PelvisY = 0.80f; turned.ChestYaw = -4f; turned.ChestPitch = 8f; turned.RFootPitch = 50f;

            FatalFightPose steadied = Mix(turned, rest, 0.6f, body);
            steadied.RFootPitch = 50f;

            FatalFightPose back = steadied;
            back.RFootPitch = 16f;

            var c = new Cb("Special1", false, body);
            // A NaN gx keeps the stance grip, carried with the root.
            SpecialKey(c, 0, rest, speed, 0f, lw, 0f, rw, 0f, body, float.NaN, 0f, 0f, 0f);
            SpecialKey(c, 1, contact, speed, -0.05f, lw, 0f, rw, 0f, body, -0.12f, 0.98f, 14f, 0.58f);
            SpecialKey(c, 2, contact, speed, -0.06f, lw, 0f, rw, 0f, body, -0.14f, 0.97f, 13f, 0.6f);
            SpecialKey(c, 3, contact, speed, -0.06f, lw, 0f, rw, 0f, body, -0.14f, 0.97f, 13f, 0.6f);
            SpecialKey(c, 4, propelled, speed, 0.1f, lw + 0.14f, 0.08f, rw, 0f, body, -0.06f, 1f, 10f, 0.56f);
            SpecialKey(c, 5, crouching, speed, 0.32f, lw + 0.5f, 0.06f, rw, 0f, body, 0.2f, 1.06f, 6f, 0.42f);
            // Tick 6: the root lands at 0.5 - 0.5625 × 6 × 0.06666667 = 0.275, and the grip at
            // 0.275 + 0.34 = 0.615. The left foot has reached travel + lw, and the right trails
            // 0.22 past rw, 4 cm up.
            SpecialKey(c, 6, low, speed, 0.5f, travel + lw, 0f, rw + 0.22f, 0.04f, body, 0.34f, 1.12f, 3f, 0.32f).HitTip(0.5f, 0.07f).HurtArms();
            SpecialKey(c, 7, low, speed, 0.54f, travel + lw, 0f, rw + 0.32f, 0f, body, 0.34f, 1.12f, 3f, 0.32f).HitTip(0.5f, 0.07f).HurtArms();
            SpecialKey(c, 8, planted, speed, 0.55f, travel + lw, 0f, rw + 0.32f, 0f, body, 0.32f, 1.1f, 2f, 0.32f).HitTip(0.45f, 0.06f).HurtArms();
            SpecialKey(c, 9, turned, speed, 0.56f, travel + lw, 0f, rw + 0.32f, 0f, body, 0.16f, 1.02f, 14f, 0.38f);
            SpecialKey(c, 10, turned, speed, 0.57f, travel + lw, 0f, rw + 0.32f, 0f, body, 0.16f, 1.02f, 14f, 0.38f);
            SpecialKey(c, 11, steadied, speed, 0.58f, travel + lw, 0f, rw + 0.32f, 0f, body, 0.1f, 0.96f, 26f, 0.42f);
            // By tick 12 the distance has reached the full travel, and the last three keys bring
            // the right foot in and return to rest with its grip carried.
            SpecialKey(c, 12, steadied, speed, travel, travel + lw, 0f, rw + 0.32f, 0f, body, 0.1f, 0.96f, 28f, 0.42f);
            SpecialKey(c, 13, back, speed, travel, travel + lw, 0f, travel + rw - 0.1f, 0.05f, body, 0.08f, 0.94f, 32f, 0.44f);
            SpecialKey(c, 14, rest, speed, travel, travel + lw, 0f, travel + rw, 0f, body, float.NaN, 0f, 0f, 0f);
            SpecialKey(c, 15, rest, speed, travel, travel + lw, 0f, travel + rw, 0f, body, float.NaN, 0f, 0f, 0f);
            // Hits from tick 6 (Active) to Recover at 9; Step marks the left foot landing at 6 and
            // the right at 14.
            return c
                .Ev(FatalFightClipEvent.Active, 6)
                .Ev(FatalFightClipEvent.Recover, 9)
                .Ev(FatalFightClipEvent.Step, 6)
                .Ev(FatalFightClipEvent.Step, 14)
                .End(MilepostTicks)
                .WithSpeed(speed);
        }

        // One key of a travelling special: the pose is moved along the clip's travel and its grip either
        // carried over (gx is NaN) or set to the given line.
        private static Cb SpecialKey(Cb c, int tick, FatalFightPose p, float speed, float distance, float lw, float liftL, float rw, float liftR, FatalFightBody body, float gx, float gy, float angle, float slide)
        {
            // Places the root and feet for this tick, then sets or carries the grip.
            FatalFightPose q = Travel(p, tick, speed, distance, lw, liftL, rw, liftR);
            // Carrying the grip compares against the input pose moved by the same root change, so
            // the hands follow the body's travel.
            if (float.IsNaN(gx))
                q = Regrip(q, Moved(p, q.RootX - p.RootX, body), body);
            else
                q = G2(q, body, q.RootX + gx, gy, angle, slide, -0.2f, 0.16f);
            return c.K(tick, q);
        }

        /// <summary>
        /// Shifts only the root, not the feet; it is used to move a reference pose to the new root
        /// before Regrip.
        /// </summary>
        private static FatalFightPose Moved(FatalFightPose p, float dx, FatalFightBody body)
        {
            p.RootX += dx;
            return p;
        }

        // The vault. She plants the staff's tip ahead of her and swings both feet through at him.
        private static FatalFightClip BuildStileVault(FatalFightBody body, FatalFightModel model)
        {
            // The vault's forward speed, used in VaultKey both by Travel and for the amount of
            // ground already covered when placing the plant.
            float speed = 0.67499995f;

            FatalFightPose rest = Stance(body);
            float lw = rest.LFoot.X, rw = rest.RFoot.X;
            float travel = StileVaultTravel;

            FatalFightPose load = rest;
            load.PelvisY = 0.66f; load.PelvisPitch = 12f; load.ChestPitch = 14f; load.HeadPitch = -16f;
            load.RFootPitch = 24f; load.LArmFwd = 70f; load.LArmOut = 20f; load.LArmTwist = 0f;
            load.LElbow = 30f; load.LWrist = 0f;

            FatalFightPose crouch = rest;
            crouch.PelvisY = 0.90f; crouch.PelvisYaw = 30f; crouch.PelvisPitch = 4f; crouch.ChestPitch = 2f; crouch.HeadPitch = -6f;
            crouch.LFootPitch = 50f; crouch.RFootPitch = 40f; crouch.LArmFwd = 120f; crouch.LArmOut = 24f; crouch.LArmTwist = 0f;
            crouch.LElbow = 16f; crouch.LWrist = 0f;

            FatalFightPose heels = rest;
            heels.PelvisY = 0.80f; heels.PelvisYaw = 32f; heels.PelvisPitch = 0f; heels.ChestPitch = 6f; heels.HeadPitch = 0f;
            heels.LFootPitch = 30f; heels.RFootPitch = 30f; heels.LArmFwd = 100f; heels.LArmOut = 30f; heels.LArmTwist = 0f;
            heels.LElbow = 20f; heels.LWrist = 0f;

            FatalFightPose vaultStart = rest;
            vaultStart.PelvisY = 0.78f; vaultStart.PelvisYaw = 32f; vaultStart.PelvisPitch = 0f; vaultStart.AbdomenPitch = 2f;
            vaultStart.ChestPitch = 6f; vaultStart.HeadPitch = 6f; vaultStart.LFootPitch = -30f; vaultStart.RFootPitch = -30f;
            vaultStart.LArmFwd = 80f; vaultStart.LArmOut = 40f; vaultStart.LArmTwist = 0f; vaultStart.LElbow = 10f; vaultStart.LWrist = 0f;

            FatalFightPose down1 = rest;
            down1.PelvisY = 0.84f; down1.PelvisPitch = -10f; down1.ChestPitch = 8f; down1.HeadPitch = -4f;
            down1.LFootPitch = 10f; down1.RFootPitch = 10f;
            FatalFightPose down2 = rest;
            down2.PelvisY = 0.62f; down2.PelvisPitch = 20f; down2.ChestPitch = 14f; down2.HeadPitch = -10f; down2.RFootPitch = 20f;
            down2.LKneeOut = 14f; down2.RKneeOut = 16f;

            // Where the feet land after the full travel.
            float landL = travel + lw, landR = travel + rw;

            var c = new Cb("Special2", false, body);
            // Ticks 1 and 2 pass NaN for plant but a nonzero angle, so they grip on the given
            // line; tick 0's zero angle carries the rest grip.
            VaultKey(c, 0, rest, speed, 0f, 0f, lw, 0f, rw, 0f, body, float.NaN, 0f, 0f, 0f, 0f);
            VaultKey(c, 1, load, speed, -0.04f, 0f, lw, 0f, rw, 0f, body, float.NaN, 0f, 0.12f, 0.74f, -18f);
            VaultKey(c, 2, load, speed, -0.04f, 0f, lw, 0f, rw, 0f, body, float.NaN, 0f, 0.14f, 0.72f, -30f);
            // Ticks 3 to 6 plant the tip at 0.83 with the staff tipping from 40° to 80° below
            // level.
            VaultKey(c, 3, load, speed, 0f, 0f, lw, 0f, rw, 0f, body, 0.83f, -40f, 0f, 0f, 0f);
            VaultKey(c, 4, crouch, speed, 0.12f, 0.04f, lw, 0f, 0f, 0.12f, body, 0.83f, -50f, 0f, 0f, 0f);
            VaultKey(c, 5, heels, speed, 0.5f, 0f, 0.82f, 0.42f, 0.62f, 0.24f, body, 0.83f, -70f, 0f, 0f, 0f);
            // At tick 6 the feet are 0.9 and 0.82 up and both are boxed as one hit, with the right
            // leg as a hurt box.
            VaultKey(c, 6, vaultStart, speed, 0.71f, 0f, 1.37f, 0.9f, 1.29f, 0.82f, body, 0.83f, -80f, 0f, 0f, 0f).HitFeet(0.08f).HurtLeg(true);
            VaultKey(c, 7, vaultStart, speed, 0.8f, 0.06f, 1.46f, 0.92f, 1.38f, 0.84f, body, float.NaN, 0f, 0.1f, 1f, 30f).HitFeet(0.08f).HurtLeg(true);
            VaultKey(c, 8, vaultStart, speed, 0.86f, 0.04f, 1.48f, 0.74f, 1.4f, 0.64f, body, float.NaN, 0f, 0.1f, 0.98f, 40f).HitFeet(0.07f);
            VaultKey(c, 9, down1, speed, 0.88f, 0.04f, 1.22f, 0.22f, 1f, 0.18f, body, float.NaN, 0.04f, 0.2f, 1f, 64f);
            VaultKey(c, 10, down2, speed, 0.86f, 0f, landL, 0f, landR, 0f, body, float.NaN, 0f, 0.16f, 0.68f, 22f);
            VaultKey(c, 11, down2, speed, 0.88f, 0f, landL, 0f, landR, 0f, body, float.NaN, 0f, 0.16f, 0.68f, 22f);
            VaultKey(c, 12, Mix(down2, rest, 0.5f, body), speed, travel, 0f, landL, 0f, landR, 0f, body, float.NaN, 0f, 0.1f, 0.82f, 28f);
            // Holds rest at the full travel for ticks 13 to 19, so the clip fills all
            // StileVaultTicks.
            for (int tick = 13; tick < StileVaultTicks; tick++)
                VaultKey(c, tick, rest, speed, travel, 0f, landL, 0f, landR, 0f, body, float.NaN, 0f, 0f, 0f, 0f);
            return c
                .Ev(FatalFightClipEvent.Active, 6)
                .Ev(FatalFightClipEvent.Recover, 9)
                .Ev(FatalFightClipEvent.Step, 3)
                .Ev(FatalFightClipEvent.Step, 10)
                .End(StileVaultTicks)
                .WithSpeed(speed);
        }

        // One key of the vault. With a plant the staff's tip is set on the ground at that distance;
        // otherwise the grip is set to the given line, or carried over when there is none.
        private static Cb VaultKey(Cb c, int tick, FatalFightPose p, float speed, float distance, float rise, float lw, float liftL, float rw, float liftR, FatalFightBody body, float plant, float plantAngle, float gx, float gy, float angle)
        {
            // Places the pose along the clip, then raises the root by rise while keeping the feet
            // at their given heights.
            FatalFightPose q = Travel(p, tick, speed, distance, lw, liftL, rw, liftR);
            // Setting RootY and subtracting rise from each foot keeps the feet at liftL and liftR.
            q.RootY = rise;
            q.LFoot.Y -= rise;
            q.RFoot.Y -= rise;
            // Ground covered by the clip's speed so far; at tick 6 it is 0.675 × 6 × 0.06666667 =
            // 0.27.
            float moved = speed * tick * 0.06666667f;
            if (!float.IsNaN(plant))
            {
                Dunk98Vec3 lFoot = q.LFoot, rFoot = q.RFoot;
                // The height a grip needs for the tip, StaffFront away along a line plantAngle
                // below level, to reach the ground. For -80°: 1.26 × sin 80° ≈ 1.241.
                float gripY = StaffFront * (float)Q.Sin(-plantAngle * Q.PI / 180.0);
                // Grips with only the right hand and then carries her so the tip sits at plant -
                // moved; at tick 6, 0.83 - 0.27 = 0.56. The lowest ring then touches the ground.
                q = PlantFrom(q, body, V(q.RootX - 0.1f, gripY, -0.38f), plant - moved, Dir(plantAngle, 0f));
                // Carry shifts both feet to keep them in place. A lifted foot gets its pre-carry
                // value back, so it moves with the body instead.
                if (liftL > 0f) q.LFoot = lFoot;
                if (liftR > 0f) q.RFoot = rFoot;
            }
            else if (angle != 0f)
                q = G2(q, body, q.RootX + gx, gy + rise, angle, 0.42f, -0.2f, 0.16f);
            else
                q = Regrip(q, Moved(p, q.RootX - p.RootX, body), body);
            return c.K(tick, q);
        }

        /// <summary>
        /// Locomotion, crouch, jump and block clips, each built through Put.
        /// </summary>
        private static void AddMoves(FatalFightFighterDef def, FatalFightBody body)
        {
            Put(def, FatalFightMove.Stand, () => BuildStand(body));
            Put(def, FatalFightMove.WalkForward, () => BuildWalk(body, true));
            Put(def, FatalFightMove.WalkBack, () => BuildWalk(body, false));
            Put(def, FatalFightMove.CrouchDown, () => BuildCrouchDown(body));
            Put(def, FatalFightMove.Crouch, () => BuildCrouch(body));
            Put(def, FatalFightMove.StandUp, () => BuildStandUp(body));
            Put(def, FatalFightMove.JumpUp, () => BuildJump(body, "JumpUp", 0));
            Put(def, FatalFightMove.JumpForward, () => BuildJump(body, "JumpForward", 1));
            Put(def, FatalFightMove.JumpBack, () => BuildJump(body, "JumpBack", -1));
            Put(def, FatalFightMove.Land, () => BuildLand(body));
            Put(def, FatalFightMove.BlockStand, () => BuildBlock(body, false));
            Put(def, FatalFightMove.BlockCrouch, () => BuildBlock(body, true));
            Put(def, FatalFightMove.BlockHitStand, () => BuildBlockHit(body, false));
            Put(def, FatalFightMove.BlockHitCrouch, () => BuildBlockHit(body, true));
        }

        // Both hands on the staff: the near hand at (x, y, z), the line at the given angle and the far hand slid along it.
        private static FatalFightPose G2(FatalFightPose p, FatalFightBody body, float x, float y, float angle, float slide, float z = GuardZ, float lean = GuardLean)
        { return GripLine(p, body, V(x, y, z), Dir(angle, lean), slide); }

        // The staff in the right hand only.
        private static FatalFightPose G1(FatalFightPose p, FatalFightBody body, float x, float y, float angle, float z = GuardZ, float lean = 0.3f)
        { return GripLine(p, body, V(x, y, z), Dir(angle, lean), float.NaN); }

        // The guard grip, offset.
        private static FatalFightPose Guard(FatalFightPose p, FatalFightBody body, float dx, float dy, float dAngle, float dSlide = 0f)
        { return G2(p, body, GuardX + dx, GuardY + dy, GuardAngle + dAngle, GuardSlide + dSlide, GuardZ, GuardLean); }

        // Keys every tick up to the end, blending between the given poses.
        private static Cb Expand(Cb c, FatalFightBody body, int end, bool loop, int[] ticks, FatalFightPose[] poses)
        {
            // Keys every tick from 0 to end - 1. ticks must be ascending and start at 0, otherwise
            // the blend fraction before the first key is negative.
            for (int tick = 0; tick < end; tick++)
            {
                // Finds the last key at or before this tick.
                int k = 0;
                while (k + 1 < ticks.Length && ticks[k + 1] <= tick) k++;
                FatalFightPose p;
                if (tick == ticks[k]) p = poses[k];
                else
                {
                    // Past the last key, a looping clip blends toward the first pose over the span
                    // to end; a one-shot clip holds the last.
                    int next = k + 1 < ticks.Length ? ticks[k + 1] : end;
                    FatalFightPose to = k + 1 < ticks.Length ? poses[k + 1] : loop ? poses[0] : poses[k];
                    // The walk's tick 3 lies between keys 2 and 4, so it is mixed halfway: (3 - 2)
                    // / (4 - 2) = 0.5.
                    p = Mix(poses[k], to, (float)(tick - ticks[k]) / (next - ticks[k]), body);
                }
                c.K(tick, p);
            }
            return c;
        }

        // The standing guard.
        private static FatalFightClip BuildStand(FatalFightBody body)
        {
            // A looping idle with three small breathing poses between returns to rest, each
            // re-gripped through Guard offsets.
            FatalFightPose rest = Stance(body);
            FatalFightPose coil = rest;
            coil.PelvisY -= 0.018f; coil.ChestPitch += 2f; coil.HeadPitch += 3f;
            coil = Guard(coil, body, 0f, -0.02f, -4f, 0f);

            FatalFightPose sway = Shift(rest, -0.016f);
            sway.PelvisY -= 0.006f; sway.ChestPitch -= 2f; sway.HeadPitch -= 2f;
            sway = Guard(sway, body, -0.016f, 0.010f, 5f, 0f);

            FatalFightPose settle = rest;
            settle.PelvisY -= 0.010f; settle.ChestYaw += 2f;
            settle = Guard(settle, body, 0.010f, -0.010f, 1f, -0.06f);

            // Rest is keyed again at 16 and the loop ends at 18, so the cycle returns to its
            // start.
            return new Cb("Stand", true, body)
                .K(0, rest)
                .K(2, coil)
                .K(5, rest)
                .K(8, sway)
                .K(11, rest)
                .K(13, settle)
                .K(16, rest)
                .End(18);
        }

        // The walk, forward or back, keyed every tick from eight stepping poses.
        private static FatalFightClip BuildWalk(FatalFightBody body, bool forward)
        {
            // The body does not move in the poses; the clip's speed carries it. Each planted foot
            // slides back one step per tick, so it stays still on the ground.
            FatalFightPose rest = Stance(body);
            // Forward: 0.6 × 0.06666667 = 0.04 per tick.
            float speed = forward ? WalkForwardSpeed : WalkBackSpeed, step = speed * 0.06666667f;
            float lz = rest.LFoot.Z, rz = rest.RFoot.Z;
            float[] xl, xr, lf, rf, rp, lp, bob, tilt;
            if (forward)
            {
                // The left foot's x runs from t0 = 0.33 - 0.16 = 0.17 to t0 + 8 steps = 0.49,
                // centred on its rest 0.33. It swings over ticks 0 to 4, then slides back one step
                // per tick through 11 and on to t0 at the wrap.
                float t0 = rest.LFoot.X - 4f * step;
                // The right foot runs from 0.46 behind to 0.14 behind: planted, sliding back one
                // step per tick, from tick 0 to 6, then swung forward by tick 10.
                float lower = rest.RFoot.X - 4f * step;
                xl = new[] { t0,        t0 + 4f*step, t0 + 8f*step, t0 + 7f*step, t0 + 6f*step, t0 + 4f*step, t0 + 2f*step, t0 + 1f*step };
                xr = new[] { lower + 6f*step, lower + 4f*step, lower + 2f*step, lower + 1f*step,
                             lower,           lower + 4f*step, lower + 8f*step, lower + 7f*step };
                // Each swing lifts its foot 5 cm at the key midway through it.
                lf = new[] { 0, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f };
                rf = new[] { 0, 0f, 0f, 0f, 0f, 0.05f, 0f, 0f };
                rp = new[] { 12f, 26f, 30f, GuardAngle, 40f, 20f, 12f, 10f };
                lp = new[] { 0f, -8f, 0f, 0f, 0f, 0f, 0f, 0f };
                bob  = new[] { 0f, 0.008f, -0.032f, -0.026f, -0.014f, 0.006f, -0.010f, -0.016f };
                tilt = new[] { 0f, 2f, -3f, -4f, -2f, 1f, -2f, -3f };
            }
            else
            {
                // u is positive here (0.0333) because step is negative. A planted foot now moves
                // one u forward per tick, while the body moves back.
                float u = -step;
                float back = rest.RFoot.X - 4f * u;
                float lower = rest.LFoot.X - 4f * u;
                // The right foot swings back over ticks 0 to 4, then creeps forward one u per
                // tick; the left swings over ticks 6 to 10.
                xr = new[] { back + 8f*u, back + 4f*u, back,        back + 1f*u, back + 2f*u, back + 4f*u, back + 6f*u, back + 7f*u };
                xl = new[] { lower + 2f*u, lower + 4f*u, lower + 6f*u, lower + 7f*u, lower + 8f*u, lower + 4f*u, lower,        lower + 1f*u };
                rf = new[] { 0, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f };
                lf = new[] { 0, 0f, 0f, 0f, 0f, 0.04f, 0f, 0f };
                rp = new[] { 12f, 24f, 20f, 12f, 12f, 12f, 12f, 12f };
                lp = new[] { 0f, 0f, 0f, 0f, 18f, 6f, 0f, 0f };
                bob  = new[] { 0f, 0.006f, -0.010f, -0.018f, -0.012f, 0.004f, -0.012f, -0.016f };
                tilt = new[] { 2f, 4f, 3f, 2f, 3f, 5f, 3f, 2f };
            }
            // Key ticks for the eight poses; the last is 11, so with end 12 the loop blend back to
            // pose 0 is never needed.
            var m = new[] { 0, 2, 4, 5, 6, 8, 10, 11 };
            var poses = new FatalFightPose[m.Length];
            for (int i = 0; i < m.Length; i++)
            {
                FatalFightPose p = rest;
                p.PelvisY += bob[i]; p.ChestPitch += forward ? 1f : 2f; p.HeadPitch += forward ? 0f : 3f;
                p.LFoot = V(xl[i], lf[i], lz); p.RFoot = V(xr[i], rf[i], rz);
                p.LFootPitch = lp[i]; p.RFootPitch = rp[i];
                // The guard rises and falls with the bob and tilts per key. The back walk adds 3°
                // to every tilt.
                poses[i] = Guard(p, body, 0f, bob[i], tilt[i] + (forward ? 0f : 3f), 0f);
            }
            var walk = new Cb(forward ? "WalkForward" : "WalkBack", true, body);
            // Keys all 12 ticks. Step events at 4 and 10 mark the forward walk's left and right
            // foot landing.
            Expand(walk, body, 12, true, m, poses);
            return walk
                .Ev(FatalFightClipEvent.Step, 4)
                .Ev(FatalFightClipEvent.Step, 10)
                .End(12)
                .WithSpeed(speed);
        }

        /// <summary>
        /// Goes down in two keys, half-stood then slightly below the crouch, before settling on the
        /// crouch pose.
        /// </summary>
        private static FatalFightClip BuildCrouchDown(FatalFightBody body)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose floor = CrouchPose(body);
            FatalFightPose quarter = Mix(rest, floor, 0.5f, body);
            FatalFightPose settle = floor;
            settle.PelvisY -= 0.030f; settle.ChestPitch += 4f; settle.HeadPitch += 6f;
            // The grip is first carried from the crouch and then set outright by G2; the second
            // call decides the key.
            settle = Regrip(settle, floor, body);
            settle = G2(settle, body, 0.16f, 0.60f, 14f, GuardSlide, GuardZ, GuardLean);
            return new Cb("CrouchDown", false, body)
                .K(0, quarter)
                .K(1, settle)
                .K(3, floor)
                .End(4);
        }

        /// <summary>
        /// A looping crouch idle of small re-grips; keyed back to the start pose at 14 and ended at
        /// 16.
        /// </summary>
        private static FatalFightClip BuildCrouch(FatalFightBody body)
        {
            FatalFightPose floor = CrouchPose(body);
            FatalFightPose f1 = floor;
            f1.PelvisY -= 0.016f; f1.ChestPitch += 3f; f1.HeadPitch += 4f;
            f1 = G2(f1, body, 0.15f, 0.60f, 18f, GuardSlide, GuardZ, GuardLean);
            FatalFightPose f2 = f1;
            f2.ChestYaw -= 3f;
            f2 = G2(f2, body, 0.20f, 0.61f, 20f, 0.42f, GuardZ, GuardLean);
            FatalFightPose f4 = floor;
            f4.PelvisY += 0.006f; f4.HeadYaw += 3f;
            f4 = G2(f4, body, 0.15f, 0.64f, 25f, 0.46f, GuardZ, GuardLean);
            return new Cb("Crouch", true, body)
                .K(0, floor)
                .K(3, f1)
                .K(6, f2)
                .K(8, f1)
                .K(11, f4)
                .K(14, floor)
                .End(16);
        }

        /// <summary>
        /// Rises through a 55% mix, so the grip is blended too, and a small overshoot above rest.
        /// </summary>
        private static FatalFightClip BuildStandUp(FatalFightBody body)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose floor = CrouchPose(body);
            FatalFightPose h = Mix(floor, rest, 0.55f, body);
            h.ChestPitch += 3f;
            // Mix re-solves the grip; Regrip against the same mix keeps that grip after the chest
            // pitch change.
            h = Regrip(h, Mix(floor, rest, 0.55f, body), body);
            FatalFightPose settle = rest;
            settle.PelvisY += 0.012f; settle.HeadPitch -= 3f;
            settle = Guard(settle, body, 0f, 0.012f, 3f, 0f);
            return new Cb("StandUp", false, body)
                .K(0, h)
                .K(1, settle)
                .K(3, rest)
                .End(4);
        }

        // The jump: up (dir 0), forward (1) or back (-1).
        private static FatalFightClip BuildJump(FatalFightBody body, string name, int dir)
        {
            // dir only changes pelvis pitch and the tuck and air poses. All three share the
            // TakeOff, Apex and Land ticks that AirHeight reads.
            FatalFightPose rest = Stance(body);
            FatalFightPose crouch = rest;
            crouch.PelvisY = 0.68f;
            crouch.PelvisPitch = dir > 0 ? 18f : dir < 0 ? 8f : 12f;
            crouch.ChestPitch += 6f; crouch.HeadPitch = -6f; crouch.RFootPitch = 20f;
            crouch.LKneeOut = 12f; crouch.RKneeOut = 14f;
            if (dir < 0) crouch = Shift(crouch, -0.04f);
            // The back jump steps 4 cm back and moves the grip 4 cm back with it.
            crouch = G2(crouch, body, 0.06f + (dir < 0 ? -0.04f : 0f), 0.78f, 24f, GuardSlide, GuardZ, GuardLean);
            FatalFightPose push = rest;
            push.PelvisY = 0.95f;
            push.PelvisPitch = dir > 0 ? 10f : dir < 0 ? -6f : 2f;
            push.ChestPitch = dir > 0 ? 8f : 0f;
            push.HeadPitch = -6f; push.LFootPitch = 50f; push.RFootPitch = 56f;
            // Both feet are pitched hard for the push-off; ReachBoth pulls their targets into
            // reach before the grip is set.
            push = ReachBoth(push, body);
            push = G2(push, body, 0.10f, 1.06f, dir < 0 ? 62f : 52f, 0.42f, GuardZ, GuardLean);
            FatalFightPose tuck = AirPose(body);
            FatalFightPose air = AirPose(body);
            if (dir == 0)
            {
                tuck.LFoot = V(0.24f, 0.4f, 0.10f);
                tuck.RFoot = V(-0.08f, 0.32f, -0.13f);
                tuck = G2(tuck, body, 0.12f, 1.02f, 62f, 0.42f, GuardZ, GuardLean);
                air.LFoot = V(0.26f, 0.03f, 0.10f);
                air.RFoot = V(-0.20f, 0.03f, -0.14f);
                air = G2(air, body, 0.10f, 0.98f, 40f, GuardSlide, GuardZ, GuardLean);
            }
            else if (dir > 0)
            {
                tuck.PelvisPitch = 22f; tuck.ChestPitch = 12f; tuck.HeadPitch = -24f;
                tuck.LFoot = V(0.34f, 0.5f, 0.10f); tuck.RFoot = V(0.12f, 0.44f, -0.13f);
                tuck = G2(tuck, body, 0.20f, 1.0f, 8f, 0.42f, -0.3f, 0.2f);
                air.PelvisPitch = 10f;
                air.LFoot = V(0.36f, 0.05f, 0.10f); air.RFoot = V(-0.12f, 0.04f, -0.14f);
                air = G2(air, body, 0.12f, 0.98f, 30f, GuardSlide, GuardZ, GuardLean);
            }
            else
            {
                tuck.PelvisPitch = -10f;
                tuck.ChestPitch = -2f;
                tuck.HeadPitch = 6f;
                tuck.LFoot = V(0.36f, 0.32f, 0.10f); tuck.RFoot = V(0.08f, 0.24f, -0.13f);
                tuck = G2(tuck, body, 0.08f, 1.10f, 56f, 0.42f, GuardZ, GuardLean);
                air.PelvisPitch = 0f;
                air.LFoot = V(0.18f, 0.04f, 0.10f); air.RFoot = V(-0.30f, 0.03f, -0.14f);
                air = G2(air, body, 0.06f, 1.00f, 44f, GuardSlide, GuardZ, GuardLean);
            }
            // These overwrite the branch values for every direction, so all three air poses share
            // pelvis height and foot pitches.
            air.PelvisY = 0.88f; air.LFootPitch = 14f; air.RFootPitch = 18f; air.HeadPitch = 0f;
            air = ReachBoth(air, body);
            // Regripping a pose against itself reads its current grip and solves both hands back
            // onto it, after ReachBoth.
            air = Regrip(air, air, body);
            FatalFightPose rising = Mix(push, tuck, 0.5f, body);
            rising.LFootPitch = 30f; rising.RFootPitch = 36f;
            FatalFightPose settle = Mix(tuck, air, 0.4f, body);
            // The poses end at tick 11 while the events reach 13 and the clip 14, so the last pose
            // holds through the landing tick.
            return new Cb(name, false, body)
                .K(0, rest)
                .K(1, crouch)
                .K(3, push)
                .K(4, rising)
                .K(5, tuck)
                .K(10, settle)
                .K(11, air)
                .Ev(FatalFightClipEvent.TakeOff, 3)
                .Ev(FatalFightClipEvent.Apex, 8)
                .Ev(FatalFightClipEvent.Land, 13)
                .End(ThrowTicks);
        }

        /// <summary>
        /// Starts already compressed on landing at tick 0, where the Land and Step events sit.
        /// </summary>
        private static FatalFightClip BuildLand(FatalFightBody body)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose catchP = rest;
            catchP.PelvisY = 0.60f; catchP.PelvisPitch = 20f; catchP.AbdomenPitch = 6f; catchP.ChestPitch = 14f; catchP.HeadPitch = -10f;
            catchP.LFoot = rest.LFoot; catchP.RFoot = rest.RFoot;
            catchP.RFootPitch = 24f; catchP.LKneeOut = 14f; catchP.RKneeOut = 16f;
            catchP = G2(catchP, body, 0.16f, 0.64f, 16f, GuardSlide, GuardZ, GuardLean);
            FatalFightPose compress = Mix(catchP, rest, 0.55f, body);
            compress = G2(compress, body, 0.11f, 0.80f, 26f, 0.50f, GuardZ, GuardLean);
            FatalFightPose settle = rest;
            settle.PelvisY += 0.012f; settle.HeadPitch -= 3f;
            settle = Guard(settle, body, 0f, 0.012f, 3f, 0f);
            return new Cb("Land", false, body)
                .K(0, catchP)
                .K(2, compress)
                .K(3, settle)
                .K(4, rest)
                .Ev(FatalFightClipEvent.Land, 0)
                .Ev(FatalFightClipEvent.Step, 0)
                .End(6)
                .NoInBetween();
        }

        /// <summary>
        /// Steps back 3 cm, turns the head and raises the staff 46° (standing) or 36° (crouched)
        /// above the guard angle.
        /// </summary>
        private static FatalFightPose BlockPose(FatalFightBody body, bool crouch)
        {
            FatalFightPose p = crouch ? CrouchPose(body) : Stance(body);
            p = Shift(p, -0.03f);
            p.PelvisY -= 0.015f; p.ChestPitch += crouch ? 4f : 6f; p.ChestYaw = 2f;
            p.HeadPitch = crouch ? 2f : 10f; p.HeadYaw = -34f;
            // Standing blocks hold the staff farther across (slide 0.47); crouched blocks hold it
            // lower and farther back in z (-0.40).
            if (!crouch) return G2(p, body, 0.22f, 0.97f, GuardAngle + 46f, 0.47f, GuardZ, 0.2f);
            return G2(p, body, 0.24f, 0.55f, GuardAngle + 36f, GuardSlide, -0.40f, 0.20f);
        }

        // Her blocks, standing and crouched.
        private static FatalFightClip BuildBlock(FatalFightBody body, bool crouch)
        {
            // Enters at a 60% mix toward the block and holds the set pose from tick 1 to the end
            // at 3.
            FatalFightPose rest = crouch ? CrouchPose(body) : Stance(body);
            FatalFightPose set = BlockPose(body, crouch);
            return new Cb(crouch ? "BlockCrouch" : "BlockStand", false, body)
                .K(0, Mix(rest, set, 0.6f, body))
                .K(1, set)
                .End(3);
        }

        private static FatalFightClip BuildBlockHit(FatalFightBody body, bool crouch)
        {
            // A block impact: rocks back 4 cm and tips the staff further, then returns to the set
            // pose by tick 4.
            FatalFightPose set = BlockPose(body, crouch);
            FatalFightPose rock = Shift(set, -0.04f);
            rock.ChestPitch -= 8f; rock.HeadPitch -= 8f;
            rock.PelvisY -= 0.012f; rock.RFootPitch = 8f;
            rock = crouch
                ? G2(rock, body, 0.16f, 0.54f, GuardAngle + 42f, GuardSlide, GuardZ, 0.2f)
                : G2(rock, body, 0.13f, 0.96f, GuardAngle + 52f, 0.47f, GuardZ, 0.2f);
            return new Cb(crouch ? "BlockHitCrouch" : "BlockHitStand", false, body)
                .K(0, rock).K(2, Mix(rock, set, 0.5f, body)).K(4, set)
                .End(6)
                .NoInBetween();
        }

        /// <summary>
        /// Distances print in centimetres and axis errors in degrees; the log follows only when
        /// diagnostics filled it.
        /// </summary>
        public static string GripReport()
        {
            return "grip solves " + gripSolves + ", worst grip error " + (gripWorstPos * 100f).ToString("0.000") +
                   " cm, worst axis error " + gripWorstAxis.ToString("0.00") + " deg" +
                   (gripLog != null && gripLog.Length > 0 ? " | " + gripLog : "");
        }

        /// <summary>
        /// The log is created only when GripDiagnostics is already set, so set the flag before
        /// Create to get entries.
        /// </summary>
        private static void ResetGripReport()
        {
            gripWorstPos = 0f; gripWorstAxis = 0f; gripSolves = 0;
            gripLog = GripDiagnostics ? new System.Text.StringBuilder() : null;
        }

        /// <summary>
        /// The move being built, added to each logged grip entry; empty outside Put or with
        /// diagnostics off.
        /// </summary>
        private static string gripContext = "";

        /// <summary>
        /// The context is set before the builder runs and cleared after, so log entries name the
        /// move whose clip made them.
        /// </summary>
        private static void Put(FatalFightFighterDef def, FatalFightMove move, System.Func<FatalFightClip> build)
        {
            gripContext = GripDiagnostics ? move.ToString() : "";
            def.Set(move, build());
            gripContext = "";
        }
        private static Dunk98Vec3 V(float x, float y, float z) => new Dunk98Vec3(x, y, z);

        /// <summary>
        /// Gives (cos, sin, z) normalised, where z is a lean toward or away from the body, not an
        /// angle. Dir(34, 0.37) is about (0.778, 0.524, 0.347).
        /// </summary>
        private static Dunk98Vec3 Dir(float degreesUp, float z)
        {
            double r = degreesUp * Q.PI / 180.0;
            return new Dunk98Vec3((float)Q.Cos(r), (float)Q.Sin(r), z).Normalized();
        }

        // -------- the two-hand IK

        private sealed class ArmGoal
        {
            /// <summary>
            /// Which arm is solved; the right arm holds the staff.
            /// </summary>
            public bool Right;
            public Dunk98Vec3 Target;       // the fist centre
            public Dunk98Vec3 Axis;         // the direction the fist's axis should take
            /// <summary>
            /// Zero skips the axis residuals and the analytic path; SolveGrip uses 40 for the near
            /// hand and 6 for the far one.
            /// </summary>
            public float AxisWeight;
            /// <summary>
            /// Lets the fist's axis match either direction along the line, as the far hand may hold
            /// the staff either way round.
            /// </summary>
            public bool EitherSign;
            /// <summary>
            /// Pull toward Seed; Descend sets it per stage (0.05, then 0.002).
            /// </summary>
            public float Reg;
            /// <summary>
            /// Filled by SolveArm through Spine and read by TorsoDepth, AnalyticArm and the
            /// residuals, so the chest frame is solved once per arm.
            /// </summary>
            public Dunk98Xform Pelvis, Abdomen, Chest;   // filled by SolveArm
            /// <summary>
            /// The angles the regulariser pulls toward. SolveArm copies the starting pose into it,
            /// and each restart overwrites it with its probe.
            /// </summary>
            public readonly float[] Seed = new float[5];
            /// <summary>
            /// Scale on the position residuals; Descend overwrites it, using 100 in the first stage
            /// and 1000 in the second.
            /// </summary>
            public float PosWeight = 100f;
            /// <summary>
            /// Whether SolveArm may retry from the offset bases. GripLine's slide candidates turn
            /// this off.
            /// </summary>
            public bool Restarts = true;
        }

        /// <summary>
        /// The five arm angles in a fixed order: forward, out, twist, elbow, wrist. ArmLo, ArmHi
        /// and every solver index them this way.
        /// </summary>
        private static void ReadArm(FatalFightPose p, bool right, float[] a)
        {
            a[0] = right ? p.RArmFwd : p.LArmFwd; a[1] = right ? p.RArmOut : p.LArmOut;
            a[2] = right ? p.RArmTwist : p.LArmTwist; a[3] = right ? p.RElbow : p.LElbow;
            a[4] = right ? p.RWrist : p.LWrist;
        }

        private static void WriteArm(ref FatalFightPose p, bool right, float[] a)
        {
            if (right)
            { p.RArmFwd = a[0]; p.RArmOut = a[1]; p.RArmTwist = a[2]; p.RElbow = a[3]; p.RWrist = a[4]; }
            else
            { p.LArmFwd = a[0]; p.LArmOut = a[1]; p.LArmTwist = a[2]; p.LElbow = a[3]; p.LWrist = a[4]; }
        }

        /// <summary>
        /// Degree limits for the five angles in ReadArm's order. Descend clamps to them, and Angles
        /// rejects analytic solutions outside them.
        /// </summary>
        private static readonly float[] ArmLo = { -70f, -40f, -100f, 2f, -82f };
        private static readonly float[] ArmHi = { 196f, 140f, 100f, 150f, 82f };

        // The pelvis, abdomen and chest frames of a pose.
        private static void Spine(FatalFightPose p, FatalFightBody body, out Dunk98Xform pelvis, out Dunk98Xform abdomen, out Dunk98Xform chest)
        {
            // Rebuilds the pelvis, abdomen and chest frames from the pose alone, so the arm
            // solvers need no full skeleton. The pelvis is turned 90° about y before its own yaw,
            // pitch and roll and sits at the root plus PelvisY.
            pelvis = new Dunk98Xform(Dunk98Mat3.RotY(90f).Mul(Dunk98Mat3.YawPitchRoll(p.PelvisYaw, p.PelvisPitch, p.PelvisRoll)), new Dunk98Vec3(p.RootX, p.RootY + p.PelvisY, 0f));
            abdomen = pelvis.Mul(new Dunk98Xform(Dunk98Mat3.YawPitchRoll(p.AbdomenYaw, p.AbdomenPitch, p.AbdomenRoll), new Dunk98Vec3(0f, body.PelvisTop, 0f)));
            chest = abdomen.Mul(new Dunk98Xform(Dunk98Mat3.YawPitchRoll(p.ChestYaw, p.ChestPitch, p.ChestRoll), new Dunk98Vec3(0f, body.Abdomen, 0f)));
        }

        private static void ArmFk(Dunk98Xform chest, FatalFightBody body, bool right, float[] a, out Dunk98Xform upper, out Dunk98Xform fore, out Dunk98Xform fist)
        {
            // side mirrors the out and twist angles for the left arm, so the same angles give
            // mirrored arms.
            float side = right ? 1f : -1f;
            Dunk98Mat3 over = Dunk98Mat3.RotX(-a[0]).Mul(Dunk98Mat3.RotZ(side * a[1])).Mul(Dunk98Mat3.RotY(side * a[2]));
            upper = chest.Mul(new Dunk98Xform(over, new Dunk98Vec3(side * body.ShoulderHalfWidth, body.ShoulderY, 0f)));
            fore = upper.Mul(new Dunk98Xform(Dunk98Mat3.RotX(-a[3]), new Dunk98Vec3(0f, -body.UpperArm, 0f)));
            fist = fore.Mul(new Dunk98Xform(Dunk98Mat3.RotX(-a[4]), new Dunk98Vec3(0f, -body.Forearm, 0f)));
        }

        // How deep a point lies inside the torso, measured in the same ellipse sections the mesh is lofted with.
        private static float TorsoDepth(ArmGoal g, Dunk98Vec3 point, float margin)
        {
            // Returns the deepest penetration over the three torso parts, or zero when the point
            // is outside all of them.
            float depth = 0f;
            for (int b = 0; b < 3; b++)
            {
                Dunk98Xform part = b == 0 ? g.Pelvis : b == 1 ? g.Abdomen : g.Chest;
                float[] ys = b == 0 ? PelvisYs : b == 1 ? AbdomenYs : ChestYs;
                float[] ws = b == 0 ? PelvisWs : b == 1 ? AbdomenWs : ChestWs;
                float[] ds = b == 0 ? PelvisDs : b == 1 ? AbdomenDs : ChestDs;
                float[] zs = b == 0 ? PelvisZs : b == 1 ? AbdomenZs : ChestZs;
                // MulT applies the transpose, carrying the point into the part's own frame where
                // the sections were lofted.
                Dunk98Vec3 l = part.R.MulT(point - part.T);
                // A point above or below the part by more than the margin is skipped.
                if (l.Y < ys[0] - margin || l.Y > ys[ys.Length - 1] + margin) continue;
                // Picks the section pair bracketing the point's height. ys must rise strictly,
                // because the blend divides by their difference.
                int sec = 0;
                while (sec + 2 < ys.Length && l.Y > ys[sec + 1]) sec++;
                Dunk98Vec3 lower = new Dunk98Vec3(0, ys[sec], zs[sec]), upper = new Dunk98Vec3(0, ys[sec + 1], zs[sec + 1]);
                // The point's height is clamped into the section, so heights in the margin band
                // use the end ring's size.
                float blend = Dunk98Util.Clamp01((l.Y - lower.Y) / (upper.Y - lower.Y));
                float hw = ws[sec] + (ws[sec + 1] - ws[sec]) * blend + margin;
                float hd = ds[sec] + (ds[sec + 1] - ds[sec]) * blend + margin;
                float cz = zs[sec] + (zs[sec + 1] - zs[sec]) * blend;
                // Normalised elliptic radius with the margin added: under 1 means inside.
                float q = (float)Q.Sqrt(l.X / hw * (l.X / hw) + (l.Z - cz) / hd * ((l.Z - cz) / hd));
                // Depth is how far inside, scaled by the smaller half-axis. A point on the centre
                // line of a 0.15 by 0.11 section with margin 0.052 gives min(0.202, 0.162) =
                // 0.162.
                if (q < 1f) depth = Q.Max(depth, (1f - q) * Q.Min(hw, hd));
            }
            return depth;
        }

        /// <summary>
        /// Fills r with the residuals for Descend and returns how many: three for position, three
        /// more with an axis, five for the regulariser and three for torso contact, at most 14 of
        /// the 24 slots.
        /// </summary>
        private static int ArmResiduals(ArmGoal g, FatalFightBody body, float[] a, float[] r)
        {
            Dunk98Xform upper, fore, fist;
            ArmFk(g.Chest, body, g.Right, a, out upper, out fore, out fist);
            Dunk98Vec3 at = fist.Apply(new Dunk98Vec3(0, -body.Fist * 0.5f, 0));
            int n = 0;
            // The residuals measure the fist centre, half the fist's length below the hand origin,
            // the same point ReadGrip reports.
            r[n++] = (at.X - g.Target.X) * g.PosWeight;
            r[n++] = (at.Y - g.Target.Y) * g.PosWeight;
            r[n++] = (at.Z - g.Target.Z) * g.PosWeight;
            if (g.AxisWeight > 0f)
            {
                // Az is the fist's z axis, along which the staff lies in the hand frame.
                Dunk98Vec3 z = fist.R.Az;
                Dunk98Vec3 want = g.Axis;
                // With EitherSign the target flips to whichever direction lies nearer, so the far
                // hand is never forced to turn round.
                if (g.EitherSign && Dunk98Vec3.Dot(z, want) < 0f) want = -want;
                r[n++] = (z.X - want.X) * g.AxisWeight;
                r[n++] = (z.Y - want.Y) * g.AxisWeight;
                r[n++] = (z.Z - want.Z) * g.AxisWeight;
            }
            // Pulls each angle toward Seed, so the solve prefers arms near the start among equal
            // fits.
            for (int i = 0; i < 5; i++) r[n++] = (a[i] - g.Seed[i]) * g.Reg;

            // The arm stays outside the torso.
            Dunk98Vec3 forearm = fore.Apply(new Dunk98Vec3(0, -body.Forearm * 0.5f, 0));
            // Elbow, mid-forearm and fist are pushed out of the torso. The elbow and forearm weigh
            // 300 per metre, the fist 150, with a margin of about 5 cm.
            r[n++] = TorsoDepth(g, fore.T, 0.052f) * 300f;
            r[n++] = TorsoDepth(g, forearm, 0.052f) * 300f;
            r[n++] = TorsoDepth(g, at, 0.05f) * 150f;
            return n;
        }

        /// <summary>
        /// Sum of squares of the first n residuals, the cost Descend reduces.
        /// </summary>
        private static float SumSq(float[] r, int n)
        {
            float s = 0;
            for (int i = 0; i < n; i++) s += r[i] * r[i];
            return s;
        }

        // Solve one arm onto its goal: analytically where an axis is given, then by descent from
        // several starts if that is not good enough.
        private static void SolveArm(ref FatalFightPose p, FatalFightBody body, ArmGoal g)
        {
            // The spine frames depend only on the pose, so they are computed once and reused by
            // every residual call.
            Spine(p, body, out g.Pelvis, out g.Abdomen, out g.Chest);
            var seed = new float[5];
            ReadArm(p, g.Right, seed);
            var work = (float[])seed.Clone();
            // The regulariser starts by pulling toward the arm's current angles.
            System.Array.Copy(seed, g.Seed, 5);

            // The analytic answer is taken directly only when it is within 0.05 (about half a
            // millimetre with no axis error) and clear of the torso. Otherwise descent refines it.
            if (g.AxisWeight > 0f && AnalyticArm(g, body, seed, work))
            {
                float err = GoalError(g, body, work);
                if (err < 0.05f && ArmClear(g, body, work)) { WriteArm(ref p, g.Right, work); return; }
            }
            else System.Array.Copy(seed, work, 5);

            // Refines the analytic answer when there was one, or the starting angles when there
            // was no axis or no analytic solution.
            Descend(g, body, work);
            float best = GoalError(g, body, work);

            // Above 0.25, about 2.5 mm, the solve retries from offset starts; the first good
            // enough result stops the search.
            if (best > 0.25f && g.Restarts)
            {
                var bases = new[]
                {
                    new[] { 0f, 0f, 60f, 0f, 0f }, new[] { 0f, 0f, -60f, 0f, 0f },
                    new[] { 0f, 0f, 0f, 50f, 0f }, new[] { 0f, 0f, 0f, -50f, 0f },
                    new[] { 50f, 0f, 0f, 0f, 0f }, new[] { -50f, 0f, 0f, 0f, 0f },
                    new[] { 0f, 40f, 0f, 0f, 0f }, new[] { 0f, 0f, 0f, 0f, 45f }, new[] { 0f, 0f, 0f, 0f, -45f },
                    new[] { 60f, 20f, 40f, 30f, 0f }, new[] { -40f, 20f, -40f, 60f, 0f }, new[] { 90f, 0f, 0f, -40f, 0f }
                };
                var probe = new float[5];
                for (int b = 0; b < bases.Length && best > 0.25f; b++)
                {
                    // Each probe is the start plus one offset, clamped into range: the first
                    // twists 60° one way, the next 60° the other.
                    for (int i = 0; i < 5; i++) probe[i] = Dunk98SimMath.Clamp(seed[i] + bases[b][i], ArmLo[i], ArmHi[i]);
                    // The regulariser pulls toward the probe, so each restart can settle in its
                    // own basin.
                    System.Array.Copy(probe, g.Seed, 5);
                    Descend(g, body, probe);
                    float e = GoalError(g, body, probe);
                    // A restart replaces the result only when it beats it by more than 0.01.
                    if (e < best - 0.01f) { best = e; System.Array.Copy(probe, work, 5); }
                }
            }
            WriteArm(ref p, g.Right, work);
        }

        // Searches the angle about the goal axis for every arm that reaches the fist, on both elbow
        // branches, and keeps the best scored one.
        private static bool AnalyticArm(ArmGoal g, FatalFightBody body, float[] seed, float[] result)
        {
            // Sweeps the rotation of the fist about its goal axis and, for each angle, places the
            // elbow so both arm lengths hold. Roots of the upper-arm plane residual give candidate
            // arms, which Angles converts and Score ranks.
            float side = g.Right ? 1f : -1f;
            Dunk98Vec3 shoulder = g.Chest.Apply(new Dunk98Vec3(side * body.ShoulderHalfWidth, body.ShoulderY, 0f));
            float best = float.MaxValue;
            var angles = new float[5];
            // With EitherSign both directions of the axis are tried.
            for (int sign = 0; sign < (g.EitherSign ? 2 : 1); sign++)
            {
                Dunk98Vec3 z = (sign == 0 ? g.Axis : -g.Axis).Normalized();
                // e1 and e2 span the plane across the axis. A reference axis nearly parallel to z
                // is swapped for x, so the cross product does not vanish.
                Dunk98Vec3 e1 = Dunk98Vec3.Cross(z, Q.Abs(z.Y) < 0.9f ? new Dunk98Vec3(0f, 1f, 0f) : new Dunk98Vec3(1f, 0f, 0f)).Normalized();
                Dunk98Vec3 e2 = Dunk98Vec3.Cross(z, e1);
                for (int branch = 0; branch < 2; branch++)
                {
                    float prev = float.NaN, prevPhi = 0f;
                    // 121 samples, 0° to 360° every 3°; the last sample repeats the first angle.
                    for (int step = 0; step <= 120; step++)
                    {
                        float phi = step * 3f;
                        float r = PerpResidual(body, shoulder, g.Target, z, e1, e2, phi, branch, out float w);
                        // A sign change between neighbouring samples brackets a root; samples
                        // where the arm cannot reach give NaN and are skipped.
                        if (!float.IsNaN(r) && !float.IsNaN(prev) && (r == 0f || r > 0f != prev > 0f))
                        {
                            float lo = prevPhi, hi = phi, loVal = prev;
                            // Thirty halvings shrink the 3° bracket far below any useful angle.
                            for (int it = 0; it < 30; it++)
                            {
                                float mid = (lo + hi) * 0.5f;
                                float m = PerpResidual(body, shoulder, g.Target, z, e1, e2, mid, branch, out w);
                                if (float.IsNaN(m)) break;
                                // lo keeps the sign of the bracket's low end, so the root stays
                                // between lo and hi.
                                if (m > 0f == loVal > 0f) { lo = mid; loVal = m; }
                                else hi = mid;
                            }
                            float root = (lo + hi) * 0.5f;
                            // Re-evaluates at the root to get its wrist angle, then rejects it if
                            // any angle falls out of range.
                            if (!float.IsNaN(PerpResidual(body, shoulder, g.Target, z, e1, e2, root, branch, out float wr)) &&
                                Angles(g, body, shoulder, z, e1, e2, root, wr, side, angles))
                            {
                                float score = Score(g, body, angles, seed);
                                if (score < best) { best = score; System.Array.Copy(angles, result, 5); }
                            }
                        }
                        prev = r;
                        prevPhi = phi;
                    }
                }
            }
            // False when no root survived, which sends SolveArm to descent from the starting
            // angles.
            return best < float.MaxValue;
        }

        // The grip frame. z along the fist, x and y across it at the search angle phi.
        private static void FistFrame(Dunk98Vec3 z, Dunk98Vec3 e1, Dunk98Vec3 e2, float phi, out Dunk98Vec3 x, out Dunk98Vec3 y)
        {
            // x turns round z by phi from e1 toward e2, and y completes the frame by the cross
            // product.
            double r = phi * Q.PI / 180.0;
            x = e1 * (float)Q.Cos(r) + e2 * (float)Q.Sin(r);
            y = Dunk98Vec3.Cross(z, x);
        }

        // For a search angle, places the elbow so both arm lengths are met and returns how far the
        // upper arm leaves the plane it must lie in; w is the wrist angle that placement needs.
        private static float PerpResidual(FatalFightBody body, Dunk98Vec3 shoulder, Dunk98Vec3 target, Dunk98Vec3 z, Dunk98Vec3 e1, Dunk98Vec3 e2, float phi, int branch, out float w)
        {
            // e is the fist's x axis, about which the elbow and wrist both hinge, and f its y
            // axis.
            Dunk98Vec3 e, f; FistFrame(z, e1, e2, phi, out e, out f);
            // The wrist sits half a fist above the target along the fist's y axis.
            Dunk98Vec3 wrist = target + f * (body.Fist * 0.5f);
            Dunk98Vec3 d = wrist - shoulder;
            float m = body.Forearm;
            float a = Dunk98Vec3.Dot(d, f), b = Dunk98Vec3.Dot(d, z);
            // The forearm must leave the wrist inside the fist's y-z plane, along radial at angle
            // w. Requiring |d + radial·m| = UpperArm gives d·radial = (UpperArm² − d·d − m²) /
            // (2m) = k.
            float k = (body.UpperArm * body.UpperArm - Dunk98Vec3.Dot(d, d) - m * m) / (2f * m);
            float h = (float)Q.Sqrt(a * a + b * b);
            w = 0f;
            // With d·radial = h·cos(free − alpha), no angle solves it when |k| > h: the shoulder
            // is out of reach for this phi.
            if (h < 1e-6f || Q.Abs(k) > h) return float.NaN;
            double alpha = Q.Atan2(b, a);
            double beta = Q.Acos(k / h);
            // The two branches are the two solutions alpha ± acos(k/h), one per elbow bend.
            double free = branch == 0 ? alpha + beta : alpha - beta;
            w = (float)(free * 180.0 / Q.PI);
            while (w > 180f) w -= 360f;
            while (w < -180f) w += 360f;
            Dunk98Vec3 radial = f * (float)Q.Cos(free) + z * (float)Q.Sin(free);
            Dunk98Vec3 el = wrist + radial * m;
            // Because the elbow hinges on the fist's x axis, the upper arm must have no component
            // along e. The returned value is that component, scaled by the upper arm's length, and
            // AnalyticArm looks for its zero.
            return Dunk98Vec3.Dot(shoulder - el, e) / body.UpperArm;
        }

        // Reads all five angles off the chain. Returns false where any would leave its range.
        private static bool Angles(ArmGoal g, FatalFightBody body, Dunk98Vec3 shoulder, Dunk98Vec3 z, Dunk98Vec3 e1, Dunk98Vec3 e2, float phi, float w, float side, float[] a)
        {
            // The wrist angle is checked first because it costs nothing to reject.
            if (w < ArmLo[4] || w > ArmHi[4]) return false;
            Dunk98Vec3 e, f; FistFrame(z, e1, e2, phi, out e, out f);
            Dunk98Vec3 wrist = g.Target + f * (body.Fist * 0.5f);
            double r = w * Q.PI / 180.0;
            Dunk98Vec3 radial = f * (float)Q.Cos(r) + z * (float)Q.Sin(r);
            Dunk98Vec3 elbow = wrist + radial * body.Forearm;
            // The upper arm's direction from elbow to shoulder, which is the upper arm frame's y
            // axis in ArmFk.
            Dunk98Vec3 dir = (shoulder - elbow).Normalized();

            // The hinge axis with its component along the upper arm removed, so the two are square
            // to each other.
            Dunk98Vec3 ew = (e - dir * Dunk98Vec3.Dot(e, dir)).Normalized();
            Dunk98Vec3 v = Dunk98Vec3.Cross(ew, dir);
            float x = Dunk98Vec3.Dot(radial, dir), y = -Dunk98Vec3.Dot(radial, v);
            // The elbow bend is the angle of the forearm within the upper arm's hinge plane, which
            // the elbow limits must contain.
            float bend = (float)(Q.Atan2(y, x) * 180.0 / Q.PI);
            if (bend < ArmLo[3] || bend > ArmHi[3]) return false;

            Dunk98Mat3 chest = g.Chest.R;
            // The upper arm's y and x axes in the chest's frame, from which the shoulder's three
            // angles are read.
            Dunk98Vec3 au = chest.MulT(dir), av = chest.MulT(ew);
            float roll = (float)(Q.Asin(Dunk98SimMath.Clamp(-au.X, -1f, 1f)) * 180.0 / Q.PI);
            float pitch = (float)(Q.Atan2(-au.Z, au.Y) * 180.0 / Q.PI);
            // A pitch below the lowest forward limit is moved up a full turn: -170° becomes 190°,
            // which the 196° upper limit still allows.
            if (pitch < ArmLo[0]) pitch += 360f;
            Dunk98Mat3 without = Dunk98Mat3.RotZ(roll);
            // The pitch and the roll are undone in turn, leaving only the twist about the upper
            // arm's own axis.
            Dunk98Vec3 post = without.MulT(Dunk98Mat3.RotX(-pitch).MulT(av));
            float twist = (float)(Q.Atan2(-post.Z, post.X) * 180.0 / Q.PI);
            // For the left arm, side -1 mirrors the out and twist angles, as ArmFk does.
            float yaw = side * roll, outward = side * twist;
            if (pitch > ArmHi[0] || yaw < ArmLo[1] || yaw > ArmHi[1] || outward < ArmLo[2] || outward > ArmHi[2]) return false;

            a[0] = pitch; a[1] = yaw; a[2] = outward; a[3] = bend; a[4] = w;
            return true;
        }

        // Prefers little wrist and twist, no torso contact, a moderate bend and staying near the seed.
        private static float Score(ArmGoal g, FatalFightBody body, float[] a, float[] seed)
        {
            Dunk98Xform upper, fore, fist;
            ArmFk(g.Chest, body, g.Right, a, out upper, out fore, out fist);
            Dunk98Vec3 forearm = fore.Apply(new Dunk98Vec3(0, -body.Forearm * 0.5f, 0));
            // Wrist costs 0.03 per degree and twist 0.015. A 20° wrist with 10° twist scores 0.6 +
            // 0.15 = 0.75 before the other terms.
            float s = Q.Abs(a[4]) * 0.03f + Q.Abs(a[2]) * 0.015f;
            // Any torso contact is weighed heavily, 400 per metre of depth.
            s += (TorsoDepth(g, fore.T, 0.052f) + TorsoDepth(g, forearm, 0.052f)) * 400f;
            // Bends beyond 140° cost 0.1 per degree, so a 150° elbow adds 1.0.
            s += a[3] > 140f ? (a[3] - 140f) * 0.1f : 0f;
            for (int i = 0; i < 5; i++) s += Q.Abs(a[i] - seed[i]) * 0.006f;
            return s;
        }

        // True when no part of the arm lies inside the torso.
        private static bool ArmClear(ArmGoal g, FatalFightBody body, float[] a)
        {
            Dunk98Xform upper, fore, fist;
            ArmFk(g.Chest, body, g.Right, a, out upper, out fore, out fist);
            Dunk98Vec3 forearm = fore.Apply(new Dunk98Vec3(0, -body.Forearm * 0.5f, 0));
            Dunk98Vec3 at = fist.Apply(new Dunk98Vec3(0, -body.Fist * 0.5f, 0));
            // Uses the same points and margins as the torso residuals, so an answer passing here
            // has zero contact residuals.
            return TorsoDepth(g, fore.T, 0.052f) <= 0 && TorsoDepth(g, forearm, 0.052f) <= 0 && TorsoDepth(g, at, 0.05f) <= 0;
        }

        private static float GoalError(ArmGoal g, FatalFightBody body, float[] a)
        {
            Dunk98Xform upper, fore, fist;
            ArmFk(g.Chest, body, g.Right, a, out upper, out fore, out fist);
            // Position error in centimetres, plus 0.2 per degree of axis error when the axis has a
            // fixed sign. 2 mm and 5° give 0.2 + 1.0 = 1.2.
            float pos = (fist.Apply(new Dunk98Vec3(0, -body.Fist * 0.5f, 0)) - g.Target).Length() * 100f;
            if (g.AxisWeight <= 0 || g.EitherSign) return pos;
            float c = Dunk98SimMath.Clamp(Dunk98Vec3.Dot(fist.R.Az, g.Axis.Normalized()), -1f, 1f);
            return pos + (float)(Q.Acos(c) * 180.0 / Q.PI) * 0.2f;
        }

        // Damped least squares over the five angles, refining whatever basin it is handed.
        private static void Descend(ArmGoal g, FatalFightBody body, float[] a)
        {
            // Row counts are sized above the at most 14 residuals; the 5 by 6 array is the normal
            // equations with the right-hand side in column 5.
            var r0 = new float[24]; var r1 = new float[24];
            var test = new float[5];
            var jac = new float[24, 5];
            var ata = new float[5, 6];
            for (int stage = 0; stage < 2; stage++)
            {
                // The first stage keeps a stronger pull toward the seed and a lighter position
                // weight to settle the arm. The second tightens position tenfold and nearly drops
                // the pull.
                g.Reg = stage == 0 ? 0.05f : 0.002f;
                g.PosWeight = stage == 0 ? 100f : 1000f;
                const float step = 0.01f;
                float lambda = step;
                int n = ArmResiduals(g, body, a, r0);
                float cost = SumSq(r0, n);
                // Up to 120 iterations per stage, stopping early when the cost is negligible.
                for (int iter = 0; iter < 120 && cost > 1e-10f; iter++)
                {
                for (int k = 0; k < 5; k++)
                {
                    System.Array.Copy(a, test, 5);
                    // Forward differences with a 0.02° step give each column of the Jacobian.
                    test[k] += 0.02f;
                    ArmResiduals(g, body, test, r1);
                    for (int i = 0; i < n; i++) jac[i, k] = (r1[i] - r0[i]) / 0.02f;
                }
                bool moved = false;
                for (int tries = 0; tries < 10 && !moved; tries++)
                {
                    for (int u = 0; u < 5; u++)
                    {
                        float gu = 0;
                        for (int w = 0; w < 5; w++)
                        {
                            float sum = 0;
                            for (int i = 0; i < n; i++) sum += jac[i, u] * jac[i, w];
                            ata[u, w] = sum;
                        }
                        for (int i = 0; i < n; i++) gu -= jac[i, u] * r0[i];
                        // Levenberg–Marquardt damping: the diagonal is scaled by 1 + lambda, and a
                        // tiny constant keeps it from vanishing.
                        ata[u, u] = ata[u, u] * (1f + lambda) + 1e-6f;
                        ata[u, 5] = gu;
                    }
                    // Solves for the step that reduces the linearised cost; the right-hand side is
                    // −Jᵀr.
                    var delta = Solve5(ata);
                    float biggest = 0;
                    for (int k = 0; k < 5; k++)
                    {
                        // Each proposed angle is clamped into its range, so the step may be
                        // shorter than solved.
                        test[k] = Dunk98SimMath.Clamp(a[k] + delta[k], ArmLo[k], ArmHi[k]);
                        biggest = Q.Max(biggest, Q.Abs(test[k] - a[k]));
                    }
                    int m = ArmResiduals(g, body, test, r1);
                    float after = SumSq(r1, m);
                    // An accepted step lowers the damping by 0.3; a rejected one raises it by 6,
                    // up to ten tries. A change below 0.0001° ends the stage by pushing iter past
                    // its limit.
                    if (after < cost) { System.Array.Copy(test, a, 5); System.Array.Copy(r1, r0, m); cost = after; lambda = Q.Max(lambda * 0.3f, 1e-7f); moved = true; if (biggest < 0.0001f) iter = 1000; }
                    else lambda *= 6f;
                }
                // Ten rejected tries end this stage early; the next stage still runs.
                if (!moved) break;
                }
            }
        }

        // Solves m * x = gradient, where gradient is the last entry of each row.
        private static float[] Solve5(float[,] m)
        {
            // Gaussian elimination with partial pivoting on a 5 by 6 augmented matrix, changing m
            // in place.
            for (int col = 0; col < 5; col++)
            {
                int pivot = col;
                for (int i = col + 1; i < 5; i++) if (Q.Abs(m[i, col]) > Q.Abs(m[pivot, col])) pivot = i;
                // Swaps whole rows, including the right-hand side in column 5.
                if (pivot != col) for (int j = 0; j <= 5; j++) { float t = m[col, j]; m[col, j] = m[pivot, j]; m[pivot, j] = t; }
                // A pivot below 1e-12 is replaced by 1e-12, so a singular system gives large
                // values rather than a division by zero.
                float d = Q.Abs(m[col, col]) < 1e-12f ? 1e-12f : m[col, col];
                for (int i = col + 1; i < 5; i++)
                {
                    float f = m[i, col] / d;
                    for (int j = col; j <= 5; j++) m[i, j] -= f * m[col, j];
                }
            }
            var x = new float[5];
            // Back-substitution from the last row up.
            for (int i = 4; i >= 0; i--)
            {
                float s = m[i, 5];
                for (int j = i + 1; j < 5; j++) s -= m[i, j] * x[j];
                x[i] = s / (Q.Abs(m[i, i]) < 1e-12f ? 1e-12f : m[i, i]);
            }
            return x;
        }

        // The right hand's grip point and axis, how far along that axis the left hand is, and how far off it.
        private static void ReadGrip(FatalFightPose p, FatalFightBody body, out Dunk98Vec3 grip, out Dunk98Vec3 dir, out float slide, out float gap)
        {
            // Reads the grip from the pose's own angles with the same spine and arm chain as the
            // solver, so it agrees with what the solver aimed for.
            Spine(p, body, out Dunk98Xform pelvis, out Dunk98Xform abdomen, out Dunk98Xform chest);
            var a = new float[5];
            ReadArm(p, true, a);
            ArmFk(chest, body, true, a, out Dunk98Xform u, out Dunk98Xform f, out Dunk98Xform fist);
            grip = fist.Apply(new Dunk98Vec3(0, -body.Fist * 0.5f, 0));
            dir = fist.R.Az;
            ReadArm(p, false, a);
            ArmFk(chest, body, false, a, out u, out f, out Dunk98Xform other);
            Dunk98Vec3 far = other.Apply(new Dunk98Vec3(0, -body.Fist * 0.5f, 0));
            // slide is the far fist's signed distance along the staff and gap its distance off it.
            // Grip at (0,1,0), axis (1,0,0) and far fist at (0.44,1.01,0) give slide 0.44 and gap
            // 0.01.
            slide = Dunk98Vec3.Dot(far - grip, dir);
            gap = (grip + dir * slide - far).Length();
        }

        // Grips the staff with the near hand at one point and the far hand at another.
        private static FatalFightPose Grip(FatalFightPose p, FatalFightBody body, Dunk98Vec3 near, Dunk98Vec3 far, bool farInFront = true)
        {
            // The line runs from near to far, and its length becomes the far hand's slide.
            Dunk98Vec3 axis = far - near;
            float len = axis.Length();
            // Flipping both the axis and the slide keeps the far hand at the same point: grip +
            // (−axis)(−len) = grip + axis.
            return GripLine(p, body, near, farInFront ? axis : -axis, farInFront ? len : -len);
        }

        // Puts the near hand on the grip line and the far hand at the slide along it (none when the slide
        // is NaN). When the near hand misses, nearby points on the same line are tried.
        private static FatalFightPose GripLine(FatalFightPose p, FatalFightBody body, Dunk98Vec3 grip, Dunk98Vec3 dir, float slide, bool canSlide = true)
        {
            // A zero-length dir would normalise badly; every caller here passes a nonzero
            // direction.
            dir = dir.Normalized();
            FatalFightPose q = SolveGrip(p, body, grip, dir, slide, true, out float err, out float pe, out float ae);
            float chosen = 0f;
            // A score above 0.5 means 5 mm off or 2.5° off, or a mix of both. Only then are other
            // points along the same line tried, and only when sliding is allowed.
            if (err > 0.5f & canSlide)
            {
                // Offsets along the staff, alternating sides and growing to 26 cm. The line stays
                // the same; only the point held on it moves.
                float[] cands = { 0.06f, -0.06f, 0.12f, -0.12f, 0.18f, -0.18f, 0.26f, -0.26f };
                for (int i = 0; i < cands.Length && err > 0.5f; i++)
                {
                    // Each candidate starts from the best pose so far without restarts, and is
                    // kept only if it improves the score by more than 0.1.
                    FatalFightPose t = SolveGrip(q, body, grip + dir * cands[i], dir, slide, false, out float te, out float tp, out float ta);
                    if (te < err - 0.1f) { q = t; err = te; pe = tp; ae = ta; chosen = cands[i]; }
                }
            }

            // Without diagnostics the static counters and the log are left alone.
            if (!GripDiagnostics) return q;

            gripSolves++;
            gripWorstPos = Q.Max(gripWorstPos, pe);
            gripWorstAxis = Q.Max(gripWorstAxis, ae);
            // Logs solves more than 4 mm or 1.5° off and any solve that slid the grip.
            if (pe > 0.004f || ae > 1.5f || chosen != 0f)
            {
                // The log is capped so a long build cannot grow it without bound.
                if (gripLog != null && gripLog.Length < 9000)
                    gripLog.Append("[" + gripContext + " grip (" + grip.X.ToString("0.00") + "," + grip.Y.ToString("0.00") + "," + grip.Z.ToString("0.00") +
                        ") err " + (pe * 100f).ToString("0.0") + " cm " + ae.ToString("0.0") + " deg" +
                        (lastFarGap > 0.004f ? " far " + (lastFarGap * 100f).ToString("0.0") : "") +
                        (chosen != 0f ? " slid " + chosen.ToString("0.00") : "") + "] ");
            }
            return q;
        }

        // One grip solve, with the error in metres and degrees and the combined score.
        private static FatalFightPose SolveGrip(FatalFightPose p, FatalFightBody body, Dunk98Vec3 grip, Dunk98Vec3 dir, float slide, bool restarts, out float error, out float posError, out float axisError)
        {
            // Cleared first, so a one-handed solve leaves no stale far gap for the log.
            lastFarGap = 0f;
            // The near hand must match both point and direction, with the axis weighted 40.
            var q = new ArmGoal { Right = true, Target = grip, Axis = dir, AxisWeight = 40f, Restarts = restarts };
            SolveArm(ref p, body, q);
            ReadGrip(p, body, out Dunk98Vec3 near, out Dunk98Vec3 actual, out float got, out float gap);
            Dunk98Vec3 travel = near - grip;
            posError = travel.Length();
            axisError = (float)(Q.Acos(Dunk98SimMath.Clamp(Dunk98Vec3.Dot(actual, dir), -1f, 1f)) * 180.0 / Q.PI);
            // The far hand goes to the slide along the axis the near hand actually reached.
            if (!float.IsNaN(slide))
            {
                // The far hand aims at the slide along the axis the near hand reached, not the
                // requested one, so both hands sit on the staff as posed. Its axis is weighted
                // lightly and may point either way.
                var g = new ArmGoal
                {
                    Right = false, Target = near + actual * slide, Axis = actual, AxisWeight = 6f,
                    EitherSign = true, Restarts = restarts
                };
                SolveArm(ref p, body, g);
                ReadGrip(p, body, out _, out _, out _, out lastFarGap);
                // The reported position error is the worse of the near miss and the far hand's
                // gap.
                posError = Q.Max(posError, lastFarGap);
            }
            // Score in the same units as GoalError: 3 mm off and 2° off give 0.3 + 0.4 = 0.7,
            // which is above 0.5, so GripLine goes on to try sliding.
            error = posError * 100f + axisError * 0.2f;
            return p;
        }

        /// <summary>
        /// A one-handed grip; the same as G1 with a ready-made point and direction.
        /// </summary>
        private static FatalFightPose GripOne(FatalFightPose p, FatalFightBody body, Dunk98Vec3 near, Dunk98Vec3 dir)
        { return GripLine(p, body, near, dir, float.NaN); }

        // Grips so that the staff's tip lands at the given point.
        private static FatalFightPose Tip(FatalFightPose p, FatalFightBody body, Dunk98Vec3 tip, Dunk98Vec3 dir, float slide)
        { dir = dir.Normalized(); return GripLine(p, body, tip - dir * StaffFront, dir, slide); }

        // Plants one end of the staff on the ground at (x, z) and moves her so it rests there.
        private static FatalFightPose Plant(FatalFightPose p, FatalFightBody body, float x, float z, bool butt, Dunk98Vec3 dir, float slide)
        {
            // Normalised first, because the grip is found by stepping StaffBack or StaffFront
            // along dir from the ground point.
            dir = dir.Normalized();
            var ground = new Dunk98Vec3(x, 0f, z);
            // For the butt end, the grip is StaffBack above the ground point along the staff; for
            // the tip, StaffFront behind it.
            Dunk98Vec3 grip = butt ? ground + dir * StaffBack : ground - dir * StaffFront;
            // Sliding is off, since moving the grip along the line would move the planted end.
            p = GripLine(p, body, grip, dir, slide, false);
            return Carry(p, body, x, butt);
        }

        // Grips at a given point and then carries her so the staff's tip is at x on the ground.
        private static FatalFightPose PlantFrom(FatalFightPose p, FatalFightBody body, Dunk98Vec3 grip, float x, Dunk98Vec3 dir)
        {
            // Only the right hand grips, and no slide is tried, so Carry can put the tip exactly
            // at x.
            return Carry(GripLine(p, body, grip, dir.Normalized(), float.NaN, false), body, x, false);
        }

        // Moves the root so the chosen staff end is at x and the lowest ring touches the ground,
        // keeping the feet where they were.
        private static FatalFightPose Carry(FatalFightPose q, FatalFightBody body, float x, bool butt)
        {
            // Solves the pose, reads where the chosen staff end and the lowest ring are, and moves
            // the body by the differences.
            var s = new FatalFightSkeleton();
            s.Solve(q, body, 0f, 0f, 1);
            StaffEnds(s, out Dunk98Vec3 back, out Dunk98Vec3 front);
            Dunk98Vec3 hold = butt ? back : front;
            // A positive dx means the end is past x, so the root moves back by dx.
            float dx = hold.X - x;
            // The lowest ring's height; lowering the root by it puts that ring at zero.
            float dy = StaffLowest(s);
            q.RootX -= dx;
            // Feet are root-relative, so adding dx and dy leaves them where they were on the
            // ground.
            q.LFoot.X += dx; q.RFoot.X += dx;
            q.RootY -= dy;
            q.LFoot.Y += dy; q.RFoot.Y += dy;
            return q;
        }

        // ---------- movement

        private static FatalFightPose Mix(FatalFightPose a, FatalFightPose b, float t, FatalFightBody body)
        {
            // Blends the angles, then re-solves the grip on a blended staff line, so a mixed pose
            // still holds the staff.
            var r = FatalFightPose.Lerp(a, b, t);
            ReadGrip(a, body, out Dunk98Vec3 ng, out Dunk98Vec3 da, out float sa, out float ga);
            ReadGrip(b, body, out Dunk98Vec3 nb, out Dunk98Vec3 db, out float sb, out float gb);
            var near = Dunk98Vec3.Lerp(ng, nb, t);
            var dir = Dunk98Vec3.Lerp(da, db, t).Normalized();
            // The far hand's slide is blended only when both poses had it on the staff, within 1
            // cm. Otherwise it is left with the blended angles: 0.44 and 0.34 at t = 0.5 give
            // 0.39.
            bool aligned = ga < 0.01f && gb < 0.01f;
            return GripLine(r, body, near, dir, aligned ? sa + (sb - sa) * t : float.NaN);
        }

        private static FatalFightPose Regrip(FatalFightPose changed, FatalFightPose original, FatalFightBody body)
        {
            // Solves the changed pose onto the original's grip. The far hand keeps its slide only
            // if it was on the staff, within 1 cm.
            ReadGrip(original, body, out Dunk98Vec3 g, out Dunk98Vec3 d, out float s, out float gap);
            return GripLine(changed, body, g, d, gap < 0.01f ? s : float.NaN);
        }

        /// <summary>
        /// Moves the root by dx and the root-relative feet by −dx, so the feet stay put.
        /// </summary>
        private static FatalFightPose Shift(FatalFightPose p, float dx)
        { p.RootX += dx; p.LFoot.X -= dx; p.RFoot.X -= dx; return p; }

        // Pulls a foot target back along the leg until the leg can reach it.
        private static FatalFightPose Reach(FatalFightPose p, FatalFightBody body, bool right)
        {
            // Each try re-solves the skeleton and steps the foot target back along the
            // thigh-to-boot line by the reported miss plus 2 mm, for at most 40 tries.
            var s = new FatalFightSkeleton();
            for (int tries = 0; tries < 40; tries++)
            {
                s.Solve(p, body, 0f, 0f, 1);
                float err = right ? s.RFootError : s.LFootError;
                if (err < 1e-5f) return p;
                int thigh = right ? 10 : 13;
                // Local[thigh + 2] is the boot, so the step points from hip to ankle and shortens
                // the leg's reach.
                var step = (s.Local[thigh + 2].T - s.Local[thigh].T).Normalized() * (err + 0.002f);
                if (right) p.RFoot -= step; else p.LFoot -= step;
            }
            return p;
        }

        /// <summary>
        /// Right leg first, then left, each from the result of the one before.
        /// </summary>
        private static FatalFightPose ReachBoth(FatalFightPose p, FatalFightBody body)
        { return Reach(Reach(p, body, true), body, false); }

        // Flips a knee that the solver folded backwards so it points forward.
        private static FatalFightPose KneesForward(FatalFightPose p, FatalFightBody body)
        {
            // Checks each leg after a solve and turns its knee 180° when the z component of the
            // thigh-to-boot and thigh-to-shin cross product falls below a small negative margin.
            var s = new FatalFightSkeleton();
            s.Solve(p, body, 0f, 0f, 1);
            const float margin = -0.002f;
            for (int side = 0; side < 2; side++)
            {
                bool right = side == 0;
                int thigh = right ? 10 : 13;
                Dunk98Vec3 toe = s.Local[thigh + 2].T - s.Local[thigh].T;
                Dunk98Vec3 outside = s.Local[thigh + 1].T - s.Local[thigh].T;
                // The cross product in the x-y plane; the -2 mm margin leaves near-straight legs
                // alone.
                if (toe.X * outside.Y - toe.Y * outside.X < margin)
                {
                    if (right) p.RKneeOut += 180f; else p.LKneeOut += 180f;
                }
            }
            return p;
        }

        // Places a pose along a travelling clip: the root at the distance covered less the clip's own
        // speed, and the feet at their ground positions relative to it.
        private static FatalFightPose Travel(FatalFightPose p, int tick, float speed, float distance, float lw, float liftL, float rw, float liftR)
        {
            // The root lands at distance − speed × tick × 0.06666667 whatever it was before:
            // Milepost tick 12 gives 0.6 − 0.45 = 0.15.
            float dx = distance - speed * tick * 0.06666667f - p.RootX;
            p.RootX += dx;
            // Root-relative feet of lw − distance put each foot at lw less the same speed term as
            // the root.
            p.LFoot = V(lw - distance, liftL, p.LFoot.Z);
            p.RFoot = V(rw - distance, liftR, p.RFoot.Z);
            return p;
        }

        // A victim pose with its pelvis over the root and its lowest point on the ground.
        private static FatalFightPose NormaliseVictim(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            // Used for the thrown clip, so each key's pelvis sits over the root and its lowest
            // vertex touches the ground, whatever pose was built.
            p = KneesForward(p, body);
            var s = new FatalFightSkeleton();
            s.Solve(p, body, 0f, 0f, 1);
            // Moves the root so the pelvis is at x = 0 in the clip.
            p.RootX -= s.Local[0].T.X;
            p.RootY -= LowestVertex(s, model);
            return p;
        }

        private static float LowestVertex(FatalFightSkeleton s, FatalFightModel model)
        {
            // Checks every vertex of all 16 pieces through its bone transform; pieces with a null
            // mesh are skipped.
            float lowest = float.MaxValue;
            for (int piece = 0; piece < 16; piece++)
            {
                FatalFightMesh mesh = model.Pieces[piece];
                for (int v = 0; mesh != null && v < mesh.VertCount; v++)
                    lowest = Q.Min(lowest, s.Local[piece].Apply(mesh.Verts[v]).Y);
            }
            return lowest;
        }

        // Drops a pose so its lowest vertex is on the ground.
        private static FatalFightPose Grounded(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            // Solves with knees turned forward, as Cb will key it, so the measured lowest vertex
            // matches the key.
            var s = new FatalFightSkeleton();
            s.Solve(KneesForward(p, body), body, 0f, 0f, 1);
            p.RootY -= LowestVertex(s, model);
            return p;
        }

        // Lifts a pose until its lowest vertex is at least the clearance above the ground.
        private static FatalFightPose AboveRoot(FatalFightPose p, FatalFightBody body, FatalFightModel model, float clearance)
        {
            // Only lifts: a pose already clear of the ground keeps its height.
            var s = new FatalFightSkeleton();
            s.Solve(KneesForward(p, body), body, 0f, 0f, 1);
            float lowest = LowestVertex(s, model);
            if (lowest < clearance)
                p.RootY += clearance - lowest;
            return p;
        }

        // ---------- static poses

        public static FatalFightPose Stance(FatalFightBody body)
        {
            // The base of most clips: fixed angles and foot targets, then both hands put on the
            // guard line.
            FatalFightPose p = FatalFightPose.Neutral(body);
            p.PelvisY = 0.83f; p.PelvisYaw = 32f; p.PelvisPitch = 6f;
            p.AbdomenYaw = 4f; p.AbdomenPitch = 2f;
            p.ChestYaw = 6f; p.ChestPitch = 5f;
            p.HeadYaw = -40f; p.HeadPitch = 5f;
            p.RArmFwd = 24f; p.RArmOut = 16f; p.RElbow = 64f;
            p.LArmFwd = 62f; p.LArmOut = 18f; p.LElbow = 40f;
            p.LFoot = V(0.33f, 0f, 0.09f); p.LFootOut = 10f; p.LKneeOut = 6f;
            p.RFoot = V(-0.30f, 0f, -0.13f); p.RFootOut = 36f; p.RFootPitch = 12f; p.RKneeOut = 10f;
            // The same grip that Guard offsets from; the guard constants define it.
            return GripLine(p, body, V(GuardX, GuardY, GuardZ), Dir(GuardAngle, GuardLean), GuardSlide);
        }

        public static FatalFightPose CrouchPose(FatalFightBody body)
        {
            // Built on the stance, so the angles not set here, and the feet, come from it.
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.56f; p.PelvisPitch = 22f; p.AbdomenPitch = 4f;
            p.ChestPitch = 10f; p.HeadPitch = -18f;
            p.LKneeOut = 10f; p.RFootPitch = 30f; p.RKneeOut = 14f;
            // The staff runs from the near hand at (0.16, 0.62) to the far hand at (0.5, 0.76), so
            // the slide is the distance between them.
            return Grip(p, body, V(0.16f, 0.62f, GuardZ), V(0.5f, 0.76f, -0.06f));
        }

        public static FatalFightPose AirPose(FatalFightBody body)
        {
            // The base for jumps and air attacks. The feet are drawn up, and the staff runs from
            // (0.08, 1) to (0.42, 1.2).
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.9f; p.PelvisPitch = 8f; p.ChestPitch = 8f; p.HeadPitch = -4f;
            p.LFoot = V(0.24f, 0.34f, 0.1f); p.LFootPitch = 24f;
            p.RFoot = V(-0.12f, 0.26f, -0.13f); p.RFootPitch = 34f;
            p.LKneeOut = 10f; p.RKneeOut = 8f;
            return Grip(p, body, V(0.08f, 1f, GuardZ), V(0.42f, 1.2f, -0.07f));
        }

        /// <summary>
        /// Reactions that need the model measure the mesh to place poses on or above the ground.
        /// </summary>
        private static void AddReactions(FatalFightFighterDef def, FatalFightBody body, FatalFightModel model)
        {
            Put(def, FatalFightMove.HitHigh, () => BuildHitHigh(body));
            Put(def, FatalFightMove.HitLow, () => BuildHitLow(body));
            Put(def, FatalFightMove.HitCrouch, () => BuildHitCrouch(body));
            Put(def, FatalFightMove.HitAir, () => BuildHitAir(body, model));
            Put(def, FatalFightMove.Knockdown, () => BuildKnockdown(body, model));
            Put(def, FatalFightMove.GetUp, () => BuildGetUp(body, model));
            Put(def, FatalFightMove.Thrown, () => BuildThrown(body, model));
            Put(def, FatalFightMove.Win, () => BuildWin(body));
            Put(def, FatalFightMove.Lose, () => BuildLose(body, model));
        }

        // Lying on her back, the staff along the floor.
        public static FatalFightPose Lie(FatalFightBody body, FatalFightModel model)
        {
            // The root is set to LieOffset and the pelvis pitched -88° so the body lies along the
            // floor; the feet are pitched back.
            FatalFightPose p = FatalFightPose.Neutral(body);
            p.RootX = LieOffset;
            p.PelvisY = 0.155f; p.PelvisPitch = -88f;
            p.AbdomenYaw = 2f; p.AbdomenPitch = 2f;
            p.ChestYaw = 4f; p.ChestPitch = -2f;
            p.HeadYaw = -30f; p.HeadPitch = -4f;
            p.RArmFwd = 14f; p.RArmOut = 30f; p.RElbow = 20f;
            p.LArmFwd = -12f; p.LArmOut = 36f; p.LElbow = 16f;
            p.LFoot = V(0.44f, 0.02f, 0.11f); p.LFootPitch = -30f; p.LKneeOut = 4f;
            p.RFoot = V(0.56f, 0.02f, -0.14f); p.RFootPitch = -46f; p.RFootOut = 18f; p.RKneeOut = 8f;
            // A one-handed grip with the staff at 0° and leaning slightly in, then the whole pose
            // lowered until its lowest vertex touches the ground.
            p = G1(p, body, LieOffset + 0.04f, 0.04f, 0f, -0.33f, -0.04f);
            return Grounded(p, body, model);
        }

        private static FatalFightClip BuildHitHigh(FatalFightBody body)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose snap = rest;
            snap.PelvisY -= 0.01f; snap.ChestPitch = 0f;
            snap.HeadPitch = -30f; snap.HeadYaw = -26f; snap.HeadRoll = 8f;
            snap.LArmFwd = 70f; snap.LArmOut = 52f; snap.LElbow = 40f; snap.LArmTwist = 0f; snap.LWrist = 0f;
            // G1 because the left arm is thrown wide by hand; the right keeps the staff.
            snap = G1(snap, body, 0f, 1f, 58f, -0.24f, 0.2f);
            FatalFightPose recoil = Shift(snap, -0.05f);
            recoil.PelvisY -= 0.02f; recoil.PelvisPitch = -2f; recoil.AbdomenPitch = -6f;
            recoil.ChestPitch = -16f; recoil.HeadPitch = -20f;
            recoil.LFootPitch = -14f; recoil.RFootPitch = 0f;
            recoil.LArmFwd = 46f; recoil.LArmOut = 40f; recoil.LElbow = 30f;
            recoil = G1(recoil, body, -0.12f, 0.98f, 70f, -0.25f, 0.2f);
            FatalFightPose settle = Mix(recoil, rest, 0.6f, body);
            settle.HeadPitch = 0f;
            settle = Regrip(settle, Mix(recoil, rest, 0.6f, body), body);
            // Three keys of recoil back to rest by tick 6.
            return new Cb("HitHigh", false, body)
                .K(0, snap).K(2, recoil).K(4, settle).K(6, rest)
                .End(8)
                .NoInBetween();
        }

        private static FatalFightClip BuildHitLow(FatalFightBody body)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose fold = Shift(rest, -0.04f);
            fold.PelvisY = 0.78f; fold.PelvisPitch = 14f; fold.AbdomenPitch = 12f;
            fold.ChestPitch = 20f; fold.HeadPitch = 10f;
            fold.LArmFwd = 40f; fold.LArmOut = 10f; fold.LElbow = 100f; fold.LArmTwist = 0f; fold.LWrist = 0f;
            fold.RFootPitch = 0f;
            // The staff tips below level (-12°) as she folds over the blow.
            fold = G1(fold, body, 0.12f, 0.8f, -12f, -0.24f, 0.22f);
            FatalFightPose hold = fold;
            hold.PelvisY = 0.79f; hold.ChestPitch = 16f; hold.HeadPitch = -6f;
            hold = G1(hold, body, 0.12f, 0.82f, -6f, -0.24f, 0.22f);
            FatalFightPose settle = Mix(hold, rest, 0.5f, body);
            return new Cb("HitLow", false, body)
                .K(0, fold).K(3, hold).K(5, settle).K(7, rest)
                .End(8)
                .NoInBetween();
        }

        private static FatalFightClip BuildHitCrouch(FatalFightBody body)
        {
            FatalFightPose rest = CrouchPose(body);
            FatalFightPose snap = Shift(rest, -0.04f);
            snap.PelvisY -= 0.02f; snap.ChestPitch = -4f; snap.AbdomenPitch = -4f;
            snap.HeadPitch = -36f; snap.HeadRoll = 6f;
            snap.LArmFwd = 60f; snap.LArmOut = 50f; snap.LElbow = 40f; snap.LArmTwist = 0f; snap.LWrist = 0f;
            // The crouched recoil, one key and a half blend back to the crouch.
            snap = G1(snap, body, 0.02f, 0.62f, 40f, -0.24f, 0.2f);
            FatalFightPose settle = Mix(snap, rest, 0.5f, body);
            return new Cb("HitCrouch", false, body)
                .K(0, snap).K(2, settle).K(4, rest)
                .End(7)
                .NoInBetween();
        }

        private static FatalFightClip BuildHitAir(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose hit = AirPose(body);
            hit.PelvisPitch = -14f; hit.ChestPitch = -14f; hit.HeadPitch = -30f;
            hit.LArmFwd = 64f; hit.LArmOut = 50f; hit.LElbow = 36f; hit.LArmTwist = 0f; hit.LWrist = 0f;
            hit.LFoot = V(0.4f, 0.32f, 0.1f); hit.RFoot = V(0.22f, 0.22f, -0.13f);
            hit = ReachBoth(hit, body);
            hit = G1(hit, body, -0.06f, 1f, 64f, -0.26f, 0.2f);
            // Each airborne key is lifted so no vertex goes below the ground, since the root may
            // be low.
            hit = AboveRoot(hit, body, model, 0f);
            FatalFightPose tumble = hit;
            tumble.PelvisY = 0.64f; tumble.PelvisPitch = -46f; tumble.ChestPitch = -6f; tumble.HeadPitch = -16f;
            tumble.LFoot = V(0.62f, 0.5f, 0.1f); tumble.RFoot = V(0.5f, 0.36f, -0.13f);
            tumble.LArmFwd = 70f;
            tumble = ReachBoth(tumble, body);
            tumble = G1(tumble, body, -0.12f, 0.86f, 96f, -0.26f, 0.2f);
            tumble = AboveRoot(tumble, body, model, 0f);
            FatalFightPose fall = tumble;
            fall.PelvisY = 0.46f; fall.PelvisPitch = -70f;
            fall.LArmFwd = 60f;
            fall.LFoot = V(0.74f, 0.52f, 0.1f); fall.RFoot = V(0.66f, 0.4f, -0.13f);
            fall = ReachBoth(fall, body);
            // By the fall key the staff is swung to 150°, behind her.
            fall = G1(fall, body, -0.2f, 0.6f, 150f, -0.28f, 0.1f);
            fall = AboveRoot(fall, body, model, 0f);
            return new Cb("HitAir", false, body)
                .K(0, hit).K(2, tumble).K(5, fall)
                .End(10)
                .NoInBetween();
        }

        private static FatalFightClip BuildKnockdown(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose lie = Lie(body, model);
            // Recoil, topple and fall, then onto the lying pose, with a bounce between impact and
            // settle.
            FatalFightPose snap = Shift(rest, -0.05f);
            snap.HeadPitch = -36f; snap.ChestPitch = -12f; snap.AbdomenPitch = -6f; snap.PelvisPitch = -2f;
            snap.LArmFwd = 76f; snap.LArmOut = 60f; snap.LElbow = 40f; snap.LArmTwist = 0f; snap.LWrist = 0f;
            snap.LFootPitch = -20f; snap.RFootPitch = 0f;
            snap = G1(snap, body, -0.08f, 1f, 70f, -0.25f, 0.2f);
            FatalFightPose topple = snap;
            topple.RootX = -0.12f;
            topple.PelvisY = 0.64f; topple.PelvisPitch = -30f; topple.ChestPitch = -6f; topple.HeadPitch = -12f;
            topple.LFoot = V(0.46f, 0.2f, 0.1f); topple.LFootPitch = 0f;
            topple.RFoot = V(-0.04f, 0f, -0.14f); topple.RFootPitch = -30f;
            topple.LArmFwd = 110f;
            topple = Reach(topple, body, false);
            topple = G1(topple, body, -0.26f, 0.88f, 108f, -0.27f, 0.15f);
            FatalFightPose falling = topple;
            falling.RootX = -0.26f;
            falling.PelvisY = 0.38f; falling.PelvisPitch = -62f; falling.ChestPitch = -4f; falling.HeadPitch = 4f;
            falling.LFoot = V(0.62f, 0.38f, 0.1f); falling.RFoot = V(0.5f, 0.24f, -0.14f); falling.RFootPitch = 0f;
            falling.LArmFwd = 128f; falling.LArmOut = 50f;
            falling = ReachBoth(falling, body);
            falling = G1(falling, body, -0.34f, 0.5f, 40f, -0.3f, 0.05f);
            FatalFightPose impact = lie;
            impact.PelvisY = 0.17f; impact.HeadPitch = 8f; impact.ChestPitch = 2f;
            impact.LFoot = V(0.54f, 0.34f, 0.11f); impact.RFoot = V(0.66f, 0.24f, -0.14f);
            impact.LArmFwd = 96f; impact.LArmOut = 40f;
            impact = ReachBoth(impact, body);
            impact = G1(impact, body, -0.28f, 0.07f, 6f, -0.33f, -0.04f);
            // The impact key is lowered onto the ground after its grip is set, since the re-solved
            // arms can change the lowest point.
            impact = Grounded(impact, body, model);
            FatalFightPose bounce = lie;
            bounce.PelvisY = 0.2f; bounce.HeadPitch = -12f; bounce.ChestPitch = -6f;
            bounce.LFoot = V(0.6f, 0.14f, 0.11f); bounce.RFoot = V(0.72f, 0.08f, -0.14f);
            bounce.LArmFwd = 50f; bounce.LArmOut = 60f;
            bounce = ReachBoth(bounce, body);
            bounce = G1(bounce, body, LieOffset + 0.04f, 0.09f, 4f, -0.33f, -0.04f);
            bounce = Grounded(bounce, body, model);
            // Raised 3 cm off the ground for the bounce.
            bounce.RootY += 0.03f;
            FatalFightPose settle = lie;
            settle.LFoot = V(0.5f, 0.02f, 0.11f);
            settle.HeadPitch = 0f;
            settle = Grounded(Regrip(settle, lie, body), body, model);
            // Contact and Invulnerable both sit on the impact key, tick 5.
            return new Cb("Knockdown", false, body)
                .K(0, snap).K(2, topple).K(4, falling).K(5, impact).K(6, bounce).K(8, settle).K(10, lie)
                .Ev(FatalFightClipEvent.Contact, 5)
                .Ev(FatalFightClipEvent.Invulnerable, 5)
                .End(20)
                .NoInBetween();
        }

        /// <summary>
        /// From lying through sitting and a staff-propped kneel to the guard; Invulnerable at 0 and
        /// Vulnerable at 11.
        /// </summary>
        private static FatalFightClip BuildGetUp(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose lie = Lie(body, model);
            FatalFightPose rest = Stance(body);
            FatalFightPose sit = lie;
            sit.RootX = -0.26f;
            sit.PelvisY = 0.16f; sit.PelvisPitch = -40f; sit.AbdomenPitch = 12f;
            sit.ChestPitch = 26f; sit.ChestYaw = 14f; sit.HeadPitch = -4f; sit.HeadYaw = -24f;
            sit.LArmFwd = -40f; sit.LArmOut = 24f; sit.LElbow = 8f;
            sit.LFoot = V(0.42f, 0f, 0.11f); sit.LFootPitch = 0f;
            sit.RFoot = V(0.54f, 0.02f, -0.14f); sit.RFootPitch = -40f;
            sit = ReachBoth(sit, body);
            sit = G1(sit, body, -0.06f, 0.36f, 20f, -0.3f, 0f);
            sit = Grounded(sit, body, model);
            FatalFightPose kneel = rest;
            kneel.RootX = -0.14f;
            kneel.PelvisY = 0.47f; kneel.PelvisYaw = 28f; kneel.PelvisPitch = 18f; kneel.AbdomenPitch = 6f;
            kneel.ChestPitch = 18f; kneel.HeadPitch = -16f;
            kneel.LFoot = V(0.34f, 0f, 0.11f); kneel.LFootOut = 10f;
            kneel.RFoot = V(-0.36f, 0f, -0.14f); kneel.RFootPitch = 82f;
            kneel.LArmFwd = 50f; kneel.LArmOut = 24f; kneel.LElbow = 76f;
            // Plants the staff's butt at (0, -0.34) at 72° and carries her so the ring rests on
            // the ground.
            kneel = Plant(kneel, body, 0f, -0.34f, true, Dir(72f, 0f), float.NaN);
            FatalFightPose rising = Shift(rest, -0.07f);
            rising.RFootPitch = 26f;
            rising.PelvisY = 0.68f; rising.PelvisPitch = 22f; rising.ChestPitch = 14f; rising.HeadPitch = -12f;
            rising = G2(rising, body, 0.06f, 0.74f, 30f, GuardSlide, GuardZ, GuardLean);
            FatalFightPose up = Shift(rest, -0.02f);
            up.ChestPitch += 4f; up.PelvisY += 0.01f; up.HeadPitch -= 4f; up.HeadRoll = -6f;
            up = Guard(up, body, -0.02f, 0.01f, -2f, 0f);
            FatalFightPose settle = Mix(up, rest, 0.5f, body);
            return new Cb("GetUp", false, body)
                .K(0, lie).K(2, sit).K(4, kneel).K(7, rising).K(9, up).K(11, settle).K(12, rest)
                .Ev(FatalFightClipEvent.Invulnerable, 0)
                .Ev(FatalFightClipEvent.Vulnerable, 11)
                .End(ThrowTicks)
                .NoInBetween();
        }

        // Being thrown: lifted, turned over and put on her back.
        private static FatalFightClip BuildThrown(FatalFightBody body, FatalFightModel model)
        {
            // Victim poses run from caught to lying. Each is normalised so the pelvis sits over
            // the root and the body touches the ground; the thrower's arrays below place it.
            FatalFightPose rest = Stance(body);
            FatalFightPose lie = Lie(body, model);
            FatalFightPose caught = rest;
            caught.PelvisY = 0.85f; caught.PelvisYaw = 16f; caught.PelvisPitch = 2f;
            caught.ChestYaw = 4f; caught.ChestPitch = 8f; caught.HeadPitch = 10f; caught.HeadYaw = -18f;
            caught.LArmFwd = 60f; caught.LArmOut = 36f; caught.LElbow = 70f; caught.LArmTwist = 0f; caught.LWrist = 0f;
            caught.LFoot = V(0.12f, 0f, 0.1f); caught.RFoot = V(-0.14f, 0f, -0.13f); caught.RFootPitch = 14f;
            caught = G1(caught, body, -0.06f, 0.86f, 100f, -0.26f, 0f);
            FatalFightPose lifted = caught;
            lifted.LArmFwd = 76f; lifted.LElbow = 50f; lifted.HeadPitch = 14f;
            lifted.LFootPitch = 26f; lifted.RFootPitch = 36f;
            lifted = G1(lifted, body, -0.04f, 0.9f, 104f, -0.26f, 0f);
            FatalFightPose tipped = caught;
            tipped.PelvisY = 0.8f; tipped.PelvisPitch = -34f; tipped.ChestPitch = -10f; tipped.HeadPitch = -24f;
            tipped.LArmFwd = 134f; tipped.LArmOut = 40f; tipped.LElbow = 56f;
            tipped.LFoot = V(0.22f, 0.12f, 0.1f); tipped.RFoot = V(0.06f, 0.04f, -0.13f);
            tipped.LFootPitch = 20f; tipped.RFootPitch = 30f;
            tipped = ReachBoth(tipped, body);
            tipped = G1(tipped, body, -0.16f, 0.9f, 128f, -0.28f, 0f);
            FatalFightPose over = tipped;
            over.PelvisY = 0.46f; over.PelvisPitch = -66f; over.HeadPitch = -6f;
            over.LFoot = V(0.4f, 0.46f, 0.1f); over.RFoot = V(0.34f, 0.3f, -0.13f);
            over.LArmFwd = 110f;
            over = ReachBoth(over, body);
            over = G1(over, body, -0.22f, 0.6f, 160f, -0.3f, 0f);
            FatalFightPose flat = over;
            flat.PelvisY = 0.3f; flat.PelvisPitch = -90f; flat.ChestPitch = -6f; flat.HeadPitch = -18f;
            flat.LFoot = V(0.48f, 0.52f, 0.1f); flat.RFoot = V(0.42f, 0.38f, -0.13f);
            flat.LArmFwd = 60f; flat.LArmOut = 56f; flat.LElbow = 40f;
            flat = ReachBoth(flat, body);
            flat = G1(flat, body, -0.08f, 0.36f, 176f, -0.42f, 0f);
            FatalFightPose slam = flat;
            slam.PelvisPitch = -98f;
            slam.LFoot = V(0.42f, 0.62f, 0.1f); slam.RFoot = V(0.52f, 0.46f, -0.13f);
            slam.LArmFwd = 30f; slam.HeadPitch = -28f;
            slam = ReachBoth(slam, body);
            slam = G1(slam, body, -0.08f, 0.34f, 186f, -0.42f, 0f);
            FatalFightPose land = lie;
            land.HeadPitch = -10f; land.ChestPitch = -4f;
            land.LFoot = V(0.36f, 0.34f, 0.11f); land.RFoot = V(0.48f, 0.22f, -0.14f);
            land.LArmFwd = 30f; land.LArmOut = 70f;
            land = ReachBoth(land, body);
            land = Regrip(land, lie, body);
            FatalFightPose settle = lie;
            settle.PelvisY = 0.2f;
            settle.LFoot = V(0.42f, 0.12f, 0.11f); settle.RFoot = V(0.54f, 0.08f, -0.14f);
            settle = ReachBoth(settle, body);
            settle = Regrip(settle, lie, body);
            // Keys run to 12 and the clip to ThrowTicks, so the last two ticks hold the lying
            // pose; Contact is at the landing key, tick 10.
            return new Cb("Thrown", false, body)
                .K(0, NormaliseVictim(caught, body, model))
                .K(2, NormaliseVictim(lifted, body, model))
                .K(4, NormaliseVictim(tipped, body, model))
                .K(6, NormaliseVictim(over, body, model))
                .K(7, NormaliseVictim(flat, body, model))
                .K(9, NormaliseVictim(slam, body, model))
                .K(10, NormaliseVictim(land, body, model))
                .K(11, NormaliseVictim(settle, body, model))
                .K(12, NormaliseVictim(lie, body, model))
                .Ev(FatalFightClipEvent.Contact, 10)
                .Ev(FatalFightClipEvent.Invulnerable, 0)
                .End(ThrowTicks)
                .NoInBetween();
        }

        /// <summary>
        /// A victory: settle, staff raised to 96°, then an arc pose held to the end at 24.
        /// </summary>
        private static FatalFightClip BuildWin(FatalFightBody body)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose settle = rest;
            settle.PelvisY = 0.88f; settle.PelvisYaw = 30f; settle.PelvisPitch = 0f; settle.ChestPitch = 0f; settle.HeadPitch = 2f;
            settle.HeadYaw = -30f;
            settle.LArmFwd = 20f; settle.LArmOut = 18f; settle.LElbow = 40f; settle.LArmTwist = 0f; settle.LWrist = 0f;
            settle.PelvisY = 0.86f;
            settle.RFootPitch = 0f; settle.RFootOut = 26f;
            settle = G1(settle, body, 0.12f, 1.10f, 70f, -0.26f, 0.1f);
            FatalFightPose raise = settle;
            raise.ChestYaw = 10f; raise.ChestPitch = -4f; raise.HeadPitch = -12f;
            raise = G1(raise, body, 0.02f, 1.62f, 96f, -0.24f, 0.05f);
            FatalFightPose arc = settle;
            arc.PelvisY = 0.9f; arc.PelvisYaw = 40f; arc.AbdomenYaw = 6f; arc.ChestYaw = 10f; arc.ChestPitch = -6f;
            arc.HeadYaw = -46f; arc.HeadPitch = -10f;
            arc.LArmFwd = -8f; arc.LArmOut = 40f; arc.LArmTwist = 30f; arc.LElbow = 96f;
            arc.PelvisY = 0.87f;
            arc = G1(arc, body, 0.20f, 1.04f, 88f, -0.36f, 0f);
            FatalFightPose hold = arc;
            hold.HeadYaw = -56f; hold.HeadPitch = -14f;
            hold = G1(hold, body, 0.20f, 1.04f, 88f, -0.36f, 0f);
            return new Cb("Win", false, body)
                .K(0, rest)
                .K(2, settle)
                .K(4, raise)
                .K(6, raise)
                .K(7, arc)
                .K(14, hold)
                .End(24);
        }

        /// <summary>
        /// Defeat: flinch and stagger, then down on the knees leaning on the staff's butt, grounded
        /// after each plant.
        /// </summary>
        private static FatalFightClip BuildLose(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose rest = Stance(body);
            FatalFightPose flinch = Shift(rest, -0.06f);
            flinch.PelvisY = 0.78f; flinch.ChestPitch = 14f; flinch.HeadPitch = 18f; flinch.HeadRoll = 8f;
            flinch.LArmFwd = 30f; flinch.LArmOut = 18f; flinch.LElbow = 40f; flinch.LArmTwist = 0f; flinch.LWrist = 0f;
            flinch.RFootPitch = 0f;
            flinch = G1(flinch, body, 0.04f, 0.84f, -30f, -0.26f, 0.1f);
            FatalFightPose stagger = flinch;
            stagger.PelvisY = 0.72f; stagger.ChestPitch = 18f; stagger.ChestRoll = 6f; stagger.HeadPitch = 24f; stagger.HeadRoll = -10f;
            stagger.LKneeOut = 18f; stagger.RKneeOut = 18f;
            stagger = G1(stagger, body, 0.1f, 0.70f, -20f, -0.27f, 0.1f);
            FatalFightPose down = Shift(rest, -0.06f);
            down.PelvisY = 0.47f; down.PelvisYaw = 20f; down.PelvisPitch = 6f; down.AbdomenPitch = 8f; down.ChestPitch = 22f;
            down.HeadPitch = 26f;
            down.LFoot = V(-0.3f, 0f, 0.10f); down.LFootPitch = 82f; down.LFootOut = 0f;
            down.RFoot = V(-0.24f, 0f, -0.13f); down.RFootPitch = 82f; down.RFootOut = 0f;
            down.LArmFwd = 20f; down.LArmOut = 20f; down.LElbow = 30f;
            // Plants the butt at 0.30 in front, then lowers the pose so its lowest vertex rests on
            // the ground.
            down = Plant(down, body, 0.30f, -0.42f, true, Dir(76f, 0f), float.NaN);
            down = Grounded(down, body, model);
            FatalFightPose settle = Mix(stagger, down, 0.5f, body);
            settle.LFoot.Y = 0.12f;
            FatalFightPose kneel = down;
            kneel.PelvisY = 0.30f; kneel.PelvisPitch = -6f; kneel.AbdomenPitch = 16f;
            kneel.ChestPitch = 26f; kneel.HeadPitch = 48f;
            kneel.LArmFwd = 46f; kneel.LArmOut = 34f; kneel.LElbow = 40f;
            kneel = Plant(kneel, body, 0.28f, -0.42f, true, Dir(74f, 0f), float.NaN);
            kneel = Grounded(kneel, body, model);
            return new Cb("Lose", false, body)
                .K(0, rest)
                .K(2, flinch)
                .K(5, stagger)
                .K(7, settle)
                .K(9, down)
                .K(13, kneel)
                .End(20);
        }

        // Where the thrown fighter is placed on each tick of the throw, relative to her.
        public static readonly float[] ThrowVictimX = { 0.76f, 0.74f, 0.72f, 0.72f, 0.78f, 0.88f, 1.00f, 1.14f, 1.26f, 1.36f, 1.46f, 1.48f, 1.48f, 1.48f };
        /// <summary>
        /// Height per tick of the throw, rising to 0.54 at tick 7 and back to the ground at tick
        /// 10, where Thrown's Contact event sits.
        /// </summary>
        public static readonly float[] ThrowVictimY = { 0.00f, 0f, 0f, 0f, 0.10f, 0.28f, 0.44f, 0.54f, 0.52f, 0.32f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// One facing value per throw tick, the same -1 for all 14.
        /// </summary>
        public static readonly int[] ThrowVictimFacing = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        // -------- the torso sections, shared by the mesh and the arm's torso test

        public static readonly float[] PelvisYs = { -0.110f, 0f, 0.115f };
        /// <summary>
        /// Half-widths of the pelvis sections. These arrays feed both BuildModel and TorsoDepth, so
        /// editing them changes both the mesh and the arm's clearance test.
        /// </summary>
        public static readonly float[] PelvisWs = { 0.160f, 0.152f, 0.130f };
        public static readonly float[] PelvisDs = { 0.124f, 0.112f, 0.098f };
        public static readonly float[] PelvisZs = { 0f, 0.004f, 0.006f };

        /// <summary>
        /// The abdomen has only two rings, so it is a single band.
        /// </summary>
        public static readonly float[] AbdomenYs = { -0.010f, 0.200f };
        public static readonly float[] AbdomenWs = { 0.134f, 0.150f };
        public static readonly float[] AbdomenDs = { 0.100f, 0.112f };
        public static readonly float[] AbdomenZs = { 0.006f, 0.010f };

        /// <summary>
        /// The chest sections end at 0.255, which is ChestYs[2], where BuildModel caps the chest
        /// top.
        /// </summary>
        public static readonly float[] ChestYs = new[] { -0.010f, 0.150f, 0.255f };
        public static readonly float[] ChestWs = new[] { 0.152f, 0.168f, 0.118f };
        public static readonly float[] ChestDs = new[] { 0.112f, 0.120f, 0.080f };
        public static readonly float[] ChestZs = new[] { 0.010f, 0.012f, -0.010f };
    }
}
