using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A 3D point or direction of the GLXY model space: +X east, +Y up, +Z north. A mutable
    /// struct, so the model builders can set one field at a time.
    /// </summary>
    public struct SpaceRtsVec3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly SpaceRtsVec3 Up = new SpaceRtsVec3(0f, 1f, 0f);

        public SpaceRtsVec3(float x, float y, float z)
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
        /// A zero vector has no direction, so it comes back as NaN; the renderer treats a NaN
        /// normal as a face turned away.
        /// </summary>
        public SpaceRtsVec3 Normalized()
        {
            return this * (1f / Length());
        }

        public static float Dot(SpaceRtsVec3 a, SpaceRtsVec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static SpaceRtsVec3 Cross(SpaceRtsVec3 a, SpaceRtsVec3 b)
        {
            return new SpaceRtsVec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static SpaceRtsVec3 operator +(SpaceRtsVec3 a, SpaceRtsVec3 b)
        {
            return new SpaceRtsVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static SpaceRtsVec3 operator -(SpaceRtsVec3 a, SpaceRtsVec3 b)
        {
            return new SpaceRtsVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static SpaceRtsVec3 operator -(SpaceRtsVec3 a)
        {
            return new SpaceRtsVec3(-a.X, -a.Y, -a.Z);
        }

        public static SpaceRtsVec3 operator *(SpaceRtsVec3 a, float s)
        {
            return new SpaceRtsVec3(a.X * s, a.Y * s, a.Z * s);
        }
    }
}
