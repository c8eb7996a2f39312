using System;

namespace InternetCafeIdle
{
    // Payout rules for a finished match: a surrender pays only after the minimum time, a win pays
    // only when it was neither surrendered nor drawn, and the paid time is capped.
    public static class GlxyPrizeRule
    {
        // Paid time caps: 20 minutes for the full game, 10 minutes for shareware.
        public const int MaxPaidMinutes = 20;
        public const int MaxPaidSeconds = MaxPaidMinutes * 60;
        public const int SharewareMaxPaidMinutes = 10;
        public const int SharewareMaxPaidSeconds = SharewareMaxPaidMinutes * 60;

        // A surrender before 3 minutes pays nothing.
        public const int MinSurrenderSeconds = 180;

        public static bool ShouldPay(bool surrendered, int elapsedSeconds)
        {
            // A match that was not surrendered always pays. A surrender pays from exactly 180
            // seconds.
            return !surrendered || elapsedSeconds >= MinSurrenderSeconds;
        }

        public static bool PaysAsWin(bool humanWon, bool surrendered, bool draw)
        {
            // A draw never pays as a win, even if humanWon is set.
            return humanWon && !surrendered && !draw;
        }

        // The elapsed time, clamped to zero and the cap for the edition.
        public static int PaidSeconds(int elapsedSeconds, bool shareware)
        {
            // For example, 1500 s pays 1200 in the full game, 700 s pays 600 in shareware, and a
            // negative time pays 0.
            return Math.Max(0, Math.Min(elapsedSeconds, shareware ? SharewareMaxPaidSeconds : MaxPaidSeconds));
        }

        public static int MaxPaidMinutesFor(bool shareware)
        {
            return shareware ? SharewareMaxPaidMinutes : MaxPaidMinutes;
        }
    }
}
