using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One arcade race: the grid of cars and the fixed-step integrator.
    ///
    /// Everything a car does is deterministic from (track, car specs, seed,
    /// inputs). Cars move in track coordinates, and collisions are resolved
    /// between boxes. There are no engine types, clocks or allocations; the
    /// seed drives both grid order and CPU skill.
    /// </summary>
    public sealed class RpmRace
    {
        public const int TicksPerSecond = 60;
        public const float Dt = 1f / TicksPerSecond;
        public const int CarCount = 4;
        public const int CountdownTicks = 180;
        public const float Gravity = 9.81f;
        public const float ReverseMaxSpeed = 9f;
        public const float ReverseAccel = 4.5f;
        public const int StuckResetTicks = 180;
        public const int WrongWayResetTicks = 600;
        public const int WrongWayShowTicks = 60;
        public const int FarResetTicks = 180;
        public const float FarBeyondEdge = 6f;
        public const int ResetGhostTicks = 120;
        public const int MaxEvents = 64;
        public const float WallScrape = 1.5f;
        public const float WakeNear = 5f;
        public const float WakeFar = 30f;
        public const float WakeHalfWidth = 1.5f;
        public const float WakeMinSpeed = 20f;
        public const int WakeEnterTicks = 15;
        public const float WakeFarStrength = 0.35f;
        public const float DraftBuildSeconds = 1f;
        public const float DraftFadeSeconds = 0.5f;
        public const float DraftTopBonus = 0.08f;
        public const float DraftPush = 1.2f;
        public const float NitroStart = 0.4f;
        public const float NitroMinStart = 0.05f;
        public const float NitroBurnSeconds = 3f;
        public const float NitroTopBonus = 0.12f;
        public const float NitroPull = 1.6f;
        public const float NitroDraftFill = 0.15f;
        public const float NitroPassFill = 0.25f;
        public const int CleanPassTicks = 90;
        public const int PassCooldownTicks = 120;
        public const int ContactTicksCap = 10000;

        public readonly RpmTrack Track;
        public readonly RpmCarTable CarTable;
        public readonly RpmCpuDriver Driver;
        public readonly RpmRaceOptions Options;

        public readonly RpmCar[] Cars = new RpmCar[CarCount];

        public int EventCount;
        public int PlayerIndex;

        public uint Seed;
        public RpmCpuLevel CpuLevel;
        public uint Rng;

        public int Tick;
        public RpmPhase Phase;
        public int PhaseTicks;
        public int CountdownValue;
        public int RaceTicks;
        public RpmRaceOverReason OverReason;
        public int FinishCount;

        public int RaceBestLapTicks;
        public int RaceBestLapCar = -1;

        // Cars in race order; Order[0] is the lead.
        public readonly int[] Order = new int[CarCount];
        public readonly RpmEvent[] Events = new RpmEvent[MaxEvents];

        readonly RpmInput[] inputs = new RpmInput[CarCount];   // this tick's, post-clamp

        public RpmRace(RpmTrack track, RpmCarTable carTable, RpmCpuDriver driver = null, RpmRaceOptions options = null)
        {
            Track = track;
            CarTable = carTable;
            Driver = driver ?? new RpmCpuDriver(track, carTable);
            Options = options ?? new RpmRaceOptions();
            for (var i = 0; i < CarCount; i++)
                Cars[i] = new RpmCar { Index = i, LapTicks = new int[Math.Max(1, Options.LapCount)] };
        }

        /// <summary>The player's car. The race is over when this has finished or been beaten.</summary>
        public RpmCar Player => Cars[PlayerIndex];

        public float RaceSeconds => RaceTicks * Dt;

        /// <summary>
        /// (Re)start. The first argument is the player's spec index; the CPU
        /// cars get the next two specs plus one drawn at random, shuffled.
        /// Both the order and the CPU cars' skill come from the seed, so a
        /// given (track, seed) is always the same race.
        /// </summary>
        public void Start(int playerSpec, uint seed)
        {
            Seed = seed;
            CpuLevel = Options.CpuLevel;
            // Xorshift maps zero to zero forever, so a zero seed is replaced here, but Seed itself
            // keeps the caller's value for Hash and CopyFrom.
            Rng = seed == 0 ? 0x9E3779B9u : seed;   // keep the xorshift out of its zero state

            Tick = 0;
            Phase = RpmPhase.Countdown;
            PhaseTicks = 0;
            CountdownValue = 3;
            RaceTicks = 0;
            OverReason = RpmRaceOverReason.None;
            FinishCount = 0;
            RaceBestLapTicks = 0;
            RaceBestLapCar = -1;
            EventCount = 0;

            var specs = CarTable.Count;
            PlayerIndex = 0;
            if (playerSpec < 0 || playerSpec >= specs)
                playerSpec = 0;
            // With 5 specs and playerSpec 4, the CPU cars get specs 0 and 1. With fewer than three
            // specs these repeat the player's spec.
            var s0 = (playerSpec + 1) % specs;
            var s1 = (playerSpec + 2) % specs;

            // Three dice, always rolled, so seeds that begin alike still diverge.
            var r0 = NextRandom() % (uint)specs;
            // The random pick is not excluded from the specs already chosen, so two CPU cars can
            // share a spec.
            var g0 = s0; var g1 = s1; var g2 = (int)r0;
            // Shuffles three entries, with k = 2 then k = 1 and j drawn from [0, k]. That is
            // always two draws, so the RNG position after Start does not depend on the result.
            for (var k = 2; k > 0; k--)
            {
                var j = (int)(NextRandom() % (uint)(k + 1));
                if (k != j) Swap3(ref g0, ref g1, ref g2, k, j);
            }
            // Clamped to 0..3 so a bad option cannot put the player off the grid.
            var playerSlot = Math.Max(0, Math.Min(CarCount - 1, Options.PlayerGridSlot));
            var cpuSlot = 0;
            for (var i = 0; i < CarCount; i++)
            {
                var c = Cars[i];
                var isPlayer = i == PlayerIndex;
                // CPU cars fill the remaining slots in order, skipping the player's. With
                // playerSlot 2, CPUs 0, 1 and 2 take slots 0, 1 and 3.
                var gridSlot = isPlayer ? playerSlot : (cpuSlot < playerSlot ? cpuSlot : cpuSlot + 1);
                var spec = isPlayer ? playerSpec : (cpuSlot == 0 ? g0 : cpuSlot == 1 ? g1 : g2);
                // Livery 0 is the player's, and the CPU cars take 1..3.
                ResetCar(c, spec, gridSlot, isPlayer, isPlayer ? 0 : cpuSlot + 1);
                // NextUnit is in [0, 1), so skill lands in [mean - 0.01, mean + 0.01). Only CPU
                // cars consume a draw here.
                c.AiSkill = isPlayer ? 1f : RpmCpuDriver.SkillMean(CpuLevel) + (NextUnit() - 0.5f) * 0.02f;
                if (!isPlayer) cpuSlot++;
            }
            Rank();
            // Syncs PrevPosition with the first ranking, so the first CleanPasses sees no change
            // of place.
            for (var i = 0; i < CarCount; i++) Cars[i].PrevPosition = Cars[i].Position;
        }

        static void Swap3(ref int s0, ref int s1, ref int s2, int i, int j)
        {
            var a = i == 0 ? s0 : i == 1 ? s1 : s2;
            var b = j == 0 ? s0 : j == 1 ? s1 : s2;
            if (i == 0) s0 = b; else if (i == 1) s1 = b; else s2 = b;
            if (j == 0) s0 = a; else if (j == 1) s1 = a; else s2 = a;
        }

        void ResetCar(RpmCar car, int spec, int slot, bool player, int livery)
        {
            car.SpecIndex = spec;
            car.Spec = CarTable.Specs[spec];
            car.Livery = livery;
            car.GridSlot = slot;
            car.IsPlayer = player;
            // Slot 0 starts 6 m short of the line and slot 3 starts 27 m short. Even slots sit at
            // d = -2.6 and odd slots at +2.6.
            car.S = Track.Length - GridDistance(slot);
            car.D = (slot & 1) == 0 ? -2.6f : 2.6f;
            car.Psi = 0f;
            car.U = 0f;
            car.W = 0f;
            car.YawRate = 0f;
            car.SteerState = 0f;
            car.Gear = 1;
            car.Rpm = car.Spec.IdleRpm;
            car.ShiftTicks = 0;
            car.Braking = false;
            car.OffRoad = false;
            car.OnShoulder = false;
            car.WallCooldown = 0;
            car.GhostTicks = 0;
            car.Crossings = 0;
            car.MaxCrossings = 0;
            car.LapsCompleted = 0;
            car.LapStartTick = 0;
            car.LastLapTicks = 0;
            car.BestLapTicks = 0;
            for (var i = 0; i < car.LapTicks.Length; i++) car.LapTicks[i] = 0;
            // Matches Laps' formula with Crossings 0, so slot 2 starts at -20. The first crossing
            // is the start line, not a lap.
            car.Progress = car.S - Track.Length;
            car.Finished = false;
            car.FinishTick = 0;
            car.FinishPlace = 0;
            car.Position = slot + 1;
            car.StuckTicks = 0;
            car.WrongWayTicks = 0;
            car.WrongWay = false;
            car.FarTicks = 0;
            car.Resets = 0;
            car.AiTargetD = car.D;
            car.AiAvoidTicks = 0;
            car.AiReverseTicks = 0;
            car.AiDefendD = 0f;
            car.AiDefendTicks = 0;
            car.AiNitroTicks = 0;
            car.Draft = 0f;
            car.WakeTicks = 0;
            car.DraftCar = -1;
            // The opening charge is above NitroMinStart, so nitro is usable from the green light.
            car.Nitro = NitroStart;
            car.NitroOn = false;
            // Starts at the cap so an early pass counts as clean.
            car.ContactTicks = ContactTicksCap;
            car.PrevPosition = slot + 1;
            car.PassCooldown = 0;
            car.LastInput = default;
        }

        /// <summary>Slot k starts 6 + 7k m behind the line.</summary>
        public static float GridDistance(int slot) => 6f + 7f * slot;

        /// <summary>
        /// One fixed 60 Hz tick. `playerInput` drives whichever car is the
        /// player, but only after the countdown and until that car has
        /// finished; in the countdown everyone holds at the line with the
        /// engines turning over.
        /// </summary>
        public void Step(in RpmInput playerInput)
        {
            // Events hold only this tick's output, and readers must take them before the next
            // Step.
            EventCount = 0;
            Tick++;

            if (Phase == RpmPhase.Countdown)
            {
                StepCountdown(playerInput);
                return;
            }

            // Keeps counting after the phase turns Over, and that is the clock later finishers are
            // timed on.
            RaceTicks++;

            // Inputs first, then the integrator: if one car read another's
            // pose while both moved, the answer would depend on loop order.
            for (var i = 0; i < CarCount; i++)
            {
                var car = Cars[i];
                // Once the player's car has finished, the CPU driver brings it home.
                if (car.IsPlayer && !car.Finished)
                    inputs[i] = playerInput;
                else
                    Driver.Drive(this, i, out inputs[i]);
            }
            // Clamp once, and write the clamp back: the stored input is what the
            // car actually did.
            for (var i = 0; i < CarCount; i++)
            {
                inputs[i] = Clamp(inputs[i]);
                Boost(Cars[i], inputs[i]);
            }

            for (var i = 0; i < CarCount; i++) Integrate(Cars[i], inputs[i]);
            Collide();

            // Barriers run after Collide, so a car shoved past the edge by contact is put back
            // inside.
            for (var i = 0; i < CarCount; i++) Barriers(Cars[i]);

            for (var i = 0; i < CarCount; i++)
            {
                Laps(Cars[i]);
                // LastInput was stored by Integrate, so recovery judges the clamped input.
                Recovery(Cars[i], Cars[i].LastInput);
            }

            // Places are assigned before Rank, because Ahead orders finished cars by FinishPlace.
            AssignFinishPlaces();

            if (Phase == RpmPhase.Racing)
            {
                Rank();
                CleanPasses();
                var player = Cars[PlayerIndex];
                if (player.Finished || RaceTicks >= Options.CapTicks)
                {
                    Phase = RpmPhase.Over;
                    PhaseTicks = 0;
                    OverReason = player.Finished ? RpmRaceOverReason.PlayerFinished : RpmRaceOverReason.TimeCap;
                    Emit(RpmEventKind.RaceOver, PlayerIndex, -1, player.Position);
                }
            }
            else if (OverReason == RpmRaceOverReason.PlayerFinished)
            {
                // Keep the last places settling in while the caption is up.
                Rank();
            }
            PhaseTicks++;
        }

        void StepCountdown(in RpmInput playerInput)
        {
            // Beeps at PhaseTicks 0, 60 and 120 carry values 3, 2 and 1.
            if (PhaseTicks % 60 == 0 && PhaseTicks < CountdownTicks)
            {
                CountdownValue = 3 - PhaseTicks / 60;
                Emit(RpmEventKind.CountdownBeep, -1, -1, CountdownValue);
            }
            for (var i = 0; i < CarCount; i++)
            {
                var c = Cars[i];
                // CPU cars blip the throttle in one 20-tick window of every three, staggered by
                // index, and hold a lower target otherwise.
                var target = c.IsPlayer ? Clamp01(playerInput.Throttle) : ((Tick / 20 + i) % 3 == 0 ? 0.8f : NitroPassFill);
                var spec = c.Spec;
                // Full throttle aims at 75% of the redline, since the cars are held at the line.
                var wantRpm = spec.IdleRpm + target * (0.75f * spec.RedlineRpm - spec.IdleRpm);
                // Each tick closes 15% of the gap to the target. Only the revs move in the
                // countdown.
                c.Rpm += (wantRpm - c.Rpm) * 0.15f;
                c.LastInput = c.IsPlayer ? Clamp(playerInput) : default;
            }
            PhaseTicks++;
            // Go fires on the tick PhaseTicks reaches 180, three seconds in. Driving starts on the
            // next Step.
            if (PhaseTicks >= CountdownTicks)
            {
                Phase = RpmPhase.Racing;
                PhaseTicks = 0;
                CountdownValue = 0;
                Emit(RpmEventKind.Go, -1, -1, 0);
            }
        }

        /// <summary>
        /// The limit on yaw rate, rad/s: the lesser of the car's mechanical
        /// turn rate (scaled down below 5 m/s) and what the grip allows at
        /// this speed.
        /// </summary>
        public static float YawLimit(RpmCarSpec spec, float speed, float grip)
        {
            // Mechanical rate ramps linearly to full at 5 m/s, so a car at rest cannot spin on the
            // spot.
            var mech = spec.TurnRate * Math.Min(1f, speed / 5f);
            // Grip bound: grip 10 at 20 m/s allows 0.65 rad/s. The floor of 1 m/s keeps the
            // division finite at rest.
            var slip = 1.3f * grip / Math.Max(speed, 1f);
            return Math.Min(mech, slip);
        }

        void Integrate(RpmCar c, RpmInput input)
        {
            var spec = c.Spec;
            c.LastInput = input;
            // Ghost and wall timers count down here, once per racing tick.
            if (c.GhostTicks > 0) c.GhostTicks--;
            if (c.WallCooldown > 0) c.WallCooldown--;
            Track.Sample(c.S, out var ts);

            // Which strip the body centre is over: road, shoulder or off.
            var absD = Math.Abs(c.D);
            var limit = ts.HalfWidth + ts.Shoulder;
            var off = absD > limit;
            var shoulder = !off && absD > ts.HalfWidth;
            if (off != c.OffRoad) Emit(RpmEventKind.Offroad, c.Index, -1, off ? 1 : 0);
            c.OffRoad = off;
            c.OnShoulder = shoulder;

            // Steering wheel: moves towards the command at a limited rate.
            var steer = input.Steer;
            // At 3.5/s the wheel goes from centre to full lock in about 0.29 s.
            var rate = (steer * c.SteerState < 0f || Math.Abs(steer) < Math.Abs(c.SteerState))
                ? 7f      // releasing or counter-steering returns faster
                : 3.5f;
            c.SteerState = MoveTowards(c.SteerState, steer, rate * Dt);

            var cosPsi = (float)Math.Cos(c.Psi);
            var sinPsi = (float)Math.Sin(c.Psi);

            Longitudinal(c, input, ts, cosPsi, off, shoulder);

            var u = c.U;

            // Yaw follows the wheel, limited by YawLimit at the speed the
            // longitudinal step has just settled on.
            var grip = spec.Grip * (off ? 0.6f : shoulder ? 0.9f : 1f);
            var speed = Math.Abs(u);
            // Yaw flips sign in reverse so the wheel steers the way it would in a real car.
            var yaw = c.SteerState * YawLimit(spec, speed, grip) * (u < 0f ? -1f : 1f);
            c.YawRate = yaw;
            var dpsi = yaw * Dt;

            // Sideslip W is an angle about the velocity vector; it rotates with
            // it, so re-expressing the vector after the rotation subtracts dpsi.
            var cd = (float)Math.Cos(dpsi);
            var sd = (float)Math.Sin(dpsi);
            var ur = u * cd + c.W * sd;
            var wr = -u * sd + c.W * cd;

            // Grip kills sideslip, and a bank into the curve adds to it.
            var kill = grip;
            // Only when bank and curvature share a sign, that is, banked into the turn.
            if (ts.Bank * ts.Curvature > 0f)
                kill += Gravity * (float)Math.Sin(Math.Abs(ts.Bank)) * 0.8f;
            wr = MoveTowards(wr, 0f, kill * Dt);

            // Sliding scrubs forward speed.
            var scrub = Math.Min(Math.Abs(ur), 0.5f * Math.Abs(wr) * Dt);
            ur -= ur < 0f ? -scrub : scrub;

            // Sideslip cap grows with speed, so ur 20 gives a cap of 8.5.
            var cap = 0.4f * Math.Abs(ur) + 0.5f;
            if (wr > cap) wr = cap;
            else if (wr < -cap) wr = -cap;

            c.U = ur;
            c.W = wr;

            // Velocity is body-frame (ur, wr): convert to track-frame velocity.
            var vs = ur * cosPsi - wr * sinPsi;
            var vd = ur * sinPsi + wr * cosPsi;

            // ds/dt = u_s/(1 - kappa*d).
            var metric = 1f - ts.Curvature * c.D;
            // Near 1 - kappa*d = 0 on the inside of a tight curve, ds/dt would blow up. The floor
            // limits it to 2.5 times vs.
            if (metric < 0.4f) metric = 0.4f;
            var sDot = vs / metric;
            MoveS(c, sDot * Dt);

            c.D += vd * Dt;
            // Psi is relative to the track, so the track's own turn rate along s is taken off.
            c.Psi = WrapAngle(c.Psi + (yaw - ts.Curvature * sDot) * Dt);
        }

        void Longitudinal(RpmCar c, in RpmInput input, in RpmTrackSample ts, float cosPsi, bool off, bool shoulder)
        {
            var spec = c.Spec;
            var speed = c.U;
            var throttle = input.Throttle;
            var brake = input.Brake;
            c.Braking = false;

            // Holding the brake at rest selects reverse; the throttle selects first again.
            if (c.Gear > 0)
            {
                // Reverse is selected only when nearly stopped with brake held and throttle
                // released.
                if (speed < 0.3f && brake > 0.5f && throttle < 0.1f)
                {
                    c.Gear = -1;
                    c.ShiftTicks = 0;
                    Emit(RpmEventKind.GearDown, c.Index, -1, -1);
                }
            }
            else if (throttle > 0.1f && speed > -0.5f)
            {
                c.Gear = 1;
                Emit(RpmEventKind.GearUp, c.Index, -1, 1);
            }

            float rpm;
            if (c.Gear > 0)
            {
                if (c.ShiftTicks > 0) c.ShiftTicks--;
                var gear = c.Gear;
                // Upshifts at 95% of the gear's top and locks out for 10 ticks. Downshifts wait
                // for 80% of the gear below, which leaves a gap so the gears do not hunt.
                if (gear < spec.Gears && speed > spec.GearTop[gear - 1] * 0.95f && c.ShiftTicks == 0)
                {
                    gear++;
                    c.ShiftTicks = 10;
                    Emit(RpmEventKind.GearUp, c.Index, -1, gear);
                }
                else if (gear > 1 && speed < spec.GearTop[gear - 2] * 0.8f)
                {
                    gear--;
                    Emit(RpmEventKind.GearDown, c.Index, -1, gear);
                }
                c.Gear = gear;

                var frac = Math.Max(speed, 0f) / spec.GearTop[gear - 1];
                // In first gear the throttle lifts the needle towards 45% of
                // the redline even at low speed.
                rpm = Math.Max(spec.RedlineRpm * frac,
                               spec.IdleRpm + (gear == 1 ? throttle * (0.45f * spec.RedlineRpm - spec.IdleRpm) : 0f));
                if (rpm > spec.RedlineRpm) rpm = spec.RedlineRpm;

                // The ceiling is the top speed, raised by draft and nitro; engine
                // pull fades to nothing as the speed nears it.
                var drive = 0f;
                var ceiling = spec.TopSpeed * c.CheatTopSpeedFactor * (1f + DraftTopBonus * c.Draft + (c.NitroOn ? NitroTopBonus : 0f));
                // No drive during the 10-tick shift gap.
                if (throttle > 0f && c.ShiftTicks == 0)
                {
                    // Torque curve over the rev range.
                    var r = rpm / spec.RedlineRpm;
                    // Torque factor is 0.7 at r 0, peaks near 0.9 at r = 2/3, and is 0.85 at the
                    // redline.
                    var curve = 0.7f + 0.6f * r - 0.45f * r * r;
                    var headwind = Math.Max(speed, 0f) / ceiling;
                    // Cubic fade: zero pull at the ceiling and negative above it. Only positive
                    // pull is applied.
                    var pull = spec.Accel * spec.GearPull[gear - 1] * curve * (1f - headwind * headwind * headwind);
                    if (c.NitroOn) pull *= NitroPull;
                    if (pull > 0f) drive += throttle * pull;
                    // Draft push is added even when engine pull has faded out.
                    drive += throttle * DraftPush * c.Draft;    // the wake pushes too
                }

                if (speed > 0f)
                {
                    if (brake > 0f) { drive -= brake * spec.BrakeDecel; c.Braking = true; }
                    // Drag and rolling resistance fade as the throttle opens.
                    var v = speed / ceiling;
                    // Full throttle cancels drag entirely, and a closed throttle gives 0.6 +
                    // 2.4*v^2.
                    drive -= (0.6f + 2.4f * v * v)
                             * (1f - throttle);
                }

                var before = speed;
                speed += drive * Dt;
                if (before >= 0f && speed < 0f)
                {
                    // Braking stops at zero; it does not reverse.
                    speed = 0f;
                }
            }
            else
            {
                // Reverse gear: the brake key drives backwards up to
                // ReverseMaxSpeed, the throttle brakes, and the car rolls to a
                // stop when the key is up.
                rpm = spec.IdleRpm + Math.Min(1f, -speed / ReverseMaxSpeed) * (0.5f * spec.RedlineRpm - spec.IdleRpm);
                var drive = 0f;
                if (brake > 0f && speed > -ReverseMaxSpeed) drive -= brake * ReverseAccel;
                if (throttle > 0f && speed < 0f) { drive += throttle * spec.BrakeDecel; c.Braking = true; }
                var before = speed;
                speed += drive * Dt;
                // With the key up the car rolls to a stop at 0.8 m/s^2.
                if (brake <= 0f) speed = MoveTowards(speed, 0f, 0.8f * Dt);
                if (speed < -ReverseMaxSpeed) speed = -ReverseMaxSpeed;
                if (before <= 0f && speed > 0f) speed = 0f;   // reversing stops at zero, as braking does
            }

            // Slope: forwards uphill is more resistance and coasts down faster.
            speed -= Gravity * ts.Grade * cosPsi * Dt;

            // Terrain drag: heavy off the road, light on the shoulder.
            if (off)
                speed = MoveTowards(speed, 0f, (2f + 0.6f * Math.Max(0f, Math.Abs(speed) - WakeFarStrength * spec.TopSpeed)) * Dt);
            else if (shoulder)
                speed = MoveTowards(speed, 0f, 0.04f * Math.Abs(speed) * Dt);

            // Creeping with no input on near-flat ground: stop.
            if (Math.Abs(speed) < NitroDraftFill && throttle < NitroMinStart && (brake < NitroMinStart || c.Gear > 0)
                && Math.Abs(ts.Grade) < 0.1f)
                speed = 0f;

            c.U = speed;
            // The needle eases a quarter of the way to the target each tick.
            c.Rpm += (rpm - c.Rpm) * NitroPassFill;
        }

        /// <summary>Advance s through the finish, landing in [0, Length) and counting whole laps.</summary>
        void MoveS(RpmCar c, float ds)
        {
            var s = c.S + ds;
            var length = Track.Length;
            // A single step normally crosses the line at most once, and Crossings moves by one.
            if (s >= length) { s -= length; c.Crossings++; }
            else if (s < 0f) { s += length; c.Crossings--; }
            if (s >= length || s < 0f) s = Track.Wrap(s);   // ds beyond one lap, whichever way
            c.S = s;
        }

        /// <summary>Track-frame velocity (v_s, v_d) from body-frame (u, v_n) and heading.</summary>
        void GetTrackVelocity(RpmCar c, out float vS, out float vD)
        {
            var cos = (float)Math.Cos(c.Psi);
            var sin = (float)Math.Sin(c.Psi);
            // Rotation by psi. SetTrackVelocity is its exact inverse.
            vS = c.U * cos - c.W * sin;
            vD = c.U * sin + c.W * cos;
        }

        void SetTrackVelocity(RpmCar c, float vS, float vD)
        {
            var cos = (float)Math.Cos(c.Psi);
            var sin = (float)Math.Sin(c.Psi);
            c.U = vS * cos + vD * sin;
            c.W = -vS * sin + vD * cos;
        }

        /// <summary>Keep the car between the barriers on either side.</summary>
        void Barriers(RpmCar c)
        {
            Track.Sample(c.S, out var ts);
            var half = c.Spec.Width * 0.5f;
            // Limits are for the body edge, so the centre stops half a width short of each
            // barrier.
            var limitRight = ts.LimitRight - half;
            var limitLeft = -(ts.LimitLeft - half);

            if (c.D > limitRight) HitBarrier(c, 1f, limitRight);
            else if (c.D < limitLeft) HitBarrier(c, -1f, limitLeft);
        }

        void HitBarrier(RpmCar c, float side, float limit)
        {
            c.D = limit;
            GetTrackVelocity(c, out var vS, out var vD);
            var into = vD * side;
            // A car already moving away is only repositioned and keeps its velocity.
            if (into <= 0f) return;

            // Bounces off with a quarter of its lateral speed.
            vD = -0.25f * vD;

            // A wall scrubs speed along itself in proportion to the impact,
            // and a nose pointing into it is turned back.
            var drop = Math.Min(Math.Abs(vS), WallScrape * into);
            vS -= vS < 0f ? -drop : drop;
            // Nose angle into the wall is cut by 40% per hit.
            if (c.Psi * side > 0f) c.Psi *= 0.6f;
            SetTrackVelocity(c, vS, vD);

            // Only hard hits are reported, then the car goes quiet for 12 ticks.
            if (into > WallScrape && c.WallCooldown == 0)
            {
                Emit(RpmEventKind.WallHit, c.Index, -1, 0, into);
                c.WallCooldown = 12;
            }
        }

        void Collide()
        {
            for (var a = 0; a < CarCount; a++)
            {
                var ca = Cars[a];
                // Ghosted and finished cars pass through everyone.
                if (ca.GhostTicks > 0 || ca.Finished) continue;
                for (var b = a + 1; b < CarCount; b++)
                {
                    var cb = Cars[b];
                    if (cb.GhostTicks > 0 || cb.Finished) continue;

                    // Overlap: half-extents along the track and across it.
                    var dS = Track.Delta(ca.S, cb.S);
                    var dD = cb.D - ca.D;
                    var penS = (ca.Spec.Length + cb.Spec.Length) * 0.5f - Math.Abs(dS);
                    // An extra 0.1 m of lateral margin makes side contact register slightly early.
                    var penD = (ca.Spec.Width + cb.Spec.Width) * 0.5f + 0.1f - Math.Abs(dD);
                    if (penS <= 0f || penD <= 0f) continue;

                    // Any touch restarts the clean-pass clock.
                    ca.ContactTicks = 0;
                    cb.ContactTicks = 0;

                    var ma = ca.Spec.Mass;
                    var mb = cb.Spec.Mass;
                    // Heavier car moves less. With masses 1000 and 1500, a moves 60% of the
                    // overlap and b 40%.
                    var fa = mb / (ma + mb);    // a's share of the separation
                    var fb = ma / (ma + mb);

                    GetTrackVelocity(ca, out var aS, out var aD);
                    GetTrackVelocity(cb, out var bS, out var bD);

                    float vn;
                    // Resolves along the axis of least overlap.
                    if (penS < penD)
                    {
                        // Shallower along the track: separate along s. The axis
                        // points forward from A to B; A is pushed back and B
                        // forward.
                        var sign = dS >= 0f ? 1f : -1f;
                        MoveS(ca, -sign * penS * fa);
                        MoveS(cb,  sign * penS * fb);
                        vn = (bS - aS) * sign;
                        // Impulse only when the cars are closing. Restitution is 0.3 along the
                        // track and 0.5 across it.
                        if (vn < 0f)
                        {
                            var j = -1.3f * vn / (1f / ma + 1f / mb);
                            aS -= j / ma * sign;
                            bS += j / mb * sign;
                        }
                    }
                    else
                    {
                        // Impulse along the lateral axis n = B - A.
                        var sign = dD >= 0f ? 1f : -1f;
                        ca.D -= sign * penD * fa;
                        cb.D += sign * penD * fb;
                        vn = (bD - aD) * sign;
                        if (vn < 0f)
                        {
                            var j = -1.5f * vn / (1f / ma + 1f / mb);
                            aD -= j / ma * sign;
                            bD += j / mb * sign;
                        }
                    }

                    SetTrackVelocity(ca, aS, aD);
                    SetTrackVelocity(cb, bS, bD);

                    // Closing speed before the impulse, along whichever axis won.
                    if (vn < -1f)
                        Emit(RpmEventKind.CarHit, a, b, 0, -vn);
                }
            }
        }

        void Boost(RpmCar c, in RpmInput input)
        {
            // Saturates at the cap so the counter cannot overflow.
            if (c.ContactTicks < ContactTicksCap) c.ContactTicks++;
            if (c.PassCooldown > 0) c.PassCooldown--;

            // Behind, level in the lane with room to spare: the strongest wake
            // any rival offers, and whose it is.
            var drafted = -1;
            var want = 0f;
            if (c.GhostTicks == 0 && !c.OffRoad && c.U >= WakeMinSpeed)
            {
                for (var i = 0; i < CarCount; i++)
                {
                    var o = Cars[i];
                    if (i == c.Index || o.GhostTicks > 0) continue;
                    var gap = Track.Delta(c.S, o.S);
                    // Track.Delta from c to o is positive when o is ahead, so only rivals 5 to 30
                    // m in front count.
                    if (gap < WakeNear || gap > WakeFar) continue;
                    if (Math.Abs(o.D - c.D) > WakeHalfWidth) continue;
                    // Strength is 1 at 5 m, 0.35 at 30 m and 0.675 at 17.5 m.
                    var strength = 1f - 0.65f * (gap - WakeNear) / (WakeFar - WakeNear);
                    if (strength > want) { want = strength; drafted = i; }
                }
            }
            // The same rival has to hold the wake for WakeEnterTicks before the
            // draft builds; a change of rival restarts the count.
            c.WakeTicks = drafted < 0 ? 0 : drafted == c.DraftCar ? c.WakeTicks + 1 : 1;
            c.DraftCar = drafted;

            // The meter builds over DraftBuildSeconds and fades over DraftFadeSeconds.
            const float fillStep = Dt / DraftBuildSeconds;
            const float clearStep = Dt / DraftFadeSeconds;
            if (drafted >= 0 && c.WakeTicks >= WakeEnterTicks)
                c.Draft = c.Draft < want ? Math.Min(want, c.Draft + fillStep) : MoveTowards(c.Draft, want, clearStep);
            else
                c.Draft = MoveTowards(c.Draft, 0f, clearStep);

            // A full draft refills 0.15 nitro per second.
            c.Nitro = Math.Min(1f, c.Nitro + NitroDraftFill * c.Draft * Dt);
            // Nitro needs more than half throttle, a forward gear and a live car,
            // and it starts only from a minimum charge.
            var trying = input.Nitro && input.Throttle > 0.5f && c.Gear > 0 && c.GhostTicks == 0;
            // Hysteresis: starting needs at least 0.05, and staying on needs anything above zero.
            c.NitroOn = trying && (c.NitroOn ? c.Nitro > 0f : c.Nitro >= NitroMinStart);
            // A full tank burns in three seconds.
            if (c.NitroOn) c.Nitro = Math.Max(0f, c.Nitro - Dt / NitroBurnSeconds);
            if (c.CheatEndlessNitro) c.Nitro = 1f;
        }

        /// <summary>
        /// A clean pass: gaining a place with no contact for CleanPassTicks
        /// refills some nitro, at most once per PassCooldownTicks.
        /// </summary>
        void CleanPasses()
        {
            for (var i = 0; i < CarCount; i++)
            {
                var c = Cars[i];
                // A lower Position number means a place was gained since the last Rank.
                if (c.Position < c.PrevPosition && !c.Finished && c.GhostTicks == 0
                    && c.ContactTicks >= CleanPassTicks && c.PassCooldown == 0)
                {
                    c.Nitro = Math.Min(1f, c.Nitro + NitroPassFill);
                    c.PassCooldown = PassCooldownTicks;
                }
                c.PrevPosition = c.Position;
            }
        }

        void Laps(RpmCar c)
        {
            // Negative before the first crossing, then grows steadily across laps.
            c.Progress = (c.Crossings - 1) * Track.Length + c.S;

            // Backing over the line lowers Crossings, so re-crossing it earns nothing.
            if (c.Crossings <= c.MaxCrossings) return;   // counts only new ground
            c.MaxCrossings = c.Crossings;
            // With LapCount 3 the car finishes when MaxCrossings reaches 4.
            var lap = c.MaxCrossings - 1;                // the first crossing is the start
            // The start crossing gives lap 0 and returns here, so lap one is timed from race
            // start, including the run up to the line.
            if (c.Finished || lap <= c.LapsCompleted) return;

            var time = RaceTicks - c.LapStartTick;
            c.LapStartTick = RaceTicks;
            // Guard for LapCount below 1, where the array was given length 1.
            if (c.LapsCompleted < c.LapTicks.Length) c.LapTicks[c.LapsCompleted] = time;
            c.LapsCompleted = lap;
            c.LastLapTicks = time;
            Emit(RpmEventKind.LapCompleted, c.Index, time, lap);

            var personalBest = c.BestLapTicks == 0 || time < c.BestLapTicks;
            if (personalBest)
            {
                c.BestLapTicks = time;
                var record = RaceBestLapTicks == 0 || time < RaceBestLapTicks;
                if (record) { RaceBestLapTicks = time; RaceBestLapCar = c.Index; }
                Emit(RpmEventKind.BestLap, c.Index, record ? 1 : 0, time);
            }

            if (lap >= Options.LapCount)
            {
                c.Finished = true;
                c.FinishTick = RaceTicks;
                // Any reset ghosting ends at the finish, and Collide skips finished cars anyway.
                c.GhostTicks = 0;
            }
            else if (lap == Options.LapCount - 1)
                Emit(RpmEventKind.FinalLap, c.Index, -1, lap + 1);
        }

        /// <summary>Earlier finishers keep earlier places, whatever the race order says.</summary>
        void AssignFinishPlaces()
        {
            while (true)
            {
                RpmCar arriving = null;
                for (var i = 0; i < CarCount; i++)
                {
                    var c = Cars[i];
                    // Among cars finishing on the same tick, more progress gets the earlier place.
                    // The strict comparison gives ties to the lower index.
                    if (c.Finished && c.FinishPlace == 0 && (arriving == null || c.Progress > arriving.Progress))
                        arriving = c;
                }
                if (arriving == null) return;
                arriving.FinishPlace = ++FinishCount;
                Emit(RpmEventKind.Finished, arriving.Index, -1, arriving.FinishPlace);
            }
        }

        void Recovery(RpmCar c, in RpmInput input)
        {
            var pushing = input.Throttle > 0.5f || input.Brake > 0.5f;
            // Pushing yet under 1 m/s for more than 180 ticks, three seconds, counts as stuck.
            c.StuckTicks = pushing && Math.Abs(c.U) < 1f ? c.StuckTicks + 1 : 0;

            GetTrackVelocity(c, out var vS, out _);
            // Flag shows after one second of going backward faster than 2 m/s. The reset comes
            // after ten seconds.
            c.WrongWayTicks = vS < -2f ? c.WrongWayTicks + 1 : 0;
            c.WrongWay = c.WrongWayTicks > WrongWayShowTicks;

            Track.Sample(c.S, out var ts);
            // More than 6 m beyond the shoulder for three seconds triggers a reset.
            c.FarTicks = Math.Abs(c.D) > ts.HalfWidth + ts.Shoulder + FarBeyondEdge ? c.FarTicks + 1 : 0;

            // Reason codes: 1 stuck, 2 wrong way, 3 too far. The first that applies wins.
            var reason = c.StuckTicks > StuckResetTicks ? 1
                       : c.WrongWayTicks > WrongWayResetTicks ? 2
                       : c.FarTicks > FarResetTicks ? 3
                       : 0;
            if (reason == 0) return;

            // Back onto the centre line, nose down the track, level, first gear.
            c.D = 0f;
            c.Psi = 0f;
            c.U = 0f;
            c.W = 0f;
            c.YawRate = 0f;
            c.SteerState = 0f;
            c.Gear = 1;
            c.ShiftTicks = 0;
            // Ghosted for two seconds: no collisions, draft or nitro.
            c.GhostTicks = ResetGhostTicks;
            c.StuckTicks = 0;
            c.WrongWayTicks = 0;
            c.WrongWay = false;
            c.FarTicks = 0;
            c.AiAvoidTicks = 0;
            c.AiReverseTicks = 0;
            c.AiTargetD = 0f;
            c.AiDefendD = 0f;
            c.AiDefendTicks = 0;
            c.AiNitroTicks = 0;
            c.Draft = 0f;
            c.WakeTicks = 0;
            c.DraftCar = -1;
            c.NitroOn = false;
            c.Resets++;
            Emit(RpmEventKind.Reset, c.Index, -1, reason);
        }

        /// <summary>
        /// Order[0] is the lead. Finished cars lead in finish order, then
        /// progress decides, then index.
        /// </summary>
        void Rank()
        {
            for (var i = 0; i < CarCount; i++) Order[i] = i;
            // Four entries: a plain insertion sort.
            for (var i = 1; i < CarCount; i++)
            {
                var key = Order[i];
                var j = i - 1;
                // Ahead never ties, thanks to the index tiebreak, so the order is fully
                // determined.
                while (j >= 0 && Ahead(Cars[key], Cars[Order[j]])) { Order[j + 1] = Order[j]; j--; }
                Order[j + 1] = key;
            }
            for (var i = 0; i < CarCount; i++) Cars[Order[i]].Position = i + 1;
        }

        static bool Ahead(RpmCar a, RpmCar b)
        {
            if (a.Finished != b.Finished) return a.Finished;
            if (a.Finished) return a.FinishPlace < b.FinishPlace;
            if (a.Progress != b.Progress) return a.Progress > b.Progress;
            return a.Index < b.Index;
        }

        /// <summary>World pose of a car, for rendering and the camera.</summary>
        public void GetCarPose(int index, out RpmCarPose p)
        {
            var c = Cars[index];
            Track.Sample(c.S, out var ts);
            p.X = ts.X + ts.RightX * c.D;
            p.Z = ts.Z + ts.RightZ * c.D;
            // The banked surface drops by d*sin(bank) across the road.
            p.Y = ts.Y - c.D * (float)Math.Sin(ts.Bank);
            p.Heading = ts.Heading + c.Psi;
            p.Grade = ts.Grade;
            p.Bank = ts.Bank;
            p.RelativeHeading = c.Psi;
            p.Speed = c.U;
            p.Slip = c.W;
            p.Rpm = c.Rpm;
            p.Gear = c.Gear;
            p.Steer = c.SteerState;
            p.Braking = c.Braking;
            p.OffRoad = c.OffRoad;
            p.Ghost = c.GhostTicks > 0;
            p.Draft = c.Draft;
            p.Nitro = c.NitroOn;
        }

        public uint NextRandom()
        {
            var x = Rng;
            // Xorshift32 with shifts 13/17/5. Any nonzero state stays nonzero.
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            return Rng = x;
        }

        /// <summary>
        /// The top 24 bits give [0, 1) in steps a float holds exactly.
        /// </summary>
        public float NextUnit() => (NextRandom() >> 8) * (1f / (1u << 24));

        public ulong Hash()
        {
            // FNV-1a 64-bit offset basis.
            var h = 14695981039346656037ul;
            h = RpmHash.Mix(h, (int)Seed);
            h = RpmHash.Mix(h, (int)Rng);
            h = RpmHash.Mix(h, Tick);
            h = RpmHash.Mix(h, (int)Phase);
            h = RpmHash.Mix(h, PhaseTicks);
            h = RpmHash.Mix(h, CountdownValue);
            h = RpmHash.Mix(h, RaceTicks);
            h = RpmHash.Mix(h, (int)OverReason);
            h = RpmHash.Mix(h, FinishCount);
            h = RpmHash.Mix(h, RaceBestLapTicks);
            h = RpmHash.Mix(h, RaceBestLapCar);
            h = RpmHash.Mix(h, PlayerIndex);
            h = RpmHash.Mix(h, (int)CpuLevel);
            for (var i = 0; i < CarCount; i++) h = RpmHash.Mix(h, Order[i]);
            // Hash and CopyFrom must cover the same state. A new field has to be added to both, or
            // replays diverge.
            for (var i = 0; i < CarCount; i++) h = Cars[i].Hash(h);
            return h;
        }

        public void CopyFrom(RpmRace o)
        {
            Seed = o.Seed;
            Rng = o.Rng;
            Tick = o.Tick;
            Phase = o.Phase;
            PhaseTicks = o.PhaseTicks;
            CountdownValue = o.CountdownValue;
            RaceTicks = o.RaceTicks;
            OverReason = o.OverReason;
            FinishCount = o.FinishCount;
            RaceBestLapTicks = o.RaceBestLapTicks;
            RaceBestLapCar = o.RaceBestLapCar;
            PlayerIndex = o.PlayerIndex;
            CpuLevel = o.CpuLevel;
            for (var i = 0; i < CarCount; i++)
            {
                Order[i] = o.Order[i];
                Cars[i].CopyFrom(o.Cars[i]);
            }
            // Events are not part of the copied state. The copy starts with an empty queue.
            EventCount = 0;
        }

        void Emit(RpmEventKind kind, int car, int other, int value, float strength = 0f)
        {
            if (EventCount >= MaxEvents) return;   // a tick cannot flood the queue
            ref var e = ref Events[EventCount++];
            e.Kind = kind;
            e.Car = car;
            e.Other = other;
            e.Value = value;
            e.Strength = strength;
        }

        /// <summary>
        /// NaN becomes 0, ranges are clamped, and nitro passes through as given.
        /// </summary>
        static RpmInput Clamp(in RpmInput i) => new RpmInput
        {
            Steer = float.IsNaN(i.Steer) ? 0f : Math.Max(-1f, Math.Min(1f, i.Steer)),
            Throttle = Clamp01(i.Throttle),
            Brake = Clamp01(i.Brake),
            Nitro = i.Nitro,
        };

        static float Clamp01(float v) => float.IsNaN(v) ? 0f : v < 0f ? 0f : v > 1f ? 1f : v;

        public static float MoveTowards(float v, float target, float maxDelta)
        {
            // Never overshoots the target. Expects maxDelta of zero or more.
            if (v < target) { v += maxDelta; return v > target ? target : v; }
            v -= maxDelta; return v < target ? target : v;
        }

        /// <summary>
        /// Result lies in (-pi, pi].
        /// </summary>
        public static float WrapAngle(float a)
        {
            while (a > 3.1415927f) a -= 6.2831855f;
            while (a <= -3.1415927f) a += 6.2831855f;
            return a;
        }
    }
}
