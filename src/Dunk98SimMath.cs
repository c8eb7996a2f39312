/*
 * Dunk98Rng is a small seeded random generator kept in a mutable struct. Because it is a struct,
 * copying it copies State, and the copy then yields the same sequence as the original.
 * Dunk98SimMath holds ground-plane helpers in degrees, where yaw 0 faces +Z and yaw 90 faces +X.
 * YawOf, FwdX, FwdZ and Rotate all follow that convention.
 */
using System;

namespace InternetCafeIdle
{
    public struct Dunk98Rng
    {
        public ulong State;

        public Dunk98Rng(uint seed)
        {
            // The seed is mixed into State. A zero State would stay zero under the shift-xor steps
            // in Next, so it is replaced with a fixed non-zero value.
            State = 0x9E3779B97F4A7C15UL ^ ((ulong)seed * 0xBF58476D1CE4E5B9UL);
            if (State == 0UL)
            {
                State = 0x2545F4914F6CDD1DUL;
            }
            // Four draws are thrown away before the first value is handed out.
            for (var i = 0; i < 4; i++)
            {
                Next();
            }
        }

        public ulong Next()
        {
            var x = State;
            x ^= x >> 12;
            x ^= x << 25;
            x ^= x >> 27;
            State = x;
            return x * 0x2545F4914F6CDD1DUL;
        }

        public float Value()
        {
            // Keeps the top 24 bits and scales by 2^-24, giving a value in [0, 1) that a float
            // holds exactly.
            return (Next() >> 40) * (1f / 16777216f);
        }

        public float Range(float min, float max)
        {
            return min + ((max - min) * Value());
        }

        /// <summary>
        /// A p of 0 or less is never true, and a p of 1 or more is always true.
        /// </summary>
        public bool Chance(float p)
        {
            return Value() < p;
        }
    }

    public static class Dunk98SimMath
    {
        public const float Rad = 0.017453292f;

        /// <summary>
        /// Direction to degrees: (1, 0) gives 90 and (0, 1) gives 0, matching FwdX and FwdZ.
        /// </summary>
        public static float YawOf(float dx, float dz)
        {
            return (float)(Math.Atan2(dx, dz) * (180.0 / Math.PI));
        }

        public static float FwdX(float yaw)
        {
            return (float)Math.Sin(yaw * Rad);
        }

        public static float FwdZ(float yaw)
        {
            return (float)Math.Cos(yaw * Rad);
        }

        public static float DeltaAngle(float from, float to)
        {
            // C# % keeps the sign of the dividend, so the result is folded into (-180, 180]. For
            // example, from 170 to -170 gives -340, plus 360, which is 20.
            var d = (to - from) % 360f;
            if (d > 180f)
            {
                d -= 360f;
            }
            else if (d <= -180f)
            {
                d += 360f;
            }
            return d;
        }

        public static float Wrap(float yaw)
        {
            return DeltaAngle(0f, yaw);
        }

        /// <summary>
        /// Takes the shortest way round, at most maxStep degrees, and wraps the result.
        /// </summary>
        public static float TurnTowards(float yaw, float target, float maxStep)
        {
            var delta = DeltaAngle(yaw, target);
            if (delta > maxStep)
            {
                delta = maxStep;
            }
            else if (delta < -maxStep)
            {
                delta = -maxStep;
            }
            return Wrap(yaw + delta);
        }

        public static float Dist(float ax, float az, float bx, float bz)
        {
            var dx = bx - ax;
            var dz = bz - az;
            return (float)Math.Sqrt((dx * dx) + (dz * dz));
        }

        public static float Clamp(float v, float min, float max)
        {
            return v < min ? min : v > max ? max : v;
        }

        public static float Clamp01(float v)
        {
            return Clamp(v, 0f, 1f);
        }

        public static Dunk98Vec3 Rotate(Dunk98Vec3 local, float yaw)
        {
            var s = (float)Math.Sin(yaw * Rad);
            var c = (float)Math.Cos(yaw * Rad);
            // Turns a local offset by yaw about Y. For example, (0, 0, 1) at yaw 90 becomes (1, 0,
            // 0), the same as FwdX and FwdZ.
            return new Dunk98Vec3((local.X * c) + (local.Z * s), local.Y, (-local.X * s) + (local.Z * c));
        }
    }
}
