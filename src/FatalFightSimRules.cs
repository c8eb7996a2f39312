using System;

namespace InternetCafeIdle
{
    // The round/match lifecycle, hit detection and damage, split out of
    // FatalFightSim so the core simulation stays small. Two fighters.
    public sealed class FatalFightSimRules : IFatalFightSimRules
    {
        public const int WinsNeeded = 2;
        public const int MaxRounds = 5;
        public const int IntroFrames = 90;
        public const int FightCardFrames = 30;
        public const int SettleMaxFrames = 240;
        public const int ResultFrames = 150;
        public const int JuggleLimit = 1;     // air reversals per fighter
        public const int ScalePerHit = 900;   // permille per hit — each hit lands at 90% of the last, to 50%
        public const int ScaleFloor = 500;
        public const int MaxAirStun = 40;     // stun cap for hits dealt from the air
        public const int AirHitVelX = 15000;
        public const int AirHitVelY = 20000;
        public const int JuggleVelX = 12000;  // air reversals: flatter...
        public const int JuggleVelY = 30000;  // ...and higher
        public const int LagHoldFrames = 40;   // the gap before the trailing bar starts draining
        public const int LagDrainPerFrame = 6; // points per frame once it starts

        private const int MaxBoxes = 6;
        private int tableCount;

        // ---- Match and round lifecycle ----------------------------------------

        // Winners are fighter indices; -1 is none or a draw, -2 a match in progress.
        public static void StartMatch(FatalFightSim sim)
        {
            sim.Round = 1;
            sim.MatchWinner = -2;
            sim.Fighters[0].Wins = 0;
            sim.Fighters[1].Wins = 0;
            StartRound(sim);
        }

        public static void BeginFight(FatalFightSim sim)
        {
            sim.Phase = FatalFightRoundPhase.Fight;
            sim.PhaseFrames = 0;
            sim.InputLocked = false;
        }

        private static void StartRound(FatalFightSim sim)
        {
            // Wins are not touched here, so they carry over from round to round. StartMatch clears
            // them.
            sim.ResetRound();
            for (int i = 0; i < 2; i++)
            {
                FatalFightSimFighter f = sim.Fighters[i];
                f.Health = f.MaxHealth;
                f.LagHealth = f.MaxHealth;
                f.LagHold = 0;
            }
            sim.RoundEnd = FatalFightRoundEnd.None;
            sim.RoundWinner = -1;
            sim.Phase = FatalFightRoundPhase.Intro;
            sim.PhaseFrames = 0;
            sim.InputLocked = true;
        }

        /// <summary>
        /// Builds both fighters' tables up front, so later lookups during a step find them cached.
        /// </summary>
        public void Prepare(FatalFightSim sim)
        {
            Table(sim.Fighters[0].Tuning);
            Table(sim.Fighters[1].Tuning);
        }

        // The move table for a tuning, built on first use and kept.
        public FatalFightMoveTable Table(FatalFightFighterTuning tuning)
        {
            // Tables are matched by reference, so two tunings with equal contents each get their
            // own table. The array doubles from 8 when full.
            for (int i = 0; i < tableCount; i++)
                if (ReferenceEquals(tables[i].Tuning, tuning)) return tables[i];
            if (tableCount == tables.Length) Array.Resize(ref tables, tables.Length * 2);
            FatalFightMoveTable table = FatalFightMoveTable.Build(tuning);
            tables[tableCount++] = table;
            return table;
        }

        public bool AllowThrow(FatalFightSim sim, int thrower)
            => sim.Phase == FatalFightRoundPhase.Fight && !sim.InputLocked;

