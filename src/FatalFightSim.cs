/*
 * Runs a deterministic two-fighter fight one 60 Hz frame at a time, in integer micrometres, from
 * one input word per fighter per frame. Step records both inputs, then either just counts down hit
 * stop or runs a fixed pipeline: guard reads, clip timers, throw resolution, input decisions,
 * movement, throw carry, collision, clip events, the optional rules hook and turning. The Fighters
 * pair, the reused Events buffer, LastOrder and the Rng state are shared by every stage. The
 * public Start methods, ApplyPushback, StartThrow and SetResult apply combat outcomes from outside
 * Step, and Hash, Clone and CopyFrom let two runs be compared or rolled back.
 */
using System;

namespace InternetCafeIdle
{
    // Deterministic two-fighter combat. Positions are integer micrometres along the ring,
    // facing is ±1, and nothing here reads a clock or a platform API. The same state, frame
    // and inputs therefore produce the same result everywhere.
    //
    // This class knows nothing about input devices: the caller passes one fully built
    // FatalFightInput per player per simulation frame, whatever that frame is.
    public sealed class FatalFightSim
    {
        /// <summary>
        /// Only the round timer uses this, giving 60 × 60 = 3600 frames per round.
        /// </summary>
        public const int FramesPerSecond = 60;
        public const int FramesPerTick = 4;      // one gameplay tick is four 60 Hz frames
        public const int Micro = 1000000;        // one metre, the unit of one coordinate
        public const int StartGap = 2400000;     // 2.4 m between the fighters at round start
        public const int MaxSeparation = 4400000; // the separation guarantee, 4.4 m
        public const int GuardRange = 3000000;   // how close a threat must be to be read
        public const int ThrowRange = 250000;    // close enough to grab
        public const int FallGravity = 5000;     // micrometres per frame per frame
        public const int RoundSeconds = 60;
        /// <summary>
        /// Capacity of the per-frame event buffer; Emit drops any event past this count for the
        /// rest of the frame.
        /// </summary>
        public const int MaxEvents = 32;
        // no air attack starts within this many frames of landing; see Think
        public const int AirAttackCutoff = 8;
        // frames of throw immunity after getting up or leaving stun
        public const int ThrowImmunityFrames = 12;

        // current state, all of it derivable by replaying the same inputs
        public int Frame;
        /// <summary>
        /// Xorshift state advanced by NextRandom; the constructor never leaves it zero, since a
        /// zero state would only ever produce zeros.
        /// </summary>
        public uint Rng;
        /// <summary>
        /// Wall positions in micrometres; ClampWall keeps each fighter's push box between this and
        /// StageRight.
        /// </summary>
        public int StageLeft;
        public int StageRight;
        public int TimerFrames;
        public FatalFightRoundPhase Phase;
        public int PhaseFrames;
        public FatalFightRoundEnd RoundEnd;
        /// <summary>
        /// While set, RecordInput stores empty input and clears the press buffer, so no fighter can
        /// act on input.
        /// </summary>
        public bool InputLocked;
        /// <summary>
        /// Number of valid entries in Events for the current frame; Step resets it to zero at its
        /// start.
        /// </summary>
        public int EventCount;

        /// <summary>
        /// Backing field for Rules; Step, CanThrow and CopyFrom read it directly.
        /// </summary>
        private IFatalFightSimRules rules;

        // optional extension of the rules; null leaves the base behaviour
        public IFatalFightSimRules Rules
        {
            get { return rules; }
            set
            {
                rules = value;
                // Only a concrete FatalFightSimRules is told about this simulation; any other
                // IFatalFightSimRules is just stored.
                if (value is FatalFightSimRules rule) rule.Prepare(this);
            }
        }

        public int Round = 1;          // the round now in play
        public int RoundWinner = -1;   // the round that just ended: 0/1, or -1 for a draw
        public int MatchWinner = -2;   // -2 while the match continues, -1 for a draw match

        /// <summary>
        /// Always exactly two, indexed 0 and 1, so the opponent of fighter i is reached throughout
        /// as 1 - i.
        /// </summary>
        public readonly FatalFightSimFighter[] Fighters = new FatalFightSimFighter[2];
        /// <summary>
        /// Reused every frame; entries from EventCount onwards are left over from earlier frames
        /// and are not meaningful.
        /// </summary>
        public readonly FatalFightSimEvent[] Events = new FatalFightSimEvent[MaxEvents];

        // which side was left of the other last, to settle a collision between perfect twins
        public int LastOrder = 1;

        /// <summary>
        /// Stage bounds arrive in metres and are converted once here; all later positions are
        /// micrometres.
        /// </summary>
        public FatalFightSim(FatalFightFighterTuning fighter0, FatalFightFighterTuning fighter1,
            float stageLeft, float stageRight, uint seed)
        {
            Fighters[0] = new FatalFightSimFighter(0, fighter0);
            Fighters[1] = new FatalFightSimFighter(1, fighter1);
            StageLeft = FatalFightFighterTuning.Um(stageLeft);
            StageRight = FatalFightFighterTuning.Um(stageRight);
            // A zero seed is swapped for a fixed nonzero constant, because xorshift can never
            // leave the zero state.
            Rng = seed == 0u ? 0x9E3779B9u : seed;
            // The fighters are placed and facing each other before the constructor returns.
            ResetRound();
        }

        // each fighter half the start gap either side of the centre, facing the other
        public void ResetRound()
        {
            // Example: walls at -5 m and +5 m give centre 0, so fighter 0 starts at -1200000
            // facing right and fighter 1 at +1200000 facing left.
            int centre = (StageLeft + StageRight) / 2;
            for (int i = 0; i < 2; i++)
            {
                var f = Fighters[i];
                f.Airborne = false;
                f.Y = 0;
                f.VelX = 0;
                f.VelY = 0;
                f.PushbackLeft = 0;
                f.PushbackFrames = 0;
                f.ThrowPartner = -1;
                f.StunFrames = 0;
                f.ExtraInvulFrames = 0;
                f.KnockedOut = false;
                f.ThrowImmuneFrames = 0;
                f.HitStop = 0;
                f.HitStopStrength = FatalFightHitStrength.None;
                f.ComboHits = 0;
                f.JuggleHits = 0;
                f.Buffered = 0;
                f.BufferFrames = 0;
                f.PrevBits = 0;
                // Clearing the input ring stops motions from the previous round completing a
                // special in the new one.
                Array.Clear(f.History, 0, f.History.Length);
                int x = centre + (i == 0 ? -StartGap / 2 : StartGap / 2);
                Place(i, x, i == 0 ? 1 : -1);
            }
            TimerFrames = RoundSeconds * FramesPerSecond;
            // Place already leaves LastOrder at 1 for this layout; this sets it explicitly after
            // both fighters are placed.
            LastOrder = 1;
        }

