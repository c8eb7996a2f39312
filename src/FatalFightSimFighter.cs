using System;

namespace InternetCafeIdle
{
    // The per-fighter half of the fighting-game simulation. It is a class rather
    // than a struct, and the whole-fight snapshot copies it through CopyFrom.
    public sealed class FatalFightSimFighter
    {
        /// <summary>
        /// Fixed at construction; CopyFrom and Hash leave it out, so a fighter copied from a
        /// snapshot keeps its own slot.
        /// </summary>
        public readonly int Index;
        public FatalFightFighterTuning Tuning;

        // Position: centre of the feet on the ground plane, 0.001-unit steps.
        public int X;
        public int Y;
        /// <summary>
        /// CentreX and the throw drag multiply by this sign; box mirroring in the rules tests it.
        /// </summary>
        public int Facing = 1; // +1 right, -1 left.
        public int PrevX;

        public FatalFightFighterState State;
        public FatalFightMove Move;
        // Clip progress in quarter frames. Tick is this divided by 4.
        public int ClipFrame;
        public int StateFrame;
        public int MoveFrame;    // sim tick the current move began on
        public int StunFrames;   // hit/block stun remaining, in sim ticks

        public bool Airborne;
        public FatalFightMove JumpMove;
        public int AirTakeOff;   // how the jump started
        public int AirFrame;     // ticks into the current jump trajectory
        public int AirTotal;     // the trajectory's length, in ticks
        public int AirApex;      // the top of the trajectory
        public int AirTravel;    // planar distance for the whole trajectory, micrometres
        public bool AirAttackUsed;

        public int VelX;         // hit momentum
        public int VelY;
        public int PushbackLeft;
        public int PushbackFrames;

        public int Health = 1000;
        public int MaxHealth = 1000;
        public bool AttackConnected;
        public int HitCount;
        public int ExtraInvulFrames;
        public int Wins;
        public int ComboHits;   // hits taken in the current hit-stun; scales damage down
        public int JuggleHits;  // hits taken while airborne in hit-stun
        public int LagHealth = 1000; // the trailing bar that drains down to Health
        public int LagHold;     // ticks until it starts
        public bool KnockedOut;
        public bool CheatNoDamage;      // fighter cheat: this fighter takes no damage
        public bool CheatFinishOnHit;   // fighter cheat: any hit knocks this fighter out
        public int ThrowImmuneFrames;
        public int HitStop;                 // sim frames this fighter's clock is held after a
                                            // strike connected.
        public FatalFightHitStrength HitStopStrength;

        public int ThrowPartner = -1; // index of the fighter being thrown
        public bool AtWall;
        public int PrevBits;         // held input on the previous frame
        public int Buffered;         // input bits waiting to be consumed
        public int BufferFrames;
        public int BufferPressFrame; // sim tick the buffered press landed — motions look
                                     // along the same timeline the history stores

        // What this fighter did on each recent sim frame, in FatalFightMotion's
        // packing. Indexed by frame and masked, so reading the past is O(1) and
        // cloning it is one fixed-size copy rather than walking an ever-growing list.
        public readonly byte[] History = new byte[FatalFightMotion.HistoryLength];

        public FatalFightSimFighter(int index, FatalFightFighterTuning tuning)
        {
            Index = index;
            Tuning = tuning;
            MaxHealth = tuning.MaxHealth;
            Health = MaxHealth;
            LagHealth = MaxHealth;
        }

        public FatalFightMoveTiming Timing => Tuning.Timings[Move];
        public FatalFightClip Clip => Tuning.Def.Clip(Move);

        // The clip's playback tick: looping clips wrap, others hold on their last tick.
        public int Tick
        {
            get
            {
                FatalFightMoveTiming t = Timing;
                int tick = ClipFrame / 4;
                // Checked before the modulo, because a timing with no ticks would otherwise divide
                // by zero. Example: ClipFrame 37 is tick 9; with 6 ticks a looping clip plays tick
                // 3 and a held one plays tick 5.
                if (t.Ticks <= 0) return 0;
                return t.Loop ? tick % t.Ticks : Math.Min(tick, t.Ticks - 1);
            }
        }