        public void AfterStep(FatalFightSim sim)
        {
            for (int i = 0; i < 2; i++)
            {
                FatalFightSimFighter f = sim.Fighters[i];
                // Cleared before hit detection, so the first hit after leaving hit-stun lands
                // unscaled.
                if (f.State != FatalFightFighterState.HitStun) f.ComboHits = 0;
                if (f.State != FatalFightFighterState.HitStun || !f.Airborne) f.JuggleHits = 0;
                // MoveFrame equal to the current frame means the attack began this step, so its
                // InvulFrames are applied once. They only ever raise the count.
                if (f.State == FatalFightFighterState.Attack && f.MoveFrame == sim.Frame)
                {
                    FatalFightMoveData data = Table(f.Tuning)[f.Move];
                    if (data != null && data.InvulFrames > f.ExtraInvulFrames) f.ExtraInvulFrames = data.InvulFrames;
                }
            }
            // Runs before detection, so the thrown fighter's position is current when boxes are
            // tested.
            ThrowOffsets(sim);

            if (sim.Phase == FatalFightRoundPhase.Fight)
            {
                // Both fighters are detected before either hit is applied. Applying first would
                // put the victim into stun and cancel its own attack, so a trade could not happen.
                bool hitP1 = Detect(sim, 0, out Strike h0);
                bool hitP2 = Detect(sim, 1, out Strike h1);
                if (hitP1) Connect(sim, h0);
                if (hitP2) Connect(sim, h1);
                if (hitP1) Apply(sim, h0);
                if (hitP2) Apply(sim, h1);
                // Runs after both applies, so the pushes from a trade are summed before the slides
                // are set.
                FlushPush(sim);
                ThrowDamage(sim);
            }
            for (int i = 0; i < 2; i++) UpdateLag(sim.Fighters[i]);

            // Runs last, so a knockout dealt this step ends the round in the same step.
            RoundFlow(sim);
        }

        // Whether a strike may land on this fighter at all.
        public static bool CanBeHit(FatalFightSimFighter v)
        {
            if (v.IsInvulnerable) return false;
            switch (v.State)
            {
                case FatalFightFighterState.Knockdown: case FatalFightFighterState.Thrown:
                case FatalFightFighterState.Win: case FatalFightFighterState.Lose:
                    return false;
                case FatalFightFighterState.HitStun:
                    // An airborne fighter in hit-stun can take further hits only while JuggleHits
                    // is under JuggleLimit, which allows one at a limit of 1.
                    return !v.Airborne || v.JuggleHits < JuggleLimit;
            }
            return true;
        }

        // ---- Hit detection and damage -----------------------------------------

        private bool Detect(FatalFightSim sim, int ai, out Strike s)
        {
            s = new Strike();
            FatalFightSimFighter attacker = sim.Fighters[ai];
            FatalFightSimFighter victim = sim.Fighters[1 - ai];
            // Throws never strike through boxes; their damage comes from ThrowDamage.
            if (attacker.Move == FatalFightMove.Throw || !attacker.IsHitActive) return false;
            if (attacker.State != FatalFightFighterState.Attack && attacker.State != FatalFightFighterState.Jump)
                return false;
            FatalFightMoveTiming timing = attacker.Timing;

            int window = -1;
            for (int w = 0; w < timing.WindowCount; w++)
                if (attacker.ClipFrame >= timing.WindowStart[w] && attacker.ClipFrame < timing.WindowEnd[w])
                    window = w;
            // A window has been struck once `attacker.HitCount` is past its index.
            if (window < 0 || attacker.HitCount > window) return false;
            if (!CanBeHit(victim)) return false;

            FatalFightMoveData data = Table(attacker.Tuning)[attacker.Move];
            if (data == null) return false;

            // Each box is four ints: x0, y0, x1, y1. Hurtboxes are built only when there are
            // hitboxes, and by then the shared boxes scratch has already been copied into hit.
            int nh = WorldBoxes(attacker, true, hit), nu = nh > 0 ? WorldBoxes(victim, false, hurt) : 0;
            bool overlap = false;
            // The comparisons are strict, so boxes that only share an edge do not overlap.
            for (int a = 0; a < nh && !overlap; a++)
                for (int u = 0; u < nu; u++)
                    if (hit[a * 4] < hurt[u * 4 + 2] && hurt[u * 4] < hit[a * 4 + 2]
                        && hit[a * 4 + 1] < hurt[u * 4 + 3] && hurt[u * 4 + 1] < hit[a * 4 + 3]) { overlap = true; break; }
            if (!overlap) return false;

            s.Attacker = ai;
            // Strictly horizontal; on a dead x tie the direction follows facing.
            s.Dir = victim.CentreX > attacker.CentreX ? 1
                  : victim.CentreX < attacker.CentreX ? -1 : attacker.Facing;
            s.GuardSide = attacker.CentreX > victim.CentreX ? 1
                        : attacker.CentreX < victim.CentreX ? -1 : victim.Facing;
            s.Data = data;
            s.Window = window;
            s.Last = window == timing.WindowCount - 1;
            s.Air = attacker.Airborne;
            // What the attacker has left to recover: the rest of the jump plus the
            // landing when airborne, the rest of the clip otherwise.
            s.Remaining = attacker.Airborne
                ? Math.Max(0, attacker.AirTotal - attacker.AirFrame) + attacker.Tuning.Timings[FatalFightMove.Land].Frames
                : Math.Max(0, timing.Frames - attacker.ClipFrame);
            return true;
        }

