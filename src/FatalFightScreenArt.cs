using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The menu screens' own art: the logo, marks and small sprites, the panels, frames, gate
    /// posts and beams they are drawn on, the dimming wash, and the label sizes the view's text
    /// uses. Plain blocks and bevels in the game's palette.
    /// </summary>
    public static class FatalFightScreenArt
    {
        public static readonly Color32 PlayerMark = FatalFightPalette.Rgb(232, 200, 40);
        public static readonly Color32 PlayerMarkDim = FatalFightPalette.Rgb(128, 104, 20);
        public static readonly Color32 CpuMark = FatalFightPalette.Blood;
        public static readonly Color32 CpuMarkDim = FatalFightPalette.Rgb(112, 8, 8);
        public static readonly Color32 SelectBar = FatalFightPalette.ForestMid;
        public static readonly Color32 GateJoint = FatalFightPalette.Rgb(60, 20, 14);
        public static readonly Color32 GateLit = FatalFightPalette.Rgb(214, 70, 40);
        public static readonly Color32 GateShade = FatalFightPalette.Rgb(150, 40, 24);
        public static readonly Color32 BevelLight = FatalFightPalette.StoneLight;
        public static readonly Color32 BevelMid = FatalFightPalette.Stone;
        public static readonly Color32 BevelDark = FatalFightPalette.StoneDark;
        public static readonly Color32 BevelDeep = FatalFightPalette.ForestDeep;

        private const string Title = "FATAL FIGHT";

        /// <summary>On for the first 30 of every 60 frames.</summary>
        public static bool BlinkOn(int frames)
        {
            return frames % 60 < 30;
        }

        /// <summary>Washes the rectangle toward <paramref name="colour"/> by level sixteenths.</summary>
        public static void Dim(FatalFightRaster raster, int x, int y, int w, int h, Color32 colour, int level)
        {
            if (level <= 0) return;
            if (level > 16) level = 16;
            int x0 = Mathf.Max(0, x), y0 = Mathf.Max(0, y);
            int x1 = Mathf.Min(raster.Width, x + w), y1 = Mathf.Min(FatalFightRaster.Height, y + h);
            for (int yy = y0; yy < y1; yy++)
            {
                for (int xx = x0; xx < x1; xx++)
                {
                    int i = yy * raster.Width + xx;
                    Color32 c = raster.Color[i];
                    raster.Color[i] = new Color32(
                        (byte)(c.r + (colour.r - c.r) * level / 16),
                        (byte)(c.g + (colour.g - c.g) * level / 16),
                        (byte)(c.b + (colour.b - c.b) * level / 16), c.a);
                }
            }
        }

        /// <summary>A bevelled text panel; returns the rectangle it covers.</summary>
        public static FatalFightRect Panel(FatalFightRaster raster, int x, int y, int w, int h)
        {
            raster.Rect(x - 1, y - 1, w + 2, h + 2, FatalFightPalette.Outline);
            raster.BevelBox(x, y, w, h, FatalFightPalette.ForestDark, FatalFightPalette.ForestLight, FatalFightPalette.ForestDeep);
            return new FatalFightRect(x, y, w, h);
        }

        /// <summary>A 4-pixel frame: light outer ring, mid between, dark inner ring.</summary>
        public static void Frame(FatalFightRaster raster, int x, int y, int w, int h, Color32 light, Color32 mid, Color32 dark)
        {
            raster.Rect(x, y, w, h, light);
            raster.Rect(x + 1, y + 1, w - 2, h - 2, mid);
            raster.Rect(x + 2, y + 2, w - 4, h - 4, mid);
            raster.Rect(x + 3, y + 3, w - 6, h - 6, dark);
        }

        /// <summary>A lacquered post: shaded body, lit left edge, joints every 24 rows.</summary>
        public static void GatePost(FatalFightRaster raster, int x, int y, int w, int h)
        {
            raster.FillRect(x, y, w, h, GateShade);
            raster.VLine(x, y, h, GateLit);
            raster.VLine(x + w - 1, y, h, GateJoint);
            for (int j = y + 24; j < y + h; j += 24) raster.HLine(x, j, w, GateJoint);
        }

        /// <summary>The gate's lintel across the top of a poster; returns the text area under it.</summary>
        public static FatalFightRect Torii(FatalFightRaster raster, int x, int y, int w)
        {
            raster.FillRect(x - 6, y, w + 12, 6, GateShade);
            raster.HLine(x - 6, y, w + 12, GateLit);
            raster.HLine(x - 6, y + 5, w + 12, GateJoint);
            raster.FillRect(x, y + 10, w, 4, GateShade);
            raster.HLine(x, y + 13, w, GateJoint);
            return new FatalFightRect(x, y + 16, w, 18);
        }

        /// <summary>The wooden floor beam the versus card's fighters stand on.</summary>
        public static void Beam(FatalFightRaster raster, int x, int y, int w, int h)
        {
            raster.FillRect(x, y, w, h, FatalFightPalette.ForestDark);
            raster.HLine(x, y, w, FatalFightPalette.Leaf);
            raster.HLine(x, y + h - 1, w, BevelDeep);
        }

        /// <summary>The game's name in the block font, centred on <paramref name="centreX"/>.</summary>
        public static void DrawWordmark(FatalFightRaster raster, int centreX, int y, int scale)
        {
            FatalFightHud.DrawText(raster, Title, centreX - FatalFightHud.Measure(Title, scale) / 2, y, scale);
        }

        /// <summary>The "FF" logo, two blocky letters at the given scale.</summary>
        public static FatalFightTexture BuildFF(int scale)
        {
            return Scaled(new[]
            {
                "kkkkkk.kkkkkk",
                "kbbbbk.kbbbbk",
                "kbkkkk.kbkkkk",
                "kbbbk..kbbbk.",
                "kbkk...kbkk..",
                "kbk....kbk...",
                "kkk....kkk...",
            }, "kb", new[] { FatalFightPalette.Outline, FatalFightPalette.Blood }, 4 * scale);
        }

        /// <summary>The publisher's mark on the boot screen, 30 pixels wide.</summary>
        public static FatalFightTexture BuildPublisherMark()
        {
            return Scaled(new[]
            {
                "..sssssssssss..",
                ".sllllllllllls.",
                "slls.......slls",
                "sls..sssss..sls",
                "sls..slllls.sls",
                "slls.......slls",
                ".sllllllllllls.",
                "..sssssssssss..",
            }, "sl", new[] { FatalFightPalette.StoneDark, FatalFightPalette.StoneWhite }, 2);
        }

        /// <summary>A side's pennant hanging from its gate post.</summary>
        public static FatalFightTexture BuildPennant(Color32 colour, Color32 dim)
        {
            return FatalFightTexture.FromRows(new[]
            {
                "cccccccc",
                "cccccccd",
                "ccccccd.",
                "cccccd..",
                "ccccd...",
                "cccd....",
                "ccd.....",
                "cd......",
            }, "cd", new[] { colour, dim }, false);
        }

        /// <summary>The arrow either side of a selected menu row, pointing right.</summary>
        public static FatalFightTexture BuildNotch()
        {
            return FatalFightTexture.FromRows(new[]
            {
                "o....",
                "oLo..",
                "oLLLo",
                "oLo..",
                "o....",
            }, "oL", new[] { FatalFightPalette.Outline, FatalFightPalette.LetterPale }, false);
        }

        /// <summary>The seal stamped on the player's picked portrait.</summary>
        public static FatalFightTexture BuildSeal()
        {
            return FatalFightTexture.FromRows(new[]
            {
                ".rrrrr.",
                "rrwrwrr",
                "rwrrrwr",
                "rrrwrrr",
                "rwrrrwr",
                "rrwrwrr",
                ".rrrrr.",
            }, "rw", new[] { FatalFightPalette.Blood, FatalFightPalette.StoneWhite }, false);
        }

        /// <summary>The question mark on a portrait not yet chosen.</summary>
        public static FatalFightTexture BuildQuestion()
        {
            return Scaled(new[]
            {
                ".www.",
                "w...w",
                "....w",
                "..ww.",
                "..w..",
                ".....",
                "..w..",
            }, "w", new[] { FatalFightPalette.StoneLight }, 3);
        }

        /// <summary>Cap height of a label style, in screen pixels.</summary>
        public static int LabelSize(FatalFightLabelStyle style)
        {
            switch (style)
            {
                case FatalFightLabelStyle.Title: return 24;
                case FatalFightLabelStyle.Big: return 18;
                case FatalFightLabelStyle.Heading: return 14;
                case FatalFightLabelStyle.Small:
                case FatalFightLabelStyle.Hint: return 8;
                default: return 10;
            }
        }

        /// <summary>Line pitch of a label style: its size and a gap.</summary>
        public static int LabelLineHeight(FatalFightLabelStyle style)
        {
            return LabelSize(style) + 3;
        }

        /// <summary>Titles, big lines and headings use the display font; the rest the body font.</summary>
        public static bool LabelUsesDisplayFont(FatalFightLabelStyle style)
        {
            return style == FatalFightLabelStyle.Title || style == FatalFightLabelStyle.Big || style == FatalFightLabelStyle.Heading;
        }

        private static FatalFightTexture Scaled(string[] rows, string keys, Color32[] palette, int scale)
        {
            FatalFightTexture small = FatalFightTexture.FromRows(rows, keys, palette, false);
            var big = new FatalFightTexture(small.Width * scale, small.Height * scale, false);
            for (int y = 0; y < big.Height; y++)
            {
                for (int x = 0; x < big.Width; x++) big.Set(x, y, small.Get(x / scale, y / scale));
            }
            return big;
        }
    }
}
