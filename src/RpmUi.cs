/*
 * Static helpers for building the RPM canvas: create RectTransform objects under a parent, stretch
 * one to fill its parent, place one by top-left coordinates, and add a plain TextMeshPro label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>RectTransform assembly helpers for the RPM canvas.</summary>
    internal static class RpmUi
    {
        public const float UnitsPerPixel = 2f;
        public const float GridHeight = 480f;
        public static readonly Color32 Black = new Color32(0, 0, 0, 255);

        public static RectTransform CreateRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Inherit the parent's layer; without a parent fall back to the UI layer.
            go.layer = parent != null ? parent.gameObject.layer : 5;
            var rect = (RectTransform)go.transform;
            // Passing false keeps the rect's local values, so later anchoring is relative to the
            // parent.
            rect.SetParent(parent, false);
            return rect;
        }

        public static RectTransform Stretch(RectTransform rect)
        {
            // Full anchors with zero offsets make the rect exactly cover its parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        public static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot sit at the parent's top-left and y grows downward: Place(rect, 10,
            // 20, 100, 30) puts the top-left corner 10 right and 20 down, 100 wide and 30 tall.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// No wrapping, overflow allowed, no raycasts and rich text off, so any tag-like text shows
        /// literally.
        /// </summary>
        public static TextMeshProUGUI Label(string name, Transform parent)
        {
            var label = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.richText = false;
            label.extraPadding = false;
            label.text = string.Empty;
            return label;
        }
    }
}
