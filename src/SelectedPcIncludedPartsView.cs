/*
 * Shows the parts of a PC as a fixed grid of part slots, either for the dashboard selection or for
 * a PC store target. Each Render first makes sure the slot array exists and records the PC's slot
 * index. It hides the whole view when there is no PC or no parts. Otherwise it shows part i in
 * slot i, marks parts named in an upgrade summary for the same slot, and clears and hides the
 * leftover slots. Only the dashboard path attaches a click handler, which opens the PC store for
 * the clicked part using the recorded slot index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SelectedPcIncludedPartsView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Content root used for included PC part rows.")]
        private RectTransform contentRoot;
        [SerializeField]
        [FormerlySerializedAs("Tabs")]
        [Tooltip("Included parts title/header root shown with the fixed part grid.")]
        private GameObject headerRoot;
        [SerializeField]
        [FormerlySerializedAs("fixedRows")]
        [Tooltip("Fixed included part button slots. Auto-discovers Button children from Content Root when empty.")]
        private SelectedPcPartRowView[] partSlots;

        /// <summary>
        /// This is the slot index of the PC being shown. A value of -1 means none, and part clicks
        /// are then ignored.
        /// </summary>
        private int selectedSlotIndex = -1;
        /// <summary>
        /// The handler is created once and reused, so every dashboard render passes the same
        /// delegate instance to the slots.
        /// </summary>
        private Action<PcComponentType> partClickedHandler;

        internal bool TryGetTutorialTarget(out RectTransform target)
        {
            // The view counts as a target only while it is active in the hierarchy and laid out
            // with a non-zero width and height.
            target = transform as RectTransform;
            return target != null
                && isActiveAndEnabled
                && gameObject.activeInHierarchy
                && target.rect.width > 0f
                && target.rect.height > 0f;
        }

        public void RenderNoPc()
        {
            BuildPartSlotCache();
            // This resets any index that Render has just recorded, so an empty PC leaves clicks
            // disabled.
            selectedSlotIndex = -1;
            ClearSlots();
            // This hides this object itself, along with the header and the content root.
            SetVisible(false);
        }

        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            Render(snapshot, null);
        }

        public void Render(DashboardSelectedPcSnapshot snapshot, PcAffordableUpgradeSummary affordableUpgradeSummary)
        {
            Render(snapshot, affordableUpgradeSummary, 0);
        }

        internal void Render(DashboardSelectedPcSnapshot snapshot, PcAffordableUpgradeSummary affordableUpgradeSummary, int tooltipEpoch)
        {
            BuildPartSlotCache();

            IReadOnlyList<SelectedPcPartSnapshot> parts = snapshot != null && snapshot.HasPc ? snapshot.Parts : null;
            // The index is recorded before the empty check. RenderNoPc then resets it to -1 if
            // there are no parts.
            selectedSlotIndex = snapshot != null ? snapshot.SlotIndex : -1;
            if (parts == null || parts.Count == 0)
            {
                RenderNoPc();
                return;
            }

            // A summary for a different PC slot is ignored. For example, a summary for slot 3
            // while slot 5 is shown produces no upgrade markers.
            PcAffordableUpgradeSummary upgradeSummary = affordableUpgradeSummary != null
                && affordableUpgradeSummary.SlotIndex == selectedSlotIndex
                ? affordableUpgradeSummary
                : null;

            SetVisible(true);
            if (partClickedHandler == null)
            {
                partClickedHandler = HandlePartClicked;
            }
            RenderSlots(parts, partClickedHandler, upgradeSummary, tooltipEpoch);
        }

        public void Render(PCStoreTargetSlotSnapshot snapshot)
        {
            Render(snapshot, null);
        }

        public void Render(PCStoreTargetSlotSnapshot snapshot, PcAffordableUpgradeSummary affordableUpgradeSummary)
        {
            BuildPartSlotCache();

            IReadOnlyList<SelectedPcPartSnapshot> parts = snapshot != null && snapshot.HasPc ? snapshot.Parts : null;
            selectedSlotIndex = snapshot != null ? snapshot.SlotIndex : -1;
            if (parts == null || parts.Count == 0)
            {
                RenderNoPc();
                return;
            }

            PcAffordableUpgradeSummary upgradeSummary = affordableUpgradeSummary != null
                && affordableUpgradeSummary.SlotIndex == selectedSlotIndex
                ? affordableUpgradeSummary
                : null;

            SetVisible(true);
            // Store target slots get no click listener and a tooltip epoch of 0.
            RenderSlots(parts, null, upgradeSummary, 0);
        }

        private void RenderSlots(
            IReadOnlyList<SelectedPcPartSnapshot> parts,
            Action<PcComponentType> clickListener,
            PcAffordableUpgradeSummary affordableUpgradeSummary,
            int tooltipEpoch)
        {
            // Slots and parts are paired by position. With 6 slots and 4 parts, slots 4 and 5 are
            // cleared and hidden, and any parts past the last slot are not shown.
            for (int i = 0; i < partSlots.Length; i++)
            {
                SelectedPcPartRowView slot = partSlots[i];
                if (slot == null)
                {
                    continue;
                }

                bool hasPart = i < parts.Count;
                slot.gameObject.SetActive(hasPart);
                if (hasPart)
                {
                    SelectedPcPartSnapshot part = parts[i];
                    bool hasAffordableUpgrade = affordableUpgradeSummary != null
                        && affordableUpgradeSummary.HasAffordableUpgrade(part.ComponentType);

                    // Initialize runs on every render with the current listener, which is null on
                    // the store path.
                    slot.Initialize(clickListener);
                    slot.Render(part, hasAffordableUpgrade, tooltipEpoch);
                }
                else
                {
                    slot.Clear();
                }
            }
        }

        private void HandlePartClicked(PcComponentType componentType)
        {
            if (selectedSlotIndex < 0 || InternetCafeUiRoot.Instance == null)
            {
                return;
            }

            InternetCafeUiRoot.Instance.OpenPcStoreForIncludedPart(selectedSlotIndex, componentType);
        }

        private void BuildPartSlotCache()
        {
            // Serialized slots, or slots discovered earlier, are kept. Discovery runs only while
            // the array is null or empty.
            if (partSlots != null && partSlots.Length > 0)
            {
                return;
            }

            Transform root = contentRoot != null ? contentRoot : transform;
            // Inactive children are included so that hidden slots are still found.
            partSlots = root.GetComponentsInChildren<SelectedPcPartRowView>(true);
            if (partSlots.Length > 0)
            {
                return;
            }

            Button[] buttons = root.GetComponentsInChildren<Button>(true);
            List<SelectedPcPartRowView> slots = new List<SelectedPcPartRowView>(buttons.Length);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null)
                {
                    continue;
                }

                SelectedPcPartRowView slot = button.GetComponent<SelectedPcPartRowView>();
                // The component is added only in play mode. Outside play mode, buttons without the
                // component are skipped.
                if (slot == null && Application.isPlaying)
                {
                    slot = button.gameObject.AddComponent<SelectedPcPartRowView>();
                }

                if (slot != null)
                {
                    slots.Add(slot);
                }
            }

            partSlots = slots.ToArray();
        }

        private void ClearSlots()
        {
            if (partSlots == null)
            {
                return;
            }

            for (int i = 0; i < partSlots.Length; i++)
            {
                SelectedPcPartRowView slot = partSlots[i];
                if (slot != null)
                {
                    slot.Clear();
                    slot.gameObject.SetActive(false);
                }
            }
        }

        private void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
            if (headerRoot != null)
            {
                headerRoot.SetActive(visible);
            }
            if (contentRoot != null)
            {
                contentRoot.gameObject.SetActive(visible);
            }
        }
    }
}
