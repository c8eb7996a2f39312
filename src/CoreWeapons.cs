/*
 * Builds the four first-person gun views for the slot keys 1 to 4. Each public builder builds its
 * own atlas with Atlas and makes a two-part model: the part added second gets the first part's
 * returned index. It derives poses that shift only that second part, then fills a CoreWeaponView
 * with placement, muzzle and the idle and Fire frames. The mesh builders combine Shooter98Mesh
 * boxes with PanelX, PanelTop, SlantBox and PrismZ. They texture panels from fixed atlas cells
 * given in texel coordinates, so each u/v rectangle must match the origin and size that Atlas
 * stamps. The bob and lowering tables and the texture rows are static data shared by all guns.
 */
using System;

namespace InternetCafeIdle
{
    // First-person weapon models for the shop computer's shooter: each gun is a
    // small part hierarchy of boxes, prisms and textured panels, with a rest
    // placement, a muzzle point and a per-tic firing animation.
    public static class CoreWeapons
    {
        /// <summary>
        /// Matches the length of LowerUp, LowerPitch and LowerUpLong, which have four entries each,
        /// so changing it means resizing all three tables.
        /// </summary>
        public const int LowerTicks = 4;
        /// <summary>
        /// Shared by the rifle barrel axis, all three launcher tube segments and the launcher
        /// muzzle, so the launcher's muzzle point stays on its tube's centre line.
        /// </summary>
        private const float TubeY = 0.012f;

        public static CoreWeaponView[] All(CorePalette p)
        {
            // Array order matches Slot 1 to 4; because each builder calls Atlas, one call to All
            // builds and stamps four separate atlases.
            return new CoreWeaponView[] { Pistol(p), Shotgun(p), Rifle(p), Launcher(p) };
        }

        public static CoreWeaponView Pistol(CorePalette p)
        {
            Shooter98Texture atlas = Atlas(p);
            Shooter98Model model = new Shooter98Model();
            // The frame is added with parent -1, and the slide is added with the index the frame
            // call returned; that slide index is what every Offset below targets.
            int frame = model.AddPart("Frame", -1, 0f, 0f, 0f, PistolFrame(p, atlas));
            int slide = model.AddPart("Slide", frame, 0f, 0f, 0f, PistolSlide(p, atlas));
            Shooter98Pose rest = model.NewPose();
            // Both poses shift only the slide along -Z: 0.034 while held back on the first two
            // fire ticks, then 0.016 on the third tick, then rest.
            Shooter98Pose slideBack = model.NewPose().Offset(slide, 0f, 0f, -0.034f);
            Shooter98Pose slideReturn = model.NewPose().Offset(slide, 0f, 0f, -0.016f);

            CoreWeaponView view = new CoreWeaponView();
            view.Name = "pistol";
            view.Slot = 1;
            view.Model = model;
            view.Rest = new Dunk98Vec3(0.1f, -0.088f, 0.235f);
            view.RestYawDeg = -24f;
            // The muzzle sits at z 0.135, just ahead of the slide front at 0.13 and its muzzle
            // plate at 0.1315; y 0.018 is the midpoint of that plate's 0.01 to 0.026 span.
            view.Muzzle = new Dunk98Vec3(0f, 0.018f, 0.135f);
            // BigFlash is false for the pistol and rifle and true for the shotgun and launcher,
            // and the Fire tables follow that split: true guns use Flash 0, 1, 2 on their first
            // three ticks, the others only 0 and 1, with -1 afterwards.
            view.BigFlash = false;
            // In all four guns the idle frame equals the last Fire entry (rest pose, zero offsets,
            // Flash -1), so a finished shot ends exactly on the idle placement.
            view.Idle = new CoreWeaponFrame { Pose = rest, Flash = -1 };
            // Five ticks. Back, Up and Pitch taper (0.03, 0.024, 0.012, 0.004, 0) while the slide
            // goes back, half returns and then rests.
            view.Fire = new CoreWeaponFrame[]
            {
                new CoreWeaponFrame { Pose = slideBack, Back = 0.03f, Up = 0.01f, Pitch = -7f, Flash = 0 },
                new CoreWeaponFrame { Pose = slideBack, Back = 0.024f, Up = 0.012f, Pitch = -6f, Flash = 1 },
                new CoreWeaponFrame { Pose = slideReturn, Back = 0.012f, Up = 0.006f, Pitch = -3f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.004f, Up = 0.002f, Pitch = -1f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Flash = -1 },
            };
            return view;
        }

        public static CoreWeaponView Shotgun(CorePalette p)
        {
            Shooter98Texture atlas = Atlas(p);
            Shooter98Model model = new Shooter98Model();
            int body = model.AddPart("Body", -1, 0f, 0f, 0f, ShotgunBody(p, atlas));
            int pump = model.AddPart("Pump", body, 0f, 0f, 0f, ShotgunPump(p, atlas));
            Shooter98Pose rest = model.NewPose();
            // Both poses shift only the pump part, by 0.055 and by 0.105 toward -Z along the
            // magazine tube; at pumpBack the pump spans z 0.155 to 0.325.
            Shooter98Pose pumpHalf = model.NewPose().Offset(pump, 0f, 0f, -0.055f);
            Shooter98Pose pumpBack = model.NewPose().Offset(pump, 0f, 0f, -0.105f);

            CoreWeaponView view = new CoreWeaponView();
            view.Name = "shotgun";
            view.Slot = 2;
            view.Model = model;
            view.Rest = new Dunk98Vec3(0.085f, -0.115f, 0.14f);
            view.RestYawDeg = -3f;
            // The muzzle is the front centre of the barrel prism, which is centred at y 0.022 and
            // ends at z 0.64.
            view.Muzzle = new Dunk98Vec3(0f, 0.022f, 0.64f);
            view.BigFlash = true;
            view.Idle = new CoreWeaponFrame { Pose = rest, Flash = -1 };
            // Ten ticks. Four recoil ticks carry flashes 0, 1 and 2. Then comes the pump cycle
            // (half, back, back, half) with small positive Pitch and Roll, and a settle to rest.
            view.Fire = new CoreWeaponFrame[]
            {
                new CoreWeaponFrame { Pose = rest, Back = 0.06f, Up = 0.02f, Pitch = -9f, Flash = 0 },
                new CoreWeaponFrame { Pose = rest, Back = 0.05f, Up = 0.022f, Pitch = -8f, Flash = 1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.03f, Up = 0.012f, Pitch = -5f, Flash = 2 },
                new CoreWeaponFrame { Pose = rest, Back = 0.012f, Up = 0.004f, Pitch = -2f, Flash = -1 },
                new CoreWeaponFrame { Pose = pumpHalf, Back = 0.006f, Up = -0.004f, Pitch = 1f, Roll = 6f, Flash = -1 },
                new CoreWeaponFrame { Pose = pumpBack, Back = 0.01f, Up = -0.008f, Pitch = 2f, Roll = 10f, Flash = -1 },
                new CoreWeaponFrame { Pose = pumpBack, Back = 0.01f, Up = -0.008f, Pitch = 2f, Roll = 10f, Flash = -1 },
                new CoreWeaponFrame { Pose = pumpHalf, Back = 0.004f, Up = -0.004f, Pitch = 1f, Roll = 5f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Back = 0f, Up = -0.002f, Pitch = 0f, Roll = 1f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Flash = -1 },
            };
            return view;
        }

