/*
 * Builds three weapon models named handbow, twinbore and mortar out of boxes, prisms, frustums and
 * textured panels, and gives each one a rest placement, a muzzle point, an idle frame and a list
 * of fire frames. All builds one atlas from the palette and hands it to every builder. Each
 * builder adds parts to a Shooter98Model, passing an earlier part's returned index as the parent.
 * A local Pose helper then turns a few numbers into per-part angles, offsets and visibility, and
 * the frames pair those poses with Back, Up, Pitch, Roll and Flash values. The private mesh
 * methods return finished meshes, and the ones that take the atlas register it first so their
 * panels can use the returned texture index.
 */
namespace InternetCafeIdle
{
    public static class FlawWeapons
    {
        /// <summary>
        /// LowerUp, LowerPitch and LowerUpLong each hold exactly LowerTicks entries, so changing
        /// this count means resizing all three tables.
        /// </summary>
        public const int LowerTicks = 4;
        /// <summary>
        /// Eight-step cycle: X swings from +0.010 to -0.010 and is 0 at steps 0 and 4, so wrapping
        /// from step 7 back to 0 causes no jump.
        /// </summary>
        public static readonly float[] BobX =
            { 0f, 0.006f, 0.010f, 0.006f, 0f, -0.006f, -0.010f, -0.006f };
        /// <summary>
        /// Read by the same index as BobX. Y is never positive and dips to -0.009 at steps 2 and 6,
        /// so the path sags the same way on both sides of the swing.
        /// </summary>
        public static readonly float[] BobY =
            { 0f, -0.005f, -0.009f, -0.005f, 0f, -0.005f, -0.009f, -0.005f };
        /// <summary>
        /// Gets more negative at every step, from -0.030 to -0.200, over LowerTicks steps.
        /// </summary>
        public static readonly float[] LowerUp = { -0.030f, -0.080f, -0.140f, -0.200f };
        /// <summary>
        /// Rises by 4 per step, from 3 to 15, alongside LowerUp.
        /// </summary>
        public static readonly float[] LowerPitch = { 3f, 7f, 11f, 15f };
        /// <summary>
        /// Ends at the same two values as LowerUp but starts slower (-0.015, -0.040) and then jumps
        /// to -0.140. Twinbore and Mortar assign it as their LowerUp, while Bow's initializer
        /// leaves that property unset.
        /// </summary>
        public static readonly float[] LowerUpLong = { -0.015f, -0.040f, -0.140f, -0.200f };

        /// <summary>
        /// The atlas is built once and shared by all three models. The array order Bow, Twinbore,
        /// Mortar matches their Slot values 1, 2 and 3.
        /// </summary>
        public static PartWayWeaponModel[] All(FlawPalette p)
        {
            Shooter98Texture atlas = FlawWeaponAtlas.Build(p);
            return new[]
            { Bow(p, atlas), Twinbore(p, atlas), Mortar(p, atlas) };
        }

        /// <summary>
        /// Bow limbs and string are placed at this z, the bolt's spike starts at ProdZ + 0.130, and
        /// the other two models derive their Rest z from it.
        /// </summary>
        const float ProdZ = 0.300f;
        /// <summary>
        /// Outer end of each limb's main plank, also used below to work out how far back the string
        /// sits when the limbs are turned.
        /// </summary>
        const float LimbReach = 0.170f;
        /// <summary>
        /// TubeY, TubeR0, TubeR1 and TubeLen set the mortar tube's centre height, start and end
        /// radius, and length. They also appear as plain distances elsewhere, such as the lever z,
        /// the twinbore muzzle height and the drawer's start z.
        /// </summary>
        const float TubeY = 0.016f;
        const float TubeR0 = 0.050f;
        const float TubeR1 = 0.060f;
        const float TubeLen = 0.300f;

