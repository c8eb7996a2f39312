/*
 * Assembles a fighter definition for a plain mannequin: its mesh, two colour palettes, a standing
 * clip and a jab clip. Create builds one standard body and passes it to BuildModel, BuildStance
 * and BuildJab, so geometry, poses and hurt boxes all measure from the same proportions.
 * BuildModel fills numbered piece meshes on a builder, colours faces by slot index into each
 * palette, and lets the right limbs reuse the left limbs' meshes. Both clips start from the Stance
 * pose and vary a few fields per key, and the jab's hit box is placed by solving its impact pose
 * on a scratch skeleton.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public static class FatalFightFighterMannequin
    {
        // Named material slots; each palette holds one colour per slot.
        public const int Body = 0;
        public const int Joint = 1;
        public const int Head = 2;
        public const int Mitt = 3;
        public const int Foot = 4;
        public const int Belt = 5;
        /// <summary>
        /// SlotCount must equal the number of slot constants above, since the builder is sized with
        /// it and every palette passed to it supplies exactly six colours in slot order.
        /// </summary>
        public const int SlotCount = 6;

        /// <summary>
        /// Only the Stand and LightPunch moves are filled in here; the definition is keyed by the
        /// "mannequin" identifier with "MANNEQUIN" as its second name.
        /// </summary>
        public static FatalFightFighterDef Create()
        {
            FatalFightBody body = FatalFightBody.Standard();
            FatalFightModel model = BuildModel(body);

            FatalFightFighterDef def = new FatalFightFighterDef("mannequin", "MANNEQUIN", model);
            def.Set(FatalFightMove.Stand, BuildStance(body));
            def.Set(FatalFightMove.LightPunch, BuildJab(body));
            return def;
        }

        // ------------------------------------------------------------------
        // Model geometry
        // ------------------------------------------------------------------

        public static FatalFightModel BuildModel(FatalFightBody body)
        {
            // Pieces are addressed by index; only 0 to 6 and 10 to 12 get geometry here, and the
            // rest come from Share calls further down.
            FatalFightModelBuilder builder = new FatalFightModelBuilder(body, SlotCount);

            // Pelvis, with the belt on its middle band.
            FatalFightShapes.Loft(builder.Piece(0), 8,
                new float[] { -0.085f, 0.06f, body.PelvisTop + 0.01f },
                new float[] { 0.12f, 0.15f, 0.14f },
                new float[] { 0.085f, 0.10f, 0.095f },
                new float[] { 0.0f, 0.0f, 0.0f },
                null, new FatalFightFaceSlot((band, face) => band == 1 ? Belt : Body),
                0, -1);

            // Abdomen.
            FatalFightShapes.Loft(builder.Piece(1), 8,
                new float[] { -0.02f, body.Abdomen + 0.01f },
                new float[] { 0.13f, 0.15f },
                new float[] { 0.09f, 0.10f },
                new float[] { 0.0f, 0.005f },
                null, new FatalFightFaceSlot((band, face) => Body),
                -1, -1);

            // Chest, closed across its top.
            FatalFightShapes.Loft(builder.Piece(2), 8,
                new float[] { -0.02f, 0.17f, body.NeckY + 0.03f },
                new float[] { 0.15f, 0.20f, 0.10f },
                new float[] { 0.10f, 0.12f, 0.065f },
                new float[] { 0.005f, 0.01f, -0.01f },
                null, new FatalFightFaceSlot((band, face) => Body),
                -1, 0);

            // The neck column and the skull are both lofted into this one piece, so they move
            // together as the head.
            FatalFightMesh head = builder.Piece(3);

            // Neck column.
            FatalFightShapes.Loft(head, 4,
                new float[] { -0.03f, 0.07f },
                new float[] { 0.042f, 0.040f },
                new float[] { 0.044f, 0.042f },
                new float[] { 0.0f, 0.0f },
                null, new FatalFightFaceSlot((band, face) => Joint),
                -1, -1);

            // The skull.
            FatalFightShapes.Loft(head, 8,
                new float[] { 0.045f, 0.130f, 0.215f, body.HeadHeight },
                new float[] { 0.066f, 0.086f, 0.082f, 0.058f },
                new float[] { 0.082f, 0.102f, 0.098f, 0.070f },
                new float[] { 0.018f, 0.006f, -0.004f, -0.010f },
                null, new FatalFightFaceSlot((band, face) => Head),
                2, 2);

            // Upper arm: from the shoulder down to the elbow.
            FatalFightShapes.Loft(builder.Piece(4), 6,
                new float[] { -body.UpperArm - 0.01f, 0.05f },
                new float[] { 0.042f, 0.060f },
                new float[] { 0.045f, 0.060f },
                new float[] { 0.0f, 0.0f },
                null, new FatalFightFaceSlot((band, face) => Body),
                -1, 0);

            // Forearm: from the elbow down to the wrist.
            FatalFightShapes.Loft(builder.Piece(5), 6,
                new float[] { -body.Forearm, 0.025f },
                new float[] { 0.036f, 0.046f },
                new float[] { 0.038f, 0.048f },
                new float[] { 0.0f, 0.0f },
                null, new FatalFightFaceSlot((band, face) => Joint),
                -1, -1);

            // Simplified mitt.
            FatalFightShapes.Box(builder.Piece(6),
                new Dunk98Vec3(-0.045f, -body.Fist - 0.01f, -0.040f),
                new Dunk98Vec3(0.045f, 0.005f, 0.055f),
                Mitt);

            // Thigh.
            FatalFightShapes.Loft(builder.Piece(10), 8,
                new float[] { -body.Thigh - 0.01f, 0.05f },
                new float[] { 0.060f, 0.088f },
                new float[] { 0.066f, 0.092f },
                new float[] { 0.0f, 0.005f },
                null, new FatalFightFaceSlot((band, face) => Body),
                -1, -1);

            // Shin, tapering through the ankle.
            FatalFightShapes.Loft(builder.Piece(11), 6,
                new float[] { -body.Shin + 0.02f, 0.025f },
                new float[] { 0.042f, 0.058f },
                new float[] { 0.045f, 0.064f },
                new float[] { 0.0f, -0.008f },
                null, new FatalFightFaceSlot((band, face) => Joint),
                -1, -1);

            // The foot is built from hand-placed quads rather than a loft.
            BuildFoot(builder.Piece(12), body);

            // The right arm and leg reuse the left side's geometry.
            builder.Share(7, 4);
            // Pieces 7, 8 and 9 take the meshes of 4, 5 and 6 (upper arm, forearm, mitt), and 13,
            // 14 and 15 take those of 10, 11 and 12 (thigh, shin, foot).
            builder.Share(8, 5);
            builder.Share(9, 6);
            builder.Share(13, 10);
            builder.Share(14, 11);
            builder.Share(15, 12);

            // Colours follow slot order Body, Joint, Head, Mitt, Foot, Belt, so index 5 is the
            // belt: near black here, and the red (132, 52, 44) in palette 1.
            builder.Palette(0, new Color32[]
            {
                Rgb(150, 150, 146), Rgb(104, 104, 100), Rgb(172, 172, 166),
                Rgb(122, 122, 118), Rgb(78, 78, 76), Rgb(58, 58, 56)
            });
            builder.Palette(1, new Color32[]
            {
                Rgb(118, 128, 148), Rgb(80, 88, 104), Rgb(140, 150, 168),
                Rgb(96, 104, 122), Rgb(60, 66, 80), Rgb(132, 52, 44)
            });
            // Build is called last, after every piece, share and palette has been set on the
            // builder.
            return builder.Build();
        }

        /// <summary>
        /// Lays out eight corners of a tapered block plus one interior point, then closes it with
        /// six quads in the Foot slot.
        /// </summary>
        private static void BuildFoot(FatalFightMesh mesh, FatalFightBody body)
        {
            // The sole sits AnkleHeight below the piece origin, and the box runs from HeelBack
            // behind the origin to ToeFront ahead of it.
            float rest = -body.AnkleHeight;
            float heel = -body.HeelBack;
            float toe = body.ToeFront;
            float half = body.FootHalfWidth;

            Dunk98Vec3 hl = new Dunk98Vec3(-half, rest, heel);
            Dunk98Vec3 hr = new Dunk98Vec3(half, rest, heel);
            // The toe end is narrower than the heel: 0.85 of the half width at the sole and 0.75
            // at the top.
            Dunk98Vec3 tl = new Dunk98Vec3(-half * 0.85f, rest, toe);
            Dunk98Vec3 tr = new Dunk98Vec3(half * 0.85f, rest, toe);
            // The heel's top corners sit at a fixed 0.035 above the origin while the toe's sit
            // 0.035 above the sole, so the instep slopes down toward the toes.
            Dunk98Vec3 hlU = new Dunk98Vec3(-half * 0.9f, 0.035f, heel + 0.010f);
            Dunk98Vec3 hrU = new Dunk98Vec3(half * 0.9f, 0.035f, heel + 0.010f);
            Dunk98Vec3 tlU = new Dunk98Vec3(-half * 0.75f, rest + 0.035f, toe);
            Dunk98Vec3 trU = new Dunk98Vec3(half * 0.75f, rest + 0.035f, toe);
            Dunk98Vec3 ball = new Dunk98Vec3(0f, rest + 0.040f, 0.050f);

            int flags = 7;
            mesh.AddQuad(hl, hr, tr, tl, ball, Foot, flags);     // sole
            mesh.AddQuad(hlU, hrU, trU, tlU, ball, Foot, flags);  // instep
            mesh.AddQuad(hl, tl, tlU, hlU, ball, Foot, flags);    // outside
            mesh.AddQuad(hr, tr, trU, hrU, ball, Foot, flags);    // inside
            mesh.AddQuad(tl, tr, trU, tlU, ball, Foot, flags);    // toe
            mesh.AddQuad(hl, hr, hrU, hlU, ball, Foot, flags);    // heel
        }

        // ------------------------------------------------------------------
        // Poses and clips
        // ------------------------------------------------------------------

        // Pose fields are Euler angles in degrees.

        public static FatalFightPose Stance(FatalFightBody body)
        {
            // Starts from the neutral pose for this body and overrides only the fields a fighting
            // stance changes; anything not set keeps its neutral value.
            FatalFightPose p = FatalFightPose.Neutral(body);

            // PelvisY is set as an absolute height, while the variant poses in the clips shift it
            // by small amounts from this value.
            p.PelvisY = 0.885f;
            p.PelvisYaw = 34f;
            p.PelvisPitch = 4f;
            p.AbdomenPitch = 3f;
            p.ChestYaw = 12f;
            p.ChestPitch = 5f;

            p.HeadYaw = -40f;
            p.HeadPitch = 7f;

            p.LArmFwd = 38f; p.LArmOut = 34f; p.LElbow = 98f; p.LWrist = 8f;
            p.RArmFwd = 26f; p.RArmOut = -4f; p.RElbow = 124f; p.RWrist = 6f;

            // The left foot is placed forward (z 0.06) and the right back (z -0.11), 0.49 apart
            // sideways, with the rear foot turned out 48 degrees.
            p.LFoot = new Dunk98Vec3(0.25f, 0f, 0.06f);
            p.LFootOut = 12f;
            p.RFoot = new Dunk98Vec3(-0.24f, 0f, -0.11f);
            p.RFootOut = 48f;
            p.RKneeOut = 8f;
            return p;
        }

        /// <summary>
        /// Builds the idle clip from the stance plus four small variations that dip, settle, rise
        /// and sway around it.
        /// </summary>
        public static FatalFightClip BuildStance(FatalFightBody body)
        {
            FatalFightPose stance = Stance(body);

            FatalFightPose dip = stance;
            // Dipping 0.022 takes the pelvis from 0.885 to 0.863, the lowest point of the cycle;
            // settle, rise and sway move it by 0.004 down, 0.006 up and 0.012 down.
            dip.PelvisY -= 0.022f;
            dip.PelvisRoll = 2f;
            dip.ChestPitch = 7f;
            dip.RElbow = 130f;
            dip.LArmFwd = 35f;
            dip.HeadPitch = 9f;

            FatalFightPose settle = stance;
            settle.PelvisY -= 0.004f;
            settle.HeadPitch = 5f;
            settle.LArmFwd = 40f;

            FatalFightPose rise = stance;
            rise.PelvisY += 0.006f;
            rise.ChestYaw = 15f;
            rise.LArmFwd = 41f;
            rise.LElbow = 95f;
            rise.RArmFwd = 29f;

            FatalFightPose sway = stance;
            sway.PelvisY -= 0.012f;
            sway.PelvisRoll = -1f;
            sway.HeadYaw = -37f;

            // Keys fall on frames 0, 3, 6, 8 and 11, with End(16) closing the clip, so the sway
            // key spans the last five frames; Hold and Linear segments alternate between keys.
            FatalFightClip clip = new FatalFightClip("Stance", true)
                .Key(0, stance, FatalFightSegment.Linear)
                .Key(3, dip, FatalFightSegment.Hold)
                .Key(6, settle, FatalFightSegment.Linear)
                .Key(8, rise, FatalFightSegment.Hold)
                .Key(11, sway, FatalFightSegment.Linear)
                .End(16);

            // Hurt boxes are fitted once all keys and the end frame are set.
            clip.FitHurtBoxes(body);
            return clip;
        }

        /// <summary>
        /// Builds a one-shot jab: a short windup, the arm snapping out on frame 2, then an unwind
        /// and a settle back to the ready pose by frame 8.
        /// </summary>
        public static FatalFightClip BuildJab(FatalFightBody body)
        {
            FatalFightPose ready = Stance(body);

            FatalFightPose windup = ready;
            windup.ChestYaw = 7f;
            windup.LArmFwd = 33f;
            windup.LElbow = 110f;
            windup.PelvisY -= 0.010f;
            windup.HeadPitch = 9f;

            // At impact the left elbow opens from 98 degrees to 6, nearly straight, with the arm
            // raised to 86 forward and the torso yawing further into the punch.
            FatalFightPose impact = ready;
            impact.PelvisYaw = 40f;
            impact.PelvisPitch = 8f;
            impact.ChestYaw = 28f;
            impact.ChestPitch = 7f;
            impact.HeadYaw = -52f;
            impact.HeadPitch = 9f;
            impact.LArmFwd = 86f;
            impact.LArmOut = 58f;
            impact.LElbow = 6f;
            impact.LWrist = 0f;
            impact.RArmFwd = 30f;
            impact.RElbow = 130f;
            impact.RFootPitch = 14f;

            FatalFightPose unwind = ready;
            unwind.ChestYaw = 18f;
            unwind.LArmFwd = 62f;
            unwind.LArmOut = 46f;
            unwind.LElbow = 62f;

            FatalFightPose settle = ready;
            settle.LElbow = 102f;
            settle.PelvisY -= 0.008f;

            // Solve the impact pose once to lock the hit volume to the actual fist.
            FatalFightSkeleton scratch = new FatalFightSkeleton();
            // The scratch skeleton is only used to read a position; the solved impact pose gives
            // the fist centre used for the hit box below.
            scratch.Solve(impact, body, 0f, 0f, 1);
            Dunk98Vec3 fist = scratch.FistCentre(false);

            // Hit follows the frame 2 key, and the Active event at 2 and Recover at 4 mark the
            // same span as the impact-to-unwind keys; End(10) leaves two frames after the final
            // ready key.
            FatalFightClip clip = new FatalFightClip("Jab", false)
                .Key(0, ready, FatalFightSegment.Hold)
                .Key(1, windup, FatalFightSegment.Hold)
                .Key(2, impact, FatalFightSegment.Hold)
                .Hit(FatalFightBox.Around(fist.X, fist.Y, 0.090f, 0.070f))
                .Key(4, unwind, FatalFightSegment.Linear)
                .Key(6, settle, FatalFightSegment.Hold)
                .Key(8, ready, FatalFightSegment.Hold)
                .End(10)
                .Event(FatalFightClipEvent.Active, 2)
                .Event(FatalFightClipEvent.Recover, 4);
            // As in the stance clip, hurt boxes are fitted after the clip is fully keyed.
            clip.FitHurtBoxes(body);
            return clip;
        }

        /// <summary>
        /// Keeps the palette tables short by forwarding to FatalFightPalette.Rgb.
        /// </summary>
        private static Color32 Rgb(int r, int g, int b)
        {
            return FatalFightPalette.Rgb(r, g, b);
        }
    }
}
