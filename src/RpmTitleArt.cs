using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The title art: the dusk ground every menu screen stands on, the block logo on the shared
    /// 47 by 14 cell grid, and the title picture with the turning car above the logo.
    /// </summary>
    public static class RpmTitleArt
    {
        // The logo's cells, one string per row, '#' for a lit cell and '=' for a speed stripe.
        static readonly string[] Logo =
        {
            "...............................................",
            ".##########.....##########.....###.......###...",
            ".###....###.....###....###.....####.....####...",
            ".###....###.....###....###.....#####...#####...",
            ".###....###.....###....###.....###.##.##.###...",
            ".##########.....##########.....###..###..###...",
            ".#######........###............###.......###...",
            ".###..###.......###............###.......###...",
            ".###...###......###............###.......###...",
            ".###....###.....###............###.......###...",
            ".###.....###....###............###.......###...",
            "...............................................",
            "=======================================........",
            "...............................................",
        };

        /// <summary>The sky from the top down to the floor line, banded as the sky of the race.</summary>
        public static void DrawGround(Dunk98Raster r)
        {
            int w = r.Width;
            Color32[] bands =
            {
                RpmPalette.SkyTop, RpmPalette.SkyHigh, RpmPalette.SkyMid,
                RpmPalette.SkyLow, RpmPalette.SkyGlow, RpmPalette.SkyRim,
            };
            const int floor = 196;
            int band = floor / bands.Length;
            for (int i = 0; i < bands.Length; i++)
            {
                r.FillRect(0, i * band, w, band, bands[i]);
                // Each band dithers into the next over its last rows.
                if (i + 1 < bands.Length) RpmUiDraw.DitherRect(r, 0, i * band + band - 8, w, 8, bands[i + 1], 8);
            }
            r.FillRect(0, bands.Length * band, w, floor - bands.Length * band, RpmPalette.SkyRim);
        }

        /// <summary>The logo with its top-left at (x, y), each cell `cell` pixels square, with a drop shadow.</summary>
        public static void DrawLogo(Dunk98Raster r, int x, int y, int cell)
        {
            int shadow = System.Math.Max(1, cell / 2);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int row = 0; row < RpmUiLayout.LogoCellsH; row++)
                {
                    string line = Logo[row];
                    for (int col = 0; col < RpmUiLayout.LogoCellsW; col++)
                    {
                        char c = line[col];
                        if (c == '.') continue;
                        int px = x + col * cell, py = y + row * cell;
                        if (pass == 0)
                            r.FillRect(px + shadow, py + shadow, cell, cell, RpmUiColors.Black);
                        else
                            r.FillRect(px, py, cell, cell, c == '=' ? RpmUiColors.HeroLight
                                : row < 6 ? RpmUiColors.Ice : RpmUiColors.IceBlue);
                    }
                }
            }
        }

        /// <summary>The whole title picture: ground, floor, the car turning above the logo.</summary>
        public static void Draw(Dunk98Raster r, int frame)
        {
            int w = r.Width;
            DrawGround(r);
            r.FillRect(0, 196, w, RpmUiLayout.Height - 196, RpmUiColors.TealDark);
            r.FillRect(0, 196, w, 1, RpmUiColors.IceBlue);
            RpmUiLayout.TitleCar(w, out int cx, out int cy);
            RpmUiDraw.Ellipse(r, cx, cy + 40, 60, 8, RpmUiColors.Black);
            // The car preview draws at the raster's centre; the title car turns 90 degrees a second.
            RpmCarArt.DrawPreview(r, 0, 0, (160f + frame * 1.5f) % 360f, 14f, 9f, 30f, false);
            RpmUiRect logo = RpmUiLayout.TitleLogo(w);
            DrawLogo(r, logo.X, logo.Y, RpmUiLayout.TitleLogoCell);
        }
    }
}
