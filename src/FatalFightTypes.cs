namespace InternetCafeIdle
{
    /// <summary>
    /// The moves a fighter's clips are kept under; the int values index the clip, timing, move
    /// and CPU tables. The order is relied on: LightPunch to CrouchHeavyKick are the ground
    /// normals, the crouching ones last; LightPunch to Special2 all carry move data; the attack
    /// moves run from LightPunch to Thrown. Count is the number of moves, not a move.
    /// </summary>
    public enum FatalFightMove
    {
        Stand,
        WalkForward,
        WalkBack,
        CrouchDown,
        Crouch,
        StandUp,
        JumpUp,
        JumpForward,
        JumpBack,
        Land,
        LightPunch,
        HeavyPunch,
        LightKick,
        HeavyKick,
        CrouchLightPunch,
        CrouchHeavyPunch,
        CrouchLightKick,
        CrouchHeavyKick,
        JumpLightPunch,
        JumpHeavyPunch,
        JumpLightKick,
        JumpHeavyKick,
        Special1,
        Special2,
        Throw,
        Thrown,
        BlockStand,
        BlockCrouch,
        BlockHitStand,
        BlockHitCrouch,
        HitHigh,
        HitLow,
        HitCrouch,
        HitAir,
        Knockdown,
        GetUp,
        Win,
        Lose,
        Count,
    }

    /// <summary>Named ticks inside a clip.</summary>
    public enum FatalFightClipEvent
    {
        Active,
        Recover,
        CancelOpen,
        Contact,
        Step,
        TakeOff,
        Apex,
        Land,
        Grab,
        Release,
        Invulnerable,
        Vulnerable,
    }

    /// <summary>How a clip moves from one key to the next.</summary>
    public enum FatalFightSegment
    {
        Hold,
        Linear,
    }

    /// <summary>A loft callback: the band and the face index around the ring give the material slot.</summary>
    public delegate int FatalFightFaceSlot(int band, int face);

    public enum FatalFightAttackLevel
    {
        Mid,
        High,
        Low,
    }

    public enum FatalFightKnockdownKind
    {
        None,
        Ground,
        Launch,
    }

    /// <summary>Stronger hits have larger values.</summary>
    public enum FatalFightHitStrength
    {
        None,
        Light,
        Heavy,
        Special,
    }

    /// <summary>How a fighter's second special is entered.</summary>
    public enum FatalFightSpecialInput
    {
        ChargeBackForward,
        DownDownBackBackKick,
    }

    public enum FatalFightFighterState
    {
        Idle,
        Walk,
        Crouch,
        Jump,
        Landing,
        Attack,
        Block,
        BlockStun,
        HitStun,
        Knockdown,
        GetUp,
        Throwing,
        Thrown,
        Win,
        Lose,
    }

    public enum FatalFightRoundPhase
    {
        Intro,
        Fight,
        RoundEnd,
        Result,
        MatchOver,
    }

    public enum FatalFightRoundEnd
    {
        None,
        KnockOut,
        TimeOver,
    }

    public enum FatalFightSimEventKind
    {
        MoveStarted,
        ThrowStarted,
        ClipEvent,
        Landed,
        Turned,
    }

    /// <summary>One thing the simulation reports from a step.</summary>
    public struct FatalFightSimEvent
    {
        public int Fighter;
        public FatalFightSimEventKind Kind;
        public FatalFightMove Move;
        public FatalFightClipEvent ClipEvent;
    }

    /// <summary>CPU strength; the int value is the difficulty menu's row.</summary>
    public enum FatalFightCpuLevel
    {
        Easy,
        Normal,
        Hard,
    }

    /// <summary>The game's keys; the int values index the key state arrays, so they stay below 10.</summary>
    public enum FatalFightKey
    {
        Up,
        Down,
        Left,
        Right,
        LightPunch,
        HeavyPunch,
        LightKick,
        HeavyKick,
        Enter,
        Escape,
    }

    public enum FatalFightMode
    {
        Arcade,
        Versus,
    }

    public enum FatalFightMenuItem
    {
        Arcade,
        Versus,
        Controls,
        Quit,
    }

    public enum FatalFightScreen
    {
        Boot,
        Title,
        Shareware,
        MainMenu,
        Difficulty,
        FighterSelect,
        VersusCard,
        Fight,
        Paused,
        Result,
        Continue,
        GameOver,
        Ending,
        HowToPlay,
        Controls,
        Cheats,
    }

    /// <summary>The sound cues, in the order of FatalFightFeedback's id table.</summary>
    public enum FatalFightSound
    {
        HitLight,
        HitMedium,
        HitHeavy,
        Block,
        WhooshLight,
        WhooshHeavy,
        ThrowGrab,
        ThrowSlam,
        Special,
        Jump,
        Land,
        KoGong,
        RoundBell,
        TimerTick,
        MenuMove,
        MenuConfirm,
        MenuBack,
        Pause,
        CoinPrize,
    }

    /// <summary>A cue to play: which fighter made it (-1 for none) and on which frame.</summary>
    public struct FatalFightSoundEvent
    {
        public FatalFightSound Sound;
        public int Fighter;
        public int Frame;
    }

    /// <summary>A hit spark in the scene: its sheet, world position and age in seconds.</summary>
    public struct FatalFightSpark
    {
        public int Kind;
        public float X;
        public float Y;
        public float Z;
        public float Age;
    }

    public enum FatalFightBanner
    {
        None,
        Round,
        Fight,
        Ko,
        TimeOver,
    }

    public enum FatalFightLabelStyle
    {
        Title,
        Heading,
        Big,
        Body,
        Item,
        ItemSelected,
        Small,
        Hint,
    }

    public enum FatalFightAnchor
    {
        Left,
        Centre,
        Right,
    }

    /// <summary>Labels the view fills in itself rather than from text.</summary>
    public enum FatalFightLabelSlot
    {
        None,
        PreMatchPrize,
        LadderBonus,
        FinalPrize,
    }

    /// <summary>A pixel rectangle on the game's screen.</summary>
    public struct FatalFightRect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public FatalFightRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Right => X + Width;

        public bool Contains(int x, int y)
        {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }
    }

    /// <summary>One fighter portrait on the select screen, in screen pixels.</summary>
    public struct FatalFightPortraitSlot
    {
        public int Fighter;
        public int Palette;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public bool Cursor;
        public bool PickedByPlayer;
    }
}
