/*
 * Makes opaque colours from integer channels, scales colours by 8.8 fixed-point light factors, and
 * holds named colours for building palettes.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Colour helpers and the shared named colours.
    /// </summary>
    public static class FatalFightPalette
    {
        /// <summary>
        /// Alpha is always 255, and each channel is cast to byte with no range check.
        /// </summary>
        public static Color32 Rgb(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }

        /// <summary>Scales a colour by an 8.8 fixed-point factor, clamping each channel to 255.</summary>
        public static Color32 Shade(Color32 c, int shade)
        {
            // A factor of 256 leaves a channel unchanged. With shade 384, a red of 200 gives 76800
            // >> 8 = 300 and is clamped to 255, while shade 128 gives 100. Alpha is carried over
            // unscaled.
            int r = c.r * shade >> 8, g = c.g * shade >> 8, b = c.b * shade >> 8;
            return new Color32((byte)(r > 255 ? 255 : r), (byte)(g > 255 ? 255 : g), (byte)(b > 255 ? 255 : b), c.a);
        }

        /// <summary>
        /// Each named colour is built once by Rgb and is fully opaque.
        /// </summary>
        public static readonly Color32 ForestLight = Rgb(53, 97, 25);
        public static readonly Color32 ForestMid = Rgb(28, 63, 14);
        public static readonly Color32 ForestDark = Rgb(27, 45, 19);
        public static readonly Color32 ForestDeep = Rgb(23, 29, 20);
        public static readonly Color32 LetterPale = Rgb(198, 226, 85);
        public static readonly Color32 LetterMid = Rgb(165, 203, 58);
        public static readonly Color32 Leaf = Rgb(122, 173, 22);
        public static readonly Color32 StoneWhite = Rgb(234, 234, 234);
        public static readonly Color32 StoneLight = Rgb(221, 221, 221);
        public static readonly Color32 Stone = Rgb(171, 171, 171);
        public static readonly Color32 StoneDark = Rgb(112, 112, 112);
        public static readonly Color32 Outline = Rgb(0, 0, 0);
        public static readonly Color32 Blood = Rgb(210, 3, 3);
        public static readonly Color32 SteelBlue = Rgb(15, 86, 138);
        public static readonly Color32 Navy = Rgb(20, 20, 125);
    }
}
