/*
 * Builds a fixed set of low-poly prop meshes and their pixel textures once, when a CoreLevelProps
 * is constructed from a palette. Each texture comes from rows of characters turned into colours,
 * through the palette's legend in T or, for the screen, through a local legend of fire shades.
 * Each Build method creates a Shooter98Mesh, registers the textures it needs, adds vertices,
 * quads, triangles, boxes and strips, and calls Finish. The constructor fills pal and legend
 * first, then the texture fields, then the meshes, because each stage reads the one before.
 * Callers pick a finished mesh by CorePropKind through Get or read the public fields directly.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Low-poly level props built from solid-colour faces and small
    /// pixel-row textures: car, barrel, lattice pylon, traffic light,
    /// road barrier and console kiosk.
    /// </summary>
    public enum CorePropKind { Car, Barrel, Pylon, TrafficLight, Barrier, Console }

    /// <summary>
    /// Holds one finished mesh per prop kind plus the textures they use; all fields are assigned in
    /// the constructor and never reassigned afterwards.
    /// </summary>
    public sealed class CoreLevelProps
    {
        /// <summary>
        /// Finished meshes, one per CorePropKind value; Get maps the enum onto these fields.
        /// </summary>
        public readonly Shooter98Mesh Car, Barrel, Pylon, TrafficLight, Barrier, Console;
        /// <summary>
        /// Textures built from the row tables below; each mesh builder passes the ones it uses to
        /// AddTexture, so they must be assigned before the Build calls run.
        /// </summary>
        public readonly Shooter98Texture CarSideTex, CarWindowTex, CarTopTex, BarrelTex,
                                         BarrierTex, SignalTex, ScreenTex, PanelTex;

        /// <summary>
        /// Sits 0.02 below the top of the barrel built by BuildBarrel, whose top ring and cap are
        /// at y 0.88.
        /// </summary>
        public const float BarrelFireY = 0.86f;
        /// <summary>
        /// Height of the car body's top face and of the cabin base; BuildCar also uses it as the x
        /// of the cabin's two +x base corners, so changing it moves all three together.
        /// </summary>
        public const float CarFireY = 0.8f;

        /// <summary>
        /// Supplies solid face colours and the screen's local legend; it must be set before
        /// BuildScreen runs.
        /// </summary>
        readonly CorePalette pal;
        /// <summary>
        /// Character-to-colour legend taken from the palette once and shared by every T call.
        /// </summary>
        readonly Shooter98PixelLegend legend;

        public CoreLevelProps(CorePalette palette)
        {
            // pal and legend are assigned first because T and BuildScreen read them.
            pal = palette;
            legend = palette.Legend();
            // The second argument is the texel width each table is fitted to; it matches the u
            // range its mesh maps, e.g. 64 for the car sides, whose quads run u 0 to 64.
            CarSideTex = T(CarSideRows, 64);
            CarWindowTex = T(CarWindowRows, 32);
            CarTopTex = T(CarTopRows, 16);
            BarrelTex = T(BarrelRows, 64);
            BarrierTex = T(BarrierRows, 64);
            SignalTex = T(SignalRows, 16);
            ScreenTex = BuildScreen();
            PanelTex = T(PanelRows, 32);
            // Meshes come after every texture field is set; a builder run earlier would hand a
            // null field to AddTexture.
            Car = BuildCar();
            Barrel = BuildBarrel();
            Pylon = BuildPylon();
            TrafficLight = BuildTrafficLight();
            Barrier = BuildBarrier();
            Console = BuildConsole();
        }

        /// <summary>
        /// Returns the prebuilt mesh itself, so every caller gets the same instance; any value not
        /// matched by the first five cases, including integers cast out of range, falls to default
        /// and yields the console.
        /// </summary>
        public Shooter98Mesh Get(CorePropKind kind)
        {
            switch (kind)
            {
                case CorePropKind.Car: return Car;
                case CorePropKind.Barrel: return Barrel;
                case CorePropKind.Pylon: return Pylon;
                case CorePropKind.TrafficLight: return TrafficLight;
                case CorePropKind.Barrier: return Barrier;
                default: return Console;
            }
        }

        /// Emblem half mirrored into a 32² screen texture, with dim
        /// scanlines drawn over the black cells of every fourth row.
        Shooter98Texture BuildScreen()
        {
            // A local legend rather than the palette's: a black background plus six fire shades,
            // which are the only characters SmallEmblemHalf uses.
            var map = new Shooter98PixelLegend()
                .Map('.', pal.Black).Map('[', pal.Fire[0]).Map('(', pal.Fire[1])
                .Map('*', pal.Fire[2]).Map('+', pal.Fire[3])
                .Map('^', pal.Fire[4]).Map('~', pal.Fire[5]);
            // MirrorHalf receives the 16-wide half, and the loop below reads the result as 32
            // columns.
            Shooter98Texture tex = Shooter98Texture.FromRows(
                CorePalette.MirrorHalf(SmallEmblemHalf, 16), map);
            // Starts at row 2 and steps by 4, so rows 2, 6, ..., 30 (eight rows) get scanlines;
            // only cells still black are recoloured, which leaves the emblem's lit pixels whole.
            // The bounds assume a 32×32 texture.
            for (int y = 2; y < 32; y += 4)
                for (int x = 0; x < 32; x++)
                    if (tex.Get(x, y) == pal.Black) tex.Set(x, y, pal.HudShadow);
            return tex;
        }

        /// Low-poly car: a textured lower body, a cabin with window
        /// glass on all four slopes and a flat roof, a sloped tail deck
        /// and wheel boxes on both sides.
        Shooter98Mesh BuildCar()
        {
            Shooter98Mesh m = new Shooter98Mesh();
            // The indices returned here are what the QuadTex calls below refer to.
            int sideTex = m.AddTexture(CarSideTex);
            int winTex = m.AddTexture(CarWindowTex);
            int topTex = m.AddTexture(CarTopTex);
            int[] o = new int[8]; // index bits: +x (1), top (2), +z (4)
            // Example: vi 5 is binary 101, so x is +0.85, y is the low 0.22 and z is +2.05, the
            // bottom corner at +x, +z.
            for (int vi = 0; vi < 8; vi++)
                o[vi] = m.Vertex(((vi & 1) != 0 ? 0.85f : (-0.85f)),
                                 ((vi & 2) != 0 ? CarFireY : 0.22f),
                                 ((vi & 4) != 0 ? 2.05f : (-2.05f)));

            // UV pairs follow the vertex order in texel units: o[3] (+x, top, -z) gets u 64, o[7]
            // at +z gets u 0, and v runs from 0 at the top to 16 at the bottom, the height of
            // CarSideRows. The -x side also puts u 0 at its +z corner, so the artwork runs the
            // same way along z on both sides.
            m.QuadTex(o[3], o[7], o[5], o[1], sideTex, 64f, 0f, 0f, 0f, 0f,
                16f, 64f, 16f, new Dunk98Vec3(1, 0, 0), 0, 0);   // +x side
            m.QuadTex(o[6], o[2], o[0], o[4], sideTex, 0f, 0f, 64f, 0f, 64f,
                16f, 0f, 16f, new Dunk98Vec3(-1, 0, 0), 0, 0);   // -x side
            // The body top maps the whole 16×32 top texture, with v 0 at the +z edge and v 32 at
            // the -z edge.
            m.QuadTex(o[6], o[7], o[3], o[2], topTex, 0f, 0f, 16f, 0f, 16f,
                32f, 0f, 32f, new Dunk98Vec3(0, 1, 0), 0, 0);
            // The +z and -z ends are untextured and use two different palette shades.
            m.Quad(o[7], o[6], o[4], o[5], pal.R(4),
                new Dunk98Vec3(0, 0, 1), 0);
            m.Quad(o[2], o[3], o[1], o[0], pal.R(5),
                new Dunk98Vec3(0, 0, -1), 0);

            // cabin: window glass on the four slopes up to the roof
            int f = m.Vertex(-0.8f, CarFireY, -1.05f);
            // Cabin base corners f to i lie on the body top at y CarFireY between z -1.05 and
            // 0.85; the roof j to q sits at y 1.28 and is narrower (x ±0.66, z -0.72 to 0.4),
            // which gives each window its slope.
            int g = m.Vertex(CarFireY, CarFireY, -1.05f);
            int h = m.Vertex(CarFireY, CarFireY, 0.85f);
            int i = m.Vertex(-0.8f, CarFireY, 0.85f);
            int j = m.Vertex(-0.66f, 1.28f, -0.72f);
            int k = m.Vertex(0.66f, 1.28f, -0.72f);
            int l = m.Vertex(0.66f, 1.28f, 0.4f);
            int q = m.Vertex(-0.66f, 1.28f, 0.4f);
            // Each window quad maps the full 32×8 window texture. The 0.3 upward tilt of the side
            // normals matches the side slope: x moves in 0.14 (0.8 to 0.66) over a rise of 0.48,
            // about 0.29.
            m.QuadTex(k, l, h, g, winTex, 0f, 0f, 32f, 0f, 32f,
                8f, 0f, 8f, new Dunk98Vec3(1f, 0.3f, 0f), 0, 0);
            m.QuadTex(q, j, f, i, winTex, 0f, 0f, 32f, 0f, 32f,
                8f, 0f, 8f, new Dunk98Vec3(-1f, 0.3f, 0f), 0, 0);
            m.QuadTex(l, q, i, h, winTex, 0f, 0f, 32f, 0f, 32f,
                8f, 0f, 8f, new Dunk98Vec3(0f, 0.6f, 1f), 0, 0);
            m.QuadTex(j, k, g, f, winTex, 0f, 0f, 32f, 0f, 32f,
                8f, 0f, 8f, new Dunk98Vec3(0f, 0.6f, -1f), 0, 0);
            // flat roof
            m.Quad(q, l, k, j, pal.S(2), new Dunk98Vec3(0, 1, 0), 0);

            // sloped tail deck
            int cb = m.Vertex(-0.78f, 0.81f, 2f);
            // The deck's rear edge at z 2, y 0.81 sits just above the body top at CarFireY (0.8);
            // its front edge rises to y 1.02 to 1.1 at z 1.05 to 1.08, 0.2 behind the cabin's base
            // edge at z 0.85.
            int cc = m.Vertex(0.78f, 0.81f, 2f);
            int ce = m.Vertex(0.7f, 1.1f, 1.05f);
            int cf = m.Vertex(-0.82f, 1.02f, 1.08f);
            // Only rows 0 to 8 of the top texture are used: v is 8 at the cabin end and 0 at the
            // rear edge.
            m.QuadTex(cf, ce, cc, cb, topTex, 0f, 8f, 16f, 8f, 16f,
                0f, 0f, 0f, new Dunk98Vec3(0, 1, 0.3f), 1, 0);

            // wheels: a box on each side at the front and rear axle
            foreach (float zc in new float[] { -1.45f, 1.35f })
            {
                // zc is the axle centre; each wheel box is 0.6 long in z and 0.42 tall from the
                // ground, and spans x 0.7 to 0.88, poking 0.03 past the body side at 0.85.
                m.Box(0.7f, 0f, zc - 0.3f, 0.88f, 0.42f, zc + 0.3f,
                    new byte[] { pal.G(4), pal.G(6), pal.G(3),
                                 pal.S(5), pal.G(5), pal.G(5) });
                m.Box(-0.88f, 0f, zc - 0.3f, -0.7f, 0.42f, zc + 0.3f,
                    new byte[] { pal.G(6), pal.G(4), pal.G(3),
                                 pal.S(5), pal.G(5), pal.G(5) });
            }

            return m.Finish();
        }

        /// Barrel: an 8-sided textured cylinder with a flat top cap.
        Shooter98Mesh BuildBarrel()
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int stripeTex = m.AddTexture(BarrelTex);
            // n sets both the ring vertex count and the cap fan; with 8 faces of 8 texels each,
            // the sides use the 64-texel width exactly once.
            int n = 8;
            int[] bot = new int[n], top = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Steps of 45°; sin goes to x and cos to z, so vertex 0 lies on +z at radius 0.3.
                double a = i * 2.0 * Math.PI / n;
                bot[i] = m.Vertex((float)Math.Sin(a) * 0.3f, 0f,
                                  (float)Math.Cos(a) * 0.3f);
                top[i] = m.Vertex((float)Math.Sin(a) * 0.3f,
                    0.88f, (float)Math.Cos(a) * 0.3f);
            }
            for (int i = 0; i < n; i++)
            {
                // ni wraps the last face back to vertex 0 so the ring closes.
                int ni = (i + 1) % n;
                // am is the angle halfway between the face's two edges, so the normal points
                // straight out through the face centre.
                double am = (i + 0.5) * 2.0 * Math.PI / n;
                // Face i covers u from 8i to 8i + 8, e.g. face 7 takes 56 to 64; the modulo only
                // matters when n is above 8, where the texture then repeats.
                float ua = (i * 8f) % 64f;
                float ub = ua + 8f;
                m.QuadTex(top[i], top[ni], bot[ni], bot[i], stripeTex, ua, 0f,
                    ub, 0f, ub, 32f, ua, 32f,
                    new Dunk98Vec3((float)Math.Sin(am), 0, (float)Math.Cos(am)),
                    0, 0);
            }
            // Fan from top[0]: for n 8 it adds triangles (0,1,2) through (0,6,7), six in all,
            // covering the convex octagon. No bottom cap is built.
            for (int i = 1; i + 1 < n; i++)
                m.TriFacing(top[0], top[i], top[i + 1], pal.S(4),
                    new Dunk98Vec3(0, 1, 0), 0);
            return m.Finish();
        }

        /// Lattice pylon: a tapering four-sided truss of strips up to
        /// y 8, a mast on top, two cross arms and four hanging strips.
        Shooter98Mesh BuildPylon()
        {
            Shooter98Mesh m = new Shooter98Mesh();
            byte steel = pal.G(4);
            byte shade = pal.G(6);
            byte accent = pal.R(4);
            // Section boundaries of the truss; 8 is also the height passed to Corner, where the
            // taper reaches its top half-width.
            float[] levels = { 0f, 2.4f, 4.4f, 6.3f, 8f };
            for (int face = 0; face < 4; face++)
                for (int i = 0; i + 1 < levels.Length; i++)
                {
                    // Each face draws only its side-0 leg; side 0 of each face is the same point
                    // as side 1 of the next face, so each of the four legs is drawn once.
                    Dunk98Vec3 lo0 = Corner(face, 0, levels[i], 0.95f, 0.3f, 8f);
                    Dunk98Vec3 lo1 = Corner(face, 1, levels[i], 0.95f, 0.3f, 8f);
                    Dunk98Vec3 hi0 = Corner(face, 0, levels[i + 1], 0.95f, 0.3f, 8f);
                    Dunk98Vec3 hi1 = Corner(face, 1, levels[i + 1], 0.95f, 0.3f, 8f);
                    // The two diagonals cross each section as an X; the one from lo0 is steel on
                    // even sections and accent on odd ones. hi0 to hi1 is the horizontal at each
                    // section's top, so none is drawn at ground level.
                    Strip(m, lo0, hi1, 0.06f, (i & 1) == 0 ? steel : accent);
                    Strip(m, lo1, hi0, 0.06f, shade);
                    Strip(m, hi0, hi1, 0.08f, steel);
                    Strip(m, lo0, hi0, 0.12f, shade);
                }

            // mast and cross arms
            m.Box(-0.15f, 8f, -0.15f, 0.15f, 10f, 0.15f,
                new byte[] { steel, shade, steel, shade, steel, shade });
            // The mast stands from y 8 to 10 on top of the truss; the lower arm is 4.8 wide and
            // the upper one 3.2.
            m.Box(-2.4f, 8.6f, -0.1f, 2.4f, 8.82f, 0.1f,
                new byte[] { steel, steel, pal.G(3), shade, steel, shade });
            m.Box(-1.6f, 9.5f, -0.1f, 1.6f, 9.7f, 0.1f,
                new byte[] { steel, steel, pal.G(3), shade, steel, shade });

            // strips hanging from the arm ends
            float[] hangX = { -2.3f, 2.3f, -1.5f, 1.5f };
            // Each strip hangs 0.7 below an arm's underside (y 8.6 or 9.5), 0.1 inside that arm's
            // end.
            float[] hangY = { 8.6f, 8.6f, 9.5f, 9.5f };
            // These strips are vertical, so Strip uses its fallback: for x 2.3, z 0 the rule (-z,
            // 0, x) gives a width along z.
            for (int i = 0; i < hangX.Length; i++)
                Strip(m, new Dunk98Vec3(hangX[i], hangY[i], 0f),
                    new Dunk98Vec3(hangX[i], hangY[i] - 0.7f, 0f), 0.1f, pal.C(3));
            return m.Finish();
        }

        /// <summary>
        /// Returns corner side (0 or 1) of truss face f at height y. The half-width h goes linearly
        /// from baseHalf at y 0 to topHalf at y = fireY; with 0.95, 0.3 and 8, y 4.4 gives 0.95 −
        /// 0.65 × 0.55 ≈ 0.59. Faces 0 to 3 face +z, +x, -z and -x. Above fireY the width keeps
        /// shrinking, and fireY must be nonzero.
        /// </summary>
        static Dunk98Vec3 Corner(int f, int side, float y,
                                    float baseHalf, float topHalf, float fireY)
        {
            float h = baseHalf + (topHalf - baseHalf) * (y / fireY);
            float s = side == 0 ? -1f : 1f;
            switch (f)
            {
                case 0: return new Dunk98Vec3(-s * h, y, h);
                case 1: return new Dunk98Vec3(h, y, s * h);
                case 2: return new Dunk98Vec3(s * h, y, -h);
                default: return new Dunk98Vec3(-h, y, -s * h);
            }
        }

        /// A flat strip from p0 to p1 with the given width, spread
        /// sideways to the direction of travel.
        static void Strip(Shooter98Mesh m, Dunk98Vec3 p0, Dunk98Vec3 p1,
                          float width, byte color)
        {
            // d is the unit direction of travel; w is d × up, whose length is the sine of d's
            // angle from vertical.
            Dunk98Vec3 d = (p1 - p0).Normalized();
            Dunk98Vec3 w = Dunk98Vec3.Cross(d, new Dunk98Vec3(0, 1, 0));
            // Below 0.2 the strip is within about 11.5° of vertical, so w is taken tangent to the
            // circle around the y axis: (x, 0, z) × up = (-z, 0, x). A pylon leg in the lowest
            // section moves in 0.195 on x and z over a rise of 2.4, a sine of about 0.11, so it
            // takes this branch.
            if (w.Length() < 0.2f)
            {
                w = Dunk98Vec3.Cross(new Dunk98Vec3(p0.X, 0, p0.Z),
                                        new Dunk98Vec3(0, 1, 0));
                // A point on the y axis has no radial direction, so x is used.
                if (w.Length() < 0.0001f) w = new Dunk98Vec3(1, 0, 0);
            }
            // Scaling to half the width puts the strip's edges width/2 either side of the line
            // from p0 to p1.
            w = w.Normalized() * (width * 0.5f);
            // Corners go p0−w, p0+w, p1+w, p1−w, so the quad winds round its edge without crossing
            // itself.
            int a = m.Vertex(p0.X - w.X, p0.Y - w.Y, p0.Z - w.Z);
            int b = m.Vertex(p0.X + w.X, p0.Y + w.Y, p0.Z + w.Z);
            int c = m.Vertex(p1.X + w.X, p1.Y + w.Y, p1.Z + w.Z);
            int e = m.Vertex(p1.X - w.X, p1.Y - w.Y, p1.Z - w.Z);
            // The normal is perpendicular to both the run and the width direction.
            Dunk98Vec3 n = Dunk98Vec3.Cross(d, w);
            m.Quad(a, b, c, e, color, n, 1);
        }

        /// Traffic light: a base block, a tall six-sided post, a
        /// horizontal arm with a signal head whose front and back faces
        /// carry the signal texture, and a thin brace strip.
        Shooter98Mesh BuildTrafficLight()
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int signalTex = m.AddTexture(SignalTex);
            // base block
            m.Box(-0.16f, 0f, -0.16f, 0.16f, 0.35f, 0.16f,
                new byte[] { pal.C(3), pal.C(5), pal.C(2),
                             pal.C(6), pal.C(4), pal.C(5) });
            // post
            m.Prism(0f, 0f, 0.35f, 4.6f, 0.07f, 6,
                pal.G(4), pal.G(5), pal.G(3), true);
            // arm
            m.Box(-2.5f, 4.4f, -0.05f, 0f, 4.52f, 0.05f,
                new byte[] { pal.G(4), pal.G(5), pal.G(3),
                             pal.G(6), pal.G(4), pal.G(5) });
            // signal head housing
            m.Box(-2.4f, 3.4f, -0.12f, -2.08f, 4.38f, 0.12f,
                new byte[] { pal.S(1), pal.S(2), pal.S(0),
                             pal.S(3), pal.S(1), pal.S(1) });

            // signal faces, front (+z) and back (-z)
            int ftR = m.Vertex(-2.08f, 4.38f, 0.124f);
            // The faces sit at z ±0.124, 0.004 outside the housing's faces at ±0.12, so they do
            // not share a plane with them; they cover the housing's full x −2.4 to −2.08 and y 3.4
            // to 4.38.
            int ftL = m.Vertex(-2.4f, 4.38f, 0.124f);
            int fbL = m.Vertex(-2.4f, 3.4f, 0.124f);
            int fbR = m.Vertex(-2.08f, 3.4f, 0.124f);
            // The front maps the full 16×32 texture, with u 0 at x −2.4 and v 0 at the top.
            m.QuadTex(ftL, ftR, fbR, fbL, signalTex, 0f, 0f, 16f, 0f, 16f,
                32f, 0f, 32f, new Dunk98Vec3(0, 0, 1), 0, 0);
            int btL = m.Vertex(-2.4f, 4.38f, -0.124f);
            int btR = m.Vertex(-2.08f, 4.38f, -0.124f);
            int bbR = m.Vertex(-2.08f, 3.4f, -0.124f);
            int bbL = m.Vertex(-2.4f, 3.4f, -0.124f);
            // The back lists its corners in reverse x order, with u 0 at x −2.08, which is the
            // left edge seen from −z, so the signal reads unmirrored from behind.
            m.QuadTex(btR, btL, bbL, bbR, signalTex, 0f, 0f, 16f, 0f, 16f,
                32f, 0f, 32f, new Dunk98Vec3(0, 0, -1), 0, 0);

            // brace
            Strip(m, new Dunk98Vec3(-1.2f, 4.4f, 0f),
                new Dunk98Vec3(-1.05f, 3.3f, 0.05f), 0.03f, pal.S(5));
            // The brace is nearly vertical (0.16 sideways over a drop of 1.1, a sine of about
            // 0.14), so Strip's fallback gives it a width along z.
            return m.Finish();
        }

        /// Concrete barrier: a jersey-style cross-section extruded along
        /// x from -1 to 1, textured along the profile length, with flat
        /// end caps.
        Shooter98Mesh BuildBarrier()
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int barTex = m.AddTexture(BarrierTex);

            // Profile points as (z, y), walked from the +z foot up the +z face, across the
            // 0.2-wide top at y 0.8 and down the −z face; points 2 and 5 are the knees at y 0.26.
            // The first and last points are both at y 0 and no face joins them, so the underside
            // stays open.
            float[] bz = { 0.3f, 0.3f, 0.12f, 0.1f, -0.1f, -0.12f, -0.3f, -0.3f };
            float[] by = { 0f, 0.08f, 0.26f, 0.8f, 0.8f, 0.26f, 0.08f, 0f };
            int n = bz.Length;
            int[] left = new int[n];
            int[] right = new int[n];
            float[] v = new float[n];
            // run accumulates arc length along the profile: segments of 0.08, 0.255, 0.540 and
            // 0.2, then the same in reverse, 1.95 in total.
            float run = 0f;
            for (int i = 0; i < n; i++)
            {
                left[i] = m.Vertex(-1f, by[i], bz[i]);
                right[i] = m.Vertex(1f, by[i], bz[i]);
                if (i > 0)
                {
                    float dz = bz[i] - bz[i - 1];
                    float dy = by[i] - by[i - 1];
                    run += (float)Math.Sqrt(dz * dz + dy * dy);
                }
                v[i] = run;
            }
            // texture v follows the profile length, scaled to 32 texels
            for (int i = 0; i < n; i++)
                v[i] = v[i] / run * 32f;

            // After scaling, v is about 0, 1.31, 5.49, 14.36, 17.64, 26.51, 30.69 and 32, so each
            // face gets a share of the 32 texture rows in proportion to its length; run must be
            // nonzero.
            for (int i = 0; i + 1 < n; i++)
            {
                // The normal points from (y 0.3, z 0) on the centre line toward the segment's
                // midpoint and is not normalised here.
                float zc = (bz[i] + bz[i + 1]) * 0.5f;
                float yc = (by[i] + by[i + 1]) * 0.5f;
                Dunk98Vec3 nr = new Dunk98Vec3(0, yc - 0.3f, zc);
                // u runs from 0 at x −1 to 64 at x 1, the full texture width; the corners go left
                // and right at point i+1, then right and left at point i.
                m.QuadTex(left[i + 1], right[i + 1], right[i], left[i], barTex,
                    0f, v[i + 1], 64f, v[i + 1], 64f, v[i], 0f, v[i],
                    nr, 0, 0);
            }
            // Each end cap is a fan of n - 2 triangles from profile point 2, the +z knee, which
            // sees the whole concave profile; a fan from point 0 would reach past the sloped face.
            for (int i = 1; i + 1 < n; i++)
            {
                // With the modulo, i from 1 to 6 yields triangles (2,3,4), (2,4,5), (2,5,6),
                // (2,6,7), (2,7,0) and (2,0,1); the two caps differ only in side and shade.
                m.TriFacing(right[2], right[(i + 2) % n], right[(i + 3) % n], pal.C(4),
                    new Dunk98Vec3(1, 0, 0), 0);
                m.TriFacing(left[2], left[(i + 2) % n], left[(i + 3) % n], pal.C(5),
                    new Dunk98Vec3(-1, 0, 0), 0);
            }
            return m.Finish();
        }

        /// Console kiosk: a textured cabinet on a skirt, a slanted top
        /// with the screen texture laid just above its front slope, a
        /// lip band under the screen and a small LED block.
        Shooter98Mesh BuildConsole()
        {
            Shooter98Mesh m = new Shooter98Mesh();
            int panelTex = m.AddTexture(PanelTex);
            int screenTex = m.AddTexture(ScreenTex);

            // cabinet
            m.BoxTex(-0.5f, 0f, -0.3f, 0.5f, 1.1f, 0.3f,
                panelTex, 0f, 0f, 32f, 32f, 0);
            // The skirt is 0.04 wider than the cabinet on every side and 0.08 tall.
            m.Box(-0.54f, 0f, -0.34f, 0.54f, 0.08f, 0.34f, // grey skirt
                new byte[] { pal.S(2), pal.S(3), pal.S(1),
                             pal.S(4), pal.S(2), pal.S(3) });

            // f0 and f1 are the cabinet's front top edge, f2 and f3 the top of the front slope at
            // y 1.62, z −0.12, f4 and f5 the back of the flat top, and f6 and f7 the cabinet's
            // back top edge.
            int f0 = m.Vertex(-0.5f, 1.1f, 0.3f);
            int f1 = m.Vertex(0.5f, 1.1f, 0.3f);
            int f2 = m.Vertex(-0.5f, 1.62f, -0.12f);
            int f3 = m.Vertex(0.5f, 1.62f, -0.12f);
            int f4 = m.Vertex(-0.5f, 1.62f, -0.3f);
            int f5 = m.Vertex(0.5f, 1.62f, -0.3f);
            int f6 = m.Vertex(-0.5f, 1.1f, -0.3f);
            int f7 = m.Vertex(0.5f, 1.1f, -0.3f);
            // open is perpendicular to the front slope: the slope runs (0, 0.52, −0.42) from f0 to
            // f2, and 0.52 × 0.42 − 0.42 × 0.52 = 0.
            Dunk98Vec3 open = new Dunk98Vec3(0, 0.42f, 0.52f);
            m.Quad(f2, f3, f1, f0, pal.G(4), open, 0); // front slope
            m.Quad(f4, f5, f3, f2, pal.G(3), new Dunk98Vec3(0, 1, 0), 0);
            m.Quad(f5, f4, f6, f7, pal.G(5), new Dunk98Vec3(0, 0, -1), 0);
            m.Quad(f3, f5, f7, f1, pal.G(4), new Dunk98Vec3(1, 0, 0), 0);
            m.Quad(f4, f2, f0, f6, pal.G(5), new Dunk98Vec3(-1, 0, 0), 0);

            // screen, offset slightly off the slope along its normal
            Dunk98Vec3 na = open.Normalized();
            // na is about (0, 0.63, 0.78), so the 0.006 offset lifts each corner by about 0.004 in
            // y and 0.005 in z, keeping the screen out of the slope's plane.
            const float os = 0.006f;
            // The screen spans x ±0.42, leaving 0.08 of slope on each side; before the offset its
            // corners at (y 1.56, z −0.07) and (y 1.16, z 0.25) lie on the slope plane to within
            // 0.001.
            float sx = 0.42000002f;
            int v0 = m.Vertex(-sx + na.X * os, 1.56f + na.Y * os, -0.07f + na.Z * os);
            int v1 = m.Vertex(sx + na.X * os, 1.56f + na.Y * os, -0.07f + na.Z * os);
            int v2 = m.Vertex(sx + na.X * os, 1.16f + na.Y * os, 0.25f + na.Z * os);
            int v3 = m.Vertex(-sx + na.X * os, 1.16f + na.Y * os, 0.25f + na.Z * os);
            // The full 32×32 screen texture is mapped with v 0 at the upper edge.
            m.QuadTex(v0, v1, v2, v3, screenTex, 0f, 0f, 32f, 0f, 32f, 32f, 0f, 32f,
                open, 4, 0);
            // lip band under the screen
            m.Box(-0.42f, 0.92f, 0.3f, 0.42f, 0.98f, 0.52f,
                new byte[] { pal.G(3), pal.G(4), pal.G(2),
                             pal.G(6), pal.G(3), pal.G(5) });
            // LED
            m.Box(0.3f, 1.62f, -0.26f, 0.4f, 1.72f, -0.16f,
                new byte[] { pal.Fire[3], pal.Fire[3], pal.Fire[4],
                             pal.Fire[3], pal.Fire[3], pal.Fire[3] });
            // The LED box sits on the flat top between z −0.3 and −0.12, and the lip band juts
            // 0.22 out of the front face, below the slope's base at y 1.1.
            return m.Finish();
        }

        /// <summary>
        /// Fits the rows to width with CorePalette.Fit and converts them with the palette legend;
        /// every table except the screen emblem goes through here.
        /// </summary>
        Shooter98Texture T(string[] rows, int width)
        {
            return Shooter98Texture.FromRows(
                CorePalette.Fit(rows, width), legend);
        }

        /// <summary>
        /// 16 rows of 64, matching the side quads' u range 0 to 64 and v range 0 to 16.
        /// </summary>
        static readonly string[] CarSideRows = new string[]
        {
"pppppppppppppppppppppppppppppppppppppppppppppppppppppppppppppppp",
"SSTSSSSRSSSSTSSSSSSSSSSSqSSSSSSTSSSSSSSSSSSSSSSSqSSSSSSSSSSTSSSS",
"STTSSSSSSSCDSSSSSTTSSSSSqSSSSDCCSSSSSSSSTSSSSSSSqSSSSSSSSSSSSSSS",
"SSSSTTSSSCDDCSSSSSSSSSSSqSSSSCDDDCSSSSSSSSSSSSSSqSSSTTSSSSSSSSSSS",
"TSSSSSSSSSCDSSSSSSSSSSSSqSSSSSCDCSSSSSSSSSSSSSSSqSSSSSSSSSSSSSSST",
"TTTTTTTTTTTTTTTTTTTTTTTTqTTTTTTTTTTTTTTTTTTTTTTTqTTTTTTTTTTTTTTTT",
"TUTTTTTTTTTTTTTTTTTTTTTTqTTJJTTTTTTTTTTTTTTTTTTTqTTJJTTTTTTTTTTUT",
"UUUUUUpppppppppppUUUUUUUqUUUUUUUUUUUUUUUUUUUUUUUqUUUpppppppppppUU",
"UUUUUppqqqqqqqqqppUUUUUUqUUUUUoUUUUUUUUUUUUUUUUUqUUppqqqqqqqqqppU",
"VUUUppqrrrrrrrrrqppUUUUUqUUUUUUUUUUUUoUUUUUUUUUUqUppqrrrrrrrrrqpp",
"VVUppqrrsssssssrrqppVVVVqVVVVVVVVVVVVVVVVVVVVVVVqppqrrsssssssrrqp",
"VVVpqrrsstttttssrrqpVVVVqVVVVVVVVVVVVVVVVVVVVVVVqpqrrsstttttssrrq",
"WVWpqrsstttttttssrqpWWVWqWWWWVWWWWWWWWWWWVWWWWWWqpqrsstttttttssrq",
"WWWpqrsttttttttttrqpWWWWqWWWWWWWWWWWWWWWWWWWWWWWqpqrsttttttttttsr",
"XWXpqrsttttttttttrqpXWXWqXWXWXWXWXWXWXWXWXWXWXWXqpqrsttttttttttsr",
"XXXpqrsttttttttttrqpXXXXXXXXXXXXXXXXXXXXXXXXXXXXXpqrsttttttttttsr"
        };

        /// <summary>
        /// 16 wide and 32 rows, matching the body top's UV range; the tail deck reuses rows 0 to 8.
        /// </summary>
        static readonly string[] CarTopRows = new string[]
        {
"TTTTTTTTTTTTTTTT",
"TqqrqqqVqqqqrqqT",
"TqrrqqUVVqqqqrqT",
"TqqqqUUTVqqDDqqT",
"TqqrqqVVqqDCCDqT",
"TrqqqqqqqqqDDqqT",
"TqqqqrqqqqqqqqrT",
"TqqVqqqqrqqqUqqT",
"UppppppppppppppU",
"TqrqqqqqrqqqqrqT",
"TqqqUVqqqqqqqqqT",
"TqqUVVUqqqrqqqqT",
"TrqqVqqqqqqqVqqT",
"TqqqqqqrqqqqUVqT",
"TqqrqqqqqqqqqqqT",
"TqqqqqqqqrqqqqrT",
"TqVqqqrqqqqqqqqT",
"TqVVqqqqqqqUqqqT",
"TqqqqqqqqqqVVqqT",
"TrqqqqqrqqqqqqqT",
"TqqqqUqqqqqqqrqT",
"TqqqUVVqqqrqqqqT",
"TqqqqVqqqqqqqqqT",
"TqrqqqqqqqqqVqqT",
"UppppppppppppppU",
"TqqqqrqqqqqqqqqT",
"TqqDDqqqqqUVqqqT",
"TqDCCDqqqqVVqrqT",
"TqqDDqqrqqqqqqqT",
"TrqqqqqqqqqqqqqT",
"TqqqqqqVqqqrqqqT",
"TTTTTTTTTTTTTTTT"
        };

        /// <summary>
        /// 32 by 8, mapped whole onto each of the four cabin windows.
        /// </summary>
        static readonly string[] CarWindowRows = new string[]
        {
"TTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTT",
"TttttttttttttttTTtttttttttttttIT",
"TttsttttttttttsTTtttttttttttHItT",
"TtssstttttttttsTTttttttsttttttUT",
"TtttssttttttttsTTtttttssstttttUT",
"TttttttttsstttsTTtttttttsstttttU",
"UttttttttttttttUUttttttttttttttU",
"UUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUU"
        };

        /// <summary>
        /// 64 by 32; each of the eight barrel faces takes an 8-texel band across all 32 rows.
        /// </summary>
        static readonly string[] BarrelRows = new string[]
        {
"TTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTT",
"RSSSRSSSSSRSSSSSRSSSRSSSSSRSSSSRSSSSRSSSSSRSSSSSRSSSRSSSSSRSSSSS",
"SSSSSSSTSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSTSSSSSSSS",
"UUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUU",
"SSSSRSSSSSSSSSSSSSSSRSSSSSSSSSSSSSSSRSSSSSSSSSSSSSSSRSSSSSSSSSSS",
"SSSSSSSSSTSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSTSSSSSS",
"vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv",
"vwwvvvvvwwvvvvvvwwvvvvvvwwvvTTvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvv",
"wwvvvvvwwvvvvvvwwvvvvvvwwvvvTUvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvw",
"wvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvww",
"vvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwvvvvvvwwv",
"xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx",
"SSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSSSSSSSSS",
"SSSRSSSSSSSSSSSSSSSSSSSSRSSSSSSSSSSSSSSSSSSSSSSSRSSSSSSSSSSSSSSS",
"SSSSSSSSSSTTSSSSSSSSSSSSSSSSSSSTTSSSSSSSSSSSSSSSSSSSSSSSTTSSSSSS",
"SSSSSSSSSSTUSSSSSSSSSSSSSSSSSSSTUSSSSSSSSSSSSSSSSSSSSSSSTUSSSSSS",
"UUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUU",
"SSSSSSSSSSSUSSSSSSSSSSSSSSSSSSSSSSSUSSSSSSSSSSSSSSSSSSSSSSSUSSSS",
"SSSSSRSSSSSUSSSSSSSSSSSSRSSSSSSSSSSUSSSSSSSSSSSRSSSSSSSSSSSUSSSS",
"SSSSSSSSSSSVSSSSSSSSSSSSSSSSSSSSSSSVSSSSSSSSSSSSSSSSSSSSSSSVSSSS",
"TSSSSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSSSSSSSTSSSSSSSSSSSSSSSSSSSSST",
"TTSSSSSSSSSSSSSSSSTTSSSSSSSSSSSSSSSSSSSSTTSSSSSSSSSSSSSSSSSSSSTT",
"TTTSSSSSSSSSSSSSSTTTSSSSSSSSSSSSSSSSSSSTTTSSSSSSSSSSSSSSSSSSSTTT",
"UUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUU",
"TTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTT",
"TTTTUTTTTTTTTTTTTTTTUTTTTTTTTTTTTTTTUTTTTTTTTTTTTTTTUTTTTTTTTTTT",
"UTTTTTTTTUUTTTTTTTTTTTTTTUUTTTTTTTTTTTTTUUTTTTTTTTTTTTTUUTTTTTTT",
"UUUTTTTUUUUUTTTTTUUUUUTTUUUUUTTTTTUUUUUTTUUUUUTTTTTUUUUUTTUUUUUT",
"VUUUUUUUVVUUUUUUUUVVUUUUUUUVVUUUUUUUUVVUUUUUUUVVUUUUUUUUVVUUUUUU",
"VVVVUVVVVVVVVUVVVVVVVVUVVVVVVVVVUVVVVVVVVVUVVVVVVVVUVVVVVVVVUVVV",
"VVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVV",
"WWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWW"
        };

        /// <summary>
        /// 32 rows laid along the barrier profile by scaled arc length, so the first row sits at
        /// the +z foot and the last at the −z foot.
        /// </summary>
        static readonly string[] BarrierRows = new string[]
        {
"ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff",
"eeeeeeeeeeeeeefeeeeeeeeeeeeeeeeeeeeeefeeeeeeeeeeeeeeeeeeeeeeeeee",
"dddddddddddddddddddedddddddddddddddddddddddddddddddedddddddddddd",
"dddddedddddddddddddddddddddddddedddddddddddddddddddddddddddeddddd",
"ccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc",
"cccbcccccccdcccccccccccccccbccccccccccccccdcccccccccccccbccccccc",
"cccccccccccccccccccccdcccccccccccccccccccccccccccbcccccccccccccc",
"BBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvv",
"BBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvB",
"BBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBB",
"BBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBB",
"BBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBB",
"CCCwwwwwwwwCCCCCCCCwwwwwwwwCCCCCCCCwwwwwwwwCCCCCCCCwwwwwwwwCCCCC",
"bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb",
"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa",
"bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb",
"CCCwwwwwwwwCCCCCCCCwwwwwwwwCCCCCCCCwwwwwwwwCCCCCCCCwwwwwwwwCCCCC",
"BBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBB",
"BBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBB",
"BBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBB",
"BBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvB",
"BBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvvBBBBBBBBvvvvvvvv",
"cccccccccccccccccccccdcccccccccccccccccccccccccccbcccccccccccccc",
"cccbcccccccdcccccccccccccccbccccccccccccccdcccccccccccccbccccccc",
"cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc",
"dddddedddddddddddddddddddddddddedddddddddddddddddddddddddddddddd",
"ddddddddddddddddddedddddddddddddddddddddddddddddddedddddddddddd",
"eeeeeeeeeeeeeefeeeeeeeeeeeeeeeeeeeeeefeeeeeeeeeeeeeeeeeeeeeeeeee",
"eeeeffeeeeeeeeeeeeeeeeffeeeeeeeeeeeeeeeeeeeeffeeeeeeeeeeeeeeeeee",
"ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff",
"ggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggg",
"hhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhh"
        };

        /// <summary>
        /// 16 by 32, mapped whole onto both faces of the signal head.
        /// </summary>
        static readonly string[] SignalRows = new string[]
        {
"pppppppppppppppp",
"pqqqqqqqqqqqqqqp",
"pqqqqrrrrrrqqqqp",
"pqqqrDDEEDDrqqqp",
"pqqrDEEFEEEDrqqp",
"pqqrDEFEtEEDrqqp",
"pqqrDEEtEEEDrqqp",
"pqqqrDDtDDDrqqqp",
"pqqqqrrrrrrqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqrrrrrrqqqqp",
"pqqqrxxyyxxrqqqp",
"pqqrxyyzyyyxrqqp",
"pqqrxyzyyyyxrqqp",
"pqqrxyyyyyyxrqqp",
"pqqqrxxxxxxrqqqp",
"pqqqqrrrrrrqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqrrrrrrqqqqp",
"pqqqrsssssstrqqp",
"pqqrsttttttssrqp",
"pqqrstttttttsrqp",
"pqqrsttttttssrqp",
"pqqqrsssssssrqqp",
"pqqqqrrrrrrqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqqqqqqqqqqqp",
"pqqqqqqqqqqqqqqp",
"pppppppppppppppp"
        };

        /// <summary>
        /// 32 by 32, passed to BoxTex with the range 0 to 32 on both axes.
        /// </summary>
        static readonly string[] PanelRows = new string[]
        {
"GGGGGGGGGGGGGGGGGGGGGGGGGGGGGGGG",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHGHHHHHHHHHHHHHHHHHHHHHHHHHHGHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHHMMMMMMMMMMMMMMMMMMMMMMMMHHHJ",
"GHHHIIIIIIIIIIIIIIIIIIIIIIIIHHHJ",
"GHHHMMMMMMMMMMMMMMMMMMMMMMMMHHHJ",
"GHHHIIIIIIIIIIIIIIIIIIIIIIIIHHHJ",
"GHHHMMMMMMMMMMMMMMMMMMMMMMMMHHHJ",
"GHHHIIIIIIIIIIIIIIIIIIIIIIIIHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHppppppHHppppppHHppppppHHHHHHJ",
"GHHp+?+?pHHp?vvv?pHHpAAAApHHHHHJ",
"GHHp?+?+pHHpvvvvvpHHpAAAApHHHHHJ",
"GHHppppppHHppppppHHppppppHHHHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHHKKKKKKKKKKKKKKKKKKKKKKKKHHHJ",
"GHHHKLLLLLLLLLLLLLLLLLLLLLLKHHHJ",
"GHHHKLMMMMMMMMMMMMMMMMMMMMLKHHHJ",
"GHHHKLLLLLLLLLLLLLLLLLLLLLLKHHHJ",
"GHHHKKKKKKKKKKKKKKKKKKKKKKKKHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHGHHHHHHHHHHHHHHHHHHHHHHHHHHGHJ",
"GHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHJ",
"GHHHHHHHHHHHHHHHHHHHHHHvvppvvppJ",
"GHHHHHHHHHHHHHHHHHHHHHHvppvvppvJ",
"GHHHHHHHHHHHHHHHHHHHHHHppvvppvvJ",
"GJJJJJJJJJJJJJJJJJJJJJJpvvppvvpJ",
"JJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJ"
        };

        /// <summary>
        /// Left half of the screen emblem, 16 wide and 32 rows, using only the characters in
        /// BuildScreen's local legend; MirrorHalf widens it to 32.
        /// </summary>
        public static readonly string[] SmallEmblemHalf = new string[]
        {
"................",
"................",
"......^.........",
"......*.....^...",
"......*.....*...",
".....[[[...[[[..",
"....((((((((((((",
"...(************",
"..(*(**+****+***",
"..(*************",
"..[[[[[[[[[[[[[[",
"..[.............",
"+[[....^^^^^^...",
"+[[....^^~~^^...",
"+[[....^^^^^^...",
"..[.............",
"..[[[[[[[[[[[[[[",
"..(**(**********",
"..(**(**[[[[[[[[",
"..(**(**[+++++++",
"..(**(**[.......",
"..(**(**[+++++++",
"..(**(**[.......",
"..(**(**[+++++++",
"...(*(**[[[[[[[[",
"....(***********",
".....(**********",
"......++++++++++",
"................",
"................",
"................",
"................"
        };
    }
}
