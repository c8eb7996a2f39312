/*
 * Shows a money amount as a small framed UI label that pops in, drifts along an arc away from a
 * world position, untilts, and fades out. Build creates the child hierarchy once: a drop-shadow
 * panel, a border, a background, two highlight strips, and shadow and main text labels. ApplyStyle
 * clamps and stores the timing, size and colour values and pushes them onto those children.
 * Activate places and shows the label, then each Tick advances elapsed time and re-poses it
 * through ApplyPose until the lifetime ends and Deactivate hides it. Build must run before
 * ApplyStyle and Activate, since both skip children that are still null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class CafeWorldFloatingMoneyText : MonoBehaviour
    {
        private RectTransform rectTransform;
        private CanvasGroup canvasGroup;
        private TextMeshProUGUI amountLabel;
        private TextMeshProUGUI shadowLabel;
        private Image background;
        private Image border;
        /// <summary>
        /// Clamped copy of the last style passed to ApplyStyle. The default struct has zero
        /// lifetime, so without ApplyStyle the first Tick deactivates the label at once.
        /// </summary>
        private Style style;
        private Vector3 worldAnchor;
        /// <summary>
        /// Measured in UI pixels and turned into world units in ApplyPose through
        /// worldUnitsPerUiPixel.
        /// </summary>
        private Vector2 basePixelOffset;
        /// <summary>
        /// Pixels per second; the whole drift over one lifetime is this times LifetimeSeconds,
        /// eased so most of it happens early.
        /// </summary>
        private Vector2 driftVelocityPixels;
        private float startRotationDegrees;
        private float elapsedSeconds;
        /// <summary>
        /// Stops repeated Build calls from adding a second set of child objects.
        /// </summary>
        private bool built;

        public bool IsActive { get; private set; }
        /// <summary>
        /// Only stored from Activate; nothing in this class reads it.
        /// </summary>
        public int SpawnSequence { get; private set; }

        public struct Style
        {
            public float PopScale;
            public float PopSeconds;
            public float SettleScale;
            public float SettleSeconds;
            public float LifetimeSeconds;
            public float FadeSeconds;
            public float ArcHeightPixels;
            public float FontSize;
            public Vector2 SizePixels;
            public Color TextColor;
            public Color TextShadowColor;
            public Color BackgroundColor;
            public Color BorderColor;
        }

        public void Build(
            TMP_FontAsset font,
            Material fontMaterial,
            FontStyles fontStyle,
            Color panelShadowColor,
            Color highlightColor,
            Vector2 textShadowOffset)
        {
            if (built)
            {
                return;
            }

            // Set before the children are created, so a second call returns even if this one
            // throws partway through.
            built = true;
            rectTransform = GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                rectTransform = gameObject.AddComponent<RectTransform>();
            }

            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // With centred anchors and pivot, sizeDelta equals the pixel size, and rotation and
            // scale act around the centre.
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);

            // Equal min and max offsets keep the panel the same size but shift it 3 px right and 3
            // px down. It is created first, so later siblings draw over it.
            CreateStretchImage(rectTransform, "PanelShadow", panelShadowColor, new Vector2(3f, -3f), new Vector2(3f, -3f));
            RectTransform borderRect = CreateStretchImage(rectTransform, "Border", Color.black, Vector2.zero, Vector2.zero);
            border = borderRect.GetComponent<Image>();

            // The 1 px inset on every side leaves the border colour showing as a one-pixel frame
            // around the background.
            RectTransform backgroundRect = CreateStretchImage(borderRect, "Background", Color.white, Vector2.one, -Vector2.one);
            background = backgroundRect.GetComponent<Image>();

            // The strip is 2 px tall and sits 2 px below the top edge. Its width is the border
            // width minus 4, leaving 2 px on each side.
            RectTransform topHighlight = CreateImageRect(borderRect, "TopHighlight", highlightColor);
            topHighlight.anchorMin = new Vector2(0f, 1f);
            topHighlight.anchorMax = new Vector2(1f, 1f);
            topHighlight.pivot = new Vector2(0.5f, 1f);
            topHighlight.anchoredPosition = new Vector2(0f, -2f);
            topHighlight.sizeDelta = new Vector2(-4f, 2f);

            // This strip mirrors the top one on the left edge: 2 px wide, 2 px in, and 4 px
            // shorter than the border.
            RectTransform leftHighlight = CreateImageRect(borderRect, "LeftHighlight", highlightColor);
            leftHighlight.anchorMin = Vector2.zero;
            leftHighlight.anchorMax = new Vector2(0f, 1f);
            leftHighlight.pivot = new Vector2(0f, 0.5f);
            leftHighlight.anchoredPosition = new Vector2(2f, 0f);
            leftHighlight.sizeDelta = new Vector2(2f, -4f);

            // The shadow label is created before the amount label, so it draws underneath, offset
            // by textShadowOffset.
            shadowLabel = CreateLabel(borderRect, "AmountShadow", textShadowOffset, font, fontMaterial, fontStyle);
            amountLabel = CreateLabel(borderRect, "Amount", Vector2.zero, font, fontMaterial, fontStyle);
        }

        /// <summary>
        /// Clamping keeps ApplyPose's divisions and phases sane. For example, PopScale 0.8 becomes
        /// 1, LifetimeSeconds 0 becomes 0.05, and PopSeconds 2 with lifetime 1.2 becomes 1.2.
        /// </summary>
        public void ApplyStyle(Style targetStyle)
        {
            style = targetStyle;
            style.PopScale = Mathf.Max(1f, style.PopScale);
            style.LifetimeSeconds = Mathf.Max(0.05f, style.LifetimeSeconds);
            style.PopSeconds = Mathf.Clamp(style.PopSeconds, 0f, style.LifetimeSeconds);
            style.SettleScale = Mathf.Max(0.01f, style.SettleScale);
            style.SettleSeconds = Mathf.Clamp(style.SettleSeconds, 0f, style.LifetimeSeconds);
            style.FadeSeconds = Mathf.Clamp(style.FadeSeconds, 0f, style.LifetimeSeconds);
            style.ArcHeightPixels = Mathf.Max(0f, style.ArcHeightPixels);
            style.FontSize = Mathf.Max(1f, style.FontSize);
            style.SizePixels.x = Mathf.Max(1f, style.SizePixels.x);
            style.SizePixels.y = Mathf.Max(1f, style.SizePixels.y);

            // If Build has not run, these children are null, so only the style is stored.
            if (rectTransform != null)
            {
                rectTransform.sizeDelta = style.SizePixels;
            }

            if (border != null)
            {
                border.color = style.BorderColor;
            }

            if (background != null)
            {
                background.color = style.BackgroundColor;
            }

            ApplyLabelStyle(amountLabel, style.TextColor);
            ApplyLabelStyle(shadowLabel, style.TextShadowColor);
        }

        public void Activate(
            string amountText,
            Vector3 anchorWorldPosition,
            Vector2 startPixelOffset,
            Vector2 driftVelocity,
            float rotationDegrees,
            int spawnSequence,
            float worldUnitsPerUiPixel)
        {
            // Without Build this call does nothing, and IsActive stays false.
            if (rectTransform == null || amountLabel == null || canvasGroup == null)
            {
                return;
            }

            worldAnchor = anchorWorldPosition;
            basePixelOffset = startPixelOffset;
            driftVelocityPixels = driftVelocity;
            startRotationDegrees = rotationDegrees;
            elapsedSeconds = 0f;
            SpawnSequence = spawnSequence;
            IsActive = true;
            // Null text becomes empty, and the shadow label mirrors the same string.
            amountLabel.text = amountText ?? string.Empty;
            if (shadowLabel != null)
            {
                shadowLabel.text = amountLabel.text;
            }

            canvasGroup.alpha = 1f;
            gameObject.SetActive(true);
            // Posing right away keeps the first visible frame from showing the previous
            // activation's position, scale or alpha.
            ApplyPose(worldUnitsPerUiPixel);
        }

        public void Tick(float deltaTime, float worldUnitsPerUiPixel)
        {
            if (!IsActive || rectTransform == null || canvasGroup == null)
            {
                return;
            }

            // Negative deltas are ignored, so time never runs backward.
            elapsedSeconds += Mathf.Max(0f, deltaTime);
            // Once the lifetime is reached, the label is hidden rather than posed one last time.
            if (elapsedSeconds >= style.LifetimeSeconds)
            {
                Deactivate();
                return;
            }

            ApplyPose(worldUnitsPerUiPixel);
        }

        public void Deactivate()
        {
            IsActive = false;
            elapsedSeconds = 0f;
            if (amountLabel != null)
            {
                amountLabel.text = string.Empty;
            }

            if (shadowLabel != null)
            {
                shadowLabel.text = string.Empty;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            gameObject.SetActive(false);
        }

        private void ApplyPose(float worldUnitsPerUiPixel)
        {
            // The small floor keeps position and scale from collapsing to zero or flipping when
            // the caller passes zero or a negative value.
            float unitsPerPixel = Mathf.Max(0.000001f, worldUnitsPerUiPixel);
            float progress = Mathf.Clamp01(elapsedSeconds / style.LifetimeSeconds);
            float distanceProgress = EaseOutCubic(progress);
            // Example: velocity (0, 40) and lifetime 1.5 give 60 px of drift at the end. At
            // halfway the eased value is 0.875, giving 52.5 px.
            Vector2 offset = driftVelocityPixels * (style.LifetimeSeconds * distanceProgress);
            // The sine adds a hump that reaches ArcHeightPixels at mid-life and returns to 0 at
            // the end.
            offset.y += Mathf.Sin(progress * Mathf.PI) * style.ArcHeightPixels;

            Vector2 totalOffset = basePixelOffset + offset;
            transform.position = worldAnchor + new Vector3(totalOffset.x * unitsPerPixel, totalOffset.y * unitsPerPixel, 0f);
            // The tilt eases from startRotationDegrees to upright over the whole lifetime using
            // smoothstep.
            transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(startRotationDegrees, 0f, Smooth(progress)));

            float scaleMultiplier;
            // Scale has three phases: pop (PopScale easing to SettleScale), settle (SettleScale to
            // 1), then 1. With PopScale 1.4, SettleScale 0.9, PopSeconds 0.1 and SettleSeconds
            // 0.2, the scale is 0.9625 at 0.05 s, 0.95 at 0.2 s, and 1 from 0.3 s.
            if (style.PopSeconds > 0f && elapsedSeconds < style.PopSeconds)
            {
                float popProgress = Mathf.Clamp01(elapsedSeconds / style.PopSeconds);
                scaleMultiplier = Mathf.Lerp(style.PopScale, style.SettleScale, EaseOutCubic(popProgress));
            }
            else if (style.SettleSeconds > 0f && elapsedSeconds < style.PopSeconds + style.SettleSeconds)
            {
                float settleProgress = Mathf.Clamp01((elapsedSeconds - style.PopSeconds) / style.SettleSeconds);
                scaleMultiplier = Mathf.Lerp(style.SettleScale, 1f, Smooth(settleProgress));
            }
            else
            {
                scaleMultiplier = 1f;
            }

            // The rect is sized in UI pixels, so scaling by unitsPerPixel makes one pixel span
            // that many world units.
            transform.localScale = Vector3.one * (unitsPerPixel * scaleMultiplier);

            // Fading covers only the last FadeSeconds. With lifetime 1.5 and fade 0.5 it starts at
            // 1.0 s, and at 1.25 s the alpha is 1 minus smoothstep(0.5), which is 0.5.
            float fadeStartSeconds = style.LifetimeSeconds - style.FadeSeconds;
            if (elapsedSeconds >= fadeStartSeconds)
            {
                float fade = style.FadeSeconds > 0f
                    ? 1f - Smooth(Mathf.Clamp01((elapsedSeconds - fadeStartSeconds) / style.FadeSeconds))
                    : 0f;
                canvasGroup.alpha = fade;
            }
            else
            {
                canvasGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Auto-sizing may shrink text to 55 % of FontSize but not below 10. FontSize 24 gives a
        /// minimum of 13.2, and FontSize 12 gives 10.
        /// </summary>
        private void ApplyLabelStyle(TMP_Text label, Color color)
        {
            if (label == null)
            {
                return;
            }

            label.color = color;
            label.fontSize = style.FontSize;
            label.fontSizeMax = style.FontSize;
            label.fontSizeMin = Mathf.Max(10f, style.FontSize * 0.55f);
        }

        private static TextMeshProUGUI CreateLabel(Transform parent, string objectName, Vector2 offset, TMP_FontAsset font, Material fontMaterial, FontStyles fontStyle)
        {
            // The label stretches over its parent, inset 8 px horizontally and 2 px vertically,
            // and the whole box is shifted by offset.
            GameObject labelObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.SetParent(parent, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(8f, 2f) + offset;
            labelRect.offsetMax = new Vector2(-8f, -2f) + offset;

            TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Center;
            label.enableAutoSizing = true;
            label.fontStyle = fontStyle;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            if (font != null)
            {
                label.font = font;
            }

            if (fontMaterial != null)
            {
                // Instantiate gives each label its own material copy, so changes to one label's
                // material leave the shared asset alone.
                label.fontMaterial = Instantiate(fontMaterial);
            }

            return label;
        }

        /// <summary>
        /// Anchors stretch the rect over its parent; offsetMin and offsetMax then inset or shift
        /// its edges in pixels.
        /// </summary>
        private static RectTransform CreateStretchImage(Transform parent, string objectName, Color color, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform rect = CreateImageRect(parent, objectName, color);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        private static RectTransform CreateImageRect(Transform parent, string objectName, Color color)
        {
            GameObject imageObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rect = imageObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            // These images are not hit by UI raycasts, so they do not block clicks on elements
            // beneath them.
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Smoothstep on the clamped input: 0.25 gives 0.15625, and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            float clamped = Mathf.Clamp01(value);
            return clamped * clamped * (3f - 2f * clamped);
        }

        /// <summary>
        /// Ease-out cubic, fast at first and slow at the end: 0.5 gives 0.875.
        /// </summary>
        private static float EaseOutCubic(float value)
        {
            float clamped = 1f - Mathf.Clamp01(value);
            return 1f - clamped * clamped * clamped;
        }
    }
}
