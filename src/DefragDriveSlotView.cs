/*
 * Drives one card in the defragment drive list, filled by one of two render calls. Render shows a
 * desk's disk: its name, junk fill bar, percent or full label, selection highlight, full marker
 * and a boost tooltip. RenderAutomation reuses the same widgets for an automation entry, showing a
 * caller-supplied status and clearing selection and the full marker. Either call sets SlotIndex,
 * which a click passes to the callback given to Initialize. The label's inspector color is
 * captured on first render so it can be restored after the full color is used.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One card representing a desk's disk: a Button root (clickable) with a
    /// desk-name label, a junk progress bar (with a percentage label beside it), and
    /// a tooltip trigger on the card itself. Clicking the card selects that drive for
    /// the defragment session; the selected drive is highlighted.
    /// </summary>
    public sealed class DefragDriveSlotView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Card button that selects this drive.")]
        private Button button;

        [SerializeField]
        [Tooltip("Shown while this drive is the selected one.")]
        private GameObject selectedVisual;

        [SerializeField]
        [Tooltip("Desk name label, for example Desk-01.")]
        private TMP_Text deskNameText;

        [SerializeField]
        [Tooltip("Segmented bar showing how full the disk is with junk.")]
        private Win98SegmentedProgressBar junkBar;

        [SerializeField]
        [Tooltip("Junk percentage label next to the bar. Shows Full when the disk is full.")]
        private TMP_Text junkPercentText;

        [SerializeField]
        [Tooltip("Color of the percentage label when the disk is full.")]
        private Color fullTextColor = new Color(0.75f, 0f, 0f, 1f);

        [SerializeField]
        [Tooltip("Tooltip trigger on the card that shows the desk's total boost.")]
        private TooltipTriggerView tooltipTrigger;

        [SerializeField]
        [Tooltip("Black \"!\" corner shown while the disk is full.")]
        private GameObject fullMarker;

        private Action<int> selectionCallback;
        /// <summary>
        /// Read from the label on first render, then used to restore the color after a full state.
        /// </summary>
        private Color normalTextColor;
        private bool hasNormalTextColor;

        /// <summary>
        /// Stays -1 until a render call sets it; clicks are ignored until then.
        /// </summary>
        public int SlotIndex { get; private set; } = -1;

        /// <summary>
        /// The listener is removed before being added, so calling Initialize again does not
        /// register the handler twice.
        /// </summary>
        public void Initialize(Action<int> onSelected)
        {
            selectionCallback = onSelected;
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        /// <summary>
        /// When full, the label shows localized full text in fullTextColor. Otherwise junkFill01 is
        /// shown as a regional percentage in the original color. The boost text is inserted into a
        /// localized tooltip template.
        /// </summary>
        public void Render(int slotIndex, string deskName, float junkFill01, bool isFull, string boostText, bool isSelected)
        {
            SlotIndex = slotIndex;

            if (deskNameText != null)
            {
                deskNameText.text = deskName;
            }

            if (junkBar != null)
            {
                junkBar.SetNormalizedValue(junkFill01);
            }

            if (junkPercentText != null)
            {
                if (!hasNormalTextColor)
                {
                    normalTextColor = junkPercentText.color;
                    hasNormalTextColor = true;
                }

                junkPercentText.text = isFull
                    ? Loc.Get("defrag.drive.full")
                    : RegionalFormat.FormatRatioAsPercent(junkFill01);
                junkPercentText.color = isFull ? fullTextColor : normalTextColor;
            }

            if (selectedVisual != null && selectedVisual.activeSelf != isSelected)
            {
                selectedVisual.SetActive(isSelected);
            }

            SetFullMarker(isFull);

            if (tooltipTrigger != null)
            {
                tooltipTrigger.SetTooltipContent(deskName, Loc.Format("defrag.drive.tooltip.boost", boostText));
            }
        }

        /// <summary>
        /// SlotIndex takes the action id, so a click on this card reports that id through the same
        /// selection callback. The percent label keeps its normal color and the caller's status
        /// text.
        /// </summary>
        public void RenderAutomation(
            int actionId,
            string title,
            float progress01,
            string statusText,
            string tooltipBody)
        {
            SlotIndex = actionId;

            if (deskNameText != null)
            {
                deskNameText.text = title;
            }

            if (junkBar != null)
            {
                junkBar.SetNormalizedValue(progress01);
            }

            if (junkPercentText != null)
            {
                if (!hasNormalTextColor)
                {
                    normalTextColor = junkPercentText.color;
                    hasNormalTextColor = true;
                }

                junkPercentText.text = statusText;
                junkPercentText.color = normalTextColor;
            }

            if (selectedVisual != null && selectedVisual.activeSelf)
            {
                selectedVisual.SetActive(false);
            }

            SetFullMarker(false);

            if (tooltipTrigger != null)
            {
                tooltipTrigger.SetTooltipContent(title, tooltipBody);
            }
        }

        private void SetFullMarker(bool visible)
        {
            if (fullMarker != null && fullMarker.activeSelf != visible)
            {
                fullMarker.SetActive(visible);
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        /// <summary>
        /// A card that has not been rendered still has SlotIndex -1 and reports nothing.
        /// </summary>
        private void HandleClicked()
        {
            if (SlotIndex != -1)
            {
                selectionCallback?.Invoke(SlotIndex);
            }
        }
    }
}
