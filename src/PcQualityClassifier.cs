/*
 * Turns a weighted score into a whole overall quality number, and that number into class text
 * looked up by key through Loc.Get. It also defines PcRevenueCalculation, which carries a weighted
 * score with a completeness flag and per-minute revenue.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Centralized classification of a PC's overall quality.
    /// </summary>
    public static class PcQualityClassifier
    {
        /// <summary>
        /// Ascending lower bounds that GetClass checks from the top, so each band runs from its
        /// bound up to one below the next; for example 85 to 99 is elite.
        /// </summary>
        public const int BasicMinQuality = 25;
        public const int StandardMinQuality = 40;
        public const int GoodMinQuality = 55;
        public const int ProMinQuality = 70;

        public const int EliteMinQuality = 85;
        public const int QuantumMinQuality = 100;

        public const int DualCpuMinQuality = 112;
        public const int WaterCooledMinQuality = 124;
        public const int GoldenSampleMinQuality = 136;
        public const int CryoMinQuality = 148;
        public const int PrototypeMinQuality = 160;

        /// <summary>
        /// NaN, infinity and scores at or below 0 give 0. Scores at or above int.MaxValue give
        /// int.MaxValue so the cast cannot overflow. Other scores round half away from zero, so
        /// 54.5 becomes 55 (good) and 24.4 becomes 24 (trash).
        /// </summary>
        public static int NormalizeOverallQuality(double weightedScore)
        {
            if (double.IsNaN(weightedScore) || double.IsInfinity(weightedScore))
                return 0;

            if (weightedScore <= 0d)
                return 0;

            if (weightedScore >= int.MaxValue)
                return int.MaxValue;

            return (int)Math.Round(weightedScore, MidpointRounding.AwayFromZero);
        }

        public static string GetClass(int overallQuality)
        {
            if (overallQuality >= PrototypeMinQuality)
                return Loc.Get("pcstore.quality.prototype");

            if (overallQuality >= CryoMinQuality)
                return Loc.Get("pcstore.quality.cryo");

            if (overallQuality >= GoldenSampleMinQuality)
                return Loc.Get("pcstore.quality.golden_sample");

            if (overallQuality >= WaterCooledMinQuality)
                return Loc.Get("pcstore.quality.water_cooled");

            if (overallQuality >= DualCpuMinQuality)
                return Loc.Get("pcstore.quality.dual_cpu");

            if (overallQuality >= QuantumMinQuality)
                return Loc.Get("pcstore.quality.quantum");

            if (overallQuality >= EliteMinQuality)
                return Loc.Get("pcstore.quality.elite");

            if (overallQuality >= ProMinQuality)
                return Loc.Get("pcstore.quality.pro");

            if (overallQuality >= GoodMinQuality)
                return Loc.Get("pcstore.quality.good");

            if (overallQuality >= StandardMinQuality)
                return Loc.Get("pcstore.quality.standard");

            if (overallQuality >= BasicMinQuality)
                return Loc.Get("pcstore.quality.basic");

            // Qualities 1 to 24 are trash; 0 or below, which covers every NaN or non-positive
            // score after normalization, gets the common.na text.
            if (overallQuality >= 1)
                return Loc.Get("pcstore.quality.trash");

            return Loc.Get("common.na");
        }
    }

    /// <summary>
    /// IsComplete is stored as given and is not checked against the score. BuildPcQuote.Failure
    /// builds this with false, a zero score and zero revenue.
    /// </summary>
    public readonly struct PcRevenueCalculation
    {
        public bool IsComplete { get; }
        public double WeightedScore { get; }
        public Numbers.BigDouble PcMinuteRevenue { get; }

        public PcRevenueCalculation(bool isComplete, double weightedScore, Numbers.BigDouble pcMinuteRevenue)
        {
            IsComplete = isComplete;
            WeightedScore = weightedScore;
            PcMinuteRevenue = pcMinuteRevenue;
        }
    }
}
