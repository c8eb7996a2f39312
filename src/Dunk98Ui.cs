/*
 * Builds UGUI pieces on a top-left 640x480 grid. CreateRect makes a child RectTransform and Place
 * positions it in grid pixels; Fill, Bevel, Panel, Header, Label, Bar and Hotspot compose these
 * two into images, beveled boxes, text and click areas. Later siblings draw over earlier ones, so
 * each builder creates its layers back to front. Dunk98Hotspot turns pointer enter and left clicks
 * on a transparent image into two delegates.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // DOS-era building blocks for the Dunk 98 surface, laid out on a 640x480 grid.
    internal static class Dunk98Ui
    {
        /// <summary>
        /// Bar snaps its fill width down to a multiple of this value.
        /// </summary>
        public const float UnitsPerPixel = 2f;
        public const float SafeWidth = 640f;
        public const float GridHeight = 480f;

        /// <summary>
        /// Face, Light and Dark triples feed Bevel's face, top-left edges and bottom-right edges;
        /// Clear backs invisible hotspots.
        /// </summary>
        public static readonly Color32 Black = new Color32(0, 0, 0, 255);
        public static readonly Color32 PanelFace = new Color32(22, 26, 66, 255);
        public static readonly Color32 PanelLight = new Color32(104, 112, 184, 255);
        public static readonly Color32 PanelDark = new Color32(4, 4, 16, 255);
        public static readonly Color32 HeaderFace = new Color32(170, 26, 34, 255);
        public static readonly Color32 HeaderLight = new Color32(236, 104, 92, 255);
        public static readonly Color32 HeaderDark = new Color32(70, 6, 10, 255);
        public static readonly Color32 Highlight = new Color32(252, 214, 64, 255);
        public static readonly Color32 HighlightText = new Color32(24, 18, 6, 255);
        public static readonly Color32 Text = new Color32(244, 244, 234, 255);
        public static readonly Color32 TextDim = new Color32(156, 164, 206, 255);
        public static readonly Color32 TextDisabled = new Color32(84, 90, 128, 255);
        public static readonly Color32 Accent = new Color32(252, 160, 40, 255);
        public static readonly Color32 BarBack = new Color32(8, 8, 24, 255);
        public static readonly Color32 BarFill = new Color32(96, 200, 88, 255);
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// Copies the parent's layer, or uses layer 5, Unity's built-in UI layer, when parent is
        /// null.
        /// </summary>
        public static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent != null ? parent.gameObject.layer : 5;
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Anchors to the parent's whole rect with zero offsets, so the rect fills the parent at
        /// any size.
        /// </summary>
        public static RectTransform Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        // Grid pixels, origin top-left, y growing downward.
        public static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // y is negated because Unity's y grows upward; Place(rect, 10, 20, 50, 8) puts the
            // top-left corner 10 right of and 20 below the parent's top-left corner.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Raycasting is off by default so decorative fills do not swallow pointer events; Hotspot
        /// passes true.
        /// </summary>
        public static Image Fill(string name, Transform parent, Color32 color, float x, float y, float width, float height, bool raycast = false)
        {
            RectTransform rect = Place(CreateRect(name, parent), x, y, width, height);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        // A flat face with a highlight on the top/left edge and shadow on the
        // bottom/right edge. Returns the root rect so callers can parent content inside.
        public static RectTransform Bevel(string name, Transform parent, float x, float y, float width, float height, Color32 face, Color32 light, Color32 dark)
        {
            Image bg = Fill(name, parent, face, x, y, width, height);
            Transform t = bg.transform;
            // Edges are 2 units thick; the dark strips are added after the light ones, so they
            // cover the light at the top-right and bottom-left corners.
            Fill("Light", t, light, 0f, 0f, width, 2f);
            Fill("Light", t, light, 0f, 0f, 2f, height);
            Fill("Dark", t, dark, 0f, height - 2f, width, 2f);
            Fill("Dark", t, dark, width - 2f, 0f, 2f, height);
            return bg.rectTransform;
        }

        public static RectTransform Panel(string name, Transform parent, float x, float y, float width, float height)
        {
            // The shadow is created first, offset 4 down and right, so the panel, a later sibling,
            // draws over all of it except its lower-right rim.
            Fill(name + "Shadow", parent, PanelDark, x + 4f, y + 4f, width, height);
            return Bevel(name, parent, x, y, width, height, PanelFace, PanelLight, PanelDark);
        }

        public static RectTransform Header(string name, Transform parent, float x, float y, float width, float height)
        {
            Fill(name + "Shadow", parent, PanelDark, x + 4f, y + 4f, width, height);
            return Bevel(name, parent, x, y, width, height, HeaderFace, HeaderLight, HeaderDark);
        }

        /// <summary>
        /// Text stays on one line, spills outside its rect instead of clipping, ignores raycasts
        /// and shows markup literally because rich text is off; a null value becomes an empty
        /// string.
        /// </summary>
        public static TextMeshProUGUI Label(string name, Transform parent, TMP_FontAsset font, float size, Color32 color, TextAlignmentOptions alignment, float x, float y, float width, float height, string value)
        {
            RectTransform rect = Place(CreateRect(name, parent), x, y, width, height);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.richText = false;
            label.extraPadding = false;
            label.text = value ?? string.Empty;
            return label;
        }

        /// <summary>
        /// Auto-sizing shrinks the text between minSize and size to fit the rect, with size as the
        /// upper bound.
        /// </summary>
        public static TextMeshProUGUI FitLabel(string name, Transform parent, TMP_FontAsset font, float size, float minSize, Color32 color, TextAlignmentOptions alignment, float x, float y, float width, float height, string value)
        {
            TextMeshProUGUI label = Label(name, parent, font, size, color, alignment, x, y, width, height, value);
            label.enableAutoSizing = true;
            label.fontSizeMax = size;
            label.fontSizeMin = minSize;
            return label;
        }

        /// <summary>
        /// Turns wrapping back on after FitLabel and adds 12 line spacing, so long text wraps first
        /// and shrinks only when the lines still do not fit.
        /// </summary>
        public static TextMeshProUGUI Paragraph(string name, Transform parent, TMP_FontAsset font, float size, float minSize, Color32 color, TextAlignmentOptions alignment, float x, float y, float width, float height, string value)
        {
            TextMeshProUGUI label = FitLabel(name, parent, font, size, minSize, color, alignment, x, y, width, height, value);
            label.textWrappingMode = TextWrappingModes.Normal;
            label.lineSpacing = 12f;
            return label;
        }

        // A sunken rate bar: dark face, recessed, fill width snapped to whole grid pixels.
        public static void Bar(string name, Transform parent, float x, float y, float width, float height, float value, Color32 fill)
        {
            // Light and dark are passed swapped so the box looks recessed.
            Bevel(name, parent, x, y, width, height, BarBack, PanelDark, PanelLight);
            // The clamped value scales the width inside the 2-unit borders: width 100 and value
            // 0.37 give 96*0.37 = 35.52, which is snapped down to 34.
            float inner = Mathf.Max(0f, (width - 4f) * Mathf.Clamp01(value));
            inner = Mathf.Floor(inner / UnitsPerPixel) * UnitsPerPixel;
            if (inner > 0f)
            {
                // The fill is a sibling of the bar, not a child, so its position repeats the bar's
                // x and y plus the 2-unit border; at zero width no fill is created.
                Fill(name + "Fill", parent, fill, x + 2f, y + 2f, inner, height - 4f);
            }
        }

        public static Dunk98Hotspot Hotspot(string name, Transform parent, float x, float y, float width, float height)
        {
            // A transparent Image with raycasting on gives the EventSystem something to hit.
            return Fill(name, parent, Clear, x, y, width, height, true).gameObject.AddComponent<Dunk98Hotspot>();
        }
    }

    /// <summary>
    /// Relays pointer events to whichever callbacks are assigned; unassigned ones are skipped.
    /// </summary>
    internal sealed class Dunk98Hotspot : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        public System.Action Hovered;
        public System.Action Clicked;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Hovered != null)
            {
                Hovered();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks are ignored; a null eventData still invokes Clicked.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (Clicked != null)
            {
                Clicked();
            }
        }
    }
}
