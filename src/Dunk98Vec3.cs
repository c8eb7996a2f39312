using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A plain 3D vector in metres for the CALDARA renderer and simulation: +X right, +Y up, +Z
    /// forward. A mutable struct, so a copy's fields can be set one by one.
    /// </summary>
    public struct Dunk98Vec3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Dunk98Vec3 Zero = new Dunk98Vec3(0f, 0f, 0f);
        public static readonly Dunk98Vec3 Up = new Dunk98Vec3(0f, 1f, 0f);

        public Dunk98Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Length()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        /// <summary>
        /// A zero vector stays zero rather than turning into NaN.
        /// </summary>
        public Dunk98Vec3 Normalized()
        {
            float length = Length();
            return length > 1e-12f ? this * (1f / length) : Zero;
        }

        public static float Dot(Dunk98Vec3 a, Dunk98Vec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Dunk98Vec3 Cross(Dunk98Vec3 a, Dunk98Vec3 b)
        {
            return new Dunk98Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// t is not clamped, so values outside 0..1 extrapolate.
        /// </summary>
        public static Dunk98Vec3 Lerp(Dunk98Vec3 a, Dunk98Vec3 b, float t)
        {
            return new Dunk98Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }

        public static Dunk98Vec3 operator +(Dunk98Vec3 a, Dunk98Vec3 b)
        {
            return new Dunk98Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Dunk98Vec3 operator -(Dunk98Vec3 a, Dunk98Vec3 b)
        {
            return new Dunk98Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Dunk98Vec3 operator -(Dunk98Vec3 a)
        {
            return new Dunk98Vec3(-a.X, -a.Y, -a.Z);
        }

        public static Dunk98Vec3 operator *(Dunk98Vec3 a, float s)
        {
            return new Dunk98Vec3(a.X * s, a.Y * s, a.Z * s);
        }
    }
}
