/*
 * Shows one comparison row as three TextMeshPro labels: a title, the current value and the preview
 * value. Clear resets the row through Render, leaving the title blank and a dash in both value
 * columns.
 */
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class PCPartsCompareTextRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TextMeshPro label for this comparison row title.")]
        private TMP_Text Title;

        [SerializeField]
        [Tooltip("TextMeshPro label for the old/current value.")]
        private TMP_Text Old;

        [SerializeField]
        [Tooltip("TextMeshPro label for the new/preview value.")]
        private TMP_Text New;

        public void Render(string title, string oldValue, string newValue)
        {
            SetText(Title, title);
            SetText(Old, oldValue);
            SetText(New, newValue);
        }

        public void Clear()
        {
            Render(string.Empty, "-", "-");
        }

        /// <summary>
        /// Skips a label left unassigned in the Inspector and writes null as empty text, so Render
        /// and Clear never throw on a partly wired row.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
