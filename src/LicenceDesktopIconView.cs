/*
 * Shows one licence title as a desktop icon, with its sprite, selection highlight and label set
 * entirely by the caller. The host calls Initialize once with a selection callback, then calls
 * Render whenever ownership or selection changes. Button clicks come back through HandleClicked as
 * this icon's title key. The inspector-assigned sprites and tint are exposed read-only, so other
 * views can reuse the same art for this title.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Renders one licence title as a desktop icon. Knows nothing about licence state; the
    /// desktop window pushes owned/selected state, and clicks are reported through a callback.
    /// </summary>
    public sealed class LicenceDesktopIconView : MonoBehaviour
    {
        /// <summary>
        /// Passed unchanged to the selection callback on click, so it has to match the key the host
        /// uses to find the title.
        /// </summary>
        [SerializeField]
        [Tooltip("Licence title key from LicenceBalance.Titles (for example FRAGLINE).")]
        private string titleKey;

        [SerializeField]
        [Tooltip("Disc sprite shown when the title is owned (Licences_Disc_<KEY>).")]
        private Sprite discSprite;

        [SerializeField]
        [Tooltip("Empty slot sprite shown when the title is not owned.")]
        private Sprite slotSprite;

        [SerializeField]
        [Tooltip("Tint of the label ring on the small disc icon in the Licence Summary list.")]
        private Color summaryTint = Color.white;

        [SerializeField]
        [Tooltip("Icon image that switches between the disc and the empty slot.")]
        private Image graphicImage;

        [SerializeField]
        [Tooltip("Navy highlight behind the label, visible only while this icon is selected.")]
        private GameObject selectionHighlight;

        [SerializeField]
        [Tooltip("Extra width and height of the selection highlight around the label text.")]
        private Vector2 selectionPadding = new Vector2(10f, 2f);

        [SerializeField]
        [Tooltip("Title name label under the icon.")]
        private TMP_Text label;

        [SerializeField]
        [Tooltip("Button that selects this title.")]
        private Button button;

        /// <summary>
        /// Set by Initialize. While it is null, clicks do nothing.
        /// </summary>
        private Action<string> selectCallback;

        public string TitleKey => titleKey;

        public Sprite DiscSprite => discSprite;

        public Sprite SlotSprite => slotSprite;

        public Color SummaryTint => summaryTint;

        public void Initialize(Action<string> onSelected)
        {
            selectCallback = onSelected;
            if (button != null)
            {
                // Removing before adding stops a repeated Initialize from registering
                // HandleClicked twice, which would report each click twice.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void Render(string titleName, bool owned, bool selected)
        {
            if (graphicImage != null)
            {
                // Owned titles show the disc and others show the empty slot. The sprite is
                // reassigned only when it differs.
                Sprite target = owned ? discSprite : slotSprite;
                if (graphicImage.sprite != target)
                {
                    graphicImage.sprite = target;
                }
            }

            if (selectionHighlight != null && selectionHighlight.activeSelf != selected)
            {
                selectionHighlight.SetActive(selected);
            }

            if (label != null)
            {
                label.text = titleName;
            }

            // Only a visible highlight is resized. A hidden one keeps whatever size it last had.
            if (selected)
            {
                FitSelectionToLabel(titleName);
            }
        }

        /// <summary>
        /// Sizes the highlight to the label's preferred size, capped at the label width.
        /// </summary>
        private void FitSelectionToLabel(string titleName)
        {
            RectTransform rect = selectionHighlight != null
                ? selectionHighlight.transform as RectTransform
                : null;
            if (rect == null || label == null)
            {
                return;
            }

            // The label width is passed to the measurement and also caps the result, so the
            // highlight never grows wider than the label plus padding. Example: with a label 120
            // wide, text measured at 150 by 18 and the default padding, the highlight becomes 130
            // by 20.
            float maxWidth = label.rectTransform.rect.width;
            Vector2 preferred = label.GetPreferredValues(titleName, maxWidth, 0f);
            rect.sizeDelta = new Vector2(
                Mathf.Min(preferred.x, maxWidth) + selectionPadding.x,
                preferred.y + selectionPadding.y);
        }

        /// <summary>
        /// Detaches the click handler so the button stops calling into this component once it is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        private void HandleClicked()
        {
            selectCallback?.Invoke(titleKey);
        }
    }
}