        // Centre of the sprite on the plane — the pushbox is built around this. The
        // body offset keeps the feet planted while the frame leans; it flips with
        // facing like everything else. Thrown fighters use their position as is.
        public int CentreX => State == FatalFightFighterState.Thrown
            ? X
            : X + Facing * (Tuning.PushOffset + Timing.BodyOffsetAt(Tick));

        /// <summary>
        /// Read from the move alone, not the state. The rules use it to pick the crouching hit
        /// reaction.
        /// </summary>
        public bool IsCrouching
        {
            get
            {
                switch (Move)
                {
                    case FatalFightMove.CrouchDown:
                    case FatalFightMove.Crouch:
                    case FatalFightMove.BlockCrouch:
                    case FatalFightMove.CrouchLightPunch:
                    case FatalFightMove.CrouchHeavyPunch:
                    case FatalFightMove.CrouchLightKick:
                    case FatalFightMove.CrouchHeavyKick:
                    case FatalFightMove.HitCrouch:
                    case FatalFightMove.BlockHitCrouch:
                        return true;
                    default: return false;
                }
            }
        }

        public bool IsLying
        {
            get
            {
                FatalFightMoveTiming t = Timing;
                switch (State)
                {
                    case FatalFightFighterState.Knockdown:
                        // Lying down from the frame the body meets the ground.
                        return t.Contact < 0 || ClipFrame >= t.Contact;
                    case FatalFightFighterState.GetUp:
                        // A negative InvulEnd keeps the whole get-up lying. Otherwise InvulEnd is
                        // compared with ClipFrame directly, so it is in the same quarter-frame
                        // units.
                        return t.InvulEnd < 0 || ClipFrame < t.InvulEnd;
                    case FatalFightFighterState.Thrown:
                        return true;
                    default: return false;
                }
            }
        }

        // Derived from state, move and frame, like IsCrouching and IsLying. The only
        // imperative part is ExtraInvulFrames, which an attack's own InvulFrames writes.
        public bool IsInvulnerable =>
            ExtraInvulFrames > 0 || State == FatalFightFighterState.Thrown
            || (State == FatalFightFighterState.GetUp && (Timing.InvulEnd < 0 || ClipFrame < Timing.InvulEnd))
            || (State == FatalFightFighterState.Knockdown && Timing.InInvulWindow(ClipFrame));

        /// <summary>
        /// Block counts as actionable but BlockStun does not, so the guard test admits BlockStun
        /// separately to keep blocking through a string.
        /// </summary>
        public bool IsActionable =>
            State == FatalFightFighterState.Idle || State == FatalFightFighterState.Walk
            || State == FatalFightFighterState.Crouch || State == FatalFightFighterState.Block;

        /// <summary>
        /// This covers only the clip's active frames. A hit still needs an unstruck hit window and
        /// a box overlap.
        /// </summary>
        public bool IsHitActive =>
            FatalFightSim.IsAttackMove(Move) && Timing.IsActiveFrame(ClipFrame);

        // Everything Step mutates, by value — the sim snapshots a whole fight every
        // predicted frame, so this sits on the per-frame path. No allocation.
        public void CopyFrom(FatalFightSimFighter o)
        {
            // Index and the History array itself are never replaced. Only their contents are
            // copied, so the copy keeps its own index.
            Tuning = o.Tuning;
            X = o.X; Y = o.Y; Facing = o.Facing; PrevX = o.PrevX;
            State = o.State; Move = o.Move;
            ClipFrame = o.ClipFrame;
            StateFrame = o.StateFrame; MoveFrame = o.MoveFrame; StunFrames = o.StunFrames;
            Airborne = o.Airborne; JumpMove = o.JumpMove; AirTakeOff = o.AirTakeOff;
            AirFrame = o.AirFrame; AirTotal = o.AirTotal; AirApex = o.AirApex;
            AirTravel = o.AirTravel; AirAttackUsed = o.AirAttackUsed;
            VelX = o.VelX; VelY = o.VelY;
            PushbackLeft = o.PushbackLeft; PushbackFrames = o.PushbackFrames;
            Health = o.Health; MaxHealth = o.MaxHealth;
            AttackConnected = o.AttackConnected; HitCount = o.HitCount; ExtraInvulFrames = o.ExtraInvulFrames;
            Wins = o.Wins; ComboHits = o.ComboHits; JuggleHits = o.JuggleHits;
            LagHealth = o.LagHealth; LagHold = o.LagHold;
            KnockedOut = o.KnockedOut;
            ThrowImmuneFrames = o.ThrowImmuneFrames; HitStop = o.HitStop; HitStopStrength = o.HitStopStrength; ThrowPartner = o.ThrowPartner;
            AtWall = o.AtWall;
            PrevBits = o.PrevBits; Buffered = o.Buffered; BufferFrames = o.BufferFrames; BufferPressFrame = o.BufferPressFrame;
            // Both arrays are HistoryLength long, fixed by their readonly initialisers, so the
            // lengths always match.
            Array.Copy(o.History, History, History.Length);
        }

