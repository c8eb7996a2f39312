/*
 * Keeps a rolling 120-second record of cafe income and turns it into a per-second rate for prize
 * rewards. Income arrives through the MoneyEarned subscription and is added to the current
 * one-second bucket of a ring buffer. Tick moves the ring forward and clears the bucket it lands
 * on. GetPerSecond combines the cafe mean with an optional franchise rate and an optional click
 * floor.
 */
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class PrizeIncomeBasis
    {
        public const int WindowSeconds = 120;
        public const int WarmupSeconds = 30;
        const string ManualClickSource = "Manual PC click";

        readonly Func<BigDouble> franchiseRateProvider;
        readonly Func<BigDouble> clickFloorProvider;
        /// <summary>
        /// Ring buffer of per-second income. currentBucket is the slot being filled; the others
        /// hold up to 119 earlier seconds.
        /// </summary>
        readonly BigDouble[] buckets = new BigDouble[WindowSeconds];
        int currentBucket;
        double currentBucketSeconds;
        /// <summary>
        /// Capped at WindowSeconds and used as the mean's divisor, with a floor of WarmupSeconds.
        /// </summary>
        double observedSeconds;

        public PrizeIncomeBasis(RuntimeEventDispatcher events, Func<BigDouble> franchiseRateProvider, Func<BigDouble> clickFloorProvider = null)
        {
            this.franchiseRateProvider = franchiseRateProvider;
            this.clickFloorProvider = clickFloorProvider;
            for (int i = 0; i < buckets.Length; i++)
            {
                buckets[i] = BigDouble.Zero;
            }

            // With no dispatcher, nothing is ever recorded and the cafe mean stays zero.
            events?.Subscribe<MoneyEarned>(OnMoneyEarned);
        }

        public static bool IsCafeIncomeSource(string walletSource)
        {
            // Franchise income and manual clicks are left out even when AutoBuilderBalance treats
            // them as income. The franchise part is added separately through the provider.
            return AutoBuilderBalance.IsIncomeSource(walletSource)
                && !string.Equals(walletSource, "Franchise world", StringComparison.Ordinal)
                && !string.Equals(walletSource, ManualClickSource, StringComparison.Ordinal);
        }

        public BigDouble GetPerSecond()
        {
            BigDouble median = GetCafeMeanPerSecond();
            BigDouble franchise = franchiseRateProvider != null
                ? franchiseRateProvider()
                : BigDouble.Zero;
            if (franchise > BigDouble.Zero)
            {
                median += franchise;
            }

            BigDouble clickFloor = clickFloorProvider != null ? clickFloorProvider() : BigDouble.Zero;
            // The click floor replaces the combined rate only when it is higher. Example: a mean
            // of 20 plus a franchise rate of 5 gives 25, and a floor of 30 then wins.
            if (clickFloor > median)
            {
                median = clickFloor;
            }

            return median > BigDouble.Zero ? median : BigDouble.Zero;
        }

        public BigDouble GetCafeMeanPerSecond()
        {
            BigDouble total = BigDouble.Zero;
            for (int i = 0; i < buckets.Length; i++)
            {
                total += buckets[i];
            }

            // Example: 300 earned after 10 observed seconds is divided by 30, not 10, giving 10
            // per second. After 200 seconds the divisor is 120.
            double divisor = Math.Min(WindowSeconds, Math.Max(WarmupSeconds, observedSeconds));
            return total / new BigDouble(divisor);
        }

        public void Tick(float deltaTime)
        {
            // Zero, negative, NaN and infinite deltas are ignored.
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
            {
                return;
            }

            observedSeconds = Math.Min(WindowSeconds, observedSeconds + deltaTime);
            currentBucketSeconds += deltaTime;
            if (currentBucketSeconds < 1d)
            {
                return;
            }

            double completeSeconds = Math.Floor(currentBucketSeconds);
            // The fraction is carried over. For example, 0.7 plus 0.5 advances one bucket and
            // leaves 0.2.
            currentBucketSeconds -= completeSeconds;
            int advancedBuckets = completeSeconds >= WindowSeconds ? WindowSeconds : (int)completeSeconds;

            // Advance the 1-second ring a maximum of one full window so long pauses cannot spin for hours.
            for (int i = 0; i < advancedBuckets; i++)
            {
                currentBucket = (currentBucket + 1) % WindowSeconds;
                // Clearing the bucket as it is entered drops the income from 120 seconds ago. A
                // jump of a full window or more clears every bucket.
                buckets[currentBucket] = BigDouble.Zero;
            }
        }

        void OnMoneyEarned(MoneyEarned earned)
        {
            if (earned.Amount <= BigDouble.Zero || !IsCafeIncomeSource(earned.Source))
            {
                return;
            }

            // Income between ticks lands in the current bucket.
            buckets[currentBucket] += earned.Amount;
        }
    }
}
