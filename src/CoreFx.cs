/*
 * Turns the static ASCII grids into palette-indexed Shooter98Texture frames once, in the
 * constructor, and then draws them on request. Each builder (Heat, Arrival, Blast, SmokeLayer,
 * PuffFrame, and the legend path for shards) reads glyphs from a grid and maps them to indices in
 * the palette held in pal. Each texture is filled with 255 and then has RefreshKey called on it.
 * The Draw methods turn a tick into a frame index, either with LoopFrame, which wraps, or with
 * OnceFrame, which returns -1 past the end, and pass that frame to the renderer as a billboard.
 * DrawViewFlash instead projects the weapon muzzle itself and blits into the raster. The instance
 * must be fully constructed before any Draw call, because every frame array is filled only by the
 * constructor.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Builds the shooter's effect sprites (flashes, sparks, explosions, smoke,
    /// fire, impact puffs, shards) from ASCII grids and draws them as billboards.
    /// </summary>
    public sealed class CoreFx
    {
        /// <summary>
        /// Set once in the constructor before any builder runs, because Heat, Arrival, Blast,
        /// SmokeLayer and PuffFrame all read its Fire ramp, Smoke base index, S(1) or Legend().
        /// </summary>
        private readonly CorePalette pal;

        // ---- world-space flash billboards ---------------------------------

        public const float SparkSize = 0.45f;

        /// <summary>
        /// DrawExplosion uses this as both width and height and lowers the billboard by 35% of it,
        /// about 0.91 units.
        /// </summary>
        public const float ExplosionSize = 2.6f;

        /// <summary>
        /// DrawSmoke scales this by its scale argument and by .6 + .15 × frame, so at scale 1 the
        /// width runs from 0.96 at frame 0 to 1.68 at frame 3.
        /// </summary>
        public const float SmokeSize = 1.6f;

        /// <summary>
        /// Lower bound on the light value for smoke in DrawSmoke and for impact puffs in
        /// CoreImpactRing.Draw, so a light of 2 is drawn as 5.
        /// </summary>
        public const int SmokeMinLight = 5;

        /// <summary>
        /// Width of a world flash; DrawWorldFlash makes its height 80% of this (0.336) and lowers
        /// it by half the width.
        /// </summary>
        public const float WorldFlashSize = 0.42f;

        // ---- effect sprites ------------------------------------------------

        private static readonly string[][] FlashSmallRows = new[]
        {
            new[]
            {
                "........3........",
                "...2....4....2...",
                "....3...5...3....",
                ".....4.454.4.....",
                "..2...45654...2..",
                "...3445666544 3..",
                "23455666666655432",
                "...3445666544 3..",
                "..2...45654...2..",
                ".....4.454.4.....",
                "....3...5...3....",
                "...2....4....2...",
                "........3........",
            },
            new[]
            {
                ".................",
                "........2........",
                "....2...3...2....",
                ".....3..4..3.....",
                "......3454 3.....",
                "....3345654 33...",
                "..23445565544332.",
                "....3345654 33...",
                "......3454 3.....",
                ".....3..4..3.....",
                "....2...3...2....",
                "........2........",
                ".................",
            },
            new[]
            {
                ".................",
                ".................",
                "........1........",
                ".....1..2..1.....",
                "......2.3.2......",
                ".......343.......",
                "....1223432211...",
                ".......343.......",
                "......2.3.2......",
                ".....1..2..1.....",
                "........1........",
                ".................",
                ".................",
            },
        };

        /// <summary>
        /// Three frames read by Heat in the same way as FlashSmallRows. Only the glyphs '1' to '6'
        /// are coloured; '.' and spaces stay at the 255 fill.
        /// </summary>
        private static readonly string[][] FlashBigRows = new[]
        {
            new[]
            {
                "...............3...............",
                "......2........4........2......",
                ".......3.......5.......3.......",
                "........4.....454.....4........",
                ".........4....565....4.........",
                "..........5..45654..5..........",
                "...........5.56665.5...........",
                "............5566655............",
                "......3...34566666543...3......",
                "..3...4..456666666665..4...3...",
                "....4455566666666666665554.4...",
                "2344555666666666666666665554432",
                "....4455566666666666665554.4...",
                "..3...4..456666666665..4...3...",
                "......3...34566666543...3......",
                "............5566655............",
                "...........5.56665.5...........",
                "..........5..45654..5..........",
                ".........4....565....4.........",
                "........4.....454.....4........",
                ".......3.......5.......3.......",
                "......2........4........2......",
                "...............3..............."
            },
            new[]
            {
                "...............................",
                "...............2...............",
                ".......2.......3.......2.......",
                "........3......4......3........",
                ".........3....454....3.........",
                "..........4..45654..4..........",
                "...........4.45654.4...........",
                "............4456544............",
                "......2....3455665432....2.....",
                "...2..3...345566665543..3..2...",
                ".....3344455666666655443.3.....",
                ".2334445556666666666655544332..",
                ".....3344455666666655443.3.....",
                "...2..3...345566665543..3..2...",
                "......2....3455665432....2.....",
                "............4456544............",
                "...........4.45654.4...........",
                "..........4..45654..4..........",
                ".........3....454....3.........",
                "........3......4......3........",
                ".......2.......3.......2.......",
                "...............2...............",
                "..............................."
            },
            new[]
            {
                "...............................",
                "...............................",
                "...............1...............",
                "........1......2......1........",
                ".........2.....3.....2.........",
                "..........2...343...2..........",
                "...........3..343..3...........",
                "............334543.............",
                ".......1....3445443....1.......",
                "....1...2..234454432..2...1....",
                "......2233344455444333.2.......",
                "..1122333444455544443332211....",
                "......2233344455444333.2.......",
                "....1...2..234454432..2...1....",
                ".......1....3445443....1.......",
                "............334543.............",
                "...........3..343..3...........",
                "..........2...343...2..........",
                ".........2.....3.....2.........",
                "........1......2......1........",
                "...............1...............",
                "...............................",
                "...............................",
            },
        };

        // ---- effect sprites -------------------------------------------------------

        public readonly Shooter98Texture[] FlashSmall = new Shooter98Texture[3];
        /// <summary>
        /// DrawViewFlash picks this set instead of FlashSmall when the weapon's BigFlash is set.
        /// </summary>
        public readonly Shooter98Texture[] FlashBig = new Shooter98Texture[3];

        /// <summary>
        /// Each digit here is the frame on which that cell first appears in Arrival: a '0' cell
        /// shows from frame 0, and a '3' cell only from frame 3.
        /// </summary>
        private static readonly string[] SparkRows = new[]
        {
            "3.......3......3",
            ".2......2.....2.",
            "..2.....2....2..",
            "...1....1...1...",
            "....1...1..1....",
            ".....1..0.1.....",
            "3......000.....3",
            ".2211100000011223",
            "3......000......",
            ".....1..0.1.....",
            "....1...1..1....",
            "...1....1...1...",
            "..2.....2....2..",
            ".2......2.....2.",
            "3.......3......3",
            "................",
        };

        /// <summary>
        /// Four frames, each built by Arrival from the same grid with a different frame number, so
        /// cells light up in digit order.
        /// </summary>
        public readonly Shooter98Texture[] Spark = new Shooter98Texture[4];

        /// <summary>
        /// Digits '0' to '6' are ring indices for Blast: ring d appears from frame d, and
        /// BlastRing[d] gives its starting colour before BlastCool lowers it.
        /// </summary>
        private static readonly string[] ExplosionRows = new[]
        {
            "..............6.........",
            "..........5..55.........",
            ".....5...545.454..6.....",
            "....545.54445443........",
            "...54434432344.....5....",
            "..5443333332345.........",
            "..54323223223345.55.....",
            ".5432222122223445445....",
            ".54332111122222334345...",
            "..5432211111222322345...",
            "..4322111001121223345.6.",
            ".54332110000111122234...",
            "543321211000011112334...",
            ".54322111100112112223455",
            "..5432211211111111233345",
            "...543321121111112322345",
            "...5432221111211222345..",
            "..54332322111112323455..",
            ".5443443222111233455....",
            "..55.5454322223345......",
            "......5..54323345.......",
            "...6.......5434.5.......",
            "............55..........",
            "........................",
        };

        /// <summary>
        /// Eight one-shot frames, one for each BlastCool entry. Blasts[0] holds these same texture
        /// objects.
        /// </summary>
        public readonly Shooter98Texture[] Explosion = new Shooter98Texture[8];

        /// <summary>
        /// Each grid carries two glyph sets at once. The characters ":;=\"" feed the Smoke layer
        /// and "abcd" feed the SmokeBody layer, and a glyph's position in its set is added to
        /// pal.Smoke.
        /// </summary>
        private static readonly string[][] SmokeRows = new[]
        {
            new[]
            {
                "................",
                "................",
                "................",
                "................",
                "................",
                "......;=;.......",
                ".....;bcb=......",
                "....;babbc;.....",
                "....=aabbb=.....",
                ".....;aab;......",
                "......;=;.......",
                "................"
            },
            new[]
            {
                "................",
                "................",
                "................",
                ".....;=;;=......",
                "....;bcbcc;.....",
                "...;bbcbbcc=....",
                "...=abbbcbc;....",
                "...;aabbbbb=....",
                "....;aabb;=.....",
                ".....;=;=.......",
                "................",
                "................"
            },
            new[]
            {
                "................",
                "......;=;=......",
                "....;;cdc=;.....",
                "...;bcccdcc=....",
                "..;bbccbccdc=...",
                "..=bbbcbbccc;...",
                "..;abbbbcbcc=...",
                "...;abbcbbc;....",
                "....;=bb=;=.....",
                "......;.=.......",
                "................",
                "................"
            },
            new[]
            {
                "....;=;=;=......",
                "..;=cdcddc=;....",
                ".;=cdcdddcdc=...",
                ".;cccdccdcdd=;..",
                "=;cbccc=cccdd=..",
                ".;bbc;=;=ccc=...",
                "..;b=;...;=c;...",
                "...;=.....;=....",
                "................",
                "................",
                "................",
                "................",
            },
        };

        /// <summary>
        /// Outline layer of each smoke frame. DrawSmoke draws it after SmokeBody at the same
        /// position and size.
        /// </summary>
        public readonly Shooter98Texture[] Smoke = new Shooter98Texture[4];
        /// <summary>
        /// Body layer built from the same fitted grid as Smoke, so the two layers line up pixel for
        /// pixel.
        /// </summary>
        public readonly Shooter98Texture[] SmokeBody = new Shooter98Texture[4];

        /// <summary>
        /// Three flame grids read by Heat. The six Fire frames reuse them, some with a colour
        /// shift.
        /// </summary>
        private static readonly string[][] FireRows = new[]
        {
            new[]
            {
                "......1.........",
                ".....12.......1.",
                ".....121.....12.",
                "....1221.....121",
                "...12321....1221",
                "...12331...12321",
                "..123331...12331",
                "..1233421.123321",
                ".12344321.123431",
                ".12344431123432.",
                "123344543123431.",
                "1233455432344321",
                "1234455543444321",
                "1234555544544321",
                "1234556555554321",
                "1234556665554321",
                "1234556665554321",
                "1234555655554321",
                "1234455555544321",
                ".12344555544321.",
                ".12334455443321.",
                "..123344443321..",
                "...1223333221...",
                "....11222211...."
            },
            new[]
            {
                "..........1.....",
                ".1........12....",
                ".12.......121...",
                ".121.....1221...",
                "1221.....12321..",
                "12321...123321..",
                "12331..1233321..",
                "123321.12343321.",
                "123431123444321.",
                ".123432344444321",
                ".123443344543321",
                "1234454345543321",
                "1234455445554321",
                "1234555455554321",
                "1234556555554321",
                "1234556665554321",
                "1234556666554321",
                "1234555665554321",
                "1234455555544321",
                ".12344555544321.",
                ".12334455443321.",
                "..123344443321..",
                "...1223333221...",
                "....11222211...."
            },
            new[]
            {
                "................",
                "........1.......",
                "...1....12......",
                "...12...121.....",
                "..1221..1221...1",
                "..12321.12321.12",
                ".123321123321.12",
                ".123432123432123",
                ".12344323444321.",
                "1233444434544321",
                "1234454445544321",
                "1234455455554321",
                "1234555555554321",
                "1234556555554321",
                "1234556655554321",
                "1234556665554321",
                "1234555665554321",
                "1234455555544321",
                "1234455555544321",
                ".12344555544321.",
                ".12334455443321.",
                "..123344443321..",
                "...1223333221...",
                "....11222211...."
            },
        };

        /// <summary>
        /// Looped by DrawFire; its length of six sets the period of the flame cycle.
        /// </summary>
        public readonly Shooter98Texture[] Fire = new Shooter98Texture[6];

        /// <summary>
        /// Four impact puff frames, 12 wide. The ',' cells are turned into 'c' or empty by
        /// PuffFrame's dither, and every other glyph is looked up through the palette legend.
        /// </summary>
        private static readonly string[][] PuffRows = new[]
        {
            new[]
            {
                "............",
                "......+.....",
                "..(...^...*.",
                "...*.^~^.+..",
                "....^~~~^...",
                ".+.+~~~~~*.(",
                "....^~~~^...",
                "...*.^~^.+..",
                "..(...^...*.",
                "......+.....",
                "............",
                "............"
            },
            new[]
            {
                "............",
                "..+.....*...",
                "...+.cc..(..",
                "....cbbc....",
                ".*.cbbbbc.+.",
                "...cbbabbc..",
                "..+cbbbbbc..",
                "....cbbbc...",
                ".(...ccc.*..",
                "...+....+...",
                "............",
                "............"
            },
            new[]
            {
                "............",
                "....,,,,....",
                "..,,cbbc,,..",
                ".,cbbbbbbc,.",
                ".,cbbabbbbc,",
                ",cbbaabbbbc,",
                ",cbbbabbbbc,",
                ".,cbbbbbbc,.",
                "..,cbbbbc,..",
                "...,,cc,,...",
                "....,..,....",
                "............"
            },
            new[]
            {
                "............",
                "............",
                ".....,,,....",
                "...,,c,c,,..",
                "..,c,,,,,c,.",
                "..,,,..,,,,.",
                ".,c,,,,,,c,.",
                "..,,c,,c,,..",
                "...,,,,,,...",
                ".....,,.....",
                "............",
                "............"
            },
        };

        /// <summary>
        /// Indexed directly by the frame given to DrawPuff; out-of-range frames draw nothing.
        /// </summary>
        public readonly Shooter98Texture[] Puff = new Shooter98Texture[4];

        /// <summary>
        /// Number of frames CoreImpactRing draws a bullet or pellet hit; this equals Puff.Length
        /// here.
        /// </summary>
        public const int ImpactFrames = 4;
        /// <summary>
        /// Billboard size CoreImpactRing gives a bullet wall hit; it is also half of the pull
        /// toward the camera, capped at 45% of the distance.
        /// </summary>
        public const float PuffBulletSize = 0.7f;
        /// <summary>
        /// Smaller billboard size used for pellet wall hits in the same way.
        /// </summary>
        public const float PuffPelletSize = 0.5f;

        /// <summary>
        /// Count of blast texture sets held in Blasts.
        /// </summary>
        public const int BlastVariants = 4;

        /// <summary>
        /// Four blast variants of eight frames each: [0] is Explosion, [1] is built from
        /// ExplosionRowsB, and [2] and [3] are the mirrored forms of the two grids.
        /// </summary>
        public readonly Shooter98Texture[][] Blasts = new[] { new Shooter98Texture[8], new Shooter98Texture[8], new Shooter98Texture[8], new Shooter98Texture[8] };

        /// <summary>
        /// Second ring grid, read by Blast exactly like ExplosionRows and also mirrored for
        /// Blasts[3].
        /// </summary>
        private static readonly string[] ExplosionRowsB = new[]
        {
            "........................",
            "......6.................",
            ".....545.......6........",
            ".....5435.....545.......",
            "....54335....54345......",
            "....543345..5433345..6..",
            "...5433345.543223345....",
            "...54322345543222345.5..",
            "..543222334332112345545.",
            "..54322223322111223455..",
            ".5432211222211111223345.",
            ".54321111111111112223345",
            "543211110000111111223455",
            "54321110000001111122345.",
            "543211100000111112233455",
            ".543211100011111222345..",
            "54332211111112222333455.",
            "5443322222222233334445..",
            ".54443333333334444555...",
            "..5554444444455555......",
            "...6..555555..5...6.....",
            "........................",
            "........................",
            "........................"
        };

        /// <summary>
        /// Two shard sets of four frames each, selected by the low bit of the material in
        /// DrawShard. Set 1 is the recoloured copy.
        /// </summary>
        public readonly Shooter98Texture[][] Shards = new[] { new Shooter98Texture[4], new Shooter98Texture[4] };

        /// <summary>
        /// Shard glyphs 'G' to 'K' and 'r' are looked up through the palette legend. For set 1,
        /// Recolour moves 'G' to 'K' up to 'Q' to 'U', and 'r' lies outside the shifted range so it
        /// is left alone.
        /// </summary>
        private static readonly string[][] ShardRows = new[]
        {
            new[]
            {
                "........",
                "..GHH...",
                ".GHIIJ..",
                ".HIJJKr.",
                "..IJKKr.",
                "...JKr..",
                "....r...",
                "........",
            },
            new[]
            {
                "........",
                "......G.",
                ".....HI.",
                "....HJ..",
                "...IJ...",
                "..JK....",
                ".Kr.....",
                "........",
            },
            new[]
            {
                "........",
                "........",
                "...GH...",
                ".GHIIJ..",
                "..JKKrr.",
                "....r...",
                "........",
                "........",
            },
            new[]
            {
                "........",
                ".G......",
                ".HI.....",
                "..IJ....",
                "...JK...",
                "....Kr..",
                ".....r..",
                "........",
            },
        };

        /// <summary>
        /// Builds every frame array in place. Explosion is filled before the Blasts loop because
        /// Blasts[0] stores references to its textures.
        /// </summary>
        public CoreFx(CorePalette palette)
        {
            pal = palette;

            // Effect sprites. The grids are readable ASCII; digit glyphs map
            // onto the palette's fire ramp.
            for (var i = 0; i < 3; i++)
            {
                // Both flash arrays have three frames, so one loop fills them from matching grids.
                FlashSmall[i] = Heat(FlashSmallRows[i]);
                FlashBig[i] = Heat(FlashBigRows[i]);
            }

            // Colour table indexed by age = frame − digit. At frame 3, a '3' cell has age 0 and
            // gets pal.Fire[5], a '1' cell has age 2 and gets pal.Fire[2], and a '0' cell has age
            // 3 and gets pal.Fire[1].
            int[] sparkAges = new[] { 5, 4, 2, 1 };
            for (var i = 0; i < Spark.Length; i++)
            {
                // Arrival is called without smoke ages. With four frames and digits from 0 upward,
                // the age never goes past the four-entry colour table.
                Spark[i] = Arrival(SparkRows, 16, i, sparkAges);
            }
            for (var i = 0; i < Explosion.Length; i++)
            {
                // Frame i shows rings 0 to i, each cooled by BlastCool[i].
                Explosion[i] = Blast(ExplosionRows, 24, i);
            }
            for (var i = 0; i < Smoke.Length; i++)
            {
                // The grid is fitted once and the result is shared by both layers, so their pixels
                // stay aligned.
                var rows = CorePalette.Fit(SmokeRows[i], 16);
                Smoke[i] = SmokeLayer(rows, ":;=\"");
                SmokeBody[i] = SmokeLayer(rows, "abcd");
            }
            // Frames 3 to 5 reuse grids 0 to 2. The shift (i / 3 + i) % 2 gives 0, 1, 0, 0, 1, 0
            // for i = 0 to 5, so the frames differ in colour as well as shape.
            for (var i = 0; i < Fire.Length; i++)
                Fire[i] = Heat(FireRows[i % 3], shift: (i / 3 + i) % 2);
            var rowsB = ExplosionRowsB;
            // Horizontal mirror images of both explosion grids give two more variants without new
            // art.
            var rowsC = Mirror(ExplosionRows);
            var rowsD = Mirror(ExplosionRowsB);
            for (var i = 0; i < Explosion.Length; i++)
            {
                // Variant 0 shares Explosion's texture objects rather than building a second copy.
                Blasts[0][i] = Explosion[i];
                Blasts[1][i] = Blast(rowsB, 24, i);
                Blasts[2][i] = Blast(rowsC, 24, i);
                Blasts[3][i] = Blast(rowsD, 24, i);
            }
            for (var i = 0; i < Puff.Length; i++)
            {
                // Each puff frame is dithered separately, but with the same rule, so a given pixel
                // position resolves the same way in every frame.
                Puff[i] = PuffFrame(PuffRows[i]);
            }

            // Shards use the palette legend; the second set shifts the 'G' ramp to 'Q'.
            var legend = pal.Legend();
            // Shards[0] fits each grid straight to 8 wide. Shards[1] recolours the grid first and
            // then fits it, and both go through the same legend.
            for (var i = 0; i < ShardRows.Length; i++)
            {
                Shards[0][i] = Shooter98Texture.FromRows(CorePalette.Fit(ShardRows[i], 8), legend);
                Shards[1][i] = Shooter98Texture.FromRows(
                    CorePalette.Fit(Recolour(ShardRows[i], 'G', 'Q'), 8), legend);
            }
        }

        /// <summary>
        /// Draws nothing for a frame outside 0 to 3. Otherwise the given y is lowered by half the
        /// size before it is passed as a square billboard.
        /// </summary>
        public void DrawPuff(Shooter98Renderer r, float x, float y, float z, float size, int frame, 
            int light)
        {
            if (frame < 0 || frame >= Puff.Length) return;
            r.DrawEffectBillboard(Puff[frame], x, y - size * .5f, z, size, size, light, 0, false, false);
        }

        // Softness comes from a deterministic screen dither: a ',' pixel becomes
        // either a 'c' cel or empty air.
        private Shooter98Texture PuffFrame(string[] rows)
        {
            // The test at each ',' depends only on x, y and the threshold 8. Rebuilding the frame
            // therefore gives the same pixels, and ',' cells never reach the legend.
            var grid = CorePalette.Fit(rows, 12);
            for (var y = 0; y < grid.Length; y++)
            {
                var cells = grid[y].ToCharArray();
                for (var x = 0; x < cells.Length; x++)
                {
                    if (cells[x] == ',')
                        cells[x] = Shooter98Dither.On(x, y, 8) ? 'c' : '.';
                }
                grid[y] = new string(cells);
            }
            // After the dither, all remaining glyphs are mapped to palette indices by the legend.
            return Shooter98Texture.FromRows(grid, pal.Legend());
        }

        /// <summary>
        /// Plays the eight blast frames once, starting at tick 0, and draws nothing outside that
        /// range. The point is lowered by size × SparkSize, 45% of the size.
        /// </summary>
        public void DrawBlast(Shooter98Renderer r, float x, float y, float z, float size, int variant, int tick)
        {
            var frame = OnceFrame(tick, Explosion.Length);
            if (frame < 0) return;
            // Wraps any variant, negative ones included, into 0 to 3: −1 gives ((−1) + 4) % 4 = 3,
            // and 5 gives 1.
            var textures = Blasts[((variant % 4) + 4) % 4];
            r.DrawEffectBillboard(textures[frame], x, y - size * SparkSize, z, size, size, 0, 2, false, false);
        }

        /// <summary>
        /// material &amp; 1 chooses the set, so material 2 uses set 0 and material 3 uses set 1.
        /// The tick loops over the four frames without end.
        /// </summary>
        public void DrawShard(Shooter98Renderer r, float x, float y, float z, float size, 
            int material, int tick, int light)
        {
            var textures = Shards[material & 1];
            r.DrawEffectBillboard(textures[LoopFrame(tick, textures.Length)], x, y - size * .5f, z,
                size, size, light, 0, false, true);
        }

        // ---- local effect animation helping numerics ------------------------------------------------------------

        private static string[] Mirror(string[] rows)
        {
            // Fits the rows to 24 wide and reverses each row, so column x moves to column 23 − x.
            var source = CorePalette.Fit(rows, 24);
            var flipped = new string[source.Length];
            for (var i = 0; i < source.Length; i++)
            {
                var cells = source[i].ToCharArray();
                Array.Reverse(cells);
                flipped[i] = new string(cells);
            }
            return flipped;
        }

        /// <summary>
        /// Shifts every character in the eight-character range starting at from by the distance to
        /// to. With 'G' and 'Q', 'J' becomes 'Q' + 3 = 'T', and characters outside the range are
        /// copied unchanged.
        /// </summary>
        private static string[] Recolour(string[] rows, char from, char to)
        {
            var outRows = new string[rows.Length];
            for (var y = 0; y < rows.Length; y++)
            {
                var cells = rows[y].ToCharArray();
                for (var x = 0; x < cells.Length; x++)
                    if (cells[x] >= from && cells[x] < from + 8)
                        cells[x] = (char)(to + (cells[x] - from));
                outRows[y] = new string(cells);
            }

            return outRows;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative remainder is moved up by frames. A
        /// tick of −1 with 4 frames gives 3. A frames value of 0 throws DivideByZeroException.
        /// </summary>
        public static int LoopFrame(int tick, int frames)
        {
            int m = tick % frames;
            return m < 0 ? m + frames : m;
        }

        /// <summary>
        /// Returns the tick itself while it is inside 0 to frames − 1, and −1 otherwise. Callers
        /// treat −1 as nothing to draw.
        /// </summary>
        public static int OnceFrame(int tick, int frames)
        {
            return tick >= 0 && tick < frames ? tick : -1;
        }

        // ---- billboard helpers ----------------------------------------------------

        public void DrawFire(Shooter98Renderer r, float x, float y, float z, float width, float height, int tick, int phase)
        {
            // Adding phase to the tick lets fires draw on the same tick show different frames of
            // the six-frame loop. The point is passed without the downward offset the effect draws
            // use.
            r.DrawBillboard(Fire[LoopFrame(tick + phase, Fire.Length)], x, y, z, width, height, 0, 2, false);
        }

        /// <summary>
        /// Plays the eight frames once at a fixed ExplosionSize. The point is lowered by 35% of
        /// that size.
        /// </summary>
        public void DrawExplosion(Shooter98Renderer r, float x, float y, float z, int tick, int light)
        {
            var frame = OnceFrame(tick, Explosion.Length);
            if (frame >= 0)
                r.DrawEffectBillboard(Explosion[frame], x, y - ExplosionSize * .35f, z, ExplosionSize, ExplosionSize, light, 2, false, false);
        }

        /// <summary>
        /// Plays the four spark frames once, starting at tick 0, lowered by half of SparkSize.
        /// </summary>
        public void DrawSpark(Shooter98Renderer r, float x, float y, float z, int tick)
        {
            var frame = OnceFrame(tick, Spark.Length);
            if (frame >= 0) r.DrawEffectBillboard(Spark[frame], x, y - SparkSize * .5f, z, SparkSize, SparkSize, 0, 2, false, false);
        }

        /// <summary>
        /// Same as the scaled overload with a scale of 1.
        /// </summary>
        public void DrawSmoke(Shooter98Renderer r, float x, float y, float z, int tick, int phase, int light)
        {
            DrawSmoke(r, x, y, z, tick, phase, light, 1f);
        }

        public void DrawSmoke(Shooter98Renderer r, float x, float y, float z, int tick, int phase, int light, float scale)
        {
            // The frame also drives the size and the height of the smoke. At scale 1, frame 2
            // gives a width of 1.6 × .9 = 1.44, a height of 1.44 × 12 / 16 = 1.08 for a 16 × 12
            // texture, and a rise of 0.56.
            var shape = LoopFrame(tick + phase, Smoke.Length);
            float size = SmokeSize * scale * (.6f + .15f * shape);   // grows as it rises
            // Height is taken from the texture's own aspect ratio, so the smoke is not stretched
            // as its width grows.
            float height = size * Smoke[shape].Height / Smoke[shape].Width;
            light = Math.Max(light, SmokeMinLight);
            // The body is drawn first and the outline second at the same place, so the outline
            // lands on top of the body.
            r.DrawEffectBillboard(SmokeBody[shape], x, y + shape * .28f * scale, z, size, height, light, 0, false, true);
            r.DrawEffectBillboard(Smoke[shape], x, y + shape * .28f * scale, z, size, height, light, 1, false, true);
        }

        // Two layers from one grid.
        private Shooter98Texture SmokeLayer(string[] rows, string chars)
        {
            // The texture is sized from the first row's length and the row count, and starts
            // filled with 255. Glyphs not found in chars keep that value.
            var texture = new Shooter98Texture(rows[0].Length, rows.Length, 255);
            for (var y = 0; y < rows.Length; y++)
                for (var x = 0; x < rows[y].Length; x++)
                {
                    var i = chars.IndexOf(rows[y][x]);
                    // The glyph's position in chars is the offset from pal.Smoke: with "abcd", a
                    // 'c' cell becomes pal.Smoke + 2.
                    if (i >= 0) texture.Set(x, y, (byte)(pal.Smoke + i));
                }

            texture.RefreshKey();
            return texture;
        }

        public void DrawWorldFlash(Shooter98Renderer r, float x, float y, float z, int frame)
        {
            // Draws nothing for a frame outside the three small flash frames. The billboard is
            // 0.42 wide, 0.336 tall and lowered by 0.21.
            if (frame < 0 || frame >= FlashSmall.Length) return;
            r.DrawEffectBillboard(FlashSmall[frame], x, y - WorldFlashSize * .5f, z, WorldFlashSize, WorldFlashSize * .8f, 0, 2, false, true);
        }

        // Muzzle flash blitted straight into the raster at the weapon's muzzle,
        // projected through the given object-to-view transform.
        public void DrawViewFlash(Shooter98Raster raster, CoreWeaponView w, in Shooter98Xform objectToView, int frame)
        {
            // Both flash sets have three frames, so the same bound check below works for either
            // weapon.
            var frames = w.BigFlash ? FlashBig : FlashSmall;
            if (frame < 0 || frame >= frames.Length) return;

            var point = objectToView.Point(w.Muzzle); 
            // A muzzle at or behind a depth of 0.05 is skipped. This keeps the divisions by Z
            // below away from zero and negative values.
            if (point.Z < 0.05f) return;
            var grid = frames[frame];
            // Perspective projection: screen x is CenterX + Focal × X / Z, and screen y subtracts
            // Focal × Y / Z because Y points up. Half the sprite size is then subtracted to centre
            // it. With Focal 100, X 0.2 and Z 0.5, the centre lands 40 pixels right of CenterX.
            raster.Blit(grid,
                (int)(raster.CenterX + raster.Focal * point.X / point.Z) - grid.Width / 2,
                (int)(raster.HorizonY - raster.Focal * point.Y / point.Z) - grid.Height / 2,
                1, false, -1, false);
        }

        private Shooter98Texture Heat(string[] rows, int shift = 0)
        {
            var width = 0;
            // The widest row sets the texture width, and every row is fitted to it, so rows of
            // uneven length all index safely up to width.
            foreach (var line in rows) width = Math.Max(width, line.Length);
            var grid = CorePalette.Fit(rows, width);
            var texture = new Shooter98Texture(width, rows.Length, 255);
            for (var y = 0; y < rows.Length; y++)
                for (var x = 0; x < width; x++)
                {
                    var glyph = grid[y][x];
                    if (glyph < '1' || glyph > '6') continue;
                    var stage = glyph - '1';
                    // Glyphs '1' to '6' give stages 0 to 5. Only stages 1 to 3 are moved by shift,
                    // so with shift 1 a '2' uses Fire[2] instead of Fire[1], a '4' uses Fire[4]
                    // like '5', and '1' and '6' keep Fire[0] and Fire[5].
                    texture.Set(x, y, pal.Fire[stage >= 1 && stage <= 3 ? stage + shift : stage]);
                }
            texture.RefreshKey();
            return texture;
        }

        private Shooter98Texture Arrival(string[] rows, int size, int f, int[] ageColor, int smokeAges = 0)
        {
            var grid = CorePalette.Fit(rows, size);
            var t = new Shooter98Texture(size, rows.Length, 255);
            // Smoke colours by age past the colour table: the first is pal.S(1), the next two are
            // pal.Smoke + 2 and pal.Smoke + 1.
            byte[] smoke = new byte[] { pal.S(1), (byte)(pal.Smoke + 2), (byte)(pal.Smoke + 1) };
            for (var y = 0; y < rows.Length; y++)
                for (var x = 0; x < size; x++)
                {
                    var cell = grid[y][x];
                    if (cell < '0' || cell > '9') continue;
                    // A cell's age is the current frame minus its digit. A negative age means the
                    // cell has not arrived yet and stays empty.
                    var age = f - (cell - '0');
                    if (age < 0) continue;
                    // Ages inside ageColor take a fire colour. Older cells turn to smoke only if
                    // smokeAges allows it, with dither thresholds of 10, 7 and then 4, so the
                    // smoke thins out each frame.
                    if (age < ageColor.Length)
                        t.Set(x, y, pal.Fire[ageColor[age]]);
                    else if (age - ageColor.Length < smokeAges
                             && Shooter98Dither.On(x, y, 10 - 3 * (age - ageColor.Length)))
                        t.Set(x, y, smoke[age - ageColor.Length]);
                }
            t.RefreshKey();
            return t;
        }

        // Each ring digit appears once the frame reaches it, cools along
        // BlastCool and then fades into dithered smoke.
        private Shooter98Texture Blast(string[] rows, int size, int f)
        {
            var grid = CorePalette.Fit(rows, size);
            var t = new Shooter98Texture(size, rows.Length, 255);
            byte[] smoke = new byte[] { pal.S(1), (byte)(pal.Smoke + 2), (byte)(pal.Smoke + 1) };
            for (var y = 0; y < rows.Length; y++)
                for (var x = 0; x < size; x++)
                {
                    var cell = grid[y][x];
                    // Skips anything that is not a digit from '0' to '6', and any ring whose digit
                    // is greater than the frame, so at frame 2 only rings 0 to 2 are drawn.
                    if (cell < '0' || cell > '6' || cell - '0' > f) continue;
                    // A ring starts at BlastRing[digit] and is lowered by BlastCool[frame]. At
                    // frame 3 (cool 1), a '0' cell gives Fire[4] and a '3' cell gives Fire[2]. At
                    // frame 7 (cool 4), a '0' cell gives Fire[1].
                    var age = BlastRing[cell - '0'] - BlastCool[f];
                    if (age >= 0) t.Set(x, y, pal.Fire[age]);
                    else if (-age - 1 < smoke.Length && Shooter98Dither.On(x, y, 10 - 3 * (-age - 1)))
                        t.Set(x, y, smoke[-age - 1]);
                }
            t.RefreshKey();
            return t;
        }
    
        /// <summary>
        /// Starting fire index for each ring digit 0 to 6. Inner digits start hotter, from Fire[5]
        /// for '0' down to Fire[1] for '6'.
        /// </summary>
        private static readonly int[] BlastRing = new[] { 5, 4, 3, 3, 2, 2, 1 };
        /// <summary>
        /// Amount each ring has cooled at frames 0 to 7. Its eight entries match the eight
        /// Explosion frames Blast is called for.
        /// </summary>
        private static readonly int[] BlastCool = new[] { 0, 0, 0, 1, 1, 2, 3, 4 };
    }
}
