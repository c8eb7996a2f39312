/*
 * Builds the definition of the tracked carrier machine: a part tree with meshes, six animation
 * clips and the sizes measured from them. Create hands the art to a Builder. Its Build runs
 * BuildModel first, which stores each part index in a field, and then fills the definition and
 * calls BuildClips. The clip poses look those indices up, so the model must exist before any pose
 * is made. Each key pose is a small Spec of angles and unscaled offsets, and Pose turns it into a
 * scaled pose. Once the clips exist, the eye height and the overall height are read from the first
 * Idle pose.
 */
namespace InternetCafeIdle
{
    // The Main Carrier
    //
    //  Armoured gun platform: a wide low hull on two tracks, a turret with
    //  the main gun, a sensor box with its lens, lamps and a dozer blade.
    //
    //  Locomotion: moving caterpillar tracks only

    public static class CoreMachineCarrier
    {
        public const string Id = "Carrier";
        /// <summary>
        /// Every part position passes through Part and every pose offset through ScaleOffsets, and
        /// each mesh builder gets the same factor, so all literal lengths in this file are
        /// unscaled.
        /// </summary>
        public const float Scale = 1.28f;

        // Each move tick turns the wheels by one WheelStepDegrees step, so the
        // track travels one step of arc at WheelRadius per tick
        public const int MoveTicks = 6;
        /// <summary>
        /// Six ticks of 30 degrees turn the wheels 180 degrees in one Move loop. One step is pi/6
        /// radians, so at WheelRadius the arc per tick is 0.13 × 0.5236 ≈ 0.06807, the grouser step
        /// used in the Move clip.
        /// </summary>
        public const float WheelStepDegrees = 30f;

        // Pivot of a track on each side of the hull
        public const float TrackX = 0.62f;
        /// <summary>
        /// The track spans TrackX ± 0.14, so its inner face at 0.48 leaves a 0.01 gap to the hull
        /// flank at 0.47.
        /// </summary>
        public const float TrackHalfWidth = 0.14f;
        public const float WheelRadius = 0.13f;
        /// <summary>
        /// With WheelY 0.19 and radius 0.13, a wheel spans heights 0.06 to 0.32, which is inside
        /// the 0.42-high track profile.
        /// </summary>
        public const float WheelY = 0.19f;
        /// <summary>
        /// Equals 15 times the scaled arc per tick: 0.06806784 × 1.28 ≈ 0.0871268, and × 15 =
        /// 1.3069024.
        /// </summary>
        public const float MoveSpeed = 1.3069024f;

        // Grousers are three wheel steps apart, so their offset loops every
        // three ticks
        public const float GrouserPitch = 0.20420352f;
        /// <summary>
        /// Seven bars start at z −0.86, one GrouserPitch apart, so the last sits near z 0.365.
        /// GrouserPitch is exactly three arcs of 0.06806784, so sliding by three steps looks the
        /// same as not sliding at all.
        /// </summary>
        public const int GrouserCount = 7;

        /// <summary>
        /// The Fire clip has its largest recoil, 0.20, on its first key, at tick 0.
        /// </summary>
        public const int FireTick = 0;
        /// <summary>
        /// If each key plays for its given tick count, the first two Destroyed keys last one tick
        /// each, so key d2, which lifts the turret 0.4, starts at tick 2.
        /// </summary>
        public const int ExplodeTick = 2;

        // XZ bound of the parked machine
        public const float FootprintRadius = 1.4719999f;

        // Wheel stations along each track
        public static readonly float[] WheelZ = new float[] { -0.66f, -0.22f, 0.22f, 0.66f };

        /// <summary>
        /// Each call makes a new Builder, and the Builder's field initializer makes a new model, so
        /// every returned definition has its own part tree.
        /// </summary>
        public static CoreMachineDef Create(CoreMachineArt art)
        {
            return new Builder(art).Build();
        }

