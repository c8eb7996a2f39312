/*
 * Holds one PC slot's state: whether network capacity currently unlocks it, and which PC it holds,
 * if any. InstallPc is the checked way to place a PC, while Restore and SetPc write state directly
 * without those checks.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class PcSlotRuntime
    {
        public int SlotIndex { get; }
        public bool IsAvailableByNetworkCapacity { get; private set; }
        public PcRuntime Pc { get; private set; }

        public bool IsEmpty => Pc == null;
        public bool HasPc => Pc != null;
        public bool IsLockedByCapacity => !IsAvailableByNetworkCapacity;
        /// <summary>
        /// Requires all three: the slot is unlocked, it holds a PC, and that PC is complete. An
        /// installed but unfinished PC does not count.
        /// </summary>
        public bool IsActive => IsAvailableByNetworkCapacity && HasPc && Pc.IsComplete;

        public PcSlotRuntime(int slotIndex, bool isAvailableByNetworkCapacity)
        {
            SlotIndex = slotIndex;
            IsAvailableByNetworkCapacity = isAvailableByNetworkCapacity;
        }

        /// <summary>
        /// Capacity is checked before occupancy, so a locked slot that already holds a PC reports
        /// the lock reason.
        /// </summary>
        internal RuntimeActionResult InstallPc(PcRuntime pc)
        {
            if (IsLockedByCapacity)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.PcSlotLockedByCapacity, "PC slot is locked by network capacity.");
            }

            if (HasPc)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.PcSlotOccupied, "PC slot is already occupied.");
            }

            Pc = pc;
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Leaves any installed PC in place, so a slot can be locked while still holding one.
        /// </summary>
        internal void SetNetworkAvailability(bool isAvailableByNetworkCapacity)
        {
            IsAvailableByNetworkCapacity = isAvailableByNetworkCapacity;
        }

        internal void Restore(bool isAvailableByNetworkCapacity, PcRuntime pc)
        {
            IsAvailableByNetworkCapacity = isAvailableByNetworkCapacity;
            Pc = pc;
        }

        internal void SetPc(PcRuntime pc)
        {
            Pc = pc;
        }
    }
}
