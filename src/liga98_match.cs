/*
 * Per-match state types: the settings a match starts with, each player's position, motion,
 * attributes and internal action timers, one tick of controller input, and per-team statistics.
 * Player and team stats each fold every field into a Liga98Hash chain, so two runs from the same
 * settings and inputs can be compared by a single number.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class Liga98MatchSettings
    {
        /// <summary>
        /// The defaults give an 11-a-side, AI-only match of two 120-second halves between clubs 0
        /// and 1 on Normal, with seed 1.
        /// </summary>
        public Liga98MatchSizeDef Size = Liga98Tables.Full11;
        public int HomeClub;
        public int AwayClub = 1;
        public Liga98Difficulty HomeDifficulty = Liga98Difficulty.Normal;
        public Liga98Difficulty AwayDifficulty = Liga98Difficulty.Normal;
        // wall seconds per half at full speed; the menu's match length
        public float HalfSeconds = 120f;
        // number of periods, 1 or 2; HalfSeconds is per period
        public int Halves = 2;
        // -1 spectates an AI match; 0 or 1 puts a human on that side
        public int HumanTeam = -1;
        public int FirstKickOffTeam;
        public ulong Seed = 1;
        public float GoalHoldSeconds = 2.5f;
        public float HalfTimeSeconds = 3f;
    }

    public sealed class Liga98Player
    {
        /// <summary>
        /// Index is the player's position in the match's Players array, which the bot relies on
        /// when it looks up m.Players[me] and compares tm.Index with me.
        /// </summary>
        public int Index;
        public int Team;
        public int Slot;
        public int Number;
        public Liga98Role Role;
        // pitch position
        public float X, Z;
        public float VX, VZ;
        /// <summary>
        /// Angle in radians: 0 faces +X, and FacingX and FacingZ give the unit direction through
        /// cos and sin.
        /// </summary>
        public float Facing;
        /// <summary>
        /// Starts full at 1; the bot sprints only above 0.5 with the ball and above 0.3 without it.
        /// </summary>
        public float Stamina = 1f;
        public Liga98Action Action;
        public int ActionTicks;
        public bool Sprinting;
        // attributes
        internal float Pace = 1f;
        internal float Passing = 1f;
        internal float Shooting = 1f;
        internal float KeeperSkill = 1f;
        // a human is driving this man
        public bool Controlled;

        internal float DesVX, DesVZ;
        internal bool WantSprint;
        /// <summary>
        /// Locked is true while this stays positive.
        /// </summary>
        internal int LockTicks;
        internal int NoTouchTicks;
        internal int ContactIn;
        internal int KickKind;
        internal int KickTarget;
        internal float KickPower;
        internal float KickAimX, KickAimZ, KickAimY;
        internal int TackleKind;
        internal bool TackleResolved;
        internal int TackleVictim;
        internal int ThinkTimer;
        internal int ReactTimer;
        /// <summary>
        /// The bot passes once this exceeds 100 while it holds the ball.
        /// </summary>
        internal int HoldTicks;
        internal bool Exhausted;
        internal float DiveDirZ;
        internal float DiveTargetZ;
        // an outfielder taking the ball past an opponent
        internal float DribbleDirX;
        internal float DribbleDirZ;
        internal int DribbleTimer;

        public bool Locked => LockTicks > 0;

        public float FacingX => (float)Math.Cos(Facing);
        public float FacingZ => (float)Math.Sin(Facing);

        /// <summary>
        /// Mixes every field, public and internal, in a fixed order that differs from the
        /// declaration order. A new field must be added here to count, and reordering these calls
        /// changes every hash.
        /// </summary>
        public ulong Hash(ulong h)
        {
            h = Liga98Hash.Mix(h, Index);
            h = Liga98Hash.Mix(h, Team);
            h = Liga98Hash.Mix(h, Slot);
            h = Liga98Hash.Mix(h, Number);
            h = Liga98Hash.Mix(h, (int)Role);
            h = Liga98Hash.Mix(h, X);
            h = Liga98Hash.Mix(h, Z);
            h = Liga98Hash.Mix(h, VX);
            h = Liga98Hash.Mix(h, VZ);
            h = Liga98Hash.Mix(h, Facing);
            h = Liga98Hash.Mix(h, (int)Action);
            h = Liga98Hash.Mix(h, ActionTicks);
            h = Liga98Hash.Mix(h, Stamina);
            h = Liga98Hash.Mix(h, Sprinting);
            h = Liga98Hash.Mix(h, Controlled);
            h = Liga98Hash.Mix(h, Pace);
            h = Liga98Hash.Mix(h, Passing);
            h = Liga98Hash.Mix(h, Shooting);
            h = Liga98Hash.Mix(h, KeeperSkill);
            h = Liga98Hash.Mix(h, DesVX);
            h = Liga98Hash.Mix(h, DesVZ);
            h = Liga98Hash.Mix(h, WantSprint);
            h = Liga98Hash.Mix(h, LockTicks);
            h = Liga98Hash.Mix(h, NoTouchTicks);
            h = Liga98Hash.Mix(h, ContactIn);
            h = Liga98Hash.Mix(h, KickKind);
            h = Liga98Hash.Mix(h, KickTarget);
            h = Liga98Hash.Mix(h, KickPower);
            h = Liga98Hash.Mix(h, KickAimX);
            h = Liga98Hash.Mix(h, KickAimZ);
            h = Liga98Hash.Mix(h, KickAimY);
            h = Liga98Hash.Mix(h, TackleKind);
            h = Liga98Hash.Mix(h, TackleResolved);
            h = Liga98Hash.Mix(h, TackleVictim);
            h = Liga98Hash.Mix(h, ThinkTimer);
            h = Liga98Hash.Mix(h, ReactTimer);
            h = Liga98Hash.Mix(h, Exhausted);
            h = Liga98Hash.Mix(h, DiveDirZ);
            h = Liga98Hash.Mix(h, DiveTargetZ);
            h = Liga98Hash.Mix(h, DribbleDirX);
            h = Liga98Hash.Mix(h, DribbleDirZ);
            h = Liga98Hash.Mix(h, DribbleTimer);
            h = Liga98Hash.Mix(h, HoldTicks);
            return h;
        }
    }

    // What the player asked for this tick.
    public struct Liga98Input
    {
        /// <summary>
        /// The bot writes a unit direction towards the goal or ball here, or just the attack sign
        /// along X.
        /// </summary>
        public float MoveX, MoveZ;
        public bool Pass;
        public bool Shoot;
        public bool Sprint;

        /// <summary>
        /// All zero and false: no movement and no buttons pressed.
        /// </summary>
        public static Liga98Input None => new Liga98Input();
    }

    public sealed class Liga98TeamStats
    {
        public int Goals;
        public int Shots;
        public int OnTarget;
        public int Saves;
        public int Corners;
        public int Passes;
        public int Tackles;
        public int TacklesWon;
        public int Fouls;
        public int PossessionTicks;

        public void Clear()
        {
            Goals = Shots = OnTarget = Saves = Corners = Passes =
                Tackles = TacklesWon = Fouls = PossessionTicks = 0;
        }

        /// <summary>
        /// Mixes the same ten counters that Clear resets, with PossessionTicks last.
        /// </summary>
        public ulong Hash(ulong h)
        {
            h = Liga98Hash.Mix(h, Goals);
            h = Liga98Hash.Mix(h, Shots);
            h = Liga98Hash.Mix(h, OnTarget);
            h = Liga98Hash.Mix(h, Saves);
            h = Liga98Hash.Mix(h, Corners);
            h = Liga98Hash.Mix(h, Passes);
            h = Liga98Hash.Mix(h, Tackles);
            h = Liga98Hash.Mix(h, TacklesWon);
            h = Liga98Hash.Mix(h, Fouls);
            return Liga98Hash.Mix(h, PossessionTicks);
        }
    }
}
