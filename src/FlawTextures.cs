/*
 * Builds every texture the level uses, once, inside the constructor, by writing palette indices
 * into texel arrays. Most wall and floor builders start from Blocks, which lays fixed courses of
 * shaded stones. Detail is then layered on with Stamp (character masks resolved through the
 * palette's legend), Darken (step-shading masks) and Speckle (a 16x16 lighten/darken pattern),
 * plus drawn shapes from DrawSigil and PaintTorch. The drawing helpers all write through Put,
 * whose coordinates are masked, so a shape drawn past an edge wraps around. Each result is stored
 * in All under its index constant, with Sky kept apart. The sigil floor and sigil slab copy the
 * finished FloorFlags tile, so FloorFlags must be built before them.
 */
using System;

namespace InternetCafeIdle
{
    // The level's wall, floor, door and sky textures, each drawn texel by
    // texel from the palette. Indices match the Names table.
    public sealed class FlawTextures
    {
        /// <summary>
        /// Slot indices into both All and Names. SigilFloor names only the first of nine
        /// consecutive tiles (21 to 29), so the next constant is 30. Count is the total, 37.
        /// </summary>
        public const int Stone = 0;
        public const int StoneDark = 1;
        public const int NaveWindow = 2;
        public const int NavePlain = 3;
        public const int NaveTorch = 4;
        public const int CloisterTorch = 5;
        public const int Pillar = 6;
        public const int NicheHall = 7;
        public const int TorchHall = 8;
        public const int PitWall = 9;
        public const int PitTorch = 10;
        public const int FloorFlags = 11;
        public const int FloorCrypt = 12;
        public const int Wood = 13;
        public const int Rust = 14;
        public const int BellPull = 15;
        public const int SigilDoor = 16;
        public const int ExitDoor = 17;
        public const int Vault = 18;
        public const int RentWall = 19;
        public const int RentTorch = 20;
        public const int SigilFloor = 21;
        public const int SigilSlab = 30;
        public const int SigilPanel = 31;
        public const int Banner = 32;
        public const int Shelves = 33;
        public const int BannerTorn = 34;
        public const int BannerHook = 35;
        public const int WingPlain = 36;
        public const int Count = 37;

        /// <summary>
        /// One name per slot of All, in slot order. The nine sigil-floor entries take slots 21 to
        /// 29, which have no constants of their own.
        /// </summary>
        public static readonly string[] Names = {
            "stone", "stone-dark", "nave-window", "nave-plain", "nave-torch",
            "cloister-torch", "pillar", "niche-hall", "torch-hall", "pit-wall",
            "pit-torch", "floor-flags", "floor-crypt", "wood", "rust",
            "bell-pull", "sigil-door", "exit-door", "vault", "rent-wall",
            "rent-torch", "sigil-floor-0", "sigil-floor-1", "sigil-floor-2",
            "sigil-floor-3", "sigil-floor-4", "sigil-floor-5", "sigil-floor-6",
            "sigil-floor-7", "sigil-floor-8", "sigil-slab", "sigil-panel",
            "banner", "shelves", "banner-torn", "banner-hook", "wing-plain",
        };

        /// <summary>
        /// Sized by Count and filled by the constructor; each texture sits at its constant's index.
        /// Sky is a separate 256x128 texture and has no slot here.
        /// </summary>
        public readonly Shooter98Texture[] All = new Shooter98Texture[Count];
        public readonly Shooter98Texture Sky;

        /// <summary>
        /// Shared by every builder. The legend is fetched once so that Stamp and Tex resolve mask
        /// characters the same way.
        /// </summary>
        readonly FlawPalette pal;
        readonly Shooter98PixelLegend legend;

        public FlawTextures(FlawPalette palette)
        {
            pal = palette;
            legend = palette.Legend();

            All[Stone] = BuildStone();
            All[StoneDark] = BuildStoneDark();
            // Course-tone tables. w1 is shared by the four nave and cloister strips, and niche by
            // the two pit strips. Blocks cycles through each table to pick every stone's tone.
            int[] w1 = { 2, 3, 2, 2, 3, 1, 2, 3, 2, 2, 3, 2 };
            int[] niche = { 3, 4, 3, 3, 2, 4, 3, 3 };
            // Arguments in order: ramp, tones, mortar step 5, tone shift 0, string course at
            // height 4, cornice at 12, feature 1 (tapestry), no torch. The plain and torch
            // variants differ only in shift 4 and feature 0 or 2.
            All[NaveWindow] = BuildStrip(pal.Stone, w1, 5, 0, 4, 12, 1, 0);
            All[NavePlain] = BuildStrip(pal.Stone, w1, 5, 4, 4, 12, 0, 0);
            // Feature 2 places a torch whose top sits at height 6.5, which RowOfY maps to row 511
            // - 208 = 303. The cloister's 2.6 maps to row 428.
            All[NaveTorch] = BuildStrip(pal.Stone, w1, 5, 4, 4, 12, 2, 6.5f);
            All[CloisterTorch] = BuildStrip(pal.Stone, w1, 5, 4, 4, 12, 2, 2.6f);
            All[Pillar] = BuildPillar();
            All[NicheHall] = BuildNiche();
            All[TorchHall] = BuildTorchHall();
            // A string-course height of -99 is below the -90 threshold in BuildStrip, so the pit
            // strips get no string courses.
            All[PitWall] = BuildStrip(pal.Stone, niche, 6, 2, -99, -99, 0, 0);
            // A negative torch height is wrapped by BuildStrip: -5.9 + 16 = 10.1, which lands at
            // row 188.
            All[PitTorch] = BuildStrip(pal.Stone, niche, 6, 2, -99, -99, 2, -5.9f);
            All[FloorFlags] = BuildFloor(false);
            All[FloorCrypt] = BuildFloor(true);
            All[Wood] = BuildWood();
            All[Rust] = BuildRust(false);
            All[BellPull] = BuildRust(true);
            All[SigilDoor] = BuildSigilDoor();
            All[ExitDoor] = BuildExitDoor();
            All[Vault] = BuildVault();
            All[RentWall] = BuildRentWall(false);
            All[RentTorch] = BuildRentWall(true);
            // Unlike the other builders, this one stores its own results, nine tiles in slots
            // SigilFloor to SigilFloor + 8.
            BuildSigilFloor();
            All[SigilSlab] = BuildSigilSlab();
            All[SigilPanel] = BuildSigilPanel();
            All[Banner] = BuildBanner(false);
            All[BannerTorn] = BuildBanner(true);
            All[BannerHook] = BuildBannerHook();
            All[WingPlain] = BuildWingPlain();
            All[Shelves] = BuildShelves();
            Sky = BuildSky();
        }

        // ------------------------------------------------------------ helpers

        static void Put(Shooter98Texture t, int x, int y, byte c)
        {
            // Both coordinates are ANDed with the texture's masks before indexing. Writes beyond
            // an edge therefore wrap: with a 64-wide mask of 63, x = -1 lands in column 63 and x =
            // 70 in column 6.
            t.Texels[(y & t.MaskV) * t.Width + (x & t.MaskU)] = c;
        }
        static byte At(Shooter98Texture t, int x, int y)
        {
            // Reads with the same masking as Put, so At(t, x, y) returns exactly the texel that
            // Put(t, x, y, c) would overwrite.
            return t.Texels[(y & t.MaskV) * t.Width + (x & t.MaskU)];
        }
        /// <summary>
        /// Fills columns x to x+w-1 and rows y to y+h-1, one texel at a time through Put. A zero or
        /// negative width or height draws nothing.
        /// </summary>
        static void Rect(Shooter98Texture t, int x, int y, int w, int h, byte c)
        {
            for (int j = y; j < y + h; j++)
                for (int i = x; i < x + w; i++)
                    Put(t, i, j, c);
        }
        static void HLine(Shooter98Texture t, int x, int y, int w, byte c)
        {
            Rect(t, x, y, w, 1, c);
        }
        static void VLine(Shooter98Texture t, int x, int y, int h, byte c)
        {
            Rect(t, x, y, 1, h, c);
        }
        /// <summary>
        /// Makes a new texture of the same size, copies every texel across, then calls RefreshKey
        /// on the copy.
        /// </summary>
        static Shooter98Texture Copy(Shooter98Texture src)
        {
            Shooter98Texture t = new Shooter98Texture(src.Width, src.Height, 0xFF);
            Array.Copy(src.Texels, t.Texels, src.Texels.Length);
            t.RefreshKey();
            return t;
        }

        // A mask row is about the tile's own index colours, one character to
        // a pixel: '.' is nothing at all, any other character means a colour.
        Shooter98Texture Tex(string[] rows)
        {
            // Builds a whole texture from the character rows, using the same legend that Stamp
            // uses.
            return Shooter98Texture.FromRows(rows, legend);
        }
        /// <summary>
        /// Skips '.' so the texture underneath shows through. For every other character, the colour
        /// comes from legend.Get, given the character and its column and row within the mask.
        /// </summary>
        void Stamp(Shooter98Texture t, string[] rows, int x, int y)
        {
            for (int j = 0; j < rows.Length; j++)
                for (int i = 0; i < rows[j].Length; i++)
                {
                    char c = rows[j][i];
                    if (c == '.') continue;
                    Put(t, x + i, y + j, legend.Get(c, i, j));
                }
        }

        // The speckled masonry: a repeating 16x16 pattern over the given area.
        void Speckle(Shooter98Texture t, int ox, int oy, int x0, int y0, int w, int h)
        {
            // Shades each texel relative to its current colour. '+' lightens by one step, '-'
            // darkens by one, and any other non-'.' character ('=' in Speck) darkens by two. The
            // ox and oy offsets shift the 16x16 pattern, so neighbouring areas do not start at the
            // same phase.
            for (int j = y0; j < y0 + h; j++)
                for (int i = x0; i < x0 + w; i++)
                {
                    char c = Speck[(j + oy) & 15][(i + ox) & 15];
                    if (c == '.') continue;
                    byte cur = At(t, i, j);
                    Put(t, i, j,
                        c == '+' ? pal.Lighter(cur, 1) :
                        pal.Darker(cur, c == '-' ? 1 : 2));
                }
        }