        // The current key's boxes in world coordinates, mirrored by facing.
        private int WorldBoxes(FatalFightSimFighter f, bool hitBoxes, int[] dst)
        {
            FatalFightClip c = f.Clip;
            int key = c.KeyAt(f.Tick);
            int n = hitBoxes ? c.HitBoxesOfKey(key, boxes) : c.HurtBoxesOfKey(key, boxes);
            for (int i = 0; i < n; i++)
            {
                FatalFightBox b = boxes[i];
                int x0 = FatalFightFighterTuning.Um(b.X0), x1 = FatalFightFighterTuning.Um(b.X1);
                // Facing left negates and swaps the edges so x0 stays below x1. A converted box
                // from 10 to 50 at X 1000 becomes 950 to 990.
                dst[i * 4] = f.Facing < 0 ? f.X - x1 : f.X + x0;
                dst[i * 4 + 2] = f.Facing < 0 ? f.X - x0 : f.X + x1;
                dst[i * 4 + 1] = f.Y + FatalFightFighterTuning.Um(b.Y0);
                dst[i * 4 + 3] = f.Y + FatalFightFighterTuning.Um(b.Y1);
            }
            return n;
        }

        // Records the hit before damage is applied.
        private static void Connect(FatalFightSim sim, Strike s)
        {
            FatalFightSimFighter attacker = sim.Fighters[s.Attacker];
            attacker.AttackConnected = true;
            // Detect's window test uses this as the count of windows already struck.
            attacker.HitCount = s.Window + 1;
        }

        private void Apply(FatalFightSim sim, Strike s)
        {
            FatalFightSimFighter a = sim.Fighters[s.Attacker];
            FatalFightSimFighter v = sim.Fighters[1 - s.Attacker];
            FatalFightMoveData d = s.Data;
            int dir = s.Dir;
            // A victim already airborne in hit-stun cannot block; such a hit counts as a juggle.
            bool reversal = v.State == FatalFightFighterState.HitStun && v.Airborne;
            HitStop(sim, d);
            if (!reversal && Guards(v, s.GuardSide, d.Level, out bool crouching))
            {
                // Chip damage is not scaled by ComboHits and does not add to it. A ChipDivisor of
                // 0 or less means no chip. Example: 80 damage at divisor 4 chips 20.
                Damage(v, d.ChipDivisor > 0 ? d.Damage / d.ChipDivisor : 0);
                if (v.Health == 0)
                {
                    // A blocked hit that KO'd stops the match rather than dragging a
                    // zero-health fighter around "blockstun" forever.
                    v.KnockedOut = true;
                    sim.StartKnockdown(v.Index);
                    Push(sim, v, a, dir, d.HitPushback, d.PushbackFrames);
                    return;
                }
                // dir points from attacker to victim, so -dir turns the victim to face the
                // attacker.
                v.Facing = -dir;
                sim.StartBlockStun(v.Index, Stun(s, d.BlockAdvantage), crouching);
                Push(sim, v, a, dir, d.BlockPushback, d.PushbackFrames);
            }
            else
            {
                // CheatFinishOnHit deals all remaining health, but Damage still ignores it under
                // CheatNoDamage.
                Damage(v, v.CheatFinishOnHit ? v.Health : Scaled(d.Damage, v.ComboHits));
                // Counted after the damage, so the first hit of a combo scales by zero previous
                // hits.
                v.ComboHits++;
                bool ko = v.Health == 0;
                if (ko) v.KnockedOut = true;
                // The last window of a launcher sends the victim flying.
                bool finisher = s.Last && d.Knockdown == FatalFightKnockdownKind.Launch;
                if (reversal)
                {
                    v.JuggleHits++;
                    sim.StartAirHit(v.Index, dir * (finisher ? d.LaunchVelX : JuggleVelX), finisher ? d.LaunchVelY : JuggleVelY);
                    return;
                }
                if (v.Airborne)
                {
                    // A hit on a fighter that is airborne but not in hit-stun starts a fresh
                    // juggle count.
                    v.JuggleHits = 0;
                    sim.StartAirHit(v.Index, dir * (finisher ? d.LaunchVelX : AirHitVelX), finisher ? d.LaunchVelY : AirHitVelY);
                    return;
                }
                if (finisher)
                {
                    v.JuggleHits = 0;
                    sim.StartAirHit(v.Index, dir * d.LaunchVelX, d.LaunchVelY);
                    return;
                }
                // Any knockout reaching here is on the ground; airborne victims have already
                // returned above, KO or not.
                if (ko || (s.Last && d.Knockdown == FatalFightKnockdownKind.Ground))
                {
                    v.Facing = -dir;
                    sim.StartKnockdown(v.Index);
                    Push(sim, v, a, dir, d.HitPushback, d.PushbackFrames);
                    return;
                }
                v.Facing = -dir;
                // A crouching victim takes the crouching reaction; a low hit on a
                // standing victim has a reaction of its own.
                FatalFightMove reaction = v.IsCrouching
                    ? FatalFightMove.HitCrouch
                    : (d.Level == FatalFightAttackLevel.Low ? FatalFightMove.HitLow : FatalFightMove.HitHigh);
                sim.StartHitStun(v.Index, reaction, Stun(s, d.HitAdvantage));
                Push(sim, v, a, dir, d.HitPushback, d.PushbackFrames);
            }
        }

