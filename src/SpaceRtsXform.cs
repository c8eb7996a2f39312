using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// An affine transform of the model space: Point maps p to Ax * p.X + Ay * p.Y + Az * p.Z + T,
    /// so Ax, Ay and Az are where the unit axes land and T is where the origin lands.
    /// a.Then(b) applies a first, then b.
    /// </summary>
    public struct SpaceRtsXform
    {
        public SpaceRtsVec3 Ax;
        public SpaceRtsVec3 Ay;
        public SpaceRtsVec3 Az;
        public SpaceRtsVec3 T;

        public static readonly SpaceRtsXform Identity = Scale(1f, 1f, 1f);

        public SpaceRtsVec3 Point(SpaceRtsVec3 p)
        {
            return Direction(p) + T;
        }

        public SpaceRtsXform Then(SpaceRtsXform next)
        {
            return new SpaceRtsXform { Ax = next.Direction(Ax), Ay = next.Direction(Ay), Az = next.Direction(Az), T = next.Point(T) };
        }

        private SpaceRtsVec3 Direction(SpaceRtsVec3 p)
        {
            return Ax * p.X + Ay * p.Y + Az * p.Z;
        }

        public static SpaceRtsXform Scale(float x, float y, float z)
        {
            return new SpaceRtsXform
            {
                Ax = new SpaceRtsVec3(x, 0f, 0f),
                Ay = new SpaceRtsVec3(0f, y, 0f),
                Az = new SpaceRtsVec3(0f, 0f, z)
            };
        }

        public static SpaceRtsXform Translate(float x, float y, float z)
        {
            SpaceRtsXform xform = Identity;
            xform.T = new SpaceRtsVec3(x, y, z);
            return xform;
        }

        /// <summary>
        /// Turns about X: +Y toward +Z.
        /// </summary>
        public static SpaceRtsXform RotateX(float degrees)
        {
            float c = Cos(degrees), s = Sin(degrees);
            return new SpaceRtsXform { Ax = new SpaceRtsVec3(1f, 0f, 0f), Ay = new SpaceRtsVec3(0f, c, s), Az = new SpaceRtsVec3(0f, -s, c) };
        }

        /// <summary>
        /// Turns about the vertical, clockwise seen from above: 90 degrees takes +Z (north) to
        /// +X (east), as facings run clockwise from north.
        /// </summary>
        public static SpaceRtsXform RotateY(float degrees)
        {
            float c = Cos(degrees), s = Sin(degrees);
            return new SpaceRtsXform { Ax = new SpaceRtsVec3(c, 0f, -s), Ay = new SpaceRtsVec3(0f, 1f, 0f), Az = new SpaceRtsVec3(s, 0f, c) };
        }

        /// <summary>
        /// Turns about Z: +X toward +Y.
        /// </summary>
        public static SpaceRtsXform RotateZ(float degrees)
        {
            float c = Cos(degrees), s = Sin(degrees);
            return new SpaceRtsXform { Ax = new SpaceRtsVec3(c, s, 0f), Ay = new SpaceRtsVec3(-s, c, 0f), Az = new SpaceRtsVec3(0f, 0f, 1f) };
        }

        private static float Cos(float degrees)
        {
            return (float)Math.Cos(degrees * Math.PI / 180.0);
        }

        private static float Sin(float degrees)
        {
            return (float)Math.Sin(degrees * Math.PI / 180.0);
        }
    }
}
