/*
 * Builds the patrol drone enemy. Create hands the palette to a Builder, which first adds the parts
 * to a Shooter98Model: the chassis is the root, with wheels, beacon and mast under it, then the
 * camera head with its lens, flash and muzzle. It then builds the five clips from Spec values,
 * which Pose turns into part rotations, offsets and hide flags. Last, it measures the standing and
 * wrecked heights from clip poses. The Builder keeps part indices in fields, so BuildModel must
 * run before any Pose call.
 */
namespace InternetCafeIdle
{
    // Patrol drone enemy built from boxes and wheels.
    //   Root "Chassis" carries the body, a front wheel (WheelF) and two rear wheels (WheelL/WheelR).
    //   - Beacon: a light atop the body, blinking in the idle sweep.
    //   - Mast: a strut at the back of the body carrying the Camera head, which holds the Lens,
    //     the Flash (shown only on shot poses) and the Muzzle marker.
    // Clips: Idle (camera sweep), Walk (wheels turn, body bobs), Attack (aim, then three shots),
    // Pain (knocked back, then settles), Death (topples, left wheel falls off, lights out).
    public sealed class PartWayEnemyModel
    {
        /// <summary>
        /// Size of Clips. Clip casts the PartWayEnemyAnim value straight to an index, so this count
        /// has to cover every enum value used with it; Build fills Idle, Walk, Attack, Pain and
        /// Death.
        /// </summary>
        public const int AnimCount = 5;
        public string Id;
        public Shooter98Model Model;
        public readonly Shooter98Clip[] Clips = new Shooter98Clip[AnimCount];
        /// <summary>
        /// Part index of the mesh-less marker that shots leave from. It stays -1 until Build copies
        /// in the index the Builder got from AddPart.
        /// </summary>
        public int MuzzlePart = -1;
        /// <summary>
        /// Tick of the Attack clip on which the first shot falls. Build copies
        /// PartWayEnemyPatroller.ReleaseTick here.
        /// </summary>
        public int ReleaseTick;
        /// <summary>
        /// Top of the model in the first Idle pose: the highest world Y of any visible vertex, as
        /// measured by PartWayEnemyRig.Extent.
        /// </summary>
        public float Height;
        /// <summary>
        /// Same measurement taken at the Death clip's TickCount, so it gives the height of the
        /// wreck rather than of the standing drone.
        /// </summary>
        public float WreckHeight;

        public Shooter98Clip Clip(PartWayEnemyAnim a)
        {
            return Clips[(int)a];
        }
    }

    public static class PartWayEnemyPatroller
    {
        public const string Id = "patroller";
        /// <summary>
        /// Matches the Attack clip: its aim and cool keys last 2 ticks each, so the first fire key
        /// starts at tick 2 + 2 = 4.
        /// </summary>
        public const int ReleaseTick = 4;
        // Wheel radius and axle height.
        public const float WheelR = 0.22f;
        /// <summary>
        /// WheelX puts its vertices at half-step angles, so the octagon's lowest flat face lies
        /// WheelR × cos 22.5° = 0.22 × 0.9239 ≈ 0.2033 below the axle. An axle at this height makes
        /// that face rest on y = 0.
        /// </summary>
        public const float AxleY = 0.2033f;

        /// <summary>
        /// Each call uses a fresh Builder and a fresh Shooter98Model, so no part indices or meshes
        /// carry over between calls.
        /// </summary>
        public static PartWayEnemyModel Create(PartWayPalette pal)
        {
            Builder b = new Builder(pal);
            return b.Build();
        }

        private sealed class Builder
        {
            private readonly PartWayPalette pal;
            /// <summary>
            /// Part indices returned by AddPart in BuildModel. Pose reads them, so they mean
            /// something only after BuildModel has run.
            /// </summary>
            private int chassis, wheelF, wheelL, wheelR, mast, cam, lens, flash, beacon, muzzle;
            private readonly Shooter98Model model = new Shooter98Model();

            public Builder(PartWayPalette pal)
            {
                this.pal = pal;
            }