        /// <summary>
        /// Puts a fighter on the ground, idle and standing; any facing below zero becomes -1 and
        /// anything else becomes 1.
        /// </summary>
        public void Place(int index, int x, int facing)
        {
            var f = Fighters[index];
            f.X = x;
            // Setting PrevX too makes the placement count as no movement for KeepSeparation on the
            // next frame.
            f.PrevX = x;
            f.Y = 0;
            f.Facing = facing < 0 ? -1 : 1;
            f.Airborne = false;
            SetState(f, FatalFightFighterState.Idle, FatalFightMove.Stand);
            // Compares raw X rather than CentreX, unlike Collide, which updates LastOrder
            // afterwards.
            LastOrder = Fighters[1].X >= Fighters[0].X ? 1 : -1;
        }

        // ------------------------------------------------------------------ frame

        public void Step(FatalFightInput input0, FatalFightInput input1)
        {
            // The frame number advances first, so the history slot, the buffer press frame and
            // MoveFrame all use this frame's number.
            Frame++;
            EventCount = 0;
            var f0 = Fighters[0];
            var f1 = Fighters[1];
            // hit stop on either fighter freezes both; only the inputs are recorded meanwhile
            bool fullFreeze = f0.HitStop > 0 || f1.HitStop > 0;

            // Inputs are recorded even during a freeze, so motions and presses made in hit stop
            // are still in the history and buffer afterwards.
            RecordInput(f0, input0.Bits, InputLocked, fullFreeze);
            RecordInput(f1, input1.Bits, InputLocked, fullFreeze);

            // A frozen frame only counts hit stop down; no clip, movement or collision advances,
            // and no events are emitted.
            if (fullFreeze)
            {
                CountHitStop(f0);
                CountHitStop(f1);
                return;
            }

            // Both guard reads use the attacker states from before either fighter advances this
            // frame.
            bool guard0 = Threatens(f1, f0);
            bool guard1 = Threatens(f0, f1);

            Advance(f0);
            Advance(f1);
            // Throws are resolved before Think, so a successful throw consumes its press and Think
            // never turns that press into a normal attack.
            ResolveThrows(f0, f1);
            Think(f0, guard0);
            Think(f1, guard1);
            // Movement follows the decisions, so a new walk or attack moves the fighter on the
            // same frame it starts.
            Move(f0);
            Move(f1);
            // The victim is snapped to the thrower after all movement, so the carry uses the
            // thrower's final position for the frame.
            FollowThrow(f0);
            FollowThrow(f1);
            Collide();
            EmitClipEvents(f0);
            EmitClipEvents(f1);

            // The rules hook can start hits, pushback or throws, so collision runs again to keep
            // the fighters legal.
            if (rules != null)
            {
                rules.AfterStep(this);
                Collide();
            }

            // both turn decisions are taken before either fighter turns
            bool turn0 = WantsTurn(f0);
            bool turn1 = WantsTurn(f1);
            Turn(f0, turn0);
            Turn(f1, turn1);
            if ((turn0 || turn1)) Collide();
        }

        /// <summary>
        /// Example: HitStop 3 freezes three Steps (3→2→1→0); the strength is cleared on the last,
        /// and the fourth Step runs normally.
        /// </summary>
        private static void CountHitStop(FatalFightSimFighter f)
        {
            if (f.HitStop > 0 && --f.HitStop == 0)
                f.HitStopStrength = FatalFightHitStrength.None;
        }

        private void RecordInput(FatalFightSimFighter f, int bits, bool locked, bool frozen)
        {
            // PrevX is taken before anything moves, so KeepSeparation measures this frame's
            // movement; on a frozen frame it records none.
            f.PrevX = f.X;
            int worn = locked ? 0 : bits;
            // Stores the stick direction relative to facing, so the motion checks read forward and
            // back the same way on either side.
            int forward = FatalFightMotion.RelativeDir(worn, f.Facing);
            // The history is a ring indexed by Frame & 63, cycling through slots 0 to 63.
            f.History[Frame & 63] = FatalFightMotion.Pack(forward, worn);
            // Only buttons in the 0xF0 bits that were not held last frame count. Example: last
            // frame 0x10, now 0x30, gives pressed 0x20.
            int pressed = worn & ~f.PrevBits & 0xF0;
            // The raw bits are stored even while locked, so a button held through a lock does not
            // count as a new press when the lock ends.
            f.PrevBits = bits;
            if (locked)
            {
                f.Buffered = 0;
                f.BufferFrames = 0;
            }
            else if (pressed != 0)
            {
                f.Buffered = pressed;    // only the buttons newly pressed this frame
                f.BufferPressFrame = Frame;
                // A press stays usable for five frames, and a newer press replaces the whole
                // buffer.
                f.BufferFrames = 5;
            }
            else if (f.BufferFrames > 0 && !frozen)
            {
                // The buffer does not expire during hit stop, so a press made in the freeze is
                // still live when play resumes.
                if (--f.BufferFrames == 0) f.Buffered = 0;
            }
        }

        // does this fighter's own move deserve a block read from the other one, right now
        private bool Threatens(FatalFightSimFighter attacker, FatalFightSimFighter defender)
        {
            // Jump counts because air attacks change only the move and leave the state at Jump.
            if (attacker.State != FatalFightFighterState.Attack && attacker.State != FatalFightFighterState.Jump)
                return false;
            if (!IsAttackMove(attacker.Move) || attacker.Move == FatalFightMove.Throw)
                return false;     // throws are never guardable, so nothing to read
            // Once the attack clip passes its last active frame the threat is gone, so holding
            // back stops blocking.
            if (attacker.ClipFrame >= attacker.Timing.LastActiveEnd)
                return false;
            // Range is measured between the fighters' X positions, not between their push boxes.
            return Math.Abs(attacker.X - defender.X) <= GuardRange;
        }

