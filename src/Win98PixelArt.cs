using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// One-pixel bevel art and the tiled navy block texture shared by the
    /// Win98 widgets: a sunken frame, a page frame, a raised tab tile and
    /// the progress bar's block tile, all in the Win98ScrollBar palette.
    /// </summary>
    internal static class Win98PixelArt
    {
        internal static readonly Color32 Navy = new Color32(0, 0, 128, 255);
        static readonly Color32 Grey = new Color32(128, 128, 128, 255);

        /// <summary>
        /// Width of the default block tile: an 8px navy block plus a 2px
        /// transparent gap on the right.
        /// </summary>
        public const int BlockTilePixels = 10;

        /// <summary>
        /// 5x5 recessed-well sprite: 2 of its 5 pixels per side are bevel,
        /// leaving a single-color center that stretches cleanly as a
        /// Sliced Image. The grey/dark outer edges and white lower-right
        /// edge read as sunken.
        /// </summary>
        public static Sprite MakeSunkenSprite(string spriteName, float spritePxPerUnit)
        {
            // Pixels are given from the top-left, so y == 4 is the bottom row. Border 2 keeps both
            // bevel rings unstretched.
            return Sprite.Create(
                Win98ScrollBar.MakeTexture(spriteName, 5, 5, (x, y) =>
                {
                    // Tested first so the bottom-left and top-right corners go white, not shadow.
                    if (x == 4 || y == 4) return Win98ScrollBar.White; // lit lower-right
                    if (x == 0 || y == 0) return Grey;                  // outer shadow
                    if (x == 1 || y == 1) return Win98ScrollBar.Dark;   // inner shadow
                    return Win98ScrollBar.Face;                         // well floor color
                }),
                new Rect(0, 0, 5, 5), new Vector2(0.5f, 0.5f), spritePxPerUnit,
                0, SpriteMeshType.FullRect, new Vector4(2f, 2f, 2f, 2f));
        }

        /// <summary>
        /// 5x5 fully opaque page frame: black outer and dark inner edge on
        /// the lower-right, white upper-left edge, flat face body.
        /// </summary>
        public static Sprite MakePageFrameSprite(string spriteName, float spritePxPerUnit)
        {
            return Sprite.Create(
                Win98ScrollBar.MakeTexture(spriteName, 5, 5, (x, y) =>
                {
                    // Black is tested first, so it takes the bottom-left and top-right corners.
                    // (0, 3) and (3, 0) go dark before the white test is reached.
                    if (x == 4 || y == 4) return Win98ScrollBar.Black;  // outer shadow
                    if (x == 3 || y == 3) return Win98ScrollBar.Dark;   // inner shadow
                    if (x == 0 || y == 0) return Win98ScrollBar.White;  // lit outer edge
                    return Win98ScrollBar.Face;                         // flat body
                }),
                new Rect(0, 0, 5, 5), new Vector2(0.5f, 0.5f), spritePxPerUnit,
                0, SpriteMeshType.FullRect, new Vector4(2f, 2f, 2f, 2f));
        }

        /// <summary>
        /// 9x9 raised tab tile: white lit left/top edge, dark and black
        /// right edges, and transparent top corners.
        /// </summary>
        public static Sprite MakeTabSprite(string spriteName, float spritePxPerUnit)
        {
            // Border 4 on a 9px tile leaves a single center texel to stretch.
            return Sprite.Create(
                Win98ScrollBar.MakeTexture(spriteName, 9, 9, (x, y) =>
                {
                    if (y == 0 && (x == 0 || x == 8)) return Win98ScrollBar.Clear;   // cut top corners
                    // Row 0 at x == 8 was already made clear above, so only (7, 0) turns black on
                    // the top row.
                    if (x == 8 || (y == 0 && x == 7)) return Win98ScrollBar.Black;   // outer right edge, and the right corner's cut
                    if (x == 7) return Win98ScrollBar.Dark;                          // inner right edge
                    if (x == 0 || y == 0) return Win98ScrollBar.White;               // lit left/top edge
                    return Win98ScrollBar.Face;                                      // flat surface
                }),
                new Rect(0, 0, 9, 9), new Vector2(0.5f, 0.5f), spritePxPerUnit,
                0, SpriteMeshType.FullRect, new Vector4(4f, 4f, 4f, 4f));
        }

        /// <summary>
        /// One BlockTilePixels-wide, 1-pixel-tall tile: 8px navy, 2px fully
        /// transparent. Repeat wrap mode keeps the pattern periodic when a
        /// RawImage tiles it through its UVs.
        /// </summary>
        public static Texture2D MakeBlockTexture(string textureName)
        {
            var tex = Win98ScrollBar.MakeTexture(textureName, BlockTilePixels, 1, (x, y) =>
                x < 8 ? Navy : Win98ScrollBar.Clear);
            // MakeTexture leaves Clamp. Repeat is needed because the fill's uvRect width runs past
            // 1.
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        /// <summary>
        /// Same construction as MakeBlockTexture but with caller-chosen
        /// block pixels and gap pixels.
        /// </summary>
        public static Texture2D MakeBlockTexture(string textureName, int blockPixels, int gapPixels)
        {
            // The defaults of 8 and 2 give the same 10px tile as the overload above.
            var tex = Win98ScrollBar.MakeTexture(textureName, blockPixels + gapPixels, 1, (x, y) =>
                x < blockPixels ? Navy : Win98ScrollBar.Clear);
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        public static void Track(List<Object> owned, Sprite sprite)
        {
            owned.Add(sprite);
            // The texture is added too, so it is destroyed along with the sprite.
            owned.Add(sprite.texture);
        }

        public static void DestroyAll(List<Object> owned)
        {
            for (int i = 0; i < owned.Count; i++)
                if (owned[i] != null) Object.Destroy(owned[i]);
            owned.Clear();
        }
    }
}
