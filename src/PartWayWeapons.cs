/*
 * Builds the two first-person weapon models, sidearm and carbine, from one palette and one shared
 * decal atlas. Each weapon is a Shooter98Model made of a root Body part and child parts, attached
 * by the index AddPart returns with a local offset. Each child gets its own mesh built from boxes
 * and PartWayGunKit decal panels, which map to regions of the atlas. A local helper R turns a few
 * parameters into a pose by offsetting, hiding or rotating the child parts. Rest placement, muzzle
 * point, flash kind, and the idle and fire frame sequences are packed into a PartWayWeaponModel.
 * The class also holds shared bob and lowering offset tables.
 */
namespace InternetCafeIdle
{
    public static class PartWayWeapons
    {
        /// <summary>
        /// LowerUp, LowerPitch and LowerUpLong each hold this many entries.
        /// </summary>
        public const int LowerTicks = 4;

        /// <summary>
        /// An eight-step cycle. X swings right, back through zero and left once, while Y dips to
        /// -0.009 twice (indices 2 and 6), once per side swing.
        /// </summary>
        public static readonly float[] BobX = { 0f, 0.006f, 0.010f, 0.006f, 0f, -0.006f, -0.010f, -0.006f };
        public static readonly float[] BobY = { 0f, -0.005f, -0.009f, -0.005f, 0f, -0.005f, -0.009f, -0.005f };
        /// <summary>
        /// Lowering offsets grow steadily, with upward travel going from -0.030 to -0.200 as pitch
        /// goes from 3 to 15.
        /// </summary>
        public static readonly float[] LowerUp = { -0.030f, -0.080f, -0.140f, -0.200f };
        public static readonly float[] LowerPitch = { 3f, 7f, 11f, 15f };
        /// <summary>
        /// Starts slower than LowerUp (-0.015 and -0.040 against -0.030 and -0.080) but reaches the
        /// same last two values. The carbine uses it as its LowerUp.
        /// </summary>
        public static readonly float[] LowerUpLong = { -0.015f, -0.040f, -0.140f, -0.200f };

        /// <summary>
        /// The atlas is built once and the same texture instance goes to both weapons, which come
        /// out in the order sidearm, carbine (Slot 1, Slot 2).
        /// </summary>
        public static PartWayWeaponModel[] All(PartWayPalette p)
        {
            var atlas = PartWayWeaponAtlas.Build(p);
            return new[] { Sidearm(p, atlas), Carbine(p, atlas) };
        }

