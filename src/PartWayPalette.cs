namespace InternetCafeIdle
{
    // One palette for the whole part-way level, built once: five eight-tone ramps, a few
    // full-bright colours, and the cover art's colours appended last.
    public sealed class PartWayPalette
    {
        public const int LightLevels = 12;

        public readonly Shooter98Palette Palette;
        public readonly Shooter98TitleCover Cover;

        // ramp bases; eight tones each, lit -> unlit
        public readonly int Orange;
        public readonly int Brown;
        public readonly int Beige;
        public readonly int Steel;
        public readonly int Red;

        // full-bright colours
        public readonly byte Cyan;
        public readonly byte CyanCore;
        public readonly byte CyanDeep;

        public readonly byte Lamp;
        public readonly byte Warning;
        public readonly byte SkyOrange;
        public readonly byte TitleFill;
        public readonly byte TitleOutline;

        /// <summary>
        /// Call order fixes every index: each AddRamp takes the next eight indices and each
        /// AddFullbright the next one. Inserting or reordering a call moves every index after it,
        /// and with it the bytes of every texture built through this palette.
        /// </summary>
        PartWayPalette()
        {
            var b = new Shooter98PaletteBuilder();

            Orange = b.AddRamp(new uint[]
            {
                0xF08C28u,
                0xD87820u,
                0xBC6418u,
                0x9C5212u,
                0x7C400Cu,
                0x5C2E08u,
                0x3E1E04u,
                0x201002u,
            });
            Brown = b.AddRamp(new uint[]
            {
                0x8C6A50u, 0x765A44u, 0x624A38u, 0x4E3A2Cu,
                0x3C2C22u, 0x2C2018u, 0x1E1610u, 0x100C08u,
            });
            Beige = b.AddRamp(new uint[]
            {
                0xC8C0A8u, 0xB0A890u, 0x989078u, 0x807862u,
                0x68604Eu, 0x504A3Cu, 0x38342Au, 0x201E18u,
            });
            Steel = b.AddRamp(new uint[]
            {
                0x9098A0u, 0x7C848Cu, 0x687078u, 0x565C64u,
                0x444A50u, 0x32363Cu, 0x22262Au, 0x121416u,
            });
            Red = b.AddRamp(new uint[]
            {
                0xB03020u, 0x942818u, 0x78200Fu, 0x5E180Au,
                0x461006u, 0x300A04u, 0x1E0602u, 0x0E0301u,
            });

            // Texels are single bytes, so every full-bright index must fit in one. ColourCount
            // treats 255 as clear.
            Cyan = (byte)b.AddFullbright(0x40E8F0);
            CyanCore = (byte)b.AddFullbright(0xA8FFFF);
            CyanDeep = (byte)b.AddFullbright(0x20B0C8);
            Lamp = (byte)b.AddFullbright(0xFFB040);
            Warning = (byte)b.AddFullbright(0xE03020);
            SkyOrange = (byte)b.AddFullbright(0xE88A30);
            TitleFill = (byte)b.AddFullbright(0xBF310F);
            TitleOutline = (byte)b.AddFullbright(0x3A1100);

            // The cover logo is appended after every ramp and full-bright index the world
            // textures use, so adding it changes none of their bytes.
            Cover = Shooter98TitleCover.AddTo(b, LicenceCover_PartWay.Art);
            Palette = b.Build(LightLevels);
        }

        public static PartWayPalette Create() { return new PartWayPalette(); }

        // ramp bases, for fragment recipes
        public byte O(int k) { return (byte)(Orange + k); }
        /// <summary>
        /// k picks a tone, from 0 for the first listed up to 7. A larger k reads into the next
        /// ramp, and the byte cast wraps any sum above 255.
        /// </summary>
        public byte Br(int k) { return (byte)(Brown + k); }
        public byte Be(int k) { return (byte)(Beige + k); }
        public byte St(int k) { return (byte)(Steel + k); }
        public byte Rd(int k) { return (byte)(Red + k); }

        // Ramps in index order, named per character so the art can be drawn directly:
        //   A-H = Orange     a-h = Brown     1-8 = Beige
        //   I-P = Steel      q-x = Red
        // '.' is clear; Y, Z, X, W, V, U are the full-bright colours.
        public Shooter98PixelLegend Legend()
        {
            // Tex builds a new legend for every texture it makes.
            var g = new Shooter98PixelLegend().MapClear('.');
            for (int i = 0; i < 8; i++)
            {
                // Each band is eight characters for eight tones: 'A' + 7 is 'H', '1' + 7 is '8'.
                // No band overlaps another or the full-bright letters. 'i' to 'p', 'Q' to 'T',
                // 'y', 'z', '0' and '9' stay unmapped.
                g.Map((char)('A' + i), Orange + i);
                g.Map((char)('a' + i), Brown + i);
                g.Map((char)('1' + i), Beige + i);
                g.Map((char)('I' + i), Steel + i);
                g.Map((char)('q' + i), Red + i);
            }
            g.Map('Y', Cyan).Map('Z', CyanCore).Map('X', CyanDeep)
             .Map('W', Lamp).Map('V', Warning).Map('U', SkyOrange);
            return g;
        }

        // A texture from character rows, read through the legend above.
        public Shooter98Texture Tex(string[] rows) { return Shooter98Texture.FromRows(rows, Legend()); }

        /// <summary>
        /// Makes every row exactly width characters. Longer rows are cut and shorter ones padded
        /// with the clear character: "AB" at width 4 becomes "AB..". The row count is unchanged.
        /// </summary>
        public static string[] Fit(string[] rows, int width)
        {
            var o = new string[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                string r = rows[i];
                o[i] = r.Length >= width ? r.Substring(0, width) : r.PadRight(width, '.');
            }
            return o;
        }

        // Distinct palette indices a texture uses, not counting the clear index 255.
        public static int ColourCount(Shooter98Texture t)
        {
            var used = new bool[256];
            int n = 0;
            for (int i = 0; i < t.Texels.Length; i++)
            {
                byte c = t.Texels[i];
                // Each index counts once however often it appears.
                if (c == 255 || used[c]) continue;
                used[c] = true;
                n++;
            }
            return n;
        }
    }

    // The part-way level's own pickup models and weapon racks: an ammo tin with shells,
    // a medkit, an armour vest, and a weapon on its own stand.
    public sealed class PartWayPickupArt
    {
        // top of the tins and stands
        public const float RackTop = 0.09f;
        /// <summary>
        /// Every coordinate passed to B, BT and PZ is in unscaled units, so RackTop 0.09 ends up
        /// 0.1215 high on the mesh.
        /// </summary>
        public const float Scale = 1.35f;   // applied to every box and panel below

        public readonly Shooter98Mesh Bolts, Aid, Armour;
        public readonly Shooter98Mesh[] WeaponRack = new Shooter98Mesh[2];

        private readonly PartWayWeaponModel[] weapons;

        public PartWayPickupArt(PartWayPalette p, Shooter98Texture atlas, PartWayWeaponModel[] weaponModels)
        {
            weapons = weaponModels;
            Bolts = BuildBolts(p, atlas);
            Aid = BuildAid(p, atlas);
            Armour = BuildArmour(p, atlas);
            WeaponRack[0] = BuildRack(p, atlas, -0.20f, 0.20f);
            WeaponRack[1] = BuildRack(p, atlas, -0.30f, 0.30f);
        }

        public Shooter98Mesh MeshFor(Shooter98PickupKind kind)
        {
            switch (kind)
            {
                case Shooter98PickupKind.Health: return Aid;
                case Shooter98PickupKind.Armour: return Armour;
                case Shooter98PickupKind.Ammo: return Bolts;
                // a weapon pickup is drawn on its rack in Draw
                default: return null;
            }
        }

        // arg: the weapon, for a weapon pickup.
        public void Draw(Shooter98Renderer r, Shooter98PickupKind kind, int amount, int arg,
                         float x, float y, float z, float yaw, int light)
        {
            if (kind == Shooter98PickupKind.Weapon)
            {
                // Any arg outside 0..1 falls back to rack 0 rather than indexing past the two
                // racks.
                int w = (arg >= 0 && arg < 2) ? arg : 0;
                var at = Shooter98Xform.FromPositionYaw(x, y, z, yaw);
                // The rack takes the raw light. Only the gun and the other pickups get a floor.
                r.DrawMesh(WeaponRack[w], in at, light);

                // The gun itself sits on the rack in its idle pose, lit at the rack's light
                // but floored at 5 so it does not go black on a dark level.
                if (weapons != null && w < weapons.Length)
                {
                    // Offsets the gun along (sin yaw, cos yaw) so it keeps to the rack's length as
                    // it turns. At yaw 0, weapon 0 sits 0.07 toward -z. GunLift and GunShift are
                    // not multiplied by Scale.
                    float cos0 = (float)System.Math.Cos(yaw);
                    float sx = (float)System.Math.Sin(yaw) * GunShift[w];
                    float sz = cos0 * GunShift[w];
                    r.DrawModel(weapons[w].Model, weapons[w].Idle.Pose,
                        Shooter98Xform.FromPositionYaw(x + sx, y + GunLift[w], z + sz, yaw),
                        System.Math.Max(light, 5));
                }
            }
            else
            {
                // Kinds with no mesh get null and draw nothing. Other pickups are floored at light
                // 4, one below the gun on a rack.
                var m = MeshFor(kind);
                if (m != null)
                    r.DrawMesh(m, Shooter98Xform.FromPositionYaw(x, y, z, yaw),
                               System.Math.Max(light, 4));
            }
        }

        // Draws every active pickup, each turned by its own index; returns how many were drawn.
        public int DrawAll(Shooter98Renderer r, Shooter98Sim sim, Shooter98Level level)
        {
            int drawn = 0;
            var pickups = sim.Pickups;
            for (int i = 0; i < pickups.Length; i++)
            {
                ref Shooter98Pickup pk = ref pickups[i];
                // Inactive slots are skipped and not counted.
                if (!pk.Active) continue;
                // Degrees from the slot index, then radians. Slot 10 gives 370 % 360 = 10 degrees,
                // about 0.1745. 37 and 360 share no factor, so the first 360 slots all face
                // differently, and a pickup moved to another slot turns to a new angle.
                float yaw = i * 37 % 360 * 0.017453292f;
                Draw(r, pk.Kind, pk.Amount, pk.Arg, pk.X, pk.Y, pk.Z, yaw, level.LightAt(pk.X, pk.Z, 3));
                drawn++;
            }
            return drawn;
        }

        // Palette box in the scaled space.
        static void B(Shooter98Mesh m, float x0, float y0, float z0,
                      float x1, float y1, float z1, params byte[] colours)
        {
            m.Box(x0 * Scale, y0 * Scale, z0 * Scale, x1 * Scale, y1 * Scale, z1 * Scale, colours);
        }

        // Textured box in the scaled space.
        static void BT(Shooter98Mesh m, float x0, float y0, float z0,
                       float x1, float y1, float z1,
                       int t, float u0, float v0, float u1, float v1)
        {
            m.BoxTex(x0 * Scale, y0 * Scale, z0 * Scale, x1 * Scale, y1 * Scale, z1 * Scale,
                     t, u0, v0, u1, v1, 0);
        }

        // z-facing textured panel in the same scaled space.
        static void PZ(Shooter98Mesh m, int t, float z,
                       float x0, float x1, float y0, float y1,
                       float u0, float v0, float u1, float v1, bool front)
        {
            PartWayGunKit.PanelZ(m, t, z * Scale, x0 * Scale, x1 * Scale, y0 * Scale, y1 * Scale,
                                 u0, v0, u1, v1, front, 0);
        }

        // Ammo: a flat tin with bands, end labels, and two rows of shells standing on it.
        static Shooter98Mesh BuildBolts(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            BT(m, -0.15f, 0f, -0.10f, 0.15f, RackTop, 0.10f, t, 0f, 32f, 32f, 48f);
            B(m, -0.13f, RackTop, -0.08f, 0.13f, 0.094f, 0.08f, new[] { p.Br(7) });
            // two bands around the tin
            for (int i = 0; i < 2; i++)
            {
                float x = i == 0 ? -0.118f : 0.082f;
                // Bands are 0.003 larger than the tin in y and z, so they stand proud of its faces
                // instead of sharing them.
                B(m, x, -0.003f, -0.103f, x + 0.036f, 0.097f, 0.103f,
                    new[] { p.St(3), p.St(3), p.St(1), p.St(5), p.St(3), p.St(4) });
            }
            // labels on both faces
            for (int s = 0; s < 2; s++)
            {
                bool front = s == 0;
                // 0.0003 outside the tin's ±0.10 faces, so no label shares a plane with them.
                float z = front ? 0.1003f : -0.1003f;
                PZ(m, t, z, -0.075f, 0.075f, 0.066f, 0.088f, 32f, 0f, 64f, 8f, front);
                PZ(m, t, z, -0.03f, 0.03f, 0.012f, 0.062f, 16f, 16f, 32f, 32f, front);
            }
            // Two rows of five shells, heights staggered.
            for (int row = 0; row < 2; row++)
            for (int b = 0; b < 5; b++)
            {
                float x = -0.09f + b * 0.045f;
                float z = row == 0 ? -0.036f : 0.036f;
                // The step cycles through (b*3 + row*2) % 4. Row 0 gets 0, 3, 2, 1, 0, so its tops
                // are 0.150, 0.174, 0.166, 0.158 and 0.150. Row 1 gets 2, 1, 0, 3, 2.
                float top = 0.150f + ((b * 3 + row * 2) % 4) * 0.008f;
                B(m, x - 0.0065f, 0.094f, z - 0.0065f, x + 0.0065f, top, z + 0.0065f,
                    new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(2), p.St(5) });
                B(m, x - 0.012f, top, z - 0.012f, x + 0.012f, top + 0.014f, z + 0.012f,
                    new[] { p.O(3), p.O(4), p.O(1), p.O(6), p.O(2), p.O(5) });
            }
            return m.Finish();
        }

        // A medkit: red case, beige lid, a textured mark on both faces, a hinge strip,
        // and a handle on two posts.
        static Shooter98Mesh BuildAid(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            B(m, -0.14f, 0f, -0.09f, 0.14f, 0.15f, 0.09f,
                new[] { p.Rd(2), p.Rd(3), p.Rd(1), p.Rd(5), p.Rd(2), p.Rd(3) });
            // The lid top is 0.1535 and the handle posts start at 0.153, just inside it, so no gap
            // opens.
            B(m, -0.115f, 0.15f, -0.065f, 0.115f, 0.1535f, 0.065f,
                new[] { p.Be(2), p.Be(3), p.Be(1), p.Be(5), p.Be(2), p.Be(3) });
            for (int s = 0; s < 2; s++)       // both faces carry the case mark
            {
                bool front = s == 0;
                PZ(m, t, front ? 0.0903f : -0.0903f, -0.050f, 0.050f, 0.025f, 0.125f,
                    32f, 16f, 48f, 32f, front);
            }
            // band around the case, and the clasp on its face
            B(m, -0.1415f, 0.062f, -0.0915f, 0.1415f, 0.078f, 0.0915f,
                new[] { p.Be(2), p.Be(3), p.Be(1), p.Be(5), p.Be(2), p.Be(3) });
            // The clasp sits on the +z face only.
            B(m, -0.016f, 0.056f, 0.0915f, 0.016f, 0.092f, 0.099f,
                new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(2), p.St(5) });
            // handle: two posts and a bar
            B(m, -0.082f, 0.153f, -0.012f, -0.070f, 0.178f, 0.012f,
                new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(2), p.St(5) });
            B(m, 0.070f, 0.153f, -0.012f, 0.082f, 0.178f, 0.012f,
                new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(2), p.St(5) });
            B(m, -0.082f, 0.172f, -0.012f, 0.082f, 0.184f, 0.012f,
                new[] { p.St(2), p.St(4), p.St(0), p.St(6), p.St(2), p.St(5) });
            return m.Finish();
        }

        // Body armour: a vest on a stand, with the jumpsuit's orange at the shoulders.
        static Shooter98Mesh BuildArmour(PartWayPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // base
            B(m, -0.12f, 0f, -0.08f, 0.12f, 0.040f, 0.08f,
                new[] { p.Br(2), p.Br(3), p.Br(1), p.Br(6), p.Br(2), p.Br(4) });

            B(m, -0.022f, 0.040f, -0.022f, 0.022f, 0.200f, 0.022f, // post
                new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(2), p.St(5) });
            B(m, -0.150f, 0.200f, -0.030f, 0.150f, 0.460f, 0.030f, // plate
                new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(2), p.St(5) });
            B(m, -0.190f, 0.460f, -0.035f, 0.190f, 0.560f, 0.035f, // shoulders
                new[] { p.O(3), p.O(4), p.O(1), p.O(6), p.O(2), p.O(5) });
            // the buckle/clasp at the collar marks which way is front
            B(m, -0.05f, 0.535f, 0.0355f, 0.05f, 0.5605f, 0.036f, new[] { p.Br(7) });
            // side straps
            B(m, -0.168f, 0.270f, -0.032f, -0.148f, 0.430f, 0.032f,
                new[] { p.Br(3), p.Br(4), p.Br(2), p.Br(6), p.Br(3), p.Br(5) });
            B(m, 0.148f, 0.270f, -0.032f, 0.168f, 0.430f, 0.032f,
                new[] { p.Br(3), p.Br(4), p.Br(2), p.Br(6), p.Br(3), p.Br(5) });

            // textured panels on both faces of the plate
            for (int s = 0; s < 2; s++)
            {
                bool front = s == 0;
                // 0.0005 outside the plate's ±0.03 faces.
                float z = front ? 0.0305f : -0.0305f;
                PZ(m, t, z, -0.15f, 0.15f, 0.20f, 0.24f, 32f, 0f, 64f, 8f, front);
                PZ(m, t, z, -0.075f, 0.075f, 0.27f, 0.42f, 0f, 16f, 16f, 32f, front);
            }
            return m.Finish();
        }

        // A weapon stand: a flat tin spanning z0..z1 with three bands and labels at both ends.
        static Shooter98Mesh BuildRack(PartWayPalette p, Shooter98Texture atlas, float z0, float z1)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            BT(m, -0.14f, 0f, z0, 0.14f, RackTop, z1, t, 0f, 32f, 32f, 48f);
            float len = z1 - z0;
            for (int i = 0; i < 3; i++)
            {
                // Bands sit at 16, 50 and 84 percent of the length. For rack 0 (z -0.20..0.20)
                // that is -0.136, 0 and 0.136.
                float cz = z0 + len * (0.16f + 0.34f * i);
                B(m, -0.145f, -0.004f, cz - 0.022f, 0.145f, RackTop + 0.004f, cz + 0.022f,
                    new[] { p.St(3), p.St(3), p.St(1), p.St(5), p.St(3), p.St(4) });
            }
            // the end label, on both ends, each on its own outward face
            PZ(m, t, z1 + 0.0005f, -0.13f, 0.13f, 0.02f, RackTop - 0.02f, 32f, 0f, 64f, 8f, true);
            // Both labels sit 0.0005 beyond their end faces, so neither shares a plane with the
            // tin.
            PZ(m, t, z0 - 0.0005f, -0.13f, 0.13f, 0.02f, RackTop - 0.02f, 32f, 0f, 64f, 8f, false);
            return m.Finish();
        }

        /// <summary>
        /// One entry per rack. Draw indexes both by the rack number with no length check, so they
        /// must stay as long as WeaponRack.
        /// </summary>
        static readonly float[] GunLift = { 0.29950002f, 0.27150002f };
        static readonly float[] GunShift = { -0.070f, -0.120f };
    }
}
