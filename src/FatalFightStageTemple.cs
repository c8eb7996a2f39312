/*
 * Builds a forest temple stage once, in the constructor, and draws it every frame. The constructor
 * turns character-row motifs into textures, then fills two meshes (ground and temple) and builds
 * four wrapping pixel strips. DrawBackdrop paints the 2D background: mist, far trees, trunks and
 * canopy, each scrolled by camera X times its own rate, with mist bands laid between them.
 * DrawFloor renders the two meshes with a shared palette and texture array. FloorQuad, BoxTex,
 * Pillar and RoofBeam all map world coordinates to texels as (coord + 64) * 32, so the stone
 * pattern runs on unbroken from one face to the next.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The forest temple stage: a stone gate with two pillars, a lintel and a
    /// stepped roof beam on a raised platform, flanked by stone lanterns, over
    /// a forest floor. Behind it four pixel strips scroll at their own parallax
    /// rates -- two rows of distant trees, the near trunks and the canopy --
    /// with dithered mist bands laid between them.
    /// </summary>
    public sealed class FatalFightStageTemple : FatalFightStage
    {
        /// <summary>
        /// Texels per world unit. One unit spans 32 texels, the width of each stone motif, so a
        /// one-unit flagstone tile shows the motif once and a three-unit box face shows it three
        /// times.
        /// </summary>
        private const float Texels = 32f;
        /// <summary>
        /// Vertical coordinates use (UvBias - y) * Texels instead, so a higher point gets a smaller
        /// v and motif rows run top to bottom as y rises. For example, x = -15 gives u = (-15 + 64)
        /// * 32 = 1568.
        /// </summary>
        private const float UvBias = 64f; // UV = world * 32 + 64 keeps texture coordinates positive

        private const float GateZ = 10.6f;      // the gate's face
        private const float PlatformTop = 0.5f; // the melee footing
        /// <summary>
        /// The platform runs in depth from z 8.8 to 13, between the step at the front and the back
        /// edge.
        /// </summary>
        private const float PlatformFront = 8.8f;
        private const float PlatformBack = 13f;
        /// <summary>
        /// The platform spans x from -4.6 to 4.6. That is wide enough for the lanterns at x ±3.55,
        /// whose caps reach 0.34 to either side.
        /// </summary>
        private const float PlatformHalf = 4.6f;
        /// <summary>
        /// Centre of each pillar, mirrored to x = ±2.05 by the side loop in BuildTemple.
        /// </summary>
        private const float PillarX = 2.05f;

        /// <summary>
        /// Raster rows where the far strips are drawn: far A from row 30 and far B from row 40. The
        /// canopy strip is built FarARow (30) rows tall, so it ends exactly where far A starts.
        /// </summary>
        private const int FarARow = 30;
        private const int FarBRow = 40;
        /// <summary>
        /// Rows above this are filled with mist before the far strips are drawn; the forest-dark
        /// fill starts here.
        /// </summary>
        private const int GroundRow = 116;
        /// <summary>
        /// Pixels of scroll per unit of camera X. At camera X = 1, far A shifts 4 pixels and the
        /// canopy 18, so nearer layers slide faster.
        /// </summary>
        private const float FarARate = 4f;
        private const float FarBRate = 7f;
        private const float TrunkRate = 14f;
        private const float CanopyRate = 18f;

        /// <summary>
        /// Each stone ramp lists its colours in StoneKeys order ("#o+-mM"), so Grout is the joint
        /// colour '#'.
        /// </summary>
        private static readonly Color32 Grout = FatalFightPalette.Rgb(38, 44, 32);
        private static readonly Color32 StoneMid = FatalFightPalette.Rgb(92, 100, 82);
        private static readonly Color32 StoneLit = FatalFightPalette.Rgb(120, 128, 104);
        private static readonly Color32 StoneShade = FatalFightPalette.Rgb(70, 78, 62);
        private static readonly Color32 Moss = FatalFightPalette.Rgb(46, 72, 22);
        private static readonly Color32 MossLit = FatalFightPalette.Rgb(78, 110, 30);
        private static readonly Color32 GateJoint = FatalFightPalette.Rgb(30, 36, 26);
        private static readonly Color32 GateMid = FatalFightPalette.Rgb(70, 80, 60);
        private static readonly Color32 GateLit = FatalFightPalette.Rgb(92, 102, 78);
        private static readonly Color32 GateShade = FatalFightPalette.Rgb(54, 62, 46);
        private static readonly Color32 MistPale = FatalFightPalette.Rgb(76, 118, 42); // the mist and the sky behind it

        // Stone motifs, keyed by StoneKeys: '#' joint, 'o' face, '+' lit edge,
        // '-' shaded edge, 'm'/'M' moss.
        private static readonly string[] Flagstones = new[]
        {
            "+M+++++++++++#o++++++++++++#m+M+",
            "oooooooooooo-#+ooooooooooo##+ooo",
            "oooooooooooo-#+ooooooooooo-#+ooo",
            "oooo#-oooooo-#+ooooooooooo-#+ooo",
            "ooooo#-ooooo-m+ooooooooooo-#+ooo",
            "ooooo#-ooooo-mMooooooooooo-#+ooo",
            "oooooo#-oooo-m+ooooooooooo-#+ooo",
            "ooooooo#-ooo-#+ooooooooooo-#+ooo",
            "ooooooo#-ooo-#+ooooooooooo-#+ooo",
            "oooooooooooo-#+ooooooooooo-#+ooo",
            "oooooooooooo-#+ooooooooooo-#+ooo",
            "----MM-M----##+------------#+---",
            "##mMmmmmmm######################",
            "+++++MM#o++++++++++++#++++++++++",
            "oooooo-#+o-o-o-o-o-o-#+ooooooooo",
            "oooooo-#+ooooooooooo-#+ooooooooo",
            "oooooo-#+o-o-o-o-o-o-#+ooooooooo",
            "oooooo-#+ooooooooooo-#+ooooooooo",
            "oooooo-#+o-o-o-o-o-o-#+ooooooooo",
            "oooooo-#+ooooooooooo-m+ooooooooo",
            "-------#+----------M#m+M--------",
            "#################mMmmmmmm#######",
            "#+++#o+++++++++++++#MmM+++++++++",
            "ooo-#+oooooooooooo-#+ooooooooooo",
            "ooo-#+oooooooooooo-#+o+o+o+o+ooo",
            "ooo-#+oooooooooooo-#+ooooooooooo",
            "ooo-#+oooooooooooo-#+o+ooo+ooooo",
            "ooo-#+oooooooooooo-#+ooooooooooo",
            "ooo-#+oooooooooooo-#+o+o+o+o+ooo",
            "ooo-#+oooooooooooo-#+ooooooooooo",
            "----#+-------------#+-----Mm-M--",
            "mmm######################mmmmmmm",
        };

        // The platform's blocks.
        private static readonly string[] Blocks = new[]
        {
            "+++++++++++++++#++++++++M++M+++#",
            "+ooooooooooooo-#+ooooooooooooo-#",
            "+ooo-ooooooooo-#+ooooooooooooo-#",
            "+ooooooooooooo-#+ooooooooooooo-#",
            "+ooooooooooooo-#+ooo-ooooooooo-#",
            "+ooooooooooooo-#+ooooooooooooo-#",
            "+--------------#+--------------#",
            "################################",
            "+++++++#+++++++++++++++#++++++++",
            "oooooo-#+-ooo-ooo-ooo--#+ooooooo",
            "oooooo-#+o-o-o-o-o-o-o-#+ooooooo",
            "oooooo-#+oo-ooo-ooo-oo-#+oooo-oo",
            "oooooo-#+o-o-o-o-o-o-o-#+ooooooo",
            "oooooo-#+-ooo-ooo-ooo--#+ooooooo",
            "--MM---#+--------------#+-------",
            "mmmmmm##########################",
            "+M+++++++++#+++++++++++++++#++++",
            "oooooooooo-#+ooo#ooooooooo-#+ooo",
            "oooooooooo-#+oooo#oooooooo-#+ooo",
            "oooooooooo-#+oooo#oooooooo-#+ooo",
            "oooooooooo-#+ooooo#ooooooo-#+ooo",
            "oooooooooo-#+ooooooooooooo-#+ooo",
            "-----------#+--------------#+---",
            "################################",
            "+++#+++++++++++++++#++++++++++++",
            "oo-#+ooooooooooooo-#+ooooooooooo",
            "oo-#+ooooooooooooo-#+ooooooooooo",
            "oo-#+o-ooooooooooo-#+ooooooooooo",
            "oo-#+oooooooo-oooo-#+ooooooooooo",
            "oo-#+ooooooooooooo-#+ooooooooooo",
            "---#+--------------#+--M-M------",
            "#####################mmmmmmmm###",
        };

        // The gate's weathered stone.
        private static readonly string[] Weathered = new[]
        {
            "+++++mMmMm-m++++++++mMm+++++++++",
            "oooooommmoooooooooooomooooooo-oo",
            "ooo-ooomoo-oooooooooooooooooo-oo",
            "ooo-ooooooooooooooooooooooooo-oo",
            "+oo-+ooooo-ooooo+ooo+oooooooo-oo",
            "ooo-ooooooooooooooooooooooooo-oo",
            "ooo-oooooo-oooooo-ooooooooooo-oo",
            "ooo-ooooooooooooo-ooooooooooo-oo",
            "ooo-oooo+o-o#oooo-oooooo+ooo+-oo",
            "ooo-ooooooooo#ooo-ooooooooooo-oo",
            "ooo-oooooo-oo#ooo-oooooooooooooo",
            "ooo-oooooooooo#oo-oooooooooooooo",
            "ooo-oooo+o-o+oooo-oooooo-ooo+ooo",
            "ooo-ooooooooooooo-oooooooooooooo",
            "ooo-oooooo-oooooo-oooooo-ooooooo",
            "ooo-oooooooooooooooooooooooooooo",
            "+oo-+ooooo-ooooo+ooo+ooo-ooooooo",
            "ooo-ooooooooooooooooooooooomoooo",
            "ooo-oooooo-ooooooooooooo-ooooooo",
            "ooo-oooooooooooooooooooooooooooo",
            "+oo-+ooooo-ooooo+ooo+ooo-ooooooo",
            "oooooooooooooooooooooooooooooooo",
            "oooooooooo-oooMmoooooooo-ooooooo",
            "oooooooooooooomooooooooooooooooo",
            "oooooooo+o-o+ooooooooooo-ooo+ooo",
            "oooooooooooooooooooooooooooooooo",
            "oooooooooo-ooooooooooooo-ooooooo",
            "oooooooooooooooooooooooooooooooo",
            "oooooooo+o-o+ooooooooooo-ooo+ooo",
            "oooooooooooooooooooooooooooooooo",
            "--------------------------------",
            "################################",
        };

        /// <summary>
        /// 16×16 tile keyed "kdm", mapped in the constructor to ForestDark, ForestMid and Moss.
        /// FloorQuad samples it at half scale.
        /// </summary>
        private static readonly string[] ForestFloor = new[]
        {
            "kkdkkkkkdkkkkkkk",
            "kdmdkkkdmdkkdkkk",
            "kkdmdkdmdkkdmdkk",
            "kkkdkkkdkkkkdkkk",
            "kkkkkkkkkkkkkkdk",
            "kdkkkkdkkkkkkdmd",
            "dmdkkdmdkkkkkkdk",
            "kdkkkkdmdkkdkkkk",
            "kkkkkkkdkkdmdkkk",
            "kkkdkkkkkkkdkkkk",
            "kkdmdkkkkkkkkkdk",
            "kkkdkkdkkkkkkdmd",
            "kkkkkdmdkkdkkkdk",
            "kdkkkkdkkdmdkkkk",
            "dmdkkkkkkkdkkkkk",
            "kdkkkkkkkkkkkdkk"
        };

        // Distant conifers, '.' clear.
        private static readonly string[] FarFir = new[]
        {
            "......a......",
            "......a......",
            ".....aa......",
            ".....aaa.....",
            "....aaaa.....",
            ".....aaaa....",
            "....aaaaa....",
            "...aaaaaaa...",
            ".....aaaa....",
            "....aaaaaa...",
            "...aaaaaaa...",
            "..aaaaaaaaa..",
            "....aaaaaa...",
            "...aaaaaaaa..",
            "..aaaaaaaaaa.",
            ".aaaaaaaaaaa.",
            "...aaaaaaaa..",
            "..aaaaaaaaaa.",
            ".aaaaaaaaaaaa",
            "aaaaaaaaaaaaa",
            "...aaaaaaa...",
            "..aaaaaaaaa..",
            ".aaaaaaaaaaa.",
            "aaaaaaaaaaaaa",
            "....aaaaa....",
        };

        /// <summary>
        /// Round crown motif, 17 wide and 12 tall, chosen by motif code 1 in the far placements.
        /// BuildFarStrip gives it a two-column trunk instead of the fir's one.
        /// </summary>
        private static readonly string[] FarCrown = new[]
        {
            "......aaaa.......",
            "....aaaaaaaa.....",
            "...aaaaaaaaaaa...",
            "..aaaaaaaaaaaaa..",
            ".aaaaaaaaaaaaaa..",
            ".aaaaaaaaaaaaaaa.",
            "aaaaaaaaaaaaaaaaa",
            "aaaaaaaaaaaaaaaa.",
            ".aaaaaaaaaaaaaaaa",
            "..aaaaaaaaaaaaaa.",
            "..aaaa.aaaaa.aa..",
            "...a.....a.......",
        };

        // Keys into the bark palette: l light, d dark, k deepest, x flecks.
        private static readonly string[] BarkWide = new[]
        {
            "lldddddkkk",
            "lddxddddkk",
            "lldddddkkk",
            "ldddddxdkk",
            "lldddddkkk",
            "lldxdddkkk",
            "ldddddddkk",
            "lldddxddkk"
        };

        /// <summary>
        /// Six-column bark tile used for thin trunks, stamped repeatedly down the trunk just like
        /// BarkWide.
        /// </summary>
        private static readonly string[] BarkThin = new[]
        {
            "ldddkk",
            "lddxkk",
            "ldddkk",
            "lxddkk",
            "ldddkk",
            "ldddkx"
        };

        /// <summary>
        /// The flared foot is 18 columns wide. BuildTrunkStrip stamps it 4 columns left of a
        /// 10-wide trunk, so it overhangs each side by 4 (4 + 10 + 4 = 18).
        /// </summary>
        private static readonly string[] RootsWide = new[]
        {
            "....lldddddkkk....",
            "...lldddddddkkk...",
            "..llddddxddddkkk..",
            ".lldddddddddddkkk.",
            "lldd.dddddddd.dkkk",
            "ld....ddddd....kkk"
        };

        /// <summary>
        /// Drawn as-is for a left branch and mirrored for a right one, with its light end at the
        /// left touching the trunk on the left side.
        /// </summary>
        private static readonly string[] Branch = new[]
        {
            "ll......",
            "lld.....",
            ".lldd...",
            "..llddd.",
            "....lddk"
        };

        // Canopy keys: k deepest, d dark, m mid, l light; '.' clear.
        private static readonly string[] CanopyClump = new[]
        {
            "kkkkkkkkkkkkkkkkkkkkkkkkkkkkkkkk",
            "kkkkkkdkkkkkkkkkkkkkkdkkkkkkkkkk",
            "kkkkkddmdkkkkkkdkkkkddmdkkkkkkkk",
            "kkkdddmlmddkkkdmdkkdmmlmdkkkdkkk",
            "kkddmmllmmdkkdmlmdkddmmmddkdmdkk",
            "kddmdmmmdmddkddmddkkdddmddkkdkkk",
            "kkdddddddddkkkdddkkkkkdddkkkkkkk",
            ".kkkdddkkkkkk.kkkkk.kkkkkkk.kkk.",
            "..kkkkk.kkk....kkk...kkkk.....k.",
            "...kk....k......k.....kk........"
        };

        // How many dithered rows a mist band's edge reaches past its core,
        // per four-pixel column group.
        private static readonly int[] MistEdge = new[] { 1, 2, 3, 3, 2, 1, 0, 1, 2, 2, 3, 2, 1, 0, 0, 1 };

        // x, base row, motif (0 fir, 1 crown).
        private static readonly int[] FarAPlacement =
        {
            4, 70, 0, 22, 62, 1, 44, 74, 0, 70, 66, 0, 96, 60, 1, 122, 72, 0,
            150, 68, 0, 176, 62, 1, 200, 74, 0, 226, 66, 0, 250, 61, 1, 276, 73, 0,
            300, 64, 0, 326, 70, 1, 350, 62, 0, 372, 75, 0, 394, 65, 1
        };
        /// <summary>
        /// Same triple layout as FarAPlacement: 14 trees whose base rows sit at 73–79 of an 80-row
        /// strip, so their trunk lines are only a few pixels long.
        /// </summary>
        private static readonly int[] FarBPlacement =
        {
            12, 78, 1, 38, 76, 0, 66, 79, 0, 104, 74, 1, 136, 78, 0, 168, 77, 0,
            196, 73, 1, 232, 79, 0, 258, 76, 0, 288, 75, 1, 318, 79, 0, 346, 74, 0,
            378, 77, 1, 404, 78, 0
        };
        // x, trunk height, bark (0 wide, 1 thin), branch side (0 none, 1 left,
        // 2 right), branch row.
        private static readonly int[] TrunkPlacement =
        {
            18, 118, 0, 1, 40,
            92, 124, 1, 0, 0,
            150, 114, 0, 2, 58,
            236, 121, 1, 1, 28,
            300, 116, 0, 0, 0,
            374, 122, 1, 2, 46
        };

        /// <summary>
        /// Pairs of x and top row for each canopy clump. Clumps are 10 rows tall and start no lower
        /// than row 18, so they end by row 27 of the 30-row strip. Every second pair is mirrored.
        /// </summary>
        private static readonly int[] CanopyPlacement =
        {
            0, 6, 18, 12, 34, 3, 52, 16, 70, 8, 90, 14, 108, 4, 126, 18, 146, 9,
            164, 2, 182, 13, 202, 7, 220, 17, 240, 5, 258, 11, 278, 15, 298, 3,
            316, 10, 336, 16, 356, 6, 376, 13, 394, 4, 414, 17, 434, 9
        };

        /// <summary>
        /// Indices into the four-entry palette built in the constructor, in its order: GateMid,
        /// ForestDeep, Moss, GateJoint.
        /// </summary>
        private const int SlotStone = 0;
        private const int SlotDark = 1;
        private const int SlotMoss = 2;
        private const int SlotInset = 3;
        /// <summary>
        /// Indices into the textures array, in the order the constructor builds it: flagstones,
        /// blocks, forest floor, weathered gate stone.
        /// </summary>
        private const int TexFlag = 0;
        private const int TexBlock = 1;
        private const int TexForest = 2;
        private const int TexGate = 3;

        /// <summary>
        /// Both meshes are filled once by BuildGround and BuildTemple and drawn unchanged by
        /// DrawFloor with the identity transform.
        /// </summary>
        private readonly FatalFightMesh ground = new FatalFightMesh();
        private readonly FatalFightMesh temple = new FatalFightMesh();
        /// <summary>
        /// The palette and the textures are passed together with both meshes to every
        /// FatalFightMesh.Draw call in DrawFloor.
        /// </summary>
        private readonly Color32[] palette;
        private readonly FatalFightTexture[] textures;
        /// <summary>
        /// Pre-rendered backdrop strips, blitted with horizontal wrap in DrawBackdrop at their
        /// layer's scroll.
        /// </summary>
        private readonly FatalFightTexture farA;
        private readonly FatalFightTexture farB;
        private readonly FatalFightTexture trunks;
        private readonly FatalFightTexture canopy;

        /// <summary>
        /// Sets the stage's Left and Right bounds and its clear and shadow colours, builds the
        /// textures and palette, and then the meshes and strips. The strip fields are readonly, so
        /// they can only be built here.
        /// </summary>
        public FatalFightStageTemple()
        {
            // Left and Right bound the stage at x = ±5.5. The floor geometry reaches much wider:
            // flagstones to ±12 and forest to ±15.
            Left = -5.5f;
            Right = 5.5f;
            // Matches the colour that DrawBackdrop fills the sky rows with, and the colour of the
            // mist bands.
            ClearColor = MistPale;
            ShadowColor = Grout;

            // One colour per StoneKeys character: '#' Grout, 'o' StoneMid, '+' StoneLit, '-'
            // StoneShade, 'm' Moss, 'M' MossLit. The gate texture keeps the same keys but swaps in
            // its own darker ramp.
            Color32[] ramps = { Grout, StoneMid, StoneLit, StoneShade, Moss, MossLit };
            textures = new[]
            {
                FatalFightTexture.FromRows(Flagstones, StoneKeys, ramps, true),
                FatalFightTexture.FromRows(Blocks, StoneKeys, ramps, true),
                FatalFightTexture.FromRows(ForestFloor, "kdm", new[] { FatalFightPalette.ForestDark, FatalFightPalette.ForestMid, Moss }, true),
                FatalFightTexture.FromRows(Weathered, StoneKeys, new[] { GateJoint, GateMid, GateLit, GateShade, Moss, MossLit }, true)
            };
            // Order must match the Slot constants: GateMid is slot 0, ForestDeep 1, Moss 2,
            // GateJoint 3.
            palette = new[] { GateMid, FatalFightPalette.ForestDeep, Moss, GateJoint };

            BuildGround();
            BuildTemple();
            // Each strip has a different width (416, 432, 440, 456), so the layers' wrap points
            // never line up. The far strips are 80 rows tall and the trunks 128.
            farA = BuildFarStrip(416, 80, FarAPlacement, FatalFightPalette.ForestLight);
            farB = BuildFarStrip(432, 80, FarBPlacement, FatalFightPalette.ForestMid);
            trunks = BuildTrunkStrip(440, 128);
            // The canopy strip's height is FarARow, so it fills rows 0–29 above the first far
            // strip.
            canopy = BuildCanopyStrip(456, FarARow);
        }

        // Keys of the stone motifs, in the order of their colour ramps.
        private const string StoneKeys = "#o+-mM";
        /// <summary>
        /// Bark keys map to ForestMid, ForestDark, ForestDeep, ForestDeep, so 'x' flecks draw the
        /// same colour as 'k'.
        /// </summary>
        private const string BarkKeys = "ldkx";
        /// <summary>
        /// Canopy keys map in order to ForestDeep, ForestDark, ForestMid and ForestLight.
        /// </summary>
        private const string CanopyKeys = "kdml";

        /// <summary>
        /// Lays flagstone bands from z -2.5 to 7.8, then forest tiles out to z 19.8, with a kerb
        /// between them. The forest loops give four rows (z0 = 7.8, 10.8, 13.8, 16.8) of ten tiles
        /// each, covering x from -15 to 15.
        /// </summary>
        private void BuildGround()
        {
            int floor = 7;
            // Nine edges make eight depth bands. The last edge, 7.8, is where the forest floor
            // begins.
            float[] z = { -2.5f, -1.5f, -0.5f, 0.5f, 1.5f, 2.5f, 3.5f, 5.5f, 7.8f };
            for (int b = 0; b + 1 < z.Length; b++)
            {
                float z0 = z[b], z1 = z[b + 1];
                // Bands starting before z = 3 use one-unit tiles over x -9..9, which is 18 quads.
                // Farther bands use two-unit tiles over x -12..12: the band from 3.5 to 5.5 gets x
                // = -12, -10, …, 10, which is 12 quads.
                float step = z0 < 3f ? 1f : 2f;
                float half = z0 < 3f ? 9f : 12f;
                // The 0.01 margin keeps float drift in x from adding one extra tile past half.
                for (float x = -half; x < half - 0.01f; x += step)
                    FloorQuad(ground, x, x + step, z0, z1, 0f, TexFlag, floor);
            }

            // The forest floor beyond, in three-unit tiles.
            for (float z0 = 7.8f; z0 < 19.7f; z0 += 3f)
                for (float x = -15f; x < 14.9f; x += 3f)
                    FloorQuad(ground, x, x + 3f, z0, z0 + 3f, 0f, TexForest, floor);
            // Eight kerb boxes, 3 units wide, cover x -12..12 at z 7.7–7.95. They straddle the
            // seam at 7.8 where the flagstones meet the forest, and end at 7.95, where the
            // temple's step begins.
            for (float x = -12f; x < 11.9f; x += 3f)
            {
                // A low kerb of block stone along the forest's edge.
                BoxTex(ground, new Dunk98Vec3(x, 0f, 7.7f),
                       new Dunk98Vec3(x + 3f, 0.1f, 7.95f), TexBlock, TexBlock, floor);
            }
        }

        /// <summary>
        /// Stacks the temple from the ground up. The step (height 0.25) and platform (top 0.5) come
        /// first, then the pillar bases (0.5–0.76) and shafts (0.76–3.55). Above them sit the
        /// lintel (2.72–2.98), the keystone (2.98–3.36), the eaves band (3.36–3.58) and the roof
        /// beam (from 3.6). The keystone's face quad sits at GateZ - 0.125, 0.005 in front of the
        /// keystone box, so it lies just proud of that face.
        /// </summary>
        private void BuildTemple()
        {
            int stone = 7;
            FatalFightMesh m = temple;

            // The step and the platform.
            BoxTex(m, new Dunk98Vec3(-3.1f, 0f, 7.95f), new Dunk98Vec3(3.1f, 0.25f, PlatformFront),
                   TexBlock, TexFlag, stone);
            // Front and sides take block texture, the top takes flagstones. BoxTex maps a box top
            // through the same x/z texel grid as FloorQuad.
            BoxTex(m, new Dunk98Vec3(-PlatformHalf, 0f, PlatformFront), new Dunk98Vec3(PlatformHalf, PlatformTop, PlatformBack),
                   TexBlock, TexFlag, stone);

            // side is -1, then 1, mirroring each pillar and lantern about x = 0.
            for (int side = -1; side <= 1; side += 2)
            {
                // The base block below runs z 10.18–11.02: a 0.84-unit square centred on the
                // pillar at GateZ.
                float px = side * PillarX;
                // The pillar's base block.
                BoxTex(m, new Dunk98Vec3(px - 0.42f, 0.5f, 10.18f),
                       new Dunk98Vec3(px + 0.42f, 0.76f, GateZ + 0.42f), TexGate, TexGate, stone);
                // The shaft's face radius tapers from 0.29 at its foot to 0.25 at its top. It
                // rises through the lintel and eaves band to 3.55.
                Pillar(m, px, GateZ, 0.76f, 3.55f, 0.29f, 0.25f, stone);
                // Lanterns stand at x ±3.55, z 9.7: 0.9 units off the gate's face towards the
                // platform front.
                Lantern(m, side * 3.55f, 9.7f, stone);
            }

            // The lintel.
            BoxTex(m, new Dunk98Vec3(-2.75f, 2.72f, GateZ - 0.16f), new Dunk98Vec3(2.75f, 2.98f, GateZ + 0.16f),
                   TexGate, TexGate, stone);
            // The keystone.
            FatalFightShapes.Box(m, new Dunk98Vec3(-0.34f, 2.98f, GateZ - 0.12f), new Dunk98Vec3(0.34f, 3.36f, GateZ + 0.1f), 0);
            // Its face.
            m.AddQuad(new Dunk98Vec3(-0.24f, 3.04f, GateZ - 0.125f), new Dunk98Vec3(0.24f, 3.04f, GateZ - 0.125f),
                      new Dunk98Vec3(0.24f, 3.3f, GateZ - 0.125f), new Dunk98Vec3(-0.24f, 3.3f, GateZ - 0.125f),
                      new Dunk98Vec3(0f, 3.17f, GateZ), TexGate, stone);
            // The eaves band under the roof beam.
            BoxTex(m, new Dunk98Vec3(-2.95f, 3.36f, GateZ - 0.2f), new Dunk98Vec3(2.95f, 3.58f, GateZ + 0.2f),
                   TexGate, TexGate, stone);
            // The beam's lowest span starts at y 3.6, just above the eaves band's top at 3.58.
            RoofBeam(m, GateZ, stone);
        }

        // An octagonal shaft tapering from radius r0 at y0 to r1 at y1, its
        // texture wrapped around the faces.
        private static void Pillar(FatalFightMesh m, float cx, float cz, float y0, float y1, float r0, float r1, int flags)
        {
            // Scales r so it measures from the axis to each face's middle, not to a corner.
            // Corners sit at r / cos 22.5° ≈ 1.082 r, so r0 = 0.29 puts them 0.314 from the axis.
            float c = 1f / (float)System.Math.Cos(System.Math.PI / 8);
            // Each face is passed this point on the shaft's axis, the same way BoxTex passes a
            // box's centre.
            var centre = new Dunk98Vec3(cx, (y0 + y1) * 0.5f, cz);
            float distance = 0f;
            for (int face = 0; face < 8; face++)
            {
                // Starting at π/8 centres the faces on multiples of 45°, so four faces point
                // straight along ±x and ±z.
                double a0 = System.Math.PI / 8 + face * System.Math.PI / 4;
                double a1 = a0 + System.Math.PI / 4;
                var b0 = new Dunk98Vec3(cx + r0 * c * (float)System.Math.Cos(a0), y0, cz + r0 * c * (float)System.Math.Sin(a0));
                var b1 = new Dunk98Vec3(cx + r0 * c * (float)System.Math.Cos(a1), y0, cz + r0 * c * (float)System.Math.Sin(a1));
                var t1 = new Dunk98Vec3(cx + r1 * c * (float)System.Math.Cos(a1), y1, cz + r1 * c * (float)System.Math.Sin(a1));
                var t0 = new Dunk98Vec3(cx + r1 * c * (float)System.Math.Cos(a0), y1, cz + r1 * c * (float)System.Math.Sin(a0));
                // Face width in texels, measured at the foot. With r0 = 0.29 a face is 2 × 0.29 ×
                // tan 22.5° ≈ 0.24 units, about 7.7 texels.
                float span = (b1 - b0).Length() * Texels;
                // u runs on continuously around the octagon, offset 7 texels, so the stone wraps
                // without a jump between faces.
                float u = distance + 7f;
                // v comes from world height as in BoxTex, so the shaft's courses line up with the
                // base block and lintel at the same heights.
                m.AddQuadTex(b0, b1, t1, t0, centre, TexFlag, TexGate,
                             u, (UvBias - y0) * Texels, u + span, (UvBias - y0) * Texels,
                             u + span, (UvBias - y1) * Texels, u, (UvBias - y1) * Texels, flags);
                distance += span;
            }
        }

        // The roof beam: five spans rising towards the ends, each with a
        // front face, an underside and a top, and a cap at each end.
        private static void RoofBeam(FatalFightMesh m, float cz, int flags)
        {
            // Six breakpoints make five spans: two short outer spans on each side and a flat
            // centre from -2.4 to 2.4. Bottoms rise from 3.6 to 4.02 at the tips, and the beam
            // thins from 0.28 in the centre to 0.18 at the ends.
            float[] x = { -3.85f, -3.25f, -2.4f, 2.4f, 3.25f, 3.85f };
            float[] y0 = { 4.02f, 3.74f, 3.6f, 3.6f, 3.74f, 4.02f };
            float[] y1 = { 4.2f, 3.96f, 3.88f, 3.88f, 3.96f, 4.2f };
            // The beam is 0.6 units deep, centred on the gate's face.
            float front = cz - 0.30f, back = cz + 0.30f;
            for (int i = 0; i + 1 < x.Length; i++)
            {
                var mid = new Dunk98Vec3(x[i], (y0[i] + y1[i]) * 0.5f, cz);
                var midB = new Dunk98Vec3(x[i + 1], (y0[i + 1] + y1[i + 1]) * 0.5f, cz);
                var c = (mid + midB) * 0.5f;
                // u comes from x, and v is set per vertex from that corner's height. The front
                // face's stone therefore continues across spans and follows each slope.
                float ux0 = (x[i] + UvBias) * Texels, ux1 = (x[i + 1] + UvBias) * Texels;
                m.AddQuadTex(new Dunk98Vec3(x[i], y0[i], front), new Dunk98Vec3(x[i + 1], y0[i + 1], front),
                             new Dunk98Vec3(x[i + 1], y1[i + 1], front), new Dunk98Vec3(x[i], y1[i], front), c,
                             TexFlag, TexGate,
                             ux0, (UvBias - y0[i]) * Texels, ux1, (UvBias - y0[i + 1]) * Texels,
                             ux1, (UvBias - y1[i + 1]) * Texels, ux0, (UvBias - y1[i]) * Texels, flags);
                // Underside: u comes from x, and v is a fixed band from 2048 (UvBias × Texels) to
                // 2048 + 19.2. The 19.2 texels are the beam's 0.6-unit depth × 32. Its reference
                // point sits 0.5 above the span centre, inside the beam.
                m.AddQuadTex(new Dunk98Vec3(x[i], y0[i], front), new Dunk98Vec3(x[i + 1], y0[i + 1], front),
                             new Dunk98Vec3(x[i + 1], y0[i + 1], back), new Dunk98Vec3(x[i], y0[i], back), c + new Dunk98Vec3(0f, 0.5f, 0f),
                             TexFlag, TexGate, ux0, 2048f, ux1, 2048f, ux1, 2048f + 19.2f, ux0, 2048f + 19.2f, flags);
                // The top face is added with AddQuad and no texture coordinates. Its reference
                // point sits 0.5 below the span centre.
                m.AddQuad(new Dunk98Vec3(x[i], y1[i], front), new Dunk98Vec3(x[i + 1], y1[i + 1], front),
                          new Dunk98Vec3(x[i + 1], y1[i + 1], back), new Dunk98Vec3(x[i], y1[i], back),
                          c - new Dunk98Vec3(0f, 0.5f, 0f), TexForest, flags);
            }
            // end 0 caps the left tip (i = 0) and end 1 the right (i = 5). Each cap's reference
            // point lies one unit inward along x.
            for (int end = 0; end < 2; end++)
            {
                int i = end == 0 ? 0 : x.Length - 1;
                var nrm = new Dunk98Vec3(end == 0 ? x[i] + 1f : x[i] - 1f, (y0[i] + y1[i]) * 0.5f, cz);
                m.AddQuad(new Dunk98Vec3(x[i], y0[i], front), new Dunk98Vec3(x[i], y1[i], front),
                          new Dunk98Vec3(x[i], y1[i], back), new Dunk98Vec3(x[i], y0[i], back), nrm,
                          TexFlag, flags);
            }
        }

        // A stone lantern: a base, a short shaft, a table slab, the light box
        // with its lit opening, and a pyramid cap with a finial.
        private static void Lantern(FatalFightMesh m, float cx, float cz, int flags)
        {
            // Stands on the platform top (0.5). Base to 0.62, shaft to 1.22, slab to 1.30, light
            // box to 1.60, then the cap.
            float bottom = PlatformTop;
            FatalFightShapes.Box(m, new Dunk98Vec3(cx - 0.26f, bottom, cz - 0.26f), new Dunk98Vec3(cx + 0.26f, bottom + 0.12f, cz + 0.26f), 0);
            // The shaft.
            Pillar(m, cx, cz, bottom + 0.12f, bottom + 0.72f, 0.11f, 0.09f, flags);
            // The table slab.
            FatalFightShapes.Box(m, new Dunk98Vec3(cx - 0.25f, bottom + 0.72f, cz - 0.25f), new Dunk98Vec3(cx + 0.25f, bottom + 0.80f, cz + 0.25f), 0);
            // The light box.
            FatalFightShapes.Box(m, new Dunk98Vec3(cx - 0.18f, bottom + 0.80f, cz - 0.18f), new Dunk98Vec3(cx + 0.18f, bottom + 1.10f, cz + 0.18f), 0);

            // The lit opening on its front face.
            m.AddQuad(new Dunk98Vec3(cx - 0.08f, bottom + 0.86f, cz - 0.185f), new Dunk98Vec3(cx + 0.08f, bottom + 0.86f, cz - 0.185f),
                      new Dunk98Vec3(cx + 0.08f, bottom + 1.04f, cz - 0.185f), new Dunk98Vec3(cx - 0.08f, bottom + 1.04f, cz - 0.185f),
                      new Dunk98Vec3(cx, bottom + 0.95f, cz), SlotDark, flags | 32);
            // The cap: four sloping sides over a square underside.
            float r = 0.34f;
            // The cap rests on the light box's top. Its 0.68-unit square overhangs the 0.36-unit
            // box by 0.16 on each side.
            float sill = bottom + 1.1f;
            var top = new Dunk98Vec3(cx, sill + 0.30f, cz);
            // A point on the axis inside the pyramid, 0.05 above the sill, passed to each
            // AddTriFacing beside the apex.
            var finial = new Dunk98Vec3(cx, sill + 0.05f, cz);
            var c0 = new Dunk98Vec3(cx - r, sill, cz - r);
            var c1 = new Dunk98Vec3(cx + r, sill, cz - r);
            var c2 = new Dunk98Vec3(cx + r, sill, cz + r);
            var c3 = new Dunk98Vec3(cx - r, sill, cz + r);
            m.AddTriFacing(c0, c1, top, finial, TexForest, flags);
            m.AddTriFacing(c1, c2, top, finial, TexForest, flags);
            m.AddTriFacing(c2, c3, top, finial, TexForest, flags);
            m.AddTriFacing(c3, c0, top, finial, TexForest, flags);
            // The square underside is given the apex as its reference point, which lies on the
            // cap's inner side.
            m.AddQuad(c0, c1, c2, c3, top, TexFlag, flags);
            // A 0.1-unit cube from sill + 0.26 to sill + 0.38, straddling the apex at sill + 0.30.
            FatalFightShapes.Box(m, new Dunk98Vec3(cx - 0.05f, sill + 0.26f, cz - 0.05f), new Dunk98Vec3(cx + 0.05f, sill + 0.38f, cz + 0.05f), 0);
        }

        /// <summary>
        /// Maps a floor rectangle at height y through the shared texel grid: u from x and v from z.
        /// Neighbouring tiles and box tops therefore continue one pattern. The reference point sits
        /// one unit below the quad's centre.
        /// </summary>
        private static void FloorQuad(FatalFightMesh m, float x0, float x1, float z0, float z1, float y, int tex, int flags)
        {
            float u0 = (x0 + UvBias) * Texels, u1 = (x1 + UvBias) * Texels;
            float v0 = (z0 + UvBias) * Texels, v1 = (z1 + UvBias) * Texels;
            // Halving gives 16 texels per unit, so each world unit shows the 16×16 forest tile
            // once. For example, x = -15 gives 1568, halved to 784.
            if (tex == TexForest) // the forest floor at half scale
            {
                u0 *= 0.5f; u1 *= 0.5f; v0 *= 0.5f; v1 *= 0.5f;
            }
            m.AddQuadTex(new Dunk98Vec3(x0, y, z0), new Dunk98Vec3(x1, y, z0), new Dunk98Vec3(x1, y, z1), new Dunk98Vec3(x0, y, z1),
                         new Dunk98Vec3((x0 + x1) * 0.5f, y - 1f, (z0 + z1) * 0.5f), TexFlag, tex, u0, v0, u1, v0, u1, v1, u0, v1, flags);
        }

        // A textured box: front and side faces with sideTex, top and bottom
        // with topTex.
        private static void BoxTex(FatalFightMesh m, Dunk98Vec3 a, Dunk98Vec3 b, int sideTex, int topTex, int flags)
        {
            // Expects a to be the min corner and b the max, as every caller passes them. The
            // reference point is the box's centre.
            var c = (a + b) * 0.5f;
            float x0 = (a.X + UvBias) * Texels, x1 = (b.X + UvBias) * Texels;
            float z0 = (a.Z + UvBias) * Texels, z1 = (b.Z + UvBias) * Texels;
            float y0 = (UvBias - a.Y) * Texels, y1 = (UvBias - b.Y) * Texels;
            // The face at a.Z maps u from x and v from height.
            m.AddQuadTex(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, b.Y, a.Z), new Dunk98Vec3(a.X, b.Y, a.Z), c,
                         TexFlag, sideTex, x0, y0, x1, y0, x1, y1, x0, y1, flags);
            // The side faces at a.X and b.X map u from z and v from height, so their stone
            // continues around from the face at a.Z.
            m.AddQuadTex(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(a.X, a.Y, b.Z), new Dunk98Vec3(a.X, b.Y, b.Z), new Dunk98Vec3(a.X, b.Y, a.Z), c,
                         TexFlag, sideTex, z0, y0, z1, y0, z1, y1, z0, y1, flags);
            m.AddQuadTex(new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, b.Z), new Dunk98Vec3(b.X, b.Y, b.Z), new Dunk98Vec3(b.X, b.Y, a.Z), c,
                         TexFlag, sideTex, z0, y0, z1, y0, z1, y1, z0, y1, flags);
            // The top and bottom use x and z like FloorQuad, so a box top meets the floor pattern
            // at matching coordinates.
            m.AddQuadTex(new Dunk98Vec3(a.X, b.Y, a.Z), new Dunk98Vec3(b.X, b.Y, a.Z), new Dunk98Vec3(b.X, b.Y, b.Z), new Dunk98Vec3(a.X, b.Y, b.Z), c,
                         TexFlag, topTex, x0, z0, x1, z0, x1, z1, x0, z1, flags);
            m.AddQuadTex(new Dunk98Vec3(a.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, a.Z), new Dunk98Vec3(b.X, a.Y, b.Z), new Dunk98Vec3(a.X, a.Y, b.Z), c,
                         TexFlag, topTex, x0, z0, x1, z0, x1, z1, x0, z1, flags);
        }

        /// <summary>
        /// Draws one tone of silhouettes into a clear strip. Each placement triple stamps its motif
        /// with the base row as its foot. A trunk line drops from there to the strip's bottom, and
        /// a wrapping ridge of 5-column steps runs along the foot.
        /// </summary>
        private static FatalFightTexture BuildFarStrip(int width, int height, int[] placement, Color32 tone)
        {
            var strip = Blank(width, height);
            var fir = FatalFightTexture.FromRows(FarFir, "a", new[] { tone }, false);
            var crown = FatalFightTexture.FromRows(FarCrown, "a", new[] { tone }, false);
            // Only whole triples are read; any leftover values are ignored.
            for (int i = 0; i + 2 < placement.Length; i += 3)
            {
                var t = placement[i + 2] == 0 ? fir : crown;
                int x = placement[i];
                // Puts the motif's last row just above the base row. A fir (25 rows) based at row
                // 70 covers rows 45–69.
                int y = placement[i + 1] - t.Height;
                Stamp(strip, t, x, y, false);
                // The trunk runs from the base row to the strip's foot: one
                // column under a fir, two under a crown.
                int col = x + t.Width / 2;
                for (int row = placement[i + 1]; row < height; row++)
                {
                    SetWrap(strip, col, row, tone);
                    if (placement[i + 2] == 1) SetWrap(strip, col + 1, row, tone);
                }
            }

            // A low ridge of uneven height along the strip's foot.
            int[] crests = { 3, 4, 4, 5, 3, 2, 3, 5, 6, 4, 3, 3, 4, 2 };
            for (int x = 0; x < width; x++)
            {
                // Each crest height covers five columns, and the 14 values repeat every 70
                // columns. For x = 0..4, h = 3 fills rows 77–79 of an 80-row strip.
                int h = crests[x / 5 % crests.Length];
                for (int row = height - h; row < height; row++)
                    SetWrap(strip, x, row, tone);
            }
            return strip;
        }

        /// <summary>
        /// For each five-value placement, tiles bark down from row 0 in whole tile steps until
        /// reaching the trunk height. It then adds roots to wide trunks and an optional branch. The
        /// last tile can pass the height: wide bark (8 rows) with height 118 runs to row 119.
        /// </summary>
        private static FatalFightTexture BuildTrunkStrip(int width, int height)
        {
            var strip = Blank(width, height);
            Color32[] barkRamps = { FatalFightPalette.ForestMid, FatalFightPalette.ForestDark, FatalFightPalette.ForestDeep, FatalFightPalette.ForestDeep };
            var bark = FatalFightTexture.FromRows(BarkWide, BarkKeys, barkRamps, false);
            var barkThin = FatalFightTexture.FromRows(BarkThin, BarkKeys, barkRamps, false);
            var roots = FatalFightTexture.FromRows(RootsWide, BarkKeys, barkRamps, false);
            var branch = FatalFightTexture.FromRows(Branch, BarkKeys, barkRamps, false);

            for (int i = 0; i + 4 < TrunkPlacement.Length; i += 5)
            {
                int x = TrunkPlacement[i], top = TrunkPlacement[i + 1];
                bool wide = TrunkPlacement[i + 2] == 0;
                var t = wide ? bark : barkThin;
                for (int y = 0; y < top; y += t.Height)
                    Stamp(strip, t, x, y, false);
                // Roots start at top - 4, overlapping the trunk's last tile rows. Their 18 columns
                // start 4 left of the 10-wide trunk.
                if (wide) Stamp(strip, roots, x - 4, top - roots.Height + 2, false);
                int side = TrunkPlacement[i + 3];
                // A left branch is placed so its last two columns overlap the trunk's left edge. A
                // right branch is mirrored and overlaps the trunk's last two columns.
                if (side == 1) Stamp(strip, branch, x - branch.Width + 2, TrunkPlacement[i + 4], false);
                else if (side == 2) Stamp(strip, branch, x + t.Width - 2, TrunkPlacement[i + 4], true);
            }
            return strip;
        }

        /// <summary>
        /// Fills rows 0–9 solid ForestDeep, then stamps clumps whose solid top row blends into that
        /// band. The ragged lower rows leave clear pixels through which the layers behind show.
        /// </summary>
        private static FatalFightTexture BuildCanopyStrip(int width, int height)
        {
            var strip = Blank(width, height);
            Color32[] ramps = { FatalFightPalette.ForestDeep, FatalFightPalette.ForestDark, FatalFightPalette.ForestMid, FatalFightPalette.ForestLight };
            var clump = FatalFightTexture.FromRows(CanopyClump, CanopyKeys, ramps, false);
            // A solid band along the top rows.
            for (int row = 0; row < 10; row++)
                for (int x = 0; x < width; x++)
                    strip.Set(x, row, FatalFightPalette.ForestDeep);
            for (int i = 0; i + 1 < CanopyPlacement.Length; i += 2)
                Stamp(strip, clump, CanopyPlacement[i], CanopyPlacement[i + 1], (i & 2) != 0);
            return strip;
        }

        private static FatalFightTexture Blank(int width, int height)
        {
            // Every pixel starts as FatalFightTexture.Clear, so only stamped pixels differ from
            // it.
            var tex = new FatalFightTexture(width, height, false);
            tex.Fill(FatalFightTexture.Clear);
            return tex;
        }

        // Copies the motif's opaque pixels, wrapping horizontally and
        // clipping vertically.
        private static void Stamp(FatalFightTexture dst, FatalFightTexture motif, int x, int y, bool flipX)
        {
            // flipX reads motif columns right to left. Pixels with zero alpha are skipped, and so
            // are rows outside dst. Columns are never clipped: SetWrap folds them back into the
            // strip.
            for (int row = 0; row < motif.Height; row++)
                for (int col = 0; col < motif.Width; col++)
                {
                    Color32 c = motif.Get(flipX ? motif.Width - 1 - col : col, row);
                    if (c.a == 0 || y + row < 0 || y + row >= dst.Height) continue;
                    SetWrap(dst, x + col, y + row, c);
                }
        }

        private static void SetWrap(FatalFightTexture t, int x, int y, Color32 c)
        {
            // C#'s % keeps the dividend's sign, hence the double modulo. For x = -3 and width 416:
            // -3 % 416 = -3, plus 416 = 413. For x = 420: 420 % 416 = 4, plus 416 and mod 416
            // again gives 4.
            t.Set(((x % t.Width) + t.Width) % t.Width, y, c);
        }

        public override void DrawBackdrop(FatalFightRaster raster, FatalFightScene scene)
        {
            // Paints back to front: each call overwrites what came before it in the rows it
            // touches.
            float cam = scene.Camera.X;
            // The mist bands drift against the layers' parallax.
            int drift = (int)(scene.Time * 15f) / 3;

            // Fills the sky above GroundRow with the mist colour, which shows through wherever the
            // far strips are clear.
            raster.FillRect(0, 0, raster.Width, GroundRow, MistPale);
            raster.BlitWrapX(farA, Scroll(cam, FarARate), FarARow);
            // The band's scroll runs one step faster than far A and adds drift, so it slides
            // across the trees it covers.
            MistBand(raster, 82, 5, Scroll(cam, FarARate + 1) + drift, true);
            raster.BlitWrapX(farB, Scroll(cam, FarBRate), FarBRow);
            // Subtracting drift moves this band against the first one as time passes.
            MistBand(raster, 104, 5, Scroll(cam, FarBRate + 2) - drift, true);

            // Forest-dark ground from GroundRow for 124 rows, reaching row 240, the row MistBand
            // stops at.
            raster.FillRect(0, GroundRow, raster.Width, 124, FatalFightPalette.ForestDark);
            raster.BlitWrapX(trunks, Scroll(cam, TrunkRate), 0);
            MistBand(raster, 66, 3, Scroll(cam, TrunkRate) + drift, true);

            // The canopy, and the ground mist in front of the trunks.
            raster.BlitWrapX(canopy, Scroll(cam, CanopyRate), 0);
            // Ground mist: an 8-row core from row 118 with a dithered edge above it only, laid
            // over the trunks and canopy.
            MistBand(raster, 118, 8, Scroll(cam, CanopyRate - 2) + drift, false);
        }

        /// <summary>
        /// Floor, unlike a cast, rounds down on both sides of zero. Camera -0.1 at rate 4 gives
        /// -0.4, which floors to -1 rather than 0, so equal camera steps always give equal pixel
        /// steps.
        /// </summary>
        private static int Scroll(float cameraX, float rate) => (int)System.Math.Floor(cameraX * rate);

        // A mist band: a solid core of rows from top, with a dithered edge
        // above it and, if bottomEdge is set, below it, thinning out row by row.
        private static void MistBand(FatalFightRaster raster, int top, int core, int scroll, bool bottomEdge)
        {
            // Writes straight into raster.Color, row-major, at index row × Width + col.
            Color32 pale = MistPale;
            Color32[] pixels = raster.Color;
            for (int col = 0; col < raster.Width; col++)
            {
                // x is taken in scrolled space, so the edge pattern moves with the band's scroll.
                int x = col + scroll;
                // The arithmetic shift rounds negative x down, and & 15 wraps it into the 16
                // entries. The pattern repeats every 64 pixels: x = -1 gives -1 >> 2 = -1 and & 15
                // = 15, so MistEdge[15] = 1.
                int head = MistEdge[(x >> 2) & 15];
                // up is head + 1, so even where MistEdge is 0 one dithered row sits above the
                // core.
                for (int k = 1, up = head + 1; k <= up; k++)
                {
                    int row = top - k;
                    if (row < 0) continue;
                    // Level is 12 at k = 1 and drops as k nears up. With up = 4, the levels are
                    // 12, 10, 7, 5.
                    if (FatalFightRaster.DitherOn(x, row, EdgeLevel(k, up)))
                        pixels[row * raster.Width + col] = pale;
                }
                // The core covers rows top to top + core - 1, capped at row 240.
                for (int row = top; row < top + core && row < 240; row++)
                    pixels[row * raster.Width + col] = pale;
                if (!bottomEdge) continue;
                // Offsetting the pattern by six groups gives the lower edge a different profile
                // from the upper one in the same column.
                int tail = MistEdge[((x >> 2) + 6) & 15];
                for (int k = 1, down = tail + 1; k <= down; k++)
                {
                    // The first lower edge row is top + core, directly below the core.
                    int row = top + core - 1 + k;
                    if (row >= 240) continue;
                    if (FatalFightRaster.DitherOn(x, row, EdgeLevel(k, down)))
                        pixels[row * raster.Width + col] = pale;
                }
            }
        }

        // The dither level of edge row k out of n, falling off with distance
        // from the core.
        private static int EdgeLevel(int k, int n) => 12 - ((k - 1) * 10) / n;

        /// <summary>
        /// Draws the ground mesh first, then the temple. Both use the identity transform, the
        /// four-slot palette and the four textures.
        /// </summary>
        public override void DrawFloor(FatalFightRaster raster, FatalFightScene scene)
        {
            FatalFightMesh.Draw(raster, ground, Dunk98Xform.Identity, palette, textures);
            FatalFightMesh.Draw(raster, temple, Dunk98Xform.Identity, palette, textures);
        }

        /// <summary>
        /// Triangles across both meshes. The backdrop strips add none.
        /// </summary>
        public int TriangleCount => ground.TriCount + temple.TriCount;
    }
}
