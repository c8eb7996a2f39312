/*
 * Shows one difficulty's name, bomb count and hover tooltip, and reports clicks on its button
 * through the Selected event, carrying the difficulty set on the component.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One row of the Bombduster difficulty menu: clicking the row's button
    /// raises <see cref="Selected"/> with its difficulty, the labels show the
    /// difficulty name and bomb count, and a hover tooltip carries extra details.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BombdusterDifficultyOptionView : MonoBehaviour
    {
        [SerializeField, Tooltip("Difficulty started when this option is clicked.")]
        private BombdusterDifficulty difficulty;

        [SerializeField, Tooltip("Button that selects this difficulty. Uses the Button on this GameObject when empty.")]
        private Button button;

        [SerializeField, Tooltip("Difficulty name label.")]
        private TMP_Text nameLabel;

        [SerializeField, Tooltip("Bomb count label shown next to the bomb icon.")]
        private TMP_Text detailsLabel;

        [SerializeField, Tooltip("Hover tooltip that shows the best time and win reward. Uses the TooltipTriggerView on this GameObject when empty.")]
        private TooltipTriggerView tooltipTrigger;

        private string tooltipTitle, tooltipBody;

        public event Action<BombdusterDifficulty> Selected;

        public BombdusterDifficulty Difficulty { get { return difficulty; } }

        private void OnEnable()
        {
            if (button != null)
            {
                // Removing before adding keeps one click listener however often the row is
                // enabled; OnDisable removes it again.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
                // Ensures the button carries the click sound component.
                ButtonClickSfx.Ensure(button);
            }
        }

        private void OnDisable()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        public void SetTexts(string displayName, string bombCount)
        {
            SetText(nameLabel, displayName);
            SetText(detailsLabel, bombCount);
        }

        public void SetTooltip(string title, string body)
        {
            // An unchanged title and body skip the tooltip update; with no trigger assigned the
            // texts are not stored either.
            if (tooltipTrigger == null || (string.Equals(tooltipTitle, title, StringComparison.Ordinal) && string.Equals(tooltipBody, body, StringComparison.Ordinal)))
            {
                return;
            }

            tooltipTitle = title;
            tooltipBody = body;
            tooltipTrigger.SetTooltipContent(title, body);
        }

        private void HandleClicked()
        {
            Selected?.Invoke(difficulty);
        }

        private static void SetText(TMP_Text label, string text)
        {
            // Assigns only when the text differs, so repeated refreshes with the same strings
            // leave the label untouched.
            if (label != null && !string.Equals(label.text, text, StringComparison.Ordinal))
            {
                label.text = text;
            }
        }

        private void OnValidate()
        {
            // Editor-time fill-in from this GameObject when the references are left empty.
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            if (tooltipTrigger == null)
            {
                tooltipTrigger = GetComponent<TooltipTriggerView>();
            }
        }
    }
}
