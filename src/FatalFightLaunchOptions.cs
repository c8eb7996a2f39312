using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// FatalFightLaunchOptions carries the optional host settings and callbacks
    /// into a FATAL FIGHT bout. Every field is optional.
    /// </summary>
    public sealed class FatalFightLaunchOptions
    {
        /// <summary>Marks a shareware launch.</summary>
        public bool Shareware;

        /// <summary>Optional line describing the prize before the match.</summary>
        public Func<string> PreMatchPrizeLine;

        /// <summary>Optional host callback that pays the prize for a match result.</summary>
        public Func<FatalFightMatchResult, bool> AwardPrize;

        /// <summary>Optional line describing the final prize.</summary>
        public Func<string> FinalPrizeLine;

        /// <summary>Optional line describing the LADDER bonus.</summary>
        public Func<string> LadderBonusLine;
    }
}
