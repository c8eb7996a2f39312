/*
 * Renders the selected PC's earnings panel as a single revenue row. Render shows the category
 * header and gets row 0 from the fixed scene rows or, failing that, from prefab instances created
 * under the content root. It fills that row with a snapshot built from the selected PC's earnings
 * data, then hides every other fixed or created row. Created rows are kept in a list and reused on
 * later renders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class SelectedPcEarningsView : MonoBehaviour
    {
        /// <summary>
        /// This is the position in the snapshot's earnings rows whose rate value is shown as the
        /// revenue.
        /// </summary>
        private const int RevenueRowIndex = 2;
        /// <summary>
        /// Only the first row is shown. Rows from this index onward are hidden.
        /// </summary>
        private const int VisibleRowCount = 1;

        [SerializeField]
        [Tooltip("Content root used for selected PC earnings rows.")]
        private RectTransform contentRoot;
        [SerializeField]
        [Tooltip("Category header root for selected PC earnings.")]
        private GameObject EarningListCategories;
        [SerializeField]
        [Tooltip("Prefab used when fixed earnings row references are not assigned.")]
        private SelectedPcEarningsRowView earningsRowPrefab;
        [SerializeField]
        [Tooltip("Optional fixed earnings rows already present in the scene.")]
        private SelectedPcEarningsRowView[] fixedRows;

        /// <summary>
        /// These are prefab instances created on demand. A row's position in the list matches the
        /// requested row index, and unused rows are hidden rather than destroyed.
        /// </summary>
        private readonly List<SelectedPcEarningsRowView> dynamicRows = new List<SelectedPcEarningsRowView>();

        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            SetActive(EarningListCategories, true);

            SelectedPcEarningsRowView row = GetOrCreateRow(0);
            // The row is null when there is no fixed row at index 0 and the prefab or content root
            // is missing. The header is still shown in that case.
            if (row != null)
            {
                row.gameObject.SetActive(true);
                row.Render(BuildRevenueRow(snapshot));
            }

            HideUnusedRows(VisibleRowCount);
        }

        private static SelectedPcEarningsRowSnapshot BuildRevenueRow(DashboardSelectedPcSnapshot snapshot)
        {
            IReadOnlyList<SelectedPcEarningsRowSnapshot> rows = snapshot != null ? snapshot.EarningsRows : null;
            // With three or more earnings rows, the third row's rate value is used. With fewer
            // rows, or with no snapshot, the value is "-". The total column is always left blank.
            string revenue = rows != null && rows.Count > RevenueRowIndex
                ? rows[RevenueRowIndex].RateValue
                : "-";

            return new SelectedPcEarningsRowSnapshot(
                Loc.Get("dashboard.selected_pc.earnings.revenue"),
                revenue,
                string.Empty);
        }

        private SelectedPcEarningsRowView GetOrCreateRow(int index)
        {
            // Fixed scene rows take priority over created ones. A null entry in the array falls
            // through to creation.
            if (fixedRows != null && index < fixedRows.Length && fixedRows[index] != null)
            {
                return fixedRows[index];
            }

            // Instances are created until the list reaches the index, so asking for index 2 on an
            // empty list creates three rows.
            while (dynamicRows.Count <= index)
            {
                if (earningsRowPrefab == null || contentRoot == null)
                {
                    return null;
                }

                dynamicRows.Add(Instantiate(earningsRowPrefab, contentRoot));
            }

            return dynamicRows[index];
        }

        private void HideUnusedRows(int usedCount)
        {
            if (fixedRows != null)
            {
                for (int i = usedCount; i < fixedRows.Length; i++)
                {
                    if (fixedRows[i] != null)
                    {
                        fixedRows[i].gameObject.SetActive(false);
                    }
                }
            }

            for (int i = usedCount; i < dynamicRows.Count; i++)
            {
                if (dynamicRows[i] != null)
                {
                    dynamicRows[i].gameObject.SetActive(false);
                }
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }
    }
}
