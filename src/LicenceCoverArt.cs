using UnityEngine;

namespace InternetCafeIdle
{
    // Per-game cover art: a text pixel grid -- each pixel one or two glyphs of
    // Alphabet naming a palette index -- baked into source, so no image asset ships
    // to fail at runtime.
    public sealed class LicenceCoverArt
    {
        // The digits of a palette index: 0-9, A-Z, a-z, then '#' and '$'.
        public const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz#$";

        // Fixed slots every cover shares: index 0 is transparent, index 1 the frame.
        public const int ClearIndex = 0, FrameIndex = 1;

        public int Width { get; private set; }
        public int Height { get; private set; }

        // The artwork rectangle inside the frame.
        public int ArtX { get; private set; }
        public int ArtY { get; private set; }
        public int ArtWidth { get; private set; }
        public int ArtHeight { get; private set; }

        public int BorderIndex { get; private set; }
        public int DominantIndex { get; private set; }

        /// <summary>
        /// BorderIndex and DominantIndex must lie below PaletteCount, or these getters throw.
        /// </summary>
        public Color32 BorderColor { get { return palette[BorderIndex]; } }
        public Color32 DominantColor { get { return palette[DominantIndex]; } }
        public Color32 FrameColor { get { return palette[FrameIndex]; } }
        public int PaletteCount { get { return palette.Length; } }

        // argb is the palette as ARGB words; digits is how many glyphs of each row
        // make up one pixel (1 or 2).
        public LicenceCoverArt(int width, int height, int artX, int artY, int artWidth, int artHeight,
            int borderIndex, int dominantIndex, int digits, uint[] argb, string[] rows)
        {
            Width = width;
            Height = height;
            ArtX = artX;
            ArtY = artY;
            ArtWidth = artWidth;
            ArtHeight = artHeight;
            BorderIndex = borderIndex;
            DominantIndex = dominantIndex;

            palette = new Color32[argb.Length];
            for (int i = 0; i < argb.Length; i++)
            {
                uint c = argb[i];
                // The word splits as alpha in the top byte, then red, green, blue. For example,
                // 0x80FF2010 gives r=0xFF, g=0x20, b=0x10, a=0x80.
                palette[i] = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24));
            }

            // Two glyphs reach 63 x 64 + 63 = 4095, which fits a ushort.
            pixels = new ushort[width * height];
            for (int y = 0; y < height; y++)
            {
                // rows needs at least height entries, each at least digits x width long, or
                // construction throws.
                string row = rows[y];
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = (ushort)(digits == 1
                        ? Alphabet.IndexOf(row[x])
                        : Alphabet.IndexOf(row[2 * x]) * Alphabet.Length + Alphabet.IndexOf(row[2 * x + 1]));
            }
        }

        public Color32 PaletteColor(int index) { return palette[index]; }
        public int IndexAt(int x, int y) { return pixels[y * Width + x]; }

        // The whole cover at (x,y), frame and all, clipped to the buffer.
        public void Blit(Color32[] buffer, int width, int height, int x, int y, int scale, bool withFrame)
        {
            // Without the frame only the art rectangle is drawn, and frame-index pixels inside it
            // are skipped as well.
            if (withFrame) Draw(buffer, null, null, width, height, x, y, scale, 0, 0, Width, Height, true);
            else Draw(buffer, null, null, width, height, x, y, scale, ArtX, ArtY, ArtWidth, ArtHeight, false);
        }

        // A named rectangle of the artwork, for shaping the cover to its window: the
        // source is the picture's own pixels, never a stretch of them.
        public void BlitRegion(Color32[] buffer, int width, int height, int x, int y, int scale,
            int artX, int artY, int artWidth, int artHeight)
        {
            // Region coordinates are relative to the art rectangle but clipped only to the whole
            // picture, not to that rectangle.
            Draw(buffer, null, null, width, height, x, y, scale, ArtX + artX, ArtY + artY, artWidth, artHeight, false);
        }

        // An indexed framebuffer wants palette indices, not colours: remap comes
        // from BuildRemap.
        public void Blit(byte[] buffer, int width, int height, int x, int y, int scale, bool withFrame, byte[] remap)
        {
            if (withFrame) Draw(null, buffer, remap, width, height, x, y, scale, 0, 0, Width, Height, true);
            else Draw(null, buffer, remap, width, height, x, y, scale, ArtX, ArtY, ArtWidth, ArtHeight, false);
        }

        public void BlitRegion(byte[] buffer, int width, int height, int x, int y, int scale,
            int artX, int artY, int artWidth, int artHeight, byte[] remap)
        {
            Draw(null, buffer, remap, width, height, x, y, scale, ArtX + artX, ArtY + artY, artWidth, artHeight, false);
        }

        /// <summary>
        /// One entry per palette index, so nearest runs once per colour, transparent and frame
        /// slots included.
        /// </summary>
        public byte[] BuildRemap(System.Func<Color32, byte> nearest)
        {
            byte[] remap = new byte[palette.Length];
            for (int i = 0; i < palette.Length; i++) remap[i] = nearest(palette[i]);
            return remap;
        }

        private void Draw(Color32[] colour, byte[] indexed, byte[] remap,
            int width, int height, int x, int y, int scale,
            int srcX, int srcY, int srcW, int srcH, bool withFrame)
        {
            // A scale below 1 draws at 1.
            if (scale < 1) scale = 1;
            // Negative source offsets move the destination so the source stays inside the picture.
            if (srcX < 0) { x -= srcX * scale; srcW += srcX; srcX = 0; }
            if (srcY < 0) { y -= srcY * scale; srcH += srcY; srcY = 0; }
            srcW = Mathf.Min(srcW, Width - srcX);
            srcH = Mathf.Min(srcH, Height - srcY);
            if (srcW <= 0 || srcH <= 0) return;
            int x0 = Mathf.Max(x, 0), y0 = Mathf.Max(y, 0);
            // The end is clipped to the buffer in destination pixels; the start was clipped to 0
            // above.
            int x1 = Mathf.Min(x + srcW * scale, width), y1 = Mathf.Min(y + srcH * scale, height);
            for (int py = y0; py < y1; py++)
            {
                // Integer division repeats each source row scale times; at scale 3, destination
                // rows y to y+2 all read source row srcY.
                int sy = (srcY + (py - y) / scale) * Width;
                int destRow = py * width;
                for (int px = x0; px < x1; px++)
                {
                    int index = pixels[sy + srcX + (px - x) / scale];
                    // Transparent pixels leave the buffer untouched, so whatever lies below shows
                    // through.
                    if (index == ClearIndex) continue;
                    if (index == FrameIndex && !withFrame) continue;
                    // The colour buffer wins when given; otherwise the indexed buffer is written
                    // through remap, which must cover every index the picture uses.
                    if (colour != null) colour[destRow + px] = palette[index];
                    else indexed[destRow + px] = remap[index];
                }
            }
        }

        private readonly Color32[] palette;
        private readonly ushort[] pixels;
    }
}