        public static PartWayWeaponModel Sidearm(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Model();
            // -1 makes Body the root. The three children are attached to the index it returns, so
            // their offsets are relative to Body.
            int body = m.AddPart("Body", -1, 0f, 0f, 0f, SidearmBody(p, atlas));
            int ram = m.AddPart("Ram", body, 0f, 0.008f, -0.086f, SidearmRam(p, atlas));
            // The cassette mesh spans x -0.014..0.011, so at offset -0.041 it covers body x
            // -0.055..-0.030 and sits flush on the body's left face.
            int cass = m.AddPart("Cassette", body, -0.041f, 0.014f, 0.060f, SidearmCassette(p, atlas));
            // The lamp cube spans y -0.003..0.005, so at offset 0.036 it reaches y 0.041, just
            // above the body top at 0.034.
            int lamp = m.AddPart("Lamp", body, 0.015f, 0.036f, -0.040f, SidearmLamp(p));

            // Each call creates a fresh pose. The ram and cassette move only along Z, and the lamp
            // is hidden unless lampOn is true.
            Shooter98Pose R(float ramZ, float cassZ, bool lampOn)
            {
                var o = m.NewPose();
                o.Offset(ram, 0f, 0f, ramZ);
                o.Offset(cass, 0f, 0f, cassZ);
                o.Hide(lamp, !lampOn);
                return o;
            }

            // restR and recoilR differ only in whether the lamp shows. restR is reused as Idle and
            // as the last fire frame.
            Shooter98Pose restR = R(0f, 0f, false);
            Shooter98Pose recoilR = R(0f, 0f, true);
            // Over the shot the ram pushes forward +0.014, pulls back to -0.020, then returns to
            // 0. The cassette shifts +0.014 from r3 and holds there until the closing restR frame.
            Shooter98Pose r1 = R(0.014f, 0f, false);
            Shooter98Pose r2 = R(-0.016f, 0f, false);
            Shooter98Pose r3 = R(-0.020f, 0.014f, false);
            Shooter98Pose r4 = R(-0.008f, 0.014f, false);
            Shooter98Pose r5 = R(0f, 0.014f, false);

            return new PartWayWeaponModel
            {
                Name = "sidearm",
                Slot = 1,
                Model = m,
                Rest = new Dunk98Vec3(0.066f, -0.100f, 0.340f),
                RestYawDeg = -5f,
                RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0f, 0.010f, 0.262f),
                FlashKind = 1,
                IdleCycle = 30,
                IdleAltLen = 4,
                Idle = new PartWayWeaponFrame { Pose = restR, Flash = -1 },
                IdleAlt = new PartWayWeaponFrame { Pose = recoilR, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = r1, Back = 0.032f, Up = 0.020f, Pitch = -8f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = r2, Back = 0.030f, Up = 0.022f, Pitch = -9f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = r3, Back = 0.018f, Up = 0.010f, Pitch = -5f, Flash = 2 },
                    new PartWayWeaponFrame { Pose = r4, Back = 0.007f, Pitch = -1.5f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = r5, Up = -0.008f, Pitch = 1f, Roll = 2f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = restR, Up = -0.003f, Flash = -1 },
                },
            };
        }

        /// <summary>
        /// Sidearm frame: receiver, top rib, barrel, muzzle collar, front and rear sights, slanted
        /// grip with base plate, and trigger guard. Decals sit 0.0005 outside the face they cover,
        /// so they do not share its plane.
        /// </summary>
        private static Shooter98Mesh SidearmBody(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Box takes two opposite corners (x0,y0,z0,x1,y1,z1) followed by colours. This
            // receiver spans z -0.070..0.150.
            m.Box(-0.030f, -0.022f, -0.070f, 0.030f, 0.034f, 0.150f,
                p.Be(2), p.Be(3), p.Be(0), p.Be(5), p.Be(3), p.Be(4));
            PartWayGunKit.PanelX(m, tex, -0.0305f, 0.030f, -0.018f, 0.146f, -0.066f, 0.146f, -0.066f,
                PartWayWeaponAtlas.PanU, PartWayWeaponAtlas.PanV,
                PartWayWeaponAtlas.PanU + 32, PartWayWeaponAtlas.PanV + 16, -1f, 0);
            m.Box(-0.007f, 0.034f, -0.062f, 0.007f, 0.0355f, 0.142f,
                p.O(2), p.O(3), p.O(1), p.O(5), p.O(2), p.O(3));
            // The barrel runs z 0.150..0.255, continuing from the receiver front. The collar in
            // the next call overlaps its last 0.033.
            m.Box(-0.021f, -0.012f, 0.150f, 0.021f, 0.030f, 0.255f,
                p.St(3), p.St(4), p.St(1), p.St(6), p.St(3), p.St(5));
            m.Box(-0.026f, -0.017f, 0.222f, 0.026f, 0.035f, 0.255f,
                p.O(3), p.O(4), p.O(1), p.O(6), p.O(3), p.O(5));
            m.Box(-0.003f, 0.035f, 0.238f, 0.003f, 0.048f, 0.250f,
                p.O(1), p.O(2), p.O(0), p.O(4), p.O(2), p.O(3));
            // A pair of rear-sight posts mirrored about x=0, standing on the rib top at 0.0355.
            m.Box(-0.018f, 0.0355f, -0.060f, -0.011f, 0.046f, -0.050f,
                p.St(4), p.St(5), p.St(2), p.St(6), p.St(4), p.St(5));
            m.Box(0.011f, 0.0355f, -0.060f, 0.018f, 0.046f, -0.050f,
                p.St(4), p.St(5), p.St(2), p.St(6), p.St(4), p.St(5));
            // Grip below the receiver, with its rubber decal laid on the left face at x -0.0215,
            // just outside the grip's -0.021.
            PartWayGunKit.SlantBox(m, -0.021f, 0.021f, -0.022f, -0.170f, 0f, 0.075f, -0.038f, 0.040f,
                p.Br(4), p.Br(4), p.Br(3), p.Br(6), p.Br(5));
            PartWayGunKit.PanelX(m, tex, -0.0215f, -0.022f, -0.170f, 0.071f, 0.004f, 0.036f, -0.034f,
                PartWayWeaponAtlas.RubU, PartWayWeaponAtlas.RubV,
                PartWayWeaponAtlas.RubU + PartWayWeaponAtlas.StripW, PartWayWeaponAtlas.RubV + PartWayWeaponAtlas.StripH, -1f, 0);
            // Base plate across the bottom of the grip, at y -0.180..-0.166.
            m.Box(-0.024f, -0.180f, -0.042f, 0.024f, -0.166f, 0.046f,
                p.O(3), p.O(4), p.O(2), p.O(6), p.O(3), p.O(5));
            // Trigger guard: a bottom bar, then a front upright at z 0.094..0.100 rising to y
            // -0.022. The O(4) box between them is the trigger.
            m.Box(-0.0045f, -0.056f, 0.030f, 0.0045f, -0.044f, 0.100f, p.St(5));
            m.Box(-0.0045f, -0.056f, 0.094f, 0.0045f, -0.022f, 0.100f, p.St(5));
            m.Box(-0.0035f, -0.046f, 0.050f, 0.0035f, -0.020f, 0.058f, p.O(4));
            return m.Finish();
        }

        private static Shooter98Mesh SidearmRam(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Ram part origin is z -0.086 on the body, so this block spans about z -0.105..-0.068
            // around the receiver's rear face at -0.070.
            m.Box(-0.032f, -0.032f, -0.019f, 0.032f, 0.030f, 0.018f,
                p.O(3), p.O(4), p.O(1), p.O(6), p.O(3), p.O(5));
            // A thin p.Br(7) plate on the ram's +Z face, with the label decal placed at the same z
            // 0.022.
            m.Box(-0.026f, -0.026f, 0.018f, 0.026f, 0.024f, 0.022f, p.Br(7));
            PartWayGunKit.PanelBack(m, tex, -0.0195f, -0.022f, 0.022f, -0.026f, 0.022f, 0f,
                PartWayWeaponAtlas.LabU, PartWayWeaponAtlas.LabV, 32f);
            return m.Finish();
        }

        private static Shooter98Mesh SidearmCassette(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Cassette block. The plate decal sits at x -0.0145, just outside its -0.014 face, and
            // a cap covers the top rear corner.
            m.Box(-0.014f, -0.016f, -0.080f, 0.011f, 0.016f, 0.080f,
                p.St(3), p.St(4), p.St(1), p.St(6), p.St(3), p.St(5));
            PartWayGunKit.PanelX(m, tex, -0.0145f, 0.014f, -0.014f, 0.078f, -0.078f, 0.078f, -0.078f,
                PartWayWeaponAtlas.PlateU, PartWayWeaponAtlas.PlateV,
                PartWayWeaponAtlas.PlateW, PartWayWeaponAtlas.PlateH, -1f, 0);
            m.Box(-0.016f, 0.010f, 0.056f, 0.011f, 0.019f, 0.082f,
                p.O(2), p.O(3), p.O(0), p.O(5), p.O(2), p.O(3));
            return m.Finish();
        }

        private static Shooter98Mesh SidearmLamp(PartWayPalette p)
        {
            var m = new Shooter98Mesh();
            // A single p.Lamp-coloured cube, 0.012 per side in x and z.
            m.Box(-0.006f, -0.003f, -0.006f, 0.006f, 0.005f, 0.006f, p.Lamp);
            return m.Finish();
        }

        public static PartWayWeaponModel Carbine(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Model();
            int body = m.AddPart("Body", -1, 0f, 0f, 0f, CarbineBody(p, atlas));
            // The wheel prism spans x -0.013..0.014, so at offset -0.044 its inner face lies at
            // -0.030, flush with the body's left side.
            int drum = m.AddPart("Wheel", body, -0.044f, 0.004f, 0.070f, CarbineWheel(p, atlas));
            // The slide rail spans y -0.004..0.006, so at offset 0.040 it sits on the receiver top
            // at 0.036.
            int slide = m.AddPart("Slide", body, 0f, 0.040f, 0.020f, CarbineSlide(p));

            // Each call creates a fresh pose. The wheel gets wheelDeg as the first rotation angle
            // and the slide moves only along Z.
            Shooter98Pose R(float wheelDeg, float slideZ)
            {
                var o = m.NewPose();
                o.Set(drum, wheelDeg, 0f, 0f);
                o.Offset(slide, 0f, 0f, slideZ);
                return o;
            }

            Shooter98Pose restR = R(0f, 0f);

            return new PartWayWeaponModel
            {
                Name = "carbine",
                Slot = 2,
                Model = m,
                Rest = new Dunk98Vec3(0.088f, -0.125f, 0.335f),
                RestYawDeg = -6f,
                RestPitchDeg = 0f,
                Muzzle = new Dunk98Vec3(0f, 0.012f, 0.484f),
                FlashKind = 2,
                LowerUp = LowerUpLong,
                Idle = new PartWayWeaponFrame { Pose = restR, Flash = -1 },
                Fire = new[]
                {
                    new PartWayWeaponFrame { Pose = R(20f, -0.034f), Back = 0.034f, Up = 0.012f, Pitch = -5f, Roll = 1.5f, Flash = 0 },
                    new PartWayWeaponFrame { Pose = R(40f, -0.024f), Back = 0.028f, Up = 0.014f, Pitch = -5f, Roll = 1f, Flash = 1 },
                    new PartWayWeaponFrame { Pose = R(60f, -0.008f), Back = 0.014f, Up = 0.006f, Pitch = -2.5f, Flash = 2 },
                    new PartWayWeaponFrame { Pose = R(0f, -0.002f), Back = 0.006f, Pitch = -1f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = restR, Up = -0.004f, Flash = -1 },
                    new PartWayWeaponFrame { Pose = restR, Flash = -1 },
                },
            };
        }

        /// <summary>
        /// Carbine frame: receiver, side panel and top hazard decals, stock, pistol grip, magazine
        /// with label, hexagonal barrel with a vent decal, muzzle brake, sights, and barrel collar.
        /// </summary>
        private static Shooter98Mesh CarbineBody(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            m.Box(-0.030f, -0.026f, -0.090f, 0.030f, 0.036f, 0.190f,
                p.Be(2), p.Be(3), p.Be(1), p.Be(5), p.Be(3), p.Be(4));
            PartWayGunKit.PanelX(m, tex, -0.0305f, 0.032f, -0.022f, 0.186f, -0.086f, 0.186f, -0.086f,
                PartWayWeaponAtlas.PanU, PartWayWeaponAtlas.PanV,
                PartWayWeaponAtlas.PanU + 32, PartWayWeaponAtlas.PanV + 16, -1f, 0);
            // Hazard decal at y 0.0362, just above the receiver top at 0.036, over z
            // -0.086..-0.010.
            PartWayGunKit.PanelTop(m, tex, 0.0362f, -0.029f, 0.029f, -0.086f, -0.010f,
                PartWayWeaponAtlas.HazU, PartWayWeaponAtlas.HazV,
                PartWayWeaponAtlas.HazU + PartWayWeaponAtlas.StripW, PartWayWeaponAtlas.HazV + PartWayWeaponAtlas.StripH, 0);
            // The butt block continues the receiver back to z -0.112, and the slanted stock
            // extends from it to about z -0.250.
            m.Box(-0.026f, -0.020f, -0.112f, 0.026f, 0.030f, -0.090f,
                p.Br(4), p.Br(5), p.Br(3), p.Br(6), p.Br(4), p.Br(5));
            PartWayGunKit.SlantBox(m, -0.020f, 0.020f, -0.026f, -0.120f, -0.112f, -0.040f, -0.250f, -0.180f,
                p.Br(4), p.Br(4), p.Br(3), p.Br(6), p.Br(5));
            PartWayGunKit.PanelX(m, tex, -0.0205f, -0.026f, -0.120f, -0.040f, -0.112f, -0.180f, -0.250f,
                PartWayWeaponAtlas.RubU, PartWayWeaponAtlas.RubV,
                PartWayWeaponAtlas.RubU + PartWayWeaponAtlas.StripW, PartWayWeaponAtlas.RubV + PartWayWeaponAtlas.StripH, -1f, 0);
            // Pistol grip under the receiver's front half, with its own rubber decal on the left
            // face.
            PartWayGunKit.SlantBox(m, -0.020f, 0.020f, -0.026f, -0.150f, 0.040f, 0.100f, 0.012f, 0.072f,
                p.Br(4), p.Br(4), p.Br(3), p.Br(6), p.Br(5));
            PartWayGunKit.PanelX(m, tex, -0.0205f, -0.026f, -0.150f, 0.100f, 0.040f, 0.072f, 0.012f,
                PartWayWeaponAtlas.RubU, PartWayWeaponAtlas.RubV,
                PartWayWeaponAtlas.RubU + PartWayWeaponAtlas.StripW, PartWayWeaponAtlas.RubV + PartWayWeaponAtlas.StripH, -1f, 0);
            // Magazine at z 0.108..0.172 below the receiver, with the label decal at x -0.0275 on
            // its left face.
            m.Box(-0.027f, -0.112f, 0.108f, 0.027f, -0.026f, 0.172f,
                p.O(3), p.O(4), p.O(1), p.O(6), p.O(3), p.O(5));
            PartWayGunKit.PanelX(m, tex, -0.0275f, -0.040f, -0.100f, 0.164f, 0.116f, 0.164f, 0.116f,
                PartWayWeaponAtlas.LabU, PartWayWeaponAtlas.LabV,
                PartWayWeaponAtlas.LabU + PartWayWeaponAtlas.S, PartWayWeaponAtlas.LabV + PartWayWeaponAtlas.S, -1f, 0);
            // A six-sided barrel from z 0.190 to 0.440, centred at y 0.008 with radius 0.040 at
            // both ends.
            PartWayGunKit.FrustumZ(m, 0f, 0.008f, 0.190f, 0.440f, 0.040f, 0.040f, 6,
                p.St(2), p.St(4), p.St(6), -1);
            // The vent decal at height 0.043 sits above the barrel centre line at y 0.008 and
            // covers z 0.220..0.400.
            PartWayGunKit.PanelTop(m, tex, 0.009f + 0.034f, -0.017f, 0.017f, 0.220f, 0.400f,
                PartWayWeaponAtlas.VentU, PartWayWeaponAtlas.VentV,
                PartWayWeaponAtlas.VentU + PartWayWeaponAtlas.S, PartWayWeaponAtlas.VentV + PartWayWeaponAtlas.S, 0);
            // The brake's front face at z 0.484 is where the carbine's Muzzle point lies.
            m.Box(-0.030f, -0.024f, 0.436f, 0.030f, 0.040f, 0.484f,
                p.O(3), p.O(4), p.O(1), p.O(6), p.O(3), p.O(5));
            m.Box(-0.0035f, 0.040f, 0.466f, 0.0035f, 0.056f, 0.480f,
                p.O(1), p.O(2), p.O(0), p.O(4), p.O(2), p.O(3));
            m.Box(-0.019f, 0.036f, -0.080f, -0.012f, 0.047f, -0.068f,
                p.St(4), p.St(5), p.St(2), p.St(6), p.St(4), p.St(5));
            m.Box(0.012f, 0.036f, -0.080f, 0.019f, 0.047f, -0.068f,
                p.St(4), p.St(5), p.St(2), p.St(6), p.St(4), p.St(5));
            // The collar spans z 0.180..0.200, bridging the receiver front at 0.190 and the barrel
            // start.
            m.Box(-0.034f, -0.030f, 0.180f, 0.034f, 0.040f, 0.200f,
                p.St(3), p.St(4), p.St(1), p.St(6), p.St(3), p.St(5));
            return m.Finish();
        }

        private static Shooter98Mesh CarbineWheel(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int tex = m.AddTexture(atlas);
            // Six-sided prism along X with radius 0.043, from x -0.013 to 0.014.
            PartWayGunKit.PrismX(m, -0.013f, 0.014f, 0f, 0f, 0.043f, 6,
                p.St(3), p.St(5), -1, p.St(6));
            // The wheel-tile fan disc has radius 0.041, set at x -0.0135 just outside the prism's
            // outer face, so the prism edge frames it.
            PartWayGunKit.FanDiscX(m, tex, -0.0135f, 0f, 0f, 0.041f, 6,
                PartWayWeaponAtlas.WheelU, PartWayWeaponAtlas.WheelV,
                PartWayWeaponAtlas.WheelU + PartWayWeaponAtlas.S, PartWayWeaponAtlas.WheelV + PartWayWeaponAtlas.S, -1f, 0);
            return m.Finish();
        }

        private static Shooter98Mesh CarbineSlide(PartWayPalette p)
        {
            var m = new Shooter98Mesh();
            // A rail from z -0.080 to 0.100 with a wider grip block behind it, from z -0.096 to
            // -0.080.
            m.Box(-0.010f, -0.004f, -0.080f, 0.010f, 0.006f, 0.100f,
                p.St(2), p.St(4), p.St(0), p.St(5), p.St(3), p.St(4));
            m.Box(-0.013f, -0.009f, -0.096f, 0.013f, 0.011f, -0.080f,
                p.O(3), p.O(4), p.O(1), p.O(6), p.O(3), p.O(5));
            return m.Finish();
        }
    }
}
