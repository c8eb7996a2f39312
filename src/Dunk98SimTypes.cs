/*
 * Plain data holders for the match simulation: one player's state, the settings a match starts
 * from, and per-team stat counters. The player's public fields are what other code reads for
 * placement and animation. Its internal fields are working state for movement, actions, passing,
 * shooting and AI. Many of those use -1 to mean "none" or "not scheduled". ResetTransient clears
 * the in-flight movement and action state. It keeps position, yaw, Motion, ball ownership,
 * stamina, cooldowns, the marked player, and the stored target and gather coordinates.
 */
namespace InternetCafeIdle
{
    public sealed class Dunk98SimPlayer
    {
        public int Index;
        public int Team;
        public int Slot;
        public Dunk98PlayerDef Def;
        public float Scale;
        public float X, Z;
        public float Yaw;
        public Dunk98Motion Motion;
        public float MotionTime;
        public float Stamina = 1f;
        public bool Mirror;
        public bool InAction;
        public bool HasBall;
        public bool Controlled;
        public float BodyX, BodyZ;
        public float GaitSpeed;

        internal Dunk98Gait Gait;
        internal float DirX, DirZ, FaceYaw, VelX, VelZ;
        internal bool Dribbling, Exhausted;
        internal float HoldTime;
        /// <summary>
        /// -1 means no target player. Man uses the same rule.
        /// </summary>
        internal int ActionTarget = -1;
        internal float StealCooldown, ContestCooldown;
        internal bool Gathering;
        internal float GatherX, GatherZ, GatherYaw, GatherTime;
        internal Dunk98Motion GatherMotion;
        internal bool ShootHeld;
        internal float ShotStartX, ShotStartZ;
        /// <summary>
        /// Times that are -1 mean "not scheduled". ResetTransient puts most of them back to -1.
        /// </summary>
        internal float DriveStoppedUntil = -1f;
        /// <summary>
        /// float.MaxValue stands for "not yet". ResetTransient leaves this field as it is.
        /// </summary>
        internal float FrontCourtSince = float.MaxValue;
        internal float ShootReleaseAt = -1f;
        internal bool PendingCatch;
        internal float CatchAt, CatchX, CatchZ, CatchYaw;
        internal bool HasTarget;
        internal float TargetX, TargetZ;
        internal bool TargetRun, TargetShuffle, TargetPrecise;
        internal float TargetFace;
        internal bool Moving;
        internal float AiTimer;
        internal int Man = -1;
        internal bool Driving;
        internal float CutUntil = -1f;
        internal float CutX, CutZ, NextCut;
        internal float ContestAt = -1f;
        internal float ContestYaw;
        internal bool HumanDriven;

        /// <summary>
        /// MotionTime goes back to 0 while Motion keeps its current value.
        /// </summary>
        internal void ResetTransient()
        {
            InAction = false;
            Gait = Dunk98Gait.Idle;
            DirX = 0f;
            DirZ = 0f;
            VelX = 0f;
            VelZ = 0f;
            Dribbling = false;
            HoldTime = 0f;
            ActionTarget = -1;
            Gathering = false;
            DriveStoppedUntil = -1f;
            ShootHeld = false;
            ShootReleaseAt = -1f;
            PendingCatch = false;
            HasTarget = false;
            Moving = false;
            Driving = false;
            CutUntil = -1f;
            ContestAt = -1f;
            Mirror = false;
            MotionTime = 0f;
            GaitSpeed = 0f;
        }
    }

    public sealed class Dunk98MatchSettings
    {
        public Dunk98TeamDef Home;
        public Dunk98TeamDef Away;
        public float QuarterSeconds = 120f;
        public int Periods = 4;
        public Dunk98Difficulty Difficulty = Dunk98Difficulty.Pro;
        /// <summary>
        /// -1 is the default, meaning no team is set as human-controlled.
        /// </summary>
        public int HumanTeam = -1;
        public uint Seed = 1;
    }

    public sealed class Dunk98TeamStats
    {
        public int Points;
        public int FieldGoalsMade, FieldGoalsAttempted;
        public int ThreesMade, ThreesAttempted;
        public int Dunks;
        public int Steals, Blocks;
        public int Rebounds, OffensiveRebounds;
        public int Turnovers, Passes;

        /// <summary>
        /// Chained assignment zeroes every counter. The class has no other members to reset.
        /// </summary>
        public void Clear()
        {
            Points = FieldGoalsMade = FieldGoalsAttempted = ThreesMade = ThreesAttempted = Dunks = 0;
            Steals = Blocks = Rebounds = OffensiveRebounds = Turnovers = Passes = 0;
        }
    }
}
