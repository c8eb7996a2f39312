/*
 * Takes a snapshot of the player's PC slots and uses it to judge and key the ready-PC lineup. The
 * floor is the weakest active PC by revenue. It exists only when every slot not locked by capacity
 * is occupied. The reach price is the total revenue of the active PCs multiplied by 900. Key
 * buckets the floor score and the reach price, so small changes in either leave the key unchanged
 * and do not trigger a rebuild.
 */
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReadyPcPlayerWindow
    {
        private const double ReachSeconds = 900d;
        private const double FloorScoreBucketsPerPoint = 2d;

        /// <summary>
        /// Has no floor, a reach of zero and a slot index of −1. A null PC service or a null slot
        /// list gives this instance.
        /// </summary>
        public static readonly ReadyPcPlayerWindow None = new ReadyPcPlayerWindow(false, 0d, BigDouble.Zero, BigDouble.Zero, -1);

        private ReadyPcPlayerWindow(bool hasFloor, double floorScore, BigDouble floorRevenue, BigDouble reachPrice, int weakestSlotIndex)
        {
            WeakestSlotIndex = weakestSlotIndex;
            HasFloor = hasFloor;
            // Without a floor, the score and revenue are forced to zero. A reach price at or below
            // zero is stored as zero.
            FloorScore = hasFloor ? floorScore : 0d;
            FloorRevenue = hasFloor ? floorRevenue : BigDouble.Zero;
            ReachPrice = reachPrice > BigDouble.Zero ? reachPrice : BigDouble.Zero;
            // Key is computed last because BuildKey reads the properties set above.
            Key = BuildKey();
        }

        public bool HasFloor { get; }

        public double FloorScore { get; }

        public BigDouble FloorRevenue { get; }

        public BigDouble ReachPrice { get; }

        public bool HasReach => ReachPrice > BigDouble.Zero;

        public int Key { get; }

        public int WeakestSlotIndex { get; }

        public static ReadyPcPlayerWindow Capture(PcService pcs)
        {
            System.Collections.Generic.IReadOnlyList<PcSlotRuntime> slots = pcs != null ? pcs.Slots : null;
            if (slots == null)
            {
                return None;
            }

            bool anyEmptySlot = false;
            PcRuntime weakestPc = null;
            int weakestSlotIndex = -1;
            BigDouble totalRevenue = BigDouble.Zero;
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                // Null slots and slots locked by capacity are ignored entirely. An unlocked,
                // inactive slot counts as empty and removes the floor.
                if (slot == null || slot.IsLockedByCapacity)
                {
                    continue;
                }

                if (!slot.IsActive)
                {
                    anyEmptySlot = true;
                    continue;
                }

                totalRevenue += slot.Pc.PcMinuteRevenue;
                // A strict less-than comparison, so when two PCs have equal revenue the earlier
                // slot stays the weakest.
                if (weakestPc == null || slot.Pc.PcMinuteRevenue < weakestPc.PcMinuteRevenue)
                {
                    weakestPc = slot.Pc;
                    weakestSlotIndex = slot.SlotIndex;
                }
            }

            // With every unlocked slot empty, or none at all, weakestPc is null and there is no
            // floor. The reach price is still the sum over the active PCs.
            bool hasFloor = !anyEmptySlot && weakestPc != null;
            return new ReadyPcPlayerWindow(
                hasFloor,
                hasFloor ? weakestPc.WeightedScore : 0d,
                hasFloor ? weakestPc.PcMinuteRevenue : BigDouble.Zero,
                totalRevenue * ReachSeconds,
                weakestSlotIndex);
        }

        public bool IsAboveFloor(ReadyPcOffer offer)
        {
            // An offer must strictly beat the weakest PC's revenue. An offer with equal revenue is
            // not above the floor.
            return offer != null && (!HasFloor || offer.PcMinuteRevenue > FloorRevenue);
        }

        private int BuildKey()
        {
            // The floor score is bucketed in half-point steps. For example, 7.3 × 2 = 14.6 floors
            // to bucket 14, and 7.4 gives the same bucket. With no floor, −1 is mixed in instead.
            int floor = (HasFloor ? 31 : 17) * 397 ^ (HasFloor ? (int)Math.Floor(FloorScore * FloorScoreBucketsPerPoint) : -1);
            // Reach is bucketed by whole powers of two. For example, log2(1000) ≈ 9.97 gives
            // bucket 9, and 1023 gives 9 as well, while 1024 gives 10.
            int reach = HasReach ? (int)Math.Floor(BigDouble.Log10(ReachPrice) / Math.Log10(2d)) : -1;
            return floor * 397 ^ reach;
        }
    }
}
