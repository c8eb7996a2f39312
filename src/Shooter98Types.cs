/*
 * Shooter98 data types. Byte-backed enums cover actions, events, objectives, text, things, title
 * words, use targets, mission state, movers, pickups and trace hits, and int-based enums cover
 * keys, screens, sounds and text styles. Plain structs hold HUD state and layouts, pickups,
 * projectiles, sim events and sound requests. Two delegates take a Shooter98Sim: one runs an
 * actor's think step, and one spawns at x, z and yaw and returns an int.
 */
using System.Runtime.InteropServices;

namespace InternetCafeIdle
{
public enum Shooter98ActionKind : byte
{
    None,
    Activate,
    Open,
    Close,
    SetFlag,
    ClearFlag,
    AddCounter,
    Exit,
    Custom,
}

public delegate void Shooter98ActorThink(Shooter98Sim sim, Shooter98Actor actor);

public enum Shooter98EventKind : byte
{
    None,
    Fire,
    HitWall,
    HitActor,
    Damage,
    Death,
    Explode,
    ProjectileGone,
    NoAmmo,
    WeaponSwitch,
    Pickup,
    MoverStart,
    MoverStop,
    MoverReverse,
    Locked,
    Switch,
    Trigger,
    UseFail,
    Land,
    GoalFlag,
    Counter,
    MissionExit,
    ExitLocked,
    MissionFailed,
    Custom,
}

[StructLayout(LayoutKind.Explicit)]
internal struct Shooter98FloatBits
{
    [FieldOffset(0)]
    public float F;
    [FieldOffset(0)]
    public int I;
}

public struct Shooter98GameHudLayout
{
    public int MessageX;
    public int MessageY;
    public int MessageW;
    public int BarTop;
    public int UsePromptAbove;
}

public struct Shooter98GameHudState
{
    public int Health;
    public int Armour;
    public int Ammo;
    public int AmmoType;
    public int Slot;
    public int SlotsOwned;
    public int Keys;
    public bool Message;
    public int MessageLines;
    public int PoseTick;
    public int HurtTick;
    public int PickupTick;
}

public enum Shooter98GameKey
{
    Forward,
    Backward,
    StrafeLeft,
    StrafeRight,
    TurnLeft,
    TurnRight,
    Fire,
    Use,
    Run,
    Confirm,
    Yes,
    No,
    Slot1,
    Slot2,
    Slot3,
    Slot4,
    Slot5,
    Slot6,
    Slot7,
    Slot8,
    Slot9,
    /// <summary>
    /// Count is 21: twelve action keys plus Slot1 to Slot9 sit above it.
    /// </summary>
    Count,
}

public enum Shooter98GameObjectiveKind : byte
{
    KeyHeld,
    SwitchUsed,
    MoverOpen,
    GoalFlag,
    TargetDead,
    Area,
    Exited,
}

public enum Shooter98GameScreen
{
    Boot,
    Title,
    Menu,
    Controls,
    Briefing,
    Play,
    Pause,
    Death,
    LevelEnd,
    RunOver,
    Shareware,
    Closed,
    Cheats,
}

public enum Shooter98GameSound
{
    MenuMove,
    MenuSelect,
    MenuBack,
    Pause,
    Unpause,
    PlayerHurt,
    PlayerDeath,
    Pickup,
    WeaponPickup,
    WeaponSwitch,
    NoAmmo,
    Door,
    Switch,
    Explode,
    LevelEnd,
    Shareware,
    Locked,
    Step,
    /// <summary>
    /// Count is 18, the number of sounds above it.
    /// </summary>
    Count,
}

public struct Shooter98GameSoundRequest
{
    public int Clip;
    public int VolumePermille;
}

public delegate int Shooter98GameSpawnFn(Shooter98Sim sim, float x, float z, float yaw);

public enum Shooter98GameTextAlign : byte
{
    Left,
    Centre,
    Right,
}

public enum Shooter98GameTextArgKind : byte
{
    None,
    Key,
    Int,
    Time,
    Literal,
}

public enum Shooter98GameTextSize : byte
{
    Small,
    Normal,
    Large,
}

public enum Shooter98GameThingKind : byte
{
    Switch,
    Mover,
}

public struct Shooter98GameTitleLayout
{
    public Shooter98GameTitleWords Words;
    public int TaglineY;
    public int ColumnX;
    public int ColumnW;
}

public enum Shooter98GameTitleWords : byte
{
    Strip,
    Below,
    Column,
}

public enum Shooter98GameUseTarget : byte
{
    None,
    Switch,
    Door,
    Lift,
    Fixed,
}

public enum Shooter98MissionState : byte
{
    Running,
    Exited,
    Failed,
}

/// <summary>
/// Starts at 1, so a zero value, the default, is neither Door nor Lift.
/// </summary>
public enum Shooter98MoverKind : byte
{
    Door = 1,
    Lift,
}

public struct Shooter98Pickup
{
    public bool Active;
    public Shooter98PickupKind Kind;
    public int Amount;
    public int Arg;
    public int Cap;
    public float X;
    public float Y;
    public float Z;
    public float Radius;
}

/// <summary>
/// Health is 1, so a default Shooter98Pickup has a Kind of 0 that matches no member.
/// </summary>
public enum Shooter98PickupKind : byte
{
    Health = 1,
    Armour,
    Ammo,
    Key,
    Weapon,
    Goal,
}

public struct Shooter98Projectile
{
    public bool Active;
    public int Owner;
    public int Weapon;
    public int Damage;
    public int Life;
    public float X;
    public float Y;
    public float Z;
    public float VX;
    public float VY;
    public float VZ;
}

public struct Shooter98SimEvent
{
    public Shooter98EventKind Kind;
    public int Actor;
    public int Other;
    public int Arg;
    public float X;
    public float Y;
    public float Z;
}

public enum Shooter98TextStyle
{
    Plain,
    Shadow,
    Outline,
    Display,
}

public enum Shooter98TraceHit : byte
{
    None,
    Wall,
    Floor,
    Ceiling,
    Sky,
}
}
