using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The level's palette: stone/wood/blood/bone/iron/purple ramps with eight light steps each,
    /// fullbright colours for sigils, embers, lamps and gold, and the licence cover.
    /// </summary>
    public sealed class FlawPalette
    {
        public const int LightLevels = 8;

        public readonly Shooter98Palette Palette;
        public readonly Shooter98TitleCover Cover;
        public readonly int Stone, Wood, Blood, Bone, Iron, Purple;
        /// <summary>sigil red and ember: fullbrights</summary>
        public readonly byte SigilRed, Ember;
        /// <summary>oil-lamp gradient (torch glass, flame edge, flame core) and gold</summary>
        public readonly byte Torch, Flame, FlameCore, Gold;

        FlawPalette()
        {
            var b = new Shooter98PaletteBuilder();
            // Brightest first, so light level 0 is the brightest step.
            Stone = b.AddRamp(new uint[] {0x8C7C94, 0x76687E, 0x625668, 0x4E4454, 0x3C3442, 0x2C2632, 0x1E1A22, 0x100E12});
            Wood = b.AddRamp(new uint[] {0x9C6A3C, 0x845830, 0x6C4826, 0x56381E, 0x422A16, 0x301E10, 0x20140A, 0x120B06});
            Blood = b.AddRamp(new uint[] {0xB0282C, 0x962024, 0x7C1A1E, 0x641418, 0x4C1012, 0x380C0E, 0x260808, 0x160404});
            Bone = b.AddRamp(new uint[] {0xD8CCA8, 0xBCB08C, 0xA09474, 0x847A5E, 0x6A604A, 0x504838, 0x383228, 0x201C16});
            Iron = b.AddRamp(new uint[] {0x6C7078, 0x585C64, 0x464A52, 0x363A40, 0x282B30, 0x1C1E22, 0x121316, 0x08090A});
            Purple = b.AddRamp(new uint[] {0x5A3466, 0x4A2A54, 0x3C2244, 0x301A36, 0x24142A, 0x1A0E1E, 0x100912, 0x080408});

            // The byte cast requires the index to fit 0..255.
            SigilRed = (byte)b.AddFullbright(0xE03028);
            Ember = (byte)b.AddFullbright(0xC83018);
            Torch = (byte)b.AddFullbright(0xF0C050);
            Flame = (byte)b.AddFullbright(0xE08020);
            FlameCore = (byte)b.AddFullbright(0xFFF0B0);
            Gold = (byte)b.AddFullbright(0xE0B030);

            Cover = Shooter98TitleCover.AddTo(b, LicenceCover_Flaw.Art);
            // Build runs last, after every ramp, fullbright and cover colour has been added.
            Palette = b.Build(LightLevels);
        }

        public static FlawPalette Create()
        {
            return new FlawPalette();
        }

        /// <summary>Stone variant at a given light (0 brightest, 7 darkest).</summary>
        public byte St(int k) { return (byte)(Stone + k); }
        /// <summary>
        /// k is not clamped. Values outside 0..7 run into a neighbouring palette entry.
        /// </summary>
        public byte Wd(int k) { return (byte)(Wood + k); }
        public byte Bl(int k) { return (byte)(Blood + k); }
        public byte Bn(int k) { return (byte)(Bone + k); }
        public byte Ir(int k) { return (byte)(Iron + k); }
        public byte Pu(int k) { return (byte)(Purple + k); }

        public Shooter98PixelLegend Legend()
        {
            // Each ramp takes eight consecutive letters: 'a'..'h' stone, 'i'..'p' wood, 'q'..'x'
            // blood, 'A'..'H' bone, 'I'..'P' iron, 'Q'..'X' purple. For example, 'c' is Stone + 2.
            var L = new Shooter98PixelLegend().MapClear('.');
            for (int i = 0; i < LightLevels; i++)
            {
                L.Map((char)('a' + i), Stone + i);
                L.Map((char)('i' + i), Wood + i);
                L.Map((char)('q' + i), Blood + i);
                L.Map((char)('A' + i), Bone + i);
                L.Map((char)('I' + i), Iron + i);
                L.Map((char)('Q' + i), Purple + i);
            }
            L.Map('Y', SigilRed);
            L.Map('Z', Ember);
            L.Map('1', Torch).Map('2', Flame).Map('3', FlameCore).Map('4', Gold);
            return L;
        }

        public Shooter98Texture Tex(string[] rows)
        {
            return Shooter98Texture.FromRows(rows, Legend());
        }

        /// <summary>Shifts a ramp colour darker by whole steps, staying inside its ramp.</summary>
        public byte Darker(byte index, int steps)
        {
            int[] ramps = {Stone, Wood, Blood, Bone, Iron, Purple};
            for (int r = 0; r < ramps.Length; r++)
                if (index >= ramps[r] && index < ramps[r] + LightLevels)
                    return (byte)Math.Min(ramps[r] + 7, index + steps);
            return index;
        }

        /// <summary>The other direction: shifts a ramp colour lighter, staying inside its ramp.</summary>
        public byte Lighter(byte index, int steps)
        {
            int[] ramps = {Stone, Wood, Blood, Bone, Iron, Purple};
            for (int r = 0; r < ramps.Length; r++)
                if (index >= ramps[r] && index < ramps[r] + LightLevels)
                    return (byte)Math.Max(ramps[r], index - steps);
            return index;
        }

        /// <summary>Pads or crops every row to a fixed width (padding with '.', the clear pixel)</summary>
        public static string[] Fit(string[] rows, int width)
        {
            var o = new string[rows.Length];
            for (int r = 0; r < rows.Length; r++)
            {
                string S = rows[r];
                // With width 4, "ab" becomes "ab.." and "abcdef" becomes "abcd".
                o[r] = S.Length >= width ? S.Substring(0, width) : S.PadRight(width, '.');
            }
            return o;
        }

        /// <summary>Distinct opaque colours in a texture</summary>
        public static int ColourCount(Shooter98Texture t)
        {
            // 256 slots cover every byte texel value.
            var seen = new bool[256];
            int n = 0;
            for (int i = 0; i < t.Texels.Length; i++)
            {
                byte C = t.Texels[i];
                // Texel 255 is skipped as the non-opaque value. Repeats count once.
                if (C == 255 || seen[C]) continue;
                seen[C] = true;
                n++;
            }
            return n;
        }
    }
}
