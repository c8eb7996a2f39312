namespace InternetCafeIdle
{
    /// <summary>
    /// One thing that happened in a tick. A zeroed event has Kind None and Tick 0.
    /// </summary>
    public struct KingsSimEvent
    {
        public SpaceRtsSimEventKind Kind;
        /// <summary>The model tick the event happened.</summary>
        public int Tick;
        public int Player;
        public int EntityId;
        public int OtherId;
        public SpaceRtsUnitKind Unit;
        public SpaceRtsBuildingKind Building;
        public KingsEffectKind Effect;
        public int X;
        public int Y;
        public int Value;
        public int Value2;
        public int Value3;
    }
}