        public static CoreWeaponView Rifle(CorePalette p)
        {
            Shooter98Texture atlas = Atlas(p);
            Shooter98Model model = new Shooter98Model();
            int body = model.AddPart("Body", -1, 0f, 0f, 0f, RifleBody(p, atlas));
            int bolt = model.AddPart("Bolt", body, 0f, 0f, 0f, RifleBolt(p));
            Shooter98Pose rest = model.NewPose();
            // The bolt moves 0.03 back and then 0.014, along Z only; the rifle body itself never
            // moves between poses.
            Shooter98Pose boltBack = model.NewPose().Offset(bolt, 0f, 0f, -0.03f);
            Shooter98Pose boltReturn = model.NewPose().Offset(bolt, 0f, 0f, -0.014f);

            CoreWeaponView view = new CoreWeaponView();
            view.Name = "rifle";
            view.Slot = 3;
            view.Model = model;
            view.Rest = new Dunk98Vec3(0.098f, -0.094f, 0.18f);
            view.RestYawDeg = -12f;
            // The muzzle z of 0.505 is just past the front of the muzzle brake at 0.5.
            view.Muzzle = new Dunk98Vec3(0f, 0.014f, 0.505f);
            view.BigFlash = false;
            // The rifle and the launcher assign LowerUpLong here; the pistol and the shotgun leave
            // LowerUp unassigned in their builders.
            view.LowerUp = LowerUpLong;
            view.Idle = new CoreWeaponFrame { Pose = rest, Flash = -1 };
            // The shortest table at four ticks: bolt back with flash 0, bolt half-returned with
            // flash 1, then rest, with a slight negative Roll on the first two ticks.
            view.Fire = new CoreWeaponFrame[]
            {
                new CoreWeaponFrame { Pose = boltBack, Back = 0.024f, Up = 0.007f, Pitch = -3.5f, Roll = -1f, Flash = 0 },
                new CoreWeaponFrame { Pose = boltReturn, Back = 0.013f, Up = 0.005f, Pitch = -2f, Roll = -0.5f, Flash = 1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.004f, Up = 0.001f, Pitch = -0.5f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Flash = -1 },
            };
            return view;
        }

        public static CoreWeaponView Launcher(CorePalette p)
        {
            Shooter98Texture atlas = Atlas(p);
            Shooter98Model model = new Shooter98Model();
            int body = model.AddPart("Body", -1, 0f, 0f, 0f, LauncherBody(p, atlas));
            int hatch = model.AddPart("Hatch", body, 0f, 0f, 0f, LauncherHatch(p));
            Shooter98Pose rest = model.NewPose();
            // Unlike the other moving parts, the hatch also rises while sliding back: 0.004 up and
            // 0.04 back at half, 0.008 up and 0.09 back when open.
            Shooter98Pose hatchHalf = model.NewPose().Offset(hatch, 0f, 0.004f, -0.04f);
            Shooter98Pose hatchOpen = model.NewPose().Offset(hatch, 0f, 0.008f, -0.09f);

            CoreWeaponView view = new CoreWeaponView();
            view.Name = "launcher";
            view.Slot = 4;
            view.Model = model;
            view.Rest = new Dunk98Vec3(0.125f, -0.104f, 0.215f);
            view.RestYawDeg = -12f;
            // The muzzle sits at the front face of the muzzle ring prism (z 0.42 to 0.46), on the
            // TubeY axis.
            view.Muzzle = new Dunk98Vec3(0f, TubeY, 0.46f);
            view.BigFlash = true;
            view.LowerUp = LowerUpLong;
            view.Idle = new CoreWeaponFrame { Pose = rest, Flash = -1 };
            // The longest table at eleven ticks. Five recoil ticks carry the largest Back (0.085)
            // and Pitch (-12). Hatch ticks follow (half, open, open) with negative Roll, the
            // opposite sign to the shotgun's pump Roll, then two settling ticks.
            view.Fire = new CoreWeaponFrame[]
            {
                new CoreWeaponFrame { Pose = rest, Back = 0.085f, Up = 0.03f, Pitch = -12f, Flash = 0 },
                new CoreWeaponFrame { Pose = rest, Back = 0.075f, Up = 0.034f, Pitch = -11f, Flash = 1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.048f, Up = 0.022f, Pitch = -7f, Flash = 2 },
                new CoreWeaponFrame { Pose = rest, Back = 0.024f, Up = 0.009f, Pitch = -3f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.008f, Up = 0f, Pitch = 0f, Flash = -1 },
                new CoreWeaponFrame { Pose = hatchHalf, Back = 0.004f, Up = -0.012f, Pitch = 2f, Roll = -6f, Flash = -1 },
                new CoreWeaponFrame { Pose = hatchOpen, Back = 0.004f, Up = -0.02f, Pitch = 3f, Roll = -10f, Flash = -1 },
                new CoreWeaponFrame { Pose = hatchOpen, Back = 0.004f, Up = -0.02f, Pitch = 3f, Roll = -10f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.01f, Up = -0.013f, Pitch = 1f, Roll = -4f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Back = 0.002f, Up = -0.004f, Pitch = 0f, Roll = -1f, Flash = -1 },
                new CoreWeaponFrame { Pose = rest, Flash = -1 },
            };
            return view;
        }

