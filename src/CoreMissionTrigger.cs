namespace InternetCafeIdle
{
    /// <summary>
    /// A floor strip over the map cells C0..C1 by R0..R1. Entering it runs Action with Arg; a
    /// trigger that is not Once fires again on a later entry.
    /// </summary>
    public struct CoreMissionTrigger
    {
        public int C0;
        public int R0;
        public int C1;
        public int R1;
        public Shooter98ActionKind Action;
        public int Arg;
        public bool Once;
    }
}
