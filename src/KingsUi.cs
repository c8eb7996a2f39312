/*
 * Builds the KINGS screens from plain UGUI objects placed on a grid KingsBlitter.Width wide and
 * 480 high. CreateRect makes a child RectTransform on the parent's layer, and Place anchors it by
 * grid coordinates from the top-left. Fill, Box and Label build Images and TextMeshPro labels on
 * top of those two. None of the graphics these helpers create is a raycast target, so they never
 * catch pointer clicks, and menus test grid coordinates instead.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // UGUI toolkit for the KINGS layers. The match maps to one 640x480 panel scaled as a whole (pixel art); menus use the
    // fixed 640x480 grid directly. The stage is anchored at the top-left.
    internal static class KingsUi
    {
        /// <summary>
        /// The width follows KingsBlitter.Width while the height stays fixed at 480.
        /// </summary>
        public static float GridWidth { get { return KingsBlitter.Width; } }
        public const float GridHeight = 480f;

        // Panel palette.
        public static readonly Color32 Black = new Color32(4, 5, 26, 255);
        public static readonly Color32 PanelFace = new Color32(201, 178, 137, 255);
        public static readonly Color32 PanelLight = new Color32(244, 232, 200, 255);
        public static readonly Color32 PanelDark = new Color32(101, 79, 49, 255);
        public static readonly Color32 RowFace = new Color32(244, 232, 200, 255);
        public static readonly Color32 RowLight = new Color32(244, 232, 200, 255);
        public static readonly Color32 RowDark = new Color32(109, 11, 35, 255);
        public static readonly Color32 Text = new Color32(244, 232, 200, 255);
        public static readonly Color32 TextDim = new Color32(152, 173, 214, 255);
        public static readonly Color32 Accent = new Color32(225, 77, 109, 255); // #E14D6D
        public static readonly Color32 Message = new Color32(232, 198, 94, 255);
        public static readonly Color32 Ink = new Color32(42, 24, 12, 255);
        public static readonly Color32 InkDim = new Color32(112, 74, 39, 255);
        public static readonly Color32 InkAccent = new Color32(144, 17, 47, 255);

        public static RectTransform CreateRect(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // A child inherits its parent's layer. Without a parent it goes on layer 5, Unity's
            // built-in UI layer.
            rect.gameObject.layer = parent != null ? parent.gameObject.layer : 5;
            rect.SetParent(parent, false);
            return rect;
        }

        public static RectTransform Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Anchors at both corners with zero offsets make the rect exactly fill its parent.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        // Positions a rect by grid x/y from the top-left with grid width/height.
        public static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Pivot and anchors sit at the parent's top-left and UI y grows upward, so grid y is
            // negated. Place(r, 10, 20, 100, 30) gives anchoredPosition (10, -20) and a 100 by 30
            // box.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        public static Image Fill(string name, Transform parent, Color32 color, float x, float y, float width, float height)
        {
            Image image = Place(CreateRect(name, parent), x, y, width, height).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        // Beveled panel/row: face fill with a lighter top/left and darker bottom/right border.
        public static RectTransform Box(string name, Transform parent, float x, float y, float width, float height, Color32 face, Color32 light, Color32 dark, bool shadow)
        {
            // The shadow is created first, so as an earlier sibling it draws beneath the face,
            // offset 3 units right and down.
            if (shadow) Fill(name + "Shadow", parent, Black, x + 3f, y + 3f, width, height);
            Image frame = Fill(name, parent, face, x, y, width, height);
            Transform transform = frame.transform;
            // The 2-unit strips are children of the face and draw over it. The dark strips come
            // last, so at the top-right and bottom-left corners dark covers light.
            Fill("Light", transform, light, 0f, 0f, width, 2f);
            Fill("Light", transform, light, 0f, 0f, 2f, height);
            Fill("Dark", transform, dark, 0f, height - 2f, width, 2f);
            Fill("Dark", transform, dark, width - 2f, 0f, 2f, height);
            return frame.rectTransform;
        }

        public static TextMeshProUGUI Label(string name, Transform parent, TMP_FontAsset font, float size, Color32 color, TextAlignmentOptions alignment, float x, float y, float width, float height, string value)
        {
            TextMeshProUGUI text = Place(CreateRect(name, parent), x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            // Auto-size: a translation that runs long shrinks to fit its box (the box is sized from the English text).
            text.fontSize = size;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            // Auto-sizing shrinks only to half the requested size and never below 6. Size 20 can
            // drop to 10, while size 10 stops at 6.
            text.fontSizeMin = Mathf.Max(6f, size * 0.5f);
            text.color = color;
            text.alignment = alignment;
            // With no wrapping and overflow mode, text stays on one line and spills past its box
            // once the minimum size is reached.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            // Rich text is off, so any tags in the value show literally.
            text.richText = false;
            text.extraPadding = false;
            // A null value shows as empty text.
            text.text = value ?? string.Empty;
            return text;
        }
    }
}