        // One 64x64 atlas shared by every gun; each panel is stamped into its own cell.
        public static Shooter98Texture Atlas(CorePalette p)
        {
            // The base is built from a one-row, one-character pattern at 64x64; every stamp below
            // overwrites a rectangle of it at a fixed texel origin.
            Shooter98Texture atlas = Shooter98Texture.Tiled(p.Tex(new string[] { "L" }), 64, 64, 0);
            // Each cell's size comes from its string table: SlideSide is 32x12 at (0,0), SlideTop
            // 32x8 at (32,0), FrameSide 32x8 at (0,16), Grip 16x16 at (32,16), RifleCell 16x16 at
            // (48,16).
            atlas.Stamp(p.Tex(SlideSide), 0, 0);
            atlas.Stamp(p.Tex(SlideTop), 32, 0);
            atlas.Stamp(p.Tex(FrameSide), 0, 16);
            atlas.Stamp(p.Tex(Grip), 32, 16);
            // The lower half holds Receiver 32x16 at (0,32), ForeEnd 32x8 at (32,32), RifleSide
            // 32x16 at (0,48), LauncherFlank 32x16 at (32,40) and LauncherSight 16x8 at (32,56);
            // none of these rectangles overlap.
            atlas.Stamp(p.Tex(Receiver), 0, 32);
            atlas.Stamp(p.Tex(ForeEnd), 32, 32);
            atlas.Stamp(p.Tex(RifleSide), 0, 48);
            atlas.Stamp(p.Tex(RifleCell), 48, 16);
            atlas.Stamp(p.Tex(LauncherFlank), 32, 40);
            atlas.Stamp(p.Tex(LauncherSight), 32, 56);
            return atlas;
        }

        private static Shooter98Mesh PistolFrame(CorePalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            int tex = mesh.AddTexture(atlas);
            // The frame box spans y -0.026 to 0 and z -0.004 to 0.122; its top at y 0 is where the
            // slide part's box begins.
            mesh.Box(-0.019f, -0.026f, -0.004f, 0.019f, 0f, 0.122f, new byte[] { p.G(4), p.G(4), p.G(5), p.G(6), p.G(5), p.G(5) });
            // The panels sit at x ±0.0195, 0.0005 outside the box's ±0.019 sides, so the textured
            // quad lies just over the shaded face; u/v (0,16)-(32,24) is the FrameSide cell.
            PanelX(mesh, tex, -0.0195f, 0f, -0.026f, -0.004f, 0.122f, -0.004f, 0.122f, 0f, 16f, 32f, 24f, -1f);
            PanelX(mesh, tex, 0.0195f, 0f, -0.026f, -0.004f, 0.122f, -0.004f, 0.122f, 0f, 16f, 32f, 24f, 1f);
            // grip
            SlantBox(mesh, -0.018f, 0.018f, -0.026f, -0.13f, 0f, 0.052f, -0.034f, 0.02f, p.S(1), p.S(1), p.S(0), p.S(3), p.S(2));
            // These grip panels follow the SlantBox slant: top edge z 0.002 to 0.048, bottom edge
            // -0.03 to 0.018. That is slightly inside the grip's own 0 to 0.052 and -0.034 to
            // 0.02, and they use the Grip cell.
            PanelX(mesh, tex, -0.0185f, -0.03f, -0.124f, 0.002f, 0.048f, -0.03f, 0.018f, 32f, 16f, 48f, 32f, -1f);
            PanelX(mesh, tex, 0.0185f, -0.03f, -0.124f, 0.002f, 0.048f, -0.03f, 0.018f, 32f, 16f, 48f, 32f, 1f);
            // trigger guard and trigger
            mesh.Box(-0.005f, -0.06f, 0.048f, 0.005f, -0.053f, 0.1f, new byte[] { p.G(5) });
            // This is the front post of the trigger guard, rising from the guard bar at y -0.06 to
            // the frame bottom at -0.026.
            mesh.Box(-0.005f, -0.06f, 0.093f, 0.005f, -0.026f, 0.1f, new byte[] { p.G(5) });
            mesh.Box(-0.003f, -0.048f, 0.064f, 0.003f, -0.026f, 0.071f, new byte[] { p.G(3) });
            // hammer
            mesh.Box(-0.005f, 0.004f, -0.018f, 0.005f, 0.02f, -0.006f, new byte[] { p.G(4), p.G(4), p.G(2), p.G(5), p.G(5), p.G(5) });
            return mesh.Finish();
        }

        private static Shooter98Mesh PistolSlide(CorePalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            int tex = mesh.AddTexture(atlas);
            // The slide box sits on the frame top (y 0 to 0.036); every box in this mesh, sights
            // and muzzle plate included, moves with the slide's pose offsets.
            mesh.Box(-0.021f, 0f, -0.01f, 0.021f, 0.036f, 0.13f, new byte[] { p.G(4), p.G(4), p.G(4), p.G(6), p.G(5), p.G(5) });
            // The sides use the SlideSide cell (0,0)-(32,12), and the top panel at y 0.0365 uses
            // SlideTop (32,0)-(64,8).
            PanelX(mesh, tex, -0.0215f, 0.036f, 0f, -0.01f, 0.13f, -0.01f, 0.13f, 0f, 0f, 32f, 12f, -1f);
            PanelX(mesh, tex, 0.0215f, 0.036f, 0f, -0.01f, 0.13f, -0.01f, 0.13f, 0f, 0f, 32f, 12f, 1f);
            PanelTop(mesh, tex, 0.0365f, -0.021f, 0.021f, -0.01f, 0.13f, 32f, 0f, 64f, 8f);
            // rear sight with its dots
            mesh.Box(-0.012f, 0.036f, -0.008f, -0.004f, 0.046f, 0.002f, new byte[] { p.G(5) });
            mesh.Box(0.004f, 0.036f, -0.008f, 0.012f, 0.046f, 0.002f, new byte[] { p.G(5) });
            // The dots are only 0.0005 deep, with their front at z -0.008, the rear face of the
            // sight blocks, so they show as marks on that face.
            mesh.Box(-0.0095f, 0.039f, -0.0085f, -0.0065f, 0.043f, -0.008f, new byte[] { p.P(1) });
            mesh.Box(0.0065f, 0.039f, -0.0085f, 0.0095f, 0.043f, -0.008f, new byte[] { p.P(1) });
            // front sight
            mesh.Box(-0.003f, 0.036f, 0.116f, 0.003f, 0.046f, 0.126f, new byte[] { p.G(5) });
            // The front sight's dot sits the same way, 0.0005 deep against the sight's rear face
            // at z 0.116.
            mesh.Box(-0.0015f, 0.041f, 0.1155f, 0.0015f, 0.044f, 0.116f, new byte[] { p.A(1) });
            // muzzle
            mesh.Box(-0.0075f, 0.01f, 0.1305f, 0.0075f, 0.026f, 0.1315f, new byte[] { p.S(5) });
            return mesh.Finish();
        }

