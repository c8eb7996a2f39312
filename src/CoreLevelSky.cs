/*
 * Paints the level's sky texture as overlapping layers on a night-coloured base: two staggered
 * cloud bands, an ash band with a dithered top, four horizon gradient tiers, ragged glow and ash
 * edges, skyline tiles with smoke plumes behind some of them, a solid skyline floor and single
 * fire sparks. Each pattern is padded by Fit, turned into a texture through the palette legend,
 * and stamped at fixed offsets. Every later step paints over earlier ones, so reordering the steps
 * changes the picture. Build is the only public method and returns a new texture on each call.
 */
using System;

namespace InternetCafeIdle
{
    // The level's sky: a 512 x 128 texel strip of clouds, ground ash, horizon
    // gradient bands, a burning skyline with smoke plumes, and scattered fire.
    public static class CoreLevelSky
    {
        /// <summary>
        /// The cloud loop wraps its second band with &amp; 511, which equals Width - 1 only because
        /// Width is 512, a power of two; a different Width needs that mask changed as well.
        /// </summary>
        public const int Width = 512;
        public const int Height = 128;
        public const int SkyTop = 0;
        // Texels covered by a full 360 degree turn.
        public const int TexelsPer360 = 1024;

        /// <summary>
        /// '.' goes through MapClear instead of a palette colour, and Fit turns spaces into '.', so
        /// both end up as the same clear entry in every pattern built from this legend.
        /// </summary>
        private static Shooter98PixelLegend Legend(CorePalette p) =>
            new Shooter98PixelLegend().MapClear('.')
                .Map('c', p.SkyCloud).Map('a', p.SkyAsh).Map('#', p.Skyline)
                .Map('3', p.SkyBand3).Map('4', p.SkyBand4)
                .Map('[', p.Fire[0]).Map('(', p.Fire[1]).Map('*', p.Fire[2])
                .Map('+', p.Fire[3]).Map('^', p.Fire[4]).Map('~', p.Fire[5]);

