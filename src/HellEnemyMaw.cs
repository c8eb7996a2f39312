/*
 * Builds the five-mask enemy model: a rock base part, then for each mask a plate parented to the
 * base, with three overlay parts parented to that plate (lit face, dark face and ember glow). It
 * then keys the Idle, Walk, Attack, Pain and Death clips. Every pose starts as a Spec, which holds
 * per-mask pitch, roll and offset deltas plus two visibility flags. A local delegate turns a Spec
 * into a Shooter98Pose by reading the part indices recorded while the masks are built. Vs and
 * Scale size the geometry, and the finished Height is measured from the rest pose.
 */
using System;

namespace InternetCafeIdle
{
    public static class HellEnemyMaw
    {
        public const string Id = "breachmaw";
        /// <summary>
        /// Length of every per-mask array here (MaskY, MaskYaw, MaskPitch and Spec's four arrays);
        /// changing it means resizing all of them.
        /// </summary>
        public const int MaskCount = 5;
        /// <summary>
        /// Multiplies model-space sizes; Vs applies it to every coordinate, and most Box and
        /// MaskBody arguments apply it by hand.
        /// </summary>
        public const float Scale = 2.4f;
        public const int AnticipationTicks = 8;

        /// <summary>
        /// Unscaled pivot height of each mask above the base, rising by 0.52 per mask; mask 0 sits
        /// at 1.1 * 2.4 = 2.64.
        /// </summary>
        private static readonly float[] MaskY = new float[]
        {
            1.1f,
            1.62f,
            2.14f,
            2.66f,
            3.18f,
        };

        /// <summary>
        /// Fixed yaw per mask in degrees, applied in every pose; Spec has no yaw field, so no clip
        /// changes it.
        /// </summary>
        private static readonly float[] MaskYaw = new float[]
        {
            -16f,
            10f,
            -6f,
            14f,
            0f,
        } ;

        /// <summary>
        /// Rest pitch per mask in degrees; Spec.Pitch is added on top, so a Spec pitch of 0
        /// reproduces this tilt.
        /// </summary>
        private static readonly float[] MaskPitch = new float[]
        {
            -6f,
            4f,
            -4f,
            6f,
            10f,
        } ;

        private static readonly string[] MawMaskRows = new string[]
        {
            "llkkjjiiiijjkkll",
            "lkjSSSSiiSSSSjkl",
            "kjSSiiiiiiiiSSjk",
            "kjiiiijiijiiiijk",
            "jSRRRiijjiiRRRSj",
            "jjSRRRijjiRRRSjj",
            "jjjSSRRjjRRSSjjj",
            "kjjjjSSjjSSjjjjk",
            "kjjiiijjjjiiijjk",
            "kkjiiijkkjiiijkk",
            "lkjjiijkkjiijjkl",
            "lkkjQQQQQQQQjkkl",
            "mlkkjQSSSSQjkklm",
            "mllkkkQQQQkkkllm",
            "nmllkkkkkkkkllmn",
            "nnmmllkkkkllmmnn",
        };

        /// <summary>
        /// Scales all three coordinates, so callers give points in unscaled units: Vs(0.3f, 3.7f,
        /// 0f) yields (0.72, 8.88, 0).
        /// </summary>
        private static Dunk98Vec3 Vs(float x, float y, float z)
        {
            return HellEnemyMesh.V(x * Scale, y * Scale, z * Scale);
        }

        /// <summary>
        /// Per-mask pose deltas. A new Spec has all deltas zero, eyes shown and glow hidden, which
        /// Pose turns into the rest pose.
        /// </summary>
        private sealed class Spec
        {
            public readonly float[] Pitch = new float[MaskCount];
            public readonly float[] Roll = new float[MaskCount];
            public readonly float[] Dy = new float[MaskCount];
            public readonly float[] Dz = new float[MaskCount];
            public bool Eyes = true;
            public bool Glow;

            /// <summary>
            /// Copies the arrays element by element, so a clip can alter a copy of idle without
            /// changing idle or any pose later built from it.
            /// </summary>
            public Spec Copy()
            {
                Spec s = new Spec { Eyes = this.Eyes, Glow = this.Glow };
                for (int i = 0; i < MaskCount; i++)
                {
                    s.Pitch[i] = this.Pitch[i];
                    s.Roll[i] = this.Roll[i];
                    s.Dy[i] = this.Dy[i];
                    s.Dz[i] = this.Dz[i];
                }
                return s;
            }

