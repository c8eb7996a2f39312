/*
 * Static helpers that create UGUI objects from code and set their anchors, plus the shared colors
 * of the SyveTra window. The Create methods make a named RectTransform child and add an Image or
 * TextMeshProUGUI that ignores pointer raycasts by default; callers then place it with
 * PlaceTopLeft or PlaceCenter. The Set helpers write a value only when it differs from the current
 * one. FormatClock turns seconds into a minutes-and-seconds label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace InternetCafeIdle
{
    /// <summary>
    /// Small runtime helpers to build the SyveTra window out of UGUI pieces.
    /// </summary>
    internal static class SyveTraUi
    {
        public const float Pixel = 4f;
        /// <summary>
        /// Unity's built-in UI layer index, used only for an object created without a parent.
        /// </summary>
        public const int UiLayer = 5;

        public static readonly Color TextWhite = new Color32(244, 248, 255, 255);
        public static readonly Color TextSoft = new Color32(182, 204, 232, 255);
        public static readonly Color MoneyGreen = new Color32(96, 238, 104, 255);
        public static readonly Color PriceRed = new Color32(255, 94, 94, 255);
        public static readonly Color AccentOrange = new Color32(255, 168, 66, 255);
        public static readonly Color OutlineColor = new Color32(5, 11, 22, 255);
        public static readonly Color DividerColor = new Color32(120, 150, 190, 150);

        public static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent == null ? UiLayer : parent.gameObject.layer;
            RectTransform rect = (RectTransform)go.transform;
            // Passing false for worldPositionStays keeps the new object's default local position,
            // rotation and scale instead of compensating for the parent's transform.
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

        /// <summary>
        /// x and y measure right and down from the parent's top-left corner; y is negated because
        /// anchored positions grow upward. Example: x 12, y 60 gives anchoredPosition (12, -60).
        /// </summary>
        public static RectTransform PlaceTopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Anchors to the parent's bottom-left corner, so position is the child's center measured
        /// right and up from that corner.
        /// </summary>
        public static RectTransform PlaceCenter(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        public static Image CreateImage(string name, Transform parent, Sprite sprite, Color color, bool raycastTarget = false)
        {
            Image image = CreateRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = raycastTarget;
            return image;
        }

        /// <summary>
        /// Nine-slice image. A larger multiplier raises the effective pixels per unit, which draws
        /// the sprite's borders thinner.
        /// </summary>
        public static Image CreateSliced(string name, Transform parent, Sprite sprite, float pixelsPerUnitMultiplier = 1f, bool raycastTarget = false)
        {
            Image image = CreateImage(name, parent, sprite, Color.white, raycastTarget);
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = pixelsPerUnitMultiplier;
            return image;
        }

        /// <summary>
        /// Defaults to a single line that overflows its rect; callers that need wrapping, such as
        /// the tooltip, switch textWrappingMode afterwards. A null material keeps the font's
        /// default material.
        /// </summary>
        public static TextMeshProUGUI CreateText(string name, Transform parent, TMP_FontAsset font, Material material, float size, Color color, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI text = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            if (material != null)
            {
                text.fontSharedMaterial = material;
            }
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Copies the font's material so the outline settings leave the font asset's own material
        /// unchanged, and DontSave keeps the copy out of saved scenes. Face dilate is set to half
        /// the outline width. Returns null when the font or its material is missing, which
        /// CreateText treats as using the default material.
        /// </summary>
        public static Material CreateOutlinedMaterial(TMP_FontAsset font, float outlineWidth)
        {
            if (font == null || font.material == null)
            {
                return null;
            }
            Material material = new Material(font.material);
            material.name = font.name + " SyveTra Outline";
            material.hideFlags = HideFlags.DontSave;
            material.SetColor(ShaderUtilities.ID_OutlineColor, OutlineColor);
            material.SetFloat(ShaderUtilities.ID_OutlineWidth, outlineWidth);
            material.SetFloat(ShaderUtilities.ID_FaceDilate, outlineWidth * 0.5f);
            return material;
        }

        /// <summary>
        /// With transition None, visual feedback is left to the caller, and navigation mode None
        /// keeps keyboard or controller navigation from selecting the button.
        /// </summary>
        public static Button AddButton(Image target)
        {
            Button button = target.gameObject.AddComponent<Button>();
            button.targetGraphic = target;
            button.transition = Selectable.Transition.None;
            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            return button;
        }

        /// <summary>
        /// The Set helpers ignore a null target and skip the assignment when the value already
        /// matches, so calling them every frame with unchanged data leaves the component untouched.
        /// </summary>
        public static void SetActive(Component component, bool active)
        {
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        public static void SetText(TMP_Text text, string value)
        {
            if (text != null && !string.Equals(text.text, value, System.StringComparison.Ordinal))
            {
                text.text = value;
            }
        }

        public static void SetColor(Graphic graphic, Color color)
        {
            if (graphic != null && graphic.color != color)
            {
                graphic.color = color;
            }
        }

        public static void SetSprite(Image image, Sprite sprite)
        {
            if (image != null && image.sprite != sprite)
            {
                image.sprite = sprite;
            }
        }

        /// <summary>
        /// Negative input is clamped to 0, fractions are floored, and minutes are not wrapped into
        /// hours. Example: 125.7 gives 2:05 and 3725 gives 62:05. Invariant culture keeps the
        /// digits the same in every locale.
        /// </summary>
        public static string FormatClock(double seconds)
        {
            int total = System.Math.Max(0, (int)System.Math.Floor(seconds));
            int minutes = total / 60;
            int remainder = total % 60;
            return minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + remainder.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
