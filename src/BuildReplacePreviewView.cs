/*
 * Shows old-versus-new comparison rows for a Build replacement: overall quality, PC score, revenue
 * and PC class. The group starts hidden. It appears only when the model asks for the replace
 * preview, and then each assigned row gets a localized label plus the model's before and after
 * values.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class BuildReplacePreviewView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the Build replacement comparison group. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField]
        [Tooltip("Overall quality old/new comparison row.")]
        private PCPartsCompareQualityRowView overallQualityRow;
        [SerializeField]
        [Tooltip("PC score old/new comparison row.")]
        private PCPartsCompareTextRowView pcScoreRow;
        [SerializeField]
        [Tooltip("Revenue old/new comparison row.")]
        private PCPartsCompareTextRowView revenueRow;
        [SerializeField]
        [Tooltip("PC class old/new comparison row.")]
        private PCPartsCompareTextRowView pcClassRow;

        private void Awake()
        {
            SetVisible(false);
        }

        public void Render(BuildPreviewModel model)
        {
            // A null model and a model without a replace preview are handled alike. The group is
            // hidden, and the rows keep whatever they last showed.
            if (model == null || !model.ShouldShowReplacePreview)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);

            if (overallQualityRow != null)
            {
                // The quality row takes numeric old and new values alongside their texts, unlike
                // the three text-only rows.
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

        public void SetVisible(bool visible)
        {
            // Falls back to this GameObject when no root is assigned. Hiding does not clear the
            // rows.
            GameObject targetRoot = root != null ? root : gameObject;
            targetRoot.SetActive(visible);
        }
    }
}
