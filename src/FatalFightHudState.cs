namespace InternetCafeIdle
{
    /// <summary>What the fight HUD shows, filled from the simulation each frame by FatalFightSimView.</summary>
    public sealed class FatalFightHudState
    {
        public string Name1;
        public string Name2;
        /// <summary>Health and the trailing lag bar as fractions 0..1.</summary>
        public float Health1;
        public float Health2;
        public float Lag1;
        public float Lag2;
        /// <summary>Whole seconds left on the round clock.</summary>
        public int Timer;
        public int Wins1;
        public int Wins2;
        public int WinsNeeded;
        public FatalFightBanner Banner;
        public int BannerRound;
    }
}
