/*
 * Holds a full-body pose as plain numbers, with helpers that build and combine poses. Make fills
 * every field from named defaults, and Lerp blends two poses field by field. Mirror swaps the left
 * and right sides. AnkleOnToes and AnkleShiftOnToes use the foot constants to give how high and
 * how far the ankle pivot moves when a foot pitches onto its ball, toe tip or heel.
 */
namespace InternetCafeIdle
{
    using System;

    /// <summary>
    /// A pose is data: root offsets, pelvis, lean, twist, side, head, both arms and both
    /// feet. Angles are in degrees.
    /// </summary>
    public struct Dunk98Pose
    {
        // Height of the ankle pivot above the ground with the foot flat.
        public const float AnkleHeight = 0.09f;
        public float RootX;
        public float RootZ;
        /// <summary>
        /// Make always writes 0 here, and Lerp blends it like any other field.
        /// </summary>
        public float RootY;
        /// <summary>
        /// Make defaults this to 1.04.
        /// </summary>
        public float PelvisY;
        public float PelvisPitch;
        public float PelvisYaw;
        public float PelvisRoll;
        /// <summary>
        /// Make defaults this to 3 degrees.
        /// </summary>
        public float Lean;
        public float Twist;
        public float Side;
        public float HeadPitch;
        public float HeadYaw;
        // Per arm: forward, out (away from the body), twist, elbow, and wrist.
        public float RFwd;
        public float ROut;
        public float RTwist;
        public float RElbow;
        public float RWrist;
        public float LFwd;
        public float LOut;
        public float LTwist;
        public float LElbow;
        public float LWrist;
        public Dunk98Vec3 RFoot;          // foot root position: placement and stance width
        public Dunk98Vec3 LFoot;
        public float RFootPitch;
        public float LFootPitch;
        public float RFootYaw;
        public float LFootYaw;
        // Foot geometry relative to the ankle pivot: the ball of the foot, the heel behind,
        // and the toe tip ahead and below.
        public const float BallOfFoot = 0.19f;
        public const float Heel = 0.075f;
        public const float ToeTip = 0.215f;
        public const float ToeTipDepth = 0.075f;

        /// <summary>
        /// t is not clamped: t = 0 gives a, t = 1 gives b, and values outside 0–1 extrapolate.
        /// Angles blend as plain numbers, so 350 and 10 at t = 0.5 give 350 + (10 - 350) * 0.5 =
        /// 180, not 0.
        /// </summary>
        public static Dunk98Pose Lerp(Dunk98Pose a, Dunk98Pose b, float t)
        {
            Dunk98Pose r;
            r.RootX = a.RootX + (b.RootX - a.RootX) * t;
            r.RootZ = a.RootZ + (b.RootZ - a.RootZ) * t;
            r.RootY = a.RootY + (b.RootY - a.RootY) * t;
            r.PelvisY = a.PelvisY + (b.PelvisY - a.PelvisY) * t;
            r.PelvisPitch = a.PelvisPitch + (b.PelvisPitch - a.PelvisPitch) * t;
            r.PelvisYaw = a.PelvisYaw + (b.PelvisYaw - a.PelvisYaw) * t;
            r.PelvisRoll = a.PelvisRoll + (b.PelvisRoll - a.PelvisRoll) * t;
            r.Lean = a.Lean + (b.Lean - a.Lean) * t;
            r.Twist = a.Twist + (b.Twist - a.Twist) * t;
            r.Side = a.Side + (b.Side - a.Side) * t;
            r.HeadPitch = a.HeadPitch + (b.HeadPitch - a.HeadPitch) * t;
            r.HeadYaw = a.HeadYaw + (b.HeadYaw - a.HeadYaw) * t;
            r.RFwd = a.RFwd + (b.RFwd - a.RFwd) * t;
            r.ROut = a.ROut + (b.ROut - a.ROut) * t;
            r.RTwist = a.RTwist + (b.RTwist - a.RTwist) * t;
            r.RElbow = a.RElbow + (b.RElbow - a.RElbow) * t;
            r.RWrist = a.RWrist + (b.RWrist - a.RWrist) * t;
            r.LFwd = a.LFwd + (b.LFwd - a.LFwd) * t;
            r.LOut = a.LOut + (b.LOut - a.LOut) * t;
            r.LTwist = a.LTwist + (b.LTwist - a.LTwist) * t;
            r.LElbow = a.LElbow + (b.LElbow - a.LElbow) * t;
            r.LWrist = a.LWrist + (b.LWrist - a.LWrist) * t;
            // Foot positions blend through Dunk98Vec3.Lerp, while every other field uses the same
            // scalar formula.
            r.RFoot = Dunk98Vec3.Lerp(a.RFoot, b.RFoot, t);
            r.LFoot = Dunk98Vec3.Lerp(a.LFoot, b.LFoot, t);
            r.RFootPitch = a.RFootPitch + (b.RFootPitch - a.RFootPitch) * t;
            r.LFootPitch = a.LFootPitch + (b.LFootPitch - a.LFootPitch) * t;
            r.RFootYaw = a.RFootYaw + (b.RFootYaw - a.RFootYaw) * t;
            r.LFootYaw = a.LFootYaw + (b.LFootYaw - a.LFootYaw) * t;
            return r;
        }

