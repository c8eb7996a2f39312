using System.Collections.Generic;

namespace InternetCafeIdle
{
    // 256 colours and one colormap row per shade level. Index 255 is the colour key.
    public sealed class Shooter98Palette
    {
        /// <summary>
        /// The entry for (level, colour) is at level * 256 + colour.
        /// </summary>
        public readonly byte[] Colormap; // Levels x 256, row = shade index
        public readonly int Levels;
        public readonly int Count;
        public readonly uint[] Rgb = new uint[256];

        internal Shooter98Palette(int levels, int count)
        {
            Levels = levels;
            Count = count;
            Colormap = new byte[levels * 256];
        }

        public int MaxLevel { get { return Levels - 1; } }

        public byte Shade(byte index, int level)
        {
            // Out-of-range levels clamp to the darkest or brightest row.
            return Colormap[(Shooter98Util.Clamp(level, 0, Levels - 1) << 8) | index];
        }
    }

    // Builds a palette from authored ramps and loose colours. Each ramp goes brightest->darkest at consecutive
    // indices start..start+length-1, and lower shade levels move along the ramp towards its darkest entry.
    public sealed class Shooter98PaletteBuilder
    {
        readonly List<uint> colors = new List<uint>();
        readonly List<int> rampStart = new List<int>();
        readonly List<int> rampLength = new List<int>();
        readonly List<int> rampOf = new List<int>();
        readonly List<bool> fullbright = new List<bool>();

        public int Count { get { return colors.Count; } }

        public IReadOnlyList<uint> Colors { get { return colors; } }

        // Returns the index of the first entry in the ramp, for authoring materials that point at it.
        public int AddRamp(params uint[] brightToDark)
        {
            if (brightToDark == null || brightToDark.Length == 0)
                throw new System.ArgumentException("Shooter98PaletteBuilder.AddRamp: empty ramp");
            int start = colors.Count, id = rampStart.Count;
            rampStart.Add(start);
            rampLength.Add(brightToDark.Length);
            for (int i = 0; i < brightToDark.Length; i++)
                Add(brightToDark[i], id, false);
            return start;
        }

        // A colour every shade level leaves as it is. Returns its index.
        public int AddFullbright(uint rgb)
        {
            return Add(rgb, -1, true);
        }

        public int AddColor(uint rgb)
        {
            return Add(rgb, -1, false);
        }

        int Add(uint rgb, int ramp, bool bright)
        {
            // 255 is the colour key (see Shooter98Palette), so at most 255 entries.
            if (colors.Count >= 255)
                throw new System.InvalidOperationException("Shooter98PaletteBuilder: more than 255 colours (255 is the colour key)");
            // Only the low 24 bits (RGB) are kept.
            colors.Add(rgb & 0xFFFFFF);
            rampOf.Add(ramp);
            fullbright.Add(bright);
            return colors.Count - 1;
        }

        // `levels` is the number of shade steps, from the darkest at 0 to full brightness at levels-1.
        public Shooter98Palette Build(int levels)
        {
            // With at least two levels, max is above zero for the division in the ramp step.
            if (levels < 2 || levels > 32)
                throw new System.ArgumentException("Shooter98PaletteBuilder.Build: levels must be 2..32");
            var palette = new Shooter98Palette(levels, colors.Count);
            for (int i = 0; i < colors.Count; i++)
                palette.Rgb[i] = colors[i];
            // Indices between the last added colour and 254 keep Rgb 0.
            palette.Rgb[255] = 0xFF00FF;

            int max = levels - 1;
            for (int level = 0; level < levels; level++)
            {
                int row = level << 8;
                // Every row starts as identity, so fullbright colours, unused slots and the key
                // 255 map to themselves at every level.
                for (int i = 0; i < 256; i++) palette.Colormap[row | i] = (byte)i;

                for (int i = 0; i < colors.Count; i++)
                {
                    if (fullbright[i] || level == max) continue; // the top level keeps every colour as it is
                    int ramp = rampOf[i];
                    if (ramp < 0)
                    {
                        // Loose colour: scale towards black and take the nearest non-fullbright entry.
                        double k = (level + 1.0) / levels;
                        uint c = colors[i];
                        // Example with 4 levels: level 0 scales by 0.25 and level 2 by 0.75. Level
                        // 3 is skipped above, so the colour never scales all the way to black.
                        palette.Colormap[row | i] = (byte)Nearest(
                            (int)((c >> 16 & 0xFF) * k), (int)((c >> 8 & 0xFF) * k), (int)((c & 0xFF) * k));
                        continue;
                    }

                    // Ramp colour: at level 0 the ramp's darkest entry, moving back towards the colour itself
                    // as the level rises.
                    int start = rampStart[ramp], length = rampLength[ramp], pos = i - start;
                    // Example: ramp of 5, pos 1, 4 levels (max 3) gives level 0 -> 4 (darkest),
                    // level 1 -> 3, level 2 -> 2. Math.Round sends halves to even, so 2.5 becomes
                    // 2.
                    int target = pos + (int)System.Math.Round((length - 1 - pos) * (double)(max - level) / max);
                    // The clamp keeps the result inside this ramp.
                    palette.Colormap[row | i] = (byte)(start + Shooter98Util.Clamp(target, 0, length - 1));
                }
            }
            return palette;
        }

        int Nearest(int r, int g, int b)
        {
            // If every colour is fullbright, index 0 is returned. Ties go to the lowest index.
            int best = 0, bestDist = int.MaxValue;
            for (int i = 0; i < colors.Count; i++)
            {
                if (fullbright[i]) continue;
                uint c = colors[i];
                int dr = (int)(c >> 16 & 0xFF) - r, dg = (int)(c >> 8 & 0xFF) - g, db = (int)(c & 0xFF) - b;
                // Squared distance weighted 3:4:2, so green differences count most.
                int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }
    }
}