        private static Shooter98Mesh ShotgunBody(CorePalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            int tex = mesh.AddTexture(atlas);
            // The body box spans z -0.02 to 0.17; its side panels use the Receiver cell
            // (0,32)-(32,48), and its top reuses the pistol's SlideTop cell.
            mesh.Box(-0.023f, -0.03f, -0.02f, 0.023f, 0.036f, 0.17f, new byte[] { p.G(4), p.G(4), p.G(3), p.G(6), p.G(5), p.G(5) });
            PanelX(mesh, tex, -0.0235f, 0.036f, -0.03f, -0.02f, 0.17f, -0.02f, 0.17f, 0f, 32f, 32f, 48f, -1f);
            PanelX(mesh, tex, 0.0235f, 0.036f, -0.03f, -0.02f, 0.17f, -0.02f, 0.17f, 0f, 32f, 32f, 48f, 1f);
            PanelTop(mesh, tex, 0.0365f, -0.023f, 0.023f, -0.02f, 0.17f, 32f, 0f, 64f, 8f);
            // barrel and magazine tube
            PrismZ(mesh, 0f, 0.022f, 0.17f, 0.64f, 0.013f, 6, p.G(3), p.G(6), p.S(5), -1);
            PrismZ(mesh, 0f, -0.01f, 0.17f, 0.58f, 0.011f, 6, p.G(5), p.G(7), p.G(6), -1);
            // bead sight
            mesh.Box(-0.0025f, 0.035f, 0.622f, 0.0025f, 0.041f, 0.63f, new byte[] { p.A(1) });
            // barrel band
            mesh.Box(-0.015f, -0.024f, 0.54f, 0.015f, 0.036f, 0.556f, new byte[] { p.G(5) });
            // The inner stripe is 0.0005 wider on each side than the band, so it shows on the
            // band's flanks.
            mesh.Box(-0.0155f, -0.02f, 0.545f, 0.0155f, 0.032f, 0.551f, new byte[] { p.P(2) });
            // stock
            SlantBox(mesh, -0.02f, 0.02f, 0.02f, -0.07f, -0.02f, -0.005f, -0.3f, -0.32f, p.R(4), p.R(4), p.R(3), p.R(6), p.R(5));
            // trigger guard
            mesh.Box(-0.006f, -0.06f, 0.045f, 0.006f, -0.03f, 0.105f, new byte[] { p.G(5) });
            return mesh.Finish();
        }

        private static Shooter98Mesh ShotgunPump(CorePalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            int tex = mesh.AddTexture(atlas);
            // The pump spans z 0.26 to 0.43 around the magazine tube; it is a separate part so the
            // pump poses can slide it without moving the body.
            mesh.Box(-0.022f, -0.03f, 0.26f, 0.022f, 0.006f, 0.43f, new byte[] { p.R(2), p.R(3), p.R(2), p.R(5), p.R(3), p.R(3) });
            PanelX(mesh, tex, -0.0225f, 0.006f, -0.03f, 0.26f, 0.43f, 0.26f, 0.43f, 32f, 32f, 64f, 40f, -1f);
            PanelX(mesh, tex, 0.0225f, 0.006f, -0.03f, 0.26f, 0.43f, 0.26f, 0.43f, 32f, 32f, 64f, 40f, 1f);
            // The top panel here uses the same ForeEnd cell (32,32)-(64,40) as the two sides.
            PanelTop(mesh, tex, 0.0065f, -0.022f, 0.022f, 0.26f, 0.43f, 32f, 32f, 64f, 40f);
            // grip ridges
            for (int i = 0; i < 3; i++)
            {
                // This gives z 0.29, 0.335 and 0.38; each ridge is 0.01 deep and stands 0.002
                // proud of the pump's sides and top, and the last one ends at 0.39, inside the
                // pump's 0.43 front.
                float z = 0.29f + i * 0.045f;
                mesh.Box(-0.024f, -0.031f, z, 0.024f, 0.008f, z + 0.01f, new byte[] { p.R(5), p.R(5), p.R(4), p.R(6), p.R(5), p.R(5) });
            }
            return mesh.Finish();
        }

