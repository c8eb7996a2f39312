/*
 * Holds the Auto Builder's balance tables and small pure rules: level caps taken from table
 * lengths, the cost of the next level, seconds per job, how many jobs run at once, clamping of
 * levels, tier limit and share percent, and the wallet sources that count as income. Levels are
 * 1-based, and every lookup clamps its level first, so out-of-range input maps to the nearest
 * valid level.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Tunable numbers of the Auto Builder upgrade, plus its small pure rules.
    /// </summary>
    public static class AutoBuilderBalance
    {
        /// <summary>
        /// Derived from the table, so JobSeconds' 11 entries give levels 1 to 11; adding an entry
        /// raises the cap, and SpeedCosts then needs a matching entry.
        /// </summary>
        public static int MaxSpeedLevel => JobSeconds.Length;

        /// <summary>
        /// Level 1 is free, so two hands costs give a cap of 3.
        /// </summary>
        public static int MaxHandsLevel => HandsCosts.Length + 1;

        /// <summary>
        /// The share percent range is 5 to 50 in steps of 5; ClampSharePercent enforces it.
        /// </summary>
        public const int MinSharePercent = 5;
        public const int MaxSharePercent = 50;
        public const int SharePercentStep = 5;
        /// <summary>Share percent a fresh Auto Builder starts with.</summary>
        public const int DefaultSharePercent = 35;
        /// <summary>The limit the Auto Builder is unlocked at; it starts building here.</summary>
        public const int TierLimitAtUnlock = 3;
        public const int MaxTierLimit = 10;
        public const float ReadyPcJobTimeMultiplier = 2f;
        public const float TransferIntervalSeconds = 1f;
        public const int TakenRateWindowSamples = 5;
        public const int RecentWorkCapacity = 3;

        public const string BudgetSpendReason = "Auto Builder budget";
        public const string UpgradeSpendReason = "Auto Builder upgrade";

        /// <summary>
        /// Indexed by speed level minus one, for example level 1 gives 60 seconds and level 11
        /// gives 5.
        /// </summary>
        private static readonly float[] JobSeconds = { 60f, 50f, 40f, 32f, 26f, 20f, 15f, 10f, 8f, 6f, 5f };

        /// <summary>
        /// Entry i is the price of going from level i+1 to i+2; it has one entry fewer than
        /// JobSeconds because the top level has no next cost.
        /// </summary>
        private static readonly BigDouble[] SpeedCosts =
        {
            new BigDouble(2e6), new BigDouble(6e6), new BigDouble(1.8e7), new BigDouble(5.4e7),
            new BigDouble(1.6e8), new BigDouble(4.8e8), new BigDouble(1.4e9), new BigDouble(2.6e10),
            new BigDouble(2.4e11), new BigDouble(3.4e12)
        };

        /// <summary>
        /// Price of hands level 1 to 2, then 2 to 3.
        /// </summary>
        private static readonly BigDouble[] HandsCosts = { new BigDouble(2.5e7), new BigDouble(2.5e8) };

        /// <summary>Wallet sources that count as income.</summary>
        private static readonly HashSet<string> IncomeSources = CreateIncomeSources();

        /// <summary>
        /// Uses ordinal comparison, so matching is exact and case-sensitive. Besides the fixed
        /// sources, each PcTraitType enum name also counts as income.
        /// </summary>
        private static HashSet<string> CreateIncomeSources()
        {
            var sources = new HashSet<string>(StringComparer.Ordinal)
            {
                "Customer session",
                "Customer tip",
                "Manual PC click",
                "Franchise world"
            };
            foreach (string trait in Enum.GetNames(typeof(PcTraitType)))
            {
                sources.Add(trait);
            }

            return sources;
        }

        /// <summary>
        /// Extra build orders granted by the Tier Limit: one for each of these limits reached.
        /// </summary>
        private static readonly int[] TierHandsLimits = { 5, 8, 10 };
        /// <summary>
        /// Counts how many thresholds the tier limit reaches, for example 8 reaches 5 and 8 and
        /// gives 2, while 3 gives 0.
        /// </summary>
        public static int GetTierHands(int tierLimit)
        {
            int bonus = 0;
            for (int i = 0; i < TierHandsLimits.Length; i++)
            {
                if (tierLimit >= TierHandsLimits[i])
                {
                    bonus++;
                }
            }
            return bonus;
        }

        /// <summary>
        /// Clamped hands level plus the tier bonus, for example hands 2 at tier 10 gives 2 + 3 = 5.
        /// </summary>
        public static int GetJobsAtOnce(int handsLevel, int tierLimit)
            => ClampHandsLevel(handsLevel) + GetTierHands(tierLimit);

        /// <summary>
        /// Clamping keeps the index in range, so level 0 reads 60 seconds and level 20 reads 5.
        /// </summary>
        public static float GetSecondsPerJob(int speedLevel) => JobSeconds[ClampSpeedLevel(speedLevel) - 1];

        /// <summary>
        /// Zero signals that the level is maxed, for example level 10 costs 3.4e12 and level 11
        /// costs zero.
        /// </summary>
        public static BigDouble GetNextSpeedCost(int speedLevel)
        {
            int level = ClampSpeedLevel(speedLevel);
            return level >= MaxSpeedLevel ? BigDouble.Zero : SpeedCosts[level - 1];
        }

        /// <summary>
        /// Level 1 costs 2.5e7, level 2 costs 2.5e8, and level 3 returns zero.
        /// </summary>
        public static BigDouble GetNextHandsCost(int handsLevel)
        {
            int level = ClampHandsLevel(handsLevel);
            return level >= MaxHandsLevel ? BigDouble.Zero : HandsCosts[level - 1];
        }

        public static int ClampSpeedLevel(int level) => Math.Max(1, Math.Min(MaxSpeedLevel, level));
        public static int ClampHandsLevel(int level) => Math.Max(1, Math.Min(MaxHandsLevel, level));
        /// <summary>
        /// The tier limit never falls below the unlock value of 3.
        /// </summary>
        public static int ClampTierLimit(int tier) => Math.Max(TierLimitAtUnlock, Math.Min(MaxTierLimit, tier));

        public static int ClampSharePercent(int percent)
        {
            // Clamps to 5..50 first, then rounds to the nearest multiple of 5, for example 23
            // becomes 4.6 steps, rounds to 5, and gives 25, while 22 gives 20.
            int stepped = (int)Math.Round(Math.Max(MinSharePercent, Math.Min(MaxSharePercent, percent)) / (double)SharePercentStep, MidpointRounding.AwayFromZero) * SharePercentStep;
            return Math.Max(MinSharePercent, Math.Min(MaxSharePercent, stepped));
        }

        /// <summary>True for wallet sources that count as income.</summary>
        public static bool IsIncomeSource(string walletSource)
            => !string.IsNullOrEmpty(walletSource) && IncomeSources.Contains(walletSource);
    }
}
