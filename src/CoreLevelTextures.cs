/*
 * Builds the twelve textures of one level from character-art tiles. Each builder starts from a
 * repeated small tile or a flat fill. It then layers stamps, whole-texture darkening, masked
 * darkening or index repaints onto it, and some builders start from a copy of a texture built
 * earlier. The constructor stores the palette and its legend before any builder runs, since Tex
 * and the builders read them. It then fills All in an order where each source texture exists
 * before it is copied. Darken, Repaint and StampWrap pass coordinates through the texture's masks
 * instead of clipping, and texel value 255 is skipped by StampWrap and fills fresh copies.
 */
namespace InternetCafeIdle
{
    // Textures of the Core level. Each one is built at 64x64 from small character-keyed tiles
    // and stamps, read through the level palette's legend.
    public sealed class CoreLevelTextures
    {
        /// <summary>
        /// Each constant is the slot of its texture in All and of its name in Names, so adding a
        /// texture needs a new constant, a matching Names entry and a larger Count.
        /// </summary>
        public const int Brick = 0;
        public const int BrickWindow = 1;
        public const int BrickWindowDark = 2;
        public const int Concrete = 3;
        public const int Asphalt = 4;
        public const int LaneNS = 5;
        public const int LaneEW = 6;
        public const int Sidewalk = 7;
        public const int Rubble = 8;
        public const int Shutter = 9;
        public const int Girder = 10;
        public const int AsphaltBroken = 11;
        public const int Count = 12;

        /// <summary>
        /// Indexed by the constants above, so entry 0 names Brick and entry 11 names AsphaltBroken;
        /// the array holds twelve entries to match Count.
        /// </summary>
        public static readonly string[] Names =
        {
            "brick", "brick-window", "brick-window-dark", "concrete", "asphalt", "lane-ns", "lane-ew",
            "sidewalk", "rubble", "shutter", "girder", "asphalt-broken",
        };

        private readonly CorePalette pal;
        private readonly Shooter98PixelLegend legend;
        /// <summary>
        /// Sized by Count and filled completely by the constructor; callers read it with the
        /// constants.
        /// </summary>
        public readonly Shooter98Texture[] All = new Shooter98Texture[Count];

        public CoreLevelTextures(CorePalette palette)
        {
            pal = palette;
            // The legend has to be in place before the first builder call, because Tex resolves
            // every tile character through it.
            legend = palette.Legend();
            All[Brick] = BuildBrick();
            All[BrickWindow] = BuildBrickWindow();
            // The dark window is derived from the finished lit window, so BrickWindow must already
            // be built.
            All[BrickWindowDark] = BuildWindowDark(All[BrickWindow]);
            All[Concrete] = BuildConcrete();
            All[Asphalt] = BuildAsphalt();
            // LaneNS and AsphaltBroken copy the plain asphalt, and LaneEW transposes LaneNS, which
            // fixes the relative order of these lines.
            All[LaneNS] = BuildLane(All[Asphalt]);
            All[LaneEW] = Transpose(All[LaneNS]);
            All[Sidewalk] = BuildSidewalk();
            All[Rubble] = BuildRubble();
            All[Shutter] = BuildShutter();
            All[Girder] = BuildGirder();
            All[AsphaltBroken] = BuildAsphaltBroken(All[Asphalt]);
        }

        // --- builders --------------------------------------------------------

        private Shooter98Texture BuildBrick()
        {
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(BrickTile), 64, 64, 16);
            t.Stamp(Tex(BrickChip), 6, 22);
            t.Stamp(Tex(BrickChip), 40, 46);
            t.Stamp(Tex(Pock), 20, 6);
            t.Stamp(Tex(Pock), 50, 14);
            t.Stamp(Tex(Pock), 28, 40);
            t.Stamp(Tex(Pock), 10, 54);
            // Soot is applied through Darken rather than stamped, so it lowers the brick shades
            // already there; the 24 by 15 mask covers columns 34 to 57 and rows 2 to 16.
            Darken(t, SootBlotch, 34, 2);
            // The 5-row plate covers rows 34 to 38 and the drip starts at row 39, directly beneath
            // it.
            t.Stamp(Tex(TiePlate), 14, 34);
            t.Stamp(Tex(RustDrip), 14, 39);
            return t;
        }