        /// <summary>
        /// One key pose as angles and unscaled offsets, all read by Pose. Every field is a float or
        /// a bool, so Copy gives an independent spec. The clips build each key by copying a base
        /// spec and changing a few fields.
        /// </summary>
        private sealed class Spec
        {
            public float HullDy, HullDz, HullPitch, HullRoll;
            public float TurretYaw, TurretPitch, TurretRoll;
            public float TurretDx, TurretDy, TurretDz;
            /// <summary>
            /// The gun rests at pitch 2 in the stand pose, and the aim pose lowers it to −1. Recoil
            /// is subtracted from the barrel's z offset, which pushes the barrel back along the
            /// gun.
            /// </summary>
            public float GunPitch = 2f, Recoil;

            // Wheel angle in degrees; grouser offset along the track
            public float WheelAngle, Grouser;
            public float BladePitch;

            // Drops the blade so its lowest point rests on the floor
            public bool BladeRest;

            /// <summary>
            /// Only the Destroyed clip sets these, to slide and tip the sensor box.
            /// </summary>
            public float SensorDx, SensorDy, SensorRoll, SensorYaw;

            // Lens open; when false the lens and lamps pull back
            public bool Lens = true;

            // The last wheel of the right track is thrown off
            public bool LostWheel;

            public Spec Copy()
            {
                return (Spec)MemberwiseClone();
            }
        }

        private sealed class Builder
        {
            private readonly CoreMachineArt art;
            private readonly Shooter98Model model = new Shooter98Model();

            /// <summary>
            /// Part indices returned by AddPart. They stay 0 until BuildModel assigns them.
            /// </summary>
            private int root, hull, blade, turret, gun, barrel, muzzle;
            private int sensor, lens, eye, smokeDeck, smokeTurret;
            private int core, lampL, lampR, lampF;
            private readonly int[] track = new int[2];
            private readonly int[] grousers = new int[2];
            /// <summary>
            /// track and grousers are indexed by side, 0 for left and 1 for right. wheels is
            /// indexed by side × 4 + station, so 0–3 are left, 4–7 are right, and 7 is the right
            /// wheel at z 0.66.
            /// </summary>
            private readonly int[] wheels = new int[8];

            public Builder(CoreMachineArt art)
            {
                this.art = art;
            }

            public CoreMachineDef Build()
            {
                // Must run first, because BuildClips calls Pose, which reads the part fields set
                // here.
                BuildModel();

                CoreMachineDef def = new CoreMachineDef();
                def.Id = Id;
                def.Model = model;
                def.MuzzlePart = muzzle;
                def.EyePart = eye;
                def.LensPart = lens;
                def.AimPart = turret;
                def.CorePart = core;
                def.SmokeParts = new int[] { smokeDeck, smokeTurret };
                def.FireTick = FireTick;
                def.ExplodeTick = ExplodeTick;
                // At ticks 0 and 3 of Move the grouser offset is zero, which is where the
                // three-tick grouser loop starts again.
                def.StepTicks = new int[] { 0, 3 };
                // The value 1.472 is 1.15 unscaled times Scale.
                def.FootprintRadius = FootprintRadius;
                def.MoveSpeed = MoveSpeed;
                BuildClips(def);

                // The first Idle key has zero yaw and zero bob, so it matches the stand spec.
                Shooter98Pose idle = def.Clip(CoreMachineAnim.Idle).PoseAtTick(0);
                Shooter98Xform[] resolved = CoreMachineRig.Parts(model, idle);
                def.EyeHeight = resolved[eye].Ty;

                // Height is the highest world y of any vertex in that pose. If there were no
                // vertices at all, it would stay float.MinValue.
                float top = float.MinValue;
                for (int i = 0; i < model.PartCount; i++)
                {
                    Shooter98Mesh mesh = model.Mesh(i);
                    for (int v = 0; mesh != null && v < mesh.VertexCount; v++)
                    {
                        Shooter98Xform m = resolved[i];
                        // Only world y is needed: the rotation's second row dotted with the
                        // vertex, plus the y translation.
                        float y = m.M10 * mesh.VX[v] + m.M11 * mesh.VY[v]
                            + m.M12 * mesh.VZ[v] + m.Ty;
                        top = System.Math.Max(top, y);
                    }
                }
                def.Height = top;
                return def;
            }

            private static CoreMachinePaint Flat(byte c)
            {
                return CoreMachinePaint.Flat(c);
            }

