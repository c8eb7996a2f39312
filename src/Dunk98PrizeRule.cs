namespace InternetCafeIdle
{
    using System;

    /// <summary>
    /// How many seconds of a game earn prizes: the shareware version pays for at most
    /// a fixed number of seconds.
    /// </summary>
    public static class Dunk98PrizeRule
    {
        public const int SharewareMaxPaidSeconds = 120;

        public static int PaidSeconds(int regulationSeconds, bool shareware)
        {
            if (!shareware)
            {
                return regulationSeconds;
            }
            // In shareware, a 300-second game pays for 120 seconds, and a 90-second game pays for
            // all 90.
            return Math.Min(regulationSeconds, SharewareMaxPaidSeconds);
        }
    }
}
