using System;
using InternetCafeIdle;

namespace InternetCafeIdle
{
    /// <summary>
    /// A racing entity — the player or an AI rival. Everything the physics and
    /// AI touch per tick lives here; the raster renderers read it.
    ///
    /// Position is (S, D): S = arc length along the centerline in meters,
    /// D = signed meters from the centerline.
    ///
    /// Hash mixes the full per-car state.
    /// </summary>
    public sealed class RpmCar
    {
        public int Index;
        public int SpecIndex;                   // RpmCarTable
        public RpmCarSpec Spec;
        public int Livery;
        public int GridSlot;                    // start position
        public bool IsPlayer;

        // ------- kinematic state -------
        public float S;                         // arc length along centerline (m)
        public float D;                         // signed lateral offset (m)
        public float Psi;                       // heading relative to the centerline tangent (rad)
        public float U;                         // speed along the car's heading (m/s)
        public float W;                         // lateral slip speed (m/s)
        public float YawRate;                   // rad/s
        public float SteerState;                // low-passed steering (rad)
        public int Gear;                        // 1..Spec.Gears
        public float Rpm;
        public int ShiftTicks;                  // window after a shift
        public bool Braking;
        public bool OffRoad;                    // on the grass
        public bool OnShoulder;                 // on the curb/shoulder
        public int WallCooldown;                // ticks until the next wall-crash debounce clears
        public int GhostTicks;                  // invulnerable ticks after a wall reset
        public int Crossings;                   // raw start-finish crossings (negative = backwards)
        public int MaxCrossings;                // furthest forward crossing count
        public int LapsCompleted;
        public int LapStartTick;                // tick the current lap began
        public int LastLapTicks;                // most recent lap time
        public int BestLapTicks;                // fastest lap this race
        public int[] LapTicks;                  // every completed lap's time
        public float Progress;                  // for positions
        public bool Finished;
        public int FinishTick;
        public int FinishPlace;                 // 1..N in finish order
        public int Position;                    // current race place (1..N)

        // ------- AI-physics state -------
        public int StuckTicks;
        public int WrongWayTicks;
        public bool WrongWay;
        public int FarTicks;
        public int Resets;                      // wall-reset count
        public float AiSkill;                   // per-race skill multiplier
        public float AiTargetD;                 // chosen racing line (lateral offset, m)
        public int AiAvoidTicks;
        public int AiReverseTicks;
        public float AiDefendD;
        public int AiDefendTicks;
        public int AiNitroTicks;
        public float Draft;                     // drafting factor this tick
        public int WakeTicks;
        public int DraftCar;                    // index of the car drafted behind
        public float Nitro;
        public bool NitroOn;                    // currently burning
        public bool CheatEndlessNitro;
        public int ContactTicks;
        public int PrevPosition;                // last recorded place
        public int PassCooldown;

        public RpmInput LastInput;              // most recent sampled intent

        /// <summary>
        /// Defaults to 1. It is neither copied nor hashed.
        /// </summary>
        public float CheatTopSpeedFactor = 1f;

        /// <summary>
        /// Copies field by field into this existing instance. CheatEndlessNitro and
        /// CheatTopSpeedFactor are left alone, so a copy keeps its own values. Any new per-tick
        /// field must be added here and to Hash, or copies and hashes stop matching.
        /// </summary>
        public void CopyFrom(RpmCar o)
        {
            // Spec is shared by reference. The hash sees only SpecIndex.
            Index = o.Index; SpecIndex = o.SpecIndex; Spec = o.Spec; Livery = o.Livery; GridSlot = o.GridSlot; IsPlayer = o.IsPlayer;
            S = o.S; D = o.D; Psi = o.Psi; U = o.U; W = o.W; YawRate = o.YawRate; SteerState = o.SteerState;
            Gear = o.Gear; Rpm = o.Rpm; ShiftTicks = o.ShiftTicks; Braking = o.Braking;
            OffRoad = o.OffRoad; OnShoulder = o.OnShoulder; WallCooldown = o.WallCooldown; GhostTicks = o.GhostTicks;
            Crossings = o.Crossings; MaxCrossings = o.MaxCrossings; LapsCompleted = o.LapsCompleted; LapStartTick = o.LapStartTick;
            LastLapTicks = o.LastLapTicks; BestLapTicks = o.BestLapTicks;
            // Reuses this car's LapTicks array, so both arrays must be allocated and o's must be
            // at least as long as this one.
            for (int i = 0; i < LapTicks.Length; i++) LapTicks[i] = o.LapTicks[i];
            Progress = o.Progress; Finished = o.Finished; FinishTick = o.FinishTick; FinishPlace = o.FinishPlace; Position = o.Position;
            StuckTicks = o.StuckTicks; WrongWayTicks = o.WrongWayTicks; WrongWay = o.WrongWay; FarTicks = o.FarTicks; Resets = o.Resets;
            AiSkill = o.AiSkill; AiTargetD = o.AiTargetD;
            AiAvoidTicks = o.AiAvoidTicks; AiReverseTicks = o.AiReverseTicks; AiDefendD = o.AiDefendD; AiDefendTicks = o.AiDefendTicks; AiNitroTicks = o.AiNitroTicks;
            Draft = o.Draft; WakeTicks = o.WakeTicks; DraftCar = o.DraftCar; Nitro = o.Nitro; NitroOn = o.NitroOn;
            ContactTicks = o.ContactTicks; PrevPosition = o.PrevPosition; PassCooldown = o.PassCooldown; LastInput = o.LastInput;
        }

