using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A rotation held as its three columns: the local x, y and z axes expressed in the parent
    /// space. Angles are in degrees; RotY(90) turns +Z onto +X, matching Dunk98SimMath's yaw.
    /// </summary>
    public struct Dunk98Mat3
    {
        public Dunk98Vec3 Ax;
        public Dunk98Vec3 Ay;
        public Dunk98Vec3 Az;

        public static readonly Dunk98Mat3 Identity = new Dunk98Mat3(
            new Dunk98Vec3(1f, 0f, 0f), new Dunk98Vec3(0f, 1f, 0f), new Dunk98Vec3(0f, 0f, 1f));

        public Dunk98Mat3(Dunk98Vec3 ax, Dunk98Vec3 ay, Dunk98Vec3 az)
        {
            Ax = ax;
            Ay = ay;
            Az = az;
        }

        /// <summary>Local to parent: the columns weighted by the local coordinates.</summary>
        public Dunk98Vec3 Mul(Dunk98Vec3 v)
        {
            return Ax * v.X + Ay * v.Y + Az * v.Z;
        }

        /// <summary>Parent to local, the transpose: a rotation's inverse.</summary>
        public Dunk98Vec3 MulT(Dunk98Vec3 v)
        {
            return new Dunk98Vec3(Dunk98Vec3.Dot(Ax, v), Dunk98Vec3.Dot(Ay, v), Dunk98Vec3.Dot(Az, v));
        }

        /// <summary>This rotation applied after <paramref name="m"/>: (this × m)·v = this·(m·v).</summary>
        public Dunk98Mat3 Mul(Dunk98Mat3 m)
        {
            return new Dunk98Mat3(Mul(m.Ax), Mul(m.Ay), Mul(m.Az));
        }

        public static Dunk98Mat3 RotX(float degrees)
        {
            float r = degrees * Dunk98SimMath.Rad;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Dunk98Mat3(new Dunk98Vec3(1f, 0f, 0f), new Dunk98Vec3(0f, c, s), new Dunk98Vec3(0f, -s, c));
        }

        public static Dunk98Mat3 RotY(float degrees)
        {
            float r = degrees * Dunk98SimMath.Rad;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Dunk98Mat3(new Dunk98Vec3(c, 0f, -s), new Dunk98Vec3(0f, 1f, 0f), new Dunk98Vec3(s, 0f, c));
        }

        public static Dunk98Mat3 RotZ(float degrees)
        {
            float r = degrees * Dunk98SimMath.Rad;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Dunk98Mat3(new Dunk98Vec3(c, s, 0f), new Dunk98Vec3(-s, c, 0f), new Dunk98Vec3(0f, 0f, 1f));
        }

        /// <summary>
        /// Yaw about Y, then pitch about X, then roll about Z, each in the frame the one before
        /// left: RotY(yaw)·RotX(pitch)·RotZ(roll).
        /// </summary>
        public static Dunk98Mat3 YawPitchRoll(float yaw, float pitch, float roll)
        {
            return RotY(yaw).Mul(RotX(pitch)).Mul(RotZ(roll));
        }

        /// <summary>A facing below zero mirrors X across the wall plane; any other keeps it.</summary>
        public static Dunk98Mat3 Mirror(int facing)
        {
            return facing < 0
                ? new Dunk98Mat3(new Dunk98Vec3(-1f, 0f, 0f), new Dunk98Vec3(0f, 1f, 0f), new Dunk98Vec3(0f, 0f, 1f))
                : Identity;
        }

        /// <summary>
        /// <paramref name="v"/> turned by <paramref name="degrees"/> about the unit
        /// <paramref name="axis"/>, the same hand as RotX/RotY/RotZ (Rodrigues' formula).
        /// </summary>
        public static Dunk98Vec3 RotateAbout(Dunk98Vec3 v, Dunk98Vec3 axis, float degrees)
        {
            float r = degrees * Dunk98SimMath.Rad;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return v * c + Dunk98Vec3.Cross(axis, v) * s + axis * (Dunk98Vec3.Dot(axis, v) * (1f - c));
        }

        /// <summary>
        /// A bone frame whose -Y runs along <paramref name="down"/> (limbs hang along local -Y) and
        /// whose Z leans toward <paramref name="front"/>. A front parallel to down falls back to
        /// world +Z, then +X.
        /// </summary>
        public static Dunk98Mat3 FromDownFront(Dunk98Vec3 down, Dunk98Vec3 front)
        {
            Dunk98Vec3 ay = (-down).Normalized();
            Dunk98Vec3 az = front - ay * Dunk98Vec3.Dot(front, ay);
            if (az.Length() < 1e-5f)
            {
                Dunk98Vec3 fallback = Math.Abs(ay.Z) < 0.9f ? new Dunk98Vec3(0f, 0f, 1f) : new Dunk98Vec3(1f, 0f, 0f);
                az = fallback - ay * Dunk98Vec3.Dot(fallback, ay);
            }
            az = az.Normalized();
            return new Dunk98Mat3(Dunk98Vec3.Cross(ay, az), ay, az);
        }
    }
}
