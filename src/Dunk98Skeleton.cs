/*
 * Poses a fifteen-bone figure in world space from one Dunk98Pose. Solve builds the Character frame
 * from yaw and root, then chains pelvis, torso and head through Mul, each a local rotation and
 * scaled offset on its parent. Arms hang off the torso the same way, and each leg is placed by
 * two-bone IK from the hip toward a foot target. Each step reads bones written before it, and the
 * query methods only read the Bones left by the last Solve.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The CALDARA rig solved into world transforms, written into <see cref="Bones"/>.
    /// </summary>
    public sealed class Dunk98Skeleton
    {
        // The 15-bone rig, as solved world transforms.
        public const int Pelvis = 0, Torso = 1, Head = 2;
        public const int RUpperArm = 3, RForearm = 4, RHand = 5;
        public const int LUpperArm = 6, LForearm = 7, LHand = 8;
        public const int RThigh = 9, RShin = 10, RFoot = 11;
        public const int LThigh = 12, LShin = 13, LFoot = 14;
        public const int BoneCount = 15;

        // Segment lengths in metres.
        public const float HipHalfWidth = 0.10f, HipDrop = 0.03f, WaistHeight = 0.12f;
        public const float ShoulderHalfWidth = 0.215f, ShoulderHeight = 0.43f, NeckHeight = 0.455f;
        public const float UpperArm = 0.33f, Forearm = 0.30f, HandLength = 0.18f;
        public const float Thigh = 0.48f, Shin = 0.48f;

        public readonly Dunk98Xform[] Bones = new Dunk98Xform[BoneCount];

        /// <summary>World metres per rig unit.</summary>
        public float Scale = 1f;

        /// <summary>How far each foot sole missed its IK target (metres), for debugging.</summary>
        public float RFootError, LFootError;

        /// <summary>
        /// The rig frame: orientation = yaw, origin = root position.
        /// </summary>
        public Dunk98Xform Character;

        public void Solve(Dunk98Pose pose, Dunk98Vec3 rootPosition, float yawDegrees, float scale)
        {
            Scale = scale;
            Character = new Dunk98Xform(Dunk98Mat3.RotY(yawDegrees), rootPosition);
            float s = scale;

            // Pelvis rotation is yaw times pitch times roll. RootY is added to PelvisY here and to
            // the foot targets in SolveLeg, so the whole figure rises with the root.
            Dunk98Mat3 r = Dunk98Mat3.RotY(pose.PelvisYaw).Mul(Dunk98Mat3.RotX(pose.PelvisPitch))
                .Mul(Dunk98Mat3.RotZ(pose.PelvisRoll));
            Bones[Pelvis] = Character.Mul(new Dunk98Xform(r,
                new Dunk98Vec3(pose.RootX * s, (pose.PelvisY + pose.RootY) * s, pose.RootZ * s)));

            r = Dunk98Mat3.RotY(pose.Twist).Mul(Dunk98Mat3.RotX(pose.Lean))
                .Mul(Dunk98Mat3.RotZ(pose.Side));
            Bones[Torso] = Bones[Pelvis].Mul(new Dunk98Xform(r, new Dunk98Vec3(0f, WaistHeight * s, 0f)));

            r = Dunk98Mat3.RotY(pose.HeadYaw).Mul(Dunk98Mat3.RotX(pose.HeadPitch));
            Bones[Head] = Bones[Torso].Mul(new Dunk98Xform(r, new Dunk98Vec3(0f, NeckHeight * s, 0f)));

            // side is +1 for right and -1 for left, mirroring the shoulder offset and the outward
            // and twist angles. SolveArm writes upper arm, forearm and hand into three consecutive
            // slots.
            SolveArm(RUpperArm, 1f, pose.RFwd, pose.ROut, pose.RTwist, pose.RElbow, pose.RWrist, s);
            SolveArm(LUpperArm, -1f, pose.LFwd, pose.LOut, pose.LTwist, pose.LElbow, pose.LWrist, s);

            // Legs run last because they need the pelvis and Character already solved.
            RFootError = SolveLeg(RThigh, 1f, pose.RFoot, pose.RootY, pose.RFootPitch, pose.RFootYaw, s);
            LFootError = SolveLeg(LThigh, -1f, pose.LFoot, pose.RootY, pose.LFootPitch, pose.LFootYaw, s);
        }

        // fwd/out act about the parent's X / side*Z; the twist is about the segment's own
        // length axis.
        private void SolveArm(int upperIndex, float side, float fwd, float outward, float twist,
            float elbow, float wrist, float s)
        {
            Dunk98Mat3 u = Dunk98Mat3.RotX(-fwd).Mul(Dunk98Mat3.RotZ(side * outward))
                .Mul(Dunk98Mat3.RotY(side * twist));
            Bones[upperIndex] = Bones[Torso].Mul(new Dunk98Xform(u,
                new Dunk98Vec3(side * ShoulderHalfWidth * s, ShoulderHeight * s, 0f)));
            // Forearm and hand sit at -Y along their parent by the parent's length, bending about
            // X with the angle negated like fwd.
            Bones[upperIndex + 1] = Bones[upperIndex].Mul(new Dunk98Xform(
                Dunk98Mat3.RotX(-elbow), new Dunk98Vec3(0f, -UpperArm * s, 0f)));
            Bones[upperIndex + 2] = Bones[upperIndex + 1].Mul(new Dunk98Xform(
                Dunk98Mat3.RotX(-wrist), new Dunk98Vec3(0f, -Forearm * s, 0f)));
        }

        private float SolveLeg(int thighIndex, float side, Dunk98Vec3 target, float rootY,
            float footPitch, float footYaw, float s)
        {
            Dunk98Vec3 hip = Bones[Pelvis].Apply(new Dunk98Vec3(side * HipHalfWidth * s, -HipDrop * s, 0f));
            Dunk98Vec3 t = Character.Apply(new Dunk98Vec3(target.X * s,
                (target.Y + rootY) * s, target.Z * s));

            // Knee hint: the legs point the way the character frame faces, turned by the foot yaw.
            Dunk98Mat3 facing = Character.R.Mul(Dunk98Mat3.RotY(side * footYaw));
            Dunk98Vec3 hint = facing.Az;

            float l1 = Thigh * s, l2 = Shin * s;
            Dunk98Vec3 d = t - hip;
            float dist = d.Length();
            float reach = l1 + l2;
            // The distance is clamped just under full reach so the knee never locks straight, and
            // above a small floor so dividing by clamped stays finite. A clamped sole misses the
            // target, and the returned error reports that gap.
            float clamped = Mathf.Clamp(dist, 0.05f * s, reach * 0.9995f);
            // A hip and target at one point give no direction, so the leg falls straight down.
            Dunk98Vec3 axis = dist > 1e-5f ? d * (1f / dist) : new Dunk98Vec3(0f, -1f, 0f);

            // Law of cosines: a is how far along the axis the knee projects, and h is its distance
            // off the axis. With s = 1 and dist 0.8, a = (0.2304 - 0.2304 + 0.64) / 1.6 = 0.4 and
            // h = sqrt(0.2304 - 0.16) ≈ 0.265.
            float a = (l1 * l1 - l2 * l2 + clamped * clamped) / (2f * clamped);
            float h = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - a * a));
            // Removing the hint's component along the leg makes the knee bend toward the facing
            // direction. If the hint runs along the leg nothing remains, so the character's
            // forward is used instead.
            Dunk98Vec3 acrossHint = hint - axis * Dunk98Vec3.Dot(hint, axis);
            if (acrossHint.Length() < 1e-4f)
            {
                acrossHint = Character.R.Az;
            }
            acrossHint = acrossHint.Normalized();

            Dunk98Vec3 knee = hip + axis * a + acrossHint * h;
            Dunk98Vec3 sole = hip + axis * clamped;
            // Thigh and shin are built from the solved points rather than chained from the pelvis.
            // The foot takes the facing plus its pitch, placed at the sole.
            Bones[thighIndex] = new Dunk98Xform(Dunk98Mat3.FromDownFront(knee - hip, hint), hip);
            Bones[thighIndex + 1] = new Dunk98Xform(Dunk98Mat3.FromDownFront(sole - knee, hint), knee);
            Bones[thighIndex + 2] = new Dunk98Xform(facing.Mul(Dunk98Mat3.RotX(footPitch)), sole);

            return (sole - t).Length();
        }

        /// <summary>A point along the solved hand's length axis.</summary>
        public Dunk98Vec3 HandCentre(bool right)
        {
            // The offset is multiplied by Scale like every rig offset, so it stays proportional to
            // the figure.
            return Bones[right ? RHand : LHand].Apply(new Dunk98Vec3(0f, -0.08f * Scale, 0f));
        }

        /// <summary>Lowest world height of the sole box: heel, toe or instep.</summary>
        public float SoleHeight(bool right)
        {
            Dunk98Xform f = Bones[right ? RFoot : LFoot];
            // Three foot points go through the foot transform and the lowest world Y wins, so a
            // pitched foot reports whichever end dips furthest.
            float heel = f.Apply(new Dunk98Vec3(0f, -0.09f * Scale, -0.075f * Scale)).Y;
            float toe = f.Apply(new Dunk98Vec3(0f, -0.09f * Scale, 0.19f * Scale)).Y;
            float instep = f.Apply(new Dunk98Vec3(0f, -0.075f * Scale, ShoulderHalfWidth * Scale)).Y;
            return Math.Min(heel, Math.Min(toe, instep));
        }

        /// <summary>The ankle joint position of a solved foot.</summary>
        public Dunk98Vec3 AnklePosition(bool right)
        {
            // This is the sole point SolveLeg reached after clamping, which can differ from the
            // pose's foot target.
            return Bones[right ? RFoot : LFoot].T;
        }
    }
}
