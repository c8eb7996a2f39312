namespace InternetCafeIdle
{
    /// <summary>
    /// A wall switch at a map cell. Using it runs Action on the movers whose Tag equals Arg.
    /// </summary>
    public struct CoreMissionSwitch
    {
        public int Col;
        public int Row;
        public Shooter98ActionKind Action;
        public int Arg;
    }
}