            // Positions are given unscaled
            private int Part(string name, int parent,
                float x, float y, float z, Shooter98Mesh mesh)
            {
                // For example, TrackX 0.62 becomes 0.7936. The returned index is what the Builder
                // fields store.
                return model.AddPart(name, parent, x * Scale, y * Scale, z * Scale, mesh);
            }

            private void BuildModel()
            {
                CoreMachinePaint none = CoreMachinePaint.None;

                // The root has no parent (−1) and no mesh; the tracks and the hull hang from it.
                root = Part("Base", -1, 0f, 0f, 0f, null);

                // Track side profile (z, y pairs)
                float[] set = new float[]
                {
                    -0.8f, 0f, 0.8f, 0f, 1.06f, 0.2f, 0.94f, 0.42f, -0.96f, 0.42f,
                    -1.06f, 0.2f,
                };
                CoreMachinePaint dynamo = CoreMachinePaint.Tex(CoreMachineArt.Tread);
                CoreMachinePaint dynamoBand = CoreMachinePaint.Tex(
                    CoreMachineArt.Tread.Sub(0, 0, 8, 8));

                // Side 0 builds the left track at −TrackX and side 1 the right at +TrackX. dir
                // also sets which side the wheel plates sit on and which end slot of ExtrudeX gets
                // the lattice.
                for (int s = 0; s < 2; s++)
                {
                    int dir = s == 0 ? -1 : 1;
                    string nm = s == 0 ? "L" : "R";

                    // The two sides put the lattice in opposite end slots of ExtrudeX and the
                    // plain paint in the other. The left side uses the mirrored texture.
                    CoreMachinePaint lattice = dir > 0
                        ? CoreMachinePaint.Tex(CoreMachineArt.TrackSide)
                        : CoreMachinePaint.TexMirror(CoreMachineArt.TrackSide);
                    CoreMachinePaint plain = Flat(art.S(3));

                    CoreMachineMesh tm = new CoreMachineMesh(art, Scale);
                    // Six profile points and six edge paints. The tread texture and its 8×8 corner
                    // are the last three paints.
                    tm.ExtrudeX(-TrackHalfWidth, TrackHalfWidth, set,
                        dir > 0 ? lattice : plain, dir > 0 ? plain : lattice,
                        new CoreMachinePaint[]
                        {
                            Flat(art.S(4)), Flat(art.G(4)), Flat(art.G(3)),
                            dynamo, dynamoBand, dynamoBand,
                        });
                    track[s] = Part("Track" + nm, root, dir * TrackX, 0f, 0f, tm.Mesh);

                    // Grousers: highlighted crossbars on the running face
                    CoreMachineMesh gm = new CoreMachineMesh(art, Scale);
                    for (int i = 0; i < GrouserCount; i++)
                    {
                        float z = -0.86f + i * GrouserPitch;
                        // Each bar is a quad 0.06 long at y 0.428, just above the 0.42 top run of
                        // the profile. It spans the full track width and faces up.
                        int a = gm.V(-TrackHalfWidth, 0.428f, z + 0.03f);
                        int b = gm.V(TrackHalfWidth, 0.428f, z + 0.03f);
                        int c = gm.V(TrackHalfWidth, 0.428f, z - 0.03f);
                        int d = gm.V(-TrackHalfWidth, 0.428f, z - 0.03f);
                        gm.Quad(a, b, c, d, Flat(art.G(3)), new Dunk98Vec3(0f, 1f, 0f));
                    }
                    // The bars are one child of the track at zero offset, so Pose can slide all
                    // seven along z together.
                    grousers[s] = Part("Grousers" + nm, track[s], 0f, 0f, 0f, gm.Mesh);

                    for (int i = 0; i < 4; i++)
                    {
                        CoreMachineMesh wm = new CoreMachineMesh(art, Scale);
                        wm.PlateX(0f, 0f, 0f, WheelRadius, WheelRadius, dir,
                            CoreMachinePaint.Tex(CoreMachineArt.Wheel));
                        // An x of ±0.145 puts each wheel plate 0.005 outside the track's outer
                        // face at ±0.14.
                        wheels[s * 4 + i] = Part("Wheel" + nm + i, track[s],
                            dir * 0.145f, WheelY, WheelZ[i], wm.Mesh);
                    }
                }

                // Hull width 0.94 between the tracks
                CoreMachineMesh hm = new CoreMachineMesh(art, Scale);
                // The profile runs from z −1.04 to 0.96 and up to a height of 0.5. With the hull
                // placed at y 0.3, the deck top is at 0.8.
                hm.ExtrudeX(-0.47f, 0.47f, new float[]
                {
                    -1f, 0f,
                    -1.04f, 0.38f,
                    -0.94f, 0.5f,
                    0.45f, 0.5f,
                    0.96f, 0.22f,
                    0.9f, 0f,
                }, CoreMachinePaint.Tex(CoreMachineArt.HullSideCarrier),
                    CoreMachinePaint.TexMirror(CoreMachineArt.HullSideCarrier), new CoreMachinePaint[]
                {
                    CoreMachinePaint.TexFlipV(CoreMachineArt.Blade),
                    Flat(art.G(3)),
                    CoreMachinePaint.Tex(CoreMachineArt.DeckCarrier),
                    CoreMachinePaint.Tex(CoreMachineArt.Plate),
                    Flat(art.S(2)), Flat(art.S(4)),
                });

                // Emblems on both hull flanks and on the front slope
                CoreMachinePaint em = CoreMachinePaint.Tex(CoreMachineArt.Emblem);
                // The flank decals sit exactly at x ±0.47, the hull's half-width. Their second
                // vectors point in opposite z directions.
                hm.Decal(new Dunk98Vec3(0.47f, 0.31f, -0.3f), new Dunk98Vec3(0f, 0f, 1f),
                    new Dunk98Vec3(0f, 1f, 0f), 0.3f, 0.3f, em);
                hm.Decal(new Dunk98Vec3(-0.47f, 0.31f, -0.3f), new Dunk98Vec3(0f, 0f, -1f),
                    new Dunk98Vec3(0f, 1f, 0f), 0.3f, 0.3f, em);

                // This vector runs along the front slope from (0.96, 0.22) up to (0.45, 0.5), with
                // dz −0.51 and dy +0.28. It fills the slot where the flank decals pass their up
                // vector.
                Dunk98Vec3 sideNormal = new Dunk98Vec3(0f, 0.28f, -0.51f).Normalized();
                // The centre is the slope's midpoint: z = (0.45 + 0.96) / 2 = 0.705, and y = 0.5 −
                // 0.28 × 0.255 / 0.51 = 0.36.
                hm.Decal(new Dunk98Vec3(0f, 0.36f, 0.705f), new Dunk98Vec3(-1f, 0f, 0f),
                    sideNormal, 0.3f, 0.3f, em);

                // Two prisms running along the deck
                hm.PrismY(-0.3f, -0.8f, 0.49f, 0.84f, 0.06f, 4,
                    Flat(art.R(2)), Flat(art.R(3)), Flat(art.S(5)));
                hm.PrismY(0.3f, -0.8f, 0.49f, 0.78f, 0.06f, 4,
                    Flat(art.R(2)), Flat(art.R(3)), Flat(art.S(5)));

                hull = Part("Hull", root, 0f, 0.3f, 0f, hm.Mesh);

                // Dozer blade at the nose
                CoreMachineMesh bm = new CoreMachineMesh(art, Scale);
                // The blade is 1.0 wide, wider than the 0.94 hull. It sits at z 0.98, just ahead
                // of the hull nose at 0.96, and its profile drops to y −0.29 below its pivot.
                bm.ExtrudeX(-0.5f, 0.5f, new float[]
                {
                    0.21f, 0.23f,
                    0.3f, -0.29f,
                    0.24f, -0.29f,
                    0.15f, 0.23f,
                }, Flat(art.R(3)), Flat(art.R(3)), new CoreMachinePaint[]
                {
                    CoreMachinePaint.Tex(CoreMachineArt.Blade.Sub(12, 0, 40, 16)),
                    Flat(art.S(3)), Flat(art.R(4)), Flat(art.G(2)),
                });
                // Bolts on the blade's outer ends
                CoreMachinePaint bolt = Flat(art.R(2));
                CoreMachinePaint cap = Flat(art.R(1));
                CoreMachinePaint thinRed = Flat(art.R(4));
                CoreMachinePaint void_ = none;
                // Bolt boxes at x 0.28–0.36 and the mirror on the other end. Their last two faces
                // get CoreMachinePaint.None.
                bm.Box(0.28f, -0.03f, -0.1f, 0.36f, 0.05f, 0.2f, bolt, Flat(art.R(3)), cap, thinRed, void_, void_);
                bm.Box(-0.36f, -0.03f, -0.1f, -0.28f, 0.05f, 0.2f, Flat(art.R(3)), bolt, cap, thinRed, void_, void_);
                blade = Part("Blade", hull, 0f, 0.05f, 0.98f, bm.Mesh);

                // Turret: six-sided frustum with banded sides, a fin and a cab
                CoreMachineMesh tm2 = new CoreMachineMesh(art, Scale);
                CoreMachinePaint band = CoreMachinePaint.Tex(CoreMachineArt.TurretBand);
                // The frustum's base is at the turret origin, which sits on the deck top (hull y
                // 0.5) at z −0.25. It has six outline points and six band paints.
                tm2.Frustum(0f, 0f, 0f, 0.3f, 0.8f, new float[]
                {
                    0f, 0.46f,
                    0.38f, 0.22f,
                    0.38f, -0.3f,
                    0f, -0.42f,
                    -0.38f, -0.3f,
                    -0.38f, 0.22f,
                }, CoreMachinePaint.Tex(CoreMachineArt.TurretTop),
                    Flat(art.S(3)), band, band, band, band, band, band);
                tm2.Fin(-0.23f, 0.29f, -0.24f,
                       -0.26f, 0.76f, -0.31f,
                       -0.23f, 0.29f, -0.18f, art.S(0));

                // Squared cab housing on the turret top
                tm2.Box(-0.28f, 0.3f, 0.06f, -0.04f, 0.42f, 0.22f,
                    Flat(art.G(3)), Flat(art.G(3)), Flat(art.G(2)), none, Flat(art.S(3)), Flat(art.G(4)));
                turret = Part("Turret", hull, 0f, 0.5f, -0.25f, tm2.Mesh);

                // Main gun
                CoreMachineMesh gm2 = new CoreMachineMesh(art, Scale);
                gm2.Box(-0.16f, -0.1f, -0.06f, 0.16f, 0.1f, 0.12f,
                    Flat(art.G(3)), Flat(art.G(3)), Flat(art.G(2)),
                    Flat(art.G(5)), CoreMachinePaint.Tex(CoreMachineArt.Rust), none);
                gun = Part("Gun", turret, 0f, 0.15f, 0.34f, gm2.Mesh);

                // Barrel with the muzzle point at its tip; it recoils back
                // along its own axis
                CoreMachineMesh bm2 = new CoreMachineMesh(art, Scale);
                // A tube 0.84 long with a wider ring from 0.8 to 1.0. The muzzle point at 1.01 is
                // a child of the barrel, so recoil carries it back as well.
                bm2.Box(-0.055f, -0.055f, 0f, 0.055f, 0.055f, 0.84f,
                    Flat(art.G(4)), Flat(art.G(4)), Flat(art.G(2)), Flat(art.G(6)), none, none);
                bm2.Box(-0.09f, -0.075f, 0.8f, 0.09f, 0.075f, 1f,
                    Flat(art.R(2)), Flat(art.R(2)), Flat(art.R(1)), Flat(art.R(4)), Flat(art.S(5)), Flat(art.R(3)));
                barrel = Part("Barrel", gun, 0f, 0f, 0.1f, bm2.Mesh);
                muzzle = Part("Muzzle", barrel, 0f, 0f, 1.01f, null);

                // Sensor box on the turret with the lens plate and the eye
                // point in front
                CoreMachineMesh sm = new CoreMachineMesh(art, Scale);
                sm.Box(0f, -0.06f, -0.1f, 0.16f, 0.06f, 0.1f,
                    Flat(art.G(3)), none, Flat(art.G(2)), Flat(art.G(5)),
                    CoreMachinePaint.Tex(CoreMachineArt.LensCarrier), Flat(art.G(4)));
                // Sits on the turret's side at x 0.31, so SensorYaw and SensorRoll turn it on its
                // own pivot.
                sensor = Part("Sensor", turret, 0.31f, 0.160f, 0.02f, sm.Mesh);

                CoreMachineMesh sm2 = new CoreMachineMesh(art, Scale);
                sm2.PlateZ(-0.08f, -0.060f, 0.080f, 0.06f, 0f,
                    CoreMachinePaint.Tex(CoreMachineArt.LensCarrierLit));
                // The lens sits at x 0.08, the centre of the 0–0.16 box, and 0.002 in front of the
                // box face at z 0.1. The eye point sits beside it on that face.
                lens = Part("Lens", sensor, 0.080f, 0f, 0.102f, sm2.Mesh);
                eye = Part("Eye", sensor, 0.125f, 0.0075f, 0.1f, null);

                // Smoke points on the deck and on the turret
                smokeDeck = Part("SmokeDeck", hull, 0f, 0.52f, -0.8f, null);
                smokeTurret = Part("SmokeTurret", turret, 0f, 0.31f, -0.05f, null);

                // Core point inside the hull
                core = Part("Core", hull, 0f, 0.3f, -0.1f, null);

                // Lamps: one on each hull flank, one on the front of the cab
                CoreMachineMesh lm = new CoreMachineMesh(art, Scale);
                lm.PlateX(0f, 0f, 0f, 0.04f, 0.2f, -1, CoreMachinePaint.Tex(CoreMachineArt.Lamps));
                // The flank lamps sit at ±0.473, 0.003 outside the hull flanks. The −1 and 1
                // arguments make their plates face opposite ways.
                lampL = Part("LampL", hull, -0.473f, 0.42f, 0.170f, lm.Mesh);
                CoreMachineMesh l2 = new CoreMachineMesh(art, Scale);
                l2.PlateX(0f, 0f, 0f, 0.04f, 0.2f, 1, CoreMachinePaint.Tex(CoreMachineArt.Lamps));
                lampR = Part("LampR", hull, 0.473f, 0.42f, 0.170f, l2.Mesh);
                CoreMachineMesh lf = new CoreMachineMesh(art, Scale);
                lf.PlateZ(-0.11f, -0.050f, 0.11f, 0.05f, 0f, CoreMachinePaint.Tex(CoreMachineArt.LampFront));
                // The front lamp sits at the cab's centre, x −0.16 and y 0.36, 0.003 in front of
                // the cab face at z 0.22.
                lampF = Part("LampF", turret, -0.16f, 0.36f, 0.223f, lf.Mesh);
            }

