using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Text for the Shooter98 raster: the same seven-pixel bitmap glyphs as <see cref="Dunk98Font"/>,
    /// stamped as palette indices at an integer scale. Plain writes the face only; Shadow puts the
    /// dark colour one font pixel down and right; Outline rings the glyphs with it; Display adds an
    /// extruded drop below the outline. Only ink is written, so the background shows through.
    /// </summary>
    public static class Shooter98Font
    {
        public const int GlyphHeight = Dunk98Font.GlyphHeight;

        private static readonly Color32 Ink = new Color32(255, 255, 255, 255);
        // The text at scale 1, one entry per font pixel; reused between calls.
        private static Color32[] mask = new Color32[0];

        public static int TextWidth(string text, int scale)
        {
            return Dunk98Font.TextWidth(text, Math.Max(1, scale));
        }

        /// <summary>Width of <see cref="DrawNumber"/>'s output for the same value and padding.</summary>
        public static int NumberWidth(int value, int minDigits, int scale)
        {
            return Dunk98Font.NumberWidth(value, minDigits, Math.Max(1, scale));
        }

        public static void DrawText(byte[] pixels, int width, int height, int x, int y, string text, int scale,
            Shooter98TextStyle style, byte face, byte dark, byte extrude)
        {
            if (string.IsNullOrEmpty(text)) return;
            int s = Math.Max(1, scale);
            int maskWidth = Dunk98Font.TextWidth(text, 1);
            int count = maskWidth * GlyphHeight;
            if (mask.Length < count) mask = new Color32[count];
            else Array.Clear(mask, 0, count);
            Dunk98Font.DrawText(mask, maskWidth, GlyphHeight, 0, 0, text, Ink, 1, 1);

            if (style == Shooter98TextStyle.Display)
            {
                Layer(pixels, width, height, x + s, y + 2 * s, maskWidth, s, extrude);
                Layer(pixels, width, height, x + 2 * s, y + 3 * s, maskWidth, s, extrude);
            }
            if (style == Shooter98TextStyle.Outline || style == Shooter98TextStyle.Display)
            {
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (dx != 0 || dy != 0) Layer(pixels, width, height, x + dx * s, y + dy * s, maskWidth, s, dark);
            }
            else if (style == Shooter98TextStyle.Shadow)
            {
                Layer(pixels, width, height, x + s, y + s, maskWidth, s, dark);
            }
            Layer(pixels, width, height, x, y, maskWidth, s, face);
        }

        /// <summary>A value zero-padded to <paramref name="minDigits"/>; negatives lead with '-'.</summary>
        public static void DrawNumber(byte[] pixels, int width, int height, int x, int y, int value, int minDigits,
            int scale, Shooter98TextStyle style, byte face, byte dark, byte extrude)
        {
            string digits = Math.Abs((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (digits.Length < minDigits) digits = new string('0', minDigits - digits.Length) + digits;
            DrawText(pixels, width, height, x, y, value < 0 ? "-" + digits : digits, scale, style, face, dark, extrude);
        }

        // Every inked font pixel as an s × s block of one colour, clipped to the buffer.
        private static void Layer(byte[] pixels, int width, int height, int x, int y, int maskWidth, int s, byte colour)
        {
            for (int row = 0; row < GlyphHeight; row++)
                for (int col = 0; col < maskWidth; col++)
                {
                    if (mask[row * maskWidth + col].a == 0) continue;
                    for (int py = y + row * s; py < y + row * s + s; py++)
                    {
                        if (py < 0 || py >= height) continue;
                        for (int px = x + col * s; px < x + col * s + s; px++)
                            if (px >= 0 && px < width) pixels[py * width + px] = colour;
                    }
                }
        }
    }
}
