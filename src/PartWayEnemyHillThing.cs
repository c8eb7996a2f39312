using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The HILL THING. A shoulderless dome of packed earth that advances on two
    /// over-sized fists, dragging them through the dirt as it shuffles forward.
    /// It has no neck: a small, squashed skull sits low on the front of the dome.
    /// </summary>
    public static class PartWayEnemyHillThing
    {
        public const string Id = "hillthing";

        // Height of the body pivot above the ground.
        public const float HipY = 0.40f;
        /// <summary>
        /// Equal to the lengths of the draw and coil keys (2 + 3) that come before the release key
        /// in the attack clip, so keep the two in step.
        /// </summary>
        public const int ReleaseTick = 5;

        // A fist's resting height, below the hip, so even level the knuckles
        // are on the ground. Its depth runs from a little behind to a little
        // ahead of the hand.
        const float KnuckleY = -0.86f;
        const float KnuckleZ0 = 0.40f;  // held slightly behind
        const float KnuckleZ1 = 0.60f;  // reached slightly out front

        public static PartWayEnemyModel Create(PartWayPalette pal)
            => new Builder(pal).Build();

        private sealed class Spec
        {
            public float Dy, Dz;
            public float Pitch, Roll;
            public float HeadPitch = 4f, HeadYaw, HeadRoll;
            public float HeadDy, HeadDz;
            public float ArmL, ArmR;            // shoulder sweep, degrees
            public float SplayL, SplayR;        // shoulder splay outward, degrees
            public float ArmDyL, ArmDyR;        // lift the shoulder off the plant
            public bool PlantL = true, PlantR = true;
            public bool Settle;                 // settle the rig onto the ground
            public bool Slumped;
            /// <summary>
            /// Every field is a value type, so the shallow clone is an independent copy that can be
            /// edited without changing its source.
            /// </summary>
            public Spec Copy() => (Spec)MemberwiseClone();
        }

        private sealed class Builder
        {
            private readonly PartWayPalette pal;
            int body, slump, head, armL, armR, muzzle;
            readonly Shooter98Model model = new Shooter98Model();

            public Builder(PartWayPalette pal) { this.pal = pal; }

            public PartWayEnemyModel Build()
            {
                BuildModel();
                var e = new PartWayEnemyModel { Id = Id, Model = model, MuzzlePart = muzzle, ReleaseTick = ReleaseTick };
                BuildClips(e);
                float h, b;
                // The clips must exist before heights can be measured. Height is taken from the
                // first idle pose, and the bottom value is discarded.
                PartWayEnemyRig.Extent(model, e.Clip(PartWayEnemyAnim.Idle).PoseAtTick(0), out b, out h);
                e.Height = h;
                var d = e.Clip(PartWayEnemyAnim.Death);
                // WreckHeight comes from the death clip's final tick, the rest pose with the slump
                // shown.
                PartWayEnemyRig.Extent(model, d.PoseAtTick(d.TickCount), out b, out h);
                e.WreckHeight = h;
                return e;
            }

            // A faceted solid of revolution from (radius, height, depth offset)
            // rings. A ring of radius zero is an apex: all its segments share one
            // vertex and the band next to it is drawn as a fan of triangles.
            // sx and sz scale the rings across and in depth.
            static void Mound(Shooter98Mesh m, float[] rings, int sides, float rotDeg,
                              Func<int, int, byte> colour, float sx, float sz)
            {
                // rings must hold whole triples. Nine triples give nine rings and eight bands.
                int n = rings.Length / 3;
                int[,] v = new int[n, sides];
                // Face directions are measured from this centre height, halfway between the first
                // and last ring: 0.25 for the dome (−0.40 and 0.90).
                float cy = 0.5f * (rings[1] + rings[rings.Length - 2]);
                for (int i = 0; i < n; i++)
                    for (int seg = 0; seg < sides; seg++)
                    {
                        double a = (seg * 360.0 / sides + rotDeg) * Math.PI / 180.0;
                        float r = rings[i * 3], y = rings[i * 3 + 1], zo = rings[i * 3 + 2];
                        // Shared vertex for every segment on an apex ring — a fan-closed
                        // base or crown must not split across coincident points.
                        v[i, seg] = r <= 0f && seg > 0 ? v[i, 0]
                                  : m.Vertex((float)(Math.Sin(a) * r * sx), y, zo + (float)(Math.Cos(a) * r * sz));
                    }
                for (int i = 0; i + 1 < n; i++)
                {
                    bool bottom = rings[i * 3] <= 0f, top = rings[(i + 1) * 3] <= 0f;
                    for (int seg = 0; seg < sides; seg++)
                    {
                        // Wraps the last segment back to the first, closing the ring.
                        int s1 = (seg + 1) % sides;
                        // Outward direction of each band, measured from the mound's
                        // mid height, so every face winds outward.
                        double sa = ((seg + 0.5) * 360.0 / sides + rotDeg) * Math.PI / 180.0;
                        // Clamped above zero so a band touching an apex still leans outward. For
                        // the dome's base band, radius 0.35 and height −0.40 give a direction
                        // pointing out and 0.65 down.
                        float sr = Math.Max(0.5f * (rings[i * 3] + rings[(i + 1) * 3]), 0.01f);
                        float sm = 0.5f * (rings[i * 3 + 1] + rings[(i + 1) * 3 + 1]);
                        var sn = new Dunk98Vec3((float)(Math.Sin(sa) * sr * sx), sm - cy,
                                                   (float)(Math.Cos(sa) * sr * sz));
                        // Colour is chosen per band i (0 to n − 2) and per segment.
                        byte col = colour(i, seg);
                        // Cap at whichever end is apex — the belly underneath or the
                        // crown on top.
                        if (bottom) m.TriFacing(v[i, 0], v[i + 1, seg], v[i + 1, s1], col, sn);
                        else if (top) m.TriFacing(v[i, seg], v[i, s1], v[i + 1, 0], col, sn);
                        else m.Quad(v[i + 1, seg], v[i + 1, s1], v[i, s1], v[i, seg], col, sn);
                    }
                }
            }

            // A loft between two axis-aligned rectangles, `a` and `b`, each given
            // by its half-width and half-depth.
            static void Beam(Shooter98Mesh m, Dunk98Vec3 a, float ax, float az,
                             Dunk98Vec3 b, float bx, float bz,
                             byte side, byte front, byte back, byte top, byte bottom)
            {
                int a0 = m.Vertex(a.X - ax, a.Y, a.Z - az), a1 = m.Vertex(a.X + ax, a.Y, a.Z - az);
                int a2 = m.Vertex(a.X + ax, a.Y, a.Z + az), a3 = m.Vertex(a.X - ax, a.Y, a.Z + az);
                int b0 = m.Vertex(b.X - bx, b.Y, b.Z - bz), b1 = m.Vertex(b.X + bx, b.Y, b.Z - bz);
                int b2 = m.Vertex(b.X + bx, b.Y, b.Z + bz), b3 = m.Vertex(b.X - bx, b.Y, b.Z + bz);
                // Each face's outward direction: a0..a3 are the upper rectangle,
                // b0..b3 the lower.
                float rise = a.Y - b.Y;
                // These directions hold only while a is above b (rise > 0). With b higher, every
                // side face would be marked as facing inward.
                var right = new Dunk98Vec3(rise, b.X + bx - (a.X + ax), 0f);
                var left = new Dunk98Vec3(-rise, a.X - ax - (b.X - bx), 0f);
                var nose = new Dunk98Vec3(0f, b.Z + bz - (a.Z + az), rise);
                var tail = new Dunk98Vec3(0f, a.Z - az - (b.Z - bz), -rise);
                m.Quad(a1, a2, b2, b1, side, right);
                m.Quad(a3, a0, b0, b3, side, left);
                m.Quad(a2, a3, b3, b2, front, nose);
                m.Quad(a0, a1, b1, b0, back, tail);
                m.Quad(a0, a1, a2, a3, top, new Dunk98Vec3(0f, 1f, 0f));
                m.Quad(b0, b1, b2, b3, bottom, new Dunk98Vec3(0f, -1f, 0f));
            }

            private void BuildModel()
            {
                var p = pal;

                // ---- Body: the dome, crest at 0.90 above the hub ----
                var dome = new Shooter98Mesh();
                // Eight facets, narrowing as it rises, rotated 22.5° so a face
                // rather than a seam points ahead, and stretched wide and shallow.
                var domeRings = new[]
                {
                    0f, -0.40f, -0.06f,
                    0.70f, -0.40f, -0.06f,
                    0.72f, -0.30f, -0.06f,
                    0.58f, 0.04f, -0.10f,
                    0.44f, 0.34f, -0.16f,
                    0.32f, 0.58f, -0.22f,
                    0.20f, 0.76f, -0.27f,
                    0.09f, 0.88f, -0.30f,
                    0f, 0.90f, -0.30f,
                };
                // The under-brim in alternating shades, a scatter of lighter facets
                // above it, the sides and the crest in alternating pairs.
                Mound(dome, domeRings, 8, 22.5f, (i, seg) =>
                    (i <= 1) ? ((seg & 1) == 0 ? p.Br(4) : p.Br(5)) // under-brim
                  : (seg * 5 + i * 3) % 7 == 0 ? p.Br(4)
                  : (i < 6) ? ((seg & 1) == 0 ? p.Br(1) : p.Br(2))
                  : ((seg & 1) == 0 ? p.Br(2) : p.Br(3)), 1.22f, 0.92f); // the crest

                // Stones set into the back of the dome.
                float[][] scat = { new[] { 0.70f, -0.47f }, new[] { 0.45f, -0.55f }, new[] { 0.20f, -0.61f } };
                for (int i = 0; i < scat.Length; i++)
                {
                    float sc = 0.05f + i * 0.012f;
                    // Each stone spans ±sc across, with sc growing 0.05, 0.062, 0.074 from the
                    // first.
                    PartWayEnemyRig.Box(dome, -sc, scat[i][0] - 0.08f, scat[i][1] - 0.10f,
                                        sc, scat[i][0] + 0.07f, scat[i][1] + 0.06f,
                                        p.Br(3), p.Br(4), p.Br(2), p.Br(6), p.Br(4), p.Br(5));
                }

                // Two blocks on the crest. Part of the body, not the slump, so they
                // are gone once it collapses.
                PartWayEnemyRig.Box(dome, -0.13f, 0.80f, -0.38f, 0.01f, 0.98f, -0.22f, p.Br(3), p.Br(4), p.Br(2), p.Br(6), p.Br(3), p.Br(5));
                PartWayEnemyRig.Box(dome, 0.05f, 0.76f, -0.22f, 0.16f, 0.90f, -0.08f, p.Br(3), p.Br(4), p.Br(2), p.Br(6), p.Br(3), p.Br(5));

                // The dome's lowest ring is at −0.40, so with the hub at HipY its base rests on
                // the ground. The slump's base ring uses the same −0.40.
                body = model.AddPart("Body", -1, 0f, HipY, 0f, dome.Finish());

                // ---- Slump: the collapsed dome ----
                var mess = new Shooter98Mesh();
                // Shown in place of the dome once it has fallen: lower, wider and
                // flatter, with the same eight facets.
                var messRings = new[]
                {
                    0f, -0.40f, -0.10f,
                    0.78f, -0.40f, -0.10f,
                    0.80f, -0.31f, -0.10f,
                    0.62f, -0.11f, -0.14f,
                    0.38f, 0.05f, -0.18f,
                    0.16f, 0.14f, -0.22f,
                    0f, 0.18f, -0.24f,
                };
                // Bands 0 and 1, the base fan and the brim, take the darker under-brim shades.
                Mound(mess, messRings, 8, 22.5f, (i, seg) =>
                    (i <= 1) ? ((seg & 1) == 0 ? p.Br(5) : p.Br(6))
                           : ((seg & 1) == 0 ? p.Br(3) : p.Br(4)), 1.15f, 0.95f);
                slump = model.AddPart("Slump", body, 0f, 0f, 0f, mess.Finish());

                // ---- Head: no neck at all, a squashed ten-sided ball ----
                var skull = new Shooter98Mesh();
                PartWayEnemyRig.Ball(skull, 0f, 0f, 0f, 0.28f, 5, 10, 0f, (i, seg) =>
                {
                    if ((seg * 7 + i * 3) % 9 == 0 && i > 1) return p.O(5);
                    switch (i)
                    {
                        case 0: return p.O(5); case 1: return p.O(4);
                        case 2: return p.O(4); default: return p.O(3);
                    }
                }, 1f, 0.88f, 1f);
                // The two eyes.
                var hollow = new Dunk98Vec3(0f, 0f, 0f);
                // 0.2688 and 0.252 are 0.96 and 0.90 of the skull's 0.28 radius.
                PartWayEnemyRig.Spot(skull, hollow, 0.2688f, -24f, 16f, 0.035f, 0.045f, p.Br(7));
                PartWayEnemyRig.Spot(skull, hollow, 0.2688f, 24f, 16f, 0.035f, 0.045f, p.Br(7));
                // A single mark on the centre line of the face.
                var frame = new Dunk98Vec3(0f, 0f, 0f);
                PartWayEnemyRig.Spot(skull, frame, 0.252f, 0f, -24f, 0.04f, 0.04f, p.O(7));
                head = model.AddPart("Head", body, 0f, 0.44f, 0.30f, skull.Finish());
                // The muzzle has no mesh. As a child of the head, it follows every head pitch, yaw
                // and offset.
                muzzle = model.AddPart("Muzzle", head, 0f, -0.07f, 0.32f, null);

                // ---- The arms: shoulder to elbow, elbow to hand, then the fist ----
                for (int side = 0; side < 2; side++)
                {
                    float x = side == 0 ? -1f : 1f;
                    var arm = new Shooter98Mesh();
                    var sh = new Dunk98Vec3(0f, 0.04f, 0f);
                    var el = new Dunk98Vec3(x * 0.16f, -0.36f, 0.14f);
                    var h = new Dunk98Vec3(x * 0.04f, -0.74f, 0.46f);
                    Beam(arm, sh, 0.10f, 0.11f, el, 0.08f, 0.08f, p.O(4), p.O(3), p.O(5), p.O(3), p.O(5));
                    Beam(arm, el, 0.09f, 0.09f, h, 0.11f, 0.10f, x > 0 ? p.O(4) : p.O(5), p.O(3), p.O(5), p.O(4), p.O(5));
                    // The fist, its underside on the ground when the arm hangs level.
                    PartWayEnemyRig.Box(arm, x * 0.03f - 0.10f, KnuckleY, KnuckleZ0,
                                        x * 0.03f + 0.10f, -0.72f, KnuckleZ1,
                                        p.O(5), p.O(6), p.O(5), p.Br(7), p.O(6), p.O(6));
                    // The shoulder sits 0.46 above the hub, and the hub is HipY 0.40 above the
                    // ground, so 0.40 + 0.46 − 0.86 puts the fist's underside exactly at ground
                    // level. Changing HipY, this 0.46 or KnuckleY breaks that.
                    int ai = model.AddPart(side == 0 ? "ArmL" : "ArmR", body, x * 0.52f, 0.46f, 0.06f, arm.Finish());
                    if (side == 0) armL = ai; else armR = ai;
                }
            }

            // How far a fist must be raised so its lowest knuckle edge stays on
            // the ground at a given shoulder pitch.
            static float Plant(float pitch)
            {
                // Rotates the fist's two bottom edges (y = KnuckleY, z = KnuckleZ0 and KnuckleZ1)
                // by the pitch as y' = c·y − s·z, then returns how far the lower edge must move to
                // get back to KnuckleY. At 0° it returns 0. At 12° the front edge drops to about
                // −0.966, giving +0.106. At −26° the rear edge is lowest at about −0.598, giving
                // −0.262, so the fist is lowered. Only pitch is counted, not splay.
                double r = pitch * Math.PI / 180.0;
                float c = (float)Math.Cos(r), si = (float)Math.Sin(r);
                float lowest = Math.Min(c * KnuckleY - si * KnuckleZ0, c * KnuckleY - si * KnuckleZ1);
                return KnuckleY - lowest;
            }

            private Shooter98Pose Pose(Spec s)
            {
                var p = model.NewPose();
                p.Set(body, s.Pitch, 0, s.Roll).Offset(body, 0, s.Dy, s.Dz);
                p.Set(head, s.HeadPitch, s.HeadYaw, s.HeadRoll).Offset(head, 0, s.HeadDy, s.HeadDz);
                // The left splay is negated, so a positive splay opens both arms outward as mirror
                // images. The plant lift is added to ArmDy only while that fist is planted; a
                // lifted fist uses ArmDy alone.
                p.Set(armL, s.ArmL, 0, -s.SplayL).Offset(armL, 0, s.ArmDyL + (s.PlantL ? Plant(s.ArmL) : 0f), 0);
                p.Set(armR, s.ArmR, 0, s.SplayR).Offset(armR, 0, s.ArmDyR + (s.PlantR ? Plant(s.ArmR) : 0f), 0);
                // Exactly one of the dome and the slump is visible in any pose.
                p.Hide(body, s.Slumped).Hide(slump, !s.Slumped);
                // Settle runs last, after every rotation, offset and hide has been set on the
                // pose.
                if (s.Settle) PartWayEnemyRig.Settle(model, p, body);
                return p;
            }

            private void BuildClips(PartWayEnemyModel d)
            {
                // ---- IDLE: it squats upright, nods, looks either way ----
                var idle = new Spec();
                // P0 is the unsettled idle pose. Attack and pain end on it, so they finish on
                // idle's first frame.
                var P0 = Pose(idle);
                var noddy = idle.Copy(); noddy.Pitch = 2f; noddy.HeadPitch = 10f; noddy.Settle = true;
                var lookE = idle.Copy(); lookE.HeadRoll = 12f; lookE.HeadYaw = -16f; lookE.ArmL = -8f;
                var lookW = idle.Copy(); lookW.HeadYaw = 20f; lookW.HeadRoll = -4f; lookW.ArmR = 6f;
                d.Clips[(int)PartWayEnemyAnim.Idle] = new Shooter98Clip("Idle", true)
                    .Key(P0, 8).Key(Pose(noddy), 5).Key(P0, 4).Key(Pose(lookE), 6).Key(P0, 3).Key(Pose(lookW), 4);

                // ---- WALK: one fist lifts and swings forward while the other
                // stays planted, then they swap. The body rocks from side to side.
                var start = idle.Copy(); start.ArmR = -26f; start.PlantR = false; start.ArmDyR = 0.07f;
                start.ArmL = 12f; start.Roll = 3f; start.Pitch = 4f; start.HeadPitch = 2f; start.HeadRoll = -3f; start.Settle = true;
                var mid = idle.Copy(); mid.ArmL = 2f; mid.ArmR = -6f; mid.Pitch = 7f; mid.Dz = 0.05f; mid.HeadPitch = -2f; mid.Settle = true;
                // swap starts from start, so the right arm's lift must be undone here (PlantR back
                // to true, ArmDyR back to 0), or both fists would stay off the ground.
                var swap = start.Copy(); swap.ArmL = -26f; swap.PlantL = false; swap.ArmDyL = 0.07f;
                swap.ArmR = 12f; swap.PlantR = true; swap.ArmDyR = 0f;
                swap.Roll = -3f; swap.HeadRoll = 3f;
                var mid2 = mid.Copy(); mid2.ArmL = -6f; mid2.ArmR = 2f;
                d.Clips[(int)PartWayEnemyAnim.Walk] = new Shooter98Clip("Walk", true)
                    .Key(Pose(start), 2).Key(Pose(mid), 2).Key(Pose(swap), 2).Key(Pose(mid2), 2);

                // ---- ATTACK: draw back, coil, thrust the head forward, recover ----
                var draw = idle.Copy();
                draw.Pitch = -4f; draw.HeadPitch = -14f; draw.HeadDz = -0.02f;
                draw.ArmL = -10f; draw.ArmR = -10f; draw.SplayL = 4f; draw.SplayR = 4f; draw.Settle = true;
                var coil = draw.Copy();
                coil.Pitch = -8f; coil.HeadPitch = -30f; coil.HeadDz = -0.05f; coil.HeadDy = 0.04f;
                coil.ArmL = -16f; coil.ArmR = -16f; coil.SplayL = 8f; coil.SplayR = 8f;
                var release = idle.Copy();
                release.Pitch = 9f; release.HeadPitch = 26f; release.HeadDz = 0.12f; release.HeadDy = -0.02f;
                release.ArmL = 8f; release.ArmR = 8f; release.SplayL = 2f; release.SplayR = 2f; release.Settle = true;
                var through = release.Copy();
                through.Pitch = 6f; through.HeadPitch = 14f; through.HeadDz = 0.06f; through.HeadDy = 0f; through.ArmL = 4f; through.ArmR = 4f;
                var ret = idle.Copy(); ret.Pitch = 1f; ret.HeadPitch = 7f; ret.Settle = true;
                d.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Attack", false)
                    .Key(Pose(draw), 2).Key(Pose(coil), 3).Key(Pose(release), 2).Key(Pose(through), 2).Key(Pose(ret), 3).Key(P0, 1);

                // ---- PAIN: flinch, the head thrown back and the left fist raised ----
                var flinch = idle.Copy();
                flinch.HeadPitch = -26f; flinch.HeadRoll = 16f; flinch.Pitch = -5f; flinch.Roll = -5f; flinch.Dz = -0.05f;
                flinch.ArmL = -34f; flinch.PlantL = false; flinch.ArmDyL = 0.05f; flinch.SplayL = 18f; flinch.ArmR = 8f; flinch.Settle = true;

                var back = idle.Copy(); back.HeadPitch = -6f; back.HeadRoll = -10f; back.Roll = 3f;
                back.ArmL = -6f; back.ArmR = 2f; back.Settle = true;
                d.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false)
                    .Key(Pose(flinch), 1).Key(Pose(back), 2).Key(P0, 3);

                // ---- DEATH: rears up from the flinch, pitches forward, then
                // collapses into the slump and settles ----
                var crest = flinch.Copy();
                // Copying flinch keeps the left fist raised and splayed, and the right fist now
                // lifts as well.
                crest.HeadPitch = -32f; crest.HeadRoll = 22f; crest.ArmR = -20f; crest.PlantR = false; crest.SplayR = 14f;
                var wreck = idle.Copy();
                wreck.Pitch = 10f; wreck.HeadPitch = 28f; wreck.HeadDz = 0.04f;
                wreck.ArmL = -20f; wreck.ArmR = -24f; wreck.SplayL = 26f; wreck.SplayR = 30f;
                wreck.PlantL = false; wreck.PlantR = false; wreck.ArmDyL = -0.06f; wreck.ArmDyR = -0.06f; wreck.Settle = true;

                // From here on Settle stays false and both plants are off, so the slumped poses
                // use their offsets exactly as written.
                var fall = idle.Copy();
                fall.Slumped = true;
                fall.HeadDy = -0.44f; fall.HeadDz = 0.14f; fall.HeadPitch = 34f; fall.HeadRoll = 10f;
                fall.ArmL = -40f; fall.ArmR = -44f; fall.SplayL = 14f; fall.SplayR = 16f;
                fall.PlantL = false; fall.PlantR = false; fall.ArmDyL = -0.5f; fall.ArmDyR = -0.5f;
                // Down, then the head bobs once and comes to rest.
                var down = fall.Copy();
                down.HeadDy = -0.56f; down.HeadDz = 0.16f; down.HeadPitch = 42f; down.HeadRoll = 20f;
                down.ArmL = -66f; down.ArmR = -62f; down.SplayL = 18f; down.SplayR = 22f;
                down.ArmDyL = -0.76f; down.ArmDyR = -0.74f;
                var bob = down.Copy(); bob.HeadDy = -0.52f; bob.HeadRoll = 30f;
                var rest = down.Copy(); rest.HeadDy = -0.58f; rest.HeadRoll = 36f; rest.HeadYaw = 10f;
                d.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false)
                    .Key(Pose(crest), 1).Key(Pose(wreck), 2).Key(Pose(fall), 2)
                    .Key(Pose(down), 1).Key(Pose(bob), 1).Key(Pose(rest), 1);
            }
        }
    }
}
