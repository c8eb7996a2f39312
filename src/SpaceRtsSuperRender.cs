using System;

namespace InternetCafeIdle
{
    /// Renders models at Factor times the scratch resolution and box-downsamples them onto the palette ramps, so the small overlay sprites keep round edges and go through the same ordered dither as everything else.
    public sealed class SpaceRtsSuperRender
    {
        /// <summary>
        /// Ceiling of a third of the box: 3 of 9 pixels at factor 3, 2 of 4 at factor 2, 6 of 16 at
        /// factor 4.
        /// </summary>
        public readonly int Factor;
        public int CoverageMin;
        /// 0 off, 1 twice-darkened colour of the neighbouring opaque pixel, 2 palette index 1.
        public int Outline = 1;
        public bool Shadows = true;

        readonly SpaceRtsMesh mesh = new SpaceRtsMesh();
        readonly SpaceRtsPrerender hi;
        /// <summary>
        /// One slot per palette ramp, 0 to 20. Reused for every output box and cleared before each
        /// one.
        /// </summary>
        readonly int[] rampCount = new int[21];
        readonly int[] rampSum = new int[21];
        /// <summary>
        /// 4x4 ordered-dither thresholds, each of 0 to 15 once, read at (y &amp; 3) * 4 + (x &amp;
        /// 3).
        /// </summary>
        static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
        // ramps that win a box as soon as they hold at least CoverageMin of its votes, before the plain majority is considered
        static readonly bool[] Accent = BuildAccent();

        static bool[] BuildAccent()
        {
            var a = new bool[21];
            a[7] = true; a[17] = true; a[19] = true; a[18] = true;
            a[14] = true; a[15] = true; a[13] = true;
            a[4] = true;
            a[20] = true;
            return a;
        }

        /// scratchSize is the anchored-scratch size of the sprite being downsampled; the high-res render is factor times larger.
        public SpaceRtsSuperRender(int scratchSize, int factor = 3)
        {
            Factor = factor;
            CoverageMin = (factor * factor + 2) / 3;
            hi = new SpaceRtsPrerender(scratchSize * factor)
            {
                Outline = 0,
                Dither = true,
                DitherLevels = 16,
                DitherMinRampLength = 0,
                Shadows = true,
            };
        }

        public SpaceRtsSpriteSheet RenderSheet(SpaceRtsModelBuild build, int facings, int frames)
        {
            var sheet = new SpaceRtsSpriteSheet(facings, frames, Shadows);
            var up = SpaceRtsXform.Scale(Factor, Factor, Factor);
            for (int f = 0; f < facings; f++)
            {
                for (int f2 = 0; f2 < frames; f2++)
                {
                    mesh.Clear();
                    build(mesh, f, f2);
                    // The model is built at scratch scale and enlarged here so the high-res
                    // renderer, Factor times larger, frames it the same way.
                    mesh.TransformFrom(0, up);
                    // Facings are spread evenly over a full turn: 8 facings give steps of 45
                    // degrees.
                    var hiRes = hi.Render(mesh, f * 360f / facings, out var shadow);
                    // Frames of one facing sit together: facing 2, frame 1 of 4 lands in slot 9.
                    sheet.Sprites[f * frames + f2] = Downsample(hiRes);
                    if (Shadows)
                    {
                        sheet.Shadows[f * frames + f2] = DownsampleMask(shadow);
                    }
                }
            }
            return sheet;
        }

        /// <summary>
        /// Rounds towards negative infinity, unlike C# division: FloorDiv(-4, 3) is -2 where -4 / 3
        /// is -1. Pixels left of or above the anchor give negative offsets, so truncation would
        /// lose a partial box. b must be positive.
        /// </summary>
        static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        /// box-filters the high-res sprite back to scratch space. An output pixel is opaque when at least CoverageMin pixels of its input box are covered. An accent ramp holding at least CoverageMin votes wins the pixel, otherwise the most frequent ramp does; the mean shade position of the winning ramp is then quantised through Shade.
        SpaceRtsSprite Downsample(SpaceRtsSprite s)
        {
            int f = Factor;
            // Output column ox reads input columns AnchorX + ox * f up to f - 1 further; x0 to x1
            // are the boxes holding input columns 0 and Width - 1, partial boxes included.
            int x0 = FloorDiv(-s.AnchorX, f), x1 = FloorDiv(s.Width - s.AnchorX - 1, f);
            int y0 = FloorDiv(-s.AnchorY, f), y1 = FloorDiv(s.Height - s.AnchorY - 1, f);
            int out_w = x1 - x0 + 3, out_h = y1 - y0 + 3; // one pixel of margin each side for the outline pass
            var px = new byte[out_w * out_h];
            for (int oy = y0; oy <= y1; oy++)
                for (int ox = x0; ox <= x1; ox++)
                {
                    Array.Clear(rampCount, 0, rampCount.Length);
                    Array.Clear(rampSum, 0, rampSum.Length);
                    int n = 0;
                    for (int sy = 0; sy < f; sy++)
                    {
                        int y = s.AnchorY + oy * f + sy;
                        if (y < 0 || y >= s.Height)
                        {
                            continue;
                        }
                        for (int sx = 0; sx < f; sx++)
                        {
                            int x = s.AnchorX + ox * f + sx;
                            if (x < 0 || x >= s.Width)
                            {
                                continue;
                            }
                            byte p = s.Pixels[y * s.Width + x];
                            // Index 0 is transparent and casts no vote.
                            if (p == 0)
                            {
                                continue;
                            }
                            int r = SpaceRtsPalette.RampOf[p];
                            n++;
                            rampCount[r]++;
                            // Sums each pixel's position inside its ramp so the winner's mean
                            // shade can be recovered.
                            rampSum[r] += p - SpaceRtsPalette.RampStart[r];
                        }
                    }
                    if (n < CoverageMin)
                    {
                        continue;
                    }
                    // Strict > keeps the lowest ramp index on ties in both passes. n >=
                    // CoverageMin >= 1 here, so the second pass always finds a ramp.
                    int maxR = -1, maxC = 0, bc = CoverageMin;
                    for (int i = 0; i < rampCount.Length; i++)
                    {
                        if (Accent[i] && rampCount[i] >= bc && rampCount[i] > maxC) { maxR = i; maxC = rampCount[i]; }
                    }
                    if (maxR < 0)
                    {
                        for (int i = 0; i < rampCount.Length; i++)
                        {
                            if (rampCount[i] > maxC) { maxR = i; maxC = rampCount[i]; }
                        }
                    }
                    // +1 skips the margin. These padded coordinates also seed the dither, so its
                    // pattern is tied to the buffer, not the world.
                    px[(oy - y0 + 1) * out_w + ox - x0 + 1] = Shade(maxR, (float)rampSum[maxR] / maxC, ox - x0 + 1, oy - y0 + 1);
                }
            if (Outline != 0)
            {
                AddOutline(px, out_w, out_h);
            }
            // 1 - x0 is the padded column of output box 0, where the anchor now sits.
            return SpaceRtsSprite.Crop(px, out_w, out_h, 1 - x0, 1 - y0);
        }

