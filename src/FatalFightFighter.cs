/*
 * Builds and checks per-fighter tuning and registers fighters into a roster.
 * FatalFightFighterTuning converts a fighter definition and its authored jump and throw numbers
 * from metres into integer micrometres, and gathers scripted travel, push width and special input
 * through chained calls. On Build it validates the clips, derives body heights, the push box and
 * the get-up offset, then builds the action timings, so those settings must be chained before
 * Build runs. FatalFightRoster.Add calls Build and also requires every fighter to share the first
 * fighter's throw length. CreateGateWarden builds a copy of Hollin's clips under a new id.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle {
    public sealed class FatalFightFighterTuning {
        /// <summary>
        /// Scale between metres and the integer micrometres stored in the distance fields: 1 m is
        /// 1,000,000.
        /// </summary>
        public const int Micro = 1000000;

        public readonly FatalFightFighterDef Def;
        public readonly int JumpApex;
        public readonly int JumpForwardTravel;
        public readonly int JumpBackTravel;
        public readonly int ThrowTicks;
        public readonly int[] ThrowVictimX;
        public readonly int[] ThrowVictimY;
        public readonly int[] ThrowVictimFacing;
        /// <summary>
        /// Gate Warden overwrites this after Create; other fighters keep 1000.
        /// </summary>
        public int MaxHealth = 1000;
        public int GetUpOffset;
        public int PushHalfWidth;
        public int PushOffset;
        /// <summary>
        /// Filled by Build as fractions of the standing height, except LyingTop, which is a fixed
        /// 0.35 m.
        /// </summary>
        public int StandTop, CrouchTop, LyingTop, AirBottom, AirTop;
        public FatalFightActionTimings Timings;
        public FatalFightSpecialInput Special2Input;

        /// <summary>
        /// Four parallel lists with one entry per Travel call, kept in call order so TravelOverride
        /// can scan from the end.
        /// </summary>
        private readonly List<int> travelMoves = new List<int>();
        private readonly List<int> travelDistance = new List<int>();
        private readonly List<int> travelFrom = new List<int>();
        private readonly List<int> travelTo = new List<int>();
        /// <summary>
        /// Negative means unset; Build uses any value above zero instead of the measured width.
        /// </summary>
        private float pushHalfWidthOverride = -1f;
        /// <summary>
        /// Kept so Validate can report unequal throw arrays instead of the constructor throwing.
        /// </summary>
        private readonly string throwArrayLengths;
        private readonly bool throwArraysEqual;

        private FatalFightFighterTuning(FatalFightFighterDef def, float jumpApex, float jumpForward, float jumpBack, float[] throwX, float[] throwY, int[] throwFacing) {
            Def = def ?? throw new ArgumentNullException("def");
            JumpApex = Um(jumpApex);
            JumpForwardTravel = Um(jumpForward);
            JumpBackTravel = Um(jumpBack);
            // Takes the shortest of the three arrays, so the copy below never indexes past any of
            // them. Example: 20, 20 and 19 entries give 19 ticks, and Validate then rejects the
            // mismatch.
            ThrowTicks = Math.Min(throwX.Length, Math.Min(throwY.Length, throwFacing.Length));
            throwArrayLengths = throwX.Length + "/" + throwY.Length + "/" + throwFacing.Length;
            throwArraysEqual = throwX.Length == throwY.Length && throwY.Length == throwFacing.Length;
            ThrowVictimX = new int[ThrowTicks];
            ThrowVictimY = new int[ThrowTicks];
            ThrowVictimFacing = new int[ThrowTicks];
            for (int i = 0; i < ThrowTicks; i++) {
                ThrowVictimX[i] = Um(throwX[i]);
                ThrowVictimY[i] = Um(throwY[i]);
                // Negative facing becomes -1; every other value, zero included, becomes 1.
                ThrowVictimFacing[i] = throwFacing[i] < 0 ? -1 : 1;
            }
        }

        public static FatalFightFighterTuning Create(FatalFightFighterDef def, float jumpApexHeight, float jumpForwardTravel, float jumpBackTravel,
            float[] throwVictimX, float[] throwVictimY, int[] throwVictimFacing) {
            return new FatalFightFighterTuning(def, jumpApexHeight, jumpForwardTravel, jumpBackTravel, throwVictimX, throwVictimY, throwVictimFacing);
        }

        public string Id {
            get { return Def.Id; }
        }

        /// <summary>Scripted travel for a special, in world metres.</summary>
        public FatalFightFighterTuning Travel(FatalFightMove move, float metres, int fromTick, int toTick) {
            // Appends rather than replaces, so two calls for one move keep both entries; returns
            // this for chaining.
            travelMoves.Add((int)move);
            travelDistance.Add(Um(metres));
            travelFrom.Add(fromTick);
            travelTo.Add(toTick);
            return this;
        }

        /// <summary>
        /// Stored as an ordinary travel entry, so a later Travel for the same move takes
        /// precedence.
        /// </summary>
        public FatalFightFighterTuning TravelAir(FatalFightMove move, float metres) {
            return Travel(move, metres, 0, -1);
        }

        public FatalFightFighterTuning Special2By(FatalFightSpecialInput input) {
            Special2Input = input;
            return this;
        }

        /// <summary>
        /// Kept in metres here; Build converts whichever width wins.
        /// </summary>
        public FatalFightFighterTuning PushWidth(float halfWidth) {
            pushHalfWidthOverride = halfWidth;
            return this;
        }

        internal bool TravelOverride(FatalFightMove move, out int distance, out int fromTick, out int toTick) {
            // Later entries win.
            for (int i = travelMoves.Count - 1; i >= 0; i--) {
                if (travelMoves[i] != (int)move) continue;
                distance = travelDistance[i];
                fromTick = travelFrom[i];
                toTick = travelTo[i];
                return true;
            }
            // Zeros on a miss keep the out parameters defined; callers go by the return value.
            distance = 0;
            fromTick = 0;
            toTick = 0;
            return false;
        }

        /// <summary>Fails registration on a missing clip, a self-loop on a one-shot or a throw path that does not fit its clips.</summary>
        internal void Validate() {
            // Each problem is appended to one message, ending in a semicolon, so a single
            // exception reports all of them.
            string missing = "";
            for (int i = 0; i < (int)FatalFightMove.Count; i++) {
                // Every move value below Count must have a clip, which lets Build read the Stand
                // and GetUp clips directly.
                if (!Def.Has((FatalFightMove)i)) missing += " missing clip " + (FatalFightMove)i + ";";
            }
            for (int i = 0; i < OneShotMoves.Length; i++) {
                var move = OneShotMoves[i];
                // Has is checked first, so a missing clip is reported once above rather than
                // failing here.
                if (Def.Has(move) && Def.Clip(move).Loop) missing += " one-shot clip " + move + " loops;";
            }
            if (!throwArraysEqual || ThrowTicks <= 0) {
                missing += " throw path ThrowVictimX/Y/Facing lengths " + throwArrayLengths + " (must be equal and > 0);";
            }
            // The Throw clip must last exactly as many ticks as the victim path has entries.
            if (Def.Has(FatalFightMove.Throw) && Def.Clip(FatalFightMove.Throw).TickCount != ThrowTicks) {
                missing += " Throw clip " + Def.Clip(FatalFightMove.Throw).TickCount + " ticks vs throw path " + ThrowTicks + ";";
            }
            if (Def.Has(FatalFightMove.Thrown)) {
                var thrown = Def.Clip(FatalFightMove.Thrown);
                if (thrown.TickCount != ThrowTicks) missing += " Thrown clip " + thrown.TickCount + " ticks vs throw path " + ThrowTicks + ";";
                // A negative EventTick result counts as no Contact event.
                if (thrown.EventTick(FatalFightClipEvent.Contact, 0) < 0) missing += " Thrown clip has no Contact event;";
            }
            if (missing.Length > 0) throw new InvalidOperationException("FATAL FIGHT fighter '" + Id + "' fails registration:" + missing);
        }

        internal void Build() {
            // Validate runs first, so the clip reads below can assume every clip exists.
            Validate();
            float height = Def.Body.StandingHeight;
            StandTop = Um(0.55f * height);
            CrouchTop = Um(0.4f * height);
            LyingTop = Um(0.35f);
            AirBottom = Um(0.2f * height);
            AirTop = Um(0.8f * height);
            // Push width from the stand guard's width below the head.
            var stand = new FatalFightBox[6];
            // Only the first key of the stand clip is measured.
            int standCount = Def.Clip(FatalFightMove.Stand).HurtBoxesOfKey(0, stand);
            float globalLeft = -0.28f, globalRight = 0.28f;
            bool found = false;
            // Boxes starting at or above three quarters of the height are skipped as the head.
            // Example: a height of 1.8 m gives a cutoff of 1.35 m.
            float low = 0.75f * height;
            for (int i = 0; i < standCount; i++) {
                if (stand[i].Y0 >= low) continue;
                // The first qualifying box replaces the ±0.28 m defaults instead of widening them;
                // if none qualifies the defaults stay, giving a half width of 0.28 m and an offset
                // of 0.
                globalLeft = found ? Math.Min(globalLeft, stand[i].X0) : stand[i].X0;
                globalRight = found ? Math.Max(globalRight, stand[i].X1) : stand[i].X1;
                found = true;
            }
            // Example: edges at -0.2 m and 0.3 m give a half width of 0.25 m and a centre of 0.05
            // m, so PushHalfWidth 250000 and PushOffset 50000.
            float halfWidth = pushHalfWidthOverride > 0f ? pushHalfWidthOverride : Dunk98SimMath.Clamp((globalRight - globalLeft) * 0.5f, 0.22f, 0.46f);
            PushHalfWidth = Um(halfWidth);
            PushOffset = Um(Dunk98SimMath.Clamp((globalLeft + globalRight) * 0.5f, -0.15f, 0.15f));
            // Negates the get-up clip's root X at tick 0.
            GetUpOffset = -Um(Def.Clip(FatalFightMove.GetUp).SampleTick(0).RootX);
            // Runs last, after the heights and push values above are set, and is handed this
            // tuning.
            Timings = FatalFightActionTimings.Build(Def, this);
        }

        public static int Um(float metres) {
            // Multiplies in double and rounds with Math.Round's default midpoint-to-even rule;
            // 1.50f gives 1500000 and -1.30f gives -1300000.
            return (int)Math.Round(metres * (double)Micro);
        }

        public static float Metres(int micrometres) {
            // Inverse of Um: 250000 gives 0.25.
            return micrometres * (1f / Micro);
        }

        /// <summary>
        /// The moves whose clips Validate rejects if they loop.
        /// </summary>
        private static readonly FatalFightMove[] OneShotMoves = {
            FatalFightMove.CrouchDown, FatalFightMove.StandUp, FatalFightMove.JumpUp, FatalFightMove.JumpForward, FatalFightMove.JumpBack, FatalFightMove.Land,
            FatalFightMove.LightPunch, FatalFightMove.HeavyPunch, FatalFightMove.LightKick, FatalFightMove.HeavyKick,
            FatalFightMove.CrouchLightPunch, FatalFightMove.CrouchHeavyPunch, FatalFightMove.CrouchLightKick, FatalFightMove.CrouchHeavyKick,
            FatalFightMove.JumpLightPunch, FatalFightMove.JumpHeavyPunch, FatalFightMove.JumpLightKick, FatalFightMove.JumpHeavyKick,
            FatalFightMove.Throw, FatalFightMove.Thrown, FatalFightMove.Special1, FatalFightMove.Special2, FatalFightMove.Knockdown, FatalFightMove.GetUp,
        };
    }

    /// <summary>
    /// The named roster. Per-fighter tuning is this data, not ifs in the engine: a new entry
    /// that misses a required clip, carries a one-shot loop, or has a throw path that does not
    /// match its clips or the roster fails here, before matches begin.
    /// </summary>
    public sealed class FatalFightRoster {
        /// <summary>
        /// Kept in insertion order; the first entry sets the throw length that every later one must
        /// match.
        /// </summary>
        private readonly List<FatalFightFighterTuning> fighters = new List<FatalFightFighterTuning>();

        public int Count {
            get { return fighters.Count; }
        }

        public FatalFightFighterTuning this[int index] {
            get { return fighters[index]; }
        }

        public FatalFightRoster Add(FatalFightFighterTuning tuning) {
            // Build throws on a failed check and the throw-length check follows, so a rejected
            // tuning is never added.
            tuning.Build();
            if (fighters.Count > 0 && tuning.ThrowTicks != fighters[0].ThrowTicks) {
                throw new InvalidOperationException("FATAL FIGHT fighter '" + tuning.Id + "' fails registration: throw path " +
                    tuning.ThrowTicks + " ticks, roster uses " + fighters[0].ThrowTicks);
            }
            fighters.Add(tuning);
            return this;
        }

        /// <summary>
        /// Linear search with ordinal string equality; returns null when no id matches.
        /// </summary>
        public FatalFightFighterTuning Find(string id) {
            for (int i = 0; i < fighters.Count; i++) if (fighters[i].Id == id) return fighters[i];
            return null;
        }

        public const string GateWardenId = "gatewarden";
        public const int GateWardenHealth = 1050;

        /// <summary>
        /// Each chain sets travel or special input before Add runs Build, and the first fighter
        /// added fixes the roster's throw length.
        /// </summary>
        public static FatalFightRoster CreateDefault() {
            var roster = new FatalFightRoster();
            roster.Add(FatalFightFighterTuning.Create(FatalFightFighterHollin.Create(), 1.05f, 1.50f, -1.30f,
                FatalFightFighterHollin.ThrowVictimX, FatalFightFighterHollin.ThrowVictimY, FatalFightFighterHollin.ThrowVictimFacing)
                .Travel(FatalFightMove.Special1, 0.32f, 3, 4).TravelAir(FatalFightMove.Special2, 0.70f));
            roster.Add(FatalFightFighterTuning.Create(FatalFightFighterBraka.Create(), 0.78f, 1.10f, -0.90f,
                FatalFightFighterBraka.ThrowVictimX, FatalFightFighterBraka.ThrowVictimY, FatalFightFighterBraka.ThrowVictimFacing)
                .Special2By(FatalFightSpecialInput.DownDownBackBackKick));
            roster.Add(FatalFightFighterTuning.Create(FatalFightFighterGrist.Create(), 0.92f, 1.30f, -1.10f,
                FatalFightFighterGrist.ThrowVictimX, FatalFightFighterGrist.ThrowVictimY, FatalFightFighterGrist.ThrowVictimFacing)
                .Special2By(FatalFightSpecialInput.DownDownBackBackKick));
            roster.Add(FatalFightFighterTuning.Create(FatalFightFighterTarvo.Create(), 1.00f, 1.55f, -1.25f,
                FatalFightFighterTarvo.ThrowVictimX, FatalFightFighterTarvo.ThrowVictimY, FatalFightFighterTarvo.ThrowVictimFacing)
                .Travel(FatalFightMove.Special1, 0.50f, 2, 4).Travel(FatalFightMove.Special2, 0.42f, 3, 5));
            roster.Add(FatalFightFighterTuning.Create(FatalFightFighterCardea.Create(), 0.98f, 1.40f, -1.15f,
                FatalFightFighterCardea.ThrowVictimX, FatalFightFighterCardea.ThrowVictimY, FatalFightFighterCardea.ThrowVictimFacing));
            roster.Add(FatalFightFighterTuning.Create(FatalFightFighterIska.Create(), 1.12f, 1.60f, -1.35f,
                FatalFightFighterIska.ThrowVictimX, FatalFightFighterIska.ThrowVictimY, FatalFightFighterIska.ThrowVictimFacing)
                .Travel(FatalFightMove.Special1, 1.20f, 4, 8).Travel(FatalFightMove.Special2, 0.60f, 2, 4));
            return roster;
        }

        /// <summary>The last opponent: Hollin's clips, movement and throw under its own name, with more
        /// health. The registration constraints still apply.</summary>
        public static FatalFightFighterTuning CreateGateWarden(FatalFightRoster roster) {
            // Without a roster, or with one lacking "hollin", a fresh Hollin definition is used.
            var hollin = roster != null ? roster.Find("hollin") : null;
            var source = hollin != null ? hollin.Def : FatalFightFighterHollin.Create();
            var def = new FatalFightFighterDef(GateWardenId, "GATE WARDEN", source.Model);
            // Copies every clip slot, so Gate Warden moves as Hollin while Id returns the new id,
            // which is also the id the move table's overrides look up.
            for (int i = 0; i < (int)FatalFightMove.Count; i++) def.Clips[i] = source.Clips[i];
            var tuning = FatalFightFighterTuning.Create(def, 1.05f, 1.50f, -1.30f,
                    FatalFightFighterHollin.ThrowVictimX, FatalFightFighterHollin.ThrowVictimY, FatalFightFighterHollin.ThrowVictimFacing)
                .Travel(FatalFightMove.Special1, 0.32f, 3, 4).TravelAir(FatalFightMove.Special2, 0.70f);
            // Set before Build, which does not touch MaxHealth.
            tuning.MaxHealth = GateWardenHealth;
            // Build runs Validate directly; the tuning is returned without being added to the
            // roster passed in, so Add's throw-length check is not applied.
            tuning.Build();
            return tuning;
        }
    }
}