        private static Shooter98Mesh RifleBody(CorePalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            int tex = mesh.AddTexture(atlas);
            // The side panels use the RifleSide cell (0,48)-(32,64); the top reuses SlideTop.
            mesh.Box(-0.024f, -0.03f, -0.06f, 0.024f, 0.03f, 0.2f, new byte[] { p.G(4), p.G(4), p.G(3), p.G(6), p.G(5), p.G(7) });
            PanelX(mesh, tex, -0.0245f, 0.03f, -0.03f, -0.06f, 0.2f, -0.06f, 0.2f, 0f, 48f, 32f, 64f, -1f);
            PanelX(mesh, tex, 0.0245f, 0.03f, -0.03f, -0.06f, 0.2f, -0.06f, 0.2f, 0f, 48f, 32f, 64f, 1f);
            PanelTop(mesh, tex, 0.0305f, -0.024f, 0.024f, -0.06f, 0.2f, 32f, 0f, 64f, 8f);
            // rear sight
            mesh.Box(-0.01f, 0.03f, -0.04f, 0.01f, 0.042f, -0.028f, new byte[] { p.G(5) });
            // The dot is 0.0005 deep against the rear sight's back face at z -0.04.
            mesh.Box(-0.0025f, 0.034f, -0.0405f, 0.0025f, 0.039f, -0.04f, new byte[] { p.P(1) });
            // front sight
            mesh.Box(-0.003f, 0.02f, 0.44f, 0.003f, 0.034f, 0.45f, new byte[] { p.G(5) });
            mesh.Box(-0.0015f, 0.029f, 0.4395f, 0.0015f, 0.032f, 0.44f, new byte[] { p.A(1) });
            // barrel collar and barrel
            mesh.Box(-0.02f, -0.022f, 0.2f, 0.02f, 0.026f, 0.212f, new byte[] { p.G(5), p.G(5), p.G(4), p.G(6), p.G(6), p.G(6) });
            // The barrel runs from the collar front at 0.212 to 0.47, where the muzzle brake
            // begins, and is centred on TubeY.
            PrismZ(mesh, 0f, TubeY, 0.212f, 0.47f, 0.009f, 6, p.G(3), p.G(6), p.S(5), -1);
            // cooling fins
            for (int i = 0; i < 5; i++)
            {
                // Fins start at 0.236 and step by 0.026, so the last one spans 0.34 to 0.35. Even
                // and odd fins take different side shades through the (i & 1) test.
                float z = 0.236f + i * 0.026f;
                byte side = (i & 1) == 0 ? p.G(3) : p.G(4);
                mesh.Box(-0.021f, -0.01f, z, 0.021f, 0.034f, z + 0.01f, new byte[] { side, side, p.G(2), p.G(6), p.G(5), p.G(6) });
            }
            // muzzle brake
            mesh.Box(-0.012f, 0f, 0.47f, 0.012f, 0.026f, 0.5f, new byte[] { p.G(4), p.G(4), p.G(3), p.G(6), p.S(5), p.G(5) });
            // The brake's slot is 0.0005 wider than the brake on each side, so it shows on both
            // flanks.
            mesh.Box(-0.0125f, 0.004f, 0.478f, 0.0125f, 0.022f, 0.484f, new byte[] { p.S(4) });
            // magazine
            SlantBox(mesh, -0.018f, 0.018f, -0.03f, -0.092f, 0.11f, 0.168f, 0.124f, 0.182f, p.G(5), p.G(5), p.G(4), p.G(7), p.G(6));
            PanelX(mesh, tex, 0.0185f, -0.032f, -0.09f, 0.112f, 0.166f, 0.126f, 0.18f, 48f, 16f, 64f, 32f, 1f);
            PanelX(mesh, tex, -0.0185f, -0.032f, -0.09f, 0.112f, 0.166f, 0.126f, 0.18f, 48f, 16f, 64f, 32f, -1f);
            // grip
            SlantBox(mesh, -0.017f, 0.017f, -0.03f, -0.125f, -0.01f, 0.034f, -0.04f, 0.004f, p.S(1), p.S(1), p.S(0), p.S(3), p.S(2));
            PanelX(mesh, tex, 0.0175f, -0.034f, -0.12f, -0.008f, 0.03f, -0.037f, 0.002f, 32f, 16f, 48f, 32f, 1f);
            PanelX(mesh, tex, -0.0175f, -0.034f, -0.12f, -0.008f, 0.03f, -0.037f, 0.002f, 32f, 16f, 48f, 32f, -1f);
            // trigger guard and trigger
            mesh.Box(-0.005f, -0.062f, 0.04f, 0.005f, -0.055f, 0.1f, new byte[] { p.G(5) });
            mesh.Box(-0.003f, -0.052f, 0.054f, 0.003f, -0.03f, 0.061f, new byte[] { p.G(3) });
            // stock
            SlantBox(mesh, -0.014f, 0.014f, 0.016f, -0.04f, -0.06f, -0.05f, -0.26f, -0.25f, p.G(5), p.G(5), p.G(4), p.G(7), p.G(6));
            return mesh.Finish();
        }

        private static Shooter98Mesh RifleBolt(CorePalette p)
        {
            // This mesh has no texture, and all three boxes start at x 0.024, the rifle body's
            // right face, so the bolt stands out from that side; the bolt poses move the three
            // boxes together.
            Shooter98Mesh mesh = new Shooter98Mesh();
            mesh.Box(0.024f, 0.006f, 0.01f, 0.03f, 0.02f, 0.07f, new byte[] { p.G(3), p.G(5), p.G(2), p.G(6), p.G(4), p.G(4) });
            mesh.Box(0.03f, 0.009f, 0.05f, 0.044f, 0.017f, 0.062f, new byte[] { p.G(4), p.G(5), p.G(3), p.G(6), p.G(5), p.G(5) });
            mesh.Box(0.044f, 0.007f, 0.048f, 0.05f, 0.019f, 0.064f, new byte[] { p.P(1), p.P(2), p.P(1), p.P(3), p.P(2), p.P(2) });
            return mesh.Finish();
        }

        private static Shooter98Mesh LauncherBody(CorePalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            int tex = mesh.AddTexture(atlas);
            // tube with rear cap, main tube and muzzle ring
            PrismZ(mesh, 0f, TubeY, -0.075f, -0.045f, 0.047f, 8, p.G(4), p.G(6), p.G(5), p.S(5));
            PrismZ(mesh, 0f, TubeY, -0.045f, 0.44f, 0.04f, 8, p.G(2), p.G(5), p.S(5), -1);
            PrismZ(mesh, 0f, TubeY, 0.42f, 0.46f, 0.047f, 8, p.G(4), p.G(6), p.S(5), -1);
            // bands
            mesh.Box(-0.044f, -0.031999998f, 0.16f, 0.044f, 0.056f, 0.176f, new byte[] { p.G(5), p.G(5), p.G(4), p.G(7), p.G(6), p.G(6) });
            mesh.Box(-0.0445f, -0.023999998f, 0.164f, 0.0445f, 0.048f, 0.172f, new byte[] { p.P(2) });
            mesh.Box(-0.044f, -0.031999998f, 0.32f, 0.044f, 0.056f, 0.334f, new byte[] { p.G(5), p.G(5), p.G(4), p.G(7), p.G(6), p.G(6) });
            // hatch seat with its window and latch
            mesh.Box(-0.018f, 0.048f, 0.02f, 0.018f, 0.052f, 0.096f, new byte[] { p.S(5) });
            mesh.Box(-0.016f, 0.049999997f, 0.03f, 0.016f, 0.059f, 0.082f, new byte[] { p.A(1), p.A(1), p.A(0), p.A(3), p.A(2), p.A(2) });
            mesh.Box(-0.011f, 0.049999997f, 0.082f, 0.011f, 0.059f, 0.092f, new byte[] { p.P(1) });
            // lower housing
            mesh.Box(-0.034f, -0.062f, -0.02f, 0.034f, -0.018f, 0.13f, new byte[] { p.G(4), p.G(4), p.G(3), p.G(6), p.G(5), p.G(7) });
            PanelX(mesh, tex, -0.0345f, -0.018f, -0.062f, -0.02f, 0.13f, -0.02f, 0.13f, 32f, 40f, 64f, 56f, -1f);
            PanelX(mesh, tex, 0.0345f, -0.018f, -0.062f, -0.02f, 0.13f, -0.02f, 0.13f, 32f, 40f, 64f, 56f, 1f);
            // side sight on its mount, with a textured back face
            mesh.Box(-0.046f, 0.006f, 0.05f, -0.036f, 0.018f, 0.09f, new byte[] { p.G(5) });
            mesh.Box(-0.074f, -0.0040000007f, 0.03f, -0.046f, 0.026f, 0.12f, new byte[] { p.G(4), p.G(4), p.G(3), p.G(6), p.G(5), p.G(6) });
            // Four explicit corners at z 0.0295, 0.0005 behind the sight box's rear face at 0.03,
            // make a separate quad facing -Z. It is textured with the LauncherSight cell
            // (32,56)-(48,64).
            int topLeft = mesh.Vertex(-0.074f, 0.026f, 0.0295f);
            int topRight = mesh.Vertex(-0.046f, 0.026f, 0.0295f);
            int bottomRight = mesh.Vertex(-0.046f, -0.0040000007f, 0.0295f);
            int bottomLeft = mesh.Vertex(-0.074f, -0.0040000007f, 0.0295f);
            mesh.QuadTex(topLeft, topRight, bottomRight, bottomLeft, tex, 32f, 56f, 48f, 56f, 48f, 64f, 32f, 64f, new Dunk98Vec3(0f, 0f, -1f), 0, 0);
            // grip
            SlantBox(mesh, -0.015f, 0.015f, -0.062f, -0.15f, 0f, 0.036f, -0.028f, 0.008f, p.S(1), p.S(1), p.S(0), p.S(3), p.S(2));
            // trigger guard and trigger
            mesh.Box(-0.006f, -0.092f, 0.04f, 0.006f, -0.085f, 0.096f, new byte[] { p.G(5) });
            mesh.Box(-0.003f, -0.085f, 0.052f, 0.003f, -0.062f, 0.059f, new byte[] { p.G(3) });
            // front grip
            SlantBox(mesh, -0.013f, 0.013f, -0.025999999f, -0.12f, 0.22f, 0.256f, 0.238f, 0.274f, p.S(1), p.S(1), p.S(0), p.S(3), p.S(2));
            return mesh.Finish();
        }