        // Both fighters' clocks are held for the move's hit-stop when a hit registers;
        // the strongest hit-stop strength seen so far is kept.
        private static void HitStop(FatalFightSim sim, FatalFightMoveData d)
        {
            for (int i = 0; i < 2; i++)
            {
                FatalFightSimFighter f = sim.Fighters[i];
                f.HitStop = Math.Max(f.HitStop, d.HitStop);
                if (d.HitStop > 0 && (int)d.Strength > (int)f.HitStopStrength) f.HitStopStrength = d.Strength;
            }
        }

        private static int Stun(Strike s, int advantage)
        {
            // Stun is at least one frame. Example: 12 frames left to recover and an advantage of
            // -4 give 8. A hit from the air is capped at 40.
            int stun = Math.Max(1, s.Remaining + advantage);
            return s.Air ? Math.Min(stun, MaxAirStun) : stun;
        }

        private static bool Guards(FatalFightSimFighter v, int side, FatalFightAttackLevel level, out bool crouch)
        {
            crouch = false;
            // Airborne fighters never block. BlockStun is not actionable but may still guard.
            if (v.Airborne || (!v.IsActionable && v.State != FatalFightFighterState.BlockStun)) return false;
            // Blocking means holding away from the attacker (and not towards them)
            // on the previous frame; holding down as well makes it a crouching block.
            int guard = side > 0 ? FatalFightInput.Left : FatalFightInput.Right;
            int away = side > 0 ? FatalFightInput.Right : FatalFightInput.Left;
            int held = v.PrevBits;
            // Holding both left and right guards neither way.
            if ((held & guard) == 0 || (held & away) != 0) return false;
            crouch = (held & FatalFightInput.Down) != 0;
            switch (level)
            {
                case FatalFightAttackLevel.Low: return crouch;
                case FatalFightAttackLevel.Mid: return true;
                default: return !crouch;  // overheads: standing only
            }
        }

        // ---- Pushback and lag --------------------------------------------------

        private void Push(FatalFightSim sim, FatalFightSimFighter v, FatalFightSimFighter a, int dir, int amount, int frames)
        {
            if (amount <= 0) return;
            // How far the victim's centre can still move before its push box meets the stage edge,
            // clamped to the range 0 to amount.
            int room = dir > 0
                ? sim.StageRight - v.Tuning.PushHalfWidth - v.CentreX
                : v.CentreX - (sim.StageLeft + v.Tuning.PushHalfWidth);
            room = Math.Max(0, Math.Min(room, amount));
            AddPush(v.Index, dir * room, room > 0 ? Math.Max(1, frames) : 0);
            // Example: amount 3000 with 1000 of room moves the victim 1000 and the attacker 2000
            // the other way.
            if (amount > room) AddPush(a.Index, -dir * (amount - room), Math.Max(1, frames));                 // screen stop: the attacker takes what the victim could not
        }

        private void AddPush(int index, int micrometres, int frames)
        {
            pushSum[index] += micrometres;
            // Distances add across the frame's hits; the longest duration wins.
            pushFrames[index] = Math.Max(pushFrames[index], frames);
            pushSet[index] = true;
        }

