/*
 * Shows the parts picked for a Build draft as a progress label and a fixed pool of reusable row
 * views. Awake fills the row cache and hides the group. Each Render shows the group again, writes
 * "selected/required" and walks every cached row, filling rows up to the selected count and
 * clearing and hiding the rest. The rows come from the inspector array or, if that is empty, from
 * a one-time search of the children. Hiding through SetVisible(false) also wipes the label and
 * every row.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class BuildPartsView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for this Build parts group. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField]
        [Tooltip("Optional TextMeshPro label for Build draft progress such as 7/10.")]
        private TMP_Text buildProgressText;
        [SerializeField]
        [Tooltip("Content root that owns fixed selected part rows.")]
        private RectTransform contentRoot;
        [SerializeField]
        [Tooltip("Fixed selected part rows reused by Build. Extra legacy rows are hidden.")]
        private SelectedPcPartRowView[] fixedRows;
        /// <summary>
        /// Limits the missing-rows warning to one log per component, because the cache lookup runs
        /// again on every Render while the array stays empty.
        /// </summary>
        private bool warnedNoRows;

        private void Awake()
        {
            BuildRowCacheIfNeeded();
            SetVisible(false);
        }

        public void Render(BuildPreviewModel model)
        {
            // Runs the lookup first so fixedRows holds an array before the loop reads its Length,
            // even when Render is called before Awake; Unity's GetComponentsInChildren returns an
            // empty array rather than null.
            BuildRowCacheIfNeeded();
            SetVisible(true);

            SetText(buildProgressText, FormatProgress(model));

            IReadOnlyList<BuildPartPreviewModel> selectedParts = model != null ? model.SelectedParts : null;
            // A null model or a null part list counts as zero selected parts, so every row is
            // cleared and hidden.
            int selectedCount = selectedParts == null ? 0 : selectedParts.Count;
            for (int i = 0; i < fixedRows.Length; i++)
            {
                SelectedPcPartRowView row = fixedRows[i];
                if (row == null)
                {
                    continue;
                }

                // Rows map to parts by index. With 3 parts and 5 rows, rows 0 to 2 are filled and
                // rows 3 and 4 are cleared. Parts beyond the number of rows are not shown.
                bool visible = i < selectedCount;
                row.gameObject.SetActive(visible);
                if (visible)
                {
                    row.Render(ToSelectedPcPartSnapshot(selectedParts[i]));
                }
                else
                {
                    row.Clear();
                }
            }
        }

        public void SetVisible(bool visible)
        {
            GameObject targetRoot = root != null ? root : gameObject;
            targetRoot.SetActive(visible);
            if (!visible)
            {
                // Hiding also wipes the label and rows, so old draft values never flash when the
                // group is shown again before the next Render.
                SetText(buildProgressText, string.Empty);
                ClearRows();
            }
        }

        private void ClearRows()
        {
            if (fixedRows == null)
            {
                return;
            }

            for (int i = 0; i < fixedRows.Length; i++)
            {
                SelectedPcPartRowView row = fixedRows[i];
                if (row == null)
                {
                    continue;
                }

                row.Clear();
                row.gameObject.SetActive(false);
            }
        }

        private void BuildRowCacheIfNeeded()
        {
            if (root == null)
            {
                root = gameObject;
            }

            // Only a non-empty inspector array skips the search; an empty array falls through and
            // is replaced by the search result.
            if (fixedRows != null && fixedRows.Length > 0)
            {
                return;
            }

            Transform searchRoot = contentRoot != null ? contentRoot : transform;
            // Passing true includes inactive children, which matters because hidden rows are
            // deactivated.
            fixedRows = searchRoot.GetComponentsInChildren<SelectedPcPartRowView>(true);
            if (fixedRows == null || fixedRows.Length == 0)
            {
                if (!warnedNoRows)
                {
                    warnedNoRows = true;
                    Debug.LogWarning("BuildPartsView has no fixed SelectedPcPartRowView rows assigned.", this);
                }
            }
        }

        private static SelectedPcPartSnapshot ToSelectedPcPartSnapshot(BuildPartPreviewModel part)
        {
            if (part == null)
            {
                // A null part is shown as placeholder dashes with zero quality, using a shorter
                // constructor overload.
                return new SelectedPcPartSnapshot("-", "-", 0f, "-");
            }

            return new SelectedPcPartSnapshot(
                string.Empty,
                part.ComponentType,
                part.CategoryText,
                part.ComponentNameText,
                part.Quality01,
                part.QualityText,
                part.WasSkipped,
                part.SkipReason);
        }

        private static string FormatProgress(BuildPreviewModel model)
        {
            int selectedCount = model != null ? model.SelectedCount : 0;
            // Without a model, the denominator falls back to the rule's required count, so the
            // label reads 0/10 when that count is 10.
            int requiredCount = model != null ? model.RequiredCount : PcComponentRules.RequiredComponentCount;
            return RegionalFormat.FormatInteger(selectedCount, true, null) +
                "/" +
                RegionalFormat.FormatInteger(requiredCount, true, null);
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