            public PartWayEnemyModel Build()
            {
                // Parts must exist before the model object is filled in, because MuzzlePart is
                // taken from the muzzle index set here.
                BuildModel();
                PartWayEnemyModel m = new PartWayEnemyModel
                {
                    Id = Id,
                    Model = model,
                    MuzzlePart = muzzle,
                    ReleaseTick = ReleaseTick
                };
                BuildClips(m);
                float lo, hi;
                // Heights come from clip poses, so they can only be measured after BuildClips; lo
                // is not kept.
                PartWayEnemyRig.Extent(model, m.Clip(PartWayEnemyAnim.Idle).PoseAtTick(0), out lo, out hi);
                m.Height = hi;
                Shooter98Clip death = m.Clip(PartWayEnemyAnim.Death);
                // Posed at the clip's TickCount, so the measurement is taken on the wreck at the
                // end of Death rather than on a standing pose.
                PartWayEnemyRig.Extent(model, death.PoseAtTick(death.TickCount), out lo, out hi);
                m.WreckHeight = hi;
                return m;
            }

            /// <summary>
            /// Builds a 16×16 texture from two palette letters, one string per row, and lets the
            /// palette turn the rows into a texture.
            /// </summary>
            private Shooter98Texture Hazard()
            {
                string[] rows = new string[16];
                for (int item = 0; item < 16; item++)
                {
                    // 4 px diagonal stripes.
                    char[] r = new char[16];
                    for (int x = 0; x < 16; x++)
                    {
                        // The band index is (x + row) / 4, so the letter flips every 4 columns and
                        // each row starts one column earlier. Example: row 0 gives B for x 0–3 and
                        // h for x 4–7, while row 1 already switches to h at x = 3.
                        r[x] = ((x + item) / 4 & 1) == 0 ? 'B' : 'h';
                    }
                    rows[item] = new string(r);
                }
                return pal.Tex(rows);
            }

