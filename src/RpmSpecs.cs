/*
 * Holds per-car driving and engine tuning and a fixed table of three cars. Build derives the
 * per-gear arrays from TopSpeed and Gears, so it must run after those are set; the table
 * constructor calls it on each object initializer. IndexOf finds a car by Id with a linear scan.
 */
using System;
using InternetCafeIdle;

namespace InternetCafeIdle
{
    public sealed class RpmCarSpec
    {
        public string Id;                       // stable id
        public float TopSpeed;                  // m/s
        public float Accel;                     // m/s^2
        public float BrakeDecel;                // m/s^2 braking
        public float Grip;
        public float TurnRate;
        public float Mass;                      // kg
        public float Length = 4.3f;             // m
        public float Width = 1.85f;             // m
        public int Gears;                       // 5..6
        public float IdleRpm;
        public float RedlineRpm;

        /// <summary>Gear cut speed (m/s) per gear.</summary>
        public float[] GearTop;
        /// <summary>Per-gear acceleration relative to gear 1: sqrt(top(1)/top(g)).</summary>
        public float[] GearPull;

        /// <summary>
        /// GearTop[g] = TopSpeed*1.04*((g+1)/Gears)^0.8, so top gear cuts 4% above TopSpeed. For
        /// Strega (71, 6 gears) top gear is 73.84 and gear 1 is about 17.6; GearPull is 1 in gear 1
        /// and sqrt(17.6/73.84), about 0.49, in top gear. Returns this so it chains in
        /// initializers.
        /// </summary>
        public RpmCarSpec Build()
        {
            GearTop = new float[Gears];
            GearPull = new float[Gears];
            for (int g = 0; g < Gears; g++)
                GearTop[g] = TopSpeed * 1.04f * (float)Math.Pow((double)(g + 1) / Gears, 0.8);
            for (int g = 0; g < Gears; g++)
                GearPull[g] = (float)Math.Sqrt(GearTop[0] / GearTop[g]);
            return this;
        }
    }

    /// <summary>
    /// The three cars.
    /// </summary>
    public sealed class RpmCarTable
    {
        public readonly RpmCarSpec[] Specs;

        public const string Strega = "strega";
        public const string Ironside = "ironside";
        public const string Lumen = "lumen";

        public RpmCarTable()
        {
            // Array order fixes the indices: Strega 0, Ironside 1, Lumen 2.
            Specs = new[]
            {
                new RpmCarSpec { Id = Strega,    TopSpeed = 71f, Accel = 7.2f, BrakeDecel = 13f, Grip = 19f,   TurnRate = 1.9f, Mass = 1250f, Gears = 6, IdleRpm = 900f, RedlineRpm = 7600f }.Build(),
                new RpmCarSpec { Id = Ironside,  TopSpeed = 77f, Accel = 6.3f, BrakeDecel = 12f, Grip = 17.5f, TurnRate = 1.7f, Mass = 1550f, Gears = 5, IdleRpm = 850f, RedlineRpm = 7000f, Length = 4.6f, Width = 1.9f }.Build(),
                new RpmCarSpec { Id = Lumen,     TopSpeed = 65f, Accel = 7.7f, BrakeDecel = 14f, Grip = 21f,   TurnRate = 2.1f, Mass = 1000f, Gears = 5, IdleRpm = 950f, RedlineRpm = 8000f, Length = 4f, Width = 1.75f }.Build(),
            };
        }

        public int Count => Specs.Length;
        /// <summary>
        /// Uses ordinal string equality, returns the first match, and returns -1 when no Id
        /// matches.
        /// </summary>
        public int IndexOf(string id) { for (int i = 0; i < Specs.Length; i++) if (Specs[i].Id == id) return i; return -1; }
    }
}