        /// <summary>
        /// Each step overwrites the texels it touches. Sparks come last so nothing covers them. The
        /// 20-row skyline fill at row 108 hides any tile rows that reach past it.
        /// </summary>
        public static Shooter98Texture Build(CorePalette p)
        {
            var lg = Legend(p);
            // Every texel starts as SkyNight, so anything no later step paints stays
            // night-coloured.
            var sky = new Shooter98Texture(Width, Height, p.SkyNight);

            // 1. clouds: two cloud bands per 128 texels, alternating the two shapes
            //    and their mirror images, the second band offset and wrapped.
            var cloudA = Shooter98Texture.FromRows(Fit(Clouds, Height), lg);
            // Fit gives each cloud row a width of 128, matching Height, which is also the loop's
            // horizontal step. The clouds therefore tile the 512-texel strip in four columns.
            var cloudB = Shooter98Texture.FromRows(Fit(Clouds2, Height), lg);
            // x takes 0, 128, 256 and 384, giving k = 0..3.
            for (int x = 0; x < Width; x += Height)
            {
                int k = x / Height;
                // The first band's top is 10 + (k % 3) * 7, so k = 0, 1, 2, 3 give rows 10, 17, 24
                // and 10. Even k uses cloudA and odd k uses cloudB mirrored.
                sky.Stamp((k & 1) == 0 ? cloudA : cloudB.MirrorX(), x, 10 + (k % 3) * 7);
                // The second band is shifted 50 texels, so k = 3 starts at 434. Its top alternates
                // between row 30 and row 36. Each column swaps in the other shape, so the two
                // bands never show the same shape one above the other.
                sky.Stamp((k & 1) == 0 ? cloudB : cloudA.MirrorX(), (x + 50) & 511, 30 + (k % 2) * 6);
            }

            // Ground ash band with a dithered edge above it.
            sky.FillRect(0, 48, Width, 16, p.SkyAsh);
            // The ash band fills rows 48-63, and the dither blends night into ash over rows 46 and
            // 47 just above it.
            sky.FillDither(0, 46, Width, 2, p.SkyNight, p.SkyAsh, 8);

            // 2. horizon gradient: one band per tier, each dithered with the
            //    previous tier (the ash for the first).
            var band = new byte[] { p.SkyBand1, p.SkyBand2, p.SkyBand3, p.SkyBand4 };
            // Tier starts: tier 1 covers rows 64-78, tier 2 rows 79-87, tier 3 rows 88-92, and
            // tier 4 rows 93-127.
            var rows = new[] { 64, 79, 88, 93 };
            for (int t = 0; t < band.Length; t++)
            {
                // The last tier has no next start, so it runs down to Height.
                int y1 = t + 1 < rows.Length ? rows[t + 1] : Height;
                sky.FillRect(0, rows[t], Width, y1 - rows[t], band[t]);
                // Only tiers 1-3 get a two-row dither at their top. For t = 0 it blends ash into
                // band 1 on rows 64-65, and for t = 2 it blends band 2 into band 3 on rows 88-89.
                // Tier 4 starts with a hard edge.
                if (t < band.Length - 1)
                {
                    // The cast to byte changes nothing, because band is already a byte array.
                    byte lower = (t == 0) ? p.SkyAsh : (byte)band[t - 1];
                    sky.FillDither(0, rows[t], Width, 2, lower, (byte)band[t], 8);
                }
            }
            // Ragged glow edge over the upper bands, every third patch mirrored.
            var glow = Shooter98Texture.FromRows(Fit(GlowEdge, 64), lg);
            // Eight 64-wide patches sit at x = 0..448. Patches 1, 4 and 7 are mirrored. The eight
            // glow rows start at row 88, the top of tier 3, and paint band-4 and band-3 texels
            // over both tiers.
            for (int x = 0; x < Width; x += 64)
                sky.Stamp(((x / 64) % 3) == 1 ? glow.MirrorX() : glow, x, 88);

            // 2b. ragged ash edge at the top of the gradient, alternately mirrored.
            var ash = Shooter98Texture.FromRows(Fit(AshEdge, 64), lg);
            // This runs after the gradient, so its five rows (64-68) cover the ash-to-band-1
            // dither. Patches 0, 2, 4 and 6 are plain and 1, 3, 5 and 7 are mirrored.
            for (int x = 0; x < Width; x += 64)
                sky.Stamp(((x / 64) & 1) == 0 ? ash : ash.MirrorX(), x, 64);

            // 3. skyline silhouettes, one 64-texel tile each, with the bottom row of
            //    each tile repeated down to row 108.
            var plume = Shooter98Texture.FromRows(Fit(Plume, 24), lg);
            // Fit pads or cuts the rows to 64 columns but keeps all 30 of them, so each skyline
            // tile is 64 wide.
            var tile0 = Shooter98Texture.FromRows(Fit(SkylineA, 64), lg);
            var tile1 = Shooter98Texture.FromRows(Fit(SkylineB, 64), lg);
            // tile1R is held in one variable because the plume loop compares the array entries
            // against it and against tile1. Indices 1 and 7 hold tile1, and indices 3 and 5 hold
            // tile1R.
            var tile1R = tile1.MirrorX();
            // Eight tiles of 64 texels span exactly the 512-texel Width, and entry i is drawn at x
            // = i * 64.
            var tiles = new[] { tile0, tile1, tile0.MirrorX(), tile1R, tile0, tile1R, tile0.MirrorX(), tile1 };
            // Per-tile top rows that stagger the skyline's height.
            int[] tops = { 76, 79, 77, 76, 80, 78, 79, 76 };
            // Smoke plumes rise behind the second skyline tile and its mirror image.
            for (int i = 0; i < tiles.Length; i++)
            {
                // Plumes are stamped before the tiles, so each tile drawn afterwards covers a
                // plume's root. The y value places the plume's bottom edge 5 rows below the tile
                // top; for i = 1, that edge is at 79 + 5 = 84. The mirrored plume moves from
                // offset 15 to 25.
                if (tiles[i] == tile1) sky.Stamp(plume, i * 64 + 15, tops[i] + 5 - plume.Height);
                else if (tiles[i] == tile1R) sky.Stamp(plume.MirrorX(), i * 64 + 25, tops[i] + 5 - plume.Height);
            }
            // This second pass draws every tile after all the plumes.
            for (int i = 0; i < tiles.Length; i++)
            {
                sky.Stamp(tiles[i], i * 64, tops[i]);
                var t = tiles[i];
                // The tile's bottom row is copied down to row 107. With tops[i] = 76 and a 30-row
                // tile, rows 106 and 107 are filled. With a top of 80, the loop does not run,
                // because the tile already reaches the fill at row 108.
                for (int y = tops[i] + t.Height; y < 108; y++)
                    for (int x = 0; x < t.Width; x++)
                    {
                        // A bottom-row value of 255 is not copied, so the texel beneath keeps
                        // whatever the gradient painted there.
                        byte gloss = t.Get(x, t.Height - 1);
                        if (gloss != 255) sky.Set(i * 64 + x, y, gloss);
                    }
            }
            // Solid skyline colour for the last 20 rows.
            sky.FillRect(0, 108, Width, 20, p.Skyline);

            // Scattered fire sparks, alternating two fire colours.
            int[] sparks = { 37, 41, 121, 23, 205, 47, 290, 30, 333, 62, 410, 18, 470, 44, 498, 70, 160, 66, 255, 12 };
            // Entries are (x, y) pairs, giving ten sparks; the first is at (37, 41). i steps 0, 2,
            // 4 and so on, so (i & 2) alternates: i = 0 uses Fire[1], i = 2 uses Fire[0], i = 4
            // uses Fire[1] again.
            for (int i = 0; i < sparks.Length; i += 2)
                sky.Set(sparks[i], sparks[i + 1], (byte)((i & 2) == 0 ? p.Fire[1] : p.Fire[0]));

            return sky;
        }

