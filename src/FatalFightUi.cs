using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// FatalFightUi holds the helpers shared by the FATAL FIGHT overlay. They
    /// cover rect creation, stretching and reference-pixel placement, TMP label
    /// construction, and the minigame's color tokens.
    /// </summary>
    internal static class FatalFightUi
    {
        /// <summary>Canvas units per source pixel.</summary>
        public const float UnitsPerPixel = 2f;

        /// <summary>Grid height in reference pixels.</summary>
        public const float GridHeight = 480f;

        public static readonly Color32 Black = new Color32(0, 0, 0, 255);

        public static RectTransform CreateRect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // Falls back to layer 5, Unity's built-in UI layer, when there is no parent.
            rect.gameObject.layer = parent != null ? parent.gameObject.layer : 5;
            // worldPositionStays false keeps the new rect's local values, not its world placement.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Stretches an element over its whole parent.</summary>
        public static RectTransform Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            // Zero offsets with full anchors make the rect match the parent exactly.
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>Top-left pinned rect in reference pixels.</summary>
        public static RectTransform Place(RectTransform rect, float x, float y,
                                          float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // y counts downward from the parent's top edge, so it is negated. Place(r, 10, 20,
            // 100, 30) puts the top-left corner 10 right of and 20 below the parent's top-left
            // corner, with a size of 100 by 30.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// A TMP label that does not wrap and lets text overflow. It takes no
        /// raycasts, renders no rich text and adds no extra padding.
        /// </summary>
        public static TextMeshProUGUI Label(string name, Transform parent)
        {
            var label = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            // With rich text off, tag-like text such as "<b>" prints literally.
            label.richText = false;
            label.extraPadding = false;
            label.text = string.Empty;
            return label;
        }
    }
}
