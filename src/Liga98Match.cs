/*
 * Simulates one football match tick by tick and draws every random choice from one seeded Rng.
 * Each Step first runs the phase timers, then in order: predicts the ball, assigns and runs the
 * AI, applies the held human input, moves players, fires pending kicks and tackles, moves the ball
 * and advances the clock. A kick has two stages: StartKick stores the aim and a contact countdown,
 * and ReleaseKick launches the ball when the countdown reaches zero. BeginRestart places a dead
 * ball and its taker, and play becomes Live again only when the taker's kick is released. Events
 * emitted during a tick can be read through GetEvent until the next Step clears them, and Hash
 * folds the whole state in a fixed order.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One football match — run at the same fixed tick as the engine (60 Hz).
    /// The scene calls SetHumanInput() then Step() once per tick, and events
    /// come back through GetEvent(). No UnityEngine references, so the whole
    /// match logic runs under the test harness.
    /// </summary>
    public sealed class Liga98Match
    {
        //-------------------------------------------------------------------
        // Tuning. Metres and seconds throughout.
        //-------------------------------------------------------------------
        internal const float KeeperDiveLead = 0.45f;
        internal const float KeeperRushDepth = 4.0f;
        internal const float KeeperRushWidth = 3.0f;
        internal const float SmotherReach = 1.4f; // a keeper smothers a carrier closer than this
        internal const float SmotherChance = 0.5f; // chance to take the ball, scaled by keeper skill
        /// <summary>
        /// Time to charge a shot from zero to full power: each tick the button is held adds Dt /
        /// ShootChargeSeconds, so full power arrives after 54 ticks.
        /// </summary>
        public const float ShootChargeSeconds = 0.9f;
        /// <summary>
        /// UpdateFirstTime cancels a primed strike once FirstTimeTicks passes this, or as soon as
        /// the ball stops being a free ball last touched by the human's team.
        /// </summary>
        internal const int FirstTimeWindowTicks = 180; // 3 s window for an on-the-run strike
        internal const float FirstTimeMinPower = 0.3f; // an on-the-run strike is never below this
        internal const float ThrowInKeepAway = 3.0f;   // opponents stand this far from a throw-in
        internal const float HumanPostInset = 0.45f;   // aim this far inside the post
        internal const float HumanPostInsetPerM = 0.03f; // plus this per metre from the goal line
        internal const float HumanShotErrorDeg = 3.0f; // human shot deviation
        /// <summary>
        /// When set, ReleaseKick gives the controlled player's shots zero angular error, and
        /// HumanShot forces full power with a fixed aim height of CheatShotAimY.
        /// </summary>
        public bool CheatShotsOnTarget;              // tests only: make human shots always on target

        public const int TicksPerSecond = 60;
        /// <summary>
        /// Every per-second rate in the file is multiplied by Dt, while timers are counted in
        /// ticks, so a change to TicksPerSecond changes how long each tick-counted limit lasts.
        /// </summary>
        public const float Dt = 1f / TicksPerSecond;

        public const float BallRadius = 0.11f;
        public const float CheatShotAimY = 1.3f;
        public const float Gravity    = 9.81f;

        /// <summary>
        /// Capacity of the per-tick event buffer; Emit silently drops anything past this count
        /// until the next Step resets EventCount.
        /// </summary>
        public const int MaxEvents = 64;
        public const int KeeperMaxHoldTicks = 180;
        public const int CpuRestartMaxTicks = 240;
        /// <summary>
        /// Ticks a controlled restart taker gets before the restart is taken for him; a free-kick
        /// shot he is still charging fires one tick before this.
        /// </summary>
        public const int HumanRestartAutoTicks = 360;
        public const int HumanRestartMinTicks = 30;   // the human's window starts here regardless
        internal const float FreeKickShootQuality = 0.25f; // shot quality at or above this and they shoot
        /// <summary>
        /// 40 steps of 0.05 s cover 2 s of predicted flight, filling indices 0..40 of PredX, PredY
        /// and PredZ.
        /// </summary>
        public const int PredictCount = 40; // steps of predicted ball flight
        public const float PredictDt = 0.05f; // seconds per prediction step

        /// <summary>
        /// Kick kinds stored in Liga98Player.KickKind; 0 means no kick is pending, and ReleaseKick
        /// relies on that to fire each kick only once.
        /// </summary>
        internal const int KickGround   = 1;
        internal const int KickLofted   = 2;
        internal const int KickCross    = 3;
        internal const int KickShot     = 4;
        internal const int KickThrowIn  = 5;
        internal const int KickPunt     = 6;
        internal const int KickKeeperThrow = 7;

        /// <summary>
        /// Rolling deceleration is RollC + RollK × speed: a ball at 10 m/s slows by 0.9 + 3.5 = 4.4
        /// m/s², losing about 0.073 m/s per tick. GroundPassSpeed inverts the same law.
        /// </summary>
        internal const float RollC   = 0.9f;   // rolling friction, m/s^2
        internal const float RollK   = 0.35f;  // speed-proportional roll friction, 1/s
        internal const float AirDrag = 0.04f;  // 1/s
        /// <summary>
        /// A landing ball falling faster than 1.2 m/s bounces with half its vertical speed and
        /// keeps 85% of its horizontal speed; slower landings turn into rolling.
        /// </summary>
        internal const float BounceK = 0.5f;   // vertical restitution
        internal const float BounceFriction = 0.85f;

        /// <summary>
        /// Top speeds before scaling: MovePlayers multiplies them by the player's Pace and the
        /// team's SpeedScale, and also by CarrierFactor for the player on the ball.
        /// </summary>
        internal const float RunSpeed    = 6.3f;
        internal const float SprintSpeed = 8.3f;
        internal const float CarrierFactor = 0.88f;
        /// <summary>
        /// Maximum change of velocity per second; per tick that is 16/60 ≈ 0.27 m/s, so getting
        /// from rest to 6.3 m/s takes about 24 ticks.
        /// </summary>
        internal const float Accel       = 16f;
        internal const float TurnRate    = 11f;

        /// <summary>
        /// Reach that ResolveControl uses for ordinary players; a keeper at his own goal gets
        /// larger values scaled by KeeperSkill.
        /// </summary>
        internal const float ControlRadius = 0.62f;
        internal const float ControlHeight = 0.95f;
        /// <summary>
        /// Minimum gap that Separate enforces between any two players each tick.
        /// </summary>
        internal const float SeparationDist = 0.7f;

        /// <summary>
        /// From full stamina a player can sprint for about 9 s (1 / 0.11) before becoming
        /// exhausted; recovering from empty back to the 0.3 exhaustion threshold takes 5 s.
        /// </summary>
        internal const float StaminaDrain   = 0.11f; // per second while sprinting
        internal const float StaminaRecover = 0.06f; // per second otherwise

        /// <summary>
        /// Cap on lateral dive speed, multiplied by KeeperSkill; MovePlayers also stops the dive
        /// once the hand reaches DiveTargetZ.
        /// </summary>
        internal const float KeeperDiveSpeed = 4f;
        /// <summary>
        /// Distance from the keeper's body to his hand along the dive direction. It is used both to
        /// steer the dive and to place the hand's reach in ResolveControl.
        /// </summary>
        internal const float DiveHandOffset = 0.35f;
        internal const float KeeperDiveRadius = 0.7f;
        internal const int PointBlankTicks = 6;

        /// <summary>
        /// Both distances are measured from the slider's foot point. Missing the ball but coming
        /// within SlideFoulBodyReach of the carrier is a foul, and so is a slide that reaches the
        /// ball, loses the duel and is still within SlideMissBodyReach of him.
        /// </summary>
        internal const float SlideFoulBodyReach = 0.6f;
        internal const float SlideMissBodyReach = 0.9f;

        //-------------------------------------------------------------------
        // Configuration — set at construction, never changed mid-match.
        //-------------------------------------------------------------------
        public readonly Liga98MatchSettings Settings;
        /// <summary>
        /// A null Size in the settings falls back to the full eleven-a-side definition; Pitch and
        /// TeamSize are copied from it.
        /// </summary>
        public readonly Liga98MatchSizeDef Size;
        public readonly Liga98PitchDef Pitch;
        public readonly int TeamSize;
        /// <summary>
        /// Both teams field TeamSize players, so PlayerCount is always 2 × TeamSize.
        /// </summary>
        public readonly int PlayerCount;

        // Whether the away side wears its change kit; set once per match.
        public readonly bool AwayAltKit;

        /// <summary>
        /// Indexed as team × TeamSize + slot, so slot 0 of each team is its keeper, which the
        /// constructor enforces. Keeper() and the AI loops that start at slot 1 depend on that
        /// layout.
        /// </summary>
        public readonly Liga98Player[] Players;

        //-------------------------------------------------------------------
        // State a scene reads between ticks.
        //-------------------------------------------------------------------
        public float BallX, BallY, BallZ;
        /// <summary>
        /// Ball velocity in m/s on the same axes as the position: x along the pitch between the
        /// goals, y up (BallY is BallRadius on the grass), z across the width.
        /// </summary>
        public float BallVX, BallVY, BallVZ;
        /// <summary>
        /// UpdateBall integrates physics only for Free. Dead leaves the ball on its spot, or with a
        /// throw-in taker; Held and Owned pin it to a player's hands or feet.
        /// </summary>
        public Liga98BallState BallState;
        /// <summary>
        /// Set by ReleaseKick only for shots, and cleared by any control, save, block, post, goal
        /// or restart; CheckLines reports near misses from it and ResolveControl counts saves.
        /// </summary>
        internal bool ShotInFlight;
        /// <summary>
        /// Team of the last kicker; together with ShotInFlight it tells ResolveControl whether a
        /// keeper is stopping the other side's shot.
        /// </summary>
        internal int ShotTeam;
        /// <summary>
        /// Ticks the keeper has held the ball; UpdateHolds releases it at KeeperReleaseAt, or after
        /// 164 ticks at the latest.
        /// </summary>
        public int KeeperHoldTicks;
        internal int KeeperReleaseAt;

        /// <summary>
        /// Restart, Live, Goal, HalfTime or FullTime; Step, UpdateClock and the think functions all
        /// branch on it.
        /// </summary>
        public Liga98Phase Phase;
        public readonly int Halves;
        public readonly int HalfTicks;
        /// <summary>
        /// Ticks elapsed in the current half; UpdateClock advances it only during Live and Restart,
        /// and EndHalf fires when it reaches HalfTicks.
        /// </summary>
        public int HalfClockTicks;
        /// <summary>
        /// Ticks since the phase last changed; the Goal and HalfTime phases end when it reaches
        /// GoalHoldTicks or HalfTimeTicks.
        /// </summary>
        public int PhaseTicks;
        /// <summary>
        /// Counts every Step call, stoppages included.
        /// </summary>
        public int Tick;
        public int RegulationTicks; // counts on across both halves

        public bool MatchOver;

        //-------------------------------------------------------------------
        // Match state.
        //-------------------------------------------------------------------
        internal readonly int GoalHoldTicks;
        /// <summary>
        /// Length of the half-time break in ticks, at least 1; GoalHoldTicks above is at least
        /// HumanRestartMinTicks.
        /// </summary>
        internal readonly int HalfTimeTicks;
        /// <summary>
        /// Team that takes the next kick-off: the conceding team after a goal, and the team that
        /// did not start the match at the second half.
        /// </summary>
        internal int NextKickOffTeam;

        // AI assignments, rebuilt every tick by PrepareAi.
        private readonly int[] chaser = new int[2];
        /// <summary>
        /// Flattened as team × 3 + n, where n = 0 is the presser who goes for the ball;
        /// presserCount says how many entries of each team are valid this tick. chaser holds each
        /// team's player for a free ball.
        /// </summary>
        private readonly int[] presser = new int[6]; // up to three per team
        private readonly int[] presserCount = new int[2];
        /// <summary>
        /// Per team, the team-mate nearest the carrier who moves into support; -1 when the team
        /// does not own the ball.
        /// </summary>
        private readonly int[] supporter = new int[2];
        /// <summary>
        /// Team of the player owning or holding the ball this tick, or -1 when the ball is free or
        /// dead.
        /// </summary>
        private int ownerTeam = -1;

        public readonly int[] Clubs = new int[2];          // home first
        public readonly int[] Score = new int[2];
        /// <summary>
        /// Per-team counters for goals, shots, passes, tackles, saves, corners, fouls and
        /// possession ticks, updated as the events happen.
        /// </summary>
        public readonly Liga98TeamStats[] Stats = new[] { new Liga98TeamStats(), new Liga98TeamStats() };

        /// <summary>
        /// Per-team difficulty row; a human team always uses row 1, whatever its difficulty
        /// setting.
        /// </summary>
        internal readonly Liga98DifficultyDef[] Skill = new Liga98DifficultyDef[2];
        public readonly Liga98FormationDef[] Form = new Liga98FormationDef[2];
        internal readonly Liga98StyleDef[] Style = new Liga98StyleDef[2];
        /// <summary>
        /// Player index of each team's star, or -1 when the club has no valid star slot or plays
        /// the size's default formation.
        /// </summary>
        public readonly int[] Star = { -1, -1 };
        /// <summary>
        /// Type of the pending restart; ReleaseKick sets it to None when the restart is taken.
        /// </summary>
        public Liga98RestartType RestartType;
        public int RestartTeam;
        /// <summary>
        /// Ball spot of the restart, the centre that KeepAway and the legality checks measure from.
        /// </summary>
        public float RestartX, RestartZ;
        /// <summary>
        /// Ticks since BeginRestart; a CPU taker waits until RestartTakeAt, and a human taker may
        /// act once this reaches HumanRestartMinTicks.
        /// </summary>
        public int RestartTicks;
        /// <summary>
        /// Tick count at which the taker kicks on his own: a random delay capped at 210, or
        /// HumanRestartAutoTicks when the taker is controlled.
        /// </summary>
        internal int RestartTakeAt;
        /// <summary>
        /// True from TakeRestart until the taker's kick is released, so neither the human nor the
        /// automatic path can start the restart twice.
        /// </summary>
        public bool RestartTaking;

        public readonly int HumanTeam; // -1 for auto vs auto
        /// <summary>
        /// Index of the player owning or holding the ball, or -1; it is meaningful only while
        /// BallState is Owned or Held.
        /// </summary>
        public int BallOwner = -1;
        /// <summary>
        /// Last player and team to touch the ball; they decide throw-ins, corners versus goal
        /// kicks, and own goals.
        /// </summary>
        public int LastTouch = -1;
        public int LastTouchTeam = -1;
        /// <summary>
        /// Team credited with possession; it changes when the other team gains the ball or kicks
        /// it, and it feeds the possession stat.
        /// </summary>
        public int PossessionTeam = -1;
        /// <summary>
        /// Intended receiver of the pass in flight; he chases the free ball alongside the chaser,
        /// and any control or restart clears him.
        /// </summary>
        internal int PassReceiver = -1;
        internal int BallKickAge = 999; // ticks since the ball left someone's foot
        public int Half = 1;
        public int Winner = -1;
        /// <summary>
        /// Index of the player taking the pending restart; he is kept out of Separate's pushes and
        /// stands still until his kick.
        /// </summary>
        public int RestartTaker = -1;
        /// <summary>
        /// Index of the human-controlled player, or -1; SetControlled keeps it in step with each
        /// player's Controlled flag.
        /// </summary>
        public int ControlledPlayer = -1;
        public bool ShootCharging;
        /// <summary>
        /// 0..1 charge of the shot the human is winding up.
        /// </summary>
        public float ShootPower;
        internal int FirstTimeTicks = -1; // -1: not primed, else ticks spent in the window
        /// <summary>
        /// Snapshot written by SetHumanInput and read by ApplyHuman; PrevPass and PrevShoot keep
        /// last tick's buttons so that presses are detected on the rising edge.
        /// </summary>
        internal Liga98Input HumanIn;
        internal bool PrevPass;
        internal bool PrevShoot;
        /// <summary>
        /// Ticks the shoot button was held while a first-time strike was primed; it is turned into
        /// starting power when the ball arrives.
        /// </summary>
        internal int FirstTimeHeld;

        /// <summary>
        /// Reused every tick: Step sets EventCount to 0 and Emit writes from the start again, so
        /// callers must read events between Step calls.
        /// </summary>
        private readonly Liga98Event[] events = new Liga98Event[MaxEvents];
        public int EventCount;
        /// <summary>
        /// Predicted ball positions: index 0 is the current position and index i the position after
        /// i × PredictDt seconds.
        /// </summary>
        internal readonly float[] PredX = new float[PredictCount + 1];
        internal readonly float[] PredY = new float[PredictCount + 1];
        internal readonly float[] PredZ = new float[PredictCount + 1];
        /// <summary>
        /// Seeded from the settings; every random decision in the match draws from it, and its
        /// state is part of Hash.
        /// </summary>
        internal Liga98Rng Rng;

        //-------------------------------------------------------------------
        // Construction
        //-------------------------------------------------------------------
        public Liga98Match(Liga98MatchSettings settings)
        {
            // Null settings throw; a null Size is replaced by the full eleven-a-side definition.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Size = settings.Size ?? Liga98Tables.Full11;
            Pitch = Size.Pitch;
            TeamSize = Size.TeamSize;
            // The size's own formation must fill every slot and put the keeper in slot 0, because
            // Keeper() and the AI treat slot 0 as the goalkeeper.
            if (Size.Formation.Roles.Length != TeamSize || Size.Formation.Roles[0] != Liga98Role.Keeper)
                throw new ArgumentException("formation does not match the team size or slot 0 is not the keeper");
            PlayerCount = TeamSize * 2;
            // Halves is clamped to 1 or 2. HalfTicks is at least one second: a HalfSeconds of 0.2
            // still gives 60 ticks, and 45 s gives 2700.
            Halves = settings.Halves < 1 ? 1 : settings.Halves > 2 ? 2 : settings.Halves;
            HalfTicks = Math.Max(TicksPerSecond, (int)Math.Round(settings.HalfSeconds * TicksPerSecond));
            // The goal hold lasts at least HumanRestartMinTicks, and half time at least one tick.
            GoalHoldTicks = Math.Max(HumanRestartMinTicks, (int)Math.Round(settings.GoalHoldSeconds * TicksPerSecond));
            HalfTimeTicks = Math.Max(1, (int)Math.Round(settings.HalfTimeSeconds * TicksPerSecond));
            // Any value other than 0 or 1 makes both teams computer-run.
            HumanTeam = settings.HumanTeam < 0 || settings.HumanTeam > 1 ? -1 : settings.HumanTeam;

            Clubs[0] = settings.HomeClub;
            Clubs[1] = settings.AwayClub;
            AwayAltKit = Liga98Tables.AwayUsesAltKit(settings.HomeClub, settings.AwayClub);
            Skill[0] = Liga98Tables.Difficulties[(int)settings.HomeDifficulty];
            Skill[1] = Liga98Tables.Difficulties[(int)settings.AwayDifficulty];
            // A human controls one player, not a whole team.
            if (HumanTeam >= 0) Skill[HumanTeam] = Liga98Tables.Difficulties[1];

            Rng = new Liga98Rng(settings.Seed);
            Players = new Liga98Player[PlayerCount];
            for (int t = 0; t < 2; t++)
            {
                var club = Liga98Tables.Clubs[Clubs[t]];
                // A club's own formation is used only if it matches the team size and keeps the
                // keeper in slot 0. Otherwise the size's formation is used and the club has no
                // star.
                bool own = club.Formation != null && club.Formation.Roles.Length == TeamSize
                           && club.Formation.Roles[0] == Liga98Role.Keeper;
                Form[t] = own ? club.Formation : Size.Formation;
                Style[t] = club.Style ?? Liga98Tables.Styles[0];
                // The star's index is the club's star slot offset by team × TeamSize, provided the
                // slot is in range.
                Star[t] = own && club.StarSlot >= 0 && club.StarSlot < TeamSize
                          ? t * TeamSize + club.StarSlot : -1;
                for (int i = 0; i < TeamSize; i++)
                {
                    // Attributes come from the club. Keeper skill is also multiplied by the team's
                    // difficulty reach, after the human override above, so a star keeper's boost
                    // multiplies that product.
                    var p = new Liga98Player
                    {
                        Index = t * TeamSize + i,
                        Team = t,
                        Slot = i,
                        Number = Form[t].Numbers[i],
                        Role = Form[t].Roles[i],
                        Pace = club.Pace,
                        Passing = club.Passing,
                        Shooting = club.Shooting,
                        KeeperSkill = club.Keeper * Skill[t].KeeperReach,
                        KickTarget = -1, TackleVictim = -1,
                    };
                    // The star gets one attribute multiplied by StarBoost; any attribute other
                    // than pace, passing or shooting boosts keeper skill.
                    if (p.Index == Star[t])
                        switch (club.StarAttribute)
                        {
                            case Liga98Attribute.Pace:     p.Pace *= club.StarBoost;     break;
                            case Liga98Attribute.Passing:  p.Passing *= club.StarBoost;  break;
                            case Liga98Attribute.Shooting: p.Shooting *= club.StarBoost; break;
                            default:                       p.KeeperSkill *= club.StarBoost; break;
                        }
                    Players[p.Index] = p;
                }
            }

            // Any value other than 1 gives team 0 the opening kick-off.
            NextKickOffTeam = settings.FirstKickOffTeam == 1 ? 1 : 0;
            // Leaves the match waiting at the opening kick-off, then clears the events
            // BeginRestart emitted during construction.
            BeginRestart(Liga98RestartType.KickOff, NextKickOffTeam, 0f, 0f);
            EventCount = 0;
        }

        /// <summary>
        /// Valid for i from 0 to EventCount - 1 after the latest Step; entries past that hold stale
        /// data.
        /// </summary>
        public Liga98Event GetEvent(int i) { return events[i]; }
        public float ClockSeconds => HalfClockTicks * Dt;
        public float RegulationSeconds => RegulationTicks * Dt;
        /// <summary>0..90 over two halves, 0..45 in one.</summary>
        public int DisplayMinute => (Half - 1) * 45 + (int)Math.Min(45L, HalfClockTicks * 45L / HalfTicks);

        // Team 0 starts by attacking right (+x) in the first half.

        public int AttackDir(int team) { return ((team == 0) != (Half == 1)) ? -1 : 1; }
        /// <summary>
        /// The goal a team attacks sits at AttackDir × HalfLength, and its own goal at the opposite
        /// end.
        /// </summary>
        public float GoalX(int team) { return AttackDir(team) * Pitch.HalfLength; }
        public float OwnGoalX(int team) { return -AttackDir(team) * Pitch.HalfLength; }
        /// <summary>
        /// Slot 0 of the team's block in Players.
        /// </summary>
        public Liga98Player Keeper(int team) { return Players[team * TeamSize]; }

        // The box belongs to its own team's goal whatever the half.
        public bool InOwnBox(int team, float x, float z)
        {
            // Flips x so that the team's own goal lies at +HalfLength, then tests the box depth,
            // allows up to 0.5 m behind the goal line, and allows half the box width either side
            // of the centre.
            float sign = -AttackDir(team);
            return x * sign >= Pitch.HalfLength - Pitch.BoxDepth
                && x * sign <= Pitch.HalfLength + 0.5f
                && Math.Abs(z) <= Pitch.BoxWidth * 0.5f;
        }

        //-------------------------------------------------------------------
        // The scene writes this once per tick, before Step(). Step reads only
        // the held snapshot, never live input.
        //-------------------------------------------------------------------

        public void SetHumanInput(in Liga98Input input) { HumanIn = input; }

        //-------------------------------------------------------------------
        // Tick
        //-------------------------------------------------------------------

        public void Step()
        {
            // Events from the previous tick are discarded here, so a scene must read them before
            // calling Step again.
            EventCount = 0;
            ++Tick;
            ++PhaseTicks;

            // Phase timers run before the simulation, so a finished goal hold or half-time break
            // sets up the next kick-off within this same tick.
            switch (Phase)
            {
                case Liga98Phase.Restart:
                    ++RestartTicks;
                    break;
                case Liga98Phase.Goal:
                    if (PhaseTicks >= GoalHoldTicks) BeginRestart(Liga98RestartType.KickOff, NextKickOffTeam, 0f, 0f);
                    break;
                case Liga98Phase.HalfTime:
                    if (PhaseTicks >= HalfTimeTicks) StartSecondHalf();
                    break;
            }

            // The order matters. The prediction feeds PrepareAi's intercept times and the keeper;
            // AI and human input set desired velocities before MovePlayers applies them; pending
            // kicks fire in UpdateActions before UpdateBall moves the released ball.
            PredictBall();
            PrepareAi();
            ThinkAll();
            ApplyHuman();
            // A restart is taken once its delay has run out, but it waits while the human's
            // defender stands somewhere illegal, for at most 210 ticks. ApplyHuman runs before
            // this check, so a human taker's press on the same tick comes first.
            if (Phase == Liga98Phase.Restart && !RestartTaking && RestartTicks >= RestartTakeAt)
            {
                if (HumanOpponentClear() || RestartTicks >= 210) TakeRestart(false, 0f, 0f, -1f);
            }
            MovePlayers();
            UpdateActions();
            UpdateBall();
            UpdateHolds();
            UpdateClock();

            // Stored after the whole tick so that the next tick can detect fresh presses.
            PrevPass = HumanIn.Pass;
            PrevShoot = HumanIn.Shoot;
        }

        //-------------------------------------------------------------------
        // The half clock runs while the ball is live and during restarts;
        // it stops for goals and half time.
        //-------------------------------------------------------------------

        private void UpdateClock()
        {
            // The clock runs through restarts too, but the possession stat counts only live ticks;
            // a half that runs out during a restart still ends.
            if (Phase != Liga98Phase.Live && Phase != Liga98Phase.Restart) return;
            ++HalfClockTicks;
            ++RegulationTicks;
            if (Phase == Liga98Phase.Live && PossessionTeam >= 0) Stats[PossessionTeam].PossessionTicks++;
            if (HalfClockTicks >= HalfTicks) EndHalf();
        }

        private void EndHalf()
        {
            // Clears ball and player actions so that nothing pending, such as a kick wind-up or a
            // charged shot, carries over into the break.
            StopBall();
            BallState = Liga98BallState.Dead; BallOwner = -1;
            ShotInFlight = false;
            PassReceiver = -1;
            ShootCharging = false; ShootPower = 0f;
            for (int i = 0; i < PlayerCount; i++) ClearAction(Players[i]);
            // With Halves set to 1 the match goes straight to full time after the first half.
            if (Half < Halves)
            {
                Emit(Liga98EventKind.Whistle, -1, -1, 2, 0f);
                Emit(Liga98EventKind.HalfTime, -1, -1, 0, 0f);
                Phase = Liga98Phase.HalfTime; PhaseTicks = 0;
            }
            else
            {
                MatchOver = true;
                // Winner is -1 for a draw; the winning side celebrates while everyone else goes
                // idle.
                Winner = Score[0] > Score[1] ? 0 : Score[1] > Score[0] ? 1 : -1;
                Phase = Liga98Phase.FullTime; PhaseTicks = 0;
                Emit(Liga98EventKind.Whistle, -1, -1, 3, 0f);
                Emit(Liga98EventKind.FullTime, -1, Winner, Winner, 0f);
                for (int i = 0; i < PlayerCount; i++)
                {
                    var p = Players[i];
                    StartPose(p, Winner >= 0 && p.Team == Winner ? Liga98Action.Celebrate : Liga98Action.Idle);
                }
            }
        }

        private void StartSecondHalf()
        {
            // Stamina is fully restored for the second half; HalfClockTicks starts again while
            // RegulationTicks keeps counting.
            ++Half;
            HalfClockTicks = 0;
            for (int i = 0; i < PlayerCount; i++) { Players[i].Stamina = 1f; Players[i].Exhausted = false; }
            NextKickOffTeam = Settings.FirstKickOffTeam == 1 ? 0 : 1; // the other team restarts the second half
            BeginRestart(Liga98RestartType.KickOff, NextKickOffTeam, 0f, 0f);
        }

        // Leaves the match holding a dead ball, players assigned, waiting.
        private void BeginRestart(Liga98RestartType type, int team, float x, float z)
        {
            // Resets every piece of in-play state (shot, pass, shot charge, keeper hold) before
            // the ball is placed.
            Phase = Liga98Phase.Restart;
            PhaseTicks = 0;
            RestartType = type;
            RestartTeam = team;
            RestartTicks = 0;
            RestartTaking = false;
            ShotInFlight = false;
            PassReceiver = -1;
            ShootCharging = false; ShootPower = 0f;
            KeeperHoldTicks = 0;
            StopBall();
            BallState = Liga98BallState.Dead;
            BallOwner = -1;
            // Pending kicks and tackles are cancelled for everyone, but players who are falling,
            // getting up or sliding keep their animation and lock.
            for (int i = 0; i < PlayerCount; i++)
            {
                var p = Players[i];
                p.ContactIn = 0; p.KickKind = 0; p.TackleKind = 0; p.HoldTicks = 0;
                bool ownedFall = p.Action == Liga98Action.Fall || p.Action == Liga98Action.GetUp || p.Action == Liga98Action.Slide;
                if (!ownedFall) ClearAction(p);
            }
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth;
            // For corners and goal kicks only the signs of x and z matter: callers pass the end
            // and side where the ball went out, and the spot is built from the pitch dimensions.
            float sx = x >= 0 ? 1f : -1f, sz = z >= 0 ? 1f : -1f;
            Liga98Player taker;
            switch (type)
            {
                case Liga98RestartType.KickOff:
                    PlaceKickOff(team);
                    taker = Players[team * TeamSize + Form[team].KickTakerSlot];
                    x = 0; z = 0;
                    break;
                case Liga98RestartType.ThrowIn:
                    // Throw-in: x stays 1 m from each goal line, the ball sits on the touchline,
                    // and the nearest outfield player stands 0.4 m outside it.
                    x = Clamp(x, -hl + 1f, hl - 1f); z = sz * hw;
                    taker = NearestOutfield(team, x, z, -1);
                    Place(taker, x, sz * (hw + 0.4f));
                    break;
                case Liga98RestartType.Corner:
                    // Corner: the ball goes 0.4 m inside both lines at that corner, and the taker
                    // stands 0.35 m outside both.
                    x = sx * (hl - 0.4f); z = sz * (hw - 0.4f);
                    taker = NearestOutfield(team, x, z, -1);
                    Place(taker, sx * (hl + 0.35f), sz * (hw + 0.35f));
                    Stats[team].Corners++;
                    break;
                case Liga98RestartType.FreeKick:
                    // A free-kick taker still locked in an animation is replaced by the next
                    // nearest team-mate, who stands 0.7 m behind the ball toward his own goal.
                    taker = NearestOutfield(team, x, z, -1);
                    if (taker.Locked) taker = NearestOutfield(team, x, z, taker.Index);
                    Place(taker, x - AttackDir(team) * 0.7f, z);
                    break;
                default:
                    // Goal kick: the ball goes on the corner of the six-yard box on the side where
                    // the ball went out, and the keeper stands 1.6 m nearer his goal line.
                    x = sx * (hl - Pitch.SixDepth); z = sz * Pitch.SixWidth * 0.5f;
                    taker = Keeper(team);
                    Place(taker, x + sx * 1.6f, z);
                    break;
            }
            RestartX = x; RestartZ = z;
            RestartTaker = taker.Index;
            BallX = x; BallZ = z; BallY = BallRadius;
            // Kick-off and free-kick takers face the goal they attack; the others face inward,
            // with the across-pitch direction weighted more than the length.
            if (type == Liga98RestartType.KickOff || type == Liga98RestartType.FreeKick)
                Face(taker, AttackDir(team), 0f);
            else Face(taker, -taker.X * 0.3f, -taker.Z);
            if (type == Liga98RestartType.ThrowIn)
            {
                // The throw-in taker holds the ball overhead at 2.1 m; UpdateBall keeps it with
                // him if he is moved.
                StartPose(taker, Liga98Action.ThrowIn);
                BallX = taker.X; BallZ = taker.Z; BallY = 2.1f;
            }
            // At a human restart the outfield taker comes under control. Otherwise control moves
            // only when nobody is controlled or at a kick-off, to the human team's outfielder
            // nearest the spot, skipping the taker at the human's own restart.
            if (HumanTeam >= 0)
            {
                if (team == HumanTeam && taker.Role != Liga98Role.Keeper) SetControlled(taker.Index);
                else if (ControlledPlayer < 0 || type == Liga98RestartType.KickOff)
                    SetControlled(NearestOutfield(HumanTeam, x, z, team == HumanTeam ? taker.Index : -1).Index);
            }
            var sk = Skill[team];
            // The delay is drawn with Rng.Range from the team's RestartDelayMin/Max. A kick-off
            // waits at least one second, any delay is capped at 210 ticks, and a controlled taker
            // gets HumanRestartAutoTicks instead.
            int tt = Rng.Range(sk.RestartDelayMin, sk.RestartDelayMax + 1);
            if (type == Liga98RestartType.KickOff && tt < TicksPerSecond) tt = TicksPerSecond; // the opening whistle
            RestartTakeAt = Math.Min(tt, 210);
            if (taker.Controlled) RestartTakeAt = HumanRestartAutoTicks;
            Emit(Liga98EventKind.Restart, taker.Index, team, (int)type, 0f);
        }

        private void PlaceKickOff(int team)
        {
            // Positions are worked out in a frame where the team attacks +x, then multiplied by
            // AttackDir.
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth, cr = Pitch.CentreRadius + 1f;
            for (int i = 0; i < PlayerCount; i++)
            {
                var p = Players[i];
                var f = Form[p.Team];
                // BaseA is scaled to 90% of the half length and moved 3 m back, then kept between
                // 1.5 m off the own goal line and 1 m short of halfway. On a 52.5 m half, BaseA
                // 0.5 gives 20.6, clamped to -1, and BaseA -0.6 gives -31.4.
                float x = Clamp(f.BaseA[p.Slot] * hl * 0.9f - 3f, -hl + 1.5f, -1f);
                float z = f.BaseZ[p.Slot] * hw * 0.9f;
                if (p.Role == Liga98Role.Keeper) { x = -hl + 1.5f; z = 0f; }
                else if (p.Team != team)
                {
                    // Players of the team not kicking off who stand inside the centre circle plus
                    // 1 m are pushed out radially to it; one standing on the centre spot goes
                    // straight back.
                    float d = (float)Math.Sqrt(x * x + z * z);
                    if (d < cr)
                    {
                        if (d < 0.01f) x = -cr; else { x *= cr / d; z *= cr / d; }
                    }
                }
                int dir = AttackDir(p.Team);
                // The taker stands 0.45 m behind the centre spot.
                if (p.Team == team && p.Slot == f.KickTakerSlot) { x = -0.45f; z = 0f; }
                ClearAction(p);
                Place(p, x * dir, z);
                p.Facing = dir > 0 ? 0f : MathF.PI;
                p.Action = Liga98Action.Idle; p.ActionTicks = 0;
            }
        }

        //-------------------------------------------------------------------
        // Taking a restart. CPU takers pick a pass; the human's direction comes
        // straight from input and falls back if there is nothing that way.
        //-------------------------------------------------------------------

        private void TakeRestart(bool useDir, float dirX, float dirZ, float shotPower)
        {
            // RestartTaking is set before the wind-up so the restart cannot start twice; the phase
            // stays Restart until ReleaseKick launches the ball.
            var p = Players[RestartTaker];
            RestartTaking = true;
            int tgt; int kind;
            float gx, gz;
            int dir = AttackDir(p.Team);
            float hl = Pitch.HalfLength;
            switch (RestartType)
            {
                case Liga98RestartType.KickOff:
                    // A kick-off goes to the human's chosen direction within 30 m, otherwise to
                    // the formation's kick partner.
                    tgt = useDir ? BestPassHuman(p, dirX, dirZ, 30f) : -1;
                    if (tgt < 0) tgt = p.Team * TeamSize + Form[p.Team].KickPartnerSlot;
                    kind = KickGround;
                    Emit(Liga98EventKind.Whistle, p.Index, p.Team, 1, 0f);
                    break;
                case Liga98RestartType.ThrowIn:
                    // Throw-ins reach 22 m; if nothing qualifies, the nearest outfield team-mate
                    // is the target.
                    tgt = useDir ? BestPassHuman(p, dirX, dirZ, 22f) : BestPass(p, 22f, out _, out _);
                    if (tgt < 0) tgt = NearestOutfield(p.Team, p.X, p.Z, p.Index).Index;
                    kind = KickThrowIn;
                    break;
                case Liga98RestartType.Corner:
                    // A CPU corner goes to the freest team-mate in or near the box; with no
                    // target, the fallback below aims at the middle of the box.
                    tgt = useDir ? BestPassHuman(p, dirX, dirZ, 45f) : BestBoxTarget(p);
                    kind = KickCross;
                    break;
                case Liga98RestartType.FreeKick:
                    // A human free kick with a charged shot (shotPower ≥ 0) is struck at goal. A
                    // CPU takes a direct shot when ShotQuality reaches FreeKickShootQuality, with
                    // the same power and height formulas as open-play shots.
                    if (useDir && shotPower >= 0f) { HumanShot(p, shotPower, dirZ); return; }
                    if (!useDir && ShotQuality(p, out float aimZ) >= FreeKickShootQuality)
                    {
                        float sp = 0.5f + Rng.Next() * 0.35f;
                        float sy = 0.3f + Rng.Next() * 1.4f;
                        StartKick(p, KickShot, -1, GoalX(p.Team), aimZ, sy, sp);
                        return;
                    }
                    // Otherwise the ball is passed within 45 m, and played along the ground only
                    // within 28 m with no opponent within 1 m of the lane.
                    tgt = useDir ? BestPassHuman(p, dirX, dirZ, 45f) : -1;
                    if (tgt < 0) tgt = BestPass(p, 45f, out _, out _);
                    kind = KickLofted;
                    if (tgt >= 0)
                    {
                        var r = Players[tgt];
                        if (Dist(p.X, p.Z, r.X, r.Z) <= 28f && LaneClear(p.Team, p.X, p.Z, r.X, r.Z) >= 1f)
                            kind = KickGround;
                    }
                    break;
                default: // GoalKick: the keeper
                    // Goal kicks are lofted to the best pass within 60 m.
                    tgt = BestPass(p, 60f, out _, out _);
                    kind = KickLofted;
                    break;
            }
            (gx, gz) = tgt >= 0 ? (Players[tgt].X, Players[tgt].Z) : (dir * (hl - Pitch.BoxDepth * 0.6f), (0f));
            StartKick(p, kind, tgt, gx, gz, 0f, 0.5f);
        }

        //-------------------------------------------------------------------
        // Ball physics
        //-------------------------------------------------------------------

        private void StopBall() { BallVX = BallVY = BallVZ = 0f; }

        private void UpdateBall()
        {
            // The previous position is kept so that line crossings and control test the path swept
            // during this tick, not just the end point.
            float prevX = BallX, prevY = BallY, prevZ = BallZ;
            switch (BallState)
            {
                case Liga98BallState.Dead:
                    // A dead ball moves only with a throw-in taker; any other dead ball stays on
                    // its spot.
                    if (Phase == Liga98Phase.Restart && RestartType == Liga98RestartType.ThrowIn && RestartTaker >= 0)
                    {
                        var t = Players[RestartTaker];
                        BallX = t.X; BallZ = t.Z; BallY = 2.1f;
                    }
                    return;
                case Liga98BallState.Held:
                {
                    var c = Players[BallOwner];
                    // Held: the ball sits 0.3 m in front of the keeper at 1.15 m and moves with
                    // him.
                    BallX = c.X + MathF.Cos(c.Facing) * 0.3f;
                    BallZ = c.Z + MathF.Sin(c.Facing) * 0.3f;
                    BallY = 1.15f;
                    BallVX = c.VX; BallVY = 0f; BallVZ = c.VZ;
                    return;
                }
                case Liga98BallState.Owned:
                {
                    var c = Players[BallOwner];
                    // A carrier who falls, gets up or slides loses the ball at once; it becomes
                    // free and is integrated from its current velocity in this same tick.
                    if (c.Action == Liga98Action.Fall || c.Action == Liga98Action.GetUp || c.Action == Liga98Action.Slide)
                    { BallState = Liga98BallState.Free; BallOwner = -1; break; }
                    // Owned: the ball sits 0.55 m ahead of the carrier on the grass, and a dribble
                    // over a line is checked like a free ball.
                    BallX = c.X + MathF.Cos(c.Facing) * 0.55f;
                    BallZ = c.Z + MathF.Sin(c.Facing) * 0.55f;
                    BallY = BallRadius;
                    BallVX = c.VX; BallVY = 0f; BallVZ = c.VZ;
                    if (Phase == Liga98Phase.Live) CheckLines(prevX, prevY, prevZ);
                    return;
                }
            }

            // BallKickAge counts ticks of free flight since the last kick.
            if (BallKickAge < 999) ++BallKickAge;
            IntegrateBall(ref BallX, ref BallY, ref BallZ, ref BallVX, ref BallVY, ref BallVZ, Dt);

            // After a goal the ball keeps moving but is confined to the net; control and lines
            // apply only in live play.
            if (Phase == Liga98Phase.Goal) { KeepInNet(); return; }
            if (Phase != Liga98Phase.Live) return;
            ResolveControl(prevX, prevY, prevZ);
            if (BallState == Liga98BallState.Free) CheckLines(prevX, prevY, prevZ);
        }

        /// <summary>
        /// Updates velocity first, then moves with the new velocity, then resolves ground contact.
        /// PredictBall calls it too, so the real ball and its forecast share the same physics.
        /// </summary>
        internal static void IntegrateBall(ref float x, ref float y, ref float z, ref float vx, ref float vy, ref float vz, float dt)
        {
            // Gravity and air drag apply only to a ball above the ground or with vertical speed;
            // drag acts on the horizontal components only.
            if (y > BallRadius + 1e-3f || vy > 1e-3f || vy < -1e-3f)
            {
                vy -= Gravity * dt;
                float df = 1f - AirDrag * dt;
                vx *= df; vz *= df;
            }
            x += vx * dt; y += vy * dt; z += vz * dt;

            if (y <= BallRadius) // rolling contact
            {
                y = BallRadius;
                // Landing at -5 m/s gives +2.5 m/s upward and cuts horizontal speed by 15%;
                // landing at -1 m/s just stops the vertical motion.
                if (vy < -1.2f) { vy = -vy * BounceK; vx *= BounceFriction; vz *= BounceFriction; }
                else
                {
                    vy = 0f;
                    float sp = (float)Math.Sqrt(vx * vx + vz * vz);
                    if (sp > 0f)
                    {
                        // Speed is reduced along its own direction and floored at zero, so
                        // friction never reverses the ball.
                        float ns = sp - (RollC + RollK * sp) * dt;
                        if (ns < 0f) ns = 0f;
                        vx *= ns / sp; vz *= ns / sp;
                    }
                }
            }
        }

        // The ball's path over the next PredictCount steps of PredictDt each.

        private void PredictBall()
        {
            // Works on local copies, so the real ball state is not changed.
            float px = BallX, py = BallY, pz = BallZ;
            float vx = BallVX, vy = BallVY, vz = BallVZ;
            PredX[0] = px; PredY[0] = py; PredZ[0] = pz;
            bool free = BallState == Liga98BallState.Free;
            for (int i = 1; i <= PredictCount; i++)
            {
                // Each 0.05 s step is integrated as two half steps.
                if (free) { IntegrateBall(ref px, ref py, ref pz, ref vx, ref vy, ref vz, PredictDt / 2f); IntegrateBall(ref px, ref py, ref pz, ref vx, ref vy, ref vz, PredictDt / 2f); } // a ball that is not free stays where it is
                PredX[i] = px; PredY[i] = py; PredZ[i] = pz;
            }
        }

        private void KeepInNet()
        {
            float hl = Pitch.HalfLength;
            // Picks the net by the side the ball is on. farZ is the back of the net measured along
            // x, postZ the side netting and barH the roof, each inset by the ball radius.
            float dir = BallX >= 0 ? 1f : -1f;
            float farZ = hl + Pitch.GoalDepth - BallRadius;
            float postZ = Pitch.GoalWidth * 0.5f - BallRadius;
            float barH = Pitch.GoalHeight - BallRadius;
            // Acts only once the ball is past the goal line: it bounces off the net walls with
            // heavy damping and slows by 4% per tick.
            if (Math.Abs(BallX) > hl)
            {
                if (BallX * dir > farZ) { BallX = dir * farZ; BallVX = -BallVX * 0.15f; }
                if (Math.Abs(BallZ) > postZ) { BallZ = BallZ > 0 ? postZ : -postZ; BallVZ = -BallVZ * 0.2f; }
                if (BallY > barH) { BallY = barH; BallVY = -Math.Abs(BallVY) * 0.2f; }
                BallVX *= 0.96f; BallVZ *= 0.96f;
            }
        }

        // Goal, line, post, or nothing.
        private void CheckLines(float px, float py, float pz)
        {
            // A line counts as crossed only when the whole ball is over it, so the limits include
            // BallRadius.
            float hl = Pitch.HalfLength + BallRadius;
            float hw = Pitch.HalfWidth + BallRadius;
            if (Math.Abs(BallX) > hl)
            {
                float dir = BallX > 0 ? 1f : -1f;
                float den = BallX - px;
                // t is where along this tick's path the ball crossed the line, and the height and
                // width at that point decide goal, post, bar or out. A zero-length x move counts
                // as crossing at the end point.
                float t = Math.Abs(den) > 1e-5f ? (dir * hl - px) / den : 1f;
                t = Clamp(t, 0f, 1f);
                float z = pz + (BallZ - pz) * t;
                float y = py + (BallY - py) * t;
                float postZ = Pitch.GoalWidth * 0.5f;
                bool free = BallState == Liga98BallState.Free;
                // A goal needs the crossing point inside the posts and under the bar by a ball
                // radius; an owned ball dribbled over the line counts too.
                if ((free || BallState == Liga98BallState.Owned) && Math.Abs(z) < postZ - BallRadius && y < Pitch.GoalHeight - BallRadius)
                { ScoreGoal(dir); return; }
                // Within 0.17 m of a post and below the bar: the ball comes back 5 cm inside the
                // line at 55% of its speed, with a 1.5 m/s sideways push, toward the centre off
                // the inside of the post and outward off the outside.
                if (free && Math.Abs(Math.Abs(z) - postZ) <= 0.17f && y < Pitch.GoalHeight + 0.06f)
                {
                    BallX = dir * (Pitch.HalfLength - 0.05f); BallZ = z; BallVX = -BallVX * 0.55f;
                    BallVZ += ((Math.Abs(z) < postZ) ? -1f : 1f) * Math.Sign(z) * 1.5f;
                    Emit(Liga98EventKind.Post, LastTouch, LastTouchTeam, 1, 0f);
                    if (ShotInFlight) Emit(Liga98EventKind.NearMiss, LastTouch, LastTouchTeam, 1, 0f);
                    ShotInFlight = false;
                    return;
                }
                // A bar hit sends the ball back and upward at no less than 1 m/s.
                if (free && Math.Abs(z) < postZ && Math.Abs(y - Pitch.GoalHeight) <= 0.17f)
                {
                    BallX = dir * (Pitch.HalfLength - 0.05f); BallVX = -BallVX * 0.5f; BallVY = Math.Abs(BallVY) * 0.6f + 1f;
                    Emit(Liga98EventKind.Post, LastTouch, LastTouchTeam, 2, 0f);
                    if (ShotInFlight) Emit(Liga98EventKind.NearMiss, LastTouch, LastTouchTeam, 2, 0f);
                    ShotInFlight = false;
                    return;
                }
                // A shot that goes out close to the goal counts as a near miss.
                if (ShotInFlight && Math.Abs(z) < postZ + 3f && y < Pitch.GoalHeight + 2.5f)
                    Emit(Liga98EventKind.NearMiss, LastTouch, LastTouchTeam, 0, 0f);
                // defending is the team whose own goal is at this end. If it touched last the
                // attackers get a corner, otherwise the defenders get a goal kick. dir and side go
                // in as x and z because BeginRestart uses only their signs for these types.
                int defending = (OwnGoalX(0) * dir > 0) ? 0 : 1;
                float side = z >= 0 ? 1f : -1f;
                if (LastTouchTeam == defending) GoOut(Liga98RestartType.Corner, 1 - defending, dir, side);
                else GoOut(Liga98RestartType.GoalKick, defending, dir, side);
                return;
            }
            if (Math.Abs(BallZ) > hw)
            {
                float dir = BallZ > 0 ? 1f : -1f;
                float den = BallZ - pz;
                float t = Math.Abs(den) > 1e-5f ? (dir * hw - pz) / den : 1f;
                t = Clamp(t, 0f, 1f);
                float x = px + (BallX - px) * t;
                // The team that did not touch last throws, and team 0 throws when no touch is
                // recorded yet; x is where the ball crossed, and dir picks the touchline.
                int thrower = LastTouchTeam < 0 ? 0 : 1 - LastTouchTeam;
                GoOut(Liga98RestartType.ThrowIn, thrower, x, dir);
            }
        }

        private void GoOut(Liga98RestartType type, int team, float x, float z)
        {
            // Out and whistle are emitted before BeginRestart adds its Restart event, so the scene
            // sees them in that order.
            Emit(Liga98EventKind.Out, LastTouch, team, (int)type, 0f);
            Emit(Liga98EventKind.Whistle, -1, -1, 1, 0f);
            BeginRestart(type, team, x, z);
        }

        private void ScoreGoal(float side)
        {
            // The team attacking this end scores, whoever touched the ball last; the goal is
            // flagged as an own goal when the last touch was by the other team.
            int scored = AttackDir(0) == (side > 0 ? 1 : -1) ? 0 : 1;
            bool ownGoal = LastTouchTeam >= 0 && LastTouchTeam != scored;
            // An owned ball is freed so that it carries on into the net under KeepInNet.
            if (BallState == Liga98BallState.Owned) { BallState = Liga98BallState.Free; BallOwner = -1; }
            Score[scored]++;
            Stats[scored].Goals++;
            Emit(Liga98EventKind.Goal, LastTouch, scored, ownGoal ? 1 : 0, 0f);
            Emit(Liga98EventKind.Net, LastTouch, scored, 0, 0f);
            Phase = Liga98Phase.Goal; PhaseTicks = 0;
            ShotInFlight = false;
            PassReceiver = -1;
            ShootCharging = false; ShootPower = 0f;
            // The conceding team kicks off after the hold.
            NextKickOffTeam = 1 - scored;
            for (int i = 0; i < PlayerCount; i++)
            {
                var p = Players[i];
                ClearAction(p);
                StartPose(p, p.Team == scored ? Liga98Action.Celebrate : Liga98Action.Idle);
            }
        }

        //-------------------------------------------------------------------
        // Possession
        //-------------------------------------------------------------------

        // The player whose reach the ball's path comes closest to, below his
        // reach height, takes it.
        private void ResolveControl(float px, float py, float pz)
        {
            // claimT holds the best normalised miss distance (1 means right at the edge of reach),
            // and claimZ the matching fraction along this tick's path.
            int claimer = -1;
            float claimT = 2f; float claimZ = 0f;
            for (int i = 0; i < PlayerCount; i++)
            {
                var p = Players[i];
                // Skips players barred from touching, on the ground, or locked in an action,
                // except a diving keeper in the first 34 ticks of his dive and a keeper already
                // catching.
                if (p.NoTouchTicks > 0 || p.Action == Liga98Action.Fall || p.Action == Liga98Action.GetUp) continue;
                bool hand = p.Action == Liga98Action.KeeperDiveLeft || p.Action == Liga98Action.KeeperDiveRight;
                if (p.Locked && !(hand && p.ActionTicks < 34) && p.Action != Liga98Action.KeeperCatch) continue;
                float cx = p.X, cz = p.Z, rad = ControlRadius, h = ControlHeight;
                // Only a keeper in his own box, with the ball last touched by the other side, gets
                // hands: a reach of 0.8 m × KeeperSkill up to 2.55 m high, or when diving 0.7 m ×
                // skill around his offset hand, up to 1.9 m. A dive anywhere else cannot touch the
                // ball.
                bool atOwnGoal = p.Role == Liga98Role.Keeper && InOwnBox(p.Team, p.X, p.Z) && LastTouchTeam != p.Team;
                if (atOwnGoal)
                {
                    if (hand) { cz += p.DiveDirZ * DiveHandOffset; rad = KeeperDiveRadius * p.KeeperSkill; h = 1.9f; }
                    else { rad = 0.8f * p.KeeperSkill; h = 2.55f; }
                }
                else if (hand) continue;
                // Finds the point of the ball's horizontal path closest to the player and
                // interpolates the height there; a ball passing above the reach height is ignored.
                float t = SegmentParam(px, pz, BallX, BallZ, cx, cz);
                float by = py + (BallY - py) * t;
                if (by > h) continue; // over the head
                float bx = px + (BallX - px) * t;
                float bz = pz + (BallZ - pz) * t;
                float d = Dist(bx, bz, cx, cz) / rad;
                // Dividing by reach lets players with different reaches compete; on a tie the
                // lower index keeps the ball.
                if (d <= 1f && d < claimT) { claimT = d; claimer = i; claimZ = t; }
            }
            if (claimer < 0) return;
            var c = Players[claimer];
            float speed = (float)Math.Sqrt(BallVX * BallVX + BallVY * BallVY + BallVZ * BallVZ);
            bool mine = c.Role == Liga98Role.Keeper && InOwnBox(c.Team, c.X, c.Z) && LastTouchTeam != c.Team;
            // The ball is moved back to where the claimer met it on the path.
            BallX = px + (BallX - px) * claimZ; BallY = py + (BallY - py) * claimZ; BallZ = pz + (BallZ - pz) * claimZ;

            if (mine)
            {
                bool diving = c.Action == Liga98Action.KeeperDiveLeft || c.Action == Liga98Action.KeeperDiveRight;
                // prob falls with ball speed: 0.97 at 8 m/s, 1.3 - 20/26 = 0.53 at 20 m/s, and the
                // floor of 0.25 from about 27.3 m/s. It is then multiplied by KeeperSkill, by 0.85
                // for a dive and by 0.8 for a ball above 2 m.
                float prob = Clamp(1.3f - speed / 26f, 0.25f, 0.97f) * c.KeeperSkill * (diving ? 0.85f : 1f);
                if (BallY > 2f) prob *= 0.8f;
                bool wasShot = ShotInFlight && ShotTeam != c.Team;
                if (Rng.Next() < prob)
                {
                    // A catch stops the ball in the keeper's hands and draws the hold tick at
                    // which he will release it.
                    BallState = Liga98BallState.Held; BallOwner = c.Index; StopBall();
                    KeeperHoldTicks = 0;
                    KeeperReleaseAt = Rng.Range(Skill[c.Team].KeeperReleaseMin, Skill[c.Team].KeeperReleaseMax + 1);
                    if (!diving) { StartPose(c, Liga98Action.KeeperCatch); c.LockTicks = 16; }
                    Emit(Liga98EventKind.Catch, c.Index, c.Team, 0, speed);
                    GainPossession(c);
                }
                else
                {
                    // outX points away from the keeper's goal. A failed catch is a parry. If
                    // Next() < 0.4 the ball goes wide at 6 + Next() × 3 m/s, still drifting toward
                    // the goal line; otherwise it goes out in front with a random sideways part.
                    // Either way it rises, and the keeper cannot touch it for 24 ticks.
                    float outX = -Math.Sign(OwnGoalX(c.Team));
                    if (Rng.Next() < 0.4f)
                    {
                        float sz = BallZ >= 0 ? 1f : -1f;
                        BallVX = -outX * Math.Abs(BallVX) * 0.3f;
                        BallVZ = sz * (6f + (float)Rng.Next() * 3f);
                        BallVY = 1.5f + (float)Rng.Next() * 2f;
                    }
                    else
                    {
                        BallVX = outX * Math.Abs(BallVX) * 0.35f + outX * 1.5f;
                        BallVZ = BallVZ * 0.3f + Rng.Gauss() * 4f;
                        BallVY = 2.5f + (float)Rng.Next() * 3f;
                    }
                    LastTouch = c.Index; LastTouchTeam = c.Team; c.NoTouchTicks = 24;
                    Emit(Liga98EventKind.Save, c.Index, c.Team, 0, speed);
                }
                // A save is counted for a shot by the other team whether the keeper caught or
                // parried it.
                if (wasShot) Stats[c.Team].Saves++;
                ShotInFlight = false;
                PassReceiver = -1;
                return;
            }

            // && binds tighter than ||. So this is a block either when an opponent's kick faster
            // than 6 m/s arrives within 6 ticks of leaving the foot, or on a chance for any ball
            // over 17 m/s, growing to 0.8: at 23 m/s it is (23 - 17) / 12 = 0.5.
            if (BallKickAge <= 6 && LastTouchTeam >= 0 && LastTouchTeam != c.Team && speed > 6f
                || speed > 17f && Rng.Next() < Clamp((speed - 17f) / 12f, 0f, 0.8f))
            {
                // In the ball's own frame, the deflection keeps 0.15 + Next() × 0.25 of the
                // horizontal speed forward and adds 4 + Next() × 5 m/s sideways, to a random side.
                float hs = (float)Math.Sqrt(BallVX * BallVX + BallVZ * BallVZ);
                float hx = hs > 0.01f ? BallVX / hs : 1f;
                float hz = hs > 0.01f ? BallVZ / hs : 0f;
                float side = (Rng.Next() < 0.5f ? -1f : 1f) * (4f + (float)Rng.Next() * 5f);
                float along = hs * (0.15f + (float)Rng.Next() * 0.25f);
                BallVX = hx * along - hz * side;
                BallVZ = hz * along + hx * side;
                BallVY = Math.Abs(BallVY) * 0.3f + (float)Rng.Next() * 2f;
                LastTouch = c.Index; LastTouchTeam = c.Team; c.NoTouchTicks = 15;
                ShotInFlight = false;
                PassReceiver = -1;
                Emit(Liga98EventKind.Block, c.Index, c.Team, 0, speed);
                return;
            }

            // Otherwise the claimer takes the ball at his feet; a Kick event marks a touch on a
            // moving ball, with its strength capped at 6.
            BallState = Liga98BallState.Owned; BallOwner = c.Index; BallY = BallRadius;
            ShotInFlight = false;
            PassReceiver = -1;
            if (speed > 2f) Emit(Liga98EventKind.Kick, c.Index, c.Team, 0, Math.Min(speed, 6f));
            GainPossession(c);
        }

        private void GainPossession(Liga98Player c)
        {
            // Halving the decision timer makes a new carrier act sooner than a full decision
            // interval.
            LastTouch = c.Index; LastTouchTeam = c.Team; c.HoldTicks = 0;
            c.ThinkTimer = Skill[c.Team].DecisionTicks / 2;
            c.DribbleTimer = 0;
            if (PossessionTeam != c.Team) { PossessionTeam = c.Team; Emit(Liga98EventKind.Possession, c.Index, c.Team, 0, 0f); }
            // The human always takes control of his team's new carrier unless it is the keeper;
            // when the other team gains the ball, control jumps to the human's outfielder nearest
            // the carrier.
            if (HumanTeam < 0) return;
            if (c.Team == HumanTeam)
            { if (c.Role != Liga98Role.Keeper && ControlledPlayer != c.Index) SetControlled(c.Index); }
            else
            {
                var h = NearestOutfield(HumanTeam, c.X, c.Z, -1);
                if (h.Index != ControlledPlayer) SetControlled(h.Index);
            }
        }

        private void UpdateHolds()
        {
            if (Phase != Liga98Phase.Live) return;
            // HoldTicks counts how long a carrier has had the ball, and ThinkCarrier forces a
            // decision from it.
            if (BallState == Liga98BallState.Owned) Players[BallOwner].HoldTicks++;
            if (BallState != Liga98BallState.Held) return;
            KeeperHoldTicks++;
            var k = Players[BallOwner];
            // A keeper already winding up a throw or punt is left alone until ReleaseKick fires.
            if (k.ContactIn > 0) return;
            // Release when the drawn delay has passed and he is no longer locked in a catch or
            // dive, or after 164 ticks regardless.
            bool delay = KeeperHoldTicks >= KeeperReleaseAt && !k.Locked;
            bool forced = KeeperHoldTicks >= 164;
            if (delay || forced) KeeperRelease(k);
        }

        private void KeeperRelease(Liga98Player k)
        {
            // A ground option under 28 m is thrown, anything longer or lofted is punted; with no
            // target he punts to a point 20% of the half length into the half he attacks.
            int t = BestPass(k, 60f, out _, out bool lofted);
            if (t >= 0)
            {
                var r = Players[t];
                float d = (float)Math.Sqrt((r.X - k.X) * (r.X - k.X) + (r.Z - k.Z) * (r.Z - k.Z));
                StartKick(k, (!lofted && d < 28f) ? KickKeeperThrow : KickPunt, t, r.X, r.Z, 0f, 0.5f);
                return;
            }
            int dir = AttackDir(k.Team);
            StartKick(k, KickPunt, -1, dir * Pitch.HalfLength * 0.2f, 0f, 0f, 0.5f);
        }

        //-------------------------------------------------------------------
        // AI
        //-------------------------------------------------------------------

        // Who chases a loose ball, who presses the carrier and who supports him.
        private void PrepareAi()
        {
            // ownerTeam is set in every phase, but chaser, presser and supporter stay empty
            // outside live play.
            ownerTeam = BallState == Liga98BallState.Owned || BallState == Liga98BallState.Held ? Players[BallOwner].Team : -1;
            for (int t = 0; t < 2; t++) { chaser[t] = -1; presserCount[t] = 0; supporter[t] = -1; }
            if (Phase != Liga98Phase.Live) return;

            if (BallState == Liga98BallState.Free)
            {
                for (int t = 0; t < 2; t++)
                {
                    float best = float.MaxValue;
                    // The keeper (slot 0) and the human's player are never chosen, and players
                    // falling, getting up or sliding are skipped.
                    for (int i = 1; i < TeamSize; i++)
                    {
                        var p = Players[t * TeamSize + i];
                        if (p.Controlled || p.Action == Liga98Action.Fall || p.Action == Liga98Action.GetUp || p.Action == Liga98Action.Slide) continue;
                        float time = InterceptTime(p, out _, out _);
                        if (time < best) { best = time; chaser[t] = p.Index; }
                    }
                }
                return;
            }
            if (BallState != Liga98BallState.Owned) return;

            var carrier = Players[BallOwner];
            int def = 1 - carrier.Team;
            // The defending team presses with PressCount plus its style's PressDelta, clamped to
            // 1..3, picking the nearest eligible defenders one at a time so that none is picked
            // twice.
            int count = Math.Max(1, Math.Min(Skill[def].PressCount + Style[def].PressDelta, 3));
            for (int n = 0; n < count; n++)
            {
                float bestD = float.MaxValue;
                int pick = -1;
                for (int i = 1; i < TeamSize; i++)
                {
                    var p = Players[def * TeamSize + i];
                    if (p.Controlled || p.Action == Liga98Action.Fall || p.Action == Liga98Action.GetUp) continue;
                    bool taken = false;
                    for (int k = 0; k < n; k++) taken |= presser[def * 3 + k] == p.Index;
                    if (taken) continue;
                    float d = Dist(p.X, p.Z, carrier.X, carrier.Z);
                    if (d < bestD) { bestD = d; pick = p.Index; }
                }
                // Stops early if too few players are eligible; presserCount then covers only the
                // filled entries.
                if (pick < 0) break;
                presser[def * 3 + n] = pick;
                presserCount[def] = n + 1;
            }

            // The carrier's nearest team-mate who is not controlled becomes his supporter.
            float nearest = float.MaxValue;
            for (int i = 1; i < TeamSize; i++)
            {
                var p = Players[carrier.Team * TeamSize + i];
                if (p.Index == carrier.Index || p.Controlled) continue;
                float d = Dist(p.X, p.Z, carrier.X, carrier.Z);
                if (d < nearest) { nearest = d; supporter[carrier.Team] = p.Index; }
            }
        }

        // Seconds until p can meet the predicted ball, and where.
        private float InterceptTime(Liga98Player p, out float x, out float z)
        {
            // Returns the first predicted step the player can reach on foot, with 0.1 s of slack,
            // while the ball is below 1.6 m. At Pace 1, a point 3 m away at step 10 (0.5 s) needs
            // 3 / 5.985 ≈ 0.50 s, within 0.6, so the result is 0.5 with that point.
            float speed = 5.985f * p.Pace;
            for (int i = 0; i <= PredictCount; i++)
            {
                float t = i * PredictDt;
                if (Dist(p.X, p.Z, PredX[i], PredZ[i]) / speed <= t + 0.1f && PredY[i] < 1.6f)
                {
                    x = PredX[i]; z = PredZ[i];
                    return t;
                }
            }
            // If no step works, the result is the time to the last predicted point plus 2 s, so
            // these players still rank by distance, behind anyone who can intercept.
            x = PredX[PredictCount]; z = PredZ[PredictCount];
            return 2f + Dist(p.X, p.Z, x, z) / speed;
        }

        private void ThinkAll()
        {
            for (int i = 0; i < PlayerCount; i++)
            {
                var p = Players[i];
                // WantSprint is reset every tick; the think functions set it again, and ApplyHuman
                // sets it for the controlled player, whom this loop skips.
                p.WantSprint = false;
                if (p.Controlled) continue;
                // A locked player gets no desired velocity; MovePlayers drives locked movement
                // itself.
                if (p.LockTicks > 0) { p.DesVX = 0f; p.DesVZ = 0f; }
                else if (p.Role == Liga98Role.Keeper) ThinkKeeper(p);
                else ThinkOutfield(p);
            }
        }

        private void ThinkOutfield(Liga98Player p)
        {
            // At a restart the taker stands still, and everyone else walks to RestartTarget,
            // sprinting when more than 12 m away.
            if (Phase == Liga98Phase.Restart)
            {
                if (p.Index == RestartTaker) { p.DesVX = 0f; p.DesVZ = 0f; return; }
                RestartTarget(p, out float tx, out float tz);
                Seek(p, tx, tz, Dist(p.X, p.Z, tx, tz) > 12f);
                return;
            }
            if (Phase != Liga98Phase.Live) { p.DesVX = 0f; p.DesVZ = 0f; return; }
            if (BallState == Liga98BallState.Owned && BallOwner == p.Index) { ThinkCarrier(p); return; }
            if (BallState == Liga98BallState.Free)
            {
                // With a free ball only the chaser and the intended receiver go for it; the rest
                // keep shape, the attacking shape if their team had possession.
                if (p.Index == chaser[p.Team] || p.Index == PassReceiver)
                {
                    InterceptTime(p, out float ix, out float iz);
                    Seek(p, ix, iz, true);
                    return;
                }
                Shape(p, PossessionTeam == p.Team);
                return;
            }
            // When the own team has the ball, the supporter supports an owned ball and everyone
            // else takes attacking shape; otherwise the pressers press and the rest keep defensive
            // shape.
            if (ownerTeam == p.Team)
            {
                if (p.Index == supporter[p.Team] && BallState == Liga98BallState.Owned) { Support(p); return; }
                Shape(p, true);
                return;
            }
            for (int n = 0; n < presserCount[p.Team]; n++)
            {
                if (presser[p.Team * 3 + n] == p.Index) { Press(p, n == 0); return; }
            }
            Shape(p, false);
        }

        private void Seek(Liga98Player p, float x, float z, bool sprint)
        {
            float dx = x - p.X, dz = z - p.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Within 0.4 m the player stops. Further away the desired speed is 2.5 × distance, so
            // he slows on the way in: 2 m gives 5 m/s, and larger values are capped to run or
            // sprint speed by MovePlayers.
            if (d < 0.4f) { p.DesVX = 0f; p.DesVZ = 0f; return; }
            float speed = d * 2.5f;
            p.DesVX = dx / d * speed;
            p.DesVZ = dz / d * speed;
            // A sprint is requested only more than 5 m from the target and with stamina above 0.2.
            p.WantSprint = sprint && d > 5f && p.Stamina > 0.2f;
        }

        // Formation spot, shifted with the ball and by role.
        private void ShapeTarget(Liga98Player p, bool attacking, float bx, float bz, out float x, out float z)
        {
            // a is the position along the attacking axis: 62% of the formation base, plus 55% of
            // the ball's position, plus 14% of the half when attacking or minus 7% when defending.
            // On a 52.5 m half, with the ball 10 m into attack and BaseA 0.3: 9.8 + 5.5 + 7.4 =
            // 22.6.
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth;
            int dir = AttackDir(p.Team);
            float ballA = bx * dir;
            var f = Form[p.Team];
            float a = f.BaseA[p.Slot] * hl * 0.62f + ballA * 0.55f + (attacking ? 0.14f : -0.07f) * hl;
            switch (p.Role)
            {
                // Attacking forwards stay at least 30% of a half ahead of the ball (25.75 m in the
                // example); defending forwards stay no deeper than 5% of a half inside their own
                // half; neither goes past 78% of the half.
                case Liga98Role.Forward:
                    a = attacking ? Math.Max(a, ballA + 0.3f * hl) : Math.Max(a, -0.05f * hl);
                    a = Math.Min(a, hl * 0.78f);
                    break;
                // Attacking midfielders stay no more than 5% of a half behind the ball.
                case Liga98Role.Midfielder:
                    if (attacking) a = Math.Max(a, ballA - 0.05f * hl);
                    break;
                // Defenders stay behind the ball, by 8% of a half when attacking and by 6% when
                // defending.
                case Liga98Role.Defender:
                    a = Math.Min(a, ballA - (attacking ? 0.08f : 0.06f) * hl);
                    break;
            }
            a = Clamp(a, -hl * 0.9f, hl * 0.9f);
            x = a * dir;
            // Attacking width is stretched by the style's Wing; z also follows 30% of the ball's z
            // and stays 1.5 m in from the touchlines.
            float spread = attacking ? 1f + 0.12f * Style[p.Team].Wing : 1f;
            z = Clamp(f.BaseZ[p.Slot] * hw * 0.82f * spread + bz * 0.3f, -hw + 1.5f, hw - 1.5f);
        }

        private void Shape(Liga98Player p, bool attacking)
        {
            ShapeTarget(p, attacking, BallX, BallZ, out float x, out float z);
            // Defending players sprint back when more than 15 m from their spot; attacking players
            // never sprint into shape.
            Seek(p, x, z, !attacking && Dist(p.X, p.Z, x, z) > 15f);
        }

        private void Support(Liga98Player p)
        {
            var c = Players[BallOwner];
            int dir = AttackDir(p.Team);
            float hw = Pitch.HalfWidth;
            // If the carrier is wide (beyond 30% of the half width) the supporter goes to the
            // inside of him; otherwise he stays on his own side of the carrier. The offset is 11 m
            // × half width / 34, 4 m ahead of the carrier.
            float side = Math.Abs(c.Z) > hw * 0.3f ? -Math.Sign(c.Z) : p.Z >= c.Z ? 1f : -1f;
            float x = c.X + dir * 4f;
            float z = Clamp(c.Z + side * 11f * (hw / 34f), -hw + 2f, hw - 2f);
            x = Clamp(x, -Pitch.HalfLength * 0.9f, Pitch.HalfLength * 0.9f);
            Seek(p, x, z, Dist(p.X, p.Z, x, z) > 8f);
        }

        // The first presser goes for the ball, the others cut off the way to goal.
        private void Press(Liga98Player p, bool first)
        {
            var c = Players[BallOwner];
            // (gx, gz) is the unit direction from the carrier toward the presser's own goal, so
            // every press target lies goal-side.
            float gx = OwnGoalX(p.Team) - c.X, gz = -c.Z;
            float gd = (float)Math.Sqrt(gx * gx + gz * gz);
            if (gd > 0.01f) { gx /= gd; gz /= gd; }
            // The first presser aims 0.6 m goal-side of the ball and sprints; the others hold 4 m
            // goal-side of the carrier. Both lead by a quarter second of the carrier's velocity.
            float offset = first ? 0.6f : 4f;
            float fromX = first ? BallX : c.X;
            float fromZ = first ? BallZ : c.Z;
            float tx = fromX + c.VX * 0.25f + gx * offset;
            float tz = fromZ + c.VZ * 0.25f + gz * offset;
            Seek(p, tx, tz, first);

            var sk = Skill[p.Team];
            // ThinkTimer spaces tackle attempts by half the team's reaction ticks plus a random
            // draw. Within 1.8 m of the ball he tries a standing tackle when Next() < TackleRate;
            // from 1.8 to 3.2 m he slides at 30% of that rate.
            p.ThinkTimer--;
            if (p.ThinkTimer > 0) return;
            p.ThinkTimer = sk.ReactionTicks / 2 + Rng.Range(0, sk.ReactionTicks + 1);
            float d = Dist(p.X, p.Z, BallX, BallZ);
            if (d < 1.8f && Rng.Next() < sk.TackleRate) { StartTackle(p, false); return; }
            if (d >= 1.8f && d < 3.2f && Rng.Next() < sk.TackleRate * 0.3f) StartTackle(p, true);
        }

        private void ThinkCarrier(Liga98Player p)
        {
            // The carrier stands still unless he dribbles below, and does nothing while a kick
            // wind-up is in progress.
            p.DesVX = 0f; p.DesVZ = 0f;
            if (p.ContactIn > 0) return;
            var sk = Skill[p.Team];
            bool keeper = p.Role == Liga98Role.Keeper;
            // A keeper with the ball at his feet must decide within 50 ticks; everyone else within
            // the team's MaxHoldTicks.
            int maxHold = keeper ? 50 : sk.MaxHoldTicks;
            bool forced = p.HoldTicks >= maxHold;
            p.ThinkTimer--;
            if (p.ThinkTimer <= 0 || forced)
            {
                // Decisions come every DecisionTicks plus Rng.Range(0, 7) ticks, or at once when
                // the hold limit is reached.
                p.ThinkTimer = sk.DecisionTicks + Rng.Range(0, 7);
                float aimZ = 0f;
                float quality = keeper ? 0f : ShotQuality(p, out aimZ);
                // Shots come first: at or above the team's ShootThreshold, or any quality above
                // 0.08 once forced. Power is 0.5 + Next() × 0.35 and aim height 0.3 + Next() ×
                // 1.4.
                if (!keeper && (quality >= sk.ShootThreshold || forced && quality > 0.08f))
                {
                    float power = 0.5f + Rng.Next() * 0.35f;
                    float aimY = 0.3f + Rng.Next() * 1.4f;
                    StartKick(p, KickShot, -1, GoalX(p.Team), aimZ, aimY, power);
                    return;
                }
                int dir = AttackDir(p.Team);
                // A defender more than 40% of a half back in his own half, with an outfield
                // opponent within 3 m, clears when Next() < 0.5: a lofted ball 30 + Next() × 15 m
                // upfield toward the touchline on his side.
                if (!keeper && p.Role == Liga98Role.Defender && p.X * dir < -Pitch.HalfLength * 0.4f
                    && NearestOpponentDist(p.Team, p.X, p.Z, false) < 3f && Rng.Next() < 0.5f)
                {
                    float side = p.Z >= 0f ? 1f : -1f;
                    float clearA = p.X * dir + 30f + Rng.Next() * 15f;
                    StartKick(p, KickLofted, -1, clearA * dir, side * (Pitch.HalfWidth - 1.5f), 0f, 0.5f);
                    return;
                }
                // A pass within 45 m (60 m for a keeper) beats dribbling when its score is higher
                // than DribbleScore. A keeper's dribble score is fixed at -1, and a forced carrier
                // passes whenever any target exists.
                int target = BestPass(p, keeper ? 60f : 45f, out float passScore, out bool lofted);
                float dribble = keeper ? -1f : DribbleScore(p, sk);
                if (target >= 0 && (forced || passScore > dribble))
                {
                    var r = Players[target];
                    StartKick(p, lofted ? KickLofted : KickGround, target, r.X, r.Z, 0f, 0.5f);
                    return;
                }
                // Forced with no target: a lofted ball 30 m upfield, no further than 10 m short of
                // the goal line, toward half his current z.
                if (forced)
                {
                    float a = Math.Min(p.X * dir + 30f, Pitch.HalfLength - 10f);
                    StartKick(p, KickLofted, -1, a * dir, p.Z * 0.5f, 0f, 0.5f);
                    return;
                }
            }
            // Between decisions an outfield carrier dribbles. He picks a new direction every 8
            // ticks and sprints only when stamina exceeds 0.4 and the space ahead exceeds 7 m.
            if (keeper) return;
            p.DribbleTimer--;
            if (p.DribbleTimer <= 0) { ChooseDribbleDir(p); p.DribbleTimer = 8; }
            p.DesVX = p.DribbleDirX * SprintSpeed;
            p.DesVZ = p.DribbleDirZ * SprintSpeed;
            p.WantSprint = p.Stamina > 0.4f && SpaceAhead(p) > 7f;
        }

        private float DribbleScore(Liga98Player p, Liga98DifficultyDef sk)
        {
            float space = SpaceAhead(p);
            // Free space raises the score and time on the ball lowers it: 12 m of space at
            // HoldTicks 0 gives 0.15 + 0.55 = 0.70, falling by 0.5 over the full hold limit, plus
            // 0.1 within the last 30 m before goal.
            float score = 0.15f + space / 12f * 0.55f - (float)p.HoldTicks / sk.MaxHoldTicks * 0.5f;
            if (p.X * AttackDir(p.Team) > Pitch.HalfLength - 30f) score += 0.1f;
            return score;
        }

        // Distance to the nearest opponent ahead, up to 12 m.
        private float SpaceAhead(Liga98Player p)
        {
            int dir = AttackDir(p.Team);
            int opp = 1 - p.Team;
            float nearest = 12f;
            for (int i = 0; i < TeamSize; i++)
            {
                var o = Players[opp * TeamSize + i];
                float dx = o.X - p.X, dz = o.Z - p.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                // Only opponents whose forward offset is more than 0.3 of their distance count,
                // and the result never exceeds 12 m.
                if (d < nearest && d > 0.01f && dx * dir / d > 0.3f) nearest = d;
            }
            return nearest;
        }

        private void ChooseDribbleDir(Liga98Player p)
        {
            int dir = AttackDir(p.Team);
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth;
            float goalX = GoalX(p.Team);
            float wing = Style[p.Team].Wing;
            float dx = goalX - p.X;
            // The base direction points at goal, with a pull toward the middle. The -z term gets
            // full weight within 8 + 14 × Wing metres of the goal line, otherwise 0.4 × (1 - 0.75
            // × Wing), so teams with more Wing stay wider.
            float dz = -p.Z * (p.X * dir > hl - 8f - 14f * wing ? 1f : 0.4f * (1f - 0.75f * wing));
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.01f) { dx = dir; d = 1f; }
            dx /= d; dz /= d;

            float bestScore = float.MinValue, bestX = dx, bestZ = dz;
            int opp = 1 - p.Team;
            // Seven candidates, 0.38 rad apart up to ±1.14 rad around the base, score their
            // alignment with the base plus a quarter of the room, capped at 8 m, around a point 4
            // m ahead. Points within 2 m of a touchline or 1 m of a goal line lose 3.
            for (int k = -3; k <= 3; k++)
            {
                float ang = k * 0.38f;
                float ca = MathF.Cos(ang), sa = MathF.Sin(ang);
                float ux = dx * ca - dz * sa, uz = dx * sa + dz * ca;
                float ax = p.X + ux * 4f, az = p.Z + uz * 4f;
                float room = 8f;
                for (int i = 0; i < TeamSize; i++)
                {
                    var o = Players[opp * TeamSize + i];
                    float od = Dist(ax, az, o.X, o.Z);
                    if (od < room) room = od;
                }
                float score = ux * dx + uz * dz + room * 0.25f;
                if (Math.Abs(az) > hw - 2f || Math.Abs(ax) > hl - 1f) score -= 3f;
                if (score > bestScore) { bestScore = score; bestX = ux; bestZ = uz; }
            }
            p.DribbleDirX = bestX;
            p.DribbleDirZ = bestZ;
        }

        // 0..1 worth of a shot from where p stands; aimZ is the far side from the keeper.
        internal float ShotQuality(Liga98Player p, out float aimZ)
        {
            float goalX = GoalX(p.Team);
            float half = Pitch.GoalWidth * 0.5f;
            float depth = Math.Abs(goalX - p.X);
            float dist = (float)Math.Sqrt(depth * depth + p.Z * p.Z);
            var keeper = Keeper(1 - p.Team);
            // aimZ is 0.3 m inside the post on the side away from the keeper; with the keeper
            // within 0.2 m of the centre, it goes to the side opposite the shooter.
            float side = Math.Abs(keeper.Z) > 0.2f ? -Math.Sign(keeper.Z) : p.Z >= 0f ? -1f : 1f;
            aimZ = side * (half - 0.3f);
            float range = Style[p.Team].ShootRange;
            // No shot beyond the style's ShootRange, or from within 0.5 m of the goal line or
            // behind it.
            if (dist > range || (goalX - p.X) * AttackDir(p.Team) < 0.5f) return 0f;
            float top = (float)Math.Atan2(half - p.Z, depth);
            float bottom = (float)Math.Atan2(-half - p.Z, depth);
            // Quality is the angle the goal subtends over 0.55 rad, times a distance term. With
            // GoalWidth 7.32, range 30 and a shooter 16 m straight out: 0.449 / 0.55 = 0.82 times
            // 1.15 - 16/28 = 0.58 gives 0.47.
            float quality = Clamp((top - bottom) / 0.55f, 0f, 1f) * Clamp(1.15f - dist / (28f * Math.Max(range, 30f) / 30f), 0f, 1f);
            float pressure = NearestOpponentDist(p.Team, p.X, p.Z, false);
            // An outfield opponent within 3 m reduces it, to 80% at 1.5 m and 60% at contact.
            if (pressure < 3f) quality *= 0.6f + 0.4f * pressure / 3f;
            return quality;
        }

        internal float NearestOpponentDist(int team, float x, float z, bool includeKeeper)
        {
            int opp = 1 - team;
            // Returns 99 when there is no opponent to check; the keeper counts only with
            // includeKeeper.
            float best = 99f;
            for (int i = includeKeeper ? 0 : 1; i < TeamSize; i++)
            {
                var o = Players[opp * TeamSize + i];
                float d = Dist(x, z, o.X, o.Z);
                if (d < best) best = d;
            }
            return best;
        }

        // Closest an opponent stands to the line a..b, up to 10 m.
        internal float LaneClear(int team, float ax, float az, float bx, float bz)
        {
            int opp = 1 - team;
            float best = 10f;
            for (int i = 0; i < TeamSize; i++)
            {
                var o = Players[opp * TeamSize + i];
                float t = SegmentParam(ax, az, bx, bz, o.X, o.Z);
                // Opponents level with or behind the passer (the first 3% of the segment) are
                // ignored; those beyond the target are measured to the target, because the
                // parameter is clamped.
                if (t <= 0.03f) continue;
                float d = Dist(ax + (bx - ax) * t, az + (bz - az) * t, o.X, o.Z);
                if (d < best) best = d;
            }
            return best;
        }

        internal int BestPass(Liga98Player p, float maxRange, out float score, out bool lofted)
        {
            float vision = Skill[p.Team].PassVision;
            int dir = AttackDir(p.Team);
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth;
            var style = Style[p.Team];
            float length = style.PassLength;
            int best = -1;
            float bestScore = float.MinValue;
            bool bestLofted = false;
            for (int i = 1; i < TeamSize; i++)
            {
                var r = Players[p.Team * TeamSize + i];
                // Candidates exclude the keeper, the passer and anyone down or getting up, plus
                // anyone under 5 m away, beyond maxRange, or behind a marker right in the passing
                // line.
                if (r.Index == p.Index || r.Action == Liga98Action.Fall || r.Action == Liga98Action.GetUp) continue;
                float dx = r.X - p.X, dz = r.Z - p.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (d < 5f || d > maxRange || MarkerInLane(p, dx / d, dz / d)) continue;
                float gain = dx * dir;
                float lane = LaneClear(p.Team, p.X, p.Z, r.X, r.Z);
                float space = NearestOpponentDist(p.Team, r.X, r.Z, true);
                // A pass is lofted when it is longer than 28 m or an opponent is within 1.4 m of
                // the lane.
                bool lob = d > 28f || lane < 1.4f;
                // Forward gain earns 0.04 per metre and backward gain costs 0.06; receiver space
                // counts up to 8 m; both are scaled by PassVision. Distance costs 0.004 per metre,
                // a lob loses up to 0.12 (less for long-passing styles), and a ground pass gains
                // for lane clearance up to 5 m.
                float s = 0.2f + vision * (gain * (gain > 0f ? 0.04f : 0.06f) + Math.Min(space, 8f) * 0.035f) - d * 0.004f
                          + (lob ? -0.12f * (1f - 0.6f * Math.Max(length, 0f)) : Math.Min(lane, 5f) * 0.04f);
                // A positive PassLength favours passes over 18 m and a negative one shorter
                // passes. Receivers in the attacking half earn a Wing bonus for width, and
                // receivers beyond 55% of the half add 0.2 × vision.
                s += length * (d - 18f) * 0.008f;
                if (r.X * dir > 0f) s += style.Wing * 0.1f * Math.Abs(r.Z) / hw;
                if (r.X * dir > hl * 0.55f) s += 0.2f * vision;
                // Noise shrinks with vision: at PassVision 1 it adds nothing, though the Gauss
                // draw still advances Rng.
                s += (1f - vision) * Rng.Gauss() * 0.12f;
                if (s > bestScore) { bestScore = s; best = r.Index; bestLofted = lob; }
            }
            // With no candidate the result is -1 with score float.MinValue, which any dribble
            // score beats.
            score = bestScore;
            lofted = bestLofted;
            return best;
        }

        // An opponent standing just in front of the passer on the line of the pass.
        private bool MarkerInLane(Liga98Player p, float ux, float uz)
        {
            int opp = 1 - p.Team;
            for (int i = 0; i < TeamSize; i++)
            {
                var o = Players[opp * TeamSize + i];
                float dx = o.X - p.X, dz = o.Z - p.Z;
                float along = dx * ux + dz * uz;
                // True when an opponent is 0 to 1.5 m ahead along the pass direction and within
                // 0.9 m of its line.
                if (along > 0f && along < 1.5f && Math.Abs(dx * uz - dz * ux) < 0.9f) return true;
            }
            return false;
        }

        internal int BestPassHuman(Liga98Player p, float dirX, float dirZ, float maxRange)
        {
            float m = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // Stick input under 0.1 falls back to the direction the player faces.
            if (m < 0.1f) { dirX = MathF.Cos(p.Facing); dirZ = MathF.Sin(p.Facing); }
            else { dirX /= m; dirZ /= m; }
            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 1; i < TeamSize; i++)
            {
                var r = Players[p.Team * TeamSize + i];
                if (r.Index == p.Index) continue;
                float dx = r.X - p.X, dz = r.Z - p.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (d < 3f || d > maxRange) continue;
                float align = (dx * dirX + dz * dirZ) / d;
                // Team-mates between 3 m and maxRange away and within about 69° of the direction
                // (cosine at least 0.35) qualify. Alignment dominates the score, with small terms
                // for distance and for the receiver's space up to 6 m.
                if (align < 0.35f) continue;
                float s = align * 3f - d * 0.012f + Math.Min(NearestOpponentDist(p.Team, r.X, r.Z, true), 6f) * 0.04f;
                if (s > bestScore) { bestScore = s; best = r.Index; }
            }
            return best;
        }

        // The freest team-mate in or near the box.
        private int BestBoxTarget(Liga98Player p)
        {
            int dir = AttackDir(p.Team);
            float edge = Pitch.HalfLength - Pitch.BoxDepth - 2f;
            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 1; i < TeamSize; i++)
            {
                var r = Players[p.Team * TeamSize + i];
                // Only team-mates past the line BoxDepth + 2 m from the attacked goal line
                // qualify. The freest wins, with Next() added to break ties, and -1 comes back
                // when nobody is far enough forward.
                if (r.Index == p.Index || r.X * dir < edge) continue;
                float s = NearestOpponentDist(p.Team, r.X, r.Z, true) + Rng.Next();
                if (s > bestScore) { bestScore = s; best = r.Index; }
            }
            return best;
        }

        // Where a player who is not taking the restart goes while it waits.
        private void RestartTarget(Liga98Player p, out float x, out float z)
        {
            // At a kick-off everyone stays where PlaceKickOff put them.
            if (RestartType == Liga98RestartType.KickOff) { x = p.X; z = p.Z; return; }
            bool ours = p.Team == RestartTeam;
            ShapeTarget(p, ours, RestartX, RestartZ, out x, out z);
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth;
            if (RestartType == Liga98RestartType.Corner)
            {
                int dir = AttackDir(RestartTeam);
                float side = RestartZ >= 0f ? 1f : -1f;
                // At a corner the first four of each box group get fixed spots by rank, as
                // fractions of box depth and width mirrored to the corner's side; the rest keep
                // their shape spot. Everyone is then kept CentreRadius from the ball.
                int rank = BoxRank(p, ours);
                if (rank >= 0)
                {
                    float depth, width;
                    if (ours)
                    {
                        depth = rank switch { 0 => 0.4f, 1 => 0.55f, 2 => 0.7f, _ => 0.35f };
                        width = rank switch { 0 => -0.1f, 1 => 0.2f, 2 => -0.05f, _ => 0.3f };
                    }
                    else
                    {
                        depth = rank switch { 0 => 0.3f, 1 => 0.45f, 2 => 0.6f, _ => 0.35f };
                        width = rank switch { 0 => 0.05f, 1 => -0.15f, 2 => 0.15f, _ => -0.3f };
                    }
                    x = (hl - Pitch.BoxDepth * depth) * dir;
                    z = width * Pitch.BoxWidth * side;
                }
                KeepAway(ref x, ref z, Pitch.CentreRadius);
            }
            else if (RestartType == Liga98RestartType.FreeKick && !ours)
                KeepAway(ref x, ref z, Pitch.CentreRadius);
            else if (RestartType == Liga98RestartType.ThrowIn && !ours)
                KeepAway(ref x, ref z, ThrowInKeepAway);
            else if (RestartType == Liga98RestartType.GoalKick && !ours)
            {
                // At the other team's goal kick, players wait 1.5 m beyond the box front, 0.5 m
                // past the line that RestartSpotLegal enforces on the human.
                int dir = AttackDir(RestartTeam);
                float a = x * dir;
                float line = -hl + Pitch.BoxDepth + 1.5f;
                if (a < line) x = line * dir;
            }
            // Targets stay 0.5 m inside the pitch.
            x = Clamp(x, -hl + 0.5f, hl - 0.5f);
            z = Clamp(z, -hw + 0.5f, hw - 0.5f);
        }

        // p's place among the box group at a corner, 0..3, or -1.
        private int BoxRank(Liga98Player p, bool attacking)
        {
            int rank = 0;
            // Counts box-group team-mates in slot order, skipping the taker; the first four get
            // ranks 0 to 3, and anyone later gets -1.
            for (int i = 1; i < TeamSize; i++)
            {
                var q = Players[p.Team * TeamSize + i];
                if (q.Index == RestartTaker || !InBoxGroup(q, attacking)) continue;
                if (q.Index == p.Index) return rank < 4 ? rank : -1;
                rank++;
            }
            return -1;
        }

        private bool InBoxGroup(Liga98Player q, bool attacking)
        {
            // Central means a formation width below 0.4. Attackers send forwards and central
            // midfielders; defenders use central defenders and central midfielders.
            bool central = Math.Abs(Form[q.Team].BaseZ[q.Slot]) < 0.4f;
            if (attacking) return q.Role == Liga98Role.Forward || q.Role == Liga98Role.Midfielder && central;
            return central && (q.Role == Liga98Role.Defender || q.Role == Liga98Role.Midfielder);
        }

        // Pushes (x, z) out to r metres from the restart spot.
        private void KeepAway(ref float x, ref float z, float r)
        {
            float dx = x - RestartX, dz = z - RestartZ;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d >= r) return;
            // A point right on the restart spot is pushed toward the pitch centre, or along +x if
            // the spot is the centre itself.
            if (d < 0.01f)
            {
                dx = -RestartX; dz = -RestartZ;
                d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (d < 0.01f) { dx = 1f; d = 1f; }
            }
            x = RestartX + dx / d * r;
            z = RestartZ + dz / d * r;
        }

        private void ThinkKeeper(Liga98Player k)
        {
            // goalSide is +1 when his goal is at +x. The branches below are tried in priority
            // order, and the first that applies ends the think.
            float goalSide = OwnGoalX(k.Team) > 0f ? 1f : -1f;
            float hl = Pitch.HalfLength;
            float halfGoal = Pitch.GoalWidth * 0.5f;
            if (Phase == Liga98Phase.Restart)
            {
                // At a restart he walks to 1.2 m off his goal line unless he is the taker.
                if (k.Index == RestartTaker) { k.DesVX = 0f; k.DesVZ = 0f; return; }
                Seek(k, goalSide * (hl - 1.2f), 0f, false);
                return;
            }
            if (Phase != Liga98Phase.Live) { k.DesVX = 0f; k.DesVZ = 0f; return; }
            // With the ball at his feet he thinks like a carrier; with it in his hands he stands
            // still while UpdateHolds handles the release.
            if (BallOwner == k.Index)
            {
                if (BallState == Liga98BallState.Owned) { ThinkCarrier(k); return; }
                k.DesVX = 0f; k.DesVZ = 0f;
                return;
            }

            // A ball heading for goal: shuffle across or dive.
            if (BallState == Liga98BallState.Free && BallVX * goalSide > 4f)
            {
                // Triggered by a free ball moving toward his goal faster than 4 m/s. It finds the
                // first predicted step on or past the goal line and reacts only if that point is
                // within 1.2 m of the posts and 0.6 m of the bar.
                int cross = -1;
                for (int i = 1; i <= PredictCount; i++)
                    if (PredX[i] * goalSide >= hl) { cross = i; break; }
                if (cross > 0 && Math.Abs(PredZ[cross]) < halfGoal + 1.2f && PredY[cross] < Pitch.GoalHeight + 0.6f)
                {
                    // meet is the first step at which the ball reaches the keeper's own x; its z
                    // and time decide the response.
                    int meet = cross;
                    for (int i = 1; i <= cross; i++)
                        if (PredX[i] * goalSide >= k.X * goalSide) { meet = i; break; }
                    float meetZ = PredZ[meet];
                    float meetT = meet * PredictDt;
                    // ReactTimer counts ticks of the threat, and he stands still until it reaches
                    // KeeperReactionTicks. Then he dives if the ball will pass more than 0.9 m
                    // away in under 0.45 s; otherwise he shuffles across at a speed growing with
                    // the square root of the gap, capped at sprint speed.
                    k.ReactTimer++;
                    if (k.ReactTimer >= Skill[k.Team].KeeperReactionTicks)
                    {
                        float off = meetZ - k.Z;
                        if (Math.Abs(off) > 0.9f && meetT < 0.45f) { Dive(k, off > 0f ? 1f : -1f, goalSide, meetZ); return; }
                        float speed = Math.Min(SprintSpeed, (float)Math.Sqrt(25.6f * Math.Abs(off)));
                        k.DesVX = 0f;
                        k.DesVZ = off > 0f ? speed : -speed;
                        k.WantSprint = true;
                        return;
                    }
                    k.DesVX = 0f; k.DesVZ = 0f;
                    return;
                }
            }

            // A carrier through on goal: rush him and smother.
            if (BallState == Liga98BallState.Owned && Players[BallOwner].Team != k.Team && CarrierThrough(Players[BallOwner], goalSide))
            {
                // A through carrier is rushed at sprint speed; the smother is tried only within
                // SmotherReach, after the reaction delay, and with both the ball and the keeper
                // inside his box.
                float dx = BallX - k.X, dz = BallZ - k.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                k.ReactTimer++;
                if (d < SmotherReach && k.ReactTimer >= Skill[k.Team].KeeperReactionTicks
                    && InOwnBox(k.Team, BallX, BallZ) && InOwnBox(k.Team, k.X, k.Z))
                {
                    Smother(k, Players[BallOwner], goalSide);
                    return;
                }
                if (d > 0.01f)
                {
                    k.DesVX = dx / d * SprintSpeed;
                    k.DesVZ = dz / d * SprintSpeed;
                    k.WantSprint = true;
                }
                return;
            }
            // ReactTimer resets whenever neither a shot nor a through carrier is threatening.
            k.ReactTimer = 0;

            // A loose ball in his box that he can reach first.
            if (BallState == Liga98BallState.Free && InOwnBox(k.Team, BallX, BallZ) && BallY < 2.5f)
            {
                // A loose ball in his box below 2.5 m is his when he is at most 1 m further from
                // it than the nearest outfield opponent, or when it moves slower than 3 m/s.
                float mine = Dist(k.X, k.Z, BallX, BallZ);
                float pace = (float)Math.Sqrt(BallVX * BallVX + BallVZ * BallVZ);
                if (mine < NearestOpponentDist(k.Team, BallX, BallZ, false) + 1f || pace < 3f)
                {
                    InterceptTime(k, out float ix, out float iz);
                    Seek(k, ix, iz, true);
                    return;
                }
            }

            // A dropping ball that comes down near his six-yard box.
            if (BallState == Liga98BallState.Free && BallY > 1f && BallVY < 0f)
            {
                // Only the first predicted point below 2.4 m is checked. He sprints there if it
                // lies between 4 m outside the six-yard box and the goal line, within 3 m either
                // side of the six's width.
                for (int i = 1; i <= PredictCount; i++)
                {
                    if (PredY[i] >= 2.4f) continue;
                    float lx = PredX[i], lz = PredZ[i];
                    if (lx * goalSide > hl - Pitch.SixDepth - 4f && lx * goalSide < hl
                        && Math.Abs(lz) < Pitch.SixWidth * 0.5f + 3f)
                    {
                        Seek(k, lx, lz, true);
                        return;
                    }
                    break;
                }
            }

            // Otherwise stand on the line between ball and goal.
            float goalX = goalSide * hl;
            float bx = BallX - goalX, bz = BallZ;
            float bd = (float)Math.Sqrt(bx * bx + bz * bz);
            if (bd < 0.01f) bd = 0.01f;
            // Depth off the line grows as the ball nears: 1.8 m when it is over 25 m from the goal
            // centre, otherwise 1.5 m plus 0.12 per metre inside 25, capped at 4 (2.7 m at 15 m).
            // The spot lies on the ball-goal line, within 0.3 m outside each post and at least 0.5
            // m off the line.
            float depth = bd > 25f ? 1.8f : Clamp(1.5f + (25f - bd) * 0.12f, 1.5f, 4f);
            float x = goalX + bx / bd * depth;
            float z = Clamp(bz / bd * depth, -(halfGoal + 0.3f), halfGoal + 0.3f);
            if (x * goalSide > hl - 0.5f) x = goalSide * (hl - 0.5f);
            Seek(k, x, z, false);
        }

        private bool CarrierThrough(Liga98Player c, float goalSide)
        {
            float toLine = Pitch.HalfLength - c.X * goalSide;
            // Through means within SixDepth + 4 m of the goal line, no more than 0.5 m behind it,
            // and within 3 m of the six-yard width; then either inside SixDepth + 1 m or running
            // at goal faster than 2 m/s.
            if (toLine > Pitch.SixDepth + 4f || toLine < -0.5f || Math.Abs(c.Z) > Pitch.SixWidth * 0.5f + 3f) return false;
            return toLine < Pitch.SixDepth + 1f || c.VX * goalSide > 2f;
        }

        private void Smother(Liga98Player k, Liga98Player c, float goalSide)
        {
            // The keeper always dives at the ball. He wins it when Next() < 0.5 × KeeperSkill,
            // holding it and barring the carrier from touching it for 30 ticks; a won smother
            // counts as a save.
            Dive(k, BallZ >= k.Z ? 1f : -1f, goalSide, BallZ);
            if (Rng.Next() >= SmotherChance * k.KeeperSkill) return;
            BallState = Liga98BallState.Held; BallOwner = k.Index; StopBall();
            KeeperHoldTicks = 0;
            KeeperReleaseAt = Rng.Range(Skill[k.Team].KeeperReleaseMin, Skill[k.Team].KeeperReleaseMax + 1);
            c.NoTouchTicks = 30; c.ContactIn = 0; c.KickKind = 0; c.HoldTicks = 0;
            ShotInFlight = false;
            PassReceiver = -1;
            Stats[k.Team].Saves++;
            Emit(Liga98EventKind.Catch, k.Index, k.Team, 0, 0f, c.Index);
            GainPossession(k);
        }

        private void Dive(Liga98Player k, float dirZ, float goalSide, float targetZ)
        {
            // He faces out of his goal before the pose is chosen, so left and right are from his
            // own view: facing +x, a dive toward +z is KeeperDiveLeft.
            Face(k, -goalSide, 0f);
            bool left = dirZ * MathF.Cos(k.Facing) > 0f;
            StartPose(k, left ? Liga98Action.KeeperDiveLeft : Liga98Action.KeeperDiveRight);
            // Locked for 46 ticks; MovePlayers moves him sideways for the first 20, then
            // OnActionEnd plays GetUp.
            k.LockTicks = 46;
            k.DiveDirZ = dirZ;
            k.DiveTargetZ = targetZ;
            k.ReactTimer = 0;
            k.DesVX = 0f; k.DesVZ = 0f;
        }

        //-------------------------------------------------------------------
        // Kicks
        //-------------------------------------------------------------------

        // Winds up the kick; ReleaseKick fires it on the contact tick.
        internal void StartKick(Liga98Player p, int kind, int target, float aimX, float aimZ, float aimY, float power)
        {
            p.KickKind = kind; p.KickTarget = target;
            p.KickAimX = aimX; p.KickAimZ = aimZ; p.KickAimY = aimY; p.KickPower = power;
            Liga98Action pose;
            int contactIn, lockTicks;
            // Each kind sets its pose, the ticks until contact and the lock length: a shot strikes
            // after 9 ticks, a ground or lofted pass after 6, a throw-in after 14.
            switch (kind)
            {
                case KickShot: pose = Liga98Action.Shoot; contactIn = 9; lockTicks = 26; break;
                case KickThrowIn: pose = Liga98Action.ThrowIn; contactIn = 14; lockTicks = 26; break;
                case KickPunt: pose = Liga98Action.KeeperKickOut; contactIn = 12; lockTicks = 26; break;
                case KickKeeperThrow: pose = Liga98Action.KeeperThrow; contactIn = 10; lockTicks = 22; break;
                default: pose = Liga98Action.Pass; contactIn = 6; lockTicks = 18; break;
            }
            StartPose(p, pose);
            p.ContactIn = contactIn; p.LockTicks = lockTicks;
            p.TackleKind = 0;
            // A restart throw-in keeps the facing BeginRestart gave the taker; every other kick
            // turns the player toward the aim.
            if (kind != KickThrowIn || Phase != Liga98Phase.Restart) Face(p, aimX - p.X, aimZ - p.Z);
        }

        // Called on the contact tick. Re-checks possession (a slide or fall may have
        // stripped the ball during the wind-up) before firing.
        private void ReleaseKick(Liga98Player p)
        {
            // Fires only if the kicker still owns or holds the ball, or is the restart taker with
            // the dead ball; KickKind is cleared first so a kick fires only once.
            bool still = (BallOwner == p.Index && (BallState == Liga98BallState.Owned || BallState == Liga98BallState.Held))
                || (Phase == Liga98Phase.Restart && RestartTaker == p.Index && BallState == Liga98BallState.Dead);
            int kind = p.KickKind;
            p.KickKind = 0;
            if (!still || kind == 0) return;

            bool set = Phase == Liga98Phase.Restart;
            var sk = Skill[p.Team];
            // Base direction error grows as Passing falls: Passing 1 keeps the team's
            // PassErrorDeg, and Passing 1.5 halves it.
            float err = sk.PassErrorDeg * (2f - p.Passing);
            float aimX = p.KickAimX, aimZ = p.KickAimZ;
            // Passes aim where the receiver will be, leading him by distance / 16 seconds clamped
            // to 0..1, so an 8 m pass leads him by half a second.
            if (p.KickTarget >= 0 && kind != KickShot)
            {
                var r = Players[p.KickTarget];
                float lt = Clamp(Dist(BallX, BallZ, r.X, r.Z) / 16f, 0f, 1f);
                aimX = r.X + r.VX * lt; aimZ = r.Z + r.VZ * lt;
            }
            // The aim point stays 1 m inside the lines.
            aimX = Clamp(aimX, -Pitch.HalfLength + 1f, Pitch.HalfLength - 1f);
            aimZ = Clamp(aimZ, -Pitch.HalfWidth + 1f, Pitch.HalfWidth - 1f);
            // Release height: 2 m for a throw-in, 1.2 m for a keeper throw, 0.6 m for a punt, the
            // ground otherwise.
            float release = kind switch
            {
                KickThrowIn => 2f,
                KickKeeperThrow => 1.2f,
                KickPunt => 0.6f,
                _ => BallRadius,
            };
            float sx = BallX, sz = BallZ;
            // A throw-in leaves from the thrower's position, kept 0.15 m inside the touchline.
            if (kind == KickThrowIn) { sx = p.X; sz = Clamp(p.Z, -Pitch.HalfWidth + 0.15f, Pitch.HalfWidth - 0.15f); }
            float dx = aimX - sx, dz = aimZ - sz;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // An aim under 0.5 m away is replaced by a straight kick toward the attacked goal.
            if (d < 0.5f) { dx = AttackDir(p.Team); dz = 0f; d = 1f; }
            float ux = dx / d, uz = dz / d;

            int intent = 0;
            float speed, vz;
            switch (kind)
            {
                // Ground pass: the speed at which it still rolls at 6 m/s when it arrives.
                case KickGround:
                    speed = GroundPassSpeed(d, 6f);
                    vz = 0f; intent = 1;
                    break;
                case KickKeeperThrow:
                    speed = GroundPassSpeed(d, 5f) * 0.95f; vz = 1.2f; err *= 0.6f;
                    break;
                case KickThrowIn:
                    {
                        // Throw-in: span is the flight time, 0.6 to 1.1 s. The ball covers 90% of
                        // the distance, and vz lets it drop from 2 m to the ground in that time,
                        // at least 0.5 m/s. At 15 m: span 0.95 s, 14.2 m/s across and 4.66 - 1.99
                        // = 2.67 m/s up.
                        float span = Clamp(0.5f + d * 0.03f, 0.6f, 1.1f);
                        speed = d * 0.9f / span;
                        vz = Math.Max(0.5f, Gravity * span * 0.5f - (release - BallRadius) / span);
                        err *= 0.6f;
                        break;
                    }
                case KickCross:
                    {
                        // Cross: flight time 1.1 to 1.6 s, with vz chosen to land back at ground
                        // level after that time, drag ignored.
                        float span = Clamp(0.9f + d * 0.018f, 1.1f, 1.6f);
                        speed = d / span;
                        vz = Gravity * span * 0.5f; intent = 3;
                        break;
                    }
                case KickPunt:
                    {
                        // Punt: 1.4 to 2.8 s of flight over 80% of the distance.
                        float span = Clamp(1.2f + d * 0.03f, 1.4f, 2.8f);
                        speed = d * 0.8f / span;
                        vz = Gravity * span * 0.5f;
                        break;
                    }
                case KickShot:
                    // Shot: 15 to 32 m/s by power, with vz chosen to reach KickAimY at the target
                    // under gravity. Power 0.5 over 20 m gives 23.5 m/s, 0.85 s of flight and vz ≈
                    // 0.89 / 0.85 + 4.17 = 5.2 m/s. The error rises with distance and falls with
                    // Shooting.
                    speed = 15f + 17f * Clamp(p.KickPower, 0f, 1f);
                    float flight = d / speed;
                    vz = (p.KickAimY - release) / flight + Gravity * flight * 0.5f;
                    err = sk.ShotErrorDeg * (0.6f + d / 25f) * (2f - p.Shooting);
                    if (p.Controlled) err = CheatShotsOnTarget ? 0f : HumanShotErrorDeg * (0.5f + d / 25f) * (2f - p.Shooting);
                    break;
                default: // lofted pass
                    {
                        // Lofted pass: 0.9 to 2.4 s over 82% of the distance, with 1.6 times the
                        // pass error.
                        float span = Clamp(0.8f + d * 0.032f, 0.9f, 2.4f);
                        speed = d * 0.82f / span;
                        vz = Gravity * span * 0.5f; intent = 2;
                        err *= 1.6f;
                        break;
                    }
            }
            // Human passes use the pass error of difficulty 1.
            if (kind != KickShot && p.Controlled)
                err = Liga98Tables.Difficulties[1].PassErrorDeg * 0.8f * (2f - p.Passing);
            // Rotates the direction by a Gaussian angle scaled by err and jitters the speed by a
            // Gaussian factor proportional to err; a shot also gets a vertical error proportional
            // to its speed.
            float th = Rng.Gauss() * err * 0.017453292f;
            float ct = MathF.Cos(th), stt = MathF.Sin(th);
            float ax = ux * ct - uz * stt, az = ux * stt + uz * ct;
            float drag = 1f + Rng.Gauss() * 0.04f * (err / 6f);
            speed *= drag;
            if (kind == KickShot) vz += Rng.Gauss() * err * 0.017453292f * speed * 0.5f;
            // Launch speed never exceeds 34 m/s.
            if (speed > 34f) speed = 34f;
            BallX = sx; BallZ = sz; BallY = release;
            BallVX = ax * speed; BallVZ = az * speed; BallVY = vz;
            BallState = Liga98BallState.Free; BallOwner = -1;
            LastTouch = p.Index; LastTouchTeam = p.Team;
            // The kicker cannot touch the ball for 20 ticks, so ResolveControl does not hand it
            // straight back to him.
            p.NoTouchTicks = 20; p.HoldTicks = 0;
            if (PossessionTeam != p.Team) { PossessionTeam = p.Team; Emit(Liga98EventKind.Possession, p.Index, p.Team, 0, 0f); }
            float sp = (float)Math.Sqrt(speed * speed + vz * vz);
            // BallKickAge and ShotTeam feed block and save detection in ResolveControl.
            ShotInFlight = kind == KickShot;
            BallKickAge = 0; ShotTeam = p.Team;
            // The receiver chases the pass; a shot has no receiver.
            PassReceiver = kind == KickShot ? -1 : p.KickTarget;
            if (kind == KickThrowIn) Emit(Liga98EventKind.ThrowIn, p.Index, p.Team, 0, sp);
            else if (kind == KickKeeperThrow) Emit(Liga98EventKind.KeeperRelease, p.Index, p.Team, 2, sp);
            else
            {
                Emit(Liga98EventKind.Kick, p.Index, p.Team, 0, sp);
                if (kind == KickPunt) Emit(Liga98EventKind.KeeperRelease, p.Index, p.Team, 1, sp);
            }
            // The shot stats and the Shot event record whether the launched ball is heading on
            // target.
            if (kind == KickShot)
            {
                bool v = ShotOnTarget();
                Stats[p.Team].Shots++;
                if (v) Stats[p.Team].OnTarget++;
                Emit(Liga98EventKind.Shot, p.Index, p.Team, v ? 1 : 0, sp);
            }
            else if (intent != 0 || kind == KickThrowIn || kind == KickKeeperThrow || kind == KickPunt)
            {
                // Ground passes, lofted passes, crosses, throw-ins, keeper throws and punts count
                // as passes; only the first three emit a Pass event, with intent 1, 3 or 2.
                Stats[p.Team].Passes++;
                if (intent != 0) Emit(Liga98EventKind.Pass, p.Index, p.Team, intent, sp);
            }
            // A set piece goes live only here, when the ball actually leaves the taker.
            if (set)
            {
                Phase = Liga98Phase.Live; PhaseTicks = 0;
                RestartType = Liga98RestartType.None;
                RestartTaking = false;
            }
        }

        private bool ShotOnTarget()
        {
            // Extrapolates the ball to the goal line it moves toward, with gravity but no drag or
            // bounce. On target means inside the posts, under the bar and above -1.5 m, so a ball
            // that would bounce before the line still counts.
            float dir = BallVX > 0 ? Pitch.HalfLength : -Pitch.HalfLength;
            float travel = (BallVX > -0.1f && BallVX < 0.1f) ? 0f : (dir - BallX) / BallVX;
            if (travel <= 0f) return false;
            float z = BallZ + BallVZ * travel;
            float y = BallY + BallVY * travel - 0.5f * Gravity * travel * travel;
            return Math.Abs(z) < Pitch.GoalWidth * 0.5f && y < Pitch.GoalHeight && y > -1.5f;
        }

        // Launch speed for a ground pass that still has 'arrive' m/s after rolling d metres.
        internal static float GroundPassSpeed(float d, float arrive)
        {
            // Bisects the launch speed between arrive and 30 m/s. Under deceleration C + K·v the
            // distance rolled from v0 down to va is (v0 - va)/K - C/K² · ln((C + K·v0)/(C +
            // K·va)); if that falls short of d the speed is raised. Sixteen halvings leave about
            // 0.0004 m/s of doubt, and a d beyond reach gives just under 30.
            float lo = arrive, hi = 30f, k = RollC / RollK;
            for (int i = 0; i < 16; i++)
            {
                float mid = (lo + hi) * 0.5f;
                bool dies = (mid - arrive) / RollK - k / RollK * MathF.Log((RollC + RollK * mid) / (RollC + RollK * arrive)) < d;
                if (dies) lo = mid; else hi = mid;
            }
            return (lo + hi) * 0.5f;
        }

        //-------------------------------------------------------------------
        // Actions
        //-------------------------------------------------------------------

        private void UpdateActions()
        {
            for (int idx = 0; idx < PlayerCount; idx++)
            {
                var p = Players[idx];
                // Per player in index order: touch ban, kick contact, tackle contact, animation
                // clock, lock expiry. A kick fires in the tick its countdown reaches zero.
                if (p.NoTouchTicks > 0) p.NoTouchTicks--;
                if (p.ContactIn > 0 && --p.ContactIn == 0) ReleaseKick(p);
                if (p.TackleKind != 0 && !p.TackleResolved) TackleContact(p);
                // The waiting throw-in taker's animation clock is frozen, so his pose holds until
                // he throws.
                if (!(Phase == Liga98Phase.Restart && !RestartTaking && p.Index == RestartTaker && p.Action == Liga98Action.ThrowIn))
                    ++p.ActionTicks;
                if (p.LockTicks > 0 && --p.LockTicks == 0) OnActionEnd(p);
            }
        }

        private void OnActionEnd(Liga98Player p)
        {
            // Slides, falls and dives end in a 24-tick GetUp. A keeper finishing GetUp or a catch
            // while holding the ball goes to KeeperHold; everyone else goes idle.
            p.TackleKind = 0;
            switch (p.Action)
            {
                case Liga98Action.Slide:
                case Liga98Action.Fall:
                case Liga98Action.KeeperDiveLeft:
                case Liga98Action.KeeperDiveRight:
                    StartPose(p, Liga98Action.GetUp); p.LockTicks = 24;
                    break;
                case Liga98Action.GetUp:
                case Liga98Action.KeeperCatch:
                    if (BallState == Liga98BallState.Held && BallOwner == p.Index) StartPose(p, Liga98Action.KeeperHold);
                    else StartPose(p, Liga98Action.Idle);
                    break;
                default:
                    StartPose(p, Liga98Action.Idle);
                    break;
            }
        }

        internal void StartTackle(Liga98Player p, bool slide)
        {
            // A player who is already locked cannot start a tackle.
            if (p.Locked) return;
            Face(p, BallX - p.X, BallZ - p.Z);
            p.TackleKind = slide ? 2 : 1;
            p.TackleResolved = false;
            p.TackleVictim = -1;
            p.ContactIn = 0;
            StartPose(p, slide ? Liga98Action.Slide : Liga98Action.TackleStand);
            // Slides lock for 44 ticks and standing tackles for 34; the contact window in
            // TackleContact falls inside that lock.
            p.LockTicks = slide ? 44 : 34;
            if (slide)
            {
                // A slide carries at least 7 m/s along his facing.
                float r = Math.Max((float)Math.Sqrt(p.VX * p.VX + p.VZ * p.VZ), 7f);
                p.VX = MathF.Cos(p.Facing) * r;
                p.VZ = MathF.Sin(p.Facing) * r;
            }
        }

        // The contact window of a tackle already in flight.
        private void TackleContact(Liga98Player p)
        {
            bool slide = p.TackleKind == 2;
            // Contact is possible from action tick 3 to 26 for a slide and 6 to 11 for a standing
            // tackle. An unresolved tackle past its window ends as a miss and still counts in
            // Tackles.
            int lo = slide ? 3 : 6;
            int hi = slide ? 26 : 11;
            if (p.ActionTicks < lo) return;
            if (p.ActionTicks > hi) { p.TackleResolved = true; Stats[p.Team].Tackles++; Emit(Liga98EventKind.Tackle, p.Index, p.Team, p.TackleKind, 0f); return; }

            // Only an opponent's owned ball, or a free ball below 0.5 m, can be tackled.
            bool onBall = BallState == Liga98BallState.Owned && Players[BallOwner].Team != p.Team;
            bool free = BallState == Liga98BallState.Free && BallY < 0.5f;
            if (!onBall && !free) return;

            // The tackling foot is reach metres ahead of the player along his facing, and the ball
            // must be within ballReach of it.
            float reach = slide ? 0.9f : 0.75f;
            float fx = p.X + MathF.Cos(p.Facing) * reach, fz = p.Z + MathF.Sin(p.Facing) * reach;
            float ballReach = slide ? 1.05f : 0.95f;
            bool ballHit = Dist(fx, fz, BallX, BallZ) <= ballReach;

            // A slide on a carrier is a foul when it misses the ball but reaches his body, or when
            // it reaches the ball from behind him.
            if (slide && onBall)
            {
                var c = Players[BallOwner];
                if (!ballHit && Dist(fx, fz, c.X, c.Z) <= SlideFoulBodyReach || ballHit && FromBehind(p, c))
                { SlideFoul(p, c); return; }
            }
            if (!ballHit) return;

            p.TackleResolved = true;
            int victim = onBall ? BallOwner : -1;
            var sk = Skill[p.Team];
            // A loose ball is always won. Against a carrier a slide wins with 0.35 + 0.6 ×
            // TackleSkill and a standing tackle with 0.25 + 0.7 × TackleSkill: 0.65 and 0.60 at
            // TackleSkill 0.5.
            float win = onBall ? (slide ? 0.35f + 0.6f * sk.TackleSkill : 0.25f + 0.7f * sk.TackleSkill) : 1f;
            if (onBall) Stats[p.Team].Tackles++;
            if (Rng.Next() >= win)
            {
                // A lost slide with the carrier's body within reach becomes a foul; the Tackles
                // count added above is undone because SlideFoul adds its own.
                if (slide && onBall && Dist(fx, fz, Players[victim].X, Players[victim].Z) <= SlideMissBodyReach)
                { Stats[p.Team].Tackles--; SlideFoul(p, Players[victim]); return; }
                Emit(Liga98EventKind.Tackle, p.Index, p.Team, p.TackleKind, 0f, victim);
                return;
            }

            // A won ball is knocked forward along the tackler's facing, at 6.5 m/s from a slide or
            // 3.2 m/s standing, with a random sideways part.
            float spd = slide ? 6.5f : 3.2f;
            float strayV = Rng.Gauss() * (slide ? 1.5f : 0.8f);
            float cf = MathF.Cos(p.Facing), sf = MathF.Sin(p.Facing);
            BallState = Liga98BallState.Free; BallOwner = -1; BallY = BallRadius; BallVY = 0f;
            BallVX = cf * spd - sf * strayV;
            BallVZ = sf * spd + cf * strayV;
            LastTouch = p.Index; LastTouchTeam = p.Team;
            PassReceiver = -1;
            ShotInFlight = false;
            if (victim >= 0)
            {
                var v = Players[victim];
                // The dispossessed carrier cannot touch the ball for HumanRestartMinTicks ticks
                // and loses any kick wind-up; a slide also knocks him over for 40 ticks.
                v.NoTouchTicks = HumanRestartMinTicks; v.ContactIn = 0; v.KickKind = 0; v.HoldTicks = 0;
                if (slide)
                {
                    StartPose(v, Liga98Action.Fall); v.LockTicks = 40;
                    v.TackleKind = 0;
                }
            }
            // A won standing tackle ends within 6 ticks, so the tackler is free to follow the
            // ball.
            if (!slide) p.LockTicks = Math.Min(p.LockTicks, 6);
            // A loose ball won this way is reported as a kick, not a tackle.
            if (!onBall) { Emit(Liga98EventKind.Kick, p.Index, p.Team, 0, spd); return; }
            Stats[p.Team].TacklesWon++;
            Emit(Liga98EventKind.Tackle, p.Index, p.Team, p.TackleKind, 1f, victim);
        }

        // True when p comes from behind c's facing.
        private static bool FromBehind(Liga98Player p, Liga98Player c)
        {
            float dx = p.X - c.X, dz = p.Z - c.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.01f) return false;
            // Behind means more than 120° from the direction c faces (cosine below -0.5).
            float ahead = (MathF.Cos(c.Facing) * dx + MathF.Sin(c.Facing) * dz) / d;
            return ahead < -0.5f;
        }

        private void SlideFoul(Liga98Player p, Liga98Player v)
        {
            p.TackleResolved = true;
            Stats[p.Team].Tackles++; Stats[p.Team].Fouls++;
            v.NoTouchTicks = HumanRestartMinTicks; v.ContactIn = 0; v.KickKind = 0; v.HoldTicks = 0;
            v.TackleKind = 0;
            StartPose(v, Liga98Action.Fall); v.LockTicks = 40;
            Emit(Liga98EventKind.Tackle, p.Index, p.Team, p.TackleKind, 0f, v.Index);
            Emit(Liga98EventKind.Whistle, p.Index, p.Team, 1, 0f, v.Index);
            float hl = Pitch.HalfLength, hw = Pitch.HalfWidth;
            // Free kick at the victim's position, kept 1 m inside the lines. A foul in or just
            // around the box is moved out to 1 m outside the box front along x, so fouls never
            // give penalties.
            float x = Clamp(v.X, -hl + 1f, hl - 1f), z = Clamp(v.Z, -hw + 1f, hw - 1f);
            float bx = hl - Pitch.BoxDepth - 1f;
            if (Math.Abs(x) > bx && Math.Abs(z) < Pitch.BoxWidth * 0.5f + 1f) x = x >= 0 ? bx : -bx;
            BeginRestart(Liga98RestartType.FreeKick, v.Team, x, z);
        }

        //-------------------------------------------------------------------
        // Movement
        //-------------------------------------------------------------------

        private void MovePlayers()
        {
            // Outfield players may run up to 4 m outside the lines; keepers stay 0.3 m inside
            // their goal line along x.
            float clampX = Pitch.HalfLength + 4f, clampZ = Pitch.HalfWidth + 4f;
            // still keeps everyone in place during the goal, half-time and full-time phases.
            bool still = Phase == Liga98Phase.Goal || Phase == Liga98Phase.HalfTime || Phase == Liga98Phase.FullTime;
            // At a restart the controlled player may not walk from a legal spot
            // into an illegal one.
            int guarded = -1;
            // A controlled non-taker who starts the tick on a legal restart spot is guarded: if
            // his move makes the spot illegal, he is snapped back to the nearest legal point.
            if (Phase == Liga98Phase.Restart)
            {
                if (ControlledPlayer >= 0 && ControlledPlayer != RestartTaker)
                {
                    var c = Players[ControlledPlayer];
                    float rx = c.X, rz = c.Z;
                    if (RestartSpotLegal(c, ref rx, ref rz)) guarded = ControlledPlayer;
                }
            }
            for (int idx = 0; idx < PlayerCount; idx++)
            {
                var p = Players[idx];
                bool sprintThis = false;
                if (p.LockTicks > 0)
                {
                    switch (p.Action)
                    {
                        case Liga98Action.Slide:
                            // A slide keeps going with a fixed per-tick decay for 24 ticks, then
                            // stops dead.
                            float kp = p.ActionTicks < 24 ? 0.95666665f : 0f;
                            p.VX *= kp; p.VZ *= kp;
                            break;
                        case Liga98Action.TackleStand:
                            // A standing tackle lunges forward at 2.2 m/s for 8 ticks.
                            float ks = p.ActionTicks < 8 ? 2.2f : 0f;
                            p.VX = MathF.Cos(p.Facing) * ks; p.VZ = MathF.Sin(p.Facing) * ks;
                            break;
                        case Liga98Action.KeeperDiveLeft: case Liga98Action.KeeperDiveRight:
                            // A dive moves only across the goal, at up to KeeperDiveSpeed × skill,
                            // until the hand reaches DiveTargetZ or 20 ticks pass; along / Dt
                            // keeps the last step from overshooting.
                            float toZ = (p.DiveTargetZ - (p.Z + p.DiveDirZ * DiveHandOffset));
                            float along = toZ * p.DiveDirZ;
                            float cap = KeeperDiveSpeed * p.KeeperSkill;
                            p.VX = 0f;
                            p.VZ = p.ActionTicks < 20 && along > 0f
                                   ? p.DiveDirZ * Math.Min(cap, along / Dt) : 0f;
                            break;
                        default:
                            // Other locked actions coast, losing 14% of velocity per tick.
                            p.VX *= 0.86f; p.VZ *= 0.86f;
                            break;
                    }
                }
                else if (still || (Phase == Liga98Phase.Restart && idx == RestartTaker))
                {
                    // Stopped phases and the restart taker brake by 15% per tick and stop below
                    // 0.05 m/s.
                    p.VX *= 0.85f; p.VZ *= 0.85f;
                    if (Math.Abs(p.VX) < 0.05f && Math.Abs(p.VZ) < 0.05f) { p.VX = 0f; p.VZ = 0f; }
                }
                else
                {
                    bool spr = p.WantSprint && !p.Exhausted && p.Stamina > 0f;
                    // The speed cap is sprint or run speed × Pace × SpeedScale. Below 0.25 stamina
                    // a sprint is cut toward 90% (94% at 0.1), and the carrier runs at 88%.
                    float cap = (spr ? SprintSpeed : RunSpeed) * p.Pace * Skill[p.Team].SpeedScale;
                    if (spr && p.Stamina < 0.25f) cap *= 0.9f + 0.4f * p.Stamina;
                    if (BallState == Liga98BallState.Owned && BallOwner == p.Index) cap *= CarrierFactor;
                    float dvx = p.DesVX, dvz = p.DesVZ;
                    float m = (float)Math.Sqrt(dvx * dvx + dvz * dvz);
                    if (m > cap) { dvx *= cap / m; dvz *= cap / m; }
                    // Velocity steers toward the capped desired velocity by at most Accel × Dt per
                    // tick.
                    float ax = dvx - p.VX, az = dvz - p.VZ;
                    float accel = (float)Math.Sqrt(ax * ax + az * az);
                    float maxD = Accel * Dt;
                    if (accel > maxD) { ax *= maxD / accel; az *= maxD / accel; }
                    p.VX += ax; p.VZ += az;
                    // Stamina drains only while the player actually sprints above about 89% of run
                    // speed.
                    sprintThis = spr && p.VX * p.VX + p.VZ * p.VZ > RunSpeed * RunSpeed * 0.8f;
                }
                p.Sprinting = sprintThis;
                // At zero stamina the player is exhausted and cannot sprint until stamina recovers
                // to 0.3.
                if (sprintThis) { p.Stamina -= StaminaDrain * Dt; if (p.Stamina <= 0) { p.Stamina = 0; p.Exhausted = true; } }
                else
                {
                    p.Stamina = Math.Min(1f, p.Stamina + StaminaRecover * Dt);
                    if (p.Exhausted && p.Stamina >= 0.3f) p.Exhausted = false;
                }
                float clamp = p.Role == Liga98Role.Keeper ? Pitch.HalfLength - 0.3f : clampX;
                p.X = Clamp(p.X + p.VX * Dt, -clamp, clamp);
                p.Z = Clamp(p.Z + p.VZ * Dt, -clampZ, clampZ);
                float speed2 = p.VX * p.VX + p.VZ * p.VZ;
                // Players moving faster than 0.4 m/s face their velocity, and standing computer
                // players turn toward the ball at 60% of the turn rate; locked players keep their
                // facing.
                if (p.LockTicks == 0 && speed2 > 0.16f)
                    TurnTowards(p, (float)Math.Atan2(p.VZ, p.VX), TurnRate * Dt);
                else if (p.LockTicks == 0 && !(Phase == Liga98Phase.Restart && idx == RestartTaker) && !p.Controlled
                         && (Phase == Liga98Phase.Live || Phase == Liga98Phase.Restart))
                    TurnTowards(p, (float)Math.Atan2(BallZ - p.Z, BallX - p.X), TurnRate * 0.6f * Dt);
                // Locked players keep their action pose.
                if (p.LockTicks == 0) LocomotionPose(p, speed2, still);
            }
            // Separation runs after every move and before the guard, so the guard has the last
            // word on the controlled player's restart spot.
            Separate();
            if (guarded >= 0)
            {
                var c = Players[guarded];
                float rx = c.X, rz = c.Z;
                if (!RestartSpotLegal(c, ref rx, ref rz)) { c.X = rx; c.Z = rz; }
            }
        }

        private void LocomotionPose(Liga98Player p, float speed2, bool resting)
        {
            // Celebrations last through the stoppage, the waiting throw-in taker keeps his pose,
            // and a holding keeper shows KeeperHold. Below 0.6 m/s a keeper in live play within 32
            // m of the ball is ready and others are idle; faster players run or sprint.
            if (p.Action == Liga98Action.Celebrate && resting) return;
            if (Phase == Liga98Phase.Restart && p.Index == RestartTaker && p.Action == Liga98Action.ThrowIn) return;
            Liga98Action pose;
            if (BallState == Liga98BallState.Held && BallOwner == p.Index) pose = Liga98Action.KeeperHold;
            else if (speed2 < 0.6f * 0.6f) pose = p.Role == Liga98Role.Keeper && Phase == Liga98Phase.Live && Dist(p.X, p.Z, BallX, BallZ) < 32f ? Liga98Action.KeeperReady : Liga98Action.Idle;
            else pose = p.Sprinting ? Liga98Action.Sprint : Liga98Action.Run;
            if (pose != p.Action) StartPose(p, pose);
        }

        private void Separate()
        {
            float minSq = SeparationDist * SeparationDist;
            for (int i = 0; i < PlayerCount; i++)
            {
                var a = Players[i];
                for (int j = i + 1; j < PlayerCount; j++)
                {
                    var b = Players[j];
                    float dx = b.X - a.X, dz = b.Z - a.Z;
                    float d2 = dx * dx + dz * dz;
                    if (d2 >= minSq || d2 < 1e-8f) continue;
                    float d = (float)Math.Sqrt(d2);
                    // Each overlapping pair is pushed apart to SeparationDist, half each. A
                    // restart taker is never moved, and the other player takes the whole push;
                    // pairs closer than 0.1 mm are left alone.
                    float push = (SeparationDist - d) * 0.5f / d;
                    bool aTaking = Phase == Liga98Phase.Restart && a.Index == RestartTaker;
                    bool bTaking = Phase == Liga98Phase.Restart && b.Index == RestartTaker;
                    if (!aTaking) { a.X -= dx * push * (bTaking ? 2f : 1f); a.Z -= dz * push * (bTaking ? 2f : 1f); }
                    if (!bTaking) { b.X += dx * push * (aTaking ? 2f : 1f); b.Z += dz * push * (aTaking ? 2f : 1f); }
                }
            }
        }

        //-------------------------------------------------------------------
        // Human control
        //-------------------------------------------------------------------

        private void ApplyHuman()
        {
            if (HumanTeam < 0 || ControlledPlayer < 0) return;
            var p = Players[ControlledPlayer];
            var input = HumanIn;
            // Presses are rising edges, compared with last tick's buttons.
            bool passPressed = input.Pass && !PrevPass;
            bool shootPressed = input.Shoot && !PrevShoot;
            // Stick input is clamped per axis and normalised when longer than 1, so diagonals are
            // no faster.
            float mx = Clamp(input.MoveX, -1f, 1f), mz = Clamp(input.MoveZ, -1f, 1f);
            float m = (float)Math.Sqrt(mx * mx + mz * mz);
            if (m > 1f) { mx /= m; mz /= m; }
            p.WantSprint = input.Sprint;

            if (Phase == Liga98Phase.Restart)
            {
                if (p.Index == RestartTaker)
                {
                    p.DesVX = 0f; p.DesVZ = 0f;
                    // A charging free kick gains power each tick the button is held and fires on
                    // release, or on its own one tick before HumanRestartAutoTicks.
                    if (!RestartTaking && ShootCharging)
                    {
                        if (input.Shoot && RestartTicks < HumanRestartAutoTicks - 1)
                        {
                            ShootPower = Math.Min(1f, ShootPower + Dt / ShootChargeSeconds);
                            return;
                        }
                        ShootCharging = false;
                        TakeRestart(true, mx, mz, ShootPower);
                        return;
                    }
                    // The human may take the restart once HumanRestartMinTicks have passed. Shoot
                    // at a free kick starts a charge; any other press plays the restart in the
                    // stick direction.
                    if (!RestartTaking && (passPressed || shootPressed) && RestartTicks >= HumanRestartMinTicks)
                    {
                        if (shootPressed && RestartType == Liga98RestartType.FreeKick) { ShootCharging = true; ShootPower = 0f; return; }
                        TakeRestart(true, mx, mz, -1f);
                    }
                    return;
                }
                // The human's other players move freely at a restart; from an illegal spot they
                // run back toward the nearest legal point.
                p.DesVX = mx * SprintSpeed; p.DesVZ = mz * SprintSpeed;
                float lx = p.X, lz = p.Z;
                if (!RestartSpotLegal(p, ref lx, ref lz))
                {
                    // Walk back to the nearest legal spot.
                    float dx = lx - p.X, dz = lz - p.Z;
                    float d = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (d > 0.001f) { p.DesVX = dx / d * RunSpeed; p.DesVZ = dz / d * RunSpeed; }
                }
                FirstTimeTicks = -1;
                return;
            }
            // Outside Live and Restart, any charge or first-time priming is dropped.
            if (Phase != Liga98Phase.Live)
            {
                p.DesVX = 0f; p.DesVZ = 0f;
                ShootCharging = false; ShootPower = 0f;
                FirstTimeTicks = -1;
                return;
            }

            bool onBall = BallState == Liga98BallState.Owned && BallOwner == p.Index;
            // Losing the ball cancels a charge.
            if (!onBall) { ShootCharging = false; ShootPower = 0f; }
            UpdateFirstTime(input.Shoot, onBall);
            if (p.Locked) { p.DesVX = 0f; p.DesVZ = 0f; return; }
            p.DesVX = mx * SprintSpeed; p.DesVZ = mz * SprintSpeed;

            if (onBall)
            {
                // A primed first-time strike turns into a shot charge the moment the ball arrives,
                // starting from the time shoot was held during the window, but never below 0.3.
                if (FirstTimeTicks >= 0)
                {
                    FirstTimeTicks = -1;
                    ShootCharging = true;
                    ShootPower = Math.Max(FirstTimeMinPower, Math.Min(1f, FirstTimeHeld * Dt / ShootChargeSeconds));
                }
                if (ShootCharging)
                {
                    // Holding shoot adds 1/54 of full power per tick; releasing fires the shot,
                    // with the stick's z choosing the corner.
                    if (input.Shoot) { ShootPower = Math.Min(1f, ShootPower + Dt / ShootChargeSeconds); return; }
                    ShootCharging = false;
                    HumanShot(p, ShootPower, mz);
                    return;
                }
                if (shootPressed) { ShootCharging = true; ShootPower = 0f; return; }
                if (passPressed) HumanPass(p, mx, mz);
                return;
            }

            // Off the ball, pass switches control to the outfielder nearest the ball.
            if (passPressed)
            {
                var next = NearestOutfield(HumanTeam, BallX, BallZ, p.Index);
                if (next != null) SetControlled(next.Index);
                return;
            }
            if (shootPressed)
            {
                // Shoot on a loose ball last touched by a team-mate primes a first-time strike.
                // Otherwise it tackles, sliding if sprint is held and the player moves faster than
                // about 4.5 m/s.
                if (BallState == Liga98BallState.Free && LastTouchTeam == HumanTeam)
                {
                    FirstTimeTicks = 0;
                    FirstTimeHeld = 0;
                    return;
                }
                bool slide = input.Sprint && p.VX * p.VX + p.VZ * p.VZ > RunSpeed * RunSpeed * 0.5f;
                StartTackle(p, slide);
            }
        }

        // Shoot pressed while a team-mate's ball is on its way primes an on-the-run strike.
        private void UpdateFirstTime(bool shootHeld, bool onBall)
        {
            // Counts ticks while primed; the window closes after 180 ticks or once the ball is no
            // longer free and last touched by the human's team, for example when a team-mate or an
            // opponent takes it.
            if (FirstTimeTicks < 0 || onBall) return;
            bool loose = BallState == Liga98BallState.Free && LastTouchTeam == HumanTeam;
            FirstTimeTicks++;
            if (!loose || FirstTimeTicks > FirstTimeWindowTicks) { FirstTimeTicks = -1; return; }
            if (shootHeld) FirstTimeHeld++;
        }

        // A CPU restart waits while the human defender still stands somewhere illegal.
        private bool HumanOpponentClear()
        {
            // True when there is no human opponent to wait for.
            if (HumanTeam < 0 || HumanTeam == RestartTeam || ControlledPlayer < 0) return true;
            var p = Players[ControlledPlayer];
            float x = p.X, z = p.Z;
            return RestartSpotLegal(p, ref x, ref z);
        }

        // Whether (x, z) is a legal place for p at the current restart; if not,
        // moves (x, z) to the nearest legal one.
        internal bool RestartSpotLegal(Liga98Player p, ref float x, ref float z)
        {
            if (Phase != Liga98Phase.Restart) return true;
            // Kick-off: each team stays in its own half (a point across halfway is moved onto it),
            // and the team not kicking off stays outside the centre circle.
            if (RestartType == Liga98RestartType.KickOff)
            {
                bool legal = true;
                int dir = AttackDir(p.Team);
                if (x * dir > 0f) { x = 0f; legal = false; }
                if (p.Team != RestartTeam)
                {
                    float r = Pitch.CentreRadius;
                    float d = (float)Math.Sqrt(x * x + z * z);
                    if (d < r)
                    {
                        if (d < 0.01f) { x = -dir * r; z = 0f; }
                        else { x *= r / d; z *= r / d; }
                        legal = false;
                    }
                }
                return legal;
            }
            // The restarting team is never restricted at other restarts.
            if (p.Team == RestartTeam) return true;
            switch (RestartType)
            {
                case Liga98RestartType.ThrowIn:
                case Liga98RestartType.Corner:
                case Liga98RestartType.FreeKick:
                {
                    // Opponents stay ThrowInKeepAway from a throw-in and CentreRadius from corners
                    // and free kicks.
                    float r = RestartType == Liga98RestartType.ThrowIn ? ThrowInKeepAway : Pitch.CentreRadius;
                    if (Dist(x, z, RestartX, RestartZ) >= r) return true;
                    KeepAway(ref x, ref z, r);
                    return false;
                }
                case Liga98RestartType.GoalKick:
                {
                    int dir = AttackDir(RestartTeam);
                    // Goal kick: opponents stay out of the area reaching 1 m beyond the box front
                    // and sides. An illegal point moves to whichever border, front or side, is
                    // nearer.
                    float line = -Pitch.HalfLength + Pitch.BoxDepth + 1f;
                    float edge = Pitch.BoxWidth * 0.5f + 1f;
                    float a = x * dir;
                    if (a >= line || Math.Abs(z) >= edge) return true;
                    if (line - a <= edge - Math.Abs(z)) x = line * dir;
                    else z = z >= 0f ? edge : -edge;
                    return false;
                }
                default:
                    return true;
            }
        }

        private void HumanShot(Liga98Player p, float power, float mz)
        {
            float half = Pitch.GoalWidth * 0.5f;
            // Stick z beyond 0.25 picks a side, aiming inside the post by 0.45 m plus 3 cm per
            // metre of length from goal; otherwise the shot goes down the middle. At 20 m the
            // inset is 1.05 m.
            float inset = HumanPostInset + HumanPostInsetPerM * Math.Abs(GoalX(p.Team) - p.X);
            float aimZ = Math.Abs(mz) > 0.25f ? Math.Sign(mz) * Math.Max(0f, half - inset) : 0f;
            if (CheatShotsOnTarget) power = 1f;
            // Height rises 1.5 m over the power range and steeply above 0.85: power 0.5 aims at
            // 1.0 m, power 1 at 0.25 + 1.5 + 2.1 = 3.85 m.
            float aimY = CheatShotsOnTarget ? CheatShotAimY
                : 0.25f + power * 1.5f + (power > 0.85f ? (power - 0.85f) * 14f : 0f);
            StartKick(p, KickShot, -1, GoalX(p.Team), aimZ, aimY, power);
        }

        private void HumanPass(Liga98Player p, float mx, float mz)
        {
            // The stick's choice wins; with nobody in that direction the AI's choice is used, and
            // with nobody at all no pass is made. The lob threshold for a crowded lane is 1 m,
            // lower than the AI's 1.4 m.
            int target = BestPassHuman(p, mx, mz, 45f);
            if (target < 0) target = BestPass(p, 45f, out _, out _);
            if (target < 0) return;
            var r = Players[target];
            bool lob = Dist(p.X, p.Z, r.X, r.Z) > 28f || LaneClear(p.Team, p.X, p.Z, r.X, r.Z) < 1f;
            StartKick(p, lob ? KickLofted : KickGround, target, r.X, r.Z, 0f, 0.5f);
        }

        internal void SetControlled(int index)
        {
            // Switching clears any charge and priming; a Switch event is emitted only when a
            // player gains control.
            if (index == ControlledPlayer) return;
            if (ControlledPlayer >= 0) Players[ControlledPlayer].Controlled = false;
            ControlledPlayer = index;
            ShootCharging = false; ShootPower = 0f;
            FirstTimeTicks = -1;
            if (index >= 0)
            {
                Players[index].Controlled = true;
                Emit(Liga98EventKind.Switch, index, Players[index].Team, 0, 0f);
            }
        }

        internal Liga98Player NearestOutfield(int team, float x, float z, int exclude)
        {
            // Compares squared distances over slots 1 onward, so the keeper is never returned; the
            // result is null when no outfield player is left after exclude.
            Liga98Player best = null;
            float bestD = float.MaxValue;
            for (int i = 1; i < TeamSize; i++)
            {
                var p = Players[team * TeamSize + i];
                if (p.Index == exclude) continue;
                float d = (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        //-------------------------------------------------------------------
        // Small helpers
        //-------------------------------------------------------------------

        private static void ClearAction(Liga98Player p)
        {
            // Cancels locks, kicks, tackles and hold time; a running or sprinting pose is kept, so
            // the movement animation continues.
            p.LockTicks = 0; p.ContactIn = 0; p.KickKind = 0; p.TackleKind = 0; p.HoldTicks = 0;
            if (p.Action != Liga98Action.Idle && p.Action != Liga98Action.Run && p.Action != Liga98Action.Sprint)
                StartPose(p, Liga98Action.Idle);
        }

        private static void Place(Liga98Player p, float x, float z) { p.X = x; p.Z = z; p.VX = 0f; p.VZ = 0f; }
        internal static void StartPose(Liga98Player p, Liga98Action pose) { p.Action = pose; p.ActionTicks = 0; }
        internal static void Face(Liga98Player p, float dx, float dz)
        {
            // A near-zero direction leaves the facing unchanged.
            if (dx * dx + dz * dz > 1e-6f) p.Facing = (float)Math.Atan2(dz, dx);
        }

        private static void TurnTowards(Liga98Player p, float target, float maxStep)
        {
            // Turns the shortest way round, at most maxStep radians per call.
            float d = target - p.Facing;
            while (d > MathF.PI) d -= 2f * MathF.PI;
            while (d < -MathF.PI) d += 2f * MathF.PI;
            if (d > maxStep) d = maxStep; else if (d < -maxStep) d = -maxStep;
            // Keep the facing within [-pi, pi].
            float f = p.Facing + d;
            if (f > MathF.PI) f -= 2f * MathF.PI; else if (f < -MathF.PI) f += 2f * MathF.PI;
            p.Facing = f;
        }

        internal void Emit(Liga98EventKind kind, int player, int team, int value, float strength, int other = -1)
        {
            // Each event also records the ball position at the moment it is emitted.
            if (EventCount >= MaxEvents) return;
            ref var e = ref events[EventCount++];
            e.Kind = kind; e.Player = player; e.Team = team; e.Other = other; e.Value = value; e.Strength = strength;
            e.X = BallX; e.Y = BallY; e.Z = BallZ;
        }

        internal static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }
        internal static float Dist(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        internal static float SegmentParam(float ax, float az, float bx, float bz, float cx, float cz)
        {
            // Returns the fraction along a→b of the point closest to c, clamped to 0..1; a
            // zero-length segment returns 1, its end.
            float dx = bx - ax, dz = bz - az, l2 = dx * dx + dz * dz;
            if (l2 < 1e-8f) return 1f;
            return Clamp(((cx - ax) * dx + (cz - az) * dz) / l2, 0f, 1f);
        }

        //-------------------------------------------------------------------
        // Replay hash over the whole match state, in a fixed order.
        //-------------------------------------------------------------------

        public ulong Hash()
        {
            // Folds the match fields in a fixed order, then both teams' stats, then every player
            // in index order. Two runs give equal hashes only if all of these match, and
            // reordering the mixes changes every hash.
            ulong h = 14695981039346656037UL;
            h = Liga98Hash.Mix(h, Tick); h = Liga98Hash.Mix(h, (int)Phase); h = Liga98Hash.Mix(h, PhaseTicks);
            h = Liga98Hash.Mix(h, Half); h = Liga98Hash.Mix(h, HalfClockTicks); h = Liga98Hash.Mix(h, RegulationTicks);
            h = Liga98Hash.Mix(h, MatchOver); h = Liga98Hash.Mix(h, Winner); h = Liga98Hash.Mix(h, NextKickOffTeam);
            h = Liga98Hash.Mix(h, Star[0]); h = Liga98Hash.Mix(h, Star[1]);
            h = Liga98Hash.Mix(h, Score[0]); h = Liga98Hash.Mix(h, Score[1]);
            h = Liga98Hash.Mix(h, BallX); h = Liga98Hash.Mix(h, BallY); h = Liga98Hash.Mix(h, BallZ);
            h = Liga98Hash.Mix(h, BallVX); h = Liga98Hash.Mix(h, BallVY); h = Liga98Hash.Mix(h, BallVZ);
            h = Liga98Hash.Mix(h, (int)BallState); h = Liga98Hash.Mix(h, BallOwner);
            h = Liga98Hash.Mix(h, LastTouch); h = Liga98Hash.Mix(h, LastTouchTeam); h = Liga98Hash.Mix(h, PossessionTeam);
            h = Liga98Hash.Mix(h, ShotInFlight); h = Liga98Hash.Mix(h, ShotTeam);
            h = Liga98Hash.Mix(h, PassReceiver); h = Liga98Hash.Mix(h, BallKickAge);
            h = Liga98Hash.Mix(h, KeeperHoldTicks); h = Liga98Hash.Mix(h, KeeperReleaseAt);
            h = Liga98Hash.Mix(h, (int)RestartType); h = Liga98Hash.Mix(h, RestartTeam); h = Liga98Hash.Mix(h, RestartTaker);
            h = Liga98Hash.Mix(h, RestartX); h = Liga98Hash.Mix(h, RestartZ);
            h = Liga98Hash.Mix(h, RestartTicks); h = Liga98Hash.Mix(h, RestartTakeAt); h = Liga98Hash.Mix(h, RestartTaking);
            h = Liga98Hash.Mix(h, ControlledPlayer); h = Liga98Hash.Mix(h, ShootCharging); h = Liga98Hash.Mix(h, ShootPower);
            h = Liga98Hash.Mix(h, PrevPass); h = Liga98Hash.Mix(h, PrevShoot);
            h = Liga98Hash.Mix(h, FirstTimeTicks); h = Liga98Hash.Mix(h, FirstTimeHeld);
            h = Liga98Hash.Mix(h, Rng.State);
            h = Stats[0].Hash(h); h = Stats[1].Hash(h);
            for (int i = 0; i < PlayerCount; i++) h = Players[i].Hash(h);
            return h;
        }
    }
}
