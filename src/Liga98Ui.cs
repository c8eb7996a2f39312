using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Helpers that build LIGA 98's screens as plain GameObjects and RectTransforms on a top-left
    /// 480-pixel grid.
    /// </summary>
    internal static class Liga98Ui
    {
        /// <summary>Unity units per drawn pixel.</summary>
        public const float UnitsPerPixel = 2f;

        /// <summary>Height of the drawn screen in the top-left grid.</summary>
        public const float GridHeight = 480f;

        /// <summary>Pure black cards and channel field.</summary>
        public static readonly Color32 Black = new(0, 0, 0, 255);

        /// <summary>
        /// A new RectTransform under the parent, on the parent's layer (the UI layer without a parent).
        /// </summary>
        public static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject holder = new(name, typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            holder.layer = parent != null ? parent.gameObject.layer : 5;
            RectTransform rect = (RectTransform)holder.transform;
            // worldPositionStays false keeps the new rect's local values rather than offsetting
            // them to keep a world position.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Stretch the rect over its parent.</summary>
        public static RectTransform Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // With zero offsets, the anchors alone make the rect cover the parent exactly.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Place and size the rect from the parent's top-left corner, y growing downwards.
        /// </summary>
        public static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Grid y grows downwards and anchoredPosition y grows upwards, so y 40 becomes -40
            // from the top edge.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>An empty, non-wrapping, plain-text label that does not catch raycasts.</summary>
        public static TextMeshProUGUI Label(string name, Transform parent)
        {
            TextMeshProUGUI label = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            // With rich text off, tag-like characters in the text show as written.
            label.richText = false;
            label.extraPadding = false;
            label.text = string.Empty;
            return label;
        }
    }
}