        // Streaks and stains: '#' full, 'x' a step deeper, '+' light rain,
        // ':' dust - chequer points, so the colours that are already there stay.
        void Darken(Shooter98Texture t, string[] mask, int x, int y)
        {
            // Shade depth is a step count for pal.Darker. The dithered cases shade only the texels
            // where Shooter98Dither.On returns true at level 8, and leave the rest unchanged.
            for (int j = 0; j < mask.Length; j++)
                for (int i = 0; i < mask[j].Length; i++)
                {
                    int px = x + i, py = y + j;
                    int s;
                    switch (mask[j][i])
                    {
                        case '#': s = 3; break;
                        case 'x': s = 4; break;
                        case '+': s = Shooter98Dither.On(px, py, 8) ? 2 : 0; break;
                        case ':': s = Shooter98Dither.On(px, py, 8) ? 1 : 0; break;
                        default: s = 0; break;
                    }
                    if (s > 0) Put(t, px, py, pal.Darker(At(t, px, py), s));
                }
        }

        // An ashlar / random-ashlar face: the course heights and widths are
        // fixed, so the joints are identical on every copy of the wall.
        Shooter98Texture Blocks(int w, int h, int[][] courses, int ramp,
                                int[] tones, int mortar, int toneShift)
        {
            // Each course is given as {height, width, width, ...} and is laid left to right from y
            // = 0. All shown course tables make each course's widths sum to the texture width and
            // all heights sum to its height. For example, StoneCourses gives 14+10+14+12+14 = 64
            // rows.
            Shooter98Texture t = new Shooter98Texture(w, h, 0xFF);
            int y = 0;
            int k = 0;
            for (int c = 0; c < courses.Length; c++)
            {
                int rowH = courses[c][0];
                int x = 0;
                for (int j = 1; j < courses[c].Length; j++)
                {
                    int bw = courses[c][j];
                    // Tone index mixes the running block counter k, the course c and the shift.
                    // For example, in BuildStone (shift 0, ten tones), block k = 4 is the first
                    // stone of course 1: (12 + 5) % 10 = 7, giving tones[7] = 3. The clamp to 1..6
                    // keeps the shadow (tone - 1) and the lit edge (tone + 1) inside ramp+0 to
                    // ramp+7.
                    int tone = Math.Max(1, Math.Min(6,
                        tones[(k * 3 + c * 5 + toneShift) % tones.Length]));
                    byte top = (byte)(ramp + tone);
                    byte sha = (byte)(ramp + tone - 1);
                    byte lit = (byte)(ramp + tone + 1);
                    byte mort = (byte)(ramp + mortar);
                    // Painting order: body fill, shadow on the top and left edges, lit line one
                    // texel in from the bottom and right, then mortar last. Because the mortar
                    // comes last, the joint row and joint column always end up mortar-coloured.
                    Rect(t, x, y, bw, rowH, top);
                    HLine(t, x, y, bw - 1, sha);
                    VLine(t, x, y, rowH - 1, sha);
                    HLine(t, x + 1, y + rowH - 2, bw - 2, lit);
                    VLine(t, x + bw - 2, y + 1, rowH - 2, lit);
                    HLine(t, x, y + rowH - 1, bw, mort);   // the course's own joint
                    VLine(t, x + bw - 1, y, rowH, mort);
                    // Every fifth block (k = 2, 7, 12, ...), if at least 10 rows tall and 14 wide,
                    // gets a small notch of mortar in its top-right corner with a lit texel beside
                    // it.
                    if (k % 5 == 2 && rowH >= 10 && bw >= 14)
                    {
                        Put(t, x + bw - 3, y, mort);
                        Put(t, x + bw - 2, y, mort);
                        Put(t, x + bw - 2, y + 1, mort);
                        Put(t, x + bw - 4, y + 1, lit);
                    }
                    // The speckled area starts at x+1, y+1 and is bw-3 by rowH-3, which stops
                    // short of the lit line and the mortar. Each block's pattern offset comes from
                    // k, so no two neighbouring stones speckle alike.
                    Speckle(t, k * 5 + 3, k * 3 + 1, x + 1, y + 1, bw - 3, rowH - 3);
                    x += bw;
                    // k is not reset per course, so the tone sequence and the speckle offsets
                    // continue across course boundaries.
                    k++;
                }
                y += rowH;
            }
            t.RefreshKey();
            return t;
        }

        // --------------------------------------------------------- rough wall

        Shooter98Texture BuildStone()
        {
            // A 64x64 random-ashlar face with mortar step 5. Cracks, two rain streaks and the
            // recoloured glyph are painted over the finished blocks.
            Shooter98Texture t = Blocks(64, 64, StoneCourses, pal.Stone,
                                        new int[] { 2, 3, 2, 2, 3, 1, 2, 3, 2, 2 }, 5, 0);
            Stamp(t, CrackA, 9, 2);
            Stamp(t, CrackB, 44, 31);
            Darken(t, Streak, 27, 4);
            Darken(t, Streak, 52, 40);
            Stamp(t, StoneGlyph(), 38, 18);
            return t;
        }

        // The glyph with its colour keys swapped for the wall's own.
        string[] StoneGlyph()
        {
            // Returns a new array, leaving Glyph itself untouched. The three key replacements
            // change only which legend colours the glyph's strokes use.
            string[] rows = new string[Glyph.Length];
            for (int j = 0; j < rows.Length; j++)
                rows[j] = Glyph[j].Replace('g', 'e').Replace('d', 'c').Replace('h', 'b');
            return rows;
        }

        Shooter98Texture BuildStoneDark()
        {
            // The darker variant uses fewer, larger courses, mortar step 6 and a tone shift of 2,
            // and adds blood marks in place of the glyph.
            Shooter98Texture t = Blocks(64, 64, DarkCourses, pal.Stone,
                                        new int[] { 3, 4, 3, 3, 2, 4, 3 }, 6, 2);
            Stamp(t, CrackA, 34, 4);
            Stamp(t, CrackB, 8, 36);
            Stamp(t, BloodRun, 14, 6);
            Stamp(t, BloodSplash, 42, 46);
            Darken(t, Streak, 48, 10);
            Darken(t, Streak, 24, 34);
            return t;
        }

        // ------------------------------------------------------------- ashlar

        static int[][] AshlarCourses()
        {
            // Thirty-two courses of 16 rows fill exactly 512 rows. Even courses hold two 32-wide
            // blocks, and odd ones hold 16/32/16, so the vertical joints alternate between
            // courses.
            int[][] c = new int[32][];
            for (int k = 0; k < 32; k++)
                c[k] = (k & 1) == 0
                    ? new int[] { 16, 32, 32 }
                    : new int[] { 16, 16, 32, 16 };
            return c;
        }

        // Height -> texel row of a 512-row strip, 32 rows to a unit, counted
        // up from the bottom.
        static int RowOfY(float y) { return 511 - (int)Math.Round(y * 32); }

        // A sixteen-row string course with a row of blocks cut into it.
        void StringCourse(Shooter98Texture t, float yTop, int ramp)
        {
            // RowOfY turns a height into a row, for example 4 gives 511 - 128 = 383. The course
            // then covers that row and the 15 below it, using fixed tone offsets from the ramp for
            // its mouldings.
            int r = RowOfY(yTop);
            Rect(t, 0, r, 64, 16, (byte)(ramp + 2));
            HLine(t, 0, r, 64, (byte)(ramp));
            HLine(t, 0, r + 1, 64, (byte)(ramp + 1));
            HLine(t, 0, r + 11, 64, (byte)(ramp + 4));
            HLine(t, 0, r + 12, 64, (byte)(ramp + 5));
            HLine(t, 0, r + 13, 64, (byte)(ramp + 3));
            HLine(t, 0, r + 14, 64, (byte)(ramp + 5));
            HLine(t, 0, r + 15, 64, (byte)(ramp + 6));
            // Eight small raised blocks, starting at columns 2, 10, ..., 58, each 4 wide and 6
            // tall, with a lit top and a shaded right side.
            for (int i = 2; i < 64; i += 8)
            {
                Rect(t, i, r + 3, 4, 6, (byte)(ramp + 3));
                HLine(t, i, r + 3, 4, (byte)(ramp + 1));
                VLine(t, i + 3, r + 4, 5, (byte)(ramp + 5));
            }
        }

        // A 512-row ashlar strip. stringY/cornice place two string courses
        // (below -90 there are none); feature 1 hangs a tapestry, feature 2
        // puts a torch at torchTop.
        Shooter98Texture BuildStrip(int ramp, int[] tones, int mortar, int shift,
                                    float stringY, float cornice, int feature,
                                    float torchTop)
        {
            // Every strip starts from 512 rows of coursed ashlar, followed by cracks, streaks and
            // the glyph. The optional string courses and the feature are drawn last.
            Shooter98Texture t = Blocks(64, 512, AshlarCourses(), ramp, tones, mortar, shift);
            if (stringY > -90f)
            {
                StringCourse(t, stringY, ramp);
                // The cornice course is raised one row (1/32 of a unit). For example, 12 - 0.03125
                // = 11.96875, which gives row 511 - 383 = 128, so the course covers rows 128 to
                // 143.
                StringCourse(t, cornice - 0.03125f, ramp);
            }
            // Three cracks climb down the strip diagonally, at (4,40), (25,190) and (46,340).
            for (int j = 0; j < 3; j++)
                Stamp(t, CrackA, 4 + j * 21, 40 + j * 150);
            Darken(t, Streak, 12, 240);
            Darken(t, Streak, 40, 300);
            Darken(t, Streak, 22, 100);
            Stamp(t, StoneGlyph(), 28, 452);
            if (feature == 1)
            {
                // The tapestry hangs from height 11, row 159, for 96 rows. Its body spans columns
                // 25 to 37, with two-column edges in St(6) on either side.
                int r = RowOfY(11f);
                int left = 25;
                for (int j = 0; j < 96; j++)
                {
                    // The first ten rows narrow inward to form a pointed top. At j = 0 the pinch
                    // is 5 + 2 = 7, at j = 4 it is 3, and from j = 9 on it is 0, so the cloth is
                    // full width.
                    int pinch = j < 10 ? (10 - j) / 2 + (j < 4 ? 2 : 0) : 0;
                    int l = left + pinch, rr = left + 13 - pinch;
                    Rect(t, l - 2, r + j, 2, 1, pal.St(6));
                    Rect(t, rr, r + j, 2, 1, pal.St(6));
                    for (int i = l; i < rr; i++)
                    {
                        int px = i - left;
                        byte c = pal.Pu(4);                                  // ground under the band
                        if (px >= 4 && px <= 8) c = pal.Pu(2);
                        if (px >= 5 && px <= 7 && j > 6 && j < 90 &&
                            Shooter98Dither.On(i, j, 7)) c = pal.Pu(1);
                        Put(t, i, r + j, c);
                    }
                }
                // Iron cross-bars are drawn every 24 rows (j = 20, 44, 68, 92), each as two rows.
                // A central vertical line then runs down from row r+4.
                for (int j = 20; j < 96; j += 24)
                {
                    HLine(t, left, r + j, 13, pal.Ir(4));
                    HLine(t, left, r + j + 1, 13, pal.Ir(6));
                }
                VLine(t, left + 6, r + 4, 92, pal.Ir(5));
                // Three rows just below the cloth, three texels wider than it on each side, form
                // the bar it hangs from.
                HLine(t, left - 3, r + 96, 19, pal.St(1));
                HLine(t, left - 3, r + 97, 19, pal.St(4));
                HLine(t, left - 3, r + 98, 19, pal.St(6));
            }
            else if (feature == 2)
            {
                // Negative heights are raised in steps of 16 and the result is taken modulo 16, so
                // the torch top always lies in the lowest 16 units of the strip.
                float tt = torchTop;
                while (tt < 0) tt += 16;
                PaintTorch(t, 21, RowOfY(tt % 16), ramp);
            }
            t.RefreshKey();
            return t;
        }

