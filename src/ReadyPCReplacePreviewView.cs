/*
 * Shows an old-versus-new comparison of overall quality, PC score, revenue and PC class for
 * putting a Ready PC in place of an existing target. It appears only when the model has a target
 * that already has parts. Otherwise it is hidden, including for a null model, and it also starts
 * hidden from Awake. Each comparison row is optional and is rendered with a localized label and
 * the model's old and new texts.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ReadyPCReplacePreviewView : MonoBehaviour
    {
        [SerializeField, Tooltip("Root GameObject for the Ready PC replacement comparison group. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField, Tooltip("Overall quality old/new comparison row.")]
        private PCPartsCompareQualityRowView overallQualityRow;
        [SerializeField, Tooltip("PC score old/new comparison row.")]
        private PCPartsCompareTextRowView pcScoreRow;
        [SerializeField, Tooltip("Revenue old/new comparison row.")]
        private PCPartsCompareTextRowView revenueRow;
        [SerializeField, Tooltip("PC class old/new comparison row.")]
        private PCPartsCompareTextRowView pcClassRow;

        private void Awake()
        {
            SetVisible(false);
        }

        public void Render(ReadyPCInstallPreviewModel model)
        {
            if (model == null || !model.HasTarget || !model.TargetHasAnyParts)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            if (overallQualityRow != null)
            {
                // Besides the texts, the quality row also gets the raw old and new quality values.
                overallQualityRow.Render(
                    Loc.Get("pcstore.replace.overall_quality"),
                    model.OldOverallQuality,
                    model.OldOverallQualityText,
                    model.NewOverallQuality,
                    model.NewOverallQualityText);
            }

            if (pcScoreRow != null)
            {
                pcScoreRow.Render(
                    Loc.Get("pcstore.replace.pc_score"),
                    model.OldPcScoreText,
                    model.NewPcScoreText);
            }

            if (revenueRow != null)
            {
                revenueRow.Render(
                    Loc.Get("pcstore.replace.manual"),
                    model.OldRevenueText,
                    model.NewRevenueText);
            }

            if (pcClassRow != null)
            {
                pcClassRow.Render(
                    Loc.Get("pcstore.replace.pc_class"),
                    model.OldClassText,
                    model.NewClassText);
            }
        }

        /// <summary>
        /// Toggles root when it is assigned, otherwise this GameObject. Unlike the output view,
        /// hiding leaves the row contents as they are.
        /// </summary>
        public void SetVisible(bool visible)
        {
            (root != null ? root : gameObject).SetActive(visible);
        }
    }
}
