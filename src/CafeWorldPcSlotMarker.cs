/*
 * Marks a CafeWorld table that holds up to three PCs and maps its positions to consecutive runtime
 * PC slot indexes starting at slotIndex. Each table has a Front and a Back layout, and which one
 * applies depends on which layout's root GameObject is active. TryGetActiveLayout checks that
 * shared furniture exists and that exactly one configured root is active, and it returns a
 * readable error otherwise. Callers then fetch a position's entry with GetSlot and its runtime
 * index with GetRuntimeSlotIndex.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class CafeWorldPcSlotMarker : MonoBehaviour
    {
        /// <summary>
        /// Positions per layout; GetRuntimeSlotIndex clamps to this count and GetSlot serves
        /// exactly this many.
        /// </summary>
        public const int MaximumPcCount = 3;

        [SerializeField, Min(0)]
        [Tooltip("Runtime PC slot index represented by the first configured PC position. The next positions use consecutive indexes.")]
        private int slotIndex;

        [SerializeField, Tooltip("Shared desk/table objects shown when at least one PC position on this table is visible by network capacity.")]
        private GameObject[] sharedFurnitureObjects;

        [SerializeField, Tooltip("Three-PC layout used while its Front root is active.")]
        private CafeWorldPcTableLayout frontLayout = new CafeWorldPcTableLayout();

        [SerializeField, Tooltip("Three-PC layout used while its Back root is active.")]
        private CafeWorldPcTableLayout backLayout = new CafeWorldPcTableLayout();

        /// <summary>
        /// Negative inspector values read as 0.
        /// </summary>
        public int SlotIndex => Mathf.Max(0, slotIndex);
        public GameObject[] SharedFurnitureObjects => sharedFurnitureObjects;
        public CafeWorldPcTableLayout FrontLayout => frontLayout;
        public CafeWorldPcTableLayout BackLayout => backLayout;

        public int GetRuntimeSlotIndex(int positionIndex)
        {
            // Example: with slotIndex 4, positions 0, 1 and 2 map to 4, 5 and 6. Out-of-range
            // positions are clamped, so 7 maps to 6 and −1 maps to 4.
            return SlotIndex
                + Mathf.Clamp(positionIndex, 0, MaximumPcCount - 1);
        }

        public bool TryGetActiveLayout(
            out CafeWorldPcTableLayout activeLayout,
            out string validationError)
        {
            // Checks run in order, and the first failure sets validationError. The order is: no
            // non-null shared furniture, then neither layout configured, then both or neither
            // configured root active. A configured layout with no root counts as inactive, and
            // activeSelf ignores whether the parents are active.
            activeLayout = null;
            validationError = null;

            if (!HasSharedFurniture())
            {
                validationError = "shared table furniture is missing";
                return false;
            }

            bool hasFrontLayout = frontLayout != null && frontLayout.IsConfigured;
            bool hasBackLayout = backLayout != null && backLayout.IsConfigured;
            if (!hasFrontLayout && !hasBackLayout)
            {
                validationError = "neither Front nor Back layout is configured";
                return false;
            }

            bool frontActive = hasFrontLayout
                && frontLayout.LayoutRoot != null
                && frontLayout.LayoutRoot.activeSelf;
            bool backActive = hasBackLayout
                && backLayout.LayoutRoot != null
                && backLayout.LayoutRoot.activeSelf;
            // Equal flags mean both roots or neither root is active; exactly one must be.
            if (frontActive == backActive)
            {
                validationError = frontActive
                    ? "both Front and Back layout roots are active"
                    : "no configured layout root is active";
                return false;
            }

            activeLayout = frontActive ? frontLayout : backLayout;
            return true;
        }

        private bool HasSharedFurniture()
        {
            // True when the array holds at least one non-null object; a null or all-null array
            // fails.
            if (sharedFurnitureObjects == null)
            {
                return false;
            }

            for (int index = 0; index < sharedFurnitureObjects.Length; index++)
            {
                if (sharedFurnitureObjects[index] != null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    [Serializable]
    public sealed class CafeWorldPcTableLayout
    {
        [SerializeField, Tooltip("Root object whose active state selects this table direction.")]
        private GameObject layoutRoot;

        [SerializeField, Tooltip("Left or first PC position. Uses the table marker's base runtime slot index.")]
        private CafeWorldPcSlotEntry pc1 = new CafeWorldPcSlotEntry();

        [SerializeField, Tooltip("Middle or second PC position. Uses base runtime slot index + 1.")]
        private CafeWorldPcSlotEntry pc2 = new CafeWorldPcSlotEntry();

        [SerializeField, Tooltip("Right or third PC position. Uses base runtime slot index + 2.")]
        private CafeWorldPcSlotEntry pc3 = new CafeWorldPcSlotEntry();

        /// <summary>
        /// A layout counts as configured when it has a root or any non-empty slot entry, even if
        /// its root is missing.
        /// </summary>
        public bool IsConfigured =>
            layoutRoot != null
            || (pc1 != null && !pc1.IsEmpty)
            || (pc2 != null && !pc2.IsEmpty)
            || (pc3 != null && !pc3.IsEmpty);

        public GameObject LayoutRoot => layoutRoot;

        public CafeWorldPcSlotEntry GetSlot(int positionIndex)
        {
            // Positions 0–2 map to pc1–pc3; any other value returns null rather than clamping as
            // GetRuntimeSlotIndex does.
            switch (positionIndex)
            {
                case 0:
                    return pc1;
                case 1:
                    return pc2;
                case 2:
                    return pc3;
                default:
                    return null;
            }
        }
    }
}
