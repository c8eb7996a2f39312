/*
 * Holds one full-body pose as plain floats and blends two poses field by field. Neutral builds a
 * standing start pose from a body's measurements, and Lerp produces the in-between poses that a
 * clip steps through at any tick rate.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// One pose: the root position plus the joint values of every bone, blended in float
    /// so clips play smoothly at any tick rate.
    /// </summary>
    public struct FatalFightPose
    {
        /// <summary>
        /// Root position of the whole figure, kept apart from the pelvis height in PelvisY.
        /// </summary>
        public float RootX;
        public float RootY;

        public float PelvisY, PelvisYaw, PelvisPitch, PelvisRoll;
        public float AbdomenYaw, AbdomenPitch, AbdomenRoll;
        public float ChestYaw, ChestPitch, ChestRoll;
        public float HeadYaw, HeadPitch, HeadRoll;

        public float RArmFwd, RArmOut, RArmTwist, RElbow, RWrist;
        public float LArmFwd, LArmOut, LArmTwist, LElbow, LWrist;

        /// <summary>
        /// Foot target as a vector. Neutral puts the right foot at negative z and the left at
        /// positive z, each HipHalfWidth from the centre.
        /// </summary>
        public Dunk98Vec3 RFoot;
        public float RFootOut, RFootPitch, RKneeOut;

        public Dunk98Vec3 LFoot;
        public float LFootOut, LFootPitch, LKneeOut;

        /// <summary>Standing neutral pose for this body: hips just below standing hip height and
        /// feet planted under the hips.</summary>
        public static FatalFightPose Neutral(FatalFightBody body)
        {
            // Every field not named here starts at zero, including the root, spine and head
            // angles. With a StandingHipHeight of 1.0, the pelvis sits at 0.99.
            return new FatalFightPose
            {
                PelvisY = body.StandingHipHeight - 0.01f,
                RArmOut = 8f, LArmOut = 8f,
                RElbow = 10f, LElbow = 10f,
                RFoot = new Dunk98Vec3(0f, 0f, -body.HipHalfWidth),
                LFoot = new Dunk98Vec3(0f, 0f, body.HipHalfWidth),
            };
        }

        /// <summary>
        /// t is not clamped: 0 returns a, 1 returns b, and values outside 0..1 extrapolate. Angles
        /// blend as plain numbers with no wrap-around, so a yaw going from -170 to 170 at t = 0.5
        /// gives 0 rather than 180.
        /// </summary>
        public static FatalFightPose Lerp(FatalFightPose a, FatalFightPose b, float t)
        {
            // Each pose field has to appear here, because a field left out comes back as zero
            // whatever a and b hold.
            return new FatalFightPose
            {
                RootX = a.RootX + (b.RootX - a.RootX) * t,
                RootY = a.RootY + (b.RootY - a.RootY) * t,
                PelvisY = a.PelvisY + (b.PelvisY - a.PelvisY) * t,
                PelvisYaw = a.PelvisYaw + (b.PelvisYaw - a.PelvisYaw) * t,
                PelvisPitch = a.PelvisPitch + (b.PelvisPitch - a.PelvisPitch) * t,
                PelvisRoll = a.PelvisRoll + (b.PelvisRoll - a.PelvisRoll) * t,
                AbdomenYaw = a.AbdomenYaw + (b.AbdomenYaw - a.AbdomenYaw) * t,
                AbdomenPitch = a.AbdomenPitch + (b.AbdomenPitch - a.AbdomenPitch) * t,
                AbdomenRoll = a.AbdomenRoll + (b.AbdomenRoll - a.AbdomenRoll) * t,
                ChestYaw = a.ChestYaw + (b.ChestYaw - a.ChestYaw) * t,
                ChestPitch = a.ChestPitch + (b.ChestPitch - a.ChestPitch) * t,
                ChestRoll = a.ChestRoll + (b.ChestRoll - a.ChestRoll) * t,
                HeadYaw = a.HeadYaw + (b.HeadYaw - a.HeadYaw) * t,
                HeadPitch = a.HeadPitch + (b.HeadPitch - a.HeadPitch) * t,
                HeadRoll = a.HeadRoll + (b.HeadRoll - a.HeadRoll) * t,
                RArmFwd = a.RArmFwd + (b.RArmFwd - a.RArmFwd) * t,
                RArmOut = a.RArmOut + (b.RArmOut - a.RArmOut) * t,
                RArmTwist = a.RArmTwist + (b.RArmTwist - a.RArmTwist) * t,
                RElbow = a.RElbow + (b.RElbow - a.RElbow) * t,
                RWrist = a.RWrist + (b.RWrist - a.RWrist) * t,
                LArmFwd = a.LArmFwd + (b.LArmFwd - a.LArmFwd) * t,
                LArmOut = a.LArmOut + (b.LArmOut - a.LArmOut) * t,
                LArmTwist = a.LArmTwist + (b.LArmTwist - a.LArmTwist) * t,
                LElbow = a.LElbow + (b.LElbow - a.LElbow) * t,
                LWrist = a.LWrist + (b.LWrist - a.LWrist) * t,
                RFoot = Dunk98Vec3.Lerp(a.RFoot, b.RFoot, t),
                RFootOut = a.RFootOut + (b.RFootOut - a.RFootOut) * t,
                RFootPitch = a.RFootPitch + (b.RFootPitch - a.RFootPitch) * t,
                RKneeOut = a.RKneeOut + (b.RKneeOut - a.RKneeOut) * t,
                LFoot = Dunk98Vec3.Lerp(a.LFoot, b.LFoot, t),
                LFootOut = a.LFootOut + (b.LFootOut - a.LFootOut) * t,
                LFootPitch = a.LFootPitch + (b.LFootPitch - a.LFootPitch) * t,
                LKneeOut = a.LKneeOut + (b.LKneeOut - a.LKneeOut) * t,
            };
        }
    }
}
