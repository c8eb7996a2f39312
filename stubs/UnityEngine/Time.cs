// Stand-in for the Unity engine: game time (not Unity itself; see README).
namespace UnityEngine
{
    /// Time advances only through the frames that StandInPlayer runs: deltaTime is the frame's
    /// delta times timeScale, the unscaled values use the delta as given.
    public static class Time
    {
        private static float scale = 1f;

        internal static double timeValue;
        internal static double unscaledTimeValue;
        internal static float deltaValue;
        internal static float unscaledDeltaValue;
        internal static int frame;

        public static float time => (float)timeValue;

        public static double timeAsDouble => timeValue;

        public static float deltaTime => deltaValue;

        public static float unscaledTime => (float)unscaledTimeValue;

        public static double unscaledTimeAsDouble => unscaledTimeValue;

        public static float unscaledDeltaTime => unscaledDeltaValue;

        // Frames are the only clock, so real time is the unscaled time.
        public static float realtimeSinceStartup => (float)unscaledTimeValue;

        public static double realtimeSinceStartupAsDouble => unscaledTimeValue;

        // There is one scene, loaded at start.
        public static float timeSinceLevelLoad => (float)timeValue;

        public static int frameCount => frame;

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        internal static void Advance(float deltaSeconds)
        {
            frame++;
            unscaledDeltaValue = deltaSeconds;
            deltaValue = deltaSeconds * scale;
            unscaledTimeValue += deltaSeconds;
            timeValue += deltaValue;
        }

        internal static void Reset()
        {
            scale = 1f;
            timeValue = 0d;
            unscaledTimeValue = 0d;
            deltaValue = 0f;
            unscaledDeltaValue = 0f;
            frame = 0;
        }
    }
}