            /// <summary>
            /// Turns a spec into a full pose in three stages: rotations and unscaled offsets for
            /// every driven part, one scaling pass, then the optional blade rest.
            /// </summary>
            private Shooter98Pose Pose(Spec s)
            {
                Shooter98Pose p = model.NewPose();
                p.Set(hull, s.HullPitch, 0f, s.HullRoll)
                    .Offset(hull, 0f, s.HullDy, s.HullDz);
                p.Set(turret, s.TurretPitch, s.TurretYaw, s.TurretRoll)
                    .Offset(turret, s.TurretDx, s.TurretDy, s.TurretDz);

                p.Set(gun, s.GunPitch, 0f, 0f);
                p.Offset(barrel, 0f, 0f, -s.Recoil);

                p.Set(sensor, 0f, s.SensorYaw, s.SensorRoll)
                    .Offset(sensor, s.SensorDx, s.SensorDy, 0f);
                // A closed lens pulls the lens and the front lamp 0.03 back along z. Each flank
                // lamp moves 0.03 inward toward the hull's centre line.
                p.Offset(lens, 0f, 0f, s.Lens ? 0f : -0.03f);
                p.Offset(lampL, s.Lens ? 0f : 0.03f, 0f, 0f);
                p.Offset(lampR, s.Lens ? 0f : -0.03f, 0f, 0f);
                p.Offset(lampF, 0f, 0f, s.Lens ? 0f : -0.03f);

                p.Set(blade, s.BladePitch, 0f, 0f);
                // Both grouser sets get the same offset, so the two tracks run in step.
                for (int s2 = 0; s2 < 2; s2++)
                {
                    p.Offset(grousers[s2], 0f, 0f, s.Grouser);
                }
                for (int i = 0; i < 8; i++)
                {
                    p.Set(wheels[i], s.WheelAngle, 0f, 0f);
                }

                // The thrown wheel lies turned on its side
                if (s.LostWheel)
                {
                    int i = wheels[7];
                    // This Set comes after the wheel loop, so for wheel 7 it replaces the
                    // WheelAngle turn given there.
                    p.Set(i, 0f, 25f, 90f).Offset(i, 0.34f, -0.186f, 0.25f);
                }

                // Scaled before the blade lands on the floor: its lowest
                // point is read from the posed mesh
                CoreMachineRig.ScaleOffsets(p, Scale);
                if (s.BladeRest)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Four passes, each subtracting the height LowestY still reports. This
                        // narrows the remainder when a local step in y does not move the lowest
                        // point by the same amount, as with the pitched blade.
                        p.OffsetY[blade] -= CoreMachineRig.LowestY(model, p, blade);
                    }
                }
                return p;
            }

