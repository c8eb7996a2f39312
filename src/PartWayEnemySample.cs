using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The sample enemy: a ring-lofted base and body, a head, two jointed arms and a glowing
    /// orb held in front of the body that is the weapon.
    ///
    /// The body is its own part on top of the base and carries the head, both arms and
    /// the orb, so bending or lowering the body moves all of them together.
    /// </summary>
    public static class PartWayEnemySample
    {
        public const string Id = "sample";

        /// <summary>
        ///Centre of the weapon. the renderer places its in-game target
        ///here.
        /// </summary>
        public const float OrbY = 2.05f;

        /// <summary>
        ///Radius of the weapon.
        /// </summary>
        public const float OrbR = 0.46f;

        /// <summary>
///Frame (0-indexed) of the Attack clip the projectile leaves on.
/// </summary>
public const int ReleaseTick = 9;

// Where the body joint sits on the base.
private const float BodyY = 0.62f;
private const float BodyZ = -0.95f;

public static PartWayEnemyModel Create(PartWayPalette pal)
        {
            return new Builder(pal).Build();
        }

        /// <summary>
        /// Pose specification. Everything about a pose is written down in these
        /// fields; each clip key is built from one of these values.
        /// </summary>
        private sealed class Spec
        {
            public float Pitch;     // about +X: negative leans back, positive bows
            public float Roll;      // about +Z
            public float Dy;          // body height
            /// <summary>
            /// The default of 6 means rest, and every spec copied from it, has the head slightly
            /// bowed unless HeadPitch is overridden.
            /// </summary>
            public float HeadPitch = 6f;
            public float HeadYaw;
            public float HeadRoll;
            public float Arm;       // both shoulders, about +X: negative raises
            public float Splay;     // shoulders roll about +Z, mirrored
            public float ArmDy = 0f;
            public float OrbDx, OrbDy, OrbDz;  // weapon offset; z is the reach forward
            public bool Lit = true;

            public Spec Copy()
            {
                // A shallow copy is enough because every field is a float or a bool, so a copy
                // never shares state with its source.
                return (Spec)MemberwiseClone();
            }
        }

        private sealed class Builder
        {
            private readonly PartWayPalette pal;
            private int baseP, body, head, armL, armR, orb, core, husk, muzzle;
            private readonly Shooter98Model model = new Shooter98Model();

            public Builder(PartWayPalette pal)
            {
                this.pal = pal;
            }

            public PartWayEnemyModel Build()
            {
                // BuildModel fills the part indices that Pose reads, so it must run before
                // BuildClips. The extents below need the clips, so they come after both.
                BuildModel();
                var enemy = new PartWayEnemyModel
                {
                    Id = Id,
                    Model = model,
                    MuzzlePart = muzzle,
                    ReleaseTick = ReleaseTick,
                };
                BuildClips(enemy);

                float w, h;
                // Height comes from the first Idle key, which is the rest pose.
                PartWayEnemyRig.Extent(model, enemy.Clip(PartWayEnemyAnim.Idle).PoseAtTick(0), out w, out h);
                enemy.Height = h;
                var death = enemy.Clip(PartWayEnemyAnim.Death);
                // WreckHeight is measured on the pose at the end of the Death clip, so it follows
                // whichever key ends that clip.
                PartWayEnemyRig.Extent(model, death.PoseAtTick(death.TickCount), out w, out h);
                enemy.WreckHeight = h;
                return enemy;
            }

            // Model
            /// <summary>
            /// A ring-lofted mound with the given number of sides around a vertical axis,
            /// turned by rotDeg. rings[i*3] is radius, [i*3+1] is height, [i*3+2] is the
            /// axis's z at that height. A ring of radius 0 is a pole.
            /// </summary>

            private static void Mound(Shooter98Mesh m, float cx, float cz,
                                      float[] rings, int sides, float rotDeg,
                                      System.Func<int, int, byte> colour,
                                      float sx, float sz, System.Func<int, int, float> wob = null)
            {
                // The rings array must hold whole triples. A trailing partial triple is ignored,
                // and at least one ring is needed for the height lookup below.
                int yn = rings.Length / 3;
                var ids = new int[yn, sides];
                // Height midway between the first and the last ring; panel facings are
                // taken relative to it.
                float yc = 0.5f * (rings[1] + rings[rings.Length - 2]);
                for (int i = 0; i < yn; i++)
                {
                    float r = rings[i * 3], y = rings[i * 3 + 1], zc = rings[i * 3 + 2];
                    for (int k = 0; k < sides; k++)
                    {
                        // k = 0 sits at rotDeg. Sin drives x and cos drives z, so angle 0 points
                        // along +z. With 9 sides and rotDeg 10, the vertices are at 10, 50, 90
                        // degrees and so on.
                        double a = (k * 360.0 / sides + rotDeg) * System.Math.PI / 180.0;
                        float rr = r * (wob == null ? 1f : wob(i, k));
                        // Only the first vertex of a radius-0 ring is created. The other sides
                        // reuse it, so a pole is one shared vertex on the axis.
                        ids[i, k] = r <= 0f && k > 0 ? ids[i, 0] :
                            m.Vertex(cx + (float)System.Math.Sin(a) * rr * sx, y,
                                     cz + zc + (float)System.Math.Cos(a) * rr * sz);
                    }
                }
                for (int i = 0; i + 1 < yn; i++)
                {
                    // If both rings are poles, the bottom-pole branch is taken.
                    bool bottomPole = rings[i * 3] <= 0f, topPole = rings[(i + 1) * 3] <= 0f;
                    for (int k = 0; k < sides; k++)
                    {
                        int kn = (k + 1) % sides;
                        // This is the angle of the panel's centre, half a side step past vertex k.
                        double a = ((k + .5) * 360.0 / sides + rotDeg) * System.Math.PI / 180.0;
                        // The floor keeps the facing vector from collapsing to zero when both
                        // rings of a band have radius 0.
                        float cr = System.Math.Max(.5f * (rings[i * 3] + rings[(i + 1) * 3]), .01f);
                        float cy2 = .5f * (rings[i * 3 + 1] + rings[(i + 1) * 3 + 1]);
                        var take = new Dunk98Vec3((float)System.Math.Sin(a) * cr * sx, cy2 - yc,
                                                     (float)System.Math.Cos(a) * cr * sz);
                        byte c = colour(i, k);
                        // A pole is one shared vertex: the panel into it is a triangle.
                        if (bottomPole)      m.TriFacing(ids[i, 0],     ids[i + 1, k], ids[i + 1, kn], c, take);
                        else if (topPole)    m.TriFacing(ids[i, k],     ids[i, kn],     ids[i + 1, 0], c, take);
                        else                 m.Quad(ids[i + 1, k], ids[i + 1, kn], ids[i, kn], ids[i, k], c, take);
                    }
                }
            }

            /// <summary>
            /// A tapered box-shaped limb segment from a to b. The faces looking away from
            /// the body take the outer colour, the ones looking towards it the inner one.
            /// </summary>
            private static void Limb(Shooter98Mesh m, Dunk98Vec3 a, Dunk98Vec3 b,
                                     float hw, float hd, float taper, float side,
                                     byte outer, byte inner, byte top, byte bottom, byte ends)
            {
                var fd = (b - a).Normalized();
                // For a near-vertical segment, world up would be almost parallel to fd and the
                // cross product would degenerate, so +Z is used as the reference. a and b must
                // differ, or fd has no direction.
                Dunk98Vec3 up = System.Math.Abs(fd.Y) > .9f ? new Dunk98Vec3(0, 0, 1) : new Dunk98Vec3(0, 1, 0);
                var sd = Dunk98Vec3.Cross(up, fd).Normalized();
                var td = Dunk98Vec3.Cross(fd, sd).Normalized();

                var A = new int[4]; var B = new int[4];
                // The four corners go (-,-), (+,-), (+,+), (-,+) around the cross-section. The
                // quads below depend on this order.
                float[] sgn = { -1, 1, 1, -1 };
                float[] tgn = { -1, -1, 1, 1 };
                for (int i = 0; i < 4; i++)
                {
                    var pa = a + sd * (sgn[i] * hw) + td * (tgn[i] * hd);
                    // The b end is scaled by taper. At 0.85, the far end is 85% of the near end's
                    // width and depth.
                    var pb = b + sd * (sgn[i] * hw * taper) + td * (tgn[i] * hd * taper);
                    A[i] = m.Vertex(pa.X, pa.Y, pa.Z);
                    B[i] = m.Vertex(pb.X, pb.Y, pb.Z);
                }
                // This is true when the +sd face looks towards the side given by side's sign. That
                // face then takes the outer colour and the -sd face takes the inner one.
                bool outward = sd.X * side > 0;
                m.Quad(A[0], A[3], B[3], B[0], outward ? inner : outer, sd * -1);
                m.Quad(A[1], B[1], B[2], A[2], outward ? outer : inner, sd);
                m.Quad(A[0], B[0], B[1], A[1], bottom, td * -1);
                m.Quad(A[3], A[2], B[2], B[3], top, td);
                m.Quad(A[0], A[1], A[2], A[3], ends, fd * -1);
                m.Quad(B[0], B[3], B[2], B[1], ends, fd);
            }

            private void BuildModel()
            {
                PartWayPalette pal = this.pal;
                // Hip tiers: a mound built from bands, with some panels in the Be tone.
                var hip = new Shooter98Mesh();
                float[] tiers = { 0.00f, 0.00f, 0f,  1.62f, 0.00f, 0.05f,  1.50f, 0.20f, .04f,
                                  1.22f, .44f, 0.00f,  0.86f, BodyY, -.04f,  0f, 0.68f, -0.06f };
                Mound(hip, 0f, -.75f, tiers, 9, 10f,
                      (i, k) =>
                      {
                          bool dark = ((k * 4 + i * 3) % 5) == 0, rim = i <= 1;
                          return dark ? rim ? pal.Be(4) : pal.Be(3) :
                                 rim ? (k & 1) == 0 ? pal.Br(4) : pal.Br(5) : (k & 1) == 0 ? pal.Br(3) : pal.Br(2);
                      },
                      1.10f, 1f,
                      // Alternating taper breaks the surface into plates instead of one loft.
                      (i, k) => (i == 1 || i == 2) ? 1f + (((k * 5 + i) % 3) - 1) * .09f : 1f);
                // Blocks in the Be tone set around the hip: (x, z, half size) each.
                float[] belt = { -1.45f, .35f, .26f, 1.5f, -.1f, .30f, .95f, .75f, .20f,
                                 -.60f, .90f, .22f, .35f, -2.15f, .28f, -1.2f, -1.7f, .24f };
                for (int k = 0; k + 2 < belt.Length; k += 3)
                {
                    float tx = belt[k], tz = belt[k + 1], h = belt[k + 2];
                    // Each block spans ±h in x, 0 to h in height, and ±0.8h in z.
                    PartWayEnemyRig.Box(hip, tx - h, 0f, tz - h * .8f, tx + h, h, tz + h * .8f,
                                  pal.Be(3), pal.Be(5), pal.Be(2), pal.Be(6), pal.Be(4), pal.Be(5));
                }
                // A parent of -1 makes the base the root part.
                baseP = model.AddPart("Base", -1, 0f, 0f, 0f, hip.Finish());

                // Torso: a mound raised from the body joint, leaning back as it rises.
                var tor = new Shooter98Mesh();
                float[] rings = { 0f,-0.10f,0f,  1.10f,-0.10f,0f,  1.16f,0.25f,-0.02f,
                                  1.08f,0.80f,-0.08f,  0.98f,1.30f,-0.14f,  0.84f,1.75f,-0.24f,
                                  0.60f,2.12f,-0.38f,  0.30f,2.36f,-0.50f,  0f,2.42f,-0.54f };
                Mound(tor, 0f, 0f, rings, 10, 18f,
                      (i, k) =>
                      {
                          if (i <= 1) return (k & 1) == 0 ? pal.Br(3) : pal.Br(4);
                          if (i >= 6) return (k & 1) == 0 ? pal.Br(2) : pal.Br(3);
                          int v = (k * 5 + i * 3) % 3;
                          return v == 1 ? pal.Br(2) : v == 0 ? pal.Br(1) : pal.Br(3);
                      },
                      1.18f, .86f,
                      (i, k) => (i >= 2 && i <= 6) ? 1f + (((k * 7 + i * 3) % 4) - 1.5f) * .035f : 1f);

                // Shoulder balls and the pads on top of them, where the arms attach.
                for (int s = 0; s < 2; s++)
                {
                    float dir = s == 0 ? -1f : 1f;
                    PartWayEnemyRig.Ball(tor, dir * .8f, 1.95f, .04f, .48f, 4, 7, s * 20f,
                                   (i, k) => i == 0 ? pal.Br(4) : (((k * 2 + i) % 5) == 0 ? pal.Br(3) : (k & 1) == 0 ? pal.Br(1) : pal.Br(2)),
                                   1.05f, .80f);
                    PartWayEnemyRig.Box(tor, dir * .9f - .1f, 2.22f, -.1f, dir * .9f + .1f, 2.46f, .08f,
                                  pal.Br(2), pal.Br(3), pal.Br(1), pal.Br(5), pal.Br(3), pal.Br(4));
                }

                // Plates down the back: (height, z, half width) each.
                float[] spine = { 2.3f, -.70f, .12f,  1.95f, -.98f, .15f,  1.5f, -1.12f, .13f,  1f, -1.2f, .11f };
                for (int k = 0; k + 2 < spine.Length; k += 3)
                {
                    float sy = spine[k], sz = spine[k + 1], hw = spine[k + 2];
                    PartWayEnemyRig.Box(tor, -hw, sy - .12f, sz - .16f, hw, sy + .1f, sz + .08f,
                                  pal.Br(3), pal.Br(4), pal.Br(2), pal.Br(6), pal.Br(4), pal.Br(5));
                }
                // The hip mound's ring at height BodyY is where this joint sits. Head, arms and
                // orb are parented here, so the body's pitch, roll and Dy carry them.
                body = model.AddPart("Body", baseP, 0f, BodyY, BodyZ, tor.Finish());

                // Head: a ball with two eye spots and a skull cap over it.
                var headMesh = new Shooter98Mesh();
                PartWayEnemyRig.Ball(headMesh, 0f, 0f, 0f, .42f, 5, 10, 0,
                               (i, k) => (((k * 7 + i * 3) % 9) == 0 && i > 1 ? pal.O(5) :
                                          i == 0 ? pal.O(5) : i == 1 ? pal.O(4) : i == 2 ? pal.O(3) : pal.O(2)),
                               1.06f, .86f);
                var eyeC = new Dunk98Vec3(0, 0f, 0f);
                PartWayEnemyRig.Spot(headMesh, eyeC, .378f, -24f, -2f, .05f, .035f, pal.Br(7));
                PartWayEnemyRig.Spot(headMesh, eyeC, .378f, 24f, -2f, .05f, .035f, pal.Br(7));
                // skull cap
                PartWayEnemyRig.Ball(headMesh, 0f, .1f, -.06f, .49f, 3, 9, 20f,
                               (i, k) => i == 0 ? pal.Br(4) : (((k * 5 + i) % 4) == 0 ? pal.Br(3) : (k & 1) == 0 ? pal.Br(1) : pal.Br(2)),
                               1.04f, .62f, 1.02f);
                head = model.AddPart("Head", body, 0f, 2.22f, .5f, headMesh.Finish());

                // Arms: two mirrored limbs, each an upper arm and a forearm with plates and a hand.
                var shoulder = new Dunk98Vec3(.98f, 2.42f, -.67f);
                for (int s = 0; s < 2; s++)
                {
                    float dir = s == 0 ? -1f : 1f;
                    var armMesh = new Shooter98Mesh();
                    var root = new Dunk98Vec3(0, 0, 0);
                    var elbow = new Dunk98Vec3(dir * .26f, -.78f, .06f);
                    var tipP = new Dunk98Vec3(dir * -.42f, -.60f, .66f);
                    Limb(armMesh, root, elbow, .17f, .17f, .85f, dir,
                         pal.O(4), pal.O(5), pal.O(3), pal.O(5), pal.O(4));
                    Limb(armMesh, elbow, tipP, .17f, .18f, .90f, dir,
                         pal.O(3), pal.O(4), pal.O(2), pal.O(5), pal.O(4));
                    // Shoulder plate.
                    PartWayEnemyRig.Box(armMesh, dir * .04f - .16f, -.36f, -.20f, dir * .04f + .16f, .12f, .16f,
                        pal.Br(2), pal.Br(3), pal.Br(1), pal.Br(5), pal.Br(2), pal.Br(4));
                    // Forearm cuff and elbow block.
                    var bk = new Dunk98Vec3((elbow.X + tipP.X) * .5f, (elbow.Y + tipP.Y) * .5f + .13f, (elbow.Z + tipP.Z) * .5f);
                    PartWayEnemyRig.Box(armMesh, bk.X - .12f, bk.Y - .04f, bk.Z - .18f, bk.X + .12f, bk.Y + .07f, bk.Z + .14f,
                        pal.Br(2), pal.Br(3), pal.Br(1), pal.Br(5), pal.Br(2), pal.Br(4));
                    PartWayEnemyRig.Box(armMesh, elbow.X - .16f, elbow.Y - .14f, elbow.Z - .16f,
                                    elbow.X + .16f, elbow.Y + .10f, elbow.Z + .12f,
                                    pal.Br(3), pal.Br(3), pal.Br(2), pal.Br(5), pal.Br(3), pal.Br(4));
                    // Hand.
                    float fingerX = tipP.X + dir * .02f;
                    PartWayEnemyRig.Box(armMesh, fingerX - .15f, tipP.Y - .26f, tipP.Z - .12f, fingerX + .15f, tipP.Y + .06f, tipP.Z + .26f,
                        pal.O(6), pal.O(6), pal.O(5), pal.Br(7), pal.O(5), pal.O(6));
                    // Thumb.
                    PartWayEnemyRig.Box(armMesh, fingerX - dir * .16f - .06f, tipP.Y - .30f, tipP.Z - .04f, fingerX - dir * .16f + .06f, tipP.Y - .14f, tipP.Z + .24f,
                        pal.Br(6), pal.Br(6), pal.O(6), pal.Br(7), pal.Br(6), pal.Br(7));
                    // The shoulder point is in base space. Subtracting the body joint makes it
                    // body-local: y 2.42 - 0.62 = 1.80, z -0.67 + 0.95 = 0.28, and x is ±0.98 by
                    // side.
                    int id = model.AddPart(s == 0 ? "ArmL" : "ArmR", body,
                                           dir * shoulder.X, shoulder.Y - BodyY, shoulder.Z - BodyZ, armMesh.Finish());
                    if (s == 0) armL = id; else armR = id;
                }

                // The weapon: a sphere, dark at both poles, with bright and mid cyan
                // panels around its middle, and a glint spot on its front.
                var orbMesh = new Shooter98Mesh();
                PartWayEnemyRig.Ball(orbMesh, 0f, 0f, 0f, OrbR, 6, 10, 0,
                               (i, k) =>
                               {
                                   if (i == 0 || i == 5) return pal.CyanDeep;
                                   int v = (i * 3 + k) % 5;
                                   return v == 0 ? pal.CyanCore : ((i + k) & 1) == 0 ? pal.Cyan : pal.CyanDeep;
                               }, 1f, 1f, 1f, 4);
                // This offset is in body space, so at rest the orb centre sits 0.62 + 1.43 = 2.05
                // above the base, which is OrbY. The two values need to change together.
                orb = model.AddPart("Orb", body, 0f, 1.43f, .95f, orbMesh.Finish());
                var glint = new Shooter98Mesh();
                // Radius 0.47 is just outside OrbR (0.46), so the glint sits on the orb's surface.
                PartWayEnemyRig.Spot(glint, new Dunk98Vec3(0, 0, 0), .47f, 0f, 18f, .08f, .08f, pal.CyanCore, 4);
                // Glint, husk and muzzle are children of the orb, so the orb offsets in a pose
                // move them too.
                core = model.AddPart("Glint", orb, 0f, 0f, 0f, glint.Finish());

                // The inert husk that shows when the weapon is struck through.
                // Built once and hidden, and shown in place of the orb by the pose.
                var husc = new Shooter98Mesh();
                // At radius 0.42, the husk lies inside the orb's 0.46.
                PartWayEnemyRig.Ball(husc, 0f, 0f, 0f, .42f, 5, 10, 0,
                               (i, k) => ((i + k) & 1) == 0 ? pal.St(6) : pal.Br(6), 1f, .9f);
                husk = model.AddPart("Husk", orb, 0f, 0f, 0f, husc.Finish());

                // The muzzle has no mesh. It is only a point at the orb centre and is handed to
                // the enemy as MuzzlePart.
                muzzle = model.AddPart("Muzzle", orb, 0f, 0f, 0f, null);
            }

            /// <summary>
            /// Apply all articulation of a spec in one place.
            /// </summary>
            private Shooter98Pose Pose(Spec s)
            {
                Shooter98Pose p = model.NewPose();
                p.Set(body, s.Pitch, 0f, s.Roll).Offset(body, 0f, s.Dy, 0f);
                p.Set(head, s.HeadPitch, s.HeadYaw, s.HeadRoll);
                // The left arm gets the negated splay, so the same Splay value rolls both arms
                // mirror-wise.
                p.Set(armL, s.Arm, 0f, -s.Splay).Offset(armL, 0f, s.ArmDy, 0f);
                p.Set(armR, s.Arm, 0f, s.Splay).Offset(armR, 0f, s.ArmDy, 0f);
                p.Offset(orb, s.OrbDx, s.OrbDy, s.OrbDz);
                // Orb and glint are hidden together, and the husk is shown exactly when they are
                // hidden.
                p.Hide(orb, !s.Lit);
                p.Hide(core, !s.Lit);
                p.Hide(husk, s.Lit);
                return p;
            }

            // Clips
            // Each clip is a sequence of keyed poses, each held for a number of ticks.

            private void BuildClips(PartWayEnemyModel d)
            {
                Spec rest = new Spec();

                Spec breatheIn  = rest.Copy();
                breatheIn.Pitch = 1.5f; breatheIn.Dy = -.02f; breatheIn.HeadPitch = 10f;
                Spec peer       = rest.Copy();
                peer.HeadYaw = -12f; peer.HeadRoll = 6f; peer.OrbDy = .02f;
                Spec peerBack   = rest.Copy();
                peerBack.HeadYaw = 8f; peerBack.HeadPitch = 3f; peerBack.Arm = -2f; peerBack.OrbDy = .03f;

                // Idle loops over 16 ticks, four keys of 4 ticks each.
                d.Clips[(int)PartWayEnemyAnim.Idle] = new Shooter98Clip("Idle", true)
                    .Key(Pose(rest), 4).Key(Pose(breatheIn), 4).Key(Pose(peer), 4).Key(Pose(peerBack), 4);
                // Walk is the same clip object as Idle, not a copy, so anything done to one clip
                // affects both.
                d.Clips[(int)PartWayEnemyAnim.Walk] = d.Clips[(int)PartWayEnemyAnim.Idle];

                // Attack. 24 ticks total: gather, charge, flare, three holds with a snap
                // between each, look back, return to rest.
                Spec gather   = rest.Copy();
                gather.HeadPitch = -4f; gather.Arm = -4f; gather.OrbDy = .06f;
                Spec charge   = gather.Copy();
                charge.HeadPitch = -14f; charge.Pitch = -3f; charge.Arm = -9f;
                charge.OrbDy = .12f; charge.OrbDz = -.04f;
                Spec flare    = charge.Copy();
                flare.HeadPitch = -18f; flare.Arm = -11f; flare.OrbDy = .15f;
                Spec hold     = rest.Copy();
                hold.Pitch = 5f; hold.HeadPitch = 14f; hold.Arm = -6f; hold.Splay = -3f;
                hold.OrbDy = .04f; hold.OrbDz = .14f;
                Spec snap     = charge.Copy();
                // Every field that snap takes from charge is overridden here.
                snap.Pitch = 0f; snap.HeadPitch = -6f; snap.Arm = -7f; snap.OrbDy = .10f; snap.OrbDz = 0f;

                // 3 + 3 + 3 + 1 + 2 + 1 + 2 + 1 + 4 + 4 = 24 ticks.
                d.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Attack", false)
                    .Key(Pose(gather), 3)
                    .Key(Pose(charge), 3)
                    .Key(Pose(flare),  3)
                    .Key(Pose(hold),   1).Key(Pose(snap), 2).Key(Pose(hold), 1).Key(Pose(snap), 2).Key(Pose(hold), 1)
                    .Key(Pose(peerBack), 4)
                    .Key(Pose(rest),     4);

                // Pain. 3 keys, snapping back to rest.
                Spec flinchImpact  = rest.Copy();
                flinchImpact.HeadPitch = -12f; flinchImpact.HeadRoll = -8f; flinchImpact.Roll = 3f;
                flinchImpact.OrbDx = .05f; flinchImpact.OrbDy = -.03f;
                Spec flinch = rest.Copy();
                flinch.HeadPitch = 2f; flinch.Roll = -1f; flinch.OrbDx = -.02f;
                // 1 + 1 + 2 = 4 ticks.
                d.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false)
                    .Key(Pose(flinchImpact), 1).Key(Pose(flinch), 1).Key(Pose(rest), 2);

                // Death. Staggers, the orb goes dark and drops, the body sags and settles.
                // The last key is the final resting pose.
                Spec stagger = rest.Copy();
                stagger.HeadPitch = -22f; stagger.Pitch = -4f; stagger.Arm = -10f; stagger.Splay = 8f;
                stagger.OrbDy = .18f;
                // Lit is cleared here, and gone, sag and rest2 are copied from hit, so the orb
                // stays dark for the rest of the Death clip.
                Spec hit  = stagger.Copy();  hit.Lit = false;
                hit.Arm = 6f; hit.Splay = 18f; hit.OrbDy = -.40f; hit.OrbDz = .10f;
                Spec gone = hit.Copy();
                gone.Pitch = 7f; gone.HeadPitch = 18f; gone.Arm = 22f; gone.Splay = 22f;
                gone.OrbDy = -1.05f; gone.OrbDz = 0.35f;
                Spec sag  = gone.Copy();
                sag.Pitch = 12f; sag.Dy = -0.08f; sag.HeadPitch = 30f; sag.HeadRoll = 10f;
                sag.Arm = 30f; sag.Splay = 20f; sag.ArmDy = -0.12f; sag.OrbDy = -1.20f; sag.OrbDz = 0.50f;
                Spec rest2 = sag.Copy();
                rest2.Dy = -0.05f; rest2.HeadPitch = 26f; rest2.OrbDy = -1.14f;

                // 2 + 1 + 2 + 1 + 1 + 1 = 8 ticks.
                d.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false)
                    .Key(Pose(stagger), 2).Key(Pose(hit), 1).Key(Pose(gone), 2)
                    .Key(Pose(sag), 1).Key(Pose(rest2), 1).Key(Pose(sag), 1);
            }
        }
    }
}
