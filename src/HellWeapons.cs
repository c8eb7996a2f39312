/*
 * Builds the three first-person weapon view models from box, panel, prism and frustum primitives,
 * all textured from one palette-derived atlas. All builds the atlas once and hands it to each gun
 * builder. Each builder creates a part hierarchy on a Shooter98Model and defines poses with a
 * local Rest helper that offsets the moving parts and toggles lamp or shell visibility. It returns
 * a PartWayWeaponModel holding the rest placement, muzzle point, flash kind, an idle frame and an
 * ordered list of fire frames. The mesh builders lay the shared Gauntlet skeleton first, then add
 * their own blocks and call Finish last.
 */
namespace InternetCafeIdle
{
    // Assembles the three hell weapons.  Each returns a PartWayWeaponModel with its parts,
    // rest placement, muzzle point and fire animation frames.  Gun frame: barrel along +Z.
    public static class HellWeapons
    {
        // Number of steps in the lower-down tables below.
        public const int LowerTicks = 4;

        /// <summary>
        /// The array order of pistol, pump gun and riveter matches the Slot values 1, 2 and 3 that
        /// each builder assigns.
        /// </summary>
        public static PartWayWeaponModel[] All(HellPalette p)
        {
            // The atlas is built once, before any gun, because every textured mesh builder
            // registers this same instance through AddTexture to get the texture index its panels
            // use.
            Shooter98Texture atlas = HellWeaponAtlas.Build(p);
            return new PartWayWeaponModel[]
            {
                Pistol(p, atlas), PumpGun(p, atlas), Riveter(p, atlas),
            };
        }

        // =====================================================================
        // The shared skeleton: grip block, side plates, lower panels, rear cap and
        // front collar.  All three guns are built on it.
        // =====================================================================
        private static void Gauntlet(HellPalette p, Shooter98Mesh m,
            int t, float half, float yTop, float yBottom, float zBack, float zFront)
        {
            // Grip.
            PartWayGunKit.Block(m, -half, yBottom, zBack, half, yTop, zFront,
                p.G(4), p.G(4), p.G(2), p.G(7), p.G(4), p.G(5));

            // Side plates.
            float s1 = yTop - 0.006f;
            // The side plates are inset 0.006 from the top and 0.014 from the bottom of the grip;
            // for the pistol (yTop -0.030, yBottom -0.092) that gives s1 = -0.036 and s0 = -0.078.
            float s0 = yBottom + 0.014f;
            // The plate sits 0.0005 outside the grip's side face so it is drawn over that face
            // rather than in the same plane. Its Z span is trimmed 0.12 from the back and 0.03
            // from the front. The final argument matches the sign of the X position, and the -X
            // plate below uses -1.
            PartWayGunKit.PanelX(m, t, half + 0.0005f, s1, s0, zBack + 0.12f, zFront - 0.03f,
                zBack + 0.12f, zFront - 0.03f, 0f, 0f, 32f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -half - 0.0005f, s1, s0, zBack + 0.12f, zFront - 0.03f,
                zBack + 0.12f, zFront - 0.03f, 0f, 0f, 32f, 16f, -1f);

            // Lower panels.
            float gy0 = yBottom + 0.004f;
            // The lower strip is only 0.009 tall (yBottom+0.004 to +0.013). It ends just below the
            // side plates, which start at yBottom+0.014, so the two never overlap. It stands 0.001
            // out from the grip.
            float gy1 = yBottom + 0.013f;
            // For the pistol, gz0 = -0.340 + 0.12 = -0.220 and gz1 = 0.050 - 0.05 = 0.000, so the
            // lower strip is shorter at the front than the side plates, which end at zFront -
            // 0.03.
            float gz0 = zBack + 0.12f;
            float gz1 = zFront - 0.05f;
            PartWayGunKit.PanelX(m, t, -half - 0.001f, gy1, gy0, gz0, gz1, gz0, gz1, 0f, 24f, 32f, 32f, -1f);
            PartWayGunKit.PanelX(m, t, half + 0.001f, gy1, gy0, gz0, gz1, gz0, gz1, 0f, 24f, 32f, 32f, 1f);

            // Rear cap.
            PartWayGunKit.Block(m, -half - 0.012f, yBottom - 0.012f, zBack - 0.12f,
                half + 0.012f, yTop + 0.006f, zBack,
                p.G(5), p.G(5), p.G(3), p.G(7), p.G(5), p.G(6));

            // Front collar.
            PartWayGunKit.Block(m, -half - 0.003f, yBottom + 0.010f, zFront,
                half + 0.003f, yTop - 0.002f, zFront + 0.030f,
                p.G(5), p.G(5), p.G(3), p.G(7), p.G(4), p.G(6));
        }