            private void BuildClips(CoreMachineDef def)
            {
                // stand is the base spec for every clip. It is never changed itself; each key
                // works on a Copy.
                Spec stand = new Spec();
                // Idle yaw per key: a sweep to −14, then to 8, then back to centre.
                float[] yaws = { 0f, 0f, -14f, -14f, -14f, 8f, 8f, 0f };

                // Idle: the turret scans while the hull idles
                Shooter98Clip idle = new Shooter98Clip("Idle", true);
                for (int i = 0; i < 8; i++)
                {
                    Spec s = stand.Copy();
                    s.TurretYaw = yaws[i];
                    // Odd keys raise the hull by 0.012, so the hull bobs on every second key.
                    s.HullDy = (i & 1) != 0 ? 0.012f : 0f;
                    // Eight keys of two ticks each. Key 0 matches stand.
                    idle.Key(Pose(s), 2);
                }
                def.Clips[0] = idle;

                // Move: the wheels turn one step per tick
                Shooter98Clip move = new Shooter98Clip("Move", true);
                for (int i = 0; i < MoveTicks; i++)
                {
                    Spec s = stand.Copy();
                    // For example, i = 4 gives a wheel angle of 120 and a grouser offset of 0.068
                    // (4 % 3 = 1), and the hull stays down because 4 is even.
                    s.WheelAngle = WheelStepDegrees * i;
                    s.Grouser = 0.06806784f * (i % 3);
                    s.HullDy = (i & 1) != 0 ? 0.012f : 0f;
                    // The whole Move clip keeps a slight pitch of −1.
                    s.HullPitch = -1f;
                    move.Key(Pose(s), 1);
                }
                def.Clips[1] = move;

                Spec aim = stand.Copy();
                aim.GunPitch = -1f;
                PmdxPoseHolder.Unused();
                // c0 is the one aim pose that ends both Notice and Fire, so both clips settle in
                // the same place.
                Shooter98Pose c0 = Pose(aim);

                // Notice: a quick look around, then it settles into aim
                Spec look = stand.Copy();
                look.TurretYaw = 48f;
                look.GunPitch = 4f;
                Spec turn = stand.Copy();
                turn.TurretYaw = -9f;
                turn.GunPitch = -5f;
                turn.HullDy = 0.012f;
                turn.HullPitch = -1.5f;
                // The turret swings to 48, back past centre to −9, then holds the aim pose for 5.
                def.Clips[2] = new Shooter98Clip("Notice", false)
                    .Key(Pose(look), 1).Key(Pose(turn), 1).Key(c0, 5);

                Spec u0 = aim.Copy();
                u0.Recoil = 0.20f;
                u0.HullPitch = -3f;
                u0.HullDz = -0.03f;
                u0.GunPitch = -3f;
                Spec u1 = aim.Copy();
                u1.Recoil = 0.16f;
                u1.HullPitch = -2f;
                u1.HullDz = -0.02f;
                Spec u2 = aim.Copy();
                u2.Recoil = 0.09f;
                u2.HullPitch = 1f;
                Spec u3 = aim.Copy();
                u3.Recoil = 0.03f;
                u3.HullPitch = 0.3f;
                // Recoil falls 0.20, 0.16, 0.09, 0.03 and then 0 in c0. Meanwhile the hull pitches
                // back, then forward, then levels.
                def.Clips[3] = new Shooter98Clip("Fire", false)
                    .Key(Pose(u0), 1).Key(Pose(u1), 1).Key(Pose(u2), 2)
                    .Key(Pose(u3), 2).Key(c0, 2);

                Spec flinch = stand.Copy();
                flinch.HullRoll = 5f;
                flinch.HullPitch = -3f;
                flinch.HullDy = 0.015f;
                flinch.TurretYaw = 9f;
                flinch.Lens = false;
                Spec hit2 = stand.Copy();
                hit2.HullRoll = -2.5f;
                hit2.HullPitch = 1f;
                hit2.TurretYaw = -4f;
                // The first key closes the lens. The hull rolls one way and then the other, and
                // the clip returns to stand over 3.
                def.Clips[4] = new Shooter98Clip("Hit", false)
                    .Key(Pose(flinch), 1).Key(Pose(hit2), 1).Key(Pose(stand), 3);

                def.Clips[5] = BuildDestroyed(stand);
            }

