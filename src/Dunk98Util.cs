namespace InternetCafeIdle
{
    /// <summary>Small helpers the CALDARA clip and ball code and the FATAL FIGHT fighters and camera share.</summary>
    public static class Dunk98Util
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        /// <summary>t is not clamped, so values outside 0..1 extrapolate.</summary>
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Eases <paramref name="current"/> toward <paramref name="target"/>: each second closes
        /// the gap by the factor e^-rate, whatever the step, so it never overshoots.
        /// </summary>
        public static float Approach(float current, float target, float rate, float dt)
        {
            return target + (current - target) * (float)System.Math.Exp(-rate * dt);
        }

        /// <summary>The ground-plane unit vector a yaw in degrees faces: 0 is +Z, 90 is +X.</summary>
        public static Dunk98Vec3 YawForward(float yawDegrees)
        {
            return new Dunk98Vec3(Dunk98SimMath.FwdX(yawDegrees), 0f, Dunk98SimMath.FwdZ(yawDegrees));
        }
    }
}
