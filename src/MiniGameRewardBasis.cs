/*
 * Computes a per-second reward basis for prize mini-games from two figures taken over the active
 * PC slots. One is the summed base PC output and the other is the highest single-click income.
 * Both scans skip null or inactive slots and return zero for a null slot list.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    // Reward-basis math for the prize mini-games.
    // Basis = max(total PC output/s, ReferenceClicksPerSecond × best manual click income).
    public static class MiniGameRewardBasis
    {
        public const int ReferenceClicksPerSecond = 5;

        public static BigDouble GetPerSecond(BigDouble totalPcOutputPerSecond, BigDouble bestClickIncome)
        {
            // Example: a total output of 40 and a best click of 10 give max(40, 50), which is 50.
            BigDouble basis = BigDouble.Max(totalPcOutputPerSecond, bestClickIncome * new BigDouble(ReferenceClicksPerSecond));
            // A negative or zero basis is clamped to zero.
            return basis > BigDouble.Zero ? basis : BigDouble.Zero;
        }

        public static BigDouble GetTotalPcOutputPerSecond(PcService pcs, ManualClickService manualClick)
        {
            BigDouble total = BigDouble.Zero;
            var slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.IsActive)
                {
                    // Uses the base output without click multipliers or licence bonus.
                    total += manualClick.GetPcOutputPerSecond(slot.SlotIndex);
                }
            }

            return total;
        }

        public static BigDouble GetBestClickIncome(PcService pcs, ManualClickService manualClick)
        {
            // The scan starts from zero, so the result is never negative.
            BigDouble best = BigDouble.Zero;
            var slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot == null || !slot.IsActive)
                {
                    continue;
                }

                BigDouble click = manualClick.GetIncomePerClick(slot.SlotIndex);
                if (click > best)
                {
                    best = click;
                }
            }

            return best;
        }
    }
}
