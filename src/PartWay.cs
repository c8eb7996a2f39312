/*
 * The enemy animation set and plain records for objectives, route steps and weapon frames.
 * PartWayObjectiveDef takes its Kind from Shooter98GameObjectiveKind, and PartWayWeaponFrame holds
 * a Shooter98Pose.
 */
namespace InternetCafeIdle
{
public enum PartWayEnemyAnim
{
    Idle,
    Walk,
    Attack,
    Pain,
    Death,
}

public struct PartWayObjectiveDef
{
    public string Text;
    public int Col;
    public int Row;
    public Shooter98GameObjectiveKind Kind;
    public int Arg;
    public int Col0;
    public int Row0;
    public int Col1;
    public int Row1;
}

/// <summary>
/// Backed by byte, so each step's action takes one byte.
/// </summary>
public enum PartWayRouteAction : byte
{
    Go,
    Use,
    WaitMover,
    ClearTarget,
}

public struct PartWayRouteStep
{
    public PartWayRouteAction Action;
    public float X;
    public float Z;
    public float AimX;
    public float AimZ;
    public int Arg;
}

public struct PartWayWeaponFrame
{
    public Shooter98Pose Pose;
    public float Back;
    public float Up;
    public float Side;
    public float Pitch;
    public float Roll;
    public int Flash;
}
}
