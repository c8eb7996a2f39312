/*
 * Decides whether the player can pay for store items and tracks which items change between
 * affordable and unaffordable as money moves. The static helper reads the wallet from the game
 * context and compares money with price. The tracker keeps item prices sorted ascending, with a
 * count marking how many of the cheapest ones are affordable. The expected order of calls is
 * Clear, then Add for each item, then Settle to set the starting boundary without callbacks, then
 * UpdateMoney on each money change so that only items whose state flipped are reported.
 */
using UnityEngine;
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public static class PCStorePriceStyle
    {
        public static readonly Color UnaffordablePriceColor = new Color(0.60f, 0.04f, 0.04f, 0.88f);

        /// <summary>
        /// Returns false and zero money when the context, or the wallet inside it, cannot be
        /// obtained. Only the return value tells that case apart from a real balance of zero.
        /// </summary>
        public static bool TryGetCurrentMoney(out BigDouble money)
        {
            if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context) && context != null && context.Wallet != null)
            {
                money = context.Wallet.CurrentMoney;
                return true;
            }

            money = BigDouble.Zero;
            return false;
        }

        /// <summary>
        /// A negative price is never affordable, however much money there is. Example: money 100
        /// with price 100 gives true, and price -5 gives false.
        /// </summary>
        public static bool CanAfford(BigDouble money, BigDouble price)
        {
            return price >= BigDouble.Zero && money >= price;
        }
    }

    /// <summary>
    /// Tracks affordability for prices sorted ascending. Money refreshes only move the
    /// boundary between the affordable prefix and unaffordable suffix.
    /// </summary>
    public sealed class PriceAffordabilityTracker
    {
        /// <summary>
        /// These two arrays run in parallel: slot i holds a price and the item index it belongs to.
        /// They start with room for 32 entries and double when full. Clear only resets the counters
        /// and keeps the capacity.
        /// </summary>
        private BigDouble[] sortedPrices = new BigDouble[32];
        private int[] sortedItemIndexes = new int[32];
        private int count;
        /// <summary>
        /// This is the length of the prefix of sorted prices currently treated as affordable. Only
        /// Settle and UpdateMoney recompute it.
        /// </summary>
        private int affordableCount;

        public void Clear()
        {
            count = 0;
            affordableCount = 0;
        }

        /// <summary>
        /// Does an insertion sort step by shifting higher prices one slot right. Because the test
        /// is strict, equal prices keep the order they were added in. Example: prices [10, 30] plus
        /// a new 20 moves 30 to slot 2 and puts 20 in slot 1. Add does not move the affordable
        /// boundary, so call Settle after adding items.
        /// </summary>
        public void Add(int itemIndex, BigDouble price)
        {
            if (count == sortedPrices.Length)
            {
                Array.Resize(ref sortedPrices, count * 2);
                Array.Resize(ref sortedItemIndexes, count * 2);
            }

            int insertIndex = count;
            while (insertIndex > 0 && sortedPrices[insertIndex - 1] > price)
            {
                sortedPrices[insertIndex] = sortedPrices[insertIndex - 1];
                sortedItemIndexes[insertIndex] = sortedItemIndexes[insertIndex - 1];
                insertIndex--;
            }

            sortedPrices[insertIndex] = price;
            sortedItemIndexes[insertIndex] = itemIndex;
            count++;
        }

        /// <summary>
        /// Rescans from the cheapest price and sets the boundary without notifying anyone. Use it
        /// to set the baseline state.
        /// </summary>
        public void Settle(BigDouble money)
        {
            int settledCount = 0;
            while (settledCount < count && PCStorePriceStyle.CanAfford(money, sortedPrices[settledCount]))
            {
                settledCount++;
            }

            affordableCount = settledCount;
        }

        public void UpdateMoney(BigDouble money, IPriceAffordabilityListener listener)
        {
            UpdateMoney(money, listener, null);
        }

        public void UpdateMoney(BigDouble money, Action<int, bool> onChanged)
        {
            UpdateMoney(money, null, onChanged);
        }

        /// <summary>
        /// Because prices are sorted, at most one of the two loops does any work. Example: prices
        /// [10, 20, 50] with a boundary of 1 and money 25 reports the item priced 20 as affordable
        /// and sets the boundary to 2. If money then drops to 5, it reports the items at 20 and
        /// then 10 as unaffordable, the highest price first.
        /// </summary>
        private void UpdateMoney(BigDouble money, IPriceAffordabilityListener listener, Action<int, bool> onChanged)
        {
            while (affordableCount < count && PCStorePriceStyle.CanAfford(money, sortedPrices[affordableCount]))
            {
                int itemIndex = sortedItemIndexes[affordableCount];
                affordableCount++;
                Notify(listener, onChanged, itemIndex, true);
            }

            while (affordableCount > 0 && !PCStorePriceStyle.CanAfford(money, sortedPrices[affordableCount - 1]))
            {
                affordableCount--;
                Notify(listener, onChanged, sortedItemIndexes[affordableCount], false);
            }
        }

        /// <summary>
        /// A listener, when given, takes precedence over the delegate. When there is no listener
        /// the delegate must not be null.
        /// </summary>
        private static void Notify(IPriceAffordabilityListener listener, Action<int, bool> onChanged, int itemIndex, bool affordable)
        {
            if (listener != null)
            {
                listener.OnPriceAffordabilityChanged(itemIndex, affordable);
                return;
            }

            onChanged(itemIndex, affordable);
        }
    }
}