            private void BuildModel()
            {
                PartWayPalette p = pal;
                // ---- Body (everything but the articulated parts) ----
                Shooter98Mesh m = new Shooter98Mesh();
                // The hazard texture is added to the chassis mesh once, and its index is reused by
                // both bumper boxes.
                int hazard = m.AddTexture(Hazard());
                // Main hull.
                PartWayEnemyRig.Box(m, -0.50f, 0.32f, -0.66f, 0.50f, 0.98f, 0.58f, p.Be(1), p.Be(1), p.Be(0), p.St(6), p.Be(2), p.Be(2));
                // Lower hull.
                PartWayEnemyRig.Box(m, -0.46f, 0.20f, -0.60f, 0.46f, 0.32f, 0.52f, p.St(4), p.St(4), p.St(5), p.St(7), p.St(5), p.St(5));
                // Trim band around the sides and back.
                PartWayEnemyRig.Box(m, 0.50f, 0.62f, -0.64f, 0.515f, 0.73f, 0.56f, p.O(1), p.O(1), p.O(0), p.O(3), p.O(1), p.O(1));
                // The side bands sit just outside x = ±0.50 and the back band just behind z =
                // -0.66. All three stand 0.015 proud of the hull faces.
                PartWayEnemyRig.Box(m, -0.515f, 0.62f, -0.64f, -0.50f, 0.73f, 0.56f, p.O(1), p.O(1), p.O(0), p.O(3), p.O(1), p.O(1));
                PartWayEnemyRig.Box(m, -0.50f, 0.62f, -0.675f, 0.50f, 0.73f, -0.66f, p.O(1), p.O(1), p.O(0), p.O(3), p.O(1), p.O(1));
                // Side panels.
                PartWayEnemyRig.Box(m, 0.50f, 0.38f, -0.32f, 0.508f, 0.57f, PartWayEnemyPatroller.WheelR, p.Be(3), p.Be(3), p.Be(3), p.Be(3), p.Be(3), p.Be(3));
                // Panels are 0.008 thick and start at the hull face, so they read as flat plates
                // on ±x.
                PartWayEnemyRig.Box(m, -0.508f, 0.38f, -0.32f, -0.50f, 0.57f, PartWayEnemyPatroller.WheelR, p.Be(3), p.Be(3), p.Be(3), p.Be(3), p.Be(3), p.Be(3));
                // Strip on the front face.
                PartWayEnemyRig.Box(m, -0.36f, 0.78f, 0.58f, 0.36f, 0.88f, 0.595f, p.St(6), p.St(6), p.St(5), p.St(7), p.St(7), p.St(7));
                // Hazard-striped bumpers, front and back.
                m.BoxTex(-0.47f, 0.14f, 0.52f, 0.47f, 0.34f, 0.70f, hazard, 0f, 0f, 16f, 4f, 0);
                // The front bumper spans z 0.52–0.70, reaching past the hull's 0.58 face. The rear
                // one sits behind the hull's -0.66 face.
                m.BoxTex(-0.40f, 0.24f, -0.74f, 0.40f, 0.40f, -0.66f, hazard, 0f, 0f, 16f, 4f, 0);
                // Block over the front wheel.
                PartWayEnemyRig.Box(m, -0.12f, 0.20f, 0.34f, 0.12f, 0.34f, 0.50f, p.St(3), p.St(3), p.St(2), p.St(5), p.St(4), p.St(4));
                // Rear axle bar.
                PartWayEnemyRig.Box(m, -0.60f, 0.18f, -0.50f, 0.60f, 0.26f, -0.38f, p.St(4), p.St(4), p.St(3), p.St(6), p.St(5), p.St(5));
                // Mast foot plate.
                PartWayEnemyRig.Box(m, -0.10f, 0.98f, -0.50f, 0.10f, 1.02f, -0.30f, p.St(2), p.St(2), p.St(1), p.St(4), p.St(3), p.St(3));
                // Parent -1 makes the chassis the root. Every other part hangs from it directly or
                // through the mast and camera, so root offsets from Pose and Settle move the whole
                // drone.
                chassis = model.AddPart("Chassis", -1, 0f, 0f, 0f, m.Finish());

                // ---- WheelF: the front wheel ----
                Shooter98Mesh wf = new Shooter98Mesh();
                PartWayEnemyRig.WheelX(wf, 0f, 0f, 0f, PartWayEnemyPatroller.WheelR, 0.07f, 8, p.St(5), p.St(7), p.St(3));
                // The front wheel is centred on x = 0 under the front block, 0.42 ahead of the
                // chassis origin.
                wheelF = model.AddPart("WheelF", chassis, 0f, PartWayEnemyPatroller.AxleY, 0.42f, wf.Finish());

                // ---- WheelL/R: the rear wheels, one on each side. ----
                int i;
                Shooter98Mesh ws;
                // i = 0 builds WheelL at x = -0.60 and i = 1 builds WheelR at x = +0.60, both 0.44
                // behind the origin. The rear wheels are 0.08 half-wide, against the front wheel's
                // 0.07.
                for (i = 0; i < 2; i++)
                {
                    float sign = i == 0 ? -1f : 1f;
                    ws = new Shooter98Mesh();
                    PartWayEnemyRig.WheelX(ws, 0f, 0f, 0f, PartWayEnemyPatroller.WheelR, 0.08f, 8, p.St(5), p.St(7), p.St(3));
                    int id = model.AddPart(i == 0 ? "WheelL" : "WheelR", chassis, sign * 0.60f, PartWayEnemyPatroller.AxleY, -0.44f, ws.Finish());
                    if (i == 0)
                    {
                        wheelL = id;
                    }
                    else
                    {
                        wheelR = id;
                    }
                }

                // ---- Beacon (light atop the body) ----
                Shooter98Mesh b = new Shooter98Mesh();
                PartWayEnemyRig.Box(b, -0.10f, 0.00f, -0.06f, 0.10f, 0.09f, 0.06f, p.Lamp, p.Lamp, p.Lamp, p.Lamp, p.Lamp, p.Lamp);
                beacon = model.AddPart("Beacon", chassis, 0f, 0.98f, 0.36f, b.Finish());
                Shooter98Mesh bb = new Shooter98Mesh();
                PartWayEnemyRig.Box(bb, -0.13f, -0.02f, -0.08f, 0.13f, 0.00f, 0.08f, p.St(3), p.St(3), p.St(2), p.St(5), p.St(3), p.St(3));
                // BeaconBase gets no stored index, so Pose never moves or hides it; it stays
                // visible when the beacon light is hidden.
                model.AddPart("BeaconBase", chassis, 0f, 1f, 0.36f, bb.Finish());
                // ---- Mast (strut at the back of the body) and its Camera head. ----
                Shooter98Mesh mb = new Shooter98Mesh();
                PartWayEnemyRig.Box(mb, -0.035f, 0f, -0.035f, 0.035f, 0.76f, 0.035f, p.St(2), p.St(3), p.St(1), p.St(4), p.St(2), p.St(3));
                // The mast pivot is at its foot on the foot plate (y = 1.02), so MastPitch and
                // MastRoll swing the strut and everything on it.
                mast = model.AddPart("Mast", chassis, 0f, 1.02f, -0.40f, mb.Finish());
                Shooter98Mesh camera = new Shooter98Mesh();
                PartWayEnemyRig.Box(camera, -0.14f, -0.09f, -0.18f, 0.14f, 0.09f, 0.14f, p.Be(1), p.Be(1), p.Be(0), p.Be(4), p.St(5), p.Be(2));
                PartWayEnemyRig.Box(camera, -0.12f, 0.06f, 0.14f, 0.12f, 0.10f, PartWayEnemyPatroller.WheelR, p.O(1), p.O(1), p.O(0), p.O(4), p.O(2), p.O(2));
                // The camera is a child of the mast, 0.82 above the mast pivot. Mast rotations
                // carry the head, while CamPitch, CamYaw and CamRoll turn it about its own centre.
                cam = model.AddPart("Camera", mast, 0f, 0.82f, 0f, camera.Finish());

                // ---- Lens: the emitter set into the head's face. ----
                Shooter98Mesh lb = new Shooter98Mesh();
                int a0 = lb.Vertex(-0.065f, 0.055f, 0f), b0 = lb.Vertex(0.065f, 0.055f, 0f);
                int c1 = lb.Vertex(0.065f, -0.065f, 0f), d0 = lb.Vertex(-0.065f, -0.065f, 0f);
                // The lens is two flat quads facing +z: a 0.13-wide Lamp square, and a 0.06 square
                // set 0.004 further forward so it lies in front of the first.
                lb.Quad(a0, b0, c1, d0, p.Lamp, new Dunk98Vec3(0f, 0f, 1f));
                int i0 = lb.Vertex(-0.030f, 0.020f, 0.004f), j0 = lb.Vertex(0.030f, 0.020f, 0.004f);
                int k0 = lb.Vertex(0.030f, -0.030f, 0.004f), l0 = lb.Vertex(-0.030f, -0.030f, 0.004f);
                lb.Quad(i0, j0, k0, l0, p.O(5), new Dunk98Vec3(0f, 0f, 1f));
                // A z of 0.144 puts the lens just ahead of the camera box's front face at z =
                // 0.14, below the visor.
                lens = model.AddPart("Lens", cam, 0f, 0f, 0.144f, lb.Finish());
                // ---- Flash (a Lamp-coloured cross in front of the lens; shown only on shot poses). ----
                Shooter98Mesh fl = new Shooter98Mesh();
                int m0 = fl.Vertex(-0.16f, -0.02f, 0f), n0 = fl.Vertex(0.16f, -0.02f, 0f);
                int o0 = fl.Vertex(0.16f, 0.02f, 0f), p0 = fl.Vertex(-0.16f, 0.02f, 0f);
                // The cross is two 0.32 × 0.04 bars, horizontal then vertical, with the vertical
                // one 0.002 further forward. Both flash quads are passed flags value 1, unlike the
                // lens quads.
                fl.Quad(m0, n0, o0, p0, p.Lamp, new Dunk98Vec3(0f, 0f, 1f), 1);
                int q1 = fl.Vertex(-0.02f, -0.16f, 0.002f), r1 = fl.Vertex(0.02f, -0.16f, 0.002f);
                int s1 = fl.Vertex(0.02f, 0.16f, 0.002f), t1 = fl.Vertex(-0.02f, 0.16f, 0.002f);
                fl.Quad(q1, r1, s1, t1, p.Lamp, new Dunk98Vec3(0f, 0f, 1f), 1);
                // Flash and Muzzle both sit 0.2 in front of the camera centre, so the visible
                // flash appears at the point shots leave from.
                flash = model.AddPart("Flash", cam, 0f, -0.005f, 0.2f, fl.Finish());
                // ---- Muzzle (mesh-less marker for the point shots leave from). ----
                muzzle = model.AddPart("Muzzle", cam, 0f, 0f, 0.2f, null);
            }