        /// <summary>
        /// Fit keeps the row count and normalises only the width. Spaces become '.', longer rows
        /// are cut to width, and shorter rows are padded with '.'. For example, "ab" fitted to 4
        /// becomes "ab..".
        /// </summary>
        private static string[] Fit(string[] rows, int width)
        {
            var outRows = new string[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                string r = rows[i].Replace(' ', '.');
                outRows[i] = r.Length >= width ? r.Substring(0, width)
                                               : r.PadRight(width, '.');
            }
            return outRows;
        }

        // First cloud shape.
        private static readonly string[] Clouds =
        {
            "............................................................cccccccc............................................................",
            "..............ccccccc...........................ccccccccccccccccccccccccccccc..........................................cccc....",
            "......cccccccccccccccccccccc............ccccccccccccaaaaaaaaaaccccccccccccccccccccc.............................cccccccccccccccc",
            "cccccccccccaaaaaaacccccccccccccccc...cccccccccccccccccccccccccccccccc.........ccccccccc.............ccccccccccccccccaaaacccccccc",
            "..cccccccccccccccccccccccccccc..............cccccccccccc................................................ccccccccccccccccc.......",
            ".........cccccccc..................................................................................................ccc..........",
        };

        // Second cloud shape.
        private static readonly string[] Clouds2 =
        {
            "......................................................................................ccccc.....................................",
            "....................cccccccccc.......................................ccccccccccccccccccccccccccccc..............................",
            "..........cccccccccccccccccccccccccccc..........................cccccccccccaaaaaaacccccccccccccccccccc..........................",
            "...ccccccccccccaaaaaacccccccccccccccccccccc.................................ccccccccccccccccc...........................ccccccc..",
            "...........cccccccccccccccccc...........................................................................................cccc....",
        };

        // The ragged glow edge patch.
        private static readonly string[] GlowEdge =
        {
            "...............................4................................",
            "..............44..............444.............4.................",
            ".....4.......4444...........44444...........444........4........",
            "....444.....444444..4......4444444..4......44444......444.......",
            "...44444..44444444.444...444444444.444...4444444.4...44444..4...",
            "33..33333...3....33..333..3....33333..3.....33..3333.....33.333.",
            "3....333.........3....3.........333..........3....33.......3..33",
            ".....3.................................................3........",
        };

        // The ragged ash edge patch.
        private static readonly string[] AshEdge =
        {
            "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa",
            "aaaaaaaaaaaaaaa..aaaaaaaaaaaaaaaaaaaaaaaaa...aaaaaaaaaaaaaaaaaaa",
            "aaaaaaa.aaaaa.......aaaaaaaaaaaaaaaaaa.............aaaaaaaa.aaaa",
            "aaaa.........................aaaaaaa....................aa......",
            "..a.............................aa..............................",
        };

