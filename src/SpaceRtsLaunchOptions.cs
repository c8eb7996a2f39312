/*
 * Plain data passed into and out of a GLXY match: launch flags and prize callbacks, the summary of
 * a finished match, and the skirmish setup.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class SpaceRtsLaunchOptions
    {
        public bool Shareware;
        public Func<string> PreMatchPrizeLine;
        public Func<SpaceRtsMatchResult, string> AwardPrize;
        public Func<string> FinalPrizeLine;
    }

    public sealed class SpaceRtsMatchResult
    {
        public bool HumanWon;
        public bool Surrendered;
        public bool Draw;
        public int ElapsedSeconds;
        public int ClockSeconds;
        public int HumanPlayer;
        public int Winner;
        public bool Shareware;
        public SpaceRtsAiDifficulty Difficulty;
        public string MapId;
        /// <summary>
        /// Sized for two players by default, and every entry starts null.
        /// </summary>
        public SpaceRtsPlayerResult[] Players = new SpaceRtsPlayerResult[2];
    }

    public sealed class SpaceRtsSkirmishSettings
    {
        public int MapIndex;
        public SpaceRtsFaction HumanFaction;
        public SpaceRtsFaction AiFaction = SpaceRtsFaction.Veiled;
        public SpaceRtsAiDifficulty Difficulty = SpaceRtsAiDifficulty.Normal;

        /// <summary>
        /// Fixed preset: map 0, Thalassin against Veiled on Easy.
        /// </summary>
        public static SpaceRtsSkirmishSettings Shareware()
        {
            return new SpaceRtsSkirmishSettings
            {
                MapIndex = 0,
                HumanFaction = SpaceRtsFaction.Thalassin,
                AiFaction = SpaceRtsFaction.Veiled,
                Difficulty = SpaceRtsAiDifficulty.Easy,
            };
        }
    }
}
