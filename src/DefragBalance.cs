using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Tuning values for the Disk Defrag minigame. All sizes are in megabytes.
    /// </summary>
    public static class DefragBalance
    {
        public const double MegabytesPerGigabyte = 1024.0;

        /// <summary>Fraction of the disk capacity the junk generator may fill.</summary>
        public const double JunkCapShareOfDisk = 0.06;

        /// <summary>
        /// A session of ReferenceSessionSeconds generates 1/SessionsToFillDisk of the junk cap.
        /// </summary>
        public const double SessionsToFillDisk = 10.0;
        public const double ReferenceSessionSeconds = 75.0;

        /// <summary>Lifetime megabytes that make up one unit of the boost curve's log scale.</summary>
        public const double LifetimeScaleMegabytes = 64.0;

        /// <summary>Decades of cleaned data where the single-log curve reaches its knee boost.</summary>
        public const double KneeDecades = 3.8;

        /// <summary>The boost at the knee. Above it, progress fills the remaining headroom.</summary>
        public const double KneeBoost = 3.0;

        /// <summary>Ceiling the tail of the boost curve approaches.</summary>
        public const double HiddenCeilingBoost = 9.9;

        /// <summary>
        /// Kept below HiddenCeilingBoost so the inverse stays finite. At 9.9 the tail would reach
        /// 1, and Pow(0, -2) would be infinite.
        /// </summary>
        public const double MaxBoost = 9.89;

        /// <summary>Exponent shaping the boost curve below the knee.</summary>
        public const double EarlyBoostShape = 1.3;

        /// <summary>Upgrade-page increment while the raw boost is still below the x3 knee.</summary>
        public const double BoostStepBelowKnee = 0.05;

        /// <summary>Upgrade-page increment at and above the x3 knee (both still round to a 0.01 display step).</summary>
        public const double BoostStepAboveKnee = 0.01;

        /// <summary>Number of files that fill the whole disk.</summary>
        public const int FilesPerFullDisk = 24;

        /// <summary>Share of the disk the generated map starts filled with.</summary>
        public const double MapJunkShare = 0.25;

        public const double MapCleanShare = 0.32;
        public const double MapGapShareOfJunk = 0.5;
        public const double MapMaxHoleShareOfClean = 0.4;
        public const double MapFileSizedHoleShare = 0.5;
        public const int MapSmallHoleMaxClusters = 3;
        public const int MapMaxFragmentsPerFile = 3;

        /// <summary>Chance that a found-file event marks a cluster the generator would otherwise leave alone.</summary>
        public const double LostClusterChance = 0.35;

        /// <summary>Lost-cluster bonus as a share of the junk cap.</summary>
        public const double LostClusterBonusShareOfCap = 0.05;

        /// <summary>Minimum junk share the autoclicker looks for before moving.</summary>
        public const float AutomationJunkThreshold01 = 0.25f;

        /// <summary>Hand-mover reward multiplier (the "manual labor pays double" trade).</summary>
        public const float HandMoveRewardMultiplier = 1.5f;

        /// <summary>Hand-mover duration multiplier (the matching cost).</summary>
        public const float HandMoveSpeedMultiplier = 2.0f;

        /// <summary>
        /// GetBoost and GetLifetimeMegabytesForBoost must use the same TailShape and TailScale to
        /// remain inverses.
        /// </summary>
        private const double TailShape = 2.0;
        private const double TailRateShareAfterKnee = 1.0 / 3.0;
        private static readonly double TailScale = 19.665000000000003;

        /// <summary>The maximum junk (in Mb) one session's map can contain.</summary>
        public static BigDouble GetJunkCapMegabytes(int diskCapacityGb)
        {
            // Example: a 2 GB disk gives 2 × 1024 × 0.06 = 122.88 MB.
            if (diskCapacityGb <= 0) return BigDouble.Zero;
            return new BigDouble(diskCapacityGb * MegabytesPerGigabyte * JunkCapShareOfDisk);
        }

        /// <summary>
        /// Junk generated during one session: the cap spread over SessionsToFillDisk sessions
        /// of ReferenceSessionSeconds each.
        /// </summary>
        public static BigDouble GetSessionJunkMegabytes(BigDouble junkCapMegabytes, float sessionSeconds)
        {
            // The negated comparison also rejects a NaN session length. Example: a 122.88 MB cap
            // and a 75 s session give 12.288 MB; 150 s gives 24.576 MB.
            if (junkCapMegabytes <= BigDouble.Zero || !(sessionSeconds > 0.0f) || float.IsInfinity(sessionSeconds)) return BigDouble.Zero;
            return junkCapMegabytes * (sessionSeconds / (SessionsToFillDisk * ReferenceSessionSeconds));
        }

        /// <summary>
        /// Boost for a player who has cleaned this many lifetime megabytes: a power curve up to the knee,
        /// then a tail that approaches the hidden ceiling, capped at MaxBoost.
        /// </summary>
        public static double GetBoost(BigDouble lifetimeCleanedMegabytes)
        {
            if (lifetimeCleanedMegabytes <= BigDouble.Zero) return 1.0;

            // Adding 1 makes zero cleaned data give 0 decades and keeps the result non-negative.
            // Example: 64 MB gives log10(2) ≈ 0.301.
            double decades = BigDouble.Log10(lifetimeCleanedMegabytes / LifetimeScaleMegabytes + BigDouble.One);
            if (double.IsNaN(decades) || decades <= 0.0) return 1.0;

            if (decades <= KneeDecades)
            {
                // The curve meets the tail at the knee: 3.8 decades gives exactly 3.0. Example:
                // 1.9 decades gives 1 + 2 × 0.5^1.3 ≈ 1.81.
                return 1.0 + (KneeBoost - 1.0) * Math.Pow(decades / KneeDecades, EarlyBoostShape);
            }

            // tail is 0 at the knee and approaches 1, so the boost rises from 3.0 toward 9.9 and
            // is capped at 9.89.
            double tail = 1.0 - Math.Pow(1.0 + (decades - KneeDecades) / TailScale, -1.0 / TailShape);
            return Math.Min(MaxBoost, KneeBoost + (HiddenCeilingBoost - KneeBoost) * tail);
        }

        /// <summary>Inverse of GetBoost, for readouts ("how much cleaned earns boost x3.4?").</summary>
        public static BigDouble GetLifetimeMegabytesForBoost(double boost)
        {
            if (double.IsNaN(boost) || boost <= 1.0) return BigDouble.Zero;

            double decades;
            if (boost <= KneeBoost)
            {
                // Inverts the power segment, so a boost of 3.0 maps back to 3.8 decades.
                decades = KneeDecades * Math.Pow((boost - 1.0) / (KneeBoost - 1.0), 1.0 / EarlyBoostShape);
            }
            else
            {
                // The Min keeps 1 - tail positive for any requested boost, so Pow stays finite.
                double tail = (Math.Min(boost, MaxBoost) - KneeBoost) / (HiddenCeilingBoost - KneeBoost);
                decades = KneeDecades + TailScale * (Math.Pow(1.0 - tail, -TailShape) - 1.0);
            }
            // Undoes log10(x / 64 + 1). Max guards against rounding just below zero.
            return BigDouble.Max(BigDouble.Zero, BigDouble.Pow10(decades) * LifetimeScaleMegabytes - new BigDouble(LifetimeScaleMegabytes));
        }

        /// <summary>
        /// The next boost the upgrade page will sell: steps of BoostStepBelowKnee below the knee (never
        /// passing it) and BoostStepAboveKnee above it, up to MaxBoost.
        /// </summary>
        public static double GetNextBoostStep(double boost)
        {
            double step = boost < KneeBoost ? BoostStepBelowKnee : BoostStepAboveKnee;
            // The 1e-6 absorbs floating-point error just under a step boundary. Example: 1.23
            // gives 1.25, and 3.0 gives 3.01.
            double next = (Math.Floor(boost / step + 1e-6) + 1.0) * step;
            // Below the knee, the next step stops at 3.0 instead of jumping past it.
            if (boost < KneeBoost && next > KneeBoost) next = KneeBoost;
            return Math.Min(next, MaxBoost);
        }

        /// <summary>The boost the upgrade page sits on when the next sale is nextStep.</summary>
        public static double GetPreviousBoostStep(double nextStep)
        {
            // Uses <= so the knee itself steps back on the 0.05 grid: 3.0 gives 2.95, while 3.01
            // gives 3.0. The result never goes below 1.0.
            double step = nextStep <= KneeBoost ? BoostStepBelowKnee : BoostStepAboveKnee;
            return Math.Max(1.0, nextStep - step);
        }
    }
}
