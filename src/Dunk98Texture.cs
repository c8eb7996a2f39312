/*
 * Holds a power-of-two RGBA8 image in a flat row-major array, with writing, sampling and
 * downsampling built around it. The constructor rejects other sizes and precomputes the masks and
 * the width's log2. Get wraps any coordinate by masking, while Set and FillRect drop out-of-range
 * writes instead. FromRows paints from ASCII art, BuildMip halves a texture while keeping only
 * colours already present, and Rgb and Shade build and scale texels.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// A power-of-two RGBA8 texture stored row-major: texel (s, t) is at
    /// [(t &amp; (height-1)) * width + (s &amp; (width-1))], so addressing wraps by masking.
    /// </summary>
    public sealed class Dunk98Texture
    {
        public readonly int Width, Height;
        /// <summary>log2(Width).</summary>
        public readonly int Shift;
        public readonly int MaskU, MaskV;

        public readonly Color32[] Pixels;

        /// <summary>Set by <see cref="Set"/> when any texel written has zero alpha.</summary>
        public bool HasKey;

        /// <summary>An optional half-resolution mip of this texture.</summary>
        public Dunk98Texture Mip;

        public Dunk98Texture(int width, int height)
        {
            if (!IsPow2(width) || !IsPow2(height))
            {
                throw new ArgumentException("Dunk98Texture sizes must be powers of two: "
                    + width + "x" + height);
            }

            Width = width;
            Height = height;
            MaskU = width - 1;
            MaskV = height - 1;
            int shift = 0;
            // Finds log2 of the width: for 64 the loop stops at shift 6.
            while ((1 << shift) < width)
            {
                shift++;
            }
            Shift = shift;
            Pixels = new Color32[width * height];
        }

        private static bool IsPow2(int v)
        {
            // A power of two has one set bit, so v & (v - 1) clears it and leaves zero, e.g. 8 & 7
            // = 0. Zero and negatives fail v > 0.
            return v > 0 && (v & (v - 1)) == 0;
        }

        public void Fill(Color32 c)
        {
            for (int i = 0; i < Pixels.Length; i++)
            {
                Pixels[i] = c;
            }
        }

        public void Set(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                return;
            }
            Pixels[y * Width + x] = c;
            // HasKey is only ever raised here and never cleared, so one transparent write marks
            // the texture for good. Fill writes the array directly and skips this check.
            if (c.a == 0)
            {
                HasKey = true;
            }
        }

        public Color32 Get(int x, int y)
        {
            // Masking wraps negatives too: with width 8, x = -1 gives -1 & 7 = 7.
            return Pixels[(y & MaskV) * Width + (x & MaskU)];
        }

        public void FillRect(int x, int y, int w, int h, Color32 c)
        {
            for (int vy = y; vy < y + h; vy++)
            {
                for (int vx = x; vx < x + w; vx++)
                {
                    Set(vx, vy, c);
                }
            }
        }

        /// <summary>
        /// Paints a texture from ASCII rows: <paramref name="keys"/>[i] is drawn as
        /// <paramref name="palette"/>[i]; any character not in the keys is clear.
        /// </summary>
        public static Dunk98Texture FromRows(string[] rows, string keys, Color32[] palette)
        {
            int height = rows.Length;
            // Width comes from the first row, so every row needs at least that many characters.
            // The row count must be a power of two or the constructor throws, and palette needs an
            // entry for each position in keys.
            int width = rows[0].Length;
            Dunk98Texture t = new Dunk98Texture(width, height);
            for (int y = 0; y < height; y++)
            {
                string row = rows[y];
                for (int x = 0; x < width; x++)
                {
                    // Unknown characters are written as Clear, which also sets HasKey.
                    int k = keys.IndexOf(row[x]);
                    t.Set(x, y, k >= 0 ? palette[k] : Clear);
                }
            }
            return t;
        }

        /// <summary>Halves the texture by picking the sample nearest each 2x2 block's average.</summary>
        public Dunk98Texture BuildMip()
        {
            // Max(1, ...) keeps a one-texel side at one, and Get then wraps the second sample back
            // onto the first.
            Dunk98Texture m = new Dunk98Texture(Math.Max(1, Width / 2), Math.Max(1, Height / 2));
            for (int y = 0; y < m.Height; y++)
            {
                for (int x = 0; x < m.Width; x++)
                {
                    Color32 a = Get(x * 2, y * 2);
                    Color32 b = Get(x * 2 + 1, y * 2);
                    Color32 cc = Get(x * 2, y * 2 + 1);
                    Color32 d = Get(x * 2 + 1, y * 2 + 1);
                    // Only RGB is averaged and compared, so alpha comes from whichever texel wins,
                    // even a transparent one.
                    int ar = (a.r + b.r + cc.r + d.r) / 4;
                    int ag = (a.g + b.g + cc.g + d.g) / 4;
                    int ab = (a.b + b.b + cc.b + d.b) / 4;
                    Color32 best = a;
                    int bestD = int.MaxValue;
                    Color32[] quad = { a, b, cc, d };
                    for (int i = 0; i < 4; i++)
                    {
                        Color32 q = quad[i];
                        int dist = (q.r - ar) * (q.r - ar) + (q.g - ag) * (q.g - ag) + (q.b - ab) * (q.b - ab);
                        // The strict comparison lets the earlier texel in a, b, cc, d win ties.
                        // With reds 0, 255, 255, 255 the average is 191, so b beats a.
                        if (dist < bestD)
                        {
                            bestD = dist;
                            best = q;
                        }
                    }
                    m.Set(x, y, best);
                }
            }
            return m;
        }

        /// <summary>The fully transparent texel.</summary>
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        public static Color32 Rgb(int r, int g, int b)
        {
            // Alpha is fixed at 255, and each byte cast keeps only the low eight bits of its
            // argument.
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }

        /// <summary>Scales RGB by shade/256, clamped to 255; alpha is kept.</summary>
        public static Color32 Shade(Color32 c, int shade)
        {
            // Multiply binds before the shift, so shade 256 keeps a channel and 128 halves it. A
            // red of 200 at shade 384 gives 300, which is clamped to 255.
            int r = c.r * shade >> 8;
            int g = c.g * shade >> 8;
            int b = c.b * shade >> 8;
            return new Color32(
                (byte)(r > 255 ? 255 : r),
                (byte)(g > 255 ? 255 : g),
                (byte)(b > 255 ? 255 : b),
                c.a);
        }
    }
}
