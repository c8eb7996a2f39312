using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Creates the small UI elements the defrag panel builds at runtime, such as
    // the in-panel Note, out of plain colored images and TMP labels.
    internal static class DefragUiFactory
    {
        // Yellow note sheet, black text.
        public static readonly Color NoteFace = new Color32(255, 255, 225, 255);

        // Gray window face.
        public static readonly Color WindowFace = new Color32(212, 208, 200, 255);

        // Creates the in-panel Note as a small bordered box holding a single
        // TMP label tinted black. The label is measured after it gets its text so
        // the box fits around it.
        public static RectTransform CreateNote(RectTransform parent, TMP_Text style, string text)
        {
            RectTransform note = CreateBox(parent, "DefragNote", NoteFace);
            // The note is only a hint; it must not swallow clicks meant for the panel behind it.
            CanvasGroup canvasGroup = note.gameObject.AddComponent<CanvasGroup>();
            // Without this, the note would catch clicks aimed at controls underneath it.
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            TMP_Text label = CreateLabel(note, style, "Text", 1f);
            label.alignment = TextAlignmentOptions.Center;
            label.text = text;

            // Measured after the text is set. Example: text measuring 80 by 20 gives a box of 104
            // by 34.
            Vector2 preferred = label.GetPreferredValues(text);
            const float WindowSizePadding = 12f;
            const float TextVerticalInset = 7f;
            note.sizeDelta = new Vector2(
                Mathf.Ceil(preferred.x) + WindowSizePadding * 2f,
                Mathf.Ceil(preferred.y) + TextVerticalInset * 2f);
            // The label gets the same insets used to size the box, so it fills the box minus the
            // padding.
            Stretch((RectTransform)label.transform, WindowSizePadding, TextVerticalInset);
            return note;
        }

        // Creates a raycast-free RectTransform box: the dark full-size base
        // plus the face inset by 1 px, which draws the 1 px black border.
        // Pivot and anchors are centered; the size is set by the caller.
        public static RectTransform CreateBox(Transform parent, string name, Color faceColor)
        {
            // The face is inset 1 px on every side, so 1 px of the black base shows as the border.
            RectTransform box = CreateImage(parent, name, Color.black).rectTransform;
            box.pivot = new Vector2(0.5f, 0.5f);
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            RectTransform face = CreateImage(box, "Face", faceColor).rectTransform;
            Stretch(face, 1f, 1f);
            return box;
        }

        public static Image CreateImage(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);

            Image image = go.GetComponent<Image>();
            image.color = color;
            // Images made here never catch clicks.
            image.raycastTarget = false;
            return image;
        }

        public static TMP_Text CreateLabel(Transform parent, TMP_Text style, string name, float sizeScale)
        {
            GameObject go = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);

            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            if (style != null)
            {
                label.font = style.font;
                label.fontSharedMaterial = style.fontSharedMaterial;
                // The font size never drops below 8: style size 12 at scale 0.5 gives 8, not 6.
                label.fontSize = Mathf.Max(8f, style.fontSize * sizeScale);
            }
            // Always black, whatever color the style label has.
            label.color = Color.black;
            label.raycastTarget = false;
            // Single line with overflow, so the preferred width covers the whole text and the note
            // sizes to it.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        /// <summary>
        /// Anchors to the parent's full rect, inset on each side. An inset of 12 inside a 104-wide
        /// parent leaves 80.
        /// </summary>
        public static void Stretch(RectTransform rect, float horizontalInset, float verticalInset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(horizontalInset, verticalInset);
            rect.offsetMax = new Vector2(-horizontalInset, -verticalInset);
        }
    }
}
