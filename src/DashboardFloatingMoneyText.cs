/*
 * Animates one reusable floating amount label on a UI canvas. Initialize wires the labels and
 * canvas group, clamps the timing values and hides the object, and ApplyConfig, ApplyColors and
 * ApplyFontSize can retune it later. Activate places and shows it with a text, after which the
 * caller must call Tick every frame until the lifetime runs out and the instance deactivates
 * itself. Over that time the position follows an eased drift plus a sine arc, the rotation eases
 * back to zero, the scale goes from pop to settle to 1, and the alpha fades over the final
 * fadeSeconds. IsActive and SpawnSequence let an owner tell free instances from live ones and see
 * the order they were spawned in.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class DashboardFloatingMoneyText : MonoBehaviour
    {
        private RectTransform rectTransform;
        private TMP_Text amountLabel;
        private TMP_Text shadowLabel;
        private CanvasGroup canvasGroup;
        private Image background;
        private Image border;
        private Vector2 startPosition;
        private Vector2 driftVelocity;
        private float popScale;
        private float popSeconds;
        private float settleScale;
        private float settleSeconds;
        private float lifetimeSeconds;
        private float fadeSeconds;
        private float arcHeight;
        private float startRotationDegrees;
        private float elapsedSeconds;

        public bool IsActive { get; private set; }

        public int SpawnSequence { get; private set; }

        public void Initialize(
            TMP_Text label,
            TMP_Text shadow,
            CanvasGroup targetCanvasGroup,
            float initialPopScale,
            float popDurationSeconds,
            float settleScaleMultiplier,
            float settleDurationSeconds,
            float durationSeconds,
            float fadeDurationSeconds,
            float arcHeightPixels)
        {
            rectTransform = transform as RectTransform;
            amountLabel = label;
            shadowLabel = shadow;
            canvasGroup = targetCanvasGroup;
            popScale = Mathf.Max(1f, initialPopScale);
            // Lifetime is clamped before the three span clamps below because it is their upper
            // bound. Its 0.05 s floor keeps the progress division in Tick away from zero.
            lifetimeSeconds = Mathf.Max(0.05f, durationSeconds);
            popSeconds = Mathf.Clamp(popDurationSeconds, 0f, lifetimeSeconds);
            settleScale = Mathf.Max(0.01f, settleScaleMultiplier);
            settleSeconds = Mathf.Clamp(settleDurationSeconds, 0f, lifetimeSeconds);
            fadeSeconds = Mathf.Clamp(fadeDurationSeconds, 0f, lifetimeSeconds);
            arcHeight = Mathf.Max(0f, arcHeightPixels);
            // Leaves the instance hidden, transparent and inactive until Activate is called.
            Deactivate();
        }

        public void BindBackgroundImages(Image backgroundImage, Image borderImage)
        {
            background = backgroundImage;
            border = borderImage;
        }

        public void ApplyConfig(
            float initialPopScale,
            float popDurationSeconds,
            float settleScaleMultiplier,
            float settleDurationSeconds,
            float durationSeconds,
            float fadeDurationSeconds,
            float arcHeightPixels,
            Vector2 size)
        {
            // Uses the same clamps as Initialize but leaves elapsedSeconds alone, so a live
            // instance carries on with the new timings from its current time.
            popScale = Mathf.Max(1f, initialPopScale);
            lifetimeSeconds = Mathf.Max(0.05f, durationSeconds);
            popSeconds = Mathf.Clamp(popDurationSeconds, 0f, lifetimeSeconds);
            settleScale = Mathf.Max(0.01f, settleScaleMultiplier);
            settleSeconds = Mathf.Clamp(settleDurationSeconds, 0f, lifetimeSeconds);
            fadeSeconds = Mathf.Clamp(fadeDurationSeconds, 0f, lifetimeSeconds);
            arcHeight = Mathf.Max(0f, arcHeightPixels);

            if (rectTransform != null)
            {
                // Skipped until Initialize has cached the RectTransform. Each axis is floored at 1
                // pixel.
                rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y));
            }
        }

        public void ApplyColors(Color textColor, Color shadowColor, Color backgroundColor, Color borderColor)
        {
            if (amountLabel != null)
            {
                amountLabel.color = textColor;
            }

            if (shadowLabel != null)
            {
                shadowLabel.color = shadowColor;
            }

            if (background != null)
            {
                background.color = backgroundColor;
            }

            if (border != null)
            {
                border.color = borderColor;
            }
        }

        public void ApplyFontSize(float fontSize)
        {
            float safeSize = Mathf.Max(1f, fontSize);

            if (amountLabel != null)
            {
                amountLabel.fontSize = safeSize;
                amountLabel.fontSizeMax = safeSize;
                // The minimum is 55% of the size but never under 10, e.g. 40 gives 22 and 12 gives
                // 10.
                amountLabel.fontSizeMin = Mathf.Max(10f, safeSize * 0.55f);
            }

            if (shadowLabel != null)
            {
                shadowLabel.fontSize = safeSize;
                shadowLabel.fontSizeMax = safeSize;
                shadowLabel.fontSizeMin = Mathf.Max(10f, safeSize * 0.55f);
            }
        }

        public void Activate(
            string amountText,
            Vector2 position,
            Vector2 velocity,
            float rotationDegrees,
            int spawnSequence)
        {
            // Without these references from Initialize, Activate does nothing and IsActive stays
            // false.
            if (rectTransform == null || amountLabel == null || canvasGroup == null)
            {
                return;
            }

            startPosition = position;
            rectTransform.anchoredPosition = position;
            rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotationDegrees);
            // Starts at the pop scale and the given tilt, which Tick then eases back to 1 and 0
            // degrees.
            rectTransform.localScale = Vector3.one * popScale;
            driftVelocity = velocity;
            startRotationDegrees = rotationDegrees;
            elapsedSeconds = 0f;
            SpawnSequence = spawnSequence;
            IsActive = true;
            SetText(amountText ?? string.Empty);
            canvasGroup.alpha = 1f;
            gameObject.SetActive(true);
        }

        public void Tick(float deltaTime)
        {
            if (!IsActive || rectTransform == null || amountLabel == null || canvasGroup == null)
            {
                return;
            }

            elapsedSeconds += deltaTime;
            // With a 1.5 s lifetime, at 0.75 s progress is 0.5 and eased is 0.875, so the drift is
            // velocity × 1.3125. The full drift at the end is velocity × lifetime, and the sine
            // arc peaks at arcHeight at mid-life and is back to 0 at the end.
            float progress = Mathf.Clamp01(elapsedSeconds / lifetimeSeconds);
            float eased = EaseOutCubic(progress);
            Vector2 drift = driftVelocity * (lifetimeSeconds * eased);
            drift.y += Mathf.Sin(progress * Mathf.PI) * arcHeight;
            rectTransform.anchoredPosition = startPosition + drift;
            rectTransform.localRotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.Lerp(startRotationDegrees, 0f, Smooth(progress)));

            // Example with pop 0.1 s and settle 0.2 s: at 0.05 s the scale is between popScale and
            // settleScale. At 0.2 s settle progress is 0.5, so the scale is halfway from
            // settleScale to 1. From 0.3 s on it is 1. With popSeconds 0 the settle branch starts
            // from settleScale at once.
            if (popSeconds > 0f && elapsedSeconds < popSeconds)
            {
                float popProgress = Mathf.Clamp01(elapsedSeconds / popSeconds);
                rectTransform.localScale = Vector3.one * Mathf.Lerp(popScale, settleScale, EaseOutCubic(popProgress));
            }
            else if (settleSeconds > 0f && elapsedSeconds < popSeconds + settleSeconds)
            {
                float settleProgress = Mathf.Clamp01((elapsedSeconds - popSeconds) / settleSeconds);
                rectTransform.localScale = Vector3.one * Mathf.Lerp(settleScale, 1f, Smooth(settleProgress));
            }
            else
            {
                rectTransform.localScale = Vector3.one;
            }

            // With a lifetime of 1.5 and a fade of 0.5, fading starts at 1.0, and at 1.25 alpha is
            // 1 − Smooth(0.5) = 0.5. A zero fade drops alpha straight to 0 on the tick that
            // reaches the lifetime.
            float fadeStart = lifetimeSeconds - fadeSeconds;
            if (elapsedSeconds >= fadeStart)
            {
                canvasGroup.alpha = fadeSeconds > 0f
                    ? 1f - Smooth(Mathf.Clamp01((elapsedSeconds - fadeStart) / fadeSeconds))
                    : 0f;
            }

            if (elapsedSeconds >= lifetimeSeconds)
            {
                Deactivate();
            }
        }

        /// <summary>
        /// The null checks let this run from Initialize and before any Activate. It resets the
        /// scale, rotation, alpha and text but keeps the last position and SpawnSequence.
        /// </summary>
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

            if (rectTransform != null)
            {
                rectTransform.localScale = Vector3.one;
                rectTransform.localRotation = Quaternion.identity;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            gameObject.SetActive(false);
        }

        private void SetText(string text)
        {
            amountLabel.text = text;

            if (shadowLabel != null)
            {
                shadowLabel.text = text;
            }
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ on a clamped input: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            float clamped = Mathf.Clamp01(value);
            return clamped * clamped * (3f - 2f * clamped);
        }

        private static float EaseOutCubic(float value)
        {
            // Ease-out cubic 1 − (1 − t)³, fast at first and slow at the end: 0.5 gives 0.875.
            float inverse = 1f - Mathf.Clamp01(value);
            return 1f - (inverse * inverse * inverse);
        }
    }
}