        // ------------------------------------------------------------- pillar

        Shooter98Texture BuildPillar()
        {
            // Vertical fluting: tone follows an 8-column profile. Every third 8-column group
            // (groups 1, 4 and 7) is one tone higher, capped at 7. For example, column 9 takes
            // profile[1] = 3 and becomes 4.
            Shooter98Texture t = new Shooter98Texture(64, 64, 0xFF);
            int[] profile = { 4, 3, 3, 2, 1, 2, 3, 5 };
            for (int j = 0; j < 64; j++)
                for (int i = 0; i < 64; i++)
                {
                    int tone = profile[i & 7];
                    if (((i >> 3) % 3) == 1) tone = Math.Min(7, tone + 1);
                    Put(t, i, j, pal.St(tone));
                }
            for (int q = 0; q < 2; q++)
            {
                // Two 6-row mouldings, rows 0 to 5 and 58 to 63, are painted over the fluting.
                // Each is made of horizontal lines at fixed tone offsets.
                int j0 = q == 0 ? 0 : 58;
                Rect(t, 0, j0, 64, 6, pal.St(3));
                HLine(t, 0, q == 0 ? 0 : j0, 64, pal.St(5));
                HLine(t, 0, j0 + 1, 64, pal.St(1));
                HLine(t, 0, j0 + 2, 64, pal.St(2));
                HLine(t, 0, j0 + 4, 64, pal.St(5));
                HLine(t, 0, j0 + 5, 64, pal.St(6));
            }
            // Speckle runs over the whole tile after the mouldings, so they are textured as well.
            Speckle(t, 2, 9, 0, 0, 64, 64);
            Stamp(t, CrackB, 20, 20);
            t.RefreshKey();
            return t;
        }

        // ------------------------------------------------------------- niche

        Shooter98Texture BuildNiche()
        {
            // The hall wall is 128 rows of irregular courses, some a single 64-wide block. Two
            // recesses are cut into it below.
            Shooter98Texture t = Blocks(64, 128, new int[][] {
                new int[] { 8, 32, 32 }, new int[] { 28, 64 },
                new int[] { 10, 20, 24, 20 }, new int[] { 28, 64 },
                new int[] { 12, 32, 32 }, new int[] { 14, 28, 36 }, new int[] { 28, 64 },
            }, pal.Stone, new int[] { 3, 4, 3, 3 }, 6, 1);
            for (int k = 0; k < 2; k++)
            {
                // Two recesses, with tops at rows 52 and 90. Each is 54 by 24, with edges in St(6)
                // and St(5) and a two-row sill under it that is one texel wider on each side.
                int top = k == 0 ? 52 : 90;
                Rect(t, 5, top, 54, 24, pal.St(7));
                HLine(t, 5, top, 54, pal.St(6));
                HLine(t, 5, top + 1, 54, pal.St(6));
                VLine(t, 5, top, 24, pal.St(6));
                VLine(t, 58, top, 24, pal.St(5));
                HLine(t, 4, top + 24, 56, pal.St(1));
                HLine(t, 4, top + 25, 56, pal.St(3));
                for (int r = 0; r < 16; r++)
                {
                    // Sixteen rows of Bn-coloured contents, starting five rows into the recess.
                    // The inset trims 3 texels at the top and bottom rows and 1 at the next ones,
                    // rounding the corners.
                    int inset = r < 2 ? 3 : r < 4 ? 1 : r > 13 ? 3 : r > 11 ? 1 : 0;
                    for (int i = 10 + inset; i < 54 - inset; i++)
                    {
                        // A diagonal stripe pattern repeating every 7 columns. Where q is 0 the
                        // tone rises by 2; where q is 1 in the upper rows it drops by one, but not
                        // below 2. The result is capped at 7.
                        int q = (i + r * 2 + k * 3) % 7;
                        int tone = r < 3 ? 3 : r > 11 ? 6 : 4;
                        if (q == 0) tone += 2;
                        else if (q == 1 && r < 10) tone = Math.Max(2, tone - 1);
                        Put(t, i, top + 5 + r, pal.Bn(Math.Min(7, tone)));
                    }
                }
                // Two Wd-coloured dividers per recess. In the lower recess they sit two columns
                // further inward (22 and 38 instead of 20 and 40).
                VLine(t, 20 + k * 2, top + 5, 16, pal.Wd(5));
                VLine(t, 21 + k * 2, top + 5, 16, pal.Wd(3));
                VLine(t, 40 - k * 2, top + 5, 16, pal.Wd(5));
                VLine(t, 41 - k * 2, top + 5, 16, pal.Wd(3));
            }
            Darken(t, Streak, 56, 30);
            Stamp(t, CrackA, 3, 120);
            t.RefreshKey();
            return t;
        }

        // ----------------------------------------------------- hall wall + torch
        // The niche hall's masonry with a torch on it.
        Shooter98Texture BuildTorchHall()
        {
            // Uses the same course table as BuildNiche but a tone shift of 2, so the stone pattern
            // matches while the tones differ.
            Shooter98Texture t = Blocks(64, 128, new int[][] {
                new int[] { 8, 32, 32 }, new int[] { 28, 64 },
                new int[] { 10, 20, 24, 20 }, new int[] { 28, 64 },
                new int[] { 12, 32, 32 }, new int[] { 14, 28, 36 }, new int[] { 28, 64 },
            }, pal.Stone, new int[] { 3, 4, 3, 3 }, 6, 2);
            // Puts the torch body's top row at row 62 of this 128-row tile.
            PaintTorch(t, 21, 62, pal.Stone);
            Stamp(t, BloodRun, 8, 4);
            t.RefreshKey();
            return t;
        }

        // A torch on its bracket, placed relative to (x0, yTop).
        void PaintTorch(Shooter98Texture t, int x0, int yTop, int ramp)
        {
            // The shape is laid out in local coordinates 21 to 43 wide and 6 to 48 high. The
            // offsets shift it so that local column 21 lands at x0 and local row 6 lands at yTop.
            int x = x0 - 21, y = yTop - 6;
            for (int j = 6; j < 47; j++)
            {
                // Tapers the first five rows (inset 7, 5, 3, 2, 1), giving the body a rounded top.
                // Below that it is 22 columns wide.
                int l = j == 6 ? 7 : j == 7 ? 5 : j == 8 ? 3 : j == 9 ? 2 : j == 10 ? 1 : 0;
                for (int i = 21 + l; i < 43 - l; i++)
                {
                    byte c = pal.Wd(6);
                    // Two nested dithered areas inside the body. The inner one, drawn second,
                    // overrides the outer one where they overlap.
                    if (j > 9 && j < 32 && i > 24 && i < 39)
                        c = Shooter98Dither.On(i, j, 8) ? pal.Wd(4) : pal.Wd(5);
                    if (j > 14 && j < 26 && i > 25 && i < 38)
                        c = Shooter98Dither.On(i, j, 6) ? pal.Wd(3) : pal.Wd(4);
                    Put(t, i + x, j + y, c);
                }
            }
            // Side and base edges take their colours from the wall's own ramp, so they match
            // whatever masonry the torch is painted on.
            VLine(t, 20 + x, y + 9, 38, (byte)(ramp + 6));
            VLine(t, 43 + x, y + 9, 38, (byte)(ramp + 5));
            HLine(t, 19 + x, y + 47, 26, (byte)(ramp + 1));
            HLine(t, 19 + x, y + 48, 26, (byte)(ramp + 4));
            // Handle, collar and foot, then the flame stamped on top. Each later shape covers the
            // earlier ones where they overlap.
            Rect(t, 30 + x, y + 28, 4, 12, pal.Wd(2));
            VLine(t, 30 + x, y + 28, 12, pal.Wd(1));
            VLine(t, 33 + x, y + 28, 12, pal.Wd(4));
            Rect(t, 27 + x, y + 24, 10, 5, pal.Ir(3));
            HLine(t, 27 + x, y + 24, 10, pal.Ir(1));
            HLine(t, 27 + x, y + 28, 10, pal.Ir(5));
            Rect(t, 29 + x, y + 40, 6, 3, pal.Ir(4));
            Rect(t, 31 + x, y + 43, 2, 4, pal.Ir(5));
            Stamp(t, Flame, 26 + x, 11 + y);
        }

