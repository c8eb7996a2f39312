using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Drives the motion clips off one shared timeline.
    ///
    /// <para>
    /// Everything reads the same global clock; an instance contributes only a fixed phase
    /// offset. The displayed pose is held until the global 15 Hz boundary crosses, so motion
    /// steps at a fixed tick rather than at display rate.
    /// </para>
    ///
    /// <para>
    /// When the clip changes, or a non-looping clip is started again from its beginning, and
    /// the new clip asks for <see cref="FatalFightClip.InBetweenOnEnter"/>, the first tick shows
    /// the midpoint between the pose on screen and the new pose rather than cutting.
    /// </para>
    /// </summary>
    public sealed class FatalFightAnimator
    {
        FatalFightClip shownClip;
        float lastClipTime;
        FatalFightPose shown;
        bool pendingCut;
        bool inBetween;
        long lastTick = long.MinValue;

        /// <summary>The phase is what keeps several fighters from walking in unison.</summary>
        public float PhaseOffset;

        public FatalFightAnimator(float phaseOffset)
        {
            PhaseOffset = phaseOffset;
        }

        public FatalFightPose Pose
        {
            get { return shown; }
        }

        public bool InBetween
        {
            get { return inBetween; }
        }

        public FatalFightClip Clip
        {
            get { return shownClip; }
        }

        /// <summary>Advance to the tick containing <paramref name="globalTime"/>. The first call
        /// after construction or <see cref="Reset"/> shows <paramref name="clip"/> at
        /// <paramref name="clipTime"/> without the in-between tick, since there is no old clip
        /// to blend out of.</summary>
        public FatalFightPose Update(float globalTime, FatalFightClip clip, float clipTime)
        {
            // A new clip value, or a non-looping clip that has been asked to start again,
            // both mean: blend out of what is on screen rather than cutting in.
            var restarted = clip == shownClip && !clip.Loop && clipTime + 0.0001f < lastClipTime;
            // The 0.0001 margin stops float noise in an unchanged time from reading as a restart.
            // A looping clip wrapping back to 0 is not a restart. clip must not be null, because
            // clip.Loop is read before the null branch.
            if (shownClip != null && (clip != shownClip || restarted))
            {
                pendingCut = true;
            }
            // This is updated on every call, not just on tick boundaries.
            lastClipTime = clipTime;

            // The phase is in ticks, not seconds. Example: globalTime 1.0 with phase 0.5 gives
            // floor(15.5) = 15, so 0.5 shifts every boundary by 1/30 s.
            var tick = (long)Math.Floor((globalTime * 15f) + PhaseOffset);

            if (shownClip == null)
            {
                shown = clip.Sample(clipTime);
                shownClip = clip;
                lastTick = tick;
                pendingCut = false;
                inBetween = false;
                return shown;
            }

            // Between boundaries clipTime is ignored. A clip change made now is kept in pendingCut
            // until the next tick.
            if (tick == lastTick)
            {
                return shown;
            }
            lastTick = tick;

            var target = clip.Sample(clipTime);
            // With !inBetween, two quick changes never give two blended ticks in a row. The
            // midpoint lasts exactly one tick.
            if (pendingCut && clip.InBetweenOnEnter && !inBetween)
            {
                shown = FatalFightPose.Lerp(shown, target, 0.5f);
                inBetween = true;
            }
            else
            {
                shown = target;
                inBetween = false;
            }
            pendingCut = false;
            // shownClip changes only on a boundary, so the change test compares against the clip
            // last drawn.
            shownClip = clip;
            return shown;
        }

        public void Reset()
        {
            // The shown pose and lastClipTime are kept. Pose returns the old pose until the next
            // Update, which then samples without a blend.
            lastTick = long.MinValue;
            shownClip = null;
            pendingCut = false;
            inBetween = false;
        }
    }
}
