/*
 * Enums for sounds, whistles, bubbles, skills and card piles, plus the Liga98SoundEvent record,
 * which pairs a Liga98Sound with a frame number and an X position.
 */
namespace InternetCafeIdle
{
public enum Liga98Sound
{
    WhistleShort,
    WhistleLong,
    WhistleFinal,
    KickSoft,
    KickHard,
    Net,
    Post,
    Catch,
    Tackle,
    CrowdOoh,
    GoalRoar,
    MenuMove,
    MenuSelect,
    MenuBack,
    /// <summary>
    /// Count is last, so its value, 14, equals the number of sounds above it. New sounds belong
    /// above it.
    /// </summary>
    Count,
}

public struct Liga98SoundEvent
{
    public Liga98Sound Sound;
    public int Frame;
    public float X;
}

public enum Liga98Whistle
{
    /// <summary>
    /// Starts at 1, so zero, the default value, names no whistle.
    /// </summary>
    Short = 1,
    Long,
    Final,
}

public enum SyveTraBubbleType
{
    Vellanex,
    Copper,
    Silver,
    Gold,
    Platinum,
    Emerald,
}

public enum SyveTraSkillId
{
    DeepBreath,
    WideHook,
    ChainPop,
    QuickBubbles,
    GoldenTouch,
    Bargain,
    IncomeLimit,
}

public enum SolitairePileKind
{
    Stock,
    Waste,
    Foundation,
    Tableau,
}

public enum FreeCellPileKind
{
    Cell,
    Foundation,
    Column,
}
}
