namespace InternetCafeIdle
{
    /// <summary>
    /// The body proportions every clip samples from.
    ///
    /// <para>
    /// A motion stores offsets, never absolute positions, so it has nothing to say about how
    /// tall the person doing it is. Pulling the lengths out here means the same clips drive
    /// every character.
    /// </para>
    /// </summary>
    public sealed class FatalFightBody
    {
        // Below the pelvis.
        public float AnkleHeight = 0.075f;
        /// <summary>
        /// Foot offsets are measured horizontally from the root.
        /// </summary>
        public float HeelBack = 0.060f;          // Heel, off the root.
        public float BallFront = 0.120f;         // Ball of the foot.
        public float ToeFront = 0.180f;          // Toe tip.
        public float FootHalfWidth = 0.045f;
        public float Shin = 0.44f;
        public float Thigh = 0.45f;

        // Above the hip.
        public float HipHalfWidth = 0.090f;
        public float PelvisTop = 0.110f;
        public float Abdomen = 0.20f;
        public float ShoulderY = 0.25f;
        public float NeckY = 0.27f;
        public float HeadHeight = 0.25f;
        public float ShoulderHalfWidth = 0.19f;
        public float UpperArm = 0.29f;
        public float Forearm = 0.26f;
        public float Fist = 0.100f;

        /// <summary>
        /// Standard: 0.075 + 0.44 + 0.45 = 0.965.
        /// </summary>
        public float StandingHipHeight
        {
            get { return AnkleHeight + Shin + Thigh; }
        }

        public float StandingHeight
        {
            // Standard: 0.965 + 0.11 + 0.20 + 0.27 + 0.25 = 1.795. ShoulderY is not part of the
            // sum.
            get { return StandingHipHeight + PelvisTop + Abdomen + NeckY + HeadHeight; }
        }

        /// <summary>The default proportions.</summary>
        public static FatalFightBody Standard()
        {
            // Each call returns a new instance, so editing one body never changes another.
            return new FatalFightBody();
        }

        public FatalFightBody Clone()
        {
            // A shallow copy is enough because every field is a float.
            return (FatalFightBody)MemberwiseClone();
        }

        /// <summary>Scale every length about the root, for a smaller or heavier build.</summary>
        public FatalFightBody Scaled(float s)
        {
            var c = Clone();
            c.AnkleHeight *= s;
            c.HeelBack *= s;
            c.BallFront *= s;
            c.ToeFront *= s;
            c.FootHalfWidth *= s;
            c.Shin *= s;
            c.Thigh *= s;
            c.HipHalfWidth *= s;
            c.PelvisTop *= s;
            c.Abdomen *= s;
            c.ShoulderY *= s;
            c.NeckY *= s;
            c.HeadHeight *= s;
            c.ShoulderHalfWidth *= s;
            c.UpperArm *= s;
            c.Forearm *= s;
            c.Fist *= s;
            return c;
        }
    }
}