            /// <summary>
            /// Sets only Pitch and Dz on every mask and leaves Roll and Dy as they were; it returns
            /// this so it can chain after Copy.
            /// </summary>
            public Spec All(float pitch, float dz)
            {
                for (int i = 0; i < MaskCount; i++)
                {
                    Pitch[i] = pitch;
                    Dz[i] = dz;
                }
                return this;
            }
        }

        public static HellEnemyModel Create(HellEnemyArt art)
        {
            HellPalette p = art.Pal;
            Shooter98Model model = new Shooter98Model();

            Shooter98Texture litMaskTex = p.Tex(MawMaskRows);
            // The dark texture starts from the same rows with three palette colours swapped for
            // darker ones; a pose shows it in place of the lit face whenever it hides the eyes.
            Shooter98Texture darkMaskTex = p.Tex(MawMaskRows);
            darkMaskTex.Replace(p.EmberCore, p.Black);
            darkMaskTex.Replace(p.EmberOrange, p.R(4));
            darkMaskTex.Replace(p.WarningRed, p.R(2));

            // Base: a hooded rock silhouette looming above the hall.
            HellEnemyMesh baseMesh = new HellEnemyMesh();
            // Two stacked prisms form the body: the lower, wider eight-sided one spans y 0 to
            // 1.08, and the seven-sided one above it spans 1.08 to 2.28.
            baseMesh.Prism(0f, 0f, 0.0f, 1.08f, 1.32f * Scale, 8, p.K(2), p.K(3), p.K(3));
            baseMesh.Prism(0f, 0f, 1.08f, 2.28f, 0.98f * Scale, 7, p.K(3), p.K(4), p.K(4));
            baseMesh.HideBox(art.RockVein, -0.42f * Scale, 0.9f * Scale, -0.46f * Scale, 0.42f * Scale, 3.78f * Scale, 0.4f * Scale, p.K(3), p.K(5));
            // Six angles in radians around the base. Each spike runs outward from unscaled radius
            // 0.95 to 1.55, and odd-indexed tips sit 0.1 higher.
            float[] spikeAngles = new float[] { 0.3f, 1.4f, 2.5f, 3.6f, 4.7f, 5.6f };
            for (int i = 0; i < spikeAngles.Length; i++)
            {
                float a = spikeAngles[i];
                float sx = (float)Math.Sin(a);
                float sz = (float)Math.Cos(a);
                baseMesh.Spike(
                    Vs(sx * 0.95f, 0.3f, sz * 0.95f),
                    Vs(sx * 1.55f, 0.85f + 0.1f * (float)(i % 2), sz * 1.55f),
                    0.13f * Scale,
                    p.K(2),
                    p.K(4));
            }
            // Four spikes clustered near unscaled height 3.7, pointing up and outward.
            baseMesh.Spike(Vs(-0.3f, 3.7f, 0f), Vs(-0.62f, 4.25f, 0.1f), 0.14f * Scale, p.K(1), p.K(3));
            baseMesh.Spike(Vs(0.3f, 3.7f, 0f), Vs(0.58f, 4.32f, -0.05f), 0.14f * Scale, p.K(1), p.K(3));
            baseMesh.Spike(Vs(0f, 3.72f, -0.25f), Vs(0.05f, 4.4f, -0.45f), 0.15f * Scale, p.K(2), p.K(3));
            baseMesh.Spike(Vs(0f, 3.7f, 0.25f), Vs(-0.08f, 4.1f, 0.5f), 0.12f * Scale, p.K(1), p.K(4));
            // Glowing seams across the base.
            baseMesh.Box(-0.06f * Scale, 2.28f, 1.08f, 0.06f * Scale, 2.348f, 2.28f, p.EmberOrange);
            baseMesh.Box(1.08f, 2.28f, -0.1f * Scale, 2.28f, 2.348f, 0f, p.EmberOrange);
            baseMesh.Box(-0.92f * Scale, 1.08f, 0.4f * Scale, -0.7f * Scale, 1.148f, Scale, p.EmberCore);
            baseMesh.Box(0.7f * Scale, 1.08f, 0.55f * Scale, 1.1f * Scale, 1.148f, 0.65f * Scale, p.EmberOrange);
            // Parent -1 makes the base the root part; every mask hangs from this index.
            int baseIdx = model.AddPart("Base", -1, 0, 0, 0, baseMesh.Finish());

            // Part indices per mask, filled by the build loop below. The Pose delegate captures
            // these arrays, so it must not be called until that loop has run.
            int[] mask = new int[MaskCount];
            int[] face = new int[MaskCount];
            int[] dark = new int[MaskCount];
            int[] glow = new int[MaskCount];

            // Adds Spec pitch to the rest pitch, keeps the fixed yaw, and moves each mask by Dy
            // and Dz times Scale, so Dz 0.05 pushes a mask 0.12 forward. Eyes shows the lit face
            // and hides the dark one, or the reverse, and Glow toggles the ember box.
            Func<Spec, Shooter98Pose> Pose = delegate(Spec spec)
            {
                Shooter98Pose pose = model.NewPose();
                for (int i = 0; i < MaskCount; i++)
                {
                    pose.Set(mask[i], MaskPitch[i] + spec.Pitch[i], MaskYaw[i], spec.Roll[i]);
                    pose.Offset(mask[i], 0f, spec.Dy[i] * Scale, spec.Dz[i] * Scale);
                    pose.Hide(face[i], !spec.Eyes);
                    pose.Hide(dark[i], spec.Eyes);
                    pose.Hide(glow[i], !spec.Glow);
                }
                return pose;
            };

            // Masks: overlapping jagged plates, the rear one mostly concealed. Two thin
            // forehead horns ride on every plate so the litter reads as one creature.
            for (int i = 0; i < MaskCount; i++)
            {
                // Masks narrow as they rise: half-width 0.62 * 2.4 = 1.488 for mask 0 down to 0.46
                // * 2.4 = 1.104 for mask 4.
                float hw = (0.62f - i * 0.04f) * Scale;
                float y1 = MaskY[i] * Scale;
                // Alternates the horn tip height: 0.52 for even masks and -0.16 for odd ones,
                // before scaling.
                float side = ((i & 1) == 0 ? 0.52f : -0.16f) * Scale;
                HellEnemyMesh mm = new HellEnemyMesh();
                mm.MaskBody(hw, -0.27f * Scale, 0.27f * Scale, 0.3f * Scale, 0f, 0.3f * Scale, p.R(0), p.R(2), p.R(1), p.R(4));
                // Horn points divide hw by Scale because Vs scales them again. The root sits at 85
                // percent of the half-width and the tip 0.4 beyond the edge.
                mm.Horn(Vs(-hw / Scale * 0.85f, 0.18f, -0.04f), Vs(-hw / Scale - 0.24f, 0.24f, -0.08f), Vs(-hw / Scale - 0.4f, side / Scale, 0.06f), 0.075f * Scale, 0.05f * Scale, p.B(0), p.B(2));
                mm.Horn(Vs(hw / Scale * 0.85f, 0.18f, -0.04f), Vs(hw / Scale + 0.24f, 0.24f, -0.08f), Vs(hw / Scale + 0.4f, side / Scale, 0.06f), 0.075f * Scale, 0.05f * Scale, p.B(0), p.B(2));
                // Each mask pivots at its own height, 0.96 in front of the base centre.
                mask[i] = model.AddPart("Mask" + i, baseIdx, 0f, y1, 0.4f * Scale, mm.Finish());

                HellEnemyMesh face2 = new HellEnemyMesh();
                // The face overlays share the plate's outline 0.02 in front of it; parented with
                // zero offset, they follow every pose of their mask.
                face2.MaskFace(litMaskTex, hw, -0.27f * Scale, 0.27f * Scale, 0.3f * Scale, 0f, 0.02f);
                face[i] = model.AddPart("Face" + i, mask[i], 0f, 0f, 0f, face2.Finish());

                HellEnemyMesh dm = new HellEnemyMesh();
                dm.MaskFace(darkMaskTex, hw, -0.27f * Scale, 0.27f * Scale, 0.3f * Scale, 0f, 0.02f);
                dark[i] = model.AddPart("Dark" + i, mask[i], 0f, 0f, 0f, dm.Finish());

                HellEnemyMesh g = new HellEnemyMesh();
                // Ember glow below the mask's face. Stays in front of the plate.
                g.Box(-0.08f * Scale, -0.23f * Scale, 0.21f * Scale, 0.08f * Scale, -0.07f * Scale, 0.3025f * Scale, p.EmberCore);
                glow[i] = model.AddPart("Glow" + i, mask[i], 0f, 0f, 0f, g.Finish());
            }

            HellEnemyModel built = new HellEnemyModel();
            built.Id = Id;
            built.Model = model;

            // Idle: each mask in turn tips forward and out, one after another.
            Spec idle = new Spec();
            // Rest pose with all deltas zero, reused as the last key of Attack and Pain and for
            // measuring Height.
            Shooter98Pose idlePose = Pose(idle);
            Shooter98Clip idleClip = new Shooter98Clip("Idle", true);
            // One key per mask, each tipping only that mask to pitch -7 and out by 0.05; in the
            // looping clip the motion passes up the stack and back to mask 0.
            for (int i = 0; i < MaskCount; i++)
            {
                Spec s = idle.Copy();
                s.Dz[i] = 0.05f;
                s.Pitch[i] = -7f;
                idleClip.Key(Pose(s), 3);
            }
            built.Clips[(int)PartWayEnemyAnim.Idle] = idleClip;
            // Walk reuses the idle clip, so this creature shows no separate walk.
            built.Clips[(int)PartWayEnemyAnim.Walk] = idleClip;

            // Attack: masks lift back while the ember glow shows, then rock
            // between two poses before settling.
            Spec liftA = idle.Copy().All(-12f, -0.06f);
            liftA.Glow = true;
            Spec liftB = idle.Copy().All(-18f, -0.11f);
            liftB.Glow = true;
            Spec call = idle.Copy().All( 9f, 0.09f);
            call.Glow = true;
            for (int i = 0; i < MaskCount; i++)
            {
                // Even masks roll +5 and odd masks -5, twisting the stack in alternating
                // directions.
                call.Roll[i] = (i & 1) == 0 ? 5f : -5f;
            }
            Spec shout = idle.Copy().All(-4f, -0.02f);
            shout.Glow = true;
            // rigor and curl are each built once, then keyed three and two times alternately,
            // before a small forward settle and the rest pose.
            Shooter98Pose rigor = Pose(call);
            Shooter98Pose curl = Pose(shout);
            built.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Attack", false)
                .Key(Pose(liftA), 4).Key(Pose(liftB), 4)
                .Key(rigor, 2).Key(curl, 3).Key(rigor, 2).Key(curl, 3).Key(rigor, 2)
                .Key(Pose(idle.Copy().All(3f, 0.03f)), 2)
                .Key(idlePose, 3);

            // Hit: masks jerk back, then recover in the opposing direction.
            Spec hitA = idle.Copy().All(-6f, -0.04f);
            Spec hitB = idle.Copy();
            for (int i = 0; i < MaskCount; i++)
            {
                // Even and odd masks roll opposite ways, and hitB reverses each sign at a smaller
                // angle, which gives the recoil.
                hitA.Roll[i] = (i & 1) == 0 ? 10f : -10f;
                hitB.Roll[i] = (i & 1) == 0 ? -6f : 6f;
            }
            hitA.Eyes = false;
            built.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false)
                .Key(Pose(hitA), 1).Key(Pose(hitB), 1).Key(idlePose, 2);