            /// <summary>
            /// Turns a Spec into a new pose. The chassis gets tilt and offset, and all three wheels
            /// share one Wheel angle. Only WheelL gets extra roll and an out/down offset. The mast
            /// and camera get their angles, and lens, beacon and flash get hide flags. Zero fields
            /// leave a part at its rest pivot.
            /// </summary>
            private Shooter98Pose Pose(PartWayEnemyPatroller.Spec s)
            {
                Shooter98Pose p = model.NewPose();
                p.Set(chassis, s.Pitch, 0f, s.Roll).Offset(chassis, 0f, s.Dy, s.Dz);
                p.Set(wheelF, s.Wheel, 0f, 0f);
                // Both offsets are negated: a positive WheelLOut moves the left wheel further
                // along -x, away from the body, and a positive WheelLDrop lowers it.
                p.Set(wheelL, s.Wheel, 0f, s.WheelLRoll).Offset(wheelL, -s.WheelLOut, -s.WheelLDrop, 0f);
                p.Set(wheelR, s.Wheel, 0f, 0f);
                p.Set(mast, s.MastPitch, 0f, s.MastRoll);
                p.Set(cam, s.CamPitch, s.CamYaw, s.CamRoll).Offset(cam, 0f, 0f, s.CamDz);
                p.Hide(lens, !s.Lens);
                p.Hide(beacon, !s.Beacon);
                p.Hide(flash, !s.Flash);
                // Settle runs after all rotations and hide flags are set, so it measures the final
                // shape when it moves the root to put the lowest visible point at y = 0.
                if (s.Settle)
                {
                    PartWayEnemyRig.Settle(model, p, chassis);
                }
                return p;
            }

