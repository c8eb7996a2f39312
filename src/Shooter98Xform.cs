using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A 3×4 affine transform for the Shooter98 renderer: a 3×3 part (row-major, M row column)
    /// then a translation. Yaw turns +Z toward +X; Euler angles compose yaw × pitch × roll, so
    /// pitch reads back as asin(-M12).
    /// </summary>
    public struct Shooter98Xform
    {
        public float M00, M01, M02;
        public float M10, M11, M12;
        public float M20, M21, M22;
        public float Tx, Ty, Tz;

        public static Shooter98Xform Translation(float x, float y, float z)
        {
            return new Shooter98Xform { M00 = 1f, M11 = 1f, M22 = 1f, Tx = x, Ty = y, Tz = z };
        }

        /// <summary>
        /// An upright object at (x, y, z) turned by yaw radians.
        /// </summary>
        public static Shooter98Xform FromPositionYaw(float x, float y, float z, float yaw)
        {
            float sin = (float)Math.Sin(yaw);
            float cos = (float)Math.Cos(yaw);
            return new Shooter98Xform { M00 = cos, M02 = sin, M11 = 1f, M20 = -sin, M22 = cos, Tx = x, Ty = y, Tz = z };
        }

        /// <summary>
        /// Yaw × pitch × roll in degrees; positive pitch tips +Z down.
        /// </summary>
        public static Shooter98Xform FromEulerDegrees(float pitch, float yaw, float roll, float x, float y, float z)
        {
            double p = pitch * Math.PI / 180.0, h = yaw * Math.PI / 180.0, r = roll * Math.PI / 180.0;
            float sp = (float)Math.Sin(p), cp = (float)Math.Cos(p);
            float sh = (float)Math.Sin(h), ch = (float)Math.Cos(h);
            float sr = (float)Math.Sin(r), cr = (float)Math.Cos(r);
            Shooter98Xform m;
            m.M00 = ch * cr + sh * sp * sr;
            m.M01 = -ch * sr + sh * sp * cr;
            m.M02 = sh * cp;
            m.M10 = cp * sr;
            m.M11 = cp * cr;
            m.M12 = -sp;
            m.M20 = -sh * cr + ch * sp * sr;
            m.M21 = sh * sr + ch * sp * cr;
            m.M22 = ch * cp;
            m.Tx = x;
            m.Ty = y;
            m.Tz = z;
            return m;
        }

        /// <summary>
        /// parent × child: the child's local transform lands in the parent's space.
        /// </summary>
        public static Shooter98Xform Combine(in Shooter98Xform a, in Shooter98Xform b)
        {
            Shooter98Xform m;
            m.M00 = a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20;
            m.M01 = a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21;
            m.M02 = a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22;
            m.M10 = a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20;
            m.M11 = a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21;
            m.M12 = a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22;
            m.M20 = a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20;
            m.M21 = a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21;
            m.M22 = a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22;
            m.Tx = a.M00 * b.Tx + a.M01 * b.Ty + a.M02 * b.Tz + a.Tx;
            m.Ty = a.M10 * b.Tx + a.M11 * b.Ty + a.M12 * b.Tz + a.Ty;
            m.Tz = a.M20 * b.Tx + a.M21 * b.Ty + a.M22 * b.Tz + a.Tz;
            return m;
        }

        public Dunk98Vec3 Point(Dunk98Vec3 p)
        {
            return new Dunk98Vec3(
                M00 * p.X + M01 * p.Y + M02 * p.Z + Tx,
                M10 * p.X + M11 * p.Y + M12 * p.Z + Ty,
                M20 * p.X + M21 * p.Y + M22 * p.Z + Tz);
        }

        /// <summary>
        /// Turns a direction by the 3×3 part only.
        /// </summary>
        public Dunk98Vec3 Direction(Dunk98Vec3 d)
        {
            return new Dunk98Vec3(
                M00 * d.X + M01 * d.Y + M02 * d.Z,
                M10 * d.X + M11 * d.Y + M12 * d.Z,
                M20 * d.X + M21 * d.Y + M22 * d.Z);
        }
    }
}
