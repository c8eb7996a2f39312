using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Small math helpers shared by the Shooter98 renderer, simulation and games. Yaw is in
    /// radians, measured from +Z toward +X.
    /// </summary>
    public static class Shooter98Util
    {
        public const float DegToRad = (float)(Math.PI / 180.0);

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Wraps an angle into -π..π.
        /// </summary>
        public static float WrapAngle(float radians)
        {
            const float twoPi = (float)(Math.PI * 2.0);
            radians %= twoPi;
            if (radians > (float)Math.PI) radians -= twoPi;
            else if (radians < -(float)Math.PI) radians += twoPi;
            return radians;
        }

        /// <summary>
        /// The yaw that faces along (dx, dz).
        /// </summary>
        public static float YawOf(float dx, float dz)
        {
            return (float)Math.Atan2(dx, dz);
        }
    }
}