            private void BuildClips(PartWayEnemyModel m)
            {
                // rest is the default Spec: lens and beacon lit, nothing moved. restBeam, left and
                // right switch the beacon off, so the Idle keys alternate lit and unlit while the
                // camera yaw swings between -32° and +28°. The seven Idle keys add up to a 28-tick
                // loop.
                PartWayEnemyPatroller.Spec rest = new PartWayEnemyPatroller.Spec();
                PartWayEnemyPatroller.Spec restBeam = rest.Copy();
                restBeam.Beacon = false;
                PartWayEnemyPatroller.Spec left = restBeam.Copy();
                left.CamYaw = -32f;
                PartWayEnemyPatroller.Spec leftTip = rest.Copy();
                leftTip.CamYaw = -32f;
                leftTip.CamPitch = 6f;
                PartWayEnemyPatroller.Spec right = restBeam.Copy();
                right.CamYaw = 28f;
                PartWayEnemyPatroller.Spec rightTip = rest.Copy();
                rightTip.CamYaw = 28f;
                rightTip.CamPitch = -4f;
                // Idle: the camera sweeps left and right while the beacon blinks.
                m.Clips[(int)PartWayEnemyAnim.Idle] = new Shooter98Clip("Idle", true)
                    .Key(Pose(rest), 4)
                    .Key(Pose(restBeam), 3)
                    .Key(Pose(left), 5)
                    .Key(Pose(leftTip), 4)
                    .Key(Pose(right), 5)
                    .Key(Pose(rightTip), 4)
                    .Key(Pose(restBeam), 3);

                // Walk: the wheels turn, the body bobs and the mast nods.
                Shooter98Clip walk = new Shooter98Clip("Walk", true);
                for (int k = 0; k < 4; k++)
                {
                    // Four 2-tick keys give an 8-tick loop. The wheel reaches 0, 22.5, 45 and 67.5°,
                    // and its two-colour rim repeats every 90° (two 45° sides).
                    PartWayEnemyPatroller.Spec w = (k & 1) == 0 ? rest.Copy() : restBeam.Copy();
                    // Example: k = 3 gives 67.5°, and the loop then returns to the k = 0 key at
                    // 0°, which looks the same as 90°.
                    w.Wheel = k * 22.5f;
                    w.Dy = (k & 1) == 0 ? 0f : 0.012f;
                    w.Pitch = -1.5f;
                    w.MastPitch = (k & 1) == 0 ? -3f : 1f;
                    w.CamPitch = 2f;
                    walk.Key(Pose(w), 2);
                }
                m.Clips[(int)PartWayEnemyAnim.Walk] = walk;

                // Attack: the camera dips to aim, then three shots with the flash shown; the first falls on ReleaseTick.
                PartWayEnemyPatroller.Spec aim = restBeam.Copy();
                aim.Lens = false;
                aim.CamPitch = -8f;
                aim.CamDz = -0.04f;
                aim.MastPitch = -4f;
                aim.Dy = 0.015f;
                PartWayEnemyPatroller.Spec cool = rest.Copy();
                cool.CamPitch = -2f;
                cool.CamDz = -0.02f;
                cool.MastPitch = -2f;
                PartWayEnemyPatroller.Spec fire = rest.Copy();
                fire.Flash = true;
                fire.CamDz = -0.06f;
                fire.CamPitch = -6f;
                fire.Pitch = -2f;
                fire.Dz = -0.02f;
                PartWayEnemyPatroller.Spec relax = rest.Copy();
                relax.CamDz = -0.01f;
                relax.CamPitch = -1f;
                relax.Beacon = false;
                // Fire keys start at ticks 4, 6 and 9 (2 + 2, then + 1 + 1, then + 1 + 2). A
                // 3-tick rest key ends the 15-tick clip, which does not loop.
                m.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Attack", false)
                    .Key(Pose(aim), 2)
                    .Key(Pose(cool), 2)
                    .Key(Pose(fire), 1)
                    .Key(Pose(relax), 1)
                    .Key(Pose(fire), 1)
                    .Key(Pose(relax), 2)
                    .Key(Pose(fire), 1)
                    .Key(Pose(relax), 2)
                    .Key(Pose(rest), 3);

                // Pain: knocked back and rolled with the lens dark, then it settles.
                PartWayEnemyPatroller.Spec hitLeft = restBeam.Copy();
                hitLeft.Roll = 7f;
                hitLeft.Dz = -0.05f;
                hitLeft.Dy = 0.02f;
                hitLeft.CamYaw = 26f;
                hitLeft.CamRoll = -12f;
                hitLeft.MastRoll = 8f;
                hitLeft.Lens = false;
                PartWayEnemyPatroller.Spec settle = rest.Copy();
                settle.Roll = -3f;
                settle.CamYaw = -8f;
                settle.MastRoll = -4f;
                m.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false)
                    .Key(Pose(hitLeft), 1)
                    .Key(Pose(settle), 2)
                    .Key(Pose(rest), 2);

