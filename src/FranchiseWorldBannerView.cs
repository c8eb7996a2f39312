/*
 * Shows a one-line headline in a bordered box sized to its text, blinks its colours, and hides it
 * after a set time. Show measures the text, resizes the border, resets the clock and enables the
 * component so Update runs. Update advances unscaled time, picks the blink half and hands it to
 * Apply, which only repaints when the half changes. Hide, or the timer running out, deactivates
 * the box and stops Update again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// A headline banner: a bordered box with the banner text. <see cref="Show"/> brings it up. It blinks,
    /// and it hides itself after <c>showSeconds</c> (unscaled).
    /// </summary>
    public sealed class FranchiseWorldBannerView : MonoBehaviour
    {
        [SerializeField, Min(0.1f), Tooltip("Seconds the banner shows (unscaled).")]
        private float showSeconds = 3f;
        [SerializeField, Min(0.05f), Tooltip("One blink cycle (the second half uses the blink colours).")]
        private float blinkSeconds = 0.5f;
        [SerializeField, Tooltip("Banner box (its Image is the border); sized to the text.")]
        private Image border;
        [SerializeField, Tooltip("Banner text.")]
        private TMP_Text label;
        [SerializeField, Tooltip("Horizontal padding per side, canvas units.")]
        private float padding = 44f;
        [SerializeField, Tooltip("Border and text colour.")]
        private Color color = new Color32(0x25, 0xE0, 0x25, 0xFF);
        [SerializeField, Tooltip("Border colour in the blink half.")]
        private Color blinkBorderColor = new Color32(0x0F, 0x6A, 0x0F, 0xFF);
        [SerializeField, Tooltip("Text colour in the blink half.")]
        private Color blinkTextColor = new Color32(0xB8, 0xFF, 0xB8, 0xFF);

        /// <summary>
        /// Unscaled seconds since the last Show; Update compares it with showSeconds.
        /// </summary>
        private float age;
        /// <summary>
        /// Colour half last painted: 0 normal, 1 blink, -1 none yet, which forces the next Apply to
        /// paint.
        /// </summary>
        private int phase = -1;

        /// <summary>True while the banner is up.</summary>
        public bool IsShowing
        {
            get { return border != null && border.gameObject.activeSelf; }
        }

        /// <summary>The banner text (empty without a label).</summary>
        public string Text
        {
            get { return label != null ? label.text : string.Empty; }
        }

        private void Awake()
        {
            if (border != null)
            {
                border.gameObject.SetActive(false);
            }

            // Update stays off until Show, so a hidden banner costs nothing per frame.
            enabled = false;
        }

        /// <summary>Shows the banner with <paramref name="text"/> for <c>showSeconds</c>.</summary>
        public void Show(string text)
        {
            // Empty text, or an unassigned box or label, leaves the banner exactly as it was.
            if (border == null || label == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            FranchiseWorldText.FitDosFont(label, text);
            label.text = text;
            RectTransform rect = border.rectTransform;
            float width = label.GetPreferredValues(text).x + (padding * 2f);
            // Preferred text width plus padding on both sides, rounded up to an even number so
            // half the width is whole: 201.3 becomes ceil(100.65) × 2 = 202.
            rect.sizeDelta = new Vector2(Mathf.Ceil(width * 0.5f) * 2f, rect.sizeDelta.y);
            age = 0f;
            // Resetting phase makes Apply(0) repaint even when the previous banner ended in the
            // normal half.
            phase = -1;
            border.gameObject.SetActive(true);
            enabled = true;
            Apply(0);
        }

        /// <summary>Hides the banner now.</summary>
        public void Hide()
        {
            if (border != null)
            {
                border.gameObject.SetActive(false);
            }

            enabled = false;
        }

        private void Update()
        {
            age += Time.unscaledDeltaTime;
            if (age >= showSeconds)
            {
                Hide();
                return;
            }

            // The second half of each cycle blinks: with 0.5 s, age 0.3 gives 0.3 ≥ 0.25 (blink)
            // and age 0.6 gives 0.1 (normal).
            bool blink = (age % blinkSeconds) >= (blinkSeconds * 0.5f);
            Apply(blink ? 1 : 0);
        }

        private void Apply(int next)
        {
            if (next == phase)
            {
                return;
            }

            phase = next;
            border.color = next == 0 ? color : blinkBorderColor;
            label.color = next == 0 ? color : blinkTextColor;
        }
    }
}
