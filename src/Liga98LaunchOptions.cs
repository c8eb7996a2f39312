using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Launch options the host passes when starting LIGA 98.
    /// </summary>
    public sealed class Liga98LaunchOptions
    {
        /// <summary>
        /// Like every field here, defaults to false or null when the host leaves it unset.
        /// </summary>
        public bool Shareware;

        /// <summary>Host trophy claim for a match result; returns true when the trophy was accepted.</summary>
        public Func<Liga98MatchResult, bool> AwardPrize;

        /// <summary>Trophy case line printed at season start (may be empty).</summary>
        public Func<string> PreMatchPrizeLine;

        /// <summary>Trophy case line printed at season end (may be empty).</summary>
        public Func<string> FinalPrizeLine;
    }
}
