/*
 * Shared data for the Rpm code. It declares the RpmCarDraw callback, which receives a
 * Dunk98Raster, a car pose, and model and paint indices. It declares value structs for car poses,
 * events, HUD state, result rows, stat bars, scene items, track segment definitions and sampled
 * track points, along with enums and flag sets for keys, screens, sounds, labels, menus and
 * phases. RpmFloatBits overlays a float and an int.
 */
using System;
using System.Runtime.InteropServices;

namespace InternetCafeIdle
{
public enum RpmAnchor
{
    Left,
    Centre,
    Right,
}

/// <summary>
/// The in modifier passes the pose by reference without copying the struct, and the callee cannot
/// assign to it.
/// </summary>
public delegate void RpmCarDraw(Dunk98Raster raster, in RpmCarPose pose, int modelIndex, int paintIndex);

public struct RpmCarPose
{
    public float X;
    public float Y;
    public float Z;
    public float Heading;
    public float Grade;
    public float Bank;
    public float RelativeHeading;
    public float Speed;
    public float Slip;
    public float Rpm;
    public int Gear;
    public float Steer;
    public bool Braking;
    public bool OffRoad;
    public bool Ghost;
    public float Draft;
    public bool Nitro;
}

public enum RpmCpuLevel
{
    Easy,
    Normal,
    Hard,
}

public struct RpmEvent
{
    public RpmEventKind Kind;
    public int Car;
    public int Other;
    public int Value;
    public float Strength;
}

public enum RpmEventKind
{
    CountdownBeep,
    Go,
    GearUp,
    GearDown,
    WallHit,
    CarHit,
    Offroad,
    LapCompleted,
    BestLap,
    FinalLap,
    Finished,
    RaceOver,
    Reset,
}

[StructLayout(LayoutKind.Explicit)]
internal struct RpmFloatBits
{
    [FieldOffset(0)]
    public float F;
    [FieldOffset(0)]
    public int I;
}

/// <summary>
/// Members are distinct powers of two from 1 to 1024, so several can be set together with | and
/// tested one at a time with &amp;. For example, Countdown | Nitro is 513.
/// </summary>
[Flags]
public enum RpmHudFlags
{
    None = 0,
    Countdown = 1,
    Go = 2,
    WrongWay = 4,
    Finished = 8,
    TimeUp = 16,
    OffRoad = 32,
    Braking = 64,
    Reverse = 128,
    FinalLap = 256,
    Nitro = 512,
    Slipstream = 1024,
}

public struct RpmHudState
{
    public int SpeedKmh;
    public float Rpm;
    public float RedlineRpm;
    public float IdleRpm;
    public float RpmX1000;
    public int Gear;
    public int Position;
    public int Cars;
    public int Lap;
    public int Laps;
    public int CurrentLapMs;
    public int BestLapMs;
    public int RaceMs;
    public int CountdownValue;
    public float NitroTank;
    public float Draft;
    public RpmHudFlags Flags;
}

public enum RpmKey
{
    Up,
    Down,
    Left,
    Right,
    Accelerate,
    Brake,
    Confirm,
    Back,
    Nitro,
    /// <summary>
    /// Count is 9, the number of keys above it. New keys go above it to keep that true.
    /// </summary>
    Count,
}

public enum RpmLabelSlot
{
    None,
    FinalPrize,
    PreRacePrize,
}

public enum RpmLabelStyle
{
    Title,
    Heading,
    Item,
    ItemSelected,
    Body,
    Small,
    Hint,
    Big,
    Hud,
}

public enum RpmMenuItem
{
    Race,
    Controls,
    Quit,
}

public enum RpmPhase
{
    Countdown,
    Racing,
    Over,
}

public enum RpmRaceOverReason
{
    None,
    PlayerFinished,
    TimeCap,
}

public struct RpmResultRow
{
    public int Place;
    public int Car;
    public int SpecIndex;
    public int Livery;
    public bool IsPlayer;
    public bool Finished;
    public bool Dnf;
    public int TotalTicks;
    public int BestTicks;
    public int X;
    public int Y;
    public int Width;
    public int Height;
}

public struct RpmSceneItem
{
    public float S;
    public Dunk98Vec3 Position;
    public byte Kind;
    public sbyte Side;
    public byte Variant;
    public float Yaw;
    public float Extent;
    public int Slice;
    public Dunk98Mesh[] Mesh;
}

/// <summary>
/// Kinds 1 to 6 sit below FirstMesh. Kinds 32 to 39 start at FirstMesh, and MeshKinds, 8, is their
/// count, so kind minus FirstMesh maps them to 0 to 7 (Pier, 36, gives 4).
/// </summary>
public static class RpmSceneKind
{
    public const byte Pine = 1;
    public const byte Cypress = 2;
    public const byte Bush = 3;
    public const byte Palm = 4;
    public const byte Post = 5;
    public const byte Chevron = 6;
    public const byte FirstMesh = 32;
    public const byte Lighthouse = 32;
    public const byte House = 33;
    public const byte Grandstand = 34;
    public const byte Gantry = 35;
    public const byte Pier = 36;
    public const byte StreetLamp = 37;
    public const byte Hut = 38;
    public const byte Boulder = 39;
    public const byte MeshKinds = 8;
}

public enum RpmScreen
{
    Boot,
    Title,
    MainMenu,
    Controls,
    CarSelect,
    Race,
    Paused,
    Results,
    Prize,
    Shareware,
    Cheats,
    /// <summary>
    /// Count is 11, the number of screens above it.
    /// </summary>
    Count,
}

public struct RpmSegmentDef
{
    public float Length;
    public float Turn;
    public float EndHeight;
    public float Bank;
    public float Width;
    public float Shoulder;
    public float Runoff;
    public RpmTrackFlags Flags;
    public byte SurfaceLeft;
    public byte SurfaceRight;
    public byte SceneryLeft;
    public byte SceneryRight;
    public bool FitLength;
}

public enum RpmSound
{
    Bump,
    Wall,
    Shift,
    Beep,
    Go,
    Lap,
    Finish,
    Result,
    MenuMove,
    MenuOk,
    MenuBack,
    /// <summary>
    /// Count is 11, the number of sounds above it.
    /// </summary>
    Count,
}

public struct RpmSoundEvent
{
    public RpmSound Sound;
    public int Frame;
}

public struct RpmStatBar
{
    public int Stat;
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public int Segments;
    public int MaxSegments;
}

/// <summary>
/// Backed by ushort, so up to 16 single-bit flags fit.
/// </summary>
[Flags]
public enum RpmTrackFlags : ushort
{
    None = 0,
    Tunnel = 1,
    Bridge = 2,
    WallLeft = 4,
    WallRight = 8,
    RailLeft = 16,
    RailRight = 32,
    StartLine = 64,
    /// <summary>
    /// BarrierLeft is 20 (WallLeft 4 | RailLeft 16) and BarrierRight is 40 (8 | 32). A non-zero
    /// &amp; against a barrier matches either part, while HasFlag needs both.
    /// </summary>
    BarrierLeft = WallLeft | RailLeft,
    BarrierRight = WallRight | RailRight,
}

public struct RpmTrackSample
{
    public float S;
    public float X;
    public float Y;
    public float Z;
    public float Heading;
    public float ForwardX;
    public float ForwardZ;
    public float RightX;
    public float RightZ;
    public float Grade;
    public float Bank;
    public float Curvature;
    public float HalfWidth;
    public float Shoulder;
    public float LimitLeft;
    public float LimitRight;
    public RpmTrackFlags Flags;
    public int Segment;
}
}