                // Death: the lights go out, the body tilts, the mast folds over and the left wheel falls away.
                PartWayEnemyPatroller.Spec lens = hitLeft.Copy();
                lens.Beacon = false;
                lens.Roll = 10f;
                lens.CamPitch = -20f;
                PartWayEnemyPatroller.Spec spin = restBeam.Copy();
                spin.Lens = false;
                spin.Roll = 6f;
                spin.MastPitch = 28f;
                spin.MastRoll = 10f;
                spin.CamPitch = 30f;
                spin.WheelLDrop = 0.05f;
                spin.WheelLRoll = 20f;
                PartWayEnemyPatroller.Spec spin2 = spin.Copy();
                spin2.Roll = 6f;
                spin2.Pitch = -4f;
                spin2.MastPitch = 62f;
                spin2.CamPitch = 50f;
                spin2.WheelLDrop = -0.03f;
                // Relative to the chassis, the negative WheelLDrop lifts the left wheel while
                // WheelLOut pushes it 0.12 outward and WheelLRoll turns it 75°. spin3 goes on to
                // 0.20 and 88°.
                spin2.WheelLOut = 0.12f;
                spin2.WheelLRoll = 75f;
                spin2.Dy = -0.03f;
                PartWayEnemyPatroller.Spec spin3 = spin2.Copy();
                spin3.Roll = 8.6f;
                spin3.Pitch = -6f;
                spin3.Dy = -0.044f;
                spin3.MastPitch = 78f;
                spin3.MastRoll = 14f;
                spin3.CamPitch = 70f;
                spin3.CamRoll = 20f;
                spin3.WheelLDrop = -0.09f;
                spin3.WheelLOut = 0.20f;
                spin3.WheelLRoll = 88f;
                PartWayEnemyPatroller.Spec settle2 = spin3.Copy();
                settle2.Roll = 7.5f;
                settle2.Pitch = -5f;
                settle2.Dy = -0.035f;
                settle2.MastPitch = 70f;
                // The last three 1-tick keys go spin3, settle2, spin3, so the wreck rocks once and
                // ends on spin3. The clip lasts 8 ticks.
                m.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false)
                    .Key(Pose(lens), 1)
                    .Key(Pose(spin), 2)
                    .Key(Pose(spin2), 2)
                    .Key(Pose(spin3), 1)
                    .Key(Pose(settle2), 1)
                    .Key(Pose(spin3), 1);
            }
        }

        /// <summary>
        /// Plain values describing one pose; Pose reads every field. Angles are in degrees, since
        /// Parts hands the stored pose angles to FromEulerDegrees.
        /// </summary>
        private sealed class Spec
        {
            public bool Lens = true, Beacon = true;
            public float Dy, Dz, Pitch, Roll, Wheel, MastPitch, MastRoll;
            public float CamPitch, CamYaw, CamRoll, CamDz;
            public bool Flash;
            public float WheelLDrop, WheelLRoll, WheelLOut;
            public bool Settle;

            public Spec Copy()
            {
                // MemberwiseClone makes a shallow copy. That is a fully independent copy here,
                // because every field is a bool or a float.
                return (Spec)MemberwiseClone();
            }
        }
    }
}
