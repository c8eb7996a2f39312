/*
 * Appends posed geometry for five unit kinds and six building kinds to a caller-supplied
 * SpaceRtsMesh, built from boxes, tapered boxes, wedges, prisms, pyramids, slabs, rods, struts and
 * beams. Unit and Building each pick a per-kind sculpt from an enum. The sculpts read the
 * animation and frame index to move feet, bob bodies, recoil guns and switch lit parts, so a new
 * frame index gives the next pose. The mesh's transform stack is shared by every call: each
 * sculpt's pushes are matched by pops so the caller's stack is left as it was. Mark() records the
 * vertex index before a sculpt, so the later death, grounding, construction and damage passes
 * reach only that model's vertices.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// Hand-sculpted models for the units and structures (worker, trooper, heavy robot, skimmer, walker and
    /// the buildings). Every part reads a material from the shared presets, so a re-skin recolours this set too.
    public static class SpaceRtsModelsVeiled
    {
        /// <summary>
        /// Passed as the first argument of SpaceRtsModelKit.M, together with a signed second
        /// argument, for most parts in this class. Changing either constant changes every part that
        /// uses it.
        /// </summary>
        private const int Hull = 6;
        private const int Steel = 1;

        //--------------------------------------------------- units ------
        public static void Unit(SpaceRtsMesh m, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int frame, bool carrying)
        {
            // Any kind other than the four named cases, including an out-of-range enum value, is
            // drawn as the Walker.
            switch (kind)
            {
                case SpaceRtsUnitKind.Worker:   Worker(m, anim, frame, carrying); break;
                case SpaceRtsUnitKind.Trooper:  Trooper(m, anim, frame); break;
                case SpaceRtsUnitKind.Heavy:    Heavy(m, anim, frame); break;
                case SpaceRtsUnitKind.Skimmer:  Skimmer(m, anim, frame); break;
                default:                        Walker(m, anim, frame); break;
            }
        }

        private static void Worker(SpaceRtsMesh m, SpaceRtsAnim anim, int frame, bool carrying)
        {
            // Scaled up 1.3x so it reads as a playable unit rather than a prop.
            m.PushTransform(SpaceRtsXform.Scale(1.3f, 1.3f, 1.3f));
            // Taken after the scale push and before any worker part, so VehicleDeath at the end
            // works on this worker's vertices only.
            int ws = m.Mark();
            float b = 3.0f;                               // low plated shell
            // Per-limb foot lift (fz) and Z offset (ft). Both stay 0 unless the worker is moving.
            float[] fz = new float[4];
            float[] ft = new float[4];
            if (anim == SpaceRtsAnim.Move)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Limbs 0 and 3 are a diagonal pair. By the signs chosen below, limb 0 sits at
                    // (-x, +z) and limb 3 at (+x, -z).
                    bool diag = (i == 0 || i == 3);
                    // Frames 0 and 1 swing the diagonal pair and frames 2 and 3 swing limbs 1 and
                    // 2. For example, on frame 2, i=1 gives diag false and (frame<2) false, so
                    // swing is true.
                    bool swing = (frame < 2) == diag;
                    // Only even frames lift the swinging foot. Frame 0 raises limbs 0 and 3 by 1.6
                    // and sets them 1.2 along Z, while limbs 1 and 2 stay grounded at -0.8. On
                    // frame 1, limbs 0 and 3 keep the 1.2 offset but are back on the ground.
                    fz[i] = swing && (frame & 1) == 0 ? 1.6f : 0f;
                    ft[i] = swing ? 1.2f : -0.8f;
                }
                // Odd move frames raise the whole shell by 0.3. Every part below is placed
                // relative to b, so it all rises together.
                b += ((frame & 1) * 0.3f);
            }
            // The shell's base is at height b, which the hips, arm root and cargo all reference.
            m.AddTaperedBox(0f, b, 0.2f, 7.0f, 9.6f, 4.6f, 6.4f, 3.0f, -0.8f,
                SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, 0));
            m.AddWedge(SpaceRtsModelKit.V(0f, b + 1.4f, 5.6f), SpaceRtsModelKit.V(5.6f, 2.8f, 2.4f), 0.15f,
                SpaceRtsModelKit.M(Hull, 0));
            m.AddBox(SpaceRtsModelKit.V(0f, b + 1.9f, 4.7f), SpaceRtsModelKit.V(3.4f, 0.7f, 0.6f),
                SpaceRtsModelKit.Lit(17, 0));
            m.AddBox(SpaceRtsModelKit.V(0f, b + 3.25f, -0.6f), SpaceRtsModelKit.V(3.6f, 0.5f, 3.8f), SpaceRtsModelKit.Flat(7, 0));
            m.AddPyramid(SpaceRtsModelKit.V(0f, b + 3.0f, -3.0f), SpaceRtsModelKit.V(1.6f, 2.6f, 1.6f),
                SpaceRtsModelKit.M(Hull, -2));
            // The cargo block and two prisms appear only while carrying. They sit on the back
            // plate at b + 3.6 and above.
            if (carrying)
            {
                m.AddBox(SpaceRtsModelKit.V(0f, b + 3.6f, -1.4f), SpaceRtsModelKit.V(4.0f, 1.0f, 3.2f),
                    SpaceRtsModelKit.M(Steel, -4));
                m.AddPrism(SpaceRtsModelKit.V(-0.7f, b + 4f, -1.4f), 1.1f, 0f, 2.6f, 5, 0f,
                    SpaceRtsModelKit.M(4, 2), SpaceRtsModelKit.M(4, 0));
                m.AddPrism(SpaceRtsModelKit.V(1.0f, b + 4f, -1.0f), 0.9f, 0f, 2.0f, 5, 25f,
                    SpaceRtsModelKit.M(4, 3), SpaceRtsModelKit.M(4, 0));
            }
            for (int i = 0; i < 4; i++)                     // four spider limbs
            {
                // i=0 gives (-1, +1), i=1 gives (+1, +1), i=2 gives (-1, -1) and i=3 gives (+1,
                // -1). This matches the diagonal pairing used for the gait arrays.
                float sx = (i & 1) == 0 ? -1f : 1f, sz = i < 2 ? 1f : -1f;
                SpaceRtsVec3 hip = SpaceRtsModelKit.V(sx * 3.0f, b + 1.2f, sz * 2.8f);
                SpaceRtsVec3 foot = SpaceRtsModelKit.V(sx * 6.4f, fz[i], sz * 5.0f + ft[i]);
                // Knee gets segment lengths 3.4 and 5.6 and a hint vector (sx*0.3, 1, 0) that
                // points mostly up and slightly toward the limb's own side.
                SpaceRtsVec3 knee = SpaceRtsModelKit.Knee(hip, foot, 3.4f, 5.6f, SpaceRtsModelKit.V(sx * 0.3f, 1f, 0f));
                SpaceRtsModelKit.Strut(m, hip, knee, 1f, 1f, 0.8f, 0.8f, SpaceRtsModelKit.M(Steel, -4));
                SpaceRtsModelKit.Rod(m, knee, foot, 0.6f, 0.1f, 4, SpaceRtsModelKit.M(Hull, -2));
            }
            // Only Work frames 0 and 1 count as working. Work frames 2 and 3 fall back to the rest
            // pose.
            bool working = anim == SpaceRtsAnim.Work && frame < 2;
            // Reach trace: Work frame 0 gives 1.6 and Work frame 1 gives 2.2. Attack gives 1.2 on
            // every frame. All other cases give 0.
            float reach = working ? 1.6f + frame * 0.6f : anim == SpaceRtsAnim.Attack ? 1.2f : 0f;
            SpaceRtsVec3 a = SpaceRtsModelKit.V(0f, b + 0.6f, 4.6f);
            // While working, the tool tip drops to a fixed y of 0.8 near the ground instead of
            // following the shell at b - 0.4.
            SpaceRtsVec3 tip = SpaceRtsModelKit.V(0f, working ? 0.8f : b - 0.4f, 7.4f + reach);
            SpaceRtsModelKit.Beam(m, a, tip, 1.2f, 1.2f, SpaceRtsModelKit.M(Steel, -2));
            // The nozzle alternates between 4 and 5 sides with frame parity, so its outline
            // changes from frame to frame.
            SpaceRtsModelKit.Rod(m, tip, tip + SpaceRtsModelKit.V(0f, -0.6f, 2.4f), 1f, 0f, 4 + (frame & 1),
                SpaceRtsModelKit.M(Steel, 2), SpaceRtsModelKit.M(Steel, 0));
            // The spark box appears on Work frames 0 and 1 and on Attack frame 1. Its Lit
            // arguments switch between the working and attacking variants.
            if (working || (anim == SpaceRtsAnim.Attack && frame == 1))
                m.AddBox(tip + SpaceRtsModelKit.V(0f, -0.4f, 2.6f), SpaceRtsModelKit.V(1.6f, 1.2f, 1.2f),
                    SpaceRtsModelKit.Lit(working ? 14 : 17, working ? -1 : 1));
            // Called for every animation, while the 1.3 scale is still pushed, with ws marking the
            // start of the worker and 0 as the final argument.
            SpaceRtsModelsThalassin.VehicleDeath(m, ws, anim, frame, 0f);
            m.PopTransform();
        }

        private static void Trooper(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            float s = 1.35f;
            m.PushTransform(SpaceRtsXform.Scale(s, s, s));
            // Taken before the feet, so InfantryDeath at the end covers the whole trooper.
            int ms = m.Mark();
            float b = 0.00f;                              // overall bob
            float hz = 0.6f, tz = -0.2f;                  // lead and trail foot stance
            if (anim == SpaceRtsAnim.Move)
            {
                // The frame indexes this four-entry table directly, so frame must be 0 to 3 here
                // or the lookup throws.
                float[] hzs = { 1.8f, 0.4f, -1.4f, 0.4f };
                b = (frame & 1) == 1 ? 0.4f : 0f;         // two-pulse gait bob
                // The lead foot reads the table at frame and the trail foot reads it half a cycle
                // later. Frame 0 gives hz 1.8 and tz -1.4, frame 2 swaps them to -1.4 and 1.8, and
                // the odd frames put both feet at 0.4.
                hz = hzs[frame];
                tz = hzs[(frame + 2) & 3];
            }
            // Two feet, stepping with the stride.
            m.AddBox(SpaceRtsModelKit.V(-0.9f, 0.4f, hz + 0.4f), SpaceRtsModelKit.V(1.1f, 0.8f, 2f), SpaceRtsModelKit.M(Steel, -5));
            // The +x foot follows tz and the -x foot above follows hz.
            m.AddBox(SpaceRtsModelKit.V(0.9f, 0.4f, tz + 0.4f), SpaceRtsModelKit.V(1.1f, 0.8f, 2f), SpaceRtsModelKit.M(Steel, -5));
            // Taken after the feet, so the twist loop below moves only the lower-body prism and
            // leaves the feet in place.
            int hs = m.Mark();
            m.AddPrism(SpaceRtsModelKit.V(0f, 0.8f + b, -0.2f), 2.9f, 1.8f,
                8.6f, 6, 0f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -2));
            if (anim == SpaceRtsAnim.Move)                  // the lower body twists with the stride
            {
                // Frame 0 shifts the low vertices +0.5 along Z and frame 2 shifts them -0.5. Odd
                // frames leave them untouched.
                float twist = frame == 2 ? -0.5f : frame == 0 ? 0.5f : 0f;
                // Only vertices with Y below 2 move, so the prism's base skews along Z while its
                // upper end stays put.
                for (int vi = hs; vi < m.VertCount; vi++)
                    if (m.Verts[vi].Y < 2f)
                        m.Verts[vi] = SpaceRtsModelKit.V(m.Verts[vi].X, m.Verts[vi].Y, m.Verts[vi].Z + twist);
            }
            // Shoulder height follows the gait bob, so the chest, helmet, gun and arms all rise
            // together on odd move frames.
            float shZ = 9.4f + b;
            m.AddPrism(SpaceRtsModelKit.V(0f, shZ - 1.2f, -0.1f), 2.7f, 1.4f, 2.0f, 6, 0f,
                SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, -1));
            m.AddTaperedBox(0f, shZ + 0.6f, -0.1f, 3.0f, 3.2f, 0.2f, 0.2f, 5.0f, -1.6f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 0));
            m.AddBox(SpaceRtsModelKit.V(0f, shZ + 1.9f, 1.15f), SpaceRtsModelKit.V(1.7f, 2.0f, 0.6f), SpaceRtsModelKit.M(Hull, -12));
            m.AddBox(SpaceRtsModelKit.V(0f, shZ + 2.1f, 1.5f), SpaceRtsModelKit.V(1f, 0.7f, 0.4f),
                SpaceRtsModelKit.Lit(17, 1));
            bool aimed = anim == SpaceRtsAnim.Attack;
            // Attacking raises the gun from shZ - 2.4 to shZ - 0.6. The hands below follow gunZ,
            // so the arms lift with it.
            float gunZ = aimed ? shZ - 0.6f : shZ - 2.4f;
            float gx = 1.0f;
            // The gun body runs along +Z from -1.6 to 6, and the barrel rod continues it to z 8.
            SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(gx, gunZ - 0.2f, -1.6f), SpaceRtsModelKit.V(gx, gunZ + 0.2f, 6f), 0.8f, 1.1f, SpaceRtsModelKit.M(Steel, -3));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(gx, gunZ + 0.2f, 5.8f), SpaceRtsModelKit.V(gx, gunZ + 0.3f, 8f), 0.6f, 0f, 4, SpaceRtsModelKit.M(Hull, 2));
            m.AddBox(SpaceRtsModelKit.V(gx, gunZ + 0.7f, 2f), SpaceRtsModelKit.V(0.5f, 0.6f, 1.6f),
                SpaceRtsModelKit.Lit(17, -1));
            // shs = +1 puts that hand on the rear grip at z 0.2. shs = -1 puts the other hand on
            // the fore grip at z 2.8, offset 0.6 in x from the gun line.
            for (int shs = -1; shs <= 1; shs += 2)
            {
                SpaceRtsVec3 ag = SpaceRtsModelKit.V(shs * 2.0f, shZ - 0.6f, 0f);
                SpaceRtsVec3 hand = shs > 0
                    ? SpaceRtsModelKit.V(gx + 0.10f, gunZ - 0.30f, 0.20f)
                    : SpaceRtsModelKit.V(gx - 0.60f, gunZ - 0.10f, 2.8f);
                // Both arm segments are 2.2 long. The hint vector leans outward, down and back for
                // each side.
                SpaceRtsVec3 elbow = SpaceRtsModelKit.Knee(ag, hand, 2.2f, 2.2f, SpaceRtsModelKit.V(shs * 1.0f, -0.6f, -0.4f));
                SpaceRtsModelKit.Strut(m, ag, elbow, 1.3f, 1.3f, 1.1f, 1.1f, SpaceRtsModelKit.M(Hull, -2));
                SpaceRtsModelKit.Beam(m, elbow, hand, 1f, 1f, SpaceRtsModelKit.M(Hull, -3));
            }
            // The muzzle box at z 9 appears only on Attack frame 1, just past the barrel's end at
            // z 8.
            if (aimed && frame == 1)
                m.AddBox(SpaceRtsModelKit.V(gx, gunZ + 0.3f, 9f), SpaceRtsModelKit.V(1.6f, 1.6f, 1.8f),
                    SpaceRtsModelKit.Lit(17, 1));
            // Uses the ms mark from before the feet. Like VehicleDeath, it is called whatever the
            // animation is.
            SpaceRtsModelsThalassin.InfantryDeath(m, ms, anim, frame);
            m.PopTransform();
        }

        /// Heavy robot: a wide stable frame on two legs, a gun arm on the right and a twin-prong arm on the left.
        private static void Heavy(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            // Scaled 1.4, and the mark below is taken inside that scale.
            m.PushTransform(SpaceRtsXform.Scale(1.4f, 1.4f, 1.4f));
            int ms = m.Mark();
            // Rest pose: feet at z +0.4 and -0.4, both on the ground, and hips at 6.
            float hz = 0.4f, tz = -0.4f, sh = 0f, st = 0f, hipY = 6f;
            if (anim == SpaceRtsAnim.Move)
            {
                // Frame 0 puts the -x foot forward (1.6) and the +x foot back (-1.6), and lowers
                // the hips to 5.7. Frame 1 lifts the +x foot 1.2 at z 0.4. Frame 2 mirrors frame
                // 0. Frames 3 and up lift the -x foot.
                switch (frame)                            // mirrored four-phase walk
                {
                    case 0: hz = 1.6f;  tz = -1.6f; hipY = 5.7f; break;
                    case 1: hz = 0f;    tz = 0.4f; st = 1.2f; break;
                    case 2: hz = -1.6f; tz = 1.6f; hipY = 5.7f; break;
                    default: hz = 0.4f; sh = 1.2f; tz = 0f; break;
                }
            }
            for (int s = -1; s <= 1; s += 2)
            {
                // The -x leg (s < 0) takes hz and sh, and the +x leg takes tz and st.
                float foot = s < 0 ? hz : tz, strideY = s < 0 ? sh : st;
                SpaceRtsVec3 hip = SpaceRtsModelKit.V(s * 1.7f, hipY, 0f);
                SpaceRtsVec3 ankle = SpaceRtsModelKit.V(s * 2.0f, 0.6f + strideY, foot);
                // Equal 3.2 segments with a +Z hint, so these knees are pushed toward +Z.
                SpaceRtsVec3 knee = SpaceRtsModelKit.Knee(hip, ankle, 3.2f, 3.2f, SpaceRtsModelKit.V(0f, 0f, 1f));
                SpaceRtsModelKit.Strut(m, hip, knee, 2.2f, 2.2f, 1.8f, 1.8f, SpaceRtsModelKit.M(Steel, -4));
                SpaceRtsModelKit.Strut(m, knee, ankle, 2.0f, 2.0f, 1.4f, 1.4f, SpaceRtsModelKit.M(Hull, -2));
                // The foot wedge's height is fixed at 0.5; only its x and z follow the ankle.
                m.AddWedge(SpaceRtsModelKit.V(ankle.X, 0.5f, ankle.Z + 0.6f), SpaceRtsModelKit.V(2.2f, 1f, 3f),
                    0.3f, SpaceRtsModelKit.M(Hull, -1));
            }
            // The pelvis and torso sit at hipY offsets, so they drop with the hips on frames 0 and
            // 2.
            m.AddBox(SpaceRtsModelKit.V(0f, hipY + 0.3f, 0f), SpaceRtsModelKit.V(4f, 1.6f, 2.6f),
                SpaceRtsModelKit.M(Steel, -4));
            m.AddTaperedBox(0f, hipY + 0.8f, -0.2f, 5.0f, 3.0f, 8.6f, 4.6f, 4.6f, 0.9f,
                SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, 0));
            for (int s = -1; s <= 1; s += 2)               // shoulder blocks with exhaust stacks
            {
                m.AddTaperedBox(s * 4.3f, hipY + 3.9f, 0.3f, 3.8f, 4.4f, 2.6f, 3.2f, 2.2f, 0f,
                    SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
                // Exhaust stacks rise 3.2 and lean outward by s * 1.6 from each shoulder block.
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 4.8f, hipY + 5.8f, 0.2f), SpaceRtsModelKit.V(s * 6.4f, hipY + 9f, -0.8f), 0.9f, 0f, 4, SpaceRtsModelKit.M(Hull, 1));
            }
            m.AddTaperedBox(0f, hipY + 4.2f, 1f, 3.8f, 4f, 0.3f, 0.3f, 4.6f, 1.6f, SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 0));
            m.AddBox(SpaceRtsModelKit.V(0f, hipY + 5.2f, 2.7f), SpaceRtsModelKit.V(1.8f, 1.8f, 0.6f), SpaceRtsModelKit.M(Hull, -12));
            m.AddBox(SpaceRtsModelKit.V(0f, hipY + 5.3f, 3f), SpaceRtsModelKit.V(1f, 0.7f, 0.4f),
                SpaceRtsModelKit.Lit(17, 1));
            bool aimed = anim == SpaceRtsAnim.Attack;
            // Attacking raises the gun arm's end from hipY + 2.2 to hipY + 3. The barrel housing,
            // muzzle block and sight below are all placed from muzzleZ.
            float muzzleZ = aimed ? hipY + 3f : hipY + 2.2f;
            SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(4.4f, hipY + 3.6f, 0f), SpaceRtsModelKit.V(4.8f, muzzleZ, 1f), 1.5f, 1.5f, SpaceRtsModelKit.M(Steel, -4));
            m.AddTaperedBox(4.8f, muzzleZ - 1.2f, 2.8f, 2.6f, 6.2f, 2f, 5.4f, 2.4f, 0.2f, SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, 0));
            m.AddBox(SpaceRtsModelKit.V(4.8f, muzzleZ, 6f), SpaceRtsModelKit.V(1.4f, 1.4f, 0.8f), SpaceRtsModelKit.M(Steel, -8));
            // The sight strip's Lit argument switches from -1 to 1 while attacking.
            m.AddBox(SpaceRtsModelKit.V(4.8f, muzzleZ + 1.3f, 2.8f), SpaceRtsModelKit.V(0.6f, 0.5f, 2.6f), SpaceRtsModelKit.Lit(17, aimed ? 1 : -1));
            // Left arm: a beam down to (-4.6, hipY + 1.6, 1.6), where two rods fork forward to z
            // of about 4 as the twin prongs.
            SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(-4.4f, hipY + 3.6f, 0f), SpaceRtsModelKit.V(-4.6f, hipY + 1.6f, 1.6f), 1.4f, 1.4f, SpaceRtsModelKit.M(Steel, -4));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(-4.6f, hipY + 1.6f, 1.6f), SpaceRtsModelKit.V(-4.2f, hipY + 0.6f, 4.2f), 0.8f, 0f, 4, SpaceRtsModelKit.M(Hull, 1));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(-5f, hipY + 1.6f, 1.6f), SpaceRtsModelKit.V(-5.6f, hipY + 0.8f, 4f), 0.7f, 0f, 4, SpaceRtsModelKit.M(Hull, 1));
            // The flash box sits just beyond the muzzle block at z 7.6 and appears only on Attack
            // frame 1.
            if (aimed && frame == 1)
                m.AddBox(SpaceRtsModelKit.V(4.8f, muzzleZ, 7.6f), SpaceRtsModelKit.V(2.4f, 2f, 2.4f),
                    SpaceRtsModelKit.Lit(14, -1));
            // Uses the same death pass as the trooper, with ms covering the legs, body and both
            // arms.
            SpaceRtsModelsThalassin.InfantryDeath(m, ms, anim, frame);
            m.PopTransform();
        }

        private static void Skimmer(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            // The scout glides over the deck and bobs with the frame; its tail lamps go dark while it dies.
            bool dying = anim == SpaceRtsAnim.Death;
            // Hover height: a base of 2.4, plus 0.6 per Idle frame or 0.4 per Move frame. Idle
            // frame 3 gives 4.2 and Move frame 2 gives 3.2. Every part is placed from this height.
            float dyn = 2.4f + (anim == SpaceRtsAnim.Idle ? frame * 0.6f : 0f)
                             + (anim == SpaceRtsAnim.Move ? frame * 0.4f : 0f);
            // The -4 pitch is applied to the finished model after all parts are added, and only
            // while moving.
            float pitch = anim == SpaceRtsAnim.Move ? -4f : 0f;
            int mark = m.Mark();
            float y0 = dyn;
            // Slim winged needle: forward spine, central wings, side fins and nose prism.
            SpaceRtsModelKit.Slab(m, new[]{0f, 11.5f, 3f, 3f, 3.4f, -7f, -3.4f, -7f, -3f, 3f}, y0, y0 + 3.6f, 0.55f, SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, 0));
            // A thinner underside slab from y0 - 1 to y0 + 0.1, with a slightly smaller outline.
            SpaceRtsModelKit.Slab(m, new[]{0f, 10.5f, 2.6f, 2.6f, 3f, -6f, -3f, -6f, -2.6f, 2.6f}, y0 - 1f,
                y0 + 0.1f, 0f, SpaceRtsModelKit.M(Hull, -4), SpaceRtsModelKit.M(Hull, -4));
            for (int s = -1; s <= 1; s += 2)
            {
                // The fin outlines are written for +x only. When s = -1, the x scale of -1 mirrors
                // them to the other side.
                m.PushTransform(SpaceRtsXform.Scale(s, 1f, 1f));
                SpaceRtsModelKit.Slab(m, new[]{2.8f, 3.2f, 9.6f, -5.6f, 9f, -7.6f, 3.2f, -5.4f}, y0 + 0.4f, y0 + 1.6f, 0.15f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
                SpaceRtsModelKit.Slab(m, new[]{3.4f, 2f, 8.6f, -4.6f, 7.6f, -5f, 3.4f, -0.6f}, y0 + 1.5f,
                    y0 + 1.9f, 0f, SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
                // Popped before the tail rods and lamps, which already multiply their x by s. Left
                // pushed, the mirror would cancel that sign.
                m.PopTransform();
                // Tail rods are skipped only on Death frame 2.
                if (!dying || frame != 2)
                    SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 9f, y0 + 1f, -5.8f),
                        SpaceRtsModelKit.V(s * 9.8f, y0 + 1.2f, -11f), 0.9f, 0f, 4,
                        SpaceRtsModelKit.M(Hull, 1), SpaceRtsModelKit.M(Hull, 1));
                m.AddBox(SpaceRtsModelKit.V(s * 1.6f, y0 + 1.2f, -7.1f), SpaceRtsModelKit.V(1.8f, 1.4f, 0.6f),
                    dying ? SpaceRtsModelKit.M(Steel, -8) : SpaceRtsModelKit.Lit(17, 0));
            }
            // This forward box always uses Lit(17, 1), even while dying.
            m.AddBox(SpaceRtsModelKit.V(0f, y0 + 2.6f, 6.4f), SpaceRtsModelKit.V(2f, 0.6f, 1.4f),
                SpaceRtsModelKit.Lit(17, 1));
            m.AddPyramid(SpaceRtsModelKit.V(0f, y0 + 3.2f, -3f), SpaceRtsModelKit.V(1.2f, 2.8f, 3f),
                SpaceRtsModelKit.M(Hull, 1));
            if (anim == SpaceRtsAnim.Attack && frame == 0)         // nose emitter charge
                m.AddBox(SpaceRtsModelKit.V(0f, y0 + 0.8f, 12.6f), SpaceRtsModelKit.V(1.8f, 1.6f, 1.8f),
                    SpaceRtsModelKit.Lit(17, 1));
            // Pitches every vertex since the mark about the point (0, dyn, 0). It runs before
            // VehicleDeath, so the death pass receives the already pitched hull.
            SpaceRtsModelKit.PitchFrom(m, mark, SpaceRtsModelKit.V(0f, dyn, 0f), pitch);
            // Unlike the worker, the skimmer passes its hover height dyn as the last argument. It
            // also pushes no overall scale.
            SpaceRtsModelsThalassin.VehicleDeath(m, mark, anim, frame, dyn);
        }

        /// Walker: a tall two-legged gun platform with a pod-mounted long cannon.
        private static void Walker(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            // No transform is pushed for the walker, so there is no PopTransform. The mark covers
            // all of its parts for the inline death pass.
            int ms = m.Mark();
            float sway = 0f, retract = 0f;
            // At rest the legs are offset +1 and -1 along Z. With the -2.8 below, that puts the
            // ankles at z -1.8 (-x leg) and -3.8 (+x leg).
            float[] side = { 1f, -1f };                    // alternating stride shift
            float[] arch = { 0f, 0f };
            if (anim == SpaceRtsAnim.Move)
            {
                // Indexed by frame, so frame must be 0 to 3 while moving. hz is the foot's Z shift
                // and st lifts the foot by 2.6 on the table's fourth phase.
                float[] hz = { 4f, 1f, -3f, 1f };
                float[] st = { 0f, 0f, 0f, 2.6f };
                side[0] = hz[frame]; arch[0] = st[frame];
                // The +x leg reads the tables two frames ahead. Frame 0 gives -x at 4 and +x at
                // -3. Frame 1 lifts the +x foot 2.6. Frame 3 lifts the -x foot.
                side[1] = hz[(frame + 2) & 3]; arch[1] = st[(frame + 2) & 3];
                // Odd move frames raise the hips, and so the whole body and cannon, by 0.8.
                sway = (frame & 1) == 1 ? 0.8f : 0f;
            }
            else if (anim == SpaceRtsAnim.Attack)         // cannon recoil
                retract = frame == 2 ? -1f : frame == 1 ? -2.6f : 0f;
            float hipY = 17f + sway;
            // Two legs, one each side.
            for (int s = -1; s <= 1; s += 2)
            {
                // Maps s = -1 to slot 0 and s = +1 to slot 1 of the stride arrays.
                int o = s < 0 ? 0 : 1;
                SpaceRtsVec3 hip = SpaceRtsModelKit.V(s * 4.2f, hipY, -0.5f);
                SpaceRtsVec3 ankle = SpaceRtsModelKit.V(s * 4.8f, 3.4f + arch[o], side[o] - 2.8f);
                // Segments of 7.6 and 8.2 with a -Z hint, the opposite direction from the heavy
                // robot's +Z hint.
                SpaceRtsVec3 knee = SpaceRtsModelKit.Knee(hip, ankle, 7.6f, 8.2f, SpaceRtsModelKit.V(0f, 0f, -1f));
                SpaceRtsModelKit.Strut(m, hip, knee, 2.6f, 2.6f, 2f, 2f, SpaceRtsModelKit.M(Hull, -2));
                SpaceRtsModelKit.Strut(m, knee, ankle, 1.8f, 1.8f, 1.3f, 1.3f, SpaceRtsModelKit.M(Steel, -4));
                // Unlike the heavy robot's feet, the foot wedge and heel spur rise with arch, so a
                // lifted foot leaves the ground whole.
                m.AddWedge(SpaceRtsModelKit.V(ankle.X, 0.9f + arch[o], ankle.Z + 2.6f),
                    SpaceRtsModelKit.V(2.6f, 1.8f, 5.2f), 0.2f, SpaceRtsModelKit.M(Hull, -1));
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(ankle.X, 1f + arch[o], ankle.Z - 0.4f),
                    SpaceRtsModelKit.V(ankle.X, 0.2f + arch[o], ankle.Z - 3.2f), 0.7f, 0f, 4,
                    SpaceRtsModelKit.M(Hull, 1));
                // A four-sided knee cap turned 45 degrees, placed 1 below the solved knee.
                m.AddPrism(knee - SpaceRtsModelKit.V(0f, 1f, 0f), 1.6f, 1.2f, 2f, 4, 45f,
                    SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 0));
            }
            // The body hangs 1.5 below the hips. The nose pod, cannon and finlets are all placed
            // from bodyY, so they follow the sway.
            float bodyY = hipY - 1.5f;
            m.AddTaperedBox(0f, bodyY, -0.5f, 8.4f, 11f, 5.6f, 8f, 6.6f, 1.2f,
                SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, 0));
            for (int s = -1; s <= 1; s += 2)              // side plating steps
                m.AddTaperedBox(s * 4.5f, bodyY + 1f, -0.5f, 1.2f, 8f, 0.8f, 6f, 3.6f, 0.4f,
                    SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            // f = 0, 1 and 2 give x of -1.8, 0 and 1.8. The middle finlet sits 1 further back and
            // is 1.2 taller.
            for (int f = 0; f < 3; f++)                    // small exhaust finlets
                m.AddPrism(SpaceRtsModelKit.V((f - 1) * 1.8f, bodyY + 6f, -3.2f - (f & 1)), 0.9f, 0f,
                    3.2f + (f == 1 ? 1.2f : 0f), 4, 45f, SpaceRtsModelKit.M(Hull, 1),
                    SpaceRtsModelKit.M(Hull, 1));
            // Nose pod with an illuminated aperture.
            m.AddTaperedBox(0f, bodyY + 2.6f, 5f, 4.6f, 4.2f, 0.6f, 0.6f, 5f, 2f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 0));
            m.AddBox(SpaceRtsModelKit.V(0f, bodyY + 3.6f, 6.9f), SpaceRtsModelKit.V(3f, 1.8f, 0.6f),
                SpaceRtsModelKit.M(Hull, -12));
            m.AddBox(SpaceRtsModelKit.V(0f, bodyY + 3.9f, 7.2f), SpaceRtsModelKit.V(2.6f, 0.7f, 0.5f),
                SpaceRtsModelKit.Lit(17, 1));
            float cannonX = 2.6f, cannonY = bodyY + 7.4f;        // single pod-mounted long gun
            // On Attack frame 0 the indicator strip uses Lit(17, 1); otherwise it uses Lit(17,
            // -2).
            bool fired = anim == SpaceRtsAnim.Attack && frame == 0;
            m.AddBox(SpaceRtsModelKit.V(cannonX, bodyY + 6.6f, -1f), SpaceRtsModelKit.V(2.4f, 1.6f, 4f),
                SpaceRtsModelKit.M(Steel, -4));                       // pod body
            // The barrel runs from z -6 to 15 and, like the shroud, muzzle ring and indicator,
            // shifts by retract.
            SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(cannonX, cannonY, -6f + retract),
                SpaceRtsModelKit.V(cannonX, cannonY + 0.3f, 15f + retract), 2f, 2f, SpaceRtsModelKit.M(Steel, -1));
            m.AddTaperedBox(cannonX, cannonY - 1.3f, 1f + retract, 3f, 7f, 2.4f, 6f, 2.6f, 0f,
                SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(cannonX, cannonY + 0.3f, 15.6f + retract), SpaceRtsModelKit.V(2.8f, 2.8f, 1.6f),
                SpaceRtsModelKit.M(Hull, -1));
            m.AddBox(SpaceRtsModelKit.V(cannonX, cannonY + 1.4f, 4.6f + retract), SpaceRtsModelKit.V(0.6f, 0.5f, 3f),
                fired ? SpaceRtsModelKit.Lit(17, 1) : SpaceRtsModelKit.Lit(17, -2));
            // The flash shares the frame with the deepest recoil, so both boxes are centred at z
            // 18 - 2.6 = 15.4.
            if (anim == SpaceRtsAnim.Attack && frame == 1)       // muzzle flash at the bore
            {
                m.AddBox(SpaceRtsModelKit.V(cannonX, cannonY + 0.3f, 18f + retract), SpaceRtsModelKit.V(3.4f, 3f, 3.4f),
                    SpaceRtsModelKit.Lit(14, -1));
                m.AddBox(SpaceRtsModelKit.V(cannonX, cannonY + 0.3f, 18f + retract), SpaceRtsModelKit.V(1.2f, 1.2f, 6f),
                    SpaceRtsModelKit.Lit(13, 1));
            }
            // The walker applies its own death passes instead of calling VehicleDeath. All of them
            // run from the ms mark.
            if (anim == SpaceRtsAnim.Death)
            {
                // Flatten factor: 0.72 on frame 0, 0.40 on frame 1 and 0.30 on later frames.
                SpaceRtsModelKit.FlattenFrom(m, ms, frame == 1 ? 0.40f : (frame == 0 ? 0.72f : 0.30f));
                // Pitch and roll both pivot on the origin. Frame 0 uses -8 and -5, and later
                // frames use -14 and -12.
                SpaceRtsModelKit.PitchFrom(m, ms, SpaceRtsModelKit.V(0f, 0f, 0f), frame == 0 ? -8f : -14f);
                SpaceRtsModelKit.RollFrom(m, ms, SpaceRtsModelKit.V(0f, 0f, 0f), frame == 0 ? -5f : -12f);
                // Applied after the flatten, pitch and roll passes.
                SpaceRtsModelKit.RestOnGround(m, ms, 0f);
                // Char is skipped on frame 0. It gets 2 on frame 1 and 5 on later frames.
                if (frame > 0)
                    SpaceRtsModelKit.Char(m, ms, frame == 1 ? 2 : 5);
            }
        }

        //------------------------------------------- structure profiles ------
        /// Draws a building of the given kind in its current state; a turret's head is drawn apart from its base.
        public static void Building(SpaceRtsMesh m, SpaceRtsBuildingKind kind, SpaceRtsBuildingState state,
            int index, float headYaw)
        {
            // The half-extents hw and hd come from the kind's tile footprint. Each sculpt sizes
            // its pad and outlines from them.
            SpaceRtsModelKit.FootprintHalf(SpaceRtsArt.FootprintTiles(kind), out float hw, out float hd);
            // Idle animation follows index only when the building is Complete. In any other state,
            // idle-driven lamps, the crane and the scanner cage stay at their idle-0 pose.
            int idle = state == SpaceRtsBuildingState.Complete ? index : 0;
            // Every sculpt is authored facing -Z, so turn the root by 180 deg less the head yaw.
            m.PushTransform(SpaceRtsXform.RotateY(180f - headYaw));
            // Taken after the root turn is pushed. ClampGround, Construction and Damage then cover
            // every vertex of the building, including the turret head.
            int ms = m.Mark();
            SpaceRtsVec3[] anchors;
            // Height passed to Damage: 10 for HQ, 5 for Supply and the turret, and 7 for the other
            // kinds.
            float yMax = 7f;
            switch (kind)
            {
                case SpaceRtsBuildingKind.HQ: anchors = HQ(m, idle, hw, hd); yMax = 10f; break;
                case SpaceRtsBuildingKind.Supply: anchors = Supply(m, idle, hw, hd); yMax = 5f; break;
                case SpaceRtsBuildingKind.Barracks: anchors = Barracks(m, idle, hw, hd); break;
                case SpaceRtsBuildingKind.Factory: anchors = Factory(m, idle, hw, hd); break;
                case SpaceRtsBuildingKind.TechLab: anchors = TechLab(m, idle, hw, hd); break;
                // Every kind not listed above is drawn as a turret.
                default:
                    anchors = TurretBase(m, hw, hd); yMax = 5f;
                    // The root turn is popped, so the head is appended without the 180 - headYaw
                    // rotation that the base gets.
                    m.PopTransform();
                    // The head receives index as its attack frame only in the Attack state.
                    // Otherwise it gets -1, which gives no recoil and no flash.
                    TurretHead(m, state == SpaceRtsBuildingState.Attack ? index : -1);
                    // The root turn is pushed again, so the single PopTransform at the end stays
                    // balanced on this path too.
                    m.PushTransform(SpaceRtsXform.RotateY(180f - headYaw));
                    break;
            }
            SpaceRtsModelKit.ClampGround(m, ms);
            // Construction and Damaged are exclusive. Construction receives index, and Damage
            // receives the anchors the sculpt returned along with yMax.
            if (state == SpaceRtsBuildingState.Construction)
                SpaceRtsModelKit.Construction(m, ms, index, false, hw, hd);
            else if (state == SpaceRtsBuildingState.Damaged)
                SpaceRtsModelKit.Damage(m, ms, anchors, yMax);
            m.PopTransform();
        }

        /// Shared `Pad()`: an octagonal floor plate inside the footprint plus a raised central hub.
        private static void Pad(SpaceRtsMesh m, float hw, float hd, float height)
        {
            // The floor plate is inset 1.5 from hw and 2.5 from hd, and rises from 0 to the given
            // height.
            SpaceRtsModelKit.Slab(m, SpaceRtsModelKit.Octagon(hw - 1.5f, hd - 2.5f, 0.1f), 0f, height, 0.04f,
                SpaceRtsModelKit.M(Steel, -12), SpaceRtsModelKit.M(Steel, -10));
            // The hub is inset 4 and 6.5 and sits on top of the plate, from height to height +
            // 0.5.
            SpaceRtsModelKit.Slab(m, SpaceRtsModelKit.Octagon(hw - 4f, hd - 6.5f, 0.1f), height, height + 0.5f, 0f,
                SpaceRtsModelKit.M(Steel, -12), SpaceRtsModelKit.M(Steel, -12));           // central hub
        }

        /// <summary>
        /// A band whose top is 0.6 smaller on both axes than its base. Its second material is
        /// always M(Hull, -1).
        /// </summary>
        private static void Trim(SpaceRtsMesh m, float cz, float y, float w, float d, float h, SpaceRtsMaterial mat)
            => m.AddTaperedBox(0f, y, cz, w, d, w - 0.6f, d - 0.6f, h, 0f, mat, SpaceRtsModelKit.M(Hull, -1));

        /// <summary>
        /// A four-sided rod from p to p + (lx, h, lz) with its end size 0. lx and lz give the lean.
        /// </summary>
        private static void Spike(SpaceRtsMesh m, SpaceRtsVec3 p, float r, float h, float lx, float lz, SpaceRtsMaterial mat)
            => SpaceRtsModelKit.Rod(m, p, p + SpaceRtsModelKit.V(lx, h, lz), r, 0f, 4, mat);

        /// <summary>
        /// Places count tapered posts along one face at faceZ. sign chooses which side of that face
        /// they stand on.
        /// </summary>
        private static void Buttresses(SpaceRtsMesh m, float x0, float x1, float faceZ, float sign, float baseY,
            float height, int count, SpaceRtsMaterial mat)
        {
            for (int i = 0; i < count; i++)
            {
                // Spread evenly with both ends included. count 4 from -20 to 20 gives x of -20,
                // -6.67, 6.67 and 20. count 1 is centred, and count 0 draws nothing.
                float x = count == 1 ? (x0 + x1) * 0.5f : x0 + (x1 - x0) * i / (count - 1);
                // Each post stands 1.6 out from the face along sign, and its last offset is -sign
                // * 1.4, the opposite direction.
                m.AddTaperedBox(x, baseY, faceZ + sign * 1.6f, 2.4f, 3.6f, 1.2f, 1f, height, -sign * 1.4f, mat, mat);
            }
        }

        private static SpaceRtsVec3[] HQ(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            // The pad height equals baseY, so the first block starts on top of the pad.
            Pad(m, hw, hd, 2.4f);
            float baseY = 2.4f;
            m.AddTaperedBox(0f, baseY, -4f, 54f, 86f, 46f, 72f, 8f, -1f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
            // Four buttresses across the +Z face, from x -20 to 20.
            Buttresses(m, -20f, 20f, 38.5f, 1f, baseY, 9f, 4, SpaceRtsModelKit.M(Hull, -1));
            for (int v = 0; v < 2; v++)                    // rear vents
            {
                // Vent boxes at x -12 and 12, sitting on the base block's top at baseY + 9.6.
                m.AddBox(SpaceRtsModelKit.V(-12f + v * 24f, baseY + 9.6f, -32f), SpaceRtsModelKit.V(5f, 2.2f, 5f),
                    SpaceRtsModelKit.M(Steel, -8));
                m.AddBox(SpaceRtsModelKit.V(-12f + v * 24f, baseY + 10.9f, -32f), SpaceRtsModelKit.V(3f, 0.6f, 3f),
                    SpaceRtsModelKit.Lit(14, -3));
            }
            Trim(m, -5f, baseY + 7.2f, 47f, 73f, 1.4f, SpaceRtsModelKit.Flat(7, 0));
            m.AddTaperedBox(0f, baseY + 8f, -8f, 38f, 56f, 29f, 42f, 10f, -1.5f,
                SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, 0));
            // Each Trim sits just under the next tier, whose base it slightly overlaps.
            Trim(m, -9.5f, baseY + 17.2f, 30f, 43f, 1.2f, SpaceRtsModelKit.Flat(7, -1));
            m.AddTaperedBox(0f, baseY + 18f, -11f, 25f, 34f, 2.5f, 3.5f, 17f, -3f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 23f, 0.6f), SpaceRtsModelKit.V(13f, 4.2f, 1.2f),
                SpaceRtsModelKit.M(Hull, -12));
            // The front strip's Lit argument steps with idle: 1 on idle 1, -1 on idle 3 and 0
            // otherwise.
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 23f, 1.3f), SpaceRtsModelKit.V(10f, 1.6f, 1f),
                SpaceRtsModelKit.Lit(17, idle == 1 ? 1 : idle == 3 ? -1 : 0));
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 23f, 1.6f), SpaceRtsModelKit.V(2.4f, 2f, 1f),
                SpaceRtsModelKit.Lit(17, 1));
            // Four spires at x ±21 and z -5 ± 32, each leaning outward by 1.5 in x and 1 in z.
            for (int s = -1; s <= 1; s += 2)               // corner spires
                for (int q = -1; q <= 1; q += 2)
                    Spike(m, SpaceRtsModelKit.V(s * 21f, baseY + 8f, -5f + q * 32f), 2.6f, 15f,
                        s * 1.5f, q * 1f, SpaceRtsModelKit.M(Hull, 1));
            // The doorway box, with a lintel above it at baseY + 7.9.
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 4f, 35.2f), SpaceRtsModelKit.V(14f, 7f, 2f),
                SpaceRtsModelKit.M(Hull, -12));
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 7.9f, 35f), SpaceRtsModelKit.V(16f, 1.2f, 2f),
                SpaceRtsModelKit.M(Hull, 1));
            // Door lamps alternate with idle parity. On even frames the -x lamp is 0 and the +x
            // lamp is -3, and odd frames swap them.
            m.AddBox(SpaceRtsModelKit.V(-9.5f, baseY + 4f, 35.6f), SpaceRtsModelKit.V(1.4f, 3.2f, 1.2f),
                SpaceRtsModelKit.Lit(17, idle % 2 == 0 ? 0 : -3));
            m.AddBox(SpaceRtsModelKit.V(9.5f, baseY + 4f, 35.6f), SpaceRtsModelKit.V(1.4f, 3.2f, 1.2f),
                SpaceRtsModelKit.Lit(17, idle % 2 == 1 ? 0 : -3));
            // Three points, one on the front of the base, one on the second tier and one at the
            // rear, which Building passes to Damage.
            return new[] { SpaceRtsModelKit.V(-14f, baseY + 8f, 20f), SpaceRtsModelKit.V(12f, baseY + 18f, -4f),
                           SpaceRtsModelKit.V(-8f, baseY + 8f, -30f) };
        }

        private static SpaceRtsVec3[] Supply(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Pad(m, hw, hd, 2f);
            float baseY = 2f;
            m.AddTaperedBox(0f, baseY, -2f, 22f, 32f, 18f, 26f, 4f, 0f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
            Trim(m, -2f, baseY + 3.2f, 18.6f, 26.6f, 1.2f, SpaceRtsModelKit.Flat(7, 0));
            // The column narrows from 10 by 12 to 5 by 6 over 20 and is centred at z -3. Its front
            // face runs from z 3 at the bottom to z -1 at the top.
            m.AddTaperedBox(0f, baseY + 4f, -3f, 10f, 12f, 5f, 6f, 20f, -1f, SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            // The pyramid sits at baseY + 24, the column's top.
            m.AddPyramid(SpaceRtsModelKit.V(0f, baseY + 24f, -4f), SpaceRtsModelKit.V(5f, 5f, 6f), SpaceRtsModelKit.M(Hull, 2));
            for (int lamp = 0; lamp < 3; lamp++)
            {
                float ly = baseY + 8f + lamp * 5.5f;
                // Lamp z follows the column's front face. Lamps at 4, 9.5 and 15 up the column get
                // lz of 2.2, 1.1 and 0.
                float lz = 3f - 4f * (ly - baseY - 4f) / 20f;
                m.AddBox(SpaceRtsModelKit.V(0f, ly, lz + 0.2f), SpaceRtsModelKit.V(2.6f, 1f, 0.8f),
                    SpaceRtsModelKit.Lit(17, idle % 3 == lamp ? 1 : -3));
            }
            for (int s = -1; s <= 1; s += 2)               // comb posts on the skirt
                for (int q = -1; q <= 1; q += 2)
                    Spike(m, SpaceRtsModelKit.V(s * 8f, baseY + 4f, -2f + q * 11f), 1.3f, 6f,
                        s * 0.8f, q * 0.5f, (SpaceRtsModelKit.M(Hull, 1)));
            // Two damage points, one on the skirt and one partway up the column.
            return new[] { SpaceRtsModelKit.V(-3f, baseY + 4f, 6f), SpaceRtsModelKit.V(2f, baseY + 14f, -2f) };
        }
        private static SpaceRtsVec3[] Barracks(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Pad(m, hw, hd, 2.4f);
            float baseY = 2.4f;
            // The hall's base is 40 by 58 and its centre is at z -6.
            m.AddTaperedBox(0f, baseY, -6f, 40f, 58f, 36f, 52f, 9f, 0f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
            for (int s = -1; s <= 1; s += 2)               // ribs along both side walls
            {
                // Moves each rib set to the side wall (x ±20.5, z -6). Inside that, ribs sit 1.4
                // further out at local z -18, 0 and 18.
                m.PushTransform(SpaceRtsXform.Translate(s * 20.5f, 0f, -6f));
                for (int c = 0; c < 3; c++)
                    m.AddTaperedBox(s * 1.4f, baseY, -18f + c * 18f, 3.4f, 2.4f, 1f, 1.2f, 10f, 0f,
                        SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Hull, -1));
                m.PopTransform();
            }
            // Beveled platform on its own rooftop precinct, inset from the wall line.
            Trim(m, -6f, baseY + 8.2f, 36.6f, 52.6f, 1.2f, SpaceRtsModelKit.Flat(7, 0));
            // A rectangle of x ±18 and z -32 to 20, raised from baseY + 9 to baseY + 17 on top of
            // the trim.
            SpaceRtsModelKit.Slab(m, new float[] { -18f, -32f, 18f, -32f, 18f, 20f, -18f, 20f }, baseY + 9f, baseY + 17f, 0.55f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            // Three roof spikes at z -16, -8 and 0. The middle one is 2 taller, and all three lean
            // -1 along Z.
            for (int lamp = 0; lamp < 3; lamp++)
                Spike(m, SpaceRtsModelKit.V(0f, baseY + 16f, -16f + lamp * 8f), 1.4f,
                    6f + (lamp == 1 ? 2f : 0f), 0f, -1f, (SpaceRtsModelKit.M(Hull, 2)));
            // The front gate block stands at z 22.5 and its last offset is -5.
            m.AddTaperedBox(0f, baseY, 22.5f, 15f, 10f, 1f, 1.2f, 18f, -5f, SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 3.6f, 27.2f), SpaceRtsModelKit.V(6.4f, 7.2f, 1.2f),
                SpaceRtsModelKit.M(Hull, -12));
            // The gate lamp switches to -3 only on idle 2.
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 9.4f, 25.6f), SpaceRtsModelKit.V(3.2f, 1f, 1f),
                SpaceRtsModelKit.Lit(17, idle == 2 ? -3 : 1));
            // The gate spikes lean outward in x and forward 0.5 in z.
            Spike(m, SpaceRtsModelKit.V(-8.5f, baseY, 25f), 1.8f, 15f, -1f, 0.5f, SpaceRtsModelKit.M(Hull, 1));
            Spike(m, SpaceRtsModelKit.V(8.5f, baseY, 25f), 1.8f, 15f, 1f, 0.5f, SpaceRtsModelKit.M(Hull, 1));
            for (int s = -1; s <= 1; s += 2)               // barracks signs on the forward faces
                m.AddBox(SpaceRtsModelKit.V(s * 12f, baseY + 4.6f, 22.6f), SpaceRtsModelKit.V(5.6f, 4.4f, 0.8f), SpaceRtsModelKit.Flat(7, 0));
            return new[] { SpaceRtsModelKit.V(-9f, baseY + 9f, 2f), SpaceRtsModelKit.V(10f, baseY + 10f, -18f) };
        }
        private static SpaceRtsVec3[] Factory(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Pad(m, hw, hd, 2.4f);
            float baseY = 2.4f;
            float cx = -3f;                                // hall sits off the pad's centre line
            m.AddTaperedBox(cx, baseY, -4f, 38f, 64f, 34f, 58f, 12f, 0f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
            // Shifts the trim and roof slab by cx so their outlines can be written about the
            // hall's own centre. Boxes after the pop add cx themselves.
            m.PushTransform(SpaceRtsXform.Translate(cx, 0f, 0f));
            Trim(m, -4f, baseY + 11.2f, 34.6f, 58.6f, 1.2f, SpaceRtsModelKit.Flat(7, 0));
            SpaceRtsModelKit.Slab(m, new float[] { -17f, -32f, 17f, -32f, 17f, 24f, -17f, 24f }, baseY + 12f, baseY + 18f, 0.32f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            m.PopTransform();
            m.AddBox(SpaceRtsModelKit.V(cx, baseY + 5.5f, 27.6f), SpaceRtsModelKit.V(22f, 10f, 1.2f),
                SpaceRtsModelKit.M(Hull, -12));
            // The head bar spans the same 22 width as the door box below it.
            m.AddBox(SpaceRtsModelKit.V(cx, baseY + 11f, 27.4f), SpaceRtsModelKit.V(22f, 0.9f, 1.0f),    // hangar head bar
                SpaceRtsModelKit.Lit(17, -1));
            for (int s = -1; s <= 1; s += 2)               // apron wings flanking the bay
                m.AddWedge(SpaceRtsModelKit.V(cx + s * 13f, baseY + 3f, 29f), SpaceRtsModelKit.V(6f, 6f, 4f),
                    0.2f, SpaceRtsModelKit.M(Hull, 0));
            // The crane mast is 26 tall at (17, -20). The crane pivot and beacon are placed from
            // it.
            m.AddTaperedBox(17f, baseY, -20f, 6f, 9f, 3f, 4f, 26f, 0f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            Spike(m, SpaceRtsModelKit.V(17f, baseY + 26f, -20f), 1.8f, 7f, 0f, -1f, SpaceRtsModelKit.M(Hull, 2));
            // The crane arm swings across the idle frames
            float yaw = idle == 1 ? 2.5f : idle == 3 ? -2.5f : 0f;
            // yaw is a sideways x shift of the arm tip, not an angle. Idle 1 moves the tip to x
            // 5.5 and idle 3 to x 0.5.
            SpaceRtsVec3 pivot = SpaceRtsModelKit.V(17f, baseY + 24f, -20f);
            SpaceRtsVec3 tip = SpaceRtsModelKit.V(3f + yaw, baseY + 24f, 8f);
            SpaceRtsModelKit.Strut(m, pivot, tip, 2.4f, 2.4f, 1.2f, 1.2f, SpaceRtsModelKit.M(Steel, -3));
            // The cable drops 6 from the tip, and the hook pyramid hangs at 8.6 below the tip.
            SpaceRtsModelKit.Beam(m, tip, tip - SpaceRtsModelKit.V(0f, 6f, 0f), 0.5f, 0.5f, SpaceRtsModelKit.M(Steel, -2));
            m.AddPyramid(tip - SpaceRtsModelKit.V(0f, 8.6f, 0f), SpaceRtsModelKit.V(2.4f, 2.6f, 2.4f), SpaceRtsModelKit.M(Steel, 0));
            // The beacon above the mast's spike uses Lit(17, 1) on even idle frames and Lit(17,
            // -4) on odd ones.
            m.AddBox(SpaceRtsModelKit.V(17f, baseY + 33.6f, -21f), SpaceRtsModelKit.V(1.4f, 1.4f, 1.4f),
                SpaceRtsModelKit.Lit(17, idle % 2 == 0 ? 1 : -4));
            // A rear stack at (-15, -26) topped by a vent box.
            m.AddTaperedBox(-15f, baseY, -26f, 7f, 9f, 5f, 6f, 15f, 0f, SpaceRtsModelKit.M(Hull, -1), SpaceRtsModelKit.M(Steel, -6));
            m.AddBox(SpaceRtsModelKit.V(-15f, baseY + 15.2f, -26f), SpaceRtsModelKit.V(3.6f, 0.6f, 4.4f),
                SpaceRtsModelKit.Lit(14, -2));
            // Anchors follow the offset hall through cx, and a third anchor is on the crane mast.
            return new[] { SpaceRtsModelKit.V(cx - 8f, baseY + 14f, -12f),
                           SpaceRtsModelKit.V(cx + 9f, baseY + 13f, 10f), SpaceRtsModelKit.V(17f, baseY + 10f, -16f) };
        }
        private static SpaceRtsVec3[] TechLab(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Pad(m, hw, hd, 2.4f);
            // The core sits at cz = -6. The base block is centred 2 further forward, at cz + 2.
            float baseY = 2.4f, cz = -6f;
            m.AddTaperedBox(0f, baseY, cz + 2f, 32f, 48f, 24f, 36f, 6f, 0f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
            for (int s = -1; s <= 1; s += 2)               // four flanking posts
                for (int q = -1; q <= 1; q += 2)
                    Spike(m, SpaceRtsModelKit.V(s * 13f, baseY + 4f, cz + 2f + q * 19f), 1.8f, 8f,
                        s * 1.2f, q * 0.8f, (SpaceRtsModelKit.M(Hull, 1)));
            // The core block is 13 tall on the base, with its window on the +Z face at cz + 7.4.
            m.AddTaperedBox(0f, baseY + 6f, cz, 13f, 16f, 9f, 11f, 13f, 0f,
                SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 13f, cz + 7.4f), SpaceRtsModelKit.V(7f, 3.2f, 1f),
                SpaceRtsModelKit.M(Hull, -12));
            m.AddBox(SpaceRtsModelKit.V(0f, baseY + 13f, cz + 8f), SpaceRtsModelKit.V(5.4f, 1.2f, 0.8f),
                SpaceRtsModelKit.Lit(17, 1));
            // Turns the upper block 45 degrees, then moves it to z cz. It turns about its own
            // vertical axis, not about the building's origin.
            m.PushTransform(SpaceRtsXform.RotateY(45f).Then(SpaceRtsXform.Translate(0f, 0f, cz)));
            m.AddTaperedBox(0f, baseY + 19f, 0f, 8.5f, 8.5f, 5f, 5f, 11f, 0f,
                SpaceRtsModelKit.M(Hull, 1), SpaceRtsModelKit.M(Hull, 2));
            m.PopTransform();
            // The spire starts at baseY + 30, the top of the 11-tall turned block.
            Spike(m, SpaceRtsModelKit.V(0f, baseY + 30f, cz), 3.2f, 11f, 0f, -1f, SpaceRtsModelKit.M(Hull, 2));
            // Square scanner cage with straight struts, turned a further 22.5deg each idle frame
            m.PushTransform(SpaceRtsXform.RotateY(idle * 22.5f).Then(SpaceRtsXform.Translate(0f, baseY + 23f, cz)));
            // Four 19-long bars at ±9.5 form a square ring around the upper block.
            m.AddBox(SpaceRtsModelKit.V(0f, 0f, -9.5f), SpaceRtsModelKit.V(19f, 1.4f, 1.4f), SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(0f, 0f, 9.5f), SpaceRtsModelKit.V(19f, 1.4f, 1.4f), SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(-9.5f, 0f, 0f), SpaceRtsModelKit.V(1.4f, 1.4f, 19f), SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(9.5f, 0f, 0f), SpaceRtsModelKit.V(1.4f, 1.4f, 19f), SpaceRtsModelKit.Flat(7, 0));
            m.PopTransform();
            // Two damage points, one on the base block and one on the core.
            return new[] { SpaceRtsModelKit.V(-8f, baseY + 6f, cz + 10f), SpaceRtsModelKit.V(5f, baseY + 15f, cz - 2f) };
        }
        private static SpaceRtsVec3[] TurretBase(SpaceRtsMesh m, float hw, float hd)
        {
            // Emplacement: plated pad, mantle, corner posts. The head is drawn separately.
            Pad(m, hw, hd, 2f);
            // The mantle runs from y 2 to 6.5, and the head is placed from that top height.
            m.AddTaperedBox(0f, 2f, 0f, 20f, 30f, 15f, 22f, 4.5f, 0f, SpaceRtsModelKit.M(Hull, -2), SpaceRtsModelKit.M(Hull, -1));
            // The trim is offset from the mantle only in height, and its top overlaps the
            // mantle's.
            Trim(m, 0f, 5.3f, 15.6f, 22.6f, 1.2f, SpaceRtsModelKit.Flat(7, 0));
            // Four corner posts at x ±8.4 and z ±12.4, each leaning outward.
            for (int s = -1; s <= 1; s += 2)
                for (int q = -1; q <= 1; q += 2)
                    Spike(m, SpaceRtsModelKit.V(s * 8.4f, 3f, q * 12.4f), 1.2f, 5f,
                        s * 0.8f, q * 0.6f, (SpaceRtsModelKit.M(Hull, 1)));
            // Two damage anchors
            return new[] { SpaceRtsModelKit.V(-5f, 6f, 5f), SpaceRtsModelKit.V(5f, 6f, -5f) };
        }

        /// The gun head: armoured housing, a single long barrel and two rear antennae.
        private static void TurretHead(SpaceRtsMesh m, int attackFrame)
        {
            // Attack frame 0 pulls the barrel back 1.8 and frame 1 pulls it back 0.7. The -1
            // passed outside the Attack state, and any later frame, gives 0.
            float recoil = attackFrame == 0 ? -1.8f : attackFrame == 1 ? -0.7f : 0f;
            // Matches the 6.5 top of the mantle in TurretBase.
            float headY = 6.5f;
            m.AddTaperedBox(0f, headY, -1f, 10f, 12f, 1.6f, 2f, 10f, -3.5f, SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(Hull, 1));
            m.AddBox(SpaceRtsModelKit.V(0f, headY + 3.4f, 3.6f), SpaceRtsModelKit.V(5f, 3.2f, 1f),
                SpaceRtsModelKit.M(Hull, -12));
            m.AddBox(SpaceRtsModelKit.V(0f, headY + 3.6f, 4.2f), SpaceRtsModelKit.V(3.6f, 1f, 0.8f),
                SpaceRtsModelKit.Lit(17, 1));
            // A flat band just above the head's base, slightly wider than the housing.
            m.AddBox(SpaceRtsModelKit.V(0f, headY + 1f, -1f), SpaceRtsModelKit.V(10.6f, 1.2f, 12.6f), SpaceRtsModelKit.Flat(7, 0));
            // Single long gun
            SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(0f, headY + 2f, 2f + recoil),
                SpaceRtsModelKit.V(0f, headY + 2.3f, 18f + recoil), 1.8f, 1.8f, SpaceRtsModelKit.M(Steel, -2));
            // The muzzle ring and the barrel both shift with recoil.
            m.AddBox(SpaceRtsModelKit.V(0f, headY + 2.3f, 17.6f + recoil), SpaceRtsModelKit.V(2.8f, 2.8f, 1.8f),
                SpaceRtsModelKit.M(Hull, 1));
            // The antennae lean back by 3 along Z and outward by 1.2.
            for (int s = -1; s <= 1; s += 2)
                Spike(m, SpaceRtsModelKit.V(s * 3f, headY + 3f, -5f), 1.1f, 6f, s * 1.2f, -3f, SpaceRtsModelKit.M(Hull, 2));
            // The flash appears only on frame 0, the frame with the deepest recoil. It is centred
            // at z 20 - 1.8 = 18.2.
            if (attackFrame == 0)
            {
                m.AddBox(SpaceRtsModelKit.V(0f, headY + 2.3f, 20f + recoil), SpaceRtsModelKit.V(3f, 3f, 3f),
                    SpaceRtsModelKit.Lit(14, -1));
                m.AddBox(SpaceRtsModelKit.V(0f, headY + 2.3f, 20f + recoil), SpaceRtsModelKit.V(1.2f, 1.2f, 5f),
                    SpaceRtsModelKit.Lit(13, 1));
            }
        }
    }
}