        private Shooter98Texture BuildBrickWindow()
        {
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(BrickTile), 64, 64, 16);
            // The 48 by 18 plume starts at column 8 and row 48, so its lowest rows run past the
            // bottom edge and are folded back through MaskV inside Darken.
            Darken(t, Plume, 8, 48);
            // Lintel, opening and sill stack with no gaps. The 40-wide lintel fills rows 2 to 5
            // from column 12, and the 32-wide opening fills rows 6 to 37 from column 16, centred
            // since 16 + 32 + 16 = 64. The sill then fills rows 38 to 41.
            t.Stamp(Tex(Lintel), 12, 2);
            t.Stamp(Tex(WindowOpening), 16, 6);
            t.Stamp(Tex(Sill), 12, 38);
            t.Stamp(Tex(Pock), 6, 30);
            t.Stamp(Tex(Pock), 55, 20);
            t.Stamp(Tex(BrickChip), 52, 50);
            return t;
        }

        private Shooter98Texture BuildWindowDark(Shooter98Texture lit)
        {
            // Works on a copy so the lit window held in All stays unchanged.
            Shooter98Texture t = Copy(lit);
            // The order of these swaps matters: Fire[0] and Fire[1] are remapped before Fire[3]
            // and Fire[5] are turned into them. A texel that was Fire[3] therefore ends as Fire[0]
            // and is not carried on to S(4).
            t.Replace(pal.Fire[0], pal.S(4));
            t.Replace(pal.Fire[1], pal.S(3));
            t.Replace(pal.Fire[2], pal.S(2));
            t.Replace(pal.Fire[3], pal.Fire[0]);
            t.Replace(pal.Fire[4], pal.S(1));
            t.Replace(pal.Fire[5], pal.Fire[1]);
            return t;
        }

        private Shooter98Texture BuildConcrete()
        {
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(ConcreteSpecks), 64, 64, 0);
            // Every texel drops one palette step before any lines or stamps go on, so only the
            // speckled base is darkened. Joint rows 16, 32 and 48 then leave gaps where (x * 7 +
            // row) % 11 is 0; on row 16 that is x = 4, 15, 26, 37, 48 and 59, for example 4 * 7 +
            // 16 = 44.
            for (int i = 0; i < t.Texels.Length; i++) t.Texels[i] = pal.Darker(t.Texels[i], 1);
            // Slab joints every 16 rows, broken here and there along their length.
            for (int row = 16; row < 64; row += 16)
                for (int x = 0; x < 64; x++)
                    if ((x * 7 + row) % 11 != 0) t.Set(x, row, pal.C(5));
            // Border lines along the top and left edges.
            t.FillRect(0, 0, 64, 1, pal.C(6));
            t.FillRect(0, 1, 64, 1, pal.C(2));
            // Columns are drawn after rows, so where they cross the column colours win: texel
            // (1,0) ends as C(2) and texel (0,1) as C(6).
            t.FillRect(0, 0, 1, 64, pal.C(6));
            t.FillRect(1, 0, 1, 64, pal.C(2));
            t.Stamp(Tex(TieHole), 12, 7);
            t.Stamp(Tex(TieHole), 44, 7);
            t.Stamp(Tex(TieHole), 12, 39);
            t.Stamp(Tex(TieHole), 44, 39);
            // The drip starts at row 42, just below the 3-row tie hole that covers rows 39 to 41.
            t.Stamp(Tex(RustDrip), 44, 42);
            t.Stamp(Tex(Crack), 18, 18);
            // The streak covers columns 26 to 31 and rows 4 to 21. It is darkened after the crack
            // is stamped, so where they overlap on rows 18 to 21 the crack is shaded too.
            Darken(t, Streak, 26, 4);
            t.Stamp(Tex(Burn), 4, 52);
            t.Stamp(Tex(Pock), 54, 26);
            t.Stamp(Tex(Spall), 26, 48);
            return t;
        }

        private Shooter98Texture BuildAsphalt()
        {
            // Both the lane and the broken asphalt copy this result, so a change here shows in all
            // three textures.
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(AsphaltSpecks), 64, 64, 0);
            t.Stamp(Tex(AsphaltCrack), 2, 8);
            t.Stamp(Tex(Debris), 28, 30);
            t.Stamp(Tex(Debris), 56, 26);
            t.Stamp(Tex(Scuff), 44, 50);
            return t;
        }

        // Damaged asphalt: a patch, a pothole and a burn.
        private Shooter98Texture BuildAsphaltBroken(Shooter98Texture asphalt)
        {
            // Copy leaves the plain asphalt in All untouched while the damage is added.
            Shooter98Texture t = Copy(asphalt);
            t.Stamp(Tex(Patch), 38, 44);
            t.Stamp(Tex(Pothole), 8, 40);
            t.Stamp(Tex(Burn), 44, 4);
            return t;
        }

        // --- road lanes ------------------------------------------------------
        // One line down the centre.

        private Shooter98Texture BuildLane(Shooter98Texture asphalt)
        {
            Shooter98Texture t = Copy(asphalt);
            // The 6-wide stripe starts at column 29, so it spans columns 29 to 34 around the
            // middle column 32.
            t.Stamp(Tex(Stripe), 29, 0);
            return t;
        }

        // --- sidewalk --------------------------------------------------------

        private Shooter98Texture BuildSidewalk()
        {
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(SlabSpecks), 64, 64, 0);
            // Four 32-pixel slabs to the tile, each with its own seam and gap shadow.
            for (int s = 0; s < 64; s += 32)
            {
                // For s = 0 this puts seams on row and column 0 and shadows on row and column 31;
                // for s = 32, seams on 32 and shadows on 63. Each slab thus gets C(5) on its top
                // and left line and C(3) on its bottom and right line.
                t.FillRect(0, s, 64, 1, pal.C(5));
                t.FillRect(s, 0, 1, 64, pal.C(5));
                t.FillRect(0, s + 31, 64, 1, pal.C(3));
                t.FillRect(s + 31, 0, 1, 64, pal.C(3));
            }
            t.Stamp(Tex(Crack), 34, 2);
            t.Stamp(Tex(Scuff), 44, 44);
            t.Stamp(Tex(Debris), 20, 20);
            t.Stamp(Tex(Pock), 52, 12);
            t.Stamp(Tex(RustDrip), 8, 40);
            return t;
        }

        // --- rubble ----------------------------------------------------------

        private Shooter98Texture BuildRubble()
        {
            // A flat S(3) fill is dithered against C(6) over the whole 64 by 64 area to form the
            // ground before any piece is placed.
            Shooter98Texture t = new Shooter98Texture(64, 64, pal.S(3));
            t.FillDither(0, 0, 64, 64, pal.C(6), pal.S(3), 8);
            // Each entry is a piece with its x and y. Texels of later entries that are not 255
            // overwrite earlier entries where they overlap.
            var pieces = new (string[], int, int)[]
            {
                (LumpA, 2, 1), (BrickPieceA, 13, 3), (LumpB, 23, 0), (Shard, 30, 5),
                (BrickPieceB, 44, 1), (LumpA, 52, 6), (BrickPieceA, 0, 10), (LumpB, 9, 12),
                (Rebar, 16, 9), (LumpA, 21, 11), (BrickPieceB, 33, 12), (Shard, 40, 15),
                (LumpB, 56, 15), (Shard, 1, 19), (BrickPieceA, 14, 19), (LumpA, 25, 20),
                (BrickPieceB, 36, 22), (LumpA, 45, 22), (BrickPieceA, 56, 24), (LumpB, 4, 26),
                (LumpA, 11, 28), (Shard, 21, 29), (BrickPieceB, 34, 30), (Rebar, 42, 29),
                (LumpB, 50, 31), (BrickPieceA, 0, 35), (LumpA, 9, 37), (LumpB, 20, 36),
                (BrickPieceA, 28, 38), (Shard, 38, 38), (LumpA, 52, 38), (BrickPieceB, 3, 44),
                (Shard, 12, 46), (LumpA, 26, 45), (BrickPieceA, 36, 46), (LumpB, 46, 46),
                (BrickPieceB, 55, 47), (LumpA, 1, 52), (BrickPieceA, 12, 52), (LumpB, 22, 54),
                (Rebar, 30, 52), (LumpA, 38, 53), (Shard, 48, 55), (BrickPieceB, 58, 56),
                (LumpB, 6, 59), (BrickPieceA, 16, 59), (LumpA, 28, 58), (LumpB, 40, 60),
            };
            // StampWrap is used instead of Stamp, so parts of a piece past the right or bottom
            // edge are folded back through the masks.
            foreach ((string[] rows, int x, int y) in pieces) StampWrap(t, Tex(rows), x, y);
            // Darkening after stamping lowers ground and pieces alike by one step.
            for (int i = 0; i < t.Texels.Length; i++) t.Texels[i] = pal.Darker(t.Texels[i], 1);
            return t;
        }

        // --- shutter ---------------------------------------------------------

        private Shooter98Texture BuildShutter()
        {
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(Slat), 64, 64, 0);
            // The slats' ramp is repainted: a band of paint across the sheet, then rust patches
            // over both the bare slats and the paint.
            byte[] w0 = { pal.G(2), pal.G(3), pal.G(4), pal.G(6) };
            // Each array is a four-entry ramp, and Repaint maps position i of one ramp to position
            // i of another. For example, pal.G(3), entry 1 of w0, becomes pal.P(2), entry 1 of w2.
            byte[] w2 = { pal.P(1), pal.P(2), pal.P(3), pal.P(4) };
            byte[] rust = { pal.R(1), pal.R(2), pal.R(3), pal.R(5) };
            // The band, at rows 20 to 28, is repainted first. Patches with from set to w0 then
            // rust only slats still bare, and patches with from set to w2 rust only texels the
            // band has already painted.
            Repaint(t, PaintBand, 0, 20, w0, w2);
            Repaint(t, RustPatch, 4, 6, w0, rust);
            Repaint(t, RustPatch, 40, 34, w0, rust);
            Repaint(t, RustPatch, 28, 46, w2, rust);
            Repaint(t, RustPatch, 46, 18, w2, rust);
            // Wall ends and the closing reinforcement.
            t.FillRect(0, 0, 3, 64, pal.R(3));
            // Column 0 is redrawn over the three-wide left fill. The ends go down after all
            // repaints, so paint and rust never show in columns 0 to 3 or 60 to 63.
            t.FillRect(0, 0, 1, 64, pal.R(2));
            t.FillRect(3, 0, 1, 64, pal.S(3));
            t.FillRect(61, 0, 3, 64, pal.R(4));
            t.FillRect(60, 0, 1, 64, pal.S(3));
            // Holes and the burn come last so they sit on top of paint, rust and the ends.
            t.Stamp(Tex(BulletHole), 18, 13);
            t.Stamp(Tex(BulletHole), 23, 16);
            t.Stamp(Tex(BulletHole), 50, 42);
            t.Stamp(Tex(Burn), 12, 52);
            return t;
        }

        // --- girder ----------------------------------------------------------

        private Shooter98Texture BuildGirder()
        {
            const int BoardH = 16;
            Shooter98Texture t = Shooter98Texture.Tiled(Tex(ConcreteSpecks), 64, 64, 0);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int i = y * 64 + x;
                    // Columns 15, 31, 47 and 63, where x % 16 is 15, get the flat C(7) line. Every
                    // other column is darkened by its board's step; for example, x = 40 is in
                    // board 40 / 16 = 2 and drops 3 steps.
                    t.Texels[i] = (x % BoardH == BoardH - 1)
                        ? pal.C(7)
                        : pal.Darker(t.Texels[i], BoardShade[x / BoardH]);
                }
            // These stamps follow the shading loop, which rewrites every texel, so they keep their
            // own shades.
            t.Stamp(Tex(Crack), 34, 22);
            t.Stamp(Tex(Burn), 6, 40);
            t.Stamp(Tex(TieHole), 22, 30);
            t.Stamp(Tex(TieHole), 54, 52);
            // The beam along the top, with rust running just below it.
            t.Stamp(Tex(Beam), 0, 0);
            // The 12-row beam covers rows 0 to 11, and the 4-row rust strip fills rows 12 to 15.
            t.Stamp(Tex(BeamRust), 0, 12);
            return t;
        }

        // --- helpers ---------------------------------------------------------

        private Shooter98Texture Tex(string[] rows) => Shooter98Texture.FromRows(rows, legend);

        private static Shooter98Texture Copy(Shooter98Texture src)
        {
            // The 255 fill is overwritten in full by the texel copy, and RefreshKey is called only
            // once the texels are final, as in Transpose.
            Shooter98Texture t = new Shooter98Texture(src.Width, src.Height, 255);
            System.Array.Copy(src.Texels, t.Texels, src.Texels.Length);
            t.RefreshKey();
            return t;
        }

        private static Shooter98Texture Transpose(Shooter98Texture src)
        {
            // Width and height swap, and source texel (x, y) lands at (y, x); this turns the
            // LaneNS stripe columns 29 to 34 into LaneEW rows 29 to 34.
            Shooter98Texture t = new Shooter98Texture(src.Height, src.Width, 255);
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                    t.Texels[x * t.Width + y] = src.Texels[y * src.Width + x];
            t.RefreshKey();
            return t;
        }

        /// <summary>
        /// Pastes src onto t but skips texels equal to 255. Each target coordinate is ANDed with
        /// MaskU or MaskV before indexing, so parts of src past the right or bottom edge are folded
        /// back into t.
        /// </summary>
        private static void StampWrap(Shooter98Texture t, Shooter98Texture src, int x, int y)
        {
            for (int yy = 0; yy < src.Height; yy++)
                for (int xx = 0; xx < src.Width; xx++)
                {
                    byte c = src.Texels[yy * src.Width + xx];
                    if (c != 255) t.Texels[((y + yy) & t.MaskV) * t.Width + ((x + xx) & t.MaskU)] = c;
                }
        }

        /// <summary>
        /// Darkens t through a character mask placed at (x, y) instead of writing colours. '#'
        /// lowers a texel 3 steps, 'x' 4, '+' 2 and ':' 1, with the last two applied only where the
        /// dither test passes. Any other character leaves the texel alone.
        /// </summary>
        private void Darken(Shooter98Texture t, string[] mask, int x, int y)
        {
            for (int iy = 0; iy < mask.Length; iy++)
            {
                string row = mask[iy];
                for (int ix = 0; ix < row.Length; ix++)
                {
                    int px = (x + ix) & t.MaskU;
                    int py = (y + iy) & t.MaskV;
                    int steps;
                    switch (row[ix])
                    {
                        case '#': steps = 3; break;
                        case 'x': steps = 4; break;
                        // The dither is tested at the folded texture position px, py rather than
                        // the mask cell, so the pattern lines up with the texture whatever offset
                        // the mask is placed at.
                        case '+': steps = Shooter98Dither.On(px, py, 8) ? 2 : 0; break;
                        case ':': steps = Shooter98Dither.On(px, py, 8) ? 1 : 0; break;
                        default: steps = 0; break;
                    }
                    // Zero steps skips the write, so unmarked and dithered-off cells keep their
                    // texel.
                    if (steps > 0)
                    {
                        int idx = py * t.Width + px;
                        t.Texels[idx] = pal.Darker(t.Texels[idx], steps);
                    }
                }
            }
        }

        // Swap any index used in `from` for the matching entry of `to`.
        private static void Repaint(Shooter98Texture t, string[] mask, int x, int y, byte[] from, byte[] to)
        {
            for (int iy = 0; iy < mask.Length; iy++)
            {
                string row = mask[iy];
                for (int ix = 0; ix < row.Length; ix++)
                {
                    int px = (x + ix) & t.MaskU;
                    int py = (y + iy) & t.MaskV;
                    char m = row[ix];
                    // Only '#' cells, and '+' cells that pass the dither test at the texture
                    // position, are recoloured; every other cell is skipped.
                    if (m != '#' && !(m == '+' && Shooter98Dither.On(px, py, 8))) continue;
                    int idx = py * t.Width + px;
                    // IndexOf gives -1 for a texel not in from, which leaves that texel as is; if
                    // from held an index twice, the first match would decide.
                    int at = System.Array.IndexOf(from, t.Texels[idx]);
                    if (at >= 0) t.Texels[idx] = to[at];
                }
            }
        }

        // --- tiles -----------------------------------------------------------

        private static readonly string[] BrickTile =
        {
            "ffffffffffffffffffffffffffffffff",
            "343333334333334g232222322222232g",
            "333343333333443g222222223222222g",
            "334333333433333g223222222222322g",
            "333333433333343g222232222322222g",
            "343333333334333g322222222222232g",
            "555455555555555g444444434444444g",
            "gggggggggggggggggggggggggggggggg",
            "ffffffffffffffffffffffffffffffff",
            "4454444g333332333333233g44445444",
            "4444544g323333333333333g44544444",
            "4544444g333333233332333g44444454",
            "4444444g333233333333333g45444444",
            "4444454g323333333233332g44444444",
            "5555555g444444445444444g55555455",
            "gggggggggggggggggggggggggggggggg",
        };

        private static readonly string[] BrickChip =
        {
            "..56678...",
            ".5678877..",
            "5678qq877.",
            "568qrrq86.",
            ".57qqqq75.",
            "..577775..",
            "...5555...",
        };

        // Steel mounting plate.
        private static readonly string[] TiePlate =
        {
            ".TSU.",
            "TSRSU",
            "SRqRT",
            "USRTV",
            ".UTV.",
        };

        /// <summary>
        /// Small stamp shared by the brick, window, concrete and sidewalk textures.
        /// </summary>
        private static readonly string[] Pock =
        {
            ".6.",
            "6r6",
            ".6.",
        };

        // Soot mark: a dark centre with dithered, fainter edges.
        private static readonly string[] SootBlotch =
        {
            "......::::::::..........",
            "....::::++++::::::......",
            "...::+++++++++++:::.....",
            "..::++++####+++++:::....",
            "..:+++########+++++::...",
            ".::++##########++++::...",
            ".:+++###########+++:::..",
            "::++####x####x###+++::..",
            "::++#############+++:::.",
            ".:+++###########++++::..",
            ".::+++#########+++++:...",
            "..::++++#####++++++::...",
            "...::++++++++++++:::....",
            "....::::++++++::::......",
            "......:::::::::.........",
        };

        /// <summary>
        /// Shared by the concrete, sidewalk and girder at different offsets, so a change here shows
        /// in all three.
        /// </summary>
        private static readonly string[] Crack =
        {
            "h.......................", ".hf.....................", "..hf....................",
            "...hh...................", "....fh..................", ".....hhf................",
            ".......hf...............", "........h......f........", "........fh....fh........",
            ".........hhffhh.........", "...........hhf.h........", "...............hf.......",
            "................hh......", ".................fh.....", "..................h.....",
            "..................hf....", "...................hh...", "....................fh..",
        };

        /// <summary>
        /// Shared by the concrete, broken asphalt, shutter and girder.
        /// </summary>
        private static readonly string[] Burn =
        {
            "...oo.o.....", ".oopppoo.o..", "oppqqqppoo..",
            ".opqssqqpo..", "oopqssqqpoo.", ".oppqqqppo..",
            "..ooppoo....", "....oo......",
        };

        private static readonly string[] ConcreteSpecks =
        {
            "ccdcccbcccccdccc",
            "cccccccccbcccccd",
            "cbccdccccccccccc",
            "ccccccccdccbcccc",
            "cdcccbcccccccdcc",
            "ccccccccccdccccc",
            "ccbcccdcccccbccc",
            "cccccccccbcccccc",
            "dcccbccccccdccbc",
            "ccccccdccccccccc",
            "ccdccccccbcccdcc",
            "cccccbccccccccce",
            "cbccccccdcccbccc",
            "ccccdcccccccccdc",
            "ccecccccbcccdccc",
            "cccccdccccccccbc",
        };

        private static readonly string[] Lintel =
        {
            "cccccccccccccccccccccccccccccccccccccccc",
            "dcddddddddddedddddddddcdddddddddddedddde",
            "ddddddedddddddddddddddddddddddedddddcdde",
            "ffffffffffffffffffffffffffffffffffffffff",
        };

        private static readonly string[] Sill =
        {
            "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb",
            "cccccccbccccccccccccccccccccbccccccccccc",
            "eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee",
            "..gggggggggggggggggggggggggggggggggggg..",
        };

        private static readonly string[] WindowOpening =
        {
            "fghHIttttttttttTUtttttttttttIHhg",
            "fghIttttttttttsTUstttttttttttIhg",
            "fghttttttttttttTUttttttttttttthg",
            "fghttttssstttttTUtttttsssttttthg",
            "fghtttsssssstttTUtttsssssstttthg",
            "fghtt[tssssssttTUttssssss[tttthg",
            "fght[[[tsssssstTUtsssss[[[[ttthg",
            "fgh[[[[[[ssssstTUsss[[[[[[[ttthg",
            "fgh[[[[[[[[[sssTUs[[[[[[[[[[tthg",
            "fgh[[[(([[[[[[[TU[[[[[[(([[[[thg",
            "fghTTTTTTTTTTTTTUTTTTTTTTTTTTThg",
            "fghUUUUUUUUUUUUUVUUUUUUUUUUUUUhg",
            "fgh[[[[[[[[[[[[TU[[[[[[[[[[[[[hg",
            "fgh[[[(([[[[[[[TU[[[[[[[(([[[[hg",
            "fgh[[(((([[[([[TU[[[[(([((((([hg",
            "fgh[((((((([(([TU[[(((((((*(([hg",
            "fgh[((*((((((((TU[((((**(((*([hg",
            "fgh(((**(((*((((((((**(*(*(*((hg",
            "fgh((***((***((((((****(***(((hg",
            "fgh(**+**(*++*((*(**+**(*+**((hg",
            "fgh(*+++**++**(****+++*++++*((hg",
            "fgh**+^+*++^+***+*+^^+*+^^+**(hg",
            "fgh*+^^^++^^++*++++^~^++^^++*(hg",
            "fghtt+^~^+^~^ts^+ts^~~^+^~^+tthg",
            "fghssttt^^^tsss^^sstttt^^tsssthg",
            "fghsssssttsssssttssssssttssssshg",
            "fghrssssssssrrssssrrssssrrsssrhg",
            "fghrrrsssssrrrrTUrrrssssrrrrrrhg",
            "fghqrrrrrrrrrrqTUqrrrrrrrrrrrqhg",
            "fghqqqqqqqqqqqqTUqqqqqqqqqqqqqhg",
            "fghppppppppppppTUppppppppppppphg",
            "fghooooooooooooUVooooooooooooohg",
        };

        private static readonly string[] Slat =
        {
            "IIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIIII",
            "JJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJ",
            "KKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKK",
            "MMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMM",
        };

        /// <summary>
        /// Repaint mask in which '#' cells always swap, while '+' cells swap only on dithered
        /// cells, so the patch edge is ragged.
        /// </summary>
        private static readonly string[] RustPatch =
        {
            "....++++........",
            "..++####++......",
            ".+#######+++....",
            "+##########++...",
            "+############+..",
            ".+###########++.",
            "..++##########+.",
            "...+#########++.",
            "....++#######+..",
            "......+####++...",
            ".......+##+.....",
            "........++......",
        };

        // A wide band of paint. `#` always takes the paint, `+` the dithered edge.
        private static readonly string[] PaintBand =
        {
            "..++++++++++++......++++++++++++++++++++........++++++++++..",
            ".+##########################++###########+++.++##########++.",
            "+###############################################################",
            "+###############################################################",
            "################################################################",
            "################################################################",
            "+##############################################################+",
            ".+#######+++#######################++++###########++###########",
            "..+++++++...++++++++++++++++++++++.....++++++++++++..+++++++++..",
        };

        private static readonly string[] BulletHole =
        {
            ".H.",
            "HtH",
            ".H.",
        };

        // The beam across the girder: flanges top and bottom, rivet lines in between.
        private static readonly string[] Beam =
        {
            "NNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNN",
            "JJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJ",
            "KKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKK",
            "KKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKK",
            "LLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLL",
            "MMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMM",
            "MMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMM",
            "LLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLLL",
            "KKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKKK",
            "KKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKKKKKKHKKK",
            "JJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJJ",
            "NNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNN",
        };

        private static readonly string[] BeamRust =
        {
            "..T......S.........TT.........U..........T.....S..........T....",
            "..U......T..........U.........V..........U.....T..........U....",
            "..V.................V....................V................V....",
            ".........U......................................U..............",
        };

        /// <summary>
        /// Darken mask of 48 columns by 18 rows: '#' lowers 3 steps, '+' 2 and ':' 1 on dithered
        /// cells, so the shading thins toward its rim.
        /// </summary>
        private static readonly string[] Plume =
        {
            "..............::::::::::::::::::................",
            "...........::::::::++++++++::::::::::...........",
            ".........:::::++++++++++++++++++:::::::.........",
            "........::::+++++++++++++++++++++++:::::........",
            ".......:::++++++++########++++++++++::::........",
            "......:::+++++++##############+++++++:::........",
            "......::++++++##################++++++::........",
            ".....::+++++######################++++::........",
            ".....:++++#########################+++++:.......",
            "....::+++###########################++++::......",
            "....:+++#############################+++::......",
            "....:++###############################++:.......",
            "...::++################################++::.....",
            "...:++##################################++:.....",
            "...:+####################################+:.....",
            "..::+#####################################+::...",
            "..:+#######################################+:...",
            "..:+#######################################+:...",
        };

        private static readonly string[] Spall =
        {
            "....bbccbb......",
            "..ffgpqqpgff....",
            ".fgpqrSrrqpgf...",
            "fgpqrrSrrrrqpgf.",
            "fpqrrrSrrrrrrqpf",
            "SSSSSSTSSSSSSSSS",
            "gpqrrrSrrrrrrqpg",
            "fgpqrrSrrrrrqpgf",
            ".fgpqqTqqqqpgf..",
            "..ffgppSppggf...",
            "....ffgSgff.....",
            "......fff.......",
        };

        /// <summary>
        /// Ten rows tall. It is stamped under the brick's tie plate, below a concrete tie hole and
        /// loose on the sidewalk.
        /// </summary>
        private static readonly string[] RustDrip =
        {
            "WVW.",
            ".WV.",
            ".W..",
            ".VW.",
            "..W.",
            ".W..",
            ".V..",
            ".W..",
            "..W.",
            ".W..",
        };

        /// <summary>
        /// Three rows tall, which sets row 42 as the start of the concrete's drip under the hole at
        /// row 39.
        /// </summary>
        private static readonly string[] TieHole =
        {
            "cc.",
            "cpq",
            ".qr",
        };

        /// <summary>
        /// Darken mask laid on the concrete: a narrow column of '#' cells edged by '+' and ':'
        /// cells.
        /// </summary>
        private static readonly string[] Streak =
        {
            "..++..",
            ".+##+.",
            ".+##+:",
            "..##+.",
            "..+#+.",
            "..+#:.",
            "..+#..",
            "..##:.",
            ".:+#..",
            "..+#+.",
            "..:#..",
            "..+#:.",
            "...#..",
            "..:+..",
            "..+:..",
            "...+..",
            "..:...",
            "...:..",
        };

        private static readonly string[] AsphaltSpecks =
        {
            "kkjkkklkkkkjkkck",
            "klkkkkkkjkkkkkkk",
            "kkkkdkkkkkklkkjk",
            "jkkkkkjkkkkkkkkk",
            "kkklkkkkkekkjkkl",
            "kckkkkklkkkkkkkk",
            "kkkkjkkkkkkkbkki",
            "kkkkkkkkjkkkkkjk",
            "lkkekkkkkkklkkkk",
            "kkkkkkjkkdkkkkkk",
            "kjkkkkkkkkkkkjkk",
            "kkkklkkkckkkkkkd",
            "kkdkkkkkkkjkkkkk",
            "kkkkkjkkkikkklkk",
            "jkkkkkkklkkekkkk",
            "kkklkkckkkkkkkjk",
        };

        private static readonly string[] Pothole =
        {
            "....mmnnmm....",
            "..mnnooonnm...",
            ".mnoppqqpoonm.",
            "mnopqqrrqqponm",
            "mnoqqrrrrqqonm",
            "mnopqrrrrqponm",
            ".mnopqqqqponm.",
            "..mnnoppoonm..",
            "...mmnnnnmm...",
            "......mm......",
        };

        private static readonly string[] AsphaltCrack =
        {
            "nq..............................",
            ".nqn............................",
            "...qnn..........................",
            ".....nqq.........n..............",
            ".......nqn......nq..............",
            ".........qqnn..nq...............",
            "...........nqqqn................",
            "..............nqqn..............",
            "................nqq.............",
            "..................nqnn..........",
            ".....................qqn........",
            ".......................nqq......",
            ".........................nqn....",
            "...........................nq...",
        };

        private static readonly string[] Patch =
        {
            "llllllllllllllllllll",
            "ljjjjijjjjjjjjjjjjjl",
            "ljjjjjjjjjkjjjjjijjl",
            "ljijjjjjjjjjjjjjjjjl",
            "ljjjjjjkjjjjjijjjjjl",
            "ljjjjjjjjjjjjjjjjjjl",
            "ljjjjjjjjijjjjjjkjjl",
            "ljjkjjjjjjjjjjjjjjjl",
            "ljjjjjjjjjjjjkjjjjjl",
            "ljjjjijjjjjjjjjjjjil",
            "llllllllllllllllllll",
        };

        private static readonly string[] Debris =
        {
            "T..U",
            ".S..",
            "..T.",
        };

        private static readonly string[] Scuff =
        {
            ".oop..",
            "opsso.",
            ".ossp.",
            "..po..",
        };

        /// <summary>
        /// 6 columns by 40 rows; BuildLane places it at column 29, row 0.
        /// </summary>
        private static readonly string[] Stripe =
        {
            "$&%&$.", "&%%&%&", "%%&%%%", "&%%%&%", "%&%%.%", "%%%&%%", "&%.%%&", "%%%%&%",
            ".&%%%%", "%%&%%$", "&%%%%%", "%%%&%%", "%&%%%&", "%%%%%%", "&%%.&%", "%%&%%%",
            "%%%%&%", "&%%%%%", "%%$%%&", "%&%%%%", "%%%&%%", "&%%%%.", "%%&%%%", "%%%%&%",
            "%&%%%%", "%%%&%%", "&%.%%%", "%%%%%&", "%&%%&%", "%%%%%%", "&%%&%%", "%%%%%%",
            "%&%%&%", "%%%%%%", "$%%&%%", "%%&%%$", "&%%%.%", "%$&%%&", ".$%$&$", "..$.$.",
        };

        private static readonly string[] SlabSpecks =
        {
            "bbcbbbabbbbcbbbb",
            "bbbbbbbbbcbbbbbb",
            "babbbbbbbbbbbcbb",
            "bbbbcbbbbabbbbbb",
            "bbbbbbbbbbbbbbcb",
            "bcbbbbabbbbbbbbb",
            "bbbbbbbbbbcbbbbb",
            "bbbabbbbbbbbbabb",
            "bbbbbbbcbbbbbbbb",
            "cbbbbbbbbbbbcbbb",
            "bbbbbabbbbbbbbbb",
            "bbcbbbbbbbbabbbc",
            "bbbbbbbbcbbbbbbb",
            "babbbbbbbbbbbbbb",
            "bbbbbcbbbbbcbbab",
            "bbbbbbbbabbbbbbb",
        };

        /// <summary>
        /// LumpA, LumpB, Shard, BrickPieceA, BrickPieceB and Rebar are placed only through the
        /// piece table in BuildRubble.
        /// </summary>
        private static readonly string[] LumpA =
        {
            "..abbc...",
            ".bccccdd.",
            "bcccccdde",
            "bccccddee",
            ".dddddeef",
            "...feeff.",
        };

        private static readonly string[] LumpB =
        {
            ".cbbc.",
            "cccddd",
            "cdddee",
            ".eeef.",
        };

        private static readonly string[] Shard =
        {
            "bbbbbbbcc...",
            "ccccccccdddd",
            ".ddddddeeeef",
            "....eeefggg.",
        };

        private static readonly string[] BrickPieceA =
        {
            "123333..",
            "3444444.",
            "34444445",
            "4555555.",
            ".67776..",
        };

        private static readonly string[] BrickPieceB =
        {
            "22333.",
            "334445",
            "344455",
            ".5566.",
        };

        private static readonly string[] Rebar =
        {
            "S.........",
            ".TS.......",
            "...TSSTT..",
            ".......UT.",
        };

        // Darkening steps of the four 16-column boards of the girder.
        private static readonly int[] BoardShade = { 2, 2, 3, 2 };
    }
}
