/*
 * Holds a shareware flag and three optional caller-supplied prize callbacks.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class RpmLaunchOptions
    {
        public bool Shareware;
        public Func<RpmRaceResult, bool> AwardPrize;
        public Func<string> FinalPrizeLine;
        public Func<string> PreRacePrizeLine;
    }
}