        // ------------------------------------------------------------- floor
        Shooter98Texture BuildFloor(bool crypt)
        {
            if (!crypt)
            {
                // The plain flagstone floor: two courses of 32 rows with offset joints, plus
                // cracks and one streak.
                Shooter98Texture f = Blocks(64, 64, FlagCourses, pal.Stone, new int[] { 3, 2, 3, 3, 2, 3 }, 6, 1);
                Stamp(f, CrackA, 40, 6);
                Stamp(f, CrackB, 12, 40);
                Darken(f, Streak, 30, 18);
                return f;
            }
            // The crypt floor uses different tones and shift, adds blood and an extra crack, and
            // scatters small marks.
            Shooter98Texture c = Blocks(64, 64, FlagCourses, pal.Stone, new int[] { 4, 3, 4, 4, 3 }, 6, 3);
            Stamp(c, CrackA, 10, 8);
            Stamp(c, CrackB, 46, 40);
            Stamp(c, BloodSplash, 26, 22);
            Stamp(c, CrackB, 5, 44);
            // Eight fixed spots, each a two-texel mark in Bn(5) then Bn(6).
            int[] bx = { 8, 21, 37, 55, 14, 44, 60, 30 };
            int[] by = { 20, 4, 14, 26, 50, 58, 40, 36 };
            for (int k = 0; k < bx.Length; k++)
            {
                Put(c, bx[k], by[k], pal.Bn(5));
                Put(c, bx[k] + 1, by[k], pal.Bn(6));
            }
            return c;
        }

        // -------------------------------------------------------------- wood

        Shooter98Texture BuildWood()
        {
            Shooter98Texture t = new Shooter98Texture(64, 64, 0xFF);
            int[] tones = { 2, 3, 2, 1, 3, 2, 2, 3 };
            int[] knotx = { 14, 46, 30, 58, 6, 38, 22, 52 };
            // Eight horizontal boards of 8 rows each. For example, board 0 has tone 2: fill Wd(2),
            // top row Wd(1), row 6 Wd(3), and row 7 Wd(6) as the gap.
            for (int b = 0; b < 8; b++)
            {
                int y = b * 8;
                int tone = tones[b];
                Rect(t, 0, y, 64, 8, pal.Wd(tone));
                // Math.Max guards the board's top-edge tone against dropping below 0. The tones
                // table never goes below 1, so as shown the guard does not change anything.
                HLine(t, 0, y, 64, pal.Wd(Math.Max(0, tone - 1)));
                HLine(t, 0, y + 7, 64, pal.Wd(6));
                HLine(t, 0, y + 6, 64, pal.Wd(tone + 1));
                int gx = knotx[b];
                // A vertical board joint at the board's own column from knotx, drawn as a dark
                // line with a light line beside it.
                VLine(t, gx, y, 8, pal.Wd(6));
                VLine(t, gx + 1, y, 7, pal.Wd(1));
                for (int k = 0; k < 3; k++)
                {
                    // Three grain streaks, one per row at rows 2 to 4, at offsets derived from the
                    // joint column. For board 0: (98 + 0) % 64 = 34, then 55, then 12. The streak
                    // at 55 is 11 wide, so it wraps past column 63 through Put.
                    int off = (gx * 7 + k * 21 + b * 5) % 64;
                    HLine(t, off, y + 2 + k, 9 + k * 2, pal.Wd(tone + 1));
                }
                // Two nail heads sit four columns to either side of the joint. (gx + 60) & 63
                // equals gx - 4 wrapped into 0..63.
                Put(t, gx + 4, y + 3, pal.Ir(2));
                Put(t, (gx + 60) & 63, y + 3, pal.Ir(2));
                Put(t, gx + 4, y + 4, pal.Ir(5));
            }
            Speckle(t, 1, 5, 0, 0, 64, 64);
            t.RefreshKey();
            return t;
        }

        // ------------------------------------------------------ rust & pulls

        // A 64x64 tile of four riveted iron plates with rust patches on it.
        Shooter98Texture RustTile()
        {
            Shooter98Texture t = new Shooter98Texture(64, 64, 0xFF);
            // Four 32x32 plates in a checker of tones 3 and 2. Each has a lighter top-left edge, a
            // darker line one texel in, and Ir(6) on the outer bottom and right.
            for (int qy = 0; qy < 2; qy++)
                for (int qx = 0; qx < 2; qx++)
                {
                    int x = qx * 32, y = qy * 32;
                    int tone = ((qx + qy) & 1) == 0 ? 3 : 2;
                    Rect(t, x, y, 32, 32, pal.Ir(tone));
                    HLine(t, x, y, 32, pal.Ir(tone - 1));
                    VLine(t, x, y, 32, pal.Ir(tone - 1));
                    HLine(t, x, y + 30, 32, pal.Ir(tone + 2));
                    VLine(t, x + 30, y, 32, pal.Ir(tone + 2));
                    HLine(t, x, y + 31, 32, pal.Ir(6));
                    VLine(t, x + 31, y, 32, pal.Ir(6));
                    // Rivets are 2x2 at (4,4), (4,26), (26,4) and (26,26) inside every plate.
                    int[] bbx = { 4, 26 };
                    int[] bby = { 4, 26 };
                    foreach (int bx in bbx)
                        foreach (int by in bby)
                        {
                            Put(t, x + bx, y + by, pal.Ir(1));
                            Put(t, x + bx + 1, y + by, pal.Ir(2));
                            Put(t, x + bx, y + by + 1, pal.Ir(5));
                            Put(t, x + bx + 1, y + by + 1, pal.Ir(6));
                        }
                }
            // Each rust patch is a 10x7 mask: '#' is always painted, and '+' only on dither
            // points. Five patches are placed at fixed spots, some crossing plate joints.
            string[] riv = {
                "..+..#..+.", ".+#.###.#+", "+##+#####+", "+#######+.", ".+#####+..",
                "..+###+...", "...+#+....",
            };
            int[][] spots = { new int[] { 4, 24 }, new int[] { 36, 56 }, new int[] { 22, 56 }, new int[] { 48, 26 }, new int[] { 2, 54 } };
            for (int k = 0; k < spots.Length; k++)
                for (int j = 0; j < riv.Length; j++)
                    for (int i = 0; i < riv[j].Length; i++)
                    {
                        char c = riv[j][i];
                        int px = spots[k][0] + i;
                        int py = spots[k][1] + j;
                        // Rust uses the wood ramp. A second dither test picks Wd(4) or Wd(3) for
                        // each texel.
                        if (c == '#' || (c == '+' && Shooter98Dither.On(px, py, 8)))
                            Put(t, px, py, pal.Wd(Shooter98Dither.On(px, py, 6) ? 4 : 3));
                    }
            // Speckle runs last, over plates, rivets and rust alike.
            Speckle(t, 6, 2, 0, 0, 64, 64);
            t.RefreshKey();
            return t;
        }

        // A pull plate with its ring hanging below it.
        void PaintPull(Shooter98Texture t, int top)
        {
            // The plate is 20 by 32 from column 22, with Ir(1) on its top and left edges and Ir(6)
            // on its bottom and right. Nothing outside that rectangle is drawn.
            Rect(t, 22, top, 20, 32, pal.Ir(4));
            HLine(t, 22, top, 20, pal.Ir(1));
            VLine(t, 22, top, 32, pal.Ir(1));
            HLine(t, 22, top + 31, 20, pal.Ir(6));
            VLine(t, 41, top, 32, pal.Ir(6));
            // Five small dents down the centre, at rows 3, 6, 9, 12 and 15 of the plate.
            for (int j = 3; j < 17; j += 3)
            {
                Put(t, 31, top + j, pal.Ir(1));
                Put(t, 32, top + j + 1, pal.Ir(2));
                Put(t, 31, top + j + 1, pal.Ir(5));
            }
            // Thirty-six samples at 10-degree steps around an ellipse, radius 6 across and 5 down,
            // centred on column 31 and row top+22. For example, s = 9 is at 90 degrees and gives
            // column 31, row top+27.
            for (int s = 0; s < 36; s++)
            {
                double a = s * Math.PI / 18.0;
                int x = 31 + (int)Math.Round(Math.Cos(a) * 6);
                // The first 18 samples (sine of 0 or more, so at or below the centre row) use
                // Ir(0) and Ir(1). The rest use Ir(3) and Ir(5), and each sample is two texels
                // wide.
                int y = top + 4 + 18 + (int)Math.Round(Math.Sin(a) * 5);
                Put(t, x, y, pal.Ir(s < 18 ? 0 : 3));
                Put(t, x + 1, y, pal.Ir(s < 18 ? 1 : 5));
            }
        }

        Shooter98Texture BuildRust(bool pull)
        {
            Shooter98Texture tile = RustTile();
            Shooter98Texture t = new Shooter98Texture(64, 512, 0xFF);
            // Repeats the 64x64 rust tile eight times down a 512-row strip by copying texels
            // directly: row j takes tile row j & 63.
            for (int j = 0; j < 512; j++)
                for (int i = 0; i < 64; i++)
                    t.Texels[j * 64 + i] = tile.Texels[(j & 63) * 64 + i];
            // Pull plates start at heights 6.4 and 10.4. Rounded, these give rows 511 - 205 = 306
            // and 511 - 333 = 178.
            if (pull)
            {
                PaintPull(t, RowOfY(6.4f));
                PaintPull(t, RowOfY(10.4f));
            }
            t.RefreshKey();
            return t;
        }

        // ------------------------------------------------------- sigil door