        /// <summary>
        /// Every parameter is optional, so Make() alone gives the default pose: arms forward 6, out
        /// 9 and elbows 14; the right foot at (0.14, AnkleHeight, 0.02) and the left at (-0.14,
        /// AnkleHeight, 0); both feet at yaw 8. rootZ comes before rootX, so named arguments avoid
        /// mix-ups.
        /// </summary>
        public static Dunk98Pose Make(float pelvisY = 1.04f, float pelvisPitch = 0, float pelvisYaw = 0,
                                      float pelvisRoll = 0, float lean = 3, float twist = 0, float side = 0,
                                      float headPitch = 0, float headYaw = 0,
                                      float rFwd = 6, float rOut = 9, float rTwist = 0, float rElbow = 14, float rWrist = 6,
                                      float lFwd = 6, float lOut = 9, float lTwist = 0, float lElbow = 14, float lWrist = 6,
                                      float rfX = 0.14f, float rfY = AnkleHeight, float rfZ = 0.02f, float rfPitch = 0, float rfYaw = 8,
                                      float lfX = -0.14f, float lfY = AnkleHeight, float lfZ = 0, float lfPitch = 0, float lfYaw = 8,
                                      float rootZ = 0, float rootX = 0)
        {
            Dunk98Pose p;
            p.RootX = rootX;
            p.RootZ = rootZ;
            p.RootY = 0;
            p.PelvisY = pelvisY;
            p.PelvisPitch = pelvisPitch;
            p.PelvisYaw = pelvisYaw;
            p.PelvisRoll = pelvisRoll;
            p.Lean = lean;
            p.Twist = twist;
            p.Side = side;
            p.HeadPitch = headPitch;
            p.HeadYaw = headYaw;
            p.RFwd = rFwd;
            p.ROut = rOut;
            p.RTwist = rTwist;
            p.RElbow = rElbow;
            p.RWrist = rWrist;
            p.LFwd = lFwd;
            p.LOut = lOut;
            p.LTwist = lTwist;
            p.LElbow = lElbow;
            p.LWrist = lWrist;
            p.RFoot = new Dunk98Vec3(rfX, rfY, rfZ);
            p.LFoot = new Dunk98Vec3(lfX, lfY, lfZ);
            p.RFootPitch = rfPitch;
            p.LFootPitch = lfPitch;
            p.RFootYaw = rfYaw;
            p.LFootYaw = lfYaw;
            return p;
        }

        // One pose, both sides: swap arms and feet, and negate the mirrored axes (root x,
        // pelvis yaw and roll, twist, side, head yaw, foot x).
        public static Dunk98Pose Mirror(Dunk98Pose p)
        {
            // Starting from a copy carries the unmirrored fields over unchanged (RootZ, RootY,
            // PelvisY, PelvisPitch, Lean, HeadPitch). Mirroring twice gives back the original
            // pose.
            Dunk98Pose r = p;
            r.RootX = -p.RootX;
            r.PelvisYaw = -p.PelvisYaw;
            r.PelvisRoll = -p.PelvisRoll;
            r.Twist = -p.Twist;
            r.Side = -p.Side;
            r.HeadYaw = -p.HeadYaw;
            r.RFwd = p.LFwd;
            r.ROut = p.LOut;
            r.RTwist = p.LTwist;
            r.RElbow = p.LElbow;
            r.RWrist = p.LWrist;
            r.LFwd = p.RFwd;
            r.LOut = p.ROut;
            r.LTwist = p.RTwist;
            r.LElbow = p.RElbow;
            r.LWrist = p.RWrist;
            // The sides swap and x is negated, so a right foot at x 0.14 becomes a left foot at
            // -0.14.
            r.RFoot = new Dunk98Vec3(-p.LFoot.X, p.LFoot.Y, p.LFoot.Z);
            r.LFoot = new Dunk98Vec3(-p.RFoot.X, p.RFoot.Y, p.RFoot.Z);
            r.RFootPitch = p.LFootPitch;
            r.LFootPitch = p.RFootPitch;
            r.RFootYaw = p.LFootYaw;
            r.LFootYaw = p.RFootYaw;
            return r;
        }

        // Height of the ankle pivot above the ground for a foot pitched by the given
        // degrees: resting on the ball or the toe tip when pitched forward, on the heel
        // when pitched back.
        public static float AnkleOnToes(float pitch)
        {
            // pitch is in degrees.
            double rad = pitch * Math.PI / 180.0;
            float c = (float)Math.Cos(rad);
            float s = (float)Math.Sin(rad);
            // Pitched forward, the higher of the ball and toe-tip contacts wins. At pitch 0:
            // max(0.09, 0.075) = 0.09, which is AnkleHeight. At pitch 30 (c≈0.866, s=0.5):
            // max(0.1729, 0.1725), so the ball wins.
            if (pitch >= 0f)
            {
                return Math.Max(AnkleHeight * c + BallOfFoot * s, Heel * c + ToeTip * s);
            }
            // Pitched back, the foot rests on the heel. At pitch -20 (c≈0.940, s≈-0.342):
            // 0.09*0.940 + 0.075*0.342 ≈ 0.110.
            return AnkleHeight * c - Heel * s;
        }

        /// <summary>
        /// Both branches return 0 at pitch 0. At pitch 30 the result is 0.09*0.5 + 0.19*(1-0.866) ≈
        /// 0.071. At pitch -20 it is 0.09*(-0.342) + 0.075*(0.940-1) ≈ -0.035.
        /// </summary>
        public static float AnkleShiftOnToes(float pitch)
        {
            double rad = pitch * Math.PI / 180.0;
            float c = (float)Math.Cos(rad);
            float s = (float)Math.Sin(rad);
            if (pitch >= 0f)
            {
                return AnkleHeight * s + BallOfFoot * (1f - c);
            }
            return AnkleHeight * s + Heel * (c - 1f);
        }
    }
}
