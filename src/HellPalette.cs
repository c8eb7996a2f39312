/*
 * Builds the fixed colour set for hell-branch art and the pickup meshes made from it. HellPalette
 * adds six eight-shade ramps, six fullbright colours and the title cover's colours to one builder,
 * then builds the palette with eight light levels. Its Legend turns characters into palette
 * indices so textures can be written as rows of text, and Fit and ColourCount help prepare and
 * check those rows. HellPickupArt needs a HellPalette and an atlas texture, builds every pickup
 * and rack mesh once in its constructor, and then Draw and DrawAll choose and place those meshes
 * each time pickups are drawn.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// The fixed palette every hell-branch level is authored in: eight-step
    /// ramps of each family, a few fullbright colours, and the colours of the
    /// title cover.
    /// </summary>
    public sealed class HellPalette
    {
        /// <summary>
        /// Legend's loop runs over this count, and each ramp is given exactly eight colours, so the
        /// two values must stay equal.
        /// </summary>
        public const int LightLevels = 8;

        public readonly Shooter98Palette Palette;

        public readonly Shooter98TitleCover Cover;

        /// <summary>Green ramp base: indices Green..Green+7, brightest first.</summary>
        public readonly int Green;

        /// <summary>Red ramp base: indices Red..Red+7, brightest first.</summary>
        public readonly int Red;

        /// <summary>Concrete ramp base: indices Concrete..Concrete+7, brightest first.</summary>
        public readonly int Concrete;

        /// <summary>Rust ramp base: indices Rust..Rust+7, brightest first.</summary>
        public readonly int Rust;

        /// <summary>Rock ramp base: indices Rock..Rock+7, brightest first.</summary>
        public readonly int Rock;

        /// <summary>Bone ramp base: indices Bone..Bone+7, brightest first.</summary>
        public readonly int Bone;

        /// <summary>Fullbright colour indices.</summary>
        public readonly byte EmberOrange;

        public readonly byte EmberCore;

        public readonly byte WarningRed;

        public readonly byte StatusGreen;

        public readonly byte PaleGreen;

        public readonly byte Black;

        public HellPalette()
        {
            Shooter98PaletteBuilder b = new Shooter98PaletteBuilder();

            // greens, reds, concrete, rust, rock, bone
            Green = b.AddRamp(new uint[] { 0x6CA040, 0x5A8A34, 0x48742A, 0x385E20, 0x2A4818, 0x1E3410, 0x12220A, 0x081206 });
            Red = b.AddRamp(new uint[] { 0xD03020, 0xB02418, 0x901C12, 0x70140C, 0x540E08, 0x3A0806, 0x240404, 0x120202 });
            Concrete = b.AddRamp(new uint[] { 0x8A8E80, 0x74786A, 0x606456, 0x4C5044, 0x3A3E34, 0x2A2E26, 0x1C1E18, 0x0E100C });
            Rust = b.AddRamp(new uint[] { 0x8A5A30, 0x74482A, 0x603A22, 0x4C2E1A, 0x3A2214, 0x2A180E, 0x1C1008, 0x0E0804 });
            Rock = b.AddRamp(new uint[] { 0x5A3A34, 0x4A2E2A, 0x3C2420, 0x2E1C18, 0x221410, 0x180E0C, 0x0E0806, 0x060403 });
            Bone = b.AddRamp(new uint[] { 0xC8B490, 0xA89474, 0x887658, 0x6A5A42, 0x4E4230, 0x362E20, 0x221C14, 0x100C08 });

            // Each fullbright index is cast to a byte so it can be used directly as a face colour
            // or a legend entry, which only works while the builder's indices stay below 256.
            EmberOrange = (byte)b.AddFullbright(0xF07020);
            EmberCore = (byte)b.AddFullbright(0xFFC040);
            WarningRed = (byte)b.AddFullbright(0xFF3020);
            StatusGreen = (byte)b.AddFullbright(0x60F040);
            PaleGreen = (byte)b.AddFullbright(0xA0E070);
            Black = (byte)b.AddFullbright(0x000000);

            // The cover's colours go into the same builder before Build, so they end up in the
            // single palette built on the next line.
            Cover = Shooter98TitleCover.AddTo(b, LicenceCover_Hell.Art);
            Palette = b.Build(LightLevels);
        }

        /// <summary>A green at shade 0..7 (0 the brightest).</summary>
        public byte G(int k)
        {
            // k is not checked, so a value outside 0..7 gives an index past this ramp's eight
            // entries. For example, G(3) is Green + 3, the fourth step down from the brightest
            // green.
            return (byte)(Green + k);
        }

        /// <summary>A red at shade 0..7.</summary>
        public byte R(int k)
        {
            return (byte)(Red + k);
        }

        /// <summary>A concrete grey at shade 0..7.</summary>
        public byte C(int k)
        {
            return (byte)(Concrete + k);
        }

        /// <summary>A rust brown at shade 0..7.</summary>
        public byte U(int k)
        {
            return (byte)(Rust + k);
        }

        /// <summary>A rock brown at shade 0..7.</summary>
        public byte K(int k)
        {
            return (byte)(Rock + k);
        }

        /// <summary>A bone at shade 0..7.</summary>
        public byte B(int k)
        {
            return (byte)(Bone + k);
        }

        /// <summary>
        /// Each family gets a run of eight characters for shades 0..7. Greens use 'a'..'h', reds
        /// 'i'..'p', concrete 'q'..'x', rust '1'..'8', rock 'A'..'H' and bone 'I'..'P'. For
        /// example, 'c' gives Green + 2 and 'K' gives Bone + 2. The letters 'Q'..'U' and 'Z' are
        /// the fullbright colours. The character 'U' here means PaleGreen, not the rust shades
        /// returned by U().
        /// </summary>
        public Shooter98PixelLegend Legend()
        {
            Shooter98PixelLegend l = new Shooter98PixelLegend();
            // Fit pads short rows with this same character, so padded texels come out clear.
            l.MapClear('.');
            for (int k = 0; k < LightLevels; k++)
            {
                l.Map((char)('a' + k), Green + k);
                l.Map((char)('i' + k), Red + k);
                l.Map((char)('q' + k), Concrete + k);
                l.Map((char)('1' + k), Rust + k);
                l.Map((char)('A' + k), Rock + k);
                l.Map((char)('I' + k), Bone + k);
            }

            l.Map('Q', EmberOrange);
            l.Map('R', EmberCore);
            l.Map('S', WarningRed);
            l.Map('T', StatusGreen);
            l.Map('U', PaleGreen);
            l.Map('Z', Black);
            return l;
        }

        /// <summary>
        /// A new legend is built on every call, and the rows are read through it.
        /// </summary>
        public Shooter98Texture Tex(string[] rows)
        {
            return Shooter98Texture.FromRows(rows, Legend());
        }

        /// <summary>Every row padded or cut to one width.</summary>
        public static string[] Fit(string[] rows, int width)
        {
            string[] fitted = new string[rows.Length];
            for (int y = 0; y < rows.Length; y++)
            {
                string r = rows[y];
                // Longer rows are cut and shorter ones are padded on the right with clear '.'.
                // With width 4, "abcdef" becomes "abcd" and "ab" becomes "ab..".
                fitted[y] = r.Length >= width ? r.Substring(0, width) : r.PadRight(width, '.');
            }

            return fitted;
        }

        /// <summary>The count of distinct visible colours in a texture, for the budget.</summary>
        public static int ColourCount(Shooter98Texture t)
        {
            // The array has one slot per possible byte value, and index 255 is never counted. For
            // example, texels {3, 3, 255, 7} give 2.
            bool[] seen = new bool[256];
            int count = 0;
            for (int i = 0; i < t.Texels.Length; i++)
            {
                byte idx = t.Texels[i];
                if (idx != 255 && !seen[idx])
                {
                    seen[idx] = true;
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// The pickup meshes the hell branch places: shells, rivets, a small and a
    /// big medikit, an armour vest, a key card, and a rack for each of the
    /// three weapons.
    /// </summary>
    public sealed class HellPickupArt
    {
        /// <summary>The height of the top of a rack's plank.</summary>
        public const float RackTop = 0.1f;

        /// <summary>How high each weapon sits above its rack's base.</summary>
        private static readonly float[] GunLift = new float[] { 0.22f, 0.22800002f, 0.224f };

        /// <summary>How far each weapon is moved along its facing on the rack.</summary>
        private static readonly float[] GunShift = new float[] { 0.04f, -0.045f, -0.005f };

        /// <summary>
        /// One plank span per weapon slot, given as {z0, z1} and passed to BuildRack. Its three
        /// rows match WeaponRack, GunLift and GunShift, all indexed by slot.
        /// </summary>
        private static readonly float[][] RackZ = new float[][]
        {
            new float[] { -0.4f, 0.42f },
            new float[] { -0.47f, 0.54f },
            new float[] { -0.43f, 0.47f },
        };

        public readonly Shooter98Mesh Shells;

        public readonly Shooter98Mesh Rivets;

        public readonly Shooter98Mesh MedSmall;

        public readonly Shooter98Mesh MedBig;

        public readonly Shooter98Mesh Armour;

        public readonly Shooter98Mesh Key;

        public readonly Shooter98Mesh[] WeaponRack = new Shooter98Mesh[3];

        /// <summary>
        /// This may be null or shorter than three, and Draw checks both cases before drawing a
        /// weapon model.
        /// </summary>
        private readonly PartWayWeaponModel[] weapons;

        public HellPickupArt(HellPalette p, Shooter98Texture atlas, PartWayWeaponModel[] weaponModels)
        {
            weapons = weaponModels;
            Shells = BuildShells(p, atlas);
            Rivets = BuildRivets(p, atlas);
            MedSmall = BuildMed(p, atlas, 1f);
            // The big medikit is the same build as the small one at 1.4 times the size.
            MedBig = BuildMed(p, atlas, 1.4f);
            Armour = BuildArmour(p, atlas);
            Key = BuildKey(p, atlas);
            for (int i = 0; i < 3; i++)
            {
                WeaponRack[i] = BuildRack(p, atlas, RackZ[i][0], RackZ[i][1]);
            }
        }

        /// <summary>The mesh a pickup appears as (none for a weapon).</summary>
        public Shooter98Mesh MeshFor(Shooter98PickupKind kind, int amount, int arg)
        {
            // A health pickup of 50 or more shows MedBig, so 25 gives MedSmall and 50 gives
            // MedBig. Ammo with arg 1 shows Rivets, and any other arg shows Shells. Weapons and
            // any other kind return null, which is why Draw handles weapons before it calls this
            // method.
            switch (kind)
            {
                case Shooter98PickupKind.Health:
                    return amount >= 50 ? MedBig : MedSmall;
                case Shooter98PickupKind.Armour:
                    return Armour;
                case Shooter98PickupKind.Ammo:
                    return arg == 1 ? Rivets : Shells;
                case Shooter98PickupKind.Key:
                    return Key;
                default:
                    return null;
            }
        }

        /// <summary>Draw one pickup; a weapon is drawn lying on its rack.</summary>
        public void Draw(
            Shooter98Renderer r,
            Shooter98PickupKind kind,
            int amount,
            int arg,
            float x,
            float y,
            float z,
            float yaw,
            int light)
        {
            if (kind == Shooter98PickupKind.Weapon)
            {
                // An arg outside 0..2 falls back to slot 0, so arg 5 draws the first weapon's rack
                // and model.
                int slot = arg >= 0 && arg < 3 ? arg : 0;
                Shooter98Xform placement = Shooter98Xform.FromPositionYaw(x, y, z, yaw);
                // The rack's light is raised to at least 4, so a light of 2 is drawn as 4.
                r.DrawMesh(WeaponRack[slot], in placement, System.Math.Max(light, 4));
                // Without a matching model, only the empty rack is drawn.
                if (weapons != null && slot < weapons.Length)
                {
                    // The gun is moved GunShift[slot] along its facing: sin(yaw) goes to x and
                    // cos(yaw) goes to z. At yaw 0 the whole shift lands on z, and at a quarter
                    // turn it lands on x. It is also lifted by GunLift[slot].
                    float fx = (float)System.Math.Cos(yaw);
                    float shift = (float)System.Math.Sin(yaw) * GunShift[slot];
                    float shiftZ = fx * GunShift[slot];
                    Shooter98Xform gunPlacement = Shooter98Xform.FromPositionYaw(x + shift, y + GunLift[slot], z + shiftZ, yaw);
                    // The model is drawn in its idle pose, with light raised to at least 5.
                    r.DrawModel(weapons[slot].Model, weapons[slot].Idle.Pose, in gunPlacement, System.Math.Max(light, 5));
                }

                return;
            }

            Shooter98Mesh mesh = MeshFor(kind, amount, arg);
            if (mesh != null)
            {
                // Key cards use a light floor of 6 and every other mesh a floor of 4. Kinds with
                // no mesh draw nothing.
                r.DrawMesh(
                    mesh,
                    Shooter98Xform.FromPositionYaw(x, y, z, yaw),
                    kind == Shooter98PickupKind.Key ? System.Math.Max(light, 6) : System.Math.Max(light, 4));
            }
        }

        /// <summary>Draw every live pickup in the sim, lit from the level; answers the count drawn.</summary>
        public int DrawAll(Shooter98Renderer r, Shooter98Sim sim, Shooter98Level level)
        {
            // Only active pickups are drawn and counted.
            int drawn = 0;
            Shooter98Pickup[] pickups = sim.Pickups;
            for (int i = 0; i < pickups.Length; i++)
            {
                ref Shooter98Pickup item = ref pickups[i];
                if (item.Active)
                {
                    // The turn depends only on the array index, so a pickup keeps the same angle
                    // from frame to frame. Index 3 gives 111 degrees and index 10 gives 370 % 360
                    // = 10 degrees.
                    float yaw = (i * 37 % 360) * UnityEngine.Mathf.Deg2Rad;
                    Draw(r, item.Kind, item.Amount, item.Arg, item.X, item.Y, item.Z, yaw, level.LightAt(item.X, item.Z, 3));
                    drawn++;
                }
            }

            return drawn;
        }

        /// <summary>The same textured panel on the front and on the back.</summary>
        private static void FrontBack(Shooter98Mesh m, int t, float x0, float x1, float y0, float y1, float zf, float zb, int u0, int v0, int u1, int v1)
        {
            // Both faces use the same UV rectangle, one at zf facing front and one at zb facing
            // back.
            PartWayGunKit.PanelFront(m, t, zf, x0, x1, y0, y1, u0, v0, u1, v1);
            PartWayGunKit.PanelBack(m, t, zb, x0, x1, y0, y1, u0, v0, u1, v1);
        }

        /// <summary>A box of shells: a green case between two grey end caps, six shells standing on top.</summary>
        private static Shooter98Mesh BuildShells(HellPalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // This is the green case, followed by a darker lid that sits slightly inside its
            // edges. The textured panels just after it are placed 0.0005 outside the case's faces
            // so they sit in front of them.
            PartWayGunKit.Block(m, -0.15f, 0f, -0.10f, 0.15f, 0.13f, 0.10f, p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(3));
            PartWayGunKit.Block(m, -0.105f, 0.13f, -0.075f, 0.105f, 0.134f, 0.075f, p.G(7), p.G(7), p.G(7), p.G(7), p.G(7), p.G(7));
            PartWayGunKit.PanelX(m, t, 0.1505f, 0.115f, 0.075f, -0.09f, 0.09f, -0.09f, 0.09f, 0, 48, 32, 56, 1f);
            PartWayGunKit.PanelX(m, t, -0.1505f, 0.115f, 0.075f, -0.09f, 0.09f, -0.09f, 0.09f, 0, 48, 32, 56, -1f);
            FrontBack(m, t, -0.14f, 0.14f, 0.012f, 0.058f, 0.1005f, -0.1005f, 0, 24, 32, 32);
            // The end caps sit at x -0.125 to -0.085 and 0.085 to 0.125. They reach a little past
            // the case in z (0.103 against 0.10) and below it in y, so they show as separate caps.
            for (int side = 0; side < 2; side++)
            {
                float cx = side == 0 ? -0.125f : 0.085f;
                PartWayGunKit.Block(m, cx, -0.004f, -0.103f, cx + 0.04f, 0.134f, 0.103f, p.C(3), p.C(3), p.C(1), p.C(5), p.C(3), p.C(4));
            }

            // Six shells stand in two rows of three, at x -0.05, 0 and 0.05 and z ±0.036. Each one
            // is three stacked six-sided prisms: a rust base, a red body, and a bone band. The
            // band's radius (0.0215) is a little wider than the body's (0.0205), so it shows over
            // the body.
            for (int side = 0; side < 2; side++)
            {
                for (int k = 0; k < 3; k++)
                {
                    float sx = -0.05f + k * 0.05f;
                    float sz = side == 0 ? -0.036f : 0.036f;
                    PartWayGunKit.PrismY(m, sx, sz, 0.134f, 0.148f, 0.0225f, 6, p.U(1), p.U(3), p.U(0));
                    PartWayGunKit.PrismY(m, sx, sz, 0.148f, 0.212f, 0.0205f, 6, p.R(1), p.R(3), p.R(0));
                    PartWayGunKit.PrismY(m, sx, sz, 0.176f, 0.186f, 0.0215f, 6, p.B(2), p.B(4), p.B(1));
                }
            }

            return m.Finish();
        }

        /// <summary>A box of rivets with a handle on its lid.</summary>
        private static Shooter98Mesh BuildRivets(HellPalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The box is exactly RackTop high, and its lid panel sits 0.0005 above it. The blocks
            // that follow form the handle bar and its two posts.
            PartWayGunKit.Block(m, -0.14f, 0f, -0.09f, 0.14f, RackTop, 0.09f, p.C(3), p.C(3), p.C(2), p.C(7), p.C(3), p.C(3));
            PartWayGunKit.PanelTop(m, t, 0.1005f, -0.125f, 0.125f, -0.075f, 0.075f, 32, 48, 48, 64);
            FrontBack(m, t, -0.13f, 0.13f, 0.020f, 0.06f, 0.0905f, -0.0905f, 0, 24, 32, 32);
            PartWayGunKit.PanelX(m, t, 0.1405f, 0.092f, 0.012f, -0.08f, 0.08f, -0.08f, 0.08f, 48, 0, 64, 16, 1f);
            PartWayGunKit.PanelX(m, t, -0.1405f, 0.092f, 0.012f, -0.08f, 0.08f, -0.08f, 0.08f, 48, 0, 64, 16, -1f);
            PartWayGunKit.Block(m, -0.06f, RackTop, -0.012f, 0.06f, 0.118f, 0.012f, p.C(5), p.C(5), p.C(2), p.C(7), p.C(4), p.C(4));
            PartWayGunKit.Block(m, -0.066f, 0.092f, -0.016f, -0.054f, 0.118f, 0.016f, p.C(4), p.C(4), p.C(2), p.C(6), p.C(4), p.C(4));
            PartWayGunKit.Block(m, 0.054f, 0.092f, -0.016f, 0.066f, 0.118f, 0.016f, p.C(4), p.C(4), p.C(2), p.C(6), p.C(4), p.C(4));
            return m.Finish();
        }

        /// <summary>A medikit with clasps and a handle, scaled by s.</summary>
        private static Shooter98Mesh BuildMed(HellPalette p, Shooter98Texture atlas, float s)
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int a = m.AddTexture(atlas);
            // Every size is multiplied by s. At s = 1.4 the half width is 0.161 and the body is 2
            // × 0.119 = 0.238 high. The clasps sit on both sides and the handle sits on top at 2h.
            float hw = 0.115f * s;
            float h = 0.085f * s;
            float hd = 0.050f * s;
            PartWayGunKit.Block(m, -hw, 0f, -hd, hw, 2f * h, hd, p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(3));
            FrontBack(m, a, -0.075f * s, 0.075f * s, 0.02f * s, 0.15f * s, hd + 0.0005f, -hd - 0.0005f, 24, 32, 40, 48);
            PartWayGunKit.Block(m, -hw - 0.004f * s, 0.060f * s, -hd - 0.004f * s, -hw + 0.016f * s, 0.110f * s, hd + 0.004f * s, p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(3));
            PartWayGunKit.Block(m, hw - 0.016f * s, 0.060f * s, -hd - 0.004f * s, hw + 0.004f * s, 0.110f * s, hd + 0.004f * s, p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(3));
            PartWayGunKit.Block(m, -0.045f * s, 2f * h, -0.012f * s, 0.045f * s, 2f * h + 0.026f * s, 0.012f * s, p.C(4), p.C(4), p.C(2), p.C(6), p.C(4), p.C(4));
            return m.Finish();
        }

        /// <summary>An armour vest on a stand.</summary>
        private static Shooter98Mesh BuildArmour(HellPalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The stand, the lower body, the wider shoulders, a collar strip and a front strap are
            // stacked in y. The panels are placed at z 0.0411 and 0.0611, just in front of the
            // faces they cover.
            PartWayGunKit.Block(m, -0.12f, 0f, -0.09f, 0.12f, 0.05f, 0.09f, p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(4));
            PartWayGunKit.Block(m, -0.17f, 0.05f, -0.035f, 0.17f, 0.31f, 0.035f, p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(4));
            PartWayGunKit.Block(m, -0.205f, 0.31f, -0.040f, 0.205f, 0.50f, 0.040f, p.G(3), p.G(3), p.G(1), p.G(6), p.G(3), p.G(4));
            PartWayGunKit.Block(m, -0.050f, 0.455f, 0.0405f, 0.050f, 0.5005f, 0.041f, p.G(7), p.G(7), p.G(7), p.G(7), p.G(7), p.G(7));
            PartWayGunKit.Block(m, -0.022f, 0.05f, 0.035f, 0.022f, 0.31f, 0.06f, p.G(2), p.G(2), p.G(0), p.G(5), p.G(1), p.G(3));
            PartWayGunKit.PanelFront(m, t, 0.0411f, 0.03f, 0.2f, 0.318f, 0.494f, 16, 0, 32, 16);
            PartWayGunKit.PanelFront(m, t, 0.0411f, -0.2f, -0.03f, 0.318f, 0.494f, 0, 0, 16, 16);
            PartWayGunKit.PanelFront(m, t, 0.0611f, -0.075f, 0.075f, 0.14f, 0.29f, 40, 32, 56, 48);
            PartWayGunKit.PanelBack(m, t, -0.0405f, -0.2f, 0.2f, 0.06f, 0.494f, 48, 0, 64, 16);
            return m.Finish();
        }

        /// <summary>A red key card on a post, with a warning light on top.</summary>
        private static Shooter98Mesh BuildKey(HellPalette p, Shooter98Texture atlas)
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // This is a stepped base, then a post up to 0.23. The red card runs from 0.23 to 0.43
            // with its panels 0.0005 outside each face. The fullbright warning light sits on top
            // from 0.43 to 0.446.
            PartWayGunKit.Block(m, -0.09f, 0f, -0.07f, 0.09f, 0.05f, 0.07f, p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(4));
            PartWayGunKit.Block(m, -0.065f, 0.05f, -0.045f, 0.065f, 0.062f, 0.045f, p.C(4), p.C(4), p.C(2), p.C(6), p.C(4), p.C(5));
            PartWayGunKit.Block(m, -0.014f, 0.062f, -0.014f, 0.014f, 0.23f, 0.014f, p.C(4), p.C(5), p.C(2), p.C(6), p.C(4), p.C(5));
            PartWayGunKit.Block(m, -0.15f, 0.23f, -0.008f, 0.15f, 0.43f, 0.008f, p.R(3), p.R(3), p.R(0), p.R(5), p.R(2), p.R(2));
            FrontBack(m, t, -0.145f, 0.145f, 0.236f, 0.424f, 0.0085f, -0.0085f, 0, 32, 24, 48);
            PartWayGunKit.Block(m, -0.03f, 0.43f, -0.01f, 0.03f, 0.446f, 0.01f, p.WarningRed, p.WarningRed, p.WarningRed, p.WarningRed, p.WarningRed, p.WarningRed);
            return m.Finish();
        }

        /// <summary>One weapon's rack: the plank and its two end blocks.</summary>
        private static Shooter98Mesh BuildRack(HellPalette p, Shooter98Texture atlas, float z0, float z1)
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The plank runs from 0.05 up to RackTop, and its textured top sits just above at
            // 0.1005.
            PartWayGunKit.Block(m, -0.140f, 0.05f, z0, 0.140f, RackTop, z1, p.C(3), p.C(3), p.C(1), p.C(6), p.C(3), p.C(4));
            PartWayGunKit.PanelTop(m, t, 0.1005f, -0.13f, 0.13f, z0 + 0.04f, z1 - 0.04f, 48, 0, 64, 16);
            for (int e = 0; e < 2; e++)
            {
                // Each end block is 0.1 long, one starting 0.03 inside z0 and one ending 0.03
                // inside z1. For slot 0 (z0 -0.4, z1 0.42) they span -0.37 to -0.27 and 0.29 to
                // 0.39.
                float ez = e == 0 ? z0 + 0.030f : z1 - 0.130f;
                PartWayGunKit.Block(m, -0.150f, 0f, ez, 0.150f, 0.088f, ez + 0.1f, p.C(4), p.C(4), p.C(2), p.C(6), p.C(4), p.C(5));
                PartWayGunKit.PanelX(m, t, 0.1505f, 0.082f, 0.008f, ez + 0.005f, ez + 0.095f, 0, 24, 32, 32, 1f);
                PartWayGunKit.PanelX(m, t, -0.1505f, 0.082f, 0.008f, ez + 0.005f, ez + 0.095f, 0, 24, 32, 32, -1f);
            }

            return m.Finish();
        }
    }
}
