/*
 * Builds every pickup mesh once in the constructor, from palette colours and tiles of a shared
 * texture atlas, and draws pickups with them afterwards. DrawAll walks the simulation's pickup
 * array, skips inactive entries, gives each one a yaw fixed by its index and a light level from
 * the level, and hands it to Draw. Draw handles weapons on their own path, as a slot rack plus
 * that slot's gun model. Every other kind goes through MeshFor, which chooses a mesh from the kind
 * and its amount or arg. The mesh builders place boxes, prisms, frustums and textured quads at
 * fixed coordinates, with y as up.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>Meshes for the pickups, all built in code.</summary>
    public sealed class FlawPickupArt
    {
        /// <summary>
        /// Set only in the constructor. Shells and Embers are the two ammo looks, FlaskSmall and
        /// FlaskBig the two health looks.
        /// </summary>
        public readonly Shooter98Mesh Shells, Embers, FlaskSmall, FlaskBig, Armour, Key, Rack;
        /// <summary>Height of the top of the weapon rack.</summary>
        public const float RackTop = 0.09f;
        /// <summary>Per-slot rack mesh for the weapon pickup.</summary>
        public readonly Shooter98Mesh[] WeaponRack = new Shooter98Mesh[3];
        /// <summary>
        /// Indexed by weapon slot. The constructor keeps the caller's array reference rather than a
        /// copy, so it may be null or shorter than three. Draw checks for both.
        /// </summary>
        private readonly PartWayWeaponModel[] weapons;

        /// <summary>
        /// Each Build call makes its own Shooter98Mesh and ends with Finish, so the builders share
        /// no mesh state. Only the atlas texture is shared between them.
        /// </summary>
        public FlawPickupArt(FlawPalette p, Shooter98Texture atlas, PartWayWeaponModel[] weaponModels)
        {
            weapons = weaponModels;
            Shells = BuildShells(p, atlas);
            Embers = BuildEmbers(p, atlas);
            FlaskSmall = BuildFlask(p, 1f);
            FlaskBig = BuildFlask(p, 1.4f);
            Armour = BuildArmour(p, atlas);
            Key = BuildKey(p, atlas);
            // Each weapon slot gets a rack sized for the gun that sits on it.
            WeaponRack[0] = BuildRack(p, atlas, -0.26f, 0.38f);
            WeaponRack[1] = BuildRack(p, atlas, -0.36f, 0.62f);
            WeaponRack[2] = BuildRack(p, atlas, -0.08f, 0.36f);
            // Rack is the same mesh object as slot 0's rack, not a separate build.
            Rack = WeaponRack[0];
        }

        /// <summary>Mesh for a pickup kind. Null for weapons.</summary>
        public Shooter98Mesh MeshFor(Shooter98PickupKind kind, int amount, int arg)
        {
            switch (kind)
            {
                // Amount 50 or more picks the 1.4-scaled flask. For example, 49 gives the small
                // flask and 50 the big one.
                case Shooter98PickupKind.Health: return amount >= 50 ? FlaskBig : FlaskSmall;
                case Shooter98PickupKind.Armour: return Armour;
                // Only arg 1 gives the bowl look. Any other value, including 0 or a negative,
                // falls back to Shells.
                case Shooter98PickupKind.Ammo: return arg == 1 ? Embers : Shells;
                case Shooter98PickupKind.Key: return Key;
                // Weapon has no case here and lands on this default. Draw never calls MeshFor for
                // weapons, and any kind not listed also draws nothing.
                default: return null;
            }
        }

        public void Draw(Shooter98Renderer r, Shooter98PickupKind kind, int amount,
            int arg, float x, float y, float z, float yaw, int light)
        {
            if (kind == Shooter98PickupKind.Weapon)
            {
                // An arg outside 0 to 2 falls back to slot 0 rather than indexing past the three
                // racks. For example, arg 5 or -1 draws slot 0's rack and gun.
                int slot = arg >= 0 && arg < 3 ? arg : 0;
                // Rack first, then the slot's gun on top of it.
                var xf = Shooter98Xform.FromPositionYaw(x, y, z, yaw);
                // The rack is drawn with the light as given, while the gun below is raised to at
                // least level 5.
                r.DrawMesh(WeaponRack[slot], xf, light, 0);
                // With no weapon models, or too few for this slot, only the bare rack is drawn.
                if (weapons != null && slot < weapons.Length)
                {
                    // Shift the gun along the yaw direction by the slot's offset
                    // and lift it onto the rack.
                    float ric = (float)Math.Cos(yaw);
                    // The sin/cos pair turns the slot's shift into the pickup's facing. At yaw 0,
                    // slot 1 gives gunx 0, gunz -0.12 and a lift of 0.172, which is above RackTop
                    // (0.09).
                    float gunx = (float)Math.Sin(yaw) * GunShift[slot];
                    float gunz = ric * GunShift[slot];
                    r.DrawModel(weapons[slot].Model, weapons[slot].Idle.Pose,
                        Shooter98Xform.FromPositionYaw(x + gunx, y + GunLift[slot], z + gunz, yaw),
                        Math.Max(light, 5), 0);
                }
                return;
            }

            // Keys get a light floor of 6 and other meshes a floor of 3, so dark spots never draw
            // these pickups darker than that.
            var mesh = MeshFor(kind, amount, arg);
            if (mesh != null)
                r.DrawMesh(mesh, Shooter98Xform.FromPositionYaw(x, y, z, yaw),
                    kind == Shooter98PickupKind.Key ? Math.Max(light, 6) : Math.Max(light, 3), 0);
        }

        /// <summary>Draws every live pickup and reports how many it placed.</summary>
        public int DrawAll(Shooter98Renderer r, Shooter98Sim sim, Shooter98Level level)
        {
            int drawn = 0;
            var pickups = sim.Pickups;
            for (int i = 0; i < pickups.Length; i++)
            {
                // The pickup is read through a reference to the array element instead of a local
                // copy of it.
                ref var pk = ref pickups[i];
                if (!pk.Active) continue;
                // A fixed yaw per index, so neighbouring pickups do not all face the same way.
                float yaw = (i * 37 % 360) * (float)(Math.PI / 180.0);
                Draw(r, pk.Kind, pk.Amount, pk.Arg, pk.X, pk.Y, pk.Z, yaw,
                    level.LightAt(pk.X, pk.Z, 3));
                // Only drawn pickups are counted, so the return value is the number of active
                // entries, not the array length.
                drawn++;
            }
            return drawn;
        }

        // Flat textured disc facing +Y, built as a fan of triangles.
        private static void TopDisc(Shooter98Mesh m, int tex, float cx, float cz, float y,
            float r, int sides, float u0, float v0, float u1, float v1, int flags)
        {
            // (u, v) is the centre of the texture rectangle and du/dv are its half sizes. For
            // example, 16,32 to 32,48 gives centre (24, 40) with du = dv = 8.
            float u = (u0 + u1) * 0.5f, v = (v0 + v1) * 0.5f, du = (u1 - u0) * 0.5f, dv = (v1 - v0) * 0.5f;
            int c = m.Vertex(cx, y, cz);
            var vi = new int[sides];
            var tu = new float[sides];
            var tv = new float[sides];
            for (int s = 0; s < sides; s++)
            {
                // Rim points sit half a step past each multiple of 2π/sides. With 8 sides the
                // first point is at 22.5°, so a flat edge faces straight along +Z.
                double a = (s + 0.5) * 2d * Math.PI / sides;
                float ca = (float)Math.Sin(a), ce = (float)Math.Cos(a);
                vi[s] = m.Vertex(cx + ca * r, y, cz + ce * r);
                tu[s] = u + ca * du;
                // v is subtracted, so the rim point toward +Z maps toward v0 in the texture.
                tv[s] = v - ce * dv;
            }
            var up = new Dunk98Vec3(0f, 1f, 0f);
            for (int s = 0; s < sides; s++)
            {
                int t = (s + 1) % sides;
                // Pick the winding that faces +Y so back-face culling keeps the cap.
                var ca = new Dunk98Vec3(cx, y, cz);
                double a0 = (s + 0.5) * 2d * Math.PI / sides;
                double a1 = (t + 0.5) * 2d * Math.PI / sides;
                var ta = new Dunk98Vec3(cx + (float)Math.Sin(a0) * r, y, cz + (float)Math.Cos(a0) * r);
                var tb = new Dunk98Vec3(cx + (float)Math.Sin(a1) * r, y, cz + (float)Math.Cos(a1) * r);
                // The sign of the cross product's y component decides the order. The vertices and
                // their texture coordinates are swapped together, so the mapping stays matched to
                // the positions.
                if (Dunk98Vec3.Dot(Dunk98Vec3.Cross(ta - ca, tb - ca), up) >= 0)
                    m.TriTex(c, vi[s], vi[t], tex, u, v, tu[s], tv[s], tu[t], tv[t], flags);
                else
                    m.TriTex(c, vi[t], vi[s], tex, u, v, tu[t], tv[t], tu[s], tv[s], flags);
            }
        }

        // An ammo crate with two bands and two rows of four cartridges on top.
        static Shooter98Mesh BuildShells(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // The textured crate runs from y 0 to 0.13, and the lid plate above it ends at 0.134,
            // where the cartridge bases start.
            m.BoxTex(-0.15f, 0f, -0.1f, 0.15f, 0.13f, 0.1f, t, 32, 0, 64, 8);
            m.Box(-0.105f, 0.13f, -0.075f, 0.105f, 0.134f, 0.075f, new[] { p.Wd(7) });
            for (int side = 0; side < 2; side++)
            {
                float sx = side == 0 ? -0.125f : 0.085f;
                // Each band is 0.04 wide and sticks out slightly past the crate (0.004 below it
                // and z ±0.103 against ±0.1), so it shows over the textured sides.
                m.Box(sx, -0.004f, -0.103f, sx + 0.04f, 0.134f, 0.103f, new[]
                    { p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4) });
            }
            // Cartridge centres are 0.05 apart in x and 0.072 in z. With a base radius of 0.0225
            // this leaves a 0.005 gap between neighbours in x.
            Cartridge(m, p, -0.075f, -0.036f);
            Cartridge(m, p, -0.025f, -0.036f);
            Cartridge(m, p, 0.025f, -0.036f);
            Cartridge(m, p, 0.075f, -0.036f);
            Cartridge(m, p, -0.075f, 0.036f);
            Cartridge(m, p, -0.025f, 0.036f);
            Cartridge(m, p, 0.025f, 0.036f);
            Cartridge(m, p, 0.075f, 0.036f);
            return m.Finish();
        }

        static void Cartridge(Shooter98Mesh m, FlawPalette p, float cx, float cz)
        {
            // Three stacked prisms make one cartridge: a base of radius 0.0225, a body of radius
            // 0.0205, and a ring of radius 0.0215 around the body. The ring is slightly wider than
            // the body so it shows around it.
            PartWayGunKit.PrismY(m, cx, cz, 0.134f, 0.15f, 0.0225f, 6, p.Ir(2), p.Ir(4), p.Ir(1));
            PartWayGunKit.PrismY(m, cx, cz, 0.15f, 0.215f, 0.0205f, 6, p.Bl(1), p.Bl(3), p.Bl(0));
            PartWayGunKit.PrismY(m, cx, cz, 0.178f, 0.188f, 0.0215f, 6, p.Bn(2), p.Bn(4), p.Bn(1));
        }

        // A bowl on three feet with two handles and a textured top.
        static Shooter98Mesh BuildEmbers(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            FlawMeshKit.Frustum(m, 0f, 0f, 0.035f, 0.17f, 0.1f, 0.14f, 8,
                p.Ir(3), p.Ir(5), p.Ir(4), p.Ir(6), false, false);
            FlawMeshKit.Frustum(m, 0f, 0f, 0.17f, 0.188f, 0.152f, 0.152f, 8,
                p.Wd(3), p.Wd(4), p.Wd(2), p.Wd(6), false, false);
            for (int i = 0; i < 3; i++)
            {
                // Starting a quarter step in puts the three feet at 30°, 150° and 270° around the
                // base, at radius 0.085.
                double a = (i + 0.25) * 2d * Math.PI / 3;
                float hx = (float)Math.Sin(a) * 0.085f;
                float hz = (float)Math.Cos(a) * 0.085f;
                m.Box(hx - 0.02f, 0f, hz - 0.02f, hx + 0.02f, 0.045f, hz + 0.02f, new[]
                    { p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(6), p.Ir(3), p.Ir(5) });
            }
            // The two handles mirror each other on the x axis, at the same height of 0.105 to
            // 0.13.
            m.Box(-0.186f, 0.105f, -0.014f, -0.138f, 0.13f, 0.014f, new[]
                { p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4) });
            m.Box(0.138f, 0.105f, -0.014f, 0.186f, 0.13f, 0.014f, new[]
                { p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4) });
            // The textured disc sits at y 0.176 with radius 0.136, inside the rim ring at radius
            // 0.152.
            TopDisc(m, t, 0f, 0f, 0.176f, 0.136f, 8, 16, 32, 32, 48, 4);
            return m.Finish();
        }

        // A flask; s scales it, the larger one for bigger health pickups.
        static Shooter98Mesh BuildFlask(FlawPalette p, float s)
        {
            // Every coordinate and radius is multiplied by s. With s = 1.4 the top at 0.312
            // becomes 0.4368, and the widest radius of 0.103 becomes 0.1442.
            var m = new Shooter98Mesh();
            PartWayGunKit.PrismY(m, 0f, 0f, 0f, 0.03f * s, 0.092f * s, 8, p.Bn(3), p.Bn(5), p.Bn(2));
            FlawMeshKit.Frustum(m, 0f, 0f, 0.03f * s, 0.13f * s, 0.092f * s, 0.1f * s, 8,
                p.Bn(1), p.Bn(3), p.Bn(2), p.Bn(5), false, false);
            FlawMeshKit.Frustum(m, 0f, 0f, 0.058f * s, 0.1f * s, 0.103f * s, 0.103f * s, 8,
                p.Bl(1), p.Bl(2), p.Bl(1), p.Bl(3), false, false);
            FlawMeshKit.Frustum(m, 0f, 0f, 0.13f * s, 0.2f * s, 0.1f * s, 0.032f * s, 8,
                p.Bn(2), p.Bn(4), p.Bn(0), p.Bn(5), true, false);
            PartWayGunKit.PrismY(m, 0f, 0f, 0.2f * s, 0.265f * s, 0.032f * s, 8, p.Bn(1), p.Bn(3), p.Bn(0));
            PartWayGunKit.PrismY(m, 0f, 0f, 0.265f * s, 0.3f * s, 0.038f * s, 8, p.Wd(2), p.Wd(4), p.Wd(1));
            PartWayGunKit.PrismY(m, 0f, 0f, 0.3f * s, 0.312f * s, 0.03f * s, 8, p.Bl(1), p.Bl(2), p.Bl(0));
            return m.Finish();
        }

        // Armour on a stand: waist, wider chest, collar plate and front strap,
        // with textured panels on the front.
        static Shooter98Mesh BuildArmour(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            // hx and hz set the stand's half width and its back edge. Its front edge is RackTop.
            float hx = 0.11f, hz = 0.09f;
            m.Box(-hx, 0f, -hz, hx, 0.05f, RackTop, new[] { p.Wd(3), p.Wd(3), p.Wd(1), p.Wd(6), p.Wd(3), p.Wd(4) });
            m.Box(-0.17f, 0.05f, -0.035f, 0.17f, 0.31f, 0.035f, new[] { p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(6), p.Ir(3), p.Ir(5) });
            m.Box(-0.205f, 0.31f, -0.04f, 0.205f, 0.5f, 0.04f, new[] { p.Ir(4), p.Ir(4), p.Ir(2), p.Ir(6), p.Ir(3), p.Ir(5) });
            // The collar plate sits at z 0.0405 to 0.041, just in front of the chest box face at
            // 0.04.
            m.Box(-0.05f, 0.455f, 0.0405f, 0.05f, 0.5005f, 0.041f, new[] { p.Ir(7) });
            m.Box(-0.022f, 0.05f, 0.035f, 0.022f, 0.31f, 0.062f, new[] { p.Ir(2), p.Ir(2), p.Ir(0), p.Ir(5), p.Ir(1), p.Ir(3) });
            // Textured fronts: two chest panels, a centre plate and a strip lower down.
            AddFront(m, t, -0.2f, -0.03f, 0.318f, 0.494f, 0, 0, 16, 16, 0.0411f);
            AddFront(m, t, 0.03f, 0.2f, 0.318f, 0.494f, 16, 0, 32, 16, 0.0411f);
            AddFront(m, t, -0.075f, 0.075f, 0.16f, 0.3f, 0, 16, 16, 32, 0.0366f, 0.0001f);
            AddFront(m, t, -0.16f, 0.16f, 0.08f, 0.08f + 0.048f, 32, 16, 64, 24, 0.0361f);
            return m.Finish();
        }

        static void AddFront(Shooter98Mesh m, int t, float x0, float x1, float y0, float y1,
            float u0, float v0, float u1, float v1, float z, float unused = 0f)
        {
            // a, b, c and d run top-right, top-left, bottom-left, bottom-right. u0 lands on the x1
            // edge, u1 on the x0 edge, and v0 along the top.
            int a = m.Vertex(x1, y1, z), b = m.Vertex(x0, y1, z), c = m.Vertex(x0, y0, z), d = m.Vertex(x1, y0, z);
            m.QuadTex(a, b, c, d, t, u0, v0, u1, v0, u1, v1, u0, v1, new Dunk98Vec3(0, 0, 1), 0, 0);
        }

        // A key standing on a base, its round bow faced with the sigil tile on both sides.
        static Shooter98Mesh BuildKey(FlawPalette p, Shooter98Texture atlas)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            m.Box(-0.1f, 0f, -0.07f, 0.1f, 0.06f, 0.07f, new[] { p.St(3), p.St(4), p.St(1), p.St(6), p.St(3), p.St(4) });
            m.Box(-0.075f, 0.06f, -0.045f, 0.075f, 0.075f, 0.045f, new[] { p.St(4), p.St(5), p.St(2), p.St(6), p.St(4), p.St(5) });
            // The shaft runs from the step's top at 0.075 up to 0.285, under the collar that spans
            // 0.266 to 0.292.
            m.Box(-0.016f, 0.075f, -0.016f, 0.016f, 0.285f, 0.016f, new[]
                { p.Ir(2), p.Ir(4), p.Ir(0), p.Ir(6), p.Ir(3), p.Ir(4) });
            // Two teeth off the shaft and a collar under the bow.
            m.Box(-0.016f, FlawPickupArt.RackTop, -0.016f, 0.066f, 0.12f, 0.016f, new[] { p.Ir(2), p.Ir(4), p.Ir(0), p.Ir(6), p.Ir(3), p.Ir(4) });
            m.Box(-0.016f, 0.134f, -0.016f, 0.05f, 0.156f, 0.016f, new[] { p.Ir(2), p.Ir(4), p.Ir(0), p.Ir(6), p.Ir(3), p.Ir(4) });
            m.Box(-0.032f, 0.266f, -0.032f, 0.032f, 0.292f, 0.032f, new[] { p.Ir(3), p.Ir(4), p.Ir(1), p.Ir(6), p.Ir(3), p.Ir(5) });
            var sigil = SigilTile(atlas);
            int st = m.AddTexture(sigil);
            // The two faces of the bow sit at z +0.014 and -0.014, centre y 0.395 and radius
            // 0.105. The bow's bottom at 0.29 meets the collar.
            FlawMeshKit.Disc(m, st, sigil, 0f, 0.395f, 0.105f, 0.014f, 12, true);
            FlawMeshKit.Disc(m, st, sigil, 0f, 0.395f, 0.105f, -0.014f, 12, false);
            var front = new int[12];
            var back = new int[12];
            for (int o = 0; o < 12; o++)
            {
                // Rim vertices start at 0°, straight up, and step every 30°. Each front and back
                // pair shares the same x and y.
                double a = o * 2 * Math.PI / 12;
                front[o] = m.Vertex((float)Math.Sin(a) * 0.105f, 0.395f + (float)Math.Cos(a) * 0.105f, 0.014f);
                back[o] = m.Vertex((float)Math.Sin(a) * 0.105f, 0.395f + (float)Math.Cos(a) * 0.105f, -0.014f);
            }
            for (int o = 0; o < 12; o++)
            {
                int n = (o + 1) % 12;
                double am = (o + 0.5) * 2 * Math.PI / 12;
                // Each side quad joins neighbouring front and back vertices. Its normal points out
                // at the mid-angle between them, and its colour alternates between Ir(2) and Ir(4)
                // around the ring.
                m.Quad(front[o], front[n], back[n], back[o],
                    (o & 1) == 0 ? p.Ir(2) : p.Ir(4), new Dunk98Vec3((float)Math.Sin(am), (float)Math.Cos(am), 0f), 0);
            }
            return m.Finish();
        }

        // The 16x16 tile at (0, 16) of the atlas, copied into its own texture.
        static Shooter98Texture SigilTile(Shooter98Texture atlas)
        {
            var tile = new Shooter98Texture(16, 16, 255);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++) tile.Set(x, y, atlas.Get(x, 16 + y));
            tile.RefreshKey();
            return tile;
        }

        // A textured rack block between z0 and z1, three bands across it and an end cap at each end.
        static Shooter98Mesh BuildRack(FlawPalette p, Shooter98Texture atlas, float z0, float z1)
        {
            var m = new Shooter98Mesh();
            int t = m.AddTexture(atlas);
            m.BoxTex(-0.14f, 0f, z0, 0.14f, FlawPickupArt.RackTop, z1, t, 32, 8, 64, 16);
            float len = z1 - z0;
            // Three bands, spaced evenly over this rack's length.
            for (int i = 0; i < 3; i++)
            {
                // The bands sit at 16%, 50% and 84% of the length. For slot 0 (z -0.26 to 0.38,
                // length 0.64) that puts them at about -0.158, 0.06 and 0.278.
                float z = z0 + len * (0.16f + 0.34f * i);
                // Each band is 0.044 deep and stands 0.005 proud of the block on each side, 0.004
                // below it and 0.004 above it.
                m.Box(-0.145f, -0.004f, z - 0.022f, 0.145f, FlawPickupArt.RackTop + 0.004f, z + 0.022f,
                    new[] { p.Ir(3), p.Ir(3), p.Ir(1), p.Ir(5), p.Ir(3), p.Ir(4) });
            }
            // Each cap sits 0.0005 outside its end of the block so it does not share a plane with
            // the block's end face.
            AddRackEnd(m, t, z1 + 0.0005f, true);
            AddRackEnd(m, t, z0 - 0.0005f, false);
            return m.Finish();
        }

        // A textured end cap facing +Z (front) or -Z.
        static void AddRackEnd(Shooter98Mesh m, int t, float z, bool front)
        {
            float hx = 0.062f, y0 = 0f, y1 = FlawPickupArt.RackTop;
            // For the back cap the x values are swapped so the quad winds toward -Z. The cap is
            // 0.124 wide, narrower than the block's 0.28.
            int a = m.Vertex(front ? hx : -hx, y1, z), b = m.Vertex(front ? -hx : hx, y1, z),
                c = m.Vertex(front ? -hx : hx, y0, z), d = m.Vertex(front ? hx : -hx, y0, z);
            m.QuadTex(a, b, c, d, t, 0f, 18, 16, 18, 16, 30, 0f, 30,
                new Dunk98Vec3(0f, 0f, front ? 1f : -1f), 0, 0);
        }

        /// <summary>
        /// Indexed by weapon slot, to match the three racks built in the constructor. GunLift is
        /// the gun's height above the pickup and GunShift its distance along the facing, both used
        /// only by Draw.
        /// </summary>
        static readonly float[] GunLift = { 0.202f, 0.172f, 0.16f };
        static readonly float[] GunShift = { -0.06f, -0.12f, -0.12f };
    }
}
