using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// What a court player's body is doing. The int values index Dunk98ActionTimings' tables,
    /// so there are exactly Dunk98ActionTimings.MotionCount members, in that table's order.
    /// </summary>
    public enum Dunk98Motion
    {
        Stand,
        StandBall,
        StandDribble,
        Run,
        DribbleRun,
        Jog,
        JogDribble,
        Defense,
        Shuffle,
        JumpShot,
        Layup,
        Dunk,
        Pass,
        Catch,
        Steal,
        Contest,
        Rebound,
        Celebrate,
        Dejected,
        Inbound,
    }

    /// <summary>Timed moments within a motion; the int values index Dunk98ActionTimings' event rows.</summary>
    public enum Dunk98ActionEvent
    {
        TakeOff,
        Apex,
        Release,
        Slam,
        Hit,
        Bounce,
        Land,
    }

    /// <summary>The animation clips, one per motion.</summary>
    public enum Dunk98ClipId
    {
        Stand,
        StandBall,
        StandDribble,
        Run,
        DribbleRun,
        Jog,
        JogDribble,
        Defense,
        Shuffle,
        JumpShot,
        Layup,
        Dunk,
        Pass,
        Catch,
        Steal,
        Contest,
        Rebound,
        Celebrate,
        Dejected,
        Inbound,
    }

    /// <summary>Event slots of a clip; Dunk98Clip keeps seven, indexed by these values.</summary>
    public enum Dunk98ClipEvent
    {
        Release,
        GripTouch,
        Hit,
        Bounce,
    }

    /// <summary>How the ball sits in the hands while a clip holds it.</summary>
    public enum Dunk98BallHold
    {
        RightPalmDown,
        RightPalmUp,
        RightGrip,
        BothHands,
    }

    /// <summary>The rig's bones, in Dunk98Skeleton's index order.</summary>
    public enum Dunk98Bone
    {
        Pelvis,
        Torso,
        Head,
        UpperArmR,
        ForearmR,
        HandR,
        UpperArmL,
        ForearmL,
        HandL,
        ThighR,
        ShinR,
        FootR,
        ThighL,
        ShinL,
        FootL,
    }

    /// <summary>CPU strength; the int value indexes the match's AI profile table.</summary>
    public enum Dunk98Difficulty
    {
        Rookie,
        Pro,
        AllStar,
    }

    public enum Dunk98Role
    {
        Guard,
        Wing,
        Big,
    }

    public enum Dunk98Gait
    {
        Idle,
        Jog,
        Run,
        Shuffle,
    }

    public enum Dunk98BallState
    {
        Held,
        Flight,
        Loose,
        Dead,
    }

    public enum Dunk98FlightKind
    {
        None,
        Pass,
        Shot,
        Finish,
        Inbound,
    }

    public enum Dunk98MatchPhase
    {
        PreTip,
        Live,
        DeadBall,
        Inbound,
        PeriodBreak,
        Final,
    }

    /// <summary>What a watchdog found stuck; carried in the Watchdog event's points field.</summary>
    public enum Dunk98WatchdogKind
    {
        LooseBall,
        DeadBall,
    }

    public enum Dunk98SimEventType
    {
        Whistle,
        Pass,
        Catch,
        Shot,
        Rim,
        Backboard,
        Swish,
        Score,
        Dunk,
        Block,
        Steal,
        Rebound,
        Bounce,
        Turnover,
        OutOfBounds,
        ShotClockViolation,
        Buzzer,
        PeriodEnd,
        FinalBuzzer,
        Watchdog,
    }

    /// <summary>The game's keys as bits, so held, pressed and repeated sets are masks.</summary>
    [Flags]
    public enum Dunk98Key
    {
        None = 0,
        Up = 1,
        Down = 2,
        Left = 4,
        Right = 8,
        Enter = 16,
        Escape = 32,
        Pass = 64,
        Shoot = 128,
        Steal = 256,
        Turbo = 512,
    }

    /// <summary>One team's pad for a simulation step: stick axes in -1..1 and held buttons.</summary>
    public struct Dunk98Input
    {
        public float MoveX;
        public float MoveZ;
        public bool Turbo;
        public bool Pass;
        public bool Shoot;
        public bool Switch;
        public bool Steal;
        public bool Jump;
    }

    /// <summary>Something that happened in a simulation step, for sound and presentation.</summary>
    public struct Dunk98SimEvent
    {
        public Dunk98SimEventType Type;
        /// <summary>-1 when no team or player is involved.</summary>
        public int Team;
        public int Player;
        public int Points;
        public float X, Y, Z;
    }

    /// <summary>Where a layup or dunk must start so its clip lands the ball on the rim.</summary>
    public struct Dunk98SimFinish
    {
        public bool Valid;
        public float OriginX, OriginZ;
        public float Yaw;
        public float RunUp;
        public float SideOffset;
        public float BaselineAngle;
        public float BoardClearance;
        public float HeightError;
    }

    /// <summary>How one team's CPU players read the game: reaction times, ranges and rates.</summary>
    public struct Dunk98AiProfile
    {
        public float Reaction;
        public float ShotDiscipline;
        public float OpenDistance;
        public float ContestDelay;
        public float ContestJitter;
        public float ContestRange;
        public float StealRate;
        public float Help;
        public float TimingMin;
        public float OnBallGap;
        public float StealSkill;
        public float BlockSkill;
        public float DriveRate;
        public float PassRate;
        public float PassSafety;
        public float PassError;
    }
}
