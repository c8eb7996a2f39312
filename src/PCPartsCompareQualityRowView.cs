/*
 * Fills one comparison row. The title and the two quality labels are set as text, and the old and
 * new qualities go to their segmented bars, with each part skipped when it is unassigned.
 */
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Displays one component comparison row with old/current and new/preview quality bars.
    /// </summary>
    public sealed class PCPartsCompareQualityRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TextMeshPro label for this comparison row title.")]
        private TMP_Text Title;

        [SerializeField]
        [Tooltip("Win98 segmented progress bar for the old/current quality.")]
        private Win98ProgressBar OldProgressBar;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for the old/current quality.")]
        private TMP_Text OldQualityTXT;

        [SerializeField]
        [Tooltip("Win98 segmented progress bar for the new/preview quality.")]
        private Win98ProgressBar NewProgressBar;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for the new/preview quality.")]
        private TMP_Text NewQualityTXT;

        public void Render(string title, float oldQuality, string oldQualityText, float newQuality, string newQualityText)
        {
            SetText(Title, title);
            SetText(OldQualityTXT, oldQualityText);
            SetText(NewQualityTXT, newQualityText);

            if (OldProgressBar != null)
            {
                // Values are passed to the bar as given; this method does no range checking.
                OldProgressBar.SetNormalizedValue(oldQuality);
            }

            if (NewProgressBar != null)
            {
                NewProgressBar.SetNormalizedValue(newQuality);
            }
        }

        public void Clear()
        {
            // Clearing blanks the title, shows "-" in both labels and sets both bars to 0.
            Render(string.Empty, 0f, "-", 0f, "-");
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                // Null text is shown as empty.
                text.text = value ?? string.Empty;
            }
        }
    }
}
