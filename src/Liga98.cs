namespace InternetCafeIdle
{
/// <summary>
/// The nine keys LIGA 98 reads. Liga98Keys indexes its arrays by these values, 0 to 8.
/// </summary>
public enum Liga98Key
{
    Up,
    Down,
    Left,
    Right,
    Pass,
    Shoot,
    Sprint,
    Confirm,
    Back,
}

public enum Liga98Screen
{
    Boot,
    Title,
    MainMenu,
    TeamSelect,
    Difficulty,
    Controls,
    Match,
    Goal,
    HalfTime,
    Paused,
    Cheats,
    Result,
    Shareware,
}

public enum Liga98MenuItem
{
    Exhibition,
    Controls,
    Quit,
}

public enum Liga98PauseItem
{
    Resume,
    Controls,
    Cheats,
    Quit,
}

public enum Liga98Anchor
{
    Left,
    Centre,
    Right,
}

public enum Liga98LabelStyle
{
    Title,
    Heading,
    Body,
    Small,
    Hint,
    Big,
    Hud,
    Item,
    ItemSelected,
    ItemLocked,
    DifficultySelected,
    DifficultyLocked,
}

public enum Liga98LabelSlot
{
    PreMatchPrize,
    FinalPrize,
}

public enum Liga98Phase
{
    Restart,
    Live,
    Goal,
    HalfTime,
    FullTime,
}

public enum Liga98RestartType
{
    None,
    KickOff,
    ThrowIn,
    GoalKick,
    Corner,
    FreeKick,
}

public enum Liga98BallState
{
    Free,
    Owned,
    Held,
    Dead,
}

/// <summary>
/// Liga98RenderBridge casts an action to the Liga98Pose of the same value, so each action stands
/// at the value of the pose it is drawn with; the keeper's throw is mapped apart.
/// </summary>
public enum Liga98Action
{
    Idle,
    Run,
    Sprint,
    Pass,
    Shoot,
    Slide,
    TackleStand,
    Fall,
    GetUp,
    ThrowIn,
    Celebrate,
    KeeperReady,
    KeeperDiveLeft,
    KeeperDiveRight,
    KeeperCatch,
    KeeperHold,
    KeeperThrow,
    KeeperKickOut,
}

public enum Liga98Pose
{
    Idle,
    RunStep,
    RunDash,
    KickStrikeMishit,
    Volley,
    Scissors,
    KickStrikeMishitL,
    HeaderGrounded,
    HeaderGroundedExit,
    KickStrikeReact,
    CelebrateCycle,
    KickStrikeForced,
    KeeperJump,
    KeeperDiveR,
    HeaderRunBlock,
    Header,
    HeaderJump,
    KeeperKickOut,
}

public enum Liga98EventKind
{
    Kick,
    Pass,
    Shot,
    Tackle,
    Block,
    Save,
    Catch,
    KeeperRelease,
    Post,
    Net,
    NearMiss,
    Goal,
    Out,
    ThrowIn,
    Restart,
    Whistle,
    Possession,
    Switch,
    HalfTime,
    FullTime,
}

/// <summary>
/// One thing that happened in a match tick, with the ball's position when it fired.
/// </summary>
public struct Liga98Event
{
    public Liga98EventKind Kind;
    public int Player;
    public int Team;
    public int Other;
    public int Value;
    public float Strength;
    public float X;
    public float Y;
    public float Z;
}

public struct Liga98HudState
{
    public bool Visible;
    public int HomeScore;
    public int AwayScore;
    public int Minute;
    public int Half;
    public bool PowerVisible;
    public float Power;
    public bool StaminaVisible;
    public float Stamina;
}
}
