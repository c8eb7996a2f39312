/*
 * Fills the status block for one desk from the defrag service: a drive label with capacity, a junk
 * bar and text, and a boost bar with a tooltip. The boost values come from the desk's lifetime
 * cleaned megabytes through DefragBalance. A null service or a negative slot clears everything
 * through RenderEmpty, and every label, bar and tooltip is optional.
 */
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    // Status block above the cluster map: selected drive and junk amount with a
    // segmented progress bar, and the desk boost line with a segmented bar that
    // fills toward the next boost step.
    public sealed class DefragStatusView : MonoBehaviour
    {
        [SerializeField, Tooltip("Selected drive label, for example Desk-01 (8 GB).")]
        private TMP_Text driveText;
        [SerializeField, Tooltip("Segmented bar showing how full the selected disk is with junk.")]
        private Win98SegmentedProgressBar junkBar;
        [SerializeField, Tooltip("Junk amount, disk junk cap and percentage of the selected drive.")]
        private TMP_Text junkText;
        [SerializeField, Tooltip("Segmented bar that fills toward the desk's next boost step.")]
        private Win98SegmentedProgressBar boostBar;
        [SerializeField, Tooltip("Boost value label, for example 1.47x.")]
        private TMP_Text boostText;
        [SerializeField, Tooltip("Tooltip trigger on the boost row that explains the boost and the next step.")]
        private TooltipTriggerView boostTooltip;
        [SerializeField, Tooltip("Optional caption for the boost bar, for example Desk boost. Leave empty for no caption.")]
        private TMP_Text boostCaptionText;

        /// <summary>
        /// Called by the panel on every refresh with the current selection.
        /// </summary>
        public void Render(DefragService defrag, int slotIndex)
        {
            // -1 is the panel's no-selection value.
            if (defrag == null || slotIndex < 0)
            {
                RenderEmpty();
                return;
            }

            string deskName = PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex);
            SetText(driveText, Loc.Format("defrag.status.drive",
                deskName,
                DefragDisplayFormat.FormatDiskCapacity(defrag.GetDiskCapacityGb(slotIndex))));

            BigDouble junk = defrag.GetJunkMegabytes(slotIndex);
            BigDouble junkCap = defrag.GetJunkCapMegabytes(slotIndex);
            // One fill value drives both the bar and the percentage text, so the two always agree.
            float junk01 = defrag.GetJunkFill01(slotIndex);
            if (junkBar != null)
            {
                junkBar.SetNormalizedValue(junk01);
            }
            SetText(junkText, Loc.Format("defrag.status.junk",
                DefragDisplayFormat.FormatDataSize(junk),
                DefragDisplayFormat.FormatDataSize(junkCap),
                RegionalFormat.FormatRatioAsPercent(junk01, 0)));

            BigDouble cleaned = defrag.GetLifetimeCleanedMegabytes(slotIndex);
            // The boost comes from lifetime cleaned space, not current junk, so cleaning never
            // lowers it.
            double boost = DefragBalance.GetBoost(cleaned);
            double nextStep = DefragBalance.GetNextBoostStep(boost);
            double previousStep = DefragBalance.GetPreviousBoostStep(nextStep);
            if (boostBar != null)
            {
                // Shows progress from the previous step to the next one. For example, previous
                // 1.25, next 1.5 and boost 1.4 give (1.4 - 1.25) / 0.25 = 0.6. When the steps do
                // not increase, the bar is full and no division by zero happens.
                boostBar.SetNormalizedValue(nextStep > previousStep
                    ? (float)((boost - previousStep) / (nextStep - previousStep))
                    : 1f);
            }
            // Formatted once and reused in the label and the tooltip body. The trailing underscore
            // keeps the local apart from the boostText field.
            string boostText_ = DefragDisplayFormat.FormatBoost(boost);
            SetText(boostText, boostText_);
            SetText(boostCaptionText, Loc.Get("defrag.status.boost"));

            if (boostTooltip != null)
            {
                // Clamped at zero, so the tooltip never shows a negative amount. For example, 500
                // MB needed with 520 MB cleaned gives 0.
                BigDouble remaining = BigDouble.Max(
                    BigDouble.Zero,
                    DefragBalance.GetLifetimeMegabytesForBoost(nextStep) - cleaned);
                boostTooltip.SetTooltipContent(
                    Loc.Get("defrag.boost.tooltip.title"),
                    Loc.Format("defrag.boost.tooltip.body",
                        boostText_,
                        DefragDisplayFormat.FormatBoost(nextStep),
                        DefragDisplayFormat.FormatDataSize(remaining)));
            }
        }

        /// <summary>
        /// Leaves only the no-drive message, with both bars at 0 and the tooltip emptied.
        /// </summary>
        public void RenderEmpty()
        {
            SetText(driveText, Loc.Get("defrag.status.no_drive"));
            SetText(junkText, string.Empty);
            SetText(boostText, string.Empty);
            SetText(boostCaptionText, string.Empty);
            if (junkBar != null)
            {
                junkBar.SetNormalizedValue(0f);
            }
            if (boostBar != null)
            {
                boostBar.SetNormalizedValue(0f);
            }
            if (boostTooltip != null)
            {
                boostTooltip.SetTooltipContent(string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// A null label is skipped, and null text is written as an empty string.
        /// </summary>
        private static void SetText(TMP_Text label, string text)
        {
            if (label != null)
            {
                label.text = text ?? string.Empty;
            }
        }
    }
}
