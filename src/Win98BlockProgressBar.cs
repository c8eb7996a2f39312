using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// A Win98 block progress bar: a sunken, recessed frame with dark navy
    /// rectangles tiled left to right inside it, one per filled step.
    ///
    /// Layout is described entirely by Layout (block count, block and gap
    /// size, height and pixel scale), so the bar is built to its declared
    /// footprint rather than measured afterwards. The default layout is
    /// 25 blocks, 762 by 48.
    /// </summary>
    public sealed class Win98BlockProgressBar : MonoBehaviour
    {
        /// <summary>
        /// Generated sprites and textures. They are created at runtime, so OnDestroy frees them
        /// explicitly.
        /// </summary>
        readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// Create overwrites this before Build runs. The default applies only to a bar added some
        /// other way.
        /// </summary>
        Layout layout = DefaultLayout;

        /// <summary>
        /// 25 blocks of 8px with a 2px gap, 16px tall, at 3 units per
        /// artwork pixel: 25 x 10 minus the trailing gap plus a 3px inset
        /// each side gives 254 artwork pixels, 762 by 48 units.
        /// </summary>
        public static readonly Layout DefaultLayout = new Layout(blockCount: 25, blockPixels: 8, gapPixels: 2, heightPixels: 16, pixelUnits: 3f);

        /// <summary>
        /// The whole shape of the bar, in artwork pixels: how many steps, how
        /// big each block is, how wide the gap between blocks is, how tall
        /// the bar is, and the pixel scale they sit at. Every derived
        /// measure (block pitch, inset, width and height) comes from these
        /// alone.
        /// </summary>
        public readonly struct Layout
        {
            /// <summary>
            /// Fixed for every layout: the 2px sunken bevel plus one pixel of well floor around the
            /// blocks.
            /// </summary>
            const int InsetPixels = 3;
            public readonly int BlockCount;
            public readonly int BlockPixels;
            public readonly int GapPixels;
            public readonly int HeightPixels;
            public readonly float PixelUnits;

            public Layout(int blockCount, int blockPixels, int gapPixels, int heightPixels, float pixelUnits)
            {
                BlockCount = Mathf.Max(1, blockCount);
                BlockPixels = Mathf.Max(1, blockPixels);
                GapPixels = Mathf.Max(0, gapPixels);
                // At least 7 so the fill keeps one artwork pixel of height after the 3px inset top
                // and bottom.
                HeightPixels = Mathf.Max(7, heightPixels);
                PixelUnits = pixelUnits;
            }

            /// <summary>
            /// Default: (8 + 2) x 3 = 30 units from one block's left edge to the next.
            /// </summary>
            internal float Pitch => (BlockPixels + GapPixels) * PixelUnits;
            internal float Gap => GapPixels * PixelUnits;
            internal float Inset => InsetPixels * PixelUnits;
            /// <summary>blocks, gaps between them, and the inset either side.</summary>
            public float Width => BlockCount * Pitch - Gap + 2f * Inset;
            public float Height => HeightPixels * PixelUnits;
        }

        /// <summary>
        /// These equal DefaultLayout's values. BlocksFor scales against this BlockCount.
        /// </summary>
        public const int BlockCount = 25;
        public const float Width = 762f;
        public const float Height = 48f;

        RectTransform fill;
        RawImage fillImage;

        public int FilledBlocks { get; private set; }
        public int TotalBlocks => layout.BlockCount;

        /// <summary>
        /// Reads value out of total as whole blocks, rounding up: never less
        /// than one for a positive value against a positive total, and
        /// capped at BlockCount-1 unless value has reached total, so only a
        /// complete run reads as the full bar.
        /// </summary>
        public static int BlocksFor(int value, int total)
        {
            if (total <= 0 || value <= 0)
                return 0;
            if (value >= total)
                return BlockCount;
            // With 25 blocks, 1 of 100 gives ceil(0.25) = 1, and 99 of 100 gives ceil(24.75) = 25,
            // clamped to 24.
            return Mathf.Clamp(Mathf.CeilToInt(value * (float)BlockCount / total), 1, BlockCount - 1);
        }

        /// <summary>
        /// Builds a bar using DefaultLayout, with its top-left corner at
        /// topLeft.
        /// </summary>
        public static Win98BlockProgressBar Create(RectTransform parent, Vector2 topLeft)
        {
            return Create(parent, topLeft, DefaultLayout);
        }

        public static Win98BlockProgressBar Create(RectTransform parent, Vector2 topLeft, Layout layout)
        {
            var canvas = parent.GetComponentInParent<Canvas>();
            // Dividing by PixelUnits draws each sprite texel PixelUnits units wide against the
            // canvas reference. 100 is used when no Canvas is found above parent.
            float spritePixelsPerUnit = (canvas != null ? canvas.referencePixelsPerUnit : 100f) / layout.PixelUnits;

            var rootGo = new GameObject("Win98BlockProgressBar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            rootGo.layer = parent.gameObject.layer;
            var rootRect = rootGo.GetComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            rootRect.anchorMin = new Vector2(0f, 1f);
            rootRect.anchorMax = new Vector2(0f, 1f);
            rootRect.pivot = new Vector2(0f, 1f);
            // The bar is anchored and pivoted top-left, so y is negated: a positive topLeft.y
            // moves the bar down.
            rootRect.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
            rootRect.sizeDelta = new Vector2(layout.Width, layout.Height);

            var bar = rootGo.AddComponent<Win98BlockProgressBar>();
            // Build reads layout, so it must be set first.
            bar.layout = layout;
            bar.Build(rootGo.GetComponent<Image>(), spritePixelsPerUnit);
            return bar;
        }

        /// <summary>
        /// Sets the filled block count, clamped to 0..TotalBlocks. Zero
        /// hides the fill entirely. Repeated calls resize the one fill
        /// image in place.
        /// </summary>
        public void SetBlocks(int blocks)
        {
            blocks = Mathf.Clamp(blocks, 0, layout.BlockCount);
            FilledBlocks = blocks;

            if (fill == null) return; // SetBlocks called before Build
            // Zero blocks would give a negative width (minus one gap), so the fill is hidden
            // instead.
            fill.gameObject.SetActive(blocks > 0);
            if (blocks == 0) return;

            // The trailing gap is dropped: 3 blocks by default give 3 x 30 - 6 = 84 units, which
            // is 2.8 texture repeats.
            float width = blocks * layout.Pitch - layout.Gap;
            // Anchors span the full height, so a negative height shrinks the fill by the inset top
            // and bottom: 48 - 18 = 30 units.
            fill.sizeDelta = new Vector2(width, -2f * layout.Inset);

            // One texture repeat per block pitch across the filled span.
            fillImage.uvRect = new Rect(0f, 0f, width / layout.Pitch, 1f);
        }

        void Build(Image frame, float spritePixelsPerUnit)
        {
            // Frame: the recessed well.
            var frameSprite = Win98PixelArt.MakeSunkenSprite("Win98ProgressFrame", spritePixelsPerUnit);
            // Track records the sprite and its texture, so both are destroyed with the bar.
            Win98PixelArt.Track(owned, frameSprite);
            frame.sprite = frameSprite;
            // Sliced keeps the 2px bevel at fixed size while the flat center stretches.
            frame.type = Image.Type.Sliced;
            frame.raycastTarget = false;

            // Fill holder: a RawImage whose texture is one block tile
            // repeated along the bar. Sized to exactly the filled span
            // each SetBlocks call (tiled UVs, not stretched).
            var fillGo = new GameObject("Blocks", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            fillGo.layer = gameObject.layer;
            fill = fillGo.GetComponent<RectTransform>();
            fill.SetParent(transform, false);
            // Left-anchored and stretched vertically. SetBlocks sets only the width and the
            // vertical shrink.
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            // Moves the first block in past the frame's inset.
            fill.anchoredPosition = new Vector2(layout.Inset, 0f);
            fillImage = fillGo.GetComponent<RawImage>();

            var tileTex = Win98PixelArt.MakeBlockTexture("Win98ProgressBlocks", layout.BlockPixels, layout.GapPixels);
            // A bare texture rather than a sprite, so only it is tracked.
            owned.Add(tileTex);
            fillImage.texture = tileTex;
            fillImage.raycastTarget = false;

            // Applies a count set before Build, which SetBlocks could only record.
            SetBlocks(FilledBlocks);
        }

        void OnDestroy()
        {
            Win98PixelArt.DestroyAll(owned);
        }
    }
}
