/*
 * Displays a Ready PC's included parts in a fixed pool of row views: row i shows part i, and rows
 * beyond the part count are cleared and deactivated. Rows come from the Inspector or, when none
 * are assigned, are gathered from the content root's descendants. Hiding the group also clears and
 * deactivates every row.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ReadyPCIncludedPartsView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for this included parts group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("Content root that owns fixed included part rows.")]
        private RectTransform contentRoot;

        [SerializeField]
        [Tooltip("Fixed included part rows reused for Ready PC parts.")]
        private SelectedPcPartRowView[] fixedRows;

        /// <summary>
        /// Keeps the no-rows warning to a single log per view.
        /// </summary>
        private bool warnedNoRows;

        private void Awake()
        {
            BuildRowCacheIfNeeded();
        }

        public void Render(IReadOnlyList<SelectedPcPartSnapshot> parts)
        {
            // Renders rows with no click listener and empty action text.
            Render(parts, null, string.Empty);
        }

        /// <summary>
        /// Parts beyond the row count are dropped; for example, 7 parts with 5 rows renders parts 0
        /// to 4. Initialize runs before Render on each active row, so the row uses the current
        /// caller's listener.
        /// </summary>
        public void Render(IReadOnlyList<SelectedPcPartSnapshot> parts, Action<PcComponentType> clickListener, string localizedClickActionText)
        {
            BuildRowCacheIfNeeded();
            SetVisible(true);

            // A null list behaves like an empty one and clears every row.
            int count = parts == null ? 0 : parts.Count;
            for (int i = 0; i < fixedRows.Length; i++)
            {
                SelectedPcPartRowView row = fixedRows[i];
                // A null row is skipped but keeps its index, so part i still goes only to row i.
                if (row == null)
                {
                    continue;
                }

                bool active = i < count;
                row.gameObject.SetActive(active);
                if (!active)
                {
                    row.Clear();
                    continue;
                }

                row.Initialize(clickListener, localizedClickActionText);
                row.Render(parts[i]);
            }
        }

        /// <summary>
        /// Showing the group does not touch the rows; Render activates the rows it needs.
        /// </summary>
        public void SetVisible(bool visible)
        {
            (root != null ? root : gameObject).SetActive(visible);
            if (!visible)
            {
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
                if (row != null)
                {
                    row.Clear();
                    row.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Also defaults root to this object. A non-empty Inspector array is kept. The search runs
        /// only when the array is null or empty, and after a failed search it runs again on every
        /// later Render, because the array stays empty.
        /// </summary>
        private void BuildRowCacheIfNeeded()
        {
            if (root == null)
            {
                root = gameObject;
            }

            if (fixedRows != null && fixedRows.Length > 0)
            {
                return;
            }

            Transform source = contentRoot != null ? contentRoot : transform;
            fixedRows = source.GetComponentsInChildren<SelectedPcPartRowView>(true);

            if (fixedRows == null || fixedRows.Length == 0)
            {
                if (!warnedNoRows)
                {
                    warnedNoRows = true;
                    Debug.LogWarning("ReadyPCIncludedPartsView has no fixed SelectedPcPartRowView rows assigned.", this);
                }
            }
        }
    }
}