        // Restate each pushed fighter's pushback slide from the frame's accumulated
        // pushes; fighters nothing pushed this frame keep their slide.
        private void FlushPush(FatalFightSim sim)
        {
            for (int i = 0; i < 2; i++)
            {
                if (pushSet[i])
                {
                    FatalFightSimFighter f = sim.Fighters[i];
                    f.PushbackLeft = pushSum[i];
                    // Pushes that cancel to zero leave no slide.
                    f.PushbackFrames = pushSum[i] != 0 ? pushFrames[i] : 0;
                }
                pushSum[i] = 0;
                pushFrames[i] = 0;
                pushSet[i] = false;
            }
        }

        // Hits in a row do less: each one 90% of the last, floored at 50%.
        // Pure in the previous hit count.
        public static int Scaled(int damage, int previousHits)
        {
            // Example: the multiplier runs 1000, 900, 810, 729, 656, 590, 531. From seven previous
            // hits on, 477 floors to 500. 100 damage after three hits deals 72.
            int permille = 1000;
            for (int i = 0; i < previousHits && permille > ScaleFloor; i++)
                permille = Math.Max(ScaleFloor, permille * ScalePerHit / 1000);
            // Any positive damage deals at least 1 point; zero or negative deals none.
            return damage > 0 ? Math.Max(1, damage * permille / 1000) : 0;
        }

        private static void Damage(FatalFightSimFighter v, int amount)
        {
            if (amount <= 0 || v.CheatNoDamage) return;
            // Health stays within 0 to MaxHealth, and each hit restarts the hold on the trailing
            // bar.
            v.Health = Math.Max(0, Math.Min(v.MaxHealth, v.Health - amount));
            v.LagHold = LagHoldFrames;
        }

        // The trailing bar: held for a while after damage, then drains down.
        private static void UpdateLag(FatalFightSimFighter f)
        {
            // Healing lifts the trailing bar at once. Example: a 300-point drop holds for 40
            // frames, then drains over 50.
            if (f.LagHealth < f.Health) f.LagHealth = f.Health;
            if (f.LagHold > 0) { f.LagHold--; return; }
            if (f.LagHealth > f.Health) f.LagHealth = Math.Max(f.Health, f.LagHealth - LagDrainPerFrame);
        }

        // Throw damage lands on the Contact event of the thrown fighter's clip.
        private void ThrowDamage(FatalFightSim sim)
        {
            for (int i = 0; i < sim.EventCount; i++)
            {
                FatalFightSimEvent evt = sim.Events[i];
                if (evt.Kind != FatalFightSimEventKind.ClipEvent || evt.ClipEvent != FatalFightClipEvent.Contact || evt.Move != FatalFightMove.Thrown) continue;
                FatalFightSimFighter instigator = sim.Fighters[evt.Fighter];                      // the fighter being thrown
                if (instigator.State != FatalFightFighterState.Thrown) continue;                  // the throw no longer holds
                FatalFightSimFighter v = sim.Fighters[1 - instigator.Index];
                // The variable named instigator is the thrown fighter, and the damage comes from
                // the thrower's table.
                Damage(instigator, instigator.CheatFinishOnHit ? instigator.Health : Table(v.Tuning).ThrowDamage);
                if (instigator.Health == 0) instigator.KnockedOut = true;
            }
        }

        // The thrower's clip drags the thrown fighter along with it, keyed off the
        // thrower's own state.
        private static void ThrowOffsets(FatalFightSim sim)
        {
            for (int a = 0; a < 2; a++)
            {
                FatalFightSimFighter thrower = sim.Fighters[a];
                if (thrower.State != FatalFightFighterState.Throwing || thrower.ThrowPartner < 0) continue;
                FatalFightSimFighter v = sim.Fighters[thrower.ThrowPartner];
                if (v.State != FatalFightFighterState.Thrown || thrower.Tuning.ThrowTicks <= 0) continue;
                // Converts quarter frames to a tick, held on the last throw tick. The offset is
                // added every step, so each entry moves the thrown fighter that far per step.
                int k = Math.Min(thrower.ClipFrame / 4, thrower.Tuning.ThrowTicks - 1);
                v.X += thrower.Facing * FatalFightMoveOverrides.ThrowOffset(thrower.Tuning.Id, v.Tuning.Id, k);
            }
        }

