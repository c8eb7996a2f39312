namespace InternetCafeIdle
{
/// <summary>
/// What a route step asks for: walk to a cell, use what stands there, wait for a mover (by tag)
/// to reach its away or home end, or wait for the final target's goal flag.
/// </summary>
public enum HellRouteKind
{
    Goto,
    Use,
    WaitAway,
    WaitHome,
    FinalTarget,
}

/// <summary>A wall switch on a map cell: runs Action with Arg; KeyMask names the keys it needs.</summary>
public struct HellSwitchDef
{
    public int Col;
    public int Row;
    public Shooter98ActionKind Action;
    public int Arg;
    public int KeyMask;
}

/// <summary>An invisible zone of map cells that runs Action with Arg when entered.</summary>
public struct HellTriggerDef
{
    public int Col0;
    public int Row0;
    public int Col1;
    public int Row1;
    public Shooter98ActionKind Action;
    public int Arg;
}

/// <summary>A level action run when the goal flag Flag is raised.</summary>
public struct HellFlagAction
{
    public int Flag;
    public Shooter98ActionKind Action;
    public int Arg;
}
}
