/*
 * Builds pickup art at run time: it paints a 128x128 palette-indexed atlas region by region, then
 * builds one mesh per pickup from boxes whose faces are either mapped to those regions or filled
 * with a single palette byte. The constructor must run every Paint method before the meshes map
 * their faces onto the atlas. MeshFor maps a pickup kind and its amount/arg to one of these
 * meshes. Draw renders the chosen mesh, or, for weapons, the case plus the weapon's idle model
 * raised above it.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>Built entirely at run time.</summary>
    public sealed class CorePickupArt
    {
        public const int AtlasSize = 128;
        /// <summary>
        /// Matches the top (y1 = 0.12) of the WeaponCase box built in the constructor; Draw lifts
        /// the weapon model from this height.
        /// </summary>
        public const float CaseHeight = 0.12f;
        public readonly Shooter98Texture Atlas;
        public readonly Shooter98Mesh Health, ArmourLight, ArmourHeavy, Shells;
        public readonly Shooter98Mesh Rockets, Cells, KeyRed, Goal, WeaponCase;
        private readonly CorePalette pal;
        /// <summary>
        /// Each mesh calls AddTexture(Atlas) to get the slot its textured faces use, adds its
        /// boxes, and is closed with Finish.
        /// </summary>
        public CorePickupArt(CorePalette palette)
        {
            pal = palette;
            Atlas = new Shooter98Texture(AtlasSize, AtlasSize, pal.G(4));
            PaintHealth(); PaintArmour(); PaintShells(); PaintRockets();
            PaintCells(); PaintKey(); PaintGoal(); PaintWeaponCase();
            // Called once, after every region has been painted and before any mesh is built.
            Atlas.RefreshKey();

            byte metal = pal.C(3), accent = pal.G(3), glow = pal.G(5);
            Health = new Shooter98Mesh(); int w = Health.AddTexture(Atlas);
            // Face order is +x, -x, +y, -y, +z, -z, so the null here leaves the bottom face a flat
            // quad in metal while the front and back share HFront.
            TexBox(Health, w, -0.26f, 0.00f, -0.18f, 0.26f, 0.26f, 0.18f,
                HSide, HSide, HTop, null, HFront, HFront, metal);
            Health.Box(-0.09f, 0.26f, -0.025f, -0.07f, 0.31f, 0.025f, new byte[] { accent });
            Health.Box(0.07f, 0.26f, -0.025f, 0.09f, 0.31f, 0.025f, new byte[] { accent });
            Health.Box(-0.09f, 0.31f, -0.025f, 0.09f, 0.33f, 0.025f, new byte[]
                { pal.G(2), pal.G(2), pal.G(1), glow, pal.G(2), pal.G(3) });
            Health.Finish();

            ArmourLight = new Shooter98Mesh(); w = ArmourLight.AddTexture(Atlas);
            TexBox(ArmourLight, w, -0.22f, 0.00f, -0.05f, 0.22f, 0.50f, 0.05f,
                AEdge, AEdge, null, null, AVest, AVest, glow);
            ArmourLight.Finish();

            ArmourHeavy = new Shooter98Mesh(); w = ArmourHeavy.AddTexture(Atlas);
            ArmourHeavy.Box(-0.20f, 0.00f, -0.10f, 0.20f, 0.04f, 0.10f, new byte[] { glow });
            TexBox(ArmourHeavy, w, -0.23f, 0.04f, -0.07f, 0.23f, 0.56f, 0.07f,
                AEdge, AEdge, null, null, AHeavy, AHeavy, glow);
            ArmourHeavy.Finish();

            Shells = new Shooter98Mesh(); w = Shells.AddTexture(Atlas);
            TexBox(Shells, w, -0.17f, 0.00f, -0.11f, 0.17f, 0.16f, 0.11f, SEnd, SEnd,
                STop, null, SFront, SFront, pal.P(3));
            Shells.Box(-0.17f, 0.16f, -0.13f, 0.17f, 0.30f, -0.11f,
                new byte[] { pal.P(2), pal.P(3), pal.P(1), pal.P(4), pal.P(4), pal.P(2) });
            Shells.Finish();

            Rockets = new Shooter98Mesh(); w = Rockets.AddTexture(Atlas);
            // Base crate first, then two nose caps on top at x = -0.14 and 0.12, each a 0.10-wide
            // body with a 0.07-wide tip above it.
            TexBox(Rockets, w, -0.34f, 0.00f, -0.16f, 0.34f, 0.26f, 0.16f, REnd, REnd,
                RTop, null, RSide, RSide, pal.R(5));
            for (int i = 0; i < 2; i++)
            {
                float x = i == 0 ? -0.14f : 0.12f;
                Rockets.Box(x - 0.05f, 0.26f, -0.05f, x + 0.05f, 0.36f, 0.05f,
                    new byte[] { pal.G(2), pal.G(3), pal.G(2), glow, pal.G(2), pal.G(3) });
                Rockets.Box(x - 0.035f, 0.36f, -0.035f, x + 0.035f, 0.42f, 0.035f,
                    new byte[] { pal.P(1), pal.P(2), pal.P(0), glow, pal.P(1), pal.P(2) });
            }
            Rockets.Finish();

            Cells = new Shooter98Mesh(); w = Cells.AddTexture(Atlas);
            TexBox(Cells, w, -0.12f, 0.00f, -0.12f, 0.12f, 0.30f, 0.12f, CSide, CSide,
                null, null, CSide, CSide, pal.G(4));
            Cells.Box(-0.08f, 0.30f, -0.08f, 0.08f, 0.35f, 0.08f,
                new byte[] { pal.G(2), pal.G(3), pal.G(1), glow, pal.G(2), pal.G(3) });
            Cells.Finish();

            KeyRed = new Shooter98Mesh(); w = KeyRed.AddTexture(Atlas);
            KeyRed.Box(-0.11f, 0.00f, -0.06f, 0.11f, 0.04f, 0.06f, new byte[]
                { pal.G(3), pal.G(4), pal.G(2), glow, pal.G(3), pal.G(4) });
            TexBox(KeyRed, w, -0.09f, 0.04f, -0.012f, 0.09f, 0.32f, 0.012f, null, null,
                null, null, KFace, KFace, pal.P(3));
            KeyRed.Finish();

            WeaponCase = new Shooter98Mesh(); w = WeaponCase.AddTexture(Atlas);
            TexBox(WeaponCase, w, -0.45f, 0.00f, -0.18f, 0.45f, 0.12f, 0.18f, WSide,
                WSide, WTop, null, WSide, WSide, glow);
            WeaponCase.Finish();

            Goal = new Shooter98Mesh(); w = Goal.AddTexture(Atlas);
            TexBox(Goal, w, -0.15f, 0.00f, -0.15f, 0.15f, 0.30f, 0.15f, GSide, GSide,
                GSide, null, GSide, GSide, pal.A(3));
            Goal.Finish();
        }
        /// <summary>
        /// Armour uses amount as a threshold: 50 gives ArmourLight, and 100 or more gives
        /// ArmourHeavy. For Ammo, arg 2 gives Rockets, 1 gives Cells, and any other value (0, 3,
        /// -1) gives Shells. Weapon returns null so that Draw can handle it. Any kind not listed
        /// falls to Goal.
        /// </summary>
        public Shooter98Mesh MeshFor(Shooter98PickupKind kind, int amount, int arg)
        {
            switch (kind)
            {
                case Shooter98PickupKind.Health: return Health;
                case Shooter98PickupKind.Armour:
                    return amount < 100 ? ArmourLight : ArmourHeavy;
                case Shooter98PickupKind.Ammo:
                    return arg == 2 ? Rockets : arg == 1 ? Cells : Shells;
                case Shooter98PickupKind.Key: return KeyRed;
                case Shooter98PickupKind.Weapon: return null;
                default: return Goal;
            }
        }
        public void Draw(Shooter98Renderer r, Shooter98PickupKind kind, int amount,
                         int arg, CoreWeaponView weaponView, float x, float y, float z,
                         float yaw, int light)
        {
            Shooter98Mesh m = MeshFor(kind, amount, arg);
            // A null mesh comes only from the Weapon kind.
            if (m == null)
            {
                if (weaponView != null)
                {
                    // The case sits at the pickup position, and the model goes 0.12 + 0.08 = 0.20
                    // higher. The model is drawn with light raised to at least 5.
                    r.DrawMesh(WeaponCase, Shooter98Xform.FromPositionYaw(
                        x, y, z, yaw), light, 0);
                    r.DrawModel(weaponView.Model, weaponView.Idle.Pose,
                        Shooter98Xform.FromPositionYaw(x, y + CaseHeight + 0.08f, z, yaw),
                        Math.Max(light, 5), 0);
                    return;
                }
                // A weapon pickup with no weaponView is drawn as the Goal mesh.
                m = Goal;
            }
            r.DrawMesh(m, Shooter98Xform.FromPositionYaw(x, y, z, yaw),
                kind == Shooter98PickupKind.Key ? Math.Max(light, 6) : light, 0);
        }
        /// <summary>
        /// Each region is {x, y, width, height} in atlas pixels. Fill offsets into it and TexBox
        /// maps whole faces onto it. Regions are laid out so they do not overlap within the 128x128
        /// atlas.
        /// </summary>
        private static readonly int[] HFront = { 0, 0, 32, 16 };
        private static readonly int[] HSide = { 32, 0, 24, 16 };
        private static readonly int[] HTop = { 0, 16, 32, 24 };
        private static readonly int[] AVest = { 64, 0, 28, 32 };
        private static readonly int[] AHeavy = { 96, 0, 28, 32 };
        private static readonly int[] AEdge = { 56, 0, 8, 32 };
        private static readonly int[] SFront = { 0, 40, 22, 10 };
        private static readonly int[] SEnd = { 22, 40, 14, 10 };
        private static readonly int[] STop = { 0, 50, 22, 14 };
        private static readonly int[] RSide = { 36, 40, 44, 16 };
        private static readonly int[] REnd = { 80, 40, 20, 16 };
        private static readonly int[] RTop = { 36, 56, 44, 20 };
        private static readonly int[] CSide = { 100, 40, 16, 20 };
        private static readonly int[] KFace = { 0, 64, 12, 18 };
        private static readonly int[] GSide = { 64, 80, 20, 20 };
        private static readonly int[] WSide = { 0, 100, 40, 8 };
        private static readonly int[] WTop = { 0, 108, 40, 16 };
        /// <summary>
        /// An 8x9 pattern stamped onto HTop. Its characters are resolved through the palette legend
        /// in Stamp.
        /// </summary>
        private static readonly string[] Drop =
        {
            "...aa...", "...aa...", "..aaaa..", "..aaaa..", ".aaaaab.",
            ".aaaaab.", ".aaaabb.", "..abbb..", "........"
        };

        /// <summary>
        /// Builds an axis-aligned box with corners (x0,y0,z0)-(x1,y1,z1). Each face with a region
        /// is textured from the atlas slot, and each null face is a flat quad of the fill byte.
        /// </summary>
        private static void TexBox(Shooter98Mesh m, int slot, float x0, float y0,
            float z0, float x1, float y1, float z1, int[] px, int[] nx, int[] py,
            int[] ny, int[] pz, int[] nz, byte fill)
        {
            int[] v = new int[8];
            // Bit 0 of i picks x1, bit 1 picks y1 and bit 2 picks z1. So v[3] is (x1,y1,z0) and
            // v[7] is the far top corner.
            for (int i = 0; i < 8; i++) v[i] = m.Vertex((i & 1) != 0 ? x1 : x0,
                (i & 2) != 0 ? y1 : y0, (i & 4) != 0 ? z1 : z0);
            int[][] tex = { px, nx, py, ny, pz, nz };
            // Row f holds the corner indices of face f, in the same order as tex and n. For
            // example, row 0 uses {3,7,5,1}, the four corners with x = x1.
            int[,] quad = { { 3, 7, 5, 1 }, { 6, 2, 0, 4 }, { 6, 7, 3, 2 },
                            { 0, 1, 5, 4 }, { 7, 6, 4, 5 }, { 2, 3, 1, 0 } };
            Dunk98Vec3[] n = { new Dunk98Vec3(1, 0, 0), new Dunk98Vec3(-1, 0, 0),
                new Dunk98Vec3(0, 1, 0), new Dunk98Vec3(0, -1, 0),
                new Dunk98Vec3(0, 0, 1), new Dunk98Vec3(0, 0, -1) };
            for (int f = 0; f < 6; f++)
            {
                int[] t = tex[f];
                if (t == null) m.Quad(v[quad[f, 0]], v[quad[f, 1]], v[quad[f, 2]],
                    v[quad[f, 3]], fill, n[f], 0);
                else
                {
                    // UVs are atlas pixel coordinates spanning the whole region. HFront
                    // {0,0,32,16} maps u 0..32 and v 0..16 onto the four corners in quad order.
                    float u = t[0], vv = t[1], u1 = t[0] + t[2], v1 = t[1] + t[3];
                    m.QuadTex(v[quad[f, 0]], v[quad[f, 1]], v[quad[f, 2]], v[quad[f, 3]],
                        slot, u, vv, u1, vv, u1, v1, u, v1, n[f], 0, 0);
                }
            }
        }
        /// <summary>
        /// Clamps width and height to what remains of the region, so writes stop at its right and
        /// bottom edges. On HTop (width 32), a 5-wide fill at x = 30 writes only 2 pixels. Offsets
        /// are added unchecked, so they must be non-negative.
        /// </summary>
        private void Fill(int[] r, int x, int y, int w, int h, byte c)
        {
            Atlas.FillRect(r[0] + x, r[1] + y, Math.Min(w, r[2] - x), Math.Min(h, r[3] - y), c);
        }
        /// <summary>
        /// The top and left edges get light, then the bottom and right edges get dark. Because dark
        /// is written last, the bottom-left and top-right corner pixels end up dark.
        /// </summary>
        private void Bevel(int[] r, byte light, byte dark)
        {
            Fill(r, 0, 0, r[2], 1, light); Fill(r, 0, 0, 1, r[3], light);
            Fill(r, 0, r[3] - 1, r[2], 1, dark); Fill(r, r[2] - 1, 0, 1, r[3], dark);
        }
        private void Stamp(int[] r, string[] rows, int x, int y)
        {
            // The pattern width comes from the first row, so every row in a pattern is expected to
            // have that length. Drop is 8 wide.
            Atlas.Stamp(Shooter98Texture.FromRows(CorePalette.Fit(rows,
                rows[0].Length), pal.Legend()), r[0] + x, r[1] + y);
        }
        private void PaintHealth()
        {
            // The front and side share the same banding: a cap line at row 0, a dark bottom row,
            // and a stripe through rows 6-9.
            foreach (int[] s in new[] { HFront, HSide })
            {
                Fill(s, 0, 0, s[2], s[3], pal.C(1));
                Fill(s, 0, 0, s[2], 1, pal.C(0));
                Fill(s, 0, s[3] - 1, s[2], 1, pal.C(4));
                Fill(s, 0, 6, s[2], 1, pal.P(0));
                Fill(s, 0, 7, s[2], 2, pal.P(1));
                Fill(s, 0, 9, s[2], 1, pal.P(3));
            }
            for (int i = 0; i < 2; i++)
            {
                // Two 3x7 latches at x 4 and 25. The second ends at x 28, inside the 32-wide
                // front.
                int px = i == 0 ? 4 : 25;
                Fill(HFront, px, 4, 3, 7, pal.G(2));
                Fill(HFront, px + 2, 4, 1, 7, pal.G(5));
                Fill(HFront, px, 4, 3, 1, pal.G(1));
            }
            Fill(HTop, 0, 0, HTop[2], HTop[3], pal.C(1));
            Bevel(HTop, pal.C(0), pal.C(4));
            // A 14x14 border with a 12x12 inner square at (10,6). The Drop pattern at (12,7) spans
            // x 12..19 and y 7..15, so it lies wholly inside that square.
            Fill(HTop, 9, 5, 14, 14, pal.P(3));
            Fill(HTop, 10, 6, 12, 12, pal.P(1));
            Stamp(HTop, Drop, 12, 7);
        }
        private void PaintArmour()
        {
            Fill(AEdge, 0, 0, AEdge[2], AEdge[3], pal.G(5));
            Fill(AEdge, 0, 0, 1, AEdge[3], pal.G(3));
            int[] v = AVest;
            Fill(v, 0, 0, v[2], v[3], pal.G(4));
            // Seam lines fall on rows 4, 9, 14, 19, 24 and 29 of the 32-row vest.
            for (int y = 4; y < v[3]; y += 5) Fill(v, 0, y, v[2], 1, pal.G(5));
            Fill(v, 13, 0, 2, v[3], pal.G(6));
            Fill(v, 3, 0, 4, 14, pal.A(2)); Fill(v, 21, 0, 4, 14, pal.A(2));
            Fill(v, 3, 13, 4, 1, pal.A(4)); Fill(v, 21, 13, 4, 1, pal.A(4));
            Fill(v, 8, 14, 12, 12, pal.G(2)); Fill(v, 8, 14, 12, 1, pal.G(1));
            Fill(v, 8, 25, 12, 1, pal.G(6)); Fill(v, 19, 14, 1, 12, pal.G(5));
            // Single-pixel dots at the four corners of the 12x12 panel at (8,14).
            Atlas.Set(v[0] + 9, v[1] + 16, pal.G(0)); Atlas.Set(v[0] + 18, v[1] + 16, pal.G(0));
            Atlas.Set(v[0] + 9, v[1] + 23, pal.G(0)); Atlas.Set(v[0] + 18, v[1] + 23, pal.G(0));
            Fill(v, 0, v[3] - 2, v[2], 2, pal.S(1));
            // Writes the byte 255 into a 10x5 block at the top centre of the vest and an 8x1 row
            // under it. AHeavy gets a similar 10x4 block at the end of this method.
            Fill(v, 9, 0, 10, 5, 255);
            Fill(v, 10, 5, 8, 1, 255);
            int[] h = AHeavy;
            Fill(h, 0, 0, h[2], h[3], pal.G(2));
            Bevel(h, pal.G(0), pal.G(5));
            for (int y = 9; y < 15; y++) for (int x = 1; x < h[2] - 1; x++)
            {
                // The stripe index shifts with distance from row 12, which bends the stripes into
                // a chevron. For example, x=1, y=12 gives 0 (A(2)), x=3, y=12 gives 1 (S(1)), and
                // x=1, y=9 gives (1+6)/3 = 2 (A(2)).
                int step = (x + Math.Abs(y - 12) * 2) / 3;
                Fill(h, x, y, 1, 1, step % 2 == 0 ? pal.A(2) : pal.S(1));
            }
            Fill(h, 1, 22, h[2] - 2, 3, pal.P(2));
            Fill(h, 1, 22, h[2] - 2, 1, pal.P(1));
            // Two-pixel rivets with a one-pixel highlight near each corner of the 28x32 plate.
            foreach (int[] bp in new[] { new[] { 3, 4 }, new[] { 23, 4 }, new[] { 3, 27 },
                                         new[] { 23, 27 } })
            {
                Fill(h, bp[0], bp[1], 2, 2, pal.G(1)); Fill(h, bp[0] + 1, bp[1] + 1, 1, 1, pal.G(5));
            }
            Fill(h, 9, 0, 10, 4, 255);
        }
        private void PaintShells()
        {
            foreach (int[] s in new[] { SFront, SEnd })
            {
                Fill(s, 0, 0, s[2], s[3], pal.P(2)); Fill(s, 0, 0, s[2], 1, pal.P(1));
                Fill(s, 0, 3, s[2], 4, pal.A(1)); Fill(s, 0, 6, s[2], 1, pal.A(3));
                Fill(s, 0, s[3] - 1, s[2], 1, pal.P(4));
            }
            for (int i = 0; i < 3; i++)
            {
                // Three shell ends at x 4, 10 and 16, each 3x3 with a lit top row.
                Fill(SFront, 4 + i * 6, 3, 3, 3, pal.P(3));
                Fill(SFront, 4 + i * 6, 3, 3, 1, pal.S(2));
            }
            Fill(STop, 0, 0, STop[2], STop[3], pal.S(2));
            Bevel(STop, pal.P(1), pal.P(4));
            // A grid of 5x3 cells, each 4 pixels. Columns span x 1..20 and rows span y 1..12,
            // inside the 22x14 top.
            for (int r = 0; r < 3; r++) for (int col = 0; col < 5; col++)
            {
                int x = 1 + col * 4, y = 1 + r * 4;
                Fill(STop, x, y, 4, 4, pal.A(2)); Fill(STop, x, y, 3, 1, pal.A(0));
                Fill(STop, x, y, 1, 3, pal.A(0)); Fill(STop, x + 1, y + 1, 2, 2, pal.A(4));
                Fill(STop, x + 1, y + 1, 1, 1, pal.G(2));
            }
        }
        private void PaintRockets()
        {
            foreach (int[] s in new[] { RSide, REnd, RTop })
            {
                for (int y = 0; y < s[3]; y++)
                {
                    // Rows repeat every 5 pixels. Row 4 of a group is R(6), row 0 is R(1), and the
                    // rest alternate R(2) and R(3) by group. For example, y=7 is band 2 of group
                    // 1, which gives R(3).
                    int band = y % 5;
                    Fill(s, 0, y, s[2], 1, band == 4 ? pal.R(6) : band == 0 ? pal.R(1) :
                        (y / 5) % 2 == 0 ? pal.R(2) : pal.R(3));
                }
                // The 3-pixel side rails overwrite the bands. Their outer pixel column is dark on
                // the left and light on the right.
                Fill(s, 0, 0, 3, s[3], pal.G(3)); Fill(s, s[2] - 3, 0, 3, s[3], pal.G(3));
                Fill(s, 0, 0, 1, s[3], pal.G(1)); Fill(s, s[2] - 1, 0, 1, s[3], pal.G(5));
            }
            Fill(RSide, 14, 5, 16, 6, pal.A(2));
            // Four 2x4 vents at x 15, 19, 23 and 27, inside the 16x6 panel at x 14.
            for (int i = 0; i < 16; i += 4) Fill(RSide, 15 + i, 6, 2, 4, pal.S(1));
            Fill(RTop, 10, 6, 8, 8, pal.S(1)); Fill(RTop, 25, 6, 8, 8, pal.S(1));
        }
        private void PaintCells()
        {
            int[] s = CSide;
            Fill(s, 0, 0, s[2], s[3], pal.G(2));
            Fill(s, 0, 0, s[2], 2, pal.G(4)); Fill(s, 0, s[3] - 2, s[2], 2, pal.G(4));
            Fill(s, 0, 0, 1, s[3], pal.G(1));
            Fill(s, 3, 5, 10, 10, pal.G(5));
            Fill(s, 4, 6, 8, 8, pal.Machines.EyeAmber);
            Fill(s, 6, 8, 4, 4, pal.Machines.EyeHot);
            // Vertical bars at x 5, 7, 9 and 11 are drawn over the amber and hot centre.
            for (int x = 5; x < 12; x += 2) Fill(s, x, 6, 1, 8, pal.G(5));
        }
        private void PaintKey()
        {
            int[] s = KFace;
            Fill(s, 0, 0, s[2], s[3], pal.P(1));
            Fill(s, 0, 0, s[2], 1, pal.P(0)); Fill(s, 0, 0, 1, s[3], pal.P(0));
            Fill(s, s[2] - 1, 0, 1, s[3], pal.P(3)); Fill(s, 0, s[3] - 1, s[2], 1, pal.P(3));
            Fill(s, 1, 3, s[2] - 2, 3, pal.C(0));
            Fill(s, 2, 8, 5, 4, pal.A(2)); Fill(s, 3, 9, 3, 2, pal.S(2));
            // A 2x2 mark near the bottom of the 12x18 key face, in the machines' red eye colour.
            Fill(s, 8, 14, 2, 2, pal.Machines.EyeRed);
        }
        private void PaintWeaponCase()
        {
            Fill(WSide, 0, 0, WSide[2], WSide[3], pal.G(4));
            Fill(WSide, 0, 0, WSide[2], 1, pal.G(2)); Fill(WSide, 0, WSide[3] - 1, WSide[2], 1, pal.G(6));
            Fill(WSide, 0, 3, WSide[2], 1, pal.G(6));
            // Two 3x4 catches at x 7 and 30 on the 40x8 side strip.
            Fill(WSide, 7, 2, 3, 4, pal.A(2)); Fill(WSide, 30, 2, 3, 4, pal.A(2));
            Fill(WTop, 0, 0, WTop[2], WTop[3], pal.G(3));
            Bevel(WTop, pal.G(1), pal.G(6));
            Fill(WTop, 2, 2, 5, WTop[3] - 4, pal.A(2));
            // Each of the two 5-wide grips gets a stripe every third row. The left grip starts at
            // row 2 and the right at row 3, so their stripes are offset by one row.
            for (int y = 2; y < WTop[3] - 2; y += 3) Fill(WTop, 2, y, 5, 1, pal.S(1));
            Fill(WTop, 33, 2, 5, WTop[3] - 4, pal.A(2));
            for (int y = 3; y < WTop[3] - 2; y += 3) Fill(WTop, 33, y, 5, 1, pal.S(1));
        }
        private void PaintGoal()
        {
            Fill(GSide, 0, 0, GSide[2], GSide[3], pal.A(2));
            Bevel(GSide, pal.A(0), pal.A(4));
            // Draws an X inside the bevel from i = 2 to 17. For example, i = 2 sets (2,2) and
            // (17,2), and i = 17 sets (17,17) and (2,17).
            for (int i = 2; i < 18; i++) { Fill(GSide, i, i, 1, 1, pal.A(4));
                Fill(GSide, 19 - i, i, 1, 1, pal.A(4)); }
        }
    }
}
