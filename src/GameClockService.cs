using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Runs the cafe calendar: real seconds passed to Tick add up to whole game minutes, which are
    /// handed to the runtime in one AdvanceGameTime call per tick.
    /// </summary>
    public sealed class GameClockService
    {
        /// <summary>
        /// One real second is one game minute, so a game day lasts 24 real minutes.
        /// </summary>
        public const float RealSecondsPerGameMinute = 1f;

        private readonly GameRuntimeState state;
        private readonly InternetCafeRuntime runtime;
        private float accumulatedSeconds;

        public GameClockService(GameRuntimeState state, InternetCafeRuntime runtime)
        {
            this.state = state ?? throw new ArgumentNullException(nameof(state));
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public RuntimeGameTime CurrentTime => state.CurrentTime;

        /// <summary>
        /// Zero or negative deltas are ignored. The part of a minute left over is kept for the
        /// next tick.
        /// </summary>
        public void Tick(float deltaSeconds)
        {
            if (deltaSeconds <= 0f)
            {
                return;
            }

            accumulatedSeconds += deltaSeconds;
            int minutes = (int)(accumulatedSeconds / RealSecondsPerGameMinute);
            if (minutes <= 0)
            {
                return;
            }

            accumulatedSeconds -= minutes * RealSecondsPerGameMinute;
            runtime.AdvanceGameTime(state.CurrentTime.AddMinutes(minutes), minutes);
        }
    }
}
