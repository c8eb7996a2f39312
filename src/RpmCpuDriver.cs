using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The CPU drivers. Each car follows a racing line towards the inside of the coming bend, at a
    /// speed the bend allows and its skill scales, steps round slower cars ahead, blocks a car
    /// closing from behind, backs out when stuck, and spends nitro on the straights.
    ///
    /// Deterministic like the race: it reads only the race state and the car's Ai* fields, and
    /// the tables below are built once from the track and the car table.
    /// </summary>
    public sealed class RpmCpuDriver
    {
        public const float LineLookahead = 40f;
        public const float LineMargin = 2f;
        public const float CornerMargin = 0.92f;
        public const float BrakeShare = 0.55f;
        public const float AvoidAhead = 18f;
        public const float AvoidWidth = 2.4f;
        public const float AvoidOffset = 3f;
        public const int AvoidTicks = 30;
        public const float DefendBehind = 12f;
        public const int DefendTicks = 45;
        public const int StuckBackTicks = 60;
        public const int ReverseTicks = 60;
        public const float NitroStraight = 0.002f;
        public const int NitroTicks = 90;

        readonly RpmTrack track;
        readonly RpmCarTable table;

        // Per spec and track sample: the fastest the car can take that point, braking for what
        // comes after it included.
        readonly float[][] speedLimit;

        public RpmCpuDriver(RpmTrack track, RpmCarTable carTable)
        {
            this.track = track ?? throw new ArgumentNullException(nameof(track));
            table = carTable ?? throw new ArgumentNullException(nameof(carTable));
            speedLimit = new float[table.Count][];
            for (var i = 0; i < table.Count; i++) speedLimit[i] = BuildSpeedLimit(table.Specs[i]);
        }

        /// <summary>The mean skill of a level: the share of each corner's limit the CPU cars use.</summary>
        public static float SkillMean(RpmCpuLevel level)
        {
            switch (level)
            {
                case RpmCpuLevel.Easy: return 0.84f;
                case RpmCpuLevel.Hard: return 0.99f;
                default: return 0.92f;
            }
        }

        float[] BuildSpeedLimit(RpmCarSpec spec)
        {
            var n = track.SampleCount;
            var v = new float[n];
            for (var i = 0; i < n; i++)
            {
                // Following the bend needs a yaw rate of v * kappa, which RpmRace.YawLimit caps
                // both by the turn rate and by 1.3 * grip / v.
                var k = Math.Abs(track.Curvature[i]);
                var limit = spec.TopSpeed;
                if (k > 1e-5f)
                    limit = Math.Min(limit, Math.Min(spec.TurnRate / k, (float)Math.Sqrt(1.3f * spec.Grip / k)));
                v[i] = limit * CornerMargin;
            }
            // Backwards twice round the loop: each point is no faster than the car can brake from
            // to make the next one.
            var decel = spec.BrakeDecel * BrakeShare;
            for (var pass = 0; pass < 2 * n; pass++)
            {
                var i = n - 1 - pass % n;
                var next = v[(i + 1) % n];
                var reach = (float)Math.Sqrt(next * next + 2f * decel * track.Step);
                if (v[i] > reach) v[i] = reach;
            }
            return v;
        }

        /// <summary>The input for car `index` this tick.</summary>
        public void Drive(RpmRace race, int index, out RpmInput input)
        {
            var car = race.Cars[index];
            input = default;
            track.Sample(car.S, out var ts);
            var spec = car.Spec;

            if (Reverse(car, out input)) return;

            // The line: towards the inside of the bend ahead, kept off the shoulders.
            var room = Math.Max(0f, ts.HalfWidth - LineMargin);
            var kAhead = track.CurvatureAt(car.S + LineLookahead);
            var line = Clamp(kAhead * 600f, -room, room);
            if (car.AiAvoidTicks > 0) car.AiAvoidTicks--;
            if (car.AiDefendTicks > 0) car.AiDefendTicks--;
            Traffic(race, car, room, ref line);
            if (car.AiAvoidTicks == 0)
                car.AiTargetD = car.AiDefendTicks > 0 ? Clamp(car.AiDefendD, -room, room) : line;
            car.AiTargetD = Clamp(car.AiTargetD, -room, room);

            // Steering: the bend's own yaw, plus a turn towards the line over the look-ahead.
            var speed = Math.Abs(car.U);
            var grip = spec.Grip * (car.OffRoad ? 0.6f : car.OnShoulder ? 0.9f : 1f);
            var yawLimit = Math.Max(0.05f, RpmRace.YawLimit(spec, Math.Max(speed, 1f), grip));
            var feed = ts.Curvature * Math.Max(speed, 1f) / yawLimit;
            var reach = Math.Max(10f, speed * 0.8f);
            var wantPsi = (float)Math.Atan2(car.AiTargetD - car.D, reach);
            input.Steer = Clamp(feed + 2.5f * (wantPsi - car.Psi), -1f, 1f);

            // Speed: the limit a little ahead, scaled by skill; the cheat factor slows the target too.
            var target = Limit(car, car.S + Math.Max(5f, speed * 0.3f)) * car.AiSkill;
            target = Math.Min(target, spec.TopSpeed * car.CheatTopSpeedFactor);
            if (car.OffRoad) target = Math.Min(target, spec.TopSpeed * 0.5f);
            if (speed < target) input.Throttle = 1f;
            else if (speed > target + 1.5f) input.Brake = Clamp((speed - target) / 6f, 0f, 1f);
            else input.Throttle = 0.3f;

            // Nitro: a burst on a straight with charge to spend.
            if (car.AiNitroTicks > 0) car.AiNitroTicks--;
            else if (Math.Abs(kAhead) < NitroStraight && Math.Abs(ts.Curvature) < NitroStraight
                     && car.Nitro >= RpmRace.NitroMinStart * 4f && speed > spec.TopSpeed * 0.5f
                     && race.NextUnit() < car.AiSkill * 0.05f)
                car.AiNitroTicks = NitroTicks;
            input.Nitro = car.AiNitroTicks > 0 && input.Throttle >= 1f;
        }

        /// <summary>Pushing but going nowhere for a second: back out, wheel against the nose, for a second.</summary>
        bool Reverse(RpmCar car, out RpmInput input)
        {
            input = default;
            if (car.AiReverseTicks == 0 && car.StuckTicks > StuckBackTicks && car.GhostTicks == 0)
                car.AiReverseTicks = ReverseTicks;
            if (car.AiReverseTicks == 0) return false;
            car.AiReverseTicks--;
            input.Brake = 1f;
            input.Steer = car.Psi > 0f ? 1f : -1f;
            return true;
        }

        /// <summary>
        /// A slower car close ahead in the lane is passed on the side with more room; a car closing
        /// from behind is blocked by taking its line.
        /// </summary>
        void Traffic(RpmRace race, RpmCar car, float room, ref float line)
        {
            for (var i = 0; i < RpmRace.CarCount; i++)
            {
                var o = race.Cars[i];
                if (o == car || o.GhostTicks > 0 || car.GhostTicks > 0) continue;
                var gap = track.Delta(car.S, o.S);
                var side = o.D - car.D;
                if (gap > 0f && gap < AvoidAhead && Math.Abs(side) < AvoidWidth && o.U < car.U)
                {
                    // The side away from the other car, unless that runs out of road.
                    var left = o.D - AvoidOffset;
                    var right = o.D + AvoidOffset;
                    var pick = side >= 0f ? left : right;
                    if (pick < -room || pick > room) pick = side >= 0f ? right : left;
                    car.AiTargetD = Clamp(pick, -room, room);
                    car.AiAvoidTicks = AvoidTicks;
                }
                else if (gap < 0f && gap > -DefendBehind && o.U > car.U && car.AiDefendTicks == 0
                         && car.AiAvoidTicks == 0 && car.Position < o.Position)
                {
                    car.AiDefendD = (o.D + line) * 0.5f;
                    car.AiDefendTicks = DefendTicks;
                }
            }
        }

        float Limit(RpmCar car, float s)
        {
            var v = speedLimit[Math.Min(car.SpecIndex, speedLimit.Length - 1)];
            var i = track.SampleIndex(s, out var t);
            var a = v[i % v.Length];
            var b = v[(i + 1) % v.Length];
            return a + (b - a) * t;
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