        /// <summary>
        /// Mixes the same fields CopyFrom copies, in a fixed order. A field added to one belongs in
        /// the other, or two diverged states could hash alike.
        /// </summary>
        public ulong Hash(ulong h)
        {
            // The tuning enters the hash by its Id characters, not by its contents.
            string s = Tuning.Id;
            for (int c = 0; c < s.Length; c++) h = FatalFightSim.Mix(h, s[c]);
            h = FatalFightSim.Mix(h, X); h = FatalFightSim.Mix(h, Y); h = FatalFightSim.Mix(h, Facing); h = FatalFightSim.Mix(h, PrevX);
            h = FatalFightSim.Mix(h, (int)State); h = FatalFightSim.Mix(h, (int)Move);
            h = FatalFightSim.Mix(h, ClipFrame); h = FatalFightSim.Mix(h, StateFrame); h = FatalFightSim.Mix(h, MoveFrame); h = FatalFightSim.Mix(h, StunFrames);
            h = FatalFightSim.Mix(h, Airborne ? 1 : 0); h = FatalFightSim.Mix(h, (int)JumpMove); h = FatalFightSim.Mix(h, AirTakeOff);
            h = FatalFightSim.Mix(h, AirFrame); h = FatalFightSim.Mix(h, AirTotal); h = FatalFightSim.Mix(h, AirApex); h = FatalFightSim.Mix(h, AirTravel);
            h = FatalFightSim.Mix(h, AirAttackUsed ? 1 : 0);
            h = FatalFightSim.Mix(h, VelX); h = FatalFightSim.Mix(h, VelY);
            h = FatalFightSim.Mix(h, PushbackLeft); h = FatalFightSim.Mix(h, PushbackFrames);
            h = FatalFightSim.Mix(h, Health); h = FatalFightSim.Mix(h, MaxHealth);
            h = FatalFightSim.Mix(h, AttackConnected ? 1 : 0); h = FatalFightSim.Mix(h, HitCount); h = FatalFightSim.Mix(h, ExtraInvulFrames);
            h = FatalFightSim.Mix(h, Wins); h = FatalFightSim.Mix(h, ComboHits); h = FatalFightSim.Mix(h, JuggleHits);
            h = FatalFightSim.Mix(h, LagHealth); h = FatalFightSim.Mix(h, LagHold);
            h = FatalFightSim.Mix(h, KnockedOut ? 1 : 0);
            h = FatalFightSim.Mix(h, ThrowImmuneFrames); h = FatalFightSim.Mix(h, HitStop); h = FatalFightSim.Mix(h, (int)HitStopStrength); h = FatalFightSim.Mix(h, ThrowPartner);
            h = FatalFightSim.Mix(h, AtWall ? 1 : 0);
            h = FatalFightSim.Mix(h, PrevBits); h = FatalFightSim.Mix(h, Buffered); h = FatalFightSim.Mix(h, BufferFrames); h = FatalFightSim.Mix(h, BufferPressFrame);
            // All 64 slots are mixed, stale ones included, so the whole array must match. CopyFrom
            // copies all of it.
            for (int i = 0; i < History.Length; i++) h = FatalFightSim.Mix(h, History[i]);
            return h;
        }
    }
}