        // ---- Round phase machine -------------------------------------------------

        private static void RoundFlow(FatalFightSim sim)
        {
            FatalFightSimFighter p1 = sim.Fighters[0];
            FatalFightSimFighter p2 = sim.Fighters[1];
            // Counted before the switch, so a phase that resets it to 0 reads 1 on its next step.
            sim.PhaseFrames++;

            switch (sim.Phase)
            {
                case FatalFightRoundPhase.Intro:
                    if (sim.PhaseFrames >= IntroFrames) BeginFight(sim);
                    break;

                case FatalFightRoundPhase.Fight:
                    if (p1.Health <= 0 || p2.Health <= 0)
                    {
                        // Both down is a draw; otherwise the fighter still standing wins.
                        EndRound(sim, FatalFightRoundEnd.KnockOut, p1.Health <= 0 && p2.Health <= 0 ? -1 : (p1.Health <= 0 ? 1 : 0));
                        break;
                    }
                    // The timer never goes below 0. TimeOver fires on the step it reaches 0, and
                    // the phase then leaves Fight.
                    if (sim.TimerFrames > 0) sim.TimerFrames--;
                    if (sim.TimerFrames == 0)
                    {
                        // Proportional comparison without dividing.
                        long lhs = (long)p1.Health * p2.MaxHealth;
                        long rhs = (long)p2.Health * p1.MaxHealth;
                        EndRound(sim, FatalFightRoundEnd.TimeOver, lhs > rhs ? 0 : (rhs > lhs ? 1 : -1));
                    }
                    break;

                case FatalFightRoundPhase.RoundEnd:
                    // The frame cap ends the wait if a fighter never settles.
                    if ((Settled(p1) && Settled(p2)) || sim.PhaseFrames >= SettleMaxFrames)
                    {
                        sim.SetResult(sim.RoundWinner);
                        sim.Phase = FatalFightRoundPhase.Result;
                        sim.PhaseFrames = 0;
                    }
                    break;

                case FatalFightRoundPhase.Result:
                    if (sim.PhaseFrames >= ResultFrames) Decide(sim);
                    break;

                case FatalFightRoundPhase.MatchOver:
                    // Nothing here leaves MatchOver, and input is locked on every step in it.
                    sim.InputLocked = true;
                    break;
            }
        }

        // A fighter has settled once knocked out, or grounded and free to act again.
        private static bool Settled(FatalFightSimFighter f)
            => f.KnockedOut || (!f.Airborne && f.IsActionable && f.ThrowPartner < 0);

        private static void EndRound(FatalFightSim sim, FatalFightRoundEnd end, int winner)
        {
            sim.RoundEnd = end;
            sim.RoundWinner = winner;
            if (winner >= 0) sim.Fighters[winner].Wins++;
            sim.Phase = FatalFightRoundPhase.RoundEnd;
            sim.PhaseFrames = 0;
            sim.InputLocked = true;
        }

        private static void Decide(FatalFightSim sim)
        {
            int w0 = sim.Fighters[0].Wins, w1 = sim.Fighters[1].Wins;
            // Reaching MaxRounds ends the match even if nobody has WinsNeeded; equal wins then
            // give -1.
            if (w0 >= WinsNeeded || w1 >= WinsNeeded || sim.Round >= MaxRounds)
            {
                sim.MatchWinner = w0 > w1 ? 0 : (w1 > w0 ? 1 : -1);
                sim.Phase = FatalFightRoundPhase.MatchOver;
                sim.PhaseFrames = 0;
                sim.InputLocked = true;
                return;
            }
            sim.Round++;
            StartRound(sim);
        }

        // Scratch buffers, allocated once so detection does not allocate per frame.
        private FatalFightMoveTable[] tables = new FatalFightMoveTable[8];
        private readonly FatalFightBox[] boxes = new FatalFightBox[MaxBoxes];
        private readonly int[] hit = new int[MaxBoxes * 4], hurt = new int[MaxBoxes * 4];

        // Pushback gathered by the frame's hits, one entry per fighter.
        private readonly int[] pushSum = new int[2];
        private readonly int[] pushFrames = new int[2];
        private readonly bool[] pushSet = new bool[2];

        private struct Strike { public int Attacker, Dir, GuardSide, Window, Remaining; public bool Last, Air; public FatalFightMoveData Data; }
    }
}