        static byte Shade(int ramp, float pos, int x, int y)
        {
            int start = SpaceRtsPalette.RampStart[ramp], length = SpaceRtsPalette.RampLength[ramp];
            // These ramps and short ramps take the nearest entry and are never dithered.
            if (ramp == 14 || ramp == 15 || ramp == 20 || length < 16)
            {
                int r = (int)(pos + 0.5f);
                return (byte)(start + (r < length ? r : length - 1));
            }
            int adr = (y & 3) << 2 | (x & 3);
            int q = (int)pos;
            // The fraction is quantised to quarters and scaled to 0, 4, 8, 12 or 16 against
            // thresholds 0 to 15: a mean of 2.5 steps up in 8 of 16 cells, 2.0 in none, 2.9 in
            // all. The step is clamped to the last ramp entry.
            int f = (int)((pos - q) * 4f + 0.5f) * 4 > Bayer[adr] ? (q + 1 < length ? q + 1 : length - 1) : q;
            return (byte)(start + f);
        }

        SpaceRtsSprite DownsampleMask(SpaceRtsSprite s)
        {
            int f = Factor;
            int x0 = FloorDiv(-s.AnchorX, f), x1 = FloorDiv(s.Width - s.AnchorX - 1, f);
            int y0 = FloorDiv(-s.AnchorY, f), y1 = FloorDiv(s.Height - s.AnchorY - 1, f);
            // No margin here, since shadows get no outline.
            int out_w = x1 - x0 + 1, out_h = y1 - y0 + 1;
            var px = new byte[out_w * out_h];
            // a box counts as shadowed when it covers at least half of its input pixels (five of nine at factor 3)
            int covered = (f * f + 1) / 2;
            for (int oy = y0; oy <= y1; oy++)
                for (int ox = x0; ox <= x1; ox++)
                {
                    int n = 0;
                    for (int sy = 0; sy < f; sy++)
                    {
                        int y = s.AnchorY + oy * f + sy;
                        if (y < 0 || y >= s.Height)
                        {
                            continue;
                        }
                        for (int sx = 0; sx < f; sx++)
                        {
                            int x = s.AnchorX + ox * f + sx;
                            if (x >= 0 && x < s.Width && s.Pixels[y * s.Width + x] != 0)
                            {
                                n++;
                            }
                        }
                    }
                    if (n >= covered)
                    {
                        px[(oy - y0) * out_w + ox - x0] = 1;
                    }
                }
            return SpaceRtsSprite.Crop(px, out_w, out_h, -x0, -y0);
        }

        void AddOutline(byte[] px, int w, int h)
        {
            // Outline pixels go to a separate buffer so they cannot seed further outline; the ring
            // stays one pixel thick.
            var outlined = new byte[px.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (px[i] != 0)
                    {
                        continue;
                    }
                    int adr = 0;
                    // The first opaque neighbour wins, in the order up, left, right, down;
                    // diagonals are not checked.
                    if (y > 0 && px[i - w] != 0) { adr = px[i - w]; }
                    else if (x > 0 && px[i - 1] != 0) { adr = px[i - 1]; }
                    else if (x + 1 < w && px[i + 1] != 0) { adr = px[i + 1]; }
                    else if (y + 1 < h && px[i + w] != 0) { adr = px[i + w]; }
                    outlined[i] = (byte)adr;
                }
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i] == 0 && outlined[i] != 0)
                {
                    px[i] = Outline == 2 ? (byte)1 : SpaceRtsPalette.Darken[SpaceRtsPalette.Darken[outlined[i]]];
                }
            }
        }
    }
}
