/*
 * Paints the title screen into a palette-indexed texture over a black field, in three layers. The
 * first is a portrait drawn from a half-width character grid and mirrored. The second is a band of
 * flames computed as a heat map of 2x2 cells. The third is a four-letter block logo with shadow,
 * outline and underline. Build creates the texture and calls the layers in that order, so the
 * flames overwrite the lower part of the portrait and the logo is drawn last. Every colour comes
 * from the CorePalette passed in: the portrait through its Legend, the flames and logo through its
 * Fire entries, its Red ramp and Black. Draw copies a finished title onto a raster.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle {
    public static class CoreTitle {
        // Title texture height in pixels.
        public const int Height = 240;

        // Columns of the portrait's left half; the right half is its mirror image.
        private const int HalfCols = 50;

        // Portrait width in pixels; also the width of the ember bed in cells.
        private const int Canvas = 200;

        // Rows of flame cells; each cell is 2x2 pixels.
        private const int FlameRows = 60;

        // Rows of the ember bed at the foot of the flames.
        private const int FlameBed = 12;

        // Pixel size of one logo cell.
        private const int Block = 6;

        public static Shooter98Texture Build(CorePalette p) {
            // Uses a default width of 320; the height is always Height.
            return Build(p, 320);
        }

        // The title: the mirrored portrait, the flames rising beneath it and the CORE logo, on a black field.
        public static Shooter98Texture Build(CorePalette p, int width) {
            // Every pixel starts as the palette's Black entry, so whatever no layer paints stays
            // black.
            var t = new Shooter98Texture(width, Height, p.Black);

            // Portrait canvas is centred horizontally.
            int cx0 = (width - Canvas) / 2;
            // At width 320 the portrait is placed at x 60. Its 49 grid rows at two pixels each
            // cover rows 72 to 169, and the flames, starting at row 120, paint over the lowest 50
            // of those rows wherever their heat is nonzero.
            DrawFace(t, p, cx0, 72);
            // The 60 flame rows of 2-pixel cells run from row 120 down to row 239, the texture's
            // last row.
            DrawFlames(t, p, 0, 120);
            // Drawn last, at y 10, the logo and its underline end by row 61, above the portrait at
            // 72.
            DrawLogo(t, p, 10);
            return t;
        }

        // Blits the title unscaled at the origin.
        public static void Draw(Shooter98Raster r, Shooter98Texture title) {
            r.Blit(title, 0, 0, 1, false, -1, false);
        }

        // Each half-row cell becomes a 2x2 block, drawn once and again mirrored about the centre.
        private static void DrawFace(Shooter98Texture t, CorePalette p, int x0, int y0) {
            Shooter98PixelLegend legend = p.Legend();
            // Each row of Half is read for columns 0 to 49, so every row needs at least HalfCols
            // characters.
            for (int row = 0; row < Half.Length; row++) {
                for (int col = 0; col < HalfCols; col++) {
                    char ch = Half[row][col];
                    if (ch == '.') continue;
                    byte colour = legend.Get(ch, col, row);
                    int left = x0 + col * 2;
                    // The mirror column 2 * HalfCols - 1 - col puts col 0 at x0 + 198 and col 49
                    // at x0 + 100, beside the left copy's last block at x0 + 98, so the halves
                    // meet without a gap and span the full 200-pixel Canvas.
                    int right = x0 + (2 * HalfCols - 1 - col) * 2;
                    int y = y0 + row * 2;
                    t.FillRect(left, y, 2, 2, colour);
                    t.FillRect(right, y, 2, 2, colour);
                }
            }
        }

        // Builds a heat map of 2x2 cells: the ember bed along the bottom, then each tongue stacked on it,
        // keeping the hotter value wherever they overlap. Heat picks the fire colour.
        private static void DrawFlames(Shooter98Texture t, CorePalette p, int x0, int y0) {
            // Rounds up, so an odd width gets one last cell that is only half on the texture: 320
            // gives 160 columns and 321 gives 161.
            int cols = (t.Width - x0 + 1) / 2;
            // Centres the 200-cell bed on the texture's columns; at 160 columns bedX is -20, so
            // column 0 reads bed cell 20 and the visible bed is cells 20 to 179.
            int bedX = (cols - Canvas) / 2;
            // The bed fills rows 48 to 59, the last 12, and the tongues are stacked upward from
            // row 48.
            int baseRow = FlameRows - FlameBed;
            int[,] heat = new int[FlameRows, cols];

            for (int row = 0; row < FlameBed; row++) {
                for (int col = 0; col < cols; col++) {
                    int bx = col - bedX;
                    // Bed digits become heat directly. Columns outside the bed occur only when
                    // there are more than 200 cell columns, and they get heat 4. Each Bed row must
                    // hold at least Canvas characters.
                    heat[baseRow + row, col] = bx >= 0 && bx < Canvas ? Bed[row][bx] - '0' : 4;
                }
            }

            // Tongues are applied in table order, but each cell keeps its highest heat, so the
            // order does not change the result.
            for (int n = 0; n < TonguePlace.GetLength(0); n++) {
                string[] shape = Tongues[TonguePlace[n, 0]];
                // Offsets are counted in bed cells, and adding bedX turns them into texture
                // columns. At width 320 the entry at offset 2 starts at column -18, and its cells
                // off the texture are dropped by the bounds check below.
                int left = TonguePlace[n, 1] + bedX;
                int lift = TonguePlace[n, 2];
                bool mirrored = TonguePlace[n, 3] != 0;
                // Width comes from the first row, yet every row is scanned across columns 0 to w -
                // 1, so all rows of a shape must be at least that long.
                int w = shape[0].Length;

                // The hottest steps are kept only when they lie wholly on the texture.
                int coreMin = w;
                int coreMax = -1;
                for (int row = 0; row < shape.Length; row++) {
                    for (int col = 0; col < w; col++) {
                        // A mirrored shape is read right to left, so coreMin and coreMax are
                        // measured in columns as placed, not as written.
                        char ch = shape[row][mirrored ? w - 1 - col : col];
                        if (ch == '5' || ch == '6') {
                            coreMin = Math.Min(coreMin, col);
                            coreMax = Math.Max(coreMax, col);
                        }
                    }
                }
                // For example, a shape whose core spans columns 8 to 17, placed at left -5, has
                // its core on cells 3 to 12, wholly on the texture, so cap is 6. Placed at -10 the
                // core starts at cell -2, cap drops to 4, and every 5 or 6 in it is drawn as heat
                // 4.
                int cap = left + coreMin >= 0 && left + coreMax < cols ? 6 : 4;

                for (int row = 0; row < shape.Length; row++) {
                    // The last row lands at baseRow - lift - 1: with lift 9 and a 17-row shape,
                    // the first row is row 22 and the last is row 38.
                    int top = baseRow - lift - shape.Length + row;
                    string line = shape[row];
                    // The last row is stretched down by the lift so the tongue meets the bed.
                    int stretch = row == shape.Length - 1 ? lift : 0;
                    for (int col = 0; col < line.Length; col++) {
                        char ch = line[mirrored ? line.Length - 1 - col : col];
                        int x = left + col;
                        // With lift 9 the last row is written over rows 38 to 47, ending just
                        // above the bed's first row at 48.
                        for (int dy = 0; dy <= stretch; dy++) {
                            int y = top + dy;
                            // Cells off the heat map, including those of tongues hanging past
                            // either edge, are skipped rather than clamped.
                            if (ch != '.' && x >= 0 && x < cols && y >= 0 && y < FlameRows) {
                                // Digits are capped, then merged by maximum, so a tongue never
                                // lowers heat already set by the bed or another tongue.
                                heat[y, x] = Math.Max(heat[y, x], Math.Min(ch - '0', cap));
                            }
                        }
                    }
                }
            }

            // Heat 1 is dithered; hotter cells are solid.
            for (int row = 0; row < FlameRows; row++) {
                for (int col = 0; col < cols; col++) {
                    int h = heat[row, col];
                    // && binds tighter than ||, so heat 1 is drawn only where col + row is even, a
                    // checkerboard. Heat 0 is never drawn and leaves whatever lies beneath.
                    if (h >= 2 || h == 1 && ((col + row) & 1) == 0) {
                        // Bed and tongue digits are at most 6 and the fallback is 4, so h - 1
                        // stays within Fire's six entries.
                        t.FillRect(x0 + col * 2, y0 + row * 2, 2, 2, p.Fire[h - 1]);
                    }
                }
            }
        }

        // The four logo letters, centred, drawn in three passes: drop shadow, black outline, then a fill
        // graded by row; a fire-coloured underline with end caps sits beneath.
        private static void DrawLogo(Shooter98Texture t, CorePalette p, int y0) {
            int letterW = 6 * Block;
            int gap = 8;
            // Each letter is 6 cells of Block pixels, 36 wide, so four letters and three 8-pixel
            // gaps total 168; at width 320 the logo starts at x 76.
            int total = 4 * letterW + 3 * gap;
            int left = (t.Width - total) / 2;
            // One fill per letter row, seven in all, stepping from Fire[1] at the top to Fire[4]
            // at the bottom.
            byte[] rowFill = { p.Fire[1], p.Fire[1], p.Fire[2], p.Fire[2], p.Fire[3], p.Fire[4], p.Fire[4] };
            // Step 4 of the Red ramp, through CorePalette.P.
            byte shadow = p.P(4);
            byte outline = p.Black;

            // Each pass covers the whole logo before the next begins, so the outline overwrites
            // the shadow and the fill overwrites any outline marks that fall inside a letter.
            for (int pass = 0; pass < 3; pass++) {
                for (int letter = 0; letter < 4; letter++) {
                    int lx = left + letter * (letterW + gap);
                    for (int row = 0; row < 7; row++) {
                        for (int col = 0; col < 6; col++) {
                            char cell = Letters[letter][row][col];
                            for (int py = 0; py < Block; py++) {
                                for (int px = 0; px < Block; px++) {
                                    // Filled decides, for each pixel of the Block-square cell,
                                    // whether the cell's shape covers it.
                                    if (!Filled(cell, px, py)) continue;
                                    int x = lx + col * Block + px;
                                    int y = y0 + row * Block + py;
                                    if (pass == 0) {
                                        // Stamps the pixels one, two and three steps down and to
                                        // the right of each lit pixel, a diagonal shadow three
                                        // pixels deep.
                                        for (int s = 1; s <= 3; s++) {
                                            t.Set(x + s, y + s, shadow);
                                        }
                                    } else if (pass == 1) {
                                        // Blackens the four orthogonal neighbours of each lit
                                        // pixel. Those inside the letter are repainted by the fill
                                        // pass, leaving a 1-pixel outline outside it.
                                        t.Set(x - 1, y, outline);
                                        t.Set(x + 1, y, outline);
                                        t.Set(x, y - 1, outline);
                                        t.Set(x, y + 1, outline);
                                    } else {
                                        // The fill depends only on the grid row, so all six pixel
                                        // rows of one cell share a colour.
                                        t.Set(x, y, rowFill[row]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Starts 6 pixels below the 42-pixel letters, at row 58 for y0 10, with three rows of
            // Fire[3] and then one row of Red step 3.
            int barY = y0 + 7 * Block + 6;
            t.FillRect(left, barY, total, 3, p.Fire[3]);
            t.FillRect(left, barY + 3, total, 1, p.P(3));
            // The end caps are 4 pixels wide and stand 2 pixels clear of the bar: with left 76 and
            // total 168 they cover x 70 to 73 and 246 to 249, while the bar covers 76 to 243.
            t.FillRect(left - 6, barY, 4, 3, p.Fire[1]);
            t.FillRect(left + total + 2, barY, 4, 3, p.Fire[1]);
        }

        // Left half of the portrait, one row per line in legend characters; '.' leaves the background.
        private static readonly string[] Half = new[] {
            "..................................................",
            ".........................??.......................",
            ".........................BCt......................",
            ".........................BCt............??........",
            ".........................BCt............Cs........",
            ".........................BCt............Cs........",
            "..........................BCt...........Cs........",
            "..........................BCt...........Cs........",
            "..........................BCt...........Cs........",
            ".......................rrrrrrr.........pppp.......",
            ".......................tpppppp.........pppp.......",
            "........................tAAAAAAAAAAAAAAAAAAAAAAADt",
            ".....................tDBBBBBBBBBBBBBBBBBBBBBBBBADt",
            "...................tDBBBBBBBBBBBBBBBBBBBBBBBBBBADt",
            ".................tDCCCCCCCCCCCCCCCCCCCCCCCCCCCCADt",
            "................tDCACCCCCACCCCCACCCCCACCCCCACCCADt",
            "...............tDCCCECCCCCECCCCCECCCCCECCCCCECCADt",
            "..............tDCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCADt",
            ".............tDCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCADt",
            "............tttttttttttttttttttttttttttttttttttttt",
            "............tppppBppppppBppppppBppppppBppppppBpppp",
            "............trrrrrrrrrrrrrrrrrrrrrrrrrrrrrrrrrrrrr",
            "......tppppptssssssssssssssspppppppppppppppppsssss",
            "......tssssptssssssssssssssspppppppppppppppppsssss",
            "......tssssrtsssssssssssssssppp!!!!!!!!!!!!ppsssss",
            "......ts??sptsqqqqqqqqqqqqqspp!!!!!0000!!!!!psssss",
            "......ts??sptsrrrrrrrrrrrrrspp!!!!!0000!!!!!psssss",
            "......tssssrtssssssssssssssspp!!!!!0000!!!!!psssss",
            "......tssssptsssssssssssssssppp!!!!!!!!!!!!ppsssss",
            "......tppppptssssssssssssssspppppppppppppppppsssss",
            "............tssssssssssssssspppppppppppppppppsssss",
            "............tttttttttttttttttttttttttttttttttttttt",
            "............tDDCCCCCCCCtCCCCCCCCCCCCCCCCCCCCCCCCCt",
            "............tDDACCCCACCtCCACCCCCCCCCCCCCCCCCCCACCt",
            "............tDDCECCCCECtCCCEtttttttttttttttttttttt",
            "............tDDCCCCCCCCtCCCCtp((((((((((((((((((((",
            "............tDDCCCCCCCCtCCCCtp[[[[[[[[[[[[[[[[[[[[",
            "............tDDCCCCCCCCtCCCCtrrrrrrrrrrrrrrrrrrrrr",
            "............tDDCCCCCCCCtCCCCtp((((((((((((((((((((",
            "............tDDCCCCCCCCtCCCCtp[[[[[[[[[[[[[[[[[[[[",
            "............tDDCCCCCCCCtCCCCtrrrrrrrrrrrrrrrrrrrrr",
            ".............t(DCCCCCCCtCCCCtp((((((((((((((((((((",
            "..............t(DCCCCCCtCCCCtp[[[[[[[[[[[[[[[[[[[[",
            "...............t(DCCCCCtCCCCtrrrrrrrrrrrrrrrrrrrrr",
            "................t(DCCCCtCCCCtp((((((((((((((((((((",
            ".................t(DCCCtCCCCtp[[[[[[[[[[[[[[[[[[[[",
            "..................t(DDDDDDDDDDDDDDDDDDDDDDDDDDDDDD",
            "...................t((((((((((((((((((((((((((((((",
            "....................t*****************************",
        };

        // Logo letters as 6x7 grids of cells: '#' solid, '7', '9', '1', '3' corner cells, '.' empty.
        private static readonly string[][] Letters = new[] {
            // 'C'
            new[] { "7####9", "##..##", "##....", "##....", "##....", "##..##", "1####3" },
            // 'O'
            new[] { "7####9", "##..##", "##..##", "##..##", "##..##", "##..##", "1####3" },
            // 'R'
            new[] { "#####9", "##..##", "##..##", "####3.", "##.##.", "##..##", "##..##" },
            // 'E'
            new[] { "7#####", "##....", "##....", "####..", "##....", "##....", "1#####" },
        };

        // Whether pixel (x, y) of a logo cell is lit: '#' is solid; '7', '9', '1' and '3' cut the top-left,
        // top-right, bottom-left and bottom-right corners along the diagonal.
        private static bool Filled(char c, int x, int y) {
            const int max = Block - 1;
            switch (c) {
                case '#': return true;
                // With max 5, the top row of a '7' cell lights only x = 5 and its left column
                // lights only y = 5, so the cut runs corner to corner.
                case '7': return x + y >= max;
                case '9': return x <= y;
                case '1': return x >= y;
                case '3': return x + y <= max;
                // Any other character, '.' included, leaves the pixel unlit.
                default: return false;
            }
        }

        // Tongue placement: {shape index, x offset in cells from the bed's left edge, lift above the bed, mirrored}.
        private static readonly int[,] TonguePlace = {
            { 3,  -5,  9, 0 },
            { 0,   2,  8, 1 },
            { 5,  23,  7, 0 },
            { 2,  28,  4, 0 },
            { 4,  37,  8, 1 },
            { 1,  50,  6, 0 },
            { 3,  64,  7, 1 },
            { 5,  72,  4, 1 },
            { 2,  79,  9, 1 },
            { 0,  86,  6, 0 },
            { 4, 109,  7, 0 },
            { 3, 122,  5, 0 },
            { 1, 130,  8, 1 },
            { 5, 144,  5, 0 },
            { 2, 151,  7, 1 },
            { 0, 162,  6, 1 },
            { 4, 184, 10, 1 },
            { 3, 196, 11, 0 },
        };

        // Tongue shapes: digits are heat 1..6, '.' is empty.
        private static readonly string[][] Tongues = new[] {
            new[] {
                "..............11..........",
                "...............21.........",
                "...............121........",
                "..............1221........",
                ".............12321........",
                "............123321........",
                "...........1233321........",
                "...........12343211.......",
                "..1........123443321......",
                "..21.......1234443321.....",
                "..121.....12344443321.....",
                "...121....123445443321....",
                "...1221..1234455443321....",
                "....1231.12344555443321...",
                "....12321123445554443321..",
                "....123321234555554443321.",
                "...1233432345556554443321.",
                "...12344433455566554443321",
                "..123444443455666655443321",
                "..123444444556666544443321",
                "..123444445566666544443321",
                ".1234444455666666544443321",
                ".1234444556666665444443321",
                "12344444456666666544444321",
                "12344444456666666544444432",
                "12344444456666666544444443",
            },
            new[] {
                "...........1......",
                "..........12......",
                "..........121.....",
                ".........1221.....",
                ".........1231.....",
                ".....1...12321....",
                "....121..12331....",
                "....1221.123321...",
                ".....1221234321...",
                "......12312343211.",
                "......1233234321..",
                ".....12334443321..",
                ".....123444443321.",
                "....1234454443321.",
                "....1234455443321.",
                "...12344555543321.",
                "...12345555543321.",
                "..123455565543321.",
                "..123455566543321.",
                ".1234556666543321.",
                ".12345566665443321",
                "123445666665444321",
                "123444566666544432",
            },
            new[] {
                "..1.........",
                ".121........",
                ".1221.......",
                "..1231......",
                "..12321.....",
                ".1233321....",
                ".12343321...",
                "123444321...",
                "1234454321..",
                "12344554321.",
                "123455554321",
                "123455665432",
                "123456666543",
            },
            new[] {
                "......1....",
                ".....12....",
                ".....121...",
                "....121....",
                "....1231...",
                "...12321...",
                "...1231....",
                "..12331....",
                "..123321...",
                "...123321..",
                "...1234321.",
                "..12344321.",
                "..123454321",
                ".1234554321",
                ".1234565432",
                "12345665432",
                "12345665443",
            },
            new[] {
                "..........1.....",
                ".........121....",
                ".........1221...",
                "..1......12321..",
                ".121....123321..",
                ".1221...1234321.",
                "..1231..1234321.",
                "..12321.1234431.",
                "..12332123444321",
                ".123343234454321",
                ".123444344554321",
                "1234454455544321",
                "1234455556544321",
                "1234456666544432",
                "1234445666654443",
            },
            new[] {
                "....1.....",
                "...121....",
                "....1.....",
                "..........",
                "....1.....",
                "...121....",
                "..12321...",
                ".1233321..",
                ".12343321.",
                "1234443321",
                "1234554432",
                "1234565443",
            },
        };

        // Ember bed heat, one digit per cell, one row per line.
        private static readonly string[] Bed = new[] {
            "66544443445666666654434444456544346654443466665444434444566666434445664344456544346666544444344566666665444443444445666654434456654443456666654434445654346666544444443444566666665444434444566665443444",
            "66654443456666666665443444566654346654434666666544344445666666434456666434566654434666654444345666666666544434444456666665434566665443456666654434456665434666654444443445666666666544344445666666434445",
            "66654444346666666665443444566643456654345666666544344445666666643456666543466654434666544443445666666666544434444456666665434566665443466666665443456665434666654444434445666666666543444445666666434445",
            "66665444345666666654434444566434456654346666666654434456666666664345665443456544346666654443456666666666654434444566666666434666666544346666654443445654346666654444344456666666666643444456666666643456",
            "66665443445666666654344445666434566665434666666654443445666666654345665434566654346666654443456666666666654434444566666666543466665444346666654434445643466666665444344456666666666654344456666666654346",
            "66666434456666666664344445666643466665443466666544443445666666643445665434566654346666654443456666666666654443445666666666643466665443456666654344456643466666665444434456666666666654434456666666654346",
            "66666434456666666665434445666664346654443466666544434445666666643445665434566654346666654444346666666666654443444566666666434566665434456666654344456664346666665444443456666666666654434456666666643466",
            "66666643456666666665443445666664346654434666666544434445666666643445665434566654434666654444346666666666654434444566666664344566665434566666665434456665434666665444443456666666666654344456666666643466",
            "66666664346666666665443444566643456654434666666544434445666666643456666543466654434666544443456666666666654344445666666664345666666543466666665443456665434666654444434456666666666654344456666666643466",
            "66666664345666666654434445666643456654434666666544434456666666664345665443456544346666544434456666666666654344445666666666434666666544346666654443445654346666665444434456666666666654344456666666643466",
            "66666643456666666665434445666643456654434666666654443445666666654345665434456543466666654434456666666666654434445666666666643466665444346666654434456664346666665444434456666666666654344566666666664346",
            "66666643456666666665434445666643466665443466666544443445666666643445664344566643466666654443456666666666654443445666666666643466665443456666654434456664346666665444434456666666666654434456666666654346",
        };
    }
}