        private static Shooter98Mesh LauncherHatch(CorePalette p)
        {
            Shooter98Mesh mesh = new Shooter98Mesh();
            // At rest the plate spans z 0.014 to 0.102 and covers the window at 0.03 to 0.082;
            // hatchOpen shifts it by -0.09 to -0.076 to 0.012, which fully uncovers the window.
            float baseY = 0.049999997f;
            mesh.Box(-0.022f, baseY, 0.014f, 0.022f, baseY + 0.01f, 0.102f, new byte[] { p.G(3), p.G(4), p.G(2), p.G(6), p.G(4), p.G(6) });
            for (int i = 0; i < 3; i++)
            {
                // The ribs start at z 0.026, 0.05 and 0.074; each is 0.008 deep and stands 0.004
                // above the plate.
                float z = 0.026f + i * 0.024f;
                mesh.Box(-0.019f, baseY + 0.01f, z, 0.019f, baseY + 0.014f, z + 0.008f, new byte[] { p.G(5), p.G(5), p.G(4), p.G(6), p.G(5), p.G(6) });
            }
            // The handle sticks out past the plate's +X edge at 0.022.
            mesh.Box(0.022f, baseY + 0.001f, 0.04f, 0.031f, baseY + 0.01f, 0.066f, new byte[] { p.P(1), p.P(2), p.P(1), p.P(3), p.P(2), p.P(2) });
            return mesh.Finish();
        }

        // A textured side panel facing along X; the bottom edge may be slanted (zb0/zb1).
        private static void PanelX(Shooter98Mesh m, int t, float x, float yTop, float yBottom, float z0, float z1, float zb0, float zb1, float u0, float v0, float u1, float v1, float outwardX)
        {
            // The top edge runs z0 to z1 at yTop and the bottom edge runs zb0 to zb1 at yBottom.
            // Corners get (u0,v0), (u1,v0), (u1,v1), (u0,v1), so u follows Z and v runs from yTop
            // down to yBottom. Passing outwardX ±1 lets one call shape serve both sides.
            int topFront = m.Vertex(x, yTop, z0);
            int topBack = m.Vertex(x, yTop, z1);
            int bottomBack = m.Vertex(x, yBottom, zb1);
            int bottomFront = m.Vertex(x, yBottom, zb0);
            m.QuadTex(topFront, topBack, bottomBack, bottomFront, t, u0, v0, u1, v0, u1, v1, u0, v1, new Dunk98Vec3(outwardX, 0f, 0f), 0, 0);
        }

        // A textured panel facing up.
        private static void PanelTop(Shooter98Mesh m, int t, float y, float x0, float x1, float z0, float z1, float u0, float v0, float u1, float v1)
        {
            // Corners map so that u follows Z (z0 to z1) and v follows X (x0 to x1); the normal is
            // always +Y.
            int leftNear = m.Vertex(x0, y, z0);
            int leftFar = m.Vertex(x0, y, z1);
            int rightFar = m.Vertex(x1, y, z1);
            int rightNear = m.Vertex(x1, y, z0);
            m.QuadTex(leftNear, leftFar, rightFar, rightNear, t, u0, v0, u1, v0, u1, v1, u0, v1, new Dunk98Vec3(0f, 1f, 0f), 0, 0);
        }

        // A box whose bottom face is shifted along Z (grips, stocks, magazines).
        internal static void SlantBox(Shooter98Mesh m, float x0, float x1, float yTop, float yBottom, float z0, float z1, float zb0, float zb1, byte px, byte nx, byte top, byte bottom, byte ends)
        {
            // The top corners use z0 and z1 and the bottom corners use zb0 and zb1. The ±X sides,
            // top and bottom have axis normals, while the two end quads tilt with the slant.
            int t00 = m.Vertex(x0, yTop, z0);
            int t10 = m.Vertex(x1, yTop, z0);
            int t11 = m.Vertex(x1, yTop, z1);
            int t01 = m.Vertex(x0, yTop, z1);
            int b00 = m.Vertex(x0, yBottom, zb0);
            int b10 = m.Vertex(x1, yBottom, zb0);
            int b11 = m.Vertex(x1, yBottom, zb1);
            int b01 = m.Vertex(x0, yBottom, zb1);
            m.Quad(t10, t11, b11, b10, px, new Dunk98Vec3(1f, 0f, 0f), 0);
            m.Quad(t01, t00, b00, b01, nx, new Dunk98Vec3(-1f, 0f, 0f), 0);
            m.Quad(t00, t10, t11, t01, top, new Dunk98Vec3(0f, 1f, 0f), 0);
            m.Quad(b01, b11, b10, b00, bottom, new Dunk98Vec3(0f, -1f, 0f), 0);
            // The end normal at z1 is (0, zb1 - z1, yTop - yBottom), perpendicular to that slanted
            // edge and not normalized here. For the pistol grip that is (0, 0.02 - 0.052, 0.104) =
            // (0, -0.032, 0.104).
            m.Quad(t11, t01, b01, b11, ends, new Dunk98Vec3(0f, zb1 - z1, -(yBottom - yTop)), 0);
            // The front end mirrors this: for the pistol grip, (0, -(-0.034 - 0), -0.104) = (0,
            // 0.034, -0.104), which faces -Z and tilts up.
            m.Quad(t00, t10, b10, b00, ends, new Dunk98Vec3(0f, -(zb0 - z0), yBottom - yTop), 0);
        }