        private void Advance(FatalFightSimFighter f)
        {
            // Both counters run on every unfrozen frame; SetState and SetMove reset them when a
            // new clip starts.
            f.ClipFrame++;
            f.StateFrame++;
            if (f.ExtraInvulFrames > 0) f.ExtraInvulFrames--;
            if (f.ThrowImmuneFrames > 0) f.ThrowImmuneFrames--;
            var t = f.Timing;
            // Looping clips never end, so only non-looping clips trigger the transitions below.
            bool clipEnded = !t.Loop && f.ClipFrame >= t.Frames;

            switch (f.State)
            {
                case FatalFightFighterState.Idle:
                    // Covers transitional clips such as StandUp, which Think starts under the Idle
                    // state; the state stays Idle when the clip is swapped.
                    if (f.Move != FatalFightMove.Stand && clipEnded)
                        SetMove(f, FatalFightMove.Stand);
                    break;
                case FatalFightFighterState.Crouch:
                    if (f.Move != FatalFightMove.Crouch && clipEnded)
                        SetMove(f, FatalFightMove.Crouch);
                    break;
                case FatalFightFighterState.Jump:
                    // A jump ends only after it has been airborne and landed again and its clip
                    // has finished.
                    if (!f.Airborne && f.AirFrame > 0 && clipEnded)
                        ToIdle(f);
                    break;
                case FatalFightFighterState.Landing:
                case FatalFightFighterState.Throwing:
                    if (clipEnded)
                        ToIdle(f);
                    break;
                case FatalFightFighterState.GetUp:
                    if (clipEnded)
                    {
                        ToIdle(f);
                        f.ThrowImmuneFrames = ThrowImmunityFrames;
                    }
                    break;
                case FatalFightFighterState.Attack:
                    if (clipEnded)
                    {
                        // a crouching attack with down still held returns to the crouch
                        if (f.IsCrouching
                            && FatalFightMotion.IsDown(FatalFightMotion.Dir(f.History, Frame)))
                            SetState(f, FatalFightFighterState.Crouch, FatalFightMove.Crouch);
                        else
                            ToIdle(f);
                    }
                    break;
                case FatalFightFighterState.HitStun:
                case FatalFightFighterState.BlockStun:
                    // Stun counts down only on the ground. Example: StunFrames 10 set after a Step
                    // reaches zero on the tenth following Advance. An air hit sets it to 0 and
                    // ends through the landing in Move instead.
                    if (!f.Airborne && --f.StunFrames <= 0)
                    {
                        f.StunFrames = 0;
                        // Leaving stun grants the same throw immunity as getting up.
                        f.ThrowImmuneFrames = ThrowImmunityFrames;
                        if (f.IsCrouching)
                            SetState(f, FatalFightFighterState.Crouch, FatalFightMove.Crouch);
                        else
                            ToIdle(f);
                    }
                    break;
                case FatalFightFighterState.Knockdown:
                    // a knocked-out fighter stays down
                    if (clipEnded && !f.KnockedOut)
                        SetState(f, FatalFightFighterState.GetUp, FatalFightMove.GetUp);
                    break;
                case FatalFightFighterState.Thrown:
                    if (clipEnded)
                    {
                        // the victim gets up at the tuned offset from where the throw left him
                        f.X += f.Facing * f.Tuning.GetUpOffset;
                        f.Y = 0;
                        f.ThrowPartner = -1;
                        if (f.KnockedOut)
                        {
                            SetState(f, FatalFightFighterState.Knockdown, FatalFightMove.Knockdown);
                            // A knocked-out victim jumps to the last frame of the knockdown clip;
                            // the next Advance ends the clip, and KnockedOut keeps him down.
                            f.ClipFrame = Math.Max(0, f.Timing.Frames - 1);
                            f.StateFrame = f.ClipFrame;
                        }
                        else
                            SetState(f, FatalFightFighterState.GetUp, FatalFightMove.GetUp);
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------ think

        private void Think(FatalFightSimFighter f, bool threatened)
        {
            // Direction for this frame, already made relative to facing by RecordInput.
            int dir = FatalFightMotion.Dir(f.History, Frame);
            // An expired buffer reads as no press, even if Buffered still holds bits.
            int pressed = f.BufferFrames > 0 ? f.Buffered : 0;

            if (f.State == FatalFightFighterState.Jump)
            {
                // one air attack per jump, and not too close to landing
                if (pressed != 0 && f.Airborne && !f.AirAttackUsed && f.AirFrame < f.AirTotal - AirAttackCutoff)
                {
                    Consume(f);
                    f.AirAttackUsed = true;
                    // SetMove leaves the state at Jump and StateFrame running, so the jump arc
                    // continues under the attack clip.
                    SetMove(f, Normal(pressed, FatalFightMove.JumpLightPunch));
                }
                return;
            }
            if (f.State == FatalFightFighterState.Attack)
            {
                // Only specials can cancel, and only from an attack that has connected and is in
                // its cancel window; a press that completes no special stays buffered and can
                // expire.
                if (pressed != 0 && f.AttackConnected && f.Timing.InCancelWindow(f.ClipFrame))
                {
                    var special = SpecialFor(f, pressed);
                    if (special != FatalFightMove.Count)
                    {
                        Consume(f);
                        SetState(f, FatalFightFighterState.Attack, special);
                    }
                }
                return;
            }
            if (!f.IsActionable)
                return;    // stun, tumble, getting up and throw clips are all committed

            // A live press beats every direction, and it is consumed whether it becomes a special
            // or a normal.
            if (pressed != 0)
            {
                Consume(f);
                var special = SpecialFor(f, pressed);
                if (special != FatalFightMove.Count)
                {
                    SetState(f, FatalFightFighterState.Attack, special);
                    return;
                }
                bool down = FatalFightMotion.IsDown(dir);
                // Down held at the moment of the press picks the crouching set of normals.
                SetState(f, FatalFightFighterState.Attack,
                    Normal(pressed, down ? FatalFightMove.CrouchLightPunch : FatalFightMove.LightPunch));
                return;
            }

            // a fighter who was crouching needs the stand-up clip to get back up
            bool crouching = f.State == FatalFightFighterState.Crouch
                || f.Move == FatalFightMove.BlockCrouch;

            // Up wins over down and back, so a jump can start from a crouch or a block.
            if (FatalFightMotion.IsUp(dir))
            {
                StartJump(f, dir);
                return;
            }
            if (FatalFightMotion.IsDown(dir))
            {
                // Down-back blocks low only when threatened; otherwise it crouches, skipping the
                // CrouchDown clip when coming from a low block.
                if (FatalFightMotion.IsBack(dir) && threatened)
                    Ensure(f, FatalFightFighterState.Block, FatalFightMove.BlockCrouch);
                else if (f.State != FatalFightFighterState.Crouch)
                    SetState(f, FatalFightFighterState.Crouch,
                        crouching ? FatalFightMove.Crouch : FatalFightMove.CrouchDown);
                return;
            }
            // Back without a threat falls through to walking back.
            if (FatalFightMotion.IsBack(dir) && threatened)
            {
                Ensure(f, FatalFightFighterState.Block, FatalFightMove.BlockStand);
                return;
            }
            if (crouching)
            {
                // The state becomes Idle at once while the StandUp clip plays; Advance swaps in
                // Stand when the clip ends.
                SetState(f, FatalFightFighterState.Idle, FatalFightMove.StandUp);
                return;
            }
            if (FatalFightMotion.IsForward(dir))
                Ensure(f, FatalFightFighterState.Walk, FatalFightMove.WalkForward);
            else if (FatalFightMotion.IsBack(dir))
                Ensure(f, FatalFightFighterState.Walk, FatalFightMove.WalkBack);
            else if (f.State != FatalFightFighterState.Idle)
                ToIdle(f);
        }

        private void ResolveThrows(FatalFightSimFighter a, FatalFightSimFighter b)
        {
            bool ta = WantsThrow(a);
            bool tb = WantsThrow(b);
            // When both want to throw, neither throws and both buffers stay live, so Think may
            // still turn each press into an attack.
            if (ta == tb) return;             // neither wants to throw, or both do
            var thrower = ta ? a : b;
            Consume(thrower);
            StartThrow(thrower.Index);
        }

        private bool WantsThrow(FatalFightSimFighter f)
        {
            // A throw needs an actionable fighter with a live buffer containing button 0x20.
            if (!f.IsActionable || f.BufferFrames <= 0 || (f.Buffered & 0x20) == 0)
                return false;
            int dir = FatalFightMotion.Dir(f.History, Frame);
            // Forward or back must be held, without down; neutral or any down direction never
            // throws.
            if (FatalFightMotion.IsDown(dir) || (!FatalFightMotion.IsForward(dir) && !FatalFightMotion.IsBack(dir)))
                return false;
            // If the same press completes a special, the special wins and Think starts it instead.
            if (SpecialFor(f, f.Buffered) != FatalFightMove.Count)
                return false;
            return CanThrow(f.Index);
        }

        /// <summary>
        /// Clearing both fields makes sure one press starts at most one action.
        /// </summary>
        private static void Consume(FatalFightSimFighter f)
        {
            f.Buffered = 0;
            f.BufferFrames = 0;
        }

        // the special that a buffered press completes: a punch after down-forward, or a kick
        // after the fighter's second special motion
        private FatalFightMove SpecialFor(FatalFightSimFighter f, int buttons)
        {
            // The motion is checked between the press frame and now; when both button groups and
            // both motions are present, Special1 takes priority. Count is the no-special result.
            if ((buttons & 0x30) != 0
                && FatalFightMotion.DownForward(f.History, f.BufferPressFrame, Frame))
                return FatalFightMove.Special1;
            if ((buttons & 0xC0) != 0 && Special2Motion(f))
                return FatalFightMove.Special2;
            return FatalFightMove.Count;
        }

        private bool Special2Motion(FatalFightSimFighter f)
        {
            // down-down-back-back or a back-forward charge, as the fighter's tuning says
            return f.Tuning.Special2Input == FatalFightSpecialInput.DownDownBackBackKick
                ? FatalFightMotion.DownBackBack(f.History, f.BufferPressFrame, Frame)
                : FatalFightMotion.ChargeBackForward(f.History, f.BufferPressFrame, Frame);
        }

        /// <summary>
        /// Picks one of four consecutive moves after the given base. Example: buttons 0x60 give
        /// offset 1, because 0x20 is tested before 0x40; 0x10 alone gives the base move.
        /// </summary>
        private static FatalFightMove Normal(int buttons, FatalFightMove lightPunch)
        {
            int offset = (buttons & 0x80) != 0 ? 3
                : (buttons & 0x20) != 0 ? 1
                : (buttons & 0x40) != 0 ? 2 : 0;
            return lightPunch + offset;
        }

        private void StartJump(FatalFightSimFighter f, int dir)
        {
            var move = FatalFightMotion.IsForward(dir) ? FatalFightMove.JumpForward
                : FatalFightMotion.IsBack(dir) ? FatalFightMove.JumpBack : FatalFightMove.JumpUp;
            // SetState zeroes StateFrame, so the takeoff delay counts from this frame.
            SetState(f, FatalFightFighterState.Jump, move);
            var t = f.Timing;
            f.JumpMove = move;
            f.Airborne = false;
            f.AirAttackUsed = false;
            f.AirFrame = 0;
            // A negative takeoff frame in the clip timing means the jump leaves the ground
            // immediately.
            f.AirTakeOff = t.TakeOff >= 0 ? t.TakeOff : 0;
            // Example: TakeOff 4 and Land 44 give 40 airborne frames; without a usable Land the
            // jump lasts 4 × 10 = 40 frames.
            f.AirTotal = t.Land > f.AirTakeOff ? t.Land - f.AirTakeOff : FramesPerTick * 10;
            f.AirApex = f.Tuning.JumpApex;
            int travel = move == FatalFightMove.JumpForward ? f.Tuning.JumpForwardTravel
                : move == FatalFightMove.JumpBack ? f.Tuning.JumpBackTravel : 0;
            // Travel is signed by facing once at takeoff; WantsTurn refuses to turn an airborne
            // fighter.
            f.AirTravel = f.Facing * travel;
        }

        // ------------------------------------------------------------------ move

        private void Move(FatalFightSimFighter f)
        {
            int dx = 0;
            switch (f.State)
            {
                case FatalFightFighterState.Walk:
                    // Walking moves by the current clip's speed along the facing direction, every
                    // frame.
                    dx = f.Facing * f.Timing.SpeedPerFrame;
                    break;
                case FatalFightFighterState.Attack:
                case FatalFightFighterState.Throwing:
                    // Attack and throw clips carry their own travel per clip frame.
                    dx = f.Facing * f.Timing.TravelDelta(f.ClipFrame);
                    break;
                case FatalFightFighterState.Jump:
                    // The frame the jump leaves the ground only sets Airborne; movement starts the
                    // frame after.
                    if (!f.Airborne && f.AirFrame == 0 && f.StateFrame >= f.AirTakeOff)
                        f.Airborne = true;
                    else if (f.Airborne)
                    {
                        f.AirFrame++;
                        // whole micrometres of travel, and exactly the whole travel when the jump lands
                        long total = f.AirTotal;
                        // Each frame takes the difference of truncated cumulative travel, so the
                        // steps add up to exactly AirTravel. Example: travel 100 over 3 frames
                        // moves 33, 33, then 34.
                        dx = (int)((long)f.AirTravel * f.AirFrame / total
                            - (long)f.AirTravel * (f.AirFrame - 1) / total);
                        // A parabola that is zero at takeoff and landing and reaches AirApex at
                        // mid-jump. Example: total 40, frame 20 gives 4 × apex × 400 / 1600 =
                        // apex.
                        f.Y = (int)(4L * f.AirApex * f.AirFrame * (total - f.AirFrame) / (total * total));
                        if (f.AirFrame >= f.AirTotal)
                            Land(f);
                    }
                    break;
                case FatalFightFighterState.HitStun:
                    if (f.Airborne)
                    {
                        // Example: an air hit with VelY 20000 from the ground rises to 30000 and
                        // lands on its seventh frame (15000, 25000, 30000, 30000, 25000, 15000,
                        // 0).
                        f.VelY -= FallGravity;
                        f.Y += f.VelY;
                        dx = f.VelX;
                        if (f.Y <= 0)
                        {
                            f.Y = 0;
                            f.Airborne = false;
                            f.VelX = 0;
                            f.VelY = 0;
                            Emit(f.Index, FatalFightSimEventKind.Landed, f.Move, FatalFightClipEvent.Land);
                            // A falling fighter hits the ground straight into the knockdown clip
                            // at its contact frame.
                            StartKnockdownAtContact(f);
                        }
                    }
                    break;
            }
            if (f.PushbackFrames > 0)
            {
                // Each frame takes an equal share of what remains, so the last frame absorbs the
                // rounding. Example: 100000 over 3 frames moves 33333, 33333, then 33334.
                int step = f.PushbackLeft / f.PushbackFrames;
                f.PushbackLeft -= step;
                f.PushbackFrames--;
                dx += step;
            }
            f.X += dx;
        }

        private void Land(FatalFightSimFighter f)
        {
            f.Y = 0;
            f.Airborne = false;
            Emit(f.Index, FatalFightSimEventKind.Landed, f.Move, FatalFightClipEvent.Land);
            // After an air attack the Landing clip plays; a plain jump keeps the Jump state and
            // Advance returns it to Idle when its clip ends.
            if (f.Move != f.JumpMove)
                SetState(f, FatalFightFighterState.Landing, FatalFightMove.Land);
        }

        // ------------------------------------------------------------------ throws

        // The carry is resolved from the thrower, so the two can never disagree about the
        // clip index, and every tick beyond the source's last entry looks at that last entry.
        private void FollowThrow(FatalFightSimFighter thrower)
        {
            if (thrower.State != FatalFightFighterState.Throwing || thrower.ThrowPartner < 0) return;
            var victim = Fighters[thrower.ThrowPartner];
            if (victim.State != FatalFightFighterState.Thrown) return;
            var tuning = thrower.Tuning;
            if (tuning.ThrowTicks <= 0) return;
            int tick = Math.Min(thrower.ClipFrame / FramesPerTick, tuning.ThrowTicks - 1);
            // The victim offsets are in the thrower's local space, mirrored by the thrower's
            // facing; each victim table needs ThrowTicks entries.
            victim.X = thrower.X + thrower.Facing * tuning.ThrowVictimX[tick];
            victim.Y = tuning.ThrowVictimY[tick];
            // the victim's relative pose: flipped whenever the thrower is the other way round
            victim.Facing = thrower.Facing * tuning.ThrowVictimFacing[tick];
        }

        // ------------------------------------------------------------------ separation

        // Two rules, in order, between wall clamps:
        //  1. width: pushboxes that overlap in height are pushed apart, half each, and a
        //     fighter stopped by a wall passes his remainder on to the other one;
        //  2. spacing: a gap beyond MaxSeparation is closed.
        // Throw pairs skip both rules: the victim is deliberately carried through his
        // thrower's body.
        private bool InThrowPair
        {
            get
            {
                var a = Fighters[0];
                var b = Fighters[1];
                return (a.State == FatalFightFighterState.Throwing
                        && b.State == FatalFightFighterState.Thrown)
                    || (b.State == FatalFightFighterState.Throwing
                        && a.State == FatalFightFighterState.Thrown);
            }
        }

        private void Collide()
        {
            var a = Fighters[0];
            var b = Fighters[1];
            // AtWall is recomputed from scratch on each collision pass by the ClampWall calls.
            a.AtWall = false;
            b.AtWall = false;
            // The first clamps give Push legal positions to start from; the last clamps keep the
            // results of both rules inside the stage.
            ClampWall(a);
            ClampWall(b);
            if (!InThrowPair)
            {
                Push(a, b);
                KeepSeparation(a, b);
            }
            ClampWall(a);
            ClampWall(b);
            int d = b.CentreX - a.CentreX;
            // LastOrder changes only when the centres differ, so exactly coincident fighters keep
            // the previous order as Push's tie-break.
            if (d != 0) LastOrder = d > 0 ? 1 : -1;
        }

        // shifts the fighter so his body is inside the arena; reports his shift and marks
        // whether he is touching either wall
        private int ClampWall(FatalFightSimFighter f)
        {
            int centreX = f.CentreX;
            int min = StageLeft + f.Tuning.PushHalfWidth;
            int max = StageRight - f.Tuning.PushHalfWidth;
            // Example: left wall 0, half width 300000 and centre 200000 give a shift of +100000.
            // The returned shift is signed, positive to the right.
            int clamp = centreX < min ? min - centreX : centreX > max ? max - centreX : 0;
            f.X += clamp;
            // A fighter exactly at a limit also counts as touching the wall, though it was not
            // moved.
            if (clamp != 0 || centreX == min || centreX == max)
                f.AtWall = true;
            return clamp;
        }

        // the push rectangle of a fighter at his current position and state (micrometres)
        public void PushRange(int index, out int x0, out int x1, out int y0, out int y1)
        {
            var f = Fighters[index];
            var t = f.Tuning;
            int centre = f.CentreX;
            x0 = centre - t.PushHalfWidth;
            x1 = centre + t.PushHalfWidth;
            // The vertical range depends on pose: airborne boxes use offsets from the current
            // height, lying and crouching fighters use lower tops.
            if (f.Airborne)
            {
                y0 = f.Y + t.AirBottom;
                y1 = f.Y + t.AirTop;
            }
            else if (f.IsLying)
            {
                y0 = f.Y;
                y1 = f.Y + t.LyingTop;
            }
            else
            {
                y0 = f.Y;
                y1 = f.Y + (f.IsCrouching ? t.CrouchTop : t.StandTop);
            }
        }

        private void Push(FatalFightSimFighter a, FatalFightSimFighter b)
        {
            int ay0, ay1, by0, by1;
            int ax0, ax1, bx0, bx1;
            PushRange(0, out ax0, out ax1, out ay0, out ay1);
            PushRange(1, out bx0, out bx1, out by0, out by1);
            // The vertical ranges must overlap strictly; boxes that only touch do not push.
            if (ay0 >= by1 || by0 >= ay1) return;     // overlap in y is required
            int delta = b.CentreX - a.CentreX;
            int sum = a.Tuning.PushHalfWidth + b.Tuning.PushHalfWidth;
            int width = Math.Abs(delta);
            if (width >= sum) return;                 // no horizontal overlap
            // Centres that coincide exactly use LastOrder, so a fighter is never pushed through
            // the other.
            int dir = delta > 0 ? 1 : delta < 0 ? -1 : LastOrder;
            // Rounding up clears the overlap. Example: sum 600000, width 399999, overlap 200001,
            // so each moves 100001, a total of 200002.
            int shift = (sum - width + 1) / 2;        // enough to clear, never short of clearing
            a.X -= dir * shift;
            b.X += dir * shift;
            // a fighter stopped by the wall passes what he could not move on to the other
            // one, and that one either fits or stops at the other wall
            int clampA = ClampWall(a);
            // Example: if the wall pushes a back by 40000, b moves a further 40000 away from him.
            b.X += clampA;
            int clampB = ClampWall(b);
            if (clampB != 0)
            {
                // If b then reaches the other wall, a absorbs that shift and is clamped once more,
                // which settles positions even in a stage too narrow for both bodies.
                a.X += clampB;
                ClampWall(a);
            }
        }

        private void KeepSeparation(FatalFightSimFighter a, FatalFightSimFighter b)
        {
            // Spacing uses raw X, while Push uses CentreX.
            int gap = b.X - a.X;
            int gap0 = Math.Abs(gap);
            if (gap0 <= MaxSeparation) return;
            int excess = gap0 - MaxSeparation;
            int side = gap >= 0 ? 1 : -1;
            // close the excess, weighted by how far each moved away from the other since the
            // previous frame, equal split when neither did
            int movedA = Math.Max(0, -(a.X - a.PrevX) * side);   // positive = away from the other
            int movedB = Math.Max(0, (b.X - b.PrevX) * side);
            long movedTotal = movedA + movedB;
            // Pulls are rounded up, so the gap ends at or just under MaxSeparation. Example:
            // excess 300000, a moved 100000 away and b 200000, so a is pulled 100000 and b 200000.
            int pullA = movedTotal > 0 ? (int)(((long)excess * movedA + movedTotal - 1) / movedTotal) : (excess + 1) / 2;
            int pullB = movedTotal > 0 ? (int)(((long)excess * movedB + movedTotal - 1) / movedTotal) : (excess + 1) / 2;
            a.X += side * pullA;
            b.X -= side * pullB;
        }

        // a grounded, actionable fighter facing away from the other one turns round
        private bool WantsTurn(FatalFightSimFighter f)
        {
            // Airborne or committed fighters keep their facing until they can act again.
            if (f.Airborne || !f.IsActionable) return false;
            // The side is measured from this fighter's X to the opponent's CentreX; zero means no
            // turn.
            int side = Fighters[1 - f.Index].CentreX - f.X;
            return side != 0 && (side > 0 ? 1 : -1) != f.Facing;
        }

        private void Turn(FatalFightSimFighter f, bool turn)
        {
            if (!turn) return;
            f.Facing = -f.Facing;
            // The Turned event reports the move that was playing when the fighter turned.
            Emit(f.Index, FatalFightSimEventKind.Turned, f.Move, FatalFightClipEvent.Active);
        }

        // ------------------------------------------------------------------ state

        private void Ensure(FatalFightSimFighter f, FatalFightFighterState state, FatalFightMove move)
        {
            // Skipping an unchanged state and move keeps a held action's clip running instead of
            // restarting it and emitting MoveStarted every frame.
            if (f.State != state || f.Move != move)
                SetState(f, state, move);
        }

        private void SetState(FatalFightSimFighter f, FatalFightFighterState state, FatalFightMove move)
        {
            f.State = state;
            f.StateFrame = 0;
            SetMove(f, move);
        }

        private void SetMove(FatalFightSimFighter f, FatalFightMove move)
        {
            f.Move = move;
            f.ClipFrame = 0;
            // MoveFrame lets EmitClipEvents skip this frame, because the tick-0 events are emitted
            // right below.
            f.MoveFrame = Frame;
            // Hit tracking resets with every move, so a cancel needs the new move itself to
            // connect.
            f.AttackConnected = false;
            f.HitCount = 0;
            Emit(f.Index, FatalFightSimEventKind.MoveStarted, move, FatalFightClipEvent.Active);
            EmitTickEvents(f, 0);
        }

        private void ToIdle(FatalFightSimFighter f)
        {
            // Clears airborne, height, stun and any throw link, so Idle can follow any state
            // without leftovers.
            f.Airborne = false;
            f.Y = 0;
            f.StunFrames = 0;
            f.ThrowPartner = -1;
            SetState(f, FatalFightFighterState.Idle, FatalFightMove.Stand);
        }

        // the fall starts at the knockdown clip's contact frame
        private void StartKnockdownAtContact(FatalFightSimFighter f)
        {
            SetState(f, FatalFightFighterState.Knockdown, FatalFightMove.Knockdown);
            int contact = f.Timing.Contact;
            // With no positive contact frame the knockdown clip plays from its start.
            if (contact > 0)
            {
                f.ClipFrame = contact;
                f.StateFrame = contact;
                // The contact tick's events are emitted on top of tick 0's, so the fall's events
                // are not lost by starting mid-clip.
                EmitTickEvents(f, contact / FramesPerTick);
            }
        }

        // ------------------------------------------------------------------ combat outcomes

        // Hit stun for the given reaction. A hit in the air turns the fighter over as an
        // air-hit fall.
        public void StartHitStun(int index, FatalFightMove reaction, int frames)
        {
            var f = Fighters[index];
            if (f.Airborne)
            {
                // The reaction and frame count are not used for an airborne fighter: he is knocked
                // back 20000 per frame against his facing and 20000 up.
                StartAirHit(index, -f.Facing * 20000, 20000);
                return;
            }
            BreakThrow(f);
            SetState(f, FatalFightFighterState.HitStun, reaction);
            // At least one frame of stun, so a zero or negative count still produces the reaction.
            f.StunFrames = Math.Max(1, frames);
        }

        // the block reaction follows the stance the fighter is holding at impact
        public void StartBlockStun(int index, int frames)
        {
            StartBlockStun(index, frames, Fighters[index].IsCrouching);
        }

        // the caller chooses the block height
        public void StartBlockStun(int index, int frames, bool crouch)
        {
            var f = Fighters[index];
            SetState(f, FatalFightFighterState.BlockStun,
                crouch ? FatalFightMove.BlockCrouch : FatalFightMove.BlockStand);
            // At least one frame of stun; this path leaves any throw link in place.
            f.StunFrames = Math.Max(1, frames);
        }

        public void StartAirHit(int index, int velX, int velY)
        {
            var f = Fighters[index];
            BreakThrow(f);
            SetState(f, FatalFightFighterState.HitStun, FatalFightMove.HitAir);
            f.Airborne = true;
            f.VelX = velX;
            f.VelY = velY;
            // No stun count: recovery comes only from landing into a knockdown in Move.
            f.StunFrames = 0;
        }

        public void StartKnockdown(int index)
        {
            var f = Fighters[index];
            if (f.Airborne)
            {
                // Zero vertical velocity: an airborne fighter falls from his current height.
                StartAirHit(index, -f.Facing * 20000, 0);
                return;
            }
            BreakThrow(f);
            SetState(f, FatalFightFighterState.Knockdown, FatalFightMove.Knockdown);
        }

        // a fighter is pushed back over the given frames; the other fighter is left where he is
        public void ApplyPushback(int index, int micrometres, int frames)
        {
            var f = Fighters[index];
            // The push is away from where the fighter faces, and it replaces any pushback still
            // pending.
            f.PushbackLeft = -f.Facing * micrometres;
            f.PushbackFrames = Math.Max(1, frames);
        }

        public void StartThrow(int thrower)
        {
            // StartThrow performs no checks of its own; ResolveThrows calls CanThrow first.
            var t = Fighters[thrower];
            var v = Fighters[1 - thrower];
            SetState(t, FatalFightFighterState.Throwing, FatalFightMove.Throw);
            t.ThrowPartner = v.Index;
            // The victim loses any motion, pushback or stun so the throw tables alone position
            // him.
            v.Airborne = false;
            v.VelX = 0;
            v.VelY = 0;
            v.PushbackLeft = 0;
            v.PushbackFrames = 0;
            v.StunFrames = 0;
            SetState(v, FatalFightFighterState.Thrown, FatalFightMove.Thrown);
            v.ThrowPartner = t.Index;
            Emit(thrower, FatalFightSimEventKind.ThrowStarted, FatalFightMove.Throw, FatalFightClipEvent.Grab);
            // The victim is placed at the first tick's offset immediately, not a frame later.
            FollowThrow(t);
        }

        // the grab reach, measured between the push boxes
        public bool CanThrow(int thrower)
        {
            var t = Fighters[thrower];
            var v = Fighters[1 - thrower];
            // Airborne fighters, invulnerable victims and victims still throw-immune after getting
            // up or stun cannot be thrown.
            if (v.Airborne || t.Airborne || v.IsInvulnerable || v.ThrowImmuneFrames > 0)
                return false;
            switch (v.State)
            {
                case FatalFightFighterState.Idle:
                case FatalFightFighterState.Walk:
                case FatalFightFighterState.Crouch:
                case FatalFightFighterState.Block:
                case FatalFightFighterState.GetUp:
                case FatalFightFighterState.Landing:
                    break;
                default:
                    return false;
            }
            // Distance between the push box edges. Example: centres 700000 apart with half widths
            // 300000 leave a gap of 100000, within ThrowRange; an overlap gives a negative gap,
            // which also passes.
            int gap = Math.Abs(v.CentreX - t.CentreX) - t.Tuning.PushHalfWidth - v.Tuning.PushHalfWidth;
            if (gap > ThrowRange) return false;
            // The rules object can veto a throw that passes every base check.
            return rules == null || rules.AllowThrow(this, thrower);
        }

        /// <summary>
        /// Fighters who are not knocked out take the win or lose pose; a winner of -1 matches
        /// neither index, so both lose.
        /// </summary>
        public void SetResult(int winner)
        {
            for (int i = 0; i < 2; i++)
            {
                var f = Fighters[i];
                if (f.KnockedOut) continue;    // a knocked-out fighter stays down
                f.Airborne = false;
                f.Y = 0;
                f.ThrowPartner = -1;
                SetState(f, i == winner ? FatalFightFighterState.Win : FatalFightFighterState.Lose,
                    i == winner ? FatalFightMove.Win : FatalFightMove.Lose);
            }
        }

        // a hit on either side of a throw frees both fighters
        private void BreakThrow(FatalFightSimFighter f)
        {
            if (f.ThrowPartner < 0) return;
            var other = Fighters[f.ThrowPartner];
            f.ThrowPartner = -1;
            other.ThrowPartner = -1;
            // A victim in mid-throw falls as an air hit from his current height, or drops into a
            // knockdown if already on the ground. If the victim is the one hit, the thrower only
            // loses the link and finishes his own clip.
            if (other.State == FatalFightFighterState.Thrown)
            {
                if (other.Y > 0) StartAirHit(other.Index, 0, 0);
                else StartKnockdownAtContact(other);
            }
        }

        // ------------------------------------------------------------------ boxes

        // the fighter's current hit and hurt boxes, placed in the world
        public int HitBoxes(int index, FatalFightBox[] destination)
        {
            return Boxes(index, destination, true);
        }

        public int HurtBoxes(int index, FatalFightBox[] destination)
        {
            return Boxes(index, destination, false);
        }

        private int Boxes(int index, FatalFightBox[] destination, bool hit)
        {
            var f = Fighters[index];
            var clip = f.Clip;
            // Boxes come from the clip keyframe for the fighter's current tick.
            int key = clip.KeyAt(f.Tick);
            int count = hit ? clip.HitBoxesOfKey(key, destination) : clip.HurtBoxesOfKey(key, destination);
            // Boxes are placed in metres as floats, mirrored by facing, and are never used by the
            // integer simulation.
            float x = FatalFightFighterTuning.Metres(f.X);
            float y = FatalFightFighterTuning.Metres(f.Y);
            for (int i = 0; i < count; i++)
                destination[i] = destination[i].ToWorld(x, y, f.Facing);
            return count;
        }

        // ------------------------------------------------------------------ queries

        public static bool IsAttackMove(FatalFightMove move)
        {
            // Relies on enum order: everything from LightPunch up to but not including Thrown,
            // which still includes Throw.
            return move >= FatalFightMove.LightPunch && move <= FatalFightMove.Thrown
                && move != FatalFightMove.Thrown;
        }

        // xorshift32: no global Random, no platform numeric drift
        public uint NextRandom()
        {
            uint x = Rng;
            // The standard 13, 17, 5 shift triple; each call advances Rng and returns the new
            // state.
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            Rng = x;
            return x;
        }

        // ------------------------------------------------------------------ events

        private void Emit(int fighter, FatalFightSimEventKind kind, FatalFightMove move,
            FatalFightClipEvent clipEvent)
        {
            // Events past MaxEvents in a frame are dropped silently.
            if (EventCount >= MaxEvents) return;
            Events[EventCount].Fighter = fighter;
            Events[EventCount].Kind = kind;
            Events[EventCount].Move = move;
            Events[EventCount].ClipEvent = clipEvent;
            EventCount++;
        }

        // the clip events of the tick reached this frame
        private void EmitClipEvents(FatalFightSimFighter f)
        {
            if (f.MoveFrame == Frame)
                return;    // the tick-0 events were emitted by SetMove this frame
            // Clip events fire only on tick boundaries, every fourth clip frame.
            if (f.ClipFrame % FramesPerTick != 0)
                return;
            var t = f.Timing;
            int tick = f.ClipFrame / FramesPerTick;
            if (t.Loop)
                tick %= Math.Max(1, t.Ticks);
            else if (tick >= t.Ticks)
                return;
            EmitTickEvents(f, tick);
        }

        private void EmitTickEvents(FatalFightSimFighter f, int tick)
        {
            var clip = f.Clip;
            // Scans every event of the clip, so events sharing a tick are emitted in clip order.
            for (int i = 0; i < clip.EventTotal; i++)
            {
                if (clip.EventTickAt(i) == tick)
                    Emit(f.Index, FatalFightSimEventKind.ClipEvent, f.Move, clip.EventIdAt(i));
            }
        }

        // ------------------------------------------------------------------ determinism

        public ulong Hash()
        {
            // The fields are mixed in a fixed order, so the same state always gives the same
            // value; the event buffer and the rules object are not included.
            ulong h = 0xCBF29CE484222325UL;
            h = Mix(h, Frame);
            h = Mix(h, unchecked((int)Rng));
            h = Mix(h, StageLeft);
            h = Mix(h, StageRight);
            h = Mix(h, TimerFrames);
            h = Mix(h, Round);
            h = Mix(h, (int)Phase);
            h = Mix(h, PhaseFrames);
            h = Mix(h, (int)RoundEnd);
            h = Mix(h, RoundWinner);
            h = Mix(h, MatchWinner);
            h = Mix(h, InputLocked ? 1 : 0);
            h = Mix(h, LastOrder);
            h = Fighters[0].Hash(h);
            h = Fighters[1].Hash(h);
            return h;
        }

        public static ulong Mix(ulong h, int value)
        {
            // Folds in the four bytes lowest first, each by xor and then a multiply that wraps
            // modulo 2^64.
            uint u = unchecked((uint)value);
            for (int i = 0; i < 4; i++)
            {
                h ^= u & 0xFFu;
                h *= 1099511628211UL;
                u >>= 8;
            }
            return h;
        }

        public FatalFightSim Clone()
        {
            // The placeholder stage bounds and seed are overwritten straight away by CopyFrom.
            var copy = new FatalFightSim(Fighters[0].Tuning, Fighters[1].Tuning, 0f, 0f, 1);
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(FatalFightSim o)
        {
            Frame = o.Frame;
            Rng = o.Rng;
            StageLeft = o.StageLeft;
            StageRight = o.StageRight;
            TimerFrames = o.TimerFrames;
            Round = o.Round;
            Phase = o.Phase;
            PhaseFrames = o.PhaseFrames;
            RoundEnd = o.RoundEnd;
            RoundWinner = o.RoundWinner;
            MatchWinner = o.MatchWinner;
            InputLocked = o.InputLocked;
            LastOrder = o.LastOrder;
            Fighters[0].CopyFrom(o.Fighters[0]);
            Fighters[1].CopyFrom(o.Fighters[1]);
            // Copies all MaxEvents entries, not only the first EventCount.
            Array.Copy(o.Events, Events, MaxEvents);
            EventCount = o.EventCount;
            // The rules object is shared by both simulations, and assigning it through the
            // property runs Prepare against this copy for a FatalFightSimRules.
            Rules = o.Rules;
        }
    }
}
