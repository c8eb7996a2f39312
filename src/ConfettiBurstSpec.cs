using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// One radial confetti shot of a ConfettiPreset: when it fires, where from (a fraction of the
    /// view), how many pieces, and the angle and speed ranges they leave at.
    /// </summary>
    [Serializable]
    public struct ConfettiBurstSpec
    {
        public float StartSeconds;
        public Vector2 Origin;
        public int PieceCount;
        public float AngleMinDegrees;
        public float AngleMaxDegrees;
        public float SpeedMin;
        public float SpeedMax;
    }
}
