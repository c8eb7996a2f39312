/*
 * Shows one entry of the recent pairings list, with four text columns and a highlight stepped from
 * 0 to 3. Render fills the texts and activates the row, and on its first call it sets step 0 so
 * the column colours get applied. SetHighlightStep scales the highlight image's alpha to the step
 * and switches all texts to the highlight colour at steps 2 and 3. Hide only deactivates the row,
 * keeping its texts and step.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // One Recent pairings row: time / desk / work / cost, optionally tinted by a
    // navy selection bar that fades in three steps (3/3, 2/3, 1/3).
    public sealed class AutoBuilderRecentRowView : MonoBehaviour
    {
        [SerializeField, Tooltip("Navy selection bar behind the row.")]
        private Image highlight;

        [SerializeField, Tooltip("Time column colour.")]
        private Color timeColor = new Color32(96, 96, 96, 255);

        [SerializeField, Tooltip("Desk and work column colour.")]
        private Color textColor = Color.black;

        [SerializeField, Tooltip("Cost column colour.")]
        private Color costColor = new Color32(160, 32, 32, 255);

        [SerializeField, Tooltip("Text colour on the highlight.")]
        private Color highlightTextColor = Color.white;

        [SerializeField, Tooltip("Game time column.")]
        private TMP_Text timeText;

        [SerializeField, Tooltip("Desk column.")]
        private TMP_Text deskText;

        [SerializeField, Tooltip("Work column: Type: old > new.")]
        private TMP_Text workText;

        [SerializeField, Tooltip("Cost column.")]
        private TMP_Text costText;

        /// <summary>
        /// Steps run from 0, no highlight, to this value, full highlight alpha.
        /// </summary>
        public const int HighlightFull = 3;

        /// <summary>
        /// -1 means no step has been set yet, so the first SetHighlightStep(0) is not skipped by
        /// the equality check.
        /// </summary>
        private int highlightStep = -1;
        /// <summary>
        /// The image's own alpha is read once at first use, because later writes replace the image
        /// colour with a faded one; reading it again would fade twice.
        /// </summary>
        private Color highlightColor;
        private bool highlightColorRead;

        public void Render(string time, string desk, string work, string cost)
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            Set(timeText, time);
            Set(deskText, desk);
            Set(workText, work);
            Set(costText, cost);
            if (highlightStep < 0)
            {
                SetHighlightStep(0);
            }
        }

        public void SetHighlightStep(int step)
        {
            // Out-of-range steps are clamped: 5 becomes 3 and -2 becomes 0.
            step = Mathf.Clamp(step, 0, HighlightFull);
            if (highlightStep == step)
            {
                return;
            }
            highlightStep = step;
            if (highlight != null)
            {
                if (!highlightColorRead)
                {
                    highlightColorRead = true;
                    highlightColor = highlight.color;
                }
                // Step 0 disables the image rather than drawing it at zero alpha.
                highlight.enabled = step > 0;
                Color faded = highlightColor;
                // With a base alpha of 0.9, step 2 gives 0.6 and step 1 gives 0.3.
                faded.a = highlightColor.a * step / (float)HighlightFull;
                highlight.color = faded;
            }
            // Step 1 keeps the column colours; the text turns to the highlight colour only from
            // step 2.
            bool lit = step >= 2;
            SetColor(timeText, lit ? highlightTextColor : timeColor);
            SetColor(deskText, lit ? highlightTextColor : textColor);
            SetColor(workText, lit ? highlightTextColor : textColor);
            SetColor(costText, lit ? highlightTextColor : costColor);
        }

        public void Hide()
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        private static void Set(TMP_Text text, string value)
        {
            if (text != null && text.text != value)
            {
                // A null value is written as empty text.
                text.text = value ?? string.Empty;
            }
        }

        private static void SetColor(TMP_Text text, Color color)
        {
            if (text != null)
            {
                text.color = color;
            }
        }
    }
}
