using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// A character's bust cut from a full-figure frame: a 24×28 crop from x 4, y 12 of the frame.
    /// </summary>
    public static class FranchiseWorldBust
    {
        const float CropX = 4f;
        const float CropY = 12f;
        const float CropW = 24f;
        const float CropH = 28f;

        private static readonly Dictionary<Sprite, Sprite> Cache = new Dictionary<Sprite, Sprite>();

        /// <summary>
        /// The bust sub-sprite of a full-figure frame (cached per frame). The frame itself comes back when
        /// it has no texture or is too small for the crop.
        /// </summary>
        public static Sprite Of(Sprite frame)
        {
            if (frame == null || frame.texture == null)
            {
                return frame;
            }

            Sprite cached;
            // A cached sprite that Unity has destroyed compares equal to null, so it is built
            // again.
            if (Cache.TryGetValue(frame, out cached) && cached != null)
            {
                return cached;
            }

            Rect rect = frame.rect;
            // 28 and 40 are the crop's right and top edges (4 + 24 and 12 + 28), so a smaller
            // frame cannot hold the crop.
            if (rect.width < CropH || rect.height < 40f)
            {
                return frame;
            }

            // The crop is offset from the frame's rect inside the shared texture, and sprite rects
            // count y up from the bottom.
            cached = Sprite.Create(frame.texture, new Rect(rect.x + CropX, rect.y + CropY, CropW, CropH),
                new Vector2(0.5f, 0.5f), frame.pixelsPerUnit);
            cached.name = frame.name + "_bust";
            // DontSave keeps the generated sprite out of saved scenes and assets.
            cached.hideFlags = HideFlags.DontSave;
            Cache[frame] = cached;
            return cached;
        }
    }
}