        /// <summary>
        /// Rail is the root, with parent -1, and every other part hangs from it. Moving the rail
        /// therefore carries the limbs, string, bolt and lever with it, while each pose only
        /// adjusts those children.
        /// </summary>
        public static PartWayWeaponModel Bow(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Model();
            int rail = m.AddPart("Rail", -1, 0, 0, 0, BowRail(p, atlas));
            int limbL = m.AddPart("LimbL", rail, -0.045f, 0.002f, ProdZ,
                BowLimb(p, -1f));
            int limbR = m.AddPart("LimbR", rail, 0.045f, 0.002f, ProdZ,
                BowLimb(p, 1f));
            int str = m.AddPart("String", rail, 0, 0.004f, ProdZ, BowString(p));
            int bolt = m.AddPart("Bolt", rail, 0, 0, 0, BowBolt(p));
            int lever = m.AddPart("Lever", rail, 0.034f, -0.010f, TubeR0,
                BowLever(p));
            // The string's z offset matches how far a point LimbReach out along a limb shifts in z
            // when the limb turns 20 degrees (the idle limb angle), plus 0.002: -0.170 × sin 20° −
            // 0.002 ≈ -0.0581 − 0.002 ≈ -0.0601.
            float sz = -LimbReach * (float)System.Math.Sin(
                       20 * System.Math.PI / 180) - 0.002f;
            // Each call starts from a fresh NewPose. Only the limbs, string, lever and bolt are
            // touched, so the rail stays at its base placement.
            Shooter98Pose Pose(float limbYaw, float stringZ, float leverPitch,
                bool boltShown)
            {
                Shooter98Pose s = m.NewPose();
                s.Set(limbL, 0f, limbYaw, 0f);
                // The right limb gets the negated angle so the two limbs turn as mirror images.
                s.Set(limbR, 0f, -limbYaw, 0f);
                s.Offset(str, 0f, 0f, stringZ);
                s.Set(lever, leverPitch, 0f, 0f);
                s.Hide(bolt, !boltShown);
                return s;
            }
            // back and reload scale the idle string offset, giving sz × 0.3 ≈ -0.018 and sz × 0.7
            // ≈ -0.042, so the string follows the limbs partway.
            var idle = Pose(-20f, sz, 0f, true);
            var held = Pose(0f, 0.000f, 0f, false);
            var ev = Pose(9f, 0.027f, 0f, false);
            var back = Pose(-6f, sz * 0.3f, -30f, false);
            var reload = Pose(-14f, sz * 0.7f, -62f, false);
            var pull = Pose(-20f, sz, -40f, true);
            var pull2 = Pose(-20f, sz, -10f, true);
            // Seven fire frames with Flash -1 throughout. held and ev hide the bolt and straighten
            // or overshoot the limbs, back and reload pull the lever to -30 and -62, and pull and
            // pull2 bring the bolt back and return the lever to -40 and then -10. The last frame
            // is one lever step away from Idle.
            return new PartWayWeaponModel
            {
                Name = "handbow", Slot = 1, Model = m,
                Rest = new Dunk98Vec3(0.036f, -0.118f, ProdZ),
                RestYawDeg = -5f, RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0, 0.025f, 0.46f), FlashKind = 0,
                Idle = new PartWayWeaponFrame { Pose = idle, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = held, Back = 0.022f, Up = 0.006f,
                        Pitch = -3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ev, Back = 0.012f, Up = 0.003f,
                        Pitch = -1.5f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = held, Back = 0.004f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = back, Up = -0.006f, Pitch = 2f,
                        Roll = 3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = reload, Up = -0.010f, Pitch = 3f,
                        Roll = 5f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = pull, Up = -0.004f, Pitch = 1f,
                        Roll = 2f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = pull2, Up = 0.003f, Flash = -1 }
                }
            };
        }

        /// <summary>
        /// The rail box's x extent of ±0.024 is matched by panels at ±0.0245, which places each
        /// textured panel 0.0005 outside the side face instead of in the same plane.
        /// </summary>
        static Shooter98Mesh BowRail(FlawPalette p, Shooter98Texture atlas)
        {
            var b = new Shooter98Mesh();
            int tex = b.AddTexture(atlas);
            b.Box(-0.024f, -0.032f, -0.080f, 0.024f, 0.018f, 0.290f,
                  p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(4));
            // Atlas rectangle for the rail side panels: (32, 0) to (64, 8).
            int B = 32, C = 8;
            // The sign argument, -1 here and 1 below, goes with the panel's side of the rail, so
            // the same rectangle is applied to both faces.
            PartWayGunKit.PanelX(b, tex, -0.0245f, 0.018f, -0.032f,
                -0.080f, 0.290f, -0.080f, 0.290f, B, 0, B + 32, C, -1f, 0);
            PartWayGunKit.PanelX(b, tex, 0.0245f, 0.018f, -0.032f,
                -0.080f, 0.290f, -0.080f, 0.290f, B, 0, B + 32, C, 1f, 0);
            // Thin strip whose top, at y 0.0195, is the height where BowBolt's shaft starts.
            b.Box(-0.008f, 0.018f, -0.010f, 0.008f, 0.0195f, 0.260f, p.Ir(7));
            b.Box(-0.027f, -0.035f, TubeR0, 0.027f, 0.020f, 0.074f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            b.Box(-0.027f, -0.035f, 0.17f, 0.027f, 0.020f, 0.194f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            b.Box(-0.040f, -0.036f, 0.266f, 0.040f, 0.032f, 0.334f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(2), p.Ir(4));
            b.Box(-0.030f, -0.040f, -0.110f, 0.030f, 0.030f, -0.080f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            // Lower body box. The panels that follow sit 0.0005 outside its x faces (±0.0475) and
            // its top at y -0.032 (-0.0315), over a slightly shorter z span of -0.150 to 0.120.
            b.Box(-0.047f, -0.092f, -0.160f, 0.047f, -0.032f, 0.130f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(4));
            PartWayGunKit.PanelX(b, tex, 0.0475f, -0.036f, -0.090f,
                -0.150f, 0.120f, -0.150f, 0.120f, 0f, 16f, 16f, 32f, 1f, 0);
            PartWayGunKit.PanelX(b, tex, -0.0475f, -0.036f, -0.090f,
                -0.150f, 0.120f, -0.150f, 0.120f, 0f, 0f, 32f, 16f, -1f, 0);
            PartWayGunKit.PanelTop(b, tex, -0.0315f, -0.0470f, -0.0245f,
                -0.160f, 0.130f, 0f, 0f, 32f, 16f, 0);
            PartWayGunKit.PanelTop(b, tex, -0.0315f, 0.0245f, 0.0470f,
                -0.160f, 0.130f, 0f, 0f, 32f, 16f, 0);
            b.Box(-0.042f, -0.088f, 0.130f, 0.042f, -0.040f, 0.190f,
                  p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(6), p.Ir(3), p.Ir(5));
            b.Box(-0.056f, -0.106f, -0.280f, 0.056f, -0.030f, -0.160f,
                  p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(6), p.Ir(4), p.Ir(5));
            b.Box(-0.004f, -0.044f, 0.020f, 0.004f, -0.032f, 0.040f, p.Ir(5));
            return b.Finish();
        }

        /// <summary>
        /// A single method builds either limb: side is -1 for the left and 1 for the right. Min and
        /// Max keep the smaller corner first whatever the sign. With side -1 the planks span x
        /// -0.088..0 and -0.170..-0.088, the hub spans -0.016..-0.002, and the tip cap spans
        /// -0.186..-0.170.
        /// </summary>
        static Shooter98Mesh BowLimb(FlawPalette p, float side)
        {
            var m = new Shooter98Mesh();
            m.Box(System.Math.Min(0f, side * 0.088f), -0.021f, -0.020f,
                  System.Math.Max(0f, side * 0.088f), 0.023f, 0.020f,
                  p.Wd(4), p.Wd(4), p.Wd(2), p.Wd(6), p.Wd(4), p.Wd(5));
            m.Box(System.Math.Min(side * 0.088f, side * LimbReach), -0.014f,
                  -0.014f, System.Math.Max(side * 0.088f, side * LimbReach),
                  0.017f, 0.014f,
                  p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(5), p.Wd(3), p.Wd(4));
            // Small hub from x 0.002 to TubeY (0.016) on the limb's side, wider in y and z than
            // the planks.
            m.Box(System.Math.Min(side * 0.002f, side * TubeY),
                  -0.024f, -0.023f,
                  System.Math.Max(side * 0.002f, side * TubeY),
                  0.026f, 0.023f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            m.Box(System.Math.Min(side * LimbReach, side * 0.186f), -0.016f,
                  -0.017f, System.Math.Max(side * LimbReach, side * 0.186f),
                  0.019f, 0.017f,
                  p.Ir(2), p.Ir(2), p.Ir(0), p.Ir(5), p.Ir(2), p.Ir(3));
            return m.Finish();
        }

        /// <summary>
        /// The half-width of 0.229 nearly reaches the outer ends of the limb tip caps (part offset
        /// 0.045 + 0.186 = 0.231). The second box is a small block at the string's middle.
        /// </summary>
        static Shooter98Mesh BowString(FlawPalette p)
        {
            var m = new Shooter98Mesh();
            float r = 0.229f;
            m.Box(-r, -0.0025f, -0.003f, r, 0.0035f, 0.003f,
                  p.Bn(1), p.Bn(1), p.Bn(0), p.Bn(4), p.Bn(2), p.Bn(3));
            m.Box(-0.011f, -0.006f, -0.010f, 0.011f, 0.012f, 0.008f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            return m.Finish();
        }

        static Shooter98Mesh BowBolt(FlawPalette p)
        {
            var m = new Shooter98Mesh();
            // ly matches the top of the rail strip (0.0195), and cy is the shaft's middle height,
            // (0.0195 + 0.0335) / 2 = 0.0265, used to centre the parts attached to the shaft.
            float ly = 0.0195f, uy = 0.0335f, cy = (ly + uy) * 0.5f;
            m.Box(-0.0065f, ly, 0.222f, 0.0065f, uy, 0.430f,
                  p.Bn(2), p.Bn(4), p.Bn(0), p.Bn(5), p.Bn(3), p.Bn(4));
            m.Box(-0.026f, cy - 0.003f, 0.224f, 0.026f, cy + 0.003f, 0.278f,
                  p.Bl(1), p.Bl(1), p.Bl(0), p.Bl(3), p.Bl(1), p.Bl(2));
            m.Box(-0.0035f, uy, 0.224f, 0.0035f, uy + 0.026f, 0.278f,
                  p.Bl(1), p.Bl(2), p.Bl(0), p.Bl(3), p.Bl(1), p.Bl(2));
            // Starts at z ProdZ + 0.130 = 0.430, exactly where the shaft box ends, and runs on to
            // 0.480 at the shaft's centre height.
            FlawMeshKit.Spike(m, 0f, cy, ProdZ + 0.130f, 0.0105f, 0.0105f, 0f, cy, ProdZ + 0.180f, p.Ir(1), p.Ir(3), 0);
            return m.Finish();
        }

        /// <summary>
        /// The first box runs from z -0.140 up to the part's origin, so Pose's lever angle turns
        /// the whole handle about that end. A wider block then caps it from -0.172 to -0.140.
        /// </summary>
        static Shooter98Mesh BowLever(FlawPalette p)
        {
            var m = new Shooter98Mesh();
            m.Box(-0.005f, -0.0070f, -0.140f, 0.005f, 0.0070f, TubeR0,
                  p.Ir(2), p.Ir(4), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            m.Box(-0.008f, -0.0130f, -0.172f, 0.008f, 0.0130f, -0.140f,
                  p.Wd(3), p.Wd(4), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(5));
            return m.Finish();
        }

        public static PartWayWeaponModel Twinbore(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Model();
            // Stock is the root. The barrels, both hammers and both shells attach to it, so the
            // barrels' opening angle does not move the shells, which are animated only by their
            // own offsets.
            int stock = m.AddPart("Stock", -1, 0, 0, 0, TwinStock(p, atlas));
            int bar = m.AddPart("Barrels", stock, 0, 0.002f, 0.09f,
                TwinBarrels(p, atlas));
            int hamL = m.AddPart("HammerL", stock, -0.0235f, 0.030f, -0.012f,
                TwinHammer(p));
            int hamR = m.AddPart("HammerR", stock, 0.0235f, 0.030f, -0.012f,
                TwinHammer(p));
            int sellL = m.AddPart("ShellL", stock, -0.0235f, 0.028f, 0.100f,
                TwinShell(p, atlas));
            int sellR = m.AddPart("ShellR", stock, 0.0235f, 0.028f, 0.100f,
                TwinShell(p, atlas));
            // open turns the barrels and hammer turns both hammers the same way. shellUp and
            // shellBack move both shells identically, and shells decides whether they are drawn.
            Shooter98Pose Pose(float open, float hammer, float shellUp,
                float shellBack, bool shells)
            {
                Shooter98Pose s = m.NewPose();
                s.Set(bar, open, 0f, 0f);
                s.Set(hamL, hammer, 0f, 0f);
                s.Set(hamR, hammer, 0f, 0f);
                s.Offset(sellL, 0f, shellUp, shellBack);
                s.Offset(sellR, 0f, shellUp, shellBack);
                s.Hide(sellL, !shells);
                s.Hide(sellR, !shells);
                return s;
            }
            // closed (the Idle pose) and settle2 (the last fire pose) are built from identical
            // arguments, so the fire sequence finishes exactly on the idle pose. The local named
            // idle is a different pose with the hammers at 14.
            var closed = Pose(0f, -32f, 0f, 0f, false);
            var idle = Pose(0f, 14f, 0f, 0f, false);
            var ram = Pose(5f, 14f, 0.010f, -0.006f, true);
            var load1 = Pose(11f, 14f, 0.034f, -0.016f, true);
            var load2 = Pose(11f, 14f, 0.062f, -0.028f, true);
            var close = Pose(11f, 14f, 0f, 0f, true);
            var relock = Pose(11f, 14f, -0.004f, 0f, true);
            var settle = Pose(4f, 14f, -0.012f, 0f, true);
            var settle2 = Pose(0f, -32f, 0f, 0f, false);
            // Fourteen frames. The first three carry Flash 0, 1 and 2 while Back eases from 0.085
            // to 0.046. Frames 6 to 11 open the barrels up to 11 and raise the shells by up to
            // 0.062 while holding Pitch at -19, and then relock and settle close up and hide the
            // shells again.
            return new PartWayWeaponModel
            {
                Name = "twinbore", Slot = 2, Model = m,
                Rest = new Dunk98Vec3(0.082f, -0.128f, ProdZ - 0.05f),
                RestYawDeg = -3f, RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0, TubeY, 0.50f), FlashKind = 1,
                LowerUp = LowerUpLong,
                Idle = new PartWayWeaponFrame { Pose = closed, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = idle, Back = 0.085f, Up = 0.030f,
                        Pitch = -12f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.072f, Up = 0.034f,
                        Pitch = -11f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.046f, Up = 0.022f,
                        Pitch = -7f, Flash = 2 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.024f, Up = 0.009f,
                        Pitch = -3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.008f, Pitch = 0f,
                        Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Up = -0.014f, Pitch = 1f,
                        Roll = 4f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ram, Up = -0.010f, Pitch = -6f,
                        Roll = 6f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = load1, Up = -0.014f, Pitch = -19f,
                        Roll = 8f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = load2, Up = -0.014f, Pitch = -19f,
                        Roll = 8f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = close, Up = -0.014f, Pitch = -19f,
                        Roll = 8f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = relock, Up = -0.014f, Pitch = -19f,
                        Roll = 8f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = settle, Up = -0.012f, Pitch = -7f,
                        Roll = 5f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = settle2, Back = 0.010f,
                        Up = -0.012f, Pitch = 1f, Roll = 1f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = settle2, Back = 0.002f,
                        Up = -0.004f, Flash = -1 }
                }
            };
        }

        static Shooter98Mesh TwinStock(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Atlas rectangle (32, 8) to (64, 16), shared by the grip and fore-end panels.
            int W = 32, A = 8;
            m.Box(-0.034f, -0.030f, -0.020f, 0.034f, 0.030f, 0.092f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            PartWayGunKit.PanelX(m, tex, 0.0345f, 0.026f, -0.026f, -0.012f,
                0.086f, -0.012f, 0.086f, 0f, 16f, 16f, 32f, 1f, 0);
            PartWayGunKit.PanelX(m, tex, -0.0345f, 0.026f, -0.026f, -0.012f,
                0.086f, -0.012f, 0.086f, 0f, 16f, 16f, 32f, -1f, 0);
            // Angled block behind the receiver, from z -0.020 back to about -0.330. The panels
            // after it use a slightly inset z range (-0.022 to -0.326) on x faces offset 0.0005
            // from the block's 0.025 half-width.
            PartWayGunKit.SlantBox(m, -0.025f, 0.025f, 0.026f, -0.078f, -0.104f,
                -0.020f, -0.330f, -0.250f,
                p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(4));
            PartWayGunKit.PanelX(m, tex, 0.0255f, 0.026f, -0.078f, -0.100f,
                -0.022f, -0.326f, -0.254f, W, A, W + 32, A + 8, 1f, 0);
            PartWayGunKit.PanelX(m, tex, -0.0255f, 0.026f, -0.078f, -0.100f,
                -0.022f, -0.326f, -0.254f, W, A, W + 32, A + 8, -1f, 0);
            m.Box(-0.031f, -0.048f, 0.092f, 0.031f, -0.008f, 0.260f,
                  p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(4));
            PartWayGunKit.PanelX(m, tex, 0.0315f, -0.008f, -0.048f,
                0.096f, 0.256f, 0.096f, 0.256f, W, A, W + 32, A + 8, 1f, 0);
            PartWayGunKit.PanelX(m, tex, -0.0315f, -0.008f, -0.048f,
                0.096f, 0.256f, 0.096f, 0.256f, W, A, W + 32, A + 8, -1f, 0);
            m.Box(-0.034f, -0.051f, 0.236f, 0.034f, -0.005f, 0.262f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            // Four thin boxes under the receiver, drawn in one flat colour each.
            m.Box(-0.005f, -0.062f, 0.012f, 0.005f, -0.054f, 0.078f, p.Ir(5));
            m.Box(-0.005f, -0.062f, 0.072f, 0.005f, -0.030f, 0.078f, p.Ir(5));
            m.Box(-0.010f, -0.050f, 0.030f, -0.003f, -0.030f, 0.036f, p.Ir(4));
            m.Box(0.003f, -0.050f, 0.046f, 0.010f, -0.030f, 0.052f, p.Ir(4));
            return m.Finish();
        }

        static Shooter98Mesh TwinBarrels(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Two barrels at x ±0.0235, the same x used for the hammers and shells. Each barrel is
            // a six-sided prism from z 0 to 0.340, followed by a frustum widening from 0.0225 to
            // 0.0405 out to z 0.400.
            for (int i = 0; i < 2; i++)
            {
                float x = i == 0 ? -0.0235f : 0.0235f;
                PartWayGunKit.PrismZ(m, x, 0.006f, 0f, 0.340f, 0.0225f, 6,
                                  p.Ir(3), p.Ir(6), -1, -1);
                PartWayGunKit.FrustumZ(m, x, 0.006f, 0.340f, 0.400f, 0.0225f, 0.0405f, 6,
                                    p.Ir(2), p.Ir(5), p.Ir(7), -1);
            }
            m.Box(-0.037f, -0.020f, -0.004f, 0.037f, 0.026f, 0.034f,
                  p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(6), p.Ir(4), p.Ir(5));
            m.Box(-0.006f, -0.0020f, 0.030f, 0.006f, 0.022f, 0.340f,
                  p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(5), p.Ir(4), p.Ir(5));
            // Two bands at z 0.120 and 0.250, each 0.022 deep and 0.05 to either side. Their
            // panels sit at ±0.0505 and are inset 0.001 at each z end.
            for (int k = 0; k < 2; k++)
            {
                float z = k == 0 ? 0.120f : 0.250f;
                m.Box(-0.05f, -0.0195f, z, TubeR0, 0.0315f, z + 0.022f,
                      p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(4));
                PartWayGunKit.PanelX(m, tex, 0.0505f, 0.027f, -0.015f, z + 0.001f,
                    z + 0.021f, z + 0.001f, z + 0.021f, 32f, 16, 64, 24, 1f, 0);
                PartWayGunKit.PanelX(m, tex, -0.0505f, 0.027f, -0.015f, z + 0.001f,
                    z + 0.021f, z + 0.001f, z + 0.021f, 32f, 16, 64, 24, -1f, 0);
            }
            // Small block at the top near the barrels' front, with a p.Gold box just in front of
            // it.
            m.Box(-0.0025f, 0.022f, 0.320f, 0.0025f, 0.030f, 0.328f, p.Ir(4));
            m.Box(-0.0022f, 0.0250f, 0.3165f, 0.0022f, 0.0295f, 0.320f, p.Gold);
            return m.Finish();
        }

        static Shooter98Mesh TwinHammer(FlawPalette p)
        {
            var m = new Shooter98Mesh();
            // The body starts at y 0, so the hammer part's origin is its base, and the pose angle
            // turns the hammer about that point.
            m.Box(-0.0055f, 0f, -0.007f, 0.0055f, 0.024f, 0.007f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            m.Box(-0.0055f, 0.016f, -0.018f, 0.0055f, 0.029f, -0.005f,
                  p.Ir(2), p.Ir(2), p.Ir(0), p.Ir(5), p.Ir(3), p.Ir(4));
            return m.Finish();
        }

        static Shooter98Mesh TwinShell(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            // Three six-sided prisms stacked along y. The third, from 0.040 to 0.050, has radius
            // 0.0132 against the middle section's 0.0125, so it stands slightly proud of it as a
            // ring.
            PartWayGunKit.PrismY(m, 0f, 0f, 0f, 0.012f, 0.0135f, 6,
                               p.Ir(2), p.Ir(4), p.Ir(1));
            PartWayGunKit.PrismY(m, 0f, 0f, 0.012f, 0.075f, 0.0125f, 6,
                               p.Bl(1), p.Bl(3), p.Bl(0));
            PartWayGunKit.PrismY(m, 0f, 0f, 0.040f, 0.050f, 0.0132f, 6,
                               p.Bn(2), p.Bn(4), p.Bn(1));
            return m.Finish();
        }

        public static PartWayWeaponModel Mortar(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Model();
            // Body is the root. The three glow panels hang from Tube, so they move with the tube's
            // pullback, and DrawerGlow hangs from Drawer, so it slides with the drawer.
            int body = m.AddPart("Body", -1, 0, 0, 0, MortarBody(p, atlas));
            int tube = m.AddPart("Tube", body, 0, 0, 0, MortarTube(p, atlas));
            int glowA = m.AddPart("GlowA", tube, 0, 0, 0, MortarGlow(p, atlas, 16, 16));
            int glowB = m.AddPart("GlowB", tube, 0, 0, 0, MortarGlow(p, atlas, 16, 32));
            int glowC = m.AddPart("GlowC", tube, 0, 0, 0, MortarGlow(p, atlas, 0, 32));
            int drawer = m.AddPart("Drawer", body, 0, 0, 0, MortarDrawer(p, atlas));
            int drGlow = m.AddPart("DrawerGlow", drawer, 0, 0, 0, MortarDrawerGlow(p, atlas));
            // glow chooses which of the three glow parts is shown: 0 shows GlowA, 1 shows GlowB
            // and 2 shows GlowC, and any other value hides all three. tubeBack is negated on z, so
            // for example 0.040 moves the tube and its glows 0.040 toward negative z.
            Shooter98Pose Pose(int glow, float tubeBack, float drawerX, bool drawerEmbers)
            {
                Shooter98Pose s = m.NewPose();
                s.Hide(glowA, glow != 0);
                s.Hide(glowB, glow != 1);
                s.Hide(glowC, glow != 2);
                s.Offset(tube, 0f, 0f, -tubeBack);
                s.Offset(drawer, drawerX, 0f, 0f);
                s.Hide(drGlow, !drawerEmbers);
                return s;
            }
            // The drawer offset drops from 0.046 through 0.030, 0.010 and 0 and then goes back out
            // to 0.022 at ready3. Drawer embers are shown only in ready2 and ready3.
            var cold = Pose(0, 0f, 0.046f, false);
            var warm = Pose(1, 0f, 0.046f, false);
            var burn = Pose(2, 0.040f, 0.046f, false);
            var burn2 = Pose(2, 0.030f, 0.046f, false);
            var cool = Pose(1, 0.018f, 0.046f, false);
            var cool2 = Pose(0, 0.008f, 0.046f, false);
            var behind = Pose(0, 0f, 0.030f, false);
            var next = Pose(1, 0f, 0.010f, false);
            var ready = Pose(0, 0f, 0f, false);
            var ready2 = Pose(1, 0f, 0f, true);
            var ready3 = Pose(0, 0f, 0.022f, true);
            // Fourteen frames. The first three carry Flash 0, 1 and 2 with the tube pulled back
            // 0.040, then 0.030, then 0.018, and the glow steps down from 2 to 0. The sequence
            // ends on warm, the same pose IdleAlt uses, while Idle uses cold. Muzzle z equals
            // TubeLen.
            return new PartWayWeaponModel
            {
                Name = "mortar", Slot = 3, Model = m,
                Rest = new Dunk98Vec3(0.088f, -0.135f, ProdZ - 0.01f),
                RestYawDeg = -9f, RestPitchDeg = -24f,
                Muzzle = new Dunk98Vec3(0, TubeR1, 0.30f), FlashKind = 2,
                LowerUp = LowerUpLong,
                Idle = new PartWayWeaponFrame { Pose = cold, Flash = -1 },
                IdleAlt = new PartWayWeaponFrame { Pose = warm, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = burn, Back = 0.075f, Up = 0.030f,
                        Pitch = -11f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = burn2, Back = 0.064f, Up = 0.034f,
                        Pitch = -10f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = cool, Back = 0.042f, Up = 0.022f,
                        Pitch = -6f, Flash = 2 },
                    new PartWayWeaponFrame { Pose = cool2, Back = 0.022f, Up = 0.009f,
                        Pitch = -3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = cold, Back = 0.008f, Pitch = -1f,
                        Flash = -1 },
                    new PartWayWeaponFrame { Pose = warm, Up = -0.012f, Pitch = 1f,
                        Roll = -5f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = behind, Up = -0.018f, Pitch = 2f,
                        Roll = -9f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ready, Up = -0.022f, Pitch = 3f,
                        Roll = -12f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ready, Up = -0.022f, Pitch = 3f,
                        Roll = -12f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ready2, Up = -0.022f, Pitch = 3f,
                        Roll = -12f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ready3, Up = -0.016f, Pitch = 2f,
                        Roll = -8f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = next, Back = 0.006f, Up = -0.012f,
                        Pitch = 1f, Roll = -3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = cold, Back = 0.010f,
                        Up = -0.010f, Pitch = 1f, Roll = -2f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = warm, Back = 0.002f,
                        Up = -0.003f, Flash = -1 }
                }
            };
        }

        static Shooter98Mesh MortarBody(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Atlas rectangle (32, 0) to (64, 8) for the body side panels.
            int W = 32, A = 0;
            m.Box(-0.040f, -0.066f, 0.000f, 0.040f, -0.014f, 0.250f,
                  p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(4));
            PartWayGunKit.PanelX(m, tex, 0.0405f, -0.014f, -0.066f,
                0.004f, 0.246f, 0.004f, 0.246f, W, A, W + 32, A + 8, 1f, 0);
            PartWayGunKit.PanelX(m, tex, -0.0405f, -0.014f, -0.066f,
                0.004f, 0.246f, 0.004f, 0.246f, W, A, W + 32, A + 8, -1f, 0);
            m.Box(-0.044f, -0.058f, -0.034f, 0.044f, 0.058f, 0.002f,
                  p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4));
            // Textured plate on the back face of the block that ends at z -0.034.
            PartWayGunKit.PanelBack(m, tex, -0.0345f, -0.040f, 0.040f, -0.054f, 0.054f, 0f, 16, 16, 32);
            PartWayGunKit.SlantBox(m, -0.020f, 0.020f, -0.066f, -0.170f, 0.030f, 0.100f,
                -0.040f, 0.030f,
                p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(4));
            // y here is a z position: each band spans z from y to y + 0.026, at 0.060 and 0.185.
            // The band panels sit 0.0005 outside its ±0.058 faces.
            for (int i = 0; i < 2; i++)
            {
                float y = i == 0 ? 0.060f : 0.185f;
                m.Box(-0.058f, -0.046f, y, 0.058f, 0.071f, y + 0.026f,
                      p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(4));
                PartWayGunKit.PanelX(m, tex, 0.0585f, 0.066f, -0.040f, y + 0.001f,
                    y + 0.025f, y + 0.001f, y + 0.025f, 32, 16, 64, 24, 1f, 0);
                PartWayGunKit.PanelX(m, tex, -0.0585f, 0.066f, -0.040f, y + 0.001f,
                    y + 0.025f, y + 0.001f, y + 0.025f, 32, 16, 64, 24, -1f, 0);
            }
            return m.Finish();
        }

        static Shooter98Mesh MortarTube(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            // Eight-sided tube widening from TubeR0 (0.05) to TubeR1 (0.06) over TubeLen (0.3),
            // centred at height TubeY. The wider prism after it (radius 0.067) covers the last
            // 0.030 and overhangs the end by 0.012.
            PartWayGunKit.FrustumZ(m, 0, TubeY, 0, TubeLen, TubeR0, TubeR1, 8,
                                 p.Ir(3), p.Ir(5), p.Ir(7), -1);
            PartWayGunKit.PrismZ(m, 0, TubeY, TubeLen - 0.030f,
                TubeLen + 0.012f, 0.067f, 8,
                p.Ir(2), p.Ir(4), p.Ir(7), -1);
            m.Box(-0.0035f, 0.080f, 0.288f, 0.0035f, 0.106f, 0.296f, p.Ir(4));
            m.Box(-0.0020f, 0.101f, 0.2885f, 0.0020f, 0.108f, 0.2955f, p.Gold);
            // Four ribs at z 0.118, 0.170, 0.222 and 0.274 (steps of 0.052), each 0.010 deep.
            for (int i = 0; i < 4; i++)
            {
                float z = 0.118f + i * 0.052f;
                m.Box(-0.048f, 0.076f, z, 0.048f, 0.086f, z + 0.010f,
                      p.Ir(4), p.Ir(4), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(5));
            }
            // Two rails at x ±0.044..0.050 running from z 0.100 to TubeLen. The glow panels fill
            // the gap between them over the same z range.
            m.Box(-TubeR0, 0.066f, 0.100f, -0.044f, 0.084f, TubeLen,
                  p.Ir(4), p.Ir(4), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(5));
            m.Box(0.044f, 0.066f, 0.100f, TubeR0, 0.084f, TubeLen,
                  p.Ir(4), p.Ir(4), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(5));
            return m.Finish();
        }

        /// <summary>
        /// u and v pick the glow's 16-by-16 atlas cell. Mortar calls this three times with (16,16),
        /// (16,32) and (0,32), and Pose decides which copy is visible.
        /// </summary>
        static Shooter98Mesh MortarGlow(FlawPalette p, Shooter98Texture atlas, int u, int v)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            PartWayGunKit.PanelTop(m, tex, 0.0745f, -0.044f, 0.044f, 0.100f, TubeLen,
                               u, v, u + 16, v + 16, 4);
            return m.Finish();
        }

        /// <summary>
        /// All of the drawer geometry sits on the negative-x side. Pose then shifts the whole part
        /// along x by drawerX, which is 0.046 at rest and 0 in the ready poses.
        /// </summary>
        static Shooter98Mesh MortarDrawer(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            m.Box(-0.085f, -0.040f, 0.070f, -0.005f, -0.028f, 0.190f,
                  p.Ir(3), p.Ir(5), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(4));
            m.Box(-0.094f, -0.052f, TubeR1, -0.085f, -0.018f, 0.200f,
                  p.Ir(4), p.Ir(3), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(5));
            PartWayGunKit.PanelX(m, tex, -0.0945f, -0.022f, -0.048f, 0.100f, 0.160f,
                0.100f, 0.160f, 0f, 16f, 16f, 32f, -1f, 0);
            m.Box(-0.100f, -0.040f, 0.122f, -0.094f, -0.030f, 0.138f, p.Ir(2));
            return m.Finish();
        }

        /// <summary>
        /// Atlas cell (16, 32) to (32, 48), placed over x -0.080..-0.010, inside the drawer's
        /// -0.085..-0.005 tray, and over almost its full z range.
        /// </summary>
        static Shooter98Mesh MortarDrawerGlow(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            PartWayGunKit.PanelTop(m, tex, -0.0275f, -0.080f, -0.010f, 0.076f, 0.184f,
                               16, 32, 32, 48, 4);
            return m.Finish();
        }
    }
}