        // A prism along Z with alternating side shades, a front cap and an optional back cap.
        private static void PrismZ(Shooter98Mesh m, float cx, float cy, float z0, float z1, float r, int sides, byte sideA, byte sideB, byte capColor, int backCap = -1)
        {
            int[] near = new int[sides];
            int[] far = new int[sides];
            for (int i = 0; i < sides; i++)
            {
                // The half-step puts vertices between the axes. For 6 sides, vertex 0 sits at 30°,
                // giving x = cx + 0.5r and y = cy + 0.866r, so a flat face rather than a corner
                // lies on top.
                double angle = (i + 0.5) * 2d * Math.PI / sides;
                float x = cx + (float)Math.Sin(angle) * r;
                float y = cy + (float)Math.Cos(angle) * r;
                near[i] = m.Vertex(x, y, z0);
                far[i] = m.Vertex(x, y, z1);
            }
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                // Face i spans vertices i and i+1, so its normal is at their mid angle. With 6
                // sides, face 0 joins 30° and 90° and its normal points at 60°.
                double faceAngle = (i + 1d) * 2d * Math.PI / sides;
                Dunk98Vec3 normal = new Dunk98Vec3((float)Math.Sin(faceAngle), (float)Math.Cos(faceAngle), 0f);
                m.Quad(far[i], far[next], near[next], near[i], (i & 1) == 0 ? sideA : sideB, normal, 0);
            }
            // The caps are fans from vertex 0 with sides - 2 triangles: 4 for the hexagonal
            // barrels and 6 for the octagonal launcher tube.
            for (int k = 1; k + 1 < sides; k++)
            {
                m.TriFacing(far[0], far[k], far[k + 1], capColor, new Dunk98Vec3(0f, 0f, 1f), 0);
                if (backCap >= 0)
                {
                    // The back cap lists its vertices in reverse order and uses normal -Z. backCap
                    // is an int so that -1 means no back cap, and the colour is narrowed back to a
                    // byte only here.
                    m.TriFacing(near[0], near[k + 1], near[k], (byte)backCap, new Dunk98Vec3(0f, 0f, -1f), 0);
                }
            }
        }

        /// <summary>
        /// Eight-step bob. X makes one full sweep (0, 0.01, 0, -0.01), and Y reaches its lowest
        /// value, -0.009, at indices 2 and 6, where X is at its extremes, so the path is highest in
        /// the middle.
        /// </summary>
        public static readonly float[] BobX = new float[] { 0f, 0.006f, 0.01f, 0.006f, 0f, -0.006f, -0.01f, -0.006f };
        public static readonly float[] BobY = new float[] { 0f, -0.005f, -0.009f, -0.005f, 0f, -0.005f, -0.009f, -0.005f };
        /// <summary>
        /// The first and last entries of the lowering tables go from -0.03 to -0.2 in height and
        /// from 3 to 15 degrees in pitch.
        /// </summary>
        public static readonly float[] LowerUp = new float[] { -0.03f, -0.08f, -0.14f, -0.2f };
        public static readonly float[] LowerPitch = new float[] { 3f, 7f, 11f, 15f };
        /// <summary>
        /// The last two values match LowerUp; only the first two are halved (-0.015 and -0.04
        /// against -0.03 and -0.08).
        /// </summary>
        public static readonly float[] LowerUpLong = new float[] { -0.015f, -0.04f, -0.14f, -0.2f };

        /// <summary>
        /// Each table's row length and row count set its cell size in Atlas, and the characters are
        /// read by p.Tex. This one is 32 by 12 and textures the pistol slide sides.
        /// </summary>
        private static readonly string[] SlideSide = new string[]
        {
            "HHHIIIHIIIIIIIIHIIIIIIIIIIIHIIHH",
            "IJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJI",
            "JMNMNMNMNJKKKKKKKKKKKKKKKKKKKKJI",
            "JMNMNMNMNJKKKKKKqqqqqqqqqKKKKKKJ",
            "JMNMNMNMNJKKKKKqssssssssrqKKKKKJ",
            "JMNMNMNMNJKKKKKqsttttttsrqKKKKKJ",
            "JMNMNMNMNJKKKKKqsttttttsrqKKBKKJ",
            "JMNMNMNMNJKKKKKKqqqqqqqqqKKKKKKJ",
            "JMNMNMNMNJKKKKKKKKKKKKKKKKKKKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JLLLLKLLLLLLKLLLLLLLLKLLLLLLLKLJ",
            "IJIJJIJJJIJJJJIJJJIJJJJIJJJJIJJI",
        };

        /// <summary>
        /// 32 by 8, used for the top panels of the pistol slide, the shotgun body and the rifle
        /// body.
        /// </summary>
        private static readonly string[] SlideTop = new string[]
        {
            "IHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHI",
            "JJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJ",
            "KKMMKKKKKKKKKKKKKKKKKKKKKKKKKMKK",
            "KKMMNNNNNNNNNNNNNNNNNNNNNNNNNMKK",
            "KKMMNNNNNNNNNNNNNNNNNNNNNNNNNMKK",
            "KKMMKKKKKKKKKKKKKKKKKKKKKKKKKMKK",
            "JJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJ",
            "IHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHI",
        };

        /// <summary>
        /// 32 by 8, used for both sides of the pistol frame.
        /// </summary>
        private static readonly string[] FrameSide = new string[]
        {
            "NNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNN",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKKKKKyxxKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKMNMNMNMNKKJ",
            "JKKKKKKKKKKKKKKKKBKKKKKKKKKKKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKMNMNMNMNKKJ",
            "JLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLJ",
            "IJJIJJJJIJJJJJJIJJJJJIJJJJJIJJJI",
        };

