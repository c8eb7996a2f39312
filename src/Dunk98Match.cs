/*
 * Runs a deterministic three-on-three basketball match that advances by one fixed 1/60 s step on
 * each Step call. Each step reads input for at most one human team, lets AI players react at once
 * or decide on a jittered reaction timer, moves bodies and pushes overlapping ones apart, moves
 * the ball as held, in flight or loose, and then applies the clock, out-of-bounds and possession
 * rules. Shots, passes, steals and rebounds fire at named event times inside player actions. These
 * hand off to flight, block, rim and pickup logic, which all rewrite the shared ball state and
 * buffer up to MaxEvents events for the caller. All randomness comes from one seeded generator, so
 * equal settings and inputs replay the same way, and StateHash lets callers compare two runs.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One deterministic match simulation, stepped at a fixed rate.
    /// </summary>
    public sealed class Dunk98Match
    {
        // ---- rules --------------------------------------------------------
        public const float StepTime = 1f / 60f;
        /// <summary>
        /// Half the court length; OutOfCourt treats anything beyond ±14 m in X as out, and a
        /// baseline throw-in stands at ±14.45, just past it.
        /// </summary>
        public const float CourtHalfLength = 14f;   // center line to baseline
        public const float CourtHalfWidth = 7.5f;
        /// <summary>
        /// Players' anchors and AI targets are clamped to this box, so they may stand beyond the
        /// lines but never leave the arena.
        /// </summary>
        public const float ArenaHalfLength = 15.2f;   // players may step a pace behind either baseline
        public const float ArenaHalfWidth = 8.6f;
        /// <summary>
        /// RimOf puts each rim centre at ±RimX along X, at height RimY, on the Z = 0 axis.
        /// </summary>
        public const float RimX = 12.425f;
        public const float RimY = 3.05f;
        /// <summary>
        /// Ring radius. CollideRim finds the nearest point of this circle to the ball and pushes
        /// the ball off it.
        /// </summary>
        public const float RimRadius = 0.225f;
        /// <summary>
        /// CollideBoard treats the slab between BoardX and BoardBack as solid, and PlanFinish keeps
        /// a finisher's body at least 0.15 m in front of this face.
        /// </summary>
        public const float BoardX = 12.8f;   // front face of the backboard
        public const float BoardBack = 12.86f;   // back face of the backboard
        public const float BoardHalfWidth = 0.9f;
        public const float BoardBottom = 2.9f;
        public const float BoardTop = 3.95f;
        /// <summary>
        /// IsThree counts a shot as a three when it starts farther than this from the rim, or
        /// farther than ThreeCornerZ from the centre line in Z.
        /// </summary>
        public const float ThreeRadius = 6.75f;
        public const float ThreeCornerZ = 6.6f;
        /// <summary>
        /// The ball rests at this height on the floor, and CollideBoard and CollideRim add it to
        /// the surfaces they test against.
        /// </summary>
        public const float BallRadius = 0.14f;

        /// <summary>
        /// The game clock length of every overtime period. RegulationMinutes also divides by it to
        /// turn seconds into minutes.
        /// </summary>
        public const float OvertimeSeconds = 60f;
        /// <summary>
        /// Events are cleared at the start of every Step. Emit drops any event past this count
        /// within a single step.
        /// </summary>
        public const int MaxEvents = 32;

        private const float Gravity = 9.81f;
        /// <summary>
        /// Thickness of the rim tube. Together with BallRadius it sets the contact distance in
        /// CollideRim.
        /// </summary>
        private const float RimTube = 0.02f;
        /// <summary>
        /// Loose balls stop at these walls, which lie just outside the arena box, and bounce back
        /// with 40% of their speed.
        /// </summary>
        private const float BallWallX = 15.3f;
        private const float BallWallZ = 8.8f;
        private const float InboundOut = 0.45f;
        /// <summary>
        /// Seconds between periods before the next one starts, counted on phaseTimer.
        /// </summary>
        private const float PeriodBreakSeconds = 2.5f;
        /// <summary>
        /// Seconds the players stand in position before the opening throw-in of each period.
        /// </summary>
        private const float PreTipSeconds = 1.2f;
        /// <summary>
        /// After a basket, the inbounder may not pick the ball up until this many seconds have
        /// passed; after a whistle, the shorter WhistleDeadSeconds applies.
        /// </summary>
        private const float ScoreDeadSeconds = 0.9f;
        private const float WhistleDeadSeconds = 0.7f;
        /// <summary>
        /// A loose ball that is not dropping through the net and that no one gathers for this long
        /// is whistled dead, and the ball goes to the team that did not touch it last.
        /// </summary>
        private const float LooseWatchdogSeconds = 6f;
        /// <summary>
        /// If a dead ball has not become an inbound within this many seconds, UpdateDeadBall
        /// teleports the inbounder and the ball to the spot.
        /// </summary>
        private const float DeadWatchdogSeconds = 8f;
        /// <summary>
        /// The inbounder must release within this many seconds of the Inbound phase starting, or
        /// the throw-in is a turnover.
        /// </summary>
        private const float InboundViolationSeconds = 5f;

        // ---- bodies / motion ----------------------------------------------
        private const float TurnRate = 720f;        // degrees per second while running
        /// <summary>
        /// Turn rate in degrees per second for a standing player turning toward FaceYaw. Running
        /// and gathering turns use TurnRate instead.
        /// </summary>
        private const float StandTurnRate = 540f;
        /// <summary>
        /// Two bodies are kept at least BodyRadius times the sum of their scales apart, which is
        /// 0.74 m for two players of scale 1.
        /// </summary>
        private const float BodyRadius = 0.37f;
        private const float LockedPushPerStep = 0.04f;   // most a player in an action is pushed per step
        /// <summary>
        /// SetDefenderInPath compares squared speed against 4.84, which is this value squared: a
        /// defender moving faster is not counted as set.
        /// </summary>
        private const float SetDefenderMaxSpeed = 2.2f;
        /// <summary>
        /// After a set defender stops a gather, the carrier may not start another finish or
        /// drive-finish until this many seconds have passed.
        /// </summary>
        private const float DriveStopSeconds = 1.2f;      // how long a stopped drive waits before driving again

        // ---- ai constants ---------------------------------------------------
        private const float HeaveDistance = 9.5f;   // the far-point desperation heave
        /// <summary>
        /// Added to a jump shot's make chance when the shot counts as a three.
        /// </summary>
        private const float ThreeBonus = 0.07f;
        /// <summary>
        /// When the passer's nearest defender is closer than this many metres, a pass other than an
        /// inbound may be thrown astray with the profile's PassError chance.
        /// </summary>
        private const float ErrantPassPressure = 1.15f;   // a passer this closely guarded may throw it astray

        // ---- finishes -------------------------------------------------------
        private const float DunkBaseChance = 0.95f;
        /// <summary>
        /// Multiplies nearby-defender pressure before it is taken off DunkBaseChance in
        /// FinishChance.
        /// </summary>
        private const float DunkPressureScale = 0.9f;
        private const float DunkContestPenalty = 0.35f;
        private const float LayupBaseChance = 0.8f;
        private const float LayupContestPenalty = 0.35f;
        /// <summary>
        /// Defenders beyond this distance add no pressure in Pressure or FinishChance. The AI also
        /// pulls up for a jump shot when a drive gets this close without finishing.
        /// </summary>
        private const float FinishPressureRange = 2.6f;
        /// <summary>
        /// A contest hand must be within this 3D distance of the ball to count as contesting a
        /// layup or dunk. The contest value reaches 1 at 1.4 m closer than this.
        /// </summary>
        private const float FinishContestReach = 2.2f;
        /// <summary>
        /// Per-defender pressure weight for finishes, scaled by distance and by the defender's
        /// Defence rating.
        /// </summary>
        private const float FinishPressureWeight = 0.42f;

        /// <summary>
        /// Late in the clock, a front-court handler within this distance of the rim shoots instead
        /// of driving.
        /// </summary>
        private const float LateClockShotRange = 8f;
        /// <summary>
        /// Front-court hold time, plus the profile's Reaction, after which Handler forces a pass,
        /// shot or drive.
        /// </summary>
        private const float ForcedActionSeconds = 1.5f;
        /// <summary>
        /// Total hold time budget. Together with FrontHoldBudgetSeconds it decides when a drive is
        /// judged too late and a swing pass is tried instead.
        /// </summary>
        private const float HoldBudgetSeconds = 5.6f;
        private const float FrontHoldBudgetSeconds = 3.8f;
        /// <summary>
        /// Speed assumed when estimating how long a drive plus finish will take, so Handler can
        /// check the hold budgets.
        /// </summary>
        private const float HoldDriveSpeed = 4.2f;
        private const float HoldFinishSeconds = 1.3f;
        /// <summary>
        /// Swing-pass receivers must be at least this far from the rim. JumpShotChance also uses
        /// this distance as the boundary between its two mid-range bands.
        /// </summary>
        private const float SwingMinRimDistance = 4.5f;
        /// <summary>
        /// Once the ball holder's X times the attack side falls below this, the defender whose man
        /// is deepest toward the rim drops back TransitionProtectDepth in front of it.
        /// </summary>
        private const float TransitionProtectX = -1f;
        private const float TransitionProtectDepth = 2.2f;
        /// <summary>
        /// In a loose-ball chase, a Big counts as this many metres nearer the ball when teammates
        /// decide who goes to the outlet spot.
        /// </summary>
        private const float ReboundBigBias = 1.5f;
        /// <summary>
        /// The defensive outlet spot sits this far in front of the rim in X, at ±ReboundOutletZ.
        /// </summary>
        private const float ReboundOutletX = 3.6f;
        private const float ReboundOutletZ = 3.4f;
        /// <summary>
        /// If the outlet spot is closer than this to where the ball is going, the outlet player
        /// uses the mirrored Z side.
        /// </summary>
        private const float ReboundSpacing = 3.2f;
        /// <summary>
        /// A defender looks for an attacker within this distance of the ball's lead point to box
        /// out, and steps at most BoxOutStep from that attacker toward the ball.
        /// </summary>
        private const float BoxOutRange = 5f;
        private const float BoxOutStep = 0.8f;

        // ---- state ----------------------------------------------------------
        public readonly Dunk98MatchSettings Settings;
        public readonly Dunk98ActionTimings Timings;

        public Dunk98MatchPhase Phase { get; private set; }
        /// <summary>
        /// Runs 1 to Settings.Periods in regulation; each overtime adds one more.
        /// </summary>
        public int Period { get; private set; }     // 1..4, overtime after
        public float GameClock { get; private set; }
        /// <summary>
        /// Counts down only while ShotClockRunning is set and the game clock still reads more than
        /// the shot clock.
        /// </summary>
        public float ShotClock { get; private set; }
        public bool ShotClockRunning { get; private set; }
        public float Time { get; private set; }
        public int StepCount { get; private set; }

        /// <summary>
        /// Set by GiveBall and Scored. It decides the shot-clock team, who is the defence for
        /// IdleMotion, and who attacks which basket during chases.
        /// </summary>
        public int Offense { get; private set; }    // team index with the ball in dead-ball states
        public int Winner { get; private set; }
        /// <summary>
        /// Counts how often the loose-ball or dead-ball watchdog has forced play on. The last kind
        /// and time are kept next to it.
        /// </summary>
        public int Watchdogs { get; private set; }
        public Dunk98WatchdogKind LastWatchdogKind { get; private set; }
        public float LastWatchdogTime { get; private set; }
        public int HumanTeam { get { return Settings.HumanTeam; } }
        public bool IsFinished { get { return Phase == Dunk98MatchPhase.Final; } }
        /// <summary>
        /// Zero during regulation; period Settings.Periods + 2 gives 2.
        /// </summary>
        public int OvertimePeriods { get { return Math.Max(0, Period - Settings.Periods); } }
        /// <summary>Length of regulation in minutes.</summary>
        public float RegulationMinutes { get { return Settings.Periods * Settings.QuarterSeconds / OvertimeSeconds; } }

        // ball
        public Dunk98Vec3 BallPosition;
        public Dunk98Vec3 BallVelocity;
        public Dunk98BallState BallState { get; private set; }
        public int BallHolder { get; private set; }
        public Dunk98FlightKind FlightKind { get; private set; }
        /// <summary>
        /// The team that last held, shot, passed, tipped or blocked the ball. It decides who gets
        /// the ball after an out of bounds or a loose-ball watchdog.
        /// </summary>
        public int LastTouchTeam { get; private set; }
        /// <summary>
        /// +1 or -1 for the rim the last basket went through. UpdateLoose pulls a ball that is
        /// dropping through the net onto that rim.
        /// </summary>
        public int LastMadeSide { get; private set; }
        public float LastMadeTime { get; private set; }

        public int EventCount { get; private set; }

        /// <summary>
        /// Per team, the side of the court (±1 in Z) the ball was last seen on. Both values keep
        /// their last answer while the holder stays within 1 m of the centre line.
        /// </summary>
        private readonly int[] ballSide = new int[2] { 1, 1 };
        /// <summary>
        /// Per team, the player who last passed and when. BestPass marks down a pass straight back
        /// to that player within 2 s.
        /// </summary>
        private readonly int[] lastPasser = new int[2] { -1, -1 };
        private readonly float[] lastPassTime = new float[2] { -10f, -10f };

        /// <summary>
        /// Indices 0 to 2 are team 0 and 3 to 5 are team 1, so team * 3 + slot addresses a player.
        /// Many loops rely on exactly three per team.
        /// </summary>
        public readonly Dunk98SimPlayer[] Players = new Dunk98SimPlayer[6];
        /// <summary>
        /// Indexed by team. Scored adds points here and to the matching Stats entry.
        /// </summary>
        public readonly int[] Score = new int[2];
        public readonly Dunk98TeamStats[] Stats = new Dunk98TeamStats[] { new Dunk98TeamStats(), new Dunk98TeamStats() };
        public readonly Dunk98TeamDef[] Teams = new Dunk98TeamDef[2];

        /// <summary>
        /// A fixed buffer that is reused each step. Callers read entries 0 to EventCount - 1
        /// through GetEvent after Step returns.
        /// </summary>
        private readonly Dunk98SimEvent[] events = new Dunk98SimEvent[MaxEvents];
        private Dunk98Rng rng;

        /// <summary>
        /// Seconds in the current phase. Each phase change sets it back to zero, and PreTip,
        /// DeadBall, Inbound and PeriodBreak time themselves on it.
        /// </summary>
        private float phaseTimer;
        /// <summary>
        /// The team throwing in and the spot it throws from. Whistle sets these, StartPeriod sets
        /// them for the opening throw-in, and DecideDead positions both teams around them.
        /// </summary>
        private int inboundTeam;
        private float inboundX;
        private float inboundZ;
        /// <summary>
        /// Set once the throw-in pass leaves the hands. After that, UpdateInbound and the pin in
        /// Separate stop acting.
        /// </summary>
        private bool inboundReleased;
        private bool inboundAfterScore;
        /// <summary>
        /// Set when the game clock hits zero while a shot is in the air or dropping through the
        /// net. The period then ends as soon as that shot resolves.
        /// </summary>
        private bool buzzerPending;
        /// <summary>
        /// Guards EndPeriod against running twice in one period.
        /// </summary>
        private bool periodOver;
        /// <summary>
        /// Seconds the ball has been loose and not dropping through the net. It is compared with
        /// LooseWatchdogSeconds.
        /// </summary>
        private float looseTimer;
        /// <summary>
        /// Index of the player throwing in, or -1 before the first period starts.
        /// </summary>
        private int inbounder = -1;

        // flight
        private Dunk98Vec3 flightFrom;
        private Dunk98Vec3 flightTo;
        private Dunk98Vec3 flightAlt;
        /// <summary>
        /// -1 means there is no miss blend. Otherwise it is the fraction of the flight at which the
        /// path begins to bend from flightTo toward flightAlt.
        /// </summary>
        private float flightBlendFrom = -1f;
        private float flightTime;
        private float flightDuration;
        private int flightPoints;
        /// <summary>
        /// Whether the make or miss of the current shot is already rolled. Human jump shots stay
        /// undecided until the button is released or the shooter lands.
        /// </summary>
        private bool flightDecided;
        private bool flightMake;
        private bool flightSwish;
        /// <summary>
        /// Base make chance taken when the shot is released. DecideShot scales it by timing
        /// quality.
        /// </summary>
        private float flightChance;
        /// <summary>
        /// The pass receiver, or -1 for shots. Crash and DecideLive read it to position players
        /// while a pass is in the air.
        /// </summary>
        private int flightReceiver = -1;
        private int flightShooter = -1;
        /// <summary>
        /// A defender who won the interception roll for the current pass, or -1. UpdateFlight
        /// checks the defender's hands at interceptTime and interceptPoint.
        /// </summary>
        private int interceptor = -1;
        private float interceptTime;
        private Dunk98Vec3 interceptPoint;

        /// <summary>
        /// A steal knocks the ball loose without handing it over. Steal and turnover stats are only
        /// credited if the stealing team gathers it in GiveBall.
        /// </summary>
        private int pendingStealer = -1;
        private int pendingStealVictim = -1;
        /// <summary>
        /// The team whose pass went uncaught. It is charged a turnover only if the other team
        /// gathers the loose ball.
        /// </summary>
        private int pendingLostPass = -1;

        /// <summary>
        /// True while a made basket falls through the net. During that time the ball ignores rim
        /// and board collisions, pickups and the loose-ball watchdog.
        /// </summary>
        private bool throughNet;
        private float throughTime;
        /// <summary>
        /// Set when a missed shot or a block leaves the ball loose. The next gather in GiveBall
        /// with countRebound set is then counted as a rebound.
        /// </summary>
        private bool reboundPending;
        /// <summary>
        /// The team of the most recent shot. It sets the offensive-rebound stat and the lower AI
        /// rebound-jump chance for the shooting team.
        /// </summary>
        private int lastShotTeam = -1;

        // control
        private readonly Dunk98Input[] inputs = new Dunk98Input[2];
        /// <summary>
        /// The inputs seen on the last live step. Button actions fire only on a press edge, that
        /// is, held now but not held then.
        /// </summary>
        private readonly Dunk98Input[] previousInputs = new Dunk98Input[2];
        /// <summary>
        /// The human team's player under the stick, or -1 when no team is human.
        /// </summary>
        private int controlled = -1;

        // cheat
        public int CheatScoreTeam = -1;

        /// <summary>
        /// Time of the last rim, board and bounce events. Each kind is throttled so contact that
        /// lasts several steps emits only one event.
        /// </summary>
        private float lastRimEvent = -1f;
        private float lastBoardEvent = -1f;
        private float lastBounceEvent = -1f;

        // ---- AI tables ------------------------------------------------------
        private static readonly Dunk98AiProfile[] Profiles = new Dunk98AiProfile[]
        {
            new Dunk98AiProfile // Pro
            {
                // Reaction is the seconds between AI decisions, and it also delays interception
                // reach. OpenDistance is the space a shooter or pass target needs, ShotDiscipline
                // is the shot value needed to shoot, and the Steal, Block and Pass values scale
                // those rolls.
                Reaction = 0.36f, ShotDiscipline = 0.82f, OpenDistance = 1.30f,
                ContestDelay = 0.12f, ContestJitter = 0.16f, ContestRange = 1.9f,
                StealRate = 0.13f, Help = 0.12f, TimingMin = 0.55f,
                OnBallGap = 1.35f, StealSkill = 0.85f, BlockSkill = 0.6f,
                DriveRate = 0.3f, PassRate = 0.45f, PassSafety = 0.75f, PassError = 0.15f,
            },
            new Dunk98AiProfile // Amateur
            {
                Reaction = 0.24f, ShotDiscipline = 0.86f, OpenDistance = 1.45f,
                ContestDelay = 0.05f, ContestJitter = 0.09f, ContestRange = 2.2f,
                StealRate = 0.12f, Help = 0.22f, TimingMin = 0.55f,
                OnBallGap = 1.15f, StealSkill = 1.0f, BlockSkill = 1.0f,
                DriveRate = 0.35f, PassRate = 0.6f, PassSafety = 0.95f, PassError = 0.1f,
            },
            new Dunk98AiProfile // CPUcom
            {
                Reaction = 0.15f, ShotDiscipline = 0.92f, OpenDistance = 1.65f,
                ContestDelay = 0.02f, ContestJitter = 0.04f, ContestRange = 2.5f,
                StealRate = 0.12f, Help = 0.32f, TimingMin = 0.6f,
                OnBallGap = 1.0f, StealSkill = 1.0f, BlockSkill = 1.3f,
                DriveRate = 0.42f, PassRate = 0.72f, PassSafety = 1.15f, PassError = 0.07f,
            },
        };

        /// <summary>
        /// Stored as the previous input whenever play is not live, so a button still held when play
        /// goes live does not count as a fresh press.
        /// </summary>
        private static readonly Dunk98Input AllHeld = new Dunk98Input
        {
            Turbo = true, Pass = true, Shoot = true, Switch = true, Steal = true, Jump = true,
        };

        /// <summary>
        /// The human team always uses the second profile, whatever the difficulty setting. The AI
        /// team picks its profile by the Difficulty value.
        /// </summary>
        internal Dunk98AiProfile Profile(int team)
        {
            return team == Settings.HumanTeam ? Profiles[1] : Profiles[(int)Settings.Difficulty];
        }

        /// <summary>
        /// Folds the step count, period, phase, score, both clocks, the ball, every player's
        /// position, yaw, motion, motion time and stamina, and the RNG state into one 64-bit FNV-1a
        /// style hash. Two runs with equal hashes at the same step match in these fields.
        /// </summary>
        public ulong StateHash()
        {
            ulong h = 0xcbf29ce484222325UL;
            h = Mix(h, StepCount);
            h = Mix(h, Period);
            h = Mix(h, (int)Phase);
            h = Mix(h, Score[0]);
            h = Mix(h, Score[1]);
            h = MixF(h, GameClock);
            h = MixF(h, ShotClock);
            h = MixF(h, BallPosition.X);
            h = MixF(h, BallPosition.Y);
            h = MixF(h, BallPosition.Z);
            h = Mix(h, (int)BallState);
            h = Mix(h, BallHolder);
            for (int i = 0; i < Players.Length; i++)
            {
                Dunk98SimPlayer p = Players[i];
                h = MixF(h, p.X);
                h = MixF(h, p.Z);
                h = MixF(h, p.Yaw);
                h = Mix(h, (int)p.Motion);
                h = MixF(h, p.MotionTime);
                h = MixF(h, p.Stamina);
            }
            // The RNG state is mixed as two 32-bit halves, so runs that match everywhere else but
            // have drifted in random draws still hash differently.
            h = Mix(h, (int)(rng.State & 0xffffffffUL));
            h = Mix(h, (int)(rng.State >> 32));
            return h;
        }

        /// <summary>
        /// Mixes the four bytes of v, lowest first. Each byte is XORed in and then multiplied by
        /// the 64-bit FNV prime.
        /// </summary>
        private static ulong Mix(ulong h, int v)
        {
            for (int i = 0; i < 4; i++)
            {
                h ^= (byte)(v >> (i * 8));
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>
        /// Hashes the float's exact bit pattern, so 0.0 and -0.0, or two values one ulp apart, give
        /// different hashes.
        /// </summary>
        private static ulong MixF(ulong h, float v) { return Mix(h, BitConverter.ToInt32(BitConverter.GetBytes(v), 0)); }

        /// <summary>
        /// Needs both teams, each with at least three player definitions. A null timings argument
        /// falls back to the default table. Ends by setting up period 1 through StartPeriod.
        /// </summary>
        public Dunk98Match(Dunk98MatchSettings settings, Dunk98ActionTimings timings)
        {
            if (settings == null || settings.Home == null || settings.Away == null)
            {
                throw new ArgumentException("Dunk98Match needs settings with a home and an away team.");
            }
            Settings = settings;
            Timings = timings ?? Dunk98ActionTimings.CreateDefault();
            Teams[0] = settings.Home;
            Teams[1] = settings.Away;
            rng = new Dunk98Rng(settings.Seed);

            for (int i = 0; i < Players.Length; i++)
            {
                // Players 0 to 2 take the home team's slots 0 to 2, and players 3 to 5 take the
                // away team's.
                int team = i / 3;
                int slot = i % 3;
                Dunk98PlayerDef def = Teams[team].Players[slot];
                // Each player is matched to the opponent in the same slot. For example, player 1
                // guards player 4 and player 4 guards player 1. Scale is clamped to 0.97..1.04
                // whatever the definition says.
                Players[i] = new Dunk98SimPlayer
                {
                    Index = i,
                    Team = team,
                    Slot = slot,
                    Def = def,
                    Scale = Dunk98SimMath.Clamp(def.Scale, 0.97f, 1.04f),
                    Man = (1 - team) * 3 + slot,
                };
            }

            Winner = -1;
            BallHolder = -1;
            Period = 1;
            GameClock = settings.QuarterSeconds;
            StartPeriod();
        }

        /// <summary>The side a team attacks: the teams change ends after the second period.</summary>
        public int AttackSide(int team)
        {
            // Team 0 attacks +X in periods 1 and 2 and -X from period 3 on, overtime included.
            // Team 1 always attacks the other way.
            int sign = Period <= 2 ? 1 : -1;
            return team == 0 ? sign : -sign;
        }

        public Dunk98Vec3 RimOf(int side)
        {
            return new Dunk98Vec3(side * RimX, RimY, 0f);
        }

        /// <summary>
        /// No bounds check: valid indices run from 0 to EventCount - 1 and are only valid until the
        /// next Step.
        /// </summary>
        public Dunk98SimEvent GetEvent(int index) { return events[index]; }

        public int ControlledPlayer { get { return controlled; } }

        /// <summary>
        /// The input is only stored here. Step reads it for Settings.HumanTeam, and a team index
        /// other than 0 or 1 is ignored.
        /// </summary>
        public void SetInput(int team, Dunk98Input input)
        {
            if (team != 0 && team != 1)
            {
                return;
            }
            inputs[team] = input;
        }

        // ---- tick ----------------------------------------------------------

        public void Step()
        {
            // Events from the previous step are discarded before this step can emit new ones.
            EventCount = 0;
            Time += StepTime;
            StepCount++;
            phaseTimer += StepTime;

            // Scoreboard still running over a settled final.
            if (Phase == Dunk98MatchPhase.Final)
            {
                for (int i = 0; i < Players.Length; i++)
                {
                    Players[i].HasTarget = false;
                    Players[i].HumanDriven = false;
                    UpdatePlayer(Players[i], StepTime);
                }
                if (BallState != Dunk98BallState.Held)
                {
                    UpdateBall(StepTime);
                }
                return;
            }

            // HumanDriven is set again below by ApplyHuman for the one controlled player, so every
            // other player falls to the AI this step.
            for (int i = 0; i < Players.Length; i++)
            {
                Players[i].HumanDriven = false;
            }

            // Taken before the rules run, so previousInputs records whether this step began live,
            // not whether it ended live.
            bool live = Phase == Dunk98MatchPhase.Live;
            // Human input goes first. ThinkAll then skips the controlled player and drives the
            // other two teammates.
            if (Settings.HumanTeam >= 0)
            {
                ApplyHuman(Settings.HumanTeam, StepTime);
            }
            // AI decisions set targets and may start actions. UpdatePlayer then moves everyone,
            // advances action clocks and fires action events such as shot releases.
            ThinkAll(StepTime);

            for (int i = 0; i < Players.Length; i++)
            {
                UpdatePlayer(Players[i], StepTime);
            }
            // Overlaps are resolved after all movement and before the ball is placed, so a held
            // ball follows the holder's corrected body position.
            Separate();
            // Ball motion and arrival come before the rules, so a made shot, an interception or an
            // out of bounds seen this step is already final when the clock and shot clock are
            // checked.
            UpdateBall(StepTime);
            // The rules run last and may change Phase, for example by ending the period or
            // whistling a turnover.
            UpdateRules(StepTime);

            // HasBall and Controlled are cached flags for callers. HoldTime accumulates only for
            // the current holder, and GiveBall sets it back to zero.
            for (int i = 0; i < Players.Length; i++)
            {
                Dunk98SimPlayer p = Players[i];
                p.HasBall = BallState == Dunk98BallState.Held && BallHolder == i;
                p.Controlled = i == controlled;
                if (p.HasBall)
                {
                    p.HoldTime += StepTime;
                }
            }

            // Outside live play both teams are treated as holding every button. A press during a
            // dead ball therefore does not carry into live play as a new press.
            if (live)
            {
                previousInputs[0] = inputs[0];
                previousInputs[1] = inputs[1];
            }
            else
            {
                previousInputs[0] = AllHeld;
                previousInputs[1] = AllHeld;
            }
        }

        private void Emit(Dunk98SimEventType type, int team, int player, int points, Dunk98Vec3 at)
        {
            // Further events in the same step are dropped silently once MaxEvents have been
            // emitted.
            if (EventCount >= MaxEvents)
            {
                return;
            }
            events[EventCount++] = new Dunk98SimEvent
            {
                Type = type, Team = team, Player = player, Points = points,
                X = at.X, Y = at.Y, Z = at.Z,
            };
        }

        /// <summary>
        /// The watchdog kind rides in the event's Points field. Team and player are set to -1.
        /// </summary>
        private void FireWatchdog(Dunk98WatchdogKind kind)
        {
            Watchdogs++;
            LastWatchdogKind = kind;
            LastWatchdogTime = Time;
            Emit(Dunk98SimEventType.Watchdog, -1, -1, (int)kind, BallPosition);
        }

        // ---- ai --------------------------------------------------------------

        private void ThinkAll(float dt)
        {
            for (int i = 0; i < Players.Length; i++)
            {
                Dunk98SimPlayer p = Players[i];
                // A human-driven player, or one handled by an urgent reaction this step, skips the
                // decision timer altogether, so the timer does not tick while reactions are
                // running.
                if (p.HumanDriven || React(p))
                {
                    continue;
                }
                p.AiTimer -= dt;
                if (p.AiTimer <= 0f)
                {
                    float reaction = Profile(p.Team).Reaction;
                    // The next decision comes after the profile's Reaction time times a random
                    // factor of 0.8 to 1.2. For example, a Reaction of 0.24 gives 0.19 to 0.29 s.
                    p.AiTimer = reaction * rng.Range(0.8f, 1.2f);
                    Decide(p);
                }
            }
        }

        /// <summary>Reactions that cannot wait for the next decision tick.</summary>
        private bool React(Dunk98SimPlayer p)
        {
            // A player with a pending catch or interception runs for the catch point. When CatchAt
            // arrives and the player is free, the Catch action starts so its Hit event lines up
            // with the ball's arrival.
            if (p.PendingCatch)
            {
                if (!p.InAction && Time >= p.CatchAt)
                {
                    StartAction(p, Dunk98Motion.Catch, p.CatchYaw);
                    return true;
                }
                // Running is chosen when the remaining distance is more than 2.8 m/s times the
                // scale times the time left. For example, 2 m to go with 0.5 s left means running,
                // since 2 > 1.4.
                float timeLeft = Math.Max(0.05f, p.CatchAt - Time);
                float toCatch = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, p.CatchX, p.CatchZ);
                SetTarget(p, p.CatchX, p.CatchZ, toCatch > timeLeft * 2.8f * p.Scale, p.CatchYaw, false);
                p.TargetPrecise = true;
                return true;
            }
            // Fires a contest that ScheduleContest timed earlier, and does so even outside Live
            // play.
            if (p.ContestAt >= 0f && Time >= p.ContestAt)
            {
                p.ContestAt = -1f;
                TryContest(p, p.ContestYaw);
                return true;
            }
            // The drive-finish, rebound and contest checks below apply only in Live play to a free
            // player.
            if (Phase != Dunk98MatchPhase.Live || p.InAction || p.Gathering)
            {
                return false;
            }
            // A driving carrier tries a finish from 2.3 to 5 m out. If the carrier gets within
            // FinishPressureRange without one, they pull up for a jump shot.
            if (BallState == Dunk98BallState.Held && BallHolder == p.Index && p.Driving && p.DriveStoppedUntil <= Time)
            {
                float rimDist = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, AttackSide(p.Team) * RimX, 0f);
                if (rimDist < 5f && rimDist > 2.3f)
                {
                    // Dunks need a Dunk rating of at least 74 and no defender within 1.6 m of the
                    // rim. The chance then rises with the rating: 86 gives (86 - 66) / 40 = 0.5.
                    bool dunk = p.Def.Dunk >= 74 && RimClear(p) && rng.Chance((p.Def.Dunk - 66) / 40f);
                    if (TryFinish(p, dunk, 3f))
                    {
                        return true;
                    }
                }
                if (rimDist <= FinishPressureRange)
                {
                    p.Driving = false;
                    TryJumpShot(p, false);
                    return true;
                }
            }
            // Rebound check for a high loose ball that is not dropping through the net. The ball
            // is projected ballistically, ignoring collisions, to the moment the Rebound action's
            // hands would close.
            if (BallState == Dunk98BallState.Loose && !throughNet && BallPosition.Y > 1.6f && p.ContestCooldown <= 0f)
            {
                float hit = Timings.EventTime(Dunk98Motion.Rebound, Dunk98ActionEvent.Hit);
                float ballX = BallPosition.X + BallVelocity.X * hit;
                float ballZ = BallPosition.Z + BallVelocity.Z * hit;
                // Predicted height at that moment under gravity. It must be within 0.45 m of the
                // jump's hand height, and within 0.75 m horizontally, for the jump to be worth
                // trying.
                float ballY = BallPosition.Y + BallVelocity.Y * hit - 0.5f * Gravity * hit * hit;
                float handY = Timings.BallOffset[(int)Dunk98Motion.Rebound].Y * p.Scale;
                if (Dunk98SimMath.Dist(p.BodyX, p.BodyZ, ballX, ballZ) < 0.75f && Math.Abs(ballY - handY) < 0.45f)
                {
                    // The team that shot jumps less often (22%) than the defenders (55%). The roll
                    // happens on every step where the geometry fits.
                    if (rng.Chance(p.Team == lastShotTeam ? 0.22f : 0.55f))
                    {
                        TryRebound(p);
                        return true;
                    }
                }
            }
            // Checked every step for players without a more urgent reaction, so a shot is answered
            // well before the next decision tick.
            ScheduleContest(p);
            return false;
        }

        /// <summary>
        /// Only for a defender with no contest pending or cooling down, and only in the first 0.3 s
        /// of a jump shot, layup or dunk by the opposing holder.
        /// </summary>
        private void ScheduleContest(Dunk98SimPlayer p)
        {
            if (p.ContestAt >= 0f || p.ContestCooldown > 0f || BallState != Dunk98BallState.Held || BallHolder < 0)
            {
                return;
            }
            Dunk98SimPlayer shooter = Players[BallHolder];
            // Checking for a shooter early in the motion keeps a contest from being scheduled too
            // late to reach the release.
            if (shooter.Team == p.Team || !shooter.InAction || !IsShotMotion(shooter.Motion) || shooter.MotionTime > 0.3f)
            {
                return;
            }
            Dunk98AiProfile profile = Profile(p.Team);
            // A dunk is met at its Slam event; other shots are met at their Release.
            float release = shooter.Motion == Dunk98Motion.Dunk
                ? Timings.EventTime(Dunk98Motion.Dunk, Dunk98ActionEvent.Slam)
                : Timings.EventTime(shooter.Motion, Dunk98ActionEvent.Release);
            Dunk98Vec3 ball = ActionPoint(shooter, shooter.Motion);
            float range = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, ball.X, ball.Z);
            // Layups and dunks can be contested from 0.4 m farther than jump shots.
            float maxRange = shooter.Motion == Dunk98Motion.JumpShot ? profile.ContestRange : profile.ContestRange + 0.4f;
            if (range > maxRange)
            {
                return;
            }
            float contestHit = Timings.EventTime(Dunk98Motion.Contest, Dunk98ActionEvent.Hit);
            // Times the contest so its Hit lines up with the shot's release, offset by the
            // profile's delay and a random jitter. For example, release 0.5, contest hit 0.3,
            // motion time 0.1, delay 0.05 and no jitter gives a 0.15 s wait. The wait is never
            // less than 0.05 s.
            float wait = release - contestHit - shooter.MotionTime + profile.ContestDelay
                + rng.Range(-profile.ContestJitter, profile.ContestJitter);
            p.ContestAt = Time + Math.Max(0.05f, wait);
            p.ContestYaw = Dunk98SimMath.YawOf(ball.X - p.BodyX, ball.Z - p.BodyZ);
        }

        /// <summary>
        /// Targets are clamped to the arena box. TargetPrecise is reset, so a caller that wants a
        /// tight stop sets it again after this call.
        /// </summary>
        private void SetTarget(Dunk98SimPlayer p, float x, float z, bool run, float face, bool shuffle)
        {
            p.HasTarget = true;
            p.TargetX = Dunk98SimMath.Clamp(x, -ArenaHalfLength, ArenaHalfLength);
            p.TargetZ = Dunk98SimMath.Clamp(z, -ArenaHalfWidth, ArenaHalfWidth);
            // A player with 15% stamina or less jogs even when the caller asks for a run.
            p.TargetRun = run && p.Stamina > 0.15f;
            p.TargetFace = face;
            p.TargetShuffle = shuffle;
            p.TargetPrecise = false;
        }

        /// <summary>
        /// Keeps AI targets slightly inside the court lines (±13.3 by ±6.8), so that ordinary
        /// positioning never steps out of bounds.
        /// </summary>
        private void SetCourtTarget(Dunk98SimPlayer p, float x, float z, bool run, float face, bool shuffle)
        {
            SetTarget(p, Dunk98SimMath.Clamp(x, -13.3f, 13.3f), Dunk98SimMath.Clamp(z, -6.8f, 6.8f), run, face, shuffle);
        }

        private float FaceTo(Dunk98SimPlayer p, float x, float z)
        {
            return Dunk98SimMath.YawOf(x - p.BodyX, z - p.BodyZ);
        }

        /// <summary>
        /// Players in an action or a gather keep their current plan until it ends. PreTip,
        /// PeriodBreak and Final simply stand still and watch the ball.
        /// </summary>
        private void Decide(Dunk98SimPlayer p)
        {
            if (p.InAction || p.Gathering)
            {
                return;
            }
            switch (Phase)
            {
                case Dunk98MatchPhase.Live:
                    DecideLive(p);
                    break;
                case Dunk98MatchPhase.Inbound:
                case Dunk98MatchPhase.DeadBall:
                    DecideDead(p);
                    break;
                default:
                    p.HasTarget = false;
                    p.FaceYaw = FaceTo(p, BallPosition.X, BallPosition.Z);
                    break;
            }
        }

        /// <summary>
        /// Dead-ball positioning: the inbounder fetches the ball and walks to the spot, while both
        /// teams set up relative to the throw-in.
        /// </summary>
        private void DecideDead(Dunk98SimPlayer p)
        {
            int side = AttackSide(inboundTeam);
            if (p.Index == inbounder)
            {
                if (Phase == Dunk98MatchPhase.Inbound)
                {
                    p.HasTarget = false;
                    // During the throw-in, an inbounder in the frontcourt faces centre court, and
                    // one behind the team's own end faces a point 6 m up-court.
                    p.FaceYaw = inboundX * side > 0f ? FaceTo(p, 0f, 0f) : FaceTo(p, inboundX + side * 6f, inboundZ * 0.3f);
                    return;
                }
                if (BallState == Dunk98BallState.Held && BallHolder == p.Index)
                {
                    // Carries the ball to the exact spot and walks when closer than 3 m.
                    // UpdateDeadBall switches to Inbound once the inbounder is within 0.12 m.
                    SetTarget(p, inboundX, inboundZ, Dunk98SimMath.Dist(p.BodyX, p.BodyZ, inboundX, inboundZ) > 3f, FaceTo(p, 0f, 0f), false);
                    p.TargetPrecise = true;
                    return;
                }
                // The inbounder starts toward the ball 0.3 s before it may be picked up, so no
                // time is lost once the wait ends.
                if (phaseTimer > (inboundAfterScore ? ScoreDeadSeconds : WhistleDeadSeconds) - 0.3f)
                {
                    float toBall = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, BallPosition.X, BallPosition.Z);
                    SetTarget(p, BallPosition.X, BallPosition.Z, toBall > 4f, FaceTo(p, BallPosition.X, BallPosition.Z), false);
                    return;
                }
                p.HasTarget = false;
                p.FaceYaw = FaceTo(p, BallPosition.X, BallPosition.Z);
                return;
            }

            float zSide = inboundZ >= 0f ? 1f : -1f;
            bool behindBaseline = Math.Abs(inboundX) > CourtHalfLength;
            if (p.Team == inboundTeam)
            {
                // The outlet is the team's slot 0 player, or slot 1 when slot 0 is the inbounder.
                int outlet = inboundTeam * 3 == inbounder ? inboundTeam * 3 + 1 : inboundTeam * 3;
                float tx;
                float tz;
                if (p.Index == outlet)
                {
                    // A closely guarded outlet (less than 1.4 m of space) has a 50% chance of
                    // stepping 2.2 m farther away to get free.
                    float shake = Openness(p) < 1.4f && rng.Chance(0.5f) ? 2.2f : 0f;
                    // Behind a baseline, the outlet comes 3.8 m inside the line on the opposite Z
                    // side. On a sideline, the outlet comes 3.6 m in from the line.
                    if (behindBaseline)
                    {
                        tx = inboundX - Math.Sign(inboundX) * 3.8f;
                        tz = inboundZ * 0.2f - zSide * (1.5f + shake);
                    }
                    else
                    {
                        tx = inboundX - side * (1.2f + shake);
                        tz = inboundZ - zSide * 3.6f;
                    }
                }
                else if (behindBaseline && inboundAfterScore)
                {
                    tx = side * 1.5f;
                    tz = -zSide * 4.6f;
                }
                else
                {
                    // The third player otherwise spreads to the attacking wing, 8.8 m toward the
                    // attacked rim on the Z side away from the ball.
                    tx = side * 8.8f;
                    tz = -zSide * 3.4f;
                }
                SetCourtTarget(p, tx, tz, Dunk98SimMath.Dist(p.BodyX, p.BodyZ, tx, tz) > 6f, FaceTo(p, inboundX, inboundZ), false);
                return;
            }

            // Defenders sit between their man and the basket.
            Dunk98SimPlayer man = Players[p.Man];
            // The defender takes a spot up to 1.8 m from their man along the line to the rim that
            // man attacks.
            float toRimX = side * RimX - man.BodyX;
            float toRimZ = -man.BodyZ;
            float len = (float)Math.Sqrt(toRimX * toRimX + toRimZ * toRimZ) + 1e-4f;
            float gap = Math.Min(1.8f, len);
            float gx = man.BodyX + toRimX / len * gap;
            float gz = man.BodyZ + toRimZ / len * gap;
            // After a basket the defence sets up no closer to midcourt than x = ±2, on its own
            // half.
            if (inboundAfterScore && gx * side < 2f)
            {
                gx = side * 2f;
            }
            SetCourtTarget(p, gx, gz, Dunk98SimMath.Dist(p.BodyX, p.BodyZ, gx, gz) > 5f, FaceTo(p, BallPosition.X, BallPosition.Z), false);
        }

        /// <summary>
        /// Chooses the live role from where the ball is: handler, off-ball teammate or defender
        /// when it is held, crashing during a shot, spacing or guarding around a pass target, and
        /// chasing when it is loose.
        /// </summary>
        private void DecideLive(Dunk98SimPlayer p)
        {
            if (BallState == Dunk98BallState.Held)
            {
                Dunk98SimPlayer holder = Players[BallHolder];
                if (holder == p)
                {
                    Handler(p);
                    return;
                }
                if (holder.Team == p.Team)
                {
                    OffBall(p, holder);
                    return;
                }
                Defend(p, holder);
                return;
            }
            if (BallState == Dunk98BallState.Flight)
            {
                if (FlightKind == Dunk98FlightKind.Shot || FlightKind == Dunk98FlightKind.Finish)
                {
                    Crash(p);
                    return;
                }
                Dunk98SimPlayer receiver = flightReceiver >= 0 ? Players[flightReceiver] : null;
                if (receiver != null && receiver.Team == p.Team)
                {
                    OffBall(p, receiver);
                    return;
                }
                if (receiver != null)
                {
                    Defend(p, receiver);
                }
                return;
            }
            Chase(p);
        }

        /// <summary>
        /// AI decisions for the ball handler, tried in priority order: late-clock shot, bringing
        /// the ball up, continuing a drive, an open shot, a good pass, a new drive, a forced action
        /// after too long in the front court, and otherwise swinging between the top and the wing.
        /// </summary>
        private void Handler(Dunk98SimPlayer p)
        {
            Dunk98AiProfile profile = Profile(p.Team);
            int side = AttackSide(p.Team);
            float rimX = side * RimX;
            float rimDist = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, rimX, 0f);
            float open = Openness(p);
            // Front court here means more than 0.5 m past midcourt toward the attacked rim.
            bool frontCourt = p.BodyX * side > 0.5f;
            if (!frontCourt)
            {
                // FrontCourtSince marks when this hold entered the front court. It is reset when
                // it lies in the future (such as MaxValue) or before this hold began, so each new
                // catch restarts the front-court count.
                p.FrontCourtSince = float.MaxValue;
            }
            else if (p.FrontCourtSince > Time || p.FrontCourtSince < Time - p.HoldTime - 0.05f)
            {
                p.FrontCourtSince = Time;
            }
            float frontTime = Math.Max(0f, Time - p.FrontCourtSince);
            // Uses whichever clock runs out first. The shot clock only counts while it is running
            // and below the game clock.
            float clock = ShotClockRunning && GameClock > ShotClock ? ShotClock : GameClock;
            float face = FaceTo(p, rimX, 0f);
            float driveX;
            float driveZ;

            // Late clock: get a shot up.
            if (clock < 3f)
            {
                p.Driving = false;
                // With under 3 s left, a finish from 2.3 to 5 m out is tried first, a jump shot in
                // range or with under 1.4 s left comes next, and otherwise the handler drives in
                // hard.
                if (rimDist > 2.3f && rimDist < 5f && p.DriveStoppedUntil <= Time)
                {
                    if (TryFinish(p, p.Def.Dunk >= 72 && RimClear(p), 3f))
                    {
                        return;
                    }
                }
                if ((frontCourt && rimDist <= LateClockShotRange) || clock < 1.4f)
                {
                    TryJumpShot(p, false);
                    return;
                }
                if (frontCourt)
                {
                    DriveTarget(p, out driveX, out driveZ);
                    SetCourtTarget(p, driveX, driveZ, true, face, false);
                    return;
                }
            }

            if (!frontCourt)
            {
                p.Driving = false;
                SetCourtTarget(p, side * 5.8f, Dunk98SimMath.Clamp(p.BodyZ * 0.6f, -3f, 3f), true, face, false);
                return;
            }

            // A drive continues only while the lane is clear of help defenders, ignoring the
            // on-ball defender, and that defender is not squared up in the way.
            if (p.Driving)
            {
                if (LaneClear(p, 0.75f, OnBallDefender(p)) && !Squared(p))
                {
                    DriveTarget(p, out driveX, out driveZ);
                    SetCourtTarget(p, driveX, driveZ, true, face, false);
                    return;
                }
                p.Driving = false;
            }

            float shotValue = ShotValue(p, p.BodyX, p.BodyZ);
            // Shooting range is 5.2 m for Bigs, 7.9 m for players with a Three rating of 80 or
            // more, and 7.5 m otherwise.
            float shotRange = p.Def.Role == Dunk98Role.Big ? 5.2f : p.Def.Three >= 80 ? 7.9f : 7.5f;
            bool inRange = rimDist <= shotRange;
            // Open shot: in range, at least OpenDistance from every defender, and shot value above
            // ShotDiscipline. That threshold falls by 0.06 per second held, down to 0.25 less,
            // after a minimum 0.25 s hold.
            if (inRange && open >= profile.OpenDistance
                && shotValue >= profile.ShotDiscipline - Math.Min(0.25f, p.HoldTime * 0.06f) && p.HoldTime > 0.25f)
            {
                TryJumpShot(p, false);
                return;
            }

            float passValue;
            int pass = BestPass(p, out passValue);
            if (pass >= 0 && p.HoldTime > 0.45f)
            {
                // A pressured handler (nearest defender under 1.1 m) passes 70% of the time.
                // Otherwise a pass must beat the shot value by 0.25 and pass the PassRate roll.
                bool pressured = open < 1.1f && rng.Chance(0.7f);
                bool better = passValue > shotValue + 0.25f && rng.Chance(profile.PassRate);
                if ((pressured | better) && TryPass(p, pass))
                {
                    lastPasser[p.Team] = p.Index;
                    lastPassTime[p.Team] = Time;
                    return;
                }
            }

            // Estimates the time to drive to a 3.6 m finishing distance and finish. For example,
            // 7.6 m from the rim gives 4 / 4.2 + 1.3 ≈ 2.25 s, which is late once more than 1.55 s
            // has been spent in the front court.
            float finishTime = Math.Max(0f, rimDist - 3.6f) / HoldDriveSpeed + HoldFinishSeconds;
            bool late = frontTime + finishTime > FrontHoldBudgetSeconds
                || (p.HoldTime - frontTime > 1f && p.HoldTime + finishTime > HoldBudgetSeconds);
            // A new drive needs the rim within 10 m, a hold of over 0.3 s, no stop cooldown, a
            // clear lane, no squared defender and a DriveRate roll.
            if (rimDist < 10f && p.HoldTime > 0.3f && p.DriveStoppedUntil <= Time
                && LaneClear(p, 1f, OnBallDefender(p)) && !Squared(p) && rng.Chance(profile.DriveRate))
            {
                // A drive that would run past the hold budget turns into a pass: first the most
                // open perimeter teammate, otherwise the best pass found above.
                int swing = late && p.HoldTime > 0.45f ? SwingPass(p) : -1;
                if (late && swing < 0)
                {
                    swing = pass;
                }
                if (swing >= 0 && TryPass(p, swing))
                {
                    lastPasser[p.Team] = p.Index;
                    lastPassTime[p.Team] = Time;
                    return;
                }
                p.Driving = true;
                DriveTarget(p, out driveX, out driveZ);
                SetCourtTarget(p, driveX, driveZ, true, face, false);
                return;
            }

            // Held too long in the front court: force something.
            if (frontTime > ForcedActionSeconds + profile.Reaction)
            {
                if (pass >= 0 && (late || rng.Chance(0.5f)) && TryPass(p, pass))
                {
                    lastPasser[p.Team] = p.Index;
                    lastPassTime[p.Team] = Time;
                    return;
                }
                if (inRange && (open > 1.2f || rng.Chance(0.4f)))
                {
                    TryJumpShot(p, false);
                    return;
                }
                p.Driving = true;
                DriveTarget(p, out driveX, out driveZ);
                SetCourtTarget(p, driveX, driveZ, true, face, false);
                return;
            }

            // Work the ball between the top and the wing.
            int ballZ = UpdateBallSide(p.Team, p.BodyZ);
            // Without a better option, the handler alternates between the top (5.6 m) and the wing
            // (7.6 m) every 1.6 s of holding. Odd and even slots start at opposite spots.
            bool wing = ((int)(p.HoldTime / 1.6f) + p.Slot) % 2 == 1;
            float tx = wing ? side * 7.6f : side * 5.6f;
            float tz = wing ? ballZ * 5f : ballZ * 1.2f;
            SetCourtTarget(p, tx, tz, Dunk98SimMath.Dist(p.BodyX, p.BodyZ, tx, tz) > 4f, face, false);
        }

        /// <summary>
        /// Keeps the last side while |z| ≤ 1, so the target spots do not flip back and forth near
        /// the centre line.
        /// </summary>
        private int UpdateBallSide(int team, float z)
        {
            if (z > 1f)
            {
                ballSide[team] = 1;
            }
            else if (z < -1f)
            {
                ballSide[team] = -1;
            }
            return ballSide[team];
        }

        /// <summary>The most open teammate away from the basket, for a late swing pass.</summary>
        private int SwingPass(Dunk98SimPlayer p)
        {
            // Unlike BestPass, this only considers teammates at least SwingMinRimDistance from the
            // rim, and picks by space alone rather than by shot value.
            Dunk98AiProfile profile = Profile(p.Team);
            float rimX = AttackSide(p.Team) * RimX;
            int best = -1;
            float bestOpen = 0f;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[p.Team * 3 + i];
                if (m == p || m.InAction || m.Gathering || Dunk98SimMath.Dist(m.BodyX, m.BodyZ, rimX, 0f) < SwingMinRimDistance)
                {
                    continue;
                }
                float d = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, m.BodyX, m.BodyZ);
                float open = Openness(m);
                // A receiver must be 1.5 to 13 m away, open by the profile's OpenDistance, inside
                // the court by 0.5 m, and the pass line must clear every defender by PassSafety.
                if (d > 13f || d < 1.5f || open < profile.OpenDistance || PassLaneClearance(p, m) < profile.PassSafety
                    || OutOfCourt(m.BodyX, m.BodyZ, -0.5f))
                {
                    continue;
                }
                if (best < 0 || open > bestOpen)
                {
                    best = m.Index;
                    bestOpen = open;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns a point 3.6 m from the rim on the carrier's angle of approach. The angle is
        /// clamped to ±0.75 rad, so a drive from the corner is steered toward the middle.
        /// </summary>
        private void DriveTarget(Dunk98SimPlayer p, out float x, out float z)
        {
            int side = AttackSide(p.Team);
            float rimX = side * RimX;
            float fromRim = p.BodyX - rimX;
            // The angle is measured from the line running out of the rim toward midcourt, so a
            // carrier straight in front of the rim gets angle 0.
            float angle = (float)Math.Atan2(p.BodyZ, -fromRim * side);
            angle = Dunk98SimMath.Clamp(angle, -0.75f, 0.75f);
            x = rimX - side * (float)Math.Cos(angle) * 3.6f;
            z = (float)Math.Sin(angle) * 3.6f;
        }

        private bool RimClear(Dunk98SimPlayer p)
        {
            // Clear means no opponent within 1.6 m of the rim centre in the horizontal plane.
            float rimX = AttackSide(p.Team) * RimX;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[(1 - p.Team) * 3 + i];
                if (Dunk98SimMath.Dist(d.BodyX, d.BodyZ, rimX, 0f) < 1.6f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns -1 only when no opponent is matched to this player.
        /// </summary>
        private int OnBallDefender(Dunk98SimPlayer p)
        {
            for (int i = 0; i < 3; i++)
            {
                int idx = (1 - p.Team) * 3 + i;
                if (Players[idx].Man == p.Index)
                {
                    return idx;
                }
            }
            return -1;
        }

        /// <summary>Is the on-ball defender squarely between the carrier and the basket?</summary>
        private bool Squared(Dunk98SimPlayer p)
        {
            // Checks the on-ball defender's position along the carrier's line to the rim: ahead by
            // less than 1.3 m, and within 0.35 m to either side.
            int idx = OnBallDefender(p);
            if (idx < 0)
            {
                return false;
            }
            Dunk98SimPlayer d = Players[idx];
            float toRimX = AttackSide(p.Team) * RimX - p.BodyX;
            float toRimZ = -p.BodyZ;
            float len = (float)Math.Sqrt(toRimX * toRimX + toRimZ * toRimZ) + 1e-4f;
            float dx = d.BodyX - p.BodyX;
            float dz = d.BodyZ - p.BodyZ;
            float depth = (dx * toRimX + dz * toRimZ) / len;
            float lateral = Math.Abs(dx * toRimZ - dz * toRimX) / len;
            return depth > 0f && depth < 1.3f && lateral < 0.35f;
        }

        /// <summary>
        /// Looks along the line from the carrier to a point inside the rim line. Any opponent ahead
        /// of the carrier (from 0.2 m out to 1 m past the aim point) and within the given width
        /// blocks the lane.
        /// </summary>
        private bool LaneClear(Dunk98SimPlayer p, float width, int ignore = -1)
        {
            // Within 0.5 m of that point, the lane always counts as clear.
            float dx = AttackSide(p.Team) * 10.825f - p.BodyX;
            float dz = -p.BodyZ;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.5f)
            {
                return true;
            }
            dx /= len;
            dz /= len;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[(1 - p.Team) * 3 + i];
                if (d.Index == ignore)
                {
                    continue;
                }
                float ox = d.BodyX - p.BodyX;
                float oz = d.BodyZ - p.BodyZ;
                float depth = ox * dx + oz * dz;
                if (depth < 0.2f || depth > len + 1f)
                {
                    continue;
                }
                // The allowed gap widens by 0.12 m per metre of depth, so a defender farther ahead
                // must be more to the side to leave the lane open.
                if (Math.Abs(ox * dz - oz * dx) < width + depth * 0.12f)
                {
                    return false;
                }
            }
            return true;
        }

        private float ShotValue(Dunk98SimPlayer p, float x, float z)
        {
            int side = AttackSide(p.Team);
            // Expected points from a jump shot here, ignoring live contests: make chance times 2
            // or 3, times 0.85. For example, a 0.5 chance on a three is worth 1.275.
            return JumpShotChance(p, x, z, false) * (IsThree(side, x, z) ? 3f : 2f) * 0.85f;
        }

        private int BestPass(Dunk98SimPlayer p, out float value)
        {
            // Returns -1 and a value of 0 when no teammate passes the distance, court and lane
            // checks.
            value = 0f;
            int best = -1;
            int side = AttackSide(p.Team);
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[p.Team * 3 + i];
                if (m == p || m.InAction || m.Gathering)
                {
                    continue;
                }
                float d = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, m.BodyX, m.BodyZ);
                if (d > 13f || d < 1.5f || PassLaneClearance(p, m) < Profile(p.Team).PassSafety || OutOfCourt(m.BodyX, m.BodyZ, -0.5f))
                {
                    continue;
                }
                float open = Openness(m);
                // A teammate's value is their shot value scaled by openness, reaching full value
                // at 2.2 m of space.
                float v = ShotValue(m, m.BodyX, m.BodyZ) * Dunk98SimMath.Clamp01(open / 2.2f);
                // An open teammate (more than 1.5 m of space) within 3.5 m of the rim earns a flat
                // bonus of 0.5.
                if (Dunk98SimMath.Dist(m.BodyX, m.BodyZ, side * RimX, 0f) < 3.5f && open > 1.5f)
                {
                    v += 0.5f;
                }
                if (m.Index == lastPasser[p.Team] && Time - lastPassTime[p.Team] < 2f)
                {
                    v -= 0.35f;
                }
                if (best < 0 || v > value)
                {
                    best = m.Index;
                    value = v;
                }
            }
            return best;
        }

        /// <summary>Closest a defender stands to the passing line, in metres.</summary>
        private float PassLaneClearance(Dunk98SimPlayer p, Dunk98SimPlayer t)
        {
            // Only defenders between 0.8 m past the passer and 0.4 m short of the receiver count.
            // With none there, the result is 99.
            float dx = t.BodyX - p.BodyX;
            float dz = t.BodyZ - p.BodyZ;
            float len = (float)Math.Sqrt(dx * dx + dz * dz) + 1e-4f;
            dx /= len;
            dz /= len;
            float best = 99f;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[(1 - p.Team) * 3 + i];
                float ox = d.BodyX - p.BodyX;
                float oz = d.BodyZ - p.BodyZ;
                float depth = ox * dx + oz * dz;
                if (depth < 0.8f || depth > len - 0.4f)
                {
                    continue;
                }
                float lateral = Math.Abs(ox * dz - oz * dx);
                best = Math.Min(best, lateral);
            }
            return best;
        }

        /// <summary>
        /// Off-ball movement for the handler's teammates, or for the pass receiver's teammates
        /// while a pass is in the air. Cuts already under way run until CutUntil.
        /// </summary>
        private void OffBall(Dunk98SimPlayer p, Dunk98SimPlayer holder)
        {
            int side = AttackSide(p.Team);
            float face = FaceTo(p, holder.BodyX, holder.BodyZ);
            if (p.CutUntil > Time)
            {
                SetCourtTarget(p, p.CutX, p.CutZ, true, face, false);
                return;
            }
            int ballZ = UpdateBallSide(p.Team, holder.BodyZ);
            float depth = holder.BodyX * side;
            float tx;
            float tz;
            bool run;
            // While the ball is still near or behind midcourt, a Big (or the higher slot, when
            // neither off-ball player is a Big) trails 1 m ahead of the ball on its side. The
            // other player runs 7 m ahead on the opposite side.
            if (depth < 1f)
            {
                // Bringing it up: one trails, one runs ahead.
                int other = OtherOffBallSlot(p, holder);
                // OtherOffBallSlot returns 3 when no other off-ball teammate exists. The otherBig
                // test is then false.
                bool otherBig = other < 3 && Players[p.Team * 3 + other].Def.Role == Dunk98Role.Big;
                if (p.Def.Role == Dunk98Role.Big || (!otherBig && p.Slot > other))
                {
                    tx = side * Dunk98SimMath.Clamp(depth + 1f, -6f, 8f);
                    tz = ballZ * 5.4f;
                }
                else
                {
                    tx = side * Dunk98SimMath.Clamp(depth + 7f, 3f, 9.5f);
                    tz = -ballZ * 5.6f;
                }
                run = true;
            }
            else
            {
                bool bigElsewhere = false;
                for (int i = 0; i < 3; i++)
                {
                    Dunk98SimPlayer m = Players[p.Team * 3 + i];
                    if (m != p && m != holder && m.Def.Role == Dunk98Role.Big)
                    {
                        bigElsewhere = true;
                    }
                }
                // In the half court a Big posts up at 11 m. The Big swaps to the weak side while
                // the handler drives, clearing the lane.
                if (p.Def.Role == Dunk98Role.Big)
                {
                    tx = side * 11f;
                    tz = holder.Driving ? -ballZ * 3f : ballZ * 2.6f;
                }
                else if (bigElsewhere || p.Slot < OtherOffBallSlot(p, holder))
                {
                    tx = side * 8f;
                    tz = -ballZ * 5.6f;
                }
                else
                {
                    tx = side * 12.2f;
                    tz = ballZ * 6.7f;
                }
                // Every 3.5 to 7 s, a player with a real holder cuts toward the rim for 1.5 s. The
                // cut happens if their defender trails by more than 1.6 m, or else 30% of the
                // time.
                if (Time >= p.NextCut && p.Man >= 0)
                {
                    p.NextCut = Time + rng.Range(3.5f, 7f);
                    Dunk98SimPlayer man = Players[p.Man];
                    float gap = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, man.BodyX, man.BodyZ);
                    if (holder.Index == BallHolder && (gap > 1.6f || rng.Chance(0.3f)))
                    {
                        p.CutUntil = Time + 1.5f;
                        p.CutX = side * 11.2f;
                        p.CutZ = p.BodyZ >= 0f ? 0.9f : -0.9f;
                        SetCourtTarget(p, p.CutX, p.CutZ, true, face, false);
                        return;
                    }
                }
                run = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, tx, tz) > 4f;
            }

            // Keep spacing from the ball.
            float spacing = Dunk98SimMath.Dist(tx, tz, holder.BodyX, holder.BodyZ);
            // Keeps the spot at least 3 m from the holder. If the spot falls right on the holder,
            // it is pushed 3 m along +Z.
            if (spacing < 3f)
            {
                float dx = tx - holder.BodyX;
                float dz = tz - holder.BodyZ;
                float len = spacing > 0.001f ? spacing : 1f;
                tx = holder.BodyX + dx / len * 3f;
                tz = holder.BodyZ + (spacing > 0.001f ? dz / len : 1f) * 3f;
            }
            SetCourtTarget(p, tx, tz, run, face, false);
        }

        /// <summary>
        /// Returns the slot of the one teammate who is neither this player nor the holder.
        /// </summary>
        private int OtherOffBallSlot(Dunk98SimPlayer p, Dunk98SimPlayer holder)
        {
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[p.Team * 3 + i];
                if (m != p && m != holder)
                {
                    return m.Slot;
                }
            }
            return 3;
        }

        /// <summary>
        /// Defence for AI defenders. An on-ball defender sits between their man and the rim and may
        /// reach for a steal. Off-ball defenders help on beaten drives, protect the rim in
        /// transition, or sag toward the ball.
        /// </summary>
        private void Defend(Dunk98SimPlayer p, Dunk98SimPlayer holder)
        {
            Dunk98AiProfile profile = Profile(p.Team);
            Dunk98SimPlayer man = Players[p.Man];
            int side = AttackSide(man.Team);
            float rimX = side * RimX;
            float toRimX = rimX - man.BodyX;
            float toRimZ = -man.BodyZ;
            float manRim = (float)Math.Sqrt(toRimX * toRimX + toRimZ * toRimZ) + 1e-4f;
            toRimX /= manRim;
            toRimZ /= manRim;
            float faceMan = FaceTo(p, man.BodyX, man.BodyZ);

            if (man == holder)
            {
                // The gap to the man is the profile's OnBallGap, capped at half the man's distance
                // to the rim, so the defender never stands past the rim.
                float gap = Math.Min(profile.OnBallGap, manRim * 0.5f);
                float bx = man.BodyX + toRimX * gap;
                float bz = man.BodyZ + toRimZ * gap;
                // When the man is more than 15 m from the rim, the defender waits 14 m out on the
                // same line instead of picking up full court.
                if (manRim > 15f)
                {
                    bx = rimX - toRimX * 14f;
                    bz = -toRimZ * 14f;
                }
                float toSpot = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, bx, bz);
                SetTarget(p, bx, bz, toSpot > 3f, faceMan, true);
                // Within 1.25 m of a free holder, a steal is attempted with the profile's
                // StealRate chance on each decision tick. TrySteal then enforces the steal
                // cooldown.
                if (Dunk98SimMath.Dist(p.BodyX, p.BodyZ, man.BodyX, man.BodyZ) < 1.25f && !man.InAction
                    && man.Index == BallHolder && rng.Chance(profile.StealRate))
                {
                    TrySteal(p, faceMan);
                }
                return;
            }

            // Help on a beaten drive.
            if (holder.Driving || holder.Gathering)
            {
                Dunk98SimPlayer onBall = Players[holder.Man];
                float holderRim = Dunk98SimMath.Dist(holder.BodyX, holder.BodyZ, rimX, 0f);
                // A drive counts as beaten when the on-ball defender is more than 0.4 m farther
                // from the rim than the holder. Only the off-ball defender nearest the rim steps
                // in.
                if (Dunk98SimMath.Dist(onBall.BodyX, onBall.BodyZ, rimX, 0f) > holderRim + 0.4f && IsNearestHelper(p, holder, rimX))
                {
                    float hx = holder.BodyX - rimX;
                    float hz = holder.BodyZ;
                    float hl = (float)Math.Sqrt(hx * hx + hz * hz) + 1e-4f;
                    hx /= hl;
                    hz /= hl;
                    // Two help spots 1.6 m from the rim, rotated to either side of the holder's
                    // line to the rim. The helper takes the nearer one.
                    float leftX = rimX + (hx * 0.64f - hz * 0.77f) * 1.6f;
                    float leftZ = (hx * 0.77f + hz * 0.64f) * 1.6f;
                    float rightX = rimX + (hx * 0.64f + hz * 0.77f) * 1.6f;
                    float rightZ = (-hx * 0.77f + hz * 0.64f) * 1.6f;
                    bool left = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, leftX, leftZ) <= Dunk98SimMath.Dist(p.BodyX, p.BodyZ, rightX, rightZ);
                    SetCourtTarget(p, left ? leftX : rightX, left ? leftZ : rightZ, true, FaceTo(p, holder.BodyX, holder.BodyZ), false);
                    return;
                }
            }

            // Transition: the last man back protects the rim.
            if (holder.BodyX * side < TransitionProtectX && IsRimProtector(p, holder, rimX))
            {
                float px = rimX - side * TransitionProtectDepth;
                SetTarget(p, px, 0f, Dunk98SimMath.Dist(p.BodyX, p.BodyZ, px, 0f) > 2f, FaceTo(p, holder.BodyX, holder.BodyZ), false);
                return;
            }

            // Sags up to 2.2 m (capped at 40% of the man's rim distance) toward the rim. The point
            // is then pulled toward the ball holder by the profile's Help fraction.
            float sag = Math.Min(2.2f, manRim * 0.4f);
            float gx = man.BodyX + toRimX * sag;
            float gz = man.BodyZ + toRimZ * sag;
            gx += (holder.BodyX - gx) * profile.Help;
            gz += (holder.BodyZ - gz) * profile.Help;
            float fromRim = Dunk98SimMath.Dist(gx, gz, rimX, 0f);
            // The spot is kept within 13 m of the rim, or within HeaveDistance when the man is
            // more than 11 m out.
            float limit = manRim > 11f ? HeaveDistance : 13f;
            if (fromRim > limit)
            {
                gx = rimX + (gx - rimX) / fromRim * limit;
                gz = gz / fromRim * limit;
            }
            float toGo = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, gx, gz);
            SetTarget(p, gx, gz, toGo > 4f, FaceTo(p, holder.BodyX, holder.BodyZ), true);
        }

        /// <summary>
        /// True when every teammate of this defender's man, other than the holder, is no farther
        /// from the rim than the man.
        /// </summary>
        private bool IsRimProtector(Dunk98SimPlayer p, Dunk98SimPlayer holder, float rimX)
        {
            Dunk98SimPlayer man = Players[p.Man];
            float manRim = Dunk98SimMath.Dist(man.BodyX, man.BodyZ, rimX, 0f);
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[man.Team * 3 + i];
                if (m != man && m != holder && Dunk98SimMath.Dist(m.BodyX, m.BodyZ, rimX, 0f) > manRim)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when no teammate who is not guarding the holder stands nearer the rim than this
        /// defender.
        /// </summary>
        private bool IsNearestHelper(Dunk98SimPlayer p, Dunk98SimPlayer holder, float rimX)
        {
            float mine = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, rimX, 0f);
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[p.Team * 3 + i];
                if (m != p && m.Man != holder.Index && Dunk98SimMath.Dist(m.BodyX, m.BodyZ, rimX, 0f) < mine)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Positions while a shot is in the air.</summary>
        private void Crash(Dunk98SimPlayer p)
        {
            // The basket under attack is read from the flight's target, so positioning works even
            // when flightShooter is -1.
            int side = flightTo.X >= 0f ? 1 : -1;
            float rimX = side * RimX;
            float face = FaceTo(p, rimX, 0f);
            int shootingTeam = flightShooter >= 0 ? Players[flightShooter].Team : Offense;
            if (p.Team == shootingTeam)
            {
                // On the shooting team, the player farthest from the rim drops back as safety near
                // midcourt. A Big crashes 1.9 m out, and the other player crashes 3 m out.
                if (IsSafety(p, rimX))
                {
                    SetCourtTarget(p, side * 1.5f, 0f, false, face, false);
                    return;
                }
                if (p.Def.Role == Dunk98Role.Big)
                {
                    SetCourtTarget(p, rimX - side * 1.9f, p.BodyZ >= 0f ? 1.1f : -1.1f, true, face, false);
                    return;
                }
                SetCourtTarget(p, rimX - side * 3f, p.BodyZ >= 0f ? 2.6f : -2.6f, true, face, false);
                return;
            }
            Dunk98SimPlayer man = Players[p.Man];
            float mx = man.BodyX - rimX;
            float mz = man.BodyZ;
            float len = (float)Math.Sqrt(mx * mx + mz * mz) + 1e-4f;
            // A defender whose man is the safety leaks to the outlet spot. Other defenders box out
            // on their man's line, 1.3 to 2.6 m from the rim.
            if (IsSafety(man, rimX))
            {
                SetCourtTarget(p, rimX - side * ReboundOutletX, p.BodyZ >= 0f ? ReboundOutletZ : -ReboundOutletZ, true, face, false);
                return;
            }
            float boxOut = Dunk98SimMath.Clamp(len * 0.6f, 1.3f, 2.6f);
            SetCourtTarget(p, rimX + mx / len * boxOut, mz / len * boxOut, true, face, false);
        }

        /// <summary>
        /// True when no teammate is farther from the rim, so ties count as safety for each tied
        /// player.
        /// </summary>
        private bool IsSafety(Dunk98SimPlayer p, float rimX)
        {
            float mine = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, rimX, 0f);
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[p.Team * 3 + i];
                if (m != p && Dunk98SimMath.Dist(m.BodyX, m.BodyZ, rimX, 0f) > mine)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Loose ball: the nearest goes for it, the others spread for an outlet or box out.</summary>
        private void Chase(Dunk98SimPlayer p)
        {
            // Everyone judges distances to where the ball will be in 0.35 s. The teammate nearest
            // that point chases it.
            float lead = 0.35f;
            float bx = BallPosition.X + BallVelocity.X * lead;
            float bz = BallPosition.Z + BallVelocity.Z * lead;
            float myDist = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, bx, bz);
            int nearest = p.Index;
            float nearestDist = myDist;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[p.Team * 3 + i];
                float d = Dunk98SimMath.Dist(m.BodyX, m.BodyZ, bx, bz);
                if (m != p && d < nearestDist)
                {
                    nearest = m.Index;
                    nearestDist = d;
                }
            }
            bool chaser = nearest == p.Index;
            bool outlet = false;
            if (!chaser)
            {
                // With three per team there is one other non-chasing teammate. This player goes to
                // the outlet if that teammate is nearer (with the Big bias), or equally near with
                // a lower index.
                for (int i = 0; i < 3; i++)
                {
                    Dunk98SimPlayer m = Players[p.Team * 3 + i];
                    if (m != p && m.Index != nearest)
                    {
                        float theirs = Dunk98SimMath.Dist(m.BodyX, m.BodyZ, bx, bz) - (m.Def.Role == Dunk98Role.Big ? ReboundBigBias : 0f);
                        float mine = myDist - (p.Def.Role == Dunk98Role.Big ? ReboundBigBias : 0f);
                        outlet = theirs < mine || (theirs == mine && m.Index < p.Index);
                    }
                }
            }
            // The chaser, or anyone within 0.9 m, goes straight for the lead point, which is
            // clamped just inside the court.
            if (chaser || myDist < 0.9f)
            {
                SetTarget(p, Dunk98SimMath.Clamp(bx, -13.7f, 13.7f), Dunk98SimMath.Clamp(bz, -7.2f, 7.2f), myDist > 1.5f,
                    FaceTo(p, BallPosition.X, BallPosition.Z), false);
                return;
            }

            int side = AttackSide(Offense);
            float rimX = side * RimX;
            // The team in possession spreads: the Guard back to 5.5 m, the others to 3.5 m in
            // front of the rim on opposite sides.
            if (p.Team == Offense)
            {
                float tx = p.Def.Role == Dunk98Role.Guard ? side * 5.5f : rimX - side * 3.5f;
                float tz = p.Def.Role == Dunk98Role.Guard ? 0f : p.Slot == 1 ? -3.5f : 3.5f;
                SetCourtTarget(p, tx, tz, false, FaceTo(p, BallPosition.X, BallPosition.Z), false);
                return;
            }
            if (outlet)
            {
                float ox = rimX - side * ReboundOutletX;
                float oz = p.BodyZ >= 0f ? ReboundOutletZ : -ReboundOutletZ;
                if (Dunk98SimMath.Dist(ox, oz, bx, bz) < ReboundSpacing)
                {
                    oz = -oz;
                }
                SetCourtTarget(p, ox, oz, true, FaceTo(p, BallPosition.X, BallPosition.Z), false);
                return;
            }

            Dunk98SimPlayer rival = null;
            float rivalDist = BoxOutRange;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer o = Players[Offense * 3 + i];
                float d = Dunk98SimMath.Dist(o.BodyX, o.BodyZ, bx, bz);
                if (d < rivalDist)
                {
                    rival = o;
                    rivalDist = d;
                }
            }
            if (rival != null)
            {
                // Steps from the nearest attacker toward the ball by at most BoxOutStep, or by
                // half the gap when that is shorter, to seal them off.
                float step = Math.Min(BoxOutStep, rivalDist * 0.5f) / (rivalDist + 1e-4f);
                float tx = rival.BodyX + (bx - rival.BodyX) * step;
                float tz = rival.BodyZ + (bz - rival.BodyZ) * step;
                SetCourtTarget(p, tx, tz, Dunk98SimMath.Dist(p.BodyX, p.BodyZ, tx, tz) > 1.5f, FaceTo(p, BallPosition.X, BallPosition.Z), false);
                return;
            }

            Dunk98SimPlayer man = Players[p.Man];
            float mx = man.BodyX - rimX;
            float mz = man.BodyZ;
            float len = (float)Math.Sqrt(mx * mx + mz * mz) + 1e-4f;
            // With no rival close, the defender stays between their man and the rim, at most 5 m
            // out if the man is the safety and otherwise at most 3 m.
            float stay = IsSafety(man, rimX) ? Math.Min(len, 5f) : Math.Min(len, 3f);
            SetCourtTarget(p, rimX + mx / len * stay, mz / len * stay, false, FaceTo(p, BallPosition.X, BallPosition.Z), false);
        }

        // ---- human control ---------------------------------------------------

        private void ApplyHuman(int team, float dt)
        {
            // Handles the human team's controlled player. Movement sets the gait directly. Press
            // edges trigger pass, shoot, switch, steal or jump, and releasing the shoot button
            // times a jump shot.
            Dunk98Input input = inputs[team];
            Dunk98Input previous = previousInputs[team];
            bool live = Phase == Dunk98MatchPhase.Live;
            // Control jumps to any teammate who gets the ball. If control is unset or points at
            // the other team, the player nearest the ball takes it.
            if (BallState == Dunk98BallState.Held && Players[BallHolder].Team == team)
            {
                controlled = BallHolder;
            }
            if (controlled < 0 || Players[controlled].Team != team)
            {
                controlled = NearestToBall(team, -1);
            }
            Dunk98SimPlayer c = Players[controlled];
            // Outside live play, held shoot buttons are cleared and movement is left to the AI.
            if (!live)
            {
                for (int i = 0; i < 3; i++)
                {
                    Players[team * 3 + i].ShootHeld = false;
                }
                return;
            }

            // Letting go of the shoot button times the release.
            if (c.ShootHeld && !input.Shoot)
            {
                c.ShootHeld = false;
                c.ShootReleaseAt = c.InAction ? c.MotionTime : -1f;
                if (BallState == Dunk98BallState.Flight && flightShooter == c.Index && FlightKind == Dunk98FlightKind.Shot && !flightDecided)
                {
                    DecideShot(TimingQuality(c.MotionTime));
                }
            }
            // Catches and gathers are left to React and Gather. HumanDriven stays false, so the AI
            // still steers this player to the catch point.
            if (c.PendingCatch || c.Gathering)
            {
                return;
            }

            c.HumanDriven = true;
            float mx = input.MoveX;
            float mz = input.MoveZ;
            float len = (float)Math.Sqrt(mx * mx + mz * mz);
            bool hasBall = BallState == Dunk98BallState.Held && BallHolder == c.Index;
            // Stick deflection under 0.2 counts as idle. Turbo turns a jog into a run.
            if (len > 0.2f)
            {
                c.Gait = input.Turbo ? Dunk98Gait.Run : Dunk98Gait.Jog;
                c.DirX = mx / len;
                c.DirZ = mz / len;
            }
            else
            {
                c.Gait = Dunk98Gait.Idle;
            }
            float rimX = AttackSide(team) * RimX;
            c.FaceYaw = hasBall ? FaceTo(c, rimX, 0f) : FaceTo(c, BallPosition.X, BallPosition.Z);
            // While the human team's own pass or inbound is in the air, other buttons do nothing.
            bool ownBall = hasBall || (BallState == Dunk98BallState.Flight && LastTouchTeam == team && FlightKind != Dunk98FlightKind.Shot);

            if (hasBall)
            {
                if (input.Pass && !previous.Pass)
                {
                    int receiver = PickReceiver(c, mx, mz, len);
                    if (receiver >= 0)
                    {
                        TryPass(c, receiver);
                        return;
                    }
                }
                else if (input.Shoot && !previous.Shoot)
                {
                    float rimDist = Dunk98SimMath.Dist(c.BodyX, c.BodyZ, rimX, 0f);
                    // Counts as toward the rim when the stick points within 60 degrees of the rim
                    // direction (cosine above 0.5).
                    bool towardRim = len > 0.2f && mx * (rimX - c.BodyX) + mz * -c.BodyZ > 0.5f * len * rimDist;
                    bool dunk = input.Turbo && c.Def.Dunk >= 70 && RimClear(c);
                    // A finish is only tried when the stick points toward the rim from 2.3 to 5.2
                    // m out. If it cannot be planned, a jump shot is taken instead.
                    if (!towardRim || rimDist <= 2.3f || rimDist >= 5.2f || !TryFinish(c, dunk, 3f))
                    {
                        TryJumpShot(c, true);
                    }
                }
                return;
            }
            if (ownBall)
            {
                return;
            }

            if (input.Switch && !previous.Switch)
            {
                // Switch moves control to the player nearest the ball, or the next nearest when
                // that player already has control.
                int next = NearestToBall(team, -1);
                if (next == controlled)
                {
                    next = NearestToBall(team, controlled);
                }
                c.HumanDriven = false;
                controlled = next;
                return;
            }
            float face = FaceTo(c, BallPosition.X, BallPosition.Z);
            if (input.Steal && !previous.Steal)
            {
                TrySteal(c, face);
                return;
            }
            if (input.Jump && !previous.Jump)
            {
                // Jump tries for a rebound when the ball is loose above 1.6 m, and otherwise
                // contests facing the ball.
                if (BallState == Dunk98BallState.Loose && BallPosition.Y > 1.6f)
                {
                    TryRebound(c);
                    return;
                }
                TryContest(c, face);
            }
        }

        /// <summary>The teammate best lined up with the stick; the nearest when the stick is idle.</summary>
        private int PickReceiver(Dunk98SimPlayer carrier, float moveX, float moveZ, float length)
        {
            // With the stick held, each teammate is scored by the cosine between the stick and the
            // direction to them. With the stick idle, the nearest teammate wins. Returns -1 only
            // if the carrier has no teammates.
            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer m = Players[carrier.Team * 3 + i];
                if (m == carrier)
                {
                    continue;
                }
                float dx = m.BodyX - carrier.BodyX;
                float dz = m.BodyZ - carrier.BodyZ;
                float dist = (float)Math.Sqrt(dx * dx + dz * dz) + 1e-4f;
                float score = length > 0.2f ? (dx * moveX + dz * moveZ) / (dist * length) : -dist;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = m.Index;
                }
            }
            return best;
        }

        // ---- phases --------------------------------------------------------

        private void StartPeriod()
        {
            // Every period opens with a throw-in from behind the home team's own baseline, after
            // PreTipSeconds.
            Phase = Dunk98MatchPhase.PreTip;
            phaseTimer = 0f;
            buzzerPending = false;
            periodOver = false;
            pendingStealer = -1;
            pendingLostPass = -1;
            reboundPending = false;

            // Team 0 throws in to open periods 1 and 3 and team 1 periods 2 and 4. Overtimes
            // alternate starting with team 0, so period 5 gives team 0 and period 6 team 1.
            int home = Period <= 4 ? (Period == 1 || Period == 3 ? 0 : 1) : ((Period - 5) % 2 == 0 ? 0 : 1);
            Offense = home;
            int homeSide = AttackSide(home);

            // All transient action state is cleared and stamina refilled, so nothing carries over
            // the break.
            for (int i = 0; i < Players.Length; i++)
            {
                Players[i].ResetTransient();
                Players[i].Stamina = 1f;
            }

            inboundTeam = home;
            inboundAfterScore = true;
            inboundReleased = false;
            inboundX = -homeSide * 14.45f;
            inboundZ = 2.2f;

            // The first two home players are placed in their own half and slot 2 takes the ball
            // out. The away team sets up around midcourt facing the other way.
            Place(home * 3, -homeSide * 10.6f, -1.6f, homeSide);
            Place(home * 3 + 1, -homeSide * 5.5f, -4.5f, homeSide);
            Place(home * 3 + 2, -homeSide * 4f, 3.6f, homeSide);
            int away = 1 - home;
            Place(away * 3, -homeSide * 2f, -0.8f, -homeSide);
            Place(away * 3 + 1, homeSide * 2.5f, -4.2f, -homeSide);
            Place(away * 3 + 2, homeSide * 7.5f, 1.8f, -homeSide);

            inbounder = home * 3 + 2;
            Dunk98SimPlayer ib = Players[inbounder];
            ib.X = inboundX;
            ib.Z = inboundZ;
            ib.Yaw = homeSide > 0 ? 90f : -90f;
            Players[home * 3 + 2].BodyX = ib.X;
            Players[home * 3 + 2].BodyZ = ib.Z;
            // GiveBall here leaves the shot clock stopped because the phase is PreTip. The lines
            // after it reset the clock to 24.
            GiveBall(inbounder, false);
            ShotClock = 24f;
            ShotClockRunning = false;
            SetControlledDefault();
        }

        private void Place(int index, float x, float z, int faceSide)
        {
            Dunk98SimPlayer p = Players[index];
            p.X = x;
            p.Z = z;
            p.BodyX = x;
            p.BodyZ = z;
            p.Yaw = faceSide > 0 ? 90f : -90f;
            p.FaceYaw = p.Yaw;
            p.Motion = Dunk98Motion.Stand;
            p.MotionTime = 0f;
        }

        /// <summary>
        /// Ends the current period once. A holder loses the ball, the ball goes dead, and all
        /// pending catches, gathers and contests are cleared.
        /// </summary>
        private void EndPeriod()
        {
            if (periodOver)
            {
                return;
            }
            periodOver = true;
            buzzerPending = false;
            ShotClockRunning = false;
            Emit(Dunk98SimEventType.PeriodEnd, -1, -1, Period, BallPosition);
            if (BallState == Dunk98BallState.Held)
            {
                Players[BallHolder].Dribbling = false;
                BallVelocity = new Dunk98Vec3(0f, 0f, 0f);
            }
            BallState = Dunk98BallState.Dead;
            BallHolder = -1;
            FlightKind = Dunk98FlightKind.None;
            interceptor = -1;
            reboundPending = false;
            pendingStealer = -1;
            pendingLostPass = -1;
            for (int i = 0; i < Players.Length; i++)
            {
                Dunk98SimPlayer p = Players[i];
                p.Gathering = false;
                p.PendingCatch = false;
                p.Driving = false;
                p.ContestAt = -1f;
                p.ShootHeld = false;
            }

            // The match ends only after regulation when the scores differ. A tie, or any earlier
            // period, goes to a break, and the break adds another period.
            if (Period >= Settings.Periods && Score[0] != Score[1])
            {
                Winner = Score[0] > Score[1] ? 0 : 1;
                Emit(Dunk98SimEventType.FinalBuzzer, Winner, -1, 0, BallPosition);
                Phase = Dunk98MatchPhase.Final;
                // The winners celebrate, the losers slump.
                for (int i = 0; i < Players.Length; i++)
                {
                    Dunk98SimPlayer p = Players[i];
                    // Players still in an action keep it; only free players celebrate or slump.
                    if (!p.InAction)
                    {
                        StartAction(p, p.Team == Winner ? Dunk98Motion.Celebrate : Dunk98Motion.Dejected, p.Yaw);
                    }
                }
            }
            else
            {
                Phase = Dunk98MatchPhase.PeriodBreak;
                phaseTimer = 0f;
            }
        }

        private void UpdateRules(float dt)
        {
            // The clock may run out while the ball is dead.
            if ((Phase == Dunk98MatchPhase.DeadBall || Phase == Dunk98MatchPhase.Inbound) && GameClock <= 0f)
            {
                EndPeriod();
                return;
            }

            switch (Phase)
            {
                case Dunk98MatchPhase.PreTip:
                    if (phaseTimer >= PreTipSeconds)
                    {
                        Phase = Dunk98MatchPhase.Inbound;
                        phaseTimer = 0f;
                    }
                    break;

                case Dunk98MatchPhase.PeriodBreak:
                    if (phaseTimer >= PeriodBreakSeconds)
                    {
                        Period++;
                        // Overtime periods get OvertimeSeconds rather than a full quarter.
                        GameClock = Period <= Settings.Periods ? Settings.QuarterSeconds : OvertimeSeconds;
                        StartPeriod();
                    }
                    break;

                case Dunk98MatchPhase.DeadBall:
                    UpdateDeadBall();
                    break;

                case Dunk98MatchPhase.Inbound:
                    UpdateInbound();
                    break;

                case Dunk98MatchPhase.Live:
                    UpdateLive(dt);
                    break;
            }
        }

        /// <summary>
        /// Runs only in Live play. It ticks the game clock and shot clock, watches loose balls, and
        /// calls a holder out of bounds.
        /// </summary>
        private void UpdateLive(float dt)
        {
            if (!buzzerPending)
            {
                GameClock -= dt;
                if (GameClock <= 0f)
                {
                    GameClock = 0f;
                    Emit(Dunk98SimEventType.Buzzer, -1, -1, 0, BallPosition);
                    bool airRule = BallState == Dunk98BallState.Flight && (FlightKind == Dunk98FlightKind.Shot || FlightKind == Dunk98FlightKind.Finish);
                    // A shot or finish in the air, or a made ball still dropping through, keeps
                    // the period open. The period ends once that ball is no longer flying as a
                    // shot.
                    if (airRule || (BallState == Dunk98BallState.Loose && throughNet))
                    {
                        buzzerPending = true; // a shot in the air still counts
                    }
                    else
                    {
                        EndPeriod();
                        return;
                    }
                }
            }
            else if (!(BallState == Dunk98BallState.Flight && (FlightKind == Dunk98FlightKind.Shot
                    || FlightKind == Dunk98FlightKind.Finish)))
            {
                EndPeriod();
                return;
            }

            // The shot clock. Stopped clocks neither count nor trip.
            if (ShotClockRunning && GameClock > ShotClock)
            {
                ShotClock -= dt;
                if (ShotClock <= 0f)
                {
                    ShotClock = 0f;
                    // A violation needs the offence to hold the ball or have a pass in the air,
                    // and no shot motion already under way.
                    bool offenseHasIt = (BallState == Dunk98BallState.Held && Players[BallHolder].Team == Offense)
                        || (BallState == Dunk98BallState.Flight && FlightKind == Dunk98FlightKind.Pass);
                    bool midShot = BallState == Dunk98BallState.Held
                        && Players[BallHolder].InAction && IsShotMotion(Players[BallHolder].Motion);
                    if (offenseHasIt && !midShot)
                    {
                        Emit(Dunk98SimEventType.ShotClockViolation, Offense, BallHolder, 0, BallPosition);
                        Turnover(Offense, BallPosition.X, BallPosition.Z);
                        return;
                    }
                }
            }

            // A loose ball nobody picks up is blown dead.
            if (BallState == Dunk98BallState.Loose && !throughNet)
            {
                // The timer is reset every step the ball is held, in flight or dropping through
                // the net.
                looseTimer += dt;
                if (looseTimer > LooseWatchdogSeconds)
                {
                    FireWatchdog(Dunk98WatchdogKind.LooseBall);
                    Whistle(1 - LastTouchTeam, BallPosition.X, BallPosition.Z, false);
                    return;
                }
            }
            else
            {
                looseTimer = 0f;
            }

            if (BallState == Dunk98BallState.Held)
            {
                Dunk98SimPlayer holder = Players[BallHolder];
                // Margin 0 means the holder's body centre itself must cross the line.
                if (OutOfCourt(holder.BodyX, holder.BodyZ, 0f))
                {
                    Emit(Dunk98SimEventType.OutOfBounds, holder.Team, holder.Index, 0, BallPosition);
                    Turnover(holder.Team, holder.BodyX, holder.BodyZ);
                }
            }
        }

        /// <summary>
        /// A negative margin shrinks the court, so callers use it to require a spot comfortably
        /// inside the lines.
        /// </summary>
        private static bool OutOfCourt(float x, float z, float margin)
        {
            return x > CourtHalfLength + margin || x < -CourtHalfLength - margin || z > CourtHalfWidth + margin || z < -CourtHalfWidth - margin;
        }

        /// <summary>
        /// Counts the turnover against the team and gives the other team a throw-in near x, z.
        /// </summary>
        private void Turnover(int team, float x, float z)
        {
            Stats[team].Turnovers++;
            Emit(Dunk98SimEventType.Turnover, team, BallHolder, 0, BallPosition);
            Whistle(1 - team, x, z, false);
        }

        // ---- whistle & inbound ---------------------------------------------

        private void Whistle(int team, float x, float z, bool afterScore)
        {
            // A basket scored does not emit a whistle event.
            if (!afterScore)
            {
                Emit(Dunk98SimEventType.Whistle, team, -1, 0, BallPosition);
            }
            Phase = Dunk98MatchPhase.DeadBall;
            phaseTimer = 0f;
            ShotClockRunning = false;
            inboundTeam = team;
            inboundAfterScore = afterScore;
            inboundReleased = false;

            if (BallState == Dunk98BallState.Held)
            {
                Players[BallHolder].Dribbling = false;
                BallVelocity = new Dunk98Vec3(0f, 0f, 0f);
            }
            else if (!afterScore)
            {
                // Blown dead in the air: the ball dies where it is.
                BallVelocity = new Dunk98Vec3(BallVelocity.X * 0.2f, Math.Min(BallVelocity.Y, 0f), BallVelocity.Z * 0.2f);
            }

            BallState = Dunk98BallState.Dead;
            BallHolder = -1;
            FlightKind = Dunk98FlightKind.None;
            interceptor = -1;
            pendingStealer = -1;
            pendingLostPass = -1;
            for (int i = 0; i < Players.Length; i++)
            {
                Players[i].PendingCatch = false;
                Players[i].Gathering = false;
                Players[i].Driving = false;
                Players[i].ContestAt = -1f;
            }

            if (afterScore)
            {
                // Scored-on team throws in from behind the baseline it defends.
                int defSide = -AttackSide(team);
                inboundX = defSide * 14.45f;
                inboundZ = z >= 0f ? 2.2f : -2.2f;
            }
            else if (Math.Abs(x) > CourtHalfLength - 0.5f && Math.Abs(z) < 7f)
            {
                // Out of bounds beyond a baseline: throw-in on the base line near where it left.
                inboundX = (x > 0f ? 1f : -1f) * 14.45f;
                float lz = Dunk98SimMath.Clamp(Math.Abs(z), 2.2f, 5.5f);
                inboundZ = z >= 0f ? lz : -lz;
            }
            else
            {
                // Sideline throw-in.
                inboundX = Dunk98SimMath.Clamp(x, -CourtHalfLength + 2f, CourtHalfLength - 2f);
                inboundZ = (z >= 0f ? 1f : -1f) * (CourtHalfWidth + 0.45f);
            }

            // The nearest teammate walks up with it.
            float best = float.MaxValue;
            inbounder = team * 3;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer p = Players[team * 3 + i];
                // After a score, slot 0 is treated as 3 m farther away, so another teammate
                // usually takes the ball out.
                float d = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, BallPosition.X, BallPosition.Z) + (afterScore && i == 0 ? 3f : 0f);
                if (d < best)
                {
                    best = d;
                    inbounder = p.Index;
                }
            }
        }

        /// <summary>
        /// In DeadBall, the inbounder first picks up the ball once it is low and the wait has
        /// passed, then carries it to the spot. Arriving starts the Inbound phase.
        /// </summary>
        private void UpdateDeadBall()
        {
            Dunk98SimPlayer ib = Players[inbounder];
            if (BallState == Dunk98BallState.Held && BallHolder == inbounder)
            {
                // The 0.12 m arrival test pairs with the precise target from DecideDead. The
                // anchor is then snapped exactly onto the spot.
                if (Dunk98SimMath.Dist(ib.X, ib.Z, inboundX, inboundZ) < 0.12f && !ib.InAction)
                {
                    ib.X = inboundX;
                    ib.Z = inboundZ;
                    Phase = Dunk98MatchPhase.Inbound;
                    phaseTimer = 0f;
                }
            }
            else if (phaseTimer > (inboundAfterScore ? ScoreDeadSeconds : WhistleDeadSeconds)
                & !ib.InAction && BallPosition.Y < HoldFinishSeconds
                && Dunk98SimMath.Dist(ib.BodyX, ib.BodyZ, BallPosition.X, BallPosition.Z) < 0.6f)
            {
                BallState = Dunk98BallState.Held;
                BallHolder = inbounder;
                throughNet = false;
                ib.Dribbling = false;
                ib.HoldTime = 0f;
            }

            // After DeadWatchdogSeconds the inbounder and the ball are teleported to the spot and
            // the throw-in starts. This runs whether or not the walk has finished.
            if (phaseTimer > DeadWatchdogSeconds)
            {
                // Never let a dead-ball whistle stall the match indefinitely.
                FireWatchdog(Dunk98WatchdogKind.DeadBall);
                ib.InAction = false;
                ib.X = inboundX;
                ib.Z = inboundZ;
                ib.BodyX = ib.X;
                ib.BodyZ = ib.Z;
                BallState = Dunk98BallState.Held;
                BallHolder = inbounder;
                throughNet = false;
                Phase = Dunk98MatchPhase.Inbound;
                phaseTimer = 0f;
            }
        }

        /// <summary>
        /// Counts down the throw-in. After 0.45 s the inbounder passes to the best teammate, and
        /// with no throw by 5 s the ball goes to the other team.
        /// </summary>
        private void UpdateInbound()
        {
            if (inboundReleased)
            {
                return;
            }
            Dunk98SimPlayer ib = Players[inbounder];
            if (phaseTimer > InboundViolationSeconds && !ib.InAction)
            {
                Turnover(ib.Team, inboundX, inboundZ);
                return;
            }
            if (ib.InAction || phaseTimer < 0.45f)
            {
                return;
            }

            // Look for the most open teammate within reach.
            int best = -1;
            float bestScore = -1f;
            for (int i = 0; i < 3; i++)
            {
                int idx = ib.Team * 3 + i;
                if (idx == inbounder)
                {
                    continue;
                }
                Dunk98SimPlayer m = Players[idx];
                float d = Dunk98SimMath.Dist(ib.X, ib.Z, m.BodyX, m.BodyZ);
                // Receivers must be within 10 m and at least 0.4 m inside the court.
                if (d > 10f || OutOfCourt(m.BodyX, m.BodyZ, -0.4f))
                {
                    continue;
                }
                // Score is openness less 0.05 per metre of distance. For example, 2.5 m of space
                // at 6 m away scores 2.2.
                float v = Openness(m) - d * 0.05f;
                if (v > bestScore)
                {
                    bestScore = v;
                    best = idx;
                }
            }
            // The throw goes out at once to anyone scoring above 1.5, or to the best available
            // after 1.4 s. ReleasePass then reads ActionTarget at the Release event.
            if (best >= 0 && (bestScore > 1.5f || phaseTimer > 1.4f))
            {
                StartAction(ib, Dunk98Motion.Inbound, Dunk98SimMath.YawOf(Players[best].BodyX - ib.X, Players[best].BodyZ - ib.Z));
                ib.ActionTarget = best;
            }
        }

        // ---- ball state changes ---------------------------------------------

        private void GiveBall(int index, bool countRebound)
        {
            Dunk98SimPlayer p = Players[index];
            bool newPossession = p.Team != Offense;
            BallState = Dunk98BallState.Held;
            BallHolder = index;
            FlightKind = Dunk98FlightKind.None;
            interceptor = -1;
            throughNet = false;
            LastTouchTeam = p.Team;
            p.Dribbling = false;
            p.HoldTime = 0f;
            p.PendingCatch = false;
            p.Driving = false;

            if (pendingLostPass >= 0)
            {
                // A lost pass is a turnover only if the other team recovers it.
                if (p.Team != pendingLostPass)
                {
                    Stats[pendingLostPass].Turnovers++;
                    Emit(Dunk98SimEventType.Turnover, pendingLostPass, -1, 0, BallPosition);
                }
                pendingLostPass = -1;
            }
            if (pendingStealer >= 0)
            {
                int stealer = Players[pendingStealer].Team;
                // A knocked-away ball counts as a steal only when the stealing team gathers it.
                // Either way the pending steal is cleared.
                if (p.Team == stealer)
                {
                    Stats[stealer].Steals++;
                    Stats[1 - stealer].Turnovers++;
                    Emit(Dunk98SimEventType.Steal, stealer, pendingStealer, 0, BallPosition);
                    Emit(Dunk98SimEventType.Turnover, 1 - stealer, pendingStealVictim, 0, BallPosition);
                }
                pendingStealer = -1;
            }
            // Only gathers of a loose ball (rebound grabs and pickups) count as rebounds. After a
            // shot or block, a catch or a steal clears reboundPending without counting it.
            if (countRebound && reboundPending)
            {
                Stats[p.Team].Rebounds++;
                if (p.Team == lastShotTeam)
                {
                    Stats[p.Team].OffensiveRebounds++;
                }
                Emit(Dunk98SimEventType.Rebound, p.Team, index, 0, BallPosition);
            }
            reboundPending = false;

            // The clock resets to 24 on a change of possession, or when it was stopped (as after a
            // rim touch). It keeps running when the same team regathers a live ball.
            if (newPossession || !ShotClockRunning)
            {
                ShotClock = 24f;
            }
            // Outside Live play the clock stays stopped. The throw-in and PreTip paths start it
            // later.
            ShotClockRunning = Phase == Dunk98MatchPhase.Live;
            Offense = p.Team;

            // Pending catches are cleared for everyone, which also cancels a pending interception
            // catch once the ball is held.
            for (int i = 0; i < Players.Length; i++)
            {
                Players[i].PendingCatch = false;
                Players[i].Driving = false;
                Players[i].CutUntil = -1f;
            }
            if (p.Team == Settings.HumanTeam)
            {
                controlled = index;
            }
        }

        /// <summary>
        /// With no human team, control is -1 and ApplyHuman is never called.
        /// </summary>
        private void SetControlledDefault()
        {
            if (Settings.HumanTeam < 0)
            {
                controlled = -1;
                return;
            }
            controlled = BallState == Dunk98BallState.Held && Players[BallHolder].Team == Settings.HumanTeam
                ? BallHolder
                : NearestToBall(Settings.HumanTeam, -1);
        }

        /// <summary>
        /// Starts from the team's slot 0, so a team whose every player is excluded returns that
        /// slot.
        /// </summary>
        private int NearestToBall(int team, int exclude)
        {
            int best = team * 3;
            float bestD = float.MaxValue;
            for (int slot = 0; slot < 3; slot++)
            {
                int idx = team * 3 + slot;
                if (idx == exclude)
                {
                    continue;
                }
                float d = Dunk98SimMath.Dist(Players[idx].BodyX, Players[idx].BodyZ, BallPosition.X, BallPosition.Z);
                if (d < bestD)
                {
                    bestD = d;
                    best = idx;
                }
            }
            return best;
        }

        /// <summary>The distance to the nearest defender, in metres.</summary>
        internal float Openness(Dunk98SimPlayer p)
        {
            // Measured from body positions, so a player in a moving action is judged where they
            // appear to be.
            float best = float.MaxValue;
            int enemy = 1 - p.Team;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[enemy * 3 + i];
                float dist = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, d.BodyX, d.BodyZ);
                if (dist < best)
                {
                    best = dist;
                }
            }
            return best;
        }

        // ---- motion --------------------------------------------------------

        private static bool IsShotMotion(Dunk98Motion m) { return m == Dunk98Motion.JumpShot || m == Dunk98Motion.Layup || m == Dunk98Motion.Dunk; }

        /// <summary>
        /// Playback speed for a locomotion motion from the timing table. Locomote and Gather
        /// multiply it by the player's scale.
        /// </summary>
        private float Speed(Dunk98Motion m)
        {
            return Timings.Speed[(int)m];
        }

        /// <summary>
        /// Locks the player into a one-shot motion. Locomotion stops and the facing snaps to yaw.
        /// UpdatePlayer then advances MotionTime and fires the motion's events until EndAction.
        /// </summary>
        private void StartAction(Dunk98SimPlayer p, Dunk98Motion motion, float yaw)
        {
            p.InAction = true;
            p.Motion = motion;
            p.MotionTime = 0f;
            p.Yaw = Dunk98SimMath.Wrap(yaw);
            p.Mirror = false;
            p.Gathering = false;
            p.Gait = Dunk98Gait.Idle;
            p.GaitSpeed = 0f;
            p.VelX = 0f;
            p.VelZ = 0f;
            p.Moving = false;
        }

        /// <summary>The earliest time an action may be cut short; zero means it always plays out.</summary>
        private float CancelTime(Dunk98Motion m)
        {
            // A nonzero result lets an AI player who wants to move, or a human pushing the stick,
            // leave the action early, but never before its key event has resolved.
            switch (m)
            {
                case Dunk98Motion.JumpShot:
                case Dunk98Motion.Layup:
                case Dunk98Motion.Dunk:
                case Dunk98Motion.Contest:
                case Dunk98Motion.Rebound:
                    return Timings.EventTime(m, Dunk98ActionEvent.Land) + 0.1f;
                case Dunk98Motion.Pass:
                case Dunk98Motion.Inbound:
                    return Timings.EventTime(m, Dunk98ActionEvent.Release) + 0.2f;
                case Dunk98Motion.Catch:
                    return Timings.EventTime(m, Dunk98ActionEvent.Hit) + 0.15f;
                case Dunk98Motion.Steal:
                    return Timings.EventTime(m, Dunk98ActionEvent.Hit) + 0.25f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Advances one player. While in an action, the body follows the action's root travel from
        /// the fixed anchor. Otherwise the player walks by Locomote, and the body sits on the
        /// anchor.
        /// </summary>
        private void UpdatePlayer(Dunk98SimPlayer p, float dt)
        {
            if (p.StealCooldown > 0f)
            {
                p.StealCooldown -= dt;
            }
            if (p.ContestCooldown > 0f)
            {
                p.ContestCooldown -= dt;
            }

            if (p.InAction)
            {
                // Events are fired for the time span crossed this step, before the end and cancel
                // checks, so the final event of an action still fires when the action ends this
                // step.
                float before = p.MotionTime;
                p.MotionTime += dt;
                ActionEvents(p, before, p.MotionTime);

                // A human wants out when the stick is moved. An AI wants out when a catch is
                // pending or its target is more than 0.55 m away.
                bool wantsOut = p.HumanDriven
                    ? p.Gait != Dunk98Gait.Idle
                    : (p.PendingCatch || (p.HasTarget && Dunk98SimMath.Dist(p.BodyX, p.BodyZ, p.TargetX, p.TargetZ) > 0.55f));
                float cancel = CancelTime(p.Motion);
                float dur = Timings.Duration[(int)p.Motion];
                // ActionEvents may already have ended the action, as a pickup during a catch or
                // steal does, so InAction is checked again.
                if (p.InAction && (p.MotionTime >= dur || (wantsOut && cancel > 0f && p.MotionTime >= cancel)))
                {
                    EndAction(p);
                }
                else if (p.InAction)
                {
                    // Travel is the action's root motion along the yaw at this time. The anchor X,
                    // Z stays where the action started until EndAction folds it in.
                    float travel = Timings.TravelAt(p.Motion, p.MotionTime) * p.Scale;
                    p.BodyX = p.X + Dunk98SimMath.FwdX(p.Yaw) * travel;
                    p.BodyZ = p.Z + Dunk98SimMath.FwdZ(p.Yaw) * travel;
                    return;
                }
            }
            Locomote(p, dt);
            p.BodyX = p.X;
            p.BodyZ = p.Z;
        }

        /// <summary>
        /// Moves the anchor to where the body ended up, clamped to the arena, and returns the
        /// player to an idle motion that fits the current ball state.
        /// </summary>
        private void EndAction(Dunk98SimPlayer p)
        {
            // Fold the action's travel into the anchor.
            float travel = Timings.TravelAt(p.Motion, p.MotionTime) * p.Scale;
            p.X = Dunk98SimMath.Clamp(p.X + Dunk98SimMath.FwdX(p.Yaw) * travel, -ArenaHalfLength, ArenaHalfLength);
            p.Z = Dunk98SimMath.Clamp(p.Z + Dunk98SimMath.FwdZ(p.Yaw) * travel, -ArenaHalfWidth, ArenaHalfWidth);
            p.BodyX = p.X;
            p.BodyZ = p.Z;
            p.InAction = false;
            p.ShootHeld = false;
            p.MotionTime = 0f;
            p.Motion = IdleMotion(p);
            p.FaceYaw = p.Yaw;
        }

        /// <summary>
        /// Holders stand dribbling or holding, the live defence crouches, and everyone else stands.
        /// </summary>
        private Dunk98Motion IdleMotion(Dunk98SimPlayer p)
        {
            if (BallState == Dunk98BallState.Held && BallHolder == p.Index)
            {
                return p.Dribbling ? Dunk98Motion.StandDribble : Dunk98Motion.StandBall;
            }
            if (Phase == Dunk98MatchPhase.Live && p.Team != Offense)
            {
                return Dunk98Motion.Defense;
            }
            return Dunk98Motion.Stand;
        }

        /// <summary>
        /// Free movement: a gathering player follows the gather path, an AI player steers toward
        /// its target, and then the gait sets the motion, speed and turn for this step. Stamina is
        /// also drained or restored here.
        /// </summary>
        private void Locomote(Dunk98SimPlayer p, float dt)
        {
            bool holder = BallState == Dunk98BallState.Held && BallHolder == p.Index;
            if (p.Gathering)
            {
                Gather(p, dt);
                return;
            }

            if (!p.HumanDriven)
            {
                ApplySteer(p);
            }

            Dunk98Gait gait = p.Gait;
            // Running falls back to a jog while the player is exhausted or out of stamina.
            if (gait == Dunk98Gait.Run && (p.Exhausted || p.Stamina <= 0f))
            {
                gait = Dunk98Gait.Jog;
            }
            if (gait == Dunk98Gait.Shuffle && holder)
            {
                gait = Dunk98Gait.Jog; // a dribbler sidesteps by running
            }

            Dunk98Motion want;
            float speed = 0f;
            float mx = 0f;
            float mz = 0f;
            bool mirror = false;
            switch (gait)
            {
                case Dunk98Gait.Run:
                case Dunk98Gait.Jog:
                {
                    bool run = gait == Dunk98Gait.Run;
                    want = holder
                        ? (run ? Dunk98Motion.DribbleRun : Dunk98Motion.JogDribble)
                        : (run ? Dunk98Motion.Run : Dunk98Motion.Jog);
                    float want_yaw = Dunk98SimMath.YawOf(p.DirX, p.DirZ);
                    p.Yaw = Dunk98SimMath.TurnTowards(p.Yaw, want_yaw, TurnRate * dt);
                    speed = Speed(want) * p.Scale;
                    mx = p.DirX;
                    mz = p.DirZ;
                    // A carrier on the move dribbles.
                    if (holder) { p.Dribbling = true; }
                    break;
                }
                case Dunk98Gait.Shuffle:
                    // Sidestep with whichever shoulder keeps the player closest to his facing.
                    want = Dunk98Motion.Shuffle;
                    float yaw = Dunk98SimMath.YawOf(p.DirX, p.DirZ);
                    float leftYaw = Dunk98SimMath.Wrap(yaw - 90f);
                    float rightYaw = Dunk98SimMath.Wrap(yaw + 90f);
                    // The shuffle faces 90 degrees from the travel direction, choosing the side
                    // closer to the desired facing. Mirror records which side, and a mirror change
                    // restarts the motion.
                    mirror = Math.Abs(Dunk98SimMath.DeltaAngle(p.FaceYaw, rightYaw)) < Math.Abs(Dunk98SimMath.DeltaAngle(p.FaceYaw, leftYaw));
                    p.Yaw = Dunk98SimMath.TurnTowards(p.Yaw, mirror ? rightYaw : leftYaw, TurnRate * dt);
                    speed = Speed(want) * p.Scale;
                    mx = p.DirX;
                    mz = p.DirZ;
                    break;
                default:
                    want = IdleMotion(p);
                    p.Yaw = Dunk98SimMath.TurnTowards(p.Yaw, p.FaceYaw, StandTurnRate * dt);
                    break;
            }

            float maxStep = speed * dt;
            // AI steps are shortened so they land exactly on the target instead of overshooting
            // it.
            if (p.HasTarget && !p.HumanDriven && speed > 0f)
            {
                float toGo = Dunk98SimMath.Dist(p.X, p.Z, p.TargetX, p.TargetZ);
                if (toGo < maxStep)
                {
                    maxStep = toGo;
                }
            }
            float nx = Dunk98SimMath.Clamp(p.X + mx * maxStep, -ArenaHalfLength, ArenaHalfLength);
            float nz = Dunk98SimMath.Clamp(p.Z + mz * maxStep, -ArenaHalfWidth, ArenaHalfWidth);
            // Velocity is the real step taken after clamping, so a player pressed against the
            // arena edge reports no motion into it. Pass leading and the set-defender check read
            // this value.
            p.VelX = (nx - p.X) / dt;
            p.VelZ = (nz - p.Z) / dt;
            p.X = nx;
            p.Z = nz;
            p.GaitSpeed = speed;

            // Switching motion or shuffle side restarts the motion clock. Otherwise it keeps
            // counting.
            if (want != p.Motion || mirror != p.Mirror)
            {
                p.Motion = want;
                p.Mirror = mirror;
                p.MotionTime = 0f;
            }
            else
            {
                p.MotionTime += dt;
            }

            if (gait == Dunk98Gait.Run)
            {
                // Running drains 0.3 per second less 0.0015 per Speed point. For example, Speed 80
                // drains 0.18 per second and empties a full tank in about 5.6 s.
                p.Stamina -= dt * (0.3f - p.Def.Speed * 0.0015f);
                if (p.Stamina <= 0f)
                {
                    p.Stamina = 0f;
                    p.Exhausted = true;
                }
            }
            else
            {
                // Every other gait recovers 0.2 per second. An exhausted player may run again once
                // back to 0.3.
                p.Stamina = Math.Min(1f, p.Stamina + dt * 0.2f);
                if (p.Exhausted && p.Stamina >= 0.3f)
                {
                    p.Exhausted = false;
                }
            }
        }

        /// <summary>
        /// Turns the AI target into a gait and direction. Stop and start distances differ, so a
        /// player near the target does not twitch between moving and stopping.
        /// </summary>
        private void ApplySteer(Dunk98SimPlayer p)
        {
            if (!p.HasTarget)
            {
                p.Gait = Dunk98Gait.Idle;
                return;
            }
            float dx = p.TargetX - p.X;
            float dz = p.TargetZ - p.Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // A moving player stops within 0.12 m (0.03 m for precise targets). A standing player
            // only starts again beyond 0.55 m (0.06 m for precise targets).
            if (p.Moving ? dist < (p.TargetPrecise ? 0.03f : 0.12f) : dist < (p.TargetPrecise ? 0.06f : 0.55f))
            {
                p.Moving = false;
                p.Gait = Dunk98Gait.Idle;
                p.FaceYaw = p.TargetFace;
                return;
            }
            p.Moving = true;
            p.DirX = dx / dist;
            p.DirZ = dz / dist;
            p.FaceYaw = p.TargetFace;
            bool holder = BallState == Dunk98BallState.Held && BallHolder == p.Index;
            // Shuffling is for non-holders within 2.2 m of the spot. Farther away they turn and
            // run or jog.
            if (p.TargetShuffle && dist < 2.2f && !holder)
            {
                p.Gait = Dunk98Gait.Shuffle;
            }
            else
            {
                p.Gait = p.TargetRun ? Dunk98Gait.Run : Dunk98Gait.Jog;
            }
        }

        // ---- gathers, the constrained last steps -----------------------------

        private void Gather(Dunk98SimPlayer p, float dt)
        {
            p.GatherTime += dt;
            bool stillHolding = BallState == Dunk98BallState.Held && BallHolder == p.Index;
            if (!stillHolding || p.GatherTime > 1.4f || Phase != Dunk98MatchPhase.Live || buzzerPending)
            {
                p.Gathering = false;
                return;
            }

            Dunk98Motion run = (p.Gait == Dunk98Gait.Run && !p.Exhausted) ? Dunk98Motion.DribbleRun : Dunk98Motion.JogDribble;

            float speed = Speed(run) * p.Scale;
            float dx = p.GatherX - p.X;
            float dz = p.GatherZ - p.Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // A set defender in the path ends the gather and the drive, and blocks drive finishes
            // for DriveStopSeconds.
            if (SetDefenderInPath(p))
            {
                // A set defender stands in the way: the drive is stopped.
                p.Gathering = false;
                p.Driving = false;
                p.DriveStoppedUntil = Time + DriveStopSeconds;
                p.Gait = Dunk98Gait.Idle;
                return;
            }

            p.Yaw = Dunk98SimMath.TurnTowards(p.Yaw, p.GatherYaw, TurnRate * dt);
            // The player arrives once the remaining distance fits in one step. The anchor snaps
            // exactly onto the planned origin, which the finish geometry depends on.
            if (dist <= speed * dt + 1e-4f)
            {
                p.X = p.GatherX;
                p.Z = p.GatherZ;
                Dunk98Motion finish = p.GatherMotion;
                StartAction(p, finish, p.GatherYaw);
                p.ShotStartX = p.X;
                p.ShotStartZ = p.Z;
                if (finish == Dunk98Motion.Dunk)
                {
                    // The dunk event is emitted at take-off, before the make is decided at the
                    // Slam.
                    Emit(Dunk98SimEventType.Dunk, p.Team, p.Index, 2, BallPosition);
                }
                return;
            }
            p.X += dx / dist * speed * dt;
            p.Z += dz / dist * speed * dt;
            p.BodyX = p.X;
            p.BodyZ = p.Z;
            p.GaitSpeed = speed;
            p.Dribbling = true;
            if (run != p.Motion)
            {
                p.Motion = run;
                p.MotionTime = 0f;
                p.Mirror = false;
            }
            else
            {
                p.MotionTime += dt;
            }
        }

        /// <summary>
        /// Does a set defender stand just ahead of the gathering player, along his run to the finish?
        /// </summary>
        private bool SetDefenderInPath(Dunk98SimPlayer p)
        {
            // Tests against the planned finish direction rather than the current yaw. A defender
            // blocks when ahead by less than the combined body reach plus 0.2 m and within 60% of
            // that reach to either side.
            float fx = Dunk98SimMath.FwdX(p.GatherYaw);
            float fz = Dunk98SimMath.FwdZ(p.GatherYaw);
            int enemy = 1 - p.Team;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[enemy * 3 + i];
                if (d.InAction || d.Gathering)
                {
                    // Lunges and contests are reactions to the shot, not defence of the lane.
                    continue;
                }
                if (d.VelX * d.VelX + d.VelZ * d.VelZ > 4.84f)
                {
                    // A defender on the move is not set.
                    continue;
                }
                float dx = d.BodyX - p.BodyX;
                float dz = d.BodyZ - p.BodyZ;
                float depth = dx * fx + dz * fz;
                float lateral = Math.Abs(dx * fz - dz * fx);
                float reach = BodyRadius * (p.Scale + d.Scale);
                if (depth > 0f && depth < reach + 0.2f && lateral < reach * 0.6f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pushes every overlapping pair of bodies apart along the line between them, so no two
        /// stay closer than their combined radii. The inbounder is then pinned to the spot.
        /// </summary>
        private void Separate()
        {
            for (int i = 0; i < Players.Length; i++)
            {
                Dunk98SimPlayer a = Players[i];
                for (int j = i + 1; j < Players.Length; j++)
                {
                    Dunk98SimPlayer b = Players[j];
                    float dx = b.BodyX - a.BodyX;
                    float dz = b.BodyZ - a.BodyZ;
                    float minD = BodyRadius * (a.Scale + b.Scale);
                    float dist2 = dx * dx + dz * dz;
                    if (dist2 >= minD * minD)
                    {
                        continue;
                    }
                    float dist = (float)Math.Sqrt(dist2);
                    if (dist < 1e-4f)
                    {
                        // Coincident bodies get a fixed push direction, with team 0 pushed toward
                        // -X, so the result stays deterministic.
                        dx = i < 3 ? 1f : -1f;
                        dz = 0f;
                        dist = 1f;
                    }
                    // A player in an action holds his ground; a finisher in the air is not moved at all.
                    bool aLocked = a.InAction;
                    bool bLocked = b.InAction;
                    bool aCanopy = a.InAction && (a.Motion == Dunk98Motion.Layup || a.Motion == Dunk98Motion.Dunk);
                    bool bCanopy = b.InAction && (b.Motion == Dunk98Motion.Layup || b.Motion == Dunk98Motion.Dunk);
                    float overlap = minD - dist;
                    float aShare;
                    if (aCanopy || bCanopy)
                    {
                        // A layup or dunk in progress is not moved: the other player takes the
                        // whole overlap. Two finishers overlapping are both left in place.
                        aShare = aCanopy && bCanopy ? 0f : (bCanopy ? 1f : 0f);
                    }
                    else if (aLocked == bLocked)
                    {
                        // Two free or two locked players split the overlap evenly. A locked player
                        // against a free one leaves the free one to move.
                        aShare = 0.5f;
                    }
                    else
                    {
                        aShare = aLocked ? 0f : 1f;
                    }
                    float bShare = aCanopy && bCanopy ? 0f : 1f - aShare;
                    float aPush = overlap * aShare;
                    float bPush = overlap * bShare;
                    // A locked player is moved at most LockedPushPerStep per step, so an action's
                    // path is nudged, never thrown off.
                    if (aLocked)
                    {
                        aPush = Math.Min(aPush, LockedPushPerStep);
                    }
                    if (bLocked)
                    {
                        bPush = Math.Min(bPush, LockedPushPerStep);
                    }
                    MoveBody(a, -dx / dist * aPush, -dz / dist * aPush);
                    MoveBody(b, dx / dist * bPush, dz / dist * bPush);
                }
            }
            // The inbounder stands where he was told, behind his own baseline if need be.
            if (Phase == Dunk98MatchPhase.Inbound || Phase == Dunk98MatchPhase.PreTip)
            {
                if (inbounder >= 0 && !inboundReleased)
                {
                    Dunk98SimPlayer ib = Players[inbounder];
                    if (!ib.InAction)
                    {
                        ib.X = inboundX;
                        ib.Z = inboundZ;
                        ib.BodyX = ib.X;
                        ib.BodyZ = ib.Z;
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the anchor by the clamped amount and moves the body by the same amount, so a
        /// player in an action keeps their offset along the action's path.
        /// </summary>
        private static void MoveBody(Dunk98SimPlayer p, float dx, float dz)
        {
            if (dx == 0f && dz == 0f)
            {
                return;
            }
            float nx = Dunk98SimMath.Clamp(p.X + dx, -ArenaHalfLength, ArenaHalfLength);
            float nz = Dunk98SimMath.Clamp(p.Z + dz, -ArenaHalfWidth, ArenaHalfWidth);
            p.BodyX += nx - p.X;
            p.BodyZ += nz - p.Z;
            p.X = nx;
            p.Z = nz;
        }

        /// <summary>
        /// Fires the gameplay effect of each action event that the motion clock crossed this step:
        /// shot releases, dunk slams, pass releases, steal hits and rebound grabs.
        /// </summary>
        private void ActionEvents(Dunk98SimPlayer p, float from, float to)
        {
            switch (p.Motion)
            {
                case Dunk98Motion.JumpShot:
                    if (Crossed(p.Motion, Dunk98ActionEvent.Release, from, to))
                    {
                        ReleaseJumpShot(p);
                    }
                    // A human who still holds shoot when landing gets the timing quality of a
                    // release at landing, which is far from the apex.
                    if (Crossed(p.Motion, Dunk98ActionEvent.Land, from, to) && flightShooter == p.Index && !flightDecided)
                    {
                        p.ShootHeld = false;
                        DecideShot(TimingQuality(Timings.EventTime(Dunk98Motion.JumpShot, Dunk98ActionEvent.Land)));
                    }
                    break;

                case Dunk98Motion.Layup:
                    if (Crossed(p.Motion, Dunk98ActionEvent.Release, from, to))
                    {
                        ReleaseFinish(p, false);
                    }
                    break;

                case Dunk98Motion.Dunk:
                    if (Crossed(p.Motion, Dunk98ActionEvent.Slam, from, to))
                    {
                        ReleaseFinish(p, true);
                    }
                    break;

                case Dunk98Motion.Pass:
                case Dunk98Motion.Inbound:
                    if (Crossed(p.Motion, Dunk98ActionEvent.Release, from, to))
                    {
                        ReleasePass(p);
                    }
                    break;

                case Dunk98Motion.Steal:
                    if (Crossed(p.Motion, Dunk98ActionEvent.Hit, from, to))
                    {
                        ResolveSteal(p);
                    }
                    break;

                case Dunk98Motion.Rebound:
                    if (Crossed(p.Motion, Dunk98ActionEvent.Hit, from, to))
                    {
                        ResolveReboundGrab(p);
                    }
                    break;
            }
        }

        /// <summary>
        /// A negative event time means the motion has no such event. Otherwise the event fires
        /// once, on the step whose (from, to] span contains it.
        /// </summary>
        private bool Crossed(Dunk98Motion m, Dunk98ActionEvent e, float from, float to)
        {
            float t = Timings.EventTime(m, e);
            return t >= 0f && from < t && to >= t;
        }

        /// <summary>
        /// Ball position for a motion's key pose, from the fixed anchor rather than the moving
        /// body. Height comes from the offset alone, as the anchor sits on the floor.
        /// </summary>
        private Dunk98Vec3 ActionPoint(Dunk98SimPlayer p, Dunk98Motion m)
        {
            Dunk98Vec3 local = Dunk98SimMath.Rotate(Timings.BallOffset[(int)m] * p.Scale, p.Yaw);
            return new Dunk98Vec3(p.X + local.X, local.Y, p.Z + local.Z);
        }

        /// <summary>
        /// Ball position while carried, using timing offset entry 1 from the current body position.
        /// </summary>
        private Dunk98Vec3 CarryPoint(Dunk98SimPlayer p)
        {
            Dunk98Vec3 local = Dunk98SimMath.Rotate(Timings.BallOffset[1] * p.Scale, p.Yaw);
            return new Dunk98Vec3(p.BodyX + local.X, local.Y, p.BodyZ + local.Z);
        }

        // ---- shooting --------------------------------------------------------

        internal bool TryJumpShot(Dunk98SimPlayer p, bool human)
        {
            if (!CanAct(p) || BallHolder != p.Index || BallState != Dunk98BallState.Held || Phase != Dunk98MatchPhase.Live)
            {
                return false;
            }
            int side = AttackSide(p.Team);
            float yaw = Dunk98SimMath.YawOf(side * RimX - p.X, -p.Z);
            StartAction(p, Dunk98Motion.JumpShot, yaw);
            p.ShootHeld = human;
            p.ShootReleaseAt = -1f;
            p.ShotStartX = p.X;
            p.ShotStartZ = p.Z;
            return true;
        }

        /// <summary>
        /// Plans a dunk (falling back to a layup if the dunk cannot be planned) or a layup.
        /// Gathering toward the take-off point starts only if the run-up is no more than maxRunUp
        /// metres.
        /// </summary>
        internal bool TryFinish(Dunk98SimPlayer p, bool preferDunk, float maxRunUp)
        {
            if (!CanAct(p) || BallHolder != p.Index || BallState != Dunk98BallState.Held || Phase != Dunk98MatchPhase.Live)
            {
                return false;
            }
            Dunk98Motion want = preferDunk ? Dunk98Motion.Dunk : Dunk98Motion.Layup;
            Dunk98SimFinish plan = PlanFinish(want, p.Scale, AttackSide(p.Team), p.X, p.Z);
            if (!plan.Valid && preferDunk)
            {
                want = Dunk98Motion.Layup;
                plan = PlanFinish(want, p.Scale, AttackSide(p.Team), p.X, p.Z);
            }
            if (!plan.Valid || plan.RunUp > maxRunUp)
            {
                return false;
            }
            p.Gathering = true;
            p.GatherX = plan.OriginX;
            p.GatherZ = plan.OriginZ;
            p.GatherYaw = plan.Yaw;
            p.GatherTime = 0f;
            p.GatherMotion = want;
            p.Driving = false;
            return true;
        }

        internal bool CanAct(Dunk98SimPlayer p)
        {
            return !p.InAction && !p.Gathering;
        }

        /// <summary>Solve the take-off point of a finish.</summary>
        public Dunk98SimFinish PlanFinish(Dunk98Motion motion, float scale, int side, float x, float z)
        {
            var plan = new Dunk98SimFinish();
            Dunk98Vec3 ball = Timings.BallOffset[(int)motion] * scale;
            float targetX = side * RimX;
            float dx = targetX - x;
            float dz = 0f - z;
            float range = (float)Math.Sqrt(dx * dx + dz * dz);
            // Within 0.5 m of the rim centre there is no usable approach direction, and an invalid
            // default plan is returned.
            if (range < 0.5f)
            {
                return plan;
            }
            float faceYaw = Dunk98SimMath.YawOf(dx, dz);
            // Solve the yaw offset that puts the ball joint on the rim's line, along the run direction.
            float sinOff = Dunk98SimMath.Clamp(ball.X / range, -1f, 1f);
            float yawOff = (float)(Math.Asin(sinOff) * (180.0 / Math.PI));
            plan.Yaw = Dunk98SimMath.Wrap(faceYaw - yawOff);
            float fx = Dunk98SimMath.FwdX(plan.Yaw);
            float fz = Dunk98SimMath.FwdZ(plan.Yaw);
            Dunk98Vec3 local = Dunk98SimMath.Rotate(ball, plan.Yaw);
            // A dunk meets the rim itself; a layup aims 0.3 m short of it, lower.
            float targetDepth = targetX;
            float targetSide = 0f;
            float targetHeight = 3.25f;
            if (motion == Dunk98Motion.Layup)
            {
                targetDepth -= fx * 0.3f;
                targetSide -= fz * 0.3f;
                targetHeight = 3.02f;
            }
            // The origin is the target less the rotated ball offset, so starting the motion there
            // puts the ball on the target.
            plan.OriginX = targetDepth - local.X;
            plan.OriginZ = targetSide - local.Z;
            // How far the ball joint's height misses the target height; valid within 0.15 m.
            plan.HeightError = ball.Y - targetHeight;
            float dxOrigin = plan.OriginX - x;
            float dzOrigin = plan.OriginZ - z;
            // RunUp is the forward distance from the player to the origin along the finish
            // direction, and it must not be negative. SideOffset is the sideways miss, which must
            // stay within 0.6 m.
            plan.RunUp = dxOrigin * fx + dzOrigin * fz;
            plan.SideOffset = -(dxOrigin * fz - dzOrigin * fx);
            // Angle between the finish direction and the line toward the baseline. Within 60
            // degrees is allowed.
            plan.BaselineAngle = (float)(Math.Atan2(fz * side, fx * side) * (180.0 / Math.PI));
            // How far the body stays in front of the board face.
            float boardJoint = (plan.OriginX + fx * Timings.BodyDepth[(int)motion] * scale) * side;
            plan.BoardClearance = BoardX - boardJoint;
            plan.Valid = Math.Abs(plan.BaselineAngle) <= 60f && Math.Abs(plan.SideOffset) <= 0.6f
                && plan.RunUp >= 0f && Math.Abs(plan.HeightError) <= 0.15f
                && plan.BoardClearance >= 0.15f;
            return plan;
        }

        /// <summary>
        /// Aims the pass motion 0.4 s ahead of the receiver's current movement. ReleasePass works
        /// out the real catch point when the ball leaves the hands.
        /// </summary>
        internal bool TryPass(Dunk98SimPlayer p, int receiver)
        {
            if (!CanAct(p) || BallHolder != p.Index || BallState != Dunk98BallState.Held || Phase != Dunk98MatchPhase.Live)
            {
                return false;
            }
            Dunk98SimPlayer target = Players[receiver];
            if (target.Team != p.Team || receiver == p.Index)
            {
                return false;
            }
            float yaw = Dunk98SimMath.YawOf(target.BodyX + target.VelX * 0.4f - p.X, target.BodyZ + target.VelZ * 0.4f - p.Z);
            StartAction(p, Dunk98Motion.Pass, yaw);
            p.ActionTarget = receiver;
            return true;
        }

        /// <summary>
        /// Starting the action is all this does. ResolveSteal decides at the Hit event whether the
        /// ball comes loose, and the 1.1 s cooldown starts now.
        /// </summary>
        internal bool TrySteal(Dunk98SimPlayer p, float yaw)
        {
            if (!CanAct(p) || p.StealCooldown > 0f || Phase != Dunk98MatchPhase.Live)
            {
                return false;
            }
            StartAction(p, Dunk98Motion.Steal, yaw);
            p.StealCooldown = 1.1f;
            return true;
        }

        /// <summary>
        /// Contest and rebound jumps share the 1.2 s ContestCooldown, so a player cannot chain
        /// them.
        /// </summary>
        internal bool TryContest(Dunk98SimPlayer p, float yaw)
        {
            if (!CanAct(p) || p.ContestCooldown > 0f || (BallState == Dunk98BallState.Held && BallHolder == p.Index))
            {
                return false;
            }
            StartAction(p, Dunk98Motion.Contest, yaw);
            p.ContestCooldown = 1.2f;
            return true;
        }

        internal bool TryRebound(Dunk98SimPlayer p)
        {
            if (!CanAct(p) || p.ContestCooldown > 0f || BallState != Dunk98BallState.Loose)
            {
                return false;
            }
            StartAction(p, Dunk98Motion.Rebound, Dunk98SimMath.YawOf(BallPosition.X - p.X, BallPosition.Z - p.Z));
            p.ContestCooldown = 1.2f;
            return true;
        }

        private bool IsThree(int side, float x, float z)
        {
            return Dunk98SimMath.Dist(x, z, side * RimX, 0f) > ThreeRadius || Math.Abs(z) > ThreeCornerZ;
        }

        /// <summary>
        /// Make chance from a spot: a distance curve, a three bonus, the shooter's Two or Three
        /// rating and nearby-defender pressure. For example, 3 m out with a Two of 88 and no
        /// pressure gives 0.7 - 0.09 + 0.07 = 0.68.
        /// </summary>
        internal float JumpShotChance(Dunk98SimPlayer p, float x, float z, bool includeContest)
        {
            int side = AttackSide(p.Team);
            float dist = Dunk98SimMath.Dist(x, z, side * RimX, 0f);
            float chance;
            if (dist <= 1.5f)
            {
                chance = 0.7f;
            }
            else if (dist <= SwingMinRimDistance)
            {
                chance = 0.7f - (dist - 1.5f) * 0.06f;
            }
            else if (dist <= ThreeRadius)
            {
                chance = 0.52f - (dist - SwingMinRimDistance) * LockedPushPerStep;
            }
            else
            {
                chance = 0.43f - (dist - ThreeRadius) * 0.06f - Math.Max(0f, dist - 8.5f) * BallRadius;
            }
            bool three = IsThree(side, x, z);
            if (three)
            {
                chance += ThreeBonus;
            }
            int skill = three ? p.Def.Three : p.Def.Two;
            // Each rating point above or below 78 adds or takes 0.7 percentage points.
            chance += (skill - 78) * 0.007f;
            chance -= Pressure(p, x, z, includeContest);
            // Capped at 0.9. The floor is lower for heaves beyond HeaveDistance, so no shot is
            // ever a sure miss.
            return Dunk98SimMath.Clamp(chance, dist > HeaveDistance ? 0.004f : RimTube, 0.9f);
        }

        /// <summary>
        /// Adds up pressure from opponents within FinishPressureRange, capped at 0.36. Each
        /// contributes 0.24 times how near they are times a Defence factor. For example, one at 1.3
        /// m with Defence 100 adds 0.5 × 0.24 × 1.0 = 0.12.
        /// </summary>
        private float Pressure(Dunk98SimPlayer p, float x, float z, bool includeContest)
        {
            float toRimX = AttackSide(p.Team) * RimX - x;
            float toRimZ = -z;
            float d = (float)Math.Sqrt(toRimX * toRimX + toRimZ * toRimZ) + 1e-4f;
            float total = 0f;
            int enemy = 1 - p.Team;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d_ = Players[enemy * 3 + i];
                float dx = d_.BodyX - x;
                float dz = d_.BodyZ - z;
                float range = (float)Math.Sqrt(dx * dx + dz * dz);
                if (range >= FinishPressureRange)
                {
                    continue;
                }
                float w = (FinishPressureRange - range) / FinishPressureRange * 0.24f * (0.6f + d_.Def.Defence / 250f);
                // A defender behind the shooter, relative to the rim direction, counts only 35%.
                // One actually contesting counts 135% when contests are included.
                if ((dx * toRimX + dz * toRimZ) / d <= -0.2f)
                {
                    w *= 0.35f;
                }
                if (includeContest && d_.InAction && d_.Motion == Dunk98Motion.Contest)
                {
                    w *= 1.35f;
                }
                total += w;
            }
            return Math.Min(total, 0.36f);
        }

        /// <summary>
        /// Returns 1 within 0.05 s of the jump's apex, falling linearly to a floor of 0.1 at 0.27 s
        /// away. For example, 0.16 s away gives 0.5.
        /// </summary>
        private float TimingQuality(float releaseTime)
        {
            float apex = Timings.EventTime(Dunk98Motion.JumpShot, Dunk98ActionEvent.Apex);
            float d = Math.Abs(releaseTime - apex);
            // Perfect within 0.05 s of the apex, falling off over the next 0.22 s.
            return Math.Max(0.1f, 1f - Dunk98SimMath.Clamp01((d - 0.05f) / 0.22f));
        }

        /// <summary>
        /// Shots and finishes only leave the hands in Live play with time left and no buzzer
        /// pending. Otherwise the action plays out without a ball effect.
        /// </summary>
        private bool CanRelease(Dunk98SimPlayer p)
        {
            return BallState == Dunk98BallState.Held && BallHolder == p.Index
                && Phase == Dunk98MatchPhase.Live && !buzzerPending && GameClock > 0f;
        }

        /// <summary>
        /// At the Release event: records the attempt, tries a block, and launches a flight at the
        /// rim whose make is rolled now for the AI, or later for a human still holding the button.
        /// </summary>
        private void ReleaseJumpShot(Dunk98SimPlayer p)
        {
            if (!CanRelease(p))
            {
                return;
            }
            int side = AttackSide(p.Team);
            Dunk98Vec3 release = ActionPoint(p, Dunk98Motion.JumpShot);
            // Two or three is judged from the take-off spot, not the release point.
            bool three = IsThree(side, p.ShotStartX, p.ShotStartZ);
            TeamShotStats(p.Team, three);
            Emit(Dunk98SimEventType.Shot, p.Team, p.Index, three ? 3 : 2, release);

            if (TryBlock(p, release, 1f))
            {
                return;
            }

            Dunk98Vec3 rim = RimOf(side);
            Dunk98Vec3 aim = rim + new Dunk98Vec3(0f, 0.03f, 0f);
            float shotDist = Dunk98SimMath.Dist(release.X, release.Z, rim.X, rim.Z);
            // Flight time grows with distance: 0.62 s plus 0.055 s per metre. For example, 6 m
            // takes about 0.95 s. The aim sits 0.03 m above the rim.
            StartFlight(Dunk98FlightKind.Shot, release, aim, 0.62f + shotDist * 0.055f, -1, p.Index);
            flightPoints = three ? 3 : 2;
            // Taken at release, so contests in progress now lower the chance.
            flightChance = JumpShotChance(p, p.ShotStartX, p.ShotStartZ, true);
            lastShotTeam = p.Team;

            if (!p.ShootHeld)
            {
                // A human who released early uses the timing of that release. The AI rolls a
                // quality between its profile's TimingMin and 1.
                float quality = p.ShootReleaseAt >= 0f ? TimingQuality(p.ShootReleaseAt) : AiTiming(p.Team);
                DecideShot(quality);
            }
        }

        private void TeamShotStats(int team, bool three)
        {
            Stats[team].FieldGoalsAttempted++;
            if (three)
            {
                Stats[team].ThreesAttempted++;
            }
        }

        /// <summary>
        /// Rolls the make once per shot. For example, a 0.5 chance with perfect timing becomes 0.5
        /// × 1 × 1.1 = 0.55, and with the worst timing it becomes 0.5 × 0.595 ≈ 0.30. A better
        /// quality also makes a swish more likely.
        /// </summary>
        private void DecideShot(float quality)
        {
            if (flightDecided || FlightKind != Dunk98FlightKind.Shot)
            {
                return;
            }
            flightDecided = true;
            float p = flightChance * (0.55f + 0.45f * quality) * (quality > 0.9f ? 1.1f : 1f);
            flightMake = rng.Chance(p) || lastShotTeam == CheatScoreTeam;
            flightSwish = flightMake && rng.Chance(0.25f + 0.5f * quality);
            if (!flightMake)
            {
                flightAlt = MissPoint(flightFrom);
                // The miss bend starts from wherever the ball is now, so a late decision does not
                // jump the ball sideways.
                flightBlendFrom = flightDuration > 1e-4f ? Dunk98SimMath.Clamp01(flightTime / flightDuration) : 1f;
            }
        }

        /// <summary>A miss lands on a point of the rim circle.</summary>
        private Dunk98Vec3 MissPoint(Dunk98Vec3 from)
        {
            // Half of misses land on the near side of the rim, 30% on the far side and 20% to the
            // left or right, all 0.245 m from the centre and 0.1 m above it.
            Dunk98Vec3 rim = RimOf(flightTo.X >= 0f ? 1 : -1);
            // Half the misses hit the near side of the rim, toward the shooter.
            float ox = from.X - rim.X;
            float oz = from.Z - rim.Z;
            float len = (float)Math.Sqrt(ox * ox + oz * oz) + 1e-4f;
            ox /= len;
            oz /= len;
            float roll = rng.Value();
            float sx;
            float sz;
            if (roll < 0.5f)
            {
                sx = ox;
                sz = oz;
            }
            else if (roll < 0.8f)
            {
                sx = -ox;
                sz = -oz;
            }
            else
            {
                float side = rng.Chance(0.5f) ? 1f : -1f;
                sx = -oz * side;
                sz = ox * side;
            }
            float rr = 0.24499999f;
            return new Dunk98Vec3(rim.X + sx * rr, RimY + 0.1f, rim.Z + sz * rr);
        }

        private float AiTiming(int team)
        {
            Dunk98AiProfile profile = Profile(team);
            return rng.Range(profile.TimingMin, 1f);
        }

        /// <summary>
        /// At the layup Release or dunk Slam: records the attempt, gives any timed contest a weaker
        /// block chance, then rolls the make against FinishChance.
        /// </summary>
        private void ReleaseFinish(Dunk98SimPlayer p, bool dunk)
        {
            if (!CanRelease(p))
            {
                return;
            }
            int side = AttackSide(p.Team);
            Dunk98Vec3 ball = ActionPoint(p, dunk ? Dunk98Motion.Dunk : Dunk98Motion.Layup);
            TeamShotStats(p.Team, false);
            Emit(Dunk98SimEventType.Shot, p.Team, p.Index, 2, ball);
            // A missed finish is still the shooter's shot for the offensive-rebound count.
            lastShotTeam = p.Team;
            if (TryBlock(p, ball, dunk ? 0.35f : 0.8f))
            {
                return;
            }

            bool make = rng.Chance(FinishChance(p, ball, dunk)) || p.Team == CheatScoreTeam;
            Dunk98Vec3 rim = RimOf(side);
            if (dunk)
            {
                // A dunk is decided at the rim on the slam, with no flight.
                BallPosition = ball;
                if (make)
                {
                    // A made dunk drops straight down through the rim at 3.2 m/s. Scored then
                    // starts the throw-in, with the ball falling on its own.
                    BallState = Dunk98BallState.Loose;
                    BallVelocity = new Dunk98Vec3(0f, -3.2f, 0f);
                    BallPosition = new Dunk98Vec3(rim.X, ball.Y, rim.Z);
                    Scored(p, 2, rim, false);
                }
                else
                {
                    Emit(Dunk98SimEventType.Rim, p.Team, p.Index, 0, rim);
                    // A missed dunk bounces straight off the rim at strength 3.5 with no flight.
                    Clank(rim, ball, 3.5f);
                }
            }
            else
            {
                Dunk98Vec3 aim = rim + new Dunk98Vec3(0f, RimTube, 0f);
                // A layup flies for a fixed 0.3 s with the make already rolled. On a miss the
                // blend starts at once, so the whole path bends toward the miss point.
                StartFlight(Dunk98FlightKind.Finish, ball, aim, 0.3f, -1, p.Index);
                flightPoints = 2;
                flightDecided = true;
                flightMake = make;
                flightSwish = make && rng.Chance(0.3f);
                if (!make)
                {
                    flightAlt = MissPoint(ball);
                    flightBlendFrom = 0f;
                }
            }
        }

        /// <summary>
        /// Layups start from 0.8 plus 0.006 per Two point above 78 and lose the pressure sum
        /// (capped at 0.45) and up to 0.35 for a contest, within 0.2..0.9. Dunks start at 0.95 and
        /// lose 0.9 × pressure and the contest, within 0.35..0.95.
        /// </summary>
        private float FinishChance(Dunk98SimPlayer p, Dunk98Vec3 ball, bool dunk)
        {
            float offset = Timings.EventTime(Dunk98Motion.Contest, Dunk98ActionEvent.TakeOff);
            float land = Timings.EventTime(Dunk98Motion.Contest, Dunk98ActionEvent.Land);
            float pressure = 0f;
            float contest = 0f;
            int enemy = 1 - p.Team;
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[enemy * 3 + i];
                float range = Dunk98SimMath.Dist(d.BodyX, d.BodyZ, p.BodyX, p.BodyZ);
                if (range < FinishPressureRange)
                {
                    pressure += (FinishPressureRange - range) / FinishPressureRange * FinishPressureWeight
                        * (0.6f + d.Def.Defence / 250f);
                }
                // Only a contest between its take-off and landing counts. Its strength falls with
                // the 3D distance from the contest hand to the ball.
                if (d.InAction && d.Motion == Dunk98Motion.Contest && d.MotionTime >= offset && d.MotionTime <= land)
                {
                    Dunk98Vec3 point = ActionPoint(d, Dunk98Motion.Contest);
                    float rr = point.X - ball.X;
                    float ry = point.Y - ball.Y;
                    float rz = point.Z - ball.Z;
                    float close = (float)Math.Sqrt(rr * rr + ry * ry + rz * rz);
                    if (close < FinishContestReach)
                    {
                        contest = Math.Max(contest, Math.Min(1f, (FinishContestReach - close) / 1.4f));
                    }
                }
            }
            pressure = Math.Min(pressure, 0.45f);
            if (dunk)
            {
                return Dunk98SimMath.Clamp(DunkBaseChance - pressure * DunkPressureScale - contest * DunkContestPenalty, 0.35f, DunkBaseChance);
            }
            return Dunk98SimMath.Clamp(LayupBaseChance + (p.Def.Two - 78) * 0.006f - pressure
                - contest * LayupContestPenalty, 0.2f, 0.9f);
        }

        // ---- contests & steals -----------------------------------------------

        private bool TryBlock(Dunk98SimPlayer shooter, Dunk98Vec3 ball, float factor)
        {
            int enemy = 1 - shooter.Team;
            float offset = Timings.EventTime(Dunk98Motion.Contest, Dunk98ActionEvent.TakeOff);
            float land = Timings.EventTime(Dunk98Motion.Contest, Dunk98ActionEvent.Land);
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[enemy * 3 + i];
                if (!d.InAction || d.Motion != Dunk98Motion.Contest)
                {
                    continue;
                }
                if (d.MotionTime < offset || d.MotionTime > land)
                {
                    continue;
                }
                Dunk98Vec3 point = ActionPoint(d, Dunk98Motion.Contest);
                float rx = point.X - ball.X;
                float ry = point.Y - ball.Y;
                float rz = point.Z - ball.Z;
                float range = (float)Math.Sqrt(rx * rx + ry * ry + rz * rz);
                if (range > DunkBaseChance)
                {
                    continue;
                }
                // Chance is 0.22, plus 0.012 per Defence point over 78, plus 0.25 per metre inside
                // 0.95 m, times factor and the profile's BlockSkill. For example, Defence 90 at
                // 0.35 m on a jump shot gives 0.22 + 0.144 + 0.15 = 0.514 before BlockSkill.
                float chance = (0.22f + (d.Def.Defence - 78) * 0.012f + (DunkBaseChance - range) * 0.25f) * factor
                    * Profile(enemy).BlockSkill;
                if (rng.Chance(chance))
                {
                    Stats[enemy].Blocks++;
                    Emit(Dunk98SimEventType.Block, enemy, d.Index, 0, ball);
                    float kx = shooter.BodyX - d.BodyX;
                    float kz = shooter.BodyZ - d.BodyZ;
                    float kl = (float)Math.Sqrt(kx * kx + kz * kz) + 1e-4f;
                    BallPosition = ball;
                    BallState = Dunk98BallState.Loose;
                    BallHolder = -1;
                    // The ball flies off toward the shooter's side of the blocker, with a random
                    // speed and a little random sideways spread.
                    BallVelocity = new Dunk98Vec3(kx / kl * rng.Range(PeriodBreakSeconds, 4f) + rng.Range(-0.8f, 0.8f),
                        rng.Range(-0.5f, 1.5f), kz / kl * rng.Range(PeriodBreakSeconds, 4f));
                    LastTouchTeam = enemy;
                    reboundPending = true;
                    lastShotTeam = shooter.Team;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Launches a pass or inbound at the Release event. It leads a moving receiver, aims at
        /// their hands, may throw a pressured pass astray, and books the catch and any interception
        /// before the ball arrives.
        /// </summary>
        private void ReleasePass(Dunk98SimPlayer p)
        {
            if (BallState != Dunk98BallState.Held || BallHolder != p.Index || p.ActionTarget < 0)
            {
                return;
            }
            bool inbound = p.Motion == Dunk98Motion.Inbound;
            Dunk98SimPlayer recv = Players[p.ActionTarget];
            Dunk98Vec3 from = ActionPoint(p, p.Motion);
            // The pass goes to a fixed point; the receiver has to meet it there.
            float catchEvent = Timings.EventTime(Dunk98Motion.Catch, Dunk98ActionEvent.Hit);
            // Lead the receiver by his current velocity, capped.
            float vx = recv.InAction ? 0f : recv.VelX;
            float vz = recv.InAction ? 0f : recv.VelZ;
            float tx = recv.BodyX;
            float tz = recv.BodyZ;
            for (int iter = 0; iter < 2; iter++)
            {
                // Time for the receiver to get there: the flight time (at least 0.3 s, or distance
                // / 11 + 0.12 s) less the time the catch needs to close.
                float eta = Math.Max(0f, Math.Max(0.3f, Dunk98SimMath.Dist(from.X, from.Z, tx, tz) / 11f + 0.12f) - catchEvent);
                float travel = (float)Math.Sqrt(vx * vx + vz * vz) * eta;
                // The lead is capped at 2.5 m however fast the receiver runs.
                float scale = travel > 2.5f ? 2.5f / travel : 1f;
                tx = recv.BodyX + vx * eta * scale;
                tz = recv.BodyZ + vz * eta * scale;
            }
            if (!inbound)
            {
                // Catch spots other than inbounds are kept inside the court.
                tx = Dunk98SimMath.Clamp(tx, -12.8f, BoardX);
                tz = Dunk98SimMath.Clamp(tz, -6.5f, 6.5f);
            }
            // The ball is aimed at the receiver's hands as he turns to face the passer.
            float targetYaw = Dunk98SimMath.YawOf(from.X - tx, from.Z - tz);
            Dunk98Vec3 fromLocal = Dunk98SimMath.Rotate(Timings.BallOffset[(int)Dunk98Motion.Catch] * recv.Scale, targetYaw);
            Dunk98Vec3 to = new Dunk98Vec3(tx + fromLocal.X, fromLocal.Y, tz + fromLocal.Z);

            if (!inbound && Openness(p) < ErrantPassPressure && rng.Chance(Profile(p.Team).PassError))
            {
                float ex = to.X - from.X;
                float ez = to.Z - from.Z;
                float el = (float)Math.Sqrt(ex * ex + ez * ez) + 1e-4f;
                // An errant pass shifts 1.1 to 2.2 m to a random side of the pass line.
                float err = rng.Range(1.1f, 2.2f) * (rng.Chance(0.5f) ? 1f : -1f);
                to.X += -ez / el * err;
                to.Z += ex / el * err;
            }

            // Flight time is recomputed from the final target, so an errant throw takes as long as
            // its longer path needs.
            float duration = Math.Max(0.3f, Dunk98SimMath.Dist(from.X, from.Z, to.X, to.Z) / 11f + 0.12f);
            StartFlight(inbound ? Dunk98FlightKind.Inbound : Dunk98FlightKind.Pass, from, to, duration, recv.Index, p.Index);
            Stats[p.Team].Passes++;
            Emit(Dunk98SimEventType.Pass, p.Team, p.Index, 0, from);
            if (inbound)
            {
                inboundReleased = true;
            }

            float catchTime = Timings.EventTime(Dunk98Motion.Catch, Dunk98ActionEvent.Hit);
            recv.PendingCatch = true;
            // The receiver starts the Catch action so its Hit lands exactly when the ball arrives.
            recv.CatchAt = Time + duration - catchTime;
            recv.CatchX = tx;
            recv.CatchZ = tz;
            recv.CatchYaw = targetYaw;
            recv.Gathering = false;
            CheckInterception(p, from, to, duration);
        }

        /// <summary>Samples the pass path to see whether a defender can reach it in time.</summary>
        private void CheckInterception(Dunk98SimPlayer passer, Dunk98Vec3 from, Dunk98Vec3 to, float duration)
        {
            int enemy = 1 - passer.Team;
            float catchTime = Timings.EventTime(Dunk98Motion.Catch, Dunk98ActionEvent.Hit);
            for (int i = 0; i < 3; i++)
            {
                Dunk98SimPlayer d = Players[enemy * 3 + i];
                if (d.InAction)
                {
                    continue;
                }
                Dunk98AiProfile profile = Profile(enemy);
                for (int step = 2; step <= 8; step++)
                {
                    float u = step * 0.1f;
                    float t = u * duration;
                    if (t < catchTime + 0.05f)
                    {
                        continue;
                    }
                    Dunk98Vec3 at = Dunk98Vec3.Lerp(from, to, u);
                    // Same parabolic lift as FlightPoint, so the sampled height matches where the
                    // ball will really be.
                    at.Y += 0.5f * Gravity * t * (duration - t);
                    if (at.Y > 2.3f)
                    {
                        continue; // above the defender's reach
                    }
                    // The 0.75 m comes off for arm reach.
                    float distance = Dunk98SimMath.Dist(d.BodyX, d.BodyZ, at.X, at.Z) - 0.75f;
                    float reach = Math.Max(0f, t - profile.Reaction) * 3.8f;
                    if (distance > reach)
                    {
                        continue;
                    }
                    // Steal chance per defender is 0.12 plus 0.008 per Defence point over 78, kept
                    // within 0.04..0.3, times StealSkill.
                    float chance = Dunk98SimMath.Clamp(0.12f + (d.Def.Defence - 78) * 0.008f, 0.04f, 0.3f) * profile.StealSkill;
                    if (!rng.Chance(chance))
                    {
                        break; // one roll per defender
                    }
                    // The winning defender gets a pending catch timed for that sample, standing
                    // where their catch hands meet the ball. UpdateFlight checks this when the
                    // time comes.
                    interceptor = d.Index;
                    interceptTime = t;
                    interceptPoint = at;
                    float yaw = Dunk98SimMath.YawOf(from.X - at.X, from.Z - at.Z);
                    Dunk98Vec3 local = Dunk98SimMath.Rotate(Timings.BallOffset[(int)Dunk98Motion.Catch] * d.Scale, yaw);
                    d.PendingCatch = true;
                    d.CatchAt = Time + t - catchTime;
                    d.CatchX = at.X - local.X;
                    d.CatchZ = at.Z - local.Z;
                    d.CatchYaw = yaw;
                    return;
                }
            }
        }

        /// <summary>
        /// At a steal's Hit, the steal needs the hand within 0.85 m of the carried ball. The
        /// success chance comes from Defence against the carrier's Speed and Two, scaled by
        /// StealSkill.
        /// </summary>
        private void ResolveSteal(Dunk98SimPlayer p)
        {
            if (BallState != Dunk98BallState.Held || BallHolder < 0 || Phase != Dunk98MatchPhase.Live || buzzerPending)
            {
                return;
            }
            Dunk98SimPlayer victim = Players[BallHolder];
            // A carrier mid-shot or mid-pass cannot be stripped, but one still catching can.
            if (victim.Team == p.Team || (victim.InAction && victim.Motion != Dunk98Motion.Catch))
            {
                return;
            }
            Dunk98Vec3 hand = ActionPoint(p, Dunk98Motion.Steal);
            Dunk98Vec3 ball = CarryPoint(victim);
            if (Dunk98SimMath.Dist(hand.X, hand.Z, ball.X, ball.Z) > 0.85f)
            {
                return;
            }
            // The carrier's speed and skill resist the steal.
            float pressure = (victim.Def.Speed + victim.Def.Two) * 0.5f;
            // For example, Defence 90 against Speed 80 and Two 80 gives 0.4 + 0.1 = 0.5 before
            // StealSkill and the dribble factor.
            float chance = Dunk98SimMath.Clamp(0.4f + (p.Def.Defence - pressure) * 0.01f, 0.1f, 0.55f)
                * Profile(p.Team).StealSkill;
            // A carrier who is not dribbling protects the ball better (×0.6). Dribbling on the
            // move is riskier (×1.15).
            if (!victim.Dribbling)
            {
                chance *= 0.6f;
            }
            else if (victim.GaitSpeed > 0f)
            {
                chance *= 1.15f;
            }
            if (!rng.Chance(chance))
            {
                return;
            }
            pendingStealer = p.Index;
            pendingStealVictim = victim.Index;
            victim.Dribbling = false;
            victim.Gathering = false;
            BallPosition = ball;
            BallState = Dunk98BallState.Loose;
            BallHolder = -1;
            float nx = Dunk98SimMath.FwdX(p.Yaw);
            float nz = Dunk98SimMath.FwdZ(p.Yaw);
            // The ball pops back toward the stealer, with some sideways spread, and bounces
            // upward.
            BallVelocity = new Dunk98Vec3(-nx * rng.Range(1.2f, 2.2f) + nz * rng.Range(-0.6f, 0.6f), rng.Range(0.8f, 1.6f),
                -nz * rng.Range(1.2f, 2.2f) - nx * rng.Range(-0.6f, 0.6f));
            LastTouchTeam = p.Team;
            // A stripped ball is not a rebound. GiveBall credits the steal only if the stealer's
            // team recovers it.
            reboundPending = false;
            looseTimer = 0f;
        }

        private void ResolveReboundGrab(Dunk98SimPlayer p)
        {
            if (BallState != Dunk98BallState.Loose || throughNet || Phase != Dunk98MatchPhase.Live)
            {
                return;
            }
            Dunk98Vec3 hands = ActionPoint(p, Dunk98Motion.Rebound);
            float dx = hands.X - BallPosition.X;
            float dy = hands.Y - BallPosition.Y;
            float dz = hands.Z - BallPosition.Z;
            // The grab succeeds when the rebound hands are within 0.8 m (0.64 squared) of the ball
            // in 3D at the Hit event.
            if (dx * dx + dy * dy + dz * dz <= 0.64f)
            {
                GiveBall(p.Index, true);
            }
        }

        // ---- flights ---------------------------------------------------------

        private void StartFlight(Dunk98FlightKind kind, Dunk98Vec3 from, Dunk98Vec3 to, float duration,
            int receiver, int shooter)
        {
            BallState = Dunk98BallState.Flight;
            BallHolder = -1;
            FlightKind = kind;
            flightFrom = from;
            flightTo = to;
            flightAlt = to;
            flightBlendFrom = -1f;
            flightTime = 0f;
            flightDuration = duration;
            flightReceiver = receiver;
            flightShooter = shooter;
            flightDecided = false;
            flightMake = false;
            flightSwish = false;
            interceptor = -1;
            BallPosition = from;
            LastTouchTeam = Players[shooter].Team;
        }

        /// <summary>
        /// Straight-line lerp plus a lift of g·t·(T − t)/2, which is zero at both ends and peaks at
        /// g·T²/8 halfway. A 1 s flight rises about 1.23 m above the chord. For a miss, the end
        /// point slides toward flightAlt after flightBlendFrom.
        /// </summary>
        private Dunk98Vec3 FlightPoint(float t)
        {
            float u = flightDuration > 1e-4f ? t / flightDuration : 1f;
            Dunk98Vec3 target = flightTo;
            if (flightBlendFrom >= 0f)
            {
                float b = flightBlendFrom < 1f ? Dunk98SimMath.Clamp01((u - flightBlendFrom) / (1f - flightBlendFrom)) : 1f;
                target = Dunk98Vec3.Lerp(flightTo, flightAlt, b);
            }
            Dunk98Vec3 p = Dunk98Vec3.Lerp(flightFrom, target, u);
            p.Y += 0.5f * Gravity * t * (flightDuration - t);
            return p;
        }

        private void UpdateBall(float dt)
        {
            switch (BallState)
            {
                case Dunk98BallState.Held:
                {
                    Dunk98SimPlayer p = Players[BallHolder];
                    // During a shot, pass, inbound or rebound the ball sits at the action's key
                    // pose. Otherwise it is in the carry position.
                    bool shooting = p.InAction && (IsShotMotion(p.Motion) || p.Motion == Dunk98Motion.Pass || p.Motion == Dunk98Motion.Inbound || p.Motion == Dunk98Motion.Rebound);
                    BallPosition = shooting ? ActionPoint(p, p.Motion) : CarryPoint(p);
                    BallVelocity = new Dunk98Vec3(p.VelX, 0f, p.VelZ);
                    break;
                }
                case Dunk98BallState.Flight:
                    UpdateFlight(dt);
                    break;
                case Dunk98BallState.Loose:
                case Dunk98BallState.Dead:
                    UpdateLoose(dt);
                    break;
            }
        }

        /// <summary>
        /// Moves the ball along its flight. It resolves any interception at its time, and on
        /// arrival hands off to the pass or shot result.
        /// </summary>
        private void UpdateFlight(float dt)
        {
            Dunk98Vec3 prev = BallPosition;
            flightTime += dt;

            if (interceptor >= 0 && flightTime >= interceptTime)
            {
                if (Phase == Dunk98MatchPhase.Live || Phase == Dunk98MatchPhase.Inbound)
                {
                    if (!buzzerPending)
                    {
                        Dunk98SimPlayer d = Players[interceptor];
                        Dunk98Vec3 hands = ActionPoint(d, Dunk98Motion.Catch);
                        // The interception only happens if the defender's catch hands actually
                        // reached within 1 m of the point. Otherwise the pass continues to the
                        // receiver.
                        if (Dunk98SimMath.Dist(hands.X, hands.Z, interceptPoint.X, interceptPoint.Z) < 1f)
                        {
                            int victimLoser = flightShooter;
                            BallPosition = interceptPoint;
                            Stats[d.Team].Steals++;
                            Stats[Players[victimLoser].Team].Turnovers++;
                            Emit(Dunk98SimEventType.Steal, d.Team, d.Index, 0, interceptPoint);
                            Emit(Dunk98SimEventType.Turnover, Players[victimLoser].Team, victimLoser, 0, interceptPoint);
                            ClearReceiver();
                            GiveBall(d.Index, false);
                            // An intercepted inbound starts live play with the shot clock running
                            // for the defenders.
                            if (Phase == Dunk98MatchPhase.Inbound)
                            {
                                Phase = Dunk98MatchPhase.Live;
                                ShotClockRunning = true;
                            }
                            return;
                        }
                        d.PendingCatch = false;
                        interceptor = -1;
                    }
                }
            }

            if (flightTime < flightDuration)
            {
                BallPosition = FlightPoint(flightTime);
                BallVelocity = (BallPosition - prev) * (1f / dt);
                return;
            }

            // Arrival.
            Dunk98Vec3 end = FlightPoint(flightDuration);
            Dunk98Vec3 before = FlightPoint(flightDuration - dt);
            Dunk98Vec3 exit = (end - before) * (1f / dt);
            BallPosition = end;
            BallVelocity = exit;

            switch (FlightKind)
            {
                case Dunk98FlightKind.Pass:
                case Dunk98FlightKind.Inbound:
                    ArrivePass();
                    break;
                default:
                    ArriveShot();
                    break;
            }
        }

        private void ClearReceiver()
        {
            if (flightReceiver >= 0)
            {
                Players[flightReceiver].PendingCatch = false;
            }
        }

        /// <summary>
        /// A pass is caught when the receiver's hands are within 0.9 m horizontally and the
        /// receiver is free or catching. Otherwise the ball comes loose as a lost pass.
        /// </summary>
        private void ArrivePass()
        {
            Dunk98SimPlayer recv = Players[flightReceiver];
            Dunk98Vec3 hands;
            if (recv.InAction && recv.Motion == Dunk98Motion.Catch)
            {
                hands = ActionPoint(recv, Dunk98Motion.Catch);
            }
            else
            {
                hands = CarryPoint(recv);
            }
            float dx = hands.X - BallPosition.X;
            float dz = hands.Z - BallPosition.Z;
            bool caught = dx * dx + dz * dz < 0.9f * 0.9f && (!recv.InAction || recv.Motion == Dunk98Motion.Catch);
            bool inbound = FlightKind == Dunk98FlightKind.Inbound;
            if (caught)
            {
                GiveBall(recv.Index, false);
                Emit(Dunk98SimEventType.Catch, recv.Team, recv.Index, 0, BallPosition);
            }
            else
            {
                recv.PendingCatch = false;
                pendingLostPass = recv.Team;
                BallState = Dunk98BallState.Loose;
                FlightKind = Dunk98FlightKind.None;
                // A ball that reached the hands zone but was not held (within 1.8 m) is slowed to
                // a quarter of its speed, as if fumbled.
                if (dx * dx + dz * dz < 1.8f * 1.8f)
                {
                    BallVelocity = BallVelocity * 0.25f;
                }
            }
            // The throw-in makes play live. The shot clock starts only if the inbound was caught.
            if (inbound && Phase == Dunk98MatchPhase.Inbound)
            {
                Phase = Dunk98MatchPhase.Live;
                ShotClock = 24f;
                ShotClockRunning = caught;
            }
        }

        private void ArriveShot()
        {
            // A shot still undecided on arrival gets an average timing quality of 0.5.
            if (!flightDecided)
            {
                DecideShot(0.5f);
            }
            Dunk98SimPlayer shooter = Players[flightShooter];
            int side = flightTo.X >= 0f ? 1 : -1;
            Dunk98Vec3 rim = RimOf(side);
            if (flightMake)
            {
                if (!flightSwish)
                {
                    Emit(Dunk98SimEventType.Rim, shooter.Team, shooter.Index, 0, rim);
                }
                BallState = Dunk98BallState.Loose;
                BallPosition = new Dunk98Vec3(rim.X, BallPosition.Y, rim.Z);
                // A make keeps little horizontal speed and drops through at no less than 1.5 m/s
                // downward.
                BallVelocity = new Dunk98Vec3(BallVelocity.X * 0.08f, Math.Min(-1.5f, BallVelocity.Y * 0.5f), BallVelocity.Z * 0.08f);
                Scored(shooter, flightPoints, rim, flightSwish);
            }
            else
            {
                Emit(Dunk98SimEventType.Rim, shooter.Team, shooter.Index, 0, BallPosition);
                // A missed jump shot kicks off at strength 2.6, or 3.8 for a three. A layup miss
                // kicks off at 2.
                Clank(rim, BallPosition, FlightKind == Dunk98FlightKind.Shot
                    ? FinishPressureRange + (flightPoints == 3 ? 1.2f : 0f) : 2f);
            }
        }

        /// <summary>
        /// Throws the ball off the rim outward from where it struck, with up to ±0.7 sideways
        /// spread and a random upward speed, and marks it as a rebound.
        /// </summary>
        private void Clank(Dunk98Vec3 rim, Dunk98Vec3 at, float strength)
        {
            float dx = at.X - rim.X;
            float dz = at.Z - rim.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < 1e-3f)
            {
                dx = -Math.Sign(rim.X);
                dz = 0f;
                d = 1f;
            }
            dx /= d;
            dz /= d;
            // Kick the ball off the rim, outward with a random spread.
            float spread = rng.Range(-0.7f, 0.7f);
            float nx = dx - dz * spread;
            float nz = dz + dx * spread;
            float speed = strength * rng.Range(0.55f, 1.1f);

            BallState = Dunk98BallState.Loose;
            BallHolder = -1;
            FlightKind = Dunk98FlightKind.None;
            // Starting the ball outside the ring and no lower than 3.1 m keeps it from landing
            // inside the rim collision at once.
            BallPosition = new Dunk98Vec3(rim.X + dx * 0.39499998f, Math.Max(at.Y, 3.1f), rim.Z + dz * 0.39499998f);
            BallVelocity = new Dunk98Vec3(nx * speed, rng.Range(1.6f, 3.6f), nz * speed);
            reboundPending = true;
            looseTimer = 0f;
            RimTouched();
        }

        /// <summary>
        /// Any rim touch stops the shot clock and resets it to 24. The next gather then starts a
        /// fresh clock in GiveBall.
        /// </summary>
        private void RimTouched()
        {
            ShotClock = 24f;
            ShotClockRunning = false;
        }

        /// <summary>
        /// Scores the basket, records stats and events, and hands a throw-in to the other team
        /// behind its own baseline, while the ball keeps falling through the net.
        /// </summary>
        private void Scored(Dunk98SimPlayer scorer, int points, Dunk98Vec3 rim, bool swish)
        {
            Score[scorer.Team] += points;
            Stats[scorer.Team].Points += points;
            Stats[scorer.Team].FieldGoalsMade++;
            if (points == 3)
            {
                Stats[scorer.Team].ThreesMade++;
            }
            // A dunk is counted only when the scorer is still in the Dunk action at the moment of
            // scoring.
            if (scorer.Motion == Dunk98Motion.Dunk && scorer.InAction)
            {
                Stats[scorer.Team].Dunks++;
            }
            if (swish)
            {
                Emit(Dunk98SimEventType.Swish, scorer.Team, scorer.Index, points, rim);
            }
            Emit(Dunk98SimEventType.Score, scorer.Team, scorer.Index, points, rim);
            throughNet = true;
            throughTime = 0f;
            LastMadeSide = rim.X >= 0f ? 1 : -1;
            LastMadeTime = Time;
            reboundPending = false;
            FlightKind = Dunk98FlightKind.None;
            BallHolder = -1;
            Offense = scorer.Team;
            Whistle(1 - scorer.Team, rim.X, rim.Z, true);
        }

        /// <summary>
        /// Moves a loose or dead ball under gravity. It handles rim, board, floor and wall contact,
        /// calls a loose ball out of bounds, and lets a nearby player pick it up.
        /// </summary>
        private void UpdateLoose(float dt)
        {
            Dunk98Vec3 p = BallPosition;
            Dunk98Vec3 v = BallVelocity;
            v.Y -= Gravity * dt;
            float prevX = p.X;
            p += v * dt;

            if (throughNet)
            {
                // A made basket drops through the net, pulled onto the rim axis.
                throughTime += dt;
                int side = LastMadeSide;
                // A made ball above 2.5 m is pulled a quarter of the way to the rim axis each step
                // and loses horizontal speed, so it falls through the hoop.
                if (p.Y > PeriodBreakSeconds)
                {
                    p.X += (side * RimX - p.X) * 0.25f;
                    p.Z += (0f - p.Z) * 0.25f;
                    v.X *= 0.8f;
                    v.Z *= 0.8f;
                }
                else if (throughTime > 0.6f || p.Y < 1f)
                {
                    throughNet = false;
                }
            }
            else
            {
                // Both rims and both boards are tested every step, since the ball can be anywhere
                // on the court.
                CollideRim(ref p, ref v, 1);
                CollideRim(ref p, ref v, -1);
                CollideBoard(ref p, ref v, prevX, 1);
                CollideBoard(ref p, ref v, prevX, -1);
            }

            if (p.Y < BallRadius)
            {
                p.Y = BallRadius;
                // A hard landing (falling faster than 0.8 m/s) bounces back at 62% of its speed
                // and keeps 82% of its horizontal speed. A slower ball rolls and loses about 3.7%
                // of its speed per step.
                if (v.Y < -0.8f)
                {
                    if (Time - lastBounceEvent > 0.08f)
                    {
                        Emit(Dunk98SimEventType.Bounce, -1, -1, 0, p);
                        lastBounceEvent = Time;
                    }
                    v.Y = -v.Y * 0.62f;
                    v.X *= 0.82f;
                    v.Z *= 0.82f;
                }
                else
                {
                    v.Y = 0f;
                    float damp = 1f - 2.2f * dt;
                    v.X *= damp;
                    v.Z *= damp;
                }

                // Out of bounds is only judged when the ball touches the floor outside the court.
                if (BallState == Dunk98BallState.Loose && Phase == Dunk98MatchPhase.Live
                    && OutOfCourt(p.X, p.Z, 0f) && !throughNet)
                {
                    BallPosition = p;
                    BallVelocity = v;
                    Emit(Dunk98SimEventType.OutOfBounds, LastTouchTeam, -1, 0, p);
                    // Counted as a turnover only when the offence touched it last outside a
                    // rebound.
                    if (LastTouchTeam == Offense && !reboundPending)
                    {
                        Stats[Offense].Turnovers++;
                        Emit(Dunk98SimEventType.Turnover, Offense, -1, 0, p);
                    }
                    Whistle(1 - LastTouchTeam, p.X, p.Z, false);
                    return;
                }
            }

            // Arena walls.
            if (p.X > BallWallX || p.X < -BallWallX)
            {
                p.X = p.X > 0f ? BallWallX : -BallWallX;
                v.X = -v.X * 0.4f;
            }
            if (p.Z > BallWallZ || p.Z < -BallWallZ)
            {
                p.Z = p.Z > 0f ? BallWallZ : -BallWallZ;
                v.Z = -v.Z * 0.4f;
            }

            BallPosition = p;
            BallVelocity = v;

            // Dead balls are never picked up here; UpdateDeadBall handles them.
            if (BallState == Dunk98BallState.Loose && Phase == Dunk98MatchPhase.Live && !throughNet)
            {
                PickUps();
            }
        }

        /// <summary>
        /// Ring collision: the ball is pushed off the nearest point of the rim circle and an
        /// incoming ball is reflected along that contact normal.
        /// </summary>
        private void CollideRim(ref Dunk98Vec3 p, ref Dunk98Vec3 v, int side)
        {
            float rimX = side * RimX;
            float dx = p.X - rimX;
            float dz = p.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Cheap reject: the ball must be within 0.725 m of the rim axis horizontally and
            // within 0.5 m of rim height.
            if (d > 0.725f || Math.Abs(p.Y - RimY) > 0.5f)
            {
                return;
            }
            // Nearest point on the rim circle to the ball. A ball exactly on the axis uses the +X
            // point.
            float rimpx = d > 1e-4f ? rimX + dx / d * RimRadius : rimX + RimRadius;
            float rimpz = d > 1e-4f ? dz / d * RimRadius : 0f;
            float ox = p.X - rimpx;
            float oy = p.Y - RimY;
            float oz = p.Z - rimpz;
            float dist = (float)Math.Sqrt(ox * ox + oy * oy + oz * oz);
            float target = BallRadius + RimTube;
            // Contact happens when the ball centre is closer than BallRadius plus RimTube to that
            // point.
            if (dist >= target || dist < 1e-5f)
            {
                return;
            }
            float nx = ox / dist;
            float ny = oy / dist;
            float nz = oz / dist;
            float vdot = v.X * nx + v.Y * ny + v.Z * nz;
            // Only an incoming ball is reflected off the iron.
            if (vdot < 0f)
            {
                // Subtracting 1.55 times the normal speed reverses it and keeps 55%. For example,
                // -2 m/s into the rim leaves at +1.1 m/s.
                v.X -= 1.55f * vdot * nx;
                v.Y -= 1.55f * vdot * ny;
                v.Z -= 1.55f * vdot * nz;
            }
            // The ball is moved back out to touching distance so it does not stay inside the iron
            // on the next step.
            p.X = rimpx + nx * target;
            p.Y = RimY + ny * target;
            p.Z = rimpz + nz * target;
            // A live loose ball touching the rim resets and stops the shot clock.
            if (BallState == Dunk98BallState.Loose && Phase == Dunk98MatchPhase.Live)
            {
                RimTouched();
            }
            if (Time - lastRimEvent > 0.1f)
            {
                Emit(Dunk98SimEventType.Rim, -1, -1, 0, p);
                lastRimEvent = Time;
            }
        }

        /// <summary>The backboard is a thin slab between BoardX and BoardBack; the ball bounces off the face it came from.</summary>
        private void CollideBoard(ref Dunk98Vec3 p, ref Dunk98Vec3 v, float prevX, int side)
        {
            // Only a ball within the board's width and height, plus a 0.14 m margin, can hit it.
            if (Math.Abs(p.Z) > BoardHalfWidth + 0.14f || p.Y < BoardBottom - 0.14f || p.Y > BoardTop + 0.14f)
            {
                return;
            }
            float x = p.X * side;
            float xPrev = prevX * side;
            if (x + BallRadius > BoardX && x - BallRadius < BoardBack)
            {
                // The face is chosen by where the ball was on the previous step. A ball coming
                // from the court side is placed in front of the face and sent back if it was
                // moving toward the board. A ball behind the board is placed behind it.
                if (xPrev <= 12.83f)
                {
                    p.X = side * (BoardX - BallRadius);
                    if (v.X * side > 0f)
                    {
                        v.X = -v.X * 0.6f;
                    }
                }
                else
                {
                    p.X = side * (BoardBack + BallRadius);
                    if (v.X * side < 0f)
                    {
                        v.X = -v.X * 0.6f;
                    }
                }
                if (Time - lastBoardEvent > 0.1f)
                {
                    Emit(Dunk98SimEventType.Backboard, -1, -1, 0, p);
                    lastBoardEvent = Time;
                }
            }
        }

        /// <summary>
        /// Gives a low loose ball (below 1.35 m) to the nearest player within 0.62 m. Players in
        /// any action except a catch or steal are skipped, and an action in progress is ended so
        /// the holder is free.
        /// </summary>
        private void PickUps()
        {
            if (BallPosition.Y > 1.35f)
            {
                return;
            }
            int best = -1;
            float bestD = 0.62f;
            for (int i = 0; i < Players.Length; i++)
            {
                Dunk98SimPlayer p = Players[i];
                if (p.InAction && p.Motion != Dunk98Motion.Catch && p.Motion != Dunk98Motion.Steal)
                {
                    continue;
                }
                float d = Dunk98SimMath.Dist(p.BodyX, p.BodyZ, BallPosition.X, BallPosition.Z);
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            if (best >= 0)
            {
                Dunk98SimPlayer p = Players[best];
                if (p.InAction)
                {
                    EndAction(p);
                }
                GiveBall(best, true);
            }
        }
    }
}
