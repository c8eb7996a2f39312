/*
 * Lists the installed parts of the chosen target PC in a fixed set of reused rows. Render fills
 * one row per part in order and clears and hides the remaining rows. Parts beyond the number of
 * rows are not shown. With no snapshot, no PC or no parts, the whole group and its tabs are
 * hidden. If no rows are assigned, they are collected from contentRoot, or from this transform,
 * and a warning is logged once if none are found.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class PCStoreTargetIncludedPartsView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the included parts group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("Content root that owns fixed included part rows.")]
        private RectTransform contentRoot;

        [SerializeField]
        [Tooltip("Optional tabs/header root shown when a target PC has installed parts.")]
        private GameObject tabs;

        [SerializeField]
        [Tooltip("Fixed included part rows reused for the selected target PC.")]
        private SelectedPcPartRowView[] fixedRows;

        private bool warnedNoRows;

        private void Awake()
        {
            if (root == null)
            {
                root = gameObject;
            }

            BuildRowCacheIfNeeded();
            // The group starts hidden until a snapshot is rendered.
            RenderNoPc();
        }

        public void RenderNoPc()
        {
            BuildRowCacheIfNeeded();
            SetActive(root != null ? root : gameObject, false);
            ClearRows();
        }

        public void Render(PCStoreTargetSlotSnapshot snapshot)
        {
            BuildRowCacheIfNeeded();
            // Every render starts from a cleared state, so rows left over from a previous PC never
            // remain visible.
            ClearRows();

            IReadOnlyList<SelectedPcPartSnapshot> parts = snapshot != null ? snapshot.Parts : null;
            // A snapshot with a PC but an empty or missing parts list is treated the same as
            // having no PC.
            if (snapshot == null || !snapshot.HasPc || parts == null || parts.Count == 0)
            {
                RenderNoPc();
                return;
            }

            SetActive(root != null ? root : gameObject, true);
            SetActive(tabs, true);

            for (int i = 0; i < fixedRows.Length; i++)
            {
                SelectedPcPartRowView row = fixedRows[i];
                if (row == null)
                {
                    continue;
                }

                // Example: with 5 rows and 3 parts, rows 0 to 2 are shown and filled, and rows 3
                // and 4 are cleared and hidden. Null rows are skipped and do not shift the
                // indexes.
                bool active = i < parts.Count;
                row.gameObject.SetActive(active);
                if (active)
                {
                    row.Render(parts[i]);
                }
                else
                {
                    row.Clear();
                }
            }
        }

        private void ClearRows()
        {
            SetActive(tabs, false);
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

        private void BuildRowCacheIfNeeded()
        {
            // The search runs only while the cache is empty. If it finds nothing, the array stays
            // empty and the search repeats on the next call, but the warning is logged only once.
            if (fixedRows != null && fixedRows.Length > 0)
            {
                return;
            }

            Transform searchRoot = contentRoot != null ? contentRoot : transform;
            // Includes inactive children, since rows are often hidden when the search runs.
            fixedRows = searchRoot.GetComponentsInChildren<SelectedPcPartRowView>(true);
            if (fixedRows == null || fixedRows.Length == 0)
            {
                if (!warnedNoRows)
                {
                    warnedNoRows = true;
                    Debug.LogWarning("PCStoreTargetIncludedPartsView has no fixed SelectedPcPartRowView rows assigned.", this);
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
