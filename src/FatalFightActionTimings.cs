/*
 * Turns a fighter's authored clips and tuning into per-move timing in sim frames, and holds the
 * CPU opponent's snapshot and difficulty settings. Build visits each of the 38 move indices once.
 * For each move it converts clip event ticks to frames by multiplying by FramesPerTick, pairs
 * attack windows, and derives cancel and invulnerability spans, cumulative travel and per-tick
 * body offsets. The finished table is then read through the move indexer. FatalFightCpuSeen copies
 * an opponent's visible state on one frame and can fold it into a running hash.
 * FatalFightCpuSettings offers fixed per-level presets and a three-stage ladder for each level,
 * whose middle stages are blends.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Table of FatalFightMoveTiming, one per move, filled only by Build; outside code reads it
    /// through the indexer.
    /// </summary>
    public sealed class FatalFightActionTimings
    {
        /// <summary>Frames per authored clip tick; the same ratio the
        /// driver plays at, so a stored clip frame is simply the tick times
        /// this.</summary>
        public const int FramesPerTick = 4;

        /// <summary>The cancel window stays open this many ticks past the
        /// Recover event, capped at the end of the clip.</summary>
        public const int CancelGraceTicks = 2;

        /// <summary>
        /// Casts the move to its enum value and uses it as the array slot, so a move whose value
        /// falls outside 0..37 throws IndexOutOfRangeException.
        /// </summary>
        public FatalFightMoveTiming this[FatalFightMove move]
        {
            get { return moves[(int)move]; }
        }

        internal static FatalFightActionTimings Build(
            FatalFightFighterDef def, FatalFightFighterTuning tuning)
        {
            var timings = new FatalFightActionTimings();
            // Slot i is filled with the timing for move value i, which is the layout the indexer
            // relies on.
            for (int i = 0; i < 38; i++)
            {
                var move     = (FatalFightMove)i;
                var clip     = def.Clip(move);
                var timing   = new FatalFightMoveTiming();
                timing.Move  = move;
                timing.Present = def.Has(move);
                timing.Loop  = clip.Loop;
                timing.Ticks = clip.TickCount;
                // A clip of 10 ticks gives 40 frames; every window, span and array length below is
                // measured against this.
                timing.Frames = clip.TickCount * FramesPerTick;

                FillWindows(clip, timing);

                // Each of these is the frame of the first occurrence of the event, or -1 when the
                // clip lacks it.
                timing.TakeOff = Frame(clip, FatalFightClipEvent.TakeOff);
                timing.Apex    = Frame(clip, FatalFightClipEvent.Apex);
                timing.Land    = Frame(clip, FatalFightClipEvent.Land);
                timing.Contact = Frame(clip, FatalFightClipEvent.Contact);
                timing.Grab    = Frame(clip, FatalFightClipEvent.Grab);
                timing.Release = Frame(clip, FatalFightClipEvent.Release);

                // Example: CancelOpen at tick 3, Recover at tick 7 and a 10-tick clip give 12 to
                // min(40, 36) = 36. A Recover at tick 9 would reach 44, so the end is capped at
                // 40. Without a Recover the window runs to the clip end.
                int cancelOpen = clip.EventTick(FatalFightClipEvent.CancelOpen, 0);
                if (cancelOpen >= 0) {
                    int recover = clip.EventTick(FatalFightClipEvent.Recover, 0);
                    timing.CancelStart = cancelOpen * FramesPerTick;
                    timing.CancelEnd = recover >= 0
                        ? Math.Min(timing.Frames, (recover + CancelGraceTicks) * FramesPerTick)
                        : timing.Frames;
                }

                // A Vulnerable tick is used only when it comes after the Invulnerable tick;
                // otherwise invulnerability lasts to the clip end. Example: on at 2 and off at 5
                // gives frames 8 to 20.
                int invulOn = clip.EventTick(FatalFightClipEvent.Invulnerable, 0);
                if (invulOn >= 0) {
                    int invulOff = clip.EventTick(FatalFightClipEvent.Vulnerable, 0);
                    timing.InvulStart = invulOn * FramesPerTick;
                    timing.InvulEnd = invulOff > invulOn ? invulOff * FramesPerTick : timing.Frames;
                }

                // A looping clip stores a steady per-frame speed, rounded after dividing by 60. A
                // one-shot clip with nonzero speed instead gets a cumulative Travel table.
                int spPerFrame = FatalFightFighterTuning.Um(clip.Speed);
                if (clip.Loop) {
                    timing.SpeedPerFrame = (int)Math.Round(spPerFrame / 60.0);
                } else if (spPerFrame != 0) {
                    // Travel[f] is the distance covered by the end of frame f. It is computed in
                    // long so the product cannot overflow before the division, and the result
                    // truncates. Example: 600 gives 10 at frame 0 and 40 at frame 3.
                    timing.Travel = new int[timing.Frames];
                    for (int f = 0; f < timing.Frames; f++)
                        timing.Travel[f] = (int)((long)spPerFrame * (f + 1) / 60);
                }

                // A tuning override replaces any Travel computed above with an even spread of
                // travUm over a chosen range of ticks.
                if (tuning.TravelOverride(move, out int travUm, out int travFrom, out int travTo))
                {
                    // A negative end asks for the airborne span. It runs from TakeOff (clamped to
                    // 0 when missing) to Land, or to the clip end when Land is missing or not
                    // after TakeOff.
                    if (travTo < 0) {
                        travFrom = Math.Max(0, clip.EventTick(FatalFightClipEvent.TakeOff, 0));
                        int landT = clip.EventTick(FatalFightClipEvent.Land, 0);
                        travTo = landT > travFrom ? landT : clip.TickCount;
                    }
                    timing.Travel = LinearTravel(
                        timing.Frames, travUm, travFrom * FramesPerTick, travTo * FramesPerTick);
                }

                // Root offsets are sampled for moves that travel, plus Knockdown and GetUp, but
                // never for Thrown.
                if ((timing.Travel != null || timing.SpeedPerFrame != 0
                        || move == FatalFightMove.Knockdown || move == FatalFightMove.GetUp)
                    && move != FatalFightMove.Thrown)
                {
                    // This array is indexed by tick, not by frame, so it has TickCount entries
                    // rather than Frames.
                    timing.BodyOffset = new int[clip.TickCount];
                    for (int t = 0; t < clip.TickCount; t++)
                        timing.BodyOffset[t] = FatalFightFighterTuning.Um(clip.SampleTick(t).RootX);
                }

                timings.moves[i] = timing;
            }
            return timings;
        }

        private readonly FatalFightMoveTiming[] moves = new FatalFightMoveTiming[38];

        /// <summary>
        /// Converts the first occurrence of an event to a frame, keeping -1 as the marker for a
        /// missing event.
        /// </summary>
        private static int Frame(FatalFightClip clip, FatalFightClipEvent id)
        {
            int t = clip.EventTick(id, 0);
            return t >= 0 ? t * FramesPerTick : -1;
        }

        /// <summary>
        /// Pair up Active and Recover per occurrence, up to the number of
        /// window slots. A window whose Recover is missing runs to the end of
        /// the clip; one that would end at or before its start is given a
        /// single tick.
        /// </summary>
        private static void FillWindows(FatalFightClip clip, FatalFightMoveTiming t)
        {
            // At most four Active occurrences become windows. Active n is paired with Recover n by
            // occurrence index, not by nearest tick.
            int count = Math.Min(clip.EventCount(FatalFightClipEvent.Active),
                                 4);
            for (int n = 0; n < count; n++)
            {
                int start = clip.EventTick(FatalFightClipEvent.Active, n) * FramesPerTick;
                int recover = clip.EventTick(FatalFightClipEvent.Recover, n);
                int end = recover >= 0 ? recover * FramesPerTick : t.Frames;
                // Example: Active and Recover both at tick 5 give start 20 and end 20. The end is
                // widened to 24, or to the clip end if that comes first.
                if (end <= start) end = Math.Min(t.Frames, start + FramesPerTick);
                t.WindowStart[t.WindowCount] = start;
                t.WindowEnd[t.WindowCount] = end;
                t.WindowCount++;
            }
            // Startup is where the first window starts, Active is the length of the first window,
            // and Recovery is what follows the last window. A clip with no Active events leaves
            // all three untouched.
            if (t.WindowCount > 0) {
                t.Startup = t.WindowStart[0];
                t.Active = t.WindowEnd[0] - t.WindowStart[0];
                t.Recovery = t.Frames - t.WindowEnd[t.WindowCount - 1];
            }
        }

        /// <summary>
        /// Returns cumulative distance per frame. It is 0 until from, rises linearly and reaches
        /// the full distance at frame to-1, then holds. Example: 8 frames, 1000, from 2, to 6 gives
        /// 0, 0, 250, 500, 750, 1000, 1000, 1000.
        /// </summary>
        private static int[] LinearTravel(int frames, int distance, int from, int to)
        {
            var travel = new int[frames];
            // Forcing at least 1 avoids division by zero when to does not exceed from; the move
            // then jumps the whole distance at frame from.
            int span = Math.Max(1, to - from);
            for (int f = 0; f < frames; f++) {
                int n = f + 1 - from;
                if (n < 0) n = 0;
                else if (n > span) n = span;
                // Long arithmetic keeps distance times n from overflowing an int before the
                // division.
                travel[f] = (int)((long)distance * n / span);
            }
            return travel;
        }
    }

    /// <summary>
    /// One reading of the opponent, taken on a given sim frame.
    /// </summary>
    public struct FatalFightCpuSeen
    {
        public int Frame;
        public int X;
        public int Y;
        public int CentreX;
        public int Facing;
        public FatalFightFighterState State;
        public FatalFightMove Move;
        public int ClipFrame;
        public bool Airborne;
        public int Health;
        public bool HitActive;
        public bool Invulnerable;

        /// <summary>
        /// Copies the fighter's state as it stands now and tags it with the given frame.
        /// </summary>
        public static FatalFightCpuSeen Of(FatalFightSimFighter f, int frame)
        {
            return new FatalFightCpuSeen {
                Frame = frame,
                X = f.X, Y = f.Y, CentreX = f.CentreX, Facing = f.Facing,
                State = f.State, Move = f.Move, ClipFrame = f.ClipFrame,
                Airborne = f.Airborne, Health = f.Health,
                HitActive = f.IsHitActive, Invulnerable = f.IsInvulnerable,
            };
        }

        /// <summary>
        /// Chains h through Mix for each field in turn, so two snapshots can be compared by
        /// continuing the same running hash.
        /// </summary>
        public ulong Hash(ulong h)
        {
            h = FatalFightSim.Mix(h, Frame);
            h = FatalFightSim.Mix(h, X);
            h = FatalFightSim.Mix(h, Y);
            h = FatalFightSim.Mix(h, CentreX);
            h = FatalFightSim.Mix(h, Facing);
            h = FatalFightSim.Mix(h, (int)State);
            h = FatalFightSim.Mix(h, (int)Move);
            h = FatalFightSim.Mix(h, ClipFrame);
            // Bools are folded in as 1 or 0 because Mix takes an int.
            h = FatalFightSim.Mix(h, Airborne ? 1 : 0);
            h = FatalFightSim.Mix(h, Health);
            h = FatalFightSim.Mix(h, HitActive ? 1 : 0);
            h = FatalFightSim.Mix(h, Invulnerable ? 1 : 0);
            return h;
        }
    }

    /// <summary>
    /// The cpu's tuning surface. A probability is per-mille, a wait is in
    /// sim frames.
    /// </summary>
    public sealed class FatalFightCpuSettings
    {
        public int DelayMin, DelayMax;      // sim frames between input ticks
        public int React;                   // react to attacks mostly / rarely
        public int GuardStance;             // hold guard versus a read
        public int WrongGuard;              // guard the wrong way
        public int AntiAir;                 // anti-air read
        public int Punish;                  // punish whiff / open
        public int Combo;                   // combo extension
        public int Aggression;              // pressure / spacing
        public int SpecialFail;             // failed QCF / FJ / FB execution
        public int ThinkMin, ThinkMax;      // decision latency frames
        public int Patience;                // read the pattern first
        public int Jitter;                  // action-frame error window (+/-)
        public int RangeError;              // distance miscalculation
        public int Adapt;                   // adapting to the player's habits
        public int WakeReversal;            // defensive rising attacks
        public bool HoldBackForGuard = true; // backs away from a read that never comes
        public int HeavyShare = 1000;       // share of attacks that come out heavy

        /// <summary>The settings for a difficulty level; anything other
        /// than Easy or Hard plays Normal.</summary>
        public static FatalFightCpuSettings For(FatalFightCpuLevel level)
        {
            // Returns the shared static instances, so changing a field on the result changes it
            // for every caller.
            switch (level) {
                case FatalFightCpuLevel.Hard: return Hard;
                case FatalFightCpuLevel.Easy: return Easy;
                default: return Normal;
            }
        }

        /// <summary>The settings one stage of the climb plays with: each
        /// level has three stages, rising from its base tuning toward a
        /// stronger one. Out of range clamps.</summary>
        public const int LadderStages = 3;

        public static FatalFightCpuSettings For(FatalFightCpuLevel level, int stage)
        {
            // Hard uses ladder 2 and Easy uses ladder 0; any other level uses the Normal ladder at
            // index 1.
            var ladder = Ladders[level == FatalFightCpuLevel.Hard ? 2
                               : level == FatalFightCpuLevel.Easy ? 0 : 1];
            // The stage is clamped to 0..2: -1 plays stage 0 and 5 plays stage 2.
            return ladder[stage < 0 ? 0 : stage >= LadderStages ? LadderStages - 1 : stage];
        }

        /// <summary>
        /// Builds a new settings object part-way from a toward b. HoldBackForGuard is copied from a
        /// instead of being blended.
        /// </summary>
        private static FatalFightCpuSettings Blend(
            FatalFightCpuSettings a, FatalFightCpuSettings b, int perMille)
        {
            // Integer division truncates toward zero. Easy to EasyTop at 400 gives React 100 +
            // 80*400/1000 = 132, but DelayMin 28 + (-2*400/1000) = 28.
            int L(int x, int y) { return x + (y - x) * perMille / 1000; }
            return new FatalFightCpuSettings {
                DelayMin = L(a.DelayMin, b.DelayMin), DelayMax = L(a.DelayMax, b.DelayMax),
                React = L(a.React, b.React), GuardStance = L(a.GuardStance, b.GuardStance),
                WrongGuard = L(a.WrongGuard, b.WrongGuard), AntiAir = L(a.AntiAir, b.AntiAir),
                Punish = L(a.Punish, b.Punish), Combo = L(a.Combo, b.Combo),
                Aggression = L(a.Aggression, b.Aggression), SpecialFail = L(a.SpecialFail, b.SpecialFail),
                ThinkMin = L(a.ThinkMin, b.ThinkMin), ThinkMax = L(a.ThinkMax, b.ThinkMax),
                Patience = L(a.Patience, b.Patience), Jitter = L(a.Jitter, b.Jitter),
                RangeError = L(a.RangeError, b.RangeError), Adapt = L(a.Adapt, b.Adapt),
                WakeReversal = L(a.WakeReversal, b.WakeReversal),
                HoldBackForGuard = a.HoldBackForGuard,
                HeavyShare = L(a.HeavyShare, b.HeavyShare),
            };
        }

        /// <summary>Easy — readable openings, no reactions, low accuracy.</summary>
        public static readonly FatalFightCpuSettings Easy = new FatalFightCpuSettings {
            DelayMin = 28, DelayMax = 34,
            React = 100, GuardStance = 50, WrongGuard = 450,
            AntiAir = 60, Punish = 0, Combo = 0, Aggression = 150,
            SpecialFail = 450, ThinkMin = 70, ThinkMax = 140,
            Patience = 600, Jitter = 8, RangeError = 300_000,
            Adapt = 0, WakeReversal = 0, HoldBackForGuard = false, HeavyShare = 300,
        };

        /// <summary>Normal — a real rival: punishes, combos, reads, not omniscient.</summary>
        public static readonly FatalFightCpuSettings Normal = new FatalFightCpuSettings {
            DelayMin = 14, DelayMax = 18,
            React = 700, GuardStance = 600, WrongGuard = 140,
            AntiAir = 520, Punish = 450, Combo = 300, Aggression = 540,
            SpecialFail = 80, ThinkMin = 6, ThinkMax = 24,
            Patience = 220, Jitter = 3, RangeError = 100_000,
            Adapt = 800, WakeReversal = 250,
        };

        /// <summary>Hard — tight timing and range, mixes up, never omniscient:
        /// opposite guesses, whiffed throws, random anti-air misses remain.</summary>
        public static readonly FatalFightCpuSettings Hard = new FatalFightCpuSettings {
            DelayMin = 9, DelayMax = 12,
            React = 880, GuardStance = 780, WrongGuard = 50,
            AntiAir = 800, Punish = 800, Combo = 700, Aggression = 600,
            SpecialFail = 20, ThinkMin = 3, ThinkMax = 14,
            Patience = 160, Jitter = 1, RangeError = 40_000,
            Adapt = 1000, WakeReversal = 550,
        };

        /// <summary>
        /// Top of the Easy ladder. The middle stage is a 40% blend from Easy toward these values.
        /// </summary>
        private static readonly FatalFightCpuSettings EasyTop = new FatalFightCpuSettings {
            DelayMin = 26, DelayMax = 32,
            React = 180, GuardStance = 110, WrongGuard = 400,
            AntiAir = 90, Punish = 0, Combo = 0, Aggression = 190,
            SpecialFail = 400, ThinkMin = 55, ThinkMax = 115,
            Patience = 520, Jitter = 8, RangeError = 280_000,
            Adapt = 100, WakeReversal = 0, HoldBackForGuard = false, HeavyShare = 450,
        };

        /// <summary>
        /// Top of the Normal ladder, reached halfway by the 500 per-mille blend. HeavyShare keeps
        /// its default of 1000 here and in Normal.
        /// </summary>
        private static readonly FatalFightCpuSettings NormalTop = new FatalFightCpuSettings {
            DelayMin = 12, DelayMax = 16,
            React = 760, GuardStance = 660, WrongGuard = 110,
            AntiAir = 600, Punish = 560, Combo = 420, Aggression = 560,
            SpecialFail = 60, ThinkMin = 5, ThinkMax = 20,
            Patience = 200, Jitter = 2, RangeError = 80_000,
            Adapt = 850, WakeReversal = 350,
        };

        /// <summary>
        /// Static initializers run in text order, so this field must stay below the five presets it
        /// reads; placed above them, it would capture nulls. Hard has no climb: all three of its
        /// stages are the same instance.
        /// </summary>
        private static readonly FatalFightCpuSettings[][] Ladders = {
            new[] { Easy, Blend(Easy, EasyTop, 400), EasyTop },
            new[] { Normal, Blend(Normal, NormalTop, 500), NormalTop },
            new[] { Hard, Hard, Hard },
        };
    }
}
