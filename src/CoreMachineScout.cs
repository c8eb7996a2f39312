/*
 * Builds the definition of one two-legged machine. The definition holds a part hierarchy with
 * meshes, marker points for the muzzle, eye, lens, core and smoke, and clips for idle, move,
 * notice, fire, hit and destroyed. Create hands the art to a private Builder. Build first adds
 * every part to its model and keeps the returned part indices in fields. It then fills the
 * definition, builds the clips, and finally measures eye height and overall height from the idle
 * clip's first pose. Each clip key starts as a mutable Spec that is copied and adjusted, then
 * turned into a model pose by Pose. Pose places each leg either by fixed angles or by a two-bone
 * solve against the ground. The order matters: the clips and the measurements read part indices
 * that exist only once BuildModel has run.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// 斥候级：快矮机，脑袋是一片亮着的镜头。
    /// </summary>
    public static class CoreMachineScout
    {
        public const string Id = "Scout";
        /// <summary>
        /// Every part offset in Part and every mesh is given in unscaled units and multiplied by
        /// this factor. The leg solve in Pose also runs unscaled, which is valid because a uniform
        /// scale leaves joint angles unchanged.
        /// </summary>
        public const float Scale = 1.5f;
        /// <summary>
        /// The hull part sits at this height, and Pose places the solver's hull frame here too, so
        /// the two must agree.
        /// </summary>
        public const float HipHeight = 0.66f;
        public const float HipX = 0.31f;
        public const float HipZ = -0.02f;
        /// <summary>
        /// These lengths are both the offsets that hang the shin under the thigh and the foot under
        /// the shin, and the bone lengths in the leg solve. If they diverge from those offsets, the
        /// solved ankle misses its target.
        /// </summary>
        public const float ThighLength = 0.38f;
        public const float ShinLength = 0.44f;
        public const float AnkleHeight = 0.08f;
        /// <summary>
        /// WalkFoot moves a planted foot back over this distance across the three stance ticks,
        /// centred on zero: +0.107, 0, then -0.107.
        /// </summary>
        public const float StepLength = 0.32f;
        /// <summary>
        /// Number of one-tick keys in the Move clip. WalkFoot assumes exactly six: three stance
        /// phases then three swing phases.
        /// </summary>
        public const int WalkTicks = 6;
        /// <summary>
        /// Evaluates to 2.4.
        /// </summary>
        public const float MoveSpeed = 7.2f / 3f;
        public const int FireTick = 0;
        public const int ExplodeTick = 3;
        public const float FootprintRadius = 0.75f;

        /// <summary>
        /// Each call makes a new Builder with its own model, so separate calls share no parts or
        /// poses.
        /// </summary>
        public static CoreMachineDef Create(CoreMachineArt art)
        {
            Builder b = new Builder(art);
            return b.Build();
        }

        private sealed class Builder
        {
            /// <summary>
            /// Part indices returned by model.AddPart, filled by BuildModel and read by Build, Pose
            /// and LegPose. In the arrays, index 0 is the left (negative X) leg and 1 the right.
            /// </summary>
            private readonly CoreMachineArt art;
            private readonly Shooter98Model model = new Shooter98Model();
            private int hull, head, lens, eye, gun, muzzle, smoke, core, lampL, lampR;
            private readonly int[] thigh = new int[2], shin = new int[2], foot = new int[2];

            public Builder(CoreMachineArt art)
            {
                this.art = art;
            }

            public CoreMachineDef Build()
            {
                BuildModel();
                CoreMachineDef def = new CoreMachineDef();
                def.Id = Id;
                def.Model = model;
                def.MuzzlePart = muzzle;
                def.EyePart = eye;
                def.LensPart = lens;
                def.AimPart = head;
                def.CorePart = core;
                def.SmokeParts = new int[] { smoke };
                def.FireTick = FireTick;
                def.ExplodeTick = ExplodeTick;
                // These are the walk ticks where a foot begins its stance phase: the left foot at
                // tick 0, the right at tick 3, since WalkFoot offsets the right leg by three
                // phases.
                def.StepTicks = new int[] { 0, 3 };
                def.FootprintRadius = FootprintRadius;
                def.MoveSpeed = MoveSpeed;
                BuildClips(def);
                // Measurements come after BuildClips because they use the idle clip's first key,
                // which is the stand pose.
                Shooter98Pose stand = def.Clip(CoreMachineAnim.Idle).PoseAtTick(0);
                Shooter98Xform[] w = CoreMachineRig.Parts(model, stand);
                // Uses the world Y of the meshless eye marker in the stand pose.
                def.EyeHeight = w[eye].Ty;
                def.Height = HighestY(stand);
                return def;
            }

            /// <summary>
            /// Transforms every vertex of every meshed part by that part's world transform and
            /// keeps the largest Y. Meshless markers such as the eye, muzzle, smoke and core are
            /// skipped, and a model with no meshes would return float.MinValue.
            /// </summary>
            private float HighestY(Shooter98Pose pose)
            {
                Shooter98Xform[] w = CoreMachineRig.Parts(model, pose);
                float best = float.MinValue;
                for (int p = 0; p < model.PartCount; p++)
                {
                    Shooter98Mesh mesh = model.Mesh(p);
                    if (mesh == null) continue;
                    for (int v = 0; v < mesh.VertexCount; v++)
                    {
                        Shooter98Xform x = w[p];
                        // World Y is the second row of the part's rotation applied to the vertex,
                        // plus the Y translation.
                        float y = x.M10 * mesh.VX[v] + x.M11 * mesh.VY[v] + x.M12 * mesh.VZ[v] + x.Ty;
                        best = Math.Max(best, y);
                    }
                }
                return best;
            }

            // -------------------------------------------------------- model
            private void BuildModel()
            {
                CoreMachinePaint none = CoreMachinePaint.None;

                // hull. Local: hull centre at (0, HipHeight, 0)
                CoreMachineMesh hullMesh = new CoreMachineMesh(art, Scale);
                // The side-paint array has one entry per outline pair: six pairs and six paints
                // here, and five and five for the foot below. The X bounds ±0.24 are the hull's
                // side faces that the decals sit on.
                hullMesh.ExtrudeX(-0.24f, 0.24f,
                    new float[]
                    {
                        -0.36f, -0.10f,
                        -0.34f, 0.24f,
                         0.16f, 0.18f,
                         0.40f, 0.04f,
                         0.36f, -0.10f,
                         0.00f, -0.16f,
                    },
                    CoreMachinePaint.Tex(CoreMachineArt.Plate, 0),
                    CoreMachinePaint.TexMirror(CoreMachineArt.Plate, 0),
                    new CoreMachinePaint[]
                    {
                        Flat(art.G(4)),
                        CoreMachinePaint.Tex(CoreMachineArt.DeckScout, 0),
                        Flat(art.G(2)),
                        CoreMachinePaint.Tex(CoreMachineArt.DeckScout.Sub(2, 3, 12, 7), 0),
                        Flat(art.S(2)), Flat(art.S(3)),
                    });
                CoreMachinePaint emblem = CoreMachinePaint.Tex(CoreMachineArt.Emblem, 0);
                // Each decal is repeated with X negated and the normal reversed, so the two hull
                // sides match.
                hullMesh.Decal(new Dunk98Vec3(0.24f, 0.02f, 0.19f), new Dunk98Vec3(0, 0, 1), new Dunk98Vec3(0, 1, 0), 0.18f, 0.18f, emblem);
                hullMesh.Decal(new Dunk98Vec3(-0.24f, 0.02f, 0.19f), new Dunk98Vec3(0, 0, -1), new Dunk98Vec3(0, 1, 0), 0.18f, 0.18f, emblem);
                CoreMachinePaint warn = Flat(art.A(1));
                hullMesh.Decal(new Dunk98Vec3(0.24f, 0.02f, -0.23f), new Dunk98Vec3(0, 0, 1), new Dunk98Vec3(0, 1, 0), 0.2f, 0.16f, warn);
                hullMesh.Decal(new Dunk98Vec3(-0.24f, 0.02f, -0.23f), new Dunk98Vec3(0, 0, -1), new Dunk98Vec3(0, 1, 0), 0.2f, 0.16f, warn);
                hullMesh.Box(-0.17f, -0.09f, -0.47f, 0.17f, 0.1f, -0.34f,
                    Flat(art.R(2)), Flat(art.R(2)), Flat(art.R(1)), Flat(art.R(4)),
                    none, CoreMachinePaint.Tex(CoreMachineArt.Hazard, 0));
                hullMesh.PrismY(-0.13f, -0.25f, 0.2f, 0.4f, 0.045f, 4,
                    Flat(art.R(2)), Flat(art.R(3)), Flat(art.S(5)));
                hullMesh.Fin(0.16f, 0.22f, -0.28f, 0.17f, 0.56f, -0.33f, 0.16f, 0.22f, -0.24f, art.S(0));
                CoreMachinePaint joint = CoreMachinePaint.Tex(CoreMachineArt.Joint, 0);
                // The hip joint boxes span X 0.23 to 0.37 around HipX 0.31. The joint texture
                // swaps between the first two face slots, as the rust panels on the thighs do, so
                // on each box it faces away from the hull.
                hullMesh.Box(0.23f, -0.09f, -0.11f, 0.37f, 0.09f, 0.07f, joint, none,
                    Flat(art.G(3)), Flat(art.G(5)), Flat(art.G(4)), Flat(art.G(5)));
                hullMesh.Box(-0.37f, -0.09f, -0.11f, -0.23f, 0.09f, 0.07f, none, joint,
                    Flat(art.G(3)), Flat(art.G(5)), Flat(art.G(4)), Flat(art.G(5)));
                // Parent -1 makes the hull the root, placed at HipHeight.
                hull = Part("Hull", -1, 0f, HipHeight, 0f, hullMesh.Mesh);

                // head, lens and eye
                CoreMachineMesh bandMesh = new CoreMachineMesh(art, Scale);
                bandMesh.Box(-0.035f, -0.03f, -0.035f, 0.035f, 0.01f, 0.035f,
                    Flat(art.S(1)), Flat(art.S(1)), none, none, Flat(art.S(0)), Flat(art.S(2)));
                CoreMachinePaint lensLit = CoreMachinePaint.Tex(CoreMachineArt.LensScout, 0);
                bandMesh.Box(-0.10f, -0.15f, -0.07f, 0.10f, -0.02f, 0.12f,
                    Flat(art.G(3)), Flat(art.G(3)), Flat(art.G(2)), Flat(art.G(5)), lensLit, Flat(art.G(4)));
                // Hangs the head under the front of the hull. The lit lens texture is on the head
                // box's front face at z 0.12.
                head = Part("Head", hull, 0f, -0.11f, 0.28f, bandMesh.Mesh);
                CoreMachineMesh lensMesh = new CoreMachineMesh(art, Scale);
                lensMesh.PlateZ(-0.10f, -0.15f, 0.10f, -0.02f, 0.00f, CoreMachinePaint.Tex(CoreMachineArt.LensScoutLit, 0));
                // The lens plate covers the same X and Y span as the head's front face and sits
                // just ahead of it at 0.122. When Lens is false, Pose pulls it back 0.03 to 0.092,
                // behind that face.
                lens = Part("Lens", head, 0f, 0f, 0.122f, lensMesh.Mesh);
                // A marker with no mesh. Build reads EyeHeight from its world position.
                eye = Part("Eye", head, 0.05f, -0.08499999f, 0.12f, null);

                // gun arm + barrel
                CoreMachineMesh armMesh = new CoreMachineMesh(art, Scale);
                armMesh.Box(-0.05f, -0.02f, -0.05f, 0.05f, 0.05f, 0.05f,
                    Flat(art.S(1)), Flat(art.S(1)), none, none, Flat(art.S(0)), Flat(art.S(2)));
                armMesh.Box(-0.065f, 0.04f, -0.16f, 0.065f, 0.15f, 0.12f,
                    Flat(art.G(3)), Flat(art.G(3)), Flat(art.G(1)), Flat(art.G(5)), CoreMachinePaint.Tex(CoreMachineArt.Hazard, 0), Flat(art.G(4)));
                armMesh.Box(-0.02f, 0.075f, 0.12f, 0.02f, 0.115f, 0.44f, Flat(art.G(4)), Flat(art.G(4)), Flat(art.G(3)), Flat(art.G(6)), Flat(art.S(5)), none);
                gun = Part("Gun", hull, 0.09f, 0.2f, -0.08f, armMesh.Mesh);
                // The muzzle marker sits at the barrel's vertical centre, 0.095 between 0.075 and
                // 0.115, and just past its end at 0.44.
                muzzle = Part("Muzzle", gun, 0f, 0.095f, 0.45f, null);

                // legs
                for (int side = 0; side < 2; side++)
                {
                    float sx = (side == 0 ? -1 : 1);
                    string tag = (side == 0 ? "L" : "R");
                    // The rust strip is offset by side times six, so each leg samples a different
                    // part of the texture.
                    CoreMachinePaint rust = CoreMachinePaint.Tex(CoreMachineArt.Rust.Sub(side * 6, 0, 4, 16), 0);
                    CoreMachinePaint mech = Flat(art.A(2));
                    CoreMachineMesh thighMesh = new CoreMachineMesh(art, Scale);
                    thighMesh.Box(-0.05f, -0.38f, -0.065f, 0.05f, 0.05f, 0.065f,
                        sx > 0 ? rust : Flat(art.G(3)), sx < 0 ? rust : Flat(art.G(3)), none, Flat(art.G(5)), Flat(art.G(2)), Flat(art.G(4)));
                    thighMesh.Box(-0.022f, -0.31f, 0.065f, 0.022f, 0f, 0.105f, mech, mech, none, Flat(art.S(2)), Flat(art.A(1)), none);
                    // Hangs each thigh at (±HipX, 0, HipZ) on the hull, the same hip point LegPose
                    // solves from.
                    thigh[side] = Part("Thigh" + tag, hull, sx * HipX, 0f, HipZ, thighMesh.Mesh);
                    CoreMachineMesh shinMesh = new CoreMachineMesh(art, Scale);
                    shinMesh.Box(-0.06f, -0.05f, -0.06f, 0.06f, 0.05f, 0.06f, Flat(art.S(1)), Flat(art.S(1)), Flat(art.S(0)), Flat(art.S(3)), Flat(art.S(1)), Flat(art.S(2)));
                    shinMesh.Box(-0.04f, -0.45f, -0.045f, 0.04f, -0.04f, 0.045f, Flat(art.G(4)), Flat(art.G(4)), none, Flat(art.G(6)), Flat(art.G(3)), Flat(art.G(5)));
                    shin[side] = Part("Shin" + tag, thigh[side], 0f, -ThighLength, 0f, shinMesh.Mesh);
                    CoreMachineMesh footMesh = new CoreMachineMesh(art, Scale);
                    footMesh.ExtrudeX(-0.07f, 0.07f,
                        new float[] { -0.11f, -0.08f, -0.09f, -0.02f, 0.02f, 0.035f, 0.17f, -0.03f, 0.20f, -0.08f },
                        Flat(art.S(1)), Flat(art.S(1)),
                        new CoreMachinePaint[] { Flat(art.S(2)), Flat(art.G(4)), Flat(art.G(3)), Flat(art.A(1)), Flat(art.S(4)) });
                    foot[side] = Part("Foot" + tag, shin[side], 0f, -ShinLength, 0f, footMesh.Mesh);
                }

                // The smoke marker shares the X and Z of the prism built on the hull at (-0.13,
                // -0.25).
                smoke = Part("Smoke", hull, -0.13f, 0.40f, -0.25f, null);
                core = Part("Core", hull, 0f, 0.04f, 0f, null);
                CoreMachineMesh lampMesh = new CoreMachineMesh(art, Scale);
                // Each lamp gets its own mesh because the plates face opposite ways, -1 and 1.
                lampMesh.PlateX(0, 0, 0, 0.025f, 0.12f, -1, CoreMachinePaint.Tex(CoreMachineArt.Lamps, 0));
                // The lamps sit at ±0.243, just outside the hull sides at ±0.24. When Lens is
                // false, Pose moves each inward by 0.03 to ±0.213, inside the hull.
                lampL = Part("LampL", hull, -0.243f, 0.14f, -0.05f, lampMesh.Mesh);
                CoreMachineMesh lampMesh2 = new CoreMachineMesh(art, Scale);
                lampMesh2.PlateX(0, 0, 0, 0.025f, 0.12f, 1, CoreMachinePaint.Tex(CoreMachineArt.Lamps, 0));
                lampR = Part("LampR", hull, 0.243f, 0.14f, -0.05f, lampMesh2.Mesh);
            }

            private static CoreMachinePaint Flat(byte c) { return CoreMachinePaint.Flat(c); }

            /// <summary>
            /// Every parent passed here is an index already returned by an earlier call, so parents
            /// always precede children.
            /// </summary>
            private int Part(string name, int parent, float x, float y, float z, Shooter98Mesh mesh)
            {
                return model.AddPart(name, parent, x * Scale, y * Scale, z * Scale, mesh);
            }

            // -------------------------------------------------------- poses
            private sealed class Spec
            {
                public float Pitch = 4f;
                public float Dy, Dz, Roll, Yaw, HeadYaw, HeadRoll;
                public float HeadPitch = -4f;
                public float HeadDx, HeadDy, HeadDz, GunYaw, GunRoll, GunRecoil;
                public float GunPitch = 2f;
                public Leg L = new Leg { Z = 0.04f };
                public Leg R = new Leg { Z = -0.04f };
                public bool Lens = true;
                public bool Settle, Rest;

                public Spec Copy()
                {
                    // MemberwiseClone alone would share the Leg objects. Copying them keeps edits
                    // such as crouch.L.Z from changing stand.
                    Spec c = (Spec)MemberwiseClone();
                    c.L = L.Copy();
                    c.R = R.Copy();
                    return c;
                }
            }

            /// <summary>
            /// With Ik true, the leg is placed at a ground target of Z, Lift and FootPitch.
            /// Otherwise it uses the stored joint angles. Step and Angles each switch the mode.
            /// </summary>
            private sealed class Leg
            {
                public float Z, Lift, FootPitch, Thigh, ThighRoll, Shin, Foot, FootRoll;
                public bool Ik = true;
                public Leg Copy() { return (Leg)MemberwiseClone(); }
                public void Step(float z, float lift, float footPitch)
                { Ik = true; Z = z; Lift = lift; FootPitch = footPitch; }
                public void Angles(float thigh, float shin, float foot, float thighRoll = 0f, float footRoll = 0f)
                { Ik = false; Thigh = thigh; Shin = shin; Foot = foot; ThighRoll = thighRoll; FootRoll = footRoll; }
            }

            /// <summary>
            /// The hull rotation and offset are set first. The legs are then solved against hx,
            /// which is built from the same values in unscaled units. Head, gun, lens and lamps
            /// follow. ScaleOffsets converts all offsets to scaled units before Rest or Settle run,
            /// and Rest takes precedence over Settle.
            /// </summary>
            private Shooter98Pose Pose(Spec s)
            {
                Shooter98Pose p = model.NewPose();
                p.Set(hull, s.Pitch, s.Yaw, s.Roll).Offset(hull, 0f, s.Dy, s.Dz);
                Shooter98Xform hx = Shooter98Xform.FromEulerDegrees(s.Pitch, s.Yaw, s.Roll, 0f, HipHeight + s.Dy, s.Dz);
                LegPose(p, hx, s, s.L, 0);
                LegPose(p, hx, s, s.R, 1);
                p.Set(head, s.HeadPitch, s.HeadYaw, s.HeadRoll);
                p.Offset(head, s.HeadDx, s.HeadDy, s.HeadDz);
                p.Set(gun, s.GunPitch, s.GunYaw, s.GunRoll);
                // Recoil pulls the gun back along its local -Z.
                p.Offset(gun, 0, 0, -s.GunRecoil);
                p.Offset(lens, 0, 0, s.Lens ? 0 : -0.03f);       // dark lens recessed
                p.Offset(lampL, s.Lens ? 0 : 0.03f, 0, 0);
                p.Offset(lampR, s.Lens ? 0 : -0.03f, 0, 0);
                CoreMachineRig.ScaleOffsets(p, Scale);
                if (s.Rest)
                    CoreMachineRig.Rest(model, p, hull, 0.5f, 400);
                else if (s.Settle)
                    CoreMachineRig.Settle(model, p, hull);
                return p;
            }

            // Places one leg: fixed angles, or a two-bone solve that puts the ankle
            // on the ground target in the leg's swing plane.
            private void LegPose(Shooter98Pose p, in Shooter98Xform hx, Spec s, Leg leg, int side)
            {
                if (!leg.Ik)
                {
                    // Fixed angles carry no yaw on any of the three joints.
                    p.Set(thigh[side], leg.Thigh, 0f, leg.ThighRoll);
                    p.Set(shin[side], leg.Shin, 0f, 0f);
                    p.Set(foot[side], leg.Foot, 0f, leg.FootRoll);
                    return;
                }

                float hipX = side == 0 ? -HipX : HipX;
                Shooter98Xform body = hx;
                // The hip in world space and the hull's local X axis in world space.
                Dunk98Vec3 hip = body.Point(new Dunk98Vec3(hipX, 0f, HipZ));
                body = hx;
                Dunk98Vec3 axis = body.Direction(new Dunk98Vec3(1f, 0f, 0f));
                // A planted foot has Lift 0, which puts the ankle 0.08 above the ground.
                float footY = AnkleHeight + leg.Lift;
                float footZ = leg.Z;
                // Picks the target X so that the hip-to-foot vector has no component along the
                // hull's X axis. This keeps the target in the plane the knee can bend in, since
                // thigh and shin only pitch.
                float footX = hip.X - ((footY - hip.Y) * axis.Y + (footZ - hip.Z) * axis.Z) / axis.X;
                float dx = footX - hip.X;
                float dy = footY - hip.Y;
                float dz = footZ - hip.Z;
                // Dotting the world delta with the hull's rotation columns gives the target in
                // hull-local Y and Z. Local X is zero by the choice of footX.
                float localY = hx.M01 * dx + hx.M11 * dy + hx.M21 * dz;
                float localZ = hx.M02 * dx + hx.M12 * dy + hx.M22 * dz;

                double upper = ThighLength;
                double lower = ShinLength;
                double reach = Math.Sqrt(localY * localY + localZ * localZ);
                // Clamps the reach inside 0.06 to 0.82, the lengths the two bones can span, with a
                // small margin. An unreachable target then leaves the leg almost straight instead
                // of producing NaN from Acos.
                reach = Math.Max(Math.Abs(upper - lower) + 0.0001, Math.Min(upper + lower - 0.0001, reach));
                // Measured from straight down. A positive angle swings the limb toward -Z, as the
                // knee formula below shows.
                double toFoot = Math.Atan2(-localZ, -localY);
                // Uses the law of cosines for the angle at the hip. For a target 0.6 straight
                // below the hip, the hip angle is acos(0.3108 / 0.456), about 47 degrees.
                double bend = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (upper * upper + reach * reach - lower * lower) / (2.0 * upper * reach))));
                double thighAngle = toFoot + bend;
                double kneeZ = -upper * Math.Sin(thighAngle);
                double kneeY = -upper * Math.Cos(thighAngle);
                // The shin angle is relative to the thigh. In the 0.6 example, the knee lands at
                // (y -0.259, z -0.278) and the shin angle comes out near -86 degrees.
                double shinAngle = Math.Atan2(-(localZ - kneeZ), -(localY - kneeY)) - thighAngle;
                float thighDeg = (float)(thighAngle * (180.0 / Math.PI));
                float shinDeg = (float)(shinAngle * (180.0 / Math.PI));
                p.Set(thigh[side], thighDeg, 0f, 0f);
                p.Set(shin[side], shinDeg, 0f, 0f);

                // keep the sole level with the ground, facing the body's heading
                Shooter98Xform shinWorld = Shooter98Xform.Combine(hx, Shooter98Xform.FromEulerDegrees(thighDeg + shinDeg, 0f, 0f, 0f, 0f, 0f));
                Shooter98Xform footWorld = Shooter98Xform.FromEulerDegrees(leg.FootPitch, s.Yaw, 0f, 0f, 0f, 0f);
                Shooter98Xform footLocal = CoreMachineRig.TransposeTimes(shinWorld, footWorld);
                CoreMachineRig.Euler(footLocal, out float footPitch, out float footYaw, out float footRoll);
                p.Set(foot[side], footPitch, footYaw, footRoll);
            }

            /// <summary>
            /// Phases 0 to 2 keep the foot down and move it back from 0.107 to -0.107. Phases 3 to
            /// 5 swing it forward again with lifts of 0.08, 0.12 and 0.05 above the planted height.
            /// For example, phase 3 gives Z -0.107 and an ankle height of 0.16, with the toe
            /// pitched 20.
            /// </summary>
            private void WalkFoot(Leg leg, int phase)
            {
                if (phase < 3)
                {
                    leg.Step(0.16f - StepLength * (phase + 0.5f) / 3f, 0f, 0f);
                }
                else
                {
                    int w = phase - 3;
                    leg.Step(-0.16f + StepLength * (w + 0.5f) / 3f, new float[] { AnkleHeight, 0.12f, 0.05f }[w],
                        new float[] { 20f, 0f, -10f }[w]);
                }
            }

            /// <summary>
            /// Each clip is stored at its animation's index. The number after each pose is its tick
            /// count, so Idle runs 24 ticks and loops, and s0 both opens and closes it.
            /// </summary>
            private void BuildClips(CoreMachineDef d)
            {
                Spec stand = new Spec();

                // 0 Idle: look left, hold, look right, hold, look up, return, pause.
                Spec peekL = stand.Copy();
                peekL.HeadYaw = -30; peekL.HeadPitch = -8; peekL.Yaw = -4;
                Spec peekLHold = peekL.Copy();
                peekLHold.HeadYaw = -26f; peekLHold.Dy = -0.012f;
                Spec peekR = stand.Copy();
                peekR.HeadYaw = 20; peekR.HeadPitch = 0; peekR.HeadRoll = 4; peekR.Yaw = 3;
                Spec peekRHold = peekR.Copy();
                peekRHold.Dy = -0.012f;
                Spec peekRd = stand.Copy(); peekRd.HeadPitch = 10;
                Shooter98Pose s0 = Pose(stand);
                d.Clips[(int)CoreMachineAnim.Idle] = new Shooter98Clip("Idle", true)
                    .Key(s0, 6)
                    .Key(Pose(peekL), 2)
                    .Key(Pose(peekLHold), 5)
                    .Key(Pose(peekR), 2)
                    .Key(Pose(peekRHold), 4)
                    .Key(Pose(peekRd), 2)
                    .Key(s0, 3);

                // 1 Move: biped walk cycle.
                float[] walkBob = { -0.03f, -0.005f, -0.015f };
                Shooter98Clip move = new Shooter98Clip("Move", true);
                for (int i = 0; i < WalkTicks; i++)
                {
                    Spec s = stand.Copy();
                    s.Pitch = 8f;
                    s.HeadPitch = -10f + (i % 3 == 0 ? 4f : 0f);
                    s.HeadYaw = (i % 2 == 0) ? 3f : -3f;
                    s.Dy = walkBob[i % 3];
                    // The body rolls -3 for the first half of the cycle and +3 for the second.
                    s.Roll = i < 3 ? -3f : 3f;
                    s.GunPitch = -1f;
                    WalkFoot(s.L, i);
                    // Offsetting the right leg by three phases puts it in swing while the left leg
                    // is planted.
                    WalkFoot(s.R, (i + 3) % WalkTicks);
                    move.Key(Pose(s), 1);
                }

                d.Clips[(int)CoreMachineAnim.Move] = move;
                // The crouch pose is built once and shared as the closing key of Notice and Fire.
                Spec crouch = stand.Copy();
                crouch.Dy = -0.05f;
                crouch.Pitch = 7f;
                crouch.HeadPitch = -9f;
                crouch.GunPitch = -3f;
                crouch.L.Z = 0.09f;
                crouch.R.Z = -0.08f;
                Shooter98Pose poseSettled = Pose(crouch);
                Spec noticeL = stand.Copy();
                noticeL.HeadYaw = 34f;
                noticeL.HeadPitch = 2f;
                Spec noticeR = stand.Copy();
                noticeR.HeadYaw = -7f;
                noticeR.HeadPitch = -12f;
                noticeR.Dy = 0.02f;
                noticeR.Pitch = 0f;
                noticeR.GunPitch = -2f;
                d.Clips[(int)CoreMachineAnim.Notice] = new Shooter98Clip("Notice", false)
                    .Key(Pose(noticeL), 1)
                    .Key(Pose(noticeR), 1)
                    .Key(poseSettled, 6);

                // Both fire keys derive from crouch, so the recoil starts and ends in the crouch
                // stance. The peak pulls the gun back 0.05, which is 0.075 after scaling.
                Spec firePeak = crouch.Copy(); firePeak.GunRecoil = 0.05f;
                                firePeak.GunPitch = -11f; firePeak.Pitch = 4f;
                                firePeak.Dz = -0.012f;
                Spec fireC = crouch.Copy(); fireC.GunRecoil = 0.02f;
                                fireC.GunPitch = -5f; fireC.Pitch = 6f;
                d.Clips[(int)CoreMachineAnim.Fire] = new Shooter98Clip("Fire", false)
                    .Key(Pose(firePeak), 1)
                    .Key(Pose(fireC), 1)
                    .Key(poseSettled, 3);

                // 4 Hit: reaction, overshoot, recovery.
                Spec taken = stand.Copy();
                taken.Roll = 14f;
                taken.Pitch = -8f;
                taken.Dy = 0.01f;
                taken.Dz = -0.05f;
                // Lens false recesses the lens and pulls both lamps inside the hull.
                taken.HeadYaw = 22f; taken.HeadRoll = -16f; taken.HeadPitch = -14f; taken.GunPitch = 14f; taken.Lens = false;
                Spec overshoot = stand.Copy();
                overshoot.Roll = -7f;
                overshoot.Pitch = 6f;
                overshoot.Dy = -0.06f;
                overshoot.Dz = -0.02f;
                overshoot.HeadYaw = -10f; overshoot.HeadRoll = 6f; overshoot.GunPitch = -4f;
                Spec recov = stand.Copy();
                recov.Roll = 3f;
                recov.Pitch = 5f;
                recov.Dy = -0.03f;
                // Ends on s0, the stand pose that also starts Idle.
                d.Clips[(int)CoreMachineAnim.Hit] = new Shooter98Clip("Hit", false)
                    .Key(Pose(taken), 1)
                    .Key(Pose(overshoot), 1)
                    .Key(Pose(recov), 2)
                    .Key(s0, 2);

                d.Clips[(int)CoreMachineAnim.Destroyed] = BuildDestroyed(stand);
            }

            /// <summary>
            /// Staged fall: reaction, collapse, head knocked loose, then the wreck at rest.
            /// </summary>
            private Shooter98Clip BuildDestroyed(Spec stand)
            {
                // Ten ticks in all. ExplodeTick 3 lands on the headDetach key when counting from
                // zero.
                Spec reaction = stand.Copy();
                reaction.Roll = 18;
                reaction.Pitch = -12f;
                reaction.Dz = -0.04f;
                reaction.HeadYaw = 28f; reaction.HeadRoll = -20f; reaction.GunPitch = 18f;
                reaction.Lens = false;

                Spec fall1 = stand.Copy();
                fall1.Roll = 24f;
                fall1.Pitch = 8;
                fall1.Dy = -0.20f;
                fall1.HeadYaw = 34f; fall1.HeadPitch = 22f; fall1.GunPitch = 30f;
                // From here the falling keys are passed through CoreMachineRig.Settle after
                // scaling.
                fall1.Settle = true;

                Spec fall2 = stand.Copy();
                fall2.Roll = 30;
                fall2.Pitch = 8;
                fall2.Dy = -0.28f;
                fall2.Settle = true;
                fall2.HeadYaw = 34f; fall2.HeadPitch = 30f; fall2.GunPitch = 36f;
                fall2.Lens = false;

                Spec headDetach = stand.Copy();
                headDetach.Roll = 22f;
                headDetach.Pitch = -6f;
                headDetach.Dy = -0.22f;
                headDetach.HeadDy = 0.07f;
                headDetach.HeadDz = -0.03f;
                headDetach.HeadPitch = -50f;
                headDetach.HeadRoll = 30f;
                headDetach.HeadYaw = 30f;
                headDetach.GunPitch = -40f;
                headDetach.GunYaw = 25f;
                headDetach.Lens = false;
                headDetach.Settle = true;

                Spec debrisA = stand.Copy();
                debrisA.Roll = 18f; debrisA.Pitch = 14f;
                // The legs switch to fixed angles. Opposite thigh and foot roll signs splay the
                // two sides outward symmetrically.
                debrisA.L.Angles(0f, -50f, 30f, -60f, 50f);
                debrisA.R.Angles(0f, -55f, 30f, 62f, -50f);
                debrisA.HeadDy = 0.04f;
                debrisA.HeadPitch = 30f; debrisA.HeadRoll = 30f; debrisA.HeadYaw = 25f;
                debrisA.GunPitch = 10f; debrisA.GunYaw = 30f; debrisA.GunRoll = 15f; debrisA.Lens = false;
                debrisA.Settle = true;

                Spec debrisB = stand.Copy();
                debrisB.Roll = 6f; debrisB.Pitch = 4f;
                debrisB.L.Angles(-6f, -48f, 40f, -82f, 70f);
                debrisB.R.Angles(8f, -62f, 50f, 84f, -75f);
                debrisB.HeadDx = -0.05f; debrisB.HeadDy = 0.07f; debrisB.HeadPitch = 28f;
                debrisB.HeadRoll = 32f; debrisB.HeadYaw = 22f;
                debrisB.GunPitch = 22f; debrisB.GunYaw = 38f; debrisB.GunRoll = 24f; debrisB.Lens = false;
                // Only this pose uses Rest, which takes precedence over Settle in Pose.
                debrisB.Rest = true;
                Shooter98Pose settled = Pose(debrisB);
                // The clone changes only the gun, to yaw 30 and pitch 16 from the 38 and 22 on
                // debrisB. The last three keys therefore twitch the gun while the rested hull
                // stays exactly the same.
                Shooter98Pose debrisC = settled.Clone();
                debrisC.Yaw[gun] = 30f;
                debrisC.Pitch[gun] = 16f;

                return new Shooter98Clip("Destroyed", false)
                    .Key(Pose(reaction), 1).Key(Pose(fall1), 1).Key(Pose(fall2), 1)
                    .Key(Pose(headDetach), 2).Key(Pose(debrisA), 2)
                    .Key(settled, 1).Key(debrisC, 1).Key(settled, 1);
            }
        }
    }
}
