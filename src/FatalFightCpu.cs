/*
 * Drives one fighter as a computer opponent: on each simulation step, Next turns the match state
 * into a mask of direction and button bits. The opponent is seen through a ring of per-frame
 * snapshots, read a drifting number of frames in the past, so every reaction lags. Observe scans
 * newly visible frames to raise habit scores and arm reactions. React and the Rhythm schedule
 * answer those reactions, and Choose otherwise rolls a weighted neutral choice that Begin turns
 * into a multi-frame plan played back by PlanBits. Choices followed by taking a hit are remembered
 * in fail, and every score decays over time. All randomness comes from one xorshift state, and
 * Hash, CopyFrom and Clone cover the decision state so a CPU can be fingerprinted and duplicated.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class FatalFightCpu
    {
        /// <summary>
        /// RingSize must stay a power of two so that Mask turns a non-negative frame number into a
        /// slot; for example, frame 130 &amp; 63 lands in slot 2. Frames more than 63 steps old are
        /// overwritten.
        /// </summary>
        public const int RingSize = 64;
        const int Mask = RingSize - 1;
        /// <summary>
        /// Bits OR'ed into the output mask. LEFT and RIGHT are screen directions, so toward and
        /// back are worked out again from Side on every frame.
        /// </summary>
        const int U = 1, D = 2, LEFT = 4, RIGHT = 8, LP = 16, HP = 32, LK = 64, HK = 128;

        /// <summary>
        /// Multipliers, in thousandths, applied to the neutral choice weights in Choose. Each table
        /// has one entry per Choice in enum order (13 entries, matching Choice.Count), and 1000
        /// leaves a weight unchanged.
        /// </summary>
        static readonly int[] BiasNone =     { 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000 };
        static readonly int[] BiasMonk =     { 1100,  900, 1000, 1100, 1000, 1000, 1000,  900, 1400, 1000,  750, 1000, 1000 };
        /// <summary>
        /// Entry 7 is Throw, so 2000 doubles the throw weight for fighters mapped to this table.
        /// </summary>
        static readonly int[] BiasWrestler = {  900, 1300,  700,  850, 1000, 1000, 1000, 2000, 1000, 1000,  900,  800, 1000 };
        static readonly int[] BiasBoxer =    {  900, 1200,  900,  900, 1400,  900,  700, 1000, 1000, 1000,  650, 1000, 1400 };
        static readonly int[] BiasKickboxer= { 1000, 1000, 1000, 1350, 1000, 1100, 1300,  800, 1000, 1200, 1000, 1000, 1000 };
        static readonly int[] BiasStaff =    { 1150,  750, 1500, 1500, 1000, 1000, 1000,  650, 1100, 1000,  700, 1300,  900 };
        /// <summary>
        /// Entries 10 and 11 are JumpIn and JumpBack, raised here to 2000 and 1500.
        /// </summary>
        static readonly int[] BiasAcrobat =  {  950,  800, 1000,  950, 1000, 1000, 1000,  900, 1000, 1000, 2000, 1500, 1000 };

        public int Index;
        public FatalFightCpuLevel Level;

        /// <summary>
        /// Level-dependent settings: delay range, reaction and punish chances, aggression, patience
        /// and the other per-mille values used throughout.
        /// </summary>
        FatalFightCpuSettings cfg;
        /// <summary>
        /// Attack profiles built from this fighter's tuning (me) and the opponent's (op). They are
        /// queried for reach, startup, active frames and hitbox extents.
        /// </summary>
        FatalFightCpuProfile me;
        FatalFightCpuProfile op;

        /// <summary>
        /// Opponent snapshots stored in slot frame &amp; Mask. ownRing holds this fighter's X for
        /// the same frame, so Side and Rhythm compare positions taken at the same moment, not the
        /// delayed opponent against the live self.
        /// </summary>
        readonly FatalFightCpuSeen[] ring = new FatalFightCpuSeen[RingSize];
        readonly int[] ownRing = new int[RingSize];

        /// <summary>
        /// xorshift state. The constructor keeps it non-zero, because a zero state would only ever
        /// produce zero.
        /// </summary>
        uint rng;
        /// <summary>
        /// Stays -1 until the first Capture. A clock that runs backwards is also detected against
        /// this value.
        /// </summary>
        int lastCaptured = -1;
        /// <summary>
        /// Steps spent in hit stop, subtracted from sim.Frame so the CPU's own clock stands still
        /// while either fighter is frozen.
        /// </summary>
        int frozenSteps;
        /// <summary>
        /// Earliest frame holding real data. SeenFrame and PredictX never read before it.
        /// </summary>
        int firstFrame;
        /// <summary>
        /// Last seen frame that Observe has analysed, so that each frame's events are counted once.
        /// </summary>
        int processed;

        /// <summary>
        /// Current reaction lag in frames. It moves one frame per step toward delayTarget, which is
        /// re-rolled every delayHold steps.
        /// </summary>
        int delay;
        int delayTarget;
        int delayHold;

        /// <summary>
        /// Active plan and its playback state. planStep counts the frames already played and
        /// planLeft the frames still to go. planButton, planDir, planArg and planFail mean
        /// different things for each plan in PlanBits, and WakeUp reuses planArg and planFail while
        /// the fighter is down.
        /// </summary>
        Plan plan;
        int planStep;
        int planLeft;
        int planButton;
        int planDir;
        int planArg;
        bool planFail;
        /// <summary>
        /// Frames to stand idle after a plan ends before Choose runs again. These frames are
        /// skipped while Impatient holds.
        /// </summary>
        int thinkWait;
        /// <summary>
        /// When set, idle and thinking frames output guard bits instead of no input.
        /// </summary>
        bool stanceGuard;
        /// <summary>
        /// Bits sent on the previous step. They stop a button going out two frames running and are
        /// repeated during hit stop.
        /// </summary>
        int lastBits;
        /// <summary>
        /// Consecutive frames of back input, which the charge-style Special2 and the combo read.
        /// </summary>
        int charge;
        /// <summary>
        /// Frames spent actionable without attacking. This count drives both impatience thresholds.
        /// </summary>
        int idleFrames;
        FatalFightFighterState prevState;
        /// <summary>
        /// Wake-up option picked once per knockdown. None means it has not been picked yet.
        /// </summary>
        Wake wake;
        /// <summary>
        /// Set when this fighter's air attack connects; it is consumed after landing for a
        /// follow-up.
        /// </summary>
        bool airHit;
        /// <summary>
        /// Rolled at each opponent attack start; it decides whether that attack may be guarded on
        /// reaction.
        /// </summary>
        bool reactOk;
        /// <summary>
        /// Records which seenMoveStart has already been added to Guards, so one opponent move
        /// counts at most once.
        /// </summary>
        int guardedMove = -1;
        /// <summary>
        /// Extra frames a charge has been stretched by; React allows up to 45 and PlanBits up to
        /// 60.
        /// </summary>
        int held;
        /// <summary>
        /// Rolled when the opponent starts walking forward. approachErr skews how far ahead their
        /// walk is extrapolated.
        /// </summary>
        bool approachOk;
        int approachErr;
        /// <summary>
        /// Set by Observe on a jump start and consumed by React on the next live step.
        /// </summary>
        bool pendingJump;
        /// <summary>
        /// Flips the guard height chosen in GuardBits. It is re-rolled at each opponent attack or
        /// jump start.
        /// </summary>
        bool guardWrong;
        /// <summary>
        /// Seen frame of the latest opponent attack start. whiffChecked marks the start already
        /// tested for a whiff punish, so each move is tested once.
        /// </summary>
        int seenMoveStart = -1;
        int whiffChecked = -1;
        /// <summary>
        /// Where and when an opponent jump was seen to start, and its signed horizontal travel;
        /// ReactToJump and AntiAirWait predict the arc from these.
        /// </summary>
        int jumpSeenFrame = -1;
        int jumpSeenX;
        int jumpTravel;
        /// <summary>
        /// Rhythm tracking of the opponent's grounded normals: last start, gap to the previous one,
        /// and count of matching gaps. rhythmJump and counterAt are Now-based frames to act on, or
        /// -1 when nothing is scheduled.
        /// </summary>
        int rhythmLast = -1;
        int rhythmGap;
        int rhythmCount;
        int rhythmJump = -1;
        int counterAt = -1;
        int counterMove = -1;

        /// <summary>
        /// Per-Choice failure score from 0 to 1000, raised by Learn when a choice is soon followed
        /// by taking a hit, and used to scale that choice's weight down.
        /// </summary>
        int[] fail = new int[(int)Choice.Count];
        /// <summary>
        /// Opponent habit scores from 0 to 1000, raised by Observe, decayed by Decay, and always
        /// read through Habit.
        /// </summary>
        int adaptLow, adaptJump, adaptThrow, adaptSpecial, adaptPoke, adaptTurtle;
        int adaptClock;
        /// <summary>
        /// Scratch array refilled by each Choose call.
        /// </summary>
        readonly int[] weights = new int[(int)Choice.Count];
        /// <summary>
        /// Count means there is no recent choice for Learn to blame.
        /// </summary>
        Choice lastChoice = Choice.Count;
        int lastChoiceFrame;

        /// <summary>
        /// Public tallies of actions taken. Decisions never read them; Hash and CopyFrom include
        /// them.
        /// </summary>
        public int Attacks, Throws, Specials, JumpIns, AntiAirs, Punishes, Combos, Guards,
                   Forced, RhythmJumps;

        /// <summary>
        /// Takes both tunings from the simulation: index is this CPU's fighter and 1 - index its
        /// opponent, so index must be 0 or 1.
        /// </summary>
        public FatalFightCpu(FatalFightSim sim, int index,
                             FatalFightCpuLevel level, uint seed)
            : this(sim.Fighters[index].Tuning, sim.Fighters[1 - index].Tuning,
                   index, level, seed, 0)
        {
        }

        /// <summary>
        /// Same as the constructor above, but passes ladderStage on to the settings lookup.
        /// </summary>
        public FatalFightCpu(FatalFightSim sim, int index,
                             FatalFightCpuLevel level, uint seed, int ladderStage)
            : this(sim.Fighters[index].Tuning, sim.Fighters[1 - index].Tuning,
                   index, level, seed, ladderStage)
        {
        }

        public FatalFightCpu(FatalFightFighterTuning own, FatalFightFighterTuning opponent,
                             int index, FatalFightCpuLevel level, uint seed, int ladderStage = 0)
        {
            Index = index;
            Level = level;
            cfg = FatalFightCpuSettings.For(level, ladderStage);
            me = FatalFightCpuProfile.Build(own);
            // When both sides share one tuning object, one profile is built and used for both.
            op = ReferenceEquals(own, opponent) ? me : FatalFightCpuProfile.Build(opponent);
            // Scrambles the seed with index + 1 so two CPUs given the same seed draw different
            // streams; the multiplications wrap without overflow checks.
            rng = (seed + (uint)(unchecked((int)0x9E3779B9) * (index + 1))) * 2654435761u;
            if (rng == 0)
            {
                rng = 0x6D2B79F5;
            }
            // The initial delay equals its target, so there is no drift on the first frames.
            delay = Range(cfg.DelayMin, cfg.DelayMax);
            delayTarget = delay;
            delayHold = Range(30, 90);
        }

        /// <summary>
        /// Current reaction lag, in frames.
        /// </summary>
        public int Delay
        {
            get { return delay; }
        }

        public FatalFightCpuSettings Settings
        {
            get { return cfg; }
        }

        /// <summary>
        /// Internal enum values exposed as ints for inspection.
        /// </summary>
        public int PlanId
        {
            get { return (int)plan; }
        }

        public int WakeId
        {
            get { return (int)wake; }
        }

        public int LastChoiceId
        {
            get { return (int)lastChoice; }
        }

        /// <summary>
        /// Called once per simulation step, and the order inside matters. Capture must store this
        /// frame before SeenFrame reads the ring. Observe must run before Decide so reactions armed
        /// by newly visible frames act on this same step. Learn must run before Decide can
        /// overwrite lastChoice.
        /// </summary>
        public FatalFightInput Next(FatalFightSim sim)
        {
            FatalFightSimFighter f = sim.Fighters[Index];
            // While either fighter is in hit stop, frozenSteps rises in step with sim.Frame, so
            // Now stays fixed and nothing is captured or decided. During a live fight the last
            // bits are repeated so held directions persist.
            if (sim.Fighters[0].HitStop > 0 || sim.Fighters[1].HitStop > 0)
            {
                frozenSteps++;
                if (sim.Phase == FatalFightRoundPhase.Fight && !sim.InputLocked)
                {
                    return new FatalFightInput(lastBits);
                }
                return default(FatalFightInput);
            }

            Capture(sim);
            // Outside a live, unlocked fight, the transient reaction state is reset and nothing is
            // pressed.
            if (sim.Phase != FatalFightRoundPhase.Fight || sim.InputLocked)
            {
                Rest(sim);
                prevState = f.State;
                return default(FatalFightInput);
            }

            StepDelay();
            int now = Now(sim);
            int seenFrame = SeenFrame(now);
            Observe(seenFrame);
            Decay();

            // Attacking resets the idle count, and actionable frames raise it. Any other state,
            // such as hit stun or blocking, leaves it unchanged.
            if (f.State == FatalFightFighterState.Attack ||
                f.State == FatalFightFighterState.Throwing ||
                (f.State == FatalFightFighterState.Jump && f.AirAttackUsed))
            {
                idleFrames = 0;
            }
            else if (f.IsActionable)
            {
                idleFrames++;
            }

            Learn(sim, f);

            // Decisions read only the delayed snapshot of the opponent; the fighter's own state is
            // current.
            FatalFightCpuSeen s = ring[seenFrame & Mask];
            int bits = Decide(sim, f, s);
            // Removes any button sent last frame, so each press reaches the simulation as a
            // one-frame press. A plan asking for the same button on consecutive frames gets it
            // only on alternate frames.
            bits &= ~(lastBits & (LP | HP | LK | HK));
            int side = Side(f, s);
            int back = side > 0 ? LEFT : RIGHT;
            // Counts consecutive frames whose output reads as back relative to the opponent side.
            // The count restarts when back is broken or when the screen direction of back changes.
            charge = FatalFightMotion.IsBack(FatalFightMotion.RelativeDir(bits, side))
                && (charge == 0 || (lastBits & back) != 0) ? charge + 1 : 0;
            lastBits = bits;
            prevState = f.State;
            return new FatalFightInput(bits);
        }

        /// <summary>
        /// Records the opponent snapshot and own X for the current Now frame and repairs any gap
        /// since the previous capture.
        /// </summary>
        void Capture(FatalFightSim sim)
        {
            // The clock went backwards, for example after a rewind, so the hit-stop offset
            // restarts before Now is read again.
            if (Now(sim) < lastCaptured)
            {
                frozenSteps = 0;
            }
            int now = Now(sim);
            FatalFightCpuSeen s = FatalFightCpuSeen.Of(sim.Fighters[1 - Index], now);
            // On the first capture or after the clock went backwards, every slot is filled with
            // the current snapshot so old frames never leak in, and firstFrame and processed
            // restart here.
            if (lastCaptured < 0 || now < lastCaptured)
            {
                for (int i = 0; i < RingSize; i++)
                {
                    ring[i] = s;
                    ownRing[i] = sim.Fighters[Index].X;
                }
                firstFrame = now;
                processed = now;
            }
            else
            {
                FatalFightCpuSeen held = ring[lastCaptured & Mask];
                // Frames skipped since the last capture receive copies of the last snapshot,
                // renumbered. For example, with the last capture at 100 and now at 104, frames 101
                // to 103 copy frame 100. Only the most recent RingSize - 1 frames are filled.
                for (int fr = Math.Max(lastCaptured + 1, now - RingSize + 1); fr < now; fr++)
                {
                    held.Frame = fr;
                    ring[fr & Mask] = held;
                    ownRing[fr & Mask] = ownRing[lastCaptured & Mask];
                }
            }
            ring[now & Mask] = s;
            ownRing[now & Mask] = sim.Fighters[Index].X;
            lastCaptured = now;
        }

        int Now(FatalFightSim sim)
        {
            // Simulation frame with hit-stop steps removed.
            return sim.Frame - frozenSteps;
        }

        int SeenFrame(int now)
        {
            // Lagged frame the CPU is allowed to see. For example, now 50 and delay 12 give 38; if
            // firstFrame is 45 the result is 45 instead.
            return Math.Max(firstFrame, now - delay);
        }

        /// <summary>
        /// Every 30 to 90 steps a new target is drawn from the configured range, and delay walks
        /// toward it one frame per step. For example, delay 10 and target 14 reach the target after
        /// four steps.
        /// </summary>
        void StepDelay()
        {
            if (--delayHold <= 0)
            {
                delayTarget = Range(cfg.DelayMin, cfg.DelayMax);
                delayHold = Range(30, 90);
            }
            if (delay < delayTarget)
            {
                delay++;
            }
            else if (delay > delayTarget)
            {
                delay--;
            }
        }

        /// <summary>
        /// Resets plan, wake and reaction state between fights or while inputs are locked, and
        /// starts a fresh think wait.
        /// </summary>
        void Rest(FatalFightSim sim)
        {
            ClearPlan();
            thinkWait = Range(cfg.ThinkMin, cfg.ThinkMax);
            wake = Wake.None;
            airHit = false;
            reactOk = false;
            approachOk = false;
            approachErr = 0;
            pendingJump = false;
            jumpSeenFrame = -1;
            rhythmLast = -1;
            rhythmCount = 0;
            rhythmJump = -1;
            counterAt = -1;
            charge = 0;
            idleFrames = 0;
            lastBits = 0;
            // Moves processed forward so that, when play resumes, Observe does not count frames
            // seen during the pause as new events.
            processed = Math.Max(processed, SeenFrame(Now(sim)));
        }

        void Observe(int seenFrame)
        {
            // Examines at most the nine newest unprocessed frames, each against the slot before
            // it. Older unprocessed frames are skipped rather than replayed.
            for (int fr = Math.Max(processed + 1, seenFrame - 8); fr <= seenFrame; fr++)
            {
                FatalFightCpuSeen s = ring[fr & Mask];
                FatalFightCpuSeen before = ring[(fr - 1) & Mask];
                // Each frame the opponent spends blocking adds 3 to the turtle score, capped at
                // 1000.
                if (s.State == FatalFightFighterState.Block ||
                    s.State == FatalFightFighterState.BlockStun)
                {
                    adaptTurtle = Math.Min(1000, adaptTurtle + 3);
                }

                // A move counts as starting when the move id changes or when its clip frame runs
                // backwards, which catches the same move repeated.
                bool restarts = s.Move != before.Move || s.ClipFrame < before.ClipFrame;
                if (restarts && FatalFightSim.IsAttackMove(s.Move) &&
                    s.Move != FatalFightMove.Throw)
                {
                    // Attacks with no profile are ignored for habits and reactions.
                    FatalFightCpuProfile.Attack a = op[s.Move];
                    if (a != null)
                    {
                        if (a.Level == FatalFightAttackLevel.Low)
                        {
                            adaptLow = Math.Min(1000, adaptLow + 120);
                        }
                        if (s.Move == FatalFightMove.Special1 || s.Move == FatalFightMove.Special2)
                        {
                            adaptSpecial = Math.Min(1000, adaptSpecial + 120);
                        }
                        else if (!s.Airborne)
                        {
                            adaptPoke = Math.Min(1000, adaptPoke + 60);
                            Rhythm(fr, s, a);
                        }
                        seenMoveStart = fr;
                        // A reaction chance is rolled once per attack start; it is halved while
                        // Impatient.
                        reactOk = Chance(Impatient ? cfg.React / 2 : cfg.React);
                        guardWrong = Chance(cfg.WrongGuard);
                    }
                }
                else if (restarts && s.State == FatalFightFighterState.Jump &&
                         before.State != FatalFightFighterState.Jump)
                {
                    jumpSeenFrame = fr;
                    jumpSeenX = s.X;
                    // Travel comes from the opponent's tuning for forward and back jumps, and is 0
                    // for any other jump move.
                    int travel = s.Move == FatalFightMove.JumpForward
                        ? op.Tuning.JumpForwardTravel
                        : s.Move == FatalFightMove.JumpBack
                            ? op.Tuning.JumpBackTravel : 0;
                    // Signed by facing, so jumpSeenX + jumpTravel is the predicted landing X.
                    jumpTravel = s.Facing * travel;
                    pendingJump = true;
                    guardWrong = Chance(cfg.WrongGuard);
                    // Only jumps with positive travel raise the jump habit.
                    if (travel > 0)
                    {
                        adaptJump = Math.Min(1000, adaptJump + 140);
                    }
                }
                else if (restarts && s.State == FatalFightFighterState.Throwing)
                {
                    adaptThrow = Math.Min(1000, adaptThrow + 160);
                }
                else if (restarts && s.Move == FatalFightMove.WalkForward)
                {
                    // Whether to answer the opponent's walk with a throw or poke is rolled once
                    // per walk start, from the punish chance plus half the throw habit.
                    approachOk = Chance(cfg.Punish * 3 / 4 + Habit(adaptThrow) / 2);
                    approachErr = Range(-cfg.Jitter, cfg.Jitter);
                }
            }
            // processed never moves backwards, even when delay grows and seenFrame falls.
            if (seenFrame > processed)
            {
                processed = seenFrame;
            }
        }

        /// <summary>
        /// Looks for grounded normals repeated at a steady interval and, once one repeat matches,
        /// schedules either a counter-poke or a jump timed against the next expected start.
        /// </summary>
        void Rhythm(int fr, FatalFightCpuSeen s, FatalFightCpuProfile.Attack a)
        {
            int gap = fr - rhythmLast;
            // A beat continues when the previous start exists, the gap is under 120 frames and it
            // is within 10 frames of the previous gap. Otherwise the count restarts at 0.
            rhythmCount = rhythmLast >= 0 && gap < 120 && Math.Abs(gap - rhythmGap) <= 10
                ? rhythmCount + 1 : 0;
            rhythmGap = gap;
            rhythmLast = fr;
            // A new beat cancels anything scheduled from the previous one.
            rhythmJump = -1;
            counterAt = -1;
            FatalFightCpuProfile.Attack norm = me[me.FastestNormal];
            int ahead0 = Math.Abs(s.X - ownRing[fr & Mask]);
            // Nothing is scheduled before a matching beat, while the opponent is already inside
            // this fighter's fastest-normal reach, or when the anti-air roll fails.
            if (rhythmCount < 1 || (norm != null && ahead0 <= norm.Reach + op.StandFront)
                || !Chance(cfg.AntiAir))
            {
                return;
            }
            // Attacks whose hitbox top is above 900000 get a limb counter. Lower ones are jumped
            // over.
            FatalFightMove counter = a.HitTop > 900000
                ? LimbAnswer(a, ahead0) : FatalFightMove.Count;
            if (counter != FatalFightMove.Count)
            {
                // Aims the counter so its first active frame lands as the next expected attack
                // comes out. For example, fr 200, gap 40, opponent startup 6 and own startup 5
                // give 200 + 40 + 6 - 5 - 2 = 239, plus or minus jitter.
                int at = fr + gap + a.Startup - me[counter].Startup - 2
                    + Range(-cfg.Jitter, cfg.Jitter);
                // Only a frame after the last capture can still be acted on.
                if (at > lastCaptured)
                {
                    counterAt = at;
                    counterMove = (int)counter;
                    return;
                }
            }
            if (a.HitTop <= 900000)
            {
                // Example: fr 200, gap 40, startup 6 and take-off 4 give a jump at 200 + 40 + 6 -
                // 4 - 12 = 230, plus or minus jitter.
                rhythmJump = fr + gap + a.Startup - me.JumpTakeOff - 12
                    + Range(-cfg.Jitter, cfg.Jitter);
            }
        }

        /// <summary>
        /// Picks the highest-damage own grounded normal that can hit the opponent's extended limb:
        /// one no more than 4 frames slower, able to reach the limb's end, and overlapping it
        /// vertically. It returns Count when none qualifies.
        /// </summary>
        FatalFightMove LimbAnswer(FatalFightCpuProfile.Attack a, int ahead)
        {
            FatalFightMove best = FatalFightMove.Count;
            // Distance from this fighter to the tip of the opponent's limb.
            int limb = ahead - a.LimbReach;
            for (FatalFightMove m = FatalFightMove.LightPunch; m <= FatalFightMove.CrouchHeavyKick;
                 m = (FatalFightMove)((int)m + 1))
            {
                FatalFightCpuProfile.Attack n = me[m];
                if (m == FatalFightMove.CrouchHeavyPunch || n == null || !n.Present
                    || n.Startup > a.Startup + 4 || a.LimbReach <= 0
                    || limb > n.Reach - 30000
                    || n.HitBottom >= a.LimbTop || n.HitTop <= a.LimbBottom)
                {
                    continue;
                }
                // On equal damage, the earlier move in enum order is kept.
                if (best == FatalFightMove.Count || n.Damage > me[best].Damage)
                {
                    best = m;
                }
            }
            return best;
        }

        /// <summary>
        /// True while a rhythm is active, no more than one gap plus 30 frames have passed since the
        /// last beat, and the opponent is outside fastest-normal reach. It damps walking and
        /// jumping in.
        /// </summary>
        bool OnBeat(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            FatalFightCpuProfile.Attack norm = me[me.FastestNormal];
            return rhythmCount >= 1
                && lastCaptured - rhythmLast <= rhythmGap + 30
                && norm != null && Ahead(f, s) > norm.Reach + op.StandFront;
        }

        void Decay()
        {
            // Runs once per 60 live steps. The habit scores shrink to 7/8, so 1000 becomes 875,
            // and failure scores shrink to 31/32, so they fade more slowly.
            if (++adaptClock < 60)
            {
                return;
            }
            adaptClock = 0;
            adaptLow = adaptLow * 7 / 8;
            adaptJump = adaptJump * 7 / 8;
            adaptThrow = adaptThrow * 7 / 8;
            adaptSpecial = adaptSpecial * 7 / 8;
            adaptPoke = adaptPoke * 7 / 8;
            adaptTurtle = adaptTurtle * 7 / 8;
            for (int i = 0; i < fail.Length; i++)
            {
                fail[i] = fail[i] * 31 / 32;
            }
        }

        /// <summary>
        /// Blames the last choice when this fighter has just become hurt (the previous state was
        /// not already a hurt, block, or get-up state) within 75 frames of choosing it. Each choice
        /// adds 350 at most once, because lastChoice is then cleared.
        /// </summary>
        void Learn(FatalFightSim sim, FatalFightSimFighter f)
        {
            bool hurt = f.State == FatalFightFighterState.HitStun
                || f.State == FatalFightFighterState.Knockdown
                || f.State == FatalFightFighterState.Thrown;
            bool already = prevState == FatalFightFighterState.HitStun
                || prevState == FatalFightFighterState.BlockStun
                || prevState == FatalFightFighterState.Knockdown
                || prevState == FatalFightFighterState.Thrown
                || prevState == FatalFightFighterState.GetUp;
            if (hurt && !already && lastChoice != Choice.Count
                && Now(sim) - lastChoiceFrame <= 75)
            {
                fail[(int)lastChoice] = Math.Min(1000, fail[(int)lastChoice] + 350);
                lastChoice = Choice.Count;
            }
        }

        int Habit(int score)
        {
            // Scales a habit score by the per-mille adapt setting. For example, 600 with Adapt 500
            // gives 300.
            return score * cfg.Adapt / 1000;
        }

        /// <summary>
        /// Maps the fighter's state to output bits. Non-actionable states are handled directly.
        /// Actionable frames run, in order: post-block, post-hit and post-air-hit follow-ups,
        /// reactions, rhythm actions, the current plan, the think wait, and finally Choose.
        /// </summary>
        int Decide(FatalFightSim sim, FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            switch (f.State)
            {
                case FatalFightFighterState.Knockdown:
                case FatalFightFighterState.GetUp:
                    ClearPlan();
                    return WakeUp(f, s);

                case FatalFightFighterState.Thrown:
                case FatalFightFighterState.Throwing:
                case FatalFightFighterState.Win:
                case FatalFightFighterState.Lose:
                    ClearPlan();
                    wake = Wake.None;
                    return 0;

                case FatalFightFighterState.HitStun:
                    ClearPlan();
                    wake = Wake.None;
                    // Guards in grounded hit stun; nothing is sent while airborne.
                    return f.Airborne ? 0 : GuardBits(f, s);

                case FatalFightFighterState.BlockStun:
                    ClearPlan();
                    return GuardBits(f, s);

                case FatalFightFighterState.Landing:
                    wake = Wake.None;
                    return Stance(f, s);

                case FatalFightFighterState.Jump:
                    return Air(f, s);

                case FatalFightFighterState.Attack:
                    wake = Wake.None;
                    // Mid-attack, only a plan with frames left keeps running, which lets combos
                    // and charges continue through their own animation.
                    return planLeft > 0 ? PlanBits(f, s) : 0;
            }

            wake = Wake.None;
            // A jump plan that has already sent its jump input (step above 2) is dropped once the
            // fighter stands actionable again.
            if (plan == Plan.JumpIn && planStep > 2)
            {
                ClearPlan();
            }
            // Leaving block stun is the moment to punish an unsafe blocked move.
            if (prevState == FatalFightFighterState.BlockStun)
            {
                AfterBlock(f, s);
            }
            else if (prevState == FatalFightFighterState.HitStun && BeatGuardOk(f, s))
            {
                StartPlan(Plan.Guard, Range(10, 20));
            }
            else if (airHit && (prevState == FatalFightFighterState.Landing
                     || prevState == FatalFightFighterState.Jump))
            {
                airHit = false;
                if (Chance(Math.Max(cfg.Combo, cfg.Punish)))
                {
                    bool hurt = s.State == FatalFightFighterState.BlockStun
                        || s.State == FatalFightFighterState.HitStun;
                    if (StandGuard(s) && InRange(f, s, FatalFightMove.CrouchLightKick, 0))
                    {
                        StartAttack(FatalFightMove.CrouchLightKick);
                    }
                    else if (CanThrowGap(f, s))
                    {
                        StartThrow();
                    }
                    else if (hurt && CanThrowGap(f, s, -150000))
                    {
                        StartPlan(Plan.Walk, 24);
                        planDir = 1;
                        planArg = 2;
                    }
                    else
                    {
                        StartAttack(me.FastestNormal);
                    }
                    // Follow-ups are not chosen in neutral, so Learn must not blame them.
                    lastChoice = Choice.Count;
                }
            }

            React(sim, f, s);

            // The rhythm counter fires only if the current plan can be interrupted and at most one
            // frame has passed since the target. Otherwise it is dropped.
            if (counterAt >= 0 && Now(sim) >= counterAt)
            {
                if ((plan == Plan.None || plan == Plan.Wait || plan == Plan.Walk
                     || plan == Plan.Guard) && Now(sim) <= counterAt + 1)
                {
                    StartAttack((FatalFightMove)counterMove);
                    lastChoice = Choice.Poke;
                    lastChoiceFrame = lastCaptured;
                    RhythmJumps++;
                }
                counterAt = -1;
            }
            // The rhythm jump allows two frames of lateness and requires the distance left after
            // own jump travel to fall between -300000 and 1200000.
            if (rhythmJump >= 0 && Now(sim) >= rhythmJump)
            {
                int ahead = Ahead(f, s) - me.JumpTravel;
                if ((plan == Plan.None || plan == Plan.Wait || plan == Plan.Walk
                     || plan == Plan.Guard) && Now(sim) <= rhythmJump + 2
                    && ahead > -300000 && ahead < 1200000)
                {
                    StartJump(1, f);
                    lastChoice = Choice.JumpIn;
                    lastChoiceFrame = lastCaptured;
                    RhythmJumps++;
                }
                rhythmJump = -1;
            }

            if (planLeft > 0)
            {
                return PlanBits(f, s);
            }
            // While thinking, the fighter holds its stance guard. Impatience skips the wait.
            if (thinkWait > 0 && !Impatient)
            {
                thinkWait--;
                return Stance(f, s);
            }
            Choose(f, s);
            return PlanBits(f, s);
        }

        /// <summary>
        /// Reacts to what Observe armed: a jump start, an incoming attack, a forward walk, or an
        /// opponent attack in recovery. Each reaction may replace the current plan.
        /// </summary>
        void React(FatalFightSim sim, FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            // True when the plan is one that may be interrupted (none, wait, walk); each reaction
            // that takes over clears it.
            bool busy = plan == Plan.None || plan == Plan.Wait || plan == Plan.Walk;

            if (pendingJump)
            {
                pendingJump = false;
                if (busy || plan == Plan.Guard)
                {
                    ReactToJump(sim, f, Side(f, s));
                    busy = plan == Plan.None || plan == Plan.Wait || plan == Plan.Walk;
                }
            }

            int threat = Threat(f, s);
            if (threat > 0 && reactOk)
            {
                // With HoldBackForGuard, an attack whose button has not been pressed yet is
                // abandoned in favour of guarding.
                bool hold = cfg.HoldBackForGuard && NotPressedYet();
                // While a charge Special2 is still holding down-back, the hold is stretched by one
                // frame per reaction instead, up to 45 frames.
                if (plan == Plan.Special2 && planStep < planArg && held < 45)
                {
                    planArg++;
                    planLeft++;
                    held++;
                }
                else if ((busy || plan == Plan.Guard) || hold)
                {
                    // An existing guard plan is only lengthened, never shortened.
                    if (plan != Plan.Guard || planLeft < threat)
                    {
                        StartPlan(Plan.Guard, threat);
                    }
                    if (guardedMove != seenMoveStart)
                    {
                        guardedMove = seenMoveStart;
                        Guards++;
                    }
                    busy = false;
                }
            }

            if (busy && approachOk && s.Move == FatalFightMove.WalkForward)
            {
                // Predicted signed displacement of the opponent's walk over the delay, scaled by
                // (delay + approachErr) / delay. Negative values mean they are closing in, which
                // shrinks the gap CanThrowGap measures.
                int aheadAt = (int)((long)(PredictX(s) - s.X) * Side(f, s)
                    * Math.Max(0, delay + approachErr) / Math.Max(1, delay));
                bool throwNow = CanThrowGap(f, s, aheadAt);
                FatalFightCpuProfile.Attack norm = me[me.FastestNormal];
                int lead = norm != null ? norm.Startup + 2 : 10;
                // Extrapolates further by the fastest normal's startup plus 2 frames. If the
                // opponent would then be in throw range, the poke is held back for the throw.
                bool letGo = CanThrowGap(f, s, aheadAt + aheadAt * lead / Math.Max(1, delay));
                if (throwNow || (InRange(f, s, me.FastestNormal, aheadAt) && !letGo))
                {
                    approachOk = false;
                    if (throwNow)
                    {
                        StartThrow();
                    }
                    else
                    {
                        StartAttack(me.FastestNormal);
                    }
                    lastChoice = Choice.Count;
                    busy = false;
                }
            }

            // A whiff punish is tested once per opponent attack start, once its active frames have
            // ended.
            if (busy && s.State == FatalFightFighterState.Attack && seenMoveStart >= 0
                && whiffChecked != seenMoveStart && FatalFightSim.IsAttackMove(s.Move))
            {
                FatalFightCpuProfile.Attack a = op[s.Move];
                if (a != null && s.ClipFrame >= a.ActiveEnd)
                {
                    whiffChecked = seenMoveStart;
                    // Recovery frames left as of now, not as of the delayed snapshot. For example,
                    // Frames 30, clip 18 and delay 6 give 6.
                    int remaining = a.Frames - s.ClipFrame - delay;
                    FatalFightMove pick = Punisher(f, s, remaining);
                    if (pick != FatalFightMove.Count && Chance(cfg.Punish))
                    {
                        StartAttack(pick);
                        lastChoice = Choice.Count;
                        Punishes++;
                    }
                }
            }
        }

        /// <summary>
        /// Plans a response to an opponent jump: an anti-air timed by AntiAirWait when the roll
        /// allows, otherwise a guard held until shortly after the predicted landing.
        /// </summary>
        void ReactToJump(FatalFightSim sim, FatalFightSimFighter f, int side)
        {
            int landX = jumpSeenX + jumpTravel;
            int landAhead = (landX - f.X) * side;
            // Ignores jumps travelling away from this fighter and jumps landing more than 2000000
            // ahead.
            if (jumpTravel * side > 0 || landAhead > 2000000)
            {
                return;
            }

            if (Impatient || Chance(cfg.AntiAir + Habit(adaptJump) / 2))
            {
                FatalFightMove answer;
                int wait = AntiAirWait(sim, f, side, out answer);
                if (wait >= 0)
                {
                    wait = Math.Max(0, wait + Range(-cfg.Jitter, cfg.Jitter));
                    // Plan length is the wait plus 3 frames, so the button on step planArg is
                    // followed by two neutral frames before the plan ends.
                    StartPlan(Plan.AntiAir, wait + 3);
                    planArg = wait;
                    // Crouch heavy punch is input as down plus HP, heavy kick as HK, and heavy
                    // punch as HP standing.
                    planButton = answer == FatalFightMove.CrouchHeavyPunch ? HP
                        : answer == FatalFightMove.HeavyKick ? HK : HP;
                    planDir = answer == FatalFightMove.CrouchHeavyPunch ? 1 : 0;
                    AntiAirs++;
                    return;
                }
            }

            if (Chance(Impatient ? cfg.React / 2 : cfg.React))
            {
                int landAt = jumpSeenFrame + op.JumpTakeOff + op.JumpAir;
                // Guards until 4 frames past the predicted landing, clamped to between 6 and 60
                // frames.
                StartPlan(Plan.Guard, Clamp(landAt - Now(sim) + 4, 6, 60));
                Guards++;
            }
        }

        bool Impatient
        {
            // Long idleness, at 1.5 times Patience (for example 60 frames for Patience 40), turns
            // off thinking waits and forces aggression. Choose separately uses Patience itself as
            // a milder threshold.
            get { return idleFrames >= cfg.Patience * 3 / 2; }
        }

        /// <summary>
        /// Returns how many frames to guard against the opponent's current attack, or 0 when it is
        /// not an attack, has no profile, or cannot reach.
        /// </summary>
        int Threat(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            if (s.State != FatalFightFighterState.Attack
                || !FatalFightSim.IsAttackMove(s.Move))
            {
                return 0;
            }
            FatalFightCpuProfile.Attack a = op[s.Move];
            int ahead = Ahead(f, s);
            if (a == null || ahead < 0 || ahead > a.Reach + me.StandFront + 300000)
            {
                return 0;
            }
            // Active frames still left as of now, plus 4 frames of margin. For example, ActiveEnd
            // 12, clip 3 and delay 6 give 7, which is then clamped to between 4 and 40.
            int left = a.ActiveEnd - (s.ClipFrame + delay) + 4;
            return left > 0 ? Clamp(left, 4, 40) : 0;
        }

        /// <summary>
        /// True while the current attack plan has not yet sent its button, so abandoning it costs
        /// nothing.
        /// </summary>
        bool NotPressedYet()
        {
            switch (plan)
            {
                case Plan.Poke:
                case Plan.Throw:
                    return planStep <= 1;
                case Plan.Special1:
                    return planStep <= 5;
                case Plan.Combo:
                    return planStep <= 1;
                case Plan.JumpIn:
                    return planStep == 0;
            }
            return false;
        }

        /// <summary>
        /// Searches for the earliest start within the next 48 frames at which an anti-air's active
        /// frames overlap the opponent's predicted air hurtbox. Tools are tried in order, so crouch
        /// heavy punch wins whenever it works. It returns the wait in frames, or -1.
        /// </summary>
        int AntiAirWait(FatalFightSim sim, FatalFightSimFighter f, int side, out FatalFightMove move)
        {
            move = FatalFightMove.Count;
            int now = Now(sim) + 1;
            int jt = op.JumpAir;
            long apex = op.Tuning.JumpApex;
            FatalFightMove[] tools =
            {
                FatalFightMove.CrouchHeavyPunch,
                FatalFightMove.HeavyPunch,
                FatalFightMove.HeavyKick
            };
            for (int t = 0; t < tools.Length; t++)
            {
                FatalFightCpuProfile.Attack a = me[tools[t]];
                if (a == null || !a.Present)
                {
                    continue;
                }
                for (int start = now; start < now + 48; start++)
                {
                    for (int fr = start + a.Startup; fr < start + a.ActiveEnd; fr++)
                    {
                        int lf = fr - jumpSeenFrame - op.JumpTakeOff;
                        // Only the part of the jump from one third of its airtime until landing is
                        // considered. For example, with jt 30, lf runs from 10 to 29.
                        if (lf * 3 < jt || lf >= jt)
                        {
                            continue;
                        }
                        int jx = jumpSeenX + (int)((long)jumpTravel * lf / jt);
                        // Parabolic height that peaks at the apex halfway through the airtime. For
                        // example, with jt 30 and lf 15, 4 * apex * 15 * 15 / 900 equals the apex.
                        int jy = (int)(4L * apex * lf * (jt - lf) / ((long)jt * jt));
                        int ahead = (jx - f.X) * side;
                        // The hurtbox must reach past the move's near edge and start inside its
                        // reach, and it must overlap the hitbox vertically.
                        bool hitOk = ahead - op.AirHurtX1 < a.Reach
                            && ahead - op.AirHurtX0 > a.Near;
                        bool topOk = jy + op.AirHurtY0 < a.HitTop
                            && jy + op.AirHurtY1 > a.HitBottom;
                        if (hitOk && topOk)
                        {
                            move = tools[t];
                            return start - now;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Runs on the first actionable frame after block stun. If the blocked move leaves the
        /// opponent at least 4 frames minus and the punish roll passes, it throws or punishes.
        /// Otherwise it may press the fastest normal back.
        /// </summary>
        void AfterBlock(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            if (s.State == FatalFightFighterState.Attack
                && FatalFightSim.IsAttackMove(s.Move))
            {
                FatalFightCpuProfile.Attack a = op[s.Move];
                if (a != null && a.BlockAdvantage <= -4 && Chance(cfg.Punish))
                {
                    // Block advantage of -6, for example, gives 6 frames for Punisher.
                    FatalFightMove pick = Punisher(f, s, -a.BlockAdvantage);
                    // A throw takes precedence when in range; the punisher is used only otherwise.
                    if (CanThrowGap(f, s) || pick != FatalFightMove.Count)
                    {
                        if (CanThrowGap(f, s))
                        {
                            StartThrow();
                        }
                        else
                        {
                            StartAttack(pick);
                        }
                        lastChoice = Choice.Count;
                        Punishes++;
                        return;
                    }
                }
            }
            if (InRange(f, s, me.FastestNormal, 0)
                && Chance(cfg.Punish * (300 + Habit(adaptPoke) + Habit(adaptLow)) / 1300))
            {
                StartAttack(me.FastestNormal);
                lastChoice = Choice.Count;
                Punishes++;
            }
        }

        /// <summary>
        /// Chooses the grounded normal or throw that starts in time and reaches. The lowest startup
        /// wins, with a damage bonus when 10 or more frames are spare. It returns Count when
        /// nothing fits.
        /// </summary>
        FatalFightMove Punisher(FatalFightSimFighter f, FatalFightCpuSeen s, int remaining)
        {
            FatalFightMove best = FatalFightMove.Count;
            int bestScore = int.MaxValue;
            for (FatalFightMove m = FatalFightMove.LightPunch; m <= FatalFightMove.Throw;
                 m = (FatalFightMove)((int)m + 1))
            {
                if (m >= FatalFightMove.Special1 && m <= FatalFightMove.Special2
                    || m == FatalFightMove.CrouchHeavyPunch)
                {
                    continue;
                }
                FatalFightCpuProfile.Attack a = me[m];
                // A move qualifies only if its startup plus input lead plus 2 frames is below the
                // recovery left.
                if (a == null || !a.Present || a.Startup + Lead(m) + 2 >= remaining
                    || !InRange(f, s, m, 0))
                {
                    continue;
                }
                // Example: startup 5, damage 80 and 20 frames remaining give 5 + 10 < 20, so the
                // score is 5 - 8 = -3.
                int score = a.Startup - (a.Startup + 10 < remaining ? a.Damage / 10 : 0);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = m;
                }
            }
            return best;
        }

        /// <summary>
        /// Picks the next neutral action by weighted random roll. Base weights depend on the
        /// distance zone, then are adjusted for opponent recovery, habits, failure memory, fighter
        /// bias, heavy share, aggression, impatience and rhythm, before Begin starts the plan.
        /// </summary>
        void Choose(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            int ahead = Ahead(f, s);
            // The opponent is behind this fighter's facing side, so it only waits a moment.
            if (ahead < 0)
            {
                StartPlan(Plan.Wait, 3);
                planDir = 0;
                return;
            }

            // With the opponent down or being thrown, it closes in if outside longest-poke reach
            // and otherwise waits.
            if (s.State == FatalFightFighterState.Knockdown
                || s.State == FatalFightFighterState.GetUp
                || s.State == FatalFightFighterState.Thrown)
            {
                if (ahead > me[me.LongestPoke].Reach + op.StandFront)
                {
                    StartPlan(Plan.Walk, Range(8, 20));
                    planDir = 1;
                }
                else
                {
                    StartWait(Range(8, 20));
                }
                return;
            }
            if (s.Airborne)
            {
                // planDir 2 makes the wait walk backwards while the opponent is in the air.
                StartPlan(Plan.Wait, Range(4, 10));
                planDir = 2;
                return;
            }

            bool impatient = idleFrames >= cfg.Patience;
            int err = Range(-cfg.RangeError, cfg.RangeError);
            // When impatient, non-passive weights are scaled by the full 1000 and passive options
            // (wait, walk back) get 0. Otherwise Aggression splits the two.
            int mult = impatient ? 1000 : cfg.Aggression;
            int mult2 = impatient ? 0 : 1000 - cfg.Aggression;

            for (int i = 0; i < weights.Length; i++)
            {
                weights[i] = 0;
            }
            // Three distance zones follow: throw range, mid range, and outside 200000 past the
            // longest poke's reach (900000 is assumed when that profile is missing).
            bool throwGap = CanThrowGap(f, s);
            FatalFightCpuProfile.Attack long0 = me[me.LongestPoke];
            int shatterAt = (long0 != null ? long0.Reach : 900000) + op.StandFront;
            bool outside = ahead + err > shatterAt + 200000;
            int jumpAt = ahead + err - me.JumpTravel;
            bool jumpGap = jumpAt > 250000 && jumpAt < 1200000;
            bool s1 = InRange(f, s, FatalFightMove.Special1, err);
            bool s2 = InRange(f, s, FatalFightMove.Special2, err);
            // Against a frequent thrower, standing near throw range cancels each available special
            // with chance throwAdapt.
            int throwAdapt = Math.Min(900, Habit(adaptThrow) * 2);
            if (throwAdapt > 0 && CanThrowGap(f, s, -300000))
            {
                s1 = s1 && Chance(1000 - throwAdapt);
                s2 = s2 && Chance(1000 - throwAdapt);
            }

            if (throwGap)
            {
                bool stand = StandGuard(s);
                bool crouch = s.Move == FatalFightMove.BlockCrouch
                    || s.Move == FatalFightMove.BlockHitCrouch
                    || s.Move == FatalFightMove.Crouch;
                weights[(int)Choice.Throw] = 240 + Habit(adaptTurtle) / 3;
                if (crouch)
                {
                    // A crouching or crouch-blocking opponent doubles the throw weight.
                    weights[(int)Choice.Throw] *= 2;
                }
                weights[(int)Choice.Fast] = 180;
                weights[(int)Choice.Low] = stand ? 330 : 110;
                weights[(int)Choice.Sweep] = stand ? 100 : 50;
                weights[(int)Choice.Combo] = 160 * cfg.Combo / 1000;
                weights[(int)Choice.Special1] = s1 ? 50 : 0;
                weights[(int)Choice.WalkBack] = (90 + Habit(adaptThrow) / 3) * 2 * mult2 / 1000;
                weights[(int)Choice.Wait] = 400 * mult2 / 1000;
                weights[(int)Choice.JumpBack] = 20 + Habit(adaptThrow) / 5;
            }
            else if (!outside)
            {
                weights[(int)Choice.Poke] = 260 - Habit(adaptTurtle) / 5;
                weights[(int)Choice.Sweep] = InRange(f, s, FatalFightMove.CrouchHeavyKick, err) ? 90 : 0;
                weights[(int)Choice.Low] = InRange(f, s, FatalFightMove.CrouchLightKick, err) ? 60 : 0;
                weights[(int)Choice.Special1] = s1 ? 70 + Habit(adaptTurtle) / 6 : 0;
                weights[(int)Choice.Special2] = s2 ? 70 + Habit(adaptTurtle) / 6 : 0;
                weights[(int)Choice.Combo] = InRange(f, s, me.FastestNormal, err)
                    ? 120 * cfg.Combo / 1000 : 0;
                weights[(int)Choice.WalkIn] = 110 + Habit(adaptTurtle) / 3;
                weights[(int)Choice.JumpIn] = jumpGap
                    ? 60 + Habit(adaptLow) / 2 + Habit(adaptTurtle) / 3 + Habit(adaptSpecial) / 4
                    : 0;
                weights[(int)Choice.Wait] = 440 * mult2 / 1000;
                weights[(int)Choice.WalkBack] = (30 + Habit(adaptThrow) / 4) * 2 * mult2 / 1000;
            }
            else
            {
                weights[(int)Choice.WalkIn] = 420;
                weights[(int)Choice.Special1] = s1 ? 90 : 0;
                weights[(int)Choice.Special2] = s2 ? 90 : 0;
                weights[(int)Choice.JumpIn] = jumpGap
                    ? 110 + Habit(adaptSpecial) / 3 + Habit(adaptTurtle) / 4 : 0;
                weights[(int)Choice.Wait] = 320 * mult2 / 1000;
                weights[(int)Choice.WalkBack] = 50 * mult2 / 1000;
            }

            FatalFightCpuProfile.Attack oa = s.State == FatalFightFighterState.Attack
                && FatalFightSim.IsAttackMove(s.Move)
                    ? op[s.Move] : null;
            // The opponent is in recovery as of now (its seen clip frame plus delay) and at least
            // 8 frames remain, so this counts as a punish window.
            bool punishGap = oa != null && s.ClipFrame + delay >= oa.ActiveEnd
                && s.ClipFrame + delay < oa.Frames - 8;
            int habit = Math.Min(900, Habit(adaptLow + adaptPoke));
            if (punishGap)
            {
                int gap = oa.Frames - s.ClipFrame - delay;
                FatalFightCpuProfile.Attack norm = me[me.FastestNormal];
                int normAt = ahead - (norm != null
                    ? norm.Reach + op.StandFront - 30000 : 0);
                // Frames needed to walk into fastest-normal range. For example, 120000 at a walk
                // speed of 20000 is 6 frames; the walk-in doubles when that fits in the window.
                int normWalk = normAt > 0 ? normAt / Math.Max(1, me.WalkForward) : 0;
                weights[(int)Choice.WalkIn] = normWalk <= gap + oa.Startup
                    ? weights[(int)Choice.WalkIn] * 2
                    : weights[(int)Choice.WalkIn] * (1000 - habit) / 1000;
                weights[(int)Choice.Poke] *= 2;
                weights[(int)Choice.Special1] = OutBefore(FatalFightMove.Special1, gap)
                    ? weights[(int)Choice.Special1] * 2 : weights[(int)Choice.Special1] / 2;
                weights[(int)Choice.Special2] = OutBefore(FatalFightMove.Special2, gap)
                    ? weights[(int)Choice.Special2] * 2 : weights[(int)Choice.Special2] / 2;
                weights[(int)Choice.Wait] /= 3;
                if (jumpGap)
                {
                    weights[(int)Choice.JumpIn] += Math.Min(900, Habit(adaptLow)) / 2;
                }
            }
            else if (habit > 0 && ahead <= OppReach() + 250000)
            {
                weights[(int)Choice.WalkIn] = weights[(int)Choice.WalkIn] * (1000 - habit) / 1000;
                FatalFightCpuProfile.Attack fast = me[me.FastestNormal];
                if (fast != null && ahead > fast.Reach + op.StandFront)
                {
                    weights[(int)Choice.WalkIn] = weights[(int)Choice.WalkIn] * (1000 - habit) / 1000;
                }
                weights[(int)Choice.Special1] = weights[(int)Choice.Special1] * (1000 - habit) / 1000;
                weights[(int)Choice.Special2] = weights[(int)Choice.Special2] * (1000 - habit) / 1000;
                weights[(int)Choice.Wait] += impatient ? 0 : habit / 3;
                int habitLow = Math.Min(900, Habit(adaptLow));
                weights[(int)Choice.JumpIn] = me.JumpTakeOff <= 8
                    ? weights[(int)Choice.JumpIn] + habitLow / 5
                    : weights[(int)Choice.JumpIn] * (1000 - habit) / 1000;
                int habitPoke = Math.Max(0, Math.Min(900, Habit(adaptPoke)) - habitLow);
                weights[(int)Choice.JumpIn] = weights[(int)Choice.JumpIn] * (1000 - habitPoke) / 1000;
            }

            int[] bias = NeutralBias(me.Tuning.Id);
            for (int i = 0; i < weights.Length; i++)
            {
                // Failure memory can cut a weight by at most 95%. For example, fail 1000 with
                // Adapt 1000 keeps only 50 of every 1000.
                weights[i] = weights[i] * (1000 - Math.Min(950, Habit(fail[i]))) / 1000;
                weights[i] = weights[i] * bias[i] / 1000;
            }
            // HeavyShare scales the slower, heavier options.
            if (cfg.HeavyShare != 1000)
            {
                weights[(int)Choice.Sweep] = weights[(int)Choice.Sweep] * cfg.HeavyShare / 1000;
                weights[(int)Choice.Throw] = weights[(int)Choice.Throw] * cfg.HeavyShare / 1000;
                weights[(int)Choice.Special1] = weights[(int)Choice.Special1] * cfg.HeavyShare / 1000;
                weights[(int)Choice.Special2] = weights[(int)Choice.Special2] * cfg.HeavyShare / 1000;
            }

            for (int i = 0; i < weights.Length; i++)
            {
                Choice c = (Choice)i;
                if (c == Choice.Wait || c == Choice.WalkBack)
                {
                    continue;
                }
                // Aggression weighting. For example, Aggression 600 multiplies each non-passive
                // weight by 2 * 600 / 1000 = 1.2.
                weights[i] = weights[i] * 2 * mult / 1000;
            }

            // Once Impatient, mid range bans walking in and guarantees a poke weight of at least
            // 200. Outside range, jumps and specials get flat bonuses.
            if (Impatient && !outside)
            {
                weights[(int)Choice.WalkIn] = 0;
                weights[(int)Choice.Poke] = Math.Max(weights[(int)Choice.Poke], 200);
            }
            else if (Impatient)
            {
                weights[(int)Choice.WalkIn] /= 2;
                weights[(int)Choice.JumpIn] += jumpGap ? 300 : 0;
                weights[(int)Choice.Special1] += s1 ? 200 : 0;
                weights[(int)Choice.Special2] += s2 ? 200 : 0;
            }

            if (OnBeat(f, s))
            {
                weights[(int)Choice.WalkIn] /= 8;
                weights[(int)Choice.JumpIn] /= 8;
            }

            // Weighted pick. For example, with WalkIn 100 and WalkBack 50 as the only weights, the
            // total is 150. A roll of 120 skips Wait (0) and WalkIn (leaving 20), then lands on
            // WalkBack. A zero total falls back to Wait.
            int total = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                total += Math.Max(0, weights[i]);
            }
            Choice pick = Choice.Wait;
            if (total > 0)
            {
                int roll = (int)(Next() % (uint)total);
                for (int i = 0; i < weights.Length; i++)
                {
                    int wt = Math.Max(0, weights[i]);
                    if (roll < wt)
                    {
                        pick = (Choice)i;
                        break;
                    }
                    roll -= wt;
                }
            }
            if (impatient && pick != Choice.Wait && pick != Choice.WalkBack && pick != Choice.WalkIn)
            {
                Forced++;
            }
            Begin(pick, f, s, err);
            // planArg 1 makes the walk turn into the fastest normal as soon as it reaches range.
            if (pick == Choice.WalkIn && (punishGap || habit > 300))
            {
                planArg = 1;
            }
        }

        /// <summary>
        /// Records the choice for Learn and starts its plan. Follow-ups started elsewhere do not
        /// pass through here.
        /// </summary>
        void Begin(Choice pick, FatalFightSimFighter f, FatalFightCpuSeen s, int err)
        {
            lastChoice = pick;
            lastChoiceFrame = lastCaptured;
            switch (pick)
            {
                case Choice.WalkIn:
                    StartPlan(Plan.Walk, Range(10, 36));
                    planDir = 1;
                    break;
                case Choice.WalkBack:
                    StartPlan(Plan.Walk, Range(8, 24));
                    planDir = -1;
                    break;
                case Choice.Poke:
                    StartAttack(PickPoke(f, s, err));
                    break;
                case Choice.Fast:
                    StartAttack(me.FastestNormal);
                    break;
                case Choice.Low:
                    StartAttack(FatalFightMove.CrouchLightKick);
                    break;
                case Choice.Sweep:
                    StartAttack(FatalFightMove.CrouchHeavyKick);
                    break;
                case Choice.Throw:
                    StartThrow();
                    break;
                case Choice.Special1:
                    StartAttack(FatalFightMove.Special1);
                    break;
                case Choice.Special2:
                    StartAttack(FatalFightMove.Special2);
                    break;
                case Choice.JumpIn:
                    StartJump(1, f);
                    break;
                case Choice.JumpBack:
                    StartJump(-1, f);
                    break;
                case Choice.Combo:
                    StartCombo();
                    break;
                default:
                    // The wait may switch on guard stance, either from the stance roll or from an
                    // active rhythm.
                    StartWait(Range(8, 36));
                    BeatGuard(f, s);
                    planDir = stanceGuard ? 1 : 0;
                    break;
            }
        }

        void BeatGuard(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            if (!stanceGuard && BeatGuardOk(f, s))
            {
                stanceGuard = true;
            }
        }

        /// <summary>
        /// Guard stance is worth holding when the CPU is not impatient, the opponent sits within
        /// its reach plus 100000, and a rhythm is active. The anti-air roll decides.
        /// </summary>
        bool BeatGuardOk(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            return idleFrames < cfg.Patience && Ahead(f, s) <= OppReach() + 100000
                && OnBeat(f, s)
                && Chance(cfg.AntiAir);
        }

        /// <summary>
        /// Weighted pick among in-range grounded normals. Both passes compute the same weights, so
        /// the roll maps onto the same total. The longest poke is the fallback.
        /// </summary>
        FatalFightMove PickPoke(FatalFightSimFighter f, FatalFightCpuSeen s, int err)
        {
            int total = 0;
            for (FatalFightMove m = FatalFightMove.LightPunch; m <= FatalFightMove.CrouchHeavyKick;
                 m = (FatalFightMove)((int)m + 1))
            {
                total += PokeWeight(f, s, m, err);
            }
            if (total <= 0)
            {
                return me.LongestPoke;
            }
            int roll = (int)(Next() % (uint)total);
            for (FatalFightMove m = FatalFightMove.LightPunch; m <= FatalFightMove.CrouchHeavyKick;
                 m = (FatalFightMove)((int)m + 1))
            {
                int wt = PokeWeight(f, s, m, err);
                if (roll < wt)
                {
                    return m;
                }
                roll -= wt;
            }
            return me.LongestPoke;
        }

        int PokeWeight(FatalFightSimFighter f, FatalFightCpuSeen s, FatalFightMove m, int err)
        {
            if (m == FatalFightMove.CrouchHeavyPunch || !InRange(f, s, m, err))
            {
                return 0;
            }
            // Fast normals (startup of 8 or less) get weight 3 plus up to 9 more from the poke
            // habit; slower ones get 2.
            int wt = me[m].Startup <= 8 ? 3 + Math.Min(900, Habit(adaptPoke)) / 100 : 2;
            if (m != FatalFightMove.CrouchHeavyKick || cfg.HeavyShare == 1000)
            {
                return wt;
            }
            return wt * cfg.HeavyShare / 1000;
        }

        void ClearPlan()
        {
            plan = Plan.None;
            planLeft = 0;
            planStep = 0;
        }

        /// <summary>
        /// Every plan starts from a blank argument set and cancels any think wait. Zero or negative
        /// lengths become 1, so the plan runs at least one frame.
        /// </summary>
        void StartPlan(Plan p, int frames)
        {
            plan = p;
            planStep = 0;
            planLeft = Math.Max(1, frames);
            planButton = 0;
            planDir = 0;
            planArg = 0;
            planFail = false;
            thinkWait = 0;
            held = 0;
        }

        void StartWait(int frames)
        {
            StartPlan(Plan.Wait, frames);
            // The guard stance is re-rolled for every wait.
            stanceGuard = Chance(cfg.GuardStance);
            planDir = stanceGuard ? 1 : 0;
        }

        void StartThrow()
        {
            // A three-frame walk toward the opponent, with HP sent on step 1.
            StartPlan(Plan.Throw, 3);
            Throws++;
        }

        /// <summary>
        /// Starts the plan for one move; specials become multi-frame input sequences and other
        /// moves a three-frame press.
        /// </summary>
        void StartAttack(FatalFightMove m)
        {
            Attacks++;
            if (m == FatalFightMove.Special1)
            {
                // Down for 3 frames, down-toward for 2, then down-toward plus the button on step
                // 5. The fail variant sends down-toward from the first step.
                StartPlan(Plan.Special1, 7);
                planButton = Chance(500) ? LP : HP;
                planFail = Chance(cfg.SpecialFail);
                Specials++;
                return;
            }
            if (m == FatalFightMove.Special2 && MotionS2)
            {
                StartPlan(Plan.Special2, 7);
                planButton = Chance(500) ? LK : HK;
                planFail = Chance(cfg.SpecialFail);
                Specials++;
                return;
            }
            if (m == FatalFightMove.Special2)
            {
                Specials++;
                planFail = Chance(cfg.SpecialFail);
                // An existing charge of at least 32 frames (the HP constant's value) skips the
                // hold-back phase.
                if (charge >= HP && !planFail)
                {
                    StartPlan(Plan.Special2, 2);
                    planButton = Chance(500) ? LK : HK;
                    planArg = 0;
                    return;
                }
                // Otherwise down-back is held for 33 to 38 frames. The fail variant releases 8
                // frames early.
                int tension = 30 + Range(3, 8);
                bool fail = planFail;
                StartPlan(Plan.Special2, tension + 2);
                planFail = fail;
                planButton = Chance(500) ? LK : HK;
                planArg = fail ? tension - 8 : tension;
                return;
            }

            StartPlan(Plan.Poke, 3);
            // Crouching moves are input as down plus the button.
            bool crouch = m >= FatalFightMove.CrouchLightPunch
                && m <= FatalFightMove.CrouchHeavyKick;
            planDir = crouch ? 1 : 0;
            switch (m)
            {
                case FatalFightMove.HeavyPunch:
                case FatalFightMove.CrouchHeavyPunch:
                    planButton = HP;
                    break;
                case FatalFightMove.LightKick:
                case FatalFightMove.CrouchLightKick:
                    planButton = LK;
                    break;
                case FatalFightMove.HeavyKick:
                case FatalFightMove.CrouchHeavyKick:
                    planButton = HK;
                    break;
                default:
                    planButton = LP;
                    break;
            }
        }

        bool MotionS2
        {
            get { return me.Tuning.Special2Input == FatalFightSpecialInput.DownDownBackBackKick; }
        }

        /// <summary>
        /// A 12-frame light-kick-into-special sequence. planArg 2 uses the charge Special2 when
        /// charged and quick enough (startup of 24 or less); planArg 1 uses Special1 when its
        /// startup is 20 or less. Otherwise it falls back to a single fastest normal.
        /// </summary>
        void StartCombo()
        {
            FatalFightCpuProfile.Attack sp1 = me[FatalFightMove.Special1];
            FatalFightCpuProfile.Attack sp2 = me[FatalFightMove.Special2];
            if (!MotionS2 && charge >= HP && sp2 != null && sp2.Present
                && sp2.Startup <= 24)
            {
                StartPlan(Plan.Combo, 12);
                planArg = 2;
            }
            else if (sp1 != null && sp1.Present && sp1.Startup <= 20)
            {
                StartPlan(Plan.Combo, 12);
                planArg = 1;
            }
            else
            {
                StartAttack(me.FastestNormal);
                return;
            }
            planButton = Chance(500) ? LP : HP;
            Attacks++;
            Combos++;
        }

        void StartJump(int dir, FatalFightSimFighter f)
        {
            // Lasts the two input frames plus take-off and airtime, with 4 frames to spare.
            StartPlan(Plan.JumpIn, 2 + me.JumpTakeOff + me.JumpAir + 4);
            planDir = dir;
            if (dir > 0)
            {
                JumpIns++;
                int roll = (int)(Next() % 100);
                // Roll from 0 to 99: HK 45%, HP 25%, LK 18%, and no air attack 12%.
                planButton = roll < 45 ? HK : roll < 70 ? HP : roll < 88 ? LK : 0;
                // Earliest air frame at which Air may press, jittered by twice the range.
                planArg = me.JumpAir / 2 - 4 + Range(-cfg.Jitter, cfg.Jitter) * 2;
                planFail = Chance(cfg.SpecialFail * 2);
            }
        }

        /// <summary>
        /// Produces this frame's bits for the current plan, then advances it. When the plan runs
        /// out, it starts a think wait and re-rolls guard stance.
        /// </summary>
        int PlanBits(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            int side = Side(f, s);
            // toward and away are screen directions derived from which side the opponent is on.
            int toward = side > 0 ? RIGHT : LEFT;
            int away = side > 0 ? LEFT : RIGHT;
            int aLow = toward;
            int bLow = away;
            int step = planStep;
            int bits = 0;

            switch (plan)
            {
                case Plan.Wait:
                    // planDir 2 walks away, 1 guards, and 0 stands still.
                    bits = planDir == 2 ? bLow : planDir == 1 ? GuardBits(f, s) : 0;
                    break;

                case Plan.Walk:
                    // A walk armed with planArg 2 turns into a throw once the predicted walk gap
                    // allows it. The recursion returns the throw's first frame instead.
                    if (planArg == 2 && CanThrowGap(f, s, (PredictX(s) - s.X) * Side(f, s)))
                    {
                        StartThrow();
                        return PlanBits(f, s);
                    }
                    if (planArg == 1 && planDir > 0 && InRange(f, s, me.FastestNormal, 0))
                    {
                        StartAttack(me.FastestNormal);
                        return PlanBits(f, s);
                    }
                    bits = planDir > 0 ? aLow : bLow;
                    break;

                case Plan.Guard:
                    bits = GuardBits(f, s);
                    break;

                case Plan.Poke:
                    // The button is sent on step 1 only, after one frame of holding the direction.
                    bits = (planDir == 1 ? D : 0) | (step == 1 ? planButton : 0);
                    break;

                case Plan.Throw:
                    bits = aLow | (step == 1 ? HP : 0);
                    break;

                // Step 6 onward sends nothing until the plan ends.
                case Plan.Special1:
                    if (step < 3)
                    {
                        bits = planFail ? D | toward : D;
                    }
                    else if (step < 5)
                    {
                        bits = D | toward;
                    }
                    else if (step == 5)
                    {
                        bits = D | toward | planButton;
                    }
                    break;

                case Plan.Special2:
                    if (MotionS2)
                    {
                        if (planFail)
                        {
                            // The fail variant holds down-back from the start and presses on step
                            // 5.
                            bits = step < 5 ? D | away : step == 5 ? D | away | planButton : 0;
                        }
                        else if (step < 2)
                        {
                            bits = D;
                        }
                        else if (step < 4)
                        {
                            bits = D | away;
                        }
                        else if (step == 4)
                        {
                            bits = away;
                        }
                        else if (step == 5)
                        {
                            bits = away | planButton;
                        }
                    }
                    else if (step < planArg)
                    {
                        bits = D | bLow;
                    }
                    else if (step == planArg)
                    {
                        // At the release step the hold is stretched one frame at a time, up to 60
                        // frames, until ReleaseNow agrees. After that the CPU releases if
                        // impatient or otherwise drops the plan next frame.
                        if (!planFail && !ReleaseNow(f, s))
                        {
                            bits = D | bLow;
                            if (held < 60)
                            {
                                held++;
                                planArg++;
                                planLeft++;
                            }
                            else if (Impatient)
                            {
                                bits = aLow | planButton;
                            }
                            else
                            {
                                planLeft = 1;
                            }
                        }
                        else
                        {
                            bits = aLow | planButton;
                        }
                    }
                    break;

                case Plan.JumpIn:
                    // Up plus the chosen direction on steps 0 and 1; afterwards Air handles the
                    // button.
                    bits = step < 2 ? U | (planDir > 0 ? aLow : planDir < 0 ? bLow : 0) : 0;
                    break;

                case Plan.AntiAir:
                    // Holds back (crouching back for crouch heavy punch) until step planArg,
                    // presses once, then sends nothing.
                    bits = step < planArg
                        ? planDir == 1 ? D | bLow : bLow
                        : step == planArg ? (planDir == 1 ? D : 0) | planButton : 0;
                    break;

                case Plan.Combo:
                    if (planArg == 2)
                    {
                        // Charge combo: light kick while starting down-back, down-back held to
                        // step 8, then toward plus HK on step 9.
                        bits = step == 0 ? D | away | LK
                            : step < 9 ? D | away
                            : step == 9 ? aLow | HK
                            : 0;
                    }
                    else
                    {
                        // Motion combo: down, down plus light kick, down held through step 6,
                        // down-toward for steps 7 to 9, and the button on step 10.
                        bits = step == 0 ? D
                            : step == 1 ? D | LK
                            : step < 7 ? D
                            : step < 10 ? D | aLow
                            : step == 10 ? D | aLow | planButton
                            : 0;
                    }
                    break;
            }

            planStep++;
            if (--planLeft <= 0)
            {
                ClearPlan();
                thinkWait = Range(cfg.ThinkMin, cfg.ThinkMax);
                stanceGuard = Chance(cfg.GuardStance);
                BeatGuard(f, s);
            }
            return bits;
        }

        /// <summary>
        /// While airborne, presses the planned air attack once, when it would reach and clear the
        /// opponent, and counts down the jump plan.
        /// </summary>
        int Air(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            if (f.AttackConnected)
            {
                airHit = true;
            }
            int press = 0;
            // Presses only during a jump plan with a button still unsent and the air attack
            // unused, more than 9 frames before landing.
            if (plan == Plan.JumpIn && planButton != 0 && f.Airborne && !f.AirAttackUsed
                && f.AirTotal > 0 && f.AirFrame < f.AirTotal - 9)
            {
                FatalFightCpuProfile.Attack a = me[AirMove(planButton)];
                // Air frame at which the attack would come out, capped at landing; startup is
                // taken as 8 when the profile is missing.
                int land = Math.Min(f.AirTotal, f.AirFrame + (a != null ? a.Startup : 8));
                long span = f.AirTotal;
                int jx = f.X + (int)((long)f.AirTravel * (land - f.AirFrame) / span);
                // Same parabola as AntiAirWait, evaluated at that frame.
                int jy = (int)(4L * f.AirApex * land * (span - land) / (span * span));
                int ahead = (PredictX(s) - jx) * Side(f, s);
                bool reaches = a == null || ahead <= a.Reach + op.StandFront && ahead > 0;
                // The hitbox bottom at that height must lie below the opponent's standing top.
                bool clears = a == null || a.HitBottom + jy < op.Tuning.StandTop;
                // The fail variant presses late, from 10 frames before landing onwards, whether or
                // not it reaches.
                if ((reaches && clears && f.AirFrame >= planArg) || (planFail && f.AirFrame >= f.AirTotal - 10))
                {
                    press = planButton;
                    planButton = 0;
                }
            }

            if (planLeft > 0 && --planLeft <= 0)
            {
                ClearPlan();
            }
            else
            {
                planStep++;
            }
            return press;
        }

        static FatalFightMove AirMove(int button)
        {
            // Any value other than HK, LK or HP maps to the light punch jump attack.
            return button == HK ? FatalFightMove.JumpHeavyKick
                 : button == LK ? FatalFightMove.JumpLightKick
                 : button == HP ? FatalFightMove.JumpHeavyPunch
                 : FatalFightMove.JumpLightPunch;
        }

        /// <summary>
        /// Ids not listed get BiasNone, which leaves weights unchanged.
        /// </summary>
        static int[] NeutralBias(string fighterId)
        {
            switch (fighterId)
            {
                case "hollin":
                case "gatewarden":
                    return BiasMonk;
                case "braka":
                    return BiasWrestler;
                case "grist":
                    return BiasBoxer;
                case "tarvo":
                    return BiasKickboxer;
                case "cardea":
                    return BiasStaff;
                case "iska":
                    return BiasAcrobat;
                default:
                    return BiasNone;
            }
        }

        /// <summary>
        /// Picks one wake-up option per knockdown and times its inputs against the frames left
        /// until this fighter can act.
        /// </summary>
        int WakeUp(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            int total = f.Tuning.Timings[FatalFightMove.GetUp].Frames;
            // Frames until actionable: the remaining knockdown frames plus the full get-up during
            // knockdown, or the remaining get-up frames.
            int at = f.State == FatalFightFighterState.Knockdown
                ? Math.Max(0, f.Timing.Frames - f.ClipFrame - 1) + total
                : total - f.ClipFrame - 1;
            if (wake == Wake.None)
            {
                int roll = (int)(Next() % 1000);
                // Frequent low and poke habits shrink every active option, down to 30%, leaving
                // more rolls to guarding.
                int rebalance = 1000 - Math.Min(700, Habit(adaptLow + adaptPoke));
                // Example with Combo 400, Aggression 500 and no habits: special 100, back jump 60,
                // poke 142, throw 50. Rolls from 352 to 999 guard.
                int c0 = cfg.Combo / 4 * rebalance / 1000;
                int c1 = (60 + Habit(adaptThrow) / 4) * rebalance / 1000;
                int c2 = (80 + cfg.Aggression / 8) * rebalance / 1000;
                int c3 = cfg.Aggression / 10 * rebalance / 1000;
                wake = roll < c0 ? (me[FatalFightMove.Special2] != null && Chance(400) ? Wake.Special2 : Wake.Special1)
                     : roll < c0 + c1 ? Wake.BackJump
                     : roll < c0 + c1 + c2 ? Wake.Poke
                     : roll < c0 + c1 + c2 + c3 ? Wake.Throw
                     : Wake.Guard;
                // A profile with a wake-up reversal may override the roll with its own special.
                if (me.HasWakeUpReversal && Chance(cfg.WakeReversal))
                {
                    wake = me.WakeUpReversal == FatalFightMove.Special2 ? Wake.Special2 : Wake.Special1;
                }
                planFail = Chance(cfg.SpecialFail);
                planArg = Range(-cfg.Jitter, cfg.Jitter);
            }

            int toward = Side(f, s) > 0 ? RIGHT : LEFT;
            int away = Side(f, s) > 0 ? LEFT : RIGHT;
            // Input countdown shifted by half the jitter.
            int lead = at + planArg / 2;
            switch (wake)
            {
                case Wake.Special1:
                    // Guards until lead 7. Down at leads 7 and 6 becomes down-toward at 5 and 4,
                    // with LP at 3.
                    return lead > 7 ? GuardBits(f, s)
                        : lead > 5 ? (planFail ? D | toward : D)
                        : lead > 3 ? D | toward
                        : lead == 3 ? D | toward | LP
                        : 0;

                case Wake.Special2:
                    if (MotionS2)
                    {
                        if (lead > 7)
                        {
                            return GuardBits(f, s);
                        }
                        if (planFail)
                        {
                            return lead > 3 ? D | away : lead == 3 ? D | away | HK : 0;
                        }
                        return lead > 5 ? D : lead > 4 ? D | away : lead == 4 ? away
                            : lead == 3 ? away | HK : 0;
                    }
                    // Charge input: down-back held until lead 2, then toward plus HK.
                    return lead > 2 ? D | away : lead == 2 ? toward | HK : 0;

                case Wake.BackJump:
                    return lead > 1 ? GuardBits(f, s) : U | away;

                case Wake.Poke:
                    return lead > 2 ? GuardBits(f, s) : D | (lead == 2 ? LK : 0);

                case Wake.Throw:
                    return lead > 1 ? GuardBits(f, s) : toward | (lead == 1 ? HP : 0);
            }
            return GuardBits(f, s);
        }

        /// <summary>
        /// Returns back plus down for a crouching guard, except against an airborne or jumping
        /// opponent or a High-level attack, which get a standing guard. guardWrong inverts that
        /// choice.
        /// </summary>
        int GuardBits(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            int side = Side(f, s);
            int back = side > 0 ? LEFT : RIGHT;
            bool high = true;
            if (s.Airborne || s.State == FatalFightFighterState.Jump)
            {
                high = false;
            }
            else if (FatalFightSim.IsAttackMove(s.Move)
                     && s.State == FatalFightFighterState.Attack)
            {
                FatalFightCpuProfile.Attack a = op[s.Move];
                high = a == null || a.Level != FatalFightAttackLevel.High;
            }
            if (guardWrong)
            {
                high = !high;
            }
            return back | (high ? D : 0);
        }

        /// <summary>
        /// The opponent is seen standing still in guard or walking backwards.
        /// </summary>
        static bool StandGuard(FatalFightCpuSeen s)
        {
            return s.Move == FatalFightMove.BlockStand
                || s.Move == FatalFightMove.BlockHitStand
                || s.Move == FatalFightMove.WalkBack;
        }

        int Stance(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            return stanceGuard ? GuardBits(f, s) : 0;
        }

        int Ahead(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            // Positive distance toward the opponent's side; negative means the opponent is behind.
            return (s.X - f.X) * Side(f, s);
        }

        int Side(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            // Compares the opponent's centre with this fighter's X at the snapshot's own frame,
            // falling back to facing on a tie.
            int d = s.CentreX - ownRing[s.Frame & Mask];
            return d > 0 ? 1 : d < 0 ? -1 : f.Facing;
        }

        /// <summary>
        /// Releases the charge when Special2 can reach a grounded opponent who is either not
        /// attacking or recovering long enough for the special to come out first.
        /// </summary>
        bool ReleaseNow(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            if (!InRange(f, s, FatalFightMove.Special2, 0) || s.Airborne)
            {
                return false;
            }
            if (s.State != FatalFightFighterState.Attack
                || !FatalFightSim.IsAttackMove(s.Move))
            {
                return true;
            }
            FatalFightCpuProfile.Attack a = op[s.Move];
            return a != null && s.ClipFrame + delay >= a.ActiveEnd
                && OutBefore(FatalFightMove.Special2, a.Frames - s.ClipFrame - delay);
        }

        int PredictX(FatalFightCpuSeen s)
        {
            // Falls back to the current X when airborne or with under 4 frames of history.
            if (s.Airborne || s.Frame - 4 < firstFrame)
            {
                return s.X;
            }
            FatalFightCpuSeen back = ring[(s.Frame - 4) & Mask];
            // Linear extrapolation over the delay. For example, a change of -40000 over 4 frames
            // with delay 8 gives -80000.
            return s.X + (s.X - back.X) * delay / 4;
        }

        bool OutBefore(FatalFightMove m, int remaining)
        {
            FatalFightCpuProfile.Attack a = me[m];
            // The move's startup plus input lead plus 2 must fit inside the remaining frames.
            return a != null && a.Present && a.Startup + Lead(m) + 2 < remaining;
        }

        int Lead(FatalFightMove m)
        {
            // Extra frames spent on input before the move starts. Motion specials take 5. An
            // uncharged charge special needs 35 frames of hold, and a charged one needs none.
            return m == FatalFightMove.Special1 ? 5
                 : m == FatalFightMove.Special2 ? (MotionS2 ? 5 : charge < HP ? 35 : 0)
                 : 0;
        }

        int OppReach()
        {
            // Widest reach among the opponent's grounded normals, plus this fighter's standing
            // front.
            int best = 0;
            for (FatalFightMove m = FatalFightMove.LightPunch; m <= FatalFightMove.CrouchHeavyKick;
                 m = (FatalFightMove)((int)m + 1))
            {
                FatalFightCpuProfile.Attack a = op[m];
                if (a != null && a.Present && m != FatalFightMove.CrouchHeavyPunch)
                {
                    best = Math.Max(best, a.Reach);
                }
            }
            return best + me.StandFront;
        }

        bool InRange(FatalFightSimFighter f, FatalFightCpuSeen s,
                     FatalFightMove m, int err)
        {
            FatalFightCpuProfile.Attack a = me[m];
            if (a == null || !a.Present)
            {
                return false;
            }
            // The target box depends on whether the opponent is seen crouching.
            bool crouch = IsCrouchMove(s.Move);
            int slot = crouch ? op.CrouchFront : op.StandFront;
            int top = crouch ? op.CrouchTop : op.StandTop;
            // Moves whose hitbox bottom sits within 50000 of the target's top are treated as
            // unable to hit.
            if (a.HitBottom >= top - 50000)
            {
                return false;
            }
            int ahead = Ahead(f, s) + err;
            // The range check keeps 30000 in hand beyond the move's reach plus the target's front.
            return ahead >= 0 && ahead <= a.Reach + slot - 30000;
        }

        bool CanThrowGap(FatalFightSimFighter f, FatalFightCpuSeen s)
        {
            return CanThrowGap(f, s, 0);
        }

        /// <summary>
        /// Throw range check between pushboxes. offset is added to the measured gap, so negative
        /// values ask about a closer future position.
        /// </summary>
        bool CanThrowGap(FatalFightSimFighter f, FatalFightCpuSeen s, int offset)
        {
            if (s.Airborne || s.Invulnerable)
            {
                return false;
            }
            // Only neutral grounded states can be thrown.
            switch (s.State)
            {
                case FatalFightFighterState.Idle:
                case FatalFightFighterState.Walk:
                case FatalFightFighterState.Crouch:
                case FatalFightFighterState.Landing:
                case FatalFightFighterState.Block:
                    break;
                default:
                    return false;
            }
            int side = Side(f, s);
            // Own centre, with its offset mirrored when facing away from the opponent's side.
            int mine = f.X + (f.CentreX - f.X) * f.Facing * side;
            int seen = s.CentreX;
            // Example: centres 600000 apart with half-widths 150000 each leave a gap of 300000,
            // which is over 230000, so not yet throwable.
            return Math.Abs(seen - mine) + offset
                - f.Tuning.PushHalfWidth - op.Tuning.PushHalfWidth
                <= 230000;
        }

        static bool IsCrouchMove(FatalFightMove m)
        {
            return m == FatalFightMove.Crouch || m == FatalFightMove.CrouchDown
                || m == FatalFightMove.BlockCrouch || m == FatalFightMove.BlockHitCrouch
                || m == FatalFightMove.HitCrouch
                || (m >= FatalFightMove.CrouchLightPunch && m <= FatalFightMove.CrouchHeavyKick);
        }

        static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        uint Next()
        {
            // Standard xorshift with shifts 13, 17 and 5.
            uint x = rng;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            rng = x;
            return x;
        }

        bool Chance(int perMille)
        {
            // Zero or negative chances return false without drawing, so they leave the random
            // stream untouched.
            return perMille > 0 && Next() % 1000 < (uint)perMille;
        }

        int Range(int lo, int hi)
        {
            // Inclusive on both ends. For example, Range(8, 20) has 13 outcomes; hi <= lo returns
            // lo without drawing.
            return hi > lo ? lo + (int)(Next() % (uint)(hi - lo + 1)) : lo;
        }

        /// <summary>
        /// Folds the decision state and counters into h in a fixed order. cfg and the profiles are
        /// left out, and a field added to the class changes the hash only if it is mixed in here.
        /// </summary>
        public ulong Hash(ulong h)
        {
            h = FatalFightSim.Mix(h, Index);
            h = FatalFightSim.Mix(h, (int)Level);
            h = FatalFightSim.Mix(h, (int)rng);
            h = FatalFightSim.Mix(h, lastCaptured);
            h = FatalFightSim.Mix(h, frozenSteps);
            h = FatalFightSim.Mix(h, firstFrame);
            h = FatalFightSim.Mix(h, processed);
            h = FatalFightSim.Mix(h, delay);
            h = FatalFightSim.Mix(h, delayTarget);
            h = FatalFightSim.Mix(h, delayHold);
            h = FatalFightSim.Mix(h, (int)plan);
            h = FatalFightSim.Mix(h, planStep);
            h = FatalFightSim.Mix(h, planLeft);
            h = FatalFightSim.Mix(h, planButton);
            h = FatalFightSim.Mix(h, planDir);
            h = FatalFightSim.Mix(h, planArg);
            h = FatalFightSim.Mix(h, planFail ? 1 : 0);
            h = FatalFightSim.Mix(h, thinkWait);
            h = FatalFightSim.Mix(h, stanceGuard ? 1 : 0);
            h = FatalFightSim.Mix(h, lastBits);
            h = FatalFightSim.Mix(h, charge);
            h = FatalFightSim.Mix(h, idleFrames);
            h = FatalFightSim.Mix(h, (int)prevState);
            h = FatalFightSim.Mix(h, (int)wake);
            h = FatalFightSim.Mix(h, airHit ? 1 : 0);
            h = FatalFightSim.Mix(h, reactOk ? 1 : 0);
            h = FatalFightSim.Mix(h, guardedMove);
            h = FatalFightSim.Mix(h, held);
            h = FatalFightSim.Mix(h, approachOk ? 1 : 0);
            h = FatalFightSim.Mix(h, approachErr);
            h = FatalFightSim.Mix(h, pendingJump ? 1 : 0);
            h = FatalFightSim.Mix(h, guardWrong ? 1 : 0);
            h = FatalFightSim.Mix(h, seenMoveStart);
            h = FatalFightSim.Mix(h, whiffChecked);
            h = FatalFightSim.Mix(h, jumpSeenFrame);
            h = FatalFightSim.Mix(h, jumpSeenX);
            h = FatalFightSim.Mix(h, jumpTravel);
            h = FatalFightSim.Mix(h, rhythmLast);
            h = FatalFightSim.Mix(h, rhythmGap);
            h = FatalFightSim.Mix(h, rhythmCount);
            h = FatalFightSim.Mix(h, rhythmJump);
            h = FatalFightSim.Mix(h, counterAt);
            h = FatalFightSim.Mix(h, counterMove);
            h = FatalFightSim.Mix(h, adaptLow);
            h = FatalFightSim.Mix(h, adaptJump);
            h = FatalFightSim.Mix(h, adaptThrow);
            h = FatalFightSim.Mix(h, adaptSpecial);
            h = FatalFightSim.Mix(h, adaptPoke);
            h = FatalFightSim.Mix(h, adaptTurtle);
            h = FatalFightSim.Mix(h, adaptClock);
            h = FatalFightSim.Mix(h, (int)lastChoice);
            h = FatalFightSim.Mix(h, lastChoiceFrame);
            for (int i = 0; i < fail.Length; i++)
            {
                h = FatalFightSim.Mix(h, fail[i]);
            }
            h = FatalFightSim.Mix(h, Attacks);
            h = FatalFightSim.Mix(h, Throws);
            h = FatalFightSim.Mix(h, Specials);
            h = FatalFightSim.Mix(h, JumpIns);
            h = FatalFightSim.Mix(h, AntiAirs);
            h = FatalFightSim.Mix(h, Punishes);
            h = FatalFightSim.Mix(h, Combos);
            h = FatalFightSim.Mix(h, Guards);
            h = FatalFightSim.Mix(h, Forced);
            h = FatalFightSim.Mix(h, RhythmJumps);
            for (int i = 0; i < RingSize; i++)
            {
                h = ring[i].Hash(h);
                h = FatalFightSim.Mix(h, ownRing[i]);
            }
            return h;
        }

        /// <summary>
        /// Settings and profiles are shared by reference; ring, ownRing and fail are copied element
        /// by element into this instance's own arrays.
        /// </summary>
        public void CopyFrom(FatalFightCpu o)
        {
            Index = o.Index;
            Level = o.Level;
            cfg = o.cfg;
            me = o.me;
            op = o.op;
            Array.Copy(o.ring, ring, RingSize);
            Array.Copy(o.ownRing, ownRing, RingSize);
            rng = o.rng;
            lastCaptured = o.lastCaptured;
            frozenSteps = o.frozenSteps;
            firstFrame = o.firstFrame;
            processed = o.processed;
            delay = o.delay;
            delayTarget = o.delayTarget;
            delayHold = o.delayHold;
            plan = o.plan;
            planStep = o.planStep;
            planLeft = o.planLeft;
            planButton = o.planButton;
            planDir = o.planDir;
            planArg = o.planArg;
            planFail = o.planFail;
            thinkWait = o.thinkWait;
            stanceGuard = o.stanceGuard;
            lastBits = o.lastBits;
            charge = o.charge;
            idleFrames = o.idleFrames;
            prevState = o.prevState;
            wake = o.wake;
            airHit = o.airHit;
            reactOk = o.reactOk;
            guardedMove = o.guardedMove;
            held = o.held;
            approachOk = o.approachOk;
            approachErr = o.approachErr;
            pendingJump = o.pendingJump;
            guardWrong = o.guardWrong;
            seenMoveStart = o.seenMoveStart;
            whiffChecked = o.whiffChecked;
            jumpSeenFrame = o.jumpSeenFrame;
            jumpSeenX = o.jumpSeenX;
            jumpTravel = o.jumpTravel;
            rhythmLast = o.rhythmLast;
            rhythmGap = o.rhythmGap;
            rhythmCount = o.rhythmCount;
            rhythmJump = o.rhythmJump;
            counterAt = o.counterAt;
            counterMove = o.counterMove;
            adaptLow = o.adaptLow;
            adaptJump = o.adaptJump;
            adaptThrow = o.adaptThrow;
            adaptSpecial = o.adaptSpecial;
            adaptPoke = o.adaptPoke;
            adaptTurtle = o.adaptTurtle;
            adaptClock = o.adaptClock;
            lastChoice = o.lastChoice;
            lastChoiceFrame = o.lastChoiceFrame;
            Array.Copy(o.fail, fail, fail.Length);
            Attacks = o.Attacks;
            Throws = o.Throws;
            Specials = o.Specials;
            JumpIns = o.JumpIns;
            AntiAirs = o.AntiAirs;
            Punishes = o.Punishes;
            Combos = o.Combos;
            Guards = o.Guards;
            Forced = o.Forced;
            RhythmJumps = o.RhythmJumps;
        }

        public FatalFightCpu Clone()
        {
            // The private constructor skips setup, so CopyFrom must fill every field.
            FatalFightCpu c = new FatalFightCpu();
            c.CopyFrom(this);
            return c;
        }

        FatalFightCpu()
        {
        }

        /// <summary>
        /// Multi-frame activity played by PlanBits.
        /// </summary>
        enum Plan
        {
            None = 0,
            Wait = 1,
            Walk = 2,
            Guard = 3,
            Poke = 4,
            Throw = 5,
            Special1 = 6,
            Special2 = 7,
            JumpIn = 8,
            AntiAir = 9,
            Combo = 10
        }

        /// <summary>
        /// Option picked for one get-up.
        /// </summary>
        enum Wake
        {
            None = 0,
            Guard = 1,
            Special1 = 2,
            Special2 = 3,
            BackJump = 4,
            Poke = 5,
            Throw = 6
        }

        /// <summary>
        /// Neutral options in the order used by weights, fail and the bias tables. Count doubles as
        /// the array length and as no choice.
        /// </summary>
        enum Choice
        {
            Wait = 0,
            WalkIn = 1,
            WalkBack = 2,
            Poke = 3,
            Fast = 4,
            Low = 5,
            Sweep = 6,
            Throw = 7,
            Special1 = 8,
            Special2 = 9,
            JumpIn = 10,
            JumpBack = 11,
            Combo = 12,
            Count = 13
        }
    }
}
