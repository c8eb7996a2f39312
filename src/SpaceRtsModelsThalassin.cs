using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Thalassin hardware. Distinct silhouette: smooth curved hulls — domes, ovoids,
    /// swept fins — and most infantry drawn scaled up. Every building is an octagon on a
    /// clearly raised pad.
    /// </summary>
    public static class SpaceRtsModelsThalassin
    {
        private const int Hull = 5;
        private const int Steel = 1;

        // ---- units -------------------------------------------------------------------

        public static void Unit(SpaceRtsMesh m, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int frame, bool carrying)
        {
            // Any kind not listed, Walker included, falls to the default and draws the walker.
            switch (kind)
            {
                case SpaceRtsUnitKind.Worker: Worker(m, anim, frame, carrying); break;
                case SpaceRtsUnitKind.Trooper: Trooper(m, anim, frame); break;
                case SpaceRtsUnitKind.Heavy: Heavy(m, anim, frame); break;
                case SpaceRtsUnitKind.Skimmer: Skimmer(m, anim, frame); break;
                default: Walker(m, anim, frame); break;
            }
        }

        /// <summary>
        /// The worker: a rounded body bowed forward, a visored head, a dorsal crest and a
        /// comm block, with two jointed arms reaching out front to work the ground.
        /// Carrying means three plasma cells on the back.
        /// </summary>
        private static void Worker(SpaceRtsMesh m, SpaceRtsAnim anim, int frame, bool carrying)
        {
            // Everything up to the PopTransform at the end is drawn 1.3 times larger, so the push
            // and pop must stay paired.
            m.PushTransform(SpaceRtsXform.Scale(1.3f, 1.3f, 1.3f));
            float rise = 1.8f;
            float lean = 0f;
            // Moving bobs the body up 0.5 on odd frames. It also sets the forward lean that
            // PitchFrom applies at the end.
            if (anim == SpaceRtsAnim.Move) { rise += (frame & 1) * 0.5f; lean = -6f; }
            bool dead = anim == SpaceRtsAnim.Death;
            // Death lowers the body: rise is 1 in frame 0 and 0 after. The head is kept only in
            // frame 0, and the box under the body is dropped in every death frame.
            if (dead) rise = frame == 0 ? 1 : 0;
            // The mark is taken before any geometry. The lean and the death roll, rest, flatten
            // and char below then act on the whole worker, arms and cargo included.
            int slump = m.Mark();

            if (!dead)
                m.AddBox(SpaceRtsModelKit.V(0, rise - 0.5f, -0.4f),
                    SpaceRtsModelKit.V(4f, 1, 6.0f), SpaceRtsModelKit.Lit(15, 0));
            // Body: a rounded diamond, broad across the chest, drawn forward.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, rise + 1.4f, 0),
                4.2f, 2.4f, 5.6f, 1.2f, 10, 3, SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -3));
            // A shallow back-plate keeps the figure from being just an ellipsoid.
            m.AddBox(SpaceRtsModelKit.V(0, rise + 1.6f, -0.6f), SpaceRtsModelKit.V(8.7f, 1.6f, 5.4f),
                SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            // Head: a smaller ovoid upright on the shoulders, glazed.
            if (!dead || frame <= 0)
                SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, rise + 3f, 2.0f), 2.0f, 1.8f, 2.4f, 0f,
                    8, 2, SpaceRtsModelKit.M(19, 1), SpaceRtsModelKit.M(19, 0));
            // A low dorsal crest, fore and aft.
            SpaceRtsModelKit.FinX(m, 0, 0.6f,
                new[] { rise + 3.2f, -1.4f, rise + 6.0f, -4.4f, rise + 5.4f, -5.6f, rise + 2.6f, -4.6f },
                SpaceRtsModelKit.M(5, 3), SpaceRtsModelKit.M(5, 0));
            // The comm block on the back.
            m.AddBox(SpaceRtsModelKit.V(0, rise + 3.6f, -3.6f), SpaceRtsModelKit.V(4.4f, 0.6f, 2.4f), SpaceRtsModelKit.M(1, -3));

            if (carrying)
            {
                // Three plasma cells, bunched together on the back.
                m.AddPrism(SpaceRtsModelKit.V(-1.1f, rise + 3.9f, -3.6f), 1.0f, 0, 2.8f, 5, 0,
                    SpaceRtsModelKit.M(4, 2), SpaceRtsModelKit.M(4, 0));
                m.AddPrism(SpaceRtsModelKit.V(1.2f, rise + 3.9f, -3.2f), 0.9f, 0, 2.2f, 5, 30,
                    SpaceRtsModelKit.M(4, 3), SpaceRtsModelKit.M(4, 0));
                m.AddPrism(SpaceRtsModelKit.V(0.4f, rise + 3.9f, -4.3f), 0.8f, 0, 1.8f, 5, 10,
                    SpaceRtsModelKit.M(4, 1), SpaceRtsModelKit.M(4, 0));
            }

            SpaceRtsVec3 hand = SpaceRtsModelKit.V(1.8f, rise + 0.8f, 8.2f);
            // Work frames 0 and 1 drop the hands 1.6 toward the ground. Later work frames use the
            // resting pose.
            if (anim == SpaceRtsAnim.Work && frame < 2)
                hand = SpaceRtsModelKit.V(1.2f, rise - 0.8f, 8.4f);
            else if (anim == SpaceRtsAnim.Attack) hand = SpaceRtsModelKit.V(1.3f, rise + 2, 8.8f);

            for (int s = -1; s <= 1; s += 2)
            {
                SpaceRtsVec3 hip = SpaceRtsModelKit.V(s * 2.6f, rise + 1.6f, 3.8f);
                // Both arms reach the same hand point mirrored on X. The right arm uses hand as
                // given and the left uses it with X negated, so every arm pose goes through hand
                // alone.
                SpaceRtsVec3 foot = SpaceRtsModelKit.V(s * hand.X, hand.Y, hand.Z);
                SpaceRtsVec3 knee = SpaceRtsModelKit.Knee(hip, foot, 3, 2.8f, SpaceRtsModelKit.V(s * 0.6f, 1f, 0));
                SpaceRtsModelKit.Beam(m, hip, knee, 1.0f, 1.0f, SpaceRtsModelKit.M(1, -2));
                SpaceRtsModelKit.Beam(m, knee, foot, 0.8f, 0.8f, SpaceRtsModelKit.M(1, 0));
                m.AddBox(foot, SpaceRtsModelKit.V(1, 1, 1), SpaceRtsModelKit.Lit(19, 0));
            }

            // The tool runs from both hands to a tip near the ground at y 0.3, a height that does
            // not depend on rise. The tip pushes forward 0.6 per frame: z is 10.4, then 11.0.
            if (anim == SpaceRtsAnim.Work && frame < 2)
            {
                SpaceRtsVec3 tip = SpaceRtsModelKit.V(0, 0.3f, 10.4f + frame * 0.6f);
                SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(-hand.X, hand.Y, hand.Z), tip, 0.6f, 0.6f,
                    SpaceRtsModelKit.Lit(15, 0));
                SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(hand.X, hand.Y, hand.Z), tip, 0.6f, 0.6f,
                    SpaceRtsModelKit.Lit(15, 0));
                m.AddBox(tip, SpaceRtsModelKit.V(1.6f, 1, 1.6f), SpaceRtsModelKit.Lit(4, frame));
            }
            else if (anim == SpaceRtsAnim.Attack && frame == 1)
                m.AddBox(SpaceRtsModelKit.V(0, hand.Y + 0.2f, hand.Z + 1.4f), SpaceRtsModelKit.V(2.4f, 1.4f, 1.8f),
                    SpaceRtsModelKit.Lit(15, 0));

            // Pitch is applied before the death roll and RestOnGround, so the final drop to the
            // ground takes the lean into account. The pivot is the body base at (0, rise, 0).
            SpaceRtsModelKit.PitchFrom(m, slump, SpaceRtsModelKit.V(0, rise, 0), lean);
            if (dead)
            {
                SpaceRtsModelKit.RollFrom(m, slump, SpaceRtsModelKit.V(0, rise, 0), frame == 0 ? 22 : 34);
                // Frame 0 leaves the fallen body 0.8 above the ground; later frames put it down on
                // the ground.
                SpaceRtsModelKit.RestOnGround(m, slump, frame == 0 ? 0.8f : 0);
                // Frame 2 squashes to 0.6 and chars at 5, frame 1 chars at 2, and frame 0 is not
                // charred.
                if (frame == 2) { SpaceRtsModelKit.FlattenFrom(m, slump, 0.6f); SpaceRtsModelKit.Char(m, slump, 5); }
                else if (frame == 1) SpaceRtsModelKit.Char(m, slump, 2);
            }
            m.PopTransform();
        }

        /// <summary>
        /// The trooper: a tapered torso on two jointed legs, a visor across the front, vents
        /// on the sides, a swept crest, and a launcher tube held in both arms that rises to
        /// fire.
        /// </summary>
        private static void Trooper(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            m.PushTransform(SpaceRtsXform.Scale(1.35f, 1.35f, 1.35f));
            // The mark is taken before the legs, so InfantryDeath tips legs and body over
            // together.
            int all = m.Mark();
            float hip;
            Legs(m, anim, frame, 0.9f, 6.6f, 3.4f, 3.4f, 1.4f, 1.1f, SpaceRtsModelKit.M(1, -4), out hip);
            // Everything above the legs is placed from the hip height that Legs gives back. The
            // 0.35 dip in move frames 0 and 2 therefore carries the torso and launcher with it.
            float stand = hip;

            // Torso: a tapered box over a waist block.
            m.AddBox(SpaceRtsModelKit.V(0, stand + 0.3f, 0), SpaceRtsModelKit.V(2.8f, 1.4f, 1.8f),
                SpaceRtsModelKit.M(1, -4));
            m.AddTaperedBox(0, stand + 0.8f, 0, 2.6f, 1.7f, 4f, 2.3f, 3.9f, 0.15f,
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, 2));
            // The visor: a span across the whole front — one visor, not two separate lamps.
            m.AddBox(SpaceRtsModelKit.V(0, stand + 3.1f, 1.15f), SpaceRtsModelKit.V(2.4f, 1.8f, 0.5f),
                SpaceRtsModelKit.Flat(7, 0));
            // Head: low, and pushed back behind the visor.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, stand + 3.1f, -1.5f), 1.3f, 1.7f, 0.9f,
                8, 2, SpaceRtsModelKit.M(5, -1));
            // Vents on each side.
            for (int s = -1; s <= 1; s += 2)
                SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(s * 2.2f, stand + 4.5f, 0), 1.25f, 0.9f, 1.35f,
                    0.5f, 6, 2, SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, -1));

            // Crest: a dome with a lit strip and a fin swept back over it.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, stand + 6.2f, 0.1f), 1.5f, 1.5f, 1.65f,
                1.1f, 8, 2, SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            m.AddBox(SpaceRtsModelKit.V(0, stand + 6.0f, 1.2f), SpaceRtsModelKit.V(2.2f, 0.8f, 0.8f),
                SpaceRtsModelKit.Lit(19, 0));
            SpaceRtsModelKit.FinX(m, 0, 0.5f, new[] { stand + 7.4f, 0.8f, stand + 8.8f, -1, stand + 8.4f, -2.3f, stand + 6.8f, -1.9f },
                SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, 0));

            // The launcher: raised to the firing position during the attack, held lower
            // otherwise. A shaped piece, housing, boom and lit muzzle, so it reads as a
            // launcher even at icon size.
            bool fire = anim == SpaceRtsAnim.Attack;
            // Firing lifts the launcher and both hands by 1.3.
            float shoulder = fire ? stand + 4.0f : stand + 2.7f;
            float reach = 0.8f;
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(reach, shoulder, 1.4f), 0.7f, 0.8f, 2.2f,
                6, 2, SpaceRtsModelKit.M(5, -1));
            SpaceRtsModelKit.Beam(m, SpaceRtsModelKit.V(reach, shoulder - 0.1f, -1.4f),
                SpaceRtsModelKit.V(reach, shoulder + 0.1f, 5.4f), 0.7f, 0.8f, SpaceRtsModelKit.M(1, -4));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(reach, shoulder, 5.2f), SpaceRtsModelKit.V(reach, shoulder, 6.6f),
                0.45f, 0.35f, 5, SpaceRtsModelKit.Lit(19, 0));

            // Both arms bend at the elbow to grip the launcher.
            for (int s = -1; s <= 1; s += 2)
            {
                SpaceRtsVec3 hip2 = SpaceRtsModelKit.V(s * 2f, stand + 4.1f, 0);
                // The right hand grips near the rear of the launcher at z 0.4 and the left further
                // forward at z 2.8, both near reach on X. Both hands track shoulder, so they
                // follow the launcher when it rises.
                SpaceRtsVec3 foot = s > 0 ? SpaceRtsModelKit.V(reach + 0.2f, shoulder - 0.3f, 0.4f)
                    : SpaceRtsModelKit.V(reach - 0.5f, shoulder - 0.2f, 2.8f);
                SpaceRtsVec3 knee = SpaceRtsModelKit.Knee(hip2, foot, 2.1f, 2.1f, SpaceRtsModelKit.V(s * 1.0f, -0.6f, -0.4f));
                SpaceRtsModelKit.Beam(m, hip2, knee, 1.0f, 1.0f, SpaceRtsModelKit.M(1, -4));
                SpaceRtsModelKit.Beam(m, knee, foot, 0.9f, 0.9f, SpaceRtsModelKit.M(5, 0));
            }

            // The muzzle flash, in the second attack frame.
            if (fire && frame == 1)
                m.AddBox(SpaceRtsModelKit.V(reach, shoulder, 7.6f), SpaceRtsModelKit.V(1.6f, 1.6f, 1.8f),
                    SpaceRtsModelKit.Lit(15, 0));
            // This must come after all trooper geometry, because it acts only on what was added
            // since the mark.
            InfantryDeath(m, all, anim, frame);
            m.PopTransform();
        }

        /// <summary>
        /// The heavy: a broad egg torso with a raked visor, swept winglets on the shoulder
        /// guards, a crest pod on top, and two cannons carried at the sides on short arms.
        /// </summary>
        private static void Heavy(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            m.PushTransform(SpaceRtsXform.Scale(1.4f, 1.4f, 1.4f));
            // The mark is taken before the legs, so InfantryDeath tips legs and body over
            // together.
            int all = m.Mark();
            float hip;
            Legs(m, anim, frame, 1.5f, 6f, 3.1f, 3.1f, 2f, 1.7f, SpaceRtsModelKit.M(1, -4), out hip);
            float stand = hip;

            // Torso: a tall elliptic egg, the point on top.
            m.AddBox(SpaceRtsModelKit.V(0, stand + 0.4f, 0), SpaceRtsModelKit.V(4f, 1.8f, 2.6f),
                SpaceRtsModelKit.M(1, -4));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, stand + 3.8f, -0.3f), 3.8f, 3.2f, 2.9f, 2.6f,
                10, 3, SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            // The raked visor: a front span across the torso — a helmet, not a hyphen.
            m.AddBox(SpaceRtsModelKit.V(0, stand + 3.4f, 2.3f), SpaceRtsModelKit.V(4.2f, 1.2f, 0.8f),
                SpaceRtsModelKit.Flat(7, 0));
            // Side guards.
            for (int s = -1; s <= 1; s += 2)
            {
                SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(s * 3.8f, stand + 5.2f, -0.2f), 2f, 1.4f, 2.2f,
                    0.6f, 8, 2, SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, -1));
                // A swept winglet off each guard — the heavy's shoulder mark.
                SpaceRtsModelKit.FinX(m, s * 1.3f, 0.6f,
                    new[] { stand + 6f, -1.2f, stand + 9f, -3.4f, stand + 8.4f, -4.4f, stand + 5.4f, -2.8f },
                    SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            }

            // A crest pod on top with a lit sensor strip.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, stand + 6.4f, 1f), 1.6f, 1.4f, 1.7f, 0.6f,
                8, 2, SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            m.AddBox(SpaceRtsModelKit.V(0, stand + 6.4f, 2.4f), SpaceRtsModelKit.V(2.0f, 0.6f, 0.6f),
                SpaceRtsModelKit.Lit(19, 0));

            // The cannons: each shoulder drops an arm to a cannon held level at the side,
            // raised a little to fire; the muzzle lights while firing.
            bool fire = anim == SpaceRtsAnim.Attack;
            for (int s = -1; s <= 1; s += 2)
            {
                SpaceRtsVec3 shoulder = SpaceRtsModelKit.V(s * 4.1f, stand + 4.6f, 0);
                SpaceRtsVec3 wrist = SpaceRtsModelKit.V(s * 4.6f, stand + 2.6f, 0.6f);
                // Firing raises each barrel by 0.6. At the same time the muzzle's Lit second
                // argument goes from -1 to 1.
                float barrelY = fire ? stand + 3f : stand + 2.4f;
                SpaceRtsModelKit.Beam(m, shoulder, wrist, 1.4f, 1.4f, SpaceRtsModelKit.M(1, -4));
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 4.6f, barrelY, 0), SpaceRtsModelKit.V(s * 4.4f, barrelY + 0.2f, 5.2f), 1.25f, 1.05f, 8, SpaceRtsModelKit.M(1, -1), SpaceRtsModelKit.M(1, -3));
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 4.4f, barrelY + 0.2f, 5.0f), SpaceRtsModelKit.V(s * 4.4f, barrelY + 0.2f, 5.8f),
                    1.3f, 1.3f, 8, SpaceRtsModelKit.M(5, 0), SpaceRtsModelKit.Lit(19, fire ? 1 : -1));
                if (fire && frame == 1)
                    m.AddBox(SpaceRtsModelKit.V(s * 4.4f, barrelY + 0.2f, 7f), SpaceRtsModelKit.V(2f, 2f, 2f),
                        SpaceRtsModelKit.Lit(15, 0));
            }
            // This must come after all heavy geometry, because it acts only on what was added
            // since the mark.
            InfantryDeath(m, all, anim, frame);
            m.PopTransform();
        }

        /// <summary>
        /// The skimmer: a smooth flattened hover hull with a canopy, swept wings mirrored on
        /// both sides, twin engines and a tail fin. It bobs while idle and banks when moving.
        /// </summary>
        private static void Skimmer(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            bool dead = anim == SpaceRtsAnim.Death;
            // Idle bobs the hull up 0.6 per frame, so frame 3 sits at 4.4. Moving adds 0.4 per
            // frame instead. hover is also the pivot for the move tilt and for the death tilt.
            float hover = 2.6f + (anim == SpaceRtsAnim.Idle ? frame * 0.6f : 0);
            float bank = anim == SpaceRtsAnim.Move ? -4f : 0;
            if (anim == SpaceRtsAnim.Move) hover += frame * 0.4f;

            // Unlike the infantry, the skimmer has no scale push. The mark still covers the whole
            // craft for the tilt and for death.
            int all = m.Mark();
            // Hull: a smooth flattened fuselage, swept back so the nose cuts the air.
            float y = hover + 1.4f;
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, y, 0.5f), 5.2f, 2.0f, 10f, 1.4f, 10, 3,
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -3));
            // Canopy, up front.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, y + 1.3f, 3.6f), 2.2f, 1.6f, 3.6f, 0,
                8, 2, SpaceRtsModelKit.M(19, 1), SpaceRtsModelKit.M(19, 0));

            // Wings: a broad dart, one down each side, built by mirroring a swept plan
            // across X so they sweep back from a broad root.
            for (int s = -1; s <= 1; s += 2)
            {
                // An X scale of -1 mirrors the one wing plan onto the other side. The pop comes
                // before the engines, which are placed with s directly.
                m.PushTransform(SpaceRtsXform.Scale(s, 1, 1));
                SpaceRtsModelKit.Slab(m, new[] { 3.8f, 3f, 8.8f, -4f, 9.6f, -7f, 4.4f, -4.6f },
                    y - 0.4f, y + 0.4f, 0, SpaceRtsModelKit.M(5, -1), SpaceRtsModelKit.M(5, 0));
                SpaceRtsModelKit.Slab(m, new[] { 8.6f, -3.6f, 11.6f, -7.6f, 11.2f, -9.2f, 9.4f, -7f },
                    y - 0.5f, y + 0.6f, 0, SpaceRtsModelKit.Flat(7, -1), SpaceRtsModelKit.Flat(7, 0));
                m.PopTransform();

                // The engines are dropped in death frame 2, and their glow boxes are drawn only
                // while alive.
                if (!dead || frame != 2)
                {
                    SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 3f, y - 0.2f, -9f),
                        SpaceRtsModelKit.V(s * 3f, y - 0.2f, -3f), 1.5f, 1.4f, 8, SpaceRtsModelKit.M(1, -2), SpaceRtsModelKit.M(1, -2));
                    if (!dead)
                        m.AddBox(SpaceRtsModelKit.V(s * 3f, y - 0.2f, -9.3f), SpaceRtsModelKit.V(2.0f, 2.0f, 0.8f),
                            SpaceRtsModelKit.Lit(15, 0));
                }
            }

            // Fin: a single swept fin up the tail.
            SpaceRtsModelKit.FinX(m, 0, 0.6f,
                new[] { y + 1.2f, -3f, y + 4.6f, -8f, y + 4f, -9.6f, y + 0.8f, -8f },
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));

            // A low raised strip along the spine, ahead of the fin.
            m.AddBox(SpaceRtsModelKit.V(0, y + 1.6f, -2.4f), SpaceRtsModelKit.V(1.6f, 0.6f, 4f),
                SpaceRtsModelKit.Flat(7, 0));

            // Nose cannons: two short barrels out during the attack, flashing in its first frame.
            if (anim == SpaceRtsAnim.Attack)
                for (int s = -1; s <= 1; s += 2)
                {
                    m.AddBox(SpaceRtsModelKit.V(s * 2.4f, y, 9.6f), SpaceRtsModelKit.V(0.8f, 0.8f, 1.6f),
                        SpaceRtsModelKit.M(1, -2));
                    // The skimmer flashes in attack frame 0, whereas the trooper and heavy flash
                    // in frame 1.
                    if (frame == 0)
                        m.AddBox(SpaceRtsModelKit.V(s * 2.4f, y, 11.2f), SpaceRtsModelKit.V(1.6f, 1.4f, 1.6f),
                            SpaceRtsModelKit.Lit(15, 0));
                }

            // The move tilt goes through PitchFrom about (0, hover, 0), before VehicleDeath adds
            // its own roll and pitch.
            SpaceRtsModelKit.PitchFrom(m, all, SpaceRtsModelKit.V(0, hover, 0), bank);
            VehicleDeath(m, all, anim, frame, hover);
        }

        /// <summary>
        /// The walker: an oval pod on four jointed legs that step in diagonal pairs, a glazed
        /// shield, twin winglets, and a long lance cannon that recoils as it fires.
        /// </summary>
        private static void Walker(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            int all = m.Mark();
            // reach slides the lance, collars and muzzle along z. Attack frame 1 pulls them back
            // 2.4, frame 2 returns partway to -1, and frame 0 leaves them at rest.
            float wobble = 0, reach = 0;
            float[] arm = new float[4], crank = new float[4];
            // Outside Move, arm and crank stay zero, so every foot stands on the ground at its
            // rest spot.
            if (anim == SpaceRtsAnim.Move)
            {
                // Frames 0 and 1 step one leg pair and frames 2 and 3 the other. Bit 0 of c picks
                // the side and c < 2 picks front or back, so corners 0 and 3 are diagonal, as are
                // 1 and 2.
                int gait = frame < 2 ? 0 : 1;
                float stride = (frame & 1) == 0 ? 2.4f : 0.8f;
                float swing = (frame & 1) == 0 ? 0.5f : 2.0f;
                for (int c = 0; c < 4; c++)
                {
                    // This is true for corners 0 and 3 in gait 0, and for corners 1 and 2 in gait
                    // 1.
                    bool moving = (c == 0 || c == 3) == (gait == 0);
                    arm[c] = moving ? stride : 0;
                    // A stepping foot is lifted by stride and pushed +z by swing, and a planted
                    // foot is drawn back by half the swing. In frame 0 the stepping feet sit at
                    // height 2.4, z +0.5, and the planted ones at -0.25. In frame 1 the stepping
                    // feet sit at 0.8, +2.0, and the planted ones at -1.0.
                    crank[c] = moving ? swing : -swing * 0.5f;
                }
                // The pod rides 0.6 higher on even move frames.
                wobble = (frame & 1) == 0 ? 0.6f : 0;
            }
            else if (anim == SpaceRtsAnim.Attack)
                reach = frame == 2 ? -1 : frame == 1 ? -2.4f : 0;

            float hullY = 15.5f + wobble;
            // Legs: four, one at each corner, each from a hip under the pod to a foot on
            // the ground, bending at a knee.
            for (int c = 0; c < 4; c++)
            {
                float side = (c & 1) == 0 ? -1 : 1;
                float fore = c < 2 ? 1f : -1f;
                SpaceRtsVec3 axle = SpaceRtsModelKit.V(side * 4.2f, hullY - 0.5f, fore * 3.6f);
                SpaceRtsVec3 roller = SpaceRtsModelKit.V(side * 10.5f, arm[c], fore * 9f + crank[c]);
                // The segments, 8 and 13.5, sum to 21.5. At rest the hip-to-foot span is about
                // 17.1 (6.3 out, 15 down, 5.4 along), so in these poses the knee has room to bend.
                SpaceRtsVec3 elbow = SpaceRtsModelKit.Knee(axle, roller, 8, 13.5f, SpaceRtsModelKit.V(side * 0.5f, 1, fore * 0.2f));
                SpaceRtsModelKit.Rod(m, axle, elbow, 1.1f, 0.9f, 6, SpaceRtsModelKit.M(5, 0));
                // Lower segment, tapering down to the foot.
                SpaceRtsModelKit.Rod(m, elbow, roller, 0.95f, 0.25f, 6, SpaceRtsModelKit.M(1, -3));
                // A domed cap over the knee.
                m.AddDome(elbow - SpaceRtsModelKit.V(0, 0.9f, 0), 1.3f, 1.8f, 6, 2, SpaceRtsModelKit.M(5, 0));
            }

            // Pod: a swept oval, clearly longer than it is tall.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hullY + 1.0f, -1f), 5.4f, 3.6f, 8.0f, 3.0f,
                10, 3, SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -3));
            // A skirt ring under the pod.
            m.AddPrism(SpaceRtsModelKit.V(0, hullY + 0.4f, -1), 5.7f, 5.7f, 1.4f, 10, 18, SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            // Shield: a glazed ellipsoid ahead of the turret.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hullY + 4.2f, 3.0f), 1.9f, 1.6f, 2.0f, 0,
                8, 2, SpaceRtsModelKit.M(19, 1), SpaceRtsModelKit.M(19, 0));
            // Side winglets near the rear corners.
            SpaceRtsModelKit.FinX(m, -2f, 0.6f, new[] { hullY + 3.6f, -4f, hullY + 8f, -9f, hullY + 7.2f, -10.4f, hullY + 2.8f, -8.4f },
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            SpaceRtsModelKit.FinX(m, 2f, 0.6f, new[] { hullY + 3.6f, -4f, hullY + 8f, -9f, hullY + 7.2f, -10.4f, hullY + 2.8f, -8.4f },
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            // Turret ring: a small cradle on the pod's centreline.
            float cradle = hullY + 4.6f;
            m.AddBox(SpaceRtsModelKit.V(0, hullY + 3.6f, -2f), SpaceRtsModelKit.V(2.6f, 2f, 4f), SpaceRtsModelKit.M(5, -1));
            // The lance: a long tube that runs forward along the pod behind the shield — a
            // plasma cannon, not a turret gun.
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(0, cradle, -4 + reach),
                SpaceRtsModelKit.V(0, cradle + 0.3f, 17 + reach), 1.35f, 0.85f, 8,
                SpaceRtsModelKit.M(1, 0), SpaceRtsModelKit.M(1, -2));
            // Two collars ride the lance and light up as it fires.
            bool fire = anim == SpaceRtsAnim.Attack && frame == 0;
            // The collars light in attack frame 0, and the muzzle flash follows in frame 1.
            for (int s = 0; s < 2; s++)
            {
                // The collars sit at z 4 and 9 and move with the lance's recoil.
                float bz = 4 + s * 5f + reach;
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(0, cradle + 0.1f, bz),
                    SpaceRtsModelKit.V(0, cradle + 0.15f, bz + 1.4f), 1.75f, 1.6f, 8,
                    fire ? SpaceRtsModelKit.Lit(15, 0) : SpaceRtsModelKit.Flat(7, 0),
                    fire ? SpaceRtsModelKit.Lit(15, 0) : SpaceRtsModelKit.Flat(7, 0));
            }
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(0, cradle + 0.3f, 16.6f + reach),
                SpaceRtsModelKit.V(0, cradle + 0.3f, 18 + reach), 1.2f, 1.2f, 8, SpaceRtsModelKit.M(5, 0), SpaceRtsModelKit.Lit(19, 0));
            if (anim == SpaceRtsAnim.Attack && frame == 1)
            {
                m.AddBox(SpaceRtsModelKit.V(0, cradle + 0.3f, 20.4f + reach), SpaceRtsModelKit.V(3f, 3f, 3.2f), SpaceRtsModelKit.Lit(15, 0));
                m.AddBox(SpaceRtsModelKit.V(0, cradle + 0.3f, 20.4f + reach), SpaceRtsModelKit.V(1.2f, 1.2f, 5.6f), SpaceRtsModelKit.Lit(19, 1));
            }

            // The pivot is the origin, on the ground under the pod. The wreck is flattened to 0.7,
            // 0.35, then 0.28 before tilting, and RestOnGround puts it down after both. Charring
            // starts in frame 1.
            if (anim == SpaceRtsAnim.Death)
            {
                SpaceRtsModelKit.FlattenFrom(m, all, frame == 0 ? 0.7f : frame == 1 ? 0.35f : 0.28f);
                SpaceRtsModelKit.PitchFrom(m, all, SpaceRtsModelKit.V(0, 0, 0), frame == 0 ? -6 : -10);
                SpaceRtsModelKit.RollFrom(m, all, SpaceRtsModelKit.V(0, 0, 0), frame == 0 ? 4 : 9);
                SpaceRtsModelKit.RestOnGround(m, all, 0);
                if (frame > 0) SpaceRtsModelKit.Char(m, all, frame == 1 ? 2 : 5);
            }
        }

        /// <summary>Two jointed legs with feet, stepping when moving; gives back the hip height.</summary>
        private static void Legs(SpaceRtsMesh m, SpaceRtsAnim anim, int frame, float hipX, float hipStand,
            float upper, float lower, float thigh, float shin, SpaceRtsMaterial mat, out float hipY)
        {
            float liftR = 0, liftL = 0, fwdR = 0, fwdL = 0;
            hipY = hipStand;
            if (anim == SpaceRtsAnim.Move)
            {
                switch (frame)
                {
                    // Frame 0 sets the right foot 1.9 ahead on z and the left 1.9 behind, with the
                    // hip down 0.35, and frame 2 swaps the feet. Frame 1 raises the left foot 1.4
                    // at z 0.6. Frame 3, and any other frame, does the same with the right foot.
                    case 0: liftR = 1.9f; liftL = -1.9f; hipY -= 0.35f; break;
                    case 1: liftR = 0; liftL = 0.6f; fwdL = 1.4f; break;
                    case 2: liftR = -1.9f; liftL = 1.9f; hipY -= 0.35f; break;
                    default: liftR = 0.6f; fwdR = 1.4f; liftL = 0; break;
                }
            }
            for (int s = -1; s <= 1; s += 2)
            {
                // s = -1 takes the R values and s = 1 the L values.
                float lift = s < 0 ? liftR : liftL;
                float fore = s < 0 ? fwdR : fwdL;
                SpaceRtsVec3 hip = SpaceRtsModelKit.V(s * hipX, hipY, 0);
                // The lift values set the foot's z, and the fwd values raise its y above 0.5. The
                // foot stands 5% wider than the hip.
                SpaceRtsVec3 foot = SpaceRtsModelKit.V(s * hipX * 1.05f, 0.5f + fore, lift);
                // The +z bend hint pushes the knee forward.
                SpaceRtsVec3 knee = SpaceRtsModelKit.Knee(hip, foot, upper, lower, SpaceRtsModelKit.V(0, 0, 1));
                SpaceRtsModelKit.Strut(m, hip, knee, thigh, thigh, thigh * 0.85f, thigh * 0.85f, mat);
                SpaceRtsModelKit.Strut(m, knee, foot, shin, shin, shin * 0.8f, shin * 0.8f, mat);
                m.AddBox(SpaceRtsModelKit.V(foot.X, foot.Y - 0.1f, foot.Z + 0.5f), SpaceRtsModelKit.V(shin * 1.1f, 0.8f, shin * 1.9f),
                    mat.Shifted(1));
            }
        }

        // ---- deaths ------------------------------------------------------------------

        internal static void InfantryDeath(SpaceRtsMesh m, int mark, SpaceRtsAnim anim, int frame)
        {
            if (anim != SpaceRtsAnim.Death) return;
            // Every frame past 1 uses 86, the frame-2 angle.
            float angle = frame == 0 ? 28 : frame == 1 ? 62 : 86;
            // Frame 0 squashes to 0.85 before tipping; later frames pass 1.
            SpaceRtsModelKit.FlattenFrom(m, mark, frame == 0 ? 0.85f : 1);
            // The pivot sits just behind the feet, at z -0.6.
            SpaceRtsModelKit.PitchFrom(m, mark, SpaceRtsModelKit.V(0, 0, -0.6f), angle);
            SpaceRtsModelKit.RestOnGround(m, mark, 0);
            if (frame == 2) { SpaceRtsModelKit.FlattenFrom(m, mark, 0.6f); SpaceRtsModelKit.Char(m, mark, 2); }
        }

        internal static void VehicleDeath(SpaceRtsMesh m, int mark, SpaceRtsAnim anim, int frame, float hover)
        {
            if (anim != SpaceRtsAnim.Death) return;
            SpaceRtsModelKit.RollFrom(m, mark, SpaceRtsModelKit.V(0, hover, 0), frame == 0 ? 16 : 26);
            SpaceRtsModelKit.PitchFrom(m, mark, SpaceRtsModelKit.V(0, hover, 0), frame == 0 ? -6 : -9);
            // Frame 0 keeps the wreck at half its hover height; later frames put it on the ground.
            SpaceRtsModelKit.RestOnGround(m, mark, frame == 0 ? hover * 0.5f : 0);
            if (frame > 0)
            {
                SpaceRtsModelKit.FlattenFrom(m, mark, frame == 1 ? 0.8f : 0.6f);
                SpaceRtsModelKit.Char(m, mark, frame == 1 ? 2 : 5);
            }
        }

        // ---- buildings ---------------------------------------------------------------

        /// <summary>
        /// Draws a building of the given kind, turned to face its heading. Idle frames
        /// animate its details; construction and damage are laid over the finished shape,
        /// and a turret's head is drawn apart from its base.
        /// </summary>
        public static void Building(SpaceRtsMesh m, SpaceRtsBuildingKind kind, SpaceRtsBuildingState state, int index, float headYaw)
        {
            float hw, hd;
            SpaceRtsModelKit.FootprintHalf(SpaceRtsArt.FootprintTiles(kind), out hw, out hd);
            // Details animate only in the Idle state. Construction, damage and attack all draw the
            // details of idle frame 0.
            int idle = state == SpaceRtsBuildingState.Complete ? index : 0;
            m.PushTransform(SpaceRtsXform.RotateY(180f - headYaw));
            // The mark is taken after the rotation is pushed and before any geometry. Everything
            // below, pad included, is what ClampGround, Construction and Damage act on.
            int mark = m.Mark();
            SpaceRtsVec3[] emitters;
            // This is the scar value for Barracks, Factory and TechLab. HQ, Supply and turrets
            // override it in the switch.
            float scarAt = 7;
            switch (kind)
            {
                case SpaceRtsBuildingKind.HQ: emitters = HQ(m, idle, hw, hd); scarAt = 10; break;
                case SpaceRtsBuildingKind.Supply: emitters = Supply(m, idle, hw, hd); scarAt = 5; break;
                case SpaceRtsBuildingKind.Barracks: emitters = Barracks(m, idle, hw, hd); break;
                case SpaceRtsBuildingKind.Factory: emitters = Factory(m, idle, hw, hd); break;
                case SpaceRtsBuildingKind.TechLab: emitters = TechLab(m, idle, hw, hd); break;
                // For turrets, the base is drawn under the heading rotation. The rotation is then
                // popped so the head gets no yaw from here, and pushed again so the final
                // PopTransform still balances the push above. The head is added after the mark, so
                // clamping, construction and damage cover it too.
                default:
                    emitters = TurretBase(m, hw, hd);
                    scarAt = 5;
                    m.PopTransform();
                    // Only the Attack state passes a frame. Every other state passes -1, which
                    // gives no recoil and no flash.
                    TurretHead(m, state == SpaceRtsBuildingState.Attack ? index : -1);
                    m.PushTransform(SpaceRtsXform.RotateY(180f - headYaw));
                    break;
            }
            // Clamping runs before the construction or damage overlay, so those overlays work on
            // the clamped shape.
            SpaceRtsModelKit.ClampGround(m, mark);
            if (state == SpaceRtsBuildingState.Construction)
                SpaceRtsModelKit.Construction(m, mark, index, true, hw, hd);
            else if (state == SpaceRtsBuildingState.Damaged)
                SpaceRtsModelKit.Damage(m, mark, emitters, scarAt);
            m.PopTransform();
        }

        /// <summary>Octagon pad: 45-degree corners, and a higher inner step.</summary>
        private static void Pad(SpaceRtsMesh m, float hw, float hd, float height)
        {
            // The outer octagon is the footprint inset 1.5 on X and 2.5 on Z. The inner step is
            // inset 4.5 and 7 and runs from height to height + 0.6.
            SpaceRtsModelKit.Slab(m, SpaceRtsModelKit.Octagon(hw - 1.5f, hd - 2.5f, 0.32f), 0, height, 0.03f,
                SpaceRtsModelKit.M(5, -3), SpaceRtsModelKit.M(5, -3));
            SpaceRtsModelKit.Slab(m, SpaceRtsModelKit.Octagon(hw - 4.5f, hd - 7f, 0.32f), height, height + 0.6f, 0,
                SpaceRtsModelKit.M(5, -3), SpaceRtsModelKit.M(1, -7));
        }

        private static void Ring(SpaceRtsMesh m, float cx, float y, float cz, float rx, float rz, float height,
            int sides, SpaceRtsMaterial mat)
        {
            // The prism is built round with radius rx, then stretched on z by rz/rx, giving rx
            // across and rz deep. rx must not be zero.
            m.PushTransform(SpaceRtsXform.Scale(1, 1, rz / rx).Then(SpaceRtsXform.Translate(cx, 0, cz)));
            m.AddPrism(SpaceRtsModelKit.V(0, y, 0), rx, rx, height, sides, 0, mat, mat);
            m.PopTransform();
        }

        /// <summary>One winglet in the local XY plane, placed at a radial angle.</summary>
        private static void RadialFin(SpaceRtsMesh m, float cx, float cz, float angle, float thickness,
            float[] yr, SpaceRtsMaterial sides, SpaceRtsMaterial edge)
        {
            m.PushTransform(SpaceRtsXform.RotateY(angle).Then(SpaceRtsXform.Translate(cx, 0, cz)));
            SpaceRtsModelKit.FinX(m, 0, thickness, yr, sides, edge);
            m.PopTransform();
        }

        /// <summary>Ribs running up a dome from just outside its rim, evenly spaced around it.</summary>
        private static void DomeRibs(SpaceRtsMesh m, float cx, float by, float cz, float rx, float ry, float rz,
            int count, float start, SpaceRtsMaterial mat)
        {
            for (int i = 0; i < count; i++)
            {
                // Ribs are spaced 360/count degrees apart from start. sin drives x and cos drives
                // z, so 0 degrees points along +z. For the HQ that is 10 ribs from 18 degrees, 36
                // apart.
                double a = (start + i * 360.0 / count) * Math.PI / 180;
                float s = (float)Math.Sin(a), c = (float)Math.Cos(a);
                SpaceRtsVec3 prev = SpaceRtsModelKit.V(0, 0, 0);
                for (int k = 0; k <= 4; k++)
                {
                    // Each rib climbs in four segments to 0.42 of a half turn, about 76 degrees,
                    // so it stops short of the crown. The 0.5 outward and 0.3 upward offsets hold
                    // it just off the surface.
                    double t = k / 4.0 * 0.42 * Math.PI;
                    float f = (float)Math.Cos(t), hv = (float)Math.Sin(t);
                    SpaceRtsVec3 cur = SpaceRtsModelKit.V(cx + s * (rx * f + 0.5f), by + ry * hv + 0.3f, cz + c * (rz * f + 0.5f));
                    if (k > 0) SpaceRtsModelKit.Beam(m, prev, cur, 1.1f, 1.1f, mat);
                    prev = cur;
                }
            }
        }

        /// <summary>
        /// A great ribbed dome braced by four buttress fins, a lit cap on top with three
        /// beacon masts circling it as idle runs, and a domed entry porch in front whose
        /// door lamps alternate.
        /// </summary>
        private static SpaceRtsVec3[] HQ(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            // The pad top is this height plus the 0.6 inner step, 2.6 + 0.6 = 3.2, which equals
            // hull on the next line. Change one and the other must follow, or the dome floats
            // above the step or sinks into it.
            Pad(m, hw, hd, 2.6f);
            float hull = 3.2f;
            float cz = -10f;
            for (int i = 0; i < 4; i++)
            {
                // The buttresses stand at ±48 and ±132 degrees around the dome centre at z -10.
                float angle = i < 2 ? (i == 0 ? -48f : 48f) : (i == 2 ? -132f : 132f);
                RadialFin(m, 0, cz, angle, 1.2f,
                    new[] { hull, 18, hull + 26, 25, hull + 24, 29, hull, 29 }, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            }
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull, cz), 23, 20, 30, 0f, 14, 4,
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            DomeRibs(m, 0, hull, cz, 23, 20, 30, 10, 18, SpaceRtsModelKit.M(5, 0));
            Ring(m, 0, hull, cz, 23.6f, 30.6f, 3f, 14, SpaceRtsModelKit.Flat(7, 0));
            Ring(m, 0, hull + 7.5f, cz, 21.6f, 28.2f, 2f, 14, SpaceRtsModelKit.M(19, 1));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull + 19.2f, cz), 6.5f, 3, 8f, 0,
                8, 2, SpaceRtsModelKit.Lit(19, idle == 3 ? -1 : idle == 1 ? 1 : 0), SpaceRtsModelKit.M(19, 0));
            for (int i = 0; i < 3; i++)
            {
                // The masts advance 30 degrees per idle frame on a 4.5 by 5.5 ellipse.
                float a = (i * 120f + idle * 30f) * (float)Math.PI / 180f;
                SpaceRtsVec3 mast = SpaceRtsModelKit.V((float)Math.Sin(a) * 4.5f, hull + 20.5f, cz + (float)Math.Cos(a) * 5.5f);
                SpaceRtsModelKit.Rod(m, mast, mast + SpaceRtsModelKit.V(0, 7, 0), 0.6f, 0.3f, 4, SpaceRtsModelKit.M(1, 4));
                // The lamp on mast idle % 3 uses 15 and the others use 19.
                m.AddBox(mast + SpaceRtsModelKit.V(0, 7.4f, 0), SpaceRtsModelKit.V(1.2f, 1.2f, 1.2f), SpaceRtsModelKit.Lit((i == idle % 3) ? 15 : 19, 0));
            }
            // A domed entry porch with the doorway on its front face.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull, 24f), 13, 11, 13, 0, 10, 3,
                SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            Ring(m, 0, hull, 24f, 13.4f, 13.4f, 2f, 10, SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(0, hull + 4f, 36.4f), SpaceRtsModelKit.V(9, 8, 1.6f), SpaceRtsModelKit.M(5, -11));
            // The left lamp is on in idle 0 and 2 and the right in 1 and 3, so they alternate.
            m.AddBox(SpaceRtsModelKit.V(-6.5f, hull + 3.5f, 35.4f), SpaceRtsModelKit.V(1.6f, 1.6f, 1.6f),
                SpaceRtsModelKit.Lit(19, (idle == 0 || idle == 2) ? 1 : -2));
            m.AddBox(SpaceRtsModelKit.V(6.5f, hull + 3.5f, 35.4f), SpaceRtsModelKit.V(1.6f, 1.6f, 1.6f),
                SpaceRtsModelKit.Lit(19, (idle == 1 || idle == 3) ? 1 : -2));
            // These points go to Damage as the emitters in the Damaged state.
            return new[] { SpaceRtsModelKit.V(-10, hull + 15, cz - 8), SpaceRtsModelKit.V(12, hull + 13, cz + 14), SpaceRtsModelKit.V(-5, hull + 9, 26) };
        }

        /// <summary>
        /// A banded drum on three fins under a glazed dome, a lit cap on top, and four
        /// corner lamps on the pad that take turns.
        /// </summary>
        private static SpaceRtsVec3[] Supply(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            // The pad top is 2 + 0.6 = 2.6, which equals hull below; keep the two in step.
            Pad(m, hw, hd, 2f);
            float hull = 2.6f;
            // ht must match the drum height of 8.5 passed to the Ring below, so the glazed dome
            // sits on the drum's top.
            const float rxO = 9.5f, rzO = 12.5f, ht = 8.5f;
            for (int i = 0; i < 3; i++)
                RadialFin(m, 0, -2f, 60f + i * 120f, 0.9f,
                    new[] { hull, 7, hull + 13, 10.5f, hull + 12, 13, hull, 13 }, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            // This 8.5 is ht written out; change them together.
            Ring(m, 0, hull, -2f, rxO, rzO, 8.5f, 12, SpaceRtsModelKit.M(5, 1));
            Ring(m, 0, hull + 3.4f, -2f, rxO + 0.4f, rzO + 0.4f, 2.2f, 12, SpaceRtsModelKit.Flat(7, 0));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull + ht, -2f), 8.6f, 7.5f, 11.2f, 0,
                12, 3, SpaceRtsModelKit.M(19, 1), SpaceRtsModelKit.M(19, 0));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull + 15.2f, -2f), 3.2f, 1.8f, 4, 0,
                8, 2, SpaceRtsModelKit.Lit(15, 0), SpaceRtsModelKit.Lit(15, 0));
            for (int i = 0; i < 4; i++)
            {
                // These are the same 4.5 and 7 insets as the pad's inner step, so the lamps sit at
                // its corners, just above its top at 2.6.
                float x = (i & 1) == 0 ? -hw + 4.5f : hw - 4.5f;
                float z = i < 2 ? hd - 7f : -hd + 7f;
                // Only the lamp whose index equals idle is lit; an idle value above 3 lights none.
                m.AddBox(SpaceRtsModelKit.V(x, 2.8f, z), SpaceRtsModelKit.V(1.4f, 1.0f, 1.4f),
                    SpaceRtsModelKit.Lit(19, i == idle ? 1 : -3));
            }
            return new[] { SpaceRtsModelKit.V(-4, hull + 11, -2 + 4), SpaceRtsModelKit.V(5, hull + 6, -2 + 9) };
        }

        /// <summary>
        /// Twin ribbed domes joined by a tube across the middle, each with a swept fin,
        /// and a domed porch at the front with a lamp over the door.
        /// </summary>
        private static SpaceRtsVec3[] Barracks(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            // The pad top is 2.5 + 0.6 = 3.1, which equals hull below; keep the two in step.
            Pad(m, hw, hd, 2.5f);
            float hull = 3.1f;
            float cz = -8f;
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(-14, hull, cz), SpaceRtsModelKit.V(14, hull, cz),
                10, 10, 12, SpaceRtsModelKit.M(5, 0), SpaceRtsModelKit.M(5, -1));
            m.AddBox(SpaceRtsModelKit.V(0, hull + 6, cz + 9.4f), SpaceRtsModelKit.V(10, 1.6f, 1.4f), SpaceRtsModelKit.M(19, 1));
            for (int s = -1; s <= 1; s += 2)
            {
                SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(s * 12.5f, hull, cz), 10.5f, 15, 15, 0, 12, 3,
                    SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
                DomeRibs(m, s * 12.5f, hull, cz, 10.5f, 15, 15, 6, 30, SpaceRtsModelKit.M(5, 0));
                Ring(m, s * 12.5f, hull, cz, 11, 15.5f, 2.4f, 12, SpaceRtsModelKit.Flat(7, 0));
                SpaceRtsModelKit.FinX(m, s * 12.5f, 1,
                    new[] { hull + 13, 2, hull + 20, -6, hull + 18.5f, -14, hull + 12, -14 }, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            }
            // Porch: a dome at the front with the door and its lamp.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull, 14), 8.5f, 9, 10, 0,
                10, 3, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            Ring(m, 0, hull, 14, 8.9f, 10.4f, 1.6f, 10, SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(0, hull + 3.2f, 23.6f), SpaceRtsModelKit.V(6, 6.4f, 1.4f), SpaceRtsModelKit.M(5, -11));
            // The porch lamp is on from idle 2 upward.
            m.AddBox(SpaceRtsModelKit.V(0, hull + 7.2f, 23f), SpaceRtsModelKit.V(3, 1.2f, 1.2f),
                SpaceRtsModelKit.Lit(19, idle >= 2 ? 1 : -2));
            return new[] { SpaceRtsModelKit.V(-12, hull + 11, cz + 4), SpaceRtsModelKit.V(13, hull + 8, cz - 6) };
        }

        /// <summary>
        /// A long banded workshop hall with a lit door, a skylight on its roof, and a tower
        /// beside it whose crane arm swings with the idle frames.
        /// </summary>
        private static SpaceRtsVec3[] Factory(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            // The pad top is 2.5 + 0.6 = 3.1, which equals hull below; keep the two in step.
            Pad(m, hw, hd, 2.5f);
            float hull = 3.1f;
            // towerY matches the tower prism's height of 27 below, so hub sits 0.5 above the
            // prism's top. top is the tower's base point.
            const float towerY = 27f;
            float cx = -4f;
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(cx, hull, -30f), SpaceRtsModelKit.V(cx, hull, 22f), 15, 15, 14, SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(cx, hull, -18f), SpaceRtsModelKit.V(cx, hull, -14.5f), 15.6f, 15.6f, 14, SpaceRtsModelKit.Flat(7, 0));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(cx, hull, 4f), SpaceRtsModelKit.V(cx, hull, 7.5f), 15.6f, 15.6f, 14, SpaceRtsModelKit.Flat(7, 0));
            SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(cx, hull, 20.5f), SpaceRtsModelKit.V(cx, hull, 23.5f), 16.2f, 16.2f, 14, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, 0));
            m.AddBox(SpaceRtsModelKit.V(cx, hull + 6, 23.8f), SpaceRtsModelKit.V(15, 11, 1.2f), SpaceRtsModelKit.M(5, -11));
            // The door strip is lit only in idle 0.
            m.AddBox(SpaceRtsModelKit.V(cx, hull + 12.2f, 24f), SpaceRtsModelKit.V(12, 1, 1), SpaceRtsModelKit.Lit(19, idle == 0 ? 1 : -1));
            // A glazed skylight on the workshop roof.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(cx, hull + 14.2f, -6), 3.2f, 1.6f, 7, 0, 8, 2,
                SpaceRtsModelKit.M(19, 1), SpaceRtsModelKit.M(19, 0));
            // The crane tower.
            SpaceRtsVec3 top = SpaceRtsModelKit.V(15.5f, hull, -22f);
            m.AddPrism(top, 3.2f, 2.2f, 27, 6, 0, SpaceRtsModelKit.M(5, 0), SpaceRtsModelKit.M(5, 1));
            m.AddPrism(top + SpaceRtsModelKit.V(0, 15, 0), 3.0f, 2.8f, 2.4f, 6, 0,
                SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            // The crane snout moves +3 on x in idle 1 and -3 in idle 3, and rests at 0 in idle 0
            // and 2.
            float spin = idle == 3 ? -3 : idle == 1 ? 3 : 0;
            SpaceRtsVec3 hub = top + SpaceRtsModelKit.V(0, towerY + 0.5f, 0);
            SpaceRtsVec3 snout = SpaceRtsModelKit.V(4 + spin, hull + 28, 8f);
            SpaceRtsModelKit.Beam(m, hub, snout, 1.6f, 1.8f, SpaceRtsModelKit.M(1, 1));
            SpaceRtsModelKit.Beam(m, snout, snout - SpaceRtsModelKit.V(0, 7, 0), 0.5f, 0.5f, SpaceRtsModelKit.M(1, -2));
            m.AddBox(snout - SpaceRtsModelKit.V(0, 7.6f, 0), SpaceRtsModelKit.V(2.2f, 1.2f, 2.2f), SpaceRtsModelKit.M(1, 2));
            // The hub lamp switches between 15 and 19 on even and odd idle frames.
            m.AddBox(hub + SpaceRtsModelKit.V(0, 0.8f, 0), SpaceRtsModelKit.V(1.4f, 1.4f, 1.4f), SpaceRtsModelKit.Lit((idle % 2 == 0) ? 15 : 19, 0));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(-17, hull, -26), 5, 4.5f, 6, 0, 8, 2,
                SpaceRtsModelKit.M(5, 0), SpaceRtsModelKit.M(5, -1));
            return new[] { SpaceRtsModelKit.V(cx - 6, hull + 12, -10), SpaceRtsModelKit.V(cx + 7, hull + 10, 10), SpaceRtsModelKit.V(15.5f, hull + 9, -20) };
        }

        /// <summary>
        /// A low dome with two tall side fins, a central mast with a collar, a glazed orb on
        /// top, and a lit ball that circles the mast a quarter turn per idle frame.
        /// </summary>
        private static SpaceRtsVec3[] TechLab(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            // The pad top is 2.5 + 0.6 = 3.1, which equals hull below; keep the two in step.
            Pad(m, hw, hd, 2.5f);
            float hull = 3.1f;
            float cone = hull + 37;
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, hull, -4), 17, 8, 22, 0, 12, 3,
                SpaceRtsModelKit.M(5, 0), SpaceRtsModelKit.M(5, -1));
            Ring(m, 0, hull, -4, 17.5f, 22.5f, 1.8f, 12, SpaceRtsModelKit.Flat(7, 0));
            for (int s = -1; s <= 1; s += 2)
                RadialFin(m, 0, -4f, s * 90f, 1.1f,
                    new[] { hull + 4, 6, hull + 30, 8.5f, hull + 28, 11, hull + 4, 15 }, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            m.AddPrism(SpaceRtsModelKit.V(0, hull + 6, -4), 4.6f, 2.4f, 27, 8, 22.5f, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, 2));
            m.AddPrism(SpaceRtsModelKit.V(0, hull + 18, -4), 7.4f, 7.4f, 1.8f, 12, 0,
                SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            m.AddPrism(SpaceRtsModelKit.V(0, hull + 18.2f, -4), 3.8f, 3.6f, 1.4f, 8, 22.5f,
                SpaceRtsModelKit.M(1, 2), SpaceRtsModelKit.M(1, 2));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, cone, -4), 4.8f, 4.6f, 4.8f, 4.6f, 10, 3,
                SpaceRtsModelKit.M(19, 2), SpaceRtsModelKit.M(19, 0));
            // The orbit: the lit ball walks around the mast a quarter at a time as idle runs.
            float slot = idle * 90f * (float)Math.PI / 180;
            // The orb circles (0, -4) at radius 10, a quarter turn per idle frame. In frame 0 it
            // sits straight ahead on +z.
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V((float)Math.Sin(slot) * 10, hull + 28, -4 + (float)Math.Cos(slot) * 10), 1.6f, 1.6f, 1.6f, 6, 2, SpaceRtsModelKit.Lit(15, 0));
            return new[] { SpaceRtsModelKit.V(-7, hull + 6, 4), SpaceRtsModelKit.V(6, hull + 5, -12) };
        }

        /// <summary>A turret base on the shared pad: a tapered drum with a band.</summary>
        private static SpaceRtsVec3[] TurretBase(SpaceRtsMesh m, float hw, float hd)
        {
            // The pad top is 2 + 0.6 = 2.6, the base height of the drum on the next line.
            Pad(m, hw, hd, 2);
            // Hull is 5, the same first argument the other pieces pass as a literal; it is used
            // only here.
            m.AddPrism(SpaceRtsModelKit.V(0, 2.6f, 0), 10.5f, 8.6f, 3.8f, 12, 0, SpaceRtsModelKit.M(Hull, 0), SpaceRtsModelKit.M(1, 1));
            m.AddPrism(SpaceRtsModelKit.V(0, 3f, 0), 10.4f, 10, 1.4f, 12, 0, SpaceRtsModelKit.Flat(7, 0), SpaceRtsModelKit.Flat(7, 0));
            return new[] { SpaceRtsModelKit.V(-5, 5, 4), SpaceRtsModelKit.V(5, 5, -4) };
        }

        private static void TurretHead(SpaceRtsMesh m, int attackFrame)
        {
            // Frame 0 pulls the barrels back 1.6 and frame 1 by 0.6. -1, for no attack, and any
            // later frame leave them at rest.
            float recoil = attackFrame == 0 ? -1.6f : attackFrame == 1 ? -0.6f : 0;
            float top = 6.4f;
            // A helmet dome with a swept fin, and twin barrels slung under its nose so
            // they run level with its own axis.
            SpaceRtsModelKit.FinX(m, 0, 0.9f, new[] { top + 3, -3, top + 9, -8, top + 8, -10, top + 1, -7 }, SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(5, -1));
            SpaceRtsModelKit.Ellipsoid(m, SpaceRtsModelKit.V(0, top, -0.5f), 6.4f, 5.4f, 7.2f, 0, 10, 3,
                SpaceRtsModelKit.M(5, 1), SpaceRtsModelKit.M(5, -1));
            m.AddBox(SpaceRtsModelKit.V(0, top + 5.2f, -1.5f), SpaceRtsModelKit.V(2.2f, 0.8f, 6), SpaceRtsModelKit.Flat(7, 0));
            m.AddBox(SpaceRtsModelKit.V(0, top + 2.6f, 5.6f), SpaceRtsModelKit.V(4.4f, 1.2f, 1.6f), SpaceRtsModelKit.Lit(19, 0));
            for (int s = -1; s <= 1; s += 2)
            {
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 2.4f, top + 1.6f, 3f + recoil),
                    SpaceRtsModelKit.V(s * 2.4f, top + 1.8f, 15 + recoil), 0.95f, 0.8f, 6,
                    SpaceRtsModelKit.M(1, 1), SpaceRtsModelKit.M(1, -2));
                // Each muzzle is its own piece — a barrel collar rings a dark throat —
                // so the pair reads as a two-tube launcher block, not one strip.
                SpaceRtsModelKit.Rod(m, SpaceRtsModelKit.V(s * 2.4f, top + 1.8f, 13.6f + recoil),
                    SpaceRtsModelKit.V(s * 2.4f, top + 1.8f, 15.4f + recoil), 1.25f, 1.25f, 6,
                    SpaceRtsModelKit.M(5, 2), SpaceRtsModelKit.M(1, -6));
                // The flash appears only in frame 0, with the barrels at full recoil.
                if (attackFrame == 0)
                    m.AddBox(SpaceRtsModelKit.V(s * 2.4f, top + 1.8f, 17.4f + recoil), SpaceRtsModelKit.V(2.2f, 2.2f, 2.6f),
                        SpaceRtsModelKit.Lit(15, 0));
            }
        }
    }
}
