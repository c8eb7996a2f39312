namespace InternetCafeIdle
{
/// <summary>
/// What a route step asks for: walk to a cell, take the pickup there, use the switch or door
/// ahead, wait for a mover to reach an end, or raise a goal flag.
/// </summary>
public enum FlawRouteKind
{
    Walk,
    Take,
    Use,
    WaitMover,
    GoalFlag,
}

/// <summary>One step of the level's route, in design cells.</summary>
public struct FlawRouteStep
{
    public FlawRouteKind Kind;
    public float Col;
    public float Row;
    /// <summary>Facing for a Use step; 0 faces lower row numbers.</summary>
    public float YawDeg;
    /// <summary>How near the step's cell point counts as reached.</summary>
    public float Radius;
    /// <summary>A mover index for WaitMover, a flag for GoalFlag, 1 for Use.</summary>
    public int Arg;
    /// <summary>For WaitMover: 1 waits for the away end, 0 for home.</summary>
    public int Arg2;
    public string Note;
}

/// <summary>The HUD bar's layout for a frame width, in pixels (see FlawHud.Compute).</summary>
public struct FlawHudGeometry
{
    public int Width;
    public int BarTop;
    public int MedallionX, MedallionTop;
    public int WellY, WellW, WellH;
    public int HealthX, ArmourX, AmmoX;
    public int SlotW, SlotH, SlotStep, SlotsX, SlotsY;
    public int MessageX, MessageY, MessageW, MessageH;
}
}
