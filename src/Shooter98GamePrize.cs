using System;

namespace InternetCafeIdle
{
    /// <summary>The outcome of one run.</summary>
    public sealed class Shooter98GameRunResult
    {
        public bool Completed;
        public int  PlaySeconds;
        public int  Kills;
        public int  Enemies;
        public int  Deaths;
        public int  LevelIndex;
        public int  Difficulty;
    }

    /// <summary>
    /// Prizes are defined from <b>play duration</b>. A game pays nothing for leaving early.
    /// </summary>
    public static class Shooter98GamePrizeRule
    {
        /// <summary>
        /// Needs positive play time. A run left unfinished pays only at MinQuitSeconds or more,
        /// which is 180 by default.
        /// </summary>
        public static bool ShouldPay(Shooter98GameRunResult run, Shooter98GamePrizeTable table)
        {
            return run != null && run.PlaySeconds > 0
                && (run.Completed || run.PlaySeconds >= table.MinQuitSeconds);
        }

        /// <summary>Whether the run pays as a win.</summary>
        public static bool PaysAsWin(Shooter98GameRunResult run)
        {
            return run != null && run.Completed;
        }

        /// <summary>Seconds of play value, capped by the table.</summary>
        public static int PaidSeconds(Shooter98GameRunResult run, Shooter98GamePrizeTable table)
        {
            // Example: 1500 seconds with MaxPaidMinutes 20 pays 1200. Negative play time pays 0.
            return run == null ? 0
                : Math.Max(0, Math.Min(run.PlaySeconds, table.MaxPaidMinutes * 60));
        }
    }
}