        void DrawSigil(Shooter98Texture t, int cx, int cy, int R, byte red)
        {
            // Stroke thickness grows with the radius but is at least 2. R = 24 gives 2, R = 88
            // gives 4.
            int th = Math.Max(2, 1 + R / 24);
            // 1. the crossing strokes.
            int d = (int)(R * 1.22);
            // Straight strokes reach d = (int)(R * 1.22) from the centre, e.g. 29 for R = 24. The
            // diagonals use dx * 0.7071, so they reach about the same distance at 45 degrees. All
            // four are th - 1 texels thick, one texel when th is 2.
            for (int dx = -d; dx <= d; dx++)
            {
                int dy = (int)Math.Round(dx * 0.7071);
                for (int k = 0; k < th - 1; k++)
                {
                    Put(t, cx + dx, cy + k, red);
                    Put(t, cx + k, cy + dx, red);
                    Put(t, cx + dy + k, cy + dy, red);
                    Put(t, cx + dy + k, cy - dy, red);
                }
            }
            // 2. the ring.
            for (int dy = -R - th; dy <= R + th; dy++)
                for (int dx = -R - th; dx <= R + th; dx++)
                {
                    // The ring covers distances from R - th/2 up to R + th/2 + 0.5. For R = 24 and
                    // th = 2 that is 23 up to 25.5.
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist >= R - th * 0.5 && dist < R + th * 0.5 + 0.5)
                        Put(t, cx + dx, cy + dy, red);
                }
            // 3. two slanted strokes down from the top of the ring.
            for (int side = -1; side <= 1; side += 2)
                for (int len = (int)(R * 0.55), k = 0; k <= len; k++)
                {
                    // Each stroke starts near the top of the ring, 0.46R to one side and 0.86R
                    // above the centre. It runs down 0.55R rows and moves inward a quarter texel
                    // per row, and is thickened toward the centre line.
                    int x = cx + side * (int)Math.Round(R * 0.46 - k * 0.25);
                    int y = cy - (int)Math.Round(R * 0.86) + k;
                    for (int t2 = 0; t2 < th; t2++)
                        Put(t, x + (side > 0 ? -t2 : t2), y, red);
                }
            // 4. the mouth.
            int x0 = (int)(R * 0.84), w0 = (int)(R * 0.42);
            // The mouth is a lens whose half-height falls off as 1 - u². For R = 24: x0 = 20 and
            // w0 = 10, so hw is 10 at the centre and 0 at dx = ±20, where only a one-texel rim is
            // left.
            for (int dx = -x0; dx <= x0; dx++)
            {
                double u = (double)dx / x0;
                int hw = (int)Math.Round(w0 * (1 - u * u));
                for (int dy = -hw; dy <= hw; dy++)
                {
                    // The outermost th - 1 rows of each column are the rim in the stroke colour;
                    // the inside is filled with Pu(6).
                    bool rim = Math.Abs(dy) >= hw - (th - 1);
                    Put(t, cx + dx, cy + dy, rim ? red : pal.Pu(6));
                }
            }
            // 5 & 6. the knob.
            int bitmapR = Math.Max(3, (int)(R * 0.30));
            // For R = 24 the knob radius is 7 and the hole radius is 3. The minimums keep the knob
            // at least 3 and the hole at least 1 for small sigils.
            int outR = Math.Max(1, (int)(R * 0.13));
            for (int dy = -bitmapR; dy <= bitmapR; dy++)
                for (int dx = -bitmapR; dx <= bitmapR; dx++)
                {
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist > bitmapR) continue;
                    // Colour is chosen by distance from the centre, outer ring first. Later tests
                    // overwrite earlier ones: a band around the hole, the hole itself, and lastly
                    // an Ir(0) highlight on the upper-left side.
                    byte _c = dist > bitmapR - 1.5 ? pal.Ir(6)
                        : dist > bitmapR - 3.2 ? pal.Ir(1)
                        : pal.Ir(2);
                    if (dist <= outR + 1.2) _c = pal.Ir(7);
                    if (dist <= outR) _c = pal.Bn(0);
                    // The highlight applies only where dx + dy is below -bitmapR/2 (integer
                    // division) and only between the hole band and the outer rings.
                    if (dx + dy < -bitmapR / 2 && dist > outR + 1.5 && dist < bitmapR - 2.5)
                        _c = pal.Ir(0);
                    Put(t, cx + dx, cy + dy, _c);
                }
        }

        // --------------------------------------------------------- doors etc

        Shooter98Texture BuildSigilDoor()
        {
            // Four 16-column iron boards in tones 3, 2, 3, 2, running the full 128 rows.
            Shooter98Texture t = new Shooter98Texture(64, 128, 0xFF);
            for (int i = 0; i < 64; i++)
            {
                int col = i >> 4;
                int vein = (new int[] { 3, 2, 3, 2 })[col];
                int m = i & 15;
                for (int j = 0; j < 128; j++)
                {
                    // Each board is one tone lower at its first column and 2 or 3 higher at its
                    // last two. For example, column 15 has vein 3 and m = 15, giving 6. The result
                    // is clamped to 0..7.
                    int tone = vein + (m == 0 ? -1 : m >= 14 ? (m == 15 ? 3 : 2) : 0);
                    Put(t, i, j, pal.Ir(Math.Max(0, Math.Min(7, tone))));
                }
            }
            // Frame: rows 0 to 2 and a line at row 3 at the top, rows 124 to 127 at the bottom,
            // and single lines on the left and right edges.
            Rect(t, 0, 0, 64, 3, pal.Ir(1));
            HLine(t, 0, 3, 64, pal.Ir(5));
            Rect(t, 0, 124, 64, 4, pal.Ir(5));
            HLine(t, 0, 124, 64, pal.Ir(1));
            VLine(t, 0, 0, 128, pal.Ir(1));
            VLine(t, 63, 0, 128, pal.Ir(6));
            // Two 8-row straps at rows 14 and 112, with rivets every 8 columns starting at column
            // 4.
            foreach (int py in new[] { 14, 112 })
            {
                Rect(t, 0, py, 64, 8, pal.Ir(4));
                HLine(t, 0, py, 64, pal.Ir(1));
                HLine(t, 0, py + 7, 64, pal.Ir(7));
                for (int i = 4; i < 64; i += 8)
                {
                    Put(t, i, py + 3, pal.Ir(0));
                    Put(t, i + 1, py + 3, pal.Ir(2));
                    Put(t, i, py + 4, pal.Ir(6));
                }
            }
            // Speckle runs before the sigil, so the sigil and blood marks are not speckled.
            Speckle(t, 4, 11, 0, 0, 64, 128);
            // Centred at (32,70) with R = 24, the ring and strokes span about rows 41 to 99, clear
            // of both straps.
            DrawSigil(t, 32, 70, 24, pal.SigilRed);
            Stamp(t, BloodRun, 8, 22);
            Stamp(t, BloodRun, 52, 96);
            t.RefreshKey();
            return t;
        }

        Shooter98Texture BuildExitDoor()
        {
            // Eight 8-column planks. The colour table is indexed by i >> 3, the plank number.
            Shooter98Texture t = new Shooter98Texture(64, 128, 0xFF);
            for (int i = 0; i < 64; i++)
            {
                int m = i & 7;
                int col = (new int[] { 2, 3, 2, 3, 2, 2, 3, 2 })[i >> 3];
                for (int j = 0; j < 128; j++)
                {
                    // Each plank is one tone lower at its first column, one higher at column 6 and
                    // four higher at column 7, giving a dark seam. The result is clamped to 0..7.
                    int n = col + (m == 0 ? -1 : m == 7 ? 4 : m == 6 ? 1 : 0);
                    // Short grain ticks: on the inner columns 2 to 5, three rows in every 32 are
                    // one tone higher. The i * 7 term gives each column a different phase; column
                    // 3 gets rows 11 to 13, 43 to 45, and so on.
                    if (((j + i * 7) & 31) < 3 && m > 1 && m < 6) n += 1;
                    Put(t, i, j, pal.Wd(Math.Max(0, Math.Min(7, n))));
                }
            }
            Rect(t, 0, 0, 64, 4, pal.Wd(1));
            HLine(t, 0, 4, 64, pal.Wd(6));
            Rect(t, 0, 124, 64, 4, pal.Wd(5));
            foreach (int py in new[] { 14, 112 })
            {
                // Straps are 9 rows tall here, one row taller than on the sigil door, and their
                // rivets start at column 3.
                Rect(t, 0, py, 64, 9, pal.Ir(4));
                HLine(t, 0, py, 64, pal.Ir(1));
                HLine(t, 0, py + 8, 64, pal.Ir(7));
                for (int i = 3; i < 64; i += 8)
                {
                    Put(t, i, py + 3, pal.Ir(0));
                    Put(t, i + 1, py + 3, pal.Ir(2));
                    Put(t, i, py + 4, pal.Ir(6));
                }
            }
            // A 36x36 plate at (14,40). Its centre is (32,58), where the sigil is drawn. With R =
            // 12 the sigil's farthest reach is 14 texels, so it stays inside the plate.
            int ax = 14, ay = 40, aw = 36, ah = 36;
            Rect(t, ax, ay, aw, ah, pal.Ir(5));
            HLine(t, ax, ay, aw, pal.Ir(2));
            VLine(t, ax, ay, ah, pal.Ir(2));
            HLine(t, ax, ay + ah - 1, aw, pal.Ir(7));
            VLine(t, ax + aw - 1, ay, ah, pal.Ir(7));
            DrawSigil(t, 32, 58, 12, pal.Bl(1));
            // Speckle runs after the sigil here, so the plate and sigil are textured along with
            // the wood.
            Speckle(t, 9, 3, 0, 0, 64, 128);
            t.RefreshKey();
            return t;
        }

        Shooter98Texture BuildVault()
        {
            // Two 32-row courses: two 32-wide stones, then 16/32/16 with offset joints.
            Shooter98Texture t = Blocks(64, 64, new int[][] {
                new int[] { 32, 32, 32 }, new int[] { 32, 16, 32, 16 },
            }, pal.Stone, new int[] { 4, 3, 4, 4, 5 }, 6, 2);
            Darken(t, Streak, 10, 40);
            return t;
        }

        // ---------------------------------------------------- rent banners

        Shooter98Texture BuildRentWall(bool torch)
        {
            // Ashlar on the Purple ramp rather than Stone, with the same 512-row course layout as
            // the nave strips.
            Shooter98Texture t = Blocks(64, 512, AshlarCourses(), pal.Purple,
                                        new int[] { 2, 1, 2, 2, 3, 2, 1, 2, 3, 2 }, 5, 3);
            // Two 32-row decorative bands at heights 11 and 3, rows 159 to 190 and 415 to 446.
            int[] bandRows = { RowOfY(11f), RowOfY(3f) };
            foreach (int band in bandRows)
            {
                Rect(t, 0, band, 64, 32, pal.Pu(5));
                HLine(t, 0, band, 64, pal.Pu(1));
                HLine(t, 0, band + 1, 64, pal.Pu(0));
                HLine(t, 0, band + 2, 64, pal.Pu(3));
                HLine(t, 0, band + 30, 64, pal.Pu(6));
                HLine(t, 0, band + 31, 64, pal.Pu(7));
                // A lozenge every 16 columns, 12 rows into the band.
                for (int i = 0; i < 64; i += 16)
                    Stamp(t, Lozenge, i + 4, band + 12);
                // Pairs of 2x4 studs every 8 columns, near the top and the bottom of each band.
                for (int i = 0; i < 64; i += 8)
                {
                    Rect(t, i + 3, band + 4, 2, 4, pal.Pu(3));
                    Rect(t, i + 3, band + 24, 2, 4, pal.Pu(3));
                }
            }
            // A single string course at height 6, rows 319 to 334, between the two bands.
            StringCourse(t, 6f, pal.Purple);
            Darken(t, Streak, 14, 80);
            Darken(t, Streak, 44, 250);
            Darken(t, Streak, 10, 330);
            // The torch body starts at height 12.4, row 511 - 397 = 114, which is above the upper
            // band.
            if (torch) PaintTorch(t, 21, RowOfY(12.4f), pal.Purple);
            t.RefreshKey();
            return t;
        }

        // ----------------------------------------------------- sigil floor

        // One sigil across a 3x3 block of darkened floor flags, cut into nine
        // 64x64 tiles in row order.
        void BuildSigilFloor()
        {
            // The canvas is 256 square, but only the top-left 192x192 area is filled and cut into
            // tiles.
            Shooter98Texture canvas = new Shooter98Texture(256, 256, 0xFF);
            Shooter98Texture basesrc = All[FloorFlags];
            // Tiles the FloorFlags texture 3x3 across that area, one step darker. Its texels are
            // read as a 64-wide array, which FloorFlags is.
            for (int j = 0; j < 192; j++)
                for (int i = 0; i < 192; i++)
                    canvas.Texels[j * 256 + i] = pal.Darker(basesrc.Texels[(j & 63) * 64 + (i & 63)], 1);
            // R = 88 gives th = 4. The ring reaches 88 + 2.5 from the centre, inside the 192 area.
            // The straight strokes reach 107, past it on every side. With 256-wide wrapping (mask
            // 255), x = -11 lands at 245, in the unused margin.
            DrawSigil(canvas, 96, 96, 88, pal.SigilRed);
            // Tile t2 is taken from column t2 % 3 and row t2 / 3 of the 3x3 grid. For example, t2
            // = 5 copies canvas (128,64) to (191,127) into slot 26.
            for (int t2 = 0; t2 < 9; t2++)
            {
                Shooter98Texture tile = new Shooter98Texture(64, 64, 0xFF);
                int ox = (t2 % 3) * 64, oy = (t2 / 3) * 64;
                for (int j = 0; j < 64; j++)
                    for (int i = 0; i < 64; i++)
                        tile.Texels[j * 64 + i] = canvas.Texels[(oy + j) * 256 + ox + i];
                tile.RefreshKey();
                All[SigilFloor + t2] = tile;
            }
        }

        // ---------------------------------------------------- sigil slab

        // A darkened floor flag with a raised frame, a dithered inset, the
        // sigil and a lozenge in each corner.
        Shooter98Texture BuildSigilSlab()
        {
            Shooter98Texture t = new Shooter98Texture(64, 64, 0xFF);
            Shooter98Texture baseT = All[FloorFlags];
            // Starts from FloorFlags darkened one step. The frame drawn next covers everything but
            // the outermost one-texel border.
            for (int k = 0; k < t.Texels.Length; k++)
                t.Texels[k] = pal.Darker(baseT.Texels[k], 1);
            // Nested frames: a St(5) border, a bevelled Bl(3) ring with Bl(1) top and left and
            // Bl(6) bottom and right, then a Pu(5) inset with a dark top and left edge.
            Rect(t, 1, 1, 62, 62, pal.St(5));
            Rect(t, 2, 2, 60, 60, pal.Bl(3));
            HLine(t, 2, 2, 60, pal.Bl(1));
            VLine(t, 2, 2, 60, pal.Bl(1));
            HLine(t, 2, 61, 60, pal.Bl(6));
            VLine(t, 61, 2, 60, pal.Bl(6));
            Rect(t, 6, 6, 52, 52, pal.Pu(5));
            HLine(t, 6, 6, 52, pal.Pu(7));
            VLine(t, 6, 6, 52, pal.Pu(7));
            // Dithers Pu(4) over the inset at level 3, before the sigil is drawn on top.
            for (int j = 7; j < 58; j++)
                for (int i = 7; i < 58; i++)
                    if (Shooter98Dither.On(i, j, 3)) Put(t, i, j, pal.Pu(4));
            // R = 21 gives th = 2 and a stroke reach of 25, so the sigil fits within columns and
            // rows 7 to 57.
            DrawSigil(t, 32, 32, 21, pal.Bl(0));
            // One lozenge near each corner of the inset.
            foreach (int[] m in new[] { new[] { 8, 8 }, new[] { 48, 8 }, new[] { 8, 49 }, new[] { 48, 49 } })
                Stamp(t, Lozenge, m[0], m[1]);
            t.RefreshKey();
            return t;
        }

        // ---------------------------------------------------- sigil panel

        // The wing wall: eight courses of ashlar, 128 rows high.
        Shooter98Texture WingAshlar(int ramp, int[] tones, int shift)
        {
            // Eight 16-row courses make 128 rows, alternating 32/32 with 16/32/16 as in
            // AshlarCourses. Mortar is step 6.
            int[][] c = new int[8][];
            for (int k = 0; k < 8; k++)
                c[k] = (k & 1) == 0
                    ? new int[] { 16, 32, 32 }
                    : new int[] { 16, 16, 32, 16 };
            return Blocks(64, 128, c, ramp, tones, 6, shift);
        }

        // A framed, dithered panel on the wing wall with the sigil in it.
        Shooter98Texture BuildSigilPanel()
        {
            Shooter98Texture t = WingAshlar(pal.Stone, new[] { 3, 4, 3, 3, 2, 4 }, 1);
            // The 52x52 panel sits at (6,52), framed out to (2,48) to (61,107) by a 2-texel
            // bevelled ring and a 2-texel stone border.
            int px = 6, py = 52, w = 52, h = 52;
            Rect(t, px - 4, py - 4, w + 8, h + 8, pal.St(5));
            HLine(t, px - 4, py - 4, w + 8, pal.St(1));
            VLine(t, px - 4, py - 4, h + 8, pal.St(1));
            HLine(t, px - 4, py + h + 3, w + 8, pal.St(7));
            VLine(t, px + w + 3, py - 4, h + 8, pal.St(7));
            Rect(t, px - 2, py - 2, w + 4, h + 4, pal.Bl(3));
            HLine(t, px - 2, py - 2, w + 4, pal.Bl(1));
            VLine(t, px - 2, py - 2, h + 4, pal.Bl(1));
            HLine(t, px - 2, py + h + 1, w + 4, pal.Bl(6));
            VLine(t, px + w + 1, py - 2, h + 4, pal.Bl(6));
            Rect(t, px, py, w, h, pal.Pu(5));
            HLine(t, px, py, w, pal.Pu(7));
            VLine(t, px, py, h, pal.Pu(7));
            // Dithers Pu(4) over the panel inside its dark top and left edge.
            for (int j = py + 1; j < py + h; j++)
                for (int i = px + 1; i < px + w; i++)
                    if (Shooter98Dither.On(i, j, 3)) Put(t, i, j, pal.Pu(4));
            // Centred on the panel, at (32,78). With R = 19 the strokes reach 23, i.e. columns 9
            // to 55 and rows 55 to 101, inside the panel.
            DrawSigil(t, 32, py + h / 2, 19, pal.SigilRed);
            // The lozenge sits above the frame at (28,38), just below the course joint at row 32.
            Stamp(t, Lozenge, 28, py - 14);
            Stamp(t, CrackA, 52, 8);
            Darken(t, Streak, 8, 4);
            // Speckles only rows 112 to 126, the masonry below the frame.
            Speckle(t, 2, 7, 0, 112, 64, 15);
            t.RefreshKey();
            return t;
        }

        // A cloth banner hung from a rail on the wing wall; torn, it ends in a
        // ragged hem and the wall shows below it.
        Shooter98Texture BuildBanner(bool torn)
        {
            int[] tones = { 3, 2, 3, 3, 4, 2 };
            Shooter98Texture t = WingAshlar(pal.Stone, tones, 3);
            // The cloth is 36 columns wide starting at column 14, and runs from row 38 to row 108.
            int x0 = 14, w = 36, cy = 108, top = 38, bot = cy;
            for (int y = top; y <= bot; y++)
            {
                // side counts rows into the bottom ten. In the untorn banner a notch is cut up
                // into the middle of the hem: at row 99 only columns 17 and 18 are cut, and at row
                // 108 columns 8 to 27, leaving two tails.
                int side = y - (bot - 10);
                for (int i = 0; i < w; i++)
                {
                    // When torn, each column ends at its TornHem row. Rows below it are skipped
                    // here and restored from fresh masonry later.
                    bool gone = torn ? y > TornHem[i]
                        : side > 0 && Math.Abs(2 * i - (w - 1)) < 2 * side;
                    if (gone) continue;
                    // Fold shading cycles every 9 columns, offset by 2, with the tone 2 higher
                    // than the Fold entry and capped at 7.
                    byte tone = pal.Pu(Math.Min(7, Fold[(i + 2) % Fold.Length] + 2));
                    // Edge columns: columns 0 and 35 are Bl(6), columns 1, 2, 33 and 34 are Bl(3),
                    // column 3 is Bl(1) and column 32 is Bl(4).
                    if (i < 3 || i >= w - 3)             // cloth fringe
                        tone = pal.Bl(i == 0 || i == w - 1 ? 6 : 3);
                    else if (i == 3 || i == w - 4)
                        tone = pal.Bl(i == 3 ? 1 : 4);
                    // The top two rows of cloth are Bl(5), where it wraps over the rail.
                    if (y == top || y == top + 1)
                        tone = pal.Bl(5);
                    Put(t, x0 + i, y, tone);
                }
            }
            // A hem line on row 107, only on columns 4 to 7 and 28 to 31, which are the inner
            // parts of the two tails.
            if (!torn)
                for (int i = 4; i < w - 4; i++)
                    if (Math.Abs(2 * i - (w - 1)) >= 20) Put(t, x0 + i, bot - 1, pal.Bl(2));
            // Tie marks in St(6) every two rows just outside both edges. They stop six rows above
            // the hem, at TornHem[35] = 73 when torn and at row 108 otherwise.
            for (int y = top + 2; y < (torn ? TornHem[w - 1] : bot) - 6; y += 2)
            {
                Put(t, x0 - 1, y, pal.St(6));
                Put(t, x0 + w, y, pal.St(6));
            }
            // The rail is drawn over the wall above the cloth, from column 9. It is 46 wide when
            // whole, or 42 wide with a broken end when torn.
            int rx = torn ? w + 6 : w + 10;
            Rect(t, x0 - 5, top - 5, rx, 4, pal.Wd(2));
            HLine(t, x0 - 5, top - 5, rx, pal.Wd(0));
            HLine(t, x0 - 5, top - 2, rx, pal.Wd(5));
            // Left bracket at columns 5 to 8. The untorn banner also gets a matching right bracket
            // at columns 55 to 58.
            Rect(t, x0 - 9, top - 6, 4, 6, pal.Bn(2));
            HLine(t, x0 - 9, top - 6, 4, pal.Bn(0));
            VLine(t, x0 - 6, top - 6, 6, pal.Bn(5));
            if (torn)
            {
                Put(t, x0 + w + 1, top - 5, pal.Wd(1));
                Put(t, x0 + w + 1, top - 3, pal.Wd(3));
                Put(t, x0 + w + 2, top - 4, pal.Wd(2));
            }
            else
            {
                Rect(t, x0 + w + 5, top - 6, 4, 6, pal.Bn(2));
                HLine(t, x0 + w + 5, top - 6, 4, pal.Bn(0));
                VLine(t, x0 + w + 8, top - 6, 6, pal.Bn(5));
            }
            // The sigil is centred on the cloth, 28 rows below its top, at (32,66).
            int bcx = x0 + w / 2, bcy = top + 28;
            DrawSigil(t, bcx, bcy, 11, pal.SigilRed);
            // A round boss of radius 3.2 over the sigil's centre: SigilRed within 1.5 and Ir(2)
            // outside that. Here q is the row offset and j the column offset.
            for (int q = -3; q <= 3; q++)
                for (int j = -3; j <= 3; j++)
                {
                    double dist = Math.Sqrt(j * j + q * q);
                    if (dist > 3.2) continue;
                    Put(t, bcx + j, bcy + q,
                        dist <= 1.5 ? pal.SigilRed : pal.Ir(2));
                }
            if (torn)
            {
                // The sigil and boss were drawn without regard to the hem, so rows below TornHem
                // are repainted from an identical wall (same tones and shift). For example, the
                // vertical stroke at column 32 reaches row 79, and TornHem[18] = 77, so rows 78
                // and 79 go back to stone.
                Shooter98Texture unfold = WingAshlar(pal.Stone, tones, 3);
                for (int i = 0; i < w; i++)
                    for (int y = TornHem[i] + 1; y <= bot; y++)
                        Put(t, x0 + i, y, At(unfold, x0 + i, y));
                // Every third column gets one Pu(6) texel just below its hem.
                for (int i = 1; i < w; i += 3)
                    Put(t, x0 + i, TornHem[i] + 1, pal.Pu(6));   // dark fibre
            }
            Stamp(t, CrackB, 2, 100);
            t.RefreshKey();
            return t;
        }

        Shooter98Texture BuildWingPlain()
        {
            // Bare wing wall with one crack and one streak. Speckle covers rows 104 to 115.
            Shooter98Texture t = WingAshlar(pal.Stone, new[] { 3, 3, 2, 4, 3, 2 }, 2);
            Stamp(t, CrackA, 18, 60);
            Darken(t, Streak, 40, 6);
            Speckle(t, 5, 3, 0, 104, 64, 12);
            t.RefreshKey();
            return t;
        }

        // The wing wall where a banner once hung: its shadow on the stone,
        // two iron pins, the hook and the cord left hanging from it.
        Shooter98Texture BuildBannerHook()
        {
            Shooter98Texture t = WingAshlar(pal.Stone, new[] { 2, 3, 3, 4, 2, 3 }, 5);
            int ax = 14, ay = 38;
            // Faint banner shadow over columns 16 to 47 and rows 40 to 95. On dither points, texel
            // indices above St(1) and up to St(7) are lowered by one, so they stay in that range.
            for (int j = ay + 2; j < ay + 58; j++)
                for (int i = ax + 2; i < ax + 34; i++)
                    if (Shooter98Dither.On(i, j, 2) &&
                        At(t, i, j) > pal.St(1) && At(t, i, j) <= pal.St(7))
                        Put(t, i, j, (byte)(At(t, i, j) - 1));
            // Two 2x2 pins at the rail's old ends, columns 6 and 56, four rows above the shadow.
            Rect(t, 6, ay - 4, 2, 2, pal.Ir(6));
            Rect(t, 56, ay - 4, 2, 2, pal.Ir(6));
            // The hook is a 6x7 block at column 29, rows 30 to 36, with a short shank and a bent
            // tip below it.
            int lx = ax + 15;
            Rect(t, lx, ay - 8, 6, 7, pal.Ir(3));
            HLine(t, lx, ay - 8, 6, pal.Ir(1));
            VLine(t, lx + 5, ay - 8, 7, pal.Ir(5));
            Put(t, lx + 1, ay - 6, pal.Ir(6));
            Put(t, lx + 4, ay - 3, pal.Ir(6));
            VLine(t, lx + 2, ay - 1, 7, pal.Ir(2));
            VLine(t, lx + 3, ay - 1, 7, pal.Ir(4));
            HLine(t, lx + 2, ay + 6, 5, pal.Ir(3));
            VLine(t, lx + 6, ay + 2, 4, pal.Ir(2));
            // The cord is five strands with their own lengths, hanging from row 42. Each strand
            // steps one column left after its first ten rows.
            int[] gw = { 10, 14, 17, 12, 8 };
            for (int k = 0; k < gw.Length; k++)
            {
                for (int j = 0; j < gw[k]; j++)
                {
                    // Strand 0 is Bl(5) and every strand's top texel is Bl(4). Other texels cycle
                    // through Bl(2) to Bl(4) in four-row steps, e.g. k = 2, j = 12 gives 2 + (2 +
                    // 3) % 3 = 4.
                    Put(t, lx + k + (j > 9 ? -1 : 0), ay + 4 + j,
                        k == 0 ? pal.Bl(5) : j == 0 ? pal.Bl(4) :
                        pal.Bl(Math.Min(6, 2 + (k + j / 4) % 3)));
                }
            }
            Stamp(t, CrackA, 44, 92);
            Speckle(t, 3, 5, 0, 100, 64, 12);
            t.RefreshKey();
            return t;
        }

        // A bookcase: a cornice, four shelves of two book runs each, a plinth.
        Shooter98Texture BuildShelves()
        {
            // Layout from the top: a cornice in rows 0 to 13, a Wd(7) carcass in rows 14 to 113
            // holding four shelves, and a plinth in rows 114 to 127.
            Shooter98Texture t = new Shooter98Texture(64, 128, 0xFF);
            Rect(t, 0, 0, 64, 14, pal.Wd(3));
            HLine(t, 0, 0, 64, pal.Wd(1));
            HLine(t, 0, 1, 64, pal.Wd(0));
            HLine(t, 0, 2, 64, pal.Wd(2));
            HLine(t, 0, 11, 64, pal.Wd(5));
            HLine(t, 0, 12, 64, pal.Wd(6));
            HLine(t, 0, 13, 64, pal.Wd(7));
            // Dentils every 8 columns from column 3, 4 wide and 5 tall, each with a lighter top
            // line.
            for (int i = 3; i < 64; i += 8)
            {
                Rect(t, i, 4, 4, 5, pal.Wd(4));
                HLine(t, i, 4, 4, pal.Wd(2));
            }
            Rect(t, 0, 14, 64, 100, pal.Wd(7));
            int[] bx0 = { 2, 34 };
            // Shelf tops are at rows 38, 63, 88 and 113, 25 rows apart. The books in each bay
            // stand on the row just above their shelf and grow upward.
            for (int bay = 0; bay < 4; bay++)
            {
                int ty = 38 + bay * 25;
                int by = ty - 1;
                for (int col = 0; col < 2; col++)
                {
                    int x = bx0[col];
                    // Each token is a width digit, a colour letter, then a height. "4a17" is 4
                    // wide, BookColour('a') and 17 tall. Tokens are split on single spaces, and
                    // each must have at least three characters for the indexing and parsing below.
                    foreach (var w in Books[bay][col].Split(' '))
                    {
                        // The width is a single digit. The shown runs sum to 26 columns, so the
                        // runs from columns 2 and 34 end at 27 and 59, clear of the centre post.
                        int wd = w[0] - '0', ht = int.Parse(w.Substring(2));
                        byte tone = BookColour(w[1]);
                        for (int k = 0; k < ht; k++)
                            for (int i = 0; i < wd; i++)
                            {
                                byte c = i == 0 ? pal.Lighter(tone, 1) :
                                         i == wd - 1 ? pal.Darker(tone, 2) : tone;
                                Put(t, x + i, by - k, c);
                            }
                        if (((x + ht) & 1) == 0 && wd >= 3)
                        {
                            HLine(t, x + 1, by - ht + 3, wd - 2, pal.Bn(4));
                            HLine(t, x + 1, by - 2, wd - 2, pal.Bn(4));
                        }
                        // Books are packed edge to edge. Each spine is lighter in its first column
                        // and darker in its last.
                        x += wd;
                    }
                    HLine(t, bx0[col], by - 21, 28, pal.Wd(6));
                }
                // The four-row shelf board is drawn after its books, with Wd(0) and Wd(1) on top
                // and Wd(6) on its last row.
                Rect(t, 0, ty, 64, 4, pal.Wd(3));
                HLine(t, 0, ty, 64, pal.Wd(0));
                HLine(t, 0, ty + 1, 64, pal.Wd(1));
                HLine(t, 0, ty + 3, 64, pal.Wd(6));
            }
            // Side posts and a 4-wide centre post are drawn over the shelves and books, so they
            // frame both bays.
            Rect(t, 0, 14, 2, 100, pal.Wd(2));
            VLine(t, 0, 14, 100, pal.Wd(1));
            Rect(t, 62, 14, 2, 100, pal.Wd(4));
            VLine(t, 63, 14, 100, pal.Wd(6));
            Rect(t, 30, 14, 4, 100, pal.Wd(3));
            VLine(t, 30, 14, 100, pal.Wd(1));
            VLine(t, 33, 14, 100, pal.Wd(5));
            // The plinth has two recessed 26x8 panels, one under each bay.
            Rect(t, 0, 114, 64, 14, pal.Wd(4));
            HLine(t, 0, 114, 64, pal.Wd(1));
            HLine(t, 0, 115, 64, pal.Wd(2));
            for (int p = 0; p < 2; p++)
            {
                int x = bx0[p];
                Rect(t, x + 1, 118, 26, 8, pal.Wd(3));
                HLine(t, x + 1, 118, 26, pal.Wd(1));
                VLine(t, x + 1, 118, 8, pal.Wd(1));
                HLine(t, x + 1, 125, 26, pal.Wd(6));
                VLine(t, x + 26, 118, 8, pal.Wd(6));
            }
            // Speckle and a streak run last, over the whole bookcase.
            Speckle(t, 4, 9, 0, 0, 64, 128);
            Darken(t, Streak, 20, 60);
            t.RefreshKey();
            return t;
        }

        // Spine colour for a book's letter code.
        byte BookColour(char c)
        {
            // Letters 'a' to 'i' map to fixed ramp entries. Any other letter falls back to Bn(5).
            switch (c)
            {
                case 'a': return pal.Bl(2);
                case 'b': return pal.Bl(3);
                case 'c': return pal.Wd(2);
                case 'd': return pal.Wd(3);
                case 'e': return pal.Bn(3);
                case 'f': return pal.Pu(2);
                case 'g': return pal.Ir(3);
                case 'h': return pal.Bl(1);
                case 'i': return pal.Wd(4);
                default: return pal.Bn(5);
            }
        }

        Shooter98Texture BuildSky()
        {
            // Four 32-row bands of Pu(1) to Pu(4) from top to bottom, written straight into the
            // texel array.
            Shooter98Texture t = new Shooter98Texture(256, 128, 0xFF);
            int[] edge = { 0, 32, 64, 96, 128 };
            byte[] colour = { pal.Pu(1), pal.Pu(2), pal.Pu(3), pal.Pu(4) };
            for (int b = 0; b < 4; b++)
                for (int j = edge[b]; j < edge[b + 1]; j++)
                    for (int i = 0; i < 256; i++)
                    {
                        byte c = colour[b];
                        // The first three rows of each lower band mix in the colour of the band
                        // above. The level passed to Shooter98Dither.On falls from 15 to 10 to 5
                        // over those rows.
                        if (b > 0 && j - edge[b] < 3 &&
                            Shooter98Dither.On(i, j, (3 - (j - edge[b])) * 5))
                            c = colour[b - 1];
                        t.Texels[j * 256 + i] = c;
                    }
            // Five clouds are stamped at fixed points. The one at x = 220 is 40 wide and wraps
            // past column 255 through Put.
            int[] cx = { 10, 120, 190, 60, 220 };
            int[] cyy = { 26, 40, 60, 78, 18 };
            for (int q = 0; q < cx.Length; q++)
                Stamp(t, Cloud, cx[q], cyy[q]);
            // A disc of radius 9 centred at (60,12). Texels beyond 7.2 from the centre, or with i
            // + j above 6 (the lower right), take Bn(3); the rest take Bn(0).
            for (int j = -9; j <= 9; j++)
                for (int i = -9; i <= 9; i++)
                {
                    double d = Math.Sqrt(i * i + j * j);
                    if (d <= 9) Put(t, 60 + i, 12 + j, d > 7.2 || i + j > 6 ? pal.Bn(3) : pal.Bn(0));
                }
            // Fifteen single-texel stars at fixed points, all in the upper 48 rows. Every third
            // star (q = 0, 3, ...) uses Bn(0) and the rest Bn(3).
            int[] sx = { 14, 33, 71, 98, 130, 157, 201, 236, 48, 112, 176, 221, 5, 87, 144 };
            int[] sy = { 5, 12, 3, 17, 8, 4, 14, 9, 30, 27, 34, 24, 41, 47, 38 };
            for (int q = 0; q < sx.Length; q++)
                Put(t, sx[q], sy[q], pal.Bn(q % 3 == 0 ? 0 : 3));
            t.RefreshKey();
            return t;
        }

        // ------------------------------------------------------------ data


        static readonly string[] Speck = {
            "..+.....-...+...", ".....=....+...-.", "-...+.......=...", "....-..+.....+..",
            "+.....=....-....", "...-......+..=..", "..+....-..+.....", ".=...+.........-",
            "....-.....=.+...", "+..............+", "...=..+..-......", "-.....+.....=...",
            "..+..-.....+....", "....=.....-...+.", ".-..........+...", "...+..=.-......."
        };
        /// <summary>
        /// Crack strokes in two legend keys, 'g' and 'h', for Stamp. Both crack masks run
        /// diagonally down to the right.
        /// </summary>
        static readonly string[] CrackA = {
            "g.......", ".g......", ".hg.....", "..hg....", "...g.g..",
            "...hgg..", "....hg..", ".....g..", ".....hg.", "......g."
        };
        static readonly string[] CrackB = {
            ".g.....", ".hg....", "..g....", "..hgg..", "....g..", "....hg.", ".....g.", ".....hg"
        };
        /// <summary>
        /// Blood masks use keys 's' to 'v' for Stamp. BloodRun is a 5-wide, 14-row drip.
        /// </summary>
        static readonly string[] BloodRun = {
            "..sr.", "..rs.", "..s..", ".rs..", ".sr..", ".ts..", "..t..", "..s..",
            "..t..", "..u..", "..t..", "..u..", "..u..", "..v.."
        };
        static readonly string[] BloodSplash = {
            "..t.u..", ".tstsu.", "ustrstu", ".tsrst.", "uts.stu", "..u.t.."
        };
        /// <summary>
        /// A Darken mask: '#' is the core of the streak and '+' and ':' are dithered edges. It is 5
        /// wide by 14 tall, and its core drifts right toward the bottom.
        /// </summary>
        static readonly string[] Streak = {
            ".:+:.", ".:+:.", ".+#+.", ".+#+.", ".+#+.", ".+#:.", ".:#+.", ".:#+.",
            "..+#.", "..:#.", "..:+.", "...+.", "...:.", "...:."
        };
        /// <summary>
        /// Keys 'g', 'd' and 'h'. StoneGlyph swaps these for 'e', 'c' and 'b' before stamping.
        /// </summary>
        static readonly string[] Glyph = {
            "..ggg..", ".gdddg.", "gd.h.dg", "gd.h.dg", "gdhhhdg", "gd.h.dg",
            ".gdddg.", "..ggg.."
        };
        /// <summary>
        /// Each row is {height, widths...}, as Blocks expects. Widths in every course sum to 64 and
        /// heights to 64.
        /// </summary>
        static readonly int[][] StoneCourses = {
            new[] { 14, 22, 20, 22 },
            new[] { 10, 14, 18, 16, 16 },
            new[] { 14, 20, 24, 20 },
            new[] { 12, 16, 16, 16, 16 },
            new[] { 14, 24, 16, 24 },
        };
        /// <summary>
        /// Fewer and larger stones: heights 16+12+18+18 = 64, with each course's widths summing to
        /// 64.
        /// </summary>
        static readonly int[][] DarkCourses = {
            new[] { 16, 30, 34 },
            new[] { 12, 20, 22, 22 },
            new[] { 18, 26, 14, 24 },
            new[] { 18, 36, 28 },
        };
        /// <summary>
        /// Keys '1', '2' and '3' for Stamp. The flame is 11 wide and 13 tall.
        /// </summary>
        static readonly string[] Flame = {
            ".....1.....", ".....1.....", "....121....", "....222....", "...22222...",
            "..2223222..", "..2233322..", ".222333322.", ".223333322.", ".223333322.",
            ".222333222.", "..2223222..", "...22222..."
        };
        /// <summary>
        /// Two 32-row courses whose 40/24 and 24/40 widths offset the joints.
        /// </summary>
        static readonly int[][] FlagCourses = {
            new[] { 32, 40, 24 },
            new[] { 32, 24, 40 },
        };
        /// <summary>
        /// Keys 'r' (outline) and 'Y' (fill). The lozenge is 8 by 7, and Stamp skips the '.'
        /// texels.
        /// </summary>
        static readonly string[] Lozenge = {
            "...rr...", "..rYYr..", ".rYYYYr.", "rYYYYYYr", ".rYYYYr.", "..rYYr..", "...rr..."
        };
        /// <summary>
        /// Fold offsets for the banner cloth, indexed by (column + 2) % 9.
        /// </summary>
        static readonly int[] Fold = { 1, 0, 0, 1, 2, 3, 3, 2, 1 };
        /// <summary>
        /// Thirty-six entries, one per cloth column: the last cloth row of that column in the torn
        /// banner.
        /// </summary>
        static readonly int[] TornHem = {
            96, 99, 101, 97, 92, 94, 90, 86, 88, 91, 95, 98,
            100, 97, 93, 89, 84, 80, 77, 79, 82, 78, 74, 71,
            73, 76, 72, 69, 66, 68, 71, 67, 64, 66, 70, 73,
        };
        /// <summary>
        /// Four bays, each with a left and a right run of book tokens.
        /// </summary>
        static readonly string[][] Books = {
            new[] { "4a17 3c19 5e15 3b18 4d19 4a16 3f17", "3b19 4c17 3a15 5d19 3h18 4e16 4c19" },
            new[] { "5d16 3a18 3e17 4b19 5c15 4a18 2g16", "4h16 3c18 5a19 3d16 4e17 3b19 4c17" },
            new[] { "3c18 4e16 4a19 3b17 5d18 3h15 4c17", "5a18 3d19 3f16 4b17 4c19 3e17 3a15" },
            new[] { "4b19 3a17 5c18 3e16 4d19 3h17 3b15", "3a16 5e18 3c19 4b15 4h18 3d17 4a19" },
        };
        /// <summary>
        /// Keys 'U', 'T' and 'S' for Stamp. The cloud is 40 wide and 6 rows tall.
        /// </summary>
        static readonly string[] Cloud = {
            "................UUUUUUUU................",
            "...........UUUUUTTTTTTTTUUUUU...........",
            "......UUUUUTTTTTTTTTTTTTTTTTTTUUUU......",
            "UUUUTTTTTTTTTTTTTTSSSSSSTTTTTTTTTTTUUUUU",
            "..UUUUUTTTTTTTTTTTTTTTTTTTTTTUUUUUUU....",
            "......UUUUUUUUUUTTTTTTTUUUUUUUU........."
        };
    }
}
