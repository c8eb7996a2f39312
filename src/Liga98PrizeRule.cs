using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The prize rule LIGA 98 asks of its host: which finished matches pay,
    /// whether they pay as a win, and how many played seconds count.
    /// </summary>
    public static class Liga98PrizeRule
    {
        // The prize key the host knows this game by.
        public const string PrizeKey = "LIGA98";

        // One regulation half, in seconds.
        public const float HalfSeconds = 120f;

        // A match has two halves, in the full game and in the shareware alike.
        public const int FullHalves = 2;
        public const int SharewareHalves = 2;

        // Regulation time of a whole match; the shareware is capped at 120 seconds.
        public const int FullRegulationSeconds = 240;
        public const int SharewareRegulationSeconds = 120;

        public const int ServiceWinSecondsPerMinute = 60;
        public const int ServiceLossSecondsPerMinute = 20;

        /// <summary>Halves one match is played over on either register — two in both.</summary>
        public static int HalvesFor(bool shareware)
        {
            return FullHalves;
        }

        /// <summary>Seconds a match running to its natural end is planned to run: two halves of
        /// one hundred and twenty seconds.</summary>
        public static int PlannedMatchSeconds(bool shareware)
        {
            // 2 halves × 120 = 240 seconds, whichever register is asked.
            return HalvesFor(shareware) * SharewareRegulationSeconds;
        }

        /// <summary>
        /// The planned match time, cut to what the register pays.
        /// </summary>
        public static int PlannedRegulationSeconds(bool shareware)
        {
            // This is 240 for the full game and 120 for the shareware.
            return PaidSeconds(PlannedMatchSeconds(shareware), shareware);
        }

        /// <summary>Cut to the register's length: the shareware pays at most its regulation
        /// seconds, the full game everything played.</summary>
        public static int PaidSeconds(int regulationSeconds, bool shareware)
        {
            // Example: 200 played seconds pay 120 on the shareware and 200 in the full game.
            return shareware ? Math.Min(regulationSeconds, SharewareRegulationSeconds) : regulationSeconds;
        }

        // A match that never started pays nothing.
        public static bool ShouldPay(Liga98MatchResult result)
        {
            // A null result, zero seconds and negative seconds all count as not started.
            return result != null && result.RegulationSeconds > 0;
        }

        /// <summary>The won register for the outcome. The controlled side is not always the home one,
        /// so the result is carried as the fact rather than derived from the goals.</summary>
        public static bool PaysAsWin(Liga98MatchResult result)
        {
            return result != null && result.Won;
        }

        /// <summary>The seconds one finished match is owed — the renderer's measured fact, cut to
        /// the register's length.</summary>
        public static int RegulationSeconds(Liga98MatchResult result)
        {
            // A null result returns 0 instead of throwing.
            return ShouldPay(result) ? PaidSeconds(result.RegulationSeconds, result.Shareware) : 0;
        }

    }
}
