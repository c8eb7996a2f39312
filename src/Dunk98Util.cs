namespace InternetCafeIdle
{
    /// <summary>Small helpers the CALDARA clip and ball code share.</summary>
    public static class Dunk98Util
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        /// <summary>The ground-plane unit vector a yaw in degrees faces: 0 is +Z, 90 is +X.</summary>
        public static Dunk98Vec3 YawForward(float yawDegrees)
        {
            return new Dunk98Vec3(Dunk98SimMath.FwdX(yawDegrees), 0f, Dunk98SimMath.FwdZ(yawDegrees));
        }
    }
}
