/*
 * Builds the complete fighter definition for one heavy brawler: a tuned body, a lofted low-poly
 * model with two ten-colour palettes, and every movement, attack and reaction clip, each made from
 * hand-set poses. Create runs everything in order: one body is made, the model is built from it,
 * and then AddMoves, AddAttacks and AddReactions fill the definition. The Thrown clip reads the
 * model back to rest the victim's mesh on the floor. Nearly every pose starts as a copy of Stance,
 * CrouchPose, AirPose or Lie and overrides a few joint angles, root offsets and foot targets.
 * Clips are assembled with the nested Cb builder, which keys each pose, solves a skeleton for it
 * and derives head, torso and leg hurt boxes, so skeleton-based hit and hurt calls describe the
 * key just before them. The two travelling specials key their poses through Tr against a steady
 * speed that is set on the finished clip with WithSpeed.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// BROKK, the heavy brawler: body proportions, model, palettes and every animation clip.
    /// </summary>
    public static class FatalFightFighterBraka
    {
        // Material slots.
        public const int Skin = 0;
        public const int Singlet = 1;
        public const int Trim = 2;
        public const int Mask = 3;
        public const int MaskTrim = 4;
        public const int Eye = 5;
        public const int Tape = 6;
        public const int Pad = 7;
        public const int Boot = 8;
        public const int Sole = 9;
        /// <summary>
        /// Slot numbers index the colour arrays passed to Palette, so both palettes in BuildModel
        /// list exactly SlotCount colours in this order, and the model builder is created with
        /// SlotCount slots.
        /// </summary>
        public const int SlotCount = 10;

        /// <summary>
        /// Peak height returned by AirHeight. At the midpoint of the airtime 4·u·(1−u) equals 1, so
        /// the height there is exactly this value.
        /// </summary>
        public const float JumpApexHeight = 0.78f;

        /// <summary>
        /// BuildJump does not read these travel values. JumpForwardTravel also serves as the far X
        /// edge of the quake stomp's landing hit box.
        /// </summary>
        public const float JumpForwardTravel = 1.10f;
        public const float JumpBackTravel = -0.9f;

        /// <summary>
        /// Travel distance and tick count go together with the speed literal inside BuildRamCharge:
        /// 1.965 × 20 / 15 = 2.62, so steady motion at that speed over the whole clip covers
        /// exactly this distance. The quake stomp keeps the same relation, 0.55 × 18 / 15 = 0.66.
        /// The closing keys of both clips plant the feet at this distance, so if one of the three
        /// numbers changes, the other two must change with it.
        /// </summary>
        public const float RamChargeTravel = 2.62f;
        public const int RamChargeTicks = 20;
        public const float QuakeStompTravel = 0.66f;
        public const int QuakeStompTicks = 18;

        /// <summary>
        /// The walk builders repeat these speeds as literals: WithSpeed(0.5) and unit = 0.5 / 15 in
        /// BuildWalkForward, and const speed −0.42 with unit 0.42 / 15 in BuildWalkBack. The clips
        /// use those literals, so keep them equal to these constants.
        /// </summary>
        public const float WalkForwardSpeed = 0.5f;
        public const float WalkBackSpeed = -0.42f;

        /// <summary>
        /// The body is made once and shared by every builder. The model is built from that body and
        /// handed to the definition's constructor, and only after that are clips added.
        /// </summary>
        public static FatalFightFighterDef Create()
        {
            FatalFightBody body = CreateBody();
            // The model has to exist before the definition because AddReactions reads def.Model
            // when it builds the Thrown clip.
            FatalFightModel model = BuildModel(body);
            FatalFightFighterDef def = new FatalFightFighterDef("braka", "BROKK", model);
            // The three adders write disjoint sets of FatalFightMove entries through def.Set.
            // Their order matters only in that AddReactions needs the model already stored on def.
            AddMoves(def, body);
            AddAttacks(def, body);
            AddReactions(def, body);
            return def;
        }

        /// <summary>
        /// Starts from FatalFightBody.Standard and overrides foot, leg, trunk, head and arm sizes;
        /// any field not set here keeps its standard value. BuildModel's loft ranges, the skeleton
        /// solved for every hurt box and the head box size all read these numbers, so one change
        /// here reshapes the mesh and the collision together.
        /// </summary>
        public static FatalFightBody CreateBody()
        {
            FatalFightBody body = FatalFightBody.Standard();
            body.AnkleHeight = 0.085f;
            body.HeelBack = 0.065f;
            body.BallFront = 0.13f;
            body.ToeFront = 0.19f;
            body.FootHalfWidth = 0.056f;
            body.Shin = 0.39f;
            body.Thigh = 0.42f;
            body.HipHalfWidth = 0.12f;
            body.PelvisTop = 0.12f;
            body.Abdomen = 0.21f;
            body.ShoulderY = 0.25f;
            body.NeckY = 0.27f;
            body.HeadHeight = 0.25f;
            body.ShoulderHalfWidth = 0.255f;
            body.UpperArm = 0.29f;
            body.Forearm = 0.26f;
            body.Fist = 0.11f;
            return body;
        }

        /// <summary>
        /// Builds sixteen model pieces whose index matches the skeleton bone index, as
        /// NormaliseVictim applies Local[pc] to Pieces[pc]. Pieces 0 to 6 and 10 to 12 are built
        /// directly; the rest come through Share. The method then adds two palettes and returns the
        /// built model.
        /// </summary>
        public static FatalFightModel BuildModel(FatalFightBody body)
        {
            // The builder holds SlotCount material slots. Every material value below, whether a
            // constant or the result of a face-slot function, lies in 0 to 9.
            FatalFightModelBuilder m = new FatalFightModelBuilder(body, SlotCount);
            // Face-slot functions take a band and a face index and return a material slot. none
            // and sing ignore both arguments and paint a whole piece Skin or Singlet.
            FatalFightFaceSlot none = (band, face) => Skin;
            FatalFightFaceSlot sing = (band, face) => Singlet;
            // neck returns Skin for faces 1, 3 and 7 of band 1 and Singlet for every other face.
            // For example, band 1 face 2 and band 0 face 1 both return Singlet.
            FatalFightFaceSlot neck = (band, face) =>
                band == 1 && (face == 1 || face == 3 || face == 7) ? Skin : Singlet;

            // Each Loft call passes an integer (8 for the trunk and head pieces, 6 for the limbs)
            // and several arrays that have the same length within the call. The first array of
            // each call ends at or just past the matching body measure: PelvisTop + 0.01, Abdomen
            // + 0.01, NeckY + 0.01 and HeadHeight. This ties the mesh to CreateBody.
            FatalFightShapes.Loft(m.Piece(0), 8, new[] { -0.10f, 0.03f, body.PelvisTop + 0.01f }, new[] { 0.15f, 0.22f, 0.23f }, new[] { 0.13f, 0.17f, 0.20f }, new[] { 0f, 0.015f, 0.05f }, null, sing, 1, -1);
            FatalFightShapes.Loft(m.Piece(1), 8, new[] { -0.03f, body.Abdomen + 0.01f }, new[] { 0.23f, 0.235f }, new[] { 0.20f, 0.17f }, new[] { 0.05f, 0.02f }, null, sing, -1, -1);
            FatalFightShapes.Loft(m.Piece(2), 8, new[] { -0.03f, 0.15f, body.NeckY + 0.01f }, new[] { 0.235f, 0.27f, 0.17f }, new[] { 0.17f, 0.18f, 0.115f }, new[] { 0.02f, 0.02f, -0.02f }, null, neck, -1, 0);
            // The head takes its materials from MaskFace rather than from a lambda.
            FatalFightShapes.Loft(m.Piece(3), 8, new[] { -0.05f, 0.11f, 0.165f, body.HeadHeight }, new[] { 0.096f, 0.100f, 0.097f, 0.068f }, new[] { 0.092f, 0.112f, 0.109f, 0.078f }, new[] { -0.005f, 0.020f, 0.015f, 0f }, null, MaskFace, -1, 3);
            // Limb pieces start at a negative bone length (−UpperArm − 0.015, −Forearm, −Thigh −
            // 0.01, −Shin + 0.03) and end a little above zero, so changing a limb length in
            // CreateBody stretches its mesh.
            FatalFightShapes.Loft(m.Piece(4), 6, new[] { -body.UpperArm - 0.015f, -0.13f, 0.07f }, new[] { 0.060f, 0.085f, 0.080f }, new[] { 0.062f, 0.088f, 0.082f }, new[] { 0f, 0.010f, 0f }, null, none, -1, 0);
            // new float[2] supplies two zeros for the forearm's fourth array.
            FatalFightShapes.Loft(m.Piece(5), 6, new[] { -body.Forearm, 0.03f }, new[] { 0.052f, 0.068f }, new[] { 0.055f, 0.070f }, new float[2], null, none, -1, -1);
            // The fist is a box rather than a loft. On Y it spans from −Fist − 0.015 to 0.025, and
            // it receives Tape, Tape and Pad as its three material arguments.
            FatalFightShapes.Box(m.Piece(6), new Dunk98Vec3(-0.058f, -body.Fist - 0.015f, -0.05f), new Dunk98Vec3(0.058f, 0.025f, 0.065f), Tape, Tape, Pad);
            FatalFightShapes.Loft(m.Piece(10), 6, new[] { -body.Thigh - 0.01f, 0.05f }, new[] { 0.080f, 0.125f }, new[] { 0.085f, 0.130f }, new[] { 0f, 0.010f }, null, sing, -1, -1);
            // Band 0 of the shin takes Boot and every other band takes Trim.
            FatalFightShapes.Loft(m.Piece(11), 6, new[] { -body.Shin + 0.03f, -0.13f, 0.05f }, new[] { 0.065f, 0.085f, 0.080f }, new[] { 0.068f, 0.088f, 0.086f }, new[] { -0.005f, -0.012f, 0.012f }, null, (band, face) => band == 0 ? Boot : Trim, -1, -1);
            // Piece 12 is the foot bone of the right leg by the numbering HurtLeg and HitFoot use.
            // BuildBoot builds it by hand.
            BuildBoot(m.Piece(12), body);
            // Pieces 7, 8, 9, 13, 14 and 15 are each passed to Share with one built piece (4, 5,
            // 6, 10, 11, 12). By the HurtArm and HurtLeg numbering, 4–6 and 10–12 are the right
            // arm and leg and 7–9 and 13–15 are the left, so only the right-side limb meshes are
            // built here.
            m.Share(7, 4);
            m.Share(8, 5);
            m.Share(9, 6);
            m.Share(13, 10);
            m.Share(14, 11);
            m.Share(15, 12);

            // Palette 0 and palette 1 each give one colour per slot, in slot order from Skin to
            // Sole. Keep ten entries in each when slots are added or reordered.
            m.Palette(0, new Color32[] { Rgb(0xBA, 0x84, 0x60), Rgb(0x7A, 0x1C, 0x24), Rgb(0xCE, 0xBA, 0x8C), Rgb(0x2C, 0x28, 0x2E), Rgb(0x9C, 0x22, 0x2A), Rgb(0xD6, 0xC4, 0x96),
                Rgb(0xE0, 0xDA, 0xC8), Rgb(0x32, 0x2E, 0x32), Rgb(0x2E, 0x24, 0x22), Rgb(0x18, 0x14, 0x14) });
            m.Palette(1, new Color32[] { Rgb(0x7C, 0x56, 0x3C), Rgb(0x22, 0x2E, 0x60), Rgb(0xA8, 0xA4, 0x96), Rgb(0xD6, 0xCE, 0xB8), Rgb(0x1E, 0x28, 0x54), Rgb(0x1A, 0x16, 0x1C),
                Rgb(0xE2, 0xDE, 0xD0), Rgb(0x32, 0x3E, 0x6E), Rgb(0x26, 0x24, 0x2C), Rgb(0x12, 0x10, 0x14) });
            return m.Build();
        }

        /// <summary>
        /// Picks head materials by band and face. In band 1, faces 0 and 2 are Eye, face 1 is
        /// MaskTrim and the rest are Mask; in band 2, faces 0 to 2 are MaskTrim. Every other case
        /// is Mask, so band 1 face 5 and band 0 face 0 both give Mask.
        /// </summary>
        private static int MaskFace(int band, int face)
        {
            if (band == 1) return face == 0 || face == 2 ? Eye : (face == 1 ? MaskTrim : Mask);
            if (band == 2 && face <= 2) return MaskTrim;
            return Mask;
        }

        /// <summary>
        /// Builds the boot as six quads over eight corners. a, b, c and d lie on the plane y =
        /// −AnkleHeight, running from the heel at −HeelBack to the toe at ToeFront. e and f rise to
        /// 0.045 at the heel, and g and h sit 0.045 above the sole at the toe. The toe corners
        /// narrow to 0.88 of the half width on the sole and 0.8 on top.
        /// </summary>
        private static void BuildBoot(FatalFightMesh mesh, FatalFightBody body)
        {
            float ay = -body.AnkleHeight;
            float by = -body.HeelBack;
            float cy = body.ToeFront;
            float hw = body.FootHalfWidth;
            Dunk98Vec3 a = new Dunk98Vec3(-hw, ay, by);
            Dunk98Vec3 b = new Dunk98Vec3(hw, ay, by);
            Dunk98Vec3 c = new Dunk98Vec3(-hw * 0.88f, ay, cy);
            Dunk98Vec3 d = new Dunk98Vec3(hw * 0.88f, ay, cy);
            Dunk98Vec3 e = new Dunk98Vec3(-hw * 0.95f, 0.045f, by + 0.005f);
            Dunk98Vec3 f = new Dunk98Vec3(hw * 0.95f, 0.045f, by + 0.005f);
            Dunk98Vec3 g = new Dunk98Vec3(-hw * 0.8f, ay + 0.045f, cy);
            Dunk98Vec3 h = new Dunk98Vec3(hw * 0.8f, ay + 0.045f, cy);
            // Every quad receives this same centre point, 0.05 above the sole and 0.05 forward.
            Dunk98Vec3 centre = new Dunk98Vec3(0f, ay + 0.05f, 0.05f);
            // mat is 7, the value of Pad. The other integer passed to each quad is 9 for the first
            // quad and 8 for the rest, which are the values of Sole and Boot.
            int mat = 7;
            // In order, the quads are the bottom (a b d c), top (e f h g), negative-X side,
            // positive-X side, toe end at ToeFront and heel end at −HeelBack.
            mesh.AddQuad(a, b, d, c, centre, 9, mat);
            mesh.AddQuad(e, f, h, g, centre, 8, mat);
            mesh.AddQuad(a, c, g, e, centre, 8, mat);
            mesh.AddQuad(b, d, h, f, centre, 8, mat);
            mesh.AddQuad(c, d, h, g, centre, 8, mat);
            mesh.AddQuad(a, b, f, e, centre, 8, mat);
        }

        /// <summary>
        /// Height above the floor at <paramref name="time"/> for a jump clip: a parabola peaking at
        /// <see cref="JumpApexHeight"/> between the clip's TakeOff and Land ticks.
        /// </summary>
        public static float AirHeight(FatalFightClip clip, float time)
        {
            // Ticks are converted to seconds at 15 per second. A clip whose TakeOff tick is
            // negative, or whose Land tick is not after TakeOff, has no airtime, and the method
            // returns 0.
            int takeOff = clip.EventTick(FatalFightClipEvent.TakeOff, 0);
            int land = clip.EventTick(FatalFightClipEvent.Land, 0);
            if (takeOff < 0 || land <= takeOff)
            {
                return 0f;
            }
            // u is the fraction of airtime already elapsed. For the jump clips, with TakeOff 4 and
            // Land 14, time 0.6 s (tick 9) gives u = (0.6 − 0.2667) / 0.6667 = 0.5.
            float u = (time - takeOff * (1f / 15f)) / ((land - takeOff) * (1f / 15f));
            // Before takeoff and from landing onwards the height is 0, so the curve never dips
            // below the floor.
            if (u <= 0f || u >= 1f)
            {
                return 0f;
            }
            // 4u(1−u) is 0 at both ends and 1 at u = 0.5. The example above gives 0.78 × 4 × 0.5 ×
            // 0.5 = 0.78, at the jump clips' Apex tick 9. At u = 0.25 the result is 0.78 × 0.75 =
            // 0.585.
            return JumpApexHeight * 4f * u * (1f - u);
        }

        /// <summary>
        /// Forwards the three components to FatalFightPalette.Rgb.
        /// </summary>
        private static Color32 Rgb(int r, int g, int b) { return FatalFightPalette.Rgb(r, g, b); }

        private const FatalFightSegment Linear = FatalFightSegment.Linear;

        /// <summary>
        /// Registers fifteen attack clips. The standing and crouching light punch share
        /// BuildLightPunch through its flag, and Special1 and Special2 are the ram charge and the
        /// quake stomp.
        /// </summary>
        private static void AddAttacks(FatalFightFighterDef def, FatalFightBody body)
        {
            def.Set(FatalFightMove.LightPunch, BuildLightPunch(body, false));
            def.Set(FatalFightMove.HeavyPunch, BuildHeavyPunch(body));
            def.Set(FatalFightMove.LightKick, BuildLightKick(body));
            def.Set(FatalFightMove.HeavyKick, BuildHeavyKick(body));
            def.Set(FatalFightMove.CrouchLightPunch, BuildLightPunch(body, true));
            def.Set(FatalFightMove.CrouchHeavyPunch, BuildCrouchHeavyPunch(body));
            def.Set(FatalFightMove.CrouchLightKick, BuildCrouchLightKick(body));
            def.Set(FatalFightMove.CrouchHeavyKick, BuildCrouchHeavyKick(body));
            def.Set(FatalFightMove.JumpLightPunch, BuildJumpLightPunch(body));
            def.Set(FatalFightMove.JumpHeavyPunch, BuildJumpHeavyPunch(body));
            def.Set(FatalFightMove.JumpLightKick, BuildJumpLightKick(body));
            def.Set(FatalFightMove.JumpHeavyKick, BuildJumpHeavyKick(body));
            def.Set(FatalFightMove.Throw, BuildThrow(body));
            def.Set(FatalFightMove.Special1, BuildRamCharge(body));
            def.Set(FatalFightMove.Special2, BuildQuakeStomp(body));
        }

        /// <summary>
        /// One builder serves both light punches. With crouch set, it starts from CrouchPose,
        /// reaches the punching arm to 92° instead of 106°, leaves the right foot flat and ends at
        /// tick 7 instead of 8.
        /// </summary>
        private static FatalFightClip BuildLightPunch(FatalFightBody body, bool crouch)
        {
            // Every key pose below starts from this base, so the crouch version inherits the
            // crouched pelvis height and foot placement.
            FatalFightPose stance = crouch ? CrouchPose(body) : Stance(body);
            FatalFightPose load = stance;
            load.ChestYaw = 2f;
            // The load values are offsets from the base (−8° on the left arm, +3° on the right,
            // −0.012 on the pelvis), so they follow whichever base was chosen.
            load.LArmFwd = stance.LArmFwd - 8f;
            load.LElbow = 100f;
            load.PelvisY -= 0.012f;
            load.HeadPitch += 4f;
            load.RArmFwd = stance.RArmFwd + 3f;

            FatalFightPose strike = stance;
            strike.PelvisYaw = 36f;
            strike.PelvisPitch = stance.PelvisPitch + 2f;
            strike.ChestYaw = 24f;
            strike.ChestPitch = stance.ChestPitch - 4f;
            strike.HeadYaw = -52f;
            strike.LArmFwd = crouch ? 92f : 106f;
            strike.LArmOut = 52f;
            strike.LElbow = 8f;
            strike.LWrist = 0f;
            strike.RArmFwd = 34f;
            strike.RElbow = 116f;
            strike.RFootPitch = crouch ? 0f : 12f;
            // RootX moves 0.04 forward while both foot X values move 0.04 back. This
            // equal-and-opposite pairing is how the whole file shifts the body over planted feet.
            strike.RootX = 0.04f;
            strike.LFoot.X = stance.LFoot.X - 0.04f;
            strike.RFoot.X = stance.RFoot.X - 0.04f;

            // Lerp at 0.5 gives the pose halfway between strike and base; only the left elbow is
            // then overridden.
            FatalFightPose follow = FatalFightPose.Lerp(strike, stance, 0.5f);
            follow.LElbow = 60f;

            FatalFightPose recover = stance;
            recover.LElbow = stance.LElbow + 10f;
            recover.PelvisY -= 0.006f;

            // Hit and hurt calls attach to the key just before them and use the skeleton Cb solved
            // for that key. The fist hit box and an arm hurt box go with the strike key at tick 2,
            // and a second arm hurt box goes with the follow key at tick 4. Active and CancelOpen
            // are both at tick 2, and Recover is at tick 4.
            FatalFightClip clip = new Cb(crouch ? "CrouchLightPunch" : "LightPunch", false, body)
                .K(0, stance)
                .K(1, load)
                .K(2, strike)
                .HitFist(false, 0.080f, 0.070f)
                .HurtArm(false)
                .K(4, follow)
                .HurtArm(false)
                .K(5, recover)
                .K(6, stance)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(crouch ? 7 : 8);
            return clip;
        }

        /// <summary>
        /// The right-hand heavy punch runs through load, windup (root back 0.06), driving (root
        /// forward 0.08, pelvis down 0.04), impact, settle and guard before the stance returns. The
        /// hit box comes from the driving key at tick 5, where Active is marked.
        /// </summary>
        private static FatalFightClip BuildHeavyPunch(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose load = stance;
            load.RootX = -0.03f;
            load.LFoot.X += 0.03f;
            load.RFoot.X += 0.03f;
            load.PelvisYaw = 36f;
            load.ChestYaw = 16f;
            load.ChestPitch = 6f;
            load.RArmFwd = 24f;
            load.RArmOut = 50f;
            load.RElbow = 108f;
            load.LArmFwd = 62f;
            load.LElbow = 60f;
            load.HeadYaw = -44f;
            load.HeadPitch = -14f;

            // windup starts again from stance rather than from load, so its values are absolute
            // and do not stack on load's.
            FatalFightPose windup = stance;
            windup.RootX = -0.06f;
            windup.LFoot.X += 0.06f;
            windup.RFoot.X += 0.06f;
            windup.PelvisY -= 0.02f;
            windup.PelvisYaw = 40f;
            windup.ChestYaw = 24f;
            windup.ChestPitch = 4f;
            windup.ChestRoll = 8f;
            windup.RArmFwd = 30f;
            windup.RArmOut = 82f;
            windup.RArmTwist = 10f;
            windup.RElbow = 124f;
            windup.LArmFwd = 76f;
            windup.LArmOut = 40f;
            windup.LElbow = 34f;
            windup.HeadYaw = -58f;
            windup.HeadPitch = -16f;
            windup.RKneeOut = 18f;

            FatalFightPose driving = stance;
            driving.RootX = 0.08f;
            driving.LFoot.X -= 0.08f;
            driving.RFoot.X -= 0.08f;
            driving.PelvisY -= 0.04f;
            driving.PelvisYaw = 10f;
            driving.PelvisPitch = 16f;
            driving.AbdomenYaw = -4f;
            driving.ChestYaw = -16f;
            driving.ChestPitch = 18f;
            driving.ChestRoll = -6f;
            driving.RArmFwd = 98f;
            driving.RArmOut = 10f;
            driving.RArmTwist = 0f;
            driving.RElbow = 16f;
            driving.RWrist = 12f;
            driving.LArmFwd = 22f;
            driving.LArmOut = 24f;
            driving.LElbow = 122f;
            driving.HeadYaw = 6f;
            driving.HeadPitch = -6f;
            driving.RFootPitch = 34f;
            driving.RFootOut = 20f;
            driving.LKneeOut = 6f;

            // impact copies driving but sets its foot X values from stance, not from driving. Its
            // feet therefore sit at stance − 0.09 against RootX 0.09, instead of stacking a
            // further 0.09 on driving's −0.08.
            FatalFightPose impact = driving;
            impact.RootX = 0.09f;
            impact.LFoot.X = stance.LFoot.X - 0.09f;
            impact.RFoot.X = stance.RFoot.X - 0.09f;
            impact.PelvisY -= 0.012f;
            impact.PelvisYaw = 4f;
            impact.PelvisPitch = 20f;
            impact.ChestYaw = -26f;
            impact.ChestPitch = 26f;
            impact.RArmFwd = 62f;
            impact.RArmOut = -24f;
            impact.RElbow = 36f;
            impact.LArmFwd = 16f;
            impact.LElbow = 110f;
            impact.HeadYaw = 16f;
            impact.HeadPitch = 2f;
            impact.RFootPitch = 30f;

            // settle lies 45% of the way from impact back to stance.
            FatalFightPose settle = FatalFightPose.Lerp(impact, stance, 0.45f);
            FatalFightPose guard = stance;
            guard.PelvisY -= 0.012f;
            guard.RArmFwd = 32f;
            guard.RElbow = 104f;
            guard.HeadPitch -= 3f;

            // Keys fall on ticks 0, 1, 3, 5, 7, 9, 11 and 12. Arm hurt boxes come from the driving
            // and impact skeletons, Recover is marked with the impact key at 7, and the clip runs
            // two ticks past its last key to 14.
            FatalFightClip clip = new Cb("HeavyPunch", false, body)
                .K(0, stance)
                .K(1, load)
                .K(3, windup)
                .K(5, driving)
                .HitFist(true, 0.100f, 0.090f)
                .HurtArm(true)
                .K(7, impact)
                .HurtArm(true)
                .K(9, settle)
                .K(11, guard)
                .K(12, stance)
                .Ev(FatalFightClipEvent.Active, 5)
                .Ev(FatalFightClipEvent.Recover, 7)
                .End(14);
            return clip;
        }

        /// <summary>
        /// A left-leg front kick. The foot target rises to 0.30 in load and 0.50 in strike, and
        /// Reach pulls the strike target back until the leg solver can place the foot exactly.
        /// </summary>
        private static FatalFightClip BuildLightKick(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose load = stance;
            load.RootX = -0.03f;
            load.RFoot.X += 0.03f;
            // A foot target is written as a whole vector, so it also replaces the stance foot's Z
            // (0.11 becomes 0.09).
            load.LFoot = V(0.34f, 0.30f, 0.09f);
            load.LFootPitch = -10f;
            load.PelvisPitch = 2f;
            load.ChestPitch = 5f;
            load.LArmFwd = 44f;
            load.LArmOut = 38f;
            load.LElbow = 90f;
            load.RArmFwd = 42f;
            load.RElbow = 104f;
            load.HeadPitch = -14f;

            FatalFightPose strike = stance;
            strike.RootX = -0.05f;
            strike.RFoot.X += 0.05f;
            strike.LFoot = V(0.84f, 0.50f, 0.08f);
            strike.LFootPitch = -30f;
            strike.PelvisPitch = -10f;
            strike.PelvisYaw = 22f;
            strike.ChestPitch = 3f;
            strike.HeadPitch = -6f;
            strike.LArmFwd = 30f;
            strike.LArmOut = 46f;
            strike.LElbow = 70f;
            strike.RArmFwd = 50f;
            strike.RArmOut = 22f;
            strike.RElbow = 92f;
            // Reach lowers the solver's foot error below 1e-5, so the key, the foot hit box and
            // the leg hurt box taken from this skeleton all use a foot the leg actually reaches.
            strike = Reach(strike, body, false);

            // follow copies load rather than stance, so it keeps load's arm, pelvis and head
            // values and only lowers the foot.
            FatalFightPose follow = load;
            follow.LFoot = V(0.40f, 0.26f, 0.09f);
            follow.LFootPitch = 0f;

            FatalFightPose recover = stance;
            recover.PelvisY -= 0.022f;
            recover.ChestPitch += 3f;
            recover.HeadPitch += 4f;

            // HurtLeg after the load key gives the chambered leg its own hurt box at tick 1,
            // before any hit exists. The strike key at tick 2 takes both the foot hit box and a
            // leg hurt box, and Step at tick 5 falls on the recover key.
            FatalFightClip clip = new Cb("LightKick", false, body)
                .K(0, stance)
                .K(1, load)
                .HurtLeg(false)
                .K(2, strike)
                .HitFoot(false, 0.070f)
                .HurtLeg(false)
                .K(4, follow)
                .HurtLeg(false)
                .K(5, recover)
                .K(7, stance)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4)
                .Ev(FatalFightClipEvent.Step, 5)
                .End(9);
            return clip;
        }

        /// <summary>
        /// lx and rx keep the stance foot X values, so each later shift is written from stance
        /// instead of stacking on the pose it copies.
        /// </summary>
        private static FatalFightClip BuildHeavyKick(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            float lx = stance.LFoot.X;
            float rx = stance.RFoot.X;

            FatalFightPose load = stance;
            load.RootX = 0.04f;
            load.LFoot.X = lx - 0.04f;
            load.RFoot.X = rx - 0.04f;
            load.RFootPitch = 35f;
            load.PelvisYaw = 24f;
            load.ChestYaw = 4f;
            load.LArmOut = 34f;
            load.RArmOut = 26f;

            FatalFightPose pull = stance;
            pull.RootX = 0.08f;
            pull.LFoot.X = lx - 0.08f;
            pull.LFootOut = 34f;
            // pull lifts the right foot to 0.46 and sets PelvisY to an absolute 0.82, which is
            // 0.03 above stance's 0.79.
            pull.RFoot = V(0.14f, 0.46f, -0.06f);
            pull.RFootPitch = 10f;
            pull.PelvisY = 0.82f;
            pull.PelvisYaw = 16f;
            pull.PelvisPitch = -6f;
            pull.ChestPitch = 4f;
            pull.RArmFwd = -10f;
            pull.RArmOut = 30f;
            pull.RElbow = 50f;
            pull.LArmFwd = 64f;
            pull.LArmOut = 36f;
            pull.LElbow = 60f;
            pull.HeadPitch = -12f;

            // strike copies pull and pushes the right foot target to 0.68 forward and 1.18 high
            // before Reach trims it.
            FatalFightPose strike = pull;
            strike.RootX = 0.10f;
            strike.LFoot.X = lx - 0.10f;
            strike.RFoot = V(0.68f, 1.18f, -0.05f);
            strike.RFootPitch = -20f;
            strike.PelvisY = 0.84f;
            strike.PelvisPitch = -26f;
            strike.AbdomenPitch = -2f;
            strike.ChestPitch = -2f;
            strike.HeadPitch = 14f;
            strike.RArmFwd = -26f;
            strike.RArmOut = 40f;
            strike.RElbow = 30f;
            strike.LArmFwd = 40f;
            strike.LArmOut = 50f;
            strike.LElbow = 50f;
            strike = Reach(strike, body, true);

            // recover is taken from pull, not strike, so it keeps pull's pelvis height and arms
            // and only lowers the foot to 0.42.
            FatalFightPose recover = pull;
            recover.RootX = 0.07f;
            recover.LFoot.X = lx - 0.07f;
            recover.RFoot = V(0.30f, 0.42f, -0.06f);
            recover.PelvisPitch = -8f;

            FatalFightPose settle = stance;
            settle.RootX = 0.03f;
            settle.LFoot.X = lx - 0.03f;
            settle.RFoot.X = rx - 0.03f;
            settle.PelvisY -= 0.03f;
            settle.ChestPitch += 4f;
            settle.HeadPitch += 4f;
            settle.RArmFwd = 30f;

            // The only linear key, at tick 10, blends settle halfway to stance, and a held stance
            // follows at 12. Active 4, Recover 6 and Step 8 line up with the strike, recover and
            // settle keys.
            FatalFightClip clip = new Cb("HeavyKick", false, body)
                .K(0, stance)
                .K(1, load)
                .K(2, pull)
                .HurtLeg(true)
                .K(4, strike)
                .HitFoot(true, 0.080f)
                .HurtLeg(true)
                .K(6, recover)
                .HurtLeg(true)
                .K(8, settle)
                .L(SlotCount, FatalFightPose.Lerp(settle, stance, 0.5f))
                .K(12, stance)
                .Ev(FatalFightClipEvent.Active, 4)
                .Ev(FatalFightClipEvent.Recover, 6)
                .Ev(FatalFightClipEvent.Step, 8)
                .End(13);
            return clip;
        }

        /// <summary>
        /// A crouching uppercut. The pelvis climbs through 0.47, 0.62, 0.74 and 0.76 across load,
        /// windup, strike and follow, while the right arm swings from −16° to 148°. The hit box
        /// comes from the strike key at tick 4.
        /// </summary>
        private static FatalFightClip BuildCrouchHeavyPunch(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose load = crouch;
            load.PelvisY = 0.47f;
            load.PelvisYaw = 44f;
            load.ChestYaw = 22f;
            load.ChestPitch = 20f;
            load.RArmFwd = -16f;
            load.RArmOut = 24f;
            load.RElbow = 80f;
            load.LArmFwd = 50f;
            load.LElbow = 80f;
            load.HeadPitch = -20f;
            load.HeadYaw = -60f;

            FatalFightPose windup = crouch;
            windup.PelvisY = 0.62f;
            windup.PelvisYaw = 22f;
            windup.ChestYaw = 0f;
            windup.ChestPitch = 6f;
            windup.RArmFwd = 70f;
            windup.RArmOut = 18f;
            windup.RElbow = 70f;
            windup.LArmFwd = 30f;
            windup.LElbow = 110f;
            windup.HeadYaw = -20f;
            windup.RootX = 0.03f;
            windup.LFoot.X -= 0.03f;
            windup.RFoot.X -= 0.03f;

            FatalFightPose strike = crouch;
            strike.PelvisY = 0.74f;
            strike.PelvisYaw = 10f;
            strike.PelvisPitch = 2f;
            strike.AbdomenPitch = 0f;
            strike.ChestYaw = -12f;
            strike.ChestPitch = -10f;
            strike.RArmFwd = 136f;
            strike.RArmOut = 14f;
            strike.RElbow = 34f;
            strike.RWrist = 0f;
            strike.LArmFwd = 20f;
            strike.LElbow = 120f;
            strike.HeadYaw = 0f;
            strike.HeadPitch = -24f;
            strike.RootX = 0.05f;
            strike.LFoot.X -= 0.05f;
            strike.RFoot.X -= 0.05f;
            strike.RFootPitch = 30f;

            // follow carries strike further (arm 148°, pelvis 0.76) and keeps strike's root shift
            // and foot placement.
            FatalFightPose follow = strike;
            follow.RArmFwd = 148f;
            follow.RElbow = 40f;
            follow.ChestPitch = -14f;
            follow.PelvisY = 0.76f;
            follow.HeadPitch = -28f;

            // Recovery passes through a halfway blend at tick 8 and returns to the crouch at tick
            // 10, two ticks before the end at 12.
            FatalFightClip clip = new Cb("CrouchHeavyPunch", false, body)
                .K(0, crouch)
                .K(1, load)
                .K(3, windup)
                .K(4, strike)
                .HitFist(true, 0.100f, 0.100f)
                .HurtArm(true)
                .K(6, follow)
                .HurtArm(true)
                .K(8, FatalFightPose.Lerp(follow, crouch, 0.5f))
                .K(SlotCount, crouch)
                .Ev(FatalFightClipEvent.Active, 4)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(12);
            return clip;
        }

        /// <summary>
        /// A low left-foot kick that keeps the foot within 0.07 to 0.12 of the floor. Reach trims
        /// the 0.80 strike target, and the hit box and the Active, CancelOpen and Recover events
        /// follow the same 2 and 4 ticks as the light punch.
        /// </summary>
        private static FatalFightClip BuildCrouchLightKick(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose load = crouch;
            load.LFoot = V(0.40f, 0.09f, 0.12f);
            load.PelvisPitch = 16f;
            load.RootX = -0.02f;
            load.RFoot.X += 0.02f;

            FatalFightPose strike = crouch;
            strike.LFoot = V(0.80f, 0.10f, 0.10f);
            strike.LFootPitch = 15f;
            strike.PelvisPitch = 12f;
            strike.PelvisYaw = 24f;
            strike.ChestPitch = 10f;
            strike.RootX = -0.03f;
            strike.RFoot.X += 0.03f;
            strike.LArmFwd = 40f;
            strike.RArmFwd = 42f;
            strike = Reach(strike, body, false);

            // recover copies load and sets the foot slightly further out, at 0.44.
            FatalFightPose recover = load;
            recover.LFoot = V(0.44f, 0.07f, 0.12f);

            FatalFightClip clip = new Cb("CrouchLightKick", false, body)
                .K(0, crouch)
                .K(1, load)
                .K(2, strike)
                .HitFoot(false, 0.060f)
                .HurtLeg(false)
                .K(4, recover)
                .HurtLeg(false)
                .K(5, crouch)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(7);
            return clip;
        }

        /// <summary>
        /// A right-leg sweep. load draws the foot behind the body (−0.36), chamber brings it under
        /// the body, and pull and strike swing it out to 0.84 and 0.80, each trimmed by Reach. The
        /// hit box comes from pull at tick 4, not from the strike key at 6.
        /// </summary>
        private static FatalFightClip BuildCrouchHeavyKick(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);

            FatalFightPose load = crouch;
            load.PelvisY = 0.46f;
            load.PelvisYaw = 34f;
            load.PelvisPitch = 24f;
            load.ChestPitch = 18f;
            load.ChestYaw = 8f;
            load.LArmFwd = 40f;
            load.LArmOut = 20f;
            load.LElbow = 10f;
            load.RArmFwd = 0f;
            load.RArmOut = 40f;
            load.RElbow = 30f;
            load.RFoot = V(-0.36f, 0.05f, -0.17f);
            load.RFootPitch = 10f;
            load.HeadPitch = -20f;

            FatalFightPose chamber = load;
            chamber.PelvisY = 0.40f;
            chamber.PelvisYaw = 0f;
            chamber.ChestYaw = 16f;
            chamber.RFoot = V(0.10f, 0.08f, -0.20f);
            chamber.RFootPitch = 0f;

            FatalFightPose pull = chamber;
            pull.PelvisY = 0.36f;
            pull.PelvisYaw = -30f;
            pull.PelvisPitch = 24f;
            pull.AbdomenYaw = 6f;
            pull.ChestYaw = 22f;
            pull.ChestPitch = 22f;
            pull.RFoot = V(0.84f, 0.07f, -0.02f);
            pull.RFootOut = -30f;
            pull.LKneeOut = 30f;
            pull.LFootOut = 40f;
            pull.LArmFwd = 50f;
            pull.LArmOut = 30f;
            pull.LElbow = 10f;
            pull.RArmFwd = -30f;
            pull.RArmOut = 50f;
            pull.RElbow = 20f;
            pull.HeadPitch = -24f;
            pull = Reach(pull, body, true);

            FatalFightPose strike = pull;
            strike.PelvisYaw = -40f;
            strike.ChestYaw = 26f;
            strike.RFoot = V(0.80f, 0.07f, 0.12f);
            strike = Reach(strike, body, true);

            // recover is taken from chamber, bringing the foot back under the body at X 0 with the
            // pelvis at 0.44.
            FatalFightPose recover = chamber;
            recover.PelvisY = 0.44f;
            recover.RFoot = V(0f, 0.07f, -0.18f);

            // Leg hurt boxes go with chamber, pull and strike. Active 4 and Recover 6 fall on pull
            // and strike, and the return to the crouch at tick 10 leaves two ticks before the end
            // at 12.
            FatalFightClip clip = new Cb("CrouchHeavyKick", false, body)
                .K(0, crouch)
                .K(1, load)
                .K(3, chamber)
                .HurtLeg(true)
                .K(4, pull)
                .HitFoot(true, 0.070f)
                .HurtLeg(true)
                .K(6, strike)
                .HurtLeg(true)
                .K(8, recover)
                .K(SlotCount, crouch)
                .Ev(FatalFightClipEvent.Active, 4)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(12);
            return clip;
        }

        /// <summary>
        /// The jump attacks start from AirPose. In the light punch, load is already the extended
        /// punch, so the hit box, a hurt box and Active all sit at tick 1, followed by a halfway
        /// blend back at 4.
        /// </summary>
        private static FatalFightClip BuildJumpLightPunch(FatalFightBody body)
        {
            FatalFightPose air = AirPose(body);
            FatalFightPose load = air;
            load.PelvisYaw = 34f;
            load.ChestYaw = 22f;
            load.ChestPitch = 18f;
            load.HeadYaw = -50f;
            load.HeadPitch = -6f;
            load.LArmFwd = 70f;
            load.LArmOut = 48f;
            load.LElbow = 6f;
            load.LWrist = 0f;
            load.RArmFwd = 30f;
            load.RElbow = 110f;
            FatalFightClip clip = new Cb("JumpLightPunch", false, body)
                .K(0, air)
                .K(1, load)
                .HitFist(false, 0.080f, 0.080f)
                .HurtArm(false)
                .K(4, FatalFightPose.Lerp(load, air, 0.5f))
                .K(6, air)
                .Ev(FatalFightClipEvent.Active, 1)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(8);
            return clip;
        }

        /// <summary>
        /// A two-fisted hammer blow. load raises both arms to about 170°, and drive brings them
        /// down to about 113° with the elbows nearly straight.
        /// </summary>
        private static FatalFightClip BuildJumpHeavyPunch(FatalFightBody body)
        {
            FatalFightPose air = AirPose(body);
            FatalFightPose load = air;
            load.PelvisYaw = 16f;
            load.ChestYaw = -6f;
            load.ChestPitch = -12f;
            load.HeadPitch = -18f;
            load.HeadYaw = -14f;
            load.RArmFwd = 170f;
            load.RArmOut = 0f;
            load.RElbow = 50f;
            load.LArmFwd = 168f;
            load.LArmOut = 6f;
            load.LElbow = 54f;
            FatalFightPose drive = air;
            drive.PelvisYaw = 16f;
            drive.ChestYaw = -6f;
            drive.ChestPitch = 30f;
            drive.AbdomenPitch = 8f;
            drive.HeadYaw = -14f;
            drive.HeadPitch = 0f;
            drive.RArmFwd = 112f;
            drive.RArmOut = -6f;
            drive.RElbow = 10f;
            drive.LArmFwd = 114f;
            drive.LArmOut = 20f;
            drive.LElbow = 10f;
            FatalFightPose follow = drive;
            follow.RArmFwd = 90f;
            follow.LArmFwd = 94f;
            follow.ChestPitch = 34f;
            // HitFists makes one box covering both fists of the drive skeleton at tick 3, and each
            // arm then gets its own hurt box from that same skeleton.
            FatalFightClip clip = new Cb("JumpHeavyPunch", false, body)
                .K(0, air)
                .K(1, load)
                .K(3, drive)
                .HitFists(0.090f)
                .HurtArm(true)
                .HurtArm(false)
                .K(6, follow)
                .K(8, FatalFightPose.Lerp(follow, air, 0.5f))
                .K(9, air)
                .Ev(FatalFightClipEvent.Active, 3)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(10);
            return clip;
        }

        /// <summary>
        /// load holds the extended left leg at 0.76 forward and is trimmed by Reach. The key named
        /// strike pulls the foot back to 0.30 after the hit, which comes from the load key at tick
        /// 1.
        /// </summary>
        private static FatalFightClip BuildJumpLightKick(FatalFightBody body)
        {
            FatalFightPose air = AirPose(body);

            FatalFightPose load = air;
            load.LFoot = V(0.76f, 0.14f, 0.10f);
            load.LFootPitch = 20f;
            load.PelvisPitch = -14f;
            load.PelvisYaw = 22f;
            load.RFoot = V(-0.02f, 0.42f, -0.13f);
            load.LArmFwd = 40f;
            load.LArmOut = 54f;
            load.RArmFwd = 10f;
            load.RArmOut = 40f;
            load = Reach(load, body, false);
            FatalFightPose strike = air;
            strike.LFoot = V(0.30f, 0.30f, 0.10f);
            FatalFightClip clip = new Cb("JumpLightKick", false, body)
                .K(0, air)
                .K(1, load)
                .HitFoot(false, 0.070f)
                .HurtLeg(false)
                .K(4, strike)
                .HurtLeg(false)
                .K(6, air)
                .Ev(FatalFightClipEvent.Active, 1)
                .Ev(FatalFightClipEvent.Recover, 4)
                .End(8);
            return clip;
        }

        /// <summary>
        /// A right-leg jumping kick. The hit box comes from strike at tick 2, after Reach trims the
        /// 0.86 target, and leg hurt boxes come from load, strike and pull.
        /// </summary>
        private static FatalFightClip BuildJumpHeavyKick(FatalFightBody body)
        {
            FatalFightPose air = AirPose(body);

            FatalFightPose load = air;
            load.RFoot = V(0.16f, 0.48f, -0.08f);
            load.PelvisPitch = -4f;
            load.RArmFwd = 0f;
            load.LArmFwd = 70f;
            FatalFightPose strike = air;
            strike.RFoot = V(0.86f, 0.36f, -0.06f);
            strike.RFootPitch = -15f;
            strike.PelvisPitch = -24f;
            strike.ChestPitch = -4f;
            strike.HeadPitch = 10f;
            strike.LFoot = V(0.10f, 0.26f, 0.10f);
            strike.RArmFwd = -20f;
            strike.RArmOut = 50f;
            strike.RElbow = 40f;
            strike.LArmFwd = 50f;
            strike.LArmOut = 60f;
            strike.LElbow = 50f;
            strike = Reach(strike, body, true);
            FatalFightPose pull = air;
            pull.RFoot = V(0.30f, 0.38f, -0.08f);
            pull.PelvisPitch = -6f;
            FatalFightClip clip = new Cb("JumpHeavyKick", false, body)
                .K(0, air)
                .K(1, load)
                .HurtLeg(true)
                .K(2, strike)
                .HitFoot(true, 0.080f)
                .HurtLeg(true)
                .K(6, pull)
                .HurtLeg(true)
                .K(8, FatalFightPose.Lerp(pull, air, 0.5f))
                .K(9, air)
                .Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.Recover, 6)
                .End(10);
            return clip;
        }

        /// <summary>
        /// A two-handed throw. A reaching windup grabs at tick 1, the arms go overhead through
        /// brace, overhead, peak and levered, and then the body drives forward during victim and
        /// handoff before release.
        /// </summary>
        private static FatalFightClip BuildThrow(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            float lx = stance.LFoot.X;
            float rx = stance.RFoot.X;

            FatalFightPose windup = stance;
            windup.RootX = 0.05f;
            windup.LFoot.X = lx - 0.05f;
            windup.RFoot.X = rx - 0.05f;
            windup.PelvisPitch = 16f;
            windup.ChestPitch = 12f;
            windup.ChestYaw = -4f;
            windup.RArmFwd = 96f;
            windup.RArmOut = 16f;
            windup.RElbow = 40f;
            windup.LArmFwd = 100f;
            windup.LArmOut = 34f;
            windup.LElbow = 44f;
            windup.HeadPitch = -16f;
            windup.HeadYaw = -28f;

            FatalFightPose load = windup;
            load.RootX = 0.06f;
            load.LFoot.X = lx - 0.06f;
            load.RFoot.X = rx - 0.06f;
            load.PelvisY = 0.76f;
            load.PelvisYaw = 22f;
            load.ChestYaw = -8f;
            load.ChestPitch = 14f;
            load.RArmFwd = 88f;
            load.RArmOut = 28f;
            load.RElbow = 92f;
            load.LArmFwd = 90f;
            load.LArmOut = 40f;
            load.LElbow = 96f;
            load.HeadPitch = -10f;
            load.HeadYaw = -14f;

            FatalFightPose impact = load;
            impact.PelvisY = 0.71f;
            impact.PelvisPitch = 20f;
            impact.HeadPitch = -2f;

            FatalFightPose brace = load;
            brace.RootX = 0.04f;
            brace.LFoot.X = lx - 0.04f;
            brace.RFoot.X = rx - 0.04f;
            brace.PelvisY = 0.80f;
            brace.PelvisPitch = 4f;
            brace.AbdomenPitch = 0f;
            brace.ChestPitch = -6f;
            brace.RArmFwd = 100f;
            brace.RElbow = 70f;
            brace.LArmFwd = 104f;
            brace.LElbow = 66f;
            brace.HeadPitch = -24f;

            FatalFightPose overhead = brace;
            overhead.PelvisY = 0.83f;
            overhead.PelvisPitch = 0f;
            overhead.ChestPitch = -8f;
            overhead.RArmFwd = 132f;
            overhead.RElbow = 50f;
            overhead.LArmFwd = 136f;
            overhead.LElbow = 48f;
            overhead.HeadPitch = -30f;

            FatalFightPose peak = overhead;
            peak.PelvisY = 0.84f;
            peak.ChestPitch = -10f;
            peak.RArmFwd = 160f;
            peak.RElbow = 26f;
            peak.LArmFwd = 162f;
            peak.LElbow = 24f;

            FatalFightPose levered = peak;
            levered.PelvisPitch = -2f;
            levered.RArmFwd = 172f;
            levered.RArmOut = 12f;
            levered.RElbow = 12f;
            levered.LArmFwd = 174f;
            levered.LArmOut = 22f;
            levered.LElbow = 12f;
            levered.HeadPitch = -34f;

            FatalFightPose settling = levered;
            settling.PelvisY = 0.83f;
            settling.RElbow = 18f;
            settling.LElbow = 18f;
            settling.HeadPitch = -30f;

            // The left foot steps 0.20 forward in world terms while the root moves 0.14, written
            // as lx + 0.20 − 0.14. handoff widens this to a 0.24 step with the root at 0.28.
            FatalFightPose victim = levered;
            victim.RootX = 0.14f;
            victim.LFoot.X = lx + 0.20f - 0.14f;
            victim.RFoot.X = rx - 0.14f;
            victim.RFootPitch = 20f;
            victim.PelvisY = 0.80f;
            victim.PelvisPitch = 18f;
            victim.ChestPitch = 14f;
            victim.RArmFwd = 120f;
            victim.RElbow = 20f;
            victim.LArmFwd = 124f;
            victim.LElbow = 20f;
            victim.HeadPitch = -10f;

            FatalFightPose handoff = victim;
            handoff.RootX = 0.28f;
            handoff.LFoot.X = lx + 0.24f - 0.28f;
            handoff.RFoot.X = rx - 0.28f;
            handoff.RFootPitch = 30f;
            handoff.PelvisY = 0.54f;
            handoff.PelvisPitch = 36f;
            handoff.AbdomenPitch = 10f;
            handoff.ChestPitch = 24f;
            handoff.RArmFwd = 96f;
            handoff.RArmOut = 10f;
            handoff.RElbow = 16f;
            handoff.LArmFwd = 100f;
            handoff.LArmOut = 28f;
            handoff.LElbow = 18f;
            handoff.HeadPitch = 4f;

            // release blends halfway toward stance, then resets both foot X values, RootX and the
            // rear foot pitch to stance values, so the step finishes fully planted.
            FatalFightPose release = FatalFightPose.Lerp(handoff, stance, 0.5f);
            release.LFoot.X = lx;
            release.RFoot.X = rx;
            release.RootX = 0f;
            release.RFootPitch = 0f;

            // The throw's hit box is fixed, spanning X 0.25 to 0.9 and Y 0.55 to 1.35, and sits on
            // the windup key at tick 0, where Active is marked. Grab is at tick 1 and Release at
            // tick 10 with the handoff key. The clip's 14 ticks match the 14 entries of each
            // ThrowVictim table.
            FatalFightClip clip = new Cb("Throw", false, body)
                .K(0, windup)
                .HitBox(0.25f, 0.55f, 0.9f, 1.35f)
                .HurtArm(true).HurtArm(false)
                .K(1, load)
                .K(3, impact)
                .K(4, brace)
                .K(5, overhead)
                .K(6, peak)
                .K(7, levered)
                .K(8, settling)
                .K(9, victim)
                .K(SlotCount, handoff)
                .K(12, release)
                .K(13, stance)
                .Ev(FatalFightClipEvent.Active, 0)
                .Ev(FatalFightClipEvent.Grab, 1)
                .Ev(FatalFightClipEvent.Release, 10)
                .Ev(FatalFightClipEvent.Recover, 12)
                .End(14);
            return clip;
        }

        // --- planted movement ------------------------------------

        private static FatalFightPose Travel(FatalFightPose p, int tick, float speed, float distance,
            float lw, float liftL, float rw, float liftR)
        {
            p = At(p, distance, tick, speed);
            p.LFoot = V(lw - distance, liftL, p.LFoot.Z);
            p.RFoot = V(rw - distance, liftR, p.RFoot.Z);
            return p;
        }

        /// <summary>
        /// Keys the travelled pose as a held key and returns the builder, so a hit box can be
        /// chained onto that same key.
        /// </summary>
        private static Cb Tr(Cb cb, int tick, FatalFightPose p, float speed, float distance,
            float lw, float liftL, float rw, float liftR)
        {
            return cb.K(tick, Travel(p, tick, speed, distance, lw, liftL, rw, liftR));
        }

        /// <summary>
        /// A shoulder charge covering RamChargeTravel in RamChargeTicks. speed is the steady rate,
        /// 1.965 × 20 / 15 = 2.62. The poses differ mainly in pelvis height, foot pitch and
        /// right-arm swing, and Tr places them along the path.
        /// </summary>
        private static FatalFightClip BuildRamCharge(FatalFightBody body)
        {
            float speed = 1.965f;
            FatalFightPose stance = Stance(body);
            float lx = stance.LFoot.X;
            float rx = stance.RFoot.X;
            float distance = RamChargeTravel;

            FatalFightPose round = stance;
            round.PelvisY = 0.70f;
            round.PelvisYaw = 46f;
            round.PelvisPitch = 34f;
            round.AbdomenYaw = 4f;
            round.ChestYaw = 22f;
            round.ChestPitch = 14f;
            round.ChestRoll = -6f;
            round.HeadYaw = -70f;
            round.HeadPitch = -30f;
            round.LArmFwd = 30f;
            round.LArmOut = 6f;
            round.LElbow = 112f;
            round.RArmFwd = -10f;
            round.RArmOut = 30f;
            round.RElbow = 80f;
            round.LFootOut = 0f;
            round.RFootOut = 10f;

            FatalFightPose shoulder = round;
            shoulder.PelvisY = 0.64f;
            shoulder.PelvisPitch = 28f;
            shoulder.HeadPitch = -16f;
            shoulder.RArmFwd = -24f;
            // shoulder puts back the stance foot turn-out that round had set to 0 and 10.
            shoulder.LFootOut = stance.LFootOut;
            shoulder.RFootOut = stance.RFootOut;

            FatalFightPose recoil = shoulder;
            recoil.PelvisY = 0.62f;
            recoil.PelvisPitch = 24f;

            FatalFightPose drive = round;
            drive.PelvisY = 0.72f;
            drive.PelvisPitch = 40f;
            drive.RFootPitch = 50f;
            drive.RArmFwd = 30f;

            FatalFightPose light = round;
            light.LFootPitch = 40f;
            light.RArmFwd = 40f;

            FatalFightPose strike = round;
            strike.PelvisY = 0.66f;
            strike.RArmFwd = -30f;

            FatalFightPose drain = round;
            drain.PelvisY = 0.72f;
            drain.RArmFwd = 20f;

            FatalFightPose done = round;
            done.PelvisY = 0.66f;
            done.RFootPitch = 40f;
            done.RArmFwd = -30f;

            FatalFightPose mark = round;
            mark.PelvisY = 0.72f;
            mark.RArmFwd = 24f;

            FatalFightPose midspin = round;
            midspin.PelvisY = 0.66f;
            midspin.LFootPitch = 40f;
            midspin.RArmFwd = -24f;

            FatalFightPose resume = round;
            resume.PelvisY = 0.64f;
            resume.PelvisPitch = 38f;
            resume.ChestPitch = 18f;
            resume.HeadPitch = -26f;
            resume.RArmFwd = -34f;
            resume.RArmOut = 36f;

            FatalFightPose settleLoad = stance;
            settleLoad.PelvisY = 0.70f;
            settleLoad.PelvisYaw = 34f;
            settleLoad.PelvisPitch = 10f;
            settleLoad.ChestYaw = 10f;
            settleLoad.ChestPitch = 2f;
            settleLoad.HeadPitch = -6f;
            settleLoad.LArmFwd = 50f;
            settleLoad.LArmOut = 50f;
            settleLoad.LElbow = 40f;
            settleLoad.RArmFwd = 30f;
            settleLoad.RArmOut = 48f;
            settleLoad.RElbow = 40f;
            settleLoad.LFootPitch = -14f;

            FatalFightPose settleUp = settleLoad;
            settleUp.LFootPitch = 0f;
            settleUp.PelvisY = 0.72f;
            settleUp.ChestPitch = 6f;

            FatalFightPose guard = stance;
            guard.PelvisY = 0.76f;
            guard.ChestPitch = 14f;
            guard.HeadPitch = -16f;

            Cb cb = new Cb("RamCharge", false, body);
            // Distances go from 0, through a −0.04 pull-back at tick 3, to 2.60 at tick 15 and the
            // full travel from tick 16. In between, the feet alternate: one stays at a fixed lw or
            // rw while the other lifts and moves ahead.
            Tr(cb, 0, stance, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 1, shoulder, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 2, shoulder, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 3, recoil, speed, -0.040f, lx, 0f, rx, 0f);
            Tr(cb, 4, drive, speed, 0.020f, lx, 0f, rx, 0f);
            Tr(cb, 5, light, speed, 0.200f, lx, 0f, 0.200f, 0.16f);
            // Tick 6 worked through: RootX = 0.5 − 1.965 × 6 / 15 = −0.286; the left foot is at
            // 0.30 − 0.5 = −0.20 and lifted 0.18; the right foot is at 0.70 − 0.5 = 0.20 on the
            // floor. Shoulder hit boxes start here with Active at 6 and continue through tick 11.
            Tr(cb, 6, strike, speed, 0.500f, 0.30f, 0.18f, 0.70f, 0f).HitShoulder(0.10f);
            Tr(cb, 7, drain, speed, 0.840f, 0.92f, 0.20f, 0.70f, 0f).HitShoulder(0.10f);
            Tr(cb, 8, done, speed, 1.180f, 1.40f, 0f, 0.70f, 0f).HitShoulder(0.10f);
            Tr(cb, 9, mark, speed, 1.520f, 1.40f, 0f, 1.60f, 0.20f).HitShoulder(0.10f);
            Tr(cb, 10, midspin, speed, 1.860f, 1.40f, 0f, 2.10f, 0f).HitShoulder(0.10f);
            // The last shoulder hit box, at tick 11, uses a slightly wider margin of 0.11.
            Tr(cb, 11, resume, speed, 2.160f, 2.480f, 0.06f, 2.10f, 0f).HitShoulder(0.11f);
            // From here the left foot is planted at the travel distance. From tick 14 the right
            // foot lands at distance + rx, its stance offset from that end point.
            Tr(cb, 12, settleLoad, speed, 2.400f, distance, 0f, 2.10f, 0f);
            Tr(cb, 13, settleUp, speed, 2.520f, distance, 0f, 2.240f, 0.05f);
            Tr(cb, 14, guard, speed, 2.580f, distance, 0f, distance + rx, 0f);
            Tr(cb, 15, guard, speed, 2.600f, distance, 0f, distance + rx, 0f);
            // Ticks 16 to 19 hold stance at the full distance with both feet at their stance
            // offsets. At tick 19, RootX = 2.62 − 1.965 × 19 / 15 ≈ 0.131.
            Tr(cb, 16, stance, speed, distance, distance + lx, 0.05f, distance + rx, 0f);
            Tr(cb, 17, stance, speed, distance, distance + lx, 0f, distance + rx, 0f);
            Tr(cb, 18, stance, speed, distance, distance + lx, 0f, distance + rx, 0f);
            Tr(cb, 19, stance, speed, distance, distance + lx, 0f, distance + rx, 0f);
            // Step is marked at ticks 6, 8, 10 and 12, each a tick where a foot that was lifted on
            // the previous key comes back to 0.
            cb.Ev(FatalFightClipEvent.Active, 6)
              .Ev(FatalFightClipEvent.Recover, 12)
              .Ev(FatalFightClipEvent.Step, 6)
              .Ev(FatalFightClipEvent.Step, 8)
              .Ev(FatalFightClipEvent.Step, 10)
              .Ev(FatalFightClipEvent.Step, 12)
              .End(RamChargeTicks);
            // The speed is set on the finished clip after End. Keep it equal to the speed passed
            // to every Tr call above.
            return cb.Clip.WithSpeed(speed);
        }

        /// <summary>
        /// A leaping two-handed stomp. The arms go up through set and wind, takeoff comes at tick
        /// 4, RootY carries the arc over ticks 5 to 8, landing at tick 9 reaches the full
        /// QuakeStompTravel, and recovery returns to stance. speed gives 0.55 × 18 / 15 = 0.66,
        /// equal to the travel.
        /// </summary>
        private static FatalFightClip BuildQuakeStomp(FatalFightBody body)
        {
            float speed = 0.55f;
            FatalFightPose stance = Stance(body);
            float lx = stance.LFoot.X;
            float rx = stance.RFoot.X;
            float distance = QuakeStompTravel;
            FatalFightPose set = stance;
            set.PelvisY = 0.64f;
            set.PelvisPitch = 12f;
            set.ChestYaw = -8f;
            set.ChestPitch = 2f;
            set.HeadPitch = -20f;
            set.HeadYaw = -24f;
            set.RArmFwd = 150f;
            set.RArmOut = 30f;
            set.RElbow = 70f;
            set.LArmFwd = 156f;
            set.LArmOut = 34f;
            set.LElbow = 66f;
            set.LKneeOut = 22f;
            set.RKneeOut = 22f;
            FatalFightPose wind = set;
            wind.PelvisY = 0.60f;
            wind.PelvisPitch = 16f;
            wind.RElbow = 80f;
            wind.LElbow = 76f;
            FatalFightPose slam = set;
            slam.PelvisY = 0.90f;
            slam.PelvisPitch = 4f;
            slam.LFootPitch = 45f;
            slam.RFootPitch = 45f;
            slam.RArmFwd = 165f;
            slam.RElbow = 30f;
            slam.LArmFwd = 166f;
            slam.LElbow = 32f;
            FatalFightPose slamLow = slam;
            slamLow.PelvisY = 0.84f;
            slamLow.LFootPitch = 20f;
            slamLow.RFootPitch = 25f;
            FatalFightPose rally = slamLow;
            rally.PelvisPitch = 8f;
            rally.RArmFwd = 170f;
            rally.RElbow = 40f;
            rally.LArmFwd = 172f;
            rally.LElbow = 42f;
            FatalFightPose release = slamLow;
            release.PelvisY = 0.86f;
            release.RArmFwd = 120f;
            release.LArmFwd = 124f;
            release.HeadPitch = -10f;
            FatalFightPose settle = release;
            settle.PelvisY = 0.88f;
            settle.RArmFwd = 70f;
            settle.LArmFwd = 76f;
            settle.RElbow = 40f;
            settle.LElbow = 40f;
            settle.LFootPitch = 10f;
            settle.RFootPitch = 10f;
            FatalFightPose down = stance;
            down.PelvisY = 0.54f;
            down.PelvisPitch = 24f;
            down.ChestPitch = 22f;
            down.HeadPitch = -4f;
            down.RArmFwd = 88f;
            down.RArmOut = 22f;
            down.RElbow = 12f;
            down.LArmFwd = 94f;
            down.LArmOut = 30f;
            down.LElbow = 12f;
            down.LKneeOut = 24f;
            down.RKneeOut = 24f;
            FatalFightPose low = down;
            low.PelvisY = 0.56f;
            low.ChestPitch = 20f;
            low.HeadPitch = -10f;
            FatalFightPose craft = stance;
            craft.PelvisY = 0.66f;
            craft.ChestPitch = 16f;
            craft.HeadPitch = -16f;
            // raise lies 60% of the way from craft back to stance.
            FatalFightPose raise = FatalFightPose.Lerp(craft, stance, 0.6f);

            // Tr rewrites only RootX and the feet, so the RootY set on these four copies carries
            // into the keys and lifts the whole body by 0.20, 0.30, 0.26 and 0.12 over ticks 5 to
            // 8.
            FatalFightPose crest = slamLow;
            crest.RootY = 0.20f;
            FatalFightPose settleLow = rally;
            settleLow.RootY = 0.30f;
            FatalFightPose descend = release;
            descend.RootY = 0.26f;
            FatalFightPose stretchY = settle;
            stretchY.RootY = 0.12f;

            // The landing foot positions are the stance offsets added to the travelled distance.
            float legLF = distance + lx;
            float legRF = distance + rx;
            Cb cb = new Cb("QuakeStomp", false, body);
            Tr(cb, 0, stance, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 1, set, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 2, set, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 3, wind, speed, 0f, lx, 0f, rx, 0f);
            Tr(cb, 4, slam, speed, 0.020f, lx, 0f, rx, 0f);
            // In the air both feet are lifted, up to 0.32, and the left foot leads the right.
            Tr(cb, 5, crest, speed, 0.150f, 0.45f, 0.20f, 0.030f, 0.24f);
            Tr(cb, 6, settleLow, speed, 0.320f, 0.68f, 0.30f, 0.320f, 0.32f);
            Tr(cb, 7, descend, speed, 0.480f, 0.81f, 0.14f, 0.30f, 0.12f);
            Tr(cb, 8, stretchY, speed, 0.600f, 0.92f, 0.02f, 0.34f, 0.02f);
            // The landing hit box is fixed at X 0.05 to 1.10 and Y 0 to 0.28. It is repeated on
            // the three landing keys at ticks 9, 10 and 11, with Active at 9.
            Tr(cb, 9, down, speed, distance, legLF, 0f, legRF, 0f).HitBox(0.05f, 0f, JumpForwardTravel, 0.28f);
            Tr(cb, 10, low, speed, distance, legLF, 0f, legRF, 0f).HitBox(0.05f, 0f, JumpForwardTravel, 0.28f);
            Tr(cb, 11, down, speed, distance, legLF, 0f, legRF, 0f).HitBox(0.05f, 0f, JumpForwardTravel, 0.28f);
            Tr(cb, 12, craft, speed, distance, legLF, 0f, legRF, 0f);
            Tr(cb, 13, craft, speed, distance, legLF, 0f, legRF, 0f);
            Tr(cb, 14, raise, speed, distance, legLF, 0f, legRF, 0f);
            Tr(cb, 15, raise, speed, distance, legLF, 0f, legRF, 0f);
            Tr(cb, 16, stance, speed, distance, legLF, 0f, legRF, 0f);
            Tr(cb, 17, stance, speed, distance, legLF, 0f, legRF, 0f);
            // TakeOff, Apex and Land mark ticks 4, 6 and 9, bracketing the keys that carry RootY.
            cb.Ev(FatalFightClipEvent.TakeOff, 4)
              .Ev(FatalFightClipEvent.Apex, 6)
              .Ev(FatalFightClipEvent.Land, 9)
              .Ev(FatalFightClipEvent.Active, 9)
              .Ev(FatalFightClipEvent.Recover, 12)
              .End(QuakeStompTicks);
            return cb.Clip.WithSpeed(speed);
        }

        /// <summary>
        /// Registers fourteen movement and guard clips. The three jumps share BuildJump by
        /// direction, and the block and block-hit clips each share a builder through a crouch flag.
        /// </summary>
        private static void AddMoves(FatalFightFighterDef def, FatalFightBody body)
        {
            def.Set(FatalFightMove.Stand, BuildStand(body));
            def.Set(FatalFightMove.WalkForward, BuildWalkForward(body));
            def.Set(FatalFightMove.WalkBack, BuildWalkBack(body));
            def.Set(FatalFightMove.CrouchDown, BuildCrouchDown(body));
            def.Set(FatalFightMove.Crouch, BuildCrouch(body));
            def.Set(FatalFightMove.StandUp, BuildStandUp(body));
            def.Set(FatalFightMove.JumpUp, BuildJump(body, "JumpUp", 0));
            def.Set(FatalFightMove.JumpForward, BuildJump(body, "JumpForward", 1));
            def.Set(FatalFightMove.JumpBack, BuildJump(body, "JumpBack", -1));
            def.Set(FatalFightMove.Land, BuildLand(body));
            def.Set(FatalFightMove.BlockStand, BuildBlock(body, false));
            def.Set(FatalFightMove.BlockCrouch, BuildBlock(body, true));
            def.Set(FatalFightMove.BlockHitStand, BuildBlockHit(body, false));
            def.Set(FatalFightMove.BlockHitCrouch, BuildBlockHit(body, true));
        }

        /// <summary>
        /// A looping idle that cycles through breath, heavy, sled and walkbag. walkbag shifts the
        /// root 0.025 forward with the feet compensated and turns the head to −32°.
        /// </summary>
        private static FatalFightClip BuildStand(FatalFightBody body)
        {
            FatalFightPose neutral = Stance(body);
            FatalFightPose breath = neutral;
            breath.PelvisY -= 0.030f;
            breath.ChestPitch += 6f;
            breath.HeadPitch += 7f;
            breath.LArmFwd -= 6f;
            breath.RArmFwd -= 3f;
            breath.RElbow += 4f;
            FatalFightPose heavy = breath;
            heavy.LElbow -= 6f;
            heavy.HeadYaw += 3f;
            FatalFightPose sled = neutral;
            sled.PelvisY += 0.006f;
            sled.ChestPitch -= 1f;
            sled.ChestYaw += 3f;
            sled.LArmFwd += 3f;
            sled.LElbow -= 5f;
            sled.HeadPitch -= 2f;
            FatalFightPose walkbag = neutral;
            walkbag.RootX = 0.025f;
            walkbag.LFoot.X -= 0.025f;
            walkbag.RFoot.X -= 0.025f;
            walkbag.PelvisY -= 0.008f;
            walkbag.HeadYaw = -32f;
            walkbag.RArmFwd -= 4f;
            walkbag.ChestYaw += 1f;
            // Linear keys at ticks 0, 7 and 14 alternate with held keys at 3 and 11. The loop runs
            // 20 ticks, so the walkbag segment from tick 14 continues to the end.
            FatalFightClip clip = new Cb("Stand", true, body)
                .L(0, neutral)
                .K(3, breath)
                .L(7, heavy)
                .K(11, sled)
                .L(14, walkbag)
                .End(RamChargeTicks);
            return clip;
        }

        private static FatalFightClip BuildWalkForward(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            // unit is the distance the clip's speed of 0.5 covers in one tick, 0.5 / 15 ≈ 0.0333.
            // Foot X values are written as a base plus a count of units.
            float unit = 1f / 15f * 0.5f;
            FatalFightPose l0 = stance;
            // A planted foot's count drops by one per tick. The left foot reads 8, 7, 6, 4, 2, 1
            // at ticks 4, 5, 6, 8, 10, 11 and returns to 0 at the wrap to tick 12 = 0. The right
            // foot reads 6, 4, 2, 1, 0 at ticks 0, 2, 4, 5, 6. Keep this rate when moving a key or
            // a foot.
            l0.LFoot = V(0.17f, 0f, 0.11f);
            l0.RFoot = V(-0.39f + 6f * unit, 0f, -0.15f);
            FatalFightPose passL = stance;
            passL.PelvisY += 0.012f;
            passL.PelvisRoll = -2f;
            passL.ChestYaw = 3f;
            passL.RArmFwd = 46f;
            passL.LArmFwd = 48f;
            passL.LFoot = V(0.17f + 4f * unit, 0.07f, 0.11f);
            passL.LFootPitch = 10f;
            passL.RFoot = V(-0.39f + 4f * unit, 0f, -0.15f);
            FatalFightPose sA = stance;
            sA.PelvisY -= 0.020f;
            sA.ChestPitch += 3f;
            sA.ChestYaw = 4f;
            sA.RArmFwd = 44f;
            sA.LFoot = V(0.17f + 8f * unit, 0f, 0.11f);
            sA.LFootPitch = -12f;
            sA.RFoot = V(-0.39f + 2f * unit, 0f, -0.15f);
            FatalFightPose passR = stance;
            passR.PelvisY -= 0.034f;
            passR.PelvisRoll = 2f;
            passR.ChestPitch += 5f;
            passR.HeadPitch += 6f;
            passR.RArmFwd = 40f;
            passR.LArmFwd = 49f;
            passR.LElbow = 82f;
            passR.LFoot = V(0.17f + 7f * unit, 0f, 0.11f);
            passR.RFoot = V(-0.39f + 1f * unit, 0f, -0.15f);
            FatalFightPose r8 = stance;
            r8.PelvisY -= 0.020f;
            r8.PelvisRoll = 2f;
            r8.ChestYaw = 10f;
            r8.ChestPitch += 2f;
            r8.HeadPitch += 3f;
            r8.LFoot = V(0.17f + 6f * unit, 0f, 0.11f);
            r8.RFoot = V(-0.39f, 0f, -0.15f);
            r8.RFootPitch = 28f;
            FatalFightPose sB = stance;
            sB.PelvisY += 0.008f;
            sB.PelvisRoll = 3f;
            sB.ChestYaw = 14f;
            sB.RArmFwd = 30f;
            sB.LArmFwd = 55f;
            sB.LFoot = V(0.17f + 4f * unit, 0f, 0.11f);
            sB.RFoot = V(-0.39f + 4f * unit, 0.08f, -0.14f);
            sB.RFootPitch = 10f;
            FatalFightPose r9 = stance;
            r9.PelvisY -= 0.018f;
            r9.PelvisRoll = 1f;
            r9.ChestPitch += 2f;
            r9.ChestYaw = 9f;
            r9.LFoot = V(0.17f + 2f * unit, 0f, 0.11f);
            r9.RFoot = V(-0.39f + 8f * unit, 0f, -0.15f);
            FatalFightPose passBack = stance;
            passBack.PelvisY -= 0.024f;
            passBack.HeadPitch += 4f;
            passBack.LFoot = V(0.17f + 1f * unit, 0f, 0.11f);
            passBack.RFoot = V(-0.39f + 7f * unit, 0f, -0.15f);
            // Step events at ticks 4 and 10 fall where the left and the right foot begin their
            // falling count. The speed is set on the clip after End.
            return new Cb("WalkForward", true, body)
                .L(0, l0)
                .L(2, passL)
                .L(4, sA)
                .L(5, passR)
                .L(6, r8)
                .L(8, sB)
                .L(10, r9)
                .L(11, passBack)
                .Ev(FatalFightClipEvent.Step, 4)
                .Ev(FatalFightClipEvent.Step, 10)
                .End(12)
                .WithSpeed(0.5f);
        }

        private static FatalFightClip BuildWalkBack(FatalFightBody body)
        {
            const float speed = -0.42f;
            FatalFightPose stance = Stance(body);
            // The stance is modified before any copy is taken, so every walk-back pose shares this
            // leaned, arms-up guard.
            stance.PelvisPitch = 4f;
            stance.ChestPitch = 7f;
            stance.HeadPitch = -6f;
            stance.LArmFwd = 62f;
            stance.LElbow = 88f;
            stance.RArmFwd = 50f;
            stance.RElbow = 104f;
            FatalFightPose l0 = stance;
            // unit is 0.42 / 15 = 0.028. The clip moves backwards, so a planted foot's count rises
            // by one per tick. The left foot reads 3, 5, 7, 8, 10 at ticks 0, 2, 4, 5, 7. The
            // right foot, whose base is the value of speed (−0.42), reads 0, 1, 3, 5, 7, 8 at
            // ticks 4, 5, 7, 9, 11, 12 and 10 at the wrap to tick 14 = 0.
            float unit = 1f / 15f * 0.42f;
            l0.RFoot = V(speed + 10f * unit, 0f, -0.15f);
            l0.RFootPitch = 20f;
            l0.LFoot = V(0.18f + 3f * unit, 0f, 0.11f);
            FatalFightPose passL = stance;
            passL.PelvisY += 0.006f;
            passL.PelvisRoll = 2f;
            passL.ChestYaw = 6f;
            passL.RArmFwd = 44f;
            passL.RFoot = V(speed + 5f * unit, 0.07f, -0.15f);
            passL.RFootPitch = 10f;
            passL.LFoot = V(0.18f + 5f * unit, 0f, 0.11f);
            FatalFightPose sA = stance;
            sA.PelvisY -= 0.012f;
            sA.RFoot = V(speed, 0f, -0.15f);
            sA.RFootPitch = 14f;
            sA.LFoot = V(0.18f + 7f * unit, 0f, 0.11f);
            FatalFightPose passR = stance;
            passR.PelvisY -= 0.022f;
            passR.ChestPitch += 2f;
            passR.HeadPitch += 3f;
            passR.RFoot = V(speed + 1f * unit, 0f, -0.15f);
            passR.LFoot = V(0.18f + 8f * unit, 0f, 0.11f);
            FatalFightPose r8 = stance;
            r8.PelvisY -= 0.01f;
            r8.ChestYaw = 10f;
            r8.LArmFwd = 66f;
            r8.RFoot = V(speed + 3f * unit, 0f, -0.15f);
            r8.LFoot = V(0.18f + 10f * unit, 0f, 0.11f);
            r8.LFootPitch = 16f;
            FatalFightPose sB = stance;
            sB.PelvisY += 0.004f;
            sB.PelvisRoll = -2f;
            sB.ChestYaw = 11f;
            sB.RArmFwd = 54f;
            sB.RFoot = V(speed + 5f * unit, 0f, -0.15f);
            sB.LFoot = V(0.18f + 5f * unit, 0.06f, 0.11f);
            sB.LFootPitch = 6f;
            FatalFightPose r10a = stance;
            r10a.PelvisY -= 0.016f;
            r10a.RFoot = V(speed + 7f * unit, 0f, -0.15f);
            r10a.LFoot = V(0.18f, 0f, 0.11f);
            FatalFightPose r10b = stance;
            r10b.PelvisY -= 0.02f;
            r10b.HeadPitch += 3f;
            r10b.RFoot = V(speed + 8f * unit, 0f, -0.15f);
            r10b.LFoot = V(0.18f + unit, 0f, 0.11f);
            // Step at tick 4 is where the right foot's rising count starts at 0, and Step at tick
            // 11 is where the left foot's count restarts at 0.
            return new Cb("WalkBack", true, body)
                .L(0, l0)
                .L(2, passL)
                .L(4, sA)
                .L(5, passR)
                .L(7, r8)
                .L(9, sB)
                .L(11, r10a)
                .L(12, r10b)
                .Ev(FatalFightClipEvent.Step, 4)
                .Ev(FatalFightClipEvent.Step, 11)
                .End(14)
                .WithSpeed(speed);
        }

        /// <summary>
        /// A one-shot transition that opens already 45% of the way into the crouch, dips 0.045
        /// below it at tick 1 and settles into the crouch at tick 3 of 4.
        /// </summary>
        private static FatalFightClip BuildCrouchDown(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            FatalFightPose crouch = CrouchPose(body);
            FatalFightPose mid = FatalFightPose.Lerp(stance, crouch, 0.45f);
            FatalFightPose guard = crouch;
            guard.PelvisY -= 0.045f;
            guard.ChestPitch += 4f;
            guard.HeadPitch += 7f;
            guard.LArmFwd -= 6f;
            guard.RArmFwd -= 4f;
            return new Cb("CrouchDown", false, body)
                .K(0, mid)
                .K(1, guard)
                .K(3, crouch)
                .End(4);
        }

        /// <summary>
        /// A 16-ticks crouch loop that moves between the crouch and small dips of 0.012 in pelvis
        /// height, with slight chest and head nods.
        /// </summary>
        private static FatalFightClip BuildCrouch(FatalFightBody body)
        {
            FatalFightPose crouch = CrouchPose(body);
            FatalFightPose low = crouch;
            low.PelvisY -= 0.012f;
            low.ChestPitch += 3f;
            low.HeadPitch += 5f;
            low.LArmFwd -= 3f;
            FatalFightPose mid = low;
            mid.RElbow += 6f;
            FatalFightPose settle = crouch;
            settle.PelvisY += 0.004f;
            settle.ChestPitch -= 1f;
            settle.LArmFwd += 3f;
            settle.HeadYaw += 3f;
            return new Cb("Crouch", true, body)
                .L(0, crouch)
                .K(4, low)
                .L(8, mid)
                .K(12, settle)
                .End(16);
        }

        /// <summary>
        /// Opens 55% of the way from the crouch up to stance, overshoots 0.015 above stance at tick
        /// 1 and settles at tick 3 of 4.
        /// </summary>
        private static FatalFightClip BuildStandUp(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            FatalFightPose crouch = CrouchPose(body);
            FatalFightPose mid = FatalFightPose.Lerp(crouch, stance, 0.55f);
            mid.ChestPitch += 4f;
            FatalFightPose over = stance;
            over.PelvisY += 0.015f;
            over.ChestPitch -= 2f;
            over.HeadPitch -= 4f;
            return new Cb("StandUp", false, body)
                .K(0, mid)
                .K(1, over)
                .K(3, stance)
                .End(4);
        }

        // One builder for the three jumps: dir 0 is straight up, 1 forward, -1 back.
        private static FatalFightClip BuildJump(FatalFightBody body, string name, int dir)
        {
            // dir picks the pelvis pitches, the arm swing and the airborne and landing poses; the
            // key ticks and events are the same for all three jumps.
            FatalFightPose stance = Stance(body);
            FatalFightPose dip = stance;
            dip.PelvisY = 0.70f;
            dip.ChestPitch += 5f;
            dip.LArmFwd = 30f;
            dip.LElbow = 60f;
            dip.RArmFwd = 16f;
            dip.RElbow = 62f;

            FatalFightPose rise = stance;
            rise.PelvisY = 0.58f;
            // For example, dir −1 gives a rise pitch of 16°, a lift pitch of −4°, a lift chest
            // pitch of −4° and arms at 125° and 105°. dir 0 gives 24° and 3° with the same arms.
            rise.PelvisPitch = dir > 0 ? 30f : dir < 0 ? 16f : 24f;
            rise.AbdomenPitch = 8f;
            rise.ChestPitch = 18f;
            rise.HeadPitch = -28f;
            rise.LArmFwd = -14f;
            rise.LArmOut = 20f;
            rise.LElbow = 30f;
            rise.RArmFwd = -26f;
            rise.RArmOut = 18f;
            rise.RElbow = 24f;
            rise.LKneeOut = 18f;
            rise.RKneeOut = 18f;
            // Only the back jump shifts the root 0.04 back at rise, with the feet compensated.
            if (dir < 0)
            {
                rise.RootX = -0.04f;
                rise.LFoot.X += 0.04f;
                rise.RFoot.X += 0.04f;
            }

            FatalFightPose lift = stance;
            lift.PelvisY = 0.90f;
            lift.PelvisPitch = dir > 0 ? 12f : dir < 0 ? -4f : 3f;
            lift.AbdomenPitch = 0f;
            lift.ChestPitch = dir > 0 ? 4f : -4f;
            lift.HeadPitch = -8f;
            lift.LArmFwd = dir > 0 ? 100f : 125f;
            lift.LArmOut = 30f;
            lift.LElbow = 40f;
            lift.RArmFwd = dir > 0 ? 80f : 105f;
            lift.RArmOut = 25f;
            lift.RElbow = 55f;
            lift.LFootPitch = 50f;
            lift.RFootPitch = 55f;

            FatalFightPose turn = lift;
            turn.PelvisY = 0.88f;
            turn.LArmFwd -= 15f;
            turn.RArmFwd -= 20f;
            turn.LFoot = V(0.24f, 0.14f, 0.10f);
            turn.RFoot = V(-0.18f, 0.10f, -0.13f);
            turn.LFootPitch = 35f;
            turn.RFootPitch = 40f;

            // air and land both start from AirPose. Each branch sets its own foot targets, and the
            // values after the branches are shared by all three jumps.
            FatalFightPose air = AirPose(body);
            FatalFightPose land = AirPose(body);
            if (dir == 0)
            {
                air.LFoot = V(0.18f, 0.36f, 0.10f);
                air.RFoot = V(-0.06f, 0.30f, -0.13f);
                air.LArmFwd = 80f;
                air.LArmOut = 50f;
                air.LElbow = 50f;
                air.RArmFwd = 50f;
                air.RArmOut = 45f;
                air.RElbow = 60f;
                land.LFoot = V(0.28f, 0.02f, 0.11f);
                land.RFoot = V(-0.24f, 0.02f, -0.15f);
            }
            else if (dir > 0)
            {
                air.PelvisPitch = 32f;
                air.ChestPitch = 16f;
                air.HeadPitch = -40f;
                air.LFoot = V(0.34f, 0.48f, 0.10f);
                air.RFoot = V(0.14f, 0.44f, -0.13f);
                air.LArmFwd = 86f;
                air.LArmOut = 30f;
                air.LElbow = 96f;
                air.RArmFwd = 74f;
                air.RArmOut = 26f;
                air.RElbow = 104f;
                land.PelvisPitch = 10f;
                land.LFoot = V(0.38f, 0.06f, 0.11f);
                land.RFoot = V(-0.12f, 0.04f, -0.15f);
            }
            else
            {
                air.PelvisPitch = -12f;
                air.ChestPitch = -6f;
                air.HeadPitch = 2f;
                air.LFoot = V(0.36f, 0.30f, 0.10f);
                air.RFoot = V(0.10f, 0.22f, -0.13f);
                air.LArmFwd = 95f;
                air.LArmOut = 34f;
                air.LElbow = 40f;
                air.RArmFwd = 70f;
                air.RArmOut = 40f;
                air.RElbow = 50f;
                land.PelvisPitch = 2f;
                land.LFoot = V(0.18f, 0.04f, 0.11f);
                land.RFoot = V(-0.32f, 0.02f, -0.15f);
            }
            land.PelvisY = 0.86f;
            land.LFootPitch = 15f;
            land.RFootPitch = 18f;
            land.LArmFwd = 50f;
            land.LArmOut = 55f;
            land.LElbow = 40f;
            land.RArmFwd = 30f;
            land.RArmOut = 50f;
            land.RElbow = 44f;
            land.HeadPitch = -16f;
            // Reach runs on the right foot first and then on the left, so both landing feet end
            // where the solver places them exactly.
            land = Reach(Reach(land, body, true), body, false);
            // descend lies 45% of the way from air to land, with the left arm raised a further 8°.
            FatalFightPose descend = FatalFightPose.Lerp(air, land, 0.45f);
            descend.LArmFwd += 8f;

            // TakeOff 4 and Land 14 feed AirHeight, whose peak falls at (4 + 14) / 2 = 9, the Apex
            // tick. The last key is at 12, while the clip runs to 15.
            FatalFightClip clip = new Cb(name, false, body)
                .K(0, stance)
                .K(1, dip)
                .K(2, rise)
                .K(4, lift)
                .K(5, turn)
                .K(6, air)
                .K(10, descend)
                .K(12, land)
                .Ev(FatalFightClipEvent.TakeOff, 4)
                .Ev(FatalFightClipEvent.Apex, 9)
                .Ev(FatalFightClipEvent.Land, 14)
                .End(15);
            return clip;
        }

        /// <summary>
        /// Landing recovery: a deep dip at tick 0, where Land and Step are both marked, then a
        /// halfway blend, a small bounce 0.012 above stance and stance at tick 5.
        /// </summary>
        private static FatalFightClip BuildLand(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);
            FatalFightPose dip = stance;
            dip.PelvisY = 0.52f;
            dip.PelvisPitch = 24f;
            dip.AbdomenPitch = 8f;
            dip.ChestPitch = 20f;
            dip.HeadPitch = -6f;
            dip.LArmFwd = 30f;
            dip.LArmOut = 42f;
            dip.LElbow = 40f;
            dip.RArmFwd = 18f;
            dip.RArmOut = 38f;
            dip.RElbow = 50f;
            dip.LFoot = V(0.32f, 0f, 0.13f);
            dip.RFoot = V(-0.29f, 0f, -0.17f);
            dip.LKneeOut = 20f;
            dip.RKneeOut = 20f;
            FatalFightPose settle = FatalFightPose.Lerp(dip, stance, 0.5f);
            settle.HeadPitch = -16f;
            FatalFightPose hop = stance;
            hop.PelvisY += 0.012f;
            hop.HeadPitch -= 4f;
            hop.LArmFwd += 4f;
            FatalFightClip clip = new Cb("Land", false, body)
                .K(0, dip)
                .K(3, settle)
                .K(4, hop)
                .K(5, stance)
                .Ev(FatalFightClipEvent.Land, 0)
                .Ev(FatalFightClipEvent.Step, 0)
                .End(6)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// Guard pose shared by the block and block-hit builders on either base. The elbows fold to
        /// 120° and 128°, and the body shifts 0.03 back and 0.020 down with the feet compensated.
        /// </summary>
        private static FatalFightPose BlockPose(FatalFightBody body, bool crouch)
        {
            FatalFightPose block = crouch ? CrouchPose(body) : Stance(body);
            block.ChestPitch += crouch ? 6f : 5f;
            block.ChestYaw = 2f;
            block.HeadPitch = crouch ? -4f : 4f;
            block.HeadYaw = -30f;
            block.LArmFwd = crouch ? 72f : 78f;
            block.LArmOut = 20f;
            block.LElbow = 120f;
            block.LWrist = 0f;
            block.RArmFwd = crouch ? 58f : 62f;
            block.RArmOut = -6f;
            block.RElbow = 128f;
            block.RWrist = 0f;
            block.RootX = -0.03f;
            block.LFoot.X += 0.03f;
            block.RFoot.X += 0.03f;
            block.PelvisY -= 0.020f;
            return block;
        }

        /// <summary>
        /// Enters the guard in two keys: 60% of the way from idle to block at tick 0 and the full
        /// block at 1, ending at tick 3.
        /// </summary>
        private static FatalFightClip BuildBlock(FatalFightBody body, bool crouch)
        {
            FatalFightPose idle = crouch ? CrouchPose(body) : Stance(body);
            FatalFightPose block = BlockPose(body, crouch);
            FatalFightClip clip = new Cb(crouch ? "BlockCrouch" : "BlockStand", false, body)
                .K(0, FatalFightPose.Lerp(idle, block, 0.6f))
                .K(1, block)
                .End(3);
            return clip;
        }

        /// <summary>
        /// The recoil shifts a further 0.04 back on top of BlockPose's 0.03, then returns to the
        /// block through a halfway key at tick 2, with the block held from 4 to the end at 6.
        /// </summary>
        private static FatalFightClip BuildBlockHit(FatalFightBody body, bool crouch)
        {
            FatalFightPose block = BlockPose(body, crouch);
            FatalFightPose recoil = block;
            recoil.ChestPitch -= 9f;
            recoil.HeadPitch -= 10f;
            recoil.PelvisY -= 0.012f;
            recoil.LArmFwd -= 8f;
            recoil.LElbow += 8f;
            recoil.RArmFwd -= 4f;
            recoil.RootX -= 0.04f;
            recoil.LFoot.X += 0.04f;
            recoil.RFoot.X += 0.04f;
            FatalFightClip clip = new Cb(crouch ? "BlockHitCrouch" : "BlockHitStand", false, body)
                .K(0, recoil)
                .K(2, FatalFightPose.Lerp(recoil, block, 0.5f))
                .K(4, block)
                .End(6)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// Short constructor for foot targets and other vectors.
        /// </summary>
        private static Dunk98Vec3 V(float x, float y, float z) { return new Dunk98Vec3(x, y, z); }

        // Moves the free foot back along the shin until the solver reaches the written target.
        private static FatalFightPose Reach(FatalFightPose p, FatalFightBody body, bool right)
        {
            // Uses its own skeleton, so the skeleton inside Cb is not touched. Each of up to 40
            // rounds solves the pose, reads that foot's error and stops once it is below 1e-5;
            // otherwise the target moves back. If all 40 rounds pass, the last target is returned
            // as it is.
            FatalFightSkeleton sk = new FatalFightSkeleton();
            for (int iter = 0; iter < 40; iter++)
            {
                sk.Solve(p, body, 0f, 0f, 1);
                float err = right ? sk.RFootError : sk.LFootError;
                if (err < 1e-5f)
                {
                    return p;
                }
                // 10 and 13 are the first bones of the right and left legs, as in HurtLeg, and b +
                // 2 is that leg's foot bone.
                int b = right ? 10 : 13;
                // The step runs along the line from the leg's first bone to its foot bone, so the
                // target moves toward the first bone. The extra 0.002 overshoots slightly, so the
                // loop tends to end in few rounds. For example, an error of 0.05 moves the target
                // 0.052 back.
                Dunk98Vec3 back = (sk.Local[b + 2].T - sk.Local[b].T).Normalized() * (err + 0.002f);
                if (right)
                {
                    p.RFoot = p.RFoot - back;
                }
                else
                {
                    p.LFoot = p.LFoot - back;
                }
            }
            return p;
        }

        // Flips a knee that the solver bent backwards so it points forward again.
        private static FatalFightPose KneesForward(FatalFightPose p, FatalFightBody body)
        {
            // Solves the pose once and tests both legs, right (bone 10) then left (bone 13). A leg
            // that fails the test gets 180° added to its KneeOut, and the caller keys the changed
            // pose.
            FatalFightSkeleton sk = new FatalFightSkeleton();
            sk.Solve(p, body, 0f, 0f, 1);
            for (int b = 0; b < 2; b++)
            {
                int n = b == 0 ? 10 : 13;
                Dunk98Vec3 toKnee = sk.Local[n + 2].T - sk.Local[n].T;
                Dunk98Vec3 out0 = sk.Local[n + 1].T - sk.Local[n].T;
                // The X/Y cross product of the first-bone-to-foot vector with the
                // first-bone-to-knee vector tells which side of the leg line the knee lies on.
                // Only values below −0.002 count as reversed, so nearly straight legs are left
                // alone.
                if (toKnee.X * out0.Y - toKnee.Y * out0.X < -0.002f)
                {
                    if (b == 0)
                    {
                        p.RKneeOut += 180f;
                    }
                    else
                    {
                        p.LKneeOut += 180f;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// RootX = distance − speed × tick / 15. For ram charge tick 12: 2.40 − 1.965 × 12 / 15 =
        /// 2.40 − 1.572 = 0.828.
        /// </summary>
        private static FatalFightPose At(FatalFightPose p, float distance, int tick, float speed)
        {
            p.RootX = distance - speed * tick * (1f / 15f);
            return p;
        }

        /// <summary>
        /// The fighting stance that most standing clips, CrouchPose and AirPose start from: pelvis
        /// at 0.79 and turned 26°, head turned back −32°, left foot forward at 0.31 and right foot
        /// back at −0.27. A change here moves nearly every clip in the file.
        /// </summary>
        public static FatalFightPose Stance(FatalFightBody body)
        {
            FatalFightPose p = FatalFightPose.Neutral(body);
            p.PelvisY = 0.79f;
            p.PelvisYaw = 26f;
            p.PelvisPitch = 14f;
            p.AbdomenYaw = 2f;
            p.AbdomenPitch = 6f;
            p.ChestYaw = 8f;
            p.ChestPitch = 12f;
            p.ChestRoll = -2f;
            p.HeadYaw = -32f;
            p.HeadPitch = -24f;
            p.LArmFwd = 76f;
            p.LArmOut = 24f;
            p.LElbow = 64f;
            p.LWrist = 10f;
            p.RArmFwd = 62f;
            p.RArmOut = 8f;
            p.RElbow = 88f;
            p.RWrist = 6f;
            p.LFoot = V(0.31f, 0f, 0.11f);
            p.LFootOut = 14f;
            p.LKneeOut = 10f;
            p.RFoot = V(-0.27f, 0f, -0.15f);
            p.RFootOut = 38f;
            p.RKneeOut = 12f;
            return p;
        }

        /// <summary>
        /// Copies Stance and lowers the pelvis to 0.52 with wider feet (±0.30) and lower arms. Foot
        /// turn-out and the other stance values carry over unchanged.
        /// </summary>
        public static FatalFightPose CrouchPose(FatalFightBody body)
        {
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.52f;
            p.PelvisPitch = 20f;
            p.AbdomenPitch = 6f;
            p.ChestPitch = 12f;
            p.HeadPitch = -26f;
            p.LArmFwd = 46f;
            p.LArmOut = 30f;
            p.LElbow = 70f;
            p.RArmFwd = 34f;
            p.RArmOut = 18f;
            p.RElbow = 92f;
            p.LFoot = V(0.30f, 0f, 0.13f);
            p.LKneeOut = 16f;
            p.RFoot = V(-0.30f, 0f, -0.17f);
            p.RKneeOut = 18f;
            return p;
        }

        /// <summary>
        /// The lying pose used by Knockdown, GetUp and Thrown: root 0.40 back, pelvis at 0.18 and
        /// pitched −88°, both feet forward of the root near floor height.
        /// </summary>
        public static FatalFightPose Lie(FatalFightBody body)
        {
            FatalFightPose p = FatalFightPose.Neutral(body);
            p.RootX = -0.40f;
            p.PelvisY = 0.18f;
            p.PelvisPitch = -88f;
            p.AbdomenYaw = 4f;
            p.AbdomenPitch = 2f;
            p.ChestYaw = 4f;
            p.ChestPitch = -4f;
            p.HeadYaw = -30f;
            p.HeadPitch = -6f;
            p.RArmFwd = 14f;
            p.RArmOut = 52f;
            p.RElbow = 22f;
            p.LArmFwd = -18f;
            p.LArmOut = 40f;
            p.LElbow = 10f;
            p.LFoot = V(0.50f, 0.02f, 0.12f);
            p.LFootPitch = -30f;
            p.LKneeOut = 6f;
            p.RFoot = V(0.62f, 0.02f, -0.16f);
            p.RFootPitch = -50f;
            p.RFootOut = 20f;
            p.RKneeOut = 10f;
            return p;
        }

        /// <summary>
        /// The jump base copied from Stance. Both feet are raised (left 0.34, right 0.26) and
        /// pitched, and the pelvis is at 0.86. The jump attacks, HitAir and BuildJump start from
        /// it.
        /// </summary>
        public static FatalFightPose AirPose(FatalFightBody body)
        {
            FatalFightPose p = Stance(body);
            p.PelvisY = 0.86f;
            p.PelvisPitch = 6f;
            p.ChestPitch = 6f;
            p.HeadPitch = -10f;
            p.LArmFwd = 60f;
            p.LArmOut = 38f;
            p.LElbow = 70f;
            p.RArmFwd = 30f;
            p.RArmOut = 34f;
            p.RElbow = 80f;
            p.LFoot = V(0.20f, 0.34f, 0.10f);
            p.LFootPitch = 20f;
            p.RFoot = V(-0.10f, 0.26f, -0.13f);
            p.RFootPitch = 30f;
            p.LKneeOut = 14f;
            p.RKneeOut = 10f;
            return p;
        }

        /// <summary>
        /// Registers nine reaction clips. BuildThrown receives def.Model, which is why Create
        /// builds the model before it builds the definition.
        /// </summary>
        private static void AddReactions(FatalFightFighterDef def, FatalFightBody body)
        {
            def.Set(FatalFightMove.HitHigh, BuildHitHigh(body));
            def.Set(FatalFightMove.HitLow, BuildHitLow(body));
            def.Set(FatalFightMove.HitCrouch, BuildHitCrouch(body));
            def.Set(FatalFightMove.HitAir, BuildHitAir(body));
            def.Set(FatalFightMove.Knockdown, BuildKnockdown(body));
            def.Set(FatalFightMove.GetUp, BuildGetUp(body));
            def.Set(FatalFightMove.Thrown, BuildThrown(body, def.Model));
            def.Set(FatalFightMove.Win, BuildWin(body));
            def.Set(FatalFightMove.Lose, BuildLose(body));
        }

        /// <summary>
        /// A head hit that snaps the head back at impact, leans the chest back to −20° as the root
        /// moves 0.04 back, and then blends 60% of the way to stance. The clip is ended with
        /// NoInBetween, like the other reactions.
        /// </summary>
        private static FatalFightClip BuildHitHigh(FatalFightBody body)
        {
            FatalFightPose idle = Stance(body);
            FatalFightPose impact = idle;
            impact.HeadPitch = -34f;
            impact.HeadYaw = -18f;
            impact.HeadRoll = 8f;
            impact.ChestPitch = -2f;
            impact.ChestYaw = 2f;
            impact.PelvisPitch = 4f;
            impact.LArmFwd = 84f;
            impact.LArmOut = 56f;
            impact.LElbow = 24f;
            impact.RArmFwd = 10f;
            impact.RArmOut = 40f;
            impact.RElbow = 36f;
            impact.PelvisY -= 0.010f;
            FatalFightPose recoil = impact;
            recoil.ChestPitch = -20f;
            recoil.AbdomenPitch = -8f;
            recoil.HeadPitch = -24f;
            recoil.PelvisY -= 0.020f;
            recoil.RootX = -0.04f;
            recoil.LFoot.X += 0.04f;
            recoil.RFoot.X += 0.04f;
            recoil.LFootPitch = -14f;
            recoil.LArmFwd = 56f;
            recoil.LElbow = 50f;
            FatalFightPose settle = FatalFightPose.Lerp(recoil, idle, 0.6f);
            settle.HeadPitch = -6f;
            FatalFightClip clip = new Cb("HitHigh", false, body)
                .K(0, impact)
                .K(2, recoil)
                .K(4, settle)
                .K(6, idle)
                .End(8)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// A body hit that folds the chest forward to 26° and drops the pelvis to 0.74, pushing the
        /// root 0.03 back, then recovers through a halfway blend to stance at tick 7.
        /// </summary>
        private static FatalFightClip BuildHitLow(FatalFightBody body)
        {
            FatalFightPose idle = Stance(body);
            FatalFightPose impact = idle;
            impact.PelvisY = 0.74f;
            impact.PelvisPitch = 18f;
            impact.AbdomenPitch = 14f;
            impact.ChestPitch = 26f;
            impact.HeadPitch = 6f;
            impact.RArmFwd = 36f;
            impact.RArmOut = 10f;
            impact.RElbow = 104f;
            impact.LArmFwd = 26f;
            impact.LArmOut = 10f;
            impact.LElbow = 110f;
            impact.RootX = -0.03f;
            impact.LFoot.X += 0.03f;
            impact.RFoot.X += 0.03f;
            FatalFightPose recoil = impact;
            recoil.ChestPitch = 22f;
            recoil.HeadPitch = -6f;
            recoil.PelvisY = 0.76f;
            FatalFightClip clip = new Cb("HitLow", false, body)
                .K(0, impact)
                .K(3, recoil)
                .K(5, FatalFightPose.Lerp(recoil, idle, 0.5f))
                .K(7, idle)
                .End(8)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// The crouching hit keeps the crouch's feet and pelvis and only throws the upper body
        /// back. The root moves 0.04 back, and a halfway key returns to the crouch by tick 4.
        /// </summary>
        private static FatalFightClip BuildHitCrouch(FatalFightBody body)
        {
            FatalFightPose idle = CrouchPose(body);
            FatalFightPose impact = idle;
            impact.ChestPitch = -8f;
            impact.AbdomenPitch = -6f;
            impact.HeadPitch = -40f;
            impact.HeadRoll = 6f;
            impact.LArmFwd = 66f;
            impact.LArmOut = 46f;
            impact.LElbow = 34f;
            impact.RArmFwd = 18f;
            impact.RArmOut = 34f;
            impact.RElbow = 44f;
            impact.PelvisY -= 0.020f;
            impact.RootX = -0.04f;
            impact.LFoot.X += 0.04f;
            impact.RFoot.X += 0.04f;
            FatalFightClip clip = new Cb("HitCrouch", false, body)
                .K(0, impact)
                .K(2, FatalFightPose.Lerp(impact, idle, 0.5f))
                .K(4, idle)
                .End(7)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// An airborne hit that tips the body further back on each key: pelvis pitch −14°, then
        /// −48°, then −72°. Each foot set is trimmed by Reach, right first and then left.
        /// </summary>
        private static FatalFightClip BuildHitAir(FatalFightBody body)
        {
            FatalFightPose air = AirPose(body);
            air.PelvisPitch = -14f;
            air.ChestPitch = -14f;
            air.HeadPitch = -30f;
            air.LArmFwd = 110f;
            air.LArmOut = 50f;
            air.LElbow = 30f;
            air.RArmFwd = 80f;
            air.RArmOut = 50f;
            air.RElbow = 30f;
            air.LFoot = V(0.40f, 0.30f, 0.10f);
            air.RFoot = V(0.22f, 0.22f, -0.13f);
            air = Reach(Reach(air, body, true), body, false);
            FatalFightPose tumble = air;
            tumble.PelvisY = 0.62f;
            tumble.PelvisPitch = -48f;
            tumble.ChestPitch = -6f;
            tumble.HeadPitch = -16f;
            tumble.LFoot = V(0.62f, 0.50f, 0.10f);
            tumble.RFoot = V(0.50f, 0.36f, -0.13f);
            tumble.LArmFwd = 140f;
            tumble.RArmFwd = 120f;
            tumble = Reach(Reach(tumble, body, true), body, false);
            FatalFightPose land = tumble;
            land.PelvisY = 0.45f;
            land.PelvisPitch = -72f;
            land.LFoot = V(0.74f, 0.52f, 0.10f);
            land.RFoot = V(0.66f, 0.40f, -0.13f);
            land = Reach(Reach(land, body, true), body, false);
            FatalFightClip clip = new Cb("HitAir", false, body)
                .K(0, air)
                .K(2, tumble)
                .K(5, land)
                .End(10)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// Knockdown runs from a standing recoil through falling and sinking into the lying pose.
        /// The feet are trimmed by Reach wherever they leave the floor.
        /// </summary>
        private static FatalFightClip BuildKnockdown(FatalFightBody body)
        {
            FatalFightPose idle = Stance(body);
            FatalFightPose lie = Lie(body);
            FatalFightPose recoil = idle;
            recoil.HeadPitch = -36f;
            recoil.ChestPitch = -14f;
            recoil.AbdomenPitch = -6f;
            recoil.PelvisPitch = -2f;
            recoil.LArmFwd = 80f;
            recoil.LArmOut = 60f;
            recoil.LElbow = 30f;
            recoil.RArmFwd = 30f;
            recoil.RArmOut = 50f;
            recoil.RElbow = 30f;
            recoil.RootX = -0.06f;
            recoil.LFoot.X += 0.06f;
            recoil.RFoot.X += 0.06f;
            recoil.LFootPitch = -20f;
            FatalFightPose falling = recoil;
            falling.RootX = -0.14f;
            falling.PelvisY = 0.64f;
            falling.PelvisPitch = -30f;
            falling.ChestPitch = -8f;
            falling.HeadPitch = -12f;
            falling.LFoot = V(0.50f, 0.20f, 0.11f);
            falling.LFootPitch = 0f;
            falling.RFoot = V(-0.02f, 0f, -0.15f);
            falling.RFootPitch = -30f;
            falling.LArmFwd = 110f;
            falling.RArmFwd = 70f;
            falling = Reach(falling, body, false);
            FatalFightPose sinking = falling;
            sinking.RootX = -0.30f;
            sinking.PelvisY = 0.38f;
            sinking.PelvisPitch = -62f;
            sinking.ChestPitch = -4f;
            sinking.HeadPitch = 4f;
            sinking.LFoot = V(0.66f, 0.38f, 0.11f);
            sinking.RFoot = V(0.52f, 0.24f, -0.15f);
            sinking.RFootPitch = 0f;
            sinking.LArmFwd = 130f;
            sinking.LArmOut = 50f;
            sinking.RArmFwd = 100f;
            sinking = Reach(Reach(sinking, body, true), body, false);
            FatalFightPose down = lie;
            down.PelvisY = 0.17f;
            down.HeadPitch = 10f;
            down.ChestPitch = 2f;
            down.LFoot = V(0.60f, 0.34f, 0.12f);
            down.RFoot = V(0.72f, 0.24f, -0.16f);
            down.LArmFwd = 100f;
            down.LArmOut = 40f;
            down.RArmFwd = 70f;
            down.RArmOut = 50f;
            down = Reach(Reach(down, body, true), body, false);
            FatalFightPose quaking = lie;
            quaking.PelvisY = 0.22f;
            quaking.HeadPitch = -14f;
            quaking.ChestPitch = -8f;
            quaking.LFoot = V(0.66f, 0.14f, 0.12f);
            quaking.RFoot = V(0.8f, 0.08f, -0.16f);
            quaking.LArmFwd = 50f;
            quaking.LArmOut = 60f;
            quaking.RArmFwd = 40f;
            quaking.RArmOut = 64f;
            quaking = Reach(Reach(quaking, body, true), body, false);
            FatalFightPose rolled = lie;
            rolled.LFoot = V(0.54f, 0.02f, 0.12f);
            rolled.LFootPitch = -30f;
            rolled.HeadPitch = -2f;
            // Contact and Invulnerable are both marked at tick 5 with the down key. The last key,
            // lie, is at tick 10, and the clip runs to 20.
            FatalFightClip clip = new Cb("Knockdown", false, body)
                .K(0, recoil)
                .K(2, falling)
                .K(4, sinking)
                .K(5, down)
                .K(6, quaking)
                .K(8, rolled)
                .K(SlotCount, lie)
                .Ev(FatalFightClipEvent.Contact, 5)
                .Ev(FatalFightClipEvent.Invulnerable, 5)
                .End(20)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// Get-up goes from lying, pushes up on the right arm, reaches a seated crouch with the
        /// rear foot pitched 85°, then rocks forward and rises to stance.
        /// </summary>
        private static FatalFightClip BuildGetUp(FatalFightBody body)
        {
            FatalFightPose ground = Lie(body);
            FatalFightPose stand = Stance(body);
            FatalFightPose press = ground;
            press.RootX = -0.32f;
            press.PelvisY = 0.165f;
            press.PelvisPitch = -40f;
            press.AbdomenPitch = 12f;
            press.ChestPitch = 28f;
            press.ChestYaw = 14f;
            press.HeadPitch = -6f;
            press.HeadYaw = -24f;
            press.RArmFwd = -40f;
            press.RArmOut = 24f;
            press.RElbow = 8f;
            press.LArmFwd = 50f;
            press.LArmOut = 30f;
            press.LElbow = 60f;
            press.LFoot = V(0.46f, 0f, 0.12f);
            press.LFootPitch = 0f;
            press.RFoot = V(0.58f, 0.02f, -0.16f);
            press.RFootPitch = -40f;
            press = Reach(Reach(press, body, true), body, false);
            FatalFightPose seated = stand;
            seated.RootX = -0.16f;
            seated.PelvisY = 0.46f;
            seated.PelvisYaw = 30f;
            seated.PelvisPitch = 22f;
            seated.AbdomenPitch = 8f;
            seated.ChestPitch = 20f;
            seated.HeadPitch = -18f;
            seated.LFoot = V(0.36f, 0f, 0.12f);
            seated.LFootOut = 10f;
            seated.RFoot = V(-0.34f, 0f, -0.16f);
            seated.RFootPitch = 85f;
            seated.LArmFwd = 40f;
            seated.LArmOut = 20f;
            seated.LElbow = 70f;
            seated.RArmFwd = 20f;
            seated.RArmOut = 30f;
            seated.RElbow = 30f;
            FatalFightPose rock = stand;
            rock.RootX = -0.07f;
            rock.LFoot.X += 0.07f;
            rock.RFoot.X += 0.07f;
            rock.RFootPitch = 20f;
            rock.PelvisY = 0.66f;
            rock.PelvisPitch = 26f;
            rock.ChestPitch = 18f;
            rock.HeadPitch = -16f;
            rock.LArmFwd = 36f;
            rock.LElbow = 60f;
            FatalFightPose rise = stand;
            rise.RootX = -0.02f;
            rise.LFoot.X += 0.02f;
            rise.RFoot.X += 0.02f;
            rise.ChestPitch += 4f;
            rise.PelvisY += 0.01f;
            rise.HeadPitch -= 4f;
            // Invulnerable is marked at tick 0 and Vulnerable at 11. The key at 11 is linear,
            // blending rise halfway to stance, before stance is held at 13.
            FatalFightClip clip = new Cb("GetUp", false, body)
                .K(0, ground)
                .K(2, press)
                .K(4, seated)
                .K(7, rock)
                .K(9, rise)
                .L(11, FatalFightPose.Lerp(rise, stand, 0.5f))
                .K(13, stand)
                .Ev(FatalFightClipEvent.Invulnerable, 0)
                .Ev(FatalFightClipEvent.Vulnerable, 11)
                .End(14)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// The victim side of the throw. Every pose is normalised before keying, so each key rests
        /// the body's lowest mesh point on the floor, with the pelvis centred on the root, whatever
        /// the pelvis pitch.
        /// </summary>
        private static FatalFightClip BuildThrown(FatalFightBody body, FatalFightModel model)
        {
            FatalFightPose stand = Stance(body);
            FatalFightPose ground = Lie(body);

            FatalFightPose snatched = stand;
            snatched.PelvisY = 0.84f;
            snatched.PelvisYaw = 14f;
            snatched.PelvisPitch = -4f;
            snatched.ChestYaw = 4f;
            snatched.ChestPitch = -6f;
            snatched.HeadPitch = -18f;
            snatched.HeadYaw = -16f;
            snatched.RArmFwd = 54f;
            snatched.RArmOut = 10f;
            snatched.RElbow = 110f;
            snatched.LArmFwd = 62f;
            snatched.LArmOut = 30f;
            snatched.LElbow = 100f;
            snatched.LFoot = V(0.14f, 0f, 0.10f);
            snatched.RFoot = V(-0.12f, 0f, -0.12f);
            snatched.RFootPitch = 10f;

            FatalFightPose lifted = snatched;
            lifted.RArmFwd = 82f;
            lifted.RElbow = 44f;
            lifted.LArmFwd = 76f;
            lifted.LElbow = 60f;
            lifted.HeadPitch = -10f;
            lifted.LFootPitch = 30f;
            lifted.RFootPitch = 40f;

            FatalFightPose overhead = snatched;
            overhead.PelvisY = 0.80f;
            overhead.PelvisPitch = -36f;
            overhead.ChestPitch = -8f;
            overhead.HeadPitch = -6f;
            overhead.RArmFwd = 130f;
            overhead.RArmOut = 30f;
            overhead.RElbow = 50f;
            overhead.LArmFwd = 140f;
            overhead.LArmOut = 40f;
            overhead.LElbow = 60f;
            overhead.LFoot = V(0.24f, 0.12f, 0.10f);
            overhead.RFoot = V(0.08f, 0.04f, -0.12f);
            overhead.LFootPitch = 20f;
            overhead.RFootPitch = 30f;
            overhead = Reach(Reach(overhead, body, true), body, false);

            FatalFightPose released = overhead;
            released.PelvisY = 0.45f;
            released.PelvisPitch = -68f;
            released.HeadPitch = 4f;
            released.LFoot = V(0.60f, 0.30f, 0.10f);
            released.RFoot = V(0.48f, 0.16f, -0.12f);
            released.RArmFwd = 100f;
            released.LArmFwd = 110f;
            released = Reach(Reach(released, body, true), body, false);

            FatalFightPose rising = released;
            rising.PelvisY = 0.30f;
            rising.PelvisPitch = -92f;
            rising.ChestPitch = -6f;
            rising.HeadPitch = -20f;
            rising.LFoot = V(0.76f, 0.34f, 0.10f);
            rising.RFoot = V(0.70f, 0.22f, -0.12f);
            rising.RArmFwd = 40f;
            rising.RArmOut = 60f;
            rising.RElbow = 30f;
            rising.LArmFwd = 60f;
            rising.LArmOut = 56f;
            rising.LElbow = 40f;
            rising = Reach(Reach(rising, body, true), body, false);

            FatalFightPose crest = rising;
            crest.PelvisPitch = -100f;
            crest.LFoot = V(0.62f, 0.50f, 0.10f);
            crest.RFoot = V(0.74f, 0.36f, -0.12f);
            crest.RArmFwd = 16f;
            crest.LArmFwd = 30f;
            crest.HeadPitch = -30f;
            crest = Reach(Reach(crest, body, true), body, false);

            FatalFightPose sold = ground;
            sold.HeadPitch = -12f;
            sold.ChestPitch = -4f;
            sold.LFoot = V(0.34f, 0.40f, 0.12f);
            sold.RFoot = V(0.46f, 0.28f, -0.16f);
            sold.LArmFwd = 30f;
            sold.LArmOut = 70f;
            sold.RArmFwd = 20f;
            sold.RArmOut = 70f;
            sold = Reach(Reach(sold, body, true), body, false);

            FatalFightPose still = ground;
            still.PelvisY = 0.21f;
            still.LFoot = V(0.44f, 0.14f, 0.12f);
            still.RFoot = V(0.58f, 0.08f, -0.16f);
            still = Reach(Reach(still, body, true), body, false);

            // Contact is marked at tick 10 with the sold key, and Invulnerable covers the clip
            // from tick 0.
            FatalFightClip clip = new Cb("Thrown", false, body)
                .K(0, NormaliseVictim(snatched, body, model))
                .K(2, NormaliseVictim(lifted, body, model))
                .K(4, NormaliseVictim(overhead, body, model))
                .K(6, NormaliseVictim(released, body, model))
                .K(7, NormaliseVictim(rising, body, model))
                .K(9, NormaliseVictim(crest, body, model))
                .K(SlotCount, NormaliseVictim(sold, body, model))
                .K(11, NormaliseVictim(still, body, model))
                .K(12, NormaliseVictim(ground, body, model))
                .Ev(FatalFightClipEvent.Contact, SlotCount)
                .Ev(FatalFightClipEvent.Invulnerable, 0)
                .End(14)
                .NoInBetween();
            return clip;
        }

        /// <summary>
        /// KneesForward runs first so the measured mesh matches the pose that will be keyed. The
        /// pose is then solved once to find the lowest vertex and the pelvis X.
        /// </summary>
        private static FatalFightPose NormaliseVictim(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            p = KneesForward(p, body);
            FatalFightSkeleton sk = new FatalFightSkeleton();
            sk.Solve(p, body, 0f, 0f, 1);
            float low = float.MaxValue;
            // Pieces 0 to 15 line up with bones 0 to 15. A null piece is skipped, and the minimum
            // is taken over every vertex of every other piece after applying that bone's
            // transform.
            for (int pc = 0; pc < 16; pc++)
            {
                FatalFightMesh mesh = model.Pieces[pc];
                if (mesh == null)
                {
                    continue;
                }
                for (int v = 0; v < mesh.VertCount; v++)
                {
                    float y = sk.Local[pc].Apply(mesh.Verts[v]).Y;
                    if (y < low)
                    {
                        low = y;
                    }
                }
            }
            // Centre the pelvis on the root and rest the lowest vertex on the floor.
            p.RootX -= sk.Local[0].T.X;
            // For example, if the lowest vertex sits at −0.07, RootY rises by 0.07 so that vertex
            // lands at 0.
            p.RootY -= low;
            return p;
        }

        /// <summary>
        /// The win clip moves from stance into a narrower stance, raises both arms sideways with a
        /// −60° twist, then alternates presenting and a left-arm wave before lifting the right arm
        /// to 168°. The last key is at 17 and the clip runs to 24.
        /// </summary>
        private static FatalFightClip BuildWin(FatalFightBody body)
        {
            FatalFightPose stand = Stance(body);
            FatalFightPose wave = stand;
            wave.PelvisY = 0.86f;
            wave.PelvisYaw = 24f;
            wave.PelvisPitch = 0f;
            wave.ChestYaw = 4f;
            wave.ChestPitch = 0f;
            wave.HeadPitch = -6f;
            wave.HeadYaw = -14f;
            wave.LFoot = V(0.20f, 0f, 0.13f);
            wave.RFoot = V(-0.18f, 0f, -0.17f);
            wave.RFootOut = 30f;
            FatalFightPose lift = wave;
            lift.PelvisYaw = 34f;
            lift.ChestYaw = 14f;
            lift.ChestPitch = -6f;
            lift.HeadPitch = -24f;
            lift.HeadYaw = -30f;
            lift.RArmFwd = 14f;
            lift.RArmOut = 86f;
            lift.RArmTwist = -60f;
            lift.RElbow = 112f;
            lift.LArmFwd = 20f;
            lift.LArmOut = 84f;
            lift.LArmTwist = -60f;
            lift.LElbow = 116f;
            lift.PelvisY = 0.82f;
            FatalFightPose pose = lift;
            pose.HeadPitch = -30f;
            pose.ChestPitch = -8f;
            pose.PelvisY = 0.81f;
            pose.RElbow = 120f;
            FatalFightPose presenting = wave;
            presenting.ChestPitch = -4f;
            presenting.HeadPitch = -14f;
            presenting.RArmFwd = 52f;
            presenting.RArmOut = -14f;
            presenting.RElbow = 132f;
            presenting.LArmFwd = 40f;
            presenting.LArmOut = 40f;
            presenting.LElbow = 60f;
            FatalFightPose wave2 = wave;
            wave2.ChestPitch = -4f;
            wave2.HeadPitch = -14f;
            wave2.LArmFwd = 56f;
            wave2.LArmOut = -4f;
            wave2.LElbow = 130f;
            wave2.RArmFwd = 30f;
            wave2.RArmOut = 44f;
            wave2.RElbow = 60f;
            FatalFightPose elevated = wave;
            elevated.ChestYaw = 10f;
            elevated.ChestPitch = -4f;
            elevated.HeadPitch = -20f;
            elevated.RArmFwd = 168f;
            elevated.RArmOut = 14f;
            elevated.RElbow = 20f;
            elevated.LArmFwd = 16f;
            elevated.LArmOut = 22f;
            elevated.LElbow = 40f;
            FatalFightClip clip = new Cb("Win", false, body)
                .K(0, stand)
                .K(2, wave)
                .K(4, lift)
                .K(7, pose)
                .K(SlotCount, wave)
                .K(11, presenting)
                .K(13, wave2)
                .K(15, presenting)
                .K(17, elevated)
                .End(24);
            return clip;
        }

        /// <summary>
        /// The lose clip slumps, bends over into a held recovering pose and ends kneeling with the
        /// rear foot pitched 85°. The last key is at 13 and the clip runs to 20.
        /// </summary>
        private static FatalFightClip BuildLose(FatalFightBody body)
        {
            FatalFightPose stand = Stance(body);
            FatalFightPose slump = stand;
            slump.RootX = -0.05f;
            slump.LFoot.X += 0.05f;
            slump.RFoot.X += 0.05f;
            slump.PelvisY = 0.76f;
            slump.ChestPitch = 24f;
            slump.HeadPitch = 6f;
            slump.LArmFwd = 16f;
            slump.LArmOut = 20f;
            slump.LElbow = 20f;
            slump.RArmFwd = 10f;
            slump.RArmOut = 18f;
            slump.RElbow = 24f;
            FatalFightPose recovering = stand;
            recovering.PelvisY = 0.72f;
            recovering.PelvisPitch = 30f;
            recovering.AbdomenPitch = 10f;
            recovering.ChestPitch = 24f;
            recovering.HeadPitch = -6f;
            recovering.LArmFwd = 26f;
            recovering.LArmOut = 18f;
            recovering.LElbow = 20f;
            recovering.RArmFwd = 20f;
            recovering.RArmOut = 14f;
            recovering.RElbow = 24f;
            FatalFightPose hold = recovering;
            hold.PelvisY = 0.73f;
            hold.ChestPitch = 20f;
            hold.HeadPitch = -12f;
            FatalFightPose kneeling = stand;
            kneeling.PelvisY = 0.46f;
            kneeling.PelvisYaw = 30f;
            kneeling.PelvisPitch = 16f;
            kneeling.AbdomenPitch = 10f;
            kneeling.ChestPitch = 30f;
            kneeling.HeadPitch = 24f;
            kneeling.LFoot = V(0.32f, 0f, 0.12f);
            kneeling.RFoot = V(-0.36f, 0f, -0.16f);
            kneeling.RFootPitch = 85f;
            kneeling.LArmFwd = 30f;
            kneeling.LArmOut = 16f;
            kneeling.LElbow = 60f;
            kneeling.RArmFwd = 4f;
            kneeling.RArmOut = 20f;
            kneeling.RElbow = 10f;
            FatalFightClip clip = new Cb("Lose", false, body)
                .K(0, stand)
                .K(2, slump)
                .K(5, recovering)
                .K(8, hold)
                .K(SlotCount, recovering)
                .K(13, kneeling)
                .End(20);
            return clip;
        }

        // Per-tick position and facing of the victim during the throw.
        public static readonly float[] ThrowVictimX = { 0.84f, 0.82f, 0.82f, 0.80f, 0.74f, 0.64f, 0.42f, 0.30f, 0.30f, 0.88f, 1.38f, 1.38f, 1.38f, 1.38f };
        /// <summary>
        /// Y climbs to 1.79 at index 7, falls to 1.24 at index 9 and is 0 from index 10, the
        /// throw's Release tick, where X settles at 1.38. Each table has 14 entries, one per tick
        /// of the 14-tick throw clip.
        /// </summary>
        public static readonly float[] ThrowVictimY = { 0f, 0f, 0.03f, 0.06f, 0.39f, 0.84f, 1.48f, 1.79f, 1.77f, 1.24f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// Every entry of the facing table is −1.
        /// </summary>
        public static readonly int[] ThrowVictimFacing = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        // Clip builder: keys poses and derives the hurt boxes (head, torso, legs) for each key.
        private sealed class Cb
        {
            /// <summary>
            /// The clip that K, L, Ev and End fill. End returns it, and the travelling builders
            /// read it directly to call WithSpeed.
            /// </summary>
            public readonly FatalFightClip Clip;
            private readonly FatalFightBody body;
            /// <summary>
            /// A single skeleton per builder, rewritten by every key. The hit and hurt methods read
            /// whatever it last solved, so they must follow the key they belong to.
            /// </summary>
            private readonly FatalFightSkeleton sk = new FatalFightSkeleton();

            public Cb(string name, bool loop, FatalFightBody body)
            {
                Clip = new FatalFightClip(name, loop);
                this.body = body;
            }

            /// <summary>
            /// Keys a pose with the Hold segment.
            /// </summary>
            public Cb K(int tick, FatalFightPose p)
            {
                return Key(tick, p, FatalFightSegment.Hold);
            }

            /// <summary>
            /// Keys a pose with the Linear segment. Chains mix K and L freely.
            /// </summary>
            public Cb L(int tick, FatalFightPose p)
            {
                return Key(tick, p, FatalFightSegment.Linear);
            }

            /// <summary>
            /// Knees are corrected before keying, so the stored pose and the boxes use the same
            /// legs. Three hurt boxes are added per key (head, torso and legs) on top of any that
            /// HurtArm or HurtLeg add later.
            /// </summary>
            private Cb Key(int tick, FatalFightPose p, FatalFightSegment segment)
            {
                p = KneesForward(p, body);
                Clip.Key(tick, p, segment);
                sk.Solve(p, body, 0f, 0f, 1);

                Dunk98Vec3 head = sk.HeadCentre();
                // headHalf = 0.25 × 0.5 + 0.02 = 0.145 for this body. The box is 0.145 in half
                // height and 0.85 of that, 0.12325, in half width.
                float headHalf = body.HeadHeight * 0.5f + 0.02f;
                Clip.Hurt(FatalFightBox.Around(head.X, head.Y, headHalf * 0.85f, headHalf));

                Dunk98Xform pelvis = sk.Local[0];
                Dunk98Xform chest = sk.Local[2];
                // The torso box starts empty and grows to cover the pelvis origin, a point 0.12
                // along Z on bone 1, the chest origin, the chest at ShoulderY, and the origins of
                // bones 4 and 7, each point with its own margin.
                FatalFightBox torso = FatalFightBox.Empty;
                torso = torso.Include(pelvis.T, 0.15f);
                torso = torso.Include(sk.Local[1].Apply(new Dunk98Vec3(0f, 0f, 0.12f)), 0.1f);
                torso = torso.Include(chest.T, 0.16f);
                torso = torso.Include(chest.Apply(new Dunk98Vec3(0f, body.ShoulderY, 0f)), 0.14f);
                torso = torso.Include(sk.Local[4].T, 0.08f);
                torso = torso.Include(sk.Local[7].T, 0.08f);
                Clip.Hurt(torso);

                // The leg box covers the pelvis, both knees and both foot bones (12 and 15).
                FatalFightBox legs = FatalFightBox.Empty;
                legs = legs.Include(pelvis.T, 0.12f);
                legs = legs.Include(sk.Knee(true), 0.08f);
                legs = legs.Include(sk.Knee(false), 0.08f);
                legs = legs.Include(sk.Local[12].T, 0.08f);
                legs = legs.Include(sk.Local[15].T, 0.08f);
                // The bottom edge is pulled down to the lowest sole, so the box reaches the sole
                // even when none of the included points does.
                legs.Y0 = System.Math.Min(legs.Y0, sk.LowestSole());
                Clip.Hurt(legs);
                return this;
            }

            /// <summary>
            /// A box of the given half sizes centred on the right or left fist of the last solved
            /// skeleton.
            /// </summary>
            public Cb HitFist(bool right, float halfWidth, float halfHeight)
            {
                Dunk98Vec3 fist = sk.FistCentre(right);
                Clip.Hit(FatalFightBox.Around(fist.X, fist.Y, halfWidth, halfHeight));
                return this;
            }

            /// <summary>
            /// One box grown around both fists with the same margin, so it spans the gap between
            /// them.
            /// </summary>
            public Cb HitFists(float margin)
            {
                FatalFightBox box = FatalFightBox.Empty;
                box = box.Include(sk.FistCentre(true), margin);
                box = box.Include(sk.FistCentre(false), margin);
                Clip.Hit(box);
                return this;
            }

            /// <summary>
            /// Covers the foot bone origin (12 right, 15 left) and the toe tip at the full margin,
            /// and the heel at half the margin.
            /// </summary>
            public Cb HitFoot(bool right, float margin)
            {
                FatalFightBox box = FatalFightBox.Empty;
                box = box.Include(sk.Local[right ? 12 : 15].T, margin);
                box = box.Include(sk.FootTip(right), margin);
                box = box.Include(sk.Heel(right), margin * 0.5f);
                Clip.Hit(box);
                return this;
            }

            /// <summary>
            /// Uses bones 7 and 8, the left arm's first two bones by HurtArm's numbering, with the
            /// elbow at 0.8 of the margin, plus the head with 0.08.
            /// </summary>
            public Cb HitShoulder(float margin)
            {
                Dunk98Vec3 shoulder = sk.Local[7].T;
                Dunk98Vec3 elbow = sk.Local[8].T;
                Dunk98Vec3 head = sk.HeadCentre();
                FatalFightBox box = FatalFightBox.Empty;
                box = box.Include(shoulder, margin);
                box = box.Include(elbow, margin * 0.8f);
                box = box.Include(head, 0.08f);
                // The front edge is pushed a further 0.06 forward. With margin 0.10, the
                // shoulder's reach is 0.16 ahead of the bone.
                box.X1 += 0.06f;
                Clip.Hit(box);
                return this;
            }

            /// <summary>
            /// A box in the given fixed coordinates, independent of the skeleton. The throw and the
            /// quake stomp landing use it.
            /// </summary>
            public Cb HitBox(float x0, float y0, float x1, float y1)
            {
                Clip.Hit(new FatalFightBox(x0, y0, x1, y1));
                return this;
            }

            /// <summary>
            /// Bone 4 for the right arm and 7 for the left. The box covers that bone, the next one
            /// and the fist, with margins of 0.07, 0.065 and 0.07.
            /// </summary>
            public Cb HurtArm(bool right)
            {
                int bone = right ? 4 : 7;
                FatalFightBox box = FatalFightBox.Empty;
                box = box.Include(sk.Local[bone].T, 0.07f);
                box = box.Include(sk.Local[bone + 1].T, 0.065f);
                box = box.Include(sk.FistCentre(right), 0.07f);
                Clip.Hurt(box);
                return this;
            }

            /// <summary>
            /// Bone 10 for the right leg and 13 for the left. The box covers that bone, the knee,
            /// the foot bone and the toe tip, with margins shrinking from 0.09 to 0.05.
            /// </summary>
            public Cb HurtLeg(bool right)
            {
                int bone = right ? 10 : 13;
                FatalFightBox box = FatalFightBox.Empty;
                box = box.Include(sk.Local[bone].T, 0.09f);
                box = box.Include(sk.Knee(right), 0.08f);
                box = box.Include(sk.Local[bone + 2].T, 0.07f);
                box = box.Include(sk.FootTip(right), 0.05f);
                Clip.Hurt(box);
                return this;
            }

            /// <summary>
            /// Returns the builder, so events can be chained after keys and before End.
            /// </summary>
            public Cb Ev(FatalFightClipEvent id, int tick)
            {
                Clip.Event(id, tick);
                return this;
            }

            /// <summary>
            /// Closes the chain. It returns the clip rather than the builder, so WithSpeed or
            /// NoInBetween can follow it directly.
            /// </summary>
            public FatalFightClip End(int ticks)
            {
                Clip.End(ticks);
                return Clip;
            }
        }
    }
}
