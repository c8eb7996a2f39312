using System;

namespace InternetCafeIdle;

/// <summary>
/// Options a launch passes to the game: shareware mode and the prize callbacks shown around a match.
/// </summary>
public sealed class Dunk98LaunchOptions
{
    /// <summary>
    /// When set, the match runs in shareware mode.
    /// </summary>
    public bool Shareware;

    public Func<string> PreMatchPrizeLine;

    /// <summary>Awards the prize for the finished game and returns the line to show.</summary>
    public Func<Dunk98MatchResult, string> AwardPrize;

    public Func<string> FinalPrizeLine;
}

/// <summary>
/// The outcome of a finished match.
/// </summary>
public sealed class Dunk98MatchResult
{
    public string HomeAbbreviation;
    public string AwayAbbreviation;
    public int HomeScore;
    public int AwayScore;
    public int HumanTeam;
    public int Winner;
    public bool HumanWon;
    /// <summary>
    /// Regulation time is in minutes. Overtime is a count of periods, not a time.
    /// </summary>
    public float RegulationMinutesPlayed;
    public int OvertimePeriods;
    public bool Shareware;
    public Dunk98Difficulty Difficulty;
}
