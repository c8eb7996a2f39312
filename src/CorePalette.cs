/*
 * Builds one indexed palette with a single builder: machine art first, then shaded ramps for
 * brick, concrete, asphalt, paint, smoke and plum, single fullbright entries for fire, sky and
 * HUD, and the title cover, before Build finishes it with LightLevels. Each field keeps the index
 * the builder returned. Legend, Tex and Darker use those start indices to turn authoring
 * characters into palette indices or to step along a ramp. Static helpers shape row strings before
 * texturing and count the colours a texture uses.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle {
    public sealed class CorePalette {
        /// <summary>
        /// Passed to Build, and also the number of characters Legend maps for each eight-step ramp.
        /// </summary>
        public const int LightLevels = 8;

        /// <summary>
        /// Created on the same builder before any ramp here; Gunmetal, Rust, Soot, Red and Amber
        /// below return values taken from it.
        /// </summary>
        public readonly CoreMachineArt Machines;

        public readonly Shooter98Palette Palette;
        public readonly Shooter98TitleCover Cover;

        /// <summary>
        /// Each ramp field is the palette index of the ramp's first entry, and step k is that index
        /// plus k.
        /// </summary>
        public readonly int Brick;
        public readonly int Concrete;
        public readonly int Asphalt;
        public readonly int Paint;
        public readonly int Smoke;
        public int Gunmetal { get { return Machines.Gunmetal; } }
        public int Rust { get { return Machines.RustRamp; } }
        public int Soot { get { return Machines.Soot; } }
        public int Red { get { return Machines.Red; } }
        public int Amber { get { return Machines.Amber; } }
        public readonly int Plum;

        /// <summary>
        /// Holds six entries, in the order of the fire list in the constructor; CoreTitle picks
        /// Fire[h - 1] for heat h.
        /// </summary>
        public readonly byte[] Fire = new byte[6];

        public readonly byte SkyNight;
        public readonly byte SkyCloud;
        public readonly byte SkyAsh;
        public readonly byte SkyBand1;
        public readonly byte SkyBand2;
        public readonly byte SkyBand3;
        public readonly byte SkyBand4;
        public readonly byte Skyline;

        // Interface colours are full-bright so the HUD stays legible in the dark.
        public readonly byte HudShadow;
        public readonly byte HudDark;
        public readonly byte HudMid;
        public readonly byte HudLight;
        public readonly byte HudAmber;
        public readonly byte HudAmberDim;
        public readonly byte Black;
        public readonly byte HudText;
        public readonly byte HudTextDim;

        /// <summary>
        /// Only reachable through Create. The order of builder calls fixes every index, and Build
        /// comes last so the cover art's colours are included.
        /// </summary>
        private CorePalette() {
            Shooter98PaletteBuilder b = new Shooter98PaletteBuilder();
            Machines = CoreMachineArt.Create(b);

            Brick     = b.AddRamp(new uint[] { 0x9A5038, 0x84432F, 0x703827, 0x5C2E20, 0x4A2419, 0x381B13, 0x26110C, 0x140806 });
            Concrete  = b.AddRamp(new uint[] { 0x948A7E, 0x7E756A, 0x6A6158, 0x575049, 0x463F3A, 0x35302C, 0x24201E, 0x141210 });
            Asphalt   = b.AddRamp(new uint[] { 0x5E5652, 0x4E4744, 0x3E3836, 0x2F2A29, 0x201D1C, 0x0E0D0D });
            Paint     = b.AddRamp(new uint[] { 0xB49C52, 0x8E7A40, 0x6A5A30, 0x40361E });
            Smoke     = b.AddRamp(new uint[] { 0x5E5452, 0x48403F, 0x36302F, 0x242020 });

            uint[] fire = { 0x781208, 0xC0280C, 0xE85E18, 0xF89A28, 0xFCD050, 0xFFF4C8 };
            for (int i = 0; i < fire.Length; i++) {
                Fire[i] = (byte)b.AddFullbright(fire[i]);
            }

            SkyNight  = (byte)b.AddFullbright(0x0C0708);
            SkyCloud  = (byte)b.AddFullbright(0x1C0E0E);
            SkyAsh    = (byte)b.AddFullbright(0x2E1210);
            SkyBand1  = (byte)b.AddFullbright(0x4C1610);
            SkyBand2  = (byte)b.AddFullbright(0x742012);
            SkyBand3  = (byte)b.AddFullbright(0x9E3216);
            SkyBand4  = (byte)b.AddFullbright(0xC4501C);
            Skyline   = (byte)b.AddFullbright(0x070405);

            HudShadow   = (byte)b.AddFullbright(0x140404);
            HudDark     = (byte)b.AddFullbright(0x2E0A08);
            HudMid      = (byte)b.AddFullbright(0x52140E);
            HudLight    = (byte)b.AddFullbright(0x822818);
            HudAmber    = (byte)b.AddFullbright(0xF4A832);
            HudAmberDim = (byte)b.AddFullbright(0x8C5418);
            Black       = (byte)b.AddFullbright(0x000000);

            Plum     = b.AddRamp(new uint[] { 0x8C6F7E, 0x76596A, 0x614757, 0x4E3746, 0x3D2A37, 0x2D1E29, 0x1E131C, 0x110A10 });
            HudText    = (byte)b.AddFullbright(0xE0C49A);
            HudTextDim = (byte)b.AddFullbright(0xB88040);

            Cover = Shooter98TitleCover.AddTo(b, LicenceCover_Core.Art);
            Palette = b.Build(LightLevels);
        }

        public static CorePalette Create() { return new CorePalette(); }

        /// <summary>
        /// Each one-letter helper returns step k of one ramp as a byte, so B(2) is Brick + 2.
        /// </summary>
        public byte B(int k) { return (byte)(Brick + k); }
        public byte C(int k) { return (byte)(Concrete + k); }
        public byte S(int k) { return (byte)(Soot + k); }
        public byte G(int k) { return (byte)(Gunmetal + k); }
        public byte R(int k) { return (byte)(Rust + k); }
        public byte P(int k) { return (byte)(Red + k); }
        public byte A(int k) { return (byte)(Amber + k); }
        public byte Pl(int k) { return (byte)(Plum + k); }

        // Maps each authoring character to a palette index: runs of digits and letters pick steps of the
        // ramps, punctuation picks the paint, fire, smoke and indicator colours. '.' is clear.
        public Shooter98PixelLegend Legend() {
            var l = new Shooter98PixelLegend();
            l.MapClear('.');
            // Eight-step ramps take eight consecutive characters: '1' to '8' Brick, 'a' to 'h'
            // Concrete, 'Q' to 'X' Rust, 'G' to 'N' Gunmetal.
            for (int d = 0; d < LightLevels; d++) {
                l.Map((char)('1' + d), Brick + d);
                l.Map((char)('a' + d), Concrete + d);
                l.Map((char)('Q' + d), Rust + d);
                l.Map((char)('G' + d), Gunmetal + d);
            }
            // Six-step ramps: 'i' to 'n' Asphalt, 'o' to 't' Soot, 'u' to 'z' Amber, 'A' to 'F'
            // Red; none of these ranges overlap those above.
            for (int d = 0; d < 6; d++) {
                l.Map((char)('i' + d), Asphalt + d);
                l.Map((char)('o' + d), Soot + d);
                l.Map((char)('u' + d), Amber + d);
                l.Map((char)('A' + d), Red + d);
            }
            l.Map('%', Paint).Map('&', Paint + 1).Map('$', Paint + 2).Map('@', Paint + 3);
            l.Map('[', Fire[0]).Map('(', Fire[1]).Map('*', Fire[2])
             .Map('+', Fire[3]).Map('^', Fire[4]).Map('~', Fire[5]);
            l.Map(':', Smoke).Map(';', Smoke + 1).Map('=', Smoke + 2).Map('"', Smoke + 3);

            // '0' can serve as an eye colour because the Brick digits start at '1'.
            l.Map('!', Machines.EyeRed).Map('?', Machines.EyeAmber).Map('0', Machines.EyeHot);
            return l;
        }

        public Shooter98Texture Tex(string[] rows) {
            Shooter98PixelLegend l = Legend();
            return Shooter98Texture.FromRows(rows, l);
        }

        public byte Darker(byte index, int steps) {
            // The two arrays pair each ramp's start with its length, in matching order.
            int[] starts = { Brick, Concrete, Asphalt, Paint, Smoke, Gunmetal, Rust, Soot, Red, Amber, Plum };
            int[] spans = { 8, 8, 6, 4, 4, 8, 8, 6, 6, 6, 8 };
            for (int g = 0; g < starts.Length; g++) {
                if (index < starts[g] || index >= starts[g] + spans[g]) continue;
                // Inside a ramp the index moves steps entries toward the ramp's end and stops at
                // its last entry: Darker(Brick + 6, 3) gives Brick + 7. An index in no ramp, such
                // as a fullbright colour, comes back unchanged.
                return (byte)Math.Min(starts[g] + spans[g] - 1, index + steps);
            }
            return index;
        }

        // Pad or truncate every row to exactly width.
        public static string[] Fit(string[] rows, int width) {
            string[] result = new string[rows.Length];
            for (int y = 0; y < rows.Length; y++) {
                string s = rows[y];
                // Padding uses '.', the clear character in Legend: at width 4, "ab" becomes "ab.."
                // and "abcdef" becomes "abcd".
                result[y] = s.Length >= width ? s.Substring(0, width) : s.PadRight(width, '.');
            }
            return result;
        }

        public static string[] MirrorHalf(string[] half, int halfWidth) {
            // Rows are fitted first so each result is exactly 2 * halfWidth wide: "ab" with
            // halfWidth 3 becomes "ab." and then "ab..ba".
            string[] rows = Fit(half, halfWidth);
            for (int y = 0; y < rows.Length; y++) {
                char[] tail = rows[y].ToCharArray();
                Array.Reverse(tail);
                rows[y] = rows[y] + new string(tail);
            }
            return rows;
        }

        public static int ColourCount(Shooter98Texture t) {
            // One flag per byte value. Texels equal to 255 are skipped, and every other value
            // counts once however often it appears.
            bool[] seen = new bool[256];
            int count = 0;
            for (int k = 0; k < t.Texels.Length; k++) {
                byte v = t.Texels[k];
                if (v == 255 || seen[v]) continue;
                seen[v] = true;
                count++;
            }
            return count;
        }
    }
}