        /// <summary>
        /// Mixing depends on order: reordering or inserting a field changes every hash, so Hash and
        /// CopyFrom must list the same fields. h is the running value, which lets several cars
        /// chain into one hash.
        /// </summary>
        public ulong Hash(ulong h)
        {
            h = RpmHash.Mix(h, Index); h = RpmHash.Mix(h, SpecIndex); h = RpmHash.Mix(h, Livery); h = RpmHash.Mix(h, GridSlot); h = RpmHash.Mix(h, IsPlayer);
            h = RpmHash.Mix(h, S); h = RpmHash.Mix(h, D); h = RpmHash.Mix(h, Psi); h = RpmHash.Mix(h, U); h = RpmHash.Mix(h, W); h = RpmHash.Mix(h, YawRate); h = RpmHash.Mix(h, SteerState);
            h = RpmHash.Mix(h, Gear); h = RpmHash.Mix(h, Rpm); h = RpmHash.Mix(h, ShiftTicks); h = RpmHash.Mix(h, Braking);
            h = RpmHash.Mix(h, OffRoad); h = RpmHash.Mix(h, OnShoulder); h = RpmHash.Mix(h, WallCooldown); h = RpmHash.Mix(h, GhostTicks);
            h = RpmHash.Mix(h, Crossings); h = RpmHash.Mix(h, MaxCrossings); h = RpmHash.Mix(h, LapsCompleted); h = RpmHash.Mix(h, LapStartTick);
            h = RpmHash.Mix(h, LastLapTicks); h = RpmHash.Mix(h, BestLapTicks);
            // Every slot is mixed, so the array length and unused slots both change the result.
            for (int i = 0; i < LapTicks.Length; i++) h = RpmHash.Mix(h, LapTicks[i]);
            h = RpmHash.Mix(h, Progress); h = RpmHash.Mix(h, Finished); h = RpmHash.Mix(h, FinishTick); h = RpmHash.Mix(h, FinishPlace); h = RpmHash.Mix(h, Position);
            h = RpmHash.Mix(h, StuckTicks); h = RpmHash.Mix(h, WrongWayTicks); h = RpmHash.Mix(h, WrongWay); h = RpmHash.Mix(h, FarTicks); h = RpmHash.Mix(h, Resets);
            h = RpmHash.Mix(h, AiSkill); h = RpmHash.Mix(h, AiTargetD);
            h = RpmHash.Mix(h, AiAvoidTicks); h = RpmHash.Mix(h, AiReverseTicks); h = RpmHash.Mix(h, AiDefendD); h = RpmHash.Mix(h, AiDefendTicks); h = RpmHash.Mix(h, AiNitroTicks);
            h = RpmHash.Mix(h, Draft); h = RpmHash.Mix(h, WakeTicks); h = RpmHash.Mix(h, DraftCar); h = RpmHash.Mix(h, Nitro); h = RpmHash.Mix(h, NitroOn);
            h = RpmHash.Mix(h, ContactTicks); h = RpmHash.Mix(h, PrevPosition); h = RpmHash.Mix(h, PassCooldown);
            // LastInput goes in as its four components.
            h = RpmHash.Mix(h, LastInput.Steer); h = RpmHash.Mix(h, LastInput.Throttle); h = RpmHash.Mix(h, LastInput.Brake); h = RpmHash.Mix(h, LastInput.Nitro);
            return h;
        }
    }
}