        // =====================================================================
        // Pistol — frame, sliding top and two status lamps.
        // =====================================================================
        public static PartWayWeaponModel Pistol(HellPalette p, Shooter98Texture atlas)
        {
            // Both lamps are children of the slide with identical geometry, so they ride back with
            // it. Each pose shows exactly one of them.
            Shooter98Model m = new Shooter98Model();
            int frame = m.AddPart("Frame", -1, 0f, 0f, 0f, PistolFrame(p, atlas));
            int slide = m.AddPart("Slide", frame, 0f, 0f, 0f, PistolSlide(p, atlas));
            int lampG = m.AddPart("LampG", slide, 0f, 0f, 0f, Lamp(p, 0f, 0.0575f, 0.050f, 0.0075f, 0.0055f, p.StatusGreen));
            int lampR = m.AddPart("LampR", slide, 0f, 0f, 0f, Lamp(p, 0f, 0.0575f, 0.050f, 0.0075f, 0.0055f, p.WarningRed));

            // Moves the slide toward -Z by slideBack, which is rearward because the barrel points
            // along +Z. The red flag hides the green lamp and shows the red one; false does the
            // reverse.
            Shooter98Pose Rest(float slideBack, bool red)
            {
                Shooter98Pose po = m.NewPose();
                po.Offset(slide, 0f, 0f, -slideBack);
                po.Hide(lampG, red);
                po.Hide(lampR, !red);
                return po;
            }

            // Slide travel per pose: idle 0, kick 0.060, half 0.030 and step 0.004 back. Only idle
            // shows the green lamp.
            Shooter98Pose idle = Rest(0f, false);
            Shooter98Pose kick = Rest(0.060f, true);
            Shooter98Pose half = Rest(0.030f, true);
            Shooter98Pose step = Rest(0.004f, true);

            // The muzzle point at z 0.350 lies 0.010 beyond the front of the muzzle ring, which
            // ends at 0.340. The fire frames flash on the first three (Flash 0, 1, 2) while Back
            // and Pitch decay. The last two frames dip slightly below rest (Up -0.004, then
            // -0.001) before the idle frame takes over.
            return new PartWayWeaponModel
            {
                Name = "pistol", Slot = 1, Model = m,
                Rest = new Dunk98Vec3(0.090f, -0.094f, 0.300f),
                RestYawDeg = -7f, RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0f, 0.025f, 0.350f),
                FlashKind = 1,
                Idle = new PartWayWeaponFrame { Pose = idle, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = kick, Back = 0.030f, Up = 0.012f, Pitch = -7f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = kick, Back = 0.024f, Up = 0.014f, Pitch = -6f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = half, Back = 0.016f, Up = 0.008f, Pitch = -3f, Flash = 2 },
                    new PartWayWeaponFrame { Pose = step, Back = 0.006f, Up = 0.002f, Pitch = -1f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Up = -0.004f, Pitch = 1f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Up = -0.001f, Flash = -1 },
                },
            };
        }

        private static Shooter98Mesh PistolFrame(HellPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The grip's yTop of -0.030 equals the receiver block's bottom, so the skeleton meets
            // the receiver flush. The grip runs from z -0.340 to 0.050, and the front collar adds
            // 0.030 beyond that.
            Gauntlet(p, m, t, 0.040f, -0.030f, -0.092f, -0.340f, 0.050f);
            // Receiver with its side panels.
            PartWayGunKit.Block(m, -0.020f, -0.030f, -0.020f, 0.020f, 0.024f, 0.215f,
                p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(4));
            // The receiver panels sit at x 0.0205, 0.0005 outside the receiver's 0.020 half-width,
            // so they are drawn over its faces.
            PartWayGunKit.PanelX(m, t, 0.0205f, 0.020f, -0.026f, -0.010f, 0.205f, -0.010f, 0.205f, 0f, 0f, 32f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0205f, 0.020f, -0.026f, -0.010f, 0.205f, -0.010f, 0.205f, 0f, 0f, 32f, 16f, -1f);
            // Trigger.
            PartWayGunKit.Block(m, -0.004f, -0.052f, 0.050f, 0.004f, -0.030f, 0.074f,
                p.C(5), p.C(5), p.C(3), p.C(7), p.C(5), p.C(6));
            // Slide rail.
            PartWayGunKit.Block(m, -0.011f, 0.010f, 0.215f, 0.011f, 0.040f, 0.320f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(4), p.C(5));
            // Muzzle ring.
            PartWayGunKit.Block(m, -0.016f, 0.005f, 0.305f, 0.016f, 0.046f, 0.340f,
                p.C(4), p.C(4), p.C(2), p.C(7), p.Black, p.C(6));
            // Finish is called only after every primitive has been added, and its result is the
            // mesh handed to AddPart.
            return m.Finish();
        }

        private static Shooter98Mesh PistolSlide(HellPalette p, Shooter98Texture atlas)
        {
            // The slide's own texture index is obtained from the shared atlas, so its panels
            // sample a different atlas region (u 48 to 64) from the frame's panels.
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // Body.
            PartWayGunKit.Block(m, -0.026f, 0.022f, -0.005f, 0.026f, 0.058f, 0.262f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(4), p.C(3));
            // The slide panels sit 0.0005 outside the slide body's 0.026 half-width and are inset
            // 0.004 vertically from its top and bottom.
            PartWayGunKit.PanelX(m, t, 0.0265f, 0.054f, 0.026f, 0.010f, 0.252f, 0.010f, 0.252f, 48f, 0f, 64f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0265f, 0.054f, 0.026f, 0.010f, 0.252f, 0.010f, 0.252f, 48f, 0f, 64f, 16f, -1f);
            // Cocking serrations.
            for (int s = 0; s < 3; s++)
            {
                // The three serrations start at z 0.110, 0.144 and 0.178. Each is 0.016 long, so
                // the last one ends at 0.194. They float 0.0002 above the slide top at 0.058 to
                // stay visible.
                float z = 0.110f + s * 0.034f;
                PartWayGunKit.Block(m, -0.012f, 0.0582f, z, 0.012f, 0.0592f, z + 0.016f,
                    p.C(7), p.C(7), p.C(7), p.C(7), p.C(7), p.C(7));
            }
            // Rear sight.
            PartWayGunKit.Block(m, -0.018f, 0.058f, 0.004f, -0.006f, 0.078f, 0.032f, p.C(4), p.C(4), p.C(2), p.C(6), p.C(3), p.C(5));
            // The two rear-sight posts leave a 0.012 gap between x -0.006 and 0.006. The front
            // sight at z 0.240 is 0.009 wide and fits inside that notch.
            PartWayGunKit.Block(m, 0.006f, 0.058f, 0.004f, 0.018f, 0.078f, 0.032f, p.C(4), p.C(4), p.C(2), p.C(6), p.C(3), p.C(5));
            // Front sight.
            PartWayGunKit.Block(m, -0.0045f, 0.058f, 0.240f, 0.0045f, 0.074f, 0.254f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(5));
            return m.Finish();
        }

        /// <summary>
        /// Builds a small untextured box of one colour, always 0.016 deep in Z. The full width is
        /// 2·hx; with the callers' hx 0.0075 and h 0.0055, that makes a 0.015 × 0.0055 lamp.
        /// </summary>
        private static Shooter98Mesh Lamp(HellPalette p, float cx, float y0, float z0, float hx, float h, byte colour)
        {
            var m = new Shooter98Mesh();
            // The single-entry colour array gives every face the same colour.
            m.Box(cx - hx, y0, z0, cx + hx, y0 + h, z0 + 0.016f, new[] { colour });
            return m.Finish();
        }

        // =====================================================================
        // Pump gun — receiver, sliding pump and an ejected shell shown while cycling.
        // =====================================================================
        public static PartWayWeaponModel PumpGun(HellPalette p, Shooter98Texture atlas)
        {
            Shooter98Model m = new Shooter98Model();
            int receiver = m.AddPart("Receiver", -1, 0f, 0f, 0f, PumpReceiver(p, atlas));
            int pump = m.AddPart("Pump", receiver, 0f, 0f, 0f, PumpSlide(p, atlas));
            // The shell's base placement (0.032, 0.016, 0.050) is set here. Each pose's Offset
            // adds its sx and sy on top of this placement.
            int shell = m.AddPart("Shell", receiver, 0.032f, 0.016f, 0.050f, PumpShell(p));

            // Pulls the pump toward -Z by pumpBack, shifts the shell and sets its third rotation
            // value to sRoll. It shows the shell only when shellShown is true.
            Shooter98Pose Rest(float pumpBack, float sx, float sy, float sRoll, bool shellShown)
            {
                Shooter98Pose po = m.NewPose();
                po.Offset(pump, 0f, 0f, -pumpBack);
                po.Offset(shell, sx, sy, 0f);
                po.Set(shell, 0f, 0f, sRoll);
                po.Hide(shell, !shellShown);
                return po;
            }

            Shooter98Pose idle = Rest(0f, 0f, 0f, 0f, false);
            // The shell path across kick, racked, cycled and ejected moves x from 0.004 to 0.140.
            // It rises in y from 0.004 to 0.062 and then drops to 0.020, while the roll climbs
            // from 20 to 210.
            Shooter98Pose kick = Rest(0.035f, 0.004f, 0.004f, 20f, true);
            Shooter98Pose racked = Rest(0.075f, 0.050f, 0.040f, 70f, true);
            Shooter98Pose cycled = Rest(0.075f, 0.100f, 0.062f, 140f, true);
            Shooter98Pose ejected = Rest(0.075f, 0.140f, 0.020f, 210f, true);
            // The closing pose keeps the pump fully back at 0.075 but hides the shell. mostWay and
            // seating then return the pump through 0.040 and 0.006 to 0.
            Shooter98Pose closing = Rest(0.075f, 0f, 0f, 0f, false);
            Shooter98Pose mostWay = Rest(0.040f, 0f, 0f, 0f, false);
            Shooter98Pose seating = Rest(0.006f, 0f, 0f, 0f, false);

            // The muzzle point at z 0.525 sits inside the muzzle block (0.490 to 0.532), and its y
            // of 0.012 matches the barrel's axis height. LowerUp is overridden with LowerUpLong.
            // Across the fourteen fire frames, the first four keep the pump at idle while recoil
            // decays and flashes 0 to 2 play. The pump cycle follows, with roll peaking at 4 on
            // the cycled and ejected frames.
            return new PartWayWeaponModel
            {
                Name = "pumpgun", Slot = 2, Model = m,
                Rest = new Dunk98Vec3(0.098f, -0.100f, 0.290f),
                RestYawDeg = -7f, RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0f, 0.012f, 0.525f),
                FlashKind = 2,
                LowerUp = LowerUpLong,
                Idle = new PartWayWeaponFrame { Pose = idle, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = idle, Back = 0.085f, Up = 0.030f, Pitch = -12f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.072f, Up = 0.034f, Pitch = -11f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.046f, Up = 0.022f, Pitch = -7f, Flash = 2 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.024f, Up = 0.009f, Pitch = -3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = kick, Back = 0.008f, Up = -0.004f, Pitch = 0f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = racked, Up = -0.012f, Pitch = 2f, Roll = 3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = cycled, Up = -0.014f, Pitch = 3f, Roll = 4f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = ejected, Up = -0.014f, Pitch = 3f, Roll = 4f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = closing, Up = -0.012f, Pitch = 2f, Roll = 3f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = mostWay, Up = -0.010f, Pitch = 1f, Roll = 2f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = seating, Back = 0.012f, Up = -0.004f, Pitch = -1f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.004f, Up = -0.002f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Up = -0.001f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = idle, Flash = -1 },
                },
            };
        }

        private static Shooter98Mesh PumpReceiver(HellPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The grip's yTop of -0.044 matches the receiver body's bottom, and the front collar
            // starts at z 0.080.
            Gauntlet(p, m, t, 0.044f, -0.044f, -0.104f, -0.340f, 0.080f);
            // Receiver body with its side panels.
            PartWayGunKit.Block(m, -0.032f, -0.044f, -0.050f, 0.032f, 0.040f, 0.180f,
                p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(4));
            // The receiver panels sit 0.0005 outside its 0.032 half-width.
            PartWayGunKit.PanelX(m, t, 0.0325f, 0.036f, -0.040f, -0.040f, 0.170f, -0.040f, 0.170f, 0f, 0f, 32f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0325f, 0.036f, -0.040f, -0.040f, 0.170f, -0.040f, 0.170f, 0f, 0f, 32f, 16f, -1f);
            // Side strip.
            PartWayGunKit.Block(m, 0.0326f, 0.004f, 0.020f, 0.034f, 0.028f, 0.085f,
                p.C(7), p.C(7), p.C(7), p.C(7), p.C(7), p.C(7));
            // Top strip.
            PartWayGunKit.Block(m, -0.011f, 0.040f, -0.040f, 0.011f, 0.050f, 0.170f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(4), p.C(5));
            // Rear sight.
            PartWayGunKit.Block(m, -0.016f, 0.050f, -0.036f, -0.005f, 0.068f, -0.012f,
                p.C(4), p.C(4), p.C(2), p.C(6), p.C(3), p.C(5));
            PartWayGunKit.Block(m, 0.005f, 0.050f, -0.036f, 0.016f, 0.068f, -0.012f,
                p.C(4), p.C(4), p.C(2), p.C(6), p.C(3), p.C(5));
            // Barrel and tube housing.
            PartWayGunKit.FrustumZ(m, 0f, 0.012f, 0.17f, 0.52f, 0.026f, 0.024f, 8,
                p.C(3), p.C(5), -1, -1);
            PartWayGunKit.Block(m, -0.037f, -0.020f, 0.185f, 0.037f, 0.044f, 0.400f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(4), p.C(5));
            // The tube-housing panels sit at x 0.0375, 0.0005 outside the housing's 0.037
            // half-width, and use the u 32 to 48 atlas region.
            PartWayGunKit.PanelX(m, t, 0.0375f, 0.040f, -0.016f, 0.190f, 0.396f, 0.190f, 0.396f, 32f, 0f, 48f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0375f, 0.040f, -0.016f, 0.190f, 0.396f, 0.190f, 0.396f, 32f, 0f, 48f, 16f, -1f);
            // Top rail.
            PartWayGunKit.Block(m, -0.009f, 0.044f, 0.200f, 0.009f, 0.052f, 0.500f,
                p.C(4), p.C(4), p.C(2), p.C(6), p.C(4), p.C(5));
            // Muzzle — reads as a bore.
            PartWayGunKit.Block(m, -0.031f, -0.018f, 0.490f, 0.031f, 0.044f, 0.532f,
                p.C(4), p.C(4), p.C(2), p.C(7), p.Black, p.C(6));
            // Front sight.
            PartWayGunKit.Block(m, -0.004f, 0.052f, 0.505f, 0.004f, 0.070f, 0.516f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(5));
            return m.Finish();
        }

        // The sliding pump.
        private static Shooter98Mesh PumpSlide(HellPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The pump body spans z 0.215 to 0.360. At the full 0.075 pull it therefore occupies
            // 0.140 to 0.285.
            PartWayGunKit.Block(m, -0.050f, -0.070f, 0.215f, 0.050f, -0.004f, 0.360f,
                p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(4));
            PartWayGunKit.PanelX(m, t, 0.0505f, -0.008f, -0.066f, 0.222f, 0.354f, 32f, 24f, 48f, 32f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0505f, -0.008f, -0.066f, 0.222f, 0.354f, 32f, 24f, 48f, 32f, -1f);
            // The two end rings are 0.004 wider on each side and 0.004 deeper than the body. They
            // frame its front (0.360 to 0.380) and back (0.196 to 0.215).
            PartWayGunKit.Block(m, -0.054f, -0.074f, 0.360f, 0.054f, 0.000f, 0.380f,
                p.C(4), p.C(4), p.C(2), p.C(6), p.C(5), p.C(5));
            PartWayGunKit.Block(m, -0.054f, -0.074f, 0.196f, 0.054f, 0.000f, 0.215f,
                p.C(4), p.C(4), p.C(2), p.C(6), p.C(5), p.C(5));
            // These two thin rods extend rearward from the back ring to z 0.090, one on each side
            // of centre at x ±0.016 to 0.026.
            PartWayGunKit.Block(m, -0.026f, -0.034f, 0.090f, -0.016f, -0.022f, 0.196f,
                p.C(5), p.C(5), p.C(3), p.C(7), p.C(5), p.C(6));
            PartWayGunKit.Block(m, 0.016f, -0.034f, 0.090f, 0.026f, -0.022f, 0.196f,
                p.C(5), p.C(5), p.C(3), p.C(7), p.C(5), p.C(6));
            return m.Finish();
        }

        // The ejected shell, for the poses that show it.
        private static Shooter98Mesh PumpShell(HellPalette p)
        {
            var m = new Shooter98Mesh();
            // The three six-sided prisms share one axis: a 0.011-tall base, a body from 0.011 to
            // 0.068, and a band from 0.034 to 0.044. The band's 0.0132 radius is slightly larger
            // than the body's 0.0125, so it shows around the body.
            PartWayGunKit.PrismY(m, 0f, 0f, 0f, 0.0110f, 0.0135f, 6, p.U(1), p.U(3), p.U(0));
            PartWayGunKit.PrismY(m, 0f, 0f, 0.011f, 0.068f, 0.0125f, 6, p.R(1), p.R(3), p.R(0));
            PartWayGunKit.PrismY(m, 0f, 0f, 0.034f, 0.044f, 0.0132f, 6, p.B(2), p.B(4), p.B(1));
            return m.Finish();
        }

        // =====================================================================
        // Riveter — housing, a recoiling rod and two status lamps.
        // =====================================================================
        public static PartWayWeaponModel Riveter(HellPalette p, Shooter98Texture atlas)
        {
            Shooter98Model m = new Shooter98Model();
            // Unlike the pistol's lamps, these lamps are children of the housing rather than the
            // moving rod, so they stay put while the rod recoils.
            int housing = m.AddPart("Housing", -1, 0f, 0f, 0f, RiveterBody(p, atlas));
            int rod = m.AddPart("Rod", housing, 0f, 0f, 0f, RiveterRod(p));
            // The lamps start at y 0.1225, just above the housing cap's top at 0.122, and sit at z
            // 0.040 to 0.056 on that cap.
            int lampG = m.AddPart("LampG", housing, 0f, 0f, 0f, Lamp(p, 0f, 0.1225f, 0.040f, 0.0075f, 0.0055f, p.StatusGreen));
            int lampR = m.AddPart("LampR", housing, 0f, 0f, 0f, Lamp(p, 0f, 0.1225f, 0.040f, 0.0075f, 0.0055f, p.WarningRed));

            Shooter98Pose Rest(float rodZ, bool red)
            {
                Shooter98Pose po = m.NewPose();
                // The rod's offset is an absolute Z value rather than a pull-back. Idle sits at
                // -0.030, and the recoil pose pushes it forward to +0.004.
                po.Offset(rod, 0f, 0f, rodZ);
                po.Hide(lampG, red);
                po.Hide(lampR, !red);
                return po;
            }

            // On firing, the rod jumps forward 0.034 from idle. It then returns through home
            // (-0.016) to idle. The red lamp shows in both the recoil and home poses.
            Shooter98Pose idle = Rest(-0.030f, false);
            Shooter98Pose recoil = Rest(0.004f, true);
            Shooter98Pose home = Rest(-0.016f, true);

            // The muzzle point at z 0.420, y 0.018 lies on the rod's axis (y 0.010 to 0.028). With
            // the idle offset, the rod's cap ends at 0.402, which is short of that point. The
            // three fire frames alternate roll +1 and -1 for a short shake.
            return new PartWayWeaponModel
            {
                Name = "riveter", Slot = 3, Model = m,
                Rest = new Dunk98Vec3(0.098f, -0.098f, 0.290f),
                RestYawDeg = -7f, RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0f, 0.018f, 0.420f),
                FlashKind = 3,
                Idle = new PartWayWeaponFrame { Pose = idle, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = recoil, Back = 0.016f, Up = 0.005f, Pitch = -2.5f, Roll = 1f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = home, Back = 0.008f, Up = 0.002f, Pitch = -1f, Roll = -1f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = idle, Back = 0.003f, Flash = -1 },
                },
            };
        }

        private static Shooter98Mesh RiveterBody(HellPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The grip's yTop of -0.040 equals the receiver's bottom, and the grip ends at z
            // 0.040, under the receiver.
            Gauntlet(p, m, t, 0.044f, -0.040f, -0.100f, -0.330f, 0.040f);
            // Receiver with side and top panels.
            PartWayGunKit.Block(m, -0.038f, -0.040f, -0.030f, 0.038f, 0.048f, 0.150f,
                p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(5));
            PartWayGunKit.PanelX(m, t, 0.0385f, 0.044f, -0.036f, -0.022f, 0.142f, -0.022f, 0.142f, 0f, 0f, 32f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0385f, 0.044f, -0.036f, -0.022f, 0.142f, -0.022f, 0.142f, 0f, 0f, 32f, 16f, -1f);
            // This top panel sits at y 0.0485, 0.0005 above the receiver top at 0.048. Its final
            // argument is 0, while the side panels pass +1 or -1.
            PartWayGunKit.PanelTop(m, t, 0.0485f, -0.034f, 0.034f, 0.070f, 0.148f, 0f, 24f, 32f, 32f, 0);
            // Upper housing with side panels and its cap.
            PartWayGunKit.Block(m, -0.026f, 0.048f, 0f, 0.026f, 0.112f, 0.100f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(4), p.C(5));
            // The upper housing's panels sit 0.0005 outside its 0.026 half-width. They cover y
            // 0.054 to 0.104 of its 0.048 to 0.112 height.
            PartWayGunKit.PanelX(m, t, 0.0265f, 0.104f, 0.054f, 0.008f, 0.092f, 32f, 16f, 64f, 24f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0265f, 0.104f, 0.054f, 0.008f, 0.092f, 32f, 16f, 64f, 24f, -1f);
            PartWayGunKit.Block(m, -0.032f, 0.112f, -0.010f, 0.032f, 0.122f, 0.110f,
                p.C(4), p.C(4), p.C(2), p.C(6), p.C(5), p.C(5));
            // Feed strip.
            PartWayGunKit.Block(m, -0.011f, 0.036f, 0.100f, 0.011f, 0.048f, 0.170f,
                p.U(3), p.U(3), p.U(1), p.U(5), p.U(3), p.U(4));
            // Barrel housing with side and top panels.
            PartWayGunKit.Block(m, -0.025f, -0.004f, 0.150f, 0.025f, 0.046f, 0.335f,
                p.C(3), p.C(3), p.C(1), p.C(6), p.C(4), p.C(5));
            // The barrel-housing side and top panels sit 0.0005 outside the housing's faces: x
            // 0.025 for the sides and y 0.046 for the top.
            PartWayGunKit.PanelX(m, t, 0.0255f, 0.042f, 0f, 0.158f, 0.328f, 0.158f, 0.328f, 48f, 0f, 64f, 16f, 1f);
            PartWayGunKit.PanelX(m, t, -0.0255f, 0.042f, 0f, 0.158f, 0.328f, 0.158f, 0.328f, 48f, 0f, 64f, 16f, -1f);
            PartWayGunKit.PanelTop(m, t, 0.0465f, -0.018f, 0.018f, 0.160f, 0.330f, 32f, 0f, 48f, 16f, 0);
            // Muzzle.
            PartWayGunKit.Block(m, -0.031f, -0.008f, 0.335f, 0.031f, 0.050f, 0.380f,
                p.C(4), p.C(4), p.C(2), p.C(7), p.Black, p.C(6));
            return m.Finish();
        }

        // The recoiling rod.
        private static Shooter98Mesh RiveterRod(HellPalette p)
        {
            var m = new Shooter98Mesh();
            // The rod mesh spans z 0.340 to 0.410 with a 0.022 cap beyond it. At the idle offset
            // of -0.030, that puts the cap at 0.380 to 0.402, just past the muzzle block's front
            // at 0.380.
            PartWayGunKit.Block(m, -0.009f, 0.010f, 0.340f, 0.009f, 0.028f, 0.410f,
                p.C(1), p.C(3), p.C(0), p.C(5), p.C(2), p.C(4));
            // Cap.
            PartWayGunKit.Block(m, -0.009f, 0.010f, 0.410f, 0.009f, 0.028f, 0.432f,
                p.U(1), p.U(2), p.U(0), p.U(4), p.B(0), p.U(3));
            return m.Finish();
        }

        // =====================================================================
        // Walk bob offsets, indexed by 8-step phase.
        // =====================================================================
        public static readonly float[] BobX =
        {
            0f, 0.006f, 0.010f, 0.006f, 0f, -0.006f, -0.010f, -0.006f,
        };
        public static readonly float[] BobY =
        {
            0f, -0.005f, -0.009f, -0.005f, 0f, -0.005f, -0.009f, -0.005f,
        };

        // Lower-down offsets and pitches, one per lower tick.  The long gun uses its own
        // Up table.
        public static readonly float[] LowerUp = { -0.030f, -0.080f, -0.140f, -0.200f };
        public static readonly float[] LowerPitch = { 3f, 7f, 11f, 15f };
        /// <summary>
        /// The long-gun table dips only half as far on the first two ticks (-0.015 and -0.040,
        /// against -0.030 and -0.080). It matches LowerUp on the last two.
        /// </summary>
        public static readonly float[] LowerUpLong = { -0.015f, -0.040f, -0.140f, -0.200f };
    }
}
