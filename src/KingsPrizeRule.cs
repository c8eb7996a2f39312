/*
 * Rules for paying out a finished match: whether it pays at all, whether it pays as a win, and how
 * many seconds it pays, capped at 20 minutes, or 10 for shareware.
 */
namespace InternetCafeIdle
{
    public static class KingsPrizeRule
    {
        public const int MaxPaidMinutes = 20;
        public const int MaxPaidSeconds = MaxPaidMinutes * 60;
        public const int SharewareMaxPaidMinutes = 10;
        public const int SharewareMaxPaidSeconds = SharewareMaxPaidMinutes * 60;
        public const int MinSurrenderSeconds = 3 * 60;

        public static bool ShouldPay(bool surrendered, int elapsedSeconds)
        {
            // A surrender before 180 seconds pays nothing; a match that was not surrendered always
            // pays.
            return !surrendered || elapsedSeconds >= MinSurrenderSeconds;
        }

        // Only a human win pays as a win; surrender and draw never do.
        public static bool PaysAsWin(bool humanWon, bool surrendered, bool draw)
        {
            return humanWon && !surrendered && !draw;
        }

        public static int PaidSeconds(int elapsedSeconds, bool shareware)
        {
            // Clamped to the range 0..cap: 1500 seconds pays 1200, or 600 under shareware, and a
            // negative time pays 0.
            return System.Math.Max(0, System.Math.Min(
                elapsedSeconds,
                shareware ? SharewareMaxPaidSeconds : MaxPaidSeconds));
        }

        public static int MaxPaidMinutesFor(bool shareware)
        {
            return shareware ? SharewareMaxPaidMinutes : MaxPaidMinutes;
        }
    }
}
