using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// An 8-bit indexed image: one byte per texel, palette index 255 is transparent.
    /// </summary>
    public sealed class Shooter98Texture
    {
        /// <summary>Palette index of the transparent texel.</summary>
        public const byte Clear = 255;

        public readonly int Width;
        public readonly int Height;
        /// <summary>log2(Width)</summary>
        public readonly int ShiftU;
        /// <summary>Width-1</summary>
        public readonly int MaskU;
        /// <summary>Height-1</summary>
        public readonly int MaskV;
        /// <summary>True when both sides are powers of two.</summary>
        public readonly bool Pow2;
        public readonly byte[] Texels;
        /// <summary>True when at least one texel is transparent.</summary>
        public bool HasKey { get; private set; }

        public Shooter98Texture(int width, int height, byte fill = Clear)
        {
            // Sides of 1..4096 keep width*height at most 16M texels, well inside int.
            if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
                throw new ArgumentException("Shooter98Texture: bad size " + width + "x" + height);

            Width = width;
            Height = height;
            Pow2 = IsPow2(width) && IsPow2(height);
            // These masks wrap coordinates correctly only when Pow2.
            MaskU = width - 1;
            MaskV = height - 1;
            // ShiftU ends as the smallest s with 2^s ≥ width, so it equals log2(Width) only when
            // Pow2; for width 100 it is 7.
            int s = 0;
            while ((1 << s) < width) s++;
            ShiftU = s;
            Texels = new byte[width * height];
            Fill(fill);
        }

        public static bool IsPow2(int v) { return v > 0 && (v & (v - 1)) == 0; }

        /// <summary>
        /// Mip chain, level 0 first, at most four levels and none smaller than 4x4.
        /// </summary>
        public Shooter98Texture[] Mips { get; private set; }
        public void EnsureMips()
        {
            if (Mips != null) return;
            int levels = 1;
            while (levels < 4 && (Width >> levels) >= 4 && (Height >> levels) >= 4) levels++;
            Shooter98Texture[] mips = new Shooter98Texture[levels];
            mips[0] = this;
            for (int i = 1; i < levels; i++)
                mips[i] = new Shooter98Texture(mips[i - 1].Width >> 1, mips[i - 1].Height >> 1);
            Mips = mips;
            // New levels start Clear-filled, so their first contents come from level 0 here. Later
            // edits to level 0 need another InvalidateMips call.
            InvalidateMips();
        }
        /// <summary>Rebuild all mip levels from level 0.</summary>
        public void InvalidateMips()
        {
            Shooter98Texture[] mips = Mips;
            if (mips == null) return;
            for (int i = 1; i < mips.Length; i++)
            {
                Shooter98Texture s = mips[i - 1], d = mips[i];
                for (int y = 0; y < d.Height; y++)
                    for (int x = 0; x < d.Width; x++)
                    {
                        byte a = s.Get(x * 2, y * 2), b = s.Get(x * 2 + 1, y * 2);
                        byte c = s.Get(x * 2, y * 2 + 1), e = s.Get(x * 2 + 1, y * 2 + 1);
                        // For a=1, b=2, c=2, e=3 the result is 2. Any match with a keeps a, even
                        // against a pair of other equal cells, and four different values also keep
                        // a.
                        byte v = a; // majority of 4, ties favor the top-left
                        if (a != b && a != c && a != e) v = (b == c || b == e) ? b : (c == e) ? c : a;
                        d.Texels[y * d.Width + x] = v;
                    }
                d.RefreshKey();
            }
        }

        /// <summary>Recompute <see cref="HasKey"/> after bulk edits through <see cref="Texels"/>.</summary>
        public void RefreshKey() { HasKey = Array.IndexOf(Texels, Clear) >= 0; }
        public void Fill(byte index)
        {
            for (int i = 0; i < Texels.Length; i++) Texels[i] = index;
            // Every texel holds the same value, so HasKey is exact after a fill.
            HasKey = index == Clear;
        }
        public byte Get(int x, int y) { return Texels[y * Width + x]; }
        public void Set(int x, int y, byte index)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            Texels[y * Width + x] = index;
            // HasKey only turns on here, so overwriting the last transparent texel leaves it set
            // until RefreshKey. Out-of-range writes are dropped, which makes FillRect, FillDither
            // and Stamp clip at the edges.
            if (index == Clear) HasKey = true;
        }
        public void FillRect(int x, int y, int w, int h, byte index)
        {
            for (int yy = y; yy < y + h; yy++)
                for (int xx = x; xx < x + w; xx++)
                    Set(xx, yy, index);
        }
        /// <summary>Fill a rect with <paramref name="a"/>/<paramref name="b"/> in the <see cref="Shooter98Dither"/> pattern at <paramref name="level16"/> (16 = all <paramref name="b"/>).</summary>
        public void FillDither(int x, int y, int w, int h, byte a, byte b, int level16)
        {
            for (int yy = y; yy < y + h; yy++)
                for (int xx = x; xx < x + w; xx++)
                    Set(xx, yy, Shooter98Dither.On(xx, yy, level16) ? b : a);
        }
        /// <summary>Copy <paramref name="src"/> onto this texture at (x, y), skipping transparent source cells.</summary>
        public void Stamp(Shooter98Texture src, int x, int y)
        {
            for (int yy = 0; yy < src.Height; yy++)
                for (int xx = 0; xx < src.Width; xx++)
                {
                    byte v = src.Texels[yy * src.Width + xx];
                    // Transparent source cells leave the destination untouched, so Stamp never
                    // writes Clear.
                    if (v != Clear) Set(x + xx, y + yy, v);
                }
        }
        public void Replace(byte from, byte to)
        {
            for (int i = 0; i < Texels.Length; i++) if (Texels[i] == from) Texels[i] = to;
            // from or to may be Clear, so the flag is recomputed from scratch.
            RefreshKey();
        }
        public Shooter98Texture MirrorX()
        {
            Shooter98Texture t = new Shooter98Texture(Width, Height);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    t.Texels[y * Width + x] = Texels[y * Width + (Width - 1 - x)];
            t.RefreshKey();
            return t;
        }
        /// <summary>
        /// Tile <paramref name="tile"/> into a fresh <paramref name="width"/>x<paramref name="height"/> texture.
        /// <paramref name="rowOffsetX"/> shifts every other row of tiles.
        /// </summary>
        public static Shooter98Texture Tiled(Shooter98Texture tile, int width, int height, int rowOffsetX = 0)
        {
            Shooter98Texture t = new Shooter98Texture(width, height);
            for (int y = 0; y < height; y++)
            {
                int srcY = y % tile.Height;
                // Every other row of tiles is shifted by rowOffsetX, as in a brick pattern.
                int off = ((y / tile.Height) & 1) == 0 ? 0 : rowOffsetX;
                for (int x = 0; x < width; x++)
                {
                    // The double modulo keeps srcX in range for negative offsets: for width 8, off
                    // −3 and x 0 it gives 5.
                    int srcX = ((x + off) % tile.Width + tile.Width) % tile.Width;
                    t.Texels[y * width + x] = tile.Texels[srcY * tile.Width + srcX];
                }
            }
            t.RefreshKey();
            return t;
        }

        /// <summary>
        /// Build a texture from text rows; every character is resolved through <paramref name="legend"/>.
        /// </summary>
        public static Shooter98Texture FromRows(string[] rows, Shooter98PixelLegend legend)
        {
            if (rows == null || rows.Length == 0) throw new ArgumentException("Shooter98Texture.FromRows: no rows");
            // Width comes from the first row. A row of any other length throws, and an empty first
            // row fails the size check.
            int width = rows[0].Length;
            Shooter98Texture t = new Shooter98Texture(width, rows.Length);
            for (int y = 0; y < rows.Length; y++)
            {
                string row = rows[y];
                if (row.Length != width) throw new ArgumentException("Shooter98Texture.FromRows: row " + y + " has " + row.Length + " chars, expected " + width);
                for (int x = 0; x < width; x++)
                    t.Texels[y * width + x] = legend.Get(row[x], x, y);
            }
            t.RefreshKey();
            return t;
        }
    }

    /// <summary>Maps every text-template character to a palette index or <see cref="Shooter98Texture.Clear"/>.</summary>
    public sealed class Shooter98PixelLegend
    {
        readonly short[] map = new short[128];
        public Shooter98PixelLegend()
        {
            // −1 marks an unmapped character, and Get throws on it instead of writing a default
            // index.
            for (int i = 0; i < map.Length; i++) map[i] = -1;
        }
        public Shooter98PixelLegend Map(char c, int paletteIndex)
        {
            // Only characters below 128 fit the table. Mapping a character again overwrites it,
            // and Map returns this for chaining.
            if (c >= 128 || paletteIndex < 0 || paletteIndex > 255)
                throw new ArgumentException("Shooter98PixelLegend.Map: bad entry '" + c + "' -> " + paletteIndex);
            map[c] = (short)paletteIndex;
            return this;
        }
        public Shooter98PixelLegend MapClear(char c) { return Map(c, Shooter98Texture.Clear); }
        public byte Get(char c, int x, int y)
        {
            short v = c < 128 ? map[c] : (short)-1;
            if (v < 0) throw new ArgumentException("Shooter98PixelLegend: unmapped char '" + c + "' at " + x + "," + y);
            return (byte)v;
        }
    }

    /// <summary>
    /// A 4x4 ordered (Bayer) dither for two-color fills.
    /// </summary>
    public static class Shooter98Dither
    {
        public static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>
        /// Row-major 4x4 index: the low two bits of y pick the row and the low two bits of x pick
        /// the column.
        /// </summary>
        public static int Threshold(int x, int y) { return Bayer4[((y & 3) << 2) | (x & 3)]; }

        /// <summary>True when the pixel at (<paramref name="x"/>, <paramref name="y"/>) takes the foreground color of a 16-step level.</summary>
        public static bool On(int x, int y, int level16) { return Threshold(x, y) < level16; }
    }

    /// <summary>
    /// Cover art shown beside the title. The art palette is folded into the screen's
    /// palette (exact colors reused, the rest clustered into the room left after a
    /// reserve), and <see cref="Remap"/> translates an art pixel to that index.
    /// </summary>
    public sealed class Shooter98TitleCover
    {
        public readonly LicenceCoverArt Art;
        /// <summary>Our palette index of the art's border color.</summary>
        public readonly byte Field;
        /// <summary>Worst and mean RGB distance of the fold (out of 441.7).</summary>
        public readonly double MaxError, MeanError;
        /// <summary>How many colors had to be added; the rest were reused.</summary>
        public readonly int Added;
        readonly byte[] remap;

        public const int Margin = 8;
        /// <summary>Gap between the artwork and the title column.</summary>
        public const int Gap = 12;
        /// <summary>Widest allowed title column.</summary>
        public const int MaxColumn = 190;
        /// <summary>Palette entries the cover keeps free for this screen's own use.</summary>
        public const int Reserve = 16;

        Shooter98TitleCover(LicenceCoverArt art, byte[] remap, int added, double maxError, double meanError)
        {
            Art = art;
            this.remap = remap;
            Field = remap[art.BorderIndex];
            Added = added;
            MaxError = maxError;
            MeanError = meanError;
        }

        /// <summary>The artwork at <paramref name="scale"/>.</summary>
        public int Width(int scale) { return Art.ArtWidth * scale; }
        public int Height(int scale) { return Art.ArtHeight * scale; }
        /// <summary>Our palette index for art palette <paramref name="coverIndex"/>.</summary>
        public byte Remap(int coverIndex) { return remap[coverIndex]; }

        /// <summary>Draw the art at (x, y).</summary>
        public void Draw(Shooter98Raster r, int x, int y, int scale)
        {
            Art.Blit(r.Color, r.Width, 240, x, y, scale, false, remap);
        }

        /// <summary>Fill the top 240 lines with the border color, then draw.</summary>
        public void DrawOnField(Shooter98Raster r, int x, int y, int scale)
        {
            r.FillRect(0, 0, r.Width, 240, Field);
            Draw(r, x, y, scale);
        }

        /// <summary>
        /// Center the art and the title column beside it in a frame of <paramref name="frameWidth"/>,
        /// with the art on the left when <paramref name="artLeft"/>, otherwise on the right.
        /// </summary>
        public static void Beside(int frameWidth, int artWidth, bool artLeft,
            out int artX, out int columnX, out int columnW)
        {
            // For frame 320 and art 100, the column is min(320−16−12−100, 190) = 190, the block is
            // 302 and left is 9. With the art on the left, artX is 9 and columnX is 121; otherwise
            // artX is 211 and columnX is 9.
            columnW = Math.Min(frameWidth - Reserve - Gap - artWidth, MaxColumn);
            int block = artWidth + Gap + columnW;
            int left = (frameWidth - block) / 2;
            artX = artLeft ? left : left + columnW + Gap;
            columnX = artLeft ? left + artWidth + Gap : left;
        }

        /// <summary>Map the art's palette into <paramref name="pb"/> (see the type summary). Call after the screen's own colors are added.</summary>
        public static Shooter98TitleCover AddTo(Shooter98PaletteBuilder pb, LicenceCoverArt art)
        {
            IReadOnlyList<uint> pal = pb.Colors;

            // 1. Which art palette entries do the pixels (not index 0, not index 1) use.
            long[] weight = new long[art.PaletteCount];
            for (int y = art.ArtY; y < art.ArtY + art.ArtHeight; y++)
                for (int x = art.ArtX; x < art.ArtX + art.ArtWidth; x++)
                {
                    int ix = art.IndexAt(x, y);
                    // Indices 0 and 1 are not counted, so art entries used only by them get no
                    // weight, and their remap entry stays 0 unless one is the border.
                    if (ix != 0 && ix != 1) weight[ix]++;
                }
            // A weight of at least 1 gives the border color a remap entry, which the constructor
            // reads for Field.
            weight[art.BorderIndex] = Math.Max(weight[art.BorderIndex], 1); // the border color is always kept

            byte[] remap = new byte[art.PaletteCount];
            var dstColors = new List<uint>();         // art colors added to our palette
            var dstWeight = new List<long>();
            var pixelMap = new List<int>();           // dstColors index -> cluster
            var dstOfKey = new Dictionary<uint, int>();
            int[] art2dst = new int[art.PaletteCount];
            for (int i = 0; i < art.PaletteCount; i++)
            {
                art2dst[i] = -1;
                if (weight[i] == 0) continue;
                uint c = Rgb(art.PaletteColor(i));
                int existing = IndexOf(pal, c);
                // Colors already in the palette, matched on the low 24 bits, are reused as they
                // are and never clustered.
                if (existing >= 0) { remap[i] = (byte)existing; continue; }
                int d;
                // Art entries with the same RGB share one dstColors slot and their weights add up.
                if (!dstOfKey.TryGetValue(c, out d)) { d = dstColors.Count; dstOfKey[c] = d; dstColors.Add(c); dstWeight.Add(0); pixelMap.Add(d); }
                dstWeight[d] += weight[i];
                art2dst[i] = d;
            }

            // Index 255 is the transparent texel and Reserve entries stay free, so with 100 screen
            // colors the cover gets 255−100−16 = 139. This throws only when colors actually need
            // adding.
            int room = 255 - pb.Count - Reserve;
            if (room <= 0 && dstColors.Count > 0)
                throw new InvalidOperationException("Shooter98TitleCover: no free palette entries for the cover");
            int n = dstColors.Count;
            // R, G and B hold weight-scaled sums rather than means, so merging two clusters is
            // plain addition and R/W gives the mean at any time.
            double[] R = new double[n], G = new double[n], B = new double[n], W = new double[n];
            bool[] live = new bool[n];
            for (int i = 0; i < n; i++)
            {
                uint c = dstColors[i];
                R[i] = ((c >> 16) & 255) * (double)dstWeight[i];
                G[i] = ((c >> 8) & 255) * (double)dstWeight[i];
                B[i] = (c & 255) * (double)dstWeight[i];
                W[i] = dstWeight[i];
                live[i] = true;
            }

            // 2. Greedy agglomerative clustering down to the room left.
            for (int alive = n; alive > room; alive--)
            {
                int besti = -1, bestj = -1;
                double best = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    if (!live[i]) continue;
                    for (int j = i + 1; j < n; j++)
                    {
                        if (!live[j]) continue;
                        double dr = R[i] / W[i] - R[j] / W[j], dg = G[i] / W[i] - G[j] / W[j], db = B[i] / W[i] - B[j] / W[j];
                        // Ward merge cost: how much weighted squared error grows if clusters i and
                        // j join, W_i·W_j/(W_i+W_j)·|mean_i−mean_j|². Weights 1 and 1 at distance
                        // 10 cost 50, as do weights 100 and 100 at distance 1, so rare colors are
                        // absorbed first. Strict < keeps the first pair in scan order on ties.
                        double cost = W[i] * W[j] / (W[i] + W[j]) * (dr * dr + dg * dg + db * db);
                        if (cost < best) { best = cost; besti = i; bestj = j; }
                    }
                }
                R[besti] += R[bestj]; G[besti] += G[bestj]; B[besti] += B[bestj]; W[besti] += W[bestj];
                live[bestj] = false;
                // Every dstColors entry that pointed at the absorbed cluster now points at the
                // survivor. Entries merged earlier already point at j, so chains never form.
                for (int i = 0; i < dstColors.Count; i++) if (pixelMap[i] == bestj) pixelMap[i] = besti;
            }

            // 3. Add the survivors' averages and point the remap at them.
            int[] survivor = new int[n];
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                if (!live[i]) continue;
                // The cluster mean is rounded per channel into 0xRRGGBB, so the top byte stays
                // zero.
                uint c = ((uint)Math.Round(R[i] / W[i]) << 16) | ((uint)Math.Round(G[i] / W[i]) << 8) | (uint)Math.Round(B[i] / W[i]);
                survivor[i] = pb.AddFullbright(c);
                added++;
            }
            for (int i = 0; i < art.PaletteCount; i++)
                if (art2dst[i] >= 0) remap[i] = (byte)survivor[pixelMap[art2dst[i]]];

            // 4. Measure the fold.
            double maxErr = 0, sumErr = 0;
            long sumW = 0;
            for (int i = 0; i < art.PaletteCount; i++)
            {
                if (weight[i] == 0) continue;
                uint a = Rgb(art.PaletteColor(i));
                // An index beyond pal counts as black. The error is weighted by pixel count, and
                // 441.7 is √(3·255²).
                uint d = (uint)(remap[i] < pal.Count ? pal[remap[i]] : 0);
                double e = Distance(a, d);
                maxErr = Math.Max(maxErr, e);
                sumErr += e * weight[i];
                sumW += weight[i];
            }
            return new Shooter98TitleCover(art, remap, added, maxErr, sumW > 0 ? sumErr / sumW : 0);
        }

        static uint Rgb(UnityEngine.Color32 c) { return ((uint)c.r << 16) | ((uint)c.g << 8) | c.b; }
        static int IndexOf(IReadOnlyList<uint> list, uint c)
        {
            for (int i = 0; i < list.Count; i++) if ((list[i] & 0xFFFFFF) == c) return i;
            return -1;
        }
        static double Distance(uint a, uint b)
        {
            double dr = (int)(((a >> 16) & 255) - ((b >> 16) & 255)), dg = (int)(((a >> 8) & 255) - ((b >> 8) & 255)), db = (int)((a & 255) - (b & 255));
            return Math.Sqrt(dr * dr + dg * dg + db * db);
        }
    }
}
