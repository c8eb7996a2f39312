using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One top-down confetti stream of a ConfettiPreset, spawning PiecesPerSecond from
    /// StartSeconds to EndSeconds.
    /// </summary>
    [Serializable]
    public struct ConfettiRainSpec
    {
        public float StartSeconds;
        public float EndSeconds;
        public float PiecesPerSecond;
    }
}
