/*
 * Builds the meshes for medieval units and buildings into a SpaceRtsMesh, one call per animation
 * frame, using LanroNoelKit helpers for every primitive. Unit picks a per-kind method. The foot
 * units share Figure for the body, which returns the neck point their headgear method builds on.
 * Their death frames go through Fall, which works from a Mark taken before the unit's geometry.
 * Building picks a per-kind method that draws the structure and returns crack points, then clamps
 * it and lays the state overlay (construction, burning, collapse) over everything after its own
 * Mark; rubble skips all of that. Every PushTransform here is popped in the same method, including
 * on Building's rubble early return.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Medieval models: the units (labourer, billman, banneret, yewman and
    /// petrary) and the buildings (keep, cottage, muster hall, wright's
    /// yard, sawpit and beacon tower), each drawn per animation frame.
    /// </summary>
    public static class LanroNoelsRealm
    {
        // ----- Units ----------------------------------------------------

        public static void Unit(
            SpaceRtsMesh m, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int frame,
            KingsResource cargo, KingsResource tool)
        {
            // Only the Worker case receives cargo and tool. Every other kind, including any value
            // not listed, reaches the default and is drawn as the petrary, so cargo and tool are
            // ignored for all of them.
            switch (kind)
            {
                case SpaceRtsUnitKind.Worker: Labourer(m, anim, frame, cargo, tool); break;
                case SpaceRtsUnitKind.Trooper: Billman(m, anim, frame); break;
                case SpaceRtsUnitKind.Heavy: Banneret(m, anim, frame); break;
                case SpaceRtsUnitKind.Skimmer: Yewman(m, anim, frame); break;
                default: Petrary(m, anim, frame); break;
            }
        }

        /// <summary>
        /// The shared body every foot unit is built on: legs, boots, skirt,
        /// tunic, belt and two arms reaching to the given hands. walk: 0..3
        /// cycles a four-step stride, -1 plants both feet. lean moves the
        /// shoulders forward. Returns the neck point the headgear sits on.
        /// </summary>
        private static SpaceRtsVec3 Figure(
            SpaceRtsMesh m, int walk,
            SpaceRtsMaterial tunic, SpaceRtsMaterial sleeve,
            SpaceRtsVec3 handR, SpaceRtsVec3 handL, float skirt, float lean)
        {
            // hip is the height of the hip joints. Stride poses 0 and 2 lower it by 0.3 to 4.7,
            // which also lowers the shoulders (hip + 3.6) and the returned neck point, so the body
            // bobs. With walk −1 every sway and lift stays 0 and both feet stand level at z 0.
            float hip = 5f;
            float swayFore = 0f, swayAft = 0f, liftFore = 0f, liftAft = 0f;
            if (walk >= 0)
            {
                // walk & 3 folds any frame onto four poses, so walk 5 draws pose 1. Side −1 takes
                // the fore values and side +1 the aft ones. In pose 0 the −x foot is 1.7 forward
                // and the +x foot 1.7 back; pose 2 swaps them; poses 1 and 3 lift one foot 1.3
                // while it passes.
                switch (walk & 3)
                {
                    case 0: swayFore = 1.7f; swayAft = -1.7f; hip -= 0.3f; break;
                    case 1: swayAft = 0.5f; liftAft = 1.3f; break;
                    case 2: swayFore = -1.7f; swayAft = 1.7f; hip -= 0.3f; break;
                    default: swayFore = 0.5f; liftFore = 1.3f; break;
                }
            }
            // Legs from the hip down to the feet.
            for (int side = -1; side <= 1; side += 2)
            {
                float sway = side < 0 ? swayFore : swayAft;
                float lift = side < 0 ? liftFore : liftAft;
                // The hip joint sits at height hip and the foot at 0.5 plus any lift. Knee gets
                // two segments of 2.6 (5.2 together) against a standing hip-to-foot span of 4.5,
                // so the leg has room to bend, with (0,0,1) given as the bend hint.
                SpaceRtsVec3 hipJ = LanroNoelKit.V(side * 0.85f, hip, 0f);
                SpaceRtsVec3 foot = LanroNoelKit.V(side * 0.9f, 0.5f + lift, sway);
                SpaceRtsVec3 knee = LanroNoelKit.Knee(
                    hipJ, foot, 2.6f, 2.6f, LanroNoelKit.V(0f, 0f, 1f));
                LanroNoelKit.Strut(m, hipJ, knee, 1.35f, 1.35f, 1.15f, 1.15f, Hose);
                LanroNoelKit.Strut(m, knee, foot, 1.15f, 1.15f, 1f, 1f, Hose);
                // The boot box is centred 0.35 ahead of the foot point, so the toe sticks out
                // forward.
                m.AddBox(LanroNoelKit.V(foot.X, foot.Y - 0.05f, foot.Z + 0.35f),
                    LanroNoelKit.V(1.25f, 0.9f, 2f), Boot);
            }
            // The skirt starts skirt units below the hip and is skirt + 0.2 tall, so it ends 0.2
            // above the hip and overlaps the tunic. Callers pass 1.8 to 2.6; the billman's 2.6
            // hangs lowest.
            m.AddTaperedBox(0f, hip - skirt, 0f, 4f, 2.7f, 3.3f, 2.2f,
                skirt + 0.2f, 0f, tunic, tunic);
            // The tunic rises 3.9 from the hip with its top shifted forward by lean, which is why
            // the shoulders below also sit at z = lean.
            m.AddTaperedBox(0f, hip, 0f, 3.3f, 2.2f, 4f, 2.5f, 3.9f, lean, tunic, tunic);
            m.AddBox(LanroNoelKit.V(0f, hip + 0.35f, 0f), LanroNoelKit.V(3.55f, 0.7f, 2.4f), Belt);
            // The shoulders sit 3.6 above the hip, just under the 3.9 tunic top: 8.6 when
            // standing, 8.3 in stride poses 0 and 2.
            float shoulders = hip + 3.6f;
            for (int side = -1; side <= 1; side += 2)
            {
                SpaceRtsVec3 shoulder = LanroNoelKit.V(side * 2.1f, shoulders, lean);
                SpaceRtsVec3 hand = side > 0 ? handR : handL;
                // Elbows use the same two-segment Knee call as the legs, 2.4 per segment, with a
                // hint pointing outward by side, slightly down and backward. handR goes to side +1
                // and handL to side −1.
                SpaceRtsVec3 elbow = LanroNoelKit.Knee(
                    shoulder, hand, 2.4f, 2.4f, LanroNoelKit.V(side * 0.6f, -0.2f, -1f));
                LanroNoelKit.Beam(m, shoulder, elbow, 1.15f, 1.15f, sleeve);
                LanroNoelKit.Beam(m, elbow, hand, 1f, 1f, sleeve);
                m.AddBox(hand, LanroNoelKit.V(1.05f, 1.05f, 1.05f), Glove);
            }
            // The neck point is 0.3 above the shoulders and leans a little further than they do
            // (lean × 1.1), so headgear follows the lean. Every headgear method adds its own head
            // offset to this point.
            return LanroNoelKit.V(0f, shoulders + 0.3f, lean * 1.1f);
        }

        /// <summary>A cloth coif with a shaded face, a hanging tail and a collar.</summary>
        private static void Coif(SpaceRtsMesh m, SpaceRtsVec3 neck, SpaceRtsMaterial cloth)
        {
            // The head centre is 1.5 above the neck, and the Shadowed box 1.25 in front of it is
            // the face opening. The collar below spans from 1.4 under the neck to 0.3 above it
            // (height 1.7). The underside, tail and collar use cloth.Shifted variants of the
            // caller's cloth.
            SpaceRtsVec3 head = neck + LanroNoelKit.V(0f, 1.5f, 0f);
            LanroNoelKit.Ellipsoid(m, head, 1.55f, 1.6f, 1.55f, 1f, 8, 2, cloth, cloth.Shifted(-2));
            m.AddBox(head + LanroNoelKit.V(0f, -0.15f, 1.25f),
                LanroNoelKit.V(1.5f, 1.3f, 0.5f), Shadowed);
            // The tail of the cap hangs out the back.
            LanroNoelKit.Rod(m, head + LanroNoelKit.V(0f, 0.8f, -1f),
                head + LanroNoelKit.V(0f, -0.6f, -2.5f), 0.8f, 0.2f, 5, cloth.Shifted(-1));
            m.AddTaperedBox(0f, neck.Y - 1.4f, neck.Z, 4.6f, 2.9f, 2.6f, 2f, 1.7f, 0f,
                cloth.Shifted(-1), cloth);
        }

        /// <summary>
        /// A kettle-hat: the heavy infantry's headgear, with a brim and a
        /// knop on the crown. The face stays open.
        /// </summary>
        private static void KettleHat(SpaceRtsMesh m, SpaceRtsVec3 neck)
        {
            // Unlike Coif and DeepHood, this takes no cloth argument; every part uses fixed
            // LanroNoelKit.M materials. The parts are laid out in order: crown ellipsoid 1.4 above
            // the neck, shadowed face box in front, a 10-sided brim disc 0.55 above the head
            // centre, and a squashed ellipsoid 1 above it.
            SpaceRtsVec3 head = neck + LanroNoelKit.V(0f, 1.4f, 0f);
            LanroNoelKit.Ellipsoid(m, head, 1.5f, 1.5f, 1.5f, 1.1f, 8, 2,
                LanroNoelKit.M(1, -3), LanroNoelKit.M(1, -5));
            m.AddBox(head + LanroNoelKit.V(0f, -0.3f, 1.2f),
                LanroNoelKit.V(1.4f, 1f, 0.5f), Shadowed);
            m.AddPrism(head + LanroNoelKit.V(0f, 0.55f, 0f), 2.7f, 2.4f, 0.5f,
                10, 0f, LanroNoelKit.M(1, 3), LanroNoelKit.M(1, 5));
            LanroNoelKit.Ellipsoid(m, head + LanroNoelKit.V(0f, 1f, 0f), 1.6f, 1.4f, 1.6f,
                0f, 8, 2, LanroNoelKit.M(1, 4), LanroNoelKit.M(1, 4));
        }

        /// <summary>A deep cloth hood for the archer.</summary>
        private static void DeepHood(SpaceRtsMesh m, SpaceRtsVec3 neck, SpaceRtsMaterial cloth)
        {
            // Same layout as Coif but larger. The hood ellipsoid is 1.65 to 1.75 across and the
            // face box sits 1.35 forward. The peak rod is thicker at its root (1.2) and reaches
            // 3.4 behind the head.
            SpaceRtsVec3 head = neck + LanroNoelKit.V(0f, 1.5f, 0f);
            LanroNoelKit.Ellipsoid(m, head, 1.65f, 1.75f, 1.7f, 1f, 8, 2,
                cloth, cloth.Shifted(-2));
            m.AddBox(head + LanroNoelKit.V(0f, -0.25f, 1.35f),
                LanroNoelKit.V(1.3f, 1.4f, 0.5f), Shadowed);
            // The peak runs over the shoulders.
            LanroNoelKit.Rod(m, head + LanroNoelKit.V(0f, 1f, -0.6f),
                head + LanroNoelKit.V(0f, -0.4f, -3.4f), 1.2f, 0.15f, 6,
                cloth.Shifted(-1));
            m.AddTaperedBox(0f, neck.Y - 1f, neck.Z, 4f, 2.6f, 2.5f, 2f, 1.3f, 0f,
                cloth.Shifted(-1), cloth);
        }

        /// <summary>A full great-helm, eye-slits and all - the knight's.</summary>
        private static void GreatHelm(SpaceRtsMesh m, SpaceRtsVec3 neck, float r)
        {
            // The helm is an 8-sided prism scaled by r and sunk 0.2 below the neck point. With the
            // knight's r = 2 it is 3.5 tall. The horizontal slit sits 2 above its base and is 2.9
            // wide. The vertical slit is 0.84 wide and 2.5 tall, centred 0.3 lower, crossing it.
            // fz puts both 0.96 r forward.
            SpaceRtsVec3 c = neck + LanroNoelKit.V(0f, -0.2f, 0f);
            m.AddPrism(c, r, r * 0.92f, r * 1.75f, 8, 22.5f, LanroNoelKit.M(1, 4), LanroNoelKit.M(1, 7));
            float face = c.Y + r * 1f;
            float fz = c.Z + r * 0.96f;
            m.AddBox(LanroNoelKit.V(c.X, face, fz), LanroNoelKit.V(r * 1.45f, r * 0.42f, 0.6f), Shadowed);
            m.AddBox(LanroNoelKit.V(c.X, face - r * 0.15f, fz),
                LanroNoelKit.V(r * 0.42f, r * 1.25f, 0.6f), Shadowed);
            // The flat top cap sits at 1.45 r, inside the 1.75 r body, and is 0.25 r thick.
            m.AddPrism(c + LanroNoelKit.V(0f, r * 1.45f, 0f), r * 1.02f, r * 1f, r * 0.25f,
                8, 22.5f, LanroNoelKit.M(4, -1), LanroNoelKit.M(4, 1));
        }

        /// <summary>
        /// Turns an angle into a unit direction in the y-z plane: 0 degrees points up (+y), 90
        /// forward (+z), 180 down. x is a sideways part added before normalising. Dir(168, 0.1)
        /// starts as (0.1, −0.978, 0.208) and normalises to about (0.099, −0.973, 0.207): a tool
        /// hanging down and slightly forward.
        /// </summary>
        private static SpaceRtsVec3 Dir(float degrees, float x = 0f)
        {
            double rad = degrees * Math.PI / 180.0;
            return LanroNoelKit.V(x,
                (float)Math.Cos(rad), (float)Math.Sin(rad)).Normalized();
        }

        /// <summary>
        /// A working tool held at <paramref name="grip"/> with the business
        /// end along <paramref name="dir"/>: kind 0 an adze's blade, 1 a
        /// billhook's crescent, 2 a handsaw's blade.
        /// </summary>
        private static void Tool(SpaceRtsMesh m, int kind, SpaceRtsVec3 grip, SpaceRtsVec3 dir, float len)
        {
            // The haft runs from 1 behind the grip to len ahead, so with a unit dir the
            // butt-to-tip distance is len + 1: 6 for the adze and billhook, 4.6 for the saw. The
            // haft box is centred at span / 2 and is span tall, covering local y 0 to span. Each
            // head is placed from span, so it rides the tip whatever dir is.
            SpaceRtsVec3 butt = grip - dir * 1f;
            SpaceRtsVec3 tip = grip + dir * len;
            float span;
            m.PushTransform(LanroNoelKit.Along(butt, tip, out span));
            m.AddBox(LanroNoelKit.V(0f, span * 0.5f, 0f),
                LanroNoelKit.V(0.6f, span, 0.6f), LanroNoelKit.M(2, 2));
            if (kind == 0)
            {
                // An adze: the cutting edge hoods out over the foot.
                m.AddTaperedBox(0f, span - 2f, 0.9f, 0.5f, 1.2f, 0.5f, 2.4f, 1.9f, 0.6f,
                    LanroNoelKit.M(1, 6), LanroNoelKit.M(1, 8));
            }
            else if (kind == 1)
            {
                // A billhook: a crescent of steel on the forward side.
                LanroNoelKit.Beam(m, LanroNoelKit.V(0f, span - 0.4f, -2.4f),
                    LanroNoelKit.V(0f, span - 0.4f, 2.4f), 0.7f, 0.8f, LanroNoelKit.M(1, 4));
            }
            else
            {
                // A handsaw's blade.
                m.AddBox(LanroNoelKit.V(0f, span - 0.3f, 0f),
                    LanroNoelKit.V(1.7f, 1.6f, 2.6f), LanroNoelKit.M(2, -1));
            }
            // This pop pairs with the push above; without it every later part of the unit would be
            // drawn in the tool's frame.
            m.PopTransform();
        }

        /// <summary>A few chips flying off the work: wood or stone.</summary>
        private static void Chips(SpaceRtsMesh m, SpaceRtsVec3 p, bool wood)
        {
            // Wood chips use Flat(18, 0) and stone chips M(1, 6). The three cubes rise 1.6, 2.4
            // and 3.2 above p, shrink from 0.8 to 0.6, and fan out in x and z.
            SpaceRtsMaterial c = wood ? LanroNoelKit.Flat(18, 0) : LanroNoelKit.M(1, 6);
            m.AddBox(p + LanroNoelKit.V(-1.2f, 1.6f, 0.4f), LanroNoelKit.V(0.8f, 0.8f, 0.8f), c);
            m.AddBox(p + LanroNoelKit.V(1.3f, 2.4f, -0.2f), LanroNoelKit.V(0.7f, 0.7f, 0.7f), c);
            m.AddBox(p + LanroNoelKit.V(0.2f, 3.2f, 0.8f), LanroNoelKit.V(0.6f, 0.6f, 0.6f), c);
        }

        /// <summary>
        /// The fall shared by the foot units: tipped 30, 66 and 88 degrees
        /// over the three frames, the first squashed a little, the last
        /// flattened and charred. pivotZ sets the pivot.
        /// </summary>
        private static void Fall(SpaceRtsMesh m, int mark, int frame, float pivotZ)
        {
            // Frame 0 lays the figure at 30, frame 1 at 66, and any other frame at 88. Only frame
            // 0 squashes (0.88; the 1 for later frames leaves the shape unchanged). Only frame 2
            // gets the extra 0.5 flatten and the char, so a frame 3 would lie at 88 uncharred.
            float lay = frame == 0 ? 30f : frame == 1 ? 66f : 88f;
            LanroNoelKit.FlattenFrom(m, mark, frame == 0 ? 0.88f : 1f);
            // The pivot is on the ground line at z = pivotZ; every caller here passes −0.5.
            // Grounding comes after the pitch so it settles the tipped shape, and the frame-2
            // flatten and char come after grounding.
            LanroNoelKit.PitchFrom(m, mark, LanroNoelKit.V(0f, 0f, pivotZ), -lay);
            LanroNoelKit.RestOnGround(m, mark, 0f);
            if (frame == 2) { LanroNoelKit.FlattenFrom(m, mark, 0.5f); LanroNoelKit.Char(m, mark, 1); }
        }

        private static void Labourer(SpaceRtsMesh m, SpaceRtsAnim anim, int frame,
            KingsResource cargo, KingsResource tool)
        {
            // The 1.12 scale is pushed before the mark and popped at the very end, so every part
            // of the labourer, the tool included, is drawn at that scale.
            m.PushTransform(SpaceRtsXform.Scale(1.12f, 1.12f, 1.12f));
            // figStart marks where the labourer's geometry begins; in death frames Fall works from
            // this mark.
            int figStart = m.Mark();
            SpaceRtsMaterial slops = LanroNoelKit.M(7, 0);
            SpaceRtsMaterial sleeve = LanroNoelKit.M(16, 1);
            SpaceRtsMaterial snout = LanroNoelKit.M(16, 2);
            bool falling = anim == SpaceRtsAnim.Death;
            // walk equals the frame only while moving; other animations pass −1, so the feet stay
            // planted. sway is −0.9 at walk 0, 0.9 at walk 2 and 0 otherwise; the free hand takes
            // it or its negative in z to swing against the stride.
            int walk = anim == SpaceRtsAnim.Move ? frame : -1;
            float sway = walk == 2 ? 0.9f : walk == 0 ? -0.9f : 0f;

            // Cargo is shown only while moving. A labourer standing, working or attacking with
            // cargo takes the tool branch below instead. Here the right hand is raised beside the
            // logs and the left swings with the stride.
            if (anim == SpaceRtsAnim.Move && cargo == KingsResource.Wood)
            {
                // Three logs carried on the shoulder.
                SpaceRtsVec3 head = Figure(m, walk, slops, sleeve,
                    LanroNoelKit.V(1.9f, 9.2f, 2.4f), LanroNoelKit.V(-2.3f, 4.9f, -sway),
                    1.8f, 0.3f);
                Coif(m, head, snout);
                // Logs 0 and 1 sit side by side at x 1.85 and 3.3, height 10. Log 2 sits at x
                // 2.55, between them and 1.4 higher, so the three stack as a pyramid. Each runs
                // from z −5 to 4.4, rising 0.3 along its length, and the material's second
                // argument steps −4, −3, −2 by log.
                for (int i = 0; i < 3; i++)
                {
                    float bx = i == 2 ? 2.55f : 1.85f + i * 1.45f;
                    float by = i == 2 ? 11.4f : 10f;
                    LanroNoelKit.Rod(m, LanroNoelKit.V(bx, by, -5f), LanroNoelKit.V(bx, by + 0.3f, 4.4f),
                        0.85f, 0.85f, 6, LanroNoelKit.M(2, -4 + i), LanroNoelKit.Flat(18, 3));
                }
                // A small box at the left hip, drawn only in the wood-carrying pose.
                m.AddBox(LanroNoelKit.V(-1.9f, 5f, 0.9f), LanroNoelKit.V(0.5f, 0.9f, 1.8f),
                    LanroNoelKit.M(1, 4));
            }
            else if (anim == SpaceRtsAnim.Move && cargo == KingsResource.Gold)
            {
                // A sack held up over the shoulder, gold showing at its neck.
                SpaceRtsVec3 head = Figure(m, walk, slops, sleeve,
                    LanroNoelKit.V(2.3f, 4.9f, sway), LanroNoelKit.V(-1.7f, 11f, -0.2f),
                    1.8f, 0.6f);
                Coif(m, head, snout);
                SpaceRtsVec3 sack = LanroNoelKit.V(-1.1f, 10f, -1.9f);
                LanroNoelKit.Ellipsoid(m, sack, 2f, 2.1f, 1.9f, 1.8f, 8, 2,
                    LanroNoelKit.M(17, 1), LanroNoelKit.M(17, -1));
                // The sack's neck (a prism 1.9 up), the dome 2.5 up and the two pyramids are all
                // offsets from sack, so moving sack moves the whole load.
                m.AddPrism(sack + LanroNoelKit.V(0f, 1.9f, 0.1f), 1f, 1.2f, 0.7f, 6, 0f,
                    LanroNoelKit.M(2, -1), LanroNoelKit.M(2, 0));
                m.AddDome(sack + LanroNoelKit.V(0f, 2.5f, 0.1f), 1.25f, 1f, 6, 2,
                    LanroNoelKit.M(4, 3));
                m.AddPyramid(sack + LanroNoelKit.V(0.7f, 2.4f, 0.8f),
                    LanroNoelKit.V(1.1f, 1.2f, 1.1f), LanroNoelKit.M(4, 4));
                m.AddPyramid(sack + LanroNoelKit.V(-0.8f, 2.3f, -0.5f),
                    LanroNoelKit.V(1f, 1.1f, 1f), LanroNoelKit.M(4, 2));
            }
            else
            {
                // kind picks the tool with the numbering in Tool's summary. strike −1 means the
                // rest pose; otherwise it indexes the swing pose. Only Work changes kind, so an
                // attack always swings the adze whatever tool is set.
                int kind = 0;
                SpaceRtsVec3 grip;
                float heave;
                int strike = -1;
                bool heaving = false;
                if (anim == SpaceRtsAnim.Work)
                {
                    // Wood gives the adze, Gold the billhook, and any other value the handsaw.
                    // strike follows the frame, and chips fly only on frame 2.
                    kind = tool == KingsResource.Wood ? 0
                        : tool == KingsResource.Gold ? 1 : 2;
                    strike = frame;
                    heaving = frame == 2;
                }
                else if (anim == SpaceRtsAnim.Attack)
                {
                    // An attack swings the adze between two poses.
                    strike = frame == 0 ? 0 : 2;
                }

                // Move, Idle and Death keep strike at −1, so the tool hangs at the right hip at
                // 168 degrees, nearly straight down. Each kind below chooses its grip and angle
                // for strike 1, then 0, then anything else, so strike 3 or more reuses pose 2.
                if (strike < 0)
                {
                    grip = LanroNoelKit.V(2.4f, 4.9f, 0.7f + sway);
                    heave = 168f;
                }
                else if (kind == 1)
                {
                    // A billhook's swing.
                    grip = strike == 1 ? LanroNoelKit.V(0.4f, 9.4f, 2f)
                        : strike == 0 ? LanroNoelKit.V(0.4f, 11f, 0.2f)
                        : LanroNoelKit.V(0.4f, 6.6f, 2.6f);
                    // The billhook's angle runs from −25, raised behind the head, through 55 to
                    // 140, well past level.
                    heave = strike == 1 ? 55f : strike == 0 ? -25f : 140f;
                }
                else if (kind == 2)
                {
                    // A handsaw's two-handed drag.
                    grip = strike == 1 ? LanroNoelKit.V(1f, 8.8f, 2.4f)
                        : strike == 0 ? LanroNoelKit.V(1f, 10.6f, 0.6f)
                        : LanroNoelKit.V(1f, 6.8f, 2.8f);
                    // The saw's angle runs from −15 through 70 to 125. With Dir, 125 gives y −0.57
                    // and z 0.82: the blade angled down and forward.
                    heave = strike == 1 ? 70f : strike == 0 ? -15f : 125f;
                }
                else
                {
                    // An adze's chop: up, and down into the log.
                    grip = strike == 1 ? LanroNoelKit.V(0.8f, 8.8f, 1.6f)
                        : strike == 0 ? LanroNoelKit.V(1.1f, 9.8f, -0.8f)
                        : LanroNoelKit.V(0.4f, 7.4f, 2.6f);
                    // The adze's angle runs from −45, cocked back over the shoulder, through 40 to
                    // 92, just past level.
                    heave = strike == 1 ? 40f : strike == 0 ? -45f : 92f;
                }
                // The rest pose tilts the tool 0.1 outward in x and a swing tilts it 0.05 inward.
                // While swinging, the right hand sits 1.6 up the haft from grip; at rest the hand
                // is the grip itself.
                SpaceRtsVec3 dir = Dir(heave, strike < 0 ? 0.1f : -0.05f);
                SpaceRtsVec3 hand = strike < 0 ? grip : grip + dir * 1.6f;
                // The left hand swings free at rest and takes its own lower point on the saw. With
                // the adze and billhook it joins the right hand on the grip for a two-handed
                // swing.
                SpaceRtsVec3 rest = strike < 0 ? LanroNoelKit.V(-2.3f, 4.9f, -sway)
                    : kind == 2 ? LanroNoelKit.V(-1.3f, 6.4f, 2.4f) : grip;
                SpaceRtsVec3 head = Figure(m, walk, slops, sleeve, hand, rest,
                    1.8f, strike >= 0 ? 0.5f : 0f);
                Coif(m, head, snout);
                // The saw gets len 3.6 and the other tools 5, matching the Tool spans given above.
                Tool(m, kind, grip, dir, kind == 2 ? 3.6f : 5f);
                if (heaving)
                {
                    // Chips start 5 along dir from grip: the tip for the len-5 tools, 1.4 past the
                    // saw's tip. y is clamped to at least 0.5 and z moves 0.8 further forward. For
                    // the adze on frame 2 (grip (0.4, 7.4, 2.6), 92 degrees) they land near (0.15,
                    // 7.2, 8.4). Billhook chips are stone, the rest wood.
                    SpaceRtsVec3 tip = grip + dir * 5f;
                    Chips(m, LanroNoelKit.V(tip.X, Math.Max(0.5f, tip.Y), tip.Z + 0.8f), kind != 1);
                }
            }

            // A dying labourer has taken the rest branch above (walk −1, strike −1), and that
            // whole figure is tipped from figStart before the scale is popped.
            if (falling) Fall(m, figStart, frame, -0.5f);
            m.PopTransform();
        }

        /// <summary>A long-hafted bill with its hooked blade at the head.</summary>
        private static void Bill(SpaceRtsMesh m, SpaceRtsVec3 grip, SpaceRtsVec3 dir, float len)
        {
            // The butt reaches 4 behind the grip, so with a unit dir the billman's len 15.5 gives
            // span 19.5. Both FinX outlines are offsets from span: the four-point blade and the
            // three-point spur always sit at the haft's top end.
            SpaceRtsVec3 butt = grip - dir * 4f;
            SpaceRtsVec3 tip = grip + dir * len;
            float span;
            m.PushTransform(LanroNoelKit.Along(butt, tip, out span));
            m.AddBox(LanroNoelKit.V(0f, span * 0.5f, 0f),
                LanroNoelKit.V(0.6f, span, 0.6f), LanroNoelKit.M(2, 3));
            LanroNoelKit.FinX(m, 0f, 0.5f,
                new float[] { span - 4.2f, -0.2f, span + 1.4f, 0f, span - 0.6f, 1.6f, span - 3.6f, 1.6f },
                LanroNoelKit.M(1, 7), LanroNoelKit.M(1, 2));
            LanroNoelKit.FinX(m, 0f, 0.45f,
                new float[] { span - 3.6f, 1.4f, span - 2.2f, 1.6f, span - 2.6f, 3.4f },
                LanroNoelKit.M(1, 6), LanroNoelKit.M(1, 2));
            m.PopTransform();
        }

        private static void Billman(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            // Scaled by 1.16, a little larger than the labourer and yewman at 1.12.
            m.PushTransform(SpaceRtsXform.Scale(1.16f, 1.16f, 1.16f));
            int figStart = m.Mark();
            int walk = anim == SpaceRtsAnim.Move ? frame : -1;
            float sway = walk == 2 ? 0.8f : walk == 0 ? -0.8f : 0f;

            SpaceRtsVec3 handR;
            float heaveR;
            // Attack frame 0 raises the hand to 10.2 with the point tipped back (−28 degrees).
            // Frame 1 and later drop it to 8 and swing the bill forward to 112, past level.
            if (anim == SpaceRtsAnim.Attack)
            {
                // Both hands on the haft; the point drops and swings.
                handR = frame == 0 ? LanroNoelKit.V(1.2f, 10.2f, -0.6f) : LanroNoelKit.V(0.9f, 8f, 2.2f);
                heaveR = frame == 0 ? -28f : 112f;
            }
            else
            {
                // Bill held upright at the side.
                handR = LanroNoelKit.V(2.2f, 6.6f, 1f + sway * 0.3f);
                // At rest the bill stands 8 degrees off vertical at the right side, and the hand
                // takes 30% of the stride sway.
                heaveR = 8f;
            }
            SpaceRtsVec3 dir = Dir(heaveR, 0f);
            SpaceRtsVec3 holdR = handR; // the haft crosses the body to here
            // In an attack the left hand sits 3 back down the haft from the right and 1.6 further
            // left, so both hands stay on one shaft. Otherwise it hangs at the side, swinging
            // against the stride.
            SpaceRtsVec3 holdL = anim == SpaceRtsAnim.Attack
                ? handR - dir * 3f + LanroNoelKit.V(-1.6f, 0f, 0f)
                : LanroNoelKit.V(-2.3f, 5f, -sway);

            // Skirt 2.6 is the longest of the foot units. Lean 0.8 applies only on the forward
            // attack frame.
            SpaceRtsVec3 head = Figure(m, walk, LanroNoelKit.M(7, 0), LanroNoelKit.M(7, -1),
                holdR, holdL, 2.6f, anim == SpaceRtsAnim.Attack && frame == 1 ? 0.8f : 0f);
            KettleHat(m, head);
            // In the last death frame the bill lies on the ground instead.
            if (anim != SpaceRtsAnim.Death || frame < 2)
            {
                // The bill in hand is drawn before Fall, so in death frames 0 and 1 it tips over
                // with the body.
                Bill(m, handR, dir, 15.5f);
            }
            if (anim == SpaceRtsAnim.Death)
            {
                Fall(m, figStart, frame, -0.5f);
                // The dropped bill is added after Fall, so it is not tipped. Its grip is at (2.6,
                // 0.6, −6) and dir is nearly +z with y 0, so the haft lies level from 4 behind the
                // grip to 13 ahead.
                if (frame == 2)
                {
                    // The dropped bill.
                    Bill(m, LanroNoelKit.V(2.6f, 0.6f, -6f), LanroNoelKit.V(0.08f, 0f, 1f).Normalized(), 13f);
                }
            }
            m.PopTransform();
        }

        /// <summary>
        /// The limbs bend back toward −z: each half goes 0.55 limb out and 0.3 back, then to its
        /// tip at limb out and 1.4 back. With limb 6.4 the tips are 6.4 above and below the grip.
        /// </summary>
        private static void Longbow(
            SpaceRtsMesh m, SpaceRtsVec3 grip, float limb, SpaceRtsVec3? nock, bool arrow)
        {
            SpaceRtsVec3 top = grip + LanroNoelKit.V(0f, limb * 0.55f, -0.3f);
            SpaceRtsVec3 topTip = grip + LanroNoelKit.V(0f, limb, -1.4f);
            SpaceRtsVec3 bottom = grip + LanroNoelKit.V(0f, -limb * 0.55f, -0.3f);
            SpaceRtsVec3 bottomTip = grip + LanroNoelKit.V(0f, -limb, -1.4f);
            SpaceRtsMaterial wood = LanroNoelKit.M(2, 6);
            LanroNoelKit.Rod(m, grip, top, 0.6f, 0.55f, 5, wood);
            LanroNoelKit.Rod(m, top, topTip, 0.55f, 0.35f, 5, wood);
            LanroNoelKit.Rod(m, grip, bottom, 0.6f, 0.55f, 5, wood);
            LanroNoelKit.Rod(m, bottom, bottomTip, 0.55f, 0.35f, 5, wood);
            SpaceRtsMaterial string_ = LanroNoelKit.Flat(18, 1);
            // With a nock the string runs tip–nock–tip, and if arrow is set an arrow runs from the
            // nock to 2.6 in front of the grip with a pyramid head. Without a nock the string is
            // one straight rod between the tips, and arrow is ignored.
            if (nock.HasValue)
            {
                LanroNoelKit.Rod(m, topTip, nock.Value, 0.15f, 0.15f, 4, string_);
                LanroNoelKit.Rod(m, nock.Value, bottomTip, 0.15f, 0.15f, 4, string_);
                if (arrow)
                {
                    LanroNoelKit.Rod(m, nock.Value, grip + LanroNoelKit.V(0f, 0.1f, 2.6f),
                        0.2f, 0.2f, 4, LanroNoelKit.M(2, 6));
                    m.AddPyramid(grip + LanroNoelKit.V(0f, 0.1f, 2.6f),
                        LanroNoelKit.V(0.6f, 0.6f, 0.6f), LanroNoelKit.M(1, 6));
                }
            }
            else
            {
                LanroNoelKit.Rod(m, topTip, bottomTip, 0.15f, 0.15f, 4, string_);
            }
        }

        private static void Yewman(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            m.PushTransform(SpaceRtsXform.Scale(1.12f, 1.12f, 1.12f));
            int figStart = m.Mark();
            int walk = anim == SpaceRtsAnim.Move ? frame : -1;
            float sway = walk == 2 ? 0.8f : walk == 0 ? -0.8f : 0f;

            // drawn is true on every attack frame; the bow hand then rises and moves forward to
            // (−0.7, 9.2, 3.4).
            bool drawn = anim == SpaceRtsAnim.Attack;
            SpaceRtsVec3 handBow = drawn ? LanroNoelKit.V(-0.7f, 9.2f, 3.4f)
                : LanroNoelKit.V(-2.6f, 7f, 2f - sway * 0.3f);
            SpaceRtsVec3 handDraw;
            SpaceRtsVec3? nock = null;
            bool arrow = false;
            if (drawn)
            {
                // Frame 0 holds the string hand at z −0.6, frame 1 pulls it back to −1.3, and
                // later frames bring it forward to 1.2. Frames other than 1 set a nock 0.5 left of
                // the hand with an arrow. Frame 1 leaves nock null, so Longbow draws a straight
                // string and no arrow.
                handDraw = frame == 0 ? LanroNoelKit.V(0.8f, 9.5f, -0.6f)
                    : frame == 1 ? LanroNoelKit.V(1.9f, 9.9f, -1.3f)
                    : LanroNoelKit.V(0.6f, 9.3f, 1.2f);
                if (frame != 1)
                {
                    nock = handDraw + LanroNoelKit.V(-0.5f, 0f, 0f);
                    arrow = true;
                }
            }
            else
            {
                handDraw = LanroNoelKit.V(2.3f, 4.9f, sway);
            }

            // The draw hand goes to Figure's right hand and the bow hand to its left. Lean −0.2
            // leans the archer back while drawing.
            SpaceRtsVec3 head = Figure(m, walk, LanroNoelKit.M(7, 0), LanroNoelKit.M(16, 0),
                handDraw, handBow, 2.2f, drawn ? -0.2f : 0f);
            DeepHood(m, head, LanroNoelKit.M(16, 0));
            // The quiver rides the back, fletching up.
            LanroNoelKit.Beam(m, LanroNoelKit.V(1f, 5.4f, -1.7f), LanroNoelKit.V(1.8f, 10f, -2.1f),
                1.3f, 1.3f, LanroNoelKit.M(2, -2));
            m.AddBox(LanroNoelKit.V(1.75f, 10.5f, -2.1f), LanroNoelKit.V(1.3f, 1f, 1.3f),
                LanroNoelKit.Flat(18, 2));
            // As with the billman, the bow in hand is drawn before Fall, so it tips with the body;
            // on frame 2 it is replaced by a dropped one.
            if (anim != SpaceRtsAnim.Death || frame < 2)
            {
                Longbow(m, handBow, 6.4f, nock, arrow);
            }
            if (anim == SpaceRtsAnim.Death)
            {
                Fall(m, figStart, frame, -0.5f);
                if (frame == 2)
                {
                    // The dropped bow, lying along the ground.
                    m.PushTransform(
                        SpaceRtsXform.RotateX(90f).Then(SpaceRtsXform.Translate(-3.4f, 0.5f, -1f)));
                    Longbow(m, LanroNoelKit.V(0f, 0f, 0f), 5.6f, null, false);
                    m.PopTransform();
                }
            }
            m.PopTransform();
        }

        /// <summary>
        /// The shaft runs from 4 behind the grip to 20 ahead, then a cone to 22.4. The pennon spans
        /// 12.5 to 18 along the shaft and hangs drape × 5.6 off it. flutter moves the far free
        /// corner 1.2 sideways per unit and drops it 0.8, so bob 1 puts that corner 1.8 out; the
        /// near corner takes half the sideways offset.
        /// </summary>
        private static void Lance(SpaceRtsMesh m, SpaceRtsVec3 grip, SpaceRtsVec3 dir, SpaceRtsVec3 drape, float flutter)
        {
            SpaceRtsVec3 butt = grip - dir * 4f;
            SpaceRtsVec3 tip = grip + dir * 20f;
            LanroNoelKit.Rod(m, butt, tip, 0.5f, 0.4f, 6, LanroNoelKit.M(2, 3));
            LanroNoelKit.Rod(m, tip, tip + dir * 2.4f, 0.55f, 0f, 4, LanroNoelKit.M(1, 8));
            SpaceRtsVec3 tail = grip + dir * 12.5f;
            SpaceRtsVec3 tail2 = grip + dir * 18f;
            SpaceRtsVec3 off = LanroNoelKit.V(0.6f + flutter * 1.2f, 0f, 0f);
            SpaceRtsVec3 eye = tail2 + drape * 5.6f + off + LanroNoelKit.V(0f, -flutter * 0.8f, 0f);
            SpaceRtsVec3 fork = tail + drape * 5.6f + off * 0.5f;
            LanroNoelKit.Fin(m, LanroNoelKit.Flat(7, 1), tail, tail2, eye, fork);
        }

        /// <summary>
        /// Upper and lower segments are 4.3 each. Front legs pass hint (0,0,1) and hind legs
        /// (0,0,−1), so the two pairs get opposite bend hints. The hoof box sits 0.1 below and 0.2
        /// ahead of the foot point.
        /// </summary>
        private static void HorseLeg(SpaceRtsMesh m, SpaceRtsVec3 top, SpaceRtsVec3 foot, bool front)
        {
            SpaceRtsVec3 knee = LanroNoelKit.Knee(top, foot, 4.3f, 4.3f,
                front ? LanroNoelKit.V(0f, 0f, 1f) : LanroNoelKit.V(0f, 0f, -1f));
            SpaceRtsMaterial limb = LanroNoelKit.M(2, -1);
            LanroNoelKit.Strut(m, top, knee, 1.7f, 2f, 1.2f, 1.3f, limb);
            LanroNoelKit.Strut(m, knee, foot, 1f, 1.1f, 0.85f, 0.9f, limb);
            m.AddBox(foot + LanroNoelKit.V(0f, -0.1f, 0.2f), LanroNoelKit.V(1.2f, 0.9f, 1.4f),
                LanroNoelKit.M(0, 4));
        }

        private static void Banneret(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            m.PushTransform(SpaceRtsXform.Scale(0.95f, 0.95f, 0.95f));
            // horseStart is marked before the horse, so the death roll below works on horse and
            // rider together.
            int horseStart = m.Mark();
            bool falling = anim == SpaceRtsAnim.Death;

            // The trot as four groundbound legs; the knight doesn't step.
            float[] legBack = new float[4];
            // legBack and legLift offset each hoof: index 0 is front −x, 1 front +x, 2 hind −x and
            // 3 hind +x, as the leg loop assigns them. Legs a pose doesn't set keep 0.
            float[] legLift = new float[4];
            // float_ lifts the whole back: in move pose 0 the back is 10.4 instead of 9.8. strike
            // and nod are read by the head, the rider and the lance.
            float float_ = 0f, strike = 0f, nod = 0f;
            if (anim == SpaceRtsAnim.Move)
            {
                // frame & 3 cycles four trot poses. In pose 0 leg 0 reaches 3.2 forward and lifts
                // 1.6 while leg 2 trails 3 back.
                switch (frame & 3)
                {
                    case 0: legBack[0] = 3.2f; legLift[0] = 1.6f; legBack[1] = 2.4f; legLift[1] = 0.8f;
                        legBack[2] = -3f; legLift[2] = 0.6f; legBack[3] = -2.2f; legLift[3] = 0.2f; float_ = 0.6f; break;
                    case 1: legBack[0] = 0.6f; legBack[1] = 1.4f; legLift[1] = 0.4f;
                        legBack[2] = -0.4f; legLift[2] = 2.4f; legBack[3] = -1.2f; legLift[3] = 1.6f; break;
                    case 2: legBack[0] = -1.6f; legLift[0] = 2.4f; legBack[1] = -0.8f; legLift[1] = 1.8f;
                        legBack[2] = 2f; legBack[3] = 1.2f; legLift[3] = 0.3f; float_ = 0.4f; break;
                    default: legBack[0] = 1.4f; legLift[0] = 2.6f; legBack[1] = 0.4f; legLift[1] = 2f;
                        legBack[2] = -2f; legLift[2] = 0.6f; legBack[3] = -1f; float_ = 0.8f; break;
                }
            }
            else if (anim == SpaceRtsAnim.Idle)
            {
                // Idle frame 1 lowers the head by 1 and the muzzle by a further 0.6; other idle
                // frames keep it up.
                nod = frame == 1 ? 1f : 0f;
            }
            else if (anim == SpaceRtsAnim.Attack)
            {
                // The charge lifts a foreleg and pushes the knight forward.
                strike = frame == 1 ? 2.2f : 0f;
                // The leg offsets are set on every attack frame but strike only on frame 1. strike
                // then moves the head 0.66, the rider's torso 0.44, the helm 1.1 and the lance
                // grip 2.2 forward.
                legBack[0] = 1.8f; legLift[0] = 1.2f; legBack[2] = -1.2f;
            }
            // back is the spine height. Leg tops hang 1.6 below it, so a standing leg spans 8.2
            // down to the hoof at 0.5, within the 8.6 reach of its two 4.3 segments.
            float back = 9.8f + float_;

            // The horse's legs, body, caparison and saddle cloth.
            for (int k = 0; k < 4; k++)
            {
                float side = (k & 1) == 0 ? -1f : 1f;
                bool front = k < 2;
                float z = front ? 4.8f : -4.8f;
                HorseLeg(m, LanroNoelKit.V(side * 1.6f, back - 1.6f, z),
                    LanroNoelKit.V(side * 1.7f, 0.5f + legLift[k], z + legBack[k]), front);
            }
            LanroNoelKit.Ellipsoid(m, LanroNoelKit.V(0f, back, 0f), 2.9f, 3f, 7.4f,
                8, 3, LanroNoelKit.M(2, 0));
            m.AddTaperedBox(0f, back - 1.6f, -0.6f, 6.9f, 11f, 6f, 9.6f, 4.6f, 0f,
                LanroNoelKit.M(7, 0), LanroNoelKit.M(7, 1));
            m.AddTaperedBox(0f, back - 1.9f, -0.6f, 7.1f, 11.2f, 7f, 11.1f, 0.7f, 0f,
                LanroNoelKit.Flat(18, 0), LanroNoelKit.Flat(18, 0));

            // Neck, head, muzzle and ears; the tail behind.
            SpaceRtsVec3 head = LanroNoelKit.V(0f, back + 7.4f - nod, 9.4f + strike * 0.3f);
            // The neck strut runs from above the chest (back + 1.2, z 5.6) to the head point: 7.4
            // above the back and 9.4 forward, less nod, plus 0.3 of strike.
            LanroNoelKit.Strut(m, LanroNoelKit.V(0f, back + 1.2f, 5.6f), head,
                2.6f, 2.8f, 1.9f, 2.1f, LanroNoelKit.M(7, -1));
            // The muzzle hangs 3.8 below and 3.6 ahead of the head point, dropping a further 0.6
            // of nod. The lighter strut above it runs parallel, 0.5 higher.
            SpaceRtsVec3 muzzle = head + LanroNoelKit.V(0f, -3.8f - nod * 0.6f, 3.6f);
            LanroNoelKit.Strut(m, head, muzzle, 2.2f, 2.6f, 1.5f, 1.8f, LanroNoelKit.M(2, -2));
            LanroNoelKit.Strut(m, head + LanroNoelKit.V(0f, 0.5f, 0.2f),
                muzzle + LanroNoelKit.V(0f, 0.3f, 0.2f), 1.5f, 2.4f, 1.1f, 1.7f, LanroNoelKit.M(1, 6));
            m.AddPyramid(head + LanroNoelKit.V(-0.6f, 0.6f, -0.4f),
                LanroNoelKit.V(0.6f, 1.2f, 0.6f), LanroNoelKit.M(2, -2));
            m.AddPyramid(head + LanroNoelKit.V(0.6f, 0.6f, -0.4f),
                LanroNoelKit.V(0.6f, 1.2f, 0.6f), LanroNoelKit.M(2, -2));
            // The tail runs from just behind the body (z −7.2) down and back to z −9, tapering
            // from 0.9 to 0.3.
            LanroNoelKit.Rod(m, LanroNoelKit.V(0f, back + 1.2f, -7.2f),
                LanroNoelKit.V(0f, back - 4f, -9f), 0.9f, 0.3f, 5, LanroNoelKit.M(2, -5));

            // The knight, square in the saddle, armoured head to foot.
            float waist = back + 3f;
            // Each of the rider's legs runs from beside the waist (x ±1.3) out over the horse's
            // sides to x ±3.4, 1.4 below the waist. From there it drops to 4.6 below the waist,
            // where a box ends it. These points are fixed, so the rider does not follow the trot.
            for (int side = -1; side <= 1; side += 2)
            {
                SpaceRtsVec3 shoulder = LanroNoelKit.V(side * 1.3f, waist + 0.3f, -0.4f);
                SpaceRtsVec3 foot = LanroNoelKit.V(side * 3.4f, waist - 1.4f, 1.4f);
                SpaceRtsVec3 knee = LanroNoelKit.V(side * 3.3f, waist - 4.6f, 0.6f);
                LanroNoelKit.Strut(m, shoulder, foot, 1.3f, 1.3f, 1.1f, 1.1f, LanroNoelKit.M(1, -2));
                LanroNoelKit.Strut(m, foot, knee, 1.1f, 1.1f, 1f, 1f, LanroNoelKit.M(1, -2));
                m.AddBox(knee + LanroNoelKit.V(0f, 0f, 0.3f), LanroNoelKit.V(1.1f, 0.9f, 1.8f),
                    LanroNoelKit.M(1, -5));
            }
            // The torso tapers from 3.4 × 2.3 to 4.2 × 2.5 over 4.4. Its top leans 0.4 forward
            // plus 0.3 per unit of strike.
            m.AddTaperedBox(0f, waist, -0.4f + strike * 0.2f, 3.4f, 2.3f, 4.2f, 2.5f, 4.4f,
                0.4f + strike * 0.3f, LanroNoelKit.M(7, 0), LanroNoelKit.M(7, 1));
            float neck = waist + 4f;
            SpaceRtsVec3 c = LanroNoelKit.V(0f, neck + 0.3f, 0.2f + strike * 0.5f);
            GreatHelm(m, c, 2f);
            // A shield on the left arm.
            LanroNoelKit.FinX(m, -3.1f, 0.6f, new float[]
            {
                neck + 0.4f, -1.4f,  neck + 0.4f, 1.8f,  neck - 2.4f, 1.8f,
                neck - 4f, 0.2f,  neck - 2.4f, -1.4f,
            }, LanroNoelKit.M(7, 1), LanroNoelKit.M(1, 2));
            LanroNoelKit.Beam(m, LanroNoelKit.V(-2.2f, neck, 0f), LanroNoelKit.V(-2.8f, neck - 1.6f, 0.6f),
                1.1f, 1.1f, LanroNoelKit.M(1, -1));

            // The lance in the right hand: held upright on the march,
            // levelled for the charge. The pennon flutters.
            bool lancing = anim == SpaceRtsAnim.Attack;
            // For the charge the grip drops to neck − 1.2 and moves forward by strike. Dir(84,
            // −0.05) points almost level ahead (y about 0.10, z 0.99). On the march Dir(6, 0)
            // points almost straight up.
            SpaceRtsVec3 grip = lancing
                ? LanroNoelKit.V(2.2f, neck - 1.2f, 1.6f + strike) : LanroNoelKit.V(2.6f, neck - 0.6f, 1.6f);
            SpaceRtsVec3 dir = lancing ? Dir(84f, -0.05f) : Dir(6f, 0f);
            SpaceRtsVec3 shoulderR = LanroNoelKit.V(2.1f, neck, 0f);
            // The right arm bends through Knee the same way Figure builds arms, with two 2.4
            // segments from shoulder to grip.
            SpaceRtsVec3 bentAt = LanroNoelKit.Knee(shoulderR, grip, 2.4f, 2.4f,
                LanroNoelKit.V(0.6f, -0.3f, -1f));
            LanroNoelKit.Beam(m, shoulderR, bentAt, 1.15f, 1.15f, LanroNoelKit.M(1, -1));
            LanroNoelKit.Beam(m, bentAt, grip, 1f, 1f, LanroNoelKit.M(1, -1));
            // Pennon flutter: moving frames alternate 0 and 1, idle frames give frame × 0.5 (0,
            // 0.5, 1, …), and every other animation 0.6.
            float bob = anim == SpaceRtsAnim.Move ? (frame & 1) : anim == SpaceRtsAnim.Idle ? frame * 0.5f : 0.6f;
            // A falling knight holds no lance. The dropped lance starts at frame 1, so death frame
            // 0 shows no lance at all.
            if (!falling)
            {
                // A levelled lance lets the pennon hang down (−y); an upright one lets it trail
                // back (−z).
                Lance(m, grip, dir, lancing ? LanroNoelKit.V(0f, -1f, 0f) : LanroNoelKit.V(0f, 0f, -1f), bob);
            }

            if (falling)
            {
                // Horse and rider roll over onto their side.
                float lay = frame == 0 ? 24f : frame == 1 ? 62f : 84f;
                // Roll angles are 24, 62 and 84 for frames 0, 1 and later, about the origin. As in
                // Fall, the frame-2 flatten and char come after grounding.
                LanroNoelKit.RollFrom(m, horseStart, LanroNoelKit.V(0f, 0f, 0f), lay);
                LanroNoelKit.RestOnGround(m, horseStart, 0f);
                if (frame == 2) { LanroNoelKit.FlattenFrom(m, horseStart, 0.55f); LanroNoelKit.Char(m, horseStart, 1); }
                // The dropped lance and its pennon are added after the roll, so they are not
                // tipped. They lie at y 0.5 to 0.8 beside the wreck: 22 long along a direction
                // tilted slightly toward +x, with the pennon 13 to 18.5 along it, spread 5.4
                // toward −x.
                if (frame >= 1)
                {
                    // The dropped lance lies beside them.
                    SpaceRtsVec3 bplay = LanroNoelKit.V(-6.5f, 0.5f, -10f);
                    SpaceRtsVec3 bdir = LanroNoelKit.V(0.25f, 0f, 1f).Normalized();
                    LanroNoelKit.Rod(m, bplay, bplay + bdir * 22f, 0.5f, 0.4f, 6, LanroNoelKit.M(2, 3));
                    LanroNoelKit.Fin(m, LanroNoelKit.Flat(7, 1),
                        bplay + bdir * 13f + LanroNoelKit.V(0f, 0.3f, 0f), bplay + bdir * 18.5f + LanroNoelKit.V(0f, 0.3f, 0f),
                        bplay + bdir * 18.5f + LanroNoelKit.V(-5.4f, 0.3f, 1.2f), bplay + bdir * 13f + LanroNoelKit.V(-5.4f, 0.3f, 1.2f));
                }
            }
            m.PopTransform();
        }

        /// <summary>
        /// RotateZ(−90) turns the prism's y axis to run along x, so the 1.2-thick rim stands as an
        /// upright disc; the −0.6 shift is half that thickness. turn sets the start angle of the
        /// 8-sided rim, and the 6-sided hub sits 1.2 along the axis, on the rim's face.
        /// </summary>
        private static void Wheel(SpaceRtsMesh m, SpaceRtsVec3 c, float r, float turn)
        {
            m.PushTransform(SpaceRtsXform.RotateZ(-90f).Then(SpaceRtsXform.Translate(c.X - 0.6f, c.Y, c.Z)));
            m.AddPrism(LanroNoelKit.V(0f, 0f, 0f), r, r, 1.2f, 8, turn,
                LanroNoelKit.M(2, -2), LanroNoelKit.M(2, 1));
            m.AddPrism(LanroNoelKit.V(0f, 1.2f, 0f), r * 0.35f, r * 0.35f, 0.4f, 6, turn,
                LanroNoelKit.M(1, 0), LanroNoelKit.M(1, 2));
            m.PopTransform();
        }

        private static void Wright(SpaceRtsMesh m, float x, float z, float yaw, int walk,
            SpaceRtsVec3 handR, SpaceRtsVec3 handL, float lean)
        {
            // The crew figure is scaled 1.02, turned by yaw, then moved to (x, 0, z). Figure and
            // Coif run inside that transform, so hands and lean are given in the figure's own
            // frame.
            m.PushTransform(SpaceRtsXform.Scale(1.02f, 1.02f, 1.02f)
                .Then(SpaceRtsXform.RotateY(yaw)).Then(SpaceRtsXform.Translate(x, 0f, z)));
            SpaceRtsVec3 head = Figure(m, walk, LanroNoelKit.M(7, 0), LanroNoelKit.M(16, 0),
                handR, handL, 1.8f, lean);
            Coif(m, head, LanroNoelKit.M(16, 1));
            m.PopTransform();
        }

        private static void Petrary(SpaceRtsMesh m, SpaceRtsAnim anim, int frame)
        {
            // No scale is pushed here. blockStart marks the start of everything drawn below, the
            // crew included, for the death reshaping.
            int blockStart = m.Mark();
            bool falling = anim == SpaceRtsAnim.Death;
            SpaceRtsMaterial wood = LanroNoelKit.M(2, 1);
            SpaceRtsMaterial dark = LanroNoelKit.M(2, -1);
            float deck = 2.7f;

            // Moving frames turn the wheels 22.5 degrees each. An 8-sided rim repeats every 45
            // degrees, so frames 0 and 2 look alike, as do 1 and 3. The rear wheels add 11 so the
            // two axles stay out of phase.
            float turn = anim == SpaceRtsAnim.Move ? frame * 22.5f : 0f;
            // Per side: a front and a rear wheel at x ±4.9, a long side rail, and two raking beams
            // from the frame up to the axle point at height 12.4, z −0.5, making an A-frame on
            // each side.
            for (int side = -1; side <= 1; side += 2)
            {
                Wheel(m, LanroNoelKit.V(side * 4.9f, deck, 5.2f), 2.7f, turn);
                Wheel(m, LanroNoelKit.V(side * 4.9f, deck, -5.2f), 2.7f, turn + 11f);
                LanroNoelKit.Beam(m, LanroNoelKit.V(side * 3.6f, deck + 0.6f, -8.2f),
                    LanroNoelKit.V(side * 3.6f, deck + 0.6f, 8.2f), 1.5f, 1.6f, wood);
                LanroNoelKit.Beam(m, LanroNoelKit.V(side * 3.2f, deck + 1.2f, 3f),
                    LanroNoelKit.V(side * 2.6f, 12.4f, -0.5f), 1.2f, 1.2f, dark);
                LanroNoelKit.Beam(m, LanroNoelKit.V(side * 3.2f, deck + 1.2f, -5f),
                    LanroNoelKit.V(side * 2.6f, 12.4f, -0.5f), 1.1f, 1.1f, dark);
            }
            LanroNoelKit.Beam(m, LanroNoelKit.V(-4.4f, deck + 0.6f, 7.4f),
                LanroNoelKit.V(4.4f, deck + 0.6f, 7.4f), 1.4f, 1.4f, wood);
            LanroNoelKit.Beam(m, LanroNoelKit.V(-4.4f, deck + 0.6f, -7.4f),
                LanroNoelKit.V(4.4f, deck + 0.6f, -7.4f), 1.4f, 1.4f, wood);

            // The bar between the A-frame tops at 12.4 is the arm's axle; the higher bar at 13.6,
            // 2 forward, carries a cloth box in front.
            LanroNoelKit.Beam(m, LanroNoelKit.V(-3.2f, 12.4f, -0.5f),
                LanroNoelKit.V(3.2f, 12.4f, -0.5f), 1f, 1f, LanroNoelKit.M(1, 0));
            LanroNoelKit.Beam(m, LanroNoelKit.V(-3.2f, 13.6f, 2f),
                LanroNoelKit.V(3.2f, 13.6f, 2f), 1.3f, 1.3f, wood);
            m.AddBox(LanroNoelKit.V(0f, 13.6f, 2.7f), LanroNoelKit.V(2.6f, 1.2f, 0.4f),
                LanroNoelKit.M(7, 0));
            LanroNoelKit.Rod(m, LanroNoelKit.V(-3.8f, deck + 2.2f, -6.8f),
                LanroNoelKit.V(3.8f, deck + 2.2f, -6.8f), 0.9f, 0.9f, 6, dark);

            // The throwing arm: cocked back at rest, swung up when loosing.
            float raise;
            // Every non-attack animation holds the arm at −22. Attack frame 0 cocks it to −28,
            // frame 1 swings it to 72, and later frames settle at 58.
            if (anim != SpaceRtsAnim.Attack) raise = -22f;
            else raise = frame == 0 ? -28f : frame == 1 ? 72f : 58f;
            double rad = raise * Math.PI / 180.0;
            SpaceRtsVec3 axle = LanroNoelKit.V(0f, 12.4f, -0.5f);
            // up is (0, sin, −cos): 0 degrees points straight back (−z) and 90 straight up. At −22
            // the tip, 10.5 out, lands near (0, 8.5, −10.2), low behind the axle; at 72 it is near
            // (0, 22.4, −3.7). The butt sticks out 3.2 the other way.
            SpaceRtsVec3 up = LanroNoelKit.V(0f, (float)Math.Sin(rad), -(float)Math.Cos(rad));
            SpaceRtsVec3 tip = axle + up * 10.5f;
            SpaceRtsVec3 butt = axle - up * 3.2f;
            // The arm and sling are drawn except in death frames after 0; from frame 1 a broken
            // arm lies on the ground instead.
            if (!falling || frame == 0)
            {
                LanroNoelKit.Beam(m, butt, tip, 1.2f, 1.3f, LanroNoelKit.M(2, 2));
                // The stone sits in the sling until it is loosed.
                bool loaded = anim != SpaceRtsAnim.Attack || frame < 1;
                // Before loosing, the sling hangs 1.6 below and 0.6 behind the tip with the stone
                // in it. From attack frame 1 on it flicks up 2.8 and forward 1.6, and the stone is
                // not drawn.
                SpaceRtsVec3 sling = anim == SpaceRtsAnim.Attack && frame >= 1
                    ? tip + LanroNoelKit.V(0f, 2.8f, 1.6f) : tip + LanroNoelKit.V(0f, -1.6f, -0.6f);
                LanroNoelKit.Rod(m, tip, sling, 0.18f, 0.18f, 4, LanroNoelKit.Flat(18, -1));
                if (loaded)
                    LanroNoelKit.Ellipsoid(m, sling + LanroNoelKit.V(0f, -0.4f, 0f), 1.5f, 1.4f, 1.5f,
                        6, 2, LanroNoelKit.M(1, 3));
            }

            // A 12.5-tall pole on the rear right corner carries a pennon between heights 9 and
            // 12.3, trailing 5.2 back; it shifts 1 sideways on odd moving frames.
            SpaceRtsVec3 rear = LanroNoelKit.V(4.2f, deck + 0.6f, 7.6f);
            LanroNoelKit.Rod(m, rear, rear + LanroNoelKit.V(0f, 12.5f, 0f),
                0.35f, 0.3f, 5, dark);
            float flutter = anim == SpaceRtsAnim.Move ? (frame & 1) * 1f : 0f;
            LanroNoelKit.Fin(m, LanroNoelKit.Flat(7, 1),
                rear + LanroNoelKit.V(0f, 12.3f, 0f), rear + LanroNoelKit.V(0f, 9f, 0f),
                rear + LanroNoelKit.V(0.4f + flutter, 10.4f, -5.2f),
                rear + LanroNoelKit.V(0.4f + flutter, 10.9f, -5.2f));

            // No crew is drawn while falling. In an attack the two wrights stand either side at x
            // ±6.6, yawed to face inward. Their hands follow the arm: 6.3 up on frame 1, 5.3 on
            // frame 0, 4.7 otherwise, the right hand 0.4 lower. Otherwise they stand behind at z
            // −12.2 with both hands forward at 6.6.
            if (!falling)
            {
                float hat;
                if (anim == SpaceRtsAnim.Attack)
                {
                    hat = frame == 1 ? deck + 3.6f : frame == 0 ? deck + 2.6f : deck + 2f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float yaw = side < 0 ? 90f : -90f;
                        Wright(m, side * 6.6f, -6.8f, yaw, -1,
                            LanroNoelKit.V(1.4f, hat - 0.4f, 2.4f), LanroNoelKit.V(-1.4f, hat, 2.6f), 0.6f);
                    }
                }
                else
                {
                    int gait = anim == SpaceRtsAnim.Move ? frame * 2 : -1;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // gait is frame × 2, so (gait + offset) & 3 only lands on poses 0 and 2.
                        // Frame 0 gives the left wright pose 0 and the right pose 2; frame 1 gives
                        // 2 and 0. The right wright is always two poses apart, so the pair stride
                        // in opposition.
                        int walk = gait < 0 ? -1 : (gait + (side > 0 ? 2 : 0)) & 3;
                        Wright(m, side * 2.4f, -12.2f, 0f, walk,
                            LanroNoelKit.V(1.3f, 6.6f, 3f), LanroNoelKit.V(-1.3f, 6.6f, 3f),
                            anim == SpaceRtsAnim.Move ? 1f : 0.4f);
                    }
                }
            }

            if (falling)
            {
                // The wreck rolls 10, 18 and 22 degrees, pitches −4 on frame 0 and −8 after,
                // flattens to 0.85, 0.5 and 0.36, and chars at levels 1, 3 and 4. Frames above 2
                // share frame 2's values.
                float lay = frame == 0 ? 10f : frame == 1 ? 18f : 22f;
                LanroNoelKit.RollFrom(m, blockStart, LanroNoelKit.V(0f, 0f, 0f), lay);
                LanroNoelKit.PitchFrom(m, blockStart, LanroNoelKit.V(0f, 0f, 0f), frame == 0 ? -4f : -8f);
                LanroNoelKit.FlattenFrom(m, blockStart, frame == 0 ? 0.85f : frame == 1 ? 0.5f : 0.36f);
                LanroNoelKit.RestOnGround(m, blockStart, 0f);
                LanroNoelKit.Char(m, blockStart, frame == 0 ? 1 : frame == 1 ? 3 : 4);
                // The broken arm is added after the reshaping, so it is not tipped; it runs from y
                // 1.2 to 3.2 across the wreck's footprint.
                if (frame >= 1)
                {
                    // The broken arm lies beside the wreck.
                    LanroNoelKit.Beam(m, LanroNoelKit.V(-6f, 1.2f, 6f), LanroNoelKit.V(5f, 3.2f, -4f),
                        1.2f, 1.3f, LanroNoelKit.M(2, -2));
                }
            }
        }

        // ----- Houses ---------------------------------------------------

        public static void Building(SpaceRtsMesh m, SpaceRtsBuildingKind kind, KingsBuildingState state, int index)
        {
            // Draws variant 0 with no counter-turn.
            Building(m, kind, state, index, 0, 0f);
        }

        public static void Building(SpaceRtsMesh m, SpaceRtsBuildingKind kind, KingsBuildingState state, int index,
            int variant, float unturn)
        {
            // hw and hd are the half-width and half-depth of the kind's tile footprint. Yard and
            // the wright's fence size themselves from them.
            LanroNoelKit.FootprintHalf(KingsArt.FootprintTiles(kind), out float hw, out float hd);
            // Flags, smoke and the saw follow index only for complete buildings. Every other state
            // draws their frame 0.
            int idle = state == KingsBuildingState.Complete ? index : 0;
            // The whole building is turned 180 − unturn degrees about y, so unturn 0 gives a half
            // turn.
            m.PushTransform(SpaceRtsXform.RotateY(180f - unturn));
            // blockStart marks the building's geometry for ClampGround and whichever state overlay
            // follows.
            int blockStart = m.Mark();
            bool tall = kind == SpaceRtsBuildingKind.HQ || kind == SpaceRtsBuildingKind.Turret;
            // seam comes from the kind's enum value (31 plus 7 per step) and is passed unchanged
            // to both Rubble and Collapse, so a kind gets the same value in both. tall raises
            // their fourth argument from 0.3 to 0.8 for the HQ and Turret; rubready is 9 for the
            // HQ and 5 otherwise.
            int seam = 31 + (int)kind * 7;
            float rubready = kind == SpaceRtsBuildingKind.HQ ? 9f : 5f;

            // Rubble replaces the building entirely. The transform is popped before the early
            // return so the push is still balanced.
            if (state == KingsBuildingState.Rubble)
            {
                LanroNoelKit.Rubble(m, hw, hd, seam, tall ? 0.8f : 0.3f, rubready);
                m.PopTransform();
                return;
            }

            // Each builder returns its crack points, which only the Damaged overlay reads. burnY
            // starts at 7 and some kinds change it to 10 or 5.
            SpaceRtsVec3[] cracks;
            float burnY = 7f;
            switch (kind)
            {
                case SpaceRtsBuildingKind.HQ:
                    cracks = Keep(m, idle, hw, hd, variant == 1);
                    burnY = 10f;
                    break;
                case SpaceRtsBuildingKind.Supply:
                    cracks = Cottage(m, idle, hw, hd, variant);
                    burnY = 5f;
                    break;
                case SpaceRtsBuildingKind.Barracks:
                    cracks = MusterHall(m, idle, hw, hd);
                    break;
                case SpaceRtsBuildingKind.Factory:
                    cracks = WrightsYard(m, idle, hw, hd);
                    break;
                case SpaceRtsBuildingKind.TechLab:
                    cracks = Sawpit(m, idle, hw, hd);
                    burnY = 5f;
                    break;
                default:
                    // Any kind not listed, the Turret included, draws the beacon tower. It gets
                    // the frame index as its attack step only in the Attack state, and −1
                    // otherwise.
                    cracks = BeaconTower(m, idle,
                        state == KingsBuildingState.Attack ? index : -1, hw, hd);
                    burnY = 5f;
                    break;
            }

            // ClampGround runs on the finished building before any overlay, so construction,
            // burning and collapse all work on the clamped geometry. Complete and Attack get no
            // overlay.
            LanroNoelKit.ClampGround(m, blockStart);
            if (state == KingsBuildingState.Construction)
            {
                LanroNoelKit.Construction(m, blockStart, index, hw, hd);
            }
            else if (state == KingsBuildingState.Damaged)
            {
                LanroNoelKit.Burning(m, blockStart, cracks, burnY, index);
            }
            else if (state == KingsBuildingState.Collapse)
            {
                LanroNoelKit.Collapse(m, blockStart, index, hw, hd, seam, tall ? 0.8f : 0.3f, rubready);
            }
            m.PopTransform();
        }

        /// <summary>
        /// The slab scales with the footprint: centred 0.42 hd forward, 0.32 hw wide and 0.16 hd
        /// deep.
        /// </summary>
        private static void Yard(SpaceRtsMesh m, float hw, float hd)
        {
            // A low slab on the ground in front of the building.
            m.AddBox(LanroNoelKit.V(0f, 0.25f, hd * 0.42f),
                LanroNoelKit.V(hw * 0.32f, 0.3f, hd * 0.16f), LanroNoelKit.M(16, -1), LanroNoelKit.M(16, 0));
        }

        /// <summary>Coursed stone between two silhouettes: equal-height courses stepping in for the taper.</summary>
        private static void Courses(SpaceRtsMesh m, float cx, float cz, float w0, float d0,
            float w1, float d1, float y0, float y1, float course, SpaceRtsMaterial top)
        {
            // The course count is the height divided by course, rounded, at least 1; h is then
            // recomputed so the courses fill y0 to y1 exactly. For the keep (0.6 to 30, course 5)
            // that is 29.4 / 5 = 5.88, rounded to 6 courses of 4.9.
            int courses = Math.Max(1, (int)Math.Round((y1 - y0) / course));
            float h = (y1 - y0) / courses;
            for (int i = 0; i < courses; i++)
            {
                // Each course takes its bottom size at fraction f0 and its top at f1 of the way
                // from (w0, d0) to (w1, d1), so one course's top equals the next course's bottom.
                // Wall shade alternates by course, and only the last course's top face uses top.
                float f0 = (float)i / courses, f1 = (float)(i + 1) / courses;
                SpaceRtsMaterial wall = LanroNoelKit.M(1, (i & 1) == 0 ? 0 : -2);
                m.AddTaperedBox(cx, y0 + h * i, cz,
                    w0 + (w1 - w0) * f0, d0 + (d1 - d0) * f0,
                    w0 + (w1 - w0) * f1, d0 + (d1 - d0) * f1,
                    h, 0f, wall, i == courses - 1 ? top : wall);
            }
        }

        /// <summary>
        /// Merlons spaced evenly around a wall top, one at every corner.
        /// </summary>
        private static void Merlons(SpaceRtsMesh m, float cx, float cz, float w, float d,
            float y, float size, float h)
        {
            // x0–x1 and z0–z1 bound the merlon centres, inset half a merlon from each edge. The
            // count per side is how many 2 × size pitches fit, plus 1, at least 2. Keep body (34 ×
            // 46, size 2.6): 31.4 / 5.2 gives 7 along x and 43.4 / 5.2 gives 9 along z.
            float x0 = cx - w * 0.5f + size * 0.5f, x1 = cx + w * 0.5f - size * 0.5f;
            float z0 = cz - d * 0.5f + size * 0.5f, z1 = cz + d * 0.5f - size * 0.5f;
            int n = Math.Max(2, (int)((x1 - x0) / (size * 2f)) + 1);
            int m2 = Math.Max(2, (int)((z1 - z0) / (size * 2f)) + 1);
            SpaceRtsMaterial stone = LanroNoelKit.M(1, 1);
            SpaceRtsMaterial row = LanroNoelKit.M(3, 0);
            for (int i = 0; i < n; i++)
            {
                float x = x0 + (x1 - x0) * i / (n - 1);
                m.AddBox(LanroNoelKit.V(x, y + h * 0.5f, z0), LanroNoelKit.V(size, h, size), stone, row);
                m.AddBox(LanroNoelKit.V(x, y + h * 0.5f, z1), LanroNoelKit.V(size, h, size), stone, row);
            }
            // The x loop places the full front and back rows, corners included. This loop adds
            // only the inner merlons on the two sides, k = 1 to m2 − 2, so the keep body gets 7 +
            // 7 + 7 + 7 = 28.
            for (int k = 1; k < m2 - 1; k++)
            {
                float z = z0 + (z1 - z0) * k / (m2 - 1);
                m.AddBox(LanroNoelKit.V(x0, y + h * 0.5f, z), LanroNoelKit.V(size, h, size), stone, row);
                m.AddBox(LanroNoelKit.V(x1, y + h * 0.5f, z), LanroNoelKit.V(size, h, size), stone, row);
            }
        }

        /// <summary>A gable over an x-running body: overhanging slopes either way with snow on the upper part, gable ends filling the triangle.</summary>
        private static void GableRoofX(SpaceRtsMesh m, float x0, float x1, float z0, float z1,
            float y, float h, float o, SpaceRtsMaterial gable, float snowFrom = 0.62f, int cover = 17)
        {
            // centre, a point over the middle 0.3 of the way up the roof, is passed through the
            // current transform with m.Current.Point and handed to every AddFace below.
            float zm = (z0 + z1) * 0.5f;
            SpaceRtsVec3 centre = m.Current.Point(LanroNoelKit.V((x0 + x1) * 0.5f, y + h * 0.3f, zm));
            int[] v = new int[4];
            for (int side = -1; side <= 1; side += 2)
            {
                // ze is the eave line, o beyond the wall on each side, and the eave also drops 0.4
                // o. yr and zr mark where the snow begins, snowFrom of the way up toward the ridge
                // at y + h over zm; with the default 0.62, snow covers roughly the top 38% of each
                // slope.
                float ze = side < 0 ? z0 - o : z1 + o;
                // The lower slope, from the eave up to where the snow starts.
                float yr = y + h * snowFrom, zr = ze + (zm - ze) * snowFrom;
                v[0] = m.AddVert(LanroNoelKit.V(x0 - o, y - o * 0.4f, ze));
                v[1] = m.AddVert(LanroNoelKit.V(x1 + o, y - o * 0.4f, ze));
                v[2] = m.AddVert(LanroNoelKit.V(x1 + o, yr, zr));
                v[3] = m.AddVert(LanroNoelKit.V(x0 - o, yr, zr));
                // The two slopes get a different second material argument by side, for both the
                // cover and the snow strip, so the two planes differ.
                m.AddFace(v, 4, centre, LanroNoelKit.M(cover, side > 0 ? 0 : -1));
                // The snow cap up on the upper part of the slope.
                v[0] = m.AddVert(LanroNoelKit.V(x0 - o, yr, zr)); v[1] = m.AddVert(LanroNoelKit.V(x1 + o, yr, zr));
                v[2] = m.AddVert(LanroNoelKit.V(x1 + o, y + h, zm)); v[3] = m.AddVert(LanroNoelKit.V(x0 - o, y + h, zm));
                m.AddFace(v, 4, centre, LanroNoelKit.M(3, side > 0 ? -1 : -2));
                // The underside of the overhang.
                v[0] = m.AddVert(LanroNoelKit.V(x0 - o, y - o * 0.4f, ze));
                v[1] = m.AddVert(LanroNoelKit.V(x1 + o, y - o * 0.4f, ze));
                v[2] = m.AddVert(LanroNoelKit.V(x1 + o, y, side < 0 ? z0 : z1));
                v[3] = m.AddVert(LanroNoelKit.V(x0 - o, y, side < 0 ? z0 : z1));
                m.AddFace(v, 4, centre, LanroNoelKit.M(cover, -6));
            }
            // The gable triangles at both ends of the wall.
            for (int side = -1; side <= 1; side += 2)
            {
                // A gable triangle closes each end of the wall from y up to the ridge. After it,
                // an outer triangle at x0 − o or x1 + o covers that end of the overhanging roof,
                // the face added only on the matching side.
                float x = side < 0 ? x0 : x1;
                v[0] = m.AddVert(LanroNoelKit.V(x, y, z0));
                v[1] = m.AddVert(LanroNoelKit.V(x, y, z1));
                v[2] = m.AddVert(LanroNoelKit.V(x, y + h, zm));
                m.AddFace(v, 3, centre, gable);
                // The roof's end overhang on this side.
                v[0] = m.AddVert(LanroNoelKit.V(x0 - o, y - o * 0.4f, z0 - o));
                v[1] = m.AddVert(LanroNoelKit.V(x0 - o, y - o * 0.4f, z1 + o));
                v[2] = m.AddVert(LanroNoelKit.V(x0 - o, y + h, zm));
                if (side < 0) m.AddFace(v, 3, centre, LanroNoelKit.M(cover, -3));
                v[0] = m.AddVert(LanroNoelKit.V(x1 + o, y - o * 0.4f, z0 - o));
                v[1] = m.AddVert(LanroNoelKit.V(x1 + o, y - o * 0.4f, z1 + o));
                v[2] = m.AddVert(LanroNoelKit.V(x1 + o, y + h, zm));
                if (side > 0) m.AddFace(v, 3, centre, LanroNoelKit.M(cover, -3));
            }
        }

        /// <summary>A pole with a colour block at its head and a cloth hanging off it, lifting with the idle frame and streaming to <paramref name="side"/>.</summary>
        private static void Flag(SpaceRtsMesh m, SpaceRtsVec3 foot, float height, float w, float h, int idle, float side)
        {
            // The pole is height tall with a 0.9 block on top, and the cloth hangs from 0.3 below
            // the top down h. Even idle frames swing its free edge 0.8 in z and odd ones −0.6;
            // idle 2 lifts it 0.8 and idle 3 drops it 0.5. Frame 0, which incomplete buildings
            // use, is the even, unlifted shape.
            LanroNoelKit.Rod(m, foot, foot + LanroNoelKit.V(0f, height, 0f),
                0.45f, 0.35f, 5, LanroNoelKit.M(2, 0));
            m.AddBox(foot + LanroNoelKit.V(0f, height + 0.4f, 0f), LanroNoelKit.V(0.9f, 0.9f, 0.9f), LanroNoelKit.M(4, 2));
            float sway = (idle & 1) == 0 ? 0.8f : -0.6f;
            float lift = idle == 2 ? 0.8f : idle == 3 ? -0.5f : 0f;
            SpaceRtsVec3 top = foot + LanroNoelKit.V(0f, height - 0.3f, 0f);
            SpaceRtsVec3 bottom = foot + LanroNoelKit.V(0f, height - 0.3f - h, 0f);
            LanroNoelKit.Fin(m, LanroNoelKit.Flat(7, 1), top, bottom,
                bottom + LanroNoelKit.V(side * w, -0.6f + lift, sway),
                top + LanroNoelKit.V(side * w, lift, sway * 0.6f));
        }

        /// <summary>
        /// A solid box of wall h tall, then dark timbers over it. There are four corner posts,
        /// rails near the top and bottom of the front (+z) face, and top rails along both x ends.
        /// Each rail is 0.6 longer than its wall, so it overlaps the posts.
        /// </summary>
        private static void FramedWalls(SpaceRtsMesh m, float cx, float cz, float w, float d, float h)
        {
            m.AddBox(LanroNoelKit.V(cx, h * 0.5f, cz), LanroNoelKit.V(w, h, d),
                LanroNoelKit.M(16, 4), LanroNoelKit.M(16, 2));
            SpaceRtsMaterial dark = LanroNoelKit.M(2, -2);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    m.AddBox(LanroNoelKit.V(cx + sx * w * 0.5f, h * 0.5f, cz + sz * d * 0.5f),
                        LanroNoelKit.V(1.3f, h, 1.3f), dark);
            m.AddBox(LanroNoelKit.V(cx, h - 0.4f, cz + d * 0.5f), LanroNoelKit.V(w + 0.6f, 0.9f, 0.7f), dark);
            m.AddBox(LanroNoelKit.V(cx, 0.8f, cz + d * 0.5f), LanroNoelKit.V(w + 0.6f, 0.9f, 0.7f), dark);
            m.AddBox(LanroNoelKit.V(cx + w * 0.5f, h - 0.4f, cz), LanroNoelKit.V(0.7f, 0.9f, d + 0.6f), dark);
            m.AddBox(LanroNoelKit.V(cx - w * 0.5f, h - 0.4f, cz), LanroNoelKit.V(0.7f, 0.9f, d + 0.6f), dark);
        }

        private static SpaceRtsVec3[] Keep(SpaceRtsMesh m, int idle, float hw, float hd, bool crowned)
        {
            // The keep body is 34 × 46 × 30, set 3 back (gz −3). Its courses taper from 36 × 48 at
            // the foot to the body size, and Merlons crowns the top.
            Yard(m, hw, hd);
            float bodyW = 34f, bodyD = 46f, bodyH = 30f;
            float gz = -3f;
            Courses(m, 0, gz, bodyW + 2f, bodyD + 2f, bodyW, bodyD, 0.6f, bodyH, 5f, LanroNoelKit.M(3, -1));
            Merlons(m, 0, gz, bodyW, bodyD, bodyH, 2.6f, 3.2f);
            // A round tower stands on each corner, built as six 8-sided tiers from 0.6 up to 38 (8
            // above the wall), each about 6.23 tall, the bottom one 0.6 wider. Only even k of the
            // eight positions get a merlon: at 22.5, 112.5, 202.5 and 292.5 degrees, 5.2 from the
            // tower centre.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    SpaceRtsVec3 b = LanroNoelKit.V(sx * bodyW * 0.5f, 0.6f, gz + sz * bodyD * 0.5f);
                    float r = 6.2f, top = bodyH + 8f;
                    for (int i = 0; i < 6; i++)
                    {
                        float a = 0.6f + (top - 0.6f) * i / 6f, c = 0.6f + (top - 0.6f) * (i + 1) / 6f;
                        m.AddPrism(LanroNoelKit.V(b.X, a, b.Z), r + (i == 0 ? 0.6f : 0f), r, c - a,
                            8, 22.5f, LanroNoelKit.M(1, (i & 1) == 0 ? 1 : -1), i == 5 ? LanroNoelKit.M(3, 0) : LanroNoelKit.M(1, 0));
                    }
                    for (int k = 0; k < 8; k++)
                    {
                        if ((k & 1) == 1) continue;
                        double a = (k * 45.0 + 22.5) * Math.PI / 180.0;
                        SpaceRtsVec3 mp = LanroNoelKit.V(b.X + (float)Math.Sin(a) * (r - 1f), top + 1.6f, b.Z + (float)Math.Cos(a) * (r - 1f));
                        m.AddBox(mp, LanroNoelKit.V(2.6f, 3.2f, 2.6f), LanroNoelKit.M(1, 2), LanroNoelKit.M(3, 0));
                    }
                    // A shadowed slit 6 below each tower top on its +z face.
                    m.AddBox(LanroNoelKit.V(b.X, top - 6f, b.Z + r - 0.2f), LanroNoelKit.V(1f, 3.4f, 0.6f), Shadowed);
                }
            // The central hall rises from the wall top to 10 above it, 4 further back (z −7), with
            // its own straight courses and merlons.
            float hallW = 14f, hallD = 18f;
            float hz = gz - 4f;
            Courses(m, 0, hz, hallW, hallD, hallW, hallD, bodyH, bodyH + 10f, 5f, LanroNoelKit.M(3, -1));
            Merlons(m, 0, hz, hallW, hallD, bodyH + 10f, 2.2f, 2.8f);
            // Variant 1 adds a band at 38.2 around the hall. It also adds eight posts, 5.2 tall
            // and centred at 42.6, at every corner and edge midpoint of the hall top, the centre
            // cell skipped.
            if (crowned)
            {
                m.AddBox(LanroNoelKit.V(0, bodyH + 8.2f, hz), LanroNoelKit.V(hallW + 0.8f, 1.6f, hallD + 0.8f),
                    LanroNoelKit.M(4, 1), LanroNoelKit.M(4, 2));
                for (int i = -1; i <= 1; i++)
                    for (int k = -1; k <= 1; k++)
                        if (i != 0 || k != 0)
                            m.AddBox(LanroNoelKit.V(i * (hallW * 0.5f - 1.1f), bodyH + 12.6f,
                                hz + k * (hallD * 0.5f - 1.1f)), LanroNoelKit.V(2.2f, 5.2f, 2.2f),
                                LanroNoelKit.M(4, 0), LanroNoelKit.M(4, 3));
            }
            // The flag pole stands on the hall roof at 40 and is 18 tall, with the cloth streaming
            // toward −x.
            Flag(m, LanroNoelKit.V(0, bodyH + 10f, hz), 18f, 12f, 9f, idle, -1f);
            // keepFront is 1 in front of the body's front face (−3 + 23 + 1 = 21). The gate,
            // hangings, windows and step are all placed from it.
            float keepFront = gz + bodyD * 0.5f + 1f;
            m.AddBox(LanroNoelKit.V(0, 7.5f, keepFront), LanroNoelKit.V(11f, 15f, 1.6f), LanroNoelKit.M(1, 3));
            m.AddBox(LanroNoelKit.V(0, 6f, keepFront + 0.6f), LanroNoelKit.V(7f, 11f, 1f), LanroNoelKit.M(2, -1));
            m.AddBox(LanroNoelKit.V(0, 6f, keepFront + 1f), LanroNoelKit.V(0.6f, 11f, 0.4f), LanroNoelKit.M(2, -4));
            for (int sx = -1; sx <= 1; sx += 2)
            {
                m.AddBox(LanroNoelKit.V(sx * 10f, 19f, keepFront), LanroNoelKit.V(4.4f, 14f, 0.8f), LanroNoelKit.M(7, 0));
                m.AddBox(LanroNoelKit.V(sx * 10f, 26.2f, keepFront + 0.2f), LanroNoelKit.V(5.4f, 1f, 1f), LanroNoelKit.M(2, 0));
                m.AddBox(LanroNoelKit.V(sx * 7f, 10f, keepFront - 0.4f), LanroNoelKit.V(1.2f, 4.2f, 0.6f), Shadowed);
            }
            m.AddBox(LanroNoelKit.V(0, 0.9f, keepFront + 2.6f), LanroNoelKit.V(10f, 1.4f, 3.4f),
                LanroNoelKit.M(1, 2), LanroNoelKit.M(3, 0));
            // Crack points for the burning overlay: two near the roof line and one on the front
            // face, left of the gate.
            return new[]
            {
                LanroNoelKit.V(-9f, bodyH, gz - 6f), LanroNoelKit.V(10f, bodyH - 4f, gz + 14f),
                LanroNoelKit.V(-12f, 14f, keepFront),
            };
        }

        /// <summary>
        /// A framed cottage in three variants: 0 plain, 1 with a lean-to
        /// wing on the side, 2 with a porch over the door. Smoke rises from
        /// the chimney with the idle frame.
        /// </summary>
        private static SpaceRtsVec3[] Cottage(SpaceRtsMesh m, int idle, float hw, float hd, int variant)
        {
            // Variant 2 is narrower and deeper (15 × 21). Variant 1 is wider and shallower (19 ×
            // 16) with a lower ridge (9.5). Any other variant takes variant 0's sizes (18 × 19,
            // ridge 12) and branches, so it draws as variant 0. pitch is the front wall's z: for
            // variant 0, −1 + 9.5 = 8.5.
            Yard(m, hw, hd);
            float d = -1f, eaves = 8f;
            float bodyW = variant == 2 ? 15f : variant == 1 ? 19f : 18f;
            float bodyD = variant == 2 ? 21f : variant == 1 ? 16f : 19f;
            float ridgeRise = variant == 1 ? 9.5f : 12f;
            float pitch = d + bodyD * 0.5f;
            FramedWalls(m, 0, d, bodyW, bodyD, eaves);
            SpaceRtsMaterial sleeper = LanroNoelKit.M(2, -2);
            if (variant == 1)
            {
                // A brace, the door and a window on the front, then the roof.
                LanroNoelKit.Beam(m, LanroNoelKit.V(bodyW * 0.5f, 1.2f, pitch + 0.3f),
                    LanroNoelKit.V(bodyW * 0.5f - 5f, eaves - 0.8f, pitch + 0.3f), 0.8f, 0.6f, sleeper);
                m.AddBox(LanroNoelKit.V(2.6f, 3.4f, pitch + 0.4f), LanroNoelKit.V(4f, 6.6f, 0.8f), LanroNoelKit.M(7, 0));
                m.AddBox(LanroNoelKit.V(-3.6f, 4.8f, pitch + 0.4f),
                    LanroNoelKit.V(3f, 2.4f, 0.6f), Shadowed);
                // GableRoofX builds its ridge along x, and the 90-degree turn about y makes it run
                // front to back, so a gable end faces the door. That is why the x and z ranges are
                // swapped in the call; the translate applies the body's offset d.
                m.PushTransform(SpaceRtsXform.RotateY(90f).Then(SpaceRtsXform.Translate(0f, 0f, d)));
                GableRoofX(m, -bodyD * 0.5f, bodyD * 0.5f, -bodyW * 0.5f, bodyW * 0.5f,
                    eaves, ridgeRise, 1.8f, LanroNoelKit.M(16, 3), 0.76f, 7);
                m.PopTransform();
                // A post up the front gable to 0.8 of the ridge rise.
                LanroNoelKit.Beam(m, LanroNoelKit.V(0f, eaves, pitch + 0.3f),
                    LanroNoelKit.V(0f, eaves + ridgeRise * 0.8f, pitch + 0.3f), 0.8f, 0.5f, sleeper);
                // The lean-to wing on the west side, under a single sloping roof.
                float wingX = -bodyW * 0.5f - 5.2f;
                // wingX is 5.2 outside the west wall (−14.7 for variant 1). The 5-tall wing box
                // runs from there to the wall at −9.5. Its roof slopes from 6.8 by the wall down
                // to 4.2 just beyond the wing.
                m.AddBox(LanroNoelKit.V(wingX + 2.6f, 2.5f, d - 1f), LanroNoelKit.V(5.2f, 5f, bodyD - 5f),
                    LanroNoelKit.M(2, 0), LanroNoelKit.M(2, 1));
                LanroNoelKit.Fin(m, LanroNoelKit.M(17, -2),
                    LanroNoelKit.V(-bodyW * 0.5f - 1.4f, 6.8f, d - bodyD * 0.5f + 1.5f),
                    LanroNoelKit.V(-bodyW * 0.5f - 1.4f, 6.8f, d + bodyD * 0.5f - 2.5f),
                    LanroNoelKit.V(wingX - 0.8f, 4.2f, d + bodyD * 0.5f - 2.5f),
                    LanroNoelKit.V(wingX - 0.8f, 4.2f, d - bodyD * 0.5f + 1.5f));
            }
            else
            {
                // Variant 2 adds the porch, and its roof snow starts higher (0.8 instead of 0.76).
                bool crested = variant == 2;
                // Door and window on the front, then the roof and its timbers.
                m.AddBox(LanroNoelKit.V(0f, 3.4f, pitch + 0.4f), LanroNoelKit.V(4f, 6.6f, 0.8f), LanroNoelKit.M(7, 0));
                m.AddBox(LanroNoelKit.V(-bodyW * 0.5f + 3.6f, 4.6f, pitch + 0.4f),
                    LanroNoelKit.V(2.6f, 2.4f, 0.6f), Shadowed);
                m.PushTransform(SpaceRtsXform.RotateY(90f).Then(SpaceRtsXform.Translate(0f, 0f, d)));
                GableRoofX(m, -bodyD * 0.5f, bodyD * 0.5f, -bodyW * 0.5f, bodyW * 0.5f,
                    eaves, ridgeRise, 1.7f, LanroNoelKit.M(16, 3), crested ? 0.8f : 0.76f, 7);
                m.PopTransform();
                LanroNoelKit.Beam(m, LanroNoelKit.V(0f, eaves, pitch + 0.3f),
                    LanroNoelKit.V(0f, eaves + ridgeRise * 0.82f, pitch + 0.3f), 0.8f, 0.5f, sleeper);
                // A tie beam across the gable at 0.32 of the width either side, just above the
                // eaves, and a shadowed gable window above it.
                LanroNoelKit.Beam(m, LanroNoelKit.V(-bodyW * 0.32f, eaves + 0.4f, pitch + 0.3f),
                    LanroNoelKit.V(bodyW * 0.32f, eaves + 0.4f, pitch + 0.3f), 0.8f, 0.5f, sleeper);
                m.AddBox(LanroNoelKit.V(-2.2f, eaves + 3.4f, pitch + 0.4f),
                    LanroNoelKit.V(2f, 2.2f, 0.5f), Shadowed);
                if (crested)
                {
                    // A porch: two posts and a sloping canopy over the door.
                    for (int sx = -1; sx <= 1; sx += 2)
                        LanroNoelKit.Beam(m, LanroNoelKit.V(sx * 3.2f, 0f, pitch + 3.6f),
                            LanroNoelKit.V(sx * 3.2f, 7.2f, pitch + 3.6f), 0.8f, 0.8f, sleeper);
                    LanroNoelKit.Fin(m, LanroNoelKit.M(2, 1),
                        LanroNoelKit.V(-4.4f, 8.6f, pitch + 0.2f), LanroNoelKit.V(4.4f, 8.6f, pitch + 0.2f),
                        LanroNoelKit.V(4.4f, 7f, pitch + 4.4f), LanroNoelKit.V(-4.4f, 7f, pitch + 4.4f));
                }
            }
            // The chimney depends on the variant. Variant 1 puts it on the ridge 2 behind the
            // middle, top 19.7. Variant 2 puts it 1.8 outside the east wall, top 21. Variant 0
            // puts it at x −4.4 near the back, top 21.6.
            float chimneyX, chimneyZ, chimneyTop;
            if (variant == 1)
            {
                // On the ridge, just behind the middle.
                chimneyX = 0f; chimneyZ = d - 2f; chimneyTop = eaves + ridgeRise + 2.2f;
            }
            else if (variant == 2)
            {
                // Outside the east wall.
                chimneyX = bodyW * 0.5f + 1.8f; chimneyZ = d - 3f;
                chimneyTop = eaves + ridgeRise + 1f;
            }
            else
            {
                chimneyX = -4.4f; chimneyZ = d - bodyD * 0.5f + 4f; chimneyTop = eaves + ridgeRise + 1.6f;
            }
            // The stack box is centred at half its top height, so it stands on the ground; a wider
            // cap slab sits on top.
            m.AddBox(LanroNoelKit.V(chimneyX, chimneyTop * 0.5f, chimneyZ),
                LanroNoelKit.V(3.2f, chimneyTop, 3.2f), LanroNoelKit.M(1, 0), LanroNoelKit.M(1, -6));
            m.AddBox(LanroNoelKit.V(chimneyX, chimneyTop + 0.4f, chimneyZ),
                LanroNoelKit.V(3.6f, 0.8f, 3.6f), LanroNoelKit.M(1, 2), LanroNoelKit.M(3, 0));
            // Two puffs, two steps apart: step = (idle + 2i) & 3, so idle 0 shows steps 0 and 2
            // and idle 1 shows 1 and 3. Each step adds 0.4 to the radius, raises the puff 2.6,
            // drifts it 0.7 toward +x and 0.3 toward −z, and lowers both material arguments by 2.
            for (int i = 0; i < 2; i++)
            {
                int step = (idle + i * 2) & 3;
                float r = 1f + step * 0.4f;
                LanroNoelKit.Ellipsoid(m,
                    LanroNoelKit.V(chimneyX + step * 0.7f, chimneyTop + 2.5f + step * 2.6f,
                        chimneyZ - step * 0.3f), r, r * 0.85f, r, r * 0.5f, 6, 2,
                    LanroNoelKit.Flat(1, (6 - step * 2)), LanroNoelKit.Flat(1, (3 - step * 2)));
            }
            // Variant 1 returns crack points shifted for its shallower body; the others share one
            // pair.
            if (variant == 1) return new[] { LanroNoelKit.V(-4f, eaves + 4f, d + 3f), LanroNoelKit.V(4f, eaves + 2f, d - 4f) };
            return new[] { LanroNoelKit.V(-4f, eaves + 4f, d + 2f), LanroNoelKit.V(3f, eaves + 3f, d - 5f) };
        }

        private static SpaceRtsVec3[] MusterHall(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Yard(m, hw, hd);
            // The body is 36 × 24, 11 to the eaves, set 5 back. The timber walls start 3 in from
            // the west end (west = −15) and run span 33 to the east end at 18, in eight bays 4.125
            // wide of alternating shade.
            float bodyW = 36f, bodyD = 24f, eaves = 11f;
            float d = -5f;
            float west = -bodyW * 0.5f + 3f;
            float span = bodyW - 3f;
            for (int bay = 0; bay < 8; bay++)
            {
                float x0 = west + span * bay / 8f, x1 = west + span * (bay + 1) / 8f;
                m.AddBox(LanroNoelKit.V((x0 + x1) * 0.5f, eaves * 0.5f, d), LanroNoelKit.V(x1 - x0, eaves, bodyD),
                    LanroNoelKit.M(2, ((bay & 1) == 0 ? 2 : 1)), LanroNoelKit.M(2, 0));
            }
            // Five front posts at quarters of the span: x −15, −6.75, 1.5, 9.75 and 18.
            for (int r = 0; r <= 4; r++)
                m.AddBox(LanroNoelKit.V(west + span * r / 4f, eaves * 0.5f, d + bodyD * 0.5f),
                    LanroNoelKit.V(1.4f, eaves, 1.4f), LanroNoelKit.M(2, -3));
            // The roof starts at west as well, 13 high with a 2 overhang; the stone gable below
            // stands west of it, at −bodyW / 2 + 1.6 = −16.4.
            GableRoofX(m, west, bodyW * 0.5f, d - bodyD * 0.5f, d + bodyD * 0.5f, eaves, 13f, 2f,
                LanroNoelKit.M(2, 0), 0.62f, 17);
            // A stone gable wall at the west end, capped on top.
            LanroNoelKit.FinX(m, -bodyW * 0.5f + 1.6f, 4.2f, new float[]
            {
                0f, d - bodyD * 0.5f - 1.5f,  eaves + 0.6f, d - bodyD * 0.5f - 1.5f,
                eaves + 14.6f, d, eaves + 0.6f, d + bodyD * 0.5f + 1.5f,  0f, d + bodyD * 0.5f + 1.5f,
            }, LanroNoelKit.M(1, 0), LanroNoelKit.M(1, 1));
            // The gable outline peaks at eaves + 14.6 = 25.6, 1.6 above the roof ridge at 24 (11 +
            // 13), and its foot reaches 1.5 past each side wall. This cap slab sits 0.6 higher
            // still.
            m.AddBox(LanroNoelKit.V(-bodyW * 0.5f + 1.6f, eaves + 15.2f, d),
                LanroNoelKit.V(4.6f, 1.2f, 3f), LanroNoelKit.M(1, 2), LanroNoelKit.M(3, 0));
            // The door, a shield above it and a sign.
            float facade = d + bodyD * 0.5f + 0.4f;
            // facade is 0.4 in front of the front wall (z 7.4). The door is at x 4 and 8.4 tall.
            m.AddBox(LanroNoelKit.V(4f, 4.2f, facade), LanroNoelKit.V(6.4f, 8.4f, 0.8f), LanroNoelKit.M(2, -4));
            // The turn and move set the FinX outline square to the front, just ahead of the door.
            // Its points span heights 7.8 to 13.2, above the 8.4-tall door.
            m.PushTransform(SpaceRtsXform.RotateY(90f).Then(SpaceRtsXform.Translate(4f, 0f, facade + 0.5f)));
            LanroNoelKit.FinX(m, 0f, 0.8f, new float[]
            {
                13.2f, -3f,  13.2f, 3f,  10.6f, 2.6f,  7.8f, 0f,  10.6f, -2.6f,
            }, LanroNoelKit.M(7, 1), LanroNoelKit.M(1, 3));
            m.PopTransform();
            // Two crossing boxes above the shield, a vertical 1 × 4 and a horizontal 3 × 1.
            m.AddBox(LanroNoelKit.V(4f, 11.6f, facade + 0.9f), LanroNoelKit.V(1f, 4f, 0.4f), LanroNoelKit.Flat(18, 2));
            m.AddBox(LanroNoelKit.V(4f, 12.2f, facade + 0.9f), LanroNoelKit.V(3f, 1f, 0.4f), LanroNoelKit.Flat(18, 2));
            // A weapon rack in front of the hall.
            float px = 13f, pz = facade + 4f;
            // The rack stands 4 in front of the facade at x 13: two posts 8 apart and a bar at
            // 5.4. Three poles lean back from pz + 1.6 at the ground to pz − 0.8 at 12, each
            // topped by a blade box.
            LanroNoelKit.Beam(m, LanroNoelKit.V(px - 4f, 0f, pz), LanroNoelKit.V(px - 4f, 6f, pz), 0.9f, 0.9f, LanroNoelKit.M(2, -1));
            LanroNoelKit.Beam(m, LanroNoelKit.V(px + 4f, 0f, pz), LanroNoelKit.V(px + 4f, 6f, pz), 0.9f, 0.9f, LanroNoelKit.M(2, -1));
            LanroNoelKit.Beam(m, LanroNoelKit.V(px - 4.4f, 5.4f, pz), LanroNoelKit.V(px + 4.4f, 5.4f, pz), 0.8f, 0.8f, LanroNoelKit.M(2, 0));
            for (int i = 0; i < 3; i++)
            {
                float x = px - 2.6f + i * 2.6f;
                LanroNoelKit.Beam(m, LanroNoelKit.V(x, 0f, pz + 1.6f), LanroNoelKit.V(x, 12f, pz - 0.8f), 0.5f, 0.5f, LanroNoelKit.M(2, 3));
                m.AddBox(LanroNoelKit.V(x, 12.6f, pz - 0.9f), LanroNoelKit.V(0.5f, 2.6f, 1.2f), LanroNoelKit.M(1, 6));
            }
            // This flag stands at ground level at x −6, 22 tall, streaming toward +x.
            Flag(m, LanroNoelKit.V(-6f, 0.6f, facade + 3f), 22f, 7f, 6f, idle, 1f);
            return new[]
            {
                LanroNoelKit.V(-6f, eaves + 4f, d + 2f), LanroNoelKit.V(10f, eaves + 2f, d - 6f),
                LanroNoelKit.V(-12f, eaves, d + 8f),
            };
        }

        private static SpaceRtsVec3[] WrightsYard(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Yard(m, hw, hd);
            // The fence uses bayW = hw − 3 and bayD = hd − 8 as half-extents, so it grows with the
            // footprint. The shed, wheel and bench inside keep fixed coordinates.
            float bayW = hw - 3f, bayD = hd - 8f;
            SpaceRtsMaterial upright = LanroNoelKit.M(2, -1);
            SpaceRtsMaterial rail = LanroNoelKit.M(2, 1);
            // A fenced yard, with a gap left in the front fence for the gate.
            for (int i = 0; i <= 6; i++)
            {
                // Seven posts run along the back and front at sixths of the width; the front skips
                // i = 3, the middle post, for the gate. The side loop below adds only the five
                // inner posts, since the corners are already placed.
                float x = -bayW + 2f * bayW * i / 6f;
                LanroNoelKit.Beam(m, LanroNoelKit.V(x, 0f, -bayD), LanroNoelKit.V(x, 5f, -bayD), 1f, 1f, upright);
                if (i != 3) LanroNoelKit.Beam(m, LanroNoelKit.V(x, 0f, bayD), LanroNoelKit.V(x, 5f, bayD), 1f, 1f, upright);
            }
            for (int i = 1; i < 6; i++)
            {
                float z = -bayD + 2f * bayD * i / 6f;
                LanroNoelKit.Beam(m, LanroNoelKit.V(-bayW, 0f, z), LanroNoelKit.V(-bayW, 5f, z), 1f, 1f, upright);
                LanroNoelKit.Beam(m, LanroNoelKit.V(bayW, 0f, z), LanroNoelKit.V(bayW, 5f, z), 1f, 1f, upright);
            }
            for (int lvl = 0; lvl < 2; lvl++)
            {
                float y = 2f + lvl * 2.2f;
                LanroNoelKit.Beam(m, LanroNoelKit.V(-bayW, y, -bayD), LanroNoelKit.V(bayW, y, -bayD), 0.7f, 0.7f, rail);
                LanroNoelKit.Beam(m, LanroNoelKit.V(-bayW, y, -bayD), LanroNoelKit.V(-bayW, y, bayD), 0.7f, 0.7f, rail);
                LanroNoelKit.Beam(m, LanroNoelKit.V(bayW, y, -bayD), LanroNoelKit.V(bayW, y, bayD), 0.7f, 0.7f, rail);
                // The front rails end at ±0.3 bayW, just past the posts at ±bayW / 3, leaving the
                // gate open. The other three sides have continuous rails at heights 2 and 4.2.
                LanroNoelKit.Beam(m, LanroNoelKit.V(-bayW, y, bayD), LanroNoelKit.V(-bayW * 0.3f, y, bayD), 0.7f, 0.7f, rail);
                LanroNoelKit.Beam(m, LanroNoelKit.V(bayW * 0.3f, y, bayD), LanroNoelKit.V(bayW, y, bayD), 0.7f, 0.7f, rail);
            }
            // A shed: a back wall and two front posts.
            float eaveX0 = -bayW + 2f, eaveX1 = 6f, gz = -bayD + 1.5f, backZ = -bayD + 15f;
            // The shed's tall wall stands at gz, 1.5 inside the back fence, 13 high. Its two posts
            // stand at backZ, 15 further forward and 9.5 high, so the roof slopes from 13.6 at the
            // wall to 9 just past the posts.
            m.AddBox(LanroNoelKit.V((eaveX0 + eaveX1) * 0.5f, 6.5f, gz), LanroNoelKit.V(eaveX1 - eaveX0, 13f, 1.2f), LanroNoelKit.M(2, 0));
            LanroNoelKit.Beam(m, LanroNoelKit.V(eaveX0, 0f, backZ), LanroNoelKit.V(eaveX0, 9.5f, backZ), 1.2f, 1.2f, upright);
            LanroNoelKit.Beam(m, LanroNoelKit.V(eaveX1, 0f, backZ), LanroNoelKit.V(eaveX1, 9.5f, backZ), 1.2f, 1.2f, upright);
            // The shed roof, snow along its high edge, and the lintel.
            LanroNoelKit.Fin(m, LanroNoelKit.M(17, 0), LanroNoelKit.V(eaveX0 - 1f, 13.6f, gz - 1f),
                LanroNoelKit.V(eaveX1 + 1f, 13.6f, gz - 1f), LanroNoelKit.V(eaveX1 + 1f, 9f, backZ + 2f),
                LanroNoelKit.V(eaveX0 - 1f, 9f, backZ + 2f));
            // The snow strip lies 0.3 above the roof and covers its upper 7.5 in z.
            LanroNoelKit.Fin(m, LanroNoelKit.M(3, -1), LanroNoelKit.V(eaveX0 - 1f, 13.9f, gz - 1f),
                LanroNoelKit.V(eaveX1 + 1f, 13.9f, gz - 1f), LanroNoelKit.V(eaveX1 + 1f, 11.6f, gz + 7.5f),
                LanroNoelKit.V(eaveX0 - 1f, 11.6f, gz + 7.5f));
            m.AddBox(LanroNoelKit.V((eaveX0 + eaveX1) * 0.5f, 9.6f, backZ + 2.2f),
                LanroNoelKit.V(eaveX1 - eaveX0 + 2f, 1.2f, 0.6f), LanroNoelKit.M(7, 0));
            // A half-built wheel, staves leaning on the wall, and a workbench.
            SpaceRtsVec3 crate = LanroNoelKit.V(-6f, 5.2f, gz + 6f);
            // A wheel of radius 4.4 stands in the x-y plane at crate. Segments 6 and 7 are
            // skipped, so three quarters of the rim is built, with spokes only from even segments
            // 0, 2 and 4.
            for (int seg = 0; seg < 8; seg++)
            {
                if (seg == 6 || seg == 7) continue;
                double a0 = seg * Math.PI / 4.0, a1 = (seg + 1) * Math.PI / 4.0;
                LanroNoelKit.Beam(m, crate + LanroNoelKit.V((float)Math.Sin(a0) * 4.4f, (float)Math.Cos(a0) * 4.4f, 0f),
                    crate + LanroNoelKit.V((float)Math.Sin(a1) * 4.4f, (float)Math.Cos(a1) * 4.4f, 0f), 0.9f, 1f, LanroNoelKit.M(2, 3));
                if ((seg & 1) == 0)
                    LanroNoelKit.Beam(m, crate, crate + LanroNoelKit.V((float)Math.Sin(a0) * 4.2f, (float)Math.Cos(a0) * 4.2f, 0f),
                        0.5f, 0.5f, LanroNoelKit.M(2, 2));
            }
            m.AddBox(crate, LanroNoelKit.V(1.6f, 1.6f, 1.6f), LanroNoelKit.M(2, -2));
            // Three staves lean from the ground near the shed wall up to 12, spaced 1.6 apart.
            for (int i = 0; i < 3; i++)
            {
                float x = 0.5f + i * 1.6f;
                LanroNoelKit.Rod(m, LanroNoelKit.V(x, 0.3f, gz + 2.6f), LanroNoelKit.V(x + 0.6f, 12f, gz + 0.9f), 0.3f, 0.25f, 5, LanroNoelKit.M(2, 4));
            }
            // The bench top is 9 × 1 × 3.6 at height 3.6 on two legs 7.2 apart, with a small tool
            // box on it.
            m.AddBox(LanroNoelKit.V(4f, 3.6f, 4f), LanroNoelKit.V(9f, 1f, 3.6f), LanroNoelKit.M(2, 1));
            for (int s = -1; s <= 1; s += 2)
                m.AddBox(LanroNoelKit.V(4f + s * 3.6f, 1.6f, 4f), LanroNoelKit.V(1f, 3.2f, 3f), LanroNoelKit.M(2, -2));
            m.AddBox(LanroNoelKit.V(5.6f, 4.4f, 4.2f), LanroNoelKit.V(2.4f, 0.6f, 0.9f), LanroNoelKit.M(1, 5));
            // Three rows (six logs) near the front fence, running along z.
            LogPile(m, 13f, 0f, bayD - 8f, 3);
            // This flag stands on the front-left corner post, whose top is at 5.
            Flag(m, LanroNoelKit.V(-bayW + 1f, 5f, bayD), 15f, 6f, 4.5f, idle, 1f);
            return new[]
            {
                LanroNoelKit.V(-6f, 10f, gz + 6f), LanroNoelKit.V(10f, 3f, 6f),
                LanroNoelKit.V(-14f, 4f, 10f),
            };
        }

        private static void LogPile(SpaceRtsMesh m, float cx, float y0, float cz, int rows)
        {
            float r = 1.3f; // log radius
            for (int row = 0; row < rows; row++)
            {
                // Rows shrink by one log going up, so rows = 3 gives 3 + 2 + 1 = 6 logs. Logs in a
                // row are 2.05 r apart and centred on cx. Each row rises 1.75 r, less than the 2 r
                // diameter, so upper logs settle into the gaps. With r 1.3 the bottom row sits at
                // x offsets −2.665, 0 and 2.665, height 1.3; row 1 at ±1.33, height 3.575.
                int count = rows - row;
                for (int i = 0; i < count; i++)
                {
                    float x = cx + (i - (count - 1) * 0.5f) * r * 2.05f;
                    float cy = y0 + r + row * r * 1.75f;
                    // Every log is 12 long along z, centred on cz, with a second material passed
                    // for its ends. Shade alternates in a checker by i + row.
                    LanroNoelKit.Rod(m, LanroNoelKit.V(x, cy, cz - 6f), LanroNoelKit.V(x, cy, cz + 6f),
                        r, r, 6, LanroNoelKit.M(2, (i + row) % 2 == 0 ? 0 : -1), LanroNoelKit.Flat(18, 1));
                }
            }
        }

        private static SpaceRtsVec3[] Sawpit(SpaceRtsMesh m, int idle, float hw, float hd)
        {
            Yard(m, hw, hd);
            // halfB is the half-width between the posts. The tall back posts stand at bench (z
            // −9), 13 high, and the front ones at pitZ (z 7), 10 high, which sets the roof's
            // slope.
            float halfB = 10f;
            float bench = -9f, pitZ = 7f;
            SpaceRtsMaterial post = LanroNoelKit.M(2, -1);
            // The dark pit with a rail on each side.
            m.AddBox(LanroNoelKit.V(-1f, 0.75f, -1f), LanroNoelKit.V(15f, 0.2f, 7f), LanroNoelKit.Lit(0, -9));
            // The pit box spans z −4.5 to 2.5; the two rails lie along its long edges at z 2.7 and
            // −4.7.
            m.AddBox(LanroNoelKit.V(-1f, 0.9f, 2.7f), LanroNoelKit.V(16f, 0.5f, 1f), LanroNoelKit.M(2, 0));
            m.AddBox(LanroNoelKit.V(-1f, 0.9f, -4.7f), LanroNoelKit.V(16f, 0.5f, 1f), LanroNoelKit.M(2, 0));
            for (int s = -1; s <= 1; s += 2)
            {
                LanroNoelKit.Beam(m, LanroNoelKit.V(s * halfB, 0f, bench), LanroNoelKit.V(s * halfB, 13f, bench), 1.2f, 1.2f, post);
                LanroNoelKit.Beam(m, LanroNoelKit.V(s * halfB, 0f, pitZ), LanroNoelKit.V(s * halfB, 10f, pitZ), 1.2f, 1.2f, post);
            }
            // The sloping roof over bench and pit.
            LanroNoelKit.Fin(m, LanroNoelKit.M(17, 0), LanroNoelKit.V(-halfB - 1.5f, 13.6f, bench - 1.5f),
                LanroNoelKit.V(halfB + 1.5f, 13.6f, bench - 1.5f), LanroNoelKit.V(halfB + 1.5f, 9.6f, pitZ + 1.5f),
                LanroNoelKit.V(-halfB - 1.5f, 9.6f, pitZ + 1.5f));
            // Snow along the roof's high edge, and the lintel.
            LanroNoelKit.Fin(m, LanroNoelKit.M(3, -1), LanroNoelKit.V(-halfB - 1.5f, 13.9f, bench - 1.5f),
                LanroNoelKit.V(halfB + 1.5f, 13.9f, bench - 1.5f), LanroNoelKit.V(halfB + 1.5f, 12f, bench + 6f),
                LanroNoelKit.V(-halfB - 1.5f, 12f, bench + 6f));
            m.AddBox(LanroNoelKit.V(0, 9.9f, pitZ + 1.7f), LanroNoelKit.V(2 * halfB + 3f, 1.1f, 0.6f), LanroNoelKit.M(7, 0));
            // Trestles with a log across them, the saw moving with the idle frame.
            for (int s = -1; s <= 1; s += 2)
            {
                // Each trestle is two beams from feet 5.6 apart in z, meeting at (±5, 4.2, −1),
                // right under the log at 4.8.
                LanroNoelKit.Beam(m, LanroNoelKit.V(s * 5f, 0.5f, -3.8f), LanroNoelKit.V(s * 5f, 4.2f, -1f), 0.7f, 0.7f, post);
                LanroNoelKit.Beam(m, LanroNoelKit.V(s * 5f, 0.5f, 1.8f), LanroNoelKit.V(s * 5f, 4.2f, -1f), 0.7f, 0.7f, post);
            }
            LanroNoelKit.Rod(m, LanroNoelKit.V(-8f, 4.8f, -1f), LanroNoelKit.V(8f, 4.8f, -1f),
                1.4f, 1.4f, 6, LanroNoelKit.M(2, 0), LanroNoelKit.Flat(18, 1));
            // The saw blade and its handle move together on odd idle frames, 0.8 toward +x and 1.2
            // down. For a building that is not complete, idle is 0 and the saw stays up.
            m.AddBox(LanroNoelKit.V(1.5f + (idle & 1) * 0.8f, 5.6f - (idle & 1) * 1.2f, -1f),
                LanroNoelKit.V(0.4f, 9.6f, 2f), LanroNoelKit.M(1, 5));
            m.AddBox(LanroNoelKit.V(1.5f + (idle & 1) * 0.8f, 10.6f - (idle & 1) * 1.2f, -1f),
                LanroNoelKit.V(0.6f, 0.7f, 3.4f), LanroNoelKit.M(2, 2));
            // Logs stacked beside the pit.
            m.PushTransform(SpaceRtsXform.Translate(-halfB + 1f, 0f, pitZ + 5.5f));
            LogPile(m, 0f, 0f, 0f, 2);
            m.PopTransform();
            // A heap of sawdust.
            LanroNoelKit.Ellipsoid(m, LanroNoelKit.V(6f, 0.6f, pitZ + 5f), 3.2f, 1.6f, 2.6f, 0f, 6, 2, LanroNoelKit.M(18, 2), LanroNoelKit.M(18, 2));
            // This flag stands by the pit's front right, streaming toward −x.
            Flag(m, LanroNoelKit.V(halfB + 2.5f, 0.6f, pitZ + 4f), 15f, 5.5f, 4.2f, idle, -1f);
            return new[]
            {
                LanroNoelKit.V(-4f, 12f, -2f), LanroNoelKit.V(5f, 5f, 3f),
            };
        }

        private static SpaceRtsVec3[] BeaconTower(SpaceRtsMesh m, int idle, int attack, float hw, float hd)
        {
            Yard(m, hw, hd);
            // The shaft tapers from 15 × 19 to 11 × 14 over 0.6 to 34 in six courses (33.4 / 5.6
            // rounds to 6). A 1.6-thick parapet then flares back out from 13 × 16 to 14 × 17.
            // Merlons places 3 on each x row and 2 inner on each side, 10 in all.
            float shaftH = 34f;
            float gz = -1f;
            Courses(m, 0, gz, 15f, 19f, 11f, 14f, 0.6f, shaftH, 5.6f, LanroNoelKit.M(1, 1));
            m.AddTaperedBox(0, shaftH, gz, 13f, 16f, 14f, 17f, 1.6f, 0f, LanroNoelKit.M(1, 2), LanroNoelKit.M(3, 0));
            Merlons(m, 0, gz, 14f, 17f, shaftH + 1.6f, 2.4f, 3f);
            SpaceRtsVec3 c = LanroNoelKit.V(0, shaftH + 1.6f, gz);
            // c is the centre of the parapet top; a short post there carries the basket.
            m.AddPrism(c, 1f, 0.8f, 2.4f, 6, 0f, LanroNoelKit.M(1, -6), LanroNoelKit.M(1, -6));
            // The fire basket: six iron bars flaring out from its foot.
            for (int k = 0; k < 6; k++)
            {
                // Six bars at 60-degree steps, each from radius 1.6 at 2.4 above c out to radius 3
                // at 6.4 above, so they flare outward.
                double a = k * Math.PI / 3.0;
                SpaceRtsVec3 gnd = c + LanroNoelKit.V((float)Math.Sin(a) * 1.6f, 2.4f, (float)Math.Cos(a) * 1.6f);
                SpaceRtsVec3 headAt = c + LanroNoelKit.V((float)Math.Sin(a) * 3f, 6.4f, (float)Math.Cos(a) * 3f);
                LanroNoelKit.Beam(m, gnd, headAt, 0.5f, 0.5f, LanroNoelKit.M(1, -8));
            }
            m.AddPrism(c + LanroNoelKit.V(0f, 2.4f, 0f), 1.8f, 2.8f, 1f, 6, 0f, LanroNoelKit.M(1, -7), LanroNoelKit.M(0, 2));
            // attack is the frame index in the Attack state and −1 otherwise. Frame 0 scales the
            // flames by 1.6, frame 1 by 1.2, and any other value by 1. The middle flame scales in
            // all three axes; the two side flames grow only in height.
            float flare = attack == 1 ? 1.2f : attack == 0 ? 1.6f : 1f;
            // The flames, taller while the beacon signals.
            m.AddPyramid(c + LanroNoelKit.V(0f, 3.4f, 0f),
                LanroNoelKit.V(4.2f * flare, 6.5f * flare, 3.6f * flare), LanroNoelKit.Lit(14, -2));
            m.AddPyramid(c + LanroNoelKit.V(1.4f, 3.4f, 0.6f),
                LanroNoelKit.V(2.6f, 4.4f * flare, 2.4f), LanroNoelKit.Lit(14, -4));
            m.AddPyramid(c + LanroNoelKit.V(-1.3f, 3.4f, -0.5f),
                LanroNoelKit.V(2.4f, 3.8f * flare, 2.2f), LanroNoelKit.Lit(14, -1));

            // A banner down the front under its rod, the door and an arrow slit.
            float front = gz + 9.4f;
            // front is 9.4 ahead of the shaft centre. The banner, its rod, the door and the slit
            // are all placed from it.
            m.AddBox(LanroNoelKit.V(0, 21f, front - 0.4f), LanroNoelKit.V(4.6f, 16f, 0.8f), LanroNoelKit.M(7, 0));
            m.AddBox(LanroNoelKit.V(0, 29.4f, front - 0.2f), LanroNoelKit.V(5.6f, 1f, 1.2f), LanroNoelKit.M(2, 0));
            m.AddBox(LanroNoelKit.V(0, 4.6f, front + 0.2f), LanroNoelKit.V(4.6f, 8.4f, 0.8f), LanroNoelKit.M(2, -2));
            m.AddBox(LanroNoelKit.V(-4.2f, 14f, front - 0.6f), LanroNoelKit.V(1f, 3.6f, 0.6f), Shadowed);
            // Two crack points for the burning overlay, one high on the shaft and one lower at the
            // front.
            return new[] { LanroNoelKit.V(-4f, shaftH - 6f, gz + 4f), LanroNoelKit.V(4f, 12f, gz + 6f) };
        }

        /// <summary>
        /// These four materials are shared by every Figure: hose for the legs, boots, belt and
        /// gloves.
        /// </summary>
        private static readonly SpaceRtsMaterial Hose = LanroNoelKit.M(16, -3);
        private static readonly SpaceRtsMaterial Boot = LanroNoelKit.M(2, -3);
        private static readonly SpaceRtsMaterial Belt = LanroNoelKit.M(2, -4);
        private static readonly SpaceRtsMaterial Glove = LanroNoelKit.M(2, -1);
        /// <summary>
        /// Shadowed fills the openings: face boxes under headgear, helm slits, windows and arrow
        /// slits.
        /// </summary>
        private static readonly SpaceRtsMaterial Shadowed = LanroNoelKit.Lit(0, -12);
    }
}
