/*
 * Defines what the host supplies to the game outside play. This covers option flags, a seed, key
 * labels, and callbacks for prize lines, the cheat gate and awarding a prize from a run result. It
 * also defines a table of shell sound tokens, filled by chained Set calls.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>Out-of-game choices and hooks the host supplies.</summary>
    public sealed class Shooter98GameOptions
    {
        public const int KeyForward = 0;
        public const int KeyBackward = 1;
        public const int KeyStrafeLeft = 2;
        public const int KeyStrafeRight = 3;
        public const int KeyUse = 4;
        /// <summary>
        /// The five key constants index KeyNames, whose default labels are in the same order, and
        /// KeyNameCount equals its length.
        /// </summary>
        public const int KeyNameCount = 5;

        public Func<string> PreRunPrizeLine;
        public Func<Shooter98GameRunResult, string> AwardPrize;
        public Func<string> FinalPrizeLine;
        public Func<bool> CheatsUnlocked;
        public bool   Shareware = true;
        public ulong  Seed = 6221208ul;
        public readonly string[] KeyNames = new string[] { "W", "S", "A", "D", "E" };
    }

    /// <summary>
    /// Sound tokens for the shell's sounds, indexed by <see cref="Shooter98GameSound"/>.
    /// </summary>
    public sealed class Shooter98GameSoundTable
    {
        public readonly string[] Shell = new string[18];
        public Shooter98GameSoundTable Set(Shooter98GameSound id, string clip) { Shell[(int)id] = clip; return this; }
    }
}