        // First skyline tile: towers with lit windows over burning rubble.
        private static readonly string[] SkylineA =
        {
            "................................................................",
            "..........#.....................................................",
            "..........#.....................................................",
            "..........#..................................#..................",
            ".........###.................................#..................",
            ".........###................................###.................",
            "........#####...............................###.................",
            "........#####..............................#####................",
            "........##*##..............................#####................",
            "........#####.......................#.....##*####...............",
            "........##+##......................###....#######...............",
            "........#####......................###....##*#*##...............",
            ".......#######.....................#*#....#######......#........",
            ".......##*####....................#####...#######.....###.......",
            ".......#######....######..........##*##...##*####.....####......",
            ".......####*##....#*####..........#####..########....######.....",
            "......########....######......##########.##*#####....#*####.....",
            "......##*#####....####*#......##*##*####.########....######.....",
            "......########...########.....##########.#######*#...######.....",
            ".....##########..##*####*#....######*###.##########.########....",
            ".....###*######.##########..#############*#########.###*####....",
            "....###############*######.###############################*###..",
            "...##########*##############*###*###########*#######*#######*#..",
            "..#############################################################.",
            ".###(########*#########(###########*#########(#######*####(#####",
            "##(*(###(*####(######(*(######(####(*#####(##(*(####(##(#(*(####",
            "#(*(*(#(*+(##(*(####(*+*(##(*(##(*+*(###(*((*(*(##(*((*+*(###(*(",
            "(*+*+*(*+*((*+*(##(*+*+*((*+*((*+*+*((((*+(*(*+((*+(*+*+*((((*+(",
            "**+^+*(*+*+(*+*((((*+^+***+*+**+*+*+**(*+*(*+^+*(*+*(*+*+*(*+*((",
            "(*(*((*(*(*(*(*(((*(*(*(*(*(*(*(*(*((*(*(*(*(*(*(*(*(*(*(*(*(*(*",
        };

        // Second skyline tile: a mast and towers over burning rubble.
        private static readonly string[] SkylineB =
        {
            "..................#.............................................",
            "..................#.............................................",
            "................#.#.#...........................................",
            ".................###............................................",
            "..................#.....##......................................",
            "..................#.....##..........................##..........",
            ".................#.#....##..........................##..........",
            "................#...#...##.........................####.........",
            "...............#.....#..##..........................##..........",
            "..............#########.##...##.....................##..........",
            "...............#.....#..##...##...........#.........##..........",
            "................#...#...##...##..........###........##..........",
            ".................#.#....##...##.........#####.......##..........",
            "..................#.....##...##........##*####......##..........",
            "..................#....####..##.......#########.....##....#####.",
            "..................#....####..##......####*######...####..#*#*##.",
            "......####........#....####.####.....###########...####..######.",
            ".....##*###.......#....##########....####*###*##..######.######.",
            "....########......#...############...###########..######.##*###.",
            "...####*#####.....#...####*#######..#############.######.######.",
            "..##############..#..##############.######*######.#*####.######.",
            ".################.#.###############################*############",
            "##*#######*########################*############################",
            "################################################################",
            "####(#####*####(######(######*####(#####(*####(#####*#(####(####",
            "##(*(###(*(##(*(####(*(####(*(##(*(###(*+*(#(*(###(*(*(##(*(###(",
            "#(*+*(#(*+*((*+*(##(*+*(##(*+*((*+*(#(*+^+*(*+*(#(*+*+*((*+*(##(",
            "(*+^+*(*+^+**+^+*((*+^+*((*+^+**+^+*(*+^~^+*+^+*(*+^+^+**+^+*((*",
            "(*+*+(*(*+*(*(*+((*(*+*(**(*+*(*(*+((*(+^+(*(*+((*(*+*(*(*+*((*(",
            "((*(((((*(((((*(((((*((((((*(((((*(((((*+*((((*(((((*(((((*(((((",
        };

        // A smoke plume narrowing towards its root.
        private static readonly string[] Plume =
        {
            ".....aaaaaaaa...........",
            "...aaaaaaaaaaaaa........",
            ".aaaaaaaaaaaaaaaaaa.....",
            "aaaaaaaaacaaaaaaaaaa....",
            "aaaaacaaaaaaaaaaaaaa....",
            ".aaaaaaaaaaaaacaaaaa....",
            "..aaaaaaaaaaaaaaaaa.....",
            "...aaaaaaacaaaaaaa......",
            "....aaaaaaaaaaaaa.......",
            ".....aaaaaaaaaaa........",
            "......aaaaaaaaa.........",
            ".......aaaaaaa..........",
            ".......aaaaaa...........",
            "........aaaaa...........",
            "........aaaa............",
            "........aaaa............",
            ".........aaa............",
            ".........aa.............",
            ".........aa.............",
            "..........a.............",
        };
    }
}