        /// <summary>
        /// 16 by 16, used for the pistol and rifle grip panels.
        /// </summary>
        private static readonly string[] Grip = new string[]
        {
            "rpppoppppppopppr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rqsqsqsqsqsqsqsr",
            "rsqsqsqsqsqsqsqr",
            "rrrrrrrrrrrrrrrr",
        };

        /// <summary>
        /// 32 by 16, used for both sides of the shotgun body.
        /// </summary>
        private static readonly string[] Receiver = new string[]
        {
            "HIIIIIIHIIIIIIIIIIIIHIIIIIIIIIIH",
            "IJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJI",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKKIKKKKKKKKKKKKKKKKKKKKKKKIKKKJ",
            "JKKNKKKKKKqqqqqqqqqqqqqqKKKNKKKJ",
            "JKKKKKKKKqssssssssssssssqKKKKKKJ",
            "JKKKKKKKKqsttttttttttttsqKKKKKKJ",
            "JKKKKKKKKqsttttttttttttsqKKKKKKJ",
            "JKKKKKKKKKqqqqqqqqqqqqqqKKKKKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKKzyyyyzKKKKKKKKKKKKKKKKKBBKKKJ",
            "JKKywxwxyKKKKKKKKKKKKKKKKKCCKKKJ",
            "JKKzyyyyzKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKKIKKKKKKKKKKKKKKKKKKKKKKKIKKKJ",
            "JKKNKKKKKKKKKKKKKKKKKKKKKKKNKKKJ",
            "IJJJJIJJJJJJJIJJJJJJJIJJJJJJJIJI",
        };

        /// <summary>
        /// 32 by 8, used for the shotgun pump's two sides and its top.
        /// </summary>
        private static readonly string[] ForeEnd = new string[]
        {
            "RRSRRRRRRSRRRRRRRRRRSRRRRRRRSRRR",
            "SSSSSTTSSSSSSSSSTTTSSSSSSSSSSTTS",
            "STTSSSSSSSTTTTSSSSSSSSTTSSSUSSSS",
            "SSSSSSSSSSSSSSTTTTTTSSSSSSUVUSSS",
            "TTSSSSSSTTSSSSSSSSSSSSSSTTUTSSSS",
            "SSSSTTTSSSSSSSSSSSSTTTSSSSSSSSTT",
            "TTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTT",
            "UUUVUUUUUUUVUUUUUUUUVUUUUUUUUVUU",
        };

        /// <summary>
        /// 32 by 16, used for both sides of the rifle body.
        /// </summary>
        private static readonly string[] RifleSide = new string[]
        {
            "HIIIIIIIHIIIIIIIIIIIIIIIIHIIIIIH",
            "IJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJI",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKIKKKKKKKKKKKKKKKKKKKKKKKKKKIKJ",
            "JKNKKKKKKKKKKKKKKKKKKKKKKKKKKNKJ",
            "JKKKMMMMMMMMMMKKKKKKKKKKKKKKKKKJ",
            "JKKKMNKNKNKNKMKKKKKKKKKKKKKKKKKJ",
            "JKKKMNKNKNKNKMKKKKKyxxxxyKKKKKKJ",
            "JKKKMNKNKNKNKMKKKKKKKKKKKKKKKKKJ",
            "JKKKMNKNKNKNKMKKKKKKKKKKKKKBKKKJ",
            "JKKKMMMMMMMMMMKKKKKKKKKKKKKCKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKNKKKKKKKKKKKKKKKKKKKKKKKKKKNKJ",
            "JKIKKKKKKKKKKKKKKKKKKKKKKKKKKIKJ",
            "JLLLLLKLLLLLLLKLLLLLLLKLLLLLLLLJ",
            "IJIJJJIJJJJIJJJJJIJJJJJIJJJJIJJI",
        };

        /// <summary>
        /// 16 by 16, used for both sides of the rifle magazine.
        /// </summary>
        private static readonly string[] RifleCell = new string[]
        {
            "HIIIIIIIIIIIIIIH",
            "IJJJJJJJJJJJJJJI",
            "JKKKKKKKKKKKKKKJ",
            "JKoooooooooooKKJ",
            "JKo?u?u?u?u?oKKJ",
            "JKo?u?u?u?u?oKKJ",
            "JKo?u?u?u?u?oKKJ",
            "JKoooooooooooKKJ",
            "JKKKKKKKKKKKKKKJ",
            "JKyyyyyyyyyyyKKJ",
            "JKKKKKKKKKKKKKKJ",
            "JKKKKKKKKKKKKKKJ",
            "JKKAAKKKKKKKKKKJ",
            "JKKBBKKKKKKKKKKJ",
            "JLLLLLLLLLLLLLLJ",
            "IJJJJJJJJJJJJJJI",
        };

        /// <summary>
        /// 32 by 16, used for both sides of the launcher's lower housing.
        /// </summary>
        private static readonly string[] LauncherFlank = new string[]
        {
            "HIIIIIIIIIHIIIIIIIIIIIHIIIIIIIIH",
            "IJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJI",
            "JKIKKKKKKKKKKKKKKKKKKKKKKKKKKIKJ",
            "JKNKKKKKKKKKKKKKKKKKKKKKKKKKKNKJ",
            "JKKKKKyxxxxxyKKKKKKKKKKKKBKKKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKKKKKCKKKKKJ",
            "JKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKJ",
            "JKIKKKKKKKKKKKKKKKKKKKKKKKKKKIKJ",
            "JMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMJ",
            "JvvvppvvvppvvvppvvvppvvvppvvvppJ",
            "JvvppvvvppvvvppvvvppvvvppvvvppvJ",
            "JvppvvvppvvvppvvvppvvvppvvvppvvJ",
            "JppvvvppvvvppvvvppvvvppvvvppvvvJ",
            "JpvvvppvvvppvvvppvvvppvvvppvvvpJ",
            "JMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMJ",
            "IJIJJJIJJJJIJJJJJIJJJJJIJJJJIJJI",
        };

        /// <summary>
        /// 16 by 8, used for the back face of the launcher's side sight.
        /// </summary>
        private static readonly string[] LauncherSight = new string[]
        {
            "HIIIIIIIIIIIIIIH",
            "IpppppppppppppKJ",
            "Jpq!!!!!!qpppyKJ",
            "Jpq!0!!!!qpppKKJ",
            "Jpq!!!!!!qpppyKJ",
            "JpqqqqqqqqpppKKJ",
            "JLLLLLLLLLLLLLLJ",
            "IJJJJJJJJJJJJJJI",
        };
    }
}
