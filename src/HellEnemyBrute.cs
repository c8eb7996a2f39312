/*
 * Builds the brute enemy as a jointed hierarchy of box-based meshes, then poses it into five
 * animation clips that are returned inside a HellEnemyModel. Create first adds every part to one
 * Shooter98Model and keeps each part's index. The local parms function needs those indices to turn
 * a Spec of joint angles and visibility flags into a pose. Each clip pose comes from copying a
 * base Spec and changing a few fields, so it differs from the rest stance only where it sets
 * something. The height is taken last, from the idle pose.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // ============================================================================
    // [model:brute] A broad, heavy brute on stubby legs: head sunk into the
    // shoulders under a horned mask, shoulder blocks with spikes, and a chest
    // grille that swaps from cold to hot while it attacks.
    public static class HellEnemyBrute
    {
        public const string Id = "brute";
        public const int ReleaseTick = 6;

        /// <summary>
        /// Holds joint angles and visibility flags for one pose, and parms reads every field. Each
        /// per-limb array has two entries: index 0 for the L side and 1 for R, matching the side
        /// loop in Create.
        /// </summary>
        private sealed class Spec
        {
            public float HipsPitch, HipsRoll;
            public float TorsoPitch = 12f, TorsoYaw, TorsoRoll;
            public float TorsoDz;
            public float HeadPitch = -10f, HeadYaw, HeadRoll;
            /// <summary>
            /// Hot swaps the chest grille to its hot plate, Dark hides the cold plate, and Eyes
            /// picks the lit face over the dark one; the Hide chain in parms applies all three.
            /// </summary>
            public bool Hot, Dark, Eyes = true;
            public float[] Arm = { -6f, -6f };
            public float[] ArmRoll = { -6f, 6f };
            public float[] Fore = { -14f, -14f };
            public float[] Thigh = { -10f, 6f };
            public float[] Shin = { 12f, 8f };
            public float[] Foot = { -2f, -14f };

            /// <summary>
            /// MemberwiseClone copies the float and bool fields but leaves the arrays shared, so
            /// each array is cloned here. Without that, a limb edit made through Leg or Arms on a
            /// copy would also change the Spec it came from.
            /// </summary>
            public Spec Copy()
            {
                var s = (Spec)MemberwiseClone();
                s.Arm = (float[])Arm.Clone(); s.ArmRoll = (float[])ArmRoll.Clone();
                s.Fore = (float[])Fore.Clone(); s.Thigh = (float[])Thigh.Clone();
                s.Shin = (float[])Shin.Clone(); s.Foot = (float[])Foot.Clone();
                return s;
            }
            /// <summary>
            /// Sets one leg in place and returns the same Spec so calls can chain. Calling it on
            /// the shared base k would change every copy made afterwards.
            /// </summary>
            public Spec Leg(int side, float thigh, float shin, float foot)
            {
                Thigh[side] = thigh; Shin[side] = shin; Foot[side] = foot;
                return this;
            }
            /// <summary>
            /// Sets both upper arms to one angle and both forearms to another, and leaves ArmRoll
            /// as it was.
            /// </summary>
            public Spec Arms(float arm, float fore)
            {
                Arm[0] = Arm[1] = arm; Fore[0] = Fore[1] = fore;
                return this;
            }
        }

        public static HellEnemyModel Create(HellEnemyArt art)
        {
            HellPalette q = art.Pal;
            var model = new Shooter98Model();

            // ---- Part graph: Hips › Torso › Head (+ faces), Torso › Arm×2, Hips › Leg×2.
            int hips;
            {
                var m = new HellEnemyMesh();
                m.Box(-0.32f, -0.16f, -0.24f, 0.32f, 0.12f, 0.22f, q.U(2), q.U(2), q.U(1), q.U(4), q.U(1), q.U(3));
                // Hips is added with parent -1 and a y offset of 1.0; every other part hangs under
                // it, either directly or through the torso.
                hips = model.AddPart("Hips", -1, 0f, 1.0f, 0f, m.Finish());
            }
            int torso;
            {
                // Broad hide body with chest and belly plates.
                var m = new HellEnemyMesh();
                m.HideBox(art.Hide, -0.48f, 0f, -0.34f, 0.48f, 0.96f, 0.30f, q.R(0), q.R(4));
                m.Box(-0.30f, 0.26f, 0.30f, 0.30f, 0.78f, 0.36f,
                    q.U(3), q.U(3), q.U(2), q.U(5), q.U(4), q.U(4));
                m.Box(-0.38f, 0.02f, 0.28f, 0.38f, 0.24f, 0.38f, q.U(2), q.U(2), q.U(1), q.U(5), q.U(2), q.U(3));
                // shoulder blocks with spikes rising over them
                m.Box(-0.70f, 0.70f, -0.30f, -0.40f, 1.04f, 0.26f, q.U(2), q.U(3), q.U(1), q.U(4), q.U(2), q.U(3));
                m.Box(0.40f, 0.70f, -0.30f, 0.70f, 1.04f, 0.26f, q.U(3), q.U(2), q.U(1), q.U(4), q.U(2), q.U(3));
                m.Spike(HellEnemyMesh.V(-0.56f, 1.02f, 0f), HellEnemyMesh.V(-0.66f, 1.26f, 0.06f), 0.08f, q.B(1), q.B(3));
                m.Spike(HellEnemyMesh.V(0.56f, 1.02f, 0f), HellEnemyMesh.V(0.66f, 1.26f, 0.06f), 0.08f, q.B(1), q.B(3));
                m.Prism(-0.22f, -0.40f, 0.50f, 1.30f, 0.09f, 6,
                    q.U(2), q.U(3), q.Black);
                m.Prism(0.22f, -0.40f, 0.50f, 1.20f, 0.09f, 6,
                    q.U(2), q.U(3), q.Black);
                torso = model.AddPart("Torso", hips, 0f, 0.10f, 0f, m.Finish());
            }
            int grilleCold, grilleHot;
            {
                // Chest grille: the cold plate shows normally, the hot one
                // while attacking; neither shows once it goes dark.
                var m = new HellEnemyMesh();
                m.PlateZ(art.GrilleCold, -0.27f, 0.29f, 0.27f, 0.75f, 0.365f);
                // Both grille plates hang on the torso at zero offset with the same rectangle, so
                // they take the same spot. The Hide chain in parms never leaves both visible at
                // once.
                grilleCold = model.AddPart("GrilleCold", torso, 0, 0f, 0f, m.Finish());
                var h = new HellEnemyMesh();
                h.PlateZ(art.GrilleHot, -0.27f, 0.29f, 0.27f, 0.75f, 0.365f);
                grilleHot = model.AddPart("GrilleHot", torso, 0, 0f, 0f, h.Finish());
            }
            int head, face, faceDark;
            {
                // Head sunk into the shoulders under the mask, with two horns
                // curving forward off the dome.
                var m = new HellEnemyMesh();
                m.MaskBody(0.19f, -0.15f, 0.15f, 0.22f, 0.02f, 0.18f,
                    q.R(0), q.R(2), q.R(1), q.R(4));
                m.Horn(HellEnemyMesh.V(-0.12f, 0.10f, 0), HellEnemyMesh.V(-0.25f, 0.18f, 0.06f),
                    HellEnemyMesh.V(-0.27f, 0.12f, 0.28f), 0.05f, 0.035f, q.B(0), q.B(2));
                m.Horn(HellEnemyMesh.V(0.12f, 0.10f, 0), HellEnemyMesh.V(0.25f, 0.18f, 0.06f),
                    HellEnemyMesh.V(0.27f, 0.12f, 0.28f), 0.05f, 0.035f, q.B(0), q.B(2));
                // The head attaches at y 1.04, which is level with the tops of the shoulder blocks
                // (they span y 0.70 to 1.04). That is what sinks it between them.
                head = model.AddPart("Head", torso, 0f, 1.04f, 0.12f, m.Finish());

                var f = new HellEnemyMesh();
                f.MaskFace(art.MaskLit, 0.19f, -0.15f, 0.15f, 0.22f, 0.02f, 0.006f);
                // Face and FaceDark repeat the MaskBody dimensions at zero offset on the head, so
                // either mask face lines up on the dome. parms shows exactly one of the two.
                face = model.AddPart("Face", head, 0, 0, 0, f.Finish());
                var d = new HellEnemyMesh();
                d.MaskFace(art.MaskDark, 0.19f, -0.15f, 0.15f, 0.22f, 0.02f, 0.006f);
                faceDark = model.AddPart("FaceDark", head, 0, 0, 0, d.Finish());
            }
            // ---- Arms & legs (named L/R).
            var arm = new int[2]; var fore = new int[2];
            var thigh = new int[2]; var shin = new int[2]; var foot = new int[2];
            for (int side = 0; side < 2; side++)
            {
                // dir mirrors the joint x offsets: side 0 gets negative x and the tag L, side 1
                // positive x and R. For example, the arm pivots sit at -0.60 or 0.60, inside the
                // shoulder blocks that span 0.40 to 0.70 in x.
                float dir = side == 0 ? -1f : 1f;
                string tag = side == 0 ? "L" : "R";
                {
                    var m = new HellEnemyMesh();
                    m.Box(-0.13f, -0.50f, -0.14f, 0.13f, 0.06f, 0.14f,
                        q.R(2), q.R(2), q.R(1), q.R(4), q.R(1), q.R(3));
                    arm[side] = model.AddPart("Arm" + tag, torso, dir * 0.60f, 0.82f, -0.02f, m.Finish());
                    var g = new HellEnemyMesh();
                    g.Box(-0.17f, -0.52f, -0.17f, 0.17f, 0.02f, 0.17f,
                        q.U(2), q.U(2), q.U(1), q.Black, q.U(1), q.U(3));
                    g.Box(-0.18f, -0.30f, -0.18f, 0.18f, -0.22f, 0.18f,
                        q.U(5), q.U(5), q.U(4), q.U(6), q.U(4), q.U(5));
                    // The forearm pivot at -0.48 sits just above the bottom of the upper-arm mesh
                    // at -0.50, so the two boxes overlap slightly at the elbow.
                    fore[side] = model.AddPart("Fore" + tag, arm[side], 0f, -0.48f, 0f, g.Finish());
                }
                {
                    var m = new HellEnemyMesh();
                    m.Box(-0.15f, -0.48f, -0.16f, 0.15f, 0.06f, 0.16f,
                        q.R(2), q.R(2), q.R(1), q.R(4), q.R(1), q.R(3));
                    thigh[side] = model.AddPart("Thigh" + tag, hips, dir * 0.25f, -0.08f, 0f, m.Finish());
                    var h2 = new HellEnemyMesh();
                    h2.Box(-0.13f, -0.44f, -0.13f, 0.13f, 0.02f, 0.13f,
                        q.U(2), q.U(2), q.U(1), q.U(4), q.U(1), q.U(3));
                    // The shin pivots at -0.46 against a thigh mesh reaching -0.48, and the foot
                    // at -0.42 against a shin reaching -0.44, so each leg joint has a small
                    // overlap.
                    shin[side] = model.AddPart("Shin" + tag, thigh[side], 0f, -0.46f, 0f, h2.Finish());
                    var hf = new HellEnemyMesh();
                    hf.Box(-0.17f, -0.07f, -0.17f, 0.17f, 0.04f, 0.27f,
                        q.K(4), q.K(4), q.K(3), q.K(6), q.Black, q.K(5));
                    foot[side] = model.AddPart("Foot" + tag, shin[side], 0f, -0.42f, 0f, hf.Finish());
                }
            }

            // ---- Clips[0..4]: Idle, Walk, Attack, Pain, Death.
            Shooter98Pose parms(Spec spec)
            {
                // parms reads the part indices captured from Create, so it is only called once
                // every part has been added. Every part gets its angles from the Spec, and the
                // torso is also shifted along its third offset axis by TorsoDz.
                var pose = model.NewPose();
                pose.Set(hips, spec.HipsPitch, 0f, spec.HipsRoll);
                pose.Set(torso, spec.TorsoPitch, spec.TorsoYaw, spec.TorsoRoll).Offset(torso, 0f, 0f, spec.TorsoDz);
                pose.Set(head, spec.HeadPitch, spec.HeadYaw, spec.HeadRoll);
                for (int side = 0; side < 2; side++)
                {
                    pose.Set(arm[side], spec.Arm[side], 0f, spec.ArmRoll[side]);
                    pose.Set(fore[side], spec.Fore[side], 0f, 0f);
                    pose.Set(thigh[side], spec.Thigh[side], 0f, 0f);
                    pose.Set(shin[side], spec.Shin[side], 0f, 0f);
                    pose.Set(foot[side], spec.Foot[side], 0f, 0f);
                }
                // For the face, Eyes true shows Face and hides FaceDark, and false does the
                // reverse. For the grille, the default shows only the cold plate, Hot shows only
                // the hot plate, and Dark without Hot hides both.
                pose.Hide(face, !spec.Eyes).Hide(faceDark, spec.Eyes)
                    .Hide(grilleCold, spec.Hot || spec.Dark).Hide(grilleHot, !spec.Hot);
                return HellEnemyRig.Settle(model, pose, hips);
            }

            var enemy = new HellEnemyModel { Id = Id, Model = model };
            // k holds the rest stance and is never changed after this line. Every other Spec
            // starts as k.Copy() or as a copy of such a copy.
            var k = new Spec();
            // The same idle pose object is reused as the closing key of Idle, Attack and Pain, so
            // all three end on the rest stance.
            var idle = parms(k);
            var braced = k.Copy();
            braced.TorsoPitch = 9f; braced.Arms(-3f, -10f);
            var scan = k.Copy();
            scan.HeadYaw = -20f; scan.TorsoYaw = -5f;
            // Idle loops through rest, a braced hold, rest, a -20 degree head yaw with a slight
            // torso yaw, and rest again; the counts after the keys add to 20.
            enemy.Clips[0] = new Shooter98Clip("Idle", true)
                .Key(idle, 6).Key(parms(braced), 5).Key(idle, 3).Key(parms(scan), 4).Key(idle, 2);

            var walk = new Shooter98Clip("Walk", true);
            // The walk has four keys. Frames 0 and 1 lead with leg 0 and frames 2 and 3 with leg
            // 1; even frames are the wind pose and odd frames the passing pose. For f = 2: left =
            // 1, right = 0 and wind is true, so leg 1 takes (-30, 14, 16), leg 0 takes (22, 10,
            // -30), and the torso rolls -4 and yaws -5.
            for (int f = 0; f < 4; f++)
            {
                var s = k.Copy();
                int left = f < 2 ? 0 : 1;
                int right = 1 - left;
                bool wind = (f & 1) == 0;
                s.TorsoPitch = 15f;
                s.TorsoRoll = left == 0 ? 4f : -4f;
                s.TorsoYaw = left == 0 ? 5f : -5f;
                if (wind)
                    s.Leg(left, -30f, 14f, 16f).Leg(right, 22f, 10f, -30f);
                else
                    s.Leg(left, -6f, 6f, 0f).Leg(right, -14f, 60f, -6f);
                // The arm on the leading leg's side swings to 18 on wind frames and 6 on passing
                // frames; the other arm goes to -22 and -8.
                s.Arm[left] = wind ? 18f : 6f;
                s.Arm[right] = wind ? -22f : -8f;
                s.Fore[0] = s.Fore[1] = -16f;
                walk.Key(parms(s), 2);
            }
            enemy.Clips[1] = walk;

            // aim sets Hot, and brace, fire and kick inherit it through Copy, so the hot grille
            // shows through the strike. settle starts again from k, so the cold grille and the
            // rest legs return before the closing idle key.
            var aim = k.Copy();
            aim.TorsoPitch = 2f; aim.Arms(30f, -30f);
            aim.ArmRoll[0] = -18f; aim.ArmRoll[1] = 18f; aim.Hot = true;
            aim.Leg(0, -24f, 22f, 2f).Leg(1, 16f, 20f, -36f);
            var brace = aim.Copy();
            brace.TorsoPitch = -8f; brace.HeadPitch = -20f; brace.Arms(40f, -36f);
            brace.TorsoDz = -0.06f;
            var fire = aim.Copy();
            fire.TorsoPitch = 16f; fire.HeadPitch = 4f; fire.Arms(-34f, -20f);
            fire.TorsoDz = 0.08f;
            var kick = fire.Copy();
            kick.TorsoPitch = 14f;
            var settle = k.Copy();
            settle.TorsoPitch = 18f; settle.Arms(-12f, -18f);
            // The attack has six keys whose counts add to 14, and the clip does not loop.
            enemy.Clips[2] = new Shooter98Clip("Attack", false)
                .Key(parms(aim), 2).Key(parms(brace), 4).Key(parms(fire), 2)
                .Key(parms(kick), 2).Key(parms(settle), 2).Key(idle, 2);

            // flinch clears Eyes, so the dark face shows for one key. recover starts from k, so
            // the lit face comes back.
            var flinch = k.Copy();
            flinch.TorsoPitch = -4f; flinch.TorsoRoll = 9f; flinch.HeadYaw = 22f; flinch.HeadPitch = -24f;
            flinch.Arms(-20f, -30f); flinch.Eyes = false;
            var recover = k.Copy();
            recover.TorsoPitch = 6f; recover.TorsoRoll = 4f;
            enemy.Clips[3] = new Shooter98Clip("Pain", false)
                .Key(parms(flinch), 1).Key(parms(recover), 2).Key(idle, 1);

            // sag sets Dark and clears Eyes, and each later death Spec is copied from the one
            // before it. So both grille plates and the lit face stay hidden to the end, and each
            // stage only overrides what changes.
            var sag = k.Copy();
            sag.TorsoPitch = -10f; sag.TorsoRoll = -8f; sag.HeadPitch = -30f;
            sag.Arms(-30f, -20f); sag.Eyes = false; sag.Dark = true;
            var tumble = sag.Copy();
            tumble.TorsoPitch = 20f; tumble.HeadPitch = 10f; tumble.Arms(6f, -10f);
            // Both thighs fold near -90 and both shins past 90, buckling the knees before the hips
            // pitch over to 50 in settled and 76 in sprawl.
            tumble.Leg(0, -88f, 96f, 0f); tumble.Leg(1, -84f, 94f, 0f);
            var curl = tumble.Copy();
            curl.TorsoPitch = 42f; curl.TorsoRoll = 8f; curl.HeadPitch = 30f;
            curl.Arms(-20f, -40f);
            var settled = curl.Copy();
            settled.HipsPitch = 50f; settled.TorsoPitch = 30f;
            settled.Leg(0, -60f, 70f, 10f); settled.Leg(1, -56f, 80f, 10f);
            var sprawl = settled.Copy();
            sprawl.HipsPitch = 76f; sprawl.HipsRoll = -6f; sprawl.TorsoPitch = 12f;
            sprawl.HeadYaw = -40f; sprawl.HeadPitch = 20f; sprawl.HeadRoll = -25f;
            sprawl.Arms(-150f, 0f); sprawl.ArmRoll[0] = -30f; sprawl.ArmRoll[1] = 40f;
            sprawl.Leg(0, -20f, 30f, 30f); sprawl.Leg(1, -6f, 50f, 40f);
            enemy.Clips[4] = new Shooter98Clip("Death", false)
                .Key(parms(sag), 1).Key(parms(tumble), 2).Key(parms(curl), 2)
                .Key(parms(settled), 1).Key(parms(sprawl), 1);

            // Height is measured from the idle pose, not from any attack or death frame.
            enemy.Height = HellEnemyRig.Highest(model, idle);
            return enemy;
        }
    }
}
