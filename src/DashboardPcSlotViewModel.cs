/*
 * Produces one reusable display model per physical PC slot. FromContext walks the slot indices and
 * gathers each slot's runtime PC, its customer occupancy and an optional affordable-upgrade
 * summary, then writes them into a model through Fill. The buffer overload recycles the caller's
 * list: existing models are refilled in place, new ones are appended and surplus ones are trimmed.
 * With a valid context, the list therefore ends with exactly one model per physical slot.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Mutable Dashboard read model reused across UI refreshes to avoid allocation churn.
    /// Adapts slot/PC/customer/network/upgrade snapshots into disposable rendering data.
    /// </summary>
    public sealed class DashboardPcSlotViewModel
    {
        public int SlotIndex { get; private set; }
        public bool IsVisibleByNetworkCapacity { get; private set; }
        public bool HasPc { get; private set; }
        public bool IsEmpty { get; private set; }
        public bool IsComplete { get; private set; }
        public bool HasActiveCustomer { get; private set; }
        public bool HasAffordableUpgrade { get; private set; }
        public int OverallQuality { get; private set; }
        public PcComponentClass VisualClass { get; private set; }
        public string PcDisplayName { get; private set; }

        /// <summary>
        /// Convenience overloads that pass null for the missing arguments, so no upgrade flags are
        /// set and a fresh list is allocated.
        /// </summary>
        public static IReadOnlyList<DashboardPcSlotViewModel> FromContext(
            InternetCafeGameContext context)
        {
            return FromContext(context, null);
        }

        public static IReadOnlyList<DashboardPcSlotViewModel> FromContext(
            InternetCafeGameContext context,
            IReadOnlyList<PcAffordableUpgradeSummary> affordableUpgradeSummaries)
        {
            return FromContext(context, affordableUpgradeSummaries, null);
        }

        public static List<DashboardPcSlotViewModel> FromContext(
            InternetCafeGameContext context,
            IReadOnlyList<PcAffordableUpgradeSummary> affordableUpgradeSummaries,
            List<DashboardPcSlotViewModel> buffer)
        {
            // Passing the same buffer on each refresh keeps model instances stable across calls; a
            // null buffer allocates a new list.
            var models = buffer ?? new List<DashboardPcSlotViewModel>();

            // A missing context or state empties the buffer rather than leaving stale models in
            // it.
            if (context == null || context.State == null)
            {
                models.Clear();
                return models;
            }

            int physicalSlots = UnityEngine.Mathf.Max(0, context.State.PhysicalPcSlotCount);
            // Slots at or past the visible count are still modelled but flagged invisible. For
            // example, 6 physical slots with network capacity 4 and no network service mark slots
            // 4 and 5 invisible.
            int visibleSlots = context.Network != null
                ? context.Network.GetVisiblePcSlotCount()
                : UnityEngine.Mathf.Clamp(
                    context.State.NetworkCapacity,
                    0,
                    physicalSlots);

            for (int i = 0; i < physicalSlots; i++)
            {
                PcSlotRuntime slot = null;
                // With no PC service, the slot stays null and the model is filled as empty.
                if (context.Pcs != null)
                    context.Pcs.TryGetSlot(i, out slot);

                bool hasActiveCustomer = context.Customers != null
                    && context.Customers.State != null
                    && context.Customers.State.HasCustomerInSlot(i);

                var upgradeSummary = GetUpgradeSummary(
                    affordableUpgradeSummaries,
                    i);

                DashboardPcSlotViewModel model;
                if (i < models.Count)
                {
                    model = models[i];
                }
                else
                {
                    model = new DashboardPcSlotViewModel();
                    models.Add(model);
                }

                model.Fill(
                    i,
                    i < visibleSlots,
                    slot,
                    hasActiveCustomer,
                    upgradeSummary);
            }

            // Drops leftover models when the buffer holds more entries than there are physical
            // slots now.
            if (models.Count > physicalSlots)
                models.RemoveRange(physicalSlots, models.Count - physicalSlots);

            return models;
        }

        /// <summary>
        /// Overwrites every property, so a recycled model keeps nothing from the slot it previously
        /// described.
        /// </summary>
        private void Fill(
            int slotIndex,
            bool visibleByNetworkCapacity,
            PcSlotRuntime slot,
            bool hasActiveCustomer,
            PcAffordableUpgradeSummary upgradeSummary)
        {
            PcRuntime pc = slot != null ? slot.Pc : null;
            int quality = pc != null
                ? PcQualityClassifier.NormalizeOverallQuality(pc.WeightedScore)
                : 0;

            SlotIndex = slotIndex;
            IsVisibleByNetworkCapacity = visibleByNetworkCapacity;
            HasPc = pc != null;
            IsEmpty = pc == null;
            IsComplete = pc != null && pc.IsComplete;
            // Customer and upgrade flags are set only when a PC is present, so an empty slot never
            // shows them even if the inputs report otherwise.
            HasActiveCustomer = pc != null && hasActiveCustomer;
            HasAffordableUpgrade = pc != null
                && upgradeSummary != null
                && upgradeSummary.SlotIndex == slotIndex
                && upgradeSummary.HasAnyAffordableUpgrade;
            OverallQuality = quality;
            // Empty slots resolve their visual class from quality 0 and null components.
            VisualClass = PcOverallVisualLevelClassifier.ResolveClass(
                quality,
                pc != null ? pc.Components : null);
            PcDisplayName = pc != null ? pc.PcName : string.Empty;
        }

        /// <summary>
        /// Summaries are looked up by list position, and one whose SlotIndex differs from that
        /// position is ignored. A null list or an out-of-range index yields null.
        /// </summary>
        private static PcAffordableUpgradeSummary GetUpgradeSummary(
            IReadOnlyList<PcAffordableUpgradeSummary> summaries,
            int slotIndex)
        {
            if (summaries == null
                || slotIndex < 0
                || slotIndex >= summaries.Count)
            {
                return null;
            }

            var summary = summaries[slotIndex];
            return summary != null && summary.SlotIndex == slotIndex
                ? summary
                : null;
        }
    }
}
