/*
 * Draws into the raster owned by a Dunk98Renderer, one layer at a time: an empty arena scene from
 * one of three camera presets, a flat fill, a checkerboard darkening, the league mark and the
 * logo. Each call overwrites pixels already there, so callers compose a frame by call order, with
 * stamps after the background. Logo first rasterizes the text into a private scratch buffer. Layer
 * and Near then read that buffer to paint a dilated, offset shadow, then an outline, then a
 * three-band gradient fill on the raster.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // The MonoBehaviour-free heart of the "DUNK 98" end-of-game backdrop: renders the
    // arena, can wash it for legibility, and stamps the gold "DUNK 98" logo.
    internal sealed class Dunk98Backdrop
    {
        private const string LogoText = "DUNK 98";
        /// <summary>
        /// Row count used by Flat, Stipple, the stamps and the scratch buffer.
        /// </summary>
        private const int RasterHeight = 240;
        /// <summary>
        /// Font rows per glyph before scaling; the logo is 7 × scale pixels tall.
        /// </summary>
        private const int GlyphHeight = 7;

        private static readonly Color32 Dim = Dunk98Texture.Rgb(6, 6, 18);
        private static readonly Color32 LogoOutline = Dunk98Texture.Rgb(16, 8, 30);
        private static readonly Color32 LogoShadow = Dunk98Texture.Rgb(4, 4, 12);
        private static readonly Color32 LogoTop = Dunk98Texture.Rgb(252, 226, 96);
        private static readonly Color32 LogoMiddle = Dunk98Texture.Rgb(244, 150, 36);
        private static readonly Color32 LogoBottom = Dunk98Texture.Rgb(206, 64, 26);
        /// <summary>
        /// Ink for the scratch stamp; only its non-zero alpha is ever tested afterwards.
        /// </summary>
        private static readonly Color32 Marker = new Color32(255, 255, 255, 255);

        private readonly Dunk98Scene scene = new Dunk98Scene();
        private readonly Dunk98Renderer renderer;
        private readonly Color32[] scratch;

        // frameWidth is the output width in pixels, passed on to the renderer.
        public Dunk98Backdrop(int frameWidth)
        {
            // The renderer gets the trim colour of the first team's kit. The scene is emptied of
            // players, ball and score bug so only the arena is drawn.
            renderer = new Dunk98Renderer(Dunk98MatchPresenter.KitFor(Dunk98Teams.All[0], false).Trim, frameWidth);
            scratch = new Color32[Raster.Width * RasterHeight];
            scene.PlayerCount = 0;
            scene.BallVisible = false;
            scene.ShowScoreBug = false;
        }

        public Dunk98Raster Raster => renderer.Raster;

        // The empty arena from one of three camera views. crowdFrame picks one of two
        // crowd animation frames.
        public void Arena(int view, int crowdFrame)
        {
            // Any view other than 1 or 2, including 0 or a negative value, uses the default
            // camera.
            switch (view)
            {
                case 1:
                    scene.CameraEye = new Dunk98Vec3(-6.5f, 4.2f, -10.5f);
                    scene.CameraTarget = new Dunk98Vec3(-12.4f, 2.6f, 0.5f);
                    scene.CameraFieldOfView = 42f;
                    break;
                case 2:
                    scene.CameraEye = new Dunk98Vec3(9f, 6f, -14f);
                    scene.CameraTarget = new Dunk98Vec3(3f, 1.2f, 2f);
                    scene.CameraFieldOfView = 40f;
                    break;
                default:
                    scene.CameraEye = new Dunk98Vec3(0f, 7.5f, -17.5f);
                    scene.CameraTarget = new Dunk98Vec3(0f, 0.8f, 1.5f);
                    scene.CameraFieldOfView = 40f;
                    break;
            }
            // Masking with 1 maps any integer to frame 0 or 1 by parity.
            scene.CrowdFrame = crowdFrame & 1;
            renderer.Render(scene);
        }

        public void Flat(Color32 colour)
        {
            Raster.FillRect(0, 0, Raster.Width, RasterHeight, colour);
        }

        // Overwrites every other pixel, in a checkerboard, with a dim colour.
        public static void Stipple(Dunk98Raster raster)
        {
            Color32[] pixels = raster.Color;
            for (int y = 0; y < RasterHeight; y++)
            {
                int row = y * raster.Width;
                // Starting at y & 1 offsets odd rows by one pixel; on an 8-pixel row, row 0
                // darkens x=0,2,4,6 and row 1 darkens 1,3,5,7.
                for (int x = y & 1; x < raster.Width; x += 2)
                {
                    pixels[row + x] = Dim;
                }
            }
        }

        public void Stipple() => Stipple(Raster);

        // The league mark stamped centred at (cx, cy) and drawn `scale` raster pixels
        // per mark pixel; transparent mark pixels are skipped.
        public void LeagueMark(int cx, int cy, int scale)
        {
            Dunk98Texture texture = renderer.Arena.Textures.LeagueMark;
            Color32[] pixels = Raster.Color;
            // Integer division centres the mark: a 16-wide mark at scale 3 with cx=160 starts at
            // 160-24=136.
            int left = cx - texture.Width * scale / 2;
            int top = cy - texture.Height * scale / 2;
            for (int row = 0; row < texture.Height * scale; row++)
            {
                int y = top + row;
                if (y < 0 || y >= RasterHeight)
                {
                    continue;
                }
                for (int column = 0; column < texture.Width * scale; column++)
                {
                    int x = left + column;
                    if (x < 0 || x >= Raster.Width)
                    {
                        continue;
                    }
                    // Dividing by scale maps each scale×scale block back to one mark pixel, a
                    // nearest-neighbour enlargement.
                    Color32 pixel = texture.Pixels[row / scale * texture.Width + column / scale];
                    if (pixel.a != 0)
                    {
                        pixels[y * Raster.Width + x] = pixel;
                    }
                }
            }
        }

        public void Logo(int y, int scale)
        {
            int width = Dunk98Font.TextWidth(LogoText, scale);
            int height = GlyphHeight * scale;
            // The logo is centred horizontally; y is its top row.
            int left = (Raster.Width - width) / 2;
            // Scratch is cleared on every call, so only the latest text is treated as ink.
            for (int i = 0; i < scratch.Length; i++)
            {
                scratch[i] = Dunk98Texture.Clear;
            }
            // Text goes into scratch, not onto the raster, so the layers below can be derived from
            // it.
            Dunk98Font.DrawText(scratch, Raster.Width, RasterHeight, left, y, LogoText, Marker, scale, scale);

            Color32[] pixels = Raster.Color;
            // Example: scale 3 gives grow 1 and shift 1+1=2; scale 4 gives grow 2 and shift 2+2=4.
            int grow = scale >= 4 ? 2 : 1;
            int shift = scale / 2 + grow;
            // The shadow is painted first, offset down and right, then the unshifted outline
            // covers it, and the fill goes on last.
            Layer(pixels, shift, shift, grow, LogoShadow, y, height);
            Layer(pixels, 0, 0, grow, LogoOutline, y, height);
            for (int row = y; row < y + height && row < RasterHeight; row++)
            {
                if (row < 0)
                {
                    continue;
                }
                // Band is the font row: rows 0–1 use the top colour, 2–4 the middle and 5–6 the
                // bottom; at scale 3, raster rows y to y+5 get the top colour.
                int band = (row - y) / scale;
                Color32 colour = band <= 1 ? LogoTop : band <= 4 ? LogoMiddle : LogoBottom;
                int offset = row * Raster.Width;
                for (int x = 0; x < Raster.Width; x++)
                {
                    if (scratch[offset + x].a != 0)
                    {
                        pixels[offset + x] = colour;
                    }
                }
            }
        }

        // Paints `colour` wherever an ink pixel of the scratch stamp lies within `grow`
        // of the pixel offset by (dx, dy) - a cheap outlined-font effect.
        private void Layer(Color32[] pixels, int dx, int dy, int grow, Color32 colour, int y, int height)
        {
            // Only rows the shifted outline can reach are scanned: y=20, height 21, grow 1 and dy
            // 2 give rows 21 to 43.
            int first = Mathf.Max(0, y - grow + dy);
            int last = Mathf.Min(RasterHeight, y + height + grow + dy);
            for (int row = first; row < last; row++)
            {
                for (int column = 0; column < Raster.Width; column++)
                {
                    // Testing the pixel shifted back by (dx, dy) moves the whole dilated stamp by
                    // that offset.
                    if (Near(column - dx, row - dy, grow))
                    {
                        pixels[row * Raster.Width + column] = colour;
                    }
                }
            }
        }

        private bool Near(int x, int y, int grow)
        {
            // True when any ink pixel lies within the (2·grow+1)-pixel square around (x, y), which
            // is 9 checks for grow 1 and 25 for grow 2; out-of-range neighbours are skipped.
            for (int oy = -grow; oy <= grow; oy++)
            {
                int row = y + oy;
                if (row < 0 || row >= RasterHeight)
                {
                    continue;
                }
                for (int ox = -grow; ox <= grow; ox++)
                {
                    int column = x + ox;
                    if (column >= 0 && column < Raster.Width && scratch[row * Raster.Width + column].a != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