            // Death starts from the hit pose and worsens in stages: deathB tips the top two masks,
            // deathC adds mask 2 and drops masks 3 and 4, and deathD sets every mask from the
            // tables below.
            Spec deathA = hitA.Copy();
            deathA.Eyes = false;
            Spec deathB = deathA.Copy();
            deathB.Pitch[3] = 25f; deathB.Roll[3] = 12f;
            deathB.Pitch[4] = 30f; deathB.Roll[4] = -15f; deathB.Dz[4] = 0.10f;
            Spec deathC = deathB.Copy();
            deathC.Pitch[2] = 20f; deathC.Dy[3] = -0.6f; deathC.Dz[3] = 0.3f; deathC.Pitch[3] = 55f;
            deathC.Dy[4] = -1.0f; deathC.Dz[4] = 0.35f; deathC.Pitch[4] = 65f;
            Spec deathD = deathC.Copy();
            // Higher masks fall farther: mask 4 drops 2.42 * 2.4 = 5.808 and moves 0.78 * 2.4 =
            // 1.872 forward, while mask 0 barely moves.
            float[] deathPitch = new float[] { 18f, 26f, 36f, 52f, 82f };
            float[] deathRoll = new float[] { 6f, -10f, 14f, -24f, 20f };
            float[] deathDy = new float[] { -0.04f, -0.10f, -0.26f, -1.52f, -2.42f };
            float[] deathDz = new float[] { 0.02f, 0.06f, 0.10f, 0.52f, 0.78f };
            for (int i = 0; i < MaskCount; i++)
            {
                deathD.Pitch[i] = deathPitch[i];
                deathD.Roll[i] = deathRoll[i];
                deathD.Dy[i] = deathDy[i];
                deathD.Dz[i] = deathDz[i];
            }
            built.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false)
                .Key(Pose(deathA), 2).Key(Pose(deathB), 2).Key(Pose(deathC), 2).Key(Pose(deathD), 1);

            // Measured on the rest pose only, so clip poses that raise masks can reach above
            // Height.
            built.Height = HellEnemyRig.Highest(model, idlePose);
            return built;
        }
    }
}
