/*
 * Paints a shaded, day/night-lit globe and its overlays into a packed 32-bit pixel array, one
 * frame per Render call, and answers hit-tests against the last frame painted. Render copies the
 * camera into shared projection fields and plays the reveal intro. It refreshes the per-pixel
 * sphere cache only when size, radius, centre or tilt change, then paints the sphere and layers
 * stars, satellite, halos, web arcs, cables, marching lines, seat lights, flagships and timed
 * effects in that order, each layer overwriting earlier ones where it draws. DrawSphere fills the
 * territory and dayArea arrays that later layers and MarketAt read, revRow clips every Put, and
 * DrawEffects prunes the FranchiseGlobeEffects queues and may end the finale, which Render turns
 * into a camera hold. MarketAt, IsOnCall, TryGetCallTexel and TryProject all report on the most
 * recent Render.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Draws the franchise globe onto a 32-bit pixel buffer (index = y*width + x).
    /// Reads FranchiseOverviewState via FranchiseGlobeFrame.
    /// Stateful across frames: per-pixel sphere and territory caches and the
    /// effect queues held by FranchiseGlobeEffects.
    /// </summary>
    public sealed class FranchiseGlobeRenderer
    {
        /// <summary>
        /// Multiplying degrees by this gives radians; dividing radians by it, as Render and
        /// PrepareSphereCache do, gives degrees.
        /// </summary>
        const double D2R = Math.PI / 180.0;

        // ---------------- palette (32-bit, R in the low byte) ----------------
        static uint C(int r, int g, int b)
        {
            // Packs an opaque colour with alpha 0xFF in the top byte, blue in bits 16-23, green in
            // 8-15 and red in the low byte; for example C(255, 214, 90) is 0xFF5AD6FF. Channels
            // are not masked, so a value outside 0..255 would spill into the neighbouring channel.
            // The uint constant ORed with ints widens to long, so the cast back to uint is
            // unchecked to avoid an overflow check when an argument is negative.
            return unchecked((uint)(0xFF000000 | (b << 16) | (g << 8) | r));
        }

        /// <summary>
        /// Six sea shades from darkest to lightest; DrawSphere clamps its sea tag to 0..5 and its
        /// closed-market checkerboard tag to 0..3 before indexing.
        /// </summary>
        static readonly uint[] Sea = new uint[] {
            C(0, 1, 6), C(0, 3, 16), C(1, 6, 28), C(2, 10, 42), C(4, 15, 58), C(8, 22, 76) };

        // land shades, dark to light
        static readonly uint[] LandShade = new uint[] {
            C(4, 10, 12), C(8, 20, 22), C(12, 32, 32), C(17, 44, 42),
            C(23, 57, 52), C(30, 70, 61), C(40, 86, 72) };

        // light colours per row, blended dull -> full by factors [0, .45, .75, 1]
        static readonly uint[][] LightNight = BuildLights(new int[] { 210, 160, 64, 255, 214, 104, 255, 246, 196 },
            new int[] { 128, 100, 62, 156, 126, 80, 178, 152, 106 });
        /// <summary>
        /// Both light tables come from BuildLights: the outer index is the colour row that
        /// DrawLights keeps per pixel in duty, the inner index 1..3 is the brightness level, and
        /// slot 0 of each row stays zero and is never picked because the level is clamped to at
        /// least 1. Each argument array holds three RGB triples, the first for level 1 and the last
        /// for level 3.
        /// </summary>
        static readonly uint[][] LightDay = BuildLights(new int[] { 236, 192, 64, 255, 220, 92, 255, 244, 168 },
            new int[] { 150, 124, 70, 170, 144, 86, 190, 166, 110 });

        // rivals (catalog chain order)
        static readonly uint[] RivalNight = BuildRivalColors(1.0);
        /// <summary>
        /// RivalDay scales each catalog chain colour by 0.85 while RivalNight keeps it exactly;
        /// both follow catalog chain order, and DrawLights indexes them with the stored rivalChain
        /// value minus one.
        /// </summary>
        static readonly uint[] RivalDay = BuildRivalColors(0.85);
        static readonly uint Arc = C(120, 142, 214);
        static readonly uint ArcDark = C(52, 62, 104);
        static readonly uint HeadOfficeLine = C(176, 150, 226);
        static readonly uint White = C(255, 255, 255);
        static readonly uint Black = C(0, 0, 0);
        /// <summary>
        /// Scan colours the bright centre row of the opening scan band and the sweeping reveal
        /// line; ScanDark fills the rest of the band.
        /// </summary>
        static readonly uint Scan = C(37, 224, 37);
        static readonly uint ScanDark = C(6, 40, 6);
        static readonly uint Hop = C(200, 170, 90);
        static readonly uint Gold2Ring = C(255, 236, 150);
        static readonly uint Gold3Ring = C(170, 140, 70);
        /// <summary>
        /// Four star levels; a star's base level 0..2 plus or minus one twinkle step is clamped
        /// into this range.
        /// </summary>
        static readonly uint[] Star = new uint[] { C(40, 40, 56), C(84, 84, 104),
            C(150, 150, 176), C(225, 225, 245) };
        static readonly uint Midnight1 = C(200, 220, 255);
        static readonly uint Midnight2 = C(90, 110, 170);
        static readonly uint EmberNight = C(92, 58, 28);
        static readonly uint EmberDay = C(142, 104, 56);
        static readonly uint Hop2 = C(70, 210, 96);
        static readonly uint Hop3 = C(150, 255, 160);
        static readonly uint EmptyNight = C(26, 52, 66);
        static readonly uint EmptyDay = C(40, 74, 88);
        static readonly uint[] HaloNight = new uint[] { C(58, 40, 14), C(96, 66, 22) };
        static readonly uint[] HaloDay = new uint[] { C(52, 58, 30), C(86, 80, 34) };
        static readonly uint[] Web = new uint[] { C(70, 62, 34), C(130, 108, 52), C(205, 168, 82) };
        static readonly uint WebDark = C(34, 34, 26);
        static readonly uint Cable = C(150, 220, 255);
        static readonly uint Cable2 = C(220, 246, 255);
        static readonly uint CdColor = C(160, 230, 255);
        static readonly uint AtmosphereDay = C(40, 96, 156);
        static readonly uint AtmosphereNight = C(14, 30, 62);
        static readonly uint[] Cloud = new uint[] { C(24, 30, 40), C(52, 62, 72), C(86, 100, 108) };
        static readonly uint Gold = C(255, 214, 90);
        static readonly uint Gold2 = C(200, 150, 40);
        // satellite
        static readonly uint SatelliteGrey = C(196, 196, 196);
        static readonly uint SatelliteDark = C(120, 120, 120);
        static readonly uint SatelliteRed = C(224, 28, 28);
        static readonly uint SatelliteBlue = C(48, 88, 224);
        static readonly uint SatellitePale = C(150, 170, 230);

        /// <summary>
        /// Static initialisers run in textual order, so this array can read White, Gold2Ring,
        /// CdColor and RivalNight only because they are declared above it. Indexing RivalNight[2]
        /// means static initialisation throws if the catalog lists fewer than three chains. The
        /// finale picks an entry with (int)(random * 6.0), matching the six slots.
        /// </summary>
        static readonly uint[] SparkColors = new uint[] { White, Gold2Ring, RivalNight[0],
            RivalNight[1], RivalNight[2], CdColor };

        /// <summary>
        /// RingX[r] and RingY[r] hold matching dx/dy offsets of every integer cell whose distance
        /// from the origin rounds to r, for r from 1 to 9; slot 0 stays empty, so a ring of radius
        /// 0 draws nothing and a radius above 9 would index past the table.
        /// </summary>
        static readonly int[][] RingX = new int[10][];
        static readonly int[][] RingY = new int[10][];

        // Bayer 4x4 ordered-dither thresholds
        static readonly double[] Bayer = new double[16];

        // fixed screen-space light vector
        static readonly double LightX, LightY, LightZ;
        // reference camera orientation (satellite orbit)
        static readonly double RefCosYaw = Math.Cos(new FranchiseGlobeCamera().Yaw);
        /// <summary>
        /// The satellite orbit is turned by the yaw and tilt of a default-constructed camera rather
        /// than the live one, so its path stays fixed on the globe and turns with it when the view
        /// yaws or tilts. Each of the four fields constructs its own camera instance.
        /// </summary>
        static readonly double RefSinYaw = Math.Sin(new FranchiseGlobeCamera().Yaw);
        static readonly double RefCosTilt = Math.Cos(new FranchiseGlobeCamera().Tilt);
        static readonly double RefSinTilt = Math.Sin(new FranchiseGlobeCamera().Tilt);

        /// <summary>
        /// Inside this class the constant only shifts the second cable's travelling pulses by 0.13
        /// of a cycle.
        /// </summary>
        public const double DuskBand = 0.13;

        /// <summary>
        /// Runs once before first use, after the field initialisers, and fills the ring tables, the
        /// Bayer thresholds and the normalised light vector.
        /// </summary>
        static FranchiseGlobeRenderer()
        {
            var rings = new List<int>[10];
            var rings2 = new List<int>[10];
            for (int r = 0; r < 10; r++) { rings[r] = new List<int>(); rings2[r] = new List<int>(); }
            for (int dx = -9; dx <= 9; dx++)
                for (int dy = -9; dy <= 9; dy++)
                {
                    // Distance is rounded half up, so (1, 1) at 1.414 lands on ring 1, (1, 2) at
                    // 2.236 on ring 2 and (3, 4) on ring 5; scanning -9..9 covers ring 9
                    // completely because any cell closer than 9.5 has both offsets within 9.
                    int r = (int)Math.Floor(Math.Sqrt(dx * dx + dy * dy) + 0.5);
                    if (r < 1 || r > 9) continue;
                    rings[r].Add(dx);
                    rings2[r].Add(dy);
                }
            for (int r = 0; r < 10; r++)
            {
                RingX[r] = rings[r].ToArray();
                RingY[r] = rings2[r].ToArray();
            }
            int[] pat = new int[] { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
            // Each threshold is (rank + 0.5) / 16, so rank 0 gives 0.03125 and rank 15 gives
            // 0.96875; a pixel is painted when the threshold at (y & 3, x & 3) is below the wanted
            // coverage, so coverage 0.5 paints exactly eight cells of every 4x4 block.
            for (int i = 0; i < 16; i++) Bayer[i] = (pat[i] + 0.5) / 16.0;
            double m = -0.55, d = 0.40, e = 0.60;
            double f = Math.Sqrt(m * m + d * d + e * e);
            // The length of (-0.55, 0.40, 0.60) is about 0.907, giving roughly (-0.606, 0.441,
            // 0.662): light from the upper left and in front of the globe in screen space, where
            // positive y is up and positive z faces the viewer.
            LightX = m / f; LightY = d / f; LightZ = e / f;
        }

        /// <summary>
        /// Halves round up: 2.5 gives 3 and -2.5 gives -2. Palette blends, rival shades, spark
        /// heights and the star count all go through it.
        /// </summary>
        static int Round(double v)
        {
            // JS Math.round
            return (int)Math.Floor(v + 0.5);
        }
        // ---------------- public API ----------------

        public static void SunVector(double sunLongitude, out double x, out double y, out double z)
        {
            // The sun direction is a unit vector in the equatorial plane: longitude 0 gives (0, 0,
            // 1) and longitude 90 gives (1, 0, 0).
            double a = sunLongitude * D2R;
            x = Math.Sin(a);
            y = 0.0;
            z = Math.Cos(a);
        }

        public static bool IsNightAt(FranchiseGlobeVector point, double sunLongitude)
        {
            // Points exactly on the terminator count as night, matching the dot <= 0 test
            // DrawSphere uses for its day/night split.
            return SunDot(point, sunLongitude) <= 0.0;
        }

        public static double SunDot(FranchiseGlobeVector point, double sunLongitude)
        {
            double x, y, z;
            SunVector(sunLongitude, out x, out y, out z);
            // For a unit-length point this is the cosine of its angle from the sub-solar point:
            // positive on the day side, negative on the night side.
            return point.X * x + point.Y * y + point.Z * z;
        }

        static uint[][] BuildLights(int[] full, int[] dull)
        {
            // Row f blends each colour from dull to full by factors[f], so row 0 is entirely dull
            // and row 3 entirely full. Example, red of level 1 in LightNight row 1: 128 + (210 -
            // 128) * 0.45 = 164.9, rounded to 165.
            double[] factors = new double[] { 0.0, 0.45, 0.75, 1.0 };
            var result = new uint[4][];
            for (int f = 0; f < 4; f++)
            {
                result[f] = new uint[4];
                for (int c = 0; c < 3; c++)
                {
                    int r = Round(dull[c * 3] + (full[c * 3] - dull[c * 3]) * factors[f]);
                    int g = Round(dull[c * 3 + 1] + (full[c * 3 + 1] - dull[c * 3 + 1]) * factors[f]);
                    int b = Round(dull[c * 3 + 2] + (full[c * 3 + 2] - dull[c * 3 + 2]) * factors[f]);
                    result[f][c + 1] = C(r, g, b);
                }
            }
            return result;
        }

        static uint[] BuildRivalColors(double factor)
        {
            // Runs during static initialisation, reading the catalog chain list once; the
            // resulting arrays have one colour per chain in catalog order.
            IReadOnlyList<FranchiseWorldChainDefinition> chains = FranchiseWorldCatalog.Chains;
            var result = new uint[chains.Count];
            for (int i = 0; i < chains.Count; i++)
            {
                var c = chains[i].Color;
                // With factor 1 the catalog colour is taken unchanged, skipping the rounding;
                // otherwise each channel is scaled and rounded, so 200 becomes 170 at 0.85.
                result[i] = factor == 1.0
                    ? C(c.r, c.g, c.b)
                    : C(Round(c.r * factor), Round(c.g * factor), Round(c.b * factor));
            }
            return result;
        }

        // ---------------- instance state ----------------

        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Resize replaces this array whenever the size changes, so a reference taken before a
        /// resize keeps pointing at the old buffer.
        /// </summary>
        public uint[] Pixels { get; private set; }
        /// <summary>
        /// Counts owned seats that took the normal lit path in the last DrawLights; set to 0 on the
        /// reveal frames that return early.
        /// </summary>
        public int LightsDrawn { get; private set; }
        /// <summary>
        /// Sum of the effect-pixel counts from the satellite, cables, lights and effects passes of
        /// the last Render.
        /// </summary>
        public int EffectPixels { get; private set; }

        readonly FranchiseGlobeGeometry geometry;
        /// <summary>
        /// Recomputed in every Render as the dot of each camera-rotated facet normal with the light
        /// vector, and looked up as band * 36 + ten-degree longitude sector. Render writes one
        /// entry per geometry facet normal, so the geometry must supply no more than 648.
        /// </summary>
        readonly double[] facetLight;            // 18 bands x 36 facets
        /// <summary>
        /// Refreshed at the start of each Render from the open flag of each market's region.
        /// </summary>
        readonly bool[] marketOpen;
        // ── draw scratch (reused per frame, no per-frame allocations) ─────────
        readonly int[] blockStamp;             // seat -> generation when claimed
        int blockGeneration;
        /// <summary>
        /// One slot per market, filled by DrawFlagshipsAndSites with the screen position of each
        /// plantable flagship site and read back by MarketAt.
        /// </summary>
        readonly int[] siteX, siteY, siteMarket;
        int siteCount;
        /// <summary>
        /// Rewritten for every pixel in each DrawSphere pass; stars, halos and MarketAt read it
        /// afterwards.
        /// </summary>
        short[] territory;                       // per pixel: market index, -1 sea, -2 off
        double[] cacheLatitude;                  // precomputed per pixel on a projection change
        double[] cacheLongitude0;                // lon0 = atan2(x, qz)
        double[] cacheQy;                        // pitched q (per pixel)
        double[] cacheQz;
        byte[] cacheKind;                        // 0 empty, 1 atmosphere, 2 sphere
        int[] cacheMaskRow;                      // latitude*720 (land bit lookup)
        int[] cacheGridRow;                      // latitude*360 (territory lookup)
        int[] cacheFacetRow;                     // band*36 (light lookup)
        int[] cacheCloudRow;                     // latitude*360 (cloud mask lookup)
        /// <summary>
        /// NaN never equals any radius, so the first PrepareSphereCache after construction or a
        /// resize always rebuilds.
        /// </summary>
        double cacheRadius = double.NaN;
        double cacheCenterX, cacheCenterY, cacheTilt;
        /// <summary>
        /// Camera yaw in degrees reduced to [0, 360), subtracted from the cached longitudes each
        /// frame.
        /// </summary>
        double yawDegrees;                       // reduced camera yaw
        /// <summary>
        /// Written by DrawSphere for sphere pixels only; halos, lights and flagships treat value 0
        /// as night when choosing colours.
        /// </summary>
        byte[] dayArea;                          // 0 night, 1 dusk, 2 day (per pixel)
        /// <summary>
        /// lightCount, lightFlags and rivalChain are zero between frames: DrawLights fills them
        /// only at pixels it lists in touched and zeroes those same pixels after painting.
        /// </summary>
        byte[] lightCount;                       // light bucket per lit pixel (0 = none)
        byte[] lightFlags;                       // bit0 rival, bit1 white, bit2 selected,
                                                 // bit3 powercut, bit4 vacant, bit5 evening
        byte[] rivalChain;
        /// <summary>
        /// Set to 3 on a pixel's first touch each frame instead of being cleared afterwards; when
        /// several seats share a pixel the lowest row wins.
        /// </summary>
        byte[] duty;                             // light colour row (3 = default)
        /// <summary>
        /// Pixel indexes collected by DrawLights in the order seats are visited.
        /// </summary>
        int[] touched;
        int touchedCount;
        // cached per-draw projection context
        double cx, cy, radius, cyw, syw, ct, st;
        /// <summary>
        /// Last pixel row any pass may write; height + 1 means no limit, and during the reveal
        /// sweep rows below it are left black.
        /// </summary>
        int revRow;
        /// <summary>
        /// Star positions, base brightness, twinkle phase and twinkle period, regenerated by
        /// Resize.
        /// </summary>
        int[] starX = Array.Empty<int>(), starY = Array.Empty<int>(), starB = Array.Empty<int>();
        int[] starPhase = Array.Empty<int>(), starPeriod = Array.Empty<int>();
        /// <summary>
        /// Set by Render and cleared by Resize; while false, MarketAt and TryProject report
        /// nothing.
        /// </summary>
        bool hasFrame;
        /// <summary>
        /// Call pip position and facing from the last DrawEffects, used by IsOnCall and
        /// TryGetCallTexel.
        /// </summary>
        bool callOnScreen, callFront;
        int callX, callY;
        /// <summary>
        /// Set when the finale wheel completes and left set until ConsumeFinaleEnded clears it.
        /// </summary>
        bool finaleEndedThisFrame;

        /// <summary>
        /// Per-market and per-seat scratch is sized once from the geometry here, while per-pixel
        /// buffers come from Resize.
        /// </summary>
        public FranchiseGlobeRenderer(FranchiseGlobeGeometry geometry, int width, int height)
        {
            if (geometry == null) throw new ArgumentNullException("geometry");
            this.geometry = geometry;
            facetLight = new double[36 * 18];
            marketOpen = new bool[geometry.Markets.Length];
            blockStamp = new int[geometry.TotalSeats];
            siteX = new int[geometry.Markets.Length];
            siteY = new int[geometry.Markets.Length];
            siteMarket = new int[geometry.Markets.Length];
            touched = new int[geometry.TotalSeats + 8];
            Resize(width, height);
        }

        public FranchiseGlobeGeometry Geometry { get { return geometry; } }

        public void Resize(int width, int height)
        {
            // Sizes below 8 are raised to 8, and a call with the current size returns without
            // reallocating. Otherwise every per-pixel buffer is replaced and the sphere cache is
            // invalidated through cacheRadius; the cache arrays themselves are reallocated later
            // by PrepareSphereCache because their length no longer matches.
            width = Math.Max(8, width);
            height = Math.Max(8, height);
            if (width == Width && height == Height && Pixels != null) return;
            Width = width;
            Height = height;
            int size = width * height;
            Pixels = new uint[size];
            territory = new short[size];
            cacheRadius = double.NaN;
            dayArea = new byte[size];
            lightCount = new byte[size];
            lightFlags = new byte[size];
            rivalChain = new byte[size];
            duty = new byte[size];
            // MarketAt and TryProject report nothing until the next Render fills the new buffers.
            hasFrame = false;

            // stars scale with area: count = round(w*h / 520), fixed seed
            var rng = new FranchiseGlobeRandom(4242);
            // Example: 640 x 360 = 230400 pixels, / 520 = 443.08, so 443 stars. The fixed seed and
            // the fixed order of Next calls per star (brightness, x, y, phase, period) give the
            // same field for the same size; reordering the calls changes it.
            int count = Round(width * height / 520.0);
            starX = new int[count]; starY = new int[count]; starB = new int[count];
            starPhase = new int[count]; starPeriod = new int[count];
            for (int i = 0; i < count; i++)
            {
                double bright = rng.Next();
                starX[i] = (int)(rng.Next() * width);
                starY[i] = (int)(rng.Next() * height);
                // Brightness draws below 0.6 give level 0, below 0.9 level 1, and the rest level
                // 2, leaving room for one twinkle step up to the top entry of Star.
                starB[i] = bright < 0.6 ? 0 : bright < 0.9 ? 1 : 2;
                starPhase[i] = (int)(rng.Next() * 97);
                starPeriod[i] = 5 + (int)(rng.Next() * 9);
            }
        }

        // ---------------- primitives (project/visible/put/putRing) ----------------

        void Project(FranchiseGlobeVector v, out double sx, out double sy, out double vz)
        {
            // Rotates the world vector about the vertical axis by the yaw, then about the
            // horizontal screen axis by the tilt, and scales by the radius around the centre;
            // screen y grows downward, so yt is subtracted. With zero yaw and tilt, (0, 0, 1)
            // gives vz = 1 at (cx, cy), the disc centre. vz > 0 means the point faces the viewer.
            double xw = v.X * cyw + v.Z * syw;
            double zw = -v.X * syw + v.Z * cyw;
            double yt = v.Y * ct - zw * st;
            vz = v.Y * st + zw * ct;
            sx = cx + xw * radius;
            sy = cy - yt * radius;
        }

        bool Visible(FranchiseGlobeVector v, out double sx, out double sy, out double vz)
        {
            double xw = v.X * cyw + v.Z * syw;
            double zw = -v.X * syw + v.Z * cyw;
            double yt = v.Y * ct - zw * st;
            vz = v.Y * st + zw * ct;
            sx = cx + xw * radius;
            sy = cy - yt * radius;
            // True for points on the front half (vz >= 0) and for points behind the globe whose
            // projection falls outside the unit disc, such as arcs or the satellite passing beyond
            // the rim; only points hidden behind the disc are rejected. Callers that want
            // front-only drawing also test vz.
            return vz >= 0.0 || (xw * xw + yt * yt) >= 1.0;
        }

        void Put(double x, double y, uint color)
        {
            // Coordinates are truncated toward zero, so any x in (-1, 1) lands in column 0. Writes
            // off the buffer or below revRow are dropped without error.
            int px = (int)x, py = (int)y;
            if (px < 0 || py < 0 || px >= Width || py >= Height || py > revRow) return;
            Pixels[py * Width + px] = color;
        }

        void PutRing(double x, double y, int r, uint color)
        {
            // r must lie in 0..9; callers keep it there with Math.Min caps, so births reach radius
            // 3, flips 4, call rings 7 and the CD and expanding rings 9.
            int[] xs = RingX[r], ys = RingY[r];
            for (int i = 0; i < xs.Length; i++) Put(x + xs[i], y + ys[i], color);
        }

        // ---------------- the render ----------------

        public void Render(FranchiseGlobeFrame frame, FranchiseGlobeCamera camera,
            FranchiseGlobeEffects fx, double now)
        {
            int width = Width, height = Height;
            uint[] P = Pixels;
            var markets = geometry.Markets;
            int n = markets.Length;

            // The camera is copied into the shared projection fields before anything projects; the
            // query methods keep using these values until the next Render.
            radius = camera.Radius;
            cx = camera.CenterX; cy = camera.CenterY;
            cyw = Math.Cos(camera.Yaw); syw = Math.Sin(camera.Yaw);
            ct = Math.Cos(camera.Tilt); st = Math.Sin(camera.Tilt);
            double deg = camera.Yaw / D2R / 360.0;
            // Example: a yaw of -pi/2 gives deg = -0.25, floor -1, so yawDegrees = 0.75 * 360 =
            // 270.
            yawDegrees = (deg - Math.Floor(deg)) * 360.0;
            hasFrame = true;
            callOnScreen = false;
            double R = radius;

            var normals = geometry.FacetNormals;
            for (int i = 0; i < normals.Length; i++)
            {
                var v = normals[i];
                double xw = v.X * cyw + v.Z * syw;
                double zw = -v.X * syw + v.Z * cyw;
                double yt = v.Y * ct - zw * st;
                double zt = v.Y * st + zw * ct;
                // Facet light ranges from -1 to 1; DrawSphere maps it to 0..1.
                facetLight[i] = xw * LightX + yt * LightY + zt * LightZ;
            }

            double sunX, sunY, sunZ;
            SunVector(frame.SunLongitude, out sunX, out sunY, out sunZ);
            // The sun is rotated into camera space like a point: sqx is its screen-right component
            // and sqz its screen-up component, which DrawSphere receives in its parameter named
            // svy and uses to decide which side of the rim is lit.
            double sqx = sunX * cyw + sunZ * syw;
            double svy = -sunX * syw + sunZ * cyw;
            double sqz = sunY * ct - svy * st;

            bool h24 = frame.Projects[3];
            // The 24-hour project brightens night pixels in after it is built: 1500 ms after the
            // build time h24b is 0.5, and from 3000 ms on it is 1; a NaN build time counts as long
            // finished.
            double h24b = double.IsNaN(fx.BuildMs[3]) ? 1.0 : Math.Min(1.0, (now - fx.BuildMs[3]) / 3000.0);
            int sel = frame.Selected, hov = frame.Hover;
            // pul is null unless a pulse is active; later code tests the null instead of the flag.
            bool[] pul = frame.PulseActive ? frame.Pulse : null;
            // pph flips every 240 ms; selph counts 0..3 every 420 ms, and only phase 1 gives the
            // stronger selection highlight, a quarter of the cycle.
            bool pph = ((long)(now / 240.0) & 1L) != 0;
            long selph = (long)(now / 420.0) % 4L;
            // Clouds drift 0.35 degrees of longitude per second while extras are on, and stand
            // still otherwise.
            double cdrift = frame.Extras ? (now / 1000.0) * 0.35 : 0.0;

            for (int i = 0; i < n; i++) marketOpen[i] = frame.RegionOpen[markets[i].RegionIndex];

            double rev = frame.RevealSeconds;
            revRow = height + 1;
            // A negative reveal time means no intro, and revRow stays past the last row.
            if (rev >= 0.0)
            {
                // For the first 0.35 s the screen is black.
                if (rev < 0.35)
                {
                    Array.Fill(P, Black);
                    LightsDrawn = 0; EffectPixels = 0;
                    return;
                }
                // From 0.35 to 1.05 s only the scan band is drawn: it widens to the full width
                // over 0.40 s, then grows vertically by lead rows each side of cy over the next
                // 0.30 s. At rev 0.95 with height 360, t = 0.6 and lead is about (0.2 / 0.3) * 180
                // = 120. Both early phases return before the sphere pass, leaving territory and
                // the caches as they were.
                if (rev < 1.05)
                {
                    Array.Fill(P, Black);
                    double t = rev - 0.35;
                    double widen = Math.Min(1.0, t / 0.40) * width / 2.0;
                    int lead = t > 0.40
                        ? (int)Math.Floor((t - 0.40) / 0.30 * height / 2.0)
                        : 0;
                    for (int y = (int)Math.Floor(cy - lead); y <= cy + lead; y++)
                    {
                        if (y < 0 || y >= height) continue;
                        for (int x = (int)Math.Floor(cx - widen); x < cx + widen; x++)
                        {
                            if (x < 0 || x >= width) continue;
                            P[y * width + x] = Math.Abs(y - cy) < 1.0 ? Scan : ScanDark;
                        }
                    }
                    LightsDrawn = 0; EffectPixels = 0;
                    return;
                }
                // After 1.05 s the visible region grows downward over 1.5 s: at rev 1.8 revRow is
                // half the height, and once it passes the last row the reveal line is no longer
                // drawn.
                revRow = (int)Math.Floor((rev - 1.05) / 1.50 * height);
            }

            // The cache must match the current radius, centre and tilt before DrawSphere reads it;
            // yaw is not part of the key because it is subtracted per frame.
            PrepareSphereCache(camera.Tilt);
            DrawSphere(frame, now, h24, h24b, sel, hov, pul, pph, selph, cdrift, sqx, sqz, sunX, sunY, sunZ);

            int effectPixels = 0;

            // stars (black off-sphere pixels only)
            long tick = (long)(now / 170.0);
            // The loop bound drops to zero when stars are off. Stars go only on off-sphere pixels
            // (territory -2) above the reveal row that are still black, so atmosphere dither wins.
            // Each 170 ms tick a star steps up a level when (tick + phase) is a multiple of its
            // period, steps down in a separate phase test, and is clamped to the four Star shades.
            for (int i = 0; i < (frame.Stars ? starX.Length : 0); i++)
            {
                int p = starY[i] * width + starX[i];
                if (territory[p] != -2 || starY[i] > revRow || P[p] != Black) continue;
                int bright = starB[i];
                if ((tick + starPhase[i]) % starPeriod[i] == 0) bright++;
                else if ((tick + starPhase[i] * 3) % (starPeriod[i] * 2 + 3) == 1) bright--;
                P[p] = Star[Math.Max(0, Math.Min(3, bright))];
            }

            // satellite: one orbit every 42 s
            if (frame.Projects[2])
            {
                // bt ramps from 0 to 1 over 3000 ms after the satellite's build time, and the
                // orbit's horizontal reach shrinks with it from 3.02 radii to 1.42, so a new
                // satellite swoops in from far outside.
                double b0 = fx.BuildMs[2];
                double bt = double.IsNaN(b0) ? 1.0 : Math.Min(1.0, (now - b0) / 3000.0);
                // One full turn of the orbit every 42000 ms.
                double sang = (now / 1000.0) * 2.0 * Math.PI / 42.0;
                double shaft = 1.42 + (1.0 - bt) * 1.6;   // starts well past the edge
                double sx3w = Math.Cos(sang) * shaft;
                double sy3w = Math.Sin(sang) * 0.34 + Math.Cos(sang) * 0.22;
                double sz3w = Math.Sin(sang);
                // (sx3w, sy3w, sz3w) is a point on a tilted ellipse in the reference camera's
                // screen space; the next steps apply the inverse of Project's tilt and then yaw
                // for that camera, giving a world vector that the live camera then projects.
                double yt2 = sy3w * RefCosTilt + sz3w * RefSinTilt;
                double zt2 = -sy3w * RefSinTilt + sz3w * RefCosTilt;
                var sv = new FranchiseGlobeVector(
                    sx3w * RefCosYaw - zt2 * RefSinYaw,
                    yt2,
                    sx3w * RefSinYaw + zt2 * RefCosYaw);
                double spx, spy, spz;
                if (Visible(sv, out spx, out spy, out spz))
                {
                    Put(spx - 2, spy, SatellitePale);
                    Put(spx - 1, spy, SatelliteBlue);
                    Put(spx, spy, SatelliteGrey);
                    Put(spx + 1, spy, SatelliteBlue);
                    Put(spx + 2, spy, SatellitePale);
                    Put(spx, spy - 1, SatelliteDark);
                    // The red light shows for the first 160 ms of every odd 900 ms window, so 160
                    // ms in each 1800 ms.
                    if (((long)(now / 900.0) % 2L) != 0 && (now % 900.0) < 160.0)
                        Put(spx, spy + 1, SatelliteRed);
                    // The satellite counts as an effect pixel only while it is still flying in.
                    if (bt < 1.0) effectPixels++;
                }
            }

            // Each pass writes over the one before, so seat lights cover halos, web and cables,
            // and timed effects cover the lights.
            DrawHalos(frame, R);
            DrawWeb(frame, now);
            effectPixels += DrawCables(frame, fx, now);
            DrawLines(frame, now);
            effectPixels += DrawLights(frame, fx, now, h24, h24b, sel, pul, pph, selph);
            DrawFlagshipsAndSites(frame, now);
            effectPixels += DrawEffects(frame, fx, now, R);

            // The flag stays set until ConsumeFinaleEnded, so every Render in between sets the
            // hold again.
            if (finaleEndedThisFrame) camera.Hold = 4.0;

            // reveal scan-line glow overlay
            if (revRow >= 0 && revRow < height)
                for (int x = 0; x < width; x++) P[revRow * width + x] = Scan;

            EffectPixels = effectPixels;
        }

        void PrepareSphereCache(double tilt)
        {
            int width = Width, height = Height;
            // The cache is keyed on buffer size, radius, centre and tilt; when all match nothing
            // is recomputed, so a pure yaw change costs no trigonometry here.
            if (cacheLatitude != null && cacheLatitude.Length == width * height
                && cacheRadius == radius && cacheCenterX == cx && cacheCenterY == cy && cacheTilt == tilt)
            {
                return;
            }
            int size = width * height;
            if (cacheLatitude == null || cacheLatitude.Length != size)
            {
                cacheLatitude = new double[size];
                cacheLongitude0 = new double[size];
                cacheQy = new double[size];
                cacheQz = new double[size];
                cacheKind = new byte[size];
                cacheMaskRow = new int[size];
                cacheGridRow = new int[size];
                cacheFacetRow = new int[size];
                cacheCloudRow = new int[size];
            }
            cacheRadius = radius; cacheCenterX = cx; cacheCenterY = cy; cacheTilt = tilt;
            double inv = 1.0 / radius;
            // Pixels outside the unit disc but within 2.4 pixels of the rim are atmosphere (kind
            // 1); beyond that they are empty space (kind 0). Radius 100 gives aedge = 1.024.
            double aedge = 1.0 + 2.4 / radius;
            double aedge2 = aedge * aedge;
            for (int y = 0; y < height; y++)
            {
                double ny = (cy - y - 0.5) * inv;
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    int p = row + x;
                    // Pixel centres (+0.5) are expressed in radius units, with y flipped earlier
                    // so up is positive.
                    double nx = (x + 0.5 - cx) * inv;
                    double r2 = nx * nx + ny * ny;
                    if (r2 >= 1.0)
                    {
                        cacheKind[p] = r2 < aedge2 ? (byte)1 : (byte)0;
                        continue;
                    }
                    cacheKind[p] = 2;
                    // nz lifts the pixel onto the front hemisphere, then the tilt is undone: qy is
                    // the world-up component, the sine of latitude, and qz the depth still rotated
                    // by yaw. The clamp keeps asin defined when rounding pushes qy just past 1.
                    double nz = Math.Sqrt(1.0 - r2);
                    double qy = ny * ct + nz * st, qz = -ny * st + nz * ct;
                    double lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, qy))) / D2R;
                    cacheQy[p] = qy; cacheQz[p] = qz; cacheLatitude[p] = lat;
                    // Longitude before yaw, from -180 to 180 degrees; PixelLongitude and
                    // DrawSphere subtract yawDegrees each frame.
                    cacheLongitude0[p] = Math.Atan2(nx, qz) / D2R;
                    // Row offsets for three grids: the land mask has 360 rows of 720 half-degree
                    // columns, the territory and cloud grids 180 rows of 360, the facet table 18
                    // ten-degree bands of 36. Latitude 45.3 gives mask row 89, grid row 44 and
                    // band 13. Latitude -90 would give mask row 360 and grid row 180, hence the
                    // clamps; latitude 90 gives band 18, clamped to 17.
                    int mrow = (int)((90.0 - lat) * 2.0);
                    cacheMaskRow[p] = (mrow < 0 ? 0 : mrow > 359 ? 359 : mrow) * 720;
                    int grow = (int)(90.0 - lat);
                    cacheGridRow[p] = (grow < 0 ? 0 : grow > 179 ? 179 : grow) * 360;
                    int band = (int)((lat + 90.0) / 10.0);
                    cacheFacetRow[p] = (band > 17 ? 17 : band) * 36;
                    cacheCloudRow[p] = (grow > 179 ? 179 : grow) * 360;
                }
            }
        }

        // centred longitude for a cached sphere pixel, reduced camera yaw
        double PixelLongitude(int p)
        {
            // lon0 lies in -180..180 and yawDegrees in [0, 360), so the difference can fall below
            // -180 and is brought back into (-180, 180] by adding 360. Example: lon0 10 with yaw
            // 270 gives -260, then 100.
            double lon = cacheLongitude0[p] - yawDegrees;
            if (lon <= -180.0) lon += 360.0;
            if (lon <= -180.0) lon += 360.0;
            return lon;
        }

        // ---------------- sphere paint (cached per projection/tilt) ----------------

        void DrawSphere(FranchiseGlobeFrame frame, double now, bool h24, double h24b,
            int sel, int hov, bool[] pul, bool pph, long selph, double cdrift,
            double sqx, double svy, double sunX, double sunY, double sunZ)
        {
            int width = Width, height = Height;
            uint[] P = Pixels;
            double inv = 1.0 / radius;
            bool extras = frame.Extras;
            byte[] clouds = geometry.Clouds;
            byte[] landMask = geometry.LandMask;
            short[] grid = geometry.TerritoryGrid;

            // Every pixel is painted each frame, writing territory for each (market index, -1 sea,
            // -2 off-sphere or below the reveal row) and dayArea for sphere pixels, which the
            // later passes rely on.
            for (int y = 0; y < height; y++)
            {
                // Rows below the reveal row are cleared to black and marked off-sphere, so stars,
                // halos and hit-tests ignore them.
                if (y > revRow) { for (int x = 0; x < width; x++) { P[y * width + x] = Black; territory[y * width + x] = -2; } continue; }
                int yrow = y * width;
                for (int x = 0; x < width; x++)
                {
                    int p = yrow + x;
                    // One Bayer threshold per pixel drives all dithering in this pass: atmosphere
                    // coverage, shade jitter and the dusk edge.
                    double d = Bayer[(y & 3) << 2 | (x & 3)];
                    int kind = cacheKind[p];

                    if (kind != 2)
                    {
                        territory[p] = -2;
                        if (kind == 1)
                        {
                            double nxp = (x + 0.5 - cx) * inv, nzp = (cy - y - 0.5) * inv;
                            double r2p = nxp * nxp + nzp * nzp;
                            // The sign of adot tells whether the rim pixel lies on the sun's side
                            // of the disc on screen; that side gets the day colour at 75% dither
                            // coverage, the other side the night colour at 45%, and uncovered
                            // pixels stay black.
                            double adot = (nxp * sqx + nzp * svy) / Math.Sqrt(r2p);
                            P[p] = d < (adot > 0 ? 0.75 : 0.45) ? (adot > 0 ? AtmosphereDay : AtmosphereNight) : Black;
                        }
                        else
                        {
                            P[p] = Black;
                        }
                        continue;
                    }

                    double nx = (x + 0.5 - cx) * inv;
                    double qy = cacheQy[p], qz = cacheQz[p];
                    // Undoing the yaw gives the pixel's world-space normal (nxw, qy, nzw) for the
                    // sun test.
                    double nxw = nx * cyw - qz * syw, nzw = nx * syw + qz * cyw;
                    // precomputed lon0; per-frame only the centred longitude + row offsets
                    double lon = cacheLongitude0[p] - yawDegrees;
                    if (lon <= -180.0) lon += 360.0;
                    if (lon <= -180.0) lon += 360.0;
                    // Ten-degree longitude sector: lon 180 gives 36, which % 36 wraps to 0.
                    int fl = (int)((lon + 180) / 10) % 36;
                    // Maps facet light from -1..1 to 0..1.
                    double ff = (facetLight[cacheFacetRow[p] + fl] * 0.5 + 0.5);
                    double dot = nxw * sunX + qy * sunY + nzw * sunZ;
                    // The dither adds up to +-0.08 to the sun dot so the dusk band between -0.05
                    // and 0.05 gets a ragged edge: ddy 2 is day, 1 dusk, 0 night. dayArea uses the
                    // undithered sign, so a pixel with dot <= 0 is always night there, and a lit
                    // pixel that dithers into the night band is stored as dusk.
                    double jit = (d - 0.5) * 0.16;
                    double dusk = dot + jit;
                    int ddy = dusk > 0.05 ? 2 : (dusk > -0.05 ? 1 : 0);
                    bool night = dot <= 0.0;
                    dayArea[p] = (byte)(night ? 0 : ddy == 0 ? 1 : ddy);
                    // With the 24-hour project, night pixels gain up to 0.9 shade steps, ramped by
                    // h24b; sea gets half of that.
                    double h24p = (h24 && night) ? 0.9 * h24b : 0.0;

                    int maskBit = cacheMaskRow[p] + (int)((lon + 180) * 2) % 720;
                    // Mask bits are stored least significant first: bit maskBit sits in byte maskBit
                    // >> 3 at bit maskBit & 7. Longitude 180 gives column 720, which wraps to 0.
                    if ((landMask[maskBit >> 3] >> (maskBit & 7) & 1) != 0)
                    {
                        int terr = grid[cacheGridRow[p] + (int)(lon + 180) % 360];
                        territory[p] = (short)terr;
                        // Example with ff 0.5 and d 0.5: by day 2.2 + 1.3 + 0.5 = 4.0,
                        // LandShade[4]; at dusk 1.1 + 1.0 + 0.5 = 2.6, index 2; at night 0.2 +
                        // 0.75 + 0.5 = 1.45, index 1.
                        double v = (ddy == 2 ? ff * 2.6 + d + 2.2 : ddy == 1 ? ff * 2.0 + d + 1.1 : ff * 1.5 + d + 0.2) + h24p;
                        // Closed markets drop 1.7 shades, and on the checkerboard of pixels where
                        // x + y is even they take a sea shade instead, giving a hatched look;
                        // territory still records the market.
                        if (terr >= 0 && !marketOpen[terr])   // closed market
                        {
                            v -= 1.7;
                            if (((x + y) & 1) == 0) { int t2 = (int)(ff * 1.5 + d + (ddy == 2 ? 1 : 0)); P[p] = Sea[Math.Max(0, Math.Min(3, t2))]; continue; }
                        }
                        else if (terr >= 0)
                        {
                            // Only one highlight applies per pixel, in this priority: pulse (+2 on
                            // the pph phase), selection (+1 or +0.5), hover (+1 on the odd
                            // checkerboard).
                            if (pul != null && pul[terr] && pph) v += 2.0;
                            else if (terr == sel) v += selph == 1L ? 1.0 : 0.5;
                            else if (terr == hov && ((x ^ y) & 1) != 0) v += 1.0;
                        }
                        int tag = (int)v;
                        // Clamped to the seven land shades.
                        P[p] = LandShade[Math.Max(0, Math.Min(6, tag))];
                    }
                    else
                    {
                        territory[p] = -1;
                        // Sea uses flatter slopes than land; by day ff 0.5 and d 0.5 give 1.1 +
                        // 0.5 + 2 = 3.6, index 3.
                        int tag = (int)((ddy == 2 ? ff * 2.2 + d + 2 : ddy == 1 ? ff * 1.6 + d + 1 : ff * 1.1 + d) + h24p * 0.5);
                        P[p] = Sea[Math.Max(0, Math.Min(5, tag))];
                    }

                    if (extras)
                    {
                        // The double modulo keeps the drifted cloud column in 0..359 even when the
                        // drifted value is negative.
                        long lonDeg = (long)(lon + cdrift + 180.0);
                        lonDeg = ((lonDeg % 360L) + 360L) % 360L;
                        int c = clouds[cacheCloudRow[p] + (int)lonDeg];
                        // A per-pixel integer hash modulo 255 is compared with 0.32 of the cloud
                        // density, so density 255 covers about a third of the pixels (81.6 of 255)
                        // and density 0 none. The cloud shade follows ddy, and territory keeps the
                        // ground beneath.
                        if (c > 0 && (unchecked((uint)(x * 73856093 ^ y * 19349663)) % 255u) < c * 0.32)
                            P[p] = Cloud[ddy];
                    }
                }
            }
        }

        // ---------------- overlays ----------------

        void DrawHalos(FranchiseGlobeFrame frame, double R)
        {
            int width = Width, height = Height;
            uint[] P = Pixels;
            var markets = geometry.Markets;
            for (int i = 0; i < markets.Length; i++)
            {
                // Only markets with at least one owned seat and an open region get halos; load is
                // owned seats over quota.
                int own = frame.Own[i];
                if (own < 1 || !marketOpen[i]) continue;
                var market = markets[i];
                double load = (double)own / market.Quota;
                for (int k = 0; k < market.Anchors.Length; k++)
                {
                    FranchiseGlobeVector av = market.Anchors[k];
                    double sx, sy, vz;
                    Project(av, out sx, out sy, out vz);
                    // Anchors too near the limb (vz < 0.12) are skipped.
                    if (vz < 0.12) continue;
                    // The radius grows with load and the anchor's weight and scales with the
                    // globe: at R 94, load 1 and weight 1 it is 7.7 pixels, and at zero load 1.2.
                    double rad = (1.2 + 6.5 * load * market.AnchorWeights[k]) * R / 94.0;
                    double rad2 = rad * rad;
                    int er = (int)Math.Ceiling(rad);
                    int x0 = (int)sx, y0 = (int)sy;
                    for (int dy = -er; dy <= er; dy++)
                    {
                        int yy = y0 + dy;
                        if (yy < 0 || yy >= height || yy > revRow) continue;
                        for (int dx = -er; dx <= er; dx++)
                        {
                            int xx = x0 + dx;
                            if (xx < 0 || xx >= width) continue;
                            int p = yy * width + xx;
                            // Any market's land qualifies, not only this market's.
                            if (territory[p] < 0) continue;         // land only
                            int d2 = dx * dx + dy * dy;
                            if (d2 >= rad2) continue;
                            double taper = 1.0 - Math.Sqrt((double)d2) / rad;
                            if (taper <= 0.0) continue;
                            // Coverage falls off linearly from the anchor and rises with load; it
                            // is compared at 80% against thresholds reaching 0.97, so even the
                            // centre never fills solid.
                            double a = taper * (0.35 + 0.65 * load);
                            if (Bayer[(yy & 3) << 2 | (xx & 3)] >= a * 0.8) continue;
                            bool night = dayArea[p] == 0;
                            // The brighter halo shade appears only in the inner part (taper above
                            // 0.55) of markets more than half full, with night or day shades
                            // following dayArea.
                            P[p] = taper > 0.55 && load > 0.5
                                ? (night ? HaloNight[1] : HaloDay[1])
                                : (night ? HaloNight[0] : HaloDay[0]);
                        }
                    }
                }
            }
        }

        void DrawWeb(FranchiseGlobeFrame frame, double now)
        {
            var pairs = geometry.WebPairs;
            var markets = geometry.Markets;
            for (int wi = 0; wi < pairs.Length; wi++)
            {
                int a = pairs[wi].x, b = pairs[wi].y;
                // A web link shows only when both markets are open and the weaker one is at least
                // a quarter full; its colour steps up at 0.5 and 0.9.
                if (!marketOpen[a] || !marketOpen[b]) continue;
                double la = (double)frame.Own[a] / markets[a].Quota;
                double lb = (double)frame.Own[b] / markets[b].Quota;
                double weak = Math.Min(la, lb);
                if (weak < 0.25) continue;
                var pts = geometry.WebArcs[wi];
                int pl = pts.Length;
                uint wc = weak >= 0.9 ? Web[2] : weak >= 0.5 ? Web[1] : Web[0];
                // Every second point from index 1 to pl - 2 is drawn, never the endpoints, darker
                // where the arc passes behind the globe.
                for (int j = 1; j < pl - 1; j += 2)
                {
                    double sx, sy, vz;
                    if (Visible(pts[j], out sx, out sy, out vz))
                        Put(sx, sy, vz > 0 ? wc : WebDark);
                }
                // Each link gets its own pulse period, 2600 ms plus 0 to 8 steps of 320 ms, and a
                // phase offset from the two indexes; odd a + b runs the pulse backwards. Example a
                // 1, b 2: (7 + 26) % 9 = 6, so 4520 ms, reversed.
                double period = 2600.0 + ((a * 7 + b * 13) % 9) * 320.0;
                double ph = ((now / period + (a * 0.37 + b * 0.11)) % 1.0) * (pl - 1);
                int idx = (int)Math.Floor(ph);
                bool rev = ((a + b) & 1) != 0;
                if (rev) idx = pl - 1 - idx;
                for (int s = 0; s < 3; s++)
                {
                    // The pulse is a head and two points trailing on the side it came from, drawn
                    // only on the front face.
                    int k = rev ? idx + s : idx - s;
                    if (k < 0 || k >= pl) continue;
                    double sx, sy, vz;
                    if (Visible(pts[k], out sx, out sy, out vz) && vz > 0.0)
                        Put(sx, sy, s == 0 ? White : s == 1 ? Gold2Ring : Gold3Ring);
                }
            }
        }

        int DrawCables(FranchiseGlobeFrame frame, FranchiseGlobeEffects fx, double now)
        {
            int drawn = 0;
            for (int i = 0; i < 2; i++)
            {
                // Cables 0 and 1 follow project flags 0 and 1 and grow along their arc over 3000
                // ms from the build time; to is the last point reached, half-way along after 1500
                // ms.
                if (!frame.Projects[i]) continue;
                var pts = geometry.CableArcs[i];
                int pl = pts.Length;
                double b0 = fx.BuildMs[i];
                double t = double.IsNaN(b0) ? 1.0 : Math.Min(1.0, (now - b0) / 3000.0);
                int to = (int)Math.Floor(t * (pl - 1));
                for (int j = 0; j <= to; j++)
                {
                    double sx, sy, vz;
                    if (!Visible(pts[j], out sx, out sy, out vz) || vz <= 0.0) continue;
                    // The cable is two pixels wide; while growing, its last three points glow
                    // white and every drawn point counts as an effect pixel.
                    Put(sx, sy, (t < 1.0 && j > to - 3) ? White : Cable);
                    Put(sx + 1.0, sy, ((j & 1) != 0) ? Cable : Cable2);
                    if (t < 1.0) drawn++;
                }
                // Once complete, four white pulses spaced a quarter cycle apart loop every 3400
                // ms, the second cable shifted by DuskBand.
                if (t >= 1.0)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        double ph = ((now / 3400.0) + j / 4.0 + (i == 1 ? DuskBand : 0.0)) % 1.0;
                        int idx = (int)Math.Floor(ph * (pl - 1));
                        double sx, sy, vz;
                        if (Visible(pts[idx], out sx, out sy, out vz) && vz > 0.0)
                        { Put(sx, sy, White); Put(sx + 1.0, sy, White); }
                    }
                }
            }
            return drawn;
        }

        void MarchingArc(FranchiseGlobeVector[] pts, long off, uint col, uint colDark)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                // Points form dashes of two on, two off that shift one point per off step; the
                // double modulo keeps the phase non-negative when i < off. With off 5, points 5
                // and 6 draw and 7 and 8 are skipped.
                if ((((i - off) % 4L) + 4L) % 4L >= 2) continue;
                double sx, sy, vz;
                if (Visible(pts[i], out sx, out sy, out vz)) Put(sx, sy, vz > 0 ? col : colDark);
            }
        }

        void DrawLines(FranchiseGlobeFrame frame, double now)
        {
            var markets = geometry.Markets;
            // The dash offset advances every 110 ms.
            long off = (long)(now / 110.0);
            for (int li = 0; li < frame.ArcCount; li++)
            {
                int from = frame.ArcFrom[li], to = frame.ArcTo[li];
                // Spill arcs skip out-of-range indexes and vanish once the target market has
                // started and reached either its cap or a quarter of its quota.
                if (from < 0 || to < 0 || from >= markets.Length || to >= markets.Length) continue;
                if (frame.Started[to] && frame.LiveOwn[to] >= frame.Cap[to]) continue;
                if (frame.Started[to] && frame.LiveOwn[to] >= 0.25 * markets[to].Quota) continue;
                MarchingArc(geometry.SpillArc(from, to), off, Arc, ArcDark);
            }
            // Head-office lines run from the first catalog market, once it has started, to each
            // entered, started market outside region 0 that is still below a quarter of its quota.
            int capital = FranchiseWorldCatalog.FirstMarketIndex;
            if (frame.Started[capital])
                for (int j = 0; j < markets.Length; j++)
                {
                    if (markets[j].RegionIndex == 0 || !frame.Entered[j] || !frame.Started[j]) continue;
                    if (frame.LiveOwn[j] >= 0.25 * markets[j].Quota) continue;
                    MarchingArc(geometry.HeadOfficeArc(j), off, HeadOfficeLine, ArcDark);
                }
        }

        int DrawLights(FranchiseGlobeFrame frame, FranchiseGlobeEffects fx, double now,
            bool h24, double h24b, int sel, bool[] pul, bool pph, long selph)
        {
            int width = Width, height = Height;
            uint[] P = Pixels;
            var markets = geometry.Markets;
            double R = radius;
            int effectPixels = 0, drawnLights = 0;
            // Relative to the blink time, the first 150 ms skips the whole seat pass, hiding all
            // owned, rival and vacant seat lights, and the next 150 ms turns owned lights white
            // through pulsar.
            double drift = now - fx.BlinkMs;
            bool windowA = drift >= 0.0 && drift < 150.0;
            bool windowB = drift >= 150.0 && drift < 300.0;

            // hero birth blocks
            blockGeneration++;
            if (blockGeneration == int.MaxValue)
            {
                Array.Clear(blockStamp, 0, blockStamp.Length);
                blockGeneration = 1;
            }
            // Seats with a running birth, or a flip younger than 220 ms, are stamped so their
            // steady light is skipped and DrawEffects draws their animation instead. These queues
            // are read before DrawEffects prunes them, so expired entries are filtered here by
            // age.
            for (int k = 0; k < fx.BirthCount; k++)
            {
                ref FranchiseGlobeEffects.Birth btr = ref fx.Births[k];
                if (now - btr.StartMs >= btr.DurationMs) continue;
                blockStamp[markets[btr.Market].SeatOffset + btr.Seat] = blockGeneration;
            }
            for (int k = 0; k < fx.FlipCount; k++)
            {
                ref FranchiseGlobeEffects.SeatEffect sr = ref fx.Flips[k];
                if (now - sr.StartMs >= 220.0) continue;
                blockStamp[markets[sr.Market].SeatOffset + sr.Seat] = blockGeneration;
            }

            touchedCount = 0;
            if (!windowA)
            {
                for (int mi = 0; mi < markets.Length; mi++)
                {
                    if (!marketOpen[mi]) continue;
                    var market = markets[mi];
                    byte[] own = fx.Owner[mi];
                    int genSelect = -1;
                    // In a started market with power cuts and no generators, the cut cluster
                    // parity genSelect alternates every 1150 ms, phase-shifted by 0.37 per market,
                    // and those seats show as embers. During the first 16% of each period the cut
                    // lifts on odd 60 ms ticks. Example: now 2300 and market 0 give gg 2.0, so
                    // even clusters are cut and the flicker window is open.
                    if (market.HasPowerCuts && !frame.Generators[mi] && frame.Started[mi])
                    {
                        double gg = now / 1150.0 + mi * 0.37;
                        double gp = gg % 1.0;
                        genSelect = (int)(((long)Math.Floor(gg)) & 1L);
                        if (gp < 0.16 && (((long)(now / 60.0)) & 1L) != 0) genSelect = -1;
                    }
                    // Markets with import duty take their colour row from their region's depot
                    // setting; the rest use row 3, the full colour.
                    int importSel = market.HasImportDuty ? frame.Depot[market.RegionIndex] : 3;
                    int chain = market.ChainIndex;
                    bool evening = frame.Evening[mi];
                    // Owned lights flash white on the pulse phase, during blink window B, or
                    // within 260 ms of the market's flash time, which the finale sets.
                    bool pulsar = (pul != null && pul[mi] && pph) || windowB
                        || (!double.IsNaN(fx.FlashMs[mi]) && now - fx.FlashMs[mi] < 260.0);
                    bool selPing = mi == sel && selph == 1L;

                    double waveAge = 9.0;
                    var wave = FranchiseGlobeWaveKind.None;
                    int waveFrom = 0;
                    ref FranchiseGlobeEffects.WaveEffect ew = ref fx.Waves[mi];
                    if (ew.Kind != FranchiseGlobeWaveKind.None)
                    {
                        // Wave age is measured in wave durations after the delay. Past 1.25 the
                        // wave is cleared in the shared effects state; before the delay the age is
                        // pinned at -1, and the band tests below require an age of at least 0.
                        waveAge = (now - ew.StartMs - ew.DelayMs) / ew.DurationMs;
                        wave = ew.Kind;
                        waveFrom = ew.From;
                        if (waveAge > 1.25) { ew.Kind = FranchiseGlobeWaveKind.None; waveAge = 9.0; wave = FranchiseGlobeWaveKind.None; }
                        else if (waveAge < 0.0) waveAge = -1.0;
                    }

                    // A generators wave flickers every owned seat of the market white for its
                    // first 22%.
                    bool flicker = wave == FranchiseGlobeWaveKind.Generators && waveAge >= 0.0 && waveAge < 0.22;
                    float[] seatCoord = market.Seats;
                    int seatOff = market.SeatOffset;
                    for (int s = 0; s < market.Quota; s++)
                    {
                        int o = own[s];
                        double ax = seatCoord[s * 3], ay = seatCoord[s * 3 + 1], bz = seatCoord[s * 3 + 2];
                        double xw = ax * cyw + bz * syw;
                        double zw = -ax * syw + bz * cyw;
                        double yt = ay * ct - zw * st;
                        double zt = ay * st + zw * ct;
                        // Seats too close to the limb (zt < 0.06) are skipped; the projection is
                        // Project written inline.
                        if (zt < 0.06) continue;

                        int px = (int)(cx + xw * R);
                        int py = (int)(cy - yt * R);
                        if (px < 0 || py < 0 || px >= width || py > revRow || py >= height) continue;
                        int p = py * width + px;

                        // A pixel is listed when a seat lands on it while its count and flags are
                        // still zero, and its colour row starts at the default 3.
                        if (lightCount[p] == 0 && lightFlags[p] == 0)
                        {
                            touched[touchedCount++] = p;
                            duty[p] = 3;
                        }
                        // Owner value 0 marks vacant, 2 a rival seat, anything else an owned seat.
                        // Rival seats inside a flip wave's front band, 0.16 wide, flash white;
                        // otherwise the pixel stores the chain plus one so that 0 still means no
                        // rival.
                        if (o == 0) lightFlags[p] |= 16;          // vacant ember
                        else if (o == 2) { if (wave == FranchiseGlobeWaveKind.Flip && waveAge >= 0.0
                            && market.Distance[s] <= waveAge && market.Distance[s] > waveAge - 0.16)
                            { lightFlags[p] |= 2; effectPixels++; } else { lightFlags[p] |= 1; rivalChain[p] = (byte)(chain + 1); } }
                        else
                        {
                            // The pixel stays listed with no flag set, so unless another seat
                            // covers it, it is painted in the empty colour before DrawEffects
                            // draws on top.
                            if (blockStamp[seatOff + s] == blockGeneration) continue;  // hero wins
                            // Seats in the cut cluster show as embers unless the generators
                            // flicker overrides the cut.
                            if (genSelect >= 0 && (market.Cluster[s] & 1) == genSelect && !flicker)
                            { lightFlags[p] |= 8; continue; }

                            if (wave != FranchiseGlobeWaveKind.None && waveAge >= 0.0)
                            {
                                double sd = market.Distance[s];
                                // Seats inside the 0.18-wide front band of any wave flash white;
                                // during a generators flicker every owned seat does.
                                if (flicker || (sd <= waveAge && sd > waveAge - 0.18))
                                { lightFlags[p] |= 2; effectPixels++; continue; }
                                // A bright wave paints seats its front has not yet reached, or all
                                // seats while it is still pending, in the wave's source colour
                                // row, without the selection, pulse or evening flags and without
                                // counting toward LightsDrawn.
                                if (wave == FranchiseGlobeWaveKind.Bright && sd > waveAge)
                                {
                                    if (lightCount[p] < 3) lightCount[p]++;
                                    if (waveFrom < duty[p]) duty[p] = (byte)waveFrom;
                                    continue;
                                }
                            }
                            else if (wave == FranchiseGlobeWaveKind.Bright && waveAge < 0.0)
                            {
                                if (lightCount[p] < 3) lightCount[p]++;
                                if (waveFrom < duty[p]) duty[p] = (byte)waveFrom;
                                continue;
                            }
                            // The count caps at 3 seats; the lowest colour row among seats sharing
                            // the pixel wins.
                            if (lightCount[p] < 3) lightCount[p]++;
                            if (importSel < duty[p]) duty[p] = (byte)importSel;
                            if (selPing) lightFlags[p] |= 4;
                            if (pulsar) lightFlags[p] |= 2;
                            if (evening) lightFlags[p] |= 32;
                            drawnLights++;
                        }
                    }
                }
            } // end if !windowA

            // eve steps every 160 ms and jit is a per-pixel hash from a wrapping integer multiply,
            // so each twinkle test below hits a fixed scattered subset of pixels per tick.
            // Priority per pixel: flash white, owned lights, rival, power-cut ember, then the
            // empty colour, which also covers vacant seats and hero-blocked pixels.
            long eve = (long)(now / 160.0);
            for (int k = 0; k < touchedCount; k++)
            {
                int p = touched[k];
                int fl = lightFlags[p];
                uint c;
                bool night = dayArea[p] == 0;
                long jit = (long)(unchecked((uint)(p * -1640531535)));
                if ((fl & 2) != 0) c = White;                                      // flash
                else if (lightCount[p] != 0)
                {
                    // Selected seats light one level higher. At night without the 24-hour project,
                    // pixels below level 3 drop one level on 1 tick in 23; otherwise, at night,
                    // pixels shared by two or more owned seats gain a level.
                    int f = lightCount[p] + ((fl & 4) != 0 ? 1 : 0);
                    if (night && !h24 && f < 3 && (unchecked((uint)(jit + eve * 97L)) % 23L) == 0L) f--;
                    else if (night) f = Math.Min(3, f + (lightCount[p] > 1 ? 1 : 0));
                    // Evening markets step up one level on 1 tick in 9, with level 3 wrapping to
                    // 1.
                    if ((fl & 32) != 0 && (unchecked((uint)(jit + eve * 131L)) % 9L) == 0L) f = f >= 3 ? 1 : f + 1;
                    byte dt = duty[p];
                    // The level is clamped to 1..3, so a level 0 left by the twinkle still shows
                    // level 1.
                    c = (night ? LightNight : LightDay)[dt][Math.Max(1, Math.Min(3, f))];
                    // With the 24-hour project, night pixels sparkle white on 1 tick in 17, and
                    // while its build ramps, pixels whose hash % 100 lies within 14 below h24b *
                    // 100 turn white, a band sweeping through the lights; at h24b 0.5 that is hash
                    // values 37 to 49.
                    if (night && h24 && (unchecked((uint)(jit + eve * 53L)) % 17L) == 0L) c = White;
                    if (night && h24 && h24b < 1.0)
                    {
                        long part = jit % 100L;
                        if (part < h24b * 100.0 && part > h24b * 100.0 - 14.0) { c = White; effectPixels++; }
                    }
                }
                else if ((fl & 1) != 0)
                {
                    // Stored chain minus one; a pixel with no chain falls back to gold. At night,
                    // 1 tick in 31 shows the day shade instead.
                    int tag = rivalChain[p] - 1;
                    c = tag < 0 ? Gold3Ring : (night ? RivalNight : RivalDay)[tag];
                    if (night && (unchecked((uint)(jit + eve * 61L)) % 31L) == 0L) c = RivalDay[Math.Max(0, tag)];
                }
                else if ((fl & 8) != 0)
                {
                    c = night ? EmberNight : EmberDay;
                }
                else
                {
                    c = night ? EmptyNight : EmptyDay;
                }
                // Resetting only the touched pixels keeps the scratch arrays zero for the next
                // frame without clearing whole buffers.
                P[p] = c;
                lightCount[p] = 0; lightFlags[p] = 0; rivalChain[p] = 0;
            }
            touchedCount = 0;
            LightsDrawn = drawnLights;
            return effectPixels;
        }

        void DrawFlagshipsAndSites(FranchiseGlobeFrame frame, double now)
        {
            int width = Width, height = Height;
            uint[] P = Pixels;
            var markets = geometry.Markets;
            int total = width * height;
            for (int i = 0; i < markets.Length; i++)
            {
                var m = markets[i];
                // Flagships of entered markets with at least one owned seat draw as a plus in the
                // top full-colour level with a white centre; the unsigned cast rejects negative
                // indexes and those past the buffer in one test before dayArea is read.
                if (!m.HasFlagship || !frame.Entered[i] || frame.Own[i] < 1) continue;
                double sx, sy, vz;
                Project(m.Flagship, out sx, out sy, out vz);
                if (vz < 0.08) continue;
                int p = (int)sy * width + (int)sx;
                uint c = (uint)p < (uint)total && dayArea[p] == 0 ? LightNight[3][3] : LightDay[3][3];
                Put(sx - 1, sy, c); Put(sx + 1, sy, c); Put(sx, sy - 1, c); Put(sx, sy + 1, c);
                Put(sx, sy, White);
            }
            // Site slots are rebuilt each frame, so MarketAt only sees sites on the front face in
            // the last Render. The marker cycles through three 650 ms phases: a plus, a single dim
            // dot, then nothing.
            siteCount = 0;
            long pt = (long)(now / 650.0) % 3L;
            for (int i = 0; i < markets.Length; i++)
            {
                var m = markets[i];
                if (!m.HasFlagship || !frame.CanPlant[i]) continue;
                double sx, sy, vz;
                Project(m.Flagship, out sx, out sy, out vz);
                if (vz < 0.10) continue;
                siteX[siteCount] = (int)sx; siteY[siteCount] = (int)sy; siteMarket[siteCount] = i;
                siteCount++;
                if (pt == 0) { Put(sx, sy, Gold2Ring); Put(sx - 1, sy, Gold3Ring); Put(sx + 1, sy, Gold3Ring); Put(sx, sy - 1, Gold3Ring); Put(sx, sy + 1, Gold3Ring); }
                else if (pt == 1) Put(sx, sy, Gold3Ring);
            }
        }

        int DrawEffects(FranchiseGlobeFrame frame, FranchiseGlobeEffects fx, double now, double R)
        {
            var markets = geometry.Markets;
            int drawn = 0;

            // births
            int keep = 0;
            // Each queue is compacted in place, keeping live entries in order and shrinking the
            // count, before it is drawn. Births stay queued 320 ms past their duration.
            for (int i = 0; i < fx.BirthCount; i++)
                if (now - fx.Births[i].StartMs < fx.Births[i].DurationMs + 320.0) fx.Births[keep++] = fx.Births[i];
            fx.BirthCount = keep;
            for (int i = 0; i < fx.BirthCount; i++)
            {
                ref FranchiseGlobeEffects.Birth b = ref fx.Births[i];
                double age = now - b.StartMs;
                double sx, sy, vz;
                Project(markets[b.Market].GetSeat(b.Seat), out sx, out sy, out vz);
                if (vz < 0.06 || age < 0.0) continue;
                int cx2 = (int)sx, cy2 = (int)sy;
                // Births longer than 400 ms are hero births: for the first 55% of the duration a
                // hop line grows from the parent, then the seat glows. A duration of 1000 gives
                // 550 ms of travel.
                bool hero = b.DurationMs > 400.0;
                double pe = hero ? b.DurationMs * 0.55 : b.DurationMs;
                if (b.HasParent && age < b.DurationMs + 180.0)
                {
                    double psx, psy, pvz;
                    Project(b.Parent, out psx, out psy, out pvz);
                    if (pvz > 0.04)
                    {
                        int px = (int)psx, py = (int)psy;
                        // One step per pixel of the larger axis distance, dotted on odd steps;
                        // when parent and seat share a pixel steps is 0, the loop does not run and
                        // nothing is divided by zero. Hero lines grow with age and their last two
                        // steps are white while travelling; ordinary hops appear whole.
                        int steps = Math.Max(Math.Abs(cx2 - px), Math.Abs(cy2 - py));
                        int lit = hero ? Math.Min(steps, (int)Math.Floor(steps * age / pe)) : steps;
                        for (int j = 1; j < lit; j += 2)
                            Put(px + (double)(cx2 - px) * j / steps, py + (double)(cy2 - py) * j / steps,
                                hero ? (j >= lit - 2 && age < pe ? White : Hop2) : Hop);
                    }
                }
                if (hero)
                {
                    if (age < b.DurationMs)
                    {
                        // During travel the seat blinks every 140 ms between a dot and a plus;
                        // afterwards it steps through night light levels 1 to 3, so with duration
                        // 1000 at age 800, (250 / 450) * 3 = 1.67 gives level 2.
                        if (age < pe)
                        {
                            bool at = ((long)(age / 140.0) & 1L) != 0;
                            Put(cx2, cy2, at ? Hop3 : Hop2);
                            if (at) { Put(cx2 + 1, cy2, Hop2); Put(cx2 - 1, cy2, Hop2); Put(cx2, cy2 + 1, Hop2); Put(cx2, cy2 - 1, Hop2); }
                        }
                        else { int step = 1 + Math.Min(2, (int)Math.Floor((age - pe) / (b.DurationMs - pe) * 3.0)); Put(cx2, cy2, LightNight[3][step]); }
                    }
                }
                else
                {
                    // Ordinary births flash white for 240 ms, with a plus for the first 80 ms, and
                    // throw a ring growing one pixel per 100 ms up to radius 3, fading white,
                    // gold, then dim gold.
                    if (age < 240.0) { Put(cx2, cy2, White); if (age < 80.0) { Put(cx2 + 1, cy2, White); Put(cx2 - 1, cy2, White); Put(cx2, cy2 + 1, White); Put(cx2, cy2 - 1, White); } }
                    if (age < 300.0) PutRing(cx2, cy2, 1 + (int)(age / 100.0), age < 100.0 ? White : age < 200.0 ? Gold2Ring : Gold3Ring);
                }
            }
            keep = 0;
            for (int i = 0; i < fx.FlipCount; i++)
                if (now - fx.Flips[i].StartMs < 520.0) fx.Flips[keep++] = fx.Flips[i];
            fx.FlipCount = keep;
            for (int i = 0; i < fx.FlipCount; i++)
            {
                ref FranchiseGlobeEffects.SeatEffect fe = ref fx.Flips[i];
                double age = now - fe.StartMs;
                double sx, sy, vz;
                Project(markets[fe.Market].GetSeat(fe.Seat), out sx, out sy, out vz);
                if (vz < 0.06) continue;
                // Flips show a white L for 220 ms, then a ring growing every 80 ms to radius 4; at
                // age 400 the radius is 3 and the dim shade is used.
                if (age < 220.0) { Put(sx, sy, White); Put(sx + 1, sy, White); Put(sx, sy + 1, White); drawn++; }
                else
                {
                    int r = 1 + Math.Min(3, (int)((age - 220.0) / 80.0));
                    PutRing(sx, sy, r, r < 3 ? Gold2Ring : Gold3Ring);
                }
            }
            keep = 0;
            for (int i = 0; i < fx.RivalBirthCount; i++)
                if (now - fx.RivalBirths[i].StartMs < 360.0) fx.RivalBirths[keep++] = fx.RivalBirths[i];
            fx.RivalBirthCount = keep;
            for (int i = 0; i < fx.RivalBirthCount; i++)
            {
                ref FranchiseGlobeEffects.SeatEffect ge = ref fx.RivalBirths[i];
                double age = now - ge.StartMs;
                double sx, sy, vz;
                Project(markets[ge.Market].GetSeat(ge.Seat), out sx, out sy, out vz);
                if (vz < 0.06) continue;
                // Rival births show a chain-coloured ring growing every 90 ms to radius 4 over
                // their 360 ms life; a negative chain index uses the first colour.
                int r = 1 + Math.Min(3, (int)(age / 90.0));
                int tag = markets[ge.Market].ChainIndex;
                PutRing(sx, sy, r, RivalNight[Math.Max(0, tag)]);
            }

            // cd arcs: cyan trail, then a ring on the market centre
            keep = 0;
            for (int i = 0; i < fx.TrialCdArcCount; i++)
                if (now - fx.TrialCdArcs[i].StartMs < 1300.0) fx.TrialCdArcs[keep++] = fx.TrialCdArcs[i];
            for (int i = keep; i < fx.TrialCdArcCount; i++) fx.TrialCdArcs[i].Points = null;
            fx.TrialCdArcCount = keep;
            for (int i = 0; i < fx.TrialCdArcCount; i++)
            {
                ref FranchiseGlobeEffects.ArcEffect ce = ref fx.TrialCdArcs[i];
                // The head crosses the arc in 800 ms and a 27-point tail follows: the head's two
                // points white, the next eight cyan, the rest in the arc colour.
                double t = (now - ce.StartMs) / 800.0;
                var pts = ce.Points;
                int pl = pts.Length;
                int ix = Math.Min(pl - 1, (int)Math.Floor(Math.Min(1.0, t) * (pl - 1)));
                for (int j = Math.Max(0, ix - 26); j <= ix; j++)
                {
                    double sx, sy, vz;
                    if (!Visible(pts[j], out sx, out sy, out vz) || vz <= 0.0) continue;
                    Put(sx, sy, j >= ix - 1 ? White : j > ix - 10 ? CdColor : Arc);
                    drawn++;
                }
                if (t >= 1.0)
                {
                    double sx, sy, vz;
                    Project(markets[ce.Market].Centre, out sx, out sy, out vz);
                    if (vz > 0.06)
                    {
                        // After arrival a ring grows on the market centre every 55 ms up to radius
                        // 9; 1000 ms after the start it has radius 4 and is cyan.
                        int r = 1 + Math.Min(8, (int)((now - ce.StartMs - 800.0) / 55.0));
                        PutRing(sx, sy, r, r < 3 ? White : CdColor);
                    }
                }
            }
            // expanding rings
            keep = 0;
            for (int i = 0; i < fx.RingCount; i++)
                if (now - fx.Rings[i].StartMs < 700.0) fx.Rings[keep++] = fx.Rings[i];
            fx.RingCount = keep;
            for (int i = 0; i < fx.RingCount; i++)
            {
                double age = now - fx.Rings[i].StartMs;
                double sx, sy, vz;
                Project(fx.Rings[i].Point, out sx, out sy, out vz);
                if (vz < 0.06) continue;
                // Rings grow every 80 ms to radius 9 within their 700 ms life, white below radius
                // 3 and gold below 6; each drawn pixel counts as an effect pixel.
                int r = 1 + Math.Min(8, (int)(age / 80.0));
                uint c = r < 3 ? White : r < 6 ? Gold2Ring : Gold3Ring;
                int[] rx = RingX[r], ry = RingY[r];
                for (int j = 0; j < rx.Length; j++) { Put(sx + rx[j], sy + ry[j], c); drawn++; }
            }
            // owner-region impact waves
            keep = 0;
            for (int i = 0; i < fx.RegionWaveCount; i++)
                if (now - fx.RegionWaves[i].StartMs < 2200.0) fx.RegionWaves[keep++] = fx.RegionWaves[i];
            fx.RegionWaveCount = keep;
            for (int i = 0; i < fx.RegionWaveCount; i++)
            {
                int region = fx.RegionWaves[i].Region;
                // Region waves widen from 4 to 46 degrees of arc around the region centre over
                // 2200 ms; half-way the circle is 25 degrees out.
                double p2 = (now - fx.RegionWaves[i].StartMs) / 2200.0;
                double big = (4.0 + p2 * 42.0) * D2R;
                FranchiseGlobeVector c0 = FranchiseGlobeVector.FromLatLon(
                    FranchiseGlobeGeometry.RegionCentreLatitude[region],
                    FranchiseGlobeGeometry.RegionCentreLongitude[region]);
                // u is perpendicular to the centre, from a cross product with the Y axis, or with
                // the X axis near the poles where Y would be nearly parallel; v is the centre
                // crossed with u, completing the frame in which the circle is swept.
                double ax0 = Math.Abs(c0.Y) < 0.9 ? 0.0 : 1.0;
                double ay0 = Math.Abs(c0.Y) < 0.9 ? 1.0 : 0.0, az0 = 0.0;
                double u0x = c0.Y * az0 - c0.Z * ay0, u0y = c0.Z * ax0 - c0.X * az0, u0z = c0.X * ay0 - c0.Y * ax0;
                double ul = Math.Sqrt(u0x * u0x + u0y * u0y + u0z * u0z);
                u0x /= ul; u0y /= ul; u0z /= ul;
                double v0x = c0.Y * u0z - c0.Z * u0y, v0y = c0.Z * u0x - c0.X * u0z, v0z = c0.X * u0y - c0.Y * u0x;
                double cb = Math.Cos(big), sb = Math.Sin(big);
                // 96 points at angular distance big from the centre, alternating the two golds,
                // front side only.
                for (int j = 0; j < 96; j++)
                {
                    double ang = (j / 96.0) * Math.PI * 2.0;
                    double ca = Math.Cos(ang), sa2 = Math.Sin(ang);
                    var pp = new FranchiseGlobeVector(
                        c0.X * cb + (u0x * ca + v0x * sa2) * sb,
                        c0.Y * cb + (u0y * ca + v0y * sa2) * sb,
                        c0.Z * cb + (u0z * ca + v0z * sa2) * sb);
                    double psx, psy, pvz;
                    Project(pp, out psx, out psy, out pvz);
                    if (pvz < 0.02) continue;
                    Put(psx, psy, (j & 1) != 0 ? Gold : Gold2);
                    drawn++;
                }
            }

            // call pip
            callOnScreen = false;
            // The pip shows only while the frame's active call has the same id as the effects
            // state's call.
            if (fx.HasCall && frame.CallActive && frame.CallId == fx.CallId && fx.CallMarket >= 0)
            {
                double sx, sy, vz;
                Project(markets[fx.CallMarket].GetSeat(fx.CallSeatLight), out sx, out sy, out vz);
                int ccx = (int)sx, ccy = (int)sy;
                // The position is stored even on the far side, where callFront is false and
                // IsOnCall and TryGetCallTexel report nothing.
                callOnScreen = true; callX = ccx; callY = ccy;
                callFront = vz > 0.06;
                if (callFront)
                {
                    // This ct is a local timing value that hides the tilt cosine field inside this
                    // block. The 1500 ms cycle gives two 170 ms plus flashes starting at 0 and 300
                    // ms and a gold dot the rest of the time.
                    double ct = (now - fx.CallStartMs) % 1500.0;
                    if (ct < 170.0 || (ct >= 300.0 && ct < 470.0))
                    { Put(ccx, ccy, White); Put(ccx + 1, ccy, White); Put(ccx - 1, ccy, White); Put(ccx, ccy + 1, White); Put(ccx, ccy - 1, White); }
                    else Put(ccx, ccy, Gold2Ring);
                    // Two rings start at 0 and 300 ms and grow every 80 ms from radius 2 to 7 over
                    // 480 ms; at ct 350 the first has radius 6 and the second radius 2.
                    for (int k = 0; k < 2; k++)
                    {
                        double tt = ct - k * 300.0;
                        if (tt < 0.0 || tt >= 480.0) continue;
                        int r = 2 + Math.Min(5, (int)(tt / 80.0));
                        PutRing(ccx, ccy, r, r < 4 ? Gold2Ring : Gold3Ring);
                    }
                    drawn++;
                }
            }

            // focus pulse
            if (frame.Focus >= 0 && frame.Focus < markets.Length && frame.Own[frame.Focus] >= 1)
            {
                double sx, sy, vz;
                Project(markets[frame.Focus].Centre, out sx, out sy, out vz);
                if (vz > 0.10)
                {
                    // A ring of 22 dots on a slightly flattened ellipse whose radius breathes
                    // between 5.2 and 7.8 pixels per 86 units of globe radius; the bright head
                    // moves one dot per 90 ms, and odd dots more than 9 steps behind it are
                    // dropped.
                    double pr = R / 86.0;
                    double orbit = (6.5 + 1.3 * Math.Sin(now / 520.0)) * pr;
                    double head = (now / 90.0) % 22.0;
                    for (int j = 0; j < 22; j++)
                    {
                        double heat = ((j - head) % 22.0 + 22.0) % 22.0;
                        if (heat > 9.0 && (j & 1) != 0) continue;
                        double a = (j / 22.0) * Math.PI * 2.0;
                        Put(sx + Math.Cos(a) * orbit, sy + Math.Sin(a) * orbit * 0.92,
                            heat < 1.5 ? White : heat < 4.0 ? Gold2Ring : Gold3Ring);
                    }
                }
            }

            // finale wheel
            if (fx.FinaleRunning)
            {
                // The wheel runs 7000 ms; at the end EndFinale is called and the flag is raised
                // for Render and ConsumeFinaleEnded.
                double prog = (now - fx.FinaleStartMs) / 7000.0;
                if (prog >= 1.0) { fx.EndFinale(); finaleEndedThisFrame = true; }
                else if (prog >= 0.0)
                {
                    // A meridian sweeps westward one full turn from the start longitude, drawn
                    // every half degree between 84 S and 84 N, alternating colours each step with
                    // a darker pixel to its right.
                    double wheelLon = fx.FinaleStartLongitude - 360.0 * prog;
                    for (double lat = -84.0; lat <= 84.0; lat += 0.5)
                    {
                        double sx, sy, vz;
                        Project(FranchiseGlobeVector.FromLatLon(lat, wheelLon), out sx, out sy, out vz);
                        if (vz < 0.0) continue;
                        Put(sx, sy, (((int)(lat * 2.0)) & 1) != 0 ? Midnight1 : White);
                        Put(sx + 1.0, sy, Midnight2);
                    }
                    for (int mi = 0; mi < markets.Length; mi++)
                    {
                        if (fx.FinaleHit[mi] || frame.Own[mi] < 1) continue;
                        // A market is hit once the wheel has turned through its westward distance
                        // from the start longitude, as a fraction of 360; a market 90 degrees west
                        // is hit at prog 0.25.
                        double diff = ((fx.FinaleStartLongitude - markets[mi].Longitude) % 360.0 + 360.0) % 360.0;
                        double ph = diff / 360.0;
                        if (prog < ph) continue;
                        // Each owned market is hit once per finale: its flash time makes
                        // DrawLights flash its lights on the following frames, and it launches
                        // min(6, 1 + owned / 22) sparks, 3 for 50 seats.
                        fx.FinaleHit[mi] = true;
                        fx.FlashMs[mi] = now;
                        int bursts = Math.Min(6, 1 + frame.Own[mi] / 22);
                        for (int j = 0; j < bursts; j++)
                        {
                            // Three random draws per spark, in fixed order, pick the seat, a start
                            // delay of up to 320 ms and the colour.
                            int idx = (int)(fx.NextSparkRandom() * markets[mi].Quota);
                            double when = now + fx.NextSparkRandom() * 320.0;
                            uint col = SparkColors[(int)(fx.NextSparkRandom() * 6.0)];
                            fx.AddSpark(markets[mi].GetSeat(idx), when, col);
                        }
                    }
                }
            }

            // sparks
            keep = 0;
            // Sparks live 900 ms from their start; delayed ones stay queued and are skipped while
            // their age is negative.
            for (int i = 0; i < fx.SparkCount; i++)
                if (now - fx.Sparks[i].StartMs < 900.0) fx.Sparks[keep++] = fx.Sparks[i];
            fx.SparkCount = keep;
            for (int i = 0; i < fx.SparkCount; i++)
            {
                ref FranchiseGlobeEffects.Spark s = ref fx.Sparks[i];
                double sg = now - s.StartMs;
                if (sg < 0.0) continue;
                double sx0, sy0, vz;
                Project(s.Point, out sx0, out sy0, out vz);
                if (vz < 0.05) continue;
                int cx2 = (int)sx0, cy2 = (int)sy0;
                // For 450 ms the spark rises up to 9 pixels above its seat, a white head with a
                // dim pixel under it.
                if (sg < 450.0)
                {
                    int rsy = Round(sg / 450.0 * 9.0);
                    Put(cx2, cy2 - rsy, White);
                    Put(cx2, cy2 - rsy + 1, Gold3Ring);
                }
                else
                {
                    // Then it bursts 9 pixels up: arms grow one pixel per 120 ms, and from arm 2
                    // diagonal pixels one step shorter appear, dimmed once arms exceed 2; at 700
                    // ms the arms are 3 long.
                    int arm = 1 + (int)((sg - 450.0) / 120.0);
                    int oy0 = cy2 - 9;
                    Put(cx2 + arm, oy0, s.Color); Put(cx2 - arm, oy0, s.Color);
                    Put(cx2, oy0 + arm, s.Color); Put(cx2, oy0 - arm, s.Color);
                    if (arm > 1)
                    {
                        uint dim = arm > 2 ? Gold3Ring : s.Color;
                        Put(cx2 + (arm - 1), oy0 + (arm - 1), dim);
                        Put(cx2 - (arm - 1), oy0 + (arm - 1), dim);
                        Put(cx2 + (arm - 1), oy0 - (arm - 1), dim);
                        Put(cx2 - (arm - 1), oy0 - (arm - 1), dim);
                    }
                }
            }
            return drawn;
        }

        /// <summary>
        /// True (once) after the finale wheel has finished.
        /// </summary>
        public bool ConsumeFinaleEnded()
        {
            // Reading clears the flag, which also stops Render from reapplying the camera hold.
            bool v = finaleEndedThisFrame;
            finaleEndedThisFrame = false;
            return v;
        }

        // ---------------- query ----------------

        public int MarketAt(int x, int y, out bool isFlagshipSite)
        {
            isFlagshipSite = false;
            // Hit-tests the last Render; before any Render or off the buffer it returns -1.
            if (!hasFrame || x < 0 || y < 0 || x >= Width || y >= Height) return -1;
            // Flagship sites win over territory within a 7 x 7 box around each site, the first
            // recorded site first.
            for (int i = 0; i < siteCount; i++)
                if (Math.Abs(x - siteX[i]) <= 3 && Math.Abs(y - siteY[i]) <= 3)
                { isFlagshipSite = true; return siteMarket[i]; }
            int p = y * Width + x;
            // Land pixels return their market index directly; off-sphere and below-reveal pixels
            // return -1.
            int t = territory[p];
            if (t >= 0) return t;
            if (t == -2) return -1;                       // not the sphere

            // sea pixel: nearest market centre or anchor
            if (cacheKind == null || cacheKind[p] != 2) return -1;
            // Sea pixels fall back to the nearest catalog market centre or anchor within 4.5
            // degrees of great-circle distance, using the cached latitude and the longitude after
            // the last yaw; the returned index is the catalog position.
            float lat = (float)cacheLatitude[p];
            float lon = (float)PixelLongitude(p);
            int best = -1;
            double bestDeg = 4.5;
            var markets = FranchiseWorldCatalog.Markets;
            for (int i = 0; i < markets.Count; i++)
            {
                var m = markets[i];
                double d = FranchiseWorldCatalog.GreatCircleDegrees(lat, lon, m.Latitude, m.Longitude);
                if (d < bestDeg) { bestDeg = d; best = i; }
                for (int k = 0; k < m.Anchors.Count; k++)
                {
                    d = FranchiseWorldCatalog.GreatCircleDegrees(lat, lon, m.Anchors[k].Latitude, m.Anchors[k].Longitude);
                    if (d < bestDeg) { bestDeg = d; best = i; }
                }
            }
            return best;
        }

        public bool IsOnCall(int x, int y)
        {
            if (!callOnScreen || !callFront) return false;
            double dx = x - callX, dy = y - callY;
            // The pip answers within a radius of 8 pixels.
            return Math.Sqrt(dx * dx + dy * dy) <= 8.0;
        }

        public bool TryGetCallTexel(out int x, out int y)
        {
            // The coordinates are written even when it returns false.
            x = callX; y = callY;
            return callOnScreen && callFront;
        }

        public bool TryProject(FranchiseGlobeVector v, out double x, out double y)
        {
            // Uses the camera from the last Render; true only for the front hemisphere, though x
            // and y are filled either way.
            if (!hasFrame)
            {
                x = 0.0; y = 0.0;
                return false;
            }
            double vz;
            Project(v, out x, out y, out vz);
            return vz > 0.0;
        }
    }
}