            /// <summary>
            /// Builds the one-shot wreck sequence. Later specs copy earlier ones, so d3, d4 and d5
            /// keep the closed lens and sensor changes set on d2, and d3 also keeps its blade rest.
            /// </summary>
            private Shooter98Clip BuildDestroyed(Spec stand)
            {
                Spec d0 = stand.Copy();
                d0.HullPitch = -4f;
                d0.HullRoll = 3f;
                d0.TurretYaw = 7f;
                d0.Lens = false;
                Spec d1 = stand.Copy();
                d1.HullDy = -0.03f;
                d1.HullRoll = -2f;
                d1.TurretYaw = 3f;
                Spec d2 = stand.Copy();
                d2.HullDy = -0.06f;
                d2.HullRoll = -3f;
                // On this key the turret jumps up 0.4 and tips over. d3 lowers it to 0.16, and d4
                // drops it below its seat.
                d2.TurretDy = 0.4f;
                d2.TurretYaw = 40f;
                d2.TurretRoll = 22f;
                d2.TurretPitch = -12f;
                d2.GunPitch = -22f;
                d2.SensorDx = 0.08f;
                d2.SensorDy = 0.06f;
                d2.SensorRoll = 30f;
                d2.Lens = false;
                d2.BladePitch = 4f;
                d2.BladeRest = true;
                Spec d3 = d2.Copy();
                d3.HullDy = -0.07f;
                d3.HullRoll = -4f;
                d3.TurretDy = 0.16f;
                d3.TurretYaw = 55f;
                d3.TurretRoll = 26f;
                d3.TurretPitch = -6f;
                d3.GunPitch = -8f;
                d3.BladePitch = 8f;
                Spec d4 = d3.Copy();
                d4.HullDy = -0.08f;
                d4.HullRoll = -4.5f;
                d4.HullPitch = 2.5f;
                // Slides the turret sideways by TrackHalfWidth's value, 0.14.
                d4.TurretDx = TrackHalfWidth;
                d4.TurretDy = -0.03f;
                d4.TurretDz = -0.04f;
                d4.TurretYaw = 62f;
                d4.TurretRoll = 13f;
                d4.TurretPitch = 4f;
                d4.GunPitch = 16f;
                d4.SensorDx = 0.06f;
                d4.SensorDy = -0.12f;
                d4.SensorRoll = 75f;
                d4.SensorYaw = 20f;
                d4.BladePitch = 10f;
                d4.BladeRest = true;
                // From d4 on, wheel 7 lies thrown off beside the right track.
                d4.LostWheel = true;
                Spec d5 = d4.Copy();
                d5.TurretYaw = 59f;
                d5.TurretDy = -0.01f;
                // The clip ends d4, d5, d4. d5 only changes turret yaw by 3 and height by 0.02, so
                // the turret rocks once and settles on d4.
                return new Shooter98Clip("Destroyed", false)
                    .Key(Pose(d0), 1).Key(Pose(d1), 1).Key(Pose(d2), 2).Key(Pose(d3), 2)
                    .Key(Pose(d4), 1).Key(Pose(d5), 1).Key(Pose(d4), 1);
            }
        }
    }
}
