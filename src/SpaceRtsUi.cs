/*
 * Static helpers that build uGUI elements for a fixed grid, GridWidth by 480, positioned in
 * top-left coordinates like the game grid. CreateRect parents a new RectTransform and Place
 * anchors it to its parent's top-left corner. Fill, Box and Label build on these to make flat
 * colour rects, bevelled panels and text. Every Image and text created here has raycastTarget off,
 * so none of them catches pointer events.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Shared 480-line frame building for the GLXY launch, setup and settings screens.
    internal static class SpaceRtsUi
    {
        public static float GridWidth { get { return SpaceRtsBlitter.Width; } }
        public const float GridHeight = 480f;

        public static readonly Color32 Black = new Color32(0, 0, 0, 255);
        public static readonly Color32 PanelFace = new Color32(14, 18, 52, 255);
        public static readonly Color32 PanelLight = new Color32(86, 100, 186, 255);
        public static readonly Color32 PanelDark = new Color32(4, 4, 18, 255);
        public static readonly Color32 RowFace = new Color32(98, 44, 140, 255);
        public static readonly Color32 RowLight = new Color32(168, 112, 214, 255);
        public static readonly Color32 RowDark = new Color32(40, 12, 64, 255);
        public static readonly Color32 Text = new Color32(226, 230, 255, 255);
        public static readonly Color32 TextDim = new Color32(128, 140, 204, 255);
        public static readonly Color32 Accent = new Color32(214, 40, 48, 255);
        public static readonly Color32 Message = new Color32(252, 220, 92, 255);

        public static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject holder = new GameObject(name, typeof(RectTransform));
            // Takes the parent's layer so the object is drawn by the same cameras. Without a
            // parent it uses 5, Unity's built-in UI layer.
            holder.layer = parent != null ? parent.gameObject.layer : 5;
            RectTransform rect = (RectTransform)holder.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        public static RectTransform Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        // x/y/width/height use top-left game grid coordinates.
        public static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Y is negated because uGUI positions grow upward from the top anchor: x 10, y 20
            // gives anchoredPosition (10, -20).
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        public static Image Fill(string name, Transform parent, Color32 color, float x, float y, float width, float height)
        {
            RectTransform rect = Place(CreateRect(name, parent), x, y, width, height);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        // A '98 raised panel: shadow, face, a light top/left bevel and a dark bottom/right bevel.
        public static RectTransform Box(string name, Transform parent, float x, float y, float width, float height, Color32 face, Color32 light, Color32 dark, bool shadow)
        {
            // The shadow is created first so it sits behind the face in sibling order, offset 3
            // down and right.
            if (shadow) Fill(name + "Shadow", parent, Black, x + 3f, y + 3f, width, height);
            Image body = Fill(name, parent, face, x, y, width, height);
            Transform faceTransform = body.transform;
            // Bevel strips are 2-wide children of the face, placed in its own top-left space. The
            // dark strips are added last, so they cover the light ones where they meet at the
            // bottom-left and top-right corners.
            Fill("Light", faceTransform, light, 0f, 0f, width, 2f);
            Fill("Light", faceTransform, light, 0f, 0f, 2f, height);
            Fill("Dark", faceTransform, dark, 0f, height - 2f, width, 2f);
            Fill("Dark", faceTransform, dark, width - 2f, 0f, 2f, height);
            return body.rectTransform;
        }

        public static TextMeshProUGUI Label(string name, Transform parent, TMP_FontAsset font, float size, Color32 color, TextAlignmentOptions alignment, float x, float y, float width, float height, string value = "")
        {
            RectTransform rect = Place(CreateRect(name, parent), x, y, width, height);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = size;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            // Auto-sizing shrinks text to fit, down to half the size but never below 6: size 16
            // ranges from 8 to 16, and size 10 from 6 to 10.
            text.fontSizeMin = Mathf.Max(6f, size * 0.5f);
            text.color = color;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            // With rich text off, any tags in the value are shown literally.
            text.richText = false;
            text.extraPadding = false;
            // A null value shows as empty text.
            text.text = value ?? string.Empty;
            return text;
        }
    }
}
