/*
 * Builds small RGBA pixel grids from text-row art, mapping each character through a key string to
 * a palette colour, with unknown or missing characters becoming transparent. Pixels are stored
 * row-major in one flat array, and HasKey records whether any transparent pixel was written.
 * FromRowsPerPalette repeats the same rows once per palette to make recoloured frames.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using Random = UnityEngine.Random;

namespace InternetCafeIdle
{
    /// <summary>Bitmap tile built from text rows and a colour palette.</summary>
    public sealed class FatalFightTexture
    {
        public readonly int Width;
        public readonly int Height;
        /// <summary>
        /// Shift is log2 of width rounded up (width 16 gives 4), so y &lt;&lt; Shift equals y *
        /// Width when width is a power of two.
        /// </summary>
        public readonly int Shift;
        public readonly int MaskU;
        public readonly int MaskV;
        public readonly Color32[] Pixels;
        public bool HasKey;

        public FatalFightTexture(int width, int height, bool pow2 = true)
        {
            if (pow2 && (!IsPow2(width) || !IsPow2(height)))
                throw new ArgumentException("FatalFightTexture sizes must be powers of two: " + width + "x" + height);
            Width = width;
            Height = height;
            // The masks wrap coordinates correctly only for power-of-two sizes.
            MaskU = width - 1;
            MaskV = height - 1;
            int shift = 0;
            while ((1 << shift) < width) shift++;
            Shift = shift;
            Pixels = new Color32[width * height];
        }

        private static bool IsPow2(int v) { return v > 0 && (v & (v - 1)) == 0; }

        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        public void Fill(Color32 c)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = c;
            // Fill resets HasKey from the fill colour alone; later Set calls can only turn it on.
            HasKey = c.a == 0;
        }

        public void Set(int x, int y, Color32 c)
        {
            // Out-of-range writes are dropped silently, but Get has no such check.
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            Pixels[y * Width + x] = c;
            if (c.a == 0) HasKey = true;
        }

        public Color32 Get(int x, int y) { return Pixels[y * Width + x]; }

        public static FatalFightTexture FromRows(string[] rows, string keys, Color32[] palette, bool pow2 = true)
        {
            int h = rows.Length;
            // Width comes from the first row, so shorter rows are padded with Clear and longer
            // ones are cut.
            int w = rows[0].Length;
            var tex = new FatalFightTexture(w, h, pow2);
            for (int y = 0; y < h; y++)
            {
                string row = rows[y];
                for (int x = 0; x < w; x++)
                {
                    // The key's position picks the palette entry, so the palette needs an entry
                    // for every key position that is used.
                    int idx = (x < row.Length) ? keys.IndexOf(row[x]) : -1;
                    tex.Set(x, y, idx >= 0 ? palette[idx] : Clear);
                }
            }
            return tex;
        }

        public static FatalFightTexture[] FromRowsPerPalette(string[] rows, string keys, Color32[][] palettes, bool pow2 = true)
        {
            var frames = new FatalFightTexture[palettes.Length];
            for (int i = 0; i < palettes.Length; i++) frames[i] = FromRows(rows, keys, palettes[i], pow2);
            return frames;
        }
    }
}
