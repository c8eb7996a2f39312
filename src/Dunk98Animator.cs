using System;

namespace InternetCafeIdle
{
    // The 15 Hz poser. Holds each sampled pose for its whole tick and cuts
    // between ticks, blending out of the previous posture on a clip change.
    // Planted feet are kept at their world positions.
    public sealed class Dunk98Animator
    {
        /// <summary>
        /// This is a clip-space height and is compared before scale is applied.
        /// </summary>
        public const float PlantedAnkleHeight = 0.21f;

        public float PhaseOffset;

        Dunk98Clip clip;
        bool mirror;
        float lastClipTime;
        float lastTime;
        bool hasPose;
        /// <summary>
        /// This sentinel, together with hasPose false, forces a resample on the next Update.
        /// </summary>
        int tick = int.MinValue;

        // Clip-space pose for the current tick.
        Dunk98Pose shown;
        bool cutPending;
        bool inBetween;
        float shownSampleTime;

        // Which feet are planted, and where, in world space.
        bool rightPlanted;
        bool leftPlanted;
        Dunk98Vec3 rightWorld;
        Dunk98Vec3 leftWorld;

        public Dunk98Pose Pose;

        public Dunk98Animator(float phaseOffset = 0f)
        {
            PhaseOffset = phaseOffset;
        }

        public Dunk98Clip Clip { get { return clip; } }
        public float SampleTime { get { return shownSampleTime; } }
        public bool InBetween { get { return inBetween; } }

        public void Reset()
        {
            clip = null;
            hasPose = false;
            cutPending = false;
            inBetween = false;
            tick = int.MinValue;
        }

        public Dunk98Pose Update(float time, Dunk98Clip newClip, float clipTime,
                                 Dunk98Vec3 root, float yaw, float scale, bool mirrored = false)
        {
            bool clipChanged = !ReferenceEquals(newClip, clip);
            // Only a one-shot clip whose time moved back by more than 0.0001 counts as a restart.
            // Looping clips wrap back without a cut.
            bool wentBack = !clipChanged && !newClip.Loop && clipTime < lastClipTime - 0.0001f;
            if ((clipChanged || mirrored != mirror) || wentBack)
            {
                // There is no cut on the first update or after Reset, since no earlier pose exists
                // to blend from.
                cutPending = hasPose;
                clip = newClip;
                mirror = mirrored;
            }
            lastClipTime = clipTime;
            lastTime = time;

            int index = TickIndex(time);
            // The pose is resampled once per tick. Between ticks only Compose runs.
            if (!hasPose || index != tick)
            {
                tick = index;
                // Tick-local phase, snapped to the clip's 15 Hz grid.
                float phase = GridTime(clipTime - (time - TickStart(index)));
                Dunk98Pose sampled = clip.Sample(phase);
                if (mirror) sampled = Dunk98Pose.Mirror(sampled);

                if (cutPending)
                {
                    // Blend halfway out of the posture being left, with the
                    // feet at their locked world positions.
                    Dunk98Pose from = shown;
                    // The locked feet are re-expressed against the current root so they hold their
                    // world spots during the blend.
                    from.RFoot = ToClip(Locked(true), root, yaw, scale);
                    from.LFoot = ToClip(Locked(false), root, yaw, scale);
                    // The blended pose lasts one tick. The next tick shows the clip pose alone.
                    shown = Dunk98Pose.Lerp(from, sampled, 0.5f);
                    inBetween = true;
                    cutPending = false;
                }
                else
                {
                    shown = sampled;
                    inBetween = false;
                }
                shownSampleTime = phase;
                hasPose = true;

                // A foot is planted when the root does not rise and the ankle
                // is low enough; remember where it stands in the world.
                float rx, ry, rz;
                clip.RootMotion(clipTime, out rx, out ry, out rz);
                rightPlanted = rz <= 0.001f && shown.RFoot.Y <= PlantedAnkleHeight;
                leftPlanted = rz <= 0.001f && shown.LFoot.Y <= PlantedAnkleHeight;
                rightWorld = ToWorld(shown.RFoot, root, yaw, scale);
                leftWorld = ToWorld(shown.LFoot, root, yaw, scale);
            }

            Pose = Compose(clipTime, root, yaw, scale);
            return Pose;
        }

        // The grid time the pose held for the given clip time was sampled at.
        public float ShownTimeFor(float clipTime)
        {
            // This assumes the clip has advanced at wall-clock rate since the last Update.
            float now = lastTime - (lastClipTime - clipTime);
            return GridTime(clipTime - (now - TickStart(TickIndex(now))));
        }

        // world = root + yawRot * (clipPoint * scale).
        Dunk98Pose Compose(float clipTime, Dunk98Vec3 root, float yaw, float scale)
        {
            Dunk98Pose q = shown;
            float cx, cy, cz;
            clip.RootMotion(clipTime, out cx, out cz, out cy);
            // Mirror the root motion as well.
            if (mirror) cx = -cx;
            float mdx = cx - shown.RootX, mdz = cz - shown.RootZ;
            // Root motion follows clip time every frame while the pose is held. Free feet move by
            // the same root delta, and planted feet are pulled back to their world spots.
            q.RootX = cx; q.RootZ = cz; q.RootY = cy;

            q.RFoot = rightPlanted ? ToClip(rightWorld, root, yaw, scale)
                : new Dunk98Vec3(shown.RFoot.X + mdx, shown.RFoot.Y, shown.RFoot.Z + mdz);
            q.LFoot = leftPlanted ? ToClip(leftWorld, root, yaw, scale)
                : new Dunk98Vec3(shown.LFoot.X + mdx, shown.LFoot.Y, shown.LFoot.Z + mdz);
            return q;
        }

        Dunk98Vec3 Locked(bool right) { return right ? rightWorld : leftWorld; }

        int TickIndex(float time)
        {
            // PhaseOffset is in ticks. An offset of 0.5 shifts tick edges by 1/30 s, and TickStart
            // applies the inverse.
            return (int)Math.Floor(time * 15f + PhaseOffset);
        }

        float TickStart(int index)
        {
            return (index - PhaseOffset) / 15f;
        }

        // Snap a clip time onto the clip's 15 Hz keyframes. +0.501 rather than
        // +0.5 so a grid-aligned fraction can never flip from float error.
        float GridTime(float t)
        {
            t = clip.Wrap(t);
            float g = (float)Math.Floor(t * 15f + 0.501f)
                      / 15f;
            // On a loop the end frame is the same as the first, so it maps to 0.
            if (clip.Loop && g >= clip.Duration - 0.0001f) g = 0f;
            return g;
        }

        static Dunk98Vec3 ToWorld(Dunk98Vec3 clipPoint, Dunk98Vec3 root, float yaw, float scale)
        {
            return root + Dunk98Mat3.RotY(yaw).Mul(clipPoint * scale);
        }

        static Dunk98Vec3 ToClip(Dunk98Vec3 world, Dunk98Vec3 root, float yaw, float scale)
        {
            // MulT undoes the yaw rotation. Scale must not be zero.
            return Dunk98Mat3.RotY(yaw).MulT(world - root) * (1f / scale);
        }
    }
}
