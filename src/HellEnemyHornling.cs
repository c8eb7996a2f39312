/*
 * Builds the hornling enemy: an armless hierarchy of hips, torso and head, with two mask faces and
 * a glow strip on the head and a three-segment leg on each side. It then poses this into five
 * clips. Create keeps each part's index as it adds the part, and the local parms function uses
 * those indices to map a Spec's angles and flags onto a fresh pose. Every pose starts from the
 * crouched base Spec, or from a copy of another pose, and overrides only a few fields. The height
 * is measured from the idle pose.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // ============================================================================
    // [model:hornling] A small armless runner crouched at a steep forward
    // angle on two thin legs, a horned mask over its face, spikes raking back
    // off its shoulders and a glow under the snout that lights while it
    // attacks.
    public static class HellEnemyHornling
    {
        public const string Id = "hornling";
        public const int ReleaseTick = 3;

        /// <summary>
        /// Holds one pose's joint angles plus the Eyes and Glow flags; leg arrays use index 0 for
        /// the L side and 1 for R. HipsDz moves the whole body, because every other part hangs
        /// below the hips.
        /// </summary>
        private sealed class Spec
        {
            public float HipsPitch, HipsRoll, HipsDz;
            public float TorsoPitch = 38f, TorsoYaw, TorsoRoll;
            public float HeadPitch = -36f, HeadYaw, HeadRoll;
            public bool Eyes = true, Glow;
            public float[] Thigh = { -28f, -16f };
            public float[] Shin = { 48f, 48f };
            public float[] Foot = { -24f, -28f };

            /// <summary>
            /// The leg arrays are cloned because MemberwiseClone would otherwise share them between
            /// the original and the copy.
            /// </summary>
            public Spec Copy()
            {
                var s = (Spec)MemberwiseClone();
                s.Thigh = (float[])Thigh.Clone(); s.Shin = (float[])Shin.Clone();
                s.Foot = (float[])Foot.Clone();
                return s;
            }
            /// <summary>
            /// Changes this Spec in place and returns it for chaining, so it is only ever called on
            /// copies, never on the base k.
            /// </summary>
            public Spec Leg(int side, float thigh, float shin, float foot)
            {
                Thigh[side] = thigh; Shin[side] = shin; Foot[side] = foot;
                return this;
            }
        }

        public static HellEnemyModel Create(HellEnemyArt art)
        {
            HellPalette q = art.Pal;
            var model = new Shooter98Model();

            // ---- Part graph: Hips › Torso › Head (+ faces, glow), Hips › Leg×2.
            int hips;
            {
                var m = new HellEnemyMesh();
                m.Box(-0.17f, -0.1f, -0.16f, 0.17f, 0.1f, 0.12f, q.R(2), q.R(2), q.R(1), q.R(4), q.R(1), q.R(3));
                // Hips is the part with parent -1, raised to y 0.95; the torso and both thighs
                // hang from it.
                hips = model.AddPart("Hips", -1, 0f, 0.95f, 0f, m.Finish());
            }
            int torso;
            {
                // Small hide body, a shoulder hump and yoke, and three spikes
                // raking back off the shoulders.
                var m = new HellEnemyMesh();
                m.HideBox(art.Hide, -0.19f, 0f, -0.14f, 0.19f, 0.44f, 0.14f, q.R(1), q.R(4));
                m.Box(-0.21f, 0.32f, -0.20f, 0.21f, 0.60f, 0.04f, q.R(1), q.R(1), q.R(0), q.R(3), q.R(1), q.R(2));
                m.Box(-0.15f, 0.54f, -0.06f, 0.15f, 0.64f, 0.13f,
                    q.U(2), q.U(2), q.U(1), q.U(4), q.U(1), q.U(3));
                m.Spike(HellEnemyMesh.V(-0.13f, 0.56f, -0.10f), HellEnemyMesh.V(-0.22f, 0.80f, -0.32f), 0.05f, q.B(1), q.B(3));
                m.Spike(HellEnemyMesh.V(0.13f, 0.56f, -0.10f), HellEnemyMesh.V(0.22f, 0.80f, -0.32f), 0.05f, q.B(1), q.B(3));
                m.Spike(HellEnemyMesh.V(0f, 0.58f, -0.14f), HellEnemyMesh.V(0f, 0.74f, -0.40f), 0.045f, q.B(2), q.B(3));
                torso = model.AddPart("Torso", hips, 0f, 0.06f, -0.02f, m.Finish());
            }
            int head, face, faceDark, glow;
            {
                // Neck block under a horned mask; the glow strip sits low at
                // the front of the snout.
                var m = new HellEnemyMesh();
                m.Box(-0.08f, -0.12f, -0.12f, 0.08f, 0.04f, 0.02f, q.R(3), q.R(3), q.R(2), q.R(5), q.R(2), q.R(4));
                m.MaskBody(0.19f, -0.17f, 0.15f, 0.25f, 0.04f, 0.16f, q.R(0), q.R(2), q.R(1), q.R(4));
                m.Horn(HellEnemyMesh.V(-0.15f, 0.13f, 0.02f), HellEnemyMesh.V(-0.30f, 0.22f, 0f),
                    HellEnemyMesh.V(-0.37f, 0.48f, 0.14f), 0.045f, 0.03f, q.B(0), q.B(2));
                m.Horn(HellEnemyMesh.V(0.15f, 0.13f, 0.02f), HellEnemyMesh.V(0.30f, 0.22f, 0f),
                    HellEnemyMesh.V(0.37f, 0.48f, 0.14f), 0.045f, 0.03f, q.B(0), q.B(2));
                // The head attaches at y 0.62, inside the yoke box that spans y 0.54 to 0.64, so
                // the mask sits low on the shoulders.
                head = model.AddPart("Head", torso, 0f, 0.62f, 0.06f, m.Finish());

                var f = new HellEnemyMesh();
                f.MaskFace(art.MaskLit, 0.19f, -0.17f, 0.15f, 0.25f, 0.04f, 0.006f);
                face = model.AddPart("Face", head, 0, 0, 0, f.Finish());
                var d = new HellEnemyMesh();
                d.MaskFace(art.MaskDark, 0.19f, -0.17f, 0.15f, 0.25f, 0.04f, 0.006f);
                faceDark = model.AddPart("FaceDark", head, 0, 0, 0, d.Finish());
                var g = new HellEnemyMesh();
                g.Box(-0.04f, -0.14f, 0.18f, 0.04f, -0.05f, 0.25f, q.EmberCore);
                // The glow strip is its own child of the head at zero offset, so it follows every
                // head turn and is shown only when the Spec's Glow is set.
                glow = model.AddPart("Glow", head, 0, 0, 0, g.Finish());
            }
            // ---- No arms; legs only (named L/R).
            var thigh = new int[2]; var shin = new int[2]; var foot = new int[2];
            for (int side = 0; side < 2; side++)
            {
                // dir puts the thigh pivots at x -0.12 for side 0 (L) and 0.12 for side 1 (R).
                float dir = side == 0 ? -1f : 1f;
                string tag = side == 0 ? "L" : "R";
                {
                    var m = new HellEnemyMesh();
                    m.Box(-0.075f, -0.40f, -0.09f, 0.075f, 0.05f, 0.09f, q.R(2), q.R(2), q.R(1), q.R(4), q.R(1), q.R(3));
                    thigh[side] = model.AddPart("Thigh" + tag, hips, dir * 0.12f, -0.02f, 0f, m.Finish());
                    var h2 = new HellEnemyMesh();
                    h2.Box(-0.05f, -0.42f, -0.05f, 0.05f, 0.03f, 0.06f, q.R(3), q.R(3), q.R(2), q.R(5), q.R(2), q.R(4));
                    // The shin pivots at -0.38 against a thigh mesh reaching -0.40, and the foot
                    // at -0.40 against a shin reaching -0.42, so each joint overlaps a little.
                    shin[side] = model.AddPart("Shin" + tag, thigh[side], 0f, -0.38f, 0f, h2.Finish());
                    var hf = new HellEnemyMesh();
                    hf.Box(-0.06f, -0.05f, -0.05f, 0.06f, 0.03f, 0.17f,
                        q.R(4), q.R(4), q.R(3), q.R(5), q.Black, q.R(4));
                    foot[side] = model.AddPart("Foot" + tag, shin[side], 0f, -0.40f, 0f, hf.Finish());
                }
            }

            // ---- Clips[0..4]: Idle, Walk, Attack, Pain, Death.
            Shooter98Pose parms(Spec spec)
            {
                var pose = model.NewPose();
                // Unlike the brute, the hornling shifts its hips rather than its torso, so a lunge
                // or flinch moves the legs along with the body.
                pose.Set(hips, spec.HipsPitch, 0f, spec.HipsRoll).Offset(hips, 0f, 0f, spec.HipsDz);
                pose.Set(torso, spec.TorsoPitch, spec.TorsoYaw, spec.TorsoRoll);
                pose.Set(head, spec.HeadPitch, spec.HeadYaw, spec.HeadRoll);
                for (int side = 0; side < 2; side++)
                {
                    pose.Set(thigh[side], spec.Thigh[side], 0f, 0f);
                    pose.Set(shin[side], spec.Shin[side], 0f, 0f);
                    pose.Set(foot[side], spec.Foot[side], 0f, 0f);
                }
                // Eyes shows exactly one of Face and FaceDark, and Glow false hides the glow
                // strip.
                pose.Hide(face, !spec.Eyes).Hide(faceDark, spec.Eyes).Hide(glow, !spec.Glow);
                return HellEnemyRig.Settle(model, pose, hips);
            }

            var enemy = new HellEnemyModel { Id = Id, Model = model };
            var k = new Spec();
            // The same idle pose object closes the Idle, Attack and Pain clips.
            var idle = parms(k);
            var sniff = k.Copy();
            sniff.HeadYaw = -22f; sniff.HeadRoll = 6f; sniff.TorsoPitch = 31f;
            // lower copies sniff, keeping its head yaw, head roll and torso pitch, and only
            // changes the head pitch.
            var lower = sniff.Copy();
            lower.HeadPitch = -34f;
            var alert = k.Copy();
            alert.HeadYaw = 24f; alert.TorsoYaw = 6f; alert.HeadRoll = -5f;
            // Idle alternates rest with sniff, lower and alert; the counts after the keys add to
            // 19.
            enemy.Clips[0] = new Shooter98Clip("Idle", true)
                .Key(idle, 5).Key(parms(sniff), 3).Key(parms(lower), 3)
                .Key(idle, 3).Key(parms(alert), 3).Key(idle, 2);

            // These three arrays form a six-phase leg cycle, with one entry per frame for each of
            // the thigh, shin and foot angles.
            float[] thighPhase = { -45f, -15f, 20f, 5f, -35f, -55f };
            float[] shinPhase = { 40f, 45f, 40f, 95f, 80f, 35f };
            float[] footPhase = { -10f, -30f, 10f, 20f, -20f, -15f };
            var walk = new Shooter98Clip("Walk", true);
            for (int f = 0; f < 6; f++)
            {
                var s = k.Copy();
                // The head pitch is -30 on frames 0 and 3 and -34 on the rest. The torso rolls -3
                // and yaws 4 for frames 0 to 2, then flips both for frames 3 to 5.
                s.TorsoPitch = 36f; s.HeadPitch = -34f + (f % 3 == 0 ? 4f : 0f);
                s.TorsoRoll = f < 3 ? -3f : 3f; s.TorsoYaw = f < 3 ? 4f : -4f;
                s.Leg(0, thighPhase[f], shinPhase[f], footPhase[f]);
                // For f = 4, o = 1: leg 0 takes (-35, 80, -20) and leg 1 takes (-15, 45, -30).
                int o = (f + 3) % 6;                          // other leg, half a cycle off
                s.Leg(1, thighPhase[o], shinPhase[o], footPhase[o]);
                // Each of the six keys gets a count of 1.
                walk.Key(parms(s), 1);
            }
            enemy.Clips[1] = walk;

            // dig sets Glow, and lungeIn and scatter copy dig, so the glow stays lit. settle
            // copies scatter but clears it. HipsDz goes to -0.05 on lungeIn and to 0.06 on
            // scatter.
            var dig = k.Copy();
            dig.TorsoPitch = 18f; dig.HeadPitch = -46f; dig.Glow = true;
            dig.Leg(0, -38f, 52f, -18f); dig.Leg(1, 2f, 50f, -30f);
            var lungeIn = dig.Copy();
            lungeIn.TorsoPitch = 8f; lungeIn.HeadPitch = -60f; lungeIn.HipsDz = -0.05f;
            var scatter = dig.Copy();
            scatter.TorsoPitch = 46f; scatter.HeadPitch = -2f; scatter.HipsDz = 0.06f;
            scatter.Leg(0, -44f, 46f, -10f); scatter.Leg(1, 12f, 46f, -20f);
            var settle = scatter.Copy();
            settle.Glow = false; settle.TorsoPitch = 40f; settle.HeadPitch = -14f;
            // The attack has five keys whose counts add to 9, ending on idle, and the clip does
            // not loop.
            enemy.Clips[2] = new Shooter98Clip("Attack", false)
                .Key(parms(dig), 1).Key(parms(lungeIn), 2).Key(parms(scatter), 1)
                .Key(parms(settle), 2).Key(idle, 3);

            // flinch clears Eyes and sets HipsDz to -0.06. wobble starts from k, so the lit face
            // and the hip position return.
            var flinch = k.Copy();
            flinch.TorsoPitch = 6f; flinch.TorsoRoll = -12f; flinch.HeadYaw = 30f; flinch.HeadPitch = -42f;
            flinch.HipsDz = -0.06f; flinch.Eyes = false;
            var wobble = k.Copy();
            wobble.TorsoPitch = 20f; wobble.HeadYaw = 10f; wobble.HeadRoll = 8f;
            enemy.Clips[3] = new Shooter98Clip("Pain", false)
                .Key(parms(flinch), 1).Key(parms(wobble), 2).Key(idle, 1);

            // slump clears Eyes and each later death Spec copies the one before, so the dark face
            // stays on to the end. Glow stays off because no death Spec sets it.
            var slump = k.Copy();
            slump.TorsoPitch = 0f; slump.TorsoRoll = 10f; slump.HeadPitch = -50f; slump.HeadYaw = 25f;
            slump.Eyes = false;
            var crumple = slump.Copy();
            crumple.TorsoPitch = 40f; crumple.HeadPitch = -10f; crumple.HipsPitch = 14f;
            // The legs fold further at each stage: thighs go from -70 to -88 to -96, shins from
            // 120 to 142 to 150, and hip pitch from 14 to 28 to 36.
            crumple.Leg(0, -70f, 120f, -40f); crumple.Leg(1, -66f, 118f, -40f);
            var settled = crumple.Copy();
            settled.HipsPitch = 28f; settled.TorsoPitch = 56f; settled.HeadPitch = 16f;
            settled.Leg(0, -88f, 142f, -52f); settled.Leg(1, -84f, 140f, -52f);
            var flat = settled.Copy();
            flat.HipsPitch = 36f; flat.TorsoPitch = 66f; flat.HeadPitch = 24f; flat.HeadYaw = 35f; flat.HeadRoll = 12f;
            flat.Leg(0, -96f, 150f, -56f); flat.Leg(1, -92f, 148f, -56f);
            var sprawl = flat.Copy();
            // sprawl keeps flat's legs and hip pitch, and adds a hip roll plus more head yaw and
            // roll.
            sprawl.HipsRoll = 6f; sprawl.TorsoPitch = 70f; sprawl.HeadYaw = 45f; sprawl.HeadRoll = 18f;
            enemy.Clips[4] = new Shooter98Clip("Death", false)
                .Key(parms(slump), 1).Key(parms(crumple), 2).Key(parms(settled), 2)
                .Key(parms(flat), 1).Key(parms(sprawl), 1);

            // Height is measured from the idle pose, not from any attack or death frame.
            enemy.Height = HellEnemyRig.Highest(model, idle);
            return enemy;
        }
    }
}
